// Boss Battles (the gamemode setting and its patches), disk respawn, boss loot and the roach bank, weapon lockers.
using System.IO;
using System.Linq;
using QuameNix.Example;
using UnityEngine;
using Xunit;

namespace QuameNix.Tests
{
    public class BossModeTests
    {
        /// <summary>START on the lobby's desktop (RunStart.Begin), the lever pulled, the run built.</summary>
        internal static void StartRun(bool bossFirst = false)
        {
            Host.Type("bossfirst " + (bossFirst ? "on" : "off"));   // a setting that outlives a boot: off again below
            typeof(ArenaPlugin).Assembly.GetType("QuameNix.RunStart").GetMethod("Begin").Invoke(null, null);
            Host.Frames(420);
            foreach (var pc in Object.FindObjectsOfType<OS_Computer_Interface>()) pc.systemData.leverPulled = true;
            Host.Frames(200);
            Host.Type("bossfirst off");
        }

        static M_Gamemode Campaign() => CL_AssetManager.GetFullCombinedAssetDatabase().gamemodeAssets.First(m => m.name == "GM_Campaign");

        /// <summary>A campaign game with Boss Battles on (or off), from the main menu.</summary>
        static M_Gamemode BossGame(bool on, int bank = 0)
        {
            Menu().Single().SetState(on);   // the player's toggle on the gamemode screen
            CL_GameManager.SetRoaches(bank);   // the roaches banked by earlier games
            GameHost.StartGame(Campaign());
            Host.Frames(2);
            return CL_GameManager.gamemode;
        }

        /// <summary>The Boss Battles rows on the gamemode screen of a plugin booted to the main menu.</summary>
        static System.Collections.Generic.List<UI_GamemodeSetting> Menu()
        {
            Boot.Fresh(map: null);
            GameHost.ReturnToMenu();
            Host.Frames(2);
            return Object.FindObjectsOfType<UI_GamemodeSetting>().Where(r => r.setting?.id == "evtalor_bosses").ToList();
        }

        [Fact]
        public void BossBattlesIsAddedToTheGamemodeScreen()
        {
            var rows = Menu();
            // Once, on the Campaign's panel only (the one mode with settings that plays the Silos), with its skull icon.
            Assert.Equal(new[] { "Campaign" }, rows.Select(r => r.panel.GetGamemode().gamemodeName));
            Assert.Equal("Boss Battles", rows[0].titleText.text);
            Assert.NotNull(rows[0].titleText.transform.Find("BossIcon"));
            rows[0].panel.FillSettings();
            Assert.Single(Campaign().gamemodeSettings.Where(s => s.id == "evtalor_bosses"));
        }

        [Fact]
        public void BossBattlesHoldsTheMassWhileTheMiniBossLives()
        {
            BossGame(true);
            // A Silos level right before the first Silos safe area: the mini-boss room.
            Host.Type("loadlevels M1_Silos_Storage_03 M1_Silos_SafeArea_01");
            Host.Frames(30);
            Assert.True(Boot.Said("Boss Battles: Bloodbug Mother fight in M1_Silos_Storage_03"), Boot.All());
            var floor = DEN_DeathFloor.instance;
            floor.SetActive(true);
            float held = floor.transform.position.y;
            Host.Frames(60);
            Assert.Equal(held, floor.transform.position.y);
            Host.Type("killall");
            Host.Frames(60);
            Assert.True(Boot.Said("Boss Battles: mini-boss down"), Boot.All());
            Assert.True(floor.transform.position.y > held);
        }

