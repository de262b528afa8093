/*
 * Measures frame times per ride menu page and logs a summary for each window of continuous frames:
 * 10 s normally, 5 s when the command line flag is present. Klatka is meant to be called every
 * frame with the current page code. A page change, a skipped frame or the first call starts a new
 * window. With the flag, canvas render hooks and FazyKlatki add per-frame timing detail. The
 * public Ms* and IlePaczki accumulators are zeroed with each window and averaged per frame in the
 * detailed report.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    // pomiar klatek w menu jazdy; szczegóły po fladze -garvoria-klatkimenu
    public static class PomiarKlatekMenu
    {
        public const string Flaga = "-garvoria-klatkimenu";
        public static double MsPochyl, MsMenu, MsPaczki;
        public static int IlePaczki;
        static double msUi; static int ileUi; static bool uiPodpiete;
        static int klatek, ponad25, ponad50;
        static float suma, maks;
        static int flaga = -1;
        static readonly System.Diagnostics.Stopwatch zegar = System.Diagnostics.Stopwatch.StartNew();
        static double uiOd = -1d;
        static int kod = int.MinValue;
        static string opis = "";
        static float start = -1f;
        static int ostKlatka = -10;

        public static bool Szczegoly
        {
            get
            {
                // The flag value is cached: -1 means not read yet, 1 means present, 0 means
                // absent, so the command line is scanned only once.
                if (flaga < 0) flaga = Array.IndexOf(Environment.GetCommandLineArgs(), Flaga) >= 0 ? 1 : 0;
                return flaga == 1;
            }
        }
        /// <summary>
        /// Stopwatch milliseconds, independent of Unity's time scale, are used to time UI canvas
        /// work.
        /// </summary>
        public static double Teraz => zegar.Elapsed.TotalMilliseconds;

        public static void Klatka(int kodStrony, Func<string> nazwa)
        {
            int nr = Time.frameCount;
            // A second call in the same frame is ignored, so several callers per frame count that
            // frame once.
            if (nr == ostKlatka) return;
            // A frame is continuous only if the previous call came exactly one frame earlier;
            // after a gap, the delta would include unmeasured time.
            bool ciagla = nr == ostKlatka + 1;
            ostKlatka = nr;
            float teraz = Time.unscaledTime;
            if (kodStrony != kod || start < 0f || !ciagla)
            {
                // The old window is logged only if it ended continuously, had at least 30 frames
                // and belonged to a real page; for example, switching pages after 45 frames logs
                // those 45. After a gap, the old window is discarded.
                if (ciagla && klatek >= 30 && kod != int.MinValue) Wypisz(teraz);
                kod = kodStrony;
                opis = nazwa != null ? nazwa() : "";
                Zeruj(teraz);
                // The frame that opens a window is not counted, since its delta belongs to the
                // previous state.
                return;
            }
            // For example, a delta of 0.04 s gives 40 ms, which counts toward ponad25 but not
            // ponad50.
            float ms = Time.unscaledDeltaTime * 1000f;
            klatek++; suma += ms;
            if (ms > maks) maks = ms;
            if (ms > 25f) ponad25++;
            if (ms > 50f) ponad50++;
            if (teraz - start < (Szczegoly ? 5f : 10f)) return;
            Wypisz(teraz);
            Zeruj(teraz);
        }

        public static void Przebudowa(string co, double ms)
        {
            if (!Szczegoly) return;
            Debug.Log("[klatki] przebudowa " + co + ": " + ms.ToString("F1") + " ms");
        }

        static void Zeruj(float teraz)
        {
            start = teraz;
            klatek = 0; ponad25 = 0; ponad50 = 0; suma = 0f; maks = 0f;
            MsPochyl = 0d; MsMenu = 0d; MsPaczki = 0d; IlePaczki = 0;
            msUi = 0d; ileUi = 0;
            if (!Szczegoly) return;
            // The canvas hooks are installed once for the life of the application.
            // preWillRenderCanvases stamps a start time, and willRenderCanvases adds the elapsed
            // time. Setting uiOd to -1 ignores an end that has no matching start.
            if (!uiPodpiete)
            {
                uiPodpiete = true;
                var rejestr = CanvasUpdateRegistry.instance;
                Canvas.preWillRenderCanvases += () => { uiOd = Teraz; };
                Canvas.willRenderCanvases += () =>
                {
                    if (uiOd < 0d) return;
                    msUi += Teraz - uiOd; ileUi++; uiOd = -1d;
                };
                FazyKlatki.Wlacz();
                // CanvasUpdateRegistry.instance is read here only to report in the log whether it
                // exists.
                Debug.Log("[klatki] pomiar szczegółowy menu włączony (-garvoria-klatkimenu), rejestr interfejsu " + (rejestr != null ? "jest" : "brak"));
            }
            FazyKlatki.Zeruj();
        }

        static void Wypisz(float teraz)
        {
            // Clamping to at least 1 ms prevents division by zero. For example, 600 frames over 10
            // s gives 60.0 frames per second.
            float czas = Mathf.Max(0.001f, teraz - start);
            // The log shows VSync if it is on; otherwise it shows the target frame rate setting.
            string limit = QualitySettings.vSyncCount > 0 ? ", VSync" : ", limit " + Application.targetFrameRate.ToString();
            float srednio = klatek > 0 ? suma / klatek : 0f;
            var sb = new StringBuilder(256);
            sb.Append("[klatki] menu jazdy ").Append(opis)
              .Append(" (").Append(Screen.width).Append('×').Append(Screen.height).Append(limit).Append("): ")
              .Append((klatek / czas).ToString("F1")).Append(" kl./s, średnio ").Append(srednio.ToString("F1"))
              .Append(" ms, najdłuższa ").Append(maks.ToString("F0"))
              .Append(" ms, ponad 25 ms: ").Append(ponad25).Append(", ponad 50 ms: ").Append(ponad50)
              .Append(", klatek ").Append(klatek);
            // Detailed figures are per-frame averages of the window's accumulators; with zero
            // frames the section is skipped to avoid dividing by zero.
            if (Szczegoly && klatek > 0)
            {
                sb.Append(" | na klatkę: interfejs Unity ").Append((msUi / klatek).ToString("F2"))
                  .Append(" ms, pochylenie ").Append((MsPochyl / klatek).ToString("F2"))
                  .Append(" ms, menu jazdy ").Append((MsMenu / klatek).ToString("F2"))
                  .Append(" ms, stany paczek ").Append((MsPaczki / klatek).ToString("F2"))
                  .Append(" ms (").Append(IlePaczki).Append(" spr.)")
                  .Append(" | fazy: ").Append(FazyKlatki.Opis());
            }
            Debug.Log(sb.ToString());
        }
    }
}
