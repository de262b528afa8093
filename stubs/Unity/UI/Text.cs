// Stand-in for TextMesh Pro: text components with a layout approximated from the characters and the font size.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public float pointSize { get; set; }
        public float ascentLine { get; set; }
        public float descentLine { get; set; }
        public float lineHeight { get; set; }
    }
}

namespace UnityEngine.Sprites
{
    public static class DataUtility
    {
        // The sprite's rectangle in its texture as (xMin, yMin, xMax, yMax) UVs.
        public static Vector4 GetOuterUV(Sprite sprite)
        {
            var t = sprite != null ? sprite.texture : null;
            if (t == null || t.width == 0 || t.height == 0) return new Vector4(0f, 0f, 1f, 1f);
            var r = sprite.textureRect;
            return new Vector4(r.xMin / t.width, r.yMin / t.height, r.xMax / t.width, r.yMax / t.height);
        }
    }
}

namespace TMPro
{
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, UpperCase = 16 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }
    public enum TMP_VertexDataUpdateFlags { Vertices = 1 }
    // Low byte: horizontal (left, centre, right); next bits: vertical (top, middle, bottom, baseline, midline, capline).
    public enum HorizontalAlignmentOptions { Left = 0x1, Center = 0x2, Right = 0x4 }
    public enum TextAlignmentOptions
    {
        TopLeft = 0x101, Top = 0x102, TopRight = 0x104,
        Left = 0x201, Center = 0x202, Right = 0x204,
        BottomLeft = 0x401, Bottom = 0x402, BottomRight = 0x404,
        BaselineLeft = 0x801, Baseline = 0x802, BaselineRight = 0x804,
        MidlineLeft = 0x1001, Midline = 0x1002, MidlineRight = 0x1004,
        CaplineLeft = 0x2001, Capline = 0x2002, CaplineCenter = 0x2002, CaplineRight = 0x2004,
    }

    public interface ITextPreprocessor { string PreprocessText(string text); }

    public class FastAction<A>
    {
        readonly List<Action<A>> calls = new List<Action<A>>();
        public void Add(Action<A> rhs) { if (!calls.Contains(rhs)) calls.Add(rhs); }
        public void Remove(Action<A> rhs) => calls.Remove(rhs);
        /// <summary>
        /// Each listener's exception is caught and logged so the rest still run; TMP's FastAction
        /// does not catch.
        /// </summary>
        public void Call(A a) { foreach (var c in calls.ToArray()) try { c(a); } catch (Exception e) { Debug.LogException(e); } }
    }

    public static class TMPro_EventManager
    {
        public static readonly FastAction<UnityEngine.Object> TEXT_CHANGED_EVENT = new FastAction<UnityEngine.Object>();
    }

    public static class ShaderUtilities
    {
        public static int ID_UnderlayColor = Shader.PropertyToID("_UnderlayColor");
        public static int ID_UnderlayOffsetY = Shader.PropertyToID("_UnderlayOffsetY");
        public static int ID_UnderlaySoftness = Shader.PropertyToID("_UnderlaySoftness");
        public static string Keyword_Underlay = "UNDERLAY_ON";
    }

    public class TMP_FontAsset : ScriptableObject
    {
        /// <summary>
        /// The same fixed face metrics for every font asset; a real TMP font asset takes them from
        /// its font.
        /// </summary>
        public FaceInfo faceInfo { get; set; } = new FaceInfo { pointSize = 100f, ascentLine = 80f, descentLine = -20f, lineHeight = 120f };
    }

    public static class TMP_Settings
    {
        static TMP_FontAsset font;
        /// <summary>
        /// Returns a blank asset created on first use; TMP reads its default from the settings
        /// asset.
        /// </summary>
        public static TMP_FontAsset defaultFontAsset => font != null ? font : font = Named(ScriptableObject.CreateInstance<TMP_FontAsset>(), "LiberationSans SDF");
        static TMP_FontAsset Named(TMP_FontAsset f, string n) { f.name = n; return f; }
    }

    public struct TMP_MeshInfo
    {
        public Vector3[] vertices;
        public int vertexCount;
    }

    public class TMP_TextInfo
    {
        public int lineCount;
        public TMP_MeshInfo[] meshInfo = { new TMP_MeshInfo { vertices = new Vector3[0] } };
    }

    public class TMP_Text : MaskableGraphic
    {
        protected string m_text = "";
        float _fontSize = 36f, _autoSize = -1f;
        bool textChanged;
        TMP_TextInfo info = new TMP_TextInfo();
        Bounds bounds;

        public event Action<TMP_TextInfo> OnPreRenderText;

        public virtual string text { get => m_text; set { value ??= ""; if (m_text == value) return; m_text = value; textChanged = true; SetVerticesDirty(); } }
        // The format's {0} (with an optional :format) takes the value.
        public void SetText(string format, float arg0) => text = Regex.Replace(format, @"\{0(?::([^}]*))?\}", m => arg0.ToString(m.Groups[1].Success ? m.Groups[1].Value : null, CultureInfo.InvariantCulture));

        public TMP_FontAsset font { get => _font != null ? _font : TMP_Settings.defaultFontAsset; set { _font = value; SetVerticesDirty(); } }
        TMP_FontAsset _font;
        public Material fontMaterial { get; set; }
        public float fontSize { get => enableAutoSizing && _autoSize > 0f ? _autoSize : _fontSize; set { _fontSize = value; _autoSize = -1f; SetVerticesDirty(); } }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get => _autoSizing; set { _autoSizing = value; SetVerticesDirty(); } }
        bool _autoSizing;
        public FontStyles fontStyle { get => _style; set { _style = value; SetVerticesDirty(); } }
        FontStyles _style;
        public TextAlignmentOptions alignment { get => _align; set { _align = value; SetVerticesDirty(); } }
        TextAlignmentOptions _align = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get => _wrap; set { _wrap = value; SetVerticesDirty(); } }
        TextWrappingModes _wrap = TextWrappingModes.Normal;
        public bool enableWordWrapping { get => _wrap != TextWrappingModes.NoWrap; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        /// <summary>
        /// overflowMode, maxVisibleLines, extraPadding and the outline settings are stored but
        /// never read by the layout here, so no ellipsis or line cut-off ever happens.
        /// </summary>
        public TextOverflowModes overflowMode { get; set; }
        public float characterSpacing { get => _charSp; set { _charSp = value; SetVerticesDirty(); } }
        float _charSp;
        public float lineSpacing { get => _lineSp; set { _lineSp = value; SetVerticesDirty(); } }
        float _lineSp;
        public Vector4 margin { get => _margin; set { _margin = value; SetVerticesDirty(); } }
        Vector4 _margin;
        public int maxVisibleLines { get; set; } = 99999;
        public bool richText { get; set; } = true;
        public bool extraPadding { get; set; }
        public bool havePropertiesChanged { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float outlineWidth { get; set; }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public ITextPreprocessor textPreprocessor { get; set; }

        public TMP_TextInfo textInfo { get { Built(); return info; } }
        public Bounds textBounds { get { Built(); return bounds; } }
        public float preferredWidth => GetPreferredValues(Shown(), 0f, 0f).x;

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, 0f);
        // Width unconstrained below 1; with a width, lines wrap at it when wrapping is on.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float size = fontSize;
            var lines = Lines(Clean(text ?? ""), size, width > 0f ? width - _margin.x - _margin.z : 0f);
            return Measure(lines, size) + new Vector2(_margin.x + _margin.z, _margin.y + _margin.w);
        }

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            if (!ignoreActiveState && !IsActive()) return;
            CanvasUpdateRegistry.dirty.Remove(this);
            Rebuild();
        }
        public void UpdateVertexData(TMP_VertexDataUpdateFlags flags) => Push();

        // Source text as shown: the preprocessor's version, styles, rich-text tags removed.
        string Shown() => textPreprocessor != null ? textPreprocessor.PreprocessText(m_text) : m_text;
        string Clean(string s)
        {
            // Every tag-like run is removed and only <br> becomes a line break; TMP keeps
            // unrecognised tags as visible text and draws sprite tags as glyphs.
            if (richText) s = Regex.Replace(Regex.Replace(s, "<br>", "\n", RegexOptions.IgnoreCase), "<[^<>]*>", "");
            return (_style & FontStyles.UpperCase) != 0 ? s.ToUpperInvariant() : s;
        }
        /// <summary>
        /// Every character gets the same width, 0.55 of the size (0.58 when bold) plus the spacing
        /// as a percentage of the size; at size 36 that is 19.8 per character, whereas TMP uses
        /// each glyph's own advance.
        /// </summary>
        float CharWidth(float size) => size * ((_style & FontStyles.Bold) != 0 ? 0.58f : 0.55f) + _charSp * size * 0.01f;
        float LineHeight(float size) { var f = font.faceInfo; return f.lineHeight / Mathf.Max(1f, f.pointSize) * size + _lineSp * size * 0.01f; }
        Vector2 Measure(List<string> lines, float size)
        {
            int w = 0;
            foreach (var l in lines) w = Math.Max(w, l.Length);
            return new Vector2(w * CharWidth(size), lines.Count == 0 ? 0f : lines.Count * LineHeight(size));
        }
        // Greedy word wrap at the width (none below 1 or when wrapping is off).
        List<string> Lines(string s, float size, float width)
        {
            var r = new List<string>();
            if (s.Length == 0) return r;
            int max = width >= 1f && _wrap != TextWrappingModes.NoWrap ? Math.Max(1, (int)(width / CharWidth(size))) : int.MaxValue;
            foreach (var para in s.Replace("\r", "").Split('\n'))
            {
                var line = "";
                foreach (var word in para.Split(' '))
                {
                    var w = word;
                    while (w.Length > max) { if (line.Length > 0) { r.Add(line); line = ""; } r.Add(w.Substring(0, max)); w = w.Substring(max); }
                    if (line.Length == 0) line = w;
                    else if (line.Length + 1 + w.Length <= max) line += " " + w;
                    else { r.Add(line); line = w; }
                }
                r.Add(line);
            }
            return r;
        }

        // Lays the text out in the rect: auto size, lines, bounds and one quad per visible character.
        protected override void UpdateGeometry()
        {
            var rect = rectTransform.rect;
            float w = rect.width - _margin.x - _margin.z, h = rect.height - _margin.y - _margin.w;
            string s = Clean(Shown());
            float size = _fontSize;
            if (_autoSizing)
            {
                float lo = Mathf.Min(fontSizeMin, fontSizeMax), hi = Mathf.Max(fontSizeMin, fontSizeMax);
                for (int i = 0; i < 12; i++)
                {
                    float mid = (lo + hi) * 0.5f;
                    var m = Measure(Lines(s, mid, w), mid);
                    if (m.x <= w + 0.01f && m.y <= h + 0.01f) lo = mid; else hi = mid;
                }
                size = _autoSize = lo;
            }
            var lines = Lines(s, size, w);
            var total = Measure(lines, size);
            int hor = (int)_align & 0xFF, ver = (int)_align & 0xFF00;
            float lh = LineHeight(size), cw = CharWidth(size);
            float top = rect.yMax - _margin.y;
            // Baseline and Capline alignments fall through to top alignment here, and Midline is
            // placed like Middle; TMP aligns them to the font's own lines.
            if (ver == 0x200 || ver == 0x1000) top = (rect.yMin + _margin.w + rect.yMax - _margin.y + total.y) * 0.5f;
            else if (ver == 0x400) top = rect.yMin + _margin.w + total.y;
            float left = rect.xMin + _margin.x;
            float bx = hor == 0x2 ? left + (w - total.x) * 0.5f : hor == 0x4 ? left + w - total.x : left;
            bounds = new Bounds(new Vector3(bx + total.x * 0.5f, top - total.y * 0.5f, 0f), new Vector3(total.x, total.y, 0f));

            var verts = new List<Vector3>();
            for (int li = 0; li < lines.Count; li++)
            {
                var l = lines[li];
                float lw = l.Length * cw;
                float x = hor == 0x2 ? left + (w - lw) * 0.5f : hor == 0x4 ? left + w - lw : left;
                float y0 = top - (li + 1) * lh, y1 = y0 + lh;
                for (int c = 0; c < l.Length; c++, x += cw)
                {
                    if (char.IsWhiteSpace(l[c])) continue;
                    verts.Add(new Vector3(x, y0)); verts.Add(new Vector3(x, y1)); verts.Add(new Vector3(x + cw, y1)); verts.Add(new Vector3(x + cw, y0));
                }
            }
            info = new TMP_TextInfo { lineCount = lines.Count, meshInfo = new[] { new TMP_MeshInfo { vertices = verts.ToArray(), vertexCount = verts.Count } } };
            OnPreRenderText?.Invoke(info);
            Push();
            if (textChanged) { textChanged = false; TMPro_EventManager.TEXT_CHANGED_EVENT.Call(this); }
        }
        void Push()
        {
            vertices.Clear(); indices.Clear();
            foreach (var m in info.meshInfo)
                for (int i = 0; i + 3 < m.vertexCount && i + 3 < m.vertices.Length; i += 4)
                {
                    int b = vertices.Count;
                    for (int k = 0; k < 4; k++) vertices.Add(new UIVertex { position = m.vertices[i + k], color = color });
                    indices.AddRange(new[] { b, b + 1, b + 2, b + 2, b + 3, b });
                }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
    /// <summary>
    /// TextMeshPro is a UI graphic here, just like TextMeshProUGUI; TMP's TextMeshPro draws through
    /// a MeshRenderer.
    /// </summary>
    public class TextMeshPro : TMP_Text { }
    public class TMP_SubMeshUI : MaskableGraphic { }
}
