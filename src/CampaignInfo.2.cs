/*
 * Registers two console commands that look up a gamemode asset by name and build plain-text
 * reports of its campaign layout, writing the report to the BepInEx log and only a one-line
 * confirmation to the console. The dump walks the asset from regions down through subregion
 * groups, subregions and level groups, turning each level holder into text with Lvl and its spawn
 * settings with Chance. The roll command asks each region, in list order, for a generated level
 * list, passing along the region before it, and repeats that for every sample run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using Console = WKMapLoader.MapApi;

namespace QuameNix
{
    // Two console commands that read the campaign data out of the game's assets and write it to the BepInEx log.
    // 'campaigndump <gamemode>' lists every region and subregion with its spawn rules - every level holder with its
    // requirements (chance, unlock, flags, difficulty and ascent ranges, stats), subregion groups, level counts,
    // start and end levels and order. 'campaignroll <gamemode> [n]' rolls n sample runs and lists the levels of each region.
    internal static class CampaignInfo
    {
        public static void Register()
        {
            Console.RegisterCommand("campaigndump", args => Dump(args.Length > 0 ? args[0] : "Campaign"));
            Console.RegisterCommand("campaignroll", args =>
            {
                // A numeric first argument is taken as the count, not as a name, so "campaignroll
                // 5" rolls five runs of "Campaign" and "campaignroll Endless" rolls three.
                string name = args.Length > 0 && !int.TryParse(args[0], out _) ? args[0] : "Campaign";
                // The count comes from the last argument, so "campaignroll Endless 50" asks for 50
                // runs, which the clamp on the next line cuts to 20.
                int n = args.Length > 0 && int.TryParse(args[args.Length - 1], out var k) ? k : 3;
                Roll(name, Mathf.Clamp(n, 1, 20));
            });
        }

        static M_Gamemode Find(string name)
        {
            var all = CL_AssetManager.GetFullCombinedAssetDatabase().gamemodeAssets.Where(g => g != null).ToList();
            // An exact, case-insensitive match on either the display name or the asset name wins
            // first; only if none exists does the substring search run over both names joined
            // together, and the first asset in database order that matches is taken.
            var m = all.FirstOrDefault(x => x.gamemodeName.Equals(name, StringComparison.OrdinalIgnoreCase) || x.name.Equals(name, StringComparison.OrdinalIgnoreCase))
                 ?? all.FirstOrDefault(x => (x.gamemodeName + x.name).IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
            // On no match the console gets the full list of display and asset names, and callers
            // stop when they receive null.
            if (m == null) Console.Say("No gamemode '" + name + "'. Have: " + string.Join(", ", all.Select(x => x.gamemodeName + " (" + x.name + ")")));
            return m;
        }

        static string Chance(SpawnTable.SpawnSettings s)
        {
            if (s == null) return "";
            var parts = new List<string>();
            // The effective chance is spawnChance times chanceMultiplier and is listed only when
            // it differs from 1, so a base of 0.5 with a multiplier of 2 shows nothing.
            if (s.spawnChance * s.chanceMultiplier != 1f) parts.Add($"chance {s.spawnChance * s.chanceMultiplier:0.##}");
            if (s.useProgressionUnlock) parts.Add("needs unlock " + s.unlockName);
            if (s.useFlags) { if (s.flagWhitelist?.Count > 0) parts.Add("needs flag " + string.Join("|", s.flagWhitelist)); }
            if (s.useFlags) { if (s.flagBlacklist?.Count > 0) parts.Add("not with flag " + string.Join("|", s.flagBlacklist)); }
            if (s.useDifficulty) parts.Add($"difficulty {s.difficultyMin:0.##}-{s.difficultyMax:0.##}");
            if (s.useAscent) parts.Add($"ascent {s.ascentMin:0}-{s.ascentMax:0}");
            if (s.useStats) parts.Add("stat " + s.sessionStat);
            if (s.hardModeOnly) parts.Add("hard mode only");
            if (s.checkStatList) parts.Add("stat checks");
            if (s.settingModules?.Count > 0) parts.Add(s.settingModules.Count + " setting modules");
            // The live chance is computed in a try so that a throwing setting drops only this
            // part, not the whole dump.
            try { parts.Add($"now {s.GetEffectiveSpawnChance():0.##}"); } catch { }
            // Returns an empty string when nothing applies, so the level line ends right after its
            // length.
            return parts.Count > 0 ? " [" + string.Join(", ", parts) + "]" : "";
        }

        static string Lvl(M_Level.LevelAssetHolder h)
        {
            if (h == null) return "(none)";
            // If GetLevel throws, lv stays null and Chance returns an empty string for it.
            M_Level lv = null; try { lv = h.GetLevel(); } catch { }
            return $"{h.id} ({h.length:0} m){Chance(lv?.spawnSettings)}{(h.pauseGeneration ? " PAUSES" : "")}";
        }

        static void Dump(string name)
        {
            var m = Find(name); if (m == null) return;
            var sb = new StringBuilder();
            sb.AppendLine($"=== {m.gamemodeName} ({m.name}): type {m.modeType}, levelsToGenerate {m.levelsToGenerate}, endless {m.isEndless}");
            sb.AppendLine("start items: " + string.Join(", ", (m.startItems ?? new List<M_Gamemode.SpawnItem>()).Select(s => s?.itemid)));
            // Gamemodes of the RunRando and Standard types are printed from their playlist; every
            // other type is walked region by region.
            if (m.modeType != M_Gamemode.GameType.RunRando && m.modeType != M_Gamemode.GameType.Standard)
            {
                foreach (var r in m.regions ?? new List<M_Region>())
                {
                    if (r == null) continue;
                    sb.AppendLine($"\n## REGION {r.regionName} ({r.name}): order {r.regionOrder}, " +
                        (r.useRegionHeight ? $"height {r.regionHeight:0} m" : "no height limit (one pass of its subregions)") +
                        $", forceStartLevel {r.forceStartLevel}, next {r.nextRegion?.regionName}");
                    sb.AppendLine("  start levels (a new game starting here): " + string.Join(", ", (r.startLevelReferences ?? new List<M_Level.LevelAssetHolder>()).Select(Lvl)));
                    foreach (var t in r.transitionLevels ?? new List<M_Region.TransitionLevels>())
                        sb.AppendLine("  transition from " + t.fromRegion + ": " + (t.transitionRegion != null ? "region " + t.transitionRegion.regionName :
                            t.transitionSubRegion != null ? "subregion " + t.transitionSubRegion.subregionName :
                            (t.useAllLevels ? "all of " : "one of ") + string.Join(", ", (t.levelReferences ?? new List<M_Level.LevelAssetHolder>()).Select(Lvl))));
                    foreach (var g in r.subregionGroups ?? new List<M_Region.SubregionGroup>())
                    {
                        sb.AppendLine($"  # subregion group '{g.name}' (one of these is picked):");
                        foreach (var s in g.subregions ?? new List<M_Subregion>()) Sub(sb, s);
                    }
                }
            }
            else sb.AppendLine("levels: " + string.Join(", ", m.playlistLevelAssets.Select(Lvl)));
            ArenaPlugin.Log.LogInfo(sb.ToString());
            // The count shown is of the gamemode's regions, including any null entries the dump
            // skipped.
            Console.Say($"{m.gamemodeName}: {m.regions?.Count ?? 0} regions written to the BepInEx log.");
        }

        static void Sub(StringBuilder sb, M_Subregion s)
        {
            if (s == null) return;
            // If CanSpawn throws, the subregion is treated as spawnable and gets no "can't spawn"
            // mark.
            bool can = true; try { can = s.CanSpawn(); } catch { }
            sb.AppendLine($"    - {s.subregionName} ({s.name}): order {s.subregionOrder}, " + (s.useLevelCount ? $"{s.subregionMinLength}-{s.subregionMaxLength} levels" : $"height {s.subregionHeight:0} m") +
                          $", difficulty {s.difficulty:0.##}, chance {s.chance:0.##}" + (s.flagWhitelist?.Count > 0 ? ", needs flag " + string.Join("|", s.flagWhitelist) : "") +
                          (s.flagBlacklist?.Count > 0 ? ", not with flag " + string.Join("|", s.flagBlacklist) : "") + (can ? "" : "  (CAN'T SPAWN NOW)"));
            if (s.startLevelReferences?.Count > 0) sb.AppendLine("        start: " + string.Join(", ", s.startLevelReferences.Select(Lvl)));
            foreach (var lg in s.levelGroups ?? new List<M_Subregion.LevelGroup>())
                sb.AppendLine($"        group '{lg.name}': " + (lg.length > 0 ? $"draws {lg.length}" : "all that pass their chance") + (lg.endSubregion ? ", ends the subregion when used up" : "") + " from: " + string.Join(", ", (lg.levelReferences ?? new List<M_Level.LevelAssetHolder>()).Select(Lvl)));
            if (s.endLevelReferences?.Count > 0) sb.AppendLine("        end: " + string.Join(", ", s.endLevelReferences.Select(Lvl)));
        }

        static void Roll(string name, int n)
        {
            var m = Find(name); if (m == null) return;
            var sb = new StringBuilder($"=== {n} sample runs of {m.gamemodeName}\n");
            for (int run = 1; run <= n; run++)
            {
                sb.AppendLine($"-- run {run}");
                // Carries the previous region into GetLevels so that each region is rolled knowing
                // which region came before it; it is null for the first region.
                M_Region prev = null;
                foreach (var r in m.regions ?? new List<M_Region>())
                {
                    if (r == null) continue;
                    try
                    {
                        var lv = r.GetLevels(prev, (M_Subregion)null).Where(h => h != null).ToList();
                        sb.AppendLine($"  {r.regionName} ({lv.Count}): " + string.Join(" > ", lv.Select(h => h.id + (h.subregion != null ? "[" + h.subregion.subregionName + "]" : ""))));
                    }
                    catch (Exception e) { sb.AppendLine($"  {r.regionName}: {e.Message}"); }
                    // Set even after a failure, so the next region still sees this one as its
                    // predecessor.
                    prev = r;
                }
            }
            // The runs go to the log as a single block, once all of them have been rolled.
            ArenaPlugin.Log.LogInfo(sb.ToString());
            Console.Say(n + " sample runs of " + m.gamemodeName + " written to the BepInEx log.");
        }
    }
}
