/*
 * Swaps a model's head skinned mesh for a smiling mesh loaded from Resources, and holds the jaw
 * bone at its bind-pose rotation. Ustaw scans a spawned hierarchy and replaces each matching head
 * when vertex and bone counts agree. It then attaches one component, on the nearest Animator's
 * object or on the root, and calls Szczeka to find the jaw. From then on, LateUpdate writes that
 * rotation every frame. The load is tried once per run, and a missing asset leaves heads
 * unchanged.
 */
using System;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Podmienia głowę modelu na wersję z uśmiechem (kościec zostaje)
    /// i przywraca startową pozę szczęki, którą Animator nadpisuje w każdej klatce.
    /// </summary>
    public class TwarzModelu : MonoBehaviour
    {
        public const string Res = "Postac/Male_Head_usmiech";

        static Mesh usmiech;
        /// <summary>
        /// Set after the first load attempt, even a failed one, so Resources.Load is not repeated
        /// for every spawned model.
        /// </summary>
        static bool szukana;

        Transform szczeka;
        Quaternion szczekaBind;

        /// <summary>Podmienia głowę w przyniesionym modelu (postać / NPC). Do wywołania po Instantiate.</summary>
        public static void Ustaw(GameObject root)
        {
            if (root == null) return;
            if (!szukana)
            {
                szukana = true;
                usmiech = Resources.Load<Mesh>(Res);
                if (usmiech == null)
                    Debug.LogWarning("[twarz] brak Resources/" + Res + " — głowa z FBX (otwarte usta)");
            }
            if (usmiech == null) return;
            foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr.name != "Male_Head" || smr.sharedMesh == null) continue;
                if (smr.sharedMesh != usmiech)
                {
                    // Skin weights index bones and vertices by position, so a mesh with a
                    // different vertex count or bone count is skipped.
                    if (smr.sharedMesh.vertexCount != usmiech.vertexCount ||
                        smr.bones == null || smr.bones.Length != usmiech.bindposes.Length) continue;
                    smr.sharedMesh = usmiech;
                }
                Animator anim = smr.GetComponentInParent<Animator>(true);
                GameObject go = anim != null ? anim.gameObject : root;
                // An existing component is reused, so calling Ustaw again on the same model adds
                // no duplicate.
                TwarzModelu t = go.GetComponent<TwarzModelu>();
                if (t == null) t = go.AddComponent<TwarzModelu>();
                t.Szczeka(smr);
            }
        }

        void Szczeka(SkinnedMeshRenderer smr)
        {
            // Cleared first, so a failed lookup below leaves LateUpdate doing nothing.
            szczeka = null;
            Transform[] kosci = smr.bones;
            Matrix4x4[] bind = smr.sharedMesh.bindposes;
            int i = -1;
            for (int k = 0; k < kosci.Length; k++)
                if (kosci[k] != null && kosci[k].name == "head_Jaw") { i = k; break; }
            if (i < 0 || i >= bind.Length) return;
            // The jaw's parent must also be in the bones array, because its bind pose is needed to
            // express the jaw in parent space.
            int ojciec = Array.IndexOf(kosci, kosci[i].parent);
            if (ojciec < 0 || ojciec >= bind.Length) return;
            szczeka = kosci[i];
            // A bind pose maps world space to bone space, so bind[parent] · bind[jaw]⁻¹ is the
            // jaw's local transform. Its rotation is the rest pose written in LateUpdate.
            szczekaBind = (bind[ojciec] * bind[i].inverse).rotation;
        }

        // Po Animatorze.
        void LateUpdate()
        {
            if (szczeka != null) szczeka.localRotation = szczekaBind;
        }
    }
}
