/*
 * Reworks melee weapons through Harmony patches that Register installs on HandItem_Melee, HandItem
 * and ENT_Player. The tunable numbers live in `values`, which Register fills from the settings and
 * the `arenamelee` console command changes. The StartUse prefix sets the charge time and the
 * charged damage by level, and the LateUpdate postfix tints a weapon while it charges. For
 * knuckles, the Hit prefix and the Update postfix keep a haste chain in static fields; Lose clears
 * that chain after a second miss, a lapse or player damage.
 */
using System;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace QuameNix;

internal static class Melee
{
    internal const float DefaultLungeCharge = 9;

    /// <summary>
    /// Keys, Defaults and values are parallel arrays, and the properties below read values by fixed
    /// index (0 chargetime … 8 chargedmg3), so any new key must keep this order in both arrays.
    /// </summary>
    private static readonly string[] Keys = { "chargetime", "chargedmg", "hastestep", "hastemax", "hastewindow", "knuckledmg", "lungecharge", "chargedmg2", "chargedmg3" };
    private static readonly float[] Defaults = { 0.8f, 3, 0.25f, 3.5f, 1, 0.4f, DefaultLungeCharge, 6, 12 };
    private static readonly float[] values = (float[])Defaults.Clone();

    // Seconds held for each charge level.
    internal static float ChargeTime => values[0];

    /// <summary>
    /// Level 1 or lower gives chargedmg as it stands; higher levels add 30%: with the defaults,
    /// level 2 gives 6 × 1.3 = 7.8 and level 3 gives 12 × 1.3 = 15.6.
    /// </summary>
    internal static float ChargeDamage(int level) => level > 1 ? (level >= 3 ? values[8] : values[7]) * 1.3f : values[1];

    internal static float ChargeExtra(int level) => level > 1 ? 1.3f : values[1];

    /// <summary>
    /// Uses the level saved by the last charged StartUse, not the one being held now.
    /// </summary>
    internal static float SwungExtra => ChargeExtra(swungLevel);

    /// <summary>
    /// Ref accessors to private HandItem_Melee fields; Cancel writes through them as well as
    /// reading them.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<HandItem_Melee, bool> charging = AccessTools.FieldRefAccess<HandItem_Melee, bool>("isCharging");
    private static readonly HarmonyLib.AccessTools.FieldRef<HandItem_Melee, float> chargeStart = AccessTools.FieldRefAccess<HandItem_Melee, float>("chargeStartTime");
    private static readonly HarmonyLib.AccessTools.FieldRef<HandItem_Melee, bool> hasHit = AccessTools.FieldRefAccess<HandItem_Melee, bool>("hasHit");

    private static readonly HarmonyLib.AccessTools.FieldRef<HandItem_Melee, bool> chargedEnough = AccessTools.FieldRefAccess<HandItem_Melee, bool>("hasChargedEnough");
    private static readonly HarmonyLib.AccessTools.FieldRef<HandItem_Melee, bool> chargeAudioPlayed = AccessTools.FieldRefAccess<HandItem_Melee, bool>("hasPlayedChargeStartAudio");
    private static readonly HarmonyLib.AccessTools.FieldRef<HandItem_Melee, RaycastHit> hit = AccessTools.FieldRefAccess<HandItem_Melee, RaycastHit>("hit");
    private static readonly HarmonyLib.AccessTools.FieldRef<HandItem_Melee, bool> isCharged = AccessTools.FieldRefAccess<HandItem_Melee, bool>("isChargedAttack");

    /// <summary>
    /// Indexed by level − 1, so it covers levels 1 to 3, which is the most Level returns.
    /// </summary>
    private static readonly Color[] GlowColors =
        { new(1f, 0.65f, 0.2f, 1), Upgrades.Platinum, Upgrades.Ruby };

    /// <summary>
    /// Holds one entry per weapon that has charged, with its original sprite colours.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<HandItem_Melee, Tint> tints = new();

    private class Tint
    {
        public SpriteRenderer[] parts;
        public Color[] colors;
        public bool lit;
        public int level;
    }

    /// <summary>
    /// Starts far in the past so the first landed punch already counts as outside the haste window.
    /// </summary>
    private static float lastLanded = -99f;
    private static int lastHand = -1;
    private static int swungLevel;
    private static int chain;
    private static bool missed;
    // The share of the haste above 1 that punching with one hand alone reaches.
    private const float OneHandShare = 0.5f;

