/*
 * Runs a timed screenshot smoke test. After start-up, a coroutine sizes a test window from
 * command-line switches, stages one UI scenario chosen by the numeric uiShot, saves a PNG into
 * Application.persistentDataPath and quits. Switches are looked up where they are used, with
 * Array.IndexOf or a short loop, instead of being parsed once. The scenarios share four scene
 * objects found near the start and set the local shotOverride, which becomes the file name. Many
 * of them feed fake bridge messages through BridgeClient.InjectLocal, so screens show connected
 * devices and telemetry without hardware attached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GarvoRia.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Autotest dymny: zrzut ekranu po starcie, wypis na logcat.
    /// </summary>
    public partial class SmokeRunner : MonoBehaviour
    {
        /// <summary>
        /// Unity runs this as a coroutine. Each yield hands control back to the engine, so every
        /// WaitForSeconds lets layout, animation and injected messages take effect before the next
        /// step. There is no yield break, so every path falls through to the shared
        /// capture-and-quit tail. Scenarios are chosen by one if/else chain on uiShot where the
        /// first matching test wins, so the order of the range checks decides which handler a
        /// number reaches.
        /// </summary>
        IEnumerator UiShotRoutine()
        {
            // The 3.5 s pause lets the scene finish its own start-up before any object is looked
            // up or the resolution is changed.
            yield return new WaitForSeconds(3.5f);
            // Okno testowe o zadanej rozdzielczości (-garvoria-okno WxH), DPI (-garvoria-ppi N)
            // i strefie bezpiecznej (-garvoria-safe left,top,right,bottom).
            int testW = 1920, testH = 1200;
            // Element 0 of this array is the program itself. The loops below read pairs (k, k+1)
            // and stop one short of the end, so a switch given as the last token, with no value
            // after it, is ignored.
            string[] cmd = System.Environment.GetCommandLineArgs();
            // If -garvoria-okno appears more than once, the last valid value wins. Values below 200
            // on either side, or text that does not split into exactly two numbers, keep the
            // 1920x1200 default.
            for (int k = 0; k < cmd.Length - 1; k++)
            {
                if (cmd[k] != "-garvoria-okno") continue;
                // Lower-casing lets "1280X720" and "1280x720" parse the same way. "1280x720x2"
                // splits into three parts and is rejected.
                var wh = cmd[k + 1].ToLowerInvariant().Split('x');
                if (wh.Length == 2 && int.TryParse(wh[0], out int cw) && int.TryParse(wh[1], out int ch)
                    && cw >= 200 && ch >= 200) { testW = cw; testH = ch; }
            }
            // This loop runs only after the window size is final, so the safe area below is built
            // against the chosen test size whatever order the switches appear in. Any switch here
            // may repeat, and a later occurrence overwrites an earlier one.
            for (int k = 0; k < cmd.Length - 1; k++)
            {
                if (cmd[k] == "-garvoria-udaj")
                    UiCzytelnosc.DebugMobile = cmd[k + 1] == "telefon" || cmd[k + 1] == "tablet" ? 1 : 0;
                // InvariantCulture makes a dotted value such as "326.5" parse the same on every
                // machine locale. A value that fails to parse leaves DebugPpi untouched.
                if (cmd[k] == "-garvoria-ppi" && float.TryParse(cmd[k + 1],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float dbgPpi))
                    UiCzytelnosc.DebugPpi = dbgPpi;
                // The continue only skips the safe-area parsing. The udaj and ppi checks above
                // still run for every index.
                if (cmd[k] != "-garvoria-safe") continue;
                var t = cmd[k + 1].Split(',');
                // All four parts must parse, or the safe area is left as it was.
                if (t.Length == 4 && float.TryParse(t[0], out float sl)
                    && float.TryParse(t[1], out float st) && float.TryParse(t[2], out float sr)
                    && float.TryParse(t[3], out float sbo))
                    UiCzytelnosc.DebugSafeArea = new Rect(sl, sbo, testW - sl - sr, testH - st - sbo);
            }
            // Windowed mode keeps the requested size exact. The resize is applied by the engine
            // after this call, and the 1.5 s wait lets it take effect before the discipline is
            // switched and the scene objects are read.
            Screen.SetResolution(testW, testH, FullScreenMode.Windowed);
            yield return new WaitForSeconds(1.5f);
            // -garvoria-bieg: całe menu+jazda w trybie biegania
            if (Array.IndexOf(System.Environment.GetCommandLineArgs(), "-garvoria-bieg") >= 0)
            {
                // -garvoria-bieg takes priority over -garvoria-rower; if both are given, only
                // running mode is set.
                DyscyplinaGry.UstawTymczasowo(Dyscyplina.Bieganie);
                // StartJazdy runs only for the running switch. The cycling switch only sets the
                // discipline temporarily.
                DyscyplinaGry.StartJazdy();
            }
            else if (Array.IndexOf(System.Environment.GetCommandLineArgs(), "-garvoria-rower") >= 0)
            {
                DyscyplinaGry.UstawTymczasowo(Dyscyplina.Kolarstwo);
            }
            // In film mode the bridge is marked connected and given one devices message that
            // reports the trainer, hr and cadence statuses as connected. The 1 s wait lets the UI
            // react before the scenario starts. With no BridgeClient in the scene, only the wait
            // happens.
            if (BridgeClient.FilmMode)
            {
                // FindObjectsInactive.Include also finds a BridgeClient sitting on a disabled
                // object.
                var fbFilm = UnityEngine.Object.FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include);
                if (fbFilm != null)
                {
                    // The connected flag is set before the first injected message. The other
                    // blocks below that call MarkLocalConnected keep the same order.
                    fbFilm.MarkLocalConnected();
                    fbFilm.InjectLocal("{\"type\":\"devices\",\"panelVersion\":\"1.0.19\",\"trainerStatus\":\"connected\",\"trainerName\":\"TRENAZER\",\"trainerKind\":\"FTMS\"" +
                        ",\"hrStatus\":\"connected\",\"hrName\":\"PULSOMETR\",\"cadenceStatus\":\"connected\"}");
                }
                yield return new WaitForSeconds(1.0f);
            }

            // These four lookups happen once, and the branches below reuse the references. Nearly
            // every use is null-checked, so a scene without one of them still reaches the capture.
            // FindAny is looked up by GameObject name.
            var login = FindFirstObjectByType<LoginGate>(FindObjectsInactive.Include);
            var menuCanvas = FindAny("MenuCanvas");
            var menuCtl = FindFirstObjectByType<MainMenuController>(FindObjectsInactive.Include);
            var hudObj = FindAny("HudCanvas");
            // The diagnostic line prints "BRAK" for a missing menu canvas and True/False for the
            // other lookups. A failed run therefore shows at a glance which scene object was
            // absent.
            Debug.Log("[ui] diag: menuCanvas=" + (menuCanvas == null ? "BRAK" : menuCanvas.activeSelf.ToString()) +
                      " ctrl=" + (menuCtl != null) + " sensors=" + (menuCtl != null && menuCtl.sensorsPanel != null) +
                      " menuRoot=" + (menuCtl != null && menuCtl.menuRoot != null) +
                      " gate=" + (login != null) + " loginRoot=" + (login != null && login.loginRoot != null));
            // The HUD starts hidden. Only scenarios that need it switch it back on, so menu-only
            // shots are not covered by HUD elements.
            if (hudObj != null) hudObj.SetActive(false);
            // shotOverride becomes the PNG base name in the tail. Every branch sets it, and
            // -garvoria-zrzut can append suffixes to it later.
            string shotOverride = null;
            // Report scenarios 10 and 54 share one path. 54 differs in building a run series that
            // also fills rv, and in its file name.
            if (uiShot == 10 || uiShot == 54)
            {
                // ui-10: raport po jeździe, ui-54: raport po biegu
                if (hudObj != null) hudObj.SetActive(true);
                // The login root and the whole menu canvas are hidden, so only the HUD and its
                // report remain visible.
                if (login != null && login.loginRoot != null) login.loginRoot.SetActive(false);
                if (menuCanvas != null) menuCanvas.SetActive(false);
                yield return new WaitForSeconds(1.0f);
                // RideReport is expected as a component on the HUD canvas object itself, not on a
                // child.
                var rep = hudObj != null ? hudObj.GetComponent<RideReport>() : null;
                if (rep != null)
                {
                    // rv stays null for the ride report, so SetSeriesForTest gets a null fourth
                    // series in scenario 10. SyntheticRun fills it in scenario 54.
                    double[] rs;
                    double[] rh;
                    double[] rw;
                    double[] rv = null;
                    if (uiShot == 54)
                        SmokeRunner.SyntheticRun(out rs, out rh, out rw, out rv);
                    else
                        SmokeRunner.SyntheticRide(out rs, out rh, out rw);
                    // The series are handed to the report before Show. Show itself receives only
                    // the first three.
                    rep.SetSeriesForTest(rs, rh, rw, rv);
                    rep.Show(rs, rh, rw);
                    // The hover helper is looked up on the timeline image. If the image or the
                    // component is missing, an error is logged and the screenshot is still taken.
                    var hover = rep.timelineImg != null ? rep.timelineImg.GetComponent<ReportChartHover>() : null;
                    if (hover != null)
                    {
                        yield return null; // układ jedzie w tej klatce — najeżdżaj dopiero po niej
                        // ShowAt gets a fixed value, so the hover readout sits in the same place
                        // on every run.
                        hover.ShowAt(0.63f);
                    }
                    else
                        Debug.LogError("[ui] BLAD — brak ReportChartHover na wykresie (odpal RAPORT 2)");
                    // -garvoria-fitout PATH writes a FIT file without a dialog. An error there is
                    // only logged, so it never blocks the screenshot.
                    string[] args = Environment.GetCommandLineArgs();
                    // The check fo + 1 < args.Length guards the path argument, so a trailing
                    // -garvoria-fitout with nothing after it is ignored.
                    int fo = Array.IndexOf(args, "-garvoria-fitout");
                    if (fo >= 0 && fo + 1 < args.Length)
                    {
                        try
                        {
                            // The same four series are set again right before each export call.
                            // Both the direct FIT export and the dialog path therefore start from
                            // the synthetic data built above.
                            rep.SetSeriesForTest(rs, rh, rw, rv);
                            rep.ExportFitTo(args[fo + 1]);
                            Debug.Log("[ui] FIT zapisany: " + args[fo + 1]);
                        }
                        catch (Exception e) { Debug.LogError("[ui] BLAD FIT: " + e); }
                    }
                    // This calls UiExportFit directly and then logs the export button's label
                    // text, so the log shows what the label reads after the export. "?" marks a
                    // missing label.
                    if (Array.IndexOf(args, "-garvoria-fitdialog") >= 0)
                    {
                        // symulacja kliknięcia „Pobierz .FIT” — ten sam kod co UiExportFit
                        rep.SetSeriesForTest(rs, rh, rw, rv);
                        rep.UiExportFit();
                        Debug.Log("[ui] FIT dialog zamkniety, etykieta: " +
                                  (rep.exportBtnText != null ? rep.exportBtnText.text : "?"));
                    }
                }
                else
                {
                    Debug.LogError("[ui] BLAD — brak RideReport na HudCanvas (odpal RAPORT 2)");
                }
                shotOverride = uiShot == 54 ? "ui-54-raport-bieg" : "ui-10-raport";
            }
            else if (uiShot == 12)
            {
                // ui-12: test klawisza ESC (opcje → pauza) i zrzut menu pauzy
                if (hudObj != null) hudObj.SetActive(true);
                // Unlike the report scenarios, scenario 12 hides only menuRoot and leaves the menu
                // canvas active.
                if (login != null && login.loginRoot != null) login.loginRoot.SetActive(false);
                if (menuCtl != null && menuCtl.menuRoot != null) menuCtl.menuRoot.SetActive(false);
                // -garvoria-audiotest adds 20 s here, giving time to listen before the test starts.
                yield return new WaitForSeconds(1.0f);
                // -garvoria-audiotest: 20 s słuchania przed testem
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-garvoria-audiotest") >= 0)
                    yield return new WaitForSeconds(20f);
                // HudV3Controller is read from the HUD canvas object. Its waiting overlay is
                // hidden so it does not cover the options panel or the pause menu in the shot.
                var hudCtl = hudObj != null ? hudObj.GetComponent<HudV3Controller>() : null;
                if (hudCtl != null && hudCtl.waitingOverlay != null) hudCtl.waitingOverlay.SetActive(false);
                var escRouter = FindFirstObjectByType<UiEscapeRouter>(FindObjectsInactive.Include);
                // The ESC check runs only when all four pieces exist. Otherwise a single error is
                // logged and the pause part below still runs.
                if (hudCtl != null && escRouter != null && menuCtl != null && menuCtl.optionsPanel != null)
                {
                    if (menuCtl.sensorsPanel != null) menuCtl.sensorsPanel.SetActive(false);
                    if (menuCtl.accountPanel != null) menuCtl.accountPanel.SetActive(false);
                    // Options are opened through the HUD controller, but their state is read back
                    // from menuCtl.optionsPanel.
                    hudCtl.UiGraphicsOptions();
                    bool optOpen = menuCtl.optionsPanel.activeInHierarchy;
                    // The expected chain is: the first Escape closes options without opening the
                    // pause menu, the second opens the pause menu, and the third closes it. Each
                    // flag is read right after its Escape call, with no frame in between, so the
                    // panel state must change synchronously for the check to pass.
                    bool esc1 = escRouter.Escape();
                    // A null hud menuPanel counts as "not opened" here. pauseOpen and pauseClosed
                    // both require it, though, so a missing pause panel makes the line end in
                    // BLAD.
                    bool optClosed = !menuCtl.optionsPanel.activeInHierarchy && (hudCtl.menuPanel == null || !hudCtl.menuPanel.activeSelf);
                    bool esc2 = escRouter.Escape();
                    bool pauseOpen = hudCtl.menuPanel != null && hudCtl.menuPanel.activeSelf;
                    bool esc3 = escRouter.Escape();
                    bool pauseClosed = hudCtl.menuPanel != null && !hudCtl.menuPanel.activeSelf;
                    // The three Escape return values are printed but do not affect the verdict. OK
                    // needs only the four panel-state flags to be true.
                    Debug.Log(string.Format("[ui] ESC test: opcje otwarte={0} -> ESC({1}) zamknal opcje={2} -> ESC({3}) otworzyl pauze={4} -> ESC({5}) zamknal pauze={6}",
                                  optOpen, esc1, optClosed, esc2, pauseOpen, esc3, pauseClosed) +
                              (optOpen && optClosed && pauseOpen && pauseClosed ? "  OK" : "  BLAD"));
                }
                else Debug.LogError("[ui] BLAD — brak HudV3Controller/UiEscapeRouter/optionsPanel");
                // -garvoria-pauzashot: trenażer podłączony, jazda zatrzymana (moc 0 + v 0) → menu pauzy
                bool pauzaShot = Array.IndexOf(Environment.GetCommandLineArgs(), "-garvoria-pauzashot") >= 0;
                // The bridge is used only with -garvoria-pauzashot; otherwise fb12 is null and both
                // injections are skipped.
                var fb12 = pauzaShot ? FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include) : null;
                if (fb12 != null)
                {
                    fb12.MarkLocalConnected();
                    // The telemetry sample sets paused to true, with zero power, cadence and speed
                    // and a manual pause reason. The HUD therefore holds a stopped ride state
                    // behind the pause menu.
                    fb12.InjectLocal("{\"type\":\"devices\",\"panelVersion\":\"1.0.25\",\"rideOpts\":1,\"kilka\":1,\"woSkip\":1,\"pauseBtn\":1,\"trainerStatus\":\"connected\",\"trainerName\":\"TRENAZER\",\"trainerKind\":\"FTMS\",\"trainerErg\":\"yes\"}");
                    fb12.InjectLocal("{\"type\":\"telemetry\",\"power\":0,\"power3s\":0,\"cadence\":0,\"hr\":132,\"v\":0,\"d\":5230,\"rd\":5230,\"t\":612,\"paused\":true,\"pauseReason\":\"manual\",\"finished\":false,\"progress\":0.25,\"kg\":78,\"gear\":12,\"grade\":1.2,\"powerAge\":40}");
                }
                // When the ESC check ran, its third Escape closed the pause menu, so this toggle
                // reopens it for the shot. The toggle runs with or without -garvoria-pauzashot.
                if (hudCtl != null && hudCtl.menuPanel != null) hudCtl.UiToggleMenu();
                yield return new WaitForSeconds(0.6f);
                // A second telemetry sample 0.6 s later differs only in hr (131 instead of 132),
                // so the HUD receives a fresh update while the menu is open.
                if (fb12 != null)
                    fb12.InjectLocal("{\"type\":\"telemetry\",\"power\":0,\"power3s\":0,\"cadence\":0,\"hr\":131,\"v\":0,\"d\":5230,\"rd\":5230,\"t\":612,\"paused\":true,\"pauseReason\":\"manual\",\"finished\":false,\"progress\":0.25,\"kg\":78,\"gear\":12,\"grade\":1.2,\"powerAge\":40}");
                yield return new WaitForSeconds(0.3f);
                shotOverride = "ui-12-pauza";
            }
            else if (uiShot == 11)
            {
                // ui-11: karta zawodnika (popup) nad HUD-em
                if (hudObj != null) hudObj.SetActive(true);
                if (login != null && login.loginRoot != null) login.loginRoot.SetActive(false);
                if (menuCanvas != null) menuCanvas.SetActive(false);
                yield return new WaitForSeconds(1.0f);
                // RiderProfilePopup is expected on the HUD canvas object. The PlayerPrefs defaults
                // give uid 0 and the fallback name when nothing is saved.
                var popup = hudObj != null ? hudObj.GetComponent<RiderProfilePopup>() : null;
                // Defaults come from the saved player; a valid -garvoria-kartauid above 0 replaces
                // the uid and uses the generic name.
                int uid = PlayerPrefs.GetInt("bramevel.userId", 0);
                string nick = PlayerPrefs.GetString("bramevel.playerName", "Zawodnik Ligi");
                string[] args11 = System.Environment.GetCommandLineArgs();
                int kartaIx = Array.IndexOf(args11, "-garvoria-kartauid");
                // A missing value, a non-number, or a value of zero or below leaves the saved uid
                // and name in place.
                if (kartaIx >= 0 && kartaIx + 1 < args11.Length && int.TryParse(args11[kartaIx + 1], out int kartaUid) && kartaUid > 0)
                {
                    uid = kartaUid;
                    nick = "Zawodnik Ligi";
                }
                // Only the name and uid vary between runs. The other numeric arguments are fixed,
                // and the sixth argument comes from DyscyplinaGry.BiegTejJazdy.
                if (popup != null) popup.Show(nick, uid, 212f, 2.8f, 5400f, DyscyplinaGry.BiegTejJazdy, 2.9f);
                else Debug.LogError("[ui] BLAD — brak RiderProfilePopup na HudCanvas (odpal RIDER POPUP)");
                // The 4 s wait lets the popup finish appearing before the child list is logged and
                // the shot is taken.
                yield return new WaitForSeconds(4f);
                if (hudObj != null)
                {
                    // The dump lists each direct child of the HUD canvas as index:name. It adds
                    // "(off)" for inactive children and, for a child with its own Canvas, its sort
                    // order and override flag, e.g. "0:Top  1:Popup(off)[canvas sort 5 ovr True]
                    // ". This shows which layers could draw above the popup.
                    var dzieci = new StringBuilder("[ui] HudCanvas dzieci: ");
                    for (int ci = 0; ci < hudObj.transform.childCount; ci++)
                    {
                        Transform child = hudObj.transform.GetChild(ci);
                        Canvas childCanvas = child.GetComponent<Canvas>();
                        dzieci.Append(ci).Append(':').Append(child.name).Append(child.gameObject.activeSelf ? "" : "(off)")
                            .Append(childCanvas != null ? string.Format("[canvas sort {0} ovr {1}]", childCanvas.sortingOrder, childCanvas.overrideSorting) : "")
                            .Append("  ");
                    }
                    Debug.Log(dzieci.ToString());
                }
                shotOverride = "ui-11-rider-popup";
            }
            else if (uiShot == 17)
            {
                // ui-17: HUD treningu (ERG, zakres mocy, pominięcie kroku)
                if (hudObj != null) hudObj.SetActive(true);
                if (login != null && login.loginRoot != null) login.loginRoot.SetActive(false);
                if (menuCanvas != null) menuCanvas.SetActive(false);
                yield return new WaitForSeconds(1.0f);
                // WorkoutHud must sit on the HUD canvas object. When it does not, every workout
                // step below is skipped with one error.
                var workout = hudObj != null ? hudObj.GetComponent<WorkoutHud>() : null;
                if (workout != null)
                {
                    // A sample workout is armed first, so WorkoutRun has steps before the HUD
                    // preview reads them.
                    WorkoutRun.Arm(SmokeRunner.SampleWorkout());
                    var fb17 = UnityEngine.Object.FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include);
                    if (fb17 != null)
                    {
                        fb17.MarkLocalConnected();
                        fb17.InjectLocal("{\"type\":\"devices\",\"panelVersion\":\"1.0.25\",\"rideOpts\":1,\"kilka\":1,\"woSkip\":1,\"trainerStatus\":\"connected\",\"trainerName\":\"TRENAZER\",\"trainerKind\":\"FTMS\",\"trainerErg\":\"yes\"}");
                    }
                    // ERG is on by default; -garvoria-noerg turns it off.
                    bool erg = Array.IndexOf(System.Environment.GetCommandLineArgs(), "-garvoria-noerg") < 0;
                    // This first preview is drawn at a fixed point with 152 W. The
                    // -garvoria-noergnote and -garvoria-zakres blocks below may redraw it.
                    workout.DebugPreview(750f, 152f, erg);
                    // -garvoria-noergnote only works when ERG is off. It moves to 5 s of workout,
                    // where the "no ERG" note is shown.
                    if (!erg && Array.IndexOf(System.Environment.GetCommandLineArgs(), "-garvoria-noergnote") >= 0)
                    {
                        // The preview is redrawn at 5 s with zero power before the note call, so
                        // the note appears over an early-workout state.
                        workout.DebugPreview(5f, 0f, false);
                        workout.DebugNoErgNote();
                        Debug.Log("[ui] trening-hud: napis TRENING BEZ ERG (5 s treningu)");
                    }
                    if (Array.IndexOf(System.Environment.GetCommandLineArgs(), "-garvoria-zakres") >= 0)
                    {
                        // The power-range workout replaces the one armed above.
                        // -garvoria-zakresnisko puts power at 140 W, below the 150–180 W range;
                        // otherwise power is 172 W, inside it.
                        WorkoutRun.Arm(SmokeRunner.SampleZakres());
                        // Example: without -garvoria-zakresnisko the power is 172 W, and the log
                        // line reads "moc 172 W".
                        bool nisko = Array.IndexOf(System.Environment.GetCommandLineArgs(), "-garvoria-zakresnisko") >= 0;
                        workout.DebugPreview(200f, nisko ? 140f : 172f, erg);
                        if (!erg)
                        {
                            // WaitForSecondsRealtime ignores Time.timeScale, so this pause lasts
                            // 1.2 s of real time even when scaled time is slowed or stopped. The
                            // same preview is then drawn again with ERG off.
                            yield return new WaitForSecondsRealtime(1.2f);
                            workout.DebugPreview(200f, nisko ? 140f : 172f, false);
                        }
                        Debug.Log("[ui] trening-hud: zakres mocy, krok 1 = 150–180 W, moc " + (nisko ? 140 : 172) + " W");
                    }
                    if (Array.IndexOf(System.Environment.GetCommandLineArgs(), "-garvoria-skipshot") >= 0)
                    {
                        // UiSkipStep is called directly. WorkoutRun.Skipped is then logged with
                        // one decimal, e.g. "120.0 s".
                        workout.UiSkipStep();
                        Debug.Log("[ui] trening-hud: POMIŃ → pominięte " + WorkoutRun.Skipped.ToString("F1") + " s");
                    }
                    // The summary line is logged on every run of this scenario, after whichever
                    // optional switches applied.
                    Debug.Log("[ui] trening-hud: kroki=" + WorkoutRun.StepCount + " total=" + WorkoutRun.TotalSec + "s erg=" + erg);
                }
                else Debug.LogError("[ui] BLAD — brak WorkoutHud na HudCanvas (odpal TRENING 2)");
                shotOverride = "ui-17-hud-trening";
            }
            else if (uiShot == 55)
            {
                // ui-55: trening biegowy na bieżni — odliczanie, zmiana kroku, za szybko, intensywność
                if (hudObj != null) hudObj.SetActive(true);
                if (login != null && login.loginRoot != null) login.loginRoot.SetActive(false);
                if (menuCtl != null && menuCtl.menuRoot != null) menuCtl.menuRoot.SetActive(false);
                if (menuCtl != null && menuCtl.sensorsPanel != null) menuCtl.sensorsPanel.SetActive(false);
                // Running is set temporarily before the wait, ahead of arming the running workout.
                DyscyplinaGry.UstawTymczasowo(Dyscyplina.Bieganie);
                yield return new WaitForSeconds(1.0f);
                var hud55 = hudObj != null ? hudObj.GetComponent<HudV3Controller>() : null;
                if (hud55 != null && hud55.waitingOverlay != null) hud55.waitingOverlay.SetActive(false);
                var fb55 = UnityEngine.Object.FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include);
                // The sequence needs the built-in running workout with id "bieg_interwaly_1min".
                // Find returns null when it is absent, and then the whole sequence is skipped with
                // one error.
                var bieg = WorkoutBieg.Wbudowane().Find(d => d.id == "bieg_interwaly_1min");
                if (fb55 != null && bieg != null)
                {
                    WorkoutRun.Arm(bieg);
                    fb55.MarkLocalConnected();
                    fb55.InjectLocal("{\"type\":\"devices\",\"panelVersion\":\"1.1.0\",\"rideOpts\":1,\"kilka\":1,\"woSkip\":1,\"pauseBtn\":1,\"run\":1,\"runStatus\":\"connected\",\"runName\":\"BIEZNIA\",\"runKind\":\"TREADMILL\",\"hrStatus\":\"connected\",\"hrName\":\"PULSOMETR\"}");
                    // InvariantCulture keeps a dot as the decimal separator in the JSON numbers on
                    // any locale.
                    var inv = System.Globalization.CultureInfo.InvariantCulture;
                    // tele builds one telemetry message for a workout time and a pace: v = 1000 /
                    // pace, d and rd = time × 2.6, and t = time. Example: tele(594, 410) gives v
                    // "2.439", d and rd "1544.4" and t "594.0". spm and hr are fixed.
                    Func<float, float, string> tele = (float czas, float pace) =>
                        "{\"type\":\"telemetry\",\"sport\":\"run\",\"power\":0,\"power3s\":0,\"cadence\":0,\"spm\":168,\"hr\":151,\"v\":" + (1000f / pace).ToString("0.###", inv) +
                        ",\"d\":" + (czas * 2.6f).ToString("0.#", inv) +
                        ",\"rd\":" + (czas * 2.6f).ToString("0.#", inv) +
                        ",\"t\":" + czas.ToString("0.0#", inv) +
                        ",\"paused\":false,\"pauseReason\":\"\",\"finished\":false,\"progress\":0.2,\"kg\":78,\"grade\":0,\"powerAge\":40}";
                    // szybkie przewinięcie do końcówki pierwszego kroku (co 120 próbek jedna klatka)
                    int wyslane = 0;
                    // Samples for seconds 1 to 593 (593 messages) are sent with one frame yielded
                    // after the 120th, 240th, 360th and 480th. The fast-forward therefore spreads
                    // over a few frames instead of stalling one.
                    for (float czas = 1f; czas < 594f; czas++)
                    {
                        fb55.InjectLocal(tele(czas, 410f));
                        if (++wyslane % 120 == 0) yield return null;
                    }
                    // From 594 s the feed slows to real time: one sample every 0.25 s up to 597.5
                    // s, 15 samples in all. The bounds end in .51 and .01 so the last step is
                    // included despite float accumulation.
                    for (float czas = 594f; czas <= 597.51f; czas += 0.25f)
                    {
                        fb55.InjectLocal(tele(czas, 410f));
                        yield return new WaitForSeconds(0.25f);
                    }
                    yield return new WaitForSeconds(0.4f);
                    // ZrzutEkranu is yielded, so the routine resumes only after it completes, and
                    // no new sample is sent before that shot.
                    yield return ZrzutEkranu("ui-55-trening-bieg-odliczanie");
                    // Ten samples from 597.75 s to 600.0 s at pace 390, then two at pace 300
                    // (600.25 and 600.5), carry the run past the 600 s mark before the "teraz"
                    // shot.
                    for (float czas = 597.75f; czas <= 600.01f; czas += 0.25f)
                    {
                        fb55.InjectLocal(tele(czas, 390f));
                        yield return new WaitForSeconds(0.25f);
                    }
                    for (float czas = 600.25f; czas <= 600.51f; czas += 0.25f)
                    {
                        fb55.InjectLocal(tele(czas, 300f));
                        yield return new WaitForSeconds(0.25f);
                    }
                    yield return ZrzutEkranu("ui-55-trening-bieg-teraz");
                    // Fourteen samples from 600.75 s to 604.0 s at pace 245 come before the
                    // "za-szybko" shot.
                    for (float czas = 600.75f; czas <= 604.01f; czas += 0.25f)
                    {
                        fb55.InjectLocal(tele(czas, 245f));
                        yield return new WaitForSeconds(0.25f);
                    }
                    yield return ZrzutEkranu("ui-55-trening-bieg-za-szybko");
                    // Intensity is raised to 1.05 before the last eight samples (604.25 s to 606.0
                    // s, pace 258). The log below reads the target at 606 s, after the change.
                    WorkoutRun.SetIntensity(1.05f);
                    for (float czas = 604.25f; czas <= 606.01f; czas += 0.25f)
                    {
                        fb55.InjectLocal(tele(czas, 258f));
                        yield return new WaitForSeconds(0.25f);
                    }
                    // The log gives the workout name, step count, total seconds and intensity
                    // percentage, plus the target at 606 s rounded to an integer and formatted by
                    // FmtPace.
                    Debug.Log(string.Format("[ui] trening-bieg: {0}, kroki={1}, total={2}s, intensywność {3} %, cel {4} /km",
                        bieg.name, WorkoutRun.StepCount, WorkoutRun.TotalSec, WorkoutRun.IntensityPct,
                        WorkoutMath.FmtPace(Mathf.RoundToInt(WorkoutRun.TargetAt(606f)))));
                }
                else Debug.LogError("[ui] BLAD — brak BridgeClient albo treningu bieg_interwaly_1min");
                // This name covers only the final state. The three earlier states were saved by
                // ZrzutEkranu during the sequence.
                shotOverride = "ui-55-trening-bieg-intensywnosc";
            }
            else if (uiShot == 20 || uiShot == 21)
            {
                // Scenarios 20 and 21 share the HUD setup and then split on uiShot.
                if (hudObj != null) hudObj.SetActive(true);
                if (login != null && login.loginRoot != null) login.loginRoot.SetActive(false);
                if (menuCanvas != null) menuCanvas.SetActive(false);
                yield return new WaitForSeconds(1.0f);
                if (uiShot == 20)
                {
                    var workout = hudObj != null ? hudObj.GetComponent<WorkoutHud>() : null;
                    var ftpHud = hudObj != null ? hudObj.GetComponent<FtpTestHud>() : null;
                    if (workout != null && ftpHud != null)
                    {
                        // The ramp protocol is started first so both HUD previews draw a running
                        // ramp test. WorkoutRun.StepCount in the log shows how many steps it
                        // produced.
                        FtpTestRun.Begin(GarvoRia.Ftp.FtpProtocol.Ramp);
                        workout.DebugPreview(1110f, 250f, true);
                        ftpHud.DebugPreview(0);
                        Debug.Log("[ui] ftp-hud: warning + status, kroki=" + WorkoutRun.StepCount);
                    }
                    else Debug.LogError("[ui] BLAD — brak WorkoutHud/FtpTestHud na HudCanvas (odpal TEST FTP - UI)");
                    shotOverride = "ui-20-ftp-warn";
                }
                else
                {
                    var ftpResult = hudObj != null ? hudObj.GetComponent<FtpResultPanel>() : null;
                    if (ftpResult != null)
                    {
                        // A fixed outcome marked valid is passed in directly, so the result panel
                        // is drawn without any ride data.
                        ftpResult.ShowOutcome(new FtpOutcome
                        {
                            protocol = GarvoRia.Ftp.FtpProtocol.Ramp, ftpW = 233, best1MinW = 310,
                            minutes = 9, lastStepW = 280, valid = true
                        });
                    }
                    else Debug.LogError("[ui] BLAD — brak FtpResultPanel na HudCanvas (odpal TEST FTP - UI)");
                    shotOverride = "ui-21-ftp-wynik";
                }
            }
            else if (uiShot >= 170 && uiShot <= 179)
            {
                // JAZDA → WYDARZENIA
                yield return WydarzeniaZrzuty.Przygotuj(uiShot, this, menuCtl, menuCanvas, login);
                // Nazwa is read only after the yielded Przygotuj routine has finished, so it holds
                // whatever name that routine left. The other delegated ranges below follow the
                // same pattern.
                shotOverride = WydarzeniaZrzuty.Nazwa;
            }
            else if (uiShot >= 130 && uiShot <= 139)
            {
                // JAZDA → JAZDY zawodnika
                yield return JazdaTelZrzuty.Przygotuj(uiShot, this, menuCtl, hudObj, menuCanvas, login);
                shotOverride = JazdaTelZrzuty.Nazwa;
            }
            else if (uiShot >= 140 && uiShot <= 149)
            {
                // GARAŻ
                yield return GarazTelZrzuty.Przygotuj(uiShot, this, menuCtl, menuCanvas, login);
                shotOverride = GarazTelZrzuty.Nazwa;
            }
            else if (uiShot >= 120 && uiShot <= 129)
            {
                // JAZDA → STRONY ZAWODNIKA
                yield return StronyTelZrzuty.Przygotuj(uiShot, this, menuCtl, menuCanvas, login);
                shotOverride = StronyTelZrzuty.Nazwa;
            }
            else if (uiShot >= 80 && uiShot <= 99)
            {
                // ekrany TRASA-UI
                yield return EkranyZrzuty.Przygotuj(uiShot, this, menuCtl, hudObj, menuCanvas, login);
                shotOverride = EkranyZrzuty.Nazwa;
            }
            else if (uiShot == 1 || uiShot == 13 || uiShot == 14)
            {
                // Samo logowanie; 13 = widok „W przeglądarce” z kodem, 14 = formularz
                if (menuCanvas != null) menuCanvas.SetActive(false);
                // The login root is forced on and the menu canvas off, so the login gate is alone
                // on screen.
                if (login != null && login.loginRoot != null) login.loginRoot.SetActive(true);
                // LoginBackdrop is added only when it is missing, so repeated runs over the same
                // object do not stack components.
                if (login != null && login.loginRoot != null && login.loginRoot.GetComponent<LoginBackdrop>() == null)
                    login.loginRoot.AddComponent<LoginBackdrop>();
                shotOverride = "ui-1-bramka";
                // Scenarios 13 and 14 start from the same login screen, wait 0.5 s and switch to
                // one sub-view, replacing the default "ui-1-bramka" name. DebugShowWebWait gets a
                // fixed display code.
                if (uiShot == 13 && login != null)
                {
                    yield return new WaitForSeconds(0.5f);
                    login.DebugShowWebWait("K7PM-4QZT");
                    shotOverride = "ui-13-bramka-web";
                }
                if (uiShot == 14 && login != null)
                {
                    yield return new WaitForSeconds(0.5f);
                    login.DebugShowForm();
                    shotOverride = "ui-14-bramka-form";
                }
            }
            else
            {
                // Every scenario reaching this branch starts from the main menu, with login hidden
                // and the menu canvas shown.
                if (login != null && login.loginRoot != null) login.loginRoot.SetActive(false);
                if (menuCanvas != null) menuCanvas.SetActive(true);
                yield return new WaitForSeconds(1.5f); // menu wchodzi fade-inem — zrzut zbyt wcześnie dawał blady kadr
                // sensors is null when the controller is missing, and each use below checks it.
                GameObject sensors = menuCtl != null ? menuCtl.sensorsPanel : null;
                if (uiShot == 2)
                {
                    // ui-2 = panel czujników nad menu
                    if (sensors != null)
                    {
                        sensors.SetActive(false);
                        sensors.SetActive(true); // skok do góry jak przy ręcznym wejściu
                    }
                    // UstawTymczasowo gets the current discipline, so it is re-applied through the
                    // temporary setter without changing it.
                    if (Array.IndexOf(System.Environment.GetCommandLineArgs(), "-garvoria-podpowiedz") >= 0)
                        DyscyplinaGry.UstawTymczasowo(DyscyplinaGry.Aktualna);
                    // -garvoria-sim: mostek w trybie symulacji czujników
                    if (Array.IndexOf(Environment.GetCommandLineArgs(), "-garvoria-sim") >= 0)
                    {
                        // The loop polls every 0.5 s for up to 40 s (80 polls). SendSimMode is
                        // called whenever a bridge exists, even one that never connected, and the
                        // log records the wait and the final Connected value. The 6 s wait follows
                        // either way.
                        var fb = UnityEngine.Object.FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include);
                        float waited = 0f;
                        while (fb != null && !fb.Connected && waited < 40f) { yield return new WaitForSeconds(0.5f); waited += 0.5f; }
                        if (fb != null) { fb.SendSimMode(true); Debug.Log("[ui] SIM on (most po " + waited.ToString("F1") + " s, connected=" + fb.Connected + ")"); }
                        yield return new WaitForSeconds(6f);
                    }
                    shotOverride = "ui-2-czujniki";
                }
                else if (uiShot >= 23 && uiShot <= 28 || uiShot >= 32 && uiShot <= 46 || uiShot >= 56 && uiShot <= 58)
                {
                    // ekran opcji jazdy; ui-26/33/36/39/44/45/46/57: pion (554x1200), ui-37/58: poziom (1200x554)
                    if (uiShot == 26 || uiShot == 33 || uiShot == 36 || uiShot == 39 || uiShot == 44 || uiShot == 45 || uiShot == 46 || uiShot == 57)
                    {
                        // These eight numbers render in a 554x1200 portrait window that replaces
                        // the size set at start, while 37 and 58 use 1200x554. The 1.5 s wait lets
                        // the resize settle before the screen opens.
                        UnityEngine.Screen.SetResolution(554, 1200, FullScreenMode.Windowed);
                        yield return new WaitForSeconds(1.5f);
                    }
                    if (uiShot == 37 || uiShot == 58)
                    {
                        UnityEngine.Screen.SetResolution(1200, 554, FullScreenMode.Windowed);
                        yield return new WaitForSeconds(1.5f);
                    }
                    // The devices message carries the rideOpts and kilka flags with an ERG-capable
                    // trainer and an hr strap marked connected. No message is sent when the scene
                    // has no BridgeClient.
                    var bcOpt = UnityEngine.Object.FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include);
                    if (bcOpt != null)
                    {
                        bcOpt.MarkLocalConnected();
                        bcOpt.InjectLocal("{\"type\":\"devices\",\"panelVersion\":\"1.0.21\",\"rideOpts\":1,\"kilka\":1," +
                            "\"trainerStatus\":\"connected\",\"trainerName\":\"TRENAZER\",\"trainerKind\":\"FTMS\",\"trainerErg\":\"yes\"" +
                            ",\"hrStatus\":\"connected\",\"hrName\":\"PULSOMETR\"}");
                    }
                    // DebugPanel is 0 only for 24, which is named as the older panel. Every other
                    // number here uses 1.
                    RideOptionsScreen.DebugPanel = uiShot == 24 ? 0 : 1;
                    yield return new WaitForSeconds(0.5f);
                    // Scenarios 24 and 34 arm a one-block workout: three reps of a 600 and 300
                    // segment pair at 230 and 140.
                    if (uiShot == 24 || uiShot == 34)
                    {
                        WorkoutRun.Arm(new WorkoutDef
                        {
                            id = "shot",
                            name = "Sweet spot 3×10",
                            blocks = new[]
                            {
                                new WorkoutBlock { type = 2, reps = 3, segs = new[] { new WorkoutSeg { dur = 600, w = 230 }, new WorkoutSeg { dur = 300, w = 140 } } }
                            }
                        });
                    }
                    if (uiShot == 38 || uiShot == 39)
                    {
                        // lista treningów do wyboru w opcjach jazdy
                        var treningi = new List<WorkoutDef>
                        {
                            new WorkoutDef
                            {
                                id = "shot1",
                                name = "Sweet spot 3×10",
                                blocks = new[]
                                {
                                    new WorkoutBlock { type = 0, segs = new[] { new WorkoutSeg { dur = 600, w = 120 } } },
                                    new WorkoutBlock { type = 2, reps = 3, segs = new[] { new WorkoutSeg { dur = 600, w = 230 }, new WorkoutSeg { dur = 300, w = 140 } } },
                                    new WorkoutBlock { type = 0, segs = new[] { new WorkoutSeg { dur = 300, w = 110 } } }
                                }
                            },
                            new WorkoutDef
                            {
                                id = "shot2",
                                name = "Tlen 2 h",
                                blocks = new[]
                                {
                                    new WorkoutBlock { type = 0, segs = new[] { new WorkoutSeg { dur = 7200, w = 165 } } }
                                }
                            },
                            new WorkoutDef
                            {
                                id = "shot3",
                                name = "VO2max 5×4",
                                blocks = new[]
                                {
                                    new WorkoutBlock { type = 0, segs = new[] { new WorkoutSeg { dur = 900, w = 130 } } },
                                    new WorkoutBlock { type = 2, reps = 5, segs = new[] { new WorkoutSeg { dur = 240, w = 300 }, new WorkoutSeg { dur = 240, w = 120 } } }
                                }
                            },
                            new WorkoutDef
                            {
                                id = "shot4",
                                name = "Rozjazd",
                                blocks = new[]
                                {
                                    new WorkoutBlock { type = 0, segs = new[] { new WorkoutSeg { dur = 1800, w = 130 } } }
                                }
                            }
                        };
                        // The assignment inside the call stores the four-item list in
                        // RideOptionsScreen.DebugTreningi and arms its first entry in the same
                        // expression.
                        WorkoutRun.Arm((RideOptionsScreen.DebugTreningi = treningi)[0]);
                    }
                    if (uiShot == 27)
                    {
                        // For scenario 27 the Sanitized() options get ro_cda_on = 1 and are stored
                        // as DebugCfg.
                        RideOptsCfg cdaCfg = RideOptions.Cfg.Sanitized();
                        cdaCfg.ro_cda_on = 1;
                        RideOptionsScreen.DebugCfg = cdaCfg;
                    }
                    // ui-26/28/41: lista przejazdów-duchów na wybranej trasie
                    bool duszek = uiShot == 26 || uiShot == 28 || uiShot == 41;
                    string ghostId = "";
                    if (duszek)
                    {
                        var rmg = UnityEngine.Object.FindFirstObjectByType<RouteManager>();
                        // The route id comes from the current selection when the manager, its id
                        // array and an in-range Selected index all exist. Otherwise "wulkan" is
                        // used, e.g. when Selected is -1.
                        string trasaId = rmg != null && rmg.routeIds != null && rmg.Selected >= 0 && rmg.Selected < rmg.routeIds.Length
                            ? rmg.routeIds[rmg.Selected] : "wulkan";
                        // Each ghost id ends with the route id, so the fake list matches the route
                        // it is registered for. The second item becomes the ghost chosen in
                        // DebugSet below.
                        var duchy = new[]
                        {
                            new RideGhosts.Item { id = "2026-09-30T19:12:24.123Z_" + trasaId, date = "2026-09-30 21:12:24", km = 21.5f, time_s = 2534, kmh = 30.5f, w = 205 },
                            new RideGhosts.Item { id = "2026-09-27T16:40:02.517Z_" + trasaId, date = "2026-09-27 18:40:02", km = 43f, time_s = 5310, kmh = 29.2f, w = 196 },
                            new RideGhosts.Item { id = "2026-09-21T05:55:41.008Z_" + trasaId, date = "2026-09-21 07:55:41", km = 10.4f, time_s = 1150, kmh = 32.6f, w = 231 },
                            new RideGhosts.Item { id = "2026-09-14T18:03:10.240Z_" + trasaId, date = "2026-09-14 20:03:10", km = 21.5f, time_s = 2711, kmh = 28.5f, w = 188 }
                        };
                        RideGhosts.DebugSetList(trasaId, duchy);
                        ghostId = duchy[1].id;
                    }
                    // -garvoria-pelnashot id1,id2,...: pełna jazda przez kilka tras
                    string[] pelna = null;
                    // If the switch repeats, the last occurrence wins because each match
                    // overwrites pelna. The ids are lower-cased before use.
                    string[] pArgs = System.Environment.GetCommandLineArgs();
                    // -garvoria-pelnashot takes a comma list of route ids. A full ride needs at
                    // least two; with one, nothing happens.
                    for (int pk = 0; pk < pArgs.Length - 1; pk++)
                        if (pArgs[pk] == "-garvoria-pelnashot")
                            pelna = pArgs[pk + 1].ToLowerInvariant().Split(',');
                    if (pelna != null && pelna.Length >= 2)
                    {
                        // The catalog is taken from the RouteManager's own object first, then from
                        // any RouteCatalog in the scene, including inactive ones.
                        var rmp = UnityEngine.Object.FindFirstObjectByType<RouteManager>();
                        var katalog = rmp != null ? rmp.GetComponent<RouteCatalog>() : null;
                        if (katalog == null) katalog = UnityEngine.Object.FindFirstObjectByType<RouteCatalog>(FindObjectsInactive.Include);
                        // The first route is selected only when the manager knows it and it is not
                        // already current. SelectWait is yielded with a 60 s limit.
                        if (rmp != null && rmp.IndexOf(pelna[0]) >= 0 && rmp.SelectedId != pelna[0])
                            yield return SelectWait(rmp, rmp.IndexOf(pelna[0]), 60f);
                        var nazwy = new string[pelna.Length];
                        string cykl = "";
                        float sumaKm = 0f;
                        // Each id takes its display name, kilometres and cycle from the first
                        // catalog entry with a case-insensitive id match. Unknown ids keep the raw
                        // id as name and add nothing to sumaKm, and cykl comes from the first
                        // matched entry. Example: "a,b" where only "a" is listed at 20 km gives
                        // the names [a's name, "b"] and sumaKm 20.
                        for (int pi = 0; pi < pelna.Length; pi++)
                        {
                            nazwy[pi] = pelna[pi];
                            if (katalog != null && katalog.entries != null)
                            {
                                foreach (var wpis in katalog.entries)
                                {
                                    if (wpis != null && string.Equals(wpis.routeId, pelna[pi], StringComparison.OrdinalIgnoreCase))
                                    {
                                        nazwy[pi] = wpis.name;
                                        sumaKm += wpis.km;
                                        if (cykl.Length == 0) cykl = wpis.cycle ?? "";
                                        break;
                                    }
                                }
                            }
                        }
                        KilkaTrasJazda.WybierzPelna(pelna, nazwy, cykl, sumaKm);
                    }
                    // Current is read right after Open. If it is null, every Debug setup call is
                    // skipped but the shot still follows.
                    RideOptionsScreen.Open(menuCtl);
                    var rideOpts = RideOptionsScreen.Current;
                    if (rideOpts != null)
                    {
                        // treningRunning is true for 25, for the ghost shots 26, 28 and 41, and
                        // for every number from 32 up. It is false for 23, 24 and 27, and it
                        // decides the starting tab below.
                        bool treningRunning = uiShot == 25 || duszek || uiShot >= 32;
                        // Ghost shots get RideBots.Ghost with the second fake ghost, 25, 40, 45
                        // and 46 get Group, and the rest get Solo. Solo is true for 28 and 40, so
                        // 40 pairs Solo with group bots. DiffPct is 100 only for 23, and Cda is
                        // 0.30 only for 27.
                        rideOpts.DebugSet(new RideOptsState
                        {
                            DiffPct = uiShot == 23 ? 100 : 50,
                            Erg = true,
                            Solo = uiShot == 28 || uiShot == 40,
                            Cda = uiShot == 27 ? 0.30 : 0.35,
                            Bots = duszek ? RideBots.Ghost
                                : uiShot == 25 || uiShot == 40 || uiShot == 45 || uiShot == 46 ? RideBots.Group : RideBots.Solo,
                            GroupN = 3,
                            GhostRide = ghostId,
                            SegsOff = uiShot == 33,
                            GearStep = 2
                        });
                        // Tab example: 23 and 24 give tab 0, 27 gives tab 2, and every other
                        // number in this branch gives tab 1.
                        rideOpts.DebugTab(treningRunning ? 1 : uiShot == 27 ? 2 : 0);
                        // ui-35/36/37: kilka tras naraz
                        if (uiShot >= 35 && uiShot <= 37)
                        {
                            // Up to two extra routes are taken in routeIds order. The selected
                            // route, disabled routes and routes without an available world bundle
                            // are skipped, so fewer than two may be passed.
                            var rmk = UnityEngine.Object.FindFirstObjectByType<RouteManager>();
                            var ids = new System.Collections.Generic.List<string>();
                            if (rmk != null && rmk.routeIds != null)
                                foreach (var raw in rmk.routeIds)
                                    if (ids.Count < 2 && raw != rmk.SelectedId && !RouteGate.IsDisabled(raw) && WorldBundleManager.Available(raw))
                                        ids.Add(raw);
                            rideOpts.DebugKilka(ids.ToArray());
                        }
                        // Each DebugKat call picks the category a scenario shows. 42 only calls
                        // DebugStart, while 45 and 46 call DebugStart, open bots and pass the
                        // sheet flag, which is true only for 46.
                        if (uiShot == 38 || uiShot == 39) rideOpts.DebugKat("trening");
                        if (uiShot == 40) rideOpts.DebugKat("solo");
                        if (uiShot == 41) rideOpts.DebugKat("bots");
                        if (uiShot == 42)
                            rideOpts.DebugStart(RideStartMode.Solo, 0f, 8f);
                        if (uiShot == 43 || uiShot == 44) rideOpts.DebugKat("cda");
                        if (uiShot >= 56 && uiShot <= 58) rideOpts.DebugKat("krok");
                        if (uiShot == 45 || uiShot == 46)
                        {
                            rideOpts.DebugStart(RideStartMode.Solo, 0f, 8f);
                            rideOpts.DebugKat("bots");
                            rideOpts.DebugArkusz(uiShot == 46);
                        }
                    }
                    // The 1.5 s wait lets the options screen settle after all Debug calls, before
                    // the shared tail adds another 2.5 s.
                    yield return new WaitForSeconds(1.5f);
                    // Only 28 reaches the final default name. Every other number in this branch is
                    // listed explicitly.
                    shotOverride = uiShot == 23 ? "ui-23-opcje-jazdy" :
                                   uiShot == 24 ? "ui-24-opcje-trening-stary-panel" :
                                   uiShot == 25 ? "ui-25-opcje-grupa" :
                                   uiShot == 26 ? "ui-26-opcje-pion-duszek" :
                                   uiShot == 27 ? "ui-27-opcje-rower-cda" :
                                   uiShot == 32 ? "ui-32-opcje-odcinki-wszystkie" :
                                   uiShot == 33 ? "ui-33-opcje-pion-bez-odcinkow" :
                                   uiShot == 34 ? "ui-34-opcje-trening-odcinki" :
                                   uiShot == 35 ? "ui-35-opcje-kilka-tras" :
                                   uiShot == 36 ? "ui-36-opcje-pion-kilka-tras" :
                                   uiShot == 37 ? "ui-37-opcje-poziom-kilka-tras" :
                                   uiShot == 38 ? "ui-38-opcje-trening" :
                                   uiShot == 39 ? "ui-39-opcje-pion-trening" :
                                   uiShot == 40 ? "ui-40-opcje-skupienie-grupa" :
                                   uiShot == 41 ? "ui-41-opcje-duszek" :
                                   uiShot == 42 ? "ui-42-opcje-start" :
                                   uiShot == 43 ? "ui-43-opcje-cda" :
                                   uiShot == 44 ? "ui-44-opcje-pion-cda" :
                                   uiShot == 45 ? "ui-45-opcje-pion-kafle" :
                                   uiShot == 46 ? "ui-46-opcje-pion-arkusz" :
                                   uiShot == 56 ? "ui-56-opcje-krok-biegu" :
                                   uiShot == 57 ? "ui-57-opcje-pion-krok-biegu" :
                                   uiShot == 58 ? "ui-58-opcje-poziom-krok-biegu" : "ui-28-opcje-duszek";
                }
                else if (uiShot == 29 || uiShot == 30 || uiShot == 31)
                {
                    // ui-29/31: grupa botów na trasie, ui-30: duszek na trasie
                    var rm29 = UnityEngine.Object.FindFirstObjectByType<RouteManager>();
                    // Scenarios 29 to 31 leave the menu for the ride view: login, menu root and
                    // sensors are hidden, the HUD is shown, the camera goes to Bliska and the
                    // rider is reset to the start.
                    if (login != null && login.loginRoot != null) login.loginRoot.SetActive(false);
                    if (menuCtl != null && menuCtl.menuRoot != null) menuCtl.menuRoot.SetActive(false);
                    if (menuCtl != null && menuCtl.sensorsPanel != null) menuCtl.sensorsPanel.SetActive(false);
                    if (hudObj != null) hudObj.SetActive(true);
                    if (menuCtl != null && menuCtl.cameraRig != null) menuCtl.cameraRig.SetMode(CameraRig.Mode.Bliska);
                    var rider29 = rm29 != null ? rm29.rider : null;
                    if (rider29 != null) rider29.ResetToStart();
                    // 29 and 31 use a group of five bots, and 30 uses one ghost. Both calls pass
                    // 75d and 0f for the remaining arguments.
                    if (uiShot != 30)
                        NpcRiders.SetRideMode(RideBots.Group, 5, 75d, 0f);
                    else
                    {
                        NpcRiders.SetRideMode(RideBots.Ghost, 1, 75d, 0f);
                        // The ghost track has 900 points, where point i holds gKm = i + 1 and gWh
                        // = (i + 1) × 10. Point 0 is 1 and 10, and point 899 is 900 and 9000. It
                        // is shown under the name "DUSZEK".
                        float[] gKm = new float[900], gWh = new float[900];
                        for (int i = 0; i < gKm.Length; i++) { gKm[i] = i + 1; gWh[i] = (i + 1) * 10f; }
                        NpcRiders.SetGhost(GhostTrack.From(gKm, gWh, null, 0d), "DUSZEK", 75d);
                    }
                    yield return new WaitForSeconds(1f);
                    if (rider29 != null)
                    {
                        // Dev drive is switched on with throttle 26 only after the 1 s wait, so
                        // the rider starts moving once the bots or the ghost are set up.
                        rider29.SetDevDrive(true);
                        rider29.SetDevThrottle(26);
                    }
                    var npc = UnityEngine.Object.FindFirstObjectByType<NpcRiders>();
                    float tRide = 0f;
                    bool beltSent = false;
                    // Scenario 29 stops at 75 s, or earlier once more than 12 s have passed,
                    // DevFrontCross is not NaN and GroupAhead reports true. 31 stops at 10 s and
                    // 30 at 26 s. Example: a front crossing seen at 18 s with the group ahead ends
                    // scenario 29 there.
                    while (uiShot == 29 ? tRide < 75f && !(tRide > 12f && !float.IsNaN(NpcRiders.DevFrontCross) && GroupAhead(npc, rider29)) :
                           uiShot == 31 ? tRide < 10f : tRide < 26f)
                    {
                        // In scenario 31 one belt request of 0.35 is set on the first frame after
                        // 6 s, and beltSent keeps it from repeating.
                        if (uiShot == 31 && !beltSent && tRide > 6f)
                        {
                            beltSent = true;
                            NpcRiders.DevBeltRequest = 0.35;
                        }
                        // The waiting and pause overlays are turned off on every frame, so they
                        // stay off for the shot even if they are switched on during the ride.
                        if (rm29 != null && rm29.hud != null)
                        {
                            if (rm29.hud.waitingOverlay != null) rm29.hud.waitingOverlay.SetActive(false);
                            if (rm29.hud.pauseOverlay != null) rm29.hud.pauseOverlay.SetActive(false);
                        }
                        // tRide uses Time.deltaTime, so a reduced time scale stretches these
                        // timeouts.
                        tRide += Time.deltaTime;
                        yield return null;
                    }
                    // The log prints the rider's visual distance in whole metres and the bot mode.
                    // For 29 and 31 it adds the front-change count, DevFrontCross with one
                    // decimal, RiderController.PacelineOffset with two decimals and the elapsed
                    // seconds.
                    Debug.Log("[ui] boty na trasie: gracz " + (rider29 != null ? rider29.VisualDistance.ToString("0") : "?") + " m, tryb " + NpcRiders.RideMode +
                              (uiShot != 30
                                  ? string.Format(", zmian na czele {0}, zjeżdżający {1:0.0} m przed graczem,", NpcRiders.DevChanges, NpcRiders.DevFrontCross) +
                                    string.Format(" gracz w bok {0:0.00} m, po {1:0} s", RiderController.PacelineOffset, tRide)
                                  : ""));
                    shotOverride = uiShot == 29 ? "ui-29-grupa-na-trasie" : uiShot == 31 ? "ui-31-grupa-twoja-zmiana" : "ui-30-duszek-na-trasie";
                }
                else if (uiShot == 22)
                {
                    // ui-22: lista urządzeń Bluetooth przy parowaniu trenażera
                    if (sensors != null) sensors.SetActive(true);
                    // Scenario 22 has two paths. -garvoria-btscan with a controller runs a real
                    // scan through the bridge, and otherwise a fake list is injected.
                    yield return new WaitForSeconds(0.5f);
                    if (Array.IndexOf(System.Environment.GetCommandLineArgs(), "-garvoria-btscan") >= 0 && menuCtl != null)
                    {
                        // prawdziwy skan BT przez mostek
                        var bt = UnityEngine.Object.FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include);
                        float t22 = 0f;
                        // This waits up to 60 s, in 0.5 s steps, for the bridge to connect. Then 8
                        // s pass regardless, and pairing starts even if the bridge never
                        // connected, as the log records.
                        while (bt != null && !bt.Connected && t22 < 60f)
                        {
                            yield return new WaitForSeconds(0.5f);
                            t22 += 0.5f;
                        }
                        yield return new WaitForSeconds(8f);
                        Debug.Log(string.Format("[ui] bt-skan: mostek {0} po {1:F1} s, szukam trenażera",
                            bt != null && bt.Connected ? "połączony" : "BRAK", t22));
                        // 15 s after pairing starts, the default list is captured. The file is
                        // named directly, apart from shotOverride.
                        menuCtl.UiPairTrainer();
                        yield return new WaitForSeconds(15f);
                        ScreenCapture.CaptureScreenshot(Path.Combine(UnityEngine.Application.persistentDataPath, "ui-22-bt-skan-domyslny.png"));
                        yield return new WaitForSeconds(1f);
                        Button showAll = null;
                        var rows = new List<string>();
                        // Only active rows are listed. The row whose label contains "Pokaż
                        // wszystkie" is kept as the show-all button, and if several match, the
                        // last one wins.
                        for (int ri = 0; ri < menuCtl.btListRoot.childCount; ri++)
                        {
                            Transform row = menuCtl.btListRoot.GetChild(ri);
                            if (!row.gameObject.activeSelf) continue;
                            var label = row.GetComponentInChildren<TMP_Text>(true);
                            string txt = label != null ? label.text : "?";
                            rows.Add(txt);
                            if (txt.Contains("Pokaż wszystkie")) showAll = row.GetComponent<Button>();
                        }
                        Debug.Log(string.Format("[ui] bt-skan: widok domyślny {0} wierszy: {1}", rows.Count, string.Join(" | ", rows)));
                        // After the click, the expanded list is logged with at most 14 labels,
                        // plus whether btListPanel is still active.
                        if (showAll != null)
                        {
                            showAll.onClick.Invoke();
                            yield return new WaitForSeconds(3f);
                            rows.Clear();
                            for (int ri = 0; ri < menuCtl.btListRoot.childCount; ri++)
                            {
                                Transform row = menuCtl.btListRoot.GetChild(ri);
                                if (!row.gameObject.activeSelf) continue;
                                var label = row.GetComponentInChildren<TMP_Text>(true);
                                rows.Add(label != null ? label.text : "?");
                            }
                            Debug.Log(string.Format("[ui] bt-skan: po „pokaż wszystkie” {0} wierszy, modal {1}: ", rows.Count,
                                          menuCtl.btListPanel.activeSelf ? "otwarty" : "ZAMKNIĘTY") +
                                      string.Join(" | ", rows.GetRange(0, Mathf.Min(rows.Count, 14))));
                            ScreenCapture.CaptureScreenshot(Path.Combine(UnityEngine.Application.persistentDataPath, "ui-22-bt-skan-wszystkie.png"));
                            yield return new WaitForSeconds(1f);
                        }
                        // UiBtCancel ends the scan before the final shot, named
                        // "ui-22-bt-skan-koniec".
                        menuCtl.UiBtCancel();
                        shotOverride = "ui-22-bt-skan-koniec";
                        yield return new WaitForSeconds(1f);
                    }
                    else
                    {
                        // lista atrapa: dwa trenażery + wiersz „Pokaż wszystkie”
                        var fbList = UnityEngine.Object.FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include);
                        // The fake list holds two named devices and a "list:all" entry whose label
                        // contains "Pokaż wszystkie", which the check below looks for. Without a
                        // BridgeClient nothing is injected, and the check finds no button.
                        if (fbList != null)
                            fbList.InjectLocal("{\"type\":\"btlist\",\"devices\":[{\"deviceId\":\"K1\",\"deviceName\":\"ASSIOMA12345X\"},{\"deviceId\":\"K2\",\"deviceName\":\"KICKR CORE 0C58\"},{\"deviceId\":\"list:all\",\"deviceName\":\"Nie widzisz trenażera? Pokaż wszystkie\"}]}");
                        yield return new WaitForSeconds(1.5f);
                        ScreenCapture.CaptureScreenshot(Path.Combine(UnityEngine.Application.persistentDataPath, "ui-22-bt-trenazery.png"));
                        yield return new WaitForSeconds(1f);
                        if (menuCtl != null && menuCtl.btListRoot != null)
                        {
                            RectTransform listRoot = menuCtl.btListRoot;
                            Button more = null;
                            // before counts the active rows. The show-all row's child "Act"
                            // supplies the right-hand text for the log, or "?" when that child is
                            // absent.
                            int before = 0;
                            for (int ri = 0; ri < listRoot.childCount; ri++)
                            {
                                Transform row = listRoot.GetChild(ri);
                                if (!row.gameObject.activeSelf) continue;
                                before++;
                                var label = row.GetComponentInChildren<TMP_Text>(true);
                                if (label != null && label.text.Contains("Pokaż wszystkie")) more = row.GetComponent<Button>();
                            }
                            Transform act = more != null ? more.transform.Find("Act") : null;
                            string actText = act != null ? act.GetComponent<TMP_Text>().text : "?";
                            // The click is handled synchronously, and the rows are recounted right
                            // away with no frame in between.
                            if (more != null) more.onClick.Invoke();
                            int after = 0;
                            bool connecting = false;
                            for (int ri = 0; ri < listRoot.childCount; ri++)
                            {
                                Transform row = listRoot.GetChild(ri);
                                if (!row.gameObject.activeSelf) continue;
                                after++;
                                var label = row.GetComponentInChildren<TMP_Text>(true);
                                if (label != null && label.text.StartsWith("ŁĄCZĘ")) connecting = true;
                            }
                            // The check passes when the button was found, the list panel is still
                            // open, no row label starts with "ŁĄCZĘ" and the row count is
                            // unchanged. Example: 3 rows before and 3 after with no connecting
                            // label gives TAK.
                            bool ok = more != null && menuCtl.btListPanel.activeSelf && !connecting && after == before;
                            Debug.Log(string.Format("[ui] bt-lista: widok domyślny {0} wierszy, prawy napis „pokaż wszystkie” = {1}, ", before, actText) +
                                      string.Format("klik = modal otwarty i bez łączenia: {0} (po kliknięciu {1}, łączy={2})", ok ? "TAK" : "NIE", after, connecting));
                        }
                        // pełna lista sąsiednich urządzeń — przewijanie kółkiem do ostatniego wiersza
                        string[] names =
                        {
                            "Assioma DUO 1234", "HRM-Pro 5678", "Mi Band 7", "Aaa kuchnia", "Echo Dot", "Galaxy A52", "Galaxy Buds2",
                            "iPad Ewy", "JBL Flip 5", "LG webOS TV", "Oral-B 3765", "Philips Hue", "SMB_4AF2", "Soundbar 500",
                            "[TV] Samsung 7 Series (55)", "WH-1000XM4", "(bez nazwy) 02:1A:2B:3C:4D:5E", "(bez nazwy)"
                        };
                        // The message is built by hand. Each entry gets deviceId "T" plus its
                        // index (T0 to T17) and its name as written, with commas only between
                        // entries.
                        var json = new StringBuilder("{\"type\":\"btlist\",\"devices\":[");
                        for (int di = 0; di < names.Length; di++)
                            json.Append(di > 0 ? "," : "").Append("{\"deviceId\":\"T").Append(di).Append("\",\"deviceName\":\"").Append(names[di]).Append("\"}");
                        json.Append("]}");
                        var fbMany = UnityEngine.Object.FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include);
                        if (fbMany != null) fbMany.InjectLocal(json.ToString());
                        yield return new WaitForSeconds(2f);
                        ScreenCapture.CaptureScreenshot(Path.Combine(UnityEngine.Application.persistentDataPath, "ui-22-bt-lista-gora.png"));
                        yield return new WaitForSeconds(1f);
                        // The scroll view is the nearest ScrollRect above btListRoot. Without it,
                        // or without an EventSystem, the scroll check is skipped with an error,
                        // but the shot name is still set.
                        RectTransform content = menuCtl != null ? menuCtl.btListRoot : null;
                        ScrollRect scroll = content != null ? content.GetComponentInParent<ScrollRect>() : null;
                        EventSystem es = EventSystem.current;
                        if (scroll == null || es == null)
                        {
                            Debug.LogError("[ui] bt-lista: BLAD — brak okna z przewijaniem (ScrollRect) albo EventSystem");
                        }
                        else
                        {
                            var inputModule = es.GetComponent<InputSystemUIInputModule>();
                            // One wheel notch is the input module's scrollDeltaPerTick, or 1 when
                            // that module is missing. Each synthetic event scrolls down by one
                            // notch.
                            float tick = inputModule != null ? inputModule.scrollDeltaPerTick : 1f;
                            float firstY = 0f;
                            // Twelve scroll events go to IScrollHandler through ExecuteEvents, one
                            // per frame. firstY records the content position after the first
                            // event, and the log compares it with the position after all twelve.
                            for (int z = 0; z < 12; z++)
                            {
                                var pe = new PointerEventData(es) { scrollDelta = new Vector2(0f, -tick) };
                                ExecuteEvents.Execute<IScrollHandler>(scroll.gameObject, pe, ExecuteEvents.scrollHandler);
                                if (z == 0) firstY = content.anchoredPosition.y;
                                yield return null;
                            }
                            yield return new WaitForSeconds(1f);
                            // The last child of the content is taken as the final row and
                            // projected to screen space at its centre.
                            var last = content.GetChild(content.childCount - 1) as RectTransform;
                            var lastCanvas = last.GetComponentInParent<Canvas>();
                            // For an overlay canvas the camera stays null, which
                            // RectTransformUtility.WorldToScreenPoint treats as screen-space
                            // coordinates.
                            Camera cam = lastCanvas != null && lastCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? lastCanvas.worldCamera : null;
                            Vector2 screenPt = RectTransformUtility.WorldToScreenPoint(cam, last.TransformPoint(last.rect.center));
                            var hits = new List<RaycastResult>();
                            // EventSystem.RaycastAll sorts hits front to back, so hits[0] is the
                            // topmost UI element at the row centre. The row counts as clickable
                            // only when that element's parent Button is the row itself.
                            es.RaycastAll(new PointerEventData(es) { position = screenPt }, hits);
                            Button hitBtn = hits.Count > 0 ? hits[0].gameObject.GetComponentInParent<Button>() : null;
                            bool clickable = hitBtn != null && hitBtn.transform == last;
                            var lastLabel = last.GetComponentInChildren<TMP_Text>(true);
                            Scrollbar bar = scroll.verticalScrollbar;
                            // The log reports the row count, the content and viewport heights, the
                            // positions after one and after twelve notches, whether the vertical
                            // scrollbar is visible, and the click test with the hit object's name.
                            Debug.Log(string.Format("[ui] bt-lista: wierszy {0}, treść {1:F0} px, okno {2:F0} px, ",
                                          content.childCount - 1, content.rect.height, ((RectTransform)scroll.transform).rect.height) +
                                      string.Format("1 ząbek = {0:F0} px, po 12 ząbkach y={1:F0}, pasek {2}, ",
                                          firstY, content.anchoredPosition.y, bar != null && bar.gameObject.activeInHierarchy ? "widoczny" : "BRAK") +
                                      "ostatni „" + (lastLabel != null ? lastLabel.text : "?") + "” klikalny=" + (clickable ? "TAK" : "NIE") +
                                      " (trafienie: " + (hits.Count > 0 ? hits[0].gameObject.name : "nic") + ")");
                        }
                        shotOverride = "ui-22-bt-lista-dol";
                    }
                }
                else if (uiShot == 4 || uiShot == 5)
                {
                    // ui-4: cykle tras, ui-5: szczegóły trasy
                    if (sensors != null) sensors.SetActive(false);
                    if (menuCtl != null && menuCtl.menuRoot != null) menuCtl.menuRoot.SetActive(true);
                    // RouteBrowser is found even on an inactive object and is then activated.
                    var browser = UnityEngine.Object.FindFirstObjectByType<RouteBrowser>(FindObjectsInactive.Include);
                    if (browser != null)
                    {
                        browser.gameObject.SetActive(true);
                        string[] bArgs = System.Environment.GetCommandLineArgs();
                        // SetFilter is called for each -garvoria-szukaj occurrence, so the last
                        // one is the filter in effect.
                        for (int bk = 0; bk < bArgs.Length - 1; bk++)
                            if (bArgs[bk] == "-garvoria-szukaj") browser.SetFilter(bArgs[bk + 1]);
                        if (uiShot == 5 && browser.catalog != null)
                        {
                            // Scenario 5 opens the first cycle that has at least one playable
                            // route and matches the current filter. If none qualifies, no cycle is
                            // opened and the route selection below still runs.
                            var cycles = browser.catalog.Cycles();
                            for (int cy = 0; cy < cycles.Count; cy++)
                            {
                                if (browser.catalog.PlayableCount(cycles[cy]) > 0 && browser.catalog.Matches(cycles[cy], browser.Filter))
                                {
                                    browser.OpenCycle(cy);
                                    break;
                                }
                            }
                            for (int bk = 0; bk < bArgs.Length - 1; bk++)
                            {
                                if (bArgs[bk] != "-garvoria-trasa") continue;
                                for (int ri = 0; ri < browser.catalog.entries.Length; ri++)
                                {
                                    // -garvoria-trasa picks the route by exact id, case-sensitive,
                                    // inside the opened cycle.
                                    if (browser.catalog.entries[ri] != null && browser.catalog.entries[ri].routeId == bArgs[bk + 1])
                                    {
                                        browser.SelectRoute(ri);
                                        break;
                                    }
                                }
                            }
                        }
                        // -garvoria-obecnosc trasa:liczba,...: obecność innych zawodników na trasach
                        for (int bk = 0; bk < bArgs.Length - 1; bk++)
                        {
                            // The presence value is turned into rooms JSON, e.g. "a:3,b:1" becomes
                            // {"rooms":{"a":3,"b":1}}. Pairs without exactly one colon are
                            // skipped, and a comma is added only when the last character is not
                            // the opening brace. Values are copied as written, so they must
                            // already be JSON values. Each occurrence of the switch waits 3 s,
                            // parses and repaints the browser's RoutePresence if there is one.
                            if (bArgs[bk] != "-garvoria-obecnosc") continue;
                            yield return new WaitForSeconds(3f);
                            var rooms = new StringBuilder("{\"rooms\":{");
                            foreach (string para in bArgs[bk + 1].Split(','))
                            {
                                string[] kv = para.Split(':');
                                if (kv.Length != 2) continue;
                                if (rooms[rooms.Length - 1] != '{') rooms.Append(',');
                                rooms.Append('"').Append(kv[0].Trim()).Append("\":").Append(kv[1].Trim());
                            }
                            RoutePresence.Parsuj(rooms.Append("}}").ToString());
                            var presence = browser.GetComponent<RoutePresence>();
                            if (presence != null) presence.Maluj();
                        }
                    }
                    else Debug.LogError("[ui] BLAD — brak RouteBrowser w scenie (odpal TRASY 3)");
                    shotOverride = uiShot == 4 ? "ui-4-trasy-cykle" : "ui-5-trasy-szczegoly";
                }
                else if (uiShot == 6 || uiShot == 9)
                {
                    // ui-6/ui-9: garaż (rower) lub garderoba (bieg)
                    if (sensors != null) sensors.SetActive(false);
                    if (menuCtl != null && menuCtl.menuRoot != null) menuCtl.menuRoot.SetActive(true);
                    string[] gArgs = System.Environment.GetCommandLineArgs();
                    // The SSAO switch only logs: it passes the parsed number to
                    // RouteManager.SsaoMetoda and prints the returned value.
                    int ssaoIx = Array.IndexOf(gArgs, "-garvoria-ssaometoda");
                    if (ssaoIx >= 0 && ssaoIx + 1 < gArgs.Length && int.TryParse(gArgs[ssaoIx + 1], out int metoda))
                        Debug.Log("[ui] SSAO metoda " + metoda + " na " + RouteManager.SsaoMetoda(metoda) + " rendererach");
                    int rowerIx = Array.IndexOf(gArgs, "-garvoria-garazrower");
                    // The bike model comes from -garvoria-garazrower. Without it, scenario 9 falls
                    // back to "szosa" and scenario 6 to no model.
                    string rower = rowerIx >= 0 && rowerIx + 1 < gArgs.Length ? gArgs[rowerIx + 1] : uiShot == 9 ? "szosa" : null;
                    if (!string.IsNullOrEmpty(rower))
                    {
                        // The stored model is saved before the change, as "" when the key is
                        // absent, and restored in the tail. A non-null modelRestore is what
                        // triggers that restore.
                        modelRestore = PlayerPrefs.GetString("bramevel.garage.model", "");
                        RiderFit.SetModelGracza(RiderFit.ParseModel(rower));
                    }
                    // These two calls run before the garage opens, whether or not a model was set.
                    GarderobaNaZrzut();
                    KaskNaZrzut();
                    var garage = UnityEngine.Object.FindFirstObjectByType<GarageController>(FindObjectsInactive.Include);
                    if (garage != null) garage.UiToggle();
                    else Debug.LogError("[ui] BLAD — brak GarageController w scenie");
                    // Example: running with rower "szosa" gives "ui-6-garderoba-szosa", and
                    // cycling with no model gives "ui-6-garaz". Scenario 9 also uses these "ui-6"
                    // names.
                    shotOverride = (DyscyplinaGry.Bieganie ? "ui-6-garderoba" : "ui-6-garaz") + (string.IsNullOrEmpty(rower) ? "" : "-" + rower);
                    int widokIx = Array.IndexOf(gArgs, "-garvoria-garazwidok");
                    string widok = widokIx >= 0 && widokIx + 1 < gArgs.Length ? gArgs[widokIx + 1] : null;
                    if (garage != null && !string.IsNullOrEmpty(widok))
                    {
                        yield return new WaitForSeconds(1f);
                        // Aliases are accepted in pairs for the same tab: kask or glowa, rama or
                        // okulary, kola or buty. An unknown view logs an error, but the name still
                        // gets that view appended.
                        switch (widok)
                        {
                            case "stroj": garage.UiTabStroj(); break;
                            case "skora": garage.UiTabSkora(); break;
                            case "kask":
                            case "glowa": garage.UiTabKask(); break;
                            case "rama":
                            case "okulary": garage.UiTabRower(); break;
                            case "kola":
                            case "buty": garage.UiTabKola(); break;
                            default: Debug.LogError("[ui] -garvoria-garazwidok: nieznany widok " + widok); break;
                        }
                        shotOverride = (DyscyplinaGry.Bieganie ? "ui-6-garderoba-" : "ui-6-garaz-") + widok + (string.IsNullOrEmpty(rower) ? "" : "-" + rower);
                    }
                }
                else if (uiShot == 7)
                {
                    if (sensors != null) sensors.SetActive(false);
                    if (menuCtl != null && menuCtl.menuRoot != null) menuCtl.menuRoot.SetActive(true);
                    // Options open only when the controller has an options panel. Otherwise an
                    // error is logged and the plain menu is captured.
                    if (menuCtl != null && menuCtl.optionsPanel != null) menuCtl.UiToggleOptions();
                    else Debug.LogError("[ui] BLAD — brak OptionsPanel w scenie");
                    shotOverride = "ui-7-ustawienia";
                }
                else if (uiShot == 8)
                {
                    string[] iArgs = System.Environment.GetCommandLineArgs();
                    int icuIx = Array.IndexOf(iArgs, "-garvoria-icushot");
                    // -garvoria-icushot is set before the profile opens, so the tile reads it when
                    // it is drawn.
                    if (icuIx >= 0 && icuIx + 1 < iArgs.Length && int.TryParse(iArgs[icuIx + 1], out int icuShot))
                        IntervalsIcuTile.DebugShot = icuShot;
                    if (sensors != null) sensors.SetActive(false);
                    if (menuCtl != null && menuCtl.menuRoot != null) menuCtl.menuRoot.SetActive(true);
                    if (menuCtl != null && menuCtl.profilePanel != null) menuCtl.UiToggleProfile();
                    else Debug.LogError("[ui] BLAD — brak ProfilePanel w scenie");
                    shotOverride = "ui-8-profil";
                }
                else if (uiShot == 19)
                {
                    // ui-19: wstęp testu FTP z ekranu treningów
                    if (sensors != null) sensors.SetActive(false);
                    if (menuCtl != null && menuCtl.menuRoot != null) menuCtl.menuRoot.SetActive(true);
                    // The workouts list is toggled open and given 0.4 s, and then the FTP intro is
                    // opened over it.
                    var workouts = UnityEngine.Object.FindFirstObjectByType<WorkoutsScreen>(FindObjectsInactive.Include);
                    if (workouts != null && menuCtl != null && menuCtl.workoutsPanel != null)
                    {
                        menuCtl.UiToggleWorkouts();
                        yield return new WaitForSeconds(0.4f);
                        workouts.UiFtpIntro();
                    }
                    else Debug.LogError("[ui] BLAD — brak WorkoutsScreen (odpal TRENING 1 + TEST FTP - UI)");
                    shotOverride = "ui-19-ftp-intro";
                }
                else if (uiShot == 15 || uiShot == 16 || uiShot == 18)
                {
                    // ui-15: lista treningów, ui-16: kreator (z testem przeciągania bloków), ui-18: wybór mapy treningu
                    if (sensors != null) sensors.SetActive(false);
                    if (menuCtl != null && menuCtl.menuRoot != null) menuCtl.menuRoot.SetActive(true);
                    var workouts = UnityEngine.Object.FindFirstObjectByType<WorkoutsScreen>(FindObjectsInactive.Include);
                    if (workouts != null && menuCtl != null && menuCtl.workoutsPanel != null)
                    {
                        // The sample list follows the discipline: two running samples or two
                        // cycling samples, set through PokazTymczasowo before the panel is toggled
                        // open.
                        if (DyscyplinaGry.Bieganie)
                            WorkoutBieg.PokazTymczasowo(new List<WorkoutDef> { SmokeRunner.SampleBieg(), SmokeRunner.SampleBieg2() });
                        else
                            WorkoutLog.PokazTymczasowo(new List<WorkoutDef> { SmokeRunner.SampleWorkout(), SmokeRunner.SampleWorkout2() });
                        // DebugShowImport is set before the toggle, so the screen can read it when
                        // it opens.
                        if (Array.IndexOf(System.Environment.GetCommandLineArgs(), "-garvoria-importshot") >= 0)
                            WorkoutsScreen.DebugShowImport = true;
                        menuCtl.UiToggleWorkouts();
                        if (uiShot == 16)
                        {
                            yield return new WaitForSeconds(0.4f);
                            // Scenario 16 opens a new editor and loads the running or cycling
                            // sample. The drag check below expects that sample to hold 4 blocks.
                            workouts.UiNew();
                            var editor = workouts.editor;
                            if (editor != null) editor.Open(DyscyplinaGry.Bieganie ? SmokeRunner.SampleBieg() : SmokeRunner.SampleWorkout());
                            if (editor != null && editor.timelineHit != null)
                            {
                                // One frame passes so the editor's layout is built before world
                                // corners are read.
                                yield return null;
                                // The first palette tile with kind 1 is used. If none exists, the
                                // insert is skipped and the log ends in BLAD.
                                WorkoutPaletteTile tile = null;
                                foreach (var paletteTile in workouts.GetComponentsInChildren<WorkoutPaletteTile>(true))
                                {
                                    if (paletteTile.kind == 1)
                                    {
                                        tile = paletteTile;
                                        break;
                                    }
                                }
                                var corners = new Vector3[4];
                                editor.timelineHit.GetWorldCorners(corners);
                                // GetWorldCorners fills bottom-left, top-left, top-right and
                                // bottom-right in order, so corners[0] to corners[2] is the
                                // diagonal, and the drop point sits 35 % of the way along it. A
                                // timeline from (100,100) to (900,300) gives (380,170).
                                var drop = new PointerEventData(EventSystem.current) { position = Vector3.Lerp(corners[0], corners[2], 0.35f) };
                                int startCount = editor.WorkingBlockCount;
                                if (tile != null)
                                {
                                    // The drag is started, moved onto the drop point and held for
                                    // 0.35 s, so the extra screenshot catches it in progress
                                    // before DragEnd inserts the block.
                                    editor.BeginPaletteDrag(tile.kind, tile.graphRoot, drop);
                                    editor.DragMove(drop);
                                    yield return new WaitForSeconds(0.35f);
                                    string dragPng = Path.Combine(UnityEngine.Application.persistentDataPath, "ui-16b-drag.png");
                                    ScreenCapture.CaptureScreenshot(dragPng);
                                    Debug.Log("[ui] ui-16b-drag (duch + znacznik dropu) -> " + dragPng);
                                    yield return new WaitForSeconds(1f);
                                    editor.DragEnd(drop);
                                }
                                int afterInsert = editor.WorkingBlockCount;
                                // The removal drag takes bar 0 to a point 240 px from the left and
                                // 40 px below the top of the screen, away from the timeline, and
                                // ends it there.
                                var away = new PointerEventData(EventSystem.current) { position = new Vector2(240f, Screen.height - 40f) };
                                editor.BeginBarDrag(0, drop);
                                editor.DragMove(away);
                                editor.DragEnd(away);
                                int afterRemove = editor.WorkingBlockCount;
                                // The verdict needs the tile, a start count of exactly 4, one more
                                // block after the insert and a return to the start count after the
                                // removal, matching "4/5/4" in the message.
                                Debug.Log((tile != null && startCount == 4 && afterInsert == startCount + 1 && afterRemove == startCount ? "[ui] " : "[ui] BLAD — ") +
                                          string.Format("kreator-dnd: start={0} po wstawieniu={1} po usunieciu={2} (oczekiwane 4/5/4)", startCount, afterInsert, afterRemove));
                            }
                        }
                    }
                    else Debug.LogError("[ui] BLAD — brak WorkoutsScreen/workoutsPanel (odpal TRENING 1)");
                    // Scenario 18 shows the map picker for the first workout in the current
                    // discipline's list, and an empty list logs an error.
                    if (uiShot == 18 && workouts != null)
                    {
                        yield return new WaitForSeconds(0.4f);
                        var lista = DyscyplinaGry.Bieganie ? WorkoutBieg.Lista() : WorkoutLog.All();
                        if (lista.Count > 0) workouts.ShowPicker(lista[0]);
                        else Debug.LogError("[ui] BLAD — brak treningow do pokazania pickera map");
                    }
                    shotOverride = uiShot == 15 ? "ui-15-treningi" : uiShot == 16 ? "ui-16-kreator" : "ui-18-mapy-treningu";
                }
                else if (uiShot >= 50 && uiShot <= 53)
                {
                    // ekran wyboru dyscypliny i menu biegania
                    if (sensors != null) sensors.SetActive(false);
                    if (menuCtl != null && menuCtl.menuRoot != null) menuCtl.menuRoot.SetActive(true);
                    // 51 is the portrait variant, and 52 and 53 set running temporarily.
                    if (uiShot == 51)
                    {
                        UnityEngine.Screen.SetResolution(554, 1200, FullScreenMode.Windowed);
                        yield return new WaitForSeconds(1.5f);
                    }
                    if (uiShot >= 52) DyscyplinaGry.UstawTymczasowo(Dyscyplina.Bieganie);
                    if (uiShot == 53)
                    {
                        // Scenario 53 feeds a fixed wpstats message through JsonUtility into
                        // RideLog.ApplyServer instead of calling DyscyplinaStart.Pokaz.
                        RideLog.ApplyServer(JsonUtility.FromJson<BridgeMsg>(
                            "{\"type\":\"wpstats\",\"stXp\":558,\"stLevel\":1,\"stDays\":4,\"stRides\":3,"
                            + "\"stRecent\":[{\"name\":\"ENEA BYDGOSZCZ\",\"km\":5.0,\"sec\":1620,\"avgW\":0,\"date\":\"2026-10-22\",\"sport\":\"run\",\"pace\":324},"
                            + "{\"name\":\"CASTLE MALBORK\",\"km\":12.0,\"sec\":1200,\"avgW\":200,\"date\":\"2026-10-21\"}],"
                            + "\"stWeekStart\":\"2026-10-19\",\"stWeekMin\":[0,60,0,0,0,0,0],\"stWeekTime\":3600,\"stWeekDist\":20000,\"stWeekKcal\":720,"
                            + "\"stRunWeekMin\":[0,0,27,0,35,0,0],\"stRunWeekTime\":3720,\"stRunWeekDist\":11200,\"stRunWeekKcal\":840,\"stRunXp\":112,\"stRunRides\":2}"));
                    }
                    else
                    {
                        yield return new WaitForSeconds(0.3f);
                        // The flag passed to Pokaz is true for 50 and 51 and false for 52.
                        DyscyplinaStart.Pokaz(menuCtl, uiShot != 52);
                    }
                    shotOverride = uiShot == 50 ? "ui-50-dyscyplina-start" :
                                   uiShot == 51 ? "ui-51-dyscyplina-pion" :
                                   uiShot == 52 ? "ui-52-dyscyplina-z-menu" : "ui-53-menu-bieganie";
                }
                else if (uiShot >= 60 && uiShot <= 73 || uiShot >= 100 && uiShot <= 119)
                {
                    // menu sesji jazdy
                    if (sensors != null) sensors.SetActive(false);
                    if (menuCtl != null && menuCtl.menuRoot != null) menuCtl.menuRoot.SetActive(true);
                    // The session-menu handler receives only uiShot and the controller, and its
                    // name is read after it finishes.
                    yield return MenuJazdyZrzuty.Przygotuj(uiShot, menuCtl);
                    shotOverride = MenuJazdyZrzuty.Nazwa;
                }
                else
                {
                    if (sensors != null) sensors.SetActive(false);
                    if (menuCtl != null && menuCtl.menuRoot != null) menuCtl.menuRoot.SetActive(true);
                    shotOverride = "ui-3-menu";
                    // -garvoria-statstest applies a fixed wpstats message after 0.5 s. It then
                    // logs the recent count, weekly distance and XP read back from RideLog, so the
                    // log shows what the menu was given.
                    if (Array.IndexOf(System.Environment.GetCommandLineArgs(), "-garvoria-statstest") >= 0)
                    {
                        yield return new WaitForSeconds(0.5f);
                        RideLog.ApplyServer(JsonUtility.FromJson<BridgeMsg>(
                            "{\"type\":\"wpstats\",\"stXp\":558,\"stLevel\":1,\"stDays\":3,\"stRides\":3,"
                            + "\"stRecent\":[{\"name\":\"CASTLE MALBORK\",\"km\":12.0,\"sec\":1200,\"avgW\":200,\"date\":\"2026-08-22\"},"
                            + "{\"name\":\"ENERGY GNIEWINO\",\"km\":22.64,\"sec\":3600,\"avgW\":210,\"date\":\"2026-08-21\"}],"
                            + "\"stWeekStart\":\"2026-08-17\",\"stWeekMin\":[0,0,0,0,60,20,0],\"stWeekTime\":4800,\"stWeekDist\":34640,\"stWeekKcal\":996}"));
                        Debug.Log("[ui] statstest: recent=" + RideLog.Recent().Count + " week=" + RideLog.WeekDistM + " m, xp=" + RideLog.Xp);
                        shotOverride = "ui-3-menu-stats";
                    }
                }
            }
            // Every scenario ends here, with a 2.5 s settle before the capture.
            yield return new WaitForSeconds(2.5f);
            int aktywneCanvasy = 0;
            // Inactive objects are excluded, and isActiveAndEnabled also drops disabled Canvas
            // components. The count is logged with the shot.
            foreach (var cv in FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                if (cv.isActiveAndEnabled) aktywneCanvasy++;
            // -garvoria-zrzut X: dopisek do nazwy pliku
            string[] zArgs = System.Environment.GetCommandLineArgs();
            // Each -garvoria-zrzut occurrence appends "-" and its value, e.g. two switches with
            // "a" and "b" turn "ui-3-menu" into "ui-3-menu-a-b".
            for (int k = 0; k < zArgs.Length - 1; k++)
                if (zArgs[k] == "-garvoria-zrzut") shotOverride += "-" + zArgs[k + 1];
            string pngPath = Path.Combine(UnityEngine.Application.persistentDataPath, shotOverride + ".png");
            // CaptureScreenshot writes the file after the current frame renders, not at the call.
            // The log therefore prints the path before the file exists, and the later waits keep
            // the application running while it is written.
            ScreenCapture.CaptureScreenshot(pngPath);
            Debug.Log(string.Format("[ui] {0} {1}x{2} · aktywnych canvasow: {3} -> {4}", shotOverride, Screen.width, Screen.height, aktywneCanvasy, pngPath));
            // -garvoria-klatki: dwie kolejne klatki do porównania
            if (Array.IndexOf(System.Environment.GetCommandLineArgs(), "-garvoria-klatki") >= 0)
            {
                yield return new WaitForSeconds(0.5f);
                // Two frames are captured back to back, each after WaitForEndOfFrame, which
                // CaptureScreenshotAsTexture needs in order to read a finished frame. They are
                // written as -k1 and -k2 beside the main shot, and each texture is destroyed after
                // encoding.
                for (int shotFrame = 1; shotFrame <= 2; shotFrame++)
                {
                    yield return new WaitForEndOfFrame();
                    Texture2D tex = ScreenCapture.CaptureScreenshotAsTexture();
                    File.WriteAllBytes(Path.Combine(UnityEngine.Application.persistentDataPath, shotOverride + "-k" + shotFrame + ".png"), tex.EncodeToPNG());
                    Destroy(tex);
                }
                Debug.Log("[ui] " + shotOverride + ": dwie kolejne klatki (-k1, -k2)");
            }
            yield return new WaitForSeconds(2f);
            // przywrócenie modelu roweru sprzed zrzutu garażu
            if (modelRestore != null)
            {
                // A saved empty string means the key did not exist before, so it is deleted
                // instead of being set to "".
                if (modelRestore == "") PlayerPrefs.DeleteKey("bramevel.garage.model");
                else PlayerPrefs.SetString("bramevel.garage.model", modelRestore);
                PlayerPrefs.Save();
            }
            GarderobaPoZrzucie();
            // Before quitting, the routine waits while TrasyMapa.TestIdzie is true, for at most
            // 150 s of real time. It then exits with code 0 whether or not that test finished.
            float quitStart = Time.realtimeSinceStartup;
            while (TrasyMapa.TestIdzie && Time.realtimeSinceStartup - quitStart < 150f)
                yield return null;
            Application.Quit(0);
        }
    }
}
