/*
 * Shows the radio hint and the hand cursor while the pointer is over the RADIO button, and hides
 * both when the pointer leaves or the component is disabled. The nad flag makes entering and
 * leaving each act once, so MenuNowe.Lapka and radio.Podpowiedz always get alternating true and
 * false calls.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace GarvoRia
{
    /// <summary>Przycisk RADIO: po najechaniu podpowiedź radia i kursor ręki, po zjechaniu chowa oba.</summary>
    public class MuzykaPodpowiedz : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public RideRadio radio;

        bool nad;

        public void OnPointerEnter(PointerEventData e)
        {
            if (nad) return;
            nad = true;
            MenuNowe.Lapka(true);
            if (radio != null) radio.Podpowiedz(true);
        }

        public void OnPointerExit(PointerEventData e) { Zjazd(); }

        void OnDisable() { Zjazd(); }

        void Zjazd()
        {
            if (!nad) return;
            nad = false;
            MenuNowe.Lapka(false);
            if (radio != null) radio.Podpowiedz(false);
        }
    }
}
