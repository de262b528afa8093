using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace GarvoRia
{
    /// <summary>
    /// Wybór punktu dotykiem lub myszą: przekazuje pozycję wskaźnika znormalizowaną do prostokąta (0..1).
    /// Przeciąganie działa od razu, bez progu.
    /// </summary>
    public class UiDotyk : MonoBehaviour, IPointerDownHandler, IDragHandler, IInitializePotentialDragHandler
    {
        public Action<Vector2> onPick;   // x, y w zakresie 0..1
        public void OnPointerDown(PointerEventData e) => Pick(e);
        public void OnDrag(PointerEventData e) => Pick(e);

        public void OnInitializePotentialDrag(PointerEventData e)
        {
            // Turning off the drag threshold makes OnDrag fire from the first pixel of movement,
            // so picking follows the finger at once.
            e.useDragThreshold = false;
        }

        void Pick(PointerEventData e)
        {
            RectTransform rt = transform as RectTransform;
            if (rt == null || onPick == null) return;
            // Uses the press camera, so Screen Space Camera and World Space canvases map
            // correctly; a point that cannot be mapped is dropped.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, e.position, e.pressEventCamera, out Vector2 lp)) return;
            Rect r = rt.rect;
            if (r.width < 1f || r.height < 1f) return;
            // Results are clamped to 0..1, so dragging outside the rectangle reports the nearest
            // edge.
            onPick(new Vector2(Mathf.Clamp01((lp.x - r.xMin) / r.width), Mathf.Clamp01((lp.y - r.yMin) / r.height)));
        }
    }
}
