/*
 * Holds a runner's lateral offset, sampled every step metres along a route, and interpolates it by
 * distance. Podepnij chooses the profile a RoadPath gets. A component already in the scene with
 * zPaczki set wins if its route id matches, it has at least two samples and a positive step, and
 * its length fits the path. Otherwise Wczytaj reads a text asset and the result is written into
 * the existing or a new component, with zPaczki cleared. If no file is usable, the existing
 * component is destroyed. DlugoscPasuje is the length check shared by both paths.
 */
using System.Globalization;
using UnityEngine;

namespace GarvoRia
{
    // Linia biegacza: boczne przesunięcie [m] co krok jako funkcja d wzdłuż trasy,
    // wczytywana z Resources/BiegPas/<routeId> albo wpięta w scenę przy budowie paczki mapy.
    public class BiegPasProfil : MonoBehaviour
    {
        [Tooltip("Krok wartości wzdłuż trasy [m]")]
        public float step = 5f;

        [Tooltip("Linia biegacza od osi trasy [m] per próbka, + = w prawo od kierunku biegu")]
        public float[] lane;

        public string routeId;

        [Tooltip("Długość trasy, na której zmierzono linię [m]; 0 = nieznana")]
        public float dl;

        [Tooltip("Linia wpięta w scenę świata przy budowie paczki mapy (eval_wpnij.cs), a nie z pliku w grze")]
        public bool zPaczki;

        /// <summary>
        /// Returns NaN when there is no data. Distance wraps modulo the profile length, and the
        /// last sample interpolates back to the first. With step 5 and 4 samples, d=23 wraps to 3,
        /// giving pozycja 0.6: a blend of lane[0] and lane[1] at 0.6. d=18 gives pozycja 3.6: a
        /// blend of lane[3] and lane[0].
        /// </summary>
        public float Lane(float d)
        {
            if (lane == null || lane.Length == 0 || step <= 0f)
                return float.NaN;
            float pozycja = Mathf.Repeat(d, lane.Length * step) / step;
            // Clamps in case float rounding in Repeat yields a position equal to the sample count.
            int i = Mathf.Clamp((int)pozycja, 0, lane.Length - 1);
            int j = i + 1 < lane.Length ? i + 1 : 0;
            return Mathf.Lerp(lane[i], lane[j], pozycja - i);
        }

        // Wczytuje profil biegacza dla trasy i podpina jako komponent na RoadPath.
        // Brak/zły plik = biegacz bez profilu. Linia wpięta w scenę (zPaczki) ma
        // pierwszeństwo przed Resources, o ile pasuje do długości trasy.
        public static void Podepnij(RoadPath p, string routeId)
        {
            if (p == null)
                return;
            var wpięta = p.GetComponent<BiegPasProfil>();
            if (wpięta != null && wpięta.zPaczki && !string.IsNullOrEmpty(routeId)
                    && wpięta.routeId == routeId && wpięta.lane != null
                    && wpięta.lane.Length >= 2 && wpięta.step > 0f
                    && DlugoscPasuje(wpięta.dl > 0f ? wpięta.dl : wpięta.lane.Length * wpięta.step, p.TotalLength))
            {
                Debug.Log(string.Format(
                    "[biegacz] pas {0}: profil z paczki mapy {1} × {2:F1} m (1 m od prawej krawędzi jezdni)",
                    routeId, wpięta.lane.Length, wpięta.step));
                return;
            }
            // Logs when an embedded profile for this route, with data, was rejected, and then
            // falls through to the file.
            if (wpięta != null && wpięta.zPaczki && wpięta.routeId == routeId
                    && wpięta.lane != null && wpięta.lane.Length >= 2)
                Debug.LogWarning(string.Format(
                    "[biegacz] pas {0}: profil z paczki mapy na inną długość trasy ({1:F0} m ≠ {2:F0} m), biorę plik z gry",
                    routeId, wpięta.dl, p.TotalLength));
            float krok = 0f;
            float dlPliku = 0f;
            // An empty routeId means no file is looked up at all.
            float[] wynik = string.IsNullOrEmpty(routeId)
                ? null : Wczytaj(routeId, p.TotalLength, out krok, out dlPliku);
            if (wynik == null)
            {
                // Removes the rejected embedded profile so the path is left without one. Destroy
                // takes effect at the end of the frame.
                if (wpięta != null)
                    Object.Destroy(wpięta);
                return;
            }
            // An existing component is reused and overwritten. Clearing zPaczki marks the data as
            // file-sourced, so a later Podepnij will not treat it as embedded.
            BiegPasProfil b = wpięta != null ? wpięta : p.gameObject.AddComponent<BiegPasProfil>();
            b.step = krok;
            b.lane = wynik;
            b.routeId = routeId;
            b.dl = dlPliku;
            b.zPaczki = false;
        }

