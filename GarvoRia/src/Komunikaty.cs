/*
 * Draws message icons as meshes made in code instead of from sprites. KomunikatGrafika is a UI
 * Graphic whose OnPopulateMesh picks a shape from the enum. It maps outlines given in a fixed
 * viewBox into the RectTransform rectangle and builds them from ear-clipped polygons, segmented
 * rings, thick strokes and fans whose alpha fades at the edge. KoronaIkona creates such a graphic
 * as a crown for places 1 to 3, with colours from Komunikaty.Kolory and placement through EventUi.
 * The enums and the Komunikat class describe one message: its kind, colour, icon, texts and
 * optional action.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    [RequireComponent(typeof(CanvasRenderer))]
    public class KomunikatGrafika : MaskableGraphic
    {
        public enum Ksztalt
        {
            Korona,       // korona: korpus, dwa pasy i opaska
            Promienie,    // aureola promieni za środkiem
            Poswiata,     // rozjaśniony krąg: jasny środek, przezroczyste brzegi
            Cien,         // rozmyty cień: ciemny środek, przezroczyste brzegi
            Stoper,       // stoper
            Flaga,        // chorągiew na maszcie
            Ok,           // krąg z fajką
            Uwaga,        // krąg z wykrzyknikiem
            /// <summary>
            /// These aliases share values with Ok and Uwaga, so they draw the same shapes.
            /// </summary>
            Odhaczenie = Ok, Wykrzyknik = Uwaga,
        }

        // viewBox 64x52
        static readonly Vector2[] Korpus =
        {
            new Vector2(9, 37.5f), new Vector2(4, 13), new Vector2(20, 25), new Vector2(32, 4),
            new Vector2(44, 25), new Vector2(60, 13), new Vector2(55, 37.5f),
        };
        /// <summary>
        /// The two highlight strips and the band use the same 64x52 viewBox as Korpus. The band
        /// sits just below the body, from y 39.5 to 49, while the body ends at 37.5.
        /// </summary>
        static readonly Vector2[] Pas1 =
        {
            new Vector2(21.08f, 37.5f), new Vector2(13.08f, 37.5f), new Vector2(16.32f, 22.24f),
            new Vector2(20, 25), new Vector2(25.95f, 14.58f),
        };
        static readonly Vector2[] Pas2 =
        {
            new Vector2(27.58f, 37.5f), new Vector2(24.58f, 37.5f), new Vector2(31.53f, 4.83f),
            new Vector2(32, 4), new Vector2(33.97f, 7.45f),
        };
        static readonly Vector2[] Opaska =
        {
            new Vector2(9, 39.5f), new Vector2(55, 39.5f), new Vector2(55, 45),
            new Vector2(51, 49), new Vector2(9, 49),
        };

        /// <summary>
        /// Setting these fields directly does not rebuild the mesh; Ustaw does, through
        /// SetVerticesDirty.
        /// </summary>
        public Ksztalt ksztalt;
        public Color baza = Color.white;
        public Color jasny = Color.white;
        public Color ciemny = Color.gray;

        public void Ustaw(Ksztalt k, Color b, Color j, Color c)
        {
            ksztalt = k;
            baza = b;
            jasny = j;
            ciemny = c;
            // Marks the vertices dirty so Unity calls OnPopulateMesh again with the new shape and
            // colours.
            SetVerticesDirty();
        }

        /// <summary>
        /// Scale and origin that map viewBox units to rectangle coordinates, used by P.
        /// </summary>
        struct Odw
        {
            public float s, x0, y0;
        }

        // dopasowanie (meet) viewBoxa vw x vh do prostokąta, y do dołu
        static Odw Mapa(Rect r, float vw, float vh)
        {
            // Takes the smaller ratio so the whole viewBox fits and stays centred. For example, a
            // 128x52 rect with a 64x52 box gives s = 1, x0 = cx - 32 and y0 = cy + 26.
            float s = Mathf.Min(r.width / vw, r.height / vh);
            return new Odw { s = s, x0 = r.center.x - vw * s * 0.5f, y0 = r.center.y + vh * s * 0.5f };
        }

        static Vector2 P(Odw m, Vector2 v)
        {
            // Y is subtracted because viewBox y points down while UI y points up, so viewBox y 0
            // lands at the top edge y0.
            return new Vector2(m.x0 + v.x * m.s, m.y0 - v.y * m.s);
        }

        static Vector2[] Prost(float x, float y, float w, float h)
        {
            return new[]
            {
                new Vector2(x, y), new Vector2(x + w, y), new Vector2(x + w, y + h), new Vector2(x, y + h),
            };
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // Clears the mesh first because every shape is rebuilt from scratch on each call.
            // Pieces added later in a case paint over the earlier ones.
            vh.Clear();
            var r = GetPixelAdjustedRect();
            switch (ksztalt)
            {
                case Ksztalt.Korona:
                {
                    var m = Mapa(r, 64f, 52f);
                    Wielokat(vh, Korpus, m, baza);
                    Wielokat(vh, Pas1, m, jasny);
                    Wielokat(vh, Pas2, m, jasny);
                    Wielokat(vh, Opaska, m, ciemny);
                    break;
                }
                case Ksztalt.Promienie:
                    Promienie(vh, r);
                    break;
                case Ksztalt.Poswiata:
                    // Glow and shadow share the same code and differ only in radius fraction.
                    // Whether the circle is light or dark comes from baza.
                    Kolo(vh, r, baza, 0.62f);
                    break;
                case Ksztalt.Cien:
                    Kolo(vh, r, baza, 0.70f);
                    break;
                case Ksztalt.Stoper:
                {
                    var m = Mapa(r, 64f, 64f);
                    // korpus zegara
                    Pierscien(vh, m, new Vector2(32, 36), 19f, 25f, baza);
                    Wielokat(vh, Prost(26, 4, 12, 7), m, baza);
                    Wielokat(vh, Prost(29, 10, 6, 5), m, baza);
                    Wielokat(vh, new[] { new Vector2(32, 36), new Vector2(30, 20), new Vector2(34, 20) }, m, jasny); // wskazówka
                    Pierscien(vh, m, new Vector2(32, 36), 0f, 4f, baza);
                    break;
                }
                case Ksztalt.Flaga:
                {
                    var m = Mapa(r, 64f, 64f);
                    Wielokat(vh, Prost(10, 6, 6, 54), m, baza); // maszt
                    Wielokat(vh, new[] { new Vector2(16, 8), new Vector2(54, 8), new Vector2(46, 22), new Vector2(54, 36), new Vector2(16, 36) }, m, baza);
                    Wielokat(vh, Prost(16, 8, 14, 14), m, ciemny);
                    Wielokat(vh, new[] { new Vector2(30, 22), new Vector2(46, 22), new Vector2(54, 36), new Vector2(30, 36) }, m, ciemny);
                    break;
                }
                case Ksztalt.Ok:
                {
                    // Both the check and the warning icons use a 30x30 box with a solid disc of
                    // radius 15 behind the mark.
                    var m = Mapa(r, 30f, 30f);
                    Pierscien(vh, m, new Vector2(15, 15), 0f, 15f, baza);
                    // fajka
                    Kreska(vh, m, new Vector2(8, 15.5f), new Vector2(13, 20.5f), 3.4f, ciemny);
                    Kreska(vh, m, new Vector2(13, 20.5f), new Vector2(22, 10), 3.4f, ciemny);
                    break;
                }
                case Ksztalt.Uwaga:
                {
                    var m = Mapa(r, 30f, 30f);
                    Pierscien(vh, m, new Vector2(15, 15), 0f, 15f, baza);
                    Wielokat(vh, new[] { new Vector2(13.1f, 6.2f), new Vector2(16.9f, 6.2f), new Vector2(16.1f, 18.2f), new Vector2(13.9f, 18.2f) }, m, ciemny);
                    Pierscien(vh, m, new Vector2(15, 22.6f), 0f, 2.1f, ciemny);
                    break;
                }
            }
        }

        // Triangulacja ucinaniem uszu. Obsługuje wklęsłe kontury.
        static void Wielokat(VertexHelper vh, Vector2[] pts, Odw m, Color c)
        {
            // VertexHelper collects vertices from every shape, so the local indices from Trojkaty
            // must be shifted by the count that came before.
            int baza = vh.currentVertCount;
            var punkty = new System.Collections.Generic.List<Vector2>(pts.Length);
            foreach (var v in pts)
            {
                var p = P(m, v);
                punkty.Add(p);
                vh.AddVert(p, c, Vector2.zero);
            }
            foreach (var t in Trojkaty(punkty))
                vh.AddTriangle(baza + t.x, baza + t.y, baza + t.z);
        }

        /// <summary>
        /// Ear clipping. The doubled signed area from the shoelace sum gives the winding, and a
        /// corner counts as convex when its cross product has that same sign. Each pass removes one
        /// ear whose triangle holds no other remaining vertex. It stops at three vertices, when a
        /// pass finds no ear, or after 500 passes. Any vertices left beyond three then get no
        /// triangles. For example, the 7-point Korpus gives 5 triangles.
        /// </summary>
        static System.Collections.Generic.List<Vector3Int> Trojkaty(System.Collections.Generic.List<Vector2> p)
        {
            var wyn = new System.Collections.Generic.List<Vector3Int>();
            int n = p.Count;
            if (n < 3) return wyn;
            float pole = 0;
            for (int i = 0; i < n; i++)
            {
                var a = p[i];
                var b = p[(i + 1) % n];
                pole += a.x * b.y - b.x * a.y;
            }
            bool wZgDoO = pole > 0;
            var lista = new System.Collections.Generic.List<int>(n);
            for (int i = 0; i < n; i++) lista.Add(i);
            int bezpiecznik = 0;
            while (lista.Count > 3 && bezpiecznik++ < 500)
            {
                bool ucieto = false;
                for (int k = 0; k < lista.Count; k++)
                {
                    int a = lista[(k + lista.Count - 1) % lista.Count];
                    int b = lista[k];
                    int c = lista[(k + 1) % lista.Count];
                    var pa = p[a]; var pb = p[b]; var pc = p[c];
                    float kier = (pb.x - pa.x) * (pc.y - pa.y) - (pb.y - pa.y) * (pc.x - pa.x);
                    // A cross product of exactly 0, from collinear points, is also skipped, so
                    // such a corner is never cut as an ear.
                    if (wZgDoO ? kier <= 0 : kier >= 0) continue; // wklęsły wierzchołek
                    bool puste = true;
                    foreach (var d in lista)
                    {
                        if (d == a || d == b || d == c) continue;
                        if (WTrojkacie(p[d], pa, pb, pc)) { puste = false; break; }
                    }
                    if (!puste) continue;
                    wyn.Add(new Vector3Int(a, b, c));
                    lista.RemoveAt(k);
                    ucieto = true;
                    break;
                }
                if (!ucieto) break;
            }
            if (lista.Count == 3) wyn.Add(new Vector3Int(lista[0], lista[1], lista[2]));
            return wyn;
        }

        static bool WTrojkacie(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            // A point is inside or on an edge when the three edge cross products are not of mixed
            // sign. So a vertex lying on the candidate's boundary also blocks the ear.
            float d1 = (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);
            float d2 = (p.x - c.x) * (b.y - c.y) - (b.x - c.x) * (p.y - c.y);
            float d3 = (p.x - a.x) * (c.y - a.y) - (c.x - a.x) * (p.y - a.y);
            bool zMinusem = d1 < 0 || d2 < 0 || d3 < 0;
            bool zPlusem = d1 > 0 || d2 > 0 || d3 > 0;
            return !(zMinusem && zPlusem);
        }

        // pierścień w jednostkach viewBoxa (rIn = 0 -> pełne koło)
        static void Pierscien(VertexHelper vh, Odw m, Vector2 srodek, float rIn, float rOut, Color c)
        {
            // Makes 41 inner/outer pairs. The last pair repeats angle 0 and closes the ring
            // without wrapping indices. With rIn 0, all inner vertices sit at the centre and the
            // ring becomes a filled disc.
            const int seg = 40;
            int baza = vh.currentVertCount;
            for (int i = 0; i <= seg; i++)
            {
                float ang = i * Mathf.PI * 2f / seg;
                var dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                vh.AddVert(P(m, srodek + dir * rIn), c, Vector2.zero);
                vh.AddVert(P(m, srodek + dir * rOut), c, Vector2.zero);
            }
            for (int i = 0; i < seg; i++)
            {
                int j = baza + i * 2;
                // Each segment is a quad made of the inner and outer vertices at two neighbouring
                // angles, split into two triangles.
                vh.AddTriangle(j, j + 1, j + 3);
                vh.AddTriangle(j, j + 3, j + 2);
            }
        }

        static void Kreska(VertexHelper vh, Odw m, Vector2 a, Vector2 b, float grub, Color c)
        {
            var d = (b - a).normalized;
            var n = new Vector2(-d.y, d.x) * grub * 0.5f;
            // Each end is extended by 0.3 of the thickness, so the two check strokes that share
            // the point (13,20.5) overlap at the corner instead of leaving a notch.
            a -= d * grub * 0.3f;
            b += d * grub * 0.3f;
            int baza = vh.currentVertCount;
            vh.AddVert(P(m, a + n), c, Vector2.zero);
            vh.AddVert(P(m, b + n), c, Vector2.zero);
            vh.AddVert(P(m, b - n), c, Vector2.zero);
            vh.AddVert(P(m, a - n), c, Vector2.zero);
            vh.AddTriangle(baza, baza + 1, baza + 2);
            vh.AddTriangle(baza, baza + 2, baza + 3);
        }

        // Koło w kolorze `c` z przezroczystym brzegiem — kolor na wierzchołkach, nie tint
        // komponentu. Brzeg ma to SAMO rgb z alfą 0, więc interpolacja zmienia tylko alfę.
        // `zasieg`: promień jako ułamek połowy prostokąta.
        static void Kolo(VertexHelper vh, Rect r, Color c, float zasieg)
        {
            // A triangle fan from the centre to 49 rim vertices, the last one repeating the first.
            // It works in rect coordinates rather than the viewBox, so a non-square rect gives an
            // ellipse.
            const int seg = 48;
            var brzeg = new Color(c.r, c.g, c.b, 0f);
            int baza = vh.currentVertCount;
            vh.AddVert(r.center, c, Vector2.zero);
            float rx = r.width * 0.5f * zasieg, ry = r.height * 0.5f * zasieg;
            for (int i = 0; i <= seg; i++)
            {
                float ang = i * Mathf.PI * 2f / seg;
                vh.AddVert(r.center + new Vector2(Mathf.Cos(ang) * rx, Mathf.Sin(ang) * ry), brzeg, Vector2.zero);
            }
            for (int i = 0; i < seg; i++)
                vh.AddTriangle(baza, baza + 1 + i, baza + 2 + i);
        }

        // 14 promieni rozwartych na 4.5°, przy środku i na końcu przezroczyste, pośrodku w kolorze `baza`
        void Promienie(VertexHelper vh, Rect r)
        {
            // The outer radius is half the shorter side. Each ray has an inner quad going from
            // clear at 13% to full colour at 30%, then an outer quad fading back to clear at 100%.
            // The rays start every 360/14, about 25.7 degrees.
            float rOut = Mathf.Min(r.width, r.height) * 0.5f;
            float rIn = rOut * 0.13f;
            float rTop = rOut * 0.30f;
            Color zloto = baza;
            Color clear = new Color(baza.r, baza.g, baza.b, 0f);
            for (int i = 0; i < 14; i++)
            {
                float a0 = i * Mathf.PI * 2f / 14f;
                // Turns 4.5 degrees into radians to give the angular width of one ray.
                float a1 = a0 + Mathf.PI * 2f / 360f * 4.5f;
                var d0 = new Vector2(Mathf.Cos(a0), Mathf.Sin(a0));
                var d1 = new Vector2(Mathf.Cos(a1), Mathf.Sin(a1));
                int b = vh.currentVertCount;
                vh.AddVert(r.center + d0 * rIn,  clear, Vector2.zero);
                vh.AddVert(r.center + d1 * rIn,  clear, Vector2.zero);
                vh.AddVert(r.center + d1 * rTop, zloto, Vector2.zero);
                vh.AddVert(r.center + d0 * rTop, zloto, Vector2.zero);
                vh.AddVert(r.center + d1 * rOut, clear, Vector2.zero);
                vh.AddVert(r.center + d0 * rOut, clear, Vector2.zero);
                vh.AddTriangle(b, b + 1, b + 2);
                vh.AddTriangle(b, b + 2, b + 3);
                vh.AddTriangle(b + 3, b + 2, b + 4);
                vh.AddTriangle(b + 3, b + 4, b + 5);
            }
        }
    }

    // Korona miejsc 1-3 rysowana geometrycznie
    public static class KoronaIkona
    {
        // x/y od lewego-górnego rogu, proporcje 64x52;
        // limonka miejsca 1, pomarańcz miejsca 2, czoruń miejsca 3
        public static RectTransform Dodaj(RectTransform parent, int miejsce, float x, float y, float h)
        {
            // Returns null when the parent is missing or the place is outside 1 to 3, and creates
            // nothing in that case.
            if (parent == null || miejsce < 1 || miejsce > 3) return null;
            KomKolor k = miejsce == 1 ? KomKolor.Limonka
                : miejsce == 2 ? KomKolor.Pomaranc : KomKolor.Czorun;
            var kol = Komunikaty.Kolory(k);
            var tr = EventUi.Rect("Korona" + miejsce, parent);
            if (tr.GetComponent<CanvasRenderer>() == null) tr.gameObject.AddComponent<CanvasRenderer>();
            var g = tr.gameObject.AddComponent<KomunikatGrafika>();
            // Turning off raycastTarget stops the crown from catching pointer events meant for the
            // UI under it.
            g.raycastTarget = false;
            g.Ustaw(KomunikatGrafika.Ksztalt.Korona, kol.baza, kol.jasny, kol.ciemny);
            // A width of h*64/52 matches the viewBox aspect, so Mapa fills the rect exactly. For
            // example, h = 52 gives a 64x52 rect at scale 1.
            EventUi.TopLeft(tr, x, y, h * 64f / 52f, h);
            return tr;
        }
    }

    public enum KomRodzaj { Karta, Toast, Pasek, Duza }
    public enum KomKolor { Limonka, Pomaranc, Czorun, Zloto, Srebro, Braz, Czerwien, Neutralny, Biel }
    public enum KomIkona { Brak, Puchar, Stoper, Flaga, Ok, Uwaga, Liczba, KoronaSzara, Klocek, Korona }

    // Pojedynczy komunikat.
    public class Komunikat
    {
        public KomRodzaj rodzaj = KomRodzaj.Karta;
        public KomKolor kolor = KomKolor.Limonka;
        public KomIkona ikona;
        /// <summary>
        /// The card texts and the button label stay null until set, unlike the toast strings below,
        /// which start as empty strings.
        /// </summary>
        public string tytulKarty, liniaKarty, przycisk;
        public System.Action akcja;
        // Toast
        public string tytul = "", linia = "", liczba = "", jednostka = "";
        public float czas;
        public bool jazda = true;
    }
}
