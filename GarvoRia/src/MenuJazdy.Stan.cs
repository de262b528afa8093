/*
 * Holds the ride menu's colours, layout metrics, cached row and label records and per-view state,
 * together with the main refresh pass and a set of debug entry points. Odswiez recolours the two
 * page tabs and picks the start button caption. It then writes the summary line, runs the
 * page-specific refresh, and enlarges touch targets when the layout signature changes. Each Debug
 * method writes state directly (page, section, window, start point, options, route, multi-route
 * list) and then calls Odswiez so the screen follows it. DebugStan also blanks every signature
 * string before refreshing, so none of them matches the new state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarvoRia.Core;
using GarvoRia.Events;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    public partial class MenuJazdy : MonoBehaviour
    {
        static readonly Color WierszLewa = new Color(0.165f, 0.247f, 0.510f, 1f);
        /// <summary>
        /// KolTriathlon and KolWirtualna reuse MenuNowe palette entries, while the other two
        /// colours are defined here.
        /// </summary>
        static readonly Color KolTriathlon = MenuNowe.Lim, KolKolarska = new Color(0.302f, 0.576f, 1f, 1f),
                              KolWirtualna = MenuNowe.Roz, KolBieg = new Color(1f, 0.541f, 0.118f, 1f);
        /// <summary>
        /// Static, so the value is shared by every instance of the menu rather than held per
        /// object.
        /// </summary>
        static string pelnaOst = "";
        /// <summary>
        /// OknaIds and OknaNazwy are parallel arrays: each id has its heading at the same index, so
        /// both must keep six entries in the same order.
        /// </summary>
        static readonly string[] OknaIds = { "start", "segs", "trening", "bots", "solo", "kilka" };
        static readonly string[] OknaNazwy =
            { "SKĄD START", "ODCINKI NA CZAS", "TRENING", "BOTY NA TRASIE", "SKUPIENIE", "KILKA TRAS" };
        static readonly Color KafelTrasyTlo = new Color(0.047f, 0.094f, 0.235f, 0.94f);
        static readonly Color Bursztyn = new Color(1f, 0.72f, 0.25f, 1f);
        static readonly Color MapaTlo = new Color(0.03f, 0.06f, 0.16f, 1f);
        static readonly Color ChipTlo = new Color(0.055f, 0.106f, 0.275f, 0.92f),
                              RozwTlo = new Color(0.035f, 0.071f, 0.188f, 0.95f),
                              ListaMenuTlo = new Color(0.031f, 0.071f, 0.184f, 1f),
                              Granat2 = new Color(0.039f, 0.082f, 0.188f, 1f),
                              WierszOnB = new Color(0.031f, 0.275f, 0.788f, 1f),
                              PodpisOn = new Color(0.863f, 0.902f, 1f, 1f);
        static readonly Color PolePanel = new Color(0.035f, 0.071f, 0.188f, 0.90f);
        static readonly Color PobOkTlo = new Color(0.792f, 0.965f, 0.012f, 0.10f),
                              PobTrwaTlo = new Color(0.043f, 0.361f, 1f, 0.24f),
                              PobDoTlo = new Color(0.055f, 0.106f, 0.275f, 0.96f),
                              MalyGuzikTlo = new Color(0.02f, 0.043f, 0.118f, 0.6f),
                              OpcjaLewa = new Color(0.792f, 0.965f, 0.012f, 0.55f),
                              KadrTlo = new Color32(10, 21, 53, 255),      // #0A1535
                              ProfilWypelnienie = new Color(0.792f, 0.965f, 0.012f, 0.20f),
                              DymTlo = new Color(0.020f, 0.043f, 0.118f, 0.94f),
                              EtkTlo = new Color(0.020f, 0.043f, 0.118f, 0.78f);
        static int biegStan = -1;
        static string kandydat = "";
        static int kandydatPrzy = -1;

        static readonly Vector4 ScenaRower = new Vector4(960f, 928f, 540f, 96f);
        static readonly Vector4 ScenaTrasa = new Vector4(1060f, 631f, 400f, 130f);

        // ---------------- referencyjne współrzędne ----------------
        float FW = 1920f, FH = 1080f;
        /// <summary>
        /// Against the 1920x1080 reference frame these leave a 64-unit margin on each side, since
        /// 1920 − 64 = 1856.
        /// </summary>
        float X0 = 64f, X1 = 1856f;   // margines lewa/prawa
        float wysR = 600f, wysT = 600f;
        readonly List<WierszR> wierszeR = new List<WierszR>();
        readonly List<Etyk> etykiety = new List<Etyk>();
        string najechana = "";
        /// <summary>
        /// ikony is created with each row and is readonly, so its list can be cleared and refilled
        /// but not replaced.
        /// </summary>
        class WierszR { public string id; public UiSlantRect tlo, ikonaTlo; public Image lewa; public TMP_Text n, w, p; public MenuNoweHover hover; public UiZnak klodka; public readonly List<Graphic> ikony = new List<Graphic>(); }
        class Etyk { public string id, punktNazwa; public UiSlantRect ramka, tlo; public TMP_Text n, w; public RectTransform kreska; public UiKropka punkt, srodek; public MenuNoweHover hover; public Vector2 kotwica, zapas; public bool swieci; }
        float PW = 424f, podX = 400f, podY = 112f, podW = 1120f, podH = 900f;
        readonly List<Poz> poz = new List<Poz>();
        readonly List<Poz> pelne = new List<Poz>();
        /// <summary>
        /// One selectable route; when pelna is set it stands for a full route built from czesci,
        /// and Id switches from routeId to PelnaId(e.cycle).
        /// </summary>
        class Poz
        {
            public int idx;
            public RouteEntry e;
            public RodzajTrasy rodzaj;
            public string klucz, tytul, cykl;
            public float mx, my;
            public int kolejnosc;
            public long nowosc;
            public bool nowa;
            public bool widoczna;
            public string[] pelna, pelnaNazwy;
            public RouteEntry[] czesci;
            public Poz pierwsza;
            public bool JestPelna => pelna != null;
            public string Id => JestPelna ? PelnaId(e.cycle) : e.routeId;
        }
        string szukaj = "", cykl = "";
        string okno = ""; // otwarte w prawym panelu: start/segs/trening/bots/solo/kilka
        string sygPion = "", sygDolPion = "";
        string jedzNapis = "JEDŹ";
        string ksztaltTrasa = "";
        float OX = 558f, OY = 228f, OW = 802f, OH = 532f;
        string rozw = ""; // id rozwiniętej trasy
        int rodzajW = -1;
        string sygMapa = "", sygRozw = "";
        float tabW = 1920f, tabH = 1080f;
        float bokWidoku = 452f;
        readonly Dictionary<string, WierszTrasy> wiersze = new Dictionary<string, WierszTrasy>();
        readonly List<float> wierszeY = new List<float>();
        string wierszOn = "";
        sealed class WierszTrasy
        {
            public string id;
            public float y;
            public Image tlo, pasek, pbzTlo;
            public RawImage on;
            public TMP_Text pd, wz;
            public UiZnak wzZn;
            public bool pbzOk;
            public TMP_Text proc;
            public Image procTlo;
            public RectTransform procPasek;
        }
        /// <summary>
        /// Layout metrics gathered in one shared instance U, so values persist between passes until
        /// overwritten; hh and sk start at 1080 and 1.
        /// </summary>
        sealed class UkW
        {
            public Rect szuk, chipy, rzad, licz, lista;
            public float wh, gap, lgw, lgh, dkw, nzf, pdf, dkf, osf, kr, dol, zanH;
            public Rect mapa;
            public float pr, ir, irf, eh, ew, ef, df, dsf, zf, zh, lf, legH, gora, obrys, szukF, chipF, rzadF, liczF;
            public bool etykiety, dymOsoby, chipyPrzew, chipyPobrane, rzadPrzew, bezSortuj, rzadPobrane;
            public Rect karta;
            public float kg, kadr, tgf, knf, kmf, suf, sbf, spV, spH, sum, prof, oh, oi, ouf, obf, pobH, pbf, hh = 1080f, sk = 1f;
            public float jedzH, jf, drf;
            public bool miejsce;
            public float profil2Y, profil2H;
            public float rozwDol;
            public bool staty4;
            public bool pobKrotko;
            public bool pobOpis;
            public bool jedzWKarcie;
            public int przycisk;
            public Rect jedz;
            public float mx, mw;
            public Rect profT;
            public float krokTop;
            public float oknoH;
        }
        readonly UkW U = new UkW();
        string klikId = ""; float klikT = -10f;
        string mapaWybOst = "";

        sealed class Nakladka
        {
            public Poz p;
            public RectTransform rt;
            public float w, h;
            public bool jest = true;
        }

        struct Zaj
        {
            public float x, y, w, h;
            public string id;
        }

        readonly List<Nakladka> mapaIle = new List<Nakladka>(), mapaEtk = new List<Nakladka>();
        /// <summary>
        /// Initial capacity of 96 lets up to 96 entries be added without the list growing.
        /// </summary>
        readonly List<Zaj> mapaZaj = new List<Zaj>(96);
        string czesc = "prz";
        string sygR = "", sygT = "", sygSrodek = "", sygLista = "";
        /// <summary>
        /// Only its sign matters to Odswiez, which puts obrotT &lt; 0 into the touch signature.
        /// </summary>
        float obrotT = -1f;
        string stSeg = "";
        readonly List<SegDto> segs = new List<SegDto>();
        string segsRoute = "";
        int segsLead = -1;
        readonly List<string> kilkaLista = new List<string>();
        readonly HashSet<string> kilkaCzeka = new HashSet<string>();
        string sygDotyk = "";
        int dotykLog = -1;

        void Odswiez()
        {
            // Both canvas and rama must exist; otherwise the whole refresh is skipped.
            if (canvas == null || rama == null) return;
            RoutePresence.Pilnuj(this);
            zakR.color = strona == 0 ? MenuNowe.Lim : MenuNowe.Panel;
            zakRT.color = strona == 0 ? MenuNowe.Granat : MenuNowe.Jasny;
            zakT.color = strona == 1 ? MenuNowe.Lim : MenuNowe.Panel;
            zakTT.color = strona == 1 ? MenuNowe.Granat : MenuNowe.Jasny;
            // The freshly chosen tab colours are passed to each tab's hover component as its new
            // base.
            zakR.GetComponent<MenuNoweHover>().Baza(zakR.color);
            zakT.GetComponent<MenuNoweHover>().Baza(zakT.color);
            chipT.text = ModeChip();
            // Order decides the caption: a selected full route wins, then FTP test, then workout,
            // then running, else the default ride caption.
            string napis = pelnaWyb != null ? NapisPelnej() : Ftp ? "ZACZNIJ TEST" : Workout ? "ZACZNIJ TRENING" : bieg ? "BIEGNIJ" : "JEDŹ";
            jedzNapis = napis;
            // In TelPion the summary line is visible only on page 0; SetActive is called only when
            // the current state differs.
            if (fmt == FormatMenu.TelPion && podsT.gameObject.activeSelf != (strona == 0))
                podsT.gameObject.SetActive(strona == 0);
            OdswiezDolPion();
            // With one shared button (jedzRT == jedzTT) only the second call runs, using krojJedzT
            // on page 1 and 0 on page 0; with two buttons jedzRT gets 0 and jedzTT always gets
            // krojJedzT.
            if (jedzRT != jedzTT) UstawJedz(jedzRT, napis, 0f);
            UstawJedz(jedzTT, napis, jedzRT != jedzTT || strona == 1 ? krojJedzT : 0f);
            if (strona == 0)
            {
                // Page 0's summary names the chosen route; the start-from suffix needs StartShown
                // and StartOk and stM of at least 1, and stM is in metres.
                podsT.text = pelnaWyb != null
                    ? "Trasa: <b><color=#EEF2FF>" + pelnaWyb.tytul + " · " + RouteEntry.Km(pelnaWyb.e.km) + " km</color></b>"
                    : wpis != null
                        ? "Trasa: <b><color=#EEF2FF>" + TytulTrasy(wpis) + " · " + RouteEntry.Km(wpis.km) + " km"
                          + (StartShown && StartOk && stM >= 1f ? " · start od km " + Km(stM) : "") + "</color></b>"
                        : "";
                OdswiezRower();
            }
            else
            {
                // Page 1's summary lists gearing, shifter mode and climb resistance, and is left
                // empty when bieg is set.
                podsT.text = bieg ? "" : "Rower: <b><color=#EEF2FF>" + NazwaPrzelozen(st.GearStep) + " · manetki "
                    + NazwaManetek(st.GearFast).ToLowerInvariant() + " · opór przewyższeń " + st.DiffPct.ToString() + " %</color></b>";
                OdswiezTrase();
            }
            if (fmt != default(FormatMenu))
            {
                // Joins the page, section signatures, rotation flag, built size and format into
                // one key, so touch areas are recomputed only when one of them changes.
                string syg = strona.ToString() + "|" + sygR + "|" + sygT + "|" + sygSrodek + "|" + sygLista + "|" + sygPion + "|"
                    + (obrotT < 0f).ToString() + "|" + builtW.ToString() + "x" + builtH.ToString() + fmt.ToString();
                if (syg != sygDotyk)
                {
                    sygDotyk = syg;
                    // Enlarges touch areas under rama using a 64-unit size and returns how many
                    // buttons were affected.
                    int ile = MenuNowe.PowiekszDotyk(rama, rama, 64f);
                    // Logs only when that count changes, so repeated refreshes with the same count
                    // stay silent.
                    if (ile != dotykLog)
                    {
                        dotykLog = ile;
                        Debug.Log("[menu2] menu jazdy: pola dotyku powiększone przy " + ile + " przyciskach");
                    }
                }
            }
        }

        public void DebugStan(int nrStrony, string czescAlboOkno = null, bool mapaKraju = false)
        {
            // When bieg is set the menu is forced onto page 1 whatever page is requested.
            strona = bieg ? 1 : nrStrony;
            stronaR.gameObject.SetActive(strona == 0);
            stronaT.gameObject.SetActive(strona == 1);
            if (strona == 0)
            {
                // A null or empty argument keeps the current section on page 0.
                if (!string.IsNullOrEmpty(czescAlboOkno)) czesc = czescAlboOkno;
            }
            else
            {
                // On page 1 a null argument clears okno, leaving no right-panel window open.
                okno = czescAlboOkno ?? "";
                // The route view is shown only when a route is set and the country map was not
                // requested.
                widokTrasy = !mapaKraju && wpis != null;
            }
            // Blanking all signatures means no stored signature matches the new state, so the
            // refresh below does not skip any section.
            sygR = sygT = sygSrodek = sygLista = sygMapa = sygRozw = sygPion = sygDolPion = "";
            Odswiez();
            DopasujKolumne();
        }

        public void DebugPrzewinDo(RectTransform rt)
        {
            if (kolumnaTresc == null || rt == null) return;
            // Takes rt's top-left corner in world space, then measures its distance below the top
            // of the column content.
            Vector3 rog = rt.TransformPoint(new Vector3(rt.rect.xMin, rt.rect.yMax, 0f));
            float y = kolumnaTresc.rect.yMax - kolumnaTresc.InverseTransformPoint(rog).y;
            // Subtracting PionStrony keeps that distance clear of the top of the page view.
            PokazWKolumnie(y - PionStrony);
        }

        public void DebugPokazDol()
        {
            if (strona == 0)
            {
                // Page 0 scrolls to panelY, while page 1 scrolls to the position DolTrasy returns.
                PokazWKolumnie(panelY);
                return;
            }
            PokazWKolumnie(DolTrasy());
        }

        public void DebugPrzewin(float y)
        {
            if (kolumnaTresc == null) return;
            // Negative offsets are clamped to 0; zeroing velocity stops any remaining scroll
            // motion from moving the content away.
            kolumnaTresc.anchoredPosition = new Vector2(0f, Mathf.Max(0f, y));
            if (kolumna != null) kolumna.velocity = Vector2.zero;
        }

        public void DebugSet(RideOptsState s)
        {
            st = s;
            // The multi-route list is rebuilt from the new options before refreshing, so it
            // matches st.
            KilkaZeStanu();
            Odswiez();
        }

        public void DebugStart(RideStartMode m, float km, float lastKm = -1f)
        {
            if (lastKm >= 0f)
            {
                // Fakes a saved last position: 12.5 km becomes lastM = 12500 m, stamped one day
                // (86400 s) ago.
                lastOk = true;
                lastM = lastKm * 1000f;
                lastAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 86400L;
            }
            stMode = m;
            // Example: DebugStart(Last, 5, 12.5) gives stM = 12500; DebugStart(Last, 5) with
            // lastOk false falls back to 5000.
            stM = m == RideStartMode.Last && lastOk ? lastM : km * 1000f;
            Odswiez();
        }

        public void DebugKilka(params string[] kolejne)
        {
            kilkaOn = true;
            kilkaLista.Clear();
            // A null argument leaves the list empty while kilkaOn stays true.
            if (kolejne != null) kilkaLista.AddRange(kolejne);
            Odswiez();
        }

        public void DebugTrasa(string id)
        {
            foreach (var p in pelne)
            {
                // Full routes are checked first: "pelna" picks the first one, and "pelna:x"
                // compares x with the lowercased first element, so x must be lowercase.
                if (p.Id == id || id == "pelna" || id == "pelna:" + p.pelna[0].ToLowerInvariant())
                {
                    WybierzTrase(p);
                    return;
                }
            }
            foreach (var p in poz)
            {
                // Plain routes need an exact, case-sensitive routeId match; an unmatched id
                // changes nothing.
                if (p.e.routeId == id)
                {
                    WybierzTrase(p);
                    return;
                }
            }
        }

        public string DebugTrasaId => RouteId();
        public string DebugCzesc => czesc;
        public string DebugOkno => okno;
        public int DebugStrona => strona;
        public bool DebugWidokTrasy => widokTrasy;
        public float DebugStartM => stM;
        public RideOptsState DebugOpcje => st;

        /// <summary>
        /// Fills the multi-route list in poz order with up to ile lowercased ids of downloaded
        /// routes, skipping the current route and duplicates.
        /// </summary>
        public void DebugKilkaPobrane(int ile)
        {
            kilkaOn = true;
            kilkaLista.Clear();
            foreach (var p in poz)
            {
                // Example: with ile = 3 the loop stops once three ids are collected; ile of 0 or
                // less leaves the list empty.
                if (kilkaLista.Count >= ile) break;
                string id = p.e.routeId.ToLowerInvariant();
                if (id != RouteId().ToLowerInvariant() && !kilkaLista.Contains(id)
                    && Pobrana(StanPaczki(p.e, out long bajty, out float postep)))
                    kilkaLista.Add(id);
            }
            Odswiez();
        }
    }
}
