/*
 * Routes the Escape key to the topmost open UI layer by checking layers in a fixed priority order
 * and acting on the first one found. EscapeInner runs the same checks in two modes. With zrob
 * false it only returns a description, which is what CoZamknie reports. With zrob true it also
 * closes or steps back that layer. Escape logs the description and reports whether anything was
 * handled, and Update calls it on each keyboard Escape press. References left empty in the
 * inspector are filled in Awake, searching inactive objects too.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace GarvoRia
{
    /// <summary>
    /// Obsługa Esc nad warstwami UI: zamyka najwyższą otwartą warstwę (okna modalne, ekrany,
    /// panele menu), a w trakcie jazdy przełącza menu.
    /// </summary>
    public class UiEscapeRouter : MonoBehaviour
    {
        public MainMenuController menu;
        public HudV3Controller hud;
        public RouteBrowser browser;
        public GarageController garage;
        public RiderProfilePopup popup;
        public WorkoutsScreen workouts;

        /// <summary>
        /// Returned when Escape toggles the in-ride menu, so callers can tell that case apart from
        /// closing a panel.
        /// </summary>
        public const string Pauza = "pauza";

        void Awake()
        {
            if (menu == null) menu = GetComponent<MainMenuController>();
            // The component on the same object is preferred before a scene-wide search.
            if (menu == null) menu = FindFirstObjectByType<MainMenuController>(FindObjectsInactive.Include);
            if (hud == null) hud = FindFirstObjectByType<HudV3Controller>(FindObjectsInactive.Include);
            if (browser == null) browser = FindFirstObjectByType<RouteBrowser>(FindObjectsInactive.Include);
            if (garage == null) garage = FindFirstObjectByType<GarageController>(FindObjectsInactive.Include);
            if (popup == null) popup = FindFirstObjectByType<RiderProfilePopup>(FindObjectsInactive.Include);
            if (workouts == null) workouts = FindFirstObjectByType<WorkoutsScreen>(FindObjectsInactive.Include);
        }

        /// <summary>
        /// Uses activeInHierarchy, so a panel whose parent is hidden counts as closed.
        /// </summary>
        static bool On(GameObject go) => go != null && go.activeInHierarchy;

        void Update()
        {
            Keyboard kb = Keyboard.current;
            // Keyboard.current is null when no keyboard is present, and then Escape is never
            // handled here.
            if (kb == null || !kb.escapeKey.wasPressedThisFrame) return;
            Escape();
        }

        /// Opis tego, co zamknąłby Esc (null = nic), bez wykonywania.
        public string CoZamknie() => EscapeInner(false);

        public bool Escape()
        {
            string r = EscapeInner(true);
            if (r != null) Debug.Log("[esc] " + r);
            return r != null;
        }

        string EscapeInner(bool zrob)
        {
            // Order is the priority. Moving a check changes which layer closes when several are
            // open at once.
            if (InfoModal.AnyOpen)
            {
                if (zrob) InfoModal.CloseAll();
                return "okienko info";
            }
            if (WzrostGate.AnyOpen)
            {
                if (zrob) WzrostGate.CloseAll();
                return "okno wzrostu";
            }
            if (DyscyplinaStart.AnyOpen)
            {
                // Cancelling keeps the discipline that is already chosen.
                if (zrob) DyscyplinaStart.Current.Cancel();
                return "wybór dyscypliny: zostaje bieżąca";
            }
            if (EventCodeModal.AnyOpen)
            {
                if (zrob) EventCodeModal.CloseAll();
                return "okienko kodu wydarzenia";
            }
            if (EventBoardPanel.AnyOpen)
            {
                if (zrob) EventBoardPanel.OpenPanel.EscapeStep();
                return "tablica etapu";
            }
            if (SegmentsScreen.AnyOpen)
            {
                if (zrob) SegmentsScreen.CloseCurrent();
                return "rankingi odcinków";
            }
            if (RideOptionsScreen.AnyOpen)
            {
                if (zrob) RideOptionsScreen.Current.Cancel();
                return "opcje jazdy: wstecz";
            }
            if (MenuJazdy.AnyOpen)
            {
                if (zrob) MenuJazdy.Current.EscapeStep();
                return "menu jazdy: okno → wstecz";
            }
            if (EventsScreen.AnyOpen)
            {
                if (zrob) EventsScreen.Current.EscapeStep();
                return "wydarzenia: szczegóły → lista → zamknięte";
            }
            if (popup != null && popup.IsOpen)
            {
                // When Escape came from the keyboard this frame, Hide is not called here. The
                // popup is still reported as handled, so no lower layer closes on the same press.
                if (zrob && !EscKlawiszem()) popup.Hide();
                return "popup profilu zawodnika";
            }
            // Without a menu controller, the checks below are skipped and nothing else is handled,
            // even if those panels are open.
            if (menu == null) return null;
            if (On(menu.btListPanel)) { if (zrob) menu.UiBtCancel(); return "lista BLE"; }
            if (TrasyMapa.AnyOpen)
            {
                if (zrob) TrasyMapa.Current.EscapeStep();
                return "trasy z mapą: szczegóły → zamknięte";
            }
            if (browser != null && On(browser.gameObject))
            {
                // From the detail view, one press returns to the tiles. Only the next press closes
                // the browser.
                if (browser.InDetail)
                {
                    if (zrob) browser.ShowCycles();
                    return "trasy: szczegoly -> kafle";
                }
                if (zrob)
                {
                    // A UiPanelToggle is preferred over deactivating the object directly.
                    UiPanelToggle tog = browser.GetComponent<UiPanelToggle>();
                    if (tog != null) tog.Toggle();
                    else browser.gameObject.SetActive(false);
                }
                return "trasy: zamkniete";
            }
            if (workouts != null && On(workouts.gameObject))
            {
                // In action mode the description is whatever EscapeStep returns, which may be null
                // and then counts as not handled.
                return zrob ? workouts.EscapeStep() : "treningi";
            }
            if (garage != null && On(garage.panel))
            {
                if (zrob) garage.UiToggle();
                return "garaz";
            }
            if (On(menu.accountPanel)) { if (zrob) menu.accountPanel.SetActive(false); return "konto"; }
            if (On(menu.sensorsPanel)) { if (zrob) menu.UiToggleSensors(); return "czujniki"; }
            if (On(menu.optionsPanel)) { if (zrob) menu.UiToggleOptions(); return "opcje"; }
            if (On(menu.profilePanel)) { if (zrob) menu.UiToggleProfile(); return "profil"; }
            // Pause toggles only while the HUD canvas is shown and the main menu root is not.
            if (hud != null && On(menu.hudCanvas) &&
                !(menu.menuRoot != null && menu.menuRoot.activeInHierarchy))
            {
                if (zrob) hud.UiToggleMenu();
                return Pauza;
            }
            // Null means no layer was open, and Escape returns false.
            return null;
        }

        // Czy Esc wcisnieto w tej klatce.
        static bool EscKlawiszem()
        {
            Keyboard kb = Keyboard.current;
            return kb != null && kb.escapeKey.wasPressedThisFrame;
        }
    }
}
