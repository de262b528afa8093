/*
 * Static helpers that build uGUI and TextMeshPro hierarchies from code. Most builders start from
 * Rect, which creates a child stretched over its parent, then reposition it with Stretch, TopLeft
 * or Place and add the graphic they need. Button combines a skewed card, a label, UiButtonFx and
 * the Restyle colours. Sizes are canvas units against a 1920 × 1080 reference: MakeCanvas sets the
 * scaling and Readable enlarges it. Beep creates one persistent audio source and two synthesized
 * tones on first use.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Budowanie UI w kodzie (uGUI + TMP): płótna, prostokąty, karty, napisy, przyciski, plakietki i kolumny
    /// przewijane. Jednostki płótna: 1920×1080 przy skali 1, y w dół od lewego górnego rogu (TopLeft).
    /// </summary>
    public static class EventUi
    {
        public enum BtnStyle { Primary, Secondary, Ghost, Flat, Blue }

        /// <summary>
        /// Reference resolution shared by MakeCanvas and Readable.
        /// </summary>
        const float RefW = 1920f, RefH = 1080f;

        public static readonly Color CardBg = HudSkin.Surface2;

        /// <summary>Pikseli ekranu na jednostkę płótna (CanvasScaler 1920×1080, match 0,5).</summary>
        public static float Scale() { return UiCzytelnosc.PixelsPerUnit(); }

        /// <summary>Rozmiar płótna w jednostkach przy skali czytelności 1.</summary>
        public static Vector2 CanvasSize() { return new Vector2(Mathf.Max(1, Screen.width), Mathf.Max(1, Screen.height)) / Scale(); }

        /// <summary>
        /// Portrait only when the screen is taller than wide, so a square screen counts as
        /// landscape.
        /// </summary>
        public static bool Portrait { get { return Screen.width < Screen.height; } }

        /// <summary>Wcięcia bezpiecznego obszaru w jednostkach płótna: x lewo, y góra, z prawo, w dół.</summary>
        public static Vector4 SafeInsets()
        {
            Rect sa = UiCzytelnosc.SafeArea;
            float w = Screen.width, h = Screen.height, s = Scale();
            // A safe area under one pixel in either dimension gives no insets.
            if (sa.width < 1f || sa.height < 1f) return Vector4.zero;
            // The safe area is in pixels with y measured from the bottom, so the top inset is the
            // screen height minus yMax. On a 1080-pixel screen with yMax 1040 the top inset is 40
            // pixels before division by Scale.
            return new Vector4(Mathf.Max(0f, sa.xMin), Mathf.Max(0f, h - sa.yMax), Mathf.Max(0f, w - sa.xMax), Mathf.Max(0f, sa.yMin)) / s;
        }

        /// <summary>
        /// Builds a screen-space overlay canvas that scales with screen size against 1920 × 1080,
        /// weighting width and height equally. The GraphicRaycaster lets its buttons receive
        /// clicks.
        /// </summary>
        public static Canvas MakeCanvas(string name, int sortOrder, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            var c = go.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = sortOrder;
            var sc = go.AddComponent<CanvasScaler>();
            sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            sc.referenceResolution = new Vector2(RefW, RefH);
            sc.matchWidthOrHeight = 0.5f;
            go.AddComponent<GraphicRaycaster>();
            return c;
        }

        /// <summary>
        /// Powiększa płótno o współczynnik czytelności (telefon, tablet) i go zwraca; rozmiary z CanvasSize()
        /// i SafeInsets() dzielone przez niego są w jednostkach treści płótna.
        /// </summary>
        public static float Readable(Canvas canvas)
        {
            float fz = UiCzytelnosc.Factor;
            var sc = canvas != null ? canvas.GetComponent<CanvasScaler>() : null;
            if (sc != null)
            {
                sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                // Dividing the reference resolution enlarges everything: a factor of 1.25 gives a
                // 1536 × 864 reference, so content is drawn 1.25 times larger.
                sc.referenceResolution = new Vector2(RefW, RefH) / fz;
                sc.matchWidthOrHeight = 0.5f;
            }
            return fz;
        }

        public static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            // New rects fill their parent with no margins until repositioned.
            Stretch(rt, 0, 0, 0, 0);
            return rt;
        }

        public static void Stretch(RectTransform rt, float l, float t, float r, float b)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(l, b);
            // Margins are measured inward from each edge. Right and top are negated because
            // offsetMax is measured from the top-right corner.
            rt.offsetMax = new Vector2(-r, -t);
        }

        public static void TopLeft(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            // y counts downward from the parent's top edge, hence the negation.
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        public static void Place(RectTransform rt, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size)
        {
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
        }

        /// <summary>Pełne wypełnienie rodzica kolorem.</summary>
        public static Image Fill(Transform parent, string name, Color color, bool raycast = false)
        {
            var img = Rect(name, parent).gameObject.AddComponent<Image>();
            img.color = color;
            // Fills ignore clicks unless raycast is set, as with the board's scrim.
            img.raycastTarget = raycast;
            return img;
        }

        /// <summary>
        /// Karta ze skośnymi bokami na cały rodzic. cutOverride ≥ 0 to skos w jednostkach (0 = prostokąt);
        /// outline: karta-obramowanie kafla (wypełnienie wstawia wywołujący), która łapie kliknięcia.
        /// </summary>
        public static UiSlantRect Card(Transform parent, string name, Color color, float cutOverride = -1f, bool outline = false)
        {
            var c = Rect(name, parent).gameObject.AddComponent<UiSlantRect>();
            c.color = color;
            // A negative cutOverride keeps the UiSlantRect default.
            if (cutOverride >= 0f) c.maxSkew = cutOverride;
            c.raycastTarget = outline;
            return c;
        }

        public static TMP_Text Text(Transform parent, string name, string text, float size, Color color, TMP_FontAsset font,
            TextAlignmentOptions align = TextAlignmentOptions.TopLeft, bool wrap = false)
        {
            var t = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            // A null font keeps the TextMeshPro default.
            if (font != null) t.font = font;
            t.text = text;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            // Text never blocks clicks aimed at what lies beneath it.
            t.raycastTarget = false;
            return t;
        }

        public static TMP_Text Ellipsis(TMP_Text t)
        {
            if (t == null) return t;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Ellipsis;
            return t;
        }

        /// <summary>Plakietka: tło i napis; szerokość z napisu (sizeDelta.x), wysokość height.</summary>
        public static RectTransform Chip(Transform parent, string name, string text, Color bg, Color fg, float height, float fontSize)
        {
            // The skew is a quarter of the height. The chip starts square, and SetChip then sets
            // its width.
            var c = Card(parent, name, bg, height * 0.25f);
            var rt = c.rectTransform;
            TopLeft(rt, 0f, 0f, height, height);
            var t = Text(rt, "T", text, fontSize, fg, UiRuntimeFonts.Bold, TextAlignmentOptions.Center);
            t.fontStyle = FontStyles.Bold;
            SetChip(rt, text, bg, fg);
            return rt;
        }

        public static void SetChip(RectTransform chip, string text, Color bg, Color fg)
        {
            if (chip == null) return;
            var c = chip.GetComponent<Graphic>();
            if (c != null) c.color = bg;
            var t = chip.GetComponentInChildren<TMP_Text>(true);
            if (t == null) return;
            t.text = text;
            t.color = fg;
            float h = chip.sizeDelta.y;
            // Width is the text's preferred width plus 0.9 × height, rounded up: text 40 wide at
            // height 20 gives 58. Height is read from the current sizeDelta, so the chip must
            // already have one.
            chip.sizeDelta = new Vector2(Mathf.Ceil(t.GetPreferredValues(text).x + h * 0.9f), h);
        }

        public static Button Button(Transform parent, string name, string label, BtnStyle style, UnityAction onClick,
            out TMP_Text text, float fontSize = 16f, float pad = 12f)
        {
            // The background is a clear card with a 10-unit skew that catches clicks; Restyle
            // gives it the style colour.
            var bg = Card(parent, name, Color.clear, 10f, true);
            var b = bg.gameObject.AddComponent<Button>();
            b.targetGraphic = bg;
            // There is no Selectable transition; Restyle and UiButtonFx set the colours instead.
            b.transition = Selectable.Transition.None;
            if (onClick != null) b.onClick.AddListener(onClick);
            text = Text(bg.rectTransform, "Label", label, fontSize, Color.white, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.Center);
            // Auto-sizing shrinks the label to fit the padded width, down to 10, or to fontSize if
            // that is smaller.
            text.enableAutoSizing = true;
            text.fontSizeMax = fontSize;
            text.fontSizeMin = Mathf.Min(fontSize, 10f);
            Stretch(text.rectTransform, pad, 0f, pad, 0f);
            var fx = bg.gameObject.AddComponent<UiButtonFx>();
            Restyle(b, style, true);
            fx.tint = bg;
            fx.RebaseTint();
            return b;
        }

        /// <summary>Ta sama budowa pod nazwami argumentów fs/padPx (kafle kont).</summary>
        public static Button Button(Transform parent, string name, string label, BtnStyle style, UnityAction onClick,
            out TMP_Text text, float fs, float? padPx)
        {
            // A null padPx falls back to the same 12-unit default.
            return Button(parent, name, label, style, onClick, out text, fs, padPx ?? 12f);
        }

        /// <summary>Kolory stylu; wyłączony przycisk jest przygaszony i nie reaguje.</summary>
        public static void Restyle(Button b, BtnStyle style, bool enabled)
        {
            if (b == null) return;
            Color bg, fg;
            switch (style)
            {
                case BtnStyle.Primary: bg = HudSkin.Lime; fg = HudSkin.Ink; break;
                case BtnStyle.Secondary: bg = HudSkin.Navy3; fg = HudSkin.TextHi; break;
                case BtnStyle.Blue: bg = HudSkin.Blue; fg = HudSkin.TextHi; break;
                case BtnStyle.Flat: bg = Color.clear; fg = HudSkin.TextHi; break;
                default: bg = HudSkin.Ghost; fg = HudSkin.TextHi; break;
            }
            // Disabled buttons scale their alpha, so a fully opaque style becomes 0.45 for the
            // background and 0.5 for the text.
            if (!enabled) { bg.a *= 0.45f; fg.a *= 0.5f; }
            b.interactable = enabled;
            var g = b.targetGraphic;
            if (g != null)
            {
                g.color = bg;
                var fx = b.GetComponent<UiButtonFx>();
                // UiButtonFx, when present, is rebased after the colour change so it picks up the
                // new base colour.
                if (fx != null) fx.RebaseTint();
            }
            var t = b.GetComponentInChildren<TMP_Text>(true);
            // Only the first TMP text found, inactive ones included, takes the foreground colour.
            if (t != null) t.color = fg;
        }

        /// <summary>Kolumna przewijana w pionie od top w dół rodzica; zwraca treść (wysokość ustawia wywołujący).</summary>
        public static RectTransform ScrollColumn(RectTransform parent, string name, float top, out ScrollRect scroll)
        {
            var vp = Rect(name, parent);
            // The viewport leaves top units free above it for a fixed header, and RectMask2D clips
            // rows scrolled outside it.
            Stretch(vp, 0f, top, 0f, 0f);
            vp.gameObject.AddComponent<RectMask2D>();
            var hit = vp.gameObject.AddComponent<Image>();
            hit.color = Color.clear;             // łapie kółko i przeciąganie między wierszami
            var content = Rect("Content", vp);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = Vector2.one;
            // Content is anchored at the top and stretched across with zero height. Its top pivot
            // makes a larger sizeDelta.y grow downward.
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = Vector2.zero;
            scroll = vp.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = vp;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped movement stops at the ends without elastic overshoot, and 30 is the distance
            // moved per wheel step.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;
            return content;
        }

        public static Transform FindDeep(Transform root, string name)
        {
            // Depth-first search that checks root itself first and returns the first match in
            // child order.
            if (root == null) return null;
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                var f = FindDeep(root.GetChild(i), name);
                if (f != null) return f;
            }
            return null;
        }

        public static void Show(Component c, bool on) { if (c != null) Show(c.gameObject, on); }

        /// <summary>
        /// SetActive is called only when the state actually changes.
        /// </summary>
        public static void Show(GameObject go, bool on) { if (go != null && go.activeSelf != on) go.SetActive(on); }

        static AudioSource beeper;
        static AudioClip tik, strzal;

        /// <summary>Sygnał odliczania: krótki tik, a go = długi wyższy ton strzału startowego.</summary>
        public static void Beep(bool go)
        {
            // The audio object and both clips are created on first use and kept across scene
            // loads.
            if (beeper == null)
            {
                var o = new GameObject("EventUiBeep");
                Object.DontDestroyOnLoad(o);
                beeper = o.AddComponent<AudioSource>();
                beeper.playOnAwake = false;
                // Fully 2D, so the volume does not depend on where the listener is.
                beeper.spatialBlend = 0f;
                tik = Ton("tik", 880f, 0.12f);
                strzal = Ton("strzal", 1320f, 0.5f);
            }
            // Both signals play at 0.6 volume, and one-shots do not cut each other off.
            beeper.PlayOneShot(go ? strzal : tik, 0.6f);
        }

        static AudioClip Ton(string name, float hz, float sec)
        {
            const int Rate = 44100;
            // At 44,100 samples per second, the 0.12 s tick is 5,292 samples.
            int n = Mathf.RoundToInt(Rate * sec);
            var d = new float[n];
            // A sine at hz, scaled by a linear fade over the last 30 ms (1,323 samples), so the
            // tone falls to zero at its end.
            for (int i = 0; i < n; i++)
                d[i] = Mathf.Sin(2f * Mathf.PI * hz * i / Rate) * Mathf.Min(1f, (n - i) / (Rate * 0.03f));
            // A mono clip, not streamed, filled from the sample array.
            var clip = AudioClip.Create(name, n, 1, Rate, false);
            clip.SetData(d, 0);
            return clip;
        }
    }
}
