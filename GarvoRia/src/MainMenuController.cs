/*
 * Runs the main menu. The component keeps the player profile and the graphics settings in
 * PlayerPrefs. In OnEnable it subscribes to bridge events for device, account and upload messages
 * and draws that state onto the header, tiles and side panels. Each pairing button sends a pair
 * request and opens a Bluetooth list window, whose rows are rebuilt from bridge list messages; a
 * later device status message closes the window once the chosen device connects. All start buttons
 * lead into StartRideGated, which stops at the first gate that still needs the player (event, ride
 * menu, sensors, height, map download or update, ride options). Most of those prompts call it
 * again when answered, and once every gate passes it fades into UiFreeRideNow, which swaps the
 * menu for the HUD and tells the bridge to start.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.Events;
using UnityEngine.Rendering.Universal;
using GarvoRia.Core;

namespace GarvoRia
{
    /// <summary>
    /// Controller głównego menu: nagłówek gracza, kafle menu (czujniki/profil/treningi/opcje/garaż),
    /// panele prawej strefy (Czujniki/Profil/Opcje/Garaż/Konto/Treningi), parowanie trenażera/HR/sterownika
    /// przez mostek (WebSocket), konto Ligi przez mostek, opcje grafiki (jakość/rozdzielczość/skala/FPS)
    /// i start jazdy albo biegu.
    /// </summary>
    public class MainMenuController : MonoBehaviour
    {
        /// <summary>
        /// menuRoot and hudCanvas are kept in opposite states: ShowMenuNow shows the menu and hides
        /// the HUD, and UiFreeRideNow does the reverse. An active hudCanvas therefore means a ride
        /// is on screen. ShowMenu reads it as "returning from a ride", and OdswiezDyscypline reads
        /// it as a reason to leave the rider model alone.
        /// </summary>
        [Header("Przełączanie menu ↔ jazda")] public GameObject menuRoot;
        public GameObject hudCanvas;
        public CameraRig cameraRig;
        /// <summary>
        /// All pairing, account and start traffic goes through this client. When it is null,
        /// OnEnable subscribes no bridge handlers, and each UI action skips its send while still
        /// updating the local UI.
        /// </summary>
        public BridgeClient bridge;

        // Pamięć konfiguracji (PlayerPrefs)
        public const string KeyName = "bramevel.playerName";
        /// <summary>
        /// Weight is stored in kg as a float, and 0 or a missing key means unset. FTP is read with
        /// a default of 200 in the header and profile fields, so an empty FTP still shows 200 W
        /// there. The profile completeness on the tile reads FTP with a default of 0 instead, so
        /// there it counts as missing.
        /// </summary>
        public const string KeyWeight = "bramevel.weightKg";
        public const string KeyFtp = "bramevel.ftp";
        /// <summary>
        /// Holds "M" or "K". RefreshProfileUi lights the M chip for anything that is not "K",
        /// including an empty value, while the info line shows a dash when the value is empty.
        /// </summary>
        public const string KeyGender = "bramevel.gender";
        public const string KeyClub = "bramevel.club";
        public const string KeyCity = "bramevel.city";
        /// <summary>
        /// Overwritten by every account profile message, with no local editing path in this
        /// component.
        /// </summary>
        public const string KeyPoints = "bramevel.points";
        /// <summary>
        /// Stored in centimetres as a float. RideOpts.WzrostCm turns a raw value into a whole
        /// height, and a result of 0 is what BrakWzrostu and OnWpHeightMsg treat as no valid
        /// height.
        /// </summary>
        public const string KeyHeight = "bramevel.heightCm";
        /// <summary>
        /// Written only from account profile messages, and only when the message carries a
        /// non-empty value.
        /// </summary>
        public const string KeyAvatar = "bramevel.avatarUrl";
        // Opcje jakości (PlayerPrefs)
        public const string KeyQuality = "bramevel.quality";
        /// <summary>
        /// Saved as 0 or 1. ApplySavedGraphics turns any positive value into a vSyncCount of 1.
        /// </summary>
        public const string KeyVsync = "bramevel.vsync";
        /// <summary>
        /// Index into ResOptions, clamped to 0..3 every time it is read, so a stale out-of-range
        /// value falls back to the nearest option.
        /// </summary>
        public const string KeyResIdx = "bramevel.resIdx";
        /// <summary>
        /// Render scale is kept only inside 0.5..1. ApplyRenderScale deletes any other saved value
        /// and uses DefaultRenderScale in its place.
        /// </summary>
        public const string KeyRenderScale = "bramevel.renderScale";
        /// <summary>
        /// Whether this key exists matters, not only its value. Without it, FpsCap applies the
        /// Mac-on-battery rule; once the player picks any chip, even "no limit" (0), the saved
        /// choice wins.
        /// </summary>
        public const string KeyFpsLimit = "bramevel.fpsLimit";
        public const string KeyShowFps = "bramevel.showFps";
        /// <summary>
        /// MigrateGfxPrefs compares this value, read with a default of 1, against GfxVer.
        /// </summary>
        public const string KeyGfxVer = "bramevel.gfxVer"; // wersja jednorazowej migracji ustawień grafiki

        [Header("Nagłówek")] public TMP_Text playerNameText;
        public TMP_Text statsText;

        /// <summary>
        /// Each Toggle method closes most of the other panels when its own panel opens. The profile
        /// and options toggles leave the sensors panel as it is.
        /// </summary>
        [Header("Panele")] public GameObject profilePanel;
        public GameObject optionsPanel;
        public GameObject garagePanel;
        public GameObject workoutsPanel;

        /// <summary>
        /// RefreshRouteChips lights chip A for route 0, C for route 1, E for route 2 and F for
        /// route 3; B and D are always drawn off.
        /// </summary>
        [Header("Wybór mapy (chipy na kaflu FREE RIDE)")] public RouteManager routeManager;
        public Image routeChipA;
        public Image routeChipB;
        public Image routeChipC;
        public Image routeChipD;
        public Image routeChipE;
        public Image routeChipF;

        [Header("Profil")] public TMP_InputField nameInput;
        public TMP_InputField weightInput;
        public TMP_InputField ftpInput;
        public Image genderM, genderK;
        public TMP_Text profileNameText, profileInfoText;

        /// <summary>
        /// Array position equals quality level: 0 low, 1 medium, 2 high, matching ApplyQualityChip.
        /// </summary>
        [Header("Opcje")] public Image[] qualityChips;   // index 0..2
        public Image fullscreenChip;
        public Image vsyncChip;
        /// <summary>
        /// RefreshOptionsUi overwrites the chip labels with the pixel sizes that ResOptions
        /// computes for the current display.
        /// </summary>
        public Image[] resChips;   // 4: pełny / 75% / 2/3 / połowa
        /// <summary>
        /// Positions line up with ScaleVals, and the labels are rewritten as whole percentages.
        /// </summary>
        public Image[] scaleChips; // 4: 100 / 85 / 75 / 50 %
        /// <summary>
        /// Positions line up with FpsVals, where 0 means no frame limit.
        /// </summary>
        public Image[] fpsChips;   // 4: bez limitu / 120 / 60 / 30
        public Image showFpsChip;
        /// <summary>
        /// Shown only while the show-FPS pref is set; the text is refreshed from Update through
        /// UpdateFpsCounter.
        /// </summary>
        public TMP_Text fpsCounter;

        [Header("Konto Ligi")] public GameObject accountPanel;
        public TMP_InputField accLoginInput, accPassInput;
        public TMP_Text accStatusText, accUploadText;
        public GameObject accLoginGroup, accLogoutBtn;
        public TMP_Text profileAccountText;
        /// <summary>
        /// Opened by the underlined link that SetDeleteAccountLink builds below the profile's
        /// account line.
        /// </summary>
        private const string DeleteAccountUrl = "https://account-portal.example/usun-konto/";
        /// <summary>Link "Usuń konto" pod tekstem konta w profilu — tworzony w pierwszym SetDeleteAccountLink.</summary>
        public TMP_Text DeleteAccountLink { get; private set; }

        [Header("Kafle menu v6 (żywy stan na kaflu)")]
        public TMP_Text tileSensorsStatus;
        public Image tileSensorsDot;
        public TMP_Text tileProfileFill;
        /// <summary>
        /// Width is scaled by the profile completeness percentage in RefreshTiles; the height is
        /// kept.
        /// </summary>
        public RectTransform tileProfileBar;
        /// <summary>Szerokość paska profilu przy 100 %, gdy obok nie ma toru "Track".</summary>
        public float tileProfileBarMax = 260f;

        [Header("Menu Blue Race (s139, 2026-09-14)")]
        [Tooltip("Tło menu = statyczny kadr POV trasy startowej (MenuBackdrop/Raw): tekstura z RouteEntry.povImage, uvRect = cover; brak kadru = RawImage wyłączony (granat)")]
        public RawImage backdropRaw;
        /// <summary>
        /// Filled by Initials: up to two first letters of the name's words, or "?" when there are
        /// none.
        /// </summary>
        public TMP_Text playerInitialsText;   // inicjały gracza
        public TMP_Text heroTagText;          // fakty o wybranej trasie albo hasło
        public TMP_Text tileWorkoutsStatus, tileOptionsStatus, tileGarageStatus;
        /// <summary>
        /// Built at runtime by EnsureDyscyplinaButton as a copy of the route-pick button. The two
        /// label fields cache the TMP texts that OdswiezDyscypline rewrites whenever the discipline
        /// changes.
        /// </summary>
        private Button btnDyscyplina;
        private TMP_Text dyscyplinaLbl;
        private TMP_Text jedzLbl;

        [Header("Czujniki (parowanie z gry przez mostek)")] public GameObject sensorsPanel;
        public TMP_Text trainerStatusText, hrStatusText, controllerStatusText;
        public Image simChip;
        public GameObject btListPanel;          // lista urządzeń BT (skan)
        public RectTransform btListRoot;        // Content listy BT
        public GameObject btRowTemplate;        // szablon wiersza listy BT
        public TMP_Text bridgeHint;
        /// <summary>
        /// Status strings come straight from bridge device messages. StatusPl knows "connected",
        /// "connecting" and "reconnecting" and shows anything else, including null, as not
        /// connected.
        /// </summary>
        private string trainerStatus = "disconnected", trainerName = "";
        // Bieżnia biegowa — osobna karta (nie trenażer).
        private string runStatus = "disconnected", runName = "";
        /// <summary>
        /// Read-only views for other screens. Each "connected" check compares the last status
        /// string received in OnDevices.
        /// </summary>
        public bool TrainerConnected { get { return trainerStatus == "connected"; } }
        public bool RunConnected { get { return runStatus == "connected"; } }
        public bool SimOn { get { return simOn; } }
        public bool HrConnected { get { return lastHrStatus == "connected"; } }
        public string TrainerName { get { return trainerName ?? ""; } }
        public bool WpLogged { get { return wpLogged; } }
        /// <summary>
        /// Tracked like the other statuses so ShowSearching and OnDevices can decide when a "kroki"
        /// pairing window has done its job.
        /// </summary>
        private string lastKrokiStatus = "disconnected"; // czujnik kroków — karta KROKI
        /// <summary>
        /// The -999 start value means "never connected", so the 3-second click guard in
        /// PairDebounced cannot trigger before the first real connection.
        /// </summary>
        private float runConnectedAt = -999f;

        /// <summary>
        /// Recomputed on every devices message: true only while the trainer is connected and
        /// reported as kind "SIM". UiToggleSim does not change it directly.
        /// </summary>
        private bool simOn = false;
        private bool wpLogged = false;
        private string wpName = "";
        /// <summary>
        /// Set by ShowSearching and never cleared. It picks the hint text in BtHintTick and the
        /// status that closes the list in OnDevices; an empty value means no pairing has started
        /// yet.
        /// </summary>
        private string pairKind = "";
        private string pendingPair = ""; // mostek niepołączony przy kliknięciu → paruj sam, gdy mostek wstanie
        /// <summary>
        /// Start time of the current search in unscaled seconds. BtHintTick measures its 10-second
        /// and 25-second hint delays from this value or from btConnectingAt.
        /// </summary>
        private float searchStartedAt;
        private bool searchHintShown;
        private bool btConnecting;       // tryb "łączę" w oknie listy
        private float btConnectingAt;
        /// <summary>
        /// Lets OnDevices tell "the device just connected" apart from "the device was already
        /// connected when the window opened".
        /// </summary>
        private bool pairOpenedConnected; // okno otwarte, gdy urządzenie już było połączone
        private string lastHrStatus = "";
        private string lastCtrlStatus = "";
        private string lastCadStatus = "";
        private float ctrlConnectedAt = -999f;
        private float trainerConnectedAt = -999f;
        /// <summary>
        /// OnDevices logs only the first devices message and each change of trainer status, so the
        /// frequent bridge updates do not flood the log.
        /// </summary>
        private bool btLogFirstDevices = true;
        private string btLogLastTrainer = "";

        /// <summary>
        /// btRowCount counts every row placed since the last clear and sets each new row's vertical
        /// position. btListRows counts only the "list:" selector rows, which BtHintTick subtracts
        /// so that group headers do not count as found devices.
        /// </summary>
        private int btRowCount; // liczba wierszy w oknie
        private int btListRows;  // ile z nich to wiersze "list:"
        private string btLastSig = "";         // przebudowa tylko gdy lista zmieniła skład
        /// <summary>
        /// OnBtList drops devices past the 40th, so the list never grows beyond 40 rows.
        /// </summary>
        private const int BtMaxRows = 40;      // twardy strop wierszy
        /// <summary>
        /// Row n is placed at y = -n × 58, so the fourth row (n = 3) sits at -174 and the content
        /// height for 4 rows is 232.
        /// </summary>
        private const float BtRowStep = 58f;   // krok wierszy listy
        private ScrollRect btScroll;           // przewijanie listy (powstaje w EnsureBtScroll)
        private const float BtWheelPx = 72f;   // piksele na ząbek kółka

        /// <summary>
        /// zasilanieT is the next unscaled time a power check may run. zasilanie holds -1 before
        /// the first reading, then 0 on mains and 1 on battery.
        /// </summary>
        private float zasilanieT;
        private int zasilanie = -1;
        /// <summary>
        /// Saved graphics versions below this value make MigrateGfxPrefs wipe the graphics keys
        /// once.
        /// </summary>
        private const int GfxVer = 4;
        /// <summary>
        /// Card transforms are looked up by name the first time KafleDyscypliny runs, then reused.
        /// </summary>
        private Transform kafelCzujniki, kafelProfil, kafelGaraz;
        private const string HeroSlogan = "Jedź. Trenuj. Rywalizuj. Gdziekolwiek jesteś.";
        private const string HeroSloganBieg = "Biegnij. Trenuj. Ten sam świat co kolarze.";
        [Tooltip("s139c: false = stały kadr Textures/menu_bg_ride.png z buildera (Paweł 14.09); true = kadr POV trasy startowej z katalogu")]
        public bool usePovBackdrop;
        /// <summary>
        /// Used when no render scale is saved, when a saved one is out of range, and by the
        /// benchmark preset.
        /// </summary>
        public const float DefaultRenderScale = 0.85f;
        /// <summary>
        /// Route browser and indices to return to when the ride options screen is cancelled. Every
        /// other start path sets zTras back to null, so the return happens only after
        /// UiRideFromRoutes.
        /// </summary>
        private RouteBrowser zTras;
        private int zTrasCi = -1, zTrasIdx = -1;
        /// <summary>
        /// Set once the ride options or ride menu screen has been confirmed, which lets the next
        /// StartRideGated pass skip both screens. It is reset after each start and at the beginning
        /// of every start path.
        /// </summary>
        private bool roConfirmed;
        /// <summary>
        /// True while a map prepare or update coroutine runs. StartRideGated checks it so repeated
        /// clicks do not stack a second preparation or prompt.
        /// </summary>
        private bool mapPromptBusy;
        /// <summary>
        /// Unscaled time until the open-event question stays quiet after "JADĘ SAM"; -1 means it is
        /// not suppressed.
        /// </summary>
        private float eventNagUntil = -1f;
        /// <summary>
        /// Time of the last confirm from ride options or the ride menu. A second confirm within 1.5
        /// s is dropped so a double click cannot start two rides.
        /// </summary>
        private float roGoT = -99f;

        private static readonly Color ChipOnBg = HudSkin.Blue;
        private static readonly Color ChipOffBg = HudSkin.LimeSoft;
        private static readonly Color ChipOnInk = HudSkin.TextHi;
        private static readonly Color ChipOffInk = new Color(1f, 1f, 1f, 0.85f);
        private static readonly Color RChipOnBg = HudSkin.Blue;
        private static readonly Color RChipOffBg = HudSkin.LimeSoft;
        /// <summary>
        /// These are the asset values that quality levels scale from. -1 means they have not been
        /// captured yet. They are filled before the first scene loads, or on the first
        /// ApplyQualityChip on mobile, and are not re-read after that, so repeated chip changes
        /// never compound.
        /// </summary>
        private static float baseShadowDist = -1f;
        private static int baseMsaa = 2;
        private static float baseLod = 1f;
        /// <summary>
        /// The last applied quality level, which is forced to 0 on mobile whatever was requested.
        /// </summary>
        public static int CurrentChip { get; private set; } = 1;
        /// <summary>
        /// Cache for DomyslnaJakosc; -1 means the GPU has not been checked yet.
        /// </summary>
        private static int domyslnaJakosc = -1;
        /// <summary>
        /// Index-aligned with scaleChips and fpsChips. The Ui* handlers clamp their argument into
        /// these arrays before indexing.
        /// </summary>
        private static readonly float[] ScaleVals = { 1f, 0.85f, 0.75f, 0.5f };
        private static readonly int[] FpsVals = { 0, 120, 60, 30 };

        /// <summary>
        /// Paints the chip background and its first child text (inactive children included) with
        /// the on or off colours; a null chip is ignored.
        /// </summary>
        static void SetChip(Image chip, bool on)
        {
            if (chip == null) return;
            chip.color = on ? ChipOnBg : ChipOffBg;
            TMP_Text tx = chip.GetComponentInChildren<TMP_Text>(true);
            if (tx != null) tx.color = on ? ChipOnInk : ChipOffInk;
        }

        /// <summary>
        /// Order matters here. Saved graphics are applied before RefreshOptionsUi, which shows the
        /// live vSyncCount and fullscreen state rather than the prefs. The two test flags start
        /// their coroutines on routeManager, so those keep running if this menu object is
        /// deactivated later.
        /// </summary>
        void Start()
        {
            Debug.Log(string.Format("[tla] zdjęcia tła przyciemnione: {0} (jasność {1:0.##})", UiTla.PrzyciemnijWszystkie(), 0.6f));
            ApplySavedGraphics();
            RefreshHeader();
            RefreshProfileUi();
            RefreshOptionsUi();
            RefreshRouteChips();
            ShowMenu();
            LogInputDevices();
            // The sensors panel starts open because a connected trainer or treadmill is the first
            // gate StartRideGated checks.
            if (sensorsPanel != null) sensorsPanel.SetActive(true);
            StartCoroutine(CoDyscyplinaNaStarcie());
            if (routeManager != null && System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-garvoria-lazytest") >= 0)
                routeManager.StartCoroutine(CoLazyTest());
            if (routeManager != null && System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-garvoria-updatetest") >= 0)
                routeManager.StartCoroutine(CoUpdateTest());
        }

        /// <summary>
        /// Command-line diagnostic. It waits up to 40 s for a pending map update, logs and captures
        /// the state before and after CoUpdateLoadedMap, then quits. Sizes in the log use integer
        /// division, so 5,500,000 bytes prints as 5 MB.
        /// </summary>
        IEnumerator CoUpdateTest()
        {
            string dir = BramevelPlatforma.Dane;
            float t0 = Time.realtimeSinceStartup;
            while ((!routeManager.Ready || routeManager.PendingUpdate == null) && Time.realtimeSinceStartup - t0 < 40f)
                yield return null;
            MapDownloader.MapEntry upd = routeManager.PendingUpdate;
            string id = upd != null ? upd.id : "?";
            Debug.Log(string.Format("[updatetest] 1 po starcie: Ready={0} pending={1} ", routeManager.Ready,
                    upd != null ? id + " " + (upd.size / 1048576L).ToString() + " MB" : "BRAK")
                + string.Format("open={0}", upd != null && WorldBundleManager.IsOpen(id)));
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "update-1-start.png"));
            // With no update after the wait, the run quits after a single screenshot instead of
            // hanging.
            if (upd == null)
            {
                Debug.Log("[updatetest] KONIEC (brak aktualizacji do pobrania)");
                yield return new WaitForSecondsRealtime(1f);
                Application.Quit();
                yield break;
            }
            bool ok = false;
            float t1 = Time.realtimeSinceStartup;
            yield return routeManager.CoUpdateLoadedMap(r => { ok = r; });
            Debug.Log(string.Format("[updatetest] 2 po aktualizacji: ok={0} SelectedLoaded={1} Ready={2} ", ok, routeManager.SelectedLoaded, routeManager.Ready)
                + string.Format("open={0} pending={1} w {2:F0} s", WorldBundleManager.IsOpen(id), routeManager.PendingUpdate != null, Time.realtimeSinceStartup - t1));
            yield return new WaitForSecondsRealtime(2f);
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "update-2-loaded.png"));
            yield return new WaitForSecondsRealtime(1f);
            Debug.Log("[updatetest] KONIEC");
            Application.Quit();
        }

        /// <summary>
        /// Subscriptions here are undone one-for-one in OnDisable, so re-enabling the menu never
        /// doubles a handler. The device-change handler is also removed before it is added, which
        /// keeps it single even if the two calls ever get out of step. Everything after the early
        /// return needs the bridge.
        /// </summary>
        void OnEnable()
        {
            Canvas canvas = GetComponentInParent<Canvas>();
            MenuSkin.Apply(canvas != null ? canvas.rootCanvas.transform : transform);
            RefreshBackdrop();
            RefreshHeroTag();
            RefreshTiles();
            EnsureDyscyplinaButton();
            OdswiezDyscypline();
            DyscyplinaGry.Changed += OdswiezDyscypline;
            RideConfig.Changed += OdswiezDyscypline;
            RideLog.Changed += RefreshHeader;
            // Runs on every enable because panels built since the last pass may have added
            // Selectables with navigation on.
            DisableUiNavigation();
            MenuGlowne2.Dopilnuj(this);
            EkranyNowe.Dopilnuj(this);
            InputSystem.onDeviceChange -= OnInputDeviceChange;
            InputSystem.onDeviceChange += OnInputDeviceChange;
            if (bridge == null) return;
            bridge.OnDevices += OnDevices;
            bridge.OnBtList += OnBtList;
            bridge.OnConnectionChanged += OnBridgeConn;
            bridge.OnWpAuth += OnWpAuth;
            bridge.OnWpProfile += OnWpProfileMsg;
            bridge.OnWpHeight += OnWpHeightMsg;
            bridge.OnWpStats += OnWpStatsMsg;
            bridge.OnWpResult += OnWpResult;
        }

        /// <summary>
        /// Mirrors OnEnable exactly; bridge handlers are removed only when a bridge is assigned,
        /// just as they were added only then.
        /// </summary>
        void OnDisable()
        {
            InputSystem.onDeviceChange -= OnInputDeviceChange;
            DyscyplinaGry.Changed -= OdswiezDyscypline;
            RideConfig.Changed -= OdswiezDyscypline;
            RideLog.Changed -= RefreshHeader;
            if (bridge == null) return;
            bridge.OnDevices -= OnDevices;
            bridge.OnBtList -= OnBtList;
            bridge.OnConnectionChanged -= OnBridgeConn;
            bridge.OnWpAuth -= OnWpAuth;
            bridge.OnWpProfile -= OnWpProfileMsg;
            bridge.OnWpHeight -= OnWpHeightMsg;
            bridge.OnWpStats -= OnWpStatsMsg;
            bridge.OnWpResult -= OnWpResult;
        }

        /// <summary>Owija listę BT w ScrollRect z pionowym paskiem (raz, przy pierwszym użyciu):
        /// okno przejmuje kotwice i rozmiar Content, Content rośnie z liczbą wierszy,
        /// pasek leży 8 px za prawą krawędzią okna i chowa się, gdy nie ma czego przewijać.</summary>
        void EnsureBtScroll()
        {
            // Runs once: after the first call btScroll is set, and later calls return at once. The
            // Content's parent must be a RectTransform, because both the viewport and the
            // scrollbar are placed in its coordinates.
            if (btScroll != null || btListRoot == null) return;
            RectTransform root = btListRoot.parent as RectTransform;
            if (root == null) return;
            RectTransform content = btListRoot;
            // The viewport takes the Content's old place and size. RectMask2D clips rows outside
            // it. The transparent Image keeps it a raycast target, so wheel and drag events over
            // empty space still reach the ScrollRect.
            GameObject goS = new GameObject("BtScroll",
                typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.RectMask2D));
            RectTransform sc = (RectTransform)goS.transform;
            sc.SetParent(root, false);
            sc.SetSiblingIndex(content.GetSiblingIndex());              // okno na miejscu listy
            sc.anchorMin = content.anchorMin;
            sc.anchorMax = content.anchorMax;
            sc.pivot = content.pivot;
            sc.anchoredPosition = content.anchoredPosition;
            sc.sizeDelta = content.sizeDelta;
            goS.GetComponent<UnityEngine.UI.Image>().color = new Color(0, 0, 0, 0); // przezroczyste tło okna
            // Reparenting with worldPositionStays false keeps the local values, which are then
            // replaced so the Content hangs from the viewport's top edge.
            content.SetParent(sc, false);
            // Content przyklejony do góry okna, wysokość = wiersze
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            // Content height follows the row count. For example, 5 existing rows give 290 px, and
            // AddBtRow and ClearBtRows keep it in step afterwards.
            content.sizeDelta = new Vector2(0f, btRowCount * BtRowStep);
            ScrollRect sr = goS.AddComponent<ScrollRect>();
            sr.viewport = sc;
            sr.content = content;
            sr.horizontal = false;
            sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Clamped;          // bez gumy
            sr.inertia = true;
            sr.decelerationRate = 0.135f;
            // czułość kółka: BtWheelPx na ząbek, niezależnie od skali modułu wejścia
            float unitsPerTick = 1f;
            EventSystem es = EventSystem.current;
            InputSystemUIInputModule m = es != null ? es.GetComponent<InputSystemUIInputModule>() : null;
            // Wheel sensitivity is divided by the input module's per-tick delta, so one wheel
            // notch scrolls 72 px whatever that scale is. If the module reports 2 units per notch,
            // sensitivity becomes 36. A missing module or a delta near zero keeps the divisor at
            // 1.
            if (m != null && Mathf.Abs(m.scrollDeltaPerTick) > 0.01f)
                unitsPerTick = Mathf.Abs(m.scrollDeltaPerTick);
            sr.scrollSensitivity = BtWheelPx / unitsPerTick;
            GameObject goBar = new GameObject("BtScrollbar", typeof(RectTransform),
                typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.Scrollbar));
            RectTransform bar = (RectTransform)goBar.transform;
            bar.SetParent(root, false);
            bar.anchorMin = bar.anchorMax = sc.anchorMin;
            bar.pivot = new Vector2(0f, 1f);   // lewa góra paska = prawy górny róg okna
            // Places the bar's top-left corner at the viewport's top-right corner plus 8 px. For a
            // viewport with pivot (0.5, 0.5), position (0, 0) and size 400×300, this gives x = 200
            // + 8 = 208 and y = 150. The bar is as tall as the viewport.
            bar.anchoredPosition = new Vector2(
                sc.anchoredPosition.x + sc.sizeDelta.x * (1f - sc.pivot.x) + 8f, // 8 = luz od okna
                sc.anchoredPosition.y + sc.sizeDelta.y * (1f - sc.pivot.y));
            bar.sizeDelta = new Vector2(14f, sc.sizeDelta.y);
            goBar.GetComponent<UnityEngine.UI.Image>().color = new Color(0f, 0f, 0f, 0f);

            // Tor/kciuk: 4 px, jasny granat / lime
            BtBar("Track", bar, HudSkin.Line, false);
            // The sliding area fills the bar, and the Handle fills the area; the Scrollbar then
            // resizes the Handle to the visible share of the list.
            GameObject goArea = new GameObject("SlidingArea", typeof(RectTransform));
            RectTransform area = (RectTransform)goArea.transform;
            area.SetParent(bar, false);
            area.anchorMin = Vector2.zero; area.anchorMax = Vector2.one;
            area.offsetMin = Vector2.zero; area.offsetMax = Vector2.zero;
            GameObject goHandle = new GameObject("Handle", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            RectTransform handle = (RectTransform)goHandle.transform;
            handle.SetParent(area, false);
            handle.anchorMin = Vector2.zero; handle.anchorMax = Vector2.one;
            handle.offsetMin = Vector2.zero; handle.offsetMax = Vector2.zero;
            // The visible thumb is the 4 px "Thumb" child made by BtBar, which is also the
            // Scrollbar's target graphic.
            goHandle.GetComponent<UnityEngine.UI.Image>().color = new Color(0f, 0f, 0f, 0f); // tylko rozmiar uchwytu
            Image hSpr = BtBar("Thumb", handle, HudSkin.Lime, true);
            Scrollbar sb = goBar.GetComponent<Scrollbar>();
            sb.handleRect = handle;
            sb.targetGraphic = hSpr;
            // BottomToTop matches the ScrollRect's vertical value, where 1 is the top of the list.
            sb.direction = Scrollbar.Direction.BottomToTop;
            sb.transition = Selectable.Transition.None;
            Navigation nav = sb.navigation; nav.mode = Navigation.Mode.None; sb.navigation = nav; // gamepad nie biega po pasku
            sr.verticalScrollbar = sb;
            // AutoHide hides the bar while all rows fit inside the viewport.
            sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            btScroll = sr;
            Debug.Log("[bt] lista urządzeń: okno z przewijaniem (do " + BtMaxRows + " pozycji)");
        }

        /// <summary>Pionowa kreska 4 px na środku rodzica (tor albo kciuk paska).</summary>
        static Image BtBar(string name, RectTransform parent, Color col, bool raycast)
        {
            // Anchors stretch the strip over the parent's full height at its horizontal centre,
            // and the 4 px width comes from sizeDelta.x. Only the thumb is a raycast target, so
            // clicks on the track fall through to the bar.
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(UnityEngine.UI.Image));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = new Vector2(0.5f, 0f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(4f, 0f);
            rt.anchoredPosition = Vector2.zero;
            Image img = go.GetComponent<Image>();
            img.color = col;
            img.raycastTarget = raycast;
            return img;
        }

        /// <summary>Lista nowa / powrót do listy / wyczyszczona — znowu u góry.</summary>
        void BtScrollTop()
        {
            // StopMovement cancels leftover inertia so the list does not drift after the reset.
            // Because the Content's pivot and anchors are at the top, a zero position puts the
            // first row in view.
            if (btScroll == null) return;
            btScroll.StopMovement();
            btListRoot.anchoredPosition = Vector2.zero;
        }

        /// <summary>Tekst przycisku wiersza wg id: puste → "ZAMKNIJ", action:disconnect: → "ROZŁĄCZ",
        /// action: → "OK", settings: → "OTWÓRZ"; urządzenie → null (tekst szablonu zostaje).</summary>
        static string BtRowAct(string id)
        {
            // Checks run from most to least specific: "action:disconnect:" has to come before
            // "action:", or disconnect rows would read "OK".
            if (string.IsNullOrEmpty(id)) return "ZAMKNIJ";
            if (id.StartsWith("action:disconnect:", System.StringComparison.Ordinal)) return "ROZŁĄCZ";
            if (id.StartsWith("action:", System.StringComparison.Ordinal)) return "OK";
            if (id.StartsWith("settings:", System.StringComparison.Ordinal)) return "OTWÓRZ";
            return null;
        }

        /// <summary>
        /// Removes every row except the template. The loop runs backwards over the children.
        /// Destroy takes effect at the end of the frame, so removed rows still count in childCount
        /// until then; new rows are placed by btRowCount, which starts again from zero here.
        /// </summary>
        void ClearBtRows()
        {
            EnsureBtScroll();
            btRowCount = 0;
            btListRows = 0;
            for (int i = btListRoot.childCount - 1; i >= 0; i--)
            {
                GameObject child = btListRoot.GetChild(i).gameObject;
                if (child != btRowTemplate) Destroy(child);
            }
            if (btScroll != null) btListRoot.sizeDelta = new Vector2(btListRoot.sizeDelta.x, 0f);
        }

        /// <summary>
        /// Clones the template under the list root. The text is cleaned of symbols the font cannot
        /// draw. A row with no click handler is non-interactable and hides its "Act" label;
        /// otherwise the label takes the given act text, or keeps the template's when act is null.
        /// </summary>
        void AddBtRow(string text, UnityEngine.Events.UnityAction onClick, string act = null)
        {
            EnsureBtScroll();
            GameObject go = Instantiate<GameObject>(btRowTemplate, btListRoot);
            go.SetActive(true);
            TMP_Text tx = go.GetComponentInChildren<TMP_Text>(true);
            if (tx != null) tx.text = text.Replace("⏳ ", "").Replace("⚠ ", "UWAGA: ").Replace("✓ ", "").Replace("✕ ", "").Replace("⚙ ", ""); // znaki bez glifu w foncie
            Button b = go.GetComponent<Button>();
            if (b != null)
            {
                // Keyboard and gamepad navigation is turned off per row, because rows created
                // after DisableUiNavigation are not covered by it.
                Navigation n = b.navigation; n.mode = Navigation.Mode.None; b.navigation = n;
                if (onClick != null) b.onClick.AddListener(onClick);
                else b.interactable = false;
            }
            // napis akcji wiersza: ukryty bez kliknięcia, inaczej podmieniony na act
            Transform actT = go.transform.Find("Act");
            if (actT != null)
            {
                if (onClick == null) actT.gameObject.SetActive(false);
                else if (act != null)
                {
                    TMP_Text at = actT.GetComponent<TMP_Text>();
                    if (at != null) at.text = act;
                }
            }
            // wiersze idą w dół co BtRowStep
            ((RectTransform)go.transform).anchoredPosition = new Vector2(0f, -btRowCount * BtRowStep);
            // Each row goes below the previous one. The third row (btRowCount 2 before the
            // increment) lands at y = -116, and the Content then grows to 174 px.
            btRowCount++;
            if (btScroll != null) btListRoot.sizeDelta = new Vector2(btListRoot.sizeDelta.x, btRowCount * BtRowStep);
        }

        /// <summary>Podpowiedź przy braku wyników (BLE potrafi szukać kilkadziesiąt sekund) i gdy łączenie trwa bardzo długo.</summary>
        void BtHintTick()
        {
            // Called every frame from Update. It adds at most one set of hint rows per search or
            // connection attempt: once searchHintShown is true it does nothing until
            // ShowSearching, OnBtList or a device click clears the flag.
            if (btListPanel == null || !btListPanel.activeSelf || searchHintShown) return;
            if (btConnecting)
            {
                // While connecting, the hint waits 25 s from the device click and then adds two
                // rows without click handlers.
                if (Time.unscaledTime - btConnectingAt > 25f)
                {
                    searchHintShown = true;
                    AddBtRow("⏳ Trwa to dłużej niż zwykle (próby do ~40 s)…", null);
                    AddBtRow("Jak nie ruszy — wyłącz i włącz Bluetooth w systemie.", null);
                }
                return;
            }
            // Counts only rows that are not "list:" selectors. A list holding only two group
            // selector rows therefore still counts as "nothing found", and after 10 s with a
            // pairing started, a kind-specific hint is added.
            if (btRowCount - btListRows == 0 && pairKind != "" && (Time.unscaledTime - searchStartedAt) > 10f)
            {
                searchHintShown = true;
                AddBtRow(
                    pairKind == "controller"
                        ? "⏳ Nie widzę pilota — wciśnij dowolny jego przycisk."
                        : (pairKind == "hr"
                            ? "⏳ Nie widzę pulsometru — załóż pas i zwilż elektrody."
                            : (pairKind == "run"
                                ? "⏳ Nie widzę bieżni ani czujnika — włącz bieżnię, zegarek w trybie Virtual Run albo zrób kilka kroków z czujnikiem."
                                : (pairKind == "kroki"
                                    ? "⏳ Nie widzę czujnika kroków. Zrób kilka kroków z czujnikiem na bucie, załóż pas albo włącz Virtual Run na zegarku."
                                    : "⏳ Nie widzę urządzeń — obudź trenażer (zakręć korbą)."))),
                    null);
                AddBtRow("Nadal nic? Wyłącz i włącz Bluetooth w systemie.", null);
            }
        }
        /// <summary>Linia konta w profilu — "biegi" albo "jazdy" wg dyscypliny.</summary>
        void UstawTekstKontaProfilu()
        {
            // The text depends on both the login state and the discipline, so it is rebuilt from
            // OnWpAuth and from OdswiezDyscypline.
            if (profileAccountText == null) return;
            string teksty = DyscyplinaGry.Bieganie ? "biegi" : "jazdy";
            profileAccountText.text = wpLogged
                ? "<color=#CAF603>" + wpName + "</color> — ukończone " + teksty + " zapisują się na Twoim koncie"
                : "niezalogowany — zaloguj się, a " + teksty + " będą zapisywać się na Twoim koncie";
        }

        /// <summary>
        /// Every auth message updates the status line, the login and logout controls, the profile
        /// account text and the delete link. A successful login also requests the account profile
        /// and header stats, and those answers arrive in OnWpProfileMsg and OnWpStatsMsg.
        /// </summary>
        void OnWpAuth(BridgeMsg m)
        {
            wpLogged = m.logged;
            wpName = m.displayName ?? "";
            Jezyk.Chron(wpName);   // the account's name stays whole in English beside the profile's account line
            // zapamiętane userId konta: zmiana konta czyści dane poprzedniego
            if (m.logged && m.userId > 0)
            {
                // The saved id defaults to 0, so the first login on a machine also counts as a
                // change. Any change tells the ride log and the ride config to drop data belonging
                // to the previous account.
                bool userChanged = PlayerPrefs.GetInt("bramevel.userId", 0) != m.userId;
                PlayerPrefs.SetInt("bramevel.userId", m.userId);
                PlayerPrefs.Save();
                if (userChanged) RideLog.NotifyUserChanged();
                if (userChanged) RideConfig.UserChanged();
            }
            // An error message takes the place of the status line and is shown even when the
            // logged flag is set.
            if (!string.IsNullOrEmpty(m.error)) SetAccStatus("<color=#FF7359>" + m.error + "</color>");
            else SetAccStatus(wpLogged ? "<color=#CAF603>zalogowano: " + wpName + "</color>" : "niezalogowany");
            if (accLoginGroup != null) accLoginGroup.SetActive(!wpLogged);
            if (accLogoutBtn != null) accLogoutBtn.SetActive(wpLogged);
            UstawTekstKontaProfilu();
            SetDeleteAccountLink(wpLogged);
            // The password field is cleared only after a successful login, so a failed attempt
            // keeps what was typed.
            if (wpLogged && accPassInput != null) accPassInput.text = "";
            // nazwę z konta do menu tylko gdy gracz nie wpisał własnej
            if (wpLogged && string.IsNullOrEmpty(PlayerPrefs.GetString(KeyName, "")) && !string.IsNullOrEmpty(wpName))
            {
                PlayerPrefs.SetString(KeyName, wpName);
                PlayerPrefs.Save();
                RefreshHeader();
                RefreshProfileUi();
            }
            // profil z konta nadpisuje lokalny
            if (wpLogged && bridge != null) bridge.SendWpProfileGet();
            // statystyki do nagłówka
            if (wpLogged && bridge != null) bridge.SendWpStats();
        }
        /// <summary>
        /// Header stats come from the server copy held by RideLog, which raises RideLog.Changed;
        /// OnEnable subscribed RefreshHeader to that event.
        /// </summary>
        void OnWpStatsMsg(BridgeMsg m) { RideLog.ApplyServer(m); }
        /// <summary>
        /// The name and the gender are written only when non-empty, so a blank account value keeps
        /// the local one. Club and city are always overwritten, with null becoming empty, and
        /// points are always overwritten. Weight and FTP are written only when positive.
        /// genderChanged is computed before the gender is stored, so it compares against the old
        /// value.
        /// </summary>
        void OnWpProfileMsg(BridgeMsg m)
        {
            if (!string.IsNullOrEmpty(m.profileName)) PlayerPrefs.SetString(KeyName, m.profileName);
            bool genderChanged = !string.IsNullOrEmpty(m.profileGender)
                && m.profileGender != PlayerPrefs.GetString(KeyGender, "");
            if (!string.IsNullOrEmpty(m.profileGender)) PlayerPrefs.SetString(KeyGender, m.profileGender);
            PlayerPrefs.SetString(KeyClub, m.profileClub ?? "");
            PlayerPrefs.SetString(KeyCity, m.profileCity ?? "");
            PlayerPrefs.SetInt(KeyPoints, m.profilePoints);
            // Unlike OnWpHeightMsg, this writes the normalised height even when it comes out as 0,
            // which BrakWzrostu then reads as "no height".
            PlayerPrefs.SetFloat(KeyHeight, RideOpts.WzrostCm(m.profileHeight));
            if (!string.IsNullOrEmpty(m.profileAvatar)) PlayerPrefs.SetString(KeyAvatar, m.profileAvatar);
            if (m.profileWeight > 0f) PlayerPrefs.SetFloat(KeyWeight, m.profileWeight);
            if (m.profileFtp > 0f) PlayerPrefs.SetFloat(KeyFtp, m.profileFtp);
            PlayerPrefs.Save();
            RefreshHeader();
            RefreshProfileUi();
            // zmiana płci w profilu — sylwetka gracza od razu, bez restartu
            if (genderChanged && GarageController.Current != null)
                GarageController.Current.OdswiezGracza();
        }

        // Wzrost z konta: brak odpowiedzi albo 0 nie nadpisuje zapisanego wzrostu.
        void OnWpHeightMsg(BridgeMsg m)
        {
            // A null message, a message without ok, or a height that normalises to 0 leaves the
            // saved height as it is.
            int h = m != null && m.ok ? RideOpts.WzrostCm(m.profileHeight) : 0;
            if (h == 0) return;
            PlayerPrefs.SetFloat(KeyHeight, h);
            PlayerPrefs.Save();
            RefreshProfileUi();
        }

        /// <summary>Brak wzrostu blokuje start, gdy:
        /// (1) konto wymaga wzrostu (RideConfig.WzrostWymagany),
        /// (2) ekran opcji jazdy nie jest pominięty (RideOptionsScreen.Bypass),
        /// (3) PlayerPrefs nie ma poprawnego wzrostu.</summary>
        public static bool BrakWzrostu
        {
            // The saved height is read with a default of 0, so a missing key counts as no height
            // whenever the first two conditions hold.
            get
            {
                if (!RideConfig.WzrostWymagany) return false;
                if (RideOptionsScreen.Bypass) return false;
                return RideOpts.WzrostCm(PlayerPrefs.GetFloat(KeyHeight, 0f)) == 0;
            }
        }

        /// <summary>
        /// Sets RideOpts.OwnCda from the saved weight and height, but only when the account
        /// requires a height; otherwise it is 0. The log line appears only when the value actually
        /// changes (difference above 1e-9). StartRideGated calls this right after
        /// SaveProfileFields, so the weight just typed is used.
        /// </summary>
        public static void OdswiezWlasneCda()
        {
            float kg = PlayerPrefs.GetFloat(KeyWeight, 0f);
            double cdaProfilu = RideConfig.WzrostWymagany
                ? RideOpts.SylwetkaCdaJazdy(kg, PlayerPrefs.GetFloat(KeyHeight, 0f))
                : 0d;
            if (System.Math.Abs(cdaProfilu - RideOpts.OwnCda) > 1e-9)
                Debug.Log("[opcje] opór z sylwetki: "
                    + (cdaProfilu > 0d
                        ? "CdA " + cdaProfilu.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)
                          + " (" + RideOpts.KgJazdy(kg).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
                          + " kg" + (kg > 0f ? "" : " bez wagi w profilu")
                          + ", " + PlayerPrefs.GetFloat(KeyHeight, 0f).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " cm)"
                        : "brak (0,35)"));
            RideOpts.OwnCda = cdaProfilu;
        }

        void SetAccStatus(string s) { if (accStatusText != null) accStatusText.text = s; }

        /// <summary>
        /// Turns an upload result into the account panel's last-ride line. Success is split into
        /// new and already saved (dedup). Failures are matched on the reason code: "queued",
        /// "auth", "not_logged", and anything else, which shows the error text or, failing that,
        /// the reason.
        /// </summary>
        void OnWpResult(BridgeMsg m)
        {
            string s;
            if (m.ok)
                s = m.dedup ? "ostatnia jazda: była już zapisana \u2713" : "ostatnia jazda: zapisana na koncie Ligi \u2713";
            else if (m.reason == "queued")
                s = "ostatnia jazda: w kolejce — wyśle się, gdy wróci internet";
            else if (m.reason == "auth")
                s = "<color=#FF7359>sesja wygasła — zaloguj się ponownie</color>";
            else if (m.reason == "not_logged")
                s = "jazda zapisana lokalnie — zaloguj się, by zapisywać na koncie Ligi";
            else
                s = "<color=#FF7359>wysyłka nieudana: " + (string.IsNullOrEmpty(m.error) ? m.reason : m.error) + "</color>";
            if (accUploadText != null) accUploadText.text = s;
            Debug.Log("[GarvoRia] wynik → Bramevel: " + s);
        }

        /// <summary>
        /// With no account panel assigned, the button opens the sensors panel instead. On open, the
        /// profile is saved only if its panel was showing, a fresh account status is requested, and
        /// the panel moves to the last sibling position so it draws above its siblings.
        /// </summary>
        public void UiToggleAccount()
        {
            if (accountPanel == null) { UiToggleSensors(); return; }
            bool open = !accountPanel.activeSelf;
            if (open)
            {
                if (profilePanel != null && profilePanel.activeSelf) { SaveProfileFields(); profilePanel.SetActive(false); }
                if (optionsPanel != null) optionsPanel.SetActive(false);
                if (garagePanel != null) garagePanel.SetActive(false);
                if (sensorsPanel != null) sensorsPanel.SetActive(false);
                if (bridge != null) bridge.SendWpStatus();   // świeży status konta
                accountPanel.transform.SetAsLastSibling();
            }
            accountPanel.SetActive(open);
        }

        public void UiAccountLogin()
        {
            // Checks the bridge socket first, because login runs through it. The login text is
            // trimmed and the password is sent exactly as typed.
            if (bridge == null || !bridge.Connected) { SetAccStatus("<color=#FF7359>brak połączenia z oknem GarvoRia — uruchom grę skrótem z Pulpitu</color>"); return; }
            string log = accLoginInput != null ? accLoginInput.text.Trim() : "";
            string pass = accPassInput != null ? accPassInput.text : "";
            if (log.Length == 0 || pass.Length == 0) { SetAccStatus("<color=#FF7359>podaj login i hasło</color>"); return; }
            SetAccStatus("logowanie…");
            bridge.SendWpLogin(log, pass);
        }

        public void UiAccountLogout()
        {
            if (bridge != null) bridge.SendWpLogout();
        }

        // ---- Parowanie przez mostek (czujniki + sterownik) ----
        public void UiToggleSensors()
        {
            // Opening this panel closes profile, options, garage and account and asks for account
            // status. Closing it also hides the Bluetooth list window.
            if (sensorsPanel == null) return;
            bool open = !sensorsPanel.activeSelf;
            if (open)
            {
                // jeden duży panel naraz: zamknij pozostałe
                if (profilePanel != null) profilePanel.SetActive(false);
                if (optionsPanel != null) optionsPanel.SetActive(false);
                if (garagePanel != null) garagePanel.SetActive(false);
                if (accountPanel != null) accountPanel.SetActive(false);
            }
            sensorsPanel.SetActive(open);
            if (open && bridge != null) bridge.SendWpStatus();
            if (!open && btListPanel != null) btListPanel.SetActive(false);
        }
        public void UiPairTrainer()
        {
            // The same click guard is used for the trainer, controller and run buttons. The HR,
            // cadence and steps buttons have no guard.
            if (PairDebounced("trainer", trainerStatus, trainerConnectedAt)) return;
            Debug.Log("[bt] t=" + Time.realtimeSinceStartup.ToString("F1") + "s klik POLACZ trainer "
                + "(WS=" + (bridge != null && bridge.Connected) + ") " + InputSnapshot());
            if (bridge != null) bridge.SendPair("trainer");
            ShowSearching("trainer");
        }
        public void UiPairHr()
        {
            if (bridge != null) bridge.SendPair("hr");
            ShowSearching("hr");
        }
        public void UiPairController()
        {
            if (PairDebounced("controller", lastCtrlStatus, ctrlConnectedAt)) return;
            Debug.Log("[ui] pair controller (t=" + Time.realtimeSinceStartup.ToString("F1")
                + "s): " + InputSnapshot());
            if (bridge != null) bridge.SendPair("controller");
            ShowSearching("controller");
        }
        /// <summary>Parowanie bieżni — osobny stan połączenia.</summary>
        public void UiPairRun()
        {
            // Uses runStatus, which is separate from the trainer's status, so a connected
            // treadmill does not block trainer pairing or the reverse.
            if (PairDebounced("run", runStatus, runConnectedAt)) return;
            Debug.Log("[ui] pair run (t=" + Time.realtimeSinceStartup.ToString("F1")
                + "s): " + InputSnapshot());
            if (bridge != null) bridge.SendPair("run");
            ShowSearching("run");
        }
        /// <summary>Ignoruje klik "Połącz" w ciągu 3 s od połączenia tego urządzenia.</summary>
        /// <param name="kind">Rodzaj parowania (do logu).</param>
        /// <param name="status">Bieżący status tego połączenia.</param>
        /// <param name="connectedAt">Kiedy ostatnio przeszło w connected.</param>
        /// <returns>true gdy klik ma zostać zignorowany.</returns>
        private bool PairDebounced(string kind, string status, float connectedAt)
        {
            // A click is ignored only while the device is connected and less than 3 s have passed.
            // For example, connected at 100.0 s and clicked at 101.2 s (1.2 s) is ignored, while a
            // click at 103.5 s goes through.
            if (status != "connected" || Time.unscaledTime - connectedAt >= 3f) return false;
            Debug.Log("[ui] pair " + kind + " ZIGNOROWANY: "
                + (Time.unscaledTime - connectedAt).ToString("F1") + " s po połączeniu ("
                + InputSnapshot() + ")");
            return true;
        }

        /// <summary>Stan wejścia w chwili kliknięcia "Połącz": mysz, klawiatura, pad, dotyk, pióro,
        /// ostatnio aktywne urządzenie i zaznaczony element UI.</summary>
        /// <returns>Jedna linia do logu.</returns>
        static string InputSnapshot()
        {
            // Wrapped in try/catch so a failure while building the log line can never break the
            // pairing click. The last active device is the one with the largest lastUpdateTime.
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                Mouse ms = Mouse.current;
                Keyboard kb = Keyboard.current;
                Gamepad gp = Gamepad.current;
                Touchscreen ts = Touchscreen.current;
                Pen pen = Pen.current;
                sb.Append("myszL=").Append(ms != null && ms.leftButton.isPressed ? 1 : 0);
                sb.Append(" enter/spacja=").Append(kb != null && (kb.enterKey.isPressed || kb.numpadEnterKey.isPressed || kb.spaceKey.isPressed) ? 1 : 0);
                sb.Append(" padA=").Append(gp != null && gp.buttonSouth.isPressed ? 1 : 0);
                sb.Append(" dotyk=").Append(ts != null && ts.primaryTouch.press.isPressed ? 1 : 0);
                sb.Append(" pióro=").Append(pen != null && pen.tip.isPressed ? 1 : 0);
                InputDevice last = null;
                double lastT = -1;
                foreach (InputDevice d in InputSystem.devices)
                    if (d.lastUpdateTime > lastT) { lastT = d.lastUpdateTime; last = d; }
                sb.Append(" ostatnio-aktywne=").Append(last != null ? last.displayName + " [" + last.layout + "]" : "?");
                EventSystem es = EventSystem.current;
                GameObject sel = es != null ? es.currentSelectedGameObject : null;
                sb.Append(" zaznaczony=").Append(sel != null ? sel.name : "-");
                return sb.ToString();
            }
            catch (System.Exception e) { return "błąd: " + e.Message; }
        }

        // Nawigacja klawiatura/pad wyłączona na wszystkich Selectable w scenie (także nieaktywnych).
        void DisableUiNavigation()
        {
            // Finds every Selectable in the scene, inactive ones included, and switches its
            // navigation to None. The count in the log includes only elements that were actually
            // changed.
            int n = 0;
            Selectable[] all = Object.FindObjectsByType<Selectable>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (Selectable s in all)
            {
                Navigation nav = s.navigation;
                if (nav.mode != Navigation.Mode.None)
                {
                    nav.mode = Navigation.Mode.None;
                    s.navigation = nav;
                    n++;
                }
            }
            if (n > 0) Debug.Log("[ui] nawigacja klawiatura/pad wyłączona na " + n + " elementach UI");
        }

        /// <summary>Lista urządzeń wejściowych na starcie menu (do logu).</summary>
        void LogInputDevices()
        {
            // Logs each device's display name and layout once, when the menu starts.
            System.Text.StringBuilder sb = new System.Text.StringBuilder("[ui] urządzenia wejściowe: ");
            foreach (InputDevice d in InputSystem.devices)
                sb.Append(d.displayName).Append(" [").Append(d.layout).Append("] ");
            Debug.Log(sb.ToString());
        }

        void OnInputDeviceChange(InputDevice d, InputDeviceChange c)
        {
            Debug.Log("[ui] urządzenie wejściowe " + c + ": " + d.displayName + " [" + d.layout + "]");
        }

        public void UiPairCadence()
        {
            if (bridge != null) bridge.SendPair("cadence");
            ShowSearching("cadence");
        }
        /// <summary>Parowanie czujnika kroków — karta KROKI.</summary>
        public void UiPairKroki()
        {
            // Debug-logs the input state like the trainer and run buttons, but has no click guard.
            Debug.Log("[ui] pair kroki (t=" + Time.realtimeSinceStartup.ToString("F1")
                + "s): " + InputSnapshot());
            if (bridge != null) bridge.SendPair("kroki");
            ShowSearching("kroki");
        }
        /// <summary>
        /// Resets all per-search state before the window opens, so hints and the list signature
        /// start fresh. pairOpenedConnected records whether the chosen kind was already connected,
        /// with the trainer as the fallback for unknown kinds. pendingPair is set only when a
        /// bridge exists but its socket is down; OnBridgeConn then sends the pair request once it
        /// connects.
        /// </summary>
        void ShowSearching(string kind)
        {
            pairKind = kind;
            searchStartedAt = Time.unscaledTime;
            searchHintShown = false;
            btConnecting = false;
            btLastSig = "";
            string cur = kind == "hr" ? lastHrStatus : (kind == "controller" ? lastCtrlStatus
                : (kind == "cadence" ? lastCadStatus : (kind == "run" ? runStatus : (kind == "kroki" ? lastKrokiStatus : trainerStatus))));
            pairOpenedConnected = (cur == "connected");
            pendingPair = (bridge != null && !bridge.Connected) ? kind : ""; // mostek niepołączony → paruj po połączeniu
            if (btListPanel != null) btListPanel.SetActive(true);
            if (btListRoot != null) { ClearBtRows(); BtScrollTop(); }
        }
        /// <summary>
        /// Only asks the bridge to flip sim mode. simOn and the sim chip change when the next
        /// devices message reports the new trainer kind.
        /// </summary>
        public void UiToggleSim()
        {
            if (bridge != null) bridge.SendSimMode(!simOn);
        }
        public void UiBtCancel()
        {
            // pendingPair is cleared so that a later bridge reconnect does not restart the pairing
            // that was just cancelled.
            btConnecting = false;
            pendingPair = "";
            if (bridge != null) bridge.SendBtSelect(""); // anuluj skan/wybór
            if (btListPanel != null) btListPanel.SetActive(false);
        }

        /// <summary>
        /// The pending pair is re-sent only if the list window is still open, and the search clock
        /// restarts so the "nothing found" hint again waits 10 s. Any successful connect clears
        /// pendingPair, even when the window was closed.
        /// </summary>
        void OnBridgeConn(bool connected)
        {
            Debug.Log("[bt] t=" + Time.realtimeSinceStartup.ToString("F1") + "s WS mostka: "
                + (connected ? "POLACZONY" : "zerwany") + (pendingPair != "" ? " (ponawiam pair '" + pendingPair + "')" : ""));
            if (bridgeHint != null)
                bridgeHint.text = connected ? "" : "Okno „GarvoRia (czujniki)” nie działa — uruchom grę skrótem z Pulpitu";
            // "Połącz" kliknięte przy niepołączonym mostku — parowanie rusza samo, gdy mostek się połączy
            if (connected && pendingPair != "" && bridge != null && btListPanel != null && btListPanel.activeSelf)
            { bridge.SendPair(pendingPair); searchStartedAt = Time.unscaledTime; } // szukanie od nowa -> podpowiedź znów za 10 s
            if (connected) pendingPair = "";
        }

        /// <summary>
        /// Anything other than the three known states, null included, shows as not connected.
        /// </summary>
        static string StatusPl(string st)
        {
            if (st == "connected") return "<color=#CAF603>połączono</color>";
            if (st == "connecting") return "łączenie…";
            if (st == "reconnecting") return "ponowne łączenie…";
            return "niepołączony";
        }
        /// <summary>
        /// Gear-control status of the trainer as a suffix for the trainer line. Unknown codes, null
        /// included, add nothing.
        /// </summary>
        static string GearsPl(string ctrl)
        {
            switch (ctrl)
            {
                case "ok": return " · <color=#CAF603>biegi OK</color>";
                case "init": return " · biegi: łączenie…";
                case "err": return " · <color=#FF6B57>biegi: błąd</color>";
                case "brak": return " · <color=#FF6B57>bez biegów</color>";
                default: return "";
            }
        }

        /// <summary>
        /// Stores every status, with null becoming "disconnected", and keeps the previous
        /// controller, trainer and run values, so connection times are stamped only on the change
        /// into "connected". Those times feed PairDebounced. The tiles and the sim chip are
        /// refreshed at the end of every message.
        /// </summary>
        void OnDevices(BridgeMsg m)
        {
            if (btLogFirstDevices || (m.trainerStatus ?? "") != btLogLastTrainer)
            {
                Debug.Log("[bt] t=" + Time.realtimeSinceStartup.ToString("F1") + "s devices: trainer=" + m.trainerStatus
                    + " (pierwsze=" + btLogFirstDevices + ", modal=" + (btListPanel != null && btListPanel.activeSelf)
                    + ", btConnecting=" + btConnecting + ", pairKind=" + pairKind + ")");
                btLogFirstDevices = false;
                btLogLastTrainer = m.trainerStatus ?? "";
            }
            string prevCtrl = lastCtrlStatus;
            string prevTrainer = trainerStatus;
            trainerStatus = m.trainerStatus ?? "disconnected";
            trainerName = m.trainerName ?? "";
            lastHrStatus = m.hrStatus ?? "disconnected";
            lastCtrlStatus = m.controllerStatus ?? "disconnected";
            lastCadStatus = m.cadenceStatus ?? "disconnected";
            string prevRun = runStatus;
            runStatus = m.runStatus ?? "disconnected";
            runName = m.runName ?? "";
            lastKrokiStatus = m.krokiStatus ?? "disconnected";
            if (runStatus == "connected" && prevRun != "connected") runConnectedAt = Time.unscaledTime;
            if (lastCtrlStatus == "connected" && prevCtrl != "connected") ctrlConnectedAt = Time.unscaledTime;
            if (trainerStatus == "connected" && prevTrainer != "connected") trainerConnectedAt = Time.unscaledTime;
            // Sim mode counts only while the trainer is connected, so a disconnected sim trainer
            // leaves simOn false.
            simOn = m.trainerKind == "SIM" && trainerStatus == "connected";
            if (trainerStatusText != null)
                trainerStatusText.text = trainerStatus == "connected"
                    ? ("<color=#CAF603>" + (string.IsNullOrEmpty(m.trainerName) ? "połączono" : m.trainerName) + "</color> · " + m.trainerKind + GearsPl(m.trainerCtrl))
                    : StatusPl(trainerStatus);
            if (hrStatusText != null)
                hrStatusText.text = m.hrStatus == "connected"
                    ? ("<color=#CAF603>" + (string.IsNullOrEmpty(m.hrName) ? "połączono" : m.hrName) + "</color>")
                    : StatusPl(m.hrStatus ?? "disconnected");
            if (controllerStatusText != null)
                controllerStatusText.text = ControllerPl(m);
            // okno listy zamyka się samo, gdy parowane urządzenie się połączy
            // (nie gdy okno otwarto przy już połączonym urządzeniu i nic nie wybrano)
            if (btListPanel != null && btListPanel.activeSelf && pairKind != "")
            {
                // Reads the raw message fields, not the null-mapped copies. A null status simply
                // does not equal "connected".
                string cur = pairKind == "hr" ? m.hrStatus
                    : (pairKind == "controller" ? m.controllerStatus
                    : (pairKind == "cadence" ? m.cadenceStatus
                    : (pairKind == "run" ? m.runStatus
                    : (pairKind == "kroki" ? m.krokiStatus
                    : m.trainerStatus))));
                // The window closes when the paired kind reports connected and either a device row
                // was clicked or the device was not connected when the window opened. If a trainer
                // was already connected and the window was opened only to browse, it stays open
                // until a row is chosen.
                if (cur == "connected" && (btConnecting || !pairOpenedConnected))
                {
                    Debug.Log("[bt] t=" + Time.realtimeSinceStartup.ToString("F1") + "s modal ZAMKNIETY (st=connected, "
                        + "btConnecting=" + btConnecting + ", openedConnected=" + pairOpenedConnected + ")");
                    btConnecting = false;
                    pendingPair = "";
                    btListPanel.SetActive(false);
                }
            }

            RefreshTiles();
            SetChip(simChip, simOn);
        }

        /// <summary>Opis stanu sterownika (pilota) na karcie czujników.</summary>
        static string ControllerPl(BridgeMsg m)
        {
            // Checks in order: a "pilot śpi" hint while reconnecting, any other non-connected
            // state, a connected but silent controller, and finally the full line with name,
            // model, battery (only if above 0), button count and hint.
            if (m.controllerStatus == "reconnecting" && (m.controllerHint ?? "").StartsWith("pilot śpi"))
                return StatusPl("reconnecting") + "\n<size=80%><color=#FF6B57>" + m.controllerHint + "</color></size>";
            if (m.controllerStatus != "connected")
                return StatusPl(m.controllerStatus ?? "disconnected");
            if (m.controllerMute)
                return "<color=#FF6B57>pilot milczy</color> — firmware w Zwift Companion albo Click v2";
            string name = string.IsNullOrEmpty(m.controllerName) ? "połączono" : m.controllerName;
            string model = string.IsNullOrEmpty(m.controllerModel) ? "" : " · " + m.controllerModel;
            string bat = (m.controllerBattery > 0) ? string.Format(" · {0}%", m.controllerBattery) : "";
            string hint = string.IsNullOrEmpty(m.controllerHint) ? "" : "\n<size=80%><color=#FF6B57>" + m.controllerHint + "</color></size>";
            string btn = (m.controllerButtons > 0)
                ? string.Format(" · <color=#CAF603>działa</color> ({0}× bieg)", m.controllerButtons)
                : " · połączony, naciśnij manetkę";
            // The extra unlock hint appears only for the "Click v2" model, when no button press
            // has been counted and no other hint is already shown.
            if (m.controllerButtons <= 0 && m.controllerModel == "Click v2" && hint.Length == 0)
                hint = "\n<size=80%>nie reaguje? CZUJNIKI → ODBLOKUJ ZWIFT CLICK V2</size>";
            return "<color=#CAF603>" + name + "</color>" + model + bat + btn + hint;
        }

        /// <summary>
        /// Rows are rebuilt only when the set of id|name pairs differs from the last one, when the
        /// list is empty, or while connecting. Every rebuild clears the search hint and shows the
        /// window again, even if the player had closed it.
        /// </summary>
        void OnBtList(BridgeMsg m)
        {
            // mostek wysyła listę często — przebudowa tylko gdy zmienił się skład urządzeń
            if (btListPanel == null || btListRoot == null || btRowTemplate == null) return;
            System.Text.StringBuilder sig = new System.Text.StringBuilder();
            if (m.devices != null)
                foreach (BtDevice d in m.devices) sig.Append(d.deviceId).Append('|').Append(d.deviceName).Append(';');
            string sigStr = sig.ToString();
            // The bridge repeats identical lists often; for example, two messages with the same
            // three devices rebuild once.
            if (sigStr == btLastSig && btRowCount > 0 && !btConnecting) return;
            btLastSig = sigStr;
            Debug.Log("[bt] t=" + Time.realtimeSinceStartup.ToString("F1") + "s btlist: " + (m.devices != null ? m.devices.Length : 0)
                + " urzadzen (btConnecting=" + btConnecting + ")");
            // While a device connection is under way, only a list that contains an entry with an
            // empty id (the searching row) ends the "connecting" state; any other list is ignored
            // so the connecting row stays.
            if (btConnecting && m.devices != null) // w trakcie łączenia lista wraca tylko z wierszem bez id
            {
                bool searching = false;
                foreach (BtDevice d in m.devices) if (string.IsNullOrEmpty(d.deviceId)) { searching = true; break; }
                if (!searching) return;
            }
            btListPanel.SetActive(true);
            btConnecting = false;
            searchHintShown = false;
            ClearBtRows();
            if (m.devices == null) return;
            // Entries past BtMaxRows are dropped, so at most 40 rows exist.
            for (int i = 0; i < m.devices.Length && i < BtMaxRows; i++)
            {
                BtDevice d = m.devices[i];
                string id = d.deviceId, name = d.deviceName;
                // "list:" ids regroup the list on the bridge side. Clicking one keeps the window
                // open and scrolls back to the top, and its action label reads "POKAŻ".
                bool listSel = id != null && id.StartsWith("list:", System.StringComparison.Ordinal);
                if (listSel) btListRows++;
                // id, name and listSel are declared inside the loop, so each row's closure keeps
                // its own values.
                AddBtRow(name, () =>
                {
                    if (bridge != null) bridge.SendBtSelect(id);
                    if (listSel) { BtScrollTop(); return; } // lista przegrupowana → na górę, okno zostaje otwarte
                    if (string.IsNullOrEmpty(id) || id.StartsWith("settings:", System.StringComparison.Ordinal)
                        || id.StartsWith("action:", System.StringComparison.Ordinal))
                    { btListPanel.SetActive(false); return; } // zamknij / ustawienia systemowe / akcja
                    // urządzenie kliknięte → "łączę", czekaj na connected
                    ClearBtRows();
                    BtScrollTop();
                    // Long names are cut to 26 characters plus an ellipsis; a 30-character name
                    // keeps its first 26.
                    string shortName = (name != null && name.Length > 26) ? name.Substring(0, 26) + "…" : name;
                    Jezyk.Chron(shortName);   // the device's name stays whole in English, as its own row does
                    AddBtRow("⏳ ŁĄCZĘ Z " + shortName + "…", null);
                    btConnecting = true;
                    btConnectingAt = Time.unscaledTime;
                    searchHintShown = false;
                }, listSel ? "POKAŻ" : BtRowAct(id));
            }
        }

        // ---------------- Kafle, tło, hasło ----------------

        /// <summary>Żywy stan na kaflach menu: czujniki, treningi, garaż i wypełnienie profilu.</summary>
        void RefreshTiles()
        {
            // In running mode the card reports the treadmill or run sensor; in riding mode it
            // reports the trainer, and shows "SYMULATOR" as the name while sim mode is on.
            if (tileSensorsStatus != null)
            {
                bool bieg = DyscyplinaGry.Bieganie;
                bool anyConn = bieg ? runStatus == "connected" : trainerStatus == "connected";
                string nm = bieg ? runName.ToUpperInvariant()
                    : (simOn ? "SYMULATOR" : trainerName.ToUpperInvariant());
                tileSensorsStatus.text = anyConn
                    ? (nm.Length > 0 ? "POŁĄCZONO · " + nm : "POŁĄCZONO")
                    : (bieg ? "BRAK BIEŻNI" : "BRAK POŁĄCZENIA");
                ((Graphic)tileSensorsStatus).color = anyConn ? HudSkin.Lime : HudSkin.Muted;
                if (tileSensorsDot != null)
                    ((Graphic)tileSensorsDot).color = anyConn ? HudSkin.Lime : HudSkin.Muted;
            }
            if (tileWorkoutsStatus != null)
            {
                // liczba zapisanych treningów z WorkoutLog
                int workoutsCount = 0;
                // Any exception while reading the workout log leaves the count at 0, and the tile
                // then shows the new-workout text.
                try { workoutsCount = WorkoutLog.All().Count; } catch { }
                tileWorkoutsStatus.text = DyscyplinaGry.Bieganie
                    ? (WorkoutsPl(WorkoutBieg.Lista().Count) + " biegowych · CELE TEMPA")
                    : (workoutsCount > 0 ? WorkoutsPl(workoutsCount) + " · TEST FTP"
                        : "TEST FTP · NOWY TRENING");
            }
            if (tileGarageStatus != null)
                tileGarageStatus.text = DyscyplinaGry.Bieganie ? "STRÓJ · BUTY · OKULARY · NA GŁOWĘ" : "STRÓJ · KASK · RAMA · KOŁA";
            KafleDyscypliny(DyscyplinaGry.Bieganie);
            if (tileProfileFill == null && tileProfileBar == null) return;
            // procent = wypełnienie profilu (imię/waga/FTP/płeć, /4)
            int filled = 0;
            // Completeness counts four fields (name, weight above 0, FTP above 0, gender), each
            // worth a quarter. Name and weight alone give 2 of 4, so 50%.
            if (!string.IsNullOrEmpty(PlayerPrefs.GetString(KeyName, ""))) filled++;
            float tileW = PlayerPrefs.GetFloat(KeyWeight, 0f);
            float tileFtp = PlayerPrefs.GetFloat(KeyFtp, 0f);
            if (tileW > 0f) filled++;
            if (tileFtp > 0f) filled++;
            if (!string.IsNullOrEmpty(PlayerPrefs.GetString(KeyGender, ""))) filled++;
            int pct = Mathf.RoundToInt(filled * 100f / 4f);
            // At 100% the tile shows the values themselves: weight only when running, and FTP plus
            // weight when riding.
            if (tileProfileFill != null)
                tileProfileFill.text = pct >= 100
                    ? (DyscyplinaGry.Bieganie
                        ? (tileW.ToString("0") + " kg")
                        : ("FTP " + tileFtp.ToString("0") + " W · " + tileW.ToString("0") + " kg"))
                    : ("UZUPEŁNIJ PROFIL · " + pct + "\u00A0%"); // NBSP przed %
            if (tileProfileBar != null)
            {
                // szerokość paska = szerokość toru "Track" obok (albo tileProfileBarMax) × %
                RectTransform track = tileProfileBar.parent != null
                    ? tileProfileBar.parent.Find("Track") as RectTransform : null;
                // Full width comes from the neighbouring "Track" when it is wider than 1 px,
                // otherwise from tileProfileBarMax. A 300 px track at 75% gives a 225 px bar.
                float maxW = (track != null && track.sizeDelta.x > 1f) ? track.sizeDelta.x : tileProfileBarMax;
                tileProfileBar.sizeDelta = new Vector2(maxW * pct / 100f, tileProfileBar.sizeDelta.y);
            }
        }

        /// <summary>Zdjęcia, tytuł i ikona kafli oraz tło menu wg dyscypliny (jazda/bieganie).</summary>
        void KafleDyscypliny(bool bieg)
        {
            // Each call swaps the photos of the sensors, profile and garage cards and the menu
            // background for the running or riding versions. The garage card also gets a running
            // title and icon.
            if (menuRoot == null) return;
            Transform root = menuRoot.transform;
            if (kafelCzujniki == null) kafelCzujniki = EventUi.FindDeep(root, "CardCzujniki");
            if (kafelProfil == null) kafelProfil = EventUi.FindDeep(root, "CardProfil");
            if (kafelGaraz == null) kafelGaraz = EventUi.FindDeep(root, "CardGaraz");
            BiegKafle.Zdjecie(kafelCzujniki, "czujniki_bieg", bieg);
            BiegKafle.Zdjecie(kafelProfil, "profil_bieg", bieg);
            BiegKafle.Zdjecie(kafelGaraz, "garderoba", bieg);
            // tło menu (rodzic MenuBackdrop/Raw) — wersja biegowa
            if (backdropRaw != null && backdropRaw.transform.parent != null)
                BiegKafle.Zdjecie(backdropRaw.transform.parent, "menu_tlo_bieg", bieg);
            BiegKafle.Tytul(kafelGaraz, "GARDEROBA", bieg);
            BiegKafle.Ikona(kafelGaraz, "ico_shirt", bieg);
        }

        /// <summary>
        /// Picks the Polish plural form. 1 gives "trening"; numbers ending in 2–4, except those
        /// ending in 12–14, give "treningi"; everything else gives "treningów". So 22 gives
        /// treningi, while 12, 5 and 0 give treningów.
        /// </summary>
        static string WorkoutsPl(int n)
        {
            int ostat = n % 10, setki = n % 100;
            string slowo = n == 1 ? "trening" : (ostat >= 2 && ostat <= 4 && (setki < 12 || setki > 14) ? "treningi" : "treningów");
            return n.ToString() + " " + slowo;
        }

        /// <summary>Wpis katalogu tras (RouteCatalog) dla wybranej trasy albo null.</summary>
        RouteEntry CurrentEntry()
        {
            // The catalog is looked for first on the route manager's object and then anywhere in
            // the scene, inactive objects included. The entry returned is the first one whose
            // routeIndex equals the selected route.
            if (routeManager == null) return null;
            RouteCatalog cat = routeManager.GetComponent<RouteCatalog>();
            if (cat == null) cat = FindFirstObjectByType<RouteCatalog>(FindObjectsInactive.Include);
            if (cat == null || cat.entries == null) return null;
            int sel = routeManager.Selected;
            foreach (RouteEntry e in cat.entries)
                if (e != null && e.routeIndex == sel) return e;
            return null;
        }

        /// <summary>Tło menu = statyczny kadr POV wybranej trasy (tylko gdy usePovBackdrop);
        /// uvRect = przycięcie do proporcji ekranu. Brak kadru = RawImage wyłączony.</summary>
        public void RefreshBackdrop()
        {
            // Texture and visibility are touched only when the image is enabled, so repeat calls
            // with the feature off cost nothing. The screen size is recorded so Update can
            // recompute the crop after a resolution change. A zero screen height falls back to a
            // 16:9 aspect.
            if (backdropRaw == null) return;
            if (!usePovBackdrop) { if (backdropRaw.enabled) { backdropRaw.texture = null; backdropRaw.enabled = false; } return; }
            Texture tex = RoutePov.Texture(CurrentEntry());
            if (tex == null) { if (backdropRaw.enabled) { backdropRaw.texture = null; backdropRaw.enabled = false; } return; }
            bdW = Screen.width; bdH = Screen.height; // zmiana rozdzielczości → odświeżenie w Update
            float aspect = bdH > 0 ? (float)bdW / (float)bdH : 1.7777778f;
            backdropRaw.texture = tex;
            backdropRaw.uvRect = RoutePov.CoverUv(tex, aspect);
            ((Graphic)backdropRaw).color = Color.white;
            backdropRaw.enabled = true;
        }
        /// <summary>
        /// Start at -1 so that no real screen size matches them before the first RefreshBackdrop
        /// has run.
        /// </summary>
        int bdW = -1, bdH = -1; // rozdzielczość, dla której liczono tło

        /// <summary>Fakty o wybranej trasie, a bez nich hasło wg dyscypliny.</summary>
        public void RefreshHeroTag()
        {
            // Route facts win over the slogan; the running or riding slogan is shown only when the
            // selected entry has no facts line.
            if (heroTagText == null) return;
            string facts = RoutePov.FactsLine(CurrentEntry());
            heroTagText.text = string.IsNullOrEmpty(facts)
                ? (DyscyplinaGry.Bieganie ? HeroSloganBieg : HeroSlogan)
                : facts;
        }

        /// <summary>
        /// Clamped reads of the saved graphics choices for other screens. They use the same
        /// defaults as this menu, so both always agree. NowyLimit may be 60 on a Mac on battery
        /// even without a saved limit.
        /// </summary>
        internal static int NowaJakosc { get { return Mathf.Clamp(PlayerPrefs.GetInt(KeyQuality, DomyslnaJakosc()), 0, 2); } }
        internal static int NowaRozdzielczosc { get { return Mathf.Clamp(PlayerPrefs.GetInt(KeyResIdx, 0), 0, ResOptions().Length - 1); } }
        internal static float[] NoweSkale { get { return ScaleVals; } }
        internal static int[] NoweLimity { get { return FpsVals; } }
        internal static int NowyLimit { get { return FpsCap(); } }
        internal static float NowaSkala { get { return PlayerPrefs.GetFloat(KeyRenderScale, DefaultRenderScale); } }

        // ---------------- Przełączanie menu ↔ jazda ----------------
        public void ShowMenu()
        {
            // An active HUD means the call comes at the end of a ride. Only then are the wardrobe
            // news checked, the rider model reset for the current discipline, and the switch made
            // through a fade.
            bool poJezdzie = hudCanvas != null && hudCanvas.activeSelf;
            if (poJezdzie) Debug.Log("[etap] menu po jeździe");
            if (poJezdzie) WardrobeNews.CheckAfterRide(this, bridge, menuRoot);
            if (poJezdzie && routeManager != null && routeManager.rider != null)
                BiegaczSetup.Zastosuj(routeManager.rider.gameObject, DyscyplinaGry.Bieganie);
            if (poJezdzie) { ScreenFader.FadeThrough(ShowMenuNow); return; }
            ShowMenuNow();
        }

        void ShowMenuNow()
        {
            // Tears the ride down: the bridge abort goes first, then workout, ride options, bots,
            // open option screens, multi-route state and background series, and only a joined
            // event stage is disarmed. After this, a new start sees no leftovers from the ride
            // that just ended.
            if (bridge != null) bridge.SendAbort();
            WorkoutRun.Disarm();
            RideOptions.ResetActive();
            NpcRiders.ResetRideMode();
            RideOptionsScreen.CloseIfOpen();
            MenuJazdy.CloseIfOpen();
            KilkaTrasJazda.Koniec();
            if (routeManager != null) routeManager.SeriaWTlePorzuc();
            roConfirmed = false;
            if (EventRun.Phase == EventRun.Stage.Joined) EventRun.Disarm();
            if (hudCanvas != null) hudCanvas.SetActive(false);
            if (menuRoot != null) menuRoot.SetActive(true);
            if (cameraRig != null) cameraRig.SetMode(CameraRig.Mode.Flyover);
            RefreshHeader();
        }

        // ---------------- Grafika ----------------
        public static void ApplySavedGraphics()
        {
            // Migration runs first so stale keys are removed before they are read. VSync is set
            // before the frame cap because ApplyFrameCap reads vSyncCount.
            MigrateGfxPrefs();
            ApplyQualityPreset();
            QualitySettings.vSyncCount = PlayerPrefs.GetInt(KeyVsync, 0) > 0 ? 1 : 0;
            ApplyRenderScale();
            ApplyFrameCap();
        }

        /// <summary>
        /// Mobile always targets 60. Otherwise a saved or battery cap wins. With no cap and VSync
        /// off, the target is the display refresh rate (for example 144 on a 144 Hz screen). With
        /// VSync on, the target is -1, leaving the rate to VSync.
        /// </summary>
        internal static void ApplyFrameCap()
        {
            if (BramevelPlatforma.Mobilna) { Application.targetFrameRate = 60; return; }
            int cap = FpsCap();
            int hz = Mathf.RoundToInt((float)Screen.currentResolution.refreshRateRatio.value);
            Application.targetFrameRate = cap > 0 ? cap : (QualitySettings.vSyncCount == 0 && hz > 0 ? hz : -1);
        }

        /// <summary>
        /// A saved limit, even 0, always wins. Without one, a Mac on battery gets 60 and everything
        /// else gets no limit.
        /// </summary>
        static int FpsCap()
        {
            if (PlayerPrefs.HasKey(KeyFpsLimit)) return PlayerPrefs.GetInt(KeyFpsLimit, 0);
            return MacNaBaterii() ? 60 : 0;
        }

        /// <summary>
        /// Discharging counts as battery; charging or unknown states do not.
        /// </summary>
        static bool MacNaBaterii()
        {
            return Application.platform == RuntimePlatform.OSXPlayer && SystemInfo.batteryStatus == BatteryStatus.Discharging;
        }

        /// <summary>Mac: co 10 s sprawdza zasilanie i przelicza limit klatek (gdy gracz nie ustawił własnego).</summary>
        void ZasilanieTick()
        {
            // Runs at most every 10 s, and only on a Mac. An unknown battery state is skipped. The
            // first reading only records and logs, because Start already applied the cap. Later
            // changes re-apply the cap only when the player has no saved limit, and also refresh
            // the options panel if it is showing.
            if (Application.platform != RuntimePlatform.OSXPlayer || Time.unscaledTime < zasilanieT) return;
            zasilanieT = Time.unscaledTime + 10f;
            if (SystemInfo.batteryStatus == BatteryStatus.Unknown) return;
            int teraz = MacNaBaterii() ? 1 : 0;
            if (teraz == zasilanie) return;
            bool pierwszy = zasilanie < 0;
            zasilanie = teraz;
            if (PlayerPrefs.HasKey(KeyFpsLimit)) return;
            Debug.Log(teraz == 1 ? "[obraz] MacBook na baterii: limit 60 kl./s" : "[obraz] MacBook na zasilaczu: klatki za odświeżaniem ekranu");
            if (pierwszy) return;
            if (!MenuBezSwiata.Aktywne || QualitySettings.vSyncCount != 0) ApplyFrameCap();
            if (optionsPanel != null && optionsPanel.activeInHierarchy) RefreshOptionsUi();
        }

        static void MigrateGfxPrefs()
        {
            // The default of 1 means a fresh install also passes through here once: nothing is
            // there to delete, and the version gets stamped.
            if (PlayerPrefs.GetInt(KeyGfxVer, 1) >= GfxVer) return;
            PlayerPrefs.DeleteKey(KeyVsync);
            PlayerPrefs.DeleteKey(KeyRenderScale);
            PlayerPrefs.DeleteKey(KeyFpsLimit);
            PlayerPrefs.DeleteKey(KeyQuality);
            PlayerPrefs.SetInt(KeyGfxVer, GfxVer);
            PlayerPrefs.Save();
        }

        public static bool BigScreen()
        {
            // A 2560×1440 screen is big by width, while 1920×1200 is not.
            return Screen.height > 1440 || Screen.width >= 2560;
        }

        /// <summary>
        /// Medium quality, VSync off, uncapped frames and the default render scale. Nothing is
        /// saved, so the next ApplySavedGraphics restores the player's choices.
        /// </summary>
        public static void ApplyBenchmarkGraphics()
        {
            ApplyQualityChip(1);
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;
            UniversalRenderPipelineAsset urp = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (urp != null) urp.renderScale = DefaultRenderScale;
        }

        public static string GraphicsSummary()
        {
            UniversalRenderPipelineAsset urp = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (urp == null) return "brak assetu URP";
            return string.Format("URP: cienie {0:F0} m, msaa {1}, ", urp.shadowDistance, urp.msaaSampleCount)
                + string.Format("renderScale {0:F2}, lodBias {1:F2}, ", urp.renderScale, QualitySettings.lodBias)
                + string.Format("vsync {0}, cap {1}", QualitySettings.vSyncCount, Application.targetFrameRate);
        }

        /// <summary>
        /// Runs before the first scene loads and captures the asset's original shadow distance,
        /// MSAA and LOD bias, before any quality level has scaled them. Mobile skips this, so
        /// ApplyQualityChip captures the values lazily there.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void ZlapBazeJakosci()
        {
            if (BramevelPlatforma.Mobilna) return;
            UniversalRenderPipelineAsset urp = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (urp == null) return;
            baseShadowDist = urp.shadowDistance;
            baseMsaa = urp.msaaSampleCount;
            baseLod = QualitySettings.lodBias;
            Debug.Log(string.Format("[GarvoRia] baza jakosci przed pierwszym swiatem: cienie {0:F0} m, MSAA {1}, lodBias {2:F2}", baseShadowDist, baseMsaa, baseLod));
        }

        static void ApplyQualityPreset()
        {
            ApplyQualityChip(Mathf.Clamp(PlayerPrefs.GetInt(KeyQuality, DomyslnaJakosc()), 0, 2));
        }

        /// <summary>
        /// Computed once and cached. The default is medium; desktop GPUs that SlabaKarta rates as
        /// integrated get low. On mobile the result is medium, though ApplyQualityChip forces low
        /// there anyway. The log appears only when no quality has been saved.
        /// </summary>
        static int DomyslnaJakosc()
        {
            if (domyslnaJakosc >= 0) return domyslnaJakosc;
            domyslnaJakosc = 1;
            if (BramevelPlatforma.Mobilna) return domyslnaJakosc;
            if (SlabaKarta.Zintegrowana(SystemInfo.graphicsDeviceName, SystemInfo.graphicsDeviceVendor, SystemInfo.graphicsMemorySize))
            {
                domyslnaJakosc = 0;
                if (!PlayerPrefs.HasKey(KeyQuality))
                    Debug.Log(string.Format("[obraz] słaba karta: domyślnie NISKA · {0} · {1} · {2} MB",
                        SystemInfo.graphicsDeviceName, SystemInfo.graphicsDeviceVendor, SystemInfo.graphicsMemorySize));
            }
            return domyslnaJakosc;
        }

        /// <summary>Jakość 0 (niska) / 1 (średnia) / 2 (wysoka) względem bazy assetu URP:
        /// zasięg cieni, MSAA, lodBias, antyaliasing kamery, postprocess i SSAO.</summary>
        public static void ApplyQualityChip(int chip)
        {
            // Every level is computed from the captured base values, never from the current ones,
            // so switching back and forth gives the same result. Mobile is forced to level 0
            // before anything is applied.
            UniversalRenderPipelineAsset urp = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (urp == null) return;
            if (BramevelPlatforma.Mobilna) chip = 0;
            CurrentChip = chip;
            if (baseShadowDist < 0f)
            {
                baseShadowDist = urp.shadowDistance;
                baseMsaa = urp.msaaSampleCount;
                baseLod = QualitySettings.lodBias;
            }
            // Shadow distance is scaled by 0.5, 1 or 1.5, so a base of 100 m gives 50, 100 or 150
            // m.
            urp.shadowDistance = baseShadowDist * (chip == 2 ? 1.5f : (chip == 0 ? 0.5f : 1f));
            bool big = BigScreen();
            // MSAA with a base of 2 on a 1920×1080 screen: high 4, medium 2, low 1. On a big
            // screen: high keeps 2 and medium drops to 1.
            urp.msaaSampleCount = chip == 2
                ? (big ? baseMsaa : Mathf.Max(baseMsaa, 4))
                : (chip == 0 ? 1 : (big ? 1 : baseMsaa));
            // LOD bias is scaled by 0.8, 1 or 1.3.
            QualitySettings.lodBias = chip == 2 ? baseLod * 1.3f : (chip == 0 ? baseLod * 0.8f : baseLod);
            Camera cam = KameraSwiata.Glowna();
            UniversalAdditionalCameraData camData;
            // Camera antialiasing and post-processing are changed only if the world camera has URP
            // camera data. Post-processing is left alone on mobile.
            if (cam != null && cam.TryGetComponent(out camData))
            {
                camData.antialiasing = chip == 0 ? AntialiasingMode.None : AntialiasingMode.SubpixelMorphologicalAntiAliasing;
                if (!BramevelPlatforma.Mobilna) camData.renderPostProcessing = chip != 0;
                camData.stopNaN = true;
                Obraz.Zastosuj(urp, camData, chip);
            }
            // SSAO is on for medium and high. The route manager is notified last, after every
            // setting has changed.
            SetSsaoFeature(chip != 0);
            RouteManager.OnQualityChanged();
        }

        /// <summary>
        /// The renderer list is read from the asset's private field by reflection. If that field is
        /// missing, nothing changes. Features are matched by type name, and every renderer in the
        /// list is updated.
        /// </summary>
        static void SetSsaoFeature(bool on)
        {
            UniversalRenderPipelineAsset urp = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (urp == null) return;
            ScriptableRendererData[] list = typeof(UniversalRenderPipelineAsset)
                .GetField("m_RendererDataList", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?.GetValue(urp) as ScriptableRendererData[];
            if (list == null) return;
            foreach (ScriptableRendererData data in list)
            {
                if (data == null) continue;
                foreach (ScriptableRendererFeature f in data.rendererFeatures)
                    if (f != null && f.GetType().Name.Contains("ScreenSpaceAmbientOcclusion")) f.SetActive(on);
            }
        }

        /// <summary>4 rozdzielczości (pełna / 75% / 2/3 / połowa) z ekranu ograniczonego do 2560 szer.;
        /// na Macu ekran 16:10 z notchem liczony jako 16:10.</summary>
        public static Vector2Int[] ResOptions()
        {
            // A Mac screen with an aspect ratio between 1.53 and 1.555 gets its height recomputed
            // as width / 1.6; for 3024×1964 that gives 1890.
            int w = Display.main.systemWidth;
            int h = Display.main.systemHeight;
            if (Application.platform == RuntimePlatform.OSXPlayer && h > 0)
            {
                float ar = (float)w / (float)h;
                if (ar > 1.53f && ar < 1.555f) h = Mathf.RoundToInt(w / 1.6f);
            }
            // Screens wider than 2560 are scaled down proportionally: 3840×2160 becomes 2560×1440.
            if (w > 2560)
            {
                h = Mathf.RoundToInt(h * (2560f / w));
                w = 2560;
            }
            float[] k = { 1f, 0.75f, 2f / 3f, 0.5f };
            Vector2Int[] res = new Vector2Int[k.Length];
            // From 2560×1440 this gives 2560×1440, 1920×1080, 1706×960 and 1280×720.
            for (int i = 0; i < k.Length; i++) res[i] = new Vector2Int(Even(w * k[i]), Even(h * k[i]));
            return res;
        }

        /// <summary>
        /// Rounds to the nearest even number, then raises the result to at least 640. 1706.67
        /// becomes 1706. The floor applies to heights too, so a half-height of 540 becomes 640.
        /// </summary>
        static int Even(float v)
        {
            return Mathf.Max(640, Mathf.RoundToInt(v / 2f) * 2);
        }

        /// <summary>
        /// Always uses borderless fullscreen-window mode for the chosen size.
        /// </summary>
        public static void ApplySavedResolution()
        {
            Vector2Int[] res = ResOptions();
            Vector2Int r = res[Mathf.Clamp(PlayerPrefs.GetInt(KeyResIdx, 0), 0, res.Length - 1)];
            Screen.SetResolution(r.x, r.y, FullScreenMode.FullScreenWindow);
        }

        /// <summary>
        /// Out-of-range saved values are deleted and replaced by the default. Mobile is capped at
        /// 0.7, so a saved 0.85 renders at 0.7 there.
        /// </summary>
        static void ApplyRenderScale()
        {
            UniversalRenderPipelineAsset urp = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (urp == null) return;
            float rs = PlayerPrefs.GetFloat(KeyRenderScale, DefaultRenderScale);
            if (rs < 0.5f || rs > 1f)
            {
                PlayerPrefs.DeleteKey(KeyRenderScale);
                rs = DefaultRenderScale;
            }
            if (BramevelPlatforma.Mobilna) rs = Mathf.Min(rs, 0.7f);
            urp.renderScale = rs;
        }

        // ---------------- Nagłówek i profil ----------------
        void RefreshHeader()
        {
            // An empty name shows a placeholder. Weight and W/kg show a dash until a weight is
            // set. FTP 250 with 70 kg gives 3.571, formatted as "3,6". Running mode shows weight
            // and, after more than 100 m and 30 s this week, the weekly pace.
            string name = PlayerPrefs.GetString(KeyName, "");
            if (playerNameText != null) playerNameText.text = string.IsNullOrEmpty(name) ? "ZAWODNIK" : name.ToUpperInvariant();
            if (playerInitialsText != null) playerInitialsText.text = Initials(name);
            float kg = PlayerPrefs.GetFloat(KeyWeight, 0f);
            float ftp = PlayerPrefs.GetFloat(KeyFtp, 200f);
            if (statsText != null)
            {
                string wkg = kg > 0f ? (ftp / kg).ToString("0.0").Replace('.', ',') : "–";
                string kgTxt = kg > 0f ? kg.ToString("0.0").Replace('.', ',') : "–";
                float dist = RideLog.RunWeekDistM;
                float time = RideLog.RunWeekTimeSec;
                statsText.text = DyscyplinaGry.Bieganie
                    ? "<b>" + kgTxt + "</b> kg" + (dist > 100f && time > 30f ? "  ·  tydzień <b>" + HudV3Controller.Tempo(dist / time) + "</b> /km" : "")
                    : string.Format("FTP <b>{0:0}</b> W  ·  <b>{1}</b> kg  ·  <b>{2}</b> W/kg", ftp, kgTxt, wkg);
            }
        }

        /// <summary>
        /// Takes the first letter of up to two words. "ala ma kota" gives "AM"; an empty or null
        /// name gives "?".
        /// </summary>
        static string Initials(string name)
        {
            string s = "";
            foreach (string part in (name ?? "").Trim().Split(' '))
            {
                if (part.Length == 0) continue;
                s += char.ToUpperInvariant(part[0]).ToString();
                if (s.Length == 2) break;
            }
            return s.Length != 0 ? s : "?";
        }

        /// <summary>
        /// Fills the editable fields and the read-only profile summary from PlayerPrefs. An empty
        /// weight field means unset, and points are formatted with Polish digit grouping. The tiles
        /// are refreshed too, because profile completeness depends on the same values.
        /// </summary>
        void RefreshProfileUi()
        {
            if (nameInput != null) nameInput.text = PlayerPrefs.GetString(KeyName, "");
            float kg = PlayerPrefs.GetFloat(KeyWeight, 0f);
            if (weightInput != null) weightInput.text = kg > 0f ? kg.ToString("0.#") : "";
            if (ftpInput != null) ftpInput.text = PlayerPrefs.GetFloat(KeyFtp, 200f).ToString("0");
            bool k = PlayerPrefs.GetString(KeyGender, "M") == "K";
            SetChip(genderM, !k);
            SetChip(genderK, k);
            if (profileNameText != null)
            {
                string n = PlayerPrefs.GetString(KeyName, "");
                profileNameText.text = string.IsNullOrEmpty(n) ? "—" : n;
            }
            if (profileInfoText != null)
            {
                string g = PlayerPrefs.GetString(KeyGender, "");
                string plec = g == "K" ? "Kobieta" : (g == "M" ? "Mężczyzna" : "—");
                string club = PlayerPrefs.GetString(KeyClub, "");
                string city = PlayerPrefs.GetString(KeyCity, "");
                int pts = PlayerPrefs.GetInt(KeyPoints, 0);
                profileInfoText.text = "PŁEĆ  <color=#FFFFFF>" + plec + "</color>      KLUB  <color=#FFFFFF>" + (string.IsNullOrEmpty(club) ? "—" : club)
                    + "</color>\nMIASTO  <color=#FFFFFF>" + (string.IsNullOrEmpty(city) ? "—" : city)
                    + "</color>      PUNKTY LIGI  <color=#CAF603>" + pts.ToString("N0", new System.Globalization.CultureInfo("pl-PL")) + "</color>";
            }
            RefreshTiles();
        }

        // ---------------- Opcje ----------------
        void RefreshOptionsUi()
        {
            // Fullscreen and VSync chips show the live Screen and QualitySettings state rather
            // than prefs, so changes made outside this panel are shown too.
            int q = Mathf.Clamp(PlayerPrefs.GetInt(KeyQuality, DomyslnaJakosc()), 0, 2);
            if (qualityChips != null)
                for (int i = 0; i < qualityChips.Length; i++) SetChip(qualityChips[i], i == q);
            SetChip(fullscreenChip, Screen.fullScreen);
            SetChip(vsyncChip, QualitySettings.vSyncCount > 0);
            if (resChips != null)
            {
                Vector2Int[] res = ResOptions();
                int ri = Mathf.Clamp(PlayerPrefs.GetInt(KeyResIdx, 0), 0, res.Length - 1);
                for (int i = 0; i < resChips.Length && i < res.Length; i++)
                {
                    SetChip(resChips[i], i == ri);
                    TMP_Text lbl = resChips[i] != null ? resChips[i].GetComponentInChildren<TMP_Text>(true) : null;
                    if (lbl != null) lbl.text = res[i].x + "×" + res[i].y;
                }
            }
            if (scaleChips != null)
            {
                float rs = PlayerPrefs.GetFloat(KeyRenderScale, DefaultRenderScale);
                for (int i = 0; i < scaleChips.Length && i < ScaleVals.Length; i++)
                {
                    // A scale chip counts as selected within 0.02, so a saved 0.85 matches the
                    // second chip even with float rounding.
                    SetChip(scaleChips[i], Mathf.Abs(rs - ScaleVals[i]) < 0.02f);
                    TMP_Text lbl = scaleChips[i] != null ? scaleChips[i].GetComponentInChildren<TMP_Text>(true) : null;
                    if (lbl != null) lbl.text = Mathf.RoundToInt(ScaleVals[i] * 100f) + "%";
                }
            }
            if (fpsChips != null)
            {
                int lim = FpsCap();
                // FpsCap includes the battery fallback, so a Mac on battery without a saved limit
                // lights the 60 chip.
                for (int i = 0; i < fpsChips.Length && i < FpsVals.Length; i++) SetChip(fpsChips[i], lim == FpsVals[i]);
            }
            bool showFps = PlayerPrefs.GetInt(KeyShowFps, 0) > 0;
            SetChip(showFpsChip, showFps);
            if (fpsCounter != null) fpsCounter.gameObject.SetActive(showFps);
            if (tileOptionsStatus != null)
            {
                Vector2Int[] res2 = ResOptions();
                Vector2Int cur = res2[Mathf.Clamp(PlayerPrefs.GetInt(KeyResIdx, 0), 0, res2.Length - 1)];
                string qs = q == 2 ? "Wysoka" : (q == 0 ? "Niska" : "Średnia");
                tileOptionsStatus.text = qs + " · " + cur.x + "×" + cur.y + " · " + (QualitySettings.vSyncCount > 0 ? "VSync" : "bez VSync");
            }
        }

        // ---------------- Wybór trasy ----------------
        public void UiRouteWulkan() { UiSelectRoute(0); }
        /// <summary>
        /// Each route button maps to a fixed route index through UiSelectRoute.
        /// </summary>
        public void UiRouteBydgoszcz() { UiSelectRoute(1); }
        public void UiRouteMalbork() { UiSelectRoute(2); }
        public void UiRoutePieniny() { UiSelectRoute(0); }
        public void UiRouteDolina() { UiSelectRoute(0); }
        public void UiRouteGassy() { UiSelectRoute(0); }

        /// <summary>
        /// Selection goes through the route manager, then the chips, backdrop and tagline are
        /// redrawn for it.
        /// </summary>
        void UiSelectRoute(int i)
        {
            if (routeManager != null) routeManager.Select(i);
            RefreshRouteChips();
        }

        /// <summary>
        /// Without a route manager, route 0 counts as selected. The backdrop and tagline are
        /// refreshed here because both depend on the selected entry.
        /// </summary>
        public void RefreshRouteChips()
        {
            int sel = routeManager != null ? routeManager.Selected : 0;
            SetRouteChip(routeChipA, sel == 0);
            SetRouteChip(routeChipC, sel == 1);
            SetRouteChip(routeChipE, sel == 2);
            SetRouteChip(routeChipF, sel == 3);
            SetRouteChip(routeChipB, false);
            SetRouteChip(routeChipD, false);
            RefreshBackdrop();
            RefreshHeroTag();
        }

        static void SetRouteChip(Image chip, bool on)
        {
            if (chip == null) return;
            chip.color = on ? RChipOnBg : RChipOffBg;
            TMP_Text tx = chip.GetComponentInChildren<TMP_Text>(true);
            if (tx != null) tx.color = on ? HudSkin.TextHi : HudSkin.Muted;
        }

        // ---------------- Start jazdy ----------------
        public void UiFreeRide()
        {
            // Clears any armed workout, FTP test or event and any remembered route browser, so
            // this is a plain ride through all gates.
            WorkoutRun.Disarm();
            FtpTestRun.End();
            EventRun.Disarm();
            roConfirmed = false;
            zTras = null;
            StartRideGated();
        }

        /// <summary>
        /// Remembers the browser and its indices so RideOptionsCancel can return to the same route
        /// entry. The start is chained through the map-ready coroutine for the current selection.
        /// </summary>
        public void UiRideFromRoutes(RouteBrowser rb, int cycleIndex, int entryIndex)
        {
            WorkoutRun.Disarm();
            FtpTestRun.End();
            EventRun.Disarm();
            roConfirmed = false;
            zTras = rb;
            zTrasCi = cycleIndex;
            zTrasIdx = entryIndex;
            if (routeManager != null) routeManager.StartCoroutine(CoRideWhenMapReady(routeManager.Selected));
        }

        /// <summary>
        /// In running mode, a cycling workout is refused with a message and disarmed.
        /// </summary>
        public void UiStartWorkoutRide()
        {
            if (DyscyplinaGry.Bieganie && !WorkoutRun.Bieg)
            {
                InfoModal.Show("TRENING ROWEROWY", "Ten trening ma cele w watach. W trybie BIEGANIE wybierz trening biegowy z listy TRENINGI.",
                    null, null, "OK", null, null, null, null, null, 0f, true, null, null, false, false);
                WorkoutRun.Disarm();
                return;
            }
            EventRun.Disarm();
            roConfirmed = false;
            zTras = null;
            StartRideGated();
        }

        /// <summary>
        /// Needs an armed event stage. It skips every gate and fades straight into the ride after
        /// resetting ride options and saving the profile.
        /// </summary>
        public void StartEventRideNow()
        {
            if (!EventRun.Armed)
            {
                Debug.LogWarning("[event] StartEventRideNow bez uzbrojonego etapu");
                return;
            }
            RideOptions.ResetActive();
            roConfirmed = false;
            SaveProfileFields();
            ScreenFader.FadeThrough(UiFreeRideNow);
        }

        /// <summary>Przed zwykłą jazdą pyta, gdy trwa albo zaraz rusza wydarzenie dla gracza.
        /// "JADĘ SAM" wycisza pytanie na 10 minut.</summary>
        bool AskAboutOpenEvent()
        {
            // Returns true when a question is shown, so StartRideGated stops. Returns false when
            // there is nothing to ask, which lets the other gates continue. An open wave is
            // checked first, then the next waiting wave.
            if (EventRun.Armed || Time.unscaledTime < eventNagUntil) return false;
            EventsClient client = EventsBootstrap.Client;
            EventsScreen page = EventsBootstrap.Page;
            if (client == null || page == null) return false;
            string openWave;
            EvEventDto ev = client.OpenLineForMe(out openWave);
            if (ev != null)
            {
                Debug.Log("[event] JEDŹ przy otwartej fali " + openWave + " wydarzenia " + ev.id + " — pytanie przed zwykłą jazdą");
                string clock;
                InfoModal.Show("TRWA WYDARZENIE",
                    EventName(ev) + ": fala " + EventsClient.WaveText(openWave, out clock) + " jest otwarta.\n\nZwykła jazda nie liczy się do wyniku. Do wyścigu wchodzisz z WYDARZEŃ.",
                    null, null, "WEJDŹ DO WYŚCIGU", null, null, "JADĘ SAM",
                    () => { page.Open(ev.id); },
                    () => { eventNagUntil = Time.unscaledTime + 600f; StartRideGated(); },
                    0f, false, null, null, false, false);
                return true;
            }
            EvWaveDto wave;
            long msToLine;
            EvEventDto evW = client.WaitingLineForMe(out wave, out msToLine);
            if (evW == null || wave == null) return false;
            string waveHhmm;
            string waveTxt = EventsClient.WaveText(wave.label, out waveHhmm);
            string opens = LineOpensClock(waveHhmm, evW.grid_open_sec);
            // Minutes are rounded up: 90,000 ms gives 2 min. Under a minute the text reads "za
            // chwilę" instead.
            long mins = (msToLine + 59999L) / 60000L;
            string when = msToLine < 60000L ? "za chwilę" : "za " + mins.ToString() + " min";
            Debug.Log("[event] JEDŹ przed falą " + waveTxt + " wydarzenia " + evW.id + " (linia " + when + ") — pytanie przed zwykłą jazdą");
            InfoModal.Show(EventsClient.LivePhase(evW) == "live" ? "TRWA WYDARZENIE" : "DZIŚ WYDARZENIE",
                EventName(evW) + ": następna fala " + waveTxt + ". Wejście na linię " + (opens.Length > 0 ? "od " + opens + " (" + when + ")" : when)
                + ".\n\nZwykła jazda nie liczy się do wyniku. Do wyścigu wchodzisz z WYDARZEŃ.",
                null, null, "WYDARZENIA", null, null, "JADĘ SAM",
                () => { page.Open(evW.id); },
                () => { eventNagUntil = Time.unscaledTime + 600f; StartRideGated(); },
                0f, false, null, null, false, false);
            return true;
        }

        static string EventName(EvEventDto ev)
        {
            return !string.IsNullOrEmpty(ev.label) ? ev.label : "Wydarzenie";
        }

        /// <summary>Godzina otwarcia linii startu: start fali (hh:mm) minus czas otwarcia siatki (domyślnie 15 min).</summary>
        static string LineOpensClock(string hhmm, int gridOpenSec)
        {
            // Subtracts the grid-open time from the wave start. "9:05" with 900 s gives 545 − 15 =
            // 530 min, so "08:50". "0:05" gives −10, which wraps to 1430, so "23:50". A negative
            // grid time means 900 s, leftover seconds are dropped, and a text that is not h:mm
            // gives "".
            System.Text.RegularExpressions.Match mt = System.Text.RegularExpressions.Regex.Match(hhmm ?? "", "^(\\d{1,2}):(\\d{2})$");
            if (!mt.Success) return "";
            if (gridOpenSec < 0) gridOpenSec = 900;
            int min = int.Parse(mt.Groups[1].Value) * 60 + int.Parse(mt.Groups[2].Value) - gridOpenSec / 60;
            min = (min % 1440 + 1440) % 1440;
            return (min / 60).ToString("00") + ":" + (min % 60).ToString("00");
        }

        /// <summary>Bramki przed startem: wydarzenie, menu jazdy, czujniki, wzrost, pobranie/aktualizacja mapy,
        /// opcje jazdy — dopiero potem przejście do jazdy.</summary>
        void StartRideGated()
        {
            // The event question applies only to riding. Each gate below either returns after
            // showing something or falls through, and most of the prompts call this method again
            // when answered.
            if (!DyscyplinaGry.Bieganie && AskAboutOpenEvent()) return;
            // The ride menu comes first when it applies. Its confirmation (MenuJazdyGo) sets
            // roConfirmed and comes back here.
            if (!roConfirmed && MenuJazdy.Dotyczy) { MenuJazdy.Open(this); return; }
            // Sim mode counts as "not connected" for accounts that are not allowed to ride on the
            // simulator.
            bool simZablokowany = simOn && !RideConfig.SimForMe;
            if (DyscyplinaGry.Bieganie)
            {
                bool runSim = runStatus == "connected" && bridge != null && bridge.RunKind == "SIM" && !RideConfig.SimForMe;
                // Developer builds skip the sensor gate. Otherwise a missing treadmill, or a
                // blocked sim run, turns sim off, opens the sensors panel and shows a hint.
                if (!GarvoRiaDev.IsDev && (runStatus != "connected" || runSim))
                {
                    if (runSim && bridge != null) bridge.SendSimMode(false);
                    if (sensorsPanel != null && !sensorsPanel.activeSelf) UiToggleSensors();
                    if (bridgeHint != null)
                        bridgeHint.text = "<color=#FF7359>Podłącz bieżnię albo czujnik biegowy, żeby wystartować — karta BIEŻNIA w CZUJNIKACH.</color>";
                    return;
                }
            }
            else if (!GarvoRiaDev.IsDev && (trainerStatus != "connected" || simZablokowany))
            {
                if (simZablokowany && bridge != null) bridge.SendSimMode(false);
                if (sensorsPanel != null && !sensorsPanel.activeSelf) UiToggleSensors();
                if (bridgeHint != null)
                    bridgeHint.text = "<color=#FF7359>Podłącz trenażer, żeby wystartować — jazda wymaga pomiaru mocy.</color>";
                return;
            }
            // The height gate applies only to riding; WzrostGate calls this method again once a
            // height is given.
            if (!DyscyplinaGry.Bieganie && BrakWzrostu)
            {
                WzrostGate.Show(bridge, StartRideGated);
                return;
            }
            // With lazy maps, an unloaded selection starts a single preparation coroutine. Both
            // Switching and mapPromptBusy stop a second one from starting.
            if (routeManager != null && RouteManager.LazyMaps && !routeManager.SelectedLoaded)
            {
                if (!routeManager.Switching && !mapPromptBusy) routeManager.StartCoroutine(CoPrepareSelectedMap());
                return;
            }
            // A pending map update offers a download, or a ride on the old version, which drops
            // the pending update and comes back here.
            if (routeManager != null && routeManager.Ready && routeManager.PendingUpdate != null && !mapPromptBusy && !routeManager.Switching)
            {
                MapDownloader.MapEntry upd = routeManager.PendingUpdate;
                int sel = routeManager.Selected;
                string nazwa = routeManager.routeNames != null && sel >= 0 && sel < routeManager.routeNames.Length ? routeManager.routeNames[sel] : upd.id;
                int mb = (int)(upd.size / 1048576L);
                bool bieg = DyscyplinaGry.Bieganie;
                InfoModal.Show("MAPA MA AKTUALIZACJĘ",
                    nazwa + " · " + mb.ToString() + " MB\n\nPobrać teraz? Bez tego " + (bieg ? "biegniesz" : "jedziesz") + " na poprzedniej wersji mapy.",
                    null, null, "POBIERZ", null, null, bieg ? "BIEGNIJ NA STAREJ" : "JEDŹ NA STAREJ",
                    () => { mapPromptBusy = true; routeManager.StartCoroutine(CoUpdateMapThenRide()); },
                    () => { routeManager.DismissPendingUpdate(); StartRideGated(); },
                    0f, false, null, null, false, false);
                return;
            }
            // If the world is still loading, the click is ignored.
            if (routeManager != null && !routeManager.Ready) return;
            // Captured before OdswiezWlasneCda, so a confirmed "standard CdA" choice can be put
            // back if the refresh turned it into the player's own value.
            bool stdCda = RideOptions.Active.StandardCda;
            SaveProfileFields();
            OdswiezWlasneCda();
            if (roConfirmed && stdCda && !RideOptions.Active.StandardCda)
            {
                RideOptsState st = RideOptions.Active;
                st.Cda = RideOpts.StdCda;
                RideOptions.SetActive(st);
            }
            if (!roConfirmed)
            {
                // Running, or a bypassed options screen, uses standard options; a disabled screen
                // uses defaults. Otherwise the screen opens and its confirm calls RideOptionsGo.
                if (RideOptionsScreen.Bypass || DyscyplinaGry.Bieganie) RideOptions.SetActive(RideOpts.Standard());
                else if (!RideOptions.ScreenEnabled) RideOptions.SetActive(RideOptions.Defaults());
                else { RideOptionsScreen.Open(this); return; }
            }
            // Reset here so the next start asks for options again.
            roConfirmed = false;
            ScreenFader.FadeThrough(UiFreeRideNow);
        }

        IEnumerator CoDyscyplinaNaStarcie()
        {
            if (LoginGate.TestMode) yield break;
            float t0 = Time.realtimeSinceStartup;
            while (!RideConfig.Loaded && Time.realtimeSinceStartup - t0 < 2.5f) yield return null;
            // Waits up to 2.5 s for the ride config so the question can depend on the account. The
            // question is skipped when the account has no running, or when the menu is no longer
            // visible.
            if (!DyscyplinaStart.PytacNaStarcie())
            {
                Debug.Log("[sport] start gry bez pytania o dyscyplinę (bieganie wyłączone dla tego konta w WP)");
                yield break;
            }
            if (menuRoot == null || !menuRoot.activeInHierarchy) yield break;
            DyscyplinaStart.Pokaz(this, true);
        }

        public void UiDyscyplina()
        {
            DyscyplinaStart.Pokaz(this, false);
        }

        public void PoWyborzeDyscypliny(Dyscyplina d, bool naStarcie)
        {
            OdswiezDyscypline();
            // Only at game start: the sensors panel opens so the player can connect equipment for
            // the chosen discipline.
            if (naStarcie && sensorsPanel != null && !sensorsPanel.activeSelf) UiToggleSensors();
        }

        /// <summary>Przycisk zmiany dyscypliny — kopia "BtnWybierzTrase" pod "BtnJedzTeraz".</summary>
        void EnsureDyscyplinaButton()
        {
            // Built once. The clone sits right after the original in sibling order, takes the
            // start button's anchors and size, and is placed one button height plus 16 px below it
            // (an 80 px button lands 96 px lower).
            if (btnDyscyplina != null || menuRoot == null) return;
            RectTransform pick = EventUi.FindDeep(menuRoot.transform, "BtnWybierzTrase") as RectTransform;
            RectTransform jedz = EventUi.FindDeep(menuRoot.transform, "BtnJedzTeraz") as RectTransform;
            if (jedz != null)
            {
                Transform lbl = jedz.Find("Label");
                jedzLbl = lbl != null ? lbl.GetComponent<TMP_Text>() : null;
            }
            if (pick == null) return;
            GameObject go = Instantiate<GameObject>(pick.gameObject, pick.parent);
            go.name = "BtnDyscyplina";
            go.transform.SetSiblingIndex(pick.GetSiblingIndex() + 1);
            RectTransform rt = (RectTransform)go.transform;
            if (jedz != null)
            {
                rt.anchorMin = jedz.anchorMin;
                rt.anchorMax = jedz.anchorMax;
                rt.pivot = jedz.pivot;
                rt.anchoredPosition = jedz.anchoredPosition + new Vector2(0f, -(jedz.sizeDelta.y + 16f));
                rt.sizeDelta = jedz.sizeDelta;
            }
            btnDyscyplina = go.GetComponent<Button>();
            if (btnDyscyplina == null) btnDyscyplina = go.AddComponent<Button>();
            // The copied click event is replaced outright, so the listeners cloned from the
            // route-pick button never fire.
            btnDyscyplina.onClick = new Button.ButtonClickedEvent();
            btnDyscyplina.onClick.AddListener(UiDyscyplina);
            Transform dl = rt.Find("Label");
            dyscyplinaLbl = dl != null ? dl.GetComponent<TMP_Text>() : null;
            // Starts hidden; OdswiezDyscypline decides whether it shows.
            go.SetActive(false);
        }

        /// <summary>
        /// Called on discipline and config change events and after a discipline pick. It updates
        /// the start label, the rider model (only outside a ride and only when it differs), the
        /// discipline button and every discipline-dependent text.
        /// </summary>
        void OdswiezDyscypline()
        {
            bool bieg = DyscyplinaGry.Bieganie;
            if (jedzLbl != null) jedzLbl.text = bieg ? "BIEGNIJ TERAZ" : "JEDŹ TERAZ";
            if (!(hudCanvas != null && hudCanvas.activeSelf) && routeManager != null && routeManager.rider != null
                && BiegaczSetup.Jest(routeManager.rider.gameObject) != bieg)
                BiegaczSetup.Zastosuj(routeManager.rider.gameObject, bieg);
            if (btnDyscyplina != null)
            {
                // The button shows when the account allows running, or when running is already
                // selected, so the player can always switch back.
                bool show = RideConfig.BieganieForMe || bieg;
                if (btnDyscyplina.gameObject.activeSelf != show) btnDyscyplina.gameObject.SetActive(show);
                if (dyscyplinaLbl != null) dyscyplinaLbl.text = bieg ? "BIEGANIE  ›  ZMIEŃ" : "JAZDA ROWEREM  ›  ZMIEŃ";
            }
            RefreshHeader();
            RefreshTiles();
            RefreshHeroTag();
            UstawTekstKontaProfilu();
        }

        public void RideOptionsGo(RideOptsState s)
        {
            // The 1.5 s guard is shared with MenuJazdyGo, so a confirm on either screen blocks a
            // second confirm on both.
            if (Time.unscaledTime - roGoT < 1.5f) return;
            roGoT = Time.unscaledTime;
            RideOptions.SetActive(s);
            roConfirmed = true;
            zTras = null;
            StartRideGated();
        }

        public void MenuJazdyGo(RideOptsState s, int routeIndex)
        {
            if (Time.unscaledTime - roGoT < 1.5f) return;
            roGoT = Time.unscaledTime;
            RideOptions.SetActive(s);
            roConfirmed = true;
            zTras = null;
            // While the route manager is switching worlds, the route change and start wait in a
            // coroutine until it is free.
            if (routeManager != null && routeManager.Switching)
            {
                routeManager.StartCoroutine(CoMenuJazdyGdyWolne(routeIndex));
                return;
            }
            MenuJazdyTrasaIStart(routeIndex);
        }

        void MenuJazdyTrasaIStart(int routeIndex)
        {
            // The route is switched only when the sensors are ready, so a start without equipment
            // stops at the sensor hint without triggering a world load.
            bool czujnikiGotowe = GarvoRiaDev.IsDev || (DyscyplinaGry.Bieganie
                ? runStatus == "connected" && (bridge == null || bridge.RunKind != "SIM" || RideConfig.SimForMe)
                : trainerStatus == "connected" && (!simOn || RideConfig.SimForMe));
            if (czujnikiGotowe && routeManager != null && routeIndex >= 0 && routeIndex != routeManager.Selected)
            {
                // Selection without download. If that starts a world switch, the start waits until
                // loading ends.
                routeManager.SelectNoDownload(routeIndex);
                RefreshRouteChips();
                if (routeManager.Switching)
                {
                    routeManager.StartCoroutine(CoMenuJazdyPoWczytaniu(routeIndex));
                    return;
                }
            }
            StartRideGated();
        }

        IEnumerator CoMenuJazdyGdyWolne(int routeIndex)
        {
            while (routeManager.Switching) yield return null;
            // Waits for the previous switch to end before choosing the route.
            MenuJazdyTrasaIStart(routeIndex);
        }

        IEnumerator CoMenuJazdyPoWczytaniu(int sel)
        {
            // Waits one frame so the switch just requested can show up as Switching. It aborts if
            // the player changed the selection in the meantime.
            yield return null;
            while (routeManager.Switching) yield return null;
            if (routeManager.Selected != sel) yield break;
            StartRideGated();
        }

        public void RideOptionsCancel()
        {
            // Read before FtpTestRun.End and WorkoutRun.Disarm clear the state.
            bool zTreningu = WorkoutRun.Active || FtpTestRun.Active;
            roConfirmed = false;
            FtpTestRun.End();
            WorkoutRun.Disarm();
            RideOptions.ResetActive();
            // A cancelled workout start reopens the workouts list. Otherwise a start from the
            // route browser goes back to its entry, and zTras is cleared first so a second cancel
            // does nothing.
            if (zTreningu && workoutsPanel != null && !workoutsPanel.activeSelf)
            {
                UiToggleWorkouts();
                return;
            }
            if (zTras != null)
            {
                RouteBrowser rb = zTras;
                zTras = null;
                rb.WrocDoTrasy(zTrasCi, zTrasIdx);
            }
        }

        IEnumerator CoUpdateMapThenRide()
        {
            bool ok = false;
            yield return routeManager.CoUpdateLoadedMap(r => { ok = r; });
            mapPromptBusy = false;
            // A failed update still leads to a ride, on the previous map version, through
            // StartRideGated.
            if (!ok) Debug.LogWarning("[mapy] aktualizacja przy JEDŹ nie powiodła się — jazda na poprzedniej wersji");
            StartRideGated();
        }

        /// <summary>Wybrana trasa nie jest wczytana: gdy jest na dysku — wczytaj i jedź,
        /// inaczej sprawdź indeks map i zapytaj o pobranie.</summary>
        IEnumerator CoPrepareSelectedMap()
        {
            // On low memory a prompt offers a retry, which runs this coroutine again.
            // mapPromptBusy is set only after that check, and every exit below clears it.
            if (RouteManager.PamiecBlokuje)
            {
                RouteManager.PokazZaMaloPamieci(() => { routeManager.StartCoroutine(CoPrepareSelectedMap()); }, null);
                yield break;
            }
            mapPromptBusy = true;
            int sel = routeManager.Selected;
            string id = routeManager.routeIds != null && sel >= 0 && sel < routeManager.routeIds.Length ? routeManager.routeIds[sel] : null;
            if (id == null)
            {
                mapPromptBusy = false;
                yield break;
            }
            string name = routeManager.routeNames != null && sel < routeManager.routeNames.Length ? routeManager.routeNames[sel] : id;
            // A map already on disk may still need the heavy-route confirmation. Otherwise it is
            // loaded and the ride starts through CoRideWhenMapReady.
            if (WorldBundleManager.Available(id))
            {
                mapPromptBusy = false;
                if (CiezkaTrasa.Pytaj(id))
                {
                    CiezkaTrasa.Pokaz(id, name, () => { routeManager.StartCoroutine(CoPrepareSelectedMap()); }, null);
                    yield break;
                }
                yield return CoRideWhenMapReady(sel);
                yield break;
            }
            long bytes = 0L;
            bool indexOk = false;
            bool inIndex = false;
            // Fetches the map index to learn whether the route can be downloaded and how big it
            // is. The index callback only records results, and the prompt is decided after it
            // returns.
            yield return MapDownloader.CoFetchIndex(idx =>
            {
                if (idx == null || idx.maps == null) return;
                indexOk = true;
                foreach (MapDownloader.MapEntry me in idx.maps)
                {
                    if (me != null && me.id == id)
                    {
                        inIndex = true;
                        bytes = me.size;
                        return;
                    }
                }
            }, 15);
            mapPromptBusy = false;
            // If the player changed route during the fetch, no prompt is shown for the old one.
            if (routeManager.Selected != sel) yield break;
            // "Not in the index" and "no index at all" (offline) get different messages, and
            // neither starts a download.
            if (!indexOk || !inIndex)
            {
                Debug.LogWarning("[mapy] jazda: trasa '" + id + "' do pobrania, ale " + (indexOk ? "nie ma jej w indeksie" : "brak indeksu (offline)"));
                if (indexOk)
                    InfoModal.Show("TRASA NIEDOSTĘPNA", name + "\nTej trasy nie ma jeszcze do pobrania.",
                        null, null, "ROZUMIEM", null, null, null, null, null, 0f, true, null, null, false, false);
                else
                    InfoModal.Show("BRAK POŁĄCZENIA", name + "\nTrasę pobierzesz, gdy wróci internet.",
                        null, null, "ROZUMIEM", null, null, null, null, null, 0f, true, null, null, false, false);
                yield break;
            }
            if (CiezkaTrasa.Pytaj(id))
            {
                CiezkaTrasa.Pokaz(id, name, () => { routeManager.StartCoroutine(CoPrepareSelectedMap()); }, null);
                yield break;
            }
            // Sizes are in MiB rounded to whole numbers: 157,286,400 bytes gives "150 MB". An
            // unknown size drops the MB text from the prompt and its button.
            string mb = bytes > 0L ? Mathf.RoundToInt(bytes / 1.048576e+06f).ToString() + " MB" : "";
            Debug.Log("[mapy] jazda: pytam o pobranie '" + id + "' (" + (mb.Length > 0 ? mb : "rozmiar nieznany") + ")");
            string kolejne = DyscyplinaGry.Bieganie ? "kolejne biegi" : "kolejne jazdy";
            string gdzie = BramevelPlatforma.Mobilna
                ? "zostanie w telefonie, " + kolejne + " ruszają od razu. Najlepiej przez Wi-Fi."
                : "zostanie na komputerze, " + kolejne + " ruszają od razu.";
            InfoModal.Show("POBIERZ TRASĘ", name + (mb.Length > 0 ? " · " + mb : "") + "\nTrasa pobierze się raz i " + gdzie,
                null, null, mb.Length > 0 ? "POBIERZ · " + mb : "POBIERZ", null, null, "ANULUJ",
                () => { routeManager.StartCoroutine(CoRideWhenMapReady(sel)); },
                () => { Debug.Log("[mapy] jazda: gracz anulował pobranie '" + id + "'"); },
                0f, true, null, null, false, false);
        }

        IEnumerator CoRideWhenMapReady(int sel)
        {
            if (routeManager.Selected != sel) yield break;
            // Select starts the load or download. The one-frame wait lets Switching turn true
            // before the loop checks it.
            if (!routeManager.SelectedLoaded)
            {
                routeManager.Select(sel);
                yield return null;
                while (routeManager.Switching) yield return null;
            }
            // The selection is checked again after the load, so a route changed during loading is
            // not started.
            if (routeManager.Selected != sel) yield break;
            if (!routeManager.SelectedLoaded)
            {
                Debug.LogWarning("[mapy] jazda: trasa #" + sel.ToString() + " nie wstała po pobraniu/załadowaniu");
                InfoModal.Show("NIE UDAŁO SIĘ POBRAĆ TRASY", "Sprawdź połączenie z internetem i spróbuj ponownie.",
                    null, null, "ROZUMIEM", null, null, null, null, null, 0f, true, null, null, false, false);
                yield break;
            }
            Debug.Log("[mapy] jazda: trasa gotowa na żądanie gracza — start jazdy");
            StartRideGated();
        }

        /// <summary>
        /// Command-line diagnostic for lazy maps. It logs and captures each stage (start, prompt,
        /// download, loaded), forces the download by re-selecting the current route, waits up to
        /// 300 s, then quits.
        /// </summary>
        IEnumerator CoLazyTest()
        {
            string dir = BramevelPlatforma.Dane;
            yield return new WaitForSecondsRealtime(10f);
            MapDownloadOverlay overlay = FindFirstObjectByType<MapDownloadOverlay>();
            Debug.Log(string.Format("[lazytest] 1 po starcie: LazyMaps={0} Ready={1} Switching={2} ", RouteManager.LazyMaps, routeManager.Ready, routeManager.Switching)
                + string.Format("SelectedLoaded={0} available={1} overlay={2}", routeManager.SelectedLoaded, routeManager.SelectedAvailable, overlay != null && overlay.enabled));
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "lazy-1-start.png"));
            yield return new WaitForSecondsRealtime(1f);
            routeManager.StartCoroutine(CoPrepareSelectedMap());
            yield return new WaitForSecondsRealtime(4f);
            Debug.Log("[lazytest] 2 okienko: AnyOpen=" + InfoModal.AnyOpen.ToString());
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "lazy-2-prompt.png"));
            yield return new WaitForSecondsRealtime(1f);
            InfoModal.CloseAll();
            float t0 = Time.realtimeSinceStartup;
            routeManager.Select(routeManager.Selected);
            yield return new WaitForSecondsRealtime(2f);
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "lazy-3-download.png"));
            while (routeManager.Switching && Time.realtimeSinceStartup - t0 < 300f) yield return null;
            Debug.Log(string.Format("[lazytest] 3 po pobraniu: SelectedLoaded={0} Ready={1} ", routeManager.SelectedLoaded, routeManager.Ready)
                + string.Format("available={0} w {1:F0} s", routeManager.SelectedAvailable, Time.realtimeSinceStartup - t0));
            yield return new WaitForSecondsRealtime(2f);
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, "lazy-4-loaded.png"));
            yield return new WaitForSecondsRealtime(1f);
            Debug.Log("[lazytest] KONIEC");
            Application.Quit();
        }

        void UiFreeRideNow()
        {
            // During a multi-route transition the next leg continues the existing series;
            // otherwise KilkaStart decides whether a new series begins. The camera mode is kept
            // during a transition.
            bool przejscie = KilkaTrasJazda.Przejscie;
            if (przejscie) KilkaTrasJazda.Dalej();
            else KilkaStart();
            GarvoRiaGfxSafe.SetStage("jazda");
            if (menuRoot != null) menuRoot.SetActive(false);
            if (sensorsPanel != null) sensorsPanel.SetActive(false);
            if (garagePanel != null) garagePanel.SetActive(false);
            if (accountPanel != null) accountPanel.SetActive(false);
            if (workoutsPanel != null) workoutsPanel.SetActive(false);
            if (hudCanvas != null) hudCanvas.SetActive(true);
            // Event rides always start from 0 m; other rides use the start distance from the ride
            // options, and the rider is teleported only when it is above 0.
            float startM = EventRun.Armed ? 0f : (float)RideOptions.Active.StartM;
            if (startM > 0f && routeManager != null && routeManager.rider != null)
            {
                routeManager.rider.TeleportTo(startM);
                Debug.Log(string.Format("[start] jazda od {0:F0} m trasy ({1})", startM, RideOptions.Active.StartMode));
            }
            if (!EventRun.Armed)
            {
                RideOptsState ro = RideOptions.Active;
                // Running never gets bots. Ghost bots also activate the saved ghost ride. Bot
                // weight defaults to 75 kg when no weight is saved.
                RideBots bots = DyscyplinaGry.Bieganie ? RideBots.None : ro.EffectiveBots;
                NpcRiders.SetRideMode(bots, ro.GroupN, PlayerPrefs.GetFloat(KeyWeight, 75f), startM);
                if (bots == RideBots.Ghost) RideGhosts.Activate(bridge, ro.GhostRide);
            }
            if (cameraRig != null && !przejscie) cameraRig.SetMode(CameraRig.Mode.Bliska);
            DyscyplinaGry.StartJazdy();
            if (routeManager != null && routeManager.rider != null)
                BiegaczSetup.Zastosuj(routeManager.rider.gameObject, DyscyplinaGry.Bieganie);
            // Configuration is sent before start, so the bridge has the settings when the ride
            // begins. A transition passes the finish speed of the previous leg.
            if (bridge != null)
            {
                bridge.SendConfigure();
                bool etap = EventRun.Armed;
                bridge.SendStart(etap, przejscie ? KilkaTrasJazda.PredkoscMeta : 0f);
                if (etap) EventRun.OnRideStarted();
            }
        }

        /// <summary>Start pełnej trasy (kilka części) albo serii tras z opcji jazdy; inaczej jedna trasa.</summary>
        void KilkaStart()
        {
            // A full route starts only if no event, workout or FTP test is active, the bridge
            // supports the multi-route panel, the current selection is the first part, and every
            // part is known and on disk. Otherwise a series from the ride options is tried, and
            // everything else falls back to a single route.
            RideOptsState ro = RideOptions.Active;
            string[] nazwyPelnej;
            string cykl;
            float predkosc;
            string[] pelna = KilkaTrasJazda.WezPelna(out nazwyPelnej, out cykl, out predkosc);
            if (pelna != null)
            {
                bool mozna = !EventRun.Armed && !WorkoutRun.Active && !FtpTestRun.Active && routeManager != null && (bridge == null || bridge.PanelKilka);
                bool naDysku = routeManager != null && routeManager.SelectedId == pelna[0];
                if (naDysku)
                {
                    foreach (string id in pelna)
                    {
                        if (routeManager.IndexOf(id) < 0 || !WorldBundleManager.Available(id)) { naDysku = false; break; }
                    }
                }
                if (mozna && naDysku)
                {
                    string[] nazwy = new string[pelna.Length];
                    for (int i = 0; i < pelna.Length; i++)
                        nazwy[i] = nazwyPelnej != null && i < nazwyPelnej.Length && !string.IsNullOrEmpty(nazwyPelnej[i]) ? nazwyPelnej[i] : NazwaTrasy(pelna[i]);
                    KilkaTrasJazda.Start(pelna, nazwy, cykl, predkosc);
                    PelnaTrasaBramy.Zastosuj(pelna[0]);
                    // In developer builds part 1 can start a given distance before its finish; a
                    // result of 0 leaves the start unchanged.
                    float przed = PelnaPrzedM();
                    if (przed > 0f && routeManager.CurrentPath != null)
                    {
                        RideOptsState st = RideOptions.Active;
                        st.StartM = Mathf.Max(0f, routeManager.CurrentPath.TotalLength - przed);
                        st.StartMode = RideStartMode.Custom;
                        RideOptions.SetActive(st);
                        Debug.Log("[pelna] próba: część 1 od " + przed.ToString("0") + " m przed metą, kolejne z linii startu");
                    }
                    return;
                }
                Debug.LogWarning("[pelna] pełna trasa nie rusza (" + (!mozna ? "etap / trening / stary panel" : "nie wszystkie części na dysku albo start nie z pierwszej")
                    + ") — jedna trasa " + (routeManager != null ? routeManager.SelectedId : ""));
                KilkaTrasJazda.Koniec();
                return;
            }
            if (!ro.NaKilkuTrasach)
            {
                KilkaTrasJazda.Koniec();
                return;
            }
            bool moznaSeria = !EventRun.Armed && !WorkoutRun.Active && !FtpTestRun.Active && routeManager != null && (bridge == null || bridge.PanelKilka);
            // KilkaTras.Plan keeps only routes known to the route manager and on disk, and a null
            // plan means a single route.
            string[] plan = moznaSeria
                ? KilkaTras.Plan(routeManager.SelectedId, ro.Trasy, id => routeManager.IndexOf(id) >= 0 && WorldBundleManager.Available(id))
                : null;
            if (plan == null)
            {
                Debug.Log("[kilka] seria tras nie rusza (" + (moznaSeria ? "z listy zostala jedna trasa" : "etap / trening / stary panel") + ") — jedna trasa");
                KilkaTrasJazda.Koniec();
                return;
            }
            string[] planNazwy = new string[plan.Length];
            for (int i = 0; i < plan.Length; i++) planNazwy[i] = NazwaTrasy(plan[i]);
            KilkaTrasJazda.Start(plan, planNazwy, null, 0f);
        }

        /// <summary>Wersja deweloperska: "-garvoria-pelnaprzed X" = start części 1 X m przed metą (300–5000).</summary>
        static float PelnaPrzedM()
        {
            // Only developer builds read the flag, and only when a number follows it. The value is
            // clamped, so 100 becomes 300 and 9000 becomes 5000; without the flag the result is 0.
            if (!GarvoRiaDev.IsDev) return 0f;
            string[] args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
            {
                float v;
                if (args[i] == "-garvoria-pelnaprzed"
                    && float.TryParse(args[i + 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v))
                    return Mathf.Clamp(v, 300f, 5000f);
            }
            return 0f;
        }

        /// <summary>
        /// Falls back to the id when the route is unknown or has no name entry.
        /// </summary>
        string NazwaTrasy(string id)
        {
            int idx = routeManager != null ? routeManager.IndexOf(id) : -1;
            if (idx < 0 || routeManager.routeNames == null || idx >= routeManager.routeNames.Length) return id;
            return routeManager.routeNames[idx];
        }

        /// <summary>
        /// Uses the route manager's kicker font for transition cards, or null when there is none.
        /// </summary>
        TMP_FontAsset NapisFont()
        {
            if (routeManager == null || routeManager.kickerText == null) return null;
            return routeManager.kickerText.font;
        }

        public void KilkaNastepna()
        {
            // With no next leg, or no route manager, the series ends and the menu comes back.
            if (!KilkaTrasJazda.MaNastepna || routeManager == null)
            {
                KilkaTrasJazda.Koniec();
                ShowMenu();
                return;
            }
            int nastepna = KilkaTrasJazda.Idx + 1;
            int idx = routeManager.IndexOf(KilkaTrasJazda.NastepnaId);
            RideOptsState ro = RideOptions.Active;
            // Every following leg starts at the line. Ghost bots are dropped, because a ghost
            // belongs to one route.
            ro.StartM = 0d;
            ro.StartMode = RideStartMode.Start;
            if (ro.Bots == RideBots.Ghost) ro.Bots = RideBots.None;
            ro.GhostRide = "";
            RideOptions.SetActive(ro);
            // Set before the world switch so that UiFreeRideNow later continues the series instead
            // of starting a new one.
            KilkaTrasJazda.Przejscie = true;
            bool gotowa = routeManager.SeriaWTleGotowa(KilkaTrasJazda.NastepnaId);
            if (KilkaTrasJazda.Pelna)
            {
                KilkaTrasJazda.PrzejscieOd = Time.realtimeSinceStartup;
                ScreenFader.Plansza((KilkaTrasJazda.PelnaCykl + " · " + KilkaTrasJazda.Nazwa(nastepna)).ToUpperInvariant(),
                    gotowa ? "" : "WCZYTUJĘ KOLEJNĄ CZĘŚĆ", NapisFont(), DyscyplinaGry.Bieganie);
                PelnaTrasaHudZywo.Wlacz(bridge);
            }
            else
            {
                ScreenFader.Napis(KilkaTrasJazda.Etykieta(nastepna), gotowa ? "" : "WCZYTUJĘ KOLEJNĄ TRASĘ", NapisFont(), null);
            }
            // Holds the fader over the switch. CoKilkaStart releases it only after the next world
            // is ready, or after a failure.
            ScreenFader.HoldStart();
            if (idx >= 0) routeManager.SelectWJezdzie(idx);
            routeManager.StartCoroutine(CoKilkaStart(idx));
        }

        /// <summary>
        /// Waits up to 300 s for the next world. If loading fails but a world remains, the series
        /// is cut on the current route and the rider resets to its start. With no world at all, the
        /// ride ends and the menu returns.
        /// </summary>
        IEnumerator CoKilkaStart(int idx)
        {
            float t0 = Time.realtimeSinceStartup;
            yield return null;
            while (routeManager.Switching && Time.realtimeSinceStartup - t0 < 300f) yield return null;
            bool ok = idx >= 0 && routeManager.SelectedLoaded && routeManager.Selected == idx;
            if (ok) ScreenFader.PlanszaUwaga("");
            if (!ok)
            {
                if (!routeManager.Ready || routeManager.CurrentPath == null)
                {
                    Debug.LogError("[kilka] kolejna trasa się nie wczytała i nie ma świata — koniec jazdy");
                    PelnaTrasaHudZywo.Wylacz();
                    ScreenFader.PlanszaKoniec();
                    ScreenFader.HoldEnd();
                    KilkaTrasJazda.Koniec();
                    ShowMenu();
                    yield break;
                }
                KilkaTrasJazda.UcinamNaBiezacej(routeManager.SelectedId, NazwaTrasy(routeManager.SelectedId));
                ScreenFader.Napis("NIE UDAŁO SIĘ WCZYTAĆ TRASY", "JEDZIESZ DALEJ: " + NazwaTrasy(routeManager.SelectedId).ToUpperInvariant(), NapisFont(), null);
                if (routeManager.rider != null) routeManager.rider.ResetToStart();
                yield return new WaitForSecondsRealtime(1.5f);
            }
            // A test start offset places the rider that many metres before the finish of the new
            // leg, never below 0.
            if (ok && KilkaTrasJazda.TestStartPrzedKoncemM > 0f && routeManager.CurrentPath != null)
            {
                RideOptsState st = RideOptions.Active;
                st.StartM = Mathf.Max(0f, routeManager.CurrentPath.TotalLength - KilkaTrasJazda.TestStartPrzedKoncemM);
                st.StartMode = RideStartMode.Custom;
                RideOptions.SetActive(st);
            }
            // Full-route cards stay up for at least 3 s from the start of the transition.
            if (KilkaTrasJazda.Pelna && KilkaTrasJazda.PrzejscieOd > 0f)
            {
                while (Time.realtimeSinceStartup - KilkaTrasJazda.PrzejscieOd < 3f) yield return null;
            }
            if (KilkaTrasJazda.Pelna && ok) PelnaTrasaBramy.Zastosuj(routeManager.SelectedId);
            float naprawa = ScreenFader.PlanszaNaprawa();
            // Waits for the card to report ready, but no longer than its repair time plus 3 s;
            // after that it is forced closed and logged.
            float strazDo = Time.realtimeSinceStartup + naprawa + 3f;
            while (!ScreenFader.PlanszaGotowa && Time.realtimeSinceStartup < strazDo) yield return null;
            if (!ScreenFader.PlanszaGotowa)
            {
                Debug.LogWarning("[pelna] plansza nie skończyła naprawy kabla w czasie — odsłaniam");
                ScreenFader.PlanszaKoniec();
            }
            PelnaTrasaHudZywo.Wylacz();
            ScreenFader.HoldEnd();
            UiFreeRideNow();
        }

        /// <summary>
        /// The link is built once, as a child of the account text, anchored to its bottom-right
        /// corner. With pivot at the top it hangs 2 px below the text. Later calls only show it
        /// when logged in and hide it otherwise.
        /// </summary>
        void SetDeleteAccountLink(bool logged)
        {
            if (profileAccountText == null) return;
            if (DeleteAccountLink == null)
            {
                GameObject go = new GameObject("DeleteAccountLink", typeof(RectTransform));
                RectTransform rt = (RectTransform)go.transform;
                rt.SetParent(profileAccountText.rectTransform, false);
                rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
                rt.pivot = new Vector2(1f, 1f);
                rt.anchoredPosition = new Vector2(0f, -2f);
                rt.sizeDelta = new Vector2(150f, 20f);
                TextMeshProUGUI tx = go.AddComponent<TextMeshProUGUI>();
                tx.font = profileAccountText.font;
                tx.fontSize = 13f;
                tx.color = HudSkin.Muted;
                tx.text = "<u>Usuń konto</u>";
                tx.alignment = TextAlignmentOptions.TopRight;
                tx.raycastTarget = true;
                Button b = go.AddComponent<Button>();
                b.targetGraphic = tx;
                b.transition = Selectable.Transition.None;
                b.onClick.AddListener(() => { BramevelSafari.Open(DeleteAccountUrl); });
                DeleteAccountLink = tx;
            }
            DeleteAccountLink.gameObject.SetActive(logged);
        }

        // ---------------- Panele ----------------
        public void UiToggleProfile()
        {
            // On open it reloads the fields and, when logged in, asks the account for a fresh
            // profile. Closing saves the fields.
            if (profilePanel == null) return;
            bool open = !profilePanel.activeSelf;
            if (open)
            {
                RefreshProfileUi();
                if (bridge != null && wpLogged) bridge.SendWpProfileGet();
                if (optionsPanel != null) optionsPanel.SetActive(false);
                if (garagePanel != null) garagePanel.SetActive(false);
                if (accountPanel != null) accountPanel.SetActive(false);
                if (workoutsPanel != null) workoutsPanel.SetActive(false);
            }
            else SaveProfileFields();
            profilePanel.SetActive(open);
        }

        /// <summary>
        /// Opening saves the profile fields only if the profile panel is closing here, and the
        /// chips are redrawn after the panel becomes active.
        /// </summary>
        public void UiToggleOptions()
        {
            if (optionsPanel == null) return;
            bool open = !optionsPanel.activeSelf;
            if (open && profilePanel != null) { SaveProfileFields(); profilePanel.SetActive(false); }
            if (open && garagePanel != null) garagePanel.SetActive(false);
            if (open && accountPanel != null) accountPanel.SetActive(false);
            if (open && workoutsPanel != null) workoutsPanel.SetActive(false);
            optionsPanel.SetActive(open);
            if (open) RefreshOptionsUi();
        }

        /// <summary>
        /// Opening closes all other panels, the sensors panel included, after saving the profile
        /// fields if the profile panel is assigned.
        /// </summary>
        public void UiToggleWorkouts()
        {
            if (workoutsPanel == null) return;
            bool open = !workoutsPanel.activeSelf;
            if (open)
            {
                if (profilePanel != null) { SaveProfileFields(); profilePanel.SetActive(false); }
                if (optionsPanel != null) optionsPanel.SetActive(false);
                if (garagePanel != null) garagePanel.SetActive(false);
                if (accountPanel != null) accountPanel.SetActive(false);
                if (sensorsPanel != null) sensorsPanel.SetActive(false);
            }
            workoutsPanel.SetActive(open);
        }

        /// <summary>
        /// Makes sure the workouts panel is open, then starts a new workout on its WorkoutsScreen,
        /// looking on the panel first and then in its children, inactive ones included.
        /// </summary>
        public void UiWorkoutCreateNew()
        {
            if (workoutsPanel == null) return;
            if (!workoutsPanel.activeSelf) UiToggleWorkouts();
            WorkoutsScreen ws = workoutsPanel.GetComponent<WorkoutsScreen>();
            if (ws == null) ws = workoutsPanel.GetComponentInChildren<WorkoutsScreen>(true);
            if (ws != null) ws.UiNew();
        }

        public void UiQuit()
        {
            GarvoRiaCleanExit.RequestQuit();
        }

        public void UiSaveProfile()
        {
            SaveProfileFields();
            if (profilePanel != null) profilePanel.SetActive(false);
        }

        /// <summary>
        /// The name is always saved, trimmed, even when empty. Weight is kept only inside 30–200 kg
        /// and FTP only inside 50–600 W; other input is ignored and the old value stays. A change
        /// above 0.01 is pushed to the account when logged in. "72,5" is read as 72.5.
        /// </summary>
        void SaveProfileFields()
        {
            if (nameInput != null) PlayerPrefs.SetString(KeyName, nameInput.text.Trim());
            bool changed = false;
            float kg;
            if (weightInput != null && TryNum(weightInput.text, out kg) && kg >= 30f && kg <= 200f)
            {
                changed |= Mathf.Abs(PlayerPrefs.GetFloat(KeyWeight, 0f) - kg) > 0.01f;
                PlayerPrefs.SetFloat(KeyWeight, kg);
            }
            float ftp;
            if (ftpInput != null && TryNum(ftpInput.text, out ftp) && ftp >= 50f && ftp <= 600f)
            {
                changed |= Mathf.Abs(PlayerPrefs.GetFloat(KeyFtp, 0f) - ftp) > 0.01f;
                PlayerPrefs.SetFloat(KeyFtp, ftp);
            }
            PlayerPrefs.Save();
            if (changed && bridge != null && wpLogged)
                bridge.SendWpSetProfile(PlayerPrefs.GetFloat(KeyWeight, 0f), PlayerPrefs.GetFloat(KeyFtp, 0f));
            RefreshHeader();
        }

        /// <summary>
        /// When both input fields exist, the values go through them so the fields and the prefs
        /// agree. Otherwise the same ranges and account sync are applied directly.
        /// </summary>
        internal void NowaWagaFtp(float kg, float ftp)
        {
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            if (weightInput != null && ftpInput != null)
            {
                weightInput.text = kg.ToString("0.0", inv);
                ftpInput.text = ftp.ToString("0", inv);
                SaveProfileFields();
                return;
            }
            bool changed = false;
            if (kg >= 30f && kg <= 200f)
            {
                changed |= Mathf.Abs(PlayerPrefs.GetFloat(KeyWeight, 0f) - kg) > 0.01f;
                PlayerPrefs.SetFloat(KeyWeight, kg);
            }
            if (ftp >= 50f && ftp <= 600f)
            {
                changed |= Mathf.Abs(PlayerPrefs.GetFloat(KeyFtp, 0f) - ftp) > 0.01f;
                PlayerPrefs.SetFloat(KeyFtp, ftp);
            }
            PlayerPrefs.Save();
            if (changed && bridge != null && wpLogged)
                bridge.SendWpSetProfile(PlayerPrefs.GetFloat(KeyWeight, 0f), PlayerPrefs.GetFloat(KeyFtp, 0f));
            RefreshHeader();
        }

        /// <summary>
        /// A decimal comma is accepted by turning it into a point before an invariant-culture
        /// parse; null gives false.
        /// </summary>
        static bool TryNum(string s, out float v)
        {
            return float.TryParse((s ?? "").Replace(',', '.').Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v);
        }

        /// <summary>
        /// Gender is stored without being sent to the account.
        /// </summary>
        public void UiGenderM() { PlayerPrefs.SetString(KeyGender, "M"); RefreshProfileUi(); }
        public void UiGenderK() { PlayerPrefs.SetString(KeyGender, "K"); RefreshProfileUi(); }

        public void UiQuality0() { SetQuality(0); }
        public void UiQuality1() { SetQuality(1); }
        public void UiQuality2() { SetQuality(2); }

        /// <summary>
        /// Saves a clamped level, applies it at once, and redraws the chips.
        /// </summary>
        void SetQuality(int chip)
        {
            PlayerPrefs.SetInt(KeyQuality, Mathf.Clamp(chip, 0, 2));
            PlayerPrefs.Save();
            ApplyQualityPreset();
            RefreshOptionsUi();
        }

        public void UiRes0() { SetRes(0); }
        public void UiRes1() { SetRes(1); }
        public void UiRes2() { SetRes(2); }
        public void UiRes3() { SetRes(3); }

        /// <summary>
        /// The editor skips the actual resolution change. The chip refresh runs 0.2 s later because
        /// the new screen size is not visible at once.
        /// </summary>
        void SetRes(int i)
        {
            PlayerPrefs.SetInt(KeyResIdx, i);
            PlayerPrefs.Save();
            if (!Application.isEditor) ApplySavedResolution();
            Invoke("RefreshOptionsUi", 0.2f);
        }

        public void UiScale0() { SetScale(0); }
        public void UiScale1() { SetScale(1); }
        public void UiScale2() { SetScale(2); }
        public void UiScale3() { SetScale(3); }

        /// <summary>
        /// Out-of-range indices are clamped to the nearest chip before the value is stored and
        /// applied.
        /// </summary>
        void SetScale(int i)
        {
            PlayerPrefs.SetFloat(KeyRenderScale, ScaleVals[Mathf.Clamp(i, 0, ScaleVals.Length - 1)]);
            PlayerPrefs.Save();
            ApplyRenderScale();
            RefreshOptionsUi();
        }

        public void UiFps0() { SetFps(0); }
        public void UiFps1() { SetFps(1); }
        public void UiFps2() { SetFps(2); }
        public void UiFps3() { SetFps(3); }

        /// <summary>
        /// Picking "no limit" saves 0 explicitly, which also turns off the Mac battery fallback in
        /// FpsCap.
        /// </summary>
        void SetFps(int i)
        {
            int lim = FpsVals[Mathf.Clamp(i, 0, FpsVals.Length - 1)];
            PlayerPrefs.SetInt(KeyFpsLimit, lim);
            PlayerPrefs.Save();
            ApplyFrameCap();
            RefreshOptionsUi();
        }

        public void UiToggleShowFps()
        {
            // Flips between 0 and 1; any value at or below 0 counts as off.
            PlayerPrefs.SetInt(KeyShowFps, PlayerPrefs.GetInt(KeyShowFps, 0) <= 0 ? 1 : 0);
            PlayerPrefs.Save();
            RefreshOptionsUi();
        }

        /// <summary>
        /// Runs every frame: hint timers, the power check, the backdrop crop after a screen-size
        /// change (only while the backdrop shows), and the FPS counter.
        /// </summary>
        void Update()
        {
            BtHintTick();
            ZasilanieTick();
            if (backdropRaw != null && backdropRaw.enabled && (Screen.width != bdW || Screen.height != bdH))
                RefreshBackdrop();
            UpdateFpsCounter();
        }

        void UpdateFpsCounter()
        {
            if (fpsCounter == null || !fpsCounter.gameObject.activeSelf) return;
            // wygładzona średnia, napis co 0,25 s
            float dt = Time.unscaledDeltaTime;
            // Exponential smoothing with weight dt × 4, capped at 1: at 60 FPS, dt is 0.0167 s, so
            // each frame moves the average about 6.7% toward the current rate. The text is
            // rewritten at most every 0.25 s.
            if (dt > 0f) fpsEma += (1f / dt - fpsEma) * Mathf.Clamp01(dt * 4f);
            if (Time.unscaledTime >= fpsNextT)
            {
                fpsNextT = Time.unscaledTime + 0.25f;
                fpsCounter.text = string.Format("FPS: {0:0}", fpsEma);
            }
        }
        /// <summary>
        /// fpsNextT starts at 0, so the first visible frame writes the text at once.
        /// </summary>
        float fpsEma = 0f, fpsNextT;

        /// <summary>
        /// The toggle takes effect asynchronously, so the chips are redrawn 0.2 s later.
        /// </summary>
        public void UiToggleFullscreen()
        {
            Screen.fullScreen = !Screen.fullScreen;
            Invoke("RefreshOptionsUi", 0.2f);
        }

        public void UiToggleVsync()
        {
            // Flips between off and one frame interval, saves the choice, and re-applies the frame
            // cap, since the uncapped target differs with VSync.
            int v = QualitySettings.vSyncCount > 0 ? 0 : 1;
            QualitySettings.vSyncCount = v;
            PlayerPrefs.SetInt(KeyVsync, v);
            PlayerPrefs.Save();
            ApplyFrameCap(); // limit klatek zależy od VSync
            RefreshOptionsUi();
        }

        /// <summary>Kadr POV, linia faktów i przycięcie tekstury wpisu trasy.</summary>
        private static class RoutePov
        {
            /// <summary>
            /// Returns null when there is no entry or no POV image, which RefreshBackdrop treats as
            /// "hide the backdrop".
            /// </summary>
            public static UnityEngine.Texture Texture(RouteEntry e)
            {
                if (e == null || e.povImage == null) return null;
                return e.povImage.texture;
            }

            public static string FactsLine(RouteEntry e)
            {
                if (e == null) return "";
                return e.FactsLine() ?? "";
            }

            public static Rect CoverUv(UnityEngine.Texture tex, float aspect)
            {
                return RouteEntry.CoverUv(tex, aspect);
            }
        }
    }
}
