/*
 * Diagnostic probe that exists only when the game starts with the -garvoria-czesci flag followed
 * by a name fragment; it then writes renderer, saddle-bone and saddle-mesh details to the Unity
 * log. Start0 creates a persistent object after the first scene loads and hands it the fragment.
 * Update drives everything on unscaled time. Each tick it logs matching renderers, then the
 * Dummy_RB_Saddle bones (Kosci), then optionally hides the preview rider (SamRower). Once, after
 * 12 s, it compares the two saddle meshes of every BikeVisual.
 */
using System;
using System.Text;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Диагностика модели: включается флагом командной строки, выводит в лог все рендереры
    /// с указанным фрагментом в имени, кость седла и сравнение двух сёдел.
    /// </summary>
    public class CzesciProba : MonoBehaviour
    {
        /// <summary>
        /// The flag needs a separate argument after it, the name fragment; a flag given as the last
        /// argument is ignored and no probe is created.
        /// </summary>
        public const string Flaga = "-garvoria-czesci";
        /// <summary>
        /// Matched case-insensitively against renderer names; set once by Start0.
        /// </summary>
        string fragment = "";
        /// <summary>
        /// Unscaled time of the next tick; the first report waits until 6 s, then repeats every 3
        /// s.
        /// </summary>
        float nast = 6f;
        /// <summary>
        /// Lets SamRower log its list of hidden renderers only once, although it hides them again
        /// on every tick.
        /// </summary>
        bool samRowerOpis;

        /// <summary>
        /// Runs once after the first scene loads; DontDestroyOnLoad keeps the probe alive across
        /// later scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Start0()
        {
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, Flaga);
            if (i < 0 || i + 1 >= args.Length) return;
            var go = new GameObject("CzesciProba");
            DontDestroyOnLoad(go);
            go.AddComponent<CzesciProba>().fragment = args[i + 1];
        }

        // Имя объекта с не более чем четырьмя предками.
        static string Sciezka(Transform t)
        {
            var sb = new StringBuilder(t.name);
            int n = 0;
            // Prefixes only the nearest ancestors, so for Seat under A/B/C/D/E the result is
            // B/C/D/E/Seat and A is dropped.
            for (Transform p = t.parent; p != null && n < 4; p = p.parent, n++)
                sb.Insert(0, p.name + "/");
            return sb.ToString();
        }

        void Update()
        {
            // Uses unscaledTime so reporting continues when Time.timeScale is zero.
            if (Time.unscaledTime < nast) return;
            nast = Time.unscaledTime + 3f;
            var ic = System.Globalization.CultureInfo.InvariantCulture;

            int ile = 0;
            // Includes inactive objects so hidden parts are listed too, along with which of
            // activeSelf, enabled or forceRenderingOff hides them.
            foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include))
            {
                if (r == null || r.name.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) < 0) continue;
                ile++;
                // Skinned renderers hold their mesh themselves; other renderers need a MeshFilter,
                // and a renderer with neither logs BRAK.
                Mesh me = r is SkinnedMeshRenderer smr ? smr.sharedMesh
                    : (r.GetComponent<MeshFilter>() != null ? r.GetComponent<MeshFilter>().sharedMesh : null);
                Material ma = r.sharedMaterial;
                // bounds are in world space, so center and size follow the object's current
                // transform.
                var b = r.bounds;
                Debug.Log(
                    $"[czesci] {Sciezka(r.transform)} | " +
                    $"obiekt {(r.gameObject.activeInHierarchy ? "włączony" : "WYŁĄCZONY (sam " + r.gameObject.activeSelf + ")")}, " +
                    $"renderer {(r.enabled ? "włączony" : "WYŁĄCZONY")}{(r.forceRenderingOff ? ", forceRenderingOff" : "")} | " +
                    $"siatka {(me != null ? me.name + " " + me.vertexCount + " wierzch., podsiatek " + me.subMeshCount : "BRAK")} | " +
                    $"materiał {(ma != null ? ma.name + " (" + (ma.shader != null ? ma.shader.name : "brak shadera") + ")" : "BRAK")} | " +
                    $"granice środek {b.center.ToString("F2", ic)} rozmiar {b.size.ToString("F2", ic)} | " +
                    $"widoczny {r.isVisible}, warstwa {r.gameObject.layer}, skala {r.transform.lossyScale.ToString("F2", ic)}");
            }
            if (ile == 0)
                Debug.Log("[czesci] brak rendererów z „" + fragment + "” w nazwie");
            // Кость седла: положение и текущие клипы аниматора.
            Kosci(ic);
            // Runs every tick, so renderers that other code enables again are hidden again within
            // about 3 s.
            SamRower();
            // Сравнение двух сёдел — один раз, после 12 с.
            if (!porownane && Time.unscaledTime > 12f)
            {
                // Set before the call, so a comparison that throws is not retried on every tick.
                porownane = true;
                try { PorownajSiodla(ic); }
                catch (Exception e) { Debug.LogWarning("[siodla] " + e); }
            }
        }

        bool porownane;
        /// <summary>
        /// Сравнивает кости двух сёдел (tri и szosa) в каждом BikeVisual и выводит
        /// положение кости седла из bind pose, также относительно корня.
        /// </summary>
        void PorownajSiodla(System.Globalization.CultureInfo ic)
        {
            foreach (var vis in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include))
            {
                if (vis == null || vis.name != "BikeVisual") continue;
                // Find with a plain name looks only at direct children of BikeVisual.
                var rt = vis.Find("RB_Saddle") != null ? vis.Find("RB_Saddle").GetComponent<SkinnedMeshRenderer>() : null;
                var rs = vis.Find("RB_Saddle_Szosa") != null ? vis.Find("RB_Saddle_Szosa").GetComponent<SkinnedMeshRenderer>() : null;
                // Both saddles must be skinned renderers, otherwise there are no bone arrays to
                // compare.
                if (rt == null || rs == null)
                {
                    Debug.Log($"[siodla] {Sciezka(vis)}: brak jednego z siodeł");
                    continue;
                }
                var bt = rt.bones;
                var bs = rs.bones;
                var sb = new StringBuilder(
                    $"[siodla] {Sciezka(vis)} | kość główna tri {(rt.rootBone != null ? rt.rootBone.name : "brak")}, szosa {(rs.rootBone != null ? rs.rootBone.name : "brak")}" +
                    $"{(rt.rootBone == rs.rootBone ? " (ta sama)" : " (RÓŻNE)")} | kości {bt.Length} i {bs.Length}");
                // Indices stay -1 when a bone is not found; if a name appears twice, the later
                // index wins.
                int rozne = 0, idxT = -1, idxS = -1, korT = -1, korS = -1;
                // Walks the longer array; past the end of the shorter one the missing side is
                // null, so a length difference adds to the count.
                for (int i = 0; i < Mathf.Max(bt.Length, bs.Length); i++)
                {
                    var ct = i < bt.Length ? bt[i] : null;
                    var cs = i < bs.Length ? bs[i] : null;
                    if (ct != null && ct.name == "Dummy_RB_Saddle") idxT = i;
                    if (cs != null && cs.name == "Dummy_RB_Saddle") idxS = i;
                    if (ct != null && ct.name == "Dummy_RB_Root") korT = i;
                    if (cs != null && cs.name == "Dummy_RB_Root") korS = i;
                    // Compares Transform references, not names, so two same-named bones on
                    // different objects still count as different.
                    if (ct != cs)
                    {
                        // Counts every difference but lists only the first eight to keep the log
                        // line bounded.
                        if (rozne++ < 8)
                            sb.Append($" | [{i}] tri {(ct != null ? ct.name : "null")} szosa {(cs != null ? cs.name : "null")}");
                    }
                }
                sb.Append($" | różnych {rozne} | kość siodła pod numerem tri {idxT}, szosa {idxS}; korzeń tri {korT}, szosa {korS}");
                Debug.Log(sb.ToString());
                // Gdzie rzeczywiście jest siodło: pozycja kości z macierzy wiązania (bind pose).
                foreach (var info in new[] { (rt, "tri", idxT, korT), (rs, "szosa", idxS, korS) })
                {
                    var me = info.Item1.sharedMesh;
                    var ls = new StringBuilder($"[siodla]   siatka {info.Item2} {(me != null ? me.name : "brak")}, do odczytu {(me != null && me.isReadable)}");
                    try
                    {
                        // A null mesh throws here; the catch appends the message, and the other
                        // saddle is still reported.
                        var bp = me.bindposes;
                        ls.Append($", macierzy wiązania {bp.Length}");
                        // Positions are skipped when the saddle bone was not found (-1) or its
                        // index lies beyond the bind pose array.
                        if (info.Item3 >= 0 && info.Item3 < bp.Length)
                        {
                            // A bind pose maps mesh space into bone space, so its inverse places
                            // the bone in mesh space; column 3 holds its position.
                            var wk = bp[info.Item3].inverse;
                            ls.Append($" | siodło w układzie siatki: poz {((Vector3)wk.GetColumn(3)).ToString("F3", ic)} obrót {wk.rotation.eulerAngles.ToString("F1", ic)} skala {wk.lossyScale.ToString("F2", ic)}");
                            if (info.Item4 >= 0 && info.Item4 < bp.Length)
                            {
                                // Root bind pose times the inverse saddle bind pose expresses the
                                // saddle bone in the root bone's frame, independent of the mesh
                                // origin.
                                var rel = bp[info.Item4] * bp[info.Item3].inverse;
                                ls.Append($" | względem korzenia: poz {((Vector3)rel.GetColumn(3)).ToString("F3", ic)} obrót {rel.rotation.eulerAngles.ToString("F1", ic)} skala {rel.lossyScale.ToString("F2", ic)}");
                            }
                        }
                    }
                    catch (Exception e) { ls.Append($" | macierze niedostępne: {e.Message}"); }
                    Debug.Log(ls.ToString());
                }
            }
        }

        // С флагом -garvoria-samrower скрывает в превью гаража всё, кроме велосипеда (BikeVisual).
        void SamRower()
        {
            // The flag is read on each call and takes no value of its own.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-garvoria-samrower") < 0) return;
            var ukryte = new StringBuilder();
            foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Exclude))
            {
                if (r == null || !r.enabled) continue;
                bool podglad = false, wlasny = false;
                // Walks up only to the first GaragePreviewRider; a BikeVisual above it does not
                // count, so only bike parts inside the preview stay visible.
                for (var t = r.transform; t != null; t = t.parent)
                {
                    if (t.name == "BikeVisual") wlasny = true;
                    if (t.name == "GaragePreviewRider") { podglad = true; break; }
                }
                if (!podglad || wlasny) continue;
                // Only the renderer is disabled; the object stays active.
                r.enabled = false;
                ukryte.Append(r.name).Append(", ");
            }
            if (ukryte.Length > 0 && !samRowerOpis)
            {
                samRowerOpis = true;
                Debug.Log("[czesci] sam rower, ukryte: " + ukryte);
            }
        }

        void Kosci(System.Globalization.CultureInfo ic)
        {
            // Only active objects are searched here, unlike the renderer pass.
            foreach (var kosc in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Exclude))
            {
                if (kosc == null || kosc.name != "Dummy_RB_Saddle") continue;
                var rodzic = kosc.parent;
                var anim = kosc.GetComponentInParent<Animator>();
                string opis = "brak animatora";
                if (anim != null)
                {
                    opis = (anim.runtimeAnimatorController != null ? anim.runtimeAnimatorController.name : "bez kontrolera")
                        + (anim.enabled ? "" : " WYŁĄCZONY") + (anim.isHuman ? ", człowiek" : ", ogólny")
                        + ", prędkość " + anim.speed.ToString("0.00", ic);
                    // Errors from the clip query are swallowed, so one animator cannot stop the
                    // bone report.
                    try
                    {
                        for (int w = 0; w < anim.layerCount; w++)
                            foreach (var ci in anim.GetCurrentAnimatorClipInfo(w))
                                if (ci.clip != null && ci.weight > 0.05f)
                                    opis += $" | w{w} {ci.clip.name} {ci.weight.ToString("0.00", ic)}";
                    }
                    catch (Exception) { }
                }
                var rf = kosc.GetComponentInParent<RiderFit>();
                // With a RiderFit above, position and rotation are given in its local frame and do
                // not change as the rider moves; without one, world values are logged.
                var poz = rf != null ? rf.transform.InverseTransformPoint(kosc.position) : kosc.position;
                var obr = rf != null ? Quaternion.Inverse(rf.transform.rotation) * kosc.rotation : kosc.rotation;
                Debug.Log(
                    $"[kosci] {Sciezka(kosc)} | rower {(rf != null ? rf.Model.ToString() : "?")} | " +
                    $"lokalnie poz {kosc.localPosition.ToString("F3", ic)} obrót {kosc.localEulerAngles.ToString("F1", ic)} " +
                    $"skala {kosc.localScale.ToString("F2", ic)} | w układzie zawodnika poz {poz.ToString("F3", ic)} " +
                    $"obrót {obr.eulerAngles.ToString("F1", ic)} | rodzic {(rodzic != null ? rodzic.name + " obrót " + rodzic.localEulerAngles.ToString("F1", ic) : "brak")} | animator: {opis}");
            }
        }
    }
}
