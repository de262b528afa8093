/*
 * Records a scripted ride along one route for a reel, either saving every rendered frame as a JPEG
 * or measuring frame times instead. It sets up the window, sport, outfit and bike, opens free ride
 * and waits for the HUD. It then feeds simulated device and telemetry messages into the local
 * bridge, so the game reacts as if real hardware were connected. Each entry in reelSegs is handled
 * in turn: teleport, camera hook, bots and rivals, then a per-frame loop that ends with a log
 * report. Afterwards the saved garage model is put back and the application quits with exit code
 * 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using GarvoRia.Core;

namespace GarvoRia
{
    /// Nagrywanie klatek przejazdu trasy i pomiar płynności (tryb reel).
    public partial class SmokeRunner : MonoBehaviour
    {
        /// Wybór trasy, symulowane urządzenia przez mostek, potem dla każdego
        /// odcinka zrzuty klatek do plików albo pomiar czasów klatek.
        IEnumerator ReelRoutine()
        {
            // The fixed window size sets the frame size, and vSync is off so the display rate does
            // not cap frame times; the 3 s wait gives the scene time to load before objects are
            // looked up.
            Screen.SetResolution(reelW, reelH, FullScreenMode.Windowed);
            QualitySettings.vSyncCount = 0;
            yield return new WaitForSeconds(3f);
            var route = FindFirstObjectByType<RouteManager>();
            // Every setup failure logs an error and quits with exit code 1, so a script running
            // the build can tell a failed reel from a finished one.
            if (route == null) { Debug.LogError("[reel] brak RouteManagera"); Application.Quit(1); yield break; }
            var meny = FindFirstObjectByType<MainMenuController>(FindObjectsInactive.Include);
            // dyscyplina na czas nagrania
            if (reelSport == "run") DyscyplinaGry.UstawTymczasowo(Dyscyplina.Biegi);
            else if (reelSport == "ride") DyscyplinaGry.UstawTymczasowo(Dyscyplina.KolarstwoRowerem);
            GarderobaNaZrzut();
            KaskNaZrzut();
            // rower bohatera z argumentu; poprzedni wybór garażu wraca na końcu
            var argsA = Environment.GetCommandLineArgs();
            // The model name is the argument that follows the flag; the flag alone is ignored.
            // Because modelRestore must still be null, the player's earlier choice is saved only
            // once and cannot be overwritten by the reel's own model.
            int mi = Array.IndexOf(argsA, "-garvoria-garazrower");
            if (mi >= 0 && mi + 1 < argsA.Length && modelRestore == null)
            {
                // An empty default here later means no key is stored, and the restore at the end
                // deletes the key instead of writing a value.
                modelRestore = PlayerPrefs.GetString("bramevel.garage.model", "");
                RiderFit.SetModelGracza(RiderFit.ParseModel(argsA[mi + 1]));
                if (GarageController.Current != null) GarageController.Current.OdswiezGracza();
                Debug.Log("[reel] rower bohatera: " + argsA[mi + 1]);
            }
            if (meny != null) meny.UiFreeRide();
            yield return new WaitForSeconds(1.5f);

            // An unknown route id is fatal, and the log lists every known id to help correct the
            // argument.
            int ri = Array.IndexOf(route.routeIds, reelRouteId);
            if (ri < 0)
            {
                Debug.LogError("[reel] nie ma trasy '" + reelRouteId + "' (routeIds: " + string.Join(",", route.routeIds) + ")");
                Application.Quit(1); yield break;
            }
            yield return SelectWait(route, ri, 60f);

            // czekamy na HUD (do 40 s), jazdę ponawiamy co 4 s
            float hudW = 0f, retryT = 4f;
            // The wait is counted in game time and gives up after 40 s, then goes on anyway.
            // UiFreeRide is called again each time the counter passes 4, 8, 12 s, and so on, in
            // case the first call did not start the ride.
            while (hudW < 40f && (route.hud == null || !route.hud.gameObject.activeInHierarchy))
            {
                if (meny != null && hudW >= retryT) { meny.UiFreeRide(); retryT += 4f; }
                hudW += Time.deltaTime;
                yield return null;
            }
            // ekran logowania zasłoniłby zrzuty
            var loginReel = FindFirstObjectByType<LoginGate>(FindObjectsInactive.Include);
            // The login root is hidden only if it is currently active.
            if (loginReel != null && loginReel.loginRoot != null && loginReel.loginRoot.activeSelf)
                loginReel.loginRoot.SetActive(false);
            var path = route.CurrentPath; var rider = route.rider;
            var br = FindFirstObjectByType<BridgeClient>();
            if (path == null || rider == null || br == null)
            { Debug.LogError("[reel] brak trasy/ridera/mostka (" + (path != null) + "/" + (rider != null) + "/" + (br != null) + ")"); Application.Quit(1); yield break; }

            // The path is built before the rider is enabled, so the rider never moves on a path
            // that has not been built yet.
            path.Build();
            rider.enabled = true;                 // teraz rowerzysta zaczyna jechać
            // urządzenia wchodzą jak z panelu sprzętu, lokalnie przez mostek
            br.MarkLocalConnected();
            // Running and cycling announce different device sets: a treadmill simulator plus heart
            // rate, or a trainer with heart rate and cadence. This choice matches the sport forced
            // earlier.
            if (reelSport == "run")
                br.InjectLocal("{\"type\":\"devices\",\"panelVersion\":\"1.1.0\",\"run\":1,\"runStatus\":\"connected\",\"runName\":\"SYMULATOR BIEZNI\",\"runKind\":\"SIM\",\"hrStatus\":\"connected\",\"hrName\":\"PULSOMETR\"}");
            else
                br.InjectLocal("{\"type\":\"devices\",\"panelVersion\":\"1.0.18\",\"trainerStatus\":\"connected\",\"trainerName\":\"TRENAZER\",\"trainerKind\":\"FTMS\",\"hrStatus\":\"connected\",\"hrName\":\"PULSOMETR\",\"cadenceStatus\":\"connected\"}");
            yield return new WaitForSeconds(1f);

            // sprzątanie widoku przed zrzutami
            if (meny != null && meny.fpsCounter != null) meny.fpsCounter.gameObject.SetActive(false);
            var devToggle = FindAny("DevDriveToggle");
            if (devToggle != null) devToggle.SetActive(false);
            if (reelSport == "run")
                foreach (var hud in FindObjectsByType<DevDriveHud>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    Destroy(hud);
            if (reelNoHud && meny != null && meny.hudCanvas != null) meny.hudCanvas.SetActive(false);
            if (reelHudW)
                foreach (var scaler in FindObjectsByType<CanvasScaler>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    if (scaler.uiScaleMode == CanvasScaler.ScaleMode.ScaleWithScreenSize) scaler.matchWidthOrHeight = 0f;
            // Reflection writes the private myName field of every list, so the player shows as
            // "TY". If the field does not exist, this step is skipped without a log.
            var fMyName = typeof(RidersList).GetField("myName",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (fMyName != null)
                foreach (var lista in FindObjectsByType<RidersList>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    fMyName.SetValue(lista, "TY");
            var remote = FindFirstObjectByType<RemoteRiders>(FindObjectsInactive.Include);
            // The rider cap is raised to at least 40 and never lowered.
            if (remote != null) remote.maxRiders = Mathf.Max(remote.maxRiders, 40);
            if (!string.IsNullOrEmpty(reelTex))
                foreach (var wpis in reelTex.Split(';'))
                {
                    // The reeltex format is "name=path;name=path". Splitting on the first '=' only
                    // keeps any '=' inside the path.
                    string[] kv = wpis.Split(new[] { '=' }, 2);
                    if (kv.Length != 2 || !File.Exists(kv[1].Trim())) { Debug.LogError("[reel] reeltex: brak pliku " + wpis); continue; }
                    // The 2×2 size is only a starting size, because LoadImage replaces it with the
                    // image's own size. If decoding fails, the entry is dropped without a log.
                    var texR = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    if (!texR.LoadImage(File.ReadAllBytes(kv[1].Trim()))) continue;
                    texR.wrapMode = TextureWrapMode.Clamp;
                    texR.anisoLevel = 8;
                    reelTexy.Add((kv[0].Trim(), texR));
                    Debug.Log($"[reel] reeltex {kv[0]} <- {kv[1]} ({ZastosujReelTex(kv[0].Trim(), texR, false)} materiałów)");
                }
            if (reelHq > 0f)
            {
                MainMenuController.ApplyQualityChip(2);
                var urp = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
                // Render scale is limited to 0.5–2, so for example reelHq 3 gives 2 and 0.2 gives
                // 0.5.
                if (urp != null) urp.renderScale = Mathf.Clamp(reelHq, 0.5f, 2f);
                Debug.Log("[reel] HQ: " + MainMenuController.GraphicsSummary());
            }
            PrzygotujTrase();
            var ic = CultureInfo.InvariantCulture;
            float len = path.TotalLength;
            // nachylenie: różnica wysokości na ±6 m wokół dd, przycięte do trasy
            float NachylenieNa(float dd) { float d1 = Mathf.Clamp(dd - 6f, 0f, len), d2 = Mathf.Clamp(dd + 6f, 0f, len); return d2 > d1 + 0.5f ? (path.SamplePos(d2).y - path.SamplePos(d1).y) / (d2 - d1) : 0f; }
            string reelRoot = Path.Combine(Application.persistentDataPath, "reel");

            foreach (var seg in reelSegs)
            {
                var pp = seg.Split(':');
                // A segment reads "km:seconds:mode" with optional extra fields after that. A
                // missing or unparsable km gives 0.05, and a missing duration gives 5 s; numbers
                // are parsed with the invariant culture, so the decimal separator is always '.'.
                float startKm = pp.Length > 0 && float.TryParse(pp[0], NumberStyles.Float, ic, out var vKm) ? vKm : 0.05f;
                float durS = pp.Length > 1 && float.TryParse(pp[1], NumberStyles.Float, ic, out var vDur) ? vDur : 5f;
                string mode = "follow";
                if (pp.Length > 2) mode = pp[2].ToLowerInvariant();
                var camMode = CameraRig.Mode.Follow;
                // Modes the switch does not list keep the Follow camera, but the mode string still
                // becomes part of the output folder name.
                switch (mode)
                {
                    case "szeroka": camMode = CameraRig.Mode.Szeroka; break;
                    case "pov":     camMode = CameraRig.Mode.POV; break;
                    case "dron":    camMode = CameraRig.Mode.Dron; break;
                    case "dron2":   camMode = CameraRig.Mode.Bliska; break; // kamera ustawiana niżej co render
                    case "flyover": camMode = CameraRig.Mode.Flyover; break;
                    case "bliska":  camMode = CameraRig.Mode.Bliska; break;
                    case "bok":     camMode = CameraRig.Mode.Bok; break;
                    case "przod":   camMode = CameraRig.Mode.Bliska; break; // kamera ustawiana niżej co render
                    case "statyw":  camMode = CameraRig.Mode.Bliska; break; // kamera ustawiana niżej co render
                }
                if (route.cameraRig != null) route.cameraRig.SetMode(camMode);
                // The start point is kept between 5 m and 50 m before the end. For example, km
                // 0.05 gives 50 m, and km 4 on a 3000 m route gives 2950 m.
                float d = Mathf.Clamp(startKm * 1000f, 5f, len - 50f);
                // kamery przod/statyw/dron2 ustawiane przed każdym renderem
                Action<UnityEngine.Rendering.ScriptableRenderContext, Camera> preCul = null;
                float dronProg = 0f;
                // Each custom mode adds a hook that runs before every camera render, after the rig
                // has run, so its placement is the one that gets drawn. The lambdas capture the
                // locals d and dronProg themselves, not copies, so they see each frame's new
                // values.
                if (mode == "przod" && route.cameraRig != null)
                {
                    // Optional fields 3–5 are metres ahead of the rider, height along the up
                    // vector and sideways offset, with defaults of 11, 1.7 and 0.
                    float przed = pp.Length > 3 && float.TryParse(pp[3], NumberStyles.Float, ic, out var vPrz) ? vPrz : 11f;
                    float wys = pp.Length > 4 && float.TryParse(pp[4], NumberStyles.Float, ic, out var vWys) ? vWys : 1.7f;
                    float bokM = pp.Length > 5 && float.TryParse(pp[5], NumberStyles.Float, ic, out var vBok) ? vBok : 0f;
                    var camP0 = route.cameraRig.GetComponent<Camera>();
                    preCul = (ctx, cam) =>
                    {
                        if (camP0) { Vector3 f = BikeMotion.FacingAt(d), u = BikeMotion.UpAt(d);
                            camP0.transform.position = rider.transform.position + f * przed + u * wys + Vector3.Cross(u, f) * bokM; }
                    };
                    RenderPipelineManager.beginCameraRendering += preCul;
                    Debug.Log($"[reel] kamera PRZÓD: {przed:F1} m przed kolarzem, {wys:F1} m nad drogą, bok {bokM:F1} m");
                }
                else if (mode == "statyw" && route.cameraRig != null)
                {
                    // The tripod moves from km kmK to km kmC as dronProg goes from 0 to 1,
                    // blending its side offset and height in the same way. By default it starts 60
                    // m past the segment start and ends 30 m past it.
                    float kmK = ReelPole(pp, 3, startKm + 0.06f), bokK = ReelPole(pp, 4, 4f),
                          hK = ReelPole(pp, 5, 1.7f), kmC = ReelPole(pp, 6, startKm + 0.03f),
                          bokC = ReelPole(pp, 7, 0f), hC = ReelPole(pp, 8, 1.1f), sled = ReelPole(pp, 9, 0.3f);
                    var camS0 = route.cameraRig.GetComponent<Camera>();
                    preCul = (ctx, cam) =>
                    {
                        if (camS0) {
                            // The position along the route is computed in double before conversion
                            // to metres, which keeps precision at large km values.
                            double kmd = kmK + (kmC - kmK) * dronProg;
                            Vector3 pk = path.PointAt(kmd * 1000.0), pc = path.PointAt(d);
                            Vector3 u = BikeMotion.UpAt(d), rk = Vector3.Cross(u, BikeMotion.TangentAt(kmd * 1000.0)), rc = Vector3.Cross(u, BikeMotion.FacingAt(d));
                            camS0.transform.position = pk + rk * (bokK + (bokC - bokK) * dronProg) + u * (hK + (hC - hK) * dronProg);
                            // The aim blends between a fixed point beside the rider's road
                            // position and the rider itself. sled 0 looks only at the point and 1
                            // tracks only the rider; the default is 0.3.
                            camS0.transform.rotation = Quaternion.LookRotation(
                                Vector3.Lerp((pc + rc * bokC + u * hC) - camS0.transform.position, rider.transform.position - camS0.transform.position, sled),
                                Vector3.Cross(BikeMotion.FacingAt(d), u));
                        }
                    };
                    RenderPipelineManager.beginCameraRendering += preCul;
                    Debug.Log($"[reel] kamera STATYW: km {kmK:F3} bok {bokK:F1} m wys {hK:F1} m → km {kmC:F3} bok {bokC:F1} m, śledzenie {sled:F2}");
                }
                else if (mode == "dron2" && route.cameraRig != null)
                {
                    // Offsets are subtracted along the facing direction, so a negative value puts
                    // the camera ahead of the rider. With the defaults, the camera flies from 20 m
                    // ahead and 10 m up to directly above the rider at 6 m, aiming at a point 6 m
                    // ahead and 1.1 m up.
                    float pA = ReelPole(pp, 3, -20f), hA = ReelPole(pp, 4, 10f), bA = ReelPole(pp, 5, 0f);
                    float pB = ReelPole(pp, 6, 0f), hB = ReelPole(pp, 7, 6f), bB = ReelPole(pp, 8, 0f);
                    float celP = ReelPole(pp, 9, 6f), celH = ReelPole(pp, 10, 1.1f);
                    var camD0 = route.cameraRig.GetComponent<Camera>();
                    preCul = (ctx, cam) =>
                    {
                        if (camD0) {
                            Vector3 f = BikeMotion.FacingAt(d), u = BikeMotion.UpAt(d), r = Vector3.Cross(u, f);
                            camD0.transform.position = rider.transform.position - f * Mathf.Lerp(pA, pB, dronProg)
                                                     + u * Mathf.Lerp(hA, hB, dronProg) + r * Mathf.Lerp(bA, bB, dronProg);
                            camD0.transform.position = NadTerenem(camD0.transform.position, 1.2f);
                            camD0.transform.rotation = Quaternion.LookRotation(
                                (rider.transform.position + f * celP + u * celH) - camD0.transform.position,
                                Vector3.Cross(f, u));
                        }
                    };
                    RenderPipelineManager.beginCameraRendering += preCul;
                    Debug.Log($"[reel] kamera DRON2: przed {pA:F0}→{pB:F0} m, wys {hA:F0}→{hB:F0} m, bok {bA:F0}→{bB:F0} m, cel {celP:F0} m przed kolarzem");
                }
                PrzygotujTrase();
                // PrzygotujTrase runs again before each teleport, not just once before the loop.
                rider.TeleportTo(d);
                // prędkość startowa z równowagi mocy na nachyleniu (F = mg(sinθ + μcosθ) + kv²)
                float v = 9f;
                // Eighty damped steps move v toward the speed where the pedalling force
                // reelWatts/v balances slope, rolling and air resistance. The 1.5–20 m/s clamp
                // keeps each step in range; running then replaces the result with reelV.
                for (int i = 0; i < 80; i++)
                { float th = Mathf.Atan(NachylenieNa(d)); v = Mathf.Clamp(v + (reelWatts / Mathf.Max(v, 1f) - (819.135f * (Mathf.Sin(th) + 0.004f * Mathf.Cos(th)) + 0.192f * v * v)) / 83.5f * 0.5f, 1.5f, 20f); }
                if (reelSport == "run") v = reelV;
                float vBiega = reelSport == "run" ? reelV : 9.2f;
                // Elapsed time is taken as if the rider had covered d at a steady speed. For
                // example, 2000 m at 9.2 m/s gives about 217 s, and the prefilled splits use this
                // time.
                float t = d / vBiega;
                ReelPrefillSplits(d, t, vBiega);
                if (!string.IsNullOrEmpty(reelBots))
                {
                    if (reelBots.StartsWith("duszek"))
                    {
                        NpcRiders.SetRideMode(RideBots.Ghost, 1, 75, d);
                        // The ghost gets 3600 one-second samples, starting at d and moving 0.5 m/s
                        // faster than the start speed. For example, at v 9 it is 9.5 m along after
                        // 1 s and 19 m after 2 s.
                        var gt = new float[3600]; var gc = new float[3600];
                        for (int i = 0; i < gt.Length; i++) { gt[i] = i + 1; gc[i] = (i + 1) * (v + 0.5f); }
                        NpcRiders.SetGhost(GhostTrack.From(gt, gc, null, d), "DUSZEK", 75);
                    }
                    else
                    {
                        var bp = reelBots.Split(':');
                        // "name:10" asks for 10 simulated bots; a missing or unparsable count
                        // gives 6.
                        int n = bp.Length > 1 && int.TryParse(bp[1], out var nb) ? nb : 6;
                        NpcRiders.SetRideMode(RideBots.Sim, n, 75, d);
                    }
                    Debug.Log($"[reel] boty gry: {reelBots} od {d:0} m, gracz {v * 3.6f:0.0} km/h");
                }
                // The folder is named route_km_mode with km to two decimals, for example
                // "<route>_0.05_follow", so segments with different start or mode do not overwrite
                // each other.
                string outDir = Path.Combine(reelRoot, reelRouteId + "_" + startKm.ToString("F2", ic) + "_" + mode);
                Directory.CreateDirectory(outDir);
                // TimeoutSec is used here as frames per second. If it is 30, a 5 s segment gives
                // 150 saved frames after 90 warm-up frames.
                int total = Mathf.RoundToInt(durS * TimeoutSec), warmup = Mathf.RoundToInt(3f * TimeoutSec);
                Debug.Log($"[reel] {reelRouteId} km {startKm:F2} · {durS:F1} s · kamera {mode} · {reelWatts:F0} W · v0 {v * 3.6f:F1} km/h -> {outDir}");
                var revg = ReelRivals();
                // fotoradary na trasie wyzwalane ręcznie przy przejeździe bohatera
                var reelRadary = FindObjectsByType<GarvoRiaFotoradar>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
                var fInFired = typeof(GarvoRiaFotoradar).GetField("fired",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var fInFire = typeof(GarvoRiaFotoradar).GetMethod("Fire",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                // Reflection points each camera's private rider field at the reel rider; if the
                // field is missing, the loop stops at once.
                foreach (var r in reelRadary)
                {
                    var fRide = typeof(GarvoRiaFotoradar).GetField("rider",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (fRide == null) break;
                    fRide.SetValue(r, rider);
                }
                // The previous-frame position starts at d, so a camera whose trigger lies behind
                // the start cannot fire.
                float reelRadarPrzyd = d;
                // rywale: wygląd, potem kilka sekund pozycji startowych
                if (revg.Count > 0)
                { br.InjectLocal(ReelLooksJson(revg)); for (float w = 0; w < 5f; w += 0.1f) { br.InjectLocal(ReelWorldJson(revg, d, v, 0)); yield return new WaitForSecondsRealtime(0.1f); } }
                PonowReelTex(false);
                // pomiar: czasy klatek, FrameTimingManager i liczba odśmiecań pamięci
                var revMorph = reelPomiar ? new List<float>(8192) : null;
                var revCse = new UnityEngine.FrameTiming[1];
                var revSec = reelPomiar ? new List<FrameTiming>(8192) : null;
                ulong revSeq = 0; int revOdsA = -1, revKl = 0, revSt = 0;
                float revStart = -3f;
                // captureFramerate narzuca czasy klatek — pomiar by ich nie widział
                if (reelPomiar) Application.targetFrameRate = -1;
                else Time.captureFramerate = Mathf.RoundToInt(TimeoutSec);
                // Seeding with the start metre makes the power noise the same each time a segment
                // is recorded again.
                System.Random rnd = new System.Random(Mathf.RoundToInt(startKm * 1000f));
                float gpuT = 0f, pw3 = reelWatts;
                // Negative f values are warm-up frames that are simulated but never saved.
                // Measuring mode ignores f and stops after durS seconds of real time, counted
                // after a 3 s lead-in.
                for (int f = -warmup; reelPomiar ? revStart < durS : f < total; f++)
                {
                    // Measuring uses the real frame time, capped at 0.1 s so one stall cannot move
                    // the rider far; capture uses the fixed step that matches captureFramerate.
                    float dt = reelPomiar ? Mathf.Min(Time.unscaledDeltaTime, 0.1f) : 1f / TimeoutSec; t += dt;
                    float grade = NachylenieNa(d), theta = Mathf.Atan(grade);
                    // Power is reelWatts plus 15% on grades above 3%, two slow sine wobbles and up
                    // to ±4 W of seeded noise.
                    float prut = reelWatts * (grade > 0.03f ? 1.15f : 1f) + 9f * Mathf.Sin(t * 0.9f) + 5f * Mathf.Sin(t * 2.7f) + (float)(rnd.NextDouble() - 0.5) * 8f;
                    // This is exponential smoothing with a 3 s time constant. At dt 1/30 s each
                    // frame closes 1/90 of the gap to the new power.
                    pw3 += (prut - pw3) * (dt / 3f);
                    float power = prut;
                    float thr = 819.135f * (Mathf.Sin(theta) + 0.004f * Mathf.Cos(theta)) + 0.192f * v * v;
                    if (reelSport == "run")
                    { power = 0f; pw3 = 0f; v = reelV + 0.08f * Mathf.Sin(t * 0.5f); if (reelStart > 0) v = reelV * Mathf.Clamp01((f / TimeoutSec - 1f) / reelStart); }
                    else v = Mathf.Clamp(v + (power / Mathf.Max(v, 1f) - thr) / 83.5f * dt, 1.5f, 22f);
                    // Distance stops 5 m before the end, so the progress sent below stays under 1.
                    d = Mathf.Min(d + v * dt, len - 5f);
                    float cad = reelSport == "run" ? 170f + 4f * Mathf.Sin(t * 0.6f) : 88f + 3f * Mathf.Sin(t * 0.7f), hr = 146f + 4f * Mathf.Sin(t * 0.21f);
                    br.InjectLocal($"{{\"type\":\"telemetry\",\"power\":{power.ToString("F0", ic)},\"power3s\":{pw3.ToString("F0", ic)},\"cadence\":{cad.ToString("F0", ic)},\"hr\":{hr.ToString("F0", ic)},\"v\":{v.ToString("F3", ic)},\"d\":{d.ToString("F2", ic)},\"t\":{t.ToString("F2", ic)},\"paused\":false,\"pauseReason\":\"\",\"finished\":false,\"progress\":{(d / len).ToString("F4", ic)},\"kg\":{75f.ToString("F0", ic)},\"gear\":16{(reelSport == "run" ? ",\"sport\":\"run\",\"spm\":" + cad.ToString("F0", ic) + ",\"inclineOk\":0" : "")},\"grade\":{(grade * 100).ToString("F1", ic)},\"powerAge\":40}}");
                    // dronProg is 0 through the warm-up and reaches 1 on the last saved frame, f =
                    // total − 1. In measuring mode later frames stay clamped at 1.
                    gpuT += dt; dronProg = Mathf.Clamp01((float)(f + 1) / Mathf.Max(1, total));
                    // boty gry: co klatka pozycje rywali do mostka
                    if (revg.Count > 0) br.InjectLocal(ReelWorldJson(revg, d, v, gpuT));
                    foreach (var r in reelRadary)
                        for (int si = 0; si < r.stacje.Count; si++)
                        {
                            float posM = r.stacje[si].km * 1000f - r.wyzwolM;
                            // A camera fires only on the frame the rider crosses its trigger
                            // point, which is wyzwolM metres before the station. Its fired set
                            // stops a repeat, and the private Fire method is called through
                            // reflection.
                            if (reelRadarPrzyd < posM && d >= posM)
                            {
                                var fired = fInFired?.GetValue(r) as HashSet<int>;
                                if (fired != null && !fired.Contains(si)) { fired.Add(si); fInFire?.Invoke(r, new object[] { r.stacje[si], d });
                                    Debug.Log($"[reel] fotoradar km {r.stacje[si].km:F3} przy d {d:0} m, {v * 3.6f:F1} km/h"); }
                            }
                        }
                    reelRadarPrzyd = d;
                    // okno profilu rywala w zadanej sekundzie (sek|nazwa|W|HR|km|meta|ranga|notka)
                    if (!string.IsNullOrEmpty(reelProfil) && f >= 0)
                    {
                        string[] q = reelProfil.Split('|');
                        // The popup appears on the single frame whose index equals the rounded
                        // seconds times TimeoutSec. An entry with fewer than eight '|' fields is
                        // ignored.
                        if (q.Length >= 8 && float.TryParse(q[0], NumberStyles.Float, ic, out float sek) && Mathf.RoundToInt(sek * TimeoutSec) == f)
                        {
                            var rl = FindFirstObjectByType<RidersList>(FindObjectsInactive.Include);
                            var popup = rl != null ? rl.popup : null;
                            if (popup != null)
                            {
                                float.TryParse(q[2], NumberStyles.Float, ic, out float pW);
                                float.TryParse(q[3], NumberStyles.Float, ic, out float pHR);
                                float.TryParse(q[4], NumberStyles.Float, ic, out float pKm);
                                popup.Show(q[1], 0, pW, pHR, pKm * 1000f, false, 0);
                                if (popup.metaText != null) popup.metaText.text = q[5];
                                if (popup.rankText != null) popup.rankText.text = q[6];
                                if (popup.noteText != null) popup.noteText.text = q[7];
                                Debug.Log($"[reel] profil rywala: {q[1]}");
                            }
                            else Debug.LogError("[reel] brak RidersList.popup");
                        }
                    }
                    // The argument is false once every 60 frames, counted from the first warm-up
                    // frame (f + warmup = 0, 60, 120, …), and true on every other frame.
                    if (reelTexy.Count > 0) PonowReelTex(((f + warmup) % 60) != 0);
                    // Waiting for the end of the frame makes the screenshot and the timing sample
                    // include everything rendered this frame.
                    yield return new WaitForEndOfFrame();
                    if (reelPomiar)
                    {
                        // revStart starts at −3 and adds real time, so the first 3 s are not
                        // sampled.
                        revStart += Time.unscaledDeltaTime;
                        if (revStart >= 0)
                        {
                            if (reelPetla && !PomiarPetli.Wlaczony) PomiarPetli.Start();
                            revMorph.Add(Time.unscaledDeltaTime);
                            FrameTimingManager.CaptureFrameTimings();
                            // A timing is kept only when its frame start time is new and its CPU
                            // time is positive, so the same frame is not counted twice.
                            if (FrameTimingManager.GetLatestTimings(1, revCse) > 0 && revCse[0].frameStartTimestamp != revSeq && revCse[0].cpuFrameTime > 0)
                            { revSeq = revCse[0].frameStartTimestamp; revSec.Add(revCse[0]); }
                            // odśmiecanie pamięci liczone przez GC.CollectionCount
                            int odsN = System.GC.CollectionCount(0);
                            // The first sampled frame sets the baseline collection count; after
                            // that, each frame in which the count changed adds one to revKl.
                            if (revOdsA < 0) { revOdsA = odsN; revSt = odsN; }
                            if (odsN != revSt) { revKl++; revSt = odsN; }
                        }
                    }
                    else if (f >= 0)
                    {
                        var tex = ScreenCapture.CaptureScreenshotAsTexture();
                        // Names are padded to five digits, so f_00000.jpg, f_00001.jpg and so on
                        // sort in frame order.
                        File.WriteAllBytes(Path.Combine(outDir, $"f_{f:D5}.jpg"), tex.EncodeToJPG(reelHq > 0 ? 97 : 94));
                        // Each captured texture is destroyed right after encoding, so textures do
                        // not pile up at one per frame.
                        UnityEngine.Object.Destroy(tex);
                    }
                }
                if (reelPomiar && reelPetla) PomiarPetli.Raport(reelRouteId + " km " + (startKm).ToString("F2", ic));
                if (reelPomiar && revMorph.Count > 10)
                {
                    float msum = 0; foreach (float m in revMorph) msum += m;
                    var ms = new List<float>(revMorph); ms.Sort();
                    float mmed = ms[ms.Count / 2];
                    // A long frame takes at least twice the median and at least 6 ms more than it.
                    // For example, a median of 16.7 ms gives 33.4 ms, and a median of 4 ms gives
                    // 10 ms.
                    float prog = Mathf.Max(mmed * 2f, mmed + 0.006f);
                    // mt is the running time along the recording. The gap sums give the mean time
                    // between long frames, and only the first 16 long frames are listed.
                    float mt = 0f, last = -1f, gapSum = 0f; int gaps = 0, nd = 0;
                    var gaptxt = new System.Text.StringBuilder();
                    foreach (float m in revMorph)
                    {
                        mt += m;
                        if (m >= prog)
                        {
                            nd++;
                            if (last >= 0) { gapSum += mt - last; gaps++; }
                            last = mt;
                            if (nd <= 16) gaptxt.Append(mt.ToString("F2", ic)).Append("s/").Append((m * 1000).ToString("F0", ic)).Append("ms ");
                        }
                    }
                    Debug.Log("[reel] POMIAR-KLATKI " + reelRouteId + " km " + (startKm).ToString("F2", ic)
                        + ": dlugich (ponad " + (prog * 1000).ToString("F1", ic) + " ms) " + nd + " z " + revMorph.Count
                        + ", co srednio " + (gaps > 0 ? (gapSum / gaps).ToString("F2", ic) : "-")
                        + " s, najdluzsza " + (ms[ms.Count - 1] * 1000).ToString("F0", ic)
                        + " ms, mediana " + (mmed * 1000).ToString("F2", ic) + " ms | " + gaptxt);
                    if (revSec != null && revSec.Count > 20)
                    {
                        var cpus = new List<double>(revSec.Count);
                        foreach (var c in revSec) cpus.Add(c.cpuFrameTime);
                        cpus.Sort();
                        // CPU times are in milliseconds, so the same threshold rule adds 6 rather
                        // than 0.006.
                        double cmed = cpus[cpus.Count / 2], cprog = Math.Max(cmed * 2, cmed + 6);
                        // Index 0–4 holds total CPU, main thread, present wait, render thread and
                        // GPU time; long frames add into sum and normal frames into kl.
                        var sum = new double[5]; var kl = new double[5]; int nKlD = 0, nKlZ = 0;
                        foreach (var c in revSec)
                        {
                            bool dluga = c.cpuFrameTime >= cprog;
                            var a = dluga ? sum : kl;
                            a[0] += c.cpuFrameTime; a[1] += c.cpuMainThreadFrameTime; a[2] += c.cpuMainThreadPresentWaitTime; a[3] += c.cpuRenderThreadFrameTime; a[4] += c.gpuFrameTime;
                            if (dluga) nKlD++; else nKlZ++;
                        }
                        Debug.Log("[reel] POMIAR-ROZBICIE " + reelRouteId + " km " + (startKm).ToString("F2", ic)
                            + ": zwykle klatki " + nKlZ + ": " + OpisCzasow(kl, nKlZ)
                            + " | dlugie " + nKlD + ": " + OpisCzasow(sum, nKlD)
                            + " | odsmiecan pamieci " + (System.GC.CollectionCount(0) - revOdsA)
                            + " (klatek z odsmiecaniem " + revKl + ")");
                    }
                    // Sorting happens only after the scan above, because that scan needs the
                    // frames in time order.
                    revMorph.Sort();
                    // The worst 1% is at least one frame. For example, 1000 frames gives 10; if
                    // those add up to 0.5 s, the 1% low is 20 frames/s. The average is frame count
                    // divided by total time.
                    int ms2 = revMorph.Count, top = Mathf.Max(1, ms2 / 100);
                    float worst = 0; for (int j = ms2 - top; j < ms2; j++) worst += revMorph[j];
                    Debug.Log("[reel] POMIAR " + reelRouteId + " km " + (startKm).ToString("F2", ic) + " " + mode
                        + ": srednio " + (ms2 / msum).ToString("F1", ic) + " kl./s, 1% low " + (top / worst).ToString("F1", ic)
                        + ", mediana " + (1f / revMorph[ms2 / 2]).ToString("F1", ic) + ", klatek " + ms2
                        + ", boty " + (string.IsNullOrEmpty(reelBots) ? "-" : reelBots) + ", rywali " + revg.Count + ", " + MainMenuController.GraphicsSummary());
                }
                // The capture frame rate is reset and this segment's camera hook removed, so hooks
                // do not pile up and the next segment starts clean.
                Time.captureFramerate = 0;
                if (preCul != null) RenderPipelineManager.beginCameraRendering -= preCul;
                Debug.Log($"[reel] gotowe: {total} klatek w {outDir}");
            }
            if (modelRestore != null)
            {
                // An empty saved value deletes the key, so the garage goes back to having no
                // stored model; modelRestore is then cleared.
                if (modelRestore == "") PlayerPrefs.DeleteKey("bramevel.garage.model");
                else PlayerPrefs.SetString("bramevel.garage.model", modelRestore);
                PlayerPrefs.Save();
                modelRestore = null;
            }
            GarderobaPoZrzucie();
            // The short wait before quitting gives the last log lines and saved settings time to
            // finish.
            yield return new WaitForSeconds(1f);
            Application.Quit(0);
        }
    }
}
