using System;
using System.Collections.Generic;
using System.Globalization;

namespace GarvoRia.Core
{
    /// <summary>Kalibracja czujnika: surowa prędkość z czujnika → prawdziwa na bieżni.
    /// Punkty: surowa czujnika, wskazanie bieżni.</summary>
    public static class KalibracjaBiegu
    {
        public struct Punkt
        {
            public double Czujnik, Bieznia;
            public Punkt(double czujnik, double bieznia) { Czujnik = czujnik; Bieznia = bieznia; }
            /// <summary>Prawda ÷ czujnik; 1 gdy czujnik nie jest dodatni.</summary>
            public double Wsp { get { return Czujnik > 0 ? Bieznia / Czujnik : 1; } }
        }

        /// <summary>Czas trwania odcinka w sekundach.</summary>
        public const float OdcinekSec = 40f;
        /// <summary>Czas rozbiegu bieżni przed pierwszym odcinkiem w sekundach.</summary>
        public const float RozbiegSec = 12f;
        public const int MinProbek = 8;
        /// <summary>
        /// Points whose ratio of treadmill to sensor speed lies outside 0.7..1.3 count as
        /// measurement errors.
        /// </summary>
        public const double MinWsp = 0.7, MaxWsp = 1.3;
        public const int NajnizszyKmh = 6, DomyslnyKmh = 10;
        /// <summary>Wybory najszybszej prędkości bieżni.</summary>
        public static readonly int[] NajszybszeKmh = { 8, 10, 12, 14, 16 };
        public const int MaxPunktow = 5;

        /// <summary>Trzy prędkości odcinków: najniższa, środkowa i najszybsza (co najmniej 8 km/h).</summary>
        public static int[] OdcinkiKmh(int najszybszyKmh)
        {
            int n = najszybszyKmh >= 8 ? najszybszyKmh : 8;
            // With the fastest speed at 12 km/h the steps are 6, 9 and 12; integer division rounds
            // the middle one down.
            return new[] { NajnizszyKmh, (NajnizszyKmh + n) / 2, n };
        }

        public static bool Sensowny(Punkt p)
        {
            return p.Czujnik > 0.5 && p.Bieznia > 0.5 && p.Wsp >= MinWsp && p.Wsp <= MaxWsp;
        }

        /// <summary>Punkty Czujnik:Bieznia;... do zapisu w opcjach. Pusta lista − pusty napis.</summary>
        public static string Zapisz(IList<Punkt> pts)
        {
            if (pts == null || pts.Count == 0) return "";
            // Sorting by sensor speed gives the same string whatever order the points came in.
            var l = new List<Punkt>(pts); l.Sort((a, b) => a.Czujnik.CompareTo(b.Czujnik));
            var parts = new List<string>(l.Count);
            foreach (Punkt p in l) parts.Add(p.Czujnik.ToString("0.000", CultureInfo.InvariantCulture) + ":" + p.Bieznia.ToString("0.000", CultureInfo.InvariantCulture));
            return String.Join(";", parts.ToArray());
        }

        /// <summary>Wczytuje punkty; pomija zepsute i niesensowne (Sensowny), najwyżej MaxPunktow.</summary>
        public static List<Punkt> Wczytaj(string s)
        {
            var l = new List<Punkt>();
            if (String.IsNullOrWhiteSpace(s)) return l;
            foreach (string part in s.Split(';'))
            {
                string[] kv = part.Split(':');
                double c, b;
                if (kv.Length != 2) continue;
                if (!Double.TryParse(kv[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out c)) continue;
                if (!Double.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out b)) continue;
                var p = new Punkt(c, b);
                if (!Sensowny(p)) continue;
                // At most MaxPunktow points are kept; any further ones are dropped.
                l.Add(p); if (l.Count >= MaxPunktow) break;
            }
            // Wspolczynnik relies on points sorted by sensor speed.
            l.Sort((a, b) => a.Czujnik.CompareTo(b.Czujnik));
            return l;
        }

        public static double Wspolczynnik(double surowa, IList<Punkt> pts)
        {
            if (pts == null || pts.Count == 0) return 1;
            // Below the first point and above the last the ratio stays flat rather than being
            // extrapolated.
            if (surowa <= pts[0].Czujnik) return pts[0].Wsp;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                // The negated comparison also stops at a NaN speed, giving a NaN result instead of
                // running on.
                if (!(surowa > pts[i + 1].Czujnik))
                {
                    double span = pts[i + 1].Czujnik - pts[i].Czujnik;
                    // Two points with the same sensor speed give the lower point's ratio rather
                    // than dividing by zero.
                    double w = span > 1e-9 ? (surowa - pts[i].Czujnik) / span : 0;
                    return pts[i].Wsp + w * (pts[i + 1].Wsp - pts[i].Wsp);
                }
            }
            return pts[pts.Count - 1].Wsp;
        }
        public static double Zastosuj(double surowa, IList<Punkt> pts)
        {
            // Zero, negative and NaN speeds are passed through without correction.
            if (pts == null || pts.Count == 0 || !(surowa > 0)) return surowa;
            return surowa * Wspolczynnik(surowa, pts);
        }

        /// <summary>Mediana zebranych okienek w odcinku; null gdy za mało okienek albo
        /// mediana nie jest dodatnia.</summary>
        public static double? WynikOdcinka(IList<double> probki)
        {
            if (probki == null || probki.Count < MinProbek) return null;
            var l = new List<double>(probki); l.Sort();
            int n = l.Count;
            // With an even count the median is the mean of the two middle values.
            double med = n % 2 == 1 ? l[n / 2] : (l[n / 2 - 1] + l[n / 2]) / 2;
            return med > 0.5 ? med : (double?)null;
        }

        /// <summary>Powód odrzucenia kalibracji albo tekst „” gdy punkty są zdatne do użytku.</summary>
        public static string Sprawdz(IList<Punkt> wgOdcinkow)
        {
            if (wgOdcinkow == null || wgOdcinkow.Count == 0) return "brak pomiarów";
            for (int i = 0; i < wgOdcinkow.Count; i++)
            {
                var p = wgOdcinkow[i];
                if (!Sensowny(p)) return "czujnik pokazał " + Kmh(p.Czujnik) + " km/h przy " + Kmh(p.Bieznia) + " km/h na bieżni, to za duża różnica";
                // Sensor readings must rise from one step to the next, or interpolation between
                // points is meaningless.
                if (i > 0 && p.Czujnik <= wgOdcinkow[i - 1].Czujnik) return "czujnik nie przyspieszył razem z bieżnią";
            }
            return "";
        }

        /// <summary>Prędkość w km/h do linii i podpowiedzi: zawsze jedna cyfra po przecinku.</summary>
        public static string Kmh(double ms) { return (ms * 3.6).ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ','); }
    }
}
