/*
 * Builds deterministic UI states for numbered screenshots 80–99. Przygotuj routes a number to one
 * scene coroutine. Each scene writes the shared static Nazwa, shows or hides the login, menu and
 * HUD objects, and feeds fabricated data so the screen always looks the same: bridge JSON
 * messages, a synthetic ride result or a fixed workout library. Waits between steps give panels
 * time to build before the next call uses them. Scene 98 also runs a click test that raycasts
 * through the EventSystem and logs, for each login element, whether it was hit and whether the
 * expected effect happened.
 */
using System.Collections;
using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using GarvoRia.Core;

namespace GarvoRia
{
    /// <summary>
    /// Pomocnicy zrzutów ekranów UI (zrzuty 80–99).
    /// </summary>
    public static class EkranyZrzuty
    {
        /// <summary>
        /// Shared by every scene: each scene overwrites it, and Przygotuj logs it when the scene
        /// ends. The default case also overwrites it, so this initial value survives only until the
        /// first call.
        /// </summary>
        public static string Nazwa = "ui-80-ekrany";

        /// <summary>
        /// Looks for an exact, case-sensitive match against whole command-line arguments, including
        /// the executable path. A value attached to the flag, such as "-garvoria-jedz=1", does not
        /// match.
        /// </summary>
        static bool Flaga(string f)
        {
            return System.Array.IndexOf(System.Environment.GetCommandLineArgs(), f) >= 0;
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator whatever the system locale is, so
        /// the JSON built from these strings stays parseable. The format keeps at most three
        /// decimals and drops trailing zeros: 2.9 gives "2.9", 1268 gives "1268" and 0.12345 gives
        /// "0.123".
        /// </summary>
        static string F(float v)
        {
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        // ---------- dystrybutor: runda_N, host = MainMenuController ----------

        public static IEnumerator Przygotuj(int nr, MonoBehaviour host,
                                            MainMenuController ctrl, GameObject hud,
                                            GameObject menuCanvas, LoginGate gate)
        {
            // Numbers that share a case are passed on so the scene can choose its variant. A
            // nested IEnumerator is yielded, so Przygotuj waits for the scene to finish before it
            // logs the name. An unknown number sets a failure name and logs an error, but still
            // reaches the final log line.
            switch (nr)
            {
                case 80: yield return Pauza(host, ctrl, hud, gate); break;
                case 81: case 82: yield return Raport(nr, hud, menuCanvas, gate); break;
                case 83: case 84: case 85:
                    yield return Ustawienia(nr, ctrl, menuCanvas, gate); break;
                case 86: case 99: yield return Treningi(nr, ctrl, menuCanvas, gate); break;
                case 87: yield return Czujniki(nr, ctrl, menuCanvas, gate); break;
                case 88: case 89: case 90:
                    yield return Profil(nr, ctrl, menuCanvas, gate); break;
                case 91: case 92: yield return Dyscyplina(nr, ctrl, menuCanvas, gate); break;
                case 93: case 97: yield return Wydarzenia(nr, ctrl, menuCanvas, gate); break;
                case 94: case 95: yield return Garaz(nr, ctrl, menuCanvas, gate); break;
                case 96: case 98: yield return Logowanie(nr, menuCanvas, gate); break;
                default:
                    Nazwa = "ui-" + nr + "-ekrany-brak";
                    Debug.LogError("[ekrany] zrzut " + nr + ": brak stanu");
                    break;
            }
            Debug.Log("[ekrany] zrzut " + Nazwa);
        }

        /// <summary>
        /// Builds one telemetry message by string concatenation. For running, kad goes out as "spm"
        /// and "cadence" is forced to 0. For cycling, kad goes out as "cadence" and no sport field
        /// is sent. "power3s" repeats power, and "rd" repeats d. v is forced to 0 while paused, and
        /// pauseReason is "manual" when paused or empty otherwise. Progress, weight, gear, grade
        /// and powerAge are fixed. Example, cycling with t=1, d=8, moc=200:
        /// …"power":200,"power3s":200,"cadence":87,…"v":8,"d":8,"rd":8,"t":1,"paused":false….
        /// </summary>
        static string Telemetria(bool bieg, float t, float d, float moc, float hr,
                                 float kad, float v, bool pauza)
        {
            return "{\"type\":\"telemetry\"" +
                (bieg ? ",\"sport\":\"run\",\"spm\":" + F(kad) : "") +
                ",\"power\":" + F(moc) + ",\"power3s\":" + F(moc) +
                ",\"cadence\":" + F(bieg ? 0f : kad) +
                ",\"hr\":" + F(hr) + ",\"v\":" + F(pauza ? 0f : v) +
                ",\"d\":" + F(d) + ",\"rd\":" + F(d) + ",\"t\":" + F(t) +
                ",\"paused\":" + (pauza ? "true,\"pauseReason\":\"manual\""
                                        : "false,\"pauseReason\":\"\"") +
                ",\"finished\":false,\"progress\":0.5,\"kg\":75,\"gear\":12," +
                "\"grade\":1.2,\"powerAge\":40}";
        }

        // ------------------ 80: pauza ------------------

        // Zrzut 80: jedzie 1268 s, następnie JAWNA pauza. Nie polegamy na ręcznej
        // przerwie pedałowania — wstrzyknięcia kończą się, a pauza jest wysyłana ponownie.
        static IEnumerator Pauza(MonoBehaviour host, MainMenuController ctrl,
                                 GameObject hud, LoginGate gate)
        {
            // Hides login, menu, sensors and account so that only the HUD stays visible.
            Nazwa = "ui-80-pauza";
            if (hud != null) hud.SetActive(true);
            if (gate != null && gate.loginRoot != null) gate.loginRoot.SetActive(false);
            if (ctrl != null && ctrl.menuRoot != null) ctrl.menuRoot.SetActive(false);
            if (ctrl != null && ctrl.sensorsPanel != null) ctrl.sensorsPanel.SetActive(false);
            if (ctrl != null && ctrl.accountPanel != null) ctrl.accountPanel.SetActive(false);
            // Gives the newly activated HUD a second to initialise before its components are
            // looked up.
            yield return new WaitForSeconds(1.0f);
            HudV3Controller hc = hud != null ? hud.GetComponent<HudV3Controller>() : null;
            // Includes inactive objects, so a bridge on a disabled object is still found.
            BridgeClient br = UnityEngine.Object.FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include);
            if (hc == null || br == null)
            {
                Debug.LogError("[ekrany] pauza: brak HudV3Controller albo BridgeClient");
                yield break;
            }
            // Hides the overlay so the injected ride becomes visible.
            if (hc.waitingOverlay != null) hc.waitingOverlay.SetActive(false);
            // The sport decides the speed, the cadence field and whether power is sent.
            bool bieg = DyscyplinaGry.BiegTejJazdy;
            // The connection is marked and the devices message goes out before any telemetry, so
            // the HUD has sensor state when samples start to arrive.
            br.MarkLocalConnected();
            br.InjectLocal("{\"type\":\"devices\",\"panelVersion\":\"1.1.6\"," +
                "\"rideOpts\":1,\"kilka\":1,\"woSkip\":1,\"pauseBtn\":1,\"run\":1," +
                "\"trainerStatus\":\"connected\",\"trainerName\":\"TRENAZER\"," +
                "\"trainerKind\":\"FTMS\",\"trainerErg\":\"yes\"," +
                "\"hrStatus\":\"connected\",\"hrName\":\"PULSOMETR\"}");
            // This value is both the reported speed and the distance added per simulated second.
            // At t=1268 the distance is 1268 × 8 = 10144 for cycling, or about 3677 for running.
            float v = bieg ? 2.9f : 8.0f;
            float d = 0f;
            int n = 0;
            for (float t = 1f; t <= 1268f; t += 1f)
            {
                d += v;
                // u runs from just above 0 up to 1 across the ride. It drives the slow shape of
                // power and heart rate.
                float u = t / 1268f;
                // Power is a base of 190 W, plus a slow sine of ±26, plus a 60 W block while u is
                // between 0.2 and 0.36, plus a fast ±18 ripple. At t=400, u≈0.316, so the block
                // applies.
                float moc = 190f + 26f * Mathf.Sin(u * 9f) +
                            (u > 0.2f && u < 0.36f ? 60f : 0f) +
                            18f * Mathf.Sin(t * 0.7f);
                // Heart rate climbs from about 138 to 152, with a ±5 wobble.
                float hr = 138f + 14f * u + 5f * Mathf.Sin(u * 11f);
                float kad = bieg ? 168f + 3f * Mathf.Sin(t * 0.3f) : 87f + 4f * Mathf.Sin(t * 0.21f);
                // Running samples carry power 0.
                br.InjectLocal(Telemetria(bieg, t, d, bieg ? 0f : moc, hr, kad, v, false));
                // Yields one frame after every 150 samples, so the 1268 injections are spread over
                // 8 frames instead of one.
                if (++n % 150 == 0) yield return null;
            }
            yield return new WaitForSeconds(0.3f);
            // Dziennik (saga) jest w MENU, nie w HUD-zie jazdy — otwórz je jak przy
            // prawdziwym odebraniu pauzy, żeby w obrazie nie zostawał stary ekran.
            if (hc.menuPanel != null && !hc.menuPanel.activeSelf) hc.UiToggleMenu();
            // Started on the host rather than yielded, so the paused stream keeps running after
            // Pauza returns. It continues from the final time and distance of the ride.
            host.StartCoroutine(Pompa(br, bieg, 1268f, d));
            yield return new WaitForSeconds(1.2f);
        }

        /// <summary>
        /// For 12 s of unscaled time, sends a paused sample every 0.4 s, about 30 messages, with
        /// power, cadence and speed at 0 and heart rate at 131. Real-time waits keep this pace even
        /// when Time.timeScale is 0. The loop ends early if the bridge is destroyed.
        /// </summary>
        static IEnumerator Pompa(BridgeClient br, bool bieg, float t, float d)
        {
            float koniec = Time.unscaledTime + 12f;
            while (Time.unscaledTime < koniec && br != null)
            {
                br.InjectLocal(Telemetria(bieg, t, d, 0f, 131f, 0f, 0f, true));
                yield return new WaitForSecondsRealtime(0.4f);
            }
        }

        // Menu główne na wierzchu: bez logowania, bez panelu czujników.
        static IEnumerator Menu(MainMenuController ctrl, GameObject menuCanvas, LoginGate gate)
        {
            // Login is hidden and the canvas shown first. The 1.5 s wait lets the menu finish its
            // own start-up before the sensors panel is hidden and the root shown; otherwise
            // startup code could override these states.
            if (gate != null && gate.loginRoot != null) gate.loginRoot.SetActive(false);
            if (menuCanvas != null) menuCanvas.SetActive(true);
            yield return new WaitForSeconds(1.5f);
            if (ctrl != null && ctrl.sensorsPanel != null) ctrl.sensorsPanel.SetActive(false);
            if (ctrl != null && ctrl.menuRoot != null) ctrl.menuRoot.SetActive(true);
        }

        // 83/84/85 — ustawienia, jedna grupa na zrzut: 83 obraz, 84 i 85 dzwiek.
        static IEnumerator Ustawienia(int nr, MainMenuController ctrl,
                                      GameObject menuCanvas, LoginGate gate)
        {
            // nr−83 is clamped into the array: 83 gives "obraz", 84 gives "dzwiek", and 85 clamps
            // from 2 to 1, so it also gives "dzwiek".
            string[] grupy = { "obraz", "dzwiek" };
            Nazwa = "ui-" + nr + "-ustawienia-" + grupy[Mathf.Clamp(nr - 83, 0, grupy.Length - 1)];
            yield return Menu(ctrl, menuCanvas, gate);
            if (ctrl == null || ctrl.optionsPanel == null)
            {
                Debug.LogError("[ekrany] brak OptionsPanel"); yield break;
            }
            // Toggled only when closed, because UiToggleOptions flips the state.
            if (!ctrl.optionsPanel.activeSelf) ctrl.UiToggleOptions();
            yield return new WaitForSeconds(0.5f);
            UstawieniaNowe us = ctrl.optionsPanel.GetComponent<UstawieniaNowe>();
            // Uses the same clamped index as the name, so the group shown matches the file name.
            if (us != null) us.DebugGrupa(grupy[Mathf.Clamp(nr - 83, 0, grupy.Length - 1)]);
            else Debug.LogError("[ekrany] brak UstawieniaNowe na stronie USTAWIENIA");
        }

        // ------------------ 86/99: treningi ------------------

        static WorkoutDef Trening(string id, string nazwa, params WorkoutBlock[] b)
        {
            // Assembles a workout definition from its blocks in the order given.
            var d = new WorkoutDef(); d.id = id; d.name = nazwa; d.blocks = b; return d;
        }
        static WorkoutBlock Staly(int s, int w)
        {
            // Type 0 is a single segment held at one power.
            var b = new WorkoutBlock(); b.type = 0;
            b.segs = new[] { new WorkoutSeg { dur = s, w = w } }; return b;
        }
        static WorkoutBlock Rampa(int s, int w, int w2)
        {
            // Type 1 is a single segment that goes from w to w2. Both ends are stored in the same
            // segment.
            var b = new WorkoutBlock(); b.type = 1;
            b.segs = new[] { new WorkoutSeg { dur = s, w = w, w2 = w2 } }; return b;
        }
        static WorkoutBlock Interwal(int n, int s1, int w1, int s2, int w2)
        {
            // Type 2 repeats its two segments reps times. For example, (4, 180, 300, 120, 140)
            // gives four rounds of 180 at 300 followed by 120 at 140.
            var b = new WorkoutBlock(); b.type = 2; b.reps = n;
            b.segs = new[] { new WorkoutSeg { dur = s1, w = w1 }, new WorkoutSeg { dur = s2, w = w2 } };
            return b;
        }

        static IEnumerator Treningi(int nr, MainMenuController ctrl,
                                    GameObject menuCanvas, LoginGate gate)
        {
            // 86 = biblioteka (z flagą -garvoria-jedz: JEDŹ uzbraja), 99 = kreator.
            bool jedz = nr == 86 && Flaga("-garvoria-jedz");
            // 99 always names the creator. 86 names the JEDŹ run or the library.
            Nazwa = "ui-" + nr + (nr == 99 ? "-treningi-kreator"
                : jedz ? "-treningi-jedz" : "-treningi-biblioteka");
            yield return Menu(ctrl, menuCanvas, gate);
            if (ctrl == null || ctrl.workoutsPanel == null)
            {
                Debug.LogError("[ekrany] brak strony TRENINGI"); yield break;
            }
            // Deterministyczna biblioteka: na czas zrzutu BEZ zapisu (nie nadpisuje
            // biblioteki użytkownika).
            DyscyplinaGry.UstawTymczasowo(GarvoRia.Core.Dyscyplina.Kolarstwo);
            var defs = new System.Collections.Generic.List<WorkoutDef>();
            // Durations match the names, for example 1800 for "Rozjazd 30 min". The first workout
            // totals 3300: a ramp, three 600-long blocks at 225 with 300-long recoveries at 138
            // between them, and a ramp down.
            defs.Add(Trening("z1", "Sweet spot 3×10", Rampa(600, 125, 213), Staly(600, 225),
                Staly(300, 138), Staly(600, 225), Staly(300, 138), Staly(600, 225), Rampa(300, 125, 113)));
            defs.Add(Trening("z2", "Interwały 4×3", Staly(600, 140),
                Interwal(4, 180, 300, 120, 140), Staly(300, 120)));
            defs.Add(Trening("icu88", "Próg 2×20", Staly(900, 150),
                Staly(1200, 245), Staly(300, 140), Staly(1200, 245), Staly(300, 120)));
            defs.Add(Trening("z3", "Rozjazd 30 min", Staly(1800, 130)));
            // Shows this list in place of the user's library without writing it, as the comment
            // above states.
            WorkoutLog.PokazTymczasowo(defs);
            if (!ctrl.workoutsPanel.activeSelf) ctrl.UiToggleWorkouts();
            yield return new WaitForSeconds(0.6f);
            TreningiNowe tn = ctrl.workoutsPanel.GetComponent<TreningiNowe>();
            // Selects the first tile, "Sweet spot 3×10", so the details pane is filled.
            if (tn != null) tn.DebugWybierz(0);
            else Debug.LogError("[ekrany] brak TreningiNowe na stronie TRENINGI");
            // 86 + JEDŹ: pierwszy demo-kafelek uzbraja trening i otwiera panel
            // jazdy; bypass KLIKNIĘCIA zamyka go po krótkim oknie.
            if (jedz && tn != null)
            {
                yield return new WaitForSeconds(0.4f);
                // Set before DebugJedz so it applies to the ride menu that this call opens.
                MenuJazdy.DebugBezBypass = true;
                tn.DebugJedz();
                // Two seconds later, logs whether a workout ended up armed and whether the ride
                // menu is still open, so the log shows the outcome of the JEDŹ path.
                yield return new WaitForSeconds(2.0f);
                Debug.Log("[ui2] treningi JEDŹ: trening "
                    + (WorkoutRun.Active ? "uzbrojony: " + WorkoutRun.Name : "ROZBROJONY")
                    + ", menu jazdy " + (MenuJazdy.AnyOpen ? "otwarte" : "zamknięte"));
            }
            if (nr == 99 && tn != null)
            {
                yield return new WaitForSeconds(0.4f);
                // Opens the editor, waits for it, and then selects the block at index 2 so the
                // editor shows a selected block.
                tn.DebugEdytuj();
                yield return new WaitForSeconds(0.4f);
                // true includes inactive children, so the screen is found even if it is not active
                // yet.
                var ws = ctrl.workoutsPanel.GetComponentInChildren<WorkoutsScreen>(true);
                if (ws != null && ws.editor != null) ws.editor.SelectBlock(2);
                yield return new WaitForSeconds(0.8f);
            }
        }

        // ------------------ 87: czujniki ------------------

        static IEnumerator Czujniki(int nr, MainMenuController ctrl,
                                    GameObject menuCanvas, LoginGate gate)
        {
            // Does not use Menu: the menu root is not re-enabled here, and the sensors panel is
            // shown instead of hidden.
            Nazwa = "ui-" + nr + "-czujniki";
            if (gate != null && gate.loginRoot != null) gate.loginRoot.SetActive(false);
            if (menuCanvas != null) menuCanvas.SetActive(true);
            yield return new WaitForSeconds(1.5f);

            // Pełne odkrycie: wszystkie czujniki połączone.
            BridgeClient br = UnityEngine.Object.FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include);
            if (br != null)
            {
                br.MarkLocalConnected();
                // Unlike the pause scene, this message also reports cadence as connected, so all
                // three sensors show as linked.
                br.InjectLocal("{\"type\":\"devices\",\"panelVersion\":\"1.1.6\"," +
                    "\"rideOpts\":1,\"kilka\":1," +
                    "\"trainerStatus\":\"connected\",\"trainerName\":\"TRENAZER 4821\"," +
                    "\"trainerKind\":\"FTMS\",\"trainerErg\":\"yes\"," +
                    "\"hrStatus\":\"connected\",\"hrName\":\"PAS TETNA 0937\"," +
                    "\"cadenceStatus\":\"connected\"}");
            }
            if (ctrl != null && ctrl.sensorsPanel != null)
            {
                // Switched off and on again, so the panel is re-enabled after the devices message
                // has been injected.
                ctrl.sensorsPanel.SetActive(false);
                ctrl.sensorsPanel.SetActive(true);
            }
            // Twelve paused samples 0.2 s apart, about 2.4 s in total, give the readouts live
            // values (214 W, 88 rpm, 128 bpm) while nothing moves. The loop is skipped if there is
            // no bridge.
            for (int i = 0; i < 12 && br != null; i++)
            {
                br.InjectLocal("{\"type\":\"telemetry\",\"power\":214,\"power3s\":214," +
                    "\"cadence\":88,\"hr\":128,\"v\":0,\"d\":0,\"rd\":0,\"t\":0," +
                    "\"paused\":true,\"pauseReason\":\"start\",\"finished\":false," +
                    "\"progress\":0,\"kg\":75,\"gear\":12,\"grade\":0,\"powerAge\":40}");
                yield return new WaitForSeconds(0.2f);
            }
        }