    private static bool sameOnce, oneHand;

    private static float HasteStep => values[2];
    private static float HasteMax => values[3];
    private static float HasteWindow => values[4];
    internal static float KnuckleDamage => values[5];

    /// <summary>
    /// Rounds the tuned value; 0.4 rounds to 0, so the floor of 1 applies.
    /// </summary>
    internal static int LungeCharge => Mathf.Max(1, Mathf.RoundToInt(values[6]));

    private static bool On => CL_GameManager.gMan != null && CL_GameManager.GetBaseGamemode()?.name?.StartsWith("WKMap_") == true;
    /// <summary>
    /// Knuckles and the arena hammer always count; on a map mode, any melee weapon except the stock
    /// hammer counts too.
    /// </summary>
    internal static bool Arena(HandItem_Melee m) => m != null && (Knuckles.Is(m.item) || ArenaHammer.Is(m.item) || On && m.item?.prefabName != "Item_Hammer");

    private static float Held(HandItem_Melee m)
    {
        // Cancel sets chargeStart to +∞, making t −∞; the infinity check turns that into 0, and
        // Max clamps any other negative value.
        var t = Time.time - chargeStart(m);
        return float.IsInfinity(t) || float.IsNaN(t) ? 0 : Mathf.Max(0, t);
    }

    // Nothing starts while stunned.
    private static bool StartUsePrefix(HandItem_Melee __instance, bool charged)
    {
        // Returning false skips the game's StartUse entirely.
        if (ShockWave.Stunned) return false;
        StartUseSetup(__instance, charged);
        return true;
    }

    // Sets the charge time and, for a charged swing, its damage by level.
    private static void StartUseSetup(HandItem_Melee __instance, bool charged)
    {
        if (!Arena(__instance) || !__instance.canCharge) return;
        __instance.minimumChargeAttackTime = ChargeTime;
        if (!charged) return;
        // A charged swing released before one full ChargeTime gives Level 0; it is still treated
        // as level 1 here.
        int level = Mathf.Max(1, Level(__instance));
        swungLevel = level;
        __instance.chargeAttackDamage = __instance.damage * ChargeDamage(level);
        ArenaPlugin.Log.LogInfo($"Melee: charged hit, level {level} ({Held(__instance):0.##} s) -> {__instance.chargeAttackDamage:0.##} raw");
    }

    // The charge level reached, capped at 1 unless the arena hammer's upgrades allow 2 or 3.
    private static int Level(HandItem_Melee m) => Mathf.Min(
        !ArenaHammer.Is(m.item) ? 1 : Upgrades.Has("arena_hammer_third") ? 3 : Upgrades.Has("arena_hammer_second") ? 2 : 1,
        Mathf.FloorToInt(Held(m) / ChargeTime));

    // Tints a charging arena melee by its level, and restores its colours once it stops.
    private static void Glow(HandItem __instance)
    {
        if (__instance is not HandItem_Melee m || !m.canCharge) return;
        // Arena melee weapons only, re-set every frame.
        if (Arena(m)) m.minimumChargeAttackTime = ChargeTime;
        var holding = Arena(m) && charging(m);
        if (!tints.TryGetValue(m, out var tint))
        {
            // No entry is made until the weapon actually charges.
            if (!holding) return;
            // Destroyed weapons compare equal to null under Unity's rules, so their stale entries
            // are dropped here.
            foreach (var k in tints.Keys.Where(k => k == null).ToList())
            {
                tints.Remove(k);
            }
            // Inactive renderers too.
            var all = m.GetComponentsInChildren<SpriteRenderer>(true);
            // The hand sprites are left alone unless nothing else is there.
            var parts = all.Where(r => r.GetComponent<Hand_SpriteController>() == null).ToArray();
            if (parts.Length == 0) parts = all;
            tints[m] = tint = new Tint
            {
                parts = parts,
                colors = parts.Select(r => r.color).ToArray(),
            };
        }

        var level = holding ? Level(m) : 0;
        var lit = level > 0;
        // After one frame of restoring the colours, an unlit weapon does nothing more.
        if (!lit && !tint.lit) return;
        // The sound and shake play only when the level rises to 2 or 3.
        if (level > 1 && level > tint.level)
        {
            m.aud?.PlaySound(m.chargeStartAudioName);
            m.GetComponent<ViewSway>()?.Shake(0.03f * level);
        }
        tint.level = level;
        for (var i = 0; i < tint.parts.Length; i++)
        {
            if (tint.parts[i] != null) tint.parts[i].color = lit ? GlowColors[level - 1] : tint.colors[i];
        }
        tint.lit = lit;
    }

