/*
 * Drives the ride HUD from bridge events. OnTelemetry writes time, power or pace, heart rate,
 * cadence, speed, distance to the finish, the zone bar, the grade and per-kilometre splits into
 * the referenced TMP texts, and switches labels and font fitting when the sport maps to running. A
 * separate layout path reads a HUD size level from PlayerPrefs and searches for the largest canvas
 * zoom that still fits the panels (FitCanvasK over FitsCanvas). It can also enlarge the top-centre
 * stack, then applies the zoom through the CanvasScaler's reference resolution. Level 3 hides the
 * ride panels through CanvasGroups and fades the button bar back in on input. Update and SyncPause
 * keep the pause menu, its icon and texts, and the bridge's pause flag in step each frame, while
 * ApplyPause picks the overlay message from the telemetry's pause reason. Many scene children are
 * found by name with FindDeep and cached after a first attempt, so renaming them turns the
 * matching behaviour off without an error.
 */
using System.Collections.Generic;
using GarvoRia.Grafika;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using GarvoRia.Core;

namespace GarvoRia
{
    /// <summary>
    /// HUD V3: trzyma referencje do UI i aktualizuje je w OnTelemetry.
    /// </summary>
    public class HudV3Controller : MonoBehaviour
    {
        /// <summary>
        /// Source of telemetry, result, gear and connection events; OnEnable subscribes only when
        /// this is set, and without it OnEnable also skips the waiting overlay and the first
        /// ApplyHudScale.
        /// </summary>
        public BridgeClient bridge;
        public RiderController rider;
        public RoadPath path;
        public CameraRig cameraRig;

        [Header("Góra — środek")]
        public TMP_Text timeText;
        public TMP_Text powerText;
        public TMP_Text hrText;
        public TMP_Text cadenceText;
        public TMP_Text statsText; 
        public TMP_Text speedText;
        public TMP_Text wkgText;
        public TMP_Text distText;
        public TMP_Text cadenceText2;
        [Header("Minimapa")]
        public TMP_Text gradeText;
        public Image[] zoneSegs;
        [Header("Dół")]
        public GameObject graphPanel;
        public LiveGraph graph;
        public RectTransform graphMarker;
        public Image progressFill;
        public TMP_Text gearText;
        public TMP_Text camModeText;
        public GameObject menuPanel;
        UiEscapeRouter escapeRouter;

        [Header("Kilometrówki")]
        public TMP_Text splitsText;
        [Header("Stany")]
        public GameObject pauseOverlay;
        public TMP_Text pauseText;
        public TMP_Text pauseHint;
        public GameObject pauseSensorsBtn;
        public GameObject waitingOverlay;
        public GameObject resultPanel;
        public TMP_Text resultText;

        [Header("Strefy mocy")]
        public float ftp = 200f;
        /// <summary>
        /// Gear shown on the HUD and sent to the bridge; SetGear and OnGearMsg clamp it to 1–24,
        /// while OnTelemetry copies any positive gear from the message.
        /// </summary>
        int currentGear = 12;
        string runHint = "";
        /// <summary>
        /// Kept from the last telemetry that carried kg &gt; 0, so a message with kg 0 leaves the
        /// previous weight in place.
        /// </summary>
        float riderKg;        // ciężar do W/kg
        float camToastT;      // ile jeszcze wisi napis przy przełączniku widoku

        public float LastDistance { get; private set; }

        /// <summary>
        /// When the dev drive HUD is active, gear keys step it instead of the gear and pause is not
        /// allowed.
        /// </summary>
        bool DevActive => devDrive != null && devDrive.Active;
        [System.NonSerialized] public DevDriveHud devDrive;
        /// <summary>
        /// The gear panel may show in cycling mode; in running mode only when a dev drive HUD
        /// component exists.
        /// </summary>
        public bool PanelBieguDozwolony => !bieg || devDrive != null;

        /// <summary>
        /// True while the telemetry's sport maps to running: the power cell then shows pace,
        /// cadence shows steps per minute and the W/kg cell shows treadmill incline.
        /// </summary>
        bool bieg;
        bool biegLblTried;
        TMP_Text pwLbl;
        TMP_Text cadLbl;
        TMP_Text wkgLbl;
        string pwLblOrig;
        string cadLblOrig;
        string wkgLblOrig;
        GameObject gearPanel;

        /// <summary>
        /// In running mode the pace text auto-sizes between 0.5 and 0.78 of its base size (the
        /// maximum also multiplied by the text scale), and the cadence and incline labels may
        /// shrink to 12 and 10.
        /// </summary>
        const float TempoMaxK = 0.78f;
        const float TempoMinK = 0.5f;
        const float KadencjaMin = 12f;
        const float NachMin = 10f;
        TextWrappingModes pwWrapOrig;
        TextWrappingModes cadLblWrapOrig;
        TextWrappingModes wkgLblWrapOrig;
        float cadLblSpacingOrig;
        bool czcionkiZnane;

        /// <summary>
        /// At level 3 the bar buttons stay visible for 4 s after the last wake input and fade out
        /// over the final 0.35 s, with alpha equal to the remaining time divided by 0.35.
        /// </summary>
        const float HudOffBarSec = 4f;
        const float HudOffBarFade = 0.35f;
        /// <summary>
        /// Set to 3 whenever ApplyHudScale logs a new layout on a screen with the mobile bar; this
        /// class never reads or clears it.
        /// </summary>
        public static int UkladPilny;
        float barShowT;
        float offScanT;
        bool offApplied;
        /// <summary>
        /// One CanvasGroup per panel name used to hide panels at level 3; offBase holds each
        /// group's raycast and interactable flags as first seen, so leaving level 3 can put them
        /// back.
        /// </summary>
        readonly Dictionary<string, CanvasGroup> offGroups = new Dictionary<string, CanvasGroup>();
        readonly Dictionary<CanvasGroup, (bool ray, bool inter)> offBase = new Dictionary<CanvasGroup, (bool ray, bool inter)>();

        /// <summary>
        /// Scale applied to the top-centre stack and the left panel when the centre is boosted;
        /// PanelGap is the spacing between panels and PhoneGraphMinW the narrowest graph accepted
        /// on mobile bar layouts, all in canvas units.
        /// </summary>
        const float BoostK = 1.15f;
        const float BoostMinCanvas = 1.35f;
        const float PanelGap = 8f;
        const float PhoneGraphMinW = 520f;

        CanvasScaler scaler;
        /// <summary>
        /// Reference resolution captured once before any zoom, because ApplyCanvasScale divides it
        /// by k; every fit calculation starts from this base, not from the current value.
        /// </summary>
        Vector2 scalerBase;
        bool scalerBaseTaken;
        bool boosted;
        bool boostedLeftBelow;
        Vector2 leftBase;
        bool leftBaseTaken;
        RectTransform graphRt;
        Vector2 graphBase;
        bool graphBaseTaken;
        int lastScreenW;
        int lastScreenH;
        RidersList riders;
        /// <summary>
        /// Riders list row limit as first seen (at least 2); FitDesktopRiders never raises maxRows
        /// above it, so it can restore the original count after shrinking.
        /// </summary>
        int ridersBaseRows = -1;
        /// <summary>
        /// Key of the last logged scale result, so the log line and UkladPilny fire only when the
        /// level, zoom, boost, shift or screen actually change.
        /// </summary>
        string ostatniWynikSkali;

        float appliedTextK = 1f;
        /// <summary>
        /// Size of each scaled text at factor 1, found on first sight by dividing the current sizes
        /// by appliedTextK, so later rescaling starts from the base and does not compound.
        /// </summary>
        readonly Dictionary<TMP_Text, (float rozmiar, bool auto, float min, float max)> textBase =
            new Dictionary<TMP_Text, (float rozmiar, bool auto, float min, float max)>();
        float appliedCanvasK = 1f;
        /// <summary>
        /// Zoom chosen by ApplyHudScale; OnTelemetry reapplies it on each message and uses 1
        /// instead once the message reports the ride finished.
        /// </summary>
        float wantCanvasK = 1f;
        readonly Dictionary<RectTransform, Vector2> boostBase = new Dictionary<RectTransform, Vector2>();

        /// <summary>
        /// State of the current kilometre split: start time and distance, time-weighted sums of
        /// power and heart rate with their time totals; prevT of -1 means no telemetry has been
        /// seen since the last reset.
        /// </summary>
        int lastKm;
        float segStartT;
        float segStartD;
        float segWSum;
        float segWT;
        float segHrSum;
        float segHrT;
        float prevT = -1f;
        readonly List<string> splits = new List<string>();

        float ftpCheckT;
        /// <summary>
        /// -2 matches no zone index, so the next UpdateZones repaints; RefreshFtp sets it again
        /// when the FTP changes.
        /// </summary>
        int lastZone = -2;
        float gradeSm;
        /// <summary>
        /// Starts far from any real grade so the first smoothed value is always written.
        /// </summary>
        float gradeShown = -999f;

        bool resultShown;
        bool pauseSent;
        /// <summary>
        /// PauseAllowed needs telemetry within the last 3 s; -99 keeps pause disallowed until the
        /// first message arrives.
        /// </summary>
        float lastTelT = -99f;
        Image menuIco;
        Sprite icoBurger;
        Sprite icoPause;
        bool menuIcoTried;
        float menuIcoNextT;
        TMP_Text menuTitle;
        bool menuTitleTried;
        const float PauzaOpisH = 60f;
        TMP_Text pauzaOpis;
        bool pauzaOpisTried;
        bool pauzaZOkna;
        float pauzaZOknaT;
        bool podpTejJazdy;
        MainMenuController menuCtl;
        /// <summary>
        /// PlayerPrefs counter that limits the pause hint toast to three showings across sessions.
        /// </summary>
        const string PodpKlucz = "bramevel.pauza.podp";
        TMP_Text btnWrocTx;
        TMP_Text btnZakonczTx;
        string btnWrocOrig;
        string btnZakonczOrig;
        bool btnPauzyTried;
        TMP_Text waitTx;
        string waitOrig;
        bool waitTried;
        TMP_Text distUnitText;
        bool distUnitTried;
        RemoteRiders gapRemotes;
        float gapRemotesFindT = -99f;
        Image mrokPauzy;
        Image mrokCzekania;
        TMP_Text[] pauzaObrys;
        /// <summary>
        /// Offset in canvas units of each of the eight dark copies drawn behind the pause text to
        /// form an outline.
        /// </summary>
        const float ObrysJ = 3.2f;
        /// <summary>
        /// -1 marks widths not measured yet; pauzaSzer stays -1 until the pause text is first
        /// narrowed between side columns.
        /// </summary>
        float pauzaSzer = -1f;
        float pauzaSzerBaza = -1f;
        float pauzaHintBaza = -1f;

        /// <summary>
        /// Panels hidden entirely at level 3; HudOffBar lists the buttons that stay hidden but fade
        /// back in on touch, press or mouse movement.
        /// </summary>
        static readonly string[] HudOffPanels = { "MinimapPanel", "GraphPanel", "ProgressBar", "TimePill", "CenterPanel", "SubBar", "FreeRidePanel", "ElevPanel", "RidersPanel", "RadioInfo", "WorkoutTarget", "TargetBar" };
        static readonly string[] HudOffBar = { "MenuBtn", "SettingsBtn", "RadioBtn", "ErgBtn", "FotoBtn", "GearPanel", "BiegZakladka" };
        /// <summary>
        /// Indexed by Rozmiar 0–2; texts are enlarged 1.3× even at the default level. CanvasKByMode
        /// is the wanted canvas zoom per level before fitting trims it down.
        /// </summary>
        static readonly float[] TextKByMode = { 1.3f, 1.3f, 1.4f };
        static readonly float[] CanvasKByMode = { 1f, 1.2f, 1.4f };
        /// <summary>
        /// Panels whose texts ApplyTextScale rescales; BoostStack lists the top-centre panels
        /// scaled and spread together when the centre is boosted.
        /// </summary>
        static readonly string[] ScalePanels = { "TimePill", "CenterPanel", "SubBar", "TargetBar", "FreeRidePanel", "ElevPanel", "GearPanel", "GraphPanel", "WorkoutTarget" };
        static readonly string[] BoostStack = { "TimePill", "CenterPanel", "SubBar" };
        static readonly string[] BarButtons = { "MenuBtn", "SettingsBtn", "RadioBtn", "ErgBtn" };
        /// <summary>
        /// Set by ApplyHudScale to 1/k when the mobile bar is present and to 1 otherwise;
        /// FitsCanvas measures the bar buttons with the same factor.
        /// </summary>
        public static float BarCompScale = 1f;
        /// <summary>
        /// Eight outline directions; the diagonals use 0.7 so their length is about 1 (0.7 × √2 ≈
        /// 0.99), keeping the outline even all round.
        /// </summary>
        static readonly Vector2[] ObrysKier =
        {
            new Vector2(1f, 0f), new Vector2(-1f, 0f), new Vector2(0f, 1f), new Vector2(0f, -1f),
            new Vector2(0.7f, 0.7f), new Vector2(-0.7f, 0.7f), new Vector2(0.7f, -0.7f), new Vector2(-0.7f, -0.7f)
        };

