using UnityEngine;

namespace GarvoRia
{

    public partial class SmokeRunner : MonoBehaviour
    {

        static string are(float dMe, ref abr a, ref abs b, ref abt c)
        {
            var sb = new System.Text.StringBuilder("{\"type\":\"world\",\"riders\":[");
            for (int i = 0; i < b.c.kR.Length; i++)
            {
                // When sV is set, rivals are placed relative to the route end, each at TotalLength
                // + kR[i], and move at a fixed 6.1 m/s. Otherwise they keep the player's speed at
                // an offset of kR[i].
                float dI = b.c.sV ? a.path.TotalLength + b.c.kR[i] : dMe + b.c.kR[i];
                float vI = b.c.sV ? 6.1f : c.v;
                if (i > 0) sb.Append(',');
                sb.Append("{\"id\":").Append(700 + i).Append(",\"userId\":").Append(9101 + i * 37)
                  .Append(",\"name\":\"RYWAL ").Append(i + 1).Append("\"")
                  .Append(",\"d\":").Append(dI.ToString("F1", a.ic))
                  .Append(",\"v\":").Append(vI.ToString("F2", a.ic))
                  .Append(",\"power\":190,\"wkg\":2.5,\"cadence\":88}");
            }
            // total counts the rivals plus the player.
            return sb.Append("],\"total\":").Append(b.c.kR.Length + 1).Append('}').ToString();
        }

        static string arf(float dMe, ref abr a, ref abt b)
        {
            // Zero speed is reported as paused with zero power and cadence −1.
            return "{\"type\":\"telemetry\",\"power\":" + (b.v > 0f ? "190" : "0") + ",\"power3s\":" + (b.v > 0f ? "190" : "0")
                 + ",\"cadence\":" + (b.v > 0f ? "88" : "-1")
                 + ",\"hr\":120,\"v\":" + b.v.ToString("F2", a.ic) + ",\"d\":" + dMe.ToString("F2", a.ic)
                 + ",\"t\":10,\"paused\":" + (b.v > 0f ? "false" : "true") + ",\"pauseReason\":\"\",\"finished\":false"
                 + ",\"progress\":0,\"kg\":75,\"gear\":16,\"grade\":0,\"powerAge\":40}";
        }

        static string arg(int i, ref abu a)
        {
            // Guards against division by zero when no samples were collected.
            if (a.skN[i] <= 0) return "0 kl.";
            return $"{a.skN[i]} kl. po {a.skCpu[i] / a.skN[i]:F1} ms (główny {a.skMain[i] / a.skN[i]:F1}, czekanie na obraz {a.skWait[i] / a.skN[i]:F1}, rysowanie {a.skRend[i] / a.skN[i]:F1}, karta {a.skGpu[i] / a.skN[i]:F1})";
        }

        class ReelRival { public int id; public string name, suit; public float dd, dv, wkg; public bool run, kobieta;
            /// <summary>Wygląd rywala: "-" = świadomie puste → "".</summary>
            public System.Collections.Generic.Dictionary<string, string> wyg;
            /// <summary>
            /// A missing or empty entry falls back to def. The value "-" means deliberately blank
            /// and returns "".
            /// </summary>
            public string W(string k, string def) { string v; return wyg != null && wyg.TryGetValue(k, out v) && v != "" ? (v == "-" ? "" : v) : def; } }

        [System.Serializable]
        sealed class abp
        {
            public static readonly abp dgp = new abp();
            public static System.Predicate<WorkoutDef> dgq;
            public static System.Comparison<System.Collections.Generic.KeyValuePair<string, int>> dgr;
            public static System.Comparison<(float dd, float dv, bool kobieta)> dgs;
            public static System.Comparison<(float dd, float dv, bool kobieta)> dgt;

            internal bool IsOneMinuteRunIntervals(WorkoutDef d) => d.id == "bieg_interwaly_1min";
            internal int ByValueDescending(System.Collections.Generic.KeyValuePair<string, int> ka, System.Collections.Generic.KeyValuePair<string, int> kb) => kb.Value.CompareTo(ka.Value);
            internal int BySpeedDescending((float dd, float dv, bool kobieta) x, (float dd, float dv, bool kobieta) y) => y.dv.CompareTo(x.dv);
            internal int ByDistanceAscending((float dd, float dv, bool kobieta) x, (float dd, float dv, bool kobieta) y) => x.dd.CompareTo(y.dd);
        }

