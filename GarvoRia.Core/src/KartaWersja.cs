using System;
using System.Globalization;

namespace GarvoRia.Core
{
    /// <summary>Stempel wersji karty w formacie „yy-MM-dd HH:mm” i porównanie z wersją gry.</summary>
    public static class KartaWersja
    {
        public const string Format = "yy-MM-dd HH:mm";

        /// <summary>Z „RR-MM-DD HH:mm” (spacje wokół darowane) data z minutami.
        /// Pusty albo nieprawidłowy tekst: null.</summary>
        public static DateTime? Data(string stempel)
        {
            if (String.IsNullOrEmpty(stempel)) return null;
            string s = stempel.Trim();
            // Anything after the first 14 characters, such as seconds, is ignored.
            if (s.Length < Format.Length) return null;
            DateTime d;
            // Two-digit years follow the invariant calendar's rule for which century they fall in.
            if (!DateTime.TryParseExact(s.Substring(0, Format.Length), Format,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return null;
            return d;
        }

        /// <summary>Czy karta jest nowsza od gry (oba stemple poprawne).</summary>
        public static bool NowszaOdGry(string kartaKiedy, string stempelGry)
        {
            DateTime? kk = Data(kartaKiedy), sg = Data(stempelGry);
            // If either stamp cannot be read, the card is never treated as newer.
            return kk != null && sg != null && kk.Value > sg.Value;
        }
    }
}
