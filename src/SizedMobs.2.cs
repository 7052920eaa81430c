/*
 * Spawns mobs at a chosen size multiplier and makes the bigger bodies behave consistently with
 * their scale. Register installs Harmony hooks and an "arenamob" map-tag handler; both the marker
 * path and SpawnLooked end in Make. Make renames the spawned object and scales its transform and
 * health. It then either scales barnacle reach and tongue health or passes the object to ScaleAi,
 * which scales AI fields and attaches a GrownBody. Make records scaled barnacles in grown and
 * ScaleAi records walkers in grownWalkers; the LateUpdate and GroundedCheck postfixes read these
 * two collections on later frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using DarkMachine.AI;
using UnityEngine;
using WKMapLoader;

namespace QuameNix
{
	/// <summary>
	/// The size on an arenamob marker line scales the mob's body, health and reach.
	/// </summary>
	internal static class SizedMobs
	{
		// mult = 1x, 1.5x, 2x, 2.5x, 3x
		internal class Size
		{
			/// <summary>
			/// Matched against the lowercased second marker word, and upper-cased as the prefix of
			/// the spawned object's name.
			/// </summary>
			public string id;
			/// <summary>
			/// Applied directly to scale, health and reach; its square root to leap forces and its
			/// cube to mass and fly speed.
			/// </summary>
			public float mult;
			/// <summary>
			/// Hex colour handed to HpBars.Track for this size's health bar.
			/// </summary>
			public string color;
		}

		internal class Mob
		{
			/// <summary>
			/// Matched against the lowercased first marker word.
			/// </summary>
			public string id;
			/// <summary>
			/// Looked up through Spawner.Prefab, and compared case-insensitively with prefab names
			/// in Title.
			/// </summary>
			public string prefab;
			public string title;
		}

		/// <summary>
		/// Sizes[0] is the default when a marker names only the mob, so the 1x entry must stay
		/// first.
		/// </summary>
		internal static readonly Size[] Sizes =
		{
			new Size { id = "s",   mult = 1f,   color = "ffffff" },
			new Size { id = "m",   mult = 1.5f, color = "ffa826" },
			new Size { id = "l",   mult = 2f,   color = "4cd964" },
			new Size { id = "xl",  mult = 2.5f, color = "3fa9f5" },
			new Size { id = "xxl", mult = 3f,   color = "b061ff" }
		};

		internal static readonly Mob[] Mobs =
		{
			new Mob { id = "bloodbug", prefab = "Denizen_Bloodbug",     title = "Bloodbug" },
			new Mob { id = "hopper",   prefab = "Denizen_Hopper",       title = "Hopper" },
			new Mob { id = "barnacle", prefab = "Denizen_Barnacle_Small", title = "Barnacle" },
			new Mob { id = "drone",    prefab = "Denizen_Drone",        title = "Security Drone" }
		};

		public static void Register()
		{
			Harmony harmony = new Harmony("rentenex.quamenix.sizedmobs");
			harmony.Patch(AccessTools.Method(typeof(DEN_Barnacle), "LateUpdate"),
				postfix: new HarmonyMethod(typeof(SizedMobs), nameof(BarnacleLateUpdatePostfix)));
			harmony.Patch(AccessTools.Method(typeof(DenizenMovement_SimpleWalker), "GroundedCheck"),
				postfix: new HarmonyMethod(typeof(SizedMobs), nameof(WalkerGroundedPostfix)));
			harmony.Patch(AccessTools.Method(typeof(ENT_Player), "GrabPropUpdate"),
				prefix: new HarmonyMethod(typeof(GrownBody), nameof(GrownBody.GrabPrefix)),
				postfix: new HarmonyMethod(typeof(GrownBody), nameof(GrownBody.GrabPostfix)));
			harmony.Patch(AccessTools.Method(typeof(ENT_Player), "OnControllerColliderHit"),
				postfix: new HarmonyMethod(typeof(GrownBody), nameof(GrownBody.PlayerBumpPostfix)));
			// Bad input logs a warning and spawns nothing. For example, args {"Hopper","XL"}
			// resolve to hopper at 2.5x, {"Hopper"} resolves to hopper at 1x, and
			// {"Hopper","XXXL"} finds no size.
			MapApi.RegisterTag("arenamob", part =>
			{
				string[] args = part.Args("arenamob");
				Mob mob = args.Length == 0 ? null : Mobs.FirstOrDefault(m => m.id == args[0].ToLowerInvariant());
				Size size = args.Length > 1 ? Sizes.FirstOrDefault(s => s.id == args[1].ToLowerInvariant()) : Sizes[0];
				if (mob == null || size == null)
				{
					ArenaPlugin.Log.LogWarning("arenamob: unknown '" + string.Join(" ", args) + "'");
					return;
				}
				SpawnAtMarker(mob, size, part.GameObject.transform);
			});
		}

		internal static void SpawnLooked(GameObject prefab, Size s)
		{
			RaycastHit hit;
			if (!Spawner.LookPoint(out hit))
			{
				MapApi.Say("Look at a surface (within 100 m).");
				return;
			}
			// The projected unit-sphere point lies within 1 of the hit in the surface plane, so an
			// xl spawn lands up to 2.5 away from it.
			Vector3 offset = Vector3.ProjectOnPlane(UnityEngine.Random.insideUnitSphere, hit.normal) * s.mult; // wiggle when one is already on the point
			Make(prefab, Title(prefab), s, hit.point + offset, hit.normal, Spawner.Parent(hit.collider.transform), true);
		}

		static string Title(GameObject prefab)
		{
			// Prefabs not in Mobs fall back to a title built from the name, so "Denizen_Foo_Bar"
			// becomes "Foo Bar".
			return Mobs.FirstOrDefault(m => m.prefab.Equals(prefab.name, StringComparison.OrdinalIgnoreCase))?.title
				?? prefab.name.Replace("Denizen_", "").Replace("_", " ").Trim();
		}
		static void SpawnAtMarker(Mob m, Size s, Transform marker)
		{
			Vector3 at = marker.position;
			Vector3 normal = Vector3.up;
			// a barnacle needs a surface to sit on, so cast to the nearest one within 3 m and place it there
			if (Spawner.Prefab(m.prefab)?.GetComponentInChildren<DEN_Barnacle>(true) != null)
			{
				// Casts along all six axes and keeps the nearest hit, so the barnacle attaches to
				// whichever surface is closest.
				Vector3[] dirs = { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back };
				RaycastHit hit = default;
				bool found = false;
				foreach (Vector3 d in dirs)
				{
					RaycastHit h;
					if (!Physics.Raycast(at, d, out h, 3f, ~0, QueryTriggerInteraction.Ignore))
					{
						continue;
					}
					// The found flag lets the first hit replace the default RaycastHit, whose
					// distance is zero.
					if (!found || h.distance < hit.distance)
					{
						hit = h;
						found = true;
					}
				}
				if (!found)
				{
					ArenaPlugin.Log.LogWarning(string.Format("arenamob {0}: no surface within 3 m of {1}", m.id, at));
					return;
				}
				at = hit.point;
				normal = hit.normal;
			}
			else
			{
				// Make lifts a non-barnacle by normal*(mult-1)*0.5. At 3x that is 1 up, which
				// cancels this drop and leaves the body at the marker; at 1x it stays 1 below.
				at -= Vector3.up;
			}
			Make(Spawner.Prefab(m.prefab), m.title, s, at, normal, marker, false);
		}

		internal static GameObject Make(GameObject prefab, string name, Size s, Vector3 at, Vector3 normal, Transform parent, bool keep)
		{
			// Returns null without scaling anything when Spawner.Spawn yields nothing.
			GameObject go = Spawner.Spawn(prefab, at, normal, parent, keep);
			if (go == null)
			{
				return null;
			}
			// For example, size "xl" and name "Hopper" give "XL Hopper". The HP bar uses the same
			// label.
			string tagged = s.id.ToUpperInvariant() + " " + name;
			go.name = tagged;
			// Multiplies the existing scale, so any scale already on the prefab is kept.
			go.transform.localScale *= s.mult;
			DEN_Barnacle barnacle = go.GetComponent<DEN_Barnacle>();
			if (barnacle == null)
			{
				// scaling a walker or drone in place sinks half its bulk into the floor
				go.transform.position += normal * (s.mult - 1f) * 0.5f;
			}
			GameEntity ent = go.GetComponent<GameEntity>() ?? go.GetComponentInChildren<GameEntity>();
			// A Denizen without a positive maxHealth still gets scaled, from a base of 1.
			if (ent is Denizen || (ent != null && ent.maxHealth > 0f))
			{
				// For example, maxHealth 40 at 2.5x becomes 100, and health is refilled to match.
				ent.maxHealth = (ent.maxHealth > 0f ? ent.maxHealth : 1f) * s.mult;
				ent.health = ent.maxHealth;
			}
			if (barnacle != null)
			{
				barnacle.attackDistance *= s.mult;
				Barnacle_Tongue_Interface_Module_Basic tongues = barnacle.tongueInterface as Barnacle_Tongue_Interface_Module_Basic;
				if (tongues != null)
				{
					foreach (Barnacle_Tongue_Basic t in tongues.tongues)
					{
						if (t == null || t.tongue == null)
						{
							continue;
						}
						if (t.tongueDamage == null || t.tongueDamage.Count == 0)
						{
							t.tongueDamage = new List<UT_Damage> { t.tongue.GetChild(0).GetComponent<UT_Damage>() };
						}
						foreach (UT_Damage d in t.tongueDamage)
						{
							if (d != null)
							{
								// Each tongue hitbox gets its max health scaled and is refilled.
								d.maxHealth = d.health = d.maxHealth * s.mult;
							}
						}
					}
				}
				// Only barnacles whose scale actually changed are recorded for the per-frame tip
				// adjustment.
				if (s.mult != 1f)
				{
					grown.Add(barnacle); // tongue tips get rescaled each LateUpdate
				}
			}
			else
			{
				// Every non-barnacle, including 1x ones, goes through ScaleAi and so receives a
				// GrownBody.
				ScaleAi(go, ent, s.mult);
			}
			if (ent != null)
			{
				HpBars.Track(ent, tagged, false, s.color);
			}
			ArenaPlugin.Log.LogInfo(string.Format("{0}: x{1}, {2:0.##} HP at {3}", tagged, s.mult, ent?.maxHealth, at));
			return go;
		}

		// Reach, sight, movement probes and mass grow with the size; leap forces grow with its square root.
		static void ScaleAi(GameObject go, GameEntity ent, float m)
		{
			// For m = 2: distances double, h ≈ 1.41 scales leap and jump forces, and m³ = 8 scales
			// mass and fly speed.
			float h = Mathf.Sqrt(m);
			AIGameEntity ai = ent as AIGameEntity;
			if (ai?.sight != null)
			{
				ai.sight.sightDistance *= m;
			}
			DEN_BasicDenizen basic = ent as DEN_BasicDenizen;
			if (basic?.attackModule is DenizenAttackModule_Basic attacks)
			{
				foreach (DenizenAttackModule_Basic.AttackClass a in attacks.attacks)
				{
					a.meleeAttackDistance *= m;
					a.chargeAttackDistance *= m;
					a.chargeAttackBoost *= h;
					a.attackLeapForce *= h;
				}
			}
			DenizenMovementModule movement = basic?.movementModule;
			if (movement != null)
			{
				// Mul skips fields a movement type lacks, so one list serves walkers and fliers
				// alike.
				Mul(movement, "jumpForce", h);
				Mul(movement, "groundedCheckDistance", m);
				Mul(movement, "hoverDistance", m);
				Mul(movement, "surfaceCheckDistance", m);
				Mul(movement, "surfaceProbeRadius", m);
				float cube = m * m * m;
				Mul(movement, "flySpeed", cube);
				Mul(movement, "flySpeedClamp", cube);
				Mul(movement, "noiseIntensity", cube);
			}
			Rigidbody rb = go.GetComponent<Rigidbody>();
			// Kept only for the log line below.
			float oldMass = rb != null ? rb.mass : 0f;
			if (rb != null)
			{
				// For example, a mass-1 body becomes 15.6 at 2.5x, which is above PlayerMass and
				// so counts as Heavy. At 1.5x it becomes 3.375 and stays light.
				rb.mass *= m * m * m;
			}
			if (basic?.aiStateComponents != null)
			{
				foreach (AIStateComponent st in basic.aiStateComponents)
				{
					Mul(st, "wanderRaycastOffset", m);
					Mul(st, "huntHoldDistance", m);
					Mul(st, "attackDistance", m);
				}
			}
			// Awake runs during AddComponent, so the component's caches are filled before mult is
			// set here.
			GrownBody gb = go.AddComponent<GrownBody>();
			gb.mult = m;
			if (movement is DenizenMovement_SimpleWalker)
			{
				// Keyed by movement module, because the GroundedCheck postfix receives only that
				// module.
				grownWalkers[movement] = gb;
			}
			ArenaPlugin.Log.LogInfo(string.Format("{0}: AI x{1}, movement {2}, mass {3:0.##} -> {4:0.##} (you {5})",
				go.name, m, movement?.GetType().Name ?? "none", oldMass, rb?.mass, GrownBody.PlayerMass));
		}

		/// <summary>
		/// Scales a float field found by name through Harmony's Traverse. Missing fields and fields
		/// of any other type are left unchanged.
		/// </summary>
		static void Mul(object o, string field, float k)
		{
			Traverse t = Traverse.Create(o).Field(field);
			if (!t.FieldExists())
			{
				return;
			}
			object v = t.GetValue();
			if (v is float f)
			{
				t.SetValue(f * k);
			}
		}

		/// <summary>
		/// Barnacles whose tongue tips need rescaling each frame; walkers whose failed grounded
		/// checks get a second, scaled cast.
		/// </summary>
		static readonly HashSet<DEN_Barnacle> grown = new HashSet<DEN_Barnacle>();
		static readonly Dictionary<DenizenMovementModule, GrownBody> grownWalkers = new Dictionary<DenizenMovementModule, GrownBody>();

		/// <summary>
		/// Writable references to private walker fields, set when the scaled cast finds ground.
		/// </summary>
		static readonly AccessTools.FieldRef<DenizenMovement_SimpleWalker, bool> walkerGrounded =
			AccessTools.FieldRefAccess<DenizenMovement_SimpleWalker, bool>("isGrounded");
		static readonly AccessTools.FieldRef<DenizenMovement_SimpleWalker, Vector3> walkerNormal =
			AccessTools.FieldRefAccess<DenizenMovement_SimpleWalker, Vector3>("groundedNormal");
		static readonly AccessTools.FieldRef<DenizenMovement_SimpleWalker, bool> walkerJumping =
			AccessTools.FieldRefAccess<DenizenMovement_SimpleWalker, bool>("jumping");

		/// <summary>
		/// Each hook's cost is timed under its own Perf section.
		/// </summary>
		static readonly Perf.Section PerfWalker = Perf.Make("*sized walkers: ground check");
		static readonly Perf.Section PerfTentacles = Perf.Make("*sized barnacles: tentacles");
		static readonly Perf.Section PerfBodies = Perf.Make("*grown bodies: out of walls");

		// Bigger AIs ran the sphere cast at their unscaled size and grounded flickered every frame.
		static void WalkerGroundedPostfix(DenizenMovement_SimpleWalker __instance, ref bool __result)
		{
			using (PerfWalker.Time())
			{
				WalkerGrounded(__instance, ref __result);
			}
		}

		static void WalkerGrounded(DenizenMovement_SimpleWalker __instance, ref bool __result)
		{
			GrownBody gb;
			// Acts only when the original check failed and this walker was recorded by ScaleAi.
			if (__result || !grownWalkers.TryGetValue(__instance, out gb))
			{
				return;
			}
			if (gb == null)
			{
				// A destroyed GrownBody compares equal to null, so its entry is dropped here.
				grownWalkers.Remove(__instance);
				return;
			}
			Bounds b;
			if (!gb.Bounds(out b))
			{
				return;
			}
			// For example, mult 2 with extents x 0.5 and z 0.3 gives min(0.4, 0.24) = 0.24.
			float radius = Mathf.Min(0.2f * gb.mult, Mathf.Min(b.extents.x, b.extents.z) * 0.8f);
			// Starting at the centre, the sphere's bottom reaches groundedCheckDistance below the
			// bounds' base.
			float distance = b.extents.y - radius + __instance.groundedCheckDistance;
			RaycastHit hit;
			if (!Physics.SphereCast(b.center, radius, Vector3.down, out hit, distance, (int)__instance.worldMask, QueryTriggerInteraction.Ignore))
			{
				return;
			}
			if (gb.InWater())
			{
				return;
			}
			walkerGrounded(__instance) = true;
			// With rotation disallowed the ground normal stays straight up; otherwise it leans
			// toward the hit normal by lookYScaleMult.
			walkerNormal(__instance) = Vector3.Lerp(Vector3.up, hit.normal, __instance.allowGroundedRotation ? (__instance.lookYScaleMult) : 0f);
			// Ends a jump only once the body is no longer rising by 0.02 or more.
			if (walkerJumping(__instance) && gb.VerticalSpeed() < 0.02f)
			{
				__instance.Land();
			}
			__result = true;
		}

		// Scaled up, the tongue tips grow with the tongue's own scale; divide the parent's z scale back out each frame.
		static void BarnacleLateUpdatePostfix(DEN_Barnacle __instance)
		{
			using (PerfTentacles.Time())
			{
				BarnacleLateUpdate(__instance);
			}
		}

		static void BarnacleLateUpdate(DEN_Barnacle __instance)
		{
			// Also skips every unscaled barnacle before any tongue work is done.
			if (!grown.Contains(__instance))
			{
				return;
			}
			if (__instance == null)
			{
				// Prunes every destroyed barnacle, not just this one.
				grown.RemoveWhere(d => d == null);
				return;
			}
			var tongues = __instance.tongueInterface as Barnacle_Tongue_Interface_Module_Basic;
			if (tongues == null)
			{
				return;
			}
			foreach (Barnacle_Tongue_Basic t in tongues.tongues)
			{
				if (t == null || t.tongue == null || t.tongue.childCount == 0)
				{
					continue;
				}
				Transform tip = t.tongue.GetChild(0);
				Vector3 local = tip.localScale;
				// For example, a parent world z scale of 3 turns a tip z of 3 into 1.
				tip.localScale = new Vector3(local.x, local.y, local.z / tip.parent.lossyScale.z);
			}
		}

		/// <summary>
		/// Per-body physics helper: it caches its rigidbody, entity and solid colliders in Awake,
		/// serves the bounds and water queries used by the walker postfix, and runs the grab, bump
		/// and wall push-out behaviour.
		/// </summary>
		internal class GrownBody : MonoBehaviour
		{
			/// <summary>
			/// Set by ScaleAi; used to size the grounded sphere cast.
			/// </summary>
			public float mult = 1f;

			// Bodies heavier than the player count as heavy.
			public const float PlayerMass = 4f;
			/// <summary>
			/// Gain applied to the offset between the current hold point and the wanted one.
			/// </summary>
			const float RideSpring = 8f;
			const float RideMaxSpeed = 15f;
			/// <summary>
			/// The clamped ride velocity is multiplied by 150/26250 ≈ 0.0057 before it is written
			/// into the player's vel field.
			/// </summary>
			const float VelPerMs = 150f / 26250f;
			Vector3 heldVel, heldSpin;

			Rigidbody rigid;
			Collider[] cols;
			GameEntity ent;
			int mask;

			/// <summary>
			/// Dead bodies never count as heavy, whatever their mass.
			/// </summary>
			public bool Heavy => rigid != null && rigid.mass > PlayerMass && (ent == null || !ent.dead);

			// A heavy grown body is not flung by the hand: keep the velocities it had before the grab
			// update and move the player toward the hold point instead.
			internal static void GrabPrefix(ENT_Player __instance, int hand, out GrownBody __state)
			{
				// __state carries the body from the prefix to the postfix; null makes the postfix
				// do nothing.
				__state = null;
				CL_Prop grabbed = __instance.hands != null && hand >= 0 && hand < __instance.hands.Length
					? __instance.hands[hand]?.grabTarget : null;
				GrownBody gb = grabbed != null ? grabbed.GetComponentInParent<GrownBody>() : null;
				if (gb == null || !gb.Heavy)
				{
					return;
				}
				// Saved before GrabPropUpdate so the postfix can undo the velocity the hand
				// imposes.
				gb.heldVel = gb.rigid.linearVelocity;
				gb.heldSpin = gb.rigid.angularVelocity;
				__state = gb;
			}

			internal static void GrabPostfix(ENT_Player __instance, int hand, GrownBody __state)
			{
				if (__state == null)
				{
					return;
				}
				Rigidbody rb = __state.rigid;
				// Velocities are not written back to kinematic bodies.
				if (!rb.isKinematic)
				{
					rb.linearVelocity = __state.heldVel;
					rb.angularVelocity = __state.heldSpin;
				}
				ENT_Player.Hand h = __instance.hands[hand];
				if (h?.grabTarget == null || __instance.camTransform == null)
				{
					return;
				}
				Vector3 holdNow = h.grabTarget.transform.TransformPoint(h.holdPosition);
				Vector3 want = __instance.camTransform.position + __instance.camTransform.forward * h.grabTarget.holdDistance;
				// For example, a body at rest with a 1 offset gives 8, inside the 15 clamp; a 3
				// offset gives 24, which is clamped to 15.
				Vector3 velWanted = (rb.isKinematic ? Vector3.zero : rb.linearVelocity) + (holdNow - want) * RideSpring;
				playerVel(__instance) = Vector3.ClampMagnitude(velWanted, RideMaxSpeed) * VelPerMs;
			}

			// A light grown body is pushed along by the walking player, less the closer its mass is to the player's.
			internal static void PlayerBumpPostfix(ENT_Player __instance, UnityEngine.ControllerColliderHit hit)
			{
				Rigidbody rb = hit.rigidbody;
				if (rb == null || rb.isKinematic || __instance.cCon == null)
				{
					return;
				}
				GrownBody gb = rb.GetComponent<GrownBody>();
				if (gb == null || gb.Heavy)
				{
					return;
				}
				Vector3 dir = Vector3.ProjectOnPlane(hit.moveDirection, Vector3.up).normalized;
				// For example, mass 2 against 4 gives 0.5, so a player walking at 6 pushes at up
				// to 3. Only the shortfall over the body's current speed in that direction is
				// added.
				float sweepWanted = 1f - rb.mass / PlayerMass;
				float along = Vector3.Dot(__instance.cCon.velocity, dir) * sweepWanted;
				float existing = Vector3.Dot(rb.linearVelocity, dir);
				if (along > existing)
				{
					rb.AddForce(dir * (along - existing), ForceMode.VelocityChange);
				}
			}

			// A heavy body moving into the player carries the controller along.
			void OnCollisionStay(Collision c)
			{
				ENT_Player player = ENT_Player.playerObject;
				// Reacts only to contact with the player's own controller, and only for a heavy,
				// physics-driven body.
				if (player == null || player.cCon == null || c.collider != player.cCon || !Heavy || rigid.isKinematic)
				{
					return;
				}
				Vector3 away = Vector3.ProjectOnPlane(player.transform.position - transform.position, Vector3.up).normalized;
				float push = Vector3.Dot(rigid.linearVelocity, away);
				if (push > 0f)
				{
					// Moves the player horizontally away from the body by the body's speed toward
					// it over one physics step.
					player.cCon.Move(away * push * Time.fixedDeltaTime);
				}
			}

			void Awake()
			{
				rigid = GetComponent<Rigidbody>();
				ent = GetComponent<GameEntity>();
				// Trigger colliders are excluded, and colliders added after Awake are never seen.
				cols = GetComponentsInChildren<Collider>().Where(c => !c.isTrigger).ToArray();
				// Layers that PushOut treats as world geometry.
				mask = LayerMask.GetMask("World", "Default");
			}

			/// <summary>
			/// Returns the combined world bounds of the enabled cached colliders, or false when
			/// none of them is enabled.
			/// </summary>
			public bool Bounds(out Bounds b)
			{
				b = default;
				bool any = false;
				foreach (Collider c in cols)
				{
					if (c == null || !c.enabled)
					{
						continue;
					}
					if (!any)
					{
						b = c.bounds;
						any = true;
					}
					else
					{
						b.Encapsulate(c.bounds);
					}
				}
				return any;
			}

			public bool InWater()
			{
				return ent != null && ent.IsInWater();
			}

			public float VerticalSpeed()
			{
				return rigid != null ? rigid.linearVelocity.y : 0f;
			}

			void LateUpdate()
			{
				using (PerfBodies.Time())
				{
					PushOut();
				}
			}

			// A kinematic body is not moved out of walls by physics, so after it has moved each frame
			// push it out of any world geometry its colliders overlap.
			void PushOut()
			{
				// Non-kinematic bodies are handled by the physics engine.
				if (rigid == null || !rigid.isKinematic)
				{
					return;
				}
				foreach (Collider c in cols)
				{
					if (c == null || !c.enabled)
					{
						continue;
					}
					Bounds b = c.bounds;
					// Uses the collider's axis-aligned world bounds, so the box can be larger than
					// the collider itself.
					Collider[] overlaps = Physics.OverlapBox(b.center, b.extents, Quaternion.identity,
						mask, QueryTriggerInteraction.Ignore);
					foreach (Collider other in overlaps)
					{
						// not us, and no other entity
						if (cols.Contains(other) || other.GetComponentInParent<GameEntity>() != null)
							continue;
						if (Physics.ComputePenetration(c, c.transform.position, c.transform.rotation,
							other, other.transform.position, other.transform.rotation, out Vector3 dir, out float dist))
						{
							// Moves the whole body by each separation in turn, so several overlaps
							// add their corrections together.
							transform.position += dir * dist;
						}
					}
				}
			}

			/// <summary>
			/// Private player velocity that GrabPostfix overwrites while a heavy body is held.
			/// </summary>
			static readonly AccessTools.FieldRef<ENT_Player, Vector3> playerVel =
				AccessTools.FieldRefAccess<ENT_Player, Vector3>("vel");
		}
	}
}