        // ---------- 88/89/90: profil — dane / połączenia / aktywności ----------

        static IEnumerator Profil(int nr, MainMenuController ctrl,
                                  GameObject menuCanvas, LoginGate gate)
        {
            // Indexed by nr−88 without a clamp. This is valid for 88, 89 and 90, the only numbers
            // Przygotuj routes here.
            string[] zak = { "dane", "polaczenia", "aktywnosci" };
            Nazwa = "ui-" + nr + "-profil-" + zak[nr - 88];
            yield return Menu(ctrl, menuCanvas, gate);
            if (ctrl == null || ctrl.profilePanel == null)
            {
                Debug.LogError("[ekrany] brak strony PROFIL"); yield break;
            }
            // Toggled only when closed, because UiToggleProfile flips the state.
            if (!ctrl.profilePanel.activeSelf) ctrl.UiToggleProfile();
            yield return new WaitForSeconds(0.8f);
            ProfilNowy pn = ctrl.profilePanel.GetComponent<ProfilNowy>();
            // Passes the same key that named the file, so the tab shown matches the name.
            if (pn != null) pn.DebugWybor(zak[nr - 88]);
            else Debug.LogError("[ekrany] brak ProfilNowy na stronie PROFIL");
        }

        // ---------- 81 — raport: sekcja decyzji; 82 — to samo po udanym zapisie ----------

