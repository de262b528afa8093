/*
 * Holds the state of one run through a series of routes, all static: the ordered plan of route
 * ids, the index of the current route, and an optional full-route mode that sums time, distance
 * and climb across the parts. Start sets up a series, Dalej moves to the next route,
 * UcinamNaBiezacej shortens the plan, and Koniec resets everything and calls
 * PelnaTrasaBramy.Przywroc. A separate full route picked in the menu is kept apart from the
 * running series: WybierzPelna stores it, the CzekaPelna properties read it, WezPelna hands it
 * over once, and ZapomnijPelna drops it.
 */
using UnityEngine;

namespace GarvoRia
{
    public static class KilkaTrasJazda
    {
        public static string[] Plan { get; private set; }

        public static string[] Nazwy { get; private set; }

        public static int Idx { get; private set; }

        public static bool Przejscie { get; set; }

        public static float PredkoscMeta { get; set; }

        public static float TestStartPrzedKoncemM;

        /// <summary>
        /// Start never stores a plan shorter than two ids, so after Start this is the same as Plan
        /// != null.
        /// </summary>
        public static bool Aktywna { get { return Plan != null && Plan.Length >= 2; } }

        public static int Ile { get { return Plan != null ? Plan.Length : 0; } }

        public static bool MaNastepna { get { return Aktywna && Idx + 1 < Plan.Length; } }

        /// <summary>
        /// Returns an empty string rather than null when the current route is the last one or no
        /// series is running.
        /// </summary>
        public static string NastepnaId { get { return MaNastepna ? Plan[Idx + 1] : ""; } }

        public static string Nazwa(int i)
        {
            // Falls back to the route id when the names array is null or too short. For example,
            // with Plan {A, B} and Nazwy {"North"}, Nazwa(1) gives "B". An index outside the plan
            // gives "".
            return (Nazwy != null && i >= 0 && i < Nazwy.Length) ? Nazwy[i]
                 : (Plan != null && i >= 0 && i < Plan.Length) ? Plan[i] : "";
        }

        public static string Etykieta(int i)
        {
            return GarvoRia.Core.KilkaTras.Etykieta(i, Ile, Nazwa(i));
        }

        public static void Start(string[] ids, string[] names, string pelnaCykl = null, float pelnaKm = 0f)
        {
            // Fewer than two ids means no series, and that also forces the names to null and Pelna
            // to false below.
            Plan = (ids != null && ids.Length >= 2) ? ids : null;
            Nazwy = Plan != null ? names : null;
            Idx = 0;
            Przejscie = false;
            PredkoscMeta = 0f;
            // Full-route mode needs both a valid plan and a non-empty cycle name. The km value is
            // clamped to at least 0 only in that mode and is 0 otherwise.
            Pelna = Plan != null && !string.IsNullOrEmpty(pelnaCykl);
            PelnaCykl = Pelna ? pelnaCykl : "";
            CzasPrzed = 0f;
            DystansPrzed = 0f;
            PrzejscieOd = -1f;
            PrzejscieDo = -1f;
            WGorePrzed = 0f;   // nowa seria -> metry w górę zaczynają od zera
            PelnaKm = Pelna ? Mathf.Max(0f, pelnaKm) : 0f;
            if (Plan != null)
                Debug.Log("[kilka] seria tras: " + string.Join(" > ", Plan)
                          + (Pelna ? " (PEŁNA TRASA " + PelnaCykl + ")" : ""));
        }

        // --- PEŁNA TRASA ---
        public static bool Pelna { get; private set; }

        public static string PelnaCykl { get; private set; } = "";

        public static float CzasPrzed { get; private set; }

        public static float DystansPrzed { get; private set; }

        // przejście między kolejnymi trasami -- Time.realtimeSinceStartup.
        public static float PrzejscieOd { get; set; } = -1f;

        public static float PrzejscieDo { get; private set; } = -1f;

        // przewyższenia [m w górę] — ile metrów wjechano na pełnej trasie
        public static float WGorePrzed { get; private set; }

        // długość pełnej trasy [km]
        public static float PelnaKm { get; private set; }

        // Pełna trasa zaznaczona w menu.
        static string[] wybranaPelna;
        static string wybranaCykl = "";
        static float wybranaKm;

        public static void WybierzPelna(string[] ids, string[] names, string cykl, float km)
        {
            // Uses the same two-id minimum as Start. A null cycle is stored as "" so the
            // CzekaPelnaCykl getter never returns null.
            wybranaPelna = (ids != null && ids.Length >= 2) ? ids : null;
            wybranaNazwy = wybranaPelna != null ? names : null;
            wybranaCykl  = wybranaPelna != null ? (cykl ?? "") : "";
            wybranaKm    = wybranaPelna != null ? km : 0f;
            if (wybranaPelna != null)
                Debug.Log("[pelna] wybrana w menu: " + wybranaCykl + " · " + string.Join(" > ", wybranaPelna));
        }

