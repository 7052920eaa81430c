/*
 * Adds two console commands that write a gamemode's level-generation data to the BepInEx log.
 * Register binds campaigndump and campaignroll, and both resolve the gamemode through Find. Dump
 * walks regions, transitions, subregion groups and level groups, describing each level through Lvl
 * and each spawn condition through Chance. Roll asks every region for its levels several times,
 * passing along the previous region, to show what the chances pick. The full text goes to the log,
 * and only a one-line summary goes to the console.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;
using WKMapLoader;

namespace QuameNix
{
    // `campaigndump [name]` prints a gamemode's regions, subregions and levels, weighted chances
    // included, and `campaignroll [name] [runs]` simulates a few runs of it.
    internal static class CampaignInfo
    {
        public static void Register()
        {
            MapApi.RegisterCommand("campaigndump", (a) => Dump(a.Length > 0 ? a[0] : "Campaign"));
            MapApi.RegisterCommand("campaignroll", (a) =>
            {
                // The first argument is taken as the name unless it is a number, so "campaignroll
                // 5" rolls Campaign 5 times.
                var name = a.Length > 0 && !int.TryParse(a[0], out _) ? a[0] : "Campaign";
                int n = 3;
                // The last argument, if it is a number, sets the count; the count is then clamped,
                // so 30 becomes 20 and 0 becomes 1.
                if (a.Length > 0 && int.TryParse(a[a.Length - 1], out int x)) n = x;
                Roll(name, Mathf.Clamp(n, 1, 20));
            });
        }

        internal static M_Gamemode Find(string name)
        {
            var modes = CL_AssetManager.GetFullCombinedAssetDatabase().gamemodeAssets.Where(g => g != null).ToList();
            // An exact, case-insensitive match on gamemodeName or asset name is tried first, then
            // the first gamemode whose joined names contain the text.
            var mode = modes.FirstOrDefault(x => x.gamemodeName.Equals(name, StringComparison.OrdinalIgnoreCase)
                || x.name.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? modes.FirstOrDefault(x => (x.gamemodeName + x.name).IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
            // When nothing matches, every available gamemode is listed and null is returned, so
            // callers just stop.
            if (mode == null) MapApi.Say("No gamemode '" + name + "'. Have: "
                + string.Join(", ", modes.Select(x => x.gamemodeName + " (" + x.name + ")").ToArray()));
            return mode;
        }

        private static string Chance(SpawnTable.SpawnSettings s)
        {
            if (s == null) return "";
            var parts = new List<string>();
            // Only conditions that are in use are listed, and the chance only when the product
            // differs from 1; for example spawnChance 0.5 with multiplier 1 gives "chance 0.5".
            if (s.spawnChance * s.chanceMultiplier != 1f)
                parts.Add(string.Format("chance {0:0.##}", s.spawnChance * s.chanceMultiplier));
            if (s.useProgressionUnlock) parts.Add("needs unlock " + s.unlockName);
            // Flag lists are shown only when useFlags is on and the list is non-empty.
            if (s.useFlags) if (s.flagWhitelist?.Count > 0)
                parts.Add("needs flag " + string.Join("|", s.flagWhitelist));
            if (s.useFlags) if (s.flagBlacklist?.Count > 0)
                parts.Add("not with flag " + string.Join("|", s.flagBlacklist));
            if (s.useDifficulty) parts.Add(string.Format("difficulty {0:0.##}-{1:0.##}", s.difficultyMin, s.difficultyMax));
            if (s.useAscent) parts.Add(string.Format("ascent {0:0}-{1:0}", s.ascentMin, s.ascentMax));
            if (s.useStats) parts.Add("stat " + s.sessionStat);
            if (s.hardModeOnly) parts.Add("hard mode only");
            if (s.checkStatList) parts.Add("stat checks");
            if (s.settingModules?.Count > 0) parts.Add(s.settingModules.Count + " setting modules");
            // A failing effective-chance lookup is skipped so that the rest of the line still
            // prints.
            try { parts.Add(string.Format("now {0:0.##}", s.GetEffectiveSpawnChance())); } catch { }
            return parts.Count > 0 ? " [" + string.Join(", ", parts.ToArray()) + "]" : "";
        }

        private static string Lvl(M_Level.LevelAssetHolder h)
        {
            if (h == null) return "(none)";
            M_Level lv = null;
            // If the level can't be loaded, lv stays null and Chance adds nothing, so the id,
            // length and PAUSES marker still print.
            try { lv = h.GetLevel(); } catch { }
            return string.Format("{0} ({1:0} m){2}{3}", h.id, h.length, Chance(lv?.spawnSettings), h.pauseGeneration ? " PAUSES" : "");
        }

        private static void Dump(string name)
        {
            var mode = Find(name);
            if (mode == null) return;
            var sb = new StringBuilder();
            sb.AppendLine(string.Format("=== {0} ({1}): type {2}, levelsToGenerate {3}, endless {4}",
                mode.gamemodeName, mode.name, mode.modeType, mode.levelsToGenerate, mode.isEndless));
            sb.AppendLine("start items: " + string.Join(", ", (mode.startItems ?? new List<M_Gamemode.SpawnItem>())
                .Select(s => s?.itemid).ToArray()));

            // Speedrun and Deathrun modes are shown as a flat playlist; every other mode is shown
            // region by region.
            if (mode.modeType == M_Gamemode.GameType.Speedrun || mode.modeType == M_Gamemode.GameType.Deathrun)
            {
                sb.AppendLine("levels: " + string.Join(", ", mode.playlistLevelAssets.Select(Lvl).ToArray()));
            }
            else foreach (var r in mode.regions ?? new List<M_Region>())
            {
                if (r == null) continue;
                // Regions without a height limit are labelled as one pass of their subregions.
                sb.AppendLine(string.Format("\n## REGION {0} ({1}): order {2}, ", r.regionName, r.name, r.regionOrder)
                    + (r.useRegionHeight ? string.Format("height {0:0} m", r.regionHeight) : "no height limit (one pass of its subregions)")
                    + string.Format(", forceStartLevel {0}, next {1}", r.forceStartLevel, r.nextRegion?.regionName));
                sb.AppendLine("  start levels (a new game starting here): "
                    + string.Join(", ", (r.startLevelReferences ?? new List<M_Level.LevelAssetHolder>()).Select(Lvl).ToArray()));
                // Each transition names the region or subregion it leads to, or otherwise lists
                // its levels as "all of" or "one of".
                foreach (var tr in r.transitionLevels ?? new List<M_Region.TransitionLevels>())
                    sb.AppendLine("  transition from " + tr.fromRegion + ": "
                        + (tr.transitionRegion != null ? "region " + tr.transitionRegion.regionName
                            : tr.transitionSubRegion != null ? "subregion " + tr.transitionSubRegion.subregionName
                            : (tr.useAllLevels ? "all of " : "one of ") + string.Join(", ",
                                (tr.levelReferences ?? new List<M_Level.LevelAssetHolder>()).Select(Lvl).ToArray())));
                foreach (var g in r.subregionGroups ?? new List<M_Region.SubregionGroup>())
                {
                    sb.AppendLine("  # subregion group '" + g.name + "' (one of these is picked):");
                    foreach (var s in g.subregions ?? new List<M_Subregion>()) Sub(sb, s);
                }
            }
            ArenaPlugin.Log.LogInfo(sb.ToString());
            // The region count comes from mode.regions even for playlist modes, and is 0 when
            // there are none.
            MapApi.Say(string.Format("{0}: {1} regions written to the BepInEx log.", mode.gamemodeName, mode.regions?.Count ?? 0));
        }

        private static void Sub(StringBuilder sb, M_Subregion s)
        {
            if (s == null) return;
            bool can = true;
            // If CanSpawn throws, the subregion is reported as able to spawn.
            try { can = s.CanSpawn(); } catch { }
            // Subregions measured by level count show a min-max range; the others show their
            // height.
            sb.AppendLine(string.Format("    - {0} ({1}): order {2}, ", s.subregionName, s.name, s.subregionOrder)
                + (s.useLevelCount ? string.Format("{0}-{1} levels", s.subregionMinLength, s.subregionMaxLength)
                    : string.Format("height {0:0} m", s.subregionHeight))
                + string.Format(", difficulty {0:0.##}, chance {1:0.##}", s.difficulty, s.chance)
                + (s.flagWhitelist?.Count > 0 ? ", needs flag " + string.Join("|", s.flagWhitelist) : "")
                + (s.flagBlacklist?.Count > 0 ? ", not with flag " + string.Join("|", s.flagBlacklist) : "")
                + (can ? "" : "  (CAN'T SPAWN NOW)"));
            if (s.startLevelReferences?.Count > 0)
                sb.AppendLine("        start: " + string.Join(", ", s.startLevelReferences.Select(Lvl).ToArray()));
            // A group with a positive length draws that many levels; with length zero or less it
            // is labelled as taking all levels that pass their chance.
            foreach (var g in s.levelGroups ?? new List<M_Subregion.LevelGroup>())
                sb.AppendLine("        group '" + g.name + "': "
                    + (g.length > 0 ? string.Format("draws {0}", g.length) : "all that pass their chance")
                    + (g.endSubregion ? ", ends the subregion when used up" : "")
                    + " from: " + string.Join(", ", (g.levelReferences ?? new List<M_Level.LevelAssetHolder>())
                        .Select(Lvl).ToArray()));
            if (s.endLevelReferences?.Count > 0)
                sb.AppendLine("        end: " + string.Join(", ", s.endLevelReferences.Select(Lvl).ToArray()));
        }

        // simulate a few full runs and list what they'd pick - what the chances actually do
        private static void Roll(string name, int n)
        {
            var mode = Find(name);
            if (mode == null) return;
            var sb = new StringBuilder(string.Format("=== {0} sample runs of {1}\n", n, mode.gamemodeName));
            for (int run = 1; run <= n; run++)
            {
                sb.AppendLine(string.Format("-- run {0}", run));
                // prev starts as null for each run and then carries the previous region into
                // GetLevels, so the regions are chained in list order.
                M_Region prev = null;
                foreach (var r in mode.regions ?? new List<M_Region>())
                {
                    if (r == null) continue;
                    try
                    {
                        var list = r.GetLevels(prev, null).Where(h => h != null).ToList();
                        sb.AppendLine(string.Format("  {0} ({1}): ", r.regionName, list.Count)
                            + string.Join(" > ", list.Select(h => h.id + (h.subregion != null
                                ? "[" + h.subregion.subregionName + "]" : "")).ToArray()));
                    }
                    catch (Exception e) { sb.AppendLine("  " + r.regionName + ": " + e.Message); }
                    prev = r;
                }
            }
            ArenaPlugin.Log.LogInfo(sb.ToString());
            MapApi.Say(string.Format("{0} sample runs of {1} written to the BepInEx log.", n, mode.gamemodeName));
        }
    }
}
