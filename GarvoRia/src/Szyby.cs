/*
 * Swaps the glass materials of a loaded route scene for copies that use a template material's
 * shader, tuned by optional command-line values. PoWczytaniu is the entry point. It drops copies
 * whose originals were unloaded, checks the gates, then walks every MeshRenderer of the World_
 * scene and replaces matching shared materials. Cli parses the flag once, and V serves values from
 * it with defaults. ToSzyba decides which materials count as glass, and podmiana keeps one copy
 * per original across loads so later visits reuse it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace GarvoRia
{
    /// <summary>
    /// SZYBY: po wczytaniu sceny trasy materiały szyb (URP/Lit z atlasem
    /// "okna_szyby_atlas") są podmieniane na kopie z shaderem wzorca
    /// Resources/Szyby/SzybaWzor. Parametry z CLI:
    ///   -garvoria-szyby glebia=1.5,odbicie=1.4,fala=0.01,dbg=0,chip=0
    /// albo "-garvoria-szyby off".
    /// </summary>
    public static class Szyby
    {
        // garvoria-szyby: bez tej flagi działają wartości domyślne.
        public const string Flaga = "-garvoria-szyby";
        /// <summary>
        /// cli stays null when the flag is absent or set to off; off blocks all swapping.
        /// </summary>
        static Dictionary<string, float> cli;
        static bool parsed;
        static bool off;
        static void Cli()
        {
            if (parsed) return;
            parsed = true;
            // When RealizmObrazu is off, swapping is disabled whatever the flag says.
            if (!RealizmObrazu.Wlaczony) { off = true; return; }
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, Flaga);
            // A flag with no following argument leaves the defaults in place.
            if (i < 0 || i + 1 >= args.Length) return;
            if (args[i + 1] == "off") { off = true;
                Debug.Log("[szyby] -garvoria-szyby off (materiały z paczki mapy)"); return; }
            cli = new Dictionary<string, float>();
            // Each comma item must be key=value with an invariant-culture float, e.g. glebia=1.5.
            // Malformed items are dropped, and a repeated key keeps its last value.
            foreach (var kv in args[i + 1].Split(','))
            {
                var p = kv.Split('=');
                if (p.Length == 2 && float.TryParse(p[1],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float v))
                    cli[p[0].Trim()] = v;
            }
            Debug.Log("[szyby] -garvoria-szyby " + args[i + 1] + " (kluczy: " + cli.Count + ")");
        }

        static float V(string klucz, float d)
        {
            Cli();
            return cli != null && cli.TryGetValue(klucz, out float v) ? v : d;
        }

        // podmiana[oryginał] = kopia z shaderem szyby
        static readonly Dictionary<Material, Material> podmiana = new Dictionary<Material, Material>();

        // wzorzec wczytywany raz
        static bool zasobyProba;
        /// <summary>
        /// Stays null after a failed load, and zasobyProba keeps Zasoby from retrying.
        /// </summary>
        static Shader shSzyba;
        const string LitNazwa = "Universal Render Pipeline/Lit";
        // idempotencja: materiał z tym sufiksem to już kopia
        const string Dopisek = " (szyba)";

        static bool Zasoby()
        {
            if (zasobyProba) return shSzyba != null;
            zasobyProba = true;
            var m = Resources.Load<Material>("Szyby/SzybaWzor");
            // Only the template's shader is used; none of its other material settings are copied.
            shSzyba = m != null && m.shader != null && m.shader.isSupported ? m.shader : null;
            if (shSzyba == null) Debug.LogWarning(
                "[szyby] brak wzorca Resources/Szyby/SzybaWzor albo shadera: " +
                    "szyby z paczki zostają");
            return shSzyba != null;
        }

        // Szyba = URP/Lit z _BaseMap zaczynającą się od "okna_szyby_atlas",
        // nieprzezroczysta (_Surface==0) i z niepustą _MetallicGlossMap.
        static bool ToSzyba(Material m)
        {
            if (m == null || m.shader == null || m.shader.name != LitNazwa) return false;
            // A material that already carries the suffix is a copy and is never copied again.
            if (m.name.EndsWith(Dopisek)) return false;
            var bm = m.HasProperty("_BaseMap") ? m.GetTexture("_BaseMap") : null;
            if (bm == null || !bm.name.StartsWith("okna_szyby_atlas")) return false;
            // _Surface above 0.5 marks a transparent URP/Lit surface, which is not treated as
            // glass here.
            if (m.HasProperty("_Surface") && m.GetFloat("_Surface") > 0.5f) return false;
            return m.HasProperty("_MetallicGlossMap") && m.GetTexture("_MetallicGlossMap") != null;
        }

        public static void PoWczytaniu(string routeId)
        {
            // Destroyed Unity objects compare equal to null, so materials from unloaded scenes
            // appear as null keys. Their copies are destroyed, and the dictionary is cleared and
            // refilled with the live entries only.
            bool rozszczelnij = false;
            foreach (var kv in podmiana)
                if (kv.Key == null) { rozszczelnij = true; break; }
            if (rozszczelnij)
            {
                // oryginały z wyładowanych scen są null — ich kopie niszczymy
                var wolne = new List<KeyValuePair<Material, Material>>();
                foreach (var kv in podmiana)
                    if (kv.Key != null) wolne.Add(kv);
                    else if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value);
                podmiana.Clear();
                foreach (var kv in wolne) podmiana[kv.Key] = kv.Value;
            }
            Cli();
            // A CurrentChip below the chip value (default 0) leaves the scene untouched, as do the
            // other gates.
            if (off || BramevelPlatforma.Mobilna ||
                MainMenuController.CurrentChip < (int)V("chip", 0) ||
                string.IsNullOrEmpty(routeId) || !Zasoby()) return;
            var scena = SceneManager.GetSceneByName("World_" + routeId);
            if (!scena.IsValid() || !scena.isLoaded) return;
            float t0 = Time.realtimeSinceStartup;
            var mrs = new List<MeshRenderer>();
            var ze = new List<MeshRenderer>();
            foreach (var root in scena.GetRootGameObjects())
            {
                // The List overload refills ze for each root, including inactive objects, so its
                // contents are appended to mrs before the next root.
                root.GetComponentsInChildren(true, ze);
                mrs.AddRange(ze);
            }
            // Packed into _LrSzyba as x glebia, y odbicie, z fala and w dbg.
            var shSzyba_v = new Vector4(V("glebia", 1.5f), V("odbicie", 1.4f),
                V("fala", 0.01f), V("dbg", 0f));
            int licz = 0, mrsZm = 0;
            // Caches the ToSzyba result per material for this pass, since many renderers share
            // materials.
            var ocen = new Dictionary<Material, bool>();
            foreach (var mr in mrs)
            {
                mr.GetSharedMaterials(bufor);
                bool zm = false;
                for (int i = 0; i < bufor.Count; i++)
                {
                    var m = bufor[i];
                    if (m == null) continue;
                    // A material seen on an earlier load reuses its stored copy, and that copy
                    // keeps the _LrSzyba it was created with.
                    if (!podmiana.TryGetValue(m, out Material kopia))
                    {
                        if (!ocen.TryGetValue(m, out bool szyba))
                        {
                            szyba = ToSzyba(m);
                            ocen[m] = szyba;
                        }
                        if (!szyba) continue;
                        // The queue is saved first and reapplied after the shader is set, because
                        // assigning a shader can reset it.
                        int kolejka = m.renderQueue;
                        kopia = new Material(m) { name = m.name + Dopisek,
                            shader = shSzyba };
                        kopia.renderQueue = kolejka;
                        kopia.SetVector("_LrSzyba", shSzyba_v);
                        kopia.enableInstancing = false;
                        podmiana[m] = kopia;
                        licz++;
                    }
                    if (kopia == null) continue;
                    bufor[i] = kopia; zm = true;
                }
                // Materials are written back only for renderers where something was replaced.
                if (zm) { mr.SetSharedMaterials(bufor); mrsZm++; }
            }
            // bufor is a static list shared across calls; clearing it leaves no material
            // references held between loads.
            bufor.Clear();
            // Logging happens only when a copy was made or a renderer changed.
            if (licz == 0 && mrsZm == 0) return;
            Debug.Log($"[szyby] {routeId}: szyby {licz} mat., rendererów {mrsZm} z " +
                $"{mrs.Count}, głębia ×{shSzyba_v.x:F2}, odbicie ×{shSzyba_v.y:F2}, " +
                $"{(Time.realtimeSinceStartup - t0) * 1000f:F0} ms" +
                (cli != null ? " [CLI " + cli.Count + "]" : ""));
        }

        static readonly List<Material> bufor = new List<Material>();
    }
}
