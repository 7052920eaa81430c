// Spawning: spawnenemy / clearenemies, the game's spawnentity with the arena ids and the sized form,
// arenaentity / arenaitem, sized mobs and their patches, the arenamob map tag.
using System.IO;
using System.Linq;
using HarmonyLib;
using QuameNix.Example;
using UnityEngine;
using Xunit;

namespace QuameNix.Tests
{
    public class SpawnTests
    {
        internal static Object[] Of(string type) => Object.FindObjectsOfType(AccessTools.TypeByName("QuameNix." + type));
        static GameEntity[] Named(string name) => Object.FindObjectsOfType<GameEntity>().Where(e => e.name == name && !e.dead).ToArray();

        /// <summary>A Level Tester game with the run's mini-boss room loaded as a one-room run, the player climbed in.</summary>
        internal static void MiniRoom()
        {
            Boot.Fresh(map: null);
            GameHost.StartGame(CL_AssetManager.GetFullCombinedAssetDatabase().gamemodeAssets.First(g => g.name.Contains("Level_Tester")));
            Host.Frames(2);
            Host.Type("loadlevels arena_silos_mini");
            Host.Frames(200);
            ENT_Player.playerObject.transform.position = new Vector3(0, 3, 0);
            Host.Frames(60);
        }

        [Fact]
        public void ClearEnemiesTakesWhatSpawnEnemyMadeAndLeavesTheWave()
        {
            MiniRoom();
            var wave = Object.FindObjectsOfType<Denizen>().Where(d => !d.dead).ToList();
            Assert.NotEmpty(wave);
            Host.Type("spawnenemy Denizen_Hopper 3");
            Host.Type("spawnenemy Nope");
            Assert.True(Boot.Said("Spawned 3 x Denizen_Hopper."), Boot.All());
            Assert.True(Boot.Said("No creature 'Nope' in the game."));
            Assert.Equal(3, Named("Denizen_Hopper(Clone)").Length);

            Host.Type("clearenemies");
            Host.Frames(1);
            Assert.True(Boot.Said("Removed 3."), Boot.All());
            Assert.Empty(Named("Denizen_Hopper(Clone)"));
            Assert.All(wave, d => Assert.True(d != null && !d.dead));
        }

        [Fact]
        public void SpawnEntityTakesTheArenaIds()
        {
            Boot.Fresh();
            Host.Type("spawnentity arenaboss_barnacle_mother arenamini_bloodbug_mother 2 arenaboss_copper_hopper"
                + " arenamini_split_ball arenamini_giant_ball Denizen_Hopper_Ball Denizen_Hopper");
            Host.Frames(2);
            Assert.Single(Of("MotherBarnacle"));
            Assert.Equal(2, Of("BloodbugMother").Length);   // the count belongs to the id before it
            foreach (var said in new[] { "Copper Hopper is here.", "Split the ball!", "Crack the ball!", "Spawned 1 Denizen_Hopper_Ball" })
                Assert.True(Boot.Said(said), said + "\n" + Boot.All());
            // What isn't ours goes on to the game's own handler.
            Assert.Contains("[Console] Spawned 1 Denizen_Hopper", Host.Lines);
        }

        [Fact]
        public void SpawnEntitySizedForm()
        {
            Boot.Fresh();
            Host.Type("spawnentity Denizen_Hopper 2 xl gold:5 hp:3");
            var xl = Named("XL Hopper");
            Assert.Equal(2, xl.Length);
            Assert.All(xl, e => Assert.Equal((3f, 2.5f), (e.health, e.transform.localScale.x)));
            Assert.Equal("Gold", Traverse.Create(AccessTools.TypeByName("QuameNix.Armour")).Method("Get", xl[0]).GetValue().ToString());

            // Rules: a bare prefab (with a count) is the game's; a repeated word ends the scan and is left to the game;
            // the sized form clamps its count to 30.
            Host.Type("spawnentity Denizen_Drone 2");
            Assert.True(Boot.Said("[Console] Spawned 2 Denizen_Drone"), Boot.All());
            Host.Type("spawnentity Denizen_Moth m m");
            Assert.Single(Named("M Moth"));
            Assert.True(Boot.Said("No entity named m"));
            Host.Type("spawnentity Denizen_Roach 40 s");
            Assert.Equal(30, Named("S Roach").Length);
        }