        [Fact]
        public void BossBattlesScoresNothingCarriesNothingAndHasTheWastePond()
        {
            // Pipeworks levels without the Waste Pond (a waste group that gives none): it goes in after the last Drainage.
            System.Collections.Generic.List<string> Pipeworks()
            {
                var sub = ScriptableObject.CreateInstance<M_Subregion>();
                sub.subregionMinLength = sub.subregionMaxLength = 0;
                sub.levelGroups.Add(new M_Subregion.LevelGroup { length = 2, levelReferences = { CL_AssetManager.GetLevelAsset("M2_Pipeworks_Drainage_01", ""), CL_AssetManager.GetLevelAsset("M2_Pipeworks_Drainage_02", "") } });
                sub.levelGroups.Add(new M_Subregion.LevelGroup { length = 0, levelReferences = { CL_AssetManager.GetLevelAsset("M2_Pipeworks_Waste_01", "") } });
                sub.levelGroups.Add(new M_Subregion.LevelGroup { length = 1, levelReferences = { CL_AssetManager.GetLevelAsset("M2_Pipeworks_Organ_01", "") } });
                var region = ScriptableObject.CreateInstance<M_Region>();
                region.name = "Region_Pipeworks_Campaign";
                region.subregionGroups.Add(new M_Region.SubregionGroup { subregions = { sub } });
                return region.GetLevels(null, null).Select(h => h.id).ToList();
            }
            foreach (var on in new[] { true, false })
            {
                var mode = BossGame(on, bank: 30);
                Assert.Equal(on ? 0 : 30, CL_GameManager.GetRoaches());
                var levels = Pipeworks();
                Assert.Equal(on ? 2 : -1, levels.IndexOf("M2_Pipeworks_Waste_01"));
                Assert.Equal(on ? 4 : 3, levels.Count);
                mode.Finish();
                Assert.True(Boot.Said(on ? "(not scored)" : "(scored)"), Boot.All());
                Assert.True(mode.allowLeaderboardScoring);
                Assert.False(mode.IsIronKnuckle());
            }
        }

        [Fact]
        public void DiskLifeBringsYouBackToTheSavedRoomWithTheArenaKit()
        {
            Boot.Fresh();
            StartRun();
            var p = ENT_Player.playerObject;
            p.transform.position = new Vector3(0, 23, 0); Host.Frames(10);
            Host.Type("killall"); Host.Frames(10);
            p.transform.position = new Vector3(1, 43, 0); Host.Frames(10);
            var save = CL_SaveManager.CreateOrUpdateSaveState("disk_1", CL_SaveManager.SaveState.SaveType.Disk);
            CL_SaveManager.CreateOrUpdateSaveState("disk_2", CL_SaveManager.SaveState.SaveType.Disk);
            Host.Type("killall"); Host.Type("nextboss"); Host.Frames(200);
            Assert.True(p.transform.position.y > 80, p.transform.position.ToString());

            CL_SaveManager.LoadSaveState(save);
            Host.Frames(200);
            Assert.True(Boot.Said("Run: back in room 2 (disk)"), Boot.All());
            Assert.Equal(new Vector3(1, 43, 0), p.transform.position);
            Assert.Equal(1, CL_SaveManager.GetNumberOfDiskLives());
            Assert.Equal(new[] { "arena_hammer" }, Inventory.instance.GetItems(true, true, true).Select(i => i.prefabName));
            Assert.True(Boot.Said("Life Lost. 1 Life Remaining."), Boot.All());
        }

        [Fact]
        public void DiskSaveOutsideARunIsLoadedTheGamesWay()
        {
            Boot.Fresh();
            ENT_Player.playerObject.transform.position = new Vector3(2, 3, 4);
            var save = CL_SaveManager.CreateOrUpdateSaveState("disk_1", CL_SaveManager.SaveState.SaveType.Disk);
            StartRun();
            CL_SaveManager.LoadSaveState(save);
            Host.Frames(10);
            Assert.False(Boot.Said("Disk: "), Boot.All());
            Assert.Equal(new Vector3(2, 3, 4), ENT_Player.playerObject.transform.position);
        }

