/*
 * Samples lava-coloured vertices of the child meshes as world-space points, then throws spark
 * bursts and steam puffs at random points near the rider, cycles a pool of smoke columns, and
 * scales the emission of existing volcano fumaroles with Perlin noise. Start collects the points
 * and builds every particle system, and it disables the component when no point is found, so
 * Update never runs without points. Update first refreshes the rider's distance to the nearest
 * lava and skips bursts and chimneys beyond 320 m. Both bursts and chimneys pick their spots
 * through Szukaj, drawing from one fixed-seed generator.
 */
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Żyjące krajobrazy: bąble lawy (iskry i para w losowych punktach lawy w pobliżu kolarza)
    /// oraz dym z kominów i fumaroli wulkanu.
    ///
    /// Punkty lawy to co n-ty wierzchołek siatek dzieci o kolorze lawy. Co losowy czas (średnio
    /// strzalyNaSek razy na sekundę) wybierany jest punkt w odległości 9–70 m od kolarza i tam
    /// wyrzucane są iskry, a czasem kłąb pary.
    /// </summary>
    [DisallowMultipleComponent]
    public class GarvoRiaLawa : MonoBehaviour
    {
        [Header("Materiały (z buildera — w buildzie Shader.Find bywa wycięty)")]
        public Material materialIskry, materialDymu;
        [HideInInspector] public Material materialBabla;

        [Header("Strzały bąbli")]
        public float zasiegM = 70f, minOdKolarzaM = 9f, strzalyNaSek = 3.6f;

        [Header("Dym")]
        public int kominy = 7;
        /// <summary>
        /// Outer radius for chimney placement; the inner radius is fixed at 14 m in Update.
        /// </summary>
        public float zasiegDymuM = 160f;

        // ---- wewnętrzne
        readonly System.Collections.Generic.List<Vector3> punkty = new System.Collections.Generic.List<Vector3>();
        ParticleSystem iskry, para;
        readonly System.Collections.Generic.List<Komin> pula = new System.Collections.Generic.List<Komin>();
        /// <summary>
        /// doKonca counts down to the next switch between smoking and pausing, dymi is the current
        /// phase, and sila is the emission rate in particles per second while smoking.
        /// </summary>
        class Komin { public ParticleSystem ps; public float doKonca; public bool dymi; public float sila; }
        /// <summary>
        /// The fixed seed makes the draws follow the same sequence on every run.
        /// </summary>
        readonly System.Random rnd = new System.Random(4711);
        /// <summary>
        /// tStrzal is the time left until the next burst. tBlisko counts down to the next
        /// nearest-lava refresh and starts at zero, so the first Update computes the distance at
        /// once.
        /// </summary>
        float tStrzal, tBlisko;
        Transform kolarz;
        /// <summary>
        /// The base rate is read once in Start, so the modulation in Update always scales the
        /// original value and does not compound. faza offsets each fumarole's Perlin sample so they
        /// do not pulse together.
        /// </summary>
        readonly System.Collections.Generic.List<(ParticleSystem ps, float bazaRate, float faza)> fumarole
            = new System.Collections.Generic.List<(ParticleSystem, float, float)>();
        float najblizszaLawa = 1e9f;

        void Start()
        {
            ZbierzPunkty();
            if (punkty.Count == 0) { enabled = false; return; }

            iskry = ZrobIskry();
            // Steam gets a zero rate, so it appears only through the Emit calls in Strzal.
            para = ZrobDym("ParaStrzalu", 0.7f, 2.2f, 2.5f, 5f, 60, 0f);
            for (int i = 0; i < kominy; i++)
                pula.Add(new Komin { ps = ZrobDym("KominDymu_" + i, 1.6f, 4.2f, 6f, 10f, 90, 0f), doKonca = (float)rnd.NextDouble() * 6f });

            // fumarole wulkaniczne — ich emisja jest modulowana szumem w Update
            var wulk = GameObject.Find("DymWulkan");
            if (wulk != null)
                foreach (var p in wulk.GetComponentsInChildren<ParticleSystem>())
                    fumarole.Add((p, p.emission.rateOverTime.constant, (float)rnd.NextDouble() * 100f));
        }

        void ZbierzPunkty()
        {
            // co n-ty wierzchołek siatek dzieci, pomijając wierzchołki o kolorze innym niż lawa
            var mf = GetComponentsInChildren<MeshFilter>();
            int total = 0;
            foreach (var f in mf) if (f.sharedMesh != null) total += f.sharedMesh.vertexCount;
            // Integer division keeps roughly 6000 samples across all meshes: with 45000 vertices
            // the step is 7, giving about 6429 candidates before the colour filter. Below 12000
            // vertices the step is 1. The stride restarts at index 0 in each mesh.
            int krok = Mathf.Max(1, total / 6000);
            foreach (var f in mf)
            {
                var m = f.sharedMesh; if (m == null) continue;
                var v = m.vertices; var c = m.colors;
                for (int i = 0; i < v.Length; i += krok)
                {
                    // A vertex counts as lava when its red channel is within 0.14–0.86. A mesh
                    // without one colour per vertex skips the filter, and every sampled vertex is
                    // kept.
                    if (c.Length == v.Length && Mathf.Abs(c[i].r - 0.5f) > 0.36f) continue; // nie-lawowy piksel
                    punkty.Add(f.transform.TransformPoint(v[i]));
                }
            }
        }

        ParticleSystem ZrobIskry()
        {
            var go = new GameObject("IskryLawy"); go.transform.SetParent(transform, false);
            // The system is stopped and cleared before it is configured, and it is played only at
            // the end.
            var ps = go.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false; main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.7f, 1.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(2.5f, 7.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.24f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.78f, 0.36f), new Color(1f, 0.42f, 0.08f));
            main.gravityModifier = 1f;
            // World simulation leaves earlier sparks where they fell when the emitter jumps to a
            // new burst point.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 600;
            // With emission off, sparks come only from Emit in Strzal. Looping keeps the system
            // alive to simulate them.
            var emission = ps.emission; emission.enabled = false;
            var shape = ps.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 28f; shape.radius = 0.25f; shape.rotation = new Vector3(-90, 0, 0);
            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(new Color(1, 0.9f, 0.6f), 0), new GradientColorKey(new Color(1, 0.4f, 0.06f), 0.4f), new GradientColorKey(new Color(0.35f, 0.05f, 0.01f), 1) },
                      new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(0.85f, 0.55f), new GradientAlphaKey(0, 1) });
            col.color = new ParticleSystem.MinMaxGradient(g);
            var so = ps.sizeOverLifetime; so.enabled = true;
            // Sparks shrink to 35% of their start size by the end of their life.
            so.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 0.35f)));
            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Stretch; r.velocityScale = 0.06f; r.lengthScale = 1.6f;
            r.sharedMaterial = materialIskry;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
            ps.Play();
            return ps;
        }

        /// <summary>
        /// s0/s1 are the start-size range, l0/l1 the lifetime range, max the particle cap and rate
        /// a constant emission rate. Both callers pass 0, and Update sets the real rate.
        /// </summary>
        ParticleSystem ZrobDym(string nazwa, float s0, float s1, float l0, float l1, int max, float rate)
        {
            var go = new GameObject(nazwa); go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false; main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(l0, l1);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 1.4f);
            main.startSize = new ParticleSystem.MinMaxCurve(s0, s1);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.42f, 0.36f, 0.34f, 1f), new Color(0.30f, 0.27f, 0.27f, 1f));
            main.gravityModifier = -0.035f;                       // ciepły słup unosi się
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = max;
            var em = ps.emission; em.rateOverTime = new ParticleSystem.MinMaxCurve(rate);
            var sh = ps.shape; sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Circle;
            sh.radius = 1.6f; sh.rotation = new Vector3(90, 0, 0);
            var vel = ps.velocityOverLifetime; vel.enabled = true; vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(0.3f, 1.1f);   // unoszony wiatrem
            vel.y = new ParticleSystem.MinMaxCurve(0.3f, 0.9f);
            vel.z = new ParticleSystem.MinMaxCurve(0.1f, 0.5f);
            var noise = ps.noise; noise.enabled = true; noise.strength = 0.55f; noise.frequency = 0.28f;
            noise.scrollSpeed = 0.2f; noise.octaveCount = 2;
            var rot = ps.rotationOverLifetime; rot.enabled = true; rot.z = new ParticleSystem.MinMaxCurve(-0.35f, 0.35f);
            var so = ps.sizeOverLifetime; so.enabled = true;
            // Puffs grow from 0.45 to 2.6 times their start size.
            so.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0, 0.45f), new Keyframe(1, 2.6f)));
            var col = ps.colorOverLifetime; col.enabled = true;
            var gm = new Gradient();
            gm.SetKeys(new[] { new GradientColorKey(new Color(1f, 0.55f, 0.28f), 0), new GradientColorKey(new Color(0.62f, 0.56f, 0.54f), 0.35f), new GradientColorKey(new Color(0.50f, 0.49f, 0.50f), 1) },
                       new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(0.55f, 0.12f), new GradientAlphaKey(0.35f, 0.6f), new GradientAlphaKey(0f, 1) });
            col.color = new ParticleSystem.MinMaxGradient(gm);
            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard; r.sharedMaterial = materialDymu;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
            r.sortingFudge = 2f;
            ps.Play();
            return ps;
        }

        void Update()
        {
            // The rider is searched for every frame until one exists, and nothing runs before
            // that.
            if (kolarz == null) { var k = FindFirstObjectByType<RiderController>(); kolarz = k ? k.transform : null; if (kolarz == null) return; }
            Vector3 p = kolarz.position; float dt = Time.deltaTime;

            // dystans do najbliższego punktu lawy (co ~1 s, co trzeci punkt)
            tBlisko -= dt;
            if (tBlisko <= 0f)
            {
                // Squared distances are compared, with 1e9 as the starting value, and a single
                // square root is taken after the loop. Checking every third point cuts the cost at
                // a small loss of precision.
                tBlisko = 1f; najblizszaLawa = 1e9f;
                for (int i = 0; i < punkty.Count; i += 3)
                {
                    float d2 = (punkty[i] - p).sqrMagnitude; if (d2 < najblizszaLawa) najblizszaLawa = d2;
                }
                najblizszaLawa = Mathf.Sqrt(najblizszaLawa);
            }
            bool blizko = najblizszaLawa < 320f;

            // fumarole: szum Perlina wyznacza, które z nich właśnie mocniej dymią
            float now = Time.time;
            // This loop runs before the distance check, so fumaroles keep pulsing even when the
            // rider is far from lava.
            foreach (var (ps, baza, faza) in fumarole)
            {
                if (ps == null) continue;
                float v = Mathf.PerlinNoise(faza, now * 0.07f);
                float k = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.32f, 0.72f, v));
                // The rate varies between 0.15 and 2.05 times the base. For example, v = 0.52
                // gives InverseLerp 0.5, smoothed to 0.5, so the rate is 1.1 times the base.
                var em = ps.emission; em.rateOverTime = new ParticleSystem.MinMaxCurve(baza * (0.15f + 1.9f * k));
            }

            // z daleka od lawy kominy nie dymią, a bąble nie strzelają
            if (blizko == false)
            {
                // Timers are left untouched, so chimney phases freeze while the rider is far away.
                foreach (var k in pula) { var em = k.ps.emission; em.rateOverTime = 0f; }
                return;
            }

            tStrzal -= dt;
            // At most 8 bursts per frame, so a long frame cannot trigger a flood.
            int budzet = 8;
            while (tStrzal <= 0f && budzet-- > 0)
            {
                // This draws an exponential gap of -ln(U)/rate. The clamp avoids ln(0), capping a
                // single gap at about 2.56 s at a rate of 3.6.
                tStrzal += -Mathf.Log(Mathf.Max(0.0001f, (float)rnd.NextDouble())) / strzalyNaSek;
                if (Szukaj(p, minOdKolarzaM, zasiegM, out var cel)) Strzal(cel);
            }
            // A backlog left after the budget is dropped, and the next burst comes 0.1 s later.
            if (tStrzal < 0f) tStrzal = 0.1f;

            // kominy: dymią przez 2–9 s z losowego punktu w zasięgu, potem przerwa 3–14 s
            foreach (var k in pula)
            {
                k.doKonca -= dt;
                if (k.doKonca <= 0f)
                {
                    // A paused chimney always starts smoking. A smoking one keeps smoking, with a
                    // new duration and strength, only on a 20% draw.
                    k.dymi = !k.dymi || rnd.NextDouble() < 0.2;
                    if (k.dymi)
                    {
                        k.doKonca = 2f + (float)rnd.NextDouble() * 7f;
                        // Strength ranges from 0.8 to 5.0 particles per second.
                        k.sila = 0.8f + (float)rnd.NextDouble() * 4.2f;
                        // When 24 tries find no point, the chimney smokes wherever it last stood,
                        // starting at the parent's origin.
                        if (Szukaj(p, 14f, zasiegDymuM, out var d)) k.ps.transform.position = d + Vector3.up * 0.3f;
                    }
                    else k.doKonca = 3f + (float)rnd.NextDouble() * 11f;
                }
                var em = k.ps.emission;
                // Noise varies the rate between roughly 0.75 and 1.25 times sila. Using sila as
                // the noise x-coordinate gives each chimney its own pattern.
                em.rateOverTime = k.dymi ? k.sila * (0.75f + 0.5f * Mathf.PerlinNoise(k.sila * 3.1f, now * 0.6f)) : 0f;
            }
        }

        void Strzal(Vector3 cel)
        {
            if (iskry == null) return;
            iskry.transform.position = cel + Vector3.up * 0.05f;
            // Next(26) returns 0–25, so each burst emits 10–35 sparks.
            int n = 10 + rnd.Next(26);
            // Spark positions and directions come from the upward cone, not a single point.
            var ep = new ParticleSystem.EmitParams { applyShapeToPosition = true };
            iskry.Emit(ep, n);
            // On a 70% draw, 1–3 steam puffs are added slightly higher than the sparks.
            if (para != null && rnd.NextDouble() < 0.7)
            {
                para.transform.position = cel + Vector3.up * 0.2f;
                para.Emit(1 + rnd.Next(3));
            }
        }

        bool Szukaj(Vector3 poz, float rMin, float rMax, out Vector3 cel)
        {
            // Up to 24 draws with replacement. The search fails when the rider is too close to, or
            // too far from, most lava points.
            for (int i = 0; i < 24; i++)
            {
                // The list is never empty here, because Start disables the component when no point
                // is found.
                var q = punkty[rnd.Next(punkty.Count)];
                float d = Vector3.Distance(q, poz);
                // The hit is lifted 0.1 m, and callers add more: 0.05 m for sparks, 0.2 m for
                // steam and 0.3 m for chimneys.
                if (d >= rMin && d <= rMax) { cel = q + Vector3.up * 0.1f; return true; }
            }
            cel = Vector3.zero; return false;
        }
    }
}
