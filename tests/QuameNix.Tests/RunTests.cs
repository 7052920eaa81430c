// The run: START on the lobby desktop through RunStart.Begin to the run build, then its rooms climbed as the
// player does (moved into each room), with the run's test commands.
using System.Collections.Generic;
using System.Linq;
using QuameNix.Example;
using UnityEngine;
using Xunit;

namespace QuameNix.Tests
{
    /// <summary>
    /// Plays a run through the scene, the way the player would. Start drives the lobby's Start app,
    /// waits for the player lock, pulls the lever and then waits for the run's title. Rooms
    /// collects the run_ levels sorted bottom to top, and Enter teleports the player to a room's
    /// entrance. Console switches typed through Host (roomlifespan, minifirst, pipefirst,
    /// wheelturns) are undone in finally blocks. That way a failed assertion doesn't carry them
    /// into the next test. Most checks look for log lines with Boot.Said, and on failure they print
    /// Boot.All.
    /// </summary>
    public class RunTests
    {
        /// <summary>On the lobby's Start app steps the difficulty to Normal (it outlives a re-boot), clicks the
        /// given buttons and START, pulls the lever when the sequence reaches it and waits until the run is
        /// built and the hatch opens.</summary>
        internal static OS_Window Start(params string[] first)
        {
            // Opens the Start app with no buttons pressed yet.
            var w = LobbyTests.Click("Start");
            // Presses ">" until "Normal" is shown, at most three times, so the loop ends even if
            // the label never appears.
            for (int i = 0; i < 3 && !LobbyTests.Shows(w, "Normal"); i++) LobbyTests.Press(w, ">");
            // The caller's buttons go first and START always last.
            foreach (var b in first.Append("START")) LobbyTests.Press(w, b);
            // The player being locked marks that the start sequence has reached the lever; after
            // 900 frames the loop gives up silently and later assertions fail instead.
            for (int i = 0; i < 900 && !ENT_Player.playerObject.IsLocked(); i++) Host.Frames(1);
            // The lever belongs to the lobby computer, not to the window.
            LobbyTests.Pc().lever.Interact();
            // The run's title contains "climb out the top", so seeing it means the rooms are
            // built; again capped at 900 frames.
            for (int i = 0; i < 900 && !Boot.Said("climb out the top"); i++) Host.Frames(1);
            return w;
        }

        /// <summary>
        /// Includes inactive levels; sorting by height gives climb order, so index 0 is the room
        /// directly above the lobby.
        /// </summary>
        static List<M_Level> Rooms() => Object.FindObjectsOfType<M_Level>(true)
            .Where(l => l.name.StartsWith("run_")).OrderBy(l => l.transform.position.y).ToList();

        static ENT_Player Player => ENT_Player.playerObject;

        static void Enter(M_Level room)
        {
            // Puts the player 2 m above the entrance point with the same facing; the 30 frames
            // give the room's entry logic time to run before anything is checked.
            Player.Teleport(room.GetLevelEntrance().position + Vector3.up * 2f, Player.transform.rotation);
            Host.Frames(30);
        }

        [Fact]
        public void StartOnTheDesktopBeginsTheRun()
        {
            Boot.Fresh();
            try
            {
                var w = Start(">");
                Assert.True(LobbyTests.Shows(w, "Iron Knuckle"));
                Assert.True(Boot.Said("Run start: lever pulled"), Boot.All());
                Assert.True(Boot.Said("Run start: Iron Knuckle, weapons Hammer, items Item_Beans x3, Item_Bandage x1"), Boot.All());
                Assert.True(Boot.Said("[Title] Iron Knuckle run - climb out the top"));
                Assert.Contains(Inventory.instance.GetItems(), i => i.prefabName == "Item_Beans");
                Assert.False(Object.FindObjectsOfType<LobbyHatch>().Single().IsShut);
                Assert.Null(GameObject.Find("arena_lobby_plug_exit"));
                Assert.NotNull(GameObject.Find("arena_arrow"));
                // The rooms stand one on another, from the lobby's exit up.
                var rooms = Rooms();
                Assert.True(rooms.Count > 10);
                // The first room's entrance must sit exactly on the hatch's exit, and each later
                // entrance on the previous room's exit, so the stack has no gaps.
                Assert.Equal(Object.FindObjectsOfType<LobbyHatch>().Single().Exit.position, rooms[0].GetLevelEntrance().position);
                for (int i = 1; i < rooms.Count; i++) Assert.Equal(rooms[i - 1].GetLevelExit().position, rooms[i].GetLevelEntrance().position);
                // Pressed again: the run is under way.
                LobbyTests.Click("Start", "START");
                Assert.True(Boot.Said("[Title] The run has started - climb out the top"));
            }
            finally { LobbyTests.Click("Start", "<"); }
        }

