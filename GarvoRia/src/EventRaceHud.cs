/*
 * Runs the on-screen HUD for a wave race stage and fires the start signal at the scheduled server
 * time. EventRun.Changed resets per-stage state on entering Grid, raises the remote rider cap and
 * suppresses NPCs and traffic, then restores them on None or Continued. Update works only in Grid
 * and Racing. In Grid it ticks the start logic every frame, and in both phases it repaints at most
 * every 0.125 s. Bridge messages feed telemetry, release confirmations and finish answers. Failed
 * starts and quits post a DNF, send an abort to the bridge and return to the menu.
 */
using System.Collections.Generic;
using GarvoRia.Events;
using GarvoRia.Grafika;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>HUD etapu na osobnym canvasie.
    /// Faza Grid: 'START ZA …' + duży odlicznik (5..1). Faza Racing: karta z dystansem do mety i pozycją w fali.</summary>
    public class EventRaceHud : MonoBehaviour
    {
        /// <summary>Porządek rysowania canvasu etapu.</summary>
        public const int Sort = 12;

        /// <summary>
        /// Seconds between repeated go sends while telemetry still shows the hold active or has not
        /// arrived.
        /// </summary>
        private const float GoRetrySec = 1.5f;
        /// <summary>
        /// Grid timeout before aborting for lack of telemetry. Build also reuses it as the 20-unit
        /// left inset of the eyebrow and big texts, so changing it moves them.
        /// </summary>
        private const float NoTelemetrySec = 20f;

        public BridgeClient bridge;
        public EventsClient client;
        public MainMenuController menu;
        public RemoteRiders remotes;
        public RideReport report;

        private Canvas canvas;
        private RectTransform gridBox, raceBox;          // skośne ramy HUD
        private TMP_Text gridEyebrow, gridBig, gridSub;
        private TMP_Text bigDigit;                       // 5 4 3 2 1 / START!
        private TMP_Text raceClock, raceLeft, racePlace, raceTag;
        /// <summary>
        /// Screen size and safe area the canvas was built for; Update rebuilds when any of them
        /// differ.
        /// </summary>
        private int builtW, builtH;
        private UnityEngine.Rect builtSafe;
        /// <summary>
        /// Latest telemetry message and its unscaled time; -1 means nothing has arrived since
        /// entering Grid, which the 5 s and 20 s start checks depend on.
        /// </summary>
        private BridgeMsg lastTele;
        private float lastTeleAt = -1f;
        /// <summary>
        /// Unscaled time until which the big "START!" stays on screen after Racing begins.
        /// </summary>
        private float startFlashUntil;
        private RemoteRiders.RemoteSnapshot[] snapBuf;   // bufor FillShared — bez alokacji co snapshot
        private float nextPaint;
        private RectTransform subBar;
        private float nextBarFind;                       // kiedy ponownie szukać SubBar
        private float startedAt = -1f;                   // wejście w Grid
        private float lastGoAt = -1f;
        private int lastDigit = -1;
        /// <summary>
        /// Captured only while still negative, so re-entering Grid never stores the already raised
        /// value of 40 as the default.
        /// </summary>
        private int maxRidersDefault = -1;               // maxRiders sprzed etapu — przywracany po nim
        /// <summary>
        /// Distances of other riders, refilled by CountOthers before each use in Paint.
        /// </summary>
        private readonly List<float> othersD = new List<float>();
        private readonly Vector3[] barCorners = new Vector3[4];

        /// <summary>Instancja HUD etapu.</summary>
        public static EventRaceHud Instance { get; private set; }

        /// <summary>Etap: czas od strzału (ms), -1 = strzał nie padł.</summary>
        public static long CzasOdStrzaluMs
        {
            get
            {
                // Returns -1 both outside Racing and when no start time is set.
                if (EventRun.Phase != EventRun.Stage.Racing || EventRun.StartMs <= 0) return -1;
                long d = ServerClock.NowMs() - EventRun.StartMs;
                // Clamps clock skew to zero, e.g. StartMs 10000 and NowMs 9990 gives 0, not -10.
                return d < 0 ? 0 : d;
            }
        }

        /// <summary>
        /// Last instance to wake becomes the static Instance.
        /// </summary>
        private void Awake() { Instance = this; }

        /// <summary>
        /// Bridge handlers attach only if bridge is assigned when the component is enabled; the
        /// static EventRun.Changed hook is always attached.
        /// </summary>
        private void OnEnable()
        {
            if (bridge != null)
            {
                bridge.OnTelemetry += OnTelemetry;
                bridge.OnGoState += OnGoState;
                bridge.OnEvFinish += OnEvFinish;
                bridge.OnResult += OnResult;
                bridge.OnConnectionChanged += OnConn;
                bridge.OnBridgeError += OnBridgeError;
            }
            EventRun.Changed += OnRunChanged;
        }

        /// <summary>
        /// Mirrors OnEnable so the static event does not keep a disabled HUD alive.
        /// </summary>
        private void OnDisable()
        {
            if (bridge != null)
            {
                bridge.OnTelemetry -= OnTelemetry;
                bridge.OnGoState -= OnGoState;
                bridge.OnEvFinish -= OnEvFinish;
                bridge.OnResult -= OnResult;
                bridge.OnConnectionChanged -= OnConn;
                bridge.OnBridgeError -= OnBridgeError;
            }
            EventRun.Changed -= OnRunChanged;
        }

        private void OnRunChanged()
        {
            switch (EventRun.Phase)
            {
                case EventRun.Stage.Grid:
                    // Base time for the 5 s bridge-error window and the 20 s no-telemetry abort.
                    startedAt = Time.unscaledTime;
                    // Old telemetry from before this stage must not count as proof that the bridge
                    // started the ride.
                    lastTele = null;
                    lastTeleAt = -1f;
                    lastGoAt = -1f;
                    lastDigit = -1;
                    // Cała fala na ekranie: więcej zdalnych kolarzy na czas etapu.
                    if (remotes != null)
                    {
                        if (maxRidersDefault < 0) maxRidersDefault = remotes.maxRiders;
                        // E.g. a cap of 12 is stored and raised to 40; a cap already at 60 stays
                        // 60.
                        remotes.maxRiders = Mathf.Max(remotes.maxRiders, 40);
                    }
                    NpcRiders.SetSuppressed(true);   // bez NPC i ruchu drogowego na czas etapu
                    RuchDrogowy.SetSuppressed(true);
                    break;
                case EventRun.Stage.Racing:
                    // Gives a 1.6 s "START!" flash that Paint shows in the Racing branch.
                    startFlashUntil = Time.unscaledTime + 1.6f;
                    if (report != null) report.ResetForRaceStart();
                    break;
                case EventRun.Stage.None:
                case EventRun.Stage.Continued:
                    // Restores the cap only if one was captured; maxRidersDefault keeps its value
                    // for later stages.
                    if (remotes != null && maxRidersDefault > 0) remotes.maxRiders = maxRidersDefault;
                    NpcRiders.SetSuppressed(false);
                    RuchDrogowy.SetSuppressed(false);
                    break;
            }
            // Repaints at once on every phase change; Paint does nothing until Build has created
            // the canvas.
            Paint();
        }

        private void OnTelemetry(BridgeMsg t)
        {
            // Telemetry outside a ride is dropped, so lastTeleAt stays -1 and the start timeouts
            // still apply.
            if (!EventRun.InRide) return;
            lastTele = t;
            lastTeleAt = Time.unscaledTime;
            // Mostek bez aresztu w Grid: po strzale to zwolnienie, przed strzałem z ruchem — falstart.
            if (EventRun.Phase == EventRun.Stage.Grid && t.hold == 0)
            {
                // Once go was sent, a telemetry frame with hold 0 counts as confirmation of
                // release, and no false-start check follows.
                if (EventRun.GoSent)
                {
                    EventRun.OnReleased();
                    return;
                }
                // Before go, a lifted hold alone is tolerated; only distance d above 0.5 aborts
                // the run as a false start.
                if (t.d > 0.5f) FalseStart();
            }
        }

        private void OnGoState(GoStateMsg g)
        {
            // Second release path: an explicit go-state message with released set to 1, honoured
            // only in Grid.
            if (g != null && g.released == 1 && EventRun.Phase == EventRun.Stage.Grid)
                EventRun.OnReleased();
        }

        private void OnEvFinish(EvFinishMsg m)
        {
            if (m == null) return;
            // An empty eventId is accepted; a different one is ignored as belonging to another
            // event.
            if (!string.IsNullOrEmpty(m.eventId) && m.eventId != EventRun.EventId) return;
            EvFinishResp r = EvJson.Parse<EvFinishResp>(m.json);
            Debug.Log($"[event] evfinish: ok={m.ok} reason={m.reason} error={m.error} miejsce={r?.place_wave}/{r?.place_all} czas={r?.time_str} kontrola={r?.review}");
            // If parsing fails, a failed response is built with the bridge error text, falling
            // back to the reason.
            if (r == null) r = new EvFinishResp { ok = false, msg = string.IsNullOrEmpty(m.error) ? m.reason : m.error };
            // A bridge-level failure overrides whatever the parsed body says.
            if (m.ok != 1) r.ok = false;
            // Passes an empty reason on success, otherwise the bridge reason or "error" when none
            // was given.
            EventRun.OnFinishAnswer(r, m.ok == 1 ? "" : (string.IsNullOrEmpty(m.reason) ? "error" : m.reason));
        }

        private void OnResult(BridgeMsg r)
        {
            Hide();
        }

        private void OnBridgeError(string msg)
        {
            // Bridge errors only abort during Grid before any telemetry and within 5 s of entering
            // Grid; later errors are ignored here.
            if (EventRun.Phase != EventRun.Stage.Grid || lastTeleAt >= 0f) return;
            if (Time.unscaledTime - startedAt > 5f) return;     // tylko błąd tuż po wejściu w Grid dotyczy startu etapu
            AbortRun("NIE UDAŁO SIĘ WYSTARTOWAĆ",
                "Aplikacja GarvoRia nie ruszyła jazdy: " + msg + ". Popraw to i wejdź do wyścigu ponownie.", "no_start");
        }

        private void OnConn(bool connected)
        {
            // A disconnect during the stage is only logged; the run continues.
            if (connected || !EventRun.Racing) return;
            Debug.LogWarning("[event] mostek rozłączony w trakcie etapu");
        }

        private void Update()
        {
            EventRun.Stage st = EventRun.Phase;
            // Outside Grid, Racing and Joined the canvas is hidden; Joined returns below, leaving
            // the canvas as it was.
            if (st != EventRun.Stage.Grid && st != EventRun.Stage.Racing && st != EventRun.Stage.Joined)
            {
                if (canvas != null && canvas.gameObject.activeSelf) Hide();
                return;
            }
            if (st == EventRun.Stage.Joined) return;
            // Build creates the canvas inactive, so the next line switches it on.
            if (canvas == null || Screen.width != builtW || Screen.height != builtH ||
                UiCzytelnosc.SafeArea != builtSafe) Build();   // zmiana rozdzielczości lub safe area
            if (!canvas.gameObject.activeSelf) canvas.gameObject.SetActive(true);
            // Canvas rysowany tylko razem z HUD-em jazdy.
            bool hudVisible = menu != null && menu.hudCanvas != null && menu.hudCanvas.activeInHierarchy;
            if (canvas.enabled != hudVisible) canvas.enabled = hudVisible;

            long now = ServerClock.NowMs();
            // TickGrid runs every frame, not at the 8 Hz paint rate, so firing the start is not
            // delayed by painting.
            if (st == EventRun.Stage.Grid) TickGrid(now);
            if (Time.unscaledTime >= nextPaint)
            {
                nextPaint = Time.unscaledTime + 0.125f;     // 8 Hz wystarczy
                Paint();
            }
        }

        private void TickGrid(long now)
        {
            // The startedAt > 0 check skips the timeout until Grid has been entered at least once.
            if (lastTeleAt < 0 && startedAt > 0 && Time.unscaledTime - startedAt > NoTelemetrySec)
            {
                Debug.LogWarning($"[event] brak telemetrii {NoTelemetrySec} s po starcie — mostek nie wystartował jazdy");
                AbortRun("NIE UDAŁO SIĘ WYSTARTOWAĆ",
                    "Aplikacja GarvoRia nie ruszyła jazdy (trenażer rozłączony?). Sprawdź CZUJNIKI i wejdź do wyścigu ponownie — do " + (EventRun.Event != null ? EventRun.Event.late_join_sec / 60 : 2) + " min po strzale można jeszcze wejść.", "no_start");
                return;
            }
            long anchor = EventRun.StartMs;
            if (!EventRun.GoSent)
            {
                // EventMath.ShouldFire decides from server time against StartMs when the first go
                // is sent.
                if (EventMath.ShouldFire(now, anchor)) Fire(now);
            }
            else if (Time.unscaledTime - lastGoAt >= GoRetrySec)
            {
                // Strzał bez potwierdzenia — ponawiamy.
                if (lastTele == null || lastTele.hold == 1)
                {
                    Debug.Log("[event] strzał bez potwierdzenia — ponawiam go");
                    Fire(now);
                }
            }
            // Ostatnie 5 s odlicznika — sygnał na każdej cyfrze.
            int d = EventMath.BigDigit(anchor - now);
            if (d != lastDigit)
            {
                if (d > 0 && d <= 5) EventUi.Beep(false);
                lastDigit = d;
            }
        }

        private void Fire(long now)
        {
            // Lateness against the scheduled start is sent with the go so the bridge gets both the
            // send time and the delay.
            long late = EventMath.LateMs(now, EventRun.StartMs);
            if (bridge != null) bridge.SendGo(now, late);
            // Start beep and log happen only on the first send; retries are silent.
            if (!EventRun.GoSent)
            {
                EventUi.Beep(true);
                Debug.Log($"[event] STRZAŁ: serwer={now} (offset {ServerClock.OffsetMs} ms, {ServerClock.Source}) spóźnienie={late} ms");
            }
            // MarkGoSent before stamping lastGoAt, so the next TickGrid takes the retry branch.
            EventRun.MarkGoSent();
            lastGoAt = Time.unscaledTime;
            // Setting nextPaint to 0 makes the next Update repaint, switching the big text to
            // "START!".
            nextPaint = 0f;                             // odmaluj od razu
        }

        private void FalseStart()
        {
            Debug.LogWarning("[event] FALSTART: mostek jedzie bez aresztu (stary panel?) — przerywam");
            AbortRun("START W FALI NIEDOSTĘPNY",
                "Twoja aplikacja GarvoRia nie zatrzymała Cię przed startem (stara wersja). Zamknij grę, uruchom ją ponownie skrótem z Pulpitu (aplikacja zaktualizuje się sama) i wejdź do wyścigu jeszcze raz.", "no_hold");
        }

        /// <summary>Przerwanie etapu: zgłasza DNF (POST /ride/events/{id}/dnf) i wraca do menu.</summary>
        private void AbortRun(string title, string body, string reason)
        {
            // The DNF is posted first because PostDnf reads EventRun.StartId and EventId, and this
            // happens before Disarm.
            PostDnf(reason);
            if (bridge != null) bridge.SendAbort();
            EventRun.Disarm();
            Hide();
            if (menu != null) menu.ShowMenu();
            // Single-button modal; the run is already torn down before it appears.
            InfoModal.Show(title, body, null, null, "ROZUMIEM", null, null, null, null, null, 0f, true, null, null, false, false);
        }

        /// <summary>Statusy dnf: no_hold = start bez aresztu (stary panel), no_start = mostek nie wystartował
        /// jazdy, zejscie_z_linii | zejscie = świadome zejście.</summary>
        private void PostDnf(string reason)
        {
            // Skips the post without a client, a positive StartId or an event id.
            if (client == null || EventRun.StartId <= 0 || string.IsNullOrEmpty(EventRun.EventId)) return;
            // JSON built by hand with the numeric id unquoted, e.g. start_id 42 and reason
            // no_start give {"start_id":42,"reason":"no_start"}.
            string body = "{\"start_id\":" + EventRun.StartId + ",\"reason\":\"" + EventsClient.Esc(reason) + "\"}";
            // The event id is URL-escaped into the path; the callback only logs the status.
            client.Post("/ride/events/" + System.Uri.EscapeDataString(EventRun.EventId) + "/dnf", body,
                (s, b) => Debug.Log($"[event] DNF ({reason}) → {s}"));
        }

        /// <summary>Pyta o potwierdzenie zejścia: przed strzałem z wyścigu, po strzale z trasy.
        /// false, gdy etap nie trwa.</summary>
        public bool ConfirmQuit(bool toMenu)
        {
            if (!EventRun.Racing) return false;
            // Before the start shot the player is still on the line (Grid); afterwards they are on
            // the course.
            bool onLine = EventRun.Phase == EventRun.Stage.Grid;
            string body = onLine
                ? "Opuścisz wyścig przed strzałem. Możesz wrócić do tej fali do " + (EventRun.Event != null ? EventRun.Event.late_join_sec / 60 : 2) + " min po strzale albo wystartować w kolejnej."
                : "Wynik tego przejazdu nie zostanie zaliczony (DNF). W kolejnej fali możesz spróbować jeszcze raz.";
            // Quit runs only from the confirm button's callback; "JADĘ DALEJ" just closes the
            // modal.
            InfoModal.Show(onLine ? "OPUŚCIĆ WYŚCIG?" : "ZEJŚĆ Z TRASY?", body,
                null, null, onLine ? "OPUŚĆ WYŚCIG" : "ZEJDŹ Z TRASY", null, null, "JADĘ DALEJ",
                () => Quit(toMenu, onLine), null, 0f, false, null, null, true, false);
            return true;
        }

        private void Quit(bool toMenu, bool onLine)
        {
            Debug.Log($"[event] zejście {(onLine ? "przed startem" : "z trasy")}{(toMenu ? " (do menu)" : "")}");
            // The DNF is posted before the two paths split, so quitting from the course to the
            // menu is still reported.
            PostDnf(onLine ? "zejscie_z_linii" : "zejscie");
            // Before the shot the run is torn down fully, as in AbortRun but without the info
            // modal.
            if (onLine)
            {
                if (bridge != null) bridge.SendAbort();
                EventRun.Disarm();
                Hide();
                if (menu != null) menu.ShowMenu();
                return;
            }
            // Po strzale: do menu bez przerywania jazdy, w przeciwnym razie abort.
            if (toMenu)
            {
                if (menu != null) menu.ShowMenu();
            }
            else if (bridge != null) bridge.SendAbort();
        }

        // ---------------------------------------------------------------- budowa
        private void Build()
        {
            // The old canvas is destroyed first, so a rebuild after a resolution change leaves no
            // duplicate.
            if (canvas != null) Destroy(canvas.gameObject);
            canvas = EventUi.MakeCanvas("EventRaceCanvas", Sort, transform);
            builtW = Screen.width;
            builtH = Screen.height;
            builtSafe = UiCzytelnosc.SafeArea;
            // Canvas bez klikalnych elementów — raycaster zbędny.
            canvas.GetComponent<GraphicRaycaster>().enabled = false;

            // Faza Grid — wyśrodkowana karta u góry: eyebrow / odlicznik / opis.
            UiSlantRect gridCard = EventUi.Card(canvas.transform, "Grid", new Color(HudSkin.Navy.r, HudSkin.Navy.g, HudSkin.Navy.b, 0.86f), 0f, false);
            gridBox = gridCard.rectTransform;
            // -260 is only the starting offset; FollowHudBar moves both cards under the HUD bar.
            EventUi.Place(gridBox, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -260f), new Vector2(760f, 168f));
            gridEyebrow = EventUi.Text(gridBox, "Eyebrow", "", 14f, HudSkin.Lime, UiRuntimeFonts.Bold, TextAlignmentOptions.Top, false);
            gridEyebrow.characterSpacing = 3f;
            EventUi.TopLeft(gridEyebrow.rectTransform, NoTelemetrySec, 18f, 720f, 22f);
            gridBig = EventUi.Text(gridBox, "Big", "", 56f, HudSkin.TextHi, UiRuntimeFonts.Display, TextAlignmentOptions.Top, false);
            // Auto-sizing between 28 and 60 keeps long "START ZA …" texts inside the 720-wide box.
            gridBig.enableAutoSizing = true;
            gridBig.fontSizeMin = 28; gridBig.fontSizeMax = 60;
            EventUi.TopLeft(gridBig.rectTransform, NoTelemetrySec, 44f, 720f, 70f);
            gridSub = EventUi.Text(gridBox, "Sub", "", 15f, HudSkin.Text2, UiRuntimeFonts.Body, TextAlignmentOptions.Top, true);
            EventUi.TopLeft(gridSub.rectTransform, 30f, 118f, 700f, 44f);

            // Duży odlicznik na środku ekranu (faza Grid), obrys dla czytelności na tle sceny.
            bigDigit = EventUi.Text(canvas.transform, "Digit", "", 280f, HudSkin.Lime, UiRuntimeFonts.Display, TextAlignmentOptions.Center, false);
            // Overflow keeps 280-point digits from being clipped by their rect.
            bigDigit.overflowMode = TextOverflowModes.Overflow;
            EventUi.Place(bigDigit.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 40f), new Vector2(1400f, 480f));
            bigDigit.outlineWidth = 0.12f;
            bigDigit.outlineColor = new Color32(4, 11, 28, 220);

            // Faza Race — karta u góry, pod paskiem HUD.
            UiSlantRect raceCard = EventUi.Card(canvas.transform, "Race", new Color(HudSkin.Navy.r, HudSkin.Navy.g, HudSkin.Navy.b, 0.8f), 0f, false);
            raceBox = raceCard.rectTransform;
            EventUi.Place(raceBox, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -260f), new Vector2(720f, 100f));
            raceTag = EventUi.Text(raceBox, "Tag", "", 11f, HudSkin.Lime, UiRuntimeFonts.Bold, TextAlignmentOptions.TopLeft, false);
            raceTag.characterSpacing = 2f;
            EventUi.TopLeft(raceTag.rectTransform, 22f, 12f, 676f, 16f);
            raceClock = EventUi.Text(raceBox, "Clock", "", 40f, HudSkin.TextHi, UiRuntimeFonts.Display, TextAlignmentOptions.TopLeft, false);
            raceClock.overflowMode = TextOverflowModes.Overflow;
            EventUi.TopLeft(raceClock.rectTransform, 22f, 34f, 260f, 56f);
            raceLeft = EventUi.Text(raceBox, "Left", "", 13f, HudSkin.Text2, UiRuntimeFonts.Bold, TextAlignmentOptions.TopLeft, false);
            raceLeft.overflowMode = TextOverflowModes.Overflow;
            raceLeft.lineSpacing = -8f;
            EventUi.TopLeft(raceLeft.rectTransform, 22f, 36f, 330f, 56f);
            racePlace = EventUi.Text(raceBox, "Place", "", 13f, HudSkin.Text2, UiRuntimeFonts.Bold, TextAlignmentOptions.TopRight, false);
            racePlace.overflowMode = TextOverflowModes.Overflow;
            racePlace.lineSpacing = -8f;
            EventUi.TopLeft(racePlace.rectTransform, 380f, 36f, 318f, 56f);

            // Built hidden; Update activates it only in Grid or Racing.
            canvas.gameObject.SetActive(false);
        }

        private void FollowHudBar()
        {
            // SubBar szukany w canvasie HUD menu co 2 s, dopóki się nie znajdzie.
            if (subBar == null && menu != null && menu.hudCanvas != null &&
                Time.unscaledTime >= nextBarFind)
            {
                // A missing SubBar is searched for again at most every 2 s, and searching stops
                // once it is found.
                nextBarFind = Time.unscaledTime + 2f;
                subBar = EventUi.FindDeep(menu.hudCanvas.transform, "SubBar") as RectTransform;
            }
            // The new HUD takes priority, then a visible SubBar, else the -260 default.
            float gorPx = -260f;   // domyślnie: bez SubBar i bez nowego HUD
            if (HudNowy.Aktywny)
            {
                // Nowy HUD: karta 16 px pod jego pasem.
                gorPx = -(HudNowy.Ja.DolGoryPx() / EventUi.Scale() + 16f);
            }
            else if (subBar != null && subBar.gameObject.activeInHierarchy)
            {
                subBar.GetWorldCorners(barCorners); // 0=BL,2=TR; y w px od dołu
                // World corner 0 is bottom-left in pixels from the bottom, e.g. height 1080, bar
                // bottom 980, scale 1 gives -(100 + 16) = -116.
                gorPx = -((Screen.height - barCorners[0].y) / EventUi.Scale() + 16f);
            }
            Vector2 want = new Vector2(0f, gorPx);
            // Positions are written only when they differ by more than one unit, so repaints do
            // not dirty the layout.
            if (gridBox != null && (gridBox.anchoredPosition - want).sqrMagnitude > 1f)
                gridBox.anchoredPosition = want;
            if (raceBox != null && (raceBox.anchoredPosition - want).sqrMagnitude > 1f)
                raceBox.anchoredPosition = want;
        }

        private void Paint()
        {
            // Paint does nothing before the first Build.
            if (canvas == null) return;
            FollowHudBar();
            EventRun.Stage st = EventRun.Phase;
            long now = ServerClock.NowMs();
            long anchor = EventRun.StartMs;
            bool inGrid = st == EventRun.Stage.Grid;
            bool inRace = st == EventRun.Stage.Racing;
            // Karta Race ukryta przy nowym HUD.
            EventUi.Show(gridBox, inGrid);
            // The race card stays hidden while the new HUD is active; the big digit still paints.
            EventUi.Show(raceBox, inRace && !HudNowy.Aktywny);

            // The event badge in upper case, or "ETAP" when absent.
            string badgeRace = EventRun.Event != null && !string.IsNullOrEmpty(EventRun.Event.badge)
                ? EventRun.Event.badge.ToUpperInvariant() : "ETAP";
            if (inGrid)
            {
                long left = anchor - now;
                // Rider count includes the local rider; CountOthers also refills othersD.
                int riders = 1 + CountOthers();
                gridEyebrow.text = "WYŚCIG  ·  " + badgeRace + "  ·  FALA " + EventRun.WaveLabel;
                if (EventRun.GoSent) gridBig.text = "START!";
                else gridBig.text = left > 0 ? "START ZA " + EventMath.Countdown(left) : "START…";
                gridSub.text = (bridge != null && bridge.WorldConnected ? "W wyścigu: " + riders + "  ·  " : "") + "Kręć spokojnie — dystans ruszy dopiero po strzale.";
                int digit = EventMath.BigDigit(left);
                // The digit disappears once go is sent; "START!" then shows only in gridBig.
                bigDigit.text = digit > 0 && !EventRun.GoSent ? digit.ToString() : "";
                // Lime for 3 and below, including 0 when the digit is hidden.
                bigDigit.color = digit <= 3 ? HudSkin.Lime : HudSkin.TextHi;
            }
            else if (inRace)
            {
                bool flash = Time.unscaledTime < startFlashUntil;
                bigDigit.text = flash ? "START!" : "";
                bigDigit.color = HudSkin.Lime;
                raceTag.text = badgeRace + "  ·  FALA " + EventRun.WaveLabel;
                // Zegar wyścigu nie jest pokazywany w tej karcie.
                if (raceClock.text.Length > 0) raceClock.text = "";
                // Without telemetry, distance is taken as 0, so the full distance to the finish is
                // shown.
                float d = lastTele != null ? lastTele.d : 0f;
                raceLeft.text  = "DO METY\n<size=200%><color=#F4F7FF>" + EventMath.KmLeft(EventRun.FinishM, d) + "</color></size>";
                int others = CountOthers();
                // Pozycja tylko przy połączeniu ze światem.
                racePlace.text = bridge != null && bridge.WorldConnected
                    ? "POZYCJA W FALI\n<size=200%><color=#F4F7FF>" + EventMath.PlaceInWave(d, othersD) + " / " + (others + 1) + "</color></size>"
                    : "POZYCJA W FALI\n<size=200%><color=#F4F7FF>–</color></size>";
                // Logs the same place computation to GrafikaWyscigLog, only while connected.
                if (bridge != null && bridge.WorldConnected) GrafikaWyscigLog.Punkt(d, EventMath.PlaceInWave(d, othersD), othersD, lastTele != null ? lastTele.v : 0f);
            }
            else bigDigit.text = "";
        }

        /// <summary>
        /// Returns the number of other riders and stores their distances in othersD; snapBuf is
        /// reused between calls.
        /// </summary>
        private int CountOthers()
        {
            othersD.Clear();
            if (remotes == null) return 0;
            int n = remotes.FillShared(out snapBuf);
            for (int i = 0; i < n; i++) othersD.Add(snapBuf[i].d);
            return n;
        }
        private void Hide()
        {
            // Deactivates the whole canvas; Update reactivates it when Grid or Racing returns.
            if (canvas != null && canvas.gameObject.activeSelf) canvas.gameObject.SetActive(false);
        }
    }
}
