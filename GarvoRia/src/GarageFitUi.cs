/*
 * Whenever the component is enabled, it reads saved FTP, weight and points from PlayerPrefs and
 * fills each assigned label, showing a dash for unset values.
 */
using UnityEngine;
using TMPro;

namespace GarvoRia
{
    /// <summary>
    /// Ekran garażu — wypełnia statystyki zawodnika (FTP, waga, W/kg, punkty)
    /// na podstawie danych zapisanych w PlayerPrefs.
    /// </summary>
    public class GarageFitUi : MonoBehaviour
    {
        [Header("Statystyki")]
        public TMP_Text statFtp;
        public TMP_Text statWeight;
        public TMP_Text statWkg;
        public TMP_Text statPoints;

        /// <summary>
        /// Runs on every activation, so values saved elsewhere appear when the screen reopens.
        /// </summary>
        void OnEnable()
        {
            RefreshStats();
        }

        void RefreshStats()
        {
            float ftp    = PlayerPrefs.GetFloat("bramevel.ftp", 0f);
            float weight = PlayerPrefs.GetFloat("bramevel.weightKg", 0f);

            if (statFtp != null)    statFtp.text    = ftp > 0f ? $"{ftp:0} W" : "—";
            if (statWeight != null) statWeight.text = weight > 0f ? $"{weight:0.#} kg" : "—";
            // Needs both values positive, avoiding division by zero; 250 W and 72.5 kg give "3.4".
            if (statWkg != null)    statWkg.text    = (ftp > 0f && weight > 0f) ? (ftp / weight).ToString("0.0") : "—";
            // Uses the pl-PL culture for digit grouping, whatever the device culture is.
            if (statPoints != null) statPoints.text = PlayerPrefs.GetInt("bramevel.points", 0).ToString("N0", new System.Globalization.CultureInfo("pl-PL"));
        }
    }
}