        [Fact]
        public void RoomsHaveTitlesWavesAShutExitAndTheMass()
        {
            Boot.Fresh();
            // A 40 s lifespan makes the mass rise at 20 m / 40 s = 0.5 m/s in the 20 m first room;
            // the finally block clears it.
            Host.Type("roomlifespan 40 small");
            try
            {
                Start();
                var rooms = Rooms();
                Enter(rooms[0]);
                Assert.True(Boot.Said("[Title] Storage 1"), Boot.All());
                Assert.True(Boot.Said("Waves: room wave 1:"));
                // A 20 m room filled in 40 s.
                Assert.True(Boot.Said("then 0.5 m/s"), Boot.All());
                // Taken before the failed climb so the later check can show the mass kept rising.
                float mass = DEN_DeathFloor.instance.transform.position.y;
                Assert.NotNull(GameObject.Find("arena_lobby_plug_run_exit_1"));
                // Climbing out of the fight puts you back.
                Enter(rooms[1]);
                Assert.True(Boot.Said("[Say] Clear the room first!"));
                // Being below room 0's exit shows the player was sent back down.
                Assert.True(Player.transform.position.y < rooms[0].GetLevelExit().position.y);
                Assert.True(DEN_DeathFloor.instance.transform.position.y > mass);
                // The elites stay after killfodder; killall clears the room.
                Host.Type("killfodder");
                Host.Frames(2);
                // Elites still alive, so no clear is logged after killfodder.
                Assert.False(Boot.Said("Run: room 1 cleared"));
                Host.Type("killall");
                Host.Frames(2);
                Assert.True(Boot.Said("Run: room 1 cleared"), Boot.All());
                // The room's exit plug is removed once the room is cleared, letting the climb go
                // on.
                Assert.Null(GameObject.Find("arena_lobby_plug_run_exit_1"));
                Enter(rooms[1]);
                Assert.True(Boot.Said("[Title] Storage 2"));
            }
            finally { Host.Type("roomlifespan clear small"); }
        }

        [Fact]
        public void RestartDuringARunGoesStraightBackIntoARun()
        {
            Boot.Fresh();
            Start();
            CL_GameManager.gMan.RestartScene();
            // 300 frames leave time for the scene to reload and the run to be rebuilt.
            Host.Frames(300);
            Assert.True(Boot.Said("Run start: restarted, straight back into a run"), Boot.All());
            // The leading space and no character name let this match whatever character the run
            // uses.
            Assert.True(Boot.Said(" run - climb up"), Boot.All());
            Assert.True(Rooms().Count > 10);
            // A player no more than 3 m below the first room's entrance is in the run rather than
            // back in the lobby; the failure message carries the position and the log.
            Assert.True(Player.transform.position.y > Rooms()[0].GetLevelEntrance().position.y - 3f, Player.transform.position + Boot.All());
        }

