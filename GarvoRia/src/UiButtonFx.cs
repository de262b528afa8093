/*
 * Eases a button's scale, tint colour and glow alpha toward targets chosen from hover and press
 * flags set by pointer events. Awake records the tint's base colour, takes the glow's authored
 * alpha as its target, and hides the glow. OnEnable resets the flags and visuals. Update moves
 * each value by a frame-rate-independent factor and snaps it once close. After code changes the
 * tint colour, RebaseTint must be called, or Update eases the colour back to the old base.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GarvoRia
{
    // Animacja najechania i wcisniecia: skala plynnie, jasnosc przez tint,
    // blask widoczny tylko przy najechaniu lub wcisnieciu.
    public class UiButtonFx : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        public Graphic tint, glow;
        public float hoverScale = 1.03f, pressScale = 0.965f, speed = 16f;
        public float hoverBrighten = 0.09f;

        bool hover, press;
        Color baseColor;
        bool hasTint;
        /// <summary>
        /// Not serialized, so it starts at 1 on every load and only code changes it.
        /// </summary>
        [System.NonSerialized]
        public float baseScale = 1f;   // skala bazowa ustawiana z kodu
        float glowTargetA;
        bool hasGlow;

        void Awake()
        {
            if (tint != null) { baseColor = tint.color; hasTint = true; }
            // The glow's alpha as authored becomes the visible target, and the glow starts hidden.
            if (glow != null) { Color gc = glow.color; glowTargetA = gc.a; gc.a = 0f; glow.color = gc; hasGlow = true; }
        }

        // Przyjmuje biezacy kolor tintu jako nowy kolor bazowy.
        public void RebaseTint() { if (tint != null) { baseColor = tint.color; hasTint = true; } }

        void OnEnable()
        {
            hover = false; press = false;
            transform.localScale = new Vector3(baseScale, baseScale, 1f);
            if (hasTint) tint.color = baseColor;
            if (hasGlow) { Color gc = glow.color; gc.a = 0f; glow.color = gc; }
        }

        public void OnPointerEnter(PointerEventData e) { hover = true; }
        /// <summary>
        /// Leaving also clears press, so a drag off the button releases the pressed look.
        /// </summary>
        public void OnPointerExit(PointerEventData e) { hover = false; press = false; }
        public void OnPointerDown(PointerEventData e) { press = true; }
        public void OnPointerUp(PointerEventData e) { press = false; }

        void Update()
        {
            // W spoczynku nic nie liczy.
            if (!hover && !press)
                if (Mathf.Abs(transform.localScale.x - baseScale) < 0.0005f)
                    if (!hasTint || tint.color == baseColor)
                        if (!hasGlow || glow.color.a < 0.002f) return;
            // With speed 16 and dt 1/60, k ≈ 0.234 per frame. Two frames of 1/120 cover the same
            // distance as one frame of 1/60.
            float k = 1f - Mathf.Exp(-speed * Time.unscaledDeltaTime);
            // Press wins over hover, giving for example 0.965 × baseScale while held.
            float target = baseScale * (press ? pressScale : hover ? hoverScale : 1f);
            float s = Mathf.Lerp(transform.localScale.x, target, k);
            // Snapping to the exact target lets the idle check above stop further work.
            if (Mathf.Abs(s - target) < 0.0005f) s = target;
            transform.localScale = new Vector3(s, s, 1f);

            if (hasTint)
            {
                // Press darkens RGB by 0.04 and hover brightens by hoverBrighten. Alpha is kept.
                Color dest = press ? Shift(baseColor, -0.04f) : hover ? Shift(baseColor, hoverBrighten) : baseColor;
                Color c = Color.Lerp(tint.color, dest, k);
                // Once the summed channel difference is under 0.004, the colour is set exactly to
                // dest so the idle test's equality can pass.
                if (Mathf.Abs(c.r - dest.r) + Mathf.Abs(c.g - dest.g) + Mathf.Abs(c.b - dest.b) + Mathf.Abs(c.a - dest.a) < 0.004f) c = dest;
                tint.color = c;
            }
            if (hasGlow)
            {
                Color gc = glow.color;
                float target2 = hover || press ? glowTargetA : 0f;
                gc.a = Mathf.Lerp(gc.a, target2, k);
                if (Mathf.Abs(gc.a - target2) < 0.002f) gc.a = target2;
                glow.color = gc;
            }
        }

        static Color Shift(Color c, float d)
        {
            // Each RGB channel is clamped to 0..1 separately, so brightening a near-white colour
            // saturates without changing alpha.
            return new Color(Mathf.Clamp01(c.r + d), Mathf.Clamp01(c.g + d), Mathf.Clamp01(c.b + d), c.a);
        }
    }
}
