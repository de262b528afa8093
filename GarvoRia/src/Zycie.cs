/*
 * Adds ambient life to a mounted route scene: two bird flocks circling ahead of the camera, and
 * flag masts beside the start and finish gates. Options come from the command line, parsed once on
 * first use into a float dictionary that V reads with per-key defaults. PoWczytaniu is the single
 * entry point. It checks the gates, loads each shader at most once, finds the World_ scene,
 * gathers its terrains for Ziemia, then hangs a Ptaki component and flag objects under one ~Zycie
 * root. Meshes and materials live in static fields and are reused across routes, while the terrain
 * list is refilled on every mounting and read each frame by the birds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace GarvoRia
{
    // Ożywienie wirtualnej trasy:
    //
    //   ptaki  — dwa stada krążące w powietrzu przed kamerą,
    //   flagi  — maszty z chorągwiami po obu stronach drogi przy bramach startu i mety.
    //
    // Parametry z linii poleceń: -garvoria-zycie klucz=wartość,... albo -garvoria-zycie off.
    public static class Zycie
    {
        /// <summary>
        /// The argument after this switch is either "off" or comma-separated key=value pairs, for
        /// example ptaki=0,ilePtakow=12.
        /// </summary>
        public const string Flaga = "-garvoria-zycie";
        public const string FlagaMat = "FlagaMat";
        /// <summary>
        /// The argument after this switch is a path to an image file that replaces the flag
        /// colours.
        /// </summary>
        public const string FlagaPlik = "-garvoria-flaga";

        /// <summary>
        /// Filled by PoWczytaniu from the current world scene, including inactive terrains. Ziemia
        /// reads it, also once per frame from Ptaki.
        /// </summary>
        static readonly List<Terrain> tereny = new List<Terrain>();

        /// <summary>
        /// Stays null when the switch is absent, has no value after it, or is "off", so V then
        /// returns its defaults.
        /// </summary>
        static Dictionary<string, float> cli;
        static bool parsed, off;

        static Shader shPtak, shFlaga;
        /// <summary>
        /// The proba flags record that a load was already attempted, so a missing shader is neither
        /// reloaded nor reported twice.
        /// </summary>
        static bool ptakProba, flagaProba;
        static Mesh ptakSiatka, flagaSiatka, masztSiatka;
        static float flagaSiatkaWys;
        static Material ptakMat, masztMat;
        /// <summary>
        /// Three flag materials, one per colour, created together on the first flag build.
        /// </summary>
        static Material[] flagaMaty;
        static bool flagaZPlikuProba;

        static void Cli()
        {
            // Parsing runs only once, and every later option lookup reuses the result.
            if (parsed) return;
            parsed = true;
            var a = Environment.GetCommandLineArgs();
            int i = a != null ? Array.IndexOf(a, Flaga) : -1;
            if (i < 0 || i + 1 >= a.Length) return;
            if (a[i + 1] == "off") { off = true; Debug.Log("[zycie] " + Flaga + " off"); return; }
            cli = new Dictionary<string, float>();
            // Pieces without exactly one '=' or with a non-numeric value are dropped, and a
            // repeated key keeps its last value. Invariant culture means "0.5" parses the same on
            // any system locale.
            foreach (var kv in a[i + 1].Split(','))
            {
                var p = kv.Split('=');
                if (p.Length == 2 && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                    cli[p[0].Trim()] = v;
            }
            Debug.Log("[zycie] " + Flaga + " " + a[i + 1] + " (kluczy: " + cli.Count + ")");
        }

        /// <summary>
        /// Returns d when there are no options or the key is missing. Keys are matched exactly,
        /// case included, after trimming on parse.
        /// </summary>
        public static float V(string klucz, float d)
        {
            Cli();
            return cli != null && cli.TryGetValue(klucz, out var v) ? v : d;
        }

        // Czy w ogóle ma sens: nie na mobilu, nie przy wyłączonym realizmie obrazu,
        // nie przy wyłączonej opcji.
        public static bool Wlaczone
        {
            get { Cli(); return !off && !BramevelPlatforma.Mobilna && RealizmObrazu.Wlaczony; }
        }

        // Flagi przy bramach startu i mety, osobno od ptaków: nie na telewizorze,
        // tylko przy włączonych flagach przy bramach.
        public static bool FlagiMozliwe
        {
            // Unlike Wlaczone, this ignores mobile and image realism, so flags can appear without
            // birds. Passing flagi=0 turns them off.
            get { Cli(); return !off && !BramevelPlatforma.Telewizor && RideConfig.FlagiPrzyBramach && V("flagi", 1f) > 0.5f; }
        }

        /// <summary>
        /// Caches through the caller's ref fields. A shader the GPU cannot run is treated as
        /// missing, and because proba stays set, later calls return null at once.
        /// </summary>
        static Shader Sh(ref Shader s, ref bool proba, string nazwa)
        {
            if (proba) return s;
            proba = true;
            s = Resources.Load<Shader>(nazwa);
            if (s != null && !s.isSupported) s = null;
            if (s == null) Debug.LogWarning("[zycie] brak shadera " + nazwa + " (albo karta go nie obsługuje)");
            return s;
        }

        // Po zamontowaniu trasy: ptaki i flagi lądują w scenie świata pod wspólnym ~Zycie.
        public static void PoWczytaniu(string routeId, RoadPath path)
        {
            // Runs before every early return, so the gate setup applies even when no life is
            // added.
            PelnaTrasaBramy.Zastosuj(routeId);
            bool ptaki = Wlaczone && V("ptaki", 1f) > 0.5f;
            bool flagi = FlagiMozliwe;
            // && binds tighter than ||, so the first test means neither feature is wanted. The
            // "chip" option (default 0) sets a minimum CurrentChip value.
            if (!ptaki && !flagi || string.IsNullOrEmpty(routeId) || path == null
                || MainMenuController.CurrentChip < (int)V("chip", 0f)) return;
            // A feature whose shader is missing or unsupported is dropped on its own, and the
            // other still proceeds.
            if (ptaki) ptaki = (Sh(ref shPtak, ref ptakProba, "Zycie/GarvoRiaPtak") != null);
            if (flagi) flagi = (Sh(ref shFlaga, ref flagaProba, "Zycie/GarvoRiaFlaga") != null);
            if (!ptaki && !flagi) return;
            var scena = SceneManager.GetSceneByName("World_" + routeId);
            if (!scena.IsValid() || !scena.isLoaded) return;
            // An existing ~Zycie root makes a repeated call for the same loaded scene add nothing.
            foreach (var g in scena.GetRootGameObjects()) if (g.name == "~Zycie") return;
            tereny.Clear();
            foreach (var g in scena.GetRootGameObjects())
                tereny.AddRange(g.GetComponentsInChildren<Terrain>(true));
            var root = new GameObject("~Zycie");
            // Placing the root in the world scene ties all birds and flags to that scene's
            // lifetime.
            SceneManager.MoveGameObjectToScene(root, scena);
            int np = 0, nf = 0;
            string dlaczego = "";
            if (ptaki)
                np = root.AddComponent<Ptaki>().Start0(Mathf.Clamp((int)V("ilePtakow", 9f), 0, 24));
            if (flagi)
                nf = Flagi(scena, root.transform, path, out dlaczego);
            Debug.Log("[zycie] " + routeId + ": ptaków " + np + ", flag " + nf + dlaczego);
            // Called only when at least one flag was actually built.
            if (nf > 0) BandyZdalne.PoFlagach();
        }

        // -garvoria-flaga <plik>: własny obrazek PNG/JPG z dysku zamiast kolorów flag.
        static void FlagaZPliku()
        {
            if (flagaZPlikuProba) return;
            flagaZPlikuProba = true;
            var a = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(a, FlagaPlik);
            if (i < 0 || i + 1 >= a.Length || flagaMaty == null) return;
            if (a[i + 1].StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                // A file that is not a decodable image leaves the colour materials untouched, and
                // the empty texture is destroyed. A missing or unreadable file throws, and the
                // catch below only logs it.
                if (!tex.LoadImage(File.ReadAllBytes(a[i + 1]), false))
                {
                    UnityEngine.Object.Destroy(tex);
                    Debug.LogWarning("[zycie] " + FlagaPlik + ": to nie jest obrazek PNG ani JPG: " + a[i + 1]);
                    return;
                }
                tex.name = "flaga_plik";
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.anisoLevel = 8;
                // One texture is shared by all three flag materials, so every flag shows the same
                // picture.
                foreach (var m in flagaMaty) m.SetTexture("_BaseMap", tex);
                Debug.Log("[zycie] " + FlagaPlik + ": obrazek " + tex.width + "×" + tex.height + " na flagach (" + a[i + 1] + ")");
            }
            catch (Exception e)
            {
                Debug.LogWarning("[zycie] " + FlagaPlik + ": " + e.Message);
            }
        }

        // Ptak: dwa skrzydła, korpus i ogon.
        static Mesh PtakSiatka()
        {
            if (ptakSiatka != null) return ptakSiatka;
            var v = new List<Vector3>(); var uv = new List<Vector2>();
            var tri = new List<int>();
            for (int strona = -1; strona <= 1; strona += 2)
            {
                int o = v.Count;
                v.Add(new Vector3(0f, 0f, 0.16f)); uv.Add(new Vector2(0f, 0f));
                v.Add(new Vector3(0f, 0f, -0.16f)); uv.Add(new Vector2(0f, 1f));
                v.Add(new Vector3(strona * 0.32f, 0f, 0.1f)); uv.Add(new Vector2(0.5f, 0f));
                v.Add(new Vector3(strona * 0.3f, 0f, -0.1f)); uv.Add(new Vector2(0.5f, 1f));
                v.Add(new Vector3(strona * 0.62f, 0f, -0.06f)); uv.Add(new Vector2(1f, 0.5f));
                tri.AddRange(new[] { o, o + 2, o + 1, o + 1, o + 2, o + 3, o + 2, o + 4, o + 3 });
            }
            // The body is a double pyramid: a nose at z 0.3, a square ring of radius 0.07 at z
            // 0.02, and a tail point at z -0.26, giving 8 triangles.
            int k = v.Count;
            v.Add(new Vector3(0f, 0f, 0.3f)); uv.Add(Vector2.zero);
            v.Add(new Vector3(0.07f, 0f, 0.02f)); uv.Add(Vector2.zero);
            v.Add(new Vector3(0f, 0.07f, 0.02f)); uv.Add(Vector2.zero);
            v.Add(new Vector3(-0.07f, 0f, 0.02f)); uv.Add(Vector2.zero);
            v.Add(new Vector3(0f, -0.07f, 0.02f)); uv.Add(Vector2.zero);
            v.Add(new Vector3(0f, 0f, -0.26f)); uv.Add(Vector2.zero);
            for (int j = 0; j < 4; j++)
            {
                int p0 = k + 1 + j, p1 = k + 1 + (j + 1) % 4;
                tri.AddRange(new[] { k, p0, p1, k + 5, p1, p0 });
            }
            int ogon = v.Count;
            v.Add(new Vector3(0f, 0f, -0.2f)); uv.Add(Vector2.zero);
            v.Add(new Vector3(0.08f, 0f, -0.4f)); uv.Add(Vector2.zero);
            v.Add(new Vector3(-0.08f, 0f, -0.4f)); uv.Add(Vector2.zero);
            tri.AddRange(new[] { ogon, ogon + 1, ogon + 2 });
            ptakSiatka = new Mesh { name = "PtakSiatka" };
            ptakSiatka.SetVertices(v); ptakSiatka.SetUVs(0, uv);
            ptakSiatka.SetTriangles(tri, 0);
            // The fixed bounds (1.4 × 1.2 × 0.9) are larger than the vertices themselves, which
            // span about 1.24 × 0.14 × 0.7.
            ptakSiatka.bounds = new Bounds(Vector3.zero, new Vector3(1.4f, 1.2f, 0.9f));
            return ptakSiatka;
        }

        // Wysokość terenu pod punktem; poza terenami zapas.
        internal static float Ziemia(Vector3 p, float zapas)
        {
            for (int i = 0; i < tereny.Count; i++)
            {
                var t = tereny[i];
                if (t == null || t.terrainData == null) continue;
                var o = t.transform.position;
                var r = t.terrainData.size;
                if (p.x < o.x || p.z < o.z || p.x > o.x + r.x || p.z > o.z + r.z) continue;
                return t.SampleHeight(p) + o.y;
            }
            return zapas;
        }

        static void FlagiZasoby(float wys)
        {
            // The flag and mast meshes are rebuilt only when the requested height differs from the
            // last build by more than 1 cm. Materials are created once regardless of height.
            if (flagaSiatka == null || Mathf.Abs(flagaSiatkaWys - wys) > 0.01f)
            {
                flagaSiatkaWys = wys;
                const int nx = 4, ny = 16;
                const float s = 0.72f, dol = 0.9f;
                var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>();
                var tri = new List<int>();
                var uv1 = new List<Vector2>();
                // A 5 × 17 vertex grid from 0.9 m up to wys, hanging in +x from the mast line at x
                // 0.
                for (int iy = 0; iy <= ny; iy++)
                {
                    float vv = iy / (float)ny;
                    float y = Mathf.Lerp(dol, wys, vv);
                    // Width stays 0.72 m for the lower 72% of the height, then narrows along a
                    // quarter ellipse to about 0.014 m at the top. With wys 4.3 and vv 0.86:
                    // (0.14/0.28)² = 0.25, sqrt(0.75) ≈ 0.866, so tx ≈ 0.72 × 0.869 ≈ 0.63 m.
                    float tx = s * (vv < s ? 1f : Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow((vv - s) / (1f - s), 2f))) * 0.98f + 0.02f);
                    for (int ix = 0; ix <= nx; ix++)
                    {
                        float uu = ix / (float)nx;
                        v.Add(new Vector3(uu * tx, y, 0f)); n.Add(Vector3.forward);
                        uv.Add(new Vector2(uu, vv));
                        // UV0 stretches u across each narrowed row. UV1 keeps u in units of the
                        // full 0.72 m width, so 0.5 always means 0.36 m from the mast.
                        uv1.Add(new Vector2(uu * tx / s, vv));
                    }
                }
                int w = nx + 1;
                for (int iy = 0; iy < ny; iy++)
                    for (int ix = 0; ix < nx; ix++)
                    {
                        int a = iy * w + ix, b0 = a + 1, c = a + w, d = c + 1;
                        tri.AddRange(new[] { a, c, b0, b0, c, d });
                    }
                flagaSiatka = new Mesh { name = "FlagaSiatka" };
                flagaSiatka.SetVertices(v); flagaSiatka.SetNormals(n); flagaSiatka.SetUVs(0, uv);
                flagaSiatka.SetUVs(1, uv1);
                flagaSiatka.SetTriangles(tri, 0);
                // The flat cloth has fixed bounds wider and deeper than its vertices: 1.52 m
                // across and 0.9 m deep, around x 0.36.
                flagaSiatka.bounds = new Bounds(new Vector3(0.36f, (dol + wys) * 0.5f, 0f),
                    new Vector3(1.52f, wys - dol + 0.4f, 0.9f));
                // maszt: sześciokątny pręt od -0.6 m do czubka flagi
                v = new List<Vector3>(); n = new List<Vector3>(); tri = new List<int>();
                for (int k = 0; k < 6; k++)
                {
                    // Six side faces with radial normals and a 0.022 m radius, without end caps.
                    // The top sits 8 cm above the cloth.
                    float k0 = k * Mathf.PI * 2f / 6f, k1 = (k + 1) * Mathf.PI * 2f / 6f;
                    var r0 = new Vector3(Mathf.Cos(k0), 0f, Mathf.Sin(k0));
                    var r1 = new Vector3(Mathf.Cos(k1), 0f, Mathf.Sin(k1));
                    int o = v.Count;
                    v.Add(r0 * 0.022f + Vector3.up * -0.6f);
                    v.Add(r0 * 0.022f + Vector3.up * (wys + 0.08f));
                    v.Add(r1 * 0.022f + Vector3.up * (wys + 0.08f));
                    v.Add(r1 * 0.022f + Vector3.up * -0.6f);
                    n.Add(r0); n.Add(r0); n.Add(r1); n.Add(r1);
                    tri.AddRange(new[] { o, o + 1, o + 2, o, o + 2, o + 3 });
                }
                masztSiatka = new Mesh { name = "MasztSiatka" };
                masztSiatka.SetVertices(v); masztSiatka.SetNormals(n);
                masztSiatka.SetTriangles(tri, 0);
                masztSiatka.RecalculateBounds();
            }
            if (flagaMaty == null)
            {
                var kolory = new[]
                {
                    new Color(0.792f, 0.965f, 0.012f).linear,
                    new Color(0.06f, 0.06f, 0.065f).linear,
                    new Color(0.93f, 0.93f, 0.92f).linear
                };
                flagaMaty = new Material[kolory.Length];
                for (int i = 0; i < kolory.Length; i++)
                {
                    flagaMaty[i] = new Material(shFlaga) { name = FlagaMat, enableInstancing = false };
                    flagaMaty[i].SetColor("_Kolor", kolory[i]);
                    // flagaOdbij defaults to 0 and is read once, when the materials are created.
                    flagaMaty[i].SetFloat("_Odbij", V("flagaOdbij", 0f));
                }
                FlagaZPliku();
            }
            if (masztMat == null)
            {
                // The URP Lit shader is used for the mast when it can be found. Otherwise the flag
                // shader is used with its own _Kolor property.
                var sh = Shader.Find("Universal Render Pipeline/Lit");
                masztMat = new Material(sh != null ? sh : shFlaga) { name = "MasztMat", enableInstancing = false };
                if (sh != null)
                {
                    masztMat.SetColor("_BaseColor", new Color(0.1f, 0.1f, 0.11f));
                    masztMat.SetFloat("_Metallic", 0.6f);
                    masztMat.SetFloat("_Smoothness", 0.5f);
                }
                else masztMat.SetColor("_Kolor", new Color(0.1f, 0.1f, 0.11f));
            }
        }

        // Miejsce bramy na trasie: sampel najbliżej środka bramy (w promieniu 12 m), inaczej -1.
        static float GdzieBrama(Transform brama, RoadPath path, float spodziewana)
        {
            var rs = brama.GetComponentsInChildren<Renderer>(true);
            if (rs.Length == 0) return -1;
            var b = rs[0].bounds;
            for (int i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds);
            var c = b.center;
            float Odl(float a)
            {
                var p = path.SamplePos(a);
                float dx = p.x - c.x, dz = p.z - c.z;
                return dx * dx + dz * dz;
            }
            float best = Mathf.Clamp(spodziewana, 0f, path.TotalLength), d = Odl(best);
            // If the expected spot is within 6 m (36 = 6²), it is accepted without searching.
            // Otherwise a 4 m scan of the whole path runs, then a 0.5 m refinement within ±4 m of
            // the best hit.
            if (d > 36f)
            {
                for (float a = 0f; a <= path.TotalLength; a += 4f)
                {
                    float e = Odl(a);
                    if (e < d) { d = e; best = a; }
                }
                float best2 = best;
                for (float a = Mathf.Max(0f, best2 - 4f); a <= Mathf.Min(path.TotalLength, best2 + 4f); a += .5f)
                {
                    float e = Odl(a);
                    if (e < d) { d = e; best = a; }
                }
            }
            // Accepted only within 12 m of the path axis.
            return d <= 12f * 12f ? best : -1f;
        }

        // Przy każdej bramie startu i mety: przed nią i za nią po dwa maszty z flagą,
        // po obu stronach drogi.
        static int Flagi(Scene scena, Transform rodzic, RoadPath path, out string opis)
        {
            opis = "";
            var miejsca = new List<float>();
            foreach (var korzen in scena.GetRootGameObjects())
            {
                foreach (var t in korzen.GetComponentsInChildren<Transform>(true))
                {
                    bool start = t.name.StartsWith("BramaStartowa");
                    bool meta = t.name.StartsWith("BramaMeta");
                    if (!start && !meta) continue;
                    if (!t.gameObject.activeInHierarchy) continue;
                    float s = GdzieBrama(t, path, start ? 10f : path.TotalLength - 10f);
                    if (s < 0f)
                    {
                        opis += ", " + t.name + " poza osią trasy";
                        continue;
                    }
                    bool juz = false;
                    foreach (var q in miejsca)
                        if (Mathf.Abs(q - s) < 15f) { juz = true; break; }
                    if (juz) continue;
                    miejsca.Add(s);
                    opis += string.Format(", {0} na {1:F0} m", t.name, s);
                }
            }
            if (miejsca.Count == 0) return 0;
            // Flag height defaults to 4.3 m and is clamped to 2.5–7 m.
            FlagiZasoby(Mathf.Clamp(V("flagaWys", 4.3f), 2.5f, 7f));
            int nf = 0;
            foreach (var m in miejsca)
            {
                for (int j = 0; j < 2; j++)
                {
                    // Each gate place gets two stations 6.5 m before and after it, kept 1 m inside
                    // the path. Each station gets a mast on both sides, so up to four flags per
                    // gate.
                    float s = Mathf.Clamp(m + (j == 0 ? -6.5f : 6.5f), 1f, path.TotalLength - 1f);
                    path.Sample(s, out var p, out var q);
                    var fwd = q * Vector3.forward;
                    fwd.y = 0f;
                    // A path direction with no horizontal part gives no usable side vector, so
                    // that station is skipped.
                    if (fwd.sqrMagnitude < 0.0001f) continue;
                    fwd.Normalize();
                    // fwd turned −90° about y. For fwd (0,0,1), bok is (1,0,0), to the right of
                    // travel.
                    var bok = new Vector3(fwd.z, 0f, -fwd.x);
                    for (int strona = -1; strona <= 1; strona += 2)
                    {
                        var u = new GameObject("Flaga");
                        u.transform.SetParent(rodzic, false);
                        // A small per-flag turn so the flags are not parallel. For nf 0, 1, 2, 3
                        // it gives 12°, −6°, 18° and 0°.
                        float skret = (nf % 2 == 0 ? 12f : -9f) + nf * 3f;
                        var poz = p + bok * (strona * 5.65f);
                        // The foot never rises above the road point. The mast reaches 0.6 m below
                        // the origin to hide small gaps with the terrain.
                        poz.y = Mathf.Min(p.y, Ziemia(poz, p.y));
                        u.transform.SetPositionAndRotation(poz,
                            Quaternion.LookRotation(Quaternion.Euler(0f, skret, 0f) * fwd * strona, Vector3.up));
                        var tk = new GameObject("Tkanina");
                        tk.transform.SetParent(u.transform, false);
                        tk.AddComponent<MeshFilter>().sharedMesh = flagaSiatka;
                        var rt = tk.AddComponent<MeshRenderer>();
                        // Colours cycle through the three materials in creation order.
                        rt.sharedMaterial = flagaMaty[nf % flagaMaty.Length];
                        rt.shadowCastingMode = ShadowCastingMode.Off;
                        var ms = new GameObject("Maszt");
                        ms.transform.SetParent(u.transform, false);
                        ms.AddComponent<MeshFilter>().sharedMesh = masztSiatka;
                        var rm = ms.AddComponent<MeshRenderer>();
                        rm.sharedMaterial = masztMat;
                        rm.shadowCastingMode = ShadowCastingMode.Off;
                        nf++;
                    }
                }
            }
            return nf;
        }

        // Dwa stada krążące przed kamerą; stado za plecami albo za daleko odradza się z przodu.
        public class Ptaki : MonoBehaviour
        {
            struct Ptak
            {
                public Transform tr;
                public int stado;
                public float kat, promien, wys, predkosc, faza;
            }

            struct Stado
            {
                public Vector3 srodek, dryf;
                public bool jest;
            }

            readonly List<Ptak> lista = new List<Ptak>();
            readonly Stado[] stada = new Stado[2];
            /// <summary>
            /// A fixed seed gives the same sequence of sizes, orbits and spawn choices on every
            /// run.
            /// </summary>
            readonly System.Random rng = new System.Random(20261111);
            float wys0, promien0, przod0;

            float R() => (float)rng.NextDouble();

            public int Start0(int ile)
            {
                if (ptakMat == null)
                    ptakMat = new Material(shPtak) { name = "PtakMat", enableInstancing = false };
                wys0 = V("ptakiWys", 40f);
                promien0 = V("ptakiPromien", 38f);
                // Spawn distance is at least 120 m ahead. The defaults are 320 m ahead, 40 m high
                // and a 38 m circle radius.
                przod0 = Mathf.Max(120f, V("ptakiPrzod", 320f));
                for (int i = 0; i < ile; i++)
                {
                    var g = new GameObject("Ptak" + i);
                    g.transform.SetParent(transform, false);
                    g.AddComponent<MeshFilter>().sharedMesh = PtakSiatka();
                    var r = g.AddComponent<MeshRenderer>();
                    r.sharedMaterial = ptakMat;
                    r.shadowCastingMode = ShadowCastingMode.Off;
                    r.receiveShadows = false;
                    g.transform.localScale = Vector3.one * Mathf.Lerp(1.6f, 2.4f, R());
                    // Integer division splits the birds in halves. With ile 9, birds 0–4 get flock
                    // 0 and birds 5–8 get flock 1.
                    int st = Mathf.Min(i * 2 / Mathf.Max(1, ile), 1);
                    lista.Add(new Ptak
                    {
                        tr = g.transform,
                        stado = st,
                        kat = R() * Mathf.PI * 2f,
                        promien = promien0 * Mathf.Lerp(0.45f, 1.3f, R()),
                        wys = wys0 * Mathf.Lerp(0.75f, 1.35f, R()),
                        predkosc = Mathf.Lerp(9f, 13f, R()) * (st == 0 ? 1f : -1f),
                        faza = R() * 10f
                    });
                }
                return lista.Count;
            }

            void Odrodz(ref Stado s, int nr, Vector3 p, Vector3 f, Vector3 bok, bool pierwszy)
            {
                // The first placement is fixed: flock 0 at 0.75 × przod0 on the left, flock 1 at
                // 1.25 × przod0 on the right (240 m and 400 m by default). Later respawns use a
                // random 1–1.35 × przod0 and a random side, 20–105 m off the view line.
                float przod = przod0 * (pierwszy ? (nr == 0 ? 0.75f : 1.25f) : Mathf.Lerp(1f, 1.35f, R()));
                float wbok = Mathf.Lerp(20f, 105f, R()) * (pierwszy ? (nr == 0 ? -1f : 1f) : (R() < 0.5f ? -1f : 1f));
                s.srodek = p + f * przod + bok * wbok;
                float k = R() * Mathf.PI * 2f;
                // A slow horizontal drift of 1.5–3.5 m/s in a random direction, kept until the
                // next respawn.
                s.dryf = new Vector3(Mathf.Cos(k), 0f, Mathf.Sin(k)) * Mathf.Lerp(1.5f, 3.5f, R());
                s.jest = true;
            }

            void LateUpdate()
            {
                var cam = KameraSwiata.Glowna();
                // Birds follow whichever camera KameraSwiata returns, and nothing moves while it
                // is null.
                if (cam == null || lista.Count == 0) return;
                float dt = Time.deltaTime;
                var c = cam.transform.position;
                var f = cam.transform.forward;
                f.y = 0f;
                if (f.sqrMagnitude < 0.0001f) f = Vector3.forward;
                f.Normalize();
                var bok = new Vector3(f.z, 0f, -f.x);
                for (int i = 0; i < 2; i++)
                {
                    ref Stado s = ref stada[i];
                    var d = s.srodek - c;
                    d.y = 0f;
                    float odl = d.magnitude;
                    if (!s.jest) Odrodz(ref s, i, c, f, bok, true);
                    else if (odl > 110f && Vector3.Dot(d, f) < odl * 0.42f || odl > przod0 * 1.8f)
                        Odrodz(ref s, i, c, f, bok, false);
                    else s.srodek += s.dryf * dt;
                    // The flock centre is never below the terrain under it, nor below 2 m under
                    // the camera.
                    s.srodek.y = Mathf.Max(Ziemia(s.srodek, c.y - 2f), c.y - 2f);
                }
                float t = Time.time;
                for (int i = 0; i < lista.Count; i++)
                {
                    var p = lista[i];
                    // Angular speed is linear speed divided by the radius, with the radius floored
                    // at 12 m. A 10 m/s bird on a 40 m circle turns 0.25 rad/s. The write-back is
                    // needed because Ptak is a struct.
                    p.kat += p.predkosc / Mathf.Max(12f, p.promien) * dt;
                    lista[i] = p;
                    // The radius breathes ±15% with a period of about 57 s, and the height bobs ±4
                    // m with a period of about 27 s, each offset by the bird's phase.
                    float r = p.promien * (1f + 0.15f * Mathf.Sin(t * 0.11f + p.faza));
                    var poz = stada[p.stado].srodek + new Vector3(Mathf.Cos(p.kat) * r,
                        p.wys + 4f * Mathf.Sin(t * 0.23f + p.faza), Mathf.Sin(p.kat) * r);
                    float zn = Mathf.Sign(p.predkosc);
                    // The heading is the circle tangent, flipped for the reverse-circling flock.
                    // The −18° roll banks the bird into its turn.
                    var kier = new Vector3(-Mathf.Sin(p.kat), 0f, Mathf.Cos(p.kat)) * zn;
                    p.tr.SetPositionAndRotation(poz,
                        Quaternion.LookRotation(kier, Vector3.up) * Quaternion.Euler(0f, 0f, -18f * zn));
                }
            }
        }
    }
}
