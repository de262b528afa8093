using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Płynna linia osi jezdni wzdłuż dystansu spline'u.
    /// Próbki: bok w metrach, + = w stronę prawostronną kierunku jazdy.
    /// Gdy brak próbek, zwracana jest wartość zapasowa.
    /// </summary>
    public class LaneProfile : MonoBehaviour
    {
        [Tooltip("Krok próbek wzdłuż trasy [m]")]
        public float step = 5f;
        [Tooltip("Przesunięcie od osi jezdni per próbka [m], + = w prawo od kierunku jazdy")]
        public float[] lane;

        public float Lane(float d, float fallback)
        {
            if (lane == null || lane.Length == 0 || step <= 0f) return fallback;
            float total = lane.Length * step;
            // Wraps distance into one lap; with step 5 and 4 samples, total is 20, so d = 22
            // becomes 2, giving f = 0.4.
            d = Mathf.Repeat(d, total);       // pętla trasa (spline cykliczny)
            float f = d / step;
            int i0 = Mathf.Clamp((int)f, 0, lane.Length - 1);
            // Past the last sample the next index wraps to the first, so the offset blends toward
            // the first sample until the lap wraps.
            int i1 = (i0 + 1) % lane.Length;
            return Mathf.Lerp(lane[i0], lane[i1], f - i0);
        }
    }
}
