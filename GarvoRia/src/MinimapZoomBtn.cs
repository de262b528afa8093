using UnityEngine;
using UnityEngine.EventSystems;

namespace GarvoRia
{
    /// <summary>
    /// Przycisk ZOOM + / − przy minimapie.
    /// </summary>
    public class MinimapZoomBtn : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>+1 = powiększ, −1 = pomniejsz.</summary>
        public int dir = 1;
        public MinimapHud hud;

        /// <summary>
        /// Clicks are forwarded as one step; the sign of dir alone picks the direction.
        /// </summary>
        public void OnPointerClick(PointerEventData e) { if (hud != null) hud.UiZoomStep(dir); }
    }
}
