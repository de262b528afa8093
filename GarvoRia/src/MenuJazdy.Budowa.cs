/*
 * Builds and drives the ride options menu: two pages (bike and route) under a shared top bar, with
 * one JEDŹ action. Availability flags come either from the debug overrides in RideOptionsScreen or
 * from the bridge client. Route length, lead-in and segments then feed the start-point choice, the
 * workout choice and the multi-route plan. Build must run before KrokMenu, because the per-frame
 * step uses the page transforms it creates, and KrokMenu calls Przebuduj when the screen size or
 * menu format changes. Segment and workout data arrive through callbacks that call Odswiez only
 * while AnyOpen holds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GarvoRia.Core;
using GarvoRia.Events;
using TMPro;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Menu opcji jazdy – dwie strony:
    ///   ROWER  → wybór roweru
    ///   TRASA  → tryb jazdy, start, odcinki, treningi, boty, kilka tras
    /// Wspólny przycisk JEDŹ.
    /// </summary>
    public partial class MenuJazdy : MonoBehaviour
    {
        /// <summary>
        /// Null when menu is null; every bridge-dependent flag below then reports the feature as
        /// unavailable.
        /// </summary>
        BridgeClient Bridge => menu != null ? menu.bridge : null;

        /// <summary>
        /// A non-null debug config from RideOptionsScreen takes precedence over the live
        /// RideOptions config.
        /// </summary>
        static RideOptsCfg Cfg => RideOptionsScreen.DebugCfg ?? RideOptions.Cfg;

        static List<WorkoutDef> Treningi() => RideOptionsScreen.DebugTreningi ?? WorkoutLog.All();

        bool KilkaOk
        {
            get
            {
                // DebugPanel of zero or more overrides the bridge: 1 means supported, any other
                // non-negative value means not; negative values fall through to the bridge flag.
                if (RideOptionsScreen.DebugPanel >= 0) return RideOptionsScreen.DebugPanel == 1;
                return Bridge != null && Bridge.PanelKilka;
            }
        }

        bool PanelOk
        {
            get
            {
                // Same debug override as KilkaOk, but the bridge flag checked is PanelRideOpts.
                if (RideOptionsScreen.DebugPanel >= 0) return RideOptionsScreen.DebugPanel == 1;
                return Bridge != null && Bridge.PanelRideOpts;
            }
        }

        /// <summary>Wybór miejsca startu wymaga panelu w wersji co najmniej 1.0.25.</summary>
        bool StartOk
        {
            get
            {
                if (RideOptionsScreen.DebugPanel >= 0) return RideOptionsScreen.DebugPanel == 1;
                // An empty version, whether there is no bridge or none was reported, disables the
                // start choice.
                string wersja = Bridge != null ? Bridge.PanelVersion : "";
                return !string.IsNullOrEmpty(wersja) && !EventMath.VersionLess(wersja, "1.0.25");
            }
        }

        /// <summary>
        /// The start picker appears only outside run mode, without pelnaWyb, with the config switch
        /// on and on routes longer than 1000 m.
        /// </summary>
        bool StartShown => !bieg && pelnaWyb == null && Cfg.ro_start_on != 0 && LenM() > 1000f;

        /// <summary>
        /// Counts as CPS only when the trainer has no controller or its controller is "brak".
        /// </summary>
        bool Cps => Bridge != null && Bridge.TrainerKind == "CPS"
            && (string.IsNullOrEmpty(Bridge.TrainerCtrl) || Bridge.TrainerCtrl == "brak");

        bool ErgNo => Bridge != null && Bridge.TrainerErg == "no";

        /// <summary>
        /// Without panel support the standard-CdA requirement does not apply.
        /// </summary>
        bool SegCdaOk => !PanelOk || st.StandardCda;

        /// <summary>
        /// ERG is on for the FTP test unconditionally; for a workout it needs st.Erg and a trainer
        /// that does not report "no".
        /// </summary>
        bool ErgOn => this.Ftp || (Workout && st.Erg && !ErgNo);

        static bool ZSylwetki => RideOpts.OwnCda > 0d;

        bool Widoczna(string id)
        {
            // In run mode no option row is visible; unknown ids are also hidden.
            if (bieg) return false;
            RideOptsCfg cfg = Cfg;
            switch (id)
            {
                case "start":
                    return StartShown;
                case "segs":
                    return cfg.ro_seg_on != 0;
                case "trening":
                    return !this.Ftp && pelnaWyb == null;
                case "bots":
                    return cfg.ro_bots_on != 0;
                case "solo":
                    return cfg.ro_solo_on != 0;
                case "kilka":
                    // Multi-route is hidden with pelnaWyb, a workout or the FTP test, whatever the
                    // config says.
                    if (pelnaWyb != null || Workout || this.Ftp) return false;
                    return cfg.ro_kilka_on != 0;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The FTP test wins over a workout, and a workout wins over free ride or run.
        /// </summary>
        string ModeChip()
        {
            if (this.Ftp) return "TEST FTP";
            if (Workout)
            {
                // Example: TotalSec 1800 gives "TRENING · 30 MIN"; under 30 s the minutes round to
                // 0 and the suffix is dropped.
                int min = Mathf.RoundToInt(WorkoutRun.TotalSec / 60f);
                return "TRENING" + (min > 0 ? " · " + min + " MIN" : "");
            }
            return bieg ? "WOLNY BIEG" : "WOLNA JAZDA";
        }

        string RouteId()
        {
            // The selected entry's id wins over the bridge's; the result is empty when neither
            // exists.
            if (wpis != null && !string.IsNullOrEmpty(wpis.routeId)) return wpis.routeId;
            return Bridge != null ? Bridge.routeId : "";
        }

        static string Pl1(double v) => MenuNowe.L1(v);

        /// <summary>
        /// Formats in invariant culture, then swaps the point for a comma: 3.14159 gives "3,14".
        /// </summary>
        static string Pl2(double v) => v.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');

        /// <summary>
        /// Negative metres clamp to 0, and the value is passed to Pl1 in km: 2500 m becomes 2.5.
        /// </summary>
        static string Km(float m) => Pl1(Mathf.Max(0f, m) / 1000d);

        /// <summary>CdA z dwoma miejscami po przecinku, a z trzema, gdy dwa nie wystarczą.</summary>
        static string PlCda(double v)
        {
            // If v×100 is not whole within 1e-6, three decimals are kept: 0.325 gives "0,325",
            // while 0.32 gives "0,32".
            if (Math.Abs(v * 100d - Math.Round(v * 100d)) > 1e-6)
                return v.ToString("0.000", CultureInfo.InvariantCulture).Replace('.', ',');
            return Pl2(v);
        }

        /// <summary>
        /// The "0.#" format drops a zero decimal: 2.5 gives "2,5" and 3 gives "3".
        /// </summary>
        static string KrokPct(int level) =>
            RideOpts.GearStepPct(level, Cfg).ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',');

        /// <summary>Ścieżka trasy – tylko gdy wybrana trasa jest już wczytana.</summary>
        RoadPath Path
        {
            get
            {
                RouteManager rm = menu != null ? menu.routeManager : null;
                // Rejects a loaded path that belongs to a different route index, so its length is
                // never applied to this entry.
                if (rm == null || wpis == null || !rm.SelectedLoaded || rm.Selected != wpis.routeIndex) return null;
                return rm.CurrentPath;
            }
        }

        float LenM()
        {
            RoadPath p = Path;
            // Prefers the loaded path's length and falls back to catalogue km: wpis.km 42.3 gives
            // 42300 m. Without an entry it is 0.
            if (p != null && p.TotalLength > 1f) return p.TotalLength;
            return wpis != null ? wpis.km * 1000f : 0f;
        }

        float LeadM()
        {
            RoadPath p = Path;
            if (p != null && p.TotalLength > 1f) return p.LeadIn;
            // segsLead is −1 until a segments response arrives; after that it wins over the
            // catalogue lead-in.
            if (segsLead >= 0) return segsLead;
            return wpis != null ? Mathf.Max(0f, wpis.leadInKm * 1000f) : 0f;
        }

        void InitStart()
        {
            // lastOk needs both the config switch and a saved position that TryLast accepts for
            // this route's length and lead-in.
            lastOk = Cfg.ro_start_on != 0 && RideStart.TryLast(RouteId(), LenM(), LeadM(), out lastM, out lastAt);
            // ContinueByDefault decides whether the saved position is preselected; otherwise the
            // ride starts at 0.
            bool kontynuuj = lastOk && RideStart.ContinueByDefault(lastM, LeadM());
            stMode = kontynuuj ? RideStartMode.Continue : RideStartMode.Start;
            stM = kontynuuj ? lastM : 0f;
            stSeg = "";
        }

        void LoadSegs()
        {
            // Resets state synchronously so the menu never shows the previous route's segments
            // while a request is pending.
            segs.Clear();
            segLap = false;
            segLapM = 0f;
            segsLead = -1;
            segsRoute = RouteId();
            // Bumped here and again when the response arrives, so readers of segsVer notice both
            // the reset and the fill.
            segsVer++;
            if (bieg) return;
            SegmentsClient klient = SegmentsBootstrap.Client;
            if (klient == null || string.IsNullOrEmpty(segsRoute)) return;
            // Captures the id requested now, so the callback can compare it with whatever
            // segsRoute holds when the answer arrives.
            string rid = segsRoute;
            klient.Route(rid, false, r =>
            {
                if (r == null || rid != segsRoute || r.segments == null) return;   // odpowiedź dla innej trasy
                // Rebuilds from scratch, so a repeated response for the same route does not
                // duplicate entries.
                segs.Clear();
                segLap = false;
                segLapM = 0f;
                segsLead = r.lead_in_m;
                foreach (SegDto s in r.segments)
                {
                    // Skips null and zero- or negative-length segments.
                    if (s != null && s.end_m > s.start_m)
                    {
                        // Lap segments are not listed; they only set the lap flag and start, and
                        // with several laps the last one's start wins.
                        if (SegmentLive.IsLap(s))
                        {
                            segLap = true;
                            segLapM = s.start_m;
                        }
                        else
                        {
                            segs.Add(s);
                        }
                    }
                }
                // Sorted by start so NextSeg can return the first match.
                segs.Sort((a, b) => a.start_m.CompareTo(b.start_m));
                segsVer++;
                if (AnyOpen) Odswiez();
            });
        }

        SegDto SegById(string id)
        {
            foreach (SegDto s in segs)
                if (s.id == id) return s;
            return null;
        }

        static string SegName(SegDto s)
        {
            if (s == null) return "";
            if (!string.IsNullOrEmpty(s.name)) return s.name;
            return s.type == "sprint" ? "Sprint" : "Odcinek";
        }

        /// <summary>
        /// Returns the first segment starting no more than 50 m before m: for m = 1000, a segment
        /// at 960 qualifies. Relies on the sort in LoadSegs.
        /// </summary>
        SegDto NextSeg(float m)
        {
            foreach (SegDto s in segs)
                if (s.start_m >= m - 50f) return s;
            return null;
        }

        void PickStart(RideStartMode m, float meters, string seg = "")
        {
            float dl = LenM();
            stMode = m;
            // Keeps at least 200 m of riding: with length 5000 a request for 4900 becomes 4800;
            // routes under 200 m clamp to 0.
            stM = Mathf.Clamp(meters, 0f, Mathf.Max(0f, dl - 200f));
            // Positions under 1 m snap to 0, and a custom pick there becomes a plain start.
            if (stM < 1f)
            {
                stM = 0f;
                if (m == RideStartMode.Custom) stMode = RideStartMode.Start;
            }
            stSeg = seg;
            Odswiez();
        }

        string StartLabel()
        {
            // Without panel support for start choice the label stays at the beginning, whatever
            // stMode holds.
            if (!StartOk) return "OD POCZĄTKU";
            switch (stMode)
            {
                case RideStartMode.Continue:
                    return "KONTYNUUJ KM " + Km(stM);
                case RideStartMode.Segment:
                    return "KM " + Km(stM) + " · ODCINEK";
                case RideStartMode.Custom:
                    return stM >= 1f ? "KM " + Km(stM) : "OD POCZĄTKU";
                default:
                    return "OD POCZĄTKU";
            }
        }

        void TreningiOdswiez()
        {
            BridgeClient b = Bridge;
            if (b == null) return;
            // Detaches from the previous bridge first, so the handler is never attached twice,
            // even when the bridge is the same object.
            if (wkBridge != null) wkBridge.OnWpWorkouts -= OnWpWorkouts;
            wkBridge = b;
            b.OnWpWorkouts += OnWpWorkouts;
            b.SendWpWorkouts();
        }

        void OnWpWorkouts(BridgeMsg m)
        {
            // Empty payloads are ignored; the data is applied together with the bridge the request
            // went to.
            if (string.IsNullOrEmpty(m.wkJson)) return;
            WorkoutLog.ApplyServer(m.wkJson, wkBridge);
            if (AnyOpen) Odswiez();
        }

        void TreningWybierz(WorkoutDef def)
        {
            // During the FTP test the workout cannot change.
            if (def == null || this.Ftp) return;
            WorkoutRun.Arm(def);
            Debug.Log("[menu2] TRENING: " + def.name + " (" + Mathf.RoundToInt(WorkoutRun.TotalSec / 60f) + " min)");
            Odswiez();
        }

        void TreningBez()
        {
            if (this.Ftp) return;
            if (WorkoutRun.Active)
            {
                WorkoutRun.Disarm();
                Debug.Log("[menu2] TRENING: bez treningu");
            }
            Odswiez();
        }

        void TreningUtworz()
        {
            Debug.Log("[menu2] TRENING: stwórz nowy (kreator TRENINGI)");
            // The workout is disarmed only if it was not armed when the menu was entered. Then the
            // menu hides, cancels ride options and opens the workout creator, in that order.
            if (!treningNaWejsciu && WorkoutRun.Active && !this.Ftp) WorkoutRun.Disarm();
            Hide();
            if (menu == null) return;
            menu.RideOptionsCancel();
            menu.UiWorkoutCreateNew();
        }

        RouteEntry WpisTrasy(string id)
        {
            // Case-insensitive match against the menu's entries; the first match wins, and null
            // means unknown.
            foreach (Poz p in poz)
                if (string.Equals(p.e.routeId, id, StringComparison.OrdinalIgnoreCase)) return p.e;
            return null;
        }

        static MapState StanPaczki(RouteEntry e, out long bytes, out float prog)
        {
            // Timing is added only in detailed frame-measure mode; otherwise the call goes
            // straight through.
            if (!PomiarKlatekMenu.Szczegoly) return StanPaczkiBez(e, out bytes, out prog);
            double t0 = PomiarKlatekMenu.Teraz;
            MapState stan = StanPaczkiBez(e, out bytes, out prog);
            PomiarKlatekMenu.MsPaczki += PomiarKlatekMenu.Teraz - t0;
            PomiarKlatekMenu.IlePaczki++;
            return stan;
        }

        static MapState StanPaczkiBez(RouteEntry e, out long bytes, out float prog)
        {
            bytes = 0L;
            prog = 0f;
            MapTilesDownloadUi ui = MapTilesDownloadUi.I;
            // Without the download UI only two states are possible, Ready or Download, and bytes
            // and progress stay 0.
            if (ui != null) return ui.StateOf(e, out bytes, out prog);
            return WorldBundleManager.Available(e.routeId) ? MapState.Ready : MapState.Download;
        }

        /// <summary>
        /// An Update state still counts as downloaded, because an older package exists.
        /// </summary>
        static bool Pobrana(MapState s) => s == MapState.Ready || s == MapState.Update;

        bool PobranaId(string id)
        {
            RouteEntry e = WpisTrasy(id);
            return e != null && Pobrana(StanPaczki(e, out _, out _));
        }

        string[] KilkaPlan()
        {
            // Null means single-route riding: the option is off, hidden, or not supported by the
            // panel.
            if (!kilkaOn || !Widoczna("kilka") || !KilkaOk) return null;
            return KilkaTras.Plan(RouteId(), kilkaLista, PobranaId);
        }

        int KilkaIle()
        {
            // Returns 1 when the feature is off or no plan exists; KilkaPoPobraniu uses this value
            // for its limit of six.
            string[] plan = kilkaOn ? KilkaTras.Plan(RouteId(), kilkaLista, PobranaId) : null;
            return plan != null ? plan.Length : 1;
        }

        float KilkaKm()
        {
            // Unlike KilkaIle this ignores kilkaOn; ids without a catalogue entry add nothing.
            string[] plan = KilkaTras.Plan(RouteId(), kilkaLista, PobranaId);
            if (plan == null) return wpis != null ? wpis.km : 0f;
            float km = 0f;
            foreach (string id in plan)
            {
                RouteEntry e = WpisTrasy(id);
                if (e != null) km += e.km;
            }
            return km;
        }

        void KilkaKlik(string id)
        {
            List<string> lista = new List<string>();
            // Toggle gets the full sequence with the current route, in lowercase, at index 0, so
            // the current route stays first.
            lista.Add(RouteId().ToLowerInvariant());
            lista.AddRange(kilkaLista);
            string[] nowa = KilkaTras.Toggle(lista.ToArray(), RouteId(), id);
            kilkaLista.Clear();
            // A null result leaves the list empty.
            if (nowa != null)
            {
                for (int i = 1; i < nowa.Length; i++)       // [0] = trasa bieżąca
                    kilkaLista.Add(nowa[i]);
            }
            Odswiez();
        }

        void KilkaPobierz(RouteEntry e)
        {
            if (e == null || MapTilesDownloadUi.I == null) return;
            // The lowercase id is queued so KilkaPoPobraniu can append the route once the download
            // ends.
            kilkaCzeka.Add(e.routeId.ToLowerInvariant());
            MapTilesDownloadUi.I.StartDownload(e);
            Debug.Log("[menu2] KILKA TRAS: pobieram " + e.routeId);
            Odswiez();
        }

        /// <summary>Trasy pobrane z listy kilku tras dopisuje jako kolejne (najwyżej 6).</summary>
        void KilkaPoPobraniu()
        {
            if (kilkaCzeka.Count == 0) return;
            // Iterates over a copy because entries are removed inside the loop.
            foreach (string id in new List<string>(kilkaCzeka))
            {
                RouteEntry e = WpisTrasy(id);
                if (e == null)
                {
                    kilkaCzeka.Remove(id);
                    continue;
                }
                MapState stan = StanPaczki(e, out _, out _);
                // A route still downloading stays queued; any other state removes it, so a route
                // that did not download is dropped.
                if (stan == MapState.Downloading) continue;
                kilkaCzeka.Remove(id);
                // Appended only if downloaded, not already listed, the plan holds fewer than six
                // routes and it is not the current route. Appending also switches the feature on.
                if (Pobrana(stan) && !kilkaLista.Contains(id) && KilkaIle() < 6 && id != RouteId().ToLowerInvariant())
                {
                    kilkaOn = true;
                    kilkaLista.Add(id);
                    Debug.Log("[menu2] KILKA TRAS: " + id + " pobrana i dopisana jako kolejna");
                }
            }
        }

        static string Rozmiar(long bytes)
        {
            if (bytes <= 0L) return "";
            // Example: 524288000 bytes is 500 MB; 1610612736 bytes is 1536 MB, which reaches 1000,
            // so it is shown as 1.5 through Pl1 with " GB". Zero bytes give "".
            float mb = bytes / 1048576f;
            if (mb >= 1000f) return Pl1(mb / 1024f) + " GB";
            return Mathf.RoundToInt(mb) + " MB";
        }

        static string BotWord(int n)
        {
            // Word form by count: 1 gives "bot"; endings 2–4 give "boty" except 12–14; the rest
            // give "botów". So 22 gives "boty", while 12 and 5 give "botów".
            if (n == 1) return "bot";
            int j = n % 10;
            int d = n % 100;
            if (j < 2 || j > 4 || (d >= 12 && d <= 14)) return "botów";
            return "boty";
        }

        void UstawSceneTla()
        {
            if (tloRuchome == null) return;
            // The tablet uses scenes prebuilt in Build; in that case the second argument is also
            // false in run mode.
            if (tabSceny)
            {
                tloRuchome.ScenaWprost(strona == 0 ? tabScenaR : tabScenaT, strona == 0 && !bieg);
                return;
            }
            tloRuchome.Scena(strona == 0 ? ScenaRower : ScenaTrasa, strona == 0);
        }

        void Build()
        {
            // Size and format are stored so KrokMenu can detect a change and rebuild.
            builtW = Screen.width;
            builtH = Screen.height;
            fmt = MenuNowe.Format;
            canvas = EventUi.MakeCanvas("MenuJazdyCanvas", Sort, transform);
            Vector2 cv = EventUi.CanvasSize();
            MenuNowe.Tlo(canvas.transform, cv, true, strona == 0 ? ScenaRower : ScenaTrasa);
            Transform tlo = canvas.transform.Find("Tlo");
            tloRuchome = tlo != null ? tlo.GetComponent<MenuNoweTlo>() : null;
            tabSceny = false;
            kolumna = null;
            kolumnaTresc = null;
            // Layout coordinates are in a 1920×1080 design frame with 64 px side margins.
            FW = 1920f;
            FH = 1080f;
            X0 = 64f;
            X1 = 1856f;

            if (Tel)
            {
                BudujTel(cv);                                      // wariant telefonu
                return;
            }

            float dxTab = 0f;
            RectTransform uklad;
            if (fmt == FormatMenu.Tablet)
            {
                float skala = MenuNowe.SkalaFormatu(fmt, cv);
                rama = MenuNowe.RamaFormatu(canvas.transform, cv, Vector4.zero, skala,
                    out float width, out float height);
                // Centres the frame vertically: a height of 1280 gives an offset of floor(200 / 2)
                // = 100; smaller heights give 0.
                uklad = MenuNowe.Pusty(rama, "Uklad", 0f, Mathf.Max(0f, Mathf.Floor((height - FH) * 0.5f)), FW, FH);
                // Extra width beyond the 1920 design width, passed on to the tablet scenes and
                // zones.
                dxTab = width - FW;
                float oyTab = Mathf.Max(0f, Mathf.Floor((height - FH) * 0.5f));
                tabScenaR = BudujTabScene(ScenaRower, 0.82f, dxTab, oyTab);
                tabScenaT = BudujTabScene(ScenaTrasa, 0.87f, dxTab, oyTab);
                tabSceny = true;
                tabW = width; tabH = height; tabOy = oyTab;
                Debug.Log("[menu2] menu jazdy: tablet " + width.ToString("0") + "×" + height.ToString("0")
                    + " ×" + skala.ToString("0.00"));
            }
            else
            {
                rama = MenuNowe.Rama(canvas.transform, cv);
                uklad = rama;
            }

            // ── wspólny pasek górny (obie strony): WSTECZ · tytuł · zakładki · tryb ──
            UiSlantRect back = MenuNowe.Skos(uklad, "Wstecz", 64, 44, 150, 52,
                MenuNowe.Oliwka, 14, true, true, true);
            MenuNowe.Znak(back.transform, "lewo", 26, 18, 16, Color.white, 2.4f);
            MenuNowe.Napis(back.transform, "T", "WSTECZ", 48, 0, 90, 52, 15,
                Color.white, MenuNowe.Gruby, TextAlignmentOptions.MidlineLeft).characterSpacing = 6f;
            MenuNowe.Klik(back, Cancel);

            MenuNowe.Napis(uklad, "Tytul", bieg ? "OPCJE BIEGU" : "OPCJE JAZDY",
                238, 38, 470, 64, 36, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft);
            zakR = MenuNowe.Skos(uklad, "ZakRower", 730, 36, 226, 68, MenuNowe.Lim,
                22, true, true, true);
            zakRT = MenuNowe.Napis(zakR.transform, "T", "ROWER", 22, 0, 182, 68, 21,
                MenuNowe.Granat, MenuNowe.Tytul);
            MenuNowe.Klik(zakR, () => Strona(0));
            zakT = MenuNowe.Skos(uklad, "ZakTrasa", 964, 36, 226, 68, MenuNowe.Panel,
                22, true, true, true);
            zakTT = MenuNowe.Napis(zakT.transform, "T", "TRASA", 22, 0, 182, 68, 21,
                MenuNowe.Jasny, MenuNowe.Tytul);
            MenuNowe.Klik(zakT, () => Strona(1));
            if (bieg)
            {
                zakR.gameObject.SetActive(false);                  // bieg bez roweru – brak obu przełączników
                zakT.gameObject.SetActive(false);
            }
            // Its text is left empty here.
            UiSlantRect chip = MenuNowe.Skos(uklad, "Tryb", 1596, 48, 260, 44,
                MenuNowe.Niebieski, PionOdstep, false, true, true);
            chipT = MenuNowe.Napis(chip.transform, "T", "", 16, 0, 228, 44, 13,
                Color.white, MenuNowe.Tytul);
            chipT.characterSpacing = 3f;

            podsT = MenuNowe.Napis(uklad, "Podsumowanie", "", 360, PodY, 1200, 30, 16,
                MenuNowe.Tekst2, MenuNowe.Tekstowy);

            // Both pages cover the whole design frame.
            stronaR = MenuNowe.Pusty(uklad, "StronaRower", 0f, 0f, 1920f, 1080f);
            stronaT = MenuNowe.Pusty(uklad, "StronaTrasa", 0f, 0f, 1920f, 1080f);
            foreach (RectTransform s in new[] { stronaR, stronaT })
            {
                s.pivot = new Vector2(0.5f, 0.5f);                 // obrót strony wokół środka
                // Moves the centre pivot to the middle of the frame, so the horizontal scaling in
                // ObrotTick narrows the page towards its centre.
                s.anchoredPosition = new Vector2(960f, -540f);
            }
            // In run mode the bike page stays empty; stronaR still exists, so later code can
            // toggle it.
            if (!bieg) BudujRower();
            BudujTrase();
            // Page sway is added only when MenuNowePochyl is switched off.
            if (fmt == FormatMenu.Tablet) { StrefyTabletu(uklad, dxTab); if (!MenuNowePochyl.Wlaczona) KolysanieStron(); }
            // Only the current page is active.
            stronaR.gameObject.SetActive(strona == 0);
            stronaT.gameObject.SetActive(strona == 1);
        }

        void KolysanieStron() => MenuNowePochyl.Zaloz(stronaR, MenuNowePochyl.Rola.Srodek);

        /// <summary>
        /// Wariant TELEFONU: wspólna rama z <see cref="BudujRameTel"/>, strony w niej;
        /// w układzie pionowym JEDŹ poza stroną.
        /// </summary>
        void BudujTel(Vector2 cv)
        {
            RectTransform uklad = BudujRameTel(cv, out float dxTab);
            stronaR = StronaTel(uklad, "StronaRower", dxTab);
            stronaT = StronaTel(uklad, "StronaTrasa", dxTab);

            if (!bieg) BudujRower();
            BudujTrase();
            // In portrait one JEDŹ button serves both pages, so both fields point to the same
            // text.
            if (fmt == FormatMenu.TelPion)
            {
                jedzRT = JedzPion();
                jedzTT = jedzRT;
                // Raises the picker, then the button's parent, so the button ends on top.
                if (wybDol != null)
                {
                    wybDol.SetAsLastSibling();                   // nad elementami strefy
                    jedzRT.transform.parent.SetAsLastSibling();
                }
            }
            KolysanieStron();
            stronaR.gameObject.SetActive(strona == 0);
            stronaT.gameObject.SetActive(strona == 1);
            DopasujKolumne();
        }

        /// <summary>Główny przycisk JEDŹ w prawym dolnym rogu strony.</summary>
        TMP_Text DuzyJedz(RectTransform strona, float y, float h)
        {
            // Fixed at x 1432 with width JedzW; UstawJedz treats that width as the wide variant.
            UiSlantRect j = MenuNowe.Skos(strona, "Jedz", 1432f, y, JedzW, h, MenuNowe.Lim,
                26f, true, true, true);
            MenuNowe.Znak(j.transform, "graj", 110f, (h - 32f) * 0.5f, 32f, MenuNowe.Granat, 2.4f);
            TMP_Text t = MenuNowe.Napis(j.transform, "T", "JEDŹ", 40f, 0, 344f, h,
                46, MenuNowe.Granat, MenuNowe.Tytul, TextAlignmentOptions.Center);
            MenuNowe.Klik(j, Go).jasnosc = 1.08f;
            return t;
        }

        /// <summary>
        /// Napis przycisku JEDŹ: krótkie słowo (do 7 znaków) ze znakiem, grupa [znak][napis]
        /// wyśrodkowana; dłuższe bez znaku, mniejszym krojem, zawijane powyżej 15 znaków.
        /// <c>krojKrotki &gt; 0</c> = jawny rozmiar kroju.
        /// </summary>
        static void UstawJedz(TMP_Text t, string napis, float krojKrotki = 0f)
        {
            if (t == null) return;
            // Example: "JEDŹ" has 4 characters, so it is short and keeps the icon.
            bool krotkie = napis.Length <= 7;
            Transform ja = t.transform.parent.Find("Znak_graj");
            if (ja != null && ja.gameObject.activeSelf != krotkie) ja.gameObject.SetActive(krotkie);

            Vector2 sz = ((RectTransform)t.transform.parent).sizeDelta;
            bool szeroki = Mathf.Abs(sz.x - JedzW) < 0.5f;
            // Narrower buttons scale by height against 108: at a height of 81 the short font
            // becomes 46 × 0.75 = 34.5.
            float skala = szeroki ? 1f : sz.y / 108f;
            float dl = (krotkie ? 46f : 30f) * skala;
            if (krojKrotki > 0f)
                dl = krotkie ? krojKrotki : Mathf.Round(krojKrotki * 0.62f);
            t.fontSizeMax = dl;
            t.fontSize = dl;
            bool zawij = napis.Length > 15;
            t.textWrappingMode = zawij ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            // Lowers the minimum to 60% of the size, with a floor of 8, without ever raising it.
            t.fontSizeMin = Mathf.Min(t.fontSizeMin, Mathf.Max(8f, dl * 0.6f));
            t.text = napis;

            if (!krotkie)
            {
                t.rectTransform.anchoredPosition = new Vector2(szeroki ? 28f : 24f, 0);
                t.rectTransform.sizeDelta = new Vector2(sz.x - (szeroki ? 56f : 48f), sz.y);
                return;
            }

            float rozm = szeroki ? 32f : 30f * skala;                         // rozmiar znaku
            float mar = 14f * skala;                                         // odstęp znak | napis
            if (krojKrotki > 0f)
            {
                rozm = Mathf.Round(krojKrotki * 0.6f);
                mar = Mathf.Round(krojKrotki * 0.3f);
            }
            // Text width is the measured width of the translated label plus 4, capped so the icon
            // and a 60 px margin still fit.
            float Aw = Mathf.Min(sz.x - 60f - rozm, t.GetPreferredValues(Jezyk.T(napis), 2000f, sz.y).x + 4f);
            // Centres the group: width 400, icon 32, gap 14 and text 120 give x = 117, and the
            // text starts at 163.
            float x = (sz.x - rozm - mar - Aw) * 0.5f;
            // The icon is centred vertically: y = −(height − icon size) / 2.
            if (ja != null) ((RectTransform)ja).anchoredPosition = new Vector2(x, -(sz.y - rozm) * 0.5f);
            t.rectTransform.anchoredPosition = new Vector2(x + rozm + mar, 0f);
            t.rectTransform.sizeDelta = new Vector2(Aw, sz.y);
        }

        void Strona(int nr)
        {
            // Ignored when the page is already shown, an animation is running, or the bike page is
            // requested in run mode.
            if (nr == strona || obrotT >= 0f || (bieg && nr == 0)) return;
            obrotNa = nr;
            obrotT = 0f;
        }

        /// <summary>Obrót stron: zwężenie w poziomie, w połowie zamiana strony.</summary>
        void ObrotTick()
        {
            // A negative obrotT means no animation is running.
            if (obrotT < 0f) return;
            float przed = obrotT;
            // Each step is capped at 1/30 s so a long frame cannot skip the swap; a full turn
            // takes 0.52 s.
            obrotT += Mathf.Min(Time.unscaledDeltaTime, 1f / 30f) / 0.52f;
            // The swap happens once, on the frame that crosses the halfway point.
            if (przed < 0.5f && obrotT >= 0.5f)
            {
                strona = obrotNa;
                // Leaving the bike page clears the garage preview and resets its state.
                if (strona == 1)
                {
                    GarageController.MenuJazdyPodglad(null);
                    podgladJest = false;
                    podgladProba = 0f;
                }
                stronaR.gameObject.SetActive(strona == 0);
                stronaT.gameObject.SetActive(strona == 1);
                Odswiez();
                DopasujKolumne();
                if (kolumnaTresc != null) PokazWKolumnie(-PionStrony);
            }
            // |cos(πt)| is 1 at 0, 0 at the half and 1 again at the end; the 0.02 floor keeps the
            // scale from reaching zero.
            float sx = Mathf.Abs(Mathf.Cos(Mathf.Clamp01(obrotT) * Mathf.PI));
            sx = Mathf.Max(0.02f, sx);
            Vector3 skala = new Vector3(sx, 1f, 1f);
            stronaR.localScale = skala;
            stronaT.localScale = skala;
            if (obrotT >= 1f)
            {
                // The end of the turn returns to idle and restores full scale on both pages.
                obrotT = -1f;
                stronaR.localScale = stronaT.localScale = Vector3.one;
            }
        }

        void Update()
        {
            // Nothing runs while the menu is closed.
            if (!AnyOpen) return;
            PomiarKlatekMenu.Klatka(KodKlatek(), opisKlatek ?? (opisKlatek = OpisKlatek));
            if (!PomiarKlatekMenu.Szczegoly)
            {
                KrokMenu();
                return;
            }
            double t0 = PomiarKlatekMenu.Teraz;
            KrokMenu();
            PomiarKlatekMenu.MsMenu += PomiarKlatekMenu.Teraz - t0;
        }

        int KodKlatek()
        {
            if (strona == 0) return 0;
            // The code is 0 for the bike page. The route page adds 1, then 1 more for route view
            // or 2 more with a window, plus the format value × 10: for a window in format 2 that
            // is 1 + 2 + 20 = 23.
            return 1 + (widokTrasy && wpis != null ? (okno.Length > 0 ? 2 : 1) : 0) + (int)fmt * 10;
        }

        string OpisKlatek()
        {
            string co = strona == 0 ? "ROWER"
                : widokTrasy && wpis != null ? (okno.Length > 0 ? "TRASA okno " + okno : "TRASA widok trasy")
                : "TRASA mapa Polski";
            return co + " · " + fmt.ToString().ToLowerInvariant();
        }

        void KrokMenu()
        {
            // A hidden main menu closes this menu as well.
            if (menu != null && menu.menuRoot != null && !menu.menuRoot.activeInHierarchy)
            {
                Debug.Log("[menu2] menu jazdy: menu główne schowane, zamykam");
                Hide();
                return;
            }
            if (Screen.width != builtW || Screen.height != builtH || MenuNowe.Format != fmt)
            {
                // A rebuild replaces the UI, so the rest of this frame is skipped.
                Przebuduj();
                return;
            }
            ObrotTick();
            UstawSceneTla();
            if (strona == 0) RowerTick();
            else TrasaTick();
            // Everything below runs at most every 0.5 s.
            if (Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 0.5f;
            int ile = kilkaLista.Count;
            KilkaPoPobraniu();
            // sygSrodek is cleared only when a finished download changed the list.
            if (kilkaLista.Count != ile) sygSrodek = "";
            Odswiez();
        }
    }
}
