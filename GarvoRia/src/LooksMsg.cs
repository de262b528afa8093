using System;

namespace GarvoRia
{
    // Wiadomość świata "looks": wygląd zawodników po id.
    [Serializable]
    public class LooksMsg
    {
        public string type;
        public Entry[] looks;

        [Serializable]
        public class Entry
        {
            public int id;
            public RiderLook look;
        }
    }
}