        // Plik zmierzony na innej długości trasy (mapa przebudowana po pomiarze) = bez profilu.
        static bool DlugoscPasuje(float dl, float dlTrasy)
        {
            // Tolerance is the larger of 5 m and 1% of the route: 20 m for a 2000 m route, 5 m for
            // a 300 m one. A route length of 0 or less accepts any value.
            return dlTrasy <= 0f
                || Mathf.Abs(dl - dlTrasy) <= Mathf.Max(5f, 0.01f * dlTrasy);
        }

        // Lista wartości rozdzielana spacjami, nie przecinkami.
        static float[] Wczytaj(string routeId, float dlTrasy, out float krok, out float dlPliku)
        {
            krok = 0f;
            dlPliku = 0f;
            var plik = Resources.Load<TextAsset>("BiegPas/" + routeId);
            if (plik == null)
                return null;
            var ci = CultureInfo.InvariantCulture;
            // dl stays 0 if the file has no "dl=" line, and the length check then rejects it for
            // any route longer than 5 m.
            float dl = 0f;
            float[] lane = null;
            // Trim also strips '\r', so files with CRLF line endings parse the same way.
            foreach (string wiersz in plik.text.Split('\n'))
            {
                string s = wiersz.Trim();
                if (s.Length == 0 || s[0] == '#')
                    continue;
                // A failed TryParse sets krok to 0, which gets the file rejected below.
                if (s.StartsWith("krok="))
                    float.TryParse(s.Substring(5), NumberStyles.Float, ci, out krok);
                else if (s.StartsWith("dl="))
                    float.TryParse(s.Substring(3), NumberStyles.Float, ci, out dl);
                else
                {
                    // Each data line replaces any earlier one, so the last line wins. Values must
                    // be separated by single spaces with a dot decimal point; doubled spaces
                    // produce an empty entry that fails to parse.
                    var wartosci = s.Split(' ');
                    lane = new float[wartosci.Length];
                    for (int i = 0; i < wartosci.Length; i++)
                        if (!float.TryParse(wartosci[i], NumberStyles.Float, ci, out lane[i]))
                        {
                            // A bad value discards only this line; a later valid line can still
                            // set lane.
                            lane = null;
                            break;
                        }
                }
            }
            if (lane == null || lane.Length < 2 || krok <= 0f)
            {
                Debug.LogWarning("[biegacz] pas " + routeId + ": zły plik BiegPas");
                return null;
            }
            dlPliku = dl;
            if (!DlugoscPasuje(dl, dlTrasy))
            {
                Debug.LogWarning(string.Format(
                    "[biegacz] pas {0}: długość trasy {1:F0} m ≠ {2:F0} m w pliku (mapa przebudowana?) — biegacz bez profilu",
                    routeId, dlTrasy, dl));
                return null;
            }
            Debug.Log(string.Format(
                "[biegacz] pas {0}: profil {1} × {2:F1} m (1 m od prawej krawędzi jezdni)",
                routeId, lane.Length, krok));
            return lane;
        }
    }
}
