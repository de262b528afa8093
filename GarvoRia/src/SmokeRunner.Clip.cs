/*
 * Records a fly-through clip of the steepest climb on a chosen route, frame by frame, then quits.
 * ClipRoutine returns a hand-written iterator whose MoveNext walks a numbered state machine: set
 * up the window and UI, select the route, pick the climb window, then place the rider and save one
 * PNG per frame into the clip folder. The fields and ClipLocals carry values between steps, and
 * PlaceRider moves the rider along the path. The process quits with code 1 if setup fails and 0
 * once all frames are written.
 */
using UnityEngine;

namespace GarvoRia
{

    public partial class SmokeRunner : MonoBehaviour
    {

        /// <summary>
        /// A count of zero or less returns "0 kl." with no division. Otherwise each timing total is
        /// divided by skN[i] and shown with one decimal. For example, skN 4 and skCpu 50 give 12.5
        /// ms.
        /// </summary>
        static string SkArg(int i, ref int[] skN, ref double[] skCpu, ref double[] skMain, ref double[] skWait, ref double[] skRend, ref double[] skGpu)
        {
            if (skN[i] <= 0) return "0 kl.";
            return $"{skN[i]} kl. po {skCpu[i] / skN[i]:F1} ms (główny {skMain[i] / skN[i]:F1}, czekanie na obraz {skWait[i] / skN[i]:F1}, rysowanie {skRend[i] / skN[i]:F1}, karta {skGpu[i] / skN[i]:F1})";
        }

        class ReelRival { public int id; public string name, suit; public float dd, dv, wkg; public bool run, kobieta;
            /// <summary>Wygląd rywala: "-" = świadomie puste → "".</summary>
            public System.Collections.Generic.Dictionary<string, string> wyg;
            /// <summary>
            /// Returns def when the map is null, the key is missing or the stored value is empty.
            /// Only "-" yields an empty result.
            /// </summary>
            public string W(string k, string def) { string v; return wyg != null && wyg.TryGetValue(k, out v) && v != "" ? (v == "-" ? "" : v) : def; } }

        struct ClipLocals { public RouteManager rm; public RiderController rider; public RoadPath path; public float len; }

        /// <summary>
        /// Samples the path at distance d, lifts the rider rideHeight above that point and applies
        /// the path rotation.
        /// </summary>
        static void PlaceRider(float d, ref ClipLocals l)
        {
            l.path.Sample(d, out Vector3 pos, out Quaternion rot);
            l.rider.transform.position = pos + Vector3.up * l.rider.rideHeight;
            l.rider.transform.rotation = rot;
        }

        /// <summary>
        /// Returns a new iterator at state 0. owner must be set because step 2 reads
        /// owner.clipRoute.
        /// </summary>
        System.Collections.IEnumerator ClipRoutine() { return new ClipIterator(0) { owner = this }; }

        sealed class ClipIterator : System.Collections.Generic.IEnumerator<System.Object>
        {
            const float ClipFps = 24f;

            /// <summary>
            /// The next step to run. Every case sets it to -1 first, so a step that returns false
            /// leaves the iterator finished through the default branch.
            /// </summary>
            System.Int32 state;
            System.Object current;
            public SmokeRunner owner;
            SmokeRunner.ClipLocals locals;
            System.Int32 routeIndex;
            System.Single startDist, step;
            System.Int32 frameCount;
            System.String folder;
            System.Int32 frame;
            [System.Diagnostics.DebuggerHidden]
            public ClipIterator(int a) { state = a; }
            [System.Diagnostics.DebuggerHidden]
            void System.IDisposable.Dispose() { }

