using UnityEngine;

namespace GarvoRia
{
    /// <summary>Pomiar faz pętli gracza w przebiegu reel: start od zera i raport przez FazyKlatki.</summary>
    public static class PomiarPetli
    {
        public static bool Wlaczony { get; private set; }

        public static void Start()
        {
            FazyKlatki.Zeruj();
            FazyKlatki.Wlacz();
            Wlaczony = true;
        }

        public static void Raport(string opis)
        {
            Debug.Log("[petla] " + opis + ": " + FazyKlatki.Opis());
        }
    }
}
