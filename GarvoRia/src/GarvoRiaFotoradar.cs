/*
 * Watches the rider's distance along the road each frame and, when it crosses a point wyzwolM
 * metres before a station, checks the speed and may show a screen flash, a shutter sound and a
 * result card. Start finds the rider and its path, builds the overlay canvas once and synthesizes
 * the shutter clip. Update detects crossings against the previous frame's distance, records fired
 * station indices in a set, and animates the flash and card through two timers that sit at -1
 * while idle. Fire fills the card through Wypelnij and places it through UstawOkno, which reads
 * the HudNowy layout when that HUD is active. PodgladEdytor reuses BuildUi and Wypelnij to show a
 * still preview.
 */
using GarvoRia.Grafika;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// FOTORADAR — stacje na trasie. Gdy rider minie punkt wyzwolM przed stacją z prędkością co najmniej
    /// równą limitowi, gra SAMA robi zdjęcie radarowe: błysk, migawka i okno z prędkością, limitem
    /// i pasem z kwotą mandatu (1500 zł do 15 km/h ponad limit, 2000 zł jeśli więcej).
    /// Przekroczenie w tolerancji (do limit+2) pokazuje okno bez mandatu; poniżej limitu zdjęcia nie ma.
    /// </summary>
    public class GarvoRiaFotoradar : MonoBehaviour
    {
        /// <summary>
        /// One speed camera; km is its position in kilometres, turned into metres (km*1000) before
        /// comparing with the rider's VisualDistance.
        /// </summary>
        [System.Serializable]
        public class Stacja
        {
            public float km;
            public int limit = 30; // km/h
            public string nazwa = "";
        }

        /// <summary>
        /// A station's index in this list is its key in fired, so reordering or removing entries at
        /// runtime changes which stations count as already fired.
        /// </summary>
        public List<Stacja> stacje = new();
        /// <summary>
        /// The trigger point is km*1000 - wyzwolM metres; for example, km 1.2 with 15 triggers at
        /// 1185 m.
        /// </summary>
        public float wyzwolM = 15f; // od tego dystansu zaczyna się fotografowanie
        public string routeId = "";
        /// <summary>
        /// Static, so it is shared by every instance; while it is true, lastD still advances, so a
        /// station passed during silence does not fire later unless it is crossed again.
        /// </summary>
        public static bool Cisza;   // true: stacje nie wyzwalają zdjęć

        [Header("Mandat")]
        public float tolerancjaKmh = 2f;   // ≤ limit+2: bez mandatu
        /// <summary>
        /// Also strict: an excess of exactly 15 still takes mandatNizszy, and only above 15 does it
        /// take mandatWyzszy.
        /// </summary>
        public float progWyzszyKmh = 15f;  // >15 km/h = wyższy mandat
        public int mandatNizszy = 1500;
        public int mandatWyzszy = 2000;

        [Header("Okno")]
        public float czasOknaS = 4.6f;

        RiderController rider;
        RoadPath path;
        Canvas canvas;
        Image flash;
        RectTransform karta;
        CanvasGroup grp;
        TMP_Text txtTytul, txtMiejsce, txtPredkosc, txtJedn, txtLimit, txtMandat;
        Image pasMandatu;
        AudioSource src;
        AudioClip shutter;

        static readonly Color Granat = new(0.039f, 0.059f, 0.122f, 0.96f);
        static readonly Color Limonka = new(0.792f, 0.965f, 0.012f, 1f);
        static readonly Color Czerwien = new(0.941f, 0.000f, 0.227f, 1f);
        static readonly Color Szary = new(0.62f, 0.66f, 0.72f, 1f);

        /// <summary>
        /// Distance on the previous frame; -1 means there is no baseline yet, so the first frame on
        /// a route cannot count as a crossing.
        /// </summary>
        float lastD = -1f;
        readonly HashSet<int> fired = new();
        /// <summary>
        /// Flash timer in seconds since the shot; -1 means idle. Fire sets it to 0 and Update
        /// advances it.
        /// </summary>
        float flashT = -1f;
        float kartaT = -1f;
        /// <summary>
        /// Scale chosen by UstawOkno; Update multiplies it into the card's grow-in animation.
        /// </summary>
        float skalaOkna = 1f;

        void Start()
        {
            // If the rider has no path, falls back to a scene object named RoadPath.
            rider = FindFirstObjectByType<RiderController>();
            path = rider != null ? rider.path : null;
            if (path == null)
            {
                var pgo = GameObject.Find("RoadPath");
                if (pgo != null) path = pgo.GetComponent<RoadPath>();
            }
            BuildUi();
            shutter = MakeShutter();
            src = gameObject.AddComponent<AudioSource>();
            src.spatialBlend = 0f;
            src.playOnAwake = false;
        }

        void Update()
        {
            if (rider == null)
            {
                // Keeps searching every frame until a rider exists; nothing below runs before
                // that.
                rider = FindFirstObjectByType<RiderController>();
                if (rider == null) return;
                path = rider.path;
            }
            if (NaSwojejTrasie())
            {
                // spawn obok stacji (resetowanie po przebiegu) nie wyzwala zdjęcia
                float d = rider.VisualDistance;
                // A backward jump of more than 50 m is treated as a respawn: the baseline moves to
                // the new distance, so the jump itself is never a crossing. Only a restart within
                // 30 m of the start clears fired. From 2000 m to 10 m, every station is re-armed;
                // from 2000 m to 900 m, stations already fired stay silent.
                if (lastD < 0f || d < lastD - 50f)
                {
                    lastD = d;
                    if (d < 30f) fired.Clear();
                }
                for (int i = 0; i < stacje.Count; i++)
                {
                    if (fired.Contains(i)) continue;
                    float st = stacje[i].km * 1000f - wyzwolM;
                    // Needs the previous frame before the trigger and the current one at or past
                    // it. One large step over several triggers fires each of them in list order,
                    // and the last one fills the card.
                    if (!Cisza && lastD < st && d >= st)
                    {
                        // Marked before Fire checks speed, so a pass below the limit also uses up
                        // the station until the next reset.
                        fired.Add(i);
                        Fire(stacje[i], d);
                    }
                }
                // Also runs after the respawn branch, so the baseline always ends as this frame's
                // distance.
                lastD = d;
            }
            else { lastD = -1f; fired.Clear(); }

            // błysk
            if (flashT >= 0f)
            {
                flashT += Time.deltaTime;
                // Flash alpha ramps from 0 to 1 over 0.03 s, holds until 0.10 s, then fades over
                // 0.35 s; at flashT 0.275 the alpha is 1 - 0.175/0.35 = 0.5.
                float fa = flashT < 0.03f ? flashT / 0.03f
                    : flashT < 0.10f ? 1f
                    : Mathf.Clamp01(1f - (flashT - 0.10f) / 0.35f);
                if (flash != null) flash.color = new Color(1f, 1f, 1f, fa);
                if (flashT > 0.46f) { flashT = -1f; if (flash != null) flash.color = new Color(1f, 1f, 1f, 0f); }
            }
            // okno (zdjęcie radarowe)
            if (kartaT >= 0f)
            {
                kartaT += Time.deltaTime;
                // a is the fade-in over 0.22 s and b the fade-out over the last 0.55 s, and the
                // smaller one wins. With 4.6 s, the fade-out starts at 4.05 s. During the fade-in
                // the card also grows from 0.94 to 1 of skalaOkna.
                float a = Mathf.Clamp01(kartaT / 0.22f);
                float outS = czasOknaS - 0.55f;
                float b = kartaT > outS ? Mathf.Clamp01(1f - (kartaT - outS) / 0.55f) : 1f;
                if (grp != null) grp.alpha = Mathf.Min(a, b);
                if (karta != null) karta.localScale = Vector3.one * (skalaOkna * Mathf.Lerp(0.94f, 1f, a));
                if (kartaT > czasOknaS) { kartaT = -1f; if (grp != null) grp.alpha = 0f; }
            }
        }

        bool NaSwojejTrasie()
        {
            var srcTrasy = rider != null ? rider.path : null;
            // Stations act only when the rider's path object lies in this component's own scene; a
            // radar placed in another loaded scene stays idle and keeps resetting its state.
            return srcTrasy != null && srcTrasy.gameObject.scene.IsValid() && srcTrasy.gameObject.scene == gameObject.scene;
        }

        void Fire(Stacja s, float d)
        {
            // Multiplying by 3.6 converts metres per second to km/h. A speed equal to the limit
            // still takes a photo.
            float kmh = rider != null ? rider.CurrentSpeed * 3.6f : 0f;
            if (kmh < s.limit)
            {
                Debug.Log($"[fotoradar] km {s.km:0.000}: {kmh:0} km/h < limit {s.limit} — bez zdjecia");
                return;
            }
            // Restarts both animations even if a previous card is still on screen.
            flashT = 0f;
            kartaT = 0f;
            if (src != null && shutter != null) src.PlayOneShot(shutter, 0.9f);
            Wypelnij(s, d, kmh);
            UstawOkno();
            GrafikaZdjecia.Auto("FOTORADAR", kmh.ToString("0") + " KM/H", null);
            Debug.Log($"[fotoradar] km {s.km:0.000}: {kmh:0} km/h (limit {s.limit})");
        }

        public void Wypelnij(Stacja s, float d, float kmh)
        {
            // Example: limit 30 at 47.6 km/h gives an excess of 17.6, so a fine applies, 17.6 > 15
            // picks 2000, and the card shows +18 and "2 000". The amount is computed even when no
            // fine is shown.
            float nad = kmh - s.limit;
            bool mandat = nad > tolerancjaKmh;
            int kwota = nad > progWyzszyKmh ? mandatWyzszy : mandatNizszy;
            if (txtPredkosc != null) txtPredkosc.text = kmh.ToString("0");
            // The optional station name is upper-cased and followed by a separator, then the
            // distance in km with two decimals and a comma; d = 2450 shows "KM 2,45". Replace
            // turns a dot from the current culture into a comma.
            if (txtMiejsce != null)
                txtMiejsce.text = (string.IsNullOrEmpty(s.nazwa) ? "" : s.nazwa.ToUpperInvariant() + "  ·  ")
                    + "KM " + (d / 1000f).ToString("0.00").Replace('.', ',');
            if (txtLimit != null)
                txtLimit.text = mandat
                    ? "LIMIT " + s.limit + " KM/H   <color=#F0003A>PRZEKROCZENIE +" + nad.ToString("0") + " KM/H</color>"
                    : "LIMIT " + s.limit + " KM/H";
            if (pasMandatu != null) pasMandatu.color = mandat ? Czerwien : Limonka;
            if (txtMandat != null)
            {
                // Dark text on the lime strip, white text on the red one.
                txtMandat.color = mandat ? Color.white : new Color(0.04f, 0.06f, 0.12f, 1f);
                txtMandat.text = mandat ? "MANDAT  " + Kwota(kwota) + " ZŁ" : "W LIMICIE  ·  BEZ MANDATU";
            }
        }

        /// <summary>Podgląd okna radarowego z podanymi polami — dla edytora trasy.</summary>
        public void PodgladEdytor(float kmh, int limit, string nazwa, float km)
        {
            // BuildUi returns at once if the canvas exists, so the preview also works before
            // Start. Passing km*1000 as the distance makes the location line show the station's
            // own km.
            BuildUi();
            Wypelnij(new Stacja { km = km, limit = limit, nazwa = nazwa }, km * 1000f, kmh);
            // Shown directly with the timers left idle, so Update does not fade the preview.
            if (grp != null) grp.alpha = 1f;
        }

        /// <summary>Bez nowego HUD-u okno stoi na środku ekranu. Z HUD-em opuszczamy je w wolny pas
        /// między górnym HUD-em a dolnym paskiem i w razie potrzeby zmniejszamy.</summary>
        void UstawOkno()
        {
            // Reset first, so that each early return leaves the card centred at full scale.
            skalaOkna = 1f;
            if (karta == null || canvas == null) return;
            karta.anchoredPosition = Vector2.zero;
            if (!HudNowy.Aktywny) return;
            // HUD measurements come in screen pixels; dividing by scaleFactor turns them into
            // canvas units.
            float f = canvas.scaleFactor > 0.0001f ? canvas.scaleFactor : 1f;
            float hEkr = Screen.height / f;
            float goraHudu = Mathf.Max(HudNowy.Ja.DolGoryPx(), HudNowy.Ja.DolKartPx()) / f;
            float goraPasaKas = HudNowy.Ja.GoraPaskaPx() / f;
            // The free band is the screen height minus the top HUD, minus the bottom strip, minus
            // a 24-unit margin; below 120 units the card stays centred.
            float wolne = hEkr - goraHudu - goraPasaKas - 24f;
            if (wolne < 120f) return;
            // Shrinks the card to fit the band; a band of 400 against a card height of 520 gives a
            // scale of about 0.77, clamped to 0.45–1.
            skalaOkna = Mathf.Clamp(wolne / Mathf.Max(1f, karta.sizeDelta.y), 0.45f, 1f);
            // środek wolnego pasa pod górnym HUD-em
            karta.anchoredPosition = new Vector2(0f, hEkr / 2f - (goraHudu + 12f + wolne / 2f));
        }

        /// <summary>
        /// Groups thousands with a space: 1500 becomes "1 500" and 950 stays "950".
        /// </summary>
        static string Kwota(int v)
        {
            if (v < 1000) return v.ToString();
            return (v / 1000) + " " + (v % 1000).ToString("000");
        }

        // ---------------------------------------------------------------- UI

        void BuildUi()
        {
            // Builds the UI only once, since both Start and PodgladEdytor call it.
            if (canvas != null) return;
            var root = new GameObject("~FotoradarCanvas");
            root.transform.SetParent(transform, false);
            canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 4050;
            var scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            // błysk migawki
            var fgo = new GameObject("Flash");
            fgo.transform.SetParent(root.transform, false);
            flash = fgo.AddComponent<Image>();
            // A transparent full-screen white image; raycastTarget is off so it never blocks
            // input.
            flash.color = new Color(1, 1, 1, 0);
            flash.raycastTarget = false;
            {
                var f = flash.rectTransform;
                f.anchorMin = Vector2.zero; f.anchorMax = Vector2.one;
                f.offsetMin = Vector2.zero; f.offsetMax = Vector2.zero;
            }

            // Either font may fail to load; the null checks then keep the default TMP font.
            var fontB = Resources.Load<TMP_FontAsset>("HudSkin/JetBrainsMono-ExtraBold SDF");
            var fontR = Resources.Load<TMP_FontAsset>("HudSkin/JetBrainsMono-Bold SDF");

            var okno = new GameObject("OknoFotoradaru");
            okno.transform.SetParent(root.transform, false);
            karta = okno.AddComponent<RectTransform>();
            karta.anchorMin = new Vector2(0.5f, 0.5f); karta.anchorMax = new Vector2(0.5f, 0.5f);
            karta.pivot = new Vector2(0.5f, 0.5f);
            karta.anchoredPosition = Vector2.zero;
            // The card's height of 520 is the sizeDelta.y that UstawOkno divides into the free
            // band.
            karta.sizeDelta = new Vector2(900f, 520f);
            var obrazek = okno.AddComponent<Image>();
            obrazek.color = Granat;
            obrazek.raycastTarget = false;
            // The CanvasGroup fades the card and all its children together; it starts hidden.
            grp = okno.AddComponent<CanvasGroup>();
            grp.alpha = 0f;

            // pas górny limonkowy + nagłówek
            Pas(okno.transform, "PasekGorny", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1), Vector2.zero, new Vector2(0, 8), Limonka);
            // The last three arguments are the distance from the card's top, the row height and
            // the side padding.
            txtTytul = Wiersz(okno.transform, "Tytul", fontR, 32f, Limonka, TextAlignmentOptions.Left, 44f, 44f, 44f);
            txtTytul.text = "FOTORADAR";
            txtTytul.characterSpacing = 16f;
            txtMiejsce = Wiersz(okno.transform, "Miejsce", fontR, 23f, Szary, TextAlignmentOptions.Left, 90f, 36f, 46f);
            txtMiejsce.text = "";

            // prędkość
            txtPredkosc = Wiersz(okno.transform, "Predkosc", fontB, 176f, Color.white, TextAlignmentOptions.Center, 156f, 196f, 0f);
            txtPredkosc.text = "0";
            txtJedn = Wiersz(okno.transform, "Jednostka", fontR, 32f, Szary, TextAlignmentOptions.Center, 356f, 42f, 0f);
            txtJedn.text = "KM/H";
            txtJedn.characterSpacing = 10f;
            txtLimit = Wiersz(okno.transform, "Limit", fontR, 25f, new Color(0.86f, 0.89f, 0.93f), TextAlignmentOptions.Center, 400f, 36f, 0f);
            txtLimit.text = "";

            // pas mandatu
            var paski = new GameObject("PasekMandatu");
            paski.transform.SetParent(okno.transform, false);
            pasMandatu = paski.AddComponent<Image>();
            pasMandatu.color = Czerwien;
            pasMandatu.raycastTarget = false;
            {
                // A full-width bottom strip 80 units tall; the amount text fills it, inset 24
                // units at the sides.
                var r = pasMandatu.rectTransform;
                r.anchorMin = new Vector2(0, 0); r.anchorMax = new Vector2(1, 0);
                r.pivot = new Vector2(0.5f, 0);
                r.anchoredPosition = Vector2.zero;
                r.sizeDelta = new Vector2(0, 80f);
            }
            var kwotaGo = new GameObject("Kwota");
            kwotaGo.transform.SetParent(paski.transform, false);
            txtMandat = kwotaGo.AddComponent<TextMeshProUGUI>();
            if (fontB != null) txtMandat.font = fontB;
            txtMandat.fontSize = 44f;
            txtMandat.color = Color.white;
            txtMandat.alignment = TextAlignmentOptions.Center;
            txtMandat.raycastTarget = false;
            txtMandat.enableWordWrapping = false;
            txtMandat.characterSpacing = 8f;
            txtMandat.text = "";
            {
                var r = txtMandat.rectTransform;
                r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
                r.pivot = new Vector2(0.5f, 0.5f);
                r.offsetMin = new Vector2(24f, 2f); r.offsetMax = new Vector2(-24f, -2f);
            }

            // logo
            var logoSpr = Resources.Load<Sprite>("HudSkin/logo_garvoria");
            // The logo is optional; if the sprite is missing, the card is built without it.
            if (logoSpr != null)
            {
                var logoGo = new GameObject("Logo");
                logoGo.transform.SetParent(okno.transform, false);
                var img = logoGo.AddComponent<Image>();
                img.sprite = logoSpr;
                img.raycastTarget = false;
                img.color = new Color(1, 1, 1, 0.9f);
                img.preserveAspect = true;
                var r = img.rectTransform;
                r.anchorMin = r.anchorMax = new Vector2(1, 1);
                r.pivot = new Vector2(1, 1);
                r.anchoredPosition = new Vector2(-40f, -34f);
                r.sizeDelta = new Vector2(150f, 46f);
            }
        }

        /// <summary>
        /// Creates a full-width row anchored to the parent's top, placed y units down and h units
        /// tall. Overflow mode with wrapping off lets long or large text spill past the row instead
        /// of breaking or being cut.
        /// </summary>
        static TMP_Text Wiersz(Transform parent, string nazwa, TMP_FontAsset font, float rozmiar, Color kol,
            TextAlignmentOptions align, float y, float h, float pad)
        {
            var go = new GameObject(nazwa);
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            if (font != null) t.font = font;
            t.fontSize = rozmiar;
            t.color = kol;
            t.alignment = align;
            t.raycastTarget = false;
            t.enableWordWrapping = false;
            t.richText = true;
            t.overflowMode = TextOverflowModes.Overflow;
            t.margin = new Vector4(pad, 0, pad, 0);
            var r = t.rectTransform;
            r.anchorMin = new Vector2(0, 1); r.anchorMax = new Vector2(1, 1);
            r.pivot = new Vector2(0.5f, 1);
            r.anchoredPosition = new Vector2(0, -y);
            r.sizeDelta = new Vector2(0, h);
            return t;
        }

        /// <summary>
        /// Creates a plain coloured image with explicit anchors, pivot, position and size; here it
        /// is used for the top strip, 8 units tall.
        /// </summary>
        static void Pas(Transform parent, string nazwa, Vector2 aMin, Vector2 aMax, Vector2 piv, Vector2 poz, Vector2 rozm, Color kol)
        {
            var go = new GameObject(nazwa);
            go.transform.SetParent(parent, false);
            var i = go.AddComponent<Image>();
            i.color = kol;
            i.raycastTarget = false;
            var r = i.rectTransform;
            r.anchorMin = aMin; r.anchorMax = aMax;
            r.pivot = piv;
            r.anchoredPosition = poz;
            r.sizeDelta = rozm;
        }

        /// <summary>Syntetyczny trzask migawki: dwa krótkie impulsy (sinus + szum).</summary>
        static AudioClip MakeShutter()
        {
            // 0.22 s at 44100 Hz gives 9702 mono samples.
            int rate = 44100;
            float dlugosc = 0.22f;
            int n = (int)(rate * dlugosc);
            var d = new float[n];
            // A fixed seed makes the noise, and so the clip, identical on every build.
            var rnd = new System.Random(7);
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;
                float env1 = Mathf.Exp(-t * 90f);
                // A second burst starts at 0.11 s; the first is a fast-decaying 1800 Hz tone with
                // noise, the second a 1300 Hz tone with a slightly slower decay.
                float env2 = t > 0.11f ? Mathf.Exp(-(t - 0.11f) * 70f) : 0f;
                float noise = (float)(rnd.NextDouble() * 2.0 - 1.0);
                float a = Mathf.Sin(2f * Mathf.PI * 1800f * t) * env1 + noise * env1 * 0.5f;
                float b = Mathf.Sin(2f * Mathf.PI * 1300f * t) * env2 + noise * env2 * 0.6f;
                // The weighted sum can exceed the sample range, so it is clamped to [-1, 1].
                d[i] = Mathf.Clamp(0.55f * a + 0.5f * b, -1f, 1f);
            }
            // With streaming off, the clip holds all samples in memory, and SetData fills it from
            // offset 0.
            var clip = AudioClip.Create("migawka", n, 1, rate, false);
            clip.SetData(d, 0);
            return clip;
        }
    }
}
