/*
 * Builds and runs one full-screen modal at runtime: Show closes any open one, creates an overlay
 * canvas carrying this component, stores the callbacks and countdown, then Build creates the
 * scrim, card, texts and buttons and calls Layout once. Each frame, Update advances the countdown
 * and re-runs Layout when the safe area or screen size changes. It also closes the modal on
 * Escape, unless a UiEscapeRouter was found. Every button goes through a Fire method guarded by
 * one shared flag, so at most one callback runs before Close destroys the canvas. The static
 * current field tracks the single open instance.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Modal informacyjny: scrim na cały ekran, karta z tytułem (UPPER) i treścią,
    /// do trzech przycisków, opcjonalne odliczanie do automatycznego OK.
    /// Karta dopasowuje się do SafeArea; czcionka treści maleje, gdy tekst się nie mieści.
    /// </summary>
    public class InfoModal : MonoBehaviour
    {
        /// <summary>
        /// RefW, RefH and Match feed both the CanvasScaler and the matching scale math in Layout,
        /// so they must change together.
        /// </summary>
        private const int SortOrder = 4080;
        private const float RefW = 1920f, RefH = 1080f, Match = 0.5f;
        /// <summary>
        /// Layout units in reference pixels: Pad is the card's inner margin, Gap separates title,
        /// body and side-by-side buttons, and BtnGap separates stacked buttons.
        /// </summary>
        private const float Pad = 40f, Gap = 20f, BtnH = 56f, BtnW = 320f, BtnGap = 12f;
        private const float CountW = 40f;
        /// <summary>
        /// The body starts at BodySize and Layout shrinks it one point at a time down to BodyMin;
        /// BodyMin also sets the button label and countdown size.
        /// </summary>
        private const float BodySize = 18f;
        private const float BodyMin = 14f;

        /// <summary>
        /// Only one modal is tracked; Show replaces it, and Close clears it only while it still
        /// points at the closing instance.
        /// </summary>
        private static InfoModal current;
        public static bool AnyOpen { get { return current != null; } }

        private RectTransform safe, card, okRt, secondRt, thirdRt;
        private TMP_Text titleT, bodyT, okT, countT;
        private UiEscapeRouter router;
        private Rect appliedSafe;
        private int appliedW, appliedH;
        private bool closing;
        private Action onOkCb, onSecondCb, onThirdCb;
        /// <summary>
        /// Seconds left before OK fires automatically, where zero or less means no countdown;
        /// shownSec starts at -1 so the first tick always writes the counter.
        /// </summary>
        private float countdown;
        private string okLabelBase = "";
        private int shownSec = -1;
        private float fz = 1f;   // UPSCALE GUARD: współczynnik skali ekranu (UiCzytelnosc)

        /// <summary>
        /// Pokazuje modal. okLabel = główny przycisk. cardSprite/buttonSprite = ramki.
        /// secondLabel/onSecond = drugi przycisk, thirdLabel/onThird = trzeci.
        /// okCountdownSec > 0 = odliczanie, po upływie odpalany onOk (jak po kliknięciu).
        /// </summary>
        public static InfoModal Show(string title, string body,
            TMP_FontAsset headFont = null, TMP_FontAsset bodyFont = null,
            string okLabel = "ROZUMIEM", Sprite cardSprite = null, Sprite buttonSprite = null,
            string secondLabel = null, Action onOk = null, Action onSecond = null,
            float okCountdownSec = 0f, bool closeOnScrim = true,
            string thirdLabel = null, Action onThird = null, bool dangerOk = false,
            bool equalButtons = false)
        {
            // The previous modal is closed first, so a second Show replaces it rather than
            // stacking on top.
            CloseAll();
            var go = new GameObject("InfoModalCanvas", typeof(Canvas), typeof(CanvasScaler),
                typeof(GraphicRaycaster), typeof(InfoModal));
            var modal = go.GetComponent<InfoModal>();
            current = modal;
            modal.onOkCb = onOk;
            modal.onSecondCb = onSecond;
            modal.onThirdCb = onThird;
            // Kept so the countdown tick can restore the plain OK label whenever the shown second
            // changes.
            modal.okLabelBase = okLabel ?? "";
            modal.countdown = okCountdownSec;
            modal.Build(title, body, headFont, bodyFont, okLabel, cardSprite,
                buttonSprite, secondLabel, closeOnScrim, thirdLabel, dangerOk, equalButtons);
            Debug.Log("[info] okienko: " + title +
                (secondLabel != null ? " [" + okLabel + " / " + secondLabel +
                    (thirdLabel != null ? " / " + thirdLabel : "") + "]" : "") +
                (okCountdownSec > 0f ? " odliczanie " + okCountdownSec.ToString("0") + " s" : ""));
            return modal;
        }

        // Callback odpalany najwyżej raz (kliknięcie albo koniec odliczania).
        private bool fired;

        /// <summary>
        /// Shared by the OK click and the countdown; an exception from the callback is logged and
        /// the modal still closes. The fired flag is common to all three Fire methods, so once any
        /// of them runs, later clicks or the countdown reaching zero do nothing.
        /// </summary>
        private void FireOk()
        {
            if (fired) return;
            fired = true;
            try { onOkCb?.Invoke(); }
            catch (Exception e) { Debug.LogError("[info] onOk: " + e); }
            Close();
        }

        private void FireSecond()
        {
            if (fired) return;
            fired = true;
            try { onSecondCb?.Invoke(); }
            catch (Exception e) { Debug.LogError("[info] onSecond: " + e); }
            Close();
        }

        private void FireThird()
        {
            if (fired) return;
            fired = true;
            try { onThirdCb?.Invoke(); }
            catch (Exception e) { Debug.LogError("[info] onThird: " + e); }
            Close();
        }

        public static void CloseAll()
        {
            if (current != null) current.Close();
        }

        public void Close()
        {
            // Repeat calls return here; because Destroy only takes effect at the end of the frame,
            // Update checks closing to skip layout and input meanwhile. Closing through the scrim
            // or Escape runs no callback.
            if (closing) return;
            closing = true;
            if (current == this) current = null;
            Destroy(gameObject);
        }

        public void UiClose()
        {
            // Parameterless wrapper that forwards to Close.
            Close();
        }

        /// <summary>Podmienia teksty otwartego modala i przelicza layout.</summary>
        public void SetTexts(string title, string body)
        {
            // Ignored once closing or before Build has created the texts. The title is uppercased
            // as in Build, so the equality check compares like with like and unchanged input skips
            // Layout.
            if (closing || titleT == null || bodyT == null) return;
            string t = (title ?? "").ToUpperInvariant();
            string b = body ?? "";
            if (titleT.text == t && bodyT.text == b) return;
            titleT.text = t;
            bodyT.text = b;
            Layout();
        }

        private void Build(string title, string body, TMP_FontAsset headFont,
            TMP_FontAsset bodyFont, string okLabel, Sprite cardSprite, Sprite buttonSprite,
            string secondLabel, bool closeOnScrim, string thirdLabel, bool dangerOk,
            bool equalButtons = false)
        {
            // Looked up once, including inactive objects; when one exists, Update leaves Escape
            // handling to it.
            router = FindFirstObjectByType<UiEscapeRouter>(FindObjectsInactive.Include);
            var canvas = GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = SortOrder;
            var scaler = GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // UPSCALE GUARD: modal rośnie razem ze współczynnikiem czytelności.
            fz = UiCzytelnosc.Factor;
            // Dividing the reference resolution by fz enlarges everything by fz; e.g. fz 1.25
            // gives 1536x864, so a 1920x1080 screen draws the UI 1.25 times larger. Layout repeats
            // this factor.
            scaler.referenceResolution = new Vector2(RefW, RefH) / fz;
            scaler.matchWidthOrHeight = Match;

            // Tytuł i przyciski = Unbounded SDF z Resources; treść = Montserrat ze sceny.
            var head = Resources.Load<TMP_FontAsset>("HudSkin/Unbounded-SemiBold SDF") ?? headFont;
            if (head == null) head = UiRuntimeFonts.DisplaySemi;
            if (bodyFont == null || bodyFont.name.IndexOf("Unbounded", StringComparison.OrdinalIgnoreCase) >= 0)
                bodyFont = UiRuntimeFonts.Body;
            var laserPen = UiRuntimeFonts.DisplaySemi;
            var cardSp = HudSkin.SoftPanelSprite;
            if (cardSprite == null) cardSprite = cardSp;
            if (buttonSprite == null) buttonSprite = cardSp;

            // Scrim: przyciemnienie całego ekranu, Button blokuje kliknięcia pod modalem
            var scrim = NewRect("Scrim", transform);
            Stretch(scrim);
            var scrimImg = scrim.gameObject.AddComponent<Image>();
            scrimImg.color = HudSkin.ModalBg;
            // This button on the full-screen image takes clicks meant for UI below; it closes the
            // modal only when closeOnScrim is set.
            var scrimBtn = scrim.gameObject.AddComponent<Button>();
            scrimBtn.targetGraphic = scrimImg;
            scrimBtn.transition = Selectable.Transition.None;
            if (closeOnScrim) scrimBtn.onClick.AddListener(Close);

            safe = NewRect("SafeArea", transform);

            card = NewRect("Card", safe);
            card.anchorMin = card.anchorMax = card.pivot = new Vector2(0.5f, 0.5f);
            var cardImg = card.gameObject.AddComponent<Image>();
            if (cardSprite != null)
            {
                cardImg.sprite = cardSprite;
                cardImg.type = Image.Type.Sliced;
            }
            cardImg.color = CardBg;
            // The card receives raycasts, so clicks on it stop there instead of reaching the scrim
            // button and closing the modal.
            cardImg.raycastTarget = true;

            titleT = NewText(card, "Title", (title ?? "").ToUpperInvariant(), 24f, TextHi, head, TextAlignmentOptions.TopLeft);
            titleT.characterSpacing = 0f;
            bodyT = NewText(card, "Body", body ?? "", BodySize, Text2, bodyFont, TextAlignmentOptions.TopLeft);
            bodyT.lineSpacing = 8f;

            // With equalButtons, OK uses the same ghost style as the other buttons; otherwise it
            // is lime, or red when dangerOk, with the label colour chosen to match.
            okRt = equalButtons
                ? MakeBtn("BtnOk", buttonSprite, HudSkin.Ghost, okLabel, TextHi, laserPen,
                    FireOk, out okT)
                : MakeBtn("BtnOk", buttonSprite, dangerOk ? HudSkin.Red : Lime,
                    okLabel, dangerOk ? TextHi : Ink, laserPen, FireOk, out okT);
            // odliczanie jako osobny tekst przy prawej krawędzi przycisku OK
            countT = NewText(okRt, "Count", "", BodyMin, dangerOk ? TextHi : Ink, laserPen, TextAlignmentOptions.Center);
            countT.rectTransform.anchorMin = new Vector2(1f, 0f);
            countT.rectTransform.anchorMax = new Vector2(1f, 1f);
            countT.rectTransform.pivot = new Vector2(1f, 0.5f);
            countT.rectTransform.anchoredPosition = new Vector2(-14f, 0f);
            countT.rectTransform.sizeDelta = new Vector2(CountW, 0f);
            countT.textWrappingMode = TextWrappingModes.NoWrap;
            countT.gameObject.SetActive(countdown > 0f);
            if (countdown > 0f)
            {
                // The label keeps 14 on the left and 54 on the right, which covers the 14 inset
                // plus the 40-wide counter.
                okT.rectTransform.offsetMin = new Vector2(BodyMin, 0f);
                okT.rectTransform.offsetMax = new Vector2(-54f, 0f);
            }

            // The second and third buttons exist only for non-empty labels; Layout picks the
            // arrangement from which of them are non-null.
            if (!string.IsNullOrEmpty(secondLabel))
                secondRt = MakeBtn("BtnSecond", buttonSprite, HudSkin.Ghost,
                    secondLabel, TextHi, laserPen, FireSecond, out _);
            if (!string.IsNullOrEmpty(thirdLabel))
                thirdRt = equalButtons
                    ? MakeBtn("BtnThird", buttonSprite, HudSkin.Ghost, thirdLabel, TextHi, laserPen,
                        FireThird, out _)
                    : MakeBtn("BtnThird", null, new Color(1f, 1f, 1f, 0.001f), thirdLabel,
                        HudSkin.Red, laserPen, FireThird, out _);

            Layout();
            // A zero-length tick writes the initial second count before the first frame.
            TickCountdown(0f);
        }

        // Przycisk modala: tło, Button, UiButtonFx i etykieta z auto-size.
        private RectTransform MakeBtn(string name, Sprite sprite, Color bg, string label,
            Color fg, TMP_FontAsset font, UnityEngine.Events.UnityAction onClick, out TMP_Text labelT)
        {
            var rt = NewRect(name, card);
            // Components are added while the object is inactive, so Awake and OnEnable of
            // UiButtonFx run only after its tint and the label are set.
            rt.gameObject.SetActive(false); // komponenty dodawane przed aktywacją
            var img = rt.gameObject.AddComponent<Image>();
            if (sprite != null) { img.sprite = sprite; img.type = Image.Type.Sliced; }
            img.color = bg;
            var btn = rt.gameObject.AddComponent<Button>();
            btn.targetGraphic = img;
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(onClick);
            var fx = rt.gameObject.AddComponent<UiButtonFx>();
            fx.tint = img;
            // The label auto-sizes between 10 and BodyMin points on one line and is displayed
            // uppercase.
            labelT = NewText(rt, "Label", label, BodyMin, fg, font, TextAlignmentOptions.Center);
            Stretch(labelT.rectTransform);
            labelT.characterSpacing = 2f;
            labelT.fontStyle = FontStyles.UpperCase;
            labelT.textWrappingMode = TextWrappingModes.NoWrap;
            labelT.enableAutoSizing = true;
            labelT.fontSizeMin = 10f;
            labelT.fontSizeMax = BodyMin;
            rt.gameObject.SetActive(true);
            return rt;
        }

        // ---- odliczanie do OK -------------
        private void TickCountdown(float dt)
        {
            // This is a no-op without a countdown, so once the countdown is reset to zero it never
            // fires again.
            if (countdown <= 0f || okT == null) return;
            countdown -= dt;
            // Using the ceiling keeps a number until a full second has passed: 2.3 s shows 3 and
            // 2.0 shows 2. The texts are touched only when that integer changes.
            int s = Mathf.Max(0, Mathf.CeilToInt(countdown));
            if (s != shownSec)
            {
                shownSec = s;
                okT.text = okLabelBase;
                if (countT != null) countT.text = "· " + s;
            }
            // Reaching zero clamps the countdown and takes the same path as clicking OK.
            if (countdown <= 0f) { countdown = 0f; FireOk(); }
        }

        private void Update()
        {
            // Unscaled time keeps the countdown running even when the game's time scale is zero.
            TickCountdown(Time.unscaledDeltaTime);
            if (closing) return;
            // UPSCALE GUARD + SafeArea: przelicz layout po zmianie ekranu
            if (UiCzytelnosc.SafeArea != appliedSafe || Screen.width != appliedW || Screen.height != appliedH)
                Layout();
            if (router != null) return; // ESC obsługuje router
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb != null && kb.escapeKey.wasPressedThisFrame) Close();
        }

        private void Layout()
        {
            if (safe == null || card == null) return;
            Rect sa = UiCzytelnosc.SafeArea;
            // The screen size is floored at 1 so the anchor ratios never divide by zero; e.g. a
            // safe area starting at x 80 on a 1920-wide screen gives anchorMin.x of about 0.042.
            float sw = Mathf.Max(1f, Screen.width), sh = Mathf.Max(1f, Screen.height);
            safe.anchorMin = new Vector2(sa.x / sw, sa.y / sh);
            safe.anchorMax = new Vector2(sa.xMax / sw, sa.yMax / sh);
            safe.offsetMin = safe.offsetMax = Vector2.zero;

            // Skala jak w CanvasScaler (match 0.5) razem z UPSCALE GUARD.
            float f = Mathf.Pow(sw / RefW, 1f - Match) * Mathf.Pow(sh / RefH, Match) * fz;
            if (f <= 0.001f) f = 1f;
            float areaW = sa.width / f, areaH = sa.height / f;

            // The card width is the area minus 160, clamped to 480..960; at 1920 wide that is 960,
            // leaving tw 880 for text. maxH keeps 60 units of vertical margin.
            float cardW = Mathf.Clamp(areaW - 160f, 480f, 960f);
            float tw = cardW - 2f * Pad;
            float maxH = areaH - 60f;

            // Any third button forces a vertical stack: three rows take 56*3+12*2 = 192, and OK
            // plus the third take 124; otherwise there is one row of 56.
            bool threeRows = thirdRt != null;
            float rowsH = threeRows
                ? BtnH * (secondRt != null ? 3f : 2f) + BtnGap * (secondRt != null ? 2f : 1f)
                : BtnH;
            float bodyPt = BodySize;
            float titleH, bodyH, textH;
            // Each pass shrinks the body by one point, with the title 6 points larger (24 at the
            // start), until the stacked height fits maxH or the body reaches BodyMin. The last
            // measured heights are used for placement.
            for (;;)
            {
                titleT.fontSize = bodyPt + 6f;
                bodyT.fontSize = bodyPt;
                titleH = titleT.GetPreferredValues(titleT.text, tw, 0f).y;
                bodyH = bodyT.GetPreferredValues(bodyT.text, tw, 0f).y;
                textH = Pad + titleH + Gap + bodyH + Gap + rowsH + Pad;
                if (textH <= maxH || bodyPt <= BodyMin)
                    break;
                bodyPt -= 1f;
            }
            // karta dopasowana do tekstu, ograniczona do wysokości obszaru
            card.sizeDelta = new Vector2(cardW, Mathf.Min(textH, maxH));
            card.anchoredPosition = Vector2.zero;
            Place(titleT.rectTransform, new Vector2(Pad, -Pad), new Vector2(tw, titleH));
            Place(bodyT.rectTransform, new Vector2(Pad, -(Pad + titleH + Gap)),
                new Vector2(tw, bodyH));

            // przyciski przyklejone do spodu karty
            okRt.anchorMin = okRt.anchorMax = new Vector2(0.5f, 0f);
            okRt.pivot = new Vector2(0.5f, 0f);
            if (threeRows)
            {
                // trzy przyciski w kolumnie: trzeci na dole, OK na górze
                float cy = Pad;
                thirdRt.anchorMin = thirdRt.anchorMax = new Vector2(0.5f, 0f);
                thirdRt.pivot = new Vector2(0.5f, 0f);
                thirdRt.sizeDelta = new Vector2(tw, BtnH);
                thirdRt.anchoredPosition = new Vector2(0f, cy);
                cy += BtnH + BtnGap;
                if (secondRt != null)
                {
                    secondRt.anchorMin = secondRt.anchorMax = new Vector2(0.5f, 0f);
                    secondRt.pivot = new Vector2(0.5f, 0f);
                    secondRt.sizeDelta = new Vector2(tw, BtnH);
                    secondRt.anchoredPosition = new Vector2(0f, cy);
                    cy += BtnH + BtnGap;
                }
                okRt.sizeDelta = new Vector2(tw, BtnH);
                okRt.anchoredPosition = new Vector2(0f, cy);
            }
            else if (secondRt == null)
            {
                // A lone OK is centred, at most BtnW wide, Pad above the card's bottom edge.
                okRt.sizeDelta = new Vector2(Mathf.Min(BtnW, tw), BtnH);
                okRt.anchoredPosition = new Vector2(0f, Pad);
            }
            else
            {
                // Two buttons share a row: at tw 880, bw = (min(880, 660) - 20)/2 = 320, and
                // centres at ±170 leave a 20 gap, with OK on the right and the second button on
                // the left.
                float bw = (Mathf.Min(tw, 2f * BtnW + Gap) - Gap) * 0.5f;
                okRt.sizeDelta = new Vector2(bw, BtnH);
                okRt.anchoredPosition = new Vector2((bw + Gap) * 0.5f, Pad);
                secondRt.anchorMin = secondRt.anchorMax = new Vector2(0.5f, 0f);
                secondRt.pivot = new Vector2(0.5f, 0f);
                secondRt.sizeDelta = new Vector2(bw, BtnH);
                secondRt.anchoredPosition = new Vector2(-(bw + Gap) * 0.5f, Pad);
            }

            // These stored values let Update tell when Layout must run again.
            appliedSafe = sa;
            appliedW = Screen.width;
            appliedH = Screen.height;
        }

        private static RectTransform NewRect(string name, Transform parent)
        {
            // Creates a new child stretched to fill its parent with zero offsets; passing false to
            // SetParent makes it take the parent's layout instead of keeping its world position.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return rt;
        }

        private static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        private static void Place(RectTransform rt, Vector2 pos, Vector2 size)
        {
            // Pins the element to the card's top-left corner, so y positions go negative downward.
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
        }

        /// <summary>
        /// Texts wrap by default and ignore raycasts, so clicks pass to the button or card beneath;
        /// the font is set only when one is given, otherwise TextMeshPro's default stays.
        /// </summary>
        private static TMP_Text NewText(Transform parent, string name, string text, float size,
            Color color, TMP_FontAsset font, TextAlignmentOptions align)
        {
            var rt = NewRect(name, parent);
            var t = rt.gameObject.AddComponent<TextMeshProUGUI>();
            if (font != null) t.font = font;
            t.text = text;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.textWrappingMode = TextWrappingModes.Normal;
            t.raycastTarget = false;
            return t;
        }

        /// <summary>
        /// These colours are read from HudSkin once, when the type is initialized.
        /// </summary>
        private static readonly Color Lime = HudSkin.Lime;
        private static readonly Color Ink = HudSkin.Ink;
        private static readonly Color CardBg = HudSkin.Surface2;
        private static readonly Color TextHi = HudSkin.TextHi;
        private static readonly Color Text2 = HudSkin.Text2;
    }
}
