// The gear store: the arenaupgrade command and the store window on the facility app.
using System.Linq;
using QuameNix.Example;
using UnityEngine;
using Xunit;

namespace QuameNix.Tests
{
    /// <summary>
    /// Checks the gear upgrade tiers through the console and the store window. Said types a command
    /// and returns the last "[Console]" line, so each assertion sees that command's reply. The
    /// window test starts a boss-first run to reach a room with a station computer. There it opens
    /// the Facility app, which shows as Store, and buys a card with the roach count set directly.
    /// </summary>
    public class StoreTests
    {
        /// <summary>
        /// Returns the newest "[Console]" line, so a command that prints none would return an older
        /// reply; Last throws if there is none at all.
        /// </summary>
        static string Said(string line)
        {
            Host.Type(line);
            lock (Host.Lines) return Host.Lines.Last(l => l.StartsWith("[Console]"));
        }

        [Fact]
        public void ArenaUpgradeSetsTheTiers()
        {
            Boot.Fresh();
            Assert.Equal("[Console] Hammer tier 1, knuckles tier 1", Said("arenaupgrade"));
            Assert.Equal("[Console] Hammer now tier 2", Said("arenaupgrade hammer 2"));
            Assert.Equal("[Console] Knuckles now tier 3", Said("arenaupgrade knuckles 7"));   // clamped to 3
            Assert.Equal("[Console] Hammer tier 2, knuckles tier 3", Said("arenaupgrade list"));
            Assert.Equal("[Console] Hammer tier 1, knuckles tier 1", Said("arenaupgrade reset"));
            // Buying the third hammer card goes straight to tier 3 from a reset.
            Assert.Equal("[Console] Hammer tier 3, knuckles tier 1", Said("arenaupgrade buy arena_hammer_third"));
            // An unknown subcommand, a tier that isn't a number and an unknown card id all give
            // the same usage line.
            foreach (var bad in new[] { "arenaupgrade fly", "arenaupgrade hammer x", "arenaupgrade buy arena_nothing" })
                Assert.Equal("[Console] arenaupgrade list | hammer <1-3> | knuckles <1-3> | buy <id> | reset", Said(bad));
        }

        [Fact]
        public void StoreWindowSellsTheGearCards()
        {
            Boot.Fresh();
            BossModeTests.StartRun(bossFirst: true);   // room 1 is the Silos boss room, with the station computer
            Host.Type("arenaupgrade reset");
            // Single throws unless exactly one computer sits in that level; the ?. skips computers
            // that are not inside any level.
            var os = Object.FindObjectsOfType<OS_Manager>().Single(o => o.worldInterface.GetComponentInParent<M_Level>()?.name == "run_Campaign_Interlude_Silo_To_Pipeworks_01");
            os.Activate();
            var window = os.OpenFile("Facility");
            Host.Frames(2);
            Assert.Equal("Store", window.windowName);
            Assert.Equal("Store", os.desktop.Single(f => f.fileInfo.name == "Facility").nameText.text);
            var app = window.GetComponent<App_FacilitySlotHolder>();
            // Only the first page is checked; its cards are in the order listed.
            var cards = app.shownPages[0].upgradeCards;
            Assert.Equal(new[] { "arena_hammer_second", "arena_hammer_third", "arena_knuckle_second", "arena_knuckle_third" }, cards.Select(c => c.GetUpgrade().id));
            Assert.Equal("Weapons", app.titleText.text);

            // 10 roaches don't buy a 25-roach card.
            CL_GameManager.SetRoaches(10, false);
            // With too few roaches the purchase only shows the message and takes nothing.
            cards[0].PurchaseUpgrade();
            Assert.True(Boot.Said("Not enough roaches.\nThis costs <color=yellow>25</color>, you have <color=yellow>10</color>."), Boot.All());
            Assert.Equal(10, CL_GameManager.GetRoaches());
            os.messageManager.PressClose();
            // 30 covers the 25-roach card, leaving 30 − 25 = 5.
            CL_GameManager.SetRoaches(30, false);
            cards[0].PurchaseUpgrade();
            os.messageManager.PressClose();   // Buy
            Assert.Equal(5, CL_GameManager.GetRoaches());
            Assert.True(cards[0].purchasedObject.activeSelf);
            Assert.False(cards[1].IsLocked());   // tier 3 once tier 2 is owned
            // The purchase raised the hammer to tier 2 and left the knuckles at 1.
            Host.Type("arenaupgrade");
            Assert.True(Boot.Said("Hammer tier 2, knuckles tier 1"));
        }
    }
}