        /// <summary>
        /// Switches labels between cycling and running. The early return needs biegLblTried, so the
        /// first call always looks the labels up even if the mode did not change; originals are
        /// saved then, with fixed fallbacks when a label is missing. Leaving running restores fonts
        /// and then reapplies the current text scale so auto-size limits changed for running return
        /// to their scaled values.
        /// </summary>
        private void UstawTrybBiegu(bool on)
        {
            if (on == bieg && biegLblTried) return;
            bool byl = bieg;
            bieg = on;
            if (!biegLblTried)
            {
                biegLblTried = true;
                var pwT = FindDeep(transform, "PwLbl");
                pwLbl = pwT != null ? pwT.GetComponent<TMP_Text>() : null;
                pwLblOrig = pwLbl != null ? pwLbl.text : "W";
                var cdT = FindDeep(transform, "CadLbl");
                cadLbl = cdT != null ? cdT.GetComponent<TMP_Text>() : null;
                cadLblOrig = cadLbl != null ? cadLbl.text : "RPM";
                var wgT = wkgText != null && wkgText.transform.parent != null ? wkgText.transform.parent.Find("WkgU") : null;
                wkgLbl = wgT != null ? wgT.GetComponent<TMP_Text>() : null;
                wkgLblOrig = wkgLbl != null ? wkgLbl.text : "W/KG";
                var gpT = FindDeep(transform, "GearPanel");
                gearPanel = gpT != null ? gpT.gameObject : null;
            }
            if (pwLbl != null) pwLbl.text = bieg ? "/KM" : pwLblOrig;
            if (cadLbl != null) cadLbl.text = bieg ? "KADENCJA" : cadLblOrig;
            if (wkgLbl != null) wkgLbl.text = bieg ? "NACH. %" : wkgLblOrig;
            // Re-evaluated on every call so the gear panel follows the mode from each telemetry
            // message as well as the new HUD and the running window state.
            bool okDozw = PanelBieguDozwolony && (HudNowy.Aktywny || !HudBiegOkienko.Ukryty);
            if (gearPanel != null && gearPanel.activeSelf != okDozw) gearPanel.SetActive(okDozw);
            if (bieg) CzcionkiBiegu();
            else if (byl)
                { CzcionkiBiegu(); ApplyTextScale(appliedTextK); }
        }

        /// <summary>
        /// The first call snapshots wrapping and letter spacing so cycling mode can restore them.
        /// In running mode it turns on auto-size with floors of 12 and 10 for the labels and fits
        /// the pace text between fractions of its base size. Leaving running restores wrapping and
        /// spacing but leaves auto-size limits, which UstawTrybBiegu then resets through
        /// ApplyTextScale.
        /// </summary>
        private void CzcionkiBiegu()
        {
            if (!czcionkiZnane)
            {
                czcionkiZnane = true;
                pwWrapOrig = powerText != null ? powerText.textWrappingMode : TextWrappingModes.Normal;
                cadLblWrapOrig = cadLbl != null ? cadLbl.textWrappingMode : TextWrappingModes.Normal;
                cadLblSpacingOrig = cadLbl != null ? cadLbl.characterSpacing : 0f;
                wkgLblWrapOrig = wkgLbl != null ? wkgLbl.textWrappingMode : TextWrappingModes.Normal;
            }
            // Podpis NACH.% w biegu: bez zawijania i ze zmniejszeniem napis mieści się
            // pod wielkimi cyframi tempa.
            if (wkgLbl != null)
            {
                wkgLbl.textWrappingMode = bieg ? TextWrappingModes.NoWrap : wkgLblWrapOrig;
                if (bieg)
                {
                    // The new maximum is the larger of the current maximum and 10, the minimum the
                    // smaller of 10 and that maximum, so min never exceeds max; a label at size 8
                    // ends with both at 10.
                    var naMaks = wkgLbl.enableAutoSizing ? wkgLbl.fontSizeMax : wkgLbl.fontSize;
                    wkgLbl.enableAutoSizing = true;
                    wkgLbl.fontSizeMax = Mathf.Max(NachMin, naMaks);
                    wkgLbl.fontSizeMin = Mathf.Min(NachMin, wkgLbl.fontSizeMax);
                }
            }
            // Podpis KADENCJA przy tempie: bez własnego odstępu liter i zawijania ucieka z belki.
            if (cadLbl != null)
            {
                cadLbl.textWrappingMode = bieg ? TextWrappingModes.NoWrap : cadLblWrapOrig;
                cadLbl.characterSpacing = bieg ? 0f : cadLblSpacingOrig;
                if (bieg)
                {
                    var naMaks = cadLbl.enableAutoSizing ? cadLbl.fontSizeMax : cadLbl.fontSize;
                    cadLbl.enableAutoSizing = true;
                    cadLbl.fontSizeMax = Mathf.Max(KadencjaMin, naMaks);
                    cadLbl.fontSizeMin = Mathf.Min(KadencjaMin, cadLbl.fontSizeMax);
                }
            }
            if (powerText == null) return;
            powerText.textWrappingMode = bieg ? TextWrappingModes.NoWrap : pwWrapOrig;
            if (!bieg) return;
            // Base size comes from textBase when ApplyTextScale has seen the text, otherwise from
            // the current size divided by appliedTextK. Example: base 60 at text scale 1.3 gives a
            // maximum of 60 × 1.3 × 0.78 ≈ 60.8 and a minimum of 30.
            var bazaPow = textBase.TryGetValue(powerText, out var bazowe) ? bazowe.rozmiar
                : powerText.fontSize / Mathf.Max(0.01f, appliedTextK);
            powerText.enableAutoSizing = true;
            powerText.fontSizeMax = bazaPow * Mathf.Max(1f, appliedTextK) * TempoMaxK;
            powerText.fontSizeMin = bazaPow * TempoMinK;
        }

        /// <summary>
        /// Pace in min:sec per km from speed in m/s. The negated comparison also sends NaN to the
        /// dash. Example: 3 m/s → 1000 / 3 ≈ 333 s → "5:33"; below about 0.56 m/s the pace reaches
        /// 1800 s and also shows a dash.
        /// </summary>
        public static string Tempo(float vMs)
        {
            if (!(vMs > 0.3f)) return "–";
            int s = Mathf.RoundToInt(1000f / vMs);
            if (s >= 1800) return "–"; // wolniej niż 30:00 na km
            return (s / 60) + ":" + (s % 60).ToString("00");
        }
        /// <summary>
        /// In running mode a non-negative steps-per-minute value wins over crank cadence; a
        /// negative result shows BrakOdczytu.
        /// </summary>
        string CadTxt(BridgeMsg t)
        {
            // W biegu kadencja to częstotliwość kroku (spm), nie obroty korby.
            float kad = bieg && t.spm >= 0f ? t.spm : t.cadence;
            return !(kad < 0f) ? Mathf.RoundToInt(kad).ToString() : BrakOdczytu;
        }

        public const string BrakOdczytu = "--";

        /// <summary>Rozmiar HUD-u, zapis w PlayerPrefs: 0 = domyślny, 1 = większy, 2 = największy, 3 = bez HUD.</summary>
        public const string KeyHudScale = "bramevel.hudScale2";
        /// <summary>
        /// Level that hides the ride panels; Rozmiar maps it to size level 0 for panel sizing.
        /// </summary>
        public const int HudOffMode = 3;
        /// <summary>
        /// On the TV platform cycling stops at level 2, so level 3 cannot be reached from the
        /// button there; DebugSetHudScale still allows it.
        /// </summary>
        private static int MaxHudMode => BramevelPlatforma.Telewizor ? 2 : HudOffMode;
        /// <summary>Poziom 3 (bez HUD) ukrywa panele, więc rozmiar paneli niesie wyłącznie poziom 0–2.</summary>
        int Rozmiar => hudScale < HudOffMode ? hudScale : 0;

        int hudScale;

        /// <summary>
        /// True only while level 3 is applied and this component is active and enabled; OnDisable
        /// clears it.
        /// </summary>
        public static bool BezHud { get; private set; }

        /// <summary>
        /// Anchored Y values for the top of the centre stack, the centre panel's base and the top
        /// of the left column; the phone skin uses different offsets. LeftTopY is a distance down
        /// from the top edge.
        /// </summary>
        static float StackTopY => HudSkin.PhoneHud ? -12f : -16f;
        static float CenterBaseY => HudSkin.PhoneHud ? -64f : -16f;
        static float LeftTopY => HudSkin.PhoneHud ? 64f : 16f;

        /// <summary>
        /// True on mobile platforms or when any child is named FotoBtn; each read walks the
        /// hierarchy.
        /// </summary>
        bool HasMobileBar => BramevelPlatforma.Mobilna || FindDeep(transform, "FotoBtn") != null;

        public int HudScale => hudScale;
        public float CanvasK => appliedCanvasK;
        public bool CenterBoosted => boosted;

        /// <summary>
        /// Order matters: the skin is applied and companion components added first, then the stored
        /// level is read and clamped to the platform maximum, then the settings button is rebound.
        /// The layout itself is applied from OnEnable.
        /// </summary>
        void Awake()
        {
            HudSkin.Apply(transform);
            if (HudNowy.Wlaczony && GetComponent<HudNowy>() == null)
                gameObject.AddComponent<HudNowy>();
            if (MenuNowe.Aktywne && GetComponent<PauzaNowa>() == null)
                gameObject.AddComponent<PauzaNowa>();
            escapeRouter = FindFirstObjectByType<UiEscapeRouter>(FindObjectsInactive.Include);
            if (GarvoRiaDev.IsDev && devDrive == null && !BramevelPlatforma.Mobilna)
                devDrive = gameObject.AddComponent<DevDriveHud>();
            if (GetComponent<HudBiegOkienko>() == null)
                gameObject.AddComponent<HudBiegOkienko>();
            RefreshFtp();
            hudScale = Mathf.Clamp(PlayerPrefs.GetInt(KeyHudScale, 0), 0, MaxHudMode);
            RebindScaleButton();
        }

        /// <summary>
        /// Turns off (without removing) the button's persistent Inspector listeners and adds
        /// UiCycleHudScale; removing it first keeps it from being registered twice. The icon is
        /// hidden and an "Aa" label is created once, borrowing the font of the gear, power or
        /// heart-rate text; its size is 34% of button height, so a 56-unit button gets 19.
        /// </summary>
        void RebindScaleButton()
        {
            var btnT = FindDeep(transform, "SettingsBtn");
            var btn = btnT != null ? btnT.GetComponent<Button>() : null;
            if (btn == null) return;
            for (int i = 0; i < btn.onClick.GetPersistentEventCount(); i++)
                btn.onClick.SetPersistentListenerState(i, UnityEventCallState.Off);
            btn.onClick.RemoveListener(UiCycleHudScale);
            btn.onClick.AddListener(UiCycleHudScale);
            var ico = btnT.Find("Ico");
            if (ico != null && ico.gameObject.activeSelf) ico.gameObject.SetActive(false);
            if (btnT.Find("Txt") == null)
            {
                var btnRt = (RectTransform)btnT;
                var go = new GameObject("Txt", typeof(RectTransform));
                go.transform.SetParent(btnT, false);
                var rt = (RectTransform)go.transform;
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchorMin = rt.anchorMax = rt.pivot;
                rt.anchoredPosition = Vector2.zero;
                rt.sizeDelta = new Vector2(btnRt.sizeDelta.x - 4f, btnRt.sizeDelta.y * 0.7f);
                var tx = go.AddComponent<TextMeshProUGUI>();
                TMP_Text wzor = gearText != null ? gearText : powerText != null ? powerText : hrText;
                if (wzor != null) tx.font = wzor.font;
                tx.text = "Aa";
                tx.fontSize = Mathf.Round(btnRt.sizeDelta.y * 0.34f);
                tx.alignment = TextAlignmentOptions.Center;
                tx.color = new Color(0.93f, 0.95f, 0.97f, 1f);
                tx.raycastTarget = false;
            }
        }

