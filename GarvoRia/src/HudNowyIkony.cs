/*
 * Builds white HUD icon sprites from simple shapes and caches them. Daj turns a name, optionally
 * with an "@thickness" suffix, into a list of shapes in logical units. Rysuj rasterizes that list
 * at S pixels per unit: for each pixel it asks Odleglosc for a signed distance to every shape,
 * unions the ordinary shapes by maximum coverage, then cuts out the shapes marked minus. The
 * finished sprite is stored in the shared dictionary so each distinct key is rendered once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GarvoRia
{
    // HudNowyIkony — ikony HUD rysowane z prostych ksztaltow (rozmiar logiczny
    // jak viewBox SVG, supersampling 4 px na 1 jednostke), sprite zawsze bialy.

    internal static class HudNowyIkony
    {
        /// <summary>
        /// Keyed by the full requested name, suffix included, so "menu" and "menu@2" are separate
        /// sprites. Daj also rebuilds an entry whose sprite compares equal to null, as a destroyed
        /// Unity object does.
        /// </summary>
        private static readonly Dictionary<string, Sprite> pamiec = new Dictionary<string, Sprite>();
        /// <summary>
        /// Pixels per logical unit. It sets texture size (a 24-unit icon becomes 96 px) and the
        /// width of the antialiasing ramp in Rysuj.
        /// </summary>
        private const float S = 4f;

        private struct Kszt
        {
            public int typ; // 0=odcinek(g=grubosc) 1=okrag 2=kolo 3=wielokat
            public Vector2 a, b;
            public float r, g;
            public Vector2[] w;
            /// <summary>
            /// Minus shapes add no coverage; Rysuj only uses them to lower the alpha of what the
            /// other shapes already drew.
            /// </summary>
            public bool minus;
        }

        /// <summary>
        /// Rendered as a capsule: the distance to the segment minus g/2, so both ends come out
        /// rounded.
        /// </summary>
        private static Kszt Kreska(float ax, float ay, float bx, float by, float g)
        {
            return new Kszt { typ = 0, a = new Vector2(ax, ay), b = new Vector2(bx, by), g = g };
        }

        /// <summary>
        /// A ring band of width g centred on radius r, not a filled disk.
        /// </summary>
        private static Kszt Okrag(float cx, float cy, float r, float g)
        {
            return new Kszt { typ = 1, a = new Vector2(cx, cy), r = r, g = g };
        }

        /// <summary>
        /// A filled disk with no thickness, so the "@" thickness override in Daj leaves it
        /// unchanged.
        /// </summary>
        private static Kszt Kolo(float cx, float cy, float r)
        {
            return new Kszt { typ = 2, a = new Vector2(cx, cy), r = r };
        }

        /// <summary>
        /// Reads values as x,y pairs; an odd trailing value is dropped by the integer division,
        /// e.g. 7 values give 3 vertices.
        /// </summary>
        private static Kszt Wielokat(params float[] xy)
        {
            Vector2[] p = new Vector2[xy.Length / 2];
            for (int i = 0; i < p.Length; i++)
                p[i] = new Vector2(xy[i * 2], xy[i * 2 + 1]);
            return new Kszt { typ = 3, w = p };
        }

        /// <summary>
        /// Joins consecutive points, so n points give n-1 capsules. The path is closed only if the
        /// last point repeats the first, as in the gear outline.
        /// </summary>
        private static void Lamana(List<Kszt> l, float g, params float[] xy)
        {
            for (int i = 0; i + 3 < xy.Length; i += 2)
                l.Add(Kreska(xy[i], xy[i + 1], xy[i + 2], xy[i + 3], g));
        }

        /// <summary>
        /// Straight edges are shortened by r at each end so the four quarter arcs, each 20 chords,
        /// meet them. With y growing downward, the 270–360 sweep at (x+w-r, y+r) is the top-right
        /// corner.
        /// </summary>
        private static void ProstokatZaokr(List<Kszt> l, float x, float y, float w, float h, float r, float g)
        {
            l.Add(Kreska(x + r, y, x + w - r, y, g));
            l.Add(Kreska(x + r, y + h, x + w - r, y + h, g));
            l.Add(Kreska(x, y + r, x, y + h - r, g));
            l.Add(Kreska(x + w, y + r, x + w, y + h - r, g));
            Luk(l, x + w - r, y + r, r, 270f, 360f, g);
            Luk(l, x + w - r, y + h - r, r, 0f, 90f, g);
            Luk(l, x + r, y + h - r, r, 90f, 180f, g);
            Luk(l, x + r, y + r, r, 180f, 270f, g);
        }

        // OtoczkaKol — otoczka wypukla dwoch okregow (wielokat).
        private static Kszt OtoczkaKol(float ax, float ay, float ar, float bx, float by, float br)
        {
            // Samples each circle every 10 degrees, giving 72 points; the hull of these points
            // approximates the true outline of both circles.
            List<Vector2> pts = new List<Vector2>(72);
            for (int i = 0; i < 36; i++)
            {
                float th = i * 10f * Mathf.Deg2Rad;
                pts.Add(new Vector2(ax + Mathf.Cos(th) * ar, ay + Mathf.Sin(th) * ar));
                pts.Add(new Vector2(bx + Mathf.Cos(th) * br, by + Mathf.Sin(th) * br));
            }
            // Monotone-chain hull needs points sorted by x, then y; without this the turn test
            // below would discard the wrong points.
            pts.Sort((u, v) => u.x != v.x ? u.x.CompareTo(v.x) : u.y.CompareTo(v.y));
            List<Vector2> hull = new List<Vector2>(72);
            // Pass 0 walks the points forward and pass 1 backward, producing the two halves of the
            // hull. baseN keeps the second pass from popping points of the first.
            for (int pass = 0; pass < 2; pass++)
            {
                int baseN = hull.Count;
                for (int i = 0; i < pts.Count; i++)
                {
                    Vector2 p = pass == 0 ? pts[i] : pts[pts.Count - 1 - i];
                    while (hull.Count >= baseN + 2)
                    {
                        Vector2 o = hull[hull.Count - 2], aa = hull[hull.Count - 1];
                        // A cross product that is not positive means no turn in the kept
                        // direction, so the middle point is removed; collinear points are dropped
                        // as well.
                        if ((aa.x - o.x) * (p.y - o.y) - (aa.y - o.y) * (p.x - o.x) <= 0f)
                            hull.RemoveAt(hull.Count - 1);
                        else
                            break;
                    }
                    hull.Add(p);
                }
                // The last point of each pass is the starting point of the other half, so it is
                // removed to avoid a duplicate vertex.
                hull.RemoveAt(hull.Count - 1);
            }
            return new Kszt { typ = 3, w = hull.ToArray() };
        }

        /// <summary>
        /// Approximates the arc with 20 chords from odStopni to doStopni. Angles may exceed 360:
        /// "predkosc" uses 155 to 385, a 230-degree sweep.
        /// </summary>
        private static void Luk(List<Kszt> l, float cx, float cy, float r, float odStopni, float doStopni, float g)
        {
            // Only read once i > 0, so its starting value never becomes part of a chord.
            Vector2 poprz = Vector2.zero;
            const int CZLONKI = 20;
            for (int i = 0; i <= CZLONKI; i++)
            {
                float kat = Mathf.Lerp(odStopni, doStopni, i / (float)CZLONKI) * Mathf.Deg2Rad;
                Vector2 p = new Vector2(cx + Mathf.Cos(kat) * r, cy + Mathf.Sin(kat) * r);
                if (i > 0)
                    l.Add(Kreska(poprz.x, poprz.y, p.x, p.y, g));
                poprz = p;
            }
        }

        /// <summary>
        /// Returns the cached sprite for the key, or builds the shape list, applies any thickness
        /// override, renders, caches and returns it.
        /// </summary>
        public static Sprite Daj(string nazwa)
        {
            Sprite sp;
            if (pamiec.TryGetValue(nazwa, out sp) && sp != null)
                return sp;

            List<Kszt> l = new List<Kszt>();
            // Default canvas; some cases replace it, which changes the texture size and aspect.
            float pw = 24f, ph = 24f; // rozmiar logiczny SVG

            // Rozszerzenie klucza: "nazwa@grubosc" nadpisuje grubosc
            // wszystkich odcinkow i okregow rysunku.
            string baza = nazwa;
            float gExtra = -1f;
            int sep = nazwa.IndexOf('@');
            if (sep > 0)
            {
                baza = nazwa.Substring(0, sep);
                float.TryParse(nazwa.Substring(sep + 1),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out gExtra);
            }

            switch (baza)
            {
                case "telefon":
                    ProstokatZaokr(l, 6.5f, 2.5f, 11f, 19f, 2.6f, 2.2f);
                    l.Add(Kreska(10.4f, 5.4f, 13.6f, 5.4f, 2.4f));
                    break;
                case "lewo": // chevron w lewo
                    Lamana(l, 3.0f, 15f, 4.5f, 7.5f, 12f, 15f, 19.5f);
                    break;
                case "tryb": // okrag + promienie wokol srodka
                    l.Add(Okrag(12f, 12f, 3.2f, 2.2f));
                    l.Add(Kreska(12f, 2.8f, 12f, 5.8f, 2.2f));
                    l.Add(Kreska(12f, 18.2f, 12f, 21.2f, 2.2f));
                    l.Add(Kreska(2.8f, 12f, 5.8f, 12f, 2.2f));
                    l.Add(Kreska(18.2f, 12f, 21.2f, 12f, 2.2f));
                    l.Add(Kreska(5.5f, 5.5f, 7.6f, 7.6f, 2.2f));
                    l.Add(Kreska(16.4f, 16.4f, 18.5f, 18.5f, 2.2f));
                    l.Add(Kreska(18.5f, 5.5f, 16.4f, 7.6f, 2.2f));
                    l.Add(Kreska(7.6f, 16.4f, 5.5f, 18.5f, 2.2f));
                    break;
                case "przerzutka": // obrys zebatki + okrag w srodku
                    pw = 28f; ph = 39f; // viewBox 28x39
                    float[] moon = { 12.17f, 4.1f, 12.41f, 2.16f, 14.59f, 2.16f,
                        14.83f, 4.1f, 16.55f, 4.56f, 17.73f, 3f, 19.61f, 4.09f, 18.85f, 5.89f,
                        20.11f, 7.15f, 21.91f, 6.39f, 23f, 8.27f, 21.44f, 9.45f, 21.9f, 11.17f,
                        23.84f, 11.41f, 23.84f, 13.59f, 21.9f, 13.83f, 21.44f, 15.55f, 23f, 16.73f,
                        21.91f, 18.61f, 20.11f, 17.85f, 18.85f, 19.11f, 19.61f, 20.91f, 17.73f, 22,
                        16.55f, 20.44f, 14.83f, 20.9f, 14.59f, 22.84f, 12.41f, 22.84f, 12.17f, 20.9f,
                        10.45f, 20.44f, 9.27f, 22f, 7.39f, 20.91f, 8.15f, 19.11f, 6.89f, 17.85f,
                        5.09f, 18.61f, 4f, 16.73f, 5.56f, 15.55f, 5.1f, 13.83f, 3.16f, 13.59f,
                        3.16f, 11.41f, 5.1f, 11.17f, 5.56f, 9.45f, 4f, 8.27f, 5.09f, 6.39f,
                        6.89f, 7.15f, 8.15f, 5.89f, 7.39f, 4.09f, 9.27f, 3f, 10.45f, 4.56f, 12.17f, 4.1f };
                    // Shifts every outline point by (-2, -1.2). The centre of the following ring
                    // is given in the shifted coordinates.
                    for (int i = 0; i < moon.Length; i += 2)
                    {
                        moon[i] -= 2f;
                        moon[i + 1] -= 1.2f;
                    }
                    Lamana(l, 2.3f, moon);
                    l.Add(Okrag(11.5f, 11.3f, 2.9f, 2.3f));
                    break;
                case "przerzutkaL": // ramie z dwoma kolkami (wyciete srodki)
                    pw = 28f; ph = 39f;
                    Lamana(l, 2.8f, 14f, 14f, 21.6f, 17.4f, 18.6f, 21.1999998f);
                    // Filled outline around both wheels; the two minus disks of radius 2.5 then
                    // punch holes through it.
                    l.Add(OtoczkaKol(17.6f, 24.1999998f, 4.3f, 22.2f, 33.2f, 4.7f));
                    Kszt od1b = Kolo(17.6f, 24.1999998f, 2.5f);
                    od1b.minus = true;
                    l.Add(od1b);
                    Kszt od2b = Kolo(22.2f, 33.2f, 2.5f);
                    od2b.minus = true;
                    l.Add(od2b);
                    break;
                case "serce": // para kol + trojkat
                    l.Add(Kolo(7.6f, 8.6f, 5.5f));
                    l.Add(Kolo(16.4f, 8.6f, 5.5f));
                    l.Add(Wielokat(2.9f, 11.6f, 21.1f, 11.6f, 12f, 21.2f));
                    // Fills the gap between the two disk centres that the large triangle leaves
                    // uncovered below the disks.
                    l.Add(Wielokat(7.6f, 8.6f, 16.4f, 8.6f, 12f, 14f));
                    break;
                case "korba":
                    l.Add(Okrag(12f, 13f, 7.1f, 2.6f));
                    l.Add(Kolo(12f, 9.4f, 1.05f));
                    l.Add(Kolo(15.4f, 11.9f, 1.05f));
                    l.Add(Kolo(14.1f, 15.9f, 1.05f));
                    l.Add(Kolo(9.9f, 15.9f, 1.05f));
                    l.Add(Kolo(8.6f, 11.9f, 1.05f));
                    l.Add(Kreska(12f, 13f, 12f, 1.9f, 3.3f));
                    l.Add(Kreska(8.8f, 1.9f, 15.2f, 1.9f, 3f));
                    break;
                case "predkosc":
                    Luk(l, 12f, 13.88f, 8.6f, 155f, 385f, 2.2f);
                    l.Add(Kreska(12f, 15.5f, 16.6f, 9.1f, 2.8f));
                    break;
                case "menu":
                    l.Add(Kreska(4f, 6.5f, 20f, 6.5f, 2.6f));
                    l.Add(Kreska(4f, 12f, 20f, 12f, 2.6f));
                    l.Add(Kreska(4f, 17.5f, 20f, 17.5f, 2.6f));
                    break;
                case "muzyka":
                    Lamana(l, 2.2f, 9f, 17.5f, 9f, 5.5f, 19f, 3.5f, 19f, 15.5f);
                    l.Add(Okrag(6.4f, 17.5f, 2.6f, 2.2f));
                    l.Add(Okrag(16.4f, 15.5f, 2.6f, 2.2f));
                    break;
                case "pauza":
                    l.Add(Kreska(8f, 5f, 8f, 19f, 3.4f));
                    l.Add(Kreska(16f, 5f, 16f, 19f, 3.4f));
                    break;
                case "erg":
                    l.Add(Wielokat(13f, 2.5f, 5f, 13.5f, 11f, 13.5f, 10f, 21.5f, 18f, 10.5f, 12f, 10.5f));
                    break;
                case "szewD":
                    Lamana(l, 3.4f, 5f, 8.5f, 12f, 15.5f, 19f, 8.5f);
                    break;
                case "szewG":
                    Lamana(l, 3.4f, 5f, 15.5f, 12f, 8.5f, 19f, 15.5f);
                    break;
                case "prawo":
                    Lamana(l, 3.0f, 9f, 4.5f, 16.5f, 12f, 9f, 19.5f);
                    break;
                case "dwaPrawo":
                    Lamana(l, 3.0f, 5.5f, 5f, 12.5f, 12f, 5.5f, 19f);
                    Lamana(l, 3.0f, 12.5f, 5f, 19.5f, 12f, 12.5f, 19f);
                    break;
                case "ptaszek":
                    Lamana(l, 3.0f, 4.5f, 12.5f, 9.5f, 17.5f, 19.5f, 6.5f);
                    break;
                case "gora":
                    Lamana(l, 2.6f, 12f, 19f, 12f, 5.5f);
                    Lamana(l, 2.6f, 5.5f, 12f, 12f, 5.5f, 18.5f, 12f);
                    break;
                case "dol":
                    Lamana(l, 2.6f, 12f, 5f, 12f, 18.5f);
                    Lamana(l, 2.6f, 5.5f, 12f, 12f, 18.5f, 18.5f, 12f);
                    break;
                case "flaga":
                    l.Add(Kreska(6f, 21f, 6f, 3.5f, 2.6f));
                    l.Add(Wielokat(6f, 4.5f, 18.5f, 4.5f, 15.5f, 8.5f, 18.5f, 12.5f, 6f, 12.5f));
                    break;
                case "gwiazda":
                    l.Add(Wielokat(12f, 2f, 14.7f, 8.6f, 21.8f, 9.1f, 16.3f, 13.7f, 18.1f, 20.6f, 12f, 16.8f, 5.9f, 20.6f, 7.7f, 13.7f, 2.2f, 9.1f, 9.3f, 8.6f));
                    break;
                case "aparat":
                    Lamana(l, 2.2f, 3.5f, 8f, 3.5f, 19f, 20.5f, 19f, 20.5f, 8f, 16.5f, 8f, 15f, 5f, 9f, 5f, 7.5f, 8f, 3.5f, 8f);
                    l.Add(Okrag(12f, 13.2f, 3.4f, 2.2f));
                    break;
                case "szewrony":
                    pw = 30f; ph = 38f;
                    Lamana(l, 3.4f, 5f, 17f, 15f, 8f, 25f, 17f);
                    Lamana(l, 3.4f, 5f, 34f, 15f, 25f, 25f, 34f);
                    break;
                case "plasko":
                    pw = 30f; ph = 38f;
                    l.Add(Kreska(5f, 14f, 25f, 14f, 3.4f));
                    l.Add(Kreska(5f, 24f, 25f, 24f, 3.4f));
                    break;
                // Unknown names still yield a sprite, a filled disk, and it is cached under that
                // name.
                default: // nazwa nieznana — kółko
                    l.Add(Kolo(12f, 12f, 6f));
                    break;
            }

            // Applies only to segments and rings; disks and polygons keep their geometry.
            if (gExtra > 0f)
                for (int i = 0; i < l.Count; i++)
                    if (l[i].typ <= 1) // odcinek i okrąg mają grubość
                    {
                        // Kszt is a struct, so the element is copied, changed and written back;
                        // changing l[i].g directly would not compile.
                        Kszt k = l[i];
                        k.g = gExtra;
                        l[i] = k;
                    }

            // Texture and sprite names use the full key, suffix included, with an "hn_" prefix.
            sp = Rysuj("hn_" + nazwa, l, pw, ph);
            pamiec[nazwa] = sp;
            return sp;
        }

        /// <summary>
        /// Rasterizes at pw*S by ph*S pixels; rounding to whole pixels is what allows non-integer
        /// logical sizes.
        /// </summary>
        private static Sprite Rysuj(string nazwa, List<Kszt> l, float pw, float ph)
        {
            int sw = Mathf.RoundToInt(pw * S);
            int sh = Mathf.RoundToInt(ph * S);
            Color32[] px = new Color32[sw * sh];

            for (int y = 0; y < sh; y++)
                for (int x = 0; x < sw; x++)
                {
                    // Samples at pixel centres in logical units. Texture row 0 is the bottom in
                    // Unity, so subtracting from ph makes logical y grow downward as in SVG; with
                    // ph 24, row 0 samples y = 23.875.
                    Vector2 pt = new Vector2((x + 0.5f) / S, ph - (y + 0.5f) / S);
                    float c = 0f;
                    for (int i = 0; i < l.Count; i++)
                    {
                        if (l[i].minus)
                            continue;
                        float d = Odleglosc(l[i], pt);
                        // Converts distance to pixels and centres the ramp on the edge. At d = 0
                        // coverage is 0.5; at d = -0.125 units (half a pixel inside) it reaches 1;
                        // at +0.125 it falls to 0.
                        float v = Mathf.Clamp01(0.5f - d * S);
                        if (v > c)
                            c = v;
                    }
                    // Skipped once coverage is already 0. Each cut can only lower alpha: c becomes
                    // the smaller of itself and 1 minus the cutter's coverage.
                    for (int i = 0; i < l.Count && c > 0f; i++)
                        if (l[i].minus)
                        {
                            float v = Mathf.Clamp01(0.5f - Odleglosc(l[i], pt) * S);
                            c = Mathf.Min(c, 1f - v);
                        }
                    // Colour is always white and only alpha carries the shape, so the UI tints it
                    // through its own colour.
                    px[y * sw + x] = new Color32(255, 255, 255,
                        (byte)Mathf.RoundToInt(c * 255f));
                }

            // No mipmaps. Apply(false, true) uploads the pixels and marks the texture no longer
            // readable from the CPU.
            Texture2D tex = new Texture2D(sw, sh, TextureFormat.RGBA32, false);
            tex.name = nazwa;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            // Not saved with the scene and not unloaded by scene changes; the texture stays until
            // destroyed explicitly.
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.SetPixels32(px);
            tex.Apply(false, true);

            // Centre pivot at 100 pixels per unit, so a 96-pixel icon spans 0.96 world units.
            Sprite sp = Sprite.Create(tex, new Rect(0, 0, sw, sh), new Vector2(0.5f, 0.5f), 100f);
            sp.name = nazwa;
            sp.hideFlags = HideFlags.HideAndDontSave;
            return sp;
        }

        /// <summary>
        /// Signed distance in logical units, negative inside. For segments and rings half the
        /// thickness is subtracted so the stroke edge sits at zero.
        /// </summary>
        private static float Odleglosc(Kszt k, Vector2 p)
        {
            switch (k.typ)
            {
                case 0:
                    return DoOdcinka(p, k.a, k.b) - k.g * 0.5f;
                case 1:
                    Vector2 d = p - k.a;
                    return Mathf.Abs(d.magnitude - k.r) - k.g * 0.5f;
                case 2:
                    Vector2 d2 = p - k.a;
                    return d2.magnitude - k.r;
                default:
                    float d3 = float.MaxValue;
                    bool w = false;
                    int n = k.w.Length;
                    // j trails i, so the last edge runs from the final vertex back to the first.
                    // The distance is to the nearest edge, and the sign comes from an even-odd
                    // ray-crossing count.
                    for (int i = 0, j = n - 1; i < n; j = i++)
                    {
                        Vector2 aa = k.w[j], bb = k.w[i];
                        d3 = Mathf.Min(d3, DoOdcinka(p, aa, bb));
                        // The first test ensures the edge crosses the ray's height, so aa.y - bb.y
                        // is never zero in the division.
                        if ((bb.y > p.y) != (aa.y > p.y) &&
                            p.x < (aa.x - bb.x) * (p.y - bb.y) / (aa.y - bb.y) + bb.x)
                            w = !w;
                    }
                    return w ? -d3 : d3;
            }
        }

        private static float DoOdcinka(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            // Projects p onto the segment and clamps t to 0..1, so points beyond an end measure to
            // that endpoint. A near-zero length uses endpoint a and avoids dividing by zero.
            float dl = ab.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return (p - (a + ab * dl)).magnitude;
        }
    }
}
