using UnityEngine;

namespace GarvoRia
{
    /// <summary>Panel główny menu: po przebudowie tras nakłada na niego ponownie skórkę menu.</summary>
    public class MainPanelManager : MonoBehaviour
    {
        public void Apply()
        {
            MenuSkin.Apply(transform);
        }
    }
}
