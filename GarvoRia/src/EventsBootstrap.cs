/*
 * Wires the event module into the main menu once a scene has loaded, and provides two command-line
 * driven runs that exercise it. Install finds the bridge client and the main menu; if both exist,
 * it builds one persistent GameObject, adds the module components to it, cross-wires their
 * references and exposes them through the static properties. The flags then start coroutines on
 * Client. CoAuto runs a live end-to-end pass: login, optional code unlock, open wave line, grid,
 * race, finish and report, with screenshots, quitting with a per-stage exit code. CoShots and
 * DebugShotState instead inject sample JSON and synthetic server answers, so screens render
 * without a server or a running clock.
 */
using System.Collections;
using GarvoRia.Events;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Wiązanie modułu etapów wirtualnych (EventRides §8) z menu głównym. Uruchamia się sam w scenie z menu
    /// (RuntimeInitializeOnLoadMethod) — mostek i menu muszą już istnieć, w scenie-zalążku ich nie ma.
    /// </summary>
    public static class EventsBootstrap
    {
        /// <summary>
        /// Set only in Install; a non-null value also serves as the marker that the module is
        /// already built.
        /// </summary>
        public static EventsClient Client { get; private set; }
        public static EventsScreen Page { get; private set; }
        public static EventBoardPanel Board { get; private set; }
        public static EventRaceHud Race { get; private set; }
        public static EventStarter Starter { get; private set; }

        /// <summary>
        /// Unity calls this once per launch, after the first scene loads. If that scene lacks the
        /// bridge or the menu, the module stays off for the run, since nothing here calls Install
        /// again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // Guards against building and wiring a second set of components.
            if (Client != null) return;
            // Including inactive objects lets a disabled bridge or menu still count as present.
            var bridge = Object.FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include);
            var menu = Object.FindFirstObjectByType<MainMenuController>(FindObjectsInactive.Include);
            if (bridge == null || menu == null) { Debug.Log("[event] scena bez mostka/menu — moduł etapów nieaktywny"); return; }
            // These three may be null; they are passed on to the components without a check.
            var routes = Object.FindFirstObjectByType<RouteManager>(FindObjectsInactive.Include);
            var remotes = Object.FindFirstObjectByType<RemoteRiders>(FindObjectsInactive.Include);
            var report = Object.FindFirstObjectByType<RideReport>(FindObjectsInactive.Include);

            // The object is made persistent and switched off before any component is added, so the
            // added components only wake at SetActive(true) below, when every reference has been
            // assigned.
            var go = new GameObject("GarvoRiaEvents");
            Object.DontDestroyOnLoad(go);
            go.SetActive(false);
            Client = go.AddComponent<EventsClient>();
            Client.bridge = bridge;
            Client.menu = menu;

            Board = go.AddComponent<EventBoardPanel>();
            Board.client = Client;

            Starter = go.AddComponent<EventStarter>();

            Page = go.AddComponent<EventsScreen>();
            Page.client = Client;
            Page.board = Board;
            Page.starter = Starter;
            Page.menu = menu;
            Page.routes = routes;
            Page.bridge = bridge;

            // Starter is wired only after Page exists, because it needs a reference to the screen.
            Starter.client = Client;
            Starter.menu = menu;
            Starter.routes = routes;
            Starter.bridge = bridge;
            Starter.screen = Page;

            var menuCard = go.AddComponent<EventsMenuCard>();
            menuCard.client = Client;
            menuCard.screen = Page;
            menuCard.menu = menu;

            // Okno startu z pozycjonowaniem roweru w areszcie.
            Race = go.AddComponent<EventRaceHud>();
            Race.bridge = bridge;
            Race.client = Client;
            Race.menu = menu;
            Race.remotes = remotes;
            Race.report = report;
            // The start-line driver and finish gate are not kept in properties; both share the one
            // RiderController found here.
            var gate = go.AddComponent<StartLineDriver>();
            gate.rider = Object.FindFirstObjectByType<RiderController>(FindObjectsInactive.Include);
            gate.bridge = bridge;
            var fin = go.AddComponent<FinishGate>();
            fin.routes = routes; fin.rider = gate.rider;

            go.SetActive(true);
            Debug.Log("[event] moduł etapów gotowy (platforma " + EventsClient.Platform
                      + (EventsClient.Supported ? "" : ", rura niedostępna — kafel zostaje zapowiedzią") + ")");
            // The shot flag needs no value. The auto flag must be followed by an event id; if it
            // is the last argument, no run starts. Both coroutines run on Client, so they live on
            // the persistent object.
            var cliEvents = System.Environment.GetCommandLineArgs();
            if (System.Array.IndexOf(cliEvents, ShotFlag) >= 0) Client.StartCoroutine(CoShots(menu));
            int ia = System.Array.IndexOf(cliEvents, AutoFlag);
            if (ia >= 0 && ia + 1 < cliEvents.Length) Client.StartCoroutine(CoAuto(menu, cliEvents[ia + 1]));
        }

        // ===================== Samopróba E2E na urządzeniu (flaga -garvoria-evauto) =====================
        // Żywy przebieg modułu etapów (EventRides §17 pkt 9): zdjęcia listy, szczegółów, linii startu,
        // wyścigu, mety i raportu.
        public const string ShotFlag = "-garvoria-evshot";
        /// <summary>
        /// The code flag's value is read in CoAuto through ArgAfter.
        /// </summary>
        public const string AutoFlag = "-garvoria-evauto";
        public const string CodeFlag = "-garvoria-evcode";
        /// <summary>
        /// Set by WaitFor on a timeout and never reset, so one failed wait marks the whole auto run
        /// as failed, down to its final exit code.
        /// </summary>
        static bool autoFailed;

        /// <summary>
        /// Returns the argument that follows the flag, or an empty string when the flag is absent
        /// or is the last argument.
        /// </summary>
        static string ArgAfter(string flag)
        {
            var a = System.Environment.GetCommandLineArgs();
            int i = System.Array.IndexOf(a, flag);
            return (i >= 0 && i + 1 < a.Length) ? a[i + 1] : "";
        }

        static void Auto(string msg) { Debug.Log("[evauto] " + msg); }

        /// <summary>
        /// Polls cond once per frame against unscaled real time. On timeout it logs, sets
        /// autoFailed and ends without throwing, so every caller must check autoFailed after the
        /// yield to stop.
        /// </summary>
        static IEnumerator WaitFor(System.Func<bool> cond, float timeoutSec, string what)
        {
            float t0 = Time.realtimeSinceStartup;
            while (!cond())
            {
                if (Time.realtimeSinceStartup - t0 > timeoutSec) { Auto("BLAD: nie doczekałem się: " + what); autoFailed = true; yield break; }
                yield return null;
            }
            // Logs the wait that was met, with the elapsed time to one decimal.
            Auto("OK " + what + " (" + (Time.realtimeSinceStartup - t0).ToString("0.0") + " s)");
        }

        /// <summary>
        /// Exit codes by stage: 2 for login, code and list checks; 3 for grid and start; 4 for the
        /// finish approach and finish; at the end, 5 if any failure was flagged, else 0.
        /// </summary>
        static IEnumerator CoAuto(MainMenuController menu, string eventId)
        {
            string dir = BramevelPlatforma.Dane;
            Auto("start, wydarzenie " + eventId);
            // A short real-time pause before touching the menu objects and the login gate.
            yield return new WaitForSecondsRealtime(3f);
            // Bramka logowania wisi nad menu — zdjąć ją do zrzutów.
            var gate = Object.FindFirstObjectByType<LoginGate>(FindObjectsInactive.Include);
            // The login gate, sensors panel and menu are set the same way as in CoShots, so the
            // menu is visible in the captures.
            if (gate != null && gate.loginRoot != null) gate.loginRoot.SetActive(false);
            if (menu.sensorsPanel != null) menu.sensorsPanel.SetActive(false);
            if (menu.menuRoot != null) menu.menuRoot.SetActive(true);
            // 1. Czeka na zalogowane konto.
            yield return WaitFor(() => Client.Logged, 60f, "zalogowane konto (wpauth)");
            if (autoFailed) { Application.Quit(2); yield break; }
            // 1b. Wydarzenie ukryte otwiera się kodem: przed kodem nie może go być na liście,
            // po przyjęciu kodu musi się pojawić.
            string code = ArgAfter(CodeFlag);
            // The hidden-event check runs only when the code flag carries a value. Without one,
            // the run goes straight to waiting for the event on the list.
            if (!string.IsNullOrEmpty(code))
            {
                yield return WaitFor(() => Client.Loaded, 60f, "pierwsza lista E1 (bez ukrytego wydarzenia)");
                if (autoFailed) { Application.Quit(2); yield break; }
                // Seeing the event before the code is entered is treated as a failure, with exit
                // code 2.
                if (Client.Find(eventId) != null) { Auto("BLAD: wydarzenie " + eventId + " jest na liście PRZED wpisaniem kodu — serwer go nie ukrył"); Application.Quit(2); yield break; }
                Auto("przed kodem: wydarzenia " + eventId + " nie ma na liście (dobrze)");
                Page.Open(null);
                yield return new WaitForSecondsRealtime(1.0f);
                Shot(dir, "evauto-0-lista-bez-kodu");
                yield return new WaitForSecondsRealtime(0.4f);
                bool codeDone = false, codeOk = false; string codeWhy = "";
                // The modal opens with a no-op callback and an empty prefill. DebugEnter then
                // submits the code, and its callback sets the three locals that the next wait
                // polls.
                var modal = EventCodeModal.Show(Client, (string _) => { }, "");
                yield return new WaitForSecondsRealtime(0.6f);
                Shot(dir, "evauto-0b-okienko-mam-kod");
                modal.DebugEnter(code, (ok, why) => { codeDone = true; codeOk = ok; codeWhy = why; });
                yield return WaitFor(() => codeDone, 30f, "odpowiedź serwera na kod");
                if (autoFailed) { Application.Quit(2); yield break; }
                if (!codeOk) { Auto("BLAD: kod odrzucony: " + codeWhy); Application.Quit(2); yield break; }
                Auto("kod przyjęty: " + codeWhy);
                yield return WaitFor(() => Client.Find(eventId) != null, 60f, "wydarzenie na liście po kodzie");
                if (autoFailed) { Application.Quit(2); yield break; }
                yield return new WaitForSecondsRealtime(1.0f);
                Shot(dir, "evauto-0c-kod-przyjety");
                GarvoRia.InfoModal.CloseAll();
            }
            // Runs in both paths; with a code, this was already met just above.
            yield return WaitFor(() => Client.Find(eventId) != null, 60f, "wydarzenie na liście E1");
            if (autoFailed) { Application.Quit(2); yield break; }
            yield return WaitFor(() => menu.TrainerConnected, 60f, "trenażer (SIM) połączony");
            if (autoFailed) { Application.Quit(2); yield break; }
            // 2. Lista wydarzeń.
            Page.Open(null);
            yield return new WaitForSecondsRealtime(1.5f);
            Shot(dir, "evauto-1-lista");
            yield return new WaitForSecondsRealtime(0.4f);
            // 3. Szczegóły wydarzenia i czekanie na otwartą linię fali.
            Page.DebugShowDetail(eventId);
            // ev is reassigned inside the poll below, so Begin later gets the latest DTO from the
            // client, not the one found here.
            EvEventDto ev = Client.Find(eventId);
            EvWaveDto wave = null;
            // Polls for up to 120 s. It takes the first wave in array order whose line is open,
            // according to EventMath.LineOpen with the event's grid_open_sec and late_join_sec, at
            // the current server time.
            yield return WaitFor(() =>
            {
                ev = Client.Find(eventId);
                if (ev == null || ev.waves == null) return false;
                long now = ServerClock.NowMs();
                foreach (var w in ev.waves)
                    if (w != null && GarvoRia.Events.EventMath.LineOpen(now, w.StartMs, ev.grid_open_sec, ev.late_join_sec))
                    { wave = w; return true; }
                return false;
            }, 120f, "otwarta linia fali");
            if (autoFailed) { Application.Quit(2); yield break; }
            yield return new WaitForSecondsRealtime(1.5f);
            Shot(dir, "evauto-2-szczegoly");
            yield return new WaitForSecondsRealtime(0.4f);
            // 4. Wejście do wyścigu → linia startu w areszcie.
            Auto("WEJDŹ DO WYŚCIGU · FALA " + wave.label + " (strzał za "
                 + ((wave.StartMs - ServerClock.NowMs()) / 1000L) + " s, zegar: " + ServerClock.Source + ")");
            Starter.Begin(ev, wave);
            yield return WaitFor(() => EventRun.Phase == EventRun.Stage.Grid, 90f, "na linii (start w areszcie)");
            if (autoFailed) { Application.Quit(3); yield break; }
            yield return new WaitForSecondsRealtime(2.0f);
            Shot(dir, "evauto-3-linia");
            yield return new WaitForSecondsRealtime(0.4f);
            // Kadry linii z trzech stron (gdy do strzału zostało ponad 12 s): kamera, HUD i licznik FPS
            // wyłączone na czas zdjęć, potem przywrócone.
            var rig = Object.FindFirstObjectByType<CameraRig>();
            var evRc = Object.FindFirstObjectByType<RiderController>();
            // Each angle takes two frames plus 0.6 s, about two seconds for all three. With more
            // than 12 s left, the series ends while the rider is still on the grid.
            if (rig != null && evRc != null && (EventRun.StartMs - ServerClock.NowMs()) > 12000L)
            {
                var camT = rig.transform;
                // The prior enabled and active states are saved so they can be put back exactly
                // after the captures.
                bool rigWas = rig.enabled;
                // The rig and the follow camera are disabled so they cannot move the camera away
                // from the poses set below.
                rig.enabled = false;
                var follow = camT.GetComponent<FollowCamera>();
                bool followWas = follow != null && follow.enabled;
                if (follow != null) follow.enabled = false;
                var hudGo = menu.hudCanvas;
                bool hudWas = hudGo != null && hudGo.activeSelf, fpsWas = menu.fpsCounter != null && menu.fpsCounter.gameObject.activeSelf;
                if (hudGo != null) hudGo.SetActive(false);
                if (menu.fpsCounter != null) menu.fpsCounter.gameObject.SetActive(false);
                var rt = evRc.transform;
                // The poses are relative to the rider's own axes, with world up. For example, the
                // back view sits 3.4 m behind, 2.3 m up and 0.9 m right, and aims at a point 0.3 m
                // up and 0.6 m ahead.
                Vector3 p = rt.position, fwd = rt.forward, rgt = rt.right, up = Vector3.up;
                var angles = new[] {
                    ("evauto-3b-linia-z-tylu",  p - fwd * 3.4f + up * 2.3f + rgt * 0.9f,  p + up * 0.3f + fwd * 0.6f),
                    ("evauto-3c-linia-z-boku",  p + rgt * 3.6f + up * 0.75f + fwd * 0.2f, p + rgt * 1.2f + up * 0.35f),
                    ("evauto-3d-linia-z-przodu", p + fwd * 7.5f + up * 3.2f - rgt * 0.6f, p - fwd * 0.8f + up * 0.4f),
                };
                foreach (var a in angles)
                {
                    camT.position = a.Item2;
                    camT.rotation = Quaternion.LookRotation(a.Item3 - a.Item2, Vector3.up);
                    // Two frames let the new pose render before the capture is requested.
                    yield return null; yield return null;
                    Shot(dir, a.Item1);
                    yield return new WaitForSecondsRealtime(0.6f);
                }
                if (hudGo != null) hudGo.SetActive(hudWas);
                if (menu.fpsCounter != null) menu.fpsCounter.gameObject.SetActive(fpsWas);
                rig.enabled = rigWas;
                if (follow != null) follow.enabled = followWas;
                Auto("kadry linii: z tyłu, z boku, z przodu (rywali na świecie: "
                     + (Race != null && Race.remotes != null ? Race.remotes.Count : -1) + ")");
            }
            // 4. Strzał = zdjęcie aresztu (B2/C1) — czeka tyle, ile zostało do fali.
            float wait = Mathf.Max(0f, (EventRun.StartMs - ServerClock.NowMs()) / 1000f);
            yield return WaitFor(() => EventRun.Phase == EventRun.Stage.Racing, wait + 30f, "strzał i zdjęcie aresztu");
            if (autoFailed) { Application.Quit(3); yield break; }
            yield return new WaitForSecondsRealtime(3.0f);
            Shot(dir, "evauto-4-wyscig");
            yield return new WaitForSecondsRealtime(0.4f);
            // 4b. Ostatnie metry: zdjęcie przy bramie mety (60 m przed metą).
            var rcMeta = Object.FindFirstObjectByType<RiderController>(FindObjectsInactive.Include);
            // The pre-finish shot is tried only when the route is longer than 120 m. The wait also
            // ends when the phase leaves Racing, and the shot is taken only if the rider is still
            // racing.
            float fmMeta = EventRun.FinishM;
            if (rcMeta != null && fmMeta > 120)
            {
                yield return WaitFor(() => rcMeta.VisualDistance >= fmMeta - 60f || !(EventRun.Phase == EventRun.Stage.Racing),
                                     300f, "60 m przed metą");
                if (autoFailed) { Application.Quit(4); yield break; }
                if (EventRun.Phase == EventRun.Stage.Racing)
                {
                    Shot(dir, "evauto-4e-brama-mety");
                    yield return new WaitForSecondsRealtime(0.4f);
                }
            }
            // 5. Meta: czeka na koniec jazdy, potem zdjęcie mety, potem raport.
            yield return WaitFor(() => EventRun.Phase == EventRun.Stage.Finished, 300f, "meta etapu");
            if (autoFailed) { Application.Quit(4); yield break; }
            // 5b. Odpowiedź serwera z mety.
            yield return WaitFor(() => EventRun.ResultKnown, 40f, "odpowiedź serwera z mety (evfinish)");
            var fr = EventRun.Result;
            Auto("wynik: ok=" + (fr != null && fr.ok) + " czas=" + (fr != null ? fr.time_str : null)
                 + " fala=" + (fr != null ? fr.place_wave : (int?)null) + "/" + (fr != null ? fr.riders_wave : (int?)null)
                 + " kontrola=" + (fr != null ? fr.review : null) + " powód=" + EventRun.ResultReason);
            yield return new WaitForSecondsRealtime(3.0f);
            Shot(dir, "evauto-5-meta");
            yield return new WaitForSecondsRealtime(0.4f);
            Auto("ZAKOŃCZ JAZDĘ");
            // The board is hidden and the ride is ended through the current RideReport, if there
            // is one; then the wait is for the phase to return to None.
            Board.Hide();
            var rep = RideReport.Current;
            if (rep != null) rep.UiEndRide();
            yield return WaitFor(() => EventRun.Phase == EventRun.Stage.None, 60f, "koniec jazdy i zapis wyniku");
            yield return new WaitForSecondsRealtime(4f);
            Shot(dir, "evauto-6-raport");
            yield return new WaitForSecondsRealtime(0.4f);
            Auto(autoFailed ? "KONIEC Z BŁĘDAMI" : "KONIEC OK");
            yield return new WaitForSecondsRealtime(1f);
            // A one-second pause comes first, so the final log line is written before the quit.
            Application.Quit(autoFailed ? 5 : 0);
        }

        // Ustawia stan modułu do zdjęć: krok 1 lista wydarzeń, 2 ekran szczegółowy, 3 tablica,
        // 4 okno „mam kod”, inne zamykają wszystko.
        public static void DebugShotState(int step)
        {
            if (Client == null || Page == null) return;
            long now = ServerClock.LocalNowMs();
            switch (step)
            {
                case 1:
                    ServerClock.DebugSet(0);
                    Client.DebugInject(SampleList(now), 251);
                    Page.Open(null);
                    break;
                case 2:
                    Page.DebugShowDetail("etap4-2026-test");
                    break;
                case 3:
                    var evDto = Client.Find("etap4-2026-test");
                    if (evDto != null && Board != null)
                    {
                        Board.ShowBrowse(evDto, "w0930", null);
                        Board.DebugShowBoard(SampleBoard(20, 6, false), false);
                    }
                    break;
                case 4:
                    Page.Open(null);
                    EventCodeModal.Show(Client, (string _) => { }, "K7RM3X");
                    break;
                // Any other step value closes the board, any open code modal found in the scene,
                // and the page.
                default:
                    if (Board != null) Board.Hide();
                    var cm = Object.FindFirstObjectByType<EventCodeModal>(FindObjectsInactive.Include);
                    if (cm != null) cm.Close();
                    Page.Close();
                    break;
            }
        }

        // Zrzuty ekranów modułu (flaga -garvoria-evshot): próbki wstrzyknięte, żeby ekran nie czekał
        // na serwer ani bieg zegara.
        static IEnumerator CoShots(MainMenuController menu)
        {
            string dir = BramevelPlatforma.Dane;
            yield return new WaitForSecondsRealtime(4.0f);
            // Zrzuty w oknie 1920×1200.
            Screen.SetResolution(1920, 1200, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(2.0f);
            // Bramka logowania i panel czujników zdjęte, menu widoczne, lista z próbek.
            var gateD = Object.FindFirstObjectByType<LoginGate>(FindObjectsInactive.Include);
            if (gateD != null && gateD.loginRoot != null) gateD.loginRoot.SetActive(false);
            if (menu.sensorsPanel != null) menu.sensorsPanel.SetActive(false);
            if (menu.menuRoot != null) menu.menuRoot.SetActive(true);
            // now is taken once and reused for the synthetic replies; it is refreshed only before
            // the final list injection.
            long now = ServerClock.LocalNowMs();
            ServerClock.DebugSet(0);
            Client.DebugInject(SampleList(now), 251);
            yield return new WaitForSecondsRealtime(2.5f);
            // 1. Menu główne — kafel etapów.
            yield return EnsureRes();
            Shot(dir, "ev-1-menu");
            yield return new WaitForSecondsRealtime(0.5f);
            // 2. Lista etapów.
            Page.Open(null);
            yield return new WaitForSecondsRealtime(1.5f);
            yield return EnsureRes();
            Shot(dir, "ev-2a-lista");
            yield return new WaitForSecondsRealtime(0.5f);
            // 3. Szczegóły otwarte.
            Page.DebugShowDetail("etap4-2026-test");
            yield return new WaitForSecondsRealtime(1.2f);
            yield return EnsureRes();
            Shot(dir, "ev-2-ekran");
            yield return new WaitForSecondsRealtime(0.5f);
            // 4. Tablica fali: 20 uczestników, własny wiersz na 7. miejscu.
            var ev = Client.Find("etap4-2026-test");
            Board.ShowBrowse(ev, "w0930", null);
            // One frame passes between opening the board and filling it with sample rows.
            yield return null;
            Board.DebugShowBoard(SampleBoard(20, 6, false), false);
            yield return new WaitForSecondsRealtime(1.0f);
            yield return EnsureRes();
            Shot(dir, "ev-3-tablica");
            yield return new WaitForSecondsRealtime(0.5f);
            Board.Hide();
            Page.Close();
            // Nadchodzący etap — ekran szczegółowy.
            Page.DebugShowDetail("etap4-2026");
            yield return new WaitForSecondsRealtime(1.2f);
            yield return EnsureRes();
            Shot(dir, "ev-4-ekran-nadchodzi");
            yield return new WaitForSecondsRealtime(0.5f);
            Page.Close();
            // Wpis niezapisany — okienko informacyjne i ekran szczegółowy tuż po tym oknie.
            Page.DebugShowDetail("etap5-2026");
            yield return new WaitForSecondsRealtime(1.2f);
            yield return EnsureRes();
            Shot(dir, "ev-12-niezapisany-okienko");
            yield return new WaitForSecondsRealtime(0.5f);
            GarvoRia.InfoModal.CloseAll();
            yield return new WaitForSecondsRealtime(0.8f);
            Shot(dir, "ev-13-niezapisany-ekran");
            yield return new WaitForSecondsRealtime(0.5f);
            Page.Close();
            // Wyścig klubowy — okienko z zapisem.
            Page.DebugShowDetail("klub-trisokol-10");
            yield return new WaitForSecondsRealtime(1.2f);
            yield return EnsureRes();
            Shot(dir, "ev-14-klubowy-okienko");
            yield return new WaitForSecondsRealtime(0.5f);
            GarvoRia.InfoModal.CloseAll();
            // Czwartkowy trening grupowy — ekran szczegółowy.
            Page.DebugShowDetail("trening-czwartek");
            yield return new WaitForSecondsRealtime(1.2f);
            yield return EnsureRes();
            Shot(dir, "ev-15-trening");
            yield return new WaitForSecondsRealtime(0.4f);
            yield return null;
            // ===== Zdjęcia modułu w biegu =====
            // 5. Wejście do wyścigu z wstrzykniętą odpowiedzią serwera.
            Page.Close();
            // Strzał za ~7,6 s, HUD zamiast menu.
            var hud = FindAny("HudCanvas");
            // Start is 7600 ms ahead. The later captures land at about 1.2 s (on the line), 4.6 s
            // (countdown) and 8.2 s after arming; the last comes after the start, which is why
            // OnReleased is called before it.
            var join = new EvJoinResp { ok = true, server_ms = now,
                start_id = 41, start_ms = ServerClock.NowMs() + 7600,
                wave_id = "w0950", wave_label = "09:50", room = "ev:etap4-2026-test:w0950",
                route_id = ev.route_id, finish_m = 3000, kg_locked = 74.5f };
            EventRun.Arm(ev, join);
            if (menu.menuRoot != null) menu.menuRoot.SetActive(false);
            if (hud != null) hud.SetActive(true);
            yield return null;
            var hudCtl = hud != null ? hud.GetComponent<HudV3Controller>() : null;
            // The HUD's waiting overlay is hidden so it does not cover the line and countdown
            // shots.
            if (hudCtl != null && hudCtl.waitingOverlay != null) hudCtl.waitingOverlay.SetActive(false);
            EventRun.OnRideStarted();
            yield return new WaitForSecondsRealtime(1.2f);
            yield return EnsureRes();
            Shot(dir, "ev-5-linia");
            yield return new WaitForSecondsRealtime(3.4f);
            yield return EnsureRes();
            Shot(dir, "ev-6-odliczanie"); // 3-2-1 w areszcie
            yield return new WaitForSecondsRealtime(3.6f);
            EventRun.OnReleased();
            yield return new WaitForSecondsRealtime(0.3f);
            yield return EnsureRes();
            Shot(dir, "ev-7-start"); // „START”
            yield return new WaitForSecondsRealtime(2.5f);
            yield return EnsureRes();
            Shot(dir, "ev-8-wyscig");
            yield return new WaitForSecondsRealtime(0.5f);
            // 6b. Meta: najpierw „wysyłam wynik”, potem odpowiedź serwera i tablica wyścigu.
            EventRun.OnMeta(new BridgeMsg { type = "meta", @event = 1, eventId = ev.id, waveId = "w0950",
                raceMs = 348200, timeSec = 340f, distanceM = 3000f, avgW = 231, maxW = 612 });
            // The finish board is shown before the answer arrives, so the first capture shows the
            // state while the result is being sent.
            Board.ShowFinish();
            yield return new WaitForSecondsRealtime(0.8f);
            yield return EnsureRes();
            Shot(dir, "ev-9-meta-wysylam");
            // The submission deadline is one hour after now (3600000 ms); the second argument is
            // an empty reason.
            EventRun.OnFinishAnswer(new EvFinishResp { ok = true, start_id = 41,
                place_wave = 3, place_all = 7, riders_wave = 9, riders_all = 23,
                time_str = "5:48", gap_str = "+0:21", review = "auto_ok", msg = "Rower zapisany.",
                submit_url = "https://league.example/ride-event/?id=etap4-2026-test",
                submit_deadline_ms = now + 3600000 }, "");
            yield return null;
            // 6c. Tablica wyścigu po mecie.
            Board.DebugShowBoard(SampleBoard(9, 2, true), true);
            yield return new WaitForSecondsRealtime(1.0f);
            yield return EnsureRes();
            Shot(dir, "ev-10-meta");
            yield return new WaitForSecondsRealtime(0.5f);
            Board.Hide();
            // The run is disarmed after the board is hidden and before the list is shown again.
            EventRun.Disarm();
            // Lista po ukończonym etapie, otwarta na tym etapie.
            if (hud != null) hud.SetActive(false);
            if (menu.menuRoot != null) menu.menuRoot.SetActive(true);
            now = ServerClock.LocalNowMs();
            // The finished variant marks the test event and its second wave as finished for the
            // "my ride" view.
            Client.DebugInject(SampleList(now, true), 251);
            Page.Open("etap4-2026-test");
            yield return new WaitForSecondsRealtime(1.5f);
            yield return EnsureRes();
            Shot(dir, "ev-11-moj-rower");
            yield return new WaitForSecondsRealtime(0.8f);
            Debug.Log("[evshot] KONIEC — zrzuty w " + dir);
            Application.Quit();
        }

        /// <summary>
        /// Returns at once when the window is already 1920×1200; otherwise it resizes and waits 0.6
        /// s for the new size to apply.
        /// </summary>
        static IEnumerator EnsureRes()
        {
            if (Screen.width == 1920 && Screen.height == 1200) yield break;
            Screen.SetResolution(1920, 1200, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(0.6f);
        }

        /// <summary>
        /// Logs the window size and mode, then requests a PNG in dir. Unity's CaptureScreenshot
        /// writes at the end of the frame, which is why callers yield after each call.
        /// </summary>
        static void Shot(string dir, string name)
        {
            Debug.Log("[evshot] okno " + Screen.width + "x" + Screen.height + " " + Screen.fullScreenMode);
            string p = System.IO.Path.Combine(dir, name + ".png");
            ScreenCapture.CaptureScreenshot(p);
            Debug.Log("[evshot] " + p);
        }

        /// <summary>
        /// A linear scan of every Transform, including inactive ones. It returns the first object
        /// whose name matches exactly, or null.
        /// </summary>
        static GameObject FindAny(string name)
        {
            foreach (var t in Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (t.name == name) return t.gameObject;
            return null;
        }

        // Próbki do zrzutów: etap testowy trwający teraz (sześć fal), nadchodzący etap, etap bez zapisu,
        // wyścig klubowy i trening grupowy. finished=true — etap testowy ukończony w drugiej fali.
        static string SampleList(long now, bool finished = false)
        {
            long wave1 = now - 20 * 60000L - 70000;
            var sb = new System.Text.StringBuilder();
            sb.Append("{\"ok\":true,\"server_ms\":").Append(now).Append(",\"events\":[");
            sb.Append("{\"id\":\"etap4-2026-test\",\"label\":\"4 Etap wirtualny Ligi Triathlonu\",\"badge\":\"Etap 4 · Bramevel\",\"subtitle\":\"Rower 3 km w fali (próba)\",")
              .Append("\"desc\":\"Próba przed etapem: wejście do wyścigu, strzał, meta i tablica.\",\"rules\":[],\"date\":\"2026-10-17\",\"route_id\":\"sierakow\",")
              .Append("\"route_name\":\"Triathlon w Sierakowie\",\"finish_m\":3000,\"dist_label\":\"Wirtualny (400m / 20km / 5km)\",\"phase\":\"live\",\"is_test\":1,\"access\":\"invite\",")
              .Append("\"min_app\":\"1.0.14\",\"min_panel\":\"1.0.14\",\"platforms\":\"windows\",\"require_hr\":1,\"allow_sim\":1,\"grid_open_sec\":900,\"late_join_sec\":120,\"cutoff_sec\":1200,")
              .Append("\"me\":{\"signed\":1,\"finished\":").Append(finished ? 1 : 0).Append(",\"attempts\":").Append(finished ? 1 : 0).Append(",\"can_join\":1,\"next_joinable_wave\":\"w0940\",\"tri_status\":\"")
              .Append(finished ? "awaiting" : "none").Append("\",\"submit_url\":\"https://league.example/ride-event/?id=etap4-2026-test\",\"submit_deadline_ms\":")
              .Append(now + 3600000).Append(",\"kg_locked\":").Append(finished ? "74.5" : "0").Append(",\"msg\":\"\"},\"waves\":[");
            var wl = new[] { "w0910","w0920","w0930","w0940","w0950","w1000" };
            var wt = new[] { "09:10","09:20","09:30","09:40","09:50","10:00" };
            for (int k = 0; k < wl.Length; k++)
            {
                long ws = wave1 + k * 600000L;
                // A wave is upcoming more than 15 min before its start, on the grid until the
                // start, racing for 20 min after it, then closed. With the offsets above, waves 1
                // to 6 come out closed, racing, racing, grid (530 s ahead), upcoming, upcoming.
                var st = now < ws - 900000 ? "upcoming" : now < ws ? "grid" : now < ws + 1200000 ? "racing" : "closed";
                if (k > 0) sb.Append(',');
                sb.Append("{\"id\":\"").Append(wl[k]).Append("\",\"label\":\"").Append(wt[k]).Append("\",\"start_ms\":").Append(ws)
                  .Append(",\"state\":\"").Append(st).Append("\",\"on_grid\":").Append(finished && k == 1 ? 1 : 0)
                  .Append(",\"finished\":").Append(finished && k == 1 ? 1 : 0).Append(",\"joinable\":0}");
            }
            sb.Append("]},");
            // Nadchodzący etap za dwa dni, osiem fal co pół godziny.
            long wall = now + 2 * 86400000L + 5L * 3600000L;
            sb.Append("{\"id\":\"etap4-2026\",\"label\":\"4 Etap wirtualny Ligi Triathlonu\",\"badge\":\"Etap 4 · Bramevel\",\"subtitle\":\"Rower 20 km w fali\",")
              .Append("\"desc\":\"\",\"rules\":[\"Rower 20 km w grze, w wybranej fali — wspólny start całej fali.\",\"Czas liczy się od strzału fali do mety.\",\"Liczy się pierwszy ukończony rower.\",\"Czas roweru zapisuje się w etapie sam.\"],")
              .Append("\"date\":\"2026-10-17\",\"route_id\":\"malbork\",\"route_name\":\"Castle Triathlon Malbork\",\"finish_m\":20000,\"dist_label\":\"Wirtualny (400m / 20km / 5km)\",")
              .Append("\"phase\":\"upcoming\",\"is_test\":0,\"access\":\"open\",\"min_app\":\"1.0.15\",\"min_panel\":\"1.0.15\",\"platforms\":\"windows\",\"require_hr\":1,\"allow_sim\":0,")
              .Append("\"grid_open_sec\":900,\"late_join_sec\":120,\"cutoff_sec\":5400,")
              .Append("\"me\":{\"signed\":1,\"finished\":0,\"attempts\":0,\"can_join\":0,\"next_joinable_wave\":\"\",\"tri_status\":\"none\",\"submit_url\":\"https://league.example/ride-event/?id=etap4-2026\",")
              .Append("\"submit_deadline_ms\":").Append(wall + 28800000).Append(",\"kg_locked\":0,\"msg\":\"Wejście do wyścigu otwiera się 15 minut przed każdą falą.\"},\"waves\":[");
            var wtime = new[] { "08:00","08:30","09:00","09:30","10:00","10:30","11:00","11:30" };
            for (int k = 0; k < wtime.Length; k++)
            {
                if (k > 0) sb.Append(',');
                // Wave ids are made from the label with the colon removed, for example "08:30"
                // gives "w0830".
                sb.Append("{\"id\":\"w").Append(wtime[k].Replace(":", "")).Append("\",\"label\":\"").Append(wtime[k]).Append("\",\"start_ms\":")
                  .Append(wall + k * 1800000L).Append(",\"state\":\"upcoming\",\"on_grid\":0,\"finished\":0,\"joinable\":0}");
            }
            sb.Append("]},");
            // Etap bez zapisu za trzy tygodnie, data w czasie lokalnym.
            long wall2 = now + 21 * 86400000L + 4 * 3600000L;
            // This event's date is formatted from its start time in the local time zone, so it
            // follows the machine's offset.
            string d2 = System.DateTimeOffset.FromUnixTimeMilliseconds(wall2).ToLocalTime().ToString("yyyy-MM-dd");
            sb.Append("{\"id\":\"etap5-2026\",\"label\":\"5 Etap wirtualny Ligi Triathlonu\",\"badge\":\"Etap 5 · Bramevel\",\"subtitle\":\"Rower 20 km w fali\",")
              .Append("\"date\":\"").Append(d2).Append("\",\"route_id\":\"sierakow\",\"route_name\":\"Triathlon w Sierakowie\",\"finish_m\":20000,\"phase\":\"upcoming\",\"is_test\":0,\"access\":\"open\",")
              .Append("\"min_app\":\"1.0.15\",\"min_panel\":\"1.0.15\",\"platforms\":\"windows\",\"require_hr\":1,\"allow_sim\":0,\"grid_open_sec\":900,\"late_join_sec\":120,\"cutoff_sec\":5400,")
              .Append("\"me\":{\"signed\":0,\"finished\":0,\"attempts\":0,\"can_join\":0,\"tri_status\":\"none\",\"submit_url\":\"\",\"kg_locked\":0,")
              .Append("\"msg\":\"Zapisz się na to wydarzenie na league.example — potem wróć tutaj i wejdź do wyścigu.\",\"signup_url\":\"https://league.example/kalendarz-zapisow/\"},\"waves\":[")
              .Append("{\"id\":\"w0900\",\"label\":\"09:00\",\"start_ms\":").Append(wall2).Append(",\"state\":\"upcoming\",\"on_grid\":0,\"finished\":0,\"joinable\":0}]},");
            // Wyścig klubowy: zapis przyciskiem.
            long wall3 = now + 5 * 86400000L + 3 * 3600000L;
            // The club name comes from KlubFilm, so it changes with the film flag.
            sb.Append("{\"id\":\"klub-trisokol-10\",\"label\":\"Wyścig klubowy " + KlubFilm() + "\",\"badge\":\"WYŚCIG\",\"subtitle\":\"Rower 10 km w fali\",\"kind\":\"wyscig\",\"club_name\":\"" + KlubFilm() + "\",")
              .Append("\"date\":\"2026-10-21\",\"route_id\":\"malbork\",\"route_name\":\"Castle Triathlon Malbork\",\"finish_m\":10000,\"phase\":\"upcoming\",\"is_test\":0,\"access\":\"club\",")
              .Append("\"min_app\":\"1.0.15\",\"min_panel\":\"1.0.15\",\"platforms\":\"windows\",\"require_hr\":0,\"allow_sim\":0,\"grid_open_sec\":900,\"late_join_sec\":120,\"cutoff_sec\":3600,")
              .Append("\"me\":{\"signed\":0,\"finished\":0,\"attempts\":0,\"can_join\":0,\"tri_status\":\"none\",\"submit_url\":\"\",\"kg_locked\":0,\"can_signup\":1,\"can_unsignup\":0,")
              .Append("\"msg\":\"Zapisz się przyciskiem — potem wejdź do wyścigu w wybranej fali.\",\"signup_url\":\"\"},\"waves\":[")
              .Append("{\"id\":\"w1900\",\"label\":\"19:00\",\"start_ms\":").Append(wall3).Append(",\"state\":\"upcoming\",\"on_grid\":0,\"finished\":0,\"joinable\":0}]},");
            // Trening grupowy: już zapisany, można się wypisać.
            long wall4 = now + 2 * 86400000L + 2 * 3600000L;
            sb.Append("{\"id\":\"trening-czwartek\",\"label\":\"Czwartkowy trening grupowy\",\"badge\":\"TRENING GRUPOWY\",\"subtitle\":\"Rower 20 km w fali\",\"kind\":\"trening\",\"club_name\":\"\",")
              .Append("\"date\":\"2026-10-01\",\"route_id\":\"sierakow\",\"route_name\":\"Triathlon w Sierakowie\",\"finish_m\":20000,\"phase\":\"upcoming\",\"is_test\":0,\"access\":\"open\",")
              .Append("\"min_app\":\"1.0.15\",\"min_panel\":\"1.0.15\",\"platforms\":\"windows\",\"require_hr\":1,\"allow_sim\":0,\"grid_open_sec\":900,\"late_join_sec\":120,\"cutoff_sec\":5400,")
              .Append("\"me\":{\"signed\":1,\"finished\":0,\"attempts\":0,\"can_join\":0,\"tri_status\":\"none\",\"submit_url\":\"\",\"kg_locked\":0,\"can_signup\":0,\"can_unsignup\":1,")
              .Append("\"msg\":\"Wejście na trening otwiera się 15 minut przed każdą falą.\",\"signup_url\":\"\"},\"waves\":[")
              .Append("{\"id\":\"w1800\",\"label\":\"18:00\",\"start_ms\":").Append(wall4).Append(",\"state\":\"upcoming\",\"on_grid\":0,\"finished\":0,\"joinable\":0}]}");
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Reads the command line again on every call.
        /// </summary>
        static bool FilmMode() { return System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-garvoria-odcinkifilm") >= 0; }
        static string KlubFilm() { return FilmMode() ? "TWÓJ KLUB" : "TRISOKOL"; }

        /// <summary>
        /// Builds n board rows with the own row at index me. Finish times start at 327 s and grow
        /// by 7 s per row plus i² mod 5. For example, i = 3 gives 327 + 21 + 4 = 352 s, shown as
        /// "5:52", with a gap of "+0:25".
        /// </summary>
        static EvBoardResp SampleBoard(int n, int me, bool finish)
        {
            // Zmyślone imiona i nazwiska.
            var pool = FilmMode()
                ? new[] { "Karol Szulc", "Olga Rybicka", "Damian Wróbel", "Bartosz Gajewski", "Natalia Sobczak", "Radosław Pietrzyk",
                          "Julia Kaczmarek", "Ewelina Maj", "Hubert Lis", "Marta Kalinowska", "Igor Wasiak", "Zuzanna Borkowska",
                          "Oskar Sadowski", "Weronika Duda", "Alicja Czerwińska", "Szymon Baran", "Kinga Zając", "Wiktor Laskowski",
                          "Paulina Olszewska", "Kamil Stępień" }
                : new[] { "Tomasz Kowalczyk", "Anna Wiśniewska", "Paweł Sikora", "Marcin Zieliński", "Katarzyna Lewandowska", "Piotr Nowak",
                          "Michał Wójcik", "Agnieszka Kamińska", "Krzysztof Szymański", "Magdalena Dąbrowska", "Jakub Kozłowski", "Ewa Jankowska",
                          "Łukasz Mazur", "Joanna Krawczyk", "Grzegorz Piotrowski", "Monika Grabowska", "Adam Pawłowski", "Natalia Michalska",
                          "Robert Król", "Karolina Wieczorek" };
            // Refresh is 30 s, and columns stay null; only the rows carry the cell values.
            var b = new EvBoardResp { ok = true, title = finish ? "FALA 09:50" : "FALA 09:30", refresh_sec = 30, my_index = me };
            b.updated_ms = ServerClock.LocalNowMs();
            b.columns = null;
            var rows = new System.Collections.Generic.List<EvBoardRow>();
            int t0 = 5 * 60 + 27; // czas zwycięzcy 5:27 (w sekundach)
            for (int i = 0; i < n; i++)
            {
                int t = t0 + i * 7 + (i * i) % 5;
                // Before the finish, the last two rows show as still riding, with only the name
                // and status filled. Otherwise, row index 4 has status "chk" and the rest "fin".
                bool ridingNow = i >= n - 2 && !finish;
                rows.Add(new EvBoardRow { uid = 100 + i, me = i == me ? 1 : 0,
                    st = ridingNow ? "ride" : (i == 4 ? "chk" : "fin"),
                    cells = ridingNow
                        ? new[] { "", pool[i % pool.Length], "JEDZIE", "", "", "", "", "", "" }
                        : new[] { (i + 1).ToString(), pool[(i + (finish ? 2 : 0)) % pool.Length], (t / 60) + ":" + (t % 60).ToString("00"),
                                   i == 0 ? "—" : "+" + ((t - t0) / 60) + ":" + ((t - t0) % 60).ToString("00"),
                                   (150 + (i % 20)).ToString(), (260 - i * 3).ToString(),
                                   (31.2f - i * 0.3f).ToString("0.0").Replace('.', ','),
                                   (70f + i * 0.5f).ToString("0.0").Replace('.', ','),
                                   ((260 - i * 3) / (70f + i * 0.5f)).ToString("0.00").Replace('.', ',') } });
            }
            b.rows = rows.ToArray();
            return b;
        }
    }
}
