/*
 * Places a generated finish gate on the current event route and keeps it in step with that route.
 * Each frame, Update asks Spot whether a gate is needed and at what distance, then creates, moves
 * or destroys a single GameObject to match. VisibleAt then shows or hides the gate by the rider's
 * distance. The three-submesh mesh is built once and cached statically for every instance.
 * Materials come from a start-gate renderer in the scene when it carries a non-stock banner,
 * otherwise from Resources or plain-colour fallbacks. Scene scans by renderer name run at most
 * once per 120-frame window.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Brama META wydarzenia stawiana z kodu na trasie wydarzenia, gdy w tym miejscu
    /// nie stoi ułożona brama. Materiały bierze z banera bramy startowej mapy; przy
    /// stockowym banerze sceny z Resources/Brama albo kolory zastępcze.
    /// </summary>
    public class FinishGate : MonoBehaviour
    {
        public RouteManager routes;
        public RiderController rider;

        const float Rozstaw = 4.3f;   // osie nóg
        const float Pylon = 0.5f;
        const float H = 5.9f;
        const float BelkaH = 1.4f, BelkaT = 0.45f;
        const float PylonDown = 1f;

        /// <summary>
        /// The single spawned gate object; null whenever none is placed.
        /// </summary>
        GameObject gate;
        RoadPath placedPath;
        /// <summary>
        /// -1 marks nothing placed; it is reset together with gate and placedPath wherever the gate
        /// is destroyed.
        /// </summary>
        float placedD = -1f;
        static Mesh mesh;
        static bool bakedMeta;
        /// <summary>
        /// Starts at -1 so the first HasBakedMeta call always scans, since frameCount / 120 is
        /// never negative.
        /// </summary>
        static int bakedMetaChecked = -1;

        /// <summary>Metryka ułożonej bramy startowej i odległość, poniżej której meta wypada na tę samą bramę.</summary>
        const float BakedGateM = 10f;
        /// <summary>
        /// With BakedGateM 10 and SameGateM 30, a finish between -20 and 40 m along the path is
        /// treated as the start gate itself.
        /// </summary>
        const float SameGateM = 30f;

        /// <summary>
        /// Czy na tej trasie trzeba postawić bramę mety? Nie, gdy meta wypada przy
        /// bramie startowej albo przy ułożonej bramie mety na końcu otwartej trasy.
        /// </summary>
        public static bool Spot(RoadPath path, out float d)
        {
            d = 0f;
            if (path == null || path.TotalLength <= 1f || !EventRun.Armed) return false;
            // A positive FinishLaps suppresses the gate, so only distance-based finishes reach the
            // checks below.
            if (EventRun.FinishLaps > 0) return false;
            float meta = EventRun.FinishM;
            if (meta <= 0f) return false;
            // The gate is placed at the wrapped distance, while VisibleAt compares the rider
            // against the unwrapped FinishM.
            d = path.Wrap(meta);
            float L = path.TotalLength;
            if (path.loop && path.LeadIn <= 0f)
            {
                // Pętla bez dojazdu: odległość od bramy startowej liczona w obie strony.
                float bezp = Mathf.Abs(d - BakedGateM);
                // Example: L 1000 and d 985 give bezp 975 and L - bezp 25, which is under 30, so a
                // finish 25 m behind the start gate across the loop seam counts as the same gate.
                if (Mathf.Min(bezp, L - bezp) < SameGateM) return false;
            }
            else if (Mathf.Abs(d - BakedGateM) < SameGateM)
                return false;                  // meta przy bramie startowej
            // On an open route, a finish in the last 40 m defers to a placed gate; for example,
            // with L 2000, any d above 1960 is suppressed when HasBakedMeta finds one.
            if (!path.loop && d > L - BakedGateM - SameGateM && HasBakedMeta())
                return false;
            return true;
        }

        /// <summary>
        /// Na pętli meta dalsza niż jedno okrążenie pokazuje się dopiero na okrążeniu, które do niej prowadzi.
        /// </summary>
        public static bool VisibleAt(RoadPath path, float riderD)
        {
            // A null path and non-loop paths are always visible.
            if (path == null || !path.loop) return true;
            float meta = EventRun.FinishM;
            // Example: TotalLength and LoopLength 1000 and FinishM 3500 keep the gate hidden until
            // riderD passes 2500.
            return meta <= path.TotalLength || riderD > meta - path.LoopLength;
        }

        /// <summary>Czy scena ma ułożoną bramę mety; sprawdzane co 120 klatek.</summary>
        static bool HasBakedMeta()
        {
            // Frames 0–119 share window 0 and frames 120–239 share window 1; within a window the
            // cached answer is returned without scanning.
            int okno = Time.frameCount / 120;
            if (okno == bakedMetaChecked) return bakedMeta;
            bakedMetaChecked = okno;
            bakedMeta = false;
            foreach (var mr in Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
            {
                // The gate spawned here is named BramaMetaWydarzenia, which also starts with
                // BramaMeta, so it is excluded; otherwise it would count as placed and could make
                // Spot suppress itself.
                if (mr != null && mr.name.StartsWith("BramaMeta", System.StringComparison.Ordinal) &&
                    mr.name != "BramaMetaWydarzenia")
                {
                    bakedMeta = true;
                    break;
                }
            }
            return bakedMeta;
        }

        void Update()
        {
            RoadPath path = (routes != null && routes.Ready) ? routes.CurrentPath : null;
            float meta = 0f;
            // Any reason for having no gate tears down the current one and clears the placement
            // state.
            if (!(EventRun.Armed && Spot(path, out meta)))
            {
                if (gate != null) { Destroy(gate); gate = null; placedPath = null; placedD = -1f; }
                return;
            }
            // A route change discards the old gate, so Place builds a fresh object for the new
            // path.
            if (gate != null && path != placedPath)
            { Destroy(gate); gate = null; placedD = -1f; }
            // Shifts of 0.5 m or less are ignored, so small drift in the finish distance neither
            // repositions the gate nor logs every frame.
            if (gate == null || path != placedPath || Mathf.Abs(meta - placedD) > 0.5f)
                Place(path, meta);
            // Without a rider, distance 0 is used, so a finish beyond the first lap starts hidden.
            bool widoczna = VisibleAt(path, rider != null ? rider.VisualDistance : 0f);
            // SetActive affects only the gate object; this component keeps updating and can show
            // the gate again.
            if (gate.activeSelf != widoczna) gate.SetActive(widoczna);
        }

        void OnDisable()
        {
            if (gate != null) { Destroy(gate); gate = null; placedPath = null; placedD = -1f; }
        }

        void Place(RoadPath path, float d)
        {
            // Object, mesh and materials are set up once per gate; later calls only move it.
            if (gate == null)
            {
                gate = new GameObject("BramaMetaWydarzenia");
                gate.AddComponent<MeshFilter>().sharedMesh = GateMesh();
                var mr = gate.AddComponent<MeshRenderer>();
                string zrodlo;
                Material[] brand = BrandedGateMaterials(out zrodlo);
                // The material order matches the GateMesh submeshes: banner faces, then pylon and
                // beam surfaces, then caps and strip.
                mr.sharedMaterials = brand ?? new[]
                {
                    Mat("Brama/BramaMetaBaner", new Color(0.07f, 0.07f, 0.08f)),
                    Mat("Brama/BramaPylon", new Color(0.1f, 0.1f, 0.11f)),
                    Mat("Brama/BramaLime", new Color(0.792f, 0.965f, 0.012f)),
                };
                Debug.Log(brand != null
                    ? "[event] brama META wydarzenia: baner bramy mapy " + zrodlo
                    : "[event] brama META wydarzenia: META | Bramevel | META");
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                mr.receiveShadows = true;
            }
            path.Sample(d, out Vector3 pos, out Quaternion rot);
            // Forward is flattened so the gate stays upright on slopes. If the heading is almost
            // vertical (squared length under 1e-6), world forward is used so LookRotation gets a
            // valid direction.
            Vector3 fwd = rot * Vector3.forward;   // kierunek jazdy w poziomie
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 1e-6f) fwd = Vector3.forward;
            gate.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(fwd.normalized, Vector3.up));
            placedPath = path;
            placedD = d;
            Debug.Log($"[event] brama META na {d:F0} m trasy (meta wydarzenia {EventRun.FinishM:F0} m, pętla {path.LoopLength:F0} m)");
        }

        /// <summary>
        /// Returns the first three materials of the first BramaStartowa renderer that has at least
        /// three non-null materials, or null when none qualifies or its banner is a stock one.
        /// </summary>
        static Material[] BrandedGateMaterials(out string zrodlo)
        {
            zrodlo = "";
            foreach (var mr in Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
            {
                if (mr == null || !mr.name.StartsWith("BramaStartowa",
                    System.StringComparison.Ordinal)) continue;
                Material[] m = mr.sharedMaterials;
                if (m == null || m.Length < 3 || m[0] == null || m[1] == null || m[2] == null) continue;
                // Unity appends " (Instance)" to instanced material names, so the suffix is
                // stripped before matching stock names.
                string id = m[0].name.Replace(" (Instance)", "");
                if (id == "BramaBanerMat" || id.StartsWith("BramaBanerSTART", System.StringComparison.Ordinal) ||
                    id.StartsWith("BramaBanerMETA", System.StringComparison.Ordinal))
                    return null;   // stockowy baner sceny → materiały własne
                zrodlo = mr.name + " (" + id + ")";
                return new[] { m[0], m[1], m[2] };
            }
            return null;
        }

        /// <summary>
        /// Loads the Resources material first; when it is missing, builds a new material in the
        /// fallback colour on URP Lit, or on Standard when that shader is absent.
        /// </summary>
        static Material Mat(string res, Color fallback)
        {
            var m = Resources.Load<Material>(res);
            if (m != null) return m;
            Debug.LogWarning("[event] brak materiału bramy " + res + " w Resources — kolor zastępczy");
            var sh = Shader.Find("Universal Render Pipeline/Lit");
            return new Material(sh != null ? sh : Shader.Find("Standard")) { color = fallback };
        }

        static Mesh GateMesh()
        {
            // The static cache is shared by every gate; destroying a gate GameObject leaves the
            // mesh for the next one.
            if (mesh != null) return mesh;
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var bram = new List<int>();
            var lim = new List<int>();
            var sl = new List<int>();
            Vector3 f = Vector3.forward, r = Vector3.right, u = Vector3.up;

            // s takes -1 and 1, putting the leg axes at x = -4.3 and 4.3.
            for (int s = -1; s <= 1; s += 2)
            {
                Vector3 nog = r * (s * Rozstaw);
                float hPyl = H + PylonDown;
                // Each pylon is 6.9 m tall (H + PylonDown) and centred at 2.45 m, so it runs from
                // -1 m up to 5.9 m and reaches 1 m below the path.
                Box(nog + u * (H - hPyl * 0.5f), Pylon * 0.5f, hPyl * 0.5f, Pylon * 0.5f, sl);
                // A cap 0.54 m square and 0.12 m high sits on the pylon top, spanning 5.9 to 6.02
                // m.
                Box(nog + u * (H + 0.06f), 0.27f, 0.06f, 0.27f, lim);
            }

            // Half of 9.1 is 4.55, which equals the pylon outer face at 4.3 + 0.25, so the beam
            // ends lie inside the pylons and need no end faces.
            float hW = 9.1f;
            float hB = hW * 0.5f;
            // y = 5.9 - 0.7 - 0.1 = 5.1, so the beam spans 4.4 to 5.8 m, 0.1 m below the pylon
            // tops.
            float y = H - BelkaH * 0.5f - 0.1f;
            Vector3 cen = u * y;
            // The front and back faces carry the banner. uDir -1 on the +forward face runs U the
            // other way along r, so a viewer on either side sees U rise from left to right.
            Face(cen - f * (BelkaT * 0.5f), -f, r, hB, u, BelkaH * 0.5f, bram, banner: true, uDir: 1f);
            Face(cen + f * (BelkaT * 0.5f), f, r, hB, u, BelkaH * 0.5f, bram, banner: true, uDir: -1f);
            Face(cen + u * BelkaH * 0.5f, u, f, BelkaT * 0.5f, r, hB, sl);
            Face(cen - u * BelkaH * 0.5f, -u, f, BelkaT * 0.5f, r, hB, sl);
            // The strip is 0.12 m high, just under the beam (4.28 to 4.4 m), and 0.02 m larger
            // than the beam on each side so it shares no surface with it.
            Box(cen - u * 0.76f, BelkaT * 0.5f + 0.02f, 0.06f, hW * 0.5f + 0.02f, lim);

            mesh = new Mesh { name = "BramaMetaWydarzeniaMesh" };
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            // Submesh indices 0, 1 and 2 must match the order of the material array set in Place.
            mesh.subMeshCount = 3;
            mesh.SetTriangles(bram, 0);
            mesh.SetTriangles(sl, 1);
            mesh.SetTriangles(lim, 2);
            mesh.RecalculateBounds();
            return mesh;

            void Face(Vector3 c, Vector3 nrm, Vector3 t1, float h1, Vector3 t2, float h2, List<int> tris,
                bool banner = false, float uDir = 1f)
            {
                Vector3 p0 = c - t1 * h1 - t2 * h2;
                Vector3 p1 = c + t1 * h1 - t2 * h2;
                Vector3 p2 = c + t1 * h1 + t2 * h2;
                Vector3 p3 = c - t1 * h1 + t2 * h2;
                // When the edge cross product points away from nrm, corners are taken in reverse,
                // so triangle winding always agrees with the given normal. su and sv keep each
                // corner's sign along t1 and t2.
                bool flip = Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), nrm) < 0f;
                // Each face gets its own four vertices, which keeps normals flat and edges hard.
                int first = verts.Count;
                Vector3[] quad = flip ? new[] { p0, p3, p2, p1 } : new[] { p0, p1, p2, p3 };
                float[] su = flip ? new[] { -1f, -1f, 1f, 1f } : new[] { -1f, 1f, 1f, -1f };
                float[] sv = flip ? new[] { -1f, 1f, 1f, -1f } : new[] { -1f, -1f, 1f, 1f };
                for (int k = 0; k < 4; k++)
                {
                    verts.Add(quad[k]);
                    norms.Add(nrm);
                    // Banner faces map the full 0..1 UV range; other faces sample only the texture
                    // centre.
                    uvs.Add(banner
                        ? new Vector2(0.5f + uDir * su[k] * 0.5f, (sv[k] + 1f) * 0.5f)
                        : new Vector2(0.5f, 0.5f));
                }
                tris.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
            }

            // hf, hu and hr are half-extents along forward, up and right, giving six faces, each
            // with an outward normal.
            void Box(Vector3 c, float hf, float hu, float hr, List<int> tris)
            {
                Face(c + hr * r, r, f, hf, u, hu, tris);
                Face(c - hr * r, -r, f, hf, u, hu, tris);
                Face(c + hf * f, f, r, hr, u, hu, tris);
                Face(c - hf * f, -f, r, hr, u, hu, tris);
                Face(c + hu * u, u, f, hf, r, hr, tris);
                Face(c - hu * u, -u, f, hf, r, hr, tris);
            }
        }
    }
}
