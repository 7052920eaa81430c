// The lobby (map tag arenalobby) and its computer's desktop apps, driven as the player does: the console's
// desktop, its windows and their buttons.
using System.IO;
using System.Linq;
using QuameNix.Example;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace QuameNix.Tests
{
    /// <summary>
    /// Drives the lobby computer as a player would and checks what it builds. Pc finds the computer
    /// by ID prefix, and ClickOn interacts with it and opens a desktop app by name. Press then
    /// invokes each button's onClick, found by GameObject name. Shows, the scene objects and the
    /// Boot log are then used to check the result. RunTests reuses these helpers to start runs, and
    /// each test begins with Boot.Fresh. Picks are read back straight from arena_save.txt on disk.
    /// </summary>
    public class LobbyTests
    {
        /// <summary>
        /// Searches inactive objects too (the true argument) and takes the first computerID
        /// starting with id; First throws if none matches, so a scene without that computer fails
        /// here.
        /// </summary>
        internal static OS_Computer_Interface Pc(string id = "ARENA_LOBBY")
            => Object.FindObjectsOfType<OS_Computer_Interface>(true).First(c => c.computerID.StartsWith(id));

        /// <summary>Uses the computer, opens a desktop app and clicks the named buttons of its window in turn.</summary>
        internal static OS_Window Click(string app, params string[] buttons) => ClickOn(Pc(), app, buttons);

        /// <summary>
        /// Interact comes before OpenFile so the computer is in use when the app opens; the two
        /// frames let the window build its rows before any button is looked up.
        /// </summary>
        internal static OS_Window ClickOn(OS_Computer_Interface pc, string app, params string[] buttons)
        {
            pc.Interact();
            var w = pc.GetComputer().OpenFile(app);
            Host.Frames(2);
            foreach (var b in buttons) Press(w, b);
            return w;
        }

        /// <summary>
        /// Matches the exact GameObject name among all buttons, inactive ones included, and throws
        /// if none has it; the frame after the click lets the window redraw so Shows sees the new
        /// text.
        /// </summary>
        internal static void Press(OS_Window w, string button)
        {
            w.GetComponentsInChildren<Button>(true).First(x => x.name == button).onClick.Invoke();
            Host.Frames(1);
        }

        /// <summary>
        /// Whole-text equality, not a substring, across every text in the window, inactive ones
        /// included.
        /// </summary>
        internal static bool Shows(OS_Window w, string text) => w.GetComponentsInChildren<TMP_Text>(true).Any(t => t.text == text);

        [Fact]
        public void MapTagBuildsTheLobby()
        {
            Boot.Fresh();
            var pc = Pc();
            pc.Interact();
            Assert.Equal(new[] { "Start", "Weapons", "Trinkets", "Notes" }, pc.GetComputer().desktop.Select(f => f.fileInfo.name));
            Assert.Equal("Play", pc.GetComponentInParent<NearSign>().text);
            Assert.True(Object.FindObjectsOfType<LobbyHatch>().Single().IsShut);
            Assert.NotNull(GameObject.Find("arena_lobby_plug_entrance"));
            Assert.NotNull(GameObject.Find("arena_lobby_plug_exit"));
            Assert.Null(GameObject.Find("UPG_ATM"));
            Assert.True(Boot.Said("Campaign: difficulty reset to Normal"), Boot.All());
        }

        [Fact]
        public void WeaponsAndTrinketsAppsTogglePicksTheSaveKeeps()
        {
            var save = Path.Combine(Boot.Fresh(), "arena_save.txt");
            // Re-reads the file on every call, so it sees what the last click wrote; the " = "
            // suffix keeps a key from matching a longer key that starts with it.
            string Line(string key) => File.ReadAllLines(save).First(l => l.StartsWith(key + " = "));
            // One trinket slot: the second trinket is refused.
            var t = Click("Trinkets", "Row_Rabbit Foot", "Row_Pheromone Vial");
            Assert.True(Shows(t, "No free slot - tick a binding for another one"));
            var w = Click("Weapons", "Row_Coin purse", "Row_LOCKED");
            Assert.True(Shows(w, "Locked"));
            Assert.Equal("trinkets = Trinket_RabbitFoot", Line("trinkets"));
            Assert.Equal("support = arena_coin_purse", Line("support"));
            // Ticked again, both go (the picks outlive a re-boot of the plugin).
            Press(t, "Row_Rabbit Foot");
            Press(w, "Row_Coin purse");
            // Trim makes the check pass whether or not a space follows the equals sign on an
            // emptied key.
            Assert.Equal("trinkets =", Line("trinkets").Trim());
            Assert.Equal("support =", Line("support").Trim());
        }

        [Fact]
        public void BadLobbyAndStartWithoutLobbySaySo()
        {
            var map = Path.Combine(Path.GetTempPath(), "quamenix-nolobby.txt");
            // The map names a lobby level that can't be loaded and adds one more computer, so the
            // lobby fails while a Start app is still reachable.
            File.WriteAllText(map, "lobby | arenalobby No_Such_Level | 0 0 0\npc | arenapc training start | 0 0 -12\n");
            Boot.Fresh(map);
            Assert.True(Boot.Said("[Say] Arena lobby: can't load level 'No_Such_Level'."), Boot.All());
            // The computer with ID prefix "IXTELOR_PC_" is used here, since the lobby computer was
            // never built.
            ClickOn(Pc("IXTELOR_PC_"), "Start", "START");
            Assert.True(Boot.Said("[Title] Campaign: no lobby here"), Boot.All());
        }
    }
}
