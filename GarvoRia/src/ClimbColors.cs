using UnityEngine;

namespace GarvoRia
{
    /// <summary>Kolor nachylenia podjazdu: ta sama skala co pole nachylenia HUD-u (HudSkinFx.GradeColor).</summary>
    public static class ClimbColors
    {
        public static Color For(float gradePct) { return HudSkinFx.GradeColor(gradePct); }
    }
}
