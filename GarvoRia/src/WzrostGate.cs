/*
 * Runs a two-step modal that records the player's height in centimetres. Show closes any open gate
 * and info modals, builds the canvas and subscribes to the bridge's height reply, and the static
 * current tracks the single open instance. Step one accepts an integer within the allowed range.
 * Step two shows that value and, on confirmation, sends it through the bridge and starts a timeout
 * that Update checks. OnWpHeight handles the reply: a failure becomes a message and the buttons
 * are enabled again, while success stores the account height locally, closes the window and then
 * calls onDone, with an extra notice first if the account already held a different height.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using GarvoRia.Core;

namespace GarvoRia
{
    /// <summary>
    ///     Okno "PODAJ WZROST" – zapis wzrostu na koncie Ligi w dwóch krokach: wpis i
    ///     potwierdzenie. Od wzrostu liczy się opór powietrza; po zapisaniu poprawkę
    ///     robi tylko Bramevel na prośbę wysłaną mailem.
    /// </summary>
    public class WzrostGate : MonoBehaviour
    {
        public const int Sort = 4076;
        private const float OdpowiedzSec = 20f;
        private const string Mail = "kontakt@wsparcie-jazdy.example";

        /// <summary>
        /// The open instance, cleared by Close or OnDestroy. AnyOpen and CloseAll rely on it.
        /// </summary>
        private static WzrostGate current;
        private BridgeClient bridge;
        private Action onDone;

        private RectTransform card;
        private TMP_Text titleT, hintT, warnT, errT, okLabel, backLabel;
        private TMP_InputField input;
        private Button okBtn, backBtn;
        /// <summary>
        /// W is the card width in canvas units and fz is the readable-scale factor from
        /// EventUi.Readable, used to convert screen sizes.
        /// </summary>
        private float W, fz;
        private int potwierdz;     // 0 = krok 1 (wzrost), >0 = krok 2 (to co wpisane)
        /// <summary>
        /// Unscaled time the save request was sent, with -1 meaning none is in flight. Ok, Back,
        /// Update and OnWpHeight all check it, so a save cannot be resent or undone while pending,
        /// and a reply that arrives after the timeout is ignored.
        /// </summary>
        private float czekaOd = -1f;
        private bool closing;

        public static bool AnyOpen => current != null;

        public static void CloseAll() { if (current != null) current.Close(); }

        public static WzrostGate Show(BridgeClient bridge, Action onDone)
        {
            // Okno wzrostu ma pierwszeństwo przed oknami informacyjnymi.
            CloseAll();
            InfoModal.CloseAll();
            var go = new GameObject("WzrostGate", typeof(RectTransform));
            var g = go.AddComponent<WzrostGate>();
            current = g;
            g.bridge = bridge;
            g.onDone = onDone;
            g.Build();
            // OnDestroy removes this handler, so the bridge keeps no reference to a destroyed
            // window.
            if (bridge != null) bridge.OnWpHeight += g.OnWpHeight;
            Debug.Log("[wzrost] okno PODAJ WZROST (konto bez wzrostu, a WP mówi, że wzrost obowiązuje)");
            return g;
        }

        void OnDestroy()
        {
            if (bridge != null) bridge.OnWpHeight -= OnWpHeight;
            if (current == this) current = null;
        }

        void Build()
        {
            var canvas = EventUi.MakeCanvas("WzrostCanvas", Sort, transform);
            fz = EventUi.Readable(canvas);
            EventUi.Fill(canvas.transform, "Scrim", HudSkin.ModalBg, true);
            // The card fills the canvas width minus 48 units of margin, capped at 700. For
            // example, a 600-wide canvas at fz 1 gives 552.
            W = Mathf.Min(700f, EventUi.CanvasSize().x / fz - 48f);
            card = EventUi.Card(canvas.transform, "Card", HudSkin.Navy2).rectTransform;

            titleT = EventUi.Text(card, "Title", "", 28f, HudSkin.TextHi, UiRuntimeFonts.Display,
                TextAlignmentOptions.TopLeft);
            hintT = EventUi.Text(card, "Hint", "", 17f, HudSkin.Text2, UiRuntimeFonts.Body,
                TextAlignmentOptions.TopLeft);
            warnT = EventUi.Text(card, "Warn", "", 16f, HudSkin.Lime, UiRuntimeFonts.Bold,
                TextAlignmentOptions.TopLeft);
            input = MakeInput(card);
            errT = EventUi.Text(card, "Err", "", 15f, HudSkin.Red, UiRuntimeFonts.Bold,
                TextAlignmentOptions.TopLeft);

            // DALEJ po prawej, ANULUJ po lewej.
            okBtn = EventUi.Button(card, "BtnOk", "DALEJ", EventUi.BtnStyle.Primary, Ok, out okLabel);
            backBtn = EventUi.Button(card, "BtnBack", "ANULUJ", EventUi.BtnStyle.Ghost, Back, out backLabel);
            // Builds the step-one layout without grabbing focus, because Start handles focus once
            // the object is live.
            Krok1(false);
        }

        TMP_InputField MakeInput(Transform parent)
        {
            var go = new GameObject("Input",
                typeof(RectTransform), typeof(Image), typeof(TMP_InputField));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            go.GetComponent<Image>().color = HudSkin.Navy3;

            // Obszar tekstu z miejscem z prawej na znak "cm".
            var viewport = new GameObject("Text Area", typeof(RectTransform), typeof(RectMask2D));
            viewport.transform.SetParent(rt, false);
            var vrt = (RectTransform)viewport.transform;
            vrt.anchorMin = Vector2.zero;
            vrt.anchorMax = Vector2.one;
            vrt.offsetMin = new Vector2(20f, 8f);
            // The right inset of 70 leaves room for the "cm" label, which is a child of the field
            // rather than of the masked text area.
            vrt.offsetMax = new Vector2(-70f, -8f);

            TMP_Text MakeText(string n, string txt, Color c)
            {
                var t = EventUi.Text(vrt, n, txt, 26f, c, UiRuntimeFonts.Bold, TextAlignmentOptions.Left, false);
                EventUi.Stretch(t.rectTransform, 0f, 0f, 0f, 0f);
                t.characterSpacing = 2f;
                return t;
            }
            var txt = MakeText("Text", "", HudSkin.TextHi);
            var ph = MakeText("Placeholder", "np. 182", HudSkin.Muted);
            EventUi.Stretch(EventUi.Text(rt, "Unit", "cm", 22f, HudSkin.Muted, UiRuntimeFonts.Bold,
                TextAlignmentOptions.Right, false).rectTransform, 0f, 0f, 20f, 0f);

            var f = go.GetComponent<TMP_InputField>();
            f.textViewport = vrt;
            f.textComponent = txt;
            f.placeholder = ph;
            f.customCaretColor = true;
            f.caretColor = HudSkin.Blue;
            f.caretWidth = 2;
            f.selectionColor = new Color(HudSkin.Blue.r, HudSkin.Blue.g, HudSkin.Blue.b, 0.35f);
            f.contentType = TMP_InputField.ContentType.IntegerNumber;
            f.lineType = TMP_InputField.LineType.SingleLine;
            // Together with IntegerNumber, three characters limit entry to whole numbers of at
            // most three digits.
            f.characterLimit = 3;
            f.onSubmit.AddListener(_ => Ok());
            // Typing clears a shown error and lays the card out again so the error row collapses.
            // If no error is shown, nothing happens.
            f.onValueChanged.AddListener(_ => { if (errT != null && errT.text.Length > 0) { errT.text = ""; Uloz(); } });
            return f;
        }

        void Start()
        {
            if (UiCzytelnosc.Mobile) return;   // na telefonie klawiatura systemowa wyskakuje sama
            if (input != null && input.gameObject.activeSelf) { input.Select(); input.ActivateInputField(); }
        }

        void Update()
        {
            // Uses unscaled time so a paused or slowed game still times out after 20 seconds.
            if (czekaOd >= 0f && Time.unscaledTime - czekaOd > OdpowiedzSec)
            {
                Debug.LogWarning("[wzrost] brak odpowiedzi na zapis wzrostu po " + OdpowiedzSec + " s");
                // Gotowy resets czekaOd, which stops this check from firing again.
                Gotowy("Brak odpowiedzi z serwera Ligi. Sprawdź internet i spróbuj jeszcze raz.");
            }
        }

        // Krok 1: wpis wzrostu.
        void Krok1(bool fokus)
        {
            potwierdz = 0;
            titleT.text = "PODAJ WZROST";
            string info = RideConfig.WzrostInfo;
            if (!string.IsNullOrEmpty(info))
            {
                hintT.text = info;
                warnT.text = "";
            }
            else
            {
                hintT.text = "Od wzrostu i wagi zależy Twój opór powietrza w każdej jeździe w GarvoRia, "
                           + "tak jak na szosie. Wzrost podajesz raz, zgodnie z prawdą (pomiar bez butów). "
                           + "Po zapisaniu jest zamrożony: nie zmienisz go sam ani w grze, ani na stronie.";
                warnT.text = "W wyścigach Bramevel może poprosić o nagranie pomiaru. Wzrost zaniżony "
                           + "o więcej niż 2 cm = dyskwalifikacja ze wszystkich wyścigów od etapu 5, także wstecz.";
            }
            input.gameObject.SetActive(true);
            okLabel.text = "DALEJ";
            backLabel.text = "ANULUJ";
            EventUi.Restyle(okBtn, EventUi.BtnStyle.Primary, true);
            Uloz();
            if (fokus) { input.Select(); input.ActivateInputField(); }
        }

        // Krok 2: gracz widzi, co zaraz zostanie zapisane.
        void Krok2(int cm)
        {
            potwierdz = cm;
            titleT.text = "TO TWÓJ WZROST?";
            hintT.text = cm + " cm zostanie na Twoim koncie na stałe i od niego liczymy opór powietrza. "
                       + "Pomyłkę poprawi tylko Bramevel, na prośbę wysłaną na " + Mail + ".";
            warnT.text = "";
            input.DeactivateInputField(false);
            input.gameObject.SetActive(false);
            okLabel.text = "TAK, " + cm + " CM";
            backLabel.text = "POPRAW";
            errT.text = "";
            EventUi.Restyle(okBtn, EventUi.BtnStyle.Primary, true);
            Uloz();
        }

        void Ok()
        {
            // Ignores clicks while closing or while a save is pending, so Enter or double clicks
            // cannot send a second request.
            if (closing || czekaOd >= 0f) return;
            if (potwierdz == 0)
            {
                // A failed parse leaves cm at 0, which then goes through the same range check as
                // any out-of-range value.
                int.TryParse((input.text ?? "").Trim(), out int cm);
                if (cm < RideOpts.WZROST_MIN || cm > RideOpts.WZROST_MAX)
                {
                    errT.text = "Wpisz wzrost w centymetrach, od " + RideOpts.WZROST_MIN
                              + " do " + RideOpts.WZROST_MAX + ".";
                    Uloz();
                    // Reactivates the field so the player can correct the value straight away.
                    input.ActivateInputField();
                    return;
                }
                Krok2(cm);
                return;
            }
            // Without a bridge the save cannot be sent, so the window stays on step two with an
            // error.
            if (bridge == null)
            {
                errT.text = "Brak połączenia z kontem Ligi. Uruchom grę ponownie.";
                Uloz();
                return;
            }
            czekaOd = Time.unscaledTime;
            errT.text = "";
            okLabel.text = "ZAPISUJĘ…";
            // The OK button is restyled with false while the request runs, and Gotowy restyles it
            // with true again.
            EventUi.Restyle(okBtn, EventUi.BtnStyle.Primary, false);
            Uloz();
            Debug.Log("[wzrost] zapis " + potwierdz + " cm na koncie Ligi");
            bridge.SendWpSetHeight(potwierdz);
        }

        void Back()
        {
            if (closing) return;
            // On step two with no save pending, Back returns to step one and refills the field
            // with the value the player entered.
            if (potwierdz > 0 && czekaOd < 0f)
            {
                int cm = potwierdz;
                Krok1(true);
                input.text = cm.ToString();
                return;
            }
            // While a save is pending, Back does nothing. On step one, it closes the window
            // without calling onDone.
            if (czekaOd >= 0f) return;
            Close();
        }

        void Gotowy(string blad)
        {
            czekaOd = -1f;
            errT.text = blad ?? "";
            // The label matches the step still shown, so after a failure on step two the player
            // can confirm again directly.
            okLabel.text = potwierdz > 0 ? "TAK, " + potwierdz + " CM" : "DALEJ";
            EventUi.Restyle(okBtn, EventUi.BtnStyle.Primary, true);
            Uloz();
        }

        void OnWpHeight(BridgeMsg m)
        {
            // Replies are only taken while this window waits for its own request. Nothing is
            // stored for a late reply or one arriving before the first send.
            if (closing || czekaOd < 0f || m == null) return;
            // A result of 0 counts as a failed save even when ok is set.
            int cm = RideOpts.WzrostCm(m.profileHeight);
            if (!m.ok || cm == 0)
            {
                Debug.LogWarning("[wzrost] zapis NIE wyszedł: " + m.reason + " " + m.message);
                Gotowy(m.reason == "not_logged" ? "Zaloguj się na konto Ligi, żeby zapisać wzrost."
                     : m.reason == "auth" ? "Sesja wygasła. Zaloguj się ponownie i podaj wzrost."
                     : m.reason == "offline" ? "Brak połączenia z serwerem Ligi. Spróbuj jeszcze raz."
                     : m.reason == "range" ? "Wpisz wzrost w centymetrach, od "
                        + RideOpts.WZROST_MIN + " do " + RideOpts.WZROST_MAX + "."
                     : !string.IsNullOrEmpty(m.message) ? m.message
                     : "Serwer nie zapisał wzrostu. Spróbuj jeszcze raz albo napisz na " + Mail + ".");
                return;
            }
            // Wzrost z konta zapamiętany lokalnie.
            PlayerPrefs.SetFloat("bramevel.heightCm", cm);
            PlayerPrefs.Save();
            // The account already held a locked height that differs from the entered one, so the
            // server kept its value and the player is told which height applies.
            bool cal = m.heightLocked == 1 && cm != potwierdz;   // konto już miało wzrost
            int wpisane = potwierdz;
            // onDone is copied to a local before Close, so the info dialog's callback does not
            // depend on this window after it is destroyed.
            var done = onDone;
            Debug.Log($"[wzrost] na koncie {cm} cm" + (cal ? $" (konto miało już wzrost, wpisane {wpisane} cm nie przeszło)" : ""));
            Close();
            if (cal)
            {
                // onDone dopiero po zamknięciu informacji o wzroście na koncie.
                InfoModal.Show("WZROST JEST JUŻ NA KONCIE",
                    "Na Twoim koncie jest wzrost " + cm + " cm i od niego liczymy opór powietrza. "
                    + "Jeśli to pomyłka, napisz na " + Mail + ".",
                    onOk: () => { try { done?.Invoke(); } catch (Exception e) { Debug.LogError("[wzrost] onDone: " + e); } });
                return;
            }
            // An exception thrown by onDone is logged rather than passed on, because the window is
            // already closing.
            try { done?.Invoke(); } catch (Exception e) { Debug.LogError("[wzrost] onDone: " + e); }
        }

        void Uloz()
        {
            // Layout runs from the top down: each row is placed at y and the running height is
            // advanced by the row height plus a gap. Hidden rows take no space.
            float pad = 40f, w = W - 2f * pad;
            float y = 34f;                                        // od góry w dół
            y = Wiersz(titleT, pad, y, w) + 10f;
            y = Wiersz(hintT, pad, y, w) + 12f;
            if (warnT.text.Length > 0) { warnT.gameObject.SetActive(true); y = Wiersz(warnT, pad, y, w) + 14f; }
            else warnT.gameObject.SetActive(false);
            if (input.gameObject.activeSelf)
            {
                EventUi.TopLeft((RectTransform)input.transform, pad, y, w, 62f);
                y += 70f;
            }
            if (errT.text.Length > 0) { errT.gameObject.SetActive(true); y = Wiersz(errT, pad, y, w) + 6f; }
            else errT.gameObject.SetActive(false);
            // Below the content there is an 18-unit gap, a 54-unit button row and a 36-unit bottom
            // margin. These match the buttons' y offset of 36 and height of 54 from the bottom.
            float cardH = y + 18f + 54f + 36f;

            // On mobile the card is anchored to the top below the safe-area inset, converted by
            // fz. Elsewhere it is centred.
            if (UiCzytelnosc.Mobile)
                EventUi.Place(card, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(0f, -(EventUi.SafeInsets().y / fz + 24f)), new Vector2(W, cardH));
            else
                EventUi.Place(card, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    Vector2.zero, new Vector2(W, cardH));

            // For example, W = 700 gives okW = min(300, 600 × 0.55 = 330) = 300, and the back
            // button gets min(200, 600 − 300) = 200.
            float okW = Mathf.Min(300f, (W - 2f * pad - 20f) * 0.55f);
            EventUi.Place((RectTransform)okBtn.transform, new Vector2(1f, 0f), new Vector2(1f, 0f),
                new Vector2(-pad, 36f), new Vector2(okW, 54f));
            EventUi.Place((RectTransform)backBtn.transform, new Vector2(0f, 0f), new Vector2(0f, 0f),
                new Vector2(pad, 36f), new Vector2(Mathf.Min(200f, W - 2f * pad - 20f - okW), 54f));
        }

        static float Wiersz(TMP_Text t, float x, float y, float w)
        {
            // Measures the text's height when wrapped at width w, rounds it up and adds 2 units so
            // descenders are not clipped.
            float h = Mathf.Ceil(t.GetPreferredValues(t.text, w, 0f).y) + 2f;
            EventUi.TopLeft(t.rectTransform, x, y, w, h);
            return y + h;
        }

        public void Close()
        {
            // The closing flag makes repeated calls harmless and stops handlers from acting while
            // Destroy is still pending until the end of the frame.
            if (closing) return;
            closing = true;
            // Clearing current here, before destruction, makes AnyOpen false immediately.
            if (current == this) current = null;
            Destroy(gameObject);
        }

        /// <summary>Test: wpisanie wzrostu i potwierdzenie jednym strzałem.</summary>
        public void DebugEnter(int cm) { input.text = cm.ToString(); Ok(); }
    }
}
