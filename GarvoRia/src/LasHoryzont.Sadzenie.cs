using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace GarvoRia
{
    /// <summary>
    /// Kępy z listy drzew terenu, sadzenie obrazów w polach siatki, oś trasy, zastępniki i widoczność pól.
    /// </summary>
    public partial class LasHoryzont : MonoBehaviour
    {
        /// Drzewo albo kępa do sadzenia: pozycja świata, gatunek, skala.
        struct Kepa
        {
            /// <summary>
            /// w is the world position of the clump base, and gi indexes Budowa.gat. krzew is set
            /// when the cell's tallest tree is below DrzewaZasieg.KrzewWys, and dal when the mean
            /// axis distance exceeds the threshold read under "dal".
            /// </summary>
            public Vector3 w;
            public bool krzew, dal;
            public int gi;
            /// <summary>
            /// Single scale factor, passed by ZListyDrzew to Posadz as both the width and the
            /// height scale.
            /// </summary>
            public float sk;
        }

        /// Siatka zajętości komórek: 0 pusta, 1 zajęta, 2 w kolejce.
        class Siatka
        {
            /// <summary>
            /// Row-major cell states using the 0/1/2 codes above; w and wys are the grid size in
            /// cells, and minX, minZ its origin cell.
            /// </summary>
            public byte[] zaj;
            public int minX, minZ, w, wys;
        }

        /// Komórka drzew jako sumy bieżące; średnia = suma / n.
        struct Kom
        {
            /// <summary>
            /// sx, sz, sy and sd are summed world X, Z, Y and axis distance over n trees. h is the
            /// tallest tree, not a sum, lisc counts trees of leafy prototypes, and t is the last
            /// terrain that added a tree.
            /// </summary>
            public float sx, sz, sd, sy, h;
            public int n, lisc;
            public Terrain t;
        }

        /// Maska lasu jednego kafla terenu (alfa n × n, wiersz 0 przy min z).
        class MaskaKafla
        {
            /// <summary>
            /// x0, z0 give the tile origin and sx, sz its size in world units; a holds n × n alpha
            /// bytes.
            /// </summary>
            public float x0, z0, sx, sz;
            public byte[] a;
            public int n;
            public Terrain t;
        }

        /// <summary>
        /// One image species. szer and wys are the base card size in metres, and dol is how far the
        /// base is lowered below the ground point. klatki holds atlas frames as (x, y, width,
        /// height), which Posadz scales by the quad corner.
        /// </summary>
        class Gatunek
        {
            public Material mat;
            public float szer, wys, dol, waga;
            public Vector4[] klatki;
        }

        /// Odległość XZ od osi trasy: próbki co krok metrów w kubełkach 64 m; dalej niż maks = maks.
        class OsTrasy
        {
            /// <summary>
            /// Bucket edge in metres. Samples are indexed by the bucket containing them, so a query
            /// only scans buckets near the point.
            /// </summary>
            const float K = 64f;
            readonly float[] x, z;
            readonly float maks;
            readonly Dictionary<long, List<int>> kub = new Dictionary<long, List<int>>();

            public OsTrasy(RoadPath path, float krok, float maks)
            {
                this.maks = maks;
                // Samples are spaced krok apart and include both ends. For example, a 1000 m path
                // with krok 4 gives 251 samples, the last at 1000 m.
                int n = Mathf.Max(2, Mathf.CeilToInt(path.TotalLength / krok) + 1);
                x = new float[n]; z = new float[n];
                for (int i = 0; i < n; i++)
                {
                    // The last sample may lie past the end (1001 m path: 252 samples, index 251 at
                    // 1004 m), so the distance is clamped to TotalLength.
                    path.Sample(Mathf.Min(path.TotalLength, i * krok), out var w, out _);
                    x[i] = w.x; z[i] = w.z;
                    long k = Klucz(Mathf.FloorToInt(w.x / K), Mathf.FloorToInt(w.z / K));
                    if (!kub.TryGetValue(k, out var l)) kub[k] = l = new List<int>();
                    l.Add(i);
                }
            }

            public float Od(float px, float pz) => Najblizszy(px, pz, out _);

            public float Najblizszy(float px, float pz, out Vector2 o)
            {
                o = new Vector2(px, pz);
                int cx = Mathf.FloorToInt(px / K), cz = Mathf.FloorToInt(pz / K);
                float best = float.MaxValue;
                // Ring limit that covers maks. For maks 1400: 1400 / 64 = 21.875, which rounds up
                // to 22, plus 1 gives 23 rings.
                int R = Mathf.CeilToInt(maks / K) + 1;
                // Pierścienie kubełków od środka; dalszy pierścień nie da bliższej próbki niż (r - 1) · K.
                for (int r = 0; r <= R && best > (r - 1) * K * (r - 1) * K; r++)
                    for (int dz = -r; dz <= r; dz++)
                        for (int dx = -r; dx <= r; dx++)
                        {
                            // Only cells on the border of ring r are visited; inner cells were
                            // already scanned by smaller rings.
                            if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) != r || !kub.TryGetValue(Klucz(cx + dx, cz + dz), out var l)) continue;
                            foreach (int i in l)
                            {
                                // Squared distances are compared throughout; the square root is
                                // taken once at the end.
                                float d = (x[i] - px) * (x[i] - px) + (z[i] - pz) * (z[i] - pz);
                                if (d < best) { best = d; o = new Vector2(x[i], z[i]); }
                            }
                        }
                // With no sample in range, best stays at float.MaxValue and the result is clamped
                // to maks.
                return Mathf.Min(maks, Mathf.Sqrt(best));
            }
        }

        /// Stan jednej budowy lasu z obrazów: teren, maska, odległości od osi i listy wierzchołków pól.
        struct Budowa
        {
            /// <summary>
            /// tp is the world origin of the planting area and ts its extent; planting coordinates
            /// are relative to tp. The dictionaries are keyed by the field key from Posadz, and
            /// each list holds four entries per planted quad.
            /// </summary>
            public Vector3 tp, ts;
            public List<Gatunek> gat;
            public bool zKep;
            public int giSufit, ng, px, pz, ox, oz, drzew, czubkow, stalych;
            public Color32[] pik;
            public float prog, krok, odOsi, doOsi, pole, dno, dnoZapas, staleDo, odstepJezdni, najSzer, najWys;
            public float[] odl;
            public OsTrasy osT;
            /// <summary>
            /// wierz holds base positions, nar the corner offsets, wyc the (part, dno, dnoZapas,
            /// distance) vectors, uv the atlas UV plus species index, skr the edge vectors and kol
            /// the tints; tr3 holds one triangle list per species.
            /// </summary>
            public Dictionary<int, List<Vector3>> wierz, uv;
            public Dictionary<int, List<Vector2>> nar;
            public Dictionary<int, List<Vector4>> wyc, skr;
            public Dictionary<int, List<Color32>> kol;
            public Dictionary<int, List<int>[]> tr3;
        }

        static void NowePola(ref Budowa b)
        {
            // Replaces all per-field lists, so anything planted earlier into this Budowa is
            // dropped.
            b.wierz = new Dictionary<int, List<Vector3>>(); b.uv = new Dictionary<int, List<Vector3>>();
            b.nar = new Dictionary<int, List<Vector2>>(); b.wyc = new Dictionary<int, List<Vector4>>();
            b.skr = new Dictionary<int, List<Vector4>>(); b.kol = new Dictionary<int, List<Color32>>();
            b.tr3 = new Dictionary<int, List<int>[]>();
        }

        /// Punkt (lokalnie w terenie) leży w lesie, gdy maska przekracza próg; poza maską nie.
        static bool WLesie(float x, float z, ref Budowa b)
        {
            // Points outside the terrain rectangle count as not forest, so Skraj treats the area
            // beyond the terrain edge as open.
            if (x < 0f || z < 0f || x >= b.ts.x || z >= b.ts.z) return false;
            // Maps the point into a fixed 2048 × 2048 pixel mask, clamped to the last row and
            // column. For example, x = ts.x / 2 gives column 1024.
            int mx = Mathf.Min(2047, (int)(x / b.ts.x * 2048f)), mz = Mathf.Min(2047, (int)(z / b.ts.z * 2048f));
            return b.pik[mx + mz * 2048].a >= b.prog;
        }

        /// Odległość punktu terenu od osi trasy; o = najbliższy punkt osi w XZ świata.
        static float OdlegloscOdOsi(float x, float z, out Vector2 o, ref Budowa b)
        {
            // Converts terrain-local coordinates to world space before the query, because OsTrasy
            // stores world XZ.
            return b.osT.Najblizszy(b.tp.x + x, b.tp.z + z, out o);
        }

        /// Otwarcie lasu w kierunku (dx, dz): udział próbek co 8 m do 32 m, które leżą poza maską (1 = skraj).
        static float Skraj(float x, float z, float dx, float dz, ref Budowa b)
        {
            float s = 0f;
            // Samples at 8, 16, 24 and 32 m. Two samples outside the forest give 0.5.
            for (int k = 1; k <= 4; k++) if (!WLesie(x + dx * 8f * k, z + dz * 8f * k, ref b)) s += 0.25f;
            return s;
        }

        /// Sadzi jeden obraz: cztery wierzchołki w punkcie podstawy, rogi rozwija shader ku kamerze.
        /// Kępy bliżej osi niż staleDo idą do osobnych pól (klucz od px·pz), które rzucają cień.
        static void Posadz(float x, float z, float y, int gi, float skSzer, float skWys, int ix, int iz,
                           Vector4 skraj, float czesc, float d, ref Budowa b)
        {
            var g = b.gat[gi];
            // Field cell of the point, clamped into the px × pz grid so points on the far edge
            // stay in the last field.
            int fx = Mathf.Clamp((int)(x / b.pole), 0, Mathf.Max(0, b.px - 1)), fz = Mathf.Clamp((int)(z / b.pole), 0, Mathf.Max(0, b.pz - 1));
            bool stala = d < b.staleDo;
            // Near-axis (stała) clumps get keys offset by px·pz; Pola relies on keys ≥ px·pz to
            // turn shadows on. For example, with px 4 and pz 3, field (1, 2) has key 9, or 21 when
            // stała.
            int klucz = fx + fz * b.px + (stala ? b.px * b.pz : 0);
            if (stala) b.stalych++;
            // Each new field key gets every parallel list plus one triangle list per species, so
            // all lists stay index-aligned with wierz.
            if (!b.wierz.TryGetValue(klucz, out var lw))
            {
                b.wierz[klucz] = lw = new List<Vector3>();
                b.nar[klucz] = new List<Vector2>(); b.wyc[klucz] = new List<Vector4>(); b.uv[klucz] = new List<Vector3>();
                b.skr[klucz] = new List<Vector4>(); b.kol[klucz] = new List<Color32>();
                var t = new List<int>[b.ng];
                for (int i = 0; i < b.ng; i++) t[i] = new List<int>();
                b.tr3[klucz] = t;
            }
            float sz = g.szer * skSzer, wy = g.wys * skWys;
            // A part below 1 means only the upper portion of the image is shown; such plantings
            // are counted as tops.
            if (czesc < 0.999f) b.czubkow++;
            // The atlas frame is Skrot(ix, iz) modulo the frame count.
            var kl = g.klatki[(int)(Skrot(ix, iz, 5u) % (uint)Mathf.Max(1, g.klatki.Length))];
            byte jas = (byte)(205 + 50 * Los(ix, iz, 6u));
            var c = new Color32(jas, jas, jas, 255);
            // Same czubki: pokazana tylko górna część obrazu, podstawa schodzi do dna koron z zapasem.
            var pos = new Vector3(b.tp.x + x, y - g.dol * skWys - (czesc < 0.999f ? b.dnoZapas : 0f), b.tp.z + z);
            int baza = lw.Count;
            for (int r = 0; r < 4; r++)
            {
                // Corners run r = 0..3 as (0,0), (1,0), (1,1), (0,1) in (cu, cv).
                float cu = r == 1 || r == 2 ? 1f : 0f, cv = r >= 2 ? 1f : 0f;
                // Visible vertical span of the image. With czesc 1, v equals cv; with czesc 0.4, v
                // runs from 0.6 at the bottom to 1 at the top.
                float v = 1f - czesc + czesc * cv;
                lw.Add(pos);
                // Horizontal offset from −sz/2 to +sz/2 and height v × wy; the shader unfolds the
                // corners from these offsets.
                b.nar[klucz].Add(new Vector2((cu - 0.5f) * sz, v * wy));
                b.wyc[klucz].Add(new Vector4(czesc, b.dno, b.dnoZapas, d));
                // Atlas UV inside frame kl; z carries the species index gi.
                b.uv[klucz].Add(new Vector3(kl.x + cu * kl.z, kl.y + v * kl.w, gi));
                b.skr[klucz].Add(skraj);
                b.kol[klucz].Add(c);
            }
            var tr = b.tr3[klucz][gi];
            // Two triangles (0,2,1) and (0,3,2) over the four corners, added to the submesh of
            // species gi.
            tr.Add(baza); tr.Add(baza + 2); tr.Add(baza + 1); tr.Add(baza); tr.Add(baza + 3); tr.Add(baza + 2);
            b.drzew++;
            // Largest card sizes so far; Pola uses them to pad every field's bounds.
            b.najSzer = Mathf.Max(b.najSzer, sz);
            b.najWys = Mathf.Max(b.najWys, wy);
        }

        /// Siatki pól z list budowy pod rodzicem; pola stałe rzucają cień. Zwraca liczbę pól.
        static int Pola(ref Budowa b, Transform rodzic, Material[] mat, ReflectionProbeUsage sondy,
                        List<Renderer> pola, List<Bounds> granice, List<Mesh> siatki)
        {
            int ile = 0;
            foreach (var par in b.wierz)
            {
                var lw = par.Value;
                var mesh = new Mesh { name = "LasPole" + par.Key, hideFlags = HideFlags.DontSave };
                // Above 65000 vertices the 16-bit index format (max 65535) would overflow, so
                // 32-bit indices are used.
                if (lw.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
                mesh.SetVertices(lw);
                mesh.SetUVs(0, b.nar[par.Key]);
                mesh.SetUVs(1, b.wyc[par.Key]);
                mesh.SetUVs(2, b.uv[par.Key]);
                mesh.SetUVs(3, b.skr[par.Key]);
                mesh.SetColors(b.kol[par.Key]);
                mesh.subMeshCount = b.ng;
                // One submesh per species, matching the material array index for index; fields
                // without a species keep an empty submesh.
                for (int g = 0; g < b.ng; g++) mesh.SetTriangles(b.tr3[par.Key][g], g, false);
                var granica = new Bounds(lw[0], Vector3.zero);
                // Every fourth vertex is a quad's base; the other three repeat the same position.
                for (int i = 4; i < lw.Count; i += 4) granica.Encapsulate(lw[i]);
                // Vertices hold only base points while the shader moves corners outward. Expand
                // adds its size split across both sides, so this pads by najSzer on each side in X
                // and Z.
                granica.Expand(new Vector3(b.najSzer * 2f, 0f, b.najSzer * 2f));
                // Raises the top by the tallest card, then lowers the bottom by 2 m, so culling
                // does not drop cards that rise above their base.
                granica.Encapsulate(granica.max + new Vector3(0f, b.najWys, 0f));
                granica.Encapsulate(granica.min - new Vector3(0f, 2f, 0f));
                mesh.bounds = granica;
                // Passing true frees the CPU copy, so the mesh cannot be read or edited
                // afterwards.
                mesh.UploadMeshData(true);
                var obj = new GameObject("pole");
                obj.transform.SetParent(rodzic, false);
                obj.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = obj.AddComponent<MeshRenderer>();
                mr.sharedMaterials = mat;
                mr.shadowCastingMode = par.Key >= b.px * b.pz && V("cienkep", 1f) > 0.5f ? ShadowCastingMode.On : ShadowCastingMode.Off;
                mr.receiveShadows = true;
                mr.reflectionProbeUsage = sondy;
                pola.Add(mr); granice.Add(granica); siatki.Add(mesh);
                ile++;
            }
            return ile;
        }

        static float WysokoscProt(TreePrototype p)
        {
            // A missing prototype or prefab gets a 16 m default height.
            var go = p != null ? p.prefab : null;
            if (go == null) return 16f;
            var lg = go.GetComponentInChildren<LODGroup>(true);
            // An LODGroup size above 1 m is taken as the height. Otherwise the first mesh height
            // is scaled by the prefab's Y scale and kept at 2 m or more.
            if (lg != null && lg.size > 1f) return lg.size;
            var mf = go.GetComponentInChildren<MeshFilter>(true);
            return mf != null && mf.sharedMesh != null ? Mathf.Max(2f, mf.sharedMesh.bounds.size.y * go.transform.lossyScale.y) : 16f;
        }

        /// Kępy z listy drzew terenu: drzewa dalej niż granica od osi zbierane w komórki kepakomorka,
        /// opcjonalnie dopełnione (zwarty las, maska), zasłonięte z trasy pominięte; teren traci zebrane drzewa.
        static void ZListyDrzew(string routeId, RoadPath path, Camera kamera, Scene scena)
        {
            float t0 = Time.realtimeSinceStartup;
            var tereny = new List<Terrain>();
            // Includes inactive terrains but skips layer 30 and terrains without data.
            foreach (var root in scena.GetRootGameObjects())
                foreach (var t in root.GetComponentsInChildren<Terrain>(true))
                    if (t.gameObject.layer != 30 && t.terrainData != null) tereny.Add(t);
            if (tereny.Count == 0) { Debug.Log($"[las] {routeId}: brak terenu, kęp nie ma"); return; }
            var os = new OsTrasy(path, 4f, 1400f);
            float kc = Mathf.Clamp(V("kepakomorka", 10f), 4f, 40f);
            // The band is [odOsi, doOsi) metres from the axis; doOsi is kept at least 10 m beyond
            // odOsi.
            float odOsi = Mathf.Max(0f, V("granica", 100f)), doOsi = Mathf.Max(odOsi + 10f, V("doosi", 1400f));
            bool bezKrzewow = BezKrzewow.Contains(routeId);
            var sl = new Dictionary<long, Kom>();
            Material src = null;
            int zebrane = 0, wszystkich = 0;
            float minx = float.MaxValue, minz = float.MaxValue, maxx = float.MinValue, maxz = float.MinValue;
            foreach (var t in tereny)
            {
                var td = t.terrainData; var prot = td.treePrototypes; var tp = t.transform.position; var ts = td.size;
                // Union rectangle of all terrains; Budowa later uses it as one planting area.
                minx = Mathf.Min(minx, tp.x); minz = Mathf.Min(minz, tp.z); maxx = Mathf.Max(maxx, tp.x + ts.x); maxz = Mathf.Max(maxz, tp.z + ts.z);
                var wys = new float[prot.Length]; var lisc = new bool[prot.Length];
                for (int p = 0; p < prot.Length; p++)
                {
                    wys[p] = WysokoscProt(prot[p]);
                    string nm = prot[p] != null && prot[p].prefab != null ? prot[p].prefab.name : "";
                    // A prototype counts as leafy unless its name is a conifer's, though leafy
                    // shrub names override that.
                    lisc[p] = !Iglak(nm) || KrzewLisciasty(nm);
                    // The first billboard material found among all prototypes becomes the source
                    // material for the clump species.
                    if (src == null && prot[p] != null && prot[p].prefab != null)
                    {
                        var br = prot[p].prefab.GetComponentInChildren<BillboardRenderer>(true);
                        if (br != null && br.billboard != null) src = br.billboard.material;
                    }
                }
                var lista = PelnaLista(td);
                wszystkich += lista.Length;
                var zostaw = new List<TreeInstance>(lista.Length);
                foreach (var ti in lista)
                {
                    int p = ti.prototypeIndex;
                    // Tree positions are normalised 0–1 within the terrain, so they are scaled by
                    // the size and shifted by the terrain origin.
                    float x = tp.x + ti.position.x * ts.x, z = tp.z + ti.position.z * ts.z;
                    float h = (p >= 0 && p < wys.Length ? wys[p] : 16f) * ti.heightScale;
                    float od = os.Od(x, z);
                    // Drzewa przy drodze i poza pasem zostają prawdziwe; krzewy tylko, gdy trasa ich nie chce w kępach.
                    if (od < odOsi || od >= doOsi || (bezKrzewow && h < DrzewaZasieg.KrzewWys)) { zostaw.Add(ti); continue; }
                    // Clump cell of kc metres. Each collected tree adds to its cell's sums, and
                    // the struct is written back because Kom is a value type.
                    long k = Klucz(Mathf.FloorToInt(x / kc), Mathf.FloorToInt(z / kc));
                    sl.TryGetValue(k, out var c);
                    c.sx += x; c.sz += z; c.sd += od; c.sy += tp.y + ti.position.y * ts.y; c.n++;
                    c.h = Mathf.Max(c.h, h); c.t = t;
                    if (p >= 0 && p < lisc.Length && lisc[p]) c.lisc++;
                    sl[k] = c;
                    zebrane++;
                }
                // The terrain drops the collected trees only outside the editor, and only when
                // some were collected.
                if (!Application.isEditor && zostaw.Count != td.treeInstanceCount) td.SetTreeInstances(zostaw.ToArray(), false);
            }
            int dopel = 0;
            if (ChceZwarty(routeId)) dopel += Dopelnij(sl, kc, odOsi, doOsi, tereny, (int)V("sasiedzi", 3f), (int)V("przejscia", 2f), 17u, out _);
            if (GestyZMaski(routeId)) dopel += DopelnijZMaski(sl, kc, odOsi, doOsi, MaskiKafli(scena, tereny, 1024), os, Mathf.Clamp01(V("prog", 0.5f)), 29u);
            // With no cells, even after filling, no object or component is created.
            if (sl.Count == 0) { Debug.Log($"[las] {routeId}: brak drzew dalej niż {odOsi:F0} m od osi, kęp nie ma"); return; }

            var b = default(Budowa);
            b.gat = new List<Gatunek> { new Gatunek { mat = MaterialKep(src, "LasDal kepy", kepyBarwa, kepyNormalna),
                szer = Mathf.Clamp(V("kepaszer", 14f), 4f, 60f), wys = Mathf.Clamp(V("kepawys", 28f), 6f, 60f), klatki = KlatkiIgl(), waga = 1f } };
            if (kepyLiscBarwa != null && V("lisc", 1f) > 0.5f)
                b.gat.Add(new Gatunek { mat = MaterialKep(src, "LasDal kepy lisciaste", kepyLiscBarwa, kepyLiscNormalna),
                    szer = Mathf.Clamp(V("liscszer", 17f), 4f, 60f), wys = Mathf.Clamp(V("liscwys", 26f), 6f, 60f), klatki = KlatkiLisc(), waga = 0f });
            // giSufit −1 and zKep true mark this Budowa as built from clumps.
            b.zKep = true; b.giSufit = -1; b.ng = b.gat.Count;
            b.tp = new Vector3(minx, 0f, minz); b.ts = new Vector3(maxx - minx, 0f, maxz - minz);
            b.pole = Mathf.Clamp(V("pole", 256f), 32f, 512f);
            // Field grid over the union rectangle. For example, 3000 m at 256 m per field gives
            // ceil(11.72) = 12 fields.
            b.px = Mathf.Max(1, Mathf.CeilToInt(b.ts.x / b.pole)); b.pz = Mathf.Max(1, Mathf.CeilToInt(b.ts.z / b.pole));
            b.staleDo = Mathf.Max(0f, V("stale", 50f));
            b.dnoZapas = Mathf.Clamp(V("dnozapas", 1.5f), 0f, 10f);
            b.osT = os;
            NowePola(ref b);
            var wsz = new Kepa[sl.Count]; var odl = new float[sl.Count]; var klucze = new long[sl.Count];
            int n = 0;
            foreach (var kv in sl)
            {
                var c = kv.Value; float sr = Mathf.Max(1, c.n);
                // Species 1 (leafy) is used only when it exists and more than half the cell's
                // trees are leafy. With 3 of 5 leafy, 6 > 5 picks leafy; with 2 of 4, 4 > 4 keeps
                // conifer.
                int gi = b.ng > 1 && c.lisc * 2 > c.n ? 1 : 0;
                odl[n] = c.sd / sr; klucze[n] = kv.Key;
                // The scale maps the tallest tree onto 78% of the card height. For example, 20 m
                // against a 28 m card gives 20 / 21.84 ≈ 0.92, clamped to 0.1–1.25, then
                // multiplied by 0.85 for single-tree cells.
                wsz[n++] = new Kepa { w = new Vector3(c.sx / sr, c.sy / sr, c.sz / sr), gi = gi, krzew = c.h < DrzewaZasieg.KrzewWys,
                    sk = Mathf.Clamp(c.h / (b.gat[gi].wys * 0.78f), 0.1f, 1.25f) * (c.n < 2 ? 0.85f : 1f), dal = c.sd / sr > V("dal", 600f) };
            }
            int ukrytych = 0;
            // Occlusion is tested only for listed routes or when the "widoczne" value is above
            // 0.5; otherwise ukryte stays null and every clump is planted.
            bool[] ukryte = TylkoWidoczne.Contains(routeId) || V("widoczne", 0f) > 0.5f
                ? UkryteZTrasy(wsz, n, path, b.staleDo, b.gat[0].wys, b.gat[b.ng - 1].wys, V("oko", 1.7f), (int)V("rzedy", 2f), V("krycie", 0.9f), V("dom", 600f), out ukrytych)
                : null;
            for (int i = 0; i < n; i++)
            {
                if (ukryte != null && ukryte[i]) continue;
                var k = wsz[i];
                // Splits the long cell key into its high and low 32-bit halves, which then seed
                // the frame and brightness choice in Posadz.
                int ix = (int)(klucze[i] >> 32), iz = (int)(uint)(klucze[i] & 0xFFFFFFFFL);
                // Full images (part 1) with no edge vector. The mean axis distance decides whether
                // the clump goes to a shadow-casting field.
                Posadz(k.w.x - b.tp.x, k.w.z - b.tp.z, k.w.y, k.gi, k.sk, k.sk, ix + 7919, iz + 104729, Vector4.zero, 1f, odl[i], ref b);
            }
            var bp = new GameObject("~LasHoryzont");
            // Puts the root into the route scene instead of whichever scene is active.
            SceneManager.MoveGameObjectToScene(bp, scena);
            var mat = new Material[b.ng];
            for (int i = 0; i < b.ng; i++) mat[i] = b.gat[i].mat;
            var pola = new List<Renderer>(); var granice = new List<Bounds>(); var siatki = new List<Mesh>();
            int ilePol = Pola(ref b, bp.transform, mat, tereny[0].reflectionProbeUsage, pola, granice, siatki);
            var las = bp.AddComponent<LasHoryzont>();
            las.kam = kamera;
            las.pola = pola.ToArray(); las.granice = granice.ToArray(); las.siatki = siatki.ToArray(); las.materialy = mat;
            // Fields stay enabled up to 20 m beyond the fade-out distance, which is at least 60 m.
            las.zasieg = Mathf.Max(60f, V("zanikdo", 950f)) + 20f;
            las.OddalDrzewa(routeId, tereny.ToArray());
            scenaZbudowana = scena;
            Debug.Log($"[las] {routeId}: KĘPY z listy drzew ({kepySkad}): {zebrane} z {wszystkich} drzew terenu w {sl.Count - dopel} kępach po {kc:F0} m, "
                      + $"dopełnionych {dopel}, zasłoniętych z trasy {ukrytych}, posadzonych {b.drzew} w {ilePol} polach, "
                      + $"pas {odOsi:F0}–{doOsi:F0} m od osi; {(Time.realtimeSinceStartup - t0) * 1000f:F0} ms");
        }

        /// Prawdziwe drzewa terenu oddają dal obrazom: LOD według chipa, zasięg do sufitu, gdy jest ustawiony.
        void OddalDrzewa(string routeId, Terrain[] tereny)
        {
            float lod = LodDrzew(routeId, MainMenuController.CurrentChip);
            foreach (var t in tereny)
            {
                if (t == null) continue;
                if (lod > 0f) t.treeLODBiasMultiplier = lod;
                // Only lowers the terrain tree distance, never raises it, and only when a ceiling
                // is set.
                if (DrzewaZasieg.Sufit > 0f) t.treeDistance = Mathf.Min(t.treeDistance, DrzewaZasieg.Sufit + 20f);
            }
        }

        /// Pola widoczne tylko w zasięgu od kamery; z kamery wysoko (dron) pokazuje się cały las.
        void LateUpdate()
        {
            if (kam == null) kam = Camera.main;
            if (kam == null || pola == null) return;
            // The rig lookup runs once; if no rig is found, kameraWysoko stays false for the
            // component's lifetime.
            if (!rigProba) { rigProba = true; rig = FindFirstObjectByType<CameraRig>(); }
            var c = kam.transform.position;
            // Drone view: camera more than 150 m above the terrain under it, which lifts the
            // distance limit for all fields.
            kameraWysoko = rig != null && c.y > WysokoscTerenu.Py(c) + 150f;
            float z2 = kameraWysoko ? float.MaxValue : zasieg * zasieg;
            for (int i = 0; i < pola.Length; i++)
            {
                if (pola[i] == null) continue;
                // SqrDistance is zero inside the bounds, so a field containing the camera is
                // always on.
                bool on = granice[i].SqrDistance(c) < z2;
                // The renderer is written only when its state changes.
                if (pola[i].enabled != on) pola[i].enabled = on;
            }
        }

        void OnDestroy()
        {
            // The component owns the meshes from Pola and the clump materials, so it destroys them
            // itself.
            if (siatki != null) foreach (var m in siatki) if (m != null) Destroy(m);
            if (materialy != null) foreach (var m in materialy) if (m != null) Destroy(m);
        }

        /// Zastępniki prawdziwych drzew przy drodze dalej niż zasięg terenu: obraz z bilbordu prototypu
        /// albo krzyżak z tekstury; drzewa bez jednego i drugiego liczone jako „bez".
        class Zastepniki
        {
            public struct Wzor { public int gi; public bool krzyz; }

            public int bilbordow, krzyzakow, bez;
            public readonly List<Material> maty = new List<Material>();
            Budowa b;
            /// <summary>
            /// Per-tree record: world base, width and height scale, species, cross flag and a
            /// position number that seeds the frame choice.
            /// </summary>
            readonly List<(Vector3 w, float sz, float sw, int gi, bool krzyz, int poz)> drzewa = new List<(Vector3, float, float, int, bool, int)>();
            float zasieg;

            public Zastepniki(float pole)
            {
                // Only the field size and an empty species list are set here; terrain, grid and
                // lists are filled in by Zbuduj.
                b.pole = pole; b.gat = new List<Gatunek>(); b.giSufit = -1;
            }

            public Wzor[] Gatunki(TreePrototype[] prot)
            {
                var o = new Wzor[prot.Length];
                for (int p = 0; p < prot.Length; p++)
                {
                    // −1 means no image was found; Dodaj counts such trees as "bez".
                    o[p].gi = -1;
                    var go = prot[p] != null ? prot[p].prefab : null;
                    if (go == null) continue;
                    var br = go.GetComponentInChildren<BillboardRenderer>(true);
                    var bd = br != null ? br.billboard : null;
                    Texture tx = bd != null && bd.material != null ? bd.material.mainTexture : null;
                    Material src = bd != null ? bd.material : null;
                    var klatki = bd != null && bd.imageCount > 0 ? bd.GetImageTexCoords() : null;
                    if (tx == null)
                    {
                        var mr = go.GetComponentInChildren<MeshRenderer>(true);
                        src = mr != null ? mr.sharedMaterial : null;
                        tx = src != null ? src.mainTexture : null;
                        // Without billboard texture, the mesh renderer's main texture is used
                        // whole as a single frame.
                        klatki = new[] { new Vector4(0f, 0f, 1f, 1f) };
                    }
                    if (tx == null) continue;
                    var m = MaterialKep(src, "LasZast " + go.name, tx, null);
                    maty.Add(m);
                    // gi is the index of the next species added below, so it stays aligned with
                    // b.gat.
                    o[p].gi = b.gat.Count; o[p].krzyz = bd == null || bd.imageCount < 1;
                    // Billboard width, height and bottom are used when present; otherwise the card
                    // is 8 m wide with the prototype height and no bottom offset.
                    b.gat.Add(new Gatunek { mat = m, szer = bd != null ? bd.width : 8f, wys = bd != null ? bd.height : WysokoscProt(prot[p]),
                        dol = bd != null ? bd.bottom : 0f, klatki = klatki, waga = 0f });
                }
                return o;
            }

            public void Dodaj(Vector3 w, TreeInstance ti, in Wzor g, int poz)
            {
                if (g.gi < 0) { bez++; return; }
                if (g.krzyz) krzyzakow++; else bilbordow++;
                drzewa.Add((w, ti.widthScale, ti.heightScale, g.gi, g.krzyz, poz));
            }

            /// Zasięg, od którego stoją zastępniki: nie bliżej niż od, nie dalej niż max, a najdalej
            /// tam, gdzie teren przechodzi na bilbordy (lodOd).
            public float Zasieg(Camera kamera, Terrain ter, float od, float max, out float lodOd)
            {
                lodOd = ter != null ? ter.treeBillboardDistance : od;
                // The billboard distance is clamped into [od, max], with max raised to od if
                // lower. For od 150 and max 400, 250 gives 250 and 600 gives 400; with no terrain
                // the result is od.
                return Mathf.Clamp(lodOd, od, Mathf.Max(od, max));
            }

            public void Ustaw(float zasieg, float wejscie, float zanikOd, float zanikDo, float odsun)
            {
                this.zasieg = zasieg;
                foreach (var m in maty)
                {
                    // The entry zone starts wejscie metres before zasieg and never below zero; the
                    // fade end stays at least 10 m past its start.
                    m.SetFloat("_Od", Mathf.Max(0f, zasieg - wejscie));
                    m.SetFloat("_OdPelne", zasieg);
                    m.SetFloat("_ZanikOd", zanikOd);
                    m.SetFloat("_ZanikDo", Mathf.Max(zanikOd + 10f, zanikDo));
                    m.SetFloat("_Odsun", odsun);
                }
            }

            public int Zbuduj(Transform rodzic, Terrain ter, List<Renderer> pola, List<Bounds> granice, List<Mesh> siatki)
            {
                var tp = ter.transform.position; var ts = ter.terrainData.size;
                b.tp = tp; b.ts = ts; b.ng = b.gat.Count;
                // The field grid covers this terrain only, so every stored tree should lie on it.
                b.px = Mathf.Max(1, Mathf.CeilToInt(ts.x / b.pole)); b.pz = Mathf.Max(1, Mathf.CeilToInt(ts.z / b.pole));
                NowePola(ref b);
                foreach (var d in drzewa)
                {
                    Posadz(d.w.x - tp.x, d.w.z - tp.z, d.w.y, d.gi, d.sz, d.sw, d.poz, d.poz / 7 + 11, Vector4.one, 1f, 99999f, ref b);
                    // Krzyżak: druga karta tej samej rośliny, inna klatka.
                    if (d.krzyz) Posadz(d.w.x - tp.x, d.w.z - tp.z, d.w.y, d.gi, d.sz, d.sw, d.poz + 1, d.poz / 7 + 12, Vector4.one, 1f, 99999f, ref b);
                }
                var mat = new Material[b.ng];
                for (int i = 0; i < b.ng; i++) mat[i] = b.gat[i].mat;
                // With no planted trees, no field objects are created and 0 is returned.
                return b.drzew > 0 ? Pola(ref b, rodzic, mat, ter.reflectionProbeUsage, pola, granice, siatki) : 0;
            }

            public string Opis() => $"zastępników z obrazów {bilbordow}, krzyżaków {krzyzakow}, bez zastępnika {bez} od {zasieg:F0} m";

            public void Porzuc()
            {
                // Frees the materials and clears the tree records; meshes handed to Pola's lists
                // are not touched here.
                foreach (var m in maty) if (m != null) Destroy(m);
                maty.Clear(); drzewa.Clear();
            }
        }
    }
}
