/*
 * Builds a per-route ambient sound profile and drives three looping clips (forest, open country,
 * tree canopy) whose volumes follow it. When a route loads, PoWczytaniu creates one persistent
 * instance. Its Profil samples the road every 25 m, bins terrain trees and building mesh vertices
 * into a grid, and turns the local amounts into smoothed 0–1 forest and built-up values; it also
 * starts clip loading. Each frame Update reads the profile at the rider's distance, maps it
 * through Glosnosci to three target volumes scaled by the effects slider, and Graj fades each
 * source toward its target. Command-line options are parsed lazily once and read through V with
 * fallbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace GarvoRia
{
    /// <summary>Odgłosy otoczenia na trasie: las, otwarta okolica (pole) i szum koron drzew.
    /// Profil trasy co 25 m liczy drzewa z terenu i gęstość zabudowy (wierzchołki siatek budynków)
    /// na siatce wokół drogi, wygładzony; głośność zależy od miejsca, prędkości i suwaka efektów.
    /// Parametry można podać flagą z wiersza poleceń (klucz=wartość, po przecinku) albo "off".
    /// </summary>
    public class DzwiekiOtoczenia : MonoBehaviour
    {
        public const string Flaga = "-garvoria-otoczenie";
        private const float Krok = 25f;
        private const int Gladz = 4;
        /// <summary>
        /// Stays null when the flag is absent, has no value or is "off", so every V call returns
        /// its default.
        /// </summary>
        private static Dictionary<string, float> cli;
        /// <summary>
        /// parsed makes parsing happen once; off disables the whole feature through Wlaczone.
        /// </summary>
        private static bool parsed, off;
        private static DzwiekiOtoczenia inst;
        private string trasa;
        private RoadPath path;
        /// <summary>
        /// One value per sample point, 0 to 1; las being null means there is no profile and Update
        /// keeps all targets at zero.
        /// </summary>
        private float[] las, miasto;
        private float dlugosc;
        private bool wczytywanie;
        private RideAudio jazda;
        /// <summary>
        /// Countdowns in unscaled seconds for slider refresh, debug logging and the search for
        /// RideAudio.
        /// </summary>
        private float volT, logT, szukajT;
        /// <summary>
        /// Slot order matches Nazwy: 0 forest, 1 open country, 2 canopy; a slot stays null when its
        /// file did not load.
        /// </summary>
        private readonly AudioClip[] klipy = new AudioClip[3];
        private readonly AudioSource[] zrodla = new AudioSource[3];
        private float vol = 0.8f;
        private static readonly string[] Nazwy = { "las", "pole", "korony" };

        private static void Cli()
        {
            // parsed is set before any early return, so a disabled or malformed flag is never
            // parsed again.
            if (parsed) return; parsed = true;
            if (!RealizmObrazu.Wlaczony) { off = true; return; }
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, Flaga);
            if (i < 0 || i + 1 >= args.Length) return;
            if (args[i + 1] == "off") { off = true; Debug.Log("[otoczenie] " + Flaga + " off"); return; }
            cli = new Dictionary<string, float>();
            foreach (string p in args[i + 1].Split(','))
            {
                var kv = p.Split('=');
                // Items without exactly one '=' or with an unparsable number are dropped; a
                // repeated key keeps its last value. InvariantCulture makes "0.5" parse regardless
                // of system locale.
                if (kv.Length == 2 && float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x))
                    cli[kv[0].Trim()] = x;
            }
            Debug.Log("[otoczenie] " + Flaga + " " + args[i + 1] + " (kluczy: " + cli.Count + ")");
        }
        private static float V(string klucz, float d) { Cli(); return cli != null && cli.TryGetValue(klucz, out var x) ? x : d; }
        public static bool Wlaczone { get { Cli(); return !off && !BramevelPlatforma.Mobilna; } }

        public static void PoWczytaniu(string routeId, RoadPath p)
        {
            if (!Wlaczone || string.IsNullOrEmpty(routeId) || p == null) return;
            // The "chip" option sets a minimum for MainMenuController.CurrentChip; the default of
            // 0 imposes no limit beyond that value.
            if (MainMenuController.CurrentChip < (int)V("chip", 0f)) return;
            // The instance is created on first use, survives scene loads and is reused for later
            // routes.
            if (inst == null) { var go = new GameObject("~DzwiekiOtoczenia"); DontDestroyOnLoad(go); inst = go.AddComponent<DzwiekiOtoczenia>(); }
            try { inst.Profil(routeId, p); }
            catch (Exception e) { Debug.LogWarning("[otoczenie] profil " + routeId + ": " + e.Message); inst.las = null; }
        }

        void Profil(string routeId, RoadPath p)
        {
            float sw = Time.realtimeSinceStartup;
            // State is reset first so a route whose scene is not loaded leaves no stale profile
            // from the previous route.
            trasa = routeId; path = p; las = null; miasto = null;
            var scena = SceneManager.GetSceneByName("World_" + routeId);
            if (!scena.IsValid() || !scena.isLoaded) return;
            dlugosc = p.TotalLength;
            // Example: a 1000 m road gives ceil(40)+1 = 41 samples; the Min in the loop clamps the
            // last one to the road's end.
            int n = Mathf.Max(2, Mathf.CeilToInt(dlugosc / Krok) + 1);
            Vector2[] oz = new Vector2[n];
            float x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
            for (int i = 0; i < n; ++i)
            {
                p.Sample(Mathf.Min(i * Krok, dlugosc), out var pos, out _);
                oz[i] = new Vector2(pos.x, pos.z);
                if (pos.x < x0) x0 = pos.x; if (pos.x > x1) x1 = pos.x;
                if (pos.z < z0) z0 = pos.z; if (pos.z > z1) z1 = pos.z;
            }
            float r = Mathf.Max(10f, V("promien", 45f)), rDomy = Mathf.Max(10f, V("promienDomy", 60f));
            // The margin covers the larger search radius plus 20 m, so squares around any sample
            // stay inside the grid; s is the cell side, starting at 15 m.
            float m = Mathf.Max(r, rDomy) + 20f, s = 15f;
            while ((x1 - x0 + 2 * m) / s * ((z1 - z0 + 2 * m) / s) > 12000000f) s *= 2f;   // w razie czego większy metr
            float ox = x0 - m, oy = z0 - m;
            int cx = Mathf.CeilToInt((x1 - x0 + 2 * m) / s) + 1, cy = Mathf.CeilToInt((z1 - z0 + 2 * m) / s) + 1;
            // masaD counts trees per cell and saturates at ushort.MaxValue; masaZ accumulates
            // building mesh vertices per cell.
            ushort[] masaD = new ushort[cx * cy];
            float[] masaZ = new float[cx * cy];
            int ileTE = 0, ileB = 0;
            foreach (var kor in scena.GetRootGameObjects())
            {
                foreach (var t in kor.GetComponentsInChildren<Terrain>(true))
                {
                    var td = t.terrainData; if (td == null) continue;
                    var tp = t.transform.position; var ts = td.size;
                    // Terrains whose rectangle misses the padded bounding box of the road are
                    // skipped.
                    if (tp.x > x1 + m || tp.x + ts.x < x0 - m || tp.z > z1 + m || tp.z + ts.z < z0 - m) continue;
                    foreach (var ti in td.treeInstances)
                    {
                        var lp = ti.position;
                        // Tree positions are normalised 0–1 inside the terrain, so they are scaled
                        // by its size and offset by its position before conversion to a cell
                        // index.
                        int zx = Mathf.FloorToInt((tp.x + lp.x * ts.x - ox) / s), zy = Mathf.FloorToInt((tp.z + lp.z * ts.z - oy) / s);
                        if (zx >= 0 && zy >= 0 && zx < cx && zy < cy)
                        {
                            int ci = zy * cx + zx;
                            if (masaD[ci] < ushort.MaxValue) masaD[ci]++;
                            ileTE++;
                        }
                    }
                }
                var nazwa0 = kor.name;
                // The "spis" option only logs renderer statistics per root object; it does not
                // affect the profile.
                if (V("spis", 0f) > 0.5f)
                {
                    var rr = kor.GetComponentsInChildren<Renderer>(true);
                    var gab = new List<float>();
                    foreach (var q in rr) gab.Add(Mathf.Max(q.bounds.size.x, q.bounds.size.z));
                    gab.Sort();
                    if (rr.Length > 0) Debug.Log(string.Format("[otoczenie] korzeń {0}: rendererów {1}, bok obrysu mediana {2:F0} m, największy {3:F0} m", nazwa0, rr.Length, gab[gab.Count / 2], gab[gab.Count - 1]));
                }
                // Only root objects whose names contain one of these substrings count as
                // buildings.
                if (nazwa0.Contains("Budynki") || nazwa0.Contains("Kamienic") || nazwa0.Contains("Zabudowa") || nazwa0.Contains("Landmark") || nazwa0.Contains("Stadion"))
                    foreach (var mf in kor.GetComponentsInChildren<MeshFilter>(true))
                    {
                        var m1 = mf.sharedMesh; var rend = mf.GetComponent<Renderer>();
                        if (m1 == null || rend == null) continue;
                        var b = rend.bounds;
                        // Meshes under 2.5 m tall or wider than 400 m on either axis are ignored.
                        if (b.size.y < 2.5f || b.size.x > 400f || b.size.z > 400f) continue;
                        int X0 = Mathf.Max(0, Mathf.FloorToInt((b.min.x - ox) / s)), X1 = Mathf.Min(cx - 1, Mathf.FloorToInt((b.max.x - ox) / s));
                        int Y0 = Mathf.Max(0, Mathf.FloorToInt((b.min.z - oy) / s)), Y1 = Mathf.Min(cy - 1, Mathf.FloorToInt((b.max.z - oy) / s));
                        if (X0 > X1 || Y0 > Y1) continue;
                        // A mesh's vertex count is spread evenly over the cells its bounds cover,
                        // so its total counts once; 1200 vertices over 2×3 cells adds 200 to each.
                        float gest = m1.vertexCount / (float)((X1 - X0 + 1) * (Y1 - Y0 + 1));
                        for (int Y = Y0; Y <= Y1; ++Y) for (int X = X0; X <= X1; ++X) masaZ[Y * cx + X] += gest;
                        ileB++;
                    }
            }
            // Each maximum is kept at least 1 above its minimum, so InverseLerp never gets a
            // zero-width range.
            float drzew0 = V("drzewMin", 40f), drzew1 = Mathf.Max(drzew0 + 1f, V("drzewMax", 180f));
            float domy0 = V("domyMin", 15000f), domy1 = Mathf.Max(domy0 + 1f, V("domyMax", 50000f));
            las = new float[n]; miasto = new float[n];
            int[] masa = new int[n], masaM = new int[n];
            // Half-widths of the search squares in cells; with r = 45 and s = 15, roz = 3, so the
            // square is 7 cells (105 m) across.
            int roz = Mathf.Max(1, Mathf.RoundToInt(r / s)), rozD = Mathf.Max(1, Mathf.RoundToInt(rDomy / s));
            // Rescales a tree count from the cell square to the nominal 2r square; in the example
            // (90·90)/(105·105) ≈ 0.735.
            float polePola = 2f * r * (2f * r) / ((2 * roz + 1) * s * ((2 * roz + 1) * s));
            for (int i = 0; i < n; ++i)
            {
                int cx0 = Mathf.FloorToInt((oz[i].x - ox) / s), cy0 = Mathf.FloorToInt((oz[i].y - oy) / s);
                int m2 = 0;
                for (int Y = Mathf.Max(0, cy0 - roz); Y <= Mathf.Min(cy - 1, cy0 + roz); ++Y)
                    for (int X = Mathf.Max(0, cx0 - roz); X <= Mathf.Min(cx - 1, cx0 + roz); ++X) m2 += masaD[Y * cx + X];
                float masa1 = 0f; int ile1 = 0;
                for (int Y = Mathf.Max(0, cy0 - rozD); Y <= Mathf.Min(cy - 1, cy0 + rozD); ++Y)
                    for (int X = Mathf.Max(0, cx0 - rozD); X <= Mathf.Min(cx - 1, cx0 + rozD); ++X) { ++ile1; masa1 += masaZ[Y * cx + X]; }
                // Vertices per hectare over the cells actually visited; the 0.01 floor prevents
                // division by zero.
                float na1ha = masa1 / Mathf.Max(ile1 * s * s / 10000f, .01f);
                masaM[i] = Mathf.RoundToInt(na1ha);
                float masaWm2 = m2 * polePola;
                masa[i] = Mathf.RoundToInt(masaWm2);
                // SmoothStep gives 0 below drzewMin (default 40 trees) and 1 above drzewMax
                // (default 180), with an eased curve between.
                las[i] = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(drzew0, drzew1, masaWm2));
                miasto[i] = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(domy0, domy1, na1ha));
            }
            // Smoothing keeps the sound from jumping between neighbouring samples.
            las = Wygladz(las); miasto = Wygladz(miasto);
            int lasow = 0, otwarte = 0, zb = 0;
            for (int i = 0; i < n; ++i)
            {
                // Built-up takes precedence over forest in these counts, which only feed the log.
                if (miasto[i] > .5f) zb++; else if (las[i] > .5f) lasow++; else otwarte++;
            }
            // The sorted arrays are used only for log percentiles; since n ≥ 2, every index such
            // as n * 9 / 10 is within range.
            Array.Sort(masa); Array.Sort(masaM);
            Debug.Log($"[otoczenie] {trasa}: trasa {dlugosc / 1000f:F1} km, las {100f * lasow / n:F0} %, otwarta okolica {100f * otwarte / n:F0} %, "
                + $"zabudowa {100f * zb / n:F0} %; drzew w kwadracie {2f * r:F0} m: 10. percentyl {masa[n / 10]}, 25. {masa[n / 4]}, "
                + $"mediana {masa[n / 2]}, 75. {masa[n * 3 / 4]}, 90. {masa[n * 9 / 10]}, najwięcej {masa[n - 1]}; "
                + $"siatka zabudowy na hektar: 25. percentyl {masaM[n / 4]}, mediana {masaM[n / 2]}, 75. {masaM[n * 3 / 4]}, "
                + $"90. {masaM[n * 9 / 10]}, najwięcej {masaM[n - 1]}; drzew w pasie trasy {ileTE}, kafli zabudowy {ileB}, pole siatki {s:F0} m, "
                + $"{(Time.realtimeSinceStartup - sw) * 1000f:F0} ms");
            if (V("profil", 0f) > 0.5f)
            {
                var sb2 = new StringBuilder();
                // Every 20th sample of 25 m gives one entry per 0.5 km.
                for (int i = 0; i < n; i += 20)
                    sb2.Append($"{i * Krok / 1000f:F1}:{las[i]:F1}/{miasto[i]:F1} ");
                Debug.Log("[otoczenie] profil co 0,5 km (km:las/zabudowa): " + sb2);
            }
            // Clips are loaded once per instance; later routes reuse them unless the forest slot
            // is still empty.
            if (!wczytywanie && klipy[0] == null) StartCoroutine(Wczytaj());
        }

        /// <summary>Wygładzenie profilu: każdy punkt to średnia z sąsiadów w odległości do Gladz kroków.</summary>
        private static float[] Wygladz(float[] a)
        {
            int n = a.Length;
            float[] w = new float[n];
            for (int i = 0; i < n; ++i)
            {
                float suma = 0f; int ile = 0;
                // The window is cut off at both ends, so edge points average fewer values: point 0
                // averages samples 0 to 4.
                for (int j = Mathf.Max(0, i - Gladz); j <= Mathf.Min(n - 1, i + Gladz); ++j) { suma += a[j]; ile++; }
                w[i] = suma / ile;
            }
            return w;
        }

        private static string Katalog()
        {
            string kat = Path.Combine(Application.persistentDataPath, "realizm", "Otoczenie");
            // The user data folder is used only when its forest file exists; otherwise streaming
            // assets are used.
            if (File.Exists(Path.Combine(kat, Nazwy[0] + ".ogg"))) return kat;
            return Path.Combine(Application.streamingAssetsPath, "Otoczenie");
        }

        private IEnumerator Wczytaj()
        {
            wczytywanie = true;
            string kat = Katalog();
            int ile = 0;
            for (int i = 0; i < Nazwy.Length; ++i)
            {
                string plik = Path.Combine(kat, Nazwy[i] + ".ogg");
                // A missing file leaves its slot null, and Graj then skips that channel.
                if (!File.Exists(plik)) continue;
                using (var req = UnityWebRequestMultimedia.GetAudioClip(new Uri(plik).AbsoluteUri, AudioType.OGGVORBIS))
                {
                    yield return req.SendWebRequest();
                    if (req.result != UnityWebRequest.Result.Success) { Debug.LogWarning("[otoczenie] " + plik + ": " + req.error); continue; }
                    var klip = DownloadHandlerAudioClip.GetContent(req);
                    // Clips shorter than 5 s are rejected, which also keeps the random start range
                    // below positive.
                    if (klip == null || klip.length < 5f) { Debug.LogWarning("[otoczenie] " + plik + ": pusty albo za krótki"); continue; }
                    klip.name = "Otoczenie_" + Nazwy[i];
                    klipy[i] = klip;
                    var go = new GameObject(Nazwy[i]);
                    go.transform.SetParent(transform, false);
                    var zr = go.AddComponent<AudioSource>();
                    zr.clip = klip;
                    zr.loop = true;
                    zr.playOnAwake = false;
                    zr.spatialBlend = 0f;
                    zr.volume = 0f;
                    zr.priority = 200;
                    // A random start offset keeps the loops from starting at the same point.
                    zr.time = UnityEngine.Random.Range(0f, klip.length - 1f);
                    zrodla[i] = zr;
                    ile++;
                }
            }
            // Clearing the flag lets a later Profil call start loading again if the forest clip is
            // still missing.
            wczytywanie = false;
            if (ile == 0) Debug.LogWarning("[otoczenie] brak plików dźwięku w " + kat + ": cisza jak dotąd");
            else Debug.Log(string.Format("[otoczenie] wczytane pliki: {0} z {1} ({2}); ", ile, Nazwy.Length, kat)
                + string.Join(", ", Array.ConvertAll(klipy, k => k == null ? "brak" : string.Format("{0} {1:F0} s {2} kan. {3} Hz", k.name, k.length, k.channels, k.frequency))));
        }

        public static void Glosnosci(float las, float miasto, float kmh, out float gLas, out float gPole, out float gKorony)
        {
            // Speed scaling is 1 below "od", falls to "szybko" at "do", and is linear between. At
            // 27 km/h with the defaults, t = 0.5, giving 0.725.
            float od = V("od", 12f), doK = Mathf.Max(od + 1f, V("do", 42f));
            float szybko = Mathf.Lerp(1f, V("szybko", 0.45f), Mathf.Clamp01((kmh - od) / (doK - od)));
            float g = V("glos", 1f) * szybko;
            // Built-up areas damp the forest: with las 1 and miasto 0.5, the factor is 1 − 0.6·0.5
            // = 0.7.
            gLas = las * (1f - V("miastoLas", 0.6f) * miasto) * V("las", 1f) * g;
            // Open country is loud only where the profile is neither forest nor built-up.
            gPole = (1f - las) * (1f - miasto) * V("pole", 0.8f) * g;
            gKorony = las * V("korony", 0.6f) * g;
        }

        void Update()
        {
            if (jazda == null)
            {
                szukajT -= Time.unscaledDeltaTime;
                // While no RideAudio exists, the search runs at most once per second.
                if (szukajT <= 0f) { szukajT = 1f; jazda = FindAnyObjectByType<RideAudio>(); }
            }
            volT -= Time.unscaledDeltaTime;
            // The slider is re-read every 0.5 s; the "suwak" option overrides the stored
            // preference.
            if (volT <= 0f) { volT = 0.5f; vol = Mathf.Clamp01(V("suwak", PlayerPrefs.GetFloat("bramevel.sfxVol", 0.8f))); }
            bool test = V("test", 0f) > 0.5f;
            RiderController rider = jazda != null ? jazda.rider : null;
            MainMenuController menu = jazda != null ? jazda.menu : null;
            // Riding means the HUD is visible, the menu root is hidden and the game is not paused.
            bool jedzie = menu != null && menu.hudCanvas != null && menu.hudCanvas.activeInHierarchy
                && (menu.menuRoot == null || !menu.menuRoot.activeInHierarchy) && Time.timeScale > 0.01f;
            float gLas = 0f, gPole = 0f, gKorony = 0f, kmh = 0f, l = 0f, mi = 0f, dyst = 0f;
            if (las != null && (jedzie || test) && rider != null && dlugosc > 1f)
            {
                // The profile is used only if the rider has no path or its length matches the
                // profiled road within 1 m.
                if (rider.path == null || Mathf.Abs(rider.path.TotalLength - dlugosc) < 1f)
                {
                    kmh = rider.SmoothSpeed * 3.6f;
                    // Wrapping the distance keeps laps past the end inside the profile.
                    dyst = Mathf.Repeat(rider.VisualDistance, dlugosc);
                    float u = dyst / Krok;
                    int i0 = Mathf.Clamp(Mathf.FloorToInt(u), 0, las.Length - 1);
                    int i1 = Mathf.Min(i0 + 1, las.Length - 1);
                    // Example: at 60 m, u = 2.4, so the value lies 40% of the way from sample 2 to
                    // sample 3; at the last sample i1 equals i0.
                    l = Mathf.Lerp(las[i0], las[i1], u - i0);
                    mi = Mathf.Lerp(miasto[i0], miasto[i1], u - i0);
                    Glosnosci(l, mi, kmh, out gLas, out gPole, out gKorony);
                }
            }
            // When not riding, all targets are zero, so the sources fade out rather than cutting
            // off.
            Graj(0, gLas * vol);
            Graj(1, gPole * vol);
            Graj(2, gKorony * vol);
            if (V("log", 0f) > 0.5f && (jedzie || test))
            {
                logT -= Time.unscaledDeltaTime;
                if (logT <= 0f)
                {
                    logT = 10f;
                    Debug.Log(string.Format("[otoczenie] km {0:F2}: las {1:F2}, zabudowa {2:F2}, {3:F0} km/h → głośność las {4:F2}, pole {5:F2}, ", dyst / 1000f, l, mi, kmh, gLas * vol, gPole * vol)
                        + string.Format("korony {0:F2} (suwak {1:F2}); gra: ", gKorony * vol, vol)
                        + string.Join(" ", Array.ConvertAll(zrodla, z => z == null ? "brak" : !z.isPlaying ? "stoi" : z.volume.ToString("F2"))));
                }
            }
        }

        private void Graj(int i, float chce)
        {
            var zr = zrodla[i];
            if (zr == null) return;
            // Volume moves at 0.35 per second, so fading from full to silent takes about 2.9 s.
            zr.volume = Mathf.MoveTowards(zr.volume, Mathf.Clamp01(chce), Time.unscaledDeltaTime * 0.35f);
            // A source keeps playing while it fades down. Pause is used instead of Stop, so the
            // loop resumes where it left off.
            bool gra = zr.volume > 0.002f || chce > 0.002f;
            if (gra && !zr.isPlaying) zr.Play();
            else if (!gra && zr.isPlaying) zr.Pause();
        }
    }
}
