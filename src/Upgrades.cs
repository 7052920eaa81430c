/*
 * Replaces the game's facility upgrade app on two campaign levels with a store that sells run-long
 * weapon tiers for the hammer and knuckles, and tracks which tiers are owned. Register installs
 * Harmony patches. When the app starts on a matching computer, Make builds the card facilities
 * once, and the app's global facility is swapped for an empty marker facility. Asset and save
 * lookups are then redirected to the built cards and to an in-memory save record. Buying one of
 * these cards is intercepted to show a roach-priced confirmation dialog and record ownership. A
 * console command sets tiers for free, which also lets Has report them outside the allowed modes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UI;
using UnityEngine;
using UnityEngine.UI;

namespace QuameNix;

internal static class Upgrades
{
    internal static readonly Color Platinum = new Color(0.68f, 0.82f, 1f);
    internal static readonly Color Ruby = new Color(0.92f, 0.16f, 0.25f);
    /// <summary>
    /// Tier 1 is the plain weapon, owning neither upgrade id.
    /// </summary>
    internal const int MaxTier = 3;
    /// <summary>
    /// The app's slot grid is forced to this width, and its height is raised to at least
    /// GridHeight, in StartPrefix.
    /// </summary>
    private const int GridWidth = 6;
    private const int GridHeight = 4;

    public const string HammerSecond = "arena_hammer_second";
    public const string HammerThird = "arena_hammer_third";
    public const string KnuckleSecond = "arena_knuckle_second";
    public const string KnuckleThird = "arena_knuckle_third";
    private const string GearFacility = "arena_gear";
    private const string NoFacility = "arena_gear_none";
    /// <summary>
    /// Prices in roaches, compared with CL_GameManager.GetRoaches in BuyPrefix.
    /// </summary>
    private const int Cost2 = 25;
    private const int Cost3 = 50;

    /// <summary>
    /// Ids of bought tiers. Mark and Own mirror every change into run's upgrade records, so the
    /// game's cards show them as bought.
    /// </summary>
    private static readonly HashSet<string> owned = new();
    /// <summary>
    /// Built cards by id. BuyPrefix checks its values to tell these cards from the game's own, and
    /// Card resolves prerequisites through it.
    /// </summary>
    private static readonly Dictionary<string, FacilityUpgrade> cards = new();
    /// <summary>
    /// Built once by Make and kept afterwards, so later app starts reuse the same objects.
    /// </summary>
    private static Facility gear;
    /// <summary>
    /// Empty facility used as a marker: an app whose globalFacility is this one is the store (see
    /// Ours).
    /// </summary>
    private static Facility noCards;
    /// <summary>
    /// True from StartPrefix until StartFinalizer, during which AssetPrefix answers every facility
    /// lookup with gear.
    /// </summary>
    private static bool building;
    /// <summary>
    /// Set by console use, so Has reports owned tiers even when Allowed is false; Reset clears it.
    /// </summary>
    private static bool commanded;

    /// <summary>
    /// Save record handed out for the gear id by GetFacilityPrefix; it lives only in memory, and
    /// Reset replaces it.
    /// </summary>
    private static StatManager.SaveData.Facility run = NewRun(GearFacility);

    public static void Register()
    {
        var harmony = new Harmony("example.quamenix.upgrades");

        // The finalizer runs even if Start throws, so building cannot stay set after a failed
        // start.
        harmony.Patch(AccessTools.Method(typeof(App_FacilitySlotHolder), "Start"),
            prefix: new HarmonyMethod(typeof(Upgrades), nameof(StartPrefix)),
            postfix: new HarmonyMethod(typeof(Upgrades), nameof(StartPostfix)),
            finalizer: new HarmonyMethod(typeof(Upgrades), nameof(StartFinalizer)));
        harmony.Patch(AccessTools.Method(typeof(OS_Window), "SetWindowName"),
            postfix: new HarmonyMethod(typeof(Upgrades), nameof(NamePostfix)));
        harmony.Patch(AccessTools.Method(typeof(OS_File), "Initialize"),
            postfix: new HarmonyMethod(typeof(Upgrades), nameof(IconPostfix)));
        harmony.Patch(AccessTools.Method(typeof(App_FacilitySlotHolder), "CheckCompetitive"),
            prefix: new HarmonyMethod(typeof(Upgrades), nameof(CompetitivePrefix)));
        harmony.Patch(AccessTools.Method(typeof(App_FacilitySlotHolder), "SetPage"),
            prefix: new HarmonyMethod(typeof(Upgrades), nameof(PagePrefix)));
        harmony.Patch(AccessTools.Method(typeof(CL_AssetManager), "GetFacilityAsset"),
            prefix: new HarmonyMethod(typeof(Upgrades), nameof(AssetPrefix)));
        harmony.Patch(AccessTools.Method(typeof(StatManager.SaveData), "GetFacility"),
            prefix: new HarmonyMethod(typeof(Upgrades), nameof(GetFacilityPrefix)));
        harmony.Patch(AccessTools.Method(typeof(App_Facility_Card), "PurchaseUpgrade"),
            prefix: new HarmonyMethod(typeof(Upgrades), nameof(BuyPrefix)));

        // The completion callback takes the argument index: 0 offers the verbs, 1 offers upgrade
        // ids and tier numbers.
        ArenaConsole.Add("arenaupgrade", Command,
            "list | hammer <1-3> | knuckles <1-3> | buy <id> | reset: weapon tiers, free, for testing",
            i => i switch
            {
                0 => new[] { "list", "hammer", "knuckles", "buy", "reset" },
                1 => AllIds.Concat(new[] { "1", "2", "3" }).ToArray(),
                _ => null
            });
    }

    private static bool Allowed => RoachBank.Active || RunLevels.Testing;

    /// <summary>
    /// Both conditions are needed: a bought id counts only in the allowed modes or after a console
    /// command.
    /// </summary>
    internal static bool Has(string id) => owned.Contains(id) && (Allowed || commanded);

    /// <summary>
    /// Built cards and facilities are kept; only ownership and the save record start over.
    /// </summary>
    public static void Reset()
    {
        owned.Clear();
        commanded = false;
        run = NewRun(GearFacility);
    }

    /// <summary>tier: 1 base, 2 second, 3 third. Free, for testing.</summary>
    internal static void SetTier(bool isHammer, int tier)
    {
        // Out-of-range input is clamped, not rejected: 0 becomes 1 and 7 becomes 3.
        tier = Mathf.Clamp(tier, 1, MaxTier);
        var second = isHammer ? HammerSecond : KnuckleSecond;
        var third = isHammer ? HammerThird : KnuckleThird;
        // Tier 2, for example, marks the second id owned and the third not owned, and tier 1
        // clears both.
        Mark(second, tier >= 2);
        Mark(third, tier >= 3);
        commanded = true;
        // Raises the game's purchase event so listeners pick up the new tiers, as a real purchase
        // does.
        Facility.onPurchaseUpgrade?.Invoke();
        CommandConsole.Log($"{(isHammer ? "Hammer" : "Knuckles")} now tier {tier}");
    }

    private static void Mark(string id, bool on)
    {
        if (on) owned.Add(id); else owned.Remove(id);
        run.GetOrCreateUpgrade(id).owned = on;
    }

    /// <summary>
    /// Third is checked first, so owning the third id alone reports tier 3.
    /// </summary>
    private static int TierOf(bool isHammer) => owned.Contains(isHammer ? HammerThird : KnuckleThird)
        ? 3 : owned.Contains(isHammer ? HammerSecond : KnuckleSecond) ? 2 : 1;

    private static StatManager.SaveData.Facility NewRun(string id) => new()
    {
        id = id,
        upgrades = new List<StatManager.SaveData.Facility.Upgrade>()
    };

    /// <summary>
    /// No cost or prerequisite check here; BuyPrefix charges roaches before calling it, and the
    /// console buy calls it directly.
    /// </summary>
    private static void Own(string id)
    {
        owned.Add(id);
        run.GetOrCreateUpgrade(id).owned = true;
        ArenaPlugin.Log.LogInfo($"Upgrades: {id} bought");
    }

    /// <summary>
    /// Accessors for private fields of game classes, looked up by field name once when the class
    /// loads.
    /// </summary>
    private static readonly AccessTools.FieldRef<OS_Window, OS_Manager> windowOs =
        AccessTools.FieldRefAccess<OS_Window, OS_Manager>("os");
    private static readonly AccessTools.FieldRef<App_Facility_Card, FacilityUpgrade> cardUpgrade =
        AccessTools.FieldRefAccess<App_Facility_Card, FacilityUpgrade>("upgrade");
    private static readonly AccessTools.FieldRef<App_Facility_Card, StatManager.SaveData.Facility> cardFacility =
        AccessTools.FieldRefAccess<App_Facility_Card, StatManager.SaveData.Facility>("facility");
    private static readonly AccessTools.FieldRef<App_Facility_Card, App_FacilitySlotHolder> cardHolder =
        AccessTools.FieldRefAccess<App_Facility_Card, App_FacilitySlotHolder>("slotHolder");
    private static readonly AccessTools.FieldRef<App_Facility_Card, bool> cardLocked =
        AccessTools.FieldRefAccess<App_Facility_Card, bool>("locked");

    private static bool Here(App_FacilitySlotHolder app)
    {
        // Apps without an OS_Window are never treated as the store.
        var w = app.GetComponent<OS_Window>();
        return w != null && Here(windowOs(w), true);
    }

    private static bool Here(OS_Manager os, bool say)
    {
        // Outside the allowed modes, every computer keeps the game's own cards.
        if (!Allowed) return false;
        var computer = os != null ? os.worldInterface : null;
        var level = computer != null ? computer.GetComponentInParent<M_Level>() : null;
        // Matches by substring of the level object's name, so variants of these two levels also
        // qualify.
        var ok = level != null && (level.name.Contains("Campaign_Interlude_Silo_To_Pipeworks_01") ||
            level.name.Contains("M3_Habitation_Shaft_Intro"));
        if (!ok && say) ArenaPlugin.Log.LogInfo($"Upgrades: the game's own cards on this computer, level {(level != null ? level.name : "none")}");
        return ok;
    }

    private static void StartPrefix(App_FacilitySlotHolder __instance)
    {
        if (!Here(__instance)) return;
        // Make must run before globalFacility is replaced below, because it searches the game's
        // own facility for the hammer art.
        Make(__instance);
        NameWindow(__instance.GetComponent<OS_Window>());
        __instance.globalFacility = noCards;
        // Makes AssetPrefix return gear for any id while the original Start loads its facility.
        building = true;
        var grid = __instance.slotSystem;
        ArenaPlugin.Log.LogInfo($"Upgrades: gear cards on this computer (app grid {grid.width} x {grid.height})");
        grid.width = GridWidth;
        // Raises the height to 4 if it is smaller, but never lowers it.
        grid.height = Mathf.Max(grid.height, GridHeight);
        var sector = Tab(__instance, "Sector Tab");
        var global = Tab(__instance, "Global Tab");
        // Only one tab is kept, relabelled as the store page.
        if (global != null) global.gameObject.SetActive(false);
        if (sector != null)
        {
            var label = sector.GetComponentInChildren<Text>(true);
            if (label != null) label.text = Title;
            var r = (RectTransform)sector.transform;
            // The tab is widened to fit the new label: seven characters give 7 × 7 + 16 = 65.
            r.sizeDelta = new Vector2(Title.Length * 7f + 16f, r.sizeDelta.y);
        }
    }

    private static void StartPostfix(App_FacilitySlotHolder __instance)
    {
        // Clicking the sector tab after Start has run opens the store page first.
        if (Ours(__instance)) Tab(__instance, "Sector Tab")?.onClick.Invoke();
    }

    private static void NamePostfix(OS_Window __instance)
    {
        // The game sets the window name on its own, so the store name is reapplied after every
        // such call.
        if (__instance.GetComponent<App_FacilitySlotHolder>() != null &&
            Here(windowOs(__instance), false)) NameWindow(__instance);
    }

    private static void NameWindow(OS_Window w)
    {
        w.windowName = AppName;
        w.GetComponent<UI_Window>()?.GetTitleBar()?.SetTitle(AppName);
    }

    private static void IconPostfix(OS_File __instance, OS_Manager osMan)
    {
        // Renames only the desktop icons that open a facility app, and only on store computers.
        if (__instance.fileInfo?.windowAsset == null ||
            __instance.fileInfo.windowAsset.GetComponent<App_FacilitySlotHolder>() == null || !Here(osMan, false)) return;
        __instance.nameText.text = AppName;
        // Resizes the label backplate to the new text width plus 4, at a fixed height of 14.
        __instance.nameTextBackplate.sizeDelta = new Vector2(__instance.nameText.preferredWidth + 4f, 14f);
    }

    /// <summary>
    /// False until Make has run once, since noCards is null before that.
    /// </summary>
    private static bool Ours(App_FacilitySlotHolder app) =>
        noCards != null && app.globalFacility == noCards;

    private static Button Tab(App_FacilitySlotHolder app, string name) =>
        app.GetComponentsInChildren<Button>(true).FirstOrDefault(b => b.name == name);

    private static Exception StartFinalizer(Exception __exception)
    {
        building = false;
        return __exception;
    }

    /// <summary>
    /// Skips the original check on store computers and runs it everywhere else.
    /// </summary>
    private static bool CompetitivePrefix(App_FacilitySlotHolder __instance) => !Here(__instance);

    private static bool PagePrefix(App_FacilitySlotHolder __instance,
        List<App_FacilitySlotHolder.UpgradePage> pageList, TMP_Text titleObject, ref string title)
    {
        if (!Ours(__instance)) return true;
        title = Title;
        // The title is replaced through the ref parameter, so the original still draws it. Only an
        // empty first page is handled here, by writing the title directly and skipping the
        // original.
        if (pageList == null || pageList.Count == 0 || pageList[0].upgradeCards.Count > 0) return true;
        titleObject.text = title;
        return false;
    }

    private static bool AssetPrefix(string id, ref Facility __result)
    {
        // Reads as (id == GearFacility || building) ? gear : null. The original runs whenever gear
        // has not been built yet.
        var hit = id == GearFacility || building ? gear : null;
        if (hit == null) return true;
        __result = hit;
        return false;
    }

    private static bool GetFacilityPrefix(string id, ref StatManager.SaveData.Facility __result)
    {
        // Any other facility id falls through to the game's own save data.
        if (id != GearFacility) return true;
        __result = run;
        return false;
    }

    private static bool BuyPrefix(App_Facility_Card __instance)
    {
        var up = cardUpgrade(__instance);
        // Cards not built by Card go through the game's own purchase.
        if (up == null || !cards.ContainsValue(up)) return true;
        var fac = cardFacility(__instance);
        // Locked or already owned cards are left to the original to handle.
        if (cardLocked(__instance) || fac.GetUpgrade(up.id)?.owned == true) return true;
        var roaches = CL_GameManager.GetRoaches();
        if (roaches < up.cost)
        {
            Say($"Not enough roaches.\nThis costs <color=yellow>{up.cost}</color>, you have <color=yellow>{roaches}</color>.",
                "Close", null);
            return false;
        }
        // The dialog's close button is "Buy" and runs the purchase, while the "Cancel" option does
        // nothing.
        Say($"Install {(up.id.StartsWith("arena_hammer") ? "Hammer" : "Knuckles")} {up.cardName} for:" +
            $"\n<color=yellow><sprite=\"os_text_icons\" name=\"roach\">{up.cost} Roaches</color>?",
            "Buy", () =>
            {
                // Roaches are taken before ownership is recorded. The holder and the purchased
                // overlay are then updated, as for a game purchase.
                CL_GameManager.AddRoaches(-up.cost);
                Own(up.id);
                Facility.onPurchaseUpgrade?.Invoke();
                cardHolder(__instance).OnPurchaseUpgrade(__instance);
                __instance.purchasedObject.SetActive(true);
            }, "Cancel");
        return false;
    }

    private static void Say(string text, string close, System.Action onClose, string other = null)
    {
        // A null onClose becomes an empty delegate, so the packet always has a close function.
        var packet = new Message_Manager.Message_Packet { type = "default", closeText = close,
            message = text, screenPos = Vector2.zero, closeFunction = onClose ?? delegate { } };
        if (other != null)
        {
            packet.aText = other;
            packet.optionAFunction = delegate { };
        }
        OS_Manager.GetCurrentOS().messageManager.CreateMessage(packet);
    }

    // --- art ---------------------------------------------------------

    private static void Make(App_FacilitySlotHolder app)
    {
        if (gear != null) return;
        // Looks for the ornamental hammer art among the game's cards, falling back to the hammer
        // item's sprite; either may end up null.
        var hammerArt = app.globalFacility.GetUpgrades().FirstOrDefault(u =>
            u != null && u.cardArt != null && u.cardArt.name == "UPG_Global_Hammer_Ornamental")?.cardArt;
        if (hammerArt is null)
        {
            var hammer = CL_AssetManager.GetAssetGameObject("Item_Hammer")?.GetComponent<Item_Object>();
            hammerArt = hammer?.itemData.normalSprite;
        }
        var knucklesTex = ShieldArt.Tex("UPG_Arena_Knuckles.png");
        // If the texture is missing, the knuckle cards get no art instead of failing.
        var knucklesArt = knucklesTex != null
            ? Sprite.Create(knucklesTex, new Rect(0, 0, knucklesTex.width, knucklesTex.height), new Vector2(0.5f, 0.5f))
            : null;
        if (knucklesArt != null) knucklesArt.hideFlags = HideFlags.DontUnloadUnusedAsset;

        // Each Card call runs in argument order, so a tier-2 card is registered in cards before
        // the tier-3 card that needs it.
        noCards = NewFacility(NoFacility);
        gear = NewFacility(GearFacility,
            Card(HammerSecond, Cost2, "Tier 2",
                $"Hold past the first charge for another {Melee.ChargeTime:0.#} s. The hammer burns red." +
                $"\nHits for {Melee.ChargeDamage(2):0.#}, or {Melee.ChargeDamage(2) / Melee.ChargeExtra(2):0.#} against armour.",
                hammerArt, null),
            Card(HammerThird, Cost3, "Tier 3",
                $"Hold for {Melee.ChargeTime:0.#} s more. The hammer burns white." +
                $"\nHits for {Melee.ChargeDamage(3):0.#}, or {Melee.ChargeDamage(3) / Melee.ChargeExtra(3):0.#} against armour." +
                $"\nStrike any surface, or a creature on one: a shockwave stuns everything within " +
                $"{5f:0.#} m for {3f:0.#} s. Bosses resist it.",
                hammerArt, HammerSecond),
            Card(KnuckleSecond, Cost2, "Tier 2", LungeText(2, 15f), knucklesArt, null),
            Card(KnuckleThird, Cost3, "Tier 3", LungeText(3, 20f), knucklesArt, KnuckleSecond));
    }

    /// <summary>
    /// For stacks 2 and hit 15, the text reads at least 19.5 normally and 15 on armour; for stacks
    /// 3 and 20, it reads 26 and 20.
    /// </summary>
    private static string LungeText(int stacks, float hit) => $"Your lunge jumps with {stacks} stacks" +
        $" of Rabbit DNA: it flies further." +
        $"\nHits for at least {hit * 1.3f:0.#}, {hit:0.#} on armour." +
        $"\nEach metre fallen adds {1.3f:0.#}," +
        $" {1f:0.#} on armour." +
        "\nSmall enemies you fly through take a third.";

    private static Facility NewFacility(string id, params FacilityUpgrade[] list)
    {
        var f = ScriptableObject.CreateInstance<Facility>();
        f.name = id;
        f.id = id;
        f.upgrades = list.ToList();
        f.subFacilities = new List<Facility>();
        // Keeps the runtime-created asset alive through unused-asset unloading, since only static
        // fields reference it.
        f.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return f;
    }

    private static FacilityUpgrade Card(string id, int cost, string title, string text,
        Sprite art, string needs)
    {
        var u = ScriptableObject.CreateInstance<FacilityUpgrade>();
        u.name = id;
        u.id = id;
        u.cost = cost;
        u.cardName = title;
        // Every card description ends with the run-long note.
        u.description = text + "\n<color=yellow>Lasts this run.</color>";
        u.cardArt = art;
        u.hideFlags = HideFlags.DontUnloadUnusedAsset;
        if (needs != null)
        {
            // The prerequisite must already be in cards, or the dictionary lookup throws
            // KeyNotFoundException.
            u.prerequisiteUpgrade = cards[needs];
            u.unlockDesc = "Buy " + cards[needs].cardName + " first.";
        }
        cards[id] = u;
        return u;
    }

    // --- console -----------------------------------------------------

    private static readonly string[] AllIds = { HammerSecond, HammerThird, KnuckleSecond, KnuckleThird };
    private const string Title = "Weapons";
    private const string AppName = "Store";

    private static void Command(string[] a)
    {
        // No arguments means list. Only the verb is lowercased; ids given to buy must match
        // exactly.
        var verb = a.Length > 0 ? a[0].ToLowerInvariant() : "list";
        if (verb == "reset") Reset();
        else if (verb == "buy" && a.Length > 1 && AllIds.Contains(a[1])) { Own(a[1]); commanded = true; }
        else if ((verb == "hammer" || verb == "knuckles") && a.Length > 1 && int.TryParse(a[1], out var tier))
        {
            SetTier(verb == "hammer", tier);
            return;
        }
        else if (verb != "list")
        {
            CommandConsole.Log("arenaupgrade list | hammer <1-3> | knuckles <1-3> | buy <id> | reset");
            return;
        }
        // Reached by list, reset and buy, and reports tiers from owned only, whether or not Has
        // would report them.
        CommandConsole.Log($"Hammer tier {TierOf(true)}, knuckles tier {TierOf(false)}");
    }
}