        sealed class abw
        {
            public System.Globalization.CultureInfo ci55;
            /// <summary>
            /// v is 1000 / pace, so the pace is seconds per km. For example, a pace of 300 gives
            /// 3.333 m/s. Distance grows at 2.6 m per unit of t.
            /// </summary>
            internal System.String dgy(System.Single t, System.Single pace) => "{\"type\":\"telemetry\",\"sport\":\"run\",\"power\":0,\"power3s\":0,\"cadence\":0,\"spm\":168,\"hr\":151,\"v\":" + (1000f / pace).ToString("0.###", ci55) + ",\"d\":" + (t * 2.6f).ToString("0.#", ci55) + ",\"rd\":" + (t * 2.6f).ToString("0.#", ci55) + ",\"t\":" + t.ToString("0.0#", ci55) + ",\"paused\":false,\"pauseReason\":\"\",\"finished\":false,\"progress\":0.2,\"kg\":78,\"grade\":0,\"powerAge\":40}";
        }

        sealed class acb
        {
            public SmokeRunner dhg;
            public float len;
            public RoadPath path;
            public RiderController rider;
            public System.Globalization.CultureInfo ic;
            internal void dhh()
            {
                // A zero or negative reelZasieg leaves the quality and terrain settings untouched.
                if (dhg.reelZasieg <= 0f) return;
                RemoteRiders.FilmDoOsi = true; QualitySettings.lodBias = dhg.reelZasieg;
                // maximumLODLevel 0 allows the most detailed LOD level on every object.
                QualitySettings.maximumLODLevel = 0;
                int n = 0;
                foreach (var tt in Terrain.activeTerrains)
                {
                    if (tt == null) continue;
                    tt.detailObjectDistance = 250f; tt.treeDistance = 5000f; tt.treeBillboardDistance = 600f;
                    tt.treeCrossFadeLength = 80f; tt.treeMaximumFullLODCount = 5000; tt.treeLODBiasMultiplier = 4f;
                    tt.basemapDistance = 5000f;
                    n++;
                }
                Debug.Log($"[reel] ZASIĘG: lodBias {QualitySettings.lodBias:F2}, trawa 250 m, drzewa 3D 600 m, terenów {n}");
            }
            /// <summary>
            /// Gives the grade as the height change over a span of about 12 m centred on dd,
            /// clamped to the route. When the clamped span is 0.5 m or shorter, as on a zero-length
            /// path, it returns 0 instead of dividing by a tiny number.
            /// </summary>
            internal System.Single dhi(System.Single dd) { float d1 = Mathf.Clamp(dd - 6f, 0f, len), d2 = Mathf.Clamp(dd + 6f, 0f, len); return d2 > d1 + 0.5f ? (path.SamplePos(d2).y - path.SamplePos(d1).y) / (d2 - d1) : 0f; }
            /// <summary>
            /// Each t entry is a sum over n frames, so dividing by n gives per-frame averages. n ≤
            /// 0 gives "-".
            /// </summary>
            internal System.String dhj(System.Double[] t, System.Int32 n) => n <= 0 ? "-" : "cpu " + (t[0] / n).ToString("F1", ic) + " ms (glowny " + (t[1] / n).ToString("F1", ic) + ", czekanie na ekran " + (t[2] / n).ToString("F1", ic) + ", render " + (t[3] / n).ToString("F1", ic) + "), karta " + (t[4] / n).ToString("F1", ic) + " ms";
        }

        sealed class acd { public float d, dronProg; public SmokeRunner.acb dhk; }

        sealed class ace
        {
            public Camera camP0;
            public float przed, wys, bokM;
            public SmokeRunner.acd dhl;
            internal void dhm(UnityEngine.Rendering.ScriptableRenderContext ctxP, Camera camP)
            {
                // This render callback fires for every camera, so only the camera stored in camP0
                // is moved.
                if (camP == null || camP != camP0) return;
                // Samples the path przed metres ahead of the rider, capped 1 m short of the end so
                // the sample stays on the path.
                dhl.dhk.path.Sample(Mathf.Min(dhl.d + przed, dhl.dhk.len - 1f), out var vt15, out var Rt15);
                var camD = vt15 + Vector3.up * wys + Rt15 * Vector3.right * bokM;
                var posD = dhl.dhk.rider.transform.position + Vector3.up * 1.1f;
                camP.transform.SetPositionAndRotation(camD, Quaternion.LookRotation(posD - camD, Vector3.up));
            }
        }

