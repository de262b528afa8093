/*
 * Builds white menu icons as sprites on demand from lists of simple shapes on a 24 by 24 model
 * grid whose y axis points down on screen. Daj first checks a per-name cache. Otherwise it asks
 * Ksztalty for the shape list, falling back to a single ring for unknown names, rasterizes the
 * list in Rysuj and caches the result. Rysuj visits every pixel centre and gets a signed distance
 * to each shape from Odleglosc. It turns that distance into a coverage ramp one pixel wide and
 * keeps the largest coverage as alpha. Helpers such as L, Z, Luk and Promienie only append
 * segments, rings, discs or polygons to the list they are given.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Nowa biblioteka ikon menu — rysowana na żywo, gładko, matematycznie.
    ///
    /// Każda ikona to lista kształtów (kreska, okrag, kolo, wielokat). Z tego powstaje
    /// pole odległości — krawędź jest miękka niezależnie od skali ekranu.
    /// </summary>
    public static class MenuNoweZnaki
    {
        /// <summary>
        /// One drawing primitive, and typ decides which fields count. For a segment, a and b are
        /// its ends. For a ring or disc, a is the centre and r the radius. For a polygon, w holds
        /// the vertices. The stroke width g is read only for segments and rings.
        /// </summary>
        private struct Kszt
        {
            public int typ; // 0 kreska, 1 okrag, 2 kolo, 3 wielokat
            public Vector2 a, b;
            public float r, g;
            public Vector2[] w;
        }

        /// <summary>
        /// Besides setting the texture side, this factor converts model-unit distances into pixels
        /// for the antialiased edge in Rysuj.
        /// </summary>
        private const float S = 5f; // 120 px na 24 jednostki modelu
        /// <summary>
        /// Odleglosc subtracts half of this value, so a stroke covers points within 1 unit of its
        /// centreline, which is 5 px at S = 5.
        /// </summary>
        private const float G = 2.0f; // grubość kreski w jednostkach modelu

        /// <summary>
        /// Keyed by icon name and never emptied. Daj also tests the stored sprite against null,
        /// because a destroyed Unity object compares equal to null, and in that case it draws the
        /// icon again.
        /// </summary>
        private static readonly Dictionary<string, Sprite> pamiec
            = new Dictionary<string, Sprite>();

        private static Kszt Kreska(float ax, float ay, float bx, float by)
        {
            return new Kszt { typ = 0, a = new Vector2(ax, ay), b = new Vector2(bx, by), g = G };
        }

        private static Kszt Okrag(float cx, float cy, float r)
        {
            return new Kszt { typ = 1, a = new Vector2(cx, cy), r = r, g = G };
        }

        private static Kszt Kolo(float cx, float cy, float r)
        {
            // A disc needs no width because its distance is measured to a filled area, not a
            // stroke.
            return new Kszt { typ = 2, a = new Vector2(cx, cy), r = r };
        }

        private static Kszt Wielokat(params float[] xy)
        {
            // Coordinates are read as x,y pairs; with an odd count, integer division drops the
            // last value.
            Vector2[] p = new Vector2[xy.Length / 2];
            for (int i = 0; i < p.Length; i++) p[i] = new Vector2(xy[i * 2], xy[i * 2 + 1]);
            return new Kszt { typ = 3, w = p };
        }

        /// <summary>Łamana z okrągłymi złączami — każdy odcinek to kapsuła.</summary>
        private static void L(List<Kszt> l, params float[] xy)
        {
            // Consecutive points share ends, so 6 numbers (3 points) give two segments, p0 to p1
            // and p1 to p2; fewer than 4 numbers add nothing.
            for (int i = 0; i + 3 < xy.Length; i += 2)
                l.Add(Kreska(xy[i], xy[i + 1], xy[i + 2], xy[i + 3]));
        }

        /// <summary>Łamana zamknięta.</summary>
        private static void Z(List<Kszt> l, params float[] xy)
        {
            L(l, xy);
            int n = xy.Length;
            // Adds the closing segment from the last point back to the first; with exactly 2
            // points this repeats the same segment in reverse.
            if (n >= 4) l.Add(Kreska(xy[n - 2], xy[n - 1], xy[0], xy[1]));
        }

        private static void Prost(List<Kszt> l, float x0, float y0, float x1, float y1)
        {
            // Corners go in order around the rectangle, and Z closes the fourth side.
            Z(l, x0, y0, x1, y0, x1, y1, x0, y1);
        }

        private static void Luk(List<Kszt> l, float cx, float cy, float r,
                                float od, float doK)
        {
            // The arc is approximated by 18 straight chords between 19 points; angles are degrees,
            // and because model y points down on screen, 180 to 360 traces the upper half of a
            // circle.
            const int czesci = 18;
            Vector2 poprz = Vector2.zero;
            for (int i = 0; i <= czesci; i++)
            {
                float t = Mathf.Lerp(od, doK, i / (float)czesci) * Mathf.Deg2Rad;
                Vector2 p = new Vector2(cx + Mathf.Cos(t) * r, cy + Mathf.Sin(t) * r);
                // The first point only seeds poprz, so each iteration after it adds the chord from
                // the previous point.
                if (i > 0) l.Add(Kreska(poprz.x, poprz.y, p.x, p.y));
                poprz = p;
            }
        }

        /// <summary>
        /// Eight spokes every 45 degrees around the fixed centre (12, 12), each running from radius
        /// r0 out to r1.
        /// </summary>
        private static void Promienie(List<Kszt> l, float r0, float r1)
        {
            for (int k = 0; k < 8; k++)
            {
                float a = k * 45f * Mathf.Deg2Rad;
                l.Add(Kreska(12f + Mathf.Cos(a) * r0, 12f + Mathf.Sin(a) * r0,
                             12f + Mathf.Cos(a) * r1, 12f + Mathf.Sin(a) * r1));
            }
        }

        /// <summary>Czy ta ikona ma kształt w bibliotece — inaczej zostaje stara.</summary>
        public static bool Jest(string nazwa)
        {
            // Builds and discards a full shape list just to learn whether the name is known.
            return Ksztalty(nazwa) != null;
        }

        /// <summary>Ikona jako sprite — biała z przezroczystością, narysowana na żywo.</summary>
        public static Sprite Daj(string nazwa)
        {
            Sprite s;
            if (pamiec.TryGetValue(nazwa, out s) && s != null) return s;
            List<Kszt> l = Ksztalty(nazwa);
            // Unknown names still get a ring of radius 6 in the centre, so Daj always returns a
            // sprite even when Jest reports false for the same name.
            if (l == null)
            {
                l = new List<Kszt>();
                l.Add(Okrag(12f, 12f, 6f));
            }
            // The prefix names both the texture and the sprite, and the cache key is the plain
            // name.
            s = Rysuj("mn_" + nazwa, l);
            pamiec[nazwa] = s;
            return s;
        }

        /// <summary>
        /// Returns a new list on every call, or null for unknown names. Coordinates lie in the 0 to
        /// 24 box with the centre at (12, 12) and y growing downward on screen. The shapes are
        /// drawn as strokes unless a case uses Kolo or Wielokat.
        /// </summary>
        private static List<Kszt> Ksztalty(string nazwa)
        {
            var l = new List<Kszt>();
            switch (nazwa)
            {
                case "pin":
                    Luk(l, 12f, 10.8f, 6f, 180f, 360f);
                    L(l, 18f, 10.8f, 17.6f, 13.2f, 16.2f, 16f, 14.2f, 18.6f,
                         12f, 21f, 9.8f, 18.6f, 7.8f, 16f, 6.4f, 13.2f, 6f, 10.8f);
                    l.Add(Okrag(12f, 10.5f, 2.2f));
                    break;

                case "zegar":
                    l.Add(Okrag(12f, 12f, 9f));
                    L(l, 12f, 7f, 12f, 12f, 15f, 14f);
                    break;

                case "moc":
                    Z(l, 13f, 2f, 5f, 14f, 11f, 14f, 10f, 22f, 18f, 10f, 12f, 10f);
                    break;

                case "serce":
                    // The last point repeats the first, so the open polyline already closes the
                    // outline without Z.
                    L(l, 12f, 20f, 9.2f, 18f, 6.6f, 15.3f, 5.2f, 12.6f, 5f, 10.5f, 5.6f, 8.4f,
                         7.2f, 7f, 9.2f, 6.6f, 11f, 7.3f, 12f, 8f, 13f, 7.3f, 14.8f, 6.6f,
                         16.8f, 7f, 18.4f, 8.4f, 19f, 10.5f, 18.8f, 12.6f, 17.4f, 15.3f, 14.8f,
                         18f, 12f, 20f);
                    break;

                case "korba":
                    l.Add(Okrag(12f, 12f, 6.5f));
                    l.Add(Okrag(12f, 12f, 1.8f));
                    L(l, 12f, 12f, 18.5f, 18.5f);
                    break;

                case "graj":
                    // This is the only case built with Wielokat, so this icon is filled rather
                    // than outlined.
                    l.Add(Wielokat(7f, 4.5f, 19.5f, 12f, 7f, 19.5f));
                    break;

                case "tryb":
                    l.Add(Okrag(12f, 12f, 3.2f));
                    Promienie(l, 6.5f, 9.5f);
                    break;

                case "zebatki":
                    l.Add(Okrag(12f, 12f, 6.4f));
                    l.Add(Okrag(12f, 12f, 2.6f));
                    Promienie(l, 6.4f, 9.4f);
                    break;

                case "lacznosc": // trzy połączone punkty
                    // One continuous polyline that doubles back on itself, with its turns at the
                    // three points.
                    L(l, 7f, 7f, 17f, 17f, 12f, 21f, 12f, 3f, 17f, 7f, 7f, 17f);
                    break;

                case "profil":
                    l.Add(Okrag(12f, 8f, 4f));
                    Luk(l, 12f, 21f, 8f, 180f, 360f);
                    break;

                case "wyjscie":
                    L(l, 10f, 4f, 5f, 4f, 5f, 20f, 10f, 20f);
                    L(l, 14f, 8f, 18f, 12f, 14f, 16f);
                    L(l, 18f, 12f, 9f, 12f);
                    break;

                case "wykres":
                    L(l, 4f, 20f, 4f, 10f);
                    L(l, 10f, 20f, 10f, 4f);
                    L(l, 16f, 20f, 16f, 13f);
                    L(l, 22f, 20f, 2f, 20f);
                    break;

                case "pobierz":
                    L(l, 12f, 4f, 12f, 15f);
                    L(l, 8f, 11f, 12f, 15f, 16f, 11f);
                    L(l, 5f, 19f, 19f, 19f);
                    break;

                case "udostepnij":
                    L(l, 12f, 15f, 12f, 4f);
                    L(l, 8f, 8f, 12f, 4f, 16f, 8f);
                    L(l, 5f, 13f, 5f, 19f, 19f, 19f, 19f, 13f);
                    break;

                case "ptaszek":
                    L(l, 4.5f, 12.5f, 9.5f, 17.5f, 19.5f, 6.5f);
                    break;

                case "plus":
                    L(l, 12f, 5f, 12f, 19f);
                    L(l, 5f, 12f, 19f, 12f);
                    break;

                case "minus":
                    L(l, 5f, 12f, 19f, 12f);
                    break;

                case "x":
                    L(l, 6f, 6f, 18f, 18f);
                    L(l, 18f, 6f, 6f, 18f);
                    break;

                case "lewo":
                    L(l, 14.5f, 5f, 7.5f, 12f, 14.5f, 19f);
                    break;

                case "prawo":
                    L(l, 9.5f, 5f, 16.5f, 12f, 9.5f, 19f);
                    break;

                case "gora":
                    L(l, 5f, 14.5f, 12f, 7.5f, 19f, 14.5f);
                    break;

                case "dol":
                    L(l, 5f, 9.5f, 12f, 16.5f, 19f, 9.5f);
                    break;

                case "rower":
                    l.Add(Okrag(5.5f, 16.5f, 3.5f));
                    l.Add(Okrag(18.5f, 16.5f, 3.5f));
                    L(l, 5.5f, 16.5f, 9.5f, 8.5f, 15.5f, 8.5f, 19f, 16.5f);
                    L(l, 9.5f, 8.5f, 12.5f, 16.5f);
                    L(l, 8f, 8.5f, 11f, 8.5f);
                    L(l, 15.5f, 6f, 18f, 6f);
                    break;

                case "kalendarz":
                    Prost(l, 3.5f, 5f, 20.5f, 20f);
                    L(l, 3.5f, 10f, 20.5f, 10f);
                    L(l, 8f, 3f, 8f, 7f);
                    L(l, 16f, 3f, 16f, 7f);
                    break;

                case "kosz":
                    L(l, 4f, 7f, 20f, 7f);
                    L(l, 9f, 7f, 9f, 4f, 15f, 4f, 15f, 7f);
                    L(l, 6f, 7f, 7f, 20f, 17f, 20f, 18f, 7f);
                    break;

                case "olowek":
                    Z(l, 4f, 20f, 5f, 16f, 16f, 5f, 19f, 8f, 8f, 19f);
                    break;

                case "glosnik":
                    Z(l, 4f, 9f, 4f, 15f, 8f, 15f, 13f, 19f, 13f, 5f, 8f, 9f);
                    // An arc from -55 to 55 degrees sits on the right side of the centre (13, 12),
                    // in front of the cone.
                    Luk(l, 13f, 12f, 4.3f, -55f, 55f);
                    break;

                case "ekran":
                    Prost(l, 3f, 4.5f, 21f, 16.5f);
                    L(l, 9f, 20f, 15f, 20f);
                    L(l, 12f, 16.5f, 12f, 20f);
                    break;

                case "jezyk": // kula ze wstęgami
                    l.Add(Okrag(12f, 12f, 9f));
                    L(l, 3f, 12f, 21f, 12f);
                    L(l, 12f, 3f, 14.2f, 7.5f, 14.9f, 12f, 14.2f, 16.5f, 12f, 21f);
                    L(l, 12f, 3f, 9.8f, 7.5f, 9.1f, 12f, 9.8f, 16.5f, 12f, 21f);
                    break;

                case "stroj":
                    L(l, 16f, 3f, 21f, 6f, 19f, 10f, 17f, 9f, 17f, 20f, 7f, 20f, 7f, 9f,
                         5f, 10f, 3f, 6f, 8f, 3f);
                    L(l, 8f, 3f, 9.2f, 5.2f, 12f, 6.3f, 14.8f, 5.2f, 16f, 3f);
                    break;

                case "kask":
                    Luk(l, 12f, 15f, 8.5f, 180f, 360f);
                    L(l, 20.5f, 15f, 20.5f, 17f, 3.5f, 17f, 3.5f, 15f);
                    L(l, 13.5f, 17f, 15.5f, 20f);
                    break;

                case "okulary":
                    l.Add(Okrag(7f, 14f, 4f));
                    l.Add(Okrag(17f, 14f, 4f));
                    L(l, 11f, 13f, 12f, 12.4f, 13f, 13f);
                    L(l, 3f, 13f, 2f, 9f);
                    L(l, 21f, 13f, 22f, 9f);
                    break;

                case "but":
                    L(l, 3f, 17f, 3f, 9f, 8f, 9f, 10f, 12f, 15f, 13f, 20f, 14.5f,
                         21f, 17f, 3f, 17f);
                    L(l, 8f, 12f, 9.5f, 10.5f);
                    break;

                case "kolo":
                    l.Add(Okrag(12f, 12f, 9f));
                    l.Add(Okrag(12f, 12f, 1.6f));
                    L(l, 12f, 3f, 12f, 10.4f);
                    L(l, 12f, 13.6f, 12f, 21f);
                    L(l, 3f, 12f, 10.4f, 12f);
                    L(l, 13.6f, 12f, 21f, 12f);
                    break;

                case "skora":
                    l.Add(Okrag(12f, 12f, 9f));
                    L(l, 8.5f, 14.5f, 10f, 16f, 12f, 16.6f, 14f, 16f, 15.5f, 14.5f);
                    l.Add(Kolo(9f, 9.5f, 1.2f));
                    l.Add(Kolo(15f, 9.5f, 1.2f));
                    break;

                case "puchar":
                    L(l, 7f, 4f, 17f, 4f, 17f, 9f, 16.3f, 11.5f, 14.5f, 13.3f,
                         12f, 14f, 9.5f, 13.3f, 7.7f, 11.5f, 7f, 9f, 7f, 4f);
                    L(l, 7f, 6f, 4f, 6f, 4f, 7.5f, 4.6f, 9.5f, 6f, 10.6f, 7.5f, 11f);
                    L(l, 17f, 6f, 20f, 6f, 20f, 7.5f, 19.4f, 9.5f, 18f, 10.6f, 16.5f, 11f);
                    L(l, 12f, 14f, 12f, 18f);
                    L(l, 8f, 20f, 16f, 20f);
                    break;

                case "pilot":
                    Prost(l, 7f, 3f, 17f, 21f);
                    L(l, 12f, 8f, 12f, 11f);
                    L(l, 10.5f, 9.5f, 13.5f, 9.5f);
                    l.Add(Kolo(12f, 15.5f, 1.1f));
                    break;

                case "klodka":
                    Prost(l, 5f, 11f, 19f, 20f);
                    L(l, 8f, 11f, 8f, 8f);
                    Luk(l, 12f, 8f, 4f, 180f, 360f);
                    L(l, 16f, 8f, 16f, 11f);
                    break;

                case "waga":
                    Z(l, 5f, 20f, 19f, 20f, 17.5f, 8f, 6.5f, 8f);
                    Luk(l, 12f, 8f, 3f, 180f, 360f);
                    break;

                case "wzrost":
                    L(l, 12f, 3f, 12f, 21f);
                    L(l, 8f, 7f, 12f, 3f, 16f, 7f);
                    L(l, 8f, 17f, 12f, 21f, 16f, 17f);
                    break;

                case "lupa":
                    l.Add(Okrag(10.5f, 10.5f, 6f));
                    L(l, 15f, 15f, 20.5f, 20.5f);
                    break;

                case "flaga":
                    L(l, 6f, 21f, 6f, 4f);
                    L(l, 6f, 5f, 17f, 5f, 14.5f, 8.5f, 17f, 12f, 6f, 12f);
                    break;

                case "stoper":
                    l.Add(Okrag(12f, 13.5f, 7f));
                    L(l, 12f, 13.5f, 12f, 9.5f);
                    L(l, 10f, 3f, 14f, 3f);
                    L(l, 12f, 3f, 12f, 6.5f);
                    break;

                case "trening": // słupki rosnące
                    L(l, 5f, 20f, 5f, 14f);
                    L(l, 10f, 20f, 10f, 9f);
                    L(l, 15f, 20f, 15f, 11f);
                    L(l, 20f, 20f, 20f, 5f);
                    break;

                case "zespol":
                    l.Add(Okrag(8.5f, 9f, 3f));
                    l.Add(Okrag(16.5f, 10f, 2.5f));
                    Luk(l, 8.5f, 20f, 6f, 180f, 360f);
                    // The smaller second shoulder starts at 230 degrees, so it is only part of the
                    // upper half.
                    Luk(l, 18.5f, 20f, 3.5f, 230f, 360f);
                    break;

                case "ogniwo":
                    L(l, 10f, 14f, 11.5f, 15.2f, 13.5f, 15.4f, 15.7f, 14f, 18.7f, 11f,
                         19.4f, 8.6f, 18.7f, 6.6f, 17.4f, 5.3f, 15.4f, 4.6f, 13f, 5.3f,
                         11.8f, 6.5f);
                    L(l, 14f, 10f, 12.5f, 8.8f, 10.5f, 8.6f, 8.3f, 10f, 5.3f, 13f, 4.6f,
                         15.4f, 5.3f, 17.4f, 6.6f, 18.7f, 8.6f, 19.4f, 11f, 18.7f, 12.2f, 17.5f);
                    break;

                case "bieg":
                    l.Add(Okrag(14.5f, 4.5f, 2f));
                    L(l, 6f, 21f, 9f, 15.5f, 12.5f, 16.5f, 14.5f, 21f);
                    L(l, 9f, 15.5f, 11f, 9f, 15.5f, 11.5f, 18.5f, 10.5f);
                    L(l, 11f, 9f, 7.5f, 11f, 5.5f, 13.5f);
                    break;

                case "obrot":
                    // The two arcs leave gaps between 315 and 360 and between 135 and 180 degrees,
                    // where the corner arrowheads drawn after each arc sit.
                    Luk(l, 12f, 12f, 8f, 180f, 315f);
                    L(l, 20f, 4f, 20f, 9f, 15f, 9f);
                    Luk(l, 12f, 12f, 8f, 0f, 135f);
                    L(l, 4f, 20f, 4f, 15f, 9f, 15f);
                    break;

                case "kropka":
                    l.Add(Kolo(12f, 12f, 5f));
                    break;

                default:
                    return null;
            }
            return l;
        }

        private static Sprite Rysuj(string nazwa, List<Kszt> l)
        {
            // The texture is square, 24 * 5 = 120 px per side.
            int px = Mathf.RoundToInt(24f * S);
            var dane = new Color32[px * px];
            for (int y = 0; y < px; y++)
            {
                for (int x = 0; x < px; x++)
                {
                    // środek piksela, w jednostkach modelu; oś y w dół — odwrócona
                    var p = new Vector2((x + 0.5f) / S, 24f - (y + 0.5f) / S);
                    // The coverage for this pixel is the maximum over all shapes, so overlapping
                    // strokes merge without darkening or summing.
                    float pokr = 0f;
                    for (int i = 0; i < l.Count; i++)
                    {
                        // Distance times S is in pixels. For example, a pixel centre exactly on a
                        // stroke edge gives 0.5, so alpha is about 128. Half a pixel outside gives
                        // 0, and half a pixel inside gives 1.
                        float v = Mathf.Clamp01(0.5f - Odleglosc(l[i], p) * S);
                        if (v > pokr)
                        {
                            pokr = v;
                            // Stops scanning shapes once the pixel is fully covered, since no
                            // later shape can raise it further.
                            if (pokr >= 1f) break;
                        }
                    }
                    // Colour is always white and only alpha varies, so an Image colour tints the
                    // icon.
                    dane[y * px + x] = new Color32(255, 255, 255,
                        (byte)Mathf.RoundToInt(pokr * 255f));
                }
            }
            // Mipmaps with trilinear filtering keep the icon smooth when it is scaled down.
            // HideAndDontSave keeps the texture out of saving and out of unused-asset unloading,
            // so cached sprites stay valid.
            var tex = new Texture2D(px, px, TextureFormat.RGBA32, true)
            {
                name = nazwa,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                hideFlags = HideFlags.HideAndDontSave
            };
            tex.SetPixels32(dane);
            // Builds the mip chain, then drops the CPU-side pixel copy, which makes the texture no
            // longer readable or writable from script.
            tex.Apply(true, true);
            // The sprite covers the whole texture, with the pivot in the centre and 100 pixels per
            // unit.
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, px, px),
                                       new Vector2(0.5f, 0.5f), 100f);
            sprite.name = nazwa;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        /// <summary>Ujemne wewnątrz — to daje miękką, równą krawędź kreski.</summary>
        private static float Odleglosc(Kszt k, Vector2 p)
        {
            // Returns a signed distance in model units that is negative inside the shape.
            switch (k.typ)
            {
                case 0:
                    // Distance to the segment minus half the width gives a capsule with rounded
                    // ends, which is why joined polylines look seamless.
                    return DoOdcinka(p, k.a, k.b) - k.g * 0.5f;
                case 1:
                    // Distance from the circle line itself, minus half the width, gives a ring of
                    // width g centred on radius r.
                    return Mathf.Abs((p - k.a).magnitude - k.r) - k.g * 0.5f;
                case 2:
                    return (p - k.a).magnitude - k.r;
                default:
                    // For a polygon, the distance is the smallest distance to any edge, and an
                    // even-odd crossing test decides whether the sign is flipped to inside.
                    float d = float.MaxValue;
                    bool w = false;
                    // j trails i and starts at the last vertex, so the edge from the last vertex
                    // back to the first is included.
                    for (int i = 0, j = k.w.Length - 1; i < k.w.Length; j = i++)
                    {
                        var pi = k.w[i];
                        var pj = k.w[j];
                        d = Mathf.Min(d, DoOdcinka(p, pi, pj));
                        // Counts crossings of a ray from p toward +x. The first condition makes
                        // the two y values differ, so the division never divides by zero.
                        if ((pi.y > p.y) != (pj.y > p.y)
                            && p.x < (pj.x - pi.x) * (p.y - pi.y) / (pj.y - pi.y) + pi.x)
                            w = !w;
                    }
                    return w ? -d : d;
            }
        }

        private static float DoOdcinka(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            // Projects p onto the segment and clamps the result to its ends. For a = (0,0), b =
            // (2,0) and p = (3,0), t = 1.5 is clamped to 1, giving distance 1. A near-zero-length
            // segment uses t = 0, which is the distance to a.
            float t = ab.sqrMagnitude > 1e-6f
                ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return (p - (a + ab * t)).magnitude;
        }
    }
}
