/*
 * Fills a week card with seven bars scaled to the busiest day's minutes, plus totals for time,
 * distance and calories, taken from RideLog's running or riding figures depending on
 * DyscyplinaGry.Bieganie. OnEnable subscribes Refresh to both change events, calls RideLog.Touch
 * and refreshes; OnDisable unsubscribes.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Widok karty „Tydzień”: siedem słupków minut + czas, dystans i kcal tygodnia.
    /// Przy dyscyplinie BIEG (DyscyplinaGry.Bieganie) karta pokazuje tygodnie biegowe.
    /// </summary>
    public class WeekCardView : MonoBehaviour
    {
        public TMP_Text timeText;
        public TMP_Text distText;
        public TMP_Text kcalText;

        /// <summary>
        /// One bar per RideLog week index; missing or null entries are skipped. Heights range from
        /// barMin for zero minutes to barMax for the busiest day.
        /// </summary>
        public RectTransform[] bars = new RectTransform[7];
        public float barMin = 7f;
        public float barMax = 62f;

        static readonly Color Lime    = HudSkin.Lime;
        static readonly Color LimeOff = new Color(1f, 1f, 1f, 0.14f);

        /// <summary>
        /// The header is found lazily under a child named 'Head'. Its original text is cached once,
        /// so the running suffix is always appended to the original and never stacks.
        /// </summary>
        TMP_Text head;
        string headOrig;

        void OnEnable()
        {
            RideLog.Changed += Refresh;
            DyscyplinaGry.Changed += Refresh;
            RideLog.Touch();
            Refresh();
        }
        void OnDisable()
        {
            RideLog.Changed -= Refresh;
            DyscyplinaGry.Changed -= Refresh;
        }

        public void Refresh()
        {
            bool biegu = DyscyplinaGry.Bieganie;
            if (head == null)
            {
                var h = transform.Find("Head");
                head = h != null ? h.GetComponent<TMP_Text>() : null;
                if (head != null) headOrig = head.text;
            }
            if (head != null)
                head.text = biegu ? headOrig + " · BIEG" : headOrig;   // gracz widzi, czyje ma tygodnie na karcie
            float max = 0f;
            var vals = new float[7];
            for (int i = 0; i < 7; i++)
            {
                vals[i] = biegu ? RideLog.RunWeekMinutes(i) : RideLog.WeekMinutes(i);
                if (vals[i] > max) max = vals[i];
            }
            for (int i = 0; i < 7; i++)
            {
                var bar = bars != null && i < bars.Length ? bars[i] : null;
                if (bar == null) continue;
                // Linear relative to the maximum: with a maximum of 60, a 30-minute day gets 7 +
                // 0.5·55 = 34.5. When every day is zero, all bars stay at barMin.
                float h = max > 0f ? Mathf.Lerp(barMin, barMax, vals[i] / max) : barMin;
                bar.sizeDelta = new Vector2(bar.sizeDelta.x, h);
                // brak minut = przygaszony słupek, dzień z jazdą pełny lime
                var img = bar.GetComponent<Image>();
                if (img != null) img.color = vals[i] > 0f ? Lime : LimeOff;
            }
            float seconds = biegu ? RideLog.RunWeekTimeSec : RideLog.WeekTimeSec;
            float distM   = biegu ? RideLog.RunWeekDistM : RideLog.WeekDistM;
            float kcal    = biegu ? RideLog.RunWeekKcal : RideLog.WeekKcal;
            if (timeText != null)
                timeText.text = Mathf.FloorToInt(seconds / 3600f) + "h " + Mathf.FloorToInt(seconds % 3600f / 60f) + "m";
            if (distText != null)
                distText.text = (distM / 1000f).ToString("0.0").Replace('.', ',') + " km";   // PL-PL, jak cała reszta appki
            if (kcalText != null)
                kcalText.text = Mathf.RoundToInt(kcal).ToString("N0").Replace(",", " ").Replace("\u00A0", " ");
        }
    }
}
