/*
 * Grows tree cells into a continuous wall, either along a route or wherever a terrain detail mask
 * allows it. Cells live in a dictionary keyed by packed grid coordinates. Each cell holds running
 * sums of position, distance from the route axis and height, plus a sample count, so new cells are
 * written with doubled values and a count of 2. One routine grows existing cells outward, pass by
 * pass, into gaps with enough occupied neighbours and copies attributes from a neighbour. Another
 * adds cells where a mask read back from the GPU exceeds a threshold. Per-route gates decide which
 * of these run, and a material builder prepares the clump shader from a source material and tuning
 * values.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Ściana drzew wzdłuż trasy, albo wszędzie.
    /// </summary>
    public partial class LasHoryzont : MonoBehaviour
    {
        /// <summary>
        /// The "zwarty" tuning value works as a three-way switch: above 0.5 forces dense fill on,
        /// below -0.5 (the default -1) enables it only for routes listed in Zwarte, and anything in
        /// between turns it off.
        /// </summary>
        static bool ChceZwarty(string routeId)
        {
            var v = V("zwarty", -1);
            return v > 0.5f || (v < -0.5f && !string.IsNullOrEmpty(routeId) && Zwarte.Contains(routeId));
        }

        /// <summary>
        /// Grows sl for up to przejscia passes and returns the number of cells added. siatka
        /// receives the occupancy grid, or stays null when sl is empty or the grid is too large.
        /// Each pass examines only empty cells touching the previous pass's additions, so growth
        /// spreads one ring per pass.
        /// </summary>
        static int Dopelnij(Dictionary<long, Kom> sl, float kc, float odOsi, float doOsi,
            List<Terrain> tereny, int progSasiadow, int przejscia, uint ziarno, out Siatka siatka)
        {
            siatka = null;
            if (sl.Count == 0) return 0;
            // Keys are decoded the way Klucz packs them: x from the high 32 bits, and z from the
            // low 32 bits reinterpreted as signed.
            var a = int.MaxValue;
            var b = int.MaxValue;
            var c = int.MinValue;
            var d = int.MinValue;
            foreach (var k in sl.Keys)
            {
                var x = (int)(k >> 32);
                var y = (int)(uint)(k & 0xFFFFFFFFL);
                if (x < a) a = x;
                if (x > c) c = x;
                if (y < b) b = y;
                if (y > d) d = y;
            }
            // Pads the box by przejscia + 1 cells on every side, so neighbour offsets from the
            // outermost reachable cell stay inside the array and never wrap into another row.
            // Example: x from 10 to 12 with przejscia 2 gives m 3, a 7 and w 9, covering x 7 to
            // 15.
            var m = przejscia + 1;
            a -= m;
            b -= m;
            var w = c - a + 1 + m;
            var wys = d - b + 1 + m;
            var n = (long)w * wys;
            if (n > 60000000L)
            {
                Debug.LogWarning($"[las] zwarty las: siatka {w} × {wys} komórek po {kc:F0} m jest za duża, luki zostają");
                return 0;
            }
            // zaj holds 0 for empty, 1 for occupied and 2 for a cell already queued in the current
            // pass. sas accumulates occupied-neighbour counts across all passes.
            var zaj = new byte[n];
            var sas = new byte[n];
            var poczatek = new List<int>(sl.Count);
            foreach (var k in sl.Keys)
            {
                // Row-major index from the padded origin: (z - b) rows of width w, plus (x - a).
                var i = ((int)(uint)(k & 0xFFFFFFFFL) - b) * w + ((int)(k >> 32) - a);
                zaj[i] = 1;
                poczatek.Add(i);
            }
            var bounds = new Bounds[tereny.Count];
            for (var i = 0; i < tereny.Count; i++)
            {
                var p = tereny[i].transform.position;
                var r = tereny[i].terrainData.size;
                bounds[i] = new Bounds(p + r * 0.5f, r);
            }
            // Index offsets of the eight neighbours; oX and oZ give the matching coordinate
            // offsets in the same order.
            var sX = new int[] { -w - 1, -w, -w + 1, -1, 1, w - 1, w, w + 1 };
            var oX = new int[] { -1, 0, 1, -1, 1, -1, 0, 1 };
            var oZ = new int[] { -1, -1, -1, 0, 0, 1, 1, 1 };
            siatka = new Siatka { zaj = zaj, minX = a, minZ = b, w = w, wys = wys };
            var naW = new List<int>(sl.Count);
            var nowe = new List<int>();
            var noweLn = new List<long>();
            var noweKn = new List<Kom>();
            var dodane = 0;
            var k0 = 0;
            for (var p0 = 0; p0 < przejscia; p0++)
            {
                naW.Clear();
                foreach (var i0 in poczatek)
                    for (var z = 0; z < 8; z++)
                    {
                        // Every non-occupied neighbour has its count bumped, but the value 2
                        // queues it only once.
                        var j = i0 + sX[z];
                        if (zaj[j] == 1) continue;
                        sas[j]++;
                        if (zaj[j] != 0) continue;
                        zaj[j] = 2;
                        naW.Add(j);
                    }
                nowe.Clear();
                noweLn.Clear();
                noweKn.Clear();
                foreach (var i1 in naW)
                {
                    // Clears the candidate mark. Accepted cells become 1 only after this loop, so
                    // within one pass they never act as donors or neighbours for each other.
                    zaj[i1] = 0;
                    if (sas[i1] < progSasiadow) continue;
                    var xx = i1 % w + a;
                    var zz = i1 / w + b;
                    // The donor search starts at a hashed direction and walks round all eight, so
                    // the side that supplies attributes varies from cell to cell.
                    var od1 = (int)Skrot(xx, zz, ziarno + 3) & 7;
                    var sas2 = new Kom();
                    var znal = false;
                    for (var o = 0; o < 8 && !znal; o++)
                    {
                        var kier = (od1 + o) & 7;
                        if (zaj[i1 + sX[kier]] != 1) continue;
                        znal = sl.TryGetValue(Klucz(xx + oX[kier], zz + oZ[kier]), out sas2);
                    }
                    if (!znal) continue;
                    // sd is a sum over n samples, so this is the donor's mean axis distance, and
                    // Max guards a zero count. The new cell must lie at least one cell width past
                    // odOsi and below doOsi.
                    var od = sas2.sd / Mathf.Max(1, sas2.n);
                    if (od < odOsi + kc || od >= doOsi) continue;
                    // Height is the donor's height scaled by 0.8 plus 0.2 times a hashed random
                    // value; results under 5 are dropped.
                    var h = sas2.h * (0.8f + 0.2f * Los(xx, zz, ziarno + 2));
                    if (h < 5f) continue;
                    // The new cell is marked leafy (2 of its 2 samples) when the donor's lisc
                    // exceeds half its sample count, and 0 otherwise.
                    var liB = sas2.lisc;
                    var liA = sas2.n;
                    var xr = (xx + 0.2f + BilB * Los(xx, zz, ziarno)) * kc;
                    var zr = (zz + 0.2f + BilB * Los(xx, zz, ziarno + 1)) * kc;
                    // The terrain of the previous hit is tried first, before a full scan. Cells
                    // outside every terrain are skipped.
                    var ter = -1;
                    if (ZawieraXZ(bounds[k0], xr, zr)) ter = k0;
                    else
                        for (var o = 0; o < bounds.Length; o++)
                            if (ZawieraXZ(bounds[o], xr, zr)) { ter = o; break; }
                    if (ter < 0) continue;
                    k0 = ter;
                    nowe.Add(i1);
                    noweLn.Add(Klucz(xx, zz));
                    var yr = tereny[ter].SampleHeight(new Vector3(xr, 0, zr)) + tereny[ter].transform.position.y;
                    // Sums are doubled with n = 2, so the averages come out as xr, zr, od and yr,
                    // matching the layout of existing cells.
                    noweKn.Add(new Kom
                    {
                        sx = xr * 2, sz = zr * 2, sd = od * 2, sy = yr * 2, n = 2, h = h,
                        lisc = liB * 2 > liA ? 2 : 0, t = tereny[ter],
                    });
                }
                // A pass that adds nothing ends growth early, because the next frontier would be
                // empty.
                if (nowe.Count == 0) break;
                for (var i2 = 0; i2 < nowe.Count; i2++)
                {
                    sl[noweLn[i2]] = noweKn[i2];
                    zaj[nowe[i2]] = 1;
                }
                dodane += nowe.Count;
                poczatek = new List<int>(nowe);
            }
            return dodane;
        }

        /// <summary>
        /// Half-open containment on X and Z only; a point above or below a terrain still counts as
        /// inside it.
        /// </summary>
        static bool ZawieraXZ(Bounds b, float x, float z)
        {
            return x >= b.min.x && x < b.max.x && z >= b.min.z && z < b.max.z;
        }

        public static bool GestyZMaski(string routeId)
        {
            return ChceKepy(routeId) && ChceZwarty(routeId) && V("maska", 1f) > 0.5f;
        }

        /// <summary>
        /// Groups renderers under Panorama roots whose material has a _DetailMask texture, merging
        /// their bounds per material. Each group is matched to a terrain, and the mask's alpha
        /// channel is copied into an n by n byte array.
        /// </summary>
        static List<MaskaKafla> MaskiKafli(UnityEngine.SceneManagement.Scene scena, List<Terrain> tereny, int n)
        {
            var m = new List<MaskaKafla>();
            var merge = new Dictionary<Material, Bounds>();
            foreach (var korzen in scena.GetRootGameObjects())
                if (korzen.name.StartsWith("Panorama", System.StringComparison.Ordinal))
                    foreach (Transform t in korzen.transform)
                        if (t.name.EndsWith("PanoramaTloMapy", System.StringComparison.Ordinal))
                            foreach (var r in t.GetComponentsInChildren<MeshRenderer>(true))
                            {
                                var mt = r != null ? r.sharedMaterial : null;
                                if (mt == null || !mt.HasProperty("_DetailMask") || mt.GetTexture("_DetailMask") == null) continue;
                                Bounds w;
                                // Bounds is a struct, so the encapsulated copy has to be written
                                // back into the dictionary.
                                if (merge.TryGetValue(mt, out w)) { w.Encapsulate(r.bounds); merge[mt] = w; }
                                else merge[mt] = r.bounds;
                            }
            if (merge.Count == 0) return m;
            var rt = RenderTexture.GetTemporary(n, n, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false, true);
            var stara = RenderTexture.active;
            foreach (var kv in merge)
            {
                var b = kv.Value;
                Terrain tr = null;
                foreach (var t in tereny)
                {
                    var p = t.transform.position;
                    var r = t.terrainData.size;
                    // A terrain matches when its corner lies within 4 units of the bounds' minimum
                    // and its size within 8 units on X and Z. Groups with no match are skipped.
                    if (Mathf.Abs(p.x - b.min.x) < 4 && Mathf.Abs(p.z - b.min.z) < 4 && Mathf.Abs(r.x - b.size.x) < 8 && Mathf.Abs(r.z - b.size.z) < 8) { tr = t; break; }
                }
                if (tr == null) continue;
                // The mask is blitted to a linear render texture and read back through tex, so the
                // CPU gets pixels without reading the source texture directly. Only the alpha
                // channel is kept.
                Graphics.Blit(kv.Key.GetTexture("_DetailMask"), rt);
                RenderTexture.active = rt;
                tex.ReadPixels(new Rect(0, 0, n, n), 0, 0);
                tex.Apply(false);
                var px = tex.GetPixels32();
                var a = new byte[n * n];
                for (var i = 0; i < a.Length; i++) a[i] = px[i].a;
                m.Add(new MaskaKafla { x0 = tr.transform.position.x, z0 = tr.transform.position.z, sx = tr.terrainData.size.x,
                    sz = tr.terrainData.size.z, a = a, n = n, t = tr });
            }
            // Restores the previously active render target and frees the temporary textures.
            RenderTexture.active = stara;
            RenderTexture.ReleaseTemporary(rt);
            Destroy(tex);
            return m;
        }

        /// <summary>
        /// Adds a cell for each empty grid cell whose centre lands on a mask pixel at or above the
        /// threshold and whose jittered position lies between odOsi and doOsi. The byte threshold
        /// is at least 1, so zero alpha never passes. Example: prog 0.5 gives 127.5, which
        /// truncates to 127.
        /// </summary>
        static int DopelnijZMaski(Dictionary<long, Kom> sl, float kc, float odOsi, float doOsi, List<MaskaKafla> maski, OsTrasy os, float prog, uint ziarno)
        {
            var dodane = 0;
            var prog8 = (byte)Mathf.Clamp(prog * 255f, 1f, 255f);
            const int ziarnisko = 128;
            foreach (var t in maski)
            {
                var podH = t.t.transform.position.y;
                // Tiles are walked in 128-unit blocks. A block is skipped when its centre's axis
                // distance lies more than one block outside the odOsi to doOsi band.
                for (var zi = t.z0; zi < t.z0 + t.sz; zi += ziarnisko)
                    for (var xi = t.x0; xi < t.x0 + t.sx; xi += ziarnisko)
                    {
                        var oO = os.Od(xi + ziarnisko * 0.5f, zi + ziarnisko * 0.5f);
                        if (oO > doOsi + ziarnisko || (oO + ziarnisko) < odOsi) continue;
                        // CeilToInt(v / kc - 0.5) gives the first cell whose centre (index + 0.5)
                        // * kc is at or past v, so the blocks of a tile split cells without
                        // overlap. Example: kc 10 and zi 128 give 13 (centre 135), while cell 12
                        // (centre 125) belongs to the previous block.
                        for (var zz = Mathf.CeilToInt(zi / kc - 0.5f); zz < Mathf.CeilToInt(Mathf.Min(zi + ziarnisko, t.z0 + t.sz) / kc - 0.5f); zz++)
                            for (var xx = Mathf.CeilToInt(xi / kc - 0.5f); xx < Mathf.CeilToInt(Mathf.Min(xi + ziarnisko, t.x0 + t.sx) / kc - 0.5f); xx++)
                            {
                                var xrb = (xx + 0.5f) * kc;
                                var zrb = (zz + 0.5f) * kc;
                                // Maps the tile's extent onto pixels 0..n, with rows running along
                                // Z.
                                var pxl = (int)((xrb - t.x0) / t.sx * t.n);
                                var pyl = (int)((zrb - t.z0) / t.sz * t.n);
                                if (pxl < 0 || pyl < 0 || pxl >= t.n || pyl >= t.n || t.a[pxl + pyl * t.n] < prog8) continue;
                                var klucz = Klucz(xx, zz);
                                if (sl.ContainsKey(klucz)) continue;
                                var xr = xrb + (Los(xx, zz, ziarno) - 0.5f) * kc * BilB;
                                var zr = zrb + (Los(xx, zz, ziarno + 7) - 0.5f) * kc * BilB;
                                var od = os.Od(xr, zr);
                                if (od < odOsi || od >= doOsi) continue;
                                var yr = t.t.SampleHeight(new Vector3(xr, 0, zr)) + podH;
                                // Mask cells get a fresh height of 19 plus 8 times a hashed value
                                // and are never marked leafy.
                                var h = 19f + 8f * Los(xx, zz, ziarno + 13);
                                sl[klucz] = new Kom { sx = xr * 2, sz = zr * 2, sd = od * 2, sy = yr * 2, n = 2, h = h, lisc = 0, t = t.t };
                                dodane++;
                            }
                    }
            }
            return dodane;
        }

        /// <summary>
        /// Cli runs before the checks. The route must be non-empty and not in BezKep, and
        /// CurrentChip must reach the truncated "chip" value.
        /// </summary>
        public static bool ChceKepy(string routeId)
        {
            Cli();
            return !off && RideConfig.LasOdDrogi && !BramevelPlatforma.Mobilna && !string.IsNullOrEmpty(routeId) && !BezKep.Contains(routeId)
                   && V("wszedzie", 1f) > 0.5f && MainMenuController.CurrentChip >= (int)V("chip", 1f) && Kepy();
        }

        /// <summary>
        /// Returns the array captured the first time a TerrainData is seen, so later changes to its
        /// treeInstances are not reflected. Keys that compare equal to null, as destroyed Unity
        /// objects do, are removed first. They are gathered into a separate list because a
        /// dictionary cannot change while it is being enumerated.
        /// </summary>
        static TreeInstance[] PelnaLista(TerrainData td)
        {
            var martwe = new List<TerrainData>();
            foreach (var k in pelneListy.Keys)
                if (k == null) martwe.Add(k);
            foreach (var martwy in martwe) pelneListy.Remove(martwy);
            TreeInstance[] pelna;
            if (!pelneListy.TryGetValue(td, out pelna)) pelneListy[td] = pelna = td.treeInstances;
            return pelna;
        }

        /// <summary>
        /// Builds a clump material from shader sh. Specular, bump, hue, smoothness, translucency
        /// and thickness come from src when it has those properties, and fixed defaults are used
        /// otherwise. Each tuning value is clamped to its own range. DontSave keeps the material
        /// out of saved scenes.
        /// </summary>
        static Material MaterialKep(Material src, string nazwa, Texture barwa, Texture normalna)
        {
            var m = new Material(sh) { name = nazwa, hideFlags = HideFlags.DontSave };
            m.SetTexture("_BaseMap", barwa);
            m.SetTexture("_BumpSpecMap", normalna);
            var spec = src != null && src.HasProperty("_SpecColor") ? src.GetColor("_SpecColor") : new Color(0.2f, 0.2f, 0.2f, 1);
            var mn = Mathf.Clamp(V("jasnosc", 0.92f), 0.2f, 3f);
            m.SetColor("_Kolor", new Color(mn, mn, mn, 1f));
            m.SetFloat("_BumpScale", Mathf.Clamp(V("normalna", src != null && src.HasProperty("_BumpScale") ? src.GetFloat("_BumpScale") : 1f), 0f, 3f));
            m.SetFloat("_Pion", V("pion", 1f) < 0 ? -1f : 1f);
            // Only the hue colour carries over from src; its alpha is replaced by "odcien".
            var hue = src != null && src.HasProperty("_HueVariation") ? src.GetColor("_HueVariation") : new Color(0.000f, 0.900f, 0.830f, 0.100f);
            hue.a = Mathf.Clamp01(V("odcien", 0.03f));
            m.SetColor("_Odcien", hue);
            var gl = Mathf.Clamp(V("odbicie", 0.5f), 0f, 3f);
            m.SetColor("_Spec", new Color(spec.r * gl, spec.g * gl, spec.b * gl, 1f));
            m.SetFloat("_Gladkosc", src != null && src.HasProperty("_Smoothness") ? src.GetFloat("_Smoothness") : 1f);
            m.SetFloat("_AlphaLeak", src != null && src.HasProperty("_AlphaLeak") ? src.GetFloat("_AlphaLeak") : 0.733f);
            m.SetVector("_Trans", src != null && src.HasProperty("_Translucency") ? src.GetVector("_Translucency") : new Vector4(1, 2, 0, 0));
            m.SetFloat("_OtoczeniePrzeswit", src != null && src.HasProperty("_AmbientTranslucency") ? src.GetFloat("_AmbientTranslucency") : 1f);
            m.SetFloat("_Grubosc", src != null && src.HasProperty("_ThicknessRemap") ? src.GetFloat("_ThicknessRemap") : 1f);
            m.SetFloat("_Przeswit", Mathf.Clamp(V("przeswit", 1f), 0f, 2f));
            m.SetFloat("_Otoczenie", Mathf.Clamp(V("otoczenie", 1f), 0f, 2f));
            m.SetFloat("_Rozrzut", Mathf.Clamp(V("rozrzut", 0.08f), 0f, BilB));
            if (V("cienie", 1f) < 0.5f) m.EnableKeyword("_RECEIVE_SHADOWS_OFF");
            m.SetFloat("_Cutoff", Mathf.Clamp01(V("wyciecie", 0.42f)));
            m.SetFloat("_MipBias", Mathf.Clamp(V("mip", -1f), -3f, 1f));
            m.SetFloat("_DolCiemny", Mathf.Clamp01(V("dol", 0f)));
            // Kulowe dolepianie zbitki zostaje wyłączone.
            m.SetFloat("_Od", 0f);
            m.SetFloat("_OdPelne", 0f);
            // Stopień, o jaki cień ściemnia zbitkę: najwyżej 0,95, 0 wyłącza.
            m.SetFloat("_CienPrzeswit", Mathf.Clamp(V("cienprzeswit", 0.65f), 0f, 0.95f));
            m.SetFloat("_CienKratka", Mathf.Clamp(V("cienkratka", 40f), 4f, 400f));
            // The fade start is at least 50 and the fade end at least 10 beyond it, so the band
            // never collapses or inverts. The _DalOd/_DalDo band follows the same rule.
            var zanikOd = Mathf.Max(50f, V("zanikod", 800f));
            m.SetFloat("_ZanikOd", zanikOd);
            m.SetFloat("_ZanikDo", Mathf.Max(zanikOd + 10f, V("zanikdo", 950f)));
            m.SetFloat("_Zwarcie", Mathf.Clamp01(V("zwarcie", 1f)));
            m.SetFloat("_ZwarcieOdstep", Mathf.Clamp(V("zwarcieodstep", 6.5f), 1f, 40f));
            m.SetFloat("_ZwarcieSlonce", Mathf.Clamp01(V("zwarcieslonce", 0.7f)));
            m.SetFloat("_ZwarcieNiebo", Mathf.Clamp01(V("zwarcieniebo", 0.35f)));
            m.SetFloat("_ZwarcieKora", Mathf.Clamp01(V("zwarciekora", 0.4f)));
            var dalOd = Mathf.Max(0f, V("dalod", 120f));
            m.SetFloat("_DalOd", dalOd);
            m.SetFloat("_DalDo", Mathf.Max(dalOd + 10f, V("daldo", 380f)));
            m.SetFloat("_DalJasnosc", Mathf.Clamp(V("daljasnosc", 1f), 0.1f, 2f));
            // The first three components tint distant trees per channel without clamping; the
            // fourth is "dalzielen", clamped to 0..1.
            m.SetVector("_DalBarwa", new Vector4(
                V("dalr", 0.69f), V("dalg", 1.12f), V("dalb", 0.71f), Mathf.Clamp01(V("dalzielen", 0f))));
            return m;
        }

        /// <summary>
        /// Case-insensitive substring match; null or empty names return false.
        /// </summary>
        static bool KrzewLisciasty(string nazwa)
        {
            if (string.IsNullOrEmpty(nazwa)) return false;
            foreach (var s in new[] { "hazel", "willow", "bush" })
                if (nazwa.IndexOf(s, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        static bool Iglak(string nazwa)
        {
            if (string.IsNullOrEmpty(nazwa)) return false;
            // Case-insensitive substring match; "Fir " matches only when followed by a space.
            foreach (var s in new[] { "Conifer", "Spruce", "Pine", "Fir ", "Swierk", "Sosna", "Jodla", "Iglak" })
                if (nazwa.IndexOf(s, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Eight atlas frames, four across and two down, each given as (u offset, v offset, width
        /// 0.25, height 0.5).
        /// </summary>
        static Vector4[] KlatkiIgl()
        {
            var o = new Vector4[8];
            for (int i = 0; i < 8; i++) o[i] = new Vector4((i % 4) * 0.25f, (i / 4) * 0.5f, 0.25f, 0.5f);
            return o;
        }

        /// <summary>
        /// Six frames, three across and two down, each a third wide and half high.
        /// </summary>
        static Vector4[] KlatkiLisc()
        {
            var o = new Vector4[6];
            for (int i = 0; i < 6; i++) o[i] = new Vector4((i % 3) / 3f, (i / 3) * 0.5f, 1f / 3f, 0.5f);
            return o;
        }

        /// <summary>
        /// Packs x into the high 32 bits and z's bit pattern into the low 32. Zero-extending
        /// through uint keeps a negative z from disturbing x. Example: Klucz(-1, -2) gives
        /// 0xFFFFFFFFFFFFFFFE, which Dopelnij decodes back to -1 and -2.
        /// </summary>
        private static long Klucz(int x, int z) => ((long)x << 32) ^ (uint)z;
    }
}