        /// <summary>Into the mini-boss room: its waves, then the Bloodbug Mother, killed; the gold roaches she left.</summary>
        static int MiniBossLoot()
        {
            Host.Type("nextboss");
            Host.Frames(200);
            for (int i = 0; i < 8 && !Boot.Said("MINI-BOSS DEFEATED"); i++) { Host.Type("killall"); Host.Frames(30); }
            Host.Frames(60);
            Assert.True(Boot.Said("MINI-BOSS DEFEATED"), Boot.All());
            return Object.FindObjectsOfType<DEN_Roach>().Count(r => r.name.StartsWith("Denizen_Roach_Gold"));
        }

        /// <summary>Boots on a save that names the difficulty (a boot whose save names none keeps the last one).</summary>
        static void BootAt(string difficulty)
        {
            var dir = Path.Combine(Path.GetTempPath(), "quamenix-test-" + System.Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "arena_save.txt"), "difficulty = " + difficulty + "\n");
            Host.Boot(dir);
        }

        [Fact]
        public void RoachBankAtRunStartAndBossLoot()
        {
            BootAt("Normal");
            Assert.Equal(0, CL_GameManager.GetRoaches());   // none in the lobby
            StartRun();
            Assert.Equal(7, CL_GameManager.GetRoaches());   // Normal's starting roaches
            Assert.Equal(5, MiniBossLoot());
        }

        [Fact]
        public void RoachesAndLootFollowTheDifficulty()
        {
            try
            {
                foreach (var (difficulty, roaches, coins) in new[] { ("Iron Knuckle", 0, 0), ("Hard", 3, 1) })
                {
                    BootAt(difficulty);
                    StartRun();
                    Assert.Equal(roaches, CL_GameManager.GetRoaches());
                    Assert.Equal(coins, MiniBossLoot());
                }
            }
            // The difficulty outlives a boot whose save names none: Normal again for the tests after this one.
            finally { BootAt("Normal"); }
        }

        [Fact]
        public void SilosLockerHoldsTheKnucklesOnceTheMotherFalls()
        {
            var dir = Boot.Fresh();
            Host.Type("arenareset confirm");   // knuckles never seen (the save's sets outlive a boot in one process)
            StartRun(bossFirst: true);
            ENT_Player.playerObject.transform.position = new Vector3(0, 23, 0);   // into room 1, the Silos boss room
            Host.Frames(10);
            var locker = Object.FindObjectsOfType<ENV_EquipmentLocker>().Single(l => l.name == "UPG_EquipmentLocker" && l.transform.position.y > 10);
            Assert.Empty(locker.GetComponentsInChildren<Item_Object>());
            Host.Type("spawnentity arenaboss_barnacle_mother");
            Host.Type("killall");
            Host.Frames(10);
            var knuckles = locker.GetComponentInChildren<Item_Object>();
            Assert.Equal("brass_knuckles", knuckles.itemData.prefabName);
            Assert.NotNull(locker.transform.Find("arena_item_beacon"));

            Host.Type("clear");   // knuckles are taken with both hands free
            Assert.True(knuckles.Pickup(1));
            Host.Frames(2);
            Assert.True(locker.transform.Find("arena_item_beacon") == null);
            Host.Quit();
            Assert.Contains("arena_knuckles", File.ReadAllText(Path.Combine(dir, "arena_save.txt")));
        }
        [Fact]
        public void BossBattlesFurnishesTheInterludeAndStocksItsLockers()
        {
            BossGame(true);
            Host.Type("loadlevels Campaign_Interlude_Silo_To_Pipeworks_01 M2_Pipeworks_Drainage_01");
            Host.Frames(200);
            Assert.True(Boot.Said("Boss Battles: Mother Barnacle fight in Campaign_Interlude_Silo_To_Pipeworks_01"), Boot.All());
            Host.Type("killall");
            Host.Frames(30);
            Assert.True(Boot.Said("Boss Battles: boss down"), Boot.All());
            // No room was entered through a run: her room is the level nearest where she fell.
            var locker = Object.FindObjectsOfType<ENV_EquipmentLocker>().Single();
            Assert.Equal("brass_knuckles", locker.GetComponentInChildren<Item_Object>().itemData.prefabName);
        }
    }
}
