// Creatures: their fights on frames, damage through the game's Damage and Kill, corpses, HP bars and armour.
using System.IO;
using System.Linq;
using QuameNix.Example;
using UnityEngine;
using Xunit;

namespace QuameNix.Tests
{
    public class CreatureTests
    {
        static Damageable.DamageInfo Hit(float amount, params string[] tags) => Damageable.DamageInfo.CreateDamageInfo(amount, "melee", tags.ToList());
        static GameEntity Newest(string name) => GameEntity.entities.LastOrDefault(e => e != null && !e.dead && e.name.Contains(name));
        static int Count(string name) => GameEntity.entities.Count(e => e != null && !e.dead && e.name.Contains(name));
        static ENT_Player You => ENT_Player.playerObject;

        [Fact]
        public void HopperBallHuntsAndBurstsIntoHoppers()
        {
            Boot.Fresh();
            Host.Type("spawnentity Denizen_Hopper_Ball");
            Host.Frames(30);
            var ball = Newest("Denizen_Hopper_Ball");
            Assert.True(Boot.Said("Denizen_Hopper_Ball: circles on ring 0, 8.5 m"), Boot.All());   // woke on sight of you
            Assert.Equal(5f, ball.maxHealth);
            ball.Damage(Hit(10));
            Host.Frames(2);
            Assert.True(ball == null, Boot.All());
            Assert.True(Boot.Said("Denizen_Hopper_Ball: burst,"), Boot.All());
        }

        [Fact]
        public void ThreeHopperBallsSwarmTwoDoNot()
        {
            Boot.Fresh();
            Host.Type("spawnentity Denizen_Hopper_Ball 2");
            Host.Frames(60);
            Assert.False(Boot.Said("Piranha swarm"), Boot.All());
            Host.Type("spawnentity Denizen_Hopper_Ball");
            Host.Frames(60);
            Assert.True(Boot.Said("Piranha swarm: formed, 3 balls"), Boot.All());
        }

        [Fact]
        public void SplitBallSplitsDownToHoppersThenVictory()
        {
            Boot.Fresh();
            Host.Type("spawnentity arenamini_split_ball");
            Host.Frames(5);
            var big = Newest("6XL Hopper Ball");
            Assert.Equal(75f, big.maxHealth);
            big.Kill("");
            Host.Frames(3);
            Assert.Equal(2, Count("3XL Hopper Ball"));
            Assert.True(Boot.Said("Split ball: 6xl dead, 2 balls"), Boot.All());
            // every ball down to size s splits in two; the last ones leave three hoppers each
            for (int round = 0; round < 3; round++)
            {
                foreach (var b in GameEntity.entities.Where(e => e != null && !e.dead && e.name.Contains("Hopper Ball")).ToList()) b.Kill("");
                Host.Frames(3);
            }
            Assert.Equal(0, Count("Hopper Ball"));
            Assert.True(Boot.Said("Split ball: s dead, 7 balls"), Boot.All());
            Assert.False(Boot.Said("VICTORY!!"));
            var hoppers = GameEntity.entities.Where(e => e is DEN_Hopper && !e.dead && e.name.StartsWith("Denizen_Hopper")).ToList();
            Assert.Equal(24, hoppers.Count);
            foreach (var h in hoppers) h.Kill("");
            Host.Frames(2);
            Assert.True(Boot.Said("Split ball: all dead"), Boot.All());
            Assert.True(Boot.Said("VICTORY!!"), Boot.All());
        }

        [Fact]
        public void GiantBallPlatesTakeHitsAndItsDeathIsSaved()
        {
            var dir = Boot.Fresh();
            Host.Type("arenareset confirm");   // never beaten before (the save's sets outlive a boot in one process)
            Host.Type("spawnentity arenamini_giant_ball");
            Host.Frames(5);
            var giant = Newest("6XL Hopper Ball");
            Assert.Equal(100f, giant.maxHealth);
            giant.Damage(Hit(10));                               // a plate takes a share, the body none
            Assert.Equal(100f, giant.health);
            Assert.True(Boot.Said("Plates: Dull hit 10, plate takes 3, 3 left"), Boot.All());
            giant.Damage(Hit(10, "piercing"));                   // a pierce takes the whole plate off
            Assert.True(Boot.Said("Plates: one off, 11 of 12 left"), Boot.All());
            giant.Damage(Hit(10));                               // the bare spot lets the hit through
            Assert.Equal(90f, giant.health);
            giant.Kill("");
            Host.Frames(3);
            Host.Quit();
            Assert.Contains("arenamini_giant_ball", File.ReadAllText(Path.Combine(dir, "arena_save.txt")));
            Assert.True(Boot.Said("Save: boss beaten for the first time: arenamini_giant_ball"), Boot.All());
        }

