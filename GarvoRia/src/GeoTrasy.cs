using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// GeoTrasy — ślad GPS trasy na pulpit.
    ///
    /// Cały ślad trasy co <see cref="Krok"/> metrów, liczony raz i trzymany w pamięci.
    /// Klucz pamięci obejmuje wszystko, co wpływa na geometrię: routeId, długość trasy,
    /// przesunięcie siatki i tryb umowny/GPS.
    ///
    /// Wysokość nad poziomem morza panel dostaje jako przesunięcie geoAlt.
    /// </summary>
    public static class GeoTrasy
    {
        /// <summary>Krok listy punktów trafiającej na pulpit, w metrach.</summary>
        public const float Krok = 10f;

        static RoadPath sciezkaPamieci;
        static string kluczPamieci;
        static string slad;

        /// <summary>Dopisuje do bufora fragment JSON-a (`,"geoStep":10,"geoLoop":1,"geoAlt":…,"geo":[lat,lon,…]`)
        /// — false, gdy trasa jest za krótka, nie ma jej w katalogu albo nie da się policzyć śladu.</summary>
        public static bool Dopisz(StringBuilder sb, RoadPath path, string routeId)
        {
            // Routes of 100 m or less get no trace.
            if (sb == null || path == null || path.TotalLength <= 100f || string.IsNullOrEmpty(routeId))
                return false;
            RouteEntry entry = Wpis(routeId);
            if (entry == null) return false;

            float len = path.TotalLength;
            // Lengths and offsets use the invariant culture, so the key is the same under any
            // locale. Routes without geo data share the "umowny" marker.
            string klucz = routeId + "|" + len.ToString("0.###", CultureInfo.InvariantCulture)
                + "|" + (entry.geoValid
                    ? entry.geoE0.ToString("0.###", CultureInfo.InvariantCulture) + ","
                      + entry.geoN0.ToString("0.###", CultureInfo.InvariantCulture) + ","
                      + entry.geoAltOffset.ToString("0.##", CultureInfo.InvariantCulture)
                    : "umowny");
            // One cached entry only. A different path object or key rebuilds it, and alternating
            // between two routes rebuilds every time.
            if (!ReferenceEquals(path, sciezkaPamieci) || klucz != kluczPamieci)
            {
                sciezkaPamieci = path;
                kluczPamieci = klucz;
                slad = Zbuduj(path, entry, len);
                if (slad != null)
                    Debug.Log($"[fit] ślad GPS trasy '{routeId}' dla panelu: {Mathf.CeilToInt(len / Krok) + 1} punktów co {Krok:0} m, {slad.Length / 1024} KB");
            }
            // A failed build is cached as null too, so the same path and key return false without
            // retrying.
            if (slad == null) return false;
            sb.Append(slad);
            return true;
        }

        static string Zbuduj(RoadPath path, RouteEntry e, float len)
        {
            // Both ends are included. For example, 1,234 m gives ceil(123.4)+1 = 125 points.
            int dlugosc = Mathf.CeilToInt(len / Krok) + 1;
            float alt = e.geoValid ? e.geoAltOffset : 0f;
            if (float.IsNaN(alt) || float.IsInfinity(alt)) alt = 0f;   // umowny poziom morza
            var sb = new StringBuilder(80 + dlugosc * 22);
            sb.Append(",\"geoStep\":").Append(Krok.ToString("0.##", CultureInfo.InvariantCulture))
              .Append(",\"geoLoop\":").Append(path.loop ? 1 : 0)
              .Append(",\"geoAlt\":").Append(alt.ToString("0.##", CultureInfo.InvariantCulture))
              .Append(",\"geo\":[");
            for (int i = 0; i < dlugosc; i++)
            {
                // The last sample is clamped to the route length, so it lands exactly on the end
                // and not past it.
                float s = Mathf.Min(i * Krok, len);
                double lat, lon;
                if (e.geoValid)
                {
                    Vector3 p = path.SamplePos(s);
                    // Local x is added to easting and z to northing, measured from the route's
                    // grid origin.
                    Geo2180.ToWgs84(e.geoE0 + p.x, e.geoN0 + p.z, out lat, out lon);
                }
                else if (!UmownySlad.Sample(e.routeId, s, len, out lat, out lon))
                {
                    return null;
                }
                // One bad point drops the whole trace rather than writing NaN, which JSON cannot
                // hold.
                if (double.IsNaN(lat) || double.IsNaN(lon) || double.IsInfinity(lat) || double.IsInfinity(lon))
                    return null;
                if (i > 0) sb.Append(',');
                // Six decimal places is about 0.1 m of latitude.
                sb.Append(lat.ToString("0.######", CultureInfo.InvariantCulture)).Append(',')
                  .Append(lon.ToString("0.######", CultureInfo.InvariantCulture));
            }
            return sb.Append(']').ToString();
        }

        /// <summary>Szuka RouteEntry po routeId w katalogu tras.</summary>
        static RouteEntry Wpis(string routeId)
        {
            // Searches inactive objects too. Only the first catalogue found is used, and the first
            // matching routeId wins.
            var katalog = UnityEngine.Object.FindAnyObjectByType<RouteCatalog>(FindObjectsInactive.Include);
            if (katalog == null || katalog.entries == null) return null;
            foreach (RouteEntry e in katalog.entries)
                if (e != null && e.routeId == routeId) return e;
            return null;
        }
    }
}
