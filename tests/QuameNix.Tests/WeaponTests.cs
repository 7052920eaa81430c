// Weapons: brass knuckles and the lunge, the arena hammer and melee, the grappler, the hopper shield, the arena
// items, the coin purse and the kill chain, each run from the start through console lines, frames and the
// game's hand-item and inventory methods that the plugin patches.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuameNix.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace QuameNix.Tests
{
    public class WeaponTests
    {
        static ENT_Player Player => ENT_Player.playerObject;
        static Inventory Inv => Inventory.instance;
        static string[] Hands => Inv.itemHands.Select(h => h.currentItem?.prefabName).ToArray();

        /// <summary>A hopper at the distance given along the player's view, standing still (its AI off) unless told.</summary>
        static GameEntity Hopper(float ahead, float health = 10f, bool still = true)
        {
            Host.Type("spawnentity Denizen_Hopper");
            var e = GameEntity.entities.Last(x => x != null && x.name == "Denizen_Hopper");
            e.transform.position = Player.camTransform.position + Player.camTransform.forward * ahead;
            ((DEN_BasicDenizen)e).active = !still;
            e.health = health;
            return e;
        }

        static void Press(string button, int frames = 2)
        {
            InputManager.SetButton(button, true);
            Host.Frames(frames);
            InputManager.SetButton(button, false);
            Host.Frames(20);
        }

        static Damageable.DamageInfo Hit(float amount, GameEntity from, string type = "Melee")
            => Damageable.DamageInfo.CreateDamageInfo(amount, type, new List<string>(), from);

        static Item Coin(string name) => CL_AssetManager.GetAssetGameObject(name, "").GetComponentInChildren<Item_Object>(true).itemData.GetClone();

        [Fact]
        public void KnucklesFillBothHandsAndPunchKillsChargeTheLunge()
        {
            Boot.Fresh();
            Host.Type("arenaitem brass_knuckles");
            Assert.Equal(new[] { "brass_knuckles", "brass_knuckles" }, Hands);
            Host.Type("arenamelee lungecharge 1");
            try
            {
                var e = Hopper(1.5f, 0.3f);
                Press("Fire1");
                Assert.True(e.dead, Boot.All());
                Assert.True(Boot.Said("Lunge: Denizen_Hopper killed, charge 1/1"), Boot.All());
                Host.Frames(1);
                Assert.True(Player.HasPerk("Perk_RabbitDNA"));
            }
            finally { Host.Type("arenamelee reset"); }
        }

        [Fact]
        public void KnucklePairRules()
        {
            Boot.Fresh();
            Host.Type("arenaitem brass_knuckles");
            // Pocketed: one glove a pocket, each at half weight.
            Inv.TryPocketItemInHand(0);
            Assert.Equal(new string[] { null, null }, Hands);
            Assert.All(Inv.pockets, p => Assert.Equal(0.5f, Inv.CalculateItemWeight(Assert.Single(p.pouch.pouchItems))));
            // Taken out of one pocket, the pair fills both hands and leaves both pockets empty.
            Inv.TryPocketItemInHand(0);
            Assert.Equal(new[] { "brass_knuckles", "brass_knuckles" }, Hands);
            Assert.All(Inv.pockets, p => Assert.Empty(p.pouch.pouchItems));
            Host.Type("clear");
            // Dropping one glove takes the other out of the hands too.
            Host.Type("arenaitem brass_knuckles");
            Assert.True(Inv.DropItemFromHand(Vector3.zero, 1));
            Assert.Equal(new string[] { null, null }, Hands);
            // With a hand busy, they go to the bag; infinite charge grants the lunge without kills.
            Host.Type("give Item_Rebar");
            Host.Type("arenaitem brass_knuckles");
            Assert.Equal(new[] { "Item_Rebar", null }, Hands);
            Assert.Contains(Inv.bagItems, i => i.prefabName == "brass_knuckles");
            Host.Type("clear");
            Host.Type("arenaitem brass_knuckles");
            Host.Type("infinitecharge true");
            try
            {
                Host.Frames(1);
                Assert.True(Player.HasPerk("Perk_RabbitDNA"));
            }
            finally { Host.Type("infinitecharge false"); }
        }

        [Fact]
        public void ArenaHammerLevelThreeSwingStompsAndStuns()
        {
            Boot.Fresh();
            Host.Type("arenaitem arena_hammer tier:3");
            var struck = Hopper(1.5f, still: false);
            var near = Hopper(1.5f, still: false);
            near.transform.position += new Vector3(2, 0, 0);
            Press("Fire1", 160);   // 2.7 s held: level 3 of 0.8 s each
            Host.Type("arenaupgrade reset");
            Assert.True(Boot.Said("Melee: charged hit, level 3"), Boot.All());
            Assert.True(struck.dead);   // 15.6x the hammer's 1
            Assert.False(((DEN_BasicDenizen)near).active);
            Assert.True(Boot.Said("Stomp: shockwave at") && Boot.Said("2 stunned"), Boot.All());
            Host.Frames(200);   // the stun lasts 3 s
            Assert.True(((DEN_BasicDenizen)near).active);
        }

        [Fact]
        public void MeleeRules()
        {
            Boot.Fresh();
            // Without the hammer's upgrades a long charge stays level 1: 3x.
            Host.Type("arenaitem arena_hammer tier:1");
            var e = Hopper(1.5f, 100f);
            Press("Fire1", 160);
            Assert.Equal(97f, e.health, 3);
            Assert.False(Boot.Said("Stomp:"));
            // Knuckles: each landed punch speeds the animation by 0.25; being hit loses it all.
            Host.Type("clear");
            Host.Type("arenaitem brass_knuckles");
            var anim = Inv.itemHands[0].currentItem.GetHandItem().anim;
            Player.Damage(Hit(1f, e));   // clears a chain left over from before
            Press("Fire1");
            Assert.Equal(1.25f, anim.speed, 3);
            Press("Fire2");
            Assert.Equal(1.5f, anim.speed, 3);
            Assert.Equal(100f - 3f - 0.8f, e.health, 3);   // 0.4x a hammer hit each
            Player.Damage(Hit(1f, e));
            Host.Frames(1);
            Assert.Equal(1f, anim.speed, 3);
            Host.Type("arenaupgrade reset");
        }

        [Fact]
        public void TuningIsKeptInTheSettings()
        {
            var dir = Boot.Fresh();
            try
            {
                Host.Type("arenaknuckles frames 2 1 0");
                Host.Type("arenaknuckles offset 0.5 -0.25");
                Host.Type("arenamelee chargetime 1.5");
                Host.Type("arenamelee chargetime -1");   // refused: below 0
                Host.Type("arenamelee nokey 3");         // refused: no such key
                Host.Type("arenagrappler pull 300");
                Host.Type("arenagrappler nokey 3");      // refused: no such key
                Host.Type("arenashield pose 0.1 0.2 0.3 1.1 0.2");
                var lines = File.ReadAllLines(Path.Combine(dir, "arena_settings.txt"));
                foreach (var l in new[] { "knuckles.frame0 = 2", "knuckles.frame2 = 0", "knuckles.x = 0.5", "knuckles.y = -0.25",
                             "melee.chargetime = 1.5", "grappler.pull = 300", "shield.up_scale = 1.1" })
                    Assert.Contains(l, lines);
                Assert.DoesNotContain(lines, l => l.Contains("nokey"));
                Assert.True(Boot.Said("Melee: charge 1.5 s a level"), Boot.All());
                Assert.True(Boot.Said("idle 2, windup 1, punch 0, offset 0.5 -0.25"), Boot.All());
                Host.Type("arenamelee reset");
                Assert.Contains("melee.chargetime = 0.8", File.ReadAllLines(Path.Combine(dir, "arena_settings.txt")));
            }
            finally
            {
                Host.Type("arenamelee reset");
                Host.Type("arenaknuckles frames 0 1 2");
                Host.Type("arenaknuckles offset 0 0");
                Host.Type("arenagrappler pull 450");
                Host.Type("arenashield pose 0.05 0.2 0.35 1.2 0.1");
            }
        }

        [Fact]
        public void GrapplerPullsThePlayerToItsHook()
        {
            Boot.Fresh();
            Host.Type("arenaitem grappler");
            var from = Player.transform.position;
            Press("Fire1");                    // the piton flies and holds on the floor ahead, on its wire
            var wire = GameObject.Find("arena_grappler_wire");
            Assert.True(wire != null && wire.transform.position.z > 3f, wire?.transform.position.ToString());
            Press("Fire1", 20);                // pressed again: the tug
            Assert.True(Boot.Said("Grapple: pull, mass"), Boot.All());
            Assert.True(Player.transform.position.z - from.z > 1f, Player.transform.position.ToString());
            Host.Frames(30);                   // let go: reeled home, the wire goes
            Assert.True(wire == null);
        }

        [Fact]
        public void GrapplerWireGivesOutOverItsPull()
        {
            Boot.Fresh();
            Host.Type("arenaitem grappler");
            Host.Type("arenagrappler pull 0");
            try
            {
                var from = Player.transform.position;
                Press("Fire1");
                Press("Fire1", 30);
                Assert.True(Boot.Said("Grapple: overloaded (needed"), Boot.All());
                Assert.Equal(from, Player.transform.position);
                // Home again, it fires anew.
                Host.Frames(30);
                int pulls = Host.Lines.Count(l => l.Contains("Grapple: pull"));
                Press("Fire1");
                Press("Fire1", 5);
                Assert.Equal(pulls + 1, Host.Lines.Count(l => l.Contains("Grapple: pull")));
            }
            finally { Host.Type("arenagrappler pull 450"); }
        }

        [Fact]
        public void ShieldParriesBlocksAndWears()
        {
            Boot.Fresh();
            Host.Type("arenashield reset");
            Host.Type("arenaitem shield");
            Host.Frames(10);
            // Its art in hand comes from ShieldArt (blank placeholders without the png files).
            var hand = Inv.itemHands[0].currentItem.GetHandItem();
            var art = hand.GetComponentsInChildren<SpriteRenderer>(true).ToDictionary(r => r.name, r => r.sprite?.name);
            Assert.Equal("Shield_T1_Open", art["Sprite"]);
            Assert.Equal("Shield_Fist_Open", art["Hand"]);
            Assert.Equal("Shield_T1_Legs0_Out", art["Legs0"]);
            var e = Hopper(2f);
            // Pressed: the parry window; the hit is turned back on the hopper.
            InputManager.SetButton("Fire1", true);
            Host.Frames(2);
            Assert.False(Player.Damage(Hit(1f, e)));
            Assert.True(Boot.Said("Shield: parried Denizen_Hopper"), Boot.All());
            Assert.True(e.health < 10f);
            // Held past the window: blocked, worn by the hit; past the durability, the rest goes through.
            Host.Frames(20);
            Player.Damage(Hit(1f, e));
            Assert.True(Boot.Said("took 1, 0 through, 1.5/2.5 left"), Boot.All());
            Player.Damage(Hit(5f, e));
            Assert.Equal(100f - 3.5f, Player.health, 3);
            Assert.True(Boot.Said("Shield: out of durability, curls up"), Boot.All());
            Host.Frames(30);
            Assert.Equal("Shield_T1_Closed", hand.transform.Find("Sprite").GetComponent<SpriteRenderer>().sprite.name);
            InputManager.SetButton("Fire1", false);
            // The timer brings it back 60 s after the first wear.
            Host.Frames(61, 1f);
            Assert.True(Boot.Said("Shield: back to 2.5 durability, uncurls"), Boot.All());
        }

        [Fact]
        public void ShieldRules()
        {
            Boot.Fresh();
            Host.Type("arenashield reset");
            // The boss's drop lies 3 m ahead in the shield's own look (ShieldLook, its art from ShieldArt).
            Host.Type("arenashield drop");
            Host.Frames(10);
            var dropped = Object.FindObjectsOfType<Item_Object>().Single(i => i.itemData?.prefabName == "shield");
            Assert.Equal("Shield_T1_Open", dropped.transform.Find("arena_shield_look/Art/Body").GetComponent<SpriteRenderer>().sprite.name);
            Host.Type("arenaitem shield");
            var e = Hopper(2f);
            InputManager.SetButton("Fire1", true);
            Host.Frames(30);
            // Falls pass; hits from behind pass.
            Player.Damage(Hit(2f, e, "falling"));
            Assert.Equal(98f, Player.health, 3);
            e.transform.position = Player.transform.position - Player.transform.forward * 2f;
            Player.Damage(Hit(2f, e));
            Assert.Equal(96f, Player.health, 3);
            Assert.True(Boot.Said("Shield: went past"), Boot.All());
            InputManager.SetButton("Fire1", false);
            // Tiers: points fed while full raise it, at most one tier a feed; full at tier 4 it refuses.
            Host.Type("arenashield tier 3");
            Host.Type("arenashield feed 31");
            Assert.True(Boot.Said("Shield: tier 4, 10/10 durability, timer 0 s, fed 1/0"), Boot.All());
            Host.Type("arenashield feed 3");
            Assert.True(Boot.Said("It can't use that: tier 4 and full."));
            Host.Type("arenashield tier 9");
            Assert.True(Boot.Said("Shield: tier 4, 10/10 durability, timer 0 s, fed 0/0"));
            Host.Type("arenashield bogus");
            Assert.True(Boot.Said("arenashield debug | set <durability>"));
            Host.Type("arenashield reset");
        }

        [Fact]
        public void TiredShieldRecoversItsGripAndGuardsAgain()
        {
            Boot.Fresh();
            Host.Type("arenashield reset");
            Host.Type("arenaitem shield");
            var e = Hopper(2f);
            // Raised, the grip falls 0.25 a second: tired below 0.3, after about 3 s.
            InputManager.SetButton("Fire1", true);
            Host.Frames(200);
            Assert.True(Boot.Said("Shield: tired, it drops"), Boot.All());
            InputManager.SetButton("Fire1", false);
            Host.Frames(180);
            int tired = Host.Lines.Count(l => l.Contains("Shield: tired"));
            InputManager.SetButton("Fire1", true);
            Host.Frames(30);
            Assert.False(Player.Damage(Hit(1f, e)));
            InputManager.SetButton("Fire1", false);
            Assert.Equal(100f, Player.health, 3);
            Assert.Equal(tired, Host.Lines.Count(l => l.Contains("Shield: tired")));
            Host.Type("arenashield reset");
        }

        [Fact]
        public void ShieldEatsWhatIsPlacedOnItInTheInventory()
        {
            Boot.Fresh();
            Host.Type("arenashield reset");
            Host.Type("give Item_Rebar 2");
            Host.Type("arenaitem shield");   // hands full: into the bag
            Inv.showingInventory = true;
            // A rebar placed away from the shield stays; one placed onto it is a point, eaten, toward the next
            // tier while the shield is full.
            Inv.itemHands[1].currentItem.GetDropObject(true).transform.localPosition = Vector3.right;
            Inv.MoveItemFromHandToInventoryScreen(1);
            Inv.MoveItemFromHandToInventoryScreen(0);
            Host.Frames(2);
            Host.Type("arenashield");
            Assert.True(Boot.Said("Shield: ate 1 pts, 1/10 to the next charge"), Boot.All());
            Assert.Equal(new[] { "shield", "Item_Rebar" }, Inv.bagItems.Select(i => i.prefabName));
            // Worn, a point takes 10 s off the timer.
            Host.Type("arenashield set 1");
            Host.Frames(1);
            Host.Type("arenashield feed 2");
            Assert.True(Boot.Said("Shield: ate 2 pts, 40 s left"), Boot.All());
            Host.Type("arenashield reset");
        }

        [Fact]
        public void ArenaItemsComeBackAfterTheAssetManagerReloads()
        {
            Boot.Fresh();
            CL_AssetManager.instance.InitializeAssetManager();
            var names = CL_AssetManager.GetFullCombinedAssetDatabase().itemPrefabs.Select(p => p.name).ToList();
            Assert.Subset(names.ToHashSet(), new HashSet<string> { "brass_knuckles", "arena_hammer", "grappler", "shield" });
        }

        [Fact]
        public void CoinPurseIsGivenOnceAndMergesCoins()
        {
            Boot.Fresh();
            Host.Type("arenaitem arena_coin_purse");
            Assert.True(Boot.Said("Coin purse: given."), Boot.All());
            Host.Type("arenaitem arena_coin_purse 2");
            Assert.True(Boot.Said("Coin purse: you already have one."), Boot.All());
            var purse = Assert.Single(Inv.extraPouches);
            var rebar = CL_AssetManager.GetAssetGameObject("Item_Rebar", "").GetComponent<Item_Object>().itemData.GetClone();
            Assert.False(purse.CanAddItemToPouch(rebar));
            void Put(string coin, int n)
            {
                for (int k = 0; k < n; k++)
                {
                    var c = Coin(coin);
                    if (purse.CanAddItemToPouch(c)) purse.AddItemToPouch(c);
                }
            }
            Put("Denizen_Roach_Gold", 5);
            Assert.Equal(new[] { "Denizen_Roach_Platinum" }, purse.pouchItems.Select(i => i.prefabName));
            Put("Denizen_Roach_Platinum", 2);
            Assert.Equal(new[] { "Denizen_Roach_Flying_Ruby" }, purse.pouchItems.Select(i => i.prefabName));
            // Five items at most.
            Put("Denizen_Roach_Gold", 5);
            Assert.Equal(5, purse.pouchItems.Count);
            Assert.False(purse.CanAddItemToPouch(Coin("Denizen_Roach_Gold")));
        }

        [Fact]
        public void KillChainDropsACoinEveryFifthKill()
        {
            Boot.Fresh();
            int Coins() => GameEntity.entities.Count(x => x != null && x.name.StartsWith("Denizen_Roach_Gold"));
            void Kill(int n, GameEntity by)
            {
                for (int k = 0; k < n; k++) Hopper(3f).Kill("Melee", Hit(99f, by));
                Host.Frames(1);
            }
            Host.Type("combo on");
            Kill(4, Player);
            Kill(1, null);      // not the player's kill
            Assert.Equal(0, Coins());
            Kill(1, Player);
            Assert.Equal(1, Coins());
            Host.Type("combo off");
            Assert.True(Boot.Said("[Say] Kill chain off"));
            Kill(5, Player);
            Assert.Equal(1, Coins());
            Host.Type("combo on");
        }
    }
}
