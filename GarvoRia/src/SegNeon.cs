/*
 * Draws a glowing strip along the road from just ahead of the rider to the finish of the current
 * segment, at most Ahead metres long and tinted by the pace ratio. LateUpdate decides whether the
 * strip is on, fades its alpha, creates the render objects once through Ensure and rebuilds the
 * mesh on every visible frame through Rebuild. The finish distance and color are updated in endD
 * and col only while on, so a fading strip keeps its last end and tint. The strip follows the
 * rider's lane, using a LaneProfile on the path when one exists.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Neonowy pas na drodze od jeźdźca do mety trwającego odcinka, w kolorze zależnym od tempa.
    /// </summary>
    public class SegNeon : MonoBehaviour
    {
        public SegmentLive live;

        public const float Ahead = 45f;        // jak daleko przed jeźdźcem rysujemy pas
        public const float Step = 1.25f;       // krok wzdłuż toru
        public const float HalfW = 0.75f;      // połowa szerokości pasa
        public const float Lift = 0.08f;       // wysokość nad drogą
        public const float Glow = 2.4f;        // jasność HDR

        static readonly int ColorId = Shader.PropertyToID("_Color");

        RouteManager rm;
        GameObject go;
        Mesh mesh;
        Material mat;
        bool shaderMissing;
        float alpha;
        /// <summary>
        /// Finish distance of the current race, updated only while the strip is on.
        /// </summary>
        float endD;
        /// <summary>
        /// Smoothed tint, starting green and eased toward the pace color.
        /// </summary>
        Color col = SegPace.Green;
        readonly List<Vector3> verts = new List<Vector3>();
        readonly List<Vector2> uvs = new List<Vector2>();
        readonly List<Color> cols = new List<Color>();
        readonly List<int> tris = new List<int>();
        LaneProfile prof;                  // profil pasa trasy, jeśli jest
        /// <summary>
        /// Path for which prof was fetched; a different path triggers a new GetComponent lookup.
        /// </summary>
        RoadPath profPath;

        void LateUpdate()
        {
            if (live == null) return;
            if (rm == null)
                rm = FindFirstObjectByType<RouteManager>(FindObjectsInactive.Include);

            RiderController rider = rm != null ? rm.rider : null;
            RoadPath path = rm != null ? rm.CurrentPath : null;
            var race = live.Current;
            // Needs an active race, RideOn with 1.5f, an active and enabled rider and a non-empty
            // path; if any is missing, the strip fades out.
            bool on = race.on && SegPace.RideOn(live, 1.5f) &&
                      rider != null && path != null && rider.isActiveAndEnabled &&
                      path.TotalLength > 0f;

            // pojawia się szybciej, niż gaśnie
            float dt = Time.unscaledDeltaTime;
            // Fades in at 2.5 per second (0.4 s) and out at 1.5 per second (about 0.67 s).
            alpha = Mathf.MoveTowards(alpha, on ? 1f : 0f, dt * (on ? 2.5f : 1.5f));
            if (alpha <= 0.001f || rider == null || path == null)
            {
                if (go != null && go.activeSelf) go.SetActive(false);
                return;
            }

            // Ensure fails only when the shader is missing, and in that case the strip is never
            // shown.
            if (!Ensure()) return;

            if (on)
            {
                // The color easing below uses 1 - exp(-3 dt), which does not depend on frame rate;
                // at 60 fps it moves about 5% of the remaining way per frame.
                endD = race.b;                                      // koniec pasa = meta
                // kolor z tempa, gładko
                col = Color.Lerp(col, SegPace.For(race.ratio), 1f - Mathf.Exp(-dt * 3f));
            }
            // Rebuild also runs during fade-out, because the strip starts from the rider's
            // current, moving distance.
            if (!go.activeSelf) go.SetActive(true);

            Rebuild(path, rider);
            mat.SetColor(ColorId, col * (Glow * alpha));
        }

        /// <summary>
        /// Creates the GameObject, dynamic mesh and material once. The shader is tried as a
        /// Resources asset and then by name, and a failure is remembered so the warning appears
        /// only once.
        /// </summary>
        bool Ensure()
        {
            if (go != null) return true;
            if (shaderMissing) return false;
            Shader sh = Resources.Load<Shader>("Odcinki/SegNeon");
            if (sh == null) sh = Shader.Find("GarvoRia/SegNeon");
            if (sh == null)
            {
                shaderMissing = true;
                Debug.LogWarning("[odcinki] brak shadera GarvoRia/SegNeon — neon wyłączony");
                return false;
            }
            go = new GameObject("OdcinekNeon");
            mesh = new Mesh { name = "OdcinekNeon" };
            mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mat = new Material(sh) { name = "OdcinekNeon" };
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return true;
        }

        void Rebuild(RoadPath path, RiderController rider)
        {
            verts.Clear(); uvs.Clear(); cols.Clear(); tris.Clear();

            float d = rider.VisualDistance;
            // Length is capped at Ahead: with endD = 1200 and d = 1100 it is 45 m; with d = 1199
            // it is 1 m, which is under 2, so the mesh is emptied.
            float ahead = Mathf.Clamp(endD - d, 0f, Ahead);
            if (ahead < 2f)
            {
                // tuż przed metą lub za nią — nic do rysowania
                mesh.Clear();
                return;
            }

            if (profPath != path)
            {
                prof = path.GetComponent<LaneProfile>();
                profPath = path;
            }
            float bias0 = rider.laneBase;                                 // pas bazowy jeźdźca
            // lift is the rider's current sideways deviation from the profile lane at their own
            // position; it is added in full at the rider and shrinks linearly to zero 15 m ahead.
            float baseNow = prof != null ? prof.Lane(d, bias0) : bias0;
            float lift = rider.LaneNow - baseNow;                         // bieżące odchylenie, wygaszane dalej przed jeźdźcem
            // n samples at Step spacing, with the last one clamped to the end: ahead = 10.5 gives
            // n = ceil(8.4) + 1 = 10, and i = 9 lands on 10.5 instead of 11.25.
            int n = Mathf.Max(2, Mathf.CeilToInt(ahead / Step) + 1);
            for (int i = 0; i < n; i++)
            {
                float along = Mathf.Min(i * Step, ahead);
                // Sampling starts 0.8 m in front of the rider.
                float dd = d + 0.8f + along;
                path.Sample(dd, out Vector3 p, out Quaternion rot);
                Vector3 side = rot * Vector3.right;
                float l = (prof != null ? prof.Lane(dd, bias0) : bias0) + lift * Mathf.Clamp01(1f - along / 15f);
                Vector3 c = p + side * l + Vector3.up * Lift;
                verts.Add(c - side * HalfW);
                verts.Add(c + side * HalfW);
                // miękki spad z dwóch stron: przy jeźdźcu i przy końcu pasa
                float fade = Mathf.Clamp01(along / 4f) * Mathf.Clamp01((ahead - along) / 12f);
                // Example with ahead = 45: alpha is 0 at along = 0, 0.5 at 2 and 1 from 4 to 33,
                // then it falls to 0 at 45.
                Color c8 = new Color(1f, 1f, 1f, fade);
                cols.Add(c8);
                cols.Add(c8);
                // UV y is the absolute path distance dd, not the distance from the rider.
                uvs.Add(new Vector2(0f, dd));
                uvs.Add(new Vector2(1f, dd));
                if (i > 0)
                {
                    // Each pair joins the previous one with two triangles, in the same layout as
                    // the SegLines threshold.
                    int q = (i - 1) * 2;
                    tris.Add(q); tris.Add(q + 2); tris.Add(q + 1);
                    tris.Add(q + 1); tris.Add(q + 2); tris.Add(q + 3);
                }
            }
            mesh.Clear();
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetColors(cols);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
        }

        void OnDestroy()
        {
            // The object, material and mesh were created at runtime, so they are destroyed
            // together with this component.
            if (go != null) Destroy(go);
            if (mat != null) Destroy(mat);
            if (mesh != null) Destroy(mesh);
        }
    }
}