    // Knuckles only: each punch that lands keeps the animation a little faster,
    // up to a cap reached after `HasteMax / HasteStep` punches. Missing it twice
    // loses the lot; taking a hit loses it at once.
    internal static float Haste => Mathf.Min(1 + HasteStep * chain, oneHand ? 1 + (HasteMax - 1) * OneHandShare : HasteMax);

    private static void UpdatePostfix(HandItem_Melee __instance)
    {
        if (!Knuckles.Is(__instance.item)) return;
        // Runs every frame, so the chain ends HasteWindow seconds after the last punch landed,
        // even if no punch follows.
        if (chain > 0 && Time.time - lastLanded > HasteWindow) Lose();
        Lunge.Tick(__instance);
        // Set every frame, so the speed falls back to 1 as soon as the chain is lost.
        if (__instance.anim != null) __instance.anim.speed = Haste;
    }

    // A level 3 hammer hit stomps; a knuckle punch that lands keeps the haste chain going.
    private static bool HitPrefix(HandItem_Melee __instance)
    {
        // A stomp needs a charged arena hammer swing, a level of 3 stored by StartUseSetup, and a
        // recorded hit.
        if (ArenaHammer.Is(__instance.item) && isCharged(__instance) && swungLevel >= 3 && hasHit(__instance)) HammerStomp.Try(hit(__instance));
        if (!Knuckles.Is(__instance.item)) return true;
        // Returning false skips the game's Hit for this swing.
        if (Lunge.SwallowHit(__instance)) return false;
        var punch = Lunge.IsPunch(__instance);
        if (!Lands(__instance))
        {
            Miss();
            return true;
        }
        Lunge.Punched(Target(__instance), punch);
        // A late punch first clears the old chain, so it starts a new chain of 1.
        if (Time.time - lastLanded > HasteWindow) Lose();
        var hand = __instance.hand?.id ?? 0;
        // For example: L starts oneHand; then R clears it; then R again sets only sameOnce; a
        // third R sets oneHand. Only a change of hand clears oneHand.
        if (chain == 0) oneHand = true;
        else if (hand != lastHand) { oneHand = false; sameOnce = false; }
        else if (!sameOnce) sameOnce = true;
        else oneHand = true;
        lastHand = hand;
        chain++;
        missed = false;
        lastLanded = Time.time;
        Stagger.Punch(Target(__instance));
        return true;
    }

    private static void Lose()
    {
        chain = 0;
        missed = false;
        sameOnce = false;
        oneHand = false;
        lastHand = -1;
    }

    private static bool Lands(HandItem_Melee m)
    {
        var h = Target(m);
        // Only a living Denizen counts as a landed punch.
        return h is Denizen && !h.dead;
    }

    // No target unless the swing hit something damageable.
    private static GameEntity Target(HandItem_Melee m)
    {
        if (!hasHit(m)) return null;
        var c = hit(m).collider;
        if (c == null || c.GetComponent<Damageable>() == null) return null;
        // The hitbox's own entity is used when there is one; otherwise the code looks for the
        // nearest GameEntity up the parent chain.
        return c.GetComponent<Hitbox>()?.GetGameEntity() ?? c.GetComponentInParent<GameEntity>();
    }

    private static void Miss()
    {
        // With no chain, a miss does nothing. The first miss only sets the flag, and the next
        // landed punch clears it again.
        if (chain == 0) return;
        if (!missed) { missed = true; return; }
        Lose();
        ArenaPlugin.Log.LogInfo("Melee: second miss, knuckle haste lost");
    }

    // Stops every charge being held, for when the player is stunned.
    internal static void CancelCharges()
    {
        foreach (var m in UnityEngine.Object.FindObjectsOfType<HandItem_Melee>())
        {
            if (m != null && m.canCharge && charging(m)) Cancel(m);
        }
    }