        [Fact]
        public void CopperHopperShellHoldsUntilABallFlipsIt()
        {
            Boot.Fresh();
            You.transform.position = new Vector3(4, 1, -4);      // off the lobby's entrance plug, in sight of the ceiling
            Host.Type("spawnentity arenaboss_copper_hopper");
            Host.Frames(3);
            var boss = Newest("Copper Hopper");
            Assert.Equal(100f, boss.maxHealth);
            Assert.False(boss.Damage(Hit(30)));                 // the shell takes nothing
            Assert.Equal(100f, boss.health);
            Host.Frames(200);
            var dropped = GameEntity.entities.Where(e => e is DEN_Hopper && e.name.StartsWith("Denizen_Hopper") && !e.dead).ToList();
            Assert.True(dropped.Count >= 2, Boot.All());        // hoppers rain from the ceiling
            // a small ball thrown hard into its shell bursts and flips it
            Host.Type("spawnentity Denizen_Hopper_Ball");
            Host.Frames(2);
            var ball = Newest("Denizen_Hopper_Ball");
            var shell = boss.GetComponent<Collider>().ClosestPoint(boss.transform.position + Vector3.right * 50f);
            ball.transform.position = shell + Vector3.right * 0.6f;
            ball.GetComponent<Rigidbody>().linearVelocity = Vector3.left * 40f;
            Host.Frames(1);
            Assert.True(ball == null || ball.dead, Boot.All());
            Assert.True(Boot.Said("Copper Hopper: ball hit at"), Boot.All());
            Assert.True(boss.Damage(Hit(30)));
            Assert.Equal(70f, boss.health);
            boss.Kill("");
            Host.Frames(2);
            Assert.All(dropped, h => Assert.True(h == null || h.dead));   // what it dropped dies with it
            Assert.True(Boot.Said("Copper Hopper: dead"), Boot.All());
            Assert.True(Boot.Said("VICTORY!!"), Boot.All());
        }

        [Fact]
        public void BlueGasbagWindsUpFliesAndPops()
        {
            Boot.Fresh();
            Host.Type("spawnentity Denizen_Gasbag_Blue");
            Host.Frames(2);
            var bag = Newest("Denizen_Gasbag_Blue");
            Assert.True(bag is DEN_Gasbag);
            Host.Frames(60);                                     // sees you, winds up and flies
            Assert.False(bag.dead);
            Assert.Equal(0f, ((DEN_Gasbag)bag).speed);           // its own drift is held meanwhile
            bag.transform.position = You.transform.position + Vector3.forward;   // reaches you
            var from = You.transform.position;
            Host.Frames(200);                                    // pops when its flight is up
            Assert.True(bag == null || bag.dead, Boot.All());
            Assert.True(Vector3.Distance(from, You.transform.position) > 0.05f);   // its burst knocked you away
            Assert.False(Boot.Said("Gas mist"));                 // a blue one leaves no cloud
        }

        [Fact]
        public void GasbagDeathLeavesAMistThatHurts()
        {
            Boot.Fresh();
            Host.Type("spawnentity Denizen_Gasbag");
            Host.Frames(2);
            var bag = Newest("Denizen_Gasbag");
            bag.transform.position = You.transform.position;
            bag.Kill("");                                        // its own blast hurts at once
            float before = You.health;
            Host.Frames(10);
            Assert.Equal(before - 1f, You.health, 3);
            Host.Frames(80);                                     // once a second inside
            Assert.Equal(before - 2f, You.health, 3);
        }

        [Fact]
        public void AggroMakesASeenYouItsTargetUnlessNoTarget()
        {
            Boot.Fresh();
            CL_GameManager.noTarget = true;
            Host.Type("spawnentity Denizen_Hopper");
            Host.Frames(30);
            var hopper = (AIGameEntity)Newest("Denizen_Hopper");
            Assert.Null(hopper.target);
            CL_GameManager.noTarget = false;
            Host.Frames(30);
            Assert.Equal(You.transform, hopper.target);
            You.transform.position += Vector3.back * 50f;       // out of its sight: it keeps you as its target
            Host.Frames(30);
            Assert.Equal(You.transform, hopper.target);
        }

        [Fact]
        public void CorpseGoesAfterFourSeconds()
        {
            Boot.Fresh();
            Host.Type("spawnentity Denizen_Hopper");
            Host.Frames(2);
            var hopper = Newest("Denizen_Hopper");
            hopper.Kill("");
            Host.Frames(180);
            Assert.False(hopper == null);
            Host.Frames(120);
            Assert.True(hopper == null);
        }

        static string[] Bars()
        {
            GUI.DrawnLabels.Clear();
            EngineHost.CallOnGUI = true;
            try { Host.Frames(1); } finally { EngineHost.CallOnGUI = false; }
            return GUI.DrawnLabels.ToArray();
        }

        [Fact]
        public void HpBarsShowHealthAndArmourAndTheToggleIsKept()
        {
            var dir = Boot.Fresh();
            Host.Type("arenaentity denizen_hopper gray:6 hp:3");
            Host.Frames(30);
            Assert.Contains(Bars(), l => l.EndsWith("S Hopper   [A 6/6]   3 / 3"));   // a hunter's bar, with its armour
            Host.Type("spawnentity arenaboss_copper_hopper");
            Host.Frames(2);
            Assert.Contains("Copper Hopper   100 / 100", Bars());                    // a boss's bar
            Host.Type("hpbars off");
            Assert.True(Boot.Said("Health bars off"));
            Assert.DoesNotContain(Bars(), l => l.Contains("Copper Hopper"));
            Assert.Contains("hpbars.on", File.ReadAllText(Path.Combine(dir, "arena_settings.txt")));
            Host.Boot(dir);
            Host.Type("hpbars");                                 // toggles from the kept "off"
            Assert.True(Boot.Said("Health bars on"), Boot.All());
            Host.Type("hpbars maybe");                           // anything but off is on
            Assert.False(Boot.Said("Health bars off"));
        }

