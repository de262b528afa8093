/*
 * Forwards pointer and drag events on a block's bar to the assigned editor, tagged with the
 * block's index; each handler does nothing when no editor is set.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace GarvoRia
{
    /// <summary>
    /// Uchwyt paska bloku w edytorze treningu: klik wybiera blok, przeciąganie przekazuje edytorowi.
    /// </summary>
    public class WorkoutBarDrag : MonoBehaviour, IPointerDownHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public WorkoutEditor editor;
        /// <summary>
        /// Index reported to the editor on click and on drag start.
        /// </summary>
        public int blockIdx;

        public void OnPointerDown(PointerEventData e) { if (editor != null) editor.SelectBlock(blockIdx); }

        public void OnBeginDrag(PointerEventData e) { if (editor != null) editor.BeginBarDrag(blockIdx, e); }

        /// <summary>
        /// DragMove and DragEnd get no block index; only OnPointerDown and OnBeginDrag pass it.
        /// </summary>
        public void OnDrag(PointerEventData e) { if (editor != null) editor.DragMove(e); }

        public void OnEndDrag(PointerEventData e) { if (editor != null) editor.DragEnd(e); }
    }
}
