/*
 * Warms up shaders after a route loads, to the extent the shown calls do so. It renders four views
 * near the route start into a small hidden texture, then calls SetPass on every pass of each newly
 * found material in the route's world scene, under three keyword variants. Enablement is decided
 * on the first read and cached. The render target, the one-pixel texture and the set of warmed
 * materials are static and reused, so each material is warmed only once across loads. Any
 * exception during a warm-up is logged as a warning.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace GarvoRia
{
    public static class Rozgrzewka
    {
        /// <summary>
        /// Caches the Wlaczona result; the check runs only on the first read.
        /// </summary>
        private static bool sprawdzone;
        private static bool wlaczona;
        /// <summary>
        /// Created on first use and reused by later calls. HideAndDontSave keeps them out of the
        /// hierarchy and out of unused-asset unloading.
        /// </summary>
        private static RenderTexture cel;
        private static Texture2D piksel;
        /// <summary>
        /// Materials already warmed; entries whose materials were destroyed are pruned at the start
        /// of Materialy.
        /// </summary>
        private static readonly HashSet<Material> zrobione = new HashSet<Material>();

        public const string Flaga = "-garvoria-rozgrzewka";

        public static bool Wlaczona
        {
            get
            {
                if (sprawdzone)
                    return wlaczona;
                sprawdzone = true;
                // Domyślnie tylko na Windows z realistycznym obrazem; flaga z linii poleceń
                // (on/off) ma pierwszeństwo.
                wlaczona = Application.platform == RuntimePlatform.WindowsPlayer && RealizmObrazu.Wlaczony;
                string[] a = Environment.GetCommandLineArgs();
                // Example: arguments ending in "-garvoria-rozgrzewka off" turn warm-up off. A
                // trailing flag with no value is ignored and not logged. Any value other than on
                // or off is logged but leaves the default.
                int i = Array.IndexOf(a, Flaga);
                if (i >= 0 && i + 1 < a.Length)
                {
                    if (a[i + 1] == "off")
                        wlaczona = false;
                    else if (a[i + 1] == "on")
                        wlaczona = true;
                    Debug.Log("[rozgrzewka] " + Flaga + " " + a[i + 1]);
                }
                // Mobile always wins, even over "-garvoria-rozgrzewka on".
                if (BramevelPlatforma.Mobilna)
                    wlaczona = false; // na mobile nic nie robimy
                return wlaczona;
            }
        }

        /// <summary>
        /// kiedy only labels the log lines. The shots and the material rounds are timed separately,
        /// and an exception is caught here rather than passed to the caller.
        /// </summary>
        public static void PoWczytaniu(string routeId, string kiedy, RoadPath path, Camera cam,
            bool tylkoGdyKameraWlaczona)
        {
            if (!Wlaczona || cam == null || path == null)
                return;
            if (tylkoGdyKameraWlaczona && !cam.isActiveAndEnabled)
                return;
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                int ujec = Ujecia(cam, path);
                long msUjecia = sw.ElapsedMilliseconds;
                sw.Restart();
                int nowe = Materialy(routeId, out int przebiegow);
                Debug.Log(string.Format("[rozgrzewka] {0} {1}: {2} ujęcia dookoła startu w {3} ms, "
                    + "{4} nowych materiałów i {5} przebiegów w {6} ms",
                    routeId, kiedy, ujec, msUjecia, nowe, przebiegow, sw.ElapsedMilliseconds));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[rozgrzewka] nieudana (" + kiedy + "): " + e.Message);
            }
        }

        // Cztery kierunki (0/90/180/270 st.) z punktu 12 m od startu trasy,
        // renderowane do małej tekstury; na koniec kamera wraca na swoje miejsce.
        private static int Ujecia(Camera cam, RoadPath path)
        {
            if (cel == null)
            {
                cel = new RenderTexture(160, 90, 24, RenderTextureFormat.ARGB32) { name = "RozgrzewkaCel", hideFlags = HideFlags.HideAndDontSave };
                cel.Create();
                piksel = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            }
            // Camera pose, target texture and fog settings are saved and then restored in finally,
            // even when a shot throws.
            var tr = cam.transform;
            var poz0 = tr.position;
            var rot0 = tr.rotation;
            bool mgla0 = RenderSettings.fog;
            FogMode trybMgly0 = RenderSettings.fogMode;
            var docelowa0 = cam.targetTexture;
            int n = 0;
            try
            {
                // Shots are taken with linear fog on, whatever the scene's own settings are.
                RenderSettings.fog = true;
                RenderSettings.fogMode = FogMode.Linear;
                // The distance is clamped to [0, max(0, TotalLength - 1)]. Example: on an 8 m path
                // the sample is taken at 7 m, and on a 0.5 m path at 0.
                path.Sample(Mathf.Clamp(12f, 0f, Mathf.Max(0f, path.TotalLength - 1f)),
                    out Vector3 srodek, out Quaternion orient);
                var zadanie = new UniversalRenderPipeline.SingleCameraRequest
                { destination = cel };
                // Uses a URP single-camera request when the pipeline supports it; otherwise it
                // temporarily points targetTexture at the hidden texture and calls Render.
                bool natywnie = RenderPipeline.SupportsRenderRequest(cam, zadanie);
                for (int k = 0; k < 4; k++)
                {
                    // 1.7 m above the sampled point, pitched 4 degrees and turned 90·k degrees
                    // relative to the path orientation.
                    tr.SetPositionAndRotation(srodek + Vector3.up * 1.7f,
                        orient * Quaternion.Euler(4f, 90f * k, 0f));
                    if (natywnie)
                        RenderPipeline.SubmitRenderRequest(cam, zadanie);
                    else
                    {
                        cam.targetTexture = cel;
                        cam.Render();
                        cam.targetTexture = docelowa0;
                    }
                    // Odczyt jednego piksela czeka, aż GPU skończy ujęcie.
                    var poprzednia = RenderTexture.active;
                    RenderTexture.active = cel;
                    piksel.ReadPixels(new Rect(0f, 0f, 1f, 1f), 0, 0, false);
                    RenderTexture.active = poprzednia;
                    n++;
                }
            }
            finally
            {
                cam.targetTexture = docelowa0;
                tr.SetPositionAndRotation(poz0, rot0);
                RenderSettings.fog = mgla0;
                RenderSettings.fogMode = trybMgly0;
            }
            return n;
        }

        // Zbiera jeszcze nierozgrzane materiały sceny świata trasy (łącznie z terenem,
        // detalami i drzewami) i ustawia każdy przebieg ich shaderów.
        private static int Materialy(string routeId, out int przebiegow)
        {
            // Set first so the out value is defined on every early return.
            przebiegow = 0;
            zrobione.RemoveWhere(m => m == null);
            Scene scena = SceneManager.GetSceneByName("World_" + routeId);
            if (!scena.IsValid() || !scena.isLoaded)
                return 0;
            var nowe = new List<Material>();

            // HashSet.Add returns false for a material seen before, so each material enters nowe
            // at most once and is skipped in later calls.
            void Dodaj(Material m)
            {
                if (m != null && m.shader != null && zrobione.Add(m))
                    nowe.Add(m);
            }

            void ZObiektu(GameObject go)
            {
                if (go == null)
                    return;
                foreach (var rnd in go.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (var mat in rnd.sharedMaterials)
                        Dodaj(mat);
                }
            }

            foreach (var korzen in scena.GetRootGameObjects())
            {
                ZObiektu(korzen);
                // Terrain materials are not on scene renderers. Its material template, mesh-based
                // detail prototypes and tree prefabs are collected separately; texture-only
                // details have no prototype mesh.
                foreach (var teren in korzen.GetComponentsInChildren<Terrain>(true))
                {
                    Dodaj(teren.materialTemplate);
                    var dane = teren.terrainData;
                    if (dane == null)
                        continue;
                    foreach (var detal in dane.detailPrototypes)
                    {
                        if (detal != null && detal.usePrototypeMesh)
                            ZObiektu(detal.prototype);
                    }
                    foreach (var drzewo in dane.treePrototypes)
                    {
                        if (drzewo != null)
                            ZObiektu(drzewo.prefab);
                    }
                }
            }
            if (nowe.Count == 0)
                return 0;
            // Example: a material with 2 passes, instancing enabled and no LOD_FADE_CROSSFADE
            // keyword contributes 2 + 2 = 4 passes. The return value counts new materials; the
            // number of passes goes out through przebiegow.
            przebiegow += Runda(nowe, null, m => true);
            przebiegow += Runda(nowe, "INSTANCING_ON", m => m.enableInstancing);
            przebiegow += Runda(nowe, "LOD_FADE_CROSSFADE",
                m => m.shader.keywordSpace.FindKeyword("LOD_FADE_CROSSFADE").isValid);
            return nowe.Count;
        }

        // Jedna runda z (opcjonalnie) włączonym globalnym słowem kluczowym shaderów.
        private static int Runda(List<Material> lista, string slowo, Func<Material, bool> ktore)
        {
            int n = 0;
            // The global keyword is enabled only if it was off, and the finally block turns it off
            // only in that case, so a keyword already on stays on. With slowo null, no keyword
            // changes.
            bool bylo = slowo != null && Shader.IsKeywordEnabled(slowo);
            if (slowo != null && !bylo)
                Shader.EnableKeyword(slowo);
            try
            {
                foreach (var mat in lista)
                {
                    if (mat == null || !ktore(mat))
                        continue;
                    int passy = mat.passCount;
                    for (int p = 0; p < passy; p++)
                    {
                        mat.SetPass(p);
                        n++;
                    }
                }
            }
            finally
            {
                if (slowo != null && !bylo)
                    Shader.DisableKeyword(slowo);
            }
            return n;
        }
    }
}
