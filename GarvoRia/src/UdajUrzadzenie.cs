/*
 * Reads preview settings from the command line before the first scene loads and writes them into
 * UiCzytelnosc's debug fields. When a valid window size is given, it also creates a persistent
 * object that keeps the window at that size. Nothing happens without the start flag. Each option
 * takes the token right after its name. Any exception is caught and logged as a warning.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Udawanie urządzenia do podglądu — na PC ekrany wyglądają jak na telefonie.
    /// Uruchamiane argumentem (RuntimeInitializeOnLoad zanim ruszy którykolwiek ekran):
    ///   -garvoria-udajstart      — włącza udawanie; bez niego nic nie zmienia
    ///   -garvoria-udaj telefon|tablet   — rola mobilna (UiCzytelnosc.DebugMobile)
    ///   -garvoria-okno 540x1168  — rozmiar okna
    ///   -garvoria-ppi 411        — gęstość piksela do przeliczenia mm
    ///   -garvoria-safe l,g,p,d   — marginesy pola bezpiecznego (px: lewo, góra, prawo, dół)
    /// Żeby nie uciekło przy zmianie rozmiaru okna, co chwila wraca do zadanego.
    /// </summary>
    public class UdajUrzadzenie : MonoBehaviour
    {
        public const string Flaga = "-garvoria-udajstart";

        int okW;
        int okH;
        float nast;

        /// <summary>
        /// Returns the token after the first occurrence of the name. It returns null when the name
        /// is absent or is the last argument.
        /// </summary>
        static string Arg(string[] a, string nazwa)
        {
            int i = Array.IndexOf(a, nazwa);
            return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
        }
        /// <summary>
        /// Parsing uses the invariant culture, so "411.5" reads the same under any system locale.
        /// Null or unparsable text gives brak.
        /// </summary>
        static float F(string s, float brak)
        {
            float v;
            return s != null && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : brak;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Start0()
        {
            try
            {
                string[] a = Environment.GetCommandLineArgs();
                if (Array.IndexOf(a, Flaga) < 0) return;
                int ow = 0, oh = 0;
                string okno = Arg(a, "-garvoria-okno");
                if (okno != null)
                {
                    string[] wh = okno.ToLowerInvariant().Split('x');
                    int w, h;
                    // "540x1168" splits into 540 and 1168. Both sides must be at least 200,
                    // otherwise the size is ignored and ow stays 0.
                    if (wh.Length == 2 && int.TryParse(wh[0], out w) && int.TryParse(wh[1], out h) && w >= 200 && h >= 200)
                    { ow = w; oh = h; }
                }
                string udaj = Arg(a, "-garvoria-udaj");
                if (udaj != null)
                    UiCzytelnosc.DebugMobile = (udaj == "telefon" || udaj == "tablet") ? 1 : 0;
                float ppi = F(Arg(a, "-garvoria-ppi"), -1f);
                if (ppi > 1f) UiCzytelnosc.DebugPpi = ppi;
                string safe = Arg(a, "-garvoria-safe");
                // The safe area needs the window size, because its width and height come from
                // subtracting margins.
                if (safe != null && ow > 0)
                {
                    string[] p = safe.Split(',');
                    if (p.Length == 4)
                        UiCzytelnosc.DebugSafeArea = new Rect(F(p[0], 0), F(p[3], 0),
                            ow - F(p[0], 0) - F(p[2], 0), oh - F(p[1], 0) - F(p[3], 0));
                }
                // The keeper object exists only when a valid size was parsed. A role or ppi given
                // alone changes settings without pinning the window.
                if (ow > 0)
                {
                    GameObject go = new GameObject("UdajUrzadzenie");
                    DontDestroyOnLoad(go);
                    UdajUrzadzenie c = go.AddComponent<UdajUrzadzenie>();
                    c.okW = ow; c.okH = oh;
                    Screen.SetResolution(ow, oh, FullScreenMode.Windowed);
                }
                Debug.Log("[udaj] od startu: rola " + (udaj ?? "bez zmian") + ", okno " + ow + "x" + oh +
                          ", ppi " + ppi.ToString("0", CultureInfo.InvariantCulture) +
                          ", pole bezpieczne " + UiCzytelnosc.DebugSafeArea);
            }
            catch (Exception e) { Debug.LogWarning("[udaj] " + e.Message); }
        }

        void Update()
        {
            // The check runs every 1.5 s of unscaled time, so pausing or changing the time scale
            // does not stop it.
            if (Time.unscaledTime < nast) return;
            nast = Time.unscaledTime + 1.5f;
            // The window is reapplied when its size drifted or it went fullscreen.
            if (Screen.width != okW || Screen.height != okH || Screen.fullScreen)
                Screen.SetResolution(okW, okH, FullScreenMode.Windowed);
        }
    }
}
