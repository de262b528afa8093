/*
 * Builds and runs a login backdrop in which a rider image slides in from the left over a
 * background frame while a smoke layer is gradually revealed, choosing a landscape or portrait
 * frame set. Frames are decoded from TextAsset resources into textures shared by all instances
 * through a reference-counted static dictionary: each instance records what it borrowed and
 * returns it on disable or destroy. Zaloz creates the object and Zbuduj builds the Okno > Kadr >
 * layer hierarchy; after that LateUpdate refits the frame to the screen and Krok advances the
 * animation from unscaled time. Callers can move the clipping boundary (UstawGranice), shift the
 * frame left (ZawodnikNaLewoOd) and read where the rider sits on screen. Command-line switches are
 * read once into static fields: one turns the effect off, one freezes a given second and one logs
 * a diagnostic line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Animacja logowania: zawodnik wjeżdża z tunelu, za nim unosi się dym.
    /// Dwa komplety kadrów: poziomy i pionowy, czytane z zasobów programu (Resources/LoginTunel).
    ///
    /// Diagnostyka: -garvoria-logdump wypisuje w konsoli odsłonę dymu, teksturę, rozmiary i głębię.
    /// Zatrzymanie na klatce: -garvoria-tunelklatka &lt;sekunda&gt;.
    ///
    /// Wyłączenie: -garvoria-logtunel off (albo 0) lub plik logtunel.txt z zawartością 0.
    /// </summary>
    public class LogowanieTunel : MonoBehaviour
    {
        /// <summary>
        /// Cache entry for one decoded texture; ile counts how many borrowings across all instances
        /// are still outstanding.
        /// </summary>
        private class Wpis
        {
            public Texture2D t;
            public int ile;
        }

        /// <summary>
        /// Geometry of one frame set in source pixels, with rectangles measured from the top-left
        /// corner.
        /// </summary>
        private struct Uklad
        {
            public string nazwa;
            public float W;
            public float H;
            public Rect zaw;
            public Rect dym;
        }

        /// <summary>
        /// -1 means not read yet; afterwards 1 for on and 0 for off, so the switch is read once per
        /// process.
        /// </summary>
        private static int stan = -1;
        public static bool Wlaczony
        {
            get
            {
                if (stan < 0) stan = Czytaj() ? 1 : 0;
                return stan == 1;
            }
        }
        /// <summary>
        /// The command-line value wins over the file; any exception while reading is logged and the
        /// effect stays on.
        /// </summary>
        private static bool Czytaj()
        {
            try
            {
                string[] argv = Environment.GetCommandLineArgs();
                // The loop stops one before the end, so a flag given as the last argument with no
                // value is ignored.
                for (int i = 0; i < argv.Length - 1; i++)
                {
                    if (argv[i] == "-garvoria-logtunel")
                        return argv[i + 1] != "off" && argv[i + 1] != "0";
                }
                // Checked only when the flag is absent; a file whose trimmed text is exactly "0"
                // turns the effect off, and any other content leaves it on.
                string sciezka = Path.Combine(BramevelPlatforma.Dane, "logtunel.txt");
                if (File.Exists(sciezka)) return File.ReadAllText(sciezka).Trim() != "0";
            }
            catch (Exception e) { Debug.LogWarning("[tunel] wyłącznik: " + e.Message); }
            return true;   // domyślnie animacja
        }

        public static readonly Color Papier   = new Color(0.957f, 0.965f, 0.976f);
        public static readonly Color Podloga  = new Color(0.757f, 0.796f, 0.847f);
        public static readonly Color Granat   = new Color(0.039f, 0.082f, 0.188f);
        public static readonly Color Szary    = new Color(0.275f, 0.333f, 0.498f);

        public const string Folder = "LoginTunel/";

        // Geometria kadrów w pikselach: rozmiar kadru, pole zawodnika i pole dymu.
        private static readonly Uklad Poz = new Uklad
        {
            nazwa = "poz", W = 3168f, H = 1344f,
            zaw = new Rect(283f, 275f, 1100f, 972f),
            dym = new Rect(0f, 241f, 2056f, 338f)
        };
        private static readonly Uklad Pion = new Uklad
        {
            nazwa = "pion", W = 1536f, H = 2752f,
            zaw = new Rect(65f, 596f, 1301f, 1198f),
            dym = new Rect(0f, 567f, 1536f, 312f)
        };

        // tekstury wspólne dla wszystkich instancji, z licznikiem użyć
        private static readonly Dictionary<string, Wpis> tekstury = new Dictionary<string, Wpis>();
        /// <summary>
        /// -2 means the freeze argument has not been read yet and -1 means no frozen frame was
        /// requested.
        /// </summary>
        private static float klatka = -2f;

        private Uklad u;
        private UnityEngine.RectTransform kadr;          // pełny kadr, zakotwiczony w lewym-górnym
        private UnityEngine.RectTransform zawRt;
        private UnityEngine.RectTransform okno;          // co widać: to, co nie zmieściło się na ekranie, przycina maska
        private RectMask2D maska;
        private RawImage tlo;
        private RawImage zaw;
        private TunelDym dym;
        private bool pion;
        private bool zbudowany;
        private float granica = -1f;  // ułamek wysokości (pion) / szerokości (poz), pod którą kadr znika
        /// <summary>
        /// Stored fade width, compared against new values in UstawGranice to skip redundant mask
        /// updates.
        /// </summary>
        private float zanikTeraz = Zanik;
        /// <summary>
        /// Unscaled time when the animation was last restarted; every animated value in Krok is
        /// measured from it.
        /// </summary>
        private float start;
        /// <summary>
        /// How far the frame is shifted left in canvas units; always kept between zero and the
        /// frame's overhang past the screen's right edge.
        /// </summary>
        private float przesuniecie;
        /// <summary>
        /// One name per successful Wez call, so Oddaj releases exactly as many references as were
        /// taken.
        /// </summary>
        private readonly List<string> moje = new List<string>();   // kadry pożyczone z pamięci podręcznej
        /// <summary>
        /// Screen size at the last layout; zeroing it forces the next UlozKadr to redo the layout.
        /// </summary>
        private Vector2 ostRozmiar;
        /// <summary>
        /// Set when the diagnostic flag is present and cleared after the single diagnostic line has
        /// been logged.
        /// </summary>
        private bool diag = Array.IndexOf(Environment.GetCommandLineArgs(), "-garvoria-logdump") >= 0;
        public const float Zanik = 0.17f;
        /// <summary>
        /// Seconds the rider takes to slide in.
        /// </summary>
        private const float CzasWjazdu = 1.15f;
        /// <summary>
        /// Second at which the smoke reveal begins; it takes DymCzas seconds, so it ends at 1.95 s.
        /// </summary>
        private const float DymOd = 0.85f;
        private const float DymCzas = 1.1f;
        private const float OkresDymu = 3.2f;

        /// <summary>
        /// Returns the shared texture, decoding it on first use or when the cached texture object
        /// has been destroyed.
        /// </summary>
        private Texture2D Wez(string nazwa, bool alfa)
        {
            Wpis wpis;
            if (!tekstury.TryGetValue(nazwa, out wpis) || wpis.t == null)
            {
                // A replacement entry starts with a count of zero, and the count is raised below.
                wpis = new Wpis { t = Rozpakuj(nazwa, alfa) };
                tekstury[nazwa] = wpis;
            }
            // A failed decode leaves a null entry in the dictionary, so the next call tries again;
            // nothing is counted or recorded.
            if (wpis.t == null) return null;
            wpis.ile++;
            moje.Add(nazwa);
            return wpis.t;
        }

        /// <summary>
        /// Releases every texture this instance borrowed; the last holder destroys the texture and
        /// removes its entry.
        /// </summary>
        private void Oddaj()
        {
            foreach (string nazwa in moje)
            {
                Wpis wpis;
                if (!tekstury.TryGetValue(nazwa, out wpis)) continue;
                wpis.ile--;
                if (wpis.ile <= 0)
                {
                    if (wpis.t != null) Destroy(wpis.t);
                    tekstury.Remove(nazwa);
                }
            }
            // Clearing the list makes a second call, such as OnDestroy after OnDisable, do
            // nothing.
            moje.Clear();
        }

        // Kadr to obraz w TextAsset; przy alfa przezroczystość bierze się z kanału R maski nazwa_a.
        private static Texture2D Rozpakuj(string nazwa, bool alfa)
        {
            // Frames are stored as encoded image bytes in TextAssets rather than as texture
            // assets.
            TextAsset plik = Resources.Load<TextAsset>(Folder + nazwa);
            if (plik == null) return null;

            Texture2D obraz = new Texture2D(2, 2, TextureFormat.RGB24, false) { name = nazwa };
            obraz.wrapMode = TextureWrapMode.Clamp;
            obraz.filterMode = FilterMode.Bilinear;
            // The last argument makes the texture non-readable when no alpha is needed; the alpha
            // path must keep it readable so GetPixels32 can copy its pixels.
            bool wczytany = ImageConversion.LoadImage(obraz, plik.bytes, !alfa);
            // The raw bytes are no longer needed once decoded.
            Resources.UnloadAsset(plik);
            if (!wczytany)
            {
                Destroy(obraz);
                return null;
            }
            // Opaque frames such as the background are finished here.
            if (!alfa) return obraz;

            // The companion asset with the "_a" suffix holds the mask; without it the whole frame
            // is rejected.
            TextAsset plikMaski = Resources.Load<TextAsset>(Folder + nazwa + "_a");
            if (plikMaski == null)
            {
                Destroy(obraz);
                return null;
            }
            Texture2D maskaObrazu = new Texture2D(2, 2, TextureFormat.RGB24, false);
            bool wczytanaMaska = ImageConversion.LoadImage(maskaObrazu, plikMaski.bytes, false);
            Resources.UnloadAsset(plikMaski);
            // The mask is applied pixel by pixel, so its size must match the frame exactly or the
            // frame is dropped.
            if (!wczytanaMaska || maskaObrazu.width != obraz.width || maskaObrazu.height != obraz.height)
            {
                Debug.LogWarning("[tunel] maska " + nazwa + "_a nie pasuje do kadru (" + maskaObrazu.width + "×" + maskaObrazu.height
                    + " wobec " + obraz.width + "×" + obraz.height + ")");
                Destroy(obraz);
                Destroy(maskaObrazu);
                return null;
            }

            Color32[] piksele = obraz.GetPixels32();
            Color32[] pikseleMaski = maskaObrazu.GetPixels32();
            // The mask's red channel becomes the alpha of the matching pixel.
            for (int i = 0; i < piksele.Length; i++)
                piksele[i].a = pikseleMaski[i].r;

            Texture2D wynik = new Texture2D(obraz.width, obraz.height, TextureFormat.RGBA32, false) { name = nazwa };
            wynik.wrapMode = TextureWrapMode.Clamp;
            wynik.filterMode = FilterMode.Bilinear;
            wynik.SetPixels32(piksele);
            // Uploads the pixels and makes the texture non-readable, freeing its CPU-side copy.
            wynik.Apply(false, true);
            Destroy(obraz);
            Destroy(maskaObrazu);
            return wynik;
        }

        /// <summary>
        /// Only checks that the three resources exist, without decoding them.
        /// </summary>
        public static bool SaKadry(bool pion)
        {
            string przedrostek = Folder + "tunel_" + (pion ? "pion" : "poz") + "_";
            return Resources.Load<TextAsset>(przedrostek + "tlo") != null
                && Resources.Load<TextAsset>(przedrostek + "zawodnik") != null
                && Resources.Load<TextAsset>(przedrostek + "dym") != null;
        }

        /// <summary>
        /// Returns null, leaving no object behind, when any frame fails to load.
        /// </summary>
        public static LogowanieTunel Zaloz(UnityEngine.RectTransform warstwa, bool pion)
        {
            UnityEngine.RectTransform rt = EventUi.Rect("Tunel", warstwa);
            EventUi.Stretch(rt, 0f, 0f, 0f, 0f);
            // First sibling, so the backdrop is drawn beneath every other child of the layer.
            rt.SetAsFirstSibling();
            // A fully transparent Image that still receives raycasts catches clicks on the empty
            // backdrop.
            Graphic zaslona = rt.gameObject.AddComponent<Image>();
            zaslona.color = new Color(0f, 0f, 0f, 0f);
            zaslona.raycastTarget = true;

            // AddComponent fires OnEnable at once, but zbudowany is still false, so nothing
            // happens until Zbuduj has run.
            LogowanieTunel tunel = rt.gameObject.AddComponent<LogowanieTunel>();
            tunel.pion = pion;
            // The layout must be chosen before Zbuduj, which reads u for both texture names and
            // geometry.
            tunel.u = pion ? Pion : Poz;
            if (!tunel.Zbuduj())
            {
                Destroy(rt.gameObject);
                return null;
            }
            return tunel;
        }

        /// <summary>
        /// All three textures are borrowed before any objects are created, so a failure leaves
        /// nothing to tear down.
        /// </summary>
        private bool Zbuduj()
        {
            UnityEngine.RectTransform rt = (UnityEngine.RectTransform)transform;
            MenuNowe.NaCalyEkran(rt);
            Texture2D teksturaTla = Wez("tunel_" + u.nazwa + "_tlo", false);
            Texture2D teksturaZaw = Wez("tunel_" + u.nazwa + "_zawodnik", true);
            Texture2D teksturaDymu = Wez("tunel_" + u.nazwa + "_dym", true);
            if (teksturaTla == null || teksturaZaw == null || teksturaDymu == null)
            {
                Debug.LogWarning("[tunel] brak kadrów Resources/LoginTunel/tunel_" + u.nazwa + "_*, zostaje dotychczasowe logowanie");
                // Returns whatever was borrowed before the failure.
                Oddaj();
                return false;
            }

            // Okno is the clipping window; the frame inside it is sized independently and may run
            // past the screen.
            okno = EventUi.Rect("Okno", rt);
            EventUi.Stretch(okno, 0f, 0f, 0f, 0f);
            maska = okno.gameObject.AddComponent<RectMask2D>();

            kadr = EventUi.Rect("Kadr", okno);
            // Anchored and pivoted at the top-left, so the frame grows right and down, and a
            // negative x position shifts it left.
            kadr.anchorMin = kadr.anchorMax = kadr.pivot = new Vector2(0f, 1f);

            // Creation order sets drawing order: background first, then the rider, then the smoke
            // on top.
            UnityEngine.RectTransform tloRt = EventUi.Rect("Tlo", kadr);
            EventUi.Stretch(tloRt, 0f, 0f, 0f, 0f);
            tlo = tloRt.gameObject.AddComponent<RawImage>();
            tlo.texture = teksturaTla;
            tlo.raycastTarget = false;

            zawRt = WPolu("Zawodnik", u.zaw);
            zaw = zawRt.gameObject.AddComponent<RawImage>();
            zaw.texture = teksturaZaw;
            zaw.raycastTarget = false;

            UnityEngine.RectTransform dymRt = WPolu("Dym", u.dym);
            dym = dymRt.gameObject.AddComponent<TunelDym>();
            dym.tekstura = teksturaDymu;
            dym.raycastTarget = false;

            // Has to be set before UstawGranice, which returns early on an unbuilt instance.
            zbudowany = true;
            // Default boundary: the top 66% of the screen in portrait or the left 62% in
            // landscape.
            UstawGranice(pion ? 0.66f : 0.62f, Zanik);
            OdNowa();
            // Forced layout followed by one Krok, so the first frame is correct before LateUpdate
            // runs.
            UlozKadr(true);
            Krok();
            Debug.Log("[tunel] tło logowania założone (" + u.nazwa + ", " + teksturaTla.width + "×" + teksturaTla.height
                + ", ruch " + (MenuNoweRuch.Wlaczony ? "tak" : "nie") + ")");
            return true;
        }

        // Prostokąt w pikselach kadru (y od góry) zamieniony na kotwice wewnątrz kadru.
        private UnityEngine.RectTransform WPolu(string nazwa, Rect pole)
        {
            // Example for the landscape rider, 283,275 with size 1100×972 in a 3168×1344 frame:
            // anchors become x 0.089 to 0.437 and y 0.072 to 0.795.
            UnityEngine.RectTransform rt = EventUi.Rect(nazwa, kadr);
            // Pixel y runs from the top while anchor y runs from the bottom, so the rectangle's
            // bottom edge, yMax, becomes the lower anchor.
            rt.anchorMin = new Vector2(pole.xMin / u.W, 1f - pole.yMax / u.H);
            rt.anchorMax = new Vector2(pole.xMax / u.W, 1f - pole.yMin / u.H);
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return rt;
        }

        /// <summary>
        /// The fraction is clamped to 0.2–1 and the fade width to 0.02–Zanik; in portrait the fade
        /// value is stored but does not affect the softness.
        /// </summary>
        public void UstawGranice(float ulamek, float zanik = Zanik)
        {
            ulamek = Mathf.Clamp(ulamek, 0.2f, 1f);
            zanik = Mathf.Clamp(zanik, 0.02f, Zanik);
            // Calls made before the build are dropped; Zbuduj applies its own default boundary
            // afterwards.
            if (!zbudowany) return;
            // Changes smaller than 0.002 in both values are ignored, so the mask is not rebuilt
            // every frame.
            if (Mathf.Abs(ulamek - granica) < 0.002f && Mathf.Abs(zanik - zanikTeraz) < 0.002f) return;
            granica = ulamek;
            zanikTeraz = zanik;

            // Softness is computed from the current size of this full-screen rect.
            Vector2 ekran = ((UnityEngine.RectTransform)transform).rect.size;
            if (pion)
            {
                // Portrait: the window is the top ulamek of the screen, with a soft vertical edge
                // of 9% of screen height and at least 8 units.
                okno.anchorMin = new Vector2(0f, 1f - ulamek);
                okno.anchorMax = Vector2.one;
                int miekkosc = Mathf.Max(8, Mathf.RoundToInt(0.09f * ekran.y));
                maska.softness = new Vector2Int(0, miekkosc);
                // Negative bottom padding enlarges the clip area below the window by the softness
                // plus 20 units.
                maska.padding = new Vector4(0f, 0f, 0f, -miekkosc - 20f);
            }
            else
            {
                // Landscape: the window is the left ulamek of the screen.
                okno.anchorMin = Vector2.zero;
                okno.anchorMax = new Vector2(ulamek, 1f);
                // Softness is twice the fade fraction of the screen width; for example 2 × 0.17 ×
                // 1920 ≈ 653 units.
                int miekkosc = Mathf.Max(8, Mathf.RoundToInt(2f * zanik * ekran.x));
                maska.softness = new Vector2Int(miekkosc, 0);
                // Negative left padding pushes the mask's left edge off screen, so the fade there
                // is not seen.
                maska.padding = new Vector4(-miekkosc - 20f, 0f, 0f, 0f);
            }
            okno.offsetMin = okno.offsetMax = Vector2.zero;
            // Forces the frame to be refitted on the next LateUpdate.
            ostRozmiar = Vector2.zero;
        }

        /// <summary>
        /// Rider's bottom edge as a fraction of screen height from the top, or 0.6 before layout;
        /// for a 1080-high landscape frame that is 1247/1344 ≈ 0.93.
        /// </summary>
        public float DolZawodnika
        {
            get
            {
                float wys = ((UnityEngine.RectTransform)transform).rect.height;
                if (kadr == null || wys < 1f) return 0.6f;
                return Mathf.Clamp01(u.zaw.yMax / u.H * kadr.sizeDelta.y / wys);
            }
        }

        /// <summary>
        /// Rider's right edge as a fraction of screen width after the left shift, or 0.47 before
        /// layout; on 1920×1080 with no shift it is about 1111/1920 ≈ 0.58.
        /// </summary>
        public float PrawaZawodnika
        {
            get
            {
                float szer = ((UnityEngine.RectTransform)transform).rect.width;
                if (kadr == null || szer < 1f) return 0.47f;
                return Mathf.Clamp01((u.zaw.xMax / u.W * kadr.sizeDelta.x - przesuniecie) / szer);
            }
        }

        /// <summary>
        /// World-space point at the frame's left edge, 1.7% of the frame height below the rider's
        /// bottom edge.
        /// </summary>
        public Vector3 DolRolekSwiat
        {
            get
            {
                if (kadr == null) return transform.position;
                // Local y is negative because the frame's pivot is its top edge and the point lies
                // below it.
                return kadr.TransformPoint(new Vector3(0f, -(u.zaw.yMax / u.H + 0.017f) * kadr.sizeDelta.y, 0f));
            }
        }

        // Przesuwa kadr w lewo tak, by prawa krawędź zawodnika nie wychodziła poza ułamek maks szerokości ekranu.
        public void ZawodnikNaLewoOd(float maks)
        {
            // Landscape only; portrait frames are never shifted.
            float szer = ((UnityEngine.RectTransform)transform).rect.width;
            if (kadr == null || szer < 1f || pion) return;
            float prawa = u.zaw.xMax / u.W * kadr.sizeDelta.x;
            float lewa = u.zaw.xMin / u.W * kadr.sizeDelta.x;
            // Shift needed to bring the rider's right edge to maks × screen width; never negative.
            float nowe = Mathf.Max(0f, prawa - maks * szer);
            // Capped so the rider's left edge stays at least 2% of the width from the screen edge
            // and the frame still covers the right side. Example on 1920×1080 with maks 0.5:
            // needed 151, caps 189 and 626, so the shift is 151.
            nowe = Mathf.Min(nowe, Mathf.Max(0f, lewa - 0.02f * szer), Mathf.Max(0f, kadr.sizeDelta.x - szer));
            // Changes under half a unit are ignored to avoid jitter.
            if (Mathf.Abs(nowe - przesuniecie) < 0.5f) return;
            przesuniecie = nowe;
            kadr.anchoredPosition = new Vector2(-przesuniecie, 0f);
        }

        /// <summary>
        /// Frozen animation second from the command line, or -1; a negative value given there also
        /// means no freeze.
        /// </summary>
        private static float Klatka
        {
            get
            {
                // Read once; if the flag appears more than once, the last parsable value wins.
                if (klatka < -1.5f)
                {
                    klatka = -1f;
                    string[] argv = Environment.GetCommandLineArgs();
                    for (int i = 0; i < argv.Length - 1; i++)
                    {
                        float wartosc;
                        // Invariant culture, so a decimal point is required whatever the system
                        // locale.
                        if (argv[i] == "-garvoria-tunelklatka"
                            && float.TryParse(argv[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out wartosc))
                            klatka = wartosc;
                    }
                }
                return klatka;
            }
        }

        /// <summary>
        /// Restarts both the slide-in and the smoke phase from the current unscaled time.
        /// </summary>
        public void OdNowa()
        {
            start = Time.unscaledTime;
        }

        void OnEnable()
        {
            if (!zbudowany) return;
            // An empty list means OnDisable released the textures, so they are borrowed again and
            // the smoke graphic is marked for rebuild.
            if (moje.Count == 0)
            {
                tlo.texture = Wez("tunel_" + u.nazwa + "_tlo", false);
                zaw.texture = Wez("tunel_" + u.nazwa + "_zawodnik", true);
                dym.tekstura = Wez("tunel_" + u.nazwa + "_dym", true);
                dym.SetMaterialDirty();
                dym.SetVerticesDirty();
            }
            OdNowa();
        }

        /// <summary>
        /// References are cleared before Oddaj, which may destroy the textures, so no image is left
        /// pointing at a destroyed texture.
        /// </summary>
        void OnDisable()
        {
            if (!zbudowany) return;
            tlo.texture = null;
            zaw.texture = null;
            dym.tekstura = null;
            Oddaj();
        }

        /// <summary>
        /// After OnDisable the list is already empty, so references are never released twice.
        /// </summary>
        void OnDestroy() { Oddaj(); }

        /// <summary>
        /// Fits the frame to cover the screen, keeping its aspect ratio, and re-clamps the left
        /// shift.
        /// </summary>
        private void UlozKadr(bool wymus = false)
        {
            UnityEngine.RectTransform rt = (UnityEngine.RectTransform)transform;
            MenuNowe.NaCalyEkran(rt);
            Vector2 ekran = rt.rect.size;
            // Skips screens smaller than 10 units, for example before the canvas has been laid
            // out.
            if (ekran.x < 10f || ekran.y < 10f) return;
            // Unless forced, skips when the size changed by less than about half a unit.
            if (!wymus && (ekran - ostRozmiar).sqrMagnitude < 0.25f) return;
            ostRozmiar = ekran;

            float szer, wys;
            // Portrait fills the width and lets the height follow; for 1080 wide the height is
            // 1080 × 2752/1536 ≈ 1935.
            if (pion)
            {
                szer = ekran.x;
                wys = szer * u.H / u.W;
            }
            else
            {
                // Landscape fills the height, then widens when the screen is wider: 1920×1080
                // gives 2546×1080, while 2560×1080 gives 2560×1086.
                wys = ekran.y;
                szer = wys * u.W / u.H;
                if (szer < ekran.x)
                {
                    szer = ekran.x;
                    wys = szer * u.H / u.W;
                }
            }
            kadr.sizeDelta = new Vector2(szer, wys);
            // A resize can shrink the overhang, so the shift is clamped to it again.
            przesuniecie = Mathf.Min(przesuniecie, Mathf.Max(0f, szer - ekran.x));
            kadr.anchoredPosition = new Vector2(-przesuniecie, 0f);
        }

        /// <summary>
        /// Runs after the Update pass, so layout and animation use sizes from the current frame.
        /// </summary>
        void LateUpdate()
        {
            if (!zbudowany) return;
            UlozKadr(false);
            Krok();
        }

        /// <summary>
        /// With motion off the time is fixed at 99 s, so everything shows its final state; a frozen
        /// second overrides both cases.
        /// </summary>
        private void Krok()
        {
            bool ruch = MenuNoweRuch.Wlaczony;
            float czas = ruch ? Time.unscaledTime - start : 99f;
            if (Klatka >= 0f)
            {
                czas = Klatka;
                ruch = false;
            }

            // zawodnik wjeżdża z lewej krawędzi ekranu na swoje miejsce
            float wjazd = Krzywa(Mathf.Clamp01(czas / CzasWjazdu));
            // Distance from the rider's visible right edge to the screen's left edge plus 24, so
            // at the start the rider sits fully off screen.
            float droga = u.zaw.xMax / u.W * kadr.sizeDelta.x - przesuniecie + 24f;
            Vector2 pozycja = new Vector2(-(1f - wjazd) * droga, 0f);
            // Writes are skipped when nothing changed, so the canvas is not marked dirty without
            // need.
            if ((zawRt.anchoredPosition - pozycja).sqrMagnitude > 0.0001f)
                zawRt.anchoredPosition = pozycja;

            // The rider fades in over the first 0.12 s of the slide.
            float widocznosc = Mathf.Clamp01(czas / 0.12f);
            if (Mathf.Abs(zaw.color.a - widocznosc) > 0.001f)
                zaw.color = new Color(1f, 1f, 1f, widocznosc);

            // Smoke reveal runs from 0 to 1 between 0.85 and 1.95 s and is eased with smoothstep
            // on the next line.
            float odslona = Mathf.Clamp01((czas - DymOd) / DymCzas);
            // Smoke phase grows by one every 3.2 s while moving, follows the frozen second when
            // frozen, and stays at zero when motion is off.
            float faza = ruch ? (Time.unscaledTime - start) / OkresDymu : Klatka >= 0f ? Klatka / OkresDymu : 0f;
            dym.Ustaw(odslona * odslona * (3f - 2f * odslona), faza);

            // Logs once, after 1.2 s, when the smoke should already be partly revealed.
            if (diag && Time.unscaledTime - start > 1.2f)
            {
                diag = false;
                Rect pole = dym.rectTransform.rect;
                CanvasRenderer cr = dym.canvasRenderer;
                Debug.Log("[tunel] dym: aktywny " + dym.isActiveAndEnabled
                    + ", pole " + pole.width.ToString("0") + "×" + pole.height.ToString("0")
                    + ", odsłona " + dym.odslona.ToString("0.00")
                    + ", tekstura " + (dym.tekstura != null ? dym.tekstura.name + " " + dym.tekstura.width + "×" + dym.tekstura.height : "BRAK")
                    + ", cull " + cr.cull
                    + ", alfa " + cr.GetAlpha().ToString("0.00")
                    + ", kolor " + cr.GetColor()
                    + ", materiałów " + cr.materialCount
                    + ", głębia " + cr.absoluteDepth
                    + ", płótno " + (dym.canvas != null ? dym.canvas.name : "BRAK")
                    + " | zawodnik: cull " + zaw.canvasRenderer.cull
                    + ", głębia " + zaw.canvasRenderer.absoluteDepth
                    + ", kadr " + kadr.sizeDelta);
            }
        }

        // Krzywa Béziera z punktami kontrolnymi (0.16, 0.84) i (0.3, 1); parametr szukany połowieniem po osi x.
        private static float Krzywa(float x)
        {
            // Ease curve: returns the Bézier y at the parameter whose x matches the input; inputs
            // outside 0–1 are clamped.
            if (x <= 0f) return 0f;
            if (x >= 1f) return 1f;
            float od = 0f;
            float doo = 1f;
            float t = x;
            // Eighteen halvings narrow the parameter to about 2^-18; x(t) rises steadily because
            // both control x values lie within 0–1.
            for (int i = 0; i < 18; i++)
            {
                t = (od + doo) * 0.5f;
                // Bézier x for control points 0.16 and 0.3 and end points 0 and 1.
                float bx = 3f * (1f - t) * (1f - t) * t * 0.16f + 3f * (1f - t) * t * t * 0.3f + t * t * t;
                if (bx < x) od = t;
                else doo = t;
            }
            // Example: x 0.5 gives t ≈ 0.70 and y ≈ 0.94, so halfway through the slide the rider
            // has covered about 94% of the distance.
            return 3f * (1f - t) * (1f - t) * t * 0.84f + 3f * (1f - t) * t * t + t * t * t;
        }
    }
}
