/*
 * After a route scene loads, builds a top-down water height map. It draws every enabled water mesh
 * with a mask shader into a float texture over a square that covers the route plus a margin, then
 * reads the result back into a float array and a coarse presence grid. The same load step reads
 * optional command-line tuning and swaps water materials for copies that use the project's own
 * shader; the copies are cached per source material for the whole process. It also creates one
 * persistent component, which enqueues an empty URP pass for the main Base camera whenever water
 * is near. Lustro and PodWoda give NaN and false until PoWczytaniu has built the map.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using GarvoRia.Core;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace GarvoRia
{
    /// <summary>
    /// Woda trasy: mapa wysokości lustra wyliczona z geometrii wody, podmiana materiałów tafli
    /// na własny shader i pass, który każe kamerze przygotować głębię i kolor sceny.
    /// </summary>
    public class Woda : MonoBehaviour
    {
        /// <summary>
        /// Suffix given to replacement material names; a material whose name ends with it counts as
        /// already swapped.
        /// </summary>
        private const string Dopisek = " (woda)";

        /// <summary>Opcja linii poleceń: "-garvoria-woda off" albo lista klucz=wartość rozdzielona przecinkami, np. chip=3,fala=0.2.</summary>
        public const string Flaga = "-garvoria-woda";

        /// <summary>
        /// Materials with these shaders get replaced; ShaderyMapy below adds two more shaders whose
        /// surfaces feed the map but are never swapped.
        /// </summary>
        private static readonly HashSet<string> Shadery = new HashSet<string>
        {
            "GarvoRia/Water", "GarvoRia/WaterShore", "Custom/Water"
        };

        /// <summary>
        /// Route ids treated as sea, which changes the defaults for waves, foam and transparency.
        /// </summary>
        private static readonly HashSet<string> Morze = new HashSet<string> { "puck", "pmsopot", "gdmaraton", "chgdansk" };

        /// <summary>
        /// Parsed key=value pairs from the flag; stays null when the flag is absent or "off", so V
        /// falls back to its defaults.
        /// </summary>
        private static Dictionary<string, float> cli;
        /// <summary>
        /// parsed makes Cli run once per process; off disables both the map and the material swap.
        /// </summary>
        private static bool parsed, off;
        private static Woda inst;
        private static Shader sh;
        private static Texture2D zmarszczki;
        /// <summary>
        /// The shader load is attempted once; after a failure Zasoby keeps returning false without
        /// retrying.
        /// </summary>
        private static bool zasobyProba;

        /// <summary>
        /// Source material to its replacement, kept across routes so a source material shared by
        /// many surfaces gets a single copy.
        /// </summary>
        private static readonly Dictionary<Material, Material> podmiana = new Dictionary<Material, Material>();

        // ==========================================================
        // Mapa wody z geometrii
        // ==========================================================

        private static readonly HashSet<string> ShaderyMapy = new HashSet<string>
        {
            "GarvoRia/Water", "GarvoRia/WaterShore", "Custom/Water",
            "GarvoRia/WaterStream", "GarvoRia/Woda",
        };

        /// <summary>
        /// Row-major mapaN by mapaN heights, indexed kz * mapaN + kx, NaN where there is no water,
        /// null when no map exists.
        /// </summary>
        private static float[] mapaWys;
        private static int mapaN;
        /// <summary>
        /// World x and z of the map square's corner, and its side length.
        /// </summary>
        private static float mapaX0, mapaZ0, mapaBok;

        // Komórki mapy zawierające choć jeden piksel wody, grubiej niż sama mapa (około 128 m na
        // komórkę): szybka odpowiedź, czy w pobliżu kamery jest w ogóle jakaś woda.
        private static bool[] gruba;
        private static int grubaN;

        /// <summary>Wysokość lustra wody z mapy nad punktem w świecie; NaN poza wodą albo poza mapą.</summary>
        public static float Lustro(Vector3 p)
        {
            if (mapaWys == null) return float.NaN;
            // Example: with mapaBok 10240 and mapaN 1024 each cell is 10 m, so a point 55 m east
            // of mapaX0 lands in cell 5; the int cast truncates toward zero.
            int kx = (int)((p.x - mapaX0) / mapaBok * mapaN);
            int kz = (int)((p.z - mapaZ0) / mapaBok * mapaN);
            if (kx < 0 || kz < 0 || kx >= mapaN || kz >= mapaN) return float.NaN;
            return mapaWys[kz * mapaN + kx];
        }

        /// <summary>Czy punkt leży więcej niż 15 cm pod lustrem wody.</summary>
        public static bool PodWoda(Vector3 p)
        {
            float h = Lustro(p);
            // The 0.15 m margin keeps points at the surface or just below it from counting as
            // submerged.
            return !float.IsNaN(h) && p.y < h - 0.15f;
        }

        /// <summary>
        /// Returns the number of water pixels, -1 when the mask shader is missing or unsupported or
        /// the path is null or shorter than 10 m, and -2 when no active water renderer exists.
        /// mapaWys is cleared first so that a failed build leaves no stale map.
        /// </summary>
        private static int MapaWody(Scene scena, RoadPath path)
        {
            // Bez shadera maski albo bez trasy nie ma mapy wody.
            mapaWys = null;
            Shader psh = Resources.Load<Shader>("Pobocze/GarvoRiaMaskaJezdni");
            if (psh == null || !psh.isSupported || path == null || path.TotalLength < 10f)
                return -1;
            var wody = new List<Renderer>();
            foreach (var ro in scena.GetRootGameObjects())
                foreach (var mr in ro.GetComponentsInChildren<MeshRenderer>(true))
                {
                    var m = mr.sharedMaterial;
                    // Only the renderer's first material decides inclusion, and the renderer must
                    // be enabled and active in the hierarchy.
                    if (m != null && m.shader != null && ShaderyMapy.Contains(m.shader.name) && mr.enabled && mr.gameObject.activeInHierarchy)
                        wody.Add(mr);
                }
            if (wody.Count == 0) return -2;

            float L = path.TotalLength;
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            // Extent is taken from samples every 100 m, so it is approximate; the margin added
            // below covers the gap.
            for (float d = 0f; d < L; d += 100f)
            {
                path.Sample(d, out Vector3 p, out _);
                if (p.x < minX) minX = p.x; if (p.x > maxX) maxX = p.x;
                if (p.z < minZ) minZ = p.z; if (p.z > maxZ) maxZ = p.z;
            }
            // The side is the larger extent plus 2200, which gives 1100 on each side. A route
            // spanning 8000 by 3000 gives a side of 10200 and cells of about 10 m.
            mapaBok = Mathf.Max(maxX - minX, maxZ - minZ) + 2200f;
            mapaX0 = (minX + maxX) * 0.5f - mapaBok * 0.5f;
            mapaZ0 = (minZ + maxZ) * 0.5f - mapaBok * 0.5f;
            // The resolution is fixed, so the cell size grows with the route's extent.
            mapaN = 1024;

            var mat = new Material(psh) { hideFlags = HideFlags.HideAndDontSave };
            var rt1 = RenderTexture.GetTemporary(mapaN, mapaN, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
            var rt2 = RenderTexture.GetTemporary(mapaN, mapaN, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
            var cb = new CommandBuffer { name = "LR Woda mapa" };
            cb.SetRenderTarget(rt1);
            cb.ClearRenderTarget(false, true, Color.clear);
            // Gives the mask shader the window origin and the reciprocal of its side as a global
            // vector.
            cb.SetGlobalVector("_LRMaskaOkno", new Vector4(mapaX0, mapaZ0, 1f / mapaBok, 0f));
            foreach (var r in wody)
                for (int s = r.sharedMaterials.Length, m = 0; m < s; m++) cb.DrawRenderer(r, mat, m, 0);
            Graphics.ExecuteCommandBuffer(cb);
            cb.Release();
            Graphics.Blit(rt1, rt2);
            // ReadPixels reads from RenderTexture.active, so the previous active texture is saved
            // here and restored afterwards.
            var akt = RenderTexture.active;
            RenderTexture.active = rt2;
            var tex = new Texture2D(mapaN, mapaN, TextureFormat.RGBAFloat, false, true);
            tex.ReadPixels(new Rect(0, 0, mapaN, mapaN), 0, 0);
            // Four floats per pixel: R is the water mask and B is the surface height.
            var raw = tex.GetRawTextureData<float>();
            mapaWys = new float[mapaN * mapaN];
            // Fine cells per coarse cell, chosen so a coarse cell is about 128 m. With 10 m cells
            // this rounds 12.8 to 13, and grubaN = (1024 + 12) / 13 = 79.
            int bok = Mathf.Max(1, Mathf.RoundToInt(128f / (mapaBok / mapaN)));
            grubaN = (mapaN + bok - 1) / bok;
            gruba = new bool[grubaN * grubaN];
            int liczba = 0;
            for (int i = 0; i < mapaWys.Length; i++)
            {
                bool maska = raw[i * 4] > 0.5f;
                mapaWys[i] = maska ? raw[i * 4 + 2] : float.NaN;
                if (maska)
                {
                    liczba++;
                    // i / mapaN is the row (z) and i % mapaN the column (x); each is divided by
                    // bok to find the coarse cell.
                    gruba[(i / mapaN / bok) * grubaN + (i % mapaN) / bok] = true;
                }
            }
            RenderTexture.active = akt;
            RenderTexture.ReleaseTemporary(rt1);
            RenderTexture.ReleaseTemporary(rt2);
            // Only the arrays outlive this call; the readback texture and the mask material are
            // destroyed.
            UnityEngine.Object.Destroy(tex);
            UnityEngine.Object.Destroy(mat);
            return liczba;
        }

        /// <summary>Czy w promieniu r od punktu leży choć jedna gruba komórka z wodą. Bez mapy zawsze tak.</summary>
        private static bool WodaWPoblizu(Vector3 p, float r)
        {
            // With no map, water counts as near, so the pass is still requested.
            if (mapaWys == null || gruba == null) return true;
            float bok = mapaBok / grubaN;
            // The square [p - r, p + r] is clamped to the grid; a square entirely off one side
            // leaves x0 > x1 or z0 > z1, the loops never run, and the result is false.
            int x0 = Mathf.Max(0, Mathf.FloorToInt((p.x - r - mapaX0) / bok));
            int x1 = Mathf.Min(grubaN - 1, Mathf.FloorToInt((p.x + r - mapaX0) / bok));
            int z0 = Mathf.Max(0, Mathf.FloorToInt((p.z - r - mapaZ0) / bok));
            int z1 = Mathf.Min(grubaN - 1, Mathf.FloorToInt((p.z + r - mapaZ0) / bok));
            for (int z = z0; z <= z1; z++)
                for (int x = x0; x <= x1; x++)
                    if (gruba[z * grubaN + x]) return true;
            return false;
        }

        // ==========================================================
        // Wczytanie trasy: podmiana tafli, pass, zmarszczki
        // ==========================================================

        private static void Cli()
        {
            if (parsed) return;
            parsed = true;
            // With RealizmObrazu.Wlaczony false, water is switched off regardless of the flag.
            if (!RealizmObrazu.Wlaczony) { off = true; return; }
            string[] argv = Environment.GetCommandLineArgs();
            int k = Array.IndexOf(argv, Flaga);
            // The flag needs a following value; as the last argument it is ignored.
            if (k < 0 || k + 1 >= argv.Length) return;
            if (argv[k + 1] == "off")
            {
                off = true;
                Debug.Log("[woda] " + Flaga + " off (woda z paczki mapy)");
                return;
            }
            cli = new Dictionary<string, float>();
            // "chip=3,fala=0.2" gives chip 3 and fala 0.2. Parts without exactly one '=' or with
            // an unparsable number are dropped, numbers use the invariant culture, and a repeated
            // key keeps its last value.
            foreach (var kv in argv[k + 1].Split(','))
            {
                var pr = kv.Split('=');
                if (pr.Length == 2 && float.TryParse(pr[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float v1))
                    cli[pr[0].Trim()] = v1;
            }
            Debug.Log("[woda] " + Flaga + " " + argv[k + 1] + " (kluczy: " + cli.Count + ")");
        }

        private static float V(string klucz, float d) { return cli != null && cli.TryGetValue(klucz, out var v) ? v : d; }

        private static bool Zasoby()
        {
            if (zasobyProba) return sh != null;
            zasobyProba = true;
            sh = Resources.Load<Shader>("Woda/GarvoRiaWoda");
            if (sh == null || !sh.isSupported)
            {
                Debug.LogWarning("[woda] brak shadera Resources/Woda/GarvoRiaWoda: woda z paczki zostaje");
                sh = null;
                return false;
            }
            // The ripple texture is built only once the shader has been accepted.
            zmarszczki = Zmarszczki();
            return true;
        }

        /// <summary>Zmarszczki jako normalne wody zapisane w teksturze: zawijająca się N=256, deterministyczne ziarno, liczona raz na proces.</summary>
        private static Texture2D Zmarszczki()
        {
            const int N = 256;
            var t = new Texture2D(N, N, TextureFormat.RGB24, true, true)
            {
                name = "WodaZmarszczki", wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Trilinear, anisoLevel = 4, hideFlags = HideFlags.HideAndDontSave,
            };
            const int W = 12;
            // A fixed seed makes the texture identical on every run.
            var rng = new System.Random(1911);
            int[] ku = new int[W], kv = new int[W]; float[] a = new float[W], faz = new float[W];
            for (int i = 0; i < W; i++)
            {
                // Frequencies run 1, 1, 2, 2 … 6, 6. Rounding the direction to integers keeps
                // every wave periodic over one tile, so the Repeat wrap mode shows no seam.
                int mod = 1 + i / 2;
                float kat = (float)rng.NextDouble() * Mathf.PI * 2f;
                ku[i] = Mathf.RoundToInt(Mathf.Cos(kat) * mod);
                kv[i] = Mathf.RoundToInt(Mathf.Sin(kat) * mod);
                if (ku[i] == 0 && kv[i] == 0) ku[i] = mod; // zerowy kierunek: fala wzdłuż u
                // Amplitude falls with index: 1 for i = 0, about 0.14 for i = 11.
                a[i] = 1f / (1f + i * 0.55f);
                faz[i] = (float)rng.NextDouble() * Mathf.PI * 2f;
            }
            var px = new Color32[N * N];
            for (int v = 0; v < N; v++)
            for (int u = 0; u < N; u++)
            {
                float fu = u / (float)N, fv = v / (float)N;
                float dx = 0f, dz = 0f;
                for (int i = 0; i < W; i++)
                {
                    // Each term is the derivative of a sine wave, so dx and dz build the
                    // height-field gradient along u and v, apart from a constant 2π factor.
                    float m = Mathf.Cos(Mathf.PI * 2f * (ku[i] * fu + kv[i] * fv) + faz[i]) * a[i];
                    dx += m * ku[i];
                    dz += m * kv[i];
                }
                // Gradient skalowany przez 0.22: zmarszczki mają być małe, nie bryłowe.
                var n = new Vector3(-dx * 0.22f, -dz * 0.22f, 1f).normalized;
                // Maps each normal component from -1..1 to a 0..255 byte, with z pointing up out
                // of the surface.
                px[v * N + u] = new Color32(
                    (byte)Mathf.Clamp(Mathf.RoundToInt((n.x * 0.5f + 0.5f) * 255f), 0, 255),
                    (byte)Mathf.Clamp(Mathf.RoundToInt((n.y * 0.5f + 0.5f) * 255f), 0, 255),
                    (byte)Mathf.Clamp(Mathf.RoundToInt((n.z * 0.5f + 0.5f) * 255f), 0, 255), 255);
            }
            t.SetPixels32(px);
            // Builds mipmaps and drops the CPU-side copy, so the pixels cannot be read back
            // afterwards.
            t.Apply(true, true);
            return t;
        }

        /// <summary>
        /// Order: parse CLI, prune cache, reset state, build the map, then swap materials. The map
        /// is kept even when the swap is skipped because the chip level is too low or the shader is
        /// missing, so Lustro keeps working.
        /// </summary>
        public static void PoWczytaniu(string routeId, RoadPath path)
        {
            Cli();
            // Podmiany materiałów żyją przez cały proces; wpisy po zniszczonych materiałach idą precz.
            bool martwe = false;
            // A destroyed Material compares equal to null, so such keys mark entries to drop; the
            // dictionary is rebuilt from the live ones, and replacements of dead keys are
            // destroyed.
            foreach (var kv in podmiana) if (kv.Key == null) { martwe = true; break; }
            if (martwe)
            {
                var zy = new List<KeyValuePair<Material, Material>>();
                foreach (var kv in podmiana)
                    if (kv.Key != null) zy.Add(kv);
                    else if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value);
                podmiana.Clear();
                foreach (var kv in zy) podmiana[kv.Key] = kv.Value;
            }
            // Stops the pass until this route confirms it has water surfaces.
            if (inst != null) inst.jestWoda = false;
            mapaWys = null;
            if (off || BramevelPlatforma.Mobilna || string.IsNullOrEmpty(routeId)) return;
            var scena = SceneManager.GetSceneByName("World_" + routeId);
            if (!scena.IsValid() || !scena.isLoaded) return;

            float t0 = Time.realtimeSinceStartup;
            bool morze = Morze.Contains(routeId);
            int pikseliWody = MapaWody(scena, path);
            float msMapa = (Time.realtimeSinceStartup - t0) * 1000f;
            // Diagnostic text: "-2" and "-1" get short notes; otherwise it gives the size, the
            // cell size in metres and the water percentage.
            string diag = pikseliWody == -2 ? "bez widocznych siatek wody"
                : pikseliWody < 0 ? "brak"
                : mapaN + " px, " + (mapaBok / mapaN).ToString("F0") + " m na komórkę, wody "
                    + (pikseliWody * 100f / (mapaN * mapaN)).ToString("F1") + " %";

            // Swapping needs CurrentChip to be at least the chip value (default 1) and the shader
            // to be loaded.
            if (MainMenuController.CurrentChip < (int)V("chip", 1f) || !Zasoby()) return;

            var tafle = new List<Renderer>();
            int nowe = 0;
            foreach (var ro in scena.GetRootGameObjects())
                foreach (var mr in ro.GetComponentsInChildren<MeshRenderer>(true))
                {
                    var m = mr.sharedMaterial;
                    if (m == null || m.shader == null) continue;
                    // Tafla już podmieniona (materiał z dopiskiem) zostaje jak jest.
                    if (m.name.EndsWith(Dopisek))
                        tafle.Add(mr);
                    else if (Shadery.Contains(m.shader.name))
                    {
                        // An existing replacement is reused; a missing or destroyed one is
                        // rebuilt.
                        if (!podmiana.TryGetValue(m, out var nm) || nm == null)
                        {
                            nm = new Material(sh) { name = m.name + Dopisek, enableInstancing = false };
                            var wodaKol = m.HasProperty("_WaterColor") ? m.GetColor("_WaterColor") : new Color(0.10f, 0.18f, 0.22f);
                            // Głęboka woda ciemniejsza od koloru z paczki, płycizna w cieplejszym tonie.
                            nm.SetColor("_KolorToni", new Color(wodaKol.r * 0.55f, wodaKol.g * 0.62f, wodaKol.b * 0.66f, 1f));
                            // Moves 45 % toward an olive tone; the red channel goes 0.10 + 0.45 ×
                            // 0.36 ≈ 0.262.
                            nm.SetColor("_KolorPlycizny", Color.Lerp(wodaKol, new Color(0.46f, 0.47f, 0.36f), 0.45f));
                            nm.SetTexture("_Zmarszczki", zmarszczki);
                            // Morze: wyraźniejsze fale, więcej piany i większa przejrzystość.
                            nm.SetVector("_Fala", new Vector4(V("fala", morze ? 0.16f : 0.10f), V("falaA", 9f), V("falaB", 2.7f), V("predkosc", 1f)));
                            nm.SetVector("_Odb", new Vector4(V("odbicie", 1f), V("wprost", 0.02f), V("zasieg", 900f), V("znieksz", 0.035f)));
                            nm.SetVector("_Brzeg", new Vector4(V("brzeg", 0.06f), V("plycizna", 1.6f), V("piana", morze ? 0.25f : 0.10f), V("pianaSzer", morze ? 0.6f : 0.4f)));
                            nm.SetVector("_Rozne", new Vector4(V("iskry", 1f), V("dbg", 0f), V("przejrz", morze ? 3.5f : 2.5f), 0f));
                            // Queue 3000 is the Transparent range, so the surfaces draw after the
                            // pass below has set its inputs at BeforeRenderingTransparents.
                            nm.renderQueue = 3000;
                            podmiana[m] = nm;
                            nowe++;
                        }
                        mr.sharedMaterial = nm;
                        mr.shadowCastingMode = ShadowCastingMode.Off;
                        tafle.Add(mr);
                    }
                }
            // Without surfaces jestWoda stays false and no component is created.
            if (tafle.Count == 0) { Debug.Log("[woda] " + routeId + ": brak tafli z shaderem wody"); return; }

            // Created once, the component survives scene loads and is reused by later routes.
            if (inst == null)
            {
                var go = new GameObject("~Woda");
                UnityEngine.Object.DontDestroyOnLoad(go);
                inst = go.AddComponent<Woda>();
            }
            inst.jestWoda = true;
            Debug.Log("[woda] " + routeId + ": tafli " + tafle.Count + ", materiałów " + nowe + ", " + (morze ? "morze" : "jezioro albo rzeka") + ", "
                      + "mapa wody " + diag + " w " + msMapa.ToString("F0") + " ms, razem " + ((Time.realtimeSinceStartup - t0) * 1000f).ToString("F0") + " ms"
                      + (cli != null ? " [CLI " + cli.Count + "]" : "") + PrzyTrasie(scena, path));
        }

        /// <summary>Diagnostyka dla człowieka: co 100 m szuka wody po obu stronach trasy (20-250 m od niej) i podaje przedziały z wodą przy trasie.</summary>
        private static string PrzyTrasie(Scene scena, RoadPath path)
        {
            if (path == null || path.TotalLength < 100f || mapaWys == null) return "";
            var tereny = new List<Terrain>();
            foreach (var ro in scena.GetRootGameObjects())
                tereny.AddRange(ro.GetComponentsInChildren<Terrain>(true));
            // Height of the first terrain whose xz bounds contain the point, plus the terrain's y
            // offset; NaN outside all terrains.
            float Ziemia(Vector3 x)
            {
                foreach (var t in tereny)
                {
                    if (t == null || t.terrainData == null) continue;
                    var o = t.transform.position; var s = t.terrainData.size;
                    if (x.x < o.x || x.z < o.z || x.x > o.x + s.x || x.z > o.z + s.z) continue;
                    return t.SampleHeight(x) + o.y;
                }
                return float.NaN;
            }
            var sb = new StringBuilder();
            float L = path.TotalLength;
            int przedz = 0;
            float p0 = -1f, minPas = 999f; string mejscBok = "";
            // Steps every 100 m up to L inclusive; the sample point is clamped to L - 0.5.
            for (float d = 0f; d <= L; d += 100f)
            {
                path.Sample(Mathf.Min(d, L - 0.5f), out Vector3 pt, out Quaternion rt);
                Vector3 fwd = rt * Vector3.forward; fwd.y = 0f; fwd.Normalize();
                // Horizontal perpendicular to forward: forward +z gives +x, the right-hand side,
                // which matches the "prawa" label for strona +1.
                Vector3 bok = new Vector3(fwd.z, 0f, -fwd.x);
                float minPas2 = 999f; string mejscBok2 = "";
                // The left side is checked first; the right side is skipped only when the left
                // finds water at the nearest probe, 20 m.
                for (int strona = -1; strona <= 1 && minPas2 > 20f; strona += 2)
                {
                    float pas = 999f;
                    // Probes sit at 20, 35 … 245 m, stopping at the first one off every terrain.
                    for (float x = 20f; x <= 250f; x += 15f)
                    {
                        Vector3 probe = pt + bok * (strona * x);
                        float ziemia = Ziemia(probe);
                        if (float.IsNaN(ziemia)) break;
                        float h = Lustro(probe);
                        // A probe counts as water when the terrain lies at least 0.3 m below the
                        // surface and the surface is less than 8 m above the road point.
                        if (!float.IsNaN(h) && ziemia < h - 0.3f && h < pt.y + 8f) { pas = x; break; }
                    }
                    if (pas < minPas2) { minPas2 = pas; mejscBok2 = strona < 0 ? "lewa" : "prawa"; }
                }
                bool taWoda = minPas2 < 999f;
                if (taWoda && p0 < 0f) { p0 = d; minPas = minPas2; mejscBok = mejscBok2; }
                else if (taWoda && minPas2 < minPas) { minPas = minPas2; mejscBok = mejscBok2; }
                // An interval closes at the first step without water, or at the last step. Water
                // at 1200 and 1300 but not at 1400 reads "km 1.2-1.4".
                if (!taWoda || d + 100f > L)
                {
                    if (p0 >= 0f)
                    {
                        // Only the first 8 intervals are listed; the count of the rest is
                        // appended.
                        if (przedz < 8) sb.Append(" · km " + (p0 / 1000f).ToString("F1") + "-" + (d / 1000f).ToString("F1") + " (" + minPas.ToString("F0") + " m, " + mejscBok + ")");
                        przedz++; p0 = -1f; minPas = 999f;
                    }
                }
            }
            return przedz == 0 ? "; przy trasie wody nie widać" : "; woda przy trasie:" + sb + (przedz > 8 ? " i " + (przedz - 8) + " dalszych" : "");
        }

        private bool jestWoda;
        /// <summary>
        /// Uses unscaled time, so a zero time scale does not stop the checks.
        /// </summary>
        private float nastepneSprawdzenie;
        private WejsciaPass pass;
        /// <summary>
        /// Starts true; the first frame runs the check anyway, because nastepneSprawdzenie starts
        /// at 0.
        /// </summary>
        private bool wodaBlisko = true;

        private void OnEnable() { RenderPipelineManager.beginCameraRendering += PrzedKamera; }
        private void OnDisable() { RenderPipelineManager.beginCameraRendering -= PrzedKamera; }
        private void OnDestroy() { if (inst == this) inst = null; }

        private void PrzedKamera(ScriptableRenderContext ctx, Camera cam)
        {
            if (!jestWoda || cam == null || cam.cameraType != CameraType.Game || cam != KameraSwiata.Glowna()) return;
            // Tylko główna kamera gry typu Base; kamery nakładkowe pass pomijają.
            if (!cam.TryGetComponent<UniversalAdditionalCameraData>(out var dane) || dane.renderType != CameraRenderType.Base) return;
            if (Time.unscaledTime >= nastepneSprawdzenie)
            {
                nastepneSprawdzenie = Time.unscaledTime + 0.25f;
                // Radius is the far clip capped at 3000 m, plus 150 m; a far plane of 5000 gives
                // 3150.
                wodaBlisko = WodaWPoblizu(cam.transform.position, Mathf.Min(cam.farClipPlane, 3000f) + 150f);
            }
            if (!wodaBlisko) return;
            // The pass is created once and reused; its inputs are set again before every enqueue.
            pass ??= new WejsciaPass();
            pass.ConfigureInput(ScriptableRenderPassInput.Depth | ScriptableRenderPassInput.Color);
            dane.scriptableRenderer.EnqueuePass(pass);
        }

        /// <summary>Pusty pass: przez ConfigureInput każe URP przygotować głębię i kolor sceny dla shadera wody.</summary>
        private class WejsciaPass : ScriptableRenderPass
        {
            public WejsciaPass() { renderPassEvent = RenderPassEvent.BeforeRenderingTransparents; }
            /// <summary>
            /// Records no work; the input request alone makes URP prepare the textures.
            /// </summary>
            public override void RecordRenderGraph(RenderGraph rg, ContextContainer frameData) { }
        }
    }
}
