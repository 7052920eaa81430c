/*
 * Builds a walkable stack of campaign levels from a fixed list of regions, taking only the levels
 * of the map database that those regions reference. Rows groups the level holders per region and
 * subregion. Build, run as a coroutine from Show, spawns one level per frame and aligns each
 * entrance to the previous level's exit, then puts a sign over it. Tick and Label use the recorded
 * bottoms to find which level the player stands in. The shared list, the Addressables handles and
 * the gallery root live until Clear, which also runs on map reset. Labels are cached in memory and
 * written back to a text file after each change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using WKMapLoader;

namespace QuameNix
{
    // Every campaign room, one above another, in one map - walk between them to see
    // the layout. The map database's own rooms only.  `gallery` / `roomlabel ...`
    internal static class Gallery
    {
        /// <summary>
        /// Region asset names, looked up in this order, which is also the order of the rows; a name
        /// missing from the database is logged and skipped.
        /// </summary>
        private static readonly string[] Regions =
        {
            "Region_Silos_Campaign", "Region_Silos_Saferoom",
            "Region_Pipeworks_Campaign", "Region_Pipeworks_Breakroom",
        };

        // only other regions get filtered
        private static readonly string[] OtherRegionLevels =
            { "M3_", "M4_", "M5_", "S3_" };

        // name, stacked above the one under it
        private static readonly List<(GameObject go, string id, Bounds b, GallerySign sign, float bottom, string tag)>
            shown = new List<(GameObject, string, Bounds, GallerySign, float, string)>();

        /// <summary>
        /// Only handles whose load succeeded are kept, so that Clear can release them.
        /// </summary>
        private static readonly List<AsyncOperationHandle<GameObject>> handles =
            new List<AsyncOperationHandle<GameObject>>();
        /// <summary>
        /// Index of the level Tick last announced; -1 means the next Tick announces whatever level
        /// the player is in.
        /// </summary>
        private static int lastIn = -1;

        /// <summary>
        /// Lives in the BepInEx config folder, one "id = label" line per level.
        /// </summary>
        private static string LabelFile => Path.Combine(Paths.ConfigPath, "arena_room_labels.txt");
        /// <summary>
        /// Null until the first Labels call, which fills it from the file.
        /// </summary>
        private static Dictionary<string, string> labels;
        /// <summary>
        /// Root of the current gallery; every level and sign is parented to it, and Build stops
        /// once it is destroyed.
        /// </summary>
        private static Transform origin;

        public static void Register()
        {
            MapApi.MapReset += Clear;
            MapApi.RegisterCommand("gallery", args =>
            {
                // Every call clears first, so "gallery clear" only has to report and return.
                Clear();
                if (args.Length > 0 && args[0] == "clear") { MapApi.Say("Gallery cleared."); return; }

                ENT_Player player = ENT_Player.playerObject;
                if (player == null) { MapApi.Say("gallery: no player."); return; }
                Camera cam = Camera.main;
                // Uses the horizontal look direction; looking straight down gives (0,0,0) after y
                // is zeroed, under the 0.01 threshold, so it falls back to Vector3.forward.
                Vector3 f = cam != null ? cam.transform.forward : player.transform.forward;
                f.y = 0f;
                f = f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward;
                // The first level's entrance is placed 2 m below the player.
                Show(player.transform.position + Vector3.down * 2f, Quaternion.LookRotation(f));
            });
            MapApi.RegisterCommand("roomlabel", Label);
            MapApi.RegisterCommand("roomlabels", _ => MapApi.Say(Labels().Count == 0 ? "No labels yet."
                : string.Join("\n", Labels().OrderBy(k => k.Key).Select(k => k.Key + ": " + k.Value))));
        }

        /// <summary>
        /// A row is one tag plus its levels: first the region's start and transition levels, then
        /// one row per subregion.
        /// </summary>
        private static List<(string tag, List<M_Level.LevelAssetHolder> levels)> Rows()
        {
            // Shared across every region, so a level id referenced more than once shows up only in
            // the first row that reaches it.
            HashSet<string> seen = new HashSet<string>();
            List<(string, List<M_Level.LevelAssetHolder>)> rows = new List<(string, List<M_Level.LevelAssetHolder>)>();
            List<M_Region> regions = CL_AssetManager.GetFullCombinedAssetDatabase().regionAssets;
            foreach (string rn in Regions)
            {
                M_Region r = regions.FirstOrDefault(x => x != null && x.name == rn);
                if (r == null) { ArenaPlugin.Log.LogWarning("Gallery: no region '" + rn + "'."); continue; }
                // Null lists and null transition entries count as empty.
                List<M_Level.LevelAssetHolder> starts = Nu((r.startLevelReferences
                        ?? new List<M_Level.LevelAssetHolder>())
                    .Concat((r.transitionLevels ?? new List<M_Region.TransitionLevels>())
                        .SelectMany(t => t?.levelReferences
                            ?? new List<M_Level.LevelAssetHolder>())));
                if (starts.Count > 0) rows.Add((r.regionName + ": start / transitions", starts));
                // Subregion levels go start, then each level group, then end levels.
                foreach (M_Region.SubregionGroup g in r.subregionGroups ?? new List<M_Region.SubregionGroup>())
                    foreach (M_Subregion s in g?.subregions ?? new List<M_Subregion>())
                    {
                        if (s == null) continue;
                        List<M_Level.LevelAssetHolder> lv = Nu((s.startLevelReferences
                                    ?? new List<M_Level.LevelAssetHolder>())
                                .Concat(s.levelGroups?
                                    .SelectMany(lg => lg.levelReferences
                                        ?? new List<M_Level.LevelAssetHolder>())
                                    ?? new List<M_Level.LevelAssetHolder>())
                                .Concat(s.endLevelReferences
                                    ?? new List<M_Level.LevelAssetHolder>()));
                        if (lv.Count > 0) rows.Add((r.regionName + ": " + s.subregionName, lv));
                    }

                // seen.Add is the last test, so ids dropped for being null, empty or carrying an
                // OtherRegionLevels prefix are never recorded as seen.
                List<M_Level.LevelAssetHolder> Nu(IEnumerable<M_Level.LevelAssetHolder> hs)
                    => hs.Where(h => h != null && !string.IsNullOrEmpty(h.id)
                        && !OtherRegionLevels.Any(p => h.id.StartsWith(p)) && seen.Add(h.id)).ToList();
            }
            return rows;
        }

        /// <summary>
        /// Any earlier gallery is destroyed before the new root is made and the build coroutine is
        /// started.
        /// </summary>
        internal static void Show(Vector3 at, Quaternion facing)
        {
            Clear();
            origin = new GameObject("arena_gallery").transform;
            origin.SetPositionAndRotation(at, facing);
            lastIn = -1;
            Lobby.Runner.StartCoroutine(Build(origin));
        }
        /// <summary>
        /// Length 75 is Small, 80 Medium, 96 Big: the first bound is inclusive, the second is not.
        /// </summary>
        private static string Size(float height) => height <= 75f ? "Small" : height < 96f ? "Medium" : "Big";

        /// <summary>
        /// Spawns the levels one per frame and chains each one onto the previous level's exit.
        /// </summary>
        internal static IEnumerator Build(Transform at)
        {
            List<(string tag, List<M_Level.LevelAssetHolder> levels)> rows = Rows();
            int n = rows.Sum(r => r.levels.Count);
            ArenaPlugin.Log.LogInfo($"Gallery: {rows.Count} subregions, {n} levels");
            MapApi.Say($"Gallery: loading {n} levels...");

            // The anchor the next entrance is matched to; it starts at the gallery root.
            Transform below = at;
            foreach ((string, List<M_Level.LevelAssetHolder>) row in rows)
            {
                (string name, List<M_Level.LevelAssetHolder> levels) = row;
                foreach (M_Level.LevelAssetHolder h in levels)
                {
                    GameObject lvl = Spawn(h);
                    // After the one-frame wait the root may have been destroyed by Clear; the
                    // fresh copy is then destroyed and the build stops.
                    yield return null;
                    if (at == null)
                    {
                        if (lvl != null) UnityEngine.Object.Destroy(lvl);
                        yield break;
                    }
                    if (lvl == null) continue;

                    M_Level meta = lvl.GetComponent<M_Level>();
                    Transform entrance = meta?.GetLevelEntrance();
                    if (entrance != null)
                    {
                        // Rotates first so the entrance ends up with the anchor's rotation. The
                        // position shift that follows reads the entrance position after that
                        // rotation, so the two steps can't swap.
                        lvl.transform.rotation = below.rotation * Quaternion.Inverse(entrance.rotation)
                            * lvl.transform.rotation;
                        lvl.transform.position += below.position - entrance.position;
                    }
                    else lvl.transform.position = below.position;
                    // Keeps the world pose so that destroying the root removes every level.
                    lvl.transform.SetParent(at, true);
                    lvl.SetActive(true);

                    Bounds bd = LevelTools.MeshBounds(lvl);
                    // The row tag always has ": " after the region name, so this keeps the
                    // subregion part, e.g. "start / transitions".
                    string r = name.Substring(name.IndexOf(':') + 2);
                    string body = $"{h.id}\n{Size(h.length)} - {h.length:0} m\n{r}";
                    // The sign floats 5 m above the entrance, or above the bounds' bottom, centred
                    // over the level.
                    Vector3 foot = entrance != null ? entrance.position : bd.min;
                    GallerySign sign = GallerySign.Make(body, new Vector3(bd.center.x, foot.y + 5f, bd.center.z),
                        3f, Color.white, Labels().TryGetValue(h.id, out string note) ? note : null);
                    sign.transform.SetParent(at, true);
                    // Stores the foot height for InLevel, plus the title Tick shows.
                    shown.Add((lvl, h.id, bd, sign, foot.y, h.id + " - " + Size(h.length) + " (" + r + ")"));
                    // With no exit, the next level is placed on the same anchor as this one.
                    if (meta?.GetLevelExit() != null) below = meta.GetLevelExit();
                }
            }
            LevelTools.GrowMapBounds(shown.Select(s => s.go));
            MapApi.Say($"Gallery: {shown.Count} levels, one on another. Fly up with 'noclip'; label the one you're in "
                + "with 'roomlabel small|large|mini|boss|none'.");
        }

        /// <summary>
        /// Levels are stacked upward in list order, so scanning from the end finds the highest
        /// level whose bottom is at most 1 m above the player. With bottoms 0, 40 and 80, y = 45
        /// gives index 1. Being below every bottom gives 0, and an empty list gives -1.
        /// </summary>
        private static int InLevel(Vector3 me)
        {
            for (int i = shown.Count - 1; i >= 0; i--)
                if (shown[i].go != null && me.y >= shown[i].bottom - 1f) return i;
            return shown.Count > 0 ? 0 : -1;
        }

        /// <summary>
        /// Shows a title only when the player moves into a different level.
        /// </summary>
        public static void Tick()
        {
            ENT_Player player = ENT_Player.playerObject;
            if (player == null || shown.Count == 0) return;
            int i = InLevel(player.transform.position);
            if (i == lastIn || i < 0) return;
            lastIn = i;
            string note = Labels().TryGetValue(shown[i].id, out string s) ? s : null;
            MapApi.ShowTitle(shown[i].tag + (note != null ? " - " + note : ""));
        }

        // the level's prefab, from GetLevel or else loaded through Addressables;
        // copied under an inactive holder, stripped and returned disabled
        private static GameObject Spawn(M_Level.LevelAssetHolder h)
        {
            try
            {
                // Tries the holder's own level first, then a blocking Addressables load.
                GameObject src = h.GetLevel()?.gameObject;
                if (src == null && h.levelAssetReference != null)
                {
                    AsyncOperationHandle<GameObject> op = Addressables.LoadAssetAsync<GameObject>(
                        h.levelAssetReference.RuntimeKey);
                    src = op.WaitForCompletion();
                    if (op.Status == AsyncOperationStatus.Succeeded) handles.Add(op);
                }
                if (src == null) { ArenaPlugin.Log.LogWarning($"Gallery: can't load '{h.id}'."); return null; }
                // Copying under an inactive holder keeps the copy inactive in the hierarchy while
                // LevelTools.Strip runs on it.
                GameObject hold = new GameObject("gallery_hold");
                hold.SetActive(false);
                GameObject go = UnityEngine.Object.Instantiate(src, Vector3.zero, Quaternion.identity, hold.transform);
                go.name = "gallery_" + h.id;
                LevelTools.Strip(go, false);
                // It is detached and marked inactive itself, so destroying the holder doesn't take
                // it along and it stays off until Build enables it.
                go.transform.SetParent(null, true);
                go.SetActive(false);
                UnityEngine.Object.Destroy(hold);
                return go;
            }
            catch (Exception e) { ArenaPlugin.Log.LogError($"Gallery: '{h.id}': {e}"); return null; }
        }

        /// <summary>
        /// Sets or removes the label of the level the player is in. "roomlabel boss final room"
        /// stores "Region boss - final room".
        /// </summary>
        private static void Label(string[] args)
        {
            ENT_Player player = ENT_Player.playerObject;
            if (player == null) return;
            if (args.Length == 0) { MapApi.Say("roomlabel <small|large|mini|boss|none> [note]"); return; }
            Vector3 me = player.transform.position;
            // While a gallery is shown, InLevel never returns -1, so a gallery level is always
            // chosen; otherwise the closest loaded level is used.
            int i = InLevel(me);
            string id;
            GallerySign sign = null;
            if (i >= 0) { id = shown[i].id; sign = shown[i].sign; }
            else
            {
                // no gallery: the nearby level
                M_Level near = null;
                // A failing lookup counts as no level.
                try { near = WorldLoader.GetClosestLevelToPosition(me)?.GetLevel(); } catch { }
                // The id is the level's levelName, or its object name without "(Clone)".
                id = near == null ? null
                    : !string.IsNullOrEmpty(near.levelName) ? near.levelName
                    : near.gameObject.name.Replace("(Clone)", "").Trim();
                if (string.IsNullOrEmpty(id)) { MapApi.Say("roomlabel: no level here."); return; }
            }
            string kind = args[0].ToLowerInvariant();
            Dictionary<string, string> all = Labels();
            if (kind == "none" || kind == "clear") all.Remove(id);
            else
            {
                // Unknown kinds are stored as typed, keeping their original case.
                string tag = kind == "boss" ? "Region boss" : kind == "mini" ? "Mini-boss"
                    : kind == "small" ? "Small (1 wave)" : kind == "big" || kind == "large" ? "Large" : args[0];
                all[id] = tag + (args.Length > 1 ? " - " + string.Join(" ", args.Skip(1)) : "");
            }
            // Labels() has already filled the cache above, so Save has a dictionary to write.
            Save();
            string note = all.TryGetValue(id, out string t) ? t : null;
            // Only a gallery level has a sign to update.
            sign?.SetLabel(note);
            MapApi.Say(id + ": " + (note ?? "no label"));
        }

        /// <summary>
        /// Loads once and returns the cache from then on. Lines with no '=' or a leading '=' are
        /// ignored, and a later duplicate id wins. A read failure leaves an empty cache that is not
        /// retried.
        /// </summary>
        private static Dictionary<string, string> Labels()
        {
            if (labels != null) return labels;
            labels = new Dictionary<string, string>();
            try
            {
                if (File.Exists(LabelFile))
                    foreach (string line in File.ReadAllLines(LabelFile))
                    {
                        int eq = line.IndexOf('=');
                        if (eq > 0) labels[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
            }
            catch (Exception e) { ArenaPlugin.Log.LogWarning("Gallery: reading labels: " + e.Message); }
            return labels;
        }
        /// <summary>
        /// Written sorted by id; Labels trims the spaces around '=' when reading it back.
        /// </summary>
        private static void Save()
        {
            try
            {
                File.WriteAllLines(LabelFile, labels.OrderBy(k => k.Key).Select(k => k.Key + " = " + k.Value));
            }
            catch (Exception e) { ArenaPlugin.Log.LogWarning("Gallery: saving labels: " + e.Message); }
        }

        /// <summary>
        /// Destroying the root removes every level and sign parented under it, then each loaded
        /// Addressables handle still valid is released.
        /// </summary>
        private static void Clear()
        {
            if (origin != null) UnityEngine.Object.Destroy(origin.gameObject);
            origin = null;
            shown.Clear();
            foreach (AsyncOperationHandle<GameObject> hd in handles)
                if (hd.IsValid()) Addressables.Release(hd);
            handles.Clear();
        }
    }

    // a sign that always turns toward the camera and can be relabeled - for the gallery;
    // the font is the first one a loaded TMP text uses
    public class GallerySign : MonoBehaviour
    {
        /// <summary>
        /// A sign shows a fixed body; SetLabel appends an optional coloured label line.
        /// </summary>
        private TMPro.TextMeshPro text;
        private string body;
        /// <summary>
        /// Shared by every sign and looked up only while still null.
        /// </summary>
        private static TMPro.TMP_FontAsset font;

        public static GallerySign Make(string body, Vector3 at, float size, Color color, string label)
        {
            GameObject go = new GameObject("gallery_sign");
            go.transform.position = at;
            GallerySign gs = go.AddComponent<GallerySign>();
            gs.body = body;
            gs.text = go.AddComponent<TMPro.TextMeshPro>();
            if (font == null)
                font = UnityEngine.Object.FindObjectsByType<TMPro.TMP_Text>(FindObjectsSortMode.None)
                    .Where(t => t != null && t.font != null).Select(t => t.font).FirstOrDefault();
            if (font != null) gs.text.font = font;  // else TMP's default
            // Size 3 gives font size 30 in a 36 by 12 rect.
            gs.text.fontSize = size * 10f;
            gs.text.alignment = TMPro.TextAlignmentOptions.Center;
            gs.text.color = color;
            gs.text.enableWordWrapping = false;
            gs.text.rectTransform.sizeDelta = new Vector2(size * 12f, size * 4f);
            gs.SetLabel(label);
            return gs;
        }

        public void SetLabel(string label)
        {
            // The label is appended in TMP rich-text colour tags; null shows the body alone.
            text.text = body + (label != null ? "\n<color=#ffcc33>" + label + "</color>" : "");
        }

        /// <summary>
        /// Turns the sign so its forward runs from the camera to the sign, after this frame's
        /// camera movement.
        /// </summary>
        private void LateUpdate()
        {
            Camera cam = Camera.main;
            if (cam != null) transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position, Vector3.up);
        }
    }
}
