/*
 * Adjusts conifer trees on every Terrain of a loaded scene. Prototypes whose prefab uses a CTI/
 * shader are flagged first. Each matching instance is then measured against the route path and
 * either removed when too close, or rescaled and kept. Settings come from V, a lookup by key with
 * a default. Results are logged once per call, with a count for each distance threshold.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GarvoRia
{
    /// <summary>
    /// Naprawa iglaków (prototypy z shaderem CTI) na Terrainie trasy: drzewa z jezdni i z pobocza
    /// bliżej niż OdJezdni znikają, skala i zasięgi z kluczy wiersza poleceń, a przy prefabach
    /// z zepsutym billboardem (BillboardRenderer przed ostatnim LOD) billboardów nie widać.
    /// </summary>
    public static partial class DrzewaIglaki
    {
        public static void Napraw(string routeId, Scene scena, RoadPath path, Func<string, float, float> V)
        {
            // A value under 0.5 turns the whole pass off.
            if (V("iglaki", 1f) < 0.5f) return;
            var sw = Time.realtimeSinceStartup;
            float odJezdni = Mathf.Max(0f, V("iglakiOdJezdni", OdJezdni));
            float skala = Mathf.Clamp(V("iglakiSkala", Skala), 0.3f, 3f);
            float daleko = Mathf.Max(0f, V("iglakiDaleko", Daleko));
            float bill = Mathf.Max(0f, V("iglakiBill", Bill));
            // Without a path no distance is known: d stays float.MaxValue, so nothing is removed
            // or counted under any threshold.
            var os = path != null ? new Os(path) : null;
            var przy = path != null ? new PrzyTrasie(path) : null;
            var progi = new int[Progi.Length];
            int iglakow = 0, usuniete = 0, zepsute = 0, terenow = 0;
            foreach (var root in scena.GetRootGameObjects())
            foreach (var teren in root.GetComponentsInChildren<Terrain>(true))
            {
                var data = teren.terrainData;
                if (data == null) continue;
                var proto = data.treePrototypes;
                var iglak = new bool[proto.Length];
                bool jest = false, zepsuty = false;
                for (int i = 0; i < proto.Length; i++)
                {
                    // Null prototypes and prefabs stay unflagged, so their instances are kept as
                    // they are.
                    var pr = proto[i] != null ? proto[i].prefab : null;
                    if (pr == null || !Cti(pr)) continue;
                    iglak[i] = jest = true;
                    var lg = pr.GetComponent<LODGroup>();
                    if (lg != null && ZepsutyBillboard(lg.GetLODs()) >= 0)
                    {
                        zepsuty = true;
                        // Each broken prefab is reported once per run, however many terrains use it.
                        if (wczesniej.Add(pr)) { zepsute++; Debug.Log("[drzewa] iglak z zepsutym billboardem: " + pr.name); }
                    }
                }
                if (!jest) continue;
                terenow++;
                // Zero keeps the terrain's own tree distance.
                if (daleko > 0f) teren.treeDistance = daleko;
                // A broken billboard is hidden by starting billboards only at the tree distance.
                if (bill > 0f) teren.treeBillboardDistance = bill;
                else if (zepsuty) teren.treeBillboardDistance = Mathf.Max(teren.treeBillboardDistance, teren.treeDistance);
                var inst = data.treeInstances;
                var o = teren.transform.position;
                var rozm = data.size;
                var zostaja = new List<TreeInstance>(inst.Length);
                bool zmiana = false;
                for (int j = 0; j < inst.Length; j++)
                {
                    var t = inst[j];
                    int pi = t.prototypeIndex;
                    // Only flagged instances are measured. All others, including ones with an
                    // out-of-range prototype index, are copied through unchanged.
                    if (pi < 0 || pi >= iglak.Length || !iglak[pi]) { zostaja.Add(t); continue; }
                    iglakow++;
                    // Instance positions are normalised 0..1 within the terrain. A terrain at x =
                    // 1000 with width 500 and position.x 0.2 puts the tree at x = 1100.
                    float px = o.x + t.position.x * rozm.x, pz = o.z + t.position.z * rozm.z;
                    float d = os != null ? os.Odleglosc(px, pz) : float.MaxValue;
                    // Counts are cumulative: a tree at 3 m is counted under every threshold
                    // greater than 3.
                    for (int p = 0; p < Progi.Length; p++) if (d < Progi[p]) progi[p]++;
                    // Removed trees are neither rescaled nor passed to przy.
                    if (d < odJezdni) { usuniete++; zmiana = true; continue; }
                    if (przy != null) przy.Dodaj(px, pz);
                    // Scale is applied only when it differs from 1 by more than 0.001, so the
                    // default leaves the instances and the change flag untouched.
                    if (Mathf.Abs(skala - 1f) > 0.001f) { t.widthScale *= skala; t.heightScale *= skala; zmiana = true; }
                    zostaja.Add(t);
                }
                // The array is written back only when something changed. Passing false keeps
                // instance heights as they are instead of snapping them to the heightmap.
                if (zmiana) data.SetTreeInstances(zostaja.ToArray(), false);
            }
            // If no terrain had conifers, nothing is logged.
            if (terenow == 0) return;
            var sb = new System.Text.StringBuilder();
            for (int p = 0; p < Progi.Length; p++) sb.Append(" <").Append(Progi[p]).Append(" m: ").Append(progi[p]).Append(';');
            Debug.Log($"[drzewa] {routeId}: iglaki {iglakow}, usunięte z jezdni (< {odJezdni:0.#} m) {usuniete}, zepsute billboardy {zepsute}, terenów {terenow};"
                + sb + (przy != null ? " przy trasie " + przy.Opis() : "") + $" czas {(Time.realtimeSinceStartup - sw) * 1000f:F0} ms");
        }

        /// <summary>
        /// True when any renderer of the prefab, inactive ones included, has a material whose
        /// shader name begins with CTI/.
        /// </summary>
        static bool Cti(GameObject pr)
        {
            foreach (var r in pr.GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.sharedMaterials)
                    if (m != null && m.shader != null && m.shader.name.StartsWith("CTI/")) return true;
            return false;
        }
    }
}