    private static void Cancel(HandItem_Melee m)
    {
        charging(m) = false;
        // Together with Held's infinity check, this makes Level return 0 until a new charge
        // starts.
        chargeStart(m) = float.PositiveInfinity;
        chargedEnough(m) = false;
        chargeAudioPlayed(m) = false;
        if (m.anim != null)
        {
            m.anim.SetBool("Charging", false);
            m.anim.SetBool("Charged", false);
        }
        ArenaPlugin.Log.LogInfo($"Melee: stunned while charging, {m.name}'s charge cancelled");
    }

    // Console tuning of the melee values, saved to the settings.
    private static void Tune(string[] a)
    {
        var inv = CultureInfo.InvariantCulture;
        // The reset also writes every default back to the settings.
        if (a.Length == 1 && a[0].ToLowerInvariant() == "reset")
        {
            for (var i = 0; i < Keys.Length; i++)
            {
                values[i] = Defaults[i];
                Settings.Set("melee." + Keys[i], Defaults[i]);
            }
        }
        else if (a.Length == 2 && float.TryParse(a[1], NumberStyles.Float, inv, out var v) && v >= 0)
        {
            var i = Array.IndexOf(Keys, a[0].ToLowerInvariant());
            if (i >= 0)
            {
                values[i] = v;
                Settings.Set("melee." + Keys[i], v);
            }
        }
        var msg = $"Melee: charge {ChargeTime.ToString("0.##", inv)} s a level = {ChargeDamage(1).ToString("0.##", inv)}x / {ChargeDamage(2).ToString("0.##", inv)}x / {ChargeDamage(3).ToString("0.##", inv)}x" +
                  $"; knuckles {KnuckleDamage.ToString("0.##", inv)}x a hammer hit, haste +{HasteStep.ToString("0.##", inv)} a punch, max {HasteMax.ToString("0.##", inv)}x, lost after {HasteWindow.ToString("0.##", inv)} s, lunge at {LungeCharge} S kills";
        CommandConsole.Log(msg);
        ArenaPlugin.Log.LogInfo(msg);
    }

    public static void Register()
    {
        // Values are loaded before the patches are installed, so the first swing already uses the
        // saved tuning.
        for (var i = 0; i < Keys.Length; i++)
            values[i] = Settings.Get("melee." + Keys[i], Defaults[i]);
        var h = new Harmony("rentenex.quamenix.melee");
        h.Patch(AccessTools.Method(typeof(HandItem_Melee), "StartUse"),
            prefix: new HarmonyMethod(typeof(Melee), nameof(StartUsePrefix)));
        h.Patch(AccessTools.Method(typeof(HandItem_Melee), "Update"),
            postfix: new HarmonyMethod(typeof(Melee), nameof(UpdatePostfix)));
        h.Patch(AccessTools.Method(typeof(HandItem_Melee), "Hit"),
            prefix: new HarmonyMethod(typeof(Melee), nameof(HitPrefix)));
        h.Patch(AccessTools.Method(typeof(HandItem), "LateUpdate"),
            postfix: new HarmonyMethod(typeof(Melee), nameof(Glow)));
        h.Patch(AccessTools.Method(typeof(ENT_Player), nameof(ENT_Player.Damage)),
            prefix: new HarmonyMethod(typeof(Melee), nameof(HurtPrefix)));
        ArenaConsole.Add("arenamelee", Tune,
            "[<key> <value> | reset]: chargetime (s held), chargedmg (x plain hit, level 1 on a body), chargedmg2, chargedmg3 (level 2 / 3 before the heavy +30%), hastestep, hastemax, hastewindow (s), knuckledmg (x a hammer hit), lungecharge (S kills to fill)",
            i => i == 0 ? Keys.Concat(new[] { "reset" }).ToArray() : null);
    }

    // Taking damage loses the knuckle haste.
    private static bool HurtPrefix(Damageable.DamageInfo info)
    {
        // Null or non-positive damage leaves the chain alone. Either way the method returns true,
        // so the player still takes the damage.
        if (info == null || info.amount <= 0) return true;
        if (chain > 0) { Lose(); ArenaPlugin.Log.LogInfo("Melee: hit, knuckle haste lost"); }
        return true;
    }
}
