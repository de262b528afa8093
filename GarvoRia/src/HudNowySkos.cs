/*
 * Builds a Unity UI mesh for HUD shapes in place of the Image's sprite quad. OnPopulateMesh clears
 * the VertexHelper and picks the shape: it draws the slanted parallelogram bar itself, or hands
 * the rect to Wielokat (triangles, rhombus) or Zaokraglony (rounded rectangle). The public setters
 * Zaokraglij, Ustaw and UstawKolory change fields and mark vertices dirty only when a value really
 * changes, so the mesh is rebuilt only when needed. Soft edges are an extra ring of vertices that
 * fades to zero alpha. Zaokraglony refills static contour lists, shared by every instance, through
 * Kontur before each use.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Kształty HUD-u: równoległobok, trójkąt, romb, prostokąt zaokrąglony.
    ///   - opcjonalny gradient (pionowy albo poziomy);
    ///   - pionowa krawędź zamiast skosu = skos na jednej stronie;
    ///   - "pasek" = wypełnienie postępu ze skosem zamiast prostej krawędzi;
    ///   - dodatkowy cienki akcent na górnej krawędzi (np. biała linia).
    /// Wszystkie liczby w pikselach samego HUD-u (skalowanie przez Canvas).
    /// </summary>
    [AddComponentMenu("GarvoRia/Hud Nowy Skos")]
    public class HudNowySkos : Image
    {
        /// <summary>
        /// Rownoleglobok and Zaokraglony have their own paths in OnPopulateMesh; Wielokat handles
        /// the other three, with Romb as its default case.
        /// </summary>
        public enum Ksztalt { Rownoleglobok, TrojkatDol, TrojkatGora, Romb, Zaokraglony }

        /// <summary>
        /// Multiplied by the rect height to give the horizontal width of a slant, capped at 49% of
        /// the width; e.g. height 40 gives about 7.78 units.
        /// </summary>
        public const float SK = 0.19438f;

        public Ksztalt ksztalt = Ksztalt.Rownoleglobok;

        [Tooltip("Skos lewej krawędzi (false = pionowa).")]
        public bool lewy = true;
        [Tooltip("Skos prawej krawędzi (false = pionowa).")]
        public bool prawy = true;

        [Tooltip("Gradient: color u góry (albo z lewej), kolorDrugi na dole (albo z prawej).")]
        public bool gradient;
        public bool gradientPoziomy;
        public Color kolorDrugi = Color.white;

        [Tooltip("Pasek akcentu na górnej krawędzi, wysokość w jednostkach (0 = brak).")]
        public float pasGory;
        public Color kolorPasa = Color.white;

        [Tooltip("Ile szerokości od lewej jest narysowane (pasek postępu ze skośnym końcem).")]
        public float wypelnienie = 1f;

        [Tooltip("Miękka krawędź w jednostkach (wygładzenie skosu).")]
        public float miekkosc = 0.9f;

        [Tooltip("Prostokąt zaokrąglony: promień rogów w jednostkach.")]
        public float promien = 8f;
        [Tooltip("Prostokąt zaokrąglony: grubość obwódki w jednostkach (0 = bez obwódki).")]
        public float obwodka;
        public Color kolorObwodki = Color.white;

        /// <summary>
        /// Scratch buffers shared by all instances; Kontur clears them at the start of every call,
        /// so they hold no state between meshes.
        /// </summary>
        private static readonly System.Collections.Generic.List<Vector2> konturZ =
            new System.Collections.Generic.List<Vector2>(48);
        private static readonly System.Collections.Generic.List<Vector2> konturW =
            new System.Collections.Generic.List<Vector2>(48);
        private static readonly System.Collections.Generic.List<Vector2> normalne =
            new System.Collections.Generic.List<Vector2>(48);

        public void Zaokraglij(float r, float grubosc = 0f, System.Nullable<Color> kolor = null)
        {
            // Returns early when nothing would change (within 0.001), so calling this every frame
            // does not force a mesh rebuild.
            if (ksztalt == Ksztalt.Zaokraglony && Mathf.Abs(promien - r) <= 0.001f &&
                Mathf.Abs(obwodka - grubosc) <= 0.001f
                && (kolor == null || kolorObwodki == kolor.Value)) return;
            ksztalt = Ksztalt.Zaokraglony;
            promien = r;
            obwodka = grubosc;
            // A null colour keeps the current border colour.
            if (kolor != null) kolorObwodki = kolor.Value;
            SetVerticesDirty();
        }

        public void Ustaw(float ile)
        {
            ile = Mathf.Clamp01(ile);
            // Changes smaller than 0.0005 are ignored to avoid rebuilding the mesh for invisible
            // steps; e.g. 0.5002 after 0.5 is dropped.
            if (Mathf.Abs(ile - wypelnienie) < 0.0005f) return;
            wypelnienie = ile;
            SetVerticesDirty();
        }

        public void UstawKolory(Color gora, Color dol)
        {
            if (color == gora && kolorDrugi == dol) return;
            // kolorDrugi is a plain field and color a property, so the explicit SetVerticesDirty
            // covers the case where only kolorDrugi changed.
            kolorDrugi = dol;
            color = gora;       // przez właściwość, żeby przerysować
            SetVerticesDirty();
        }

        // Kontur prostokąta zaokrąglonego (po łuku ćwiartki); dla wypełnienia bez normalnych
        private static void Kontur(System.Collections.Generic.List<Vector2> pkt,
                                   System.Collections.Generic.List<Vector2> nor,
                                   float x0, float x1, float y0, float y1, float r, int n)
        {
            pkt.Clear();
            if (nor != null) nor.Clear();
            // Clamps the radius to half the shorter side, so opposite arcs can meet but never
            // cross; a negative r (inner contour with a thick border) becomes 0 and yields square
            // corners.
            r = Mathf.Clamp(r, 0f, Mathf.Max(0f, Mathf.Min(x1 - x0, y1 - y0) * 0.5f));
            for (int k = 0; k < 4; k++)
            {
                // Ćwiartki w kolejności (+x,+y), (-x,+y), (-x,-y), (+x,-y)
                float cx = (k == 0 || k == 3) ? x1 - r : x0 + r;
                // Corner k=0 is top-right and k=1 top-left (y1 - r); k=2 and k=3 are the bottom
                // corners (y0 + r).
                float cy = (k <= 1) ? y1 - r : y0 + r;
                // Each quarter adds n+1 points, endpoints included, so the contour has 4(n+1)
                // points and its straight sides are the gaps between quarters.
                for (int i = 0; i <= n; i++)
                {
                    // Angles run counter-clockwise from 0° to 360°, matching the corner order, so
                    // the points form one continuous loop.
                    float ang = (k * 90f + 90f * i / n) * Mathf.Deg2Rad;
                    Vector2 d = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                    pkt.Add(new Vector2(cx + d.x * r, cy + d.y * r));
                    // The unit direction from the corner centre doubles as the outward normal used
                    // by the soft edge.
                    if (nor != null) nor.Add(d);
                }
            }
        }

        private Color32 KolorW(Vector2 p, float x0, float x1, float y0, float y1)
        {
            // Vertical gradient: u is 0 at the bottom and 1 at the top, giving kolorDrugi at the
            // bottom and color at the top. Horizontal: color on the left, kolorDrugi on the right.
            if (!gradient) return color;
            float u = gradientPoziomy
                ? Mathf.InverseLerp(x0, x1, p.x)
                : Mathf.InverseLerp(y0, y1, p.y);
            return gradientPoziomy ? Color.Lerp(color, kolorDrugi, u) : Color.Lerp(kolorDrugi, color, u);
        }

        private void Zaokraglony(VertexHelper vh, float x0, float x1, float y0, float y1,
                                 Vector2 uv, float f)
        {
            // Kontur zewnętrzny (z miękką poświatą) i wewnętrzny (z obwódką)
            float r = Mathf.Clamp(promien, 0f, Mathf.Min(x1 - x0, y1 - y0) * 0.5f);
            float o = Mathf.Clamp(obwodka, 0f, Mathf.Min(x1 - x0, y1 - y0) * 0.5f);
            // Segments per quarter grow with the radius, from 2 to 10; e.g. r=8 gives ceil(3.2)+2
            // = 6, so N = 4·7 = 28 points per contour.
            int n = Mathf.Clamp(Mathf.CeilToInt(r / 2.5f) + 2, 2, 10);

            Kontur(konturZ, normalne, x0, x1, y0, y1, r, n);
            // The inner contour uses the same n as the outer one, so both have N points and index
            // i pairs matching points for the border ring.
            Kontur(konturW, null, x0 + o, x1 - o, y0 + o, y1 - o, r - o, n);
            int N = konturZ.Count;

            // Indices are offset by the current vertex count, so this geometry can follow other
            // vertices in the same VertexHelper.
            int baza = vh.currentVertCount;
            Vector2 sr = new Vector2((x0 + x1) * 0.5f, (y0 + y1) * 0.5f);
            vh.AddVert(sr, KolorW(sr, x0, x1, y0, y1), uv);                        // [0] centrum
            for (int i = 0; i < N; i++)                                            // [1..N] wypełnienie
                vh.AddVert(konturW[i], KolorW(konturW[i], x0, x1, y0, y1), uv);
            // A triangle fan from the centre is valid because the rounded rectangle is convex.
            for (int i = 0; i < N; i++)
                vh.AddTriangle(baza, baza + 1 + i, baza + 1 + (i + 1) % N);

            Color32 ob = kolorObwodki;
            if (o > 0.01f)                                                          // obwódka
            {
                int d = vh.currentVertCount;
                for (int i = 0; i < N; i++)
                {
                    vh.AddVert(konturZ[i], ob, uv);
                    vh.AddVert(konturW[i], ob, uv);
                }
                for (int i = 0; i < N; i++)
                {
                    // Vertices alternate outer/inner: a is the outer point of step i and a+1 its
                    // inner point; each step adds one quad of two triangles between the contours.
                    int a = d + i * 2, b = d + ((i + 1) % N) * 2;
                    vh.AddTriangle(a, b, b + 1);
                    vh.AddTriangle(b + 1, a + 1, a);
                }
            }
            if (f > 0f)                                                             // miękka krawędź
            {
                int e = vh.currentVertCount;
                for (int i = 0; i < N; i++)
                {
                    // With a border the fade starts from the border colour; without one it
                    // continues the fill's gradient colour at that point.
                    Color32 pr = o > 0.01f ? ob : KolorW(konturZ[i], x0, x1, y0, y1);
                    Color32 tr = pr;
                    tr.a = 0;
                    vh.AddVert(konturZ[i], pr, uv);
                    // The outer point moves f units along the corner normal with zero alpha, so
                    // the edge blends out over f units.
                    vh.AddVert(konturZ[i] + normalne[i] * f, tr, uv);
                }
                for (int i = 0; i < N; i++)
                {
                    int a = e + i * 2, b = e + ((i + 1) % N) * 2;
                    vh.AddTriangle(a, b, b + 1);
                    vh.AddTriangle(b + 1, a + 1, a);
                }
            }
        }

        private static void Wielokat(VertexHelper vh, Ksztalt k, float x0, float x1, float y0, float y1,
                                     Color32 c, Vector2 uv, float f)
        {
            // The centroid below is the fan centre and the origin for pushing the soft edge
            // outward.
            float cx = (x0 + x1) * 0.5f, cy = (y0 + y1) * 0.5f;
            Vector2[] p;
            switch (k)
            {
                case Ksztalt.TrojkatGora:
                    p = new[] { new Vector2(x0, y0), new Vector2(cx, y1), new Vector2(x1, y0) };
                    break;
                case Ksztalt.TrojkatDol:
                    p = new[] { new Vector2(x0, y1), new Vector2(x1, y1), new Vector2(cx, y0) };
                    break;
                default:
                    p = new[] { new Vector2(x0, cy), new Vector2(cx, y1), new Vector2(x1, cy), new Vector2(cx, y0) };
                    break;
            }

            int n = p.Length;
            Vector2 sr = Vector2.zero;
            for (int i = 0; i < n; i++) sr += p[i];
            sr /= n;
            Color32 tr = c; tr.a = 0;

            // Indices here start at 0, which matches because OnPopulateMesh clears vh just before
            // calling this method.
            vh.AddVert(sr, c, uv);                       // wierzchołek 0 – środek
            for (int i = 0; i < n; i++) vh.AddVert(p[i], c, uv);
            for (int i = 0; i < n; i++)
                vh.AddTriangle(0, 1 + i, 1 + (i + 1) % n);

            if (f <= 0f) return;
            for (int i = 0; i < n; i++)                  // wyżej: wierzchołki n+1..2n
                vh.AddVert(p[i] + (p[i] - sr).normalized * f * 1.4f, tr, uv);
            for (int i = 0; i < n; i++)
            {
                int a = 1 + i, b = 1 + (i + 1) % n;
                int A = 1 + n + i, B = 1 + n + (i + 1) % n;
                // Each edge i forms a quad between inner corners a, b and their faded copies A, B.
                vh.AddTriangle(a, A, B);
                vh.AddTriangle(B, b, a);
            }
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = GetPixelAdjustedRect();
            if (r.width <= 0f || r.height <= 0f) return;

            Vector2 uv = new Vector2(0.5f, 0.5f);
            if (sprite != null)
            {
                // Every vertex samples the centre of the sprite's outer UV rect (0.5, 0.5 without
                // a sprite), so the shape comes only from geometry and vertex colour.
                Vector4 o = UnityEngine.Sprites.DataUtility.GetOuterUV(sprite);
                uv = new Vector2((o.x + o.z) * 0.5f, (o.y + o.w) * 0.5f);
            }

            float x0 = r.xMin, x1 = r.xMax, y0 = r.yMin, y1 = r.yMax;
            float f = Mathf.Max(0f, miekkosc);
            Color32 c = color;
            // Bottom colour for a vertical gradient; otherwise the bottom matches the top.
            Color32 dol = gradient && !gradientPoziomy ? (Color32)kolorDrugi : c;

            if (ksztalt == Ksztalt.Zaokraglony)
            {
                Zaokraglony(vh, x0, x1, y0, y1, uv, f);
                return;
            }

            if (ksztalt != Ksztalt.Rownoleglobok)
            {
                Wielokat(vh, ksztalt, x0, x1, y0, y1, c, uv, f);
                return;
            }

            // --- Równoległobok: zwykły albo z jednym lub oboma skosami ---
            float sx = Mathf.Min(SK * r.height, r.width * 0.49f);   // szerokość skosu
            float lz = lewy ? sx : 0f, pz = prawy ? sx : 0f;        // skos lewej i prawej krawędzi
            float w = Mathf.Clamp01(wypelnienie);
            // An empty bar draws nothing, not even the accent band.
            if (w <= 0.0005f) return;

            // Bottom length of the filled part. The top is offset by lz at its start and by so at
            // its end, so both edges stay slanted; e.g. width 200, pz 7.78, w 0.5 gives ww ≈ 96.1.
            float ww = (x1 - pz - x0) * w;
            // A full bar ends with the right slant and reaches x1 exactly; a partial bar ends with
            // the left slant, so its cut runs parallel to the left edge.
            float so = w >= 0.9995f ? pz : lz;                      // skos końca paska
            float px = x0 + ww + so;

            Vector2 bl = new Vector2(x0, y0), br = new Vector2(x0 + ww, y0);
            Vector2 tl = new Vector2(x0 + lz, y1), tr = new Vector2(px, y1);

            Color32 cbl = dol, cbr = dol, ctl = c, ctr = c;
            if (gradient && gradientPoziomy)
            {                                                       // pozioma: lewa strona color, prawa kolorDrugi
                cbl = ctl = c;
                cbr = ctr = kolorDrugi;
            }

            int baza = vh.currentVertCount;
            vh.AddVert(bl, cbl, uv);  // 0
            vh.AddVert(br, cbr, uv);  // 1
            vh.AddVert(tr, ctr, uv);  // 2
            vh.AddVert(tl, ctl, uv);  // 3
            // Vertices go counter-clockwise bl, br, tr, tl, and the two triangles cover the quad.
            vh.AddTriangle(baza, baza + 3, baza + 2);
            vh.AddTriangle(baza + 2, baza + 1, baza);

            if (f > 0f)
            {
                float rh = Mathf.Max(1f, r.height);
                // Scales the horizontal push of the faded edge by the slant; a vertical edge gives
                // 1, and lz/rh = 0.19438 gives about 0.982.
                float oL = new Vector2(lz / rh, 1f).normalized.y;
                float oR = new Vector2(so / rh, 1f).normalized.y;
                Color32 out1 = cbl; out1.a = 0;
                Color32 out2 = cbr; out2.a = 0;
                Color32 out3 = ctr; out3.a = 0;
                Color32 out4 = ctl; out4.a = 0;

                vh.AddVert(bl + new Vector2(-oL * f, -f), out1, uv);     // 4
                vh.AddVert(br + new Vector2(oR * f, -f), out2, uv);      // 5
                vh.AddVert(tr + new Vector2(oR * f, f), out3, uv);       // 6
                vh.AddVert(tl + new Vector2(-oL * f, f), out4, uv);      // 7

                // Four quads join each edge of the body to its faded copy: bottom, right, top,
                // left.
                vh.AddTriangle(baza, baza + 1, baza + 5);
                vh.AddTriangle(baza + 5, baza + 4, baza);
                vh.AddTriangle(baza + 1, baza + 2, baza + 6);
                vh.AddTriangle(baza + 6, baza + 5, baza + 1);
                vh.AddTriangle(baza + 2, baza + 3, baza + 7);
                vh.AddTriangle(baza + 7, baza + 6, baza + 2);
                vh.AddTriangle(baza + 3, baza, baza + 4);
                vh.AddTriangle(baza + 4, baza + 7, baza + 3);
            }

            // Pasek akcentu na górnej krawędzi (na szerokości wypełnienia)
            if (pasGory > 0.01f)
            {
                // Band height as a fraction of the rect height measured from the top; e.g. 2 units
                // on height 40 gives 0.05.
                float ph = Mathf.Min(pasGory, r.height) / Mathf.Max(0.001f, r.height);
                Color32 cp = kolorPasa;
                // Interpolating along the slanted side edges keeps the band aligned with the bar's
                // slants and limited to the filled width.
                Vector2 al = Vector2.Lerp(tl, bl, ph), ar = Vector2.Lerp(tr, br, ph);
                int g = vh.currentVertCount;
                vh.AddVert(al, cp, uv);
                vh.AddVert(ar, cp, uv);
                vh.AddVert(tr, cp, uv);
                vh.AddVert(tl, cp, uv);
                // Added after the body, so it draws over the fill at the top edge.
                vh.AddTriangle(g, g + 3, g + 2);
                vh.AddTriangle(g + 2, g + 1, g);
            }
        }
    }
}