        static IEnumerator Raport(int nr, GameObject hud, GameObject menuCanvas, LoginGate gate)
        {
            Nazwa = (nr == 81) ? "ui-81-raport-decyzja" : "ui-82-raport-po-zapisie";
            // The report lives on the HUD object, so the HUD is shown and both the login and the
            // menu are hidden.
            if (hud != null) hud.SetActive(true);
            if (gate != null && gate.loginRoot != null) gate.loginRoot.SetActive(false);
            if (menuCanvas != null) menuCanvas.SetActive(false);
            yield return new WaitForSeconds(1.0f);
            RideReport rep = hud != null ? hud.GetComponent<RideReport>() : null;
            if (rep == null) { Debug.LogError("[ekrany] raport: brak RideReport na HudCanvas"); yield break; }
            // Reads DyscyplinaGry.Bieganie, not the BiegTejJazdy property that the pause scene
            // uses.
            bool bieg = DyscyplinaGry.Bieganie;
            // 2170 samples, one per second, match the timeSec of 2170 set below.
            int n = 2170;
            float[] pa = new float[2170];
            float[] hr = new float[2170];
            float[] spm = new float[2170];
            // A fixed seed and uint arithmetic that wraps modulo 2^32 give the same noise sequence
            // on every run, so the report is identical each time.
            uint lcg = 11u;
            float sw = 0f; float mw = 0f; float sh = 0f; float mh = 0f; float d = 0f;
            for (int t = 0; t < n; t++)
            {
                lcg = lcg * 1664525u + 1013904223u;
                // Drops the low 8 bits, then maps the value into [−0.5, 0.499] in steps of 0.001.
                float noise = ((lcg >> 8) % 1000u) / 1000f - 0.5f;
                float u = t / (float)n;
                // Power profile: 190 ± 26, plus 60 between 20% and 36%, a 150 sprint between 55%
                // and 60%, and 45 between 72% and 90%.
                float profil = 190f + 26f * Mathf.Sin(u * 9f)
                    + ((u > 0.2f && u < 0.36f) ? 60f : 0f)
                    + ((u > 0.55f && u < 0.6f) ? 150f : 0f)
                    + ((u > 0.72f && u < 0.9f) ? 45f : 0f);
                // Noise adds up to about ±35 W, and the result is floored at 60 W. Running samples
                // are 0.
                pa[t] = bieg ? 0f : Mathf.Max(60f, profil + noise * 70f);
                // Heart rate rises from 128 to 158 with a ±8 wobble, plus 12 between 55% and 62%,
                // which is slightly longer than the power sprint.
                hr[t] = 128f + 30f * u + 8f * Mathf.Sin(u * 13f)
                    + ((u > 0.55f && u < 0.62f) ? 12f : 0f);
                // spm values are added to d once per sample, so each one is the distance covered
                // that second. Cycling values near 9.77 give about 21.2 km over 2170 samples.
                // Running values near 2.95 rise by 0.9 during the sprint.
                spm[t] = bieg ? 2.95f + 0.35f * Mathf.Sin(u * 9f)
                    + ((u > 0.55f && u < 0.6f) ? 0.9f : 0f) + noise * 0.2f
                    : 9.77f + noise * 0.6f;
                // The running sums give the averages below, and the maxima give maxW and maxHr.
                sw += pa[t]; mw = Mathf.Max(mw, pa[t]);
                sh += hr[t]; mh = Mathf.Max(mh, hr[t]);
                d += spm[t];
            }
            // Uses the stored weight, or 75 if none is stored, and never less than 40, so W/kg
            // cannot blow up from a zero or tiny value.
            float waga = Mathf.Max(40f, PlayerPrefs.GetFloat("bramevel.weightKg", 75f));
            var msg = new BridgeMsg();
            msg.type = "result";
            msg.timeSec = 2170f;
            msg.distanceM = d;
            // When running, every power sample is 0, so both avgW and wkg come out as 0.
            msg.avgW = Mathf.RoundToInt(sw / n);
            msg.maxW = Mathf.RoundToInt(mw);
            msg.avgHr = Mathf.RoundToInt(sh / n);
            msg.maxHr = Mathf.RoundToInt(mh);
            msg.avgCadence = bieg ? 168 : 88;
            msg.wkg = sw / n / waga;
            msg.completed = true;
            msg.ascentM = 30f;
            // Cycling leaves sport null, matching the telemetry, which omits the field for
            // cycling.
            msg.sport = bieg ? "run" : null;
            // Wejścia rankingowe odcinków w atrapie (miejsce / rekord / KORONA);
            // przy biegu bez odcinków.
            RaportNowy.DebugOdcinki = bieg ? null : new System.Collections.Generic.List<RaportNowy.DebugOdcinek>
            {
                new RaportNowy.DebugOdcinek { nazwa = "Kanion", ms = 341000, miejsce = RaportNowy.Miejsce(3) },
                new RaportNowy.DebugOdcinek { nazwa = "Serpentyny", ms = 302000, miejsce = RaportNowy.Miejsce(7) },
                new RaportNowy.DebugOdcinek { nazwa = "Sprint", ms = 48000, miejsce = "REKORD OSOBISTY" },
                new RaportNowy.DebugOdcinek { nazwa = "Stoki wulkanu", ms = 375000, miejsce = "KORONA" },
            };
            // Takes the summary and the three sample arrays to build the report.
            rep.DebugWynik(msg, pa, hr, spm);
            // 82 shows the same report, then half a second later the state after a successful
            // save.
            if (nr == 82)
            {
                yield return new WaitForSeconds(0.5f);
                rep.DebugPoZapisie();
            }
            yield return new WaitForSeconds(1.0f);
        }

