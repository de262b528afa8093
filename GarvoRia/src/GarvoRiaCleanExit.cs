using UnityEngine;

namespace GarvoRia
{
    /// <summary>Wyjście z gry (WYJDŹ w menu, przekazanie instalatorowi): zapis ustawień i Quit, raz.</summary>
    public static class GarvoRiaCleanExit
    {
        /// <summary>Otwarto paczkę świata (WorldBundleManager).</summary>
        public static bool BundleUsed;

        static bool wychodzi;

        public static void RequestQuit()
        {
            if (wychodzi) return;
            wychodzi = true;
            Debug.Log("[wyjscie] zamykam grę" + (BundleUsed ? " (z otwartymi paczkami świata)" : ""));
            PlayerPrefs.Save();
            Application.Quit();
        }
    }
}
