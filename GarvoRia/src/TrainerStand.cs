/*
 * Grows a code-built bike trainer under a rider's rear wheel, spins its flywheel, then shrinks it
 * away, with a block under the front wheel. SetShown starts a state machine that LateUpdate
 * advances: Measuring, then Growing, then Shown, and on hide Shrinking, then Hidden. Cache finds
 * the wheel bones and rear-wheel renderers, Place sizes and positions the stand from them, and
 * HideRearWheel disables the real wheel while the stand is up. Meshes and materials are built once
 * by EnsureAssets and kept in static fields shared by every stand.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GarvoRia
{
    /// <summary>
    /// Trenażer Linii — stanowisko, które wyrasta pod tylnym kołem roweru, kręci kołem zamachowym i znika.
    /// Pod przednim kołem stoi podstawka. Siatki i materiały budowane są w kodzie.
    /// </summary>
    public class TrainerStand : MonoBehaviour
    {
        /// <summary>
        /// A stand object that is not under this transform is dropped rather than reused, and wheel
        /// renderers recorded under another hierarchy are forgotten. Those under this transform are
        /// re-enabled so no wheel stays hidden.
        /// </summary>
        void Awake()
        {
            // Zrzut sceny wciąga stanowisko rodzica do prefabu gracza — widać je wtedy w każdej pozie.
            // Oderwane tutaj: to obiekt lokalny, własność żadnej żywej instancji gracza.
            if (vis != null && !vis.transform.IsChildOf(transform))
            { vis = null; flywheel = null; }
            // ukryte koła z prefabu przywrócone
            hiddenWheel.RemoveAll(r => r == null || !r.transform.IsChildOf(transform));
            foreach (var r in hiddenWheel) if (r != null) r.enabled = true;
            hiddenWheel.Clear();
            if (vis != null) vis.SetActive(false);
            state = State.Hidden;
        }
        /// <summary>
        /// Shrinking unparents the stand, so it would not be destroyed together with the rider;
        /// destroy it explicitly here.
        /// </summary>
        void OnDestroy()
        {
            if (vis != null && !vis.transform.IsChildOf(transform))
            { Destroy(vis); }
        }

        // Wysokość tylnej osi nad podłogą, na którą zbudowana jest siatka stanowiska.
        public const float NominalAxle = 0.34f;

        /// <summary>
        /// Measuring lasts two frames before anything is visible; only Growing, Shown and Shrinking
        /// spin the flywheel.
        /// </summary>
        public enum State { Hidden, Measuring, Growing, Shown, Shrinking }
        [HideInInspector] public State state;

        [HideInInspector] public GameObject vis;               // korzeń stanowiska
        [HideInInspector] public Transform flywheel;           // koło zamachowe — oś X
        /// <summary>
        /// Read every frame as revolutions per minute; nothing in this class writes it.
        /// </summary>
        [System.NonSerialized] public float flywheelRpm;
        private Transform rearBone, frontBone;                 // Dummy_RB_Rear_Wheel / Front_Wheel
        /// <summary>
        /// Serialized, unlike the private lists, which is why Awake has to clean it up after a
        /// scene capture.
        /// </summary>
        [HideInInspector] public List<Renderer> hiddenWheel = new List<Renderer>();
        private readonly List<Renderer> rearWheel = new List<Renderer>();
        private readonly List<SkinnedMeshRenderer> measured = new List<SkinnedMeshRenderer>();
        /// <summary>
        /// Parallel to measured: each entry is the updateWhenOffscreen value the renderer at the
        /// same index had before measuring.
        /// </summary>
        private readonly List<bool> measuredWas = new List<bool>();
        [HideInInspector] public float scale = 1f;             // skala stanowiska = oś / NominalAxle
        [HideInInspector] public Vector3 baseLocalScale = Vector3.one;  // po Place()
        /// <summary>
        /// Used only when the wheel bounds give no sane axle height, as the rider's height above
        /// the road.
        /// </summary>
        [System.NonSerialized] public float rideHeight = 0.05f; // wysokość obiektu nad drogą [m]
        private int measureFrames;
        private float animT;
        private const float GrowSec = 0.3f, ShrinkSec = 0.35f;
        private bool cached;
        /// <summary>
        /// Shared by the flywheel object's position and the hub discs in the body mesh, so the
        /// spokes stay centred in the hub.
        /// </summary>
        private static readonly Vector3 FlyCenter = new Vector3(0, 0.17f, -0.07f);  // oś koła zamachowego

        /// <summary>
        /// Also true while Measuring, so callers see the stand as shown before it becomes visible.
        /// </summary>
        public bool Shown => state == State.Growing || state == State.Shown || state == State.Measuring;

        /// <summary>
        /// Returns the rider's existing stand or adds one, so each rider has at most one component;
        /// null in, null out.
        /// </summary>
        public static TrainerStand For(GameObject rider)
        {
            if (rider == null) return null;
            var t = rider.GetComponent<TrainerStand>();
            if (t == null) t = rider.AddComponent<TrainerStand>();
            return t;
        }

        /// <summary>
        /// Showing while Shrinking restarts the show from the current world position; hiding while
        /// Hidden or Shrinking does nothing.
        /// </summary>
        public void SetShown(bool on)
        {
            if (on)
            {
                if (state == State.Hidden || state == State.Shrinking) BeginShow();
            }
            else if (state == State.Measuring || state == State.Growing || state == State.Shown) BeginHide();
        }

        /// <summary>
        /// Rescans while no rear bone has been found, so a rider whose bones appear later is
        /// retried on the next show. Inactive children are skipped.
        /// </summary>
        private void Cache()
        {
            if (cached && rearBone != null) return;
            cached = true;
            rearBone = frontBone = null;
            rearWheel.Clear();
            foreach (var tr in GetComponentsInChildren<Transform>(false))
            {
                // Without this skip, children of the stand itself would be scanned as if they were
                // part of the bike.
                if (vis != null && tr.IsChildOf(vis.transform)) continue;  // własne wnętrze stanowiska
                switch (tr.name)
                {
                    case "Dummy_RB_Rear_Wheel": rearBone = tr; break;
                    case "Dummy_RB_Front_Wheel": frontBone = tr; break;
                    case "RB_Rear_Wheel":
                        var rr = tr.GetComponent<Renderer>();
                        if (rr != null) rearWheel.Add(rr);
                        break;
                }
            }
            // Fallback naming scheme; it only supplies bones, so rearWheel stays empty and Place
            // falls back to the road-height estimate.
            if (rearBone == null) foreach (var tr in GetComponentsInChildren<Transform>(false))   // rowery z kośćmi WheelR / WheelF
            {
                if (tr.name == "WheelR") rearBone = tr;
                else if (tr.name == "WheelF") frontBone = tr;
            }
        }

        private void BeginShow()
        {
            Cache();
            // With no rear axle the state becomes Shown without any stand, and a later hide goes
            // straight to Hidden because vis is null.
            if (rearBone == null)
            {
                Debug.LogWarning("[linia] " + name + ": brak tylnej osi roweru — trenażer pominięty");
                state = State.Shown;
                return;
            }
            if (vis == null) Build();
            // A stand left unparented by an interrupted shrink is pulled back under the rider,
            // keeping its world pose until Place resets it.
            if (vis.transform.parent != transform) vis.transform.SetParent(transform, true);
            vis.SetActive(false);
            // Siatka skórowana nie odświeża się, gdy kamera jej nie widzi — pomiar czytałby wtedy
            // starą pozę koła. Na czas pomiaru wymuszamy odświeżanie poza ekranem.
            measured.Clear(); measuredWas.Clear();
            foreach (var r in rearWheel)
                if (r is SkinnedMeshRenderer sr) { measured.Add(sr); measuredWas.Add(sr.updateWhenOffscreen); sr.updateWhenOffscreen = true; }
            // LateUpdate decrements first: the first frame leaves 1 and waits, the second reaches
            // 0 and places the stand.
            measureFrames = 2;                    // czekamy, aż siatka się przeliczy
            state = State.Measuring;
        }

        private void BeginHide()
        {
            RestoreMeasure();
            foreach (var r in hiddenWheel) if (r != null) r.enabled = true;   // ukryte koło wraca na miejsce
            hiddenWheel.Clear();
            // Covers a hide during Measuring, when the stand has not been activated yet, and
            // riders with no stand at all.
            if (vis == null || !vis.activeSelf) { state = State.Hidden; return; }
            vis.transform.SetParent(null, true);   // stanowisko kurczy się w swoim miejscu świata, rower jedzie dalej
            animT = 0f;
            state = State.Shrinking;
        }

        private void RestoreMeasure()
        {
            // Restores each renderer's own earlier flag by index; renderers destroyed meanwhile
            // are skipped.
            for (int i = 0; i < measured.Count; i++) if (measured[i] != null) measured[i].updateWhenOffscreen = measuredWas[i];
            measured.Clear(); measuredWas.Clear();
        }

        /// <summary>Stawia stanowisko pod tylną osią, skala = oś / nominał,
        /// podstawka pod przednią osią.</summary>
        private void Place()
        {
            // Kierunki w układzie obiektu roweru.
            Vector3 up = transform.up;
            Vector3 fwd = transform.forward;
            Vector3 rear = rearBone.position;
            // -1 marks "no usable wheel bounds" and always fails the range check below, forcing
            // the road estimate.
            float axle = -1f;
            float minY = float.MaxValue;
            foreach (var r in rearWheel)
                if (r != null && r.enabled) minY = Mathf.Min(minY, r.bounds.min.y);
            // Example: rear bone at y 0.64, lowest wheel bound at 0.30, so axle is 0.34 and scale
            // is exactly 1.
            if (minY < float.MaxValue) axle = rear.y - minY;   // bounds wszystkich submeszów koła
            string how = "koło";
            // Outside 0.08–0.9 m the bounds are treated as unusable. Example: bone y 0.50, rider y
            // 0.10, rideHeight 0.05 gives axle 0.45, scale about 1.32.
            if (axle < 0.08f || axle > 0.9f) { axle = rear.y - (transform.position.y - rideHeight); how = "droga"; }
            axle = Mathf.Clamp(axle, 0.12f, 0.9f);

            scale = axle / NominalAxle;
            float front = 0.98f;   // domyślny rozstaw osi w jednostkach stanowiska
            if (frontBone != null)
            {
                // Wheelbase along the bike's forward, converted to stand units. Example: front
                // bone 1.2 m ahead with scale 1.2 gives pitch 1.0; values outside 0.5–1.6 keep
                // 0.98.
                float pitch = Vector3.Dot(frontBone.position - rear, fwd) / scale;
                if (pitch > 0.5f && pitch < 1.6f) front = pitch;
            }

            var tr = vis.transform;
            tr.SetParent(transform, false);
            // Puts the stand's origin on the ground directly under the axle, along the bike's up.
            tr.position = rear - up * axle;
            tr.rotation = transform.rotation;
            var ls = transform.lossyScale;   // skala rodzica — odejmijmy ją razem ze stanowiskiem
            // Dividing by the parent's lossy scale makes the world size equal to scale; with a
            // rider scaled 2 and scale 1, local scale is 0.5. The 1e-4 floor avoids dividing by
            // zero.
            tr.localScale = new Vector3(scale / Mathf.Max(1e-4f, ls.x), scale / Mathf.Max(1e-4f, ls.y), scale / Mathf.Max(1e-4f, ls.z));
            // Kept so Growing can animate towards it.
            baseLocalScale = tr.localScale;

            // Podstawka przedniego koła z paskiem.
            SetPart("Podstawka", new Vector3(0, 0.0175f, front), new Vector3(0.15f, 0.035f, GrowSec));
            SetPart("PodstawkaPasek", new Vector3(0, 0.0355f, front), new Vector3(0.022f, 0.002f, 0.22f));
            Debug.Log($"[linia] trenażer pod {name}: oś {axle:F3} m ({how}), skala {scale:F2}, przednia oś {front:F2}");
        }

        /// <summary>
        /// Parts missing from the stand are ignored.
        /// </summary>
        private void SetPart(string partName, Vector3 localPos, Vector3 localScale)
        {
            var t = vis.transform.Find(partName);
            if (t == null) return;
            t.localPosition = localPos;
            t.localRotation = Quaternion.identity;
            t.localScale = localScale;
        }

        /// <summary>
        /// Only currently enabled renderers are recorded, so BeginHide re-enables exactly those
        /// that this call disabled.
        /// </summary>
        private void HideRearWheel()
        {
            // Tylne koło znika, póki stoi na nim stanowisko.
            hiddenWheel.Clear();
            foreach (var r in rearWheel)
            {
                if (r != null && r.enabled) { r.enabled = false; hiddenWheel.Add(r); }
            }
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            switch (state)
            {
                case State.Measuring:
                    // Returns early until the skinned wheel has had a frame to refresh its bounds.
                    if (--measureFrames > 0) break;
                    if (rearBone == null || vis == null)
                    {
                        // Oś albo stanowisko zniknęły w czasie pomiaru — przywracamy renderery i chowamy.
                        RestoreMeasure(); state = State.Hidden; break;
                    }
                    Place();
                    // Place has already read the bounds, so the offscreen flags can go back before
                    // the wheel is disabled.
                    RestoreMeasure();
                    HideRearWheel();
                    vis.SetActive(true);
                    // Starts almost invisible instead of at zero.
                    vis.transform.localScale = baseLocalScale * 0.001f;
                    animT = 0f;
                    state = State.Growing;
                    break;

                case State.Growing:
                    animT += dt;
                    float tn = Mathf.Clamp01(animT / GrowSec);
                    // EaseOutBack goes from 0 to 1 with overshoot, e.g. about 1.047 at t 0.8, so
                    // the stand briefly grows past its size. The 0.001 floor covers t near 0,
                    // where the ease is 0.
                    vis.transform.localScale = baseLocalScale * Mathf.Max(0.001f, EaseOutBack(tn));
                    // Snaps to the exact base scale so the overshoot cannot linger.
                    if (tn >= 1f) { vis.transform.localScale = baseLocalScale; state = State.Shown; }
                    break;

                case State.Shrinking:
                    animT += dt;
                    float sn = Mathf.Clamp01(animT / ShrinkSec);
                    if (vis != null)  // zniknęło — nie ma czego skurczyć
                    {
                        // The stand is unparented at this point, so its local scale is its world
                        // scale and scale gives full size. At half time: s·0.75.
                        float ss = scale * (1f - sn * sn);   // y = s·(1 − t²): wolny start, szybki koniec
                        vis.transform.localScale = Vector3.one * Mathf.Max(0.001f, ss);
                    }
                    if (sn >= 1f)
                    {
                        // Reparented with local values unchanged, since Place sets its pose and
                        // scale again on the next show.
                        if (vis != null) { vis.SetActive(false); vis.transform.SetParent(transform, false); }
                        state = State.Hidden;
                    }
                    break;
            }

            // Koło zamachowe kręci się, gdy stanowisko jest widoczne.
            if (state == State.Growing || state == State.Shown || state == State.Shrinking)
            {
                // Degrees per second are rpm / 60 × 360; at 120 rpm and dt 0.016 the flywheel
                // turns 11.52° about its local X.
                if (flywheel != null) flywheel.Rotate(flywheelRpm / 60f * 360f * dt, 0, 0, Space.Self);
            }
        }

        // Standard easeOutBack.
        private static float EaseOutBack(float t)
        {
            // Overshoot constant of the easing: f(0) = 1 − 2.70158 + 1.70158 = 0 and f(1) = 1.
            const float s = 1.70158f;
            float u = t - 1f;
            return 1f + (s + 1f) * u * u * u + s * u * u;
        }

        // ---------------- siatki stanowiska — wspólne, statyczne, z wierzchołkami i normalami ----------------

        private const string VisName = "TrenazerLinii";
        /// <summary>
        /// Static and built once, so every rider's stand shares the same meshes and materials.
        /// </summary>
        private static Mesh bodyMesh, spokeMesh, cubeMesh;
        private static Material matDark, matLime, matMetal;



        // ---------------- budowa stanowiska ----------------

        private void Build()
        {
            // Parts share static meshes and materials through sharedMesh and sharedMaterial(s), so
            // no per-stand copies are made.
            EnsureAssets();
            vis = new GameObject(VisName);
            vis.transform.SetParent(transform, false);
            vis.SetActive(false);

            var body = new GameObject("Korpus");
            body.transform.SetParent(vis.transform, false);
            var mfB = body.AddComponent<MeshFilter>(); mfB.sharedMesh = bodyMesh;
            var rendB = body.AddComponent<MeshRenderer>();
            // The order must match MeshKit group indices: 0 base, 1 lime accents, 2 metal.
            rendB.sharedMaterials = new[] { matDark, matLime, matMetal };   // podstawa, akcenty, metal

            var fly = new GameObject("KoloZamachowe");
            fly.transform.SetParent(vis.transform, false);
            fly.transform.localPosition = FlyCenter;
            var mfF = fly.AddComponent<MeshFilter>(); mfF.sharedMesh = spokeMesh;
            var rendF = fly.AddComponent<MeshRenderer>();
            rendF.sharedMaterial = matLime;
            // LateUpdate rotates this transform; the body mesh itself does not move.
            flywheel = fly.transform;

            // podstawka przedniego koła z paskiem
            Part("Podstawka", matDark, shadows: true);
            // These start at the default cube size; Place later gives them their position and size
            // via SetPart.
            Part("PodstawkaPasek", matLime, shadows: false);
        }

        // Część z siatki kostki, ustawiana później przez SetPart.
        private void Part(string partName, Material m, bool shadows)
        {
            var p = new GameObject(partName);
            p.transform.SetParent(vis.transform, false);
            var mf = p.AddComponent<MeshFilter>(); mf.sharedMesh = cubeMesh;
            var rend = p.AddComponent<MeshRenderer>();
            rend.sharedMaterial = m;
            rend.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
        }

        // ---------------- zasoby ----------------

        private static void EnsureAssets()
        {
            // The check runs once per stand build; after the first build all assets exist and the
            // call returns here.
            if (bodyMesh != null && matDark != null) return;

            // materiał z Resources, a bez niego URP/Lit lub Standard
            var baseMat = Resources.Load<Material>("TrenazerMat");
            Material Mk(string n, Color l, float smooth, float metal)
            {
                Material m;
                // A Resources material is copied so that each colour gets its own instance.
                if (baseMat != null) m = new Material(baseMat);
                else
                {
                    Shader sh = Shader.Find("Universal Render Pipeline/Lit");
                    m = sh != null ? new Material(sh) : new Material(Shader.Find("Standard"));
                }
                m.name = n;
                // Both colour names are set so the colour lands whichever shader was chosen;
                // properties the shader lacks are skipped.
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", l);
                if (m.HasProperty("_Color")) m.SetColor("_Color", l);
                if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
                return m;
            }

            matDark = Mk("TrenazerKorpus", new Color(0.040f, 0.045f, 0.055f), 0.28f, 0.05f);
            matLime = Mk("TrenazerLimonka", HudSkin.Lime, 0.45f, 0f);
            matMetal = Mk("TrenazerMetal", new Color(0.62f, 0.64f, 0.68f), 0.72f, 0.85f);

            // Three groups that match the three materials given to the body renderer.
            var body = new MeshKit(3);
            var fc = FlyCenter;
            body.DiscX(0, fc, 0.150f, 0.110f, 32);                        // tuleja
            body.Box(0, new Vector3(-0.02f, 0.290f, -0.03f), new Vector3(0.05f, 0.12f, 0.07f));  // trzymak
            body.DiscX(0, fc + new Vector3(0.0585f, 0, 0), 0.115f, 0.003f, 32);
            body.DiscX(0, fc + new Vector3(-0.0585f, 0, 0), 0.115f, 0.003f, 32);
            body.Box(0, new Vector3(0, 0.0225f, -0.04f), new Vector3(0.080f, 0.045f, 0.62f)); // słupek
            // dwie poprzeczki podstawy
            body.Box(0, new Vector3(0, 0.0175f, 0.24f), new Vector3(0.78f, 0.035f, 0.05f));
            body.Box(0, new Vector3(0, 0.0175f, -0.32f), new Vector3(0.62f, 0.035f, 0.05f));

            // Hub cup centred on the axle height, so after scaling it sits on the real axle.
            body.DiscX(0, new Vector3(-0.02f, NominalAxle, 0f), 0.030f, 0.070f, 20);  // czasza, konus w lewo

            // akcenty w kolorze limonki
            body.DiscX(1, fc + new Vector3(0.0565f, 0, 0), 0.135f, 0.003f, 32);   // lewa płyta
            body.DiscX(1, fc + new Vector3(-0.0565f, 0, 0), 0.135f, 0.003f, 32);  // prawa płyta
            // cztery stopki na końcach poprzeczek
            foreach (var p in new Vector3[] { new Vector3(0.39f, 0.0175f, 0.24f), new Vector3(-0.39f, 0.0175f, 0.24f),
                new Vector3(0.31f, 0.0175f, -0.32f), new Vector3(-0.31f, 0.0175f, -0.32f) })
                body.Box(1, p, new Vector3(0.04f, 0.04f, 0.06f));
            body.Box(1, new Vector3(0, 0.0455f, -0.04f), new Vector3(0.022f, 0.002f, 0.50f));

            // metal: wrzeciono osi, sześć pierścieni docisku i dwie nakrętki
            body.DiscX(2, new Vector3(0f, NominalAxle, 0f), 0.009f, 0.160f, 12);
            // Six rings step 0.0055 along X, from x 0.030 to 0.0575, while the radius shrinks from
            // 0.052 to 0.0295.
            for (int i = 0; i < 6; i++)
            {
                body.DiscX(2, new Vector3(0.030f + i * 0.0055f, NominalAxle, 0f),
                           0.052f - i * 0.0045f, 0.0028f, 24);                   // płytki pierścień
            }
            // One nut at each end of the 0.16-long spindle, near x ±0.074.
            body.DiscX(2, new Vector3(0.074f, NominalAxle, 0f), 0.017f, 0.012f, 16);
            body.DiscX(2, new Vector3(-0.074f, NominalAxle, 0f), 0.017f, 0.012f, 16);

            bodyMesh = body.Build("TrenazerKorpus");

            // szprychy koła zamachowego: po trzy listewki co 60° z każdej strony
            var spoke = new MeshKit(1);
            // side takes -1 and 1 only, putting a spoke set at x ±0.061, just inside the lime
            // plates at ±0.0565.
            for (int side = -1; side <= 1; side += 2)
            {
                for (int k = 0; k < 3; k++)
                {
                    // Each bar is 0.21 long and centred on the axis, so bars at 0°, 60° and 120°
                    // form six arms per side.
                    spoke.Box(0, new Vector3(side * 0.061f, 0f, 0f), new Vector3(0.003f, 0.012f, 0.21f),
                              Quaternion.Euler(k * 60f, 0f, 0f));
                }
            }
            spokeMesh = spoke.Build("TrenazerSzprychy");

            var cube = new MeshKit(1);
            // A unit cube, so the part's local scale is its size in stand units.
            cube.Box(0, Vector3.zero, Vector3.one);
            cubeMesh = cube.Build("TrenazerKostka");
        }

        /// <summary>Siatki pomocnicze z osobnymi wierzchołkami dla każdego trójkąta —
        /// ostre krawędzie i płaskie ściany bez uśredniania cieniowania.</summary>
        private sealed class MeshKit
        {
            /// <summary>
            /// Vertices and normals grow together, three per triangle and never shared between
            /// triangles.
            /// </summary>
            private readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            private readonly List<int>[] tris;

            public MeshKit(int groups)   // submesze, np. podstawa, akcenty, metal
            {
                tris = new List<int>[groups];
                for (int i = 0; i < groups; i++) tris[i] = new List<int>();
            }

            private void Tri(int g, Vector3 a, Vector3 b, Vector3 c, Vector3 nor)
            {
                // Swaps b and c when the triangle's cross product points against the given normal,
                // so callers may pass corners in either order.
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), nor) < 0f) { var t = b; b = c; c = t; }
                int i0 = v.Count;
                v.Add(a); v.Add(b); v.Add(c);
                n.Add(nor); n.Add(nor); n.Add(nor);
                tris[g].Add(i0); tris[g].Add(i0 + 1); tris[g].Add(i0 + 2);
            }

            private void Quad(int g, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 nor)
            { Tri(g, a, b, c, nor); Tri(g, a, c, d, nor); }

            public void Box(int g, Vector3 c, Vector3 size)
            { Box(g, c, size, Quaternion.identity); }

            public void Box(int g, Vector3 c, Vector3 size, Quaternion r)
            {
                // Half-extent vectors along the rotated axes; every face is built from the centre
                // plus one of them.
                Vector3 x = r * Vector3.right * (size.x * 0.5f), y = r * Vector3.up * (size.y * 0.5f),
                        z = r * Vector3.forward * (size.z * 0.5f);
                // Opposite faces use the negated normal with the same edge vectors; Tri corrects
                // their winding.
                Face(g, c, x, y, z); Face(g, c, -x, y, z);
                Face(g, c, y, x, z); Face(g, c, -y, x, z);
                Face(g, c, z, x, y); Face(g, c, -z, x, y);
            }

            private void Face(int g, Vector3 c, Vector3 nrm, Vector3 u, Vector3 w)
            {
                // The face centre is the box centre moved out by the half-extent along the normal.
                Vector3 o = c + nrm, nr = nrm.normalized;
                Quad(g, o - u - w, o - u + w, o + u + w, o + u - w, nr);
            }

            /// <summary>Tarcza w płaszczyźnie prostopadłej do osi X
            /// z krótkim walcem — płyty i pierścienie.</summary>
            public void DiscX(int g, Vector3 c, float radius, float thick, int seg)
            {
                float half = thick * 0.5f;
                Vector3[] ring = new Vector3[seg];
                // Ring in the YZ plane around the X axis; 32 segments give steps of 11.25°.
                for (int i = 0; i < seg; i++)
                {
                    float ang = i * Mathf.PI * 2f / seg;
                    ring[i] = new Vector3(0f, Mathf.Cos(ang) * radius, Mathf.Sin(ang) * radius);
                }
                // The two cap centres, at +X and −X of the centre, half the thickness away.
                Vector3 left = c + Vector3.right * half, right = c - Vector3.right * half;
                for (int i = 0; i < seg; i++)
                {
                    // The modulo closes the ring by joining the last point to the first.
                    Vector3 p = ring[i], q = ring[(i + 1) % seg];
                    Vector3 rad = (p + q).normalized;                  // walec: normalne promieniowo
                    // Side wall normal points out through the middle of the segment. Each segment
                    // adds two side triangles and two cap triangles, so 32 segments give 128
                    // triangles and 384 vertices.
                    Quad(g, left + p, left + q, right + q, right + p, rad);
                    Tri(g, left, left + p, left + q, Vector3.right);   // płaskie zatyczki płyt
                    Tri(g, right, right + p, right + q, Vector3.left);
                }
            }

            public Mesh Build(string name)
            {
                var m = new Mesh { name = name };
                // 16-bit indices address at most 65535 vertices, so larger meshes switch to
                // 32-bit.
                if (v.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                m.SetVertices(v); m.SetNormals(n);
                m.subMeshCount = tris.Length;
                for (int i = 0; i < tris.Length; i++) m.SetTriangles(tris[i], i);
                m.RecalculateBounds();
                // Frees the CPU copy; vertices cannot be read back from the mesh afterwards.
                m.UploadMeshData(markNoLongerReadable: true);
                return m;
            }
        }
    }
}
