/*
 * Logs memory use at a fixed interval while the game runs with a command-line flag. A load hook
 * creates one persistent object only when the flag is present and reads an optional period from
 * the next argument. Update checks the time and calls Wypisz, which sums estimated and
 * engine-reported RenderTexture sizes, estimates UI textures chosen by name prefix, counts scene
 * objects, and writes one summary line. It writes a second line listing the large RenderTextures
 * only when that list differs from the previous one.
 */
using System;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.UI;

namespace GarvoRia
{
    // Próba zużycia pamięci. Uruchamiana flagą wiersza poleceń,
    // tylko obserwuje i loguje. Bez flagi obiekt nie powstaje.
    // -garvoria-pamiec [okres w sekundach], domyslnie 2.
    public class PamiecProba : MonoBehaviour
    {
        public const string Flaga = "-garvoria-pamiec";

        float okres = 2f;
        float nast;
        string rtPoprzednio = "";
        readonly StringBuilder sb = new StringBuilder(512);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Start0()
        {
            var args = Environment.GetCommandLineArgs();
            int ind = Array.IndexOf(args, Flaga);
            if (ind < 0) return;
            var go = new GameObject("PamiecProba");
            DontDestroyOnLoad(go);
            var p = go.AddComponent<PamiecProba>();
            // The period must parse with invariant culture and be at least 0.2; "0.5" sets 0.5,
            // while "0.1" or "abc" keeps the default of 2.
            if (ind + 1 < args.Length && float.TryParse(args[ind + 1],
                NumberStyles.Float, CultureInfo.InvariantCulture, out float v) && v >= 0.2f)
                p.okres = v;
        }

        static float Mb(long b) { return b / (1024f * 1024f); }

        /// Rozmiar RenderTexture w bajtach, wyliczony z wymiarów, głębi, mipmap i MSAA.
        static long BajtyRt(RenderTexture rt)
        {
            // Estimate: 4 bytes per colour pixel, one third more with mipmaps, 2 or 4 bytes of
            // depth, times MSAA samples; 1920x1080 with 24-bit depth gives 16,588,800 bytes, about
            // 15.8 MB.
            long px = (long)rt.width * rt.height * Mathf.Max(1, rt.volumeDepth);
            double kolor = px * 4.0 * (rt.useMipMap ? 4.0 / 3.0 : 1.0);
            int depth = rt.depth;
            double glebia = depth <= 0 ? 0 : px * (depth <= 16 ? 2.0 : 4.0);
            return (long)((kolor + glebia) * Mathf.Max(1, rt.antiAliasing));
        }

        /// Tekstury interfejsu tworzone w kodzie, rozpoznawane po przedrostku nazwy.
        static bool TeksturaInterfejsu(string n)
        {
            return n.StartsWith("menu2_", StringComparison.Ordinal)
                || n.StartsWith("mn_", StringComparison.Ordinal)
                || n.StartsWith("hud2", StringComparison.Ordinal)
                || n.StartsWith("flaga_", StringComparison.Ordinal)
                || n.StartsWith("raport2", StringComparison.Ordinal)
                || n.StartsWith("pauza_", StringComparison.Ordinal);
        }

        void Update()
        {
            // nast starts at 0, so the first report is written on the first frame.
            if (Time.unscaledTime < nast) return;
            nast = Time.unscaledTime + okres;
            // Exceptions are logged as warnings so they do not escape Update and later reports
            // still run.
            try { Wypisz(); } catch (Exception e) { Debug.LogWarning("[pamiec] " + e.Message); }
        }

        void Wypisz()
        {
            var pl = CultureInfo.InvariantCulture;
            long sumaRt = 0, sumaProfiler = 0;
            int ileRt = 0;
            // The shared builder is cleared and reused for each report.
            sb.Length = 0;
            foreach (var rt in Resources.FindObjectsOfTypeAll<RenderTexture>())
            {
                if (rt == null || !rt.IsCreated()) continue;
                ileRt++;
                long b = BajtyRt(rt);
                sumaRt += b;
                // The engine's own size is summed next to the estimate so the two can be compared
                // in the log.
                sumaProfiler += Profiler.GetRuntimeMemorySizeLong(rt);
                if (b >= 1024L * 1024L)
                    sb.Append(' ').Append(string.IsNullOrEmpty(rt.name) ? "bez nazwy" : rt.name)
                      .Append(' ').Append(rt.width).Append('x').Append(rt.height)
                      .Append(rt.depth > 0 ? "+g" + rt.depth : "")
                      .Append(rt.useMipMap ? "+mip" : "")
                      .Append(rt.antiAliasing > 1 ? "+aa" + rt.antiAliasing : "")
                      .Append('=').Append(Mb(b).ToString("0.0", pl)).Append(';');
            }
            var rtTxt = sb.ToString();

            long sumaTekstur = 0;
            int ileTekstur = 0;
            foreach (var t in Resources.FindObjectsOfTypeAll<Texture2D>())
            {
                if (t == null || string.IsNullOrEmpty(t.name)) continue;
                if (!TeksturaInterfejsu(t.name)) continue;
                ileTekstur++;
                // Integer estimate at 4 bytes per pixel, times 4/3 with mipmaps; 256x256 with
                // mipmaps gives 349,525 bytes.
                sumaTekstur += (long)t.width * t.height * 4 * (t.mipmapCount > 1 ? 4 : 3) / 3;
            }

            // These counts include inactive objects.
            int canvasy = FindObjectsByType<Canvas>(FindObjectsInactive.Include).Length;
            int grafiki = FindObjectsByType<Graphic>(FindObjectsInactive.Include).Length;
            int napisy = FindObjectsByType<TMP_Text>(FindObjectsInactive.Include).Length;
            int transformy = FindObjectsByType<Transform>(FindObjectsInactive.Include).Length;
            Debug.Log("[pamiec] t=" + Time.realtimeSinceStartup.ToString("0", pl)
                + " silnik=" + Mb(Profiler.GetTotalAllocatedMemoryLong()).ToString("0", pl)
                + " MB (zarezerwowane " + Mb(Profiler.GetTotalReservedMemoryLong()).ToString("0", pl)
                + ") sterta=" + Mb(Profiler.GetMonoUsedSizeLong()).ToString("0.0", pl)
                + " MB (z " + Mb(Profiler.GetMonoHeapSizeLong()).ToString("0", pl)
                + ") tekstury=" + (Texture.currentTextureMemory / (1024f * 1024f)).ToString("0", pl)
                + " MB karta=" + Mb(Profiler.GetAllocatedMemoryForGraphicsDriver()).ToString("0", pl)
                + " MB | plotna RT: " + ileRt + " szt. " + Mb(sumaRt).ToString("0.0", pl)
                + " MB z wymiarów (" + Mb(sumaProfiler).ToString("0.0", pl)
                + " wg silnika) | tekstury interfejsu z kodu: " + ileTekstur
                + " szt. " + Mb(sumaTekstur).ToString("0.00", pl) + " MB | obiekty "
                + transformy + ", płótna " + canvasy + ", grafiki " + grafiki
                + ", napisy " + napisy);
            // Comparing with the previous list keeps repeated identical lists out of the log.
            if (rtTxt != rtPoprzednio)
            {
                rtPoprzednio = rtTxt;
                Debug.Log("[pamiec] płótna RT od 1 MB:" + (rtTxt.Length > 0 ? rtTxt : " brak"));
            }
        }
    }
}
