/*
 * Creates one persistent instance after the first scene load and, on every LateUpdate, decides
 * whether the 3D world camera should render. The menu controller is searched for at most once a
 * second. While a ride is running, the world stays on and the awake state is sent to the launcher.
 * While the full-screen menu backdrop is shown with no options screen open, the world camera is
 * disabled and a clear-only background camera takes over, with a frame cap on non-mobile platforms
 * without VSync. Leaving that state reverses both changes. KameraSwiata separately finds the main
 * world camera.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace GarvoRia
{
    /// <summary>
    /// Zatrzymuje render świata 3D pod menu. Wyłącza kamerę świata i włącza lekką
    /// kamerę tła tylko wtedy, gdy tło menu zakrywa ekran i nie są otwarte ustawienia;
    /// w jeździe świat renderuje się normalnie.
    /// </summary>
    [DefaultExecutionOrder(31000)]
    public class MenuBezSwiata : MonoBehaviour
    {
        /// <summary>
        /// This frame rate is applied only while the world is switched off, on non-mobile platforms
        /// with VSync off.
        /// </summary>
        public const int KlatkiMenu = 30;

        private static MenuBezSwiata inst;
        MainMenuController menu;
        GameObject backdrop;
        Camera swiat;
        Camera tlo;
        /// <summary>
        /// wylaczylem is true only while this component itself has disabled the world camera, so it
        /// never re-enables a camera it did not turn off. klatki records that the frame cap must be
        /// handed back.
        /// </summary>
        bool wylaczylem, klatki, czuwanie, czuwanieZnane, czuwanieWyslane;
        /// <summary>
        /// The timers use unscaled time, so a zero timeScale does not stall searching, logging or
        /// resending.
        /// </summary>
        float szukajT, logT, wyslijT;
        int wylaczen;
        /// <summary>
        /// wylaczonaOd marks the start of the current off span. wylaczonaS sums the seconds of
        /// finished spans.
        /// </summary>
        float wylaczonaOd, wylaczonaS;

        public static bool Aktywne => inst != null && inst.wylaczylem;
        /// <summary>Ekran nie ma gasnąć: trwa jazda.</summary>
        public static bool Czuwa => inst != null && inst.czuwanie;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            // This guard keeps a second load callback from creating a duplicate instance.
            if (inst != null) return;
            var go = new GameObject("MenuBezSwiata");
            DontDestroyOnLoad(go);
            inst = go.AddComponent<MenuBezSwiata>();
        }

        void LateUpdate()
        {
            // Without a menu, the world is restored first. The cached backdrop and camera are
            // cleared on each new search because they belonged to the previous menu.
            if (menu == null)
            {
                Ustaw(false);
                if (Time.unscaledTime < szukajT) return;
                szukajT = Time.unscaledTime + 1f;
                menu = FindAnyObjectByType<MainMenuController>(FindObjectsInactive.Include);
                backdrop = null;
                swiat = null;
                if (menu == null) return;
            }
            // The backdrop is looked up by child name and cached. If no such child exists,
            // MenuPelneZakryc stays false and the world keeps rendering.
            if (backdrop == null && menu.menuRoot != null &&
                menu.menuRoot.transform.Find("MenuBackdrop") is Transform t) backdrop = t.gameObject;
            bool jazda = (menu.hudCanvas != null && menu.hudCanvas.activeSelf) || EventRun.InRide;
            Czuwanie(jazda);
            // A ride overrides everything, so the world is never switched off while the HUD is
            // active or EventRun.InRide is set.
            Ustaw(!jazda && MenuPelneZakryc());
            // A status line is logged every 600 s. For example, off since 1200 s at time 1800 s
            // with wylaczonaS 600 logs 10 min current and 20 min total.
            if (wylaczylem && Time.unscaledTime >= logT)
            {
                logT = Time.unscaledTime + 600f;
                Debug.Log($"[menu] świat 3D pod menu wyłączony od {(Time.unscaledTime - wylaczonaOd) / 60f:F0} min (razem {wylaczen}×, " +
                    $"{(wylaczonaS + Time.unscaledTime - wylaczonaOd) / 60f:F0} min)");
            }
        }

        /// <summary>Menu jest aktywne, jego tło zakrywa ekran i nie są otwarte ustawienia.</summary>
        bool MenuPelneZakryc()
        {
            if (menu.menuRoot == null || !menu.menuRoot.activeInHierarchy) return false;
            if (backdrop == null || !backdrop.activeInHierarchy) return false;
            if (RideOptionsScreen.AnyOpen || KadryOpcji.Trwaja) return false;
            return true;
        }

        Camera Swiat()
        {
            // The camera is cached until LateUpdate clears it during a new menu search.
            if (swiat == null && menu != null && menu.cameraRig != null) swiat = menu.cameraRig.GetComponent<Camera>();
            return swiat;
        }

        void Ustaw(bool off)
        {
            if (off)
            {
                var s = Swiat();
                if (s == null) return;
                if (!wylaczylem)
                {
                    // A world camera that someone else already disabled is left alone, so
                    // wylaczylem stays false and nothing is re-enabled later.
                    if (!s.enabled) return;
                    // The background camera is enabled before the world camera is switched off, so
                    // the screen keeps being cleared.
                    Tlo().enabled = true;
                    s.enabled = false;
                    wylaczylem = true;
                    wylaczen++;
                    wylaczonaOd = Time.unscaledTime;
                    logT = Time.unscaledTime + 600f;
                    Debug.Log("[menu] świat 3D pod menu wyłączony: kamera świata off, tło menu bez renderu świata" +
                        (BramevelPlatforma.Mobilna ? "" : QualitySettings.vSyncCount == 0
                            ? $", menu {KlatkiMenu} kl./s"
                            : ", VSync włączony"));
                }
                else if (s.enabled) s.enabled = false;   // ktoś przywrócił kamerę świata
                // HDR and post-processing are forced off again on every frame while the world is
                // off.
                if (tlo != null)
                {
                    if (tlo.allowHDR) tlo.allowHDR = false;
                    var ad = tlo.GetUniversalAdditionalCameraData();
                    if (ad != null && ad.renderPostProcessing) ad.renderPostProcessing = false;
                }
                // Bez VSync menu ogranicza liczbę klatek.
                if (!BramevelPlatforma.Mobilna && QualitySettings.vSyncCount == 0)
                {
                    if (Application.targetFrameRate != KlatkiMenu)
                        Application.targetFrameRate = KlatkiMenu;
                    klatki = true;
                }
                return;
            }
            // The world camera is restored and the finished span is added to wylaczonaS.
            if (wylaczylem)
            {
                wylaczylem = false;
                if (swiat != null) swiat.enabled = true;
                if (tlo != null) tlo.enabled = false;
                wylaczonaS += Time.unscaledTime - wylaczonaOd;
                Debug.Log($"[menu] świat 3D z powrotem po {Time.unscaledTime - wylaczonaOd:F0} s (kamera świata on)");
            }
            // The frame rate goes back to MainMenuController.ApplyFrameCap only if this component
            // changed it.
            if (klatki)
            {
                klatki = false;
                MainMenuController.ApplyFrameCap();
            }
        }

        /// <summary>Lekka kamera tła: czyści ekran jednolitym kolorem i nic nie renderuje.</summary>
        Camera Tlo()
        {
            // The camera is created once, survives scene loads, and starts disabled. A cullingMask
            // of 0 draws no layers, depth -100 renders it before other cameras, and only the
            // solid-colour clear remains.
            if (tlo != null) return tlo;
            var go = new GameObject("MenuTloCam") { hideFlags = HideFlags.DontSave };
            DontDestroyOnLoad(go);
            tlo = go.AddComponent<Camera>();
            tlo.clearFlags = CameraClearFlags.SolidColor;
            tlo.backgroundColor = new Color(0.02f, 0.05f, 0.11f, 1f);
            tlo.cullingMask = 0;
            tlo.depth = -100f;
            tlo.orthographic = true;
            tlo.nearClipPlane = 0.01f;
            tlo.farClipPlane = 1f;
            tlo.allowHDR = false;
            tlo.allowMSAA = false;
            tlo.useOcclusionCulling = false;
            var d = go.AddComponent<UniversalAdditionalCameraData>();
            d.renderPostProcessing = false;
            d.renderShadows = false;
            d.antialiasing = AntialiasingMode.None;
            d.requiresColorOption = CameraOverrideOption.Off;
            d.requiresDepthOption = CameraOverrideOption.Off;
            tlo.enabled = false;
            return tlo;
        }

        // -------------------------------------------------------------- czuwanie ----

        /// <summary>
        /// Wysyła stan czuwania do launchera po każdej zmianie, ponawiając co sekundę do skutku.
        /// </summary>
        void Czuwanie(bool on)
        {
            // On a state change, or on the first call, the sent flag and timer are reset so the
            // new state goes out immediately. The non-short-circuit check logs every change, but
            // the very first call logs only when on is true.
            if (on != czuwanie || !czuwanieZnane)
            {
                if (czuwanieZnane | on)
                    Debug.Log(on ? "[czuwanie] ekran nie gaśnie (jazda albo etap od wejścia do fali)"
                                 : "[czuwanie] ekran gaśnie jak zwykle (poza jazdą)");
                czuwanie = on; czuwanieZnane = true; czuwanieWyslane = false; wyslijT = 0;
            }
            if (czuwanieWyslane || Time.unscaledTime < wyslijT) return;
            wyslijT = Time.unscaledTime + 1f;
            var br = menu != null ? menu.bridge : null;
            // A missing or disconnected bridge, or a failed SendAwake, leaves the flag false, so
            // the send is retried a second later.
            czuwanieWyslane = br != null && br.Connected && br.SendAwake(on);
        }
        /// <summary>Wymusza ponowne wysłanie stanu czuwania do launchera.</summary>
        public static void PonowCzuwanie()
        {
            // The next LateUpdate then sends the current state again, regardless of earlier
            // success.
            if (inst != null) { inst.czuwanieWyslane = false; inst.wyslijT = 0; }
        }
    }

    /// <summary>Główna kamera świata: <c>Camera.main</c>, a bez niej kamera z <c>CameraRig</c>.</summary>
    public static class KameraSwiata
    {
        static Camera rigCam;
        public static Camera Glowna()
        {
            // Camera.main is preferred. The CameraRig search, which includes inactive objects,
            // runs only while no camera is cached.
            var c = Camera.main;
            if (c != null) return c;
            if (rigCam == null)
            {
                var r = Object.FindAnyObjectByType<CameraRig>(FindObjectsInactive.Include);
                if (r != null) rigCam = r.GetComponent<Camera>();
            }
            return rigCam;
        }
    }
}