        [Fact]
        public void MiniBossRoomFirstThenNextBoss()
        {
            Boot.Fresh();
            // Outside a run nextboss only refuses.
            Host.Type("nextboss");
            Assert.True(Boot.Said("[Say] Not in a run"));
            Host.Type("minifirst on");
            try
            {
                Start();
                Enter(Rooms()[0]);
                Assert.True(Boot.Said("Waves: mini-boss wave 1:"), Boot.All());
                // Repeats killall with 30 frames in between until the defeat is logged, at most
                // four rounds.
                for (int i = 0; i < 4 && !Boot.Said("MINI-BOSS DEFEATED"); i++) { Host.Type("killall"); Host.Frames(30); }
                Assert.True(Boot.Said("Run: mini-boss Bloodbug Mother in room 1"), Boot.All());
                Assert.True(Boot.Said("MINI-BOSS DEFEATED"));
                Assert.True(Boot.Said("Loot: Denizen_Roach_Gold"), Boot.All());
                Host.Type("nextboss");
                Host.Frames(200);
                                // nextboss jumps to the region boss; the 200 frames let the boss
                                // room load before its title is checked.
                                Assert.True(Boot.Said("[Title] Region boss - Silos"), Boot.All());
            }
            finally { Host.Type("minifirst off"); }
        }

        [Fact]
        public void PipeworksFinaleWheelsAndElevator()
        {
            Boot.Fresh();
            // Before the Pipeworks finale this command only refuses.
            Host.Type("elevatorheight");
            Assert.True(Boot.Said("[Say] Get to the Pipeworks finale first"));
            Host.Type("pipefirst on");
            try
            {
                Start();
                Assert.True(Boot.Said("Run: silos plan: Transition_Silo_To_Pipeworks_01 (PipeLink)"), Boot.All());
                Enter(Rooms()[0]);
                Assert.True(Boot.Said("[Title] Pipeworks"));
                Host.Type("nextboss");
                Host.Frames(200);
                // The Waste room's ball drops in once you are out of the pipe, and it splits.
                Player.transform.position += Player.transform.forward * 3f;
                Host.Frames(30);
                Assert.True(Boot.Said("Split ball: drops in"), Boot.All());
                // Single throws unless exactly one live entity has that name; killing it should
                // leave two smaller balls.
                GameEntity.entities.Single(e => e != null && e.name == "6XL Hopper Ball").Kill("");
                Host.Frames(2);
                Assert.True(Boot.Said("Split ball: 6xl dead, 2 balls"), Boot.All());
                Host.Type("nextboss");
                Host.Frames(200);
                Assert.True(Boot.Said("PipeFinal: wheel 4 at"), Boot.All());
                // Near the top the run is extended by the next region's levels.
                Assert.True(Boot.Said("Run: next from the campaign, Region_Habitation_Campaign"));
                Host.Type("finishwheel");
                Assert.True(Boot.Said("WHEEL 1 / 4"));
                // Zero is rejected with the usage line and changes nothing.
                Host.Type("wheelturns 0");
                Assert.True(Boot.Said("[Say] wheelturns [turns], more than 0"));
                // Two turns give each unfinished wheel 2 × 360 = 720 degrees; the wheels are
                // compared in parent-name order.
                Host.Type("wheelturns 2");
                // The finished wheel keeps its 8000 degrees, the others take two turns.
                Assert.Equal(new[] { 8000f, 720f, 720f, 720f }, Object.FindObjectsOfType<CL_HoldLever>()
                    .Where(l => l.transform.parent.name.StartsWith("arena_wheel_")).OrderBy(l => l.transform.parent.name).Select(l => l.maxAngle));
                Host.Type("elevatorheight");
                // With no argument the command only reports the car floor height.
                Assert.True(Boot.Said("[Say] Car floor at 131.6 m"), Boot.All());
                // Setting the floor to 3.6 m sends the car down.
                Host.Type("elevatorheight 3.6");
                Host.Frames(2);
                Assert.True(Boot.Said("ELEVATOR DOWN"), Boot.All());
                Host.Type("playwarning");
                Host.Frames(2);
                Assert.True(Boot.Said("[Subtitle]"));
            }
            finally { Host.Type("pipefirst off"); Host.Type("wheelturns"); }
        }
    }
}
