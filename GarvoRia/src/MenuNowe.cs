/*
 * Builds the new title-screen interface on Unity UI. A gate, read once per run from a command-line
 * argument or a small file, decides whether the new menu is on, and a failure can switch it off
 * for the rest of the run. Static factory methods create the shared widgets, mostly placed through
 * Pusty in top-left design coordinates on a 1920x1080 frame. Builders such as GuzikZnak,
 * WierszLiczby, Chip, Suwak, Przelacznik and Kafelek return small holder objects, which the
 * matching Ustaw... methods later recolour or lay out again; base colours go through MenuNoweHover
 * where one is attached. Gradient, glow and cursor textures are generated on first use and cached
 * in static fields, and the phone and tablet helpers work out format, scale, safe-area insets and
 * touch padding from the screen-space corners of rect transforms.
 */
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    // =================== MenuNowe ===================
    // Nowy ekran tytułowy: ramka projektowa 1920x1080 skalowana do ekranu oraz wspólne
    // klocki interfejsu (kolory, kroje, guziki, wiersze, chipy, suwaki, przełączniki).
    // Przełącznik awaryjny: argument -garvoria-menu2 z wartością off/0 albo plik menu2.txt
    // z 0 w katalogu danych; awaria w trakcie (WylaczPoAwarii) oddaje drogę dotychczasowemu ekranowi.
    public static class MenuNowe
    {
        // ------------------------------------------------------------- brama
        static int stan = -1;
        /// <summary>
        /// Reads the gate lazily on first access and caches it in stan as 1 or 0, where -1 means
        /// not read yet. WylaczPoAwarii sets stan to 0, so after a failure this stays false for the
        /// rest of the run, whatever the argument or file say.
        /// </summary>
        public static bool Wlaczone
        {
            get
            {
                if (stan < 0) stan = Czytaj() ? 1 : 0;
                return stan == 1;
            }
        }

        /// <summary>
        /// Set only by WylaczPoAwarii, because the setter is private. Once it is true, ProbaAwarii
        /// stops throwing, so a self-test failure is raised at most once per run.
        /// </summary>
        public static bool Awaria { get; private set; }

        // Wyjątek w nowym menu wyłącza je do końca uruchomienia i przywraca dotychczasowe.
        public static void WylaczPoAwarii(string gdzie, System.Exception e)
        {
            Awaria = true;
            stan = 0;
            Debug.LogError("[menu2] AWARIA (" + gdzie + "), nowe menu wyłączone do końca " +
                "uruchomienia, wraca dotychczasowe: " + e);
            // Teardown comes after the gate is closed, so any check of Wlaczone made while the new
            // screen is being removed already sees false.
            MenuGlowne2.Zdejmij();
        }

        // Samotest zabezpieczenia (argument -garvoria-menu2awaria <krok>): tylko wprost
        // nazwanemu krokowi rzucamy świadomy wyjątek.
        internal static void ProbaAwarii(string co)
        {
            if (Awaria) return;
            // Matches only the argument that directly follows -garvoria-menu2awaria. With
            // arguments -garvoria-menu2awaria tlo, ProbaAwarii("tlo") throws and every other step
            // name returns normally. The i + 1 check keeps a trailing flag that has no value from
            // indexing past the array.
            var a = System.Environment.GetCommandLineArgs();
            int i = System.Array.IndexOf(a, "-garvoria-menu2awaria");
            if (i >= 0 && i + 1 < a.Length && a[i + 1] == co)
                throw new System.InvalidOperationException("próba zabezpieczenia nowego menu: " + co);
        }

        /// <summary>
        /// True only when the new menu is really active (the gate is on, plus the mobile gate on
        /// mobile platforms) and the format resolves to the desktop layout.
        /// </summary>
        public static bool Komputer { get { return Aktywne && Format == FormatMenu.Komputer; } }

        /// <summary>
        /// The command-line argument takes precedence over the file. The loop stops at a.Length -
        /// 1, so a value always follows the flag, and only the exact values off and 0 disable the
        /// menu. Without the argument, a menu2.txt whose trimmed content is exactly 0 disables it;
        /// any other content keeps it on.
        /// </summary>
        static bool Czytaj()
        {
            try
            {
                var a = System.Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length - 1; i++)
                    if (a[i] == "-garvoria-menu2") return a[i + 1] != "off" && a[i + 1] != "0";
                string p = System.IO.Path.Combine(Application.persistentDataPath, "menu2.txt");
                if (System.IO.File.Exists(p)) return System.IO.File.ReadAllText(p).Trim() != "0";
            }
            catch (System.Exception e) { Debug.LogWarning("[menu2] brama: " + e.Message); }
            // The default is on. A missing file, a missing argument, and an exception logged above
            // all end here.
            return true;
        }

        // ------------------------------------------------------------- stale
        public const float W = 1920f, H = 1080f;
        /// <summary>
        /// Slant ratio used by SkosDla: a shape of height h gets a horizontal slant of h * 0.1944,
        /// so a 44-high chip slants by about 8.55 units.
        /// </summary>
        public const float TanSkosu = 0.1944f;
        /// <summary>
        /// Hex takes channels in 0..255, so Hex(5, 11, 30) becomes about (0.0196, 0.0431, 0.1176,
        /// 1).
        /// </summary>
        public static readonly Color Granat = Hex(5, 11, 30);
        public static readonly Color Lim = Hex(202, 246, 3);
        public static readonly Color Niebieski = Hex(11, 92, 255);
        public static readonly Color Oliwka = Hex(92, 122, 18);
        public static readonly Color Odcinek = Hex(255, 138, 30);
        public static readonly Color Roz = Hex(255, 79, 139);
        public static readonly Color Tekst = Hex(238, 242, 255);
        public static readonly Color Tekst2 = Hex(169, 183, 220);
        public static readonly Color Podpis = Hex(142, 163, 214);
        public static readonly Color Jasny = Hex(201, 214, 250);
        public static readonly Color Ramka = Hex(36, 55, 111);
        /// <summary>
        /// Panel-type colours are written directly as floats with partial alpha, so they tint
        /// whatever lies beneath them instead of covering it.
        /// </summary>
        public static readonly Color Panel = new Color(0.043f, 0.086f, 0.22f, 0.93f);
        public static readonly Color Wiersz = new Color(0.051f, 0.102f, 0.255f, 0.90f);
        public static readonly Color Pole = new Color(0.039f, 0.082f, 0.204f, 0.88f);
        public static readonly Color Ciemny = new Color(0.02f, 0.043f, 0.118f, 0.6f);
        public static readonly Color KafelTlo = new Color(0.055f, 0.106f, 0.275f, 0.98f);
        public static readonly Color LimTlo = new Color(0.792f, 0.965f, 0.012f, 0.11f);

        /// <summary>
        /// Textures created or loaded on first use and then shared by every screen built in this
        /// run. kropki stays null when its resource is missing, and each Tlo call looks it up
        /// again.
        /// </summary>
        static Texture2D kropki, gradDol, gradBok, poswiata, lapka;
        // Wzór kursora łapki: X kontur, . wypełnienie
        static readonly string[] LapkaWzor = new string[] {
            "     XX          ",
            "    X..X         ",
            "    X..X         ",
            "    X..X         ",
            "    X..X         ",
            "    X..XXX       ",
            "    X..X..XXX    ",
            "    X..X..X..XX  ",
            "    X..X..X..X.X ",
            "XXX X..X..X..X..X",
            "X..XX........X..X",
            "X...X...........X",
            " X..X...........X",
            "  X.X...........X",
            "  X.............X",
            "   X............X",
            "   X...........X ",
            "    X..........X ",
            "    X..........X ",
            "     X........X  ",
            "     X........X  ",
            "     XXXXXXXXXX  ",
        };

        /// <summary>
        /// Lewa is the idle colour of the row bars, which WierszWyboru, Zakladka and UstawWybrany
        /// switch to Lim on hover or selection.
        /// </summary>
        public static readonly Color Czerwony = Hex(214, 58, 94);
        public static readonly Color Lewa = Hex(42, 63, 130);
        public static readonly Color Szary = Hex(147, 166, 216);
        public static readonly Color Pole2 = new Color(0.02f, 0.043f, 0.118f, 0.62f);
        public static readonly Color LimJedz = new Color(0.792f, 0.965f, 0.012f, 0.9f);

        /// <summary>
        /// Scratch array for GetWorldCorners, reused by NaEkranie instead of allocating on every
        /// call. Index 0 is the bottom-left corner and index 2 the top-right.
        /// </summary>
        static readonly Vector3[] rogi = new Vector3[4];

        static Color Hex(int r, int g, int b, float a = 1f)
        {
            return new Color(r / 255f, g / 255f, b / 255f, a);
        }

        // Ramka 1920x1080 na środku, skalowana tak, by zmieściła się w obszarze
        public static RectTransform Rama(Transform rodzic, Vector2 rozmiar)
        {
            var rama = EventUi.Rect("Rama", rodzic);
            // Anchors and pivot sit at the parent's centre, so scaling shrinks the frame around
            // the middle.
            rama.pivot = rama.anchorMax = rama.anchorMin = new Vector2(0.5f, 0.5f);
            rama.sizeDelta = new Vector2(W, H);
            rama.anchoredPosition = Vector2.zero;
            // k is the smaller ratio, so the whole 1920x1080 fits. For a 1280x1024 area, k =
            // min(0.667, 0.948) = 0.667, which leaves empty bands above and below.
            float k = Mathf.Min(rozmiar.x / W, rozmiar.y / H);
            // A ratio of 0.01 or less, such as one from a zero-sized area, falls back to scale 1
            // instead of collapsing the frame.
            rama.localScale = Vector3.one * (k > 0.01f ? k : 1f);
            return rama;
        }

        public static void Tlo(Transform rodzic, Vector2 rozmiar, bool lapKlikniecia)
        {
            Tlo(rodzic, rozmiar, lapKlikniecia, MenuNoweTlo.ScenaDomyslna);
        }

        /// <summary>
        /// Builds the background in layers: a solid fill, a glow texture tinted blue at half alpha
        /// and, when the dot texture loads, a dot layer at 30% alpha. The added layers never take
        /// raycasts; lapKlikniecia is passed only to the base fill.
        /// </summary>
        public static void Tlo(Transform rodzic, Vector2 rozmiar, bool lapKlikniecia, Vector4 scena)
        {
            var plyta = EventUi.Fill(rodzic, "Tlo", Hex(5, 13, 44), lapKlikniecia);
            var sw = EventUi.Rect("Poswiata", plyta.transform).gameObject.AddComponent<RawImage>();
            sw.texture = Poswiata; sw.raycastTarget = false;
            sw.color = new Color(0.05f, 0.22f, 0.86f, 0.5f);
            GameObject gwiazdy = null;
            if (kropki == null) kropki = Resources.Load<Texture2D>("OpcjeKadry/tlo");
            if (kropki != null)
            {
                var g = EventUi.Rect("Kropki", plyta.transform).gameObject.AddComponent<RawImage>();
                g.texture = kropki; g.raycastTarget = false;
                g.color = new Color(1f, 1f, 1f, 0.30f);
                // CoverUv receives the area's aspect ratio. When the height is 1 or less, 16:9
                // (1.7777778) is used instead of dividing by a near-zero height.
                g.uvRect = RouteEntry.CoverUv(kropki, rozmiar.y > 1f ? rozmiar.x / rozmiar.y : 1.7777778f);
                gwiazdy = g.gameObject;
            }
            // gwiazdy is still null here when the dot texture is missing, so the array given to
            // MenuNoweTlo.Zaloz can hold a null second entry.
            MenuNoweTlo.Zaloz(plyta.gameObject, scena, new GameObject[] { sw.gameObject, gwiazdy });
        }

        /// <summary>
        /// Radial glow built once as a 96x96 white texture. Its alpha falls off with distance from
        /// a centre at UV (0.5, 0.56); row 0 is the bottom, so that centre is slightly above the
        /// middle.
        /// </summary>
        static Texture2D Poswiata
        {
            get
            {
                if (poswiata != null) return poswiata;
                int n = 96;
                var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = "menu2_poswiata" };
                tex.wrapMode = TextureWrapMode.Clamp;
                poswiata = tex;
                var col = new Color32[n * n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        float dx = (x + 0.5f) / n - 0.5f, dy = (y + 0.5f) / n - 0.56f;
                        // d is scaled so that a distance of 0.52 UV reaches 1. The centre pixel
                        // gets alpha 255, a pixel 0.26 away gets f = 0.5, a = 0.25 and alpha 64,
                        // and anything past 0.52 is transparent.
                        float d = Mathf.Sqrt(dx * dx + dy * dy) / 0.52f;
                        float f = Mathf.Clamp01(1f - d);
                        float a = f * f;                    // kwadratowy spadek, miękki brzeg
                        col[y * n + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                    }
                tex.SetPixels32(col);
                // Apply with makeNoLongerReadable true uploads the pixels and drops the CPU copy,
                // so scripts cannot read or change the texture afterwards. The same holds for the
                // other generated gradients.
                tex.Apply(false, true);
                return poswiata;
            }
        }

        // Gradient spodu: pełny granat u dołu, przezroczysty wyżej
        public static Texture2D GradDol
        {
            get
            {
                if (gradDol != null) return gradDol;
                int n = 64;
                var t = new Texture2D(1, n, TextureFormat.RGBA32, false) { name = "menu2_grad_dol" };
                t.wrapMode = TextureWrapMode.Clamp;
                gradDol = t;
                var c = new Color32[n];
                for (int y = 0; y < n; y++)
                {
                    float u = (y + 0.5f) / n;                   // odległość od dołu, 0..1
                    // u is 0 at the bottom row. Alpha holds at 0.95 up to u = 0.16, then falls
                    // linearly to 0 at u = 0.66 and stays 0 above that. At u = 0.41 it is 0.5 *
                    // 0.95, or alpha 121.
                    float a = Mathf.Clamp01((1f - u - 0.34f) / 0.5f) * 0.95f;
                    c[y] = new Color32(8, 17, 44, (byte)Mathf.RoundToInt(a * 255f));
                }
                gradDol.SetPixels32(c);
                gradDol.Apply(false, true);
                return gradDol;
            }
        }

        // Gradient boczny: biały z lewej, przezroczysty z prawej
        public static Texture2D GradBok
        {
            get
            {
                if (gradBok != null) return gradBok;
                int n = 64;
                var t = new Texture2D(n, 1, TextureFormat.RGBA32, false) { name = "menu2_grad_bok" };
                t.wrapMode = TextureWrapMode.Clamp;
                gradBok = t;
                var c = new Color32[n];
                for (int x = 0; x < n; x++)
                    c[x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt((1f - x / 63f) * 255f));
                gradBok.SetPixels32(c);
                gradBok.Apply(false, true);
                return gradBok;
            }
        }

        // ------------------------------------------------------- podstawy
        public static RectTransform Pusty(Transform rodzic, string nazwa, float x, float y, float w, float h)
        {
            // Base placement helper used by most widgets below. Positions are top-left design
            // coordinates, with larger y lower, matching Y, which stores -y.
            var rt = EventUi.Rect(nazwa, rodzic);
            EventUi.TopLeft(rt, x, y, w, h);
            return rt;
        }

        public static Image Prost(Transform rodzic, string nazwa, float x, float y, float w, float h, Color c, bool klik = false)
        {
            // Raycasts are off by default, so decorative rectangles do not block clicks meant for
            // widgets beneath them. Pass klik true for surfaces that must receive input.
            var i = Pusty(rodzic, nazwa, x, y, w, h).gameObject.AddComponent<Image>();
            i.color = c; i.raycastTarget = klik;
            return i;
        }

        public static UiSlantRect Skos(Transform rodzic, string nazwa, float x, float y, float w, float h, Color c,
            float skos, bool klik = false, bool lewy = true, bool prawy = true)
        {
            var s = Pusty(rodzic, nazwa, x, y, w, h).gameObject.AddComponent<UiSlantRect>();
            // skos is a horizontal slant in units, not an angle. Any positive value sets skewDeg
            // to 45 and is stored as maxSkew; zero or a negative value gives skewDeg 0 and maxSkew
            // 0. lewy and prawy choose which ends get the slant.
            s.skewDeg = skos > 0f ? 45f : 0f;
            s.maxSkew = Mathf.Max(0f, skos);
            s.slantLeft = lewy; s.slantRight = prawy;
            s.color = c; s.raycastTarget = klik;
            return s;
        }

        // Obwódka z czterech pasków: góra, dół, lewo, prawo
        public static Image[] Obwodka(Transform rodzic, Color c, float gr = 2f)
        {
            var r = new Image[4];
            for (int i = 0; i < 4; i++)
            {
                var rt = EventUi.Rect("Ramka" + i, rodzic);
                bool poziomy = i < 2;
                // Bar 0 is anchored to the top edge, 1 to the bottom, 2 to the left and 3 to the
                // right. Horizontal bars stretch across the width with height gr, vertical bars
                // stretch down the height with width gr. All four sit inside the parent and
                // overlap at the corners.
                rt.anchorMin = new Vector2(i == 3 ? 1f : 0f, i == 0 ? 1f : 0f);
                rt.anchorMax = new Vector2(i == 2 ? 0f : 1f, i == 1 ? 0f : 1f);
                rt.pivot = new Vector2(i == 3 ? 1f : 0f, i == 0 ? 1f : 0f);
                rt.sizeDelta = poziomy ? new Vector2(0f, gr) : new Vector2(gr, 0f);
                rt.anchoredPosition = Vector2.zero;
                var img = rt.gameObject.AddComponent<Image>();
                img.color = c; img.raycastTarget = false;
                r[i] = img;
            }
            return r;
        }

        /// <summary>
        /// Null arrays and null or destroyed entries are skipped, because Unity objects compare
        /// equal to null after destruction.
        /// </summary>
        public static void Kolor(Image[] ramka, Color c)
        {
            if (ramka == null) return;
            foreach (var i in ramka)
                if (i != null) i.color = c;
        }

        public static TMP_Text Napis(Transform rodzic, string nazwa, string tekst, float x, float y, float w, float h,
            float rozmiar, Color c, TMP_FontAsset kroj, TextAlignmentOptions wyrownanie = TextAlignmentOptions.MidlineLeft,
            bool zawijaj = false)
        {
            // Text auto-sizes between rozmiar and a floor: 0.7 of it for wrapped text, 0.55 for a
            // single line, and never below 8. With rozmiar 20 and no wrapping the range is 11..20.
            var t = EventUi.Text(rodzic, nazwa, tekst, rozmiar, c, kroj, wyrownanie, zawijaj);
            EventUi.TopLeft(t.rectTransform, x, y, w, h);
            t.enableAutoSizing = true;
            t.fontSizeMax = rozmiar;
            t.fontSizeMin = Mathf.Max(8f, rozmiar * (zawijaj ? 0.7f : 0.55f));
            t.margin = Vector4.zero;
            // Ellipsis is set only when the box is tall enough for one line (1.35 x rozmiar) or
            // two wrapped lines (2.3 x rozmiar); for example rozmiar 20 unwrapped needs h >= 27.
            // Shorter boxes keep TMP's current overflow mode.
            if (h >= rozmiar * (zawijaj ? 2.3f : 1.35f)) t.overflowMode = TextOverflowModes.Ellipsis;
            return t;
        }

        /// <summary>
        /// These font shorthands read UiRuntimeFonts on every access instead of caching, so widgets
        /// built after a font change there get the new asset.
        /// </summary>
        public static TMP_FontAsset Tytul { get { return UiRuntimeFonts.Display; } }
        public static TMP_FontAsset TytulLzejszy { get { return UiRuntimeFonts.DisplaySemi; } }
        public static TMP_FontAsset Tekstowy { get { return UiRuntimeFonts.Body; } }
        public static TMP_FontAsset Gruby { get { return UiRuntimeFonts.Bold; } }

        /// <summary>
        /// Square symbol of side bok with raycasts off. grubosc is passed to UiZnak unchanged, and
        /// the object name includes the symbol name.
        /// </summary>
        public static UiZnak Znak(Transform rodzic, string znak, float x, float y, float bok, Color c, float grubosc = 2.4f)
        {
            var z = Pusty(rodzic, "Znak_" + znak, x, y, bok, bok).gameObject.AddComponent<UiZnak>();
            z.znak = znak; z.grubosc = grubosc;
            z.color = c; z.raycastTarget = false;
            return z;
        }

        // Pamięć gradientów wg kolorów i kierunku, żeby nie tworzyć tych samych tekstur wielokrotnie.
        static readonly Dictionary<string, Texture2D> gradienty = new Dictionary<string, Texture2D>();

        public static Texture2D GradTex(Color a, Color b, bool poziomy = false)
        {
            // The cache key joins both colours as RGBA hex plus p or v, so the same colour pair
            // gets separate horizontal and vertical textures. The t != null check rebuilds an
            // entry whose texture has been destroyed.
            string k = ColorUtility.ToHtmlStringRGBA(a) + ColorUtility.ToHtmlStringRGBA(b) + (poziomy ? "p" : "v");
            Texture2D t; if (gradienty.TryGetValue(k, out t) && t != null) return t;
            t = new Texture2D(poziomy ? 32 : 1, poziomy ? 1 : 32, TextureFormat.RGBA32, false)
            { name = "mn_grad_" + k, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            var px = new Color[32];
            for (int i = 0; i < 32; i++)
            {
                float u = i / 31f;
                // Horizontal gradients run from a at the left to b at the right. Vertical ones put
                // b at row 0, the bottom, so a ends up at the top. Pixel i uses u = i / 31, so
                // both end pixels get the exact colours.
                px[i] = poziomy ? Color.Lerp(a, b, u) : Color.Lerp(b, a, u);
            }
            t.SetPixels(px); t.Apply(false, true); gradienty[k] = t; return t;
        }

        public static RawImage Grad(Transform rodzic, string nazwa, float x, float y, float w, float h, Color a, Color b, bool poziomy = false, bool klik = false)
        {
            var img = Pusty(rodzic, nazwa, x, y, w, h).gameObject.AddComponent<RawImage>();
            img.texture = GradTex(a, b, poziomy); img.raycastTarget = klik;
            return img;
        }

        // Powierzchnia panelu: gradientowe wypełnienie z górnym limonkowym paskiem.
        public static RawImage Plyta(Transform rodzic, string nazwa, float x, float y, float w, float h, float alfaG = 0.94f, float alfaD = 0.90f, bool klik = true)
        {
            // The top colour uses alpha alfaG and the bottom alfaD. PlytaPrzewijana looks up the
            // 4-unit Lim strip by its name Gora, so the name must stay as it is.
            var g = Grad(rodzic, nazwa, x, y, w, h, MenuNowe.Hex(14, 27, 69, alfaG), MenuNowe.Hex(8, 17, 44, alfaD), false, klik);
            MenuNowe.Prost(g.transform, "Gora", 0, 0, w, 4, MenuNowe.Lim);
            return g;
        }

        // Nagłówek panelu i podpis sekcji
        public static TMP_Text NaglowekPanelu(Transform panel, string tekst, float x, float y, float w, float rozmiar = 25)
        {
            // The box is 1.3 x the size high, for example 32.5 for the default 25. That is under
            // Napis's 1.35 threshold, so no ellipsis is set.
            return Napis(panel, "Naglowek", tekst, x, y, w, rozmiar * 1.3f, rozmiar, Tekst, Tytul);
        }

        public static TMP_Text Sekcja(Transform rodzic, string tekst, float x, float y, float w, float rozmiar = 12.5f, bool znaczek = false)
        {
            // With znaczek, the label moves right by 32 and a 20x7 Lim slant is drawn at y +
            // rozmiar / 2 - 2, near the middle of the first line. Its slant is SkosDla(7) + 1,
            // about 2.36.
            float dx = 0;
            if (znaczek)
            {
                Skos(rodzic, "Znaczek_" + tekst, x, y + rozmiar * 0.5f - 2f, 20, 7, Lim, SkosDla(7) + 1, false, true);
                dx = 32;
            }
            var t = Napis(rodzic, "Sekcja_" + tekst, tekst, x + dx, y, w - dx, rozmiar * 1.6f, rozmiar, Podpis, Tytul);
            t.characterSpacing = 3;
            return t;
        }

        // Wiersz liczby: tło gradientowe, pasek z lewej, ikona w ciemnym pudełku.
        public class WierszUi
        {
            /// <summary>
            /// Holder shared by three row kinds: WierszLiczby and WierszWyboru rows, Zakladka tabs
            /// and WierszTel rows. lewa is a left bar in the first kind and a top strip in the
            /// others. ik is null for tabs and phone rows, and WierszTel also leaves p null, so
            /// UstawWiersz needs a row from WierszLiczby or WierszWyboru. wybrany is set by
            /// UstawWybrany and read by the hover callbacks.
            /// </summary>
            public RectTransform rt;
            public RawImage tlo;
            public Image lewa, ik;
            public TMP_Text n, w, p;
            public bool wybrany;
        }

        // ikona z pliku w Resources/OpcjeIkony
        public static RawImage Ikona(Transform rodzic, string plik, float x, float y, float bok, Color c)
        {
            // A missing icon file makes the image fully transparent; without this, a RawImage with
            // no texture would draw a solid square of its colour.
            var i = Pusty(rodzic, "Ikona_" + plik, x, y, bok, bok).gameObject.AddComponent<RawImage>();
            i.texture = Resources.Load<Texture2D>("OpcjeIkony/" + plik);
            i.color = i.texture != null ? c : Color.clear;
            i.raycastTarget = false;
            return i;
        }

        public static RawImage Foto(Transform rodzic, string nazwa, float x, float y, float w, float h)
        {
            // Starts transparent with no texture; UstawFoto later assigns the picture and makes it
            // visible.
            var i = Pusty(rodzic, nazwa, x, y, w, h).gameObject.AddComponent<RawImage>();
            i.raycastTarget = false; i.color = Color.clear;
            return i;
        }

        // Zdjęcie docięte do proporcji pola; srodekY wybiera, która część wysokości zostaje.
        // Sprite z atlasu: uv jego prostokąta w całej teksturze.
        public static void UstawFoto(RawImage r, Sprite s, float srodekY = 0.5f, float alfa = 1f)
        {
            if (r == null) return;
            if (s == null || s.texture == null) { r.texture = null; r.color = Color.clear; return; }
            // Converts the sprite's pixel rectangle into normalised UV inside its atlas texture. A
            // 256x128 sprite at (512, 0) in a 1024x1024 texture gives (0.5, 0, 0.25, 0.125).
            var zrodlo = s.textureRect;
            UstawFoto(r, s.texture, new Rect(zrodlo.x / s.texture.width, zrodlo.y / s.texture.height,
                zrodlo.width / s.texture.width, zrodlo.height / s.texture.height), srodekY, alfa);
        }

        /// <summary>
        /// Crops the source UV rectangle to the box's aspect ratio, filling the box without
        /// stretching. zrodY is the source width in pixels, zrodX its height, zrod the source
        /// aspect and boxy the box aspect; a zero-sized box or source falls back to an aspect of 1.
        /// </summary>
        public static void UstawFoto(RawImage r, Texture t, Rect zrodlo, float srodekY = 0.5f, float alfa = 1f)
        {
            if (r == null) return;
            if (t == null) { r.texture = null; r.color = Color.clear; return; }
            var rect = r.rectTransform.rect;
            float boxy = rect.height > 0.5f ? rect.width / rect.height : 1f;
            float zrodY = zrodlo.width * t.width, zrodX = zrodlo.height * t.height;
            float zrod = zrodX > 0.5f ? zrodY / zrodX : 1f;
            var uv = zrodlo;
            // A 1600x900 source (aspect 1.778) in a 400x400 box (aspect 1.0) keeps 1.0 / 1.778 =
            // 0.5625 of the source width, centred, so uv.x moves in by 0.219 of it.
            if (zrod > boxy) // źródło szersze niż pole: boki obcięte
            {
                float sz = zrodlo.width * boxy / zrod;
                uv.x = zrodlo.x + (zrodlo.width - sz) * 0.5f; uv.width = sz;
            }
            else             // źródło wyższe niż pole: góra/dół obcięte
            {
                // Otherwise the height is cropped. Because UV y counts from the bottom, srodekY 1
                // keeps the bottom band, 0 the top band and 0.5 the middle. A 900x1600 source in a
                // square box keeps 0.5625 of the height, starting 0.4375 * (1 - srodekY) up.
                float wy = zrodlo.height * zrod / boxy;
                uv.y = zrodlo.y + (zrodlo.height - wy) * Mathf.Clamp01(1f - srodekY); uv.height = wy;
            }
            r.texture = t; r.uvRect = uv; r.color = new Color(1, 1, 1, alfa);
        }

        // ------------------------------------------------------- interaktywne
        // Klik + podświetlenie wskaźnikiem.
        public static MenuNoweHover Klik(Graphic g, UnityEngine.Events.UnityAction akcja)
        {
            // Adds a Button and a MenuNoweHover only when they are missing, so calling this again
            // on the same graphic reuses both but adds the action as one more listener.
            if (g == null) return null;
            g.raycastTarget = true;
            var b = g.gameObject.GetComponent<Button>();
            if (b == null) b = g.gameObject.AddComponent<Button>();
            // Transition None turns off the Button's own tinting, and navigation None keeps the
            // button out of automatic keyboard and pad navigation.
            b.targetGraphic = g; b.transition = Selectable.Transition.None;
            var nav = b.navigation; nav.mode = Navigation.Mode.None; b.navigation = nav;
            if (akcja != null) b.onClick.AddListener(akcja);
            var h = g.gameObject.GetComponent<MenuNoweHover>();
            if (h == null) h = g.gameObject.AddComponent<MenuNoweHover>();
            // jasny points at the clicked graphic. Builders that recolour something else on hover
            // set it to null afterwards and use Zmiana instead.
            h.jasny = g;
            return h;
        }

        // Guzik ze skosami, napis wcięty o stały margines od skosu z każdej strony.
        public static UiSlantRect Guzik(Transform rodzic, string nazwa, string napis,
            float x, float y, float w, float h, Color tlo, Color kolorNapisu, float rozmiar,
            UnityEngine.Events.UnityAction akcja, float skos = 9f)
        {
            // The text box starts skos + 4 in from each side, so with skos 9 and w 200 the label
            // gets x 13 and width 174.
            var s = Skos(rodzic, nazwa, x, y, w, h, tlo, skos, true);
            var t = Napis(s.transform, "Napis", napis, skos + 4f, 0, w - 2f * skos - 8f, h,
                rozmiar, kolorNapisu, Tytul, TextAlignmentOptions.Center);
            t.characterSpacing = 2;
            Klik(s, akcja);
            return s;
        }

        // Limonkowy znacznik WYBRANE z ptaszkiem w prawym górnym rogu rodzica
        public static RectTransform Wybrane(Transform rodzic, float prawy = 10f, float gora = -11f)
        {
            var rt = EventUi.Rect("Wybrane", rodzic);
            rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(1f, 1f);
            rt.sizeDelta = new Vector2(96f, 22f);
            // Anchored at the parent's top-right corner. anchoredPosition (-prawy, -gora) with the
            // default gora -11 lifts the badge 11 units above the parent's top edge, while
            // Kafelek's gora 14 puts it 14 units inside.
            rt.anchoredPosition = new Vector2(-prawy, -gora);
            var tlo = rt.gameObject.AddComponent<Image>();
            tlo.color = Lim; tlo.raycastTarget = false;
            Znak(rt, "ptaszek", 7f, 5f, 12f, Granat, 2f);
            var t = Napis(rt, "T", "WYBRANE", 22f, 0f, 70f, 22f, 11f, Granat, Gruby);
            t.characterSpacing = 4f;
            t.fontStyle = FontStyles.Bold;
            return rt;
        }

        // Kursor łapki nad klikalnymi elementami (poza urządzeniami mobilnymi)
        public static void Lapka(bool on)
        {
            // Does nothing on mobile platforms. Elsewhere, false restores the system cursor.
            if (BramevelPlatforma.Mobilna) return;
            if (!on) { Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto); return; }
            if (lapka == null)
            {
                var t = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "menu2_lapka" };
                t.wrapMode = TextureWrapMode.Clamp;
                t.filterMode = FilterMode.Point;
                lapka = t;
                var px = new Color32[32 * 32];
                for (int y = 0; y < 32; y++)
                    for (int x = 0; x < 32; x++)
                    {
                        // The 17-column by 22-row pattern is enlarged 1.4 times, so it fills about
                        // the left 24 columns and top 31 rows; samples past its edges are
                        // transparent. Rows are written from index 31 down because texture row 0
                        // is the bottom.
                        int wy = (int)(y / 1.4f), kx = (int)(x / 1.4f);
                        char z = wy < LapkaWzor.Length && kx < LapkaWzor[wy].Length ? LapkaWzor[wy][kx] : ' ';
                        px[(31 - y) * 32 + x] = z == 'X' ? new Color32(5, 11, 30, 255)
                            : z == '.' ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 0);
                    }
                lapka.SetPixels32(px);
                lapka.Apply(false, false);
            }
            // Unity measures the hotspot from the image's top-left corner. (8, 1) falls inside the
            // first pattern row, whose X cells at columns 5 and 6 cover pixels 7 to 9.
            Cursor.SetCursor(lapka, new Vector2(8f, 1f), CursorMode.Auto);
        }

        // Jedno miejsce po przecinku, polski przecinek dziesiętny
        public static string L1(double v)
        {
            // Formats with the invariant culture and then swaps the point for a comma, so the
            // result does not depend on the device locale; 12.34 gives 12,3.
            return v.ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',');
        }

        /// <summary>
        /// Searches every Image under korzen, inactive ones included, and returns the first sprite
        /// whose name matches exactly. Returns null when nothing matches or korzen is null.
        /// </summary>
        public static Sprite SpriteZeSceny(Transform korzen, string nazwa)
        {
            if (korzen == null) return null;
            foreach (var i in korzen.GetComponentsInChildren<Image>(true))
                if (i != null && i.sprite != null && i.sprite.name == nazwa) return i.sprite;
            return null;
        }

        public static float SkosDla(float h) { return h * TanSkosu; }

        public static Color Alfa(Color c, float a) { return new Color(c.r, c.g, c.b, a); }

        /// <summary>
        /// Public access to the private Hex, with the same 0..255 channels and optional alpha.
        /// </summary>
        public static Color Hex2(int r, int g, int b, float a = 1f) { return Hex(r, g, b, a); }

        /// <summary>
        /// Unlike Ikona, takes a sprite from MenuNoweZnaki by name and keeps its aspect ratio
        /// inside the square.
        /// </summary>
        public static Image Ik(Transform rodzic, string nazwa, float x, float y, float bok, Color c)
        {
            var i = Pusty(rodzic, "Ik_" + nazwa, x, y, bok, bok).gameObject.AddComponent<Image>();
            i.sprite = MenuNoweZnaki.Daj(nazwa);
            i.color = c; i.raycastTarget = false; i.preserveAspect = true;
            return i;
        }

        // Guzik z napisem i opcjonalną ikoną przed napisem; UlozZnak dosuwa ikonę do tekstu.
        public class GuzikUi
        {
            /// <summary>
            /// kolor and kolorNapisu are the enabled colours that Dostepny fades from. A kolorZnaku
            /// with alpha 0 makes the icon follow the text colour. odstep is the icon-to-text gap
            /// used by UlozZnak, and aktywny gates the click action.
            /// </summary>
            public UiSlantRect tlo;
            public TMP_Text t;
            public Image ik;
            public MenuNoweHover hover;
            public Color kolor, kolorNapisu, kolorZnaku = Color.clear;
            public bool aktywny = true;
            public float odstep = 14f;
        }

        public static GuzikUi GuzikZnak(Transform rodzic, string nazwa, string znak, string napis,
            float x, float y, float w, float h, Color tlo, Color kolorNapisu, float rozmiar,
            UnityEngine.Events.UnityAction akcja, TMP_FontAsset kroj = null, float boki = -1f)
        {
            var g = new GuzikUi { kolor = tlo, kolorNapisu = kolorNapisu };
            // The slant follows the height, and the text inset defaults to slant + 10. For h 60
            // the slant is 11.66 and the inset 21.66 on each side.
            float skos = SkosDla(h);
            g.tlo = Skos(rodzic, nazwa, x, y, w, h, tlo, skos, true);
            // margines napisu od skosu, żeby ostatnia litera nie wchodziła pod skos
            float boki_ = boki >= 0f ? boki : skos + 10f;
            g.t = Napis(g.tlo.transform, "Napis", napis, boki_, 0, w - 2f * boki_, h, rozmiar,
                kolorNapisu, kroj ?? Tytul, TextAlignmentOptions.Center);
            g.t.characterSpacing = 1f;
            if (!string.IsNullOrEmpty(znak))
            {
                // The icon side and the gap are rounded multiples of the size (1.25 and 0.6). For
                // rozmiar 30 they are 38 and 18, and the text gets a 56-unit left margin so the
                // centred label leaves room for the icon.
                float bok = Mathf.Round(rozmiar * 1.25f);
                g.odstep = Mathf.Round(rozmiar * 0.6f);
                g.ik = Ik(g.tlo.transform, znak, boki_, (h - bok) * 0.5f, bok, kolorNapisu);
                g.t.margin = new Vector4(bok + g.odstep, 0f, 0f, 0f);
                g.tlo.gameObject.AddComponent<MenuNoweZnakNapisu>().guzik = g;
            }
            // aktywny is checked at click time, so Dostepny(g, false) blocks the action without
            // removing the listener.
            g.hover = Klik(g.tlo, () => { if (g.aktywny) akcja?.Invoke(); });
            return g;
        }

        // Ustawia ikonę tuż przed wyśrodkowanym napisem, po zmierzeniu jego siatki.
        public static bool UlozZnak(GuzikUi g)
        {
            // Returns false when there is no icon or text, or when the text has not been laid out
            // yet, so the caller can try again later. Returns true once the icon position has been
            // checked.
            if (g == null || g.ik == null || g.t == null) return false;
            g.t.ForceMeshUpdate();
            var b = g.t.textBounds;
            // napis jeszcze nie zmierzony
            if (b.size.x <= 0.5f || g.t.rectTransform.rect.width <= 1f) return false;
            var rt = g.t.rectTransform;
            var iw = g.ik.rectTransform.sizeDelta.x;
            // textBounds.min.x is taken as an offset from the text's anchored x, so the icon's
            // left edge lands odstep plus its own width before the first glyph. Text at x 21.7
            // with its first glyph at 40, gap 18 and icon 38 gives 21.7 + 40 - 56 = 5.7.
            float nowaX = rt.anchoredPosition.x + b.min.x - g.odstep - iw;
            var ii = g.ik.rectTransform;
            // The icon is moved only when it is off by more than half a unit, so sub-unit
            // differences do not cause a rewrite.
            if (Mathf.Abs(ii.anchoredPosition.x - nowaX) > 0.5f)
                ii.anchoredPosition = new Vector2(nowaX, ii.anchoredPosition.y);
            return true;
        }

        /// <summary>
        /// A disabled button fades rather than changing colour: background alpha drops to 32% of
        /// its base, and text and icon alpha to 0.42. When enabled, text and icon alpha are forced
        /// to 1, whatever kolorNapisu's own alpha is. With a hover component the base goes to Baza
        /// instead of straight onto the graphic.
        /// </summary>
        public static void Dostepny(GuzikUi g, bool on)
        {
            if (g == null) return;
            g.aktywny = on;
            float a = on ? g.kolor.a : g.kolor.a * 0.32f;
            var baza = new Color(g.kolor.r, g.kolor.g, g.kolor.b, a);
            if (g.hover != null) { g.hover.wylaczony = !on; g.hover.Baza(baza); }
            else g.tlo.color = baza;
            var zn = new Color(g.kolorNapisu.r, g.kolorNapisu.g, g.kolorNapisu.b, on ? 1f : 0.42f);
            g.t.color = zn;
            if (g.ik != null)
                g.ik.color = g.kolorZnaku.a > 0f ? new Color(g.kolorZnaku.r, g.kolorZnaku.g,
                    g.kolorZnaku.b, on ? 1f : 0.42f) : zn;
        }

        // Kolory wyboru od razu zmieniają grafikę i zapamiętaną bazę.
        public static void KolorGuzika(GuzikUi g, Color tlo, Color napis)
        {
            // Reapplies through Dostepny, so a disabled button stays faded in its new colours.
            if (g == null) return;
            g.kolor = tlo; g.kolorNapisu = napis;
            Dostepny(g, g.aktywny);
        }

        // Zawsze polski separator tysięcy (133 042).
        public static string Tys(int v)
        {
            // Uses the pl-PL group separator and turns no-break spaces into plain spaces, giving
            // 133 042 for 133042.
            return v.ToString("N0", CultureInfo.GetCultureInfo("pl-PL")).Replace('\u00A0', ' ');
        }

        // 12:44, a od godziny 1:03:09.
        public static string Czas(float sek)
        {
            // Rounds to whole seconds and clamps negative values to zero. 764.4 gives 12:44 and
            // 3789 gives 1:03:09. Below an hour the minutes are not zero-padded, so 65 seconds is
            // 1:05.
            int s = Mathf.Max(0, Mathf.RoundToInt(sek));
            return s < 3600 ? (s / 60) + ":" + (s % 60).ToString("00")
                : (s / 3600) + ":" + ((s % 3600) / 60).ToString("00") + ":" + (s % 60).ToString("00");
        }

        // Ponowne dopasowanie skali ramki 1920x1080 do obszaru
        public static void DopasujRame(RectTransform rama, Vector2 rozmiar)
        {
            // Same fit as Rama, but it writes the scale only when it differs by more than 0.0001.
            // A tiny or zero area leaves the scale unchanged instead of resetting it to 1.
            if (rama == null) return;
            float k = Mathf.Min(rozmiar.x / W, rozmiar.y / H);
            if (k > 0.01f && Mathf.Abs(rama.localScale.x - k) > 0.0001f)
                rama.localScale = Vector3.one * k;
        }

        /// <summary>
        /// Layout at skala 1: a 5-unit left bar, a 62-unit slanted icon box from x 27, centred
        /// vertically, holding the icon at 52% size inset by 24%, then three stacked texts from x
        /// 107 to 16 units short of the right edge. The 18/34/18 bands plus 4 units of gaps (74 in
        /// total) are centred in h, so for h 100 they start at y 13.
        /// </summary>
        public static WierszUi WierszLiczby(Transform rodzic, string nazwa, string znak, string podpis,
            float x, float y, float w, float h, float alfaL = 0.94f, float alfaP = 0.9f, float skala = 1f)
        {
            var u = new WierszUi { tlo = Grad(rodzic, "Wiersz_" + nazwa, x, y, w, h,
                Hex(16, 30, 78, alfaL), Hex(10, 21, 52, alfaP), true, false) };
            u.rt = u.tlo.rectTransform;
            u.lewa = Prost(u.rt, "Lewa", 0, 0, 5, h, Lewa);
            float bok = 62f * skala, xi = 5 + 22f * skala, yi = (h - bok) * 0.5f;
            u.ik = Ik(Skos(u.rt, "Ikona", xi, yi, bok, bok, Ciemny, SkosDla(bok) * 0.85f).transform,
                znak, bok * 0.24f, bok * 0.24f, bok * 0.52f, Lim);
            float xt = xi + bok + 18f * skala, szT = w - xt - 16;
            // wysokości pasów: podpis N, wartość W, dopisek P
            float wN = 18 * skala, wW = 34 * skala, wP = 18 * skala, rT = wN + wW + wP + 4;
            float yT = (h - rT) * 0.5f;
            u.n = Napis(u.rt, "N", podpis, xt, yT, szT, wN, 15 * skala, Jasny, TytulLzejszy);
            u.n.characterSpacing = 1.5f;
            // The value and note start empty; UstawWiersz fills them and centres the bands again.
            u.w = Napis(u.rt, "W", "", xt, yT + wN + 1, szT, wW, 29 * skala, Lim, Gruby);
            u.p = Napis(u.rt, "P", "", xt, yT + wN + wW + 3, szT, wP, 14.5f * skala, Hex(159, 176, 220), Tekstowy);
            return u;
        }

        /// <summary>
        /// Text is written only when it changed, and the note row P is hidden for a null or empty
        /// note. The layout is then centred again from the current band heights: with P hidden the
        /// block is N + W + 1, so for h 100, N 18 and W 34 it starts at y 23.5; with P shown it is
        /// 74 high and starts at 13.
        /// </summary>
        public static void UstawWiersz(WierszUi u, string wartosc, string dopisek)
        {
            if (u == null) return;
            if (u.w.text != wartosc) u.w.text = wartosc;
            string d = dopisek ?? "";
            if (u.p.text != d) u.p.text = d;
            bool pusty = d.Length == 0;
            if (u.p.gameObject.activeSelf == pusty) u.p.gameObject.SetActive(!pusty);
            // pasy N, W (i P, gdy jest) wyśrodkowane pionowo w wierszu
            float w = u.rt.sizeDelta.y;
            float wN = u.n.rectTransform.sizeDelta.y, wW = u.w.rectTransform.sizeDelta.y;
            float wP = u.p.rectTransform.sizeDelta.y;
            float rT = wN + wW + (pusty ? 0 : wP + 3) + 1f;
            float yT = (w - rT) * 0.5f;
            Y(u.n.rectTransform, yT);
            Y(u.w.rectTransform, yT + wN + 1);
            Y(u.p.rectTransform, yT + wN + wW + 3);
        }

        /// <summary>
        /// Sets a top-left y by storing its negative in anchoredPosition.y, and skips the write
        /// when the value already matches within 0.01.
        /// </summary>
        static void Y(RectTransform rt, float y)
        {
            var a = rt.anchoredPosition;
            if (Mathf.Abs(a.y + y) > 0.01f) rt.anchoredPosition = new Vector2(a.x, -y);
        }

        // Wiersz wyboru: pasek z lewej świeci przy najechaniu albo gdy wiersz jest wybrany
        public static WierszUi WierszWyboru(Transform rodzic, string nazwa, string znak, string podpis,
            float x, float y, float w, float h, UnityEngine.Events.UnityAction akcja)
        {
            // A number row whose background is clickable. jasny is cleared, and Zmiana sets the
            // left bar to Lim while its flag or wybrany is true, otherwise to Lewa.
            var u = WierszLiczby(rodzic, nazwa, znak, podpis, x, y, w, h);
            var hv = Klik(u.tlo, akcja);
            hv.jasny = null;
            hv.Zmiana = (on) => { if (u.lewa != null) u.lewa.color = on || u.wybrany ? Lim : Lewa; };
            return u;
        }

        /// <summary>
        /// Selection swaps the background to a blue horizontal gradient and turns the texts and
        /// icon white. The bar also checks the hover component's Nad flag, so deselecting a row
        /// under the pointer leaves the bar lit. Deselecting always restores the default alphas
        /// 0.94 and 0.9, even for a row built with other values.
        /// </summary>
        public static void UstawWybrany(WierszUi u, bool on)
        {
            if (u == null) return;
            u.wybrany = on;
            u.tlo.texture = on ? GradTex(Hex(11, 92, 255), Hex(10, 69, 196), true)
                : GradTex(Hex(16, 30, 78, 0.94f), Hex(10, 21, 52, 0.9f), true);
            var h = u.tlo.GetComponent<MenuNoweHover>();
            u.lewa.color = on || h != null && h.Nad ? Lim : Lewa;
            u.n.color = on ? Color.white : Jasny;
            u.w.color = on ? Color.white : Lim;
            u.p.color = on ? Hex(214, 226, 255) : Hex(159, 176, 220);
            if (u.ik == null) return;
            u.ik.color = on ? Color.white : Lim;
            // The icon's parent is the dark slant box made in WierszLiczby. When selected, it is
            // lightened to 35% alpha.
            var pudelko = u.ik.transform.parent.GetComponent<Graphic>();
            if (pudelko != null) pudelko.color = on ? new Color(0.02f, 0.043f, 0.118f, 0.35f) : Ciemny;
        }

        // Zakładka: podpis u góry i wartość w maksymalnie dwóch liniach pod nim
        public static WierszUi Zakladka(Transform rodzic, string nazwa, string podpis,
            float x, float y, float w, float h, UnityEngine.Events.UnityAction akcja)
        {
            // Tab layout: a 5-unit top strip, a 20-high label N, and below it the value W,
            // wrapped, top-left aligned and running to 6 units above the bottom. P is created
            // small and hidden.
            var u = new WierszUi();
            u.tlo = Grad(rodzic, "Zakl_" + nazwa, x, y, w, h, Hex(16, 30, 78, 0.94f), Hex(10, 21, 52, 0.9f), true);
            u.rt = u.tlo.rectTransform;
            u.lewa = Prost(u.rt, "Gora", 0, 0, w, 5, Lewa);
            // yN centres a 20 + 2 + 40 block under the strip and is at least 10. For h 100 that
            // gives (100 - 67) / 2 + 5 = 21.5.
            float yN = Mathf.Max(10f, (h - 5f - 20f - 2f - 40f) * 0.5f + 5f);
            u.n = Napis(u.rt, "N", podpis, 12, yN, w - 24, 20, 15, Jasny, TytulLzejszy);
            u.n.characterSpacing = 0.5f;
            u.w = Napis(u.rt, "W", "", 12, yN + 22, w - 24, Mathf.Max(22f, h - yN - 22f - 6f), 16, Lim, Gruby,
                TextAlignmentOptions.TopLeft, true);
            u.w.fontStyle = FontStyles.Bold;
            u.p = Napis(u.rt, "P", "", 12, 0, 10, 10, 12, Jasny, Tekstowy);
            u.p.gameObject.SetActive(false);
            var hv = Klik(u.tlo, akcja);
            hv.jasny = null;
            hv.Zmiana = (on) => { if (u.lewa != null) u.lewa.color = on || u.wybrany ? Lim : Lewa; };
            return u;
        }

        /// <summary>
        /// Two modes, told apart by N's alignment. With no value, W is hidden and N becomes a
        /// centred size-17 label filling the tab below the strip. With a value, N goes back to a
        /// size-15 label at the top. Checking the alignment first makes each switch happen only
        /// once.
        /// </summary>
        public static void UstawZakladke(WierszUi u, string wartosc)
        {
            if (u == null || u.w == null) return;
            if (string.IsNullOrEmpty(wartosc))
            {
                // bez wartości podpis wypełnia całą zakładkę, wyśrodkowany
                if (u.w.gameObject.activeSelf) u.w.gameObject.SetActive(false);
                if (u.n.alignment != TextAlignmentOptions.Center)
                {
                    u.n.alignment = TextAlignmentOptions.Center;
                    u.n.fontSizeMax = 17f;
                    u.n.fontSize = 17f;
                    EventUi.TopLeft(u.n.rectTransform, 8f, 5f, u.rt.sizeDelta.x - 16f, u.rt.sizeDelta.y - 5f);
                }
                return;
            }
            if (!u.w.gameObject.activeSelf) u.w.gameObject.SetActive(true);
            if (u.n.alignment == TextAlignmentOptions.Center)
            {
                u.n.alignment = TextAlignmentOptions.MidlineLeft;
                u.n.fontSizeMax = 15f;
                u.n.fontSize = 15f;
                EventUi.TopLeft(u.n.rectTransform, 12f, 0f, u.rt.sizeDelta.x - 24f, 20f);
            }
            // The early return also requires N to sit below its top position. After the mode
            // switch above puts N at y 0, the block is laid out again even when the text is the
            // same.
            if (u.w.text == wartosc && u.n.rectTransform.anchoredPosition.y < -0.5f) return;
            u.w.text = wartosc;
            u.w.ForceMeshUpdate();
            // W is laid out at once to count its lines, clamped to 1..2, and a block of 21 + 19
            // per line is centred below the strip. For h 100 and two lines, yN = max(8, (105 - 59)
            // / 2) = 23, so N goes to 21.5 and W to 43.
            int linie = Mathf.Clamp(u.w.textInfo.lineCount, 1, 2);
            float h = u.rt.sizeDelta.y;
            float blok = 21f + linie * 19f;
            float yN = Mathf.Max(8f, (h + 5f - blok) * 0.5f);
            Y(u.n.rectTransform, yN - 1.5f);
            Y(u.w.rectTransform, yN + 21f - 1f);
        }

        // Płyta z przewijaną listą; górny pasek zostaje nad treścią
        public static RectTransform PlytaPrzewijana(Transform rodzic, string nazwa, float x, float y, float w, float h, out ScrollRect sr)
        {
            // The scroll list is added after the panel's Lim strip, so the strip is moved back to
            // the last sibling to draw over the scrolled rows. Only the list content is returned.
            var p = Plyta(rodzic, nazwa, x, y, w, h);
            var tresc = Przewijana(p.transform, "Lista", 0, 0, w, h, out sr);
            p.transform.Find("Gora").SetAsLastSibling();
            return tresc;
        }

        // Wysokość treści listy, nie mniejsza niż widok
        public static void WysokoscTresci(RectTransform tresc, float h)
        {
            // Content shorter than the viewport is stretched to the viewport's height, so clamped
            // scrolling has nothing to move; 300 units of rows in a 500-high viewport gives 500.
            // The content's parent is taken as the viewport, as Przewijana builds it.
            if (tresc == null) return;
            var widok = tresc.parent as RectTransform;
            h = Mathf.Max(h, widok != null ? widok.rect.height : 0f);
            if (Mathf.Abs(tresc.sizeDelta.y - h) > 0.5f)
                tresc.sizeDelta = new Vector2(tresc.sizeDelta.x, h);
        }

        // ------------------------------------------------------------- chipy
        // Chip: skośny przycisk wyboru, opcjonalnie z podpisem pod napisem.
        public class ChipUi
        {
            /// <summary>
            /// t2 exists only when the chip was built with a podpis; otherwise it stays null.
            /// </summary>
            public UiSlantRect tlo;
            public TMP_Text t, t2;
            public MenuNoweHover hover;
        }

        public static ChipUi Chip(Transform rodzic, string nazwa, string napis, float x, float y, float w, float h,
            float rozmiar, UnityEngine.Events.UnityAction akcja, string podpis = null)
        {
            var c = new ChipUi();
            // Chips start in the unselected olive colour until UstawChip recolours them. Text is
            // inset by slant + 6 on each side. With a podpis, the main text ends near the vertical
            // middle and the 70%-size caption starts 2 units below it.
            float s = SkosDla(h);
            c.tlo = Skos(rodzic, nazwa, x, y, w, h, Oliwka, s, true);
            if (podpis == null) c.t = Napis(c.tlo.transform, "T", napis, s + 6, 0, w - 2f * s - 12, h, rozmiar, Color.white, Tytul, TextAlignmentOptions.Center);
            else
            {
                c.t = Napis(c.tlo.transform, "T", napis, s + 6, h * 0.5f - rozmiar * 1.2f, w - 2f * s - 12, rozmiar * 1.25f, rozmiar, Color.white, Tytul, TextAlignmentOptions.Center);
                c.t2 = Napis(c.tlo.transform, "T2", podpis, s + 6, h * 0.5f + 2, w - 2f * s - 12, rozmiar * 0.85f, rozmiar * 0.70f, new Color(1, 1, 1, 0.82f), Tytul, TextAlignmentOptions.Center);
                c.t2.characterSpacing = 2;
            }
            c.hover = Klik(c.tlo, akcja);
            return c;
        }

        // Rząd chipów równej szerokości; akcja dostaje indeks klikniętego.
        public static ChipUi[] Chipy(Transform rodzic, string nazwa, string[] napisy, float x, float y, float w, float h,
            float rozmiar, System.Action<int> akcja, float odstep = 10)
        {
            // Each chip is (w - gap * (n - 1)) / n wide, so five chips in 600 with gap 10 are 112
            // wide at x, x + 122 and so on. An empty napisy gives an empty array. k copies i so
            // that each closure reports its own index.
            int n = napisy.Length;
            float szer = (w - odstep * (n - 1)) / n;
            var r = new ChipUi[n];
            for (int i = 0; i < n; i++)
            {
                int k = i;
                r[i] = Chip(rodzic, nazwa + i, napisy[i], x + i * (szer + odstep), y, szer, h, rozmiar, () => akcja?.Invoke(k));
            }
            return r;
        }

        /// <summary>
        /// A selected chip is blue, or Lim with navy text when limonkowy is set; an unselected one
        /// goes back to olive. The caption keeps 82% alpha either way.
        /// </summary>
        public static void UstawChip(ChipUi c, bool on, bool limonkowy = false)
        {
            if (c == null) return;
            var baza = on ? (limonkowy ? Lim : Niebieski) : Oliwka;
            if (c.hover != null) c.hover.Baza(baza); else c.tlo.color = baza;
            var kolor = on && limonkowy ? Granat : Color.white;
            c.t.color = kolor;
            if (c.t2 != null) c.t2.color = new Color(kolor.r, kolor.g, kolor.b, 0.82f);
        }

        /// <summary>
        /// Marks only index wybrany as selected, so -1 or any out-of-range value clears them all.
        /// </summary>
        public static void UstawChipy(ChipUi[] r, int wybrany, bool limonkowy = false)
        {
            if (r == null) return;
            for (int i = 0; i < r.Length; i++) UstawChip(r[i], i == wybrany, limonkowy);
        }

        // ------------------------------------------------------------- suwak
        // Pięć pól poziomu i wartość w procentach z prawej.
        public class SuwakUi
        {
            /// <summary>
            /// wartosc is the level 0..5 last set by UstawSuwak, and the click handlers read it to
            /// choose the new level.
            /// </summary>
            public UiSlantRect[] pola;
            public TMP_Text wart;
            public int wartosc;
        }

        public static SuwakUi Suwak(Transform rodzic, string nazwa, float x, float y, float w, float h,
            System.Action<int> akcja)
        {
            var s = new SuwakUi { pola = new UiSlantRect[5] };
            // Each of the five cells is (w - 150) / 5 wide with 7 units between them, and 104 on
            // the right is kept for the percentage. For w 600 the cells are 90 wide at x, x + 97
            // and so on.
            float wspol = (w - 104 - 18 - 28) / 5f;
            for (int i = 0; i < 5; i++)
            {
                // Clicking cell k reports level k, but clicking the cell equal to the current
                // level reports k - 1. At level 3, clicking cell 3 gives 2 and cell 1 gives 1. The
                // click only reports a level; wartosc changes when the caller passes it to
                // UstawSuwak.
                int k = i + 1;
                s.pola[i] = Skos(rodzic, nazwa + "_" + k, x + i * (wspol + 7), y, wspol, h, Hex(34, 52, 106), SkosDla(h), true);
                // klik w pole bieżącego poziomu cofa o jeden
                Klik(s.pola[i], () => akcja?.Invoke(s.wartosc == k ? k - 1 : k)).jasnosc = 1.4f;
            }
            s.wart = Napis(rodzic, nazwa + "_W", "", x + w - 104, y, 104, h, 30, Tekst, Gruby, TextAlignmentOptions.MidlineRight);
            return s;
        }

        public static void UstawSuwak(SuwakUi s, int poziom)
        {
            if (s == null) return;
            // Clamps to 0..5 and fills the cells below the level with Lim. The label shows WYŁ. at
            // 0 and otherwise level x 20 percent, so 3 shows 60 %.
            s.wartosc = Mathf.Clamp(poziom, 0, 5);
            for (int i = 0; i < 5; i++)
            {
                var baza = i < s.wartosc ? Lim : Hex(34, 52, 106);
                var h = s.pola[i].GetComponent<MenuNoweHover>();
                if (h != null) h.Baza(baza); else s.pola[i].color = baza;
            }
            s.wart.text = s.wartosc == 0 ? "WYŁ." : (s.wartosc * 20) + " %";
        }

        // ------------------------------------------------------- przełącznik
        // Przełącznik: tytuł i opis z lewej, segmenty WYŁĄCZONE/WŁĄCZONE z prawej
        public class PrzelUi
        {
            public Image tlo, segWyl, segWl;
            public Image[] ramka;
            public TMP_Text n, p, wyl, wl;
        }

        /// <summary>
        /// The two 154x54 segments take the rightmost 308 units, 22 from the right edge; the title
        /// and description get the space to their left minus 40. Hovering turns the whole border
        /// Lim through Zmiana, since jasny is cleared.
        /// </summary>
        public static PrzelUi Przelacznik(Transform rodzic, string nazwa, string tytul, string opis, float x, float y, float w, float h, UnityEngine.Events.UnityAction akcja)
        {
            var u = new PrzelUi();
            u.tlo = Prost(rodzic, nazwa, x, y, w, h, Pole2, true);
            u.ramka = Obwodka(u.tlo.transform, Ramka, 2);
            var hv = Klik(u.tlo, akcja);
            hv.jasny = null; hv.Zmiana = (nad) => Kolor(u.ramka, nad ? Lim : Ramka);
            float yL = (h - 54) * 0.5f;
            float xSeg = w - 22 - 308;
            u.n = Napis(u.tlo.transform, "N", tytul, 22, h * 0.5f - 27, xSeg - 40, 26, 19, Tekst, Tytul);
            u.p = Napis(u.tlo.transform, "P", opis, 22, h * 0.5f + 3, xSeg - 40, 24, 16, Tekst2, Tekstowy);
            u.segWyl = Prost(u.tlo.transform, "Wyl", xSeg, yL, 154, 54, Hex(22, 37, 90));
            u.wyl = Napis(u.segWyl.transform, "T", "WYŁĄCZONE", 6, 0, 142, 54, 13.5f, Podpis, Tytul, TextAlignmentOptions.Center);
            u.segWl = Prost(u.tlo.transform, "Wl", xSeg + 154, yL, 154, 54, Hex(22, 37, 90));
            u.wl = Napis(u.segWl.transform, "T", "WŁĄCZONE", 6, 0, 142, 54, 13.5f, Podpis, Tytul, TextAlignmentOptions.Center);
            return u;
        }

        /// <summary>
        /// On lights the WŁĄCZONE segment in Lim with navy text and dims the other one. Off lights
        /// the WYŁĄCZONE segment in a lighter blue with white text.
        /// </summary>
        public static void UstawPrzelacznik(PrzelUi u, bool on)
        {
            if (u == null) return;
            u.segWyl.color = on ? Hex(22, 37, 90) : Hex(59, 78, 134);
            u.wyl.color = on ? Podpis : Color.white;
            u.segWl.color = on ? Lim : Hex(22, 37, 90);
            u.wl.color = on ? Granat : Podpis;
        }

        // Kafelek wyboru: aktywny ma limonkową ramkę i znacznik WYBRANE
        public class KafelUi
        {
            /// <summary>
            /// on mirrors the last UstawKafelek call and is read by the hover callback, so a
            /// selected tile keeps its Lim border after the pointer leaves.
            /// </summary>
            public Image tlo;
            public Image[] ramka;
            public TMP_Text n, p;
            public RectTransform wybrane;
            public MenuNoweHover hover;
            public bool on;
        }

        /// <summary>
        /// The border is 3 units thick. The size-36 title sits just above the middle with the
        /// description below it, and the WYBRANE badge sits 16 from the right and 14 inside the
        /// top; it stays visible until UstawKafelek hides it.
        /// </summary>
        public static KafelUi Kafelek(Transform rodzic, string nazwa, string tytul, string opis, float x, float y, float w, float h, UnityEngine.Events.UnityAction akcja)
        {
            var k = new KafelUi();
            k.tlo = Prost(rodzic, nazwa, x, y, w, h, Pole2, true);
            k.ramka = Obwodka(k.tlo.transform, Ramka, 3);
            k.hover = Klik(k.tlo, akcja); k.hover.jasny = null;
            k.hover.Zmiana = (nad) => Kolor(k.ramka, nad || k.on ? Lim : Ramka);
            k.n = Napis(k.tlo.transform, "N", tytul, 30, h * 0.5f - 44, w - 60, 46, 36, Tekst, Tytul);
            k.p = Napis(k.tlo.transform, "P", opis, 30, h * 0.5f + 8, w - 60, 26, 18, Tekst2, Gruby);
            k.wybrane = Wybrane(k.tlo.transform, 16, 14);
            return k;
        }

        public static void UstawKafelek(KafelUi k, bool on)
        {
            if (k == null) return;
            k.on = on;
            // A selected tile gets a faint Lim fill at 5% alpha in place of the dark field colour.
            k.tlo.color = on ? new Color(0.792f, 0.965f, 0.012f, 0.05f) : Pole2;
            Kolor(k.ramka, on || k.hover != null && k.hover.Nad ? Lim : Ramka);
            if (k.wybrane.gameObject.activeSelf != on) k.wybrane.gameObject.SetActive(on);
        }

        // Lista przewijana pionowo w prostokącie rodzica
        public static RectTransform Przewijana(Transform rodzic, string nazwa, float x, float y, float w, float h, out ScrollRect sr)
        {
            var rama = Pusty(rodzic, nazwa, x, y, w, h);
            // The nearly invisible image (alpha 0.001) lets the viewport catch raycasts and drags
            // over empty parts of the list, and RectMask2D clips the rows to the viewport.
            rama.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.001f);
            rama.gameObject.AddComponent<RectMask2D>();
            var tresc = EventUi.Rect("Tresc", rama);
            // Content is anchored across the top with a top pivot, so a taller content grows
            // downward, and anchoredPosition zero shows its top.
            tresc.anchorMin = new Vector2(0, 1); tresc.anchorMax = new Vector2(1, 1);
            tresc.pivot = new Vector2(0.5f, 1); tresc.anchoredPosition = Vector2.zero;
            tresc.sizeDelta = new Vector2(0, h);
            sr = rama.gameObject.AddComponent<ScrollRect>();
            sr.viewport = rama; sr.content = tresc;
            sr.horizontal = false; sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Clamped; sr.scrollSensitivity = 40f;
            return tresc;
        }

        // Guzik z granatowym pogrubionym napisem i opcjonalną ikoną
        public static GuzikUi GuzikKonca(Transform rodzic, string nazwa, string znak, string napis,
            float x, float y, float w, float h, float kroj, float skos, Color tlo,
            UnityEngine.Events.UnityAction akcja)
        {
            // Like GuzikZnak, but with a slant chosen by the caller, bold navy text and a smaller
            // icon. Here kroj is a font size, not a font asset: kroj 40 gives a 28-unit icon and a
            // 12-unit gap.
            var g = new GuzikUi { kolor = tlo, kolorNapisu = Granat };
            g.tlo = Skos(rodzic, nazwa, x, y, w, h, tlo, skos, true);
            float boki_ = skos + 10f;
            g.t = Napis(g.tlo.transform, "Napis", napis, boki_, 0, w - 2f * boki_, h, kroj,
                Granat, Tytul, TextAlignmentOptions.Center);
            g.t.characterSpacing = 1f;
            g.t.fontStyle = FontStyles.Bold;
            if (!string.IsNullOrEmpty(znak))
            {
                float bok = Mathf.Round(kroj * 0.7f);
                g.odstep = Mathf.Round(kroj * 0.3f);
                g.ik = Ik(g.tlo.transform, znak, boki_, (h - bok) * 0.5f, bok, Granat);
                g.t.margin = new Vector4(bok + g.odstep, 0f, 0f, 0f);
                g.tlo.gameObject.AddComponent<MenuNoweZnakNapisu>().guzik = g;
            }
            g.hover = Klik(g.tlo, () => { if (g.aktywny) akcja?.Invoke(); });
            g.hover.jasnosc = 1.08f;
            return g;
        }

        // Duży limonkowy guzik; dłuższy napis mniejszym krojem
        public static GuzikUi Duzy(Transform rodzic, string nazwa, string znak, string napis,
            float x, float y, float w, float h, UnityEngine.Events.UnityAction akcja)
        {
            // Labels longer than 8 characters use size 38 instead of 46, so a 9-letter label is
            // drawn at 38.
            var g = GuzikZnak(rodzic, nazwa, znak, napis, x, y, w, h, Lim, Granat,
                napis.Length > 8 ? 38f : 46f, akcja, null, -1f);
            g.hover.jasnosc = 1.08f;
            g.t.fontStyle = FontStyles.Bold;
            return g;
        }

        // --------------------------------------------- telefon i skalowanie
        public static bool Mobilne
        {
            get
            {
                // Cached in mobilne the same way Wlaczone uses stan, with -1 meaning not read yet.
                if (mobilne < 0) mobilne = CzytajMobilne() ? 1 : 0;
                return mobilne == 1;
            }
        }

        static int mobilne = -1;

        // Telewizor zawsze bez nowego menu; poza tym argument -garvoria-menu2m lub plik menu2m.txt.
        static bool CzytajMobilne()
        {
            // TV always returns false. Otherwise the precedence is the same as in Czytaj: the
            // -garvoria-menu2m argument first, then menu2m.txt, but the file is looked up in
            // BramevelPlatforma.Dane. A missing setting or a read error means on.
            if (BramevelPlatforma.Telewizor) return false;
            try
            {
                var a = System.Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length - 1; i++)
                    if (a[i] == "-garvoria-menu2m") return a[i + 1] != "off" && a[i + 1] != "0";
                string p = System.IO.Path.Combine(BramevelPlatforma.Dane, "menu2m.txt");
                if (System.IO.File.Exists(p)) return System.IO.File.ReadAllText(p).Trim() != "0";
            }
            catch (System.Exception e) { Debug.LogWarning("[menu2] brama urządzeń: " + e.Message); }
            return true;                                     // telefon i tablet
        }

        /// <summary>
        /// Wlaczone is the master switch. On mobile platforms Mobilne must also be true; elsewhere
        /// it is never read.
        /// </summary>
        public static bool Aktywne { get { return Wlaczone && (!BramevelPlatforma.Mobilna || Mobilne); } }

        public static FormatMenu Format
        {
            get
            {
                // Worked out again on every read. TV and non-mobile devices get the desktop format
                // and tablets their own. Phones get TelPoz when the screen is at least as wide as
                // tall, so a square screen counts as landscape, and rotating the device changes
                // the result on the next read.
                if (!UiCzytelnosc.Mobile || BramevelPlatforma.Telewizor) return FormatMenu.Komputer;
                if (UiCzytelnosc.Tablet) return FormatMenu.Tablet;
                return Screen.width >= Screen.height ? FormatMenu.TelPoz : FormatMenu.TelPion;
            }
        }

        public static bool Telefon { get { return Format == FormatMenu.TelPoz || Format == FormatMenu.TelPion; } }

        // Skala ramki formatu, w granicach 0,6..2,2
        public static float SkalaFormatu(FormatMenu f, Vector2 obszar)
        {
            // The scale is the smallest of the density factor and the fit of the format's design
            // size into the area, clamped to 0.6..2.2. A landscape phone in a 2400x1080 area with
            // factor 2 gives min(2, 2.4, 2.0) = 2. The desktop format always returns 1.
            float dokl = UiCzytelnosc.Factor;                // bazowa gęstość ekranu
            switch (f)
            {
                case FormatMenu.TelPoz:
                    return Mathf.Clamp(Mathf.Min(new[] { dokl, obszar.x / 1000f, obszar.y / 540f }), 0.6f, 2.2f);
                case FormatMenu.TelPion:
                    return Mathf.Clamp(Mathf.Min(dokl, obszar.x / 540f), 0.6f, 2.2f);
                case FormatMenu.Tablet:
                    return Mathf.Clamp(Mathf.Min(dokl, obszar.x / 1728f), 0.6f, 2.2f);
                default: return 1f;
            }
        }

        static bool NaEkranie(RectTransform rt, out Vector2 min, out Vector2 max, out float ppu)
        {
            // Converts the rect's bottom-left and top-right world corners to screen pixels, using
            // no camera under a screen-space overlay root canvas and the root canvas camera
            // otherwise. ppu is screen pixels per local unit measured across the width. A rect
            // under 1 unit wide or under 1 pixel on screen returns false, with zero corners and
            // ppu 1.
            min = max = Vector2.zero; ppu = 1f;
            if (rt == null) return false;
            var c0 = rt.GetComponentInParent<Canvas>();
            var cam = c0 != null && c0.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? c0.rootCanvas.worldCamera : null;
            rt.GetWorldCorners(rogi);
            min = RectTransformUtility.WorldToScreenPoint(cam, rogi[0]);
            max = RectTransformUtility.WorldToScreenPoint(cam, rogi[2]);
            float szer = rt.rect.width;
            if (szer < 1f || max.x - min.x < 1f) return false;
            ppu = (max.x - min.x) / szer;
            return true;
        }

        // Wcięcia bezpiecznego obszaru ekranu w jednostkach rt (lewo, góra, prawo, dół).
        public static Vector4 InsetyBezpieczne(RectTransform rt)
        {
            Vector2 min, max; float ppu;
            if (!NaEkranie(rt, out min, out max, out ppu)) return Vector4.zero;
            var b = UiCzytelnosc.SafeArea;
            if (b.width < 1f || b.height < 1f) return Vector4.zero;
            // Each inset is how far the rect extends past the safe area on that side, in screen
            // pixels divided by ppu and never negative. Screen y grows upward, so the top inset
            // compares max.y with yMax. A full-screen rect at ppu 2 with a 90-pixel cut on the
            // left gets x = 45.
            return new Vector4(Mathf.Max(0f, b.xMin - min.x) / ppu, Mathf.Max(0f, max.y - b.yMax) / ppu,
                Mathf.Max(0f, max.x - b.xMax) / ppu, Mathf.Max(0f, b.yMin - min.y) / ppu);
        }

        // Tło wychodzi dokładnie do krawędzi ekranu, także poza prostokąt rodzica.
        public static void NaCalyEkran(RectTransform tlo)
        {
            var rodzic = tlo != null ? tlo.parent as RectTransform : null;
            Vector2 min, max; float ppu;
            if (rodzic == null || !NaEkranie(rodzic, out min, out max, out ppu)) return;
            // The background stays stretched to the parent, and its offsets are pushed outward by
            // the gap between the parent's screen rectangle and the screen edges. A parent
            // starting 60 pixels from the left at ppu 2 gives offsetMin.x -30. The gaps are
            // clamped at zero, so edges already past the screen are not pulled inward.
            var off0 = new Vector2(-Mathf.Max(0f, min.x) / ppu, -Mathf.Max(0f, min.y) / ppu);
            var off1 = new Vector2(Mathf.Max(0f, Screen.width - max.x) / ppu,
                Mathf.Max(0f, Screen.height - max.y) / ppu);
            // bez zmian, gdy już pasuje
            if (tlo.anchorMin == Vector2.zero && tlo.anchorMax == Vector2.one &&
                (tlo.offsetMin - off0).sqrMagnitude < 0.0004f && (tlo.offsetMax - off1).sqrMagnitude < 0.0004f) return;
            tlo.anchorMin = Vector2.zero; tlo.anchorMax = Vector2.one;
            tlo.offsetMin = off0; tlo.offsetMax = off1;
        }

        // Ramka projektowa formatu z pivotem w lewym górnym rogu, w obszarze pomniejszonym o wcięcia.
        public static RectTransform RamaFormatu(Transform rodzic, Vector2 obszar, Vector4 ins, float k, out float w, out float h)
        {
            var rama = EventUi.Rect("Rama", rodzic);
            rama.pivot = rama.anchorMax = rama.anchorMin = new Vector2(0f, 1f);
            // Size is the area minus the insets, divided by k and rounded down, so after scaling
            // the frame never exceeds that area. An area of 2400x1080 with a 90 left inset and k 2
            // gives w 1155 and h 540. k must not be zero; SkalaFormatu never returns less than
            // 0.6.
            w = Mathf.Floor((obszar.x - ins.x - ins.z) / k);
            h = Mathf.Floor((obszar.y - ins.y - ins.w) / k);
            rama.sizeDelta = new Vector2(w, h);
            rama.anchoredPosition = new Vector2(ins.x, -ins.y);
            rama.localScale = new Vector3(k, k, 1f);
            return rama;
        }

        // Panel przewijany na całą szerokość ramki
        public static RectTransform Przewijana(RectTransform rama, string nazwa, float y, float h, out ScrollRect sc)
        {
            // Same scroll setup as the other Przewijana overload, but it spans the frame's full
            // width, read from its sizeDelta.x, at vertical position y.
            var v = Pusty(rama, nazwa, 0, y, rama.sizeDelta.x, h);
            v.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.001f);
            v.gameObject.AddComponent<RectMask2D>();
            var tresc = EventUi.Rect("Tresc", v);
            tresc.anchorMin = new Vector2(0, 1); tresc.anchorMax = new Vector2(1, 1);
            tresc.pivot = new Vector2(0.5f, 1); tresc.anchoredPosition = Vector2.zero;
            tresc.sizeDelta = new Vector2(0, h);
            sc = v.gameObject.AddComponent<ScrollRect>();
            sc.viewport = v; sc.content = tresc;
            sc.horizontal = false; sc.vertical = true;
            sc.movementType = ScrollRect.MovementType.Clamped;
            sc.scrollSensitivity = 40f;
            return tresc;
        }

        // --------------------------------------------------------- dotyk i logo
        // Powiększa pola dotyku małych elementów do minJ jednostek ramki; w stronę sąsiada
        // najwyżej o połowę przerwy, elementy nachodzące na siebie się nie ograniczają.
        static readonly List<Graphic> celeDotyku = new List<Graphic>();
        /// <summary>
        /// Parallel lists reused across calls: celeEkran[i] is the screen rectangle of
        /// celeDotyku[i]. Both are cleared at the start of PowiekszDotyk.
        /// </summary>
        static readonly List<Rect> celeEkran = new List<Rect>();

        public static int PowiekszDotyk(Transform korzen, RectTransform rama, float minJ)
        {
            if (korzen == null || rama == null) return 0;
            Vector2 ekMin, ekMax; float px;
            if (!NaEkranie(rama, out ekMin, out ekMax, out px)) return 0;
            // minJ is in frame units and is converted to screen pixels with the frame's ppu. The
            // frame must be measurable on screen, or nothing changes and 0 is returned.
            float min = minJ * px;
            celeDotyku.Clear();
            celeEkran.Clear();
            foreach (var s in korzen.GetComponentsInChildren<Selectable>(false))
            {
                var gr = s.targetGraphic;
                if (gr == null || !gr.raycastTarget || !gr.isActiveAndEnabled) continue;
                // Padding is reset before any other check, so a target that no longer needs
                // enlarging, or that is skipped below, loses the padding from an earlier call.
                gr.raycastPadding = Vector4.zero;
                Vector2 tmin, tmax; float tpx;
                if (!NaEkranie(gr.rectTransform, out tmin, out tmax, out tpx)) continue;
                celeDotyku.Add(gr);
                celeEkran.Add(new Rect(tmin, tmax - tmin));
            }
            int zmienionych = 0;
            for (int i = 0; i < celeDotyku.Count; i++)
            {
                var gr = celeDotyku[i];
                var r = celeEkran[i];
                // Each side grows by half the shortfall, measured in screen pixels. With a minimum
                // of 88 px, a 60x40 px target gets 14 left and right and 24 top and bottom.
                float ppu = r.width / Mathf.Max(1f, gr.rectTransform.rect.width);
                float pbY = Mathf.Max(0f, (min - r.height) * 0.5f);
                float pbX = Mathf.Max(0f, (min - r.width) * 0.5f);
                // Targets within half a pixel of the minimum on both axes keep zero padding and
                // are not counted.
                if (pbY <= 0.5f && pbX <= 0.5f) continue;
                float gP = pbY, gD = pbY, lew = pbX, pra = pbX;
                // Overlapping neighbours are ignored. A neighbour inside the widened column band
                // (obokX) caps growth toward it at half the vertical gap, and one inside the
                // widened row band (obokY) caps growth at half the horizontal gap, so two padded
                // neighbours meet in the middle. A neighbour 20 px above caps gP at 10.
                for (int j = 0; j < celeEkran.Count; j++)
                {
                    if (j == i) continue;
                    var n = celeEkran[j];
                    if (n.Overlaps(r)) continue;
                    bool obokX = n.xMin < r.xMax + lew + pra && n.xMax > r.xMin - lew - pra;
                    bool obokY = n.yMin < r.yMax + gP + gD && n.yMax > r.yMin - gP - gD;
                    if (obokX)
                    {
                        if (n.yMin >= r.yMax) gP = Mathf.Min(gP, (n.yMin - r.yMax) * 0.5f);
                        else if (n.yMax <= r.yMin) gD = Mathf.Min(gD, (r.yMin - n.yMax) * 0.5f);
                    }
                    if (obokY)
                    {
                        if (n.xMin >= r.xMax) pra = Mathf.Min(pra, (n.xMin - r.xMax) * 0.5f);
                        else if (n.xMax <= r.xMin) lew = Mathf.Min(lew, (r.xMin - n.xMax) * 0.5f);
                    }
                }
                // raycastPadding is in local units, ordered left, bottom, right, top, and negative
                // values enlarge the area, so the pixel amounts are divided by this target's own
                // ppu and negated.
                gr.raycastPadding = new Vector4(-lew / ppu, -gD / ppu, -pra / ppu, -gP / ppu);
                zmienionych++;
            }
            return zmienionych;
        }

        // Logo z Resources; bez grafiki obraz zostaje wyłączony
        public static Image Logo(Transform rodzic, float x, float y, float w, float h)
        {
            var s = Resources.Load<Sprite>("HudSkin/logo_garvoria");
            var i = Pusty(rodzic, "Logo", x, y, w, h).gameObject.AddComponent<Image>();
            i.sprite = s;
            i.preserveAspect = true; i.raycastTarget = false;
            // The Image is disabled when the sprite is missing, so no plain rectangle is drawn in
            // its place.
            i.enabled = s != null;
            return i;
        }

        // Skala formatu liczona z pikseli ekranu rodzica względem korzenia GUI.
        public static float SkalaFormatuPx(FormatMenu f, RectTransform rodzic, Vector2 obszar)
        {
            // Converts the area into root-GUI units using the ratio of the parent's pixels per
            // unit to the root's, computes the scale there, then converts back. With the parent at
            // 2 px per unit and the root at 1, a 1200x540 area is evaluated as 2400x1080 and the
            // result is halved. Falls back to SkalaFormatu when either ratio cannot be measured.
            float ppu = UiCzytelnosc.PixelsPerUnit();  // korzeń GUI
            if (!NaEkranie(rodzic, out _, out _, out float ppu2) || ppu2 < 0.0001f || ppu < 0.0001f) return SkalaFormatu(f, obszar);
            return SkalaFormatu(f, obszar * (ppu2 / ppu)) * ppu / ppu2;
        }

        // Wiersz liczby dla telefonu: bez ikony, podpis nad wartością, pasek u góry.
        public static WierszUi WierszTel(Transform rodzic, string nazwa, string podpis,
            float x, float y, float w, float h, float krojN, float krojW, float alfaL = 0.94f, float alfaP = 0.9f, float ty = 17f)
        {
            // Phone row: a top strip, the label at y ty, and the bold value below it after a gap
            // of 0.27 x krojN. Band heights are 1.15 x krojN and 1.2 x krojW, rounded. For krojN
            // 14, krojW 28 and ty 17, the value starts at 17 + 16 + 4 = 37 and is 34 high. ik and
            // p stay null.
            var u = new WierszUi { tlo = Grad(rodzic, "Wiersz_" + nazwa, x, y, w, h,
                Hex(16, 30, 78, alfaL), Hex(10, 21, 52, alfaP), true) };
            u.rt = u.tlo.rectTransform;
            u.lewa = Prost(u.rt, "Gora", 0, 0, w, 5, Lewa);
            float l = 12, szN = w - 24;
            float wysN = Mathf.Round(krojN * 1.15f), wysW = Mathf.Round(krojW * 1.2f);
            u.n = Napis(u.rt, "N", podpis, l, ty, szN, wysN, krojN, Jasny, TytulLzejszy);
            u.n.characterSpacing = 1.5f;
            u.w = Napis(u.rt, "W", "", l, ty + wysN + Mathf.Round(krojN * 0.27f), szN, wysW, krojW,
                Lim, Gruby);
            u.w.fontStyle = FontStyles.Bold;
            return u;
        }

        // Zmienia rozmiar ikony guzika (wyśrodkowanej w pionie) i jej odstęp od napisu.
        public static void ZnakGuzika(GuzikUi g, float bok, float odstep)
        {
            // Resizes the icon and centres it vertically, then updates the gap and the text
            // margin. The icon's x is left to UlozZnak, which uses the new width and odstep.
            if (g == null || g.ik == null) return;
            var rt = g.ik.rectTransform;
            float h = g.tlo.rectTransform.sizeDelta.y;
            rt.sizeDelta = new Vector2(bok, bok);
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, -(h - bok) * 0.5f);
            g.odstep = odstep;
            g.t.margin = new Vector4(bok + odstep, 0f, 0f, 0f);
        }

        public static void UstawWierszTel(WierszUi u, string wartosc)
        {
            if (u == null || u.w == null) return;
            if (u.w.text != wartosc) u.w.text = wartosc;
        }

        // Nagłówek ekranu telefonu
        public static TMP_Text TytulTel(RectTransform R, string tekst, float x0, float w)
        {
            return Napis(R, "Tytul", tekst, x0, 9, w, 56, 24, Tekst, Tytul);
        }

        // Skośny chip trybu w prawym górnym rogu
        public static TMP_Text ChipTel(RectTransform R, float x1, string tekst)
        {
            // The chip's right edge is at x1: the 166x44 blue slant starts 166 units before it at
            // y 16, and the text is inset 14 on each side.
            var tlo = Skos(R, "Tryb", x1 - 166f, 16, 166f, 44, Niebieski,
                SkosDla(44), false, true);
            var t = Napis(tlo.transform, "T", tekst, 14f, 0, 138f, 44, 13f, Color.white, Tytul, TextAlignmentOptions.Center);
            t.characterSpacing = 1f;
            return t;
        }

        // ------------------------------------------------ overlaye/klawiatura
        public static RectTransform WarstwaNowa(RectTransform rodzic, string nazwa)
        {
            // The layer is added as the last child of rodzic, so it draws above the siblings
            // created before it. It fills the parent and carries a MenuNoweWarstwa component.
            var go = new GameObject(nazwa, typeof(RectTransform));
            var rt = (RectTransform)go.transform; rt.SetParent(rodzic, false); rt.SetAsLastSibling();
            EventUi.Stretch(rt, 0, 0, 0, 0);
            go.AddComponent<MenuNoweWarstwa>();
            return rt;
        }

        // Warstwa podnoszona nad klawiaturę ekranową
        public static RectTransform NadKlawiatura(RectTransform warstwa)
        {
            var b = EventUi.Rect("KbLift", warstwa);
            EventUi.Stretch(b, 0, 0, 0, 0);
            // The full-stretch child is passed to KeyboardLift as both of its arguments.
            KeyboardLift.On(b, b);
            return b;
        }
    }

}
