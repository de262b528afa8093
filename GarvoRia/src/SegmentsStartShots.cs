/*
 * Drives a scripted ride through the app's menus and ride screens, feeding fake route data,
 * leaderboards and rider telemetry, and saves a PNG screenshot at each stage into a "startshot"
 * folder under BramevelPlatforma.Dane before quitting. Run sets SegmentsClient.Fake and
 * SegLiveBoard.Fake, shows the route browser and segment board, then loads routes and rides
 * through a climb, a sprint, a ride with segments off, a workout, a second route and the post-ride
 * report. Its local functions share the captured distance d, speed v, reported time tt and time
 * multiplier timeK. Drive advances these each frame and pushes a telemetry message through
 * BridgeClient.InjectLocal, so the rider moves by script rather than by sensors. The run exits
 * with code 1 if the route manager, menu, bridge, rider or path is missing, and with code 0 after
 * the last shot.
 */
using System.Collections;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Jeden start — ekrany odcinków po kolei: podgląd i rankingi trasy, tablica, karta przed podjazdem,
    /// odliczanie, podjazd, sprint, jazda bez odcinków, trening, Karkonosze i raport.
    /// Zrzuty → BramevelPlatforma.Dane/startshot/start-*.png, potem Quit(0).
    /// </summary>
    public static class SegmentsStartShots
    {
        public const string Flag = "-garvoria-startshot";

        /// <summary>
        /// Builds the fake response for "karkonoska": a 23100 m loop with no lead-in and three
        /// segments (a full lap, a 1450 m climb at 14.1% with a stored personal result, and a
        /// sprint). Step 7 installs it as SegmentsClient.Fake, and FakeBoard reads its kom, riders
        /// and me fields.
        /// </summary>
        static SegRouteResp Karkonosze()
        {
            return new SegRouteResp
            {
                route = "karkonoska",
                name = "KARKONOSKA",
                lead_in_m = 0,
                loop_m = 23100,
                logged = true,
                segments = new SegDto[]
                {
                    new SegDto
                    {
                        // The lap and the sprint set no time in their SegMe, so FakeBoard gives
                        // them no personal row. The climb's speeds match its times: 1450 m in
                        // 702.3 s is 2.065 m/s, or 7.4 km/h.
                        id = "karkonoska-okr", type = "lap", name = "Okrążenie",
                        start_m = 0, end_m = 23100, length_m = 23100, riders = 9,
                        kom = new SegKom { time_ms = 3702000, name = "Ewa Kalinowska", kmh = 22.5f },
                        me = new SegMe(),
                    },
                    new SegDto
                    {
                        id = "karkonoska-pod1", type = "climb", name = "Podjazd",
                        start_m = 9955, end_m = 11405, length_m = 1450, riders = 8, gain_m = 204.9f, grade = 14.1f,
                        kom = new SegKom { time_ms = 618400, name = "Igor Brzozowski", kmh = 8.4f },
                        me = new SegMe { time_ms = 702300, rank = 4, kmh = 7.4f, w = 301, wkg = 3.38f },
                    },
                    new SegDto
                    {
                        id = "karkonoska-sprint", type = "sprint", name = "Sprint",
                        start_m = 22230, end_m = 22810, length_m = 580, riders = 7,
                        kom = new SegKom(),
                        me = new SegMe(),
                    },
                },
            };
        }

        /// <summary>
        /// The order of steps matters: the fakes are installed before any board or route is shown,
        /// and LoadRoute must finish before TeleportTo and Drive are used. Most waits use real
        /// time, so they still run if Time.timeScale is changed.
        /// </summary>
        public static IEnumerator Run()
        {
            // The 6 s pause comes before any UI is looked up or changed.
            DyscyplinaGry.UstawTymczasowo(GarvoRia.Core.Dyscyplina.Droga);
            yield return new WaitForSecondsRealtime(6f);

            string dir = Path.Combine(BramevelPlatforma.Dane, "startshot");
            Directory.CreateDirectory(dir);
            // Earlier start-*.png files are deleted, so the folder holds only this run's shots.
            foreach (var old in Directory.GetFiles(dir, "start-*.png")) File.Delete(old);

            // Later steps index segments[1], [2] and [3] of this route, so it must contain at
            // least four segments.
            var route = SegmentsShots.SierakowFilm();
            SegmentsClient.Fake = route;
            var pod1 = route.segments[1];           // Pierwszy podjazd

            string[] names = { "Igor Brzozowski", "Ewa Kalinowska", "Piotr Jasiński", "Łukasz Malinowski",
                "Agata Czerwińska", "Filip Dąbrowski", "Jakub Sadowski", "Monika Borkowska",
                "Wojciech Górski", "Dawid Kołodziej" };
            // Times in milliseconds, in ascending order to match ranks 1–10. Speed is length over
            // seconds times 3.6; for example, a 1000 m segment in 205809 ms gives 1000 / 205.809 ×
            // 3.6 ≈ 17.5 km/h.
            int[] times = { 205809, 209500, 213200, 217900, 223600, 226100, 229800, 233500, 238000, 241300 };
            var forRank = new System.Collections.Generic.List<SegBoardItem>();
            for (int i = 0; i < names.Length; i++)
                forRank.Add(new SegBoardItem { rank = i + 1, name = names[i], time_ms = times[i], kmh = pod1.length_m / (times[i] / 1000f) * 3.6f });
            // Every board request from here on is answered by the local FakeBoard below, which
            // also reads the names, times and pod1 captured here.
            SegLiveBoard.Fake = FakeBoard;
            SegToast.SortBoost = 0;

            var menu = Object.FindFirstObjectByType<MainMenuController>(FindObjectsInactive.Include);
            var login = Object.FindFirstObjectByType<LoginGate>(FindObjectsInactive.Include);
            // Hides login, sensors and account panels and the FPS counter, and shows only the main
            // menu root before the first shot.
            if (login != null && login.loginRoot != null) login.loginRoot.SetActive(false);
            if (menu != null)
            {
                if (menu.sensorsPanel != null) menu.sensorsPanel.SetActive(false);
                if (menu.accountPanel != null) menu.accountPanel.SetActive(false);
                if (menu.menuRoot != null) menu.menuRoot.SetActive(true);
            }
            if (menu != null && menu.fpsCounter != null) menu.fpsCounter.gameObject.SetActive(false);
            yield return new WaitForSecondsRealtime(1f);

            // 1) ranking trasy (hub)
            var browser = Object.FindFirstObjectByType<RouteBrowser>(FindObjectsInactive.Include);
            // Step 1 runs only if the browser, its catalog entries and the rankings panel all
            // exist; otherwise it is skipped and the run goes straight to route loading.
            if (browser != null && browser.catalog != null && browser.catalog.entries != null
                && SegmentsBootstrap.RouteRankings != null)
            {
                browser.gameObject.SetActive(true);
                yield return new WaitForSecondsRealtime(0.8f);
                var cycles = browser.catalog.Cycles();
                int sierIdx = -1;
                for (int i = 0; i < browser.catalog.entries.Length; i++)
                    if (browser.catalog.entries[i].routeId == "sierakow") sierIdx = i;
                if (sierIdx >= 0)
                {
                    // IndexOf returns -1 if the entry's cycle is not in Cycles(); Mathf.Max then
                    // opens the first cycle instead.
                    browser.OpenCycle(Mathf.Max(0, cycles.IndexOf(browser.catalog.entries[sierIdx].cycle)));
                    yield return new WaitForSecondsRealtime(0.6f);
                    browser.SelectRoute(sierIdx);
                    yield return new WaitForSecondsRealtime(0.8f);
                    yield return Shot(dir, "start-0-trasa-podglad");
                    SegmentsBootstrap.RouteRankings.SetOpen(true);
                    yield return new WaitForSecondsRealtime(1.2f);
                    yield return Shot(dir, "start-1-trasa-rankingi");

                    // 2) tablica wyników odcinka
                    var board = EventsBootstrap.Board;
                    if (board != null)
                    {
                        // ShowSegment opens the board for the climb; DebugShowBoard below fills it
                        // with rows.
                        board.ShowSegment(pod1.id, "RANKINGI · TRIATHLON W SIERAKOWIE", pod1.name,
                            Odcinki.Facts(pod1) + " · najszybszy przejazd każdego zawodnika · średnią moc i W/kg widzisz tylko swoje", null);
                        yield return new WaitForSecondsRealtime(0.4f);
                        var rows = new System.Collections.Generic.List<EvBoardRow>();
                        for (int k = 0; k < 8; k++)
                        {
                            bool mine = k == 4;
                            // Eight rows with the player's own row at index 4: rows 0–3 take
                            // forRank[0..3], and rows 5–7 take forRank[4..6] through src = k - 1.
                            // The player's 221400 ms falls between 217900 and 223600, so rank 5
                            // keeps the times in ascending order.
                            int src = k < 4 ? k : k - 1;
                            int ms = mine ? 221400 : forRank[src].time_ms;
                            // Formatted with the invariant culture and then '.' swapped for ',',
                            // so the board always shows a decimal comma, e.g. "17.5" becomes
                            // "17,5".
                            string kmh = (pod1.length_m / (ms / 1000f) * 3.6f).ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',');
                            rows.Add(new EvBoardRow
                            {
                                uid = k + 1,
                                me = mine ? 1 : 0,
                                st = "fin",
                                cells = new[]
                                {
                                    (k + 1).ToString(),
                                    mine ? "Konrad Wilczek" : names[src],
                                    Odcinki.Fmt(ms),
                                    kmh,
                                    mine ? "286 W" : "-",
                                    mine ? "3,2" : "-",
                                    (21 + k).ToString() + ".09.2026",
                                },
                            });
                        }
                        // my_index must match the row built with mine = true, which is index 4.
                        board.DebugShowBoard(new EvBoardResp
                        {
                            ok = true,
                            title = pod1.name,
                            columns = SegmentsShots.BoardCols(),
                            rows = rows.ToArray(),
                            my_index = 4,
                        }, false);
                        yield return new WaitForSecondsRealtime(0.8f);
                        yield return Shot(dir, "start-2-tablica");
                        board.Hide();
                    }
                    // Closes the rankings panel even when no board was found.
                    SegmentsBootstrap.RouteRankings.SetOpen(false);
                }
                browser.gameObject.SetActive(false);
            }

            // RouteManager is found without including inactive objects, unlike the menu and
            // bridge. If any of the three is missing, the run logs an error and quits with code 1.
            var rm = Object.FindFirstObjectByType<RouteManager>();
            menu = Object.FindFirstObjectByType<MainMenuController>(FindObjectsInactive.Include);
            var bridge = Object.FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include);
            if (rm == null || menu == null || bridge == null) { Debug.LogError("[startshot] brak RouteManagera / menu / mostka"); Application.Quit(1); yield break; }
            var live = SegmentsBootstrap.Live;
            // d is metres along the route, v is speed in m/s, tt is the time sent in telemetry,
            // and timeK is simulated seconds per real second. Drive and Telemetry capture these
            // variables, so each assignment in Run changes the next telemetry frame.
            float d = 0f, tt = 900f, v = 8f, timeK = 1f;
            var ic = CultureInfo.InvariantCulture;
            yield return LoadRoute("sierakow");

            if (rm.rider == null || rm.CurrentPath == null) { Debug.LogError("[startshot] brak ridera / trasy"); Application.Quit(1); yield break; }

            // 3) karta przed podjazdem, odliczanie, podjazd
            d = pod1.start_m - 170f;
            v = 8f;
            timeK = 1f;
            rm.rider.TeleportTo(d);
            // Drive ends when its condition holds or its time limit runs out. A timeout is not an
            // error, so the shot is taken either way.
            yield return Drive(() => live.Next.on && live.Next.seg == pod1 && live.Next.distM < 80f, 30f);
            Debug.Log(string.Format("[startshot] karta przed podjazdem: uzbrojona sama = {0}", live.Next.armed));
            yield return Shot(dir, "start-3-przed-podjazdem");
            yield return Drive(() => live.Next.on && live.Next.etaS < 2.9f, 20f);
            yield return Shot(dir, "start-4-odliczanie");
            yield return Drive(() => live.Current.on, 10f);
            // Drive with a condition that is never true rides for exactly the given time. Unlike
            // WaitForSecondsRealtime, it keeps sending telemetry, so the rider keeps moving.
            yield return Drive(() => false, 1f);
            yield return Shot(dir, "start-4a-podjazd-start");
            yield return Drive(() => SegClimbHud.Showing, 15f);
            yield return Drive(() => false, 1.2f);
            Debug.Log(string.Format("[startshot] podjazd pełny: skala {0:F2}, panel {1}", SegPanele.Skala, SegClimbHud.Showing));
            yield return Shot(dir, "start-4b-podjazd-pelny");
            yield return Drive(() => false, 6f);

            // timeK = 4 runs simulated time four times faster. A ratioTarget of -0.04 makes Drive
            // adjust the speed so live.Current.ratio settles near that value; the later red shot
            // uses 0.12.
            timeK = 4f;
            yield return Drive(() => d > pod1.start_m + 0.38f * pod1.length_m, 60f, -0.04f);
            yield return Drive(() => false, 0.8f, -0.04f);
            Debug.Log(string.Format("[startshot] podjazd zielony: ratio {0:F3}, prognoza {1:F1} s, rekord {2:F1} s, panel {3}",
                live.Current.ratio, live.Current.projectedS, live.Current.recordS, SegClimbHud.Showing));
            yield return Shot(dir, "start-5-podjazd-zielony");

            yield return Drive(() => d > pod1.start_m + 0.8f * pod1.length_m, 90f, 0.12f);
            yield return Drive(() => false, 0.8f, 0.12f);
            Debug.Log(string.Format("[startshot] podjazd czerwony: ratio {0:F3}, na żywo {1}", live.Current.ratio, SegLiveBoard.Showing));
            yield return Shot(dir, "start-6-podjazd-czerwony");

            yield return Drive(() => d > pod1.end_m - 110f, 60f, 0.02f);
            yield return Drive(() => false, 0.6f, 0.02f);
            yield return Shot(dir, "start-6b-meta-blisko");

            v = 9f;
            // Rides at 9 m/s until the climb ends, then returns to real-time speed for the result
            // shot.
            yield return Drive(() => !live.Current.on, 60f);
            timeK = 1f;
            yield return Drive(() => false, 1.2f);
            yield return Shot(dir, "start-7-szczyt-wynik");

            // 4) sprint
            var spr = route.segments[3];
            d = spr.start_m - 160f;
            v = 9f;
            timeK = 1f;
            rm.rider.TeleportTo(d);
            yield return Drive(() => live.Current.on || live.Watch.on, 40f);
            yield return Drive(() => false, 1.4f);
            yield return Shot(dir, "start-7a-sprint-pelny");
            yield return Drive(() => d > spr.start_m + 0.55f * spr.length_m, 60f);
            yield return Drive(() => false, 0.6f);
            Debug.Log(string.Format("[startshot] sprint: tablica {0}, na żywo {1} {2}, do mety {3:F0} m",
                SegLiveBoard.Showing, live.Watch.on, live.Watch.seg != null ? live.Watch.seg.id : "-", live.Watch.lenM - live.Watch.coveredM));
            yield return Shot(dir, "start-7b-sprint-do-mety");
            // Waits until the sprint watch turns off, so it does not carry into the next step.
            yield return Drive(() => !live.Watch.on, 30f);

            // 5) jazda z wyłączonymi odcinkami
            var pod2 = route.segments[2];
            var opts = GarvoRia.Core.RideOpts.Standard();
            // With segments switched off, the log lines show whether the prompt, climb panel, live
            // board, toast or results still appear on and after the second climb.
            opts.SegsOff = true;
            RideOptions.SetActive(opts);
            d = pod2.start_m - 160f;
            v = 7.5f;
            tt = 5f;
            rm.rider.TeleportTo(d);
            yield return Drive(() => false, 1.5f);
            timeK = 3f;
            yield return Drive(() => d > pod2.start_m + 0.55f * pod2.length_m, 60f);
            yield return Drive(() => false, 0.6f);
            Debug.Log(string.Format("[startshot] bez odcinków na podjeździe: karta {0}, panel podjazdu {1}, tablica {2}",
                SegmentsBootstrap.Prompt.Visible, SegClimbHud.Showing, SegLiveBoard.Showing));
            yield return Shot(dir, "start-8-bez-odcinkow");
            // Rides 15 m past the end of the climb so any summit message has a chance to appear.
            yield return Drive(() => d > pod2.end_m + 15f, 60f);
            timeK = 1f;
            yield return Drive(() => false, 1f);
            Debug.Log(string.Format("[startshot] bez odcinków na szczycie: komunikat {0}, panel podjazdu {1}, czasów {2}",
                live.Toast.IsShowing, SegClimbHud.Showing, live.Results.Count));
            yield return Shot(dir, "start-9-bez-odcinkow-szczyt");

            // 6) trening na podjeździe
            RideOptions.SetActive(GarvoRia.Core.RideOpts.Standard());
            // Three repeats of 600 s at 230 W followed by 300 s at 140 W, 2700 s in total.
            var workout = new WorkoutDef
            {
                id = "startshot",
                name = "Sweet spot 3×10",
                blocks = new[]
                {
                    new WorkoutBlock
                    {
                        type = 2,
                        reps = 3,
                        segs = new[] { new WorkoutSeg { dur = 600, w = 230 }, new WorkoutSeg { dur = 300, w = 140 } },
                    },
                },
            };
            // The workout is armed before the teleport so the approach card appears with the
            // workout bar on screen. It is disarmed after the climb shot, so later steps ride
            // without it.
            WorkoutRun.Arm(workout);
            d = pod1.start_m - 170f;
            v = 8f;
            tt = 5f;
            timeK = 1f;
            rm.rider.TeleportTo(d);
            yield return Drive(() => live.Next.on && live.Next.seg == pod1 && live.Next.distM < 80f, 30f);
            yield return Drive(() => false, 0.6f);
            Debug.Log(string.Format("[startshot] trening: karta {0}, uzbrojona sama = {1}, karty niżej o {2:F0} (pod belką celu)",
                SegmentsBootstrap.Prompt.Visible, live.Next.armed, SegUi.Shift()));
            yield return Shot(dir, "start-12-trening-karta");
            yield return Drive(() => live.Current.on, 20f);
            timeK = 3f;
            yield return Drive(() => d > pod1.start_m + 0.4f * pod1.length_m, 60f);
            timeK = 1f;
            yield return Drive(() => false, 0.8f);
            Debug.Log(string.Format("[startshot] trening na podjeździe: panel podjazdu {0}, tablica {1}, rządek intensywności do y {2:F0}",
                SegClimbHud.Showing, SegLiveBoard.Showing, SegUi.LeftBottom()));
            yield return Shot(dir, "start-13-trening-podjazd");
            WorkoutRun.Disarm();

            // 7) Karkonosze
            var karkonosze = Karkonosze();
            SegmentsClient.Fake = karkonosze;
            yield return LoadRoute("karkonoska");
            var kp = karkonosze.segments[1];
            // LoadRoute does not report failure, so step 7 runs only if a path exists and the
            // selected index is this route; otherwise it is skipped.
            if (rm.CurrentPath != null && System.Array.IndexOf(rm.routeIds, "karkonoska") == rm.Selected)
            {
                // From 30 m before the climb to 45% of 1450 m is 682.5 m. At 3.2 m/s that is about
                // 213 s of simulated time, or about 43 s at timeK = 5 when frames stay under 0.05
                // s. This fits the 90 s limit.
                d = kp.start_m - 30f;
                v = 3.2f;
                tt = 5f;
                rm.rider.TeleportTo(d);
                yield return Drive(() => false, 2f);
                timeK = 5f;
                yield return Drive(() => d > kp.start_m + 0.45f * kp.length_m, 90f);
                timeK = 1f;
                yield return Drive(() => false, 1f);
                yield return Shot(dir, "start-11-karkonosze");
            }

            // 8) raport po jeździe
            bridge.InjectLocal("{\"type\":\"result\",\"completed\":true,\"distanceM\":23100,\"timeSec\":1500,\"avgW\":224,\"maxW\":402,\"avgHr\":143,\"maxHr\":161,\"avgCadence\":88,\"wkg\":2.52}");
            yield return new WaitForSecondsRealtime(2f);
            yield return Shot(dir, "start-10-raport");

            Debug.Log("[startshot] zrzuty gotowe → " + dir);
            yield return new WaitForSecondsRealtime(0.5f);
            // The local functions below are declared here, not run here. In the Unity editor,
            // Application.Quit has no effect.
            Application.Quit(0);

            // Looks the id up in whatever SegmentsClient.Fake holds at call time, so it follows
            // the switch to the second route; if ids repeat, the last match wins. Only pod1 uses
            // the fixed times. Other segments get kom × (1 + 0.018 j + 0.0012 j²); for a kom of
            // 618400 ms and j = 3, that is 618400 × 1.0648 ≈ 658472 ms.
            SegBoardResp FakeBoard(string id)
            {
                SegRouteResp fake = SegmentsClient.Fake;
                SegDto seg = null;
                if (fake != null && fake.segments != null)
                    foreach (var s in fake.segments)
                        if (s != null && s.id == id) seg = s;
                // Fallbacks when the segment or its values are missing: a 120 s record, a 1000 m
                // length and, below, 20 riders. The personal row is null unless a positive time is
                // stored.
                int komMs = seg != null && seg.kom != null && seg.kom.time_ms > 0 ? seg.kom.time_ms : 120000;
                float lenM = seg != null && seg.length_m > 0 ? seg.length_m : 1000f;
                var list = new System.Collections.Generic.List<SegBoardItem>();
                for (int j = 0; j < names.Length; j++)
                {
                    int t = id == pod1.id ? times[j] : Mathf.RoundToInt(komMs * (1f + j * 0.018f + j * j * 0.0012f));
                    list.Add(new SegBoardItem { rank = j + 1, name = names[j], time_ms = t, kmh = lenM / (t / 1000f) * 3.6f });
                }
                return new SegBoardResp
                {
                    ok = true,
                    logged = true,
                    riders = seg != null && seg.riders > 0 ? seg.riders : 20,
                    list = list.ToArray(),
                    me = seg == null || seg.me == null || seg.me.time_ms <= 0
                        ? null
                        : new SegBoardItem { rank = seg.me.rank, time_ms = seg.me.time_ms, kmh = seg.me.kmh },
                };
            }

            // Power is round(90 + 22 v), so 8 m/s gives 266 W and 3.2 m/s gives 160 W. Speed,
            // distance and time use the invariant culture, so the JSON always gets a decimal
            // point, not a comma.
            string Telemetry()
            {
                return "{\"type\":\"telemetry\",\"power\":" + Mathf.RoundToInt(90f + v * 22f).ToString()
                    + ",\"power3s\":" + Mathf.RoundToInt(90f + v * 22f).ToString()
                    + ",\"cadence\":88,\"hr\":156,\"v\":" + v.ToString("F2", ic)
                    + ",\"d\":" + d.ToString("F2", ic)
                    + ",\"t\":" + tt.ToString("F2", ic)
                    + ",\"paused\":false,\"pauseReason\":\"\",\"finished\":false,\"progress\":0.5,\"kg\":89,\"gear\":16,\"grade\":0,\"powerAge\":40}";
            }

            // Each frame moves d by v × dt and tt by dt, then injects one telemetry message. It
            // yields null so the app processes that message before the next step.
            IEnumerator Drive(System.Func<bool> done, float maxSec, float? ratioTarget = null)
            {
                float s0 = Time.realtimeSinceStartup;
                while (!done() && Time.realtimeSinceStartup - s0 < maxSec)
                {
                    // Frame time is capped at 0.05 s before scaling, so one slow frame cannot jump
                    // the rider far; at timeK = 4, a step is at most 0.2 s, or 1.6 m at 8 m/s.
                    float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f) * timeK;
                    if (ratioTarget.HasValue && live.Current.on && live.Current.recordS > 0f)
                        v = Mathf.Clamp(v * (1f + (live.Current.ratio - ratioTarget.Value) * 2.5f * dt), 2f, 18f);
                    d += v * dt;
                    tt += dt;
                    bridge.InjectLocal(Telemetry());
                    yield return null;
                }
            }

            // An unknown id only logs an error and returns, leaving the current route in place.
            IEnumerator LoadRoute(string id)
            {
                int routeIdx = System.Array.IndexOf(rm.routeIds, id);
                if (routeIdx < 0)
                {
                    Debug.LogError("[startshot] brak trasy " + id);
                    yield break;
                }
                // Opens free ride, selects the route, then waits up to 90 s for the manager to be
                // ready, the selection to match, a path to exist and the HUD to be active. It
                // presses free ride again at 4, 8, 12… s while waiting. A timeout is not reported.
                menu.UiFreeRide();
                yield return new WaitForSecondsRealtime(1.2f);
                rm.Select(routeIdx);
                float t0 = Time.realtimeSinceStartup;
                float nextClick = 4f;
                while ((!rm.Ready || rm.Selected != routeIdx || rm.CurrentPath == null || rm.hud == null || !rm.hud.gameObject.activeInHierarchy)
                       && Time.realtimeSinceStartup - t0 < 90f)
                {
                    if (Time.realtimeSinceStartup - t0 >= nextClick)
                    {
                        menu.UiFreeRide();
                        nextClick += 4f;
                    }
                    yield return null;
                }
                // After loading, it hides the login gate if it is showing again, builds the path,
                // enables the rider, marks the bridge as locally connected and hides the FPS
                // counter again.
                var gate = Object.FindFirstObjectByType<LoginGate>(FindObjectsInactive.Include);
                if (gate != null && gate.loginRoot != null && gate.loginRoot.activeSelf) gate.loginRoot.SetActive(false);
                if (rm.CurrentPath != null) rm.CurrentPath.Build();
                if (rm.rider != null) rm.rider.enabled = true;
                bridge.MarkLocalConnected();
                if (menu.fpsCounter != null) menu.fpsCounter.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Waits for the end of the frame so the capture contains the fully rendered frame. The 0.4
        /// s pause afterwards gives the capture time before the caller changes the scene.
        /// </summary>
        static IEnumerator Shot(string dir, string name)
        {
            yield return new WaitForEndOfFrame();
            string p = Path.Combine(dir, name + ".png");
            ScreenCapture.CaptureScreenshot(p);
            yield return new WaitForSecondsRealtime(0.4f);
            Debug.Log("[startshot] zrzut " + p);
        }
    }
}
