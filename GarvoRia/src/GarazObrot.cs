using UnityEngine;
using UnityEngine.EventSystems;

namespace GarvoRia
{
    /// <summary>
    /// Pasek sam łapie zdarzenia przeciągania, żeby nie dostał ich przycisk leżący pod nim.
    /// </summary>
    public class GarazObrot : MonoBehaviour,
        IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Setting useDragThreshold keeps a tap below the drag threshold a click, so only a real
        /// drag is caught here.
        /// </summary>
        public void OnInitializePotentialDrag(PointerEventData e)
        {
            e.useDragThreshold = true;
        }
        /// <summary>
        /// The empty drag handlers must stay: with them this object owns the drag events, so the
        /// button underneath gets none.
        /// </summary>
        public void OnBeginDrag(PointerEventData e) { }
        public void OnDrag(PointerEventData e) { }
        public void OnEndDrag(PointerEventData e) { }
    }
}
