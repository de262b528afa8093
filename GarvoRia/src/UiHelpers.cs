/*
 * Small pointer-driven helpers. One eases a target Graphic's alpha between idle and hover values
 * each frame. One reports where inside its rect a click landed, as 0..1 coordinates through a
 * callback. One flips a target object's active state.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GarvoRia
{
    // =====================================================================
    // Miękka zmiana alfy elementu po najechaniu kursorem.
    // =====================================================================
    public class UiHoverFade : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public Graphic target;
        [Range(0f, 1f)] public float idleAlpha = 0.28f;
        [Range(0f, 1f)] public float hoverAlpha = 0.62f;
        public float speed = 6f;

        bool hover;
        float a;

        /// <summary>
        /// Enabling snaps straight to idle alpha with no fade, clearing any hover left over from
        /// before the component was disabled.
        /// </summary>
        void OnEnable() { hover = false; a = idleAlpha; Apply(); }
        public void OnPointerEnter(PointerEventData e) { hover = true; }
        public void OnPointerExit(PointerEventData e)  { hover = false; }

        void Update()
        {
            if (target == null) return;
            float want = hover ? hoverAlpha : idleAlpha;
            if (Mathf.Abs(a - want) < 0.002f) { if (a != want) { a = want; Apply(); } return; }
            // Frame-rate independent approach: each frame closes 1-exp(-speed*dt) of the gap,
            // about 9.5% at speed 6 and 60 fps; within 0.002 it snaps to the target and stops
            // writing.
            a = Mathf.Lerp(a, want, 1f - Mathf.Exp(-speed * Time.unscaledDeltaTime));
            Apply();
        }

        void Apply()
        {
            if (target == null) return;
            var c = target.color;
            c.a = a;
            target.color = c;
        }
    }

    // Klik w obszar elementu — podaje pozycję kliknięcia znormalizowaną do 0..1.
    public class UiKlikPunkt : MonoBehaviour, IPointerClickHandler
    {
        public Action<Vector2> Klik; // pozycja w ramach 0-1 (x,y), niezależnie od anchorów

        public void OnPointerClick(PointerEventData e)
        {
            if (Klik == null) return;
            var rt = (RectTransform)transform;
            Vector2 lp;
            // Clicks that cannot be mapped into the rect's plane, and clicks on rects under one
            // unit, are dropped without calling Klik.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, e.position, e.pressEventCamera, out lp)) return;
            var r = rt.rect;
            if (r.width < 1f || r.height < 1f) return;
            // Measured from the rect's min corner, so pivot and anchors don't matter: xMin -100,
            // width 200 and local x 50 give 0.75.
            Klik(new Vector2(Mathf.Clamp01((lp.x - r.xMin) / r.width), Mathf.Clamp01((lp.y - r.yMin) / r.height)));
        }
    }

    // Przełącza widoczność wskazanego obiektu.
    public class UiPanelToggle : MonoBehaviour
    {
        public GameObject target;

        public void Toggle()
        {
            if (target != null) target.SetActive(!target.activeSelf);
        }
    }
}
