/*
 * Builds the route view of the ride menu. It draws a square route map from a cropped map texture
 * and the route line, adds timed segments with labels and a start marker, and places a header,
 * option tiles and side panels around it. PrzygotujKsztalt caches the route's points, their
 * normalized cumulative length fractions and the map crop in shared fields, keyed by route id.
 * NaKsztalcie, UlamekPrzy and Kawalek use that cache to convert between length fractions and shape
 * points. Metre positions are divided by the route length to get fractions. A map click is turned
 * back into metres through KlikStartu.
 */
using System;
using System.Collections.Generic;
using TMPro;
using GarvoRia.Core;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GarvoRia
{
    public partial class MenuJazdy : MonoBehaviour
    {
        // mała mapa trasy; przy pokazanym starcie klik w mapę ustawia start w tym miejscu
        void MapaTrasyKlik(RectTransform rodzic, float x, float y, float bok)
        {
            // The start counts as shown only when both flags hold. Otherwise 0 is passed, so the
            // marker still appears, but at the route's beginning.
            bool startPokaz = StartShown && StartOk;
            RectTransform mapa = MapaTrasy(rodzic, x, y, bok, startPokaz ? stM : 0f, !st.SegsOff, false, 4.2f, true);
            MenuNowe.Obwodka(mapa, new Color(0.77f, 0.83f, 1f, 0.55f), 2f);
            if (startPokaz && ksztalt != null)
            {
                // The background image must receive raycasts, or UiKlikPunkt gets no clicks on the
                // map.
                mapa.GetComponent<Image>().raycastTarget = true;
                // The clicked point goes to the nearest length fraction on the shape, then to
                // KlikStartu, which converts it to metres.
                mapa.gameObject.AddComponent<UiKlikPunkt>().Klik = q => KlikStartu(UlamekPrzy(q));
                mapa.gameObject.AddComponent<MenuNoweHover>();
            }
        }

        // kafle opcji w siatce o podanej liczbie kolumn; zwraca dolną krawędź siatki
        float KafleOpcji(RectTransform rodzic, float x, float y, float w, int kol, float h, float odstep)
        {
            // Tile width after gaps, floored to whole pixels. For example, w=600, kol=3 and
            // odstep=12 give (600-24)/3 = 192.
            float szer = Mathf.Floor((w - (kol - 1) * odstep) / kol);
            int ile = 0;
            // ile counts only visible tiles, so hidden options leave no gaps in the grid.
            for (int i = 0; i < OknaIds.Length; i++)
            {
                string id = OknaIds[i];
                if (!Widoczna(id)) continue;
                // A tile is highlighted only while its window is the current one and the route
                // view is active.
                bool aktywny = okno == id && widokTrasy;
                // Row-major placement from the visible index. For example, ile=4 with kol=3 lands
                // in column 1, row 1.
                float kx = x + ile % kol * (szer + odstep);
                float ky = y + ile / kol * (h + odstep);
                Image kafel = MenuNowe.Prost(rodzic, "Opcja_" + id, kx, ky, szer, h, aktywny ? MenuNowe.Niebieski : MenuNowe.Wiersz, true);
                MenuNowe.Prost(kafel.transform, "Lewa", 0f, 0f, 4f, h, aktywny ? MenuNowe.Lim : WierszLewa, false);
                MenuNowe.Ikona(MenuNowe.Skos(kafel.transform, "IkonaTlo", 14f, (h - 38f) * 0.5f, 38f, 38f,
                    aktywny ? new Color(0.02f, 0.043f, 0.118f, 0.35f) : MenuNowe.Ciemny, 6f, false, true, true).transform,
                    id, 8f, 8f, 22f, aktywny ? Color.white : MenuNowe.Lim);
                // Text starts at 64, right of the 38 px icon placed at 14. A 10 px right margin is
                // kept.
                float tx = 64f;
                float tw = szer - tx - 10f;
                MenuNowe.Napis(kafel.transform, "N", OknaNazwy[i], tx, h * 0.5f - 24f, tw, 22f, 13f,
                    aktywny ? Color.white : MenuNowe.Jasny, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft, false).characterSpacing = 1f;
                bool ostrzezenie;
                // The warning flag only changes the value colour to amber when the tile is not
                // active.
                string wartosc = WartoscOkna(id, out ostrzezenie);
                TMP_Text napis = MenuNowe.Napis(kafel.transform, "W", wartosc, tx, h * 0.5f, tw, 24f, 16f,
                    aktywny ? Color.white : ostrzezenie ? Bursztyn : MenuNowe.Lim, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft, false);
                if (id == "trening" && Workout)
                    napis.gameObject.AddComponent<JezykBez>();
                string idK = id;
                MenuNowe.Klik(kafel, new UnityAction(() => OtworzOkno(idK))).jasnosc = 1.25f;
                ile++;
            }
            // Ceiling division, so 5 tiles in 3 columns make 2 rows. The returned bottom excludes
            // the trailing gap. With no visible tiles it is y - odstep.
            int wiersze = (ile + kol - 1) / kol;
            return y + wiersze * (h + odstep) - odstep;
        }

        Sprite LogoTrasy(RouteEntry e)
        {
            // When menu is null, Katalog receives null instead of a route manager.
            return TrasyMapa.LogoTrasy(e, Katalog(menu != null ? menu.routeManager : null));
        }

        // miasto trasy, a bez niego cykl (o ile różny od tytułu) albo sam tytuł
        static string Miejsce(RouteEntry e, string tytul)
        {
            // A missing entry yields an empty place name.
            if (e == null) return "";
            if (!string.IsNullOrEmpty(e.city)) return e.city;
            // The cycle is skipped when it equals the title, ignoring case, so the title is not
            // shown twice.
            if (!string.IsNullOrEmpty(e.cycle) && !string.Equals(e.cycle, tytul, StringComparison.OrdinalIgnoreCase))
                return e.cycle;
            return tytul;
        }

        static void Sylwetka(RectTransform box, string nazwa, Vector2[] ksz, float bok, Color kolor, float grubosc)
        {
            // Unlike Linia, the shape is not stretched and keeps 8% padding of the box side. It
            // has no marker.
            RouteShapeGraphic linia = MenuNowe.Pusty(box, nazwa, 0f, 0f, bok, bok).gameObject.AddComponent<RouteShapeGraphic>();
            linia.stretch = false;
            linia.padding = bok * 0.08f;
            linia.thickness = grubosc;
            linia.color = kolor;
            linia.raycastTarget = false;
            linia.markerRadius = 0f;
            linia.progress = -1f;
            linia.SetShape(ksz);
        }

        // kształt trasy (z wyciętej mapy albo z podglądu) i skumulowane ułamki długości
        void PrzygotujKsztalt()
        {
            // With no entry, the cache key is also cleared, so the next entry always rebuilds.
            if (wpis == null)
            {
                ksztalt = null;
                ksztaltTrasa = "";
                return;
            }
            // The cache is keyed by route id. For the same route, the shape, fractions and crop
            // are reused unchanged.
            if (ksztaltTrasa == wpis.routeId) return;
            ksztaltTrasa = wpis.routeId;
            ksztalt = null;
            ksztaltCum = null;
            // These are cleared before cropping so nothing from the previous route survives a
            // failed crop.
            mapaTex = null;
            Vector2[] punkty;
            // Points from the cropped map are preferred. The preview shape is the fallback.
            if (wpis.CropMap(1f, 0.1f, out mapaTex, out mapaUv, out punkty))
                ksztalt = punkty;
            else if (wpis.HasPreview)
                ksztalt = wpis.shape;
            // Fewer than two points cannot form a line, so the route is treated as shapeless.
            // Callers check ksztalt for null.
            if (ksztalt == null || ksztalt.Length < 2)
            {
                ksztalt = null;
                return;
            }
            // Index 0 stays 0. For points (0,0), (0.3,0), (0.3,0.1), the sums are 0, 0.3, 0.4, and
            // after normalizing they become 0, 0.75, 1.
            ksztaltCum = new float[ksztalt.Length];
            float suma = 0f;
            for (int i = 1; i < ksztalt.Length; i++)
            {
                suma += Vector2.Distance(ksztalt[i - 1], ksztalt[i]);
                ksztaltCum[i] = suma;
            }
            // A shape of coincident points has near-zero length and is left unnormalized, to avoid
            // dividing by zero.
            if (suma > 1e-06f)
            {
                for (int i = 0; i < ksztaltCum.Length; i++)
                    ksztaltCum[i] /= suma;
            }
        }

        // punkt na kształcie dla ułamka długości trasy
        Vector2 NaKsztalcie(float f)
        {
            // Without a shape, the centre of the unit square is returned.
            if (ksztalt == null) return new Vector2(0.5f, 0.5f);
            // Callers pass unclamped fractions, such as start metres divided by length, so the
            // value is clamped here.
            f = Mathf.Clamp01(f);
            for (int i = 1; i < ksztalt.Length; i++)
            {
                // Takes the first vertex whose cumulative fraction reaches f and interpolates
                // along the edge before it. With fractions 0, 0.75, 1 and f=0.5, i=1, t = 0.5/0.75
                // = 2/3 of the first edge. A zero-length edge uses its start point.
                if (ksztaltCum[i] >= f)
                {
                    float dl = ksztaltCum[i] - ksztaltCum[i - 1];
                    return Vector2.Lerp(ksztalt[i - 1], ksztalt[i], dl > 1e-06f ? (f - ksztaltCum[i - 1]) / dl : 0f);
                }
            }
            // Reached only when no fraction reaches f, as with an unnormalized near-zero-length
            // shape.
            return ksztalt[ksztalt.Length - 1];
        }

        // ułamek długości trasy najbliższy podanemu punktowi
        float UlamekPrzy(Vector2 q)
        {
            if (ksztalt == null) return 0f;
            float najmniej = float.MaxValue;
            float ulamek = 0f;
            for (int i = 1; i < ksztalt.Length; i++)
            {
                Vector2 p = ksztalt[i - 1];
                Vector2 d = ksztalt[i] - p;
                // Projects q onto the edge, with t clamped to the edge's ends. A degenerate edge
                // uses its start point.
                float t = d.sqrMagnitude > 1e-09f ? Mathf.Clamp01(Vector2.Dot(q - p, d) / d.sqrMagnitude) : 0f;
                // Squared distances are enough for comparison, so no square root is taken.
                float odl = (p + d * t - q).sqrMagnitude;
                // The strict comparison keeps the earliest edge when two are equally close.
                if (odl < najmniej)
                {
                    najmniej = odl;
                    // The fraction is interpolated along the edge by the same t as the projected
                    // point.
                    ulamek = Mathf.Lerp(ksztaltCum[i - 1], ksztaltCum[i], t);
                }
            }
            return ulamek;
        }

        // fragment kształtu między dwoma ułamkami długości
        Vector2[] Kawalek(float f0, float f1)
        {
            // Needs a non-null shape. MapaTrasy calls it only after returning early when the shape
            // is null.
            List<Vector2> punkty = new List<Vector2> { NaKsztalcie(f0) };
            // Only interior vertices strictly between the two fractions are added. The exact
            // interpolated ends cover the rest. With fractions 0, 0.75, 1 and a range of 0.5 to
            // 0.9, the result is three points: the one at 0.5, the vertex at 0.75 and the one at
            // 0.9.
            for (int i = 1; i < ksztalt.Length - 1; i++)
            {
                if (ksztaltCum[i] > f0 && ksztaltCum[i] < f1)
                    punkty.Add(ksztalt[i]);
            }
            punkty.Add(NaKsztalcie(f1));
            return punkty.ToArray();
        }

        RouteShapeGraphic Linia(Transform rodzic, string nazwa, float bok, Vector2[] punkty, Color kolor, float grubosc)
        {
            RouteShapeGraphic linia = MenuNowe.Pusty(rodzic, nazwa, 0f, 0f, bok, bok).gameObject.AddComponent<RouteShapeGraphic>();
            // The line is stretched across the bok square, so all map layers share the same unit
            // coordinates.
            linia.stretch = true;
            linia.thickness = grubosc;
            linia.color = kolor;
            linia.raycastTarget = false;
            linia.markerRadius = 0f;
            linia.progress = -1f;
            linia.SetShape(punkty);
            return linia;
        }

        // kwadratowa mapa trasy: kadr mapy, linia trasy, odcinki z podpisami i punkt startu
        RectTransform MapaTrasy(Transform rodzic, float x, float y, float bok, float startM, bool odcinki, bool szaro = false, float grubosc = 3f, bool podpisy = false)
        {
            // Refreshes the shape cache first. Everything below reads ksztalt, ksztaltCum, mapaTex
            // and mapaUv.
            PrzygotujKsztalt();
            Image tlo = MenuNowe.Prost(rodzic, "MapaTrasy", x, y, bok, bok, MapaTlo, false);
            // Clips markers and labels that would stick out past the square map.
            tlo.gameObject.AddComponent<RectMask2D>();
            RectTransform mapa = tlo.rectTransform;
            if (mapaTex != null)
            {
                RawImage kadr = MenuNowe.Foto(mapa, "Kadr", 0f, 0f, bok, bok);
                kadr.texture = mapaTex;
                kadr.uvRect = mapaUv;
                // The greyed variant tints the map crop instead of hiding it.
                kadr.color = szaro ? new Color(0.42f, 0.46f, 0.55f, 1f) : Color.white;
            }
            // Without a shape, only the background and any crop are shown.
            if (ksztalt == null) return mapa;

            // A length of at least 1 avoids division by zero when metres are turned into
            // fractions.
            float dlugosc = Mathf.Max(1f, LenM());
            // Label rectangles already placed, in map coordinates with y growing downward, used
            // for overlap checks.
            List<Rect> zajete = new List<Rect>();
            // The dark outline is drawn first and 3 px thicker, so the route line sits on a
            // border.
            Linia(mapa, "Obwodka", bok, ksztalt, new Color(0.02f, 0.04f, 0.1f, 0.85f), grubosc + 3f);
            Linia(mapa, "Trasa", bok, ksztalt, szaro ? new Color(0.72f, 0.76f, 0.84f, 1f) : MenuNowe.Lim, grubosc);
            if (odcinki)
            {
                foreach (SegDto s in segs)
                {
                    // For example, a segment from 2000 to 3500 on a 10000 m route covers fractions
                    // 0.2 to 0.35.
                    float fOd = Mathf.Clamp01(s.start_m / dlugosc);
                    float fDo = Mathf.Clamp01(s.end_m / dlugosc);
                    // Segments that are empty or reversed after clamping are skipped, such as one
                    // lying wholly past the route end.
                    if (fDo <= fOd) continue;
                    Linia(mapa, "Odcinek", bok, Kawalek(fOd, fDo), MenuNowe.Odcinek, grubosc + 1.5f);
                    Vector2 poz = NaKsztalcie(fOd);
                    float srednica = podpisy ? 24f : PionOdstep;
                    // Shape y grows upward, so it is flipped to UI y with (1 - y) times bok. The
                    // dot is centred on the point.
                    UiKropka kropka = MenuNowe.Pusty(mapa, "OdcStart", poz.x * bok - srednica * 0.5f, (1f - poz.y) * bok - srednica * 0.5f, srednica, srednica)
                        .gameObject.AddComponent<UiKropka>();
                    kropka.color = MenuNowe.Odcinek;
                    kropka.ring = new Color(0.02f, 0.04f, 0.1f, 1f);
                    kropka.ringW = podpisy ? 2.5f : 1.5f;
                    kropka.raycastTarget = false;
                    // Maps without labels stop at the dot.
                    if (!podpisy) continue;

                    MenuNowe.Ikona(kropka.transform, "segs", 5f, 5f, 14f, MenuNowe.Granat);
                    string nazwa = SegName(s);
                    // The label sits 16 px right of the dot. It is pulled left so its 140 px fits
                    // inside the map, and its top is kept between 4 and bok-30.
                    float lx = Mathf.Min(poz.x * bok + 16f, bok - 150f);
                    float ly = Mathf.Clamp((1f - poz.y) * bok - 13f, 4f, bok - 30f);
                    Image etykieta = MenuNowe.Prost(mapa, "OdcNazwa", lx, ly, 140f, 26f, new Color(0.02f, 0.043f, 0.118f, 0.92f), false);
                    TMP_Text tekst = MenuNowe.Napis(etykieta.transform, "T", nazwa, 9f, 0f, 124f, 26f, 13f, MenuNowe.Tekst, MenuNowe.Gruby, TextAlignmentOptions.MidlineLeft, false);
                    tekst.gameObject.AddComponent<JezykBez>();
                    // The label is narrowed to its text, up to 124 px. The 18 px added gives the
                    // text padding on both sides.
                    float szer = Mathf.Min(124f, tekst.GetPreferredValues(nazwa, PodX, 26f).x);
                    Rect miejsce = new Rect(lx, ly, szer + 18f, 26f);
                    // podpisy nie nachodzą na siebie: przesuwa w dół, a przy dolnej krawędzi w górę
                    for (int proba = 0; proba < 6; proba++)
                    {
                        bool koliduje = false;
                        foreach (Rect r in zajete)
                        {
                            if (r.Overlaps(miejsce))
                            {
                                koliduje = true;
                                break;
                            }
                        }
                        if (!koliduje) break;
                        // The step is 29 px, a 26 px label plus a gap. For example, if moving down
                        // would pass bok-30, the try number proba=1 gives ly-58, limited to 4.
                        miejsce.y = miejsce.y + 29f <= bok - 30f ? miejsce.y + 29f : Mathf.Max(4f, ly - 29f * (proba + 1));
                    }
                    // After six tries the last position is kept even if it still overlaps.
                    zajete.Add(miejsce);
                    // Rect y grows downward, while anchoredPosition y is negated.
                    etykieta.rectTransform.anchoredPosition = new Vector2(miejsce.x, -miejsce.y);
                    etykieta.rectTransform.sizeDelta = new Vector2(miejsce.width, 26f);
                }
            }
            // A negative start hides the marker. Both callers here pass 0 or stM, so it is drawn.
            if (startM >= 0f)
            {
                Vector2 poz = NaKsztalcie(startM / dlugosc);
                float srednica = podpisy ? 34f : 16f;
                UiKropka start = MenuNowe.Pusty(mapa, "Start", poz.x * bok - srednica * 0.5f, (1f - poz.y) * bok - srednica * 0.5f, srednica, srednica)
                    .gameObject.AddComponent<UiKropka>();
                start.color = new Color(0.02f, 0.043f, 0.118f, 1f);
                start.ring = MenuNowe.Lim;
                start.ringW = podpisy ? 4f : 3f;
                start.raycastTarget = false;
                if (podpisy)
                {
                    MenuNowe.Ikona(start.transform, "start", 9f, 9f, 16f, MenuNowe.Lim);
                    string opis = "START · km " + Km(startM);
                    // The 160 px start label is kept inside the map by bok-170. Its top stays
                    // between 4 and bok-34.
                    float lx = Mathf.Min(poz.x * bok + 22f, bok - 170f);
                    float ly = Mathf.Clamp((1f - poz.y) * bok - 15f, 4f, bok - 34f);
                    Rect miejsce = new Rect(lx, ly, 160f, 30f);
                    // Only the vertical position moves, in 32 px steps for the 30 px label,
                    // checked against the segment labels placed above.
                    for (int proba = 0; proba < 6; proba++)
                    {
                        bool koliduje = false;
                        foreach (Rect r in zajete)
                        {
                            if (r.Overlaps(miejsce))
                            {
                                koliduje = true;
                                break;
                            }
                        }
                        if (!koliduje) break;
                        miejsce.y = miejsce.y + 32f <= bok - 34f ? miejsce.y + 32f : Mathf.Max(4f, ly - 32f * (proba + 1));
                    }
                    // Uses the resolved y. lx stays as computed because only y was adjusted.
                    ly = miejsce.y;
                    MenuNowe.Napis(MenuNowe.Prost(mapa, "StartNapis", lx, ly, 160f, 30f, MenuNowe.Lim, false).transform, "T", opis,
                        10f, 0f, 140f, 30f, 14f, MenuNowe.Granat, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft, false);
                }
            }
            return mapa;
        }

        void KlikStartu(float ulamek)
        {
            // The state is rechecked at click time, since the handler was attached when the view
            // was built.
            if (!StartShown || !StartOk) return;
            // Clears pointing mode, so the hint switches back from the pointing text.
            wskazuje = false;
            // The fraction times route length gives the start position. For example, 0.25 of 40000
            // is 10000.
            PickStart(RideStartMode.MapPoint, ulamek * LenM(), "");
        }

        string FaktyTrasy()
        {
            // Produces text such as "42 km · w górę 512 m".
            string fakty = RouteEntry.Km(wpis.km) + " km · w górę " + Mathf.RoundToInt(Przewyzszenie(wpis)).ToString() + " m";
            // The steepest grade is added only above 0.05 %.
            if (wpis.maxGradePct > 0.05f)
                fakty = fakty + " · najostrzej " + Pl1(wpis.maxGradePct) + " %";
            string typ = TypTrasy(wpis);
            // An unknown route type gives an empty string and is left out. A known one is
            // lowercased to fit the sentence.
            if (typ.Length > 0)
                fakty = fakty + " · " + typ.ToLowerInvariant();
            return fakty;
        }

        static string TypTrasy(RouteEntry e)
        {
            switch (e.routeType)
            {
                case RouteType.Loop: return "Pętla";
                case RouteType.OutAndBack: return "Z nawrotem";
                case RouteType.PointToPoint: return "Trasa otwarta";
                default: return "";
            }
        }

        // powrót do mapy Polski, nazwa trasy i jej fakty
        void BudujNaglowekTrasy()
        {
            float mx = U.mx;
            float top = U.krokTop;
            float mw = U.mw;
            // The back button is 178 px wide. The name and facts start 198 px right of mx, leaving
            // a 20 px gap.
            UiSlantRect wroc = MenuNowe.Skos(srodek, "MapaPolski", mx, top, 178f, 44f, MenuNowe.Niebieski, 11f, true, true, true);
            MenuNowe.Znak(wroc.transform, "lewo", 20f, 14f, 16f, Color.white, 2.4f);
            MenuNowe.Napis(wroc.transform, "T", "MAPA POLSKI", 42f, 0f, 124f, 44f, 13f, Color.white, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft, false).characterSpacing = 2f;
            MenuNowe.Klik(wroc, new UnityAction(WrocDoListy));
            MenuNowe.Napis(srodek, "NazwaTrasy", TytulTrasy(wpis), mx + 198f, top - 8f, mw - 198f, 34f, 24f, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft, false)
                .gameObject.AddComponent<JezykBez>();
            MenuNowe.Napis(srodek, "Fakty", FaktyTrasy(), mx + 198f, top + 25f, mw - 198f, 22f, 14.5f, MenuNowe.Lim, MenuNowe.Gruby, TextAlignmentOptions.MidlineLeft, false);
        }

        static string TypOdcinka(SegDto s)
        {
            // Any other type string, including null, is shown as a generic segment.
            if (s.type == "sprint") return "sprint";
            if (s.type == "climb") return "podjazd";
            return "odcinek";
        }

        static float KmOdcinka(SegDto s)
        {
            // Uses the stored length when it is positive, otherwise the span from start to end.
            // For example, 1200 to 2700 m gives 1.5 km.
            return (s.length_m > 0 ? s.length_m : s.end_m - s.start_m) / 1000f;
        }

        string TrybStartu()
        {
            // Without a valid start, the mode always reads as fresh.
            if (!StartOk) return "OD NOWA";
            switch (stMode)
            {
                case RideStartMode.Continue: return "KONTYNUUJ";
                case RideStartMode.BeforeSegment: return "PRZED ODCINKIEM";
                // A map point under 1 metre is treated as starting fresh.
                case RideStartMode.MapPoint: return stM >= 1f ? "PUNKT NA MAPIE" : "OD NOWA";
                default: return "OD NOWA";
            }
        }

        // widok trasy: mapa, panel startu, panel odcinków i podpowiedź
        void BudujWidokTrasy()
        {
            float bok = bokWidoku;
            float xPanel = OX + bok + 16f;
            // The side panel takes the width left beside the map, but never less than 240.
            float wPanel = Mathf.Max(240f, OW - bok - 16f);
            // During a ride, only the centred map is shown. It has no segments, its start is at 0
            // and it cannot be clicked.
            if (bieg)
            {
                MenuNowe.Obwodka(MapaTrasy(srodek, OX + Mathf.Floor((OW - bok) * 0.5f), OY, bok, 0f, false, false, 4.6f, true),
                    new Color(0.77f, 0.83f, 1f, 0.55f), 2f);
                return;
            }
            bool startPokaz = StartShown && StartOk;
            RectTransform mapa = MapaTrasy(srodek, OX, OY, bok, startPokaz ? stM : 0f, !st.SegsOff, false, 4.6f, true);
            MenuNowe.Obwodka(mapa, new Color(0.77f, 0.83f, 1f, 0.55f), 2f);
            if (startPokaz && ksztalt != null)
            {
                mapa.GetComponent<Image>().raycastTarget = true;
                mapa.gameObject.AddComponent<UiKlikPunkt>().Klik = q => KlikStartu(UlamekPrzy(q));
                mapa.gameObject.AddComponent<MenuNoweHover>();
            }

            Image skad = MenuNowe.Prost(srodek, "SkadStart", xPanel, OY, wPanel, 156f, MenuNowe.Panel, false);
            MenuNowe.Prost(skad.transform, "Lewa", 0f, 0f, 4f, 156f, MenuNowe.Lim, false);
            MenuNowe.Ikona(skad.transform, "start", 18f, 14f, 18f, MenuNowe.Lim);
            MenuNowe.Napis(skad.transform, "N", "SKĄD START", 44f, PionOdstep, 200f, 22f, 13f, MenuNowe.Jasny, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft, false).characterSpacing = 2f;
            // The km figure shows 0 whenever the start is not shown, matching the marker drawn at
            // the route's beginning.
            MenuNowe.Napis(skad.transform, "Km", "km " + Km(startPokaz ? stM : 0f), 18f, 36f, 228f, 44f, 34f, MenuNowe.Lim, MenuNowe.Gruby, TextAlignmentOptions.MidlineLeft, false);
            MenuNowe.Napis(skad.transform, "Tryb", TrybStartu(), 18f, 80f, 228f, 20f, 13f, MenuNowe.Jasny, MenuNowe.Gruby, TextAlignmentOptions.MidlineLeft, false);
            if (Widoczna("start"))
            {
                MenuNowe.Guzik(skad.transform, "Zmien", "ZMIEŃ START", 18f, 108f, 150f, 36f, MenuNowe.Niebieski, Color.white, PionOdstep,
                    new UnityAction(() =>
                    {
                        okno = "start";
                        Odswiez();
                    }), 8f);
            }

            // The segment panel starts 168 px down, which is the 156 px start panel plus a 12 px
            // gap.
            Image odcinki = MenuNowe.Prost(srodek, "Odcinki", xPanel, OY + 168f, wPanel, 268f, MenuNowe.Panel, false);
            MenuNowe.Prost(odcinki.transform, "Lewa", 0f, 0f, 4f, 268f, MenuNowe.Odcinek, false);
            MenuNowe.Ikona(odcinki.transform, "segs", 18f, 14f, 18f, MenuNowe.Odcinek);
            MenuNowe.Napis(odcinki.transform, "N", "ODCINKI NA CZAS", 44f, PionOdstep, 204f, 22f, 13f, MenuNowe.Jasny, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft, false).characterSpacing = 2f;
            float wy = 44f;
            if (st.SegsOff)
            {
                MenuNowe.Napis(odcinki.transform, "Wyl", "Wyłączone na tę jazdę", 18f, wy, 228f, 22f, 14f, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.MidlineLeft, false);
            }
            else if (segs.Count == 0)
            {
                // With no segments, the message depends on whether the route counts a lap instead.
                MenuNowe.Napis(odcinki.transform, "Brak", segLap ? "Na tej trasie liczy się okrążenie." : "Na tej trasie nie ma jeszcze odcinków.",
                    18f, wy, 228f, 40f, 14f, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.TopLeft, true);
            }
            else
            {
                // At most four rows of 43 px are listed. With six segments, four are shown plus "i
                // jeszcze 2".
                int pokaz = Mathf.Min(segs.Count, 4);
                for (int i = 0; i < pokaz; i++)
                {
                    SegDto s = segs[i];
                    MenuNowe.Prost(odcinki.transform, "Pasek" + i.ToString(), 18f, wy + 2f, 3f, 34f, MenuNowe.Odcinek, false);
                    MenuNowe.Napis(odcinki.transform, "On" + i.ToString(), SegName(s), 30f, wy, 214f, 20f, 14.5f, MenuNowe.Tekst, MenuNowe.Gruby, TextAlignmentOptions.MidlineLeft, false)
                        .gameObject.AddComponent<JezykBez>();
                    MenuNowe.Napis(odcinki.transform, "Op" + i.ToString(), TypOdcinka(s) + " · " + Pl1(KmOdcinka(s)) + " km",
                        30f, wy + 19f, 214f, 18f, PionOdstep, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.MidlineLeft, false);
                    wy += 43f;
                }
                if (segs.Count > pokaz)
                {
                    MenuNowe.Napis(odcinki.transform, "Wiecej", "i jeszcze " + (segs.Count - pokaz).ToString(),
                        30f, wy - 4f, 214f, 16f, PionOdstep, MenuNowe.Podpis, MenuNowe.Tekstowy, TextAlignmentOptions.MidlineLeft, false);
                }
            }

            SegmentsClient klient = SegmentsBootstrap.Client;
            // The rankings button appears only when the screen and client exist and the client
            // reports a non-zero count for this route.
            bool rankingi = SegmentsBootstrap.Screen != null && klient != null && klient.CountFor(RouteId()) != 0;
            // With rankings, the change button narrows to 140 px. The rankings button is then
            // placed 146 px further right, or at 14 if the segments window is hidden.
            float gx = rankingi ? 14f : 18f;
            if (Widoczna("segs"))
            {
                MenuNowe.Guzik(odcinki.transform, "Zmien", "ZMIEŃ ODCINKI", gx, 222f, rankingi ? 140f : 166f, 36f, MenuNowe.Niebieski, Color.white,
                    rankingi ? 11f : PionOdstep,
                    new UnityAction(() =>
                    {
                        okno = "segs";
                        Odswiez();
                    }), 8f);
                gx += 146f;
            }
            if (rankingi)
            {
                MenuNowe.Guzik(odcinki.transform, "Rankingi", "RANKINGI", gx, 222f, 92f, 36f, MenuNowe.Oliwka, Color.white, 11f,
                    new UnityAction(() =>
                    {
                        // The screen and entry are read again at click time, and the click does
                        // nothing if either is missing.
                        SegmentsScreen ekran = SegmentsBootstrap.Screen;
                        if (ekran != null && wpis != null)
                            ekran.Open(RouteId(), TytulTrasy(wpis));
                    }), 8f);
            }

            // Pointing mode has its own highlighted hint. Otherwise a hint appears only while the
            // start can be set.
            string podpowiedz = wskazuje ? "Kliknij miejsce na mapie albo na profilu."
                : startPokaz ? "Kliknij mapę albo profil, żeby ustawić start w tym miejscu." : "";
            if (podpowiedz.Length > 0)
            {
                MenuNowe.Napis(srodek, "Podpowiedz", podpowiedz, xPanel, OY + 448f, wPanel, 44f, 14.5f,
                    wskazuje ? MenuNowe.Lim : MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.TopLeft, true);
            }
        }

        void BudujProfil()
        {
            // Draws the profile in a full-width strip 212 px high, starting at y 778 below the map
            // and panels.
            BudujProfil(srodek, OX, 778f, OW, 212f);
        }
    }
}
