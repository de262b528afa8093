/*
 * Shows queued banners one at a time on a canvas that is built on first use. Show stores each
 * banner's fields as a string array, and Next takes the next one, fills the texts and sets an
 * unscaled-time deadline. Update fades the card in until that deadline, then fades it out and
 * calls Next once it is nearly transparent. While Komunikaty.ZajetaGora holds, the card fades out
 * quickly and its countdown pauses.
 */
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
namespace GarvoRia {

/// Baner odcinka: karta nad TTB, znika sam; kolejne czekają w kolejce.
public class SegToast : MonoBehaviour
{
    /// <summary>
    /// The highlight flag is stored as "1"/"0" and the duration as invariant-culture text, and Next
    /// parses them back.
    /// </summary>
    Queue<string[]> queue = new Queue<string[]>();   // {eyebrow, big, sub, highlight, seconds, stats}
    Canvas canvas;
    CanvasGroup group;
    public static int SortBoost;
    RectTransform card;
    UiSlantRect bg;
    TMP_Text eyebrow, big, sub, stats;
    /// <summary>
    /// until is the current banner's deadline in unscaled time; -1 means idle, which lets Show
    /// start the first banner at once.
    /// </summary>
    float until = -1f, fade;

    void Build()
    {
        // SortBoost is read only here, so changing it later does not affect a canvas that already
        // exists.
        canvas = EventUi.MakeCanvas("OdcinkiToastCanvas", 31 + SortBoost, transform);
        foreach (var r in canvas.GetComponentsInChildren<UnityEngine.UI.GraphicRaycaster>()) r.enabled = false;   // baner nie łapie kliknięć
        card = EventUi.Rect("Toast", canvas.transform);
        EventUi.Place(card, new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0f, -Top), new Vector2(620f, Height));
        group = card.gameObject.AddComponent<CanvasGroup>();
        // The card starts fully transparent, and Update brings it in gradually.
        group.alpha = 0f; group.blocksRaycasts = false;
        bg = EventUi.Card(card, "Bg", new Color(HudSkin.Navy2.r, HudSkin.Navy2.g, HudSkin.Navy2.b, .92f), 10f, false);
        EventUi.Stretch(bg.rectTransform, 0f, 0f, 0f, 0f);
        EventUi.Place(EventUi.Card(card, "Bar", HudSkin.Lime, 10f, false).rectTransform, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(10f, 0f), new Vector2(8f, Height));
        eyebrow = EventUi.Text(card, "Eyebrow", "", 14f, HudSkin.Lime, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.TopLeft, false);
        EventUi.TopLeft(eyebrow.rectTransform, 34f, 12f, 560f, 22f);
        eyebrow.characterSpacing = 1.5f;
        big = EventUi.Text(card, "Big", "", 40f, HudSkin.TextHi, UiRuntimeFonts.Display, TextAlignmentOptions.TopLeft, false);
        EventUi.TopLeft(big.rectTransform, 34f, 32f, 560f, 48f);
        sub = EventUi.Text(card, "Sub", "", 15f, HudSkin.Text2, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.TopLeft, false);
        EventUi.TopLeft(sub.rectTransform, 34f, 82f, 570f, 22f);
        EventUi.Ellipsis(sub);
        stats = EventUi.Text(card, "Staty", "", 17f, HudSkin.TextHi, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.TopRight, false);
        EventUi.TopLeft(stats.rectTransform, 300f, 30f, 296f, 50f);
        stats.lineSpacing = -8f;
    }
    public bool IsShowing => group != null && group.alpha > 0.05f;   // widać = coś siada na GÓŁĘ → zegar licznika go chowa

    public void Show(string eyebrowText, string bigText, string subText, bool hi, float seconds, string statsText = "")
    {
        queue.Enqueue(new[] { eyebrowText ?? "", bigText ?? "", subText ?? "", hi ? "1" : "0", seconds.ToString(CultureInfo.InvariantCulture), statsText ?? "" });
        // While a banner is active, the new one waits in the queue until Update calls Next after
        // the fade-out.
        if (until < 0f) Next();
    }

    void Next()
    {
        if (queue.Count == 0) { until = -1f; return; }
        if (canvas == null) Build();
        var t = queue.Dequeue();
        eyebrow.text = t[0]; big.text = t[1]; sub.text = t[2]; stats.text = t.Length > 5 ? t[5] : "";
        bool hi = t[3] == "1";
        sub.color = hi ? HudSkin.Lime : HudSkin.Text2;
        big.color = hi ? HudSkin.Lime : HudSkin.TextHi;
        // For example, seconds = 3 keeps the banner up until 3 s of real time from now, whatever
        // Time.timeScale is.
        until = Time.unscaledTime + float.Parse(t[4], CultureInfo.InvariantCulture);
        fade = 0f;
    }

    public const float Top = 230f, Height = 112f;
    /// <summary>
    /// Holds the last applied offset, so Place runs only when SegUi.Shift moves the card by more
    /// than half a unit.
    /// </summary>
    float placedY = Top;

    void Update()
    {
        if (group == null) return;
        float y = Top + SegUi.Shift();
        float sk = SegPanele.Skala;   // Ustawienia → wynik: rozmiar karty przyciętej do ekranu
        if (Mathf.Abs(card.localScale.x - sk) > 0.001f) card.localScale = new Vector3(sk, sk, 1);
        if (Mathf.Abs(y - placedY) > .5f) { placedY = y; EventUi.Place(card, new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0f, -y), new Vector2(620f, Height)); }
        // Static copy of the visibility state, refreshed every frame for other code to read.
        Widac = group.alpha > 0.05f;
        // When idle, alpha drops at 4 per second, so a full fade takes 0.25 s.
        if (until < 0f) { group.alpha = Mathf.MoveTowards(group.alpha, 0f, Time.unscaledDeltaTime * 4f); return; }
        // Adding deltaTime to until freezes the countdown, so the banner returns with its
        // remaining time once the spot is free.
        if (Komunikaty.ZajetaGora)   // plakieta właśnie tu siada (np. „PIŁA SAMA ZJECHAŁA”) — nie stać jej na sobie
        { group.alpha = Mathf.MoveTowards(group.alpha, 0f, Time.unscaledDeltaTime * 8f); until += Time.unscaledDeltaTime; return; }
        // In no-HUD mode the target is 0: the banner stays hidden but its time still runs out.
        if (Time.unscaledTime < until) group.alpha = Mathf.MoveTowards(group.alpha, Mathf.Clamp01(HudV3Controller.BezHud ? 0f : 1f), Time.unscaledDeltaTime * 5f);
        else
        {
            group.alpha = Mathf.MoveTowards(group.alpha, 0f, Time.unscaledDeltaTime * 4f);
            // The next banner starts only when alpha is 0.01 or lower, so two banners never
            // overlap. An empty queue sets until back to -1.
            if (group.alpha <= 0.01f) Next();
        }
    }
    public static bool Widac;    // baner siedzi TUŻ POD TTB (Top 230 + Height 112) i ma 31+: wynik/korona bieży pod nim i go zaciera
}
}