            bool System.Collections.IEnumerator.MoveNext()
            {
                switch (state)
                {
                    default: return false;
                    case 0:
                        state = -1;
                        Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
                        current = new WaitForSeconds(3f); state = 1; return true;
                    case 1:
                        state = -1;
                        locals.rm = FindFirstObjectByType<RouteManager>();
                        if (locals.rm == null) { Debug.LogError("[klip] brak RouteManagera"); Application.Quit(1); return false; }
                        var menuC = FindFirstObjectByType<MainMenuController>(FindObjectsInactive.Include);
                        if (menuC != null) menuC.UiFreeRide();
                        var hud = GameObject.Find("HudCanvas"); if (hud != null) hud.SetActive(false);
                        current = new WaitForSeconds(1.5f); state = 2; return true;
                    case 2:
                        state = -1;
                        // With a null routeIds the upper bound is 0. With 3 routes and clipRoute
                        // 7, the route index becomes 2.
                        routeIndex = Mathf.Clamp(owner.clipRoute, 0, (locals.rm.routeIds?.Length ?? 1) - 1);
                        current = owner.SelectWait(locals.rm, routeIndex, 60f); state = 3; return true;
                    case 3:
                        state = -1;
                        locals.rider = locals.rm.rider; locals.path = locals.rm.CurrentPath;
                        if (locals.rider == null || locals.path == null) { Debug.LogError("[klip] brak ridera/trasy"); Application.Quit(1); return false; }
                        // The rider controller is disabled so only PlaceRider moves the rider along the
                        // path during the clip.
                        locals.path.Build(); locals.rider.enabled = false;
                        var bs = locals.rider.GetComponent<BikeSync>();
                        locals.len = locals.path.TotalLength;
                        // Najtrudniejszy fragment: okno o największym przewyższeniu (próbka co 20 m).
                        int nS = Mathf.Max(2, Mathf.FloorToInt(locals.len / 20f)); float[] hS = new float[nS];
                        for (int p = 0; p < nS; p++) hS[p] = locals.path.SamplePos(p * 20f).y;
                        // 50 samples of 20 m, so the window spans 1000 m. If the path has 50
                        // samples or fewer, no window is checked and the climb starts at index 0.
                        int okno = Mathf.RoundToInt(50f / 1f);
                        float najTrudna = float.NegativeInfinity; int najIdx = 0;
                        for (int p = 0; p + okno < nS; p++) { float dh = hS[p + okno] - hS[p]; if (dh > najTrudna) { najTrudna = dh; najIdx = p; } }
                        // The clip starts 120 m before the window and ends 120 m after it, capped
                        // at the path length. For example, with a 10000 m path and najIdx 100, it
                        // runs from 1880 m to 3120 m.
                        startDist = Mathf.Max(0f, najIdx * 20f - 120f);
                        float km2 = Mathf.Min(locals.len, (najIdx + okno) * 20f + 120f);
                        // 0.375 m per frame at 24 fps gives 9 m/s, which matches the speed
                        // override below. The 1240 m example therefore needs 3307 frames, about
                        // 138 s.
                        step = 0.375f;
                        frameCount = Mathf.CeilToInt((km2 - startDist) / step);
                        folder = System.IO.Path.Combine(Application.persistentDataPath, "clip");
                        System.IO.Directory.CreateDirectory(folder);
                        Debug.Log($"[klip] trasa #{routeIndex} {locals.len / 1000f:F2} km · podjazd km {startDist / 1000f:F2}–{km2 / 1000f:F2} " +
                                  $"(+{najTrudna:F0} m) · {frameCount} klatek @ {ClipFps:F0} fps = {frameCount / ClipFps:F0} s · {folder}");
                        if (bs != null) bs.overrideSpeed = 9f;
                        PlaceRider(startDist, ref locals);
                        current = new WaitForSeconds(2.5f); state = 4; return true;
                    case 4:
                        state = -1;
                        // A fixed capture rate advances game time exactly 1/24 s per frame,
                        // however long each PNG takes to write.
                        Time.captureFramerate = Mathf.RoundToInt(ClipFps);
                        frame = 0;
                        return NextFrame();
                    case 5:
                        state = -1;
                        // This runs after WaitForEndOfFrame, so the finished frame is captured.
                        // The texture is destroyed each frame so textures do not pile up over
                        // thousands of frames.
                        var sv = ScreenCapture.CaptureScreenshotAsTexture();
                        System.IO.File.WriteAllBytes(System.IO.Path.Combine(folder, $"f_{frame:D5}.png"), sv.EncodeToPNG());
                        Destroy(sv);
                        // Logs progress every 240 frames, which is ten seconds of clip.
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
                // Places the rider for the current frame before waiting for the end of that frame,
                // so the capture in state 5 shows that position.
                if (frame < frameCount)
                {
                    PlaceRider(startDist + frame * step, ref locals);
                    current = new WaitForEndOfFrame(); state = 5; return true;
                }
                // Restores normal timing before the final wait and the quit in state 6.
                Time.captureFramerate = 0;
                Debug.Log("[klip] gotowe: " + frameCount + " klatek w " + folder);
                current = new WaitForSeconds(1f); state = 6; return true;
            }

            System.Object System.Collections.Generic.IEnumerator<System.Object>.Current { [System.Diagnostics.DebuggerHidden] get { return current; } }
            [System.Diagnostics.DebuggerHidden]
            void System.Collections.IEnumerator.Reset() { throw new System.NotSupportedException(); }
            object System.Collections.IEnumerator.Current { [System.Diagnostics.DebuggerHidden] get { return current; } }
        }
    }
}
