using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Przełącza na zawodniku części roweru tri albo szosowego i trzyma
    /// w PlayerPrefs model wybrany przez gracza.
    /// </summary>
    public class RiderFit : MonoBehaviour
    {
        [Header("Części rowerów (GarvoRiaRowerMenu)")]
        public GameObject[] czesciTri;
        public GameObject[] czesciSzosa;

        public RowerModel Model { get; private set; }
        bool modelSet;

        void Start()
        {
            // podgląd i zawodnik gracza (korzeń z RiderController) jadą na modelu gracza, pozostali na tri
            bool gracz = podglad || (transform.parent == null && GetComponent<RiderController>() != null);
            // A model set by UstawModel before Start is kept, so a caller can choose the model
            // early without it being overwritten here.
            if (!modelSet) UstawModel(gracz ? ModelGracza : RowerModel.Tri);
        }

        /// <summary>Klucz w PlayerPrefs: bramevel.garage.model. Wartością może
        /// być model wbity w build (tri/szosa) albo Id rzeczy ze sklepu
        /// zdalnego.</summary>
        public const string KeyModel = "bramevel.garage.model";

        public static RowerModel ParseModel(string s)
        {
            // A remote Id takes its family from the loaded definition first and falls back to the
            // catalogue entry; if neither is known the result is Tri.
            if (PrzedmiotyZdalne.JestZdalny(s))
            {
                var def = PrzedmiotyZdalne.Def(s);
                if (def != null) return def.rodzinaSzosa ? RowerModel.Szosa : RowerModel.Tri;
                var wpis = PrzedmiotyZdalne.WpisDla(s);
                return wpis != null && wpis.szosa != 0 ? RowerModel.Szosa : RowerModel.Tri;
            }
            // Any other built-in value, including empty or unknown text, reads as Tri.
            return s == "szosa" || s == "road" ? RowerModel.Szosa : RowerModel.Tri;
        }
        public static string ModelId(RowerModel m) => m == RowerModel.Szosa ? "szosa" : "tri";
        public static RowerModel ModelGracza => ParseModel(PlayerPrefs.GetString(KeyModel, "tri"));
        public static void SetModelGracza(RowerModel m) => PlayerPrefs.SetString(KeyModel, ModelId(m));

        [System.NonSerialized]
        public bool podglad;         // podgląd: pokazuje model gracza

        /// <summary>Id ramy ze sklepu zdalnego zapisanej w PlayerPrefs albo
        /// pusty napis, gdy zapisany jest model wbity w build.</summary>
        public static string RamaGracza
        {
            get
            {
                var s = PlayerPrefs.GetString(KeyModel, "tri");
                return PrzedmiotyZdalne.JestZdalny(s) ? s : "";
            }
        }
        public static void SetRamaGracza(string id)
        {
            // A non-remote Id resets the choice to the built-in tri model instead of saving the
            // raw text.
            PlayerPrefs.SetString(KeyModel, PrzedmiotyZdalne.JestZdalny(id) ? id : "tri");
        }

        public void UstawModel(RowerModel m)
        {
            modelSet = true;
            Model = m;
            if (m == RowerModel.Szosa) NaprawSiodloSzosowe();
            // SetActive is called only when the state actually changes, so repeated calls with the
            // same model do nothing.
            if (czesciTri != null) foreach (var o in czesciTri)
                if (o != null && o.activeSelf != (m == RowerModel.Tri)) o.SetActive(m == RowerModel.Tri);
            if (czesciSzosa != null) foreach (var o in czesciSzosa)
                if (o != null && o.activeSelf != (m == RowerModel.Szosa)) o.SetActive(m == RowerModel.Szosa);
        }

        bool siodloSprawdzone;

        /// <summary>
        /// Gdy kość Dummy_RB_Saddle siatki siodła szosowego stoi na scenie
        /// w innym miejscu niż w bindposes, dokłada pod Dummy_RB_Root kość
        /// zastępczą z pozycją i rotacją z bindposes, obróconą o 180° wokół
        /// osi y+z, i podpina ją w siatce zamiast Dummy_RB_Saddle.
        /// Sprawdza tylko raz.
        /// </summary>
        void NaprawSiodloSzosowe()
        {
            // Runs at most once per component, even if the first check returns early, so swapping
            // the model back and forth never adds a second replacement bone.
            if (siodloSprawdzone || czesciSzosa == null) return;
            siodloSprawdzone = true;
            try
            {
                SkinnedMeshRenderer sk = null;
                foreach (var o in czesciSzosa)
                    if (o != null && o.name == "RB_Saddle_Szosa") sk = o.GetComponent<SkinnedMeshRenderer>();
                if (sk == null || sk.sharedMesh == null) return;
                var bonesSiatki = sk.bones;
                var bindposes = sk.sharedMesh.bindposes;

                int iSaddle = -1, iRoot = -1;
                for (int i = 0; i < bonesSiatki.Length; i++)
                {
                    if (bonesSiatki[i] == null) continue;
                    if (bonesSiatki[i].name == "Dummy_RB_Saddle") iSaddle = i;
                    else if (bonesSiatki[i].name == "Dummy_RB_Root") iRoot = i;
                }
                if (iSaddle < 0 || iRoot < 0 || bindposes == null || bindposes.Length != bonesSiatki.Length) return;

                var root = bonesSiatki[iRoot];
                var saddle = bonesSiatki[iSaddle];
                // Bindposes map world to bone space, so bindposes[root] times the inverse of
                // bindposes[saddle] gives the saddle in root space as the mesh expects it,
                // comparable with the scene matrix below.
                var siodloWgSiatki =
                    bindposes[iRoot] * bindposes[iSaddle].inverse;                // siodło względem korzenia wg siatki
                var siodloNaScenie =
                    root.worldToLocalMatrix * saddle.localToWorldMatrix;          // rzeczywisty układ na scenie
                Vector3 pozWgSiatki = siodloWgSiatki.GetColumn(3);
                Vector3 pozNaScenie = siodloNaScenie.GetColumn(3);
                // Within 3 cm the scene bone already matches the mesh, so nothing is replaced.
                if ((pozWgSiatki - pozNaScenie).magnitude < 0.03f)
                {
                    return;
                }

                // A half turn about the normalized (0,1,1) axis swaps y and z and negates x, e.g.
                // a mesh offset (0.1, 0.2, 0.5) becomes (-0.1, 0.5, 0.2); the fix applies only
                // when that rotated offset lands within 5 cm of the scene.
                var rotKorekta = Matrix4x4.Rotate(Quaternion.AngleAxis(180f, new Vector3(0f, 1f, 1f).normalized));
                var siodloObrocone = rotKorekta * siodloWgSiatki;
                Vector3 pozC = siodloObrocone.GetColumn(3);
                if ((pozC - pozNaScenie).magnitude > 0.05f)
                {
                    Debug.LogWarning("[rower] siodło szosowe: siatka i kości nie pasują w nieznany sposób (siatka " +
                                     pozWgSiatki.ToString("F3") + ", scena " + pozNaScenie.ToString("F3") + "), zostawiam");
                    return;
                }

                var dummy = new GameObject("Dummy_RB_Saddle_Szosa").transform;
                // Parented without keeping world position, so pozC and the rotation are read as
                // offsets from Dummy_RB_Root.
                dummy.SetParent(root, false);
                dummy.localPosition = pozC;
                dummy.localRotation = siodloObrocone.rotation;
                dummy.localScale = Vector3.one;

                bonesSiatki[iSaddle] = dummy;
                // bones returns a copy, so the edited array must be assigned back for the renderer
                // to use it.
                sk.bones = bonesSiatki;
                // Keeps bounds updated from the moved bone so the saddle is not culled by stale
                // bounds.
                sk.updateWhenOffscreen = true;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[rower] siodło szosowe: " + e.Message);
            }
        }
    }
}
