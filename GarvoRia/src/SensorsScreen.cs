/*
 * Runs a sensors screen with one card per sensor slot and keeps it in step with device state
 * pushed by a BridgeClient. OnDevices copies a full device snapshot into private fields and
 * redraws every card. OnTelemetry only refreshes the live numbers and redraws the cadence card
 * when its state changes. Connected, Busy, StatusWord, DeviceLine and UpdateValue all derive their
 * text and colours from those shared fields and from the current discipline, so switching between
 * riding and running changes every card. Extra buttons are cloned at runtime from the prefab's
 * unlock button and placed in code. A three-segment running-sensor calibration runs as a timed
 * state machine driven from Update and from device messages.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// A MonoBehaviour whose handlers are attached in OnEnable and detached in OnDisable, so it
    /// only reacts to the bridge and to discipline changes while the screen is enabled.
    /// </summary>
    public class SensorsScreen : MonoBehaviour
    {
        /// <summary>
        /// Source of the device snapshots, telemetry and connection events; its handlers are
        /// attached only if it is non-null when OnEnable runs.
        /// </summary>
        [Header("Refs (builder — GarvoRia/CZUJNIKI)")] public BridgeClient bridge;
        public MainMenuController menu;
        public TMPro.TMP_Text profileName, profileStats, profileInitials, hint;
        public Image simChip;

        /// <summary>
        /// Power is an alias of Trainer with the same underlying value, so a card set to Power is
        /// drawn, counted and paired exactly as the trainer card.
        /// </summary>
        public enum Slot { Trainer, Gears, Hr, Cadence, Pilot, Power = Trainer }
        /// <summary>
        /// References to one card's UI parts, filled in the inspector. Every part except root may
        /// be null and is checked before use; a null root makes DrawCard skip the whole card.
        /// </summary>
        [System.Serializable] public class Card
        {
            public Slot slot;
            public GameObject root;
            public Image bgTop, bgBottom, rim, icon;
            public TMPro.TMP_Text value, unit, device;
            public Image footer, footerPatch, footerIcon;
            public TMPro.TMP_Text footerLabel;
            /// <summary>
            /// Footer icons picked in DrawCard: check when connected, busy while connecting, arrow
            /// when the card can be clicked to pair; otherwise no sprite and the icon is hidden.
            /// </summary>
            public Sprite iconCheck, iconArrow, iconBusy;
        }
        /// <summary>
        /// Null entries are skipped everywhere. TrainerCard and PilotRoot return the first match
        /// for their slot, but UlozPodpowiedz keeps the last active cadence card.
        /// </summary>
        public System.Collections.Generic.List<Card> cards = new System.Collections.Generic.List<Card>();

        static readonly Color Lime = HudSkin.Lime;
        static readonly Color Ink = HudSkin.Ink;
        static readonly Color TextLo = HudSkin.Text2;
        static readonly Color IconCol = new Color(1f, 1f, 1f, 0.88f);      // białe, jak ikony kafle JAZDA
        static readonly Color FootOff = new Color(HudSkin.LimeSoft.r, HudSkin.LimeSoft.g, HudSkin.LimeSoft.b, 0.07f); // ok. 7% limonki - JAK W PROJEKCIE
        static readonly Color FootErr = new Color(HudSkin.Red.r, HudSkin.Red.g, HudSkin.Red.b, 0.14f); // czerwień 14%

        // stan
        string trainerStatus = "disconnected", trainerName = "", trainerKind = "", trainerCtrl = "";
        /// <summary>
        /// Status strings are compared against "connected", "connecting" and "reconnecting"; any
        /// other value, including "disconnected", counts as not connected and not busy.
        /// </summary>
        string hrStatus = "disconnected", hrName = "";
        string cadStatus = "disconnected", cadName = "", cadKind = "";
        // W biegu karta trenażera pokazuje czujnik biegowy, a karcie kadencji przypisane są kroki:
        string runStatus = "disconnected", runName = "", runKind = "", runHint = "";
        /// <summary>
        /// -1 means no reading; UpdateValue shows a dash for any negative value.
        /// </summary>
        float liveRunKmh = -1f, liveRunSpm = -1f;
        string krokiStatus = "disconnected", krokiName = "";
        string pilotStatus = "disconnected", pilotModel = "", pilotName = "", pilotHint = "";
        /// <summary>
        /// A negative battery value hides the percentage in the pilot's detail line.
        /// </summary>
        int pilotBattery = -1;
        /// <summary>
        /// Negative means no reading. liveCadence can also be 0 once a cadence reading has been
        /// seen and then stops arriving.
        /// </summary>
        float livePower = -1f, liveHr = -1f, liveCadence = -1f;
        string ctrlMode = "", ctrlPref = "";       // tryb oporu trenażera
        float trainerLevel = -1f;                  // poziom oporu 1..N
        /// <summary>
        /// Unscaled time at which power first reached PedalWatts without any cadence source; -1
        /// while nothing is being timed.
        /// </summary>
        float pedalSince = -1f;
        /// <summary>
        /// Together with cadenceCardOn, this holds the last drawn state of the cadence card, so
        /// OnTelemetry redraws that card only when its state word or connected flag changes.
        /// </summary>
        string cadWordShown = "";
        /// <summary>
        /// Hint text set by the last discipline switch; RefreshRideContext clears the hint only
        /// while it still shows exactly this text, so other hints are left alone.
        /// </summary>
        string dyscHint = "";

        /// <summary>
        /// True only when running, the panel reports step-sensor pairing, and either the run sensor
        /// is connected or the step sensor is in any state other than "disconnected", so connecting
        /// and reconnecting also count.
        /// </summary>
        bool KrokiParowalne => Bieg && panelKroki && (runStatus == "connected" || krokiStatus != "disconnected");

        // Dyscyplina gry: w biegu czujniki to bieżnia, kroki i puls,
        // w jeździe jeszcze PILOT BIEGÓW i tryb oporu.
        static bool Bieg => DyscyplinaGry.Bieganie;

        /// <summary>
        /// DeviceLine shows this count once it is positive and prompts the player to press a lever
        /// while it is 0 or less.
        /// </summary>
        int pilotButtons = 0;                    // ile razy bieg zmienił się po kliknięciu; 0 = do niczego nie doszło
        bool cadenceSeen = false;                 // czujnik kadencji już raz podał pomiar
        bool cadenceCardOn = false;               // czy karta kadencji jest teraz zielona/aktywna
        bool trainerCadence = false;              // trenażer sam podaje kadencję (FTMS/KICKR SNAP)
        bool simOn = false;
        bool levelBike = false;                   // trenażer umie poziom oporu (iConsole/HMS/Zipro)
        /// <summary>
        /// 0 means no range was reported; CtrlModeLabel and UiCycleCtrlMode then fall back to 16.
        /// </summary>
        float trainerLevelMax = 0f;               // górny zakres poziomu
        Button btnCtrlMode;
        Button btnSendLog;
        TMPro.TMP_Text ctrlModeLbl, sendLogLbl;
        RectTransform unlockRt;

        /// <summary>
        /// Keeps EnsureExtraButtons to a single run for this component, even across repeated
        /// OnEnable calls.
        /// </summary>
        bool extraBtnsDone = false;

        const float PedalWatts = 20f;            // powyżej tego pedałują
        const float PedalProofSec = 4f;          // i tak długo, żeby obrotnik nie zgłosił kadencji
        /// <summary>
        /// Set by TrackPedaling and cleared only when OnDevices sees the trainer disconnected, so a
        /// short stop in pedaling does not clear it.
        /// </summary>
        bool pedalProven = false;                // pedałują, obrotnika nie ma

        bool cadBtnDone = false;                  // kafel kadencji dostał klik (parowanie)
        Transform hintMark;                        // znak (!) przed podpowiedzią, u dołu panelu
        /// <summary>
        /// Taken from the device snapshot, where the flags count as true only when they equal 1.
        /// </summary>
        bool panelRun = false, panelKroki = false; // te czujniki umie parować zainstalowane okno czujników
        /// <summary>
        /// Native Windows calls used only by MinimizeGameWindow, which returns early on any other
        /// platform.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern System.IntPtr GetActiveWindow();
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool ShowWindow(System.IntPtr hWnd, int nCmdShow);

        Button btnTryb;                             // przełącznik jazda/bieganie
        TMPro.TMP_Text trybLbl;
        /// <summary>
        /// Trainer title text captured the first time EnsureTrainerTitle finds it; null until then.
        /// </summary>
        string trainerTitleOrig;

        // kalibracja czujnika biegowego
        Button btnKal;
        TMPro.TMP_Text kalLbl;
        bool runCalOk = false;
        string runCal = "";
        float liveRunRawKmh = -1f;
        /// <summary>
        /// Speed of the fastest calibration segment. UiKalibracja's change button cycles it through
        /// KalibracjaBiegu.NajszybszeKmh, and KalibracjaBiegu.OdcinkiKmh derives the three segment
        /// speeds from it.
        /// </summary>
        int kalMaxKmh = 10;
        /// <summary>
        /// Current segment index 0..2, or -1 when no calibration runs; every Kal method checks it
        /// first.
        /// </summary>
        int kalOdcinek = -1;
        /// <summary>
        /// Last countdown value written to the calibration window; -1 forces the next KalTick to
        /// rewrite the window.
        /// </summary>
        int kalShownSec = -1;
        /// <summary>
        /// Unscaled start time of the current segment; the 12 s warm-up and the 40 s length are
        /// both measured from it.
        /// </summary>
        float kalT0;
        InfoModal kalOkno;
        /// <summary>
        /// Raw sensor speeds in m/s gathered during the current segment; cleared at each segment
        /// start and on stop.
        /// </summary>
        readonly System.Collections.Generic.List<double> kalProbki = new System.Collections.Generic.List<double>();
        /// <summary>
        /// One point per finished segment, pairing the sensor's result with the treadmill speed,
        /// both in m/s.
        /// </summary>
        readonly System.Collections.Generic.List<GarvoRia.Core.KalibracjaBiegu.Punkt> kalPunkty = new System.Collections.Generic.List<GarvoRia.Core.KalibracjaBiegu.Punkt>();

        /// <summary>
        /// Subscribes first, then hides the menu content and builds the added buttons before
        /// Redraw, because Redraw calls RefreshExtraButtons, which needs the cloned buttons in
        /// order to show and place them.
        /// </summary>
        void OnEnable()
        {
            RefreshSimChip();
            RideConfig.Changed += RefreshSimChip;
            DyscyplinaGry.Changed += OnDyscyplina;
            if (bridge != null)
            {
                bridge.OnDevices += OnDevices;
                bridge.OnTelemetry += OnTelemetry;
                bridge.OnConnectionChanged += OnConn;
            }
            var content = MenuContent();
            // The cards live inside the main menu's Content, which is hidden while this screen is
            // shown; OnDisable makes it visible again.
            if (content != null) content.gameObject.SetActive(false);
            RefreshProfile();
            EnsureCadencePairButton();
            EnsureExtraButtons();
            Redraw();
            // Until the first OnDevices arrives, Redraw paints the screen from the stored state,
            // which starts as all disconnected.
            if (bridge != null && bridge.Connected) bridge.SendWpStatus();
            RefreshRideContext();
        }

        // Dopinane z kodu, żeby oryginalny ekran (prefab) zostawał nietknięty:
        void EnsureCadencePairButton()
        {
            // The flag is set at the first cadence card that has a root, even if that card already
            // has a Button, so later cadence cards never get one.
            if (cadBtnDone) return;
            foreach (var c in cards)
            {
                if (c == null || c.slot != Slot.Cadence || c.root == null) continue;
                cadBtnDone = true;
                // A Button placed in the prefab is kept with its own wiring and nothing is added.
                if (c.root.GetComponent<Button>() != null) return;
                var btn = c.root.AddComponent<Button>();
                // bgTop becomes the click target and a raycast target so clicks land on the card.
                // Transition None stops the Button from tinting a colour that DrawCard manages.
                btn.targetGraphic = c.bgTop;
                btn.transition = Selectable.Transition.None;
                if (c.bgTop != null) c.bgTop.raycastTarget = true;
                btn.onClick.AddListener(UiPairCadence);
                var fx = c.root.GetComponent<UiButtonFx>();
                if (fx == null) fx = c.root.AddComponent<UiButtonFx>();
                fx.tint = null;
                return;
            }
        }

        /// <summary>Czujniki odpalone z menu boju — podpowiedź mówi, co zrobić.</summary>
        void RefreshRideContext()
        {
            // Same test as InRide: a visible HUD canvas means the screen was opened from a paused
            // ride or run.
            bool inRide = menu != null && menu.hudCanvas != null && menu.hudCanvas.activeSelf;
            var nextB = transform.Find("BtnNext");
            var nextT = nextB != null ? nextB.GetComponentInChildren<TMPro.TMP_Text>(true) : null;
            bool biegTejJazdy = DyscyplinaGry.BiegTejJazdy;
            // The BtnNext label offers a return to the run or ride when one is paused, otherwise
            // it offers to go on to the menu.
            if (nextT != null) nextT.text = inRide ? (biegTejJazdy ? "WRÓĆ DO BIEGU" : "WRÓĆ DO JAZDY") : "DALEJ DO MENU";
            if (inRide)
                SetHint(biegTejJazdy
                    ? "Bieg czeka w pauzie: po połączeniu bieżni albo czujnika biegowego wróć do biegu i zacznij biec."
                    : "Jazda czeka w pauzie — po połączeniu trenażera wróć do jazdy i zacznij pedałować.");
            else if (hint != null && dyscHint != "" && hint.text == dyscHint)
            {
                // The discipline hint is cleared only while it is still the visible text, so a
                // hint set later by another handler survives.
                dyscHint = "";
                SetHint("");
            }
            else SyncHintMark();
        }

        // Mini SET_TEXT + znak: i ustaw tekst, i pokaż znak razem z nim.
        void SetHint(string text)
        {
            // Null becomes an empty string, so SyncHintMark hides the mark.
            if (hint != null) hint.text = text ?? "";
            SyncHintMark();
        }

        // (!) przed podpowiedzią: pokaż, kiedy panel coś do niej mówi.
        void SyncHintMark()
        {
            // Looked up lazily by name among all descendants, including inactive ones; if the
            // object is missing, the search is repeated on every call.
            if (hintMark == null) hintMark = FindChild(transform, "HintMark");
            if (hintMark == null) return;
            bool shown = hint != null && !string.IsNullOrEmpty(hint.text);
            // The active state is only written when it differs from the wanted one.
            if (hintMark.gameObject.activeSelf != shown) hintMark.gameObject.SetActive(shown);
        }

        void Update()
        {
            // Calibration advances every frame, before the icon spin and independent of the cards.
            KalTick();
            // Ikona stanu kręci się, dopóki czujnik się łączy.
            foreach (var c in cards)
            {
                if (c == null || c.footerIcon == null || !c.footerIcon.gameObject.activeSelf) continue;
                // Only icons of busy slots spin, at 220 degrees per second clockwise in unscaled
                // time, so they keep turning while game time is paused; half a second turns them
                // 110 degrees.
                if (!Busy(c.slot)) continue;
                c.footerIcon.rectTransform.Rotate(0f, 0f, -220f * Time.unscaledDeltaTime);
            }
        }
        
        void RefreshSimChip()
        {
            // On mobile the chip depends only on SimForMe; on desktop it also shows in dev builds.
            bool dev = BramevelPlatforma.Mobilna ? RideConfig.SimForMe : GarvoRiaDev.IsDev || RideConfig.SimForMe;
            if (simChip != null) simChip.transform.gameObject.SetActive(dev);
            // If the chip is hidden while a simulated device is connected, simulation is switched
            // off through the bridge.
            if (!dev && simOn && bridge != null) bridge.SendSimMode(false); // gracz zgasił tryb dev w OPCJACH
        }

        void OnDisable()
        {
            RideConfig.Changed -= RefreshSimChip;
            DyscyplinaGry.Changed -= OnDyscyplina;
            // Calibration is stopped before every InfoModal is closed, so its state is reset
            // before the window it watches goes away.
            KalStop("wyjście z ekranu CZUJNIKI");
            InfoModal.CloseAll();
            var content = MenuContent();
            if (content != null) content.gameObject.SetActive(true);
            // Without a bridge there is nothing to unsubscribe, so the method ends here.
            if (bridge == null) return;
            bridge.OnDevices -= OnDevices;
            bridge.OnTelemetry -= OnTelemetry;
            bridge.OnConnectionChanged -= OnConn;
        }

        // Karty siedzą w "Content" menu głównego. Schowaj cały Content,
        // żeby sam ekran CZUJNIKI wyszedł czysty.
        Transform MenuContent()
        {
            // Unity's bool conversion on root treats a destroyed menu root the same as a missing
            // one.
            var root = (menu != null)
                ? menu.menuRoot
                : null;
            return root ? root.transform.Find("Content") : null;
        }

        void OnConn(bool connected)
        {
            // Nothing happens without a hint text. A restored connection clears the hint, a lost
            // one shows the startup message.
            if (hint == null) return;
            SetHint(connected
                ? ""
                : "<color=#FD2F5A>Okno czujników nie działa — uruchom grę skrótem z Pulpitu.</color>");
        }

        void OnDevices(BridgeMsg m)
        {
            // An empty panel version is taken as an outdated sensor panel. The warning is set
            // before the state is copied, and nothing later in this call clears it.
            if (hint != null && string.IsNullOrEmpty(m.panelVersion))
                SetHint("<color=#FD2F5A>Okno czujników jest w starszej wersji niż gra — zamknij grę i zainstaluj ją ponownie ze strony pobierania.</color>");
            // Each null string in the snapshot falls back to "disconnected" for statuses and to an
            // empty string for names and kinds, so later comparisons never meet null.
            trainerStatus = m.trainerStatus ?? "disconnected";
            trainerName = m.trainerName ?? "";
            trainerKind = m.trainerKind ?? "";
            trainerCtrl = m.trainerCtrl ?? "";
            hrStatus = m.hrStatus ?? "disconnected";
            hrName = m.hrName ?? "";
            cadStatus = m.cadenceStatus ?? "disconnected";
            cadName = m.cadenceName ?? "";
            cadKind = m.cadenceKind ?? "";
            panelRun = m.run == 1;
            runStatus = m.runStatus ?? "disconnected";
            runName = m.runName ?? "";
            runKind = m.runKind ?? "";
            // The run hint is kept only while the run sensor is connected, so DeviceLine never
            // shows a stale prompt.
            runHint = (runStatus == "connected") ? (m.runHint ?? "") : "";
            panelKroki = m.kroki == 1;
            krokiStatus = m.krokiStatus ?? "disconnected";
            krokiName = m.krokiName ?? "";
            // A disconnected run sensor clears its live values. While connected, a negative
            // incoming value keeps the previous reading rather than blanking it.
            if (runStatus != "connected") { liveRunKmh = -1f; liveRunSpm = -1f; }
            else
            {
                if (m.runSpeedKmh >= 0f) liveRunKmh = m.runSpeedKmh;
                if (m.runSpm >= 0f) liveRunSpm = m.runSpm;
            }
            runCalOk = m.runCalOk == 1;
            runCal = m.runCal ?? "";
            // The raw, uncalibrated speed is stored only while connected and non-negative;
            // KalProbka samples it.
            liveRunRawKmh = (runStatus == "connected" && m.runRawKmh >= 0f) ? m.runRawKmh : -1f;
            // Calibration samples are taken once per devices message, so their number per segment
            // follows how often the bridge sends snapshots.
            KalProbka();
            pilotStatus = m.controllerStatus ?? "disconnected";
            pilotModel = m.controllerModel ?? "";
            pilotName = m.controllerName ?? "";
            pilotBattery = m.controllerBattery;
            pilotHint = m.controllerHint ?? "";
            pilotButtons = m.controllerButtons;
            ctrlMode = m.trainerCtrlMode ?? "";
            ctrlPref = m.trainerCtrlPref ?? "";
            levelBike = m.trainerLevelBike;
            trainerLevel = m.trainerLevel;
            trainerLevelMax = m.trainerLevelMax;
            // Simulation counts as on if the trainer, heart-rate or run slot is connected with
            // kind "SIM".
            simOn = (trainerKind == "SIM" && trainerStatus == "connected")
                 || (m.hrKind == "SIM" && hrStatus == "connected")
                 || (runKind == "SIM" && runStatus == "connected");
            // A trainer disconnect resets every piece of cadence and pedaling state, so a
            // reconnected trainer has to prove its cadence again.
            if (trainerStatus != "connected") { cadenceSeen = false; liveCadence = -1f; trainerCadence = false; pedalSince = -1f; pedalProven = false; }
            // Live values are applied only when the snapshot carries them. Power and cadence
            // ignore negative values, and a heart rate of 0 or less becomes -1.
            if (m.hasLive)
            {
                trainerCadence = m.trainerCadence;
                if (m.powerW >= 0f) livePower = m.powerW;
                if (m.cadenceRpm >= 0f) { liveCadence = m.cadenceRpm; cadenceSeen = true; }
                liveHr = m.hrBpm > 0f ? m.hrBpm : -1f;
                TrackPedaling();
            }
            // The chip is refreshed before Redraw, which then paints it blue or ghost from the
            // simOn just computed.
            RefreshSimChip();
            Redraw();
            // Zapamiętaj stan karty kadencji, żeby OnTelemetry przerysowało ją tylko przy zmianie.
            cadenceCardOn = Connected(Slot.Cadence);
            cadWordShown = StatusWord(Slot.Cadence);
        }

        /// <summary>
        /// Marks pedalProven once power stays at PedalWatts or more for PedalProofSec with no
        /// cadence source. For example, 25 W first seen at t=10 s starts the timer, and a call at
        /// t=14 s or later sets the flag; dropping below 20 W restarts the timer but does not clear
        /// the flag.
        /// </summary>
        void TrackPedaling()
        {
            // pedałują = moc jest, a nikt im nie potwierdził kadencji
            if (trainerStatus != "connected" || cadenceSeen || trainerCadence) { pedalSince = -1f; return; }
            if (livePower >= PedalWatts)
            {
                if (pedalSince < 0f) pedalSince = Time.unscaledTime;
                else if (Time.unscaledTime - pedalSince >= PedalProofSec) pedalProven = true;
            }
            else pedalSince = -1f;
        }

        void OnTelemetry(BridgeMsg m)
        {
            // Telemetry overwrites power and heart rate unconditionally, unlike OnDevices, which
            // ignores negative power.
            livePower = m.power;
            liveHr = m.hr;
            if (m.sport == "run")
            {
                // For example, 2.5 m/s becomes 9.0 km/h.
                liveRunKmh = m.v * 3.6f; // gra podaje m/s, pasek pokazuje km/h
                if (m.spm >= 0f) liveRunSpm = m.spm;
            }
            // Three cases: a reading is stored and marks cadence as seen; if cadence was never
            // seen the value stays -1, shown as a dash; if it was seen and now stops, it shows 0.
            if (m.cadence >= 0f) { liveCadence = m.cadence; cadenceSeen = true; }
            else if (!cadenceSeen) liveCadence = -1f;
            else liveCadence = 0f; // czujnik był, a obrotnik przestał gadać
            // Only the value texts change here; footers and detail lines wait for the next full
            // Redraw.
            foreach (var c in cards) UpdateValue(c);
            TrackPedaling();

            // Czy karta kadencji ma się zmienić (zielona/aktywna, PEDAŁUJ…).
            // Przerysuj ją tylko przy zmianie.
            bool nowOn = Connected(Slot.Cadence);
            string nowWord = StatusWord(Slot.Cadence);
            // Redraws only the cadence card, and only when its connected flag or state word
            // changed since the last draw.
            if (nowOn != cadenceCardOn || nowWord != cadWordShown)
            {
                cadenceCardOn = nowOn;
                cadWordShown = nowWord;
                foreach (var c in cards) if (c != null && c.slot == Slot.Cadence) DrawCard(c);
            }
        }

        // ---------------------------------------------------------------- view
        void RefreshProfile()
        {
            // Profil gracza z PlayerPrefs.
            string player = PlayerPrefs.GetString("bramevel.playerName", "");
            // Falls back to a default player name when none is stored.
            if (string.IsNullOrEmpty(player)) player = "Zawodnik Ligi";
            float kg = PlayerPrefs.GetFloat("bramevel.weightKg", 0f);
            float ftp = PlayerPrefs.GetFloat("bramevel.ftp", 0f);
            if (profileName != null) profileName.text = player.ToUpperInvariant();
            if (profileInitials != null) profileInitials.text = Initials(player);
            if (profileStats != null)
            {
                // The ratio needs both weight and FTP; 210 W at 70 kg gives "3,0 W/KG". Replacing
                // the point forces a decimal comma whatever the culture's separator is.
                string rel = (kg > 0f && ftp > 0f) ? (ftp / kg).ToString("0.0").Replace('.', ',') + " W/KG" : "– W/KG";
                string wKg = kg > 0f ? "WAGA " + kg.ToString("0.0").Replace('.', ',') + " KG" : "WAGA –";
                if (Bieg) profileStats.text = wKg; // w biegu FTP nie ma znaczenia
                else profileStats.text = (ftp > 0f ? "FTP " + Mathf.RoundToInt(ftp) + " W" : "FTP –") + "  ·  " + wKg + "  ·  " + rel;
            }
        }

        /// <summary>
        /// Takes the upper-cased first letter of up to two words. Empty parts from repeated spaces
        /// are skipped, so "jan  kowalski nowak" gives "JK"; a null or blank name gives "?".
        /// </summary>
        static string Initials(string name)
        {
            string outT = "";
            foreach (var w in (name ?? "").Trim().Split(' '))
            {
                if (w.Length == 0) continue;
                outT += char.ToUpperInvariant(w[0]);
                if (outT.Length == 2) break;
            }
            return outT.Length > 0 ? outT : "?";
        }

        /// <summary>
        /// Per-slot connected test. In running, the trainer slot means the run sensor, and cadence
        /// counts as connected with a step sensor or with a connected run sensor that reports
        /// steps. In riding, cadence needs a separate sensor, or a connected trainer that reports
        /// cadence or has sent a reading. Gears count only in riding with trainer control "ok".
        /// Because &amp;&amp; binds tighter than ||, each alternative is tested on its own.
        /// </summary>
        bool Connected(Slot s) => s == Slot.Trainer ? (Bieg ? runStatus == "connected" : trainerStatus == "connected")
                                : s == Slot.Gears ? (!Bieg && trainerCtrl == "ok")
                                : s == Slot.Hr ? hrStatus == "connected"
                                : s == Slot.Cadence ? (Bieg ? krokiStatus == "connected" || runStatus == "connected" && liveRunSpm >= 0f
                                   // kadencja: osobny czujnik albo trenażer sam ją podaje (trenażer liczy ją dopiero włączony)
                                   : cadStatus == "connected" || trainerStatus == "connected" && (trainerCadence || cadenceSeen))
                                : s == Slot.Pilot && pilotStatus == "connected";
        /// <summary>
        /// Busy means connecting or reconnecting. In running, the cadence slot follows only the
        /// step sensor's status, and Gears is never busy.
        /// </summary>
        bool Busy(Slot s) => s == Slot.Trainer ? (Bieg ? runStatus == "connecting" || runStatus == "reconnecting" : trainerStatus == "connecting" || trainerStatus == "reconnecting")
                           : s == Slot.Pilot ? (pilotStatus == "connecting" || pilotStatus == "reconnecting")
                           : s == Slot.Hr ? (hrStatus == "connecting" || hrStatus == "reconnecting")
                           : s == Slot.Cadence ? (Bieg ? krokiStatus == "connecting" || krokiStatus == "reconnecting" : cadStatus == "connecting" || cadStatus == "reconnecting") : false;

        /// <summary>
        /// Full title that overrides the prefab's label on the pilot card.
        /// </summary>
        public const string PilotTitle = "PILOT BIEGÓW";
        void EnsurePilotTitle()
        {
            // napis z prefabu nadpisywany pełnym tytułem
            foreach (var c in cards)
            {
                if (c == null || c.slot != Slot.Pilot || c.root == null) continue;
                var tT = c.root.transform.Find("Title");
                var text = tT != null ? tT.GetComponent<TMPro.TMP_Text>() : null;
                // Written only when it differs, which avoids rebuilding the text mesh on every
                // Redraw.
                if (text != null && text.text != PilotTitle) text.text = PilotTitle;
            }
        }

        /// <summary>
        /// Titles and discipline visuals are applied before the cards are drawn, and the extra
        /// buttons are placed last, because their layout depends on which cards are visible and
        /// where the card text ends.
        /// </summary>
        public void Redraw()
        {
            EnsurePilotTitle();
            EnsureTrainerTitle();
            KartyDyscypliny();
            foreach (var c in cards) DrawCard(c);
            RefreshExtraButtons();
            if (simChip != null)
            {
                simChip.color = simOn ? HudSkin.Blue : HudSkin.Ghost;
                var t = simChip.GetComponentInChildren<TMPro.TMP_Text>(true);
                if (t != null) t.color = HudSkin.TextHi;
            }
            SyncHintMark();
        }

        void DrawCard(Card c)
        {
            if (c == null || c.root == null) return;
            // The connected state decides the icon colour and takes priority over every other
            // footer state.
            bool on = Connected(c.slot);
            if (c.bgTop != null) c.bgTop.color = HudSkin.Surface;
            // białe ikony jak w kaflach JAZDA: zielona limonka tylko przy połączeniu
            if (c.icon != null) c.icon.color = on ? Lime : IconCol;
            // Połącz: trenażer, HR, PILOT BIEGÓW i kadencja (w biegu tylko, gdy da się sparować czujnik kroków)
            bool connectable = c.slot == Slot.Trainer || c.slot == Slot.Hr || c.slot == Slot.Pilot
                || (c.slot == Slot.Cadence && (!Bieg || KrokiParowalne));
            bool busy = Busy(c.slot);
            // Priority is connected, then busy, then connectable, then StatusWord. Trainer, Hr and
            // Pilot are always connectable, so StatusWord is only reached by Gears and by Cadence
            // in running when steps cannot be paired; for example, Gears with control "err" yields
            // "BŁĄD" and the error colours.
            string word = on ? "POŁĄCZONO" : busy ? "ŁĄCZĘ…" : connectable ? "POŁĄCZ" : StatusWord(c.slot);
            // The error and trying looks apply only to cards that cannot be clicked, where the
            // word came from StatusWord.
            bool err = !on && !busy && !connectable && word == "BŁĄD";
            bool trying = !on && !connectable && word == "ŁĄCZENIE…";
            Color footColor, wordCol;
            if (on) { footColor = HudSkin.Blue; wordCol = HudSkin.TextHi; }                  // POŁĄCZONO: HUD blue
            else if (busy || trying) { footColor = HudSkin.LimeSoft; wordCol = HudSkin.TextHi; } // trwa łączenie: widać, żeby nie klikać trzy razy.
            else if (connectable) { footColor = Lime; wordCol = Ink; }                       // POŁĄCZ: CTA zielona + CZARNY napis
            else if (err) { footColor = FootErr; wordCol = HudSkin.Red; }                         // BŁĄD
            else { footColor = FootOff; wordCol = HudSkin.Muted; }                           // BRAK: ok. 7% AccentLime, szary napis
            if (c.footer != null) c.footer.color = footColor;
            // narożnik stopki w kolorze stopki
            if (c.footerPatch != null) c.footerPatch.color = footColor;
            if (c.footerLabel != null) { c.footerLabel.text = word; c.footerLabel.color = wordCol; }
            if (c.footerIcon != null)
            {
                // The busy sprite also covers the trying state, so Gears shows a spinner while
                // control is being taken.
                Sprite sp = on ? c.iconCheck : (busy || trying) ? c.iconBusy : connectable ? c.iconArrow : null;
                bool show = sp != null;
                c.footerIcon.sprite = sp;
                c.footerIcon.color = wordCol;
                // A card that stops being busy gets its icon rotation reset, so it does not stay
                // at the angle Update left it.
                if (!(busy || trying)) c.footerIcon.rectTransform.localRotation = Quaternion.identity;
                if (c.footerIcon.gameObject.activeSelf != show) c.footerIcon.gameObject.SetActive(show);
            }
            // The detail line is rebuilt on every draw and then the value text is refreshed.
            if (c.device != null) c.device.text = DeviceLine(c.slot);
            UpdateValue(c);
        }

        /// <summary>
        /// Fallback state word for cards that are neither connected, busy nor connectable. Gears is
        /// always unavailable in running. Cadence waits for the treadmill or trainer, then asks the
        /// player to move, and while riding reports no reading once pedaling has been proven.
        /// </summary>
        string StatusWord(Slot s) => s == Slot.Gears ? (Bieg ? "NIEDOSTĘPNE" : (trainerCtrl == "init" ? "ŁĄCZENIE…" : trainerCtrl == "err" ? "BŁĄD" : "NIEDOSTĘPNE"))
            : s == Slot.Cadence ? (Bieg
                                    ? (runStatus != "connected" ? "CZEKA NA BIEŻNIĘ" : "ZACZNIJ BIEC")
                                    : (trainerStatus != "connected" ? "CZEKA NA TRENAŻER"
                                        : pedalProven ? "BRAK ODCZYTU" : "ZACZNIJ PEDAŁOWAĆ"))
            : "BRAK";

        // Zawieszony Bluetooth: stan "reconnecting" nie znaczy wtedy zwykłego zerwania.
        string Zerwane() => !BridgeClient.BtZawieszony
            ? "zerwane — łączę ponownie…"
            : InRide
                ? "Bluetooth nie odpowiada — połączę po zakończeniu jazdy"
                : "Bluetooth nie odpowiada — okno czujników uruchomi się ponownie";

        /// <summary>
        /// Detail line under each card. For every slot the transient states are handled first:
        /// connecting, reconnecting through Zerwane, and not connected with a pairing prompt. Only
        /// then is the device description built.
        /// </summary>
        string DeviceLine(Slot s)
        {
            switch (s)
            {
                case Slot.Trainer:
                    if (Bieg)
                    {
                        if (runStatus == "connecting") return "łączenie…";
                        if (runStatus == "reconnecting") return Zerwane();
                        if (runStatus != "connected")
                            return panelRun ? "Kliknij, żeby sparować bieżnię, czujnik na but albo zegarek, a po połączeniu naciśnij START na zegarku"
                                            : "okno czujników w starszej wersji — zaktualizuj grę";
                        // Built from name, kind, calibration and start hint. For example, an
                        // unnamed RSC sensor with a stored calibration and run hint "start" gives
                        // the default name followed by the sensor, calibrated and press-START
                        // suffixes.
                        return (string.IsNullOrEmpty(runName) ? "bieżnia" : runName)
                            + (runKind == "TREADMILL" ? " · bieżnia FTMS" : runKind == "RSC" ? " · czujnik biegowy" : runKind == "SIM" ? " · symulator" : "")
                            + (runKind == "RSC" && !string.IsNullOrEmpty(runCal) ? " · skalibrowany" : "")
                            + (runHint == "start" ? " · tempo 0: naciśnij START na zegarku" : "");
                    }
                    if (trainerStatus == "connecting") return "łączenie…";
                    if (trainerStatus == "reconnecting") return Zerwane();
                    if (trainerStatus != "connected") return "Kliknij, żeby sparować";
                    // The resistance level is shown rounded and only for trainers that report
                    // level control; 7.6 shows as 8.
                    return (string.IsNullOrEmpty(trainerName) ? "trenażer" : trainerName)
                        + (string.IsNullOrEmpty(trainerKind) ? "" : " · " + trainerKind)
                        // na iConsole i kolegach widać, na którym poziomie stoi opór
                        + (levelBike && trainerLevel >= 0f ? " · poziom " + Mathf.RoundToInt(trainerLevel).ToString() : "");
                case Slot.Gears:
                    if (Bieg) return "w biegu nie ma biegów";
                    return trainerCtrl == "ok" ? "sterowanie oporem gotowe"
                        : trainerCtrl == "init" ? "przejmuję kontrolę…"
                        : trainerCtrl == "err" ? "trenażer odrzuca sterowanie"
                        : (trainerStatus == "connected" ? "ten trenażer nie ma sterowania" : "najpierw podłącz trenażer");
                case Slot.Hr:
                    if (hrStatus == "connecting") return "łączenie…";
                    if (hrStatus == "reconnecting") return Zerwane();
                    if (hrStatus != "connected") return "Kliknij, żeby sparować";
                    return string.IsNullOrEmpty(hrName) ? "pulsometr" : hrName;
                case Slot.Cadence:
                    if (Bieg)
                    {
                        if (krokiStatus == "connecting") return "łączenie…";
                        if (krokiStatus == "reconnecting") return Zerwane();
                        if (krokiStatus == "connected")
                            return (string.IsNullOrEmpty(krokiName) ? "czujnik kroków" : krokiName) + " · osobny czujnik kroków";
                        // The suffix inviting the player to add a step sensor is appended only
                        // when steps can be paired.
                        string durr = KrokiParowalne ? " · kliknij, żeby dołączyć czujnik kroków" : "";
                        if (runStatus == "connected")
                        {
                            if (liveRunSpm >= 0f)
                                return "kroki/min z " + (runKind == "RSC" ? "czujnika" : runKind == "SIM" ? "symulatora" : "bieżni") + durr;
                            return KrokiParowalne ? "kroki/min z czujnika obok bieżni · kliknij, żeby go sparować"
                                                  : "ruszaj — kroki/min pojawią się z czujnika";
                        }
                        return "z bieżni albo czujnika biegowego";
                    }
                    if (cadStatus == "connecting") return "łączenie…";
                    if (cadStatus == "reconnecting") return Zerwane();
                    if (cadStatus == "connected")
                        return (string.IsNullOrEmpty(cadName) ? "czujnik kadencji" : cadName)
                            + (cadKind == "CPS" ? " · z korby miernika" : " · osobny czujnik");
                    if (trainerStatus == "connected")
                    {
                        if (trainerCadence || cadenceSeen)
                            return trainerKind == "CPS"
                                ? "liczona z obrotów korby · kliknij, żeby sparować osobny czujnik"
                                : "z trenażera · kliknij, żeby sparować osobny czujnik";
                        // Before pedaling is proven the player is asked to pedal; afterwards the
                        // line says the trainer gives no cadence.
                        return !pedalProven ? "pedałuj albo sparuj osobny czujnik" : "ten trenażer nie podaje kadencji — sparuj osobny czujnik";
                    }
                    return "z trenażera albo osobny czujnik — kliknij, żeby sparować";
                case Slot.Pilot:
                    if (pilotStatus == "connecting") return "łączenie…";
                    if (pilotStatus == "reconnecting")
                        return pilotHint.StartsWith("pilot śpi") && !BridgeClient.BtZawieszony
                            ? "śpi — naciśnij dowolny przycisk na pilocie, połączy się sam" : Zerwane();
                    if (pilotStatus != "connected") return "Kliknij, żeby sparować";
                    // Any non-empty hint from a connected pilot replaces the name line with fixed
                    // pairing advice.
                    if (!string.IsNullOrEmpty(pilotHint))
                        return "20 s bez biegu — jeśli manetki nic nie robią, sparuj DRUGI wpis z listy";
                    string bat = pilotBattery >= 0 ? " · " + pilotBattery + "%" : "";
                    // The model is preferred over the device name, and the device name over a
                    // generic label; the battery suffix is appended to whichever is chosen.
                    string nm = (string.IsNullOrEmpty(pilotModel) ? (string.IsNullOrEmpty(pilotName) ? "pilot biegów" : pilotName) : pilotModel) + bat;
                    // Until a lever press has changed gear, the line asks for a press, with an
                    // extra unlock prompt for one specific model; afterwards it shows the
                    // gear-change count.
                    return pilotButtons <= 0
                        ? nm + (pilotModel == "Click v2" ? " - połączony, naciśnij manetkę; nie reaguje → ODBLOKUJ" : " - połączony, naciśnij manetkę")
                        : nm + " - działa (" + pilotButtons + "× bieg)";
            }
            return "";
        }

        /// <summary>
        /// Writes the number and unit for one card from the live fields. The trainer card switches
        /// between speed and power, and the cadence card between steps per minute and rpm,
        /// according to the discipline.
        /// </summary>
        void UpdateValue(Card c)
        {
            if (c == null || c.value == null) return;
            string v; string u;
            switch (c.slot)
            {
                case Slot.Trainer:
                    // In running, speed shows with one decimal and a comma, so 9.0 km/h reads
                    // "9,0"; in riding, power is rounded to whole watts. Both need their device
                    // connected.
                    if (Bieg) { v = (liveRunKmh >= 0f && runStatus == "connected") ? liveRunKmh.ToString("0.0").Replace('.', ',') : "–"; u = "km/h"; }
                    else { v = (livePower >= 0f && trainerStatus == "connected") ? Mathf.RoundToInt(livePower).ToString() : "–"; u = "W"; }
                    break;
                case Slot.Hr:
                    v = liveHr >= 0f ? Mathf.RoundToInt(liveHr).ToString() : "–"; u = "bpm"; break;
                case Slot.Cadence:
                    if (Bieg) { v = liveRunSpm >= 0f ? Mathf.RoundToInt(liveRunSpm).ToString() : "–"; u = "kroki/min"; }
                    else { v = liveCadence >= 0f ? Mathf.RoundToInt(liveCadence).ToString() : "–"; u = "rpm"; }
                    break;
                // Gears shows a fixed range label only while trainer control is "ok"; otherwise a
                // dash and no unit.
                case Slot.Gears: v = (!Bieg && trainerCtrl == "ok") ? "1–24" : "–"; u = (!Bieg && trainerCtrl == "ok") ? "biegi" : ""; break;
                // Only the Pilot slot reaches this default.
                default:
                    v = pilotStatus == "connected" ? "OK" : "–";
                    u = ""; break;
            }
            c.value.text = v;
            if (c.unit != null) c.unit.text = u;
        }

        // ---------------------------------------------------------------- panele
        static void MinimizeGameWindow()
        {
            // Zwiń okno gry, żeby było widać okno czujników.
            if (Application.platform != RuntimePlatform.WindowsPlayer) return; // user32 jest tylko na Windows
            ShowWindow(GetActiveWindow(), 6); // SW_MINIMIZE
        }

        /// <summary>
        /// On mobile it shows the help window, because unlocking happens only on a computer. On
        /// desktop it needs a connected bridge, asks it to show the sensor panel, and minimises the
        /// game so that panel is visible.
        /// </summary>
        public void UiUnlockClickV2()
        {
            if (BramevelPlatforma.Mobilna) { ShowUnlockHelp(); return; }
            if (bridge == null || !bridge.Connected) { SetHint("<color=#FD2F5A>Okno czujników nie działa — uruchom grę skrótem z Pulpitu.</color>"); return; }
            bridge.SendShowPanel();
            MinimizeGameWindow();
        }

        const string UnlockTitle = "Odblokuj pilota na komputerze";
        /// <summary>
        /// Help text for phones; its colour tags are rendered by TextMeshPro.
        /// </summary>
        const string UnlockBody =
            "Bez odblokowania działa sama <color=#CEF714>PRAWA</color> połówka Zwift Click v2: sparuj ją w karcie PILOT BIEGÓW, „+” zmienia bieg w górę, B w dół.\n\n" +
            "Obie połówki działają po odblokowaniu. Telefon tego nie zrobi - potrafi to tylko aplikacja GarvoRia na komputerze (macOS lub Windows).\n\n" +
            "1.  Uruchom GarvoRia na komputerze i wejdź w CZUJNIKI.\n" +
            "2.  Kliknij ODBLOKUJ ZWIFT CLICK V2 i wykonaj to, co pokaże okno czujników.\n" +
            "3.  Wróć tutaj i sparuj LEWĄ połówkę w karcie PILOT BIEGÓW.\n\n" +
            "Odblokowanie jest ważne <color=#CEF714>24 godziny</color> - po tym czasie trzeba je powtórzyć na komputerze.";

        // Na telefonie: okienko z opisem odblokowania, w stylu tego ekranu.
        void ShowUnlockHelp()
        {
            // Fonts and sprites are borrowed from this screen's own texts, cards and buttons so
            // the window matches it; any that are missing are passed as null.
            InfoModal.Show(UnlockTitle, UnlockBody,
                profileName != null ? profileName.font : null,
                hint != null ? hint.font : null,
                "ROZUMIEM",
                CardSprite(), BorrowSprite("BtnUnlockV2"));
        }

        /// <summary>Tło z ekranu tak jak kafel - okienko ma wyglądać jak reszta UI.</summary>
        Sprite CardSprite()
        {
            // Returns the first card background that has a sprite, or null.
            foreach (var c in cards)
                if (c != null && c.bgTop != null && c.bgTop.sprite != null) return c.bgTop.sprite;
            return null;
        }

        /// <summary>Wzór z gotowego przycisku tego samego ekranu, żeby okienko wyglądało jak tutaj.</summary>
        Sprite BorrowSprite(string childName)
        {
            // Searches inactive objects too, so the unlock button's sprite is found even while
            // that button is hidden in running.
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (t.name == childName)
                {
                    var img = t.GetComponent<Image>();
                    if (img != null && img.sprite != null) return img.sprite;
                }
            return null;
        }

        // ---------------------------------------------------------------- dodatkowe przyciski
        // Kopie prefabu BtnUnlockV2, tworzone z kodu.
        void EnsureExtraButtons()
        {
            if (extraBtnsDone) return; // tworzymy RAZ — ponowne wejście nie może doklejać drugiego przycisku
            // The flag is set before the lookup, so a screen without the unlock button does not
            // retry on later enables.
            extraBtnsDone = true;
            // Every extra button is a clone of this one; if it is missing, none is created and
            // RefreshExtraButtons returns early.
            unlockRt = FindChild(transform, "BtnUnlockV2") as RectTransform;
            if (unlockRt == null) return;

            btnCtrlMode = CloneFlat(unlockRt, "BtnCtrlMode", "TRYB OPORU", UiCycleCtrlMode, out ctrlModeLbl);
            // PRZYCISK PRZEŁĄCZANIA DYSCYPLINY
            btnTryb = CloneFlat(unlockRt, "BtnTryb", TrybLabel(), UiPrzelaczTryb, out trybLbl);
            // KALIBRACJA CZUJNIKA BIEŻNI
            btnKal = CloneFlat(unlockRt, "BtnKalibruj", KalLabel(), UiKalibracja, out kalLbl);
            // ...i siedzi w karcie BIEŻNIA, bo to ona kalibruje ten czujnik.
            var cardT = TrainerCard();
            // The calibration button is moved into the trainer card without keeping its world
            // position; UlozKalibruj then places it inside that card.
            if (btnKal != null && cardT != null && cardT.root != null) btnKal.transform.SetParent(cardT.root.transform, false);
            // WYŚLIJ LOG Z GRY: tylko na telefonie.
            if (BramevelPlatforma.Mobilna)
                btnSendLog = CloneFlat(unlockRt, "BtnSendLog", "WYŚLIJ LOG Z GRY", UiSendLog, out sendLogLbl);

            // Applies visibility and layout at once for the current state.
            RefreshExtraButtons();
        }

        static Transform FindChild(Transform root, string name)
        {
            // Returns the first name match in GetComponentsInChildren order, which includes the
            // root itself and inactive objects.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        /// <summary>
        /// Duplicates a button under the same parent, renames it, sets its label, and hands the
        /// label back through lbl so callers can update it later.
        /// </summary>
        Button CloneFlat(RectTransform src, string name, string label, UnityEngine.Events.UnityAction onClick, out TMPro.TMP_Text lbl)
        {
            var go = Object.Instantiate(src.gameObject, src.parent);
            go.name = name;
            var btn = go.GetComponent<Button>();
            lbl = go.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (lbl != null) lbl.text = label;
            if (btn != null)
            {
                // Keyboard and gamepad navigation is turned off for the clone.
                var nav = btn.navigation; nav.mode = Navigation.Mode.None; btn.navigation = nav;
                // Listeners set in the inspector are persistent and are not removed by
                // RemoveAllListeners, so they are switched off here; otherwise the clone would
                // also fire the unlock action.
                for (int i = 0; i < btn.onClick.GetPersistentEventCount(); i++)
                    btn.onClick.SetPersistentListenerState(i, UnityEngine.Events.UnityEventCallState.Off);
                btn.onClick.RemoveAllListeners();
                btn.onClick.AddListener(onClick);
            }
            go.SetActive(false); // RefreshExtraButtons schowa/pokaże zależnie od stanu gry
            // Returns null when the template has no Button; callers null-check before use.
            return btn;
        }

        /// <summary>
        /// Shows or hides each added button for the current state, updates its label, and then lays
        /// them out.
        /// </summary>
        void RefreshExtraButtons()
        {
            if (unlockRt == null) return;

            // Tryb oporu, gdy go da się zmienić, tzn. trenażer jest podłączony i umie poziom oporu
            // (iConsole/HMS/Zipro).
            bool modeShown = trainerStatus == "connected" && levelBike;
            if (btnCtrlMode != null)
            {
                if (btnCtrlMode.gameObject.activeSelf != modeShown) btnCtrlMode.gameObject.SetActive(modeShown);
                if (ctrlModeLbl != null) ctrlModeLbl.text = CtrlModeLabel();
            }
            // przełącznik dyscypliny: gdy okno czujników umie bieg i gracz ma bieganie, albo w biegu
            bool trybShown = (panelRun && RideConfig.BieganieForMe) || Bieg;
            if (btnTryb != null)
            {
                if (btnTryb.gameObject.activeSelf != trybShown) btnTryb.gameObject.SetActive(trybShown);
                if (trybLbl != null) trybLbl.text = TrybLabel();
            }
            // A calibration in progress keeps its button visible even if KalDostepna becomes false
            // before KalTick aborts.
            bool kalShown = KalDostepna || kalOdcinek >= 0; // w kalibracji zostaje widoczny
            if (btnKal != null)
            {
                if (btnKal.gameObject.activeSelf != kalShown) btnKal.gameObject.SetActive(kalShown);
                if (kalLbl != null) kalLbl.text = KalLabel();
                if (kalShown) UlozKalibruj(); // a) w karcie bieżni, pod jej detalem
            }
            // WYŚLIJ LOG Z GRY: zawsze widoczny, gdy istnieje
            if (btnSendLog != null && !btnSendLog.gameObject.activeSelf) btnSendLog.gameObject.SetActive(true);
            UlozJakKomputer(); // przyciski pod odblokowaniem Click v2 albo pod pilotem biegów
        }

        /// <summary>Układa dodatkowe przyciski kolumną: pod odblokowaniem Click v2 albo, gdy go nie widać,
        /// pod kafelkiem PILOT BIEGÓW.</summary>
        void UlozJakKomputer()
        {
            // Stacks the ctrl-mode and log buttons, and also triggers placement of the discipline
            // switch and the hint.
            var pilot = PilotRoot();
            // Odblokowanie schowane: przyciski idą pod kartę pilota (współrzędne świata).
            bool world = !unlockRt.gameObject.activeSelf && pilot != null;
            var corners = new Vector3[4];
            if (world) ((RectTransform)pilot.transform).GetWorldCorners(corners);
            int n = 0;
            var srcLbl = unlockRt.GetComponentInChildren<TMPro.TMP_Text>(true);
            UlozDyscypline();   // b) przełącznik dyscypliny na wysokości DALEJ
            UlozPodpowiedz();   // d) podpowiedź pod kartami
            // Only these two buttons are stacked; hidden ones are skipped and leave no gap.
            foreach (var b in new[] { btnCtrlMode, btnSendLog }) // stała kolejność, kolejny pod poprzednim
            {
                if (b == null || !b.gameObject.activeSelf) continue;
                var rt = b.GetComponent<RectTransform>();
                rt.anchorMin = unlockRt.anchorMin; rt.anchorMax = unlockRt.anchorMax; rt.pivot = unlockRt.pivot;
                rt.sizeDelta = unlockRt.sizeDelta;
                if (world)
                {
                    // kolumna w dół od lewego górnego rogu karty pilota
                    var ls = rt.lossyScale;
                    float wpx = rt.rect.width * ls.x, hpx = rt.rect.height * ls.y;
                    // corners[1] is the top-left corner in Unity's order. Each further button
                    // steps down by its height plus 8, scaled to world; at height 60 and scale 1,
                    // the second button's top sits 68 units below the card's top.
                    Vector3 p0 = corners[1] + Vector3.down * ((rt.rect.height + 8f) * ls.y * n);
                    // Moves from the button's top-left corner to its pivot, since position sets
                    // the pivot.
                    rt.position = p0 + new Vector3(rt.pivot.x * wpx, -(1f - rt.pivot.y) * hpx, 0f);
                    n++;
                }
                else { n++; rt.anchoredPosition = unlockRt.anchoredPosition + Vector2.down * ((unlockRt.sizeDelta.y + 8f) * n); }
                var txt = b.GetComponentInChildren<TMPro.TMP_Text>(true);
                // Gives each clone's label the template label's size so the texts line up.
                if (txt != null && srcLbl != null) txt.rectTransform.sizeDelta = srcLbl.rectTransform.sizeDelta;
            }
        }

        /// <summary>
        /// First card with the Trainer slot, or null.
        /// </summary>
        SensorsScreen.Card TrainerCard()
        {
            foreach (var c in cards)
                if (c != null && c.slot == Slot.Trainer) return c;
            return null;
        }

        // KALIBRUJ BIEŻNIĘ, a) w karcie bieżni, tuż pod tekstem jej detalu.
        void UlozKalibruj()
        {
            var c = TrainerCard();
            var parent = btnKal != null ? btnKal.transform.parent as RectTransform : null;
            if (c == null || c.device == null || parent == null) return;
            var t = c.device;
            // Forces a mesh update so textBounds reflect the text DrawCard just wrote in the same
            // frame.
            t.ForceMeshUpdate();
            var b = t.textBounds;
            var rect = t.rectTransform.rect;
            Vector3 local = (!string.IsNullOrEmpty(t.text) && b.size.y > 0.01f)
                ? new Vector3(rect.xMin, b.min.y, 0f)       // lewy brzeg, dół tekstu
                : new Vector3(rect.xMin, rect.yMin, 0f);    // pusty detal: dół pola = ta sama linia
            // Converts the point through world space into the button parent's local space.
            var p = (Vector2)parent.InverseTransformPoint(t.rectTransform.TransformPoint(local));
            var pr = parent.rect;
            var rt = (RectTransform)btnKal.transform;
            // Anchors and pivot at top-left make anchoredPosition an offset from the parent's
            // top-left corner.
            rt.anchorMax = rt.anchorMin = rt.pivot = new Vector2(0f, 1f); // top-left
            rt.sizeDelta = new Vector2(Mathf.Max(240f, rect.width), 30f);
            // The button's top edge sits 6 units below the text; its width is at least 240 or the
            // text field's width, and its height is 30.
            rt.anchoredPosition = new Vector2(p.x - pr.xMin, (p.y - pr.yMax) - 6f);
            if (kalLbl != null) // napis zielony, wyrównany do lewej
            {
                var r = kalLbl.rectTransform;
                r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = r.offsetMax = Vector2.zero;
                kalLbl.alignment = TMPro.TextAlignmentOptions.MidlineLeft;
                kalLbl.color = HudSkin.Lime;
            }
        }

        // b) Przełącznik dyscypliny: na środku ekranu, na wysokości przycisku DALEJ.
        void UlozDyscypline()
        {
            if (btnTryb == null || !btnTryb.gameObject.activeSelf || unlockRt == null) return;
            var dalej = transform.Find("BtnNext") as RectTransform;
            var own = transform as RectTransform;
            if (dalej == null || own == null) return;
            var rt = (RectTransform)btnTryb.transform;
            rt.anchorMin = unlockRt.anchorMin; rt.anchorMax = unlockRt.anchorMax; rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = unlockRt.sizeDelta;
            var d = new Vector3[4]; dalej.GetWorldCorners(d);
            var o = new Vector3[4]; own.GetWorldCorners(o);
            // o[0] and o[2] are opposite corners of the screen rect; d[0] and d[1] are the bottom
            // and top of BtnNext, so their average is its middle.
            rt.position = new Vector3((o[0].x + o[2].x) * 0.5f, (d[0].y + d[1].y) * 0.5f, rt.position.z);
            var lbl1 = btnTryb.GetComponentInChildren<TMPro.TMP_Text>(true);
            var lbl2 = unlockRt.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (lbl1 != null && lbl2 != null) lbl1.rectTransform.sizeDelta = lbl2.rectTransform.sizeDelta;
        }

        // d) Podpowiedź nie może wejść na karty: gdy karta kadencji schodzi niżej,
        // podpowiedź (i jej znak) przesuwa się pod nią.
        Vector3 hintPos0, markPos0;   // pozycje ze sceny
        /// <summary>
        /// Set once, when the scene positions of the hint and its mark are first read.
        /// </summary>
        bool hintPos0Ok = false;

        /// <summary>
        /// Pushes the hint and its mark below the cadence card whenever the card's bottom comes
        /// within the gap of the hint's top.
        /// </summary>
        void UlozPodpowiedz()
        {
            if (hint == null) return;
            if (hintMark == null) hintMark = FindChild(transform, "HintMark");
            var rt = hint.rectTransform;
            // Positions from the scene are captured once, and every later move starts from them,
            // so repeated calls do not add up and the hint returns to its place when the card is
            // short.
            if (!hintPos0Ok)
            {
                hintPos0 = rt.localPosition;
                if (hintMark != null) markPos0 = hintMark.localPosition;
                hintPos0Ok = true;
            }
            SensorsScreen.Card cad = null;
            foreach (var c in cards)
                if (c != null && c.slot == Slot.Cadence && c.root != null && c.root.activeInHierarchy) cad = c;
            if (cad == null) return;
            // dolna krawędź karty kadencji
            var center = new Vector3[4];
            ((RectTransform)cad.root.transform).GetWorldCorners(center);
            const float gap = 24f;   // odstęp podpowiedzi od karty
            var par = rt.parent;
            // center[0] is the bottom-left corner, giving the card's bottom in the hint parent's
            // space.
            float cardBottom = par.InverseTransformPoint(center[0]).y;
            // rect.yMax is measured from the pivot, so this is the hint's top edge in parent
            // space.
            float pivotTop = hintPos0.y + rt.rect.yMax;   // kotwica jest górą podpowiedzi
            // For example, a hint top at -100 and a card bottom at -110 with a 24 gap give max(0,
            // -100 - (-134)) = 34, so the hint moves down 34; a card ending higher gives 0.
            float down = Mathf.Max(0f, pivotTop - (cardBottom - gap));
            rt.localPosition = hintPos0 + Vector3.down * down;
            if (hintMark != null)
            {
                // With the same parent the same local offset applies; with a different parent the
                // offset is measured in world space and converted into that parent's local space.
                if (hintMark.parent == par) hintMark.localPosition = markPos0 + Vector3.down * down;
                else { // inny rodzic = inne skale: przelicz wymiar w przestrzeni ŚWIATA na jego lokalny
                    float wd = (par.TransformPoint(Vector3.zero) - par.TransformPoint(Vector3.down * down)).y;
                    hintMark.localPosition = markPos0 + Vector3.down * (hintMark.parent != null ? hintMark.parent.InverseTransformVector(Vector3.up * wd).y : wd);
                }
            }
        }

        /// <summary>
        /// Any mode other than "level" is shown as slope, and an empty preference means automatic.
        /// Level "5" with no reported maximum, in level mode with no preference, gives the level
        /// label, the auto suffix and "TERAZ 5/16".
        /// </summary>
        string CtrlModeLabel()
        {
            string cur = ctrlMode == "level" ? "POZIOM OPORU" : "NACHYLENIE";
            string auto = ctrlPref == "" ? " (AUTO)" : " (RĘCZNIE)";
            int max = Mathf.RoundToInt(trainerLevelMax > 0f ? trainerLevelMax : 16f);
            string lvl = ctrlMode == "level" && trainerLevel >= 0f
                ? " · TERAZ " + Mathf.RoundToInt(trainerLevel) + "/" + max : "";
            return "TRYB OPORU: " + cur + auto + lvl + "  ›  ZMIEŃ";
        }

        string TrybLabel()
        {
            if (!Bieg) return "DYSCYPLINA: JAZDA ROWEREM  ›  ZMIEŃ";
            return "DYSCYPLINA: BIEGANIE  ›  ZMIEŃ";
        }

        /// <summary>
        /// From the menu it opens the discipline picker; without a menu it switches at once and
        /// refreshes through OnDyscyplina.
        /// </summary>
        public void UiPrzelaczTryb()
        {
            // z menu: dialog wyboru dyscypliny; bez menu przełącz od razu i odśwież ekran
            if (menu != null) DyscyplinaStart.Pokaz(menu, false);
            else { DyscyplinaGry.Przelacz(); OnDyscyplina(); }
        }

        /// <summary>
        /// True while the HUD canvas is visible, which blocks calibration.
        /// </summary>
        bool InRide => menu != null && menu.hudCanvas != null && menu.hudCanvas.activeSelf;

        /// <summary>Kalibracja tylko w biegu, z czujnikiem biegowym (albo symulatorem) i poza jazdą.</summary>
        bool KalDostepna => Bieg && runCalOk && runStatus == "connected"
            && (runKind == "RSC" || runKind == "SIM") && !InRide;
        /// <summary>
        /// The segment number is shown 1-based, so index 0 reads 1/3.
        /// </summary>
        string KalLabel() => kalOdcinek < 0 ? "KALIBRUJ BIEŻNIĘ  ›" : "KALIBRACJA W TOKU  ·  ODCINEK " + (kalOdcinek + 1) + "/3";

        /// <summary>
        /// Returns the entry after kalMaxKmh in the list, wrapping from the last to the first; a
        /// value not in the list resets to 10.
        /// </summary>
        int KalNastepneMax()
        {
            var l = GarvoRia.Core.KalibracjaBiegu.NajszybszeKmh;
            for (int i = 0; i < l.Length; i++)
                if (l[i] == kalMaxKmh) return l[(i + 1) % l.Length];
            return 10;
        }

        /// <summary>
        /// Does nothing while a calibration runs. Otherwise it opens the intro dialog: START runs
        /// KalStart, the change button moves kalMaxKmh on and reopens this dialog, and a delete
        /// button appears only for an RSC sensor with a stored calibration.
        /// </summary>
        public void UiKalibracja()
        {
            if (kalOdcinek >= 0) return; // już trwa
            if (!KalDostepna) { SetHint("Kalibracja: połącz w karcie BIEŻNIA czujnik na but albo zegarek w trybie Virtual Run."); return; }
            // Indexes 0, 1 and 2 of this array are used as the three segment speeds.
            var odc = GarvoRia.Core.KalibracjaBiegu.OdcinkiKmh(kalMaxKmh);
            bool masz = runKind == "RSC" && !string.IsNullOrEmpty(runCal);
            string co = "Stań na bieżni z czujnikiem na bucie albo z zegarkiem w trybie Virtual Run, a na zegarku naciśnij START. "
                      + "Kalibracja to 3 odcinki po 40 sekund: " + odc[0] + ", " + odc[1] + " i " + odc[2] + " km/h. "
                      + "Prędkość zmieniasz na bieżni, kiedy gra o to poprosi, a resztę mierzy gra.\n\n"
                      + "Najszybszy odcinek: " + kalMaxKmh + " km/h. Wybierz tempo, które spokojnie utrzymasz przez 40 sekund."
                      + (runKind == "SIM" ? "\n\nSymulator bieżni: kalibracja tylko na próbę, nic się nie zapisze." : "");
            InfoModal.Show("KALIBRACJA BIEŻNI", co, null, null, "START", null, null,
                "ZMIEŃ NA " + KalNastepneMax() + " KM/H",
                KalStart, () => { kalMaxKmh = KalNastepneMax(); UiKalibracja(); },
                0f, true,
                masz ? "USUŃ KALIBRACJĘ" : null, masz ? (System.Action)KalUsun : null);
        }

        /// <summary>
        /// Availability is checked again because the device may have changed while the intro dialog
        /// was open. Points are cleared, and the progress window's abort calls KalPrzerwij with an
        /// empty reason, which marks a cancel by the player.
        /// </summary>
        void KalStart()
        {
            if (!KalDostepna) { SetHint("Kalibracja: czujnik biegowy nie jest połączony."); return; }
            kalPunkty.Clear();
            kalOkno = InfoModal.Show("KALIBRACJA 1/3", "", null, null,
                "PRZERWIJ", null, null, null, () => KalPrzerwij(""), null, 0f, false);
            KalOdcinekStart(0);
        }

        /// <summary>
        /// Resets the segment clock, the countdown cache and the samples, then refreshes the window
        /// and the button label so it shows the new segment.
        /// </summary>
        void KalOdcinekStart(int i)
        {
            kalOdcinek = i;
            kalT0 = Time.unscaledTime;
            kalShownSec = -1;
            kalProbki.Clear();
            Debug.Log("[bieg] kalibracja czujnika: odcinek " + (i + 1) + "/3, bieżnia "
                + GarvoRia.Core.KalibracjaBiegu.OdcinkiKmh(kalMaxKmh)[i] + " km/h (" + runName + ")");
            KalOdswiezOkno();
            RefreshExtraButtons();
        }

        // Próbki dopiero po 12 s odcinka, gdy bieżnia się rozpędzi.
        void KalProbka()
        {
            // Skips when idle, when there is no raw reading, or during the first 12 s of a
            // segment; 10.8 km/h is stored as 3.0 m/s.
            if (kalOdcinek < 0 || liveRunRawKmh < 0f) return;
            if (Time.unscaledTime - kalT0 < 12f) return;
            kalProbki.Add(liveRunRawKmh / 3.6);
        }

        /// <summary>
        /// Stops quietly if the window was closed, and aborts with a reason if the sensor is lost,
        /// a ride starts or the sensor kind changes. It rewrites the window once per whole second
        /// and ends the segment at 40 s.
        /// </summary>
        void KalTick()
        {
            if (kalOdcinek < 0) return;
            if (kalOkno == null) { KalStop("okienko zamknięte"); return; }
            if (!KalDostepna)
            {
                KalPrzerwij(runStatus != "connected" ? "czujnik się rozłączył"
                    : InRide ? "zaczęła się jazda" : "w karcie BIEŻNIA nie ma już czujnika biegowego");
                return;
            }
            float el = Time.unscaledTime - kalT0;
            // Ceiling of the remaining time, so 12.3 s elapsed shows 28.
            int left = Mathf.CeilToInt(40f - el);
            if (left != kalShownSec) { kalShownSec = left; KalOdswiezOkno(); }
            if (el >= 40f) KalOdcinekKoniec();
        }

        /// <summary>
        /// The window shows the target treadmill speed, a warm-up or measuring countdown, and the
        /// raw sensor speed, so the player can see the sensor is reading.
        /// </summary>
        void KalOdswiezOkno()
        {
            if (kalOkno == null || kalOdcinek < 0) return;
            float el = Time.unscaledTime - kalT0;
            int mph = GarvoRia.Core.KalibracjaBiegu.OdcinkiKmh(kalMaxKmh)[kalOdcinek];
            string faza = el < 12f ? "Pomiar ruszy za " + Mathf.CeilToInt(12f - el) + " s, daj bieżni się rozpędzić."
                                   : "Mierzę, zostało " + Mathf.Max(0, Mathf.CeilToInt(40f - el)) + " s.";
            string czujnik = liveRunRawKmh >= 0f ? liveRunRawKmh.ToString("0.0").Replace('.', ',') + " km/h" : "brak odczytu, ruszaj";
            kalOkno.SetTexts("KALIBRACJA " + (kalOdcinek + 1) + "/3",
                "Ustaw bieżnię na " + mph + " km/h i biegnij równo.\n" + faza + "\nCzujnik pokazuje: " + czujnik);
        }

        /// <summary>
        /// Turns the segment's samples into a calibration point. A null result aborts, and the
        /// point list is checked after each segment. After the third segment it closes the run,
        /// sends the data to the bridge unless the sensor is simulated, and shows a summary.
        /// </summary>
        void KalOdcinekKoniec()
        {
            int bieznia = GarvoRia.Core.KalibracjaBiegu.OdcinkiKmh(kalMaxKmh)[kalOdcinek];
            double? wynik = GarvoRia.Core.KalibracjaBiegu.WynikOdcinka(kalProbki);
            // With fewer than 8 samples the reason given is that the sensor gave no speed,
            // otherwise that it showed standstill.
            if (wynik == null) { KalPrzerwij(kalProbki.Count < 8 ? "czujnik nie podawał prędkości" : "czujnik pokazywał postój"); return; }
            kalPunkty.Add(new GarvoRia.Core.KalibracjaBiegu.Punkt(wynik.Value, bieznia / 3.6));
            Debug.Log("[bieg] kalibracja czujnika: odcinek " + (kalOdcinek + 1) + "/3: bieżnia " + bieznia
                + " km/h, czujnik " + GarvoRia.Core.KalibracjaBiegu.Kmh(wynik.Value) + " km/h (mediana z " + kalProbki.Count + " próbek)");
            string problem = GarvoRia.Core.KalibracjaBiegu.Sprawdz(kalPunkty);
            // Sprawdz returns an empty string when the points so far are acceptable; any other
            // text aborts with that reason.
            if (problem != "") { KalPrzerwij(problem); return; }
            if (kalOdcinek < 2) { KalOdcinekStart(kalOdcinek + 1); return; }
            bool symulator = runKind == "SIM";
            string dane = GarvoRia.Core.KalibracjaBiegu.Zapisz(kalPunkty);
            var sb = new System.Text.StringBuilder();
            foreach (var p in kalPunkty)
                sb.Append("Przy ").Append(GarvoRia.Core.KalibracjaBiegu.Kmh(p.Bieznia)).Append(" km/h na bieżni czujnik pokazywał ")
                  .Append(GarvoRia.Core.KalibracjaBiegu.Kmh(p.Czujnik)).Append(" km/h.\n");
            sb.Append(symulator ? "\nSymulator bieżni: to była próba, nic nie zapisano." : "\nGra poprawia teraz prędkość z tego czujnika i pamięta kalibrację na tym urządzeniu.");
            // Stopping with an empty reason resets the state and refreshes the buttons without
            // writing an abort log, before the result window opens.
            KalStop("");
            if (!symulator && bridge != null) bridge.SendRunCal(dane);
            Debug.Log("[bieg] kalibracja czujnika " + (symulator ? "na próbę (symulator, bez zapisu): " : "zapisana: ") + dane);
            InfoModal.Show(symulator ? "KALIBRACJA NA PRÓBĘ" : "KALIBRACJA ZAPISANA", sb.ToString(), null, null, "GOTOWE");
        }

        /// <summary>
        /// An empty reason means the player cancelled, so only a log line is written and no window
        /// appears. Any other reason is shown with its first letter upper-cased, and the retry
        /// button calls KalStart.
        /// </summary>
        void KalPrzerwij(string why)
        {
            if (kalOdcinek < 0) return;
            KalStop(why == "" ? "przerwana przez gracza" : why);
            if (why == "") return; // gracz sam się wycofał
            InfoModal.Show("KALIBRACJA PRZERWANA", char.ToUpperInvariant(why[0]) + why.Substring(1)
                + ". Sprawdź prędkość ustawioną na bieżni i czy czujnik jest dobrze założony.\n\nNic nie zapisano, poprzednia kalibracja zostaje.",
                null, null, "SPRÓBUJ JESZCZE RAZ", null, null, "ZAMKNIJ", () => KalStart());
        }

        /// <summary>
        /// kalOdcinek is set to -1 and kalOkno cleared before Close, so any KalStop or KalPrzerwij
        /// reached during Close returns at once.
        /// </summary>
        void KalStop(string why)
        {
            if (kalOdcinek < 0) return;
            if (why != "") Debug.Log("[bieg] kalibracja czujnika przerwana: " + why);
            kalOdcinek = -1;
            kalProbki.Clear();
            var w = kalOkno;
            kalOkno = null;
            if (w != null) w.Close();
            RefreshExtraButtons();
        }

        /// <summary>
        /// Sends an empty calibration string to the bridge and tells the player in the hint.
        /// </summary>
        void KalUsun()
        {
            if (bridge != null) bridge.SendRunCal("");
            Debug.Log("[bieg] kalibracja czujnika usunięta przez gracza (" + runName + ")");
            SetHint("Kalibracja czujnika usunięta: gra bierze prędkość prosto z czujnika.");
        }

        /// <summary>
        /// Refreshes profile and cards for the new discipline and shows its hint, remembering that
        /// text in dyscHint.
        /// </summary>
        void OnDyscyplina()
        {
            // Przy wygaszonym ekranie nic nie rób; odświeży go OnEnable.
            if (!isActiveAndEnabled) return;
            RefreshProfile();
            Redraw();
            dyscHint = Bieg
                ? "BIEGANIE: sparuj w karcie BIEŻNIA bieżnię z Bluetooth, nakładkę na pas NPE RUNN, czujnik na but albo zegarek Garmin w trybie Virtual Run, a po połączeniu naciśnij na nim START. Trenażer nie jest potrzebny."
                : "JAZDA ROWEREM: trenażer jak dotąd.";
            SetHint(dyscHint);
        }

        /// <summary>W biegu kafle i tło dostają zdjęcia i napisy biegowe, a pilot biegów i odblokowanie
        /// znikają; w jeździe wraca to, co było.</summary>
        void KartyDyscypliny()
        {
            bool run = Bieg;
            foreach (var c in cards)
            {
                if (c == null || c.root == null) continue;
                if (c.slot == Slot.Trainer) BiegKafle.Zdjecie(c.root.transform, "bieznia", run);
                // kadencja to kroki na minutę
                else if (c.slot == Slot.Cadence) BiegKafle.Zdjecie(c.root.transform, "kadencja_bieg", run);
                else if (c.slot == Slot.Pilot && c.root.activeSelf == run) c.root.SetActive(!run);
            }
            // The unlock button may not be found yet if this runs before EnsureExtraButtons.
            if (unlockRt == null) unlockRt = FindChild(transform, "BtnUnlockV2") as RectTransform;
            if (unlockRt != null && unlockRt.gameObject.activeSelf == run) unlockRt.gameObject.SetActive(!run);
            BiegKafle.Zdjecie(transform, "czujniki_tlo_bieg", run);
            BiegKafle.Napis(transform, "H2", "Połącz bieżnię albo czujnik biegowy i pulsometr przez Bluetooth.", run);
        }

        /// <summary>
        /// Root of the first pilot card, or null.
        /// </summary>
        GameObject PilotRoot()
        {
            foreach (var c in cards) if (c != null && c.slot == Slot.Pilot) return c.root;
            return null;
        }

        // Tytuł kafla trenażera: w biegu "BIEŻNIA", w jeździe tytuł z prefabu.
        void EnsureTrainerTitle()
        {
            foreach (var c in cards)
            {
                if (c == null || c.slot != Slot.Trainer || c.root == null) continue;
                var tT = c.root.transform.Find("Title");
                var text = tT != null ? tT.GetComponent<TMPro.TMP_Text>() : null;
                if (text == null) continue;
                if (trainerTitleOrig == null) trainerTitleOrig = text.text; // tytuł z prefabu
                string want = Bieg ? "BIEŻNIA" : trainerTitleOrig;
                if (text.text != want) text.text = want;
            }
        }

        /// <summary>
        /// Picks the next preference: with none, it goes to "sim" when the mode is already level,
        /// otherwise to "level"; "level" goes to "sim"; "sim" or anything else goes back to none.
        /// The hint changes at once, while the label follows the next device snapshot.
        /// </summary>
        public void UiCycleCtrlMode()
        {
            // cykl: AUTO → ręcznie (poziom albo nachylenie) → nachylenie → AUTO
            string next = ctrlPref == "" ? (ctrlMode == "level" ? "sim" : "level")
                        : ctrlPref == "level" ? "sim" : "";
            if (bridge != null) bridge.SendCtrlMode(next);
            int max = Mathf.RoundToInt(trainerLevelMax > 0f ? trainerLevelMax : 16f);
            SetHint(next == "level"
                ? "Poziom oporu wybrany ręcznie dla tego roweru: nachylenie trasy i bieg idą jako poziom 1-" + max + " (rowery iConsole, HMS, Zipro)."
                : next == "sim"
                    ? "Nachylenie wybrane ręcznie dla tego roweru. Gdy opór stanie na maksimum przy zjeździe, gra sama przejdzie na poziom oporu. Kliknij jeszcze raz: AUTO."
                    : "Tryb oporu AUTO: gra wybiera po nazwie roweru i po tym, jak rower reaguje.");
        }

        /// <summary>
        /// Only shows a hint naming the desktop log location; nothing is sent.
        /// </summary>
        public void UiSendLog()
        {
            SetHint("Log gry na komputerze: Player.log w AppData\\LocalLow\\QuadeRix\\GarvoRia.");
        }

        /// <summary>
        /// In running, the trainer card pairs the run sensor instead of the trainer.
        /// </summary>
        public void UiPairTrainer()
        {
            if (menu != null)
            {
                if (Bieg) menu.UiPairRun();
                else menu.UiPairTrainer();
            }
        }
        public void UiPairHr() { if (menu != null) menu.UiPairHr(); }
        /// <summary>
        /// In running, steps are paired only when KrokiParowalne holds; otherwise the click does
        /// nothing.
        /// </summary>
        public void UiPairCadence()
        {
            if (menu == null) return;
            if (!Bieg) menu.UiPairCadence();
            // w biegu: osobny czujnik kroków, gdy okno czujników go umie
            else if (KrokiParowalne) menu.UiPairKroki();
        }
        public void UiPairPilot() { if (menu != null) menu.UiPairController(); }
        public void UiToggleSim() { if (menu != null) menu.UiToggleSim(); }
        /// <summary>
        /// Back goes through the menu's sensors toggle.
        /// </summary>
        public void UiBack() { if (menu != null) menu.UiToggleSensors(); }
    }
}
