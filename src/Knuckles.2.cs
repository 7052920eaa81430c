/*
 * Builds a brass-knuckle item on demand and draws it in hand as a gold glove sprite. Ensure is the
 * single entry point, reached from asset lookups, item spawns, map resets and Give. It clones the
 * glove's world model, gives it the hammer's item data with a tag, and registers it in a
 * plugin-owned asset database. Harmony hooks then change tagged items: half weight, no charge,
 * reach from the player's interact distance, and no cosmetics while the hand item initializes.
 * Each frame, LateUpdatePostfix hides the held hammer's sprites and shows a glove frame picked by
 * the time since the last swing. Those frames are found once from loaded sprites and the glove's
 * sampled animations, and the console command can override them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using WKMapLoader;

namespace QuameNix
{
    /// <summary>
    /// The fist weapon: melee, brass, quick. Built from the hammer's own item data over the
    /// glove's world model, registered in a database of the plugin's own, and drawn in hand
    /// with the glove's sprites.
    /// </summary>
    internal static class Knuckles
    {
        /// <summary>
        /// Every clone of the prefab's item data carries this tag, and Is tests for it, so every
        /// hook here recognises the knuckles by this tag alone.
        /// </summary>
        public const string Id = "arena_knuckles";
        /// <summary>
        /// Used as the built object's name, its item prefabName, its entity id, and the asset name
        /// AssetPrefix watches for.
        /// </summary>
        public const string Prefab = "Item_Arena_Knuckles";

        private const string DatabaseId = "arena_items";

        // How long after a swing the windup pose shows, and until when the punch pose shows.
        private const float WindUp = 0.08f;
        /// <summary>
        /// Both thresholds are seconds since the last swing. For example, 0.05 shows windup, 0.2
        /// shows punch, and 0.5 falls through to idle.
        /// </summary>
        private const float Punch = 0.3f;

        // The hand item currently being set up, for the cosmetics veto.
        private static Item handInit;
        /// <summary>
        /// Stays null until Build succeeds, so Ensure keeps retrying the build while it is null.
        /// </summary>
        private static Item_Object prefab;
        private static WKAssetDatabase database;
        /// <summary>
        /// Guards Ensure against reentry while a build or registration is in progress.
        /// </summary>
        private static bool building;

        // Samples taken along each glove animation.
        private const int Samples = 24;
        /// <summary>
        /// The glove sheet's sprites, one per name and sorted by name; null until Frames finds any.
        /// </summary>
        private static UnityEngine.Sprite[] frames;
        /// <summary>
        /// Null when the glove has no idle clip, or after the console picks frames.
        /// </summary>
        private static UnityEngine.Sprite[] idleLoop;
        private static float idleLength = 1f;
        /// <summary>
        /// Set on the first Frames call, so a search that finds nothing is not repeated.
        /// </summary>
        private static bool looked;

        // The frames used for idle, windup and punch.
        private static readonly int[] pick = new int[3];

        // The glove sprite's offset, set from the console.
        private static UnityEngine.Vector2 nudge;

        private static readonly UnityEngine.Color Gold = new UnityEngine.Color(1f, 0.78f, 0.15f, 1f);

        /// <summary>
        /// Reads the melee item's private swing timer by field name, without reflection on each
        /// frame.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<HandItem_Melee, float> SinceSwing =
            HarmonyLib.AccessTools.FieldRefAccess<HandItem_Melee, float>("timeSinceLastSwing");

        private class Look
        {
            public UnityEngine.SpriteRenderer glove;
            public System.Collections.Generic.List<UnityEngine.SpriteRenderer> hidden;
        }

        /// <summary>
        /// Keyed by hand item. Destroyed keys compare equal to null under Unity's == and are pruned
        /// only when a new look is made.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<HandItem, Look> looks =
            new System.Collections.Generic.Dictionary<HandItem, Look>();

        /// <summary>
        /// Hooks initialization, cosmetics, LateUpdate, item weight, asset lookup and item
        /// spawning, then subscribes to map resets and adds the console command.
        /// </summary>
        public static void Register()
        {
            var harmony = new HarmonyLib.Harmony("dev.quamenix.knuckles");

            harmony.Patch(
                HarmonyLib.AccessTools.Method(typeof(HandItem), nameof(HandItem.Initialize)),
                prefix: new HarmonyLib.HarmonyMethod(typeof(Knuckles), nameof(HandInitPrefix)),
                postfix: new HarmonyLib.HarmonyMethod(typeof(Knuckles), nameof(HandInitPostfix)));

            harmony.Patch(
                HarmonyLib.AccessTools.Method(typeof(CL_CosmeticManager), nameof(CL_CosmeticManager.GetActiveItemCosmetic)),
                postfix: new HarmonyLib.HarmonyMethod(typeof(Knuckles), nameof(CosmeticPostfix)));

            harmony.Patch(
                HarmonyLib.AccessTools.Method(typeof(HandItem), "LateUpdate"),
                postfix: new HarmonyLib.HarmonyMethod(typeof(Knuckles), nameof(LateUpdatePostfix)));

            harmony.Patch(
                HarmonyLib.AccessTools.Method(typeof(Inventory), nameof(Inventory.CalculateItemWeight)),
                postfix: new HarmonyLib.HarmonyMethod(typeof(Knuckles), nameof(WeightPostfix)));

            harmony.Patch(
                HarmonyLib.AccessTools.Method(typeof(CL_AssetManager), nameof(CL_AssetManager.GetAssetGameObject)),
                prefix: new HarmonyLib.HarmonyMethod(typeof(Knuckles), nameof(AssetPrefix)));

            harmony.Patch(
                HarmonyLib.AccessTools.Method(typeof(CL_GameManager), nameof(CL_GameManager.SpawnItem)),
                prefix: new HarmonyLib.HarmonyMethod(typeof(Knuckles), nameof(SpawnItemPrefix)));

            // Registered again whenever a map resets.
            WKMapLoader.MapApi.MapReset += () => Ensure();

            // Tune receives the words after the command name, as the help text lays out.
            ArenaConsole.Add("arenaknuckles", Tune,
                "frames <idle> <windup> <punch> | offset <x> <y>: try glove frames (numbers from the log) and nudge them");
        }

        public static bool Is(Item i) => i != null && i.HasTag(Id);

        /// <summary>
        /// Ensure runs first, so the prefab exists before it is cloned; with no prefab or no
        /// inventory, nothing is given.
        /// </summary>
        public static void Give()
        {
            if (!Ensure() || Inventory.instance == null)
            {
                ArenaPlugin.Log.LogWarning("Run start: couldn't make the knuckles.");
                return;
            }

            // One for each hand.
            for (var hand = 0; hand < 2; hand++)
            {
                // Each hand gets its own clone of the prefab's item data.
                var clone = prefab.itemData.GetClone(null);
                try
                {
                    Inventory.instance.AddItemToHand(clone, hand);
                }
                catch (Exception e)
                {
                    // A hand that can't take it: into the inventory instead.
                    ArenaPlugin.Log.LogWarning($"Knuckles: hand {hand}: {e.Message}, into the inventory instead");
                    // Used only when AddItemToHand throws, so that hand's clone is not lost.
                    Inventory.instance.AddItemToInventoryScreen(new UnityEngine.Vector3(0f, 0f, 1f), clone, true, false);
                }
            }
        }

        // Built on first use rather than at load: the hammer and the glove prefab come out of
        // the game's catalogues.
        private static void AssetPrefix(string name)
        {
            // Runs before the lookup itself, so a request for the knuckles by name finds the
            // database already registered.
            if (name == Prefab)
            {
                Ensure();
            }
        }

        /// <summary>
        /// Runs before every spawn. Once built, each call still hands the database to
        /// AddNewDatabase again.
        /// </summary>
        private static void SpawnItemPrefix()
        {
            Ensure();
        }

        public static bool Ensure()
        {
            // While the guard is set, reports only whether a prefab already exists.
            if (building)
            {
                // Reentered while a make is still under way: the outer call does the make.
                return prefab != null;
            }

            building = true;
            try
            {
                // Build leaves prefab null on failure, so the next Ensure tries again.
                if (prefab == null)
                {
                    Build();
                }
                if (prefab != null && database == null)
                {
                    // A database of the plugin's own, with its list fields filled in.
                    database = ScriptableObject.CreateInstance<WKAssetDatabase>();
                    database.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    // Fills every null public field that is an IList with a parameterless
                    // constructor, so lists such as itemPrefabs can be added to.
                    foreach (var field in typeof(WKAssetDatabase).GetFields())
                    {
                        if (field.GetValue(database) == null && typeof(System.Collections.IList).IsAssignableFrom(field.FieldType)
                            && field.FieldType.GetConstructor(Type.EmptyTypes) != null)
                        {
                            field.SetValue(database, Activator.CreateInstance(field.FieldType));
                        }
                    }
                    database.id = DatabaseId;
                    database.itemPrefabs.Add(prefab.gameObject);
                }

                if (database != null)
                {
                    // Runs on every Ensure that has a database, which re-registers it after each
                    // map reset.
                    CL_AssetManager.AddNewDatabase(DatabaseId, database);
                }
            }
            catch (Exception e)
            {
                ArenaPlugin.Log.LogError($"Knuckles: making the item: {e}");
            }
            finally
            {
                // Cleared even when building throws, so later calls are not locked out.
                building = false;
            }
            return prefab != null;
        }

        private static void Build()
        {
            // Needs both the hammer and the glove from the game's catalogue; if either is missing,
            // the warning names the first one missing.
            var hammerPrefab = CL_AssetManager.GetAssetGameObject("Item_Hammer");
            var hammer = hammerPrefab?.GetComponent<Item_Object>();
            var glove = GloveObject();
            if (hammer == null || glove == null)
            {
                ArenaPlugin.Log.LogWarning($"Knuckles: no {(hammer == null ? "hammer" : "glove")} to make them from.");
                return;
            }

            // The parent is inactive, so the clone under it stays dormant, and it survives scene
            // loads.
            var root = new UnityEngine.GameObject("arena_item_prefabs");
            root.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(root);

            var built = UnityEngine.Object.Instantiate(glove, root.transform);
            built.name = Prefab;

            // The hammer's data supplies the item's behaviour; the lines after it replace its
            // name, tag, sprite and world asset.
            var data = hammer.itemData.GetClone(hammer.itemData);
            data.prefabName = Prefab;
            data.itemName = "Brass Knuckles";
            data.itemTags.Add(Id);
            data.allowCosmetics = false; // defensive: the cosmetics hook also vetoes it
            // Uses the glove's inventory sprite when it has one, otherwise keeps the hammer's.
            data.normalSprite = glove.itemData.normalSprite ?? data.normalSprite;
            data.itemAsset = built;
            // In hand the knuckles stay the hammer's melee item, whose sprites LateUpdatePostfix
            // hides.
            data.handItemAsset = hammer.itemData.handItemAsset;

            built.itemData = data;
            var entity = built.GetComponent<GameEntity>();
            if (entity != null)
            {
                entity.entityPrefabID = Prefab;
            }
            // The world model coloured gold.
            foreach (var r in built.GetComponentsInChildren<UnityEngine.Renderer>(true))
            {
                // Reading materials gives this renderer its own material instances, so the glove's
                // shared materials are not tinted.
                foreach (var m in r.materials)
                {
                    if (m.HasProperty("_Color"))
                    {
                        m.color = Gold;
                    }
                }
            }
            // Assigned last, so any earlier failure leaves prefab null for a retry.
            prefab = built;
            ArenaPlugin.Log.LogInfo($"Knuckles: made {Prefab} (glove model, hammer data, hand item {data.handItemAsset?.name})");
        }

        // Half the weight of what they're cut from.
        private static void WeightPostfix(Item item, ref float __result)
        {
            if (Is(item))
            {
                // For example, a computed weight of 2 becomes 1.
                __result *= 0.5f;
            }
        }

        private static void HandInitPrefix(Item i)
        {
            if (Is(i))
            {
                // Held only until the matching postfix, and read by CosmeticPostfix during
                // Initialize.
                handInit = i;
            }
        }

        private static void HandInitPostfix(HandItem __instance)
        {
            // Cleared before any checks, so the cosmetics veto never outlasts one Initialize call.
            handInit = null;
            if (!Is(__instance.item) || !(__instance is HandItem_Melee melee))
            {
                return;
            }
            // The punch has no charge, and its reach is the player's interact distance.
            melee.canCharge = false;
            var player = ENT_Player.playerObject;
            if (player != null)
            {
                // Read once at setup; without a player object, the hammer's range stays.
                melee.range = player.GetInteractDistance();
            }
        }

        // No cosmetics on the knuckles while their hand item is being set up.
        private static void CosmeticPostfix(string itemid, ref Cosmetic_Item __result)
        {
            // Matched by prefab name, so during that window any cosmetic lookup for the knuckles'
            // prefab returns none.
            if (handInit != null && itemid == handInit.prefabName)
            {
                __result = null;
            }
        }

        private static void LateUpdatePostfix(HandItem __instance)
        {
            // Without glove frames, the knuckles are left drawn as the hammer.
            if (!Is(__instance.item) || !Frames())
            {
                return;
            }

            // Builds a look when none is cached or when its glove renderer was destroyed.
            if (!looks.TryGetValue(__instance, out var look) || look.glove == null)
            {
                // Removes entries whose hand items were destroyed before the new entry is added.
                foreach (var dead in looks.Keys.Where(k => k == null).ToList())
                {
                    looks.Remove(dead);
                }
                look = MakeLook(__instance);
                if (look == null)
                {
                    return;
                }
                looks[__instance] = look;
            }

            // The held item's own sprites stay hidden.
            foreach (var r in look.hidden)
            {
                // Done every frame, so anything that re-enables these renderers is undone.
                if (r != null)
                {
                    r.enabled = false;
                }
            }
            // The windup pose holds just after a swing, then the punch pose, then the glove's
            // idle loop (or the idle frame when there is no loop).
            var melee = __instance as HandItem_Melee;
            // A non-melee hand item gets 99, which always selects the idle pose.
            var since = melee != null ? SinceSwing(melee) : 99f;
            // Idle loop index example: with a 0.5 s clip of 24 frames at time 1.3, 1.3 / 0.5 * 24
            // = 62.4, floored to 62, and 62 % 24 = 14.
            look.glove.sprite = since < WindUp ? frames[pick[1]] // windup
                : since < Punch ? frames[pick[2]] // punch
                : idleLoop != null ? idleLoop[Mathf.FloorToInt(Time.time / idleLength * idleLoop.Length) % idleLoop.Length] // grip
                : frames[pick[0]]; // idle
            // Set every frame, so the tint holds whatever the sprite changes.
            look.glove.color = Gold;
        }

        /// <summary>
        /// A glove sprite as a child of the held instance, placed where the glove's own hand
        /// item draws it, plus the instance's sprites to hide.
        /// </summary>
        private static Look MakeLook(HandItem item)
        {
            // Collected before the glove child exists, so the glove is never in its own hidden
            // list.
            var sprites = item.GetComponentsInChildren<UnityEngine.SpriteRenderer>(true).ToList();
            // Prefers the renderer that has a Hand_SpriteController, otherwise the first; with no
            // sprite renderer at all, nothing is drawn.
            var hand = sprites.FirstOrDefault(r => r.GetComponent<Hand_SpriteController>() != null) ?? sprites.FirstOrDefault();
            if (hand == null)
            {
                return null;
            }
            // The donor is the glove's own hand item, and visual is its first renderer with a
            // sprite.
            var donor = GloveObject()?.itemData.handItemAsset;
            var visual = donor != null ? donor.GetComponentsInChildren<UnityEngine.SpriteRenderer>(true).FirstOrDefault(r => r.sprite != null) : null;

            var child = new UnityEngine.GameObject("arena_knuckle_glove");
            child.layer = hand.gameObject.layer;
            child.transform.SetParent(hand.transform, false);
            var renderer = child.AddComponent<UnityEngine.SpriteRenderer>();
            renderer.sharedMaterial = visual != null ? visual.sharedMaterial : hand.sharedMaterial;
            renderer.sortingLayerID = hand.sortingLayerID;
            // Sorts one step above the hand, so the glove draws over it.
            renderer.sortingOrder = hand.sortingOrder + 1;

            var t = item.transform;
            // Without a visual, the child keeps its default local placement at the hand.
            if (visual != null)
            {
                var anchor = donor.transform;
                // The visual's position relative to the donor root, plus the nudge, is mapped
                // through the held item's transform.
                child.transform.position = t.TransformPoint(anchor.InverseTransformPoint(visual.transform.position) + (UnityEngine.Vector3)nudge);
                // Likewise, the visual's rotation relative to the donor root is applied on top of
                // the held item's rotation.
                child.transform.rotation = t.rotation * (UnityEngine.Quaternion.Inverse(anchor.rotation) * visual.transform.rotation);
                var a = visual.transform.lossyScale;
                var h = anchor.lossyScale;
                var p = t.lossyScale;
                var l = hand.transform.lossyScale;
                // Scale is the visual's scale relative to the donor root, times the held item's
                // scale, divided by the hand's, because the child sits under the hand. For
                // example, a 2, h 1, p 1, l 0.5 gives 4.
                child.transform.localScale = new UnityEngine.Vector3(
                    a.x / h.x * p.x / l.x, a.y / h.y * p.y / l.y, a.z / h.z * p.z / l.z);
            }
            ArenaPlugin.Log.LogInfo($"Knuckles: glove drawn on {hand.name} at {child.transform.localPosition} (from {(visual != null ? visual.name : "nothing")}, nudge {nudge})");
            return new Look { glove = renderer, hidden = sprites };
        }

        // Console: pick the idle, windup and punch frames, or nudge the glove sprite.
        private static void Tune(string[] a)
        {
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            // Takes exactly three frame numbers. A number that does not parse or is out of range
            // leaves that pick unchanged.
            if (a.Length == 4 && a[0] == "frames" && Frames())
            {
                for (int i = 0; i < 3; i++)
                {
                    if (int.TryParse(a[i + 1], out var frame) && frame >= 0 && frame < frames.Length)
                    {
                        pick[i] = frame;
                    }
                }
                idleLoop = null; // the picked idle frame replaces the loop
            }
            else if (a.Length == 3 && a[0] == "offset"
                && float.TryParse(a[1], System.Globalization.NumberStyles.Float, invariant, out var x)
                && float.TryParse(a[2], System.Globalization.NumberStyles.Float, invariant, out var y))
            {
                // Parsed with the invariant culture, so the decimal separator is always a dot.
                nudge = new UnityEngine.Vector2(x, y);
                foreach (var look in looks.Values)
                {
                    if (look?.glove != null)
                    {
                        // Existing gloves are destroyed so the next LateUpdate rebuilds them with
                        // the new offset.
                        UnityEngine.Object.Destroy(look.glove.gameObject);
                    }
                }
                looks.Clear(); // rebuilt on the next frame, with the new nudge
            }
            // Prints the frame list and current picks after every call, including calls that
            // changed nothing.
            var all = Frames() ? string.Join(", ", frames.Select((s, i) => $"{i} {s.name}")) : "none";
            var idle = idleLoop != null ? "the glove's own idle animation" : pick[0].ToString();
            CommandConsole.Log($"Knuckles frames: {all}\nidle {idle}, windup {pick[1]}, punch {pick[2]}, offset {nudge.x.ToString(invariant)} {nudge.y.ToString(invariant)}");
            ArenaPlugin.Log.LogInfo($"Knuckles: idle {idle}, windup {pick[1]}, punch {pick[2]}, offset {nudge}");
        }

        private static Item_Object GloveObject() =>
            CL_AssetManager.GetAssetGameObject("Item_Artifact_EVAGlove")?.GetComponent<Item_Object>();

        // The glove's sprites, found once, and the frames picked from them.
        private static bool Frames()
        {
            // After the first call, only reports whether frames were found.
            if (looked)
            {
                return frames != null;
            }
            looked = true;
            // Gathers every loaded sprite cut from the glove sheet, keeping one per name, sorted
            // by name so the numbers stay stable.
            var found = UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Sprite>()
                .Where(s => s != null && s.texture != null && s.texture.name == "Item_Hands_Artifact_EVAGlove")
                .GroupBy(s => s.name).Select(g => g.First()).OrderBy(s => s.name).ToList();

            // Looks up a frame by name. If absent, it falls back to the given index, capped at the
            // last frame; with 2 frames, a fallback of 2 gives 1.
            int Find(string n, int fallback)
            {
                var i = Array.FindIndex(frames, s => s.name == n);
                return i >= 0 ? i : Mathf.Min(fallback, frames.Length - 1);
            }
            if (found.Count == 0)
            {
                ArenaPlugin.Log.LogWarning("Knuckles: no glove sprites found, they'll look like hammers.");
                return false;
            }
            frames = found.ToArray();
            pick[0] = Find("EVA_gloveV2_1", 0);
            pick[1] = Find("EVA_gloveV2_2", 1);
            pick[2] = Find("EVA_gloveV2_3", 2);

            // The glove's own animations: the idle one loops, and the grip one's last frame
            // is the punch.
            var clips = ClipFrames();
            // Takes the first clip whose name contains "idle" in any case; with none, the default
            // entry has null frames.
            var idle = clips.FirstOrDefault(c => c.Key.ToLowerInvariant().Contains("idle"));
            if (idle.Value.frames != null)
            {
                idleLoop = idle.Value.frames;
                // A floor of 0.05 s keeps the loop index from dividing by a zero or tiny length.
                idleLength = Mathf.Max(0.05f, idle.Value.length);
            }
            // The last sampled frame of a "grip" clip overrides the punch pick, when that clip
            // exists.
            var grip = clips.FirstOrDefault(c => c.Key.ToLowerInvariant().Contains("grip")).Value.frames?.LastOrDefault();
            if (grip != null)
            {
                pick[2] = Find(grip.name, pick[2]);
            }

            ArenaPlugin.Log.LogInfo($"Knuckles: glove frames {string.Join(", ", frames.Select((s, i) => $"{i} {s.name}"))}; idle {(idleLoop != null ? idle.Key : frames[pick[0]].name)}, windup {frames[pick[1]].name}, punch {frames[pick[2]].name}");
            return true;
        }

        /// <summary>The glove prefab's animations, sampled along their own lengths.</summary>
        private static Dictionary<string, (Sprite[] frames, float length)> ClipFrames()
        {
            // Returns an empty result when there is no glove hand item, or when an exception stops
            // the sampling part way.
            var result = new Dictionary<string, (Sprite[] frames, float length)>();
            var glove = GloveObject()?.itemData.handItemAsset;
            if (glove == null)
            {
                return result;
            }

            // The inactive parent keeps the posing copy from running its own scripts or drawing.
            var inactive = new UnityEngine.GameObject("arena_glove_poser");
            inactive.SetActive(false);
            try
            {
                var instance = UnityEngine.Object.Instantiate(glove.gameObject, inactive.transform);
                var animator = instance.GetComponentInChildren<UnityEngine.Animator>(true);
                var renderers = instance.GetComponentsInChildren<UnityEngine.SpriteRenderer>(true);
                // No animator or controller gives an empty clip list, so the result stays empty.
                foreach (var clip in animator?.runtimeAnimatorController?.animationClips ?? new UnityEngine.AnimationClip[0])
                {
                    if (clip == null || result.ContainsKey(clip.name))
                    {
                        continue;
                    }
                    var seen = new Sprite[Samples];
                    for (int k = 0; k < Samples; k++)
                    {
                        // Samples fall at k / 24 of the clip's length, so the last one is at 23/24
                        // and the clip's end is never sampled.
                        clip.SampleAnimation(animator.gameObject, clip.length * k / Samples);
                        // The first renderer showing a sprite off the glove's own sheet.
                        seen[k] = renderers.Select(r => r.sprite)
                            .FirstOrDefault(x => x != null && x.texture != null && x.texture.name == "Item_Hands_Artifact_EVAGlove");
                    }
                    // A clip is kept only if every sample showed a glove-sheet sprite.
                    if (seen.All(x => x != null))
                    {
                        result[clip.name] = (seen, clip.length);
                    }
                }
            }
            catch (Exception e)
            {
                ArenaPlugin.Log.LogWarning($"Knuckles: reading the glove's animations: {e.Message}");
            }
            finally
            {
                // Destroying the parent removes the posing copy with it, even after an exception.
                UnityEngine.Object.Destroy(inactive);
            }
            // The logged sequence drops consecutive repeats, so runs of the same sprite appear
            // once.
            ArenaPlugin.Log.LogInfo($"Knuckles: glove animations {string.Join("; ", result.Select(c => $"{c.Key} ({c.Value.length:0.##}s): {string.Join(" > ", c.Value.frames.Where((x, k) => k == 0 || x.name != c.Value.frames[k - 1].name).Select(x => x.name))}"))}");
            return result;
        }
    }
}
