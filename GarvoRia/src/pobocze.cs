/*
 * Builds a road map texture for a square window that follows the camera, so road-side materials
 * can be tied to the asphalt. PoWczytaniu scans the loaded route scene once: it collects terrain
 * tiles and, from roots with road-like names, one entry per renderer submesh with the shader pass
 * to draw it with. LateUpdate redraws the entries that overlap the window into mapa, runs shader
 * passes 2 and 3 along x into pom and then along z back into mapa, and publishes the texture and
 * parameters as global shader properties. Tuning values come from the command line flag first,
 * then the per-route table, then defaults. A single persistent instance is reused across routes:
 * Zwolnij clears its lists, and only OnDestroy frees GPU resources.
 */
using GarvoRia.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace GarvoRia
{
    /// Pobocze: materiały chodnika, utwardzenia, parkingu i wysp powiązano z wysokością asfaltu. Shader dostaje mapę jezdni
    /// dla okna (domyślnie 256 metrów) przesuwanego za kamerą.
    [DefaultExecutionOrder(900)]
    public class Pobocze : MonoBehaviour
    {
        static readonly int MapaId = Shader.PropertyToID("_LRPoboczeMapa");
        static readonly int RectId = Shader.PropertyToID("_LRPoboczeRect");
        static readonly int ParId = Shader.PropertyToID("_LRPoboczePar");
        static readonly int KolId = Shader.PropertyToID("_LRPoboczeKol");
        static readonly int OknoId = Shader.PropertyToID("_LRMaskaOkno");
        static readonly int ZrodloId = Shader.PropertyToID("_LRMaskaZrodlo");
        static readonly int KrokId = Shader.PropertyToID("_LRMaskaKrok");

        // strojenie osobne dla tras; wartości z wiersza poleceń mają pierwszeństwo
        static readonly Dictionary<string,Dictionary<string,float>> PerRoute = new Dictionary<string, Dictionary<string, float>>
        {
            ["karkonoska"] = new Dictionary<string, float> { ["rozm"]=1.00f, ["waski"]=0.40f, ["szer"]=0.33f },
        };

        public const string Flaga = "-garvoria-pobocze";
        /// <summary>
        /// cli stays null when the flag has no usable value. parsed makes parsing happen once per
        /// run. off disables the feature for the whole run.
        /// </summary>
        static Dictionary<string, float> cli; static bool parsed, off;
        static void Cli()
        {
            if (parsed) return; parsed = true;
            // When RealizmObrazu is off, the feature is turned off without reading the command
            // line.
            if (!RealizmObrazu.Wlaczony) { off = true; return; }
            var a = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(a, Flaga); if (i < 0 || i + 1 >= a.Length) return;
            if (a[i + 1] == "off") { off = true; Debug.Log("[pobocze] -garvoria-pobocze off"); return; }
            cli = new Dictionary<string, float>();
            // The value is a comma-separated list of key=value pairs parsed with invariant
            // culture, and malformed pairs are dropped silently. For example, "rozm=0.6,sila=0.5"
            // gives two keys.
            foreach (string pol in a[i + 1].Split(',')) { var kv = pol.Split('='); if (kv.Length == 2 && float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) cli[kv[0].Trim()] = f; }
            Debug.Log("[pobocze] -garvoria-pobocze " + a[i + 1] + " (kluczy: " + cli.Count + ")");
        }
        /// <summary>
        /// Lookup order is the command line value, then the per-route entry for trasaV, then the
        /// default. For example, on karkonoska V("waski", 0.24f) returns 0.40 unless the command
        /// line sets waski.
        /// </summary>
        static float V(string klucz, float d) { return cli != null && cli.TryGetValue(klucz, out float f) ? f : (trasaV != null && PerRoute.TryGetValue(trasaV, out var tp) && tp.TryGetValue(klucz, out float g) ? g : d); }
        /// <summary>
        /// przebieg is the shader pass index, equal to Klasa minus one.
        /// </summary>
        struct Wpis { public Renderer r; public int sub; public int przebieg; } // przebieg: 0 jezdnia, 1 nakładka lub przeszkoda
        readonly List<Wpis> wpisy = new List<Wpis>();
        readonly List<Terrain> tereny = new List<Terrain>();
        static Shader sh;
        static bool zasobyProba;
        static Pobocze inst;  // jedno na całą aplikację

        static bool Zasoby()
        {
            // Loading is attempted once; a failure is cached as a null shader, so later calls
            // return false without retrying.
            if (zasobyProba) return sh != null;
            zasobyProba = true;
            sh = Resources.Load<Shader>("Pobocze/GarvoRiaMaskaJezdni");
            if (sh == null || !sh.isSupported) { Debug.LogWarning("[pobocze] brak shadera Resources/Pobocze/GarvoRiaMaskaJezdni"); sh = null; return false; }
            return true;
        }
        /// Rodzaj nawierzchni z samego materiału: 0 nie wpływa na pobocze, 1 jezdnia, 2 nakładka lub przeszkoda.
        static int Klasa(Material m, string korzen, bool przeszkodaZKorzenia, bool poboczeZKorzenia)
        {
            if (m == null || m.shader == null) return 0;
            // Under Pobocza roots, every material with a shader counts as road, whatever the
            // shader is.
            if (poboczeZKorzenia) return 1;
            string sh = m.shader.name; bool jezdnia = false, nakladka = false;
            if (sh == "GarvoRia/Jezdnia")
            {
                // For the GarvoRia/Jezdnia shader, an enabled LrJezdniaNakladka pass means road; a
                // disabled one means overlay.
                jezdnia = m.GetShaderPassEnabled("LrJezdniaNakladka"); nakladka = !jezdnia;
            }
            else if (sh == "Universal Render Pipeline/Lit")
            {
                var tex = m.HasProperty("_BaseMap") ? m.GetTexture("_BaseMap") : null;
                // A URP Lit material counts as road only if its base texture name has one of these
                // prefixes and the material name has no "Tunel".
                if (tex != null && (tex.name.StartsWith("BR_Asphalt") || tex.name.StartsWith("CH_Asfalt")) && !m.name.Contains("Tunel")) jezdnia = true;
            }
            // Under curb-like roots, road, overlay and any URP Lit material become class 2; other
            // shaders are ignored.
            if (przeszkodaZKorzenia) return (jezdnia || nakladka || sh == "Universal Render Pipeline/Lit") ? 2 : 0;
            if (jezdnia) return 1;
            if (nakladka) return 2;
            return 0;
        }

        // wywołanie po wczytaniu trasy, gdy scena World_<trasa> jest załadowana: Pobocze.PoWczytaniu(routeId)
        string trasa;
        /// <summary>
        /// This is static because V is static and reads the per-route table from it.
        /// </summary>
        static string trasaV; // id trasy dla PerRoute (ustawiane w PoWczytaniu)

        public static void PoWczytaniu(string routeId)
        {
            // trasaV is set before the checks so V("chip") already sees per-route values. The
            // previous route is released even when the new one is not built.
            Cli(); trasaV = routeId;
            if (inst != null) inst.Zwolnij();
            if (off || BramevelPlatforma.Mobilna || string.IsNullOrEmpty(routeId) || MainMenuController.CurrentChip < (int)V("chip", 1f) || !Zasoby()) return;
            var scena = SceneManager.GetSceneByName("World_" + routeId);
            if (!scena.IsValid() || !scena.isLoaded) return;
            float t0 = Time.realtimeSinceStartup;
            // The instance is created lazily and survives scene loads, so its render textures and
            // material can be reused.
            if (inst == null) { var go = new GameObject("~Pobocze"); UnityEngine.Object.DontDestroyOnLoad(go); inst = go.AddComponent<Pobocze>(); }
            var p = inst;
            int siatki = 0, przeszkody = 0, teren = 0;
            foreach (var root in scena.GetRootGameObjects())
            {
                string nazwa = root.name;
                // Terrains are gathered from every root, including roots skipped below, but only
                // tiles using GarvoRia/TerenOrto with a "TerenOrto (" material name count toward
                // teren.
                foreach (var t in root.GetComponentsInChildren<Terrain>(true))
                {
                    p.tereny.Add(t);
                    if (t.materialTemplate != null && t.materialTemplate.shader != null && t.materialTemplate.shader.name == "GarvoRia/TerenOrto" && t.materialTemplate.name.StartsWith("TerenOrto ("))
                        teren++;
                }
                if (nazwa.StartsWith("~") || nazwa.StartsWith("Woda") || nazwa.StartsWith("Panorama")) continue; // odbicia (~), woda i panorama nie wpływają na pobocze
                bool kraweznik = nazwa.StartsWith("Kraweznik") || nazwa.StartsWith("Chodnik") || nazwa.StartsWith("Wyspy") || nazwa.StartsWith("Mediana") || nazwa.StartsWith("Tram") || nazwa.StartsWith("Wiadukt") || nazwa.StartsWith("Tunel") || nazwa.StartsWith("Rynek") || nazwa.StartsWith("Stadion") || nazwa.StartsWith("Ronda") || nazwa.StartsWith("Parking") || nazwa.StartsWith("Nawrotki") || nazwa.Contains("PodworkaNaw");
                bool pobocze = nazwa.StartsWith("Pobocza");
                if (kraweznik || pobocze || nazwa.StartsWith("SiecDrog") || nazwa.StartsWith("Droga") || nazwa.StartsWith("DrogiPoboczne"))
                    foreach (var r in root.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        // Renderers that are disabled or inactive at load time are left out for
                        // the whole route.
                        if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                        var mats = r.sharedMaterials;
                        for (int i = 0; i < mats.Length; i++)
                        {
                            int kl = Klasa(mats[i], nazwa, kraweznik, pobocze);
                            if (kl == 0) continue;
                            p.wpisy.Add(new Wpis { r = r, sub = i, przebieg = kl - 1 });
                            if (kl == 1) siatki++; else przeszkody++;
                        }
                    }
            }
            if (siatki == 0 || teren == 0) // bez siatek asfaltu lub terenu z shaderem z binarki nie ma pasa
            {
                Debug.Log($"[pobocze] {routeId}: bez pasa (siatek asfaltu {siatki}, kafli terenu z shaderem z binarki {teren} z {p.tereny.Count})");
                p.Zwolnij();
                return;
            }
            p.Start0(routeId);
            Debug.Log($"[pobocze] {routeId}: siatek asfaltu {siatki}, przeszkód {przeszkody}, teren z shaderem z binarki {teren} z {p.tereny.Count} kafli, " +
                $"okno {p.bok:F0} m × {p.px} px, {(Time.realtimeSinceStartup - t0) * 1000f:F0} ms" + (cli != null ? $" [CLI {cli.Count}]" : "") + (routeId != null && PerRoute.ContainsKey(routeId) ? $" [ustawienia trasy: rozm {V("rozm",0.45f):F2}, waski {V("waski",0.24f):F2}, szer {V("szer",0.05f):F2}]" : ""));
        }

        void Start0(string routeId)
        {
            trasa = routeId;
            // bok is clamped to 96–512 m. px is snapped to the nearest power of two within
            // 256–2048; for example, px=1500 becomes 1024.
            bok = Mathf.Clamp(V("okno", 256f), 96f, 512f);
            px = Mathf.Clamp(Mathf.ClosestPowerOfTwo((int)V("px", 1024f)), 256, 2048);
            if (mat == null) mat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            if (cmd == null) cmd = new CommandBuffer { name = "LR Pobocze mapa" };
            // mapa and pom are always the same size, so both are replaced together and only when
            // the resolution changes.
            if (mapa == null || mapa.width != px)
            {
                if (mapa != null) { mapa.Release(); Destroy(mapa); pom.Release(); Destroy(pom); }
                mapa = Nowa("LRPoboczeMapa"); pom = Nowa("LRPoboczePom");
            }
            // Clearing oknoJest forces the next LateUpdate to draw, and resetting odswiezen
            // re-enables the first-window log.
            oknoJest = false; odswiezen = 0; aktywne = true;
        }
        RenderTexture Nowa(string nazwa)
        {
            var rt = new RenderTexture(px, px, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear) { name = nazwa, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, useMipMap = false, hideFlags = HideFlags.HideAndDontSave };
            rt.Create(); return rt;
        }
        /// <summary>
        /// GPU resources are kept here for reuse on the next route; only OnDestroy releases them.
        /// </summary>
        void Zwolnij()
        {
            aktywne = false; oknoJest = false; wpisy.Clear(); tereny.Clear();
            Shader.SetGlobalVector(RectId, Vector4.zero);
        }

        float bok; int px; int odswiezen;
        RenderTexture mapa, pom; Material mat; CommandBuffer cmd;
        bool aktywne, oknoJest;
        float sx, sz;   // środek okna

        /// <summary>
        /// The first terrain whose XZ rectangle contains the point wins, and edges count as inside.
        /// </summary>
        float Ziemia(Vector3 p)
        {
            // wysokość terenu pod punktem; poza terenami wysokość samego punktu
            foreach (var t in tereny)
            {
                if (t == null || t.terrainData == null) continue;
                var o = t.transform.position; var r = t.terrainData.size;
                if (p.x < o.x || p.z < o.z || p.x > o.x + r.x || p.z > o.z + r.z) continue;
                return t.SampleHeight(p) + o.y;
            }
            return p.y;
        }
        void LateUpdate()
        {
            if (!aktywne) return;
            var cam = KameraSwiata.Glowna();
            if (cam == null) return;
            Vector3 c = cam.transform.position;
            Vector3 f = cam.transform.forward; f.y = 0f;
            f = f.sqrMagnitude > 1e-4f ? f.normalized : Vector3.forward;
            // środek okna 27% boku przed kamerą
            Vector3 cel = c + f * (bok * 0.27f);
            // The threshold is 9% of the side, so with bok 256 the window stays put until the
            // target moves more than 23.04 m along x or z. It is then snapped, for example cel.x =
            // 123 becomes sx = 120.
            if (oknoJest && Mathf.Max(Mathf.Abs(cel.x - sx), Mathf.Abs(cel.z - sz)) < bok * 0.09f) return; // okno przesuwa się skokami w siatce 8 m, bez migotania
            sx = Mathf.Round(cel.x / 8f) * 8f; sz = Mathf.Round(cel.z / 8f) * 8f;

            // The ground height under the camera is passed both to the drawing passes and to the
            // published parameters.
            float x0 = sx - bok * 0.5f, z0 = sz - bok * 0.5f, ziemia = Ziemia(c);
            // RenderTexture może zniknąć przy przejściu między scenami: odtworzenie
            if (!mapa.IsCreated()) mapa.Create();
            if (!pom.IsCreated()) pom.Create();
            // The 4000 m height makes the overlap test depend almost only on X and Z.
            var obw = new Bounds(new Vector3(sx, c.y, sz), new Vector3(bok, 4000f, bok));
            cmd.Clear();
            // Only colour is cleared, since the texture has no depth buffer.
            cmd.SetRenderTarget(mapa); cmd.ClearRenderTarget(false, true, Color.clear);
            cmd.SetGlobalVector(OknoId, new Vector4(x0, z0, 1f / bok, ziemia));
            int rys = 0;
            for (int i = 0; i < wpisy.Count; i++)
            {
                var w = wpisy[i];
                if (w.r == null) continue;
                var b = w.r.bounds;
                if (!b.Intersects(obw)) continue;
                cmd.DrawRenderer(w.r, mat, w.sub, w.przebieg); rys++;
            }
            // This converts rozm from metres to pixels, with a minimum of 0.5. For example, rozm
            // 0.45 with bok 256 and px 1024 (0.25 m per pixel) gives 1.8, while karkonoska's rozm
            // 1.0 gives 4.
            float skalaPx = Mathf.Max(0.5f, V("rozm", 0.45f) / (bok / px));
            cmd.SetGlobalTexture(ZrodloId, mapa);
            cmd.SetGlobalVector(KrokId, new Vector4(1f / px, 0f, skalaPx, 0f));
            // Three vertices are drawn with no mesh, and the step vector selects the x direction
            // here and the z direction in the next pass.
            cmd.SetRenderTarget(pom); cmd.DrawProcedural(Matrix4x4.identity, mat, 2, MeshTopology.Triangles, 3);
            cmd.SetGlobalTexture(ZrodloId, pom);
            cmd.SetGlobalVector(KrokId, new Vector4(0f, 1f / px, skalaPx, 0f));
            cmd.SetRenderTarget(mapa); cmd.DrawProcedural(Matrix4x4.identity, mat, 3, MeshTopology.Triangles, 3);
            // The buffer runs immediately, so mapa is complete before it is bound globally below.
            Graphics.ExecuteCommandBuffer(cmd);
            Shader.SetGlobalTexture(MapaId, mapa);
            // sila is clamped to 0–1 and travels in the w component of the rectangle vector.
            Shader.SetGlobalVector(RectId, new Vector4(x0, z0, 1f / bok, Mathf.Clamp01(V("sila", 0.85f))));
            Shader.SetGlobalVector(ParId, new Vector4(V("waski", 0.24f), V("szer", 0.05f), V("zasieg", 150f), ziemia));
            float jas = V("jasnosc", 1f);
            // jasnosc scales the RGB colour, and w carries the dbg value.
            Shader.SetGlobalVector(KolId, new Vector4(0.235f * jas, 0.2f * jas, 0.155f * jas, V("dbg", 0f)));
            oknoJest = true;
            // The log appears once per route, because Start0 resets odswiezen.
            if (odswiezen++ == 0) Debug.Log($"[pobocze] {trasa}: pierwsze okno mapy jezdni, środek ({sx:F0}, {sz:F0}), siatek w oknie {rys}");
        }
        void OnDestroy()
        {
            // inst is cleared only if it still points to this object.
            if (inst == this) inst = null;
            Shader.SetGlobalVector(RectId, Vector4.zero);
            if (mapa != null) { mapa.Release(); Destroy(mapa); }
            if (pom != null) { pom.Release(); Destroy(pom); }
            if (cmd != null) cmd.Release();
            if (mat != null) Destroy(mat);
        }
    }
}
