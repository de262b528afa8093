/*
 * Reads one command-line flag once and uses it to switch a set of rider and bicycle visual tweaks
 * on or off, and to override their tuning values by key. Every other member asks V or Wl for its
 * setting. When the flag says off, or RealizmObrazu.Wlaczony is false, V returns the "stara" value
 * and Wl returns false. Rower edits a bike hierarchy: it adds contact-shadow and spoke components,
 * swaps frame meshes for copies whose rear vertices are pulled toward the x axis, and replaces the
 * pedal skinned renderer with generated pedal meshes parented to the pedal bones. All caches and
 * parsed settings are static and shared by every caller.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GarvoRia
{
    // ZAWODNIK v2: promień koła z modelu, wygląd z Resources, pedały z kości, zwężony tył ramy.
    public static class ZawodnikV2
    {
        /// <summary>
        /// The argument after the flag is either "off" or comma-separated key=value pairs, for
        /// example "tyl=0.5,kola=0".
        /// </summary>
        public const string Flaga = "-garvoria-zawodnik";
        // promień koła w modelu roweru (przy skali 1)
        public const float PromienKolaModelu = 0.3805f;

        /// <summary>
        /// Stays null when the flag is absent or set to off; V then returns "nowa" and Wl returns
        /// "domyslnie".
        /// </summary>
        static Dictionary<string, float> cli;
        /// <summary>
        /// parsed makes Cli run only once per process; off forces the old behaviour everywhere.
        /// </summary>
        static bool parsed, off;

        // tył ramy zwężany od tego z w stronę tylnego koła, tylko poniżej tego y
        const float TylOdZ = -0.3f;
        const float TylDoY = 0.36f;

        /// <summary>
        /// Built once and shared by every pedal created in Rower.
        /// </summary>
        static Mesh pedalSiatka;
        static Material pedalMat;
        const string PedalNazwa = "Zatrzask";

        /// <summary>
        /// Keyed by resource name; a null result is stored too, so a missing resource is loaded and
        /// warned about only once.
        /// </summary>
        static readonly Dictionary<string, Material> zamienniki = new Dictionary<string, Material>();
        /// <summary>
        /// Sample points for Tab. TylC and TylH hold values at the same z as TylZ, so all three
        /// need equal length, and TylZ must ascend.
        /// </summary>
        static readonly float[] TylZ = { -0.45f, -0.42f, -0.4f, -0.38f, -0.36f, -0.34f, -0.32f, -0.3f };
        static readonly float[] TylC = { 0.091f, 0.09f, 0.0875f, 0.0825f, 0.075f, 0.065f, 0.055f, 0.0535f };
        static readonly float[] TylH = { 0.02f, 0.02f, 0.0125f, 0.0125f, 0.015f, 0.015f, 0.015f, 0.0135f };
        /// <summary>
        /// ramyWaskie maps each source frame mesh to its narrowed copy, or to null when the mesh is
        /// unreadable. ramyZrobione holds the copies so Rower never narrows a copy a second time.
        /// </summary>
        static readonly Dictionary<Mesh, Mesh> ramyWaskie = new Dictionary<Mesh, Mesh>();
        static readonly HashSet<Mesh> ramyZrobione = new HashSet<Mesh>();

        static void Cli()
        {
            if (parsed) return;
            parsed = true;
            // When RealizmObrazu is disabled, everything is off whatever the arguments say.
            if (!RealizmObrazu.Wlaczony) { off = true; return; }
            string[] args = System.Environment.GetCommandLineArgs();
            int i = System.Array.IndexOf(args, Flaga);
            // If the flag is missing or is the last argument, cli stays null and the feature runs
            // on the "nowa" defaults.
            if (i < 0 || i + 1 >= args.Length) return;
            if (args[i + 1] == "off")
            {
                off = true;
                UnityEngine.Debug.Log("[zawodnik] " + Flaga + " off (wygląd i ruch sprzed pakietu)");
                return;
            }
            cli = new Dictionary<string, float>();
            // A pair that does not split into exactly two parts, or whose value is not an
            // invariant-culture float, is dropped silently. A later duplicate key overwrites an
            // earlier one.
            foreach (string part in args[i + 1].Split(','))
            {
                string[] kv = part.Split('=');
                float v;
                if (kv.Length == 2 && float.TryParse(kv[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out v))
                    cli[kv[0].Trim()] = v;
            }
            UnityEngine.Debug.Log("[zawodnik] " + Flaga + " " + args[i + 1] + " (kluczy: " + cli.Count + ")");
        }

        public static bool Wlaczony { get { Cli(); return !off; } }

        /// <summary>Wartość z linii poleceń (klucz=wartość), inaczej wartość domyślna.</summary>
        public static float V(string klucz, float nowa, float stara)
        {
            Cli();
            if (off) return stara;
            float v;
            return cli != null && cli.TryGetValue(klucz, out v) ? v : nowa;
        }

        /// <summary>
        /// A key counts as true only when its value is above 0.5, so "kola=0" turns wheel radii
        /// off. When off is set, the result is false whatever the default.
        /// </summary>
        public static bool Wl(string klucz, bool domyslnie = true)
        {
            Cli();
            if (off) return false;
            float v;
            return cli != null && cli.TryGetValue(klucz, out v) ? v > 0.5f : domyslnie;
        }

        /// <summary>Promień koła z modelu i skali, inaczej wartość ze sceny.</summary>
        public static float PromienKola(Transform kolo, float zeSceny)
        {
            if (kolo == null || !Wl("kola")) return zeSceny;
            // Only the y scale is used. A scale of 1.2 gives 0.4566, which is accepted; a scale of
            // 2 gives 0.761 and falls back to the scene value. The negated range test also rejects
            // NaN.
            float r = PromienKolaModelu * Mathf.Abs(kolo.lossyScale.y);
            if (!(r > 0.15f && r < 0.6f)) return zeSceny;
            return r;
        }

        /// <summary>Połysk lakieru, skóry i stroju.</summary>
        public static void Dostroj(Material m)
        {
            // Materials without _Smoothness are left untouched.
            if (m == null || !m.HasProperty("_Smoothness")) return;
            string nazwa = m.name;
            // The clear-coat branch returns early, so the frame lacquer never also receives skin
            // or clothes tuning. It only runs when the _CLEARCOATMAP keyword is enabled.
            if (nazwa.Contains("Rower_Cervelo") && Lakier && m.HasProperty("_ClearCoatMask") && m.IsKeywordEnabled("_CLEARCOATMAP"))
            {
                m.SetFloat("_ClearCoatMask", V("lakierMaska", 1f, 1f));
                m.SetFloat("_ClearCoatSmoothness", V("lakierGl", 0.92f, 0.92f));
                return;
            }
            if (!Wl("mat")) return;
            // Head skin is skipped. Names containing M_Skin_K use the "skoraGlK" key instead of
            // "skoraGl".
            if (nazwa.Contains("M_Skin"))
            {
                if (nazwa.Contains("Glowa")) return;
                bool k = nazwa.Contains("M_Skin_K");
                m.SetFloat("_Smoothness", k ? V("skoraGlK", 0.28f, 0.75f) : V("skoraGl", 0.4f, 0.75f));
                // The bump scale is written only when it differs from 1, so under "off", where V
                // returns 1, the bump scale keeps its asset value.
                float norm = V("skoraNorm", 1.5f, 1f);
                if (Mathf.Abs(norm - 1f) > 0.001f && m.HasProperty("_BumpScale"))
                    m.SetFloat("_BumpScale", norm);
            }
            else if (nazwa.Contains("M_Clothes"))
            {
                m.SetFloat("_Smoothness", V("strojGl", 0.36f, 0.5f));
            }
        }

        static Material Zasob(string nazwa)
        {
            Material mat;
            if (zamienniki.TryGetValue(nazwa, out mat)) return mat;
            mat = Resources.Load<Material>("ZawodnikV2/" + nazwa);
            zamienniki[nazwa] = mat;
            if (mat == null)
                UnityEngine.Debug.LogWarning("[zawodnik] brak Resources/ZawodnikV2/" + nazwa + " (menu ZAWODNIK v2 w edytorze), zostaje stary materiał");
            return mat;
        }

        /// <summary>
        /// Always false on mobile, whatever the "lakier" key says.
        /// </summary>
        static bool Lakier { get { return !BramevelPlatforma.Mobilna && Wl("lakier"); } }

        /// <summary>Materiał ramy z lakierem, jeśli jest w Resources.</summary>
        public static Material Zamiennik(Material baza)
        {
            if (baza == null || !Lakier) return baza;
            // Only this exact name is swapped. If the v2 resource is missing, the base material is
            // kept.
            if (baza.name == "URP_M_Rower_Cervelo")
            {
                Material mat = Zasob("URP_M_Rower_Cervelo_v2");
                if (mat != null) return mat;
            }
            return baza;
        }

        /// <summary>Skorupa kasku dostaje materiał z lakierem.</summary>
        public static void Kask(GameObject root)
        {
            if (root == null || !Lakier) return;
            Material skorupa = null;
            foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Only a renderer named Helmet whose mesh is HelmetTT is touched.
                if (smr.name != "Helmet" || smr.sharedMesh == null || smr.sharedMesh.name != "HelmetTT") continue;
                // The array is edited and then assigned back, because assigning it is what applies
                // the change to the renderer.
                Material[] mats = smr.sharedMaterials;
                bool zmiana = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null || mats[i].name != "HelmetShellMat") continue;
                    if (skorupa == null) skorupa = Zasob("HelmetShellMat_v2");
                    // A missing resource ends the whole method, leaving every helmet with its old
                    // material.
                    if (skorupa == null) return;
                    mats[i] = skorupa;
                    zmiana = true;
                }
                if (zmiana) smr.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Piecewise-linear lookup, clamped at both ends. For x = -0.41, which lies halfway between
        /// -0.42 and -0.40, TylC gives Lerp(0.09, 0.0875, 0.5) = 0.08875.
        /// </summary>
        static float Tab(float[] xs, float[] ys, float x)
        {
            if (x <= xs[0]) return ys[0];
            for (int i = 1; i < xs.Length; i++)
                if (x <= xs[i])
                    return Mathf.Lerp(ys[i - 1], ys[i], (x - xs[i - 1]) / (xs[i] - xs[i - 1]));
            return ys[ys.Length - 1];
        }

        /// <summary>Nowa odległość od osi (x) dla wierzchołka tyłu ramy.</summary>
        public static float TylX(float ax, float z, float sila)
        {
            // Each cross-section is taken at z. Points inside wewnStary are scaled proportionally
            // toward the axis; outer points are moved in by ciecie and their offset from wDzwonie
            // is multiplied by scisk. Both branches give wewnNowy at ax = wewnStary, so the shape
            // stays continuous. At z = TylOdZ both ciecie and scisk are neutral, so nothing moves
            // there.
            if (z > TylOdZ) return ax;
            float wDzwonie = Tab(TylZ, TylC, z);
            float wDziurze = Tab(TylZ, TylH, z);
            float ciecie = (0.027f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(TylOdZ, -0.39f, z))
                + 0.004f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.39f, -0.43f, z))) * sila;
            // Mathf.Lerp clamps t, so a sila above 1 deepens ciecie while scisk stops at 0.6.
            float scisk = Mathf.Lerp(1f, Mathf.Lerp(1f, 0.6f, sila), Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.36f, -0.41f, z)));
            float srodekNowy = wDzwonie - ciecie;
            float wewnStary = wDzwonie - wDziurze;
            float wewnNowy = srodekNowy - wDziurze * scisk;
            // A worked case at z = -0.45 with sila 1: ciecie is 0.031 and scisk is 0.6, so ax
            // 0.091 becomes 0.06, and ax 0.05 becomes about 0.0338.
            if (ax < wewnStary) return ax * (wewnNowy / wewnStary);
            return srodekNowy + (ax - wDzwonie) * scisk;
        }

        static Mesh RamaWaska(Mesh org)
        {
            Mesh wasko;
            if (ramyWaskie.TryGetValue(org, out wasko)) return wasko;
            wasko = null;
            if (org.isReadable)
            {
                // "off" would give 0, but Rower only calls this method when "tyl" is above 0.001.
                float sila = Mathf.Clamp(V("tyl", 1f, 0f), 0f, 1.3f);
                Vector3[] wierzch = org.vertices;
                int zmienione = 0;
                for (int i = 0; i < wierzch.Length; i++)
                {
                    Vector3 p = wierzch[i];
                    // Only vertices behind TylOdZ and below TylDoY are reshaped.
                    if (p.z > TylOdZ || p.y > TylDoY) continue;
                    float ax = Mathf.Abs(p.x);
                    float nx = TylX(ax, p.z, sila);
                    if (Mathf.Abs(nx - ax) < 1e-06f) continue;
                    // The sign is restored so both sides narrow symmetrically about x = 0.
                    p.x = p.x < 0f ? -nx : nx;
                    wierzch[i] = p;
                    zmienione++;
                }
                // The edit goes into a copy, leaving the source asset as it was. The name is
                // copied back because Instantiate appends "(Clone)".
                wasko = Object.Instantiate(org);
                wasko.name = org.name;
                wasko.vertices = wierzch;
                wasko.RecalculateBounds();
                ramyZrobione.Add(wasko);
                UnityEngine.Debug.Log(string.Format("[zawodnik] rama {0}: tył zwężony, {1} wierzchołków z {2}, siła {3:F2}",
                    org.name, zmienione, wierzch.Length, sila));
            }
            else
            {
                UnityEngine.Debug.LogWarning("[zawodnik] rama " + org.name + " bez odczytu wierzchołków, tył zostaje szeroki");
            }
            // Null is cached as well, so an unreadable mesh is warned about only once.
            ramyWaskie[org] = wasko;
            return wasko;
        }

        static Mesh PedalSiatka()
        {
            if (pedalSiatka != null) return pedalSiatka;
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var tris = new List<int>();

            // Each quad gets its own four vertices, so every face has one flat normal. Its two
            // triangles share p0.
            void Sciana(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 n)
            {
                int start = verts.Count;
                verts.Add(p0);
                verts.Add(p1);
                verts.Add(p2);
                verts.Add(p3);
                for (int k = 0; k < 4; k++) normals.Add(n);
                tris.Add(start); tris.Add(start + 1); tris.Add(start + 2);
                tris.Add(start); tris.Add(start + 2); tris.Add(start + 3);
            }

            // The box spans x ±0.027, y -0.004..0.012 and z ±0.03. The top is inset by skos at
            // front and back, so those faces slant: a rise of 0.016 over a run of 0.008 gives the
            // normal (0, 0.45, ±0.89).
            float xL = -0.027f, xP = 0.027f;
            float yD = -0.004f, yG = 0.012f;
            float zT = -0.03f, zP = 0.03f;
            float skos = 0.008f;

            Sciana(new Vector3(xL, yG, zT + skos), new Vector3(xL, yG, zP - skos), new Vector3(xP, yG, zP - skos), new Vector3(xP, yG, zT + skos), Vector3.up);
            Sciana(new Vector3(xL, yD, zP), new Vector3(xL, yD, zT), new Vector3(xP, yD, zT), new Vector3(xP, yD, zP), Vector3.down);
            Sciana(new Vector3(xL, yD, zT), new Vector3(xL, yG, zT + skos), new Vector3(xP, yG, zT + skos), new Vector3(xP, yD, zT), new Vector3(0f, 0.45f, -0.89f));
            Sciana(new Vector3(xP, yD, zP), new Vector3(xP, yG, zP - skos), new Vector3(xL, yG, zP - skos), new Vector3(xL, yD, zP), new Vector3(0f, 0.45f, 0.89f));
            Sciana(new Vector3(xL, yD, zP), new Vector3(xL, yG, zP - skos), new Vector3(xL, yG, zT + skos), new Vector3(xL, yD, zT), Vector3.left);
            Sciana(new Vector3(xP, yD, zT), new Vector3(xP, yG, zT + skos), new Vector3(xP, yG, zP - skos), new Vector3(xP, yD, zP), Vector3.right);

            // oś pedału: 8 ścianek walca
            for (int i = 0; i < 8; i++)
            {
                // Eight 45° segments of radius 0.0065 run along +x from the box side at 0.027 to
                // 0.056, with radial normals and no end caps. The finished mesh has 24 + 32 = 56
                // vertices.
                float k0 = i * Mathf.PI * 2f / 8f;
                float k1 = (i + 1) * Mathf.PI * 2f / 8f;
                Vector3 n0 = new Vector3(0f, Mathf.Cos(k0), Mathf.Sin(k0));
                Vector3 n1 = new Vector3(0f, Mathf.Cos(k1), Mathf.Sin(k1));
                int start = verts.Count;
                verts.Add(new Vector3(0.027f, 0.004f, 0f) + n0 * 0.0065f);
                verts.Add(new Vector3(0.056f, 0.004f, 0f) + n0 * 0.0065f);
                verts.Add(new Vector3(0.056f, 0.004f, 0f) + n1 * 0.0065f);
                verts.Add(new Vector3(0.027f, 0.004f, 0f) + n1 * 0.0065f);
                normals.Add(n0);
                normals.Add(n0);
                normals.Add(n1);
                normals.Add(n1);
                tris.Add(start); tris.Add(start + 1); tris.Add(start + 2);
                tris.Add(start); tris.Add(start + 2); tris.Add(start + 3);
            }

            pedalSiatka = new Mesh { name = "PedalZatrzaskowy" };
            pedalSiatka.SetVertices(verts);
            pedalSiatka.SetNormals(normals);
            pedalSiatka.SetTriangles(tris, 0);
            pedalSiatka.RecalculateBounds();
            return pedalSiatka;
        }

        /// <summary>Cień kontaktowy, szprychy, zwężony tył ramy i pedały zatrzaskowe na kościach pedałów.</summary>
        public static void Rower(GameObject root)
        {
            if (root == null || !Wlaczony) return;
            if (Wl("kontakt")) CienKontaktowy.Dodaj(root);
            if (Wl("szprychy")) Szprychy.Dodaj(root);

            if (V("tyl", 1f, 0f) > 0.001f)
            {
                foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
                {
                    Mesh mesh = mf.sharedMesh;
                    // Skipping meshes in ramyZrobione lets Rower run again on the same root
                    // without narrowing twice.
                    if (mesh == null || ramyZrobione.Contains(mesh) || !mesh.name.StartsWith("Rower_Cervelo_rama_lod")) continue;
                    Mesh wasko = RamaWaska(mesh);
                    // Null means the mesh was unreadable, so the original stays.
                    if (wasko != null) mf.sharedMesh = wasko;
                }
            }

            if (!Wl("pedaly")) return;
            foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // A renderer needs at least two bones, and both pedal bones must be found by name.
                if (smr.name != "RB_Pedals" || smr.bones == null || smr.bones.Length < 2) continue;
                Transform lewy = null, prawy = null;
                foreach (Transform kosc in smr.bones)
                {
                    if (kosc == null) continue;
                    if (kosc.name == "Dummy_RB_Pedal_L") lewy = kosc;
                    else if (kosc.name == "Dummy_RB_Pedal_R") prawy = kosc;
                }
                if (lewy == null || prawy == null) continue;

                // The material is created lazily once. Without the URP Lit shader, the return
                // stops all further pedal work.
                if (pedalMat == null)
                {
                    Shader sh = Shader.Find("Universal Render Pipeline/Lit");
                    if (sh == null) return;
                    pedalMat = new Material(sh) { name = "PedalZatrzaskowyMat", enableInstancing = false };
                    pedalMat.SetColor("_BaseColor", new Color(0.045f, 0.045f, 0.05f));
                    pedalMat.SetFloat("_Metallic", 0.55f);
                    pedalMat.SetFloat("_Smoothness", 0.42f);
                }

                Vector3 srodek = (lewy.position + prawy.position) * 0.5f;
                foreach (Transform kosc in new[] { lewy, prawy })
                {
                    // An existing child with this name means the pedal was already added, so
                    // calling Rower again does not duplicate it.
                    if (kosc.Find(PedalNazwa) != null) continue;
                    var go = new GameObject(PedalNazwa) { layer = smr.gameObject.layer };
                    go.transform.SetParent(kosc, false);
                    // The axle points along +x in the mesh, so x is mirrored whenever the bone's
                    // right axis faces away from the midpoint between the pedals. A left bone at x
                    // -0.1 with right axis +x gives dot 0.1, so its scale stays 1.
                    bool doSrodka = Vector3.Dot(kosc.right, srodek - kosc.position) >= 0f;
                    go.transform.localScale = new Vector3(doSrodka ? 1f : -1f, 1f, 1f);
                    go.AddComponent<MeshFilter>().sharedMesh = PedalSiatka();
                    MeshRenderer mr = go.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = pedalMat;
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                // The original pedals are hidden, so only the generated ones show.
                smr.enabled = false;
            }
        }

        /// <summary>Rozdzielczość odbić w pikselach.</summary>
        public static int OdbiciaPx()
        {
            if (BramevelPlatforma.Mobilna) return 64;
            int px = Mathf.RoundToInt(V("odbicia", 256f, 64f));
            // For example, 300 becomes 256, 5000 rounds to 4096 and is clamped to 1024, and "off"
            // gives 64.
            return Mathf.Clamp(Mathf.ClosestPowerOfTwo(Mathf.Max(16, px)), 16, 1024);
        }
    }
}
