/*
 * Shows the start card for the next timed segment: distance or a countdown, the segment's facts,
 * and a START button that arms it. Each frame Update reads live.Next plus the 1.6 s flash window
 * opened by the RaceStarted event, and decides whether the card should show. When the new HUD is
 * active and RysujeNowyHud is set, DlaNowegoHudu only publishes the N* properties and keeps its
 * own canvas disabled. Otherwise Update builds the canvas lazily and fills it. Both paths share
 * lastDigit, which drives the countdown beeps. Both arm the segment on Enter, Space or gamepad
 * South through Press and live.ArmNext.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using UI = UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>Karta nowego odcinka: odległość lub odliczanie do startu i
    /// przycisk START. Stan bierze z <see cref="SegmentLive"/>; przy nowym
    /// HUD-zie tylko go wystawia, nie rysując własnej karty.</summary>
    public class SegPrompt : MonoBehaviour
    {
        /// <summary>
        /// Countdown digit for the new HUD: 1 to 5 during the countdown, -1 when there is none.
        /// </summary>
        public int NCyfra { get; private set; } = -1;
        /// <summary>
        /// Distance captured when a new segment or pass key appears, floored at 1 by Mathf.Max.
        /// </summary>
        public float NDystPoczatku { get; private set; } = 1f;

        /// <summary>
        /// Moves toward 1 at 6 per second and toward 0 at 3 per second, so a fade-in takes about
        /// 0.17 s and a fade-out about 0.33 s.
        /// </summary>
        public float NAlfa { get; private set; }
        public bool NBlysk { get; private set; }
        public float NBlyskOd => flashOd;
        public SegmentLive.Approach NNast { get; private set; }
        /// <summary>
        /// Time of the last digit change, including a change back to -1.
        /// </summary>
        public float NCyfraOd { get; private set; }

        /// <summary>
        /// Which alpha is read depends on the same HudNowy.Aktywny &amp;&amp; RysujeNowyHud test
        /// that Update uses to pick its path.
        /// </summary>
        public bool Visible =>
            HudNowy.Aktywny && RysujeNowyHud
                ? NAlfa > 0.05f
                : group != null && group.alpha > 0.05f;

        /// <summary>
        /// Must be assigned from outside; Update does nothing while this is null.
        /// </summary>
        public SegmentLive live;

        /// <summary>
        /// -1 means no countdown. It is reset when the card fully fades, so a countdown that
        /// reappears counts as a change and beeps again.
        /// </summary>
        int lastDigit = -1;
        /// <summary>
        /// Update treats now &lt; flashUntil as the START! window.
        /// </summary>
        float flashUntil = -1f;
        string flashName = "";
        string flashFacts = "";
        /// <summary>
        /// Starts far in the past, so the time since the flash is large and Promienie returns alpha
        /// 0 until a real start.
        /// </summary>
        float flashOd = -999f;
        float skokOd = -999f;
        /// <summary>
        /// Cleared on hide, so the next Ikona call counts as a change and replays the pop.
        /// </summary>
        string ikonaTeraz = "";
        /// <summary>
        /// Segment id plus pass number; a new value resets NDystPoczatku.
        /// </summary>
        string nKlucz = "";

        /// <summary>
        /// Preferred card width; Update narrows it to the canvas width minus 32.
        /// </summary>
        public const float W = 720f;
        public const float H = 124f;
        /// <summary>
        /// Left edge of the text column, to the right of the icon area.
        /// </summary>
        const float TekstX = 140f;

        Canvas canvas;
        RectTransform card, ikona;
        CanvasGroup group;
        UiSlantRect pas, klocek;
        TMP_Text eyebrow, title, facts, dystans, cyfra, keyHint;
        KomunikatGrafika promienie, stoper, flaga;
        UI.Button btn;
        /// <summary>
        /// Starts true while Build calls Uloz(false), so that first call passes the early return
        /// and lays out the text rects.
        /// </summary>
        bool ulozonyZPrzyciskiem = true;

        /// <summary>
        /// Called lazily from Update, only when the card is first needed. Group alpha starts at 0,
        /// so the card fades in.
        /// </summary>
        void Build()
        {
            canvas = EventUi.MakeCanvas("OdcinkiStartCanvas", 33 + SegToast.SortBoost, transform);
            card = EventUi.Rect("Karta", canvas.transform);
            group = card.gameObject.AddComponent<CanvasGroup>();
            group.alpha = 0f;

            // Promienie za kartą.
            promienie = Komunikaty.Grafika(card, "Promienie", 82f, 62f, 440f, 440f);
            promienie.Ustaw(KomunikatGrafika.Ksztalt.Promienie, new Color(HudSkin.Lime.r, HudSkin.Lime.g, HudSkin.Lime.b, 0.6f), HudSkin.Lime, HudSkin.Lime);
            // Rays stay invisible until Promienie sets an alpha after a start.
            promienie.canvasRenderer.SetAlpha(0f);

            var bg = EventUi.Card(card, "Bg", new Color(HudSkin.Navy2.r, HudSkin.Navy2.g, HudSkin.Navy2.b, 0.94f), 10f, true);
            EventUi.Stretch(bg.rectTransform, 0f, 0f, 0f, 0f);

            pas = EventUi.Card(card, "Pas", HudSkin.Lime, 10f, false);
            pas.maxSkew = 40f;
            // Accent stripe along the left edge at full card height; its colour follows the armed
            // state.
            EventUi.Place(pas.rectTransform, Vector2.zero, Vector2.zero,
                new Vector2(9f, 0f), new Vector2(11f, H));

            // Ikona: odległość, cyfra odliczania, stoper albo flaga - w jednym
            // miejscu, widoczna jedna naraz.
            ikona = EventUi.Rect("Ikona", card);
            Komunikaty.W(ikona, 82f, 62f, 84f, 80f);
            dystans = EventUi.Text(ikona, "Dystans", "", 30f, HudSkin.Lime,
                UiRuntimeFonts.Display, TextAlignmentOptions.Center);
            EventUi.TopLeft(dystans.rectTransform, -10f, 8f, 104f, 64f);
            dystans.fontStyle = FontStyles.Italic;
            dystans.lineSpacing = -20f; // między cyfrą a "M" nie zostaje miejsca na osobną linię
            // Block behind the countdown digit; Ikona recolours it.
            klocek = EventUi.Card(ikona, "Klocek", HudSkin.Lime, 10f, false);
            klocek.maxSkew = 20f;
            Komunikaty.W(klocek.rectTransform, 42f, 40f, 64f, 64f);
            cyfra = EventUi.Text(klocek.rectTransform, "Cyfra", "", 46f, HudSkin.Ink,
                UiRuntimeFonts.Display, TextAlignmentOptions.Center);
            EventUi.Stretch(cyfra.rectTransform, 0f, 0f, 0f, 0f);
            cyfra.fontStyle = FontStyles.Italic;
            stoper = Komunikaty.Grafika(ikona, "Stoper", 42f, 40f, 64f, 64f);
            stoper.Ustaw(KomunikatGrafika.Ksztalt.Stoper, HudSkin.Lime, HudSkin.TextHi, HudSkin.Lime);
            flaga = Komunikaty.Grafika(ikona, "Flaga", 42f, 40f, 62f, 62f);
            flaga.Ustaw(KomunikatGrafika.Ksztalt.Flaga, HudSkin.Lime, HudSkin.Lime,
                new Color(HudSkin.Ink.r, HudSkin.Ink.g, HudSkin.Ink.b, 0.35f));

            // Text rects are positioned by Uloz, not here.
            eyebrow = EventUi.Ellipsis(EventUi.Text(card, "Eyebrow", "", 14f, HudSkin.Lime,
                UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.TopLeft));
            eyebrow.characterSpacing = 1.5f;
            title = EventUi.Ellipsis(EventUi.Text(card, "Tytul", "", 30f, HudSkin.TextHi,
                UiRuntimeFonts.Display, TextAlignmentOptions.TopLeft));
            title.fontStyle = FontStyles.Italic;
            Komunikaty.Dopasuj(title, 30f);
            facts = EventUi.Ellipsis(EventUi.Text(card, "Fakty", "", 14f, HudSkin.Text2,
                UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.TopLeft));
            facts.characterSpacing = 1f;
            keyHint = EventUi.Text(card, "Klawisz", "", 11f, HudSkin.Muted,
                UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.TopRight);
            EventUi.TopLeft(keyHint.rectTransform, 488f, 16f, 210f, 14f);
            keyHint.characterSpacing = 1.2f;

            // Clicking it runs the same Press used by the keyboard and gamepad.
            btn = EventUi.Button(card, "Start", "START",
                EventUi.BtnStyle.Primary, Press, out _, 20f, 12f);
            EventUi.Place((RectTransform)btn.transform, new Vector2(1f, 0f), new Vector2(1f, 0f),
                new Vector2(-22f, 12f), new Vector2(190f, 44f));

            Uloz(false);
        }

        /// <summary>Szerokość tekstu od TekstX: gdy wisi przycisk, tekst kończy
        /// się przed nim.</summary>
        void Uloz(bool zPrzyciskiem)
        {
            // Repositions only on a switch, so per-frame calls are cheap.
            if (zPrzyciskiem == ulozonyZPrzyciskiem) return;
            ulozonyZPrzyciskiem = zPrzyciskiem;
            // Text width is 580 - 236 = 344 with the button and 580 - 34 = 546 without it.
            float x = 580f - (zPrzyciskiem ? 236f : 34f);
            EventUi.TopLeft(eyebrow.rectTransform, TekstX, 16f, x, 20f);
            EventUi.TopLeft(title.rectTransform, TekstX, 38f, x, 42f);
            EventUi.TopLeft(facts.rectTransform, TekstX, 88f, x, 22f);
        }

        /// <summary>
        /// Exactly one of the four icons is active. Any other name hides them all. SetActive is
        /// called only when state differs, because this runs every frame.
        /// </summary>
        void Ikona(string jaka, Color kol)
        {
            // A change of icon restarts the pop timer that scales the non-distance icons.
            if (jaka != ikonaTeraz) { ikonaTeraz = jaka; skokOd = Time.unscaledTime; }
            if (dystans.gameObject.activeSelf != (jaka == "dystans")) dystans.gameObject.SetActive(jaka == "dystans");
            if (klocek.gameObject.activeSelf != (jaka == "cyfra")) klocek.gameObject.SetActive(jaka == "cyfra");
            if (stoper.gameObject.activeSelf != (jaka == "stoper")) stoper.gameObject.SetActive(jaka == "stoper");
            if (flaga.gameObject.activeSelf != (jaka == "flaga")) flaga.gameObject.SetActive(jaka == "flaga");
            if (jaka == "dystans") dystans.color = kol;
            else if (jaka == "cyfra") klocek.color = kol;
            // Dystans stoi w miejscu; pozostałe ikony wskakują ze skokiem skali.
            float z = jaka == "dystans" ? 1f : Komunikaty.K(Time.unscaledTime - skokOd, 0f, .2f, .16f, 1.22f, .28f, 1f);
            ikona.localScale = new Vector3(z, z, 1f);
        }

        /// <summary>
        /// u is seconds since flashOd. Outside 0 to 1.2 s the alpha is 0 and scale and rotation are
        /// left untouched.
        /// </summary>
        void Promienie(float u)
        {
            // Błysk promieni po starcie: widoczne tylko w pierwszych 1,2 s.
            float al = u < 0f || u > 1.2f ? 0f : Komunikaty.K(u, 0f, 0f, .10f, .90f, .60f, .55f, 1.2f, 0f);
            promienie.canvasRenderer.SetAlpha(al);
            if (al <= 0f) return;
            float s = Komunikaty.K(u, 0f, .55f, .35f, 1.10f, 1.20f, 1.30f);
            promienie.rectTransform.localScale = new Vector3(s, s, 1f);
            // Rotates -40 degrees per second, reaching -48 degrees at u = 1.2.
            promienie.rectTransform.localEulerAngles = new Vector3(0f, 0f, -40f * u);
        }

        /// <summary>
        /// The static event is subscribed only while enabled; OnDisable removes the handler again.
        /// </summary>
        void OnEnable() { SegmentLive.RaceStarted += OnRaceStarted; }
        void OnDisable() { SegmentLive.RaceStarted -= OnRaceStarted; }
        /// <summary>
        /// Opens a 1.6 s flash window. A null segment gives an empty name, and then the facts line
        /// drops the separator.
        /// </summary>
        void OnRaceStarted(SegDto s)
        {
            flashUntil = Time.unscaledTime + 1.6f;
            flashOd = Time.unscaledTime;
            flashName = (s != null ? (s.name ?? "") : "").ToUpperInvariant();
            flashFacts = SegmentLive.RecordLine(s);
            EventUi.Beep(true);
        }

        public void Press()
        {
            // Beeps only when ArmNext reports success.
            if (live != null && live.ArmNext()) EventUi.Beep(false);
        }

        public static bool RysujeNowyHud;
        // Podgląd karty bez jazdy: ustawione pola wymuszają stały widok.
        public static SegmentLive.Approach DebugNast;
        public static bool DebugBlysk;
        public static int DebugCyfra = -1;
        /// <summary>
        /// DebugCyfra alone does not switch debug on; DebugBlysk or a DebugNast segment is needed.
        /// </summary>
        static bool DebugOn => DebugBlysk || DebugNast.seg != null;

        /// <summary>
        /// Cached lookups. While one is still null, each OverlayOpen call repeats the
        /// FindFirstObjectByType search, inactive objects included.
        /// </summary>
        HudV3Controller hud;
        MainMenuController mainMenu;

        // Otwarta nakładka lub menu przejmuje klawisze - karta ich wtedy nie czyta.
        bool OverlayOpen()
        {
            // Static flags are checked first, before any scene search.
            if (InfoModal.AnyOpen || EventBoardPanel.AnyOpen || SegmentsScreen.AnyOpen)
                return true;
            if (hud == null) hud = FindFirstObjectByType<HudV3Controller>(FindObjectsInactive.Include);
            if (hud != null && hud.menuPanel != null && hud.menuPanel.activeInHierarchy)
                return true;
            if (mainMenu == null) mainMenu = FindFirstObjectByType<MainMenuController>(FindObjectsInactive.Include);
            return mainMenu != null && mainMenu.menuRoot != null && mainMenu.menuRoot.activeInHierarchy;
        }

        /// <summary>
        /// Mirrors Update's state logic but writes the N* properties instead of widgets.
        /// </summary>
        void DlaNowegoHudu(bool show, bool flash, SegmentLive.Approach n)
        {
            // Własna karta nie rysuje się przy nowym HUD-zie.
            if (canvas != null && canvas.enabled) canvas.enabled = false;
            // Debug preview fixes the values: flash 0.7 s ago, digit changed 1 s ago, start
            // distance 200.
            if (DebugOn)
            {
                NAlfa = 1f;
                NBlysk = DebugBlysk;
                flashOd = Time.unscaledTime - 0.7f;
                NNast = DebugNast;
                NDystPoczatku = 200f;
                NCyfra = DebugCyfra;
                NCyfraOd = Time.unscaledTime - 1f;
                return;
            }
            float dt = Time.unscaledDeltaTime;
            NAlfa = Mathf.MoveTowards(NAlfa, show ? 1f : 0f, dt * (show ? 6f : 3f));
            // Fully faded: clears digit, key and flash so the next appearance starts fresh.
            if (NAlfa <= 0.001f)
            {
                lastDigit = -1;
                NCyfra = -1;
                nKlucz = "";
                NBlysk = false;
                return;
            }
            // While fading out, the last values stay put.
            if (!show) return;
            NBlysk = flash;
            // During the flash, NNast and the digit are not updated.
            if (flash) return;
            if (!n.armed && !OverlayOpen())
            {
                var es = EventSystem.current;
                if (es != null && es.currentSelectedGameObject != null) es.SetSelectedGameObject(null);
                if (KeyPressed()) Press();
            }
            NNast = n;
            // A second pass of the same lap segment gives a new key, which resets the distance
            // baseline.
            var klucz = n.seg.id + "|" + n.pass;
            if (klucz != nKlucz) { nKlucz = klucz; NDystPoczatku = Mathf.Max(1f, n.distM); }
            // Example: eta 5.3 gives ceil 6, clamped to 5; eta 0.2 gives 1; eta -0.4 gives ceil 0,
            // clamped to 1.
            int cyfra = !n.started && n.etaS <= 5.5f
                ? Mathf.Clamp(Mathf.CeilToInt(n.etaS), 1, 5) : -1;
            if (cyfra != lastDigit) NCyfraOd = Time.unscaledTime;
            // Beeps only when armed, and only on a change into 3, 2 or 1.
            if (n.armed && cyfra != lastDigit && cyfra >= 1 && cyfra <= 3) EventUi.Beep(false);
            lastDigit = cyfra;
            NCyfra = cyfra;
        }

        void Update()
        {
            if (live == null) return;
            var next = live.Next;
            float now = Time.unscaledTime;
            bool flash = now < flashUntil;
            // show needs fresh telemetry, segments enabled, a next segment or an active flash, the
            // HUD on, and no centre message.
            bool show = SegPace.RideOn(live) && SegmentLive.Enabled &&
                        ((next.on && next.seg != null) || flash) && !HudV3Controller.BezHud &&
                        // Gdy na środku ekranu stoi komunikat, karta się chowa.
                        !Komunikaty.SrodekWidac;

            if (HudNowy.Aktywny && RysujeNowyHud)
            {
                // DebugOn forces the card on even when show is false.
                DlaNowegoHudu(show || DebugOn, flash, next);
                return;
            }
            // No canvas exists until the card first needs to show.
            if (canvas == null)
            {
                if (!show) return;
                Build();
            }
            // Turns the canvas back on after the new-HUD path disabled it.
            if (!canvas.enabled) canvas.enabled = true;

            float dtT = Time.unscaledDeltaTime;
            group.alpha = Mathf.MoveTowards(group.alpha, show ? 1f : 0f, dtT * (show ? 6f : 3f));
            // Only a showing card takes clicks, so a fading one does not block the UI.
            group.blocksRaycasts = show;

            // Fully hidden: resets the countdown and icon state and hides the rays.
            if (group.alpha <= 0.001f)
            {
                lastDigit = -1;
                ikonaTeraz = "";
                promienie.canvasRenderer.SetAlpha(0f);
                return;
            }

            // Karta stoi pod stripem; gdy widać toast albo kartę komunikatu,
            // zjeżdża niżej.
            float bazaGora = 230f + SegUi.Shift() + 14f
                           + EventUi.SafeInsets().y;
            // Pushes the card down by the toast height plus 12.
            if (live.Toast.IsShowing || Komunikaty.KartaWidac)
                bazaGora += SegPanele.ToastH + 12f;

            Vector2 cs = EventUi.CanvasSize();
            float w = Mathf.Min(W, cs.x - 32f);
            // Cubic ease-out of alpha. At alpha 0.5, e = 0.875, so the drop-in offset is 0.125 ×
            // 26 = 3.25.
            float e = 1f - Mathf.Pow(1f - group.alpha, 3f);
            // Wjazd z góry przy pokazaniu, lekkie uniesienie przy chowaniu.
            float przesunY = show ? (1f - e) * 26f : (1f - group.alpha) * 10f;
            EventUi.Place(card, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -(bazaGora) + przesunY), new Vector2(w, H));
            // Base panel scale times a curve of the time since the flash.
            float skala = SegPanele.Skala * Komunikaty.K(now - flashOd, 0f, 1f, .12f, 1.05f, .34f, 1f);
            // Writes the transform only when the scale changes by more than 0.001.
            if (Mathf.Abs(card.localScale.x - skala) > .001f) card.localScale = new Vector3(skala, skala, 1f);
            // Rays keep animating while the card fades out.
            Promienie(now - flashOd);
            // While hiding, the content stays as it was.
            if (!show) return;

            // Flash state: fixed START! text, button hidden, stopwatch icon.
            if (flash)
            {
                eyebrow.text = "ODCINEK NA CZAS";
                eyebrow.color = HudSkin.Lime;
                title.text = "START!";
                title.color = HudSkin.Lime;
                facts.text = flashName + (flashName.Length > 0 && flashFacts.Length > 0 ? " · " : "") + flashFacts;
                keyHint.text = "";
                pas.color = HudSkin.Lime;
                if (btn.gameObject.activeSelf) btn.gameObject.SetActive(false);
                Uloz(false);
                Ikona("stoper", HudSkin.Lime);
                return;
            }

            // Bez otwartej nakładki Enter, spacja lub przycisk pada uzbraja
            // odcinek; zaznaczenie UI jest zdejmowane, żeby klawisz nie kliknął
            // czegoś innego.
            if (!next.armed && !OverlayOpen())
            {
                var es = EventSystem.current;
                if (es != null && es.currentSelectedGameObject != null) es.SetSelectedGameObject(null);
                if (KeyPressed()) Press();
            }
            // Not null here: show is true and the flash has returned, so next.on with a segment
            // must hold.
            var seg = next.seg;
            var accent = next.armed ? HudSkin.Lime : HudSkin.Text2;
            eyebrow.text = Odcinki.TypeLabel(seg.type) + " · " + Odcinki.Facts(seg);
            eyebrow.color = HudSkin.Lime;
            // Only laps with pass > 0 get a suffix. Pass 1 shows "2. OKR.".
            title.text = (seg.name ?? "").ToUpperInvariant() +
                         (seg.type == "lap" && next.pass > 0 ? " · " + (next.pass + 1) + ". OKR." : "");
            title.color = HudSkin.TextHi;
            int digit = -1;
            if (next.started)
            {
                // Linia startu już minięta: tuż przy niej gracz jeszcze zdąży
                // uzbroić, dalej pokazujemy, ile zostało do startu.
                bool poniza = Mathf.Abs(next.distM) < 2f;
                // Example: distM = -10 gives 25 - 10 = 15 M. The value is floored at 0.
                facts.text = poniza
                    ? "NA CZAS? KLIKNIJ START, ZANIM RUSZYSZ · " + SegmentLive.RecordLine(seg)
                    : "JEDZIESZ JUŻ ODCINEK · START JESZCZE " +
                      Mathf.Max(0, Mathf.RoundToInt(25f + next.distM)) + " M";
                Ikona("flaga", HudSkin.Lime);
            }
            else
            {
                facts.text = SegmentLive.RecordLine(seg);
                // Within 5.5 s the countdown replaces the distance, with the same digit rule as
                // DlaNowegoHudu.
                if (next.etaS <= 5.5f)
                {
                    digit = Mathf.Clamp(Mathf.CeilToInt(next.etaS), 1, 5);
                    // A new digit restarts the pop and sets the text once, not every frame.
                    if (digit != lastDigit)
                    {
                        skokOd = now;
                        cyfra.text = digit.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                    Ikona("cyfra", accent);
                }
                else
                {
                    // Rounded to the nearest 10 m, minimum 10. For example, 137 m gives 13.7,
                    // which rounds to 14 and shows 140; 3 m shows 10.
                    dystans.text = (Mathf.Max(10, Mathf.RoundToInt(next.distM / 10f) * 10)).ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n<size=45%>M</size>";
                    Ikona("dystans", next.armed ? HudSkin.Lime : HudSkin.TextHi);
                }
            }

            // The flag and distance branches leave digit at -1, so a countdown that returns counts
            // as a change.
            if (next.armed && digit != lastDigit && digit >= 1 && digit <= 3) EventUi.Beep(false);
            lastDigit = digit;
            pas.color = accent;
            // The button and key hint show only until the segment is armed. Uloz narrows the text
            // while the button is there.
            bool needPressButton = !next.armed;
            if (btn.gameObject.activeSelf != needPressButton) btn.gameObject.SetActive(needPressButton);
            Uloz(needPressButton);
            keyHint.text = next.armed ? "" : "ENTER · SPACJA";
            keyHint.color = HudSkin.Muted;
        }

        /// <summary>
        /// Reads this frame's Enter, numpad Enter and Space, or gamepad South. A missing keyboard
        /// or gamepad is skipped.
        /// </summary>
        static bool KeyPressed()
        {
            var k = UnityEngine.InputSystem.Keyboard.current;
            if (k != null && (k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame || k.spaceKey.wasPressedThisFrame)) return true;
            var g = UnityEngine.InputSystem.Gamepad.current;
            if (g != null && g.buttonSouth.wasPressedThisFrame) return true;
            return false;
        }
    }
}