        sealed class acf
        {
            public Camera camS0;
            public float kmK, kmC, hK, bokK, hC, bokC, sled;
            public SmokeRunner.acd dhn;
            internal void dho(UnityEngine.Rendering.ScriptableRenderContext ctxS, Camera camS)
            {
                if (camS == null || camS != camS0) return;
                dhn.dhk.path.Sample(kmK * 1000f, out var vp, out var Rh);
                dhn.dhk.path.Sample(kmC * 1000f, out var vp2, out var Rh2);
                var camP = vp + Vector3.up * hK + Rh * Vector3.right * bokK;
                var kol = vp2 + Vector3.up * hC + Rh2 * Vector3.right * bokC;
                // sled blends the look target: 0 aims at the fixed point on the route, 1 at the
                // rider.
                var camD = Vector3.Lerp(kol, dhn.dhk.rider.transform.position + Vector3.up * 1.1f, sled);
                camS.transform.SetPositionAndRotation(camP, Quaternion.LookRotation(camD - camP, Vector3.up));
            }
        }

        sealed class acg
        {
            public Camera camD0;
            public float pA, pB, hA, hB, bA, bB, celP, celH;
            public SmokeRunner.acd dhp;
            internal void dhq(UnityEngine.Rendering.ScriptableRenderContext ctxD, Camera camD)
            {
                if (camD == null || camD != camD0) return;
                // SmoothStep eases the drone's start and end between the A and B positions as
                // dronProg goes from 0 to 1.
                var phase = Mathf.SmoothStep(0f, 1f, dhp.dronProg);
                float przedD = Mathf.Lerp(pA, pB, phase);
                float wysD = Mathf.Lerp(hA, hB, phase), bokD = Mathf.Lerp(bA, bB, phase);
                dhp.dhk.path.Sample(Mathf.Clamp(dhp.d + przedD, 0f, dhp.dhk.len - 1f), out var vp4, out var Rh4);
                var camS = vp4 + Vector3.up * wysD + Rh4 * Vector3.right * bokD;
                // Kamera nie przebija powierzchni: u podnóża góry leci przy gruncie, nie przez niego na wprost.
                foreach (var tt in Terrain.activeTerrains)
                {
                    if (tt == null || tt.terrainData == null) continue;
                    var to = tt.transform.position; var ts = tt.terrainData.size;
                    // Only terrains whose XZ footprint contains the camera can lift it.
                    if (camS.x < to.x || camS.z < to.z || camS.x > to.x + ts.x || camS.z > to.z + ts.z) continue;
                    // Keeps the drone at least 1.2 m above the terrain height at its position. The
                    // terrain's own Y offset is added because SampleHeight is local to the
                    // terrain.
                    float gSz = tt.SampleHeight(camS) + to.y + 1.2f;
                    if (camS.y < gSz) camS.y = gSz;
                }
                dhp.dhk.path.Sample(Mathf.Clamp(dhp.d + celP, 0f, dhp.dhk.len - 1f), out var vp5, out var Rh5);
                var kolD = vp5 + Vector3.up * celH;
                camD.transform.SetPositionAndRotation(camS, Quaternion.LookRotation(kolD - camS, Vector3.up));
            }
        }

        sealed class ach : System.Collections.Generic.IEnumerator<System.Object>
        {
            const float ClipFps = 24f;

            System.Int32 state;
            System.Object current;
            public SmokeRunner dht;
            SmokeRunner.aca locals;
            System.Int32 routeIndex;
            System.Single startDist, step;
            System.Int32 frameCount;
            System.String folder;
            System.Int32 frame;
            [System.Diagnostics.DebuggerHidden]
            public ach(int a) { state = a; }
            [System.Diagnostics.DebuggerHidden]
            void System.IDisposable.Dispose() { }

