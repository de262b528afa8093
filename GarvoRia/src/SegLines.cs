/*
 * Draws two glowing markers across the road: one at the start of the next segment ahead of the
 * rider, and one at the finish of the segment being ridden. Each LateUpdate gets the path and
 * rider from a RouteManager and decides from SegmentLive whether each marker should show. It hands
 * that decision to Step, which fades the marker, creates its object on first need through Make and
 * regenerates its mesh through Rebuild. Both markers share one set of scratch vertex lists, which
 * Rebuild fills and uploads in a single call. If the neon shader cannot be found, no marker is
 * ever created.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Linie startu i mety odcinka na drodze: świecący próg w poprzek toru
    /// oraz dwa słupki z poprzeczką nad nim.
    /// </summary>
    public class SegLines : MonoBehaviour
    {
        /// <summary>
        /// Source of segment state; while it is unassigned, the component does nothing.
        /// </summary>
        public SegmentLive live;

        public const float HalfW = 3.8f;       // połowa szerokości progu od środka toru
        public const float Thick = 2.4f;
        public const float Lift = 0.09f;       // nieco wyżej niż SegNeon (0.08)
        public const float PostW = 0.34f;
        public const float PostH = 2.9f;
        public const float BarH = 0.30f;
        public const float Glow = 4.5f;
        public const float FinishWithin = 200f; // z jakiej odległości widać metę

        /// <summary>
        /// Render objects for one marker plus its own fade level; created on first need and reused
        /// until this component is destroyed.
        /// </summary>
        class Line
        {
            public GameObject go;
            public Mesh mesh;
            public Material mat;
            public float alpha;
        }

        static readonly int ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// Scratch buffers reused by every Rebuild, so regenerating a mesh each frame does not
        /// allocate new lists.
        /// </summary>
        readonly List<Vector3> verts = new List<Vector3>();
        readonly List<Vector2> uvs = new List<Vector2>();
        readonly List<Color> cols = new List<Color>();
        readonly List<int> tris = new List<int>();

        Line start, finish;
        RouteManager rm;
        Shader sh;
        /// <summary>
        /// Set once the shader lookup fails, so later calls to Make return null at once and the
        /// warning is logged a single time.
        /// </summary>
        bool shaderMissing;

        void LateUpdate()
        {
            if (live == null) return;
            if (rm == null)
                rm = FindFirstObjectByType<RouteManager>(FindObjectsInactive.Include);
            RoadPath path = rm != null ? rm.CurrentPath : null;
            RiderController rider = rm != null ? rm.rider : null;

            // rayDraw gates both markers; when it is false they fade out instead of vanishing at
            // once.
            bool rayDraw = path != null && rider != null && path.TotalLength > 0f &&
                          SegPace.RideOn(live, 1.5f) && SegmentLive.Enabled;
            // bez jeźdźca liczymy od ostatniego znanego dystansu
            float d = rider != null ? rider.VisualDistance : live.LastD;
            // Unscaled time keeps the fades running regardless of the game's time scale.
            float dt = Time.unscaledDeltaTime;

            // start — kolejny odcinek przed jeźdźcem, dopóki się nie zaczął
            SegmentLive.Approach sp = live.Next;

            // The start marker stays until the rider is 0.5 m past it (with d = 1000 it shows for
            // sp.atM = 999.6 but not for 999.4), and it goes as soon as the segment counts as
            // started.
            bool showStart = rayDraw && sp.on && sp.seg != null && !sp.started &&
                             sp.atM > d - 0.5f;
            // sp.armed drives the pulse, so only an armed start flashes.
            Step(ref start, showStart, sp.atM, path, SegPace.Green, sp.armed, posts: true, dt);

            // meta — widać ją dopiero z bliska
            SegmentLive.Race race = live.Current;
            // The finish shows only within FinishWithin metres ahead and until 0.5 m past it: with
            // d = 1000 and race.b = 1150 the gap is 150, under 200, so it shows; with race.b =
            // 1250 it does not.
            bool showFinish = rayDraw && race.on && race.seg != null &&
                              race.b - d < FinishWithin && race.b > d - 0.5f;
            Step(ref finish, showFinish, race.b, path, HudSkin.Lime, false, true, dt);
        }

        /// <summary>
        /// Nothing is created while the marker is off; once created, the Line is kept and only
        /// shown or hidden. Alpha rises at 3 per second (about 0.33 s to full) and falls at 4 per
        /// second (0.25 s).
        /// </summary>
        void Step(ref Line l, bool on, float atM, RoadPath path, Color col, bool pulse, bool posts, float dt)
        {
            if (l == null)
            {
                if (!on) return;
                l = Make(posts ? "OdcinekStart" : "OdcinekMeta");
                // Make returns null when the shader is missing; l then stays null and the marker
                // stays absent.
                if (l == null) return;
            }

            l.alpha = Mathf.MoveTowards(l.alpha, on ? 1f : 0f, dt * (on ? 3f : 4f));
            // A faded-out marker or a lost path deactivates the object instead of destroying it,
            // so it can come back without recreating its mesh and material.
            if (l.alpha <= 0.001f || path == null)
            {
                if (l.go.activeSelf) l.go.SetActive(false);
                return;
            }
            if (!l.go.activeSelf) l.go.SetActive(true);
            // Geometry follows atM only while on; during fade-out the mesh stays where it was last
            // built.
            if (on) Rebuild(l, path, atM, posts);

            // pulsowanie, gdy start uzbrojony
            float pulsa = pulse ? 0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * Mathf.PI * 3f) : 1f;
            // pulsa swings between 0.5 and 1 with a period of 2/3 s; Glow, alpha and pulsa all
            // scale the material color, so the fade acts through _Color.
            l.mat.SetColor(ColorId, col * (Glow * l.alpha * pulsa));
        }

        Line Make(string name)
        {
            if (shaderMissing) return null;
            // The shader is tried first as a Resources asset, then by its shader name.
            if (sh == null) sh = Resources.Load<Shader>("Odcinki/SegNeon");
            if (sh == null) sh = Shader.Find("GarvoRia/SegNeon");
            if (sh == null)
            {
                shaderMissing = true;
                Debug.LogWarning("[odcinki] brak shadera GarvoRia/SegNeon — linie startu i mety wyłączone");
                return null;
            }
            // Each marker owns its mesh and material instance; the mesh is marked dynamic because
            // Rebuild rewrites it every frame while the marker is on.
            var l = new Line { go = new GameObject(name), mesh = new Mesh { name = name } };
            l.mesh.MarkDynamic();
            l.go.AddComponent<MeshFilter>().sharedMesh = l.mesh;
            var mr = l.go.AddComponent<MeshRenderer>();
            l.mat = new Material(sh) { name = name };
            mr.sharedMaterial = l.mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            // Created inactive; Step activates it once alpha is above the threshold.
            l.go.SetActive(false);
            return l;
        }

        /// <summary>
        /// Samples the path at atM for a position and orientation, then builds a flat strip across
        /// the road in the shared lists. When posts is true it also adds a crossbar and two posts,
        /// and finally it replaces the mesh contents.
        /// </summary>
        void Rebuild(Line l, RoadPath path, float atM, bool posts)
        {
            verts.Clear(); uvs.Clear(); cols.Clear(); tris.Clear();

            path.Sample(atM, out Vector3 pos, out Quaternion rot);
            Vector3 side = rot * Vector3.right;
            Vector3 fwd = rot * Vector3.forward;
            Vector3 c = pos + Vector3.up * Lift;

            // próg w poprzek toru, od krawędzi do krawędzi
            const float steps = 10f;
            // Eleven vertex pairs 0.76 m apart from -3.8 to 3.8 across the road, with each pair
            // spanning ±1.2 m along it.
            for (int i = 0; i <= (int)steps; i++)
            {
                float off = -HalfW + 2f * HalfW * i / steps;
                // miękkie wygaszenie przy krawędziach
                float a = Mathf.Clamp01((HalfW - Mathf.Abs(off)) / 0.6f);
                // Alpha is 0 at the outer pairs (off = ±3.8) and already 1 at the next pairs (0.76
                // / 0.6 clamps to 1), so only the outermost 0.76 m band fades.
                Vector3 p = c + side * off;
                verts.Add(p - fwd * 1.2f);
                verts.Add(p + fwd * 1.2f);
                Color ca = new Color(1f, 1f, 1f, a);
                cols.Add(ca);
                cols.Add(ca);
                // UV x marks the back (0) and front (1) edge; UV y stores the lateral offset in
                // metres.
                uvs.Add(new Vector2(0f, off));
                uvs.Add(new Vector2(1f, off));
                if (i > 0)
                {
                    // Each new pair joins the previous one with two triangles; for i = 1, q = 0
                    // gives (0,2,1) and (1,2,3).
                    int q = (i - 1) * 2;
                    tris.Add(q); tris.Add(q + 2); tris.Add(q + 1);
                    tris.Add(q + 1); tris.Add(q + 2); tris.Add(q + 3);
                }
            }

            // poprzeczka
            if (posts)
            {
                // Indices continue from the current vertex count, because the bar is appended
                // after the strip's 22 vertices.
                int b = verts.Count;
                // The bar runs between the post centres at ±4 m and is a 0.3 m tall quad centred
                // at PostH.
                Vector3 l0 = pos - side * 4f + Vector3.up * PostH;
                Vector3 r0 = pos + side * 4f + Vector3.up * PostH;
                verts.Add(l0 - Vector3.up * 0.15f);
                verts.Add(r0 - Vector3.up * 0.15f);
                verts.Add(r0 + Vector3.up * 0.15f);
                verts.Add(l0 + Vector3.up * 0.15f);
                for (int k = 0; k < 4; k++) cols.Add(new Color(1f, 1f, 1f, 0.9f));
                uvs.Add(new Vector2(0f, 0f));
                uvs.Add(new Vector2(0f, 7.6f));
                uvs.Add(new Vector2(1f, 7.6f));
                uvs.Add(new Vector2(1f, 0f));
                tris.Add(b); tris.Add(b + 2); tris.Add(b + 1);
                tris.Add(b); tris.Add(b + 3); tris.Add(b + 2);
            }

            // słupki
            if (posts)
            {
                // One quad per post, centred at ±4 m across the road, PostW wide and PostH tall,
                // with vertex alpha 1 at the base and 0.8 at the top.
                foreach (float side0 in new[] { -4f, 4f })
                {
                    int b = verts.Count;
                    Vector3 orb = pos + side * side0;
                    verts.Add(orb - side * PostW * 0.5f);
                    verts.Add(orb + side * PostW * 0.5f);
                    verts.Add(orb + side * PostW * 0.5f + Vector3.up * PostH);
                    verts.Add(orb - side * PostW * 0.5f + Vector3.up * PostH);
                    Color cw = new Color(1f, 1f, 1f, 1f);
                    Color ct = new Color(1f, 1f, 1f, 0.8f);
                    cols.Add(cw); cols.Add(cw); cols.Add(ct); cols.Add(ct);
                    uvs.Add(new Vector2(0f, 0f));
                    uvs.Add(new Vector2(1f, 0f));
                    uvs.Add(new Vector2(1f, PostH));
                    uvs.Add(new Vector2(0f, PostH));
                    tris.Add(b); tris.Add(b + 2); tris.Add(b + 1);
                    tris.Add(b); tris.Add(b + 3); tris.Add(b + 2);
                }
            }

            // Clearing first drops the old triangles, so the previous index data cannot conflict
            // with the new vertex set.
            l.mesh.Clear();
            l.mesh.SetVertices(verts);
            l.mesh.SetUVs(0, uvs);
            l.mesh.SetColors(cols);
            l.mesh.SetTriangles(tris, 0);
            l.mesh.RecalculateBounds();
        }

        /// <summary>
        /// The GameObject, material and mesh were all created at runtime, so each is destroyed
        /// explicitly along with this component.
        /// </summary>
        void OnDestroy()
        {
            foreach (var l in new[] { start, finish })
            {
                if (l == null) continue;
                if (l.go != null) Destroy(l.go);
                if (l.mat != null) Destroy(l.mat);
                if (l.mesh != null) Destroy(l.mesh);
            }
        }
    }
}
