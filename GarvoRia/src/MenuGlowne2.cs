/*
 * Builds a tiled main-menu screen over the old menu's Content object and keeps it in step with
 * that menu, the ride log and the chosen route. Dopilnuj creates one "Menu2" object just after
 * Content and stores the controller and Content in the static Current. Update rebuilds the layout
 * whenever the canvas size, format or safe-area insets change, picking the wide builder (desktop
 * and tablet) or one of the two phone builders; all of them fill the same text, bar and tile
 * fields through shared helpers. Every half second of unscaled time Odswiez copies live data into
 * those fields and OdswiezKafel updates each tile. Zdejmij removes the screen and restores
 * Content's canvas.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Component on the generated "Menu2" object; the static Current tracks the one instance that
    /// Dopilnuj creates.
    /// </summary>
    public class MenuGlowne2 : MonoBehaviour
    {
        /// <summary>
        /// Old menu controller: supplies menuRoot, the texts this screen mirrors and the UI
        /// callbacks its buttons invoke.
        /// </summary>
        private MainMenuController menu;
        /// <summary>
        /// Old Content object: this screen is visible only while Content is active, and its canvas
        /// is disabled while the tiles stand in for it.
        /// </summary>
        private RectTransform content;
        /// <summary>
        /// Root of the built layout; null until the first Buduj, which is what Aktywny checks.
        /// </summary>
        private RectTransform rama;
        /// <summary>
        /// Canvas on Content that Buduj disables; plotnoDodane records whether it was added here,
        /// so Zdejmij destroys it rather than re-enabling it.
        /// </summary>
        private Canvas contentPlotno;
        private bool plotnoDodane;
        /// <summary>
        /// CanvasGroup on Content, cached lazily; its alpha below 0.5 hides this screen.
        /// </summary>
        private CanvasGroup contentGrupa;
        private static readonly Color PrzelotTlo = new Color32(10, 21, 53, 255);
        /// <summary>
        /// Seven tile slots. Slot 6 is always the garage; slot 5 is the announcement tile in the
        /// wide layout and stays null on phones, where OdswiezKafel skips it.
        /// </summary>
        private readonly Kafel[] kafle = new Kafel[7];
        /// <summary>
        /// Canvas size of the last build; a change of more than half a unit on either axis triggers
        /// a rebuild.
        /// </summary>
        private Vector2 rozmiar;
        /// <summary>
        /// Unscaled time of the next data refresh; setting it to 0 makes the next Update refresh at
        /// once.
        /// </summary>
        private float nastepny;
        /// <summary>
        /// Format and insets of the last build, compared on every Update to decide whether to
        /// rebuild.
        /// </summary>
        private FormatMenu formatZbudowany;
        private Vector4 insetyZbudowane;

        /// <summary>
        /// Text fields created by the builders and written by Odswiez; some are only created in
        /// certain layouts and then stay null after Wyczysc.
        /// </summary>
        private TMP_Text nazwa;
        private TMP_Text staty;
        private TMP_Text poziom;
        private TMP_Text xp;
        private TMP_Text inicjaly;
        private TMP_Text podpowiedz;
        private TMP_Text jedzT;
        private TMP_Text trasaT;
        private TMP_Text rowerT;
        private TMP_Text rowerPodpis;
        private TMP_Text tydzienNaglowek;
        private TMP_Text czasT;
        private TMP_Text dystansT;
        private TMP_Text energiaT;
        private TMP_Text ostatniaP;
        private TMP_Text ostatniaT;
        private TMP_Text terazT;
        private TMP_Text wersjaT;
        private TMP_Text dyscT;
        /// <summary>
        /// XP fill bar; Odswiez sets its width as a fraction of xpSzer.
        /// </summary>
        private RectTransform xpPasek;
        private RectTransform pasekRower;
        private RectTransform pasekTrasa;
        private UiSlantRect dysc;
        private RawImage trasaMini;
        private MenuNowePrzelot przelot;
        private Image[] ramkaPl;
        private Image[] ramkaEn;
        private Image tloPl;
        private Image tloEn;
        private MenuBottomBar pasekBazy;
        private Transform btnDyscBazy;
        /// <summary>
        /// Height in pixels of a full weekly bar; the same value also sets the level label width in
        /// the wide layout and the top offset of the landscape phone layout.
        /// </summary>
        private const float SlupekMax = 96f;
        /// <summary>
        /// XP per level used for display: for example, 250 XP into a level fills a quarter of the
        /// bar.
        /// </summary>
        private const float XpPoziomu = 1000f;
        /// <summary>
        /// Layout flags that choose how Odswiez swaps the route and bike bars; Wyczysc clears them
        /// before each build.
        /// </summary>
        private bool ustPion;
        private bool ustJeden;
        private bool ustTylkoBieg;
        private ScrollRect przewijanie;
        private RectTransform tresc;
        /// <summary>
        /// Set by Buduj for non-desktop formats; Update enlarges touch areas once after the first
        /// refresh of that build and then clears it.
        /// </summary>
        private bool dotykPo;
        /// <summary>
        /// Bottom block of the portrait phone layout and its two top offsets, with and without the
        /// route bar above it.
        /// </summary>
        private RectTransform blokDol;
        private float blokDolBieg;
        private float blokDolRower;
        /// <summary>
        /// Last discipline shown (0 bike, 1 run); -1 forces the hint text to be written on the next
        /// refresh.
        /// </summary>
        private int biegPokazany = -1;
        private readonly RectTransform[] slupki = new RectTransform[7];
        private readonly Image[] slupkiImg = new Image[7];
        /// <summary>
        /// Route id last shown; Buduj resets it to "" so the route bar is refilled after a rebuild
        /// whenever a route is set.
        /// </summary>
        private string trasaPokazana = "";
        /// <summary>
        /// Defaults only; each builder overwrites these with its own bar widths and height.
        /// </summary>
        private float xpSzer = 180f;
        private float ustPol = 373f;
        private float ustCala = 748f;
        private float ustH = 70f;

        public static MenuGlowne2 Current { get; private set; }
        /// <summary>
        /// True only once a layout has been built, not merely when the component exists.
        /// </summary>
        public static bool Aktywny
        {
            get { return Current != null && Current.rama != null; }
        }
        public static bool Zalozony
        {
            get { return Current != null; }
        }
        public FormatMenu FormatUkladu
        {
            get { return formatZbudowany; }
        }

        #region Zakładanie
        /// <summary>
        /// Does nothing unless the new menu is enabled and the controller has a menuRoot. If an
        /// instance already exists, it only zeroes nastepny so the next Update refreshes at once.
        /// Otherwise it creates the component; the layout itself is built on a later Update, once
        /// the canvas has a size.
        /// </summary>
        public static void Dopilnuj(MainMenuController m)
        {
            if (!MenuNowe.Aktywne || m == null || m.menuRoot == null)
            {
                return;
            }
            if (Current != null)
            {
                Current.nastepny = 0f;
                return;
            }
            // Content is searched at any depth under menuRoot and must have a parent, because the
            // new object is placed as its sibling.
            RectTransform c = EventUi.FindDeep(m.menuRoot.transform, "Content") as RectTransform;
            if (c == null || c.parent == null)
            {
                Debug.LogWarning("[menu2] brak MenuRoot/Content, ekran główny zostaje stary");
                return;
            }
            GameObject go = new GameObject("Menu2", typeof(RectTransform));
            RectTransform r = go.transform as RectTransform;
            // worldPositionStays false keeps the new rect in the parent's local UI space.
            r.SetParent(c.parent, false);
            // tuż za Content w hierarchii, więc rysuje się nad nim
            r.SetSiblingIndex(c.GetSiblingIndex() + 1);
            // Stretches the rect to fill its parent with zero margins, so its size follows the
            // canvas.
            EventUi.Stretch(r, 0f, 0f, 0f, 0f);
            Current = go.AddComponent<MenuGlowne2>();
            Current.menu = m;
            Current.content = c;
        }

        /// <summary>
        /// Clears Current only when it still points to this instance, so destroying an older object
        /// cannot clear a newer one.
        /// </summary>
        private void OnDestroy()
        {
            if (Current == this)
            {
                Current = null;
            }
        }

        /// <summary>Odtwarza wejście ekranu kaflowego.</summary>
        public static void Powrot()
        {
            // Replays the entry transition on the built frame; does nothing before the first
            // build.
            if (Current != null && Current.rama != null)
            {
                MenuNowePrzejscie.Wejscie(Current.rama, false);
            }
        }

        /// <summary>Zdejmuje ekran kaflowy i przywraca płótno Content.</summary>
        public static void Zdejmij()
        {
            // Current is cleared before Destroy, which Unity defers to the end of the frame, so
            // Dopilnuj can create a fresh instance immediately and OnDestroy finds nothing left to
            // clear.
            MenuGlowne2 m = Current;
            if (m == null)
            {
                return;
            }
            // The canvas is restored only if Buduj touched it: a canvas added here is destroyed,
            // and one that already existed is re-enabled.
            if (m.contentPlotno != null)
            {
                if (m.plotnoDodane)
                {
                    Destroy(m.contentPlotno);
                }
                else
                {
                    m.contentPlotno.enabled = true;
                }
            }
            Current = null;
            Destroy(m.gameObject);
        }
        #endregion

        #region Budowa
        /// <summary>
        /// Order each frame: wait for a real canvas size, rebuild if needed, show or hide with
        /// Content, then throttle data refreshes to every 0.5 s and enlarge touch areas once per
        /// build.
        /// </summary>
        void Update()
        {
            Vector2 cv = ((RectTransform)transform).rect.size;
            // Until the canvas has been laid out its rect is near zero; building then would record
            // a bogus size and rebuild again.
            if (cv.x < 10f || cv.y < 10f)
            {
                return; // kanwa jeszcze nie rozstawiona
            }
            FormatMenu f = MenuNowe.Format;
            // Desktop ignores safe-area insets, so a change in insets cannot trigger a rebuild
            // there.
            Vector4 ins = f == FormatMenu.Komputer ? Vector4.zero : MenuNowe.InsetyBezpieczne((RectTransform)transform);
            // Rebuild when nothing is built yet, when either canvas axis changes by more than 0.5,
            // when the format changes, or when the squared distance between old and new insets
            // exceeds 1.
            if (rama == null || Mathf.Abs(cv.x - rozmiar.x) > 0.5f || Mathf.Abs(cv.y - rozmiar.y) > 0.5f
                || f != formatZbudowany || (ins - insetyZbudowane).sqrMagnitude > 1f)
            {
                // Any exception while building goes to WylaczPoAwarii, and the rest of this frame
                // is skipped so nothing touches a half-built layout.
                try
                {
                    MenuNowe.ProbaAwarii("dom");
                    Buduj(cv, f, ins);
                }
                catch (Exception e)
                {
                    MenuNowe.WylaczPoAwarii("ekran główny", e);
                    return;
                }
                // A fresh layout has empty texts, so the refresh throttle is reset to fill them
                // this same frame.
                nastepny = 0f;
            }
            // Ekran widać tylko wtedy, gdy Content jest aktywny i nieprzygaszony przez CanvasGroup.
            if (contentGrupa == null && content != null)
            {
                contentGrupa = content.GetComponent<CanvasGroup>();
            }
            // Visible only while Content is active in the hierarchy and not faded below half alpha
            // by its CanvasGroup.
            bool pokaz = content != null && content.gameObject.activeInHierarchy
                && (contentGrupa == null || contentGrupa.alpha >= 0.5f);
            // Toggling only when the state differs keeps the entry transition from replaying every
            // frame.
            if (rama.gameObject.activeSelf != pokaz) // raz na zmianę, nie co 0,5 s
            {
                rama.gameObject.SetActive(pokaz);
                if (pokaz)
                {
                    MenuNowePrzejscie.Wejscie(rama, false);
                }
            }
            if (!pokaz)
            {
                return;
            }
            // Unscaled time keeps the refresh rate independent of Time.timeScale.
            if (Time.unscaledTime < nastepny)
            {
                return;
            }
            nastepny = Time.unscaledTime + 0.5f;
            // Refresh errors are only logged, so a bad value in one source does not stop later
            // frames.
            try
            {
                Odswiez();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[menu2] ekran główny: " + e);
            }
            // Pola dotyku: raz po zbudowaniu układu innego niż komputerowy.
            if (dotykPo)
            {
                dotykPo = false;
                // Enlarges clickable areas under rama to at least 64 units; the returned count is
                // logged.
                int n = MenuNowe.PowiekszDotyk(rama, rama, 64f);
                Debug.Log("[menu2] ekran główny: pola dotyku powiększone przy " + n + " przyciskach");
            }
        }

        /// <summary>Odbudowuje ekran: przy pierwszym pokazaniu, zmianie rozmiaru, formatu albo insetów.</summary>
        void Buduj(Vector2 cv, FormatMenu f, Vector4 ins)
        {
            rozmiar = cv;
            formatZbudowany = f;
            insetyZbudowane = ins;
            // Iterates from the last child so indices stay valid while children are removed.
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(transform.GetChild(i).gameObject);
            }
            // Content zostaje żywy, ale jego płótno jest wyłączone: dom rysują tu kafle.
            if (contentPlotno == null && content != null)
            {
                contentPlotno = content.GetComponent<Canvas>();
                if (contentPlotno == null)
                {
                    contentPlotno = content.gameObject.AddComponent<Canvas>();
                    plotnoDodane = true;
                }
                contentPlotno.enabled = false;
            }
            MenuNowe.Tlo(transform, cv, true);
            if (f != FormatMenu.Komputer)
            {
                MenuNowe.NaCalyEkran(transform.Find("Tlo") as RectTransform);
            }
            // Clears references first, so fields a given layout does not create stay null instead
            // of pointing to destroyed objects.
            Wyczysc();
            string opis;
            if (f == FormatMenu.Komputer)
            {
                rama = MenuNowe.Rama(transform, cv);
                BudujSzeroki(rama, 1920f, true);
                opis = "komputer";
            }
            else if (f == FormatMenu.Tablet)
            {
                // Tablet frame is scaled; the 1080-tall design is centred vertically, for example
                // frame height 1200 gives a top offset of floor(60) = 60.
                float s = MenuNowe.SkalaFormatu(f, cv);
                rama = MenuNowe.RamaFormatu(transform, cv, Vector4.zero, s, out float w, out float h);
                var uklad = MenuNowe.Pusty(rama, "Uklad", 0f, Mathf.Max(0f, Mathf.Floor((h - 1080f) * 0.5f)), w, 1080f);
                BudujSzeroki(uklad, w, false);
                opis = "tablet " + w.ToString("0") + "×" + h.ToString("0") + " ×" + s.ToString("0.00");
            }
            else
            {
                // Usable area after removing left and right (x, z) and top and bottom (y, w)
                // insets; for example 2400×1080 with side insets of 100 gives 2200×1080 for
                // choosing the scale.
                var ramaInset = new Vector2(cv.x - ins.x - ins.z, cv.y - ins.y - ins.w);
                float s = MenuNowe.SkalaFormatu(f, ramaInset);
                rama = MenuNowe.RamaFormatu(transform, cv, ins, s, out float w, out float h);
                // Larger side inset converted into layout units by dividing by the frame scale,
                // e.g. 100 px at scale 2 gives 50.
                float insL = Mathf.Max(ins.x, ins.z) / s;
                if (f == FormatMenu.TelPoz)
                {
                    BudujTelPoz(rama, w, h, insL);
                }
                else
                {
                    BudujTelPion(rama, w, h);
                }
                opis = (f == FormatMenu.TelPoz ? "telefon poziomo " : "telefon pionowo ") + w.ToString("0") + "×" + h.ToString("0") + " ×" + s.ToString("0.00")
                    + " · insety " + ins.x.ToString("0") + "," + ins.y.ToString("0") + "," + ins.z.ToString("0") + "," + ins.w.ToString("0");
            }
            Transform tydz = menu.menuRoot.transform;
            // Includes inactive objects, so the bottom bar is found even while hidden; Odswiez
            // copies its texts.
            pasekBazy = tydz.GetComponentInChildren<MenuBottomBar>(true);
            btnDyscBazy = EventUi.FindDeep(tydz, "BtnDyscyplina");
            trasaPokazana = "";
            biegPokazany = -1;
            // Touch enlargement runs for tablet and both phone formats, never for desktop.
            dotykPo = f != FormatMenu.Komputer;
            Debug.Log("[menu2] ekran główny z kafli zbudowany (" + opis
                + "), płótno " + cv.x.ToString("0") + "×" + cv.y.ToString("0") + ", skala ramy " + rama.localScale.x.ToString("0.00"));
        }

        /// <summary>
        /// Nulls every reference that only some layouts create, so Odswiez's null checks reflect
        /// the current layout.
        /// </summary>
        void Wyczysc()
        {
            for (int i = 0; i < kafle.Length; i++)
            {
                kafle[i] = null;
            }
            for (int d = 0; d < 7; d++)
            {
                slupki[d] = null;
                slupkiImg[d] = null;
            }
            rowerPodpis = null;
            podpowiedz = tydzienNaglowek = czasT = dystansT = energiaT = wersjaT = trasaT = rowerT = null;
            pasekRower = pasekTrasa = null;
            trasaMini = null;
            przelot = null;
            przewijanie = null;
            tresc = null;
            ustPion = ustJeden = ustTylkoBieg = false;
        }

        /// <summary>Układ szeroki (komputer i tablet) na projekcie 1920×1080; nadmiar szerokości rozkłada się między kolumny.</summary>
        void BudujSzeroki(RectTransform R, float W, bool komputer)
        {
            float dx = W - 1920f; // nadmiar szerokości ponad projekt
            MenuNowe.Logo(R, 64, 46, 300, 62);
            // Right-aligned header items move right with the extra width so they keep their
            // distance from the right edge.
            float pr = 1056 + dx;
            tloPl = Flaga(R, pr - 324, 46, 48, "POLSKI", false, out ramkaPl);
            tloEn = Flaga(R, pr - 171, 46, 48, "ENGLISH", true, out ramkaEn);
            Image konto = MenuNowe.Prost(R, "Konto", pr, 34, 520, 84, MenuNowe.Panel, true);
            MenuNowe.Prost(konto.transform, "Lewa", 0, 0, 4, 84, MenuNowe.Lim);
            UiKropka aw = MenuNowe.Pusty(konto.transform, "Awatar", 20, 16, 52, 52).gameObject.AddComponent<UiKropka>();
            aw.color = MenuNowe.Oliwka;
            aw.raycastTarget = false;
            inicjaly = MenuNowe.Napis(aw.transform, "Inicjaly", "", 0, 0, 52, 52, 17, Color.white, MenuNowe.Tytul, TextAlignmentOptions.Center);
            nazwa = MenuNowe.Napis(konto.transform, "Nazwa", "", 86, 8, 418, 24, 16, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft);
            nazwa.gameObject.AddComponent<JezykBez>();
            staty = MenuNowe.Napis(konto.transform, "Staty", "", 86, 32, 418, 22, 15, MenuNowe.Lim, MenuNowe.Gruby, TextAlignmentOptions.MidlineLeft);
            // The level label reuses SlupekMax (96) as its width.
            poziom = MenuNowe.Napis(konto.transform, "Poziom", "", 86, 56, SlupekMax, 20, 12, MenuNowe.Jasny, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft);
            MenuNowe.Prost(konto.transform, "XpTor", 186, 63, 180, 6, new Color(0.93f, 0.95f, 1f, 0.16f));
            // Starts at zero width; Odswiez sets the width from the XP progress.
            xpPasek = MenuNowe.Prost(konto.transform, "XpPasek", 186, 63, 0, 6, MenuNowe.Lim).rectTransform;
            xpSzer = 180;
            xp = MenuNowe.Napis(konto.transform, "Xp", "", 374, 56, 130, 20, 12, MenuNowe.Jasny, MenuNowe.Tytul, TextAlignmentOptions.MidlineRight);
            MenuNowe.Klik(konto, menu.UiToggleProfile);

            dysc = MenuNowe.Guzik(R, "Dyscyplina", "DYSCYPLINA: ROWER", 1596 + dx, 48, 260, 44, MenuNowe.Niebieski, Color.white, 13, menu.UiDyscyplina, 12);
            dyscT = dysc.GetComponentInChildren<TMP_Text>();

            podpowiedz = MenuNowe.Napis(R, "Podpowiedz", "Kliknij <b><color=#EEF2FF>JEDŹ</color></b>, żeby wybrać trasę i ustawić rower.", 64, 124, 900, 24, 15, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.MidlineLeft);

            float jedzX = 64;
            float pw = 748 + dx * 0.4167f; // szerokość lewej kolumny
            // Child count before the JEDŹ block, so Blok can group exactly the children added from
            // here on.
            int jed = R.childCount;
            BudujJedz(R, jedzX, 164, pw, 292, 116, 64, 26, MenuNowe.Lim);
            float pasY = 572;
            ustPol = ustCala = pw;
            ustH = 70;
            ustJeden = true;
            // Route and bike bars share one rectangle; with ustJeden set, Odswiez shows only one
            // of them, the route bar on run and the bike bar on bike.
            BudujUstawione(R, jedzX, pasY, pw, 70, jedzX, pasY, pw, 11.5f, 16.5f,
                new Wiersze { ty0 = 13, lh = 18, vh = 26 });
            // Hidden at first; Odswiez shows it once the discipline is known.
            pasekTrasa.gameObject.SetActive(false);

            // Week panel starts 18 below the 70-tall bars: 572 + 70 + 18 = 660.
            float ostY = pasY + 70 + 18;
            var tyd = MenuNowe.Prost(R, "Tydzien", jedzX, ostY, pw, 190, MenuNowe.Panel, true);
            MenuNowe.Skos(tyd.transform, "Znaczek", 26, 26, 18, 6, MenuNowe.Lim, 2, false, true, true);
            tydzienNaglowek = MenuNowe.Napis(tyd.transform, "Naglowek", "TEN TYDZIEŃ", 52, 18, 320, 22, 13.5f, MenuNowe.Jasny, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft);
            tydzienNaglowek.characterSpacing = 4f;
            string[] dni = { "PN", "WT", "ŚR", "CZ", "PT", "SO", "ND" };
            for (int d = 0; d < 7; d++)
            {
                // Bars are 43 wide on a 53 step with a bottom-left pivot at y -150, so they grow
                // upward from a shared baseline; day 6 sits at x 344.
                var sl = MenuNowe.Prost(tyd.transform, "Slupek" + d, 26 + d * 53, 146, 43, 4, MenuNowe.Lim);
                sl.rectTransform.pivot = new Vector2(0, 0);
                sl.rectTransform.anchoredPosition = new Vector2(26 + d * 53, -150);
                slupki[d] = sl.rectTransform;
                slupkiImg[d] = sl;
                MenuNowe.Napis(tyd.transform, "Dzien" + d, dni[d], 26 + d * 53, 156, 43, 18, 13, MenuNowe.Podpis, MenuNowe.Gruby, TextAlignmentOptions.Center);
            }
            // Keeps the numbers pinned to the right edge as the column widens; at 1920 wide the
            // shift is 0.
            float dt = pw - 748; // liczby z prawej przysuwane do końca kolumny
            czasT = Liczba(tyd.transform, "CZAS", 44, dt);
            dystansT = Liczba(tyd.transform, "DYSTANS", 82, dt);
            energiaT = Liczba(tyd.transform, "ENERGIA", 120, dt);
            var tklik = MenuNowe.Klik(tyd, menu.UiToggleProfile);
            tklik.jasnosc = 1.15f;

            // Block height spans from the top of JEDŹ to the bottom of the week panel: 660 + 190 −
            // 164 = 686.
            MenuNowePochyl.Blok(R, "BlokLewy", jedzX, 164, pw, ostY + 190 - 164, jed, R.childCount, MenuNowePochyl.Rola.L2);

            float przX = 836 + dx * 0.4167f;
            float w2 = 1020 + dx * 0.5833f;
            int kaf = R.childCount;
            // Three columns with two 18-unit gaps; at 1920 wide each tile is (1020 − 36) / 3 =
            // 328.
            float kaw = (w2 - 36) / 3;
            string[] zap = { "CardCzujniki", "CardProfil", "CardWydarzenia", "CardTreningi", "CardUstawienia", "CardRace" };
            string[] tyt = { "CZUJNIKI", "PROFIL", "WYDARZENIA", "TRENINGI", "USTAWIENIA", "TEAMY" };
            Transform kor = menu.menuRoot.transform;
            for (int i = 0; i < 6; i++)
            {
                // i % 3 gives the column and i / 3 the row, with rows 248 apart; only index 5 is
                // built as an announcement tile.
                kafle[i] = NowyKafel(R, kor, zap[i], tyt[i], przX + (i % 3) * (kaw + 18), 164 + (i / 3) * 248, kaw, 230, i == 5);
            }
            // Garage tile takes the full width of the tile area below both rows.
            kafle[6] = NowyKafel(R, kor, "CardGaraz", "GARAŻ", przX, 660, w2, 190, false);
            // Shifts the photo's vertical focus for the wider, shorter garage tile.
            kafle[6].srodekY = 0.58f;
            kafle[2].foto.color = new Color(1, 1, 1, 0.8f);
            MenuNowePochyl.Blok(R, "BlokPrawy", przX, 164, w2, 686, kaf, R.childCount, MenuNowePochyl.Rola.P2);

            float ruTx = 1183 + dx * 0.6667f;
            int dolK = R.childCount;
            // Bottom rows: the first runs from x 64 for 1183 units, the second starts 18 later and
            // is 591 wide, so at 1920 it ends at 1856 = 1920 − 64.
            BudujDol(R, 64, 876, ruTx, 1265 + dx * 0.6667f, 876, 591 + dx * 0.3333f, 70, 12.5f, 18,
                new Wiersze { ty0 = 13, lh = 18, vh = 28 });
            MenuNowePochyl.Blok(R, "BlokDol", 64, 876, W - 128, 70, dolK, R.childCount, MenuNowePochyl.Rola.Srodek);

            wersjaT = MenuNowe.Napis(R, "Wersja", "", 64, 1016, 900, 20, 12, new Color(0.435f, 0.51f, 0.72f, 1), MenuNowe.Tekstowy, TextAlignmentOptions.MidlineLeft);
            if (komputer)
            {
                // Quit button exists only on desktop, not on tablet.
                MenuNowe.Guzik(R, "Wyjdz", "WYJDŹ Z GRY", 1696, 1008, 160, 34, new Color(0.36f, 0.48f, 0.07f, 0.55f), MenuNowe.Jasny, 10.5f, menu.UiQuit, 8);
            }
        }

        /// <summary>Telefon pionowo: przewijana kolumna z kontem, JEDŹ, kaflami i dolnymi wierszami.</summary>
        void BudujTelPion(RectTransform R, float W, float H)
        {
            // Usable width after 24-unit margins on both sides.
            float zasob = W - 48;
            tresc = MenuNowe.Przewijana(R, "Kolumna", 0, H, out przewijanie);
            RectTransform T = tresc;
            float gora = 18, flagaEn = 155, flagaPl = 141;
            // Logo width is at most 228, or whatever is left after both flags and gaps; for W =
            // 600, 552 − 155 − 141 − 23 = 233, so it is 228.
            float logoFor = Mathf.Min(228, zasob - flagaEn - flagaPl - 11 - 12);
            // Logo height is 0.207 of its width, centred in a 54-tall header row.
            MenuNowe.Logo(T, 24, gora + (54 - logoFor * 0.207f) * 0.5f, logoFor, logoFor * 0.207f);
            tloEn = Flaga(T, 24 + zasob - flagaEn, gora + 2, 50, "ENGLISH", true, out ramkaEn, flagaEn, 13.5f);
            tloPl = Flaga(T, 24 + zasob - flagaEn - 11 - flagaPl, gora + 2, 50, "POLSKI", false, out ramkaPl, flagaPl, 13.5f);
            gora += 64;
            BudujKonto(T, 24, gora, zasob, 88, pion: true);
            float dyscW = 196;
            // Sits inside the account tile's right end; BudujKonto in portrait mode leaves 196 +
            // 10 free there.
            dysc = MenuNowe.Guzik(T, "Dyscyplina", "DYSCYPLINA: ROWER", 24 + zasob - 12 - dyscW, gora + 14, dyscW, 40, MenuNowe.Niebieski, Color.white, 12.5f, menu.UiDyscyplina, 11);
            dyscT = dysc.GetComponentInChildren<TMP_Text>();
            gora += 88 + 10;
            int jedK = T.childCount;
            // Flyover image 204 tall plus a 94-tall band gives the 298 used for the block and the
            // next offset.
            BudujJedz(T, 24, gora, zasob, 204, 94, 50, 22, MenuNowe.LimJedz);
            MenuNowePochyl.Blok(T, "BlokJedz", 24, gora, zasob, 298, jedK, T.childCount, MenuNowePochyl.Rola.L2);
            gora += 298;
            ustTylkoBieg = true; // pasek trasy pokazuje się tylko przy biegu
            ustH = 58;
            ustPol = ustCala = zasob;
            // Width 0 for the second bar means no bike bar is built in this layout.
            BudujUstawione(T, 24, gora + 10, zasob, 58, 0, 0, 0, 13, 16, NaSrodku(58, 13, 16));
            pasekTrasa.gameObject.SetActive(false);
            // blok dolny schodzi pod pasek trasy, gdy ten jest widoczny
            float dolBieg = gora + 10 + 58 + 10;
            float dolRower = gora + 10;
            // Two columns with a 10-unit gap, floored to whole units.
            float kaw = Mathf.Floor((zasob - 10) * 0.5f);
            string[] zap = { "CardCzujniki", "CardProfil", "CardWydarzenia", "CardTreningi", "CardUstawienia", "CardGaraz" };
            string[] tyt = { "CZUJNIKI", "PROFIL", "WYDARZENIA", "TRENINGI", "USTAWIENIA", "GARAŻ" };
            Transform kor = menu.menuRoot.transform;
            RectTransform dol = MenuNowe.Pusty(T, "Dol", 0, dolRower, W, 684);
            for (int K = 0; K < 6; K++)
            {
                // Phone layouts have no announcement tile, so the sixth tile, the garage, goes to
                // slot 6 and slot 5 stays null.
                int lik = K == 5 ? 6 : K; // Garaż zajmuje ostatnie miejsce tablicy kafli
                // Rows are 172 apart and 162 tall; K % 2 is the column and K / 2 the row.
                kafle[lik] = NowyKafel(dol, kor, zap[K], tyt[K], 24 + (K % 2) * (kaw + 10), K / 2 * 172, kaw, 162, false, 19, 15, 20, 22, 14);
            }
            kafle[2].foto.color = new Color(1, 1, 1, 0.8f);
            // Three rows: 2 × 172 + 162 = 506.
            MenuNowePochyl.Blok(dol, "BlokKafle", 24, 0, zasob, 506, 0, dol.childCount, MenuNowePochyl.Rola.Srodek);
            float dolY = 516;
            // The second row sits 56 + 6 below the first.
            BudujDol(dol, 24, dolY, zasob, 24, dolY + 56 + 6, zasob, 56, 13, 16, NaSrodku(56, 13, 16));
            wersjaT = MenuNowe.Napis(dol, "Wersja", "", 24, dolY + 112 + 6 + 12, zasob, 22, 15, new Color(0.435f, 0.51f, 0.72f, 1), MenuNowe.Tekstowy, TextAlignmentOptions.MidlineLeft);
            blokDol = dol;
            blokDolBieg = dolBieg;
            blokDolRower = dolRower;
            // Scroll height is the block's top plus its height plus 16 bottom padding; Odswiez
            // recomputes it when the block moves.
            tresc.sizeDelta = new Vector2(0, dolRower + dol.sizeDelta.y + 16);
        }

        /// <summary>Telefon poziomo: lewa kolumna z JEDŹ i paskami, po prawej kafle.</summary>
        /// <param name="insL">boczny inset ekranu w jednostkach układu</param>
        void BudujTelPoz(RectTransform R, float W, float H, float insL)
        {
            // With no side inset the margin is 40; a 30-unit inset gives max(18, 10) = 18, so the
            // margin never drops below 18.
            float lewy = Mathf.Max(18, 40 - insL); // po stronie wycięcia margines nie wchodzi pod szkło
            float prawyBrzeg = W - lewy;
            // Column is 35.25% of the inner width, clamped to 360–460; for an inner width of 820
            // that gives 289, so it becomes 360.
            float kolumna = Mathf.Round(Mathf.Clamp((prawyBrzeg - lewy) * 0.3525f, 360, 460));
            float prawa = lewy + kolumna + 16;
            float dol = H - 8;
            MenuNowe.Logo(R, lewy, 28.5f, 190, 39);
            float foT = 147f, foL = 131f;
            tloEn = Flaga(R, prawyBrzeg - foT, 23, 50, "ENGLISH", true, out ramkaEn, foT, 13.5f);
            tloPl = Flaga(R, prawyBrzeg - foT - 12 - foL, 23, 50, "POLSKI", false, out ramkaPl, foL, 13.5f);
            // The account tile fills the space between the tile area's left edge and the flags,
            // with a 20-unit gap.
            float kx = prawa, kw = prawyBrzeg - foT - 12 - foL - 20 - prawa;
            BudujKonto(R, kx, 10, kw, 76, pion: false);
            // dyscyplina w luce między logo a kontem
            float dyscW = Mathf.Min(196, kx - (lewy + 204) - 12);
            dysc = MenuNowe.Guzik(R, "Dyscyplina", "DYSCYPLINA: ROWER", lewy + 204, 27, dyscW, 42, MenuNowe.Niebieski, Color.white, 12.5f, menu.UiDyscyplina, 11);
            dyscT = dysc.GetComponentInChildren<TMP_Text>();
            // Content starts 96 from the top, below the header.
            float gora = SlupekMax;
            // Stacked upward from dol = H − 8: a 56-tall bottom row, 4 gap, 56-tall bars, 4 gap,
            // then the 84-tall JEDŹ band above them.
            float dolY = dol - 56;
            float ustY = dolY - 4 - 56;
            float jedzDol = ustY - 4 - 84;
            int jedK = R.childCount;
            // The flyover image takes all height between the top offset and the JEDŹ band.
            BudujJedz(R, lewy, gora, kolumna, jedzDol - gora, 84, 46, 20, MenuNowe.LimJedz);
            ustPion = true;
            ustJeden = true;
            ustH = 56;
            ustPol = ustCala = kolumna;
            BudujUstawione(R, lewy, ustY, kolumna, 56, lewy, ustY, kolumna, 13, 16, NaSrodku(56, 13, 16));
            pasekTrasa.gameObject.SetActive(false);
            int kaflK = R.childCount;
            float w2 = prawyBrzeg - prawa;
            float kaflDol = dol - 56;
            float kaw = Mathf.Floor((w2 - 20) / 3);
            // Two tile rows with 10-unit gaps from the top offset and above the bottom row.
            float kah = Mathf.Floor((kaflDol - 10 - gora - 10) / 2);
            string[] zap = { "CardCzujniki", "CardProfil", "CardWydarzenia", "CardTreningi", "CardUstawienia", "CardGaraz" };
            string[] tyt = { "CZUJNIKI", "PROFIL", "WYDARZENIA", "TRENINGI", "USTAWIENIA", "GARAŻ" };
            Transform kor = menu.menuRoot.transform;
            // The last-ride row spans two thirds of the right side; the version text takes the
            // rest of that line.
            float ostW = Mathf.Floor((w2 - 10) * 2 / 3);
            BudujDol(R, lewy, dolY, kolumna, prawa, kaflDol, ostW, 56, 13, 16, NaSrodku(56, 13, 16));
            MenuNowePochyl.Blok(R, "BlokLewy", lewy, gora, kolumna, dol - gora, jedK, kaflK + 1, MenuNowePochyl.Rola.L2);
            // Reused as the first child index of the tile grid.
            jedK = R.childCount;
            for (int K = 0; K < 6; K++)
            {
                int lik = K == 5 ? 6 : K;
                kafle[lik] = NowyKafel(R, kor, zap[K], tyt[K], prawa + (K % 3) * (kaw + 10), gora + (K / 3) * (kah + 10), kaw, kah, false, 19, 15, 20, 22, 14);
            }
            kafle[2].foto.color = new Color(1, 1, 1, 0.8f);
            MenuNowePochyl.Blok(R, "BlokKafle", prawa, gora, w2, 2 * kah + 10, jedK, R.childCount, MenuNowePochyl.Rola.Srodek);
            wersjaT = MenuNowe.Napis(R, "Wersja", "", prawa + ostW + 10 + 4, kaflDol, w2 - ostW - 10 - 4, 56, 13, new Color(0.435f, 0.51f, 0.72f, 1), MenuNowe.Tekstowy, TextAlignmentOptions.MidlineLeft);
        }

        /// <summary>
        /// Kafel konta na telefonie: płaski awatar z inicjałami, nazwa, statystyki,
        /// poziom i pasek XP; klik otwiera profil.
        /// </summary>
        void BudujKonto(RectTransform R, float x, float y, float w, float h, bool pion)
        {
            var konto = MenuNowe.Prost(R, "Konto", x, y, w, h, MenuNowe.Panel, true);
            MenuNowe.Prost(konto.transform, "Lewa", 0, 0, 4, h, MenuNowe.Lim);
            float aw = pion ? 54 : 50;
            // Portrait places a 54 avatar at a fixed 17 from the top; landscape centres a 50
            // avatar vertically.
            UiKropka awKafel = MenuNowe.Pusty(konto.transform, "Awatar", 16, pion ? 17 : (h - aw) * 0.5f, aw, aw).gameObject.AddComponent<UiKropka>();
            awKafel.color = MenuNowe.Oliwka;
            awKafel.raycastTarget = false;
            inicjaly = MenuNowe.Napis(awKafel.transform, "Inicjaly", "", 0, 0, aw, aw, 17, Color.white, MenuNowe.Tytul, TextAlignmentOptions.Center);

            float awPr = 16 + aw + 14;                         // lewa krawędź tekstu
            // Text width from the text's left edge to 12 units before the right edge, minus the
            // discipline space in portrait.
            float awX = pion ? w - awPr - 12 - 196 - 10 : w - awPr - 12; // w pionie miejsce na dyscyplinę
            nazwa = MenuNowe.Napis(konto.transform, "Nazwa", "", awPr, pion ? 12 : 6, awX, 22, 15, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft);
            nazwa.gameObject.AddComponent<JezykBez>();
            staty = MenuNowe.Napis(konto.transform, "Staty", "", awPr, pion ? 34 : 28, pion ? w - awPr - 12 - 196 - 10 : awX, 22, 15, MenuNowe.Lim, MenuNowe.Gruby, TextAlignmentOptions.MidlineLeft);
            float nad = pion ? 60 : 52;
            poziom = MenuNowe.Napis(konto.transform, "Poziom", "", awPr, nad, 86, 20, 13, MenuNowe.Jasny, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft);
            float xpW = 112;
            // The XP track takes what is left after the label (90) and the 112-wide number, but
            // never less than 60.
            xpSzer = Mathf.Max(60, w - awPr - 90 - xpW - 20);
            MenuNowe.Prost(konto.transform, "XpTor", awPr + 90, nad + 7, xpSzer, 6, new Color(0.93f, 0.95f, 1f, 0.16f));
            xpPasek = MenuNowe.Prost(konto.transform, "XpPasek", awPr + 90, nad + 7, 0, 6, MenuNowe.Lim).rectTransform;
            xp = MenuNowe.Napis(konto.transform, "Xp", "", w - 12 - xpW, nad, xpW, 20, 13, MenuNowe.Jasny, MenuNowe.Tytul, TextAlignmentOptions.MidlineRight);
            MenuNowe.Klik(konto, menu.UiToggleProfile);
        }

        /// <summary>Obraz przelotu trasy u góry i skośny pas JEDŹ pod nim; oba startują jazdę.</summary>
        void BudujJedz(RectTransform R, float LX, float GY, float LW, float hObraz, float hJedz, float kroj, float skosJedz, Color kolorJedz)
        {
            var obraz = MenuNowe.Prost(R, "JedzObraz", LX, GY, LW, hObraz, PrzelotTlo, true);
            MenuNowe.Prost(obraz.transform, "Gora", 0, 0, LW, 3f, MenuNowe.Lim); // jasny pasek na szczycie
            var maska = MenuNowe.Prost(obraz.transform, "Przelot", 0, 3, LW, hObraz - 3, PrzelotTlo);
            // The mask clips the flyover to the area under the 3-unit top strip while still
            // drawing its own background.
            maska.gameObject.AddComponent<Mask>().showMaskGraphic = true;
            // Wider frames get a 1.2 factor, applied above 640 units.
            przelot = MenuNowePrzelot.Zaloz(maska.rectTransform, LW, hObraz - 3, LW > 640 ? 1.2f : 1);

            var jedz = MenuNowe.Skos(R, "Jedz", LX, GY + hObraz, LW, hJedz, kolorJedz, skosJedz, true, true, true);
            // Icon and label group scales with kroj: kroj 64 gives a group 300 wide, a 38 icon and
            // text starting at 52.
            float grupa = kroj * 4.6875f;
            var centrum = MenuNowe.Pusty(jedz.transform, "Srodek", LW * 0.5f - grupa * 0.5f, 0, grupa, hJedz);
            float kolo = kroj * 0.59375f;
            MenuNowe.Znak(centrum, "graj", 0, (hJedz - kolo) * 0.5f, kolo, MenuNowe.Granat, 2.4f);
            jedzT = MenuNowe.Napis(centrum, "Napis", "JEDŹ", kroj * 0.8125f, 0, grupa - kroj * 0.8125f, hJedz, kroj, MenuNowe.Granat, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft);

            var kl = MenuNowe.Klik(jedz, menu.UiFreeRide);
            kl.jasnosc = 1.08f;
            var klObraz = MenuNowe.Klik(obraz, menu.UiFreeRide);
            klObraz.jasnosc = 1.15f;
            // Hovering the image brightens the masked flyover area rather than the outer frame.
            klObraz.jasny = maska;
        }

        /// <summary>Podpis i wartość wyśrodkowane w pionie w wierszu wysokości h.</summary>
        static Wiersze NaSrodku(float h, float krojP, float krojT)
        {
            float lh = Mathf.Round(krojP * 1.5f);
            float vh = Mathf.Round(krojT * 1.55f);
            return new Wiersze { ty0 = Mathf.Floor((h - lh - vh) * 0.5f), lh = lh, vh = vh };
        }

        /// <summary>Paski ustawionej trasy (z miniaturą mapy) i ustawionego roweru; rower pomijany przy w2 &lt;= 0.</summary>
        void BudujUstawione(RectTransform R, float x, float y, float w, float h, float x2, float y2, float w2, float krojP, float krojT, Wiersze wr)
        {
            // The map thumbnail is a square 24 smaller than the bar, with 12 above and below.
            float mini = h - 24;
            pasekTrasa = MenuNowe.Prost(R, "UstTrasa", x, y, w, h, new Color(0.055f, 0.106f, 0.271f, 0.96f), true).rectTransform;
            trasaMini = MenuNowe.Foto(pasekTrasa, "Mini", 18, 12, mini, mini);
            MenuNowe.Obwodka(trasaMini.transform, new Color(0.77f, 0.83f, 1f, 0.5f), 1.5f);
            float tx = 18 + mini + 14;
            MenuNowe.Napis(pasekTrasa, "Podpis", "USTAWIONA TRASA", tx, wr.ty0, w - tx - 15, wr.lh, krojP, MenuNowe.Podpis, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft).characterSpacing = 3;
            trasaT = MenuNowe.Napis(pasekTrasa, "T", "", tx, wr.ty0 + wr.lh, w - tx - 11, wr.vh, krojT, MenuNowe.Tekst, MenuNowe.Gruby, TextAlignmentOptions.MidlineLeft);
            trasaT.gameObject.AddComponent<JezykBez>();
            // The route bar uses KlikTrasy, while the bike bar goes straight to UiFreeRide.
            MenuNowe.Klik(pasekTrasa.GetComponent<Image>(), KlikTrasy);
            // Layouts that pass zero width skip the bike bar, so pasekRower, rowerPodpis and
            // rowerT stay null there.
            if (w2 <= 0)
            {
                return;
            }
            pasekRower = MenuNowe.Prost(R, "UstRower", x2, y2, w2, h, new Color(0.055f, 0.106f, 0.271f, 0.96f), true).rectTransform;
            MenuNowe.Znak(pasekRower, "rower", 18, (h - 28) * 0.5f, 30, MenuNowe.Lim, 2.2f);
            rowerPodpis = MenuNowe.Napis(pasekRower, "Podpis", "USTAWIONY ROWER", 62, wr.ty0, w2 - 77, wr.lh, krojP, MenuNowe.Podpis, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft);
            rowerPodpis.characterSpacing = 3;
            rowerT = MenuNowe.Napis(pasekRower, "T", "", 62, wr.ty0 + wr.lh, w2 - 73, wr.vh, krojT, MenuNowe.Tekst, MenuNowe.Gruby, TextAlignmentOptions.MidlineLeft);
            MenuNowe.Klik(pasekRower.GetComponent<Image>(), menu.UiFreeRide);
        }

        /// <summary>Klik w pasek trasy: przy biegu bez trybu jazdy otwiera wybór trasy, poza tym start jazdy.</summary>
        void KlikTrasy()
        {
            if (!DyscyplinaGry.Bieganie || MenuJazdy.BiegWlaczony)
            {
                menu.UiFreeRide();
                return;
            }
            // The button is looked up on each click, so nothing breaks if it appears later; if it
            // is not found the click does nothing.
            Transform bt = menu.menuRoot != null ? EventUi.FindDeep(menu.menuRoot.transform, "BtnWybierzTrase") : null;
            Button b = bt != null ? bt.GetComponent<Button>() : null;
            if (b != null)
            {
                b.onClick.Invoke();
            }
        }

        /// <summary>Wiersze na dole: ostatnia jazda i liczba osób na trasach.</summary>
        void BudujDol(RectTransform R, float x1, float y1, float w1, float x2, float y2, float w2, float h, float krojP, float krojT, Wiersze wr)
        {
            var ostatnia = MenuNowe.Prost(R, "Ostatnia", x1, y1, w1, h, MenuNowe.Wiersz);
            MenuNowe.Znak(ostatnia.transform, "zegar", 22, (h - 28) * 0.5f, 28, MenuNowe.Lim, 2.4f);
            ostatniaP = MenuNowe.Napis(ostatnia.transform, "Podpis", "OSTATNIA JAZDA", 66, wr.ty0, Mathf.Min(600, w1 - 80), wr.lh, krojP, MenuNowe.Podpis, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft);
            ostatniaP.characterSpacing = 3;
            ostatniaT = MenuNowe.Napis(ostatnia.transform, "T", "", 66, wr.ty0 + wr.lh, w1 - 93, wr.vh, krojT, MenuNowe.Tekst, MenuNowe.Gruby, TextAlignmentOptions.MidlineLeft);
            // Minimum font size for auto-sizing is 80% of the value size, for long last-ride
            // texts.
            ostatniaT.fontSizeMin = krojT * 0.8f;
            var teraz = MenuNowe.Prost(R, "Teraz", x2, y2, w2, h, MenuNowe.Wiersz);
            MenuNowe.Znak(teraz.transform, "ludzie", 22, (h - 28) * 0.5f, 28, MenuNowe.Lim, 2.4f);
            MenuNowe.Napis(teraz.transform, "Podpis", "NA TRASACH TERAZ", 66, wr.ty0, Mathf.Min(500, w2 - 80), wr.lh, krojP, MenuNowe.Podpis, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft).characterSpacing = 3;
            terazT = MenuNowe.Napis(teraz.transform, "T", "", 66, wr.ty0 + wr.lh, Mathf.Min(500, w2 - 80), wr.vh, krojT, MenuNowe.Tekst, MenuNowe.Gruby, TextAlignmentOptions.MidlineLeft);
        }

        /// <summary>
        /// Flag button: width defaults to 154 for English and 141 for Polish when not given; the
        /// border images are returned so Odswiez can mark the active language.
        /// </summary>
        Image Flaga(RectTransform R, float x, float y, float h, string napis, bool en, out Image[] ramka, float w = 0, float kroj = 13)
        {
            if (w <= 0) w = en ? 154 : 141;
            var flaga = MenuNowe.Prost(R, en ? "FlagaEN" : "FlagaPL", x, y, w, h, MenuNowe.Pole, true);
            ramka = MenuNowe.Obwodka(flaga.transform, MenuNowe.Ramka, 2);
            Image fl = MenuNowe.Pusty(flaga.transform, "Obraz", 14, (h - 24) * 0.5f, 38, 24).gameObject.AddComponent<Image>();
            fl.sprite = en ? JezykFlagi.ObrazAngielski : JezykFlagi.ObrazPolski;
            fl.raycastTarget = false;
            TMP_Text t = MenuNowe.Napis(flaga.transform, "T", napis, 62, 0, w - 72, h, kroj, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft);
            t.gameObject.AddComponent<JezykBez>();
            // Switching language also refreshes all flag images and zeroes nastepny so texts
            // update on the next frame.
            MenuNowe.Klik(flaga, delegate { Jezyk.Ustaw(en); JezykFlagi.OdswiezWszystkie(); nastepny = 0; });
            return flaga;
        }

        /// <summary>
        /// Liczba tygodnia z podpisem po lewej (CZAS / DYSTANS / ENERGIA).
        /// </summary>
        /// <param name="y">góra wiersza</param>
        /// <param name="dx">przesunięcie przy stałym prawym marginie</param>
        TMP_Text Liczba(Transform tydz, string podpis, float y, float dx)
        {
            MenuNowe.Napis(tydz, "P" + podpis, podpis, 430 + dx, y, 130, 30, 12.5f, MenuNowe.Podpis, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft).characterSpacing = 3;
            return MenuNowe.Napis(tydz, "V" + podpis, "", 548 + dx, y, 174, 30, 25, MenuNowe.Tekst, MenuNowe.Gruby, TextAlignmentOptions.MidlineRight);
        }

        /// <summary>
        /// Creates a slanted tile with a masked photo, a bottom gradient, a hover bar, title,
        /// status, dot and arrow. zrodlo is the old menu's card of the same name and may still be
        /// null here; it is resolved again on click and refresh.
        /// </summary>
        Kafel NowyKafel(RectTransform R, Transform korzen, string zapieczony, string tytul, float x, float y, float w, float h, bool wkrotce,
            float krojT = 26, float krojS = 17, float strz = 24, float pad = 32, float skos = 18)
        {
            // Right reserve for the arrow: with the defaults 32 + 24 + 40 = 96, the same as
            // Kafel's default.
            float prawy = pad + strz + 40; // od prawej: wcięcie strzałki i luka między statusem a nią
            var k = new Kafel { zapieczony = zapieczony, wkrotce = wkrotce, pad = pad, prawy = prawy };
            k.zrodlo = EventUi.FindDeep(korzen, zapieczony);
            k.tlo = MenuNowe.Skos(R, "Kafel_" + zapieczony, x, y, w, h, MenuNowe.KafelTlo, skos, true, true, true);
            // The mask clips the photo and gradient to the slanted tile shape.
            k.tlo.gameObject.AddComponent<Mask>().showMaskGraphic = true;
            k.foto = MenuNowe.Foto(k.tlo.transform, "Foto", 0, 0, w, h);
            RawImage grad = MenuNowe.Foto(k.tlo.transform, "Grad", 0, 0, w, h);
            grad.texture = MenuNowe.GradDol;
            grad.color = Color.white;
            var pasek = MenuNowe.Prost(k.tlo.transform, "Pasek", 0, h - 6, w, 6, MenuNowe.Lim);
            pasek.rectTransform.pivot = new Vector2(0, 1);
            // The hover bar starts collapsed to zero width, pivoted at its top-left and placed
            // along the tile's bottom edge.
            pasek.rectTransform.localScale = new Vector3(0, 1, 1);
            float statusY = h - 46, statusH = 24, tytulY = h - 80, tytulH = 32;
            float kropkaBok = 10, kropkaY = h - 39;
            // Non-default sizes derive the metrics: for h 162 with 19/15/22, the status is 21 tall
            // at y 127, the title 24 tall at y 105, and the dot 9 wide at y 133.
            if (krojT != 26 || krojS != 17 || pad != 32)
            {
                statusH = Mathf.Round(krojS * 1.4f);
                statusY = h - 14 - statusH;
                tytulH = Mathf.Round(krojT * 1.25f);
                tytulY = statusY - tytulH + 2;
                kropkaBok = Mathf.Round(krojS * 0.6f);
                kropkaY = statusY + Mathf.Round((statusH - kropkaBok) * 0.5f);
            }
            k.tytul = MenuNowe.Napis(k.tlo.transform, "Tytul", tytul, pad, tytulY, w - prawy, tytulH, krojT,
                wkrotce ? MenuNowe.Tekst2 : MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft);
            k.kropka = MenuNowe.Pusty(k.tlo.transform, "Kropka", pad, kropkaY, kropkaBok, kropkaBok).gameObject.AddComponent<UiKropka>();
            k.kropka.raycastTarget = false;
            // The dot stays hidden until OdswiezKafel decides a tile shows a connection state.
            k.kropka.gameObject.SetActive(false);
            k.stan = MenuNowe.Napis(k.tlo.transform, "Stan", "", pad, statusY, w - prawy, statusH, krojS,
                wkrotce ? MenuNowe.Tekst2 : MenuNowe.Lim, MenuNowe.Gruby, TextAlignmentOptions.MidlineLeft);
            // Announcement tiles get no arrow and are drawn in the dimmer text colour.
            if (!wkrotce)
            {
                k.strzalka = MenuNowe.Znak(k.tlo.transform, "prawo", w - pad - strz - 2, statusY, strz, MenuNowe.Tekst, 2.6f);
            }
            k.hover = MenuNowe.Klik(k.tlo, () => KlikKafla(k));
            k.hover.jasnosc = 1.30f;
            k.hover.pasek = pasek.rectTransform;
            k.hover.unies = k.tlo.rectTransform;
            // Tiles lift 5 units on hover only on non-phone, non-announcement tiles.
            k.hover.oIle = wkrotce || MenuNowe.Telefon ? 0 : 5; // na telefonie i w zapowiedzi bez uniesienia
            k.hover.wylaczony = wkrotce;
            return k;
        }

        /// <summary>
        /// Zapowiedź tylko podpowiada; reszta woła przycisk kafla źródłowego,
        /// o ile jest aktywny.
        /// </summary>
        void KlikKafla(Kafel k)
        {
            if (k.wkrotce)
            {
                if (podpowiedz != null)
                {
                    podpowiedz.text = "TEAMY ruszą w sezonie 2026/27.";
                }
                return;
            }
            if (k.zrodlo == null && menu != null && menu.menuRoot != null)
            {
                k.zrodlo = EventUi.FindDeep(menu.menuRoot.transform, k.zapieczony); // źródło mogło jeszcze nie istnieć
            }
            Button b = k.zrodlo != null ? k.zrodlo.GetComponentInChildren<Button>(true) : null;
            if (b != null && b.interactable)
            {
                b.onClick.Invoke();
            }
            else
            {
                Debug.Log("[menu2] kafel " + k.zapieczony + ": zapieczony kafel bez przycisku (zapowiedź), klik bez skutku");
            }
        }

        /// <summary>
        /// Returns null if the transform, the named direct child or its TMP_Text is missing, so
        /// callers can fall back.
        /// </summary>
        static string Tekst(Transform t, string dziecko)
        {
            Transform d = t != null ? t.Find(dziecko) : null;
            TMP_Text x = d != null ? d.GetComponent<TMP_Text>() : null;
            return x != null ? x.text : null;
        }

        /// <summary>
        /// Copies account, XP, discipline, route, bike, week, tile and bottom-row data into the
        /// built fields; only runs when a layout exists.
        /// </summary>
        void Odswiez()
        {
            if (rama == null || menu == null)
            {
                return;
            }
            bool bieg = DyscyplinaGry.Bieganie;
            // kafel konta kopiuje teksty starego menu
            if (menu.playerNameText != null)
            {
                nazwa.text = menu.playerNameText.text;
            }
            if (menu.playerInitialsText != null)
            {
                inicjaly.text = menu.playerInitialsText.text;
            }
            if (menu.statsText != null)
            {
                // Collapses the old menu's double-spaced separators into single spaces.
                staty.text = menu.statsText.text.Replace("  ·  ", " · ");
            }
            // Level and XP come from the run or bike progress, depending on the current
            // discipline.
            int lvl = bieg ? RideLog.RunLevel : RideLog.Level;
            float intoLv = bieg ? RideLog.RunLevelXpInto : RideLog.LevelXpInto;
            poziom.text = "POZIOM " + lvl;
            xp.text = Mathf.RoundToInt(intoLv) + " / " + Mathf.RoundToInt(XpPoziomu) + " XP";
            // For example, 400 XP on a 180-wide track gives a 72-wide bar; the fraction is clamped
            // to 0..1.
            xpPasek.sizeDelta = new Vector2(xpSzer * Mathf.Clamp01(intoLv / XpPoziomu), 6);

            // przycisk dyscypliny widać tak jak jego odpowiednik w starym menu
            bool dyscBoczny = btnDyscBazy != null ? btnDyscBazy.gameObject.activeSelf : (RideConfig.BieganieForMe || bieg);
            if (dysc.gameObject.activeSelf != dyscBoczny)
            {
                dysc.gameObject.SetActive(dyscBoczny);
            }
            if (dyscT != null)
            {
                dyscT.text = bieg ? "DYSCYPLINA: BIEG" : "DYSCYPLINA: ROWER";
            }
            jedzT.text = bieg ? "BIEGNIJ" : "JEDŹ";

            // The hint is rewritten only when the discipline changes, so a tile's announcement
            // message stays until then.
            if (biegPokazany != (bieg ? 1 : 0))
            {
                biegPokazany = bieg ? 1 : 0;
                bool wmPas = bieg && MenuJazdy.BiegWlaczony;
                if (podpowiedz != null)
                {
                    podpowiedz.text = wmPas
                        ? "Kliknij <b><color=#EEF2FF>BIEGNIJ</color></b>, żeby wybrać trasę."
                        : bieg
                            ? "Kliknij <b><color=#EEF2FF>BIEGNIJ</color></b>, żeby ruszyć. Trasę zmienisz paskiem USTAWIONA TRASA."
                            : "Kliknij <b><color=#EEF2FF>JEDŹ</color></b>, żeby wybrać trasę i ustawić rower.";
                }
            }

            // The active language's flag gets the lime border; the other gets the plain border.
            MenuNowe.Kolor(ramkaPl, Jezyk.En ? MenuNowe.Ramka : MenuNowe.Lim);
            MenuNowe.Kolor(ramkaEn, Jezyk.En ? MenuNowe.Lim : MenuNowe.Ramka);

            RouteEntry tr = MenuJazdy.TrasaUstawiona(menu);
            string trId = tr != null ? tr.routeId : "";
            // Route bar, thumbnail and flyover are updated only when the route id changes; no
            // route counts as "".
            if (trId != trasaPokazana)
            {
                trasaPokazana = trId;
                if (trasaT != null)
                {
                    trasaT.text = tr != null ? MenuJazdy.TytulTrasy(tr) + " · " + RouteEntry.Km(tr.km) + " km" : "–";
                }
                if (trasaMini != null)
                {
                    // miniatura: wycinek mapy, a bez niego obraz trasy
                    Texture mt;
                    Rect uv;
                    Vector2[] zlacze;
                    // Prefers a map crop for the thumbnail, then the route's POV image, and
                    // otherwise hides the thumbnail with a clear colour.
                    if (tr != null && tr.CropMap(1f, 0.1f, out mt, out uv, out zlacze))
                    {
                        trasaMini.texture = mt;
                        trasaMini.uvRect = uv;
                        trasaMini.color = Color.white;
                    }
                    else if (tr != null && tr.povImage != null)
                    {
                        MenuNowe.UstawFoto(trasaMini, tr.povImage, 0.5f, 1f);
                    }
                    else
                    {
                        trasaMini.color = Color.clear;
                    }
                }
                if (przelot != null)
                {
                    przelot.Ustaw(tr);
                }
            }
            // ustJeden swaps the bars in place; ustTylkoBieg shows the route bar only on run
            // without run mode and moves the bottom block under it; the last branch hides the bike
            // bar on run and widens the route bar unless ustPion is set.
            if (ustJeden)
            {
                if (pasekRower != null && pasekRower.gameObject.activeSelf == bieg)
                {
                    pasekRower.gameObject.SetActive(!bieg);
                }
                if (pasekTrasa != null && pasekTrasa.gameObject.activeSelf != bieg)
                {
                    pasekTrasa.gameObject.SetActive(bieg);
                }
            }
            else if (ustTylkoBieg)
            {
                bool brutto = bieg && !MenuJazdy.BiegWlaczony;
                if (pasekTrasa != null && pasekTrasa.gameObject.activeSelf != brutto)
                {
                    pasekTrasa.gameObject.SetActive(brutto);
                    if (blokDol != null)
                    {
                        // Moves the block down to leave room for the route bar and resizes the
                        // scroll content to match.
                        float dol = brutto ? blokDolBieg : blokDolRower; // blok dolny pod widocznym paskiem trasy
                        blokDol.anchoredPosition = new Vector2(0, -dol);
                        if (tresc != null)
                        {
                            tresc.sizeDelta = new Vector2(0, dol + blokDol.sizeDelta.y + 16);
                        }
                    }
                }
            }
            else if (pasekRower != null && pasekRower.gameObject.activeSelf == bieg)
            {
                pasekRower.gameObject.SetActive(!bieg);
                if (!ustPion)
                {
                    pasekTrasa.sizeDelta = new Vector2(bieg ? ustCala : ustPol, ustH);
                }
            }
            // Bike text comes from the options remembered for the current route id, including ""
            // when no route is set.
            if (!bieg && rowerT != null)
            {
                GarvoRia.Core.RideOptsState op = RideOptions.LoadRemembered(trId);
                rowerT.text = MenuJazdy.NazwaPrzelozen(op.GearStep)
                    + " · manetki " + MenuJazdy.NazwaManetek(op.GearFast).ToLowerInvariant();
            }

            // Słupki od poniedziałku bieżącego tygodnia, lewo→prawo.
            if (tydzienNaglowek != null)
            {
                tydzienNaglowek.text = bieg ? "TEN TYDZIEŃ · BIEG" : "TEN TYDZIEŃ";
                float max = 0;
                float[] wd = new float[7];
                for (int k = 0; k < 7; k++)
                {
                    // Index 0 is Monday of the current week, as the day labels expect.
                    wd[k] = bieg ? RideLog.RunWeekMinutes(k) : RideLog.WeekMinutes(k);
                    max = Mathf.Max(max, wd[k]);
                }
                for (int k = 0; k < 7; k++)
                {
                    // Heights are relative to the busiest day: 30 and 60 minutes give 48 and 96;
                    // any positive day gets at least 6 and an empty day gets 4.
                    slupki[k].sizeDelta = new Vector2(43, wd[k] > 0 && max > 0 ? Mathf.Max(6, SlupekMax * wd[k] / max) : 4);
                    slupkiImg[k].color = wd[k] > 0 ? MenuNowe.Lim : new Color(0.231f, 0.306f, 0.525f, 1);
                }
                float czas = bieg ? RideLog.RunWeekTimeSec : RideLog.WeekTimeSec;
                float dyst = bieg ? RideLog.RunWeekDistM : RideLog.WeekDistM;
                float kcal = bieg ? RideLog.RunWeekKcal : RideLog.WeekKcal;
                // Seconds split into whole hours and minutes: 5000 s gives "1 h 23 min".
                czasT.text = Mathf.FloorToInt(czas / 3600) + " h " + Mathf.FloorToInt((czas % 3600) / 60) + " min";
                dystansT.text = MenuNowe.L1(dyst / 1000f) + " km";
                energiaT.text = Mathf.RoundToInt(kcal) + " kcal";
            }

            // Null slots are passed too; OdswiezKafel returns early for them.
            foreach (Kafel k in kafle)
            {
                OdswiezKafel(k);
            }

            if (pasekBazy != null)
            {
                if (pasekBazy.eventLabel != null) ostatniaP.text = pasekBazy.eventLabel.text;
                if (pasekBazy.eventText != null) ostatniaT.text = pasekBazy.eventText.text;
                if (pasekBazy.onlineText != null) terazT.text = pasekBazy.onlineText.text;
            }
            if (wersjaT != null)
            {
                string ver = pasekBazy != null ? Tekst(pasekBazy.transform, "Ver") : null;
                // Uses the old bar's "Ver" text without a leading "v", falling back to
                // Application.version when that is missing or empty.
                wersjaT.text = "GarvoRia " + (string.IsNullOrEmpty(ver) ? Application.version : ver.TrimStart('v'));
            }
        }

        /// <summary>
        /// Przepisuje tytuł, zdjęcie i stan z kafla źródłowego starego menu;
        /// czujniki, ustawienia i garaż dostają własny opis stanu.
        /// </summary>
        void OdswiezKafel(Kafel k)
        {
            if (k == null)
            {
                return;
            }
            if (k.zrodlo == null && menu != null && menu.menuRoot != null)
            {
                k.zrodlo = EventUi.FindDeep(menu.menuRoot.transform, k.zapieczony);
            }
            if (k.zrodlo == null)
            {
                return;
            }
            string t = Tekst(k.zrodlo, "Title");
            if (!string.IsNullOrEmpty(t))
            {
                k.tytul.text = t;
            }
            Transform fo = k.zrodlo.Find("Bg/Photo");
            Image fi = fo != null ? fo.GetComponent<Image>() : null;
            Sprite sp = fi != null ? fi.sprite : null;
            // The photo is reapplied only when the source sprite changes, or when a sprite exists
            // but the tile has no texture yet.
            if (sp != k.sprite || (sp != null && k.foto.texture == null)) // raz na sprite, nie co 0,5 s
            {
                k.sprite = sp;
                // Photo strength: 0.4 on the announcement tile, 0.8 on events and 0.95 elsewhere.
                MenuNowe.UstawFoto(k.foto, sp, k.srodekY, k.wkrotce ? 0.4f : k.zapieczony == "CardWydarzenia" ? 0.8f : 0.95f);
            }

            string s;
            bool kropkaWidoczna = false;
            Color kolorStanu = MenuNowe.Lim;
            // Cases are checked in order; a tile matching none, including the garage while
            // running, takes the source card's "Stat" text.
            if (k.wkrotce)
            {
                s = "sezon 2026/27 · wkrótce";
            }
            else if (k.zapieczony == "CardWydarzenia")
            {
                Transform badge = k.zrodlo.Find("Badge");
                TMP_Text bt = badge != null ? badge.GetComponentInChildren<TMP_Text>(true) : null;
                s = bt != null ? bt.text : "";
            }
            else if (k.zapieczony == "CardCzujniki")
            {
                // The sensor shown depends on the discipline: the treadmill connection when
                // running, the trainer connection or simulator otherwise.
                bool ub = DyscyplinaGry.Bieganie; // na biegu sensorem jest bieżnia, nie trenażer
                bool con = ub ? menu.RunConnected : menu.TrainerConnected;
                s = ub
                    ? (con ? "bieżnia połączona" : "brak bieżni")
                    : (con ? (menu.SimOn ? "symulator włączony" : "trenażer połączony") : "brak połączenia");
                kropkaWidoczna = true;
                kolorStanu = con ? new Color(0.235f, 0.769f, 0.42f, 1f) : new Color(0.486f, 0.541f, 0.647f, 1f);
                k.stan.color = con ? MenuNowe.Lim : MenuNowe.Tekst2;
            }
            else if (k.zapieczony == "CardUstawienia")
            {
                s = "obraz i dźwięk";
            }
            else if (k.zapieczony == "CardGaraz" && !DyscyplinaGry.Bieganie)
            {
                s = "strój, kask, rower, koła";
            }
            else
            {
                s = Tekst(k.zrodlo, "Stat") ?? "";
                // A profile prompt starting with "UZUPEŁNIJ" is lowercased to match the other
                // status lines.
                if (k.zapieczony == "CardProfil" && s.StartsWith("UZUPEŁNIJ"))
                {
                    s = s.ToLowerInvariant();
                }
            }
            k.stan.text = s;
            if (k.kropka.gameObject.activeSelf != kropkaWidoczna)
            {
                k.kropka.gameObject.SetActive(kropkaWidoczna);
            }
            // With the dot visible, the status text is moved 18 units right and narrowed by 18 to
            // make room for it.
            if (kropkaWidoczna)
            {
                k.kropka.color = kolorStanu;
                RectTransform sr = k.stan.rectTransform;
                sr.anchoredPosition = new Vector2(k.pad + 18, sr.anchoredPosition.y);
                sr.sizeDelta = new Vector2(k.tlo.rectTransform.sizeDelta.x - k.prawy - 18, sr.sizeDelta.y);
            }
        }
        #endregion

        /// <summary>
        /// State for one tile: the source card name and transform, the built graphics and the last
        /// sprite applied.
        /// </summary>
        private class Kafel
        {
            public string zapieczony;
            public Transform zrodlo;
            public RawImage foto;
            public TMP_Text tytul;
            public TMP_Text stan;
            public UiSlantRect tlo;
            public UiZnak strzalka;
            public UiKropka kropka;
            public MenuNoweHover hover;
            public bool wkrotce;
            public Sprite sprite;
            /// <summary>
            /// Vertical focus of the photo crop passed to UstawFoto.
            /// </summary>
            public float srodekY = 0.5f;
            /// <summary>
            /// Defaults match NowyKafel's default padding and arrow reserve.
            /// </summary>
            public float pad = 32f;
            public float prawy = 96f;
        }

        /// <summary>
        /// Row metrics: ty0 is the caption's top, lh the caption height and vh the value height
        /// below it.
        /// </summary>
        private struct Wiersze
        {
            public float ty0;
            public float lh;
            public float vh;
        }
    }
}
