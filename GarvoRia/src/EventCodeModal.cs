/*
 * A modal where the user types an event code to unlock and sign up for a hidden event. A static
 * reference keeps at most one instance open. Show closes any open instance and any InfoModal, then
 * builds the whole canvas in code. Submit normalises the code and rejects anything shorter than 4
 * characters, then locks the button and calls client.Unlock. On failure the reply restores the
 * form and shows the message. On success it closes the modal, passes the event id to onUnlocked
 * and shows a summary InfoModal. DebugEnter drives the same path and reports the outcome through
 * debugDone.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using GarvoRia.Events;

namespace GarvoRia
{
    // ==========================================================
    //  Mam kod — wejście w ukryte wydarzenie.
    // ==========================================================
    public class EventCodeModal : MonoBehaviour
    {
        /// <summary>
        /// Sort order handed to EventUi.MakeCanvas for this modal's canvas.
        /// </summary>
        public const int Sort = 4075;

        /// <summary>
        /// The single open instance. Close clears it only when it still points at this object, so
        /// closing an older instance can't drop a newer one.
        /// </summary>
        private static EventCodeModal current;

        private EventsClient client;
        private Action<string> onUnlocked;
        private Action<bool, string> debugDone;   // tryb debugu: ustaw kod i czekaj
        private TMP_InputField input;
        private TMP_Text errT;
        private TMP_Text okLabel;
        private Button okBtn;
        /// <summary>
        /// busy blocks a second Unlock while one is pending. closing makes Close idempotent and
        /// stops late replies from touching the UI.
        /// </summary>
        private bool busy;
        private bool closing;

        public static bool AnyOpen { get { return current != null; } }

        public static void CloseAll()
        {
            if (current != null) current.Close();
        }

        public static EventCodeModal Show(EventsClient client, Action<string> onUnlocked, string prefill = "")
        {
            CloseAll();
            InfoModal.CloseAll();
            var go = new GameObject("EventCodeModal", typeof(RectTransform));
            var m = go.AddComponent<EventCodeModal>();
            current = m;
            m.client = client;
            m.onUnlocked = onUnlocked;
            m.Build(prefill ?? "");
            Debug.Log("[event] okienko MAM KOD");
            return m;
        }

        // ---------------- GUI ----------------

        private void Build(string prefill)
        {
            var canvas = EventUi.MakeCanvas("EventCodeCanvas", Sort, transform);
            float k = EventUi.Readable(canvas);

            // A full-screen button behind the card, so a tap outside the card closes the modal.
            // Transition None keeps it from tinting on press.
            var scrim = EventUi.Fill(canvas.transform, "Scrim", HudSkin.ModalBg, true).gameObject.AddComponent<Button>();
            scrim.transition = Selectable.Transition.None;
            scrim.onClick.AddListener(Close);

            // Capped at 660, otherwise the canvas width in scaled units minus a 48-unit margin.
            // With a canvas 1080 wide and k = 2, that gives 540 − 48 = 492. With k = 1.5 it gives
            // 720 − 48 = 672, which is capped to 660.
            float cw = Mathf.Min(660f, EventUi.CanvasSize().x / k - 48f);
            float ch = 372f;
            var card = EventUi.Card(canvas.transform, "Card", HudSkin.Navy2, 0f, true);
            var cardRT = card.rectTransform;
            // On mobile the card is pinned to the top, below the safe-area inset plus 24 units.
            // Elsewhere it is centred.
            if (UiCzytelnosc.Mobile)
                EventUi.Place(cardRT, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(0f, -(EventUi.SafeInsets().y / k + 24f)), new Vector2(cw, ch));
            else
                EventUi.Place(cardRT, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(cw, ch));

            // --- treść ---
            var title = EventUi.Text(cardRT, "Title", "MAM KOD", 28, HudSkin.TextHi, UiRuntimeFonts.Display,
                TextAlignmentOptions.TopLeft);
            EventUi.TopLeft(title.rectTransform, 40f, 34f, cw - 80f, 40f);

            var hint = EventUi.Text(cardRT, "Hint",
                "Wpisz kod od organizatora. Ukryte wydarzenie pojawi się na Twojej liście, a Ty będziesz na nie zapisany.",
                17, HudSkin.Text2, UiRuntimeFonts.Body, TextAlignmentOptions.TopLeft, true);
            EventUi.TopLeft(hint.rectTransform, 40f, 82f, cw - 80f, 56f);

            // --- pole ---
            input = MakeInput(cardRT, prefill);
            EventUi.TopLeft(input.transform as RectTransform, 40f, 150f, cw - 80f, 62f);

            errT = EventUi.Text(cardRT, "Err", "", 15f, HudSkin.Red, UiRuntimeFonts.Bold, TextAlignmentOptions.TopLeft, true);
            EventUi.TopLeft(errT.rectTransform, 40f, 222f, cw - 80f, 46f);

            // --- przyciski ---
            okBtn = EventUi.Button(cardRT, "BtnOk", "WEJDŹ", EventUi.BtnStyle.Primary, Submit, out okLabel, 15f);
            EventUi.Place(okBtn.transform as RectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f),
                new Vector2(-40f, 36f), new Vector2(250f, 54f));

            var closeBtn = EventUi.Button(cardRT, "BtnClose", "ZAMKNIJ", EventUi.BtnStyle.Ghost, Close, out _, 15f);
            EventUi.Place(closeBtn.transform as RectTransform, new Vector2(0f, 0f), new Vector2(0f, 0f),
                new Vector2(40f, 36f), new Vector2(200f, 54f));
        }

        private TMP_InputField MakeInput(Transform parent, string prefill)
        {
            var go = new GameObject("Input", typeof(RectTransform), typeof(Image), typeof(TMP_InputField));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            go.GetComponent<Image>().color = HudSkin.Navy3;

            var area = new GameObject("Text Area", typeof(RectTransform), typeof(RectMask2D));
            area.transform.SetParent(rt, false);
            var areaRT = (RectTransform)area.transform;
            areaRT.anchorMin = Vector2.zero; areaRT.anchorMax = Vector2.one;
            areaRT.offsetMin = new Vector2(20f, 8f); areaRT.offsetMax = new Vector2(-20f, -8f);

            // Builds the text and placeholder with identical font, size and spacing, stretched
            // over the masked text area. This way typed text and placeholder line up.
            TMP_Text mk(string n, string txt, Color c)
            {
                var t = EventUi.Text(areaRT, n, txt, 26f, c, UiRuntimeFonts.Bold, TextAlignmentOptions.MidlineLeft);
                EventUi.Stretch(t.rectTransform, 0, 0, 0, 0);
                t.characterSpacing = 4f;
                return t;
            }
            var txt_ = mk("Text", "", HudSkin.TextHi);
            var ph_ = mk("Placeholder", "np. K7RM3X", HudSkin.Muted);

            var inf = go.GetComponent<TMP_InputField>();
            inf.textViewport = areaRT;
            inf.textComponent = txt_;
            inf.placeholder = ph_;
            inf.customCaretColor = true;
            inf.caretColor = HudSkin.Blue;
            inf.caretWidth = 2;
            inf.selectionColor = new Color(HudSkin.Blue.r, HudSkin.Blue.g, HudSkin.Blue.b, .35f);
            inf.contentType = TMP_InputField.ContentType.Standard;  // bez auto-wielkich liter
            inf.lineType = TMP_InputField.LineType.SingleLine;
            // Input is cut off at 40 characters, before any normalisation.
            inf.characterLimit = 40;
            inf.text = prefill;
            // Pressing Enter submits through the same guarded path as the button.
            inf.onSubmit.AddListener(_ => Submit());
            // Any edit clears a shown error, so a stale message disappears once the user starts
            // correcting the code.
            inf.onValueChanged.AddListener(_ => { if (errT != null && errT.text.Length > 0) errT.text = ""; });
            return inf;
        }

        private void Start()
        {
            // Start runs after Show has already called Build, so the input exists and gets focus
            // immediately.
            if (input != null) { input.Select(); input.ActivateInputField(); }
        }

        private void Submit()
        {
            // Ignores the call while a request is pending, after closing has begun, or when the
            // client or input is missing.
            if (busy || closing || client == null || input == null) return;
            string c = EventMath.NormalizeCode(input.text);
            // Length is checked after EventMath.NormalizeCode, so it counts the normalised code
            // rather than the raw text.
            if (c.Length < 4)
            {
                errT.text = "Kod ma co najmniej " + 4 + " znaki.";
                input.ActivateInputField();
                return;
            }
            busy = true;
            errT.text = "";
            okLabel.text = "SPRAWDZAM…";
            // The button is restyled with false while the request runs. The failure path restyles
            // it with true again.
            EventUi.Restyle(okBtn, EventUi.BtnStyle.Primary, false);

            client.Unlock(c, (ok, msg, resp) =>
            {
                // If the modal was closed during the request, the reply is dropped entirely and
                // neither the UI nor debugDone is touched.
                if (closing) return;
                busy = false;
                if (!ok)
                {
                    okLabel.text = "WEJDŹ";
                    EventUi.Restyle(okBtn, EventUi.BtnStyle.Primary, true);
                    errT.text = msg;
                    input.ActivateInputField();
                    if (debugDone != null) debugDone(false, msg);
                    return;
                }
                string id = resp != null ? resp.event_id : "";
                string label = resp != null ? resp.label : "";
                bool already = resp != null && resp.already == 1;
                bool platformNo = resp != null && resp.platform_ok == 0;

                // The callbacks are copied into locals and Close runs before they are invoked. The
                // try/catch means an exception in onUnlocked is only logged, so the summary modal
                // and debug callback still run.
                var cb = onUnlocked; var db = debugDone;
                Close();
                try { if (cb != null) cb(id); } catch (Exception e) { Debug.LogError("[event] onUnlocked: " + e); }

                // For example, label "X" with already = 1 and platform_ok = 0 produces "X", a
                // blank line, the already-signed-up sentence, then the other-platform note.
                string info = (string.IsNullOrEmpty(label) ? "" : label + "\n\n")
                    + (already ? "Już jesteś zapisany na to wydarzenie." : "Jesteś zapisany na to wydarzenie.")
                    + (platformNo ? "\nTen etap jedzie się na innej platformie — na tym urządzeniu nie pokażemy go na liście." : "\nWydarzenie jest już na Twojej liście.");
                InfoModal.Show("KOD PRZYJĘTY", info, null, null, "ROZUMIEM");
                if (db != null) db(true, id);
            });
        }

        /// <summary>
        /// Idempotent. Only the first call clears current and destroys the object.
        /// </summary>
        public void Close()
        {
            if (closing) return;
            closing = true;
            if (current == this) current = null;
            Destroy(gameObject);
        }

        // ---------------- tryb debugu ----------------

        public void DebugEnter(string code, Action<bool, string> done)
        {
            // The code is pushed into the input and submitted as if typed. If Submit returns
            // early, for instance because the code is too short or a request is already pending,
            // done is not called.
            debugDone = done;
            if (input != null) input.text = code ?? "";
            Submit();
        }
    }
}
