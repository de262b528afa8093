/*
 * Builds and runs the new-menu events page: a list of events, a detail panel for the selected
 * stage, a route map and one large action button, all placed over the canvas that already holds
 * the older events page. Doloz adds the component, hides the older page's active children and
 * connects it to EventsScreen, which supplies the list, the selection and every action. Buduj lays
 * out the page for the current device format and ends with a first OdswiezW. Each refresh sends
 * the current list and selection to the list, panel, map and button updaters. Each updater keeps a
 * string signature and rebuilds its objects only when that signature changes; otherwise it only
 * rewrites texts and colours. A crash while attaching or refreshing marks the page as failed for
 * the session and brings the older page back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using GarvoRia.Events;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>Przełącznik etapu "ekrany": Wydarzenia na nowym menu.</summary>
    /// <remarks>
    /// Lista wydarzeń po lewej, wybrany etap po prawej, jeden duży przycisk u dołu. Dane i akcje
    /// przychodzą z <see cref="EventsScreen"/> (<c>NowaLista</c>, <c>NowyWybierz</c>, <c>NowyWejdz</c>, …).
    /// </remarks>
    public class WydarzeniaNowe : EkranStrona
    {
        /// <summary>
        /// Default page subtitle. OdswiezW writes it back once the temporary explanation that the
        /// big button puts in the subtitle has run its eight seconds (see podsDo).
        /// </summary>
        private const string PodpisStrony = "Etapy wirtualne Ligi i wydarzenia na kod. Jedziesz razem z innymi, w swojej fali.";

        /// <summary>
        /// Cached result of Czytaj, shared by all instances: -1 means not read yet, 1 enabled, 0
        /// disabled. It is read once per process, so changing the arguments or the file later has
        /// no effect until restart.
        /// </summary>
        private static int brama = -1;
        /// <summary>
        /// Set by any crash while attaching or refreshing. From then on Wlaczona returns false for
        /// the rest of the session, so Doloz refuses to attach the page again.
        /// </summary>
        private static bool awariaWyd;

        /// <summary>
        /// Indexed with (int)DateTime.DayOfWeek, which counts from Sunday = 0, so both arrays must
        /// keep Sunday first.
        /// </summary>
        private static readonly string[] DniPl = { "niedziela", "poniedziałek", "wtorek", "środa", "czwartek", "piątek", "sobota" };
        private static readonly string[] DniEn = { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };
        /// <summary>
        /// Indexed with Month - 1. The Polish names are in the form used after a day number, as in
        /// Opis, which builds day plus month.
        /// </summary>
        private static readonly string[] MiesPl = { "stycznia", "lutego", "marca", "kwietnia", "maja", "czerwca", "lipca", "sierpnia", "września", "października", "listopada", "grudnia" };
        private static readonly string[] MiesEn = { "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December" };
        /// <summary>
        /// Matches the two Polish label shapes of a league stage, "etap N wirtualny…" (optionally
        /// with a leading number) and "N etap wirtualny…", each with an optional suffix. The stage
        /// number is captured in group 1 or group 2 depending on the shape. Only NazwaEv uses it,
        /// and only in English.
        /// </summary>
        private static readonly Regex rxEtap = new Regex(@"^\s*(?:\d+\s+)?etap\s+(\d+)\s+wirtualny(?:\s+ligi\s+triathlonu)?\s*$|^\s*(\d+)\s+etap\s+wirtualny(?:\s+ligi\s+triathlonu)?\s*$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Data source and action target. Doloz sets it right after AddComponent, and Buduj throws
        /// without it.
        /// </summary>
        private EventsScreen sc;
        /// <summary>
        /// True while the "event by code" row is chosen instead of a real event. In this mode the
        /// panel shows the code field, the list highlights the code row and the big button becomes
        /// GOTOWE.
        /// </summary>
        private bool kod;
        /// <summary>
        /// True while an Unlock request is in flight. It blocks a second submission and switches
        /// the check button to its busy label.
        /// </summary>
        private bool kodSprawdza;
        /// <summary>
        /// Y at which the code message starts, kept so the panel height can be recomputed whenever
        /// the message changes. kodUwH holds the last message height applied; -1 forces the first
        /// update.
        /// </summary>
        private float kodDol;
        private float kodUwH;

        // Miary zależne od urządzenia (Miary).
        private float PI, TytK, PodK, OpisK, OpisL, OpisY, SekK, SpanK, EtapH, EtapB, EtapI, UwK, UwL, ChipK;
        /// <summary>
        /// Left edge, top and width of the detail panel, set in Buduj for each layout. IW and every
        /// panel row derive from these values.
        /// </summary>
        private float PlX, PlY, PlW;
        /// <summary>
        /// Number of wave chips per row: 4 in portrait, 7 otherwise. Miary sets it.
        /// </summary>
        private int KolFal;

        private RectTransform listaR;
        private ScrollRect listaSr;
        /// <summary>
        /// Bottom edge of the portrait tab grid, set by BudujListe. UlozPion places the panel 13 px
        /// below it.
        /// </summary>
        private float tabDol;
        private RawImage plyta;
        /// <summary>
        /// Parent for the panel's header texts. In the landscape phone layout this is the scroll
        /// content; otherwise it is the panel itself.
        /// </summary>
        private RectTransform plytaT;
        /// <summary>
        /// Child container that CzyscPlyte empties and BudujPlyte refills, so the header texts
        /// created once in Buduj survive every panel rebuild.
        /// </summary>
        private RectTransform plytaZaw;
        /// <summary>
        /// Last content height passed to PlytaWys. UlozPion uses it to place the map below the
        /// panel.
        /// </summary>
        private float plytaH;
        private TMP_Text plN;
        private TMP_Text plPod;
        private TMP_Text plOpis;
        /// <summary>
        /// References into the current panel build. CzyscPlyte sets them to null before each
        /// rebuild, and UstawPlyte skips any that stay null because the current state does not
        /// create them.
        /// </summary>
        private TMP_Text uwaga;
        private TMP_Text stanT;
        private TMP_Text falaSek;
        private TMP_Text falaPod;
        private TMP_Text startSek;
        private TMP_Text startPod;
        private TMP_Text zapB;
        private TMP_Text zapI;
        private TMP_Text kodUw;
        private Image zapIk;
        private RawImage zapTlo;
        /// <summary>
        /// Buttons that exist only in some panel states. They are nulled on rebuild so later
        /// updates never touch destroyed objects.
        /// </summary>
        private MenuNowe.GuzikUi wypisz;
        private MenuNowe.GuzikUi generalna;
        private MenuNowe.GuzikUi sprawdz;
        private TMP_InputField pole;
        private RawImage mapaPanel;
        private CanvasGroup mapaGrupa;
        private RectTransform mapaBox;
        private TMP_Text mapaPo;
        /// <summary>
        /// Side of the square map frame, fixed at 380 in BudujPanelMapy and reused by Mapa, Przygas
        /// and the pin placement.
        /// </summary>
        private float mapaBok;
        private MenuNowe.GuzikUi duzy;
        /// <summary>
        /// Big-button font sizes: duzyDl for labels longer than six characters, duzyKr for shorter
        /// ones. Both are set per layout in BudujDuzy.
        /// </summary>
        private float duzyDl;
        private float duzyKr;
        /// <summary>
        /// Action that KlikDuzy runs. UstawDuzy replaces it on every refresh; null leaves the
        /// button inert, for example while a sign-up is running.
        /// </summary>
        private Action duzyAkcja;
        /// <summary>
        /// Unscaled time at which the temporary subtitle reverts to PodpisStrony; 0 means nothing
        /// is pending.
        /// </summary>
        private float podsDo;
        /// <summary>
        /// Dark overlay inside the map frame. It is shown whenever the map group is dimmed, because
        /// the frame itself ignores the group's alpha.
        /// </summary>
        private Image mapaPrzygas;
        private UiZnak duzyKreska;

        /// <summary>
        /// Selected event id at the moment code mode was entered. OdswiezW leaves code mode once
        /// the selection moves to another event.
        /// </summary>
        private string kodPrzy = "";
        /// <summary>
        /// Code typed so far. It is kept here because the input field is recreated on every panel
        /// rebuild; PoleKodu restores it.
        /// </summary>
        private string kodTekst = "";
        /// <summary>
        /// Message shown under the code field; empty shows nothing. Typing clears it.
        /// </summary>
        private string kodUwaga = "";
        /// <summary>
        /// Id of the event whose TWÓJ START section was revealed with the big button while entry
        /// was still closed. PokazStart compares against it, and OnEnable clears it.
        /// </summary>
        private string startOdkryty = "";
        /// <summary>
        /// One entry per list row: the event id, or null for the trailing code row. BudujListe
        /// rebuilds the list, and OdswiezListe updates it on every refresh.
        /// </summary>
        private readonly List<Wiersz> wiersze = new List<Wiersz>();
        /// <summary>
        /// Signature of the last built list. Like plytaSig and mapaSig, an empty value forces the
        /// next refresh to rebuild.
        /// </summary>
        private string listaSig = "";
        private string plytaSig = "";
        /// <summary>
        /// Wave chips of the current panel build, matched to waves by id in UstawPlyte.
        /// </summary>
        private readonly List<Fala> fale = new List<Fala>();
        /// <summary>
        /// Condition rows of the current TWÓJ START build, in the same order as the list returned
        /// by NoweWarunki.
        /// </summary>
        private readonly List<Warunek> warunki = new List<Warunek>();
        private string mapaSig = "";
        /// <summary>
        /// Brightness last applied to the big button. Starting at true matches the freshly built
        /// button, so UstawDuzy recolours only on a real change.
        /// </summary>
        private bool duzyJasny = true;
        /// <summary>
        /// Key (text, language, font size) for which the big button's icon was last positioned.
        /// Empty forces UlozZnakDuzego to lay it out again.
        /// </summary>
        private string duzyZnakDla = "";

        /// <summary>Opis bieżącej akcji dużego przycisku.</summary>
        internal string DuzyOpis { get; private set; } = "";

        protected override string Nazwa
        {
            get { return "WYDARZENIA"; }
        }

        protected override bool NaUrzadzeniach
        {
            // Urzadzenia is always true, so Update checks MenuNowe.Aktywne rather than
            // MenuNowe.Komputer to decide whether the page stays.
            get { return Urzadzenia; }
        }

        protected override Vector4 ScenaTla
        {
            get { return new Vector4(960f, 700f, 560f, 170f); }
        }

        // "ekrany": nowa strona Wydarzeń włączona na wszystkich urządzeniach.
        internal static bool Urzadzenia
        {
            get { return true; }
        }

        /// <summary>
        /// Czy strona jest włączona. Wyłączanie: komenda <c>-garvoria-menu2wyd off</c> (albo 0)
        /// lub plik menu2wyd.txt w BramevelPlatforma.Dane z treścią 0. Po awarii strona zostaje wyłączona.
        /// </summary>
        public static bool Wlaczona
        {
            get
            {
                // Reads the switch lazily, once, on first access.
                if (brama < 0)
                {
                    brama = Czytaj() ? 1 : 0;
                }
                // A crash recorded in awariaWyd overrides an enabled switch.
                return brama == 1 && !awariaWyd;
            }
        }

        private static bool Czytaj()
        {
            try
            {
                // Looks for the flag followed by a value. The loop stops one short of the end, so
                // a flag given as the last argument, with no value after it, is ignored. Any value
                // except "off" or "0" enables the page.
                var a = Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length - 1; i++)
                {
                    if (a[i] == "-garvoria-menu2wyd")
                    {
                        return a[i + 1] != "off" && a[i + 1] != "0";
                    }
                }
                // Without the flag, the file decides. Only content that trims to exactly "0"
                // disables the page; any other content enables it, and so does a missing file.
                string path = System.IO.Path.Combine(BramevelPlatforma.Dane, "menu2wyd.txt");
                if (System.IO.File.Exists(path))
                {
                    return System.IO.File.ReadAllText(path).Trim() != "0";
                }
            }
            catch (Exception e)
            {
                // On any exception (for example, unreadable arguments or file) a warning is logged
                // and the method falls through to enabled.
                Debug.LogWarning("[ekrany] WYDARZENIA brama: " + e.Message);
            }
            return true;
        }

        // ===== Dołączanie =====

        /// <summary>Dokłada stronę do pulpitu, albo zwraca null, gdy nie wchodzi (nowe menu wyłączone, awaria).</summary>
        internal static WydarzeniaNowe Doloz(Canvas canvas, EventsScreen s, MainMenuController m)
        {
            // Refuses when the canvas or screen is absent or the page is switched off or has
            // crashed. A null result tells the caller to keep the older page.
            if (canvas == null || s == null || !Wlaczona)
            {
                return null;
            }
            // With a computer format the page needs MenuNowe.Komputer. Otherwise it needs both
            // Urzadzenia and MenuNowe.Aktywne, because the conditional operator binds more loosely
            // than ||.
            bool pc = MenuNowe.Format == FormatMenu.Komputer;
            if (pc ? !MenuNowe.Komputer : !Urzadzenia || !MenuNowe.Aktywne)
            {
                // Urzadzenia is always true, so every refusal reaching this point is logged.
                if (pc || Urzadzenia)
                {
                    Debug.Log("[ekrany] WYDARZENIA: nowe menu wyłączone, strona dotychczasowa");
                }
                return null;
            }
            var scaler = canvas.GetComponent<CanvasScaler>();
            // Remembers the current reference resolution so it can be restored if building fails.
            Vector2 przedtem = scaler != null ? scaler.referenceResolution : Vector2.zero;
            try
            {
                // AddComponent odpala od razu Awake/OnEnable, układ musi już znać referencję.
                if (scaler != null)
                {
                    scaler.referenceResolution = new Vector2(1920f, 1080f);
                }
                // After AddComponent the order is: wire the data source, call the base Ustaw with
                // the menu controller, then hide the older page's children.
                var p = canvas.gameObject.AddComponent<WydarzeniaNowe>();
                p.sc = s;
                p.Ustaw(m);
                p.UkryjStara();
                return p;
            }
            catch (Exception e)
            {
                // On failure: logs the error, marks the session as crashed, restores the reference
                // resolution and returns null, so the older page stays in use.
                Debug.LogError("[ekrany] AWARIA WYDARZENIA: " + e);
                awariaWyd = true;
                if (scaler != null)
                {
                    scaler.referenceResolution = przedtem;
                }
                return null;
            }
        }

        /// <summary>Czy ekran widać.</summary>
        public bool Widac
        {
            // Visible only while the base page's layer exists and is active itself. Its parents'
            // state is not checked.
            get { return warstwa != null && warstwa.gameObject.activeSelf; }
        }

        // Treść dotychczasowej strony pod spodem jest gaszona, a po zdjęciu nowej strony wraca.
        private readonly List<GameObject> ukryte = new List<GameObject>();

        private void UkryjStara()
        {
            // Deactivates every active direct child of the canvas except the page layer and
            // records it in ukryte. Children that were already inactive are not recorded, so
            // PokazStara will not switch them on. Doloz and every Buduj call this; a child hidden
            // on an earlier call is already inactive and is not recorded twice.
            for (int i = 0; i < transform.childCount; i++)
            {
                GameObject co = transform.GetChild(i).gameObject;
                if (warstwa != null && co == warstwa.gameObject)
                {
                    continue;
                }
                if (co.activeSelf)
                {
                    co.SetActive(false);
                    ukryte.Add(co);
                }
            }
        }

        private void PokazStara()
        {
            // Reactivates only what UkryjStara switched off, skipping objects destroyed in the
            // meantime (Unity's null comparison), then forgets the list.
            foreach (GameObject co in ukryte)
            {
                if (co != null)
                {
                    co.SetActive(true);
                }
            }
            ukryte.Clear();
            var scaler = GetComponent<CanvasScaler>();
            var canvas = GetComponent<Canvas>();
            // Only when the canvas still has both a CanvasScaler and a Canvas is it handed to
            // EventUi.Readable.
            if (scaler != null && canvas != null)
            {
                EventUi.Readable(canvas);
            }
        }

        protected override void PoAwarii()
        {
            // Crash handling for the base page: block the page for the session, bring the older
            // page back and tell EventsScreen through NowaZdjeta that the new page is gone.
            awariaWyd = true;
            PokazStara();
            if (sc != null)
            {
                sc.NowaZdjeta();
            }
        }

        private void AwariaOdswiezania(Exception e)
        {
            // Destroys the layer and nulls warstwa, so any later OdswiezW returns at once. An
            // exception inside PoAwarii is only logged, and the component is still disabled.
            Debug.LogError("[ekrany] AWARIA WYDARZENIA: " + e);
            if (warstwa != null)
            {
                Destroy(warstwa.gameObject);
            }
            warstwa = null;
            try
            {
                PoAwarii();
            }
            catch (Exception e2)
            {
                Debug.LogWarning("[ekrany] WYDARZENIA: " + e2);
            }
            enabled = false;
        }

        // ===== Budowanie =====

        protected override void OnEnable()
        {
            // Resets the transient choices each time the component is enabled: code mode, the code
            // message and the revealed start. The typed code and the event selection stay.
            kod = false;
            kodUwaga = "";
            startOdkryty = "";
            base.OnEnable();
        }

        private void Miary()
        {
            // Sets every device-dependent measurement. The first value of each pair is for phones,
            // the second for other formats. Buduj calls this before building anything, because all
            // layout reads these fields.
            bool tel = Tel;
            PI = tel ? 18f : 26f;
            TytK = tel ? 22f : 26f;
            PodK = tel ? 15f : 16f;
            OpisK = tel ? 15f : 16.5f;
            OpisL = tel ? 22f : 24f;
            OpisY = tel ? 56f : 65f;
            SekK = tel ? 15f : 13.5f;
            SpanK = tel ? 15f : 15.5f;
            EtapH = tel ? 122f : 125f;
            EtapB = tel ? 22f : 26f;
            EtapI = tel ? 13f : 12f;
            UwK = tel ? 15f : 14.5f;
            UwL = tel ? 22f : 21f;
            ChipK = 19f;
            // Portrait fits four wave chips per row, other formats seven; BudujPlyte sizes the
            // chips from this.
            KolFal = Pion ? 4 : 7;
        }

        protected override void Buduj(RectTransform R)
        {
            if (Komp)
            {
                MenuNowe.ProbaAwarii(GetType().Name);
            }
            if (sc == null)
            {
                // Without EventsScreen nothing can be shown, so building stops with an exception
                // instead of producing an empty page.
                throw new InvalidOperationException("brak EventsScreen");
            }
            // Hides older content again and reloads measurements. It then clears every cached row,
            // chip, condition, button reference and signature, so the closing OdswiezW rebuilds
            // everything in the new layer.
            UkryjStara();
            Miary();
            wiersze.Clear();
            fale.Clear();
            warunki.Clear();
            listaSig = plytaSig = mapaSig = "";
            pole = null;
            sprawdz = null;
            wypisz = generalna = null;

            Naglowek(R, "WYDARZENIA", PodpisStrony, Zamknij);

            // Number of children after the header. It is passed to Glebia with the left block's
            // rectangle; panelE serves the same role for the right block.
            int naglE = R.childCount;
            // Three layouts follow. Computer or tablet uses fixed columns: the list is 424 wide at
            // x 64, the panel starts at x 540 and the map column at 1432. Landscape phone (Poz)
            // puts a 300-wide list on the left with a scrolling panel beside it. Portrait puts a
            // tab strip on top with the panel and map stacked below.
            if (Komp || Tab)
            {
                listaR = MenuNowe.Pusty(R, "Lista", 64f, 188f, 424f, 640f);
            }
            else if (Poz)
            {
                // Landscape phone list height: the full height minus a 6 px bottom margin, the 70
                // px big button, an 8 px gap and the 76 px top.
                listaR = MenuNowe.Pusty(R, "Lista", X0, 76f, 300f, FH - 6f - 70f - 8f - 76f);
            }
            else
            {
                // Portrait strip starts one tab row (106) tall. BudujListe resizes it to the real
                // number of rows.
                listaR = MenuNowe.Pusty(R, "Lista", X0, Gora, X1 - X0, 106f);
            }
            listaSr = null;
            RectTransform blokL = null;
            if (Komp || Tab)
            {
                blokL = Glebia(R, "BlokL", 64f, 188f, 424f, 640f, naglE, MenuNowePochyl.Rola.L);
            }
            else if (Poz)
            {
                blokL = Glebia(R, "BlokL", X0, 76f, 300f, FH - 6f - 76f, naglE, MenuNowePochyl.Rola.L);
            }
            if (Komp || Tab)
            {
                OsObrotu(blokL, 0f, 320f);
            }

            if (Poz)
            {
                // Panel starts 16 px right of the 300-wide list and fills the rest of the width.
                PlX = X0 + 316f;
                PlY = 76f;
                PlW = X1 - PlX;
                plytaT = MenuNowe.PlytaPrzewijana(Tresc, "Srodek", PlX, PlY, PlW, FH - 6f - 76f, out _);
                // PlytaPrzewijana returns the scroll content; the framed RawImage sits two levels
                // above it.
                plyta = plytaT.parent.parent.GetComponent<RawImage>();
            }
            else
            {
                PlX = Pion ? X0 : 540f;
                // Portrait panel starts one tab row plus a 13 px gap below the top. UlozPion moves
                // it once the real tab height is known.
                PlY = Pion ? Gora + 106f + 13f : 184f;
                PlW = Pion ? (X1 - X0) : (852f + DX);
                plyta = MenuNowe.Plyta(Tresc, "Srodek", PlX, PlY, PlW, 600f, 0.94f, 0.9f, true);
                plytaT = plyta.rectTransform;
                if (!Tel)
                {
                    MenuNowePochyl.Zaloz(plyta.rectTransform, MenuNowePochyl.Rola.Plyta);
                }
            }
            // Nominal height until BudujPlyte's first PlytaWys sets the real value.
            plytaH = 600f;
            if (Tel)
            {
                KeyboardLift.Wrap(plyta.rectTransform);
            }

            // Title takes 62 percent of the inner width. The subtitle starts at PI + 300, but Za
            // moves it right behind the title's text on every refresh.
            plN = MenuNowe.Napis(plytaT, "Naglowek", "", PI, Tel ? 19f : 22f, (PlW - 2f * PI) * 0.62f, TytK * 1.38f, TytK, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Left, false);
            plPod = MenuNowe.Napis(plytaT, "Pod", "", PI + 300f, Tel ? 25.5f : 33.5f, 360f, 22f, PodK, MenuNowe.Lim, MenuNowe.Gruby, TextAlignmentOptions.Left, false);
            plPod.gameObject.AddComponent<JezykBez>();
            plN.gameObject.AddComponent<JezykBez>();
            // Description width is capped at 720 px. Akapit then fixes its line pitch at OpisL, so
            // WysAkapitu can convert its height to whole lines.
            plOpis = MenuNowe.Napis(plytaT, "Opis", "", PI, OpisY, Mathf.Min(720f, PlW - 2f * PI), OpisL * 2f, OpisK, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.TopLeft, true);
            Akapit(plOpis, OpisL);
            plOpis.gameObject.AddComponent<JezykBez>();
            // Holder for everything BudujPlyte creates below the description. It starts 10 px tall
            // at the panel's origin.
            plytaZaw = MenuNowe.Pusty(plytaT, "Tresc", 0f, 0f, PlW, 10f);

            int panelE = R.childCount;
            mapaPanel = null;
            mapaBox = null;
            mapaPo = null;
            mapaGrupa = null;

            // The map column exists only in the computer/tablet and portrait layouts. In landscape
            // phone mapaPanel stays null, so OdswiezMape returns at once.
            if (Komp || Tab)
            {
                BudujPanelMapy(Tresc, 1432f + DX, 176f, 424f, 600f);
            }
            else if (Pion)
            {
                // Portrait map starts 620 px below the panel top. UlozPion moves it below the
                // panel's real height on each refresh.
                BudujPanelMapy(Tresc, X0, PlY + 620f, X1 - X0, 521f);
            }

            // The big button is built before the right block is created, so the block, starting at
            // y 176 with a height of 780, takes in both the map panel and the button placed at y
            // 790.
            BudujDuzy();
            if (Komp || Tab)
            {
                OsObrotu(Glebia(R, "BlokP", 1432f + DX, 176f, 424f, 780f, panelE, MenuNowePochyl.Rola.P), 424f, 390f);
            }
            else if (Poz && blokL != null)
            {
                // In landscape phone the big button moves into the left block, keeping its world
                // position, so it sits under the list.
                duzy.tlo.transform.SetParent(blokL, true);
            }

            OdswiezW();
        }

        private static void OsObrotu(RectTransform blok, float x, float y)
        {
            // Without a MenuNowePochyl on the block, nothing changes. Otherwise the block turns
            // around the given point instead of its own.
            MenuNowePochyl p = blok != null ? blok.GetComponent<MenuNowePochyl>() : null;
            if (p == null)
            {
                return;
            }
            p.wlasnySrodek = true;
            p.srodekObrotu = new Vector2(x, y);
        }

        private static void Akapit(TMPro.TMP_Text t, float wiersz)
        {
            // Sets the line spacing so one line takes exactly `wiersz` pixels, counting
            // TextMeshPro's base pitch as 1.22 × font size. Example: size 16.5 and wiersz 24 give
            // 24 / 16.5 - 1.22 = 0.2345, so spacing 23.45; the line pitch is 16.5 × (1.22 +
            // 0.2345) = 24. Autosize may shrink the text to 85 percent, and overflow is allowed.
            t.lineSpacing = Mathf.Max(0f, (wiersz / t.fontSize - 1.22f) * 100f);
            t.fontSizeMin = t.fontSize * 0.85f;
            t.overflowMode = TextOverflowModes.Overflow;
        }

        /// <summary>Ustawia wysokość opisu wydarzenia (co najmniej jeden wiersz) i zwraca zadaną wysokość.</summary>
        private float WysOpisu(float h)
        {
            // Resizes only when the change exceeds half a pixel, and never below one line (OpisL).
            // The returned value is the requested height, which is 0 for an empty description, so
            // the next row moves up accordingly.
            var rt = plOpis.rectTransform;
            if (Mathf.Abs(rt.sizeDelta.y - h) > 0.5f)
            {
                rt.sizeDelta = new Vector2(rt.sizeDelta.x, Mathf.Max(h, OpisL));
            }
            return h;
        }

        /// <summary>Wysokość napisu przy zadanym odstępie linii, najwyżej <paramref name="maks"/> wierszy.</summary>
        private static float WysAkapitu(TMPro.TMP_Text t, string s, float wiersz, int maks = 4)
        {
            // Empty text takes no height. Otherwise the preferred height at the text's current
            // width is divided by the line pitch from Akapit and rounded up. The 0.15 subtracted
            // first absorbs slight overshoot. Example with pitch 24: 50 px → 2.08 - 0.15 → 2 lines
            // → 48 px; 75 px → 2.975 → 3 lines. The result is clamped to 1..maks lines.
            if (string.IsNullOrEmpty(s))
            {
                return 0f;
            }
            float szer = t.rectTransform.sizeDelta.x;
            float h = t.GetPreferredValues(s, szer, 1000f).y;
            return Mathf.Clamp(Mathf.CeilToInt(h / (t.fontSize * (1.22f + t.lineSpacing / 100f)) - 0.15f), 1, maks) * wiersz;
        }

        // ===== Teksty =====

        private static string T(string pl, string en) { return Jezyk.En ? en : pl; }

        private static bool Data(string ymd, out DateTime d)
        {
            // Accepts only the exact yyyy-MM-dd form. Null is treated as empty and fails, leaving
            // d at default(DateTime).
            return DateTime.TryParseExact(ymd ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
        }

        private static string DzienData(EvEventDto ev)
        {
            // An unparsable date falls back to EvJson.DateShort; otherwise the result is the
            // weekday name plus day.month.
            if (!Data(ev.date, out DateTime d))
            {
                return EvJson.DateShort(ev.date);
            }
            return (Jezyk.En ? DniEn : DniPl)[(int)d.DayOfWeek] + " " + d.ToString("dd.MM");
        }

        private static string Meta(EvEventDto ev)
        {
            if (ev == null)
            {
                return "";
            }
            // Lap-based finish: the count with a Polish plural (1 → okrążenie, 2–4 → okrążenia,
            // otherwise okrążeń) and the distance. Example: 3 laps of a 12.5 km route give "3
            // okrążenia · 37,5 km".
            if (ev.finish_laps > 0)
            {
                int l = ev.finish_laps;
                string los = Jezyk.En
                    ? l + (l == 1 ? " lap" : " laps")
                    : l + (l == 1 ? " okrążenie" : (l <= 4 ? " okrążenia" : " okrążeń"));
                // Distance is route length times laps. If the route length is unknown, the finish
                // distance in metres is used instead; with neither, only the lap count is shown.
                float pl = EventsScreen.NowaTrasaKm(ev.route_id) * l;
                if (pl <= 0f && ev.finish_m > 0)
                {
                    pl = ev.finish_m / 1000f;
                }
                return pl > 0f ? los + " · " + Km(pl) + " km" : los;
            }
            // Without laps or a positive finish distance the meta text is empty, and callers then
            // drop the " · rower" part.
            if (ev.finish_m <= 0)
            {
                return "";
            }
            return Km(ev.finish_m / 1000f) + " km";
        }

        private static string Km(float km)
        {
            // At most one decimal, with a comma in Polish: 37.5 → "37,5" in Polish and "37.5" in
            // English; 20.0 → "20".
            return km.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', Jezyk.En ? '.' : ',');
        }

        private static string Godz(string label)
        {
            string s = (label ?? "").Trim();
            // Drops a leading zero only from a five-character "0H:MM" label: "07:30" becomes
            // "7:30", while "17:30" and longer labels stay as they are.
            return (s.Length == 5 && s[0] == '0' && s[2] == ':') ? s.Substring(1) : s;
        }

        private static string NazwaEv(EvEventDto ev)
        {
            string l = ev?.label ?? "";
            if (Jezyk.En)
            {
                // In English, a stage label matching rxEtap becomes "VIRTUAL STAGE N". Example: "2
                // etap wirtualny" yields group 2 = "2". Any other label, and every label in
                // Polish, is simply uppercased.
                var m = rxEtap.Match(l);
                if (m.Success)
                {
                    string nr = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                    return "VIRTUAL STAGE " + nr;
                }
            }
            return l.ToUpperInvariant();
        }

        private static string Pierwsza(string s)
        {
            // Uppercases only the first character; null or empty gives "".
            return string.IsNullOrEmpty(s) ? "" : char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        private static string Odliczanie(long ms)
        {
            // Negative remaining time counts as zero, and milliseconds round up to whole seconds.
            if (ms < 0)
            {
                ms = 0;
            }
            long s = (ms + 999) / 1000;
            long dni = s / 86400;
            // Two days or more show whole days only: 200,000,000 ms → 200,000 s → "za 2 dni". One
            // day adds whole hours: 90,061,500 ms → 90,062 s → 1 day and 3,662 s → "za 1 dzień 1
            // h". Under a day, EventMath.Clock formats the rounded seconds. StanKrotki and
            // StanDlugi rely on only the day forms starting with "za"/"in".
            if (dni >= 2)
            {
                return T("za " + dni + " dni", "in " + dni + " days");
            }
            if (dni == 1)
            {
                return T("za 1 dzień " + (s % 86400 / 3600) + " h", "in 1 day " + (s % 86400 / 3600) + " h");
            }
            return EventMath.Clock(s * 1000);
        }

        /// <summary>Warunki jak na plakacie: bez nawiasów i myślników, z przecinkiem.</summary>
        private static string Czysty(string s)
        {
            // Null gives "", and empty input is returned unchanged.
            if (string.IsNullOrEmpty(s))
            {
                return s ?? "";
            }
            // The bracketed sensor-tile hint becomes " w CZUJNIKACH". Spaced dashes become commas
            // and bare dashes become hyphens. A bracketed remark then becomes a comma clause: "HR
            // (pas)" → "HR, pas".
            s = s.Replace(" (kafel CZUJNIKI)", " w CZUJNIKACH")
                 .Replace(" — ", ", ").Replace(" – ", ", ").Replace("—", "-").Replace("–", "-");
            return s.Replace(" (", ", ").Replace("(", "").Replace(")", "");
        }

        /// <summary>Pływanie i bieg z opisu dystansu (np. "600 m", "5 km"), gdy są w nim trzy odcinki.</summary>
        private static bool Etapy(EvEventDto ev, out string plyw, out string bieg)
        {
            plyw = bieg = "";
            // Collects every number-plus-unit in the distance label, with "." or "," decimals.
            // With fewer than three matches it returns false. Otherwise the first match is the
            // swim and the third the run, with any decimal point turned into a comma: "600 m / 20
            // km / 5 km" → "600 m" and "5 km". The middle value is ignored, because the bike
            // distance comes from Meta.
            var ms = Regex.Matches(ev.dist_label ?? "", @"(\d+(?:[.,]\d+)?)\s*(km|m)\b");
            if (ms.Count < 3)
            {
                return false;
            }
            plyw = ms[0].Groups[1].Value.Replace('.', ',') + " " + ms[0].Groups[2].Value;
            bieg = ms[2].Groups[1].Value.Replace('.', ',') + " " + ms[2].Groups[2].Value;
            return true;
        }

        // ===== Dane =====

        protected override void Odswiez()
        {
            // Any exception during a refresh hands over to AwariaOdswiezania, which takes the page
            // down instead of letting the error repeat every frame.
            try
            {
                OdswiezW();
            }
            catch (Exception e)
            {
                AwariaOdswiezania(e);
            }
        }

        private bool Zakonczone(EvEventDto ev)
        {
            // An event counts as ended only when EventsClient reports the live phase "done".
            return ev != null && EventsClient.LivePhase(ev) == "done";
        }

        private static bool Zapisany(EvEventDto ev) { return ev != null && EventsClient.IsSigned(ev); }

        /// <summary>
        /// Bike leg done only when the player's own record reports finished == 1.
        /// </summary>
        private static bool Ukonczony(EvEventDto ev) { return ev != null && ev.me != null && ev.me.finished == 1; }

        /// <summary>Fala już jedzie albo startuje w ciągu doby.</summary>
        private bool DzienWyscigu(EvEventDto ev, EvWaveDto cel)
        {
            if (ev == null || cel == null)
            {
                return false;
            }
            // A running event counts as race day whatever wave is targeted.
            if (EventsClient.LivePhase(ev) == "live")
            {
                return true;
            }
            // Within 24 h (86,400,000 ms) of the target wave's start. A start already in the past
            // gives a negative difference, so it also counts.
            return cel.StartMs - ServerClock.NowMs() <= 86400000;
        }

        private void OdswiezW()
        {
            // Nothing to refresh until Buduj has created the layer, and nothing after a crash has
            // nulled it.
            if (sc == null || warstwa == null)
            {
                return;
            }
            // Restores the default subtitle once the temporary explanation set by the big button
            // has expired.
            if (podsT != null && podsDo > 0f && Time.unscaledTime > podsDo)
            {
                podsDo = 0f;
                podsT.text = PodpisStrony;
            }
            var lista = sc.NowaLista();
            // Code mode ends when EventsScreen has moved to a different selected event (one not
            // recorded in kodPrzy) that exists, so a selection made elsewhere wins over the code
            // panel.
            if (kod && !string.IsNullOrEmpty(sc.NowyWybranyId) && sc.NowyWybranyId != kodPrzy && sc.NowyWybrany != null)
            {
                kod = false;
            }
            // With no selection yet, the first event is selected quietly. An empty list leaves it
            // null, and the panel then explains why.
            if (!kod && sc.NowyWybrany == null && lista.Count > 0)
            {
                sc.NowyWybierzCicho(lista[0].id);
            }
            // In code mode the list and panel get no event, while the map still receives the
            // selection. It is shown dimmed because of the second argument.
            EvEventDto wiersz = kod ? null : sc.NowyWybrany;
            EvEventDto etap = sc.NowyWybrany;
            OdswiezListe(lista, wiersz);
            OdswiezPlyte(wiersz, lista.Count);
            // The map is fully visible only for a real selected event that has not ended.
            OdswiezMape(etap, wiersz != null && !Zakonczone(wiersz));
            OdswiezDuzy(wiersz, lista.Count);
            // Portrait stacks panel and map vertically, so their positions follow the panel height
            // on every refresh.
            if (Pion)
            {
                UlozPion();
            }
        }

        // ===== Lista =====

        private void OdswiezListe(List<EvEventDto> lista, EvEventDto ev)
        {
            // The signature covers only language, ids and test flags. Status texts change often
            // and are rewritten below without rebuilding rows.
            string sig = (Jezyk.En ? "en|" : "pl|");
            foreach (var e in lista)
            {
                sig += e.id + "|" + (e.is_test == 1 ? "t" : "") + "|";
            }
            if (sig != listaSig)
            {
                listaSig = sig;
                BudujListe(lista);
            }
            for (int i = 0; i < wiersze.Count; i++)
            {
                var w = wiersze[i];
                bool wybr;
                string wartosc;
                string lewy = "";
                // The code row has a null id and is selected exactly when code mode is on.
                if (w.id == null)
                {
                    wybr = kod;
                    wartosc = T("wpisz kod od organizatora", "enter the organiser's code");
                }
                else
                {
                    // A row whose id is no longer in the list is left untouched.
                    var e = lista.Find(x => x.id == w.id);
                    if (e == null)
                    {
                        continue;
                    }
                    wybr = !kod && ev != null && ev.id == e.id;
                    wartosc = WartoscWiersza(e);
                    if (e.is_test == 1)
                    {
                        // Test events get a left-hand note that they do not count towards the
                        // league.
                        lewy = T("TEST, nie liczy się do Ligi", "TEST, does not count for the Bramevel");
                    }
                }
                // Each layout has its own row updater, matching how BudujListe created the rows.
                if (Komp || Tab)
                {
                    MenuNowe.UstawWiersz(w.u, wartosc, lewy);
                }
                else if (Poz)
                {
                    MenuNowe.UstawZakladke(w.u, wartosc);
                }
                else
                {
                    ZakladkaPion(w.u, wartosc);
                }
                MenuNowe.UstawWybrany(w.u, wybr);
                // The drawn code icon turns white on the selected row and stays lime otherwise.
                if (w.kodIk != null)
                {
                    foreach (var g in w.kodIk)
                    {
                        if (g != null)
                        {
                            g.color = wybr ? Color.white : MenuNowe.Lim;
                        }
                    }
                }
            }
        }

        /// <summary>Zakładka pionowa: wartość pod nazwą wydarzenia, czcionka wartości zmniejszana,
        /// gdy tekst nieco się nie mieści; oba napisy wyśrodkowane w pionie.</summary>
        private static void ZakladkaPion(MenuNowe.WierszUi u, string wartosc)
        {
            // Tabs created before the list was filled may be null; they are skipped.
            if (u == null)
            {
                return;
            }
            // Font fitting runs only when the text changes. If the text is too wide, but by no
            // more than 1/0.88 (about 13.6 percent), the size shrinks proportionally with 1
            // percent headroom; otherwise it stays 16 and the text wraps. Example at 100 px width:
            // a 110 px text → 16 × 100 / 110 × 0.99 ≈ 14.4; a 120 px text stays 16.
            if (u.w.text != wartosc)
            {
                u.w.text = wartosc;
                float szer = u.w.rectTransform.sizeDelta.x;
                // In English the width is measured on Jezyk.T(wartosc) rather than the raw value.
                float zywa = u.w.GetPreferredValues(Jezyk.En ? Jezyk.T(wartosc) : wartosc, 9999f, 100f).x;
                float docz = (zywa > szer && zywa * 0.88f <= szer) ? 16f * szer / zywa * 0.99f : 16f;
                u.w.enableAutoSizing = false;
                u.w.fontSize = docz;
            }
            u.n.ForceMeshUpdate();
            u.w.ForceMeshUpdate();
            // Line counts come from the freshly generated meshes and are clamped to 1–2. The name
            // uses 17.5 px per line, the value 19 px, with a 3 px gap between them.
            int nw1 = Mathf.Clamp(u.n.textInfo.lineCount, 1, 2);
            int nw2 = Mathf.Clamp(u.w.textInfo.lineCount, 1, 2);
            float wn1 = nw1 * 17.5f, wn2 = nw2 * 19f, wys = u.rt.sizeDelta.y;
            // Top offset that centres both texts in the tab, at least 8 px. Example: a 106 px tab
            // with one line each gives (111 - 39.5) / 2 = 35.75.
            float gora = Mathf.Max(8f, (wys + 5f - (wn1 + 3f + wn2)) * 0.5f);
            var rn = u.n.rectTransform;
            var rw = u.w.rectTransform;
            // Positions and sizes are written only when they differ by more than half a pixel, so
            // unchanged tabs are not reassigned on each refresh.
            if (Mathf.Abs(rn.anchoredPosition.y + gora) > 0.5f)
            {
                rn.anchoredPosition = new Vector2(rn.anchoredPosition.x, -gora);
            }
            if (Mathf.Abs(rw.anchoredPosition.y + gora + wn1 + 3f) > 0.5f)
            {
                rw.anchoredPosition = new Vector2(rw.anchoredPosition.x, -(gora + wn1 + 3f));
            }
            if (Mathf.Abs(rw.sizeDelta.y - 40f) > 0.5f)
            {
                rw.sizeDelta = new Vector2(rw.sizeDelta.x, 40f);
            }
        }

        private string WartoscWiersza(EvEventDto e)
        {
            // Row text by priority: ended (day.month plus "finished"), then bike leg done, then
            // signed up (with the target wave hour when there is one), otherwise weekday and date
            // with the bike distance.
            if (Zakonczone(e))
            {
                return (Data(e.date, out DateTime ddata) ? ddata.ToString("dd.MM") : EvJson.DateShort(e.date)) + T(" · zakończony", " · finished");
            }
            if (Ukonczony(e))
            {
                return T("rower ukończony", "bike leg finished");
            }
            if (Zapisany(e))
            {
                EvWaveDto c = sc.NowaFalaCel(e);
                return c != null ? T("zapisany · fala ", "signed up · wave ") + Godz(c.label) : T("zapisany", "signed up");
            }
            string dist = Meta(e);
            return DzienData(e) + (dist.Length > 0 ? T(" · rower ", " · bike ") + dist : "");
        }

        private void BudujListe(List<EvEventDto> lista)
        {
            // Children are deactivated before Destroy, because Destroy takes effect only at the
            // end of the frame and the old rows would otherwise show alongside the new ones.
            for (int i = listaR.transform.childCount - 1; i >= 0; i--)
            {
                GameObject z = listaR.transform.GetChild(i).gameObject;
                z.SetActive(false);
                Destroy(z);
            }
            wiersze.Clear();
            listaSr = null;
            // One row per event plus the trailing "event by code" row.
            int n = lista.Count + 1;
            RectTransform boks = listaR;
            if (Komp || Tab)
            {
                // Im więcej wierszy, tym niższe i ciaśniej ułożone.
                float wys = n <= 4 ? 124f : (n == 5 ? 108f : (n == 6 ? 94f : 80f));
                // Worked sizes for the 640 px column: 4 rows → 4 × 124 + 3 × 14 = 538; 6 rows →
                // 564 + 70 = 634; 7 rows → 560 + 60 = 620; 8 rows → 640 + 70 = 710. Only from 8
                // rows (7 events) does the list overflow and scroll.
                float odst = n >= 7 ? 10f : 14f;
                // Font factor for the row builder: full size up to 4 rows, 26/31 for 5–6, 0.8
                // beyond.
                float fk = n <= 4 ? 1f : (n <= 6 ? 26f / 31f : 0.8f);
                float wszys = n * wys + (n - 1) * odst;
                if (wszys > 640f)
                {
                    // When rows overflow, they go into a scroll view whose content is as tall as
                    // all the rows.
                    boks = MenuNowe.Przewijana(listaR.transform, "Przewijana", 0f, 0f, 424f, 640f, out listaSr);
                    boks.sizeDelta = new Vector2(0f, wszys);
                }
                for (int i = 0; i < n; i++)
                {
                    var e = i < lista.Count ? lista[i] : null;
                    string id = e?.id;
                    // Icons: screen for the code row, cup for ended events, calendar otherwise.
                    string ikona = e == null ? "ekran" : (Zakonczone(e) ? "puchar" : "kalendarz");
                    string tyt = e == null ? "WYDARZENIE NA KOD" : NazwaEv(e);
                    MenuNowe.WierszUi u = MenuNowe.WierszLiczby(boks, "Wiersz" + i, ikona, tyt, 0f, i * (wys + odst), 424f, wys, 0.94f, 0.9f, fk);
                    u.n.fontSizeMax = 14f * (fk < 1f ? 0.95f : 1f);
                    u.n.rectTransform.sizeDelta = new Vector2(u.n.rectTransform.sizeDelta.x, 18f);
                    // Value font cap follows the row height (25 / 21 / 19), and the value box is
                    // 1.3 × that cap tall.
                    u.w.fontSizeMax = n <= 4 ? 25f : (n <= 6 ? 21f : 19f);
                    u.w.rectTransform.sizeDelta = new Vector2(u.w.rectTransform.sizeDelta.x, u.w.fontSizeMax * 1.3f);
                    u.w.fontStyle = FontStyles.Bold;
                    u.w.gameObject.AddComponent<JezykBez>();
                    if (e != null)
                    {
                        u.n.gameObject.AddComponent<JezykBez>();
                    }
                    // The code row calls WybierzKod. Event rows call Wybierz with the id captured
                    // from this iteration's local, so each row keeps its own id.
                    MenuNoweHover h = MenuNowe.Klik(u.tlo, id == null ? (UnityEngine.Events.UnityAction)WybierzKod : () => { Wybierz(id); });
                    h.jasny = null;
                    // Hover tints the row's left strip lime. A selected row stays lime when hover
                    // ends.
                    h.Zmiana = on =>
                    {
                        if (u.lewa != null)
                        {
                            u.lewa.color = (on || u.wybrany) ? MenuNowe.Lim : MenuNowe.Lewa;
                        }
                    };
                    var w = new Wiersz { id = id, u = u };
                    if (id == null)
                    {
                        // Only the code row gets the drawn code icon, which OdswiezListe
                        // recolours.
                        w.kodIk = ZnakKodu(u.ik);
                    }
                    wiersze.Add(w);
                }
            }
            else if (Poz)
            {
                // Jedna kolumna zakładek, przewijana, gdy się nie mieści.
                float ldol = listaR.sizeDelta.y;
                // Each tab is 76 tall plus an 8 px gap, with no gap after the last: 5 rows → 412
                // px. Above the list height the tabs scroll.
                float wszyP = n * 84f - 8f;
                if (wszyP > ldol)
                {
                    boks = MenuNowe.Przewijana(listaR.transform, "Przewijana", 0f, 0f, 300f, ldol, out listaSr);
                    boks.sizeDelta = new Vector2(0f, wszyP);
                }
                for (int i = 0; i < n; i++)
                {
                    var e = i < lista.Count ? lista[i] : null;
                    string id = e?.id;
                    MenuNowe.WierszUi u = MenuNowe.Zakladka(boks, "Wiersz" + i, e == null ? "WYDARZENIE NA KOD" : NazwaEv(e), 0f, i * 84f, 300f, 76f, id == null ? (UnityEngine.Events.UnityAction)WybierzKod : () => { Wybierz(id); });
                    u.w.gameObject.AddComponent<JezykBez>();
                    if (e != null)
                    {
                        u.n.gameObject.AddComponent<JezykBez>();
                    }
                    wiersze.Add(new Wiersz { id = id, u = u });
                }
            }
            else
            {
                // Zakładki pionowe: trzy w rzędzie.
                float sz = Mathf.Floor((X1 - X0 - 16f) / 3f);
                // Three tabs per row with 8 px gaps. The strip grows to fit: 4 rows' worth of
                // items → (4 + 2) / 3 = 2 rows → 2 × 106 + 8 = 220 px. Tabs step down by 114,
                // which is 106 + 8.
                int rzedy = (n + 2) / 3;
                listaR.sizeDelta = new Vector2(X1 - X0, rzedy * 106f + (rzedy - 1) * 8f);
                for (int i = 0; i < n; i++)
                {
                    var e = i < lista.Count ? lista[i] : null;
                    string id = e?.id;
                    MenuNowe.WierszUi u = MenuNowe.Zakladka(listaR, "Wiersz" + i, e == null ? "WYDARZENIE NA KOD" : NazwaEv(e), (i % 3) * (sz + 8f), (i / 3) * 114f, sz, 106f, id == null ? (UnityEngine.Events.UnityAction)WybierzKod : () => { Wybierz(id); });
                    u.n.enableWordWrapping = true;
                    u.n.rectTransform.sizeDelta = new Vector2(u.n.rectTransform.sizeDelta.x, 38f);
                    u.n.alignment = TextAlignmentOptions.TopLeft;
                    u.n.overflowMode = TextOverflowModes.Overflow;
                    u.w.gameObject.AddComponent<JezykBez>();
                    if (e != null)
                    {
                        u.n.gameObject.AddComponent<JezykBez>();
                    }
                    wiersze.Add(new Wiersz { id = id, u = u });
                }
                // Bottom of the tab strip, used by UlozPion to place the panel.
                tabDol = Gora + listaR.sizeDelta.y;
            }
            // New children need the tilt and touch components refreshed so they include the rows.
            PochylOdNowa(listaR);
            DotykOdNowa();
        }

        /// <summary>Ikona kodu na wierszu wydarzenia na kod: obwódka z trzema kropkami.</summary>
        private static Graphic[] ZnakKodu(Image ik)
        {
            // Hides the original icon and draws a scaled outline with three dots in its place, all
            // scaled by k = icon width / 24. It returns the graphics so OdswiezListe can recolour
            // them.
            if (ik == null)
            {
                return null;
            }
            ik.enabled = false;
            var rt = ik.rectTransform;
            float k = rt.sizeDelta.x / 24f;
            var el = new List<Graphic>(MenuNowe.Obwodka(MenuNowe.Pusty(rt, "Kod", 3.5f * k, 7f * k, 17f * k, 10f * k), MenuNowe.Lim, Mathf.Max(1.5f, 2f * k)));
            for (int i = 0; i < 3; i++)
            {
                // Dots sit at 7k, 11k and 15k, each 2.2k square.
                el.Add(MenuNowe.Prost(rt, "Kropka" + i, (8f + 4f * i) * k - k, 11f * k, 2.2f * k, 2.2f * k, MenuNowe.Lim));
            }
            return el.ToArray();
        }

        private void Wybierz(string id)
        {
            // Choosing an event leaves code mode and drops any code message before the selection
            // goes to EventsScreen.
            kod = false;
            kodUwaga = "";
            sc.NowyWybierz(id);
            Teraz();
        }

        private void WybierzKod()
        {
            // Remembers which event was selected, so OdswiezW can tell when the selection later
            // moves elsewhere.
            kod = true;
            kodPrzy = sc.NowyWybranyId;
            kodUwaga = "";
            Teraz();
        }

        // ===== Panel =====

        private string Struktura(EvEventDto ev, int ileWydarzen)
        {
            // Panel signature: every value that changes the panel's structure. A change causes a
            // full BudujPlyte, while anything left out is only restyled by UstawPlyte. Code mode
            // depends only on language; the empty state also includes the explanation text, so a
            // new reason rebuilds it.
            if (kod)
            {
                return "kod|" + (Jezyk.En ? "en" : "pl");
            }
            if (ev == null)
            {
                return "pusto|" + NapisPusty() + (Jezyk.En ? "en" : "pl");
            }
            EvWaveDto cel = sc.NowaFalaCel(ev);
            // Whether TWÓJ START is visible is part of the signature, so revealing it or reaching
            // race day rebuilds the panel with the section.
            bool start = PokazStart(ev, cel);
            string s = ev.id + "|" + EventsClient.LivePhase(ev) + "|" + Zapisany(ev) + "|" + Ukonczony(ev) + "|"
                 + (ev.me != null ? ev.me.can_unsignup : 0) + "|" + sc.NowyZapisTrwa + "|" + start
                 + "|" + Generalna(ev) + "|" + (Ukonczony(ev) && sc.NowyMojRower(ev, out int miejsce) != null)
                 + "|" + ev.label + ev.date + ev.dist_label + ev.desc + ev.is_test + ev.kind
                 + ev.finish_m + ev.finish_laps + "|" + (ev.rules != null ? string.Join("~", ev.rules) : "")
                 + "|" + (Jezyk.En ? "en" : "pl");
            // Wave ids are appended, so adding or removing waves rebuilds the chips.
            if (ev.waves != null)
            {
                foreach (EvWaveDto w in ev.waves)
                {
                    if (w != null)
                    {
                        s += "|" + w.id;
                    }
                }
            }
            return s;
        }

        /// <summary>TWÓJ START widać w dniu wyścigu albo po odsłonięciu dużym przyciskiem.</summary>
        private bool PokazStart(EvEventDto ev, EvWaveDto cel)
        {
            // TWÓJ START is shown only for a signed-up player who has not finished the bike leg,
            // on an event that has not ended, and only on race day or after the big button
            // revealed it for this event.
            return ev != null && Zapisany(ev) && !Ukonczony(ev) && !Zakonczone(ev)
                && (DzienWyscigu(ev, cel) || startOdkryty == ev.id);
        }

        private static bool Generalna(EvEventDto ev)
        {
            // No waves means no general standings button.
            if (ev == null || ev.waves == null || ev.waves.Length == 0)
            {
                return false;
            }
            // Standings become available once the event leaves "upcoming", or once the first
            // wave's start time has passed.
            return EventsClient.LivePhase(ev) != "upcoming" || ServerClock.NowMs() >= ev.waves[0].StartMs;
        }

        private void OdswiezPlyte(EvEventDto ev, int ileWydarzen)
        {
            // A full rebuild happens only when the signature changes; UstawPlyte runs on every
            // refresh to update texts and colours.
            string sig = Struktura(ev, ileWydarzen);
            if (sig != plytaSig)
            {
                plytaSig = sig;
                BudujPlyte(ev);
            }
            UstawPlyte(ev);
        }

        /// <summary>
        /// Inner panel width: the panel width minus padding on both sides.
        /// </summary>
        private float IW => PlW - 2f * PI;

        private void CzyscPlyte()
        {
            // Deactivated before Destroy, as in BudujListe, so old rows vanish this frame.
            for (int i = plytaZaw.transform.childCount - 1; i >= 0; i--)
            {
                GameObject z = plytaZaw.transform.GetChild(i).gameObject;
                z.SetActive(false);
                Destroy(z);
            }
            fale.Clear();
            warunki.Clear();
            kodUw = null;
            // Every reference into the previous build is dropped, so the update code sees only
            // objects the new build creates.
            uwaga = stanT = falaSek = falaPod = startSek = startPod = zapB = zapI = null;
            zapIk = null;
            zapTlo = null;
            sprawdz = null;
            wypisz = generalna = null;
            pole = null;
        }

        private void BudujPlyte(EvEventDto ev)
        {
            // The panel is laid out top-down with a cursor. Code mode, empty state, ended event
            // and normal event each end by setting the panel height and refreshing tilt.
            CzyscPlyte();
            RectTransform P = plytaZaw;
            float iw = IW;

            if (kod)
            {
                plN.text = T("WYDARZENIE NA KOD", "EVENT BY CODE");
                plPod.text = T("wpisz kod od organizatora", "enter the organiser's code");
                plOpis.text = T("Część wydarzeń jest ukryta. Wpisz kod od organizatora, a pojawi się na liście.", "Some events are hidden. Enter the organiser's code and the event appears on the list.");
                // Cursor after the description. The description's height comes from its real
                // wrapped line count, up to four lines.
                float k0 = OpisY + WysOpisu(WysAkapitu(plOpis, plOpis.text, OpisL));
                k0 += Tel ? 25f : 26f;
                Sek(P, "KOD WYDARZENIA", null, k0, iw, out _);
                k0 += SekWys(false) + 12f;
                // The code field is 72 tall; the cursor advances 86 to leave a 14 px gap before
                // the check button.
                pole = PoleKodu(P, PI, k0, iw, 72f);
                k0 += 86f;
                float sw = Tel ? 184f : 169f, gt = Tel ? 60f : 48f;
                sprawdz = MenuNowe.GuzikZnak(P, "Sprawdz", null, "SPRAWDŹ KOD", PI, k0, sw, gt, MenuNowe.Niebieski, Color.white, Tel ? 15f : 13.5f, () => { SprawdzKod(); }, null);
                k0 += gt;
                kodUw = MenuNowe.Napis(P, "Uwaga", "", PI, k0 + 12f, iw, UwL * 2f, UwK, MenuNowe.Szary, MenuNowe.Tekstowy, TextAlignmentOptions.TopLeft, true);
                Akapit(kodUw, UwL);
                // The message sits 12 px under the button. Its height starts at -1, so UstawPlyte
                // adds the height once a message appears.
                kodDol = k0 + 12f;
                kodUwH = -1f;
                PlytaWys(kodDol + (Tel ? 18f : 24f));
                PochylOdNowa(plyta.rectTransform);
                DotykOdNowa();
                return;
            }

            if (ev == null)
            {
                plN.text = T("WYDARZENIA", "EVENTS");
                plPod.text = "";
                plOpis.text = NapisPusty();
                // The empty-state explanation may take up to six lines.
                float h0 = OpisY + WysOpisu(WysAkapitu(plOpis, plOpis.text, OpisL, 6));
                PlytaWys(h0 + (Tel ? 18f : 24f));
                PochylOdNowa(plyta.rectTransform);
                return;
            }

            plN.text = NazwaEv(ev);
            plPod.text = PodTytulu(ev);
            plOpis.text = Opis(ev);
            // Opis zajmuje tyle wierszy ile trzeba, maks. cztery; reszta zaczyna się pod nim.
            float kursor = OpisY + WysOpisu(WysAkapitu(plOpis, plOpis.text, OpisL));

            // Ended event: below the description there is only a clickable results field that
            // opens the general standings, and the panel ends there.
            if (Zakonczone(ev))
            {
                kursor += 22f;
                float wys = Tel ? 84f : 104f;
                RawImage p = Pole(P, "Wyniki", PI, kursor, iw, wys);
                float rozU = Tel ? 34f : 42f;
                MenuNowe.Ik(p.transform, "puchar", Tel ? 22f : 28f, (wys - rozU) * 0.5f, rozU, MenuNowe.Lim);
                // Large bold WYNIKI word (84 px, or 52 on phones) beside a cup icon. Its text
                // bounds are measured to place the second label.
                TMPro.TMP_Text b = MenuNowe.Napis(p.transform, "B", "WYNIKI", (Tel ? 22f : 28f) + rozU + 16f, 0f, iw * 0.55f, wys, Tel ? 52f : 84f, MenuNowe.Lim, MenuNowe.Gruby, TextAlignmentOptions.Left);
                b.fontStyle = FontStyles.Bold;
                b.characterSpacing = -2f;
                b.ForceMeshUpdate();
                // Drugi napis tuż za końcem słowa WYNIKI.
                float b2x = b.rectTransform.anchoredPosition.x + Mathf.Max(b.textBounds.max.x, 0f) + 16f;
                float b2pr = (Tel ? 22f : 28f);
                // The second label fills from after the word to the right padding, at least 60 px
                // wide.
                MenuNowe.Napis(p.transform, "I", "generalna roweru", b2x, 0f, Mathf.Max(60f, iw - b2pr - b2x), wys, 17f, MenuNowe.Hex2(159, 176, 220), MenuNowe.Gruby, TextAlignmentOptions.Right, true);
                MenuNowe.Klik(p, () => { sc.NowaGeneralna(); });
                kursor += wys;
                PlytaWys(kursor + (Tel ? 18f : 26f));
                PochylOdNowa(plyta.rectTransform);
                DotykOdNowa();
                return;
            }

            kursor += Tel ? 22f : 21f;
            // The stage tiles return their tallest height, which moves the cursor.
            kursor += KafleEtapow(P, ev, kursor, iw);
            kursor += 26f;

            falaSek = Sek(P, "FALA STARTU", "wybierz godzinę, o której ruszasz", kursor, iw, out falaPod);
            // Once standings are available, the button sits at the right end of the section row,
            // vertically centred on it.
            if (Generalna(ev))
            {
                float gw = Tel ? 200f : 190f, gh = Tel ? 40f : 34f;
                generalna = MenuNowe.GuzikZnak(P, "Generalna", null, "GENERALNA ROWERU", PI + iw - gw, kursor + SekWys(true) * 0.5f - gh * 0.5f, gw, gh, MenuNowe.Niebieski, Color.white, Tel ? 13f : 12f, () => { sc.NowaGeneralna(); }, null);
            }
            kursor += SekWys(true) + 12f;
            int n = ev.waves != null ? ev.waves.Length : 0;
            if (n == 0)
            {
                MenuNowe.Napis(P, "BezFal", "Organizator nie ustawił jeszcze fal.", PI, kursor, iw, 30f, Tel ? 15f : 16f, MenuNowe.Tekst2, MenuNowe.Tekstowy);
                kursor += 30f;
            }
            else
            {
                // Chip width shares the inner width among KolFal columns with 10 px gaps. For
                // example, 800 px and 7 columns → (800 - 60) / 7 ≈ 105.7 px.
                float sz = (iw - 10f * (KolFal - 1)) / KolFal;
                for (int i = 0; i < n; i++)
                {
                    EvWaveDto f = ev.waves[i];
                    // Null wave entries leave their slot empty but keep their index position.
                    if (f == null)
                    {
                        continue;
                    }
                    string wid = f.id;
                    // Clicking a chip sets the target wave through EventsScreen and refreshes. The
                    // wave id is copied to a local so each chip keeps its own.
                    MenuNowe.ChipUi chip = MenuNowe.Chip(P, "Fala" + i, Godz(f.label), PI + (i % KolFal) * (sz + 10f), kursor + (i / KolFal) * 70f, sz, 60f, ChipK, () => { sc.NowaFala(wid); Teraz(); }, null);
                    // Godziny fal się nie tłumaczą.
                    chip.t.gameObject.AddComponent<JezykBez>();
                    RectTransform tr = chip.t.rectTransform;
                    // Chip text is inset 10 px on both sides.
                    tr.anchoredPosition = new Vector2(10f, tr.anchoredPosition.y);
                    tr.sizeDelta = new Vector2(sz - 20f, tr.sizeDelta.y);
                    fale.Add(new Fala { id = wid, c = chip });
                }
                // Rows needed, rounded up: 9 waves at 7 per row → 2 rows → 2 × 60 + 10 = 130 px.
                int wierszy = (n + KolFal - 1) / KolFal;
                kursor += wierszy * 60f + (wierszy - 1) * 10f;
            }

            kursor += 26f;
            Sek(P, "ZAPIS", null, kursor, iw, out _);
            kursor += SekWys(false) + 12f;
            // Withdrawal is offered only to a signed-up player who has not finished, whose record
            // allows withdrawing, and while no sign-up request is running. The field with the same
            // name is set below through this.wypisz.
            bool wypisz = Zapisany(ev) && !Ukonczony(ev) && ev.me != null && ev.me.can_unsignup == 1 && !sc.NowyZapisTrwa;
            float wypiszSz = Tel ? 152f : 140f;
            float gtw = Tel ? 60f : 48f;
            // With the withdraw button, the sign-up field shrinks to leave the button plus a 14 px
            // gap.
            float zapSzer = wypisz ? iw - 14f - wypiszSz : iw;
            zapTlo = Pole(P, "Zapis", PI, kursor, zapSzer, 58f);
            zapIk = MenuNowe.Ik(zapTlo.transform, "kalendarz", 17f, 17f, 24f, MenuNowe.Lim);
            zapB = MenuNowe.Napis(zapTlo.transform, "B", "", 53f, 0f, zapSzer * 0.55f, 58f, 23f, MenuNowe.Tekst, MenuNowe.Gruby, TextAlignmentOptions.Left);
            zapB.fontStyle = FontStyles.Bold;
            zapB.gameObject.AddComponent<JezykBez>();
            zapI = MenuNowe.Napis(zapTlo.transform, "I", "", zapSzer * 0.42f, 0f, zapSzer * 0.58f - 17f, 58f, 14f, MenuNowe.Hex2(159, 176, 220), MenuNowe.Gruby, TextAlignmentOptions.Right);
            zapI.gameObject.AddComponent<JezykBez>();
            // After the bike leg, the whole sign-up field opens the general standings.
            if (Ukonczony(ev))
            {
                MenuNowe.Klik(zapTlo, () => { sc.NowaGeneralna(); });
            }

            if (wypisz)
            {
                // Withdraw button is vertically centred on the 58 px field.
                this.wypisz = MenuNowe.GuzikZnak(P, "Wypisz", null, "WYPISZ SIĘ", PI + iw - wypiszSz, kursor + (58f - gtw) * 0.5f, wypiszSz, gtw, MenuNowe.Oliwka, Color.white, Tel ? 15f : 13.5f, () => { sc.NowyWypisz(); Teraz(); }, null);
            }
            kursor += 58f;

            // TWÓJ START, its conditions and a status line are built only when PokazStart allows
            // them.
            if (PokazStart(ev, sc.NowaFalaCel(ev)))
            {
                kursor += 26f;
                startSek = Sek(P, "TWÓJ START", "", kursor, iw, out startPod);
                startPod.gameObject.AddComponent<JezykBez>();
                kursor += SekWys(true) + 12f;
                kursor += BudujWarunki(P, ev, kursor, iw);
                stanT = MenuNowe.Napis(P, "Stan", "", PI, kursor + 12f, iw, UwL * 2f, UwK, MenuNowe.Szary, MenuNowe.Tekstowy, TextAlignmentOptions.TopLeft, true);
                Akapit(stanT, UwL);
                stanT.gameObject.AddComponent<JezykBez>();
                // The status line reserves two lines.
                kursor += 12f + UwL * 2f;
            }

            // Reguły wpisane przez organizatora zostają bez tłumaczenia.
            string u = Uwaga(ev);
            // The note is measured up to five lines, and the panel height follows.
            uwaga = MenuNowe.Napis(P, "Uwaga", u, PI, kursor + 12f, iw, 10f, UwK, MenuNowe.Szary, MenuNowe.Tekstowy, TextAlignmentOptions.TopLeft, true);
            Akapit(uwaga, UwL);
            float wysU = WysAkapitu(uwaga, u, UwL, 5);
            uwaga.rectTransform.sizeDelta = new Vector2(iw, wysU);
            // Organiser rules keep their own wording; the generic note does not get JezykBez.
            if (ev.rules != null && ev.rules.Length > 0)
            {
                uwaga.gameObject.AddComponent<JezykBez>();
            }
            kursor += 12f + wysU;
            // Bottom padding: 18 on phones, 24 otherwise.
            PlytaWys(kursor + (Tel ? 18f : 24f));
            PochylOdNowa(plyta.rectTransform);
            DotykOdNowa();
        }

        // ===== Teksty wydarzenia =====

        private string PodTytulu(EvEventDto ev)
        {
            // Same wording as the list row, so the list and the panel header agree.
            if (Zakonczone(ev))
            {
                return (Data(ev.date, out DateTime d) ? d.ToString("dd.MM") : EvJson.DateShort(ev.date)) + T(" · zakończony", " · finished");
            }
            string m = Meta(ev);
            return DzienData(ev) + (m.Length > 0 ? T(" · rower ", " · bike ") + m : "");
        }

        private string Opis(EvEventDto ev)
        {
            string test = ev.is_test == 1 ? T("Wydarzenie testowe, nie liczy się do Ligi. ", "Test event, it does not count for the Bramevel. ") : "";
            // The parse result is not checked here. A failed parse leaves default(DateTime), year
            // 1, so Year > 2000 tells whether a date was read.
            Data(ev.date, out DateTime dzienDaty);
            bool maData = dzienDaty.Year > 2000;
            if (Zakonczone(ev))
            {
                string dzien = maData
                    ? (Jezyk.En ? dzienDaty.Day + " " + MiesEn[dzienDaty.Month - 1] : dzienDaty.Day + " " + MiesPl[dzienDaty.Month - 1])
                    : EvJson.DateShort(ev.date);
                int n = 0;
                // Only after the bike leg is the player's own row fetched; n receives the number
                // of riders. The text uses cells 0 and 2 as place and time, and needs at least
                // three cells.
                EvBoardRow m = Ukonczony(ev) ? sc.NowyMojRower(ev, out n) : null;
                if (m != null && m.cells != null && m.cells.Length > 2)
                {
                    return test + T("Etap z " + dzien + " jest zakończony. Twój czas roweru " + m.cells[2] + ", miejsce " + m.cells[0] + " z " + n + ".",
                        "The stage of " + dzien + " is finished. Your bike time " + m.cells[2] + ", place " + m.cells[0] + " of " + n + ".");
                }
                return test + T("Etap z " + dzien + " jest zakończony, a wyniki roweru są w generalnej.",
                    "The stage of " + dzien + " is finished and the bike results are in the overall standings.");
            }
            // Weekday with a capital letter plus day.month, for example "Piątek 14.06. "; empty
            // without a valid date.
            string kiedy = maData
                ? Pierwsza((Jezyk.En ? DniEn : DniPl)[(int)dzienDaty.DayOfWeek]) + " " + dzienDaty.ToString("dd.MM") + ". "
                : "";
            // Opis od organizatora, gdy jest, idzie zamiast ogólnika.
            if (!string.IsNullOrEmpty(ev.desc))
            {
                return test + kiedy + ev.desc.Trim();
            }
            string dist = Meta(ev);
            // Training events get a group-training sentence; otherwise a race with swim and run
            // describes all three legs.
            if (EventMath.IsTraining(ev.kind))
            {
                return test + kiedy + T("Trening grupowy: jedziesz " + dist + " w GarvoRia w swojej fali.",
                    "Group training: you ride " + dist + " in GarvoRia in your wave.");
            }
            // Wydarzenie z pływaniem i biegiem: opis wszystkich trzech odcinków.
            if (Etapy(ev, out string plyw, out string bieg))
            {
                return test + kiedy + T("Pływasz " + plyw + " na basenie, potem jedziesz " + dist + " w GarvoRia w swojej fali, na koniec biegniesz " + bieg + ".",
                    "You swim " + plyw + " in a pool, then ride " + dist + " in GarvoRia in your wave, and finish with a " + bieg + " run.");
            }
            return test + kiedy + T("Jedziesz " + dist + " w GarvoRia w swojej fali.", "You ride " + dist + " in GarvoRia in your wave.");
        }

        private string Uwaga(EvEventDto ev)
        {
            // Reguły organizatora, gdy są, zastępują ogólną uwagę; linie spięte w jeden akapit.
            if (ev.rules != null && ev.rules.Length > 0)
            {
                // Empty rule lines are skipped, and the rest are trimmed and joined with single
                // spaces into one paragraph.
                var r = new StringBuilder();
                foreach (var l in ev.rules)
                {
                    if (string.IsNullOrEmpty(l))
                    {
                        continue;
                    }
                    if (r.Length > 0)
                    {
                        r.Append(' ');
                    }
                    r.Append(l.Trim());
                }
                return r.ToString();
            }
            // Generic note: resistance follows height and weight. A sentence about needing a
            // direct-power trainer is added unless allow_sim is 1, and one about league points
            // after approval unless the event is a test or a training.
            string uwaga = "Opór liczy się z Twojego wzrostu i wagi.";
            if (ev.allow_sim != 1)
            {
                uwaga += " Potrzebny jest trenażer z bezpośrednim pomiarem mocy.";
            }
            if (ev.is_test != 1 && !EventMath.IsTraining(ev.kind))
            {
                uwaga += " Punkty Ligi wchodzą po zatwierdzeniu wyników.";
            }
            return uwaga;
        }

        private string NapisPusty()
        {
            // Reasons are checked in order, and the first match wins: no client, not signed in,
            // bridge not connected, outdated app, load error while idle, still loading. Only then
            // does the real "no events" message apply.
            EventsClient klient = sc.client;
            BridgeClient most = sc.bridge;
            if (klient == null)
            {
                return "";
            }
            if (!klient.Logged)
            {
                return T("Zaloguj się na konto Ligi w CZUJNIKACH, żeby zobaczyć wydarzenia.", "Sign in to your Bramevel account in SENSORS to see the events.");
            }
            if (most == null || !most.Connected)
            {
                return T("Aplikacja GarvoRia z oknem czujników nie działa. Uruchom grę skrótem z Pulpitu.", "The GarvoRia app with the sensors window is not running. Start the game from the Desktop shortcut.");
            }
            if (klient.PanelTooOld)
            {
                return T("Zaktualizuj aplikację GarvoRia do wersji 1.0.15. Zamknij grę i uruchom ją ponownie skrótem z Pulpitu, aktualizacja pobierze się sama.", "Update the GarvoRia app to version 1.0.15. Close the game and start it again from the Desktop shortcut, the update downloads itself.");
            }
            if (!klient.Loaded && !klient.Loading && !string.IsNullOrEmpty(klient.LastError))
            {
                return T("Nie udało się wczytać wydarzeń. Sprawdź internet, spróbuję ponownie za chwilę.", "Could not load the events. Check your internet connection, I will try again shortly.");
            }
            if (!klient.Loaded)
            {
                return T("Wczytuję wydarzenia…", "Loading events…");
            }
            return T("Na razie nie ma żadnych wydarzeń. Etapy wirtualne Ligi pojawią się tutaj, gdy organizator je ogłosi. Masz kod od organizatora? Wybierz WYDARZENIE NA KOD.", "There are no events yet. Bramevel virtual stages will appear here once the organiser announces them. Got a code from the organiser? Choose EVENT BY CODE.");
        }

        /// <summary>Ciemne pole z obwódką.</summary>
        private static RawImage Pole(Transform rodzic, string nazwa, float x, float y, float w, float h)
        {
            // Same translucent navy at both gradient ends, so the field is flat, with a 1.5 px
            // outline.
            RawImage f = MenuNowe.Grad(rodzic, nazwa, x, y, w, h, new Color(0.02f, 0.043f, 0.118f, 0.7f), new Color(0.02f, 0.043f, 0.118f, 0.7f), false, true);
            MenuNowe.Obwodka(f.transform, MenuNowe.Lewa, 1.5f);
            return f;
        }

        // Etykieta sekcji: znaczek, tytuł z rozstrzeloną literą i opcjonalna podpowiedź obok.
        private float SekWys(bool zPodpowiedzia)
        {
            // Section row is 19 px on phones or with a hint, 16 px otherwise.
            return Tel || zPodpowiedzia ? 19f : 16f;
        }

        private TMPro.TMP_Text Sek(RectTransform rodzic, string tekst, string pod, float y, float w, out TMPro.TMP_Text podT)
        {
            float wys = SekWys(pod != null);
            // Lime slanted marker centred vertically on the row.
            MenuNowe.Skos(rodzic, "Znaczek_" + tekst, PI, y + wys * 0.5f - 3.5f, 20f, 7f, MenuNowe.Lim, MenuNowe.SkosDla(7f) + 1f);
            TMPro.TMP_Text t = MenuNowe.Napis(rodzic, "Sekcja_" + tekst, tekst, PI + 32f, y - 3f, w - 32f, wys + 6f, SekK, MenuNowe.Podpis, MenuNowe.Tytul);
            t.characterSpacing = 3f;
            podT = null;
            if (pod != null)
            {
                // The hint starts 200 px in, but Za moves it right behind the title's actual text
                // on every refresh. It may shrink to 60 percent to fit.
                podT = MenuNowe.Napis(rodzic, "Pod_" + tekst, pod, PI + 200f, y - 2f, w - 200f, wys + 4f, SpanK, MenuNowe.Jasny, MenuNowe.Gruby, TextAlignmentOptions.Left);
                podT.fontSizeMax = SpanK;
                podT.fontSizeMin = SpanK * 0.6f;
            }
            return t;
        }

        /// <summary>Drugi napis na tym samym poziomie co pierwszy, tuż za jego końcem, do prawej krawędzi pola.</summary>
        private void Za(TMPro.TMP_Text glowny, TMPro.TMP_Text obok, float odstep, float prawaKrawedz)
        {
            // Does nothing without both texts, when the second is inactive, or when the first has
            // no visible width.
            if (glowny == null || obok == null || !obok.gameObject.activeInHierarchy)
            {
                return;
            }
            glowny.ForceMeshUpdate();
            float szer = glowny.textBounds.size.x;
            if (szer <= 1f || string.IsNullOrEmpty(glowny.text))
            {
                return;
            }
            RectTransform rt = obok.rectTransform;
            // New x is the first text's left plus its rendered width plus the gap. The width runs
            // to the given right edge, at least 40 px. For example, a title at 26 with 300 px of
            // text and a 14 px gap puts the subtitle at 340.
            float x = glowny.rectTransform.anchoredPosition.x + glowny.textBounds.min.x + szer + odstep;
            if (Mathf.Abs(rt.anchoredPosition.x - x) > 0.5f)
            {
                rt.anchoredPosition = new Vector2(x, rt.anchoredPosition.y);
            }
            float nowaSzer = Mathf.Max(40f, prawaKrawedz - x);
            if (Mathf.Abs(rt.sizeDelta.x - nowaSzer) > 0.5f)
            {
                rt.sizeDelta = new Vector2(nowaSzer, rt.sizeDelta.y);
            }
        }

        private float KafleEtapow(RectTransform P, EvEventDto ev, float y, float iw)
        {
            // Pływanie → rower → bieg, gdy wydarzenie ma trzy odcinki; w przeciwnym razie sam rower.
            bool mixed = Etapy(ev, out string plyw, out string bieg) && !EventMath.IsTraining(ev.kind);
            // Swim, bike and run tiles only for a non-training event whose distance label has
            // three parts; otherwise a single bike tile.
            string[] nazwy = mixed ? new[] { "PŁYWANIE", "ROWER W GARVORIA", "BIEG" } : new[] { "ROWER W GARVORIA" };
            string[] warto = mixed ? new[] { plyw, Meta(ev), bieg } : new[] { Meta(ev) };
            string[] oznacz = mixed ? new[] { "zegar", "rower", "zegar" } : new[] { "rower" };
            int n = nazwy.Length;
            int srodek = mixed ? 1 : 0;
            float szczeliny = 32f;
            // Width of one of three equal slots with 32 px gaps. A lone tile goes in the middle
            // slot, for example iw 800 → kb ≈ 245.3, lone tile at PI + 277.3.
            float kb = n == 3 ? (iw - 2f * szczeliny) / 3f : (iw - 2f * szczeliny) / 3f;
            float x0 = n == 3 ? PI : (PI + kb + szczeliny);
            float ww = EtapI * 1.25f;
            // Nazwa, która nie mieści się w kaflu w pionie, dostaje drugi wiersz.
            float maxWys = EtapH;
            float[] wysNazw = new float[n];
            for (int i = 0; i < n; i++)
            {
                // A throwaway, invisible text measures each name and is destroyed immediately.
                TMPro.TMP_Text t = MenuNowe.Napis(P, "Probe", nazwy[i], 0f, 0f, kb - 16f, 20f, EtapI, Color.clear, MenuNowe.Tytul);
                float zywa = t.GetPreferredValues(Jezyk.En ? Jezyk.T(nazwy[i]) : nazwy[i], 2000f, 40f).x;
                UnityEngine.Object.Destroy(t.gameObject);
                // Only in portrait does a name wider than the tile get a second line, 16 px more
                // of tile height.
                wysNazw[i] = zywa > kb - 16f && Pion ? EtapH + 16f : EtapH;
                maxWys = Mathf.Max(maxWys, wysNazw[i]);
            }
            for (int i = 0; i < n; i++)
            {
                float x = x0 + i * (kb + szczeliny);
                // Shorter tiles are centred vertically against the tallest one.
                float y0 = y + (maxWys - wysNazw[i]) * 0.5f;
                bool wybr = i == srodek;
                // The bike tile, in the middle or alone, is highlighted with a lime tint and
                // outline.
                Image k = MenuNowe.Prost(P, "Etap" + i, x, y0, kb, wysNazw[i], wybr ? new Color(0.792f, 0.965f, 0.012f, 0.06f) : new Color(0.02f, 0.043f, 0.118f, 0.7f), false);
                MenuNowe.Obwodka(k.transform, wybr ? MenuNowe.Lim : MenuNowe.Lewa, 2f);
                Image plak = MenuNowe.Prost(k.transform, "ZnakPole", (kb - 30f) * 0.5f, 16f, 30f, 42f, new Color(0.02f, 0.043f, 0.118f, 0.7f), false);
                MenuNowe.Obwodka(plak.transform, MenuNowe.Lewa, 2f);
                MenuNowe.Ik(plak.transform, oznacz[i], 10f, 16f, 10f, MenuNowe.Lim);
                TMPro.TMP_Text wart = MenuNowe.Napis(k.transform, "B", warto[i], 8f, 60f, kb - 16f, EtapB * 1.25f, EtapB, MenuNowe.Tekst, MenuNowe.Gruby, TextAlignmentOptions.Center);
                wart.fontStyle = FontStyles.Bold;
                wart.gameObject.AddComponent<JezykBez>();
                bool kosmiczne = wysNazw[i] > EtapH + 1f;
                // Names given the extra line wrap into a double-height box.
                MenuNowe.Napis(k.transform, "I", nazwy[i], 8f, Tel ? 89f : 93f, kb - 16f, kosmiczne ? ww * 2f + 2f : ww + 2f, EtapI, MenuNowe.Podpis, MenuNowe.Tytul, TextAlignmentOptions.Top, kosmiczne);
                if (i < n - 1)
                {
                    // A "›" arrow sits in the gap between neighbouring tiles.
                    MenuNowe.Napis(P, "Strzalka" + i, "›", x + kb + 12f - 4f, y + maxWys * 0.5f - 18f, 16f, 34f, 26f, MenuNowe.Podpis, MenuNowe.Tekstowy, TextAlignmentOptions.Center).gameObject.AddComponent<JezykBez>();
                }
            }
            return maxWys;
        }

        /// <summary>Warunki pod TWÓJ START, w dwóch kolumnach (w pionie w jednej): znak stanu, nazwa, wartość
        /// i przycisk akcji, gdy warunek ją ma.</summary>
        private float BudujWarunki(RectTransform P, EvEventDto ev, float y, float iw)
        {
            // Conditions come from EventsScreen in display order. This build only creates the
            // rows; UstawPlyte fills them in.
            var lista = sc.NoweWarunki(ev, out EventsScreen.NowyWarunek? wydarz);
            int kolumny = Pion ? 1 : 2;
            float odstep = 10f;
            float sw = (iw - odstep * (kolumny - 1)) / kolumny;
            // Columns narrower than 340 px use a stacked layout with the name above the value. For
            // example, iw 660 in two columns gives 325 px, narrow; iw 700 gives 345 px, wide.
            bool waska = sw < 340f;
            float wys = waska ? 58f : (Tel ? 56f : 50f);
            for (int i = 0; i < lista.Count; i++)
            {
                float x = PI + (i % kolumny) * (sw + odstep);
                float yw = y + (i / kolumny) * (wys + odstep);
                RawImage w = Pole(P, "Warunek" + i, x, yw, sw, wys);
                var h = new Warunek();
                float postA = Tel ? 120f : 104f;
                float pushA = Tel ? 40f : 34f;
                if (waska)
                {
                    h.znak = MenuNowe.Prost(w.transform, "Znak", 14f, 11f, 10f, 10f, MenuNowe.Lim);
                    h.n = MenuNowe.Napis(w.transform, "N", "", 32f, 5f, sw - 44f, 16f, 11f, MenuNowe.Podpis, MenuNowe.Tytul);
                    h.n.characterSpacing = 1.5f;
                    h.w = MenuNowe.Napis(w.transform, "W", "", 14f, 23f, sw - 26f, wys - 26f, 13.5f, MenuNowe.Tekst, MenuNowe.Gruby, TextAlignmentOptions.Left, true);
                    h.w.fontSizeMin = 10.5f;
                    h.w.lineSpacing = -10f;
                    h.szer = sw - 26f;
                    // Value width when the action button is shown, which leaves room for the
                    // button and a gap.
                    h.szerZAkcja = sw - 26f - postA - 6f;
                }
                else
                {
                    h.znak = MenuNowe.Prost(w.transform, "Znak", 16f, (wys - 12f) * 0.5f, 12f, 12f, MenuNowe.Lim);
                    h.n = MenuNowe.Napis(w.transform, "N", "", 36f, 0f, Tel ? 112f : 104f, wys, Tel ? 13f : 12f, MenuNowe.Podpis, MenuNowe.Tytul);
                    h.n.characterSpacing = 1.5f;
                    float naglPr = Tel ? 154f : 146f;
                    h.w = MenuNowe.Napis(w.transform, "W", "", naglPr, 3f, sw - naglPr - 12f, wys - 6f, Tel ? 15f : 14.5f, MenuNowe.Tekst, MenuNowe.Gruby, TextAlignmentOptions.Left, true);
                    h.w.fontSizeMin = Tel ? 12f : 11.5f;
                    h.w.lineSpacing = -8f;
                    h.szer = sw - naglPr - 12f;
                    h.szerZAkcja = sw - naglPr - postA - 18f;
                }
                // Every row gets an action button. UstawPlyte hides it when the condition has no
                // action, and the click reads h.klik at click time so later updates can replace
                // the handler.
                h.g = MenuNowe.GuzikZnak(w.transform, "Akcja", null, "POŁĄCZ", sw - postA - 8f, (wys - pushA) * 0.5f, postA, pushA, MenuNowe.Niebieski, Color.white, Tel ? 13f : 12f, () => { h.klik?.Invoke(); Teraz(); }, null);
                warunki.Add(h);
            }
            int wiersze = (lista.Count + kolumny - 1) / kolumny;
            // Height of all rows with 10 px gaps; no conditions take no space.
            return wiersze > 0 ? wiersze * wys + (wiersze - 1) * odstep : 0f;
        }

        private void UstawPlyte(EvEventDto ev)
        {
            // Subtitles follow the end of their titles. The wave hint stops before the standings
            // button when that button exists.
            Za(plN, plPod, Tel ? 12f : 14f, PI + IW);
            if (falaSek != null)
            {
                Za(falaSek, falaPod, 12f, PI + IW - (generalna != null ? generalna.tlo.rectTransform.sizeDelta.x + 12f : 0f));
            }
            if (startSek != null)
            {
                Za(startSek, startPod, 12f, PI + IW);
            }

            if (kod)
            {
                // The code message is measured up to three lines. The panel height is recomputed
                // only when the measured height changes by more than half a pixel.
                if (kodUw != null && kodUw.text != kodUwaga)
                {
                    kodUw.text = kodUwaga;
                    float w = WysAkapitu(kodUw, Jezyk.En ? Jezyk.T(kodUwaga) : kodUwaga, UwL, 3);
                    if (Mathf.Abs(w - kodUwH) > 0.5f)
                    {
                        kodUwH = w;
                        kodUw.rectTransform.sizeDelta = new Vector2(kodUw.rectTransform.sizeDelta.x, Mathf.Max(w, 1f));
                        PlytaWys(kodDol + w + (Tel ? 18f : 24f));
                    }
                }
                if (sprawdz != null)
                {
                    // While a check runs, the button reads SPRAWDZAM… and is disabled.
                    sprawdz.t.text = kodSprawdza ? "SPRAWDZAM…" : "SPRAWDŹ KOD";
                    MenuNowe.Dostepny(sprawdz, !kodSprawdza);
                }
                return;
            }
            if (ev == null)
            {
                // The empty-state reason can change without a rebuild (for example, loading
                // finishing), so it is rewritten each refresh.
                plOpis.text = NapisPusty();
                return;
            }
            if (Zakonczone(ev))
            {
                return;
            }

            long now = ServerClock.NowMs();
            EvWaveDto cel = sc.NowaFalaCel(ev);
            foreach (var f in fale)
            {
                EvWaveDto w = ev.Wave(f.id);
                if (w == null)
                {
                    continue;
                }
                // Each chip is coloured from the wave state now, using the event's grid-opening
                // and cutoff times.
                WaveState st = EventMath.StateAt(now, w.StartMs, ev.grid_open_sec, ev.cutoff_sec);
                bool done = w.finished == 1;
                bool wybr = cel != null && cel.id == f.id && !Ukonczony(ev);
                // Target wave (before the bike leg is done) is lime; a finished wave is faint
                // lime; an upcoming wave is faded olive; any other state is olive. Upcoming,
                // unfinished waves also get faded text.
                Color fc = wybr ? MenuNowe.Lim : (done ? new Color(0.792f, 0.965f, 0.012f, 0.3f) : (st == WaveState.Upcoming ? MenuNowe.Alfa(MenuNowe.Oliwka, 0.35f) : MenuNowe.Oliwka));
                if (f.c.hover != null)
                {
                    f.c.hover.Baza(fc);
                }
                else
                {
                    f.c.tlo.color = fc;
                }
                f.c.t.color = wybr ? MenuNowe.Granat : (st == WaveState.Upcoming && !done ? new Color(1f, 1f, 1f, 0.45f) : Color.white);
            }

            if (zapB != null)
            {
                string ikona;
                string glowny;
                string info;
                // Sign-up field state, in priority order: request running, bike leg done (own time
                // and place, or a loading note), signed up (target wave, with the short status on
                // race day), not signed up (how to join).
                if (sc.NowyZapisTrwa)
                {
                    ikona = "kalendarz";
                    glowny = Zapisany(ev) ? T("WYPISUJĘ…", "WITHDRAWING…") : T("ZAPISUJĘ…", "SIGNING UP…");
                    info = "";
                }
                else if (Ukonczony(ev))
                {
                    ikona = "ptaszek";
                    glowny = T("ROWER UKOŃCZONY", "BIKE LEG FINISHED");
                    int n = 0;
                    EvBoardRow m = sc.NowyMojRower(ev, out n);
                    info = m != null && m.cells != null && m.cells.Length > 2
                        ? T("czas " + m.cells[2] + " · miejsce " + m.cells[0] + " z " + n, "time " + m.cells[2] + " · place " + m.cells[0] + " of " + n) + (m.st == "chk" ? T(" · sprawdzany", " · under review") : "")
                        : T("wczytuję wynik…", "loading the result…");
                }
                else if (Zapisany(ev))
                {
                    ikona = "ptaszek";
                    glowny = (cel != null ? T("FALA ", "WAVE ") + Godz(cel.label) : T("ZAPISANY", "SIGNED UP"));
                    info = DzienWyscigu(ev, cel) ? StanKrotki(ev, cel, now) : T("jesteś na liście", "you are on the list");
                }
                else
                {
                    ikona = "kalendarz";
                    glowny = T("BEZ ZAPISU", "NOT SIGNED UP");
                    info = PodpowiedzZapisu(ev);
                }
                // The sprite is swapped only when it differs.
                if (zapIk != null && zapIk.sprite != MenuNoweZnaki.Daj(ikona))
                {
                    zapIk.sprite = MenuNoweZnaki.Daj(ikona);
                }
                zapB.text = glowny;
                zapI.text = info;
                // Druga linia tuż za pierwszą, do prawej krawędzi pola.
                zapB.ForceMeshUpdate();
                // Second line starts 16 px after the main text's end and runs to 17 px from the
                // field's right edge, at least 60 px wide.
                float x = zapB.rectTransform.anchoredPosition.x + zapB.textBounds.max.x + 16f;
                float szer = zapTlo.rectTransform.sizeDelta.x;
                RectTransform rti = zapI.rectTransform;
                float ns = Mathf.Max(60f, szer - 17f - x);
                if (Mathf.Abs(rti.anchoredPosition.x - x) > 0.5f || Mathf.Abs(rti.sizeDelta.x - ns) > 0.5f)
                {
                    rti.anchoredPosition = new Vector2(x, rti.anchoredPosition.y);
                    rti.sizeDelta = new Vector2(ns, rti.sizeDelta.y);
                }
            }

            if (warunki.Count > 0)
            {
                var lista = sc.NoweWarunki(ev, out EventsScreen.NowyWarunek? wydarz);
                // Rows and conditions are paired by index. If the list has grown since the build,
                // the extra conditions show no row until the signature triggers a rebuild.
                for (int i = 0; i < warunki.Count && i < lista.Count; i++)
                {
                    Warunek h = warunki[i];
                    EventsScreen.NowyWarunek e = lista[i];
                    // Level 0 is ready (lime), 1 a warning (amber), anything else blocking (red,
                    // with a pink value).
                    h.znak.color = e.poziom == 0 ? MenuNowe.Lim : (e.poziom == 1 ? new Color(1f, 0.72f, 0.25f) : MenuNowe.Czerwony);
                    h.n.text = e.nazwa;
                    h.w.text = Czysty(e.wartosc);
                    h.w.color = e.poziom == 2 ? new Color(1f, 0.6f, 0.62f) : MenuNowe.Tekst;
                    bool ma = !string.IsNullOrEmpty(e.akcja);
                    if (h.g.tlo.gameObject.activeSelf != ma)
                    {
                        h.g.tlo.gameObject.SetActive(ma);
                    }
                    // The value text narrows only while the action button is visible.
                    float nowaSzer = ma ? h.szerZAkcja : h.szer;
                    if (Mathf.Abs(h.w.rectTransform.sizeDelta.x - nowaSzer) > 0.5f)
                    {
                        h.w.rectTransform.sizeDelta = new Vector2(nowaSzer, h.w.rectTransform.sizeDelta.y);
                    }
                    if (ma && h.g.t.text != e.akcja)
                    {
                        h.g.t.text = e.akcja;
                    }
                    h.klik = e.klik;
                }
                // Counts ready conditions for the "N z M gotowe" subtitle.
                int ok = 0;
                foreach (var e in lista)
                {
                    if (e.poziom == 0)
                    {
                        ok++;
                    }
                }
                if (startPod != null)
                {
                    startPod.text = T(ok + " z " + lista.Count + " gotowe", ok + " of " + lista.Count + " ready");
                }
                if (stanT != null)
                {
                    // The long status, without countdown; it turns amber when something still
                    // blocks entry.
                    stanT.text = StanDlugi(ev, cel, now, wydarz != null, false, out bool zle);
                    stanT.color = zle ? new Color(1f, 0.72f, 0.25f) : MenuNowe.Szary;
                }
            }
        }

        /// <summary>Podpowiedź w polu zapisu, gdy gracz nie jest zapisany.</summary>
        private string PodpowiedzZapisu(EvEventDto ev)
        {
            // Order: in-game sign-up allowed, an external sign-up page, then the event's access
            // type. An unknown or absent access type falls back to the external sign-up hint.
            EvMeDto me = ev.me;
            if (me != null && me.can_signup == 1)
            {
                return T("wybierz falę i zapisz się", "pick a wave and sign up");
            }
            if (me != null && !string.IsNullOrEmpty(me.signup_url))
            {
                return T("zapisy na rejestracja.example", "sign up at rejestracja.example");
            }
            string a = ev.access ?? "";
            switch (a)
            {
                case "code":
                    return T("wpisz kod od organizatora", "enter the organiser's code");
                case "invite":
                    return T("na zaproszenie organizatora", "by the organiser's invitation");
                case "private":
                    return T("zapisuje organizator", "the organiser signs you up");
                case "club":
                    return T("tylko dla członków klubu", "club members only");
                default:
                    return T("zapisy na rejestracja.example", "sign up at rejestracja.example");
            }
        }

        private string StanKrotki(EvEventDto ev, EvWaveDto cel, long now)
        {
            // Short status under the sign-up field when signed up on race day.
            if (cel == null)
            {
                return T("brak fali do wejścia", "no wave to join");
            }
            if (EventRun.InRide)
            {
                return T("jesteś w trakcie jazdy", "you are riding");
            }
            bool trening = EventMath.IsTraining(ev.kind);
            long roz = cel.StartMs - now;
            // When the entry line is open: an elapsed time since the wave started, or the
            // countdown to start.
            if (EventMath.LineOpen(now, cel.StartMs, ev.grid_open_sec, ev.late_join_sec))
            {
                if (roz <= 0)
                {
                    return T("fala jedzie od " + EventMath.Clock(-roz), "wave started " + EventMath.Clock(-roz) + " ago");
                }
                // Odliczanie already starts with "za"/"in" only in its day forms, so the prefix is
                // added only to clock-style countdowns. For example, 90 min left gives "start za "
                // plus the clock.
                return T((trening ? "trening" : "wyścig") + " otwarty, start " + (Odliczanie(roz).StartsWith("za") ? "" : "za ") + Odliczanie(roz),
                    (trening ? "training" : "race") + " open, start " + (Odliczanie(roz).StartsWith("in") ? "" : "in ") + Odliczanie(roz));
            }
            // Line still closed: time until it opens, phrased the same way.
            string otwarcie = Odliczanie(EventMath.UntilLineOpens(now, cel.StartMs, ev.grid_open_sec));
            return T("wejście " + (otwarcie.StartsWith("za") ? otwarcie : "za " + otwarcie),
                "entry " + (otwarcie.StartsWith("in") ? otwarcie : "in " + otwarcie));
        }

        private string StanDlugi(EvEventDto ev, EvWaveDto cel, long now, bool blokada, bool zLicznikiem, out bool zle)
        {
            zle = false;
            if (cel == null)
            {
                // Without a target wave: all waves are over if any exist, otherwise none have been
                // set.
                return ev.waves != null && ev.waves.Length > 0
                    ? T("Wszystkie fale za nami.", "All waves are over.")
                    : T("Organizator nie ustawił jeszcze fal.", "The organiser has not set the waves yet.");
            }
            if (EventRun.InRide)
            {
                return T("Jesteś w trakcie jazdy.", "You are riding now.");
            }
            bool trening = EventMath.IsTraining(ev.kind);
            long roz = cel.StartMs - now;
            // Minutes before the wave that the line opens: grid_open_sec 900 → 15 min.
            int ileMin = ev.grid_open_sec / 60;
            string godz = Godz(cel.label);
            if (EventMath.LineOpen(now, cel.StartMs, ev.grid_open_sec, ev.late_join_sec))
            {
                // When the line is open but a condition blocks entry, the message points to the
                // red items and is flagged as bad.
                if (blokada)
                {
                    zle = true;
                    return T("Najpierw zrób to, co w TWÓJ START jest na czerwono, potem wejdź do fali " + godz + ".",
                        "First fix what is red in YOUR START, then join the " + godz + " wave.");
                }
                if (roz < 0)
                {
                    return T("Fala już jedzie, wejdziesz ze stratą " + EventMath.Clock(-roz) + ". Czas liczy się od strzału.",
                        "The wave is already riding, you join " + EventMath.Clock(-roz) + " behind. Time counts from the start signal.");
                }
                return trening
                    ? T("Wejdź na trening i kręć spokojnie, dystans ruszy dopiero po strzale. Strzał zobaczysz na ekranie.", "Join the training and pedal easy, distance starts only after the start signal. You will see the signal on screen.")
                    : T("Wejdź do wyścigu i kręć spokojnie, dystans ruszy dopiero po strzale. Strzał zobaczysz na ekranie.", "Join the race and pedal easy, distance starts only after the start signal. You will see the signal on screen.");
            }
            // Before the line opens, a blocking condition still marks the message amber and adds a
            // closing hint. zLicznikiem adds the countdown; only the big button's subtitle
            // explanation asks for it.
            zle = blokada;
            string krotki = Odliczanie(EventMath.UntilLineOpens(now, cel.StartMs, ev.grid_open_sec));
            string odliczanie = zLicznikiem ? T(", " + (krotki.StartsWith("za") ? krotki : "za " + krotki), ", " + (krotki.StartsWith("in") ? krotki : "in " + krotki)) : "";
            string zaCo = T((trening ? "Wejście na trening" : "Wejście do wyścigu") + " otwiera się " + ileMin + " min przed falą " + godz + odliczanie + ". Przygotuj trenażer i pas HR.",
                (trening ? "Entry to the training" : "Entry to the race") + " opens " + ileMin + " min before the " + godz + " wave" + odliczanie + ". Get your trainer and HR strap ready.");
            return zaCo + (blokada ? T(" Na czerwono to, co trzeba jeszcze zrobić.", " Red marks what you still need to do.") : "");
        }

        private void PlytaWys(float h)
        {
            plytaH = h;
            if (Poz)
            {
                // Landscape phone: the visible frame is capped at the space between the top (76)
                // and a 6 px bottom margin, while the scroll content gets the full height.
                float wysP = Mathf.Min(h, FH - 6f - 76f);
                RectTransform ramaP = plyta.rectTransform;
                if (Mathf.Abs(ramaP.sizeDelta.y - wysP) > 0.5f)
                {
                    ramaP.sizeDelta = new Vector2(ramaP.sizeDelta.x, wysP);
                    // The frame's parent, the scroll window, is resized together with it.
                    if (plytaT.parent is RectTransform okno)
                    {
                        okno.sizeDelta = new Vector2(okno.sizeDelta.x, wysP);
                    }
                }
                MenuNowe.WysokoscTresci(plytaT, h);
                return;
            }
            RectTransform rt = plyta.rectTransform;
            // Other layouts resize the panel directly; only changes above half a pixel are
            // applied.
            if (Mathf.Abs(rt.sizeDelta.y - h) > 0.5f)
            {
                rt.sizeDelta = new Vector2(rt.sizeDelta.x, h);
            }
        }

        /// <summary>Przełącza najbliższy włączony <see cref="MenuNowePochyl"/> w górę drzewa, żeby objął nowe dzieci.</summary>
        private static void PochylOdNowa(RectTransform blok)
        {
            for (RectTransform n = blok; n != null; n = n.parent as RectTransform)
            {
                // Switching the first enabled MenuNowePochyl off and on, nearest ancestor first,
                // makes it pick up newly created children. Blocks without one are skipped, and
                // only one component is toggled.
                MenuNowePochyl p = n.GetComponent<MenuNowePochyl>();
                if (p != null && p.enabled)
                {
                    p.enabled = false;
                    p.enabled = true;
                    return;
                }
            }
        }

        // ===== Kod wydarzenia =====

        // Pole kodu: podpowiedź "np. BRAMEVEL12", limit 40 znaków, Enter = SPRAWDŹ KOD.
        private TMP_InputField PoleKodu(Transform rodzic, float x, float y, float w, float h)
        {
            GameObject o = new GameObject("PoleKodu", typeof(RectTransform), typeof(Image), typeof(TMP_InputField));
            o.transform.SetParent(rodzic, false);
            var rt = (RectTransform)o.transform;
            EventUi.TopLeft(rt, x, y, w, h);
            Image t = o.GetComponent<Image>();
            t.color = MenuNowe.Oliwka;
            // Text area inset 14 px horizontally and 6 px vertically, masked so long input is
            // clipped.
            GameObject area = new GameObject("Text Area", typeof(RectTransform), typeof(RectMask2D));
            area.transform.SetParent(rt, false);
            RectTransform tar = (RectTransform)area.transform;
            tar.anchorMin = Vector2.zero;
            tar.anchorMax = Vector2.one;
            tar.offsetMin = new Vector2(14f, 6f);
            tar.offsetMax = new Vector2(-14f, -6f);
            TMP_Text edt(string n, string txt, Color c)
            {
                TMP_Text tx = EventUi.Text(tar, n, txt, 26f, c, MenuNowe.Gruby, TextAlignmentOptions.Left, false);
                EventUi.Stretch(tx.rectTransform, 0f, 0f, 0f, 0f);
                tx.fontStyle = FontStyles.Bold;
                tx.characterSpacing = 8f;
                return tx;
            }
            TMP_Text napis = edt("Text", "", Color.white);
            TMP_Text podp = edt("Placeholder", "np. BRAMEVEL12", new Color(0.45f, 0.53f, 0.30f, 1f));
            TMP_InputField pol = o.GetComponent<TMP_InputField>();
            pol.textViewport = tar;
            pol.textComponent = napis;
            pol.placeholder = podp;
            pol.customCaretColor = true;
            pol.caretColor = MenuNowe.Lim;
            pol.caretWidth = 2;
            pol.selectionColor = new Color(0.792f, 0.965f, 0.012f, 0.35f);
            pol.contentType = TMP_InputField.ContentType.Standard;
            pol.lineType = TMP_InputField.LineType.SingleLine;
            pol.characterLimit = 40;
            // Restores any code typed before the rebuild.
            pol.text = kodTekst ?? "";
            // Keeps the typed text for rebuilds. Typing clears a shown message and refreshes only
            // when there was one.
            pol.onValueChanged.AddListener(v => { kodTekst = v ?? ""; if (kodUwaga.Length > 0) { kodUwaga = ""; Teraz(); } });
            // Enter submits the same way as the button.
            pol.onSubmit.AddListener(a => { SprawdzKod(); });
            return pol;
        }

        /// <summary>SPRAWDŹ KOD: odblokowanie przez EventsClient.Unlock i komunikat z odpowiedzi; przy błędzie pole dostaje focus.</summary>
        private void SprawdzKod()
        {
            // Ignores repeat presses while a check runs, and calls without a screen or client.
            if (kodSprawdza || sc == null || sc.client == null)
            {
                return;
            }
            // The code is normalised first. A result shorter than four characters gets a local
            // message and keeps focus, without contacting the server.
            string k = EventMath.NormalizeCode(pole != null ? pole.text : kodTekst);
            if (k.Length < 4)
            {
                kodUwaga = T("Kod ma co najmniej " + 4 + " znaki.", "The code has at least " + 4 + " characters.");
                if (pole != null)
                {
                    pole.ActivateInputField();
                }
                Teraz();
                return;
            }
            // Busy state is set and shown before the request, so the button disables at once.
            kodSprawdza = true;
            kodUwaga = "";
            Teraz();
            EventsScreen s = sc;
            s.client.Unlock(k, (ok, msg, odp) =>
            {
                // The response clears the busy state on both success and failure.
                kodSprawdza = false;
                if (!ok)
                {
                    // Server messages are shown in the same cleaned form as condition values.
                    kodUwaga = Czysty(msg);
                    // The component may be destroyed before the response arrives; Unity's null
                    // comparison on this avoids focusing a dead field.
                    if (this != null && pole != null)
                    {
                        pole.ActivateInputField();
                    }
                    Teraz();
                    return;
                }
                // A missing response body leaves the id and title empty and both flags false.
                string id = odp != null ? odp.event_id : "";
                string tyt = odp != null ? odp.label : "";
                bool juz = odp != null && odp.already == 1;
                bool obcy = odp != null && odp.platform_ok == 0;
                // Accepted codes clear both the stored text and the field, then EventsScreen
                // receives the unlocked id.
                kodTekst = "";
                if (pole != null)
                {
                    pole.text = "";
                }
                s.NowyKodPrzyjety(id);
                string info = (string.IsNullOrEmpty(tyt) ? "" : tyt + "\n\n")
                    + (juz ? "Już jesteś zapisany na to wydarzenie." : "Jesteś zapisany na to wydarzenie.")
                    + (obcy ? "\nTen etap jedzie się na innej platformie, na tym urządzeniu nie pokażemy go na liście." : "\nWydarzenie jest już na Twojej liście.");
                // Confirmation text says whether the player was already signed up, and whether the
                // stage is for another platform and so will not appear on this list.
                InfoModal.Show("KOD PRZYJĘTY", info, null, null, "ROZUMIEM", null, null, null, null, null, 0f, true, null);
                Teraz();
            });
        }

        // ===== Mapa etapu =====

        private void BudujPanelMapy(RectTransform rodzic, float x, float y, float w, float h)
        {
            mapaPanel = MenuNowe.Plyta(rodzic, "Mapa", x, y, w, h, 0.94f, 0.9f, true);
            // The group dims the whole panel when the map is not relevant, see OdswiezMape.
            mapaGrupa = mapaPanel.gameObject.AddComponent<CanvasGroup>();
            Transform pr = mapaPanel.transform;
            float m = Pion ? 18f : 22f;
            MenuNowe.Napis(pr, "Naglowek", "TRASA ETAPU", m, Pion ? 17f : 20f, w - 2f * m, Pion ? 30f : 34f, Pion ? 22f : 25f, MenuNowe.Tekst, MenuNowe.Tytul);
            mapaPo = MenuNowe.Napis(pr, "Pod", "", m, Pion ? 52f : 59f, w - 2f * m, Pion ? 22f : 46f, Pion ? 15f : 16f, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.TopLeft, !Pion);
            if (!Pion)
            {
                Akapit(mapaPo, 23f);
            }
            mapaPo.gameObject.AddComponent<JezykBez>();

            mapaBok = 380f;
            mapaBox = MenuNowe.Pusty(pr, "Kadr", m, Pion ? 89f : 121f, mapaBok, mapaBok);
            // The frame ignores the panel's group alpha, so the terrain stays at full strength;
            // the Przygas overlay does the dimming inside the frame instead.
            var mrg = mapaBox.gameObject.AddComponent<CanvasGroup>();
            mrg.ignoreParentGroups = true;

            TMP_Text legenda = MenuNowe.Napis(pr, "Uwaga", "Limonkowa linia to odcinek etapu, od startu do mety.", m,
                Pion ? 481f : 513f,
                w - 2f * m, Pion ? 22f : 42f, Pion ? 15f : 14.5f, MenuNowe.Szary, MenuNowe.Tekstowy, TextAlignmentOptions.TopLeft, !Pion);
            if (!Pion)
            {
                Akapit(legenda, 21f);
            }
        }

        private RouteEntry Wpis(string routeId)
        {
            // No route id means no catalogue entry and no map.
            if (string.IsNullOrEmpty(routeId))
            {
                return null;
            }
            RouteManager rm = sc != null ? sc.routes : null;
            // Prefers the catalogue on the route manager, then any catalogue in the scene,
            // including inactive objects.
            RouteCatalog katalog = rm != null ? rm.GetComponent<RouteCatalog>() : null;
            if (katalog == null)
            {
                katalog = UnityEngine.Object.FindFirstObjectByType<RouteCatalog>(FindObjectsInactive.Include);
            }
            if (katalog == null || katalog.entries == null)
            {
                return null;
            }
            // First entry with a matching route id wins.
            foreach (var e in katalog.entries)
            {
                if (e != null && e.routeId == routeId)
                {
                    return e;
                }
            }
            return null;
        }

        private void OdswiezMape(EvEventDto ev, bool pelna)
        {
            // No map panel in the landscape phone layout.
            if (mapaPanel == null)
            {
                return;
            }
            // Not relevant (code mode or ended event): alpha 0.12 and the overlay shown.
            float alfa = pelna ? 1f : 0.12f;
            if (Mathf.Abs(mapaGrupa.alpha - alfa) > 0.01f)
            {
                mapaGrupa.alpha = alfa;
            }
            if (mapaPrzygas != null && mapaPrzygas.gameObject.activeSelf != alfa < 0.99f)
            {
                mapaPrzygas.gameObject.SetActive(alfa < 0.99f);
            }
            RouteEntry wpis = ev != null ? Wpis(ev.route_id) : null;
            // Rebuilds only when the event, route, finish, catalogue availability or language
            // changes.
            string sig = (ev != null ? ev.id + ev.route_id + ev.finish_m + ev.finish_laps : "") + "|" + (wpis != null) + "|" + (Jezyk.En ? "en" : "pl");
            if (sig == mapaSig)
            {
                return;
            }
            mapaSig = sig;
            if (ev == null)
            {
                mapaPo.text = "";
                Mapa(null, null);
                return;
            }
            // Route name from the event, then from the catalogue, then the bare id, uppercased.
            string nazwaTrasy = (!string.IsNullOrEmpty(ev.route_name) ? ev.route_name : (wpis != null ? wpis.name : ev.route_id)).ToUpperInvariant();
            float km = wpis != null ? wpis.km : 0f;
            // Laps describe the finish as a lap count; otherwise as the km at which the stage
            // ends.
            string meta = ev.finish_laps > 0 ? Meta(ev) : Km(ev.finish_m / 1000f);
            mapaPo.text = nazwaTrasy + (km > 0f ? " · " + Km(km) + " km" : "")
                + (ev.finish_laps > 0 ? T(" · meta etapu po ", " · stage finish after ") + meta : T(" · meta etapu na km ", " · stage finish at km ") + meta);
            Mapa(ev, wpis);
            PochylOdNowa(mapaPanel.rectTransform);
        }

        private void Mapa(EvEventDto ev, RouteEntry e)
        {
            // Old map content is deactivated before Destroy so it vanishes this frame.
            for (int i = mapaBox.childCount - 1; i >= 0; i--)
            {
                GameObject z = mapaBox.GetChild(i).gameObject;
                z.SetActive(false);
                Destroy(z);
            }
            // Kadr mapy terenu z trasą; bez mapy sam kształt trasy.
            float bok = mapaBok;
            // Frame background with a mask, so the terrain crop and wide strokes stay inside the
            // square.
            Image c = MenuNowe.Prost(mapaBox, "Tlo", 0f, 0f, bok, bok, new Color(0.03f, 0.06f, 0.16f, 1f), false);
            c.gameObject.AddComponent<RectMask2D>();
            RectTransform rt = c.rectTransform;
            Vector2[] etap = null;
            if (e != null)
            {
                // With a terrain crop, the texture fills the frame and the crop's own route points
                // are used. Otherwise a route with a preview uses its plain shape; with neither,
                // the frame stays empty.
                if (e.CropMap(1f, 0.1f, out Texture we, out Rect uv, out Vector2[] wk))
                {
                    RawImage k = MenuNowe.Foto(rt, "Kadr", 0f, 0f, bok, bok);
                    k.texture = we;
                    k.uvRect = uv;
                    k.color = Color.white;
                    etap = wk;
                }
                else if (e.HasPreview)
                {
                    etap = e.shape;
                }
            }
            MenuNowe.Obwodka(rt, new Color(0.77f, 0.83f, 1f, 0.55f), 2f);
            try
            {
                MapaTresc(rt, bok, ev, e, etap);
            }
            finally
            {
                // Przygaszenie zawsze na wierzchu, po zbudowaniu treści.
                Przygas();
            }
        }

        private void Przygas()
        {
            mapaPrzygas = MenuNowe.Prost(mapaBox, "Przygas", 0f, 0f, mapaBok, mapaBok, new Color(0.071f, 0.086f, 0.235f, 0.91f), false);
            mapaPrzygas.gameObject.SetActive(mapaGrupa != null && mapaGrupa.alpha < 0.99f);
        }

        private void MapaTresc(RectTransform R, float bok, EvEventDto ev, RouteEntry e, Vector2[] ks)
        {
            // Bez kształtu trasy kadr zostaje pusty.
            if (ks == null || ks.Length < 2 || ev == null)
            {
                return;
            }
            // cum[i] becomes the fraction of route length reached at point i, with cum[0] = 0.
            float[] cum = new float[ks.Length];
            // Maps a length fraction (clamped to 0..1) to a point by interpolating within the
            // first segment whose end reaches it. Zero-length segments return their start point.
            Func<float, Vector2> Na = n =>
            {
                n = Mathf.Clamp01(n);
                for (int i = 1; i < ks.Length; i++)
                {
                    if (cum[i] >= n)
                    {
                        float d = cum[i] - cum[i - 1];
                        return Vector2.Lerp(ks[i - 1], ks[i], d > 1e-6f ? (n - cum[i - 1]) / d : 0f);
                    }
                }
                return ks[ks.Length - 1];
            };
            // Ułamek dystansu wzdłuż kreski trasy.
            float dl = 0f;
            for (int i = 1; i < ks.Length; i++)
            {
                dl += Vector2.Distance(ks[i - 1], ks[i]);
                cum[i] = dl;
            }
            // A route with no length keeps raw zero fractions, so every fraction maps to its first
            // point.
            if (dl > 1e-6f)
            {
                for (int i = 0; i < cum.Length; i++)
                {
                    cum[i] /= dl;
                }
            }
            // Route length in metres; 0 when unknown.
            float kmEtapu = e.km > 0.01f ? e.km * 1000f : 0f;
            // Meta na okrążeniach albo bez długości trasy: cała pętla.
            float dz = ev.finish_laps > 0 || kmEtapu <= 0f ? 1f : Mathf.Clamp01(ev.finish_m / kmEtapu);
            // The stage polyline runs from start to the point at fraction dz, taking every inner
            // vertex before it. Example: a 10 km route with finish_m 7500 → dz 0.75, so the lime
            // line stops three quarters along.
            List<Vector2> etap = new List<Vector2> { Na(0f) };
            for (int i = 1; i < ks.Length - 1; i++)
            {
                if (cum[i] > 0f && cum[i] < dz)
                {
                    etap.Add(ks[i]);
                }
            }
            etap.Add(Na(dz));

            // Drawing order: dark shadow and pale full route first, then the stage's shadow and
            // lime line on top.
            Linia(R, "TrasaCien", bok, ks, new Color(0.02f, 0.043f, 0.118f, 0.86f), 7f);
            Linia(R, "Trasa", bok, ks, MenuNowe.Hex2(180, 192, 224, 1f), 4f);
            Vector2[] p = etap.ToArray();
            Linia(R, "EtapCien", bok, p, new Color(0.02f, 0.043f, 0.118f, 0.86f), 8f);
            Linia(R, "Etap", bok, p, MenuNowe.Lim, 4.8f);

            Vector2 pStart = Na(0f), pMeta = Na(dz);
            // Start i meta blisko siebie: napisy rozchodzą się na boki.
            bool razem = Vector2.Distance(pStart, pMeta) * bok < 90f && dz < 0.999f;
            // Finish label: on laps, route km × laps (3 × 12.5 → "37,5"), otherwise the finish
            // distance. Start and finish closer than 90 px (with a partial stage) push their
            // labels to opposite sides; otherwise the finish label goes left when the pin is in
            // the right 45 percent, and the start label goes right.
            Pinezka(R, bok, pMeta, "ptaszek", T("META · km ", "FINISH · km ") + (ev.finish_laps > 0 ? Km(kmEtapu > 0f ? kmEtapu * ev.finish_laps / 1000f : ev.finish_m / 1000f) : Km(ev.finish_m / 1000f)), razem ? pMeta.x < pStart.x : pMeta.x > 0.55f);
            Pinezka(R, bok, pStart, "flaga", "START", razem && pMeta.x >= pStart.x);
        }

        private static void Linia(Transform rodzic, string nazwa, float bok, Vector2[] punkty, Color c, float grubosc)
        {
            // Each line fills the whole square, with raw points stretched to it and no progress
            // marker.
            var s = MenuNowe.Pusty(rodzic, nazwa, 0f, 0f, bok, bok).gameObject.AddComponent<RouteShapeGraphic>();
            s.stretch = true;
            s.thickness = grubosc;
            s.color = c;
            s.raycastTarget = false;
            s.markerRadius = 0f;
            s.progress = -1f;
            s.SetShape(punkty);
        }

        /// <summary>Pinezka mety/startu: poświata, kółko ze znakiem i napis na limonkowej plakietce.</summary>
        private static void Pinezka(RectTransform R, float bok, Vector2 p, string znak, string napis, bool wLewo)
        {
            float x = p.x * bok;
            // Point y is flipped because route coordinates grow upward while layout y grows
            // downward.
            float y = (1f - p.y) * bok;
            // Three fading glow rings (radii 21, 25, 29) under the pin.
            for (int i = 0; i < 3; i++)
            {
                float pol = 21f + i * 4f;
                Graphic bl = MenuNowe.Pusty(R, "Blask" + i, x - pol, y - pol, 2f * pol, 2f * pol).gameObject.AddComponent<UiKropka>();
                bl.color = new Color(0.792f, 0.965f, 0.012f, 0.13f - i * 0.035f);
                bl.raycastTarget = false;
            }
            Graphic ring = MenuNowe.Pusty(R, "Pierscien", x - 18f, y - 18f, 36f, 36f).gameObject.AddComponent<UiKropka>();
            ring.color = MenuNowe.Lim;
            ring.raycastTarget = false;
            UiKropka kolo = MenuNowe.Pusty(R, "Kolko", x - 16f, y - 16f, 32f, 32f).gameObject.AddComponent<UiKropka>();
            kolo.color = MenuNowe.Lim;
            kolo.ring = MenuNowe.Granat;
            kolo.ringW = 3f;
            kolo.raycastTarget = false;
            MenuNowe.Ik(kolo.transform, znak, 7f, 7f, 18f, MenuNowe.Granat);
            TMP_Text probne = MenuNowe.Napis(R, "Probe", napis, 0f, 0f, 300f, 27f, 13f, Color.clear, MenuNowe.Gruby, TextAlignmentOptions.Left);
            probne.fontStyle = FontStyles.Bold;
            probne.characterSpacing = 3f;
            // The label is measured on a throwaway text with the same style, plus 20 px of
            // padding.
            float nszer = Mathf.Ceil(probne.GetPreferredValues(napis, 400f, 27f).x) + 20f;
            UnityEngine.Object.Destroy(probne.gameObject);
            // Label sits 6 px beyond the 16 px pin radius on the chosen side.
            float xn = wLewo ? x - 16f - 6f - nszer : x + 16f + 6f;
            TMP_Text t = MenuNowe.Napis(MenuNowe.Prost(R, "Napis_" + znak, xn, y - 13.5f, nszer, 27f, MenuNowe.Lim).transform, "T", napis, 10f, 0f, nszer - 20f, 27f, 13f, MenuNowe.Granat, MenuNowe.Gruby, TextAlignmentOptions.Center);
            t.fontStyle = FontStyles.Bold;
            t.characterSpacing = 3f;
            t.gameObject.AddComponent<JezykBez>();
        }

        // ===== Duży przycisk =====

        /// <summary>Duży przycisk u dołu strony; znak rysowany kreską (<see cref="UiZnak"/>) zamiast ikony.</summary>
        private void BudujDuzy()
        {
            // Computer/tablet: a 424×104 button under the map. Landscape phone: 300×70 under the
            // list. Portrait: full width on a dark strip at the bottom.
            if (Komp || Tab)
            {
                duzyDl = 30f;
                duzyKr = 46f;
                duzy = MenuNowe.GuzikKonca(Tresc, "Duzy", "ptaszek", "ZAPISZ SIĘ", 1432f + DX, 790f, 424f, 104f, duzyDl, MenuNowe.SkosDla(104f), MenuNowe.Lim, KlikDuzy);
            }
            else if (Poz)
            {
                duzyDl = 21.5f;
                duzyKr = 31f;
                duzy = MenuNowe.GuzikKonca(rama, "Duzy", "ptaszek", "ZAPISZ SIĘ", X0, FH - 6f - 70f, 300f, 70f, duzyDl, 22f, MenuNowe.LimJedz, KlikDuzy);
            }
            else
            {
                // Pionowo: ciemny pas u dołu z zanikiem powyżej i przyciskiem na jego górnej krawędzi.
                duzyDl = 25f;
                duzyKr = 37f;
                // Portrait strip: the button sits on its top edge, a 260 px navy block fills
                // below, and a 20 px fade blends into the content above.
                float pasDol = FH - 18f - 84f;
                Color granat = new Color(0.02f, 0.043f, 0.118f, 0.96f);
                MenuNowe.Grad(rama, "PodGotoweZanik", 0f, pasDol + 42f - 20f, FW, 20f, new Color(granat.r, granat.g, granat.b, 0f), granat, false, false);
                MenuNowe.Prost(rama, "PodGotowe", 0f, pasDol + 42f, FW, 260f, granat, false);
                duzy = MenuNowe.GuzikKonca(rama, "Duzy", "ptaszek", "ZAPISZ SIĘ", X0, pasDol, X1 - X0, 84f, duzyDl, 22f, MenuNowe.LimJedz, KlikDuzy);
            }
            duzyJasny = true;
            // That component is removed; the icon position is set by UlozZnakDuzego instead.
            MenuNoweZnakNapisu vzn = duzy.tlo.GetComponent<MenuNoweZnakNapisu>();
            if (vzn != null)
            {
                UnityEngine.Object.Destroy(vzn);
            }
            duzyZnakDla = "";
            // The sprite icon is hidden and a stroked UiZnak is drawn in its rectangle, with line
            // width 11 percent of the icon size and at least 2 px.
            duzy.ik.enabled = false;
            duzyKreska = EventUi.Rect("Kreska", duzy.ik.rectTransform).gameObject.AddComponent<UiZnak>();
            duzyKreska.znak = "ptaszek";
            duzyKreska.color = MenuNowe.Granat;
            duzyKreska.raycastTarget = false;
            duzyKreska.grubosc = Mathf.Max(2f, duzy.ik.rectTransform.sizeDelta.x * 0.11f);
        }

        /// <summary>Ustawia znak dużego przycisku tuż przed wyśrodkowanym napisem.</summary>
        private void UlozZnakDuzego()
        {
            TMP_Text tt = duzy.t;
            string klucz = tt.text + "|" + Jezyk.En + "|" + tt.fontSize.ToString("0.0");
            // Skips work while text, language and font size are unchanged.
            if (klucz == duzyZnakDla)
            {
                return;
            }
            RectTransform tr = tt.rectTransform;
            float szer = tr.sizeDelta.x - tt.margin.x;
            if (szer < 10f)
            {
                return;
            }
            // Rendered width of the label (translated in English) without margins, capped at the
            // available width.
            float potrzeba = Mathf.Min(szer, tt.GetPreferredValues(Jezyk.En ? Jezyk.T(tt.text) : tt.text, 4000f, 200f).x - tt.margin.x - tt.margin.z);
            if (potrzeba <= 1f)
            {
                return;
            }
            float sz = duzy.ik.rectTransform.sizeDelta.x;
            // The icon goes just left of the centred text. Example: 300 px available, 200 px text,
            // odstep 9, icon 21, font 30 → x = left + margin + 50 - 9 - 21 - 7.5.
            float kX = tr.anchoredPosition.x + tt.margin.x + (szer - potrzeba) * 0.5f - duzy.odstep - sz - tt.fontSize * 0.25f;
            duzy.ik.rectTransform.anchoredPosition = new Vector2(kX, -(duzy.tlo.rectTransform.sizeDelta.y - sz) * 0.5f);
            duzyZnakDla = klucz;
        }

        private void KlikDuzy()
        {
            if (duzyAkcja != null)
            {
                duzyAkcja();
            }
        }

        private void UstawDuzy(string znak, string napis, bool jasny, Action akcja)
        {
            duzyAkcja = akcja;
            if (duzy.t.text != napis)
            {
                duzy.t.text = napis;
                // Labels longer than six characters use the smaller size: "GOTOWE" (6) takes
                // duzyKr, "ZAPISZ SIĘ" (10) takes duzyDl. For example, at 30: icon round(21) = 21
                // px, spacing 9 px, text margin 30.
                float dl = napis.Length > 6 ? duzyDl : duzyKr;
                duzy.t.fontSizeMax = dl;
                duzy.t.fontSize = dl;
                duzy.t.fontSizeMin = Mathf.Max(8f, dl * 0.55f);
                float rozKr = Mathf.Round(dl * 0.7f);
                duzy.odstep = Mathf.Round(dl * 0.3f);
                RectTransform rt = duzy.ik.rectTransform;
                rt.sizeDelta = new Vector2(rozKr, rozKr);
                rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, -(duzy.tlo.rectTransform.sizeDelta.y - rozKr) * 0.5f);
                duzy.t.margin = new Vector4(rozKr + duzy.odstep, 0f, 0f, 0f);
            }
            // The stroke is redrawn only when the symbol changes.
            if (duzyKreska != null && duzyKreska.znak != znak)
            {
                duzyKreska.znak = znak;
                duzyKreska.grubosc = Mathf.Max(2f, duzy.ik.rectTransform.sizeDelta.x * 0.11f);
                duzyKreska.SetVerticesDirty();
            }
            UlozZnakDuzego();
            if (duzyJasny != jasny)
            {
                duzyJasny = jasny;
                // A dim button keeps its colour at 32 percent of its alpha, with text and icon at
                // 42 percent.
                Color baza = new Color(duzy.kolor.r, duzy.kolor.g, duzy.kolor.b, jasny ? duzy.kolor.a : duzy.kolor.a * 0.32f);
                if (duzy.hover != null)
                {
                    duzy.hover.Baza(baza);
                }
                else
                {
                    duzy.tlo.color = baza;
                }
                Color tekst = new Color(MenuNowe.Granat.r, MenuNowe.Granat.g, MenuNowe.Granat.b, jasny ? 1f : 0.42f);
                duzy.t.color = tekst;
                duzy.ik.color = tekst;
                if (duzyKreska != null)
                {
                    duzyKreska.color = tekst;
                }
            }
        }

        /// <summary>Napis, znak i akcja dużego przycisku według stanu wybranego wydarzenia.</summary>
        private void OdswiezDuzy(EvEventDto ev, int ileWydarzen)
        {
            if (duzy == null)
            {
                return;
            }
            // No event, code mode, an ended event or a finished bike leg: the button just closes
            // the page.
            if (kod || ev == null || Zakonczone(ev) || Ukonczony(ev))
            {
                DuzyOpis = "GOTOWE → EventsScreen.Close";
                UstawDuzy("ptaszek", "GOTOWE", true, Zamknij);
                return;
            }
            if (!Zapisany(ev))
            {
                // While a sign-up request runs, the button is dim and does nothing.
                if (sc.NowyZapisTrwa)
                {
                    DuzyOpis = "ZAPISUJĘ… → nic (zapis trwa)";
                    UstawDuzy("ptaszek", "ZAPISUJĘ…", false, null);
                    return;
                }
                // Sign-up is possible in game, or through an external page; both go through
                // NowyWejdz.
                bool jest = ev.me != null && ev.me.can_signup == 1;
                bool przejmij = ev.me != null && !string.IsNullOrEmpty(ev.me.signup_url);
                if (jest || przejmij)
                {
                    DuzyOpis = "ZAPISZ SIĘ → EventsScreen.UiEnter → " + (jest ? "UiSignup (zapis w grze)" : "ShowJoinInfo (strona zapisów)");
                    UstawDuzy("ptaszek", "ZAPISZ SIĘ", true, () => { sc.NowyWejdz(); Teraz(); });
                    return;
                }
                // Code-only events switch the page to code mode.
                if (ev.access == "code")
                {
                    DuzyOpis = "MAM KOD → wiersz WYDARZENIE NA KOD (EventsClient.Unlock)";
                    UstawDuzy("klodka", "MAM KOD", true, WybierzKod);
                    return;
                }
                DuzyOpis = "JAK DOŁĄCZYĆ? → EventsScreen.ShowJoinInfo";
                UstawDuzy("prawo", "JAK DOŁĄCZYĆ?", true, () => { sc.NowyJakDolaczyc(); });
                return;
            }
            EvWaveDto cel = sc.NowaFalaCel(ev);
            bool trening = EventMath.IsTraining(ev.kind);
            // Signed up: the label depends on riding now, having no target wave, or training
            // versus race.
            string napis = EventRun.InRide ? "JUŻ JEDZIESZ" : cel == null ? "BRAK FAL"
                       : trening ? "WEJDŹ NA TRENING" : "WEJDŹ DO FALI";
            // Lit only when not riding, a wave exists and the starter is free.
            bool jasny = !EventRun.InRide && cel != null && !sc.NowyStarterZajety;
            DuzyOpis = napis + " → " + (sc.NoweWejscieAktywne
                ? "EventsScreen.UiEnter → EventStarter.Begin (przycisk strony aktywny)"
                : "komunikat i TWÓJ START (przycisk strony nieaktywny)");
            UstawDuzy("graj", napis, jasny, () =>
            {
                // When entry is active, the press enters. Otherwise it reveals TWÓJ START for this
                // event and shows the long status with countdown in the subtitle for 8 s.
                if (sc.NoweWejscieAktywne)
                {
                    sc.NowyWejdz();
                    return;
                }
                if (startOdkryty != ev.id)
                {
                    startOdkryty = ev.id;
                    Debug.Log("[ekrany] WYDARZENIA: wejście zamknięte, TWÓJ START odsłonięty");
                }
                // Wyjaśnienie na 8 s w podpisie strony.
                if (podsT != null && !EventRun.InRide && cel != null)
                {
                    sc.NoweWarunki(ev, out EventsScreen.NowyWarunek? wyd);
                    podsT.text = StanDlugi(ev, cel, ServerClock.NowMs(), wyd != null, true, out _);
                    podsDo = Time.unscaledTime + 8f;
                }
                Teraz();
            });
        }

        private void UlozPion()
        {
            // Płyta etapu pod zakładkami, mapa pod płytą.
            float y = tabDol + 13f;
            RectTransform rt = plyta.rectTransform;
            // Positions are written only when they move by more than half a pixel.
            if (Mathf.Abs(rt.anchoredPosition.y + y) > 0.5f)
            {
                rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, -y);
            }
            float zMapa = y + plytaH + 14f;
            if (mapaPanel != null)
            {
                RectTransform mp = mapaPanel.rectTransform;
                if (Mathf.Abs(mp.anchoredPosition.y + zMapa) > 0.5f)
                {
                    mp.anchoredPosition = new Vector2(mp.anchoredPosition.x, -zMapa);
                }
                // The column height covers the panel, a 14 px gap and the map, so the page scrolls
                // to the bottom of the map.
                zMapa += mp.sizeDelta.y;
            }
            WysokoscKolumny(zMapa);
        }

        // ===== Wejście i zamknięcie =====

        private void Zamknij()
        {
            sc?.NowyZamknij();
        }

        protected override void Update()
        {
            // If the new menu is switched off while showing, the layer is torn down, the older
            // page comes back, EventsScreen is told, and this component stops updating.
            if (!(NaUrzadzeniach ? MenuNowe.Aktywne : MenuNowe.Komputer))
            {
                Debug.Log("[ekrany] WYDARZENIA: nowe menu wyłączone, wraca dotychczasowa strona");
                if (warstwa != null)
                {
                    UnityEngine.Object.Destroy(warstwa.gameObject);
                }
                warstwa = null;
                PokazStara();
                if (sc != null)
                {
                    sc.NowaZdjeta();
                }
                enabled = false;
                return;
            }
            base.Update();
        }

        protected override void PrzyWejsciu()
        {
            // Entering the page refreshes at once.
            Teraz();
        }

        // ===== Podgląd debugowy =====

        /// <summary>Stan "wpisz kod" z podanym tekstem.</summary>
        internal void DebugKod(string tekst) { kod = true; kodPrzy = sc != null ? sc.NowyWybranyId : ""; kodTekst = tekst ?? ""; plytaSig = ""; Teraz(); }

        /// <summary>Powrót do listy.</summary>
        internal void DebugOdNowa() { kod = false; kodUwaga = ""; startOdkryty = ""; plytaSig = ""; Teraz(); }

        /// <summary>Odkrycie TWÓJ START dla wybranego wydarzenia.</summary>
        internal void DebugOdkryj()
        {
            // Reveals TWÓJ START only when an event is selected; the refresh runs in any case.
            EvEventDto ev = sc != null ? sc.NowyWybrany : null;
            if (ev != null)
            {
                startOdkryty = ev.id;
            }
            Teraz();
        }

        /// <summary>Warstwa strony.</summary>
        internal RectTransform DebugWarstwa { get { return warstwa; } }

        /// <summary>
        /// List row: event id (null for the code row), its widgets, and the drawn code icon
        /// graphics.
        /// </summary>
        private class Wiersz
        {
            public string id;
            public MenuNowe.WierszUi u;
            public Graphic[] kodIk;
        }

        /// <summary>
        /// Wave chip paired with its wave id.
        /// </summary>
        private class Fala
        {
            public string id;
            public MenuNowe.ChipUi c;
        }

        /// <summary>
        /// Condition row widgets. klik is replaced on each refresh; szer and szerZAkcja are the
        /// value widths without and with the action button.
        /// </summary>
        private class Warunek
        {
            public Image znak;
            public TMP_Text n;
            public TMP_Text w;
            public MenuNowe.GuzikUi g;
            public Action klik;
            public float szer;
            public float szerZAkcja;
        }
    }
}
