// The bosses: Mother Barnacle's fight by stages and her brood; the Bloodbug Mother's retreats, brood and death;
// the run's mini-boss room putting her back when she leaves.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using QuameNix.Example;
using UnityEngine;
using Xunit;

namespace QuameNix.Tests
{
    public class BossTests
    {
        static Damageable.DamageInfo Blast(float n) => Damageable.DamageInfo.CreateDamageInfo(n, "explosion", new List<string> { "explosion" });
        static Damageable.DamageInfo Hit(float n) => Damageable.DamageInfo.CreateDamageInfo(n, "Melee", new List<string> { "Melee" });

        [Fact]
        public void MotherBarnacleFightsByStagesToVictory()
        {
            var dir = Boot.Fresh();
            Host.Type("arenareset confirm");   // never beaten before (the save's sets outlive a boot in one process)
            Camera.main.transform.rotation = Quaternion.Euler(0, 90, 0);   // she grows on the wall ahead
            Host.Type("spawnentity arenaboss_barnacle_mother");
            var her = (Component)SpawnTests.Of("MotherBarnacle").Single();
            var den = her.GetComponent<DEN_Barnacle>();
            var m = Traverse.Create(her);
            string Stage() => m.Field("stage").GetValue().ToString();

            den.Damage(Blast(30));
            Assert.True(Boot.Said("enraged at 70/100 HP"), Boot.All());
            den.Damage(Blast(30));                       // clamped at the roots line
            Assert.Equal(("Roots", 50f), (Stage(), den.health));
            Host.Frames(400);                            // the ramp, then the roots go out and grow teens
            Assert.Equal(3, SpawnTests.Of("MotherTeen").Length);
            den.Damage(Blast(10));                       // shielded while a root stands
            Assert.Equal(50f, den.health);

            foreach (Component teen in SpawnTests.Of("MotherTeen")) teen.GetComponent<DEN_Barnacle>().Kill("");
            Host.Frames(2);
            Assert.True(Boot.Said("Teen down!"));
            foreach (var root in ((Barnacle_Tongue_Interface_Module_Basic)den.tongueInterface).tongues.Skip(2))
                root.tongueDamage[0].Damage(Blast(20));
            Host.Frames(2);
            Assert.True(Boot.Said("SHIELD DOWN!"), Boot.All());

            Host.Frames(200);
            den.Damage(Blast(30));
            Assert.Equal(("Swat", 25f), (Stage(), den.health));
            Host.Type("spawnentity Prop_Barrel_Explosive");
            Object.FindObjectsOfType<CL_Prop>().Single(b => b.name.Contains("Barrel")).transform.position = ENT_Player.playerObject.transform.position + new Vector3(3, 0, 0);
            Host.Frames(450);                            // past the ramp: she reaches for the barrel near you and throws it
            Assert.True(Boot.Said("throws 'Prop_Barrel_Explosive' at you"), Boot.All());

            den.Damage(Blast(30));
            Assert.True(den.dead);
            Assert.True(Boot.Said("VICTORY!!"));
            Host.Quit();
            Assert.Contains("arenaboss_barnacle_mother", System.IO.File.ReadAllText(System.IO.Path.Combine(dir, "arena_save.txt")));
        }

        [Fact]
        public void MotherBarnacleLaysBroodThatClearEnemiesLeaves()
        {
            Boot.Fresh();
            Host.Type("spawnentity arenaboss_barnacle_mother");
            var her = (Component)SpawnTests.Of("MotherBarnacle").Single();
            Host.Frames(300);
            var brood = SpawnTests.Of("MotherChild").Cast<Component>().ToList();
            Assert.NotEmpty(brood);
            Assert.All(brood, c => Assert.Same(her, Traverse.Create(c).Field("mother").GetValue()));
            Assert.Equal(brood.Count, Traverse.Create(her).Property("Children").GetValue<int>());

            Host.Type("clearenemies");
            Host.Frames(1);
            Assert.True(Boot.Said("Removed 1."), Boot.All());
            Assert.True(her == null);
            Assert.All(brood, c => Assert.True(c != null));
        }

        [Fact]
        public void BloodbugMotherRetreatsWithHerBroodAndDies()
        {
            Boot.Fresh();
            Host.Type("spawnentity arenamini_bloodbug_mother");
            var her = (Component)SpawnTests.Of("BloodbugMother").Single();
            var den = her.GetComponent<DEN_BasicDenizen_Flier>();
            var m = Traverse.Create(her);
            Host.Frames(10);
            den.Damage(Hit(25));                         // a fifth of her health: a retreat
            Host.Frames(2);
            Assert.Equal("Flee", m.Field("phase").GetValue().ToString());
            Host.Frames(900);
            Assert.Equal("Landed", m.Field("phase").GetValue().ToString());
            var babies = m.Field("babies").GetValue<List<GameObject>>();
            Assert.Equal(6, babies.Count);
            Assert.All(babies, b => Assert.Same(her, Traverse.Create(b.GetComponent(AccessTools.TypeByName("QuameNix.BloodbugChild"))).Field("mother").GetValue()));
            den.Damage(Hit(40));                         // while retreating she loses at most half a step, then backs up
            Assert.Equal(65f, den.health);
            Host.Frames(2);
            Assert.Equal("Fight", m.Field("phase").GetValue().ToString());
            var you = ENT_Player.playerObject;
            you.hands[0].holdTarget = her.transform;     // held, she shakes you
            Host.Frames(2);
            Assert.Equal("Shake", m.Field("phase").GetValue().ToString());
            den.Damage(Hit(200));
            Host.Frames(1);
            Assert.True(Boot.Said("VICTORY!!"));
            Assert.True(Boot.Said("Bloodbug Mother: dead"));
            // Dead, she no longer pulls you along.
            you.hands[0].holdTarget = null;
            you.Teleport(her.transform.position + Vector3.right * 6f, you.transform.rotation);
            Host.Frames(60);
            Assert.Equal(6f, Vector3.Distance(you.transform.position, her.transform.position), 3);
        }

        [Fact]
        public void MiniBossRoomPutsHerBackWhenSheLeaves()
        {
            SpawnTests.MiniRoom();
            for (int i = 0; i < 2; i++) { Host.Type("killall"); Host.Frames(120); }   // the room's two waves
            var her = (Component)SpawnTests.Of("BloodbugMother").Single();
            var body = her.GetComponent<Rigidbody>();
            her.GetComponent<DEN_BasicDenizen_Flier>().Damage(Hit(25));   // she retreats and lands
            for (int i = 0; i < 20 && Traverse.Create(her).Field("phase").GetValue().ToString() != "Landed"; i++) Host.Frames(60);
            // Landed, she is carried out over the top of the shaft's wall (her own wall check lets that be).
            foreach (var at in new[] { new Vector3(6, 12, 3), new Vector3(6, 21, 3), new Vector3(14, 21, 3) })
            {
                body.position = her.transform.position = at;
                Host.Frames(1);
            }
            Host.Frames(200);
            Assert.True(Boot.Said("left the room at"), Boot.All());
            var back = her.transform.position;
            Assert.True(Mathf.Abs(back.x) < 10f && Mathf.Abs(back.z) < 10f, back.ToString());
        }
    }
}
