/*
 * Converts planar easting and northing into WGS84 latitude and longitude in degrees with the
 * inverse transverse Mercator series. It removes the false offsets and the axis scale, recovers
 * the footpoint latitude from the meridian arc, then corrects latitude and longitude with series
 * in D.
 */
using System;

namespace GarvoRia
{
    /// <summary>
    /// Geo2180 — odwrotne odwzorowanie układu EPSG:2180 (PL-1992) na WGS84.
    /// Elipsoida GRS80, odwzorowanie Gaussa-Krügera, szereg w n = (a−b)/(a+b).
    /// </summary>
    public static class Geo2180
    {
        const double A = 6378137.0, F = 1.0 / 298.257222101;   // GRS80
        const double K0 = 0.9993;                              // skala na osi
        const double Lon0Deg = 19.0;                           // południk osiowy
        const double FE = 500000.0, FN = -5300000.0;           // fałszywa wsch/płn

        /// <summary>
        /// E2 is the first eccentricity squared, f(2 − f). EP2 is the second, e²/(1 − e²).
        /// </summary>
        static readonly double E2 = F * (2 - F);
        static readonly double EP2 = E2 / (1 - E2);
        /// <summary>
        /// Since b = a·√(1 − e²), this equals (a − b)/(a + b), the n used in the footpoint series.
        /// </summary>
        static readonly double E1 = (1 - Math.Sqrt(1 - E2)) / (1 + Math.Sqrt(1 - E2));

        public static void ToWgs84(double easting, double northing, out double latDeg, out double lonDeg)
        {
            double x = easting - FE;
            // FN is negative, so 5,300,000 m is added back before dividing out the axis scale.
            double M = (northing - FN) / K0;
            double n = E1;
            double mu = M / (A * (1 - E2 / 4 - 3 * E2 * E2 / 64 - 5 * E2 * E2 * E2 / 256));
            double phi1 = mu + (3 * n / 2 - 27 * n * n * n / 32) * Math.Sin(2 * mu)
                          + (21 * n * n / 16 - 55 * n * n * n * n / 32) * Math.Sin(4 * mu)
                          + (151 * n * n * n / 96) * Math.Sin(6 * mu)
                          + (1097 * n * n * n * n / 512) * Math.Sin(8 * mu);
            double s = Math.Sin(phi1), c = Math.Cos(phi1), t = Math.Tan(phi1);
            double C = EP2 * c * c, T = t * t;
            double NN = A / Math.Sqrt(1 - E2 * s * s);
            double RR = A * (1 - E2) / Math.Pow(1 - E2 * s * s, 1.5);
            // When easting equals FE, D is 0, so lat = phi1 and lon is exactly 19°.
            double D = x / (NN * K0);

            double lat = phi1 - (NN * t / RR) * (D * D / 2
                - (5 + 3 * T + 10 * C - 4 * C * C - 9 * EP2) * Math.Pow(D, 4) / 24
                + (61 + 90 * T + 298 * C + 45 * T * T - 252 * EP2 - 3 * C * C) * Math.Pow(D, 6) / 720);
            double lon = (D - (1 + 2 * T + C) * Math.Pow(D, 3) / 6
                + (5 - 2 * C + 28 * T - 3 * C * C + 8 * EP2 + 24 * T * T) * Math.Pow(D, 5) / 120) / c;

            latDeg = lat * 180 / Math.PI;
            lonDeg = Lon0Deg + lon * 180 / Math.PI;
        }
    }
}
