using UnityEngine;
using UnityEngine.EventSystems;

namespace GarvoRia
{
    // Klocek palety (stały/rampa/interwał/wolny). Klik dokłada go na koniec listy; przeciągnij-i-upuść
    // na żywą listę wstawia go W PUNKCIE upuszczenia. Drag leci w edytora (on trzyma całą logikę).
    public class WorkoutPaletteTile : MonoBehaviour, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public WorkoutEditor editor;
        public int kind;
        public RectTransform graphRoot;  // panel listy — tam trafia przeciągnięty klocek
        /// <summary>
        /// This flag blocks the click that follows a drag, so dropping the tile does not also
        /// append it.
        /// </summary>
        bool dragged;

        public void OnPointerClick(PointerEventData e) { if (!dragged && editor != null) editor.PaletteClick(kind); }
        public void OnBeginDrag(PointerEventData e) { dragged = true; if (editor != null) editor.BeginPaletteDrag(kind, graphRoot, e); }
        public void OnDrag(PointerEventData e) { if (editor != null) editor.DragMove(e); }
        /// <summary>
        /// The flag is cleared only after the drop is handled, so the click raised by that release
        /// is still ignored.
        /// </summary>
        public void OnEndDrag(PointerEventData e) { if (editor != null) editor.DragEnd(e); dragged = false; }
    }
}
