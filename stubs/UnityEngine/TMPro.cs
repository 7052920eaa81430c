// Stand-in for the Unity engine: TextMeshPro (TMP_Text, TextMeshPro, TextMeshProUGUI, TMP_FontAsset, text info) as plain data; textInfo is built from the text.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
    public enum FontWeight { Thin = 100, ExtraLight = 200, Light = 300, Regular = 400, Medium = 500, SemiBold = 600, Bold = 700, Heavy = 800, Black = 900 }
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, Converted = 65535
    }
    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32 }
    public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024, Baseline = 2048, Geometry = 4096, Capline = 8192 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    [Flags] public enum TMP_VertexDataUpdateFlags { None = 0, Vertices = 1, Uv0 = 2, Uv2 = 4, Uv4 = 8, Colors32 = 16, All = 255 }
    public enum TextRenderFlags { DontRender, Render = 255 }

    public class TMP_Asset : ScriptableObject { public Material material; public int hashCode => GetInstanceID(); }
    public class TMP_FontAsset : TMP_Asset
    {
        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();
        public FaceInfo faceInfo { get; set; }
        public Texture2D atlasTexture { get; set; }
        /// <summary>
        /// Always true in this stub, whereas TextMeshPro checks the font's character table.
        /// </summary>
        public bool HasCharacter(char character) => true;
        public bool HasCharacters(string text) => true;
        public static TMP_FontAsset CreateFontAsset(Font font) => new TMP_FontAsset { name = font != null ? font.name : "Font", material = new Material(Shader.Find("TextMeshPro/Distance Field")) };
    }
    public struct FaceInfo { public string familyName { get; set; } public float pointSize { get; set; } public float lineHeight { get; set; } }
    public class TMP_SpriteAsset : TMP_Asset { }
    public class TMP_StyleSheet : ScriptableObject { }
    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
        public static List<TMP_FontAsset> fallbackFontAssets { get; set; } = new List<TMP_FontAsset>();
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public int stringLength;
        public bool isVisible;
        public FontStyles style;
        public int materialReferenceIndex;
        public int vertexIndex;
        public int lineNumber;
        public float pointSize;
        public Color32 color;
        public Vector3 bottomLeft, topLeft, topRight, bottomRight;
        public float origin, xAdvance, ascender, descender, baseLine, scale;
        public TMP_FontAsset fontAsset;
    }
    public struct TMP_MeshInfo
    {
        public Mesh mesh;
        public int vertexCount;
        public Vector3[] vertices;
        public Vector3[] normals;
        public Vector4[] tangents;
        public Vector2[] uvs0;
        public Vector2[] uvs2;
        public Color32[] colors32;
        public int[] triangles;
        public Material material;
    }
    public struct TMP_LineInfo { public int characterCount; public int visibleCharacterCount; public int firstCharacterIndex; public int lastCharacterIndex; public float width; public float lineHeight; }
    public struct TMP_WordInfo { public int firstCharacterIndex; public int lastCharacterIndex; public int characterCount; }

    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount;
        public int spriteCount;
        public int spaceCount;
        public int wordCount;
        public int linkCount;
        public int lineCount;
        public int pageCount;
        public int materialCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];
        public TMP_WordInfo[] wordInfo = new TMP_WordInfo[0];
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[1];
        public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[1];
        public TMP_TextInfo() { }
        public TMP_TextInfo(TMP_Text textComponent) { this.textComponent = textComponent; }
        public void Clear() { characterCount = 0; spaceCount = 0; wordCount = 0; lineCount = 0; }
        public TMP_MeshInfo[] CopyMeshInfoVertexData() => (TMP_MeshInfo[])meshInfo.Clone();
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        protected string m_text = "";
        TMP_TextInfo m_TextInfo;
        public virtual string text { get => m_text; set { m_text = value ?? ""; havePropertiesChanged = true; } }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public Material[] fontSharedMaterials { get; set; } = new Material[0];
        public Material fontMaterial { get => fontSharedMaterial ?? (fontSharedMaterial = new Material(Shader.Find("TextMeshPro/Distance Field"))); set => fontSharedMaterial = value; }
        public Material[] fontMaterials { get; set; } = new Material[0];
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public FontWeight fontWeight { get; set; } = FontWeight.Regular;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public HorizontalAlignmentOptions horizontalAlignment { get; set; } = HorizontalAlignmentOptions.Left;
        public VerticalAlignmentOptions verticalAlignment { get; set; } = VerticalAlignmentOptions.Top;
        public bool enableWordWrapping { get => textWrappingMode != TextWrappingModes.NoWrap; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public bool isRightToLeftText { get; set; }
        public bool enableKerning { get; set; } = true;
        public bool extraPadding { get; set; }
        public bool isOrthographic { get; set; }
        public bool isOverlay { get; set; }
        public bool parseCtrlCharacters { get; set; } = true;
        public bool autoSizeTextContainer { get; set; }
        public bool havePropertiesChanged { get; set; }
        public float characterSpacing { get; set; }
        public float wordSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float paragraphSpacing { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public Color32 faceColor { get; set; } = new Color32(255, 255, 255, 255);
        public bool enableVertexGradient { get; set; }
        public bool overrideColorTags { get; set; }
        public Vector4 margin { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public int maxVisibleWords { get; set; } = 99999;
        public int maxVisibleLines { get; set; } = 99999;
        public int firstVisibleCharacter { get; set; }
        public int pageToDisplay { get; set; } = 1;
        public TextRenderFlags renderMode { get; set; } = TextRenderFlags.Render;
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public TMP_TextInfo textInfo { get { if (m_TextInfo == null) ForceMeshUpdate(); return m_TextInfo; } }
        public Mesh mesh { get; } = new Mesh();
        /// <summary>
        /// Fixed false here, whatever the text length or overflow mode.
        /// </summary>
        public bool isTextOverflowing => false;
        public int firstOverflowCharacterIndex => -1;
        /// <summary>
        /// A rough estimate, unlike TextMeshPro, which measures real glyphs. Width is half the font
        /// size per character left after tags are stripped, and height is 1.2 times the font size
        /// per line.
        /// </summary>
        public virtual float preferredWidth => Plain(m_text).Length * fontSize * 0.5f;
        public virtual float preferredHeight => fontSize * 1.2f * (1 + Count(m_text, '\n'));
        public float renderedWidth => preferredWidth;
        public float renderedHeight => preferredHeight;
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(preferredWidth, preferredHeight, 0));
        public Bounds textBounds => bounds;
        public Renderer renderer => GetComponent<Renderer>();
        static int Count(string s, char c) { int n = 0; foreach (var ch in s ?? "") if (ch == c) n++; return n; }

        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
        public void SetText(string sourceText, float arg0) => text = Format(sourceText, arg0);
        public void SetText(string sourceText, float arg0, float arg1) => text = Format(sourceText, arg0, arg1);
        public void SetText(string sourceText, float arg0, float arg1, float arg2) => text = Format(sourceText, arg0, arg1, arg2);
        public void SetText(StringBuilder sourceText) => text = sourceText?.ToString();
        static string Format(string s, params float[] a) => System.Text.RegularExpressions.Regex.Replace(s, @"\{(\d+)(?::([^}]*))?\}", m =>
        {
            int i = int.Parse(m.Groups[1].Value); if (i >= a.Length) return m.Value;
            string f = m.Groups[2].Success ? m.Groups[2].Value : "0.##";
            if (f.Length > 0 && char.IsDigit(f[0]) && f.TrimStart('0', '1', '2', '3', '4', '5', '6', '7', '8', '9').Length == 0) f = "F" + f;
            return a[i].ToString(f, System.Globalization.CultureInfo.InvariantCulture);
        });
        public string GetParsedText() => Plain(m_text);
        static string Plain(string s)
        {
            var sb = new StringBuilder(); bool tag = false;
            foreach (var ch in s ?? "") { if (ch == '<') tag = true; else if (ch == '>' && tag) tag = false; else if (!tag) sb.Append(ch); }
            return sb.ToString();
        }
        public Vector2 GetPreferredValues() => new Vector2(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(string text) => new Vector2(Plain(text).Length * fontSize * 0.5f, fontSize * 1.2f);
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues();
        public Vector2 GetPreferredValues(string text, float width, float height) => GetPreferredValues(text);
        public Vector2 GetRenderedValues() => GetPreferredValues();
        public Vector2 GetRenderedValues(bool onlyVisibleCharacters) => GetPreferredValues();
        public TMP_TextInfo GetTextInfo(string text) { var old = m_text; m_text = text; ForceMeshUpdate(); m_text = old; return m_TextInfo; }

        public void ForceMeshUpdate() => ForceMeshUpdate(false, false);
        /// <summary>
        /// Both arguments are ignored. Only b, i, u and s tags change style; other closed tags are
        /// dropped without effect, and lineInfo entries stay default. Each visible character gets a
        /// quad fontSize tall and half as wide, laid in one row regardless of line breaks, unlike
        /// TextMeshPro's real layout.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing = false)
        {
            var info = m_TextInfo ?? (m_TextInfo = new TMP_TextInfo(this));
            var chars = new List<TMP_CharacterInfo>();
            var style = fontStyle; var styles = new Stack<FontStyles>();
            string s = m_text ?? ""; int vis = 0, line = 0, spaces = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (richText && ch == '<')
                {
                    int end = s.IndexOf('>', i);
                    if (end > i)
                    {
                        string tag = s.Substring(i + 1, end - i - 1).ToLowerInvariant();
                        FontStyles f = tag == "b" || tag == "/b" ? FontStyles.Bold : tag == "i" || tag == "/i" ? FontStyles.Italic : tag == "u" || tag == "/u" ? FontStyles.Underline : tag == "s" || tag == "/s" ? FontStyles.Strikethrough : FontStyles.Normal;
                        if (f != FontStyles.Normal) { if (tag.StartsWith("/")) style &= ~f; else style |= f; }
                        i = end; continue;
                    }
                }
                bool visible = !char.IsWhiteSpace(ch) && !char.IsControl(ch);
                if (ch == ' ') spaces++;
                chars.Add(new TMP_CharacterInfo { character = ch, index = i, stringLength = 1, isVisible = visible, style = style, materialReferenceIndex = 0, vertexIndex = visible ? vis * 4 : 0, lineNumber = line, pointSize = fontSize, color = color, fontAsset = font, scale = 1f });
                if (visible) vis++;
                if (ch == '\n') line++;
            }
            info.characterCount = chars.Count;
            info.characterInfo = chars.Count > 0 ? chars.ToArray() : new TMP_CharacterInfo[8];
            info.spaceCount = spaces;
            info.lineCount = line + 1;
            info.pageCount = 1;
            info.materialCount = 1;
            info.wordCount = Plain(s).Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
            info.lineInfo = new TMP_LineInfo[line + 1];
            var mi = new TMP_MeshInfo { mesh = mesh, vertexCount = vis * 4, vertices = new Vector3[vis * 4], uvs0 = new Vector2[vis * 4], uvs2 = new Vector2[vis * 4], colors32 = new Color32[vis * 4], normals = new Vector3[vis * 4], tangents = new Vector4[vis * 4], triangles = new int[vis * 6], material = fontSharedMaterial };
            for (int v = 0; v < vis; v++)
            {
                float x = v * fontSize * 0.5f, w = fontSize * 0.5f, h = fontSize;
                mi.vertices[v * 4] = new Vector3(x, 0, 0); mi.vertices[v * 4 + 1] = new Vector3(x, h, 0); mi.vertices[v * 4 + 2] = new Vector3(x + w, h, 0); mi.vertices[v * 4 + 3] = new Vector3(x + w, 0, 0);
                for (int k = 0; k < 4; k++) mi.colors32[v * 4 + k] = color;
            }
            info.meshInfo = new[] { mi };
            havePropertiesChanged = false;
        }
        public void UpdateVertexData() => UpdateVertexData(TMP_VertexDataUpdateFlags.All);
        /// <summary>
        /// Only the Vertices flag has an effect, copying vertices into the mesh. Colors, UVs and
        /// the other flags are ignored here, unlike TextMeshPro.
        /// </summary>
        public void UpdateVertexData(TMP_VertexDataUpdateFlags flags)
        {
            if (m_TextInfo == null) return;
            var mi = m_TextInfo.meshInfo[0];
            if (mi.mesh != null && (flags & TMP_VertexDataUpdateFlags.Vertices) != 0) mi.mesh.vertices = mi.vertices;
        }
        /// <summary>
        /// This method and the three below are empty in this stub.
        /// </summary>
        public void UpdateGeometry(Mesh mesh, int index) { }
        public void UpdateMeshPadding() { }
        public void ClearMesh() { }
        public void Rebuild(CanvasUpdate update) { }
        /// <summary>
        /// Sets alpha at once; duration is ignored and no fade happens over time.
        /// </summary>
        public void CrossFadeAlphaTMP(float alpha, float duration) => this.alpha = alpha;
    }
    public enum CanvasUpdate { Prelayout, Layout, PostLayout, PreRender, LatePreRender, MaxUpdateValue }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text
    {
        public int sortingOrder { get => renderer != null ? renderer.sortingOrder : 0; set { if (renderer != null) renderer.sortingOrder = value; } }
        public int sortingLayerID { get => renderer != null ? renderer.sortingLayerID : 0; set { if (renderer != null) renderer.sortingLayerID = value; } }
        /// <summary>
        /// Always null in this stub.
        /// </summary>
        public TextContainer textContainer => null;
    }
    public class TextContainer : Component { }
    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        [Serializable] public class SubmitEvent : UnityEngine.Events.UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEngine.Events.UnityEvent<string> { }
        string m_Text = "";
        public string text { get => m_Text; set { if (m_Text == value) return; m_Text = value ?? ""; onValueChanged.Invoke(m_Text); } }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        /// <summary>
        /// Always false here.
        /// </summary>
        public bool isFocused => false;
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        /// <summary>
        /// This method and the one below do nothing in this stub.
        /// </summary>
        public void ActivateInputField() { }
        public void DeactivateInputField(bool clearSelection = false) { }
        public void SetTextWithoutNotify(string input) => m_Text = input ?? "";
    }
    public class TMP_Dropdown : Selectable
    {
        [Serializable] public class DropdownEvent : UnityEngine.Events.UnityEvent<int> { }
        public class OptionData { public string text { get; set; } public Sprite image { get; set; } public OptionData() { } public OptionData(string text) { this.text = text; } }
        int m_Value;
        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        public int value { get => m_Value; set { if (m_Value == value) return; m_Value = value; onValueChanged.Invoke(value); } }
        public void SetValueWithoutNotify(int input) => m_Value = input;
        public void AddOptions(List<string> options) { foreach (var o in options) this.options.Add(new OptionData(o)); }
        public void ClearOptions() => options.Clear();
        /// <summary>
        /// Empty here, so the shown caption is never updated from value.
        /// </summary>
        public void RefreshShownValue() { }
    }
}
