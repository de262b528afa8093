/*
 * Replaces road materials in a loaded World_ scene with tuned copies that use shaders and textures
 * loaded from Resources. PoWczytaniu first drops dictionary entries whose originals were
 * destroyed. It then checks the gate (Wlaczona, route id, Zasoby) and gathers every MeshRenderer
 * in the scene. Each distinct shared material is classified once with Rodzaj, and one copy is made
 * per eligible original. The copies are then written back into the renderers' shared material
 * arrays. Tuning comes through V, which parses the command line once through Cli; all state is
 * static and kept across scene loads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace GarvoRia
{
    /// <summary>
    /// Podmiana materiałów jezdni we wczytanej scenie `World_*`: materiały asfaltu, malowanych pasów
    /// i nawierzchni miejskiej z shaderem `Universal Render Pipeline/Lit` dostają kopie z shaderem
    /// pakietu jezdni i parametrami strojonymi z linii komend. Oryginał → kopia trafia do słownika,
    /// a wpisy materiałów wyrzuconych razem ze sceną są sprzątane przy kolejnym wczytaniu.
    /// </summary>
    public static class Jezdnia
    {
        /// <summary>
        /// Matched exactly among the command line arguments; the argument right after it is the
        /// value, either "off" or a key=value list.
        /// </summary>
        public const string Flaga = "-garvoria-jezdnia";

        private const string LitNazwa = "Universal Render Pipeline/Lit";
        /// <summary>
        /// Appended to every copy's name; Rodzaj rejects names ending with it, so a copy met on a
        /// later scan is never copied again.
        /// </summary>
        private const string Dopisek = " (jezdnia)";

        private const float KafelX = 3.2f;
        private const float KafelZ = 1.97f;

        /// <summary>
        /// Used as the default for the glZm key and as the third component of _LrAsfST when
        /// Parametry is given an underlay.
        /// </summary>
        private const float AsfJasnosc = 0.1f;

        // `-garvoria-jezdnia k=v,k=v,k=v` — nadpisanie wartości strojenia parametrów shadera
        // per klucz (brak klucza = wartość domyślna z kodu).
        private static Dictionary<string, float> cli;
        /// <summary>
        /// parsed makes Cli run once per process; once off is set, Wlaczona stays false for the
        /// rest of the process.
        /// </summary>
        private static bool parsed, off;
        /// <summary>
        /// zasobyProba records that loading was tried, so a failed load is not retried and zasobyOk
        /// keeps the cached result.
        /// </summary>
        private static bool zasobyProba, zasobyOk;
        private static Shader shAsfalt, shFarba;
        private static Texture2D texSzum, texPek;

        private static void Cli()
        {
            if (parsed) return;

            parsed = true;

            // The realism gate is read only on the first call; later changes to
            // RealizmObrazu.Wlaczony have no effect because parsed is already true.
            if (!RealizmObrazu.Wlaczony)
            {
                off = true; // brama zbiorcza pakietu realizmu
                return;
            }

            string[] a = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(a, Flaga);

            // If the flag is missing or is the last argument, cli stays null, so V returns the
            // default for every key and off stays false.
            if (i < 0 || i + 1 >= a.Length) return;

            if (a[i + 1] == "off")
            {
                off = true;
                Debug.Log("[jezdnia] " + Flaga + " off (materiały z paczki mapy)");
                return;
            }

            // Each comma-separated token must be exactly key=value with an invariant-culture
            // number. For example "sila=1.2,tonA=0.2" gives two keys, while "sila=1,2" splits into
            // "sila=1" and "2", and the second token is skipped. A repeated key keeps its last
            // value.
            cli = new Dictionary<string, float>();
            foreach (string tok in a[i + 1].Split(','))
            {
                string[] kv = tok.Split('=');
                float v;
                if (kv.Length == 2 && float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                    cli[kv[0].Trim()] = v;
            }

            Debug.Log("[jezdnia] " + Flaga + " " + a[i + 1] + " (kluczy: " + cli.Count + ")");
        }

        // Wartość klucza z linii komend albo statyczny domyślnik (strojenie bez rekompilacji).
        private static float V(string klucz, float d)
        {
            Cli();
            float v;
            // cli is null when no flag value was parsed, and then every key falls back to d.
            return cli != null && cli.TryGetValue(klucz, out v) ? v : d;
        }

        // Ten sam odczyt dla innych klas.
        internal static float Wartosc(string klucz, float d) => V(klucz, d);

        // Wyłączona flagą "off", na platformach mobilnych i poniżej progu chipa (klucz `chip`).
        public static bool Wlaczona
        {
            get
            {
                Cli();
                // With no chip key the threshold is 0. The float is truncated by the cast, so
                // chip=1.9 acts as a threshold of 1.
                if (off || BramevelPlatforma.Mobilna) return false;

                return MainMenuController.CurrentChip >= (int)V("chip", 0f);
            }
        }

        // Jednorazowe wczytanie shaderów i tekstur pakietu z Resources.
        private static bool Zasoby()
        {
            if (zasobyProba) return zasobyOk;

            zasobyProba = true;

            // Shaders are taken from template materials. Only the asphalt shader and both textures
            // are required; a missing paint shader only disables kind 2 through pasy in
            // PoWczytaniu.
            Material wzor = Resources.Load<Material>("Jezdnia/JezdniaWzor");
            Material wzorFarby = Resources.Load<Material>("Jezdnia/FarbaWzor");
            shAsfalt = wzor != null ? wzor.shader : null;
            shFarba = wzorFarby != null ? wzorFarby.shader : null;
            texSzum = Resources.Load<Texture2D>("Jezdnia/JezdniaSzum");
            texPek = Resources.Load<Texture2D>("Jezdnia/JezdniaPek");

            zasobyOk = shAsfalt != null && shAsfalt.isSupported && texSzum != null && texPek != null;

            if (!zasobyOk)
                Debug.LogWarning("[jezdnia] brak zasobów pakietu (shader " + (shAsfalt != null ? shAsfalt.name : "-") +
                                 ", szum " + (texSzum != null) + ", pęknięcia " + (texPek != null) +
                                 "): materiały z paczki zostają");
            else if (shFarba == null || !shFarba.isSupported)
                Debug.LogWarning("[jezdnia] brak shadera farby: farba zostaje po staremu");

            return zasobyOk;
        }

        // Nazwy materiałów nawierzchni miejskiej (rodzaj 3).
        private static readonly string[] NazwyNawierzchni =
            { "Siec", "Chodnik", "Kraweznik", "WiaduktBeton", "TramBeton", "RynekPlyta" };

        // 0 = bez zmian, 1 = asfalt, 2 = farba pasów, 3 = inna nawierzchnia.
        private static int Rodzaj(Material m)
        {
            // Only URP Lit materials are candidates; a null material or any other shader gives 0.
            if (m == null || m.shader == null || m.shader.name != LitNazwa) return 0;

            string n = m.name;
            if (n.Contains("Tunel") || n.EndsWith(Dopisek)) return 0; // nasza kopia albo tunel

            Texture baza = m.HasProperty("_BaseMap") ? m.GetTexture("_BaseMap") : null;
            if (baza != null)
            {
                // The base map prefix is tested before the city-surface check, so an asphalt-named
                // texture always wins, even on a surface-named material.
                if (baza.name.StartsWith("BR_Asphalt") || baza.name.StartsWith("CH_Asfalt")) return 1;

                if (InnaNawierzchnia(m, n)) return 3;

                return 0; // cudze materiały zostają
            }

            // Malowane pasy nie mają `_BaseMap`; pomijamy materiały obiektów Landmark i Stadion.
            if (!n.Contains("Farba") || !n.EndsWith("Mat") || n.Contains("Landmark") || n.Contains("Stadion")) return 0;

            return 2;
        }

        // Nawierzchnia miejska: nazwa `*Mat` z listy `NazwyNawierzchni`, jedynym słowem kluczowym
        // `_NORMALMAP`, obecną normalką, `_Cull 2` i `_Surface 0` (nieprzezroczysta).
        private static bool InnaNawierzchnia(Material m, string n)
        {
            // Setting kostka below 0.5, for example kostka=0, turns kind 3 off for every material.
            if (V("kostka", 1f) < 0.5f || !n.EndsWith("Mat")) return false;

            bool nazwa = false;
            foreach (string s in NazwyNawierzchni)
                if (n.Contains(s))
                {
                    nazwa = true;
                    break;
                }
            if (!nazwa) return false;

            string[] kw = m.shaderKeywords;
            // A material with any keyword besides _NORMALMAP, or with none, is rejected.
            if (kw == null || kw.Length != 1 || kw[0] != "_NORMALMAP") return false;
            if (!m.HasProperty("_BumpMap") || m.GetTexture("_BumpMap") == null) return false;
            // _Cull and _Surface are checked only when the property exists; a material without
            // them passes these two tests.
            if (m.HasProperty("_Cull") && Mathf.Abs(m.GetFloat("_Cull") - 2f) > 0.01f) return false;
            if (m.HasProperty("_Surface") && m.GetFloat("_Surface") > 0.5f) return false;

            return true;
        }

        // Parametry "gołego" wariantu dla nawierzchni miejskiej: bez podbarwienia, pęknięć i farby,
        // strojone tylko klucze `norm` i `tbn`.
        private static void ParametryGole(Material m)
        {
            // All values are fixed apart from norm and tbn; tone, crack and paint vectors are
            // zeroed, so only the noise, normal and smoothness settings shape the result.
            m.SetTexture("_LrSzum", texSzum);
            m.SetTexture("_LrPek", texPek);
            m.SetVector("_LrSkala", new Vector4(1f / 11f, 1f / 47f, 1f / 197f, 1f / 24f));
            m.SetVector("_LrTon", Vector4.zero);
            m.SetVector("_LrGlad", new Vector4(0f, 0f, 0.62f, 0f));
            m.SetVector("_LrPekSila", new Vector4(0f, 0f, 0f, 2f));
            m.SetVector("_LrRozne", new Vector4(V("norm", 1f), V("tbn", 0f), 0f, 2f));
            m.SetVector("_LrFarba", Vector4.zero);
            m.SetVector("_LrFarba2", Vector4.zero);
            m.SetVector("_LrAsfST", new Vector4(0.3125f, 0.5076142f, 0.5f, 0f));
        }

        private static void Parametry(Material m, bool jestPodklad)
        {
            // s (key sila) scales most strengths. For example sila=2 doubles rysy from 0.8 to 1.6,
            // but smola uses Min(s, 1.1), giving 0.9 × 1.1 = 0.99.
            float s = V("sila", 1f);
            m.SetTexture("_LrSzum", texSzum);
            m.SetTexture("_LrPek", texPek);
            // Scale keys are periods stored as reciprocals, e.g. skalaA=11 gives 1/11 ≈ 0.0909; a
            // value of 0 divides to float infinity rather than throwing.
            m.SetVector("_LrSkala", new Vector4(1f / V("skalaA", 11f), 1f / V("skalaB", 47f), 1f / V("skalaC", 197f), 1f / V("skalaPek", 24f)));
            m.SetVector("_LrTon", new Vector4(V("tonA", 0.15f) * s, V("tonB", 0.3f) * s, V("tonC", 0.36f) * s, V("barwa", 0.75f) * s));
            m.SetVector("_LrGlad", new Vector4(V("gl", 0f), V("glZm", AsfJasnosc) * s, V("glSmola", 0.62f), V("glMin", 0.08f)));
            m.SetVector("_LrPekSila", new Vector4(V("smola", 0.9f) * Mathf.Min(s, 1.1f), V("rysy", 0.8f) * s, V("plamy", 0.75f) * s, V("smolaProg", 0.62f)));
            m.SetVector("_LrRozne", new Vector4(V("norm", 1f), V("tbn", 0f), V("dbg", 0f), V("rysyProg", 0.55f)));
            m.SetVector("_LrFarba", new Vector4(V("farbaZuz", 0.26f) * s, V("farbaStrefy", 0.6f) * s, V("farbaLok", 0.28f) * s, V("farbaOdp", 0.35f)));
            // farbaFakt i farbaNorm tylko na podkładzie.
            m.SetVector("_LrFarba2", new Vector4(V("farbaBrud", 0.3f) * s, jestPodklad ? V("farbaFakt", 0.35f) : 0f, V("farbaGl", 0.3f), jestPodklad ? V("farbaNorm", 0.6f) : 0f));
            // Without an underlay the third component is 0.5 instead of AsfJasnosc, matching the
            // zeroed farbaFakt and farbaNorm above.
            m.SetVector("_LrAsfST", new Vector4(0.3125f, 0.5076142f, jestPodklad ? AsfJasnosc : 0.5f, 0f));
        }

        // Po wczytaniu sceny World_<routeId>.
        public static void PoWczytaniu(string routeId)
        {
            // Materiały wyrzucone razem ze sceną: martwa referencja = Key == null;
            // takie wpisy usuwamy, a ich kopie niszczymy.
            bool martweReferencje = false;
            // Unity's overloaded equality makes a destroyed Material compare equal to null, which
            // is how an original unloaded with its scene is detected.
            foreach (KeyValuePair<Material, Material> wpis in podmiana)
                if (wpis.Key == null)
                {
                    martweReferencje = true;
                    break;
                }
            if (martweReferencje)
            {
                // Living entries are copied aside, the dictionary is cleared and refilled, and
                // copies of dead originals are destroyed. The full rebuild runs only when at least
                // one dead key was found.
                List<KeyValuePair<Material, Material>>
                    zyjace = new List<KeyValuePair<Material, Material>>();
                foreach (KeyValuePair<Material, Material> wpis in podmiana)
                    if (wpis.Key != null)
                        zyjace.Add(wpis);
                    else if (wpis.Value != null)
                        UnityEngine.Object.Destroy(wpis.Value);
                podmiana.Clear();
                foreach (KeyValuePair<Material, Material> wpis in zyjace) podmiana[wpis.Key] = wpis.Value;
            }

            // Cleanup above runs even when the feature is off or resources are missing;
            // replacement happens only past this gate.
            if (!Wlaczona || string.IsNullOrEmpty(routeId) || !Zasoby()) return;

            Scene scena = SceneManager.GetSceneByName("World_" + routeId);
            if (!scena.IsValid() || !scena.isLoaded) return;

            float t0 = Time.realtimeSinceStartup;
            // Paint materials are replaced only if the farba key is above 0.5 and the paint shader
            // loaded and is supported.
            bool pasy = V("farba", 1f) > 0.5f && shFarba != null && shFarba.isSupported;

            List<MeshRenderer> rendy = new List<MeshRenderer>();
            List<MeshRenderer> filtr = new List<MeshRenderer>();
            foreach (GameObject korzen in scena.GetRootGameObjects())
            {
                // Includes inactive objects; the call refills filtr for each root, so its contents
                // are appended to rendy before the next root.
                korzen.GetComponentsInChildren(true, filtr);
                rendy.AddRange(filtr);
            }

            // Podkład farby: `_BaseMap` i `_BumpMap` pierwszego pasującego materiału asfaltu sceny.
            Texture podklad = null, podkladN = null;

            // opis caches each material's kind, so Rodzaj runs once per distinct material, and it
            // also becomes the list of materials to copy.
            Dictionary<Material, int> opis = new Dictionary<Material, int>();
            int slabe = 0, siatek = 0;
            HashSet<Material> wstegi = new HashSet<Material>(); // rodzaj 3 na siatkach ze stycznymi
            foreach (MeshRenderer r in rendy)
            {
                // bufor is a shared scratch list, reused here to avoid a new array per renderer.
                r.GetSharedMaterials(bufor);

                bool jest = false, nawierzchnia = false;
                foreach (Material m in bufor)
                {
                    if (m == null) continue;

                    int k;
                    if (!opis.TryGetValue(m, out k))
                    {
                        k = Rodzaj(m);
                        opis[m] = k;
                        if (k == 1)
                        {
                            Texture b = m.GetTexture("_BaseMap");
                            // The underlay is the first kind-1 material met, in renderer order,
                            // whose base map matches. b is non-null because Rodzaj returns 1 only
                            // when _BaseMap exists and is set.
                            if (podklad == null && (b.name.Contains("CleanPL") || b.name.StartsWith("CH_Asfalt")))
                            {
                                podklad = b;
                                podkladN = m.HasProperty("_BumpMap") ? m.GetTexture("_BumpMap") : null;
                            }
                        }
                    }

                    jest |= k == 1;
                    nawierzchnia |= k == 3;
                }

                if (jest || nawierzchnia)
                {
                    MeshFilter fR = r.GetComponent<MeshFilter>();
                    if (fR != null && fR.sharedMesh != null)
                    {
                        // Tangents are checked once per renderer mesh; siatek and slabe only feed
                        // the log line.
                        bool sa = fR.sharedMesh.HasVertexAttribute(VertexAttribute.Tangent);
                        if (jest)
                        {
                            ++siatek;
                            if (!sa) ++slabe;
                        }

                        // A kind-3 material on any mesh with tangents is excluded everywhere, even
                        // on other renderers whose meshes lack tangents.
                        if (nawierzchnia && sa)
                            foreach (Material m in bufor)
                                if (m != null && opis[m] == 3) wstegi.Add(m);
                    }
                }
            }

            int nAsfalt = 0, nFarba = 0, nBeton = 0;
            foreach (KeyValuePair<Material, int> kv in opis)
            {
                Material orig = kv.Key;
                // Originals still mapped from an earlier load are not copied again; the assignment
                // loop below reuses their existing copy.
                if (kv.Value == 0 || podmiana.ContainsKey(orig)) continue;
                if (kv.Value == 2 && !pasy) continue;
                // nawierzchnia użyta na siatce ze stycznymi zostaje bez zmian
                if (kv.Value == 3 && wstegi.Contains(orig)) continue;

                // The copy starts with all of the original's properties; the suffix keeps Rodzaj
                // from treating it as an original later.
                Material m2 = new Material(orig) { name = orig.name + Dopisek };
                if (kv.Value == 1)
                {
                    // The queue is read before the shader swap and set again after it, so the copy
                    // draws in the same queue as the original.
                    int rq = orig.renderQueue;
                    m2.shader = shAsfalt;
                    m2.renderQueue = rq; // jak oryginał
                    Parametry(m2, true);
                    ++nAsfalt;
                }
                else if (kv.Value == 3)
                {
                    // goły wariant, bez przebiegu nakładki
                    int rq = orig.renderQueue;
                    m2.shader = shAsfalt;
                    m2.renderQueue = rq;
                    ParametryGole(m2);
                    // Kind 3 gets the asphalt shader with its overlay pass turned off.
                    m2.SetShaderPassEnabled("LrJezdniaNakladka", false);
                    ++nBeton;
                }
                else
                {
                    // farba na podkładzie asfaltu sceny (bez podkładu: szara tekstura i płaska normalka)
                    m2.shader = shFarba;
                    // Paint goes just after the geometry queue: 2001 for names containing
                    // Czerwona, 2002 for all others, so red paint draws first.
                    m2.renderQueue = 2000 + (orig.name.Contains("Czerwona") ? 1 : 2);
                    m2.SetTexture("_LrAsfD", podklad != null ? podklad : Texture2D.linearGrayTexture);
                    m2.SetTexture("_LrAsfN", podkladN != null ? podkladN : Texture2D.normalTexture);
                    // Without an underlay, gray and flat normal textures stand in, and Parametry
                    // gets false, which zeroes farbaFakt and farbaNorm.
                    Parametry(m2, podklad != null);
                    ++nFarba;
                }

                m2.enableInstancing = false;
                podmiana[orig] = m2;
            }

            // Second pass over the same renderers: every slot whose material has a live copy is
            // swapped, including copies made on earlier loads.
            int zmien = 0;
            foreach (MeshRenderer r in rendy)
            {
                r.GetSharedMaterials(bufor);
                bool byla = false;
                for (int i = 0; i < bufor.Count; ++i)
                {
                    Material m;
                    // The null check skips copies that no longer exist, leaving that slot's
                    // original in place.
                    if (bufor[i] != null && podmiana.TryGetValue(bufor[i], out m) && m != null)
                    {
                        bufor[i] = m;
                        byla = true;
                    }
                }

                if (byla)
                {
                    // Only renderers with at least one swapped slot are written back and counted.
                    r.SetSharedMaterials(bufor);
                    ++zmien;
                }
            }

            // Clearing keeps the static buffer from holding material references between calls.
            bufor.Clear();

            // When nothing was copied or swapped, no log line is written.
            if (nAsfalt == 0 && nFarba == 0 && nBeton == 0 && zmien == 0) return;

            Debug.Log("[jezdnia] " + routeId + ": asfalt " + nAsfalt + " mat., farba " + nFarba + " mat. (" +
                      (pasy ? (podklad != null ? "podkład " + podklad.name : "bez podkładu") : "wyłączona") +
                      "), " +
                      "kostka i beton " + nBeton + " mat. (pominięte ze stycznymi: " + wstegi.Count + "), " +
                      "rendererów " + zmien + " z " + rendy.Count + ", siatek asfaltu bez stycznych " + slabe +
                      " z " + siatek + ", " +
                      ((Time.realtimeSinceStartup - t0) * 1000f).ToString("F0") + " ms" +
                      (cli != null ? " [CLI " + cli.Count + "]" : ""));
        }

        // Oryginał → własna kopia.
        private static readonly Dictionary<Material, Material> podmiana = new Dictionary<Material, Material>();
        /// <summary>
        /// Scratch list shared by every GetSharedMaterials call in PoWczytaniu and emptied at its
        /// end.
        /// </summary>
        private static readonly List<Material> bufor = new List<Material>();
    }
}