        /// <summary>
        /// Canvas size in reference units from the CanvasScaler match formula using the unzoomed
        /// base: s = (sw/baseW)^(1−match) × (sh/baseH)^match, canvas = screen / s. Example: base
        /// 1920×1080, screen 2400×1080, match 1 gives s = 1 and a canvas of 2400×1080. Returns
        /// false without a scaler or with a degenerate factor.
        /// </summary>
        bool ScalerBase(out float baseW, out float baseH)
        {
            baseW = baseH = 0f;
            if (scaler == null) scaler = GetComponent<CanvasScaler>();
            if (scaler == null) return false;
            if (!scalerBaseTaken) { scalerBase = scaler.referenceResolution; scalerBaseTaken = true; }
            float match = scaler.matchWidthOrHeight;
            float sw = Mathf.Max(1, Screen.width);
            float sh = Mathf.Max(1, Screen.height);
            float s = Mathf.Pow(sw / Mathf.Max(1f, scalerBase.x), 1f - match) * Mathf.Pow(sh / Mathf.Max(1f, scalerBase.y), match);
            if (s <= 0.0001f || float.IsNaN(s)) return false;
            baseW = sw / s;
            baseH = sh / s;
            return true;
        }

        /// <summary>
        /// Reads sizeDelta, which equals the width only for panels with joined anchors; the
        /// fallback is used when no child has that name.
        /// </summary>
        float W(string nm, float fallback)
        {
            var rt = FindDeep(transform, nm) as RectTransform;
            return rt != null ? rt.sizeDelta.x : fallback;
        }

        float H(string nm, float fallback)
        {
            var rt = FindDeep(transform, nm) as RectTransform;
            return rt != null ? rt.sizeDelta.y : fallback;
        }

        /// <summary>
        /// Checks whether the panels fit at zoom k: the canvas shrinks to base / k units while
        /// panel sizes stay the same, so a larger k leaves less room. Mobile bar layouts need the
        /// bottom graph to fit between the bar or left panel and the gear panel inside the safe
        /// area; desktop centres the graph, shifts it right past the bar and returns that shift.
        /// Both then check two rider rows above the bottom panels, the top row width and the left
        /// column height. Without a scaler only k ≤ 1 fits.
        /// </summary>
        bool FitsCanvas(float k, bool boost, out float graphShift)
        {
            graphShift = 0f;
            if (!ScalerBase(out var baseW, out var baseH)) return k <= 1.001f;
            float cw = baseW / k;
            float ch = baseH / k;
            float bk = boost ? BoostK : 1f;
            float leftW = W("FreeRidePanel", 400f);
            float centerW = W("CenterPanel", 840f) * bk;
            float rightW = Mathf.Max(W("MinimapPanel", 340f), W("ElevPanel", 340f));
            float graphW = W("GraphPanel", 860f);
            float gearW = W("GearPanel", 340f);
            bool erg = WorkoutRun.Active;
            // On mobile bar layouts the buttons are counter-scaled by 1/k, so their footprint in
            // canvas units shrinks as k grows.
            float barK = HasMobileBar ? 1f / k : 1f;
            float barRight = 20f;
            float barH = 56f;
            foreach (var nm in BarButtons)
            {
                if (nm == "ErgBtn" && !erg) continue;
                var b = FindDeep(transform, nm) as RectTransform;
                if (b == null) continue;
                barRight += b.sizeDelta.x * barK + 12f;
                barH = Mathf.Max(barH, b.sizeDelta.y * barK);
            }
            var ridersRt = FindDeep(transform, "RidersPanel") as RectTransform;
            // Top of the riders panel as a distance down from the canvas top (its anchored y
            // negated), or 522 when the panel is absent.
            float ridersTop = ridersRt != null ? -ridersRt.anchoredPosition.y : 522f;
            float bottomReserve;
            if (HasMobileBar)
            {
                var foto = FindDeep(transform, "FotoBtn") as RectTransform;
                if (foto != null && foto.gameObject.activeSelf)
                {
                    barRight += foto.sizeDelta.x * barK + 12f;
                    barH = Mathf.Max(barH, foto.sizeDelta.y * barK);
                }
                float barEnd = barRight - 12f;
                float safeW = cw * Mathf.Clamp01(Screen.safeArea.width / Mathf.Max(1f, (float)Screen.width));
                // The graph starts after the bar end or after the left column, whichever is
                // further right, and needs at least 520 units plus gaps and the gear panel within
                // the safe width.
                if (Mathf.Max(barEnd + 16f, PhoneGraphMinX(k, boost)) + PhoneGraphMinW + 16f + gearW + 20f > safeW) return false;
                if (ridersTop + RidersList.PanelHeight(2) + PanelGap > ch - 24f - Mathf.Max(H("GearPanel", 158f), H("GraphPanel", 158f))) return false;
                bottomReserve = 24f + barH + PanelGap;
            }
            else
            {
                float graphLeft = cw / 2f - graphW / 2f;
                float gearLeft = cw - 20f - gearW - PanelGap;
                graphShift = Mathf.Max(0f, barRight + 16f - graphLeft);
                // The shifted graph's right edge must stay left of the gear panel. Example: canvas
                // 1600, graph 860 centred at 370–1230, gear 340 starting at 1232; a bar ending at
                // 400 gives a shift of 46 and a right edge of 1276, which fails.
                if (cw / 2f + graphW / 2f + graphShift > gearLeft) return false;
                bottomReserve = 24f + barH + PanelGap;
                if (ridersTop + RidersList.PanelHeight(2) + PanelGap > ch - 24f - H("GearPanel", 158f)) return false;
            }
            float ergH = H("ErgBtn", 56f);
            float leftH0 = H("FreeRidePanel", 500f);
            // An active workout raises the left column to at least 536 units and adds 80% of the
            // Erg button height plus 10; otherwise the column is counted as at most 500.
            float leftH = erg ? Mathf.Max(leftH0, 536f) : Mathf.Min(leftH0, 500f);
            float ergExtra = erg ? Mathf.Round(ergH * 0.8f) + 10f : 0f;
            if (boost)
            {
                // Bottom of the boosted centre panel as an anchored y, using the same scaling
                // about StackTopY as ApplyCenterBoost; the left column must start 12 below it
                // unless it clears the stack sideways.
                float centerBottom = StackTopY + (CenterBaseY - StackTopY) * bk - H("CenterPanel", 124f) * bk;
                float leftTop = LeftClearsBoostedCenter(cw) ? LeftTopY : Mathf.Max(LeftTopY, -centerBottom + 12f);
                if (leftTop + leftH * bk + ergExtra + bottomReserve > ch) return false;
                if (cw / 2f + centerW / 2f > cw - 20f - rightW - PanelGap) return false;
                if (cw / 2f - W("SubBar", 640f) * bk / 2f < 20f + leftW * bk + PanelGap) return false;
                return true;
            }
            // Unboosted row check with the default widths: 20 + 400 + 8 + 840 + 8 + 340 + 20 =
            // 1636, so a 1920-wide base fails at k 1.2 (canvas 1600) and passes at k 1.15 (canvas
            // about 1670).
            if (20f + leftW + PanelGap + centerW + PanelGap + rightW + 20f > cw) return false;
            if (LeftTopY + leftH + ergExtra + bottomReserve > ch) return false;
            return true;
        }

        /// <summary>
        /// X where the bottom-row graph may start on phones: 0 when the left column (boosted and
        /// moved below the centre if needed) ends above the graph top within the safe-area height,
        /// otherwise the point just right of the left panel.
        /// </summary>
        float PhoneGraphMinX(float k, bool boost)
        {
            if (!ScalerBase(out var baseW, out var baseH)) return 0f;
            float safeH = baseH / k * Mathf.Clamp01(Screen.safeArea.height / Mathf.Max(1f, (float)Screen.height));
            float bk = boost ? BoostK : 1f;
            bool erg = WorkoutRun.Active;
            float leftH0 = H("FreeRidePanel", 500f);
            float leftH = erg ? Mathf.Max(leftH0, 536f) : Mathf.Min(leftH0, 500f);
            float ergExtra = erg ? Mathf.Round(H("ErgBtn", 56f) * 0.8f) + 10f : 0f;
            float leftTop = LeftTopY;
            if (boost && !LeftClearsBoostedCenter(baseW / k))
            {
                float centerBottom = StackTopY + (CenterBaseY - StackTopY) * bk - H("CenterPanel", 124f) * bk;
                leftTop = Mathf.Max(LeftTopY, -centerBottom + 12f);
            }
            float leftBottom = leftTop + leftH * bk + ergExtra;
            float graphTop = safeH - 24f - H("GraphPanel", 158f);
            if (leftBottom + PanelGap <= graphTop) return 0f;
            return 20f + W("FreeRidePanel", 400f) * bk + PanelGap;
        }

        /// <summary>
        /// True when the boosted left panel ends left of the widest boosted stack panel centred on
        /// the canvas. Example: width 1600, stack 840 × 1.15 = 966 starting at 317, left edge 20 +
        /// 460 + 8 = 488, so false.
        /// </summary>
        bool LeftClearsBoostedCenter(float w)
        {
            float stackW = Mathf.Max(W("TimePill", 300f), Mathf.Max(W("CenterPanel", 840f), W("SubBar", 640f))) * BoostK;
            return 20f + W("FreeRidePanel", 400f) * BoostK + PanelGap <= w / 2f - stackW / 2f;
        }

        public float GraphMinXInBottomRow => PhoneGraphMinX(appliedCanvasK, boosted);

        /// <summary>
        /// Steps down from the wanted zoom by 0.05, rounding each try to hundredths to keep float
        /// drift out of the values, and returns the first that fits; wanting 1.4 tries 1.4, 1.35 …
        /// 1.05. If none fits it returns 1 without testing it.
        /// </summary>
        float FitCanvasK(float want, bool boost)
        {
            for (float k = want; k > 1.001f; k -= 0.05f)
            {
                if (FitsCanvas(Mathf.Round(k * 100f) / 100f, boost, out _))
                    return Mathf.Round(k * 100f) / 100f;
            }
            return 1f;
        }

        /// <summary>
        /// Cycles 0→1→2→3→0 (0→1→2→0 on TV), stores the level and applies it. Entering level 3
        /// shows the bar for 4 s with a 5 s toast; other levels get a short toast. The formatted
        /// log branch is taken only below level 3, since TextKByMode has three entries.
        /// </summary>
        public void UiCycleHudScale()
        {
            hudScale = (hudScale + 1) % (MaxHudMode + 1);
            PlayerPrefs.SetInt(KeyHudScale, hudScale);
            PlayerPrefs.Save();
            ApplyHudScale();
            if (hudScale == HudOffMode)
            {
                barShowT = HudOffBarSec;
                Dymek(HudOffNapis, 5f);
            }
            else
            {
                Dymek(hudScale == 1 ? "WIĘKSZY HUD" : hudScale == 2 ? "NAJWIĘKSZY HUD" : "HUD DOMYŚLNY", 2.2f);
            }
            Debug.Log(hudScale == HudOffMode
                ? "[hud] skala 3: BEZ HUD (panele jazdy schowane, pasek po dotknięciu ekranu)"
                : string.Format("[hud] skala {0}: napisy ×{1} · canvas ×{2:0.00}", hudScale, TextKByMode[hudScale], wantCanvasK)
                  + (boosted ? " · środek ×" + BoostK : ""));
        }

        static string HudOffNapis => BramevelPlatforma.Mobilna
            ? "HUD WYŁĄCZONY · DOTKNIJ EKRANU, ŻEBY POKAZAĆ PRZYCISKI"
            : "HUD WYŁĄCZONY · RUSZ MYSZĄ, ŻEBY POKAZAĆ PRZYCISKI";

