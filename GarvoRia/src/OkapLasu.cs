/*
 * Adds a forest-canopy layer over the map-terrain backdrop of a loaded "World_" scene, for a fixed
 * set of route ids. Wlacz finds the backdrop under a root whose name starts with "Panorama" and
 * collects its distinct materials that have base, detail-mask and detail-albedo textures. For each
 * such material it clones the template in a canopy variant, and optionally a backdrop variant. It
 * then duplicates every matching backdrop mesh under a DontSave root, swaps the backdrop's shared
 * materials and records the originals, and may add a screen-quad ground half-shadow that a
 * beginCameraRendering handler shows per camera. Sync picks the camera and recomputes the fade
 * band when LOD bias changes. Wylacz restores the originals and destroys the clones, and Wlacz
 * always calls it first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace GarvoRia
{
    /// <summary>
    /// Okap lasu nad tłem terenu mapy na wybranych trasach: siatki tła dostają kopie z materiałem
    /// okapu, a samo tło (o ile nie wyłączone kluczem tlo=0) materiał w tym samym shaderze.
    /// Materiały są klonami, więc po wyłączeniu nie zostają żadne ślady.
    /// Zasięg okapu zależy od LOD bias; Sync przelicza go po zmianie ustawień.
    /// Domyślnie włączony; wyłącza go -garvoria-okap off, a klucze klucz=wartość po tej fladze
    /// nadpisują parametry shadera.
    /// </summary>
    public static class OkapLasu
    {
        /// <summary>
        /// The argument after this flag is either "off" or a comma-separated list of key=value
        /// overrides read by Cli.
        /// </summary>
        public const string Flaga = "-garvoria-okap";
        /// <summary>
        /// The argument after this flag is read as an image file path by LasBok.
        /// </summary>
        public const string FlagaBok = "-garvoria-okap-bok";
        /// <summary>
        /// Route ids for which Chce is true and Wlacz proceeds; the default string comparer makes
        /// matching case-sensitive.
        /// </summary>
        static readonly HashSet<string> Trasy = new HashSet<string>
        {
            "karkonoska", "hardasuka1", "hardasuka2", "hardasuka3", "hardasuka4", "hardasuka5", "hardasuka6"
        };
        /// <summary>
        /// Overrides from the command line; stays null when the flag is absent, last, or "off", and
        /// then V returns defaults and Zasieg skips its override step.
        /// </summary>
        static Dictionary<string, float> cli;
        /// <summary>
        /// parsed makes Cli run once per process; off then blocks every later Wlacz.
        /// </summary>
        static bool parsed, off;
        static Material wzor;
        /// <summary>
        /// Set after the first load attempt, so a missing or unsupported template is reported once
        /// and never reloaded.
        /// </summary>
        static bool wzorProba;

        /// <summary>Tekstura lasu z boku: plik podany po -garvoria-okap-bok (PNG/JPG),
        /// a gdy go brak albo się nie wczyta, wbudowana Resources/Panorama/LasBok</summary>
        static Texture2D lasBok;
        /// <summary>
        /// Set on the first call, so the result, including null, is cached for all later materials.
        /// </summary>
        static bool lasBokProba;
        /// <summary>
        /// Text describing where the side texture came from, used only in the Wlacz log line.
        /// </summary>
        static string lasBokSkad = "brak";
        /// <summary>
        /// Tries the file named after FlagaBok first, then the Resources fallback; a null return
        /// makes Zrob set _BokSila to 0.
        /// </summary>
        static Texture2D LasBok()
        {
            if (lasBokProba) return lasBok;
            lasBokProba = true;
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, FlagaBok);
            // The flag only counts when a value follows it.
            if (i >= 0 && i + 1 < args.Length)
            {
                try
                {
                    // Placeholder with mipmaps and linear color space; LoadImage resizes it to the
                    // decoded image.
                    var t = new Texture2D(4, 4, TextureFormat.RGB24, true, true);
                    if (t.LoadImage(File.ReadAllBytes(args[i + 1]), false))
                    {
                        t.wrapMode = TextureWrapMode.Repeat;
                        t.filterMode = FilterMode.Trilinear;
                        t.anisoLevel = 8;
                        // Rebuilds mipmaps and drops the CPU copy, since the texture is only
                        // sampled by shaders afterwards.
                        t.Apply(true, true);
                        lasBok = t;
                        lasBokSkad = "plik " + args[i + 1] + $" ({t.width} × {t.height})";
                        return lasBok;
                    }
                    // A file that does not decode is discarded and the code falls through to the
                    // built-in texture.
                    Zniszcz(t);
                }
                catch (Exception e) { Debug.LogWarning("[okap] -garvoria-okap-bok: " + e.Message); }
            }
            // Also reached after a read exception, for example a missing file.
            lasBok = Resources.Load<Texture2D>("Panorama/LasBok");
            if (lasBok != null) lasBokSkad = $"wbudowana {lasBok.width} × {lasBok.height}";
            return lasBok;
        }
        /// <summary>
        /// matOkap and matTlo point at the first clones in okapy and tla; matGrunt is the
        /// half-shadow clone, if one was made.
        /// </summary>
        static Material matTlo, matOkap, matGrunt;
        static readonly List<Material> okapy = new List<Material>();
        static readonly List<Material> tla = new List<Material>();
        static GameObject korzen;
        /// <summary>
        /// Each swapped backdrop renderer paired with the shared material it had before, so Wylacz
        /// can put it back.
        /// </summary>
        static readonly List<(MeshRenderer filtr, Material oryginal)> podmienione = new List<(MeshRenderer, Material)>();
        /// <summary>
        /// Wlacz resets this to -1 so that the next Sync always recomputes the band.
        /// </summary>
        static float lodBiasOstatni = -1f;
        static bool gesty;
        /// <summary>
        /// Last band written by Sync, kept only for the Wlacz log line.
        /// </summary>
        static float pasBlisko, pasDal;
        /// <summary>
        /// Renderer of the half-shadow quad; null when no half-shadow was created or after Wylacz.
        /// </summary>
        static MeshRenderer nakladka;
        /// <summary>
        /// Created once and reused across Wlacz calls; Wylacz does not destroy it.
        /// </summary>
        static Mesh siatkaEkranu;
        static Transform kamera;
        static UniversalAdditionalCameraData kameraDane;
        /// <summary>
        /// _GruntSila as first written to the canopy clones, restored by Sync when depth becomes
        /// available again.
        /// </summary>
        static float gruntSila;
        /// <summary>
        /// Last depth state applied to the canopy clones; Sync only rewrites them when this
        /// changes.
        /// </summary>
        static bool glebiaJest = true;
        /// <summary>
        /// Guards against subscribing PrzedKamera twice.
        /// </summary>
        static bool zdarzenie;

        /// <summary>
        /// Checks only the route list, not the off flag, the platform or the scene contents.
        /// </summary>
        public static bool Chce(string routeId) => !string.IsNullOrEmpty(routeId) && Trasy.Contains(routeId);

        /// <summary>
        /// True only after a Wlacz that got past every early return and until the next Wylacz.
        /// </summary>
        public static bool Aktywny => korzen != null;

        static void Cli()
        {
            if (parsed) return;
            parsed = true;
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, Flaga);
            // Absent flag, or flag as the last argument, leaves cli null.
            if (i < 0 || i + 1 >= args.Length) return;
            if (args[i + 1] == "off") { off = true; Debug.Log("[okap] -garvoria-okap off (tło terenu mapy jak w paczce, bez okapu)"); return; }
            cli = new Dictionary<string, float>();
            // Entries without exactly one '=' or with a value that does not parse are skipped, and
            // a later duplicate key overwrites an earlier one. For example, "blisko=250,dal=400,x"
            // yields two keys.
            foreach (var pole in args[i + 1].Split(','))
            {
                var kv = pole.Split('=');
                // Invariant culture, so "0.5" parses the same under any system locale.
                if (kv.Length == 2 && float.TryParse(kv[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float v)) cli[kv[0].Trim()] = v;
            }
            Debug.Log($"[okap] -garvoria-okap {args[i + 1]} (kluczy: {cli.Count})");
        }
        /// <summary>
        /// Every shader parameter reads through this, so an unknown key simply has no effect.
        /// </summary>
        static float V(string klucz, float d) => (cli != null && cli.TryGetValue(klucz, out float v)) ? v : d;

        /// <summary>Zasięg okapu: pełny od blisko, do dal zanika; przy gęstym lesie z ustawień
        /// LasHoryzont, inaczej z LOD bias</summary>
        static void Zasieg(out float blisko, out float dal)
        {
            // Dense forest: the band comes from LasHoryzont values, with blisko at least 60 and
            // dal at least 10 beyond blisko.
            if (gesty)
            {
                blisko = Mathf.Max(60f, LasHoryzont.V("okapod", 300f));
                dal = Mathf.Max(blisko + 10f, LasHoryzont.V("okapdo", 430f));
                if (cli != null) { blisko = V("blisko", blisko); dal = Mathf.Max(blisko + 10f, V("dal", dal)); }
                return;
            }
            // Worked example with opada on and lodBias 1: blisko = clamp(300, 80, 300) = 300 and
            // dal = 300 × 1.37 = 411; with lodBias 0.5 this gives 150 and 205.5. With opada off
            // and lodBias 1: clamp(520, 120, 420) = 420 and dal = 609.
            bool opada = V("opada", 1) > 0.5f;
            float bias = QualitySettings.lodBias;
            blisko = opada ? Mathf.Clamp(300f * bias, 80f, 300f) : Mathf.Clamp(520f * bias, 120f, 420f);
            float proc = opada ? 1.37f : 1.45f;
            dal = blisko * proc;
            // The default for dal uses the already overridden blisko, so "blisko=200" alone gives
            // dal 274.
            if (cli != null) { blisko = V("blisko", blisko); dal = Mathf.Max(blisko + 10f, V("dal", blisko * proc)); }
        }

        /// <summary>Dopisuje okap do świata trasy i podmienia materiał tła terenu mapy</summary>
        public static void Wlacz(string routeId)
        {
            // Clears any earlier canopy, so a repeated call never stacks two; every return below
            // leaves the module fully off.
            Wylacz();
            Cli();
            if (off || BramevelPlatforma.Mobilna || string.IsNullOrEmpty(routeId) || !Trasy.Contains(routeId)) return;
            // Dense mode changes both the band in Zasieg and whether the canopy uses opada.
            gesty = LasHoryzont.Chce(routeId) || LasHoryzont.GestyZMaski(routeId);
            if (!wzorProba)
            {
                wzorProba = true;
                wzor = Resources.Load<Material>("Panorama/OkapLasu");
                if (wzor == null || wzor.shader == null || !wzor.shader.isSupported)
                { wzor = null; Debug.LogWarning("[okap] brak Resources/Panorama/OkapLasu albo shader bez wsparcia: tło jak w paczce"); }
            }
            if (wzor == null) return;
            // The world must already be loaded as a scene named "World_" plus the route id.
            var scena = SceneManager.GetSceneByName("World_" + routeId);
            if (!scena.IsValid() || !scena.isLoaded) return;
            Transform tlo = null;
            foreach (var r in scena.GetRootGameObjects())
            {
                // Only direct children of Panorama roots are checked, and the first name match
                // wins.
                if (!r.name.StartsWith("Panorama", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (Transform t in r.transform)
                    if (t.name.EndsWith("PanoramaTloMapy", StringComparison.OrdinalIgnoreCase)) { tlo = t; break; }
                if (tlo != null) break;
            }
            if (tlo == null)
            {
                Debug.Log("[okap] " + routeId + ": świat bez tła terenu mapy, okapu nie ma");
                return;
            }
            // Includes inactive renderers, which therefore also get canopy copies.
            var filtry = tlo.GetComponentsInChildren<MeshRenderer>(true);
            var zestawy = new List<Material>();
            foreach (var f in filtry)
            {
                var mat = f != null ? f.sharedMaterial : null;
                // Each material is kept once; materials without all three textures are left alone,
                // and their renderers get neither a canopy nor a swap.
                if (mat == null || zestawy.Contains(mat)) continue;
                if (!mat.HasProperty("_BaseMap") || !mat.HasProperty("_DetailMask") || !mat.HasProperty("_DetailAlbedoMap")) continue;
                if (mat.GetTexture("_BaseMap") == null || mat.GetTexture("_DetailMask") == null || mat.GetTexture("_DetailAlbedoMap") == null) continue;
                zestawy.Add(mat);
            }
            if (zestawy.Count == 0)
            {
                Debug.Log("[okap] " + routeId + ": tło terenu mapy bez maski lasu albo tekstury sklepienia, okapu nie ma");
                return;
            }
            bool wiele = zestawy.Count > 1;
            var pierwszy = zestawy[0];
            Texture baza = pierwszy.GetTexture("_BaseMap");
            Texture maska = pierwszy.GetTexture("_DetailMask");
            Texture det = pierwszy.GetTexture("_DetailAlbedoMap");
            // Start time for the millisecond figure in the log line.
            float start = Time.realtimeSinceStartup;
            Vector2 skalaDet = pierwszy.GetTextureScale("_DetailAlbedoMap");
            string zrodlo = "tekstura tła z paczki";
            Terrain terenMapy = null;

            // Zrob captures baza, maska, det, skalaDet and terenMapy, so it reads their values at
            // call time. That is why the terrain search runs before the first call and the loop
            // below reassigns the textures between calls. Every value comes from V and is clamped.
            Material Zrob(string nazwa, bool tylkoLas)
            {
                var m = new Material(wzor) { name = nazwa };
                m.SetTexture("_BaseMap", baza);
                m.SetTexture("_DetailMask", maska);
                m.SetTexture("_DetailAlbedoMap", det);
                m.SetTextureScale("_DetailAlbedoMap", skalaDet);
                m.SetFloat("_DetSila", Mathf.Clamp01(V("det", 0.35f)));
                m.SetFloat("_Spod", Mathf.Clamp01(V("spod", 0.50f)));
                m.SetFloat("_Jasnosc", Mathf.Clamp(V("jasnosc", 1.00f), 0.2f, 2f));
                m.SetColor("_LasKolor", new Color(
                    Mathf.Clamp01(V("kolr", 0.226f)), Mathf.Clamp01(V("kolg", 0.294f)), Mathf.Clamp01(V("kolb", 0.200f)), 1f));
                m.SetFloat("_Ujednolic", Mathf.Clamp01(V("ujedn", 0.75f)));
                m.SetFloat("_Zmiennosc", Mathf.Clamp01(V("zmien", 0.35f)));
                m.SetFloat("_OrtoLum", Mathf.Clamp(V("ortolum", 0.04f), 0.005f, 0.3f));
                m.SetFloat("_OrtoMip", Mathf.Clamp(V("ortomip", 4.5f), 0f, 8f));
                m.SetFloat("_Zawin", Mathf.Clamp01(V("zawin", 0.60f)));
                m.SetFloat("_Gladka", Mathf.Clamp01(V("gladka", 0.65f)));
                m.SetFloat("_DetZanik", Mathf.Max(500f, V("detzanik", 2200f)));
                var bok = LasBok();
                if (bok != null) m.SetTexture("_LasBok", bok);
                // Without a side texture the side term is switched off.
                m.SetFloat("_BokSila", bok != null ? Mathf.Clamp01(V("bok", 1f)) : 0f);
                m.SetVector("_BokKafel", new Vector4(
                    Mathf.Max(8f, V("bokkafelu", 128f)), Mathf.Max(4f, V("bokkafelv", 64f)), 0, 0));
                // Paired limits stay ordered: bokod=0.5 with bokdo=0.3 gives _BokDo = 0.51.
                float bokOd = Mathf.Clamp(V("bokod", 0.10f), 0f, 0.95f);
                m.SetFloat("_BokOd", bokOd);
                m.SetFloat("_BokDo", Mathf.Clamp(V("bokdo", 0.24f), bokOd + 0.01f, 1f));
                m.SetFloat("_BokKontrast", Mathf.Clamp(V("bokkontrast", 1.00f), 0f, 2f));
                m.SetFloat("_BokSrednie", Mathf.Clamp01(V("boksr", 0.34f)));
                m.SetFloat("_BokSlonceMin", Mathf.Clamp01(V("bokslonce", 0.22f)));
                m.SetFloat("_BokNieboMin", Mathf.Clamp01(V("bokniebo", 0.80f)));
                m.SetFloat("_BokStrona", Mathf.Clamp(V("bokstrona", 0.60f), 0f, 1.5f));
                m.SetFloat("_BokPoziomy", Mathf.Clamp(V("bokpoz", 3.00f), 0f, 5f));
                float bokPlaskoOd = Mathf.Max(1f, V("bokplod", 8.0f));
                m.SetFloat("_BokPlaskoOd", bokPlaskoOd);
                m.SetFloat("_BokPlaskoDo", Mathf.Max(bokPlaskoOd + 0.5f, V("bokpldo", 16.0f)));
                m.SetFloat("_BokRozmycie", Mathf.Clamp(V("bokrozm", 3.00f), 0f, 6f));
                float bokPolozOd = Mathf.Max(0f, V("bokpolod", 0.35f));
                m.SetFloat("_BokPolozOd", bokPolozOd);
                m.SetFloat("_BokPolozDo", Mathf.Max(bokPolozOd + 0.05f, V("bokpoldo", 1.1f)));
                // opada applies only to canopy clones and never in dense mode.
                bool opada = tylkoLas && !gesty && V("opada", 1) > 0.5f;
                m.SetFloat("_Opada", opada ? 1f : 0f);
                m.SetFloat("_WysOkapu", Mathf.Clamp(V("wys", 16f), 0f, 40f));
                m.SetFloat("_PodGrunt", Mathf.Clamp(V("podgrunt", 3f), -10f, 20f));
                m.SetFloat("_OpadaMip", Mathf.Clamp(V("opadamip", 4.0f), 0f, 8f));
                m.SetFloat("_ZnikCzesc", opada ? Mathf.Clamp(V("znik", 0.10f), 0.02f, 1f) : 1f);
                float pasOd = Mathf.Clamp01(V("pasod", 0.30f));
                m.SetVector("_PasWyglad", new Vector4(pasOd,
                    Mathf.Clamp(V("pasdo", 1.00f), pasOd + 0.05f, 1.5f), 0, 0));
                // Here && binds tighter than ||, so the condition means opada, or dense canopy;
                // either way it also needs a terrain under the backdrop and a non-zero "grunt".
                bool gruntEkran = (opada || gesty && tylkoLas) && terenMapy != null && V("grunt", 1f) > 0.01f;
                if (terenMapy != null)
                {
                    m.SetTexture("_TerenWys", terenMapy.terrainData.heightmapTexture);
                    m.SetVector("_TerenPoz", terenMapy.transform.position);
                    m.SetVector("_TerenRozm", terenMapy.terrainData.size);
                }
                m.SetFloat("_GruntSila", gruntEkran ? Mathf.Clamp01(V("grunt", 1f)) : 0f);
                m.SetVector("_GruntCien", new Vector4(
                    Mathf.Clamp01(V("gruntr", 0.50f)), Mathf.Clamp01(V("gruntg", 0.55f)), Mathf.Clamp01(V("gruntb", 0.60f)), 0f));
                m.SetFloat("_GruntWCieniu", Mathf.Clamp01(V("gruntwcieniu", 0.30f)));
                float gMaskOd = Mathf.Clamp01(V("gruntod", 0.35f));
                m.SetVector("_GruntMaska", new Vector4(
                    Mathf.Clamp(V("gruntmip", 3f), 0f, 8f), gMaskOd, Mathf.Clamp(V("gruntdo", 0.80f), gMaskOd + 0.02f, 1f), 0f));
                float gOd = Mathf.Max(0f, V("gruntwys", 3f));
                m.SetVector("_GruntWys", new Vector4(gOd, Mathf.Max(gOd + 0.5f, V("gruntwysdo", 9f)), 0, 0));
                m.SetFloat("_GruntDebug", V("gruntdebug", 0f) > 0.5f ? 1f : 0f);
                m.SetFloat("_TylkoLas", tylkoLas ? 1f : 0f);
                // Sync writes the real band only into the materials in okapy, so the backdrop and
                // half-shadow clones keep these zeros.
                m.SetFloat("_Blisko", 0f);
                m.SetFloat("_Dal", 0f);
                return m;
            }

            // World-space union of all backdrop renderer bounds, inactive ones included, used to
            // match a terrain.
            var granice = default(Bounds);
            bool granicePelne = false;
            foreach (var f in filtry)
            {
                if (f == null) continue;
                if (!granicePelne) { granice = f.bounds; granicePelne = true; }
                else granice.Encapsulate(f.bounds);
            }
            // With several materials no terrain is searched, so terenMapy stays null and the
            // ground half-shadow is off.
            if (wiele)
                zrodlo = $"zdjęcia kafli ({zestawy.Count} materiałów)";
            else
            {
                foreach (var gg in scena.GetRootGameObjects())
                    foreach (var a in gg.GetComponentsInChildren<Terrain>(true))
                    {
                        // Terrains on layer 30 and terrains whose first layer has no diffuse
                        // texture are skipped.
                        if (a.gameObject.layer == 30 || a.terrainData == null) continue;
                        var td = a.terrainData;
                        var warstwy = td.terrainLayers;
                        if (warstwy == null || warstwy.Length == 0 || warstwy[0] == null || warstwy[0].diffuseTexture == null) continue;
                        var poz = a.transform.position;
                        // The terrain corner must be within 2 units of the bounds minimum in x and
                        // z, and its size within 4. For example, bounds at (0, 0) sized 4000 match
                        // a terrain at (1, −1) sized 4002.
                        bool zGranic = granicePelne && Mathf.Abs(poz.x - granice.min.x) < 2f && Mathf.Abs(poz.z - granice.min.z) < 2f &&
                            Mathf.Abs(td.size.x - granice.size.x) < 4f && Mathf.Abs(td.size.z - granice.size.z) < 4f;
                        // The first layer tiles exactly once over the whole terrain with no
                        // offset, so its diffuse texture is a single image of the full map.
                        bool zMapa = Mathf.Abs(warstwy[0].tileSize.x - td.size.x) < 1f && Mathf.Abs(warstwy[0].tileSize.y - td.size.z) < 1f && warstwy[0].tileOffset.sqrMagnitude < 0.01f;
                        // If several terrains match, the last one wins.
                        if (zGranic) terenMapy = a;
                        if (zGranic && zMapa)
                        {
                            baza = warstwy[0].diffuseTexture;
                            zrodlo = $"zdjęcie terenu mapy {baza.width} × {baza.height}";
                        }
                    }
            }
            // Key tlo=0 keeps the backdrop on its original materials.
            bool tak = V("tlo", 1f) > 0.5f;
            var pary = new Dictionary<Material, (Material okap, Material tlo)>();
            for (int z = 0; z < zestawy.Count; z++)
            {
                var zestaw = zestawy[z];
                // For z = 0, baza may already be the terrain image from the search above.
                if (z > 0)
                {
                    baza = zestaw.GetTexture("_BaseMap");
                    maska = zestaw.GetTexture("_DetailMask");
                    det = zestaw.GetTexture("_DetailAlbedoMap");
                    skalaDet = zestaw.GetTextureScale("_DetailAlbedoMap");
                }
                string dopisek = wiele ? " " + zestaw.name : "";
                var okap = Zrob("OkapLasu (" + routeId + ")" + dopisek, true);
                // The unlit pass is left only to the half-shadow material, which enables that pass
                // alone.
                okap.SetShaderPassEnabled("SRPDefaultUnlit", false);
                okapy.Add(okap);
                Material tloMat = null;
                if (tak)
                {
                    tloMat = Zrob("OkapLasu tło (" + routeId + ")" + dopisek, false);
                    tloMat.SetShaderPassEnabled("SRPDefaultUnlit", false);
                    tla.Add(tloMat);
                }
                pary[zestaw] = (okap, tloMat);
            }
            // Restores the first material's set so that the later half-shadow clone samples the
            // first material's textures.
            if (wiele)
            {
                baza = pierwszy.GetTexture("_BaseMap");
                maska = pierwszy.GetTexture("_DetailMask");
                det = pierwszy.GetTexture("_DetailAlbedoMap");
                skalaDet = pierwszy.GetTextureScale("_DetailAlbedoMap");
            }
            matOkap = okapy[0];
            matTlo = tla.Count > 0 ? tla[0] : null;
            // DontSave and moved into the world scene, so unloading that scene also removes the
            // copies.
            korzen = new GameObject("OkapLasu") { hideFlags = HideFlags.DontSave };
            SceneManager.MoveGameObjectToScene(korzen, scena);
            int n = 0, ts = 0;
            foreach (var f in filtry)
            {
                if (f == null) continue;
                var mf = f.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null || f.sharedMaterial == null || !pary.TryGetValue(f.sharedMaterial, out var par)) continue;
                // The original is recorded before the swap so Wylacz can undo it.
                if (tak) { podmienione.Add((f, f.sharedMaterial)); f.sharedMaterial = par.tlo; }
                var dziecko = new GameObject("Okap_" + f.name) { hideFlags = HideFlags.DontSave };
                dziecko.transform.SetParent(korzen.transform, false);
                // The root sits at the origin with unit scale, so lossyScale used as local scale
                // reproduces the source size.
                dziecko.transform.SetPositionAndRotation(f.transform.position, f.transform.rotation);
                dziecko.transform.localScale = f.transform.lossyScale;
                // Layer 0 is also the bit that PrzedKamera tests in cullingMask.
                dziecko.layer = 0;
                dziecko.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                var mr = dziecko.AddComponent<MeshRenderer>();
                mr.sharedMaterial = par.okap;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                mr.lightProbeUsage = LightProbeUsage.Off;
                mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
                mr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
                n++;
                // Counts triangles of submesh 0 only, for the log.
                ts += (int)(mf.sharedMesh.GetIndexCount(0) / 3);
            }
            gruntSila = matOkap.GetFloat("_GruntSila");
            // Matches the value just written to the clones, so Sync reacts only if the camera
            // lacks depth.
            glebiaJest = true;
            bool polcien = gruntSila > 0.001f;
            if (polcien)
            {
                matGrunt = Zrob("OkapLasu półcień gruntu (" + routeId + ")", true);
                matGrunt.SetShaderPassEnabled("UniversalForward", false);
                matGrunt.SetShaderPassEnabled("DepthOnly", false);
                matGrunt.SetShaderPassEnabled("DepthNormals", false);
                matGrunt.SetShaderPassEnabled("SRPDefaultUnlit", true);
                // Queue 2501 sits after the opaque range, so the quad draws after all opaque
                // geometry.
                matGrunt.renderQueue = 2501;
                if (siatkaEkranu == null)
                {
                    siatkaEkranu = new Mesh { name = "OkapEkran", hideFlags = HideFlags.DontSave };
                    // Corners at −1..1 in x and y with z = 0, as two triangles.
                    siatkaEkranu.SetVertices(new[] {
                        new Vector3(-1, -1, 0), new Vector3(1, -1, 0), new Vector3(-1, 1, 0), new Vector3(1, 1, 0) });
                    siatkaEkranu.SetTriangles(new[] { 0, 2, 1, 2, 3, 1 }, 0);
                }
                var ngo = new GameObject("OkapPolcienGruntu") { hideFlags = HideFlags.DontSave };
                ngo.transform.SetParent(korzen.transform, false);
                ngo.layer = 0;
                var ngFiltr = ngo.AddComponent<MeshFilter>();
                ngFiltr.sharedMesh = siatkaEkranu;
                nakladka = ngo.AddComponent<MeshRenderer>();
                nakladka.sharedMaterial = matGrunt;
                nakladka.shadowCastingMode = ShadowCastingMode.Off;
                nakladka.receiveShadows = false;
                nakladka.lightProbeUsage = LightProbeUsage.Off;
                nakladka.reflectionProbeUsage = ReflectionProbeUsage.Off;
                nakladka.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
                // Huge bounds keep the quad from being culled wherever the camera is.
                nakladka.bounds = new Bounds(Vector3.zero, 4e6f * Vector3.one);
                // Stays hidden until PrzedKamera enables it for a qualifying camera.
                nakladka.enabled = false;
                if (!zdarzenie)
                {
                    RenderPipelineManager.beginCameraRendering += PrzedKamera;
                    zdarzenie = true;
                }
            }
            lodBiasOstatni = -1f;
            // Null camera: fills the band from the current LOD bias and assumes depth is present.
            Sync(null);
            Debug.Log($"[okap] {routeId}: okap lasu dla kamery głównej na {n} siatkach ({ts / 1000} tys. trójkątów, materiałów {okapy.Count}), od {pasBlisko:F0} m, pełny od {pasDal:F0} m " +
                $"(lodBias {QualitySettings.lodBias:F2}), półcień gruntu pod lasem: {(polcien ? "tak" : terenMapy == null ? "nie (brak terenu mapy pod siatką)" : "nie")}, " +
                "tło w tym samym shaderze: " + (tak ? "tak" : "nie") + ", " + zrodlo + ", las z boku: " + lasBokSkad + ", " +
                $"{(Time.realtimeSinceStartup - start) * 1000f:F0} ms" + (cli != null ? $" [CLI {cli.Count}]" : ""));
        }

        /// <summary>
        /// Runs before each camera renders and re-decides visibility every time. After Sync has
        /// chosen a camera, only that camera shows the quad. Otherwise any camera that renders
        /// layer 0 and is not a preview or reflection camera shows it, provided it has a depth
        /// texture.
        /// </summary>
        static void PrzedKamera(ScriptableRenderContext ctx, Camera cam)
        {
            if (nakladka == null) return;
            bool widac = kamera != null
                ? cam.transform == kamera
                : (cam.cullingMask & 1) != 0 && cam.cameraType != CameraType.Preview && cam.cameraType != CameraType.Reflection;
            if (widac)
                widac = MaGlebie(cam.TryGetComponent(out UniversalAdditionalCameraData ad) ? ad : null);
            if (nakladka.enabled != widac) nakladka.enabled = widac;
        }

        /// <summary>
        /// Per-camera URP data decides when present; otherwise the pipeline asset's setting, and
        /// false when there is no URP asset.
        /// </summary>
        static bool MaGlebie(UniversalAdditionalCameraData ad)
        {
            if (ad != null) return ad.requiresDepthTexture;
            var asset = UniversalRenderPipeline.asset;
            return asset != null && asset.supportsCameraDepthTexture;
        }

        /// <summary>Ustawia kamerę okapu i przelicza zasięg po zmianie LOD bias</summary>
        public static void Sync(Camera kam = null)
        {
            // Does nothing before a successful Wlacz.
            if (matOkap == null) return;
            Transform t = kam != null ? kam.transform : null;
            // Looks up the camera component only when the camera changes.
            if (t != kamera)
            {
                kamera = t;
                kameraDane = kam != null && kam.TryGetComponent(out UniversalAdditionalCameraData ad) ? ad : null;
            }
            bool glebia = kamera == null || MaGlebie(kameraDane);
            if (glebia != glebiaJest)
            {
                glebiaJest = glebia;
                // Without depth the canopy ground term is zeroed; the captured strength comes back
                // when depth returns. The quad itself is hidden by PrzedKamera instead.
                foreach (var m in okapy) if (m != null) m.SetFloat("_GruntSila", glebia ? gruntSila : 0f);
                Debug.Log("[okap] półcień gruntu pod lasem: " + (glebia ? "włączony" : "wyłączony, kamera bez tekstury głębi"));
            }
            float w = QualitySettings.lodBias;
            // The band is recomputed only on a bias change, not on a camera change alone.
            if (Mathf.Approximately(w, lodBiasOstatni)) return;
            lodBiasOstatni = w;
            Zasieg(out var blisko, out var dal);
            foreach (var m in okapy) if (m != null) { m.SetFloat("_Blisko", blisko); m.SetFloat("_Dal", dal); }
            pasBlisko = blisko;
            pasDal = dal;
        }

        /// <summary>
        /// Destroy is deferred to the end of the frame in play mode; DestroyImmediate is used in
        /// edit mode.
        /// </summary>
        static void Zniszcz(UnityEngine.Object o)
        {
            if (o == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(o);
            else UnityEngine.Object.DestroyImmediate(o);
        }

        /// <summary>
        /// Can run when nothing is active: the lists are empty and Zniszcz ignores null. The
        /// template, side texture, quad mesh and parsed options are kept.
        /// </summary>
        public static void Wylacz()
        {
            gesty = false;
            // Materials are restored before the clones are destroyed, so no backdrop renderer is
            // left pointing at a destroyed material.
            foreach (var (filtr, oryginal) in podmienione) if (filtr != null) filtr.sharedMaterial = oryginal;
            podmienione.Clear();
            if (zdarzenie) { RenderPipelineManager.beginCameraRendering -= PrzedKamera; zdarzenie = false; }
            nakladka = null;
            kamera = null;
            kameraDane = null;
            // Destroying the root also removes the mesh copies and the half-shadow quad.
            Zniszcz(korzen);
            korzen = null;
            foreach (var m in okapy) Zniszcz(m);
            foreach (var m in tla) Zniszcz(m);
            okapy.Clear();
            tla.Clear();
            Zniszcz(matGrunt);
            matOkap = matTlo = matGrunt = null;
        }
    }
}