        // ---------- 91/92: wybór dyscypliny z menu (91 — świeży login, bez menu) ----------

        static IEnumerator Dyscyplina(int nr, MainMenuController ctrl,
                                      GameObject menuCanvas, LoginGate gate)
        {
            Nazwa = (nr == 91) ? "ui-91-dyscyplina-start" : "ui-92-dyscyplina-z-menu";
            yield return Menu(ctrl, menuCanvas, gate);
            yield return new WaitForSeconds(0.3f);
            // true for 91 shows the start-up variant that the header describes as fresh login, and
            // false shows the menu variant.
            DyscyplinaStart.Pokaz(ctrl, nr == 91);
        }

        // ---------- 93/97: wydarzenia ----------

        static IEnumerator Wydarzenia(int nr, MainMenuController ctrl,
                                      GameObject menuCanvas, LoginGate gate)
        {
            Nazwa = (nr == 93) ? "ui-93-wydarzenia-lista" : "ui-97-wydarzenia-szczegoly";
            yield return Menu(ctrl, menuCanvas, gate);
            // Stops with an error if the events page does not exist. Otherwise it shows the first
            // state, and 97 moves on to the second after 1.5 s.
            if (EventsBootstrap.Page == null)
            {
                Debug.LogError("[ekrany] brak EventsScreen"); yield break;
            }
            EventsBootstrap.DebugShotState(1);
            yield return new WaitForSeconds(1.5f);
            if (nr == 97)
            {
                EventsBootstrap.DebugShotState(2);
                yield return new WaitForSeconds(1.5f);
            }
        }