        /// <summary>
        /// Shows a toast in the camera-mode text for the given seconds; Update counts camToastT
        /// down with Time.deltaTime and hides the text at zero. A newer toast replaces the text and
        /// timer.
        /// </summary>
        internal void Dymek(string napis, float sek)
        {
            if (camModeText == null) return;
            camModeText.enableAutoSizing = true;
            camModeText.fontSizeMin = 14f;
            camModeText.fontSizeMax = 26f;
            camModeText.textWrappingMode = TextWrappingModes.NoWrap;
            camModeText.text = napis;
            camModeText.gameObject.SetActive(true);
            camToastT = sek;
        }

        /// <summary>
        /// Hides the toast early only while it still shows this text, either raw or as translated
        /// by Jezyk.T, so a newer toast is not cut short.
        /// </summary>
        internal void DymekZgas(string napis)
        {
            if (camModeText == null || !camModeText.gameObject.activeSelf || camToastT <= 0f) return;
            string teraz = camModeText.text;
            if (teraz != napis && teraz != Jezyk.T(napis)) return;
            camToastT = 0f;
            camModeText.gameObject.SetActive(false);
        }

        /// <summary>
        /// Accepts 0–3 on any platform and does not store the level in PlayerPrefs.
        /// </summary>
        public void DebugSetHudScale(int s)
        {
            hudScale = Mathf.Clamp(s, 0, HudOffMode);
            ApplyHudScale();
        }

        public void DebugPokazPrzyciski()
        {
            barShowT = HudOffBarSec;
        }

        public bool PrzyciskiBezHudWidoczne => hudScale == HudOffMode && barShowT > 0f;

        /// <summary>
        /// 1 outside level 3; at level 3 the alpha falls linearly over the last 0.35 s, so barShowT
        /// 0.2 gives about 0.57.
        /// </summary>
        internal float AlfaPrzyciskowBezHud => hudScale != HudOffMode ? 1f : Mathf.Clamp01(barShowT / HudOffBarFade);

        /// <summary>
        /// Adds a CanvasGroup when the panel has none; a cached group is reused unless it was
        /// destroyed. Original flags are recorded only the first time a group is seen, so later
        /// hidden states are not taken as originals.
        /// </summary>
        void OffFind(string nm)
        {
            if (offGroups.TryGetValue(nm, out var g) && g != null) return;
            var t = FindDeep(transform, nm);
            if (t == null) return;
            g = t.GetComponent<CanvasGroup>();
            if (g == null) g = t.gameObject.AddComponent<CanvasGroup>();
            offGroups[nm] = g;
            if (!offBase.ContainsKey(g)) offBase[g] = (g.blocksRaycasts, g.interactable);
        }

        void OffScan()
        {
            foreach (var nm in HudOffPanels) OffFind(nm);
            foreach (var nm in HudOffBar) OffFind(nm);
        }

        CanvasGroup OffGroup(string nm)
        {
            return offGroups.TryGetValue(nm, out var g) ? g : null;
        }

        /// <summary>
        /// Writes only values that differ, using a 0.001 tolerance for alpha.
        /// </summary>
        static void OffSet(CanvasGroup g, float alpha, bool ray, bool inter)
        {
            if (g == null) return;
            if (Mathf.Abs(g.alpha - alpha) > 0.001f) g.alpha = alpha;
            if (g.blocksRaycasts != ray) g.blocksRaycasts = ray;
            if (g.interactable != inter) g.interactable = inter;
        }

        /// <summary>
        /// Leaving level 3 restores full alpha and the saved flags once, guarded by offApplied, and
        /// zeroes the bar timer. Entering scans all listed panels and LateUpdate rescans every 0.5
        /// s so panels created later also get hidden. Ride panels go to alpha 0 and stop catching
        /// input; bar buttons take their alpha from barShowT and accept input only while it is
        /// above 0.
        /// </summary>
        void ApplyHudOff()
        {
            bool off = hudScale == HudOffMode;
            BezHud = off && isActiveAndEnabled;
            if (!off)
            {
                if (!offApplied) return;
                offApplied = false;
                barShowT = 0f;
                foreach (var kv in offGroups)
                {
                    if (kv.Value != null && offBase.TryGetValue(kv.Value, out var b))
                        OffSet(kv.Value, 1f, b.ray, b.inter);
                }
                return;
            }
            if (!offApplied)
            {
                offApplied = true;
                OffScan();
                offScanT = Time.unscaledTime + 0.5f;
            }
            foreach (var nm in HudOffPanels) OffSet(OffGroup(nm), 0f, false, false);
            float alfa = Mathf.Clamp01(barShowT / HudOffBarFade);
            foreach (var nm in HudOffBar) OffSet(OffGroup(nm), alfa, barShowT > 0f, barShowT > 0f);
        }

        /// <summary>
        /// Wakes the bar on a pointer press, a primary touch press, or mouse movement of more than
        /// 4 units in one frame (squared length 16).
        /// </summary>
        bool HudOffWake()
        {
            var pointer = Pointer.current;
            if (pointer != null && pointer.press.wasPressedThisFrame) return true;
            var touch = Touchscreen.current;
            if (touch != null && touch.primaryTouch.press.wasPressedThisFrame) return true;
            var mouse = Mouse.current;
            if (mouse != null && mouse.delta.ReadValue().sqrMagnitude > 16f) return true;
            return false;
        }

        /// <summary>
        /// Keeps overlay dimming stretched every frame at every level; the rest runs only at level
        /// 3 and uses unscaled time, so it is independent of Time.timeScale.
        /// </summary>
        void LateUpdate()
        {
            MrokDoKrawedzi();
            if (hudScale != HudOffMode) return;
            if (HudOffWake()) barShowT = HudOffBarSec;
            else if (barShowT > 0f) barShowT = Mathf.Max(0f, barShowT - Time.unscaledDeltaTime);
            if (Time.unscaledTime >= offScanT)
            {
                offScanT = Time.unscaledTime + 0.5f;
                OffScan();
            }
            ApplyHudOff();
        }

        /// <summary>
        /// Stores the screen size so Update reruns this only after a resize. With the new HUD
        /// active the zoom stays 1 and layout is handed to HudNowy. Otherwise level 1 fits from 1.2
        /// down; level 2 fits from 1.4 down and, when that lands below 1.35, tries a boosted centre
        /// with zoom from 1.2 down. Text scale, centre boost, graph shift, canvas zoom and rider
        /// rows are then applied in turn, followed by the level-3 state.
        /// </summary>
        void ApplyHudScale()
        {
            lastScreenW = Screen.width;
            lastScreenH = Screen.height;
            if (HudNowy.Aktywny)
            {
                wantCanvasK = 1f;
                BarCompScale = 1f;
                ApplyCanvasScale(1f);
                HudNowy.Ja.UlozTeraz();
                ApplyHudOff();
                string kluczNowy = string.Format("{0}|nowy|{1}x{2}|{3}", hudScale, Screen.width, Screen.height, Screen.safeArea);
                if (kluczNowy != ostatniWynikSkali)
                {
                    ostatniWynikSkali = kluczNowy;
                    Debug.Log(string.Format("[hud] skala {0} (nowy HUD), ekran {1}×{2}, SafeArea {3}", hudScale, Screen.width, Screen.height, Screen.safeArea));
                    if (HasMobileBar) UkladPilny = 3;
                }
                return;
            }
            int mode = Rozmiar;
            float k = 1f;
            bool boost = false;
            if (mode == 1)
            {
                k = FitCanvasK(CanvasKByMode[1], false);
            }
            else if (mode == 2)
            {
                k = FitCanvasK(CanvasKByMode[2], false);
                // A fitted zoom of 1.35 or more is kept; anything lower makes the boosted centre a
                // candidate, accepted when it fits with some zoom above 1 or at zoom 1.
                if (k < 1.349f)
                {
                    float kBoost = FitCanvasK(CanvasKByMode[1], true);
                    if (kBoost > 1.001f || FitsCanvas(1f, true, out _))
                    {
                        k = kBoost;
                        boost = true;
                    }
                }
            }
            float shift = 0f;
            // The graph shift is computed only for a zoomed or boosted layout; at zoom 1 without
            // boost it stays 0 and the graph returns to its base position.
            if (k > 1.001f || boost) FitsCanvas(k, boost, out shift);
            string klucz = string.Format("{0}|{1:0.00}|{2}|{3:0}|{4}x{5}|{6}", hudScale, k, boost, shift, Screen.width, Screen.height, Screen.safeArea);
            if (klucz != ostatniWynikSkali)
            {
                ostatniWynikSkali = klucz;
                Debug.Log(string.Format("[hud] skala {0} ({1}): canvas ×{2:0.00}", hudScale,
                              hudScale == HudOffMode ? "BEZ HUD" : mode == 2 ? "NAJWIĘKSZY" : mode == 1 ? "WIĘKSZY" : "domyślny", k)
                          + (boost ? string.Format(" + doładowanie środka ×{0}", BoostK) : "")
                          + string.Format(", wykres +{0:0} j., ekran {1}×{2}, SafeArea {3}", shift, Screen.width, Screen.height, Screen.safeArea));
                if (HasMobileBar) UkladPilny = 3;
            }
            wantCanvasK = k;
            BarCompScale = HasMobileBar ? 1f / k : 1f;
            ApplyTextScale(TextKByMode[mode]);
            // With boost on, the left column is moved below the centre stack when it would not
            // clear it sideways or when the canvas size cannot be computed.
            bool leftBelow = boost && (!ScalerBase(out var baseW, out _) || !LeftClearsBoostedCenter(baseW / Mathf.Max(1f, k)));
            ApplyCenterBoost(boost, leftBelow);
            ApplyGraphShift(shift);
            ApplyCanvasScale(k);
            FitDesktopRiders(k);
            ApplyHudOff();
        }

        /// <summary>
        /// Rescales texts under ScalePanels, skipping names starting with Ax or GAx, the zoom label
        /// and, on mobile bar layouts, names starting with Leg. Auto-size texts scale both limits;
        /// fixed texts with k &gt; 1 become auto-size from base to base × k, so a 20-point text at
        /// 1.3 ranges 20–26; at k ≤ 1 they return to fixed base size. Running fonts are reapplied
        /// after, since this overwrites the pace limits.
        /// </summary>
        void ApplyTextScale(float k)
        {
            bool mobile = HasMobileBar;
            foreach (var nm in ScalePanels)
            {
                var panel = FindDeep(transform, nm);
                if (panel == null) continue;
                foreach (var t in panel.GetComponentsInChildren<TMP_Text>(true))
                {
                    if (t == null) continue;
                    string n = t.name;
                    if (n.StartsWith("Ax") || n.StartsWith("GAx") || n == "ZoomLbl") continue;
                    if (mobile && n.StartsWith("Leg")) continue;
                    if (!textBase.TryGetValue(t, out var b))
                    {
                        float rozmiar = t.enableAutoSizing ? t.fontSizeMax : t.fontSize;
                        b = (rozmiar / appliedTextK, t.enableAutoSizing, t.fontSizeMin / appliedTextK, t.fontSizeMax / appliedTextK);
                        textBase[t] = b;
                    }
                    if (b.auto)
                    {
                        t.fontSizeMin = b.min * k;
                        t.fontSizeMax = b.max * k;
                    }
                    else if (k > 1.001f)
                    {
                        t.enableAutoSizing = true;
                        t.fontSizeMin = b.rozmiar;
                        t.fontSizeMax = b.rozmiar * k;
                    }
                    else
                    {
                        t.enableAutoSizing = false;
                        t.fontSize = b.rozmiar;
                    }
                }
            }
            appliedTextK = k;
            if (bieg) CzcionkiBiegu();
        }

        /// <summary>
        /// Zooms by shrinking the reference resolution: base 1920×1080 at k 1.2 becomes 1600×900,
        /// so the UI draws 1.2× larger. Changes within 0.001 are skipped, so the first call with k
        /// 1 leaves the reference untouched.
        /// </summary>
        void ApplyCanvasScale(float k)
        {
            if (scaler == null) scaler = GetComponent<CanvasScaler>();
            if (scaler == null) return;
            if (!scalerBaseTaken) { scalerBase = scaler.referenceResolution; scalerBaseTaken = true; }
            if (Mathf.Abs(k - appliedCanvasK) < 0.001f) return;
            appliedCanvasK = k;
            scaler.referenceResolution = k > 1.001f ? scalerBase / k : scalerBase;
        }

