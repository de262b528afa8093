/*
 * Replaces each bike wheel's skinned mesh with a variant that has no spokes, and hangs two child
 * renderers on the wheel bone: separate spokes and a translucent mist. Dodaj adds the component to
 * the first BikeVisual transform, but only after Zasoby has loaded the shared meshes, the shader
 * and the material, once per process. Awake binds each wheel renderer to its loaded set of meshes
 * and builds or reuses the children. LateUpdate then reads the wheel spin from BikeSync each
 * frame. Past a speed threshold it hides the spokes, with hysteresis, and fades the mist in
 * through a property block per renderer.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace GarvoRia
{
    /// <summary>
    /// SZPRYCHY + MGIEŁKA RUCHU: przy szybkim obrocie koła szprychy znikają
    /// (z histerezą), a w ich miejsce pojawia się półprzezroczysta mgiełka,
    /// której alfa rośnie płynnie z prędkością obrotu.
    /// Mgiełka dostaje _Alfa i _BaseMap (tekstura szprych) przez
    /// MaterialPropertyBlock.
    /// </summary>
    [DefaultExecutionOrder(31010)]
    public class Szprychy : MonoBehaviour
    {
        /// <summary>
        /// Distance in metres beyond which the mist is not drawn; it is compared squared against
        /// the camera offset, so against 3600.
        /// </summary>
        const float ZasiegM = 60f;
        const string SzprychyNazwa = "Szprychy";
        const string MgielkaNazwa = "SzprychyMgielka";
        /// <summary>
        /// Index 0 is the rear wheel and 1 the front; Kosci and the bez, szpr and mgla arrays use
        /// the same indexing.
        /// </summary>
        static readonly string[] Nazwy = { "RB_Rear_Wheel", "RB_Front_Wheel" };
        static readonly string[] Kosci = { "Dummy_RB_Rear_Wheel", "Dummy_RB_Front_Wheel" };
        static readonly int AlfaId = Shader.PropertyToID("_Alfa");
        static readonly int TeksturaId = Shader.PropertyToID("_BaseMap");

        /// <summary>
        /// Meshes per wheel, shared by all instances: the wheel without spokes, the spokes alone
        /// and the mist. A null bez entry marks a wheel whose set failed to load, and Awake skips
        /// that slot.
        /// </summary>
        static readonly Mesh[] bez = new Mesh[2];
        static readonly Mesh[] szpr = new Mesh[2];
        static readonly Mesh[] mgla = new Mesh[2];
        static Material mat;
        /// <summary>
        /// zasobyProba makes loading run once; later calls return the cached zasobyOk, even after a
        /// failure.
        /// </summary>
        static bool zasobyProba;
        static bool zasobyOk;

        BikeSync sync;
        MaterialPropertyBlock mpb;
        readonly SkinnedMeshRenderer[] kola = new SkinnedMeshRenderer[2];
        readonly GameObject[] szprychyGo = new GameObject[2];
        readonly MeshRenderer[] szprychyR = new MeshRenderer[2];
        readonly MeshRenderer[] mgielka = new MeshRenderer[2];
        /// <summary>
        /// Last alpha written into the property block; -1 lies outside the 0–1 range of mq, so the
        /// first visible frame always writes.
        /// </summary>
        readonly float[] alfaOst = { -1f, -1f };
        readonly Texture[] teksturaOst = new Texture[2];
        bool ukryte;
        /// <summary>
        /// katKlatki is an angle per frame in degrees; LateUpdate turns it into the spin at which
        /// the wheel covers that angle in one frame.
        /// </summary>
        float progObr;
        float katKlatki;
        // skala siły mgiełki, domyślnie 1
        float sila;

        public static void Dodaj(GameObject root)
        {
            // Nothing is added on mobile, for a null root, or when resources failed. A BikeVisual
            // that already has the component is left as is, and the search stops at the first
            // match.
            if (root == null || BramevelPlatforma.Mobilna || !Zasoby()) return;
            // Tylko pierwszy child "BikeVisual" w hierarchii.
            foreach (var tr in root.GetComponentsInChildren<Transform>(true))
            {
                if (tr.name != "BikeVisual") continue;
                if (tr.GetComponent<Szprychy>() == null)
                    tr.gameObject.AddComponent<Szprychy>();
                break;
            }
        }

        static bool Zasoby()
        {
            if (zasobyProba) return zasobyOk;
            zasobyProba = true;
            var shSzp = Resources.Load<Shader>("ZawodnikV2/GarvoRiaSzprychyMgielka");
            int n = 0;
            for (int i = 0; i < 2; i++)
            {
                bez[i] = Resources.Load<Mesh>("ZawodnikV2/Kolo_" + Nazwy[i] + "_bez");
                szpr[i] = Resources.Load<Mesh>("ZawodnikV2/Kolo_" + Nazwy[i] + "_szprychy");
                mgla[i] = Resources.Load<Mesh>("ZawodnikV2/Kolo_" + Nazwy[i] + "_mgielka");
                // A wheel counts only when all three meshes exist; otherwise bez is cleared so
                // that wheel stays untouched.
                if (bez[i] != null && szpr[i] != null && mgla[i] != null)
                {
                    n++;
                    continue;
                }
                bez[i] = null;
            }
            // One complete wheel is enough, but the shader must also be supported on the current
            // hardware.
            zasobyOk = shSzp != null && shSzp.isSupported && n > 0;
            if (!zasobyOk)
            {
                // brak zasobów = po cichu stałoby jak było → głośno
                Debug.LogWarning($"[szprychy] brak zasobów (shader {shSzp != null}, " +
                    $"kół {n} z 2; menu ZAWODNIK v2 w edytorze): szprychy zostają jak dotąd");
                return false;
            }
            // A single material shared by every mist renderer; alpha and texture per wheel come
            // from property blocks, not from material copies.
            mat = new Material(shSzp) { name = "SzprychyMgielkaMat", enableInstancing = false };
            Debug.Log($"[szprychy] zasoby: kół {n} z 2");
            return true;
        }

        void Awake()
        {
            sync = GetComponentInParent<BikeSync>(true);
            // Values are read once per instance: progObr at least 0.3, katKlatki clamped to 3–40
            // degrees, sila to 0–4.
            progObr = Mathf.Max(0.3f, ZawodnikV2.V("szprychyProg", 2.2f, 2.2f));
            katKlatki = Mathf.Clamp(ZawodnikV2.V("szprychyKat", 11f, 11f), 3f, 40f);
            sila = Mathf.Clamp(ZawodnikV2.V("szprychyAlfa", 1f, 1f), 0f, 4f);
            mpb = new MaterialPropertyBlock();
            int n = 0;
            foreach (var kr in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // The renderer name picks the wheel slot. Names not in Nazwy are skipped, as are
                // slots with no loaded set, renderers without a mesh and a second renderer for a
                // slot already bound.
                int z = Array.IndexOf(Nazwy, kr.name);
                if (z < 0 || bez[z] == null || kr.sharedMesh == null ||
                    kola[z] != null) continue;
                // A mesh is accepted if it is already the spoke-less one (a repeated Awake) or
                // matches the original by name and vertex count; any other mesh is never replaced.
                if (kr.sharedMesh != bez[z])
                    // siatka inna niż "_bez" — tylko oryginał o tej samej
                    // nazwie i liczbie wierzchołków
                    if (kr.sharedMesh.name != Nazwy[z] ||
                        kr.sharedMesh.vertexCount != bez[z].vertexCount)
                        continue;
                Transform kosc = null;
                if (kr.bones != null)
                    foreach (var b in kr.bones)
                        if (b != null && b.name == Kosci[z]) { kosc = b; break; }
                // The children hang on this bone so they follow its motion; a wheel without the
                // bone is left unchanged.
                if (kosc == null) continue;
                kr.sharedMesh = bez[z];
                kola[z] = kr;
                // dzieci idempotentne między wejściami na tę samą trasę
                var s = kosc.Find(SzprychyNazwa);
                if (s == null)
                {
                    // New spokes copy the wheel's layer, material and shadow settings.
                    s = Dziecko(kosc, SzprychyNazwa, kr.gameObject.layer, szpr[z],
                        kr.sharedMaterial).transform;
                    var mrs = s.GetComponent<MeshRenderer>();
                    mrs.shadowCastingMode = kr.shadowCastingMode;
                    mrs.receiveShadows = kr.receiveShadows;
                }
                szprychyGo[z] = s.gameObject; szprychyR[z] = s.GetComponent<MeshRenderer>();
                var m = kosc.Find(MgielkaNazwa);
                if (m == null)
                {
                    // The mist casts and receives no shadows and uses no light or reflection
                    // probes.
                    m = Dziecko(kosc, MgielkaNazwa, kr.gameObject.layer, mgla[z], mat).transform;
                    var mrm = m.GetComponent<MeshRenderer>();
                    mrm.shadowCastingMode = ShadowCastingMode.Off;
                    mrm.receiveShadows = false;
                    mrm.lightProbeUsage = LightProbeUsage.Off;
                    mrm.reflectionProbeUsage = ReflectionProbeUsage.Off;
                    // domyślnie schowany

                    m.gameObject.SetActive(false);
                }
                mgielka[z] = m.GetComponent<MeshRenderer>();
                n++;
            }
            // With no wheel bound, the component disables itself and LateUpdate never runs.
            if (n == 0) enabled = false;
        }

        static GameObject Dziecko(Transform kosc, string nazwa, int warstwa,
            Mesh siatka, Material m)
        {
            var go = new GameObject(nazwa) { layer = warstwa };
            // With worldPositionStays false, the child sits at the bone's local origin with no
            // offset or rotation of its own.
            go.transform.SetParent(kosc, false);
            go.AddComponent<MeshFilter>().sharedMesh = siatka;
            go.AddComponent<MeshRenderer>().sharedMaterial = m;
            return go;
        }

        void LateUpdate()
        {
            // Spin direction does not matter; a missing or disabled BikeSync reads as a stopped
            // wheel.
            float aNaS = sync != null && sync.isActiveAndEnabled
                ? Mathf.Abs(sync.ObrotyNaS) : 0f;
            // Threshold is the lower of progObr and the spin at which the wheel turns katKlatki
            // degrees in one frame. Example: 11 degrees at 60 fps gives 11/360×60 ≈ 1.83, below
            // the default 2.2. Then mq runs from 0 at 0.82 to 1 at 1.83, the spokes hide at 1.83
            // and return below 1.56. The Max guards against a zero delta.
            float prog = Mathf.Min(progObr, katKlatki / 360f /
                Mathf.Max(0.001f, Time.smoothDeltaTime));
            // alfa mgiełki ciągła z ObrotyNaS (0 do 45% progu)
            float mq = Mathf.InverseLerp(prog * 0.45f, prog, aNaS);
            // histereza: wchodzi przy prog, schodzi przy 0.85 — szprychy nie
            // migają na granicy
            if (ukryte ? aNaS < prog * 0.85f : aNaS >= prog) ukryte = !ukryte;
            // Without a main camera the distance test passes.
            var cam = KameraSwiata.Glowna();
            // mgiełka tylko w zasięgu 60 m od kamery
            bool bl = cam == null ||
                (cam.transform.position - transform.position).sqrMagnitude < ZasiegM * ZasiegM;
            for (int i = 0; i < 2; i++)
            {
                var kr = kola[i];
                if (kr == null) continue;
                // Spokes and mist follow the wheel renderer's own visibility, so a hidden bike
                // hides both.
                bool wid = kr.enabled && kr.gameObject.activeInHierarchy;
                // SetActive is called only when the state actually changes.
                if (szprychyGo[i].activeSelf != (wid && !ukryte))
                    szprychyGo[i].SetActive(wid && !ukryte);
                // schowany = zero kosztu rysowania mgiełki
                bool m = wid && bl && mq > 0.02f && sila > 0.001f;
                var go = mgielka[i].gameObject;
                if (go.activeSelf != m)
                    go.SetActive(m);
                if (m)
                {
                    // _BaseMap ciągnięte ze szprych: szprychy i mgiełka dzielą
                    // teksturę.
                    var tekstura = szprychyR[i] != null && szprychyR[i].sharedMaterial != null
                        ? szprychyR[i].sharedMaterial.mainTexture : null;
                    // The block is rebuilt only when alpha moves by more than 0.01 or the spokes'
                    // texture changes. Clear runs first, so a texture left from an earlier write
                    // is dropped when the new one is null.
                    if (Mathf.Abs(mq - alfaOst[i]) > 0.01f || tekstura != teksturaOst[i])
                    {
                        alfaOst[i] = mq;
                        teksturaOst[i] = tekstura;
                        mpb.Clear();
                        // The written alpha is mq scaled by sila, so with sila 2 and mq 0.6 the
                        // shader receives 1.2.
                        mpb.SetFloat(AlfaId, mq * sila);
                        if (tekstura != null) mpb.SetTexture(TeksturaId, tekstura);
                        mgielka[i].SetPropertyBlock(mpb);
                    }
                }
            }
        }
    }
}
