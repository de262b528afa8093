using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using GarvoRia.Core;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Interaktywna mapa Polski w grafice wektorowej. Dane (kontur, granice, trojkaty wypelnienia) siedza
    /// w TrasyMapaDane.
    ///
    /// Caly ksztalt trafia do wlasnego Meshu, ustawianego wprost w CanvasRenderer.
    ///
    /// Skala rysunku: km -> piksele przez jedna regule Skala, wiec grubosci linii zostaja poprawne
    /// we wszystkich zoomach.
    /// </summary>
    public class TrasyMapaPolska : MaskableGraphic, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        // Kolory wg motywu mapy.
        public Color wypelnienie = (Color)new Color32(15, 28, 61, 255);
        public Color granica = (Color)new Color32(56, 67, 94, 255);
        public Color obrys = new Color(0.808f, 0.969f, 0.078f, 0.6f);
        // Lacznik miasto->wyspa: jasna, polprzezroczysta linia wygaszana na brzegach.
        public Color lacznikKolor = new Color(1f, 1f, 1f, 0.34f);
        public Color wyspaKolor = new Color(1f, 0.361f, 0.478f, 1f);

        public float wyspaX;
        public float wyspaY;
        public float wyspaRx;
        public float wyspaRy;

        public float obrysGr = 2.6f;
        public float granicaGr = 1.1f;
        public float lacznikGr = 1f;
        public float piorko = 1f;
        public float margines = 18f;
        /// <summary>Odcinki miasto->wyspa [ax, ay, bx, by] we wspolrzednych mapy.</summary>
        public readonly List<Vector4> laczniki = new List<Vector4>();
        /// <summary>Odleglosc perspektywy rzutu 3D.</summary>
        public float rzutPersp = 1500f;
        public float rzutX;
        public float rzutZ;
        public Vector2 rzutSrodek;
        public float cien;
        public bool kropkiPlaskie;

        private float zoom = 1f;
        /// <summary>
        /// The starting centre is half of the 1010 x 968 extent, the same point that CalaPolska
        /// returns to.
        /// </summary>
        private Vector2 srodek = new Vector2(505f, 484f);
        private readonly Dictionary<int, Vector2> palce = new Dictionary<int, Vector2>();

        public struct Kropka { public float x, y, r; public Color32 kolor; public bool wybrana, przygaszona; }
        public readonly List<Kropka> kropki = new List<Kropka>();
        private readonly List<Vector2> bufor = new List<Vector2>(256);

        public System.Action<Vector2> Klik;
        public System.Action Widok;

        public bool Rzut3D { get { return rzutX > 0.01f; } }

        /// <summary>Rzut perspektywiczny punktu panelu: obrot wokol osi Z, potem pochylenie wokol X.</summary>
        public Vector2 Rzutuj(Vector2 p)
        {
            if (!Rzut3D) return p;
            Vector2 o = rectTransform.rect.center + rzutSrodek;
            float dx = p.x - o.x, dy = -(p.y - o.y);
            float aa = rzutZ * Mathf.Deg2Rad, pp = rzutX * Mathf.Deg2Rad;
            float ex = dx * Mathf.Cos(aa) - dy * Mathf.Sin(aa);
            float mm = dx * Mathf.Sin(aa) + dy * Mathf.Cos(aa);
            float z = mm * Mathf.Cos(pp), depth = mm * Mathf.Sin(pp);
            // Perspective factor rzutPersp / (rzutPersp - depth), with the divisor kept at 20% of
            // rzutPersp or more, so points tilting toward the viewer are enlarged at most 5x
            // rather than dividing by zero.
            float s = rzutPersp / Mathf.Max(rzutPersp * 0.2f, rzutPersp - depth);
            return new Vector2(o.x + ex * s, o.y - z * s);
        }

        /// <summary>Odwrotnosc rzutowania dla klikniecia.</summary>
        public Vector2 Odrzutuj(Vector2 q)
        {
            if (!Rzut3D) return q;
            Vector2 o = rectTransform.rect.center + rzutSrodek;
            float dx = q.x - o.x, dz = -(q.y - o.y);
            float pp = rzutX * Mathf.Deg2Rad, c = Mathf.Cos(pp), s = Mathf.Sin(pp);
            float persp = rzutPersp;
            // Inverts the tilt: it solves for depth from the screen y, assuming the click lies on
            // the map plane. When den is near zero the ray runs parallel to the plane, and the raw
            // point is returned.
            float den = c * persp + dz * s;
            if (Mathf.Abs(den) < 0.001f) return q;
            float depth = dz * persp / den;
            float fac = persp / Mathf.Max(persp * 0.2f, persp - depth * s);
            float x = dx / fac;
            float a = rzutZ * Mathf.Deg2Rad;
            // Reverse rotation by rzutZ, the transpose of the rotation in Rzutuj.
            float ex = x * Mathf.Cos(a) + depth * Mathf.Sin(a);
            float y = -x * Mathf.Sin(a) + depth * Mathf.Cos(a);
            return new Vector2(o.x + ex, o.y - y);
        }

        public float Zoom { get { return zoom; } }
        public Vector2 Srodek { get { return srodek; } }
        public bool Trzymana { get { return palce.Count > 0; } }

        protected override void OnEnable()
        {
            // The mesh is sent straight to canvasRenderer, so the component must exist before the
            // base class enables it.
            if (GetComponent<CanvasRenderer>() == null) gameObject.AddComponent<CanvasRenderer>();
            base.OnEnable();
        }

        protected override void OnDisable()
        {
            // Wylaczona powierzchnia nie dostanie OnEndDrag — palce bylyby martwe.
            palce.Clear();
            // Stops the animation, because Update does not run while the component is disabled.
            anim = false;
            base.OnDisable();
        }

        /// <summary>Skala bazowa: caly kontur + margines miesci sie w panelu (zoom 1 = cala Polska).</summary>
        public float Skala0 { get { Rect r = rectTransform.rect; return SkalaDla(r.width, r.height, margines); } }

        /// <summary>Aktualna skala: km -> piksele ekranu.</summary>
        public float Skala { get { return Skala0 * zoom; } }

        /// <summary>Najmocniejszy dozwolony zoom.</summary>
        public float ZoomMax { get { return TrasyMapaLogika.ZoomMax(Skala0, 6f); } }

        /// <summary>Skala dla podanych rozmiarow panelu.</summary>
        public static float SkalaDla(float szer, float wys, float zapas)
        {
            // 1010 x 968 km is the full map extent used for fitting, and the margin is added on
            // both sides. The 0.0001 floor keeps the scale positive on a zero-size panel, because
            // NaMape divides by it.
            return Mathf.Max(0.0001f, Mathf.Min(szer / (1010f + 2f * zapas),
                                                wys  / (968f + 2f * zapas)));
        }

        /// <summary>Wspolrzedne mapy [km] -> wspolrzedne lokalne panelu (pivot 0.5).</summary>
        public Vector2 NaLokalne(float mx, float my)
        {
            Rect r = rectTransform.rect;
            float s = Skala;
            return new Vector2(r.center.x + (mx - srodek.x) * s, r.center.y - (my - srodek.y) * s);
        }

        /// <summary>Odwrotnie — np. dla klikniecia.</summary>
        public Vector2 NaMape(Vector2 lokalny)
        {
            Rect r = rectTransform.rect;
            float s = Skala;
            return new Vector2(srodek.x + (lokalny.x - r.center.x) / s, srodek.y - (lokalny.y - r.center.y) / s);
        }

        /// <summary>Ustawia widok; true gdy cos sie faktycznie zmienilo. Srodek jest ograniczony tak, zeby
        /// mapa nigdy nie opuscila panelu.</summary>
        public bool UstawWidok(float z, Vector2 c)
        {
            Rect r = rectTransform.rect;
            // The zoom range is 1 (the whole country) to ZoomMax. The centre is clamped by the
            // half-panel size in km, so the fit depends on zoom.
            z = Mathf.Clamp(z, TrasyMapaLogika.ZoomMin, ZoomMax);
            float s = Skala0 * z;
            float x = c.x, y = c.y;
            TrasyMapaLogika.OgraniczSrodek(ref x, ref y, r.width * 0.5f / s, r.height * 0.5f / s, margines);

            // Small changes are ignored, so Widok is not fired and the mesh is not rebuilt for no
            // change.
            if (Mathf.Abs(z - zoom) < 0.0001f && Mathf.Abs(x - srodek.x) < 0.001f && Mathf.Abs(y - srodek.y) < 0.001f)
                return false;
            zoom = z; srodek = new Vector2(x, y); SetVerticesDirty();
            Widok?.Invoke();
            return true;
        }

        // --- animowane przejscie zoomu/przesuniecia (smoothstep) ---
        bool anim;
        float animT, animCzas, animZ0, animZ1;
        Vector2 animC0, animC1;

        /// <summary>Nowy widok; czas <= 0 = skok natychmiastowy.</summary>
        public void Animuj(float z, Vector2 c, float czas = 0.22f)
        {
            z = Mathf.Clamp(z, TrasyMapaLogika.ZoomMin, ZoomMax);
            if (czas <= 0f || !isActiveAndEnabled)
            {
                anim = false;
                UstawWidok(z, c);
                return;
            }
            anim = true; animT = 0f; animCzas = czas;
            animZ0 = zoom; animZ1 = z; animC0 = srodek; animC1 = c;
        }

        /// <summary>+/- : skok wzgledny od widoku docelowego (nie od tego sprzed animacji).</summary>
        public void Przybliz(float razy) { Animuj((anim ? animZ1 : zoom) * razy, anim ? animC1 : srodek); }

        public void CalaPolska() { Animuj(1f, new Vector2(505f, 484f), 0.28f); }

        /// <summary>Docelowy zoom animacji (jesli trwa).</summary>
        public float ZoomCel { get { return anim ? animZ1 : zoom; } }
        public Vector2 SrodekCel { get { return anim ? animC1 : srodek; } }

        void Update()
        {
            if (!anim) return;
            // Unscaled time keeps the animation running when timeScale is 0. The 0.01 floor
            // prevents a division by zero.
            animT += Time.unscaledDeltaTime / Mathf.Max(0.01f, animCzas);
            float t = Mathf.Clamp01(animT);
            t = t * t * (3f - 2f * t);                       // smoothstep
            // Zoom is interpolated geometrically, e.g. 1 -> 4 passes 2 at the midpoint, so each
            // frame scales by a similar ratio.
            float z = animZ0 * Mathf.Pow(animZ1 / Mathf.Max(0.0001f, animZ0), t); // log — liniowo dawalo skoki
            UstawWidok(z, Vector2.Lerp(animC0, animC1, t));
            // The final UstawWidok call has already applied t = 1, so the view ends exactly at the
            // target.
            if (animT >= 1f) anim = false;
        }

        public void OnPointerClick(PointerEventData e)
        {
            // A click that ended a drag is not treated as a point pick.
            if (Klik == null || e.dragging) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, e.position, e.pressEventCamera, out Vector2 laczny)) return;
            // The click is unprojected first, because the drawn geometry was projected.
            Klik(NaMape(Odrzutuj(laczny)));
        }

        /// <summary>Ile jednostek scrollDelta daje jeden zabek kolka (wg modulu wejscia; domyslnie 1).</summary>
        public static float JednostekNaZabek()
        {
            var m = EventSystem.current != null ? EventSystem.current.currentInputModule
                                                    as UnityEngine.InputSystem.UI.InputSystemUIInputModule : null;
            return m != null && Mathf.Abs(m.scrollDeltaPerTick) > 0.01f ? Mathf.Abs(m.scrollDeltaPerTick) : 1f;
        }

        public const float ZoomNaZabek = 1.3f;

        /// <summary>Jeden zabek kolka = jeden krok zoomu wokol kursora.</summary>
        public void OnScroll(PointerEventData e)
        {
            // Zoom and drag are turned off in the 3D view, because ZoomWokol works with
            // unprojected panel coordinates.
            if (Rzut3D) return;
            // The delta is normalised to notches and limited to 3 per event, e.g. a 3-notch scroll
            // zooms by 1.3^3, about 2.2x.
            float zabki = Mathf.Clamp(e.scrollDelta.y / JednostekNaZabek(), -3f, 3f);
            if (Mathf.Abs(zabki) < 0.001f) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, e.position, e.enterEventCamera, out Vector2 l)) return;
            anim = false;
            ZoomWokol(zoom * Mathf.Pow(ZoomNaZabek, zabki), l, l);
        }

        public void OnBeginDrag(PointerEventData e)
        {
            if (Rzut3D) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, e.position, e.pressEventCamera, out Vector2 l)) return;
            // Any user input cancels a running animation, so the two do not compete over the view.
            palce[e.pointerId] = l; anim = false;
        }

        public void OnDrag(PointerEventData e)
        {
            if (!palce.ContainsKey(e.pointerId)) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, e.position, e.pressEventCamera, out Vector2 l)) return;
            // The midpoint and spread are measured before and after updating this finger, so a
            // single finger pans and two fingers pinch and pan.
            Srodki(out Vector2 sr0, out float d0);
            palce[e.pointerId] = l;
            Srodki(out Vector2 sr1, out float d1);
            // Dwa palce: rozstaw -> skala, przemieszczenie srodka -> przesuniecie
            float z = (palce.Count >= 2 && d0 > 8f && d1 > 8f) ? zoom * (d1 / d0) : zoom;
            ZoomWokol(z, sr0, sr1);
        }

        public void OnEndDrag(PointerEventData e) { palce.Remove(e.pointerId); }

        void Srodki(out Vector2 sr, out float rozstaw)
        {
            sr = Vector2.zero; rozstaw = 0f; int n = 0; Vector2 a = Vector2.zero, b = Vector2.zero;
            // Only the first two pointers in the dictionary are used; any extra fingers are
            // ignored.
            foreach (var kv in palce) { if (n == 0) a = kv.Value; else if (n == 1) b = kv.Value; n++; if (n >= 2) break; }
            if (n == 1) { sr = a; }
            else if (n >= 2) { sr = (a + b) * 0.5f; rozstaw = Vector2.Distance(a, b); }
        }

        /// <summary>Ten sam punkt mapy po zoomie i przesunieciu (punkt mapy przed -> po w panelu).</summary>
        void ZoomWokol(float z, Vector2 przed, Vector2 po)
        {
            Rect r = rectTransform.rect;
            Vector2 m = NaMape(przed);
            z = Mathf.Clamp(z, TrasyMapaLogika.ZoomMin, ZoomMax);
            float s = Skala0 * z;
            // Finds the centre that puts map point m, taken under the old view at przed, at panel
            // point po under the new scale.
            UstawWidok(z, new Vector2(m.x - (po.x - r.center.x) / s, m.y + (po.y - r.center.y) / s));
        }

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
            SetVerticesDirty();
        }

        // --- geometria linii ------------------------------------------------
        // Miter z joinem skroconym: ostre naroza Polski nie strzelaja w kosmos.

        static Vector2 Odsuniecie(Vector2 a, Vector2 p, Vector2 b)
        {
            Vector2 d1 = p - a, d2 = b - p;
            // Repeated points make a zero direction; the neighbouring segment is borrowed, and if
            // both are zero the code falls back to Vector2.right, so Normalize never sees zero.
            if (d1.sqrMagnitude < 1e-8f) d1 = d2;
            if (d2.sqrMagnitude < 1e-8f) d2 = d1;
            if (d1.sqrMagnitude < 1e-8f) d1 = d2 = Vector2.right;
            d1.Normalize(); d2.Normalize();
            Vector2 n1 = new Vector2(-d1.y, d1.x), n2 = new Vector2(-d2.y, d2.x);
            Vector2 n = n1 + n2;
            // When the segments reverse, n1 + n2 is about zero, so the normal of the incoming
            // segment is used to avoid a zero vector.
            if (n.sqrMagnitude < 1e-6f) n = n1; else n.Normalize();
            // Miter length is 1 / cos of the half-angle, with the divisor kept at 0.4 or more, so
            // a sharp corner extends at most 2.5x the width. For a 90 degree turn, Dot is about
            // 0.707 and the offset is about 1.41.
            return n * (1f / Mathf.Max(0.4f, Vector2.Dot(n, n1)));
        }

        /// <summary>Indeksy paska polilinii: 4 wierzcholki na punkt, 3 pasy quadow miedzy sasiednimi punktami.</summary>
        static void TrojkatyLamanej(List<int> idx, int start, int n, bool zamknieta)
        {
            int odcinki = zamknieta ? n : n - 1;
            for (int i = 0; i < odcinki; i++)
            {
                int a = start + i * 4;
                // For a closed line, (i + 1) % n joins the last point back to the first.
                int b = start + (i + 1) % n * 4;
                for (int w = 0; w < 3; w++)
                {
                    // The three quad bands are outer feather, solid core and inner feather, built
                    // from the 4 vertices per point in the order outer, +width, -width, outer.
                    idx.Add(a + w); idx.Add(b + w); idx.Add(b + w + 1);
                    idx.Add(a + w); idx.Add(b + w + 1); idx.Add(a + w + 1);
                }
            }
        }

        // Wspolne bufory siatki: wierzcholki, kolory i indeksy.
        static readonly List<Vector3> V = new List<Vector3>(24000);
        static readonly List<Color32> C = new List<Color32>(24000);
        // Geometria statyczna liczona RAZ: trojkaty z pliku (tylko indeksy — ksztalt nie zalezy od zoomu) +
        // pasy granic/obrysu (pozycja i odsuniecie miter nie zaleza od zoomu). Na zywo zostaje TYLKO to, co
        // zalezy od widoku: przeliczenie punktow na ekran, kolor i grubosci.
        static readonly List<int> I = new List<int>(100000);
        static float[] wX, wY;                 // km, indeks = numer wierzcholka tablicowego
        static float[] lX, lY, lOx, lOy;       // km + odsuniecie miter, kolejno wszystkie granice
        static int lGranic, ileWyp;            // ile pierwszych wierzcholkow linii to granice; ile pierwszych indeksow to wypelnienie
        static int[] stale;                    // indeksy miedzy wierzcholkami statycznymi
        static void Przygotuj()
        {
            // Runs once per process; the arrays are static and shared by every map instance, and
            // stale being non-null marks that they are ready.
            if (stale != null) return;
            var p = TrasyMapaDane.Pkt;
            int n = p.Length / 2;
            wX = new float[n]; wY = new float[n];
            // Pkt is scaled by 0.1 into km, e.g. a stored 5050 becomes 505 km.
            for (int i = 0; i < n; i++) { wX[i] = p[i * 2] * 0.1f; wY[i] = p[i * 2 + 1] * 0.1f; }
            var lxs = new List<float>(4800); var lys = new List<float>(4800);
            var oxs = new List<float>(4800); var oys = new List<float>(4800);
            var ixs = new List<int>(100000);
            // Wypelnienie: indeksy tablicowe, te same trojkaty co w pliku.
            var t = TrasyMapaDane.Trojkaty;
            for (int i = 0; i + 2 < t.Length; i += 3) { ixs.Add(t[i]); ixs.Add(t[i + 1]); ixs.Add(t[i + 2]); }
            ileWyp = ixs.Count;
            var pts = new List<Vector2>(1200);
            void Dodaj(bool zamknieta)
            {
                int m = pts.Count;
                if (m >= 2)
                {
                    // Strip vertices are numbered after the n table points, 4 per line point, so
                    // the base is n + 4 * points already added; this must match the order Buduj
                    // adds vertices in.
                    int bazaLinii = n + lxs.Count * 4;   // wierzcholki paska zyja po statycznych punktach
                    for (int j = 0; j < m; j++)
                    {
                        var a = pts[j];
                        var prev = j > 0 ? pts[j - 1] : (zamknieta ? pts[m - 1] : a);
                        var next = j < m - 1 ? pts[j + 1] : (zamknieta ? pts[0] : a);
                        var ka = Odsuniecie(prev, a, next);
                        lxs.Add(a.x); lys.Add(a.y); oxs.Add(ka.x); oys.Add(ka.y);
                    }
                    TrojkatyLamanej(ixs, bazaLinii, m, zamknieta);
                }
                pts.Clear();
            }
            var g = TrasyMapaDane.Granice;
            for (int i = 0; i < g.Length; i++)
            {
                // 65535 is the separator value: it closes the current border line, and the next
                // index starts a new one.
                if (g[i] == 65535) Dodaj(false);                       // separator — nowa samodzielna linia
                else pts.Add(new Vector2(wX[g[i]], -wY[g[i]]));        // Y w dol jak w SVG, zostaje mapa Y-gora
            }
            Dodaj(false);
            lGranic = lxs.Count;
            var o = TrasyMapaDane.Obrys;
            for (int i = 0; i < o.Length; i++) pts.Add(new Vector2(wX[o[i]], -wY[o[i]]));
            Dodaj(true);                                               // obrys zamkniety
            lX = lxs.ToArray(); lY = lys.ToArray(); lOx = oxs.ToArray(); lOy = oys.ToArray();
            stale = ixs.ToArray();
        }

        protected override void UpdateGeometry()
        {
            Buduj();
            // Mesh jako pole uzywane ponownie — bez nowej siatki przy kazdej przebudowie.
            if (siatka == null) { siatka = new Mesh { name = "MapaPolski", hideFlags = HideFlags.HideAndDontSave }; siatka.MarkDynamic(); }
            siatka.Clear();
            if (V.Count > 0) { siatka.SetVertices(V); siatka.SetColors(C); siatka.SetTriangles(I, 0); }
            canvasRenderer.SetMesh(siatka);
        }

        protected override void OnDestroy()
        {
            if (siatka != null) Destroy(siatka);
            base.OnDestroy();
        }

        Mesh siatka;

        void Buduj()
        {
            V.Clear(); C.Clear(); I.Clear();
            Rect r = rectTransform.rect;
            // A panel under 8 px leaves the mesh empty, which also keeps Skala from being near
            // zero.
            if (r.width < 8f || r.height < 8f) return;

            Przygotuj();
            Vector2 o = NaLokalne(0f, 0f);   // mapa [km] -> panel, Y zamiana znaku
            float k = Skala;
            Color32 wyp = (Color32)wypelnienie;
            int nTab = wX.Length;
            for (int i = 0; i < nTab; i++)
            {
                // Fill vertices go first and their index equals the table vertex number, so the
                // fill indices in stale can be used as they are.
                V.Add(new Vector3(o.x + wX[i] * k, o.y - wY[i] * k));
                C.Add(wyp);
            }

            float piorkoLok = Mathf.Max(0f, piorko);
            // Half widths have a floor of 0.25 px, so a zero or negative thickness still draws a
            // thin line.
            float gLin = Mathf.Max(0.25f, granicaGr * 0.5f);
            float ogLin = Mathf.Max(0.25f, obrysGr * 0.5f);
            Color32 gr = (Color32)granica, gro = gr; gro.a = 0;
            Color32 ob = (Color32)obrys, obo = ob; obo.a = 0;
            int ileLinii = lX.Length;
            for (int i = 0; i < ileLinii; i++)
            {
                bool aw = i < lGranic;
                float szer = aw ? gLin : ogLin;
                // lY was stored negated, so it is added here, while wY in the fill loop is
                // subtracted.
                float x = o.x + lX[i] * k, y = o.y + lY[i] * k;
                float ox = lOx[i], oy = lOy[i];
                Color32 sr = aw ? gr : ob, zw = aw ? gro : obo;
                // Outer vertices use alpha 0 for an antialiased feather of width piorko, on top of
                // the half-width szer.
                V.Add(new Vector3(x + ox * (szer + piorkoLok), y + oy * (szer + piorkoLok))); C.Add(zw);
                V.Add(new Vector3(x + ox * szer, y + oy * szer)); C.Add(sr);
                V.Add(new Vector3(x - ox * szer, y - oy * szer)); C.Add(sr);
                V.Add(new Vector3(x - ox * (szer + piorkoLok), y - oy * (szer + piorkoLok))); C.Add(zw);
            }

            // Cien pod sylwetka w rzucie 3D: kopie wypelnienia, przesuwane w dol po rzutowaniu.
            int cienWierz = -1;
            if (Rzut3D && cien > 0.5f)
            {
                cienWierz = V.Count;
                Color32 cz = (Color32)new Color(0, 0, 0, 0.22f);
                for (int w = 0; w < 3; w++)                             // trzy warstwy cienia
                {
                    int baza = V.Count;
                    // Copies only the first nTab vertices, the fill ones, which are still
                    // unprojected here.
                    for (int i = 0; i < nTab; i++) { V.Add(V[i]); C.Add(cz); }
                    for (int i = 0; i < ileWyp; i++) I.Add(baza + stale[i]);
                }
            }
            // Wypelnienie i linie statyczne po cieniu, zeby lezaly nad nim.
            I.AddRange(stale);

            if (wyspaRx > 0f && wyspaRy > 0f) Wyspa(o, k);
            for (int i = 0; i < laczniki.Count; i++)
            {
                Vector4 lw = laczniki[i];
                bufor.Clear();
                bufor.Add(new Vector2(o.x + lw.x * k, o.y - lw.y * k));
                bufor.Add(new Vector2(o.x + lw.z * k, o.y - lw.w * k));
                Lamana(bufor, false, lacznikGr, lacznikKolor);
            }

            // Kropki: plaskie pinezki albo kolo z ciemna obwodka; wybrana dostaje dwa okregi.
            for (int i = 0; i < kropki.Count; i++)
            {
                Kropka q = kropki[i];
                Vector2 c = new Vector2(o.x + q.x * k, o.y - q.y * k);
                if (kropkiPlaskie) { KropkaPlaska(c, q); continue; }
                if (q.wybrana)
                {
                    Okrag(c, q.r * 2.6f, 2.7f, q.kolor);
                    Okrag(c, q.r * 1.8f, 1.6f, new Color(1f, 1f, 1f, 0.75f));
                }
                Kolo(c, q.r + 1.1f, new Color32(5, 11, 30, 255));
                Kolo(c, Mathf.Max(1f, q.r - 1.1f), q.kolor);
            }

            // Projection is applied in a single pass after all geometry is added, so every shape
            // is transformed the same way.
            if (!Rzut3D) return;
            // Rzut liczony raz na koncu dla wszystkich wierzcholkow, wiec grafika i piny nie moga sie rozjechac.
            // Kazda warstwa cienia przesunieta w dol troche dalej.
            for (int i = 0; i < V.Count; i++)
            {
                Vector2 p = Rzutuj(V[i]);
                // Shadow vertices occupy cienWierz .. cienWierz + 3*nTab; (i - cienWierz) / nTab
                // is the layer index 0..2 by integer division, so the layers drop by cien*0.8,
                // cien*1.0 and cien*1.2.
                if (cienWierz >= 0 && i >= cienWierz && i < cienWierz + 3 * nTab) p.y -= cien * (0.8f + 0.2f * ((i - cienWierz) / nTab));
                V[i] = new Vector3(p.x, p.y, 0f);
            }
        }

        static readonly Color LimPin = new Color(0.792f, 0.965f, 0.012f, 1f);
        static readonly Color GranatPin = new Color32(5, 11, 30, 255);

        /// <summary>Plaska pinezka: halo (wybrana: limonkowa poswiata + biale), granatowa podstawa
        /// i na wierzchu kolor stanu. Przygaszona kropka ma zmniejszona przezroczystosc.</summary>
        void KropkaPlaska(Vector2 c, Kropka q)
        {
            // The radius has a floor of 2.6, so a pin always has a visible base.
            float r = Mathf.Max(2.6f, q.r);
            float p = q.przygaszona ? 0.25f : 1f;
            // Dimming multiplies the alpha of every layer by 0.25.
            Color A(Color x, float a) { return new Color(x.r, x.g, x.b, x.a * a * p); }
            if (q.wybrana)
            {
                Dysk(c, r + 22f, A(LimPin, 0.12f));               // delikatna poswiata
                Dysk(c, r + 12f, A(LimPin, 0.28f));
                Dysk(c, r + 4f, A(Color.white, 1f));              // biale halo
            }
            else Dysk(c, r + 1.5f, A(Color.white, 0.75f));        // zwykly punkt: biale halo
            Dysk(c, r, A(GranatPin, 1f));                         // granatowa podstawa
            Color32 kr = q.kolor;
            Dysk(c, r - 2.5f, A((Color)kr, 1f));                  // dysk stanu
        }

        // Dysk z miekka krawedzia (piorko wygaszane do przezroczystosci).
        void Dysk(Vector2 c, float r, Color kolor)
        {
            // Skips tiny or invisible discs, e.g. the r - 2.5 state dot when r is small, or layers
            // faded by the dim factor.
            if (r <= 0.3f || kolor.a <= 0.001f) return;
            int seg = r > 14f ? 44 : 30;
            float piorko = Mathf.Max(0.5f, this.piorko) * 0.5f;
            Color32 wew = (Color32)kolor, zew = (Color32)kolor; zew.a = 0;
            int bazaPasa = V.Count;
            V.Add(c); C.Add(wew);                            // srodek
            for (int i = 0; i < seg; i++)
            {
                float a = i * Mathf.PI * 2f / seg;
                var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                V.Add(c + dir * Mathf.Max(0.1f, r - piorko)); C.Add(wew); // krawedz wewnetrzna
                V.Add(c + dir * (r + piorko)); C.Add(zew);   // zew — piorko
            }
            for (int i = 0; i < seg; i++)
            {
                // Indices are a centre fan to the inner ring, plus a feather band between the
                // inner and outer rings; % seg closes the ring.
                int k = bazaPasa + 1 + i * 2, j = bazaPasa + 1 + (i + 1) % seg * 2;
                I.Add(bazaPasa); I.Add(k); I.Add(j);
                I.Add(k); I.Add(k + 1); I.Add(j + 1);
                I.Add(k); I.Add(j + 1); I.Add(j);
            }
        }

        void Kolo(Vector2 c, float r, Color32 kolor)
        {
            int baza = V.Count;
            V.Add(c); C.Add(kolor);
            const int seg = 20;
            // Generates seg + 1 rim points, with the last one repeating the first, so the fan
            // closes without a modulo.
            for (int i = 0; i <= seg; i++)
            {
                float a = i * Mathf.PI * 2f / seg;
                V.Add(c + new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r));
                C.Add(kolor);
            }
            for (int i = 1; i <= seg; i++) { I.Add(baza); I.Add(baza + i); I.Add(baza + i + 1); }
        }

        void Okrag(Vector2 c, float r, float gr, Color kolor)
        {
            bufor.Clear();
            const int seg = 28;
            for (int i = 0; i < seg; i++)
            {
                float a = i * Mathf.PI * 2f / seg;
                bufor.Add(c + new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r));
            }
            Lamana(bufor, true, gr, kolor);
        }

        /// <summary>Wyspa: polprzezroczysta elipsa z przerywanym obrysem.</summary>
        void Wyspa(Vector2 o, float k)
        {
            Vector2 s = new Vector2(o.x + wyspaX * k, o.y - wyspaY * k);
            float rx = wyspaRx * k, ry = wyspaRy * k;
            // Wypelnienie elipsy kolorem wyspy o niskiej przezroczystosci.
            Color32 zew = (Color32)new Color(wyspaKolor.r, wyspaKolor.g, wyspaKolor.b, 0.10f);
            int bazaP = V.Count; V.Add(s); C.Add(zew);
            const int segP = 48;
            for (int i = 0; i <= segP; i++) { float a = i * Mathf.PI * 2f / segP; V.Add(s + new Vector2(Mathf.Cos(a) * rx, Mathf.Sin(a) * ry)); C.Add(zew); }
            for (int i = 1; i <= segP; i++) { I.Add(bazaP); I.Add(bazaP + i); I.Add(bazaP + i + 1); }
            // Obrys przerywany: liczba kresek wg obwodu elipsy.
            int seg = Mathf.Clamp(Mathf.RoundToInt(Mathf.PI * (3f * (rx + ry) - Mathf.Sqrt((3f * rx + ry) * (rx + 3f * ry))) / 10f), 12, 96);
            for (int i = 0; i < seg; i++)
            {
                // Each dash fills half its angular slot, leaving an equal gap; 4 points per dash
                // follow the curve.
                float a0 = i * Mathf.PI * 2f / seg, a1 = (i + 0.5f) * Mathf.PI * 2f / seg;
                bufor.Clear();
                for (int j = 0; j <= 3; j++)
                {
                    float a = Mathf.Lerp(a0, a1, j / 3f);
                    bufor.Add(s + new Vector2(Mathf.Cos(a) * rx, Mathf.Sin(a) * ry));
                }
                Lamana(bufor, false, 1.5f, wyspaKolor);
            }
        }

        /// <summary>Polilinia z odsunieciem miter i miekkim piorkiem po obu stronach.</summary>
        void Lamana(List<Vector2> pts, bool zamknieta, float gr, Color kolor)
        {
            int n = pts.Count;
            // A single point cannot form a segment, and Odsuniecie would have no direction to work
            // with.
            if (n < 2) return;
            float piorko = Mathf.Max(0f, this.piorko);
            float szer = Mathf.Max(0.25f, gr * 0.5f);
            Color32 wew = (Color32)kolor, zew = wew; zew.a = 0;

            int baza = V.Count;
            for (int j = 0; j < n; j++)
            {
                Vector2 a = pts[j];
                Vector2 p = j > 0 ? pts[j - 1] : (zamknieta ? pts[n - 1] : a);
                Vector2 q2 = j < n - 1 ? pts[j + 1] : (zamknieta ? pts[0] : a);
                Vector2 ko = Odsuniecie(p, a, q2);
                V.Add(a + ko * (szer + piorko)); C.Add(zew);
                V.Add(a + ko * szer);            C.Add(wew);
                V.Add(a - ko * szer);            C.Add(wew);
                V.Add(a - ko * (szer + piorko)); C.Add(zew);
            }
            TrojkatyLamanej(I, baza, n, zamknieta);
        }
    }
}
