using System;

namespace GarvoRia
{
    // Wiersz listy Bluetooth ("btlist"): "" = szukam, "list:…" przegrupowuje, "settings:…"/"action:…" zamyka.
    [Serializable]
    public class BtDevice
    {
        public string deviceId;
        public string deviceName;
    }
}
