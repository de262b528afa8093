/*
 * Swaps the frame and wheels of a rider's bike for remote items and shows or hides the bike's own
 * parts to match. The static Ustaw method stores the two item ids on the rider's component and
 * calls Odswiez. Odswiez works under Avatar/BikeVisual: it rebuilds the frame first (which may
 * switch the RiderFit model) and then the wheels. Rebuilding is idempotent: an item already in
 * place with the same id is kept and anything else is removed. A handler subscribed once on the
 * Wczytano event refreshes every instance whose stored id matches the id it receives.
 */
using UnityEngine;

namespace GarvoRia
{
    // Nakłada zdalne przedmioty (ramę i koła) na rower awatara zawodnika
    // i chowa te części roweru, które przedmioty zastępują.
    //   * rama — pole `rama`. PrzedmiotDef.rodzinaSzosa decyduje, do której kości
    //            trafia rama i który model zawodnika ustawia RiderFit.
    //   * kola — pole `kola`. Przód i tył trafiają do kości kół.
    //
    // Każda część ma własną nazwę (RamaP, KoloP_przod, KoloP_tyl); po tych nazwach
    // odnajduje się ją przy sprzątaniu. PrzedmiotZnacznik na korzeniu gałązki
    // odróżnia renderery przedmiotu od części roweru.
    public class RowerPrzedmioty : MonoBehaviour
    {
        public const string KeyKola = "bramevel.garage.kolam";

        // Nazwy gałązek przedmiotów w kościach roweru.
        private const string NazwaRamy = "RamaP";
        private const string NazwaKolaP = "KoloP_przod";
        private const string NazwaKolaT = "KoloP_tyl";

        /// <summary>
        /// Static, so the Wczytano handler is subscribed by the first enabled instance only and
        /// serves all instances while this stays true.
        /// </summary>
        private static bool sluchaWczytan;

        /// <summary>
        /// Each frame family hides its own family's parts: a non-road frame replaces these Cervelo
        /// parts, and a road-family frame replaces the RB parts below.
        /// </summary>
        private static readonly string[] CzesciTri = { "Rower_Cervelo", "Rower_Cervelo_Sztyca" };
        private static readonly string[] CzesciSzosa =
            { "RB_Frame", "RB_Handlebar", "RB_Front_Brake", "RB_Rear_Break", "RB_Bottle" };
        private static readonly string[] Kola = { "RB_Front_Wheel", "RB_Rear_Wheel" };

        /// <summary>
        /// Ids kept only when PrzedmiotyZdalne.JestZdalny accepts them; an empty string means no
        /// item, so Odswiez removes whatever is in that slot.
        /// </summary>
        [SerializeField] private string rama = "";
        [SerializeField] private string kola = "";

        /// <summary>
        /// Example: a rider with no component, two unrecognised ids, no RamaP under Dummy_RB_Root
        /// and no wheel items returns without adding anything. If leftovers exist, the component is
        /// added so Odswiez can remove them.
        /// </summary>
        public static void Ustaw(GameObject rider, string rama, string kola)
        {
            if (rider == null)
                return;
            var komp = rider.GetComponent<RowerPrzedmioty>();
            bool zdalny = PrzedmiotyZdalne.JestZdalny(rama) || PrzedmiotyZdalne.JestZdalny(kola);
            if (komp == null)
            {
                // Bez przedmiotów i bez śladów po nich nie ma czego ustawiać.
                if (!zdalny
                    && rider.transform.Find(
                        "Avatar/BikeVisual/Dummy_RB_Root/RamaP") == null
                    && !MaKolaP(rider))
                    return;
                komp = rider.AddComponent<RowerPrzedmioty>();
            }
            // Nierozpoznane id znaczy pusto.
            komp.rama = PrzedmiotyZdalne.JestZdalny(rama) ? rama : "";
            komp.kola = PrzedmiotyZdalne.JestZdalny(kola) ? kola : "";
            komp.Odswiez();
        }

        /// <summary>
        /// The handler searches all instances, inactive ones included, so an instance whose item id
        /// is passed to Wczytano after Ustaw gets its item placed.
        /// </summary>
        private void OnEnable()
        {
            if (sluchaWczytan)
                return;
            sluchaWczytan = true;
            PrzedmiotyZdalne.Wczytano += delegate (string id)
            {
                foreach (var k in FindObjectsByType<RowerPrzedmioty>(
                    FindObjectsInactive.Include))
                {
                    if (k != null && (k.rama == id || k.kola == id))
                        k.Odswiez();
                }
            };
        }

        /// <summary>
        /// Searches the whole BikeVisual subtree recursively, because the wheel bones may sit at
        /// any depth.
        /// </summary>
        private static bool MaKolaP(GameObject rider)
        {
            var bv = rider.transform.Find("Avatar/BikeVisual");
            return bv != null && (Znajdz(bv, NazwaKolaP) != null
                || Znajdz(bv, NazwaKolaT) != null);
        }

        public void Odswiez()
        {
            var bv = transform.Find("Avatar/BikeVisual");
            if (bv == null)
                return;
            OdswiezRame(bv);
            OdswiezKola(bv);
        }