            bool System.Collections.IEnumerator.MoveNext()
            {
                var t = dht; switch (state)
                {
                    default: return false;
                    case 0:
                        state = -1;
                        // Captures are taken at 1920×1080 windowed. The 3 s wait lets the
                        // resolution change take effect.
                        Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
                        current = new WaitForSeconds(3f); state = 1; return true;
                    case 1:
                        state = -1;
                        locals.rm = FindFirstObjectByType<RouteManager>();
                        if (locals.rm == null) { Debug.LogError("[klip] brak RouteManagera"); Application.Quit(1); return false; }
                        var menuC = FindFirstObjectByType<MainMenuController>(FindObjectsInactive.Include);
                        if (menuC != null) menuC.UiFreeRide();
                        // The HUD canvas is hidden so it does not appear in the captured frames.
                        var hud = GameObject.Find("HudCanvas"); if (hud != null) hud.SetActive(false);
                        current = new WaitForSeconds(1.5f); state = 2; return true;
                    case 2:
                        state = -1;
                        // The route index is clamped into the valid range. When routeIds is null
                        // it falls back to index 0.
                        routeIndex = Mathf.Clamp(t.clipRoute, 0, (locals.rm.routeIds?.Length ?? 1) - 1);
                        current = t.SelectWait(locals.rm, routeIndex, 60f); state = 3; return true;
                    case 3:
                        state = -1;
                        locals.rider = locals.rm.rider; locals.path = locals.rm.CurrentPath;
                        if (locals.rider == null || locals.path == null) { Debug.LogError("[klip] brak ridera/trasy"); Application.Quit(1); return false; }
                        // The rider controller is disabled so only arb moves the rider along the
                        // path during the clip.
                        locals.path.Build(); locals.rider.enabled = false;
                        var bs = locals.rider.GetComponent<BikeSync>();
                        locals.len = locals.path.TotalLength;
                        // Najtrudniejszy fragment: okno o największym przewyższeniu (próbka co 20 m).
                        int nS = Mathf.Max(2, Mathf.FloorToInt(locals.len / 20f)); float[] hS = new float[nS];
                        for (int p = 0; p < nS; p++) hS[p] = locals.path.SamplePos(p * 20f).y;
                        // The window is 50 samples at 20 m each, so the climb is measured over
                        // 1000 m.
                        int okno = Mathf.RoundToInt(50f / 1f);
                        float najTrudna = float.NegativeInfinity; int najIdx = 0;
                        // Slide a window of okno samples over the height table and keep the start
                        // with the largest rise. The rise is end minus start, so descents score
                        // negative. If nS is at most okno the loop never runs and najIdx stays 0.
                        for (int p = 0; p + okno < nS; p++) { float dh = hS[p + okno] - hS[p]; if (dh > najTrudna) { najTrudna = dh; najIdx = p; } }
                        // The clip starts 120 m before the climb, clamped to the route start. For
                        // example, najIdx 100 gives 2000 − 120 = 1880 m.
                        startDist = Mathf.Max(0f, najIdx * 20f - 120f);
                        // The clip ends 120 m after the climb window, capped at the route length.
                        // For example, najIdx 100 gives (100 + 50) · 20 + 120 = 3120 m.
                        float km2 = Mathf.Min(locals.len, (najIdx + okno) * 20f + 120f);
                        // 0.375 m per frame at 24 fps is 9 m/s, the same value given to
                        // overrideSpeed.
                        step = 0.375f;
                        // Each frame advances the rider by step metres. From 1880 to 3120 m that
                        // is 1240 / 0.375 ≈ 3307 frames, about 138 s at 24 fps.
                        frameCount = Mathf.CeilToInt((km2 - startDist) / step);
                        folder = System.IO.Path.Combine(Application.persistentDataPath, "clip");
                        System.IO.Directory.CreateDirectory(folder);
                        Debug.Log($"[klip] trasa #{routeIndex} {locals.len / 1000f:F2} km · podjazd km {startDist / 1000f:F2}–{km2 / 1000f:F2} " +
                                  $"(+{najTrudna:F0} m) · {frameCount} klatek @ {ClipFps:F0} fps = {frameCount / ClipFps:F0} s · {folder}");
                        if (bs != null) bs.overrideSpeed = 9f;
                        arb(startDist, ref locals);
                        current = new WaitForSeconds(2.5f); state = 4; return true;
                    case 4:
                        state = -1;
                        // A fixed capture frame rate makes Time advance exactly 1/24 s per frame,
                        // whatever the real render or disk time.
                        Time.captureFramerate = Mathf.RoundToInt(ClipFps);
                        frame = 0;
                        // NextFrame places the rider, then yields WaitForEndOfFrame, so case 5
                        // captures a fully rendered image.
                        return NextFrame();
                    case 5:
                        state = -1;
                        var sv = ScreenCapture.CaptureScreenshotAsTexture();
                        // File names are zero-padded to five digits, so they sort in frame order
                        // up to 99999 frames.
                        System.IO.File.WriteAllBytes(System.IO.Path.Combine(folder, $"f_{frame:D5}.png"), sv.EncodeToPNG());
                        // The captured texture is destroyed each frame, otherwise every frame
                        // would leak a full-screen texture.
                        Destroy(sv);
                        if (frame % 240 == 0) Debug.Log($"[klip] klatka {frame}/{frameCount}");
                        frame++;
                        return NextFrame();
                    case 6:
                        state = -1;
                        Application.Quit(0); return false;
                }
            }

