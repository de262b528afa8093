/*
 * Writes a text inventory of a loaded route world to the Unity log when the process was started
 * with a command-line flag. The public entry point checks the cached flag and the loaded scene,
 * then hands off to one long pass that logs several report lines in a fixed order. These cover the
 * root objects, terrain and tree species with their LOD setup, shader usage, water renderers, and
 * finally how far sampled trees sit from the route. The route section needs at least one terrain,
 * because distances to the world edge are measured against the union of all terrain tiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GarvoRia
{
    // Spis świata trasy po wczytaniu sceny: korzenie, tereny, gatunki drzew z LOD i materiałami,
    // shadery, woda i odległość drzew od osi trasy. Włącza go flaga uruchomienia.
    public static class Spis
    {
        public const string Flaga = "-garvoria-spis";

        /// <summary>
        /// Caches the command-line check so the argument array is searched at most once per
        /// process.
        /// </summary>
        private static bool sprawdzone;
        private static bool wlaczony;

        private static bool Wlaczony
        {
            get
            {
                if (sprawdzone) return wlaczony;
                // The flag is marked as checked before the search, so a later call returns the
                // stored result even when the flag is absent.
                sprawdzone = true;
                wlaczony = Array.IndexOf(Environment.GetCommandLineArgs(), Flaga) >= 0;
                return wlaczony;
            }
        }

        /// <summary>
        /// Does nothing unless the flag is present, the route id is non-empty and a scene named
        /// "World_" plus the id is loaded. Any exception from the report becomes a single warning,
        /// so a failing inventory never propagates to the loading caller.
        /// </summary>
        public static void PoWczytaniu(string routeId, RoadPath path)
        {
            if (!Wlaczony || string.IsNullOrEmpty(routeId)) return;
            Scene scena = SceneManager.GetSceneByName("World_" + routeId);
            if (!scena.IsValid() || !scena.isLoaded) return;
            try
            {
                Zrob(routeId, scena, path);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[spis] " + routeId + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Returns "-" for a missing material or shader, so report lines and dictionary keys never
        /// contain null.
        /// </summary>
        private static string Sh(Material m)
        {
            if (m == null || m.shader == null) return "-";
            return m.shader.name;
        }

        /// <summary>
        /// Sums index count divided by three over every submesh; for example, submeshes with 300
        /// and 90 indices give 100 + 30 = 130.
        /// </summary>
        private static long Trojkatow(Mesh m)
        {
            long suma = 0L;
            for (int i = 0; i < m.subMeshCount; i++)
                suma += m.GetIndexCount(i) / 3u;
            return suma;
        }

        private static void Zrob(string id, Scene scena, RoadPath path)
        {
            const float Komorka = 64f;   // m, bok komórki siatki punktów trasy

            // Every later section walks these roots with inactive children included, so disabled
            // objects are counted too.
            GameObject[] korzenie = scena.GetRootGameObjects();
            StringBuilder sb = new StringBuilder();

            // ── Korzenie sceny, najwięcej rendererów najpierw
            foreach (GameObject g in korzenie
                .OrderByDescending(x => x.GetComponentsInChildren<Renderer>(true).Length)
                .Take(28))
            {
                sb.Append(g.name).Append('=').Append(g.GetComponentsInChildren<Renderer>(true).Length)
                  .Append(g.activeSelf ? "" : "(wył.)").Append("; ");
            }
            Debug.Log(string.Format("[spis] {0} korzenie {1}: {2}", id, korzenie.Length, sb));

            // ── Tereny i gatunki drzew
            List<Terrain> tereny = new List<Terrain>();
            foreach (GameObject g in korzenie)
                tereny.AddRange(g.GetComponentsInChildren<Terrain>(true));

            // The world box starts from the first valid tile rather than from the default, which
            // would otherwise pull the origin into the union.
            Bounds swiat = default(Bounds);
            bool maSwiat = false;
            int drzewRazem = 0;
            Dictionary<string, int> gatunki = new Dictionary<string, int>();
            Dictionary<string, string> opisy = new Dictionary<string, string>();

            foreach (Terrain ter in tereny)
            {
                TerrainData td = ter.terrainData;
                if (td == null) continue;

                // A terrain's position is its minimum corner, so the tile centre is the position
                // plus half the size.
                Bounds kafel = new Bounds(ter.transform.position + td.size * 0.5f, td.size);
                if (!maSwiat) { swiat = kafel; maSwiat = true; }
                else swiat.Encapsulate(kafel);

                TreeInstance[] drzewa = td.treeInstances;
                // The total counts every instance, but the per-prototype tally below skips any
                // instance whose prototype index is out of range.
                drzewRazem += drzewa.Length;
                TreePrototype[] prototypy = td.treePrototypes;
                int[] naPrototyp = new int[prototypy.Length];
                foreach (TreeInstance drzewo in drzewa)
                {
                    if (drzewo.prototypeIndex >= 0 && drzewo.prototypeIndex < naPrototyp.Length)
                        naPrototyp[drzewo.prototypeIndex]++;
                }

                for (int pi = 0; pi < prototypy.Length; pi++)
                {
                    GameObject prefab = prototypy[pi].prefab;
                    string nazwa = prefab != null ? prefab.name : "(brak)";
                    int ile;
                    // A missing key leaves ile at 0. Species are keyed by prefab name, so the same
                    // prefab on several tiles adds into one entry, and all null prefabs share
                    // "(brak)".
                    gatunki.TryGetValue(nazwa, out ile);
                    gatunki[nazwa] = ile + naPrototyp[pi];
                    // A description is built only once per name, from the first tile that uses
                    // that prefab.
                    if (prefab == null || opisy.ContainsKey(nazwa)) continue;

                    StringBuilder opis = new StringBuilder();
                    LODGroup grupa = prefab.GetComponent<LODGroup>();
                    if (grupa != null)
                    {
                        LOD[] lody = grupa.GetLODs();
                        // Describes the LOD count, fade mode, an animation marker and each level's
                        // relative screen-height threshold, separated by slashes.
                        opis.Append("LOD ").Append(lody.Length).Append(" fade ").Append(grupa.fadeMode)
                            .Append(grupa.animateCrossFading ? "+anim" : "").Append(" progi ");
                        foreach (LOD lod in lody)
                            opis.Append(lod.screenRelativeTransitionHeight.ToString("0.###")).Append('/');

                        for (int li = 0; li < lody.Length; li++)
                        {
                            opis.Append(" | L").Append(li).Append(':');
                            foreach (Renderer r in lody[li].renderers)
                            {
                                if (r == null) continue;
                                MeshFilter mf = r.GetComponent<MeshFilter>();
                                string typ = r.GetType().Name;
                                // Only non-MeshRenderer types are named, so skinned or billboard
                                // renderers stand out in the line.
                                opis.Append(typ == "MeshRenderer" ? "" : typ + " ");
                                opis.Append(mf != null && mf.sharedMesh != null
                                        ? Trojkatow(mf.sharedMesh).ToString() + "tr"
                                        : "?")
                                    .Append('[');
                                foreach (Material mat in r.sharedMaterials)
                                {
                                    opis.Append(mat != null ? mat.name : "-").Append('~').Append(Sh(mat));
                                    // "+XF" marks a shader whose keyword space defines
                                    // LOD_FADE_CROSSFADE, and "+inst" marks a material with GPU
                                    // instancing enabled.
                                    bool przenikanie = mat != null && mat.shader != null
                                        && mat.shader.keywordSpace.FindKeyword("LOD_FADE_CROSSFADE").isValid;
                                    opis.Append(przenikanie ? "+XF" : "")
                                        .Append(mat != null && mat.enableInstancing ? "+inst" : "")
                                        .Append(',');
                                }
                                opis.Append("] ");
                            }
                        }
                    }
                    else
                    {
                        opis.Append("bez LODGroup: ");
                        foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                        {
                            foreach (Material mat in r.sharedMaterials)
                                opis.Append(mat != null ? mat.name : "-").Append('~').Append(Sh(mat)).Append(',');
                        }
                    }

                    // The height comes from the union of renderer bounds taken from the prefab.
                    // With no renderers the box stays at its zero default, so the line reads "wys
                    // 0.0 m".
                    Bounds obrys = default(Bounds);
                    bool maObrys = false;
                    foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                    {
                        if (!maObrys) { obrys = r.bounds; maObrys = true; }
                        else obrys.Encapsulate(r.bounds);
                    }
                    opis.Append(" wys ").Append(obrys.size.y.ToString("0.0")).Append(" m");
                    opisy[nazwa] = opis.ToString();
                }
            }

            if (tereny.Count > 0)
            {
                // Tile size, heightmap resolution, layer count, tree distances and the terrain
                // material are read from the first terrain only. Only the world extent and the
                // tree totals span all tiles.
                Terrain pierwszy = tereny[0];
                TerrainData ptd = pierwszy.terrainData;
                Debug.Log(
                    string.Format("[spis] {0} tereny {1}, świat {2:F0} × {3:F0} m, kafel {4:F0} m, wysokości {5}, warstw {6}, ",
                        id, tereny.Count, swiat.size.x, swiat.size.z, ptd.size.x, ptd.heightmapResolution, ptd.terrainLayers.Length)
                    + string.Format("drzewa: zasięg {0:F0} m, billboard od {1:F0} m, przenikanie {2:F0} m, pełne LOD {3}, ",
                        pierwszy.treeDistance, pierwszy.treeBillboardDistance, pierwszy.treeCrossFadeLength, pierwszy.treeMaximumFullLODCount)
                    + string.Format("lodBias {0:F2}, materiał {1}, drzew razem {2}, gatunków {3}",
                        QualitySettings.lodBias, Sh(pierwszy.materialTemplate), drzewRazem, gatunki.Count));
            }
            else
            {
                Debug.Log("[spis] " + id + " tereny 0");
            }

            // Logs the 14 most numerous species, each with its description, or with an empty one
            // when the prefab was null.
            foreach (KeyValuePair<string, int> gat in gatunki.OrderByDescending(k => k.Value).Take(14))
            {
                string opis;
                Debug.Log(string.Format("[spis] {0} gatunek {1}: {2} szt. · {3}",
                    id, gat.Key, gat.Value, opisy.TryGetValue(gat.Key, out opis) ? opis : ""));
            }

            // ── Grupy LOD i shadery w całej scenie, przy okazji renderery wody
            int grupLod = 0;
            int zPrzenikaniem = 0;
            foreach (GameObject g in korzenie)
            {
                foreach (LODGroup lg in g.GetComponentsInChildren<LODGroup>(true))
                {
                    grupLod++;
                    // A group counts as fading whenever its fade mode is anything other than None,
                    // whether cross-fade or speed-tree.
                    if (lg.fadeMode != LODFadeMode.None) zPrzenikaniem++;
                }
            }

            Dictionary<string, int> shadery = new Dictionary<string, int>();
            List<Renderer> woda = new List<Renderer>();
            foreach (GameObject g in korzenie)
            {
                foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true))
                {
                    bool jestWoda = false;
                    // Shader counts are per material slot, so a renderer with three materials adds
                    // three.
                    foreach (Material mat in r.sharedMaterials)
                    {
                        string sh = Sh(mat);
                        int ile;
                        shadery.TryGetValue(sh, out ile);
                        shadery[sh] = ile + 1;
                        // Water is guessed from lower-cased substrings of the shader, material and
                        // renderer names, matching English and Polish stems. A single matching
                        // slot flags the whole renderer.
                        string klucz = (sh + " " + (mat != null ? mat.name : "") + " " + r.name).ToLowerInvariant();
                        if (klucz.Contains("water") || klucz.Contains("woda") || klucz.Contains("jezior")
                            || klucz.Contains("rzek") || klucz.Contains("morze") || klucz.Contains("staw"))
                            jestWoda = true;
                    }
                    if (jestWoda) woda.Add(r);
                }
            }

            sb.Length = 0;
            foreach (KeyValuePair<string, int> sh in shadery.OrderByDescending(k => k.Value).Take(30))
                sb.Append(sh.Key).Append('=').Append(sh.Value).Append("; ");
            Debug.Log(string.Format("[spis] {0} grup LOD w scenie {1} (z przenikaniem {2}); renderery wg shadera: {3}",
                id, grupLod, zPrzenikaniem, sb));

            // ── Woda
            if (woda.Count > 0)
            {
                // Seeding the box with the first renderer avoids the origin being included.
                // Encapsulating that same renderer again in the loop changes nothing.
                Bounds wodaObrys = woda[0].bounds;
                float pole = 0f;
                Dictionary<string, int> wodaMaterialy = new Dictionary<string, int>();
                foreach (Renderer r in woda)
                {
                    wodaObrys.Encapsulate(r.bounds);
                    // The area is the sum of the horizontal bounding-box footprints, not the mesh
                    // surface, so overlapping boxes count twice. For example, one 2000 × 500 m box
                    // adds 1,000,000 m², which is logged as 1.00 km2.
                    pole += r.bounds.size.x * r.bounds.size.z;
                    foreach (Material mat in r.sharedMaterials)
                    {
                        string klucz = (mat != null ? mat.name : "-") + "~" + Sh(mat) + " q"
                            + (mat != null ? mat.renderQueue : 0).ToString();
                        int ile;
                        wodaMaterialy.TryGetValue(klucz, out ile);
                        wodaMaterialy[klucz] = ile + 1;
                    }
                }

                sb.Length = 0;
                foreach (KeyValuePair<string, int> wm in wodaMaterialy.OrderByDescending(k => k.Value).Take(8))
                    sb.Append(wm.Key).Append('=').Append(wm.Value).Append("; ");

                // The largest renderer is chosen by box footprint, and only its first material's
                // shader properties are listed.
                Renderer najwiekszy = woda.OrderByDescending(r => r.bounds.size.x * r.bounds.size.z).First();
                Material material = najwiekszy.sharedMaterial;
                StringBuilder wlasciwosci = new StringBuilder();
                if (material != null && material.shader != null)
                {
                    // At most 40 properties are listed, each tagged with the first letter of its
                    // type name, such as F for Float or T for Texture.
                    for (int k = 0; k < material.shader.GetPropertyCount() && k < 40; k++)
                    {
                        wlasciwosci.Append(material.shader.GetPropertyName(k)).Append(':')
                            .Append(material.shader.GetPropertyType(k).ToString()[0]).Append(' ');
                    }
                }
                Debug.Log(string.Format(
                    "[spis] {0} woda: rendererów {1}, pole ramek {2:F2} km2, wysokość {3:F1}…{4:F1} m, materiały: {5}| największy {6} {7:F0} × {8:F0} m, właściwości: {9}",
                    id, woda.Count, pole / 1e+06f, wodaObrys.min.y, wodaObrys.max.y, sb,
                    najwiekszy.name, najwiekszy.bounds.size.x, najwiekszy.bounds.size.z, wlasciwosci));
            }
            else
            {
                Debug.Log("[spis] " + id + " woda: brak");
            }

            // ── Trasa: odległość od brzegu świata i drzew od osi
            if (path == null || path.TotalLength < 10f || !maSwiat) return;

            float dlugosc = path.TotalLength;
            Dictionary<long, Vector2> komorki = new Dictionary<long, Vector2>();
            float doBrzegu = float.MaxValue;
            // Samples the path every 20 m. Each 64 m cell keeps only the last sample that fell
            // into it, so later searches use at most one point per cell.
            for (float s = 0f; s < dlugosc; s += 20f)
            {
                Vector3 punkt = path.SamplePos(s);
                // Packs the cell x into the high 32 bits and the cell z, as unsigned, into the low
                // bits. For example, point (130, -10) gives cells 2 and -1, so the key is (2 <<
                // 32) ^ 0xFFFFFFFF, and negative cells stay distinct.
                long klucz = (long)Mathf.FloorToInt(punkt.x / Komorka) << 32 ^ (uint)Mathf.FloorToInt(punkt.z / Komorka);
                komorki[klucz] = new Vector2(punkt.x, punkt.z);
                // This is the distance to the nearest side of the world box in the horizontal
                // plane. It becomes negative when the route leaves the terrain union.
                float brzeg = Mathf.Min(Mathf.Min(punkt.x - swiat.min.x, swiat.max.x - punkt.x),
                                        Mathf.Min(punkt.z - swiat.min.z, swiat.max.z - punkt.z));
                if (brzeg < doBrzegu) doBrzegu = brzeg;
            }

            int[] przedzialy = new int[7];
            int probek = 0;
            foreach (Terrain ter in tereny)
            {
                TerrainData td = ter.terrainData;
                if (td == null) continue;

                TreeInstance[] drzewa = td.treeInstances;
                // The stride keeps roughly 4000 to 8000 samples per tile. For example, 10,000
                // trees gives a stride of 2 and 5000 samples, while fewer than 8000 trees are all
                // used.
                int krok = Mathf.Max(1, drzewa.Length / 4000);
                Vector3 pozycja = ter.transform.position;
                Vector3 rozmiar = td.size;
                for (int di = 0; di < drzewa.Length; di += krok)
                {
                    // Tree positions are normalized from 0 to 1 within the tile, so they are
                    // scaled by the tile size and offset by its corner.
                    float x = pozycja.x + drzewa[di].position.x * rozmiar.x;
                    float z = pozycja.z + drzewa[di].position.z * rozmiar.z;
                    int kx = Mathf.FloorToInt(x / Komorka);
                    int kz = Mathf.FloorToInt(z / Komorka);
                    float najblizej = float.MaxValue;

                    // pierścienie komórek wokół drzewa, dopóki bliższy punkt trasy jest jeszcze możliwy
                    for (int pierscien = 0; pierscien <= 16 && najblizej > (pierscien - 1) * Komorka; pierscien++)
                    {
                        for (int dx = -pierscien; dx <= pierscien; dx++)
                        {
                            for (int dz = -pierscien; dz <= pierscien; dz++)
                            {
                                // Skips inner cells so that each ring visits only its border,
                                // where the larger of |dx| and |dz| equals the ring number.
                                if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) != pierscien) continue;
                                Vector2 punkt;
                                if (!komorki.TryGetValue((long)(kx + dx) << 32 ^ (uint)(kz + dz), out punkt)) continue;
                                // The distance is measured to the cell's kept path sample, not to
                                // the path line, so it is approximate to within the sample
                                // spacing.
                                float d2 = (punkt.x - x) * (punkt.x - x) + (punkt.y - z) * (punkt.y - z);
                                if (d2 < najblizej * najblizej) najblizej = Mathf.Sqrt(d2);
                            }
                        }
                    }

                    // A tree with no sample within 16 rings keeps float.MaxValue and falls into
                    // the last bucket. For example, 150 m lands in bucket 2.
                    int przedzial = najblizej < 50f ? 0
                        : najblizej < 100f ? 1
                        : najblizej < 200f ? 2
                        : najblizej < 400f ? 3
                        : najblizej < 700f ? 4
                        : najblizej < 1000f ? 5
                        : 6;
                    przedzialy[przedzial]++;
                    probek++;
                }
            }

            Debug.Log(string.Format(
                "[spis] {0} trasa {1:F0} m; najbliżej brzegu świata {2:F0} m; drzewa od osi (próbka {3}): <50 m {4}, 50-100 {5}, 100-200 {6}, 200-400 {7}, 400-700 {8}, 700-1000 {9}, dalej {10}",
                id, dlugosc, doBrzegu, probek,
                przedzialy[0], przedzialy[1], przedzialy[2], przedzialy[3], przedzialy[4], przedzialy[5], przedzialy[6]));
        }
    }
}
