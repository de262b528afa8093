using System;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Zamykana strona w przeglądarce (łączenie kont, import, usuwanie konta). Na iOS to widok Safari w aplikacji;
    /// tutaj link otwiera systemowa przeglądarka, a Close kończy stronę po stronie gry i zgłasza Dismissed.
    /// </summary>
    public static class BramevelSafari
    {
        /// <summary>Strona zamknięta: sukcesem albo wycofaniem, tak samo.</summary>
        public static event Action Dismissed;

        static bool otwarta;

        public static void Open(string url)
        {
            if (string.IsNullOrEmpty(url)) { Debug.LogWarning("[safari] pusty adres"); return; }
            Debug.Log("[safari] otwieram " + url);
            otwarta = true;
            Application.OpenURL(url);
        }

        public static void Close()
        {
            if (!otwarta) return;
            otwarta = false;
            Debug.Log("[safari] strona zamknięta");
            try { Dismissed?.Invoke(); }
            catch (Exception e) { Debug.LogWarning("[safari] " + e); }
        }
    }
}