        /// <summary>
        /// Guarded by the selection because ZapomnijPelna leaves wybranaKm as it was.
        /// </summary>
        public static float CzekaPelnaKm { get { return wybranaPelna != null ? wybranaKm : 0f; } }

        public static bool CzekaPelna { get { return wybranaPelna != null; } }

        // cykl wybranej pełnej
        public static string CzekaPelnaCykl { get { return wybranaCykl; } }

        // pierwsza trasa wybranej pełnej
        public static string CzekaPelnaPierwsza { get { return wybranaPelna != null ? wybranaPelna[0] : ""; } }

        public static int CzekaPelnaIle { get { return wybranaPelna != null ? wybranaPelna.Length : 0; } }

        public static string[] CzekaPelnaCzesci { get { return wybranaPelna; } }

        public static void ZapomnijPelna()
        {
            if (wybranaPelna != null) Debug.Log("[pelna] wybór całości zdjęty");
            wybranaPelna = null;
            wybranaNazwy = null;
            wybranaCykl = "";
        }

        // Zwraca zaznaczoną pełną trasę (albo null) i zdejmuje zaznaczenie.
        public static string[] WezPelna(out string[] names, out string cykl, out float km)
        {
            // The selection is read before it is cleared, so the caller gets it exactly once. A
            // second call returns null names, "" and km 0.
            var lista = wybranaPelna;
            names = wybranaNazwy;
            cykl  = wybranaCykl;
            km    = lista != null ? wybranaKm : 0f;
            wybranaPelna = null;
            wybranaNazwy = null;
            wybranaCykl = "";
            wybranaKm = 0f;
            return lista;
        }

        static string[] wybranaNazwy;

        // do UI: co już zrobiono na PEŁNEJ (suma zliczonych części)
        public static void DodajDoLicznika(float czasS, float dystansM)
        {
            // Totals grow only while in full-route mode, and negative inputs add nothing. For
            // example, czasS = -3 leaves CzasPrzed unchanged.
            if (!Pelna) return;
            CzasPrzed     += Mathf.Max(0f, czasS);
            DystansPrzed  += Mathf.Max(0f, dystansM);
        }

        // przewyższenie, tylko gdy Pelna.
        public static void DodajWGore(float m)
        {
            if (!Pelna) return;
            WGorePrzed += Mathf.Max(0f, m);
        }

        public static void Dalej()
        {
            // At the last route this does nothing, so Idx never goes past Plan.Length - 1.
            if (!MaNastepna) return;
            Idx++;
            Przejscie = false;
            // Uses real time since startup, which Time.timeScale does not affect, as the end of
            // the transition.
            PrzejscieDo = Time.realtimeSinceStartup;
            Debug.Log("[kilka] trasa " + (Idx + 1) + "/" + Ile + ": " + Plan[Idx]);
        }

        // Ucina plan po bieżącej trasie i dokłada podaną trasę jako ostatnią w serii.
        public static void UcinamNaBiezacej(string biezacaId, string biezacaNazwa)
        {
            if (!Aktywna) return;
            // Keeps routes 0..Idx and appends the given route as the last one, so exactly one more
            // Dalej is possible. For example, plan A,B,C,D with Idx 1 and biezacaId X becomes
            // A,B,X. Names are copied through Nazwa, so missing names become ids.
            var plan = new string[Idx + 2];
            var nazwy = new string[Idx + 2];
            for (int i = 0; i <= Idx; i++) { plan[i] = Plan[i]; nazwy[i] = Nazwa(i); }
            plan[Idx + 1] = biezacaId;
            nazwy[Idx + 1] = biezacaNazwa;
            Plan = plan;
            Nazwy = nazwy;
            Debug.LogWarning("[kilka] kolejna trasa niedostępna — dalej " + biezacaId
                             + " (ostatnia trasa serii)");
        }

        /// <summary>
        /// Also clears TestStartPrzedKoncemM, which Start leaves alone. It does not touch the route
        /// selected in the menu.
        /// </summary>
        public static void Koniec()
        {
            if (Plan != null) Debug.Log("[kilka] koniec serii tras");
            Plan = null;
            Nazwy = null;
            Idx = 0;
            Przejscie = false;
            PredkoscMeta = 0f;
            Pelna = false;
            PelnaCykl = "";
            CzasPrzed = 0f;
            DystansPrzed = 0f;
            PrzejscieOd = -1f;
            PrzejscieDo = -1f;
            WGorePrzed = 0f;
            PelnaKm = 0f;
            TestStartPrzedKoncemM = 0f;
            PelnaTrasaBramy.Przywroc();
        }
    }
}
