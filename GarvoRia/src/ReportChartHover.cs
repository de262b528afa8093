/*
 * Turns the pointer position over a report chart into a vertical marker and a value card. Enter
 * and move events convert the pointer into a 0–1 fraction across the area's width and pass it to
 * ShowAt. ShowAt asks the report for the sample at that fraction and positions both elements.
 * Exit, disable, a point outside the rect or a failed sample hides both.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace GarvoRia
{
    // Wykres raportu: najazd myszy pokazuje znacznik + kartę pkt. — czas,
    // moc [W], bpm, rpm; w dyscyplinie biegowej tempo, bpm i kadencja.
    public class ReportChartHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerMoveHandler
    {
        public RideReport report;
        public RectTransform area;       // rect wykresu
        public RectTransform marker;     // pionowa kreska kursora
        public RectTransform tip;        // karta pkt. (podąża za kursorem)
        public TMP_Text tipText;

        private const float TipHalfW = 122f; // połowa szerokości karty — clamp karty w pasie

        public void OnPointerEnter(PointerEventData e) { Move(e); }
        public void OnPointerMove(PointerEventData e) { Move(e); }
        public void OnPointerExit(PointerEventData e) { Hide(); }
        private void OnDisable() { Hide(); }

        private void Hide()
        {
            // The activeSelf checks skip redundant SetActive calls on every exit or disable.
            if (marker != null && marker.gameObject.activeSelf) marker.gameObject.SetActive(false);
            if (tip != null && tip.gameObject.activeSelf) tip.gameObject.SetActive(false);
        }

        private void Move(PointerEventData e)
        {
            if (area == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(area, e.position, e.enterEventCamera, out var lp)) { Hide(); return; }
            // The fraction is measured from the rect's left edge and clamped to 0..1, and the Max
            // guards against a zero-width rect. For example, xMin −300, width 600 and the pointer
            // at 0 give 0.5.
            ShowAt(Mathf.Clamp01((lp.x - area.rect.xMin) / Mathf.Max(1f, area.rect.width)));
        }

        public void ShowAt(float frac)
        {
            if (report == null || area == null) return;
            // When SampleAt reports no sample at this fraction, the marker and card are hidden
            // rather than left showing stale values.
            if (!report.SampleAt(frac, out string tStr, out int p, out int bpm, out int rpm)) { Hide(); return; }
            float aw = area.rect.width;
            float x = frac * aw;
            if (marker != null)
            {
                if (!marker.gameObject.activeSelf) marker.gameObject.SetActive(true);
                marker.anchoredPosition = new Vector2(x, 0f);
            }
            if (tip != null)
            {
                if (!tip.gameObject.activeSelf) tip.gameObject.SetActive(true);
                // The card centre is kept TipHalfW from each edge so the card stays inside the
                // chart: width 600 and x 30 put it at 122.
                tip.anchoredPosition = new Vector2(Mathf.Clamp(x, TipHalfW, aw - TipHalfW), -8f);
            }
            if (tipText != null)
            {
                // A negative bpm or rpm from SampleAt is shown as a dash instead of a number.
                string bpmStr = bpm >= 0 ? bpm + " bpm" : "– bpm";
                string rpmStr = rpm >= 0 ? rpm + " rpm" : "– rpm";
                tipText.text = $"<size=12><color=#B9C0C6>{tStr}</color></size>\n" +
                    (report.Bieg
                        ? $"{HudV3Controller.Tempo(report.SpeedAt(frac))} /km · {bpmStr} · kadencja {(rpm >= 0 ? rpm.ToString() : "–")}"
                        : $"{p} W · {bpmStr} · {rpmStr}");
            }
        }
    }
}
