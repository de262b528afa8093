/*
 * Attaches a start-number plate to a rider's bike and keeps its text up to date. Dodaj adds the
 * component, and Ustaw stores the number in uid. Update checks twice a second which number to show
 * and compares it with the last one applied. On the first positive number it builds the plate
 * under the child transform named "Rower_Cervelo", using a mesh and material that every instance
 * shares. If that build fails, bezRamy blocks further attempts until Dodaj clears it.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace GarvoRia
{
    /// <summary>Numer startowy na tabliczce przy rowerze jeźdźca. "numery" (0—1) wyłącza tabliczki.</summary>
    public class NumerStartowy : MonoBehaviour
    {
        /// <summary>
        /// Number shown while EventRun.Armed is set; Ustaw writes it, and 0 or less means no
        /// explicit number.
        /// </summary>
        public int uid;
        /// <summary>
        /// Created by the first successful Zbuduj and reused by every plate, so they are never
        /// rebuilt per rider.
        /// </summary>
        private static Mesh quad;
        private static Material matTablicy;
        private GameObject tablica;

        private TextMeshPro tekst;
        /// <summary>
        /// Unscaled time of the next check; Update does nothing before it.
        /// </summary>
        private float nast;
        private bool gracz;
        /// <summary>Nie udało się zbudować tabliczki — dalszych prób nie robimy.</summary>
        private bool bezRamy;
        /// <summary>
        /// Last number applied; -1 differs from every value Update can compute, so the first check
        /// always runs through.
        /// </summary>
        private int pokazany = -1;

        public static void Dodaj(GameObject root)
        {
            // Returns without adding anything when any of these conditions holds, including when
            // Zycie.V("numery", 1f) is below 0.5.
            if (root == null || BramevelPlatforma.Mobilna || Zycie.V("numery", 1f) < 0.5f || !Zycie.Wlaczone) return;
            var n = root.GetComponent<NumerStartowy>();
            if (n == null) n = root.AddComponent<NumerStartowy>();
            // Resetting both flags makes a re-added or reused component retry the build and
            // reapply its number on the next check.
            n.bezRamy = false;
            n.pokazany = -1;
        }

        /// <summary>Bez numeru (0) tabliczka znika.</summary>
        public static void Ustaw(GameObject root, int numer)
        {
            if (root == null) return;
            var n = root.GetComponent<NumerStartowy>();
            // Dodaj may refuse, so n can still be null here and the number is then dropped.
            if (n == null) { Dodaj(root); n = root.GetComponent<NumerStartowy>(); }
            if (n != null) n.uid = numer;
        }

        /// <summary>
        /// Only objects with a RiderController fall back to the user id or to "numerPokaz".
        /// </summary>
        private void Awake() { gracz = GetComponent<RiderController>() != null; }

        private void Update()
        {
            // Unscaled time keeps the half-second polling going even when the time scale is zero.
            if (Time.unscaledTime < nast) return;
            nast = Time.unscaledTime + 0.5f;
            int numer = 0;
            // Example: armed, uid 0 on the player's object, and a client present gives
            // EventsClient.Instance.UserId.
            if (EventRun.Armed) { numer = uid; if (numer <= 0 && gracz && EventsClient.Instance != null) numer = EventsClient.Instance.UserId; }
            else if (gracz) numer = Mathf.Max(0, (int)Zycie.V("numerPokaz", 0f));
            if (numer == pokazany) return;
            pokazany = numer;
            if (numer <= 0)
            {
                if (tablica != null) tablica.SetActive(false);
                return;
            }
            if (tablica == null)
            {
                if (bezRamy) return;
                // A failed build sets bezRamy, so later checks skip Zbuduj instead of searching
                // the hierarchy again.
                if (!Zbuduj()) { bezRamy = true; return; }
            }
            tekst.text = numer.ToString();
            tablica.SetActive(true);
        }

        private bool Zbuduj()
        {
            Transform mostek = null;
            // Passing true also searches inactive children, so the anchor is found even while the
            // bike is hidden.
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "Rower_Cervelo") { mostek = t; break; }
            }
            if (mostek == null) return false;
            if (quad == null)
            {
                quad = new Mesh { name = "NumerTablica" };
                // Centred quad, 0.112 wide and 0.084 high in the anchor's local units.
                quad.SetVertices(new[]
                {
                    new Vector3(-0.056f, -0.042f, 0f), new Vector3(-0.056f, 0.042f, 0f),
                    new Vector3(0.056f, 0.042f, 0f), new Vector3(0.056f, -0.042f, 0f)
                });
                quad.SetNormals(new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back });
                // Two triangles, 0-1-2 and 0-2-3, cover the rectangle.
                quad.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
                quad.RecalculateBounds();
            }
            if (matTablicy == null)
            {
                Shader shU = Shader.Find("Universal Render Pipeline/Lit");
                // Without the URP Lit shader the build fails, and the material stays null so a
                // later build can try again.
                if (shU == null) return false;
                matTablicy = new Material(shU) { name = "NumerTablicaMat", enableInstancing = false };
                matTablicy.SetColor("_BaseColor", new Color(0.92f, 0.92f, 0.9f));
                matTablicy.SetFloat("_Smoothness", 0.25f);
                // A cull value of 0 draws both faces, so the plate is visible from either side.
                matTablicy.SetFloat("_Cull", 0f);
            }
            // The plate takes the bike's layer, so cameras that cull by layer treat it like the
            // bike.
            var lay = mostek.gameObject.layer;
            tablica = new GameObject("NumerStartowy") { layer = lay };
            tablica.transform.SetParent(mostek, false);
            tablica.transform.localPosition = new Vector3(0f, 0.672f, -0.3f);
            tablica.transform.localRotation = Quaternion.Euler(14f, 0f, 0f);
            tablica.AddComponent<MeshFilter>().sharedMesh = quad;
            var mr = tablica.AddComponent<MeshRenderer>();
            mr.sharedMaterial = matTablicy;
            mr.shadowCastingMode = ShadowCastingMode.Off;

            var napis = new GameObject("Numer") { layer = lay };
            napis.transform.SetParent(tablica.transform, false);
            // Moves the text 1.5 mm toward the side the normals face, so it does not z-fight with
            // the plate.
            napis.transform.localPosition = new Vector3(0f, 0f, -0.0015f);
            tekst = napis.AddComponent<TextMeshPro>();
            // The 0.104 by 0.076 text box leaves a margin inside the 0.112 by 0.084 plate.
            tekst.rectTransform.sizeDelta = new Vector2(0.104f, 0.076f);
            tekst.alignment = TextAlignmentOptions.Center;
            tekst.fontStyle = FontStyles.Bold;
            tekst.color = new Color(0.03f, 0.03f, 0.03f);
            // Autosizing between 0.05 and 1.4 shrinks longer numbers so they fit without wrapping.
            tekst.enableAutoSizing = true;
            tekst.fontSizeMin = 0.05f;
            tekst.fontSizeMax = 1.4f;
            tekst.textWrappingMode = TextWrappingModes.NoWrap;
            tekst.raycastTarget = false;
            return true;
        }
    }
}
