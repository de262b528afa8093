using UnityEngine;

namespace GarvoRia
{
    /// <summary>Wspólna skala kart odcinków (toast, podpowiedź, podjazd, wyścig) i wysokości, o które spychają panele niżej.</summary>
    public static class SegPanele
    {
        /// <summary>Najszersza karta (toast, 620 j.) przycięta do ekranu z marginesem 16 j. z obu stron; 1 = rozmiar projektu.</summary>
        public static float Skala { get { return Mathf.Clamp((EventUi.CanvasSize().x - 32f) / 620f, 0.5f, 1f); } }

        public static float ToastH { get { return SegToast.Height * Skala; } }

        public static float PromptH { get { return SegPrompt.H * Skala; } }
    }
}
