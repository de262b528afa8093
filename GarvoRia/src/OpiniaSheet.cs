/*
 * Builds a full-screen feedback sheet over a RideReport and keeps the two in step: Open creates
 * the object and lays out the UI at once, and Start later focuses the text field. Every edit goes
 * through OnChanged, which updates the character counter and copies the text into the report's own
 * field. Send passes the text to the report and locks the sheet. Update then polls the report's
 * busy, done and mail-mode flags each frame to show status, unlock after a failed send, or close
 * two seconds after success.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace GarvoRia
{
    /// <summary>
    /// Arkusz wprowadzania opinii z własnym polem tekstowym. Tekst na bieżąco
    /// trafia do pola raportu, wysyłka i status idą przez raport.
    /// </summary>
    public class OpiniaSheet : MonoBehaviour
    {
        /// <summary>
        /// Sorting order handed to EventUi.MakeCanvas for the sheet's canvas.
        /// </summary>
        const int Sort = 70;
        /// <summary>
        /// Body and small text sizes are given in millimetres and turned into canvas units through
        /// U.
        /// </summary>
        const float TextMm = 2.6f;
        const float SmallMm = 1.9f;

        RideReport report;
        Canvas canvas;
        TMP_InputField input;
        TMP_Text counter;
        TMP_Text status;
        Button sendBtn;
        TMP_Text sendLabel;
        /// <summary>
        /// Scale passed to UiCzytelnosc.MmPerUnit; Build sets it to 1 and nothing else changes it.
        /// </summary>
        float fz = 1f;
        /// <summary>
        /// Unscaled time at which Update closes the sheet; -1 means no close is scheduled yet.
        /// </summary>
        float closeAt = -1f;

        /// <summary>
        /// The report is assigned before Build, because Build reads the report's saved draft and
        /// OnChanged writes back into it.
        /// </summary>
        public static OpiniaSheet Open(RideReport report)
        {
            var go = new GameObject("OpiniaSheet");
            var s = go.AddComponent<OpiniaSheet>();
            s.report = report;
            s.Build();
            return s;
        }

        /// <summary>
        /// Divides millimetres by MmPerUnit, with the divisor kept at 0.001 or more so a zero
        /// result cannot divide by zero; if MmPerUnit returned 0.1, U(2.6) would be 26.
        /// </summary>
        float U(float mm) { return mm / Mathf.Max(0.001f, UiCzytelnosc.MmPerUnit(fz)); }

        void Build()
        {
            canvas = EventUi.MakeCanvas("OpiniaCanvas", Sort, transform);
            fz = 1f;
            Vector2 sz = EventUi.CanvasSize();
            Vector4 safe = EventUi.SafeInsets();

            // Scrim chwyta stuknięcia poza arkuszem.
            var scrim = EventUi.Fill(canvas.transform, "Scrim", HudSkin.Navy, true);
            var sb = scrim.gameObject.AddComponent<Button>();
            sb.transition = Selectable.Transition.None;

            // Most sizes take the larger of a millimetre size and a fixed pixel floor, so they do
            // not become tiny on low-density screens.
            float pageX = Mathf.Max(U(4f), 24f);
            float left = safe.x + pageX;
            // With zero insets, a 1920-wide canvas and pageX at its floor of 24, this gives 1872,
            // and left + right is then the right edge of the content.
            float right = sz.x - safe.x - safe.z - 2f * pageX; // szerokość pola tekstowego
            float y = safe.y + Mathf.Max(U(3f), 16f);
            float TextSize = U(TextMm);
            float SmallSize = U(SmallMm);
            float BtnH = Mathf.Max(U(9f), 54f);
            float BtnW = Mathf.Max(U(26f), 200f);
            float GapY = Mathf.Max(U(1.5f), 10f);
            // Poziomo: WYŚLIJ/ANULUJ stają w pasku obok tytułu zamiast pod polem tekstowym,
            // o ile obok przycisków zostaje dość miejsca na tytuł.
            bool wide = sz.x > sz.y && right - 2f * BtnW - 20f >= U(40f);
            // In the wide layout the title and hint are narrowed so they end a gap before the
            // button pair.
            float textW = wide ? right - 2f * BtnW - 20f - GapY : right;
            float barY = y;

            var title = EventUi.Text(canvas.transform, "Title", "TWOJA OPINIA",
                Mathf.Max(TextSize * 1.15f, 28f), HudSkin.TextHi, UiRuntimeFonts.Display,
                TextAlignmentOptions.TopLeft, false);
            EventUi.TopLeft(title.rectTransform, left, y, textW, TextSize * 1.5f);
            y += TextSize * 1.6f;
            var hint = EventUi.Text(canvas.transform, "Hint",
                "Błędy, uwagi, propozycje. Do " + 500
                + " znaków. Więcej? uwagi@opinie.example",
                SmallSize, HudSkin.Text2, UiRuntimeFonts.Body,
                TextAlignmentOptions.TopLeft, true);
            EventUi.TopLeft(hint.rectTransform, left, y, textW, SmallSize * 2.6f);
            y += SmallSize * 2.8f;

            if (wide)
            {
                // Buttons are right-aligned at left + right in the title row, and y is pushed
                // below them if they are taller than the title and hint.
                MakeButtons(left + right, barY, BtnW, BtnH, SmallSize);
                y = Mathf.Max(y, barY + BtnH + GapY);
            }

            // The text box is capped at 30% of the canvas height so it fits in short landscape
            // views.
            float TextH = Mathf.Min(TextSize * 5.2f, sz.y * 0.3f);
            input = MakeInput(canvas.transform, TextSize);
            EventUi.TopLeft((RectTransform)input.transform, left, y, right, TextH);
            y += TextH + GapY;
            float barH = wide ? SmallSize * 1.6f : BtnH;
            counter = EventUi.Text(canvas.transform, "Counter", "", SmallSize, HudSkin.Text2,
                UiRuntimeFonts.Bold, TextAlignmentOptions.MidlineLeft, false);
            // In the narrow layout the counter shares its row with the buttons, so its width
            // leaves room for both, with 80 as the lower bound.
            EventUi.TopLeft(counter.rectTransform, left,
                y, wide ? SmallSize * 6f
                        : Mathf.Max(80f, right - 2f * BtnW - 40f), barH);
            if (!wide) MakeButtons(left + right, y, BtnW, BtnH, SmallSize);

            status = EventUi.Text(canvas.transform, "Status", "", SmallSize, HudSkin.Text2,
                UiRuntimeFonts.Body, TextAlignmentOptions.TopLeft, true);
            if (wide) EventUi.TopLeft(status.rectTransform, left + SmallSize * 6.5f, y,
                right - SmallSize * 6.5f, SmallSize * 3f);
            else EventUi.TopLeft(status.rectTransform, left, y + BtnH + GapY, right,
                SmallSize * 3f);

            // Odtworzenie szkicu z pola raportu.
            if (report != null && report.feedbackInput != null)
                input.text = report.feedbackInput.text ?? "";
            // Runs once by hand so the counter shows from the start, since assigning input.text
            // may not raise onValueChanged, for example when the draft is empty.
            OnChanged(input.text);
        }

        /// <summary>
        /// The right parameter is the right edge: WYŚLIJ sits flush against it, and ANULUJ sits one
        /// button width plus a 20-unit gap to its left.
        /// </summary>
        void MakeButtons(float right, float y, float btnW, float btnH, float small)
        {
            sendBtn = EventUi.Button(canvas.transform, "BtnSend", "WYŚLIJ",
                EventUi.BtnStyle.Primary, Send, out sendLabel,
                Mathf.Max(small * 1.1f, 15f), 12f);
            EventUi.TopLeft((RectTransform)sendBtn.transform, right - btnW, y, btnW, btnH);
            TMP_Text cancelLabel;
            var cancel = EventUi.Button(canvas.transform, "BtnCancel", "ANULUJ",
                EventUi.BtnStyle.Ghost, Close, out cancelLabel,
                Mathf.Max(small * 1.1f, 15f), 12f);
            EventUi.TopLeft((RectTransform)cancel.transform, right - 2f * btnW - 20f, y, btnW, btnH);
        }

        TMP_InputField MakeInput(Transform parent, float size)
        {
            var go = new GameObject("Input",
                typeof(RectTransform), typeof(Image), typeof(TMP_InputField));
            go.transform.SetParent(parent, false);
            go.GetComponent<Image>().color = HudSkin.Navy3;
            var art = new GameObject("Text Area", typeof(RectTransform), typeof(RectMask2D));
            art.transform.SetParent(go.transform, false);
            var rt = (RectTransform)art.transform;
            // Local helper that creates a wrapping text filling the masked area; it is used for
            // both the typed text and the placeholder.
            TMP_Text Inner(string n, string txt, Color c)
            {
                var t = EventUi.Text(rt, n, txt, size, c, UiRuntimeFonts.Body,
                    TextAlignmentOptions.TopLeft, true);
                EventUi.Stretch(t.rectTransform, 0, 0, 0, 0);
                return t;
            }
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            // Insets the text area from the field's background in proportion to the font size.
            rt.offsetMin = new Vector2(size * 0.7f, size * 0.4f);
            rt.offsetMax = new Vector2(-size * 0.7f, -size * 0.4f);
            var plainText = Inner("Text", "", HudSkin.TextHi);
            var placeholder = Inner("Placeholder", "Co poszło nie tak? Co dodać?", HudSkin.Muted);
            var f = go.GetComponent<TMP_InputField>();
            f.textViewport = rt;
            f.textComponent = plainText;
            f.placeholder = placeholder;
            f.customCaretColor = true;
            f.caretColor = HudSkin.Lime;
            f.caretWidth = 3;
            f.selectionColor = new Color(HudSkin.Blue.r, HudSkin.Blue.g, HudSkin.Blue.b, 0.35f);
            f.lineType = TMP_InputField.LineType.MultiLineNewline;
            // Kept equal to the 500 shown in the hint and the counter.
            f.characterLimit = 500;
            f.shouldHideMobileInput = true;
            // Routes every edit through OnChanged, which keeps the counter and the report's field
            // current.
            f.onValueChanged.AddListener(OnChanged);
            return f;
        }

        void Start()
        {
            // Focuses the field once Unity starts the component, after Open has built it.
            if (input != null) { input.Select(); input.ActivateInputField(); }
        }

        void OnChanged(string s)
        {
            int n = (s ?? "").Length;
            if (counter != null) counter.text = n + " / " + 500;
            // SetTextWithoutNotify copies the text without raising the report field's own change
            // listeners.
            if (report != null && report.feedbackInput != null)
                report.feedbackInput.SetTextWithoutNotify(s ?? "");
        }

        void Send()
        {
            // With no report or field there is nothing to send to, so the sheet just closes.
            if (report == null || input == null) { Close(); return; }
            report.SendFromSheet(input.text ?? "");
            input.interactable = false; // bez drugiego wysłania w trakcie
            if (sendBtn != null) sendBtn.gameObject.SetActive(false);
        }

        void Update()
        {
            if (report == null) { Close(); return; }
            string st = report.FeedbackStatus ?? "";
            // Drops the report's own limit-hint messages while it is idle, not done and not in
            // mail mode.
            if (!report.FeedbackBusy && !report.FeedbackDone && !report.FeedbackMailMode
                && (st.Length == 0 || st.StartsWith("Do " + 500)
                    || st.Contains(" / " + 500)))
                st = ""; // podpowiedź limitu jest już w Hint i liczniku
            if (status != null && status.text != st) status.text = st;
            // Schedules the close only once; unscaled time lets it run even when the time scale is
            // zero.
            if (report.FeedbackDone && closeAt < 0f) closeAt = Time.unscaledTime + 2f;
            // Wysyłka się nie udała: wrócić do stanu gotowego.
            if (!report.FeedbackDone && !report.FeedbackBusy && sendBtn != null
                && !sendBtn.gameObject.activeSelf)
            {
                sendBtn.gameObject.SetActive(true);
                input.interactable = true;
                // In mail mode the button is relabelled to show the next attempt goes by mail.
                if (sendLabel != null) sendLabel.text = report.FeedbackMailMode ? "WYŚLIJ MAILEM" : "WYŚLIJ";
            }
            if (closeAt > 0f && Time.unscaledTime >= closeAt) Close();
        }

        public void Close()
        {
            // Tells the report before destroying, so it can drop its reference to this sheet.
            if (report != null) report.SheetClosed(this);
            if (this != null && gameObject != null) Destroy(gameObject);
        }
    }
}