        [Fact]
        public void GoldAndGrayArmourTakeHitsByClass()
        {
            Boot.Fresh();
            Host.Type("arenaentity denizen_hopper gold:6 hp:3");
            Host.Frames(2);
            var gold = Newest("Hopper");
            Assert.Equal(3f, gold.health);
            Host.Frames(30);                                     // it hunts you, so its bar shows
            gold.Damage(Hit(5));                                 // gold blocks a dull hit
            Assert.Equal(3f, gold.health);
            Assert.Contains("BLOCKED", Bars());                  // the popup beside its bar
            gold.Damage(Hit(5, "piercing"));                     // a pierce: 60% on the armour, the rest on the body
            Assert.Equal(1f, gold.health, 3);
            Assert.Contains("PIERCE -3 armour -2 HP", Bars());
            gold.Damage(Hit(5, "arena_heavy"));                  // heavy: all on the armour, which breaks (3 left)
            Assert.Equal(1f, gold.health, 3);
            Assert.Contains("ARMOUR BROKEN", Bars());
            Assert.True(Boot.Said("Armour: S Hopper (Gold) broken by a Heavy hit 5: armour took 3, HP untouched"), Boot.All());
            gold.Damage(Hit(0.5f, "arena_heavy"));               // no armour left: a heavy hit lands 1.3 times
            Assert.Equal(0.35f, gold.health, 3);

            Object.Destroy(gold.gameObject);                     // out of the way of the next one's bar
            Host.Type("arenaentity denizen_hopper gray:6 hp:3");
            Host.Frames(2);
            var gray = Newest("Hopper");
            Host.Frames(30);
            gray.Damage(Hit(3));                                 // gray takes a third of a dull hit, the body none
            Assert.Equal(3f, gray.health);
            Assert.Contains("-1 armour (1/3)", Bars());
            Assert.True(Boot.Said("Armour: S Hopper (Gray) Dull hit 3 -> armour -1 (5/6 left), HP untouched"), Boot.All());
        }

        [Fact]
        public void PunchedBallOnlyFlinchesAPlainHitKnocksIt()
        {
            Boot.Fresh();
            Host.Type("arenaitem brass_knuckles");
            Host.Type("spawnentity Denizen_Hopper_Ball");
            Host.Frames(30);
            var ball = Newest("Denizen_Hopper_Ball");
            var body = ball.GetComponent<Rigidbody>();
            ball.maxHealth = ball.health = 50f;
            ball.transform.position = You.camTransform.position + You.camTransform.forward * 1.5f;
            Host.Frames(2);
            InputManager.SetButton("Fire1", true); Host.Frames(2); InputManager.SetButton("Fire1", false);
            Host.Frames(30);
            Assert.True(ball.health < 50f, Boot.All());          // the punch landed...
            Assert.Equal(Vector3.zero, body.linearVelocity);     // ...and the ball only flinched
            ball.Damage(Hit(1));                                 // a hit with no punch behind it
            Host.Frames(1);
            Assert.True(body.linearVelocity.magnitude > 1f);     // knocks it away
        }

        [Fact]
        public void BigBallLandingShockwaveStunsYou()
        {
            // Boss Battles drops the big ball into the Waste Pond once you are out of the pipe.
            Boot.Fresh(map: null);
            StatManager.saveData.SetSetting("Campaign", "evtalor_bosses", true);
            GameHost.StartGame(CL_AssetManager.GetFullCombinedAssetDatabase().gamemodeAssets.First(m => m.name == "GM_Campaign"));
            Host.Frames(2);
            Host.Type("loadlevels M2_Pipeworks_Waste_01");
            Host.Frames(2);
            You.transform.position = new Vector3(0, 1.1f, -6f);
            for (int k = 0; k < 120 && Newest("6XL") == null; k++) Host.Frames(1);
            var ball = Newest("6XL");
            Assert.True(ball != null, Boot.All());
            var at = ball.transform.position; at.y = 3.3f; ball.transform.position = at;   // it has fallen to the floor
            InputManager.SetButton("Jump", true);
            Host.Frames(90);
            Assert.True(Boot.Said("Big ball: landed at"), Boot.All());
            Assert.True(Boot.Said("Shockwave: caught you"), Boot.All());
            Assert.False(InputManager.GetButton("Jump").Pressed);  // stunned: your buttons are idle
            Host.Frames(180);
            Assert.True(InputManager.GetButton("Jump").Pressed);   // for three seconds
            InputManager.SetButton("Jump", false);
        }
    }
}
