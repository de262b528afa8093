using UnityEngine;
using UnityEngine.InputSystem;

namespace GarvoRia
{
    /// <summary>
    /// 5 min bez ruchu w menu → sesja gry na serwerze zwalniana, karty bez odpytywania.
    /// Ruch myszy/klawisz/dotyk w menu albo jazda: puls i miejsce gry wracają.
    /// </summary>
    public class BezczynnoscMenu : MonoBehaviour
    {
        /// <summary>Tyle sekund bez wejścia ze sprzętu → bezczynność.</summary>
        public const float IdleSec = 300f;          // 5 min

        /// <summary>Czy menu jest teraz bezczynne.</summary>
        public static bool Idle { get; private set; }

        public BridgeClient bridge;

        MainMenuController menu;                    // HUD = jesteśmy już w grze: jazda nie jest „bezczynnością”
        float lastActive;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // Installed once after the first scene loads; if no bridge exists at that moment, idle
            // tracking is never set up.
            if (FindFirstObjectByType<BezczynnoscMenu>() != null) return;
            var b = FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include);
            if (b == null) return;                  // bez mostka bezczynność nie ma nic do zwolnienia
            var go = new GameObject("GarvoRiaBezczynnosc");
            DontDestroyOnLoad(go);
            go.AddComponent<BezczynnoscMenu>().bridge = b;
        }

        void Start() => lastActive = Time.unscaledTime;

        void Update()
        {
            // Any input or a busy state resets the timer; the idle state is left immediately, but
            // entered only once after a full IdleSec of quiet.
            if (AnyInput() || Busy())
            {
                // Unscaled time keeps the timeout running even when the game time scale is paused.
                lastActive = Time.unscaledTime;
                if (Idle) Set(false);
            }
            else if (!Idle && Time.unscaledTime - lastActive >= IdleSec)
                Set(true);
        }

        /// <summary>Okno logowania, HUD gry albo jazda — to nie jest bezczynność w menu.</summary>
        bool Busy()
        {
            var gate = LoginGate.Current;          // okno logowania/rejestracji
            if (gate != null && !gate.Unlocked) return true;
            // The menu reference is looked up lazily and re-found after being destroyed.
            if (menu == null) menu = FindFirstObjectByType<MainMenuController>();
            if (menu != null && menu.hudCanvas != null && menu.hudCanvas.activeSelf) return true;
            if (EventRun.InRide) return true;      // w jeździe
            return false;
        }

        static bool AnyInput()
        {
            var k = Keyboard.current;
            if (k != null && k.anyKey.isPressed) return true;
            var m = Mouse.current;
            // Small thresholds ignore sensor jitter, so only real mouse movement or scrolling
            // counts.
            if (m != null && (m.delta.ReadValue().sqrMagnitude > 0.01f || m.scroll.ReadValue().sqrMagnitude > 0.01f
                || m.leftButton.isPressed || m.rightButton.isPressed)) return true;
            var t = Touchscreen.current;
            if (t != null && t.primaryTouch.press.isPressed) return true;
            return false;
        }

        void Set(bool on)
        {
            Idle = on;
            // Set is called only on a state change, so the server is told once per transition.
            EventsClient.PauseIdle = on;
            if (bridge != null) bridge.SendWpIdle(on);
            Debug.Log(on ? "[sesja] " + Mathf.RoundToInt(IdleSec / 60f) + " min bez ruchu w menu — sesja gry zwolniona na serwerze, bez pulsu i odpytywania"
                         : "[sesja] ruch w menu — puls i miejsce gry z powrotem");
        }
    }
}
