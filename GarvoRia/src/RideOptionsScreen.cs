/*
 * Runs the pre-ride options screen as a single persistent instance. Open creates it on first use,
 * then ShowNow loads the remembered choices for the current route, asks the bridge for account
 * workouts and ghost lists, works out the default start point, requests route segments and
 * rebuilds the canvas. Workout, start and default choices change st, stMode and stM and then call
 * Refresh. Go clamps and remembers the state, adapts it to the connected panel and hands it to the
 * menu. Cancel and TreningUtworz leave without starting, and Hide drops the workout subscription
 * and the cached frames.
 */
using System.Collections.Generic;
using System;
using System.Globalization;
using GarvoRia.Core;
using GarvoRia.Events;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// Ekran opcji przed jazdą: zakładki opcji trasy, dół START / WRACAM.
    public partial class RideOptionsScreen : MonoBehaviour
    {
        public const int Sort = 47;
        const string NPanel = "Wymaga nowego panelu GarvoRia (zaktualizuj aplikację).";
        const string Remembered = "Wybór zapamiętamy na następną jazdę.";
        const string RememberedPion = "Zapamiętamy na następną jazdę.";
        const string CdaMail = "kontakt@pomoc-cda.example";

        /// <summary>
        /// Tab indices read by DebugTab: TabRower opens "cda", TabInni opens "segs", and any other
        /// value opens "erg" during a workout or FTP test and "diff" otherwise.
        /// </summary>
        internal const int TabTrener = 0;

        const int GhostRowsMax = 6;

        internal const int TabInni = 1;
        internal const int TabRower = 2;

        const float KomW = 1776f, KomH = 974f;
        const float KomTop = 92f;
        const float KomPodW = 1252f, KomPodH = 440f;
        const float KomHudX = 195f, KomHudY = 70f;
        const float KomHudW = 910f, KomHudH = 512f;
        const float KomWarW = 456f, KomWarMaxH = 622f;
        const float KomDockY = 776f, KomDockH = 128f;
        const float KomGoW = 300f, KomDockGap = 10f;
        const float KomScena = 744f;
        const float KomFotoCx = 650f;

        MainMenuController menu;
        Canvas canvas;
        int builtW, builtH;
        Rect builtSafe;
        Uklad uk;
        float bw, bh;
        float nextTick;
        GarvoRia.Core.RideOptsState st;
        float varH;
        Vector2 cvSize;
        Vector4 insets;

        // ---- panel pionowy (główny layout) ------------------------------

        const float PionTop = 80f;

        const float PionStopka = 164f;
        const float KafelCut = 26f;

        /// <summary>
        /// True while the sheet is open. Cancel closes only the sheet in that case, and the debug
        /// setters allow it only in the Uklad.Pion layout.
        /// </summary>
        bool arkusz;

        // elementy panelu pionowego
        RectTransform pionContent;
        RectTransform kartaTrasy, podpowiedz, arkuszRoot;
        RawImage kartaFoto; TMP_Text kartaNazwa, kartaFakty, hintT, arkT, arkV;
        static Texture2D cienPoziomTex;

        /// <summary>
        /// ostatniKadr is the last frame KadrOpcji returned, reused only for the same route.
        /// lastOk, lastM and lastAt describe the previous ride's stopping point as reported by
        /// RideStart.TryLast.
        /// </summary>
        Texture ostatniKadr; bool lastOk; float lastM; long lastAt;
        /// <summary>
        /// Chosen start mode and start distance in metres. Go uses them only when the start row is
        /// shown, the panel supports it and stM is at least 1.
        /// </summary>
        GarvoRia.Core.RideStartMode stMode; float stM;
        /// <summary>
        /// segsVer increases when a segment load starts and again when its response is applied.
        /// segLap and segLapM record whether the route has a lap and where that lap starts.
        /// </summary>
        int segsVer; bool segLap; float segLapM;
        /// <summary>
        /// treningNaWejsciu records whether a workout was already armed when the screen opened, so
        /// leaving disarms only a workout armed here.
        /// </summary>
        bool kilkaOn; bool treningNaWejsciu;
        /// <summary>
        /// The bridge OnWpWorkouts is attached to, kept so the handler is removed from that same
        /// instance even if menu.bridge changes later.
        /// </summary>
        BridgeClient wkBridge;

        RectTransform frame, katArea, podRoot, capBox, warRoot, warContent, scrollContent, chip;
        ScrollRect scroll;

        const float PozKatTop = 78f;
        const float PozKatW = 358f;
        const float PozKatRow = 66f;
        const float PozKatGap = 8f;
        const float PozKatCien = 44f;
        const float PozKatZapas = 28f;

        ScrollRect katScroll;
        RectTransform katContent, katCienGora, katCienDol;
        static Texture2D katCienTex;
        TMP_Text capH, capP, capP2, chipT, btnGoLabel, titleT;
        Button btnGo, btnDefaults;
        StartView sv;
        RectTransform scena, warTlo, notch, capPill;
        RawImage scenaKadr, scenaFoto;
        Texture fotoTex;
        bool pelny;
        static Texture2D cienTex;
        GameObject tloBg, tloDim;
        float dataLabelSize;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when it still points at the destroyed
        /// instance.
        /// </summary>
        public static RideOptionsScreen Current { get; private set; }
        /// <summary>
        /// Counts as open only while the canvas exists and is active, not merely while the instance
        /// exists.
        /// </summary>
        public static bool AnyOpen => Current != null && Current.canvas != null && Current.canvas.gameObject.activeSelf;
        public static bool Bypass => LoginGate.TestMode || BridgeClient.FilmMode
            || SmokeRunner.Automating || Application.isBatchMode;
        internal static GarvoRia.Core.RideOptsCfg DebugCfg;   // mutacja flag do testów, null = konfiguracja
        internal static System.Collections.Generic.List<WorkoutDef> DebugTreningi;
        void Awake() => Current = this;
        void OnDestroy() { if (Current == this) Current = null; }

        /// <summary>
        /// Scales a layout value by the current factor u.
        /// </summary>
        float S(float x) => x * u;

        // ---- flow -------------------------------------------------------

        public static void Open(MainMenuController m)
        {
            // AddComponent runs Awake at once, which sets Current, so the lines after this block
            // always see a non-null instance.
            if (Current == null)
            {
                var go = new GameObject("RideOptionsScreen");
                DontDestroyOnLoad(go);
                go.AddComponent<RideOptionsScreen>();
            }
            Current.menu = m;
            Current.ShowNow();
        }

        public static void CloseIfOpen() { if (AnyOpen) Current.Hide(); }

        /// WRACAM: powrót do menu głównego.
        public void Cancel()
        {
            // With the sheet open, back closes only the sheet and leaves the screen up.
            if (arkusz) { ArkuszZamknij(); Debug.Log("[opcje] arkusz: WSTECZ"); return; }
            // Trening uzbrojony dopiero na tym ekranie nie przetrwa powrotu do menu.
            if (!treningNaWejsciu && WorkoutRun.Active && !Ftp) WorkoutRun.Disarm();
            Hide();
            Debug.Log("[opcje] ekran opcji: WSTECZ");
            if (menu != null) menu.RideOptionsCancel();
        }

        void ShowNow()
        {
            // Remembered choices are keyed by route ID.
            st = RideOptions.LoadRemembered(RouteId());
            KadryOpcji.Przygotuj(this, RouteId());
            kilkaOn = st.NaKilkuTrasach;
            kilkaLista.Clear();
            // The first entry of Trasy is not copied; only the routes after it go into kilkaLista.
            if (st.Trasy != null) for (int i = 1; i < st.Trasy.Length; i++) kilkaLista.Add(st.Trasy[i]);
            kilkaCzeka.Clear();
            treningNaWejsciu = WorkoutRun.Active;
            TreningiOdswiez();

            // Reopens the tab used last time.
            kat = lastKat;
            arkusz = false;
            var c = Cfg;
            // The ghost list is requested only when the configuration enables both bots and
            // ghosts.
            if (c.ro_bots_on != 0 && c.ro_ghost_on != 0) RideGhosts.RequestList(Bridge, RouteId());
            InitStart();
            LoadSegs();

            // The canvas is destroyed and built again on every show instead of being reused.
            if (canvas != null) { Destroy(canvas.gameObject); canvas = null; }
            Build();
            canvas.gameObject.SetActive(true);
            Refresh();
            Debug.Log($"[opcje] ekran opcji jazdy ({Mode()}, trasa {RouteName()}, układ {uk}): {st}"
                + (StartShown ? " · start " + StartLabel() : ""));
        }

        void Hide()
        {
            if (canvas != null) canvas.gameObject.SetActive(false);
            if (wkBridge != null) { wkBridge.OnWpWorkouts -= OnWpWorkouts; wkBridge = null; }
            KadryOpcji.Zwolnij();
            ostatniKadr = null;
        }

        /// Treningi konta: jednorazowe zapytanie przy otwarciu, odpowiedź odświeża listę i ekran.
        void TreningiOdswiez()
        {
            // Asks once per opening. The earlier subscription is removed first, so repeated
            // openings never attach the handler twice.
            var b = Bridge;
            if (b == null) return;
            if (wkBridge != null) wkBridge.OnWpWorkouts -= OnWpWorkouts;
            wkBridge = b;
            b.OnWpWorkouts += OnWpWorkouts;
            b.SendWpWorkouts();
        }

        void OnWpWorkouts(BridgeMsg m)
        {
            // An empty payload leaves the list unchanged and skips the refresh.
            if (string.IsNullOrEmpty(m.wkJson)) return;
            WorkoutLog.ApplyServer(m.wkJson, wkBridge);
            Refresh();
        }

        /// Wybór treningu z zakładki.
        void TreningWybierz(WorkoutDef def)
        {
            // A running FTP test blocks workout changes.
            if (def == null || Ftp) return;
            WorkoutRun.Arm(def);
            Debug.Log($"[opcje] TRENING: {def.name} ({Mathf.RoundToInt(WorkoutRun.TotalSec / 60f)} min)");
            kat = "trening"; Refresh();
        }

        /// Jawny brak treningu ze strony ekranu.
        void TreningBez()
        {
            if (Ftp) return;
            if (WorkoutRun.Active) { WorkoutRun.Disarm(); Debug.Log("[opcje] TRENING: bez treningu"); }
            kat = "trening"; Refresh();
        }

        /// Zakładka TRENING: wejście do kreatora nowego treningu.
        void TreningUtworz()
        {
            Debug.Log("[opcje] TRENING: utwórz nowy (kreator TRENINGI)");
            // Same rule as Cancel: only a workout armed on this screen is disarmed before leaving.
            if (!treningNaWejsciu && WorkoutRun.Active && !Ftp) WorkoutRun.Disarm();
            Hide();
            // The menu is told to cancel the options flow first and is then sent to the workout
            // creator.
            if (menu == null) return;
            menu.RideOptionsCancel();
            menu.UiWorkoutCreateNew();
        }

        static string TreningMin(WorkoutDef d) => $"{Mathf.RoundToInt(WorkoutMath.TotalSec(d) / 60f)} min";

        void Go()
        {
            var c = Cfg;
            // The plan is stored before clamping, so the remembered state also holds the
            // multi-route plan.
            st.Trasy = KilkaPlan();
            var eff = RideOpts.Clamp(st, c);
            RideOptions.Remember(eff, RouteId());
            // A track is requested only when the clamped state resolves to Golden bots.
            if (eff.EffectiveBots == GarvoRia.Core.RideBots.Golden) RideGhosts.RequestTrack(Bridge, eff.GhostRide, null);
            // An old panel gets the state with panel-only options removed, while the full clamped
            // state is still remembered.
            var res = PanelOk ? eff : RideOpts.WithoutPanelOpts(eff);
            // Test FTP = darmowy erg, fizycznie wymuszony; start na zwykłej jeździe.
            if (Ftp) res.Erg = true;
            // Example: stM of 0.4 m fails the 1 m test, so the ride starts at 0 in Normal mode.
            bool ruszStart = StartShown && StartOk && stM >= 1f;
            res.StartM = ruszStart ? stM : 0;
            res.StartMode = ruszStart ? stMode : GarvoRia.Core.RideStartMode.Normal;
            // Clears the plan only in the result; the remembered state keeps it.
            if (!KatVisible("kilka") || !KilkaOk) res.Trasy = null; // brak zakładki/brak panelu → pętla nie ruszy
            Hide();
            if (menu != null) menu.RideOptionsGo(res);
        }

        void Defaults()
        {
            // Resets route options and start choice but leaves any armed workout as it is.
            st = RideOptions.Defaults();
            kilkaOn = false; kilkaLista.Clear(); kilkaCzeka.Clear();
            InitStart();
            Refresh();
        }

        // ---- stany ------------------------------------------------------

        bool Workout => WorkoutRun.Active && !FtpTestRun.Active;
        bool Ftp => FtpTestRun.Active;

        BridgeClient Bridge => menu != null ? menu.bridge : null;

        internal void DebugSet(GarvoRia.Core.RideOptsState s) { st = s; Refresh(); }
        internal void DebugTab(int t) { kat = t == TabRower ? "cda" : t == TabInni ? "segs" : (Workout || Ftp) ? "erg" : "diff"; Refresh(); }
        public void DebugKat(string id) { kat = id; arkusz = uk == Uklad.Pion; Refresh(); }
        internal void DebugStart(GarvoRia.Core.RideStartMode m, float km, float lastKm = -1f)
        { if (lastKm >= 0f) { lastOk = true; lastM = lastKm * 1000f; lastAt = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 86400L; }
          // Example: Continue with a known last ride uses lastM; otherwise km 2.5 gives stM 2500.
          stMode = m; stM = (m == GarvoRia.Core.RideStartMode.Continue) && lastOk ? lastM : km * 1000f;
          if (m == GarvoRia.Core.RideStartMode.Segment && segs.Count > 0)
          { var l = segs[segs.Count - 1]; stSeg = l.id; stM = Mathf.Max(0f, l.start_m - 100f); }
          kat = "start"; arkusz = uk == Uklad.Pion; Refresh(); }
        internal void DebugArkusz(bool on) { arkusz = on && uk == Uklad.Pion; Refresh(); }
        /// <summary>
        /// A test config, when set, replaces the real configuration for every check on this screen.
        /// </summary>
        static GarvoRia.Core.RideOptsCfg Cfg => DebugCfg ?? RideOptions.Cfg;
        static System.Collections.Generic.List<WorkoutDef> Treningi()
            => DebugTreningi ?? WorkoutLog.All();
        internal void DebugKilka(params string[] kolejne)
        {
            kilkaOn = true; kilkaLista.Clear();
            if (kolejne != null) kilkaLista.AddRange(kolejne);
            kat = "kilka"; arkusz = uk == Uklad.Pion; Refresh();
        }

        /// <summary>
        /// A DebugPanel of 0 or more forces the answer (1 means supported, anything else not). A
        /// negative value defers to the bridge flags.
        /// </summary>
        bool KilkaOk => DebugPanel >= 0 ? DebugPanel == 1 : Bridge != null && Bridge.PanelKilka;
        bool PanelOk => DebugPanel >= 0 ? DebugPanel == 1 : Bridge != null && Bridge.PanelRideOpts;

        /// <summary>
        /// Needs a non-empty panel version of at least 1.0.25. With no bridge the version is empty,
        /// so the result is false before PanelVersion is read.
        /// </summary>
        bool StartOk => DebugPanel >= 0 ? DebugPanel == 1
            : !string.IsNullOrEmpty(Bridge != null ? Bridge.PanelVersion : "")
              && !EventMath.VersionLess(Bridge.PanelVersion, "1.0.25");

        /// <summary>
        /// Hidden when the config disables it, when the route is 1 km or shorter, or while a full
        /// route is pending.
        /// </summary>
        bool StartShown => Cfg.ro_start_on != 0 && LenM() > 1000f && !KilkaTrasJazda.CzekaPelna;

        /// <summary>
        /// True for a CPS trainer whose control field is empty or "brak".
        /// </summary>
        bool Cps => Bridge != null && Bridge.TrainerKind == "CPS"
            && (string.IsNullOrEmpty(Bridge.TrainerCtrl) || Bridge.TrainerCtrl == "brak");
        bool ErgNo => Bridge != null && Bridge.TrainerErg == "no";

        bool SegCdaOk => !PanelOk || st.StandardCda;

        /// <summary>
        /// An FTP test always uses erg. A workout uses it only when chosen and the trainer does not
        /// report "no".
        /// </summary>
        bool ErgOn => Ftp || (Workout && st.Erg && !ErgNo);

        string Mode() => Ftp ? "TEST FTP" : Workout ? "TRENING: " + (WorkoutRun.Name ?? "").ToUpperInvariant()
                                          : "WOLNA JAZDA";

        string ModeChip()
        {
            if (Ftp) return "TEST FTP";
            if (Workout)
            {
                string nazwa = (WorkoutRun.Name ?? "").Trim();
                int min = Mathf.RoundToInt(WorkoutRun.TotalSec / 60f);
                string czas = min > 0 ? "  ·  " + min + " MIN" : "";
                // Only the Poziom layout shows the workout name. Example: 2699 s rounds to 45,
                // giving "TRENING  ·  45 MIN" in other layouts.
                if (uk != Uklad.Poziom) return "TRENING" + czas;
                return "TRENING" + (nazwa.Length > 0 ? "  ·  " + nazwa.ToUpperInvariant() : "") + czas;
            }
            if (KilkaTrasJazda.CzekaPelna) return "PEŁNA TRASA";
            return "WOLNA JAZDA";
        }

        string RouteName()
        {
            var rm = menu != null ? menu.routeManager : null;
            // Falls back to "TRASA" when there is no route manager, no names or the selection is
            // out of range.
            if (rm == null || rm.routeNames == null || rm.Selected < 0 || rm.Selected >= rm.routeNames.Length) return "TRASA";
            return rm.routeNames[rm.Selected];
        }

        string RouteId()
        {
            // The catalog entry's route ID comes first, then the bridge's, then an empty string.
            var e = Entry();
            if (e != null && !string.IsNullOrEmpty(e.routeId)) return e.routeId;
            return Bridge != null ? Bridge.routeId : "";
        }

        static string BotWord(int n)
        {
            if (n == 1) return "bot";
            // Polish plural: 2–4 take "boty" unless the number ends in 12–14. So 22 gives "boty",
            // while 12, 5 and 0 give "botów".
            int r10 = n % 10, r100 = n % 100;
            return r10 >= 2 && r10 <= 4 && (r100 < 12 || r100 > 14) ? "boty" : "botów";
        }

        /// Pełna trasa złożona z kilku części; null, gdy którejś brak w katalogu.
        RouteEntry PelnaWpis()
        {
            var czesci = KilkaTrasJazda.CzekaPelnaCzesci;
            // A full route needs at least two parts, and any part missing from the catalog makes
            // the whole result null.
            if (czesci == null || czesci.Length < 2) return null;
            var wpisy = new List<RouteEntry>(czesci.Length);
            foreach (var id in czesci)
            {
                var w = KilkaWpis(id);
                if (w == null) return null;
                wpisy.Add(w);
            }
            return RouteEntry.Calosc(wpisy, GarvoRia.Core.PelnaTrasa.Tytul(KilkaTrasJazda.CzekaPelnaCykl), 360);
        }

        RouteEntry Entry()
        {
            var rm = menu != null ? menu.routeManager : null;
            if (rm == null) return null;
            // Uses the catalog on the route manager, else the first one in the scene, including
            // inactive objects. It returns the first entry whose routeIndex matches the selection.
            var katalog = rm.GetComponent<RouteCatalog>();
            if (katalog == null) katalog = FindFirstObjectByType<RouteCatalog>(FindObjectsInactive.Include);
            if (katalog == null || katalog.entries == null) return null;
            foreach (var e in katalog.entries)
                if (e != null && e.routeIndex == rm.Selected) return e;
            return null;
        }

        /// <summary>
        /// Formats with the invariant culture and then swaps the point for a comma, so output does
        /// not depend on device locale.
        /// </summary>
        static string Pl1(double v) => v.ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',');
        static string Pl2(double v) => v.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');
        /// <summary>
        /// Negative metres clamp to 0. Example: 12345 m gives "12,3".
        /// </summary>
        static string Km(float m) => Pl1(Mathf.Max(0f, m) / 1000d);

        static bool ZSylwetki => GarvoRia.Core.RideOpts.OwnCda > 0d;

        /// Dwa miejsca po przecinku, trzy tylko gdy potrzebne.
        static string PlCda(double v) => Math.Abs(v * 100d - Math.Round(v * 100d)) > 1e-6
            ? v.ToString("0.000", CultureInfo.InvariantCulture).Replace('.', ',')
            : Pl2(v);

        static string TwojeCda => PlCda(GarvoRia.Core.RideOpts.StdCda);

        /// <summary>
        /// Missing preferences show as 0. Replacing ",0" drops a zero decimal, so 72.0 kg prints as
        /// "72 kg".
        /// </summary>
        static string SylwetkaTxt() => Mathf.RoundToInt(PlayerPrefs.GetFloat("bramevel.heightCm", 0f)) + " cm, "
            + Pl1(PlayerPrefs.GetFloat("bramevel.weightKg", 0f)).Replace(",0", "") + " kg";

        RoadPath Path => menu != null && menu.routeManager != null ? menu.routeManager.CurrentPath : null;

        /// <summary>
        /// Uses the loaded path when it is longer than 1 m, else the catalog length in km times
        /// 1000, else 0.
        /// </summary>
        float LenM()
        {
            var p = Path;
            if (p != null && p.TotalLength > 1f) return p.TotalLength;
            var e = Entry();
            return e != null ? e.km * 1000f : 0f;
        }

        /// <summary>
        /// Lead-in counts only when a usable path is loaded, matching LenM.
        /// </summary>
        float LeadM()
        {
            var p = Path;
            return p != null && p.TotalLength > 1f ? p.LeadIn : 0f;
        }

        void InitStart()
        {
            // With starts disabled in the config, TryLast is skipped and no previous ride is
            // offered.
            lastOk = Cfg.ro_start_on != 0 && RideStart.TryLast(RouteId(), LenM(), LeadM(), out lastM, out lastAt);
            // Continue becomes the default only when a previous ride exists and
            // RideStart.ContinueByDefault accepts its distance.
            bool dalej = lastOk && RideStart.ContinueByDefault(lastM, LeadM());
            stMode = dalej ? GarvoRia.Core.RideStartMode.Continue : GarvoRia.Core.RideStartMode.Normal;
            stM = dalej ? lastM : 0f;
            stSeg = "";
        }

        /// Odcinki trasy; okrążenie nie jest odcinkiem, zapamiętujemy tylko jego start.
        void LoadSegs()
        {
            segs.Clear(); segLap = false; segLapM = 0f;
            // Capturing the route ID lets the callback drop responses that belong to a route
            // loaded earlier.
            segsRoute = RouteId();
            segsVer++;
            var c = SegmentsBootstrap.Client;
            if (c == null || string.IsNullOrEmpty(segsRoute)) return;
            string rid = segsRoute;
            c.Route(rid, false, r =>
            {
                if (r == null || rid != segsRoute || r.segments == null) return; // odpowiedź dla innej trasy
                segs.Clear(); segLap = false; segLapM = 0f;
                foreach (var s in r.segments)
                {
                    // Segments of zero or negative length are dropped. A lap only sets segLap and
                    // segLapM, and the last lap seen wins.
                    if (s != null && s.end_m > s.start_m)
                    {
                        if (SegmentLive.IsLap(s)) { segLap = true; segLapM = s.start_m; }
                        else segs.Add(s);
                    }
                }
                // Sorted by start so NextSeg can return the first match.
                segs.Sort((a, b) => a.start_m.CompareTo(b.start_m));
                segsVer++;
                // A late response updates data silently when the screen is closed.
                if (AnyOpen) Refresh();
            });
        }

        SegDto SegById(string id)
        {
            foreach (var s in segs) if (s.id == id) return s;
            return null;
        }

        static string SegName(SegDto s)
        {
            if (s == null) return "";
            if (!string.IsNullOrEmpty(s.name)) return s.name;
            return s.type == "sprint" ? "Sprint" : "Odcinek";
        }

        SegDto NextSeg(float m)
        {
            // Relies on the sort. Example: for m 1000, a segment starting at 960 qualifies because
            // of the 50 m allowance.
            foreach (var s in segs) if (s.start_m >= m - 50f) return s;
            return null;
        }

        /// Start nie dalej niż 200 m przed metą.
        void PickStart(GarvoRia.Core.RideStartMode m, float meters, string seg = "")
        {
            float len = LenM();
            stMode = m;
            // Example: on a 5000 m route, 4900 clamps to 4800. Routes up to 200 m allow only 0.
            stM = Mathf.Clamp(meters, 0f, Mathf.Max(0f, len - 200f));
            // Below 1 m counts as the start line, and a Custom choice there becomes Normal.
            if (stM < 1f)
            {
                stM = 0f;
                if (m == GarvoRia.Core.RideStartMode.Custom) stMode = GarvoRia.Core.RideStartMode.Normal;
            }
            stSeg = seg;
            Refresh();
        }

        string StartLabel()
        {
            switch (stMode)
            {
                case GarvoRia.Core.RideStartMode.Continue: return "KONTYNUUJ KM " + Km(stM);
                case GarvoRia.Core.RideStartMode.Segment: return "KM " + Km(stM) + " · ODCINEK";
                case GarvoRia.Core.RideStartMode.Custom: return stM >= 1f ? "KM " + Km(stM) : "OD POCZĄTKU";
                default: return "OD POCZĄTKU";
            }
        }

        Texture KadrOpcji(string klucz)
        {
            var id = RouteId();
            // A frame for the key is cached with its route. Without one, the cached frame for the
            // same route is reused, and failing that the route's own frame.
            var f = KadryOpcji.Kadr(id, klucz);
            if (f != null) { ostatniKadr = f; ostatniKadrTrasa = id; return f; }
            if (ostatniKadr != null && ostatniKadrTrasa == id) return ostatniKadr;
            return KadrTrasy(id, Entry());
        }

    }
}