        // --------- 95 — garaż: zakładka ROWER; 94 — zakładka STRÓJ ---------

        static IEnumerator Garaz(int nr, MainMenuController ctrl,
                                 GameObject menuCanvas, LoginGate gate)
        {
            Nazwa = (nr == 94) ? "ui-94-garaz-stroj" : "ui-95-garaz-rower";
            yield return Menu(ctrl, menuCanvas, gate);
            // Prefers the static Current instance and otherwise searches all objects, including
            // inactive ones.
            GarageController g = GarageController.Current != null
                ? GarageController.Current : UnityEngine.Object.FindFirstObjectByType<GarageController>(FindObjectsInactive.Include);
            if (g == null) { Debug.LogError("[ekrany] brak GarageController"); yield break; }
            // UiToggle flips the panel, so it is called only when the panel exists and is closed.
            if (g.panel != null && !g.panel.activeSelf) g.UiToggle();
            yield return new WaitForSeconds(1.5f);
            // The tab is chosen only after the panel has had 1.5 s to open. The 3 s wait
            // afterwards gives the chosen tab time to settle before the screenshot.
            if (nr == 94) g.UiTabStroj(); else g.UiTabRower();
            yield return new WaitForSeconds(3.0f);
        }

        // ---------- 96 — logowanie; 98 — test klikania wszystkich elementów ----------

