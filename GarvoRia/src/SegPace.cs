using System.Globalization;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>Wspólne helpery HUD-u odcinków: kolorowanie odczytu tempa oraz
    /// formaty liczb. Zero stanu - czysta matematyka, każde wywołanie zwraca
    /// świeży wynik. Używa ich i strip, i gotowy widok.</summary>
    public static class SegPace
    {
        /// <summary>Klasyczna trójka zielony/żółty/czerwony. Neutralny pas to ±5‰:
        /// krótsza różnica to szum pomiaru, a nie tempo - kolor w tym przedziale
        /// wskazywałby fałszywie. Dalej - odcień, nie skok.</summary>
        public static readonly Color Green = new(0.20f, 1.00f, 0.340f);   // atak na tempo
        /// <summary>
        /// Yellow covers ratios from 0.005 up to 0.030; below that it blends from green, above that
        /// it blends toward orange.
        /// </summary>
        public static readonly Color Yellow = new(1.00f, 0.880f, 0.080f); // obok PR-a
        public static readonly Color Orange = new(1.00f, 0.520f, 0.06f);
        public static readonly Color Red = new(1.00f, 0.160f, 0.200f);    // podtrzymanie

        /// <summary>
        /// Piecewise map of the pace ratio: -0.005 or less is pure green, 0.080 or more is pure
        /// red, and the two blends sit between. For example, 0.0425 lies halfway through the
        /// yellow-to-orange blend, at (0.0425 - 0.030) / 0.025 = 0.5.
        /// </summary>
        public static Color For(float ratio) =>
            ratio <= -0.005f ? Green :
            ratio < 0.005f ? Color.Lerp(Green, Yellow, (ratio + 0.005f) / 0.010f) :
            ratio < 0.030f ? Yellow :
            ratio < 0.055f ? Color.Lerp(Yellow, Orange, (ratio - 0.030f) / 0.025f) :
            ratio < 0.080f ? Color.Lerp(Orange, Red, (ratio - 0.055f) / 0.025f) : Red;

        /// <summary>"5,0" - dystans w ekranowym zapisie. Bez znaku jednostki,
        /// żeby każdy odczyt miał jeden format.</summary>
        public static string Km(float m) => (m / 1000f).ToString("0.0", Inv).Replace('.', ',');

        /// <summary>
        /// Same format as Km, but the value is already in km/h: 42.35 gives "42,4".
        /// </summary>
        public static string Kmh(float kmh) => kmh.ToString("0.0", Inv).Replace('.', ',');

        /// <summary>"−11,2 S" / "+0:43,000" - różnica ze strefy. Do 60 s ekranowy
        /// zapis (S), powyżej - czas ligowy.</summary>
        public static string Delta(float s)
        {
            // Zero counts as positive, so it shows as "+0,0 S".
            var znak = s < 0 ? "−" : "+";
            var abs = Mathf.Abs(s);
            return abs < 60f
                ? znak + abs.ToString("0.0", Inv).Replace('.', ',') + " S"
                : znak + Odcinki.Fmt(Mathf.RoundToInt(abs * 1000f));
        }

        /// <summary>Czy HUD odcinka ma co pokazać: telemetria przyszła nie dawniej
        /// niż <paramref name="within"/> s temu, a raport jazdy nie jest
        /// pokazany.</summary>
        public static bool RideOn(SegmentLive live, float within = 1.2f) =>
            live != null &&
            Time.unscaledTime - live.LastTeleAt <= within &&
            (RideReport.Current == null || !RideReport.Current.IsShown);

        /// <summary>
        /// Invariant culture fixes the decimal point before Replace swaps it for a comma, whatever
        /// the system locale is.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
