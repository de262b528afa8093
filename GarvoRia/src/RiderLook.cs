using System;

namespace GarvoRia
{
    // Wygląd zawodnika widoczny dla innych (strój, kask, rower, skóra, dodatki).
    [Serializable]
    public class RiderLook
    {
        public string suit, suitUrl;
        public string kask, kaskUrl;
        public string skin;
        public string frame, frameUrl;
        public string wheels, wheelsUrl;
        public string helmet;
        public string bike;
        public string sport;
        public string plec;
        public string okulary, glowa, buty, kolam, skarpety;
    }
}