        static IEnumerator Logowanie(int nr, GameObject menuCanvas, LoginGate gate)
        {
            Nazwa = (nr == 96) ? "ui-96-logowanie" : "ui-98-logowanie-test-klikania";
            // The menu canvas is hidden first so that only the login is visible.
            if (menuCanvas != null) menuCanvas.SetActive(false);
            if (gate != null && gate.loginRoot != null)
            {
                gate.loginRoot.SetActive(true);
                // The GetComponent checks prevent adding a second copy if a component is already
                // present. LogowanieNowe is added only while MenuNowe.Aktywne is true.
                if (gate.loginRoot.GetComponent<LoginBackdrop>() == null)
                    gate.loginRoot.AddComponent<LoginBackdrop>();
                if (gate.loginRoot.GetComponent<LogowanieNowe>() == null &&
                    MenuNowe.Aktywne)
                    gate.loginRoot.AddComponent<LogowanieNowe>();
                yield return new WaitForSeconds(0.5f);
                // Called half a second after activation, so the added components have run their
                // setup.
                gate.DebugShowForm();
            }
            yield return new WaitForSeconds(1.5f);
            // If gate is null, the login steps are skipped and only the wait happens. The click
            // test needs gate, so it runs only for 98 when gate exists.
            if (nr == 98 && gate != null)
                yield return TestKlikaniaLogowania(gate);
        }

