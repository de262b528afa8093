/*
 * Reworks trees on a loaded route scene. Drzewa.PoWczytaniu parses the command-line options once
 * and stops any previous wind. It then runs DrzewaIglaki.Napraw and DrzewaGatunki.Podmien with the
 * V option lookup. If any tree prototype uses a "CTI/" shader, it drives wind through global
 * shader properties every frame from one persistent object. DrzewaGatunki loads a bundle of LRD_
 * prefabs once. On terrains with tall poplar prototypes, it swaps some poplar instances for birch
 * or oak prefabs, chosen by a noise zone, closeness to the road and target height. The choices
 * come from a position hash, so the same scene gives the same trees on every load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GarvoRia
{
    /// <summary>
    /// Podmiana wysokich topoli na Terrainie na nowe gatunki (brzoza, dąb) z paczki
    /// assetbundle z prefabami LRD_ (LODGroup). Działa na mapach pilota albo wszędzie
    /// z kluczem "wszedzie"; terenów już podmienionych (prototypy LRD_) nie rusza.
    /// </summary>
    public static class DrzewaGatunki
    {
        /// <summary>
        /// One replacement prefab: wys is its measured height in metres, and dab is true when its
        /// name contains "Dab".
        /// </summary>
        class Gatunek { public GameObject prefab; public float wys; public bool dab; }

        // Mapy, na których podmiana działa bez klucza "wszedzie".
        static readonly HashSet<string> MapyPilota = new HashSet<string> { "kalisz" };
        static AssetBundle paczka;
        static List<Gatunek> gatunki;
        /// <summary>
        /// proba is set on the first attempt, so the bundle is loaded at most once per process;
        /// later calls reuse the cached result, including a failure.
        /// </summary>
        static bool proba;

        static bool Wczytaj()
        {
            if (proba) return gatunki != null && gatunki.Count > 0;
            proba = true;
            // A copy under persistentDataPath takes precedence over the one in StreamingAssets.
            string sciezka = System.IO.Path.Combine(Application.persistentDataPath, "realizm", "Drzewa", "drzewa");
            if (!System.IO.File.Exists(sciezka)) sciezka = System.IO.Path.Combine(Application.streamingAssetsPath, "Drzewa", "drzewa");
            if (!System.IO.File.Exists(sciezka))
            {
                Debug.Log("[drzewa] brak paczki nowych gatunków (" + sciezka + "): zostają topole");
                return false;
            }
            var sw = Time.realtimeSinceStartup;
            paczka = AssetBundle.LoadFromFile(sciezka);
            if (paczka == null) { Debug.LogWarning("[drzewa] paczki nowych gatunków nie da się wczytać: " + sciezka); return false; }
            gatunki = new List<Gatunek>();
            foreach (var p in paczka.LoadAllAssets<GameObject>())
            {
                if (p == null || !p.name.StartsWith("LRD_")) continue;
                var g = p.GetComponent<LODGroup>();
                if (g == null) continue;
                float wys = 0f;  // wysokość: najwyższy punkt renderów LOD0 nad pivotem prefabu
                foreach (var ren in g.GetLODs()[0].renderers)
                    if (ren != null) wys = Mathf.Max(wys, ren.bounds.max.y - p.transform.position.y);
                if (wys < 2f) wys = g.size;  // brak sensownych renderów LOD0: rozmiar LODGroup
                gatunki.Add(new Gatunek { prefab = p, wys = wys, dab = p.name.Contains("Dab") });
            }
            // Ordinal sorting by name fixes the prefab order, so the tie-breaks in the height
            // search and the appended prototype indices are the same on every run.
            gatunki.Sort((a, b) => string.CompareOrdinal(a.prefab.name, b.prefab.name));
            var str = new System.Text.StringBuilder();
            foreach (var g in gatunki) str.Append(g.prefab.name).Append(' ').Append(g.wys.ToString("0.0")).Append(" m, ");
            Debug.Log($"[drzewa] paczka nowych gatunków: {gatunki.Count} prefabów ({str}wczytanie {(Time.realtimeSinceStartup - sw) * 1000f:F0} ms)");
            return gatunki.Count > 0;
        }

        // Deterministyczny "rzut monetą" z pozycji drzewa i numeru rzutu k: ta sama
        // pozycja daje zawsze ten sam wynik, bez trzymania stanu.
        static float Los(float x, float z, int k)
        {
            // Positions are quantised to 1/8 m before hashing. The multiplications wrap
            // (unchecked), and the low 24 bits divided by 2^24 give a value in [0, 1).
            int qx = Mathf.RoundToInt(x * 8f), qz = Mathf.RoundToInt(z * 8f);
            int h = unchecked(qx * 374761393 + qz * 668265263 + k * 362437);
            h = unchecked((h ^ (int)((uint)h >> 13)) * 1274126177);
            return ((uint)((h ^ (int)((uint)h >> 16)) & 0xFFFFFF)) / 16777216f;
        }

        public static int Podmien(string routeId, Scene scena, RoadPath path, Func<string, float, float> V)
        {
            // gatunki defaults to on; wszedzie defaults to off, which limits the swap to the pilot
            // maps.
            if (V("gatunki", 1f) < 0.5f) return 0;
            if (V("wszedzie", 0f) < 0.5f && !MapyPilota.Contains(routeId)) return 0;
            if (!Wczytaj()) return 0;
            var sw = Time.realtimeSinceStartup;
            // udzial scales both probabilities. At 2 in a birch zone, pBrz becomes 1.4, above any
            // roll, so every such poplar becomes a birch; at 0, nothing is swapped.
            float udzial = Mathf.Clamp(V("udzial", 1f), 0f, 2f);
            float dabOd = Mathf.Max(0f, V("dabOdJezdni", 12f));
            // This is the noise frequency; strefa is floored at 40 m so the zones do not shrink
            // below that scale.
            float szumPerlin = 1f / Mathf.Max(40f, V("strefa", 220f));  // ~strefa m między pasmami gatunków
            // Siatka próbek trasy (komórki 32 m): szybkie sprawdzenie, czy drzewo stoi przy jezdni.
            var siatka = new Dictionary<long, List<Vector2>>();
            // Checking the 3×3 block of 32 m cells finds every sample within 32 m of the point, so
            // the test is complete for dabOd up to 32.
            bool PrzyJezdni(float cs, float cu)
            {
                int isx = Mathf.FloorToInt(cs / 32f), isz = Mathf.FloorToInt(cu / 32f);
                float d2 = dabOd * dabOd;
                for (int oz = -1; oz <= 1; oz++)
                    for (int ox = -1; ox <= 1; ox++)
                        if (siatka.TryGetValue(((long)(isx + ox) << 32) ^ (uint)(isz + oz), out var lista))
                            foreach (var p in lista)
                            {
                                float ddx = p.x - cs, ddz = p.y - cu;
                                if (ddx * ddx + ddz * ddz < d2) return true;
                            }
                return false;
            }
            if (path != null)
                for (float s = 0f; s <= path.TotalLength; s += 6f)
                {
                    var p = path.SamplePos(s);
                    long k = ((long)Mathf.FloorToInt(p.x / 32f) << 32) ^ (uint)Mathf.FloorToInt(p.z / 32f);
                    if (!siatka.TryGetValue(k, out var lst)) siatka[k] = lst = new List<Vector2>();
                    lst.Add(new Vector2(p.x, p.z));
                }
            int n = 0, nBrz = 0, nDab = 0, terenow = 0, przyJ = 0;
            foreach (var root in scena.GetRootGameObjects())
            foreach (var teren in root.GetComponentsInChildren<Terrain>(true))
            {
                var data = teren.terrainData;
                if (data == null) continue;
                var proto = data.treePrototypes;
                // maCti marks a terrain that already has an LRD_ prototype; slyszalem marks that
                // at least one poplar qualifies.
                bool maCti = false, slyszalem = false;
                var zKogoS = new bool[proto.Length];   // prototypy topoli do zastąpienia
                var wysPrzel = new float[proto.Length];
                for (int i = 0; i < proto.Length; i++)
                {
                    var pr = proto[i]?.prefab;
                    if (pr == null) continue;
                    if (pr.name.StartsWith("LRD_"))
                    {
                        maCti = true;
                        break;                       // teren już podmieniony
                    }
                    if (pr.name.IndexOf("Poplar", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Wysokość topoli z bounds wszystkich renderów prefabu; niższe niż 6 m zostają.
                        var bnd0 = default(Bounds); bool nBnd = false;
                        foreach (var ren0 in pr.GetComponentsInChildren<Renderer>(true))
                            if (!nBnd) { bnd0 = ren0.bounds; nBnd = true; } else bnd0.Encapsulate(ren0.bounds);
                        // Only poplars whose combined renderer bounds are at least 6 m tall are
                        // marked, and their height is kept for sizing the replacement.
                        if (nBnd && bnd0.size.y >= 6f) { zKogoS[i] = true; wysPrzel[i] = bnd0.size.y; slyszalem = true; }
                    }
                }
                if (maCti) continue;                          // już podmieniony, zostaje
                if (!slyszalem) continue;
                var inst = data.treeInstances;
                if (inst.Length == 0) continue;
                int T = proto.Length;
                var nowe = new List<TreePrototype>(proto);
                // The new prototypes are appended after the existing T, so species g gets
                // prototype index T + g, and existing instances keep their indices.
                foreach (var g in gatunki) nowe.Add(new TreePrototype { prefab = g.prefab, bendFactor = 0f });
                var o = teren.transform.position;
                var rozm = data.size;
                int pod = 0;
                for (int j = 0; j < inst.Length; j++)
                {
                    int pi = inst[j].prototypeIndex;
                    if (pi < 0 || pi >= T || !zKogoS[pi]) continue;
                    n++;
                    // The instance position is normalised to 0–1, so multiplying by the terrain
                    // size and adding the terrain origin gives world X/Z.
                    float px = o.x + inst[j].position.x * rozm.x;
                    float pz = o.z + inst[j].position.z * rozm.z;
                    // Strefa: szum Perlina = pasma z przewagą brzozy albo dębu
                    float szum = Mathf.PerlinNoise(px * szumPerlin + 13.7f, pz * szumPerlin + 71.3f);
                    float pBrz, pDab;
                    if (szum > 0.56f) { pBrz = 0.7f; pDab = 0.05f; }      // przeważa brzoza
                    else if (szum < 0.4f) { pBrz = 0.12f; pDab = 0.5f; }  // przeważa dąb
                    else { pBrz = 0.28f; pDab = 0.18f; }
                    // Near the road, 60% of the oak chance moves to birch: in an oak zone, pBrz
                    // becomes 0.12 + 0.5×0.6 = 0.42 and pDab becomes 0.
                    if (PrzyJezdni(px, pz)) { pBrz += pDab * 0.6f; pDab = 0f; przyJ++; }   // przy jezdni bez dębów
                    pBrz *= udzial; pDab *= udzial;
                    // Rzut 1: brzoza, dąb albo drzewo zostaje topolą.
                    float los = Los(px, pz, 1);
                    bool dab;
                    if (los < pBrz) dab = false;
                    else if (los < pBrz + pDab) dab = true;
                    else continue;
                    // For example, a 20 m poplar at heightScale 1.1 gives 22 m: 22 m for an oak,
                    // or clamp(19.8, 8, 19) = 19 m for a birch.
                    float wys = wysPrzel[pi] * inst[j].heightScale;
                    // docelowa wysokość: dąb 11–24 m, brzoza 0.9× w granicach 8–19 m
                    wys = dab ? Mathf.Clamp(wys, 11f, 24f) : Mathf.Clamp(wys * 0.9f, 8f, 19f);
                    // wybór prefabu: najbliższy wzrostem i drugi najbliższy
                    int a = -1, b = -1;
                    float da = 1e9f, db = 1e9f;
                    // Keeps the two prefabs of the chosen kind whose measured height is closest to
                    // the target; with strict comparisons, ties go to the earlier prefab in sorted
                    // order.
                    for (int g = 0; g < gatunki.Count; g++)
                    {
                        if (gatunki[g].dab != dab) continue;
                        float r = Mathf.Abs(gatunki[g].wys - wys);
                        if (r < da) { b = a; db = da; a = g; da = r; }
                        else if (r < db) { b = g; db = r; }
                    }
                    if (a < 0) continue;  // brak prefabów tego gatunku
                    int g2 = (b >= 0 && Los(px, pz, 2) < 0.35f) ? b : a;  // domieszka drugiego prefabu, lasy mozaikowo
                    // The scale is clamped, so the result can miss the target: 19 m on a 15 m
                    // prefab gives 1.27, but on a 10 m prefab 1.9 is capped at 1.35.
                    float sk = Mathf.Clamp(wys / gatunki[g2].wys, 0.72f, 1.35f);
                    inst[j].prototypeIndex = T + g2;
                    inst[j].heightScale = sk;
                    // Width gets ±8% jitter around the height scale, and rotation is a
                    // deterministic angle in radians from 0 to 2π.
                    inst[j].widthScale = sk * (0.92f + 0.16f * Los(px, pz, 3));
                    inst[j].rotation = Los(px, pz, 4) * 6.2832f;
                    if (dab) nDab++;
                    else nBrz++;
                    pod++;
                }
                if (pod > 0)                       // bez podmian ani slotów, ani przebudowy Terrainu
                {
                    // The prototypes are assigned before the instances so that the indices T + g
                    // are valid; false means the instances are not snapped to the heightmap.
                    data.treePrototypes = nowe.ToArray();
                    data.SetTreeInstances(inst, false);
                    terenow++;
                }
            }
            int zas = nBrz + nDab;
            Debug.Log($"[drzewa] {routeId}: nowe gatunki: topól wysokich {n}, z tego brzozami {nBrz}, dębami {nDab}, zostało {n - zas}"
                + $" ({(n > 0 ? 100f * zas / n : 0f):F0} % zamienione), przy jezdni {przyJ}, terenów {terenow}, czas {(Time.realtimeSinceStartup - sw) * 1000f:F0} ms");
            // Returns the number of poplars replaced; PoWczytaniu does not use the value.
            return zas;
        }
    }

    /// <summary>
    /// Wiatr iglaków: drzewa Terraina z shaderem CTI kołyszą się według globalnych
    /// właściwości _CTI_SRP_Wind i _CTI_SRP_Turbulence ustawianych co klatkę.
    /// </summary>
    public class Drzewa : MonoBehaviour
    {
        /// <summary>
        /// The flag is followed by one argument: either "off" or a comma list of key=value numbers,
        /// for example "sila=0.8,turb=0.2".
        /// </summary>
        public const string Flaga = "-garvoria-drzewa";
        static Dictionary<string, float> cli;
        /// <summary>
        /// parsed limits parsing to once per process; off blocks all later work; inst is the single
        /// wind driver.
        /// </summary>
        static bool parsed, off;
        static Drzewa inst;

        static readonly int WiatrId = Shader.PropertyToID("_CTI_SRP_Wind");
        static readonly int TurbId = Shader.PropertyToID("_CTI_SRP_Turbulence");

        bool aktywne;
        Vector3 kierunek;
        float sila, turb, podmuch;

        static float V(string klucz, float d)
            => cli != null && cli.TryGetValue(klucz, out var v) ? v : d;

        static void Cli()
        {
            if (parsed) return;
            parsed = true;
            // When RealizmObrazu.Wlaczony is false, the flag is never read and cli stays null.
            if (!RealizmObrazu.Wlaczony) { off = true; return; }  // off w menu = pełny wyłącznik sceny (iglaki też)
            var a = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(a, Flaga);
            // If the flag is missing or is the last argument, cli stays null and every V call
            // returns its default.
            if (i < 0 || i + 1 >= a.Length) return;
            if (a[i + 1] == "off") { off = true; Debug.Log("[drzewa] " + Flaga + " off (iglaki bez wiatru)"); return; }
            cli = new Dictionary<string, float>();
            foreach (var kv in a[i + 1].Split(','))
            {
                var p = kv.Split('=');
                // Pairs without exactly one '=' or with an unparsable number are dropped, and a
                // repeated key keeps its last value; parsing uses the invariant culture, so "0.5"
                // parses and "0,5" does not.
                if (p.Length == 2 && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var val))
                    cli[p[0].Trim()] = val;
            }
            Debug.Log("[drzewa] " + Flaga + " " + a[i + 1] + " (kluczy: " + cli.Count + ")");
        }

        /// Po wczytaniu sceny trasy: naprawa iglaków, podmiana gatunków, a gdy są
        /// prototypy z shaderem CTI — włączenie wiatru.
        public static void PoWczytaniu(string routeId, RoadPath path = null)
        {
            Cli();
            // Wind stops before any checks, so a route without CTI trees leaves both globals at
            // zero.
            if (inst != null) inst.Stop();
            if (off || BramevelPlatforma.Mobilna || string.IsNullOrEmpty(routeId) || MainMenuController.CurrentChip < (int)V("chip", 1f)) return;
            var scena = SceneManager.GetSceneByName("World_" + routeId);
            if (!scena.IsValid() || !scena.isLoaded) return;
            // Each step has its own try block, so a failure in one still lets the other step and
            // the wind setup run; only the message is logged.
            try { DrzewaIglaki.Napraw(routeId, scena, path, V); }
            catch (Exception e) { Debug.LogWarning("[drzewa] iglaki: " + e.Message); }
            try { DrzewaGatunki.Podmien(routeId, scena, path, V); }
            catch (Exception e) { Debug.LogWarning("[drzewa] nowe gatunki: " + e.Message); }
            // Liczenie prototypów z shaderem CTI (iglaki z wiatrem).
            int iglaki = 0, prot = 0;
            foreach (var root in scena.GetRootGameObjects())
            foreach (var teren in root.GetComponentsInChildren<Terrain>(true))
            {
                var data = teren.terrainData;
                if (data == null) continue;
                // A prototype counts once, however many of its materials use a CTI shader.
                foreach (var p in data.treePrototypes)
                {
                    if (p == null || p.prefab == null) continue;
                    prot++;
                    bool cti = false;
                    foreach (var r in p.prefab.GetComponentsInChildren<Renderer>(true))
                    {
                        foreach (var m in r.sharedMaterials)
                            if (m != null && m.shader != null && m.shader.name.StartsWith("CTI/")) { cti = true; break; }
                        if (cti) break;
                    }
                    if (cti) iglaki++;
                }
            }
            if (iglaki == 0)
            {
                Debug.Log($"[drzewa] {routeId}: bez iglaków z wiatrem CTI (gatunków drzew {prot})");
                return;
            }
            if (inst == null)
            {
                var go = new GameObject("~Drzewa");
                // The object survives scene loads and is reused on later calls, so at most one
                // exists.
                DontDestroyOnLoad(go);
                inst = go.AddComponent<Drzewa>();
            }
            // kierunek is the bearing the wind comes from; adding 180 gives where it blows, with
            // 0° along +z. The default 250 gives 70°, or about (0.94, 0, 0.34).
            float kier = (V("kierunek", 250f) + 180f) * Mathf.Deg2Rad;  // skąd wieje → dokąd wieje
            inst.kierunek = new Vector3(Mathf.Sin(kier), 0f, Mathf.Cos(kier));
            inst.sila = Mathf.Max(0f, V("sila", 0.5f));
            inst.turb = Mathf.Max(0f, V("turb", 0.3f));
            inst.podmuch = Mathf.Clamp01(V("podmuch", 0.35f));
            inst.aktywne = true;
            Debug.Log($"[drzewa] {routeId}: wiatr iglaków włączony, gatunków z shaderem CTI {iglaki} z {prot}, siła {inst.sila:F2}, drżenie {inst.turb:F2}"
                + (cli != null ? $" [CLI {cli.Count}]" : ""));
        }

        void Stop()
        {
            aktywne = false;
            Shader.SetGlobalVector(WiatrId, Vector4.zero);
            Shader.SetGlobalFloat(TurbId, 0f);
        }

        void Update()
        {
            if (!aktywne) return;
            float t = Time.time;
            // The three amplitudes sum to 1, so f stays in [−1, 1], and s ranges over sila·(1 ±
            // podmuch): 0.325 to 0.675 with the defaults. Time.time follows the time scale.
            float f = 0.55f * Mathf.Sin(t * 0.31f) + 0.30f * Mathf.Sin(t * 0.83f + 1.7f) + 0.15f * Mathf.Sin(t * 1.9f + 0.4f);
            float s = sila * (1f + podmuch * f);
            // xyz carries the direction and w carries the current strength; turbulence is scaled
            // by the same strength.
            Shader.SetGlobalVector(WiatrId, new Vector4(kierunek.x, kierunek.y, kierunek.z, s));
            Shader.SetGlobalFloat(TurbId, turb * s);
        }

        void OnDestroy()
        {
            // Only the registered instance clears the globals and the static reference.
            if (inst == this) { Stop(); inst = null; }
        }
    }
}
