/*
 * Holds play-mode smoke tests that end the application with exit code 0 on success and 1 on
 * failure, plus helpers that retexture materials and parse rider entries. The multi-route test
 * rides a real bridge in sim mode through a planned chain of routes. For each hand-over it checks
 * that the route manager lands on the next route, and in full-route mode it also checks the
 * transition card and HUD counters. It then aborts the ride and checks the ride report, and
 * discards the ride so nothing is saved. The FTP test feeds synthetic telemetry frames straight
 * into the bridge client, then checks the HUD warning and refusal, the cooldown target, the
 * computed FTP and the result panel.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using GarvoRia.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    public partial class SmokeRunner : MonoBehaviour
    {
        /// <summary>
        /// Each check logs an "[kilkatest]" line, and every early failure quits with code 1 before
        /// the ride starts.
        /// </summary>
        private IEnumerator KilkaTestRoutine()
        {
            Screen.SetResolution(1920, 1200, FullScreenMode.Windowed);
            yield return new WaitForSeconds(3f);
            RouteManager rmK = UnityEngine.Object.FindFirstObjectByType<RouteManager>();
            MainMenuController ctrlK = UnityEngine.Object.FindFirstObjectByType<MainMenuController>(FindObjectsInactive.Include);
            BridgeClient bridgeK = UnityEngine.Object.FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include);
            LoginGate logK = UnityEngine.Object.FindFirstObjectByType<LoginGate>(FindObjectsInactive.Include);
            // The login overlay is hidden so it does not cover the menu and screenshots during the
            // test.
            if (logK != null && logK.loginRoot != null)
            {
                logK.loginRoot.SetActive(false);
            }
            if (rmK == null || ctrlK == null || bridgeK == null || rmK.routeIds == null)
            {
                Debug.LogError("[kilkatest] BLAD — brak RouteManager/MainMenuController/BridgeClient");
                Application.Quit(1);
                yield break;
            }
            // Polls every 0.5 s for up to 60 s until the bridge reports both a connection and the
            // multi-route panel. The counter adds up requested waits, so it is not a precise
            // wall-clock measure.
            for (float w = 0; (!bridgeK.Connected || !bridgeK.PanelKilka) && w < 60f; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            if (!bridgeK.Connected || !bridgeK.PanelKilka)
            {
                Debug.LogError("[kilkatest] BLAD — mostek 1.0.25 nie wstał w 60 s (connected=" + bridgeK.Connected
                    + ", kilka=" + bridgeK.PanelKilka + ")");
                Application.Quit(1);
                yield break;
            }
            // Switches the bridge to sim mode before any ride starts, then waits so the change
            // settles.
            bridgeK.SendSimMode(true);
            yield return new WaitForSeconds(3f);
            // trasy do sprawdzenia: podane przez „-garvoria-kilkaroutes id,id",
            // w przeciwnym razie dwie pierwsze trasy na dysku
            List<string> plan = new List<string>();
            // Default distance before the end at which each ride starts, in metres.
            // "-garvoria-kilkaprzed" can override it.
            float przedKoncem = 150f;
            string[] argsK = System.Environment.GetCommandLineArgs();
            bool pelnaTest = System.Array.IndexOf(argsK, "-garvoria-pelna") >= 0;
            bool stykTest = System.Array.IndexOf(argsK, "-garvoria-styk") >= 0; // jedna trasa od-do, kadr 30 m przed metą
            // Stops one short of the end because every recognised flag reads its value from the
            // next argument.
            for (int k = 0; k < argsK.Length - 1; k++)
            {
                if (argsK[k] == "-garvoria-kilkaroutes")
                {
                    foreach (string id in argsK[k + 1].Split(','))
                    {
                        // Ids are trimmed and lower-cased, and empty or repeated ids are dropped.
                        // For example "A, b,a," yields the plan [a, b].
                        string iid = id.Trim().ToLowerInvariant();
                        if (iid.Length > 0 && !plan.Contains(iid))
                        {
                            plan.Add(iid);
                        }
                    }
                }
                if (argsK[k] == "-garvoria-kilkaprzed"
                    && float.TryParse(argsK[k + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float mk))
                {
                    // The override is clamped to the range 60–450 m: 500 gives 450 and 30 gives
                    // 60. If the value does not parse, the default of 150 stays.
                    przedKoncem = Mathf.Clamp(mk, 60f, 450f);
                }
            }
            bool zListy = plan.Count > 0;
            if (zListy)
            {
                // An explicit list must hold from 2 up to KilkaTras.Max routes. Each id must be in
                // the catalog and have its world bundle available.
                if (plan.Count < 2 || plan.Count > KilkaTras.Max)
                {
                    Debug.LogError("[kilkatest] BLAD — -garvoria-kilkaroutes: tras " + plan.Count + ", ma być od 2 do " + KilkaTras.Max);
                    Application.Quit(1);
                    yield break;
                }
                foreach (string iid in plan)
                {
                    if (rmK.IndexOf(iid) < 0 || !WorldBundleManager.Available(iid))
                    {
                        Debug.LogError("[kilkatest] BLAD — trasy " + iid + " nie ma w katalogu albo na dysku");
                        Application.Quit(1);
                        yield break;
                    }
                }
            }
            else
            {
                // Without a list, the currently selected route is used first if its bundle is on
                // disk, and then the first other available id. For example, if the selected id is
                // unavailable and only p and r of [p, q, r] are available, the plan becomes [p,
                // r].
                string a = rmK.SelectedId;
                string b = "";
                if (!WorldBundleManager.Available(a))
                {
                    a = "";
                }
                foreach (string id in rmK.routeIds)
                {
                    if (WorldBundleManager.Available(id))
                    {
                        if (a.Length == 0)
                        {
                            a = id;
                        }
                        else if (id != a)
                        {
                            b = id;
                            break;
                        }
                    }
                }
                if (a.Length == 0 || b.Length == 0)
                {
                    Debug.LogError("[kilkatest] BLAD — mniej niż dwie trasy na dysku");
                    Application.Quit(1);
                    yield break;
                }
                plan.Add(a);
                plan.Add(b);
            }
            int n = plan.Count;
            string trasaA = plan[0];
            // Full-route mode needs an explicit route list. This check runs after the plan has
            // been built.
            if (pelnaTest && !zListy)
            {
                Debug.LogError("[kilkatest] BLAD — -garvoria-pelna wymaga -garvoria-kilkaroutes");
                Application.Quit(1);
                yield break;
            }
            // The first route must be loaded before the ride starts, because its path length sets
            // the start distance below.
            yield return SelectWait(rmK, rmK.IndexOf(trasaA), 60f);
            if (rmK.CurrentPath == null)
            {
                Debug.LogError("[kilkatest] BLAD — trasa " + trasaA + " się nie wczytała");
                Application.Quit(1);
                yield break;
            }
            rmK.DismissPendingUpdate();
            int results = 0;
            float lastT = -1f;
            bool teleOstatnia = false;
            // Handlers are attached before the ride starts so no result or telemetry message is
            // missed. The closures update the locals that the final checks read.
            bridgeK.OnResult += (m) =>
            {
                results++;
                Debug.Log("[kilkatest] result #" + results + ": " + m.distanceM + " m, " + m.timeSec.ToString("0")
                    + " s, rideId " + m.rideId);
            };
            bridgeK.OnTelemetry += (m) =>
            {
                lastT = m.t;
                // Only telemetry that arrives while the last part is active and no transition is
                // running counts as telemetry on the last route.
                if (KilkaTrasJazda.Idx == n - 1 && !KilkaTrasJazda.Przejscie)
                {
                    teleOstatnia = true;
                }
            };
            RideOptsState o = RideOptions.Defaults();
            // In full-route mode the route list is not passed through the ride options. The
            // sequence goes through KilkaTrasJazda.WybierzPelna instead.
            o.Trasy = pelnaTest ? null : plan.ToArray();
            if (pelnaTest)
            {
                RouteCatalog cat = rmK.GetComponent<RouteCatalog>();
                if (cat == null)
                {
                    cat = UnityEngine.Object.FindFirstObjectByType<RouteCatalog>(FindObjectsInactive.Include);
                }
                // For each planned id, the matching catalog entry (ignoring case) supplies the
                // display name, falling back to the id, and its km is added to the total. The
                // first non-empty cycle name is kept, and "Test" is used if none is found.
                string[] nazwy = new string[n];
                string cykl = "";
                float km = 0f;
                for (int p = 0; p < n; p++)
                {
                    nazwy[p] = plan[p];
                    if (cat != null && cat.entries != null)
                    {
                        foreach (RouteEntry e in cat.entries)
                        {
                            if (e != null && string.Equals(e.routeId, plan[p], System.StringComparison.OrdinalIgnoreCase))
                            {
                                nazwy[p] = string.IsNullOrEmpty(e.name) ? plan[p] : e.name;
                                km += e.km;
                                if (cykl.Length == 0)
                                {
                                    cykl = e.cycle ?? "";
                                }
                                break;
                            }
                        }
                    }
                }
                if (cykl.Length == 0)
                {
                    cykl = "Test";
                }
                KilkaTrasJazda.WybierzPelna(plan.ToArray(), nazwy, cykl, km);
            }
            // The start distance is the path length minus the distance before the end, never below
            // 0. A 2000 m path with 150 m gives 1850 m, and a 100 m path gives 0.
            o.StartM = Mathf.Max(0f, rmK.CurrentPath.TotalLength - przedKoncem);
            o.StartMode = RideStartMode.From;
            o.Bots = RideBots.Off;
            // This value is non-zero only for an explicit list without "-garvoria-styk". Otherwise
            // it is reset to 0.
            KilkaTrasJazda.TestStartPrzedKoncemM = (zListy && !stykTest) ? przedKoncem : 0f;
            float t0kilka = Time.realtimeSinceStartup;
            // GetRange(1, n - 1) is valid because the plan always holds at least two routes at
            // this point.
            Debug.Log("[kilkatest] start: " + trasaA + " od " + o.StartM.ToString("0") + " m (trasa "
                + rmK.CurrentPath.TotalLength.ToString("0") + " m) > " + string.Join(" > ", plan.GetRange(1, n - 1).ToArray()));
            ctrlK.RideOptionsGo(o);
            bool okPrzejscie = true;
            bool okPelna = true;
            float tPop = t0kilka;
            if (pelnaTest)
            {
                // Gives the ride two seconds to start before checking that full-route mode became
                // active.
                yield return new WaitForSeconds(2f);
                if (!KilkaTrasJazda.Pelna)
                {
                    okPelna = false;
                    Debug.LogError("[kilkatest] BLAD — PEŁNA TRASA nie ruszyła (KilkaTrasJazda.Pelna = false)");
                }
            }
            // For each following part i, waits up to 300 s of real time until the ride index
            // reaches i and no transition is running.
            for (int i = 1; i < n; i++)
            {
                float ti0 = Time.realtimeSinceStartup;
                int planszaZrzut = 0;
                bool przedMetaZrzut = false;
                float planszaOd = -1f;
                while (Time.realtimeSinceStartup - ti0 < 300f && (KilkaTrasJazda.Idx != i || KilkaTrasJazda.Przejscie))
                {
                    // In touch-point mode, one screenshot is taken per part once the rider's
                    // visual distance passes the threshold before the path end. The flag keeps it
                    // to a single shot.
                    if (stykTest && !przedMetaZrzut && !KilkaTrasJazda.Przejscie && rmK.rider != null && rmK.CurrentPath != null
                        && rmK.rider.VisualDistance >= rmK.CurrentPath.TotalLength - TimeoutSec)
                    {
                        przedMetaZrzut = true;
                        ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(
                            Application.persistentDataPath, "kilkatest-przedmeta" + (i) + ".png"));
                        Debug.Log("[kilkatest] STYK: kadr 30 m przed metą części " + i + " (" + rmK.SelectedId
                            + ", km " + (rmK.rider.VisualDistance / 1000f).ToString("0.000") + ")");
                    }
                    if (pelnaTest && KilkaTrasJazda.Przejscie)
                    {
                        if (planszaOd < 0f)
                        {
                            planszaOd = Time.realtimeSinceStartup;
                        }
                        float pk = ScreenFader.PlanszaCzas;
                        float podRaportem = ScreenFader.PlanszaNaprawaOd;
                        // The transition card is captured four times, as files "a" to "d" named
                        // after part i+1. The shots fall at 0.45 s, 1.12 s and 1.75 s of card
                        // time, and then 0.30 s after PlanszaNaprawaOd. If PlanszaNaprawaOd is
                        // negative, the last threshold is float.MaxValue, so that shot never
                        // happens.
                        float dlaZrzutu = planszaZrzut == 0 ? 0.45f : planszaZrzut == 1 ? 1.12f : planszaZrzut == 2 ? 1.75f
                            : (podRaportem >= 0f ? podRaportem + 0.30f : float.MaxValue);
                        if (planszaZrzut < 4 && pk >= dlaZrzutu)
                        {
                            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(
                                Application.persistentDataPath,
                                "kilkatest-plansza" + (i + 1) + ((char)('a' + planszaZrzut)) + ".png"));
                            // The HUD shown on the card is checked only at the third capture.
                            if (planszaZrzut == 2 && !PelnaHudNaPlanszy(i))
                            {
                                okPelna = false;
                            }
                            planszaZrzut++;
                        }
                    }
                    // Outside a transition the loop polls every 0.25 s. During a transition it
                    // runs every frame so the short capture windows are not skipped.
                    if (!KilkaTrasJazda.Przejscie)
                    {
                        yield return new WaitForSeconds(0.25f);
                    }
                    else
                    {
                        yield return null; // klatka po klatce, by nie uciec licznikom przejścia
                    }
                }
                // A hand-over passes only if the index is i, no transition is running, and the
                // selected route is plan[i] and has finished loading.
                bool okTeraz = KilkaTrasJazda.Idx == i && !KilkaTrasJazda.Przejscie
                    && rmK.SelectedId == plan[i] && rmK.SelectedLoaded;
                float t1p = Time.realtimeSinceStartup;
                if (pelnaTest)
                {
                    // The transition length counts only when both timestamps are set and in order,
                    // and otherwise it is 0. A pass needs full-route mode, a card of at least 2.95
                    // s and a positive time counter from before the part.
                    float dlugoscPrzejscia = KilkaTrasJazda.PrzejscieOd > 0f && KilkaTrasJazda.PrzejscieDo > KilkaTrasJazda.PrzejscieOd
                        ? KilkaTrasJazda.PrzejscieDo - KilkaTrasJazda.PrzejscieOd : 0f;
                    bool zbiegly = KilkaTrasJazda.Pelna && dlugoscPrzejscia >= 2.95f
                        && KilkaTrasJazda.CzasPrzed > 0f;
                    Debug.Log("[kilkatest] PEŁNA TRASA przejście " + i + ": plansza " + dlugoscPrzejscia.ToString("0.0")
                        + " s, licznik przed częścią " + KilkaTrasJazda.CzasPrzed.ToString("0") + " s / "
                        + KilkaTrasJazda.DystansPrzed.ToString("0") + " m, seria na dysku "
                        + System.IO.File.Exists(System.IO.Path.Combine(Application.persistentDataPath, "pelna_trasa_w_toku.json")) + " → "
                        + (zbiegly ? "OK" : "BLAD"));
                    if (!zbiegly)
                    {
                        okPelna = false;
                    }
                    // Fewer than four card captures means the card did not reach its last stage,
                    // so full-route mode fails.
                    if (planszaZrzut < 4)
                    {
                        okPelna = false;
                        Debug.LogError("[kilkatest] BLAD — plansza przejścia " + i + " nie pokazała całej historii ("
                            + "zrzutów " + planszaZrzut + " z 4)");
                    }
                }
                Debug.Log("[kilkatest] przejście " + i + "/" + (n - 1) + " na " + plan[i] + ": "
                    + (okTeraz ? "OK po " + (t1p - tPop).ToString("0.0") + " s" : "BRAK")
                    + " · trasa teraz " + rmK.SelectedId
                    + (rmK.CurrentPath != null ? " (" + rmK.CurrentPath.TotalLength.ToString("0") + " m)" : ""));
                // A failed hand-over ends the loop. okPrzejscie then stays false, which skips the
                // wait for last-route telemetry and fails the final result.
                if (!okTeraz)
                {
                    okPrzejscie = false;
                    break;
                }
                // The next hand-over time is measured from this one, so each logged duration
                // covers only one transition.
                tPop = t1p;
                yield return new WaitForSeconds(3f);
                if (pelnaTest)
                {
                    if (ScreenFader.PlanszaTrwa) // plansza siedzi trzy sekundy i schodzi sama, także po ostatniej
                    {
                        okPelna = false;
                        Debug.LogError("[kilkatest] BLAD — plansza PEŁNEJ TRASY nie zeszła po starcie części " + (i + 1));
                    }
                    // licznik całości po przejściu: dystans musi stać na kilometrach TAKICH JAK PRZED częścią
                    FreeRidePanelHud licznik = UnityEngine.Object.FindFirstObjectByType<FreeRidePanelHud>(FindObjectsInactive.Include);
                    // A missing HUD or text gives -1, which fails the check whenever the earlier
                    // counters are non-negative. The shown distance, in km × 1000, must be at
                    // least DystansPrzed minus 15 m, and the time must be at least CzasPrzed minus
                    // 1 s.
                    float dystanszKm = licznik != null && licznik.distText != null ? PelnaLiczba(licznik.distText.text) : -1f;
                    float czasuS = licznik != null && licznik.totalTimeText != null ? PelnaSekundy(licznik.totalTimeText.text) : -1f;
                    bool liczniknapis = dystanszKm * 1000f >= KilkaTrasJazda.DystansPrzed - 15f
                        && czasuS >= KilkaTrasJazda.CzasPrzed - 1f;
                    Debug.Log("[kilkatest] PEŁNA TRASA panel po przejściu " + i + ": DYSTANS "
                        + dystanszKm.ToString("0.00") + " km, CZAS CAŁKOWITY " + czasuS.ToString("0")
                        + " s, licznik przed częścią " + KilkaTrasJazda.CzasPrzed.ToString("0") + " s / "
                        + KilkaTrasJazda.DystansPrzed.ToString("0") + " m → " + (liczniknapis ? "OK" : "BLAD"));
                    if (!liczniknapis)
                    {
                        okPelna = false;
                    }
                }
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(Application.persistentDataPath, "kilkatest-trasa" + (i + 1) + ".png"));
                yield return new WaitForSeconds(1f);
            }
            // czekamy na telemetrię z ostatniej trasy (Idx = n-1, Przejscie = false)
            float tTele = Time.realtimeSinceStartup;
            // Waits up to 60 s for telemetry from the last part, but only when every hand-over
            // passed.
            while (okPrzejscie && !teleOstatnia && Time.realtimeSinceStartup - tTele < 60f)
            {
                yield return new WaitForSeconds(0.25f);
            }
            Debug.Log("[kilkatest] przejście: " + (okPrzejscie
                ? "OK, razem " + (Time.realtimeSinceStartup - t0kilka).ToString("0.0") + " s"
                : "BRAK") + " · trasa teraz " + rmK.SelectedId + " · telemetria na ostatniej trasie " + teleOstatnia);
            yield return new WaitForSeconds(3f);
            // The result count is stored before the abort, so the loop below can wait up to 20 s
            // for at least one new result.
            int przed = results;
            if (pelnaTest)
            {
                Debug.Log("[kilkatest] PEŁNA TRASA przed końcem: licznik " + KilkaTrasJazda.CzasPrzed.ToString("0")
                    + " s / " + KilkaTrasJazda.DystansPrzed.ToString("0") + " m");
            }
            bridgeK.SendAbort();
            float t1 = Time.realtimeSinceStartup;
            while (results == przed && Time.realtimeSinceStartup - t1 < 20f)
            {
                yield return new WaitForSeconds(0.25f);
            }
            yield return new WaitForSeconds(3f);
            RideReport rrK = RideReport.Current;
            string tytul = rrK != null && rrK.title != null ? rrK.title.text : "";
            string chip = rrK != null && rrK.statusChip != null ? rrK.statusChip.text : "";
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(
                Application.persistentDataPath, "kilkatest-raport.png"));
            // The test passes only if every hand-over succeeded, last-route telemetry arrived and
            // there is at least one result per part. The report chip must also show the expected
            // text: "n/n CZĘŚCI" plus the title in full-route mode, or the count with
            // KilkaTras.TrasySlowo(n) otherwise.
            bool ok = okPrzejscie && teleOstatnia && results >= n
                && (pelnaTest
                    ? okPelna && chip.Contains(n + "/" + n + " CZĘŚCI") && tytul.Contains("PEŁNA TRASA")
                    : chip.Contains(n + " " + KilkaTras.TrasySlowo(n)));
            Debug.Log("[kilkatest] wyniki " + results + " z " + n + " · raport: „" + tytul + "” / „" + chip + "”"
                + " → " + (ok ? "OK" : "BLAD"));
            yield return new WaitForSeconds(1.5f);
            // The ride is discarded through the report UI when a report is open. Otherwise the
            // save decision is sent to the bridge directly.
            if (rrK != null)
            {
                rrK.UiDiscard();
            }
            else
            {
                bridgeK.SendSaveDecision(false, false, "", null, null, null);
            }
            Debug.Log("[kilkatest] NIE ZAPISUJ: jazda testowa nie idzie na konto");
            yield return new WaitForSeconds(2f);
            if (pelnaTest)
            {
                // nie-zapisz ma skasować też serię z dysku (w przeciwnym razie następny rozruch by ją wczytał)
                bool zostala = System.IO.File.Exists(System.IO.Path.Combine(Application.persistentDataPath, "pelna_trasa_w_toku.json"));
                Debug.Log("[kilkatest] PEŁNA TRASA: seria z dysku po NIE ZAPISUJ " + (zostala ? "ZOSTAŁA → BLAD" : "usunięta → OK"));
                if (zostala)
                {
                    ok = false;
                }
            }
            Application.Quit(ok ? 0 : 1);
        }

        /// <summary>
        /// Runs the FTP test with no real bridge traffic: every frame goes through InjectLocal. The
        /// sent "ftpmark" message is captured so it can be compared with the computed outcome.
        /// </summary>
        private IEnumerator FtpTestRoutine()
        {
            Screen.SetResolution(1920, 1200, FullScreenMode.Windowed);
            yield return new WaitForSeconds(3f);
            MainMenuController ctrlF = UnityEngine.Object.FindFirstObjectByType<MainMenuController>(FindObjectsInactive.Include);
            BridgeClient bridgeF = UnityEngine.Object.FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include);
            LoginGate logF = UnityEngine.Object.FindFirstObjectByType<LoginGate>(FindObjectsInactive.Include);
            if (logF != null && logF.loginRoot != null)
            {
                logF.loginRoot.SetActive(false);
            }
            GameObject hud0 = ctrlF != null ? ctrlF.hudCanvas : null;
            // Both the HUD and the result panel are looked up as components on the menu
            // controller's HUD canvas.
            FtpTestHud hud = hud0 != null ? hud0.GetComponent<FtpTestHud>() : null;
            FtpResultPanel results = hud0 != null ? hud0.GetComponent<FtpResultPanel>() : null;
            if (bridgeF == null || hud == null || results == null)
            {
                Debug.LogError("[ftptest] BLAD — brak BridgeClient/FtpTestHud/FtpResultPanel");
                Application.Quit(1);
                yield break;
            }
            if (hud0 != null)
            {
                hud0.SetActive(true);
            }
            if (ctrlF != null && ctrlF.menuRoot != null)
            {
                ctrlF.menuRoot.SetActive(false);
            }
            string ftpMarkJson = null;
            // Keeps the latest outgoing JSON that contains an "ftpmark" key, for the check after
            // finishing.
            bridgeF.OnSend += (json) =>
            {
                if (json.Contains("\"ftpmark\""))
                {
                    ftpMarkJson = json;
                }
            };
            // The run must begin before any frames are injected so the frames count toward it.
            FtpTestRun.Begin(GarvoRia.Ftp.FtpProtocol.Twentyone);
            CultureInfo inv = CultureInfo.InvariantCulture;
            int injected = 0;
            // Builds one telemetry frame with invariant-culture numbers, where distance equals t ×
            // 4.2 to match the fixed speed of 4.2. For example, t = 1.5 and power 200 give
            // "power":200, "d":6.3 and "t":1.5.
            System.Func<float, float, float, bool, string, string> frame = (tl, pw, cad, paused, reason) =>
                "{\"type\":\"telemetry\",\"power\":" + pw.ToString("0.#", inv)
                + ",\"power3s\":" + pw.ToString("0.#", inv)
                + ",\"cadence\":" + cad.ToString("0.#", inv) + ",\"hr\":150,\"v\":4.2,\"d\":"
                + (tl * 4.2f).ToString("0.#", inv)
                + ",\"t\":" + tl.ToString("0.0#", inv)
                + ",\"paused\":" + (paused ? "true" : "false")
                + ",\"pauseReason\":\"" + reason + "\""
                + ",\"finished\":false,\"progress\":0.1}";
            float tEnd = 840f;
            // 840 s at 0.5 s steps gives 1680 frames, each at exactly the target power and 90 rpm.
            // The loop yields one frame after every 120 frames, which is every 60 s of simulated
            // time.
            for (float t = 0.5f; t <= tEnd; t += 0.5f)
            {
                float target = WorkoutRun.TargetAt(t);
                bridgeF.InjectLocal(frame(t, target, 90f, false, ""));
                if (++injected % 120 == 0)
                {
                    yield return null; // co 60 s symulowanego czasu jedna klatka
                }
            }
            yield return null;
            yield return null;
            // A further 20 s follows at target power and 88 rpm, in 40 frames with no yield
            // between them.
            for (float t = tEnd + 0.5f; t <= tEnd + 20f; t += 0.5f)
            {
                bridgeF.InjectLocal(frame(t, WorkoutRun.TargetAt(t), 88f, false, ""));
            }
            yield return null;
            yield return null;
            bool warned = false;
            // Then comes 100 W at 40 rpm, one frame per rendered frame, for up to 28 frames until
            // the HUD refuses. A warning counts only if the warning box is visible before the
            // refusal.
            for (float t = tEnd + 20.5f; t <= tEnd + 34f; t += 0.5f)
            {
                bridgeF.InjectLocal(frame(t, 100f, 40f, false, ""));
                yield return null;
                if (!warned && hud.warnBox != null && hud.warnBox.activeSelf && !hud.DebugRefused)
                {
                    warned = true;
                    Debug.Log($"[ftptest] WARNING widoczny przy t={t:F1}");
                }
                if (hud.DebugRefused)
                {
                    break;
                }
            }
            yield return null;
            bool okWarn = warned;
            bool okRefused = hud.DebugRefused;
            // The target 40 s after the test block must be 75 W, within 0.5 W.
            float tailTarget = WorkoutRun.TargetAt(tEnd + 40f);
            bool okCooldown = Mathf.Abs(tailTarget - 75f) < 0.5f;
            // The run is finished through the UI, then one frame passes before LastOutcome is
            // read.
            hud.UiFinishNow();
            yield return null;
            bool okMark = ftpMarkJson != null;
            FtpOutcome run = FtpTestRun.LastOutcome;
            // The outcome must be valid and its FTP must equal FtpFromBest of the best one-minute
            // power, which must lie between 240 and 265 W. The sent mark must carry the same ftpW
            // value.
            bool okFtp = run != null && run.valid && run.ftpW == GarvoRia.Ftp.FtpTest.FtpFromBest(run.best1MinW)
                && run.best1MinW >= 240 && run.best1MinW <= 265;
            bool okMarkFtp = okMark && run != null && ftpMarkJson.Contains("\"ftpW\":" + run.ftpW);
            // A synthetic result message is injected so the result panel can appear, and its
            // visibility is checked after 1.5 s.
            bridgeF.InjectLocal("{\"type\":\"result\",\"timeSec\":" + (tEnd + 40f).ToString("0.#", inv)
                + ",\"distanceM\":3500,\"avgW\":180,\"maxW\":270,\"avgHr\":150,\"maxHr\":170,\"avgCadence\":85,\"wkg\":2.4,\"kg\":75,\"completed\":false}");
            yield return new WaitForSeconds(1.5f);
            bool visible = results.panel != null && results.panel.activeSelf;
            bool ok = okWarn && okRefused && okCooldown && okMark && okFtp && okMarkFtp && visible;
            Debug.Log($"[ftptest] warning={okWarn} refusal={okRefused} cooldown75={okCooldown} "
                + $"ftpmark={okMark} ftpSpojne={okFtp} markFtp={okMarkFtp} panel={visible} "
                + $"best={run?.best1MinW} ftp={run?.ftpW} → " + (ok ? "OK" : "BLAD"));
            if (!ok)
            {
                Debug.LogError("[ftptest] BLAD — szczegoly wyzej");
            }
            string png = System.IO.Path.Combine(Application.persistentDataPath, "ftptest-wynik.png");
            ScreenCapture.CaptureScreenshot(png);
            Debug.Log("[ftptest] zrzut panelu wyniku -> " + png);
            yield return new WaitForSeconds(2f);
            Application.Quit(ok ? 0 : 1);
        }

        /// <summary>
        /// Assigns the texture to every distinct material whose name starts with the key, and
        /// returns how many such materials were found. Materials that already used the texture are
        /// counted too.
        /// </summary>
        private static int ZastosujReelTex(string klucz, Texture2D texT, bool tylkoKolarze = false)
        {
            int ile = 0;
            HashSet<Material> widziane = new HashSet<Material>();
            Renderer[] renderery;
            // In rider-only mode, only active skinned mesh renderers are searched. Otherwise every
            // renderer is searched, including inactive ones.
            if (!tylkoKolarze)
            {
                renderery = UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            }
            else
            {
                renderery = UnityEngine.Object.FindObjectsByType<SkinnedMeshRenderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            }
            foreach (Renderer r in renderery)
            {
                // Shared materials are edited, so the change applies to every renderer that uses
                // them. The HashSet makes sure each material is handled only once.
                foreach (Material mat in r.sharedMaterials)
                {
                    if (mat == null || !mat.name.StartsWith(klucz) || !widziane.Add(mat))
                    {
                        continue;
                    }
                    if (mat.HasProperty("_BaseMap") && mat.GetTexture("_BaseMap") != texT)
                    {
                        mat.SetTexture("_BaseMap", texT);
                    }
                    if (mat.HasProperty("_MainTex") && mat.GetTexture("_MainTex") != texT)
                    {
                        mat.SetTexture("_MainTex", texT);
                    }
                    // The emission map is replaced only on materials that already have one.
                    if (mat.HasProperty("_EmissionMap") && mat.GetTexture("_EmissionMap") != null
                        && mat.GetTexture("_EmissionMap") != texT)
                    {
                        mat.SetTexture("_EmissionMap", texT);
                    }
                    ile++;
                }
            }
            return ile;
        }

        /// <summary>
        /// Reapplies every key and texture pair in reelTexy and ignores the returned counts.
        /// </summary>
        private void PonowReelTex(bool tylkoKolarze = false)
        {
            foreach ((string klucz, Texture2D tex) in reelTexy)
            {
                ZastosujReelTex(klucz, tex, tylkoKolarze);
            }
        }

        /// <summary>
        /// Returns the default when the index is past the end or the field does not parse. For
        /// example, ["a", "x"] with i = 1 returns the default.
        /// </summary>
        private static float ReelPole(string[] sp, int i, float def)
        {
            if (sp.Length <= i || !float.TryParse(sp[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
            {
                return def;
            }
            return v;
        }

        /// <summary>
        /// Parses reelRiders as ';'-separated entries of '|'-separated fields. The fields are name,
        /// dd, dv, wkg, suit, sport, "K" and appearance.
        /// </summary>
        private List<ReelRival> ReelRivals()
        {
            List<ReelRival> lista = new List<ReelRival>();
            if (string.IsNullOrEmpty(reelRiders))
            {
                return lista;
            }
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Ids start at 901 and go up only for accepted entries.
            int nextId = 901;
            foreach (string wpis in reelRiders.Split(';'))
            {
                string[] pola = wpis.Split('|');
                // Entries with fewer than two fields or a blank name are skipped.
                if (pola.Length < 2 || string.IsNullOrWhiteSpace(pola[0]))
                {
                    continue;
                }
                ReelRival rywal = new ReelRival
                {
                    id = nextId++,
                    name = pola[0].Trim(),
                    suit = pola.Length > 4 ? pola[4].Trim() : ""
                };
                // A field that does not parse leaves 0, because TryParse writes 0 on failure. This
                // also replaces the 3.2 wkg default when field 3 is present but invalid.
                float.TryParse(pola[1], NumberStyles.Float, inv, out rywal.dd);
                if (pola.Length > 2)
                {
                    float.TryParse(pola[2], NumberStyles.Float, inv, out rywal.dv);
                }
                rywal.wkg = 3.2f;
                if (pola.Length > 3)
                {
                    float.TryParse(pola[3], NumberStyles.Float, inv, out rywal.wkg);
                }
                string sport = pola.Length > 5 ? pola[5].Trim().ToLowerInvariant() : "";
                // An empty sport field falls back to reelSport. For example,
                // "Ala|120|0.5|3.8|red||K" uses reelSport and is marked as a woman.
                rywal.run = sport == "run" || (sport == "" && reelSport == "run");
                rywal.kobieta = pola.Length > 6 && pola[6].Trim().ToUpperInvariant() == "K";
                if (pola.Length > 7)
                {
                    rywal.wyg = ReelWyglad(pola[7]);
                }
                lista.Add(rywal);
            }
            return lista;
        }
    }
}