        [Fact]
        public void ArenaEntityAndArenaItem()
        {
            Boot.Fresh(map: null);
            Host.Type("arenaentity denizen_hopper");
            Assert.True(Boot.Said("[Console] Not in a game."), Boot.All());

            GameHost.StartGame();
            Host.Frames(1);
            Host.Type("arenaentity mini_bloodbug_mother");        // the arena's short name
            Host.Type("arenaentity denizen_hopper 2 l gray:4 hp:7");
            Assert.Single(Of("BloodbugMother"));
            var l = Named("L Hopper");
            Assert.Equal(2, l.Length);
            Assert.Equal((7f, 4f), (l[0].maxHealth, Traverse.Create(AccessTools.TypeByName("QuameNix.Armour")).Method("Max", l[0]).GetValue<float>()));

            Host.Type("arenaitem");
            Host.Type("arenaitem Item_Beans 2 tier:3");
            Host.Type("arenaitem Item_Cleaver tier:x");
            Assert.True(Boot.Said("arenaitem <item> [n] [tier:N]"));
            Assert.True(Boot.Said("item_beans has no tiers"), Boot.All());
            Assert.True(Boot.Said("tier:N, N a number"));
            var items = Inventory.instance.GetItems().Select(i => i.prefabName).ToList();
            Assert.Equal(2, items.Count(n => n == "Item_Beans"));
            Assert.Contains("Item_Cleaver", items);
        }

        [Fact]
        public void SizedMobsGrowWithTheirSize()
        {
            Boot.Fresh();
            // The map's arenamob part: an M hopper at its marker.
            var mob = Named("M Hopper").Single();
            Assert.Equal(("mob", 15f), (mob.transform.parent.name, mob.maxHealth));

            foreach (var (size, mult) in new[] { ("s", 1f), ("m", 1.5f), ("l", 2f), ("xl", 2.5f), ("xxl", 3f), ("3xl", 3.5f), ("6xl", 6.5f) })
            {
                Host.Type("spawnentity Denizen_Bloodbug " + size);
                var e = Named(size.ToUpperInvariant() + " Bloodbug").Single();
                Assert.Equal((10f * mult, mult), (e.maxHealth, e.transform.localScale.x));
            }

            // An unknown size on the map tag spawns nothing.
            var map = Path.Combine(Path.GetTempPath(), "spawn-bad-" + System.Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(map, "x | arenamob hopper huge | 0 0 0\n");
            WKMapLoader.MapApi.LoadMap(map);
            Assert.True(Boot.Said("arenamob: unknown 'hopper huge'"), Boot.All());
        }

        [Fact]
        public void SizedPatchesRefitTonguesGroundWalkersAndScaleDroneHits()
        {
            Boot.Fresh();
            // A grown barnacle's tongue bases are refit after its LateUpdate: local z over the parent's world z.
            Host.Type("spawnentity Denizen_Barnacle_Small l");
            var barnacle = (DEN_Barnacle)Named("L Barnacle").Single();
            var tongueBase = ((Barnacle_Tongue_Interface_Module_Basic)barnacle.tongueInterface).tongues[0].tongue.GetChild(0);
            var z = tongueBase.localScale.z;
            Host.Frames(1);
            Assert.Equal(z / 2f, tongueBase.localScale.z, 3);

            // A grown walker that the stock ground check calls airborne stands on the floor below its body; a plain one doesn't.
            Host.Type("spawnentity Denizen_Hopper xl Denizen_Hopper");
            foreach (var (name, grounded) in new[] { ("XL Hopper", true), ("Denizen_Hopper", false) })
            {
                var walker = (DenizenMovement_SimpleWalker)((DEN_BasicDenizen)Named(name).Single()).movementModule;
                walker.Jump();
                Assert.Equal(grounded, walker.GroundedCheck());
            }

            // A drone's ram hurts by its size; the size ends with the ram.
            var player = ENT_Player.playerObject;
            foreach (var (size, hurt) in new[] { ("xl", 5f), ("s", 2f) })
            {
                Host.Type("spawnentity Denizen_Drone " + size);
                var drone = Named(size.ToUpperInvariant() + " Security Drone").Single();
                ((DEN_Drone)drone).GetTarget().entity = player;
                var before = player.health;
                AccessTools.Method(typeof(DEN_Drone), "OnCollisionEnter").Invoke(drone, new object[] { null });
                Assert.Equal(hurt, before - player.health, 3);
                Object.DestroyImmediate(drone.gameObject);
            }
        }
    }
}
