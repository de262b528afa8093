namespace GarvoRia.Core
{
    /// <summary>
    /// Ramki pilotów BLE. Zwift Click/Play: bajt typu, potem pola protobuf (klucz, varint);
    /// przycisk 0 = wciśnięty. Handshake: odpowiedź "RideOn" (Click v2: bajt wersji 0x02).
    /// </summary>
    public static class ZwiftProtocol
    {
        public const byte Przyciski = 0x37, PrzyciskiPlay = 0x07, Bateria = 0x19, Producent = 0xFF;

        /// <summary>ThinkRider VS200: ostatni bajt 0x01 bieg w górę, 0x02 w dół, inaczej 0.</summary>
        public static int ParseVs200Frame(byte[] b)
        {
            if (b == null || b.Length < 2) return 0;
            byte k = b[b.Length - 1];
            return k == 0x01 ? 1 : k == 0x02 ? -1 : 0;
        }

        public static bool IsRideOn(byte[] b)
            => b != null && b.Length >= 6 && b[0] == 'R' && b[1] == 'i' && b[2] == 'd' && b[3] == 'e' && b[4] == 'O' && b[5] == 'n';

        public static bool IsClickV2Reply(byte[] b) => IsRideOn(b) && b.Length >= 8 && b[6] == 0x02;

        /// <summary>Cycplus BC2: ostatni bajt to mapa przycisków (bit 0 góra, bit 1 dół).</summary>
        public static ZwiftEvent ParseBc2Frame(byte[] b)
        {
            if (b == null || b.Length == 0) return null;
            uint m = b[b.Length - 1];
            return new ZwiftEvent { Kind = "buttons", Model = "Cycplus BC2", Map = m, ShiftUp = (m & 1) != 0, ShiftDown = (m & 2) != 0 };
        }

        /// <summary>Ramka powiadomień Click/Play; null dla nieznanej.</summary>
        public static ZwiftEvent ParseFrame(byte[] b, bool clickV2)
        {
            if (b == null || b.Length == 0) return null;
            switch (b[0])
            {
                case Bateria:
                    return new ZwiftEvent { Kind = "battery", Level = (int)Pole(b, 1, 0) };
                case Producent:
                    // Sub 0x01: pilot przestał nadawać (Click v2 bez odblokowania w Zwift Companion).
                    int sub = b.Length > 1 ? b[1] : -1;
                    return new ZwiftEvent { Kind = "vendor", Sub = sub, Stopped = sub == 0x01 };
                case Przyciski:
                case PrzyciskiPlay:
                    uint map = 0;
                    // Pola 1 i 2: góra i dół; brak pola = puszczony.
                    if (Pole(b, 1, 1) == 0) map |= 1;
                    if (Pole(b, 2, 1) == 0) map |= 2;
                    return new ZwiftEvent { Kind = "buttons", Map = map, ShiftUp = (map & 1) != 0, ShiftDown = (map & 2) != 0,
                        Model = b[0] == PrzyciskiPlay ? "Play" : clickV2 ? "Click v2" : "Click" };
                default:
                    return null;
            }
        }

        // Wartość pola varint o numerze nr (protobuf), albo brak.
        private static ulong Pole(byte[] b, int nr, ulong brak)
        {
            int i = 1;
            while (i < b.Length)
            {
                ulong klucz = Varint(b, ref i);
                int typ = (int)(klucz & 7);
                if (typ != 0) return brak;
                ulong v = Varint(b, ref i);
                if ((int)(klucz >> 3) == nr) return v;
            }
            return brak;
        }

        private static ulong Varint(byte[] b, ref int i)
        {
            ulong v = 0;
            for (int s = 0; i < b.Length && s < 64; s += 7)
            {
                byte x = b[i++];
                v |= (ulong)(x & 0x7F) << s;
                if ((x & 0x80) == 0) break;
            }
            return v;
        }
    }
}