        /// <summary>
        /// Scales each stack panel by s about StackTopY with y' = top + (y − top) × s, so gaps grow
        /// with the panels; on phones the centre at −64 moves to −12 + (−52 × 1.15) = −71.8. Base
        /// positions are stored on first use. The left panel is scaled too and shifted by its pivot
        /// so its top-left corner stays in place, and when leftBelow it drops 12 units under the
        /// centre panel.
        /// </summary>
        void ApplyCenterBoost(bool on, bool leftBelow)
        {
            if (on == boosted && leftBelow == boostedLeftBelow) return;
            boosted = on;
            boostedLeftBelow = leftBelow;
            float s = on ? BoostK : 1f;
            float top = StackTopY;
            RectTransform center = null;
            foreach (var nm in BoostStack)
            {
                var rt = FindDeep(transform, nm) as RectTransform;
                if (rt == null) continue;
                if (!boostBase.TryGetValue(rt, out var bp))
                {
                    bp = rt.anchoredPosition;
                    boostBase[rt] = bp;
                }
                rt.localScale = new Vector3(s, s, 1f);
                rt.anchoredPosition = new Vector2(bp.x, top + (bp.y - top) * s);
                if (nm == "CenterPanel") center = rt;
            }
            var left = FindDeep(transform, "FreeRidePanel") as RectTransform;
            if (left == null) return;
            if (!leftBaseTaken) { leftBase = left.anchoredPosition; leftBaseTaken = true; }
            float y = leftBase.y;
            if (on && leftBelow && center != null)
            {
                // Treats the centre panel's anchored y as its top edge and subtracts its scaled
                // height to get its bottom.
                float centerBottom = center.anchoredPosition.y - center.sizeDelta.y * s;
                y = Mathf.Min(leftBase.y, centerBottom - 12f);
            }
            left.localScale = new Vector3(s, s, 1f);
            var pv = left.pivot;
            left.anchoredPosition = new Vector2(
                leftBase.x + pv.x * left.sizeDelta.x * (s - 1f),
                y - (1f - pv.y) * left.sizeDelta.y * (s - 1f));
        }

        /// <summary>
        /// Desktop only: on mobile bar layouts the graph is positioned by other code and keeps its
        /// place here.
        /// </summary>
        void ApplyGraphShift(float shift)
        {
            if (HasMobileBar) return;
            if (graphRt == null) graphRt = FindDeep(transform, "GraphPanel") as RectTransform;
            if (graphRt == null) return;
            if (!graphBaseTaken) { graphBase = graphRt.anchoredPosition; graphBaseTaken = true; }
            var target = new Vector2(graphBase.x + shift, graphBase.y);
            if ((graphRt.anchoredPosition - target).sqrMagnitude > 0.01f) graphRt.anchoredPosition = target;
        }

        /// <summary>
        /// Limits rider rows to the space between the riders panel top and the gear panel, minus an
        /// 8-unit margin, clamped to 2 up to the original row count; without a gear panel the
        /// bottom sits 182 units above the canvas bottom.
        /// </summary>
        void FitDesktopRiders(float k)
        {
            if (riders == null) riders = FindFirstObjectByType<RidersList>(FindObjectsInactive.Include);
            if (riders == null || riders.panelRt == null) return;
            if (ridersBaseRows < 0) ridersBaseRows = Mathf.Max(2, riders.maxRows);
            if (!ScalerBase(out _, out var baseH)) return;
            float ch = baseH / k;
            var gear = FindDeep(transform, "GearPanel") as RectTransform;
            float bottom = gear != null ? ch - (gear.anchoredPosition.y + gear.sizeDelta.y) : ch - 182f;
            float top = -riders.panelRt.anchoredPosition.y;
            int rows = Mathf.Clamp(RidersList.RowsForHeight(bottom - top - 8f), 2, ridersBaseRows);
            if (riders.maxRows != rows) riders.maxRows = rows;
        }

