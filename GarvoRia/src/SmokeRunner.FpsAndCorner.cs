/*
 * Runs diagnostic passes inside a live scene as coroutines. A timing pass visits listed kilometre
 * marks on one or more routes and writes per-frame update costs and managed-heap growth to a CSV.
 * A corner pass drives one stretch at a fixed throttle and logs rider, camera and animation motion
 * statistics. A menu pass opens the route browser and saves two screenshots. Static helpers
 * summarize sample lists, build seeded synthetic ride and run results, read command-line flags and
 * toggle URP renderer features by type-name substring. The hidden public fields are the parameters
 * the routines read while they run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace GarvoRia
{
    public partial class SmokeRunner : MonoBehaviour
    {
        [HideInInspector] public string pasShotRoute = "bydgoszcz";
        [HideInInspector] public string shotVariant = "";
        /// <summary>
        /// Comma-separated route ids. Each is looked up in rm.routeIds without trimming, so " id"
        /// with a leading space does not match; an unknown id is logged and skipped, and an empty
        /// string yields one empty id that is skipped the same way.
        /// </summary>
        [HideInInspector] public string fpsRouteId = "";
        /// <summary>
        /// Kilometre marks visited in list order, each multiplied by 1000 to get metres; with an
        /// empty list no frames are sampled and each route writes an empty CSV.
        /// </summary>
        [HideInInspector] public List<float> fpsKm = new List<float>();
        [HideInInspector] public string cornerRouteId = "sierakow";
        /// <summary>
        /// Start and end of the corner run in kilometres: the rider is teleported to cornerKm0 ×
        /// 1000 m and sampling stops once VisualDistance reaches cornerKm1 × 1000 m, or after 120 s
        /// of frame time.
        /// </summary>
        [HideInInspector] public float cornerKm0 = 12.3f;
        [HideInInspector] public float cornerKm1 = 12.62f;
        /// <summary>
        /// Throttle value passed to SetDevThrottle for the whole corner run.
        /// </summary>
        [HideInInspector] public int cornerThrottle = 20;
        [HideInInspector] public float tourKm0 = -1f;
        [HideInInspector] public float tourKm1 = -1f;
        [HideInInspector] public string tourLookAt = "";
        [HideInInspector] public int clipRoute = 4;
        [HideInInspector] public string reelRouteId = "bydgoszcz";
        [HideInInspector] public string reelSport = "";
        [HideInInspector] public float reelV = 3f;
        [HideInInspector] public List<string> reelSegs = new List<string>();
        [HideInInspector] public float reelWatts = 240f;
        [HideInInspector] public int reelW = 1920;
        [HideInInspector] public int reelH = 1080;
        [HideInInspector] public int reelSkora = -1;
        [HideInInspector] public string svRouteId = "bydgoszcz";
        [HideInInspector] public string svFile = "";

        private readonly List<(string, Texture2D)> reelTexy = new List<(string, Texture2D)>();

        /// <summary>
        /// Loops over the routes in fpsRouteId, switching RouteManager to each one, then for every
        /// mark in fpsKm moves the rider there and times 20 frames of manual update calls. Missing
        /// routes, paths or riders skip that route rather than aborting; only a missing
        /// RouteManager stops the routine, with exit code 2.
        /// </summary>
        IEnumerator FpsRoutine()
        {
            yield return new WaitForSeconds(2.5f);
            var rm = FindFirstObjectByType<RouteManager>();
            if (rm == null)
            {
                Debug.LogError("[fps] brak RouteManagera");
                Application.Quit(2);
                yield break;
            }
            string[] pol = fpsRouteId.Split(',');
            for (int p = 0; p < pol.Length; p++)
            {
            string routeId = pol[p];
            int ri = Array.IndexOf(rm.routeIds, routeId);
            if (ri < 0)
            {
                Debug.LogError("[fps] nie ma trasy '" + routeId + "'");
                continue;
            }
            // The route data is reloaded and rebuilt only when the index actually changes, so a
            // list that repeats the current route keeps the already built state; outside batch
            // mode the old asset is unloaded before Resources.Load.
            if (rm.routeIndex != ri)
            {
                rm.routeIndex = ri;
                if (!Application.isBatchMode)
                {
                    Resources.UnloadAsset(rm.routesData);
                }
                rm.routesData = Resources.Load<TextAsset>("Routes");
                rm.BuildRoutes();
                MainPanelManager pm = FindFirstObjectByType<MainPanelManager>();
                if (pm != null) pm.Apply();
                rm.panel.SetActive(false);
            }

            var path = rm.CurrentPath;
            var rider = rm.rider;
            // A missing path or rider skips only this route; the loop continues with the next id.
            if (path == null || rider == null)
            {
                Debug.LogError("[fps] brak trasy/ridera");
                continue;
            }
            path.Build();

            // Dev drive at throttle 20, then 0.3 s so the rider is moving before the first mark is
            // handled.
            rider.enabled = true;
            rider.SetDevDrive(true);
            int fpsThr = 20;
            rider.SetDevThrottle(fpsThr);
            yield return new WaitForSeconds(0.3f);

            StringBuilder rows = new StringBuilder();
            int n = 0;
            float max = 0;
            // SortedDictionary orders the buckets by key string, so the log lists "0", "1-16 KB",
            // "128-512 KB" and so on in text order, not by size.
            SortedDictionary<string, int> gc = new SortedDictionary<string, int>();
            for (int k = 0; k < fpsKm.Count; k++)
            {
                float fpsD = fpsKm[k] * 1000f;
                // Krótki odcinek przejeżdżamy, dłuższy przeskakujemy teleportem.
                bool fpsSkok = rider.VisualDistance >= 0f && (fpsD - rider.VisualDistance) < 100f;
                // Example: rider at 4950 m, mark 5.0 km gives 5000 − 4950 = 50 < 100, so it drives
                // and waits until within 0.5 m or 25 s pass. A mark behind the rider also gives a
                // difference below 100, so it takes this branch, but the wait condition is already
                // false and no frames are spent. A negative VisualDistance always teleports.
                if (fpsSkok)
                {
                    float fpsLimit = Time.time + 25f;
                    while (rider.VisualDistance < fpsD - 0.5f && Time.time < fpsLimit)
                        yield return null;
                }
                else
                    rider.TeleportTo(fpsD);
                rider.SetDevThrottle(fpsThr);
                // Two plain frames let the move take effect before sampling.
                yield return null;
                yield return null;
                // Twenty frames per mark; frames 0–2 are discarded from the CSV, the maximum and
                // the GC buckets, so each mark adds 17 to n.
                for (int f = 0; f < 20; f++)
                {
                    yield return null;
                    // Each of the three update methods is called directly and timed with
                    // realtimeSinceStartup; GetTotalMemory(false) before and after gives
                    // managed-heap growth across exactly these three calls.
                    long gcA = GC.GetTotalMemory(false);
                    float t0 = Time.realtimeSinceStartup;
                    rm.GameUpdateInvoke();
                    float gmMs = (Time.realtimeSinceStartup - t0) * 1000f;
                    t0 = Time.realtimeSinceStartup;
                    rider.WhenFixedUpdate();
                    float riderMs = (Time.realtimeSinceStartup - t0) * 1000f;
                    t0 = Time.realtimeSinceStartup;
                    rm.WhenLateUpdate();
                    float lateMs = (Time.realtimeSinceStartup - t0) * 1000f;
                    float mono = gmMs + riderMs + lateMs;
                    long gcB = GC.GetTotalMemory(false);

                    if (f >= 3)
                    {
                        n++;
                        max = Mathf.Max(max, mono);
                        // Row layout with no header: id, kilometre rounded up, frame, rider ms,
                        // game ms, late ms, speed. The id is k × 20 + f, e.g. mark k = 2, frame 5
                        // gives 45. The rider time comes before the game time even though it is
                        // measured second.
                        rows.Append((k * 20 + f).ToString()).Append(';')
                            .Append(Mathf.CeilToInt(fpsKm[k])).Append(';')
                            .Append(f).Append(';')
                            .Append(riderMs.ToString("F2", CultureInfo.InvariantCulture)).Append(';')
                            .Append(gmMs.ToString("F2", CultureInfo.InvariantCulture)).Append(';')
                            .Append(lateMs.ToString("F2", CultureInfo.InvariantCulture)).Append(';')
                            .Append(rider.SmoothSpeed.ToString("F2", CultureInfo.InvariantCulture)).Append('\n');
                    }

                    long delta = gcB - gcA;
                    // A negative delta means the heap shrank during the frame and is left out of
                    // the buckets.
                    if (f >= 3 && delta >= 0)
                    {
                        // Example: a delta of 2000 bytes is not below 1024 but is below 16384, so
                        // it counts as "1-16 KB".
                        string key = delta == 0 ? "0"
                                   : delta < 1024 ? "do 1 KB"
                                   : delta < 16 * 1024 ? "1-16 KB"
                                   : delta < 128 * 1024 ? "16-128 KB"
                                   : delta < 512 * 1024 ? "128-512 KB"
                                   : "512+ KB";
                        int prev;
                        // For a key not yet present TryGetValue leaves prev at 0, so the first hit
                        // stores 1.
                        gc.TryGetValue(key, out prev);
                        gc[key] = prev + 1;
                    }
                }
            }

            // The file name is fixed, so with several routes each one rewrites the file and only
            // the last route's rows remain on disk.
            string csv = Path.Combine(Application.persistentDataPath, "fps-katalog.csv");
            File.WriteAllText(csv, rows.ToString());
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "[fps] {0}: klatek {1}, suma.max/klatkę {2:F2} ms, plik {3}", routeId, n, max, csv));
            foreach (var kv in gc) Debug.Log("[fps] GC co klatkę: " + kv.Key + " -> " + kv.Value + " klatek");
            }

            // After all routes, logs the main camera's clear flags, URP render type, background
            // colour and skybox name once.
            if (Camera.main != null)
            {
                string am = Camera.main.clearFlags.ToString();
                var camData = Camera.main.GetComponent<UniversalAdditionalCameraData>();
                if (camData != null)
                    am += " / " + camData.renderType;
                Debug.Log("[fps] kamera: " + am + " — tlo " + Camera.main.backgroundColor + " za mgla, skybox " + (RenderSettings.skybox != null ? RenderSettings.skybox.name : "?"));
            }

            // Exits only in batch mode; an interactive player keeps running after the pass.
            if (Application.isBatchMode)
                Application.Quit(0);
        }

        // ===== ZAKRĘT =========================================================================
        IEnumerator CornerRoutine()
        {
            // Unlocking vsync with a 120 fps target means frame pacing is not held to the display
            // refresh; every rate below divides by Time.deltaTime, so frame length matters. Each
            // failure path quits with code 1; the normal end quits with 0.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = 120;
            yield return new WaitForSeconds(3f);
            var rm = FindFirstObjectByType<RouteManager>();
            if (rm == null)
            {
                Debug.LogError("[corner] brak RouteManagera");
                Application.Quit(1);
                yield break;
            }
            var menu = FindFirstObjectByType<MainMenuController>(FindObjectsInactive.Include);
            // UiFreeRide is called only when a menu controller exists, inactive objects included;
            // the 1.5 s wait follows either way.
            if (menu != null)
                menu.UiFreeRide();
            yield return new WaitForSeconds(1.5f);

            int ri = Array.IndexOf(rm.routeIds, cornerRouteId);
            if (ri < 0)
            {
                Debug.LogError("[corner] nie ma trasy '" + cornerRouteId + "' (routeIds: " + string.Join(",", rm.routeIds) + ")");
                Application.Quit(1);
                yield break;
            }
            // The route is selected through SelectWait with a 60 s argument before CurrentPath is
            // read.
            yield return SelectWait(rm, ri, 60f);

            RoadPath path = rm.CurrentPath;
            var rider = rm.rider;
            if (path == null || rider == null)
            {
                Debug.LogError("[corner] brak trasy/ridera");
                Application.Quit(1);
                yield break;
            }
            path.Build();

            var cam = KameraSwiata.Glowna();
            // Without a camera or rig, camera values fall back to zero vectors and turnYaw to 0,
            // so the statistics still run but report flat camera motion.
            var rig = cam != null ? cam.GetComponent<CameraRig>() : null;
            var anim = rider.GetComponentInChildren<Animator>();
            Transform bHead = anim != null ? anim.GetBoneTransform(HumanBodyBones.Head) : null;
            // Uses ?? to fall back to the Spine bone when the Chest lookup returns null.
            Transform bChest = anim != null
                ? anim.GetBoneTransform(HumanBodyBones.Chest) ?? anim.GetBoneTransform(HumanBodyBones.Spine)
                : null;
            Transform bHips = anim != null ? anim.GetBoneTransform(HumanBodyBones.Hips) : null;
            // Head x/y, chest x and hips x in the rider's local space, later reduced to
            // peak-to-peak sway.
            var hx = new List<float>();
            var hy = new List<float>();
            var cx = new List<float>();
            var px = new List<float>();

            rider.enabled = true;
            rider.SetDevDrive(true);
            rider.SetDevThrottle(cornerThrottle);
            // The rider is placed at the start mark and given 2.5 s before sampling begins.
            rider.TeleportTo(cornerKm0 * 1000f);
            yield return new WaitForSeconds(2.5f);

            // Sixteen columns in the same order as the Append chain below; v is SmoothSpeed × 3.6.
            var sb = new StringBuilder("t;d;v;riderYaw;lean;yawRate;camYaw;camPitch;camRoll;camLatX;camLatZ;turnYaw;x;y;z;steer\n");
            var slizg = new List<float>();
            var predk = new List<float>();
            Vector3 prevPos = Vector3.zero;
            bool prevPosJest = false;
            var ryR = new List<float>();
            var cyR = new List<float>();
            var cyA = new List<float>();
            var crR = new List<float>();
            var leanR = new List<float>();
            var latS = new List<float>();
            var leans = new List<float>();
            var tys = new List<float>();
            // NaN marks that no previous frame exists, so no rates are taken on the first sampled
            // frame; prevCyRate also starts as NaN, so camera yaw acceleration needs two rates and
            // first appears on the third frame.
            float prevRy = float.NaN;
            float prevCy = 0f;
            float prevCr = 0f;
            float prevLean = 0f;
            float prevLat = 0f;
            float prevCyRate = float.NaN;
            float t = 0f;
            float endD = cornerKm1 * 1000f;
            int frames = 0;
            var ic = CultureInfo.InvariantCulture;

            while (rider.VisualDistance < endD && t < 120f)
            {
                yield return null;
                float dt = Time.deltaTime;
                // Frames with zero delta are skipped before any division by dt and do not advance
                // t or the frame count.
                if (dt <= 0f) continue;
                t += dt;
                frames++;

                float riderYaw = rider.transform.eulerAngles.y;
                float lean = rider.Lean;
                Vector3 camEuler = cam != null ? cam.transform.eulerAngles : Vector3.zero;
                float camYaw = camEuler.y;
                // DeltaAngle(0, x) maps the 0–360 Euler value to −180…180, e.g. 350 becomes −10,
                // so pitch and roll read as signed angles.
                float camPitch = Mathf.DeltaAngle(0f, camEuler.x);
                float camRoll = Mathf.DeltaAngle(0f, camEuler.z);
                Vector3 camLocal = cam != null ? rider.transform.InverseTransformPoint(cam.transform.position) : Vector3.zero;
                float turnYaw = rig != null ? rig.TurnYaw : 0f;

                if (!float.IsNaN(prevRy))
                {
                    // DeltaAngle handles wrap-around: previous yaw 359 and current 1 give +2
                    // degrees, not −358.
                    float cyRate = Mathf.DeltaAngle(prevCy, camYaw) / dt;
                    ryR.Add(Mathf.DeltaAngle(prevRy, riderYaw) / dt);
                    cyR.Add(cyRate);
                    // Roll was already mapped to −180…180, so plain subtraction is used here.
                    crR.Add((camRoll - prevCr) / dt);
                    leanR.Add((lean - prevLean) / dt);
                    latS.Add((camLocal.x - prevLat) / dt);
                    if (!float.IsNaN(prevCyRate))
                        cyA.Add((cyRate - prevCyRate) / dt);
                    prevCyRate = cyRate;
                }
                leans.Add(lean);
                tys.Add(turnYaw);

                Vector3 pos = rider.transform.position;
                if (prevPosJest)
                {
                    // Only horizontal movement counts; height changes on slopes are zeroed out.
                    Vector3 step = pos - prevPos;
                    step.y = 0f;
                    float speed = step.magnitude / dt;
                    // Below 0.5 m/s the heading of a tiny step is too noisy, so those frames are
                    // skipped for slip and speed ratio.
                    if (speed > 0.5f)
                    {
                        // Slip is the signed angle from body yaw to movement heading; a step of
                        // (1, 0, 1) gives a heading of 45°, so with a yaw of 40 the slip is +5.
                        slizg.Add(Mathf.DeltaAngle(riderYaw, Mathf.Atan2(step.x, step.z) * Mathf.Rad2Deg));
                        predk.Add(speed / Mathf.Max(0.1f, rider.SmoothSpeed));
                    }
                }
                prevPos = pos;
                prevPosJest = true;

                if (bHead != null)
                {
                    Vector3 head = rider.transform.InverseTransformPoint(bHead.position);
                    hx.Add(head.x);
                    hy.Add(head.y);
                }
                if (bChest != null)
                    cx.Add(rider.transform.InverseTransformPoint(bChest.position).x);
                if (bHips != null)
                    px.Add(rider.transform.InverseTransformPoint(bHips.position).x);

                prevRy = riderYaw;
                prevCy = camYaw;
                prevCr = camRoll;
                prevLean = lean;
                prevLat = camLocal.x;

                sb.Append(t.ToString("F3", ic)).Append(';')
                    .Append(rider.VisualDistance.ToString("F2", ic)).Append(';')
                    .Append((rider.SmoothSpeed * 3.6f).ToString("F1", ic)).Append(';')
                    .Append(riderYaw.ToString("F2", ic)).Append(';')
                    .Append(lean.ToString("F2", ic)).Append(';')
                    .Append(rider.YawRate.ToString("F2", ic)).Append(';')
                    .Append(camYaw.ToString("F2", ic)).Append(';')
                    .Append(camPitch.ToString("F2", ic)).Append(';')
                    .Append(camRoll.ToString("F2", ic)).Append(';')
                    .Append(camLocal.x.ToString("F3", ic)).Append(';')
                    .Append(camLocal.z.ToString("F3", ic)).Append(';')
                    .Append(turnYaw.ToString("F2", ic)).Append(';')
                    .Append(pos.x.ToString("F3", ic)).Append(';')
                    .Append(pos.y.ToString("F3", ic)).Append(';')
                    .Append(pos.z.ToString("F3", ic)).Append(';')
                    .Append(rider.SteerAngle.ToString("F2", ic)).Append('\n');
            }

            // Example name: corner-<route>-12.30-12.62.csv; no culture is passed, so the decimal
            // separator follows the current culture.
            string csv = Path.Combine(Application.persistentDataPath,
                string.Format("corner-{0}-{1:F2}-{2:F2}.csv", cornerRouteId, cornerKm0, cornerKm1));
            File.WriteAllText(csv, sb.ToString());

            // Stat reports max and p95 of absolute values; AbsMax gives the largest absolute lean
            // and turn yaw.
            Debug.Log(string.Format("[corner] {0} km {1:F2}–{2:F2} @ gaz {3} ({4:F0} km/h): klatek {5}, {6:F1} s | ",
                    cornerRouteId, cornerKm0, cornerKm1, cornerThrottle, rider.SmoothSpeed * 3.6f, frames, t)
                + string.Format("KOLARZ yaw {0} °/s · przechył max {1:F1}° tempo {2} °/s | ",
                    Stat(ryR), AbsMax(leans), Stat(leanR))
                + string.Format("KAMERA yaw {0} °/s · yaw-przysp {1} °/s² · roll tempo {2} °/s · ślizg boczny {3} m/s · turnYaw max {4:F1}°",
                    Stat(cyR), Stat(cyA), Stat(crR), Stat(latS), AbsMax(tys)));

            // Peak-to-peak values are multiplied by 100 because the label is in centimetres; the
            // clip name is the first clip on layer 0, or "?" when none plays.
            Debug.Log(string.Format("[corner] KOŁYSANIE ANIMACJI (p-p w układzie roota, cm): głowa bok {0:F1} / góra-dół {1:F1} · klatka bok {2:F1} · biodra bok {3:F1} (klip {4}, kadencja {5:F0} rpm, tempo anim {6:F2})",
                PP(hx) * 100f, PP(hy) * 100f, PP(cx) * 100f, PP(px) * 100f,
                anim != null && anim.GetCurrentAnimatorClipInfoCount(0) > 0 ? anim.GetCurrentAnimatorClipInfo(0)[0].clip.name : "?",
                rider.SmoothCadence,
                anim != null ? anim.speed : 0f));

            // Min starts at MaxValue, so an empty list would print that; the predk.Count guard
            // below prints 0 instead.
            float predkMin = float.MaxValue;
            float predkMax = 0f;
            foreach (float q in predk)
            {
                predkMin = Mathf.Min(predkMin, q);
                predkMax = Mathf.Max(predkMax, q);
            }
            Debug.Log(string.Format("[corner] RUCH: kąt między kierunkiem ruchu a ciałem {0} ° · prędkość po własnej linii {1:F2}–{2:F2} × prędkość jazdy · tor jazdy {3}",
                Stat(slizg),
                predk.Count > 0 ? predkMin : 0f,
                predkMax,
                rm.CurrentPath != null && rm.CurrentPath.Tor != null ? "TAK" : "NIE"));
            Debug.Log("[corner] CSV: " + csv);
            Debug.Log("[corner] KONIEC");
            // Exits with 0 whether the run ended at the end mark or at the 120 s cap.
            Application.Quit(0);
        }

        // ===== STATYSTYKA =====================================================================
        static float AbsMax(List<float> l)
        {
            // Starts at 0, so an empty list returns 0 and the result is never negative.
            float m = 0f;
            foreach (float x in l)
                m = Mathf.Max(m, Mathf.Abs(x));
            return m;
        }

        /// <summary>
        /// Spread between the largest and smallest sample; an empty list or a single sample returns
        /// 0.
        /// </summary>
        static float PP(List<float> l)
        {
            if (l.Count == 0) return 0f;
            float lo = float.MaxValue;
            float hi = float.MinValue;
            foreach (float x in l)
            {
                lo = Mathf.Min(lo, x);
                hi = Mathf.Max(hi, x);
            }
            return hi - lo;
        }

        static string Stat(List<float> l)
        {
            if (l.Count == 0) return "n/a";
            var abs = new List<float>(l.Count);
            foreach (float x in l)
                abs.Add(Mathf.Abs(x));
            abs.Sort();
            // Nearest-rank 95th percentile of the sorted absolute values: with 21 samples the
            // index is round(20 × 0.95) = 19, the second largest; Min keeps the index inside the
            // list.
            float p95 = abs[Mathf.Min(abs.Count - 1, Mathf.RoundToInt((abs.Count - 1) * 0.95f))];
            return string.Format("max {0:F1} p95 {1:F1}", abs[abs.Count - 1], p95);
        }

        // ===== SYNTETYCZNE TRENINGI ===========================================================
        static void SyntheticRide(out BridgeMsg r, out float[] w, out float[] hr)
        {
            // One sample per second (timeSec equals n). The phases: a ramp until 300 s, then
            // alternating blocks, a sine-shaped stretch after 1560 s, a 15 s drop starting from
            // 610 W, and a slow fade to the end.
            int n = 2485;
            w = new float[n];
            hr = new float[n];
            // Fixed seed 7, so every call produces the same arrays and totals.
            var rng = new System.Random(7);
            float hrNow = 92f;
            for (int s = 0; s < n; s++)
            {
                float watts;
                if (s < 300)
                    watts = 110f + s * 0.15f;
                else if (s < 1980)
                {
                    // 420 s period with 240 s high: s = 400 gives 100 < 240, so 262 W; s = 700
                    // gives 400, so 148 W.
                    watts = (s - 300) % 420 < 240 ? 262f : 148f;
                    if (s > 1560)
                        watts = 225f + 18f * Mathf.Sin(s * 0.05f);
                }
                else if (s < 1995)
                    watts = 610f - (s - 1980) * 12f;
                else
                    watts = 130f - (s - 1995) * 0.06f;
                // Noise of ±11 W; the clamp below keeps power from going negative.
                watts += (float)(rng.NextDouble() - 0.5) * 22f;
                w[s] = Mathf.Max(0f, watts);
                float hrTarget = 96f + w[s] * 0.3f;
                // Heart rate moves 1.2 % of the way to 96 + 0.3 × W each second, so it lags behind
                // power changes; ±1 bpm noise is added only to the stored value, not to hrNow.
                hrNow += (hrTarget - hrNow) * 0.012f;
                hr[s] = hrNow + (float)(rng.NextDouble() - 0.5) * 2f;
            }
            float wSum = 0f, wMax = 0f, hrSum = 0f, hrMax = 0f;
            foreach (float x in w)
            {
                wSum += x;
                if (x > wMax) wMax = x;
            }
            foreach (float x in hr)
            {
                hrSum += x;
                if (x > hrMax) hrMax = x;
            }
            // Distance and cadence are constants; wkg is average watts divided by 75.
            r = new BridgeMsg
            {
                type = "result",
                completed = true,
                distanceM = 23389f,
                timeSec = n,
                avgW = Mathf.RoundToInt(wSum / n),
                maxW = Mathf.RoundToInt(wMax),
                avgHr = Mathf.RoundToInt(hrSum / n),
                maxHr = Mathf.RoundToInt(hrMax),
                avgCadence = 88,
                wkg = wSum / n / 75f
            };
        }

        static void SyntheticRun(out BridgeMsg r, out float[] w, out float[] hr, out float[] v)
        {
            // 2700 one-second samples of running speed; w is allocated but never written, so it
            // stays all zeros and the result carries no power fields.
            int n = 2700;
            w = new float[n];
            hr = new float[n];
            v = new float[n];
            var rng = new System.Random(7);
            float hrNow = 98f;
            float dist = 0f;
            for (int s = 0; s < n; s++)
            {
                float kmh;
                // Warm-up ramp until 600 s, then 300 s blocks with 180 s fast and 120 s easy, then
                // a slow fade.
                if (s < 600)
                    kmh = 8.5f + s * 0.0035f;
                else if (s < 2100)
                    kmh = (s - 600) % 300 < 180 ? 13.2f : 8.8f;
                else
                    kmh = 10.5f - (s - 2100) * 0.003f;
                kmh += (float)(rng.NextDouble() - 0.5) * 0.3f;
                // Speed is stored in m/s, and adding it once per one-second sample accumulates
                // distance in metres.
                v[s] = kmh / 3.6f;
                dist += v[s];
                // Heart-rate target is 92 + 6.2 × km/h; at 13.2 km/h that is about 173.8,
                // approached by 1.5 % of the gap per second.
                hrNow += (92f + kmh * 6.2f - hrNow) * 0.015f;
                hr[s] = hrNow + (float)(rng.NextDouble() - 0.5) * 2f;
            }
            float hrSum = 0f, hrMax = 0f;
            foreach (float x in hr)
            {
                hrSum += x;
                if (x > hrMax) hrMax = x;
            }
            r = new BridgeMsg
            {
                type = "result",
                sport = "run",
                completed = true,
                distanceM = dist,
                timeSec = n,
                avgHr = Mathf.RoundToInt(hrSum / n),
                maxHr = Mathf.RoundToInt(hrMax),
                avgCadence = 168
            };
        }

        // ===== ARGUMENTY LINII POLECEN ========================================================
        static void WodaZArgow(string[] args, string tag)
        {
            // Reads the value after "-garvoria-woda"; a missing flag or a flag given last does
            // nothing.
            int at = Array.IndexOf(args, "-garvoria-woda");
            if (at < 0 || at + 1 >= args.Length) return;
            string[] parts = args[at + 1].Split(',');
            // Parses on demand with the invariant culture, so "0.5" parses on any locale; a
            // non-numeric part makes float.Parse throw.
            float F(int i) => float.Parse(parts[i], CultureInfo.InvariantCulture);
            // The count is checked before any F call, so a short list only logs a warning; parts
            // past the seventh are ignored.
            if (parts.Length < 7)
            {
                Debug.LogWarning("[" + tag + "] -garvoria-woda: potrzeba 7 liczb r,g,b,a,gladkosc,odbicie,zmarszczki");
                return;
            }
            // shared materials are visited once each via the set, and changes to them affect every
            // renderer that shares them.
            var seen = new HashSet<Material>();
            foreach (var rend in FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                foreach (var mat in rend.sharedMaterials)
                {
                    // Only materials having both _WaterColor and _ReflDim are changed; smoothness
                    // and ripple strength are set only when the shader has those properties.
                    if (mat == null || !seen.Add(mat) || !mat.HasProperty("_WaterColor") || !mat.HasProperty("_ReflDim"))
                        continue;
                    mat.SetColor("_WaterColor", new Color(F(0), F(1), F(2), F(3)));
                    if (mat.HasProperty("_Smoothness"))
                        mat.SetFloat("_Smoothness", F(4));
                    mat.SetFloat("_ReflDim", F(5));
                    if (mat.HasProperty("_NormalStrenght"))
                        mat.SetFloat("_NormalStrenght", F(6));
                }
            }
            // Recounts the seen set with the same property test, so the log reports how many
            // distinct materials matched.
            int count = 0;
            foreach (var mat in seen)
                if (mat != null && mat.HasProperty("_WaterColor") && mat.HasProperty("_ReflDim"))
                    count++;
            Debug.Log(string.Format("[{0}] woda z linii polecen {1}: materialow {2}", tag, args[at + 1], count));
        }

        static float ArgFloat(string[] args, string flag, float def)
        {
            int at = Array.IndexOf(args, flag);
            // Uses the first occurrence of the flag; missing flag, flag as last argument or an
            // unparsable value all return def, e.g. "abc" after the flag gives def.
            if (at < 0 || at + 1 >= args.Length) return def;
            float v;
            if (!float.TryParse(args[at + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return def;
            return v;
        }

        static float LodBiasFlagi(float v, string tryb)
        {
            // Values strictly between 0.76 and 0.78, such as 0.77, are logged and replaced with
            // −1; every other value passes through unchanged.
            if (v > 0.76f && v < 0.78f)
            {
                Debug.Log("[" + tryb + "] -garvoria-lodbias 0.77 pominięte: od 1.1.3 tester i zwykła jazda dają ten sam zasięg szczegółów");
                return -1f;
            }
            return v;
        }

        static void SetRendererFeature(string typeName, bool on)
        {
            var asset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (asset == null) return;
            // The renderer data list is read from the private field m_RendererDataList by
            // reflection; if the pipeline is not URP or the field is absent, the method returns
            // without logging.
            var dataList = typeof(UniversalRenderPipelineAsset)
                .GetField("m_RendererDataList", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.GetValue(asset) as ScriptableRendererData[];
            if (dataList == null) return;
            int count = 0;
            foreach (var data in dataList)
            {
                if (data == null) continue;
                foreach (var feature in data.rendererFeatures)
                {
                    // Matching is by substring of the type name, so one call can toggle several
                    // features; the logged count shows how many were hit.
                    if (feature != null && feature.GetType().Name.Contains(typeName))
                    {
                        feature.SetActive(on);
                        count++;
                    }
                }
            }
            Debug.Log(string.Format("[fps] feature {0} -> {1} ({2})", typeName, on ? "ON" : "OFF", count));
        }

        // ===== ZRZUTY MENU ====================================================================
        IEnumerator ShotRoutine()
        {
            // Waits for the scene, opens the route browser, runs the click diagnostic, captures
            // the cycle list, then opens a cycle and captures its details. The waits after each
            // capture give ScreenCapture time to write the file, since it captures at the end of
            // the frame.
            yield return new WaitForSeconds(3f);
            var br = FindFirstObjectByType<RouteBrowser>(FindObjectsInactive.Include);
            if (br == null)
            {
                Debug.LogError("[smoke] brak RouteBrowser w scenie");
                Application.Quit(1);
                yield break;
            }
            br.gameObject.SetActive(true);
            Debug.Log("[smoke] panel wyboru trasy otwarty");
            yield return new WaitForSeconds(1.5f);
            DiagKlik();
            string shot1 = Path.Combine(Application.persistentDataPath, "shot-cykle.png");
            ScreenCapture.CaptureScreenshot(shot1);
            Debug.Log("[smoke] zrzut 1: " + shot1);
            yield return new WaitForSeconds(2f);

            int cycle = 0;
            // Picks the first cycle holding at least one entry with a valid route index that is
            // not disabled; if none qualifies, or the catalog is null, cycle 0 is opened.
            if (br.catalog != null)
            {
                List<string> cycles = br.catalog.Cycles();
                for (int i = 0; i < cycles.Count; i++)
                {
                    bool playable = false;
                    foreach (RouteEntry entry in br.catalog.InCycle(cycles[i]))
                    {
                        if (entry.routeIndex >= 0 && !RouteGate.IsDisabled(entry.routeId))
                        {
                            playable = true;
                            break;
                        }
                    }
                    if (playable)
                    {
                        cycle = i;
                        break;
                    }
                }
            }
            // OpenCycle runs even when no playable cycle was found, using index 0.
            br.OpenCycle(cycle);
            yield return new WaitForSeconds(1.5f);
            string shot2 = Path.Combine(Application.persistentDataPath, "shot-szczegoly.png");
            ScreenCapture.CaptureScreenshot(shot2);
            Debug.Log("[smoke] zrzut 2: " + shot2);
            yield return new WaitForSeconds(2.5f);
            Application.Quit(0);
        }

        /// <summary>
        /// Checks whether a click at the centre of the first active cycle tile would reach it, by
        /// raycasting through the current EventSystem and logging what is hit.
        /// </summary>
        static void DiagKlik()
        {
            if (EventSystem.current == null)
            {
                Debug.LogError("[trasy-diag] BRAK EventSystem — zaden klik w UI nie zadziala");
                return;
            }
            RouteClick tile = null;
            // Only an active tile with isCycle set and index 0 is tested; inactive ones are found
            // but rejected by activeInHierarchy.
            foreach (var rc in FindObjectsByType<RouteClick>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (rc.isCycle && rc.index == 0 && rc.gameObject.activeInHierarchy)
                {
                    tile = rc;
                    break;
                }
            }
            if (tile == null)
            {
                Debug.LogError("[trasy-diag] nie znalazlem aktywnego kafla cyklu");
                return;
            }
            var rt = tile.GetComponent<RectTransform>();
            // The rect centre is converted to world space, then to screen space; for an overlay
            // canvas the camera is passed as null, as screen-space overlay projection needs no
            // camera.
            Vector3 world = rt.TransformPoint(rt.rect.center);
            var canvas = tile.GetComponentInParent<Canvas>();
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(
                canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null, world);
            var ev = new PointerEventData(EventSystem.current) { position = screen };
            var hits = new List<RaycastResult>();
            EventSystem.current.RaycastAll(ev, hits);
            Debug.Log(string.Format("[trasy-diag] kafel '{0}' srodek na ekranie {1}, trafien: {2}", tile.name, screen, hits.Count));
            // Logs at most the first six hits, each as a hierarchy path.
            for (int i = 0; i < hits.Count && i < 6; i++)
                Debug.Log(string.Format("[trasy-diag]   {0}: {1}", i, Sciezka(hits[i].gameObject)));
            // The top hit receives the click, so any other object first in the list, including a
            // child of the tile, is reported as catching it.
            if (hits.Count > 0 && hits[0].gameObject != tile.gameObject)
                Debug.LogError("[trasy-diag] KLIK PRZECHWYTUJE '" + hits[0].gameObject.name + "', nie kafel!");
        }

        static string Sciezka(GameObject go)
        {
            // Walks up the parents, prefixing each name, e.g. Canvas/Panel/Tile.
            string s = go.name;
            for (Transform t = go.transform.parent; t != null; t = t.parent)
                s = t.name + "/" + s;
            return s;
        }

        static void Fail(string msg)
        {
            // Logs with the smoke tag and exits with code 1.
            Debug.LogError("[smoke] " + msg);
            Application.Quit(1);
        }
    }
}
