/*
 * Decides whether the far-reaching forest applies to a route and supplies its tuning values. A
 * command-line flag is parsed once into static state, and V consults it before any route presets
 * and the caller's default. Chce gates the feature on that flag, the ride config, the platform,
 * the route list and the chip tier, and LodDrzew turns one of the values into a tree LOD scale.
 * UkryteZTrasy marks trees hidden behind nearer crowns as seen from the route, using a grid of
 * crown peaks and bucketed route samples in parallel. Kepy loads the clump textures once, from a
 * directory named on the command line or else from Resources.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace GarvoRia
{
    /// <summary>
    /// garvoria-las: na wybranych trasach las rozciąga się aż do horyzontu. Nastawy można podać
    /// z linii poleceń albo zostawić domyślne dla danego chipa.
    /// </summary>
    public partial class LasHoryzont : MonoBehaviour
    {
        /// <summary>
        /// The argument after this flag is either "off" or a comma-separated list of key=value
        /// floats, for example "chip=2,loddrzew=0.5".
        /// </summary>
        public const string Flaga = "-garvoria-las";
        /// <summary>
        /// Only these route ids can pass Chce; any other id returns false.
        /// </summary>
        private static readonly HashSet<string> Trasy = new HashSet<string> { "route-2-beskid", "route-3-beskid" };
        /// <summary>
        /// Stays null unless the flag was followed by a list, so V falls through to route presets
        /// when the flag is absent or "off".
        /// </summary>
        private static Dictionary<string, float> cli;
        /// <summary>
        /// Set on the first Cli call so the command line is parsed at most once per process; off is
        /// set only by the literal argument "off".
        /// </summary>
        private static bool parsed;
        private static bool off;
        private static Shader sh;
        private static Scene scenaZbudowana;
        private Camera kam;
        private Renderer[] pola, polaTla;
        private bool tloWlaczone = true;
        private bool[] polaUkryte;
        private float ukryteOd = -1f;
        private bool kameraWysoko;
        private bool rigProba;
        private CameraRig rig;
        private Bounds[] granice;
        private Mesh[] siatki;
        private Material[] materialy;
        private float zasieg, nast;
        private static readonly HashSet<string> DalekiWidok = new HashSet<string>();
        private static readonly Dictionary<string, float> NastawyDalekiWidok = new Dictionary<string, float>();
        private static readonly Dictionary<string, Dictionary<string, float>> NastawyTras = new Dictionary<string, Dictionary<string, float>>();
        private static readonly Dictionary<string, float> StandardSrednia = new Dictionary<string, float>();
        private static readonly Dictionary<string, float> StandardWysoka = new Dictionary<string, float>();
        private static readonly HashSet<string> BezKrzewow = new HashSet<string>();
        private static readonly HashSet<string> TylkoWidoczne = new HashSet<string>();
        private static Dictionary<string, float> nastawyTrasy;
        public const string FlagaKepy = "-garvoria-las-kepy";
        private static Texture2D kepyBarwa;
        private static Texture2D kepyNormalna;
        private static Texture2D kepyLiscBarwa;
        private static Texture2D kepyLiscNormalna;
        private static bool kepyProba;
        private static string kepySkad;
        private static readonly HashSet<string> BezKep = new HashSet<string>();
        private static readonly HashSet<string> Zwarte = new HashSet<string>();
        private static readonly Dictionary<TerrainData, TreeInstance[]> pelneListy = new Dictionary<TerrainData, TreeInstance[]>();
        private const float BilCiemno = 0.45f;
        private const float BilR = 0.75f;
        private const float BilG = 1f;
        private const float BilB = 0.6f;
        private const float BilSpec = 1f;
        private const float BilGl = 1f;
        private const float BilTrans = 1f;
        private const float BilAmb = 1f;
        private static readonly List<(LasHoryzont, BillboardRenderer, BillboardAsset)> bilbordyDrzew = new List<(LasHoryzont, BillboardRenderer, BillboardAsset)>();
        private static readonly List<(LasHoryzont, UnityEngine.Object)> bilbordyKopie = new List<(LasHoryzont, UnityEngine.Object)>();

        /// <summary>
        /// Leaves cli null when the flag is missing or is the last argument. Pairs that are not
        /// exactly key=value with an invariant-culture float are dropped, and a repeated key keeps
        /// its last value: "a=1,b=x,a=2.5" yields one key, a=2.5.
        /// </summary>
        private static void Cli()
        {
            if (parsed) return;
            parsed = true;
            var a = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(a, Flaga);
            if (i < 0 || i + 1 >= a.Length) return;
            if (a[i + 1] == "off") { off = true; Debug.Log("[las] -garvoria-las off (okap lasu jak dotąd)"); return; }
            cli = new Dictionary<string, float>();
            foreach (var kv in a[i + 1].Split(','))
            {
                var p = kv.Split('=');
                if (p.Length == 2 && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) cli[p[0].Trim()] = v;
            }
            Debug.Log("[las] " + Flaga + " " + a[i + 1] + " (kluczy: " + cli.Count + ")");
        }

        /// <summary>Domyślne wartości w zależności od chipa; bez dalekich drzew brak nastaw.</summary>
        private static Dictionary<string, float> Standard()
        {
            // Returns null when far trees are disabled, so callers must handle a missing preset;
            // chip 2 and above get the high preset, lower chips the medium one.
            if (!RideConfig.DrzewaDaleko) return null;
            if (MainMenuController.CurrentChip >= 2) return StandardWysoka;
            return StandardSrednia;
        }

        /// <summary>Oznacza drzewa zasłonięte z linii trasy: siatka 8 m ze szczytami koron i próbki trasy co 30 m
        /// w kubełkach 256 m.</summary>
        private static bool[] UkryteZTrasy(Kepa[] wsz, int n, RoadPath path, float staleDo, float wysK, float wysL,
                                           float oko, int rzedy, float krycie, float doM, out int ukrytych)
        {
            ukrytych = 0;
            // Bounding box of all tree positions in x and z, used to place the 8 m peak grid.
            float minx = float.MaxValue, minz = float.MaxValue, max1 = float.MinValue, max3 = float.MinValue;
            for (int i = 0; i < n; i++)
            {
                var w = wsz[i].w;
                if (w.x < minx) minx = w.x; if (w.x > max1) max1 = w.x;
                if (w.z < minz) minz = w.z; if (w.z > max3) max3 = w.z;
            }
            // The 32 m margin keeps the 2x2 writes for far trees and the x0+1, y0+1 reads below
            // inside the grid. Example: trees spanning x 0..800 give minx -32 and gw =
            // ceil(864/8)+1 = 109.
            minx -= 32f; minz -= 32f;
            int gw = Mathf.CeilToInt((max1 - minx + 32) / 8f) + 1, gh = Mathf.CeilToInt((max3 - minz + 32) / 8f) + 1;
            // With no trees, or a grid over 60 million cells, the method returns null and ukrytych
            // stays 0.
            if (n == 0 || (long)gw * gh > 60000000L) return null;
            var szczyt = new float[gw * gh];
            // NegativeInfinity marks cells with no crown; the occlusion test skips them.
            for (int i = 0; i < szczyt.Length; i++) szczyt[i] = float.NegativeInfinity;
            for (int i = 0; i < n; i++)
            {
                var k = wsz[i];
                if (k.krzew) continue;                          // krzaki nie zasłaniają niczego
                // Crown top is base height plus species height (wysL when gi is 1, otherwise wysK)
                // times scale times krycie. Example: y 400, wysK 20, sk 1.2, krycie 0.8 gives
                // 419.2.
                float top = k.w.y + (k.gi == 1 ? wysL : wysK) * k.sk * krycie;
                if (k.dal)
                {
                    // Trees flagged dal spread their top over a 2x2 block starting 4 m toward
                    // lower x and z; other trees write only their own cell.
                    int b0 = (int)((k.w.x - 4 - minx) / 8f), b1 = (int)((k.w.z - 4 - minz) / 8f);
                    for (int r = 0; r < 2; r++)
                        for (int c = 0; c < 2; c++)
                        {
                            int idx = b0 + c + (b1 + r) * gw;
                            if (top > szczyt[idx]) szczyt[idx] = top;
                        }
                }
                else
                {
                    int idx = (int)((k.w.x - minx) / 8f) + (int)((k.w.z - minz) / 8f) * gw;
                    if (top > szczyt[idx]) szczyt[idx] = top;
                }
            }
            // One sample every 30 m with both ends included and at least two. Example: a 1000 m
            // path gives 35 samples, the last clamped from 1020 m to 1000 m.
            int cnt = Mathf.Max(2, Mathf.CeilToInt(path.TotalLength / 30f) + 1);
            var ex = new float[cnt]; var ey = new float[cnt]; var ez = new float[cnt];
            float px0 = float.MaxValue, pz0 = float.MaxValue, pmax1 = float.MinValue, pmax3 = float.MinValue;
            for (int i = 0; i < cnt; i++)
            {
                float d = Mathf.Min(path.TotalLength, i * 30f);
                path.Sample(d, out var w, out _);
                // ey is eye height, oko metres above the path point.
                ex[i] = w.x; ey[i] = w.y + oko; ez[i] = w.z;
                if (w.x < px0) px0 = w.x; if (w.x > pmax1) pmax1 = w.x;
                if (w.z < pz0) pz0 = w.z; if (w.z > pmax3) pmax3 = w.z;
            }
            px0 -= 256; pz0 -= 256;
            // 256 m buckets with a one-bucket margin before the lowest sample and extra columns
            // after the highest, so neighbour lookups near the path stay in range.
            int pw = (int)((pmax1 - px0) / 256) + 3, ph = (int)((pmax3 - pz0) / 256) + 3;
            // Kubełki próbek CSR: liczymy kubełki, sumę prefiksową i stabilne wypełnienie.
            var pPocz = new int[pw * ph + 1];
            int[] pKub = new int[cnt];
            for (int i = 0; i < cnt; i++)
            {
                pKub[i] = (int)((ex[i] - px0) / 256) + (int)((ez[i] - pz0) / 256) * pw;
                // Counts go one slot ahead so that after the prefix sum pPocz[b] is the start of
                // bucket b. Example: counts 2, 0, 1 become starts 0, 2, 2, 3.
                pPocz[pKub[i] + 1]++;
            }
            for (int i = 0; i < pw * ph; i++) pPocz[i + 1] += pPocz[i];
            var pIdx = new int[cnt];
            var wyp = new int[pw * ph];
            // wyp tracks how many samples each bucket has received; samples within a bucket stay
            // in index order.
            for (int i = 0; i < cnt; i++) pIdx[pPocz[pKub[i]] + wyp[pKub[i]]++] = i;
            var ukryta = new bool[n];
            int licz = 0;
            // Bucket radius that covers doM; for doM 600 it is 3, so a 7x7 block of buckets is
            // scanned per tree.
            int ileK = Mathf.CeilToInt(doM / 256f);
            float doM2 = doM * doM;
            // Każde drzewo zapisuje tylko swój element tablicy; siatka szczytów i kubełki są tylko do odczytu.
            Parallel.For(0, n, i =>
            {
                var k = wsz[i];
                if (k.krzew || k.dal || k.w.y < staleDo - 30f) return;   // odległych czubków trasa nie zasłoni
                float top = k.w.y + (k.gi == 1 ? wysL : wysK) * k.sk * krycie;
                float margin = Mathf.Max(10f, 0.06f * ((k.w.x - px0) * (k.w.x - px0) + (k.w.z - pz0) * (k.w.z - pz0)));
                // The tree's bucket coordinates in the sample grid; neighbours outside it are
                // skipped below.
                int ci = (int)((k.w.x - px0) / 256), cj = (int)((k.w.z - pz0) / 256);
                for (int dj = -ileK; dj <= ileK; dj++)
                    for (int di = -ileK; di <= ileK; di++)
                    {
                        int a = ci + di, b = cj + dj;
                        if (a < 0 || b < 0 || a >= pw || b >= ph) continue;
                        int kratka = a + b * pw;
                        for (int q = pPocz[kratka]; q < pPocz[kratka + 1]; q++)
                        {
                            int l = pIdx[q];
                            float ddx = k.w.x - ex[l], ddz = k.w.z - ez[l];
                            float od = ddx * ddx + ddz * ddz;
                            // Samples farther than doM horizontally never hide this tree.
                            if (od > doM2) continue;
                            float dy = ey[l] - top;
                            // Skips the sample when the terrain height at the tree, from
                            // WysokoscTerenu.Py, is above the eye by more than margin.
                            if (WysokoscTerenu.Py(new Vector3(k.w.x, 0f, k.w.z)) > ey[l] + margin) continue;
                            // A tree base more than 3 m above the eye is never marked from this
                            // sample.
                            if (k.w.y > ey[l] + 3f) continue;
                            if (ddz * dy - ddx * (ey[l] - staleDo) >= 0f) continue;
                            // Threshold on peak rise over squared distance; each row in rzedy
                            // lowers it by 0.0025, offset by 0.01, so rzedy 4 cancels the offset.
                            float lim = (ey[l] - staleDo) / od - rzedy * 0.0025f + 0.01f;
                            // Picks the 2x2 cell block on the sample's side of the tree: when the
                            // sample lies toward lower x (ddx > 0) the block starts one cell
                            // lower.
                            int x0 = (int)((ddx > 0 ? k.w.x - 8 : k.w.x) - minx) / 8;
                            int y0 = (int)((ddz > 0 ? k.w.z - 8 : k.w.z) - minz) / 8;
                            for (int y = y0; y <= y0 + 1; y++)
                                for (int x = x0; x <= x0 + 1; x++)
                                {
                                    int gi = x + y * gw;
                                    if (szczyt[gi] == float.NegativeInfinity) continue;
                                    // A crown peak rising above the eye steeply enough relative to
                                    // squared distance marks the tree hidden.
                                    float s = (szczyt[gi] - ey[l]) / od;
                                    if (s > lim)
                                    {
                                        ukryta[i] = true;
                                        System.Threading.Interlocked.Increment(ref licz);
                                        return;
                                    }
                                }
                        }
                    }
            });
            // Equals the number of true entries in ukryta.
            ukrytych = licz;
            return ukryta;
        }

        /// <summary>
        /// Priority is command line, then the current route preset, then d. Example: no flag and
        /// nastawyTrasy with loddrzew 0.5 make V("loddrzew", 0.7) return 0.5.
        /// </summary>
        public static float V(string klucz, float d)
        {
			if (cli != null && cli.TryGetValue(klucz, out float v)) return v;
			if (nastawyTrasy != null && nastawyTrasy.TryGetValue(klucz, out float t)) return t;
            return d;
        }

        public static bool Chce(string routeId)
        {
            // Parses the flag first so off and cli are set before any check.
            Cli();
            if (off || !RideConfig.LasOdDrogi || BramevelPlatforma.Mobilna) return false;
            if (string.IsNullOrEmpty(routeId) || !Trasy.Contains(routeId)) return false;
            // Minimum chip defaults to 1 via V; chip=2 on the command line excludes chips 0 and 1.
            if (MainMenuController.CurrentChip < (int)V("chip", 1f)) return false;
            return true;
        }

        /// <summary>Skalowanie LOD drzew względem chipa, znormalizowane do wartości 1.3.</summary>
        public static float LodDrzew(string routeId, int chip)
        {
            // Returns 0 in the editor and on routes that use neither the forest nor clumps.
            if (Application.isEditor) return 0f;
            if (!Chce(routeId) && !ChceKepy(routeId)) return 0f;
            // Percent is clamped at 0. With the 0.70 default: chip 0 gives 0.7*0.8/1.3 ≈ 0.43,
            // chip 2 gives 0.70, other chips ≈ 0.54.
            float procent = Mathf.Max(0f, V("loddrzew", 0.70f));
            float baza = chip == 2 ? 1.30f : chip == 0 ? 0.80f : 1.00f;
            return procent * baza / 1.3f;
        }

        /// <summary>
        /// Deterministic integer hash of a cell and seed, so equal inputs always give equal
        /// results.
        /// </summary>
        private static uint Skrot(int x, int z, uint ziarno)
        {
            int h = (x * 73856093) ^ (z * 19349663) ^ ((int)ziarno * 83492791);
            h = ((h ^ ((int)((uint)h >> 13))) * 1540483477);
            return (uint)(h ^ ((int)((uint)h >> 15)));
        }
        /// <summary>
        /// Keeps the low 24 bits and divides by 2^24, giving a value in [0, 1).
        /// </summary>
        private static float Los(int x, int z, uint ziarno) => (Skrot(x, z, ziarno) & 0xFFFFFF) / 16777216f;

        private static bool Kepy()
        {
            // The outcome of the first attempt is cached; later calls only report whether the base
            // albedo is present, even after a failure.
            if (kepyProba) return kepyBarwa != null;
            kepyProba = true;
            // 1) plik: -garvoria-las-kepy <katalog> z kepy_albedo.png + kepy_normal.png
            try
            {
                var a = Environment.GetCommandLineArgs();
                // Uses the first occurrence of the flag that has a following argument.
                for (int i = 0; i < a.Length - 1; i++)
                {
                    if (a[i] != FlagaKepy) continue;
                    string katalog = a[i + 1];
                    string pa = Path.Combine(katalog, "kepy_albedo.png"), pn = Path.Combine(katalog, "kepy_normal.png");
                    if (!File.Exists(pa) || !File.Exists(pn)) { Debug.LogWarning("[las] brak kepy_albedo.png albo kepy_normal.png w " + katalog); break; }
                    // Albedo is created as sRGB and the normal map as linear, both with mipmaps.
                    var b = new Texture2D(2, 2, TextureFormat.RGBA32, true, false) { name = "KepyBarwa", hideFlags = HideFlags.DontSave };
                    var n = new Texture2D(2, 2, TextureFormat.RGBA32, true, true) { name = "KepyNormalna", hideFlags = HideFlags.DontSave };
                    // A failed decode leaves the statics unset, so the Resources fallback below is
                    // tried.
                    if (!ImageConversion.LoadImage(b, File.ReadAllBytes(pa), false) || !ImageConversion.LoadImage(n, File.ReadAllBytes(pn), false)) break;
                    foreach (var t in new[] { b, n }) { t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Trilinear; t.anisoLevel = 4; }
                    kepyBarwa = b; kepyNormalna = n; kepySkad = "plik " + katalog;
                    // Liściaste to osobna para, nie nadpisanie pary iglastej.
                    string pla = Path.Combine(katalog, "kepy_lisc_albedo.png"), pln = Path.Combine(katalog, "kepy_lisc_normal.png");
                    // A failed leaf decode breaks out with the base pair kept and the leaf
                    // textures null, so the leaf Resources fallback below can still fill them.
                    if (kepyBarwa != null && File.Exists(pla) && File.Exists(pln))
                    {
                        var lb = new Texture2D(2, 2, TextureFormat.RGBA32, true, false) { name = "KepyLiscBarwa", hideFlags = HideFlags.DontSave };
                        var ln = new Texture2D(2, 2, TextureFormat.RGBA32, true, true) { name = "KepyLiscNormalna", hideFlags = HideFlags.DontSave };
                        if (!ImageConversion.LoadImage(lb, File.ReadAllBytes(pla), false) || !ImageConversion.LoadImage(ln, File.ReadAllBytes(pln), false)) break;
                        foreach (var t in new[] { lb, ln }) { t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Trilinear; t.anisoLevel = 4; }
                        kepyLiscBarwa = lb; kepyLiscNormalna = ln; kepySkad += " + liściaste";
                    }
                    break;
                }
            }
            catch (Exception e) { Debug.LogWarning("[las] kępy z pliku: " + e.Message); }
            // 2) wbudowane zasoby — te same tekstury, tylko zapisane jako assety
            if (kepyBarwa == null)
            {
                kepyBarwa = Resources.Load<Texture2D>("Las/KepyBarwa");
                kepyNormalna = Resources.Load<Texture2D>("Las/KepyNormalna");
                // Both textures must load; otherwise both are cleared so a half pair is never
                // used.
                if (kepyBarwa != null && kepyNormalna != null) kepySkad = "wbudowane"; else { kepyBarwa = null; kepyNormalna = null; }
            }
            // Leaf textures come from Resources even when the base pair came from files, and
            // kepySkad records the addition.
            if (kepyBarwa != null && kepyLiscBarwa == null)
            {
                kepyLiscBarwa = Resources.Load<Texture2D>("Las/KepyLiscBarwa");
                kepyLiscNormalna = Resources.Load<Texture2D>("Las/KepyLiscNormalna");
                if (kepyLiscBarwa != null && kepyLiscNormalna != null) kepySkad += " + liściaste";
                else { kepyLiscBarwa = null; kepyLiscNormalna = null; }
            }
            return kepyBarwa != null;
        }
    }
}