            bool NextFrame()
            {
                if (frame < frameCount)
                {
                    arb(startDist + frame * step, ref locals);
                    current = new WaitForEndOfFrame(); state = 5; return true;
                }
                // The capture frame rate is reset before quitting so normal timing resumes during
                // the final wait.
                Time.captureFramerate = 0;
                Debug.Log("[klip] gotowe: " + frameCount + " klatek w " + folder);
                current = new WaitForSeconds(1f); state = 6; return true;
            }

            System.Object System.Collections.Generic.IEnumerator<System.Object>.Current { [System.Diagnostics.DebuggerHidden] get { return current; } }
            [System.Diagnostics.DebuggerHidden]
            void System.Collections.IEnumerator.Reset() { throw new System.NotSupportedException(); }
            object System.Collections.IEnumerator.Current { [System.Diagnostics.DebuggerHidden] get { return current; } }
        }

        sealed partial class ack : System.Collections.Generic.IEnumerator<System.Object>
        {
            System.Int32 state;
            System.Object current;
            public SmokeRunner dko;
            SmokeRunner.abu locals;
            System.String[] args;
            System.Boolean flagA, flagB;
            System.Collections.Generic.List<(System.Single dd, System.Single dv, System.Boolean k)> rivals;
            System.Boolean flagC, flagD, flagE, flagF, flagG, flagH, flagI, flagJ, flagK;
            System.Single valueA, valueB, valueC, valueD, valueE, valueF, valueG, valueH, valueI;
            System.Nullable<Color> colorOverride;
            System.Single valueJ, valueK, valueL;
            System.Collections.Generic.Dictionary<TerrainData, TreeInstance[]> savedTrees;
            System.Single valueM;
            System.Boolean flagL;
            System.Single valueN, valueO;
            RouteManager routeManager;
            MainMenuController menu;
            System.Int32 countA, countB;
            System.Collections.Generic.List<System.Single> listA, listB;
            System.Int32 countC;
            System.String folder;
            RoadPath path;
            RiderController rider;
            Unity.Profiling.ProfilerRecorder recorderA, recorderB, recorderC, recorderD, recorderE, recorderF;
            FrameTiming[] frameTimings;
            System.Collections.Generic.List<float>.Enumerator listEnumerator;
            float valueP, valueQ, valueR;
            double sumA, sumB, sumC, sumD, sumE, sumF;
            System.Int32 countD;
            double sumG, sumH, sumI, sumJ;
            System.Int32 countE, countF, countG;
            System.Single valueS, valueT, valueU;
            System.Int32 countH, countI;
            System.Text.StringBuilder report;

            [System.Diagnostics.DebuggerHidden]
            public ack(int a) { state = a; }
            [System.Diagnostics.DebuggerHidden]
            void System.IDisposable.Dispose()
            {
                // Cleanup runs only when the enumerator is disposed in state −3 or in states 5 to
                // 10.
                int a = state; if (a == -3 || (a >= 5 && a <= 10)) { dnm(); }
            }
        }
    }
}
