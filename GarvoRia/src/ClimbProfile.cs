using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Profil wysokości jednego odcinka-podjazdu (SegDto.start_m..end_m) z osi trasy: wysokości
    /// co ok. 10 m, długość, przewyższenie, średnie i największe nachylenie.
    /// </summary>
    public class ClimbProfile
    {
        const float Okno = 50f;     // okno nachylenia [m]

        public string segId;
        public float lenM, gainM, avgPct, maxPct;
        /// <summary>Wysokości [m] co <see cref="krok"/> metrów od startu odcinka.</summary>
        public float[] h;
        public float krok;

        /// <summary>Odcinek bez typu naprawdę się wznosi (średnio od 2 %, co najmniej 10 m w górę).</summary>
        public bool Climbs => gainM >= 10f && avgPct >= 2f;

        /// <summary>Profil odcinka z osi trasy; null bez osi albo dla odcinka krótszego niż 20 m.</summary>
        public static ClimbProfile Build(RoadPath path, SegDto s)
        {
            if (path == null || s == null || path.TotalLength <= 0f) return null;
            float a = s.start_m;
            float b = s.end_m > s.start_m ? s.end_m : s.start_m + s.length_m;
            float len = b - a;
            if (len < 20f) return null;
            int n = Mathf.Clamp(Mathf.CeilToInt(len / 10f), 8, 600) + 1;
            var p = new ClimbProfile { segId = s.id, lenM = len, krok = len / (n - 1), h = new float[n] };
            for (int i = 0; i < n; i++) p.h[i] = path.SamplePos(a + i * p.krok).y;
            for (int i = 1; i < n; i++) if (p.h[i] > p.h[i - 1]) p.gainM += p.h[i] - p.h[i - 1];
            p.avgPct = (p.h[n - 1] - p.h[0]) / len * 100f;
            int w = p.Okienko();
            for (int i = w; i < n; i++) p.maxPct = Mathf.Max(p.maxPct, (p.h[i] - p.h[i - w]) / (w * p.krok) * 100f);
            return p;
        }

        int Okienko() => Mathf.Clamp(Mathf.RoundToInt(Okno / krok), 1, h.Length - 1);

        /// <summary>Nachylenie [%] w oknie 50 m wokół dystansu d od startu odcinka.</summary>
        public float GradeAt(float d)
        {
            int w = Okienko();
            int i0 = Mathf.Clamp(Mathf.RoundToInt(d / krok) - w / 2, 0, h.Length - 1 - w);
            return (h[i0 + w] - h[i0]) / (w * krok) * 100f;
        }

        /// <summary>Przewyższenie [m], które zostało od dystansu d do końca odcinka.</summary>
        public float GainAfter(float d)
        {
            float x = Mathf.Clamp(d, 0f, lenM) / krok;
            int i = Mathf.Min(Mathf.FloorToInt(x), h.Length - 1);
            float s = 0f;
            if (i + 1 < h.Length)
            {
                float teraz = Mathf.Lerp(h[i], h[i + 1], x - i);
                if (h[i + 1] > teraz) s += h[i + 1] - teraz;
            }
            for (int k = i + 2; k < h.Length; k++) if (h[k] > h[k - 1]) s += h[k] - h[k - 1];
            return s;
        }
    }
}
