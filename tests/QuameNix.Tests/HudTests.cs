// The small screen and debug jobs: hud, arenaperf, perktrace, item beacons, swing log.
using System.Linq;
using QuameNix.Example;
using UnityEngine;
using Xunit;

namespace QuameNix.Tests
{
    /// <summary>
    /// Each test starts from a fresh boot and drives the mod by typing console commands. It then
    /// checks the log through Boot.Said, and passes Boot.All() as the assert message so a failure
    /// shows the whole log.
    /// </summary>
    public class HudTests
    {
        [Fact]
        public void HudHidesAndShowsTheGameCanvas()
        {
            Boot.Fresh();
            Host.Type("hud false");
            // The alpha is read only after a frame has run, so the hud change is expected to take
            // effect on a frame update, not at the moment the command is typed.
            Host.Frames(1);
            var group = CL_UIManager.instance.canvas.GetComponent<CanvasGroup>();
            Assert.Equal(0f, group.alpha);
            CommandConsole.instance.visible = true; // the open console shows it, without changing the choice
            Host.Frames(1);
            Assert.Equal(1f, group.alpha);
            CommandConsole.instance.visible = false;
            // With no argument and the console closed, "hud" must bring the canvas back to full
            // alpha, which means it turns the hud on again.
            Host.Type("hud");
            Host.Frames(1);
            Assert.Equal(1f, group.alpha);
        }

        [Fact]
        public void ArenaPerfLogsTheModsFrameTimes()
        {
            Boot.Fresh();
            Host.Type("arenaperf on");
            // Running 130 frames of 0.05 s gives 6.5 s of game time, and within that span both the
            // FPS line and the per-plugin frame-time line must have been logged.
            Host.Frames(130, 0.05f);
            Host.Type("arenaperf off");
            Assert.True(Boot.Said("[arenaperf] FPS"), Boot.All());
            Assert.True(Boot.Said("*plugin (console, spawner, presets, edits, corpses, boss mode): "), Boot.All());
        }

        [Fact]
        public void PerkTraceLogsWatchedGameMethods()
        {
            Boot.Fresh();
            Host.Type("perktrace");
            // The trace starts on and each "perktrace" toggles it, so if the first toggle turned
            // it off, it is typed again to make sure tracing is on for the call below.
            if (Boot.Said("perktrace off")) Host.Type("perktrace");
            var os = Object.FindObjectsOfType<OS_Manager>().First();
            // The game method is called directly rather than through a command, so the log line
            // proves the trace catches the call itself, with its argument and the object's name.
            os.SetInteractable(false);
            Assert.True(Boot.Said("OS_Manager.SetInteractable(False) on '" + os.name + "'"), Boot.All());
            // The third toggle turns tracing off, so the SetInteractable(True) call that follows
            // must leave no log line.
            Host.Type("perktrace");
            os.SetInteractable(true);
            Assert.False(Boot.Said("OS_Manager.SetInteractable(True)"), Boot.All());
            Host.Type("perktrace"); // on again, as it starts
        }

        [Fact]
        public void DroppedShieldHasABeaconUntilPickedUp()
        {
            Boot.Fresh();
            Host.Type("arenashield drop");
            Assert.True(Boot.Said("Item beacon: shield at"), Boot.All());
            // The beacon is looked up by name right after the drop, and the reference is kept so
            // its destruction can be checked after the pickup.
            var beacon = GameObject.Find("arena_item_beacon");
            Host.Frames(2);
            Assert.True(beacon != null && beacon.GetComponent<Light>() != null);
            // The dropped shield is chosen by its item's prefabName, and the ?. skips items that
            // have no itemData.
            Object.FindObjectsOfType<Item_Object>().First(i => i.itemData?.prefabName == "shield").Pickup(0);
            Host.Frames(2);
            // Unity's overloaded == makes a destroyed object compare equal to null, so this
            // asserts the pickup removed the beacon within two frames.
            Assert.True(beacon == null);
        }

        [Fact]
        public void SwingLogTellsSwingsAndStreak()
        {
            Boot.Fresh();
            Host.Type("give Item_Hammer");
            var hammer = Object.FindObjectsOfType<HandItem_Melee>().First();
            Host.Frames(200); // over 3 s since any swing before: a new streak
            hammer.StartUse(false);
            // The 30 frames between the two swings are what the log reports as 0.5 s, the second
            // swing making a streak of two.
            Host.Frames(30);
            hammer.StartUse(true);
            Assert.True(Boot.Said("Swing: plain "), Boot.All());
            Assert.True(Boot.Said(", streak 2 swings in 0.5 s"), Boot.All());
        }
    }
}
