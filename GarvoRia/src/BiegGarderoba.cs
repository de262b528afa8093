/*
 * Dresses a character model found at Avatar/SK_Male_Cyclist_A-Pose with glasses, headwear, shoes,
 * socks and gloveless arms. Each part comes either from a built-in variant in the Okulary, Glowa
 * and Buty tables or from a remote item resolved through PrzedmiotyZdalne. Static entry points
 * such as Ustaw, UstawKolarzOpaska and Odswiez(GameObject) normalise ids, store them in the
 * serialized fields of a component on the object and then call the instance Odswiez, which runs
 * one routine per slot. Each routine finds factory renderers by name, creates helper objects
 * (OkularyBieg, ButyBieg, Glowa, GlowaP, OkularyP) on first need and switches visibility between
 * factory and generated parts. Generated materials are copies of one template taken from the
 * factory sunglasses, and they and the loaded meshes are cached statically by name, so every model
 * shares them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Garderoba biegacza: okulary, nakrycie głowy, buty i skarpetki zakładane
    /// na model postaci (wbudowane warianty albo przedmioty zdalne).
    /// Kolarz dostaje tylko nakrycie głowy (kolarzOpaska).
    /// </summary>
    public class BiegGarderoba : MonoBehaviour
    {
        public const string KeyOkulary = "bramevel.garage.okulary";  // "" | "czarne" | "biale" | "lustro:niebieskie" | "lustro:czerwone" | "bez"
        public const string KeyGlowa = "bramevel.garage.glowa";      // "" | "omius:czarny" | "omius:bialy" | "opaska:czarny" | "opaska:bialy" | "opaska:limonka" | "czapka:czarny" | "czapka:bialy" | "czapka:limonka" | "daszek:czarny" | "daszek:bialy" | "daszek:limonka"
        public const string KeyButy = "bramevel.garage.buty";
        public const string KeySkarpety = "bramevel.garage.skarpety";

        /// <summary>
        /// Current selections per slot, already normalised by Ustaw or UstawKolarzOpaska: either an
        /// id from the matching table, a remote item id, or "" for the default. kolarzOpaska is
        /// used in place of glowa whenever BiegaczSetup.Jest reports that the object is not a
        /// runner.
        /// </summary>
        [SerializeField] string okulary = "";
        [SerializeField] string glowa = "";
        [SerializeField] string buty = "";
        [SerializeField] string skarpety = "";
        [SerializeField] string kolarzOpaska = "";

        // wspólne kolory wariantów
        static readonly Color Czarny = new Color(0.05f, 0.05f, 0.055f);
        static readonly Color Bialy = new Color(0.9f, 0.9f, 0.88f);
        static readonly Color Limonka = new Color(0.808f, 0.969f, 0.078f);
        static readonly Color Pomarancz = new Color(1f, 0.42f, 0.1f);
        static readonly Color Niebieski = new Color(0.13f, 0.36f, 0.92f);

        /// <summary>
        /// One selectable built-in option: id is the value stored in the fields above, label is the
        /// display text, and probka is a swatch colour. An alpha of 0 marks the "none" entries.
        /// </summary>
        public struct Wariant
        {
            public string id;
            public string label;
            public Color probka;
        }

        /// <summary>
        /// Index 0 of each table holds the "" id, and Etykieta falls back to that entry's label for
        /// any id it cannot resolve.
        /// </summary>
        public static readonly Wariant[] Okulary =
        {
            // domyślne: złote szkła (takie mają modele) — "" znaczy „zestaw fabryczny"
            new Wariant{id = "",                 label = "LUSTRO ZŁOTE",       probka = new Color(1f, 0.74f, 0.18f)},
            new Wariant{id = "czarne",           label = "CZARNE",             probka = new Color(0.08f, 0.08f, 0.09f)},
            new Wariant{id = "biale",            label = "BIAŁA OPRAWKA",      probka = Bialy},
            new Wariant{id = "lustro:niebieskie",label = "LUSTRO NIEBIESKIE",  probka = new Color(0.2f, 0.45f, 0.95f)},
            new Wariant{id = "lustro:czerwone",  label = "LUSTRO CZERWONE",    probka = new Color(0.92f, 0.16f, 0.12f)},
            new Wariant{id = "bez",              label = "BEZ OKULARÓW",       probka = new Color(0f, 0f, 0f, 0f)},
        };

        public static readonly Wariant[] Glowa =
        {
            new Wariant{id = "",            label = "BEZ NAKRYCIA GŁOWY",  probka = new Color(0f, 0f, 0f, 0f)},
            new Wariant{id = "omius:czarny", label = "OPASKA OMIUS CZARNA", probka = Czarny},
            new Wariant{id = "omius:bialy", label = "OPASKA OMIUS BIAŁA",   probka = Bialy},
            new Wariant{id = "opaska:czarny", label = "OPASKA CZARNA",      probka = Czarny},
            new Wariant{id = "opaska:bialy", label = "OPASKA BIAŁA",        probka = Bialy},
            new Wariant{id = "opaska:limonka", label = "OPASKA LIMONKOWA",  probka = Limonka},
            new Wariant{id = "czapka:czarny", label = "CZAPKA CZARNA",      probka = Czarny},
            new Wariant{id = "czapka:bialy", label = "CZAPKA BIAŁA",        probka = Bialy},
            new Wariant{id = "czapka:limonka", label = "CZAPKA LIMONKOWA",  probka = Limonka},
            new Wariant{id = "daszek:czarny", label = "DASZEK CZARNY",      probka = Czarny},
            new Wariant{id = "daszek:bialy", label = "DASZEK BIAŁY",        probka = Bialy},
            new Wariant{id = "daszek:limonka", label = "DASZEK LIMONKOWY",  probka = Limonka},
        };

        public static readonly Wariant[] Buty =
        {
            new Wariant{id = "",             label = "W KOLORACH STROJU",      probka = new Color(0.55f, 0.55f, 0.58f)},
            new Wariant{id = "biale",        label = "BIAŁE",                  probka = Bialy},
            new Wariant{id = "czarne",       label = "CZARNE Z BIAŁĄ PIANKĄ",  probka = Czarny},
            new Wariant{id = "cale_czarne",  label = "CAŁE CZARNE",            probka = new Color(0.02f, 0.02f, 0.025f)},
            new Wariant{id = "limonka",      label = "LIMONKOWE",              probka = Limonka},
            new Wariant{id = "pomaranczowe", label = "POMARAŃCZOWE",           probka = Pomarancz},
            new Wariant{id = "niebieskie",   label = "NIEBIESKIE",             probka = Niebieski},
        };

        // ── opaska OMIUS ─────────────────────────────────────────────────────
        public const string IdOmiusCzarna = "omius:czarny";
        public const string IdOmiusBiala = "omius:bialy";

        /// Identyfikator opaski OMIUS (omius:<wariant>).
        public static bool JestOmius(string id) =>
            id != null && id.StartsWith("omius:");

        /// Normalizacja względem listy wbudowanej: stare "opaska:omius" -> IdOmiusCzarna,
        /// '' / nierozpoznane -> "".
        public static string Norm(string id, Wariant[] lista)
        {
            if (string.IsNullOrEmpty(id)) return "";
            if (id == "opaska:omius") id = IdOmiusCzarna;
            foreach (Wariant w in lista) if (w.id == id) return id;
            return "";
        }

        /// Normalizacja z przepuszczeniem przedmiotów zdalnych.
        public static string NormP(string id, Wariant[] lista)
        {
            if (!PrzedmiotyZdalne.JestZdalny(id)) return Norm(id, lista);
            return id;
        }

        /// Nazwa do wyświetlenia (dymek, wybór) — też przedmiotów zdalnych.
        public static string Etykieta(string id, Wariant[] lista)
        {
            if (PrzedmiotyZdalne.JestZdalny(id))
            {
                string n = PrzedmiotyZdalne.Nazwa(id);
                if (n != null) return n;
            }
            id = Norm(id, lista);
            foreach (Wariant w in lista) if (w.id == id) return w.label;
            return lista[0].label;
        }

        /// <summary>
        /// Four-argument form: passes null for socks, which leaves the stored sock selection
        /// unchanged.
        /// </summary>
        public static void Ustaw(GameObject rider, string okulary, string glowa, string buty)
        {
            Ustaw(rider, okulary, glowa, buty, null);
        }

        /// <summary>
        /// Adds the component on first use, then normalises the three table-backed slots and
        /// refreshes the whole outfit in one pass. A null rider is ignored.
        /// </summary>
        public static void Ustaw(GameObject rider, string okulary, string glowa, string buty, string skarpety)
        {
            if (rider == null) return;
            BiegGarderoba g = rider.GetComponent<BiegGarderoba>();
            if (g == null) g = rider.AddComponent<BiegGarderoba>();
            g.okulary = NormP(okulary, Okulary);
            g.glowa = NormP(glowa, Glowa);
            g.buty = NormP(buty, Buty);
            // skarpetki: null = zostaw bez zmian; tylko przedmiot zdalny, inaczej ""
            if (skarpety != null)
                g.skarpety = PrzedmiotyZdalne.JestZdalny(skarpety) ? skarpety : "";
            // Applies the new selection right away. Without this call the fields would change but
            // the model would stay as it was until the next refresh.
            g.Odswiez();
        }

        /// Świeże assety zdalnych przedmiotów → odśwież wszystkie biegacze.
        void OnEnable()
        {
            // The static flag makes the first enabled instance subscribe the static PoWczytaniu
            // handler exactly once. That handler then serves every instance.
            if (sluchaWczytan) return;
            sluchaWczytan = true;
            PrzedmiotyZdalne.Wczytano += PoWczytaniu;
        }

        /// <summary>
        /// Runs when a remote item's assets arrive. It scans all components, inactive ones
        /// included, and refreshes only those that hold the loaded id in one of their five slots.
        /// Those models can then swap placeholders for the real meshes.
        /// </summary>
        static void PoWczytaniu(string id)
        {
            foreach (BiegGarderoba g in FindObjectsByType<BiegGarderoba>(FindObjectsInactive.Include))
                if (g != null && (g.okulary == id || g.glowa == id || g.buty == id || g.skarpety == id || g.kolarzOpaska == id))
                    g.Odswiez();
        }

        /// <summary>
        /// Returns a definition only for remote ids, and null for built-in or empty ids.
        /// PrzedmiotyZdalne.Def is therefore never queried with table ids.
        /// </summary>
        static PrzedmiotDef DefP(string id) =>
            PrzedmiotyZdalne.JestZdalny(id) ? PrzedmiotyZdalne.Def(id) : null;

        /// Zdalny kask z szybką (zastępuje okulary). Gdy definicja jeszcze
        /// nie wczytana, decyduje wpis z listy przedmiotów.
        public static bool KaskZSzybka(string id)
        {
            if (!PrzedmiotyZdalne.JestZdalny(id)) return false;
            PrzedmiotDef d = PrzedmiotyZdalne.Def(id);
            if (d != null) return d.slot == SlotPrzedmiotu.Kask && d.zSzybka;
            PrzedmiotyZdalne.Wpis w = PrzedmiotyZdalne.WpisDla(id);
            return w != null && w.Slot == SlotPrzedmiotu.Kask && w.z_szybka != 0;
        }

        /// Tekstura deseniu skarpet gracza albo null gdy nie ma deseniu
        /// (brak garderoby / skarpetki „bez" / przedmiot nie jest skarpetami).
        public static Texture2D TeksturaSkarpet(GameObject root)
        {
            BiegGarderoba g = root != null ? root.GetComponent<BiegGarderoba>() : null;
            if (g == null || string.IsNullOrEmpty(g.skarpety)) return null;
            PrzedmiotDef d = DefP(g.skarpety);
            return d != null && d.slot == SlotPrzedmiotu.Skarpety ? d.tekstura : null;
        }

        /// Ta sama dekoracja w wariancie dla modelu kobiecego.
        /// null gdy skarpety „bez" / definicja bez wariantu.
        public static Texture2D TeksturaSkarpetK(GameObject root)
        {
            BiegGarderoba g = root != null ? root.GetComponent<BiegGarderoba>() : null;
            if (g == null || string.IsNullOrEmpty(g.skarpety)) return null;
            PrzedmiotDef d = DefP(g.skarpety);
            return d != null && d.slot == SlotPrzedmiotu.Skarpety ? d.teksturaK : null;
        }

        /// Odświeża garderobę danego obiektu; biegaczowi bez komponentu go dokłada.
        public static void Odswiez(GameObject rider)
        {
            if (rider == null) return;
            BiegGarderoba g = rider.GetComponent<BiegGarderoba>();
            if (g == null)
            {
                if (!BiegaczSetup.Jest(rider)) return;
                g = rider.AddComponent<BiegGarderoba>();
            }
            g.Odswiez();
        }

        /// <summary>
        /// Every slot routine needs the model transform at this fixed path. Without it nothing is
        /// changed.
        /// </summary>
        public void Odswiez()
        {
            Transform man = transform.Find("Avatar/SK_Male_Cyclist_A-Pose");
            if (man == null) return;
            // biegacz nosi nakrycie głowy z garderoby, kolarz — kolarzOpaska
            bool bieg = BiegaczSetup.Jest(gameObject);
            // Runners use their garderoba headwear, while riders use kolarzOpaska. A null
            // kolarzOpaska is treated as no headwear.
            string glowaWybor = bieg ? glowa : (kolarzOpaska ?? "");
            // kask z szybką u kolarza zastępuje okulary
            OdswiezOkulary(man, !bieg && KaskZSzybka(glowaWybor) ? "bez" : okulary);
            OdswiezGlowe(man, glowaWybor);
            // zdalne nakrycie kolarza: fabryczny kask widoczny tylko, gdy definicja jeszcze nie wczytana
            if (!bieg && PrzedmiotyZdalne.JestZdalny(glowaWybor))
                PokazKaskModelu(man, DefP(glowaWybor) == null);
            OdswiezButy(man, bieg);
            // Always passes true, so the gloveless Arms mesh is applied to runners and riders
            // alike, subject to the mesh checks in OdswiezRece.
            OdswiezRece(man, true);
            OdswiezSkarpety(man);
        }

        /// Pokazuje albo chowa fabryczny kask modelu (renderer „Helmet").
        static void PokazKaskModelu(Transform man, bool widoczny)
        {
            // Writes enabled only when it differs. The search includes inactive children.
            foreach (SkinnedMeshRenderer smr in man.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (smr.name == "Helmet" && smr.enabled != widoczny) smr.enabled = widoczny;
        }

        /// Nakrycie głowy kolarza: opaska OMIUS albo przedmiot zdalny;
        /// inny identyfikator = bez nakrycia.
        public static void UstawKolarzOpaska(GameObject rider, string id)
        {
            if (rider == null) return;
            id = JestOmius(id) || PrzedmiotyZdalne.JestZdalny(id) ? id : "";
            BiegGarderoba g = rider.GetComponent<BiegGarderoba>();
            if (g == null)
            {
                if (id == "") return;
                g = rider.AddComponent<BiegGarderoba>();
            }
            g.kolarzOpaska = id;
            g.Odswiez();
        }

        /// Czy kolarz ma ustawione własne nakrycie głowy.
        public static bool KolarzWOpasce(GameObject rider)
        {
            BiegGarderoba g = rider != null ? rider.GetComponent<BiegGarderoba>() : null;
            return g != null && !string.IsNullOrEmpty(g.kolarzOpaska);
        }

        /// Tylko odświeża nakrycie głowy (bez reszty garderoby).
        public static void OdswiezNakrycie(GameObject root)
        {
            BiegGarderoba g = root != null ? root.GetComponent<BiegGarderoba>() : null;
            if (g == null) return;
            Transform man = root.transform.Find("Avatar/SK_Male_Cyclist_A-Pose");
            if (man == null) return;
            g.OdswiezGlowe(man, BiegaczSetup.Jest(root) ? g.glowa : (g.kolarzOpaska ?? ""));
        }

        // ── ręce: bez rękawiczek (podmiana siatki Arms) ──
        static Mesh rekiBez, rekiOryg;
        static bool rekiSzukane;

        /// Dla siatki „bez rękawiczek" zwraca zapamiętany oryginał, dla innych — tę samą siatkę.
        public static Mesh RekiZRekawiczkami(Mesh m)
        {
            return m != null && m == rekiBez && rekiOryg != null ? rekiOryg : m;
        }

        /// Zakłada ręce bez rękawiczek na model danego obiektu.
        public static void OdswiezRece(GameObject root)
        {
            Transform man = root != null ? root.transform.Find("Avatar/SK_Male_Cyclist_A-Pose") : null;
            if (man != null) OdswiezRece(man, true);
        }

        /// <summary>
        /// The gloveless mesh is loaded from Resources once per session. rekiSzukane stays true
        /// even when the load fails, so the warning is logged a single time and later calls return
        /// immediately.
        /// </summary>
        static void OdswiezRece(Transform man, bool bieg)
        {
            if (!rekiSzukane)
            {
                rekiSzukane = true;
                rekiBez = Resources.Load<Mesh>("Postac/Arms_bez_rekawiczek");
                if (rekiBez == null)
                    Debug.LogWarning("[garderoba] brak Resources/Postac/Arms_bez_rekawiczek — biegacz w rękawiczkach");
            }
            if (rekiBez == null) return;
            foreach (SkinnedMeshRenderer rek in man.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Only renderers named "Arms" with a mesh are handled, and PlecModelu.RekiKobiety
                // can exclude a renderer from both the swap and the restore.
                if (rek.name != "Arms" || rek.sharedMesh == null || PlecModelu.RekiKobiety(rek, bieg)) continue;
                if (bieg)
                {
                    // podmiana tylko przy zgodnej liczbie wierzchołków i kości
                    if (rek.sharedMesh != rekiBez && rek.sharedMesh.vertexCount == rekiBez.vertexCount
                        && rek.bones != null && rek.bones.Length == rekiBez.bindposes.Length)
                    {
                        // rekiOryg is static and records the first original seen. Every model
                        // therefore restores to that single mesh.
                        if (rekiOryg == null) rekiOryg = rek.sharedMesh;
                        rek.sharedMesh = rekiBez;
                    }
                }
                else if (rek.sharedMesh == rekiBez && rekiOryg != null)
                {
                    rek.sharedMesh = rekiOryg;
                }
            }
        }

        // ── skarpetki: deseń nakładany na materiał stroju nóg (Legs) ──
        void OdswiezSkarpety(Transform man)
        {
            // model kobiecy: najpierw wariant kobiecy deseniu, inaczej męska tekstura przerobiona
            bool kobieta = PlecModelu.JestKobieta(gameObject);
            Texture tex = null;                       // null = deseń stroju z innych części
            Texture2D tk = kobieta ? TeksturaSkarpetK(gameObject) : null;
            Texture2D t = TeksturaSkarpet(gameObject);
            if (tk != null) tex = tk;
            else if (t != null) tex = kobieta ? PlecModelu.StrojKobiety(t) : t;
            foreach (SkinnedMeshRenderer r in man.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (r.name != "Legs") continue;
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null || !m.name.Contains("M_Clothes") || !m.name.Contains("(garaz)")) continue;
                    // With no sock pattern, the Legs get the outfit texture of another body part
                    // back. StrojZInnych runs once per matching material, and if it finds nothing
                    // the material keeps its current texture.
                    Texture target = tex != null ? tex : StrojZInnych(man);
                    if (target != null && m.mainTexture != target) m.mainTexture = target;
                }
            }
        }

        /// Tekstura stroju z innej części modelu (poza Legs i Helmet) — przywraca
        /// nogawki, gdy skarpetki nie mają deseniu.
        static Texture StrojZInnych(Transform man)
        {
            foreach (SkinnedMeshRenderer r in man.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (r.name == "Legs" || r.name == "Helmet") continue;
                foreach (Material m in r.sharedMaterials)
                    if (m != null && m.name.Contains("M_Clothes") && m.name.Contains("(garaz)") && m.mainTexture != null)
                        return m.mainTexture;
            }
            return null;
        }

        // ── buty na biegu: fabryczny but (Shoes) wygaszony, zamiast niego siatka „ButyBieg" ──
        static Mesh siatkaButow;
        static bool butySzukane;
        /// <summary>
        /// Height in world units, scaled by the model's lossy Y scale in Podnies, by which the
        /// model is raised while running shoes are shown.
        /// </summary>
        public const float StosButow = 0.027f;   // podnosi model o różnicę wysokości podeszew

        /// <summary>
        /// Finds the factory "Shoes" renderer and a sibling "ButyBieg". The sibling is created on
        /// first use with the same bones and transform, so it skins identically. A remote shoe mesh
        /// is used when it fits; otherwise the built-in running mesh gets colour materials chosen
        /// from the buty id.
        /// </summary>
        void OdswiezButy(Transform man, bool bieg)
        {
            SkinnedMeshRenderer fabrycznyBut = null;
            foreach (SkinnedMeshRenderer smr in man.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (smr.name == "Shoes") { fabrycznyBut = smr; break; }
            if (fabrycznyBut == null) return;
            Transform srodek = fabrycznyBut.transform.parent != null
                ? fabrycznyBut.transform.parent.Find("ButyBieg") : null;
            SkinnedMeshRenderer butNaBieg = srodek != null
                ? srodek.GetComponent<SkinnedMeshRenderer>() : null;
            if (!butySzukane)
            {
                butySzukane = true;
                siatkaButow = Resources.Load<Mesh>("BiegButy/buty");
                if (siatkaButow == null)
                    Debug.LogWarning("[garderoba] brak Resources/BiegButy/buty — biegacz w butach z modelu");
            }
            // buty biegowe tylko na biegu; poza biegiem fabryczny but + schowanie „ButyBieg"
            if (!bieg || siatkaButow == null || siatkaButow.bindposes.Length != fabrycznyBut.bones.Length)
            {
                if (butNaBieg != null && butNaBieg.enabled) butNaBieg.enabled = false;
                if (!fabrycznyBut.enabled) fabrycznyBut.enabled = true;
                Podnies(man, false);
                return;
            }
            if (butNaBieg == null)
            {
                // „ButyBieg" jako rodzeństwo „Shoes", z tym samym transformem i kośćmi
                Transform rodzic = fabrycznyBut.transform.parent;
                GameObject but = new GameObject("ButyBieg") { layer = fabrycznyBut.gameObject.layer };
                but.transform.SetParent(rodzic, false);
                but.transform.localPosition = fabrycznyBut.transform.localPosition;
                but.transform.localRotation = fabrycznyBut.transform.localRotation;
                but.transform.localScale = fabrycznyBut.transform.localScale;
                butNaBieg = but.AddComponent<SkinnedMeshRenderer>();
                butNaBieg.sharedMesh = siatkaButow;
                butNaBieg.bones = fabrycznyBut.bones;
                butNaBieg.rootBone = fabrycznyBut.rootBone;
                Bounds wide = fabrycznyBut.localBounds;
                // localBounds is a fixed culling box for this renderer. Widening the copied
                // factory box by 0.1 on each axis covers a mesh whose shape differs from the
                // factory shoe.
                wide.Expand(0.1f);
                butNaBieg.localBounds = wide;
                butNaBieg.quality = fabrycznyBut.quality;
                butNaBieg.updateWhenOffscreen = fabrycznyBut.updateWhenOffscreen;
                butNaBieg.shadowCastingMode = fabrycznyBut.shadowCastingMode;

                butNaBieg.receiveShadows = fabrycznyBut.receiveShadows;
            }
            PrzedmiotDef def = DefP(buty);
            if (def != null && def.slot == SlotPrzedmiotu.Buty)
            {
                bool koButy = PlecModelu.JestKobieta(gameObject);
                Mesh bs = def.Siatka(koButy);
                Material[] bm = def.Materialy(koButy);
                // zdalna siatka musi pasować do kości modelu, inaczej buty wbudowane
                if (bs != null && bs.bindposes.Length == fabrycznyBut.bones.Length && bm != null && bm.Length > 0)
                {
                    if (butNaBieg.sharedMesh != bs) butNaBieg.sharedMesh = bs;
                    butNaBieg.sharedMaterials = bm;
                    if (!butNaBieg.enabled) butNaBieg.enabled = true;
                    if (fabrycznyBut.enabled) fabrycznyBut.enabled = false;
                    Podnies(man, true);
                    return;
                }
                Debug.LogWarning("[garderoba] buty " + buty + ": siatka nie pasuje do kości modelu ("
                    + (bs != null ? bs.bindposes.Length : 0) + " ≠ " + fabrycznyBut.bones.Length + ") — buty wbudowane");
            }
            if (butNaBieg.sharedMesh != siatkaButow) butNaBieg.sharedMesh = siatkaButow;
            // Template from the factory sunglasses. If no template can be found, Mat returns null
            // and the slots below end up null.
            Material szklaObudowy = Szablon(SzklaModelu(man));
            // Local array of the factory shoe's materials. It is separate from the static material
            // cache of the same name.
            Material[] mats = fabrycznyBut.sharedMaterials;
            Material pianka = Mat(szklaObudowy, "pianka biala", new Color(0.96f, 0.96f, 0.95f), 0.05f, 0.35f);
            Material guma = Mat(szklaObudowy, "guma", new Color(0.12f, 0.12f, 0.13f), 0.03f, 0.25f);
            Material detBial = Mat(szklaObudowy, "detale biale", new Color(0.95f, 0.95f, 0.94f), 0.05f, 0.35f);
            Material detCzar = Mat(szklaObudowy, "detale czarne", new Color(0.06f, 0.06f, 0.065f), 0.05f, 0.35f);
            Material detale = detBial;
            Material cholewka;
            // Materials are cached by name, so "czarne" and "cale_czarne" share the "cholewka
            // czarna" instance. Variants without a detale override keep the white details.
            switch (buty)
            {
                case "biale":
                    cholewka = Mat(szklaObudowy, "cholewka biala", Bialy, 0.06f, 0.4f);
                    detale = detCzar;
                    break;
                case "czarne":
                    cholewka = Mat(szklaObudowy, "cholewka czarna", Czarny, 0.06f, 0.4f);
                    break;
                case "cale_czarne":
                    cholewka = Mat(szklaObudowy, "cholewka czarna", Czarny, 0.06f, 0.4f);
                    pianka = Mat(szklaObudowy, "pianka czarna", new Color(0.07f, 0.07f, 0.08f), 0.05f, 0.3f);
                    detale = Mat(szklaObudowy, "detale grafit", new Color(0.22f, 0.22f, 0.23f), 0.05f, 0.35f);
                    break;
                case "limonka":
                    cholewka = Mat(szklaObudowy, "cholewka limonka", Limonka, 0.06f, 0.4f);
                    detale = detCzar;
                    break;
                case "pomaranczowe":
                    cholewka = Mat(szklaObudowy, "cholewka pomaranczowa", Pomarancz, 0.06f, 0.4f);
                    detale = detCzar;
                    break;
                case "niebieskie":
                    cholewka = Mat(szklaObudowy, "cholewka niebieska", Niebieski, 0.06f, 0.4f);
                    break;
                // Covers "", every unknown id and a remote shoe that could not be used. The upper
                // takes the factory shoe's first material, or black when the factory shoe has
                // none.
                default:
                    // W KOLORACH STROJU: cholewka z pierwszego materiału fabrycznego buta
                    cholewka = mats.Length > 0 ? mats[0] : Mat(szklaObudowy, "cholewka czarna", Czarny, 0.06f, 0.4f);
                    break;
            }
            // Slot order expected by the running-shoe mesh: upper, foam, rubber, details.
            butNaBieg.sharedMaterials = new[] { cholewka, pianka, guma, detale };
            if (!butNaBieg.enabled) butNaBieg.enabled = true;
            if (fabrycznyBut.enabled) fabrycznyBut.enabled = false;
            Podnies(man, true);
        }

        /// <summary>
        /// Model position recorded before the first lift. Every later call offsets from it, so
        /// repeated refreshes do not stack lifts.
        /// </summary>
        Vector3 manPos0;
        bool manPos0Znana;

        // przesunięcie modelu względem pozycji zapamiętanej przy pierwszym wywołaniu
        void Podnies(Transform man, bool on)
        {
            if (!manPos0Znana)
            {
                manPos0 = man.localPosition;
                manPos0Znana = true;
            }
            // StosButow w górę świata, przeliczone na współrzędne rodzica
            Vector3 pociag = manPos0;
            if (on && man.parent != null)
                pociag += man.parent.InverseTransformVector(
                    Vector3.up * StosButow * man.lossyScale.y);
            // zapis tylko przy zmianie
            if ((man.localPosition - pociag).sqrMagnitude > 1e-12f) man.localPosition = pociag;
        }

        // ── okulary: kopia siatki Sunglasses („OkularyBieg") z własnymi materiałami ──
        void OdswiezOkulary(Transform man, string id)
        {
            SkinnedMeshRenderer okulary = null;
            foreach (SkinnedMeshRenderer smr in man.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (smr.name == "Sunglasses") { okulary = smr; break; }
            if (okulary == null) return;

            Transform d = okulary.transform.parent != null
                ? okulary.transform.parent.Find("OkularyBieg") : null;
            SkinnedMeshRenderer srodek = d != null
                ? d.GetComponent<SkinnedMeshRenderer>() : null;

            PrzedmiotDef def = DefP(id);
            // zdalne okulary: sztywna siatka pod Dummy_Helmet; wtedy fabryczne schowane jak „bez"
            bool szkielet = def != null && def.slot == SlotPrzedmiotu.Okulary
                && SztywnyNaGlowie(man, "OkularyP", def);
            // When no remote glasses were attached, any earlier "OkularyP" is hidden, so switching
            // back to built-in glasses removes it.
            if (!szkielet) SztywnyNaGlowie(man, "OkularyP", null);
            // A remote id becomes "bez" once its mesh is attached, which hides the factory
            // glasses. If nothing was attached yet, for example before loading, it becomes "" and
            // the factory glasses stay as a placeholder.
            if (PrzedmiotyZdalne.JestZdalny(id)) id = szkielet ? "bez" : "";

            foreach (SkinnedMeshRenderer smlens in man.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (smlens.name == "Eyes_Glass" && smlens.enabled != (id != "bez"))
                    smlens.enabled = id != "bez";

            if (id == "" || id == "bez")                 // fabryczne szkła / bez okularów
            {
                okulary.enabled = id == "";
                if (srodek != null && srodek.enabled) srodek.enabled = false;
                return;
            }

            if (srodek == null)
            {
                GameObject go = new GameObject("OkularyBieg") { layer = okulary.gameObject.layer };
                go.transform.SetParent(okulary.transform.parent, false);
                go.transform.localPosition = okulary.transform.localPosition;
                go.transform.localRotation = okulary.transform.localRotation;
                go.transform.localScale = okulary.transform.localScale;
                srodek = go.AddComponent<SkinnedMeshRenderer>();
                // The copy reuses the factory mesh, bones and root bone, so it follows the head
                // exactly. Only its materials differ.
                srodek.sharedMesh = okulary.sharedMesh;     // ta sama siatka co fabryczne okulary
                srodek.bones = okulary.bones;
                srodek.rootBone = okulary.rootBone;
                srodek.localBounds = okulary.localBounds;
                srodek.quality = okulary.quality;
                srodek.updateWhenOffscreen = okulary.updateWhenOffscreen;
                srodek.shadowCastingMode = okulary.shadowCastingMode;
                srodek.receiveShadows = okulary.receiveShadows;
            }
            Material szkla = Szablon(okulary);
            Material oprawka, szklo;
            switch (id)
            {
                case "biale":
                    oprawka = Mat(szkla, "oprawka biala", Bialy, 0.1f, 0.7f);
                    szklo = Mat(szkla, "szkla dymione", new Color(0.02f, 0.02f, 0.025f), 0.3f, 0.95f);
                    break;
                case "lustro:niebieskie":
                    oprawka = Mat(szkla, "oprawka czarna", Czarny, 0.1f, 0.75f);
                    szklo = Mat(szkla, "lustro niebieskie", new Color(0.01f, 0.03f, 0.08f), new Color(0.2f, 0.5f, 1f), 0.95f);
                    break;
                case "lustro:czerwone":
                    oprawka = Mat(szkla, "oprawka czarna", Czarny, 0.1f, 0.75f);
                    szklo = Mat(szkla, "lustro czerwone", new Color(0.08f, 0.01f, 0.01f), new Color(1f, 0.22f, 0.12f), 0.95f);
                    break;
                // Covers "czarne" and any other id not handled above.
                default:
                    oprawka = Mat(szkla, "oprawka czarna", Czarny, 0.1f, 0.75f);
                    szklo = Mat(szkla, "szkla dymione", new Color(0.02f, 0.02f, 0.025f), 0.3f, 0.95f);
                    break;
            }
            // slot 0 = oprawka, pozostałe = szkła (siatka jednoslotowa: same szkła)
            int sloty = okulary.sharedMaterials.Length;
            // Example: 3 factory slots give [oprawka, szklo, szklo]. One slot, or none, gives a
            // single-element array holding the lens material.
            Material[] mats = new Material[Mathf.Max(1, sloty)];
            for (int s = 0; s < mats.Length; s++) mats[s] = s == 0 && sloty > 1 ? oprawka : szklo;
            srodek.sharedMaterials = mats;
            if (!srodek.enabled) srodek.enabled = true;
            if (okulary.enabled) okulary.enabled = false;
        }

        // ── nakrycie głowy: osobna siatka „Glowa" pod Dummy_Helmet (Resources/BiegGlowa/<kształt>);
        //    przedmioty zdalne jako sztywna siatka „GlowaP" ──
        static bool sluchaWczytan;                  // listener wczytania przedmiotów zdalnych
        static Material szablonCache;

        /// <summary>
        /// Female models try the "_k" mesh first. When that load fails, they fall back to the
        /// shared mesh.
        /// </summary>
        static Mesh SiatkaOmius(bool kobieta)
        {
            if (kobieta)
            {
                Mesh k = Siatka("opaska_omius_k");
                if (k != null) return k;
            }
            return Siatka("opaska_omius");
        }

        /// <summary>
        /// Takes a cached plain copy under the same name and sets its printed texture once. An
        /// early return on a cache hit skips reloading the texture on later calls. When the texture
        /// is missing, the plain white-base material is kept and a warning is logged.
        /// </summary>
        static Material MatOmius(Material szablon, bool biala)
        {
            string nazwa = biala ? "omius biala" : "omius czarna";
            if (mats.TryGetValue(nazwa, out Material m) && m != null) return m;
            m = Mat(szablon, nazwa, Color.white, 0.06f, 0.34f);
            if (m == null) return null;
            string sciezka = "BiegGlowa/opaska_omius_" + (biala ? "biala" : "czarna") + "_tex";
            Texture2D tex = Resources.Load<Texture2D>(sciezka);
            if (tex == null)
                Debug.LogWarning("[garderoba] brak Resources/" + sciezka + " — opaska OMIUS bez nadruku");
            else
            {
                if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            }
            return m;
        }

        /// <summary>
        /// Same pattern as MatOmius, but with its own texture and a higher gloss and smoothness.
        /// </summary>
        static Material MatOmiusKamienie(Material szablon)
        {
            if (mats.TryGetValue("omius kamienie", out Material m) && m != null) return m;
            m = Mat(szablon, "omius kamienie", Color.white, 0.22f, 0.5f);
            if (m == null) return null;
            Texture2D tex = Resources.Load<Texture2D>("BiegGlowa/opaska_omius_kamienie_tex");
            if (tex == null)
                Debug.LogWarning("[garderoba] brak Resources/BiegGlowa/opaska_omius_kamienie_tex — kamienie bez wzoru");
            else
            {
                if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            }
            return m;
        }

        /// <summary>
        /// Null results are also stored, but a null entry does not count as a hit, so a missing
        /// mesh is loaded again and warned about on each call.
        /// </summary>
        static Mesh Siatka(string ksztalt)
        {
            if (siatki.TryGetValue(ksztalt, out Mesh m) && m != null) return m;
            m = Resources.Load<Mesh>("BiegGlowa/" + ksztalt);
            if (m == null) Debug.LogWarning("[garderoba] brak siatki Resources/BiegGlowa/" + ksztalt);
            siatki[ksztalt] = m;
            return m;
        }

        /// <summary>
        /// Built-in headwear is a "Glowa" object with MeshFilter and MeshRenderer under the
        /// Dummy_Helmet node, so it follows that node rigidly. Remote Glowa and Kask items go to
        /// "GlowaP" instead, and the built-in part is then hidden.
        /// </summary>
        void OdswiezGlowe(Transform man, string id)
        {
            Transform czapa = Znajdz(man, "Dummy_Helmet");
            if (czapa == null) return;
            Transform glow = czapa.Find("Glowa");            // nasza siatka nakrycia głowy

            PrzedmiotDef def = DefP(id);
            // zdalna czapka/kask: sztywna siatka pod Dummy_Helmet („GlowaP")
            if (def != null && (def.slot == SlotPrzedmiotu.Glowa || def.slot == SlotPrzedmiotu.Kask)
                && SztywnyNaGlowie(man, "GlowaP", def))
            {
                // Setting the id to "" hides the built-in "Glowa" below.
                id = "";
            }
            else SztywnyNaGlowie(man, "GlowaP", null);
            // przedmiot zdalny nie używa wbudowanej siatki
            if (PrzedmiotyZdalne.JestZdalny(id)) id = "";
            if (id == "")
            {
                if (glow != null && glow.gameObject.activeSelf) glow.gameObject.SetActive(false);
                return;
            }
            int kropka = id.IndexOf(':');
            // Example: "czapka:limonka" gives shape "czapka" and variant "limonka". An id without
            // a colon, such as "czapka", uses the whole id as shape and "czarny" as variant. A
            // leading colon gives kropka 0, so the whole id is used as the shape name.
            string ksztalt = kropka > 0 ? id.Substring(0, kropka) : id;          // omius | opaska | czapka | daszek
            string wariant = kropka > 0 ? id.Substring(kropka + 1) : "czarny";
            bool omius = ksztalt == "omius";

            Mesh m = omius ? SiatkaOmius(PlecModelu.JestKobieta(gameObject)) : Siatka(ksztalt);
            if (m == null)
            {
                if (glow != null) glow.gameObject.SetActive(false);
                return;
            }

            if (glow == null)
            {
                // Shadow casting is switched off on creation only. Later refreshes reuse the
                // object.
                GameObject go = new GameObject("Glowa", typeof(MeshFilter), typeof(MeshRenderer)) { layer = man.gameObject.layer };
                glow = go.transform;
                glow.SetParent(czapa, false);
                go.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // The transform is reset on every refresh, so the mesh's own origin sets its placement
            // relative to Dummy_Helmet.
            glow.localPosition = Vector3.zero;
            glow.localRotation = Quaternion.identity;
            glow.localScale = Vector3.one;

            MeshFilter mf = glow.GetComponent<MeshFilter>();
            MeshRenderer mr = glow.GetComponent<MeshRenderer>();
            if (mf.sharedMesh != m) mf.sharedMesh = m;

            Material szkla = Szablon(SzklaModelu(man));
            if (omius)
            {
                // slot0 = nadruk OMIUS, slot1 = wnętrze, slot2 (jeśli jest) = kamienie
                bool biala = wariant == "bialy";
                Material nadruk = MatOmius(szkla, biala);
                Material srodek = biala
                    ? Mat(szkla, "omius srodek biala", new Color(0.80f, 0.81f, 0.80f), 0.03f, 0.22f)
                    : Mat(szkla, "omius srodek", new Color(0.16f, 0.17f, 0.19f), 0.03f, 0.22f);
                // The third material is added only when the mesh has more than two submeshes.
                mr.sharedMaterials = m.subMeshCount > 2
                    ? new[] { nadruk, srodek, MatOmiusKamienie(szkla) }
                    : new[] { nadruk, srodek };
                if (!glow.gameObject.activeSelf) glow.gameObject.SetActive(true);
                return;
            }

            // "bialy" maps to white and "limonka" to lime, and any other variant to black. The
            // material name depends only on the variant, so shapes with the same colour share one
            // material.
            Color kolor = wariant == "bialy" ? Bialy : wariant == "limonka" ? Limonka : Czarny;
            Material korpus = Mat(szkla, "glowa " + wariant, kolor, 0.04f, 0.3f);
            // slot0 = korpus, slot1 = spód daszka
            mr.sharedMaterials = m.subMeshCount > 1
                ? new[] { korpus, Mat(szkla, "spod daszka", new Color(0.1f, 0.1f, 0.11f), 0.03f, 0.25f) }
                : new[] { korpus };
            if (!glow.gameObject.activeSelf) glow.gameObject.SetActive(true);
        }

        // pamięć podręczna siatek nakryć i wygenerowanych materiałów
        static readonly Dictionary<string, Mesh> siatki = new Dictionary<string, Mesh>();
        static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();

        /// <summary>
        /// The first "Sunglasses" renderer in the model, or null. It is the source passed to
        /// Szablon.
        /// </summary>
        static SkinnedMeshRenderer SzklaModelu(Transform man)
        {
            foreach (SkinnedMeshRenderer smr in man.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (smr.name == "Sunglasses") return smr;
            return null;
        }

        // rekurencyjne szukanie potomka po nazwie
        static Transform Znajdz(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform r = Znajdz(t.GetChild(i), name);
                if (r != null) return r;
            }
            return null;
        }

        /// Szablon materiałów: ostatni materiał fabrycznych okularów, który nie jest naszą kopią.
        static Material Szablon(SkinnedMeshRenderer okulary)
        {
            if (szablonCache != null) return szablonCache;
            if (okulary == null) return null;
            Material[] lista = okulary.sharedMaterials;
            for (int i = lista.Length - 1; i >= 0; i--)
            {
                if (lista[i] != null && !lista[i].name.StartsWith("BramevelBieg"))
                {
                    szablonCache = lista[i];
                    break;
                }
            }
            return szablonCache;
        }

        static Material Mat(Material szablon, string nazwa, Color baza, float polysk, float gladkosc)
        {
            // Uses a grey specular colour with all three channels equal to polysk.
            return Mat(szablon, nazwa, baza, new Color(polysk, polysk, polysk), gladkosc);
        }

        /// Kopia szablonu w jednolitym kolorze, zapamiętana po nazwie.
        static Material Mat(Material szablon, string nazwa, Color baza, Color polysk, float gladkosc)
        {
            if (mats.TryGetValue(nazwa, out Material m) && m != null) return m;
            if (szablon == null) return null;
            // The "BramevelBieg" prefix marks generated copies. Szablon skips such materials so that a
            // copy never becomes the template.
            m = new Material(szablon) { name = "BramevelBieg " + nazwa };
            Texture2D biala = Texture2D.whiteTexture;
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", biala);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", biala);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", baza);
            if (m.HasProperty("_Color")) m.SetColor("_Color", baza);
            if (m.HasProperty("_SpecColor")) m.SetColor("_SpecColor", polysk);
            if (m.HasProperty("_SpecGlossMap"))
            {
                // mapa połysku 2x2: kolor połysku + gładkość w kanale alfa
                Texture2D mapa = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "BramevelBieg polysk " + nazwa };
                mapa.wrapMode = TextureWrapMode.Clamp;
                // Example: gladkosc 0.35 becomes an alpha byte of round(0.35 × 255) = 89 after the
                // Color to Color32 conversion clamps and rounds it.
                Color32 piksel = new Color(polysk.r, polysk.g, polysk.b, gladkosc);
                Color32[] piksele = new Color32[4];
                for (int i = 0; i < piksele.Length; i++) piksele[i] = piksel;
                mapa.SetPixels32(piksele);
                // No mipmaps are generated for this one-colour map, and the texture is then marked
                // no longer readable.
                mapa.Apply(false, true);
                m.SetTexture("_SpecGlossMap", mapa);
            }
            if (m.HasProperty("_Smoothness"))
                m.SetFloat("_Smoothness", m.HasProperty("_SpecGlossMap") ? 1f : gladkosc);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gladkosc);
            mats[nazwa] = m;
            return m;
        }

        /// Sztywna siatka przedmiotu zdalnego jako dziecko Dummy_Helmet o nazwie `nazwa`.
        /// Bez siatki lub materiałów (albo def == null) chowa ją i zwraca false.
        bool SztywnyNaGlowie(Transform man, string nazwa, PrzedmiotDef def)
        {
            Transform czapa = Znajdz(man, "Dummy_Helmet");
            if (czapa == null) return false;
            Transform z = czapa.Find(nazwa);
            bool koHel = PlecModelu.JestKobieta(gameObject);
            Mesh sm = def != null ? def.Siatka(koHel) : null;
            Material[] sm2 = def != null ? def.Materialy(koHel) : null;
            if (sm == null || sm2 == null || sm2.Length == 0)
            {
                if (z != null && z.gameObject.activeSelf) z.gameObject.SetActive(false);
                return false;
            }
            if (z == null)
            {
                GameObject go = new GameObject(nazwa, typeof(MeshFilter), typeof(MeshRenderer))
                                    { layer = man.gameObject.layer };
                z = go.transform;
                z.SetParent(czapa, false);
                go.GetComponent<MeshRenderer>().shadowCastingMode =
                    UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            z.localPosition = Vector3.zero;
            z.localRotation = Quaternion.identity;
            z.localScale = Vector3.one;
            MeshFilter mf = z.GetComponent<MeshFilter>();
            if (mf.sharedMesh != sm) mf.sharedMesh = sm;
            // Materials are assigned on every call. The mesh is assigned only when it changed.
            z.GetComponent<MeshRenderer>().sharedMaterials = sm2;
            if (!z.gameObject.activeSelf) z.gameObject.SetActive(true);
            return true;
        }
    }
}
