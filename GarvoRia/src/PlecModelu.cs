/*
 * Swaps a rider's male cyclist model to a female one and back. It replaces meshes and materials on
 * the direct-child SkinnedMeshRenderers of "Avatar/SK_Male_Cyclist_A-Pose" and moves the bones
 * listed in szkielet.txt to new local positions. Ustaw is the entry point: on first use it
 * snapshots the male state into serialized parallel arrays, then NaKobiete or NaMezczyzne walk
 * those same arrays. Female assets load once into static caches shared by every rider, and
 * LateUpdate re-applies female bone positions after animation and hides the bun under a visible
 * helmet.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Zamienia siatki i materiały modelu kolarza na wersję kobiety; kości zostają te same,
    /// zmieniają się tylko ich pozycje lokalne. Wołane przez Ustaw.
    /// Zasoby w Resources/Kobieta/:
    ///  K_<część>      — siatka kobiety (rigowana do tych samych kości)
    ///  K_Kok          — siatka koka
    ///  K_Arms_bez     — ręce bez rękawiczek
    ///  URP_*          — materiały kobiety
    ///  szkielet.txt   — lokalne pozycje kości kobiety (nazwa;x;y;z, kropka dziesiętna)
    /// </summary>
    public class PlecModelu : MonoBehaviour
    {
        // pliki bez rozszerzenia -> Resources/Kobieta/<plik>
        private const string Res = "Kobieta/";
        // mnożniki skali Avatara kobiety
        public const float SkalaBiegu = 0.94f;   // bieg
        public const float SkalaRoweru = 0.965f; // rower

        /// <summary>
        /// Current applied state; Ustaw compares it with the requested one so a repeated request
        /// does nothing.
        /// </summary>
        [SerializeField] private bool kobieta;
        [SerializeField] private bool zapamietane;
        [SerializeField] private SkinnedMeshRenderer[] rend;      // części postaci
        [SerializeField] private Mesh[] siatkaM;                  // mężczyzna: siatki
        /// <summary>
        /// rend, siatkaM and matIle are indexed per part, but matM is flat: part i's materials
        /// start at the sum of matIle before i, e.g. matIle {2,1,3} puts part 2's first material at
        /// index 3.
        /// </summary>
        [SerializeField] private Material[] matM;                 // mężczyzna: materiały w kolejności submeshów
        [SerializeField] private int[] matIle;                    // mężczyzna: ile materiałów na część
        /// <summary>
        /// kosc, pozM and pozK are parallel: entry i of each position array belongs to bone
        /// kosc[i].
        /// </summary>
        [SerializeField] private Transform[] kosc;                // kości z szkielet.txt
        [SerializeField] private Vector3[] pozM;                  // mężczyzna: pozycje lokalne
        [SerializeField] private Vector3[] pozK;                  // kobieta: pozycje lokalne
        [SerializeField] private SkinnedMeshRenderer kok;         // kok
        [SerializeField] private Vector3 skalaM;                  // skala Avatara mężczyzny
        [SerializeField] private bool skalaZap;
        /// <summary>
        /// Found lazily on the first LateUpdate that needs it and kept afterwards.
        /// </summary>
        private Transform udo;                                    // kość kontrolna w LateUpdate
        private SkinnedMeshRenderer kask;                         // żeby nie szukać co klatkę

        // ========== szkielet i zasoby ==========

        // części postaci, które mają siatki kobiety
        private static readonly string[] Czesci =
        {
            "Arms", "Legs", "Male_Head", "Eyes", "Eyes_Glass",
            "Helmet", "T-Shirt", "Shorts", "Shoes", "Sunglasses",
        };
        // "-1" decyduje bramevel.gender, "0" mężczyzna, "1" kobieta
        public static int Wymus = -1;

        /// <summary>
        /// First names ending in A that ImieKobiety still treats as male.
        /// </summary>
        private static readonly string[] ImionaMeskieNaA =
        {
            "KUBA", "BARNABA", "KOSMA", "JAREMA", "BONAWENTURA", "ZAWISZA", "GRUPA",
        };
        /// <summary>
        /// Static caches filled by Zasoby and shared by every rider instance.
        /// </summary>
        private static readonly Dictionary<string, Mesh> siatkiK = new Dictionary<string, Mesh>();
        private static readonly Dictionary<string, Material> matK = new Dictionary<string, Material>();
        private static readonly Dictionary<string, Vector3> szkielet = new Dictionary<string, Vector3>();

        /// <summary>
        /// szukane makes the load happen at most once; sa keeps its result, so a failed load is not
        /// retried later.
        /// </summary>
        private static bool szukane, sa;
        private static Mesh siatkaKoka, rekiBez;
        private static Material remap;
        private static Texture2D domyslny;
        /// <summary>
        /// Keyed by source texture; entries live until Zapomnij removes them.
        /// </summary>
        private static readonly Dictionary<Texture, Texture2D> stroje = new Dictionary<Texture, Texture2D>();

        public static bool KobietaGracza
        {
            get
            {
                // A forced value from the command line or code overrides everything else.
                if (Wymus >= 0) return Wymus == 1;
                // Otherwise both the RideConfig switch and a stored gender of "K" are needed; a
                // missing preference counts as "M".
                return RideConfig.KobietaModel && PlayerPrefs.GetString("bramevel.gender", "M") == "K";
            }
        }

        // czy ten jeździec ma założony model kobiety
        public static bool JestKobieta(GameObject root)
        {
            // A null root or one without the component counts as not female.
            var p = root != null ? root.GetComponent<PlecModelu>() : null;
            return p != null && p.kobieta;
        }

        // argumenty wiersza poleceń wymuszają płeć modelu
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Argumenty()
        {
            var argv = System.Environment.GetCommandLineArgs();
            // The female flag is checked first, so it wins when both flags are given; this runs
            // before the first scene loads.
            if (System.Array.IndexOf(argv, "-garvoria-kobieta") >= 0) Wymus = 1;
            else if (System.Array.IndexOf(argv, "-garvoria-mezczyzna") >= 0) Wymus = 0;
        }

        // skala Avatara jeźdźca: zapamiętana skala mężczyzny (albo podana), dla kobiety
        // pomnożona przez SkalaBiegu/SkalaRoweru
        public static Vector3 SkalaAvatara(GameObject rider, bool bieg, Vector3 skalaKolarza)
        {
            var p = rider != null ? rider.GetComponent<PlecModelu>() : null;
            // The base is the recorded male Avatar scale when one exists, otherwise the caller's
            // value; e.g. base (1,1,1) for a running woman gives (0.94,0.94,0.94).
            var baza = p != null && p.skalaZap ? p.skalaM : skalaKolarza;
            float k = p != null && p.kobieta ? (bieg ? SkalaBiegu : SkalaRoweru) : 1f;
            return baza * (k * (bieg ? 1f : 1f));
        }

        /// <summary>
        /// Does nothing until Zapamietaj has recorded a scale; BiegaczSetup.Jest picks the running
        /// or bike multiplier.
        /// </summary>
        private void UstawSkale()
        {
            var avatar = transform.Find("Avatar");
            if (avatar != null && skalaZap)
                avatar.localScale = SkalaAvatara(gameObject, BiegaczSetup.Jest(gameObject), skalaM);
        }

        public static string PlecDoSwiata
        {
            get
            {
                // Unlike KobietaGracza, this ignores RideConfig and reports only the forced or
                // stored gender.
                if (Wymus >= 0) return Wymus == 1 ? "K" : "M";
                return PlayerPrefs.GetString("bramevel.gender", "M") == "K" ? "K" : "M";
            }
        }

        // płeć z imienia: kobiece kończą się na A, poza męskimi wyjątkami z listy
        public static bool ImieKobiety(string imie)
        {
            if (string.IsNullOrEmpty(imie)) return false;
            // Only the first word counts, uppercased: "Anna Nowak" gives ANNA, which is female;
            // "Kuba" matches the exception list; "Ja" is too short to count.
            var pierwsze = imie.Trim().Split(' ')[0].ToUpperInvariant();
            return pierwsze.Length > 2
                && pierwsze.EndsWith("A")
                && System.Array.IndexOf(ImionaMeskieNaA, pierwsze) < 0;
        }

        // ręce kobiety: w biegu bez rękawiczek, na rowerze z rękawiczkami
        public static bool RekiKobiety(SkinnedMeshRenderer smr, bool bieg)
        {
            // Acts only on arms already carrying a female mesh, gloved or bare, so male arms are
            // left alone and false is returned.
            if (smr == null || smr.sharedMesh == null || !Zasoby()) return false;
            Mesh ja;
            if (!siatkiK.TryGetValue("Arms", out ja)) return false;
            bool cien  = smr.sharedMesh == ja || smr.sharedMesh == rekiBez;
            if (!cien) return false;
            // If the bare-arm mesh did not load, running keeps the gloved mesh.
            Mesh cel = bieg && rekiBez != null ? rekiBez : ja;
            if (smr.sharedMesh != cel) smr.sharedMesh = cel;
            return true;
        }

        // wszystko załadowane albo nic
        private static bool Zasoby()
        {
            // Later calls return the cached outcome without touching Resources.
            if (szukane) return sa;
            szukane = true;
            foreach (var c in Czesci)
            {
                var m = Resources.Load<Mesh>("Kobieta/K_" + c);
                // Any missing part mesh aborts the whole load, even though meshes loaded before it
                // stay in siatkiK.
                if (m == null) { Debug.LogWarning("[kobieta] brak Resources/Kobieta/K_" + c + " — zostaje mężczyzna"); return sa = false; }
                siatkiK[c] = m;
            }
            // The bun and bare arms are optional; null here does not fail the load.
            siatkaKoka = Resources.Load<Mesh>("Kobieta/K_Kok");
            rekiBez = Resources.Load<Mesh>("Kobieta/K_Arms_bez");
            foreach (var nazwa in new[] { "URP_M_Skin_K", "URP_M_Skin_K_Glowa", "URP_M_Clothes_K",
                                          "URP_M_Eyes_K", "URP_M_Eyes_Glass_K", "URP_M_Sunglasses_K",
                                          "URP_K_Wlosy" })
            {
                var mat = Resources.Load<Material>(Res + nazwa);
                if (mat == null) { Debug.LogWarning("[kobieta] brak materiału " + nazwa); return sa = false; }
                matK[nazwa] = mat;
            }
            var sz = Resources.Load<TextAsset>("Kobieta/szkielet");
            if (sz == null) { Debug.LogWarning("[kobieta] brak szkielet.txt"); return sa = false; }
            foreach (var w in sz.text.Split('\n'))
            {
                // Empty lines and lines starting with '#' are skipped; Trim afterwards also
                // removes a trailing '\r'.
                if (w.Length == 0 || w[0] == '#') continue;
                var p = w.Trim().Split(';');
                // Lines with fewer than four fields are ignored; a line such as name;0.1;0;-0.02
                // maps the bone name to that vector.
                if (p.Length < 4) continue;
                // A non-numeric field makes float.Parse throw; szukane is already set, so later
                // calls return sa as false.
                szkielet[p[0]] = new Vector3(
                    float.Parse(p[1], CultureInfo.InvariantCulture),
                    float.Parse(p[2], CultureInfo.InvariantCulture),
                    float.Parse(p[3], CultureInfo.InvariantCulture));
            }
            // A file with no usable lines counts as a failed load.
            return sa = szkielet.Count > 0;
        }

        // siatka kasku kobiety
        public static Mesh KaskSzosowy => Zasoby() && siatkiK.TryGetValue("Helmet", out var m) ? m : null;

        // materiał prefabu -> wersja kobiety (głowa ma osobny materiał skóry)
        private static Material MaterialK(string czesc, Material m)
        {
            if (m == null) return null;
            var n = m.name;
            string c = null;
            // "M_Eyes_Glass" must be tested before "M_Eyes", which it contains. A material
            // matching none of these, or whose replacement is not loaded, is returned unchanged.
            if      (n.Contains("M_Eyes_Glass"))  c = "URP_M_Eyes_Glass_K";
            else if (n.Contains("M_Eyes"))        c = "URP_M_Eyes_K";
            else if (n.Contains("M_Sunglasses"))  c = "URP_M_Sunglasses_K";
            else if (n.Contains("M_Skin"))        c = czesc == "Male_Head" ? "URP_M_Skin_K_Glowa" : "URP_M_Skin_K";
            else if (n.Contains("M_Clothes"))     c = "URP_M_Clothes_K";
            return c != null && matK.TryGetValue(c, out var km) ? km : m;
        }

        // naKobiete: true -> model kobiety, false -> wraca do mężczyzny; zwraca, czy coś zmieniono
        public static bool Ustaw(GameObject root, bool naKobiete)
        {
            if (root == null) return false;
            // Only a rider with this exact hierarchy can be changed.
            var man = root.transform.Find("Avatar/SK_Male_Cyclist_A-Pose");
            if (man == null) return false;
            var p = root.GetComponent<PlecModelu>();
            if (p == null)
            {
                // Without the component nothing was ever swapped, so a male request has nothing to
                // undo.
                if (!naKobiete) return false;
                if (!Zasoby()) return false;
                p = root.AddComponent<PlecModelu>();
            }
            // A female request without assets falls back to male.
            if (naKobiete && !Zasoby()) naKobiete = false;
            // The snapshot is taken once, while the model is still male, and every later swap
            // reuses it.
            if (!p.zapamietane) p.Zapamietaj(man);
            if (p.kobieta == naKobiete) return false;
            if (naKobiete) p.NaKobiete(man); else p.NaMezczyzne();
            // The flag is set before UstawSkale because SkalaAvatara reads it to choose the
            // multiplier.
            p.kobieta = naKobiete;
            p.UstawSkale();
            var an = root.GetComponent<BiegaczAnimator>();
            // After a real change, ZapomnijWiazanie is called on the animator and BiegGarderoba
            // refreshes hands and headwear; none of this runs when nothing changed.
            if (an != null) an.ZapomnijWiazanie();
            BiegGarderoba.OdswiezRece(root);
            BiegGarderoba.OdswiezNakrycie(root);
            Debug.Log("[kobieta] " + root.name + ": " + (naKobiete ? "kobieta" : "kolarz"));
            return true;
        }

        private void Zapamietaj(Transform man)
        {
            var r = new List<SkinnedMeshRenderer>();
            var s = new List<Mesh>();
            var m = new List<Material>();
            var il = new List<int>();
            foreach (var smr in man.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Only direct children named in Czesci are recorded, in the order the hierarchy
                // returns them.
                if (smr.transform.parent != man) continue;   // tylko bezpośrednie dzieci
                if (System.Array.IndexOf(Czesci, smr.name) < 0) continue;
                r.Add(smr);
                s.Add(smr.sharedMesh);
                var mt = smr.sharedMaterials;
                // For Arms the stored male mesh comes from BiegGarderoba.RekiZRekawiczkami, while
                // the materials still come from the current renderer.
                if (smr.name == "Arms") s[s.Count - 1] = BiegGarderoba.RekiZRekawiczkami(smr.sharedMesh);
                m.AddRange(mt);
                il.Add(mt.Length);
            }
            rend = r.ToArray(); siatkaM = s.ToArray(); matM = m.ToArray(); matIle = il.ToArray();
            var k = new List<Transform>();
            var pm = new List<Vector3>();
            var pk = new List<Vector3>();
            // Without assets no bones are recorded, leaving the bone arrays empty.
            if (Zasoby())
            foreach (var t in man.GetComponentsInChildren<Transform>(true))
            {
                if (!szkielet.TryGetValue(t.name, out var poz)) continue;
                // The pelvis is skipped even when the file lists it.
                if (t.name == "Pelvis") continue;   // miednica zostaje z prefabu
                k.Add(t); pm.Add(t.localPosition); pk.Add(poz);
            }
            kosc = k.ToArray(); pozM = pm.ToArray(); pozK = pk.ToArray();
            var avatar = man.parent;
            // The scale is recorded only when the parent is named Avatar; otherwise skalaZap stays
            // false and UstawSkale does nothing.
            if (avatar != null && avatar.name == "Avatar") { skalaM = avatar.localScale; skalaZap = true; }
            zapamietane = true;
        }

        private void NaKobiete(Transform man)
        {
            // kask z siatką HelmetTT zostaje bez zmian
            int idx = 0;
            for (int i = 0; i < rend.Length; i++)
            {
                var smr = rend[i];
                int ile = matIle[i];
                // A HelmetTT helmet keeps its mesh and materials, but idx still advances so later
                // parts read the right slice of matM.
                bool kaskTT = smr != null && smr.name == "Helmet" && smr.sharedMesh != null && smr.sharedMesh.name == "HelmetTT";
                Mesh km;
                if (!kaskTT && smr != null && siatkiK.TryGetValue(smr.name, out km))
                {
                    smr.sharedMesh = km;
                    // Bounds follow the new mesh so culling matches the swapped geometry.
                    smr.localBounds = km.bounds;
                    var mt = smr.sharedMaterials;
                    // The female mesh may have more submeshes than the part has recorded
                    // materials; extra slots reuse the renderer's last current material, and every
                    // slot goes through MaterialK.
                    var nowe = new Material[km.subMeshCount];
                    for (int s = 0; s < nowe.Length; s++)
                        nowe[s] = MaterialK(smr.name, s < ile
                            ? matM[idx + s]
                            : mt.Length > 0 ? mt[mt.Length - 1] : null);
                    smr.sharedMaterials = nowe;
                }
                idx += ile;
            }
            for (int i = 0; i < kosc.Length; i++)
                if (kosc[i] != null) kosc[i].localPosition = pozK[i];
            if (siatkaKoka != null)
            {
                // The bun is created once and kept; later swaps only enable or disable it.
                if (kok == null)
                {
                    // kok obok Male_Head, na tych samych kościach
                    SkinnedMeshRenderer glowa = null;
                    foreach (var smr in rend)
                        if (smr != null && smr.name == "Male_Head") glowa = smr;
                    if (glowa != null)
                    {
                        var go = new GameObject("Kok");
                        go.layer = glowa.gameObject.layer;
                        go.transform.SetParent(glowa.transform.parent, false);
                        go.transform.localPosition = glowa.transform.localPosition;
                        go.transform.localRotation = glowa.transform.localRotation;
                        go.transform.localScale = glowa.transform.localScale;
                        kok = go.AddComponent<SkinnedMeshRenderer>();
                        // Sharing the head's bones and root bone makes the bun deform with the
                        // head.
                        kok.bones = glowa.bones;
                        kok.rootBone = glowa.rootBone;
                        kok.sharedMesh = siatkaKoka;
                        kok.localBounds = siatkaKoka.bounds;
                        kok.updateWhenOffscreen = glowa.updateWhenOffscreen;
                        kok.shadowCastingMode = glowa.shadowCastingMode;
                        kok.sharedMaterial = matK["URP_K_Wlosy"];
                    }
                }
                if (kok != null) kok.enabled = true;   // LateUpdate chowa go pod kaskiem
            }
        }

        private void NaMezczyzne()
        {
            int idx = 0;
            for (int i = 0; i < rend.Length; i++)
            {
                var smr = rend[i];
                int ile = matIle[i];
                bool kaskTT = smr != null && smr.name == "Helmet" && smr.sharedMesh != null && smr.sharedMesh.name == "HelmetTT";
                // Parts whose recorded male mesh is null keep whatever they have.
                if (!kaskTT && smr != null && siatkaM[i] != null)
                {
                    smr.sharedMesh = siatkaM[i];
                    smr.localBounds = siatkaM[i].bounds;
                    // Restores exactly the recorded number of materials from matM.
                    var nowe = new Material[ile];
                    for (int s = 0; s < ile; s++) nowe[s] = matM[idx + s];
                    smr.sharedMaterials = nowe;
                }
                idx += ile;
            }
            for (int i = 0; i < kosc.Length; i++)
                if (kosc[i] != null) kosc[i].localPosition = pozM[i];
            // The bun is only hidden, so a later switch back reuses it.
            if (kok != null) kok.enabled = false;
        }

        // przywraca kościom pozycje lokalne kobiety
        public void PrzywrocKosci()
        {
            // Public so callers can put female bone positions back after something else has moved
            // the bones.
            if (!kobieta || kosc == null) return;
            for (int i = 0; i < kosc.Length; i++)
                if (kosc[i] != null) kosc[i].localPosition = pozK[i];
        }

        // kok widoczny tylko bez kasku; pozycje kości kobiety przywracane po Animatorze,
        // gdy kość kontrolna (Thigh_L) odjechała od pozycji kobiety
        private void LateUpdate()
        {
            if (!kobieta) return;
            if (kok != null)
            {
                // The helmet renderer is searched for only while the cached reference is null.
                if (kask == null)
                    foreach (var smr in rend)
                        if (smr != null && smr.name == "Helmet") kask = smr;
                bool jestKask = kask != null && kask.enabled && kask.gameObject.activeInHierarchy
                                && kask.sharedMesh != null;
                // Writes enabled only when it must change.
                if (kok.enabled == jestKask) kok.enabled = !jestKask;
            }
            if (kosc == null || kosc.Length == 0) return;
            if (udo == null)
                for (int i = 0; i < kosc.Length; i++)
                    if (kosc[i] != null && kosc[i].name == "Thigh_L") { udo = kosc[i]; break; }
            int i0 = udo != null ? System.Array.IndexOf(kosc, udo) : -1;
            // If Thigh_L still sits at its female position, within a squared distance of 1e-10,
            // the bones are assumed untouched and the loop is skipped. If Thigh_L is not among the
            // bones, i0 is -1 and all bones are rewritten every frame.
            if (i0 >= 0 && (udo.localPosition - pozK[i0]).sqrMagnitude < 1e-10f) return;
            for (int i = 0; i < kosc.Length; i++)
                if (kosc[i] != null) kosc[i].localPosition = pozK[i];
        }

        // tekstura stroju przemalowana materiałem StrojKobiety; kopie trzymane w pamięci podręcznej
        public static Texture StrojKobiety(Texture src)
        {
            // The default outfit is loaded lazily and returned for a null source or a missing
            // remap material.
            if (domyslny == null) domyslny = Resources.Load<Texture2D>("Kobieta/T_Clothes_D_Bramevel_K");
            if (src == null) return domyslny;
            // A cached copy is reused unless it has since been destroyed.
            if (stroje.TryGetValue(src, out var gotowe) && gotowe != null) return gotowe;
            if (remap == null)
            {
                var mr = Resources.Load<Material>("Kobieta/StrojKobiety");
                if (mr == null) { Debug.LogWarning("[kobieta] brak Resources/Kobieta/StrojKobiety — strój domyślny"); return domyslny; }
                // Blits use an instance copy of the loaded material.
                remap = new Material(mr);
            }
            // The output is always 1024 by 1024, whatever the source size, drawn through the remap
            // material.
            var tmp = RenderTexture.GetTemporary(1024, 1024, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(src, tmp, remap);
            // ReadPixels reads from the active render texture, so the previous one is saved and
            // restored around it.
            var stara = RenderTexture.active;
            RenderTexture.active = tmp;
            var kop = new Texture2D(1024, 1024, TextureFormat.RGBA32, true)
            { name = src.name + " (kobieta)", wrapMode = TextureWrapMode.Clamp, anisoLevel = 4 };
            kop.ReadPixels(new Rect(0, 0, 1024, 1024), 0, 0);
            // Apply(true) also builds the mipmaps requested when the texture was created.
            kop.Apply(true);
            RenderTexture.active = stara;
            RenderTexture.ReleaseTemporary(tmp);
            stroje[src] = kop;
            return kop;
        }

        /// <summary>
        /// Removes and destroys the cached copy; a texture returned earlier by StrojKobiety must
        /// not be used after this.
        /// </summary>
        public static void Zapomnij(Texture src)
        {
            if (src != null && stroje.TryGetValue(src, out var kop))
            {
                stroje.Remove(src);
                if (kop != null) Object.Destroy(kop);
            }
        }
    }
}