        static IEnumerator TestKlikaniaLogowania(LoginGate gate)
        {
            // Programowe „kliknięcie" bez wysyłania myszy (HID na Ubuntu nie działa):
            // DOKŁADNIE ścieżka EventSystem — RaycastAll z punktu elementu, wybór
            // pierwszego trafienia (jak gra InputSystemUIInputModule), dispatch
            // pointerDown → pointerUp → pointerClick. Żadnego wywoływania onClick.
            string jezyk = PlayerPrefs.GetString("bramevel.lang", "");
            bool en0 = Jezyk.En;
            Transform root = gate.loginRoot.transform;
            Transform reg = null, flPl = null, flEn = null;

            // Scans every descendant, including inactive ones. BtnRegister is taken only when
            // active. For each flag, the first match is kept until an active one replaces it, so
            // the last active match wins, or the first match if none is active.
            foreach (Transform c in root.GetComponentsInChildren<Transform>(true))
            {
                if (c.name == "BtnRegister" && c.gameObject.activeInHierarchy) reg = c;
                if (c.name == "FlagaPL" && (flPl == null || c.gameObject.activeInHierarchy)) flPl = c;
                if (c.name == "FlagaEN" && (flEn == null || c.gameObject.activeInHierarchy)) flEn = c;
            }
            // If no PL flag was found, polls for up to 3 s (30 × 0.1 s) for a JezykFlagi child
            // directly under the root.
            for (int i = 0; i < 30 && flPl == null; i++)
            {
                yield return new WaitForSeconds(0.1f);
                Transform fl = root.Find("JezykFlagi");
                if (fl != null) { flPl = fl.Find("FlagaPL"); flEn = fl.Find("FlagaEN"); }
            }

            // A field counts as clicked when it is focused, or when the EventSystem has it
            // selected.
            yield return KlikTest("pole e-mail", gate.emailInput != null ? gate.emailInput.gameObject : null,
                true, () => gate.emailInput.isFocused
                    || (EventSystem.current != null && EventSystem.current.currentSelectedGameObject
                        == gate.emailInput.gameObject));
            yield return KlikTest("pole hasło", gate.passInput != null ? gate.passInput.gameObject : null,
                true, () => gate.passInput.isFocused
                    || (EventSystem.current != null && EventSystem.current.currentSelectedGameObject
                        == gate.passInput.gameObject));
            // Przyciski: skutkiem jest wywołanie ich onClick.
            yield return KlikPrzycisk("WEJDŹ DO GRY", gate.enterButton, false);
            // true switches the persistent listeners off during the click, so only the counter
            // confirms it.
            yield return KlikPrzycisk("ZAŁÓŻ KONTO",
                reg != null ? reg.GetComponent<Button>() : null, true);
            // EN is clicked before PL. The first click switches to English, so the second click
            // has a change to verify.
            yield return KlikTest("flaga EN", flEn != null ? flEn.gameObject : null, true,
                () => Jezyk.En);
            yield return KlikTest("flaga PL", flPl != null ? flPl.gameObject : null, true,
                () => !Jezyk.En);

            // posprzątanie: język i selekcja wróciły do stanu sprzed testu
            if (Jezyk.En != en0) Jezyk.Ustaw(en0);
            if (jezyk.Length > 0) PlayerPrefs.SetString("bramevel.lang", jezyk); else PlayerPrefs.DeleteKey("bramevel.lang");
            PlayerPrefs.Save();
            // Clears the selection left by the field clicks.
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
            yield return new WaitForSeconds(0.5f);
        }

