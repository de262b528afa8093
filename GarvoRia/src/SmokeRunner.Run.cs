/*
 * Runs a frame-rate benchmark as a coroutine, then quits the application. It first fixes the
 * resolution, graphics preset, vSync and frame limit, and reads many command-line flags that
 * remove or tune scene content. For each selected route it loads the world, applies the terrain,
 * renderer, shadow, camera and fog settings, and starts six profiler render counters. At each
 * requested kilometre it places the rider by hand and waits, then drives the rider along the path
 * for a 5-second window while recording frame times, counters and FrameTimingManager CPU/GPU
 * times, and writes the results to the log. The tree-table cache vDrzewaBufor lives across all
 * routes and points, while the frame lists and bucket arrays are cleared again for each point.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.IO;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace GarvoRia
{
    public partial class SmokeRunner : MonoBehaviour
    {
        /// <summary>Pomiar FPS na trasach: w każdym punkcie (km) 5 s jazdy, avg FPS + 1% low, liczniki
        /// renderowania (ProfilerRecorder) i czasy CPU/GPU do logu; ustawienia sceny z flag -garvoria-*.</summary>
        IEnumerator Run()
        {
            // Uses the first entry of the menu's resolution list. The one-frame yield after
            // SetResolution lets the new mode take effect before the graphics preset is applied.
            var vrouteRes = MainMenuController.ResOptions()[0];
            Screen.SetResolution(vrouteRes.x, vrouteRes.y, FullScreenMode.FullScreenWindow);
            yield return null;
            MainMenuController.ApplyBenchmarkGraphics(); // domyślne presety = benchmarkowy zestaw
            // These two lines come after ApplyBenchmarkGraphics, so they hold whatever that call
            // sets for vSync or the frame limit. With vSync off and no cap, the averages are not
            // held down to the display refresh rate.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1; // w pomiarze bez limitu klatek
            // -garvoria-quality i -garvoria-renderscale: pomiar wybranego presetu;
            // bez nich tryb fps używa ustawień startowych.
            var vargs = Environment.GetCommandLineArgs();
            // Both values use -1 as the default, and the checks below treat a negative value as
            // "flag not given".
            var vqArg = ArgFloat(vargs, "-garvoria-quality", -1f);
            var vrsArg = ArgFloat(vargs, "-garvoria-renderscale", -1f);
            // -garvoria-quality is cut to preset index 0-2. Fractions are truncated, so 1.9 gives
            // 1.
            if (vqArg >= 0f) MainMenuController.ApplyQualityChip(Mathf.Clamp((int)vqArg, 0, 2));
            // The render scale is used only when it is above zero and the active pipeline is a URP
            // asset. It is clamped into 0.5–1, so 0.3 becomes 0.5 and 1.4 becomes 1.
            if (vrsArg > 0f)
            {
                var vru = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
                if (vru != null) vru.renderScale = Mathf.Clamp(vrsArg, 0.5f, 1f);
            }
            // -garvoria-fpsskoki: każda klatka okna pomiaru ma swój czas + czy w jej trakcie
            // nastąpiła zbiórka pamięci (GC.CollectionCount), do tego podział klatek wg czasu CPU.
            var vfpsSkoki = System.Array.IndexOf(vargs, "-garvoria-fpsskoki") >= 0;
            // -garvoria-fpsposkoku: pierwsze 3 s po ustawieniu punktu — liczba klatek i długich klatek
            var vFpsPoSkoku = System.Array.IndexOf(vargs, "-garvoria-fpsposkoku") >= 0;
            // Holds one entry per frame of the measuring window: its time since the window start,
            // its delta and whether a gen-0 collection happened. It is filled only under
            // -garvoria-fpsskoki.
            var vskokiOkna = new List<(float czas, float dt, bool gc)>();
            // Sets three buckets by CPU frame time: 0 is under 14 ms, 1 is over 18 ms and 2 covers
            // 14–18 ms. Each of the arrays below holds one sum per bucket.
            const int vSkKoszy = 3;
            var vSkN = new int[vSkKoszy];
            var vSkCpu = new double[vSkKoszy];
            var vSkMain = new double[vSkKoszy];
            var vSkWait = new double[vSkKoszy];
            var vSkRend = new double[vSkKoszy];
            var vSkGpu = new double[vSkKoszy];
            // Each of these flags is simply present or absent on the command line and takes no
            // value.
            var vNograss = System.Array.IndexOf(vargs, "-garvoria-nograss") >= 0;
            var vNotrees = System.Array.IndexOf(vargs, "-garvoria-notrees") >= 0;
            var vNoshadows = System.Array.IndexOf(vargs, "-garvoria-noshadows") >= 0;
            var vNobuildings = System.Array.IndexOf(vargs, "-garvoria-nobuildings") >= 0;
            var vNobarriers = System.Array.IndexOf(vargs, "-garvoria-nobarriers") >= 0;
            var vNofences = System.Array.IndexOf(vargs, "-garvoria-nofences") >= 0;
            var vNokoldra = System.Array.IndexOf(vargs, "-garvoria-nokoldra") >= 0;
            var vNossao = System.Array.IndexOf(vargs, "-garvoria-nossao") >= 0;
            var vNopost = System.Array.IndexOf(vargs, "-garvoria-nopost") >= 0;
            // Each of these uses -1 as "not given" and is applied only when it is >= 0, so an
            // explicit 0 (for example fogstart 0) is a real setting.
            var vGrassDist = ArgFloat(vargs, "-garvoria-grassdist", -1f);
            var vGrassDens = ArgFloat(vargs, "-garvoria-grassdens", -1f);
            var vTreeFull = ArgFloat(vargs, "-garvoria-treefull", -1f);   // pełne drzewa (mesh) do tej odległości
            var vBillboard = ArgFloat(vargs, "-garvoria-billboard", -1f); // od tej odległości: płaskie impostory drzew
            var vShadowFade = ArgFloat(vargs, "-garvoria-shadowfade", -1f);    // cascadeBorder URP (0-1)
            var vShadowDist = ArgFloat(vargs, "-garvoria-shadowdist", -1f);    // shadowDistance URP [m]
            var vFarClip = ArgFloat(vargs, "-garvoria-farclip", -1f);          // far clip kamery [m]
            var vFogEnd = ArgFloat(vargs, "-garvoria-fogend", -1f);            // mgła w pomiarze
            var vFogStart = ArgFloat(vargs, "-garvoria-fogstart", -1f);
            Color? vFogColor = null;
            {
                // Expects three invariant-culture floats after the flag, for example
                // "0.5,0.6,0.7", which becomes Color(0.5, 0.6, 0.7) with alpha 1. A wrong count or
                // any part that fails to parse leaves the fog colour untouched.
                var vfc = System.Array.IndexOf(vargs, "-garvoria-fogcolor");
                if (vfc >= 0 && vfc + 1 < vargs.Length)
                {
                    var vpar = vargs[vfc + 1].Split(',');
                    if (vpar.Length == 3 && float.TryParse(vpar[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float vr)
                        && float.TryParse(vpar[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float vg)
                        && float.TryParse(vpar[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float vbcol))
                        vFogColor = new Color(vr, vg, vbcol);
                }
            }
            var vTreeDist = ArgFloat(vargs, "-garvoria-treedist", -1f);  // treeDistance dla terenów, m
            var vDrzewa0do = ArgFloat(vargs, "-garvoria-drzewado", -1f);  // drzewa terenu tylko do tej odległości od punktu pomiaru
            var vDrzewaPas = ArgFloat(vargs, "-garvoria-drzewapas", -1f); // drzewa terenu tylko w pasie [m] wokół trasy
            // Caches the tree instance table for each TerrainData, shared by every route and
            // point. A null value means no table has been captured yet. It is filled either by the
            // -garvoria-drzewapas trim or by the first -garvoria-drzewado pass.
            var vDrzewaBufor = (Dictionary<TerrainData, TreeInstance[]>)null;
            var vBasemap = ArgFloat(vargs, "-garvoria-basemap", -1f);    // basemapDistance
            var vNoPerf = System.Array.IndexOf(vargs, "-garvoria-noperf") >= 0;
            // Sets the static RouteManager flag before any route is selected, so it holds for the
            // whole run.
            if (vNoPerf) RouteManager.PerfDisabled = true;
            var vLodbiasFlagi = LodBiasFlagi(ArgFloat(vargs, "-garvoria-lodbias", -1f), "fps");
            var vTreeLod = ArgFloat(vargs, "-garvoria-treelod", -1f);    // treeLODBiasMultiplier terenów
            // The lodBias from LodBiasFlagi is applied only when it is positive.
            if (vLodbiasFlagi > 0f) QualitySettings.lodBias = vLodbiasFlagi;
            var vPipeFps = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            // Shadow fade and distance are written to the URP asset. With a non-URP pipeline both
            // are ignored.
            if (vPipeFps != null && vShadowFade >= 0f) vPipeFps.cascadeBorder = vShadowFade;
            if (vPipeFps != null && vShadowDist >= 0f) vPipeFps.shadowDistance = vShadowDist;
            // This comes after -garvoria-shadowdist, so NOSHADOWS wins over an explicit shadow
            // distance.
            if (vNoshadows)
            {
                // cienie wyłączone przez shadowDistance = 0
                var vp = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
                if (vp != null) vp.shadowDistance = 0f;
            }
            // Turns the SSAO renderer feature off by name.
            if (vNossao) SetRendererFeature("ScreenSpaceAmbientOcclusion", false);
            if (vNopost)
            {
                // Turns off post-processing and anti-aliasing on the camera returned by
                // KameraSwiata.Glowna, if that camera has URP camera data.
                var vcamFps = KameraSwiata.Glowna();
                var vcaData = vcamFps != null ? vcamFps.GetComponent<UniversalAdditionalCameraData>() : null;
                if (vcaData != null)
                {
                    vcaData.renderPostProcessing = false;
                    vcaData.antialiasing = AntialiasingMode.None;
                }
            }
            yield return new WaitForSeconds(3f); // świat ma się wczytać przed startem trasy i klatkami fps
            // The summary lists only the options given. For example "-garvoria-nograss
            // -garvoria-fogend 800" appends ", NOGRASS, fogend 800" after the graphics summary.
            Debug.Log($"[fps] ekran {Screen.width}x{Screen.height} @ {Screen.currentResolution.refreshRateRatio.value:F0} Hz, {MainMenuController.GraphicsSummary()}{(vNograss ? ", NOGRASS" : "")}{(vNotrees ? ", NOTREES" : "")}{(vNoshadows ? ", NOSHADOWS" : "")}{(vNobuildings ? ", NOBUILDINGS" : "")}{(vNobarriers ? ", NOBARRIERS" : "")}{(vNofences ? ", NOFENCES" : "")}{(vNokoldra ? ", NOKOLDRA" : "")}{(vNossao ? ", NOSSAO" : "")}{(vNopost ? ", NOPOST" : "")}{(vGrassDist >= 0f ? $", grassdist {vGrassDist:F0}" : "")}{(vGrassDens >= 0f ? $", grassdens {vGrassDens:F2}" : "")}{(vTreeFull >= 0f ? $", treefull {vTreeFull:F0}" : "")}{(vBillboard >= 0f ? $", billboard {vBillboard:F0}" : "")}{(vShadowFade >= 0f ? $", shadowfade {vShadowFade:F2}" : "")}{(vShadowDist >= 0f ? $", shadowdist {vShadowDist:F0}" : "")}{(vFarClip >= 0f ? $", farclip {vFarClip:F0}" : "")}{(vFogStart >= 0f ? $", fogstart {vFogStart:F0}" : "")}{(vFogEnd >= 0f ? $", fogend {vFogEnd:F0}" : "")}{(vNoPerf ? ", NOPERF" : "")}{(vLodbiasFlagi > 0f ? $", lodbias {vLodbiasFlagi:F2}" : "")}{(vTreeLod > 0f ? $", treelod {vTreeLod:F2}" : "")}");
            var rm = FindFirstObjectByType<RouteManager>();
            // Exit code 1 tells a calling script that the run failed.
            if (rm == null) { Debug.LogError("[fps] brak RouteManagera"); Application.Quit(1); yield break; }
            var menuF = FindFirstObjectByType<MainMenuController>(FindObjectsInactive.Include);
            if (menuF != null) menuF.UiFreeRide(); // tryb gry jak przy jeździe
            yield return new WaitForSeconds(1.5f);
            // With no route ids the route loop does nothing and the run goes straight to KONIEC.
            int vhi = rm.routeIds != null ? rm.routeIds.Length : 0;
            var vSel = -1;
            // A route id limits the run to that one route index. An unknown id logs the list of
            // known ids and exits with code 1.
            if (!string.IsNullOrEmpty(fpsRouteId))
            {
                vSel = Array.IndexOf(rm.routeIds, fpsRouteId);
                if (vSel < 0) { Debug.LogError($"[fps] nie ma trasy '{fpsRouteId}' (routeIds: {string.Join(",", rm.routeIds)})"); Application.Quit(1); yield break; }
            }
            // With no requested points, a single point at 0.06 km is used, which equals the 60 m
            // lower clamp applied below.
            var vKmy = fpsKm.Count > 0 ? fpsKm : new List<float> { 0.06f };
            // Sized for about 5 s of frames. It is cleared, not reallocated, at each point.
            var vmark = new List<float>(1200); // czasy klatek okna pomiaru
            for (int i = 0; i < vhi; i++)
            {
                if (vSel >= 0 && i != vSel) continue;
                var name = rm.routeNames != null && i < rm.routeNames.Length ? rm.routeNames[i] : "#" + i;
                // The path and rider are read only after SelectWait finishes. A null path logs an
                // error and moves on to the next route.
                yield return SelectWait(rm, i, 60f);
                var path = rm.CurrentPath;
                if (path == null) { Debug.LogError($"[fps] {name} — swiat sie nie zaladowal"); continue; }
                var rider = rm.rider;
                if (rider == null) { Debug.LogError("[fps] brak ridera"); continue; }
                path.Build();
                // Disables the rider component so its transform is moved only by this loop.
                rider.enabled = false; // rowerzysta ustawiany ręcznie po trasie
                // Called again for each route after its world has loaded.
                SmokeRunner.WodaZArgow(vargs, "fps");
                // ustawienia terenów z flag
                foreach (var vt in UnityEngine.Object.FindObjectsByType<Terrain>(UnityEngine.FindObjectsInactive.Include, UnityEngine.FindObjectsSortMode.None))
                {
                    if (vNograss) vt.detailObjectDistance = 0f;
                    if (vNotrees) vt.treeDistance = 0f;
                    // This runs after the -garvoria-nograss line, so an explicit grassdist
                    // replaces the zero detail distance.
                    if (vGrassDist >= 0f) vt.detailObjectDistance = vGrassDist;
                    if (vGrassDens >= 0f) vt.detailObjectDensity = vGrassDens;
                    // The value is truncated to an int, so 2.7 becomes 2.
                    if (vTreeFull >= 0f) vt.treeMaximumFullLODCount = (int)vTreeFull;
                    // A billboard distance also sets a fixed 40 cross-fade length.
                    if (vBillboard >= 0f) { vt.treeBillboardDistance = vBillboard; vt.treeCrossFadeLength = 40f; }
                    // This runs after the -garvoria-notrees line, so -treedist cannot bring back
                    // trees that were switched off.
                    if (vTreeDist >= 0f && !vNotrees) vt.treeDistance = vTreeDist;
                    if (vBasemap >= 0f) vt.basemapDistance = vBasemap;
                    if (vTreeLod > 0f) vt.treeLODBiasMultiplier = vTreeLod;
                }
                // -garvoria-drzewafade off|anim0|sekundy: przenikanie LOD drzew na prefabach
                var vFadeIdx = System.Array.IndexOf(vargs, "-garvoria-drzewafade");
                var vFadeVar = vFadeIdx >= 0 && vFadeIdx + 1 < vargs.Length ? vargs[vFadeIdx + 1] : null;
                if (vFadeVar == "off" || vFadeVar == "anim0")
                {
                    // The set makes each prefab's LOD groups change and count once, even when
                    // several terrains share that prefab.
                    var vprototypy = new HashSet<GameObject>();
                    int vGrupyLod = 0;
                    foreach (var terenDrzewa in UnityEngine.Object.FindObjectsByType<Terrain>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    {
                        var vdane = terenDrzewa.terrainData;
                        if (vdane == null) continue;
                        var vtyp = vdane.treePrototypes;
                        bool vzmieniono = false;
                        foreach (var tp in vtyp)
                        {
                            var prefab = tp?.prefab;
                            if (prefab == null) continue;
                            // This is set before the duplicate check, so a terrain whose prefabs
                            // were already edited through another terrain still gets its
                            // prototypes reassigned and refreshed.
                            vzmieniono = true;
                            if (!vprototypy.Add(prefab)) continue;
                            foreach (var lg in prefab.GetComponentsInChildren<LODGroup>(true))
                            {
                                if (vFadeVar == "off") lg.fadeMode = LODFadeMode.None;
                                else lg.animateCrossFading = false;
                                vGrupyLod++;
                            }
                        }
                        // Writes the prototype array back and refreshes it, so the terrain's tree
                        // prototypes are refreshed after the prefab edit.
                        if (vzmieniono) { vdane.treePrototypes = vtyp; vdane.RefreshPrototypes(); }
                    }
                    UnityEngine.Debug.Log($"[fps] -garvoria-drzewafade {vFadeVar}: gatunków {vprototypy.Count}, grup LOD {vGrupyLod}");
                }
                else if (vFadeVar is { } vczas && float.TryParse(vczas, NumberStyles.Float, CultureInfo.InvariantCulture, out float vczasSek))
                {
                    // The duration has a floor of 0.001 s, so "0" or "-2" both become 0.001.
                    LODGroup.crossFadeAnimationDuration = Mathf.Max(0.001f, vczasSek);
                    UnityEngine.Debug.Log($"[fps] -garvoria-drzewafade {vFadeVar}: czas animowanego przenikania {LODGroup.crossFadeAnimationDuration:F3} s");
                }
                if (vNobuildings) // kontrola: bez siatek budynków
                {
                    // Searches all renderers, including inactive ones, and matches on the name of
                    // the transform root. This check matches anywhere in the name, while the
                    // checks for barriers, fences and "Koldra" match only at the start.
                    foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    {
                        if (r.transform.root.name.Contains("Budynki")) r.enabled = false;
                    }
                }
                if (vNobarriers) // kontrola: bez barierek
                {
                    foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    {
                        if (r.transform.root.name.StartsWith("Barierki")) r.enabled = false;
                    }
                }
                if (vNofences) // kontrola jak wyżej: płoty
                {
                    foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    {
                        if (r.transform.root.name.StartsWith("Ploty")) r.enabled = false;
                    }
                }
                // Takes a comma list of substrings and disables a renderer when its root name
                // contains one of them (ordinal, case-sensitive). Empty entries such as the middle
                // of "a,,b" are skipped. The break counts each renderer once, under its root name.
                var vBez = System.Array.IndexOf(vargs, "-garvoria-bez"); // rodziny siatek po przecinkach, wyłączane wg nazwy korzenia
                if (vBez >= 0 && vBez + 1 < vargs.Length)
                {
                    var vRodziny = vargs[vBez + 1].Split(',');
                    var vZgaszone = new Dictionary<string, int>();
                    foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    {
                        string vOjciec = r.transform.root.name;
                        foreach (var vR in vRodziny)
                        {
                            if (vR.Length > 0 && vOjciec.IndexOf(vR, System.StringComparison.Ordinal) >= 0)
                            {
                                r.enabled = false;
                                vZgaszone.TryGetValue(vOjciec, out int vStare);
                                vZgaszone[vOjciec] = vStare + 1;
                                break;
                            }
                        }
                    }
                    var vLog = new System.Text.StringBuilder();
                    foreach (var vPara in vZgaszone) vLog.Append(vLog.Length > 0 ? ", " : "").Append(vPara.Key).Append(" ").Append(vPara.Value);
                    Debug.Log($"[fps] -garvoria-bez {vargs[vBez + 1]}: zgaszone siatki według korzeni: {(vLog.Length > 0 ? vLog.ToString() : "żadne")}");
                }
                // "siatki" matches every renderer. "teren" never matches a renderer and only turns
                // off terrain shadows. Any other entry is a root-name prefix.
                var vCienbez = System.Array.IndexOf(vargs, "-garvoria-cienbez"); // rodziny po przecinkach: "teren" (cienie terenów), "siatki" (wszystkie siatki) lub prefiksy korzeni siatek; do logu ilu wyłączono
                if (vCienbez >= 0 && vCienbez + 1 < vargs.Length)
                {
                    var vRodziny = vargs[vCienbez + 1].Split(',');
                    int vTerenyZgaszone = 0, vSiatkiZgaszone = 0;
                    var vRodzinyLog = new Dictionary<string, int>();
                    foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    {
                        // Renderers that already cast no shadow are skipped and left out of the
                        // per-root tally.
                        if (r.shadowCastingMode == ShadowCastingMode.Off) continue;
                        string root = r.transform.root.name;
                        // The tally counts every shadow-casting renderer before any change. The
                        // log therefore shows what was casting shadows, not what was turned off.
                        vRodzinyLog.TryGetValue(root, out int vStare);
                        vRodzinyLog[root] = vStare + 1;
                        foreach (var vR in vRodziny)
                        {
                            if (vR == "siatki" || (vR.Length > 0 && vR != "teren" && root.StartsWith(vR)))
                            {
                                r.shadowCastingMode = ShadowCastingMode.Off;
                                vSiatkiZgaszone++;
                                break;
                            }
                        }
                    }
                    if (System.Array.IndexOf(vRodziny, "teren") >= 0)
                    {
                        foreach (var t in UnityEngine.Object.FindObjectsByType<Terrain>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                        {
                            t.shadowCastingMode = ShadowCastingMode.Off;
                            vTerenyZgaszone++;
                        }
                    }
                    // Sorts the roots by renderer count in descending order, and only the top 40
                    // are logged.
                    var vLista = new List<KeyValuePair<string, int>>(vRodzinyLog);
                    vLista.Sort((a, b) => b.Value.CompareTo(a.Value));
                    var vLogRod = new StringBuilder();
                    for (int k = 0; k < vLista.Count && k < 40; k++) vLogRod.Append(k > 0 ? ", " : "").Append(vLista[k].Key).Append(" ").Append(vLista[k].Value);
                    Debug.Log($"[fps] -garvoria-cienbez {vargs[vCienbez + 1]}: bez cienia terenów {vTerenyZgaszone}, siatek {vSiatkiZgaszone}; siatki rzucające cień według korzeni: {vLogRod}");
                }
                if (vNokoldra) // kontrola: bez siatek z korzeniem "Koldra"
                {
                    foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    {
                        if (r.transform.root.name.StartsWith("Koldra")) r.enabled = false;
                    }
                }
                // Uses the rig's camera, or Camera.main when there is none.
                var cam = rm.cameraRig != null ? rm.cameraRig.GetComponent<Camera>() : null;
                if (cam == null) cam = Camera.main;
                // Both rig gains are zeroed before SnapSlope for the whole measurement.
                if (rm.cameraRig != null) { rm.cameraRig.slopeGain = 0f; rm.cameraRig.speedGain = 0f; rm.cameraRig.SnapSlope(); }
                if (cam != null) cam.fieldOfView = 60f;  // stały kąt widzenia w pomiarze
                if (cam != null && vFarClip >= 0f) cam.farClipPlane = vFarClip;
                if (vFogStart >= 0f) RenderSettings.fogStartDistance = vFogStart;
                if (vFogEnd >= 0f) RenderSettings.fogEndDistance = vFogEnd;
                if (vFogColor != null) RenderSettings.fogColor = vFogColor.Value;
                // Logs the values actually in effect, including the scene defaults when no flag
                // overrode them.
                Debug.Log($"[fps] widocznosc: far {(cam != null ? cam.farClipPlane : -1f):F0}, mgla {RenderSettings.fogStartDistance:F0}-{RenderSettings.fogEndDistance:F0}, kolor mgly {RenderSettings.fogColor.r:F2}/{RenderSettings.fogColor.g:F2}/{RenderSettings.fogColor.b:F2}");
                // liczniki renderowania (ProfilerRecorder)
                var rDraw = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Draw Calls Count", 1, ProfilerRecorderOptions.Default);
                var rSetPass = ProfilerRecorder.StartNew(ProfilerCategory.Render, "SetPass Calls Count", 1, ProfilerRecorderOptions.Default);
                var rBatch = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Batches Count", 1, ProfilerRecorderOptions.Default);
                var rTris = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Triangles Count", 1, ProfilerRecorderOptions.Default);
                var rVerts = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Vertices Count", 1, ProfilerRecorderOptions.Default);
                var rShadow = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Shadow Casters Count", 1, ProfilerRecorderOptions.Default);
                // A one-element buffer reused for every GetLatestTimings call.
                var fta = new FrameTiming[1];
                foreach (var km in vKmy)
                {
                    // km liczone od startu trasy
                    var vp = Mathf.Clamp(km * 1000f, 60f, Mathf.Max(60f, path.TotalLength - 120f));
                    // vprez is the moving distance along the path, and vpos is the elapsed time of
                    // the window in seconds.
                    float vprez = vp, vpos = 0f;
                    // An overrideSpeed of 11 matches the 11 m/s the window loop advances the
                    // rider.
                    var vbike = rider.GetComponent<BikeSync>(); if (vbike != null) vbike.overrideSpeed = 11f;
                    path.Sample(vp, out var pos, out var rot);
                    // The rider is lifted by rideHeight above the sampled path point.
                    rider.transform.position = pos + Vector3.up * rider.rideHeight;
                    rider.transform.rotation = rot;
                    // This runs only the first time, because vDrzewaBufor stays set afterwards.
                    // The trimmed tables are also stored in vDrzewaBufor, so when
                    // -garvoria-drzewado is also set, it filters the already trimmed band and not
                    // the full forest.
                    if (vDrzewaPas >= 0f && vDrzewaBufor == null)
                    {
                        // Jednorazowo: siatka punktów trasy co 10 m, w terenie zostają drzewa
                        // bliżej trasy niż DrzewaPas.
                        const float kSiatka = 64f;
                        // A spatial hash of path samples in 64 m cells. The key puts the cell x in
                        // the high 32 bits and the cell z, cast to uint, in the low 32 bits. For
                        // example, x = 130 and z = −10 give cells 2 and −1, so the key is (2 <<
                        // 32) ^ 0xFFFFFFFF.
                        var vSiat = new Dictionary<long, List<Vector2>>();
                        for (float s = 0f; s < path.TotalLength; s += 10f)
                        {
                            path.Sample(s, out var vp2, out _);
                            long kl = ((long)Mathf.FloorToInt(vp2.x / kSiatka) << 32) ^ (uint)Mathf.FloorToInt(vp2.z / kSiatka);
                            if (!vSiat.TryGetValue(kl, out var vl)) vSiat[kl] = vl = new List<Vector2>();
                            vl.Add(new Vector2(vp2.x, vp2.z));
                        }
                        // The cell radius to search. A 100 m band gives ceil(100 / 64) = 2, which
                        // means a 5×5 block of cells around each tree.
                        int vr = Mathf.CeilToInt(vDrzewaPas / kSiatka);
                        int vai = 0, vzo = 0;
                        vDrzewaBufor = new Dictionary<TerrainData, TreeInstance[]>();
                        foreach (var terenDrzewa in UnityEngine.Object.FindObjectsByType<Terrain>(FindObjectsInactive.Include))
                        {
                            var vdane = terenDrzewa.terrainData;
                            // Terrains that share the same TerrainData are trimmed only once.
                            if (vdane == null || vDrzewaBufor.ContainsKey(vdane)) continue;
                            var vstare = vdane.treeInstances;
                            Vector3 vt0 = terenDrzewa.transform.position, vt1 = vdane.size;
                            var vlista = new List<TreeInstance>();
                            float vprogkw = vDrzewaPas * vDrzewaPas;
                            foreach (var td in vstare)
                            {
                                // Tree positions are normalized to 0–1. For example, a terrain at
                                // x = 1000 with size 500 and a tree at 0.2 gives a world x of
                                // 1100.
                                float dx = vt0.x + td.position.x * vt1.x, dz = vt0.z + td.position.z * vt1.z;
                                int gx = Mathf.FloorToInt(dx / kSiatka), gz = Mathf.FloorToInt(dz / kSiatka);
                                bool w = false;
                                // Both loops stop as soon as one path sample lies within the band.
                                for (int gz2 = gz - vr; gz2 <= gz + vr && !w; gz2++)
                                    for (int gx2 = gx - vr; gx2 <= gx + vr && !w; gx2++)
                                        if (vSiat.TryGetValue(((long)gx2 << 32) ^ (uint)gz2, out var lst))
                                            foreach (var pt in lst)
                                                if ((pt.x - dx) * (pt.x - dx) + (pt.y - dz) * (pt.y - dz) <= vprogkw)
                                                { w = true; break; }
                                if (w) vlista.Add(td);
                            }
                            vzo += vstare.Length; vai += vlista.Count;
                            var vtab = vlista.ToArray();
                            // Writes the trimmed table without snapping to the heightmap and keeps
                            // it as the cached table for later passes.
                            vdane.SetTreeInstances(vtab, false);
                            vDrzewaBufor[vdane] = vtab;
                        }
                        // Max(vzo, 1) keeps the percentage finite when no terrain has any trees.
                        Debug.Log($"[fps] -garvoria-drzewapas {vDrzewaPas:F0} m: w terenie zostaje {vai} z {vzo} drzew ({100f * vai / Mathf.Max(vzo, 1):F0} %)");
                    }
                    // Filters from the cached table at every point, so trees removed for an
                    // earlier point come back when they are near the new one.
                    if (vDrzewa0do >= 0f)
                    {
                        var vteren = UnityEngine.Object.FindObjectsByType<Terrain>(FindObjectsInactive.Include);
                        // The full tables are captured only if -garvoria-drzewapas has not already
                        // filled the cache.
                        if (vDrzewaBufor == null) // jednorazowo: pełne tabele drzew terenów
                        {
                            vDrzewaBufor = new Dictionary<TerrainData, TreeInstance[]>();
                            foreach (var t in vteren)
                                if (t.terrainData != null && !vDrzewaBufor.ContainsKey(t.terrainData))
                                    vDrzewaBufor[t.terrainData] = t.terrainData.treeInstances;
                        }
                        // Odległość drzewa = minimum z punktu pomiaru i dwóch punktów 27 m i 55 m dalej po trasie.
                        path.Sample(Mathf.Min(vp + 27f, path.TotalLength), out var p3, out _);
                        path.Sample(Mathf.Min(vp + 55f, path.TotalLength), out var p4, out _);
                        int vai = 0, vzo = 0;
                        var kubly = new System.Diagnostics.Stopwatch(); // koszt podmiany tabel drzew
                        double vpodmianaMs = 0; int vpodmianaN = 0, vpodmianaMaxDrzew = 0;
                        int[] koszyki = new int[4];
                        // Distances are compared as squares to avoid square roots. The bucket
                        // limits 3600, 10000, 22500 and 160000 are 60, 100, 150 and 400 m squared,
                        // and trees beyond 400 m are not counted in any bucket.
                        float prog = vDrzewa0do * vDrzewa0do;
                        foreach (var t in vteren)
                        {
                            var vdane = t.terrainData;
                            if (vdane == null || !vDrzewaBufor.TryGetValue(vdane, out var stare)) continue;
                            Vector3 t0 = t.transform.position, t1 = vdane.size;
                            var wezwane = new List<TreeInstance>();
                            foreach (var td in stare)
                            {
                                float dx = t0.x + td.position.x * t1.x, dz = t0.z + td.position.z * t1.z;
                                float d = Mathf.Min((dx - pos.x) * (dx - pos.x) + (dz - pos.z) * (dz - pos.z),
                                    Mathf.Min((dx - p3.x) * (dx - p3.x) + (dz - p3.z) * (dz - p3.z), (dx - p4.x) * (dx - p4.x) + (dz - p4.z) * (dz - p4.z)));
                                if (d <= prog) wezwane.Add(td);
                                if (d <= 3600f) koszyki[0]++; else if (d <= 10000f) koszyki[1]++; else if (d <= 22500f) koszyki[2]++; else if (d <= 160000f) koszyki[3]++;
                            }
                            vzo += stare.Length; vai += wezwane.Count;
                            var tabela3 = wezwane.ToArray();
                            // The stopwatch runs only around SetTreeInstances. The tick difference
                            // gives the time for this terrain, and the longest one is kept
                            // together with its tree count.
                            long tkub = kubly.ElapsedTicks; kubly.Start();
                            vdane.SetTreeInstances(tabela3, false);
                            kubly.Stop();
                            double tms = (kubly.ElapsedTicks - tkub) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                            vpodmianaN++;
                            if (tms > vpodmianaMs) { vpodmianaMs = tms; vpodmianaMaxDrzew = tabela3.Length; }
                        }
                        Debug.Log($"[fps] {name} km {km:F2}: -garvoria-drzewado {vDrzewa0do:F0} m, drzew terenu {vai} z {vzo}; wokół odcinka: do 60 m {koszyki[0]}, 60–100 m {koszyki[1]}, 100–150 m {koszyki[2]}, 150–400 m {koszyki[3]}; podmiana zestawu drzew: {vpodmianaN} terenów razem {kubly.Elapsed.TotalMilliseconds:F2} ms, najdłuższa {vpodmianaMs:F2} ms przy {vpodmianaMaxDrzew} drzewach");
                    }
                    // ObserverD follows the rider's distance from here to the end of the window,
                    // when it is reset to NaN.
                    GarvoRiaMgla.ObserverD = vp;
                    GarvoRiaMgla.Settle();
                    // -garvoria-fpsposkoku: klatki pierwszych 3 s po przestawieniu punktu, bez uśredniania
                    if (vFpsPoSkoku)
                    {
                        // Replaces the fixed 2 s wait with a loop of at least 3 s that records the
                        // frame count, the frames over 18 ms and their total, the longest frame,
                        // and the first 12 frame times in ms.
                        float vsuma = 0, vmax = 0, vskokczas = 0; int vsuty = 0, vskoki = 0;
                        var vsekw = new StringBuilder();
                        while (vsuma < 3f)
                        {
                            yield return null;
                            float vdt = Time.unscaledDeltaTime;
                            vsuma += vdt; vsuty++;
                            if (vdt > vmax) vmax = vdt;
                            // 18 ms is the same long-frame limit used in the -garvoria-fpsskoki
                            // report.
                            if (vdt > 0.018f) { vskoki++; vskokczas += vdt; }
                            if (vsuty <= 12) vsekw.Append(vsuty > 1 ? " " : "").Append((vdt * 1000f).ToString("F0"));
                        }
                        Debug.Log($"[fps] {name} km {km:F2} po skoku: pierwsze 3 s: klatek {vsuty}, długich {vskoki} (razem {vskokczas * 1000f:F0} ms), najdłuższa {vmax * 1000f:F0} ms, pierwsze 12 klatek [ms]: {vsekw}");
                    }
                    else yield return new WaitForSeconds(2f); // załadowanie terenu przed pomiarem
                    if (DrzewaZasieg.ProbaChciana)
                        yield return DrzewaZasieg.ProbaPodmiany();
                    if (GarvoRiaMgla.Active)
                        Debug.Log($"[fps] {name} km {km:F2}: {GarvoRiaMgla.StateLine()}");
                    // The screenshot is taken before the window, so capture frames are not
                    // measured. The HUD and FPS counter are hidden only with noHud, with one frame
                    // yield so that takes effect.
                    if (fpsShot)
                    {
                        if (noHud)
                        {
                            if (menuF != null && menuF.hudCanvas != null && menuF.hudCanvas.activeSelf) menuF.hudCanvas.SetActive(false);
                            if (menuF != null && menuF.fpsCounter != null && menuF.fpsCounter.gameObject.activeSelf) menuF.fpsCounter.gameObject.SetActive(false); // licznik FPS nie wchodzi w zrzut
                            yield return null;
                        }
                        // Invariant formatting keeps a decimal dot, so route "abc" at km 1.5 gives
                        // fps-abc-km1.50.png. With no route id the name uses "all".
                        var png = Path.Combine(Application.persistentDataPath, $"fps-{fpsRouteId ?? "all"}-km{km.ToString("F2", CultureInfo.InvariantCulture)}.png");
                        ScreenCapture.CaptureScreenshot(png);
                        Debug.Log($"[fps] zrzut km {km:F2} -> {png}");
                        // The half-second wait keeps the end-of-frame capture out of the measuring
                        // window.
                        yield return new WaitForSeconds(0.5f);
                    }
                    // All window sums, lists and bucket arrays are reset so each point reports
                    // only its own frames.
                    vmark.Clear();
                    double vdraw = 0, vsetp = 0, vbatch = 0, vtris = 0, vverts = 0, vshad = 0;
                    int vclicz = 0;
                    double vCpuSum = 0, vMainSum = 0, vRendSum = 0, vGpuSum = 0;
                    int vSkKlatki = 0;
                    vskokiOkna.Clear();
                    for (int lp = 0; lp < vSkKoszy; lp++) { vSkN[lp] = 0; vSkCpu[lp] = vSkMain[lp] = vSkWait[lp] = vSkRend[lp] = vSkGpu[lp] = 0; }
                    // The gen-0 collection count at the window start, used for the total
                    // collections in the report.
                    int vzbGcStart = System.GC.CollectionCount(0);
                    int vGcZmiana = vzbGcStart;
                    if (vfpsSkoki)
                    {
                        FazyKlatki.Wlacz();
                        FazyKlatki.Zeruj();
                    }
                    // -garvoria-vsync N: pomiar z vSync 0/1 na tej samej scenie
                    var vVsync = ArgFloat(vargs, "-garvoria-vsync", -1f);
                    if (vVsync >= 0f) QualitySettings.vSyncCount = vVsync > 0.5f ? 1 : 0;
                    // The window runs until the summed unscaled deltas reach 5 s. Its first sample
                    // is the delta of the frame in which the loop starts.
                    while (vpos < 5f)
                    {
                        float vdt = Time.unscaledDeltaTime;
                        vprez += 11f * vdt;
                        // Wraps back to 60 m before the route end. On a 1000 m route, passing 980
                        // m sends the rider back to 60 m.
                        if (vprez > path.TotalLength - 20f) vprez = 60f; // zapętlenie zamiast wyjeżdżania poza trasę
                        path.Sample(vprez, out pos, out rot);
                        rider.transform.position = pos + Vector3.up * rider.rideHeight;
                        rider.transform.rotation = rot;
                        GarvoRiaMgla.ObserverD = vprez;
                        vmark.Add(vdt);
                        vpos += vdt;
                        if (vfpsSkoki)
                        {
                            int vGc = System.GC.CollectionCount(0);
                            // The gc flag is true when the gen-0 count changed since the previous
                            // frame of the window.
                            vskokiOkna.Add((vpos, vdt, vGc != vGcZmiana));
                            vGcZmiana = vGc;
                        }
                        // The counters are summed only on frames where the draw-call recorder is
                        // valid, and vclicz divides all six sums.
                        if (rDraw.Valid) { vdraw += rDraw.LastValue; vsetp += rSetPass.LastValue; vbatch += rBatch.LastValue; vtris += rTris.LastValue; vverts += rVerts.LastValue; vshad += rShadow.LastValue; vclicz++; }
                        FrameTimingManager.CaptureFrameTimings();
                        // Frames with no timing data or zero CPU time are skipped, so vSkKlatki
                        // can be smaller than the number of frames in vmark.
                        if (FrameTimingManager.GetLatestTimings(1, fta) > 0 && fta[0].cpuFrameTime > 0)
                        {
                            vCpuSum += fta[0].cpuFrameTime; vMainSum += fta[0].cpuMainThreadFrameTime; vRendSum += fta[0].cpuRenderThreadFrameTime; vGpuSum += fta[0].gpuFrameTime;
                            vSkKlatki++;
                            if (vfpsSkoki)
                            {
                                // For example, 16 ms falls in bucket 2, 20 ms in bucket 1 and 10
                                // ms in bucket 0.
                                int vkosz = fta[0].cpuFrameTime > 18.0 ? 1 : fta[0].cpuFrameTime < 14.0 ? 0 : 2;
                                vSkN[vkosz]++;
                                vSkCpu[vkosz] += fta[0].cpuFrameTime;
                                vSkMain[vkosz] += fta[0].cpuMainThreadFrameTime;
                                vSkWait[vkosz] += fta[0].cpuMainThreadPresentWaitTime;
                                vSkRend[vkosz] += fta[0].cpuRenderThreadFrameTime;
                                vSkGpu[vkosz] += fta[0].gpuFrameTime;
                            }
                        }
                        yield return null;
                    }
                    GarvoRiaMgla.ObserverD = float.NaN;
                    // A point with fewer than 5 frames is logged as an error and skipped.
                    if (vmark.Count < 5) { Debug.LogError($"[fps] {name} km {km:F2} — za malo klatek"); continue; }
                    float vsum = 0f;
                    foreach (var x in vmark) vsum += x;
                    vmark.Sort();
                    // The average FPS is the frame count divided by the summed time, so 300 frames
                    // in 5.0 s gives 60.0. The floor on the time avoids division by zero.
                    float vavg = vmark.Count / Mathf.Max(vsum, 0.00001f);
                    // After the ascending sort, index round(n × 0.99), capped at the last index,
                    // is the 99th-percentile frame time. With 300 frames that is index 297, and
                    // the 1% low is 1 divided by that time.
                    var vlow = vmark[Mathf.Min(vmark.Count - 1, Mathf.RoundToInt(vmark.Count * 0.99f))];
                    Debug.Log($"[fps] {name} km {km:F2} — avg {vavg:F1} FPS, 1% low {1f / Mathf.Max(vlow, 0.00001f):F1} FPS " +
                              $"(najgorsza klatka {vmark[vmark.Count - 1] * 1000f:F0} ms, klatek {vmark.Count})");
                    if (vfpsSkoki)
                    {
                        // Logs the 8 longest frames with their time in the window. It then sorts
                        // the list back by time to list, in order, up to 24 moments of frames over
                        // 18 ms while still counting all of them.
                        vskokiOkna.Sort((a, b) => b.dt.CompareTo(a.dt));
                        var vlog = new StringBuilder();
                        for (int q = 0; q < Mathf.Min(8, vskokiOkna.Count); q++)
                            vlog.Append(q > 0 ? " · " : "").Append($"{vskokiOkna[q].czas:F2} s {vskokiOkna[q].dt * 1000f:F0} ms{(vskokiOkna[q].gc ? " ZBIÓRKA" : "")}");
                        Debug.Log($"[fps] {name} km {km:F2} skoki: {vlog} | zbiórek pamięci w oknie: {System.GC.CollectionCount(0) - vzbGcStart}");
                        vskokiOkna.Sort((a, b) => a.czas.CompareTo(b.czas));
                        var vdlug = new StringBuilder();
                        int vnDlug = 0;
                        foreach (var okno in vskokiOkna) if (okno.dt > 0.018f) { if (vnDlug < 24) vdlug.Append(vnDlug > 0 ? " " : "").Append(okno.czas.ToString("F2", CultureInfo.InvariantCulture)); vnDlug++; }
                        // Builds the per-bucket report for buckets 0, 1 and 2 from the same sums.
                        Debug.Log($"[fps] {name} km {km:F2} długie klatki (ponad 18 ms): {vnDlug} z {vskokiOkna.Count}, chwile [s]: {vdlug} | zwykłe: {SkArg(0, ref vSkN, ref vSkCpu, ref vSkMain, ref vSkWait, ref vSkRend, ref vSkGpu)} | długie: {SkArg(1, ref vSkN, ref vSkCpu, ref vSkMain, ref vSkWait, ref vSkRend, ref vSkGpu)} | pośrednie: {SkArg(2, ref vSkN, ref vSkCpu, ref vSkMain, ref vSkWait, ref vSkRend, ref vSkGpu)}");
                        Debug.Log($"[fps] {name} km {km:F2} fazy klatki (vsync {QualitySettings.vSyncCount}, limit {Application.targetFrameRate}): {FazyKlatki.Opis()}");
                        // Frame-phase recording is turned off after each point's report and on
                        // again at the next window.
                        FazyKlatki.Wylacz();
                    }
                    // Averages per frame, with triangles and vertices shown in thousands.
                    var licz = vclicz > 0
                        ? $"draw {vdraw / vclicz:F0} setpass {vsetp / vclicz:F0} batches {vbatch / vclicz:F0} tris {vtris / vclicz / 1000.0:F0}k verts {vverts / vclicz / 1000.0:F0}k casters {vshad / vclicz:F0}"
                        : "liczniki n/a (ProfilerRecorder niedostepny w tym buildzie)";
                    var cpulog = vSkKlatki > 0
                        ? $"cpu {vCpuSum / vSkKlatki:F2} ms (main {vMainSum / vSkKlatki:F2} / render {vRendSum / vSkKlatki:F2}) gpu {vGpuSum / vSkKlatki:F2} ms"
                        : "cpu/gpu n/a (FrameTimingManager: brak danych — enableFrameTimingStats?)";
                    // Reads the tree and billboard distances of the active terrains after all flag
                    // edits, so the log shows what was in effect.
                    float vdmin = float.MaxValue, vdmax = 0f, vbbmax = 0f; int vnTer = 0;
                    foreach (var vt2 in Terrain.activeTerrains)
                    {
                        if (vt2 == null) continue;
                        vnTer++;
                        vdmin = Mathf.Min(vdmin, vt2.treeDistance);
                        vdmax = Mathf.Max(vdmax, vt2.treeDistance);
                        vbbmax = Mathf.Max(vbbmax, vt2.treeBillboardDistance);
                    }
                    var drzewa = vnTer > 0 ? $"drzewa terenu {vdmin:F0}–{vdmax:F0} m, billboard od {vbbmax:F0} m, terenów {vnTer}" : "bez terenów";
                    Debug.Log($"[fps] {name} km {km:F2} — {cpulog} | {licz} | lodBias {QualitySettings.lodBias:F2} | {drzewa}");
                }
                // The recorders belong to one route and are released before the next one starts
                // its own.
                rDraw.Dispose();
                rSetPass.Dispose();
                rBatch.Dispose();
                rTris.Dispose();
                rVerts.Dispose();
                rShadow.Dispose();
            }
            Debug.Log("[fps] KONIEC");
            // Yields one frame after the final log before quitting with exit code 0.
            yield return null;
            Application.Quit(0); // tryb CLI — nie zostawiać edytora otwartego
        }
    }
}
