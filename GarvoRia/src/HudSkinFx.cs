/*
 * Restyles HUD elements from values already on screen: it parses the power text to color a zone
 * bar and label, and parses the grade text to color that text and its icon. Once per second of
 * unscaled time it rewrites the graph's Y-axis labels and adjusts the children of a TargetBar
 * transform until it finds one. Each part caches its last input and writes to the UI only when
 * that input changes. Other code must assign all references, and nothing runs while hud is null.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace GarvoRia
{
    /// <summary>
    ///  HUD-skin kiegészítő: a zóna-sáv, a meredekség-szín, a grafikon Y-skála
    ///  és a target-sáv frissítése ugyanarról a vezérlőről.
    /// </summary>
    public class HudSkinFx : MonoBehaviour
    {
        [System.NonSerialized] public HudV3Controller hud;

        [System.NonSerialized] public Image zoneBar;
        [System.NonSerialized] public TMP_Text zoneLbl;
        [System.NonSerialized] public TMP_Text gradeText;
        [System.NonSerialized] public Image gradeIco;
        [System.NonSerialized] public TMP_Text[] graphY;
        public HudSkinFx() { }

        static readonly string[] ZoneNames = { "Z1", "Z2", "Z3", "Z4", "Z5", "Z6" };
        static readonly Color Idle = new Color(0.808f, 0.969f, 0.078f, 0.9f);
        static readonly Color Down = new Color(0.302f, 0.545f, 1f, 1f);
        static readonly Color Amber = new Color(0.918f, 0.702f, 0.031f, 1f);
        static readonly Color Orange = new Color(0.976f, 0.451f, 0.086f, 1f);
        /// <summary>
        /// The initial values make the first real input count as a change: for example, empty power
        /// text becomes 0, which differs from int.MinValue.
        /// </summary>
        int lastP = int.MinValue;
        float lastG = float.NaN;
        float lastTop = -1f;
        bool lastBiegY;
        float nextSlow;
        /// <summary>
        /// This is set once TargetBar has been found, so the child search is never repeated after
        /// that.
        /// </summary>
        bool targetBarClean;

        void LateUpdate()
        {
            if (hud == null) return;

            // ---- P-zóna: a teljesítmény-szöveg alapján színezett sáv -----
            if (zoneBar != null && hud.powerText != null)
            {
                int w;
                // Power text that is empty or not a number counts as 0, which gives the idle color
                // and clears the label.
                if (!int.TryParse(hud.powerText.text, out w)) w = 0;
                if (w != lastP)
                {
                    lastP = w;
                    if (w <= 0)
                    {
                        zoneBar.color = Idle;
                        if (zoneLbl != null) zoneLbl.text = "";
                    }
                    else
                    {
                        // The index is clamped to the color table here, and again to ZoneNames
                        // below, so an index outside either range cannot throw.
                        int z = Mathf.Clamp(LiveGraph.ZoneIndex(w, hud.ftp), 0,
                                            LiveGraph.ZoneColors.Length - 1);
                        Color zc = LiveGraph.ZoneColors[z];
                        zoneBar.color = zc;
                        if (zoneLbl != null)
                        {
                            zoneLbl.text = ZoneNames[Mathf.Min(z, ZoneNames.Length - 1)];
                            zoneLbl.color = zc;
                        }
                    }
                }
            }

            // ---- Meredekség-szín: a kiírt meredekség-szöveget követi

            if (gradeText != null)
            {
                string s = gradeText.text;
                float gv = float.NaN;
                if (!string.IsNullOrEmpty(s))
                {
                    // Text such as "5,5 %" becomes "5.5", which the invariant-culture parse
                    // accepts, and GradeColor then returns Amber.
                    s = s.Replace('%', ' ').Replace(',', '.').Trim();
                    if (!float.TryParse(s, System.Globalization.NumberStyles.Float,
                                        System.Globalization.CultureInfo.InvariantCulture, out gv))
                        gv = float.NaN;
                }
                // Grade text that cannot be parsed leaves the previous colors in place, and a
                // change under 0.001 is not treated as new.
                if (!float.IsNaN(gv) && (float.IsNaN(lastG) || Mathf.Abs(gv - lastG) > 0.001f))
                {
                    lastG = gv;
                    Color gc = GradeColor(gv);
                    if (gradeText.color != gc) gradeText.color = gc;
                    if (gradeIco != null && gradeIco.color != gc) gradeIco.color = gc;
                }
            }

            // ---- lassú rész (1 Hz): grafikon-Y skála + target-sáv takarítás ----
            if (Time.unscaledTime < nextSlow) return;
            nextSlow = Time.unscaledTime + 1f;
            if (graphY != null && hud.graph != null)
            {
                bool bieg = hud.graph.Bieg;
                // When Bieg is set, the top is fixed at 20; otherwise it is ftp times
                // maxPowerScale, for example 250 × 1.6 = 400.
                float top = bieg ? 20f : hud.graph.ftp * hud.graph.maxPowerScale;
                if (Mathf.Abs(top - lastTop) > 0.5f || bieg != lastBiegY)
                {
                    lastTop = top;
                    lastBiegY = bieg;
                    // Labels run evenly from index 0 up to top at the last index, so five labels
                    // with a top of 400 read 0, 100, 200, 300, 400. When Bieg is set, the first
                    // label is blank and the others go through Tempo.
                    for (int k = 0; k < graphY.Length; k++)
                        if (graphY[k] != null)
                            graphY[k].text = bieg
                                ? (k == 0 ? "" : HudV3Controller.Tempo(top * k / (graphY.Length - 1f) / 3.6f))
                                : Mathf.RoundToInt(top * k / (graphY.Length - 1f)).ToString();
                }
            }

            // a target-sáv gyerekei: Tile*/*Ico elrejtve, Bg látható, Hairline elrejtve
            if (!targetBarClean)
            {
                Transform tb = null;
                // The search includes inactive children.
                foreach (Transform t in GetComponentsInChildren<Transform>(true))
                    if (t.name == "TargetBar") { tb = t; break; }
                if (tb != null)
                {
                    targetBarClean = true;
                    for (int i = 0; i < tb.childCount; i++)
                    {
                        Transform ch = tb.GetChild(i);
                        string n = ch.name;
                        // Tile and Ico names are tested first, and children that match no rule are
                        // left unchanged.
                        if ((n.StartsWith("Tile") || n.EndsWith("Ico")))
                        {
                            if (ch.gameObject.activeSelf) ch.gameObject.SetActive(false);
                        }
                        else if (n == "Bg")
                        {
                            if (!ch.gameObject.activeSelf) ch.gameObject.SetActive(true);
                        }
                        else if (n == "Hairline" && ch.gameObject.activeSelf)
                        {
                            ch.gameObject.SetActive(false);
                        }
                    }
                }
            }
        }

        /// <summary>Meredekség szerinti szín.</summary>
        internal static Color GradeColor(float g)
        {
            // The tests use strict less-than in ascending order, so a boundary takes the higher
            // band: -1 gives TextHi, 2 gives Lime and 12 gives Red.
            if (g < -1f) return Down;
            if (g < 2f) return HudSkin.TextHi;
            if (g < 5f) return HudSkin.Lime;
            if (g < 8f) return Amber;
            if (g < 12f) return Orange;
            return HudSkin.Red;
        }
    }
}
