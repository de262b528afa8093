/*
 * Draws a distant band of terrain silhouette around the world camera at ground level, so the far
 * edge of the map fades into hills instead of ending at the clip plane. PoWczytaniu runs after a
 * route loads. It reads optional command-line overrides, checks the platform, route, chip level
 * and shader, collects the Terrain components of the route's scene, and hands them to one
 * persistent instance through Start0, which sets up the material and mesh. LateUpdate then samples
 * ground or water height on a circle near the far clip plane, a batch of columns per frame. It
 * eases and blurs those samples into per-column heights, masks and scales, writes them into vertex
 * positions and colours, and draws the mesh for that camera. The silhouette shapes come from a
 * texture that Sylwetki generates procedurally once.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GarvoRia
{
    /// <summary>
    /// Pas dalekiej sylwetki terenu wokół kamery, trzymany na poziomie ziemi.</summary>
    [DefaultExecutionOrder(1000)]
    public class Horyzont : MonoBehaviour
    {
        /// <summary>
        /// The argument after this flag is either "off" or a comma-separated list of key=value
        /// floats, for example "sila=0.5,dal=4", which V looks up by key.
        /// </summary>
        public const string Flaga = "-garvoria-horyzont";

        /// <summary>
        /// N columns around the circle and Rzedow vertex rows per column; the mesh stores N+1
        /// columns so the ring closes on a duplicate of the first.
        /// </summary>
        private const int N = 240, Rzedow = 5;
        /// <summary>
        /// Stays null when the flag is absent or has no argument, so every V call then returns its
        /// default.
        /// </summary>
        private static Dictionary<string, float> cli;
        /// <summary>
        /// parsed and zasobyProba make Cli and Zasoby run their work only once per process, so a
        /// missing shader is reported once.
        /// </summary>
        private static bool parsed, off, zasobyProba;
        /// <summary>
        /// The single persistent instance, reused across route loads and cleared in OnDestroy.
        /// </summary>
        private static Horyzont inst;
        private static Shader sh;
        private static Texture2D sylwetki;

        private Material mat;
        private Mesh mesh;
        private readonly List<Terrain> tereny = new List<Terrain>();
        /// <summary>
        /// Arrays ending in Cel hold the latest sampled targets per column; the matching arrays
        /// without the suffix hold values eased toward them every frame.
        /// </summary>
        private readonly float[] wys = new float[N], cel = new float[N],
            maska = new float[N], maskaCel = new float[N];
        private readonly float[] skala = new float[N], skalaCel = new float[N],
            grunt = new float[N], gruntCel = new float[N];
        private float jezWys = 0.5f;
        private Vector3[] wierz;
        private Color32[] barwy;
        private bool aktywny, pierwszy;
        /// <summary>
        /// Next column to sample; it wraps at N, so successive batches sweep around the whole
        /// circle.
        /// </summary>
        private int kursor;

        private static void Cli()
        {
            if (parsed) return;
            parsed = true;
            // With RealizmObrazu off, the band is disabled whatever the flag says.
            if (!RealizmObrazu.Wlaczony) { off = true; return; }
            string[] a = System.Environment.GetCommandLineArgs();
            int i = System.Array.IndexOf(a, Flaga);
            if (i < 0 || i + 1 >= a.Length) return;
            if (a[i + 1] == "off") { off = true; Debug.Log("[horyzont] " + Flaga + " off"); return; }
            cli = new Dictionary<string, float>();
            foreach (string p in a[i + 1].Split(','))
            {
                string[] kv = p.Split('=');
                float v;
                // Malformed pairs are skipped. Invariant culture makes "0.5" parse on any system
                // locale, and a repeated key keeps its last value.
                if (kv.Length == 2 &&
                    float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                    cli[kv[0].Trim()] = v;
            }
            Debug.Log("[horyzont] " + Flaga + " " + a[i + 1] + " (kluczy: " + cli.Count + ")");
        }
        private static float V(string klucz, float d)
        {
            float v;
            return cli != null && cli.TryGetValue(klucz, out v) ? v : d;
        }

        /// <summary>Włącza pas dla wczytanej trasy, o ile mapa nie ma własnego dalekiego planu.</summary>
        public static void PoWczytaniu(string routeId)
        {
            Cli();
            // The previous route's band is switched off first, so any early return below leaves
            // nothing drawn instead of stale terrain.
            if (inst != null) { inst.aktywny = false; inst.tereny.Clear(); }
            if (off || BramevelPlatforma.Mobilna || string.IsNullOrEmpty(routeId) ||
                routeId == "wulkan" || MainMenuController.CurrentChip < (int)V("chip", 1f) || !Zasoby()) return;
            Scene sc = SceneManager.GetSceneByName("World_" + routeId);
            if (!sc.IsValid() || !sc.isLoaded) return;
            List<Terrain> lista = new List<Terrain>();
            foreach (GameObject g in sc.GetRootGameObjects())
            {
                // Only root objects are checked, and a Panorama or Gory root aborts even after
                // terrains were already collected from earlier roots.
                if (g.name.StartsWith("Panorama") || g.name.StartsWith("Gory"))
                {
                    Debug.Log("[horyzont] " + routeId + ": mapa ma własny daleki plan (" + g.name + "), pas zostaje wyłączony");
                    return;
                }
                lista.AddRange(g.GetComponentsInChildren<Terrain>(true));
            }
            if (lista.Count == 0) return;
            if (inst == null)
            {
                GameObject go = new GameObject("~Horyzont");
                // The host object survives scene loads, so later calls reuse inst instead of
                // creating another.
                DontDestroyOnLoad(go);
                inst = go.AddComponent<Horyzont>();
            }
            inst.Start0(lista, routeId);
        }

        private static bool Zasoby()
        {
            // The first result is cached, so a failed load is not retried.
            if (zasobyProba) return sh != null;
            zasobyProba = true;
            sh = Resources.Load<Shader>("Horyzont/GarvoRiaHoryzont");
            if (sh == null || !sh.isSupported)
            {
                Debug.LogWarning("[horyzont] brak shadera Resources/Horyzont/GarvoRiaHoryzont");
                sh = null;
                return false;
            }
            sylwetki = Sylwetki();
            return true;
        }

        /// <summary>Tekstura sylwetek: kanał R - dalsze pasmo, kanał G - bliższe korony i szczyty.</summary>
        private static Texture2D Sylwetki()
        {
            // Fixed seed, so the texture is identical on every run.
            System.Random rnd = new System.Random(4711);
            // h is the far range height per texel column and blH the near layer, both as fractions
            // of the texture height.
            float[] h = new float[4096], blH = new float[4096];
            // Stamps a bump into blH centred at cx with half-width bs, rising from dol at the
            // edges to gora at the centre. Profiles with wykl below 1.5 use the weight directly;
            // otherwise its square root gives a rounder top. For bs=10, wykl=2, di=5: w=0.75, sqrt
            // 0.866, y=dol+0.866*(gora-dol).
            void Korona(int cx, float bs, float dol, float gora, float wykl)
            {
                for (int di = -(int)bs; di <= (int)bs; di++)
                {
                    // Wraps the index both ways so stamps crossing the texture edge continue on
                    // the other side, matching the horizontal Repeat wrap.
                    int px = ((cx + di) % 4096 + 4096) % 4096;
                    float w = 1f - Mathf.Pow(Mathf.Abs(di / bs), wykl);
                    if (w <= 0f) continue;
                    float y = dol + (gora - dol) * (wykl < 1.5f ? w : Mathf.Sqrt(w));
                    if (y > blH[px]) blH[px] = y;
                }
            }
            float[] okl = new float[4096];
            for (int i = 0; i < 4096; i++)
            {
                // Every sine uses an integer frequency over the full circle, so h and okl meet
                // seamlessly at the wrap.
                float f = i / 4096f * Mathf.PI * 2f;
                h[i] = 0.27f +
                    0.06f * Mathf.Sin(f * 2 + 0.7f) + 0.04f * Mathf.Sin(f * 5 + 2.1f) +
                    0.022f * Mathf.Sin(f * 13 + 4f) + 0.01f * Mathf.Sin(f * 41 + 1.3f) +
                    0.007f * Mathf.Sin(f * 97 + 0.2f) + 0.004f * Mathf.Sin(f * 211);
                float o = 0.5f + 0.5f * (0.55f * Mathf.Sin(f * 3 + 1.9f) +
                    0.3f * Mathf.Sin(f * 7 + 0.4f) + 0.15f * Mathf.Sin(f * 12 + 2.7f));
                // okl is a 0..1 coverage mask: 0 where o is at most 0.5, 1 from 0.62 up,
                // smoothstepped between.
                okl[i] = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.5f, 0.62f, o));
                // The near layer starts as a low band only where coverage is above zero.
                blH[i] = okl[i] * (0.36f + 0.03f * Mathf.Sin(f * 53) + 0.02f * Mathf.Sin(f * 131 + 1f));
            }
            // ostre szczyty
            for (int i = 0; i < 1500; i++)
            {
                int ce = rnd.Next(4096);
                float half = 2.5f + 5f * (float)rnd.NextDouble(), peak = 0.015f + 0.05f * (float)rnd.NextDouble();
                for (int d = -(int)half; d <= (int)half; d++)
                {
                    int px = ((ce + d) % 4096 + 4096) % 4096;
                    // Parabolic peak of half-width half, topped at h[ce]-0.01+peak; Max means
                    // peaks only raise the ridge.
                    float ww = 1f - (d / half) * (d / half);
                    if (ww > 0) h[px] = Mathf.Max(h[px], h[ce] - 0.01f + peak * Mathf.Sqrt(ww));
                }
            }
            for (int i = 0; i < 840; i++)
            {
                int ce = rnd.Next(4096);
                // Large crowns are placed only where coverage is at least 0.6.
                if (okl[ce] >= 0.6f)
                    Korona(ce, 7f + 13f * (float)rnd.NextDouble(), 0.34f, 0.46f + 0.22f * (float)rnd.NextDouble(), 2f);
            }
            for (int i = 0; i < 92; i++)
            {
                int ce = rnd.Next(4096);
                bool top = okl[ce] > 0.5f;
                // Centres off coverage are kept with probability 0.2, giving isolated tall shapes
                // rising from near the bottom.
                if (!top && rnd.NextDouble() < 0.8) continue;
                float peak = top ? 0.56f + 0.24f * (float)rnd.NextDouble() : 0.38f + 0.22f * (float)rnd.NextDouble();
                Korona(ce, 4.5f + 4.5f * (float)rnd.NextDouble(),
                    top ? 0.36f : 0.02f, peak, rnd.NextDouble() < 0.5 ? 1.3f : 2.6f);
            }
            for (int i = 0; i < 52; i++)
            {
                int ce = rnd.Next(4096);
                // Low crowns only in sparse areas, filling gaps in the near layer.
                if (okl[ce] <= 0.2f)
                    Korona(ce, 5f + 9f * (float)rnd.NextDouble(), 0.02f, 0.22f + 0.2f * (float)rnd.NextDouble(), 2f);
            }

            int pCel = 0;
            // Up to 400 random tries to find up to 3 quiet stretches, each 170 texels with okl no
            // more than 0.15.
            for (int probe = 0; probe < 400 && pCel < 3; probe++)
            {
                int p0 = rnd.Next(4096);
                bool cichy = true;
                for (int d = 0; d < 170; d++)
                    if (okl[(p0 + d) % 4096] > 0.15f) { cichy = false; break; }
                if (!cichy) continue;
                float pos = p0 + 8;
                for (int peak = 0; peak < 6; peak++)
                {
                    int half = 12 + rnd.Next(12);
                    float topV = 0.09f + 0.05f * (float)rnd.NextDouble();
                    float card = topV + 0.06f + 0.05f * (float)rnd.NextDouble();
                    for (int d = 0; d < half; d++)
                    {
                        // u is 0 at the peak centre and 1 at its ends, so the Lerp gives card in
                        // the middle and topV at the sides.
                        float u = Mathf.Abs(d - half * 0.5f) / (half * 0.5f);
                        int px = (int)(pos + d) % 4096;
                        blH[px] = Mathf.Max(blH[px], Mathf.Lerp(card, topV, u));
                    }
                    pos += half + 2 + rnd.Next(10);
                    // Only in the first quiet stretch, after the third peak, a sharp summit and a
                    // lower second summit are inserted and pos skips 34 texels past them.
                    if (peak == 2 && pCel == 0)
                    {
                        for (int d = 0; d < 9; d++)
                        {
                            int px = (int)(pos + d) % 4096;
                            float u = Mathf.Abs(d - 4f) / 4f;
                            blH[px] = Mathf.Max(blH[px], Mathf.Lerp(0.78f, 0.46f, Mathf.Clamp01(u * 1.6f))); // ostry wierzchołek
                        }
                        for (int d = 9; d < 30; d++)
                        {
                            int px = (int)(pos + d) % 4096;
                            float u = Mathf.Abs(d - 19.5f) / 10.5f;
                            blH[px] = Mathf.Max(blH[px], Mathf.Lerp(0.36f, 0.24f, u)); // niższy drugi szczyt
                        }
                        pos += 34;
                    }
                }
                pCel++;
            }

            Color32[] px32 = new Color32[4096 * 128];
            for (int row = 0; row < 128; row++)
            {
                // y is the row centre as a fraction of the height, with row 0 lowest in value.
                float y = (row + 0.5f) / 128;
                for (int x = 0; x < 4096; x++)
                    px32[row * 4096 + x] = new Color32(
                        (byte)(Mathf.Clamp01((h[x] - y) * 128 + 0.5f) * 255),
                        (byte)(Mathf.Clamp01((blH[x] - y) * 128 + 0.5f) * 255), 0, 255);
            }
            // Linear (non-sRGB) data with mipmaps; U repeats around the circle while V clamps at
            // top and bottom.
            Texture2D t = new Texture2D(4096, 128, TextureFormat.RGBA32, true, true)
            { name = "HoryzontSylwetki", wrapModeU = TextureWrapMode.Repeat,
              wrapModeV = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear,
              anisoLevel = 4, hideFlags = HideFlags.HideAndDontSave };
            t.SetPixels32(px32);
            // Generates mipmaps and marks the texture non-readable, dropping the CPU copy, so it
            // cannot be edited after this.
            t.Apply(true, true);
            return t;
        }

        private void Start0(List<Terrain> lista, string routeId)
        {
            tereny.Clear();
            tereny.AddRange(lista);
            // Created once and reused; later routes only refresh its parameters.
            if (mat == null)
                mat = new Material(sh) { name = "Horyzont", hideFlags = HideFlags.HideAndDontSave };
            mat.SetTexture("_Sylwetki", sylwetki);
            float ciemnoD = Mathf.Clamp01(V("ciemnoD", 0.14f));
            float ciemnoB = Mathf.Clamp01(V("ciemnoB", 0.3f));
            // Red is darkened most and blue least, giving a bluish tint; ciemnoD=0.14 gives (0.86,
            // 0.899, 0.947).
            mat.SetColor("_BarwaDal", new Color(1 - ciemnoD, 1 - ciemnoD * 0.72f, 1 - ciemnoD * 0.38f, 1));
            mat.SetColor("_BarwaBlisko", new Color(1 - ciemnoB, 1 - ciemnoB * 0.76f, 1 - ciemnoB * 0.8f, 1));
            // Far-shore mode applies only to routes in DrugiBrzegTrasy, unless the jezioro
            // override is 0.5 or below.
            drugiBrzeg = DrugiBrzegTrasy.Contains(routeId) && V("jezioro", 1f) > 0.5f;
            jezWys = Mathf.Clamp(V("jezWys", 0.5f), 0.1f, 1.95f);
            mat.SetVector("_ParJez", new Vector4(Mathf.Clamp01(V("jezCiemno", 1f)), 0, 0, 0));
            // Resets scale and ground so a lake from a previous route does not carry over.
            for (int i = 0; i < N; i++) { skala[i] = skalaCel[i] = 1f; grunt[i] = gruntCel[i] = 1f; }
            if (mesh == null) Siatka();
            // Makes the next LateUpdate sample every column and snap to it without easing.
            pierwszy = true;
            aktywny = true;
            Debug.Log(string.Format("[horyzont] {0}: pas dalekiego planu włączony, {1} kafli terenu", routeId, tereny.Count)
                + (drugiBrzeg ? string.Format(", drugi brzeg jeziora (pas {0:0.##})", jezWys) : "")
                + (cli != null ? string.Format(" [CLI {0}]", cli.Count) : ""));
        }
        /// <summary>Siatka pasa: 240 kolumn w 5 rzędach.</summary>
        private void Siatka()
        {
            // The extra column repeats column 0's data in LateUpdate but has u=1, so the texture
            // wraps without a seam.
            int kolumn = N + 1;
            wierz = new Vector3[kolumn * Rzedow];
            barwy = new Color32[kolumn * Rzedow];
            Vector2[] uv = new Vector2[kolumn * Rzedow];
            for (int r = 0; r < Rzedow; r++)
                for (int i = 0; i < kolumn; i++)
                {
                    // Vertex positions carry only the column height; u gives the direction around
                    // the ring and v the row index.
                    uv[r * kolumn + i] = new Vector2((float)i / N, r);
                    barwy[r * kolumn + i] = new Color32(128, 255, 255, 255);
                }
            List<int> idx = new List<int>(N * 6 * 3);
            // Triangles cover only the row pairs 0-1, 1-2 and 3-4; the pair 2-3 is left open.
            foreach (int r in new[] { 0, 1, 3 })
                for (int i = 0; i < N; i++)
                {
                    int a = r * kolumn + i, b = a + 1, c = a + kolumn, d = c + 1;
                    idx.Add(a); idx.Add(c); idx.Add(b);
                    idx.Add(b); idx.Add(c); idx.Add(d);
                }
            mesh = new Mesh { name = "Horyzont", hideFlags = HideFlags.HideAndDontSave };
            mesh.MarkDynamic();
            mesh.vertices = wierz;
            mesh.uv = uv;
            mesh.colors32 = barwy;
            mesh.SetTriangles(idx, 0);
            // Huge bounds, because the vertex data does not reflect where the band appears, so it
            // is never culled.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 200000);
        }
        /// <summary>
        /// Picks the terrain tile whose footprint, inset 4 units, is nearest to p in XZ, clamps p
        /// into it and samples its height. For a tile spanning x 0..1000, p.x=1200 samples at 996.
        /// Returns p.y when no valid tile exists.
        /// </summary>
        private float Ziemia(Vector3 p)
        {
            Terrain best = null;
            float bd = float.MaxValue;
            Vector3 bestP = p;
            foreach (Terrain t in tereny)
            {
                if (t == null || t.terrainData == null) continue;
                Vector3 o = t.transform.position, s = t.terrainData.size;
                Vector3 cp = new Vector3(Mathf.Clamp(p.x, o.x + 4, o.x + s.x - 4), 0,
                    Mathf.Clamp(p.z, o.z + 4, o.z + s.z - 4));
                float d = (cp.x - p.x) * (cp.x - p.x) + (cp.z - p.z) * (cp.z - p.z);
                // A point already inside a tile has distance under 0.01 and stops the search
                // early.
                if (d < bd) { bd = d; best = t; bestP = cp; if (d < 0.01f) break; }
            }
            return best != null ? best.SampleHeight(bestP) + best.transform.position.y : p.y;
        }

        private void LateUpdate()
        {
            if (!aktywny)
                return;
            Camera cam = KameraSwiata.Glowna();
            if (cam == null || !cam.isActiveAndEnabled) return;
            // Beyond a 3000 far plane the real terrain reaches far enough, so nothing is drawn.
            if (cam.farClipPlane > 3000f) return;
            // Estimates visible distance from fog: the end distance for linear fog, 3/density for
            // exponential and 1.73/density for exponential squared, each where fog reaches about
            // 95 percent. Without fog it uses 5000.
            float viewDist = RenderSettings.fog
                ? (RenderSettings.fogMode == FogMode.Linear ? RenderSettings.fogEndDistance
                : RenderSettings.fogMode == FogMode.Exponential ? 3f / Mathf.Max(RenderSettings.fogDensity, 1e-5f)
                : 1.73f / Mathf.Max(RenderSettings.fogDensity, 1e-5f)) : 5000f;
            // Strength ramps from 0 at a view distance of 450 to full at 800; at 625 it is 0.5
            // times the sila override.
            float silaK = V("sila", 1f) * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(450f, 800f, viewDist));
            if (silaK <= 0.01f) return;
            mat.SetVector("_Par", new Vector4(silaK, V("wys", 1.6f),
                Mathf.Round(V("dal", 5f)), Mathf.Round(V("blisko", 4f))));
            Vector3 cp = cam.transform.position;
            // The ring sits at 96.5 percent of the far plane, just inside clipping.
            float r = cam.farClipPlane * 0.965f;
            // Heights never drop below this floor; a far plane of 2000 gives r=1930 and a floor
            // 6.755 below the camera.
            float floorY = cp.y - r * 0.0035f;

            // After the first frame, 16 columns per frame refresh the whole circle every 15
            // frames.
            int batch = pierwszy ? N : 16;
            for (int k = 0; k < batch; k++)
            {
                int i = kursor;
                kursor = (kursor + 1) % N;
                float ang = (i / (float)N) * Mathf.PI * 2f;
                Vector3 q = new Vector3(cp.x + Mathf.Cos(ang) * r, cp.y,
                    cp.z + Mathf.Sin(ang) * r);
                float t = Ziemia(q);
                float wl = Woda.Lustro(q);
                // Lustro returns NaN where there is no water; a column counts as water only when
                // the ground lies more than 0.15 below the surface.
                bool isWater = !float.IsNaN(wl) && t < wl - 0.15f;
                if (isWater && drugiBrzeg)
                {
                    // Far-shore columns stand at water level with the jezWys height scale and a
                    // ground flag of 0.
                    cel[i] = wl;
                    maskaCel[i] = 1f;
                    skalaCel[i] = jezWys;
                    gruntCel[i] = 0f;
                }
                else
                {
                    // Open water without far-shore mode sits at least at water level or just below
                    // the camera and gets mask 0 to hide it.
                    cel[i] = Mathf.Max(isWater ? Mathf.Max(wl, cp.y - 0.3f) : t, floorY);
                    maskaCel[i] = isWater ? 0f : 1f;
                    skalaCel[i] = 1f;
                    gruntCel[i] = 1f;
                }
            }
            // Frame-rate independent easing: at 60 fps alpha is about 0.08 per frame.
            float alpha = pierwszy ? 1f : 1f - Mathf.Exp(-Time.unscaledDeltaTime * 5f);
            // The mesh is uploaded only on every fourth frame, apart from the first.
            bool regeneruj = pierwszy || (Time.frameCount & 3) == 0;
            pierwszy = false;

            int kolumn = N + 1;
            for (int i = 0; i < N; i++)
            {
                float w = 0f, m = 1f, sk = 0f, gr = 0f;
                // Weights 0.13+0.22+0.3+0.22+0.13 sum to 1, so averages keep their scale; the mask
                // takes the minimum, so water in any of five columns hides the centre.
                for (int t = -2; t <= 2; t++)  // rozmycie po sąsiednich kolumnach
                {
                    int j = (i + t + N) % N;
                    float wag = t == 0 ? 0.3f : Mathf.Abs(t) == 1 ? 0.22f : 0.13f;
                    w += cel[j] * wag;
                    sk += skalaCel[j] * wag;
                    gr += gruntCel[j] * wag;
                    m = Mathf.Min(m, maskaCel[j]);
                }
                wys[i] = Mathf.Lerp(wys[i], w, alpha);
                maska[i] = Mathf.Lerp(maska[i], m, alpha);
                skala[i] = Mathf.Lerp(skala[i], sk, alpha);
                grunt[i] = Mathf.Lerp(grunt[i], gr, alpha);
            }
            for (int seg = 0; seg <= N; seg++)
            {
                int i = seg % N;
                // A 1-2-1 blend of neighbouring masks divided by 4 softens the band's edges.
                byte a = (byte)(Mathf.Clamp01((maska[(i - 1 + N) % N] + maska[i] * 2 + maska[(i + 1) % N]) * 0.25f) * 255);
                // The scale is halved so values up to 2 fit a byte, which is why jezWys is clamped
                // to 1.95.
                byte ag = (byte)(Mathf.Clamp01(skala[i] * 0.5f) * 255 + 0.5f);
                byte gb = (byte)(Mathf.Clamp01(grunt[i]) * 255 + 0.5f);
                for (int rz = 0; rz < Rzedow; rz++)
                {
                    wierz[rz * kolumn + seg] = new Vector3(0f, wys[i], 0f);
                    barwy[rz * kolumn + seg] = new Color32(ag, gb, 255, a);
                }
            }
            // The arrays are refreshed every frame but sent to the GPU only when regeneruj is set.
            if (regeneruj)
            {
                mesh.vertices = wierz;
                mesh.colors32 = barwy;
            }
            // Bounds are re-centred on the camera each frame, since drawing happens relative to
            // it.
            mesh.bounds = new Bounds(cp, Vector3.one * 200000);
            // Drawn only for this camera, with no shadows cast and no shadows received.
            Graphics.DrawMesh(mesh, Matrix4x4.identity, mat, 0, cam, 0, null, UnityEngine.Rendering.ShadowCastingMode.Off, false);
        }

        /// <summary>
        /// Clears the static reference only if it still points to this instance.
        /// </summary>
        private void OnDestroy() { if (inst == this) inst = null; }

        /// <summary>
        /// Routes whose open water is drawn as a distant far shore rather than hidden.
        /// </summary>
        private static readonly HashSet<string> DrugiBrzegTrasy = new HashSet<string>
        {
            "charzykowy"
        };
        private bool drugiBrzeg;
    }
}
