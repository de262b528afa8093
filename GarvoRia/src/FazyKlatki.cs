/*
 * Measures how long each stage of Unity's player loop takes in every frame. The first Wlacz
 * patches eleven timestamp markers into the player loop and hooks the camera begin/end events.
 * Each marker calls Znak, which stores the Stopwatch time in znak and jest. When marker 0 fires at
 * the start of the next frame, Znak closes the previous frame: if every marker was seen, it adds
 * the ten phase durations, the gap after marker 10 and the per-camera times to the normal or long
 * bucket, then clears the per-frame state. Opis turns the sums into averages, Zeruj clears them,
 * and Wylacz only pauses collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace GarvoRia
{
    /// <summary>
    /// Pomiar czasu faz pętli gracza. Znaczniki czasu są wstawiane na początku każdej fazy,
    /// przed i po FinishFrameRendering oraz na końcu klatki. Klatki dłuższe niż ProgMs są
    /// liczone osobno. Czas rysowania każdej kamery jest zbierany z RenderPipelineManager.
    /// </summary>
    public static partial class FazyKlatki
    {
        /// <summary>
        /// Próg (ms), powyżej którego klatka liczy się jako długa.
        /// </summary>
        public static float ProgMs = 18f;

        /// <summary>
        /// Marker count: indices 0–7 open the eight top-level phases, 8 and 9 sit before and after
        /// FinishFrameRendering, and 10 ends the frame.
        /// </summary>
        private const int Znakow = 11;
        /// <summary>
        /// Set on the first Wlacz, so the loop is patched and the events are subscribed only once,
        /// even if Wstaw throws.
        /// </summary>
        private static bool wstawione;
        /// <summary>
        /// Read by Znak and by the camera end handler; the markers stay in the loop while it is
        /// false.
        /// </summary>
        private static bool liczy;

        /// <summary>
        /// Start time and name of the camera being drawn; kamNazwa goes back to null after each
        /// end, so an end without a matching begin adds nothing.
        /// </summary>
        private static double kamOd;
        private static string kamNazwa;

        private static void Wstaw()
        {
            PlayerLoopSystem g = PlayerLoop.GetCurrentPlayerLoop();
            // The position in this array becomes the marker index, so PostLateUpdate must stay at
            // index 7 for the branch below.
            Type[] fazy = { typeof(TimeUpdate), typeof(Initialization), typeof(EarlyUpdate),
                typeof(FixedUpdate), typeof(PreUpdate), typeof(Update),
                typeof(PreLateUpdate), typeof(PostLateUpdate) };
            PlayerLoopSystem[] lista = g.subSystemList;
            int z = 0;
            for (int i = 0; i < lista.Length; i++)
            {
                // Systems not in the list are left untouched and are not counted in z.
                int j = Array.IndexOf(fazy, lista[i].type);
                if (j < 0)
                {
                    continue;
                }
                z++;
                // A phase with no sub-systems gets an empty list so it can still take its start
                // marker.
                List<PlayerLoopSystem> pod = new List<PlayerLoopSystem>(lista[i].subSystemList
                                                                        ?? new PlayerLoopSystem[0]);
                if (j == 7)
                {
                    int fr = pod.FindIndex(x => x.type == typeof(PostLateUpdate.FinishFrameRendering));
                    if (fr >= 0)
                    {
                        // Inserting after the step first keeps fr pointing at
                        // FinishFrameRendering, so marker 8 then lands right before it.
                        pod.Insert(fr + 1, Znacznik(9)); // po rysowaniu klatki
                        pod.Insert(fr, Znacznik(8));     // przed rysowaniem kamer
                    }
                    else
                    {
                        // brak kroku: oba znaczniki na końcu fazy
                        pod.Add(Znacznik(8));
                        pod.Add(Znacznik(9));
                        Debug.LogWarning("[fazy] w pętli gracza nie ma kroku FinishFrameRendering: " +
                                         "rysowanie liczone razem z fazą przed rysowaniem");
                    }
                    // Appended last so it runs after every other PostLateUpdate step; the time
                    // from here to the next marker 0 is the gap between frames.
                    pod.Add(Znacznik(10));           // koniec klatki
                }
                // Inserted after the PostLateUpdate edits, so it does not shift the index found by
                // FindIndex.
                pod.Insert(0, Znacznik(j));          // początek fazy
                lista[i].subSystemList = pod.ToArray();
            }
            g.subSystemList = lista;
            PlayerLoop.SetPlayerLoop(g);
            Debug.Log("[fazy] znaczniki czasu w pętli gracza: faz " + z + " z 8");
        }
        private static PlayerLoopSystem Znacznik(int i)
        {
            return new PlayerLoopSystem { type = typeof(ZnacznikFazy),
                                          updateDelegate = () => Znak(i) };
        }

        private static void Znak(int i)
        {
            if (!liczy)
            {
                return;
            }
            // All markers and camera times use this one Stopwatch, started in Wlacz.
            double t = Teraz;
            // The previous frame is closed only if its own marker 0 was recorded, so the first
            // frame after Wlacz or Zeruj is only opened.
            if (i == 0 && jest[0])
            {
                double calaKl = t - znak[0];
                bool dlugaKl = calaKl > ProgMs;
                // A frame with no fixed step never reaches marker 3; copying marker 4's time gives
                // physics zero length instead of dropping the frame.
                if (!jest[3] && jest[4])
                {
                    znak[3] = znak[4];
                    jest[3] = true;
                }
                bool zlozona = true;
                for (int j = 1; j < Znakow; j++)
                {
                    if (!jest[j])
                    {
                        zlozona = false;
                    }
                }
                // Frames of zero, negative or 2000 ms or more are skipped, but their state is
                // still cleared below. Example: marker 0 at 1000.0 and again at 1020.0 gives 20
                // ms, above the default ProgMs of 18, so bucket 1 gets it.
                if (zlozona && calaKl > 0 && calaKl < 2000)
                {
                    ile[dlugaKl ? 1 : 0]++;
                    sumaCala[dlugaKl ? 1 : 0] += calaKl;
                    sumaPoza[dlugaKl ? 1 : 0] += t - znak[10];
                    // Phase j runs from marker j to marker j+1; the longest phase is tracked
                    // across both buckets.
                    for (int j = 0; j < 10; j++)
                    {
                        double faza = znak[j + 1] - znak[j];
                        sumaFaz[dlugaKl ? 1 : 0, j] += faza;
                        if (faza > najdluzszaFaza)
                        {
                            najdluzszaFaza = faza;
                            najdluzszaNazwa = Nazwy[j];
                        }
                    }
                    foreach (KeyValuePair<string, double> k in kamKlatki)
                    {
                        double d;
                        sumaKam[dlugaKl ? 1 : 0].TryGetValue(k.Key, out d);
                        sumaKam[dlugaKl ? 1 : 0][k.Key] = d + k.Value;
                    }
                }
                // Cleared whether the frame counted or not; marker 0 is not cleared because it is
                // overwritten just below.
                kamKlatki.Clear();
                for (int j = 1; j < Znakow; j++)
                {
                    jest[j] = false;
                }
            }
            // Marker 3 fires once per fixed step; the first step of the frame opens the physics phase.
            if (i == 3 && jest[3])
            {
                return;
            }
            znak[i] = t;
            jest[i] = true;
        }

        /// <summary>
        /// Phases and the gap averaging under 0.3 ms are left out. Camera sums are divided by the
        /// number of frames, so a camera drawn twice per frame shows its combined time.
        /// </summary>
        public static string Opis()
        {
            string[] nazwy = Nazwy;
            StringBuilder b = new StringBuilder();
            for (int d = 0; d < 2; d++)
            {
                if (d > 0)
                {
                    b.Append(" || ");
                }
                b.Append(d == 0 ? "zwykłe " : "DŁUGIE ").Append(ile[d]).Append(" kl.");
                if (ile[d] > 0)
                {
                    b.Append(string.Format(" po {0:F1} ms: ", sumaCala[d] / ile[d]));
                    bool czesc = false;
                    for (int j = 0; j < 10; j++)
                    {
                        double s = sumaFaz[d, j] / ile[d];
                        if (s >= 0.3)
                        {
                            b.Append(czesc ? ", " : "").Append(nazwy[j]).Append(string.Format(" {0:F1}", s));
                            czesc = true;
                        }
                    }
                    double m = sumaPoza[d] / ile[d];
                    if (m >= 0.3)
                    {
                        b.Append(string.Format(", między klatkami {0:F1}", m));
                    }
                    if (sumaKam[d].Count > 0)
                    {
                        b.Append(" | kamery: ");
                        bool czescKam = false;
                        foreach (KeyValuePair<string, double> k in sumaKam[d])
                        {
                            b.Append(czescKam ? ", " : "").Append(k.Key)
                             .Append(string.Format(" {0:F1}", k.Value / ile[d]));
                            czescKam = true;
                        }
                    }
                }
            }
            b.Append(string.Format(" || najdłuższa pojedyncza faza: {0} {1:F1} ms",
                                   najdluzszaNazwa, najdluzszaFaza));
            return b.ToString();
        }

        /// <summary>
        /// Marker 0 is cleared too, so the next marker 0 only opens a frame; the Stopwatch and the
        /// patched loop stay as they are.
        /// </summary>
        public static void Zeruj()
        {
            for (int d = 0; d < 2; d++)
            {
                ile[d] = 0;
                sumaCala[d] = 0;
                sumaPoza[d] = 0;
                for (int j = 0; j < 10; j++)
                {
                    sumaFaz[d, j] = 0;
                }
                sumaKam[d].Clear();
            }
            for (int j = 0; j < Znakow; j++)
            {
                jest[j] = false;
            }
            kamKlatki.Clear();
            najdluzszaFaza = 0;
            najdluzszaNazwa = "";
        }

        /// <summary>
        /// Indexed like sumaFaz: entry j covers markers j to j+1.
        /// </summary>
        private static readonly string[] Nazwy = {
            "czekanie na poprzedni obraz i limit klatek", "start klatki", "wczesne (wejście, doczytywanie)",
            "fizyka", "przed skryptami", "skrypty Update", "animacje i LateUpdate",
            "przed rysowaniem (siatki, skóry, napisy)", "rysowanie kamer",
            "po rysowaniu (obraz na ekran)" };
        private static readonly Stopwatch zegar = new Stopwatch();
        private static double Teraz { get { return zegar.Elapsed.TotalMilliseconds; } }
        private static readonly double[] znak = new double[Znakow];
        private static readonly bool[] jest = new bool[Znakow];
        /// <summary>
        /// Camera time of the current frame, moved into sumaKam when the frame closes.
        /// </summary>
        private static readonly Dictionary<string, double> kamKlatki = new Dictionary<string, double>();
        /// <summary>
        /// Index 0 holds normal frames and index 1 frames longer than ProgMs, for this array and
        /// every sum below.
        /// </summary>
        private static readonly int[] ile = new int[2];
        private static readonly double[] sumaCala = new double[2];
        private static readonly double[] sumaPoza = new double[2];
        private static readonly double[,] sumaFaz = new double[2, 10];
        private static readonly Dictionary<string, double>[] sumaKam =
            { new Dictionary<string, double>(), new Dictionary<string, double>() };
        private static double najdluzszaFaza = 0;
        private static string najdluzszaNazwa = "";

        /// <summary>
        /// Włącza pomiar. Przy pierwszym wywołaniu uruchamia zegar i wstawia znaczniki.
        /// Wylacz() wyłącza zbieranie, zostawiając zegar i pętlę.
        /// </summary>
        public static void Wlacz()
        {
            if (!wstawione)
            {
                wstawione = true;
                zegar.Start();
                try
                {
                    // A failure is only logged; the camera handlers below are attached either way.
                    Wstaw();
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[fazy] nie udało się wstawić znaczników w pętlę gracza: " + e.Message);
                }
                // The begin handler runs even while collection is off; only the end handler checks
                // liczy.
                RenderPipelineManager.beginCameraRendering += (ctx, cam) =>
                {
                    kamOd = Teraz;
                    kamNazwa = cam != null ? cam.name : "?";
                };
                RenderPipelineManager.endCameraRendering += (ctx, cam) =>
                {
                    if (!liczy || kamNazwa == null)
                    {
                        return;
                    }
                    double czas = Teraz - kamOd;
                    double poprz;
                    kamKlatki.TryGetValue(kamNazwa, out poprz);
                    // Several draws of the same camera name in one frame add up.
                    kamKlatki[kamNazwa] = poprz + czas;
                    kamNazwa = null;
                };
            }
            liczy = true;
        }

        public static void Wylacz()
        {
            // Znak and the end handler then return early; the markers and handlers stay installed,
            // and a later Wlacz resumes collection.
            liczy = false;
        }
    }
}
