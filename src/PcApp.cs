using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace QuameNix
{
    // =============================================================
    // An app of the lobby computer. It sits on a copy of the game's
    // facility window (PcDesktop.Template) and draws into one page per
    // tab: labels, boxes and tick rows, laid out in fractions of the
    // page (0..1 both ways, y up). Rebuilt when Stale().
    // =============================================================
    public abstract class PcApp : MonoBehaviour
    {
        // Taken by PcDesktop off the game's own windows.
        /// <summary>The perk page's purchase window, shown while a run starts (RunStart).</summary>
        public static OS_Window FulfillmentWindow;
        /// <summary>The training console's tick box, copied into every tick row.</summary>
        public static Toggle ToggleAsset;
        /// <summary>The facility window's card, copied as the frame of every row.</summary>
        public static GameObject CardAsset;

        protected static readonly Color Gold = new Color(1f, 0.78f, 0.25f);
        protected static readonly Color Dark = new Color(0.1f, 0.09f, 0.08f, 0.95f);

        /// <summary>One tab's page.</summary>
        public class Page
        {
            public readonly string name;
            /// <summary>The page of the list shown, from 0; Paging keeps it in range.</summary>
            public int page;
            /// <summary>How many pages the list has (Paging).</summary>
            public int count = 1;
            /// <summary>The whole page: the drawing area above, the paging strip below.</summary>
            public GameObject root;
            public RectTransform area, strip;

            public Page(string name) { this.name = name; }
        }

        protected Page[] pages;
        /// <summary>Top right of the window; each app writes its own count there.</summary>
        protected TMP_Text counter;
        /// <summary>The game the desktop file names ("game:NAME", PcDesktop.File); "range" if none.</summary>
        protected string game = "range";

        protected abstract string[] TabNames();
        /// <summary>Whether what the app shows has changed; checked every frame.</summary>
        protected virtual bool Stale() => false;
        /// <summary>Draws every page again.</summary>
        protected abstract void Rebuild();

        // The page area of the window, and the part of it under the title bar and tabs.
        const float BodyLeft = 0.03f, BodyRight = 0.97f, BodyBottom = 0.04f, BodyTop = 0.84f;
        const float TabTop = 0.92f;
        // The bottom of a page is its paging strip.
        const float StripTop = 0.09f;

        TMP_Text font;
        Transform body;
        RectTransform tipBox;
        Hover tipFor;
        /// <summary>The tabs' buttons, named "Tab_" and the tab's name; own ones if the window had too few.</summary>
        Button[] tabs;
        bool own;
        int shown;

        void Start()
        {
            // The window's own text is the model for every label.
            font = GetComponentsInChildren<TMP_Text>(true).FirstOrDefault();
            game = ReadGame() ?? game;

            // A solid panel over the facility's own content holds the pages.
            body = Rect(transform, "IxtelorPages", BodyLeft, BodyBottom, BodyRight, BodyTop);
            // It takes the clicks too, so nothing of the old window under it can be pressed.
            Paint(body.gameObject, Dark, true);
            var names = TabNames();
            pages = new Page[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                var p = pages[i] = new Page(names[i]);
                var root = Rect(body, "Page_" + names[i], 0.02f, 0.02f, 0.98f, 0.98f);
                p.root = root.gameObject;
                p.area = Rect(root, "Area", 0, StripTop, 1, 1);
                p.strip = Rect(root, "Paging", 0, 0, 1, StripTop);
            }
            Tabs(names);
            counter = Text(transform, "", BodyRight - 0.3f, BodyTop + 0.01f, BodyRight, TabTop, TextAlignmentOptions.Right);
            counter.name = "Counter";
            Show(0);
            Redraw();
        }

        void Update()
        {
            if (pages != null && Stale()) Redraw();
        }

        void Redraw()
        {
            // A failing app still leaves its window and tabs working.
            try { Rebuild(); }
            catch (Exception e) { ArenaPlugin.Log.LogWarning($"{GetType().Name}: {e}"); }
        }

        /// <summary>
        /// The tabs are the buttons of the window's own tab group while it has enough of them;
        /// otherwise buttons of our own along the top of the body.
        /// </summary>
        void Tabs(string[] names)
        {
            var group = GetComponentInChildren<UI_TabGroup>(true);
            var have = group != null ? group.GetComponentsInChildren<Button>(true) : new Button[0];
            if (have.Length >= names.Length)
            {
                tabs = have.Take(names.Length).ToArray();
                for (int i = 0; i < have.Length; i++) have[i].gameObject.SetActive(i < names.Length);
                for (int i = 0; i < names.Length; i++)
                {
                    var label = (Component)tabs[i].GetComponentInChildren<TMP_Text>(true)
                        ?? tabs[i].GetComponentInChildren<Text>(true);
                    if (label is TMP_Text t) t.text = names[i];
                    else if (label is Text u) u.text = names[i];
                    var r = tabs[i].transform as RectTransform;
                    // Width is 7 px per character plus 16, as the store's tab (Upgrades).
                    if (r != null) r.sizeDelta = new Vector2(names[i].Length * 7f + 16f, r.sizeDelta.y);
                    int at = i;
                    tabs[i].onClick.AddListener(() => Show(at));
                    tabs[i].name = "Tab_" + names[i];
                }
                return;
            }
            if (group != null) group.gameObject.SetActive(false);
            own = true;
            tabs = new Button[names.Length];
            // Own tabs share the left two thirds of the strip above the body.
            float w = (BodyRight - BodyLeft) * 0.66f / Mathf.Max(1, names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                int at = i;
                float x = BodyLeft + i * w;
                var img = Panel(transform, "Tab_" + names[i], x, BodyTop + 0.01f, x + w - 0.01f, TabTop, Dark,
                    () => Show(at), names[i]);
                tabs[i] = img.GetComponent<Button>();
            }
        }

        /// <summary>Shows tab i's page and hides the others.</summary>
        void Show(int i)
        {
            shown = Mathf.Clamp(i, 0, pages.Length - 1);
            for (int j = 0; j < pages.Length; j++) pages[j].root.SetActive(j == shown);
            // Own tabs light up when theirs is shown; the game's keep their own look.
            if (own)
                for (int j = 0; j < tabs.Length; j++) tabs[j].GetComponent<Image>().color = j == shown ? Gold : Dark;
        }

        // --- drawing -----------------------------------------------------

        /// <summary>Empties a page; the page number stays.</summary>
        protected void Clear(Page p)
        {
            foreach (var t in new[] { p.area, p.strip })
                for (int i = t.childCount - 1; i >= 0; i--)
                {
                    // Switched off at once, destroyed at the end of the frame: a row may be
                    // cleared from its own click.
                    var g = t.GetChild(i).gameObject;
                    g.SetActive(false);
                    Destroy(g);
                }
        }

        /// <summary>
        /// Splits count items into pages of perPage, keeps p.page in range and, with more than one
        /// page, draws the arrows and "page/pages" in the strip under the page.
        /// </summary>
        protected void Paging(Page p, int count, int perPage)
        {
            p.count = perPage > 0 ? Mathf.Max(1, (count + perPage - 1) / perPage) : 1;
            p.page = Mathf.Clamp(p.page, 0, p.count - 1);
            if (p.count < 2) return;
            Panel(p.strip, "Prev", 0.3f, 0.1f, 0.4f, 0.9f, Dark, p.page > 0 ? () => Turn(p, -1) : (Action)null, "<");
            Text(p.strip, $"{p.page + 1}/{p.count}", 0.4f, 0, 0.6f, 1, TextAlignmentOptions.Center);
            Panel(p.strip, "Next", 0.6f, 0.1f, 0.7f, 0.9f, Dark, p.page < p.count - 1 ? () => Turn(p, 1) : (Action)null, ">");
        }

        void Turn(Page p, int d)
        {
            p.page = Mathf.Clamp(p.page + d, 0, p.count - 1);
            Redraw();
        }

        /// <summary>A line of text across the page between y0 and y1 (and x0..x1).</summary>
        protected TMP_Text Label(Page p, string text, float y0, float y1,
            TextAlignmentOptions align = TextAlignmentOptions.Center, float x0 = 0f, float x1 = 1f)
        {
            return Text(p.area, text, x0, y0, x1, y1, align);
        }

        /// <summary>A box of colour; with onClick a button, with text a labelled one.</summary>
        protected Image Box(Page p, float x0, float y0, float x1, float y1, Color color,
            Action onClick, string text = null)
        {
            return Panel(p.area, text ?? "Box", x0, y0, x1, y1, color, onClick, text);
        }

        /// <summary>
        /// A row of a list: a card with a tick box, an icon and a title. Clicking the row or its box
        /// calls onClick (blocked rows too, so the app can say why); blocked rows are dimmed.
        /// Hovering shows tip.
        /// </summary>
        protected GameObject TickRow(Page p, float x0, float y0, float x1, float y1, string title, Sprite icon,
            bool ticked, bool blocked, string tip, Action onClick)
        {
            var row = Card(p.area, x0, y0, x1, y1);
            row.name = "Row_" + title;
            var click = row.AddComponent<Button>();
            click.onClick.AddListener(() => onClick?.Invoke());
            if (blocked) (row.GetComponent<CanvasGroup>() ?? row.AddComponent<CanvasGroup>()).alpha = 0.45f;

            const float box = 0.12f;
            if (ToggleAsset != null)
            {
                var go = Object.Instantiate(ToggleAsset.gameObject, row.transform, false);
                go.name = "Tick";
                go.layer = row.layer;
                go.SetActive(true);
                Fit(go.transform as RectTransform, 0.01f, 0.1f, box, 0.9f);
                var tg = go.GetComponent<Toggle>();
                tg.group = null;
                // A fresh event, so the copy shares no listeners with the asset; the state is set
                // before the listener is on.
                tg.onValueChanged = new Toggle.ToggleEvent();
                tg.isOn = ticked;
                tg.onValueChanged.AddListener(_ => onClick?.Invoke());
            }
            else Panel(row.transform, "Tick", 0.01f, 0.15f, box, 0.85f, ticked ? Gold : Dark, onClick, ticked ? "x" : "");

            float left = box + 0.02f;
            if (icon != null)
            {
                var img = Panel(row.transform, "Icon", left, 0.1f, left + 0.1f, 0.9f, Color.white, null);
                img.sprite = icon;
                left += 0.12f;
            }
            Text(row.transform, title, left, 0, 0.98f, 1, TextAlignmentOptions.Left);

            var hover = row.AddComponent<Hover>();
            hover.app = this;
            hover.tip = tip;
            hover.high = (y0 + y1) / 2 > 0.5f;
            return row;
        }

        // The row's frame: a copy of the facility card with its insides switched off, or a plain box.
        GameObject Card(Transform parent, float x0, float y0, float x1, float y1)
        {
            if (CardAsset == null) return Panel(parent, "Row", x0, y0, x1, y1, new Color(0.2f, 0.18f, 0.15f, 0.9f), null).gameObject;
            // Copied switched off, so the card's own behaviour never wakes; then stripped of it.
            bool was = CardAsset.activeSelf;
            CardAsset.SetActive(false);
            var go = Object.Instantiate(CardAsset, parent, false);
            CardAsset.SetActive(was);
            foreach (var c in go.GetComponentsInChildren<App_Facility_Card>(true)) Object.DestroyImmediate(c);
            foreach (var b in go.GetComponentsInChildren<Button>(true)) Object.DestroyImmediate(b);
            for (int i = 0; i < go.transform.childCount; i++) go.transform.GetChild(i).gameObject.SetActive(false);
            go.layer = parent.gameObject.layer;
            if (go.transform is RectTransform r) Fit(r, x0, y0, x1, y1);
            go.SetActive(true);
            return go;
        }

        // --- the tip -----------------------------------------------------

        /// <summary>
        /// Hovering a row shows its tip in the half of the body the row is not in.
        /// </summary>
        void ShowTip(Hover h)
        {
            if (string.IsNullOrEmpty(h.tip)) return;
            // Made again each time, so it lies over rows drawn since.
            if (tipBox != null) Destroy(tipBox.gameObject);
            tipBox = (RectTransform)Panel(body, "Tip", 0.03f, h.high ? 0.03f : 0.57f, 0.97f, h.high ? 0.43f : 0.97f,
                new Color(0.05f, 0.05f, 0.05f, 0.97f), null).transform;
            Text(tipBox, h.tip, 0.03f, 0.05f, 0.97f, 0.95f, TextAlignmentOptions.Left);
            tipFor = h;
        }

        void HideTip(Hover h)
        {
            if (tipFor != h || tipBox == null) return;
            Destroy(tipBox.gameObject);
            tipFor = null;
        }

        class Hover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            internal PcApp app;
            internal string tip;
            internal bool high;

            public void OnPointerEnter(PointerEventData e) => app?.ShowTip(this);
            public void OnPointerExit(PointerEventData e) => app?.HideTip(this);
            // A row cleared under the pointer takes its tip with it.
            void OnDisable() => app?.HideTip(this);
        }

        // --- parts -------------------------------------------------------

        static void Fit(RectTransform r, float x0, float y0, float x1, float y1)
        {
            if (r == null) return;
            r.anchorMin = new Vector2(x0, y0);
            r.anchorMax = new Vector2(x1, y1);
            r.offsetMin = r.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// A rectangle in fractions of its parent. It takes the parent's layer, which the screen's
        /// camera draws.
        /// </summary>
        static RectTransform Rect(Transform parent, string name, float x0, float y0, float x1, float y1)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            var r = (RectTransform)go.transform;
            r.SetParent(parent, false);
            Fit(r, x0, y0, x1, y1);
            return r;
        }

        static Image Paint(GameObject go, Color color, bool hits)
        {
            var img = go.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = hits;
            return img;
        }

        Image Panel(Transform parent, string name, float x0, float y0, float x1, float y1, Color color,
            Action onClick, string text = null)
        {
            var r = Rect(parent, name, x0, y0, x1, y1);
            var img = Paint(r.gameObject, color, onClick != null);
            if (onClick != null) r.gameObject.AddComponent<Button>().onClick.AddListener(() => onClick());
            if (!string.IsNullOrEmpty(text))
            {
                var t = Text(r, text, 0, 0, 1, 1, TextAlignmentOptions.Center);
                // Dark text on a light box.
                t.color = color.r * 0.3f + color.g * 0.59f + color.b * 0.11f > 0.5f ? Color.black : Color.white;
            }
            return img;
        }

        TMP_Text Text(Transform parent, string text, float x0, float y0, float x1, float y1, TextAlignmentOptions align)
        {
            var r = Rect(parent, "Text", x0, y0, x1, y1);
            var t = r.gameObject.AddComponent<TextMeshProUGUI>();
            if (font != null)
            {
                t.font = font.font;
                t.fontSharedMaterial = font.fontSharedMaterial;
            }
            // The window's text size, kept to what fits a row.
            t.fontSize = font != null ? Mathf.Clamp(font.fontSize, 10f, 16f) : 14f;
            t.color = Color.white;
            t.alignment = align;
            t.enableWordWrapping = true;
            t.overflowMode = TextOverflowModes.Ellipsis;
            t.raycastTarget = false;
            t.text = text;
            return t;
        }

        /// <summary>
        /// The game of the desktop file this window was opened from: the file on this computer's
        /// desk whose window the window is a copy of (PcDesktop.File, data "game:NAME").
        /// </summary>
        string ReadGame()
        {
            var os = GetComponentInParent<OS_Manager>(true) ?? OS_Manager.activeComputer;
            var files = os?.worldInterface?.desktopData?.GetFiles();
            string mine = name.Replace("(Clone)", "").Trim();
            var file = files?.FirstOrDefault(f => f?.windowAsset != null && f.windowAsset.name == mine
                && f.data != null && f.data.StartsWith("game:"));
            return file?.data.Substring(5);
        }
    }
}
