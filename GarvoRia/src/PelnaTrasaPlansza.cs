/*
 * Plays a full-screen UI scene in which a bear runs in, bites through a hanging cable, and the
 * torn ends are pulled back together on a repair command. Utworz builds the hierarchy once and
 * leaves it hidden. Pokaz resets all state and shows the scene. Update then advances two clocks:
 * real time tR since showing, and scene time t, which starts only once the start gate in Update or
 * a call to Naprawa opens it. The bear's run, the break at t = 1 and the repair from NaprawaOd all
 * follow t, and Rysuj copies the resulting positions onto UI rectangles each frame; callers poll
 * Trwa, Gotowa and CzasHistorii and end the scene with Schowaj.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Pełna trasa: plansza z kablem wiszącym między słupami. Niedźwiedź
    /// dobiega, chwyta kabel pyskiem i go przegryza. Iskry lecą na boki,
    /// a żywe punkty sygnału gasną w miejscu przerwy. Na komendę naprawy
    /// końce kabla zostają ściągnięte z powrotem, a miejsce naprawy miga
    /// limonką.
    ///
    /// Wszystko jest rysowane i animowane kodem: kabel jest łańcuchem
    /// odcinków liczonym metodą Verleta.
    /// </summary>
    public class PelnaTrasaPlansza : MonoBehaviour
    {
        /// <summary>
        /// Creates the object under rodzic, stretched over the whole parent, with a CanvasGroup at
        /// alpha 0 that blocks no input. It builds every child through Buduj and then deactivates
        /// the object, so nothing appears until Pokaz is called; Alfa sets the group alpha, which
        /// Utworz leaves at 0.
        /// </summary>
        public static PelnaTrasaPlansza Utworz(Transform rodzic)
        {
            var go = new GameObject("PelnaTrasaPlansza",
                                    typeof(RectTransform), typeof(CanvasGroup));
            go.transform.SetParent(rodzic, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            var p = go.AddComponent<PelnaTrasaPlansza>();
            // root must be assigned before Buduj, which parents the content container to it.
            p.root = rt;
            p.grupa = go.GetComponent<CanvasGroup>();
            p.grupa.alpha = 0f;
            p.grupa.blocksRaycasts = false;
            p.grupa.interactable = false;
            p.Buduj();
            go.SetActive(false);
            return p;
        }

        private RectTransform root;
        /// <summary>
        /// tresc is centred in root and holds every drawn element, so all positions below are
        /// relative to the screen centre; Rysuj moves tresc to shake the whole scene.
        /// </summary>
        private RectTransform tresc;
        private CanvasGroup grupa;
        /// <summary>
        /// odc has one solid rectangle per cable segment, puls one marker per signal pulse, and
        /// koncL and koncP are the copper stubs drawn at the two torn ends.
        /// </summary>
        private Image[] odc;
        private Image[] puls;
        private Image koncL, koncP;
        private RawImage mis, blysk;
        private TextMeshProUGUI tTyt, tAkcja, tCzesc, tUwaga;
        /// <summary>
        /// iskry is a fixed ring of 40 sparks and iskraNast is the next slot Wybuch overwrites, so
        /// bursts beyond 40 live sparks reuse the oldest.
        /// </summary>
        private Iskra[] iskry;
        private int iskraNast;

        // punkt obrotu grafiki Misia: pysk
        private static readonly Vector2 Pysk = new Vector2(0f, 0.582f);

        // kolory planszy
        private static readonly Color Bursztyn   = new Color(1.00f, 0.78f, 0.22f);
        private static readonly Color Limonka    = new Color(0.79f, 0.96f, 0.01f);
        private static readonly Color KolorKabla = new Color(0.86f, 0.88f, 0.90f);
        private static readonly Color Miedz      = new Color(0.95f, 0.60f, 0.28f);

        // ----- kabel -----
        private const int N = 46;                        // węzłów (45 odcinków)
        /// <summary>
        /// Fixed physics step of 1/120 s; Update runs as many steps as the accumulated time allows,
        /// at most 8 per frame.
        /// </summary>
        private const float Krok = 1f / 120f;
        private const float Grubosc = 9f;
        /// <summary>
        /// MisSzer and MisWys are the bear image size in canvas units; MisSzer also sets how far
        /// past the left edge the bear must run before it is hidden.
        /// </summary>
        private const float MisSzer = 300f;
        private const float MisWys = 172.96875f;
        /// <summary>
        /// The bear's mouth runs to this x, and Pekniecie breaks the segment beneath the mouth.
        /// </summary>
        private const float XGryz = -30f;
        /// <summary>
        /// YDol is both how far the end posts sit beyond the left and right edges and the height of
        /// the lowest point of the initial sag; WysokoscKabla also returns it when x misses the
        /// cable.
        /// </summary>
        private const float YDol = 70f;
        /// <summary>
        /// In Verlet integration the difference p − pp is a node's velocity, so writing pp directly
        /// gives a node a velocity.
        /// </summary>
        private readonly Vector2[] p = new Vector2[N];
        private readonly Vector2[] pp = new Vector2[N];   // poprzednia pozycja (Verlet)
        /// <summary>
        /// Positions of the two torn ends when the repair begins, used as the start of their tween.
        /// </summary>
        private readonly Vector2[] start = new Vector2[2];
        private readonly bool[] przyp = new bool[N];      // zamrożony węzeł
        private readonly float[] dl = new float[N];       // droga od lewego końca
        /// <summary>
        /// seg is the rest length of every segment; acc is simulated time not yet consumed by fixed
        /// steps.
        /// </summary>
        private float seg;
        private float acc;
        /// <summary>
        /// Midpoint of the broken segment at the moment of the break; the flash, the spark bursts
        /// and the repair target all use it.
        /// </summary>
        private Vector2 cel;
        /// <summary>
        /// While cut is at least 0, the segment from cut to cut + 1 is skipped by the constraints
        /// and left undrawn.
        /// </summary>
        private int cut = -1;                             // lewy wężeł pękniętego
        private float tNapr = -1f;                        // kiedy zaczyna się naprawa

        // ----- scena -----
        private float tBlysk = -1f;
        /// <summary>
        /// Scene times at which the shake, the title pop and the action-text pop start; −1 while
        /// they have not happened.
        /// </summary>
        private float tWstrzas = -1f;
        private float popTyt = -1f;
        private float popAkcja = -1f;
        /// <summary>
        /// Canvas size, replaced in Pokaz by the laid-out size of root when that is known.
        /// </summary>
        private float W = 1920f, H = 1080f;

        // ----- żywy punkt -----
        private readonly float[] pulsS = new float[3];
        private readonly bool[] pulsJest = new bool[3];

        public const float CzasNaprawy = 0.8f;       // jak długo trwa naprawa od jej startu

        public bool Trwa { get { return trwa; } }
        /// <summary>
        /// Lets a caller go on once the scene is hidden or the cable has been repaired.
        /// </summary>
        public bool Gotowa { get { return !trwa || naprawiona; } }

        /// <summary>
        /// Sekunda odtworzona planszy: to, co widz zdążył zobaczyć.
        /// -1 dopóki plansza nie ruszyła.
        /// </summary>
        public float CzasHistorii { get { return historia ? t : -1f; } }
        /// <summary>
        /// Scene time at which the repair starts, or −1 before Naprawa is called.
        /// </summary>
        public float NaprawaOd { get { return tNapr; } }

        // ----- postęp planszy (wszystko liczone na odtworzonym czasie t) -----
        public const float CzasPekniecia = 1f;
        /// <summary>
        /// The ends take 0.5 s to join, while naprawiona waits for CzasNaprawy (0.8 s), so the
        /// repaired flag comes 0.3 s after the ends meet.
        /// </summary>
        private const float KoniecSciagania = 0.5f;
        /// <summary>
        /// The bear is hidden before MisOd and reaches the bite point at MisDo.
        /// </summary>
        private const float MisOd = 0.05f;
        private const float MisDo = 0.75f;
        private const float Pek = 1f;
        /// <summary>
        /// Minimum time the break stays on screen: a repair cannot start before Pek + 0.9 = 1.9.
        /// Lina also passes this value as a damping factor.
        /// </summary>
        private const float TrzymajPoPeknieciu = 0.9f;
        /// <summary>
        /// CzekajKrotko is the short wait used when a note text is given; CzekajMax starts the
        /// scene no matter what.
        /// </summary>
        private const float CzekajKrotko = 0.45f;
        private const float CzekajMax = 6f;       // twardy pułap

        // Odtworzony czas planszy. Rośnie dopiero, gdy plansza ruszy.
        private float t;
        /// <summary>
        /// Scene time of the next spark burst from the torn ends.
        /// </summary>
        private float nastIskry;
        private float tR;                // czas rzeczywisty od pokazania planszy
        /// <summary>
        /// Number of consecutive frames shorter than 0.1 s, used to wait for a steady frame rate.
        /// </summary>
        private int gladkie;
        private bool trwa, peklo, blyskLimonka;
        /// <summary>
        /// historia tells whether t runs; czekajNaSwiat makes the start wait for SwiatGotowy
        /// instead of CzekajKrotko.
        /// </summary>
        private bool historia, czekajNaSwiat, swiatGotowy;
        private bool naprawaStart, naprawiona;
        private Vector2 misPoz;
        /// <summary>
        /// xPysk0 is the mouth's start x beyond the right edge; yPysk is the mouth's base height
        /// just under the cable.
        /// </summary>
        private float xPysk0, yPysk;

        /// <summary>
        /// Shows the scene and resets every timer, flag, spark and the cable itself; a font of null
        /// keeps the fonts already set, and bieg only picks the action text.
        /// </summary>
        public void Pokaz(string czesc, string uwaga, TMP_FontAsset font, bool bieg)
        {
            gameObject.SetActive(true);
            // Forcing a canvas update gives root its laid-out size right after activation; a size
            // of 10 or less is treated as not yet laid out, and 1920 × 1080 is used instead.
            Canvas.ForceUpdateCanvases();
            var r = root.rect;
            W = r.width  > 10f ? r.width  : 1920f;
            H = r.height > 10f ? r.height : 1080f;

            foreach (var tx in new[] { tTyt, tAkcja, tCzesc, tUwaga })
                if (font != null) tx.font = font;

            tTyt.text   = "UWAGA NA NIEDŹWIEDZIE";
            tAkcja.text = bieg ? "BIEGNIJ DALEJ" : "KRĘĆ DALEJ";
            tCzesc.text = czesc ?? "";
            tUwaga.text = uwaga ?? "";

            t = 0f; tR = 0f; acc = 0f; nastIskry = 0f;
            gladkie = 0;
            tNapr = tBlysk = tWstrzas = popTyt = popAkcja = -1f;
            peklo = false;                 // niedźwiedź jeszcze nie przegryzł kabla
            historia = false;
            swiatGotowy = false;
            naprawaStart = false; naprawiona = false;
            // With an empty note the start waits for SwiatGotowy; with a note it waits only
            // CzekajKrotko.
            czekajNaSwiat = string.IsNullOrEmpty(uwaga);
            tTyt.gameObject.SetActive(true);

            for (int i = 0; i < iskry.Length; i++) { iskry[i].zycie = 0f; iskry[i].img.gameObject.SetActive(false); }
            iskraNast = 0;

            // Lina must run first, because the pulse positions and WysokoscKabla read the fresh p
            // and dl.
            Lina();
            for (int i = 0; i < pulsS.Length; i++)
            {
                // Spreads the pulses at thirds of the cable length L: 0, L/3 and 2L/3.
                pulsS[i]  = dl[N - 1] * i / pulsS.Length;
                pulsJest[i] = true;
            }
            // Puts the mouth 2 units under the cable at the bite point.
            yPysk  = WysokoscKabla(XGryz) - 2f;
            xPysk0 = W * 0.5f + 30f;
            misPoz = new Vector2(xPysk0, yPysk);
            trwa = true;

            // Places the bear and draws once, so the first visible frame is already correct before
            // Update runs.
            Mis();
            Rysuj();
            Debug.Log("[pelna] plansza: niedźwiedź przegryza kabel, płótno "
                      + W.ToString("0") + " × " + H.ToString("0")
                      + (tUwaga.text.Length > 0 ? ", " + tUwaga.text : ""));
        }

        /// <summary>Ustawia dolny napis planszy.</summary>
        public void Uwaga(string s) { if (tUwaga != null) tUwaga.text = s ?? ""; }

        /// <summary>
        /// Świat wczytany: plansza bez zapowiedzi może ruszyć.
        /// </summary>
        public void SwiatGotowy()
        {
            // Only matters before the scene starts and only when czekajNaSwiat is set.
            swiatGotowy = true;
        }

        /// <summary>
        /// Komenda naprawy. Naprawa zaczyna się nie wcześniej niż po
        /// obejrzeniu pęknięcia. Zwraca, ile odtworzonego czasu planszy
        /// zostało do końca naprawy.
        /// </summary>
        public float Naprawa()
        {
            // When the scene is not running there is nothing left to wait for.
            if (!trwa) return 0f;
            // A repair command also opens the start gate, so the scene starts at once if it has
            // not.
            swiatGotowy = true;

            if (!historia) Historia("naprawa zlecona");
            // Only the first call sets tNapr; later calls just report the remaining time. Called
            // at t = 0.4 it gives tNapr = 1.9 and returns 1.5 + 0.8 = 2.3; called at t = 3 it
            // gives tNapr = 3 and returns 0.8.
            if (tNapr < 0f) tNapr = Mathf.Max(t, Pek + TrzymajPoPeknieciu);

            // to, ile jeszcze trwa obejrzenie, mierzone na odtworzonym czasie
            return Mathf.Max(0f, tNapr - t) + CzasNaprawy;
        }

        /// <summary>
        /// Odtworzony czas planszy zaczyna płynąć.
        /// </summary>
        private void Historia(string czemu)
        {
            // Once set, t advances in Update and CzasHistorii reports it.
            historia = true;
            Debug.Log("[pelna] plansza: niedźwiedź rusza po " + tR.ToString("0.0")
                      + " s planszy (" + czemu + ")");
        }

        public void Alfa(float a) { if (grupa != null) grupa.alpha = a; }

        /// <summary>
        /// Stops Update and hides the object; showing the scene again goes through Pokaz, which
        /// resets everything.
        /// </summary>
        public void Schowaj()
        {
            trwa = false;
            gameObject.SetActive(false);
        }

        private void Update()
        {
            if (!trwa) return;
            // Unscaled time keeps the scene running when Time.timeScale is 0. The scene clock and
            // physics use dta, capped at 0.1 s, so a long hitch moves the scene on by at most 0.1
            // s while tR takes the full delta.
            float dt = Time.unscaledDeltaTime;
            float dta = Mathf.Min(dt, 0.1f);

            tR += dt;
            if (!historia)
            {
                // Plansza rusza po kilku płynnych klatkach, gdy świat jest
                // gotowy albo minęła krótka chwila; najpóźniej po CzekajMax.
                gladkie = dt < 0.1f ? gladkie + 1 : 0;
                // With a note, the scene starts after 3 smooth frames once tR reaches 0.45 s;
                // without one, after 3 smooth frames once SwiatGotowy was called. At 6 s it starts
                // in either case.
                if (tR >= CzekajMax)
                    Historia("straż " + CzekajMax.ToString("0") + " s");
                else if (gladkie >= 3 && (czekajNaSwiat ? swiatGotowy : tR >= CzekajKrotko))
                    Historia(czekajNaSwiat ? "świat wpięty" : "świat wczytuje się od nowa");
            }
            else
            {
                t += dta;
            }

            // The break, the end tween and the repaired flag are all handled before the physics,
            // so the ends pinned by Sciaganie are in place when the constraints run.
            if (!peklo && t >= Pek) Pekniecie();
            // Runs every frame from tNapr until Sciaganie finishes and sets cut back to −1.
            if (tNapr >= 0f && t >= tNapr && cut >= 0) Sciaganie();
            if (tNapr >= 0f && !naprawiona && t >= tNapr + CzasNaprawy)
            {
                naprawiona = true;
                Debug.Log("[pelna] plansza: kabel naprawiony po " + tR.ToString("0.0") + " s planszy");
            }

            // Stały krok czasu: przy nierównym kadrowaniu kabel rozjeżdżałby się.
            acc += dta;
            int kroki = 0;
            // Each step uses a damping of 0.992; at the 0.1 s cap this would need 12 steps, and
            // the cap of 8 limits one frame to about 0.067 s of cable motion.
            while (acc >= Krok && kroki < 8) { Fizyka(Krok, 0.992f); acc -= Krok; kroki++; }
            // Leftover time is dropped when the cap is hit, so a backlog cannot build up over
            // several frames.
            if (kroki >= 8) acc = 0f;

            // Arc lengths are rebuilt after the physics, so Sygnal and Na use this frame's shape.
            Dlugosci();
            Mis();
            Sygnal(dta);
            Iskry(dta);
            Rysuj();
        }

        // ------------------------------------------------------------
        //  kabel: Verlet po łańcuchu odcinków
        // ------------------------------------------------------------

        private void Lina()
        {
            // The end posts sit YDol beyond each screen edge: for W = 1920 they are at x = −1030
            // and 1030, a span of 2060.
            float x0 = -W * 0.5f - YDol, x1 = W * 0.5f + YDol;
            // For W = 1920 the sag is wys = 126.07 and the ends sit at d = 196.07, so the middle
            // of the parabola lies at d − wys = 70.
            float wys = 0.0612f * (x1 - x0), d = YDol + wys;
            // For W = 1920 this gives 46.24 per segment against a straight spacing of 45.78.
            seg = (x1 - x0) * 1.01f / 45f;     // trochę luzu: kabel wisi, nie jest sztywny

            for (int i = 0; i < N; i++)
            {
                float u = i / 45f;
                // The parabola runs from y = d at both ends down to YDol at the middle node.
                p[i]  = new Vector2(x0 + (x1 - x0) * u, d - 4f * wys * u * (1f - u));
                pp[i] = p[i];
                przyp[i] = false;
            }
            przyp[0] = przyp[45] = true;       // wpięty w słupy
            cut = -1;

            // relaksacja zanim ktokolwiek zacznie oglądać
            for (int i = 0; i < 360; i++) Fizyka(Krok, TrzymajPoPeknieciu);
            Dlugosci();
        }

        /// <summary>
        /// One Verlet step: it moves every free node by its damped velocity plus gravity, then
        /// pulls neighbours back toward the rest length seg.
        /// </summary>
        private void Fizyka(float dt, float tlum)
        {
            // Gravity of 2300 units/s² turned into a per-step displacement of g·dt².
            float g = -2300f * dt * dt;
            for (int i = 0; i < N; i++)
            {
                if (przyp[i]) continue;
                Vector2 v = (p[i] - pp[i]) * tlum;
                pp[i] = p[i];
                p[i] += v;
                p[i].y += g;
            }
            // 18 relaxation passes, so a long chain holds its length closely.
            for (int it = 0; it < 18; it++)
            {
                for (int i = 0; i < N - 1; i++)
                {
                    // The broken segment gets no constraint, so its two ends fall apart freely.
                    if (i == cut) continue;            // tu kabel jest przerwany
                    Vector2 d = p[i + 1] - p[i];
                    float len = d.magnitude;
                    // Nearly coincident nodes are skipped to avoid dividing by zero.
                    if (len < 1e-4f) continue;
                    // c is the whole length error along d: positive when stretched, which pulls
                    // the nodes together.
                    Vector2 c = d * ((len - seg) / len);
                    bool a = przyp[i], b = przyp[i + 1];
                    if (a && b) continue;
                    // A pinned node never moves, so its free neighbour takes the whole correction;
                    // two free nodes share it half and half.
                    if (a) p[i + 1] -= c;
                    else if (b) p[i] += c;
                    else { p[i] += c * 0.5f; p[i + 1] -= c * 0.5f; }
                }
            }
        }

        /// <summary>
        /// Cumulative arc length from the left end; across a break it includes the straight gap
        /// between the torn ends.
        /// </summary>
        private void Dlugosci()
        {
            dl[0] = 0f;
            for (int i = 1; i < N; i++) dl[i] = dl[i - 1] + (p[i] - p[i - 1]).magnitude;
        }

        /// <summary>Wysokość punktu kabla na pionowej prostej x.</summary>
        private float WysokoscKabla(float x)
        {
            // Uses the first segment whose x range contains x and interpolates its height
            // linearly.
            for (int i = 0; i < 45; i++)
                if (p[i].x <= x && p[i + 1].x >= x)
                {
                    float u = (x - p[i].x) / Mathf.Max(1e-3f, p[i + 1].x - p[i].x);
                    return Mathf.Lerp(p[i].y, p[i + 1].y, u);
                }
            return YDol;
        }

        /// <summary>
        /// Converts an arc length s into a point on the cable and the angle of the segment there,
        /// in degrees.
        /// </summary>
        private void Na(float s, out Vector2 poz, out float kat)
        {
            int i = 0;
            while (i < N - 2 && dl[i + 1] < s) i++;
            float u = Mathf.Clamp01((s - dl[i]) / Mathf.Max(1e-3f, dl[i + 1] - dl[i]));
            poz = Vector2.Lerp(p[i], p[i + 1], u);
            Vector2 d = p[i + 1] - p[i];
            kat = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
        }

        // ------------------------------------------------------------
        //  pęknięcie kabla i ściąganie końców przy naprawie
        // ------------------------------------------------------------

        private void Pekniecie()
        {
            peklo = true;
            // Breaks the cable under the bear's mouth; if the bear texture is missing, Mis returns
            // early and misPoz keeps its start value from Pokaz.
            float x = misPoz.x;
            cut = -1;
            for (int i = 0; i < 45; i++)
                if (p[i].x <= x && p[i + 1].x > x) { cut = i; break; }
            // Falls back to a segment in the middle if no segment spans x.
            if (cut < 0) cut = 23;

            cel = (p[cut] + p[cut + 1]) * 0.5f;

            // końce odskakują na boki i w górę
            pp[cut]     = p[cut]     - new Vector2(-300f, 180f) * Krok;
            pp[cut + 1] = p[cut + 1] - new Vector2( 300f, 180f) * Krok;

            // The main burst: 30 amber sparks.
            Wybuch(cel, 30, 320f, 980f, 0.35f, 0.85f, false);
            // The flash and the shake start now, and the action text appears 0.12 s after the
            // title pops.
            tBlysk = t; blyskLimonka = false;
            tWstrzas = t;
            tTyt.text = "NIEDŹWIEDŹ PRZEGRYZŁ KABEL";
            popTyt = t; popAkcja = t + 0.12f;

            // sygnały za miejscem pęknięcia gasną
            float doPek = dl[cut];
            for (int i = 0; i < pulsS.Length; i++)
                if (pulsS[i] > doPek) pulsJest[i] = false;

            // The ends start their own spark bursts 0.45 s after the break.
            nastIskry = t + 0.45f;
            Debug.Log("[pelna] plansza: kabel przegryziony po " + tR.ToString("0.0") + " s planszy");
        }

        private void Sciaganie()
        {
            // On the first call the ends are pinned, so Fizyka leaves them where the tween puts
            // them.
            if (!naprawaStart)
            {
                naprawaStart = true;
                start[0] = p[cut]; start[1] = p[cut + 1];
                przyp[cut] = przyp[cut + 1] = true;
            }
            float u = Mathf.Clamp01((t - tNapr) / KoniecSciagania);
            // Ease-in-out cubic: u = 0.25 gives e = 0.0625 and u = 0.75 gives e = 0.9375.
            float e = u < 0.5f ? 4f * u * u * u : 1f - Mathf.Pow(-2f * u + 2f, 3f) / 2f;
            // The ends land seg apart, centred on cel, so the rejoined segment is at rest length
            // and is not jolted when unpinned.
            Vector2 d = new Vector2(seg * 0.5f, 0f);
            p[cut]     = Vector2.Lerp(start[0], cel - d, e);
            // Setting pp equal to p clears the ends' velocity, so no motion is left over from the
            // tween.
            pp[cut]    = p[cut];
            p[cut + 1] = Vector2.Lerp(start[1], cel + d, e);
            pp[cut + 1] = p[cut + 1];

            if (u >= 1f)
            {
                przyp[cut] = przyp[cut + 1] = false;
                // s is read before cut is reset, while dl[cut] still marks the break.
                float s = dl[cut];
                cut = -1;
                tBlysk = t; blyskLimonka = true;
                Wybuch(cel, 14, 160f, 520f, 0.25f, 0.55f, true);
                // sygnał rusza od miejsca naprawy
                for (int i = 0; i < pulsS.Length; i++)
                {
                    // The pulses start at the repair point and 170 and 340 units behind it; any
                    // that land below zero stay hidden in Sygnal until they move onto the cable.
                    pulsS[i]  = s - 170f * i;
                    pulsJest[i] = true;
                }
            }
        }

        // ------------------------------------------------------------
        //  niedźwiedź: wpada z prawej, chwyta pyskiem, szarpie, ucieka w lewo
        // ------------------------------------------------------------

        private void Mis()
        {
            // Places the bear each frame from t alone, in three phases: run in, bite, then hop and
            // run out to the left.
            if (mis == null) return;
            float x, y = yPysk, kat = 0f;

            if (t < MisDo)
            {
                // dobiega do kabla, kiwając się w rytm kroków
                float u = Mathf.Clamp01((t - MisOd) / (MisDo - MisOd));
                // Ease-out cubic, so the bear slows down as it reaches the cable.
                float e = 1f - (1f - u) * (1f - u) * (1f - u);
                x = Mathf.Lerp(xPysk0, XGryz, e);
                // |sin| repeats every π, so there is one bob for about every 107 units travelled.
                float krok = (xPysk0 - x) / 34f;
                y += 5f * Mathf.Abs(Mathf.Sin(krok));
                kat = 1.8f * Mathf.Sin(krok);              // głowa kiwa przy kroku
            }
            else if (t < Pek + 0.02f)
            {
                // przegryza: szarpie głową
                float w = Mathf.Max(Garb((t - 0.76f) / 0.12f),
                                    Garb((t - 0.90f) / 0.12f));
                x = XGryz - 9f * w;
                y += 7f * w;
                kat = -4f * w;
            }
            else
            {
                // Po pęknięciu podskakuje, potem ucieka w lewo za kadr.
                float o = t - Pek;
                x = XGryz;
                if (o < 0.30f)
                {
                    float s = o / 0.30f;
                    // A hop up to 34 units during the first 0.3 s after the break.
                    y += 34f * Mathf.Sin(Mathf.PI * s);          // podskok przy puszczeniu
                }
                else
                {
                    float s = Mathf.Clamp01((o - 0.30f) / 0.95f);
                    // The bear then speeds up (s²) over 0.95 s to x = −W/2 − 340, which is −1300
                    // for W = 1920.
                    x = Mathf.Lerp(XGryz, -W * 0.5f - MisSzer - 40f, s * s);
                    float krok = (XGryz - x) / 28f;
                    y += 7f * Mathf.Abs(Mathf.Sin(krok));
                    kat = 2.5f * Mathf.Sin(krok);
                }
            }

            misPoz = new Vector2(x, y);
            var rt = mis.rectTransform;
            rt.anchoredPosition = misPoz;
            rt.localRotation = Quaternion.Euler(0, 0, kat);

            // The bear is hidden before MisOd and once it is almost fully past the left edge.
            bool wKadrze = t >= MisOd && x > -W * 0.5f - MisSzer - 30f;
            if (mis.gameObject.activeSelf != wKadrze) mis.gameObject.SetActive(wKadrze);
        }

        /// <summary>
        /// Half-sine bump: 0 outside (0, 1) and 1 at u = 0.5.
        /// </summary>
        private static float Garb(float u)
        { return u <= 0f || u >= 1f ? 0f : Mathf.Sin(Mathf.PI * u); }

        // ------------------------------------------------------------
        //  żywy punkt: idzie wzdłuż całej liny i gaśnie w miejscu przerwy
        // ------------------------------------------------------------

        private void Sygnal(float dt)
        {
            float koniec = dl[N - 1];
            // A whole cable has no break point, so doPek is the largest float.
            float doPek = cut >= 0 ? dl[cut] : float.MaxValue;

            for (int i = 0; i < pulsS.Length; i++)
            {
                var im = puls[i];
                if (!pulsJest[i])
                {
                    if (im.gameObject.activeSelf) im.gameObject.SetActive(false);
                    continue;
                }
                // Pulses travel 760 units/s along the arc.
                pulsS[i] += 760f * dt;

                // A pulse that reaches the break goes dark with 4 small lime sparks and stays dark
                // until the repair restarts it.
                if (cut >= 0 && pulsS[i] >= doPek)
                {
                    // dotarł do przerwy: gaśnie z iskrą
                    pulsJest[i] = false;
                    Wybuch(p[cut], 4, 120f, 320f, 0.20f, 0.40f, true);
                    im.gameObject.SetActive(false);
                    continue;
                }

                // Past the far end a pulse wraps to the start of the cable.
                if (pulsS[i] > koniec) pulsS[i] -= koniec;
                bool jest = pulsS[i] >= 0f;
                if (im.gameObject.activeSelf != jest) im.gameObject.SetActive(jest);
                if (!jest) continue;

                Vector2 q; float kat;
                Na(pulsS[i], out q, out kat);
                var rt = im.rectTransform;
                rt.anchoredPosition = q;
                rt.localRotation = Quaternion.Euler(0, 0, kat);
                rt.sizeDelta = new Vector2(26f, 14f);
            }
        }

        // ------------------------------------------------------------
        //  iskry
        // ------------------------------------------------------------

        private struct Iskra
        {
            public Image img;
            public Vector2 p, v;
            public float zycie, max;
            public bool limonka;
        }

        private void Wybuch(Vector2 at, int n, float vmin, float vmax,
                            float lmin, float lmax, bool limonka)
        {
            for (int i = 0; i < n; i++)
            {
                // ref edits the struct inside the array; a copy would lose the changes.
                ref var ik = ref iskry[iskraNast];
                iskraNast = (iskraNast + 1) % iskry.Length;
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                // The vertical part is squashed and pushed up before normalising: an angle of 0
                // gives the direction (1, 0.35) normalised, so most sparks fly sideways and up.
                Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a) * 0.8f + 0.35f).normalized;
                ik.p = at;
                ik.v = d * UnityEngine.Random.Range(vmin, vmax);
                // Each spark gets a random lifetime, and max keeps that starting value for the
                // fade.
                ik.max = ik.zycie = UnityEngine.Random.Range(lmin, lmax);
                ik.limonka = limonka;
                ik.img.gameObject.SetActive(true);
            }
        }

        private void Iskry(float dt)
        {
            // Bursts come from a random torn end every 0.25–0.8 s while the cable is broken and
            // the repair tween has not started.
            if (cut >= 0 && (tNapr < 0f || t < tNapr) && t >= nastIskry)
            {
                nastIskry = t + UnityEngine.Random.Range(0.25f, 0.8f);
                // The integer form of Random.Range excludes the upper bound, so each burst has 4
                // to 7 sparks.
                Wybuch(UnityEngine.Random.value < 0.5f ? p[cut] : p[cut + 1],
                       UnityEngine.Random.Range(4, 8), 110f, 420f, 0.22f, 0.5f, false);
            }
            for (int i = 0; i < iskry.Length; i++)
            {
                ref var ik = ref iskry[i];
                if (ik.zycie <= 0f) continue;
                ik.zycie -= dt;
                if (ik.zycie <= 0f) { ik.img.gameObject.SetActive(false); continue; }
                // Sparks fall at 1500 units/s², lose 80 % of their speed per second, and move
                // along their velocity.
                ik.v.y -= 1500f * dt;
                ik.v *= 1f - 0.8f * dt;
                ik.p += ik.v * dt;
                // s falls from 1 to 0 over the spark's life: amber sparks go from near white
                // through yellow to orange, and alpha s^0.6 fades them late.
                float s = ik.zycie / ik.max;
                Color c = ik.limonka
                    ? Limonka
                    : s > 0.6f
                        ? Color.Lerp(new Color(1f, 0.85f, 0.35f), new Color(1f, 1f, 0.92f), (s - 0.6f) / 0.4f)
                        : Color.Lerp(new Color(1f, 0.45f, 0.08f), new Color(1f, 0.85f, 0.35f), s / 0.6f);
                c.a = Mathf.Pow(s, 0.6f);
                ik.img.color = c;
                var rt = ik.img.rectTransform;
                rt.anchoredPosition = ik.p;
                // The streak grows with speed, clamped to a length of 4–22 units, and points along
                // the velocity.
                rt.sizeDelta = new Vector2(Mathf.Clamp(ik.v.magnitude * 0.028f, 4f, 22f), 3f);
                rt.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(ik.v.y, ik.v.x) * Mathf.Rad2Deg);
            }
        }

        // ------------------------------------------------------------
        //  rysowanie
        // ------------------------------------------------------------

        private void Rysuj()
        {
            for (int i = 0; i < 45; i++)
            {
                var im = odc[i];
                bool jest = i != cut;
                if (im.gameObject.activeSelf != jest) im.gameObject.SetActive(jest);
                // The 1.5 units of extra length hide seams between neighbouring segments at an
                // angle.
                if (jest) Odcinek(im.rectTransform, p[i], p[i + 1], Grubosc, 1.5f);
            }
            bool klapy = cut >= 0;
            if (koncL.gameObject.activeSelf != klapy)
            { koncL.gameObject.SetActive(klapy); koncP.gameObject.SetActive(klapy); }
            if (klapy)
            {
                // Each copper stub continues its end's own segment outward by 9 units past the
                // tear.
                Vector2 d1 = (p[cut] - p[Mathf.Max(0, cut - 1)]).normalized;
                Vector2 d2 = (p[cut + 1] - p[Mathf.Min(N - 1, cut + 2)]).normalized;
                Odcinek(koncL.rectTransform, p[cut], p[cut] + d1 * 9f, 5f, 0f);
                Odcinek(koncP.rectTransform, p[cut + 1], p[cut + 1] + d2 * 9f, 5f, 0f);
            }

            // The flash lasts 0.32 s; with no flash set, u1 = 2 keeps it hidden.
            float u1 = tBlysk >= 0f ? (t - tBlysk) / 0.32f : 2f;
            bool blyska = u1 < 1f;
            if (blysk.gameObject.activeSelf != blyska) blysk.gameObject.SetActive(blyska);
            if (blyska)
            {
                Color c = blyskLimonka ? Limonka : new Color(1f, 0.93f, 0.60f);
                // The flash grows from 50 to 320 units with an ease-out while its alpha falls
                // quadratically from 0.95.
                float e = 1f - (1f - u1) * (1f - u1);
                c.a = 0.95f * (1f - u1) * (1f - u1);
                blysk.color = c;
                float sz = Mathf.Lerp(50f, 320f, e);
                blysk.rectTransform.anchoredPosition = cel;
                blysk.rectTransform.sizeDelta = new Vector2(sz, sz);
            }

            // teksty
            float ja = Mathf.Clamp01((tR - 0.15f) / 0.25f);  // pojawiają się z krótkim opóźnieniem
            // The title pulses at 1.1 Hz until the break, then stays fully opaque.
            float puls = 0.5f + 0.5f * Mathf.Sin(tR * Mathf.PI * 2f * 1.1f);
            var kt = Bursztyn;
            kt.a = ja * (peklo ? 1f : 0.62f + 0.38f * puls);
            tTyt.color = kt;

            float u2 = popTyt >= 0f ? Mathf.Clamp01((t - popTyt) / 0.24f) : 1f;
            // Wskok overshoots, so the title shrinks from 1.3 to just under 1 before settling at
            // 1; at u2 = 0.5 the scale is about 0.974.
            tTyt.rectTransform.localScale = Vector3.one * (1f + 0.30f * (1f - Wskok(u2)));

            bool akcja = popAkcja >= 0f && t >= popAkcja;
            if (tAkcja.gameObject.activeSelf != akcja) tAkcja.gameObject.SetActive(akcja);
            if (akcja)
            {
                float u3 = Mathf.Clamp01((t - popAkcja) / 0.26f);
                // After popping in, the action text keeps a slight breathing scale at 1.3 Hz.
                float p2 = 0.5f + 0.5f * Mathf.Sin((t - popAkcja) * Mathf.PI * 2f * 1.3f);
                tAkcja.rectTransform.localScale = Vector3.one * ((1f + 0.35f * (1f - Wskok(u3)))
                                                               * (1f + 0.06f * p2 * u3));
                var k2 = Limonka;
                k2.a = Mathf.Clamp01(u3 * 2f);
                tAkcja.color = k2;
            }

            tCzesc.color = new Color(1f, 1f, 1f, 0.92f * ja);
            tUwaga.color = new Color(1f, 1f, 1f, 0.60f * ja);

            bool czJest = tCzesc.text.Length > 0, uwJest = tUwaga.text.Length > 0;
            if (tCzesc.gameObject.activeSelf != czJest) tCzesc.gameObject.SetActive(czJest);
            if (tUwaga.gameObject.activeSelf != uwJest) tUwaga.gameObject.SetActive(uwJest);

            // The shake lasts 0.32 s, with a random offset each frame of up to 8 units that decays
            // linearly.
            float wstrz = tWstrzas >= 0f ? 1f - (t - tWstrzas) / 0.32f : 0f;
            tresc.anchoredPosition = wstrz > 0f
                ? new Vector2(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f)) * (8f * wstrz)
                : Vector2.zero;
        }

        /// <summary>
        /// Stretches a rectangle from a to b: centred on the midpoint, as long as the distance plus
        /// zapas, gr thick, and turned to the angle of b − a.
        /// </summary>
        private static void Odcinek(RectTransform rt, Vector2 a, Vector2 b, float gr, float zapas)
        {
            Vector2 d = b - a;
            rt.anchoredPosition = (a + b) * 0.5f;
            rt.sizeDelta = new Vector2(d.magnitude + zapas, gr);
            rt.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
        }

        /// <summary>
        /// Ease-out-back curve, 0 at x = 0 and 1 at x = 1, with an overshoot above 1 in between.
        /// </summary>
        private static float Wskok(float x)
        { const float c1 = 1.70158f, c3 = c1 + 1f; float d = x - 1f;
          return 1f + c3 * d * d * d + c1 * d * d; }

        // ------------------------------------------------------------
        //  budowa
        // ------------------------------------------------------------

        private void Buduj()
        {
            // Children are created in drawing order, since later UI siblings draw on top: cable,
            // copper ends, pulses, bear, sparks, flash, then the four text lines.
            tresc = new GameObject("Tresc", typeof(RectTransform)).GetComponent<RectTransform>();
            tresc.SetParent(root, false);
            tresc.anchorMin = tresc.anchorMax = new Vector2(0.5f, 0.5f);
            tresc.sizeDelta = Vector2.zero;

            odc = new Image[45];
            for (int i = 0; i < odc.Length; i++) odc[i] = Prost("Kabel" + i, KolorKabla);
            koncL = Prost("KoniecL", Miedz);
            koncP = Prost("KoniecP", Miedz);

            puls = new Image[pulsS.Length];
            for (int i = 0; i < puls.Length; i++) puls[i] = Prost("Sygnal" + i, Limonka);

            // Without the texture mis stays null and Mis skips the bear entirely.
            var tex = Tekstura("Mis");
            if (tex != null)
            {
                mis = Obraz("Mis", tex, new Vector2(MisSzer, MisWys));
                mis.rectTransform.pivot = Pysk;
                mis.color = Bursztyn;
            }

            iskry = new Iskra[40];
            for (int i = 0; i < iskry.Length; i++)
            {
                iskry[i].img = Prost("Iskra" + i, Color.white);
                iskry[i].img.gameObject.SetActive(false);
            }

            blysk  = Obraz("Blysk", Plamka(), new Vector2(80f, 80f));
            // Each line takes a maximum and minimum auto-size and a y below centre: title, action,
            // part text, note.
            tTyt   = Linia("Tytul", 46f, 28f, -140f);
            tAkcja = Linia("Akcja", 68f, 36f, -208f);
            tCzesc = Linia("Czesc", 26f, 16f, -268f);
            tUwaga = Linia("Uwaga", 21f, 14f, -298f);
        }

        /// <summary>
        /// An Image with no sprite draws a solid rectangle in colour c; raycasts are off, so the
        /// scene never catches input.
        /// </summary>
        private Image Prost(string name, Color c)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(tresc, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            var im = go.GetComponent<Image>();
            im.color = c; im.raycastTarget = false;
            return im;
        }

        /// <summary>
        /// Starts inactive; Mis and Rysuj turn it on when needed.
        /// </summary>
        private RawImage Obraz(string name, Texture2D tex, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(RawImage));
            go.transform.SetParent(tresc, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            var im = go.GetComponent<RawImage>();
            im.texture = tex; im.raycastTarget = false;
            go.SetActive(false);
            return im;
        }

        /// <summary>
        /// Starts inactive and fully transparent, with auto-sizing between min and max and no
        /// wrapping; Rysuj sets the alpha and visibility.
        /// </summary>
        private TextMeshProUGUI Linia(string name, float max, float min, float y)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(tresc, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(1100f, max * 1.4f);
            rt.anchoredPosition = new Vector2(0f, y);
            var t = go.GetComponent<TextMeshProUGUI>();
            t.enableAutoSizing = true; t.fontSizeMax = max; t.fontSizeMin = min; t.fontSize = max;
            t.alignment = TextAlignmentOptions.Center;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            t.raycastTarget = false;
            t.color = new Color(1f, 1f, 1f, 0f);
            go.SetActive(false);
            return t;
        }

        /// <summary>
        /// Loads the image bytes from a TextAsset in Resources and decodes them with LoadImage,
        /// which resizes the 2 × 2 placeholder; returns null, with a warning or after destroying
        /// the texture, when the asset is missing or cannot be decoded.
        /// </summary>
        private static Texture2D Tekstura(string nazwa)
        {
            var ta = Resources.Load<TextAsset>("PelnaTrasa/" + nazwa);
            if (ta == null) { Debug.LogWarning("[pelna] brak grafiki PelnaTrasa/" + nazwa); return null; }
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = nazwa };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            if (!tex.LoadImage(ta.bytes)) { Destroy(tex); return null; }
            return tex;
        }

        /// <summary>
        /// Builds a 64 × 64 white dot whose alpha eases from 255 at the centre to 0 at the edge
        /// using a smoothstep on 1 − distance; Apply with true drops the CPU copy of the pixels.
        /// </summary>
        private static Texture2D Plamka()
        {
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "Plamka" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float dx = (x + 0.5f) / 64f * 2f - 1f, dy = (y + 0.5f) / 64f * 2f - 1f;
                    float r = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    byte a = (byte)Mathf.RoundToInt(255f * (r * r) * (3f - 2f * r));
                    px[y * 64 + x] = new Color32(255, 255, 255, a);
                }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return tex;
        }
    }
}
