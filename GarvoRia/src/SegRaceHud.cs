/*
 * Shows a slanted forecast card near the top of the screen during a segment, with the projected
 * time, the record, the difference and, once collapsed, the distance to the finish. Update hides
 * it while another HUD draws the same data, builds the UI only on first need and fades the card
 * through a CanvasGroup. About six seconds after a segment starts, it collapses the card to a
 * shorter height. Visible toasts and prompts push the card further down, and the texts are
 * refreshed only while the card should show.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>Panel prognozy czasu w kształcie równoległoboku.</summary>
    public class SegRaceHud : MonoBehaviour
    {
        public SegmentLive live;
        public SegPrompt prompt;

        public const float W = 580f, H = 80f;
        const float MiniH = 52f, MetaX = 190f, MetaW = 200f;

        Canvas canvas;
        RectTransform card;
        CanvasGroup group;
        UiSlantRect bar;
        TMP_Text head, proj, rec, delta, metaLbl, metaVal;
        Color col = SegPace.Green;
        /// <summary>
        /// Segment id and start time driving the collapse timer; zw is the collapse progress, from
        /// 0 (full) to 1 (mini).
        /// </summary>
        string zwSeg = "";
        float zw, zwOd;

        void Build()
        {
            // The canvas sort order is offset by SegToast.SortBoost.
            canvas = EventUi.MakeCanvas("OdcinkiWyscigCanvas", 30 + SegToast.SortBoost, transform);
            foreach (var gr in canvas.GetComponentsInChildren<GraphicRaycaster>()) gr.enabled = false; // dotyk idzie do gry
            card = EventUi.Rect("Panel", canvas.transform);
            group = card.gameObject.AddComponent<CanvasGroup>();
            // Starts transparent; Update fades it in.
            group.alpha = 0f;
            group.blocksRaycasts = false;

            var bg = EventUi.Card(card, "Bg", new Color(HudSkin.Navy2.r, HudSkin.Navy2.g, HudSkin.Navy2.b, 0.62f), 10f, false);
            EventUi.Stretch(bg.rectTransform, 0f, 0f, 0f, 0f);
            bar = EventUi.Card(card, "Bar", SegPace.Green, 10f, false);
            // The accent bar is a 10-unit strip on the left, and Update resizes its height along
            // with the card.
            EventUi.Place(bar.rectTransform, new Vector2(0, 0), new Vector2(0, 0), new Vector2(10f, 0), new Vector2(10f, H));

            head = EventUi.Ellipsis(EventUi.Text(card, "Naglowek", "", 13f, HudSkin.Text2, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.TopLeft, false));
            EventUi.TopLeft(head.rectTransform, 36f, 10f, 330f, 20f);
            head.characterSpacing = 1.2f;
            proj = EventUi.Text(card, "Prognoza", "", 32f, HudSkin.TextHi, UiRuntimeFonts.Display, TextAlignmentOptions.TopLeft, false);
            EventUi.TopLeft(proj.rectTransform, 36f, 30f, 300f, 44f);
            rec = EventUi.Ellipsis(EventUi.Text(card, "Rekord", "", 13f, HudSkin.Muted, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.TopRight, false));
            EventUi.TopLeft(rec.rectTransform, 334f, 10f, 222f, 20f);
            rec.characterSpacing = 1.2f;
            delta = EventUi.Text(card, "Roznica", "", 30f, SegPace.Green, UiRuntimeFonts.Display, TextAlignmentOptions.TopRight, false);
            EventUi.TopLeft(delta.rectTransform, 334f, 30f, 222f, 44f);

            metaLbl = EventUi.Text(card, "DoMetyEtykieta", "DO METY", 11.5f, HudSkin.Muted, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.Top, false);
            EventUi.TopLeft(metaLbl.rectTransform, MetaX, 5f, MetaW, 16f);
            metaLbl.characterSpacing = 1.3f;
            metaVal = EventUi.Text(card, "DoMety", "", 26f, HudSkin.TextHi, UiRuntimeFonts.Display, TextAlignmentOptions.Top, false);
            EventUi.TopLeft(metaVal.rectTransform, MetaX, 17f, MetaW, 32f);
            // The finish-distance pair starts hidden and appears only as the card collapses.
            metaLbl.alpha = 0f;
            metaVal.alpha = 0f;
        }

        void Update()
        {
            if (live == null) return;

            if (HudNowy.Aktywny && SegLiveBoard.RysujeNowyHud)
            {   // nowy HUD rysuje prognozę i rekord — inaczej dochodzi drugi panel
                if (group != null && group.alpha > 0f) group.alpha = 0f;
                return;
            }
            var r = live.Current;
            // The card needs an active race with a segment and RideOn with 1.2f, and it must not
            // compete with the climb panel or the BezHud mode.
            bool show = r.on && r.seg != null && SegPace.RideOn(live, 1.2f) &&
                        !SegClimbHud.Showing && !HudV3Controller.BezHud;   // prognoza znika, gdy widać panel podjazdu
            if (canvas == null)
            {
                if (!show) return;                                  // nie stawiamy HUD-u na zapas
                Build();
            }
            float dt = Time.unscaledDeltaTime;
            // Fades in at 5 per second (0.2 s) and out at 2 per second (0.5 s).
            group.alpha = Mathf.MoveTowards(group.alpha, show ? 1f : 0f, dt * (show ? 5f : 2f));
            // Once the card is fully hidden, the collapse state resets, so the next showing starts
            // expanded.
            if (group.alpha <= 0.001f) { zw = 0f; zwSeg = ""; return; }

            // ~6 s po starcie odcinka panel się zwija — zostaje prognoza i różnica
            string sid = show ? r.seg.id : zwSeg;
            // While hiding, sid stays equal to zwSeg, so fading out does not restart the timer; a
            // new segment id does restart it.
            if (sid != zwSeg) { zwSeg = sid; zwOd = Time.unscaledTime; }
            float want = show && Time.unscaledTime - zwOd >= 6f ? 1f : 0f;
            // zw takes 0.4 s to travel either way; the card height eases from 80 to 52 and the
            // value row moves from y 30 to 4.
            zw = Mathf.MoveTowards(zw, want, dt * 2.5f);
            float ch = Mathf.Lerp(H, MiniH, zw);
            float ty = Mathf.Lerp(30f, 4f, zw);
            // head and rec are gone by zw ≈ 0.56, while the finish pair starts at zw ≈ 0.44 and is
            // full at 1; at zw = 0.5, for example, info is 0.1 and metaA is 0.1.
            float info = 1f - Mathf.Clamp01(zw * 1.8f);                    // znika pierwsze
            head.alpha = info;
            rec.alpha = info;
            // The finish pair stays hidden for segments of 1 m or less, except while the card is
            // hiding, when it keeps following zw.
            float metaA = r.lenM > 1f || !show ? Mathf.Clamp01(zw * 1.8f - 0.8f) : 0f;   // wraca później
            metaLbl.alpha = metaA;
            metaVal.alpha = metaA;
            EventUi.TopLeft(proj.rectTransform, 36f, ty, 300f, 44f);
            EventUi.TopLeft(delta.rectTransform, 334f, ty, 222f, 44f);
            EventUi.Place(bar.rectTransform, new Vector2(0, 0), new Vector2(0, 0), new Vector2(10f, 0), new Vector2(10f, ch));

            // odstęp od góry, większy gdy widać toast lub podpowiedź
            float baseY = 230f + SegUi.Shift() + 14f + EventUi.SafeInsets().y;   // HUD z dala od notcha
            if (live.Toast.IsShowing || Komunikaty.KartaWidac) baseY += SegPanele.ToastH + 12f;
            if (prompt != null && prompt.Visible) baseY += SegPanele.PromptH + 12f;
            Vector2 sz = EventUi.CanvasSize();
            // The width is capped to leave 16 on each side of a narrow canvas.
            EventUi.Place(card, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -baseY), new Vector2(Mathf.Min(W, sz.x - 32f), ch));
            float sc = SegPanele.Skala;             // wielkość z ustawień
            // Scale is written only when it differs, so the transform is not touched every frame.
            if (Mathf.Abs(card.localScale.x - sc) > 0.001f) card.localScale = new Vector3(sc, sc, 1f);

            // While the card fades out, the texts keep their last values.
            if (!show) return;

            col = Color.Lerp(col, SegPace.For(r.ratio), 1f - Mathf.Exp(-dt * 3f));
            bar.color = col;
            head.text = "PROGNOZA · " + r.seg.name.ToUpperInvariant() + " · " + SegPace.Km(r.coveredM) + " / " + SegPace.Km(r.lenM) + " KM";
            // dystans do mety
            float rem = Mathf.Max(0f, r.lenM - r.coveredM);
            // Under 1000 m the remainder is rounded to tens, so 437 m gives 440 M; segments of 1 m
            // or less show nothing.
            string d = r.lenM <= 1f ? "" : (rem >= 1000f ? SegPace.Km(rem) + " KM" : (Mathf.RoundToInt(rem / 10f) * 10) + " M");
            if (metaVal.text != d) metaVal.text = d;
            // Seconds are converted to whole milliseconds for Odcinki.Fmt.
            proj.text = Odcinki.Fmt(Mathf.RoundToInt(r.projectedS * 1000f));
            // A record of zero or less counts as none, so no difference is shown.
            if (r.recordS > 0f)
            {
                rec.text = "KORONA " + Odcinki.Fmt(Mathf.RoundToInt(r.recordS * 1000f));
                delta.text = SegPace.Delta(r.projectedS - r.recordS);
            }
            else
            {
                rec.text = "BEZ KORONY";
                delta.text = "PIERWSZY";
            }
            delta.color = col;
        }
    }
}
