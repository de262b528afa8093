/*
 * Builds and runs the new ride HUD beside the older HUD controller on the same object. Awake
 * records the single instance and reads the command-line flags, and Start builds every section
 * under one stretched root and hides the old left panel by zero scale. Each LateUpdate retries
 * binding the old HUD components every 2 s while any is missing and hashes screen, safe area, size
 * settings and section state. It reruns the whole layout only when that hash changes, then
 * refreshes every section. Layout measures the safe area in units of a 1920×1080 screen and picks
 * format, density row and scale so that three columns fit.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using GarvoRia.Core;

namespace GarvoRia
{
    /// <summary>
    /// Nowy HUD jazdy: stan, cykl życia, układ całości (format, rozmiar, marginesy, wcięcia
    /// SafeArea), pasek wykresu na dole oraz narzędzia budowania elementów.
    /// </summary>
    public partial class HudNowy : MonoBehaviour
    {
        // ---------------------------------------------------------------- stałe
        private const float SK = HudNowySkos.SK;
        /// <summary>Linia bazowa cyfr pod środkiem wiersza, w ułamku kroju.</summary>
        private const float LiniaLicz = 0.3585f;
        private const float OWierszH = 28f;
        private const float OdstepKolumn = 12f;
        /// <summary>Szczelina między polami taśmy stref (6 szczelin = 19,2).</summary>
        private const float OdstepPol = 3.2f;
        private const float CzasKafla = 0.4f;
        private const float CzasTel = 0.45f;
        /// <summary>Guzik ERG jest o tyle szerszy od pozostałych guzików sterowania.</summary>
        private const float PrzezrDomyslna = 1.3f;
        private const string KluczPaska = "bramevel.hud2.pasek";

        /// <summary>
        /// Fonts are read from UiRuntimeFonts on every access rather than cached, so each builder
        /// gets whatever asset is current at that moment.
        /// </summary>
        private static TMP_FontAsset fLicz { get { return UiRuntimeFonts.Display; } }
        private static TMP_FontAsset fCzarny { get { return UiRuntimeFonts.Bold; } }
        private static TMP_FontAsset fPod { get { return UiRuntimeFonts.DisplaySemi; } }
        private static TMP_FontAsset fTekst { get { return UiRuntimeFonts.Body; } }

        // ---------------------------------------------------------------- stan ogólny
        public static HudNowy Ja { get; private set; }
        /// <summary>
        /// Set only at the end of Start. Until then LateUpdate and UlozTeraz do nothing, and
        /// Aktywny reports false.
        /// </summary>
        private bool zbudowany;
        /// <summary>
        /// Unscaled time before which LateUpdate will not call Powiaz again.
        /// </summary>
        private float nastPowiaz;
        private HudV3Controller hud;
        private Canvas canvas;
        private RectTransform rodzic;
        private WorkoutHud trening;
        private FreeRidePanelHud lewyStary;
        private RidersList lista;
        private MinimapHud mapa;
        private LiveGraph wykres;
        private RouteManager trasy;
        private SegLiveBoard tablica;
        private Tryb tryb;
        private bool bieg;
        private bool odcinekTrwa;
        /// <summary>
        /// Chosen in Uloz: 0 for desktop or TV, 1 for tablet, 2 for other mobile devices, unless
        /// FormatProby overrides it. It indexes MARG, UKLAD and PASEK.
        /// </summary>
        private int format;
        /// <summary>
        /// Index into GEST. Uloz starts from the size's value and may raise it when the three
        /// columns do not fit.
        /// </summary>
        private int g;
        private Gest G { get { return GEST[g]; } }
        /// <summary>
        /// U is canvas units per design unit, and W and H are the safe area in design units. The
        /// defaults describe a 1920×1080 canvas until the first layout.
        /// </summary>
        private float U = 1f, W = 1920f, H = 1080f;
        /// <summary>
        /// Margins of the current format, in design units, copied from MARG.
        /// </summary>
        private float ml, mr, mt, mb;
        /// <summary>
        /// Safe-area insets in canvas units, each clamped to at least 0.
        /// </summary>
        private float wciecieL, wciecieP, wciecieG, wciecieD;
        /// <summary>
        /// Design-unit y, from the top, that the side columns must stay above. It is lifted above
        /// the chart bar while the bar is visible.
        /// </summary>
        private float dolnaLinia;
        private bool pasekWidac;
        private float pasBoczny;
        private bool t1, biegJest;

        // telemetria
        private bool jestTelemetria;
        private float ostMoc, ostV, ostHr, ostKad;

        // góra
        private RectTransform kGora, gTasma;
        private HudNowySkos gBelka, gBelkaP, gMoc, gMocNowy, gMocBlask, gMocStr, gKfL, gKfP, gOknoG, gOknoD;
        private HudNowySkos gZnGc, gZnDc, gZnG, gZnD, gNach, gCel, gCelStan, gCelTor, gCelPostep;
        private TextMeshProUGUI gTetPod, gTet, gTetJd, gKadPod, gKad, gKadJd, gMocPod, gMocLicz, gMocJd, gMocStrTxt;
        private TextMeshProUGUI gVPod, gV, gVJd, gDPod, gD, gDJd, gNachPod, gNachTxt;
        private TextMeshProUGUI gCelLPod, gCelL, gCelPPod, gCelP, gCelPJd, gCelStanTxt;
        private Image gSerce, gKorba, gFlaga, gCelStanZnak;
        private Rzad rzTet, rzKad, rzMoc, rzV, rzD, rzCelP, rzCelStan;
        private string zrTet, zrKad, zrV, zrMoc, zrNach, zrCelL, zrCelP, zrCelJ, zrStan, zrStary;
        private float tasmaX, tasmaY, poleSzer;
        private bool mocCzteryCyfry, strefaBieg, zrWCelu;
        private Color strefaStara;
        private float serceFaza, stanOd;
        private int stanKier, stanChce;

        // karty pod oknem
        private RectTransform kKarty, kpProfilRt, ksKarta, ksSrodek;
        private KartaZd kz, kp;
        private HudNowySkos kzStart, ksTlo;
        private TextMeshProUGUI kzStartTxt, kzKlawisz, kzRek1P, kzRek1, kzRek2P, kzRek2, ksTxt;
        private ClimbProfileGraphic kpProfil;
        private CanvasGroup ksGrupa;
        private string zrKzRek1P, zrKzRek1, zrKzRek2P, zrKzRek2;
        private float kartyPrzes;

        // lewa kolumna
        private RectTransform kLewa, lSek, lInt, lSter, kTrKafel, kTrKafelTresc;
        private CanvasGroup cgLewa, cgPom, cgTrKafel;
        private Image lLogo, lKafelZnak;
        private HudNowySkos lChip, lTrasa, lSekTlo, lSekZnak, lIntMinus, lIntPlus, lIntPole, lKafelTlo;
        private TextMeshProUGUI lChipTxt, lTrasaN, lTrasaK, lSekTxt, lSekPrawy, lIntMinusTxt, lIntPlusTxt, lIntPod, lIntWart, lKafelTxt;
        private Rzad rzKafel;
        private float lDol, lWysokosc;
        private int lWierszy;
        private bool lStKol;
        private Vector2 lewaPoz;
        private bool kartaZwinieta;
        private int zwinCel;
        private float zwinF, zwinF0;
        private string zrTryb, zrTrasa, zrTrasaK, zrErg, zrIle, markaZ, markaDo;
        private bool chwilaZnana;

        // panel odcinka
        private RectTransform oKont;
        private CanvasGroup oGrupa;
        private HudNowySkos oGl, oKropka, oCzasTlo, oDeltaTlo, oPasTlo, oTor, oPostep, oKreska, oZnak;
        private TextMeshProUGUI oTyp, oNazwa, oCzas, oDelta, oDeltaPod, oLegL, oLegP;
        private float oTorX, oTorY, oTorW, zrOCzasKroj;
        private bool oWynik;
        private int oWierszy;
        private string zrOTyp, zrONazwa, zrOCzas, zrODelta, zrOPod, zrOLegL, zrOLegP;

        // prawa kolumna
        private RectTransform kLista, pListaGl, pAwans, pMapa, pProfil, licznikFps;
        private HudNowySkos pListaZnak, pAwansTlo, pMapaPas, pProfilTlo, pZegar;
        private TextMeshProUGUI pListaTyt, pGlWkg, pGlCda, pGlOdst, pGlKm, pAwansTxt, pNachPod, pDalejPod, pDalej, pZegarTxt;
        private Image pStrz;
        private bool wyscigLista, licznikRuszony;
        private string zaMna, zrNachTxt;
        private float rezerwaT, pListaY0, zrNachV, nastDalej, nastLicznik;
        private Vector2 licznikPoz, licznikPivot;

        // telefon
        private RectTransform kTel, tRuch, tEkran, tSiatka, kTelPokaz, tPokazTresc, tPrz, tKaseta, pBieg;
        private CanvasGroup cgTel, cgTelPokaz;
        private HudNowySkos tRama, tEkranTlo, tWyspa, tDom, tUk, tPokazTlo;
        private TextMeshProUGUI tUkTxt, tPokazTxt, tZ24;
        private Image tPokazZnak, tPrzZ, tPrzL;
        private Rzad rzPokaz, rzNr;
        private bool telUkryty;
        private int telCel;
        private float telF, telF0, nrBaza;

        // dół: pasek wykresu
        private RectTransform pWykres, pObszar, pZnacznik, kPrzywroc, kPrzywrocTresc;
        private CanvasGroup cgWyzej, cgPrzywroc;
        private TextMeshProUGUI dTyt, dTeraz, dPrzywrocTxt;
        private TMP_Text stKad;
        private HudNowySkos dRomb;
        private Rzad rzSr, rzKol, rzPrzywroc;
        private bool dolZbudowany;
        private Vector2 dPozBaza;
        private float dZjazd, pasekF, pasekF0, pasekCelF;
        /// <summary>
        /// Height that the bar buttons were last painted for. -1 forces a repaint.
        /// </summary>
        private int zrPasek = -1;

        // ---------------------------------------------------------------- statyczne
        private static int wlaczony = -1;

        /// <summary>Nowy HUD jest domyślnie włączony; argument "-garvoria-hud2 off" wraca do starego.</summary>
        public static bool Wlaczony
        {
            get
            {
                // Any value except "off" turns the HUD on, and so does a missing flag, because
                // Flaga then returns null. The result is cached, so the command line is read once
                // per process.
                if (wlaczony < 0) wlaczony = Flaga("-garvoria-hud2") != "off" ? 1 : 0;
                return wlaczony == 1;
            }
        }

        /// <summary>Nowy HUD istnieje, jest zbudowany i włączony.</summary>
        public static bool Aktywny { get { return Ja != null && Ja.zbudowany && Ja.isActiveAndEnabled; } }

        /// <summary>Szerokość kolumny bocznej (z marginesem i wcięciem) w jednostkach kanwy.</summary>
        public static float PasBoczny { get { return Aktywny ? Ja.pasBoczny : 0f; } }

        /// <summary>Strefa mocy 0–6 wg procentu FTP; górne granice StrefaDo są włącznie.</summary>
        public static int Strefa(float moc, float ftp)
        {
            // A non-positive FTP gives zone 0 and avoids dividing by zero.
            if (ftp <= 0f) return 0;
            // Example: 250 W at FTP 200 is 125 %. The result is the index of the first StrefaDo
            // entry that is at least 125, or StrefaDo.Length when 125 is above all of them.
            float proc = moc / ftp * 100f;
            for (int i = 0; i < StrefaDo.Length; i++)
                if (proc <= StrefaDo[i]) return i;
            return StrefaDo.Length;
        }

        /// <summary>
        /// Returns the argument that follows the given name. It returns null when the name is
        /// absent, when it is the last argument, or when reading the arguments throws.
        /// </summary>
        private static string Flaga(string nazwa)
        {
            try
            {
                string[] a = Environment.GetCommandLineArgs();
                // Only an exact, case-sensitive match of the whole argument counts.
                int i = Array.IndexOf(a, nazwa);
                if (i >= 0 && i + 1 < a.Length) return a[i + 1];
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>Przezroczystość kafli z argumentu "-garvoria-hud2przezr" (0,3–1), domyślnie pełna.</summary>
        private static float PrzezrZLinii()
        {
            float v;
            // Parsing uses the invariant culture, so "0.5" is read the same under any locale. 0.1
            // becomes 0.3, 2 becomes 1, and unparsable text gives 1.
            string s = Flaga("-garvoria-hud2przezr");
            if (s != null && float.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v))
                return Mathf.Clamp(v, 0.3f, 1f);
            return 1f;
        }

        // ---------------------------------------------------------------- cykl życia
        private void Awake()
        {
            // The instance is published in Awake so that it is reachable before Start. A later
            // instance overwrites it, and OnDestroy clears it only while it still points to this
            // one.
            Ja = this;
            hud = GetComponent<HudV3Controller>();
            canvas = GetComponentInParent<Canvas>();
            string r = Flaga("-garvoria-hud2rozmiar");
            int ri;
            // Clamped to 0–2, so "5" becomes 2. Non-integer text is ignored. When set, it takes
            // the place of hud.HudScale in Uloz.
            if (r != null && int.TryParse(r, out ri)) rozmiarZFlagi = Mathf.Clamp(ri, 0, 2);
        }

        private void Start()
        {
            // Without a HudV3Controller on the same object the component disables itself.
            // zbudowany then stays false, so Aktywny stays false.
            if (hud == null) { enabled = false; return; }
            // The new root fills this transform and becomes its first child. Unity UI draws
            // earlier siblings first, so the new HUD lies beneath the other elements here.
            rodzic = Obiekt("hnHud", transform);
            Rozciagnij(rodzic);
            rodzic.SetAsFirstSibling();
            // Binding runs before the builders, so the builders can already use the old components
            // it finds.
            Powiaz();
            BudujGore();
            BudujKarty();
            BudujLewa();
            BudujOdcinek();
            BudujPrawa();
            BudujTelefon();
            BudujPrzywroc();
            // The old left panel is hidden only after the new left column exists. Its scripts keep
            // running, and the new HUD reads data from them.
            if (lewyStary != null) Odstaw((RectTransform)lewyStary.transform);
            zbudowany = true;
            // Marks the layout as stale so that the next LateUpdate lays everything out.
            slad = -1;
            Debug.Log("[hud2] nowy HUD zbudowany");
        }

        private void OnEnable()
        {
            // Awake runs before OnEnable, so hud is already set here. Paired with OnDisable, this
            // means a disabled HUD receives no telemetry.
            if (hud != null && hud.bridge != null) hud.bridge.OnTelemetry += NaTelemetrii;
        }

        private void OnDisable()
        {
            if (hud != null && hud.bridge != null) hud.bridge.OnTelemetry -= NaTelemetrii;
        }

        private void OnDestroy()
        {
            // Only the current instance clears the shared statics, so destroying an older,
            // replaced instance leaves the newer one intact.
            if (Ja != this) return;
            Ja = null;
            SegPrompt.RysujeNowyHud = false;
            SegClimbHud.RysujeNowyHud = false;
            SegLiveBoard.RysujeNowyHud = false;
            OddajLicznikFps();
        }

        private void NaTelemetrii(BridgeMsg t)
        {
            if (t == null) return;
            // Passes power3s, speed and heart rate. While running, spm is passed in place of
            // cadence when it is 0 or more; otherwise cadence is passed.
            PrzejscieTelemetria(t.power3s, t.v, t.hr, bieg && t.spm >= 0f ? t.spm : t.cadence);
        }

        /// <summary>Komponenty starego HUD-u, z których nowy czyta dane; szukane ponownie co 2 s, dopóki brak.</summary>
        private void Powiaz()
        {
            // The next retry time is set first, so a search that finds nothing still waits 2 s
            // before the next attempt.
            nastPowiaz = Time.unscaledTime + 2f;
            // FindObjectsInactive.Include also finds components on inactive objects.
            if (trening == null) trening = FindFirstObjectByType<WorkoutHud>(FindObjectsInactive.Include);
            if (lewyStary == null) lewyStary = FindFirstObjectByType<FreeRidePanelHud>(FindObjectsInactive.Include);
            if (lista == null) lista = FindFirstObjectByType<RidersList>(FindObjectsInactive.Include);
            if (mapa == null) mapa = FindFirstObjectByType<MinimapHud>(FindObjectsInactive.Include);
            // The chart is taken from the controller rather than searched for in the scene.
            if (wykres == null) wykres = hud.graph;
        }

        private void LateUpdate()
        {
            if (!zbudowany) return;
            // Retries happen only while one of the four searched components is still null; wykres
            // does not count toward this condition.
            if (Time.unscaledTime >= nastPowiaz && (trening == null || lewyStary == null || lista == null || mapa == null))
            {
                // An old left panel that appears later is also hidden. This happens only at the
                // moment it is first found.
                bool bylStary = lewyStary != null;
                Powiaz();
                if (!bylStary && lewyStary != null) Odstaw((RectTransform)lewyStary.transform);
            }
            // A workout takes precedence over an event ride; anything else counts as free ride.
            tryb = WorkoutRun.Active ? Tryb.Trening : EventRun.InRide ? Tryb.Wyscig : Tryb.Wolna;
            bieg = DyscyplinaGry.Bieganie;
            SegLiveBoard tab = Tablica;
            // The segment panel counts as active only while the board has NOdc and its NAlfa is
            // above 0.002. A fully faded board therefore reserves no rows in the layout.
            odcinekTrwa = tab != null && tab.NOdc != null && tab.NAlfa > 0.002f;
            // Comparing hashes keeps the full layout off most frames; it reruns only when an input
            // changes.
            int s = Slad();
            if (s != slad)
            {
                // The trace is stored first: a refresh inside the layout may reset it to -1 and
                // so ask for one more layout on the next frame.
                slad = s;
                Uloz();
            }
            // The refreshes run every frame after any layout pass, so they work with the positions
            // from this frame.
            OdswiezGore();
            OdswiezKarty();
            OdswiezLewa();
            OdswiezPrawa();
            OdswiezTelefon();
            OdswiezDol();
            OdswiezPaska();
            // Every row made by NowyRzad is checked once per frame.
            for (int i = 0; i < rzedy.Count; i++) rzedy[i].Sprawdz();
            // Bez HUD-u (rozmiar 3) znika wszystko poza grupami, które same liczą alfę.
            float a = HudV3Controller.BezHud ? 0f : 1f;
            // Groups listed in wlasnaAlfa, such as the restore tile's group, are skipped. Alpha is
            // written only when it differs by more than 0.001.
            for (int i = 0; i < mojeGrupy.Count; i++)
            {
                CanvasGroup cg = mojeGrupy[i];
                if (cg != null && !wlasnaAlfa.Contains(cg) && Mathf.Abs(cg.alpha - a) > 0.001f) cg.alpha = a;
            }
        }

        private int Slad()
        {
            // Values are mixed with the usual multiply-by-31 scheme; int overflow wraps, because
            // C# arithmetic is unchecked by default.
            int s = 17;
            s = s * 31 + Screen.width;
            s = s * 31 + Screen.height;
            s = s * 31 + Screen.safeArea.GetHashCode();
            s = s * 31 + Mathf.RoundToInt(rodzic.rect.width) * 7 + Mathf.RoundToInt(rodzic.rect.height);
            // The factors 8, 64, 512 and 4096 place the override values at different weights. For
            // example, FormatProby 2 adds 16 and PasekProby 1 adds 64.
            s = s * 31 + hud.HudScale + FormatProby * 8 + PasekProby * 64 + TelProby * 512 + ZwinProby * 4096;
            s = s * 31 + (int)tryb * 2 + (bieg ? 1 : 0);
            s = s * 31 + SladLewa();
            s = s * 31 + SladPrawa();
            s = s * 31 + SladTelefonu();
            s = s * 31 + (oWynik ? 1 : 0) + (mocCzteryCyfry ? 2 : 0);
            return s;
        }

        /// <summary>Wymusza układ od razu (zmiana rozmiaru HUD-u albo ekranu).</summary>
        internal void UlozTeraz()
        {
            if (!zbudowany || hud == null) return;
            // Storing the current hash keeps LateUpdate from repeating the same layout in this
            // frame.
            slad = Slad();
            Uloz();
        }

        // ---------------------------------------------------------------- układ całości
        private void Uloz()
        {
            Rect r = rodzic.rect;
            // Factors that convert screen pixels to canvas units. Max(1) guards against a
            // zero-sized screen.
            float sx = r.width / Mathf.Max(1f, Screen.width), sy = r.height / Mathf.Max(1f, Screen.height);
            Rect sa = Screen.safeArea;
            // Screen.safeArea measures y from the bottom, so the top inset is the height minus
            // yMax. Example: a safe area with xMin 80 gives a left inset of 80·sx.
            wciecieL = Mathf.Max(0f, sa.xMin * sx);
            wciecieP = Mathf.Max(0f, (Screen.width - sa.xMax) * sx);
            wciecieG = Mathf.Max(0f, (Screen.height - sa.yMax) * sy);
            wciecieD = Mathf.Max(0f, sa.yMin * sy);
            float szer = Mathf.Max(1f, r.width - wciecieL - wciecieP), wys = Mathf.Max(1f, r.height - wciecieG - wciecieD);
            // One design unit is one pixel of a 1920×1080 screen; W and H are the safe area in
            // design units.
            U = Mathf.Max(0.05f, Mathf.Min(szer / 1920f, wys / 1080f));
            W = szer / U;
            H = wys / U;
            // A non-negative FormatProby overrides detection and is clamped to 0–2.
            format = FormatProby >= 0 ? Mathf.Clamp(FormatProby, 0, 2)
                : !UiCzytelnosc.Mobile || BramevelPlatforma.Telewizor ? 0 : UiCzytelnosc.Tablet ? 1 : 2;
            // Saved state is reloaded when the format changes or when the combination of
            // overrides, packed as PasekProby·100 + TelProby·10 + ZwinProby, changes.
            if (stanFormat != format || stanProby != PasekProby * 100 + TelProby * 10 + ZwinProby) WczytajStan();
            float[] m = MARG[format];
            ml = m[0]; mr = m[1]; mt = m[2]; mb = m[3];
            // The flag size wins over the controller's scale. HudScale is clamped to 0–2, so scale
            // 3, which means no HUD, still lays out as size 2.
            int rozm = rozmiarZFlagi >= 0 ? rozmiarZFlagi : Mathf.Clamp(hud.HudScale, 0, 2);
            Rozm rz = UKLAD[format][rozm];
            g = rz.g;
            k = rz.k;
            // Gdy trzy kolumny się nie mieszczą: najpierw gęstszy wiersz GEST, potem mniejsza skala.
            while (g < GEST.Length - 1 && (2f * GEST[g].ws + GEST[g].wc + 2f * OdstepKolumn) * k > W - ml - mr) g++;
            float zmiesci = (W - ml - mr) / (2f * G.ws + G.wc + 2f * OdstepKolumn);
            // If the densest row still does not fit, k drops to the fitting scale, but never below
            // 0.5. Example: 1500 free units against a 1624-unit row gives k ≈ 0.924.
            if (k > zmiesci) k = Mathf.Max(0.5f, zmiesci);
            kt = k;
            // While the bar is hidden (pasekPoz 0), its layout uses the last visible height
            // pasekOst. Heights 1–3 map to PASEK entries 0–2.
            pas = PASEK[format][Mathf.Clamp((pasekPoz > 0 ? pasekPoz : pasekOst) - 1, 0, 2)];
            if (pWykres == null && hud.graphPanel != null) pWykres = (RectTransform)hud.graphPanel.transform;
            pasekWidac = pasekPoz > 0 && pWykres != null && pWykres.gameObject.activeSelf;
            // While the bar is visible, the bottom line rises by the bar's scaled height plus an
            // 8-unit gap.
            dolnaLinia = H - mb - (pasekWidac ? GEST[pas.d].hd * pas.k + 8f : 0f);
            // Side column width in canvas units: the larger horizontal inset, plus the margin and
            // the scaled side column converted with U.
            pasBoczny = Mathf.Max(wciecieL, wciecieP) + (ml + G.ws * k) * U;

            // The bottom bar and the phone are laid out first, because the right column's space
            // depends on dolnaLinia and on the phone height.
            UlozDol();
            UlozTelefon();
            // Prawa kolumna: tyle wierszy listy, ile zmieści się nad telefonem (albo nad kaflem
            // przywrócenia), potem bez listy, na końcu bez profilu.
            float dostepne = (telUkryty ? dolnaLinia - 56f * kt : dolnaLinia - hTel * kt - 8f) - mt;
            int wiersze = G.wiersze;
            bool zLista = lista != null, zProfilem = true;
            // Order of giving up: list rows down to 1, then the whole list, then the profile. If
            // nothing is left to remove, the loop stops even though the column is still too tall.
            while (WysPrawa(wiersze, zLista, zProfilem) * k > dostepne)
            {
                if (zLista && wiersze > 1) wiersze--;
                else if (zLista) zLista = false;
                else if (zProfilem) zProfilem = false;
                else break;
            }
            UlozPrawa(wiersze, zLista, zProfilem);
            UlozGore();
            UlozKarty();
            // Segment rows are reserved only while a segment is active.
            oWierszy = odcinekTrwa ? MaksWierszyOdcinka() : 0;
            int wl = MaksWierszyLewa();
            while (wl > 0 && mt + WysLewa(wl) * k > dolnaLinia - 8f) wl--;
            UlozLewa(wl);
            // Forces the bar buttons to repaint after the layout.
            zrPasek = -1;
        }

        /// <summary>Kładzie element w rogu bezpiecznego obszaru, z marginesem formatu i skalą k.</summary>
        private void Poloz(RectTransform rt, Rog rog, float x, float y, float w, float h)
        {
            if (rt == null) return;
            // The corner picks anchor and pivot. x is measured from the left or right inset, or
            // from the centre shifted by half the difference between the two insets. y is measured
            // from the top or bottom inset.
            Vector2 a = Kotwica[(int)rog];
            if (rt.anchorMin != a) rt.anchorMin = a;
            if (rt.anchorMax != a) rt.anchorMax = a;
            if (rt.pivot != a) rt.pivot = a;
            float px = a.x == 0f ? wciecieL + (ml + x) * U
                : a.x == 1f ? -(wciecieP + (mr + x) * U)
                : (wciecieL - wciecieP) * 0.5f + x * U;
            float py = a.y == 1f ? -(wciecieG + (mt + y) * U) : wciecieD + (mb + y) * U;
            Vector2 poz = new Vector2(px, py), roz = new Vector2(Mathf.Max(0f, w), Mathf.Max(0f, h));
            // Each property is written only when it changes by more than a tiny tolerance, so an
            // unchanged layout does not dirty the UI.
            if ((rt.anchoredPosition - poz).sqrMagnitude > 1e-05f) rt.anchoredPosition = poz;
            if ((rt.sizeDelta - roz).sqrMagnitude > 1e-05f) rt.sizeDelta = roz;
            // The k·U scale lets w and h, and all children, stay in design units.
            Vector3 skala = new Vector3(k * U, k * U, 1f);
            if ((rt.localScale - skala).sqrMagnitude > 1e-08f) rt.localScale = skala;
        }

        // Odległości w pikselach ekranu od góry (dla kart innych systemów).
        internal float DolGoryPx()
        {
            // Corner 0 is the bottom-left. Its y subtracted from Screen.height gives the distance
            // of the top panel's lower edge from the top of the screen, in screen pixels.
            if (kGora == null) return 0f;
            kGora.GetWorldCorners(rogi);
            return Mathf.Max(0f, Screen.height - rogi[0].y);
        }

        /// <summary>Górna krawędź paska wykresu w pikselach od dołu ekranu; 0, gdy pasek schowany.</summary>
        internal float GoraPaskaPx()
        {
            if (!pasekWidac || pWykres == null || !pWykres.gameObject.activeInHierarchy) return 0f;
            pWykres.GetWorldCorners(rogi);
            // Corner 1 is the top-left, so its y is the bar's top edge measured from the bottom.
            return Mathf.Max(0f, rogi[1].y);
        }

        internal RectTransform LewaKartaRt { get { return kLewa; } }

        // ---------------------------------------------------------------- pasek wykresu
        private bool PasekSchowany { get { return pasekPoz == 0; } }

        private void BudujPrzywroc()
        {
            kPrzywroc = Kontener("hnPrzywroc", true);
            // The restore tile takes touches. Its group goes into wlasnaAlfa, so the no-HUD fade
            // in LateUpdate leaves its alpha alone.
            cgPrzywroc = kPrzywroc.GetComponent<CanvasGroup>();
            wlasnaAlfa.Add(cgPrzywroc);
            kPrzywrocTresc = Obiekt("hnTresc", kPrzywroc);
            // A click brings the bar back at the last visible height, pasekOst.
            HudNowySkos tlo = Guzik(kPrzywrocTresc, "hnTlo", Nieb, () => UstawPasek(pasekOst), false);
            Rozciagnij((RectTransform)tlo.transform);
            tlo.Zaokraglij(8f);
            Image zn = Znak(kPrzywrocTresc, "hnZnak", "gora@2.6", Color.white);
            dPrzywrocTxt = Napis(kPrzywrocTresc, "hnTxt", fPod, 11.5f, Color.white, TextAlignmentOptions.BaselineLeft, "PRZYWRÓĆ WYKRES");
            dPrzywrocTxt.characterSpacing = 6f;
            rzPrzywroc = NowyRzad().Znak(zn, 17f, 17f, 4.347f, 0f).Napis(dPrzywrocTxt, 8f);
            // The tile starts hidden.
            kPrzywroc.gameObject.SetActive(false);
        }

        /// <summary>Elementy nowego HUD-u na panelu wykresu: średnie, legenda kolorów i trzy guziki
        /// wysokości paska (NISKI / ŚREDNI / WYSOKI).</summary>
        private void BudujNaWykresie()
        {
            // Set first; OdswiezPaska paints nothing until the buttons exist.
            dolZbudowany = true;
            if (wykres == null) wykres = hud.graph;
            pZnacznik = hud.graphMarker;
            // The drawing area is the marker's parent, unless that parent is the panel itself.
            pObszar = pZnacznik != null ? pZnacznik.parent as RectTransform : null;
            if (pObszar == pWykres) pObszar = null;
            if (pZnacznik != null)
            {
                dRomb = Figura(pZnacznik, "hnRomb", HudNowySkos.Ksztalt.Romb, Lim);
                dTeraz = Podpis(pZnacznik, "hnTeraz", 9.5f, Lim, TextAlignmentOptions.CaplineLeft, "TERAZ");
            }
            RectTransform wyzej = Obiekt("hnWyzej", pWykres);
            Rozciagnij(wyzej);
            cgWyzej = wyzej.gameObject.AddComponent<CanvasGroup>();
            // The overlay neither catches pointer events nor takes input, so the chart underneath
            // keeps them.
            cgWyzej.blocksRaycasts = false;
            cgWyzej.interactable = false;
            dTyt = Podpis(wyzej, "hnDTyt", 11f, C1, TextAlignmentOptions.CaplineLeft, "ŚREDNIO");
            rzSr = NowyRzad().Znak(dTyt, 60f, 21f, 0f);
            string[] znaki = { "serce", "erg", "korba", "predkosc" };
            string[] podpisy = { "ŚR. TĘTNO", "ŚR. MOC", "ŚR. KADENCJA", "ŚR. PRĘDKOŚĆ" };
            Color[] kolory = { Czer, Lim, C1, C1 };
            for (int i = 0; i < 4; i++)
            {
                Sr s = new Sr();
                s.znak = Znak(wyzej, "hnDSrZnak" + i, znaki[i], kolory[i]);
                s.licz = Liczba(wyzej, "hnDSr" + i, 21f, Tx, TextAlignmentOptions.BaselineLeft);
                s.pod = Podpis(wyzej, "hnDSrPod" + i, 9.5f, C2, TextAlignmentOptions.BaselineLeft, podpisy[i]);
                dSr[i] = s;
                rzSr.Znak(s.znak, 15f, 15f, 5f, 18f).Napis(s.licz, 6f).Napis(s.pod, 6f);
            }
            for (int i = 0; i < 3; i++)
            {
                dKol[i] = Prosty(wyzej, "hnDKol" + i, Lim);
                dKolTxt[i] = Podpis(wyzej, "hnDKolTxt" + i, 9.5f, C1, TextAlignmentOptions.BaselineLeft, "");
            }
            // Pierwszy znak legendy to cztery paski kolorów stref.
            for (int i = 0; i < 4; i++)
            {
                // Each stripe fills one quarter of the first legend swatch: 0–0.25, 0.25–0.5,
                // 0.5–0.75 and 0.75–1.
                dStrefy[i] = Prosty(dKol[0].transform, "hnDStrefa" + i, Hex(KoloryStref[i]));
                Polowa((RectTransform)dStrefy[i].transform, i / 4f, (i + 1) / 4f);
            }
            rzKol = NowyRzad().Znak(dKol[0], 14f, 8f, 3.6f).Napis(dKolTxt[0], 6f)
                .Znak(dKol[1], 14f, 3f, 3.6f, 16f).Napis(dKolTxt[1], 6f)
                .Znak(dKol[2], 14f, 8f, 3.6f, 16f).Napis(dKolTxt[2], 6f);
            for (int i = 0; i < 3; i++)
            {
                // A copy per pass is needed because the lambda would otherwise capture the shared
                // loop variable, and every button would report 3.
                int nr = i;
                dG[i] = Guzik(pWykres, "hnDG" + i, GuzikTlo, () => KlikPaska(nr), false);
                dGZnak[i] = Znak(dG[i].transform, "hnZnak", "szewG", C1);
                dGTxt[i] = Podpis(dG[i].transform, "hnTxt", 9.5f, C1, TextAlignmentOptions.BaselineLeft, NazwyPaska[i]);
                rzG[i] = NowyRzad().Znak(dGZnak[i], 13f, 13f, 4.5f).Napis(dGTxt[i], 5f);
            }
            // Forces the new buttons to be painted in the next refresh.
            zrPasek = -1;
        }

        // Guzik aktywnej wysokości chowa pasek, pozostałe ustawiają swoją wysokość.
        private void KlikPaska(int i)
        {
            // Example: at height 2, button index 1 means height 2, which equals the current
            // height, so the bar hides. Button index 2 switches to height 3.
            int poz = i + 1;
            UstawPasek(poz == pasekPoz ? 0 : poz);
        }

        private void UstawPasek(int poz)
        {
            // Out-of-range values are clamped. Setting the current value returns early, with no
            // save, relayout or log.
            poz = Mathf.Clamp(poz, 0, 3);
            if (poz == pasekPoz) return;
            // The animation starts from the current fraction pasekF, so a change made
            // mid-animation continues from where the bar is. The target is 1 for hidden and 0 for
            // shown.
            pasekF0 = pasekF;
            pasekPoz = poz;
            if (poz > 0) pasekOst = poz;
            pasekCelF = poz == 0 ? 1 : 0;
            // With effects off, the start time is -1 and the fraction jumps straight to its
            // target.
            pasekT0 = Efekty ? Time.unscaledTime : -1f;
            if (!Efekty) pasekF = pasekCelF;
            // The restore tile's timer starts only when the bar hides and effects are on;
            // otherwise it is -1.
            przywrocT0 = poz == 0 && Efekty ? Time.unscaledTime : -1f;
            // The new height is saved, and the layout is marked stale so that the next frame
            // relays everything out.
            ZapiszStan();
            slad = -1;
            Debug.Log("[hud2] pasek wykresu: " + (poz == 0 ? "schowany" : NazwyPaska[poz - 1]));
        }

        // Kolory guzików wysokości: wybrany limonkowy, reszta ciemna.
        private void OdswiezPaska()
        {
            // Buttons are repainted only when pasekPoz differs from the last painted height.
            if (!dolZbudowany || zrPasek == pasekPoz) return;
            zrPasek = pasekPoz;
            for (int i = 0; i < 3; i++)
            {
                if (dG[i] == null) continue;
                bool akt = i + 1 == pasekPoz;
                Kolor(dG[i], akt ? Lim : GuzikTlo);
                Kolor(dGTxt[i], akt ? G9 : C1);
                Kolor(dGZnak[i], akt ? G9 : C1);
                // Example at height 2: button 1 shows "szewD", button 2 shows "dol" and button 3
                // shows "szewG". When the bar is hidden, all three show "szewG".
                dGZnak[i].sprite = HudNowyIkony.Daj(akt ? "dol" : i + 1 > pasekPoz ? "szewG" : "szewD");
            }
        }

        // ---------------------------------------------------------------- narzędzia
        private static Color Hex(uint rgb, float a = 1f)
        {
            // Reads 0xRRGGBB; the top byte is ignored.
            return new Color(((rgb >> 16) & 0xff) / 255f, ((rgb >> 8) & 0xff) / 255f, (rgb & 0xff) / 255f, a);
        }

        private static Color Alfa(Color c, float a) { return new Color(c.r, c.g, c.b, a); }

        /// <summary>Alfa tła kafla z uwzględnieniem przezroczystości z wiersza poleceń.</summary>
        private static Color AlfaKafla(Color c, float a) { return new Color(c.r, c.g, c.b, a * Przezr); }

        /// <summary>
        /// Converts a Color32 to a Color with a fixed alpha of 0.96.
        /// </summary>
        private static Color KolorMocy(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, 0.96f); }

        /// <summary>Cyfry o stałej szerokości, żeby liczby nie skakały przy zmianie wartości.</summary>
        private static string Cy(string s)
        {
            // Null or empty input gives an empty string without tags.
            return string.IsNullOrEmpty(s) ? "" : "<mspace=0.58em>" + s + "</mspace>";
        }

        private static string L(float v, string f) { return Jezyk.Liczba(v, f); }

        // Czas jazdy zawsze z minutami dwucyfrowymi; pozostały czas krótko, np. 4:05.
        private static string Czas(float sek, bool jazda)
        {
            // Negative time is shown as 0. Example: 3725 s gives "1:02:05". 245 s gives "04:05" as
            // ride time and "4:05" as remaining time.
            int c = Mathf.Max(0, Mathf.FloorToInt(sek));
            int h = c / 3600, m = c / 60 % 60, s = c % 60;
            if (h > 0) return h + ":" + m.ToString("00") + ":" + s.ToString("00");
            return (jazda ? m.ToString("00") : m.ToString()) + ":" + s.ToString("00");
        }

        /// <summary>
        /// This and the next setters write only on change, so an unchanged value rebuilds no mesh
        /// and activates no object.
        /// </summary>
        private static void Widac(Component c, bool on)
        {
            if (c != null && c.gameObject.activeSelf != on) c.gameObject.SetActive(on);
        }

        private static void Ustaw(TMP_Text t, string s)
        {
            if (t != null && t.text != s) t.text = s;
        }

        private static void Kolor(Graphic gr, Color c)
        {
            if (gr != null && gr.color != c) gr.color = c;
        }

        // Krój stały (bez autodopasowania) — liczby i napisy mierzone przez Szer.
        private static void KrojStaly(TMP_Text t, float kroj)
        {
            if (t == null) return;
            if (t.enableAutoSizing) t.enableAutoSizing = false;
            if (t.fontSize != kroj) t.fontSize = kroj;
        }

        // Krój z autodopasowaniem w dół (do 60 %), gdy napis nie mieści się w ramce.
        private static void Kroj(TMP_Text t, float kroj)
        {
            if (t == null) return;
            // Auto-sizing is switched on every call. The size can shrink to 60 % of the requested
            // size, for example 20 down to 12.
            t.enableAutoSizing = true;
            t.fontSizeMax = kroj;
            t.fontSizeMin = kroj * 0.6f;
            if (t.fontSize != kroj) t.fontSize = kroj;
        }

        private static float Szer(TMP_Text t)
        {
            if (t == null || string.IsNullOrEmpty(t.text)) return 0f;
            // Measured in a 9999-unit box. Results that are not positive, or that reach 10000, are
            // treated as 0.
            float v = t.GetPreferredValues(t.text, 9999f, 9999f).x;
            return v > 0f && v < 10000f ? v : 0f;
        }

        /// <summary>Element od lewego górnego rogu rodzica: x, y w dół, szerokość, wysokość.</summary>
        private static void P(Component c, float x, float y, float w, float h)
        {
            if (c == null) return;
            RectTransform rt = (RectTransform)c.transform;
            Vector2 lg = new Vector2(0f, 1f);
            if (rt.anchorMin != lg) rt.anchorMin = lg;
            if (rt.anchorMax != lg) rt.anchorMax = lg;
            if (rt.pivot != lg) rt.pivot = lg;
            // y grows downward and is negated for anchoredPosition. Example: x 10, y 20 places the
            // element at (10, −20).
            Vector2 poz = new Vector2(x, -y), roz = new Vector2(Mathf.Max(0f, w), Mathf.Max(0f, h));
            if ((rt.anchoredPosition - poz).sqrMagnitude > 1e-06f) rt.anchoredPosition = poz;
            if ((rt.sizeDelta - roz).sqrMagnitude > 1e-06f) rt.sizeDelta = roz;
        }

        /// <summary>Jak P, ale z osią w środku (skalowanie i przesunięcia wokół środka).</summary>
        private static void PSrodek(Component c, float x, float y, float w, float h)
        {
            if (c == null) return;
            RectTransform rt = (RectTransform)c.transform;
            Vector2 lg = new Vector2(0f, 1f), sr = new Vector2(0.5f, 0.5f);
            if (rt.anchorMin != lg) rt.anchorMin = lg;
            if (rt.anchorMax != lg) rt.anchorMax = lg;
            if (rt.pivot != sr) rt.pivot = sr;
            // Writes without a change check. Example: x 0, y 0, w 100, h 40 puts the centre at
            // (50, −20).
            rt.anchoredPosition = new Vector2(x + w / 2f, -(y + h / 2f));
            rt.sizeDelta = new Vector2(Mathf.Max(0f, w), Mathf.Max(0f, h));
        }

        private static void Rozciagnij(RectTransform rt)
        {
            if (rt == null) return;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            // Zero offsets make the element fill its parent exactly.
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        /// <summary>Odstawia element starego HUD-u skalą zero: jego skrypty dalej działają, nic nie widać.</summary>
        private static void Odstaw(RectTransform rt)
        {
            // The object stays active at zero scale, which is why its scripts keep running.
            if (rt != null && rt.localScale != Vector3.zero) rt.localScale = Vector3.zero;
        }

        private static RectTransform Obiekt(string nazwa, Transform rodzic)
        {
            var go = new GameObject(nazwa, typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            // false keeps the local values, so the object is not moved to preserve its world
            // position.
            rt.SetParent(rodzic, false);
            // The top-left anchor and pivot match what P expects.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            return rt;
        }

        /// <summary>Kontener części HUD-u z własną grupą; klik = czy przyjmuje dotyk.</summary>
        private RectTransform Kontener(string nazwa, bool klik)
        {
            RectTransform rt = Obiekt(nazwa, rodzic);
            CanvasGroup cg = rt.gameObject.AddComponent<CanvasGroup>();
            cg.blocksRaycasts = klik;
            cg.interactable = klik;
            // Registered so that LateUpdate fades the group out when there is no HUD.
            mojeGrupy.Add(cg);
            return rt;
        }

        /// <summary>Element starego HUD-u po nazwie (w głąb), zapamiętany; brak szukany ponownie po 1 s.</summary>
        private RectTransform Szukaj(string nazwa)
        {
            RectTransform rt;
            // A cached hit is reused, and a cached object that has been destroyed is searched for
            // again. Each name's miss blocks a new search for 1 s.
            if (znalezione.TryGetValue(nazwa, out rt) && rt != null) return rt;
            float nast;
            if (nastSzukanie.TryGetValue(nazwa, out nast) && Time.unscaledTime < nast) return null;
            rt = SzukajW(transform, nazwa);
            if (rt != null) znalezione[nazwa] = rt;
            else nastSzukanie[nazwa] = Time.unscaledTime + 1f;
            return rt;
        }

        /// <summary>
        /// Depth-first search in child order that does not test the starting transform itself.
        /// </summary>
        private static RectTransform SzukajW(Transform t, string nazwa)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                Transform c = t.GetChild(i);
                if (c.name == nazwa) return c as RectTransform;
                RectTransform r = SzukajW(c, nazwa);
                if (r != null) return r;
            }
            return null;
        }

        private Rzad NowyRzad()
        {
            Rzad r = new Rzad();
            // Registered so that LateUpdate calls Sprawdz on the row every frame.
            rzedy.Add(r);
            return r;
        }

        private static TextMeshProUGUI Napis(Transform rodzic, string nazwa, TMP_FontAsset f, float kroj, Color c,
            TextAlignmentOptions a, string tekst)
        {
            TextMeshProUGUI t = Obiekt(nazwa, rodzic).gameObject.AddComponent<TextMeshProUGUI>();
            if (f != null) t.font = f;
            t.fontSize = kroj;
            t.color = c;
            t.alignment = a;
            // No wrapping and overflow allowed, so Szer measures one line. raycastTarget off means
            // text never catches input.
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            t.raycastTarget = false;
            t.text = tekst;
            return t;
        }

        // Podpis: wersaliki półgrube.
        private static TextMeshProUGUI Podpis(Transform rodzic, string nazwa, float kroj, Color c,
            TextAlignmentOptions a, string tekst)
        {
            return Napis(rodzic, nazwa, fPod, kroj, c, a, tekst);
        }

        // Liczba: krój cyfr, bez tłumaczenia.
        private static TextMeshProUGUI Liczba(Transform rodzic, string nazwa, float kroj, Color c, TextAlignmentOptions a)
        {
            TextMeshProUGUI t = Napis(rodzic, nazwa, fLicz, kroj, c, a, "");
            t.gameObject.AddComponent<JezykBez>();
            return t;
        }

        private static HudNowySkos Skos(Transform rodzic, string nazwa, Color c)
        {
            HudNowySkos s = Obiekt(nazwa, rodzic).gameObject.AddComponent<HudNowySkos>();
            s.color = c;
            s.raycastTarget = false;
            return s;
        }

        // Skos z gradientem: a u góry (z lewej), b na dole (z prawej).
        private static HudNowySkos Skos(Transform rodzic, string nazwa, Color a, Color b, bool poziomo = false)
        {
            HudNowySkos s = Skos(rodzic, nazwa, a);
            // The gradient uses color as the first color and kolorDrugi as the second.
            s.gradient = true;
            s.gradientPoziomy = poziomo;
            s.kolorDrugi = b;
            return s;
        }

        // Tło pod całym panelem: rozciągnięte i pierwsze wśród dzieci.
        private static HudNowySkos TloPod(Transform panel, string nazwa, Color a, Color b, bool poziomo = false)
        {
            HudNowySkos s = Skos(panel, nazwa, a, b, poziomo);
            Rozciagnij((RectTransform)s.transform);
            // As the first sibling it draws behind the panel's other children.
            s.transform.SetAsFirstSibling();
            return s;
        }

        private static HudNowySkos Figura(Transform rodzic, string nazwa, HudNowySkos.Ksztalt ksztalt, Color c)
        {
            HudNowySkos s = Skos(rodzic, nazwa, c);
            s.ksztalt = ksztalt;
            return s;
        }

        // Prostokąt bez skosów (tory, postęp, paski).
        private static HudNowySkos Prosty(Transform rodzic, string nazwa, Color c)
        {
            HudNowySkos s = Skos(rodzic, nazwa, c);
            // No slanted sides and no soft edge.
            s.lewy = s.prawy = false;
            s.miekkosc = 0f;
            return s;
        }

        private static Image Znak(Transform rodzic, string nazwa, string ikona, Color c)
        {
            Image im = Obiekt(nazwa, rodzic).gameObject.AddComponent<Image>();
            im.sprite = HudNowyIkony.Daj(ikona);
            // The icon keeps its proportions inside the box.
            im.preserveAspect = true;
            im.color = c;
            im.raycastTarget = false;
            return im;
        }
    }
}