        /// <summary>
        /// Depth-first search by exact name, including inactive children, returning the first
        /// match; the root itself is not compared. Each call walks the tree, and layout passes call
        /// it many times.
        /// </summary>
        static Transform FindDeep(Transform root, string name)
        {
            if (root == null) return null;
            for (int i = 0; i < root.childCount; i++)
            {
                var ch = root.GetChild(i);
                if (ch.name == name) return ch;
                var found = FindDeep(ch, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// A stored FTP below 50, including a missing key that reads as 0, becomes 200. A change
        /// resets lastZone so the zone bar repaints, and the value is copied to the graph.
        /// </summary>
        void RefreshFtp()
        {
            float f = PlayerPrefs.GetFloat("bramevel.ftp", 0f);
            if (f < 50f) f = 200f;
            if (Mathf.Abs(f - ftp) > 0.01f) lastZone = -2;
            ftp = f;
            if (graph != null) graph.ftp = f;
        }

        /// <summary>
        /// Subscribes to the bridge, shows the waiting overlay with wording chosen by
        /// DyscyplinaGry.Bieganie, applies the layout, and at level 3 shows the bar with a 6 s
        /// toast. Without a bridge only the skin and FTP refresh run.
        /// </summary>
        void OnEnable()
        {
            HudSkin.Apply(transform);
            RefreshFtp();
            if (bridge == null) return;
            bridge.OnTelemetry += OnTelemetry;
            bridge.OnResult += OnResult;
            bridge.OnGear += OnGearMsg;
            bridge.OnConnectionChanged += OnConnection;
            if (waitingOverlay != null)
            {
                waitingOverlay.SetActive(true);
                NapisOczekiwania(DyscyplinaGry.Bieganie);
            }
            ApplyHudScale();
            if (hudScale == HudOffMode)
            {
                barShowT = HudOffBarSec;
                Dymek(HudOffNapis, 6f);
            }
        }

        /// <summary>
        /// Unsubscribes exactly the handlers added in OnEnable and clears BezHud even without a
        /// bridge.
        /// </summary>
        void OnDisable()
        {
            BezHud = false;
            if (bridge == null) return;
            bridge.OnTelemetry -= OnTelemetry;
            bridge.OnResult -= OnResult;
            bridge.OnGear -= OnGearMsg;
            bridge.OnConnectionChanged -= OnConnection;
        }

        /// <summary>
        /// Only a disconnect shows the overlay; reconnecting leaves it up until the next telemetry
        /// hides it.
        /// </summary>
        void OnConnection(bool connected)
        {
            if (waitingOverlay != null && !connected)
            {
                waitingOverlay.SetActive(true);
                NapisOczekiwania(DyscyplinaGry.BiegTejJazdy);
            }
        }

        /// <summary>
        /// Pause needs the bridge's panel-pause flag, telemetry in the last 3 s, no result on
        /// screen, and no armed event, FTP test or active dev drive.
        /// </summary>
        bool PauseAllowed =>
            bridge != null && bridge.PanelPause && Time.unscaledTime - lastTelT < 3f && !resultShown
            && !EventRun.Armed && !FtpTestRun.Active && !DevActive;

        /// <summary>
        /// Runs every frame from Update. pauzaZOkna keeps the pause requested while a page opened
        /// from the pause menu is visible; after a 0.5 s grace it is dropped once no options,
        /// profile or sensors panel is open. The bridge is told only when the wanted state changes,
        /// and the pause hint is offered once per ride, the flag being cleared in OnResult.
        /// </summary>
        void SyncPause()
        {
            bool allowed = PauseAllowed;
            if (pauzaZOkna && Time.unscaledTime - pauzaZOknaT > 0.5f && !StronaZPauzyOtwarta())
                pauzaZOkna = false;
            bool want = allowed && menuPanel != null && (menuPanel.activeSelf || pauzaZOkna);
            if (want != pauseSent)
            {
                pauseSent = want;
                if (bridge != null) bridge.SendPause(want);
                Debug.Log("[hud] PAUZA " + (want ? "otwarta - jazda stoi" : "zamknięta - jazda rusza od 20 W"));
            }
            PaintPauseUi(allowed);
            if (allowed && !podpTejJazdy)
            {
                podpTejJazdy = true;
                PodpowiedzPauzy();
            }
        }

        /// <summary>
        /// Must run before the pause menu is hidden, since it records whether the menu was open
        /// with pause allowed.
        /// </summary>
        void ZPauzyNaStrone()
        {
            pauzaZOkna = menuPanel != null && menuPanel.activeSelf && PauseAllowed;
            pauzaZOknaT = Time.unscaledTime;
        }

        bool StronaZPauzyOtwarta()
        {
            if (menuCtl == null) menuCtl = FindFirstObjectByType<MainMenuController>(FindObjectsInactive.Include);
            if (menuCtl == null) return false;
            return (menuCtl.optionsPanel != null && menuCtl.optionsPanel.activeInHierarchy)
                || (menuCtl.profilePanel != null && menuCtl.profilePanel.activeInHierarchy)
                || (menuCtl.sensorsPanel != null && menuCtl.sensorsPanel.activeInHierarchy);
        }

        /// <summary>
        /// Skipped on TV and at level 3; each showing raises the stored counter, so after three
        /// rides with pause the hint no longer appears.
        /// </summary>
        void PodpowiedzPauzy()
        {
            if (camModeText == null || BramevelPlatforma.Telewizor) return;
            if (hudScale == HudOffMode) return;
            int ile = PlayerPrefs.GetInt(PodpKlucz, 0);
            if (ile >= 3) return;
            PlayerPrefs.SetInt(PodpKlucz, ile + 1);
            PlayerPrefs.Save();
            Dymek(BramevelPlatforma.Mobilna ? "PRZERWA? PAUZA W LEWYM DOLNYM ROGU" : "PRZERWA? PAUZA NA DOLE ALBO KLAWISZ P", 6f);
        }

        /// <summary>
        /// Looks for MenuBtn/Ico at most once a second until found, then keeps the original sprite
        /// and builds the pause icon once: two bars at u 0.27–0.43 and 0.57–0.73, v 0.22–0.78. The
        /// title named "H" is searched once; it reads PAUZA or MENU and gets a description line
        /// only while pause is allowed.
        /// </summary>
        void PaintPauseUi(bool allowed)
        {
            if (!menuIcoTried && Time.unscaledTime >= menuIcoNextT)
            {
                menuIcoNextT = Time.unscaledTime + 1f;
                var btn = FindDeep(transform, "MenuBtn");
                var ico = btn != null ? btn.Find("Ico") : null;
                menuIco = ico != null ? ico.GetComponent<Image>() : null;
                if (menuIco != null)
                {
                    menuIcoTried = true;
                    icoBurger = menuIco.sprite;
                    icoPause = MakeIcon((u, v) =>
                        v > 0.22f && v < 0.78f && ((u > 0.27f && u < 0.43f) || (u > 0.57f && u < 0.73f)));
                }
            }
            // The sprite is swapped only when both sprites exist and it actually differs.
            var sprite = allowed ? icoPause : icoBurger;
            if (menuIco != null && icoPause != null && sprite != null && menuIco.sprite != sprite)
                menuIco.sprite = sprite;

            if (!menuTitleTried && menuPanel != null)
            {
                menuTitleTried = true;
                foreach (var t in menuPanel.GetComponentsInChildren<TMP_Text>(true))
                {
                    if (t.name == "H") { menuTitle = t; break; }
                }
            }
            if (menuTitle != null)
            {
                string tytul = allowed ? "PAUZA" : "MENU";
                if (menuTitle.text != tytul) menuTitle.text = tytul;
                EnsurePauzaOpis();
                if (pauzaOpis != null)
                {
                    bool biegP = BiegPauzy;
                    string opis = !allowed ? ""
                        : biegP ? "<b>BIEG STOI · ZEGAR ZATRZYMANY</b>\nWróć do biegu i ruszaj, żeby biec dalej."
                        : (WorkoutHud.ErgWlaczony ? "<b>JAZDA STOI · ERG CZEKA</b>" : "<b>JAZDA STOI · TRENAŻER NA PŁASKO</b>")
                          + "\nWróć do jazdy i kręć, żeby ruszyć.";
                    if (pauzaOpis.text != opis) pauzaOpis.text = opis;
                }
            }
            NapisyOknaPauzy();
        }

        static bool BiegPauzy => DyscyplinaGry.BiegTejJazdy;

        /// <summary>
        /// Finds the resume and abort button texts once, keeps their original wording, and swaps to
        /// running wording while the current ride is a run.
        /// </summary>
        void NapisyOknaPauzy()
        {
            if (!btnPauzyTried && menuPanel != null)
            {
                btnPauzyTried = true;
                var card = menuPanel.transform.Find("Card");
                var resume = card != null ? card.Find("BtnResume") : null;
                var abort = card != null ? card.Find("BtnAbort") : null;
                btnWrocTx = resume != null ? resume.GetComponentInChildren<TMP_Text>(true) : null;
                btnZakonczTx = abort != null ? abort.GetComponentInChildren<TMP_Text>(true) : null;
                btnWrocOrig = btnWrocTx != null ? btnWrocTx.text : "";
                btnZakonczOrig = btnZakonczTx != null ? btnZakonczTx.text : "";
            }
            bool biegP = BiegPauzy;
            if (btnWrocTx != null)
            {
                string s = biegP ? "WRÓĆ DO BIEGU" : btnWrocOrig;
                if (btnWrocTx.text != s) btnWrocTx.text = s;
            }
            if (btnZakonczTx != null)
            {
                string s = biegP ? "ZAKOŃCZ BIEG" : btnZakonczOrig;
                if (btnZakonczTx.text != s) btnZakonczTx.text = s;
            }
        }

        /// <summary>
        /// Replaces the pedalling phrase in the original text with the running phrase; if the
        /// phrase is not present the text stays as it was.
        /// </summary>
        void NapisOczekiwania(bool biegP)
        {
            if (!waitTried && waitingOverlay != null)
            {
                waitTried = true;
                var t = FindDeep(waitingOverlay.transform, "Text");
                waitTx = t != null ? t.GetComponent<TMP_Text>() : null;
                waitOrig = waitTx != null ? waitTx.text : "";
            }
            if (waitTx == null) return;
            string s = biegP ? waitOrig.Replace("I ZACZNIJ PEDAŁOWAĆ", "I ZACZNIJ BIEC") : waitOrig;
            if (waitTx.text != s) waitTx.text = s;
        }

        /// <summary>
        /// Runs once: grows the pause card by 60 units, moves children above y 160 up by 30 (half
        /// the growth, matching the top edge of a centre-pivoted card) and adds the "Opis" line at
        /// y 180 with the resume button's font, or the title's when there is none.
        /// </summary>
        void EnsurePauzaOpis()
        {
            if (pauzaOpisTried || menuPanel == null || menuTitle == null) return;
            pauzaOpisTried = true;
            var card = menuPanel.transform.Find("Card") as RectTransform;
            if (card == null) return;
            card.sizeDelta += new Vector2(0f, PauzaOpisH);
            for (int i = 0; i < card.childCount; i++)
            {
                var ch = card.GetChild(i) as RectTransform;
                if (ch != null && ch.anchoredPosition.y > 160f)
                    ch.anchoredPosition += new Vector2(0f, 30f);
            }
            var go = new GameObject("Opis", typeof(RectTransform));
            go.transform.SetParent(card, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(356f, 48f);
            rt.anchoredPosition = new Vector2(0f, 180f);
            var tx = go.AddComponent<TextMeshProUGUI>();
            var resume = card.Find("BtnResume");
            var wzor = resume != null ? resume.GetComponentInChildren<TMP_Text>(true) : null;
            tx.font = wzor != null ? wzor.font : menuTitle.font;
            tx.textWrappingMode = TextWrappingModes.NoWrap;
            tx.enableAutoSizing = true;
            tx.fontSizeMin = 10f;
            tx.fontSizeMax = 15f;
            tx.fontSize = 15f;
            tx.alignment = TextAlignmentOptions.Center;
            tx.color = new Color(1f, 1f, 1f, 0.82f);
            tx.raycastTarget = false;
            pauzaOpis = tx;
        }

        /// <summary>
        /// Builds a 96×96 white mask whose alpha counts how many of 3×3 subsamples per pixel fall
        /// inside the shape, giving edges in ninths; a new texture is made per call, and
        /// PaintPauseUi calls it once.
        /// </summary>
        static Sprite MakeIcon(System.Func<float, float, bool> inside)
        {
            var tex = new Texture2D(96, 96, TextureFormat.RGBA32, false) { name = "ico_pause_runtime" };
            for (int y = 0; y < 96; y++)
            {
                for (int x = 0; x < 96; x++)
                {
                    int hits = 0;
                    for (int sy = 0; sy < 3; sy++)
                        for (int sx = 0; sx < 3; sx++)
                            if (inside((x + (sx + 0.5f) / 3f) / 96f, (y + (sy + 0.5f) / 3f) / 96f)) hits++;
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, hits / 9f));
                }
            }
            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, 96f, 96f), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// True while an input field has focus, so letter keys typed into it do not trigger
        /// shortcuts.
        /// </summary>
        static bool TypingInField()
        {
            var es = EventSystem.current;
            var sel = es != null ? es.currentSelectedGameObject : null;
            var field = sel != null ? sel.GetComponent<TMP_InputField>() : null;
            return field != null && field.isFocused;
        }

        void OnGearMsg(BridgeMsg m)
        {
            currentGear = Mathf.Clamp(m.gear, 1, 24);
            if (gearText != null) gearText.text = currentGear.ToString();
        }

        /// <summary>
        /// The first call lets the unit label grow to at least 84 units and auto-size, and sets the
        /// value to auto-size down to 18 without wrapping. Priority: an armed event with a finish
        /// shows the gap to the rider ahead while racing, otherwise distance to the finish; a loop
        /// ride with a finish shows distance to it; anything else shows distance to the path end. d
        /// is ride distance, pos the path position.
        /// </summary>
        void PaintDistCell(float d, float pos)
        {
            if (distText == null) return;
            if (!distUnitTried)
            {
                distUnitTried = true;
                var u = distText.transform.parent != null ? distText.transform.parent.Find("DstU") : null;
                distUnitText = u != null ? u.GetComponent<TMP_Text>() : null;
                if (distUnitText != null)
                {
                    var urt = distUnitText.rectTransform;
                    urt.sizeDelta = new Vector2(Mathf.Max(urt.sizeDelta.x, 84f), urt.sizeDelta.y);
                    distUnitText.enableAutoSizing = true;
                    distUnitText.fontSizeMax = Mathf.Max(8f, distUnitText.fontSize);
                    distUnitText.fontSizeMin = Mathf.Min(9f, distUnitText.fontSizeMax);
                    distUnitText.overflowMode = TextOverflowModes.Overflow;
                }
                distText.textWrappingMode = TextWrappingModes.NoWrap;
                distText.richText = true;
                distText.fontSizeMax = distText.fontSize;
                distText.fontSizeMin = Mathf.Min(18f, distText.fontSize);
                distText.enableAutoSizing = true;
            }
            if (HudNowy.Aktywny) NowyPozostalo = PozostaloM(d, pos);
            string val, label;
            if (EventRun.Armed && EventRun.FinishM > 0f)
            {
                if (EventRun.Phase != EventRun.Stage.Racing || !GapAhead(d, out val, out label))
                {
                    label = "DO METY";
                    val = Km(Mathf.Max(0f, EventRun.FinishM - d));
                }
            }
            else if (DoMetyWPetli(pos, out var doMety))
            {
                label = "DO METY";
                val = Km(doMety);
            }
            else
            {
                label = "DO KOŃCA";
                val = Km(DistToEnd(pos));
            }
            distText.text = val;
            if (distUnitText != null && distUnitText.text != label) distUnitText.text = label;
        }

        /// <summary>
        /// Metres to kilometres with two decimals and a comma separator: 1234 m → "1,23".
        /// </summary>
        static string Km(float m)
        {
            return (m / 1000f).ToString("0.00").Replace('.', ',');
        }

        internal float NowyPozostalo { get; private set; }

        float PozostaloM(float d, float pos)
        {
            if (EventRun.Armed && EventRun.FinishM > 0f) return Mathf.Max(0f, EventRun.FinishM - d);
            if (DoMetyWPetli(pos, out var doMety)) return doMety;
            return DistToEnd(pos);
        }

        internal bool NowyZnakPauzy => menuIco != null && icoPause != null && menuIco.sprite == icoPause;

        internal bool PauzaDozwolona => PauseAllowed;

        /// <summary>
        /// True only for a loop path longer than 1 with a positive ride finish distance that
        /// RideState.MetaWPetli accepts; the remaining distance comes from RideState.DoMety on the
        /// wrapped position.
        /// </summary>
        bool DoMetyWPetli(float pos, out float doMety)
        {
            doMety = 0f;
            var p = path;
            float meta = bridge != null ? bridge.MetaMJazdy : 0f;
            if (!(meta > 0f) || p == null || !p.loop || p.TotalLength <= 1f) return false;
            if (!(GarvoRia.Core.RideState.MetaWPetli(meta, p.TotalLength, p.LeadIn) > 0d)) return false;
            doMety = (float)GarvoRia.Core.RideState.DoMety(p.Wrap(pos), meta, p.TotalLength, p.LeadIn);
            return true;
        }

        /// <summary>
        /// Loop paths wrap the position, others clamp it to the path; with no path or one of length
        /// 1 or less the result is 0.
        /// </summary>
        float DistToEnd(float d)
        {
            var p = path;
            if (p == null || p.TotalLength <= 1f) return 0f;
            float onPath = p.loop ? p.Wrap(d) : Mathf.Clamp(d, 0f, p.TotalLength);
            return Mathf.Max(0f, p.TotalLength - onPath);
        }

        /// <summary>
        /// Looks up RemoteRiders at most every 5 s while it is missing. Picks the nearest rider
        /// more than 0.5 m ahead; with none ahead it reports the leader. Gaps under 1000 m show
        /// whole metres, larger ones kilometres: 250.4 → "250 M", 1500 → "1,50 KM".
        /// </summary>
        bool GapAhead(float d, out string val, out string label)
        {
            val = "";
            label = "";
            if (gapRemotes == null && Time.unscaledTime - gapRemotesFindT > 5f)
            {
                gapRemotesFindT = Time.unscaledTime;
                gapRemotes = FindAnyObjectByType<RemoteRiders>();
            }
            if (gapRemotes == null) return false;
            int n = gapRemotes.FillShared(out RemoteRiders.RemoteSnapshot[] snaps);
            if (n <= 0) return false;
            float best = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                float gap = snaps[i].d - d;
                if (gap > 0.5f && gap < best) best = gap;
            }
            if (best == float.MaxValue)
            {
                val = "LIDER";
                label = "W FALI";
                return true;
            }
            val = best < 1000f ? Mathf.RoundToInt(best) + SmallUnit(" M") : Km(best) + SmallUnit(" KM");
            label = "DO RYWALA";
            return true;
        }

        static string SmallUnit(string u)
        {
            return "<size=50%>" + u + "</size>";
        }

        /// <summary>
        /// Truncates to whole seconds: 3725.9 → "01:02:05"; hours are not wrapped, so 100 h shows
        /// three digits.
        /// </summary>
        static string FormatTime(float sec)
        {
            int total = Mathf.FloorToInt(sec);
            int h = total / 3600;
            int m = total % 3600 / 60;
            int s = total % 60;
            return string.Format("{0:00}:{1:00}:{2:00}", h, m, s);
        }

        /// <summary>
        /// Marks telemetry time and hides the waiting overlay first; resets the zoom to 1 for a
        /// finished ride. The running mode is set before the power, cadence and W/kg cells are
        /// written so they use the current mode. With a multi-route ride the time adds the time
        /// from earlier routes. W/kg uses 3-second power, while splits integrate instant power.
        /// </summary>
        void OnTelemetry(BridgeMsg t)
        {
            lastTelT = Time.unscaledTime;
            resultShown = false;
            if (waitingOverlay != null) waitingOverlay.SetActive(false);
            // ApplyCanvasScale returns early when the zoom is unchanged, so calling it on each
            // message only writes on changes.
            ApplyCanvasScale(t.finished ? 1f : wantCanvasK);
            riderKg = t.kg > 0f ? t.kg : riderKg;
            LastDistance = t.d;
            if (t.gear > 0 && gearText != null && currentGear != t.gear)
            {
                currentGear = t.gear;
                gearText.text = currentGear.ToString();
            }
            bool kilkaTras = KilkaTrasJazda.Pelna;
            if (timeText != null) timeText.text = FormatTime(kilkaTras ? t.t + KilkaTrasJazda.CzasPrzed : t.t);
            UstawTrybBiegu(DyscyplinaGry.TrybBiegu(t.sport));
            if (powerText != null) powerText.text = bieg ? Tempo(t.v) : Mathf.RoundToInt(t.power3s).ToString();
            if (hrText != null) hrText.text = t.hr < 0f ? BrakOdczytu : Mathf.RoundToInt(t.hr).ToString();
            if (cadenceText != null) cadenceText.text = CadTxt(t);
            if (cadenceText2 != null) cadenceText2.text = CadTxt(t);
            if (speedText != null) speedText.text = (t.v * 3.6f).ToString("0.0").Replace('.', ',');
            if (wkgText != null)
                wkgText.text = bieg
                    ? (t.inclineOk == 1 ? t.incline.ToString("0.0").Replace('.', ',') : "–")
                    : (riderKg > 0f ? (t.power3s / riderKg).ToString("0.0").Replace('.', ',') : "–");
            PaintDistCell(t.RideD, t.d);
            if (statsText != null)
            {
                string wkg = riderKg > 0f ? (t.power3s / riderKg).ToString("0.0") : "–";
                statsText.text = string.Format("<b>{0:0.0}</b><color=#B9C0C6> km/h</color>   ", t.v * 3.6f)
                    + (bieg ? "<b>" + Tempo(t.v) + "</b><color=#B9C0C6> /km</color>   " : "<b>" + wkg + "</b><color=#B9C0C6> W/kg</color>   ")
                    + string.Format("<b>{0:0.00}</b><color=#B9C0C6> km</color>", t.RideD / 1000f);
            }
            if (progressFill != null) progressFill.fillAmount = t.progress;
            if (graphMarker != null)
            {
                var parent = graphMarker.parent as RectTransform;
                if (parent != null)
                {
                    // The marker's x is a fraction of its parent's width, taken from the graph
                    // when one is set and from ride progress otherwise.
                    float w = parent.rect.width;
                    float frac = graph != null ? graph.MarkerFrac : t.progress;
                    graphMarker.anchoredPosition = new Vector2(frac * w, graphMarker.anchoredPosition.y);
                }
            }
            UpdateZones(t.power3s);
            UpdateGrade();
            TrackSplits(t);
            // Stored before ApplyPause, which reads it to detect the watch-start case.
            runHint = t.runHint ?? "";
            ApplyPause(t.paused, t.pauseReason);
        }

        /// <summary>
        /// A "hold" reason never shows the overlay, and a "manual" pause is hidden while the pause
        /// menu is open. Dimming is on for every reason except "start", unless a running watch
        /// reports start. The message follows a fixed priority: watch start, start, Bluetooth
        /// suspended, signal lost, manual, other. The hint shows only for signal loss or watch
        /// start, and the sensors button only for signal loss.
        /// </summary>
        void ApplyPause(bool paused, string reason)
        {
            if (pauseOverlay == null) return;
            if (reason == "hold") paused = false;
            if (reason == "manual" && menuPanel != null && menuPanel.activeSelf) paused = false;
            pauseOverlay.SetActive(paused);
            bool brakSygnalu = paused && reason == "signal";
            bool zegarekStart = paused && reason == "start" && bieg && runHint == "start";
            if (paused)
            {
                bool mrok = reason != "start" || zegarekStart;
                if (mrokPauzy == null) mrokPauzy = MrokNakladki(pauseOverlay);
                if (mrokPauzy != null && mrokPauzy.enabled != mrok) mrokPauzy.enabled = mrok;
            }
            bool btZawieszony = brakSygnalu && BridgeClient.BtZawieszony;
            if (paused && pauseText != null)
            {
                pauseText.text = zegarekStart ? "NACIŚNIJ START NA ZEGARKU"
                    : reason == "start" ? (bieg ? "ZACZNIJ BIEC" : "ZACZNIJ PEDAŁOWAĆ")
                    : btZawieszony ? "BLUETOOTH NIE ODPOWIADA"
                    : brakSygnalu ? (bieg ? "BRAK SYGNAŁU BIEŻNI" : "BRAK SYGNAŁU TRENAŻERA")
                    : reason == "manual" ? "PAUZA"
                    : bieg ? "PAUZA — RUSZ, BY WZNOWIĆ" : "PAUZA — KRĘĆ, BY WZNOWIĆ";
            }
            if (pauseHint != null)
            {
                if (btZawieszony)
                {
                    pauseHint.text = "Okno czujników straciło Bluetooth i w trakcie " + (bieg ? "biegu" : "jazdy")
                        + " nie połączy czujników ponownie.\nZakończ " + (bieg ? "bieg" : "jazdę")
                        + " i zapisz w raporcie. Okno czujników uruchomi się wtedy samo i połączy czujniki, a trasę wznowisz przez KONTYNUUJ.";
                }
                else if (brakSygnalu)
                {
                    pauseHint.text = bieg
                        ? "Bieżnia albo czujnik biegowy przestały nadawać. Sprawdź, czy bieżnia jest włączona (zegarek: tryb Virtual Run),\ni połącz ponownie — przyciskiem poniżej albo z menu pauzy: MENU → CZUJNIKI."
                        : "Trenażer się rozłączył albo przestał nadawać. Sprawdź, czy jest włączony,\ni połącz go ponownie — przyciskiem poniżej albo z menu pauzy: MENU → CZUJNIKI.";
                }
                else if (zegarekStart)
                {
                    pauseHint.text = "Zegarek jest połączony, ale wysyła tempo 0.\nJeśli stoper na zegarku nie ruszył, naciśnij na nim START i biegnij.";
                }
                pauseHint.gameObject.SetActive(brakSygnalu || zegarekStart);
            }
            if (pauseSensorsBtn != null) pauseSensorsBtn.SetActive(brakSygnalu);
        }

        public void DebugShowSignalLost(bool on)
        {
            ApplyPause(on, "signal");
        }

        public void DebugShowPause(bool on, string reason)
        {
            ApplyPause(on, reason);
        }

        /// <summary>
        /// Reuses an existing "Mrok" child; otherwise copies the overlay's Image into a new
        /// full-stretch first child and disables the original, so the dimming can be switched apart
        /// from the overlay and stretched to the screen. Returns null when the overlay has no
        /// Image.
        /// </summary>
        static Image MrokNakladki(GameObject nakladka)
        {
            if (nakladka == null) return null;
            var istniejacy = nakladka.transform.Find("Mrok");
            if (istniejacy != null) return istniejacy.GetComponent<Image>();
            var zrodlo = nakladka.GetComponent<Image>();
            if (zrodlo == null) return null;
            var go = new GameObject("Mrok", typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(nakladka.transform, false);
            rt.SetAsFirstSibling();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            var img = go.GetComponent<Image>();
            img.sprite = zrodlo.sprite;
            img.type = zrodlo.type;
            img.color = zrodlo.color;
            img.raycastTarget = zrodlo.raycastTarget;
            zrodlo.enabled = false;
            return img;
        }

        /// <summary>
        /// Creates eight copies of the pause text once, inserted at its sibling index so they draw
        /// behind it, in a dark colour and offset 3.2 units in each direction. Text, size and
        /// position are synced each call; auto-size limits and wrapping are copied only when the
        /// auto-size flag differs.
        /// </summary>
        void ObrysNapisuPauzy()
        {
            if (pauzaObrys == null)
            {
                pauzaObrys = new TMP_Text[ObrysKier.Length];
                int idx = pauseText.transform.GetSiblingIndex();
                for (int i = 0; i < pauzaObrys.Length; i++)
                {
                    var go = Instantiate(pauseText.gameObject, pauseText.transform.parent);
                    go.name = "hnObrys";
                    go.transform.SetSiblingIndex(idx);
                    var tx = go.GetComponent<TMP_Text>();
                    tx.color = new Color32(4, 11, 28, 235);
                    tx.raycastTarget = false;
                    pauzaObrys[i] = tx;
                }
            }
            var src = pauseText.rectTransform;
            for (int i = 0; i < pauzaObrys.Length; i++)
            {
                var o = pauzaObrys[i];
                if (o == null) continue;
                if (o.text != pauseText.text) o.text = pauseText.text;
                var ort = o.rectTransform;
                var pos = src.anchoredPosition + ObrysKier[i] * ObrysJ;
                if (ort.sizeDelta != src.sizeDelta) ort.sizeDelta = src.sizeDelta;
                if (ort.anchoredPosition != pos) ort.anchoredPosition = pos;
                if (o.enableAutoSizing != pauseText.enableAutoSizing)
                {
                    o.fontSizeMax = pauseText.fontSizeMax;
                    o.fontSizeMin = pauseText.fontSizeMin;
                    o.textWrappingMode = pauseText.textWrappingMode;
                    o.enableAutoSizing = pauseText.enableAutoSizing;
                }
            }
        }

        /// <summary>
        /// Narrows the pause text when the new HUD has side columns: free width is the overlay
        /// width minus both columns plus 24 each, at least 400, and never wider than the original.
        /// Example: overlay 1920 with columns of 300 → 1272. Once narrowed, a column width of 0
        /// restores the original; changes under 0.5 are ignored.
        /// </summary>
        void NapisyPauzyMiedzyKolumny()
        {
            if (pauseText == null) return;
            ObrysNapisuPauzy();
            float pas = HudNowy.PasBoczny;
            if (pas <= 0f && pauzaSzer < 0f) return;
            if (pauzaSzerBaza < 0f)
            {
                pauzaSzerBaza = pauseText.rectTransform.sizeDelta.x;
                pauzaHintBaza = pauseHint != null ? pauseHint.rectTransform.sizeDelta.x : 0f;
            }
            var ov = pauseOverlay.transform as RectTransform;
            float wolne = pas > 0f && ov != null ? Mathf.Max(400f, ov.rect.width - 2f * (pas + 24f)) : pauzaSzerBaza;
            float szer = Mathf.Min(pauzaSzerBaza, wolne);
            if (Mathf.Abs(szer - pauzaSzer) < 0.5f) return;
            pauzaSzer = szer;
            Zmiesc(pauseText, szer, 0.45f);
            if (pauseHint != null) Zmiesc(pauseHint, Mathf.Min(pauzaHintBaza, wolne), 0.6f);
        }

        /// <summary>
        /// Sets the width and turns off wrapping; a fixed-size text becomes auto-size from its size
        /// down to the given fraction, while one already auto-sizing keeps its limits.
        /// </summary>
        static void Zmiesc(TMP_Text t, float w, float minUlamek)
        {
            var rt = t.rectTransform;
            rt.sizeDelta = new Vector2(w, rt.sizeDelta.y);
            t.textWrappingMode = TextWrappingModes.NoWrap;
            if (!t.enableAutoSizing)
            {
                t.fontSizeMax = t.fontSize;
                t.fontSizeMin = t.fontSize * minUlamek;
                t.enableAutoSizing = true;
            }
        }

        /// <summary>
        /// Called every LateUpdate, so the dimming and pause text widths follow screen changes
        /// while an overlay is open.
        /// </summary>
        void MrokDoKrawedzi()
        {
            if (pauseOverlay != null && pauseOverlay.activeSelf)
            {
                if (mrokPauzy == null) mrokPauzy = MrokNakladki(pauseOverlay);
                if (mrokPauzy != null && mrokPauzy.enabled) MenuNowe.NaCalyEkran(mrokPauzy.rectTransform);
                NapisyPauzyMiedzyKolumny();
            }
            if (waitingOverlay != null && waitingOverlay.activeSelf)
            {
                if (mrokCzekania == null) mrokCzekania = MrokNakladki(waitingOverlay);
                if (mrokCzekania != null) MenuNowe.NaCalyEkran(mrokCzekania.rectTransform);
            }
        }

        /// <summary>
        /// Refreshes FTP every 2 s of unscaled time and repaints only when the zone changes; the
        /// active segment gets full alpha and 1.35× height, others 0.38 alpha. Segments beyond the
        /// colour table reuse its last colour.
        /// </summary>
        void UpdateZones(float watts)
        {
            if (Time.unscaledTime >= ftpCheckT)
            {
                ftpCheckT = Time.unscaledTime + 2f;
                RefreshFtp();
            }
            if (zoneSegs == null) return;
            int zone = LiveGraph.ZoneIndex(watts, ftp);
            if (zone == lastZone) return;
            lastZone = zone;
            for (int i = 0; i < zoneSegs.Length; i++)
            {
                if (zoneSegs[i] == null) continue;
                Color c = LiveGraph.ZoneColors[Mathf.Min(i, LiveGraph.ZoneColors.Length - 1)];
                c.a = i == zone ? 1f : 0.38f;
                zoneSegs[i].color = c;
                zoneSegs[i].rectTransform.localScale = i == zone ? new Vector3(1f, 1.35f, 1f) : Vector3.one;
            }
        }

        /// <summary>
        /// Exponential smoothing at rate 3 per second: at 60 fps each step moves 1 − e^(−0.05) ≈
        /// 4.9% toward the target. The text is rewritten only when the smoothed value moves 0.1 or
        /// more from the shown one.
        /// </summary>
        void UpdateGrade()
        {
            if (gradeText == null || rider == null) return;
            float g = rider.GradeAheadPct(10f, 10f);
            gradeSm = Mathf.Lerp(gradeSm, g, 1f - Mathf.Exp(-3f * Time.deltaTime));
            if (Mathf.Abs(gradeSm - gradeShown) < 0.1f) return;
            gradeShown = gradeSm;
            gradeText.text = gradeSm.ToString("0.0").Replace('.', ',') + "%";
        }

        void ResetSeg(BridgeMsg t)
        {
            segStartT = t.t;
            segStartD = t.RideD;
            segWSum = 0f;
            segWT = 0f;
            segHrSum = 0f;
            segHrT = 0f;
        }

        /// <summary>
        /// Integrates power and heart rate over telemetry time steps, ignoring steps that are not
        /// positive or are 5 s or longer. When the ride distance crosses a whole kilometre it adds
        /// a line with average power and speed, or pace when running, plus average heart rate; the
        /// newest goes first and only five are kept. Example: 1000 m in 120 s → 30 km/h. Several
        /// kilometres crossed in one message give one line.
        /// </summary>
        void TrackSplits(BridgeMsg t)
        {
            if (splitsText == null) return;
            if (prevT < 0f)
            {
                prevT = t.t;
                ResetSeg(t);
                // Starts from the current kilometre, so joining mid-ride does not log splits for
                // distance already covered.
                lastKm = (int)(t.RideD / 1000f);
            }
            float dt = t.t - prevT;
            if (dt > 0f && dt < 5f)
            {
                segWSum += t.power * dt;
                segWT += dt;
                if (t.hr > 0f)
                {
                    segHrSum += t.hr * dt;
                    segHrT += dt;
                }
            }
            prevT = t.t;
            int km = (int)(t.RideD / 1000f);
            if (km <= lastKm) return;
            float segD = t.RideD - segStartD;
            float segT = Mathf.Max(0.001f, t.t - segStartT);
            float kmh = segD / segT * 3.6f;
            float avgW = segWT > 0f ? segWSum / segWT : 0f;
            string hrTxt = segHrT > 0f
                ? string.Format("  <color=#FF6B6B>{0:0}</color><size=62%><color=#9BA3A9>bpm</color></size>", segHrSum / segHrT)
                : "";
            splits.Insert(0, bieg
                ? string.Format("<color=#CAF603>KM {0}</color>  {1}<size=62%><color=#9BA3A9>/km</color></size>{2}", km, Tempo(segD / segT), hrTxt)
                : string.Format("<color=#CAF603>KM {0}</color>  {1:0}<size=62%><color=#9BA3A9>W</color></size>", km, avgW)
                  + string.Format("  {0:0.0}<size=62%><color=#9BA3A9>km/h</color></size>{1}", kmh, hrTxt));
            if (splits.Count > 5) splits.RemoveRange(5, splits.Count - 5);
            splitsText.text = string.Join("\n", splits);
            var box = splitsText.transform.parent != null ? splitsText.transform.parent.gameObject : null;
            if (box != null && !box.activeSelf) box.SetActive(true);
            lastKm = km;
            ResetSeg(t);
        }

        /// <summary>
        /// Resets per-ride state so the next ride starts clean: pause flags, the once-per-ride hint
        /// and the splits. The zoom returns to 1 before the result panel opens. A run shows average
        /// pace from distance over time, a ride average and maximum power with W/kg; heart rate is
        /// listed only when above 0.
        /// </summary>
        void OnResult(BridgeMsg r)
        {
            resultShown = true;
            pauseSent = false;
            pauzaZOkna = false;
            podpTejJazdy = false;
            prevT = -1f;
            splits.Clear();
            if (splitsText != null) splitsText.text = "";
            ApplyCanvasScale(1f);
            if (resultPanel != null) resultPanel.SetActive(true);
            if (resultText != null)
            {
                resultText.text = DyscyplinaGry.TrybBiegu(r.sport)
                    ? (r.completed ? "META!" : "BIEG PRZERWANY")
                      + "\nCzas: " + FormatTime(r.timeSec)
                      + "\nŚr. tempo: " + Tempo(r.timeSec > 0.5f ? r.distanceM / r.timeSec : 0f) + " /km"
                      + (r.avgHr > 0 ? "\nŚr. tętno: " + r.avgHr : "")
                    : (r.completed ? "META!" : "JAZDA PRZERWANA")
                      + "\nCzas: " + FormatTime(r.timeSec)
                      + "\nŚr. moc: " + r.avgW + " W (max " + r.maxW + " W)\nW/kg: " + r.wkg.ToString("0.00")
                      + (r.avgHr > 0 ? "\nŚr. tętno: " + r.avgHr : "");
            }
        }

        /// <summary>
        /// With the dev drive active the up key steps it by 5 instead of changing gear.
        /// </summary>
        public void UiGearUp()
        {
            if (DevActive) { devDrive.Step(5); return; }
            SetGear(currentGear + 1);
        }

        public void UiGearDown()
        {
            if (DevActive) { devDrive.Step(-5); return; }
            SetGear(currentGear - 1);
        }

        /// <summary>
        /// Shows dev drive speed and distance directly, using the distance as both ride distance
        /// and path position, and hides the waiting and pause overlays.
        /// </summary>
        public void DevShow(float vMs, float dM)
        {
            LastDistance = dM;
            if (speedText != null) speedText.text = (vMs * 3.6f).ToString("0.0").Replace('.', ',');
            if (distText != null) distText.text = (dM / 1000f).ToString("0.00").Replace('.', ',');
            if (HudNowy.Aktywny) NowyPozostalo = PozostaloM(dM, dM);
            if (bieg && powerText != null) powerText.text = Tempo(vMs);
            if (waitingOverlay != null && waitingOverlay.activeSelf) waitingOverlay.SetActive(false);
            if (pauseOverlay != null && pauseOverlay.activeSelf) pauseOverlay.SetActive(false);
        }

        public void UiToggleGraph()
        {
            if (graphPanel != null) graphPanel.SetActive(!graphPanel.activeSelf);
        }

        /// <summary>
        /// Moved to the last sibling before showing so it draws above the other HUD panels.
        /// </summary>
        public void UiToggleMenu()
        {
            if (menuPanel == null) return;
            bool show = !menuPanel.activeSelf;
            if (show) menuPanel.transform.SetAsLastSibling();
            menuPanel.SetActive(show);
        }

        /// <summary>
        /// Unlike the other page buttons it does not record that the page was opened from pause, so
        /// the pause is released once the menu closes.
        /// </summary>
        public void UiOpenSettings()
        {
            if (menuPanel != null) menuPanel.SetActive(false);
            var menu = FindFirstObjectByType<MainMenuController>(FindObjectsInactive.Include);
            if (menu == null) return;
            menu.ShowMenu();
            if (menu.optionsPanel != null && !menu.optionsPanel.activeSelf) menu.UiToggleOptions();
        }

        public void UiGraphicsOptions()
        {
            // Must run before the pause menu is hidden, because it checks whether that menu is
            // open.
            ZPauzyNaStrone();
            if (menuPanel != null) menuPanel.SetActive(false);
            var menu = FindFirstObjectByType<MainMenuController>(FindObjectsInactive.Include);
            if (menu != null && menu.optionsPanel != null && !menu.optionsPanel.activeSelf) menu.UiToggleOptions();
        }

        public void UiUstawieniaZJazdy()
        {
            // Keeps the pause from PauseAllowed alone, without requiring the pause menu to be
            // open.
            pauzaZOkna = PauseAllowed;
            pauzaZOknaT = Time.unscaledTime;
            if (menuPanel != null && menuPanel.activeSelf) menuPanel.SetActive(false);
            var menu = FindFirstObjectByType<MainMenuController>(FindObjectsInactive.Include);
            if (menu != null && menu.optionsPanel != null && !menu.optionsPanel.activeSelf) menu.UiToggleOptions();
        }

        public void UiProfile()
        {
            ZPauzyNaStrone();
            if (menuPanel != null) menuPanel.SetActive(false);
            var menu = FindFirstObjectByType<MainMenuController>(FindObjectsInactive.Include);
            if (menu != null && menu.profilePanel != null && !menu.profilePanel.activeSelf) menu.UiToggleProfile();
        }

        public void UiSensors()
        {
            ZPauzyNaStrone();
            if (menuPanel != null) menuPanel.SetActive(false);
            var menu = FindFirstObjectByType<MainMenuController>(FindObjectsInactive.Include);
            if (menu != null && menu.sensorsPanel != null && !menu.sensorsPanel.activeSelf) menu.UiToggleSensors();
        }

        public void UiAbort()
        {
            if (menuPanel != null) menuPanel.SetActive(false);
            // When EventRaceHud.ConfirmQuit returns true during a race, the abort is not sent
            // here.
            if (EventRun.Racing && EventRaceHud.Instance != null && EventRaceHud.Instance.ConfirmQuit(false)) return;
            if (bridge != null) bridge.SendAbort();
        }

        public void UiBackToMenu()
        {
            if (menuPanel != null) menuPanel.SetActive(false);
            if (EventRun.Racing && EventRaceHud.Instance != null && EventRaceHud.Instance.ConfirmQuit(true)) return;
            var menu = FindFirstObjectByType<MainMenuController>(FindObjectsInactive.Include);
            if (menu != null) menu.ShowMenu();
        }

        /// <summary>
        /// Clamps to 1–24, updates the label and sends the gear to the bridge.
        /// </summary>
        void SetGear(int g)
        {
            currentGear = Mathf.Clamp(g, 1, 24);
            if (gearText != null) gearText.text = currentGear.ToString();
            if (bridge != null) bridge.SendGear(currentGear);
        }

        /// <summary>
        /// Each frame: grade smoothing, pause sync, relayout after a screen size change and the
        /// toast countdown. Gamepad d-pad or shoulders shift gear and Start toggles the menu unless
        /// remote navigation is active. H toggles the graph, Z calls GrafikaZdjecia.Reczne and P
        /// opens pause only when allowed and not typing; arrows shift gear unless the dev drive is
        /// active. Escape toggles the menu only when no UiEscapeRouter was found in Awake.
        /// </summary>
        void Update()
        {
            UpdateGrade();
            SyncPause();
            if (Screen.width != lastScreenW || Screen.height != lastScreenH) ApplyHudScale();
            if (camToastT > 0f)
            {
                camToastT -= Time.deltaTime;
                if (camToastT <= 0f && camModeText != null) camModeText.gameObject.SetActive(false);
            }
            var pad = Gamepad.current;
            if (pad != null)
            {
                if (pad.dpad.up.wasPressedThisFrame || pad.rightShoulder.wasPressedThisFrame) UiGearUp();
                if (pad.dpad.down.wasPressedThisFrame || pad.leftShoulder.wasPressedThisFrame) UiGearDown();
                if (pad.startButton.wasPressedThisFrame && !NawigacjaPilotem.Aktywna) UiToggleMenu();
            }
            var kb = Keyboard.current;
            if (kb == null) return;
            if (kb.hKey.wasPressedThisFrame) UiToggleGraph();
            if (kb.zKey.wasPressedThisFrame && !TypingInField()) GrafikaZdjecia.Reczne();
            if (kb.pKey.wasPressedThisFrame && PauseAllowed && !TypingInField()) UiToggleMenu();
            if (!DevActive)
            {
                if (kb.upArrowKey.wasPressedThisFrame) UiGearUp();
                if (kb.downArrowKey.wasPressedThisFrame) UiGearDown();
            }
            if (kb.escapeKey.wasPressedThisFrame && escapeRouter == null) UiToggleMenu();
        }
    }
}
