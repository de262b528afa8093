/*
 * Builds test data and checks for SmokeRunner. It holds sample workout definitions built in code,
 * a screenshot coroutine, and a full ERG workout ride test, plus helpers that pull a number or a
 * clock time out of HUD text. The ride test waits for the bridge and turns on sim mode. It then
 * selects a route and arms a short workout, counts bridge events through handlers, judges the
 * counts and quits with exit code 0 or 1. The HUD check reads HudV3Controller and FreeRidePanelHud
 * text and compares the ride time against KilkaTrasJazda.CzasPrzed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace GarvoRia {

public partial class SmokeRunner : MonoBehaviour {
    static WorkoutDef SampleBieg()
    {
        // Targets are written as products with 6, and the casts lose nothing here: 47.5f * 6f is
        // exactly 285 and 67.5f * 6f is exactly 405.
        return new WorkoutDef { id = "wb-demo-interwaly", name = "Moje interwały na stadionie", sport = "run",
            blocks = new[] {
                new WorkoutBlock { type = 0, segs = new[] { new WorkoutSeg { dur = 600, w = 65 * 6 } } },
                new WorkoutBlock { type = 1, segs = new[] { new WorkoutSeg { dur = 300, w = 65 * 6, w2 = 55 * 6 } } },
                new WorkoutBlock { type = 2, reps = 6, segs = new[] { new WorkoutSeg { dur = 90, w = (int)(47.5f * 6f) }, new WorkoutSeg { dur = 90, w = 70 * 6 } } },
                new WorkoutBlock { type = 0, segs = new[] { new WorkoutSeg { dur = 300, w = (int)(67.5f * 6f) } } },
            } };
    }

    /// <summary>
    /// Same pattern as SampleBieg, with 52.5f * 6f giving exactly 315 for the repeated segment.
    /// </summary>
    static WorkoutDef SampleBieg2()
    {
        // bieg 2 — tempo ciągle, 3 bloki rozbudowane
        return new WorkoutDef { id = "wb-demo-tempo", name = "Niedzielne tempo 3 × 2 km", sport = "run",
            blocks = new[] {
                new WorkoutBlock { type = 0, segs = new[] { new WorkoutSeg { dur = 720, w = 380 } } },
                new WorkoutBlock { type = 2, reps = 3, segs = new[] { new WorkoutSeg { dur = 630, w = (int)(52.5f * 6f) }, new WorkoutSeg { dur = 180, w = 70 * 6 } } },
                new WorkoutBlock { type = 1, segs = new[] { new WorkoutSeg { dur = 420, w = 60 * 6, w2 = 70 * 6 } } },
            } };
    }

    /// <summary>
    /// No sport is set, unlike the run samples, so sport keeps its default value.
    /// </summary>
    static WorkoutDef SampleWorkout2()
    {
        return new WorkoutDef {
            id = "demo-ss", name = "Sweet Spot 3×10",
            blocks = new[] {
                new WorkoutBlock { type = 1, segs = new[] { new WorkoutSeg { dur = 600, w = 100, w2 = 180 } } },
                new WorkoutBlock { type = 2, reps = 3, segs = new[] {
                    new WorkoutSeg { dur = 600, w = 230 }, new WorkoutSeg { dur = 300, w = 140 } } },
                new WorkoutBlock { type = 1, segs = new[] { new WorkoutSeg { dur = 300, w = 160, w2 = 100 } } },
            },
        };
    }

    IEnumerator ZrzutEkranu(string nazwa)
    {
        // CaptureScreenshotAsTexture must run after the frame has finished rendering, hence the
        // wait.
        yield return new WaitForEndOfFrame();
        var tex = ScreenCapture.CaptureScreenshotAsTexture();
        string sciezka = Path.Combine(Application.persistentDataPath, nazwa + ".png");
        File.WriteAllBytes(sciezka, tex.EncodeToPNG());
        // The texture is a native Unity object and stays in memory until destroyed, so it is freed
        // once the PNG is written.
        UnityEngine.Object.Destroy(tex);
        Debug.Log($"[ui] {nazwa} {Screen.width}x{Screen.height} -> {sciezka}");
    }
    IEnumerator WorkoutTestRoutine() {
        Screen.SetResolution(1920, 1200, FullScreenMode.Windowed);
        yield return new WaitForSeconds(3f);
        var rm = UnityEngine.Object.FindFirstObjectByType<RouteManager>();
        var ctrl = UnityEngine.Object.FindFirstObjectByType<MainMenuController>(FindObjectsInactive.Include);
        var bridge = UnityEngine.Object.FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include);
        var gate = UnityEngine.Object.FindFirstObjectByType<LoginGate>(FindObjectsInactive.Include);
        // A missing login gate is not an error, unlike the three objects checked next.
        if (gate != null && gate.loginRoot != null) gate.loginRoot.SetActive(false);
        if (rm == null || ctrl == null || bridge == null) { Debug.LogError("[workouttest] BLAD — brak RouteManager/MainMenuController/BridgeClient"); Application.Quit(1); yield break; }
        // Polls every 0.5 s, at most 80 times, for about 40 s.
        for (float tw = 0; !bridge.Connected && tw < 40f; tw += 0.5f) yield return new WaitForSeconds(0.5f);
        if (!bridge.Connected) { Debug.LogError("[workouttest] BLAD — mostek nie wstal w 40 s (odpal panel)"); Application.Quit(1); yield break; }
        bridge.SendSimMode(true);
        yield return new WaitForSeconds(3f);
        int idx = 0;
        string[] args = Environment.GetCommandLineArgs();
        // Stops one short of the end so args[i + 1] exists. A later known route overrides an
        // earlier one, and an unknown name only warns and keeps the current idx.
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i] == "-garvoria-wtroute" && rm.IndexOf(args[i + 1]) is var f && f >= 0) { idx = f; }
            else if (args[i] == "-garvoria-wtroute") Debug.LogWarning("[workouttest] nieznana trasa „" + args[i + 1] + "\", jadę pierwszą z listy");
        // Nested coroutine: the workout is built and armed only after SelectWait finishes.
        yield return SelectWait(rm, idx, 60f);
        var wd = new WorkoutDef { id = "wt-erg", name = "Test ERG", blocks = new[] {
            new WorkoutBlock { type = 0, segs = new[] { new WorkoutSeg { dur = 30, w = 150 } } },
            new WorkoutBlock { type = 1, segs = new[] { new WorkoutSeg { dur = 30, w = 150, w2 = 250 } } },
            new WorkoutBlock { type = 0, segs = new[] { new WorkoutSeg { dur = 30, w = 120 } } },
        } };
        // Must be armed before UiStartWorkoutRide so the ride starts as a workout.
        WorkoutRun.Arm(wd);
        int ergStates = 0; var targets = new HashSet<int>(); bool gotResult = false, completed = false;
        float lastT = 0f;
        // Every ERG message is counted, but only "on" targets are stored, rounded, so a repeated
        // wattage counts once. These handlers are never removed.
        bridge.OnErgState += m => { ergStates++; if (m.on) targets.Add(Mathf.RoundToInt(m.watts)); };
        bridge.OnResult += m => { gotResult = true; completed = m.completed; };
        bridge.OnTelemetry += m => { lastT = m.t; };
        ctrl.UiStartWorkoutRide();
        yield return new WaitForSeconds(8f);
        // lastT stays 0 without telemetry; this only logs diagnostics and the test goes on.
        if (lastT <= 0f) Debug.LogWarning($"[workouttest] po 8 s bez telemetrii: hud={ctrl.hudCanvas != null && ctrl.hudCanvas.activeInHierarchy} bridge={bridge.Connected} armed={WorkoutRun.Active}");
        float t0 = Time.realtimeSinceStartup;
        float totalSec = WorkoutRun.TotalSec;
        // Ends on a result, on telemetry passing TotalSec + 2, or after 240 real seconds.
        while (!gotResult && lastT < totalSec + 2f && Time.realtimeSinceStartup - t0 < 240f)
            yield return new WaitForSeconds(0.5f);
        float tKoniec = lastT;
        // With no result, the run still passes when it got within 1 s of the end and
        // WorkoutRun.Extended is set. With TotalSec 90, an lastT of 89.2 qualifies.
        bool poCzasie = !gotResult && tKoniec >= totalSec - 1f && WorkoutRun.Extended;
        if (!gotResult) {
            // Forces the ride to end, then waits up to 15 s for the result message.
            bridge.SendAbort();
            float ta = Time.realtimeSinceStartup;
            while (!gotResult && Time.realtimeSinceStartup - ta < 15f) yield return new WaitForSeconds(0.25f);
        }
        // The end time must fall within [TotalSec − 1, TotalSec + 4]. With TotalSec 90 that is 89
        // to 94 s.
        bool erg = ergStates >= 3, rozne = targets.Count >= 5, czasok = tKoniec >= totalSec - 1f && tKoniec <= totalSec + 4f;
        bool ok = (gotResult && (completed || poCzasie)) && erg && rozne && czasok;
        Debug.Log($"[workouttest] result={gotResult} completed={completed} jedzDalej={poCzasie} ergstates={ergStates} " +
                  $"celow={targets.Count} lastT={tKoniec:F1}s → {(ok ? "OK" : "BLAD")}");
        if (!ok) Debug.LogError("[workouttest] BLAD — szczegoly wyzej");
        yield return new WaitForSeconds(2f);
        string raport = Path.Combine(Application.persistentDataPath, "workouttest-raport.png");
        // The file is written later by Unity, so there is a 1 s wait before moving on.
        ScreenCapture.CaptureScreenshot(raport);
        Debug.Log("[workouttest] zrzut raportu -> " + raport);
        yield return new WaitForSeconds(1f);
        var rr = UnityEngine.Object.FindAnyObjectByType<RideReport>(FindObjectsInactive.Include);
        // Without a RideReport, the discard is sent straight to the bridge with both save flags
        // false.
        if (rr != null) rr.UiDiscard(); else bridge.SendSaveDecision(false, false, "", null, null, null);
        Debug.Log("[workouttest] NIE ZAPISUJ: jazda testowa nie idzie na konto");
        yield return new WaitForSeconds(2f);
        Application.Quit(ok ? 0 : 1);
    }

    /// <summary>
    /// Strips tags, takes the first number with an optional "." or "," decimal, and parses it
    /// invariantly. "&lt;b&gt;12,5&lt;/b&gt; km" gives 12.5. No match gives -1, and a minus sign is
    /// ignored, so "-3" gives 3.
    /// </summary>
    static float PelnaLiczba(string tekst) {
        var m = System.Text.RegularExpressions.Regex.Match(System.Text.RegularExpressions.Regex.Replace(tekst ?? "", "<[^>]*>", ""), @"\d+(?:[.,]\d+)?");
        return m.Success && float.TryParse(m.Value.Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : -1f;
    }

    /// <summary>
    /// Passes only if the panel time is at least floor(CzasPrzed) − 2, the power text parses as an
    /// int, and ScreenFader.PlanszaTrwa is true. With CzasPrzed 30.7 the bar is 28 s, and a missing
    /// panel gives -1, which fails.
    /// </summary>
    static bool PelnaHudNaPlanszy(int i) {
        var hud = UnityEngine.Object.FindFirstObjectByType<HudV3Controller>(FindObjectsInactive.Include);
        var panel = UnityEngine.Object.FindFirstObjectByType<FreeRidePanelHud>(FindObjectsInactive.Include);
        string moc = hud != null && hud.powerText != null ? hud.powerText.text : "";
        string kad = hud != null && hud.cadenceText != null ? hud.cadenceText.text : "";
        string hr = hud != null && hud.hrText != null ? hud.hrText.text : "";
        float czas = panel != null ? panel.NCzas : -1f;
        int nCzasu = Mathf.FloorToInt(KilkaTrasJazda.CzasPrzed);
        bool okCzasu = czas >= nCzasu - 2f;
        // Power text with decimals or leftover tags fails this parse.
        bool liczba = int.TryParse(moc, out _), okNaPlanszy = ScreenFader.PlanszaTrwa;
        bool ok = okCzasu && liczba && okNaPlanszy;
        Debug.Log($"[kilkatest] PLANSZA {i + 1}: HUD moc {moc}, kadencja {kad}, tętno {hr}, czas jazdy {czas:0} s (licznik {nCzasu} s), plansza pod HUD-em {okNaPlanszy} → {(ok ? "OK" : "BLAD")}");
        return ok;
    }

    static float PelnaSekundy(string tekst) {
        // Parts fold base 60 from the left: "1:02:05" becomes ((1·60)+2)·60+5 = 3725. A bare "45"
        // or any non-integer part gives -1.
        string[] czesci = System.Text.RegularExpressions.Regex.Replace(tekst ?? "", "<[^>]*>", "").Trim().Split(':');
        float wynik = 0;
        foreach (var c in czesci) { if (!int.TryParse(c.Trim(), out int v)) return -1f; wynik = wynik * 60f + v; }
        return czesci.Length >= 2 ? wynik : -1f;
    }
}
} // namespace GarvoRia