        // Klik przycisku z JEGO listenerami: liczymy wywołania Button.onClick w
        // trakcie prawdziwego kliknięcia. bezDawnych: trwałe listenery przycisku
        // są na czas kliknięcia wyłączone, potem ich stany wracają.
        static IEnumerator KlikPrzycisk(string nazwa, Button b, bool bezDawnych)
        {
            // A missing button is logged, and nothing else happens.
            if (b == null) { Debug.Log("[ui2] klik " + nazwa + ": BRAK elementu"); yield break; }
            int ile = 0;
            // The counter is a runtime listener. SetPersistentListenerState affects only listeners
            // set up on the button itself, so the counter still fires when those are switched off.
            UnityEngine.Events.UnityAction licz = () => ile++;
            b.onClick.AddListener(licz);
            int n = b.onClick.GetPersistentEventCount();
            // The states are saved before they are changed, and they are written back after the
            // click whether or not they were switched off.
            var stany = new UnityEngine.Events.UnityEventCallState[n];
            for (int i = 0; i < n; i++) stany[i] = b.onClick.GetPersistentListenerState(i);
            if (bezDawnych)
                for (int i = 0; i < n; i++)
                    b.onClick.SetPersistentListenerState(i, UnityEngine.Events.UnityEventCallState.Off);
            // The effect is that onClick fired at least once during this click.
            yield return KlikTest(nazwa, b.gameObject, true, () => ile > 0);
            for (int i = 0; i < n; i++) b.onClick.SetPersistentListenerState(i, stany[i]);
            // Removing the counter leaves the button's runtime listeners as they were before.
            b.onClick.RemoveListener(licz);
        }

        static IEnumerator KlikTest(string nazwa, GameObject cel, bool klik,
                                    System.Func<bool> skutek)
        {
            EventSystem es = EventSystem.current;
            // Without a target or an EventSystem there is nothing to raycast, so only the reason
            // is logged.
            if (cel == null || es == null)
            {
                Debug.Log("[ui2] klik " + nazwa + ": BRAK " + (cel == null ? "elementu" : "EventSystem"));
                yield break;
            }
            RectTransform r = cel.transform as RectTransform;
            Canvas cv = cel.GetComponentInParent<Canvas>();
            // Overlay canvases need a null camera for screen points. Other render modes use the
            // canvas's world camera.
            Camera cam = (cv != null && cv.renderMode != RenderMode.ScreenSpaceOverlay)
                ? cv.worldCamera : null;
            // Gets the screen point for the element from MenuNowePochyl.PunktEkranu, called with
            // 0.5, 0.5.
            Vector2 sp = MenuNowePochyl.PunktEkranu(r, cam, 0.5f, 0.5f);
            var pd = new PointerEventData(es) { position = sp, button = PointerEventData.InputButton.Left };
            var wyniki = new System.Collections.Generic.List<RaycastResult>();
            // RaycastAll sorts its results, so index 0 is the object that a real pointer at this
            // spot would hit first.
            es.RaycastAll(pd, wyniki);
            GameObject top = wyniki.Count > 0 ? wyniki[0].gameObject : null;
            // A hit on a descendant also counts, such as a label inside a button. A different
            // object on top, such as an overlay, counts as a miss and is named in the log.
            bool trafienie = top != null && (top == cel || top.transform.IsChildOf(cel.transform));
            string wynik = "trafienie " + (trafienie ? "TAK"
                : "NIE (wierzch: " + (top != null ? top.name : "nic") + ")");
            // Events are sent only on a hit. On a miss, only the raycast result is logged and the
            // effect is not checked.
            if (klik && trafienie)
            {
                pd.pointerPressRaycast = wyniki[0];
                pd.pointerCurrentRaycast = wyniki[0];
                // ExecuteHierarchy walks up from the hit object to the first pointer-down handler
                // and returns it. pointerPress falls back to the hit object when no handler
                // exists.
                GameObject press = ExecuteEvents.ExecuteHierarchy(top, pd, ExecuteEvents.pointerDownHandler);
                pd.pointerPress = press != null ? press : top;
                yield return null;   // jak przy prawdziwym kliknięciu: up w kolejnej klatce
                ExecuteEvents.ExecuteHierarchy(top, pd, ExecuteEvents.pointerUpHandler);
                // Click follows up in the same frame, as in a real release.
                ExecuteEvents.ExecuteHierarchy(top, pd, ExecuteEvents.pointerClickHandler);
                // Two frames let handlers such as focus or language changes take effect before the
                // check runs. A null check counts as success.
                yield return null;
                yield return null;
                bool ok = skutek == null || skutek();
                wynik += ", skutek " + (ok ? "TAK" : "NIE");
            }
            // The point is logged, rounded to whole pixels, so a miss can be traced to its screen
            // position.
            Debug.Log("[ui2] klik " + nazwa + ": " + wynik + " w " + Mathf.RoundToInt(sp.x)
                + "," + Mathf.RoundToInt(sp.y));
        }
    }
}
