using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace QuameNix {
    // Makes one item be a grapple gun: cloned from the grapple piton, renamed Grappler and tagged
    // arena_grappler. Firing shoots the piton out to its range; it either hooks what it hits or comes
    // back empty. With it hooked, pressing the fire button again (after letting go once) pulls you
    // toward the hook, and letting go reels it back; once the piton is home you may fire again.
    // The pull is (reel speed − velocity along the line) × (player mass + carried mass), with
    // gravity's share along the line, capped at the pull force; held over the cap for the overload
    // time, the wire lets go. The values are tunable from the console and kept in the settings.
    internal static class Grapple {
        public const string Id = "arena_grappler";
        public const string Prefab = "grappler";
        private const string DatabaseId = "arena_items_grappler";

        // The piton's flight speed, and its reeling speed going back.
        private const float ShotSpeed = 60f;
        private const float ReturnSpeed = 45f;
        // How close the piton is to the gun for the pull to end.
        private const float Arrive = 1.5f;
        // The pull, tunable from the console.
        public static float PlayerMass = 70f;
        public static float CarryKg = 5f;               // per unit of carried item weight
        public static float PullForce = 450f;
        public static float ReelSpeed = 8f;
        public static float ReelAccel = 25f;
        public static float OverloadTime = 0.3f;
        private static readonly Color Gold = new Color(1f, 0.78f, 0.15f);

        /// <summary>
        /// The gun's ammo field, read through a Harmony field reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<HandItem_Shoot, int> Ammo =
            AccessTools.FieldRefAccess<HandItem_Shoot, int>("ammo");

        // The wire's own state per grappler while a shot is out.
        private class Wire {
            public State state;
            public Vector3 reach;     // the piton, wherever the rope ends
            public Vector3 target;    // where the shot is going
            public bool willHold;
            public Transform anchor;  // the hooked transform while the grab holds
            public Vector3 anchorLocal;
            public bool armed;        // the fire button has been let go since this shot
            public bool pulling;      // the trigger is down on a grab (the tug is on)
            public float strain;      // seconds the needed pull has sat over the cap
            public GameObject rope;   // a stripped copy of the tool's projectile
            public Transform ropeMesh; // the projectile's hook mesh, stretched back to the gun
            public Transform head;
            public Material ropeMaterial;
        }
        private enum State { Out, Held, Back }
        private static readonly Dictionary<HandItem_Shoot_Grapple, Wire> wires =
            new Dictionary<HandItem_Shoot_Grapple, Wire>();

        public static void Register() {
            Harmony harmony = new Harmony("rentenex.quamenix.grapple");
            harmony.Patch(AccessTools.Method(typeof(HandItem_Shoot_Grapple), "StartShoot", null, null),
                prefix: new HarmonyMethod(typeof(Grapple), nameof(StartShootPrefix)));
            harmony.Patch(AccessTools.Method(typeof(HandItem_Shoot_Grapple), "Shoot", null, null),
                prefix: new HarmonyMethod(typeof(Grapple), nameof(ShootPrefix)));
            harmony.Patch(AccessTools.Method(typeof(HandItem_Shoot_Grapple), "Update", null, null),
                postfix: new HarmonyMethod(typeof(Grapple), nameof(UpdatePostfix)));
            harmony.Patch(AccessTools.Method(typeof(HandItem_Shoot_Grapple), "OnDrop", null, null),
                prefix: new HarmonyMethod(typeof(Grapple), nameof(PutAwayPrefix)));
            harmony.Patch(AccessTools.Method(typeof(HandItem_Shoot_Grapple), "OnDisable", null, null),
                prefix: new HarmonyMethod(typeof(Grapple), nameof(PutAwayPrefix)));
            harmony.Patch(AccessTools.Method(typeof(CL_AssetManager), "GetAssetGameObject", null, null),
                prefix: new HarmonyMethod(typeof(Grapple), nameof(AssetPrefix)));
            harmony.Patch(AccessTools.Method(typeof(CL_GameManager), "SpawnItem", null, null),
                prefix: new HarmonyMethod(typeof(Grapple), nameof(SpawnItemPrefix)));

            // Ropes are scene objects and the grapplers keyed here belong to the old map. Both go,
            // after the item is made sure of for the new one.
            WKMapLoader.MapApi.MapReset += () => {
                Ensure();
                foreach (Wire w in wires.Values) {
                    if (w.rope != null) UnityEngine.Object.Destroy(w.rope);
                }
                wires.Clear();
            };
            ArenaConsole.Add("arenagrappler", Tune,
                "[mass|carry|pull|speed|accel|overload] [value]: the grappler's wire (no value shows them)",
                i => i == 0 ? new[] { "mass", "carry", "pull", "speed", "accel", "overload" } : null);
            PlayerMass = Settings.Get("grappler.mass", PlayerMass);
            CarryKg = Settings.Get("grappler.carry", CarryKg);
            PullForce = Settings.Get("grappler.pull", PullForce);
            ReelSpeed = Settings.Get("grappler.speed", ReelSpeed);
            ReelAccel = Settings.Get("grappler.accel", ReelAccel);
            OverloadTime = Settings.Get("grappler.overload", OverloadTime);
        }

        public static bool Is(Item i) => i != null && i.HasTag(Id);

        // The item is made when it's asked for by name, and before any item spawns.
        private static void AssetPrefix(string name) {
            if (name == Prefab) Ensure();
        }

        private static void SpawnItemPrefix() => Ensure();

        // ---- -------------------------------------- assets ---------------------------------------

        // The clone, and the asset database it's added through.
        private static WKAssetDatabase database;
        private static bool building;
        private static Item_Object prefab;

        /// <summary>
        /// Build asks the asset manager for the piton, which comes back through AssetPrefix into
        /// here. The building flag ends that loop, answering from whatever prefab exists so far.
        /// </summary>
        public static bool Ensure() {
            if (building) return prefab != null;
            building = true;
            try {
                if (prefab == null) Build();
                if (prefab != null && database == null) database = ArenaItems.NewDatabase(DatabaseId, prefab.gameObject);
                // Runs on every call that has a database, not only the first, so the database is
                // handed over again on each spawn and asset lookup.
                if (database != null) CL_AssetManager.AddNewDatabase(DatabaseId, database);
            } catch (Exception e) {
                ArenaPlugin.Log.LogError($"Grapple: making the item: {e}");
            } finally {
                building = false;
            }
            return prefab != null;
        }

        private static void Build() {
            Item_Object piton = CL_AssetManager.GetAssetGameObject("Item_GrapplePiton")
                ?.GetComponent<Item_Object>();
            if (piton == null) {
                ArenaPlugin.Log.LogWarning("Grapple: no grapple piton to make it from.");
                return;
            }
            Item_Object obj = UnityEngine.Object.Instantiate(piton, ArenaItems.Holder);
            obj.name = Prefab;
            // The tag and name go on the item returned by GetClone, which becomes the clone's
            // itemData.
            Item item = piton.itemData.GetClone(piton.itemData);
            item.prefabName = Prefab;
            item.itemName = "Grappler";
            item.itemTags.Add(Id);
            item.allowCosmetics = false;
            item.itemAsset = obj;
            obj.itemData = item;
            GameEntity entity = obj.GetComponent<GameEntity>();
            if (entity != null) entity.entityPrefabID = Prefab;
            foreach (Renderer r in obj.GetComponentsInChildren<Renderer>(true)) {
                foreach (Material m in r.materials) {
                    // Renderer.materials hands back per-renderer copies, so the gold tint stays on
                    // the clone.
                    if (m.HasProperty("_Color")) m.color = Gold;
                }
            }
            prefab = obj;
            ArenaPlugin.Log.LogInfo($"Grapple: made grappler (grapple piton, hand item {item.handItemAsset?.name})");
        }

        // ---- ----------- hold to fire; the trigger reels back and stops the pull ------------------

        private static bool Busy(HandItem_Shoot_Grapple g) => wires.ContainsKey(g);

        /// <summary>
        /// Returning false skips the game's own StartShoot, so a grappler with a wire out can't
        /// start another shot.
        /// </summary>
        private static bool StartShootPrefix(HandItem_Shoot_Grapple __instance) {
            return !(Is(__instance.item) && Busy(__instance));
        }

        /// <summary>
        /// The grappler never runs the game's Shoot. A second Shoot while a wire is out does
        /// nothing.
        /// </summary>
        private static bool ShootPrefix(HandItem_Shoot_Grapple __instance) {
            if (!Is(__instance.item)) return true;
            if (!Busy(__instance)) Fire(__instance);
            return false;
        }

        private static void Fire(HandItem_Shoot_Grapple g) {
            Transform cam = Camera.main.transform;
            Projectile projectile = g.projectile != null ? g.projectile.GetComponent<Projectile>() : null;
            LayerMask mask = projectile != null ? projectile.hitMask : g.aimMask;
            // The range buff adds to the gun's base range for the aim ray only.
            float range = g.maxProjectileRange + ENT_Player.GetPlayer().curBuffs.GetBuff(g.rangeBuff);
            Wire w = new Wire { state = State.Out, reach = Tether(g) }; // the piton leaves the gun
            // Trigger colliders are skipped, so the piton hooks only solid things.
            if (Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, range, mask, QueryTriggerInteraction.Ignore)) {
                w.target = hit.point;
                w.willHold = true;
                w.anchor = hit.collider.transform;
                // Kept in the anchor's local space, so the hook rides along if the object moves.
                w.anchorLocal = w.anchor.InverseTransformPoint(hit.point);
            } else {
                // A miss flies the full range, then comes back (willHold stays false).
                w.target = cam.position + cam.forward * range;
            }
            MakeRope(g, w);
            // From here Busy is true, and StartShoot and Shoot are blocked until Catch or
            // PutAwayPrefix removes it.
            wires[g] = w;
            g.clipHandler.PlaySound("item:shoot");
            CL_CameraControl.Shake.Invoke(g.shootShake);
            g.anim.SetBool("Grappling", true);
        }

        private static Vector3 Tether(HandItem_Shoot_Grapple g) =>
            g.tetherPosition != null ? g.tetherPosition.position : g.transform.position;

        // What the piton does this frame: flying out, hooked (pulling you while the trigger is
        // down), or coming back.
        private static void UpdatePostfix(HandItem_Shoot_Grapple __instance) {
            HandItem_Shoot_Grapple g = __instance;
            if (!Is(g.item)) return;
            if (!wires.TryGetValue(g, out Wire w)) {
                // Nothing out: an empty gun refills.
                if (Ammo(g) <= 0) g.Recharge();
                return;
            }
            float dt = Time.deltaTime;
            Vector3 t = Tether(g);
            bool trigger = InputManager.GetButton(g.hand.fireButton).Pressed;
            // Armed only once the button has been up since the shot. Without it, the press that
            // fired would start the tug at once.
            if (!trigger) w.armed = true;
            switch (w.state) {
            case State.Out:
                // The hooked object was destroyed while the piton flew (Unity's null check), so
                // there's nothing to latch to.
                if (w.willHold && w.anchor == null) Back(g, w);
                else {
                    // Recomputed each frame from the local point, so the piton lands on a moving
                    // target.
                    if (w.willHold) w.target = w.anchor.TransformPoint(w.anchorLocal);
                    w.reach = Vector3.MoveTowards(w.reach, w.target, ShotSpeed * dt);
                    // Within 1 cm (0.0001 squared).
                    if ((w.reach - w.target).sqrMagnitude < 0.0001f) {
                        if (!w.willHold) Back(g, w);
                        else {
                            w.state = State.Held;
                            g.clipHandler.PlaySound("grapple:latch");
                            g.hand.GetPlayer().camRoot.ShakeCamera(0.08f);
                        }
                    }
                }
                break;
            case State.Held:
                if (w.anchor == null) {
                    Back(g, w);
                } else {
                    w.reach = w.anchor.TransformPoint(w.anchorLocal);
                    // Measured against twice the base range (no buff), so walking far off the hook
                    // drops it.
                    if ((w.reach - t).magnitude > g.maxProjectileRange * 2f) { // out of the player's reach
                        Back(g, w);
                    } else if (w.pulling && !trigger) { // letting go ends it
                        g.clipHandler.PlaySound("grapple:letgo");
                        Back(g, w);
                    } else {
                        if (!w.pulling && trigger && w.armed) { // the press starts the tug
                            w.pulling = true;
                            w.strain = 0f;
                            ENT_Player gp = g.hand.GetPlayer();
                            ArenaPlugin.Log.LogInfo($"Grapple: pull, mass {Mass():0.#} kg, speed toward hook {Vector3.Dot(gp.GetVelocity(), (w.reach - t).normalized):0.##} m/s, grounded {gp.IsGrounded(false)}");
                        }
                        if (w.pulling) Pull(g, w, t);
                    }
                }
                break;
            case State.Back:
                w.reach = Vector3.MoveTowards(w.reach, t, ReturnSpeed * dt);
                // Within 0.2 m (0.04 squared). The return skips DrawRope, because Catch has just
                // destroyed the rope.
                if ((w.reach - t).sqrMagnitude < 0.04f) { Catch(g, w); return; } // the piton is home
                break;
            }
            if (w.state == State.Back && g.grappleAudio != null) // fades the flight sound out as it comes home
                g.grappleAudio.volume = Mathf.Lerp(g.grappleAudio.volume, 0f, dt * 8f);
            DrawRope(w, t);
        }

        // The pull on you while the trigger is down: what it takes to reach the reel speed along the
        // line (at most the reel accel), gravity's share along the line included, times your mass plus
        // what you carry, capped at the pull force. Strain counts the seconds the needed force has sat
        // over the cap; at the overload time the wire lets go.
        private static void Pull(HandItem_Shoot_Grapple g, Wire w, Vector3 tether) {
            ENT_Player player = g.hand.GetPlayer();
            float dt = Time.deltaTime;
            Vector3 toward = w.reach - tether;
            float dist = toward.magnitude;
            // Close enough to the hook: the pull is over and the piton reels in.
            if (dist < Arrive) { Back(g, w); return; }
            Vector3 dir = toward / dist;
            float mass = Mass();
            float g0 = -player.gravity;
            float speed = Vector3.Dot(player.GetVelocity(), dir);
            float needed = 0f;
            if (speed < ReelSpeed && dt > 0f)
                needed = Mathf.Max(0f, mass * (Mathf.Min(ReelAccel, (ReelSpeed - speed) / dt) + g0 * dir.y));
            float force = Mathf.Min(needed, PullForce); // what the rope gets on you
            // Strain drains as fast as it builds, so short spikes over the cap don't add up to a
            // snap; only a stretch of about OverloadTime in a row does.
            w.strain = needed > PullForce ? w.strain + dt : Mathf.Max(0f, w.strain - dt);
            if (w.strain >= OverloadTime) { // the wire's had enough and lets go
                ArenaPlugin.Log.LogInfo($"Grapple: overloaded (needed {needed:0} N of {PullForce:0}), gave out");
                g.clipHandler.PlaySound("grapple:letgo");
                player.camRoot.ShakeCamera(0.1f);
                Back(g, w);
                return;
            }
            Vector3 pullVec = dir * force;
            // On the ground, any vertical part short of your weight, a downward one included, is
            // dropped, so only the level part drags you.
            if (player.IsGrounded(false) && pullVec.y < mass * g0) pullVec.y = 0f; // on the ground, no lift short of your weight
            // Force over mass is the acceleration, and dt gives this frame's share. Example: 400 N
            // / 80 kg × 0.02 × 10 = 1.0 handed to AddForce.
            player.AddForce(pullVec / mass * dt * 10f);
            if (g.grappleAudio != null) { // the reel's hum while you're going
                if (!g.grappleAudio.isPlaying) g.grappleAudio.Play();
                g.grappleAudio.volume = 0.8f;
            }
        }

        /// <summary>
        /// The player's mass plus carried weight times CarryKg. Example: 70 + 4 × 5 = 90 kg.
        /// </summary>
        private static float Mass() =>
            PlayerMass + (Inventory.instance != null ? Inventory.instance.GetInventoryWeight() * CarryKg : 0f);

        private static void Back(HandItem_Shoot_Grapple g, Wire w) {
            w.state = State.Back;
            w.pulling = false; // the trigger can be down or not; the rope goes home either way
            w.anchor = null;
        }

        // The piton is home: the wire goes, the gun recharges and can fire again.
        private static void Catch(HandItem_Shoot_Grapple g, Wire w) {
            wires.Remove(g);
            if (w.rope != null) UnityEngine.Object.Destroy(w.rope);
            g.clipHandler.PlaySound("grapple:catch");
            g.anim.SetBool("Grappling", false);
            g.Recharge();
        }

        // Dropped or put away mid-flight: home with it.
        private static void PutAwayPrefix(HandItem_Shoot_Grapple __instance) {
            if (!(Is(__instance.item) && wires.TryGetValue(__instance, out Wire w))) return;
            wires.Remove(__instance);
            if (w.rope != null) UnityEngine.Object.Destroy(w.rope);
            // The entry must go here too, or the gun would stay Busy and never fire again.
            __instance.Recharge(); // as Catch, without the sound and the animation
        }

        // ---- ------------------------------ the wire itself ---------------------------------------

        // A detached copy of the tool's projectile, stripped of its projectiles, handholds,
        // rigidbodies and colliders: only its looks stay.
        private static void MakeRope(HandItem_Shoot_Grapple g, Wire w) {
            if (g.projectile == null) return;
            GameObject rope = UnityEngine.Object.Instantiate(g.projectile, ArenaItems.Holder);
            Projectile_Grapple pg = rope.GetComponent<Projectile_Grapple>();
            w.ropeMesh = pg != null && pg.hookMesh != null ? pg.hookMesh.transform : null;
            w.head = pg != null && pg.hookHandleObject != null ? pg.hookHandleObject.transform : null;
            // DestroyImmediate strips them right away, before the copy is placed, so the copy
            // never flies, hits, is grabbed or collides.
            foreach (Projectile p in rope.GetComponentsInChildren<Projectile>(true)) UnityEngine.Object.DestroyImmediate(p);
            foreach (CL_Handhold h in rope.GetComponentsInChildren<CL_Handhold>(true)) UnityEngine.Object.DestroyImmediate(h);
            foreach (Rigidbody rb in rope.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
            foreach (Collider c in rope.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            rope.name = "arena_grappler_wire";
            // Unparented, keeping its world pose, so it doesn't follow the item holder.
            rope.transform.SetParent(null, true);
            rope.transform.position = w.reach;
            // Renderer.material makes this rope its own copy, so setting _Wiggle touches no other
            // rope.
            if (w.ropeMesh != null) w.ropeMaterial = w.ropeMesh.GetComponent<Renderer>()?.material;
            w.rope = rope;
        }

        // The rope sits at the piton, facing away from the gun; its mesh stretches back to the gun,
        // and the wiggle shows the strain while it holds.
        private static void DrawRope(Wire w, Vector3 tether) {
            if (w.rope == null) return;
            Transform rt = w.rope.transform;
            rt.position = w.reach;
            Vector3 away = w.reach - tether;
            // LookRotation needs a nonzero direction, so a zero gap keeps the last facing.
            if (away.sqrMagnitude > 0.0001f) rt.rotation = Quaternion.LookRotation(away);
            if (w.head != null) {
                w.head.gameObject.SetActive(true);
                w.head.localPosition = Vector3.zero;
                w.head.localRotation = Quaternion.identity;
            }
            if (w.ropeMesh != null) {
                w.ropeMesh.gameObject.SetActive(true);
                Vector3 back = tether - w.ropeMesh.position;
                if (back.sqrMagnitude > 0.0001f) w.ropeMesh.rotation = Quaternion.LookRotation(back);
                // Stretched to the gap, the rope's own scale undone.
                w.ropeMesh.localScale = new Vector3(1f, 1f, back.magnitude / Mathf.Max(0.0001f, rt.lossyScale.y));
            }
            // While held, wiggle goes from 0 to 1 as strain nears the overload time. Example: 0.15
            // / 0.3 = 0.5. The 0.01 floor keeps an overload time of 0 from dividing by zero.
            if (w.ropeMaterial != null && w.ropeMaterial.HasProperty("_Wiggle"))
                w.ropeMaterial.SetFloat("_Wiggle", w.state == State.Held
                    ? w.strain / Mathf.Max(0.01f, OverloadTime)
                    : 0.5f);
        }

        private static void Tune(string[] a) {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Only a key plus a value of 0 or more is taken. Anything else just prints the values.
            if (a.Length == 2 && float.TryParse(a[1], NumberStyles.Float, inv, out float v) && v >= 0f) {
                switch (a[0]) {
                case "mass": PlayerMass = v; break;
                case "carry": CarryKg = v; break;
                case "pull": PullForce = v; break;
                case "speed": ReelSpeed = v; break;
                case "accel": ReelAccel = v; break;
                case "overload": OverloadTime = v; break;
                // An unknown key sets v to -1, so nothing is saved.
                default: v = -1f; break;
                }
                if (v >= 0f) Settings.Set("grappler." + a[0], v);
            }
            float carried = Inventory.instance != null ? Inventory.instance.GetInventoryWeight() : 0f;
            string line = string.Format(inv, "Grappler: mass {0} kg + carry {1} kg per item weight (now {2:0.#} kg), pull {3} N (lifts {4:0} kg), speed {5} m/s, accel {6} m/s², overload {7} s",
                PlayerMass, CarryKg, Mass(), PullForce, PullForce / 9.81f, ReelSpeed, ReelAccel, OverloadTime);
            CommandConsole.Log(line);
            ArenaPlugin.Log.LogInfo($"{line} (carried weight {carried})");
        }
    }
}
