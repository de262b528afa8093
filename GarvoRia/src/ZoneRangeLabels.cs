/*
 * Fills six text labels with power ranges derived from the HUD's ftp, once at Start and again
 * whenever Refresh is called.
 */
using UnityEngine;
using TMPro;

namespace GarvoRia
{
    public class ZoneRangeLabels : MonoBehaviour
    {
        public HudV3Controller hud;
        public TMP_Text[] rangeTexts;

        void Start()
        {
            Refresh();
        }

        public void Refresh()
        {
            if (hud == null || rangeTexts == null) return;

            float ftp = hud.ftp;
            // The boundaries are 55, 75, 90, 105 and 120% of ftp, rounded. An ftp of 200 gives
            // 110, 150, 180, 210 and 240, so the labels run from "<110 W" to ">240 W".
            int z1 = Mathf.RoundToInt(ftp * 0.55f);
            int z2 = Mathf.RoundToInt(ftp * 0.75f);
            int z3 = Mathf.RoundToInt(ftp * 0.90f);
            int z4 = Mathf.RoundToInt(ftp * 1.05f);
            int z5 = Mathf.RoundToInt(ftp * 1.20f);

            string[] lbl = new string[]
            {
                "<" + z1 + " W",
                z1 + " - " + z2 + " W",
                z2 + " - " + z3 + " W",
                z3 + " - " + z4 + " W",
                z4 + " - " + z5 + " W",
                ">" + z5 + " W"
            };

            // Texts beyond the sixth are ignored, and null entries are skipped.
            for (int i = 0; i < rangeTexts.Length && i < 6; i++)
            {
                if (rangeTexts[i] != null) rangeTexts[i].text = lbl[i];
            }
        }
    }
}
