/*
 * Builds a distant forest for a loaded route scene out of billboard quads, driven by a forest mask
 * texture found on the map's background panorama and by the distance of each spot from the road
 * path. The terrain's tree prototypes become billboard species, or, in the clump mode, a small set
 * of clump species. Terrain trees near the road are sorted into kept, removed, or merged into
 * per-cell clumps. Candidate positions are sorted by distance from the axis and handed to Posadz,
 * which shares the build state through a by-ref Budowa value. The resulting per-field meshes are
 * placed under a new root object in the route scene, together with a LasHoryzont component that
 * keeps their renderers, bounds, meshes and materials.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace GarvoRia
{
    public partial class LasHoryzont : MonoBehaviour
    {
        /// <summary>
        /// Runs the whole build in one pass and returns early at each failed check, logging why no
        /// forest was made; a successful or test build records the scene in scenaZbudowana so a
        /// second call for the same loaded scene does nothing.
        /// </summary>
        public static void PoWczytaniu(string routeId, RoadPath path, Camera kamera)
        {
            // Collects everything the helpers WLesie, OdlegloscOdOsi, Skraj and Posadz read and
            // update; it is passed to them by ref so they all see one copy.
            var petla = default(Budowa);
            // The route presets are chosen before any early return, so nastawyTrasy reflects this
            // route even when no forest is built: null for an empty id, the DalekiWidok preset for
            // routes in that set, the route's own entry if present, otherwise Standard().
            nastawyTrasy = string.IsNullOrEmpty(routeId) ? null : DalekiWidok.Contains(routeId) ? NastawyDalekiWidok
                : NastawyTras.TryGetValue(routeId, out var n) ? n
                : Standard();
            bool zSwiata = Chce(routeId);
            // Without a path, or when neither Chce nor ChceKepy accepts the route, both
            // DrzewaZasieg limits are reset to zero so that a previous route's values do not carry
            // over.
            if (path == null || (!zSwiata && !ChceKepy(routeId)))
            {
                DrzewaZasieg.Sufit = 0f;
                DrzewaZasieg.KrzewyDo = 0f;
                return;
            }
            // The forest is built into the scene named "World_" plus the route id; if that scene
            // is not loaded yet, the limits are cleared and nothing is built.
            Scene scena = SceneManager.GetSceneByName("World_" + routeId);
            if (!scena.IsValid() || !scena.isLoaded)
            {
                DrzewaZasieg.Sufit = 0f;
                DrzewaZasieg.KrzewyDo = 0f;
                return;
            }
            // Stops a rebuild when this same scene was already processed; scenaZbudowana is
            // assigned at the end of a successful build and in the kopie=2 test.
            if (scenaZbudowana.IsValid() && scena == scenaZbudowana) return;
            // Only the two standard presets log this line; the quality label is WYSOKA when
            // CurrentChip is 2 or more and ŚREDNIA otherwise.
            if (nastawyTrasy != null && (nastawyTrasy == StandardSrednia || nastawyTrasy == StandardWysoka))
                Debug.Log($"[las] {routeId}: standard drzew 1.1.5" +
                          $" (jakość {(MainMenuController.CurrentChip >= 2 ? "WYSOKA" : "ŚREDNIA")}): drzewa przy drodze do końca widzenia, ciemny daleki obraz iglaków"
                          + (nastawyTrasy == StandardWysoka ? ", granica obraz → drzewo jak w Wolsztynie (loddrzew 2,0)" : ""));
            DrzewaZasieg.Sufit = 0f;
            DrzewaZasieg.KrzewyDo = 0f;
            // The shader is loaded once and kept in the static field sh for later calls.
            if (sh == null) sh = Resources.Load<Shader>("Las/GarvoRiaLasDal");
            if (sh == null || !sh.isSupported)
            {
                Debug.LogWarning("[las] brak shadera Las/GarvoRiaLasDal w binarce: lasu z obrazów nie ma");
                return;
            }
            // When Chce rejects the route but ChceKepy accepted it (checked above), clumps are
            // built from the tree list instead of from the mask.
            if (!zSwiata)
            {
                ZListyDrzew(routeId, path, kamera, scena);
                return;
            }
            // Start time for the build duration printed in the final log.
            float t0 = Time.realtimeSinceStartup;

            // maska lasu z grupy Panorama (tło terenu mapy), jej obrys określa pola pozycji
            Texture maska = null;
            // Union of the bounds of all background renderers; maS marks the first one, because
            // encapsulating into a default Bounds would pull the box toward the world origin.
            var lesS = new Bounds();
            bool maS = false;
            foreach (var root in scena.GetRootGameObjects())
            {
                if (!root.name.StartsWith("Panorama", StringComparison.Ordinal)) continue;
                foreach (Transform ch in root.transform)
                {
                    if (!ch.name.EndsWith("PanoramaTloMapy", StringComparison.Ordinal)) continue;
                    foreach (var mr in ch.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        if (mr == null) continue;
                        if (!maS) { lesS = mr.bounds; maS = true; }
                        else lesS.Encapsulate(mr.bounds);
                        var mt = mr.sharedMaterial;
                        // The first material that has a _DetailMask texture supplies the forest
                        // mask; later renderers still widen the bounds.
                        if (maska == null && mt != null && mt.HasProperty("_DetailMask"))
                            maska = mt.GetTexture("_DetailMask");
                    }
                }
            }
            // Without a mask or without any background renderer, routes accepted by ChceKepy fall
            // back to clumps from the tree list, and the rest get no forest.
            if (maska == null || !maS)
            {
                if (ChceKepy(routeId))
                {
                    Debug.Log($"[las] {routeId}: świat bez maski lasu w tle terenu mapy, kępy z listy drzew");
                    ZListyDrzew(routeId, path, kamera, scena);
                    return;
                }
                Debug.Log($"[las] {routeId}: świat bez maski lasu w tle terenu mapy, lasu z obrazów nie ma");
                return;
            }
            // teren mapy dokładnie pod tłem
            Terrain ter = null;
            foreach (var root in scena.GetRootGameObjects())
            foreach (var t in root.GetComponentsInChildren<Terrain>(true))
            {
                // Terrains on layer 30 or without data are skipped; a terrain matches when its
                // corner lies within 2 m of the background box's minimum corner in x and z and its
                // size differs by less than 4 m on both axes. When several match, the last one
                // found is used.
                if (t.gameObject.layer == 30 || t.terrainData == null) continue;
                Vector3 tp = t.transform.position;
                TerrainData d = t.terrainData;
                if (Mathf.Abs(tp.x - lesS.min.x) < 2f && Mathf.Abs(tp.z - lesS.min.z) < 2f
                    && Mathf.Abs(d.size.x - lesS.size.x) < 4f && Mathf.Abs(d.size.z - lesS.size.z) < 4f)
                    ter = t;
            }
            if (ter == null)
            {
                Debug.Log($"[las] {routeId}: brak terenu mapy pod tłem, lasu z obrazów nie ma");
                return;
            }
            // From here on, positions are local meters measured from the terrain corner tp, and ts
            // is the terrain size used to scale normalized tree positions.
            petla.tp = ter.transform.position;
            petla.ts = ter.terrainData.size;
            // Clump mode requires the "kopie" value to be 0, the "kepy" value to exceed 0.5 and
            // Kepy() to return true, so it never combines with the kopie=1 or kopie=2 modes.
            bool zKep = (int)V("kopie", 0f) == 0 && V("kepy", 1f) > 0.5f && Kepy();
            petla.gat = new List<Gatunek>();
            // mapa lets prototypes that share one BillboardAsset share one species, and normaDo
            // maps each prototype index to its species index, or -1 when the prototype has no
            // usable billboard.
            var prot = ter.terrainData.treePrototypes;
            var mapa = new Dictionary<BillboardAsset, int>();
            var normaDo = new int[prot.Length];
            for (int p = 0; p < prot.Length; p++)
            {
                normaDo[p] = -1;
                var go = prot[p] != null ? prot[p].prefab : null;
                if (go == null) continue;
                var br = go.GetComponentInChildren<BillboardRenderer>(true);
                var bd = br != null ? br.billboard : null;
                // A prototype needs a billboard with a material and at least one image to become a
                // species.
                if (bd == null || bd.material == null || bd.imageCount < 1) continue;
                // The sharing check runs before the "Bare" name test, so a prototype reusing an
                // already accepted billboard is mapped even if its name contains "Bare".
                if (mapa.TryGetValue(bd, out int g)) { normaDo[p] = g; continue; }
                // bezlistne drzewa nie stoją w tle jako bilbordy
                if (go.name.IndexOf("Bare", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                var src = bd.material;
                // The billboard texture comes from _BaseMap and, failing that, from the material's
                // main texture; without either, the prototype is skipped.
                var tx = src.HasProperty("_BaseMap") ? src.GetTexture("_BaseMap") : null;
                if (tx == null) tx = src.mainTexture;
                if (tx == null) continue;
                // Each species gets its own material made with the loaded shader; DontSave keeps
                // it out of saved scenes, and it is destroyed explicitly on the paths that give
                // up.
                var m = new Material(sh) { name = "LasDal " + go.name, hideFlags = HideFlags.DontSave };
                m.SetTexture("_BaseMap", tx);
                // The brightness is clamped to 0.2–3 and written as a grey tint; clump mode
                // defaults it to 0.92 instead of 1.
                float corp = Mathf.Clamp(V("jasnosc", zKep ? 0.92f : 1f), 0.2f, 3f);
                m.SetColor("_Kolor", new Color(corp, corp, corp, 1f));
                if (src.HasProperty("_BumpSpecMap") && src.GetTexture("_BumpSpecMap") != null)
                    m.SetTexture("_BumpSpecMap", src.GetTexture("_BumpSpecMap"));
                m.SetFloat("_BumpScale", Mathf.Clamp(V("normalna", src.HasProperty("_BumpScale") ? src.GetFloat("_BumpScale") : 1f), 0f, 3f));
                // Only the sign matters here: any negative "pion" value gives -1, anything else
                // +1.
                m.SetFloat("_Pion", V("pion", 1f) < 0f ? -1f : 1f);
                // When the source billboard material has no hue variation, a fixed default colour
                // is used; its alpha is then overridden from "odcien", defaulting to 0.03 in clump
                // mode.
                var hv = src.HasProperty("_HueVariation") ? src.GetColor("_HueVariation") : new Color(0f, 0.9f, 0.83f, 0.1f);
                hv.a = Mathf.Clamp01(V("odcien", zKep ? 0.03f : hv.a));
                m.SetColor("_Odcien", hv);
                var sk = src.HasProperty("_SpecColor") ? src.GetColor("_SpecColor") : new Color(0.2f, 0.2f, 0.2f, 1f);
                float odb = Mathf.Clamp(V("odbicie", zKep ? 0.5f : 1f), 0f, 3f);
                // The source specular colour is scaled per channel by odb, which defaults to 0.5
                // in clump mode and 1 otherwise.
                m.SetColor("_Spec", new Color(sk.r * odb, sk.g * odb, sk.b * odb, 1f));
                m.SetFloat("_Gladkosc", src.HasProperty("_Smoothness") ? src.GetFloat("_Smoothness") : 1f);
                m.SetFloat("_AlphaLeak", src.HasProperty("_AlphaLeak") ? src.GetFloat("_AlphaLeak") : 0.733f);
                m.SetVector("_Trans", src.HasProperty("_Translucency") ? src.GetVector("_Translucency") : new Vector4(1f, 2f, 0f, 0f));
                m.SetFloat("_OtoczeniePrzeswit", src.HasProperty("_AmbientTranslucency") ? src.GetFloat("_AmbientTranslucency") : 1f);
                m.SetFloat("_Grubosc", src.HasProperty("_ThicknessRemap") ? src.GetFloat("_ThicknessRemap") : 1f);
                m.SetFloat("_Przeswit", Mathf.Clamp(V("przeswit", 1f), 0f, 2f));
                m.SetFloat("_Otoczenie", Mathf.Clamp(V("otoczenie", 1f), 0f, 2f));
                // The spread is capped at BilB and defaults to 0.08 in clump mode and 0.1
                // otherwise.
                m.SetFloat("_Rozrzut", Mathf.Clamp(V("rozrzut", zKep ? 0.08f : 0.1f), 0f, BilB));
                if (V("cienie", 1f) < 0.5f) m.EnableKeyword("_RECEIVE_SHADOWS_OFF");
                m.SetFloat("_Cutoff", Mathf.Clamp01(V("wyciecie", 0.42f)));
                m.SetFloat("_MipBias", Mathf.Clamp(V("mip", -1f), -3f, 1f));
                m.SetFloat("_DolCiemny", Mathf.Clamp01(V("dol", 0f)));
                m.SetFloat("_Od", Mathf.Max(0f, V("od", 0f)));
                m.SetFloat("_OdPelne", Mathf.Max(0f, V("odpelne", 0f)));
                // The fade end is kept at least 10 m past the fade start: with defaults outside
                // clump mode that is 380 to 480 m, and if "zanikod" gave 900 the end would become
                // 910.
                float zOd = Mathf.Max(50f, V("zanikod", zKep ? 800f : 380f));
                m.SetFloat("_ZanikOd", zOd);
                m.SetFloat("_ZanikDo", Mathf.Max(zOd + 10f, V("zanikdo", zKep ? 950f : 480f)));
                var uv = bd.GetImageTexCoords();
                // A single rectangle covering the whole atlas is split into a grid: with z 0.25
                // and w 0.5 that gives 4 columns and 2 rows, and frame 5 starts at (0.25, 0.5).
                if (uv.Length == 1 && uv[0].z > 0.01f && uv[0].w > 0.01f)
                {
                    // jedna klatka obejmuje cały atlas: rozkład na siatkę klatek
                    int kol = Mathf.Max(1, Mathf.RoundToInt(1f / uv[0].z));
                    int wie = Mathf.Max(1, Mathf.RoundToInt(1f / uv[0].w));
                    var tab = new Vector4[kol * wie];
                    for (int i = 0; i < tab.Length; i++)
                        tab[i] = new Vector4((i % kol) * uv[0].z, (i / kol) * uv[0].w, uv[0].z, uv[0].w);
                    uv = tab;
                }
                // The random-pick weight depends on billboard height: 0.4 from 25 m up, BilCiemno
                // from 14 m up, and 0.15 below that.
                float waga = bd.height >= 25f ? 0.4f : bd.height >= 14f ? BilCiemno : 0.15f;
                mapa[bd] = petla.gat.Count;
                normaDo[p] = petla.gat.Count;
                petla.gat.Add(new Gatunek { mat = m, szer = bd.width, wys = bd.height, dol = bd.bottom, klatki = uv, waga = waga });
            }
            // If no prototype gave a species, no materials were made and the build stops.
            if (petla.gat.Count == 0)
            {
                Debug.Log($"[las] {routeId}: teren mapy bez iglaków z bilbordem, lasu z obrazów nie ma");
                return;
            }
            petla.zKep = zKep;
            // Clump mode copies the first species material, so it inherits every parameter set
            // above, and swaps in the clump textures.
            if (petla.zKep)
            {
                var m = new Material(petla.gat[0].mat) { name = "LasDal kepy", hideFlags = HideFlags.DontSave };
                m.SetTexture("_BaseMap", kepyBarwa);
                m.SetTexture("_BumpSpecMap", kepyNormalna);
                m.SetFloat("_CienPrzeswit", Mathf.Clamp(V("cienprzeswit", 0.65f), 0f, 0.95f));
                m.SetFloat("_CienKratka", Mathf.Clamp(V("cienkratka", 40f), 4f, 400f));
                // The per-species materials are destroyed only after the copy above has been made
                // from gat[0].
                foreach (var g in petla.gat) UnityEngine.Object.Destroy(g.mat);
                var klK = new Vector4[8];
                for (int i = 0; i < 8; i++)
                    klK[i] = new Vector4((i % 4) * 0.25f, (i / 4) * 0.5f, 0.25f, 0.5f);
                petla.gat = new List<Gatunek>
                {
                    new Gatunek { mat = m, szer = Mathf.Clamp(V("kepaszer", 14f), 4f, 60f),
                        wys = Mathf.Clamp(V("kepawys", 28f), 6f, 60f),
                        dol = 0f, klatki = klK, waga = 1f }
                };
                // After this no prototype maps to a species.
                for (int p = 0; p < normaDo.Length; p++) normaDo[p] = -1; // obrazy zastąpiono kępami
            }
            // A positive ceiling is possible only in clump mode; giSufit stays -1 unless a
            // roadside species is added below.
            float sufit = petla.zKep ? Mathf.Max(0f, V("sufit", 0f)) : 0f;
            petla.giSufit = -1;
            int giKepLisc = -1; // kępa liściasta
            // The leafy clump species has weight 0, so it adds nothing to waga0; it is chosen for
            // clump cells where leafy trees outnumber the others.
            if (petla.zKep && kepyLiscBarwa != null && V("lisc", 1f) > 0.5f)
            {
                var ml = new Material(petla.gat[0].mat) { name = "LasDal kepy lisciaste", hideFlags = HideFlags.DontSave };
                ml.SetTexture("_BaseMap", kepyLiscBarwa);
                ml.SetTexture("_BumpSpecMap", kepyLiscNormalna);
                petla.gat.Add(new Gatunek
                {
                    mat = ml, szer = Mathf.Clamp(V("liscszer", 17f), 4f, 60f),
                    wys = Mathf.Clamp(V("liscwys", 26f), 6f, 60f),
                    dol = 0f, klatki = KlatkiLisc(), waga = 0f
                });
                giKepLisc = petla.gat.Count - 1;
            }
            // The shrub range applies only in clump mode when no ceiling is set, and it defaults
            // to 250 m.
            float krzewyDo = petla.zKep && sufit <= 0f
                ? Mathf.Max(0f, V("krzewydo", 250f))
                : 0f;
            // The roadside species copies the leafy clump material when there is no ceiling and a
            // leafy species exists, otherwise the first clump material, and fades in before its
            // limit. With a ceiling of 200 m it gets _Od 170 and _OdPelne 210; without one it
            // fades in over the 50 m before DrzewaZasieg.KrzewyGranica.
            if (petla.zKep && (sufit > 0f || krzewyDo > 0f))
            {
                // The ceiling and the shrub range exclude each other, so only one of the two
                // limits is published.
                if (sufit > 0f) DrzewaZasieg.Sufit = sufit;
                else DrzewaZasieg.KrzewyDo = krzewyDo;
                float granica = sufit > 0f ? sufit : DrzewaZasieg.KrzewyGranica;
                var podst = sufit <= 0f && giKepLisc >= 0 ? petla.gat[giKepLisc] : petla.gat[0];
                var mSufit = new Material(podst.mat) { name = "LasDal kepy przy drodze", hideFlags = HideFlags.DontSave };
                mSufit.SetFloat("_Od", Mathf.Max(0f, granica - Mathf.Max(0f, V("sufitwejscie", sufit > 0f ? 30f : 50f))));
                mSufit.SetFloat("_OdPelne", sufit > 0f ? sufit + 10f : granica);
                petla.gat.Add(new Gatunek { mat = mSufit, szer = podst.szer, wys = podst.wys, dol = 0f, klatki = podst.klatki, waga = 0f });
                petla.giSufit = petla.gat.Count - 1;
            }
            // The total weight scales the random draw used to pick a species at each grid point.
            float waga0 = 0f; foreach (var g in petla.gat) waga0 += g.waga;

            // próba: teren rysuje tylko drzewa, które mają obraz
            if ((int)V("kopie", 0f) == 2)
            {
                if (Application.isEditor) return;
                var wszystkie = ter.terrainData.treeInstances;
                var zostaw = new List<TreeInstance>(wszystkie.Length);
                foreach (var ti in wszystkie)
                    if (ti.prototypeIndex >= 0 && ti.prototypeIndex < normaDo.Length && normaDo[ti.prototypeIndex] >= 0)
                        zostaw.Add(ti);
                ter.terrainData.SetTreeInstances(zostaw.ToArray(), false);
                foreach (var g in petla.gat) UnityEngine.Object.Destroy(g.mat);
                scenaZbudowana = scena;
                Debug.Log($"[las] {routeId}: PRÓBA kopie=2, teren rysuje tylko {zostaw.Count} świerków z {wszystkie.Length} drzew, obrazów nie ma");
                return;
            }

            // maska i drogi
            var rt = RenderTexture.GetTemporary(2048, 2048, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            var stare = RenderTexture.active;
            Graphics.Blit(maska, rt);
            RenderTexture.active = rt;
            var tx2 = new Texture2D(2048, 2048, TextureFormat.RGBA32, false, true);
            tx2.ReadPixels(new Rect(0, 0, 2048, 2048), 0, 0);
            tx2.Apply(false);
            RenderTexture.active = stare;
            RenderTexture.ReleaseTemporary(rt);
            petla.pik = tx2.GetPixels32();
            // The threshold is compared with the mask's alpha byte, so the default 0.5 means alpha
            // at least 127.5.
            petla.prog = Mathf.Clamp01(V("prog", 0.5f)) * 255f;
            // The distance grid has 16 m cells plus one extra cell, so rounding a position at the
            // far edge stays in range: a 2000 m wide terrain gives 126 columns and x = 2000 rounds
            // to cell 125.
            petla.ox = Mathf.CeilToInt(petla.ts.x / 16f) + 1;
            petla.oz = Mathf.CeilToInt(petla.ts.z / 16f) + 1;
            petla.odl = new float[petla.ox * petla.oz];
            // A very large value marks cells not yet reached from the road.
            for (int i = 0; i < petla.odl.Length; i++) petla.odl[i] = 1e9f;
            // The path is sampled every 6 m, and each cell hit inside the terrain is set to
            // distance 0.
            for (float s = 0; s < path.TotalLength; s += 6f)
            {
                path.Sample(s, out var pos, out var rot);
                int cx = Mathf.RoundToInt((pos.x - petla.tp.x) / 16f);
                int cz = Mathf.RoundToInt((pos.z - petla.tp.z) / 16f);
                if (cx >= 0 && cz >= 0 && cx < petla.ox && cz < petla.oz) petla.odl[cx + cz * petla.ox] = 0f;
            }
            // Two sweeps of a chamfer distance transform: this forward pass takes the left, upper,
            // upper-left and upper-right neighbours, adding 16 m for a straight step and about
            // 16√2 m for a diagonal step.
            for (int z = 0; z < petla.oz; z++)
            for (int x = 0; x < petla.ox; x++)
            {
                int id = x + z * petla.ox;
                float bz = petla.odl[id];
                if (x > 0) bz = Mathf.Min(bz, petla.odl[id - 1] + 16f);
                if (z > 0)
                {
                    bz = Mathf.Min(bz, petla.odl[id - petla.ox] + 16f);
                    if (x > 0) bz = Mathf.Min(bz, petla.odl[id - petla.ox - 1] + 22.62736f);
                    if (x < petla.ox - 1) bz = Mathf.Min(bz, petla.odl[id - petla.ox + 1] + 22.62736f);
                }
                petla.odl[id] = bz;
            }
            // The backward pass mirrors the forward one, so every cell ends with its approximate
            // distance from the nearest road cell; if the path never crossed the terrain, the
            // large initial value remains.
            for (int z = petla.oz - 1; z >= 0; z--)
            for (int x = petla.ox - 1; x >= 0; x--)
            {
                int id = x + z * petla.ox;
                float bz = petla.odl[id];
                if (x < petla.ox - 1) bz = Mathf.Min(bz, petla.odl[id + 1] + 16f);
                if (z < petla.oz - 1)
                {
                    bz = Mathf.Min(bz, petla.odl[id + petla.ox] + 16f);
                    if (x < petla.ox - 1) bz = Mathf.Min(bz, petla.odl[id + petla.ox + 1] + 22.62736f);
                    if (x > 0) bz = Mathf.Min(bz, petla.odl[id + petla.ox - 1] + 22.62736f);
                }
                petla.odl[id] = bz;
            }
            petla.osT = new OsTrasy(path, 4f, 1400f);
            // Debug output puts the mask alpha in red and half the road distance in green,
            // saturating at 510 m, and writes a PNG under persistentDataPath; failures are only
            // logged.
            if (V("maskadbg", 0f) > 0.5f)
            {
                try
                {
                    var dbg = new Texture2D(2048, 2048, TextureFormat.RGBA32, false, true);
                    var px = new Color32[2048 * 2048];
                    for (int z = 0; z < 2048; z++)
                    for (int x = 0; x < 2048; x++)
                    {
                        int cx = Mathf.Clamp((int)(x / 2048f * petla.ts.x / 16f), 0, petla.ox - 1);
                        int cz = Mathf.Clamp((int)(z / 2048f * petla.ts.z / 16f), 0, petla.oz - 1);
                        byte od = (byte)Mathf.Clamp(petla.odl[cx + cz * petla.ox] * 0.5f, 0f, 255f);
                        px[x + z * 2048] = new Color32(petla.pik[x + z * 2048].a, od, 0, 255);
                    }
                    dbg.SetPixels32(px);
                    dbg.Apply(false);
                    File.WriteAllBytes(Path.Combine(Application.persistentDataPath, $"las-maska-{routeId}.png"), dbg.EncodeToPNG());
                    UnityEngine.Object.Destroy(dbg);
                }
                catch (Exception e) { Debug.LogWarning($"[las] maskadbg: {e.Message}"); }
            }
            // The readback texture is no longer needed once its pixels are held in pik.
            UnityEngine.Object.Destroy(tx2);

            // With a field size of 256 m, a 2000 m terrain is split into 8 fields per axis; px and
            // pz hold those counts.
            petla.krok = Mathf.Clamp(V("krok", 6.5f), 3f, 40f);
            petla.odOsi = Mathf.Max(0f, V("odosi", 45f));
            petla.doOsi = Mathf.Max(petla.odOsi + 10f, V("doosi", 500f));
            petla.pole = Mathf.Clamp(V("pole", 256f), 32f, 512f);
            float skala = Mathf.Clamp(V("skala", 1f), 0.3f, 3f);
            petla.px = Mathf.CeilToInt(petla.ts.x / petla.pole);
            petla.pz = Mathf.CeilToInt(petla.ts.z / petla.pole);
            petla.ng = petla.gat.Count;
            // Mode kopie=1 copies the terrain's own trees and turns off the canopy-closing and
            // top-only options.
            bool gesty = (int)V("kopie", 0f) == 1;
            float zwarcie = gesty ? 0f : Mathf.Clamp01(V("zwarcie", 1f));
            float czubek = gesty ? 1f : Mathf.Clamp(V("czubek", 1f), 0.15f, 1f);
            petla.dno = Mathf.Clamp(V("dno", 10f), 0f, 40f);
            petla.dnoZapas = Mathf.Clamp(V("dnozapas", 1.5f), 0f, 10f);
            float czubekOd = Mathf.Max(0f, V("czubekod", 25f));
            petla.czubkow = 0;
            int zakresDrzew = 0, aliw = 0, stale = 0;
            // A positive value here, possible only in clump mode, enables sorting the terrain
            // trees into kept, removed and clumped.
            float zwarciePrzyDrodze = petla.zKep ? Mathf.Max(0f, V("granica", 100f)) : 0f;
            float kepaKom = Mathf.Clamp(V("kepakomorka", 10f), 4f, 40f);
            // Each clump dictionary maps a packed cell code to a Vector4 holding the sum of x, the
            // sum of z, the tallest tree height and the tree count.
            var kepy = new Dictionary<int, Vector4>();
            var krzewy = new Dictionary<int, Vector4>();
            var kepyNaKomorce = new Dictionary<int, int>();
            // With defaults the kept roadside band is 8 × 0.5 + 10 = 14 m from the axis, and the
            // roadway gap is 4 + 1.5 = 5.5 m.
            float granicaPas = Mathf.Max(0f, V("jezdnia", 8f)) * 0.5f + Mathf.Max(0f, V("pas", 10f));
            petla.staleDo = petla.zKep ? Mathf.Max(0f, V("stale", 50f)) : 0f;
            petla.odstepJezdni = Mathf.Max(0f, V("jezdnia", 8f)) * 0.5f
              + Mathf.Max(0f, V("odstep", 1.5f));
            petla.stalych = 0;
            int zostalWLesie = 0;
            var zast = petla.zKep && sufit <= 0f && V("zast", 0f) > 0.5f ? new Zastepniki(petla.pole) : null;
            var zastDo = zast?.Gatunki(prot);
            int poz = 0;
            float bilbordOd = Mathf.Max(0f, V("przydrodzeod", sufit > 0f ? 16f : 6f));
            int bilborddroga = 0;
            // The terrain's tree list is edited only outside the copy mode, outside the editor,
            // and when "przydrodze" is above 0.5.
            if (!gesty && !Application.isEditor && V("przydrodze", 1f) > 0.5f)
            {
                // Outside clump mode a 15 m margin is added by default, so forest trees are
                // removed only from 60 m with the default 45 m inner edge.
                float odOsi = petla.odOsi + Mathf.Max(0f, V("zapasdrzew", petla.zKep ? 0f : 15f));
                var wszystkie = PelnaLista(ter.terrainData);
                zakresDrzew = wszystkie.Length;
                var wys = new float[prot.Length];
                // The height of each prototype is taken from its LOD group size when that exceeds
                // 1, else from its mesh height times the prefab scale with a 2 m minimum, else 16
                // m.
                for (int p = 0; p < prot.Length; p++)
                {
                    float h = 16f;
                    var go = prot[p] != null ? prot[p].prefab : null;
                    if (go != null)
                    {
                        var lg = go.GetComponentInChildren<LODGroup>(true);
                        if (lg != null && lg.size > 1f) h = lg.size;
                        else
                        {
                            var mf = go.GetComponentInChildren<MeshFilter>(true);
                            if (mf != null && mf.sharedMesh != null)
                                h = Mathf.Max(2f, mf.sharedMesh.bounds.size.y * go.transform.lossyScale.y);
                        }
                    }
                    wys[p] = h;
                }
                var lisciaste = new bool[prot.Length];
                for (int p = 0; p < prot.Length; p++)
                    lisciaste[p] = prot[p] != null && prot[p].prefab != null && !Iglak(prot[p].prefab.name);
                var zostaw = new List<TreeInstance>(wszystkie.Length);
                foreach (var direka in wszystkie)
                {
                    var ti = direka;
                    poz++;
                    // Instance positions are normalized to the terrain, so multiplying by ts gives
                    // local meters.
                    float px = ti.position.x * petla.ts.x, pz = ti.position.z * petla.ts.z;
                    bool las = WLesie(px, pz, ref petla);
                    float oś = OdlegloscOdOsi(px, pz, out var o, ref petla);
                    if (zwarciePrzyDrodze > 0f)
                    {
                        // drzewo tuż przy skraju lasu: sprawdzenie maski dalej od osi
                        if (!las && oś > 1f && oś < 60f)
                        {
                            float wdłnx = (petla.tp.x + px - o.x) / oś, wdłnz = (petla.tp.z + pz - o.y) / oś;
                            las = WLesie(px + wdłnx * 25f, pz + wdłnz * 25f, ref petla) || WLesie(px + wdłnx * 50f, pz + wdłnz * 50f, ref petla);
                        }
                        // Trees within the roadside band, or outside forest and closer than the
                        // edge distance, stay as real terrain trees; forest trees beyond odOsi are
                        // removed; every other tree is merged into the clump of its cell.
                        if (oś <= granicaPas || !las && oś < zwarciePrzyDrodze)
                        {
                            if (las) zostalWLesie++;
                            float yK = (ti.prototypeIndex >= 0 && ti.prototypeIndex < wys.Length ? wys[ti.prototypeIndex] : 16f) * ti.heightScale;
                            // Kept trees at least bilbordOd from the axis also feed the roadside
                            // clumps, all of them when a ceiling is set and otherwise only those
                            // under 5 m tall.
                            if (petla.giSufit >= 0 && oś >= bilbordOd)
                                if (sufit > 0f || yK < 5f)
                                {
                                    // The cell code packs x in the low 16 bits and z, capped at
                                    // 32767 so the sign bit stays clear, in the high bits: px 123
                                    // and pz 57 with 10 m cells give 12 | 5 << 16 = 327692.
                                    int kod = Mathf.Clamp((int)(px / kepaKom), 0, 65535) | (Mathf.Clamp((int)(pz / kepaKom), 0, 32767) << 16);
                                    bilborddroga++;
                                    // On a new cell TryGetValue leaves s at zero, so the sums
                                    // start from nothing.
                                    krzewy.TryGetValue(kod, out var s);
                                    krzewy[kod] = new Vector4(s.x + px, s.y + pz, Mathf.Max(s.z, yK), s.w + 1f);
                                }
                            if (zast != null && ti.prototypeIndex >= 0 && ti.prototypeIndex < zastDo.Length)
                                zast.Dodaj(new Vector3(petla.tp.x + px, petla.tp.y + ti.position.y * petla.ts.y, petla.tp.z + pz), ti,
                                           in zastDo[ti.prototypeIndex], poz);
                            zostaw.Add(ti);
                        }
                        else if (las && oś >= odOsi) aliw++;
                        else
                        {
                            // drzewo trafia do kępy swojej komórki
                            int kod = Mathf.Clamp((int)(px / kepaKom), 0, 65535) | (Mathf.Clamp((int)(pz / kepaKom), 0, 32767) << 16);
                            float h = (ti.prototypeIndex >= 0 && ti.prototypeIndex < wys.Length ? wys[ti.prototypeIndex] : 16f) * ti.heightScale;
                            kepy.TryGetValue(kod, out var s);
                            kepy[kod] = new Vector4(s.x + px, s.y + pz, Mathf.Max(s.z, h), s.w + 1f);
                            if (ti.prototypeIndex >= 0 && ti.prototypeIndex < lisciaste.Length && lisciaste[ti.prototypeIndex])
                            {
                                // Counts leafy trees per cell so the clump can take the leafy
                                // species when they are the majority.
                                kepyNaKomorce.TryGetValue(kod, out int ile); kepyNaKomorce[kod] = ile + 1;
                            }
                            stale++;
                        }
                    }
                    else if (las && oś >= odOsi) aliw++;
                    else zostaw.Add(ti);
                }
                // The tree list is written back only when something was removed.
                if (zostaw.Count != ter.terrainData.treeInstanceCount) ter.terrainData.SetTreeInstances(zostaw.ToArray(), false);
            }
            // These canopy-closing and distance settings are applied to every species material,
            // including the roadside one.
            foreach (var g in petla.gat)
            {
                g.mat.SetFloat("_Zwarcie", zwarcie);
                g.mat.SetFloat("_ZwarcieOdstep", Mathf.Clamp(V("zwarcieodstep", petla.krok), 1f, 40f));
                g.mat.SetFloat("_ZwarcieSlonce", Mathf.Clamp01(V("zwarcieslonce", petla.zKep ? 0.7f : 0.3f)));
                g.mat.SetFloat("_ZwarcieNiebo", Mathf.Clamp01(V("zwarcieniebo", petla.zKep ? 0.35f : 0.5f)));
                g.mat.SetFloat("_ZwarcieKora", Mathf.Clamp01(V("zwarciekora", 0.4f)));
                float dalOd = Mathf.Max(0f, V("dalod", 120f));
                g.mat.SetFloat("_DalOd", dalOd);
                g.mat.SetFloat("_DalDo", Mathf.Max(dalOd + 10f, V("daldo", 380f)));
                g.mat.SetFloat("_DalJasnosc", gesty ? 1f : Mathf.Clamp(V("daljasnosc", 1f), 0.1f, 2f));
                g.mat.SetVector("_DalBarwa", new Vector4(
                    V("dalr", 0.69f), V("dalg", 1.12f), V("dalb", 0.71f),
                    gesty ? 0f : Mathf.Clamp01(V("dalzielen", 0f))));
            }
            // The per-field vertex, UV, colour and per-species triangle lists start empty here and
            // are filled through the state passed to Posadz, then turned into meshes below.
            petla.wierz = new Dictionary<int, List<Vector3>>();
            petla.nar = new Dictionary<int, List<Vector2>>();
            petla.wyc = new Dictionary<int, List<Vector4>>();
            petla.uv = new Dictionary<int, List<Vector3>>();
            petla.kol = new Dictionary<int, List<Color32>>();
            petla.skr = new Dictionary<int, List<Vector4>>();
            petla.tr3 = new Dictionary<int, List<int>[]>();
            petla.drzew = 0;
            petla.najSzer = 0f;
            petla.najWys = 0f;
            int kolumn = Mathf.FloorToInt(petla.ts.x / petla.krok);
            int wierszy = Mathf.FloorToInt(petla.ts.z / petla.krok);
            // The copy mode plants one billboard at each terrain instance whose prototype has a
            // species, using its own position, height and scale.
            if (gesty)
            {
                // kopie świerków terenu w ich pozycjach
                var lista = ter.terrainData.treeInstances;
                for (int i = 0; i < lista.Length; i++)
                {
                    var ti = lista[i];
                    int gi = ti.prototypeIndex >= 0 && ti.prototypeIndex < normaDo.Length ? normaDo[ti.prototypeIndex] : -1;
                    if (gi >= 0)
                        Posadz(ti.position.x * petla.ts.x, ti.position.z * petla.ts.z, petla.tp.y + ti.position.y * petla.ts.y, gi,
                               ti.widthScale * skala, ti.heightScale * skala, i, i / 7 + 11, Vector4.one, 1f, 99999f, ref petla);
                }
            }
            else
            {
                var kandydaci = new List<(float d, float x, float z, int gi, float sk, int ix, int iz)>(200000);
                for (int iz = 0; iz < wierszy; iz++)
                for (int ix = 0; ix < kolumn; ix++)
                {
                    // Each grid point is jittered within its cell by 0.15 plus 0.7 times Los, with
                    // separate seeds for x and z.
                    float x = (ix + 0.15f + 0.7f * Los(ix, iz, 1u)) * petla.krok;
                    float z = (iz + 0.15f + 0.7f * Los(ix, iz, 2u)) * petla.krok;
                    // The mask index is capped at 2047 so a point exactly on the far edge stays
                    // inside the 2048 square.
                    int mx = Mathf.Min(2047, (int)(x / petla.ts.x * 2048f));
                    int mz = Mathf.Min(2047, (int)(z / petla.ts.z * 2048f));
                    if (petla.pik[mx + mz * 2048].a < petla.prog) continue;
                    float d = petla.odl[Mathf.Min(petla.ox - 1, Mathf.RoundToInt(x / 16f)) + Mathf.Min(petla.oz - 1, Mathf.RoundToInt(z / 16f)) * petla.ox];
                    // Only points inside the mask and within the band from odOsi to doOsi of the
                    // road distance become candidates.
                    if (d < petla.odOsi || d > petla.doOsi) continue;
                    // Weighted pick: with weights 0.4 and 0.15 a draw of 0.3 stops at species 0,
                    // while 0.5 leaves 0.1 and the loop ends on the last species, which takes the
                    // remainder.
                    float w = Los(ix, iz, 3u) * waga0;
                    int gi = 0;
                    for (; gi < petla.ng - 1; gi++)
                    {
                        w -= petla.gat[gi].waga;
                        if (w <= 0f) break;
                    }
                    kandydaci.Add((d, x, z, gi, skala * Mathf.Lerp(0.78f, 1.22f, Los(ix, iz, 4u)), ix, iz));
                }
                // A clump stands at the mean position of its trees; its scale compares the tallest
                // tree with 0.78 of the species height, clamped to 0.1–1.25. A 20 m tree against a
                // 28 m clump gives about 0.92, then 0.85 of that, about 0.78, for a single-tree
                // cell.
                foreach (var para in kepy)
                {
                    var s = para.Value;
                    float x = s.x / s.w, z = s.y / s.w;
                    float d = OdlegloscOdOsi(x, z, out _, ref petla);
                    int gi = giKepLisc >= 0 && kepyNaKomorce.TryGetValue(para.Key, out int ile) && ile * 2 > s.w ? giKepLisc : 0;
                    float sk = skala * Mathf.Clamp(s.z / (petla.gat[gi].wys * 0.78f), 0.1f, 1.25f) * (s.w < 1.5f ? 0.85f : 1f);
                    kandydaci.Add((d, x, z, gi, sk, (para.Key & 65535) + 7919, (para.Key >> 16) + 104729));
                }
                if (petla.giSufit >= 0)
                {
                    foreach (var para in krzewy)
                    {
                        var s = para.Value;
                        float x = s.x / s.w, z = s.y / s.w;
                        float d = OdlegloscOdOsi(x, z, out _, ref petla);
                        float sk = skala * Mathf.Clamp(s.z / (petla.gat[petla.giSufit].wys * 0.78f), 0.1f, 1.25f) * (s.w < 1.5f ? 0.85f : 1f);
                        kandydaci.Add((d, x, z, petla.giSufit, sk, (para.Key & 65535) + 15485863, (para.Key >> 16) + 32452843));
                    }
                }
                // Candidates go to Posadz in order of increasing distance from the axis.
                kandydaci.Sort((a, b) => a.d.CompareTo(b.d));
                foreach (var kand in kandydaci)
                {
                    var pos = new Vector3(petla.tp.x + kand.x, 0f, petla.tp.z + kand.z);
                    // Skraj is sampled in the +x, +z, −x and −z directions, and the point counts
                    // as an edge when any result exceeds BilR.
                    var skraj = new Vector4(Skraj(kand.x, kand.z, 1f, 0f, ref petla), Skraj(kand.x, kand.z, 0f, 1f, ref petla),
                                            Skraj(kand.x, kand.z, -1f, 0f, ref petla), Skraj(kand.x, kand.z, 0f, -1f, ref petla));
                    bool naSkraju = Mathf.Max(Mathf.Max(skraj.x, skraj.y), Mathf.Max(skraj.z, skraj.w)) > BilR;
                    // The partial height applies only to the first species and only to points off
                    // the edge and beyond czubekOd past the inner edge; all others get the full
                    // image.
                    float czesc = czubek >= 0.999f || naSkraju || kand.d < petla.odOsi + czubekOd ? 1f : czubek;
                    // Heights are sampled from the terrain at the world position; roadside clumps
                    // under a ceiling have their width scaled by BilR.
                    Posadz(kand.x, kand.z, ter.SampleHeight(pos) + petla.tp.y, kand.gi,
                           kand.gi == petla.giSufit && sufit > 0f ? kand.sk * BilR : kand.sk, kand.sk,
                           kand.ix, kand.iz, skraj, kand.gi != 0 ? 1f : czesc, kand.d, ref petla);
                }
            }
            // With nothing planted, all species materials are destroyed before giving up.
            if (petla.drzew == 0)
            {
                foreach (var g in petla.gat) UnityEngine.Object.Destroy(g.mat);
                Debug.Log($"[las] {routeId}: " +
                          (gesty ? "teren bez świerków na liście drzew" : $"maska lasu pusta w pasie {petla.odOsi:F0}–{petla.doOsi:F0} m od osi") +
                          ", lasu z obrazów nie ma");
                return;
            }
            // The root object is moved into the route scene, so it belongs to that scene rather
            // than to whichever scene is active.
            var bp = new GameObject("~LasHoryzont");
            SceneManager.MoveGameObjectToScene(bp, scena);
            var mat = new Material[petla.ng];
            for (int i = 0; i < petla.ng; i++) mat[i] = petla.gat[i].mat;
            var pola = new List<Renderer>();
            var granice = new List<Bounds>();
            var siatki = new List<Mesh>();
            foreach (var par in petla.wierz)
            {
                var lw = par.Value;
                var mesh = new Mesh { name = "LasPole" + par.Key, hideFlags = HideFlags.DontSave };
                // Fields with more than 65000 vertices switch to 32-bit indices.
                if (lw.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
                mesh.SetVertices(lw);
                mesh.SetUVs(0, petla.nar[par.Key]);
                mesh.SetUVs(1, petla.wyc[par.Key]);
                mesh.SetUVs(2, petla.uv[par.Key]);
                mesh.SetUVs(3, petla.skr[par.Key]);
                mesh.SetColors(petla.kol[par.Key]);
                // One submesh per species lets each use its own material from the shared array.
                mesh.subMeshCount = petla.ng;
                for (int g = 0; g < petla.ng; g++)
                    mesh.SetTriangles(petla.tr3[par.Key][g], g, false);
                // The bounds use every fourth vertex, widened by twice the widest billboard,
                // raised by the tallest height and lowered 2 m, so billboards built from these
                // vertices stay inside the culling box.
                var granica = new Bounds(lw[0], Vector3.zero);
                for (int i = 4; i < lw.Count; i += 4) granica.Encapsulate(lw[i]);
                granica.Expand(new Vector3(petla.najSzer * 2f, 0f, petla.najSzer * 2f));
                granica.Encapsulate(granica.max + new Vector3(0f, petla.najWys, 0f));
                granica.Encapsulate(granica.min - new Vector3(0f, 2f, 0f));
                mesh.bounds = granica;
                // Uploading with true releases the CPU copy, so the mesh data can no longer be
                // read or changed from script.
                mesh.UploadMeshData(true);
                var obj = new GameObject("pole");
                obj.transform.SetParent(bp.transform, false);
                obj.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = obj.AddComponent<MeshRenderer>();
                mr.sharedMaterials = mat;
                // Shadow casting is enabled only for field keys at or above px × pz, and only
                // while "cienkep" exceeds 0.5.
                mr.shadowCastingMode = par.Key >= petla.px * petla.pz && V("cienkep", 1f) > 0.5f ? ShadowCastingMode.On : ShadowCastingMode.Off;
                mr.receiveShadows = true;
                mr.reflectionProbeUsage = ter.reflectionProbeUsage;
                pola.Add(mr);
                granice.Add(granica);
                siatki.Add(mesh);
            }

            string zastOpis = "";
            if (zast != null)
            {
                int ile = zast.bilbordow + zast.krzyzakow;
                if (ile > 0 && zast.bez * 50 <= ile + zast.bez)
                {
                    float zasiegZast = zast.Zasieg(kamera, ter, Mathf.Max(60f, V("zastod", 200f)), V("zastmax", 320f), out float lodOd);
                    zast.Ustaw(zasiegZast, Mathf.Max(5f, V("zastwejscie", 40f)), Mathf.Max(50f, V("zanikod", 800f)), V("zanikdo", 950f), Mathf.Max(0f, V("odsun", 0.5f)));
                    int polZast = zast.Zbuduj(bp.transform, ter, pola, granice, siatki);
                    DrzewaZasieg.Sufit = zasiegZast;
                    zastOpis = $"{zast.Opis()}, pól {polZast}; teren trzyma prawdziwe drzewa do {zasiegZast:F0} m od kamery, dalej stoją zastępniki (ostatni poziom szczegółów drzew najdalej od {lodOd:F0} m); ";
                }
                else
                {
                    zastOpis = "BEZ zastępników, teren trzyma prawdziwe drzewa jak dotąd (" + zast.Opis() + "); ";
                    zast.Porzuc();
                }
            }
            var materialy = new List<Material>(mat);
            if (zast != null) materialy.AddRange(zast.maty);
            var kat = bp.AddComponent<LasHoryzont>();
            kat.kam = kamera;
            kat.pola = pola.ToArray();
            kat.granice = granice.ToArray();
            kat.siatki = siatki.ToArray();
            kat.materialy = materialy.ToArray();
            // The visibility range is the fade end plus 20 m, with a 60 m minimum: 500 m with the
            // default 480 m outside clump mode.
            kat.zasieg = Mathf.Max(60f, V("zanikdo", petla.zKep ? 950f : 480f)) + 20f;
            kat.OddalDrzewa(routeId, new[] { ter });
            // Marks the scene as built so a later call for it returns at the early check.
            scenaZbudowana = scena;
            Debug.Log($"[las] {routeId}: {petla.drzew} drzew z obrazów w {pola.Count} polach po {petla.pole:F0} m, gatunków {petla.ng}, " +
                       (gesty ? "KOPIE świerków terenu (próba zgodności z bilbordem); "
                              : $"co {petla.krok:F1} m w lesie {petla.odOsi:F0}–{petla.doOsi:F0} m od osi; ") +
                       $"widoczne do {kat.zasieg - 20f:F0} m od kamery; maska {maska.width} × {maska.height}; " +
                       (petla.zKep ? $"KĘPY świerków ({kepySkad}, {petla.gat[0].szer:F0} × {petla.gat[0].wys:F0} m); " : "") +
                       (petla.czubkow > 0 ? $"same czubki: {petla.czubkow} drzew (górne {czubek * 100f:F0} % obrazu nad dnem koron {petla.dno:F0} m), całe na skraju i przy drodze: {petla.drzew - petla.czubkow}; " : "") +
                       (krzewy.Count > 0 ? sufit > 0f ? $"kępy przy drodze za sufitem {sufit:F0} m: {krzewy.Count}; "
                       : $"krzewów przy drodze {bilborddroga}: teren trzyma je do {DrzewaZasieg.KrzewyGranica:F0} m od kamery, dalej {krzewy.Count} małych kęp; " : "") +
                       (stale > 0 ? $"do kęp w komórkach (las przy drodze za pasem i wszystko dalej niż {zwarciePrzyDrodze:F0} m od osi): " +
                       $"{stale} drzew w {kepy.Count} kępach; " : "") +
                       (zakresDrzew > 0 ? $"prawdziwych drzew terenu zostaje {zakresDrzew - aliw - stale} z {zakresDrzew}, " +
                       $"w tym w lesie w pasie {granicaPas:F0} m od osi: {zostalWLesie}; " : "prawdziwe drzewa terenu bez zmian; ") +
                       (petla.stalych > 0 ? $"kęp stałych bliżej niż {petla.staleDo:F0} m od osi: {petla.stalych}; " : "") +
                       zastOpis +
                       $"{(Time.realtimeSinceStartup - t0) * 1000f:F0} ms");
        }
    }
}
