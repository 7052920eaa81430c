/*
 * Shows a temporary yellow two-line banner styled after the game's highscore header, and hooks
 * item pickup. Register patches Inventory.AddItemToHand with a prefix that passes the item to
 * Campaign.Touched. Show copies the header's layout and font onto a new object under the same
 * parent, replacing any banner still on screen, and attaches this component. Update then drives
 * the banner on unscaled time, so it keeps animating while the game is paused, until it destroys
 * itself.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace QuameNix
{
    /// <summary>Copies the game's highscore header for an item: yellow, big, pop, shake.</summary>
    internal class ItemBanner : MonoBehaviour
    {
        private const float LastsFor = 3.5f, FadeFor = 0.5f, PunchFrom = 1.8f, PunchFor = 0.2f, Shake = 7f;
        private const float LineSize = 95f, BoldSize = 170f;

        private static readonly Color Yellow = new Color(1f, 0.87f, 0.15f);
        private static ItemBanner current;

        private TextMeshProUGUI text;
        private float age;

        /// <summary>Prefix on AddItemToHand: the player just took the item.</summary>
        public static void Register()
        {
            new Harmony("modder.quamenix.banner").Patch(
                AccessTools.Method(typeof(Inventory), "AddItemToHand", new[] { typeof(Item), typeof(ENT_Player.Hand) }),
                prefix: new HarmonyMethod(typeof(ItemBanner), nameof(HandPrefix)));
        }

        private static void HandPrefix(Item i)
        {
            // Exceptions are logged and swallowed so the pickup goes ahead anyway; the prefix
            // returns void, so the original method always runs.
            try { Campaign.Touched(i); }
            catch (System.Exception e) { ArenaPlugin.Log.LogWarning("Item banner: " + e.Message); }
        }

        public static void Show(string bold, string rest)
        {
            var header = CL_UIManager.instance?.highscoreHeader;
            var template = header != null ? header.GetComponent<TMP_Text>() : null;
            if (template == null) { ArenaPlugin.Log.LogWarning("Item banner: no header to copy"); return; }
            // Only one banner exists at a time: a newer one removes the older immediately.
            if (current != null) Destroy(current.gameObject);

            var go = new GameObject("arena_item_banner", typeof(RectTransform));
            go.transform.SetParent(header.transform.parent, false);
            var from = (RectTransform)header.transform;
            var to = (RectTransform)go.transform;
            to.anchorMin = from.anchorMin;
            to.anchorMax = from.anchorMax;
            to.pivot = from.pivot;
            to.anchoredPosition = from.anchoredPosition;
            to.sizeDelta = from.sizeDelta;

            current = go.AddComponent<ItemBanner>();
            var t = current.text = go.AddComponent<TextMeshProUGUI>();
            t.font = template.font;
            t.fontSharedMaterial = template.fontSharedMaterial;
            t.fontSize = LineSize;
            t.color = Yellow;
            t.alignment = TextAlignmentOptions.Center;
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Overflow;
            t.raycastTarget = false;
            t.text = $"<size={BoldSize}><b>{bold}</b></size>\n{rest}";
        }

        private void Update()
        {
            age += Time.unscaledDeltaTime;
            if (age >= LastsFor) { Destroy(gameObject); return; }

            // Scale falls from 1.8 to 1 over the first 0.2 s and Lerp clamps, so it then stays 1;
            // at age 0.1 it is 1.4.
            transform.localScale = Vector3.one * Mathf.Lerp(PunchFrom, 1, age / PunchFor);
            // Alpha stays 1 until the last 0.5 s: at age 3.25 it is (3.5 - 3.25) / 0.5 = 0.5.
            text.alpha = Mathf.Clamp01((LastsFor - age) / FadeFor);
            ShakeBold();
        }

        /// <summary>Jitters each bold character by a random offset; UpdateVertexData pushes the
        /// moved vertices straight to the mesh, no full rebuild per frame.</summary>
        private void ShakeBold()
        {
            // Regenerating the mesh resets vertices to their rest positions, so each frame's
            // random offsets replace the last instead of piling up.
            text.ForceMeshUpdate();
            var info = text.textInfo;
            for (var i = 0; i < info.characterCount; i++)
            {
                var c = info.characterInfo[i];
                if (!c.isVisible || (c.style & FontStyles.Bold) == 0) continue;
                var offset = (Vector3)(Random.insideUnitCircle * Shake);
                var v = info.meshInfo[c.materialReferenceIndex].vertices;
                for (var j = 0; j < 4; j++) v[c.vertexIndex + j] += offset;
            }
            text.UpdateVertexData(TMP_VertexDataUpdateFlags.Vertices);
        }
    }
}
