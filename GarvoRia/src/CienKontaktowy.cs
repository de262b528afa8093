/*
 * Adds a soft dark ellipse under a bike. Dodaj finds the BikeVisual child and attaches the
 * component, and its Awake builds a flat child quad. The texture, material and mesh are static and
 * built once by Zasoby, and every bike shares them. Dodaj adds the component only after Zasoby
 * succeeds, so Awake always finds them set.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace GarvoRia
{
    /// <summary>
    /// Cień kontaktowy: miękka ciemna plama pod rowerem, leżąca na ziemi pod kołami (dziecko "BikeVisual").
    /// Na mobile i bez shadera nic nie robi; dokładany raz.
    /// </summary>
    public class CienKontaktowy : MonoBehaviour
    {
        const string Nazwa = "CienKontaktowy";
        /// <summary>
        /// Shared by every instance. It stays null when the shader lookup failed, and that is how
        /// later calls learn of the failure.
        /// </summary>
        static Material mat;
        static Mesh siatka;
        /// <summary>
        /// Set on the first Zasoby call whether that call succeeds or not, so the shader lookup and
        /// texture build run at most once.
        /// </summary>
        static bool proba;

        public static void Dodaj(GameObject root)
        {
            if (root == null || BramevelPlatforma.Mobilna || !Zasoby()) return;
            // The search includes inactive children and stops at the first BikeVisual found, so a
            // second call finds the existing component and adds nothing.
            foreach (var tr in root.GetComponentsInChildren<Transform>(true))
            {
                if (tr.name != "BikeVisual") continue;
                if (tr.GetComponent<CienKontaktowy>() == null) tr.gameObject.AddComponent<CienKontaktowy>();
                break;
            }
        }

        static bool Zasoby()
        {
            if (proba) return mat != null;
            proba = true;
            var sh = Shader.Find("Universal Render Pipeline/Unlit");
            if (sh == null || !sh.isSupported) { Debug.LogWarning("[cien] brak shadera: bez cienia kontaktowego"); return false; }
            // Plama: elipsa z alfą malejącą od środka (tekstura 64×32).
            var tex = new Texture2D(64, 32, TextureFormat.RGBA32, false) { name = "cien_kontaktowy" };
            var px = new Color32[64 * 32];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 64; x++)
                {
                    // dx spans -1..1 across the 64 columns and dy spans -1..1 across the 32 rows,
                    // so the unit circle fills the texture as an ellipse. Alpha is the squared
                    // falloff scaled to at most 150: radius 0.5 gives a = 0.5 and alpha 37.
                    float dx = (x + 0.5f) / 32f - 1f, dy = (y + 0.5f) / 16f - 1f;
                    float a = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    px[y * 64 + x] = new Color32(0, 0, 0, (byte)(a * a * 150f));
                }
            tex.SetPixels32(px);
            tex.Apply();
            mat = new Material(sh) { name = "CienKontaktowyMat" };
            mat.SetTexture("_BaseMap", tex);
            mat.renderQueue = 3000;
            siatka = new Mesh { name = Nazwa };
            // Płaski prostokąt 0,8 × 2,0 m (x w bok, z wzdłuż roweru).
            siatka.SetVertices(new System.Collections.Generic.List<Vector3> {
                new Vector3(-0.4f, 0f, -1f), new Vector3(0.4f, 0f, -1f), new Vector3(-0.4f, 0f, 1f), new Vector3(0.4f, 0f, 1f) });
            // u follows z and v follows x, so the 64-pixel width of the texture lies along the 2 m
            // length of the bike.
            siatka.SetUVs(0, new System.Collections.Generic.List<Vector2> {
                new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 0f), new Vector2(1f, 1f) });
            // This winding makes both triangles face up, so the quad is seen from above.
            siatka.SetTriangles(new[] { 0, 2, 1, 1, 2, 3 }, 0);
            siatka.RecalculateBounds();
            return true;
        }

        void Awake()
        {
            // The child is found by name, so a second Awake on the same object builds no second
            // plane.
            if (transform.Find(Nazwa) != null) return;
            var go = new GameObject(Nazwa);
            go.transform.SetParent(transform, false);
            // Places the plane 1.5 cm above the BikeVisual origin.
            go.transform.localPosition = new Vector3(0f, 0.015f, 0f);
            go.AddComponent<MeshFilter>().sharedMesh = siatka;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
        }
    }
}
