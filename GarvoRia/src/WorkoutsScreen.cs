/*
 * Drives the HUD workouts screen: a grid of workout tiles taken from the cycling store
 * (WorkoutLog) or the running store (WorkoutBieg), an editor view, a map picker and an FTP test
 * intro, with SetViews showing one view at a time. Clicking a tile or starting the FTP test stores
 * the plan in pendingDef, with pendingFtp marking the test, and opens the picker. PickMap then
 * arms the plan, selects the route and waits in CoStartWhenReady until the map is ready before the
 * main menu starts the ride. Server replies arrive as bridge events subscribed in OnEnable and
 * removed in OnDisable, and store change events rebuild the grid. The plan import button opens a
 * web page and then polls the server list every 10 s for up to 180 s until the workout count
 * grows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Ekran treningów HUD — lista z kaflami, kreator, wybór mapy, wstęp
    /// testu FTP oraz import planu ze zdjęcia.
    /// Wszystkie teksty po polsku.
    /// </summary>
    public class WorkoutsScreen : MonoBehaviour
    {
        /// <summary>
        /// Source of server requests and replies; each request here is skipped when it is null, and
        /// RefreshFtpGuards then treats ERG support as unknown.
        /// </summary>
        public BridgeClient bridge;
        public RouteManager routes;
        /// <summary>
        /// When not assigned, BuildCards looks it up on the routes object and keeps the result
        /// here.
        /// </summary>
        public RouteCatalog catalog;
        /// <summary>
        /// Receives UiToggleWorkouts when the screen closes and UiStartWorkoutRide once a map is
        /// chosen.
        /// </summary>
        public MainMenuController menu;
        public WorkoutEditor editor;

        [Header("Widoki")]
        public GameObject viewList;
        public GameObject viewPicker;

        [Header("Lista")]
        public RectTransform listContent;
        /// <summary>
        /// Cloned once per workout by RefreshList; its sizeDelta sets the grid cell size, and
        /// children named Name, Meta, Graph (holding a Bar), BtnEdit and BtnDelete are filled when
        /// present.
        /// </summary>
        public GameObject rowTemplate;
        public GameObject emptyText;
        public TMP_Text statusText;

        [Header("Wybór mapy")]
        public RectTransform pickerContent;
        /// <summary>
        /// Cloned once per usable route by BuildCards; its size sets the picker columns, and it may
        /// hold Name, Km, Elev and a PhotoBox with Photo and LogoChip children.
        /// </summary>
        public GameObject mapCardTemplate;
        public TMP_Text pickerTitle;

        [Header("Test FTP (GarvoRiaFtpHudMenu)")]
        /// <summary>Kafel FTP na liście treningów.</summary>
        public GameObject btnFtpTile;
        /// <summary>Widok wstępu testu FTP (wybór protokołu).</summary>
        public GameObject viewFtpIntro;
        public TMP_Text ftpStatusText;
        public Button ftpStartBtn;
        public Image ftpChipFullBg;
        public Image ftpChipLiteBg;
        public TMP_Text ftpChipFullTxt;
        public TMP_Text ftpChipLiteTxt;

        /// <summary>
        /// Plan waiting for a map; set by ShowPicker, cleared by ShowList, and PickMap does nothing
        /// while it is null.
        /// </summary>
        WorkoutDef pendingDef;
        /// <summary>
        /// Id of the workout whose delete dialog opened last; a confirm callback acts only while
        /// this still matches its own workout, so confirming an older dialog later does nothing.
        /// </summary>
        string pendingDeleteId;
        /// <summary>Czas ważności potwierdzenia usunięcia.</summary>
        float pendingDeleteUntil;
        /// <summary>
        /// True while a ride start is in progress; it blocks another PickMap or UiFtpStart and
        /// disables the FTP start button until CoStartWhenReady or the no-download handoff clears
        /// it.
        /// </summary>
        bool starting;
        /// <summary>true = wybór mapy startuje TEST FTP (nie trening).</summary>
        bool pendingFtp;
        /// <summary>Wybrany protokół testu FTP.</summary>
        Ftp.FtpProtocol ftpProto = Ftp.FtpProtocol.Full20;
        /// <summary>Trzeci kafel protokołu — test 20 minut.</summary>
        RectTransform ftpChip20;
        /// <summary>
        /// Background and title of the runtime 20-minute chip, painted by RefreshFtpChips like the
        /// two chips placed in the scene.
        /// </summary>
        Image ftpChip20Bg;
        TMP_Text ftpChip20Txt;

        /// <summary>
        /// Przycisk importu planu ze zdjęcia na liście treningów; widoczny
        /// tylko z prawem `RideConfig.PlanImportForMe` (poza trybem biegowym).
        /// </summary>
        public const string ImportBtnName = "BtnImport";
        /// <summary>Pokaż przycisk importu z pominięciem uprawnienia (debug).</summary>
        public static bool DebugShowImport;
        /// <summary>
        /// Endpoint that UiImportPlan posts to in order to get the import page address.
        /// </summary>
        const string PlanLinkPath = "/ride/plan/link";
        const string ImportLabel = "IMPORT ZE ZDJĘCIA";
        /// <summary>
        /// Limit checked by UiNew: in running mode only own running plans count, otherwise every
        /// cycling workout counts.
        /// </summary>
        const int MaxWorkouts = 20;
        /// <summary>
        /// Created once by EnsureImportButton; stays null without viewList, and the later
        /// import-button steps then return early.
        /// </summary>
        Button btnImport;
        TMP_Text btnImportLbl;
        /// <summary>Własny prostokąt przycisku importu — NIGDY `BtnNew`.</summary>
        RectTransform btnImportRt;
        /// <summary>Po otwarciu strony importu lista jest odpytywana co 10 s,
        /// najwyżej przez 180 s.</summary>
        bool importWaiting;
        /// <summary>
        /// Deadline and next poll time in unscaled seconds, so a changed Time.timeScale does not
        /// stretch or stop the polling.
        /// </summary>
        float importUntil;
        float importNextPoll;
        /// <summary>
        /// Workout count when the import page opened; TickImport takes any larger count as the
        /// imported plan having arrived.
        /// </summary>
        int importCount0;

        /// <summary>
        /// Subscribes to config, browser, store and bridge events, requests the server workout list
        /// and resets to the list view; every subscription has a matching removal in OnDisable, so
        /// a disabled screen receives no callbacks.
        /// </summary>
        void OnEnable()
        {
            // Created before the visibility handler is subscribed, so that handler has a button to
            // show or hide.
            EnsureImportButton();
            RideConfig.Changed += SyncImportVisible;
            BramevelSafari.Dismissed += OnImportPageClosed;
            WorkoutLog.Changed += RefreshList;
            WorkoutBieg.Changed += RefreshList;
            if (bridge != null)
            {
                bridge.OnWpWorkouts += OnWpWorkouts;
                bridge.OnWpWorkoutsSave += OnWpWorkoutsSave;
                // The reply comes back through OnWpWorkouts, which hands the JSON to
                // WorkoutLog.ApplyServer.
                bridge.SendWpWorkouts();
                // gdy rodzina gry = bieganie — katalog biegowy dociąga się przy wejściu
                if (DyscyplinaGry.Bieganie)
                    WorkoutBieg.Pobierz(bridge);
            }
            // Disabling the object stops its coroutines, so a start that was still waiting in
            // CoStartWhenReady could leave this set; it is cleared on every opening.
            starting = false;
            ShowList();
            RefreshList();
        }

        /// <summary>
        /// Removes the handlers added in OnEnable and stops a pending import poll, so polling does
        /// not resume when the screen opens again.
        /// </summary>
        void OnDisable()
        {
            RideConfig.Changed -= SyncImportVisible;
            BramevelSafari.Dismissed -= OnImportPageClosed;
            importWaiting = false;
            WorkoutLog.Changed -= RefreshList;
            WorkoutBieg.Changed -= RefreshList;
            if (bridge != null)
            {
                bridge.OnWpWorkouts -= OnWpWorkouts;
                bridge.OnWpWorkoutsSave -= OnWpWorkoutsSave;
            }
        }

        /// <summary>
        /// A non-empty wkReason means the server list was not used: "auth" shows the
        /// expired-session warning, any other reason the local-list notice. The payload goes to
        /// WorkoutLog.ApplyServer in every case.
        /// </summary>
        void OnWpWorkouts(BridgeMsg m)
        {
            if (statusText != null && !string.IsNullOrEmpty(m.wkReason))
                statusText.text = m.wkReason == "auth"
                    ? "<color=#FF7359>sesja wygasła — zaloguj się ponownie (konto ma jedną aktywną sesję)</color>"
                    : "lista lokalna — brak połączenia z serwerem";
            WorkoutLog.ApplyServer(m.wkJson, bridge);
        }

        /// <summary>
        /// Reports a workout save: green confirmation when wkOk is set, otherwise a local-save note
        /// with the server error, or a no-connection text when the error is empty.
        /// </summary>
        void OnWpWorkoutsSave(BridgeMsg m)
        {
            if (statusText == null) return;
            statusText.text = m.wkOk
                ? "<color=#CAF603>zapisano na koncie Ligi</color>"
                : "zapisano lokalnie — " + (string.IsNullOrEmpty(m.wkError) ? "brak połączenia z serwerem" : m.wkError);
        }

        /// <summary>
        /// Shows list, editor and picker as asked and always hides the FTP intro; UiFtpIntro turns
        /// the intro on after calling this with all three false. The editor object is switched only
        /// when its state differs.
        /// </summary>
        void SetViews(bool list, bool edit, bool picker)
        {
            if (viewList != null) viewList.SetActive(list);
            if (editor != null && editor.gameObject.activeSelf != edit) editor.gameObject.SetActive(edit);
            if (viewPicker != null) viewPicker.SetActive(picker);
            if (viewFtpIntro != null && viewFtpIntro.activeSelf) viewFtpIntro.SetActive(false);
        }

        /// <summary>
        /// Returns to the list view and drops any plan waiting for a map, including a chosen FTP
        /// test.
        /// </summary>
        public void ShowList()
        {
            SetViews(true, false, false);
            pendingDef = null;
            pendingFtp = false;
            bool bieg = DyscyplinaGry.Bieganie;
            // The FTP tile is hidden in running mode and shown in cycling mode; SetActive runs
            // only when the tile state and the mode disagree.
            if (btnFtpTile != null && btnFtpTile.activeSelf == bieg) btnFtpTile.SetActive(!bieg); // FTP tylko rowerowy
            Transform nt = viewList != null ? viewList.transform.Find("BtnNew") : null;
            // Shows the new-workout button again if it was hidden; PlaceImportDesktop positions
            // the import button relative to it.
            if (nt != null && !nt.gameObject.activeSelf) nt.gameObject.SetActive(true);
            SyncImportVisible();
            RefreshList();
        }

        /// <summary>
        /// Opens the editor empty for a new plan unless the limit is reached, in which case only
        /// the status text changes. Example: with 20 cycling workouts stored, 20 &gt;= 20, so the
        /// editor stays closed.
        /// </summary>
        public void UiNew()
        {
            if (DyscyplinaGry.Bieganie)
            {
                // Only own running plans count here, so plans in the grid that are not own do not
                // use up the limit.
                if (WorkoutBieg.Wlasne().Count >= MaxWorkouts)
                {
                    if (statusText != null)
                        statusText.text = "limit " + MaxWorkouts + " własnych treningów biegowych — usuń któryś, żeby dodać nowy";
                    return;
                }
                SetViews(false, true, false);
                if (editor != null) editor.Open(null);
                return;
            }
            if (WorkoutLog.All().Count >= MaxWorkouts)
            {
                if (statusText != null)
                    statusText.text = "limit " + MaxWorkouts + " treningów — usuń któryś, żeby dodać nowy";
                return;
            }
            SetViews(false, true, false);
            if (editor != null) editor.Open(null);
        }

        public void UiClose()
        {
            // Closing goes through the menu toggle rather than disabling this object here.
            if (menu != null) menu.UiToggleWorkouts();
        }

        /// <summary>
        /// Opens the intro with the ramp protocol preselected, then builds the third chip if
        /// needed, stacks the chips, paints the selection, fills the texts and checks ERG; the chip
        /// must exist before it is placed and painted.
        /// </summary>
        public void UiFtpIntro()
        {
            SetViews(false, false, false);
            if (viewFtpIntro != null) viewFtpIntro.SetActive(true);
            // Every opening resets to Full20; the previous protocol choice is not kept.
            ftpProto = Ftp.FtpProtocol.Full20;
            EnsureFtpChip20();
            PlaceFtpChips();
            RefreshFtpChips();
            RefreshFtpTexts();
            RefreshFtpGuards();
            // nieaktualna lista map mogłaby wskazać usuniętą mapę
            if (RouteGate.I != null) RouteGate.I.RefetchIfStale();
        }

        /// <summary>
        /// Chip handler; like the Lite and 20-minute handlers it repaints chips and texts, while
        /// the ERG guard is updated by the next Update because the intro is visible.
        /// </summary>
        public void UiFtpSelectFull()
        {
            ftpProto = Ftp.FtpProtocol.Full20;
            RefreshFtpChips();
            RefreshFtpTexts();
        }

        public void UiFtpSelectLite()
        {
            ftpProto = Ftp.FtpProtocol.Lite7;
            RefreshFtpChips();
            RefreshFtpTexts();
        }

        public void UiFtpSelect20()
        {
            ftpProto = Ftp.FtpProtocol.Twenty;
            RefreshFtpChips();
            RefreshFtpTexts();
        }

        /// <summary>Zaznaczenie kafla protokołu (podświetlony = wybrany).</summary>
        void RefreshFtpChips()
        {
            PaintChip(ftpChipFullBg, ftpChipFullTxt, ftpProto == Ftp.FtpProtocol.Full20);
            PaintChip(ftpChipLiteBg, ftpChipLiteTxt, ftpProto == Ftp.FtpProtocol.Lite7);
            // Before EnsureFtpChip20 has run, this chip's background and title are null and
            // PaintChip skips them.
            PaintChip(ftpChip20Bg, ftpChip20Txt, ftpProto == Ftp.FtpProtocol.Twenty);
        }

        /// <summary>
        /// A selected chip gets the blue background and an almost white subtitle, others the soft
        /// lime background and a muted subtitle; the title color is the same in both states. The
        /// subtitle is child S of the background object.
        /// </summary>
        static void PaintChip(Image bg, TMP_Text title, bool on)
        {
            if (bg != null) bg.color = on ? HudSkin.Blue : HudSkin.LimeSoft;
            if (title != null) title.color = HudSkin.TextHi;
            TMP_Text sub = bg != null ? bg.transform.Find("S")?.GetComponent<TMP_Text>() : null;
            if (sub != null) sub.color = on ? new Color(1f, 1f, 1f, 0.88f) : HudSkin.Muted;
        }

        /// <summary>Trzeci kafel (20 minut) powstaje w runtime jako duplikat
        /// kafla LITE; `LayoutFtpChips` ustawia go w stosie pionowym.</summary>
        void EnsureFtpChip20()
        {
            // Builds once: later calls return because ftpChip20 is set, and nothing is built when
            // the Lite chip is not assigned.
            if (ftpChip20 != null || ftpChipLiteBg == null) return;
            GameObject src = ftpChipLiteBg.gameObject;
            // The clone keeps the Lite chip's look and children; it goes right after Lite among
            // its siblings, and LayoutFtpChips finds it by the name Chip20 and places it third.
            GameObject go = Instantiate(src, src.transform.parent);
            go.name = "Chip20";
            ftpChip20 = (RectTransform)go.transform;
            ftpChip20.SetSiblingIndex(src.transform.GetSiblingIndex() + 1);
            ftpChip20Bg = go.GetComponent<Image>();
            TMP_Text t = go.transform.Find("T")?.GetComponent<TMP_Text>();
            TMP_Text s = go.transform.Find("S")?.GetComponent<TMP_Text>();
            if (t != null) t.text = "20 MINUT";
            if (s != null) s.text = "21 min rozgrzewki · 20 min na maksa bez ERG";
            ftpChip20Txt = t;
            Button b = go.GetComponent<Button>();
            // The click event is replaced rather than extended, so a handler copied from the Lite
            // chip does not also run.
            if (b != null) { b.onClick = new Button.ButtonClickedEvent(); b.onClick.AddListener(UiFtpSelect20); }
            go.SetActive(true);
        }

        /// <summary>
        /// Uses the Full chip's current position and width as the stack origin and width, so the
        /// chips line up under wherever the scene put the first one.
        /// </summary>
        void PlaceFtpChips()
        {
            RectTransform p = ftpChipFullBg != null ? ftpChipFullBg.rectTransform : null;
            if (p == null || viewFtpIntro == null) return;
            LayoutFtpChips(viewFtpIntro.transform, p.anchoredPosition.x, p.anchoredPosition.y,
                p.sizeDelta.x, stack: true);
        }

        /// <summary>Dopasowuje kafle protokołu w widoku FTP: stos pionowy
        /// (`stack`) albo równy podział szerokości w poziomie. Rozmiary
        /// i pozycje ustawiane tylko przy zmianie.</summary>
        public static void LayoutFtpChips(Transform vf, float x0, float y, float inner, bool stack = false)
        {
            if (vf == null) return;
            List<RectTransform> ch = new List<RectTransform>();
            foreach (string nm in new string[] { "ChipFull", "ChipLite", "Chip20" })
            {
                RectTransform c = vf.Find(nm) as RectTransform;
                if (c != null) ch.Add(c);
            }
            if (ch.Count == 0) return;
            // Stacked chips take the full inner width; side by side they share it with 28 px gaps,
            // capped at 392 px each. Example: inner 1000 with three chips gives Floor((1000 - 56)
            // / 3) = 314 px.
            float cw = stack ? inner : Mathf.Min(392f, Mathf.Floor((inner - (ch.Count - 1) * 28f) / ch.Count));
            for (int i = 0; i < ch.Count; i++)
            {
                RectTransform c = ch[i];
                Vector2 csz = new Vector2(cw, c.sizeDelta.y);
                if (c.sizeDelta != csz) c.sizeDelta = csz; // guard przeciw pętli Changed->Relayout->...
                // A stack steps down by each chip's height plus 16 px, a row steps right by width
                // plus 28 px. Example: 120 px chips stacked from y = -200 land at -200, -336 and
                // -472.
                Vector2 cpos = stack
                    ? new Vector2(x0, y - i * (c.sizeDelta.y + 16f))
                    : new Vector2(x0 + i * (cw + 28f), y);
                // A 0.1 px tolerance (0.01 squared) skips writing a nearly identical position,
                // which would only mark the layout dirty again.
                if ((c.anchoredPosition - cpos).sqrMagnitude > 0.01f) c.anchoredPosition = cpos;
                foreach (string nm in new string[] { "T", "S" })
                {
                    TMP_Text lb = c.Find(nm)?.GetComponent<TMP_Text>();
                    if (lb == null) continue;
                    RectTransform lrt = lb.rectTransform;
                    // Labels are 48 px narrower than the chip; the subtitle gets a fixed 44 px
                    // height and wraps, the title keeps its height and stays on one line.
                    Vector2 tsz = new Vector2(cw - 48f, nm == "S" ? 44f : lrt.sizeDelta.y);
                    if (lrt.sizeDelta != tsz) lrt.sizeDelta = tsz;
                    if (nm == "S") { lb.textWrappingMode = TextWrappingModes.Normal; lb.overflowMode = TextOverflowModes.Overflow; }
                    else lb.textWrappingMode = TextWrappingModes.NoWrap;
                }
            }
        }

        /// <summary>Teksty FTP zależne od wybranego protokołu (opis ERG
        /// + info o mapie). Tytuł TEST FTP bez zmian.</summary>
        void RefreshFtpTexts()
        {
            // Labels are looked up by child name under the intro view and written only when their
            // text differs.
            if (viewFtpIntro == null) return;
            Transform root = viewFtpIntro.transform;
            void T(string nm, string s)
            {
                TMP_Text lb = root.Find(nm)?.GetComponent<TMP_Text>();
                if (lb != null && lb.text != s) lb.text = s;
            }
            // Same base FTP as UiFtpStart uses, so the warm-up watts quoted in the text match the
            // plan that will be built.
            int bFtp = Ftp.FtpTest20.BaseFtp(PlayerPrefs.GetFloat("bramevel.ftp", 0f));
            T("H1", "TEST FTP");
            // The 20-minute protocol has its own text set; the two ramp protocols share one set
            // that differs only in the start power and step.
            if (ftpProto == Ftp.FtpProtocol.Twenty)
            {
                T("L1", string.Format(
                    "Rozgrzewka 21 minut w ERG (cele liczone z Twojego FTP {0} W), potem 20 minut WOLNEJ jazdy — bez ERG, jak najmocniej i równym tempem.",
                    bFtp));
                T("L2", "FTP = 95% średniej mocy z tych 20 minut. Po teście 5 minut schłodzenia w ERG.");
                T("L3", "Mapę wybierzesz po kliknięciu — na wolnym odcinku trenażer symuluje teren (biegi działają), więc najlepiej płaska.");
                T("L4", "20 MINUT NA MAKSA — rozłóż siły, nie zaczynaj za mocno.");
                T("MapInfo", "46 MIN · MAPA DOWOLNA (NAJLEPIEJ PŁASKA)");
            }
            else
            {
                bool lite = ftpProto == Ftp.FtpProtocol.Lite7;
                T("L1", lite
                    ? "Rozgrzewka 6 minut, potem rampa: start 50 W i +15 W co minutę — aż do odmowy."
                    : "Rozgrzewka 6 minut, potem rampa: start 100 W i +20 W co minutę — aż do odmowy.");
                T("L2", "FTP = 75% najlepszej minuty. Trenażer sam trzyma waty (ERG) — Ty masz tylko kręcić.");
                T("L3", "Mapę wybierzesz po kliknięciu — ERG trzyma cel niezależnie od terenu, więc teren nie ma znaczenia.");
                T("L4", "TEST WYSIŁKU MAKSYMALNEGO — jedź, aż nie utrzymasz kadencji.");
                T("MapInfo", "DO 39 MIN + 2 MIN SCHŁODZENIA · MAPA DOWOLNA");
            }
            if (ftpStartBtn != null)
            {
                TMP_Text sl = ftpStartBtn.GetComponentInChildren<TMP_Text>(true);
                if (sl != null && sl.text != "WYBIERZ MAPĘ I ZACZNIJ") sl.text = "WYBIERZ MAPĘ I ZACZNIJ";
            }
        }

        /// <summary>
        /// Sets the warning and the start button from the trainer's ERG report: "no" blocks both
        /// ramp protocols, any value other than "yes" only warns for them, and the 20-minute test
        /// is never blocked. A missing bridge counts as an unknown report.
        /// </summary>
        void RefreshFtpGuards()
        {
            bool ok = true;
            string warn = "";
            // bez ERG odpada ramp test, nie 20 minut
            bool needErg = ftpProto != Ftp.FtpProtocol.Twenty;
            string erg = bridge != null ? (bridge.TrainerErg ?? "") : "";
            if (needErg && erg == "no")
            {
                ok = false;
                warn = "<color=#FF7359>Twój trenażer nie wspiera ERG — ramp test niemożliwy; wybierz test 20 MINUT (rozgrzewkę prowadzisz sam wg podpowiedzi na HUD)</color>";
            }
            else if (needErg && erg != "yes")
            {
                warn = "Wsparcie ERG potwierdzi się po połączeniu z trenażerem — bez ERG ramp test przerwie się sam.";
            }
            else if (!needErg && erg == "no")
            {
                warn = "bez ERG rozgrzewkę prowadzisz sam (ZWIĘKSZ / ZMNIEJSZ WATY) — sam test 20 minut i tak jedzie się bez ERG";
            }
            if (ftpStatusText != null) ftpStatusText.text = warn;
            // Stays disabled while a start is already in progress, even when the protocol is
            // allowed.
            if (ftpStartBtn != null) ftpStartBtn.interactable = ok && !starting;
        }

        /// <summary>
        /// Checks ERG only while the intro is visible and runs the import poll every frame;
        /// TickImport returns at once when no import is pending.
        /// </summary>
        void Update()
        {
            // stan ERG odświeżany co klatkę, gdy wstęp testu jest widoczny
            if (viewFtpIntro != null && viewFtpIntro.activeSelf) RefreshFtpGuards();
            TickImport();
        }

        // ===================== przycisk IMPORT =====================

        void LateUpdate()
        {
            // Runs every frame, but PlaceImportDesktop writes only when the button is visible and
            // BtnNew's position or size has changed.
            PlaceImportDesktop();
        }

        /// <summary>Tworzy przycisk importu przez `EventUi.Button` z własną
        /// kotwicą (prawy-górny róg) i rozmiarem `BtnNew`. Ukryty na starcie:
        /// pokazuje go `SyncImportVisible`.</summary>
        void EnsureImportButton()
        {
            // A second OnEnable finds the button already built and returns; without viewList there
            // is nowhere to put it.
            if (btnImport != null || viewList == null) return;
            btnImport = EventUi.Button(viewList.transform, ImportBtnName,
                ImportLabel, EventUi.BtnStyle.Ghost, UiImportPlan, out btnImportLbl);
            btnImportRt = (RectTransform)btnImport.transform;
            btnImportRt.anchorMin = btnImportRt.anchorMax = btnImportRt.pivot = new Vector2(1f, 1f);
            RectTransform addNew = viewList.transform.Find("BtnNew") as RectTransform;
            // Copies BtnNew's size so the two buttons match, with 300 x 56 when BtnNew is absent.
            btnImportRt.sizeDelta = addNew != null ? addNew.sizeDelta : new Vector2(300f, 56f);
            // Starts hidden; the next call shows it from the permission, the debug flag and the
            // mode.
            btnImport.gameObject.SetActive(false);
            SyncImportVisible();
        }

        /// <summary>Prawo do importu planu (albo debug) i tryb rowerowy ->
        /// przycisk widoczny; w przeciwnym razie ukryty.</summary>
        void SyncImportVisible()
        {
            if (btnImport == null) return;
            // Example: with the plan import right in cycling mode, on is true; in running mode it
            // is false even with the right or the debug flag.
            bool on = (DebugShowImport || RideConfig.PlanImportForMe) && !DyscyplinaGry.Bieganie;
            if (btnImport.gameObject.activeSelf == on) return;
            btnImport.gameObject.SetActive(on);
        }

        /// <summary>Ustawia przycisk importu pod `BtnNew`, z jego rozmiarem;
        /// rusza tylko prostokąt przycisku i tylko przy zmianie.</summary>
        void PlaceImportDesktop()
        {
            // Also returns while the button is hidden, so a hidden button is never moved.
            if (btnImportRt == null || !btnImport.gameObject.activeSelf || viewList == null) return;
            RectTransform addNew = viewList.transform.Find("BtnNew") as RectTransform;
            if (addNew == null) return;
            // Target is BtnNew's position lowered by its height plus 10 px; with a matching
            // top-right anchor and pivot this puts the import button 10 px under it. Example:
            // BtnNew at (-40, -30), 56 px tall, gives (-40, -96).
            Vector2 p = new Vector2(addNew.anchoredPosition.x,
                addNew.anchoredPosition.y - addNew.sizeDelta.y - 10f);
            // Returns when already in place, so the rectangle is written only after BtnNew moves
            // or resizes.
            if (btnImportRt.anchoredPosition == p && btnImportRt.sizeDelta == addNew.sizeDelta) return;
            btnImportRt.anchorMin = btnImportRt.anchorMax = btnImportRt.pivot = new Vector2(1f, 1f);
            btnImportRt.sizeDelta = addNew.sizeDelta;
            btnImportRt.anchoredPosition = p;
        }

        /// <summary>
        /// Link reply read by JsonUtility; fields missing from the body stay false or null.
        /// </summary>
        [Serializable] class PlanLinkMsg { public bool ok; public string url; }

        /// <summary>Prosi serwer o link do strony importu planu i otwiera go
        /// w przeglądarce; potem odpytuje listę treningów co 10 s przez
        /// najwyżej 180 s, aż pojawi się nowy trening. Błąd = czytelny
        /// komunikat w `statusText`.</summary>
        public void UiImportPlan()
        {
            if (bridge == null) return;
            // The label shows progress until the reply arrives; the callback restores it on
            // success and failure alike.
            if (btnImportLbl != null) btnImportLbl.text = "OTWIERAM…";
            bridge.SendWpApi("POST", PlanLinkPath, "{}", delegate (int code, string body)
            {
                if (btnImportLbl != null) btnImportLbl.text = ImportLabel;
                PlanLinkMsg pm = null;
                // The body is parsed only for HTTP 200; a parse exception leaves pm null and leads
                // to the failure branch.
                if (code == 200) try { pm = JsonUtility.FromJson<PlanLinkMsg>(body); } catch (Exception) { }
                // Also fails when ok is false, the address is empty, or it does not start with the
                // expected portal prefix, compared ordinally; only then is nothing opened.
                if (pm == null || !pm.ok || string.IsNullOrEmpty(pm.url)
                    || !pm.url.StartsWith("https://ride-portal.example/", StringComparison.Ordinal))
                {
                    // Logs the HTTP code and at most the first 160 characters of the body.
                    Debug.LogWarning("[treningi] import ze zdjęcia: HTTP " + code +
                        " " + (body != null && body.Length > 160 ? body.Substring(0, 160) : body));
                    // 403 means the account has no access yet, 0 means no connection, any other
                    // code gets a generic retry message.
                    if (statusText != null) statusText.text = code == 403
                        ? "import ze zdjęcia nie jest jeszcze dostępny dla Twojego konta"
                        : code == 0 ? "brak połączenia z serwerem — spróbuj jeszcze raz"
                            : "nie udało się otworzyć strony importu — spróbuj jeszcze raz";
                    return;
                }
                Debug.Log("[treningi] import ze zdjęcia: otwieram stronę");
                BramevelSafari.Open(pm.url);
                // Starts the wait: it ends 180 s from now, the first poll is in 10 s, and the
                // current count is the baseline.
                importWaiting = true;
                importUntil = Time.unscaledTime + 180f;
                importNextPoll = Time.unscaledTime + 10f;
                importCount0 = WorkoutLog.All().Count;
                if (statusText != null) statusText.text = "wgraj zrzut albo plik treningu na stronie — trening pojawi się tutaj sam";
            });
        }

        /// <summary>
        /// While waiting: success as soon as the count exceeds the baseline, a silent stop after
        /// the deadline, otherwise a list request every 10 s. The count is checked first, so a plan
        /// brought in by any refresh is reported. Example: opened at t = 100 with 5 workouts, polls
        /// go out near 110, 120 and on until 280, and a count of 6 ends the wait.
        /// </summary>
        void TickImport()
        {
            if (!importWaiting) return;
            if (WorkoutLog.All().Count > importCount0)
            {
                importWaiting = false;
                if (statusText != null) statusText.text = "<color=#CAF603>nowy trening jest na liście</color>";
                return;
            }
            // A timeout leaves the status text as it was.
            if (Time.unscaledTime > importUntil) { importWaiting = false; return; }
            if (Time.unscaledTime < importNextPoll) return;
            importNextPoll = Time.unscaledTime + 10f;
            if (bridge != null) bridge.SendWpWorkouts();
        }

        /// <summary>Powrót ze strony importu = od razu pytanie o listę.</summary>
        void OnImportPageClosed()
        {
            // Only while an import is pending; the next TickImport then compares the count again.
            if (importWaiting && bridge != null) bridge.SendWpWorkouts();
        }

        void OnApplicationFocus(bool focus)
        {
            // Same immediate request when the app regains focus, for a return from a browser
            // outside the app.
            if (focus && importWaiting && bridge != null) bridge.SendWpWorkouts();
        }

        /// <summary>
        /// Builds the test plan for the chosen protocol and opens the picker with it; pendingFtp
        /// then tells PickMap to begin the FTP test instead of arming a workout.
        /// </summary>
        public void UiFtpStart()
        {
            if (starting) return;
            // The base FTP comes from the stored "bramevel.ftp", with 0 when nothing is stored;
            // FtpTest20.BaseFtp turns it into the value used for the plan.
            WorkoutDef def = FtpTestRun.BuildDef(ftpProto,
                Ftp.FtpTest20.BaseFtp(PlayerPrefs.GetFloat("bramevel.ftp", 0f)));
            ShowPicker(def);
            // Set after ShowPicker, which does not reset it; ShowList clears it, so going back to
            // the list cancels the test choice.
            pendingFtp = true;
        }

        /// <summary>
        /// Clones made by RefreshList and BuildCards, destroyed before each rebuild so repeated
        /// refreshes do not pile up copies.
        /// </summary>
        readonly List<GameObject> spawnedRows = new List<GameObject>();
        readonly List<GameObject> spawnedCards = new List<GameObject>();

        /// <summary>
        /// Rebuilds the grid from scratch from the store of the current mode, placing tiles left to
        /// right, top to bottom, in as many columns as fit the scroll view.
        /// </summary>
        void RefreshList()
        {
            if (listContent == null || rowTemplate == null) return;
            foreach (GameObject g in spawnedRows)
                if (g != null) Destroy(g);
            spawnedRows.Clear();
            bool bieg = DyscyplinaGry.Bieganie;
            // Running mode takes its tiles from WorkoutBieg, cycling mode from WorkoutLog.
            List<WorkoutDef> all = bieg ? WorkoutBieg.Lista() : WorkoutLog.All();
            if (emptyText != null) emptyText.SetActive(all.Count == 0);
            RectTransform tmpl = (RectTransform)rowTemplate.transform;
            float CW = tmpl.sizeDelta.x, CH = tmpl.sizeDelta.y;
            float wpInner = ScrollWidth(listContent, 1728f);
            // Counts cells of width plus a 26 px gap, adding one gap because the last column has
            // none; never below 1. Example: 1728 px and 400 px tiles give Floor(1754 / 426) = 4
            // columns.
            int COLS = Mathf.Max(1, Mathf.FloorToInt((wpInner + 26f) / (CW + 26f)));
            for (int i = 0; i < all.Count; i++)
            {
                WorkoutDef def = all[i];
                GameObject row = Instantiate(rowTemplate, listContent);
                row.name = "Row_" + def.id;
                row.SetActive(true);
                RectTransform rt = (RectTransform)row.transform;
                // Tile i goes to column i % COLS and row i / COLS, rows stepping down by height
                // plus 26 px. Example: with 4 columns, tile 5 sits in column 1, row 1.
                rt.anchoredPosition = new Vector2((i % COLS) * (CW + 26f), -(i / COLS) * (CH + 26f));
                spawnedRows.Add(row);

                TMP_Text nm = row.transform.Find("Name")?.GetComponent<TMP_Text>();
                if (nm != null) nm.text = string.IsNullOrEmpty(def.name) ? "Trening" : def.name;
                TMP_Text meta = row.transform.Find("Meta")?.GetComponent<TMP_Text>();
                if (meta != null)
                {
                    int sec = WorkoutMath.TotalSec(def);
                    int n = def.blocks != null ? def.blocks.Length : 0;
                    // Total time, then distance in running mode or the block count in cycling
                    // mode, with BLOK for one and BLOKI otherwise, including zero.
                    meta.text = WorkoutMath.FmtClock(sec) + " · "
                        + (bieg ? WorkoutBieg.FmtKm(WorkoutBieg.DystansKm(def))
                            : n + (n == 1 ? " BLOK" : " BLOKI"));
                }
                FillTileGraph(row.transform.Find("Graph") as RectTransform, def, bieg);
                WorkoutDef d2 = def;
                Button rowBtn = row.GetComponent<Button>();
                if (rowBtn != null)
                {
                    rowBtn.onClick.RemoveAllListeners();
                    // Clicking the tile itself goes straight to the map picker with this plan.
                    rowBtn.onClick.AddListener(() => ShowPicker(d2));
                }
                Button btnEdit = row.transform.Find("BtnEdit")?.GetComponent<Button>();
                if (btnEdit != null)
                {
                    btnEdit.onClick.RemoveAllListeners();
                    btnEdit.onClick.AddListener(() => { SetViews(false, true, false); if (editor != null) editor.Open(d2); });
                    // plan z katalogu = tylko podgląd (edycja/usuwanie = własne plany)
                    bool wlasny = !bieg || WorkoutBieg.JestWlasny(d2);
                    if (btnEdit.gameObject.activeSelf != wlasny) btnEdit.gameObject.SetActive(wlasny);
                }
                Button btnDel = row.transform.Find("BtnDelete")?.GetComponent<Button>();
                if (btnDel != null)
                {
                    btnDel.onClick.RemoveAllListeners();
                    btnDel.onClick.AddListener(() => DeleteClicked(d2, btnDel));
                    bool wlasny = !bieg || WorkoutBieg.JestWlasny(d2);
                    if (btnDel.gameObject.activeSelf != wlasny) btnDel.gameObject.SetActive(wlasny);
                }
                BiegKafle.JedzNaBiegnij(row.transform, bieg);
            }
            // Ceiling division gives the row count; content height is rows times the cell step, at
            // least 60 px so an empty list keeps some area. Example: 9 tiles in 4 columns make 3
            // rows.
            int rows = (all.Count + COLS - 1) / COLS;
            listContent.sizeDelta = new Vector2(listContent.sizeDelta.x, Mathf.Max(60f, rows * (CH + 26f)));
        }

        /// <summary>
        /// Szerokość okna ScrollRect nad `content` do wyliczenia liczby kolumn
        /// siatki: przy rozciągniętych kotwicach w poziomie z `rect.width`,
        /// w przeciwnym razie z `sizeDelta.x`. Brak ScrollRect albo szerokość
        /// do 50 px -> `fallback`.
        /// </summary>
        static float ScrollWidth(RectTransform content, float fallback)
        {
            if (content == null) return fallback;
            ScrollRect sr = content.GetComponentInParent<ScrollRect>(true);
            RectTransform vt = sr != null ? sr.transform as RectTransform : null;
            if (vt == null) return fallback;
            float w = vt.sizeDelta.x;
            // With stretched anchors sizeDelta.x is an offset from the parent rather than a width,
            // so rect.width is used instead.
            if (Mathf.Abs(vt.anchorMin.x - vt.anchorMax.x) > 0.001f) w = vt.rect.width;
            return w > 50f ? w : fallback;
        }

        /// <summary>
        /// Ponowne ułożenie po zmianie skali lub rodzica kontenera: siatka
        /// treningów, karty wyboru mapy, kafle FTP i kreator.
        /// </summary>
        public void Relayout()
        {
            // Does nothing while the screen is inactive, since OnEnable rebuilds anyway; picker
            // cards are rebuilt only with a plan pending.
            if (!isActiveAndEnabled) return;
            RefreshList();
            if (viewPicker != null && viewPicker.activeSelf && pendingDef != null)
                BuildCards();
            if (viewFtpIntro != null && viewFtpIntro.activeSelf)
                PlaceFtpChips();
            if (editor != null && editor.gameObject.activeInHierarchy)
                editor.Relayout();
        }

        /// <summary>
        /// Wykres treningu na kaflu: słupki z klonów `Bar`, szerokość
        /// proporcjonalna do czasu, wysokość do mocy (albo prędkości biegu),
        /// kolor strefy jak w kreatorze. Najwyżej 80 słupków.
        /// </summary>
        static void FillTileGraph(RectTransform graph, WorkoutDef def, bool bieganie = false)
        {
            if (graph == null || def == null) return;
            GameObject barTpl = graph.Find("Bar")?.gameObject;
            if (barTpl == null) return;
            int total = WorkoutMath.TotalSec(def);
            // A zero or negative total gives no graph and keeps the scale below from dividing by
            // zero.
            if (total <= 0) return;
            float W = graph.sizeDelta.x, H = graph.sizeDelta.y;
            // Stored FTP, 200 W when none is saved, used for both the bar height scale and the
            // zone colors.
            float ftp = PlayerPrefs.GetFloat("bramevel.ftp", 200f);
            // skala obejmuje do 2·FTP (co najmniej 400 W); bieganie = stała skala 18 km/h
            float maxKmh = bieganie ? 18f : Mathf.Max(400f, ftp * 2f);
            // Pixels per second, so bars fill the graph width. Example: a 3600 s plan on a 300 px
            // graph gives 1/12 px per second.
            float scale = W / total;
            List<WorkoutStep> steps = WorkoutMath.Flatten(def);
            float x = 0f; int drawn = 0;
            foreach (WorkoutStep s in steps)
            {
                // Steps whose start and end differ are drawn as 6 bars sampled at the middle of
                // each sixth, steady steps as one bar. Example: 100 to 220 over 600 s gives six
                // 100 s bars at 110, 130, up to 210.
                int macro = s.wA != s.wB ? 6 : 1;
                float mdur = (s.t1 - s.t0) / macro;
                for (int m = 0; m < macro; m++)
                {
                    // Stops after 80 bars, so long plans end early on the right instead of being
                    // squeezed.
                    if (drawn >= 80) return;
                    float p = s.wA + (s.wB - s.wA) * ((m + 0.5f) / macro);
                    // bieganie: tempo -> km/h
                    float kmh = bieganie ? WorkoutMath.KmhFromPace(p) : p;
                    // Short steps still get 2 px, and x advances by that widened width.
                    float segW = Mathf.Max(2f, mdur * scale);
                    // Zero maps to 14% of the graph height and the scale maximum to 96%, clamped
                    // to that range. Example: FTP 250 gives a 500 W scale, so 250 W fills 0.14 +
                    // 0.41 = 55%.
                    float barH = Mathf.Clamp(0.14f + 0.82f * (kmh / maxKmh), 0.14f, 0.96f) * H;
                    GameObject go = Instantiate(barTpl, graph);
                    go.SetActive(true);
                    RectTransform rt = (RectTransform)go.transform;
                    rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;
                    // luka 1,5 px między słupkami
                    rt.anchoredPosition = new Vector2(x, 0f);
                    // Width minus 1.5 px leaves the gap, never narrower than 1.5 px.
                    rt.sizeDelta = new Vector2(Mathf.Max(1.5f, segW - 1.5f), barH);
                    Image bi = go.GetComponent<Image>();
                    if (bi != null)
                    {
                        // strefy biegowe z tempa, rowerowe z mocy względem FTP
                        UnityEngine.Color zc = WorkoutEditor.ZoneColors[(bieganie ? WorkoutMath.ZoneOfPace(p) : WorkoutMath.ZoneOf(p, ftp)) - 1];
                        bi.color = new UnityEngine.Color(zc.r, zc.g, zc.b, 0.88f);
                    }
                    x += segW;
                    drawn++;
                }
            }
        }

        /// <summary>
        /// Records which workout is being deleted and asks for confirmation; deletion happens only
        /// in the confirm callback, own running plans through WorkoutBieg with a status report and
        /// all others through WorkoutLog.
        /// </summary>
        void DeleteClicked(WorkoutDef def, Button btn)
        {
            pendingDeleteId = def.id;
            pendingDeleteUntil = Time.unscaledTime + 60f;
            string nm = string.IsNullOrEmpty(def.name) ? "Trening" : def.name;
            InfoModal.Show(
                "Usunąć trening?",
                "„" + nm + "” zniknie z listy i z Twojego konta Ligi. Tej operacji nie da się cofnąć.",
                null, null, "USUŃ", null, null, "ANULUJ",
                delegate
                {
                    if (pendingDeleteId != def.id) return; // w międzyczasie kliknięto inny kosz = no-op
                    // Cleared before deleting, so confirming the same dialog again does nothing.
                    pendingDeleteId = null;
                    if (WorkoutBieg.JestWlasny(def))
                        WorkoutBieg.Usun(def.id, bridge, StatusZapisu); // biegowy plan usuwany przez sync
                    else WorkoutLog.Remove(def.id, bridge);
                },
                null, 0f, true, null, null, true, false);
        }

        /// <summary>Komunikat zapisu planu biegowego do `statusText`.</summary>
        void StatusZapisu(bool ok, string msg)
        {
            // An empty message leaves the status unchanged; success shows in green, failure as
            // plain text.
            if (statusText == null || string.IsNullOrEmpty(msg)) return;
            statusText.text = ok ? "<color=#CAF603>" + msg + "</color>" : msg;
        }

        /// <summary>
        /// Receives the edited plan, sends it to the store for its kind and returns to the list,
        /// which rebuilds the grid.
        /// </summary>
        public void SaveFromEditor(WorkoutDef def)
        {
            if (WorkoutBieg.Jest(def)) // biegowy plan -> WorkoutBieg, nie WorkoutLog
                WorkoutBieg.Zapisz(def, bridge, StatusZapisu);
            else WorkoutLog.Upsert(def, bridge);
            ShowList();
        }

        /// <summary>Esc — cofa do listy treningów albo zamyka ekran.</summary>
        public string EscapeStep()
        {
            // Checks the editor, then the picker, then the FTP intro; any open one returns to the
            // list, and Esc closes the screen only from the list. The returned text names the step
            // taken.
            if (editor != null && editor.gameObject.activeSelf)
            {
                ShowList();
                return "treningi: kreator -> lista";
            }
            if (viewPicker != null && viewPicker.activeSelf)
            {
                ShowList();
                return "treningi: mapy -> lista";
            }
            if (viewFtpIntro != null && viewFtpIntro.activeSelf)
            {
                ShowList();
                return "treningi: test ftp -> lista";
            }
            UiClose();
            return "treningi: zamkniete";
        }

        // --- Wybór mapy ---

        public void ShowPicker(WorkoutDef def)
        {
            // Keeps the plan for PickMap, shows only the picker and sets the subtitle to the plan
            // name, or Test FTP, with its total time before building the cards.
            pendingDef = def;
            SetViews(false, false, true);
            if (pickerTitle != null) pickerTitle.text = "WYBIERZ MAPĘ";
            TMP_Text sub = viewPicker != null ? viewPicker.transform.Find("Sub")?.GetComponent<TMP_Text>() : null;
            if (sub != null) sub.text = (pendingFtp ? "Test FTP" : (string.IsNullOrEmpty(def.name) ? "Trening" : def.name))
                + " · " + WorkoutMath.FmtClock(WorkoutMath.TotalSec(def));
            // odśwież listę map, gdy jest nieaktualna
            if (RouteGate.I != null) RouteGate.I.RefetchIfStale();
            BuildCards();
        }

        void BuildCards()
        {
            // Rebuilds the cards from the route catalog, keeping entries with a route index of 0
            // or more that are not disabled, sorted by route index.
            if (pickerContent == null || mapCardTemplate == null) return;
            foreach (GameObject g in spawnedCards)
                if (g != null) Destroy(g);
            spawnedCards.Clear();
            // Falls back to a catalog on the routes object; a found one is kept in the field for
            // later calls.
            if (catalog == null && routes != null) catalog = routes.GetComponent<RouteCatalog>();
            if (catalog == null || catalog.entries == null) return;
            List<RouteEntry> ready = new List<RouteEntry>();
            foreach (RouteEntry e in catalog.entries)
                if (e != null && e.routeIndex >= 0 && !RouteGate.IsDisabled(e.routeId)) ready.Add(e); // zablokowana mapa nie dostaje kafla
            ready.Sort((a, b) => a.routeIndex.CompareTo(b.routeIndex));
            RectTransform tmpl = (RectTransform)mapCardTemplate.transform;
            float CW = tmpl.sizeDelta.x, CH = tmpl.sizeDelta.y;
            // The fallback width is the content's own width when above 50 px, else 1728 px;
            // columns then use 24 px gaps, against 26 px in the workout grid.
            float wpInner = ScrollWidth(pickerContent, pickerContent.sizeDelta.x > 50f ? pickerContent.sizeDelta.x : 1728f);
            int COLS = Mathf.Max(1, Mathf.FloorToInt((wpInner + 24f) / (CW + 24f)));
            for (int i = 0; i < ready.Count; i++)
            {
                RouteEntry e = ready[i];
                GameObject card = Instantiate(mapCardTemplate, pickerContent);
                card.name = "Map_" + e.routeId;
                card.SetActive(true);
                spawnedCards.Add(card);
                BiegKafle.JedzNaBiegnij(card.transform, DyscyplinaGry.Bieganie);
                RectTransform rt = (RectTransform)card.transform;
                rt.anchoredPosition = new Vector2((i % COLS) * (CW + 24f), -(i / COLS) * (CH + 24f));
                TMP_Text nm = card.transform.Find("Name")?.GetComponent<TMP_Text>();
                if (nm != null) nm.text = e.name;
                TMP_Text km = card.transform.Find("Km")?.GetComponent<TMP_Text>();
                // Distance with at most one decimal and a comma separator, then the climb rounded
                // to metres. Example: 12.34 km and 187.6 m read 12,3 KM · 188 M ↑.
                if (km != null) km.text = e.km.ToString("0.#").Replace('.', ',') + " KM · " + Mathf.RoundToInt(e.elevM) + " M ↑";
                // przewyższenie jest już w linii KM — osobna linia ukryta
                TMP_Text elev = card.transform.Find("Elev")?.GetComponent<TMP_Text>();
                if (elev != null)
                {
                    elev.text = Mathf.RoundToInt(e.elevM) + " M PRZEWYŻSZENIA";
                    if (elev.gameObject.activeSelf) elev.gameObject.SetActive(false); // ukryte, nie niszczone
                }
                RectTransform pb = card.transform.Find("PhotoBox") as RectTransform;
                RawImage photo = pb != null ? pb.Find("Photo")?.GetComponent<RawImage>() : null;
                if (photo != null)
                {
                    // miniaturka: kadr trasy przycięty do proporcji ramki zdjęcia
                    float boxW = Mathf.Abs(pb.anchorMax.x - pb.anchorMin.x) > 0.001f
                        ? CW + pb.sizeDelta.x : pb.sizeDelta.x;
                    // With stretched horizontal anchors the box is the card width plus its
                    // sizeDelta; aspect is width over height, with height at least 1 and aspect at
                    // least 0.1. Example: a fixed 360 x 200 box gives 1.8.
                    float boxA = Mathf.Max(0.1f, boxW / Mathf.Max(1f, pb.sizeDelta.y));
                    // A route snapshot is used first, cropped to the box aspect; otherwise the
                    // route map is cropped, and with neither the photo is hidden.
                    Texture snap = KadryBiegu.Kadr(e);
                    if (snap != null)
                    {
                        photo.texture = snap;
                        photo.uvRect = RouteEntry.CoverUv(snap, boxA);
                        photo.gameObject.SetActive(true);
                    }
                    else if (e.CropMap(boxA, 0.1f, out Texture ct, out Rect uv, out _))
                    {
                        photo.texture = ct;
                        photo.uvRect = uv;
                        photo.gameObject.SetActive(true);
                    }
                    else photo.gameObject.SetActive(false);
                }
                // logo cyklu na kaflu, gdy trasa je ma
                Transform chip = pb != null ? pb.Find("LogoChip") : null;
                if (chip != null)
                {
                    Image logo = chip.Find("Logo")?.GetComponent<Image>();
                    bool has = e.cycleLogo != null && logo != null;
                    if (has) logo.sprite = e.cycleLogo;
                    // The chip shows only when there is both a logo sprite and an image to put it
                    // in.
                    chip.gameObject.SetActive(has);
                }
                // Route index copied for this card's click handler.
                int idx = e.routeIndex;
                Button b = card.GetComponent<Button>();
                if (b != null) { b.onClick.RemoveAllListeners(); b.onClick.AddListener(() => PickMap(idx)); }
            }
            // Scroll przewijany od góry
            ScrollRect sr = pickerContent.GetComponentInParent<ScrollRect>(true);
            if (sr != null)
            {
                int rows = (ready.Count + COLS - 1) / COLS;
                // Rows of card plus gap, minus the trailing gap, plus 8 px, at least one card
                // high; the scroll then returns to the top. Example: 5 cards in 3 columns, 240 px
                // high, give 2 rows and 2 × 264 - 24 + 8 = 512 px.
                float inner = Mathf.Max(CH, rows * (CH + 24f) - 24f + 8f);
                pickerContent.sizeDelta = new Vector2(pickerContent.sizeDelta.x, inner);
                sr.verticalNormalizedPosition = 1f;
            }
        }

        void PickMap(int routeIndex)
        {
            // Ignored while a start is running or with no plan pending; the plan is armed before
            // the route is chosen.
            if (starting || pendingDef == null) return;
            starting = true;
            if (pendingFtp)
                FtpTestRun.Begin(ftpProto); // start TEST FTP po wyborze mapy
            else
                WorkoutRun.Arm(pendingDef); // uzbraja plan treningu
            // The handoff applies only with lazy maps and a valid index, when the map has no
            // bundle, or when the heavy route needs asking and is not already the selected, loaded
            // route.
            if (routes != null && RouteManager.LazyMaps && routes.routeIds != null
                && routeIndex >= 0 && routeIndex < routes.routeIds.Length
                /* brak pakietu mapy albo ciężka trasa do potwierdzenia (i jeszcze
                 * niewczytana) -> wybór bez pobierania, dalej prowadzi menu */
                && (!WorldBundleManager.Available(routes.routeIds[routeIndex])
                    || (CiezkaTrasa.Pytaj(routes.routeIds[routeIndex])
                        && (routes.Selected != routeIndex || !routes.SelectedLoaded))))
            {
                // The plan stays armed and the menu carries the start on, so this screen clears
                // starting and closes itself.
                routes.SelectNoDownload(routeIndex);
                starting = false;
                gameObject.SetActive(false);
                if (menu != null) menu.UiStartWorkoutRide();
                return;
            }
            // Otherwise the route is selected here and the coroutine waits for it before the ride
            // starts.
            if (routes != null) routes.Select(routeIndex);
            StartCoroutine(CoStartWhenReady());
        }

        /// <summary>
        /// Czeka na gotowość mapy (do 40 s, dłużej gdy trwa przełączanie)
        /// i dopiero wtedy przechodzi do jazdy, by jazda nie ruszyła na
        /// poprzedniej trasie. Porażka = rozbrojenie planu i powrót do listy.
        /// </summary>
        IEnumerator CoStartWhenReady()
        {
            // Measures real time, so the wait ignores time scale; it polls each frame until the
            // map is ready, or for 40 s, waiting on past that for as long as the route manager
            // reports switching.
            float t0 = Time.realtimeSinceStartup;
            while (routes != null && (!routes.Ready
                && (Time.realtimeSinceStartup - t0 < 40f || routes.Switching)))
                yield return null;
            // Cleared before either outcome so PickMap and the FTP start button work again.
            starting = false;
            if (routes != null && !routes.Ready)
            {
                // Both are disarmed because PickMap may have armed either a workout or the FTP
                // test.
                WorkoutRun.Disarm();
                FtpTestRun.End(); // nie wolno zostawić uzbrojonego testu FTP
                if (statusText != null) statusText.text = "nie udało się załadować mapy — spróbuj ponownie";
                ShowList();
                yield break;
            }
            // Success closes the screen and lets the menu start the workout ride; with no route
            // manager this path is taken at once.
            gameObject.SetActive(false);
            if (menu != null) menu.UiStartWorkoutRide();
        }
    }
}
