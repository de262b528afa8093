/*
 * Watches the bridge's auth messages and reacts when the server reports a lost token while the
 * user is not logged in. A static installer creates one persistent instance after scene load and
 * subscribes it in OnEnable. During a ride, when the HUD canvas is active, a non-interactive
 * banner fades in for 14 s and the message is parked in pending; Update passes it to Okienko once
 * the HUD is gone. Outside a ride, Okienko opens a countdown modal whose one-shot action relocks
 * the login gate with a note. Odliczanie is public and static, so other code can reuse the
 * countdown modal.
 */
using System;
using System.Collections;
using GarvoRia.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    // Strażnik sesji: gdy serwer odrzuci token, w trakcie jazdy pokazuje baner u góry ekranu,
    // a poza jazdą okienko z odliczaniem, po którym bramka logowania zamyka się ponownie.
    public class SesjaStraz : MonoBehaviour
    {
        public BridgeClient bridge;                 // Install podpina znaleziony BridgeClient
        Canvas canvas; CanvasGroup group;
        TMP_Text eyebrow, big, sub;
        /// <summary>
        /// Set on enable and cleared on disable; Odliczanie uses it to run the watcher coroutine
        /// when the given host cannot.
        /// </summary>
        static SesjaStraz inst;
        static readonly Color Alarm = new Color(1f, 0.451f, 0.349f);   // #FF7359

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // Installs nothing if a guard already exists, or if no BridgeClient is found, inactive
            // ones included.
            if (FindFirstObjectByType<SesjaStraz>() != null) return;
            var b = FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include);
            if (b == null) return;
            var go = new GameObject("GarvoRiaSesjaStraz");
            DontDestroyOnLoad(go);
            go.SetActive(false);                    // nieaktywny, żeby OnEnable ruszył dopiero z ustawionym bridge
            go.AddComponent<SesjaStraz>().bridge = b;
            go.SetActive(true);
        }
        void OnEnable()
        {
            inst = this;
            // OnDisable removes the same handler, so a disabled guard receives no messages.
            if (bridge != null) bridge.OnWpAuth += OnWpAuth;
        }
        void OnDisable()
        {
            if (bridge != null) bridge.OnWpAuth -= OnWpAuth;
            // Clears the static only when it still points here, so another instance's registration
            // is kept.
            if (inst == this) inst = null;
        }

        void OnWpAuth(BridgeMsg m)
        {
            // Acts only on a message that is non-null, lost and not logged; everything else is
            // ignored.
            if (m == null || !m.lost || m.logged) return;
            var gate = LoginGate.Current;
            // With no gate at all the flow continues; the countdown action later does nothing
            // because it also checks for a null gate.
            if (gate != null && !gate.Unlocked) return;   // bramka już blokuje
            if (InRide())
            {
                Debug.Log("[sesja] serwer odrzucił token w trakcie jazdy"
                    + (m.przejeta ? " (przejęta: " + m.przejetaGdzie + ")" : "")
                    + " — baner, jazda czeka na urządzeniu, okienko po powrocie do menu");
                Show(m);
                // A second message in the same ride overwrites pending and restarts the 14 s
                // banner, so only the latest message gets a modal after the ride.
                pending = m;
                return;
            }
            Okienko(m);
        }
        BridgeMsg pending = null;

        // jazda w toku ⇒ HUD na ekranie
        MainMenuController menu;
        bool InRide()
        {
            // The menu is cached and searched again only while null; a ride means its hudCanvas is
            // active.
            if (menu == null) menu = FindFirstObjectByType<MainMenuController>();
            return menu != null && menu.hudCanvas != null && menu.hudCanvas.activeSelf;
        }

        // ZALOGOWANO Z INNEGO URZĄDZENIA / HASŁO ZOSTAŁO ZMIENIONE / WYLOGOWANO — jednym okienkiem
        // z odliczaniem 5 s, potem bramka logowania.
        void Okienko(BridgeMsg m)
        {
            string title, body, note;
            // Three cases: takeover with a location, takeover without one (password changed, with
            // a default text when przejetaMsg is empty), and plain expiry. note is the text later
            // passed to Relock.
            if (m.przejeta && !string.IsNullOrEmpty(m.przejetaGdzie))
            {
                title = "ZALOGOWANO Z INNEGO URZĄDZENIA";
                body = "Zostałeś zalogowany z innego urządzenia: " + m.przejetaGdzie
                     + ".\nJeżeli to nie Ty, zmień swoje hasło na konto-zawodnika.example.";
                note = "Zostałeś zalogowany z innego urządzenia: " + m.przejetaGdzie + ". Jeżeli to nie Ty, zmień swoje hasło.";
            }
            else if (m.przejeta)
            {
                title = "HASŁO ZOSTAŁO ZMIENIONE";
                body = string.IsNullOrEmpty(m.przejetaMsg)
                     ? "Hasło do konta Ligi zostało zmienione. Zaloguj się ponownie." : m.przejetaMsg;
                note = body;
            }
            else
            {
                title = "WYLOGOWANO Z GARVORIA";
                body = "Sesja konta Ligi wygasła. Zaloguj się ponownie: "
                     + (DyscyplinaGry.Bieganie ? "biegi" : "jazdy") + " z tego urządzenia pójdą na konto po zalogowaniu.";
                note = "Sesja wygasła. Zaloguj się ponownie.";
            }
            Debug.Log("[sesja] okienko „" + title + "” — odliczanie 5 s, potem bramka logowania");
            Odliczanie(this, title, body, "WYLOGUJ", 5f, () =>
            {
                var gate = LoginGate.Current;
                if (gate != null) gate.Relock(note);
            });
        }

        // Okienko z odliczaniem i jednym przyciskiem. Akcja wykonuje się raz — po kliknięciu,
        // po odliczeniu albo gdy modal zniknie. Czuwanie biegnie na hoście, a gdy ten jest
        // wyłączony — na `inst`.
        public static void Odliczanie(MonoBehaviour host, string title, string body, string okLabel,
            float sec, Action akcja)
        {
            bool zrobione = false;
            // The zrobione flag makes whichever trigger comes first (button or closed modal) run
            // the action, and every later call a no-op. Exceptions from the action are logged, not
            // rethrown.
            Action raz = () =>
            {
                if (zrobione) return;
                zrobione = true;
                try { akcja?.Invoke(); }
                catch (Exception e) { Debug.LogError("[sesja] akcja okienka: " + e); }
            };
            // raz is handed to the modal as its button callback, and sec sets the countdown
            // length.
            var m = InfoModal.Show(title, body, null, null, okLabel, null, null, null, raz,
                null, sec, false);
            // If the host is inactive and inst is null, no watcher starts, and the action can only
            // run through the callback given to InfoModal.Show.
            if (host != null && host.isActiveAndEnabled) host.StartCoroutine(Czuwaj(m, raz));
            else if (inst != null) inst.StartCoroutine(Czuwaj(m, raz));
        }
        /// <summary>
        /// Polls once per frame until the modal compares equal to null, as a destroyed Unity object
        /// does, then calls raz. If the button already ran it, the flag stops a second run.
        /// </summary>
        static IEnumerator Czuwaj(InfoModal m, Action raz)
        {
            while (m != null) yield return null;
            raz();
        }

        // ------------------------------------------------------------------ baner
        float until = -1f;                          // pokazany, dopóki Time.unscaledTime < until

        void Build()
        {
            canvas = EventUi.MakeCanvas("SesjaStrazCanvas", 60, transform);
            // baner NIE przejmuje kliknięć — to komunikat, nie okno; nie blokuje przycisków spod spodu
            foreach (var r in canvas.GetComponentsInChildren<GraphicRaycaster>())
                r.enabled = false;
            var root = EventUi.Rect("Baner", canvas.transform);
            EventUi.Place(root, new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0, -110f), new Vector2(760, 118f));
            group = root.gameObject.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            // The group also stops blocking raycasts, matching the disabled raycasters above.
            group.blocksRaycasts = false;

            var card = EventUi.Card(root, "Bg", new Color(HudSkin.Navy2.r, HudSkin.Navy2.g, HudSkin.Navy2.b, .94f), 10f, false);
            EventUi.Stretch(card.rectTransform, 0f, 0f, 0f, 0f);
            var line = EventUi.Card(root, "Bar", Alarm, 10f, false);
            // A narrow 8-unit accent bar on the left edge, as tall as the 118-unit banner.
            EventUi.Place(line.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(10f, 0f), new Vector2(8f, 118f));
            eyebrow = EventUi.Text(root, "Eyebrow", "KONTO LIGI", 14f, Alarm, UiRuntimeFonts.DisplaySemi,
                                   TextAlignmentOptions.TopLeft, false);
            EventUi.TopLeft(eyebrow.rectTransform, 34f, 12f, 700f, 22f);
            eyebrow.characterSpacing = 1.5f;
            big = EventUi.Text(root, "Big", "WYLOGOWANO Z GARVORIA", 30f, HudSkin.TextHi, UiRuntimeFonts.Display,
                               TextAlignmentOptions.TopLeft, false);
            EventUi.TopLeft(big.rectTransform, 34f, 34f, 700f, 40f);
            // Auto-sizing between 18 and 30 lets the longer takeover title fit the 700-unit width.
            big.enableAutoSizing = true; big.fontSizeMin = 18f; big.fontSizeMax = 30f;
            sub = EventUi.Text(root, "Sub", "", 15f, HudSkin.Text2, UiRuntimeFonts.DisplaySemi,
                               TextAlignmentOptions.TopLeft, true);
            EventUi.TopLeft(sub.rectTransform, 34f, 74f, 700f, 40f);
        }

        // Jeden baner dla komunikatów sesji; m z przejętą sesją i miejscem zmienia nagłówek.
        void Show(BridgeMsg m = null)
        {
            // The canvas is built lazily on the first Show, so a guard that never shows a banner
            // creates no UI.
            if (canvas == null) Build();
            big.text = m != null && m.przejeta && !string.IsNullOrEmpty(m.przejetaGdzie)
                     ? "ZALOGOWANO NA INNYM URZĄDZENIU" : "WYLOGOWANO Z GARVORIA";
            sub.text = (DyscyplinaGry.Bieganie ? "Biegnij" : "Jedź") + " dalej: wynik zapisze się na tym urządzeniu "
                     + "i pójdzie na konto po ponownym zalogowaniu.";
            until = Time.unscaledTime + 14f;        // baner widoczny przez 14 s
        }

        void Update()
        {
            // token odrzucony w trakcie jazdy — okienko po powrocie do menu
            if (pending != null && !InRide())
            {
                // pending is cleared before Okienko is called, so the modal opens only once per
                // parked message.
                var m = pending; pending = null;
                Okienko(m);
            }
            // Before the first Show there is no group, so there is nothing to fade.
            if (group == null) return;
            float target = Time.unscaledTime < until ? 1f : 0f;
            // Fades in at 5 per second (0 to 1 in 0.2 s) and out at 2 per second (0.5 s), using
            // unscaled time so a zero timeScale does not freeze it. For example, with until = t +
            // 14 the target drops to 0 at t + 14, and alpha reaches 0 at t + 14.5.
            group.alpha = Mathf.MoveTowards(group.alpha, target, Time.unscaledDeltaTime * (target > 0f ? 5f : 2f));
        }
    }
}