        /// <summary>
        /// A definition counts only if its slot is Rama and it has a prefab; otherwise the frame is
        /// treated as absent and both part groups stay visible.
        /// </summary>
        private void OdswiezRame(Transform bv)
        {
            var sztywny = bv.Find("Dummy_RB_Root");
            if (sztywny == null)
                return;
            PrzedmiotDef def = PrzedmiotyZdalne.JestZdalny(rama)
                ? PrzedmiotyZdalne.Def(rama) : null;
            if (def != null && (def.slot != SlotPrzedmiotu.Rama || def.prefab == null))
                def = null;
            var fit = GetComponent<RiderFit>();
            if (def != null && fit != null)
            {
                // The rider model is switched before the frame is placed, so the frame lands on
                // the bones of the required model.
                var wymagany = def.rodzinaSzosa ? RowerModel.Szosowy : RowerModel.Standard;
                if (fit.Model != wymagany)
                    fit.UstawModel(wymagany);
            }
            var cervelo = sztywny.Find("Rower_Cervelo");
            // A road-family frame goes directly on Dummy_RB_Root; any other frame goes on its
            // Rower_Cervelo child.
            Transform cel = def == null ? null
                : (def.rodzinaSzosa ? sztywny : cervelo);
            // Both possible bones are checked. Example: switching from a road frame to a
            // Cervelo-family frame removes RamaP from Dummy_RB_Root, because that bone is no
            // longer the target.
            Transform[] kosci = { sztywny, cervelo };
            foreach (var kosc in kosci)
            {
                if (kosc == null)
                    continue;
                var stara = kosc.Find(NazwaRamy);
                if (stara == null)
                    continue;
                // Ta sama rama w tym samym miejscu zostaje.
                var sz = stara.GetComponent<PrzedmiotZnacznik>();
                if (def != null && kosc == cel && sz != null && sz.id == rama)
                    continue;
                Usun(stara.gameObject);
            }
            // Placing only when the target has no RamaP keeps the kept frame from being doubled.
            if (def != null && cel != null && cel.Find(NazwaRamy) == null)
                Postaw(def.prefab, cel, NazwaRamy, rama);
            Pokaz(bv, CzesciTri, def == null || def.rodzinaSzosa);
            Pokaz(bv, CzesciSzosa, def == null || !def.rodzinaSzosa);
        }

        /// <summary>
        /// Wheels need both the front prefab and the rear prefabTyl; if either is missing, no wheel
        /// items are placed and the bike's wheels stay visible.
        /// </summary>
        private void OdswiezKola(Transform bv)
        {
            PrzedmiotDef def = PrzedmiotyZdalne.JestZdalny(kola)
                ? PrzedmiotyZdalne.Def(kola) : null;
            if (def != null && (def.slot != SlotPrzedmiotu.Kola
                || def.prefab == null || def.prefabTyl == null))
                def = null;
            var koscPrzod = Znajdz(bv, "Dummy_RB_Front_Wheel");
            var koscTyl = Znajdz(bv, "Dummy_RB_Rear_Wheel");
            Jedno(koscPrzod, NazwaKolaP, def == null ? null : def.prefab);
            Jedno(koscTyl, NazwaKolaT, def == null ? null : def.prefabTyl);
            // Bez obu kości koła roweru zostają widoczne.
            Pokaz(bv, Kola, def == null || koscPrzod == null || koscTyl == null);
        }

        /// <summary>
        /// Compares the marker id with the instance field kola. An existing item is kept only when
        /// a prefab is given and the ids match; otherwise it is removed and the new prefab, if any,
        /// is placed.
        /// </summary>
        private void Jedno(Transform kosc, string nazwa, GameObject prefab)
        {
            if (kosc == null)
                return;
            var stara = kosc.Find(nazwa);
            if (stara != null)
            {
                var sz = stara.GetComponent<PrzedmiotZnacznik>();
                if (prefab == null || sz == null || sz.id != kola)
                    Usun(stara.gameObject);
                else
                    return;
            }
            if (prefab != null)
                Postaw(prefab, kosc, nazwa, kola);
        }

        /// <summary>
        /// The local pose is reset so the item sits exactly on its bone. The marker id lets later
        /// refreshes recognise the item and lets Pokaz skip it. Every descendant, inactive ones
        /// included, takes the bone's layer, and every renderer is set to blend reflection probes.
        /// </summary>
        private static void Postaw(GameObject prefab, Transform rodzic, string nazwa, string id)
        {
            var go = Instantiate(prefab, rodzic, false);
            go.name = nazwa;
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            go.AddComponent<PrzedmiotZnacznik>().id = id;
            // Warstwa rodzica dla całej gałązki.
            int warstwa = rodzic.gameObject.layer;
            var dzieci = go.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < dzieci.Length; i++)
                dzieci[i].gameObject.layer = warstwa;
            var rndCheck = go.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rndCheck.Length; i++)
                rndCheck[i].reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.BlendProbes;
        }

        private static void Usun(GameObject go)
        {
            // SetActive(false) gasi od razu, zanim Destroy zadziała pod koniec klatki.
            go.SetActive(false);
            Destroy(go);
        }

        /// <summary>
        /// Renderers under a PrzedmiotZnacznik are skipped because items can sit inside hidden
        /// parts. For example, RamaP under Rower_Cervelo must stay visible while the Cervelo parts
        /// are hidden. The enabled flag is written only when it changes.
        /// </summary>
        private static void Pokaz(Transform bv, string[] nazwy, bool widoczne)
        {
            foreach (var nazwa in nazwy)
            {
                var czesc = Znajdz(bv, nazwa);
                if (czesc == null)
                    continue;
                var rendery = czesc.GetComponentsInChildren<Renderer>(true);
                foreach (var rnd in rendery)
                {
                    // Renderery przedmiotów nie są częściami roweru.
                    if (rnd.GetComponentInParent<PrzedmiotZnacznik>(true) != null)
                        continue;
                    if (rnd.enabled != widoczne)
                        rnd.enabled = widoczne;
                }
            }
        }

        /// <summary>
        /// Depth-first pre-order search starting with t itself; returns the first match, or null.
        /// </summary>
        private static Transform Znajdz(Transform t, string name)
        {
            if (t.name == name)
                return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var r = Znajdz(t.GetChild(i), name);
                if (r != null)
                    return r;
            }
            return null;
        }
    }
}
