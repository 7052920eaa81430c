using System.Collections;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace QuameNix;

/// A label above a game piece, drawn like the dock timers: no background, in gold.
/// Shown and hidden on distance, and facing the camera.
public class NearSign : MonoBehaviour
{
    public string text = "";
    public float range = 4f, above = 0.5f;

    TextMeshPro? label;

    IEnumerator Start()
    {
        TMP_FontAsset? font = null;
        // Up to 100 tries 0.2 s apart; if none is found the label keeps TextMeshPro's default
        // font.
        for (int i = 0; i < 100 && font == null; i++)   // ~20 s
        {
            font = FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
                .Where(t => t != null && t.font != null && t.isActiveAndEnabled).Select(t => t.font).FirstOrDefault();
            if (font == null) yield return new WaitForSeconds(0.2f);
        }

        var renderers = GetComponentsInChildren<Renderer>().Where(x => x.enabled).ToList();
        // Starts from the first renderer's bounds rather than an empty Bounds, which would drag
        // the box toward the origin.
        var b = renderers.Count > 0 ? renderers[0].bounds : new Bounds(transform.position, Vector3.one);
        foreach (var r in renderers) b.Encapsulate(r.bounds);

        var go = new GameObject("near_sign_" + text);
        go.transform.SetParent(transform, worldPositionStays: true);
        // Centred over the piece's combined bounds and set "above" units over its highest point.
        go.transform.position = new Vector3(b.center.x, b.max.y + above, b.center.z);
        label = go.AddComponent<TextMeshPro>();
        if (font != null) label.font = font;
        label.text = text;
        label.fontSize = 4;
        label.alignment = TextAlignmentOptions.Center;
        label.color = new Color(1f, 0.85f, 0.4f);    // normalSignGold
        label.rectTransform.sizeDelta = new Vector2(4f, 1f);
        // Hidden until Update finds the player within range.
        label.enabled = false;
    }

    void Update()
    {
        // Stays null until Start's font search ends, so nothing is shown for the first moments.
        if (label == null) return;
        var cam = Camera.main;
        var p = ENT_Player.playerObject;
        bool near = p != null && Vector3.Distance(p.transform.position, transform.position) < range;
        // Only assigned on change, so the renderer isn't toggled every frame.
        if (label.enabled != near) label.enabled = near;
        if (near && cam != null)
            // billboard: the dock timers face straight up their local +Z, so a quad with the label's +Z
            // along the ray reads upright from wherever the player stands
            label.transform.rotation = Quaternion.LookRotation(label.transform.position - cam.transform.position, Vector3.up);
    }
}
