using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Sterowanie pilotem (krzyżak/stick + OK + wstecz) dla interfejsu uGUI.
    ///
    /// Ten skrypt:
    ///   1. zamienia wychylenie krzyżaka/sticka (i strzałki klawiatury — do debugu)
    ///      na ruch fokusu: bierze ekranowy prostokąt fokusowanego, szuka
    ///      najbliższego selectable'a w podanym kierunku i woła
    ///      EventSystem.SetSelectedGameObject;
    ///   2. sam przywraca fokus, gdy nikt go nie ma (z historii albo najlepszy
    ///      widoczny), i wyłącza wbudowaną nawigację uGUI;
    ///   3. rysuje limonkową ramkę fokusu;
    ///   4. loguje urządzenia, przyciski i zmiany fokusu.
    ///
    /// Włącza się na TV (BramevelPlatforma.Telewizor) oraz — w każdym buildzie —
    /// przez -garvoria-pilot albo PlayerPrefs bramevel.pilot=1. Bez włączenia nie robi
    /// nic w ogóle.
    /// </summary>
    public class NawigacjaPilotem : MonoBehaviour
    {
        /// <summary>
        /// Single instance; only Wlacz sets it, and Aktywna reports whether it is set.
        /// </summary>
        static NawigacjaPilotem inst;

        /// <summary>
        /// All durations are in seconds of unscaled time, so they keep running while the game is
        /// paused with timeScale 0.
        /// </summary>
        const float GruboscPx = 4f, OdstepPx = 6f, SkanCoSek = 0.25f,
                    BlyskSek = 0.18f, Prog = 0.5f, PowtorkaPo = 0.5f,
                    PowtorkaCo = 0.15f;

        // Element zajmujący więcej niż tę część ekranu nie liczy się jako widoczny.
        const float MaxCzescEkranu = 0.6f;

        // Krótka blokada, by jedno naciśnięcie dawało dokładnie jedno wstecz.
        const float WsteczBlokada = 0.3f;

        /// <summary>
        /// Frame colour when there is no OK flash; Rysuj switches it to white during the flash.
        /// </summary>
        static readonly Color Limonka = new Color(202f / 255f, 246f / 255f, 3f / 255f, 1f);
        /// <summary>
        /// Shared four-corner buffer for GetWorldCorners in Ekran and Pokaz. It is overwritten on
        /// every call, so read it before the next call.
        /// </summary>
        static readonly Vector3[] rogi = new Vector3[4];
        /// <summary>
        /// Indexed by the direction codes 1–4 from Kierunki and KlikKierunku (1 up, 2 down, 3 left,
        /// 4 right); index 0 means no direction.
        /// </summary>
        static readonly string[] NazwaKier = {"", "góra", "dół", "lewo", "prawo"};
        /// <summary>
        /// Uses the same indexing as NazwaKier, so the two arrays must stay in the same order.
        /// </summary>
        static readonly Vector2[] WektorKier = {
            Vector2.zero, Vector2.up, Vector2.down, Vector2.left, Vector2.right,
        };
        // Skąd wziął się aktualny fokus:
        //   Gracz     – ruch/OK gracza;
        //   Historia  – przywrócony z historii fokusa;
        //   Najlepszy – wybrany automatycznie jako najlepszy widoczny; tylko taki
        //               Skan podmienia na lepszy.
        enum Skad { Gracz, Historia, Najlepszy }

        // Stan elementu z uwzględnieniem ScrollRectów:
        //   Widoczny    – na ekranie, dostępny;
        //   ZaLista     – dostępny, ale leży poza okienkiem listy, w której
        //                 żyje — ruch w jego stronę i przywrócenie wybranego
        //                 przewijają listę, zamiast go skreślać;
        //   Niewidoczny – nie da się go odnaleźć ani pokazać.
        enum Stan { Niewidoczny, Widoczny, ZaLista }

        /// <summary>
        /// Frame bars in the order bottom, top, left, right, as placed by Uloz in Awake.
        /// </summary>
        readonly Image[] boki = new Image[4];
        float nastepnySkan  ;
        /// <summary>
        /// Starts at -1 so the very first back press is never swallowed by WsteczBlokada.
        /// </summary>
        float wsteczO = -1f;
        /// <summary>
        /// Starts at -1 so the first call to MenuPilota always logs, since the mode is only ever 0
        /// or 1.
        /// </summary>
        int wyjscie = -1;

        RectTransform ramka;
        float powtorka;
        float szukajMenuPo ;
        float szukajRouteraPo ;
        float blyskDo ;
        /// <summary>
        /// kier is the direction currently held (0 when none) and is used by the auto-repeat in
        /// Kierunki.
        /// </summary>
        int kier , menuIle ;
        GameObject poprzedni;
        Skad skad;
        string powod;

        /// <summary>
        /// Grown in BezNawigacjiUi when there are more selectables than it can hold.
        /// </summary>
        UnityEngine.UI.Selectable[] bufor = new UnityEngine.UI.Selectable[256];
        readonly List<GameObject> historia = new List<GameObject>();
        readonly List<RaycastResult> trafienia = new List<RaycastResult>();
        readonly List<KeyValuePair<float, Selectable>> kandydaci =
            new List<KeyValuePair<float, Selectable>>();
        /// <summary>
        /// The long key packs canvas layer, row band and x position into one sortable number (see
        /// Najlepszy).
        /// </summary>
        readonly List<KeyValuePair<long, Selectable>> kolejka =
            new List<KeyValuePair<long, Selectable>>();
        MainMenuController menu;
        HudV3Controller hud;
        UiEscapeRouter router;
        /// <summary>Dla którego EventSystemu już zdjęto akcje wskaźnika.</summary>
        EventSystem bezWskaznikaDla;

        /// <summary>Czy nawigacja pilotem jest włączona.</summary>
        public static bool Aktywna { get { return inst != null; } }

        /// <summary>
        /// Runs once after the first scene loads. Without one of the three triggers, no object or
        /// component is created.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            bool prefs = PlayerPrefs.GetInt("bramevel.pilot", 0) == 1;
            bool arg = System.Array.IndexOf(System.Environment.GetCommandLineArgs(),
                "-garvoria-pilot") >= 0;
            if (BramevelPlatforma.Telewizor || prefs || arg)
            {
                Wlacz();
            }
        }

        /// <summary>Włącza nawigację pilotem (idempotentne). Na TV włącza ją Boot;
        /// tu można ją włączyć także w edytorze i na desktopie.</summary>
        public static void Wlacz()
        {
            if (inst != null) return;
            var go = new GameObject("NawigacjaPilotem");
            // Survives scene changes, so focus history and the frame carry over between scenes.
            DontDestroyOnLoad(go);
            inst = go.AddComponent<NawigacjaPilotem>();
        }

        void Awake()
        {
            // Cztery limonkowe belki w wysokim porządku sortowania; klikalne nie
            // są (raycastTarget off) — tylko krawędzie ramki.
            var cv = gameObject.AddComponent<Canvas>();
            cv.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order keeps the frame above the app's own canvases.
            cv.sortingOrder = 32000;

            ramka = new GameObject("Ramka", typeof(RectTransform)).GetComponent<RectTransform>();
            ramka.SetParent(transform, false);
            // With both anchors and the pivot at the bottom-left, anchoredPosition and sizeDelta
            // are the frame's screen rectangle in pixels. This holds because the canvas is Screen
            // Space Overlay at the canvas's own scale.
            ramka.anchorMin = ramka.anchorMax = Vector2.zero;
            ramka.pivot = Vector2.zero;
            for (int i = 0; i < 4; i++)
            {
                var img = new GameObject("Bok" + i, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
                img.raycastTarget = false;
                img.color = Limonka;
                img.rectTransform.SetParent(ramka, false);
                boki[i] = img;
            }
            Uloz(boki[0].rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f)); // dolna
            Uloz(boki[1].rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f)); // górna
            Uloz(boki[2].rectTransform, new Vector2(0f, 0f), new Vector2(0f, 1f)); // lewa
            Uloz(boki[3].rectTransform, new Vector2(1f, 0f), new Vector2(1f, 1f)); // prawa
            // Hidden until Rysuj has a focused element to surround.
            ramka.gameObject.SetActive(false);

            // Log urządzeń wejścia: jeden wiersz na każde na starcie i po jednym
            // na każde podłączenie/odłączenie — układ, nazwa, interfejs,
            // klasa urządzenia i produkt.
            foreach (InputDevice d in InputSystem.devices)
            {
                Debug.Log("[pilot] urządzenie: " + Opis(d));
            }
            // This handler is never removed, which is harmless only because the object lives for
            // the whole session.
            InputSystem.onDeviceChange += (d, zm) =>
            {
                if (zm == InputDeviceChange.Added || zm == InputDeviceChange.Removed)
                {
                    Debug.Log("[pilot] " + (zm == InputDeviceChange.Added ? "podłączone" : "odłączone") + ": " + Opis(d));
                }
            };
            Debug.Log("[pilot] nawigacja pilotem v4 (fokus, ruch po ekranie, ramka z błyskiem OK, Menu = wstecz w grze, na menu głównym ekran Apple TV, pauza w jeździe, bez dotyku w ekran)");
        }

        static string Opis(InputDevice d)
        {
            // description fields may be empty strings for some devices; the line is still printed.
            return d.layout + " · " + d.displayName + " · " +
                   d.description.interfaceName + "/" + d.description.deviceClass + "/" + d.description.product;
        }

        void Uloz(RectTransform r, Vector2 min, Vector2 max)
        {
            r.anchorMin = min; r.anchorMax = max; r.pivot = new Vector2(0.5f, 0.5f);
            // A bar is horizontal when both anchors share a y value, as for the top and bottom
            // bars.
            bool pozioma = min.y == max.y;
            // The bar stretches between its anchors, and sizeDelta adds 8 px to that length. With
            // a centred pivot, it overhangs each end by 4 px, which equals GruboscPx, so the
            // corners are covered. For example, a 200 px wide frame gets a 208×4 bottom bar.
            r.sizeDelta = pozioma ? new Vector2(8f, GruboscPx) : new Vector2(GruboscPx, 8f);
            r.anchoredPosition = Vector2.zero;
        }

        void LateUpdate()
        {
            var es = EventSystem.current;
            // Without an EventSystem there is no focus to draw, so any frame left from earlier is
            // hidden.
            if (es == null) { ramka.gameObject.SetActive(false); return; }

            if (BramevelPlatforma.Telewizor) BezWskaznika(es);

            bool hudNaEkranie = HudNaEkranie();
            MenuPilota(hudNaEkranie);
            // hudNaEkranie also ensures that menu is non-null before OknoNadJazda dereferences it.
            bool jazda = hudNaEkranie && !OknoNadJazda();

            // Buttons are handled before the riding check, so back and OK still work during a
            // ride.
            Przyciski(es, hudNaEkranie, jazda);

            // W jeździe bez fokusu i bez ramki.
            if (jazda)
            {
                // Focus is cleared during a ride, so that when an overlay opens, focus is rebuilt
                // fresh by Skan.
                if (es.currentSelectedGameObject != null) es.SetSelectedGameObject(null);
                kier = 0;
                // Reset so that focus appearing after the ride is logged and recorded in history.
                poprzedni = null;
                ramka.gameObject.SetActive(false);
                return;
            }

            // A focus that disappears while its object is still active was cleared by other code,
            // not by deactivation. It is only logged, and Skan restores focus later.
            if (es.currentSelectedGameObject == null && poprzedni != null && poprzedni.activeInHierarchy)
            {
                Debug.Log("[pilot] fokus zdjęty z zewnątrz: " + Sciezka(poprzedni.transform));
            }

            // Runs every frame because selectables created since the last frame come with uGUI's
            // own navigation enabled.
            BezNawigacjiUi();
            // The move is applied before Skan, so a focus chosen by the player this frame is
            // already marked Gracz when Skan inspects it.
            Kierunki(es);
            Skan(es);

            var sel = es.currentSelectedGameObject;
            if (sel != poprzedni)
            {
                poprzedni = sel;
                if (sel != null)
                {
                    // Only non-null focus goes into history; clearing focus does not erase it.
                    Zapamietaj(sel);
                    Debug.Log("[pilot] fokus" + (powod != null ? " (" + powod + ")" : "") + ": " + Sciezka(sel.transform));
                }
                // The reason is consumed by one focus change, so a later change from outside is
                // logged without a stale reason.
                powod = null;
            }

            Rysuj(sel);
        }

        /// <summary>
        /// Na telewizorze pilot nie ma działać jak mysz: z InputSystemUIInputModule
        /// zdejmujemy akcje wskaźnika, kliknięć i kółka; zostają krzyżak, OK i wstecz.
        /// Raz na każdy EventSystem.
        /// </summary>
        void BezWskaznika(EventSystem es)
        {
            // This runs once per EventSystem instance. A new EventSystem in a new scene is
            // stripped again.
            if (es == bezWskaznikaDla) return;
            bezWskaznikaDla = es;

            var m = es.GetComponent<InputSystemUIInputModule>();
            if (m == null)
            {
                Debug.Log("[pilot] EventSystem bez InputSystemUIInputModule: " + es.name);
                return;
            }
            m.point = null;
            m.leftClick = null;
            m.rightClick = null;
            m.middleClick = null;
            m.scrollWheel = null;
            // Fokus zmienia tylko pilot — kliknięcie w tło go nie zdejmuje.
            m.deselectOnBackgroundClick = false;
            Debug.Log("[pilot] moduł UI bez wskaźnika (telewizor): zostają krzyżak, OK i wstecz");
        }

        bool HudNaEkranie()
        {
            if (menu == null)
            {
                // Searches at most once per second while no menu exists, because
                // FindFirstObjectByType is costly to run every frame.
                if (Time.unscaledTime < szukajMenuPo) return false;
                szukajMenuPo = Time.unscaledTime + 1f;
                menu = FindFirstObjectByType<MainMenuController>(FindObjectsInactive.Include);
                if (menu == null) return false;
            }
            return menu.hudCanvas != null && menu.hudCanvas.activeInHierarchy;
        }

        static bool Wl(GameObject go) { return go != null && go.activeInHierarchy; }

        /// <summary>Nad jazdą jest coś otwartego: menu, menu HUD-a, modal,
        /// ekran, raport po jeździe albo panel menu głównego.
        /// Dopóki tak jest, fokus należy do ekranu nad jazdą.</summary>
        bool OknoNadJazda()
        {
            // The caller guarantees that menu is non-null here, since it only calls this when
            // hudNaEkranie is true.
            if (Wl(menu.menuRoot)) return true;
            if (hud == null)
                hud = FindFirstObjectByType<HudV3Controller>(FindObjectsInactive.Include);
            if (hud != null && Wl(hud.menuPanel)) return true;
            if (InfoModal.AnyOpen || WzrostGate.AnyOpen || EventCodeModal.AnyOpen
                || EventBoardPanel.AnyOpen || SegmentsScreen.AnyOpen
                || RideOptionsScreen.AnyOpen || EventsScreen.AnyOpen)
                return true;
            if (RideReport.Current != null && RideReport.Current.IsShown) return true;
            return Wl(menu.sensorsPanel) || Wl(menu.btListPanel) ||
                   Wl(menu.optionsPanel) || Wl(menu.profilePanel) ||
                   Wl(menu.accountPanel);
        }

        static bool CzekaStartOdcinka()
        {
            foreach (var p in FindObjectsByType<SegPrompt>(FindObjectsSortMode.None))
                if (p.Visible) return true;
            return false;
        }

        // Przyciski: A = OK; B, Select, Start (a przy HUD-zie także X) = wstecz.
        void Przyciski(EventSystem es, bool hudNaEkranie, bool jazda)
        {
            bool submit = false;
            bool cancel = false;

            foreach (Gamepad g in Gamepad.all)
            {
                LogujPrzycisk(g, g.buttonSouth, "A (OK)");
                LogujPrzycisk(g, g.buttonEast, "B");
                LogujPrzycisk(g, g.buttonWest, "X (Play/Pause)");
                LogujPrzycisk(g, g.buttonNorth, "Y");
                LogujPrzycisk(g, g.startButton, "Start");
                LogujPrzycisk(g, g.selectButton, "Select");
                LogujPrzycisk(g, g.leftShoulder, "L1");
                LogujPrzycisk(g, g.rightShoulder, "R1");
                LogujPrzycisk(g, g.leftTrigger, "L2");
                LogujPrzycisk(g, g.rightTrigger, "R2");
                LogujPrzycisk(g, g.leftStickButton, "L3");
                LogujPrzycisk(g, g.rightStickButton, "R3");
                // Any pad can trigger OK or back. Several pads pressing in one frame still give a
                // single action.
                if (g.buttonSouth.wasPressedThisFrame) submit = true;
                if (g.buttonEast.wasPressedThisFrame || g.selectButton.wasPressedThisFrame ||
                    g.startButton.wasPressedThisFrame || (hudNaEkranie && g.buttonWest.wasPressedThisFrame))
                    cancel = true;
            }

            // Dotyk ekranu tylko logujemy.
            var ts = Touchscreen.current;
            if (ts != null && ts.primaryTouch.press.wasPressedThisFrame)
            {
                Debug.Log("[pilot] dotyk ekranu na " + ts.primaryTouch.position.ReadValue() +
                    " · " + ts.displayName);
            }

            if (jazda)
            {
                // W jeździe A działa jak wstecz, chyba że ekran startu odcinka czeka na OK.
                if (submit && !CzekaStartOdcinka()) cancel = true;
            }
            else
            {
                // Samo kliknięcie robi moduł UI; tu log, błysk ramki i fokus jako wybór gracza.
                Keyboard kb = Keyboard.current;
                bool okKey = kb != null && (kb.enterKey.wasPressedThisFrame ||
                    kb.numpadEnterKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame);
                if (submit || okKey)
                {
                    var sel = es.currentSelectedGameObject;
                    Debug.Log("[pilot] OK na: " + (sel != null ? Sciezka(sel.transform) : "nic (brak fokusu)"));
                    blyskDo = Time.unscaledTime + BlyskSek;
                    // OK turns even an automatically chosen focus into the player's choice, so
                    // Skan no longer swaps it.
                    skad = Skad.Gracz;
                }
            }

            if (cancel) Wstecz();
        }

        static void LogujPrzycisk(Gamepad g, ButtonControl b, string nazwa)
        {
            if (b != null && b.wasPressedThisFrame)
                Debug.Log("[pilot] przycisk " + nazwa + " · " + g.displayName);
        }

        // Jedna droga wstecz: raport po jeździe (decyzja ZAPISZ / NIE ZAPISUJ
        // albo JEDŹ DALEJ / ZAKOŃCZ) ma pierwszeństwo przed pauzą z routera;
        // poza tym router zamyka najwyższe okno.
        void Wstecz()
        {
            float t = Time.unscaledTime;
            // Presses within WsteczBlokada of the previous accepted one are ignored. For example,
            // a press at 10.00 blocks until 10.30.
            if (t - wsteczO < WsteczBlokada) return;
            wsteczO = t;

            var r = Router();
            // CoZamknie is read before anything closes, so the decision about the ride report is
            // based on the current top window.
            string okno = r != null ? r.CoZamknie() : null;

            var raport = RideReport.Current;
            if (raport != null && raport.IsShown)
            {
                // Gdy router zamknąłby tylko pauzę, raport zostaje najwyższy,
                // dopóki gracz z nim nie skończy.
                if (okno == null || okno == "pauza")
                {
                    if (raport.ZamknijWidoczny)
                    {
                        Debug.Log("[pilot] wstecz: raport po jeździe zamknięty (jak ZAMKNIJ)");
                        raport.UiClose();
                    }
                    else
                    {
                        Debug.Log("[pilot] wstecz: raport czeka na decyzję (ZAPISZ / NIE ZAPISUJ albo JEDŹ DALEJ / ZAKOŃCZ)");
                    }
                    return;
                }
            }

            // r cannot be null when okno is non-null, so Escape is only called on an existing
            // router.
            if (okno == null || !r.Escape())
                Debug.Log("[pilot] wstecz: nic do zamknięcia");
        }

        UiEscapeRouter Router()
        {
            // Same once-per-second throttle as the menu search.
            if (router == null && Time.unscaledTime >= szukajRouteraPo)
            {
                szukajRouteraPo = Time.unscaledTime + 1f;
                router = FindFirstObjectByType<UiEscapeRouter>(FindObjectsInactive.Include);
            }
            return router;
        }

        /// <summary>Loguje przy każdej zmianie, co robi przycisk Menu pilota:
        /// wstecz w grze (HUD, nakładka pobierania mapy albo okno do zamknięcia)
        /// albo wyjście do ekranu Apple TV.</summary>
        void MenuPilota(bool hudNaEkranie)
        {
            var r = Router();
            bool wstecz = hudNaEkranie
                          || MapDownloadOverlay.Widoczny
                          || (r != null && r.CoZamknie() != null);
            // Only two modes exist, so the log fires only when the Menu button's meaning flips.
            int tryb = wstecz ? 1 : 0;
            if (tryb == wyjscie) return;
            wyjscie = tryb;
            Debug.Log("[pilot] Menu pilota: " +
                      (wstecz ? "wstecz w grze" : "wyjście do ekranu Apple TV (menu główne, nic do cofnięcia)"));
        }

        // Wbudowana nawigacja uGUI wyłączona (Mode.None) — ruch fokusu robi
        // wyłącznie ten skrypt.
        void BezNawigacjiUi()
        {
            int ile = Selectable.allSelectableCount;
            // Sized to the next power of two so it is not reallocated each time the count grows by
            // one. For example, 300 selectables gives a buffer of 512.
            if (bufor.Length < ile) bufor = new UnityEngine.UI.Selectable[Mathf.NextPowerOfTwo(ile)];
            ile = Selectable.AllSelectablesNoAlloc(bufor);
            for (int i = 0; i < ile; i++)
            {
                var s = bufor[i];
                if (s == null) continue;
                var nav = s.navigation;
                // The struct is written back only on change, to avoid setting navigation on every
                // selectable each frame.
                if (nav.mode != Navigation.Mode.None) { nav.mode = Navigation.Mode.None; s.navigation = nav; }
            }
        }

        /// <summary>Największe wychylenie: krzyżak albo lewy stick każdego pada,
        /// albo strzałki klawiatury (debug).</summary>
        static Vector2 Wychylenie()
        {
            Vector2 w = Vector2.zero;
            foreach (Gamepad g in Gamepad.all)
            {
                Vector2 pad = g.dpad.ReadValue();
                // The strongest input across all pads and both controls wins; inputs are not
                // summed.
                if (pad.sqrMagnitude > w.sqrMagnitude) w = pad;
                Vector2 stick = g.leftStick.ReadValue();
                if (stick.sqrMagnitude > w.sqrMagnitude) w = stick;
            }
            // Strzałki klawiatury (debug).
            Keyboard kb = Keyboard.current;
            if (kb != null)
            {
                // Opposite arrow keys cancel each other to 0 on that axis.
                Vector2 k = new Vector2(
                    (kb.rightArrowKey.isPressed ? 1f : 0f) - (kb.leftArrowKey.isPressed ? 1f : 0f),
                    (kb.upArrowKey.isPressed ? 1f : 0f) - (kb.downArrowKey.isPressed ? 1f : 0f));
                if (k.sqrMagnitude > w.sqrMagnitude) w = k;
            }
            return w;
        }

        /// <summary>Świeże naciśnięcie krzyżaka (bez progu wychylenia) albo
        /// strzałki klawiatury; 0 gdy brak.</summary>
        static int KlikKierunku()
        {
            foreach (Gamepad g in Gamepad.all)
            {
                DpadControl d = g.dpad;
                // The first pad with a fresh press wins, checked in up, down, left, right order.
                if (d.up.wasPressedThisFrame)    return 1;
                if (d.down.wasPressedThisFrame)  return 2;
                if (d.left.wasPressedThisFrame)  return 3;
                if (d.right.wasPressedThisFrame) return 4;
            }
            Keyboard kb = Keyboard.current;
            if (kb == null) return 0;
            if (kb.upArrowKey.wasPressedThisFrame)    return 1;
            if (kb.downArrowKey.wasPressedThisFrame)  return 2;
            if (kb.leftArrowKey.wasPressedThisFrame)  return 3;
            if (kb.rightArrowKey.wasPressedThisFrame) return 4;
            return 0;
        }

        void Kierunki(EventSystem es)
        {
            // Kierunek z przeważającej osi wychylenia, jeśli przekracza próg.
            Vector2 w = Wychylenie();

            // The dominant axis decides, and ties go to horizontal. For example, (0.7, -0.6) gives
            // 4 (right), while (0.3, -0.4) gives 0 because 0.4 is below Prog.
            int krok = Mathf.Abs(w.x) >= Mathf.Abs(w.y)
                ? (w.x >= Prog ? 4 : w.x <= -Prog ? 3 : 0)
                : (w.y >= Prog ? 1 : w.y <= -Prog ? 2 : 0);

            int klik = KlikKierunku();

            if (krok == 0)
            {
                // Releasing the stick resets repeat, so the next push moves immediately.
                kier = 0;
                if (klik == 0) return;
                // A D-pad press registered in a frame where its value is still below the threshold
                // still moves exactly once, without starting repeat.
                krok = klik;   // kliknięcie krzyżaka bez wychylenia ponad próg
            }
            else
            {
                float t = Time.unscaledTime;
                if (krok != kier)
                {
                    kier = krok;
                    // For example, holding from t=0 steps at 0, 0.5, 0.65, 0.80 and so on.
                    powtorka = t + PowtorkaPo;   // pierwszy krok od razu, powtórki po PowtorkaPo, potem co PowtorkaCo
                }
                else if (t < powtorka)
                {
                    return;
                }
                else
                {
                    powtorka = t + PowtorkaCo;
                }
            }

            // Pole tekstowe przy klawiaturze ekranowej: strzałki muszą być w nim
            // (kursor wewnątrz pola), nie w nawigacji całego menu.
            var sel = es.currentSelectedGameObject;
            var pole = sel != null ? sel.GetComponent<TMP_InputField>() : null;
            // The check comes after the repeat timing, so held arrows inside a text field do not
            // build up a delayed move.
            if (pole != null && pole.isFocused) return;

            Ruch(es, krok);
        }

        void Ruch(EventSystem es, int k)
        {
            var sel = es.currentSelectedGameObject;
            var s = sel != null ? sel.GetComponent<UnityEngine.UI.Selectable>() : null;

            // Bez widocznego fokusu strzałka najpierw go przywraca: z historii
            // albo najlepszy.
            if (s == null || Ocen(es, s) == Stan.Niewidoczny)
            {
                // sel is skipped in history because it is the element just found invisible.
                var zastepca = ZHistorii(es, sel) ?? Najlepszy(es);
                if (zastepca != null) Wybierz(es, zastepca, Skad.Gracz, "ruch " + NazwaKier[k] + " bez fokusu");
                return;
            }
            skad = Skad.Gracz;   // od tej chwili Skan nie podmienia fokusu na najlepszy

            Vector2 d = WektorKier[k];
            // Lewo/prawo na poziomym suwaku zmienia jego wartość, nie fokus.
            if (d.y == 0f && s is Slider sl &&
                (sl.direction == Slider.Direction.LeftToRight || sl.direction == Slider.Direction.RightToLeft))
                return;

            var zFokusu = Ekran(s.transform as RectTransform, s.GetComponentInParent<Canvas>());
            kandydaci.Clear();
            foreach (var c in Selectable.allSelectablesArray)
            {
                if (c == null || c == s) continue;
                // Scrollbars are skipped, and lists are scrolled by moving focus inside them.
                if (c is Scrollbar) continue;   // paski przewijania pomijamy
                if (!c.IsInteractable()) continue;
                var rt = c.transform as RectTransform;
                var cv = c.GetComponentInParent<Canvas>();
                if (rt == null || cv == null) continue;
                // The score uses raw geometry only; visibility is tested afterwards, in score
                // order, to avoid raycasts for every selectable.
                float w = Wynik(zFokusu, Ekran(rt, cv), d);
                if (w >= 0f) kandydaci.Add(new KeyValuePair<float, Selectable>(w, c));
            }
            kandydaci.Sort((a, b) => a.Key.CompareTo(b.Key));
            foreach (var p in kandydaci)
            {
                var st = Ocen(es, p.Value);
                if (st == Stan.Niewidoczny) continue;
                // Element poza okienkiem listy: lista przewija się do niego.
                if (st == Stan.ZaLista) Pokaz(p.Value);
                Wybierz(es, p.Value, Skad.Gracz, "ruch " + NazwaKier[k]);
                return;
            }
            Debug.Log("[pilot] ruch " + NazwaKier[k] + ": nic dalej w tym kierunku (" +
                      kandydaci.Count + " poza ekranem albo zasłonięte)");
        }

        /// <summary>
        /// Ocena kandydata R względem fokusu C w kierunku d: im mniej, tym lepiej;
        /// -1 — nie leży w tym kierunku albo jest za nami.
        ///   przerwa wzdłuż kierunku + 3 × przerwa w poprzek + 0,25 × boczne przesunięcie środka
        /// </summary>
        internal static float Wynik(Rect C, Rect R, Vector2 d)
        {
            // True for left and right moves, where comparisons use x.
            bool pion = d.y == 0f;
            float zn = pion ? d.x : d.y;
            // Multiplying by the sign lets one comparison serve both directions along an axis. The
            // candidate's centre must be more than 1 px further along than the focus centre.
            float sr = (pion ? C.center.x : C.center.y) * zn;
            if ((pion ? R.center.x : R.center.y) * zn <= sr + 1f) return -1f;
            float zf = pion ? (zn > 0f ? C.xMax : -C.xMin) : (zn > 0f ? C.yMax : -C.yMin);     // znormalizowana do „+ w d”
            // The candidate's far edge must pass the focus's far edge by more than 1 px, so
            // elements that overlap or contain the focus are rejected.
            if ((pion ? (zn > 0f ? R.xMax : -R.xMin) : (zn > 0f ? R.yMax : -R.yMin)) <= zf + 1f) return -1f;
            float rp = pion ? (zn > 0f ? R.xMin : -R.xMax) : (zn > 0f ? R.yMin : -R.yMax);     // bliższa krawędź kandydata
            float luzWzdluz = Mathf.Max(0f, rp - zf);
            // przerwa w poprzek kierunku
            float luzWPoprzek = pion
                ? Mathf.Max(0f, Mathf.Max(R.yMin - C.yMax, C.yMin - R.yMax))
                : Mathf.Max(0f, Mathf.Max(R.xMin - C.xMax, C.xMin - R.xMax));
            float offset = pion ? Mathf.Abs(R.center.y - C.center.y) : Mathf.Abs(R.center.x - C.center.x);
            // For example, with focus (0,0)-(100,40) moving right and candidate (150,10)-(250,50):
            // the along gap is 50, the across gap is 0 because the rows overlap, the offset is
            // |30-20| = 10, and the score is 50 + 0 + 2.5 = 52.5. A candidate in another row pays
            // 3× its vertical gap.
            return luzWzdluz + 3f * luzWPoprzek + SkanCoSek * offset;
        }

        /// <summary>
        /// Co SkanCoSek sprawdza fokus: element poza okienkiem listy przewija do
        /// widoku, automatyczny fokus podmienia na lepszy, a zgubiony przywraca
        /// z historii albo jako najlepszy widoczny.
        /// </summary>
        void Skan(EventSystem es)
        {
            if (Time.unscaledTime < nastepnySkan) return;
            nastepnySkan = Time.unscaledTime + SkanCoSek;

            var sel = es.currentSelectedGameObject;
            var s = sel != null ? sel.GetComponent<Selectable>() : null;
            Stan st = s != null ? Ocen(es, s) : Stan.Niewidoczny;
            // Fokus wypadł z okienka listy: lista wraca do niego od razu.
            if (st == Stan.ZaLista) { Pokaz(s); st = Stan.Widoczny; }

            // Widoczny fokus wybrany przez gracza albo z historii zostaje;
            // wybrany automatycznie może ustąpić lepszemu.
            if (st == Stan.Widoczny)
            {
                // Only automatic choices are re-evaluated, so the player's focus is never
                // overridden.
                if (skad != Skad.Najlepszy) return;
                var lepszy = Najlepszy(es);
                if (lepszy != null && lepszy != s)
                    Wybierz(es, lepszy, Skad.Najlepszy, "auto: lepszy");
                return;
            }

            // History is tried before the best visible element, so returning from a closed window
            // lands where the player was.
            var zHist = ZHistorii(es, sel);
            if (zHist != null)
            {
                Wybierz(es, zHist, Skad.Historia, "auto: powrót");
                return;
            }
            var najlepszy = Najlepszy(es);
            // s may be the current focus if it is in the ordering but not visible, so it is not
            // reselected.
            if (najlepszy != null && najlepszy != s)
                Wybierz(es, najlepszy, Skad.Najlepszy, "auto");
        }

        void Wybierz(EventSystem es, Selectable s, Skad kto, string dlaczego)
        {
            skad = kto;
            powod = dlaczego;
            // Skad and the reason are set before selecting, so LateUpdate logs them for this
            // change.
            es.SetSelectedGameObject(s.gameObject);
        }

        void Zapamietaj(GameObject go)
        {
            // Najnowszy na końcu, bez duplikatów; najwyżej 16.
            historia.Remove(go);
            historia.Add(go);
            // Oldest first; for example, the 17th distinct focus evicts the first one.
            if (historia.Count > 16) historia.RemoveAt(0);
        }

        /// <summary>Ostatni zapamiętany fokus (poza pomin), który jest teraz
        /// widoczny; null gdy brak.</summary>
        UnityEngine.UI.Selectable ZHistorii(EventSystem es, GameObject pomin)
        {
            for (int i = historia.Count - 1; i >= 0; i--)
            {
                var go = historia[i];
                // Destroyed objects compare equal to null under Unity and are pruned while
                // scanning.
                if (go == null) { historia.RemoveAt(i); continue; }
                if (go == pomin) continue;
                var s = go.GetComponent<Selectable>();
                if (s != null && Ocen(es, s) == Stan.Widoczny) return s;
            }
            return null;
        }

        // Najlepszy widoczny element: najwyższa warstwa Canvas, potem wiersz
        // (pasy po 24 px, od góry), potem od lewej.
        UnityEngine.UI.Selectable Najlepszy(EventSystem es)
        {
            kolejka.Clear();
            foreach (var s in Selectable.allSelectablesArray)
            {
                if (s == null) continue;
                if (s is Scrollbar) continue;
                if (!s.IsInteractable()) continue;
                var rt = s.transform as RectTransform;
                var cv = s.GetComponentInParent<Canvas>();
                if (rt == null || cv == null) continue;
                Vector2 c = Ekran(rt, cv).center;
                // A higher layer sorts first because of the negative weight. Within a layer,
                // higher screen y sorts first in 24 px bands, then smaller x. For example, layer 5
                // at (300, 500) gives -50,000,000,000 - 20×100,000 + 300.
                long k = -(long)Warstwa(cv) * 10000000000L
                         - Mathf.FloorToInt(c.y / 24f) * 100000L
                         + (long)Mathf.Clamp(c.x, 0f, 99999f);
                kolejka.Add(new KeyValuePair<long, Selectable>(k, s));
            }
            kolejka.Sort((a, b) => a.Key.CompareTo(b.Key));
            foreach (var p in kolejka)
                if (Ocen(es, p.Value) == Stan.Widoczny) return p.Value;
            return null;
        }

        static int Warstwa(Canvas c)
        {
            // Climbs to the canvas that actually decides draw order: the root canvas or the first
            // one with overrideSorting.
            while (c != null && !c.isRootCanvas && !c.overrideSorting)
            {
                c = c.transform.parent != null ? c.transform.parent.GetComponentInParent<Canvas>() : null;
            }
            return c != null ? c.sortingOrder : 0;
        }

        /// <summary>
        /// Czy gracz widzi i trafi w ten element? Sprawdza aktywność, wygaszenie
        /// przez CanvasGroup, aktywność Canvasu, rozmiar prostokąta, okienko listy
        /// (ScrollRect), pozycję na ekranie i to, co faktycznie leży pod jego środkiem.
        /// </summary>
        Stan Ocen(EventSystem es, Selectable s)
        {
            if (s == null || !s.IsActive() || !s.IsInteractable() || s is Scrollbar) return Stan.Niewidoczny;
            var rt = s.transform as RectTransform;
            if (rt == null) return Stan.Niewidoczny;
            var cv = s.GetComponentInParent<Canvas>();
            if (cv == null || !cv.isActiveAndEnabled) return Stan.Niewidoczny;

            foreach (var grupa in s.GetComponentsInParent<CanvasGroup>())
            {
                // Groups are checked from the element upward. A group that is hidden (alpha ≤
                // 0.01) or non-interactable hides the element.
                if (grupa.alpha <= 0.01f || !grupa.interactable) return Stan.Niewidoczny;
                // Stops at a group that ignores its parents, so alpha and interactable settings
                // above it are not checked.
                if (grupa.ignoreParentGroups) break;
            }

            var r = Ekran(rt, cv);
            // Elements covering more than 60% of the screen, such as full-screen backgrounds,
            // never take focus.
            if (r.width * r.height > MaxCzescEkranu * Screen.width * Screen.height) return Stan.Niewidoczny;
            Vector2 srodek = r.center;

            var lista = s.GetComponentInParent<ScrollRect>();
            // Only content inside the list's content counts; the list's own scrollbars and header
            // are not treated as scrolled items.
            if (lista != null && lista.content != null && rt.IsChildOf(lista.content))
            {
                var okno = Ekran(lista.viewport != null ? lista.viewport : (RectTransform)lista.transform, cv);
                if (!okno.Contains(srodek))
                    return OknoListy(es, lista, okno) ? Stan.ZaLista : Stan.Niewidoczny;
            }

            if (srodek.x < 0f || srodek.y < 0f || srodek.x > Screen.width || srodek.y > Screen.height)
                return Stan.Niewidoczny;

            trafienia.Clear();
            es.RaycastAll(new PointerEventData(es) { position = srodek }, trafienia);
            // If the raycast hits nothing, nothing covers the element, so it counts as visible.
            if (trafienia.Count == 0) return Stan.Widoczny;
            var trafiony = trafienia[0].gameObject.transform;
            // The top hit must be the element or one of its children; anything else on top means
            // it is covered.
            return trafiony == rt || trafiony.IsChildOf(rt) ? Stan.Widoczny : Stan.Niewidoczny;
        }

        /// <summary>Czy okienko listy jest na ekranie (co najmniej 4 px) i nic
        /// go nie zasłania w jego środku.</summary>
        bool OknoListy(EventSystem es, ScrollRect sr, Rect v)
        {
            float xMin = Mathf.Max(v.xMin, 0f);
            float xMax = Mathf.Min(v.xMax, Screen.width);
            float yMin = Mathf.Max(v.yMin, 0f);
            float yMax = Mathf.Min(v.yMax, Screen.height);
            // The viewport is clipped to the screen; less than 4 px left on either axis counts as
            // off screen.
            if (xMax - xMin < 4f || yMax - yMin < 4f) return false;

            trafienia.Clear();
            es.RaycastAll(new PointerEventData(es)
            {
                position = new Vector2((xMin + xMax) * 0.5f, (yMin + yMax) * 0.5f)
            }, trafienia);
            // Anything from the list itself (rows, scrollbars) counts as not covering it.
            return trafienia.Count == 0 || trafienia[0].gameObject.transform.IsChildOf(sr.transform);
        }

        /// <summary>Przewija każdą listę (ScrollRect) nad elementem tak, by leżał
        /// w jej okienku, z marginesem 12.</summary>
        static void Pokaz(UnityEngine.UI.Selectable s)
        {
            // Forces layout so the corners reflect any layout changes made this frame.
            Canvas.ForceUpdateCanvases();   // świeże rogi w tej samej klatce
            var rt = (RectTransform)s.transform;
            var sr = s.GetComponentInParent<ScrollRect>();
            while (sr != null)
            {
                // Nested lists are scrolled from the innermost out, each bringing the element into
                // its own viewport.
                if (sr.content != null && rt.IsChildOf(sr.content))
                {
                    var viewport = sr.viewport != null ? sr.viewport : (RectTransform)sr.transform;
                    rt.GetWorldCorners(rogi);
                    Vector2 lo = new Vector2(float.MaxValue, float.MaxValue);
                    Vector2 hi = new Vector2(float.MinValue, float.MinValue);
                    for (int i = 0; i < 4; i++)
                    {
                        Vector2 p = viewport.InverseTransformPoint(rogi[i]);   // róg w układzie okienka
                        lo = Vector2.Min(lo, p);
                        hi = Vector2.Max(hi, p);
                    }
                    Rect v = viewport.rect;
                    Vector2 przesun = Vector2.zero;
                    if (sr.vertical)
                    {
                        // A positive shift moves content up. For example, an element 30 px above
                        // the viewport top gives a shift of -(30 + 12) = -42.
                        if (hi.y > v.yMax) przesun.y = -(hi.y - v.yMax + 12f);
                        else if (lo.y < v.yMin) przesun.y = v.yMin - lo.y + 12f;
                    }
                    if (sr.horizontal)
                    {
                        if (hi.x > v.xMax) przesun.x = -(hi.x - v.xMax + 12f);
                        else if (lo.x < v.xMin) przesun.x = v.xMin - lo.x + 12f;
                    }
                    if (przesun != Vector2.zero)
                    {
                        // Zatrzymanie bezwładności, żeby lista nie odjechała z powrotem.
                        sr.StopMovement();
                        // Przesunięcie z układu okienka do układu rodzica contentu.
                        var w = viewport.TransformVector(new Vector3(przesun.x, przesun.y, 0f));
                        var rodzic = sr.content.parent;
                        // The shift is converted from viewport space to the content's parent
                        // space, so it also works with scaled or rotated hierarchies.
                        sr.content.anchoredPosition += rodzic != null ? (Vector2)rodzic.InverseTransformVector(w) : (Vector2)w;
                        // Refreshed again so that the outer list measures the position after the
                        // inner scroll.
                        Canvas.ForceUpdateCanvases();
                    }
                }
                sr = sr.transform.parent != null ? sr.transform.parent.GetComponentInParent<ScrollRect>() : null;
            }
        }

        /// <summary>Prostokąt elementu we współrzędnych ekranu.</summary>
        static Rect Ekran(UnityEngine.RectTransform rt, Canvas c)
        {
            // Overlay canvases need a null camera; other modes project through their worldCamera.
            var kam = c != null && c.renderMode != RenderMode.ScreenSpaceOverlay ? c.worldCamera : null;
            rt.GetWorldCorners(rogi);
            // Corners 0 and 2 are opposite corners (bottom-left and top-right). Min and max make
            // the rectangle correct even when the element is flipped.
            Vector2 a = RectTransformUtility.WorldToScreenPoint(kam, rogi[0]);
            Vector2 b = RectTransformUtility.WorldToScreenPoint(kam, rogi[2]);
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y),
                                   Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        /// <summary>Limonkowa ramka wokół fokusu; po OK przez chwilę biała
        /// i szersza.</summary>
        void Rysuj(GameObject sel)
        {
            // An inactive focus hides the frame instead of drawing around a hidden element.
            var s = sel != null && sel.activeInHierarchy ? sel.transform as RectTransform : null;
            if (s == null) { ramka.gameObject.SetActive(false); return; }

            bool blysk = Time.unscaledTime < blyskDo;
            // During the flash, the frame grows by 4 px on each side (10 px instead of 6).
            float odstep = OdstepPx + (blysk ? 4f : 0f);
            var r = Ekran(s, s.GetComponentInParent<Canvas>());
            Vector2 cmin = r.min - Vector2.one * odstep;
            Vector2 cmax = r.max + Vector2.one * odstep;
            ramka.gameObject.SetActive(true);
            ramka.anchoredPosition = cmin;
            ramka.sizeDelta = cmax - cmin;

            Color kolor = blysk ? Color.white : Limonka;
            for (int i = 0; i < 4; i++) boki[i].color = kolor;
        }

        static string Sciezka(Transform t)
        {
            string s = t.name;
            // Shows at most three ancestors. For example, a button under Root/Panel/List/Row/Btn
            // is logged as Panel/List/Row/Btn.
            for (int i = 0; i < 3 && t.parent != null; i++)
            {
                t = t.parent;
                s = t.name + "/" + s;
            }
            return s;
        }
    }
}
