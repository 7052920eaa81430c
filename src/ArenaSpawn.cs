using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace QuameNix;

/// <summary>Console commands that spawn entities where you look and give items, with the arena's
/// own words for sizes, armour, HP and tiers.</summary>
internal static class ArenaSpawn
{
    private const string Prefix = "arena";
    private const string TierField = "tier:";

    public static void Register()
    {
        ArenaConsole.Add("arenaentity", a => Run(a, true),
            "<entity> [n] [" + string.Join("|", SizedMobs.Sizes.Select(z => z.id))
            + "] [gold:armour|gray:armour] [hp:N]: spawn creatures or bosses where you look,"
            + " e.g. denizen_hopper l gold:6 hp:3",
            i => i == 0 ? Entities() : Entities().Concat(Words).ToList());
        ArenaConsole.Add("arenaitem", a => Run(a, false),
            "<item> [n] ... [tier:N]: give yourself any item, weapon or tool, e.g. brass_knuckles tier:3",
            _ => Items().Concat(TierWords).Append("arena_coin_purse").ToList());
    }

    /// <summary>arena_coin_purse is handed out by the coin purse, not by the game's spawn, so it is
    /// taken off the list here.</summary>
    private static string[] Purse(string[] a)
    {
        // Matching ignores case. Every occurrence is removed, but only one purse is given.
        if (!a.Any(x => x.ToLowerInvariant() == "arena_coin_purse")) return a;
        var rest = new List<string>();
        for (int i = 0; i < a.Length; i++)
        {
            if (a[i].ToLowerInvariant() != "arena_coin_purse") { rest.Add(a[i]); continue; }
            // a count after it is dropped: it gives one purse
            if (i + 1 < a.Length && int.TryParse(a[i + 1], out _)) i++;
        }
        CoinPurse.GiveByCommand();
        return rest.ToArray();
    }

    /// <summary>Takes tier:N off the list and applies it to the tools named: arena_hammer, brass_knuckles, shield.</summary>
    private static string[] Tiered(string[] a)
    {
        var words = a.Where(x => !x.ToLowerInvariant().StartsWith(TierField)).ToArray();
        // With no tier: word the list is returned unchanged.
        if (words.Length == a.Length) return a;
        // Every tier: word is removed, but only the first one's number is used. A bad number still
        // drops them, so the rest spawns.
        if (!int.TryParse(a.First(x => x.ToLowerInvariant().StartsWith(TierField)).Substring(TierField.Length), out int tier))
        {
            CommandConsole.Log("tier:N, N a number");
            return words;
        }
        foreach (string w in words.Select(x => x.ToLowerInvariant()))
        {
            // Counts are skipped so "brass_knuckles 2 tier:3" doesn't report that "2" has no
            // tiers.
            if (int.TryParse(w, out _)) continue;
            if (w == "arena_hammer") Upgrades.SetTier(true, tier);
            else if (w == "brass_knuckles") Upgrades.SetTier(false, tier);
            else if (w == "shield")
            {
                Shield.SetTier(tier);
                CommandConsole.Log($"Shield now tier {Shield.Tier}");
            }
            else CommandConsole.Log($"{w} has no tiers (arena_hammer, brass_knuckles, shield do)");
        }
        // Item names stay in the list, so setting a tier also gives the item.
        return words;
    }

    private static void Run(string[] a, bool entity)
    {
        if (CL_GameManager.gMan == null) { CommandConsole.Log("Not in a game."); return; }
        if (a.Length == 0)
        {
            CommandConsole.Log(entity
                ? "arenaentity <entity> [n] [size] [gold:armour|gray:armour] [hp:N]"
                : "arenaitem <item> [n] [tier:N]");
            return;
        }
        if (!entity)
        {
            // Purse runs first. If only purse and tier words were given, nothing is left to spawn.
            a = Tiered(Purse(a));
            if (a.Length == 0) return;
        }
        // Only boss_ and mini_ words are renamed. Every other word, counts included, goes through
        // with its case unchanged.
        string[] parts = a.Select(Long).ToArray();
        if (entity) CL_GameManager.gMan.SpawnEntity(parts);
        else CL_GameManager.gMan.SpawnItem(parts);
    }

    /// <summary>The arena's own names for the bosses and the minis: boss_x becomes arenaboss_x,
    /// mini_x becomes arenamini_x.</summary>
    private static string Long(string s)
    {
        string l = s.ToLowerInvariant();
        return (l.StartsWith("boss_") || l.StartsWith("mini_")) ? Prefix + l : s;
    }

    /// <summary>
    /// This check is case-sensitive. Entities lowercases names before calling it.
    /// </summary>
    private static string Short(string s)
        => (s.StartsWith("arenaboss_") || s.StartsWith("arenamini_")) ? s.Substring(Prefix.Length) : s;

    // Autocomplete words after the entity: the sizes, the armour colours and hp.
    private static readonly string[] Words = SizedMobs.Sizes.Select(z => z.id)
        .Concat(new[] { "gold", "gray", "gold:", "gray:", "hp:" }).ToArray();

    private static readonly string[] TierWords = { "tier:1", "tier:2", "tier:3", "tier:4" };

    private static List<string> Entities()
        => CL_GameManager.gMan?.gameEntityPrefabs?.Where(e => e).Select(e => Short(e.name.ToLowerInvariant()))
            .Distinct().OrderBy(n => n).ToList() ?? new List<string>();

    private static List<string> Items()
    {
        // Knuckles are ensured here so they appear in the list. The other arena items appear only
        // if already added.
        Knuckles.Ensure();
        return CL_AssetManager.GetFullCombinedAssetDatabase()?.itemPrefabs
            ?.Where(p => p).Select(p => p.name.ToLowerInvariant()).Distinct().OrderBy(n => n).ToList()
            ?? new List<string>();
    }
}
