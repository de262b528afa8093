/*
 * Builds UI pieces as children of a 1080×1920 canvas, each placed by its top-left corner with y
 * growing downwards, plus mesh-based shapes and a per-kilometre race log. When GrafikaRender.Gamma
 * is set, colours pass through a lookup table (Koduj) before they become vertex colours, and sRGB
 * textures are swapped for raw copies (Surowa), so the image and mesh constructors route colours
 * and textures through Wierzcholek and Surowa. Text width is measured by creating a throwaway
 * TextMeshPro object, and the number-row and partner-strip layouts use this to place several texts
 * on one baseline. GrafikaWykres collects triangles in its own lists and rebuilds its mesh only
 * after Gotowe is called. GrafikaWyscigLog keeps static lists that Start resets before a run of
 * Punkt calls.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.UI;

namespace GarvoRia.Grafika
{
    /// Zestaw prostych konstrukcji UI. Układ to zawsze Canvas 1080×1920
    /// z kotwicą w lewym górnym rogu, więc prostokąt (x, y, w, h) i tym podobne są zrozumiałe
    /// bez znajomości hierarchii.
    public static class GrafikaUi
    {
        /// Kolor z notacji hex ("#09ACE3" albo "09ACE3").
        public static Color32 K(string hex, float alfa = 1f)
        {
            // The leading '#' is optional. The first six characters after it are read as red,
            // green and blue pairs, and anything beyond them is ignored. Alpha is clamped to 0..1
            // and scaled, so alfa 0.2 gives 51.
            hex = hex.TrimStart('#');
            byte r = byte.Parse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            byte g = byte.Parse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
            byte b = byte.Parse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
            return new Color32(r, g, b, (byte)Mathf.RoundToInt(Mathf.Clamp01(alfa) * 255f));
        }

        public static void Usun(UnityEngine.Object o)
        {
            // Unity's overloaded equality makes an already destroyed object compare equal to null
            // here, so repeated calls do nothing. Destroy is not allowed outside play mode, so the
            // editor path uses DestroyImmediate.
            if (o == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(o); else UnityEngine.Object.DestroyImmediate(o);
        }

        public static Color32 A(Color32 c, float alfa)
        {
            // Keeps RGB and replaces only alpha, with the same clamping and rounding as K.
            return new Color32(c.r, c.g, c.b, (byte)Mathf.RoundToInt(Mathf.Clamp01(alfa) * 255f));
        }

        /// Przybliżenie krzywej gamma → liniowa (odcinek liniowy przy zerze, wielomian dalej).
        static float UiGammaToLinear(float v)
        {
            // Both branches are computed and the threshold picks one: below 0.072549 the straight
            // segment is used, above it the cubic. At v = 1 the cubic gives about 0.996, so full
            // input maps slightly under 255.
            var liniowa = 0.084971f * v - 0.000163029f;
            var wielomian = v * (v * (v * 0.265885f + 0.736584f) - 0.00980184f) + 0.00319697f;
            return v < 0.072549f ? liniowa : wielomian;
        }

        /// <summary>
        /// Lookup table from a wanted linear byte to the encoded byte, filled on the first Koduj
        /// call and kept in this static field afterwards.
        /// </summary>
        static byte[] koduj;

        /// Wartość w przestrzeni, którą podajemy, sprzężona z krzywą ekranu. Kanał alfa
        /// zostaje bez tej korekty, bo jest liniowa z natury.
        public static Color32 Koduj(Color32 c)
        {
            // The table inverts UiGammaToLinear by brute force. For each target i it tries all 256
            // inputs and keeps the one whose linear value times 255 lies closest to i, which costs
            // 65,536 curve evaluations once. On a tie the strict comparison keeps the smaller
            // input.
            if (koduj == null)
            {
                koduj = new byte[256];
                for (int i = 0; i < 256; i++)
                {
                    int best = 0;
                    float bestDiff = float.MaxValue;
                    for (int x = 0; x < 256; x++)
                    {
                        float lin = UiGammaToLinear(x / 255f) * 255f;
                        float diff = Mathf.Abs(lin - i);
                        if (diff < bestDiff) { bestDiff = diff; best = x; }
                    }
                    koduj[i] = (byte)best;
                }
            }
            // Colour channels index the table directly, so any byte is valid. Alpha passes through
            // unchanged.
            return new Color32(koduj[c.r], koduj[c.g], koduj[c.b], c.a);
        }

        public static Color32 Wierzcholek(Color32 c)
        {
            // Image tints and mesh vertices use this switch, so their encoding is on or off as a
            // whole depending on GrafikaRender.Gamma. Text colours are handled separately by
            // KodujTeksty.
            return GrafikaRender.Gamma ? Koduj(c) : c;
        }

        /// <summary>
        /// Maps each source texture to its raw copy. The copies belong to this cache and are
        /// destroyed by ZwolnijSurowe.
        /// </summary>
        static readonly Dictionary<Texture, Texture2D> surowe = new Dictionary<Texture, Texture2D>();

        /// Wersja tekstury do ścieżki UI bez dekodowania sRGB przy próbkowaniu.
        /// Kopiujemy bajty takie, jakie są, a kolory sprzęgamy w vertex color.
        public static Texture Surowa(Texture t)
        {
            // A copy is made only when the gamma path is active and the source samples as sRGB.
            // Otherwise the original is returned and nothing is cached.
            if (t == null || !GrafikaRender.Gamma) return t;
            if (!UnityEngine.Experimental.Rendering.GraphicsFormatUtility.IsSRGBFormat(t.graphicsFormat)) return t;
            Texture2D z;
            // A cached copy that was destroyed since it was stored compares equal to null, so it
            // is rebuilt and the entry is overwritten.
            if (surowe.TryGetValue(t, out z) && z != null) return z;
            // ReadPixels reads from RenderTexture.active. The current target is therefore saved,
            // the temporary one is made active for the read, and the previous one is restored
            // before the temporary is released.
            var stara = RenderTexture.active;
            var rt = RenderTexture.GetTemporary(t.width, t.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(t, rt);
            RenderTexture.active = rt;
            // The final true argument marks the copy as linear, so its bytes are sampled without
            // sRGB decoding. It has no mipmaps, and DontSave keeps it out of saved scenes.
            z = new Texture2D(t.width, t.height, TextureFormat.RGBA32, false, true) { name = t.name + " (surowa)", hideFlags = HideFlags.DontSave };
            z.ReadPixels(new Rect(0, 0, t.width, t.height), 0, 0, false);
            z.Apply(false);
            RenderTexture.active = stara;
            RenderTexture.ReleaseTemporary(rt);
            surowe[t] = z;
            return z;
        }

        public static void ZwolnijSurowe()
        {
            // Copies are destroyed immediately in any mode. Call this only when no built UI still
            // shows them, because those RawImages lose their texture.
            foreach (var z in surowe.Values) if (z != null) UnityEngine.Object.DestroyImmediate(z);
            surowe.Clear();
        }

        /// <summary>
        /// Matches only the six-digit form followed directly by '&gt;'. Tags with alpha digits or
        /// named colours are left unchanged.
        /// </summary>
        static readonly Regex KolorTag = new Regex("<color=#([0-9a-fA-F]{6})>");

        /// Kolory tekstu i obwódek kodowane jak reszta, a <color=#hex> w treści — bez tego
        /// wyróżnienie wychodzi bardziej blade niż cała reszta.
        public static void KodujTeksty(Transform karta)
        {
            // Tekst sets the unencoded colour, so this pass is what brings text in line with
            // images. Calling it twice on the same hierarchy encodes the colours twice.
            if (!GrafikaRender.Gamma) return;
            // The true argument includes inactive children.
            foreach (var t in karta.GetComponentsInChildren<TMP_Text>(true))
            {
                t.color = Koduj(t.color);
                // The cheap IndexOf check skips the regex for texts without colour tags.
                if (t.text != null && t.text.IndexOf("<color=#", StringComparison.Ordinal) >= 0)
                    t.text = KolorTag.Replace(t.text, m =>
                    {
                        var c = Koduj(GrafikaUi.K(m.Groups[1].Value));
                        // Each matched tag is rewritten with the encoded colour as lowercase
                        // six-digit hex.
                        return string.Format("<color=#{0:x2}{1:x2}{2:x2}>", c.r, c.g, c.b);
                    });
                // The outline colour is encoded only when an outline width is set.
                if (t.outlineWidth > 0f) t.outlineColor = Koduj(t.outlineColor);
            }
        }

        // ---- konstrukcje -----------------------------------------------------------

        /// Prostokąt od górnego lewego rogu, względem Canvasa 1080×1920.
        public static RectTransform Box(Transform rodzic, string nazwa, float x, float y, float w, float h)
        {
            var go = new GameObject(nazwa, typeof(RectTransform));
            go.layer = 29;
            var rt = (RectTransform)go.transform;
            rt.SetParent(rodzic, false);
            // Anchor and pivot both sit at the parent's top-left corner, so anchoredPosition is
            // the offset of the box's own top-left corner. y is negated because Unity's y grows
            // upwards. Box(p, "a", 100, 200, 300, 50) ends 250 units below the parent's top.
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        /// Obszar prostokątów w jednym meshu — jeden draw call zamiast kilkunastu osobnych obiektów.
        public static GrafikaWykres Wektor(Transform rodzic, float x, float y, float w, float h, string nazwa = "wektor")
        {
            var go = Box(rodzic, nazwa, x, y, w, h).gameObject;
            if (go.GetComponent<CanvasRenderer>() == null) go.AddComponent<CanvasRenderer>();
            var g = go.AddComponent<GrafikaWykres>();
            // With raycastTarget off, shapes take no pointer hits and so do not block input to
            // elements beneath them.
            g.raycastTarget = false;
            return g;
        }

        public static GrafikaKropki Kropki(Transform rodzic, float x, float y, float w, float h)
        {
            var go = Box(rodzic, "kropki", x, y, w, h).gameObject;
            if (go.GetComponent<CanvasRenderer>() == null) go.AddComponent<CanvasRenderer>();
            var g = go.AddComponent<GrafikaKropki>();
            g.raycastTarget = false;
            return g;
        }

        /// Tekst rysowany od górnej krawędzi (y jest górą wiersza, nie linii bazowej).
        public static TextMeshProUGUI Tekst(
            Transform rodzic, string s, TMP_FontAsset f, float rozmiar, Color32 c,
            float x, float y, float w, float h,
            TextAlignmentOptions wyr = TextAlignmentOptions.TopLeft,
            float odstep = 0f, bool wersaliki = false,
            bool dopasuj = false, float min = 9f,
            bool zawijaj = false, float interlinia = 0f)
        {
            var go = Box(rodzic, "tekst", x, y, w, h).gameObject;
            var t = go.AddComponent<TextMeshProUGUI>();
            t.font = f;
            t.fontSize = rozmiar;
            t.color = c;
            t.alignment = wyr;
            t.characterSpacing = odstep;
            t.lineSpacing = interlinia;
            // Without zawijaj the text stays on one line, and overflow lets it run past the box
            // instead of being cut. The box width is therefore a layout size, not a clip.
            t.textWrappingMode = zawijaj ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            t.richText = true;
            t.raycastTarget = false;
            t.margin = Vector4.zero;
            t.extraPadding = true;
            if (wersaliki) t.fontStyle |= FontStyles.UpperCase;
            if (dopasuj)
            {
                // Autorozmiar tylko w dół — górnym limitem jest zadany rozmiar.
                t.enableAutoSizing = true;
                t.fontSizeMax = rozmiar;
                t.fontSizeMin = min;
            }
            t.text = s;
            return t;
        }

        /// Odległość linii bazowej od góry wiersza o wysokości `lh` (w jednostkach rozmiaru; domyślnie lineHeight z face).
        public static float Bazowa(TMP_FontAsset f, float rozmiar, float lh = -1f)
        {
            // With no font, the baseline is placed at 0.9 of the size.
            if (f == null) return rozmiar * 0.9f;
            var fi = f.faceInfo;
            // Max(1, pointSize) keeps the division valid for a face with a zero point size.
            float p = Mathf.Max(1f, fi.pointSize);
            float asc = fi.ascentLine / p, dsc = -fi.descentLine / p;
            // Ascent and descent are divided by pointSize to become fractions of the size. The
            // ascent+descent band is centred in the line height, and the baseline sits one ascent
            // below the band's top. With pointSize 100, ascent 80, descent -20, line height 120
            // and size 40: (1.2 - 1.0) × 0.5 + 0.8 = 0.9, so 36 units. With lh = 1 the result is
            // 32.
            return (((lh > 0f ? lh : fi.lineHeight / p) - (asc + dsc)) * 0.5f + asc) * rozmiar;
        }

        /// Jeden krok między wierszami tego fontu (lineHeight z face), zamiast stałego `fontSize * 1.2`.
        public static float Wiersz(TMP_FontAsset f, float rozmiar)
        {
            if (f == null) return rozmiar * 1.2f;
            var fi = f.faceInfo;
            // Uses the same scaling as Bazowa: line height 120 at point size 100 gives 48 for size
            // 40. Without a font it falls back to 1.2 × size.
            return fi.lineHeight / Mathf.Max(1f, fi.pointSize) * rozmiar;
        }

        /// <summary>
        /// Chooses which point of the text x refers to: the left edge, the centre or the right
        /// edge.
        /// </summary>
        public enum Kotwica { Lewo, Srodek, Prawo }

        /// Tekst ustawiany po linii bazowej (yb — linia bazowa).
        public static TextMeshProUGUI TekstB(
            Transform rodzic, string s, TMP_FontAsset f, float rozmiar, Color32 c,
            float x, float yb, float w, Kotwica k = Kotwica.Lewo,
            float odstep = 0f, bool wersaliki = false, bool szukajRozmiaru = false, float min = 8f)
        {
            // The box is 2.6 × size tall and centred on yb, which leaves room for ascenders and
            // descenders. The baseline alignment options are paired with this centring so that the
            // baseline falls on yb.
            float bbox = rozmiar * 2.6f;
            // x becomes the box's left edge. With x = 540 and w = 200, Srodek starts the box at
            // 440 and Prawo at 340.
            float lx = k == Kotwica.Lewo ? x : k == Kotwica.Prawo ? x - w : x - w / 2f;
            var wyr = k == Kotwica.Lewo ? TextAlignmentOptions.BaselineLeft
                    : k == Kotwica.Prawo ? TextAlignmentOptions.BaselineRight
                    : TextAlignmentOptions.Baseline;
            // szukajRozmiaru turns on downward auto-sizing, with min as the floor.
            return Tekst(rodzic, s, f, rozmiar, c, lx, yb - bbox * 0.5f, w, bbox, wyr, odstep, wersaliki, szukajRozmiaru, min);
        }

        public static float Szer(TextMeshProUGUI t)
        {
            t.ForceMeshUpdate();
            // The huge limits keep wrapping from narrowing the preferred width.
            return t.GetPreferredValues(t.text, 100000f, 100000f).x;
        }

        public static float Szer(Transform rodzic, string s, TMP_FontAsset f, float rozmiar, float odstep = 0f, bool wersaliki = false)
        {
            // A transparent 10×10 text is created under rodzic only for measuring and is destroyed
            // straight away with DestroyImmediate, so nothing is left in the hierarchy.
            var t = Tekst(rodzic, s, f, rozmiar, new Color32(0, 0, 0, 0), 0f, 0f, 10f, 10f, TextAlignmentOptions.TopLeft, odstep, wersaliki);
            float w = Szer(t);
            UnityEngine.Object.DestroyImmediate(t.gameObject);
            return w;
        }

        /// Zdjęcie wypełniające prostokąt bez deformacji — przycinamy proporcje uv zamiast rozciągnąć.
        /// `zoom` powiększa zdjęcie wewnątrz obszaru, `fx`/`fy` to ognisko (0..1): 0/0 lewy/górny,
        /// 0,5/0,5 środek, 0/1 lewy/dolny.
        public static RawImage Foto(Transform rodzic, Texture tex, float x, float y, float w, float h,
            float fx = 0.5f, float fy = 0.5f, float zoom = 1f)
        {
            var img = Box(rodzic, "foto", x, y, w, h).gameObject.AddComponent<RawImage>();
            img.raycastTarget = false;
            img.texture = Surowa(tex);
            // A white tint stays 255 after encoding, because the table maps 255 to 255. The
            // photo's colours are therefore unchanged.
            img.color = Wierzcholek(new Color32(255, 255, 255, 255));
            if (tex != null && tex.width > 0 && tex.height > 0)
            {
                // The uv is cropped on the axis where the photo is relatively larger, so the image
                // covers the box without stretching. A 1920×1080 photo in a 1080×1920 box has src
                // 1.78 and target 0.56, so uw is about 0.32 and uh is 1. Zoom 2 halves them to
                // 0.16 and 0.5.
                float target = w / h;
                float src = (float)tex.width / tex.height;
                float uw = 1f, uh = 1f;
                if (src > target) uw = target / src; else uh = src / target;
                uw /= zoom; uh /= zoom;
                // The leftover uv range is split by the focus point. Because uv y counts from the
                // bottom, 1 - fy is used so that fy 0 means the top. Continuing the example with
                // fx = fy = 0.5, the rect starts at about (0.42, 0.25).
                img.uvRect = new Rect((1f - uw) * fx, (1f - uh) * (1f - fy), uw, uh);
            }
            else
            {
                // Brak zdjęcia — nie zostawia białego prostokąta, tylko ciemny placeholder.
                img.color = Wierzcholek(new Color32(20, 26, 40, 255));
            }
            return img;
        }

        /// Logo w oryginalnej proporcji. `x` to lewa, `y` to górna krawędź.
        public static Graphic Logo(Transform rodzic, Sprite s, float x, float y, float h, bool doPrawej = false, bool wysrodkuj = false)
        {
            // With no sprite, nothing is created and null is returned, so callers must handle a
            // null result.
            if (s == null) return null;
            // Width follows the sprite's own aspect, and Max(1, height) prevents dividing by zero.
            // A 400×100 sprite at h 60 is 240 wide.
            float w = h * s.rect.width / Mathf.Max(1f, s.rect.height);
            // doPrawej turns x into the right edge, and wysrodkuj turns it into the centre.
            if (doPrawej) x -= w;
            if (wysrodkuj) x -= w * 0.5f;
            var go = Box(rodzic, "logo", x, y, w, h).gameObject;
            // On the gamma path the sprite is drawn as a RawImage over its raw texture copy. Its
            // uv rect is the sprite's texture rectangle divided by the texture size, so sprites
            // packed into a larger texture still show only their own area.
            if (GrafikaRender.Gamma && s.texture != null)
            {
                // RawImage z surową teksturą i wycinkiem sprite'a w uv.
                var ri = go.AddComponent<RawImage>();
                ri.texture = Surowa(s.texture);
                var r = s.textureRect;
                ri.uvRect = new Rect(r.x / s.texture.width, r.y / s.texture.height,
                                     r.width / s.texture.width, r.height / s.texture.height);
                ri.color = Wierzcholek(new Color32(255, 255, 255, 255));
                ri.raycastTarget = false;
                return ri;
            }
            var img = go.AddComponent<Image>();
            img.sprite = s;
            img.preserveAspect = true;
            img.raycastTarget = false;
            return img;
        }

        public static float LogoSzer(Sprite s, float h)
        {
            // Uses the same width formula as Logo, so a layout can reserve space before the logo
            // is created.
            return s == null ? 0f : h * s.rect.width / Mathf.Max(1f, s.rect.height);
        }

        /// Pasek partnerów na środku u dołu; zwraca dolną krawędź paska. Bez paska pomijany.
        public static float Partnerzy(Transform rodzic, Texture pasek, float cx, float yb, float maxW, float maxH,
            TMP_FontAsset f, float px, Color32 kolor)
        {
            // With no usable strip, nothing is drawn and yb is returned unchanged, so the caller's
            // layout continues from the same line.
            if (pasek == null || pasek.width <= 0 || pasek.height <= 0) return yb;
            // The caption is centred on cx with its baseline on yb. It is uppercase and
            // letter-spaced by 0.18 × px.
            TekstB(rodzic, "PARTNERZY", f, px, kolor, cx, yb, maxW, Kotwica.Srodek, 0.18f * px, true);
            float asp = (float)pasek.width / pasek.height;
            // The strip keeps its aspect and fits inside maxW × maxH. A 1520×76 strip (aspect 20)
            // with maxW 760 and maxH 36 gets h 36 and w 720.
            float h = Mathf.Min(maxH, maxW / asp), w = h * asp;
            // The strip's top is 0.45 × px below the caption baseline. With px 14 that is 6.3, so
            // the returned bottom in the example is yb + 42.3.
            float ybP = yb + 0.45f * px;
            var ri = Box(rodzic, "partnerzy", cx - w * 0.5f, ybP, w, h).gameObject.AddComponent<RawImage>();
            ri.raycastTarget = false;
            ri.texture = Surowa(pasek);
            ri.color = Wierzcholek(new Color32(255, 255, 255, 255));
            return ybP + h;
        }

        /// Partnerzy powyżej linii `dol` — dolna krawędź paska wypada na `dol`,
        /// niezależnie od tego, co jest nad nim.
        public static void PartnerzyNad(Transform rodzic, Texture pasek, float dol, TMP_FontAsset f, Color32 kolor,
            float maxW = 760f, float maxH = 36f, float px = 14f)
        {
            if (pasek == null || pasek.width <= 0 || pasek.height <= 0) return;
            float asp = (float)pasek.width / pasek.height;
            float h = Mathf.Min(maxH, maxW / asp);
            // The strip height is recomputed as in Partnerzy, so the baseline can be set to dol -
            // h - 0.45 × px, which puts the strip's bottom on dol. 540 is the horizontal centre of
            // the 1080-wide canvas.
            Partnerzy(rodzic, pasek, 540f, dol - h - 0.45f * px, maxW, maxH, f, px, kolor);
        }

        /// Partnerzy poniżej linii `gora`: podpis i pasek zaczynają się tuż pod nią.
        public static void PartnerzyPod(Transform rodzic, Texture pasek, float gora, TMP_FontAsset f, Color32 kolor,
            float maxW = 760f, float maxH = 36f, float px = 14f)
        {
            if (pasek == null || pasek.width <= 0 || pasek.height <= 0) return;
            // The caption baseline is placed px below gora, so the strip's bottom lands at gora +
            // px + 0.45 × px + h.
            Partnerzy(rodzic, pasek, 540f, gora + px, maxW, maxH, f, px, kolor);
        }
        public static float PartnerzyWys(Texture pasek, float maxW, float maxH, float px)
        {
            if (pasek == null || pasek.width <= 0 || pasek.height <= 0) return 0f;
            float asp = (float)pasek.width / pasek.height;
            // Equals the height PartnerzyPod occupies below its gora line, and returns 0 whenever
            // no strip would be drawn.
            return px + 0.45f * px + Mathf.Min(maxH, maxW / asp);
        }

        /// <summary>
        /// Holds the fonts, sizes and colours that Liczba uses: fv, sv and cv for the value, fu, su
        /// and cu for the unit, and fl, sl and cl for the label.
        /// </summary>
        public sealed class StylLiczby
        {
            public TMP_FontAsset fv, fu, fl;
            public float sv, su, sl;
            public float odstepV, odstepL;
            /// <summary>
            /// The gap between value and unit. It is also counted in the unit's width when fitting
            /// the row to maks.
            /// </summary>
            public float przerwaU = 6f;
            /// <summary>
            /// The line height passed to Bazowa for the value, in units of its size. A value of 1
            /// makes the row exactly as tall as the size.
            /// </summary>
            public float lhV = 1f;
            /// <summary>
            /// When true, the unit shrinks together with the value if the row is too wide. When
            /// false, only the value shrinks.
            /// </summary>
            public bool jednostkaSkaluje = true;
            public bool podpisWersaliki = true;
            public Color32 cv, cu, cl;
            public Kotwica k;
        }

        /// Wiersz liczba+jednostka+podpis. `yTop` to górna krawędź wiersza wartości,
        /// `x` to lewa krawędź przy Lewo, oś środka przy Srodek, prawa krawędź przy Prawo.
        /// `szerPodpisu` to szerokość pola podpisu do środkowania — łańcuch potrafi być
        /// dłuższy niż wartość nad nim, więc jego środek to nie to samo co środek liczby.
        public static float Liczba(Transform rodzic, GrafikaLiczba l, float x, float yTop, float maks, StylLiczby st,
            float ybL = -1f, float szerPodpisu = -1f)
        {
            float sv = st.sv, su = st.su;
            float wv = Szer(rodzic, l.v, st.fv, sv, st.odstepV);
            // The unit's width includes przerwaU and is zero when there is no unit text.
            float wu = string.IsNullOrEmpty(l.u) ? 0f : Szer(rodzic, l.u, st.fu, su) + st.przerwaU;
            // Bez jednostkaSkaluje zmniejsza się tylko wartość, jednostka zostaje w pełnym rozmiarze.
            if (maks > 0f && wv + wu > maks && wv > 0f)
            {
                // With wv 300, wu 100 and maks 320: under jednostkaSkaluje both shrink by 0.8, to
                // 240 and 80. Without it, only the value shrinks, by (320 - 100) / 300 ≈ 0.73, and
                // never below 0.3.
                float f = st.jednostkaSkaluje ? maks / (wv + wu) : Mathf.Max(0.3f, (maks - wu) / wv);
                sv *= f; wv *= f;
                if (st.jednostkaSkaluje) { su *= f; wu *= f; }
            }

            // The baseline offset is proportional to the possibly reduced size, so shrinking the
            // value also moves its baseline up.
            float ybV = yTop + Bazowa(st.fv, sv, st.lhV);
            float wsz = wv + wu;
            // The combined width decides the left edge for all three anchors, so value and unit
            // move together as one block.
            float lewaV = st.k == Kotwica.Lewo ? x : st.k == Kotwica.Srodek ? x - wsz * 0.5f : x - wsz;
            // The box gets 40 units beyond the measured width, and the unit shares the value's
            // baseline.
            TekstB(rodzic, l.v, st.fv, sv, st.cv, lewaV, ybV, wv + 40f, Kotwica.Lewo, st.odstepV);
            if (wu > 0f)
                TekstB(rodzic, l.u, st.fu, su, st.cu, lewaV + wv + st.przerwaU, ybV, wu + 40f);
            // The label is drawn only for a positive ybL and non-empty text. Its width is
            // szerPodpisu, else maks, else 400, and it auto-sizes down to 7.
            if (ybL > 0f && !string.IsNullOrEmpty(l.l))
            {
                float maksP = szerPodpisu > 0f ? szerPodpisu : maks > 0f ? maks : 400f;
                TekstB(rodzic, l.l, st.fl, st.sl, st.cl, x, ybL, maksP, st.k,
                    st.odstepL, st.podpisWersaliki, true, 7f);
            }
            // Returns the value size actually used, which is below st.sv whenever the row had to
            // shrink.
            return sv;
        }
    }

    /// Wielokąty i prostokąty rysowane jako meshe — do wykresów i diagramów,
    /// które bez tego rysują się setkami osobnych obiektów.
    [ExecuteAlways]
    public class GrafikaWykres : MaskableGraphic
    {
        /// <summary>
        /// Each shape appends its vertices and triangle indices to these lists. Nothing reaches the
        /// screen until Gotowe marks the mesh dirty.
        /// </summary>
        readonly List<UIVertex> vs = new List<UIVertex>();
        readonly List<int> ids = new List<int>();

        public int Wierzcholki { get { return vs.Count; } }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // An empty list leaves the cleared mesh, so the graphic draws nothing.
            if (vs.Count == 0) return;
            vh.AddUIVertexStream(vs, ids);
        }

        public void Gotowe() { SetVerticesDirty(); }

        /// <summary>
        /// Converts top-left, y-down coordinates into the rect's local space. With the top-left
        /// pivot set by Box, xMin and yMax are 0, so P(10, 20) becomes (10, -20).
        /// </summary>
        Vector3 P(float x, float y)
        {
            var r = rectTransform.rect;
            return new Vector3(r.xMin + x, r.yMax - y, 0f);
        }

        /// <summary>
        /// Appends one vertex with its colour already passed through Wierzcholek, and returns its
        /// index for Tri.
        /// </summary>
        int V(float x, float y, Color32 c)
        {
            var v = UIVertex.simpleVert;
            v.position = P(x, y);
            v.color = GrafikaUi.Wierzcholek(c);
            vs.Add(v);
            return vs.Count - 1;
        }

        void Tri(int a, int b, int c) { ids.Add(a); ids.Add(b); ids.Add(c); }

        public void Prostokat(float x, float y, float w, float h, Color32 c)
        {
            if (w <= 0f || h <= 0f) return;
            // Corners run clockwise from top-left in y-down coordinates, and the quad is split
            // along the a–d diagonal. Zero or negative sizes add nothing.
            int a = V(x, y, c), b = V(x + w, y, c), d = V(x + w, y + h, c), e = V(x, y + h, c);
            Tri(a, b, d); Tri(a, d, e);
        }

        /// Gradient pionowy: góra `gora`, dół `dol`.
        public void Gradient(float x, float y, float w, float h, Color32 gora, Color32 dol)
        {
            if (w <= 0f || h <= 0f) return;
            // The top vertices take gora and the bottom ones take dol, so the colour is
            // interpolated between them.
            int a = V(x, y, gora), b = V(x + w, y, gora), d = V(x + w, y + h, dol), e = V(x, y + h, dol);
            Tri(a, b, d); Tri(a, d, e);
        }

        /// Wypukły wielokąt z fanu — punkty w kolejności obejścia.
        public void Wielokat(IList<Vector2> pts, Color32 c)
        {
            // Vertices are appended one after another, so s + i indexes point i. A fan from the
            // first point fills only convex outlines correctly.
            if (pts.Count < 3) return;
            int s = V(pts[0].x, pts[0].y, c);
            for (int i = 1; i < pts.Count; i++) V(pts[i].x, pts[i].y, c);
            for (int i = 1; i < pts.Count - 1; i++) Tri(s, s + i, s + i + 1);
        }

        /// Równoległobok: górna krawędź jest przesunięta o `s` w prawo.
        public void Rownoleglobok(float x, float y, float w, float h, float s, Color32 c)
        {
            // With a positive s the shape leans right: the top edge runs from x + s to x + w, and
            // the bottom edge from x to x + w - s.
            Wielokat(new Vector2[] { new Vector2(x + s, y), new Vector2(x + w, y), new Vector2(x + w - s, y + h), new Vector2(x, y + h) }, c);
        }

        /// Pole pod łamaną, do poziomu `dno`.
        public void PodLinia(IList<Vector2> pts, float dno, Color32 c)
        {
            // Each pair of neighbouring points gets its own quad down to dno, with its own four
            // vertices.
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                var a = pts[i]; var b = pts[i + 1];
                int p = V(a.x, a.y, c), q = V(b.x, b.y, c), r = V(b.x, dno, c), s = V(a.x, dno, c);
                Tri(p, q, r); Tri(p, r, s);
            }
        }

        /// Pole nad łamaną, od poziomu `gora`.
        public void NadLinia(IList<Vector2> pts, float gora, Color32 c)
        {
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                var a = pts[i]; var b = pts[i + 1];
                // Mirrors PodLinia: each quad spans from the gora level down to the polyline.
                int p = V(a.x, gora, c), q = V(b.x, gora, c), r = V(b.x, b.y, c), s = V(a.x, a.y, c);
                Tri(p, q, r); Tri(p, r, s);
            }
        }

        /// Odcinek od `a` do `b` o grubości `g` jako obrócony prostokąt.
        public void Odcinek(Vector2 a, Vector2 b, float g, Color32 c)
        {
            var d = b - a;
            float len = d.magnitude;
            if (len < 0.0001f) return;
            // n is the unit normal scaled to half the thickness, so the rectangle extends g / 2 on
            // each side. Segments shorter than 0.0001 are skipped before dividing by their length.
            var n = new Vector2(-d.y, d.x) / len * (g * 0.5f);
            int p = V(a.x + n.x, a.y + n.y, c), q = V(b.x + n.x, b.y + n.y, c);
            int r = V(b.x - n.x, b.y - n.y, c), s = V(a.x - n.x, a.y - n.y, c);
            Tri(p, q, r); Tri(p, r, s);
        }

        /// Linia łamana: odcinki + okrągłe złączenia w wierzchołkach przy grubości od 2,2.
        public void Linia(IList<Vector2> pts, float g, Color32 c, bool lacz = true)
        {
            for (int i = 0; i + 1 < pts.Count; i++) Odcinek(pts[i], pts[i + 1], g, c);
            if (!lacz || g < 2.2f) return;
            // Circles fill the gaps at interior corners only, at half the thickness with 8
            // segments. They are skipped for lines thinner than 2.2 or when lacz is false.
            for (int i = 1; i + 1 < pts.Count; i++) Kolo(pts[i].x, pts[i].y, g * 0.5f, c, 8);
        }

        /// Linia przerywana: naprzemienne kreski i przerwy po długości łamanej.
        public void LiniaPrzerywana(IList<Vector2> pts, float g, float kreska, float przerwa, Color32 c)
        {
            // dl and rysuj carry over between segments, so the pattern continues around corners
            // instead of restarting. With kreska 10, przerwa 5 and a first segment 12 long, a
            // 10-long dash is drawn, then 2 of the gap, and the next segment begins with the
            // remaining 3 of gap.
            float dl = 0f;
            bool rysuj = true;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                var a = pts[i]; var b = pts[i + 1];
                float len = Vector2.Distance(a, b);
                float t = 0f;
                while (t < len)
                {
                    float d = Mathf.Min((rysuj ? kreska : przerwa) - dl, len - t);
                    if (rysuj) Odcinek(Vector2.Lerp(a, b, t / len), Vector2.Lerp(a, b, (t + d) / len), g, c);
                    t += d; dl += d;
                    // The 0.001 tolerance switches phase despite float rounding, so no tiny
                    // remainder of a phase is left over.
                    if (dl >= (rysuj ? kreska : przerwa) - 0.001f) { dl = 0f; rysuj = !rysuj; }
                }
            }
        }

        /// Pozioma linia przerywana.
        public void Przerywana(float x0, float x1, float y, float g, float kreska, float przerwa, Color32 c)
        {
            // Dashes repeat every kreska + przerwa from x0, and the last one is clipped at x1.
            for (float x = x0; x < x1; x += kreska + przerwa)
                Prostokat(x, y - g * 0.5f, Mathf.Min(kreska, x1 - x), g, c);
        }

        /// Pionowa linia przerywana.
        public void PrzerywanaPion(float x, float y0, float y1, float g, float kreska, float przerwa, Color32 c)
        {
            // The vertical counterpart of Przerywana, clipped at y1.
            for (float y = y0; y < y1; y += kreska + przerwa)
                Prostokat(x - g * 0.5f, y, g, Mathf.Min(kreska, y1 - y), c);
        }

        /// Koło wypełnione.
        public void Kolo(float cx, float cy, float r, Color32 c, int seg = 24)
        {
            if (r <= 0f) return;
            int s = V(cx, cy, c);
            // The rim has seg + 1 vertices because the first and last coincide at angles 0 and 2π,
            // which closes the fan. With seg 24 that makes 26 vertices and 24 triangles around the
            // centre vertex.
            for (int i = 0; i <= seg; i++)
            {
                float a = i * Mathf.PI * 2f / seg;
                V(cx + Mathf.Cos(a) * r, cy + Mathf.Sin(a) * r, c);
                if (i > 0) Tri(s, s + i, s + i + 1);
            }
        }

        /// Dwa koła współśrodkowe: obwódka i wnętrze.
        public void Znacznik(float cx, float cy, float r, Color32 srodek, Color32 obwodka, float g)
        {
            // The outer circle is added first and the inner one after it, so the later triangles
            // cover its middle and leave a ring of width g.
            Kolo(cx, cy, r + g, obwodka);
            Kolo(cx, cy, r, srodek);
        }
    }

    /// Historia pozycji i strat w czasie — próbkowana ze stanu wyścigu co kilometr.
    public static class GrafikaWyscigLog
    {
        /// <summary>
        /// Shared static state: index k of both lists holds the sample for kilometre k of the
        /// current run.
        /// </summary>
        static readonly List<int> poz = new List<int>();
        static readonly List<float> strata = new List<float>();
        static int km = -1;

        /// <summary>
        /// Setting km to -1 makes the first Punkt call after Start record kilometre 0.
        /// </summary>
        public static void Start() { poz.Clear(); strata.Clear(); km = -1; }

        /// Strata do najdalej prowadzącego rywala w sekundach (odległość / prędkość, co najmniej 3 m/s).
        public static void Punkt(float d, int miejsce, List<float> rywale, float v)
        {
            // Negative distances count as 0. A call records anything only when it reaches a new
            // whole kilometre and gives a positive place.
            int nowe = Mathf.FloorToInt(Mathf.Max(0f, d) / 1000f);
            if (nowe <= km || miejsce <= 0) return;
            float za = d;
            if (rywale != null) foreach (var r in rywale) if (r > za) za = r;
            // The loss is the gap to the furthest rival, converted to seconds at the current speed
            // but assuming at least 3 m/s. 120 m behind at 6 m/s gives 20 s, and at 2 m/s gives 40
            // s. With no rival ahead the loss is 0.
            float s = za > d ? (za - d) / Mathf.Max(3f, v) : 0f;
            // A jump over several kilometres fills every skipped kilometre with the same sample.
            // Right after Start, d = 2500 adds three entries, for kilometres 0, 1 and 2.
            while (km < nowe) { km++; poz.Add(miejsce); strata.Add(Mathf.Round(s)); }
        }

        /// <summary>
        /// ToArray returns new arrays, so callers cannot change the log through them.
        /// </summary>
        public static int[] Pozycje() { return poz.ToArray(); }
        public static float[] Straty() { return strata.ToArray(); }
    }
}
