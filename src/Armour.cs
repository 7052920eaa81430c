using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace QuameNix
{
    // ----- armour HP --------------------------------------------------------------
    //
    // `armour gold B` / `armour gray A,B`: armour sits on top of a bot's HP and is worn
    // down by hits according to their class:
    //
    //   piercing — the armour takes PierceAbsorb of the hit, the body the rest
    //   heavy    — a charged melee hit: the whole hit goes onto the armour
    //   dull     — gray takes 1/GrayDivisor of it onto the armour, gold blocks it;
    //              the body is untouched either way
    //
    // With no armour left, a heavy hit that is not one of our bots' swings hits the
    // body HeavyBody times as hard.
    internal static class Armour
    {
        public const float GrayDivisor = 3f;

        public const float PierceAbsorb = 0.6f;

        public const float HeavyBody = 1.3f;

        // the lowest HP `Set` will give a body
        public const float NoHp = 0.01f;

        internal enum Kind { None, Gray, Gold }
        internal enum Class { Dull, Heavy, Piercing }

        public const string HeavyTag = "arena_heavy";
        public const string PiercingTag = "arena_piercing";
        /// <summary>
        /// Matches the game's own piercing tag as well as ours.
        /// </summary>
        static readonly List<string> PiercingTags = new List<string> { "piercing", "arena_piercing" };

        // the melee weapon whose Hit is running right now
        static HandItem_Melee swinging;

        // which melee the last Hit came from — the clank of a later hit falls back to it
        static HandItem_Melee lastMelee;

        // The clank: the weapon's METAL hit effect, cached per weapon.
        static HandItem_Melee.HammerHitEffect metal;
        static HandItem_Melee metalOf;
        static readonly AccessTools.FieldRef<HandItem_Melee, bool> charged =
            AccessTools.FieldRefAccess<HandItem_Melee, bool>("isChargedAttack");

        internal static bool Punching =>
            swinging != null && Knuckles.Is(swinging.item);

        public static void Register()
        {
            var harmony = new Harmony("rentenex.quamenix.armour");
            // A finalizer runs even when Hit throws, so the heavy tag and `swinging` are always
            // cleared.
            harmony.Patch(AccessTools.Method(typeof(HandItem_Melee), "Hit"),
                prefix: new HarmonyMethod(typeof(Armour), nameof(HitPrefix)),
                finalizer: new HarmonyMethod(typeof(Armour), nameof(HitFinalizer)));
            harmony.Patch(AccessTools.Method(typeof(GameEntity), "ProcessDamageInfo"),
                postfix: new HarmonyMethod(typeof(Armour), nameof(ProcessPostfix)));
        }

        public static Kind Parse(string s)
        {
            switch (s?.ToLowerInvariant())
            {
                case "gold": return Kind.Gold;
                case "gray": case "grey": return Kind.Gray;
                default: return Kind.None;
            }
        }

        // armourHp < 0 → derived from maxHealth;
        // hp < 0 → keep the bot's own HP (the file's `hp=N` sets it)
        public static void Set(GameObject go, Kind k, float armourHp = -1, float hp = -1) =>
            Set(go != null ? (go.GetComponent<GameEntity>() ?? go.GetComponentInChildren<GameEntity>()) : null, k, armourHp, hp);

        public static void Set(GameEntity ent, Kind k, float armourHp = -1, float hp = -1)
        {
            if (ent == null) return;
            // drop whatever entities are gone
            foreach (var gone in states.Keys.Where(e => e == null).ToList()) states.Remove(gone);
            // Both values are set, so this also heals fully. The floor keeps a `hp=0` bot alive at
            // 0.01.
            if (hp >= 0) ent.maxHealth = ent.health = Mathf.Max(hp, NoHp);
            if (k == Kind.None) states.Remove(ent);
            else
            {
                // Reads maxHealth after `hp` was applied, so `hp=N` also sets derived armour. For
                // example, maxHealth 0.5 gives 1 armour.
                float d = armourHp >= 0 ? armourHp : Mathf.Max(ent.maxHealth, 1f);
                // Every call refills the armour to full.
                states[ent] = new State { kind = k, left = d, max = d };
            }
            HpBars.SetArmour(ent, k);
            ArmourFx.Tint(ent, k);
            // `states[ent]` exists here, since kind is not None.
            if (k != Kind.None) ArenaPlugin.Log.LogInfo($"{ent.name}: {k} armour {states[ent].max:0.##}, HP {ent.maxHealth:0.##}");
        }

        public static Kind Get(GameEntity ent) => ent != null && states.TryGetValue(ent, out var s) ? s.kind : Kind.None;
        public static float Left(GameEntity ent) => ent != null && states.TryGetValue(ent, out var s) ? s.left : 0f;
        public static float Max(GameEntity ent) => ent != null && states.TryGetValue(ent, out var s) ? s.max : 0f;
        public static bool Holds(GameEntity ent) => Left(ent) > 0f;

        // a heavy tag wins when a hit carries both
        public static Class ClassOf(Damageable.DamageInfo info)
        {
            // A null hit counts as dull.
            if (info == null) return Class.Dull;
            if (info.HasTag(HeavyTag)) return Class.Heavy;
            if (info.HasTagInList(PiercingTags)) return Class.Piercing;
            return Class.Dull;
        }

        static void HitPrefix(HandItem_Melee __instance, out bool __state)
        {
            // Set before the charge check, so every swing counts as `swinging`, charged or not.
            swinging = __instance;
            __state = false;
            // "isChargedAttack" is the charge-up attack: only that swing gets the heavy tag
            if (!charged(__instance)) return;
            if (__instance.damageTags == null) __instance.damageTags = new List<string>();
            // If the weapon already carries the tag, __state stays false so the finalizer does not
            // strip a tag this swing did not add.
            if (__instance.damageTags.Contains(HeavyTag)) return;
            __instance.damageTags.Add(HeavyTag);
            __state = true;
        }

        // the tag (and the swing itself) do not outlive this swing
        static void HitFinalizer(HandItem_Melee __instance, bool __state)
        {
            if (__state) __instance.damageTags?.Remove(HeavyTag);
            // Kept so a clank after the swing has ended still has a weapon to sound like.
            if (swinging != null) lastMelee = swinging;
            swinging = null;
        }

        static bool OurSwing => swinging != null && !Punching && Melee.Arena(swinging);

        // The damage a hit is worth: a heavy hit from one of our arena swings (not the
        // knuckles) has the swing's extra taken back out.
        internal static float Regular(Damageable.DamageInfo info) =>
            ClassOf(info) == Class.Heavy && OurSwing ? info.amount / Melee.SwungExtra : info.amount;

        // Splits the hit between the armour and the body after the game has worked it out.
        static void ProcessPostfix(GameEntity __instance, Damageable.DamageInfo __result)
        {
            // Runs for every processed hit, before the null, dead and armour checks.
            BallPlates.Process(__instance, __result);
            if (__result == null || __instance == null || __instance.dead) return;
            // Broken armour stays in `states` with left <= 0 and from here on acts as no armour.
            if (!states.TryGetValue(__instance, out var s) || s.left <= 0)
            {
                // no armour: a heavy hit that is not a swing (or is a punch) hits harder
                if (__result.amount > 0f && ClassOf(__result) == Class.Heavy &&
                    (swinging == null || Punching)) __result.amount *= HeavyBody;
                return;
            }
            Class cls = ClassOf(__result);
            // For our own charged swings this takes Melee.SwungExtra back out before splitting.
            float applied = Regular(__result);
            // A hit worth 0 or less leaves both the armour and the amount as they are.
            if (applied <= 0f) return;
            // A hit worth 10 costs the armour 6 if piercing and 10 if heavy. A dull hit costs gold
            // 0 and gray 3.33.
            float armourTook = cls == Class.Piercing ? applied * PierceAbsorb
                             : cls == Class.Heavy ? applied
                             : s.kind == Kind.Gold ? 0f : applied / GrayDivisor;
            // The armour never drops below zero, and what it could not take is not passed on.
            float taken = Mathf.Min(armourTook, s.left);
            s.left -= taken;
            // the rest is the BODY's — a pierce gets (1 - PierceAbsorb) of it
            __result.amount = cls == Class.Piercing ? applied - armourTook : 0f;
            // A zero position is taken as unset, so the clank plays at the entity.
            Vector3 at = __result.position != Vector3.zero ? __result.position : __instance.transform.position;
            string body = __result.amount > 0f ? $"HP -{__result.amount:0.##}" : "HP untouched";
            // A break returns early and shows only its own popup, not the per-class one.
            if (s.left <= 0)
            {
                HpBars.Popup(__instance, "ARMOUR BROKEN", Color.white);
                ArmourFx.Shake(__instance);
                ArmourFx.Tint(__instance, Kind.None);
                ArenaPlugin.Log.LogInfo($"Armour: {__instance.name} ({s.kind}) broken by a {cls} hit {applied:0.##}: armour took {taken:0.##}, {body}");
                Clank(at);
                return;
            }
            if (cls == Class.Heavy)
                HpBars.Popup(__instance, $"HEAVY -{taken:0.##} armour", Color.white);
            else if (cls == Class.Piercing)
                HpBars.Popup(__instance, $"PIERCE -{taken:0.##} armour -{__result.amount:0.##} HP", Color.white);
            else if (s.kind == Kind.Gold)
            {
                HpBars.Popup(__instance, "BLOCKED", GoldColor);
                ArmourFx.Shine(__instance);
            }
            else
                HpBars.Popup(__instance, $"-{taken:0.##} armour (1/{GrayDivisor:0.#})", GrayColor);
            ArenaPlugin.Log.LogInfo($"Armour: {__instance.name} ({s.kind}) {cls} hit {applied:0.##} -> armour -{taken:0.##} ({s.left:0.##}/{s.max:0.##} left), {body}");
            // A pierce clanks only when it breaks the armour.
            if (cls != Class.Piercing) Clank(at);
        }

        internal static readonly Color GoldColor = new Color(1f, 0.8f, 0.15f, 1f);
        internal static readonly Color GrayColor = new Color(0.72f, 0.74f, 0.78f, 1f);

        // a hit that bounces off armour sounds like it — the swinging weapon's metal hit
        internal static void Clank(Vector3 at)
        {
            // With no melee seen yet, the hit is silent.
            var melee = swinging != null ? swinging : lastMelee;
            if (melee == null) return;
            // The lookup runs again only when the weapon changes. A weapon with no metal effect
            // caches null and falls back to "hit-metal".
            if (metalOf != melee)
            {
                metalOf = melee;
                // Matches any effect tag that contains "metal", ignoring case.
                metal = melee.hitEffects?.FirstOrDefault(e => e?.tag != null && e.tag.ToLowerInvariant().Contains("metal"));
                ArenaPlugin.Log.LogInfo($"Armour: {melee.name} hit effects [{string.Join(", ", melee.hitEffects?.Select(e => e?.tag) ?? new string[0])}], clank = {(metal?.tag ?? "charged hit sound")}");
            }
            try
            {
                if (metal?.hitEffect != null) UnityEngine.Object.Instantiate(metal.hitEffect, at, Quaternion.identity);
                if (!string.IsNullOrEmpty(metal?.hitAudioSet))
                    melee.aud?.GetGroup("hit")?.PlayAudioSetAtPoint(metal.hitAudioSet.AsSpan(), at);
                else melee.aud?.GetGroup("hit")?.PlayAudioSetAtPoint("hit-metal".AsSpan(), at);
            }
            catch (Exception e) { ArenaPlugin.Log.LogWarning("Armour clank: " + e.Message); }
        }

        /// <summary>
        /// A class, so `s.left -= taken` changes the stored entry.
        /// </summary>
        class State { public Kind kind; public float left, max; }
        static readonly Dictionary<GameEntity, State> states = new Dictionary<GameEntity, State>();
    }

    // ----- armour effects ------------------------------------------------------------
    //
    // a shake when armour breaks, a shimmer that goes ACROSS the parts (`Shine`) when
    // gold blocks a hit, and the gold / gray tint on the figure.
    internal class ArmourFx : MonoBehaviour
    {
        const float ShakeTime = 0.35f, ShakeAmount = 0.07f;
        const float ShineTime = 0.3f, ShineWidth = 0.3f, ShineAlpha = 0.85f;

        /// <summary>
        /// -1 means no shine is running.
        /// </summary>
        float shineStart = -1f, size = 1f;
        readonly Dictionary<Renderer, Material> layers = new Dictionary<Renderer, Material>();

        Renderer[] parts;
        float shakeUntil;
        Vector3 offset;

        // the shine layer's shader: the UI default one, which can clip to a rect
        static Shader shader;

        public static void Shake(GameEntity e) => Of(e)?.StartShake();
        public static void Shine(GameEntity e) => Of(e)?.StartShine();

        static ArmourFx Of(GameEntity e) => e == null ? null :
            e.GetComponent<ArmourFx>() ?? e.gameObject.AddComponent<ArmourFx>();

        // the whole figure: mesh renderers of everything under the entity, without
        // tentacles and tongue
        void FindParts() => parts = GetComponentsInChildren<Renderer>(true)
            .Where(r => r is MeshRenderer || r is SkinnedMeshRenderer)
            .Where(r => !r.name.Contains("Tentacle") && !r.name.Contains("Tongue")).ToArray();

        // recolour a bot whose model changed under us
        public static void Retint(GameEntity e)
        {
            var k = Armour.Get(e);
            if (k == Armour.Kind.None) return;
            var fx = Of(e);
            // Restores the old property blocks before the parts are searched again, so renderers
            // that are gone still get theirs back.
            fx.Untint();
            fx.FindParts();
            fx.TintAs(k == Armour.Kind.Gold ? Armour.GoldColor : Armour.GrayColor);
        }

        void Awake()
        {
            FindParts();
            // the shake is scaled to the size of the figure's bounds
            bool any = false;
            Bounds all = default;
            foreach (var r in parts) { if (any) all.Encapsulate(r.bounds); else { all = r.bounds; any = true; } }
            // Half the bounds' diagonal, at least 0.5. For example, a diagonal of 3 gives 1.5.
            // With no parts it is 1.
            size = any ? Mathf.Max(.5f, all.size.magnitude * .5f) : 1f;
            StartCoroutine(Unshake());
        }

        void StartShake() => shakeUntil = Time.time + ShakeTime;

        void LateUpdate()
        {
            if (Time.time < shakeUntil)
            {
                // Falls from 1 to 0 over ShakeTime, so the shake fades out.
                float k = (shakeUntil - Time.time) / ShakeTime;
                offset = UnityEngine.Random.insideUnitSphere * ShakeAmount * size * k;
                // Added after the game's own updates and taken back off at the end of the frame by
                // Unshake, so the offsets never add up across frames.
                transform.position += offset;
            }
            if (shineStart >= 0) Sweep();
        }

        // gone before the next frame's own transform logic reads the position
        System.Collections.IEnumerator Unshake()
        {
            var end = new WaitForEndOfFrame();
            while (true)
            {
                yield return end;
                if (offset != Vector3.zero) { transform.position -= offset; offset = Vector3.zero; }
            }
        }

        // a UI material layered over the real mesh, its clip rect swept across its x
        void StartShine()
        {
            if (shader == null) shader = Shader.Find("UI/Default");
            if (shader == null) return;
            foreach (var r in parts)
            {
                // A shine restarted mid-sweep keeps its layers and only resets the start time.
                if (r == null || layers.ContainsKey(r)) continue;
                // Queue 3100 draws after the usual transparent range, which starts at 3000.
                var mat = new Material(shader) { color = new Color(1, 1, 1, ShineAlpha), renderQueue = 3100 };
                mat.EnableKeyword("UNITY_UI_CLIP_RECT");
                // CompareFunction.LessEqual, so nearer geometry still hides the layer.
                mat.SetInt("unity_GUIZTestMode", 4);
                layers[r] = mat;
                r.sharedMaterials = r.sharedMaterials.Concat(new[] { mat }).ToArray();
            }
            shineStart = Time.time;
        }

        void Sweep()
        {
            float t = (Time.time - shineStart) / ShineTime;
            if (t >= 1) { EndShine(); return; }
            foreach (var kv in layers)
            {
                if (kv.Key == null) continue;
                // the clip runs across each renderer's own local bounds
                var bb = kv.Key.localBounds;
                float width = bb.size.x * ShineWidth;
                // The band starts one width before the bounds and ends one width past them, so it
                // enters and leaves fully outside. For example, x from -1 to 1 with width 0.6
                // moves the centre from -1.6 to 1.6.
                float x = Mathf.Lerp(bb.min.x - width, bb.max.x + width, t);
                // Vertically the clip is left wide open.
                kv.Value.SetVector("_ClipRect", new Vector4(x - width / 2, -10000, x + width / 2, 10000));
                kv.Value.SetFloat("_UIMaskSoftnessX", width * .5f);
            }
        }

        void EndShine()
        {
            shineStart = -1;
            foreach (var kv in layers)
            {
                // Removes only this layer's material and keeps the renderer's others.
                if (kv.Key != null) kv.Key.sharedMaterials =
                    kv.Key.sharedMaterials.Where(m => m != kv.Value).ToArray();
                // These materials were made with `new Material`, so they are destroyed here.
                Destroy(kv.Value);
            }
            layers.Clear();
        }

        // a colour on top of the parts' own, through a MaterialPropertyBlock.
        // The first of these properties the material has is the one tinted.
        static readonly string[] TintProps = { "_Color", "_BaseColor", "_Tint", "_MainColor", "_TintColor" };

        // shaders already warned about for having no colour property
        static readonly HashSet<Shader> logged = new HashSet<Shader>();

        public static void Tint(GameEntity e, Armour.Kind k)
        {
            if (e == null) return;
            var fx = k == Armour.Kind.None ? e.GetComponent<ArmourFx>() : Of(e);
            if (fx == null) return;
            fx.Untint();
            if (k != Armour.Kind.None) fx.TintAs(k == Armour.Kind.Gold ? Armour.GoldColor : Armour.GrayColor);
        }

        void TintAs(Color c)
        {
            foreach (var r in parts)
            {
                var mat = r != null ? r.sharedMaterial : null;
                if (mat == null) continue;
                var prop = System.Array.Find(TintProps, mat.HasProperty);
                if (prop == null)
                {
                    // a shader with no colour property: warn once per shader
                    if (mat.shader != null && logged.Add(mat.shader))
                        ArenaPlugin.Log.LogWarning($"Armour tint: shader '{mat.shader.name}' has no colour property ({string.Join(", ", Enumerable.Range(0, mat.shader.GetPropertyCount()).Select(mat.shader.GetPropertyName))})");
                    continue;
                }
                // The renderer's own block is saved so Untint restores it rather than wiping it.
                var prev = new MaterialPropertyBlock();
                r.GetPropertyBlock(prev);                       // restored, not wiped
                before[r] = prev;
                var block = new MaterialPropertyBlock();
                r.GetPropertyBlock(block);
                // The tint multiplies the material's own colour.
                block.SetColor(prop, mat.GetColor(prop) * c);
                r.SetPropertyBlock(block);
            }
        }

        void Untint()
        {
            foreach (var kv in before)
                if (kv.Key != null) kv.Key.SetPropertyBlock(kv.Value.isEmpty ? null : kv.Value);
            before.Clear();
        }

        readonly Dictionary<Renderer, MaterialPropertyBlock> before = new Dictionary<Renderer, MaterialPropertyBlock>();
        void OnDestroy() { if (layers.Count > 0) EndShine(); Untint(); }
    }
}
