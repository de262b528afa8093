/*
 * Supplies the shared HUD look: a fixed colour palette, sprites, and the attachment of HudSkinFx
 * to the HUD. Sprites are built once and then served from static caches. SoftPanelSprite prefers
 * the ui_soft3 asset from Resources and otherwise draws one, while MakeSlant draws parallelograms.
 * Both drawing paths go through Rysuj, which turns a per-pixel alpha function into a white sprite.
 * Apply finds the HudV3Controller and named child objects under a root and wires them into
 * HudSkinFx.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Skórka HUD-u i menu (styl BLUE RACE): paleta, miękki panel ui_soft3, skośne znaczniki
    /// i dołożenie HudSkinFx do starego HUD-u.
    /// </summary>
    public static class HudSkin
    {
        /// <summary>
        /// Channels are 0–255 values divided by 255 in Hex, so Lime's red channel 202 becomes about
        /// 0.792.
        /// </summary>
        public static readonly Color Lime = Hex(202, 246, 3);
        public static readonly Color LimeSoft = Hex(217, 250, 92);
        public static readonly Color Ink = Hex(5, 11, 30);
        public static readonly Color TextHi = Hex(238, 242, 255);
        public static readonly Color Text2 = Hex(169, 183, 220);
        public static readonly Color Muted = Hex(112, 128, 172);
        public static readonly Color Label = Hex(142, 163, 214);
        public static readonly Color Navy = Hex(5, 11, 30);
        public static readonly Color Navy2 = Hex(11, 22, 56);
        public static readonly Color Navy3 = Hex(20, 36, 84);
        public static readonly Color NavyLight = Hex(36, 55, 111);
        public static readonly Color Blue = Hex(11, 92, 255);
        public static readonly Color BlueHover = Hex(54, 124, 255);
        public static readonly Color Red = Hex(255, 69, 82);
        public static readonly Color Ghost = new Color(0.933f, 0.949f, 1f, 0.10f);
        public static readonly Color Surface = Hex(14, 27, 69);
        public static readonly Color Surface2 = Hex(16, 30, 78);
        public static readonly Color Line = new Color(1f, 1f, 1f, 0.10f);
        public static readonly Color SepCol = new Color(1f, 1f, 1f, 0.14f);
        public static readonly Color ModalBg = new Color(0.02f, 0.043f, 0.118f, 0.82f);
        public static readonly Color Scrim = new Color(0.02f, 0.043f, 0.118f, 0.60f);

        /// <summary>Układ telefoniczny starego HUD-u.</summary>
        public static bool PhoneHud { get { return UiCzytelnosc.Phone; } }

        /// <summary>
        /// Set on the first read of SoftPanelSprite and kept for the rest of the session.
        /// </summary>
        static Sprite soft;
        /// <summary>
        /// Slant sprites cached by name only, so a later call with the same name but a different
        /// size gets the first sprite.
        /// </summary>
        static readonly Dictionary<string, Sprite> skosy = new Dictionary<string, Sprite>();

        /// <summary>Miękki zaokrąglony panel "ui_soft3" (z Resources, a bez niego rysowany).</summary>
        public static Sprite SoftPanelSprite
        {
            get
            {
                if (soft != null) return soft;
                // The asset is tried only while no sprite is cached, so a drawn fallback is never
                // replaced by a later load.
                soft = Resources.Load<Sprite>("HudSkin/ui_soft3");
                if (soft != null) return soft;
                const int N = 48; const float R = 14f;
                soft = Rysuj("ui_soft3", N, N, (x, y) =>
                {
                    // dx and dy are how far a pixel centre lies past the R-wide corner inset, so
                    // they are zero along the straight edges and the centre.
                    float dx = Mathf.Max(0f, Mathf.Max(R - x, x - (N - R))), dy = Mathf.Max(0f, Mathf.Max(R - y, y - (N - R)));
                    // Gives a one-pixel antialiased edge: the centre pixel (24.5, 24.5) gets alpha
                    // 1, and corner pixel (0.5, 0.5) is about 19.1 from the arc centre, so it
                    // clamps to 0.
                    return Mathf.Clamp01(R + 0.5f - Mathf.Sqrt(dx * dx + dy * dy));
                });
                return soft;
            }
        }

        /// <summary>Równoległobok w×h px z górną krawędzią przesuniętą o skew px w prawo; pamiętany po nazwie.</summary>
        public static Sprite MakeSlant(string name, int w, int h, int skew)
        {
            // A cached sprite that Unity reports as null after being destroyed is redrawn under
            // the same name.
            if (skosy.TryGetValue(name, out var s) && s != null) return s;
            s = Rysuj(name, w, h, (x, y) =>
            {
                // Rows are counted from the bottom, so sh grows from 0 to nearly skew toward the
                // top; Max(1, h) avoids dividing by zero.
                float sh = skew * y / Mathf.Max(1f, h);
                // The row spans sh to w - skew + sh; with w 40, h 20 and skew 10, row y 10.5
                // covers x from 5.25 to 35.25.
                return Mathf.Clamp01(Mathf.Min(x - sh, w - skew + sh - x) + 0.5f);
            });
            skosy[name] = s;
            return s;
        }

        static Sprite Rysuj(string name, int w, int h, System.Func<float, float, float> alfa)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name };
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[y * w + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(255f * alfa(x + 0.5f, y + 0.5f)));
            tex.SetPixels32(px);
            tex.Apply();
            // Pivot is centred, with 100 pixels per world unit.
            var sp = Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), 100f);
            sp.name = name;
            return sp;
        }

        /// <summary>
        /// Dokłada do starego HUD-u uzupełnienie HudSkinFx (pas stref, kolor nachylenia, skala wykresu)
        /// i je podpina. Wywoływane w Awake i OnEnable, więc drugi raz tylko odświeża powiązania.
        /// </summary>
        public static void Apply(Transform root)
        {
            if (root == null) return;
            var hud = root.GetComponent<HudV3Controller>();
            if (hud == null) return;
            var fx = root.GetComponent<HudSkinFx>();
            // A HudSkinFx already on the root is reused, so repeated calls only overwrite its
            // fields.
            if (fx == null) fx = root.gameObject.AddComponent<HudSkinFx>();
            fx.hud = hud;
            fx.gradeText = hud.gradeText;
            var zb = EventUi.FindDeep(root, "ZoneBar");
            fx.zoneBar = zb != null ? zb.GetComponent<Image>() : null;
            var zl = EventUi.FindDeep(root, "ZoneLbl");
            fx.zoneLbl = zl != null ? zl.GetComponent<TMP_Text>() : null;
            var gi = EventUi.FindDeep(root, "GradeIco");
            fx.gradeIco = gi != null ? gi.GetComponent<Image>() : null;
            // Any named child that is not found leaves its field null rather than stopping the
            // wiring.
            var gy = hud.graphPanel != null ? EventUi.FindDeep(hud.graphPanel.transform, "YAxis") : null;
            // Passing true also collects axis labels on inactive children.
            fx.graphY = gy != null ? gy.GetComponentsInChildren<TMP_Text>(true) : null;
        }

        static Color Hex(int r, int g, int b) { return new Color(r / 255f, g / 255f, b / 255f, 1f); }
    }
}
