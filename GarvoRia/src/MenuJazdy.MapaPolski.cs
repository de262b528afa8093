/*
 * Builds the route map overlay and positions its pieces, and holds the static entry points that
 * open, close and start the ride menu. PrzebudujMape recreates the dots, people-count pills, the
 * selected route's callout and the route labels, then calls UkladMapy. UkladMapy places them using
 * the shared mapaZaj list of occupied rectangles, filled in a fixed order: zoom control, legend,
 * dots, pills, callout, labels. Anything placed earlier blocks what comes later. Clicks and zoom
 * work in the map's own coordinates. Open, Pokaz and Go carry the menu from route lookup through
 * option loading to handing the chosen options to MainMenuController.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using GarvoRia.Core;

namespace GarvoRia
{
    public partial class MenuJazdy : MonoBehaviour
    {
        private void PrzebudujMape()
        {
            if(mapaW == null) return;
            // While the map is hidden the rebuild is only flagged; PokazMapePolski runs it once
            // the map is shown again.
            if(!mapaW.gameObject.activeInHierarchy) { mapaZalegla = true; return; }
            mapaZalegla = false;
            UkW u = U;
            OznaczWidoczne(null);
            string wybranyId = wpis != null ? wpis.routeId : "";
            // Dot radius is half of u.pr, so u.pr acts as the dot diameter.
            float promien = u.pr * 0.5f;
            mapaW.kropki.Clear();
            Poz wybranaPoz = null;
            // Najpierw przygaszone, potem widoczne — widoczne rysują się na wierzchu.
            for(int faza = 0; faza < 2; faza++)
            {
                // The selected route is skipped in both passes and added after the loop, so its
                // dot is drawn above every other dot.
                foreach(Poz p in poz)
                {
                    if(p.e.routeId == wybranyId) wybranaPoz = p;
                    else if(p.widoczna == (faza == 1))
                        mapaW.kropki.Add(new TrasyMapaPolska.Kropka { x = p.mx, y = p.my, r = promien,
                                                                      kolor = KolorRodzaju(p.rodzaj),
                                                                      przygaszona = !p.widoczna });
                }
            }
            // The callout goes to pelnaWyb only when a selected dot exists, and otherwise to the
            // selected dot. This route's visibility decides both whether the selected dot is
            // dimmed and whether a callout is created.
            Poz dym = pelnaWyb != null && wybranaPoz != null ? pelnaWyb : wybranaPoz;
            if(wybranaPoz != null)
                mapaW.kropki.Add(new TrasyMapaPolska.Kropka { x = wybranaPoz.mx, y = wybranaPoz.my, r = promien,
                                                              kolor = KolorRodzaju(wybranaPoz.rodzaj),
                                                              wybrana = true, przygaszona = !dym.widoczna });
            // The dot list was changed in place, so the graphic has to be told to rebuild its
            // mesh.
            mapaW.SetVerticesDirty();
            // Every overlay from the previous rebuild is destroyed and its list emptied before new
            // ones are created, so stale pills or labels cannot survive.
            Wyczysc(mapaWarstwa);
            mapaIle.Clear();
            mapaEtk.Clear();
            mapaDym = null;
            foreach(Poz p in poz)
            {
                if(!p.widoczna) continue;
                // Only routes that pass the filter and have at least one person get a pill.
                int osoby = RoutePresence.NaSwiezo(p.e.routeId);
                if(osoby <= 0) continue;
                // The pill's width comes from its size after creation, while its height is fixed
                // at u.ir; UkladMapy uses both for overlap tests.
                RectTransform rt = Pigulka(mapaWarstwa, "Osoby_" + p.e.routeId, 0f, 0f, u.ir, u.irf, osoby, 5f, 2.5f);
                mapaIle.Add(new Nakladka { p = p, rt = rt, w = rt.sizeDelta.x, h = u.ir });
            }
            if(dym != null && dym.widoczna) mapaDym = Dymek(dym);
            if(u.etykiety)
            {
                // The selected route is left out because it gets the callout instead of a label.
                List<Poz> doPodpisu = new List<Poz>();
                foreach(Poz p in poz)
                    if(p.widoczna && p.e.routeId != wybranyId) doPodpisu.Add(p);
                // Trasy z osobami na nich dostają podpis pierwsze.
                doPodpisu.Sort((a, b) =>
                {
                    int osobyA = RoutePresence.NaSwiezo(a.e.routeId) > 0 ? 1 : 0;
                    int osobyB = RoutePresence.NaSwiezo(b.e.routeId) > 0 ? 1 : 0;
                    if(osobyA == osobyB) return a.kolejnosc.CompareTo(b.kolejnosc);
                    return osobyB - osobyA;
                });
                foreach(Poz p in doPodpisu) mapaEtk.Add(Etykieta(p));
            }
            // Auto-pan happens only when the selection changed since the last rebuild and the map
            // is zoomed in. If the selected point falls outside the usable band (left/right edges,
            // below u.gora, above the legend), the view slides to it at the same zoom.
            if(wybranaPoz != null && wybranyId != mapaWybOst && mapaW.ZoomCel > 1.01f)
            {
                Vector2 pkt = PunktMapy(wybranaPoz);
                if(pkt.x < 0f || pkt.x > u.mapa.width || pkt.y < u.gora || pkt.y > u.mapa.height - u.legH)
                    mapaW.Animuj(mapaW.ZoomCel, new Vector2(wybranaPoz.mx, wybranaPoz.my), 0.22f);
            }
            // Remembered so later rebuilds for the same selection do not pan again.
            mapaWybOst = wybranyId;
            UkladMapy();
        }

        /// <summary>
        /// Builds the clickable callout: an upper-cased title over a line giving place, kilometres
        /// and, when enabled, a presence note. The background starts at 40×40 and is resized to the
        /// text. Width is 15 px padding on each side plus the wider line. Height is 11 top + title
        /// + 3 gap + description + PionOdstep. Example: df 20 and dsf 14 give line heights
        /// ceil(26)=26 and ceil(18.2)=19, so 59 + PionOdstep.
        /// </summary>
        private Nakladka Dymek(Poz p)
        {
            UkW u = U;
            string tytul = TytulPoz(p).ToUpperInvariant();
            int osoby = OsobyPoz(p);
            string opis = Miejsce(p.e, p.tytul) + " · " + Jezyk.Liczba(p.e.km, "0.0") + " km" +
                          (u.dymOsoby && osoby > 0 ? " · " + Jezyk.T(RoutePresence.Dopisek(osoby)) : "");
            Image tlo = MenuNowe.Prost(mapaWarstwa, "Dymek", 0f, 0f, 40f, 40f, DymTlo, true);
            MenuNowe.Obwodka(tlo.transform, MenuNowe.Niebieski, 2f);
            float wysTytulu = Mathf.Ceil(u.df * 1.3f);
            float wysOpisu = Mathf.Ceil(u.dsf * 1.3f);
            TMP_Text napisTytul = NapisW(tlo.transform, "N", tytul, 15f, wysTytulu, u.df, MenuNowe.Tekst, true, 0f, true, null, 11f);
            // The y offset 11 + wysTytulu + 3 puts the description directly under the title with a
            // 3 px gap.
            TMP_Text napisOpis = NapisW(tlo.transform, "P", opis, 15f, wysOpisu, u.dsf, MenuNowe.Tekst2, false, 0f, true, null,
                                        11f + wysTytulu + 3f);
            float szer = 15f + Mathf.Max(napisTytul.rectTransform.sizeDelta.x, napisOpis.rectTransform.sizeDelta.x) + 15f;
            float wys = 11f + wysTytulu + 3f + wysOpisu + PionOdstep;
            tlo.rectTransform.sizeDelta = new Vector2(szer, wys);
            MenuNowe.Klik(tlo, new UnityAction(PokazTrase)).jasnosc = 1.15f;
            return new Nakladka { p = p, rt = tlo.rectTransform, w = szer, h = wys };
        }

        /// <summary>
        /// Builds a label pill with an optional logo and the upper-cased place name. A virtual
        /// route without a real map location uses its title instead. Width is accumulated in x: 7
        /// px left pad, logo plus a 7 px gap, text, then 8 px right pad.
        /// </summary>
        private Nakladka Etykieta(Poz p)
        {
            UkW u = U;
            string tekst = (p.rodzaj == RodzajTrasy.Wirtualna && !TrasyMapaLogika.MaMiejsce(p.e.lat, p.e.lon)
                            ? p.tytul : Miejsce(p.e, p.tytul)).ToUpperInvariant();
            Sprite logo = LogoTrasy(p.e);
            // With a logo the pill is u.eh tall, otherwise the rounded font size; either way 8 px
            // is added for padding.
            float wys = (logo != null ? u.eh : Mathf.Round(u.ef)) + 8f;
            Image tlo = MenuNowe.Prost(mapaWarstwa, "Podpis_" + p.e.routeId, 0f, 0f, 40f, wys, EtkTlo, false);
            float x = 7f;
            if(logo != null)
            {
                // The logo keeps its aspect ratio at height u.eh, and is shrunk to width u.ew when
                // wider. Example: a 200×50 sprite with eh 20 gives ratio 4 and width 80; with ew
                // 60 it becomes 60×15. The Max guards keep a zero dimension from dividing by zero.
                float proporcja = logo.rect.width / Mathf.Max(1f, logo.rect.height);
                float logoH = u.eh;
                float logoW = logoH * proporcja;
                if(logoW > u.ew)
                {
                    logoW = u.ew;
                    logoH = logoW / Mathf.Max(0.01f, proporcja);
                }
                // The logo is centred vertically inside the pill.
                Image obraz = MenuNowe.Pusty(tlo.transform, "Logo", x, (wys - logoH) * 0.5f, logoW, logoH).gameObject.AddComponent<Image>();
                obraz.sprite = logo;
                obraz.raycastTarget = false;
                x += logoW + 7f;
            }
            TMP_Text napis = NapisW(tlo.transform, "T", tekst, x, wys, u.ef, MenuNowe.Tekst, true, 5f, true, null, 0f);
            x += napis.rectTransform.sizeDelta.x + 8f;
            tlo.rectTransform.sizeDelta = new Vector2(x, wys);
            return new Nakladka { p = p, rt = tlo.rectTransform, w = x, h = wys };
        }

        /// <summary>
        /// Converts a map position into overlay layout space: x measured from the map rect's left
        /// edge, y measured downward from its top and shifted by U.gora. All layout below works in
        /// this top-left, y-down space.
        /// </summary>
        private Vector2 PunktMapy(Poz p)
        {
            Vector2 lokalny = mapaW.NaLokalne(p.mx, p.my);
            Rect r = mapaW.rectTransform.rect;
            return new Vector2(lokalny.x - r.xMin, U.gora + (r.yMax - lokalny.y));
        }

        private static void UstawNakladke(Nakladka n, float x, float y)
        {
            // Layout y grows downward, so it is negated for anchoredPosition and rounded to whole
            // pixels. The position is written only when it changes.
            Vector2 pos = new Vector2(Mathf.Round(x), -Mathf.Round(y));
            if(n.rt.anchoredPosition != pos) n.rt.anchoredPosition = pos;
        }

        private static void PokazNakladke(Nakladka n, bool on)
        {
            // The cached jest flag means SetActive is called only on a real change. Debug counters
            // read this flag.
            if(n.jest == on) return;
            n.jest = on;
            n.rt.gameObject.SetActive(on);
        }

        private static bool Nachodzi(float ax, float ay, float aw, float ah, Zaj q)
        {
            // Strict comparisons: rectangles that only share an edge do not count as overlapping.
            return ax < q.x + q.w && ax + aw > q.x && ay < q.y + q.h && ay + ah > q.y;
        }

        private static float Naklad(float ax, float ay, float aw, float ah, float bx, float by, float bw, float bh)
        {
            // Returns the intersection area. Example: (0,0,10,10) against (5,5,10,10) gives dx 5,
            // dy 5, area 25. The negated comparisons also return 0 when a value is NaN.
            float dx = Mathf.Min(ax + aw, bx + bw) - Mathf.Max(ax, bx);
            float dy = Mathf.Min(ay + ah, by + bh) - Mathf.Max(ay, by);
            if(!(dx > 0f) || !(dy > 0f)) return 0f;
            return dx * dy;
        }

        /// <summary>
        /// Places every overlay, in an order that matters because each placed item joins the
        /// occupied list. Pills are placed first, then the callout by lowest cost, then labels by
        /// first free slot. Items whose anchor point is outside the window are hidden.
        /// </summary>
        private void UkladMapy()
        {
            if(mapaW == null || mapaWarstwa == null || !mapaW.gameObject.activeInHierarchy) return;
            UkW u = U;
            float szer = u.mapa.width;
            float wys = u.mapa.height;
            float dolG = wys - u.legH;
            bool WOknie(Vector2 pkt)
            {
                return pkt.x >= 0f && pkt.x <= szer && pkt.y >= 0f && pkt.y <= dolG;
            }
            List<Zaj> zaj = mapaZaj;
            zaj.Clear();
            // The top-right corner reserved for the zoom control, with a 6 px margin, and the
            // legend strip along the bottom are the only fixed obstacles.
            zaj.Add(new Zaj { x = szer - mapaZoomW - 6f, y = 0f, w = mapaZoomW + 6f, h = mapaZoomH + 6f });
            zaj.Add(new Zaj { x = 0f, y = dolG, w = szer, h = u.legH });
            float promien = u.pr * 0.5f + 3f;
            foreach(Poz p in poz)
            {
                Vector2 pkt = PunktMapy(p);
                // Every dot, filtered or not, blocks a square of its radius plus 3 px. It is
                // tagged with its route id so the callout cost can tell dots apart and a label can
                // ignore its own dot.
                zaj.Add(new Zaj { x = pkt.x - promien, y = pkt.y - promien, w = promien * 2f, h = promien * 2f, id = p.e.routeId });
            }
            foreach(Nakladka n in mapaIle)
            {
                Vector2 pkt = PunktMapy(n.p);
                bool widac = WOknie(pkt);
                PokazNakladke(n, widac);
                if(!widac) continue;
                // A pill sits up and to the right of its dot. If that would cross the top edge it
                // moves to the dot's right side, roughly centred and clamped at y 0.
                float x = pkt.x + u.pr * 0.35f;
                float y = pkt.y - u.pr * 0.35f - u.ir;
                if(y < 0f)
                {
                    x = pkt.x + u.pr * 0.75f;
                    y = Mathf.Max(0f, pkt.y - u.ir * 0.5f);
                }
                UstawNakladke(n, x, y);
                // Pills reserve their area plus a 2 px margin.
                zaj.Add(new Zaj { x = x - 2f, y = y - 2f, w = n.w + 4f, h = n.h + 4f });
            }
            if(mapaDym != null)
            {
                Nakladka n = mapaDym;
                Vector2 pkt = PunktMapy(n.p);
                bool widac = WOknie(pkt);
                PokazNakladke(n, widac);
                if(widac)
                {
                    float dw = n.w;
                    float dh = n.h;
                    float px = pkt.x;
                    float py = pkt.y;
                    float odstep = u.pr + 14f;
                    float skos = odstep * 0.7f;
                    // Ten candidate spots: above, below, right, left, four diagonals, then farther
                    // below and above by an extra 36 px.
                    float[] kandX = { px - dw / 2f, px - dw / 2f, px + odstep, px - odstep - dw, px + skos, px - skos - dw,
                                      px + skos, px - skos - dw, px - dw / 2f, px - dw / 2f };
                    float[] kandY = { py - odstep - dh, py + odstep, py - dh / 2f, py - dh / 2f, py + skos, py + skos,
                                      py - skos - dh, py - skos - dh, py + odstep + 36f, py - odstep - dh - 36f };
                    float wolne = u.pr * 0.5f + 8f;
                    float najKoszt = float.MaxValue;
                    float najX = 0f;
                    float najY = 0f;
                    for(int i = 0; i < kandX.Length; i++)
                    {
                        // Each candidate is clamped into the window. Clamping costs 0.5 per pixel
                        // horizontally and 3 per pixel vertically, so vertical shifts are
                        // penalised more.
                        float x = Mathf.Max(0f, Mathf.Min(szer - dw, kandX[i]));
                        float y = Mathf.Max(0f, Mathf.Min(dolG - dh, kandY[i]));
                        float koszt = Mathf.Abs(x - kandX[i]) * 0.5f + Mathf.Abs(y - kandY[i]) * 3f;
                        // Covering the selected dot's own zone (radius plus 8 px) adds 1e6, making
                        // that the last resort.
                        if(Naklad(x, y, dw, dh, px - wolne, py - wolne, wolne * 2f, wolne * 2f) > 0f) koszt += 1e6f;
                        foreach(Zaj z in zaj)
                        {
                            float pole = Naklad(x, y, dw, dh, z.x, z.y, z.w, z.h);
                            if(pole <= 0f) continue;
                            // Overlapping a dot adds PodX for a filtered-in route or 120
                            // otherwise, plus half the overlap area. Overlapping an untagged
                            // obstacle (zoom control, legend, pill) adds 100000.
                            koszt += z.id != null ? (TrasaWFiltrze(z.id) ? PodX : 120f) + pole * 0.5f : 100000f;
                        }
                        // Strict less-than keeps the earliest candidate on ties, so the above
                        // position wins when costs are equal.
                        if(koszt < najKoszt)
                        {
                            najKoszt = koszt;
                            najX = x;
                            najY = y;
                        }
                    }
                    UstawNakladke(n, najX, najY);
                    zaj.Add(new Zaj { x = najX, y = najY, w = dw, h = dh });
                    // Moved last among its siblings so the callout draws over pills and labels.
                    n.rt.SetAsLastSibling();
                }
            }
            foreach(Nakladka n in mapaEtk)
            {
                Vector2 pkt = PunktMapy(n.p);
                bool postawiona = false;
                if(WOknie(pkt))
                {
                    float ew = n.w;
                    float eh = n.h;
                    float px = pkt.x;
                    float py = pkt.y;
                    float odstep = u.pr * 0.5f + 7f;
                    // Six candidates: right, left, then four diagonal corners nudged 4 px toward
                    // the dot. The first one fully inside the map that overlaps nothing except the
                    // label's own dot is taken. A label with no free slot is hidden.
                    float[] kandX = { px + odstep, px - odstep - ew, px + odstep - 4f, px + odstep - 4f,
                                      px - odstep - ew + 4f, px - odstep - ew + 4f };
                    float[] kandY = { py - eh / 2f, py - eh / 2f, py - odstep - eh + 4f, py + odstep - 4f,
                                      py - odstep - eh + 4f, py + odstep - 4f };
                    string id = n.p.e.routeId;
                    for(int i = 0; i < kandX.Length && !postawiona; i++)
                    {
                        float x = kandX[i];
                        float y = kandY[i];
                        if(x < 0f || y < 0f || x + ew > szer || y + eh > wys) continue;
                        bool wolne = true;
                        foreach(Zaj z in zaj)
                        {
                            if(z.id != id && Nachodzi(x, y, ew, eh, z))
                            {
                                wolne = false;
                                break;
                            }
                        }
                        if(!wolne) continue;
                        UstawNakladke(n, x, y);
                        zaj.Add(new Zaj { x = x, y = y, w = ew, h = eh });
                        postawiona = true;
                    }
                }
                PokazNakladke(n, postawiona);
            }
        }

        /// <summary>
        /// Reports the visibility of the first route with this id; an unknown id counts as filtered
        /// out.
        /// </summary>
        private bool TrasaWFiltrze(string routeId)
        {
            foreach(Poz p in poz)
                if(p.e.routeId == routeId) return p.widoczna;
            return false;
        }

        /// <summary>
        /// m is in map coordinates, the same space as mx/my.
        /// </summary>
        private void KlikMapyPolski(Vector2 m)
        {
            if(mapaW == null || poz.Count == 0) return;
            int ile = poz.Count;
            float[] xs = new float[ile];
            float[] ys = new float[ile];
            bool[] widoczne = new bool[ile];
            for(int i = 0; i < ile; i++)
            {
                xs[i] = poz[i].mx;
                ys[i] = poz[i].my;
                widoczne[i] = poz[i].widoczna;
            }
            // The hit radius is a fixed screen size (30 on phone, 20 otherwise) turned into map
            // units. Example: Skala 2 gives 10 map units. The Max guard avoids dividing by zero.
            float zasieg = (Tel ? 30f : 20f) / Mathf.Max(0.0001f, mapaW.Skala);
            int trafiona = TrasyMapaLogika.Najblizszy(m.x, m.y, xs, ys, widoczne, zasieg);
            // If no filtered-in route is within range, any route in range is accepted.
            if(trafiona < 0) trafiona = TrasyMapaLogika.Najblizszy(m.x, m.y, xs, ys, null, zasieg);
            if(trafiona >= 0) WybierzTrase(poz[trafiona]);
        }

        private void PrzyblizMape(float razy)
        {
            if(mapaW == null) return;
            float zoom = mapaW.ZoomCel;
            // The new zoom is clamped between TrasyMapaLogika.ZoomMin and the widget's ZoomMax.
            float nowyZoom = Mathf.Clamp(zoom * razy, TrasyMapaLogika.ZoomMin, mapaW.ZoomMax);
            Vector2 srodek = mapaW.SrodekCel;
            Poz wybrana = PozWpisu();
            // When the selected route is on screen, the target centre is recomputed from the old
            // and new zoom around its point. Otherwise the current target centre is kept.
            if(wybrana != null)
            {
                Vector2 pkt = PunktMapy(wybrana);
                if(pkt.x >= 0f && pkt.x <= U.mapa.width && pkt.y >= U.gora && pkt.y <= U.mapa.height - U.legH)
                {
                    float sx, sy;
                    TrasyMapaLogika.SrodekPoZoomie(srodek.x, srodek.y, zoom, nowyZoom, wybrana.mx, wybrana.my, out sx, out sy);
                    srodek = new Vector2(sx, sy);
                }
            }
            mapaW.Animuj(nowyZoom, srodek, 0.22f);
        }

        private void PokazMapePolski(bool on)
        {
            // Also runs a rebuild that was deferred while the map was hidden.
            if(mapaBox == null) return;
            if(mapaBox.gameObject.activeSelf != on) mapaBox.gameObject.SetActive(on);
            if(on && mapaZalegla) PrzebudujMape();
        }

        public int DebugMapaOsob { get { return mapaIle.Count; } }

        /// <summary>
        /// Counts only labels that were actually placed and shown, not all labels created.
        /// </summary>
        public int DebugMapaPodpisow
        {
            get
            {
                int ile = 0;
                foreach(Nakladka n in mapaEtk)
                    if(n.jest) ile++;
                return ile;
            }
        }

        public bool DebugMapaDymek { get { return mapaDym != null && mapaDym.jest; } }
        public TrasyMapaPolska DebugMapaPolski { get { return mapaW; } }

        public List<string> DebugTrasyWFiltrze()
        {
            List<string> ids = new List<string>();
            foreach(Poz p in poz)
                if(p.widoczna) ids.Add(p.e.routeId);
            return ids;
        }

        /// <summary>
        /// Returns false when the map is inactive, the id is unknown, or the point lies within 6 px
        /// of the usable window's edges.
        /// </summary>
        public bool DebugPunktTrasy(string id, out Vector2 ekran)
        {
            ekran = Vector2.zero;
            if(mapaW == null || !mapaW.gameObject.activeInHierarchy) return false;
            Poz trasa = null;
            foreach(Poz p in poz)
            {
                if(p.e.routeId == id)
                {
                    trasa = p;
                    break;
                }
            }
            if(trasa == null) return false;
            UkW u = U;
            Vector2 pkt = PunktMapy(trasa);
            if(pkt.x < 6f || pkt.x > u.mapa.width - 6f || pkt.y < u.gora + 6f || pkt.y > u.mapa.height - u.legH - 6f) return false;
            Canvas root = mapaW.canvas != null ? mapaW.canvas.rootCanvas : null;
            // An overlay canvas needs a null camera for RectTransformUtility.WorldToScreenPoint;
            // other render modes use the root canvas's camera.
            Camera cam = root != null && root.renderMode != RenderMode.ScreenSpaceOverlay ? root.worldCamera : null;
            ekran = RectTransformUtility.WorldToScreenPoint(cam, mapaW.rectTransform.TransformPoint(mapaW.NaLokalne(trasa.mx, trasa.my)));
            return true;
        }

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points to this instance.
        /// </summary>
        public static MenuJazdy Current { get; private set; }

        public static bool AnyOpen
        {
            get { return Current != null && Current.canvas != null && Current.canvas.gameObject.activeSelf; }
        }

        /// <summary>
        /// The menu applies only when the new menus are active, the bypass is off (or
        /// DebugBezBypass overrides it), running is enabled when in the running discipline, and no
        /// event run is armed.
        /// </summary>
        public static bool Dotyczy
        {
            get
            {
                return MenuNowe.Aktywne && (DebugBezBypass || !RideOptionsScreen.Bypass) &&
                       (!DyscyplinaGry.Bieganie || BiegWlaczony) && !EventRun.Armed;
            }
        }

        /// <summary>
        /// biegStan below zero means not yet read. The setting is read once and cached as 1 or 0.
        /// </summary>
        public static bool BiegWlaczony
        {
            get
            {
                if(biegStan < 0) biegStan = CzytajBieg() ? 1 : 0;
                return biegStan == 1;
            }
        }

        /// <summary>
        /// A command-line flag wins: the value after it disables the feature when it is "off" or
        /// "0". The loop stops before the last argument, so a trailing flag without a value is
        /// ignored. Otherwise a file containing "0" disables it. Everything else, including a read
        /// error, leaves it enabled.
        /// </summary>
        private static bool CzytajBieg()
        {
            try
            {
                string[] args = Environment.GetCommandLineArgs();
                for(int i = 0; i < args.Length - 1; i++)
                {
                    if(args[i] == "-garvoria-menu2bieg")
                        return args[i + 1] != "off" && args[i + 1] != "0";
                }
                string plik = System.IO.Path.Combine(BramevelPlatforma.Dane, "menu2bieg.txt");
                if(File.Exists(plik)) return File.ReadAllText(plik).Trim() != "0";
            }
            catch(Exception e)
            {
                Debug.LogWarning("[menu2] menu jazdy w biegu: " + e.Message);
            }
            return true;
        }

        public static string NazwaPrzelozen(int krok)
        {
            // The step is clamped first; steps 1 to 3 get named setups, and any other result falls
            // back to the classic name.
            switch(Gears.ClampGearStepLevel(krok))
            {
                case 1: return "54T · 11-23";
                case 2: return "52/36T · 11-30";
                case 3: return "40T · 10-44";
                default: return "KLASYCZNE";
            }
        }

        public static string NazwaManetek(int poziom)
        {
            // 2 or more is fast, 1 is standard, and 0 or negative is slow.
            if(poziom >= 2) return "SZYBKIE";
            return poziom == 1 ? "STANDARDOWE" : "WOLNE";
        }

        public static string TytulTrasy(RouteEntry e)
        {
            if(e == null) return "";
            return TrasyMapaLogika.Tytul(e.cycle, e.name, RouteBrowser.FolderZbiorczy(e.cycle));
        }

        /// <summary>
        /// Prefers the catalog on the route manager's own object, otherwise any catalog in the
        /// scene including inactive ones.
        /// </summary>
        private static RouteCatalog Katalog(RouteManager rm)
        {
            if(rm == null) return null;
            RouteCatalog katalog = rm.GetComponent<RouteCatalog>();
            if(katalog != null) return katalog;
            return FindFirstObjectByType<RouteCatalog>(FindObjectsInactive.Include);
        }

        // Rzeczywista trasa bieżącego menu głównego — ta, którą wskazuje
        // MainMenuController, a nie pierwsza w katalogu.
        public static RouteEntry TrasaUstawiona(MainMenuController m)
        {
            RouteManager rm = m != null ? m.routeManager : null;
            RouteCatalog katalog = Katalog(rm);
            if(katalog == null || katalog.entries == null) return null;
            // Id kandydata, ale tylko gdy zgadza się z zaznaczonym numerem.
            if(kandydat.Length > 0 && kandydatPrzy == rm.Selected)
            {
                foreach(RouteEntry e in katalog.entries)
                    if(e != null && e.routeIndex >= 0 && e.routeId == kandydat && !RouteGate.IsDisabled(e.routeId)) return e;
            }
            // Fallback: the first entry whose routeIndex matches the manager's selected index.
            foreach(RouteEntry e in katalog.entries)
                if(e != null && e.routeIndex == rm.Selected) return e;
            return null;
        }

        private void Awake()
        {
            Current = this;
        }

        private void OnDestroy()
        {
            if(Current == this) Current = null;
        }

        public static void Open(MainMenuController m)
        {
            // The component is created on a persistent object on first use. AddComponent runs
            // Awake right away, so Current is set before the next line.
            if(Current == null)
            {
                GameObject go = new GameObject("MenuJazdy");
                DontDestroyOnLoad(go);
                go.AddComponent<MenuJazdy>();
            }
            Current.menu = m;
            try
            {
                MenuNowe.ProbaAwarii("jazda");
                Current.Pokaz();
            }
            catch(Exception e)
            {
                // If showing fails, the instance is kept aside, the failure is reported, the menu
                // object is destroyed and the main menu falls back to free ride.
                MenuJazdy ekran = Current;
                MenuNowe.WylaczPoAwarii("menu jazdy", e);
                if(ekran != null) Destroy(ekran.gameObject);
                if(m != null) m.UiFreeRide();
            }
        }

        public static void CloseIfOpen()
        {
            if(AnyOpen) Current.Hide();
        }

        public void Cancel()
        {
            // A workout is disarmed only if it was armed inside this menu (not active on entry)
            // and is not an FTP test.
            if(!treningNaWejsciu && WorkoutRun.Active && !Ftp) WorkoutRun.Disarm();
            Hide();
            Debug.Log("[menu2] menu jazdy: WSTECZ");
            if(menu != null) menu.RideOptionsCancel();
        }

        public void EscapeStep()
        {
            // Each press closes one layer: the expanded section, then the open window on page 1,
            // then the route view back to the list, and only then the whole menu.
            if(rozw.Length > 0)
            {
                rozw = "";
                Odswiez();
                return;
            }
            if(strona == 1 && okno.Length > 0)
            {
                okno = "";
                wskazuje = false;
                Odswiez();
                return;
            }
            if(strona == 1 && widokTrasy && wpis != null)
            {
                WrocDoListy();
                return;
            }
            Cancel();
        }

        private void Pokaz()
        {
            bieg = DyscyplinaGry.Bieganie;
            // Routes are gathered before TrasaUstawiona so the preselected entry can be found
            // among them.
            ZbierzTrasy();
            wpis = TrasaUstawiona(menu);
            pelnaWyb = null;
            PrzywrocPelna();
            // Running always starts from standard options; riding restores options remembered for
            // this route, with CdA forced to the standard value when that option is off.
            st = bieg ? RideOpts.Standard() : RideOptions.LoadRemembered(RouteId());
            if(Cfg.ro_cda_on == 0) st.Cda = RideOpts.StdCda;
            KilkaZeStanu();
            kilkaCzeka.Clear();
            // Recorded so Cancel knows whether a workout predates the menu.
            treningNaWejsciu = WorkoutRun.Active;
            TreningiOdswiez();
            RideOptsCfg cfg = Cfg;
            // The ghost list is requested only for rides with both bots and ghosts enabled.
            if(!bieg && cfg.ro_bots_on != 0 && cfg.ro_ghost_on != 0) RideGhosts.RequestList(Bridge, RouteId());
            InitStart();
            LoadSegs();
            // Running opens straight on page 1; riding opens on page 0.
            strona = bieg ? 1 : 0;
            okno = "";
            wskazuje = false;
            rozw = "";
            widokTrasy = false;
            Przebuduj();
            MenuNowePrzejscie.Wejscie(rama, true);
            Debug.Log("[menu2] menu jazdy (" + ModeChip() + ", trasa " + RouteId() +
                      (pelnaWyb != null ? ", " + pelnaWyb.Id : "") + "): " + st.ToString() +
                      (StartShown ? " · start " + StartLabel() : ""));
        }

        private void Przebuduj()
        {
            if(canvas != null)
            {
                GarageController.MenuJazdyPodglad(null);
                Destroy(canvas.gameObject);
                canvas = null;
            }
            Build();
            canvas.gameObject.SetActive(true);
            sygR = sygT = sygSrodek = sygLista = sygMapa = sygRozw = sygPion = sygDolPion = "";
            Odswiez();
        }

        private void Hide()
        {
            // Powrot runs only when the menu was actually visible. The workout event handler is
            // also detached so a hidden menu stops receiving updates.
            if(canvas != null && canvas.gameObject.activeSelf) MenuGlowne2.Powrot();
            if(canvas != null) canvas.gameObject.SetActive(false);
            if(wkBridge != null)
            {
                wkBridge.OnWpWorkouts -= OnWpWorkouts;
                wkBridge = null;
            }
            GarageController.MenuJazdyPodglad(null);
            podgladJest = false;
        }

        private void KilkaZeStanu()
        {
            kilkaOn = st.NaKilkuTrasach;
            kilkaLista.Clear();
            if(st.Trasy != null)
                for(int i = 1; i < st.Trasy.Length; i++) kilkaLista.Add(st.Trasy[i]);
        }

        /// <summary>
        /// Three paths: a pelnaWyb selection is started through GoPelna, running starts with
        /// standard options, and a normal ride builds options from the menu state. Each path hides
        /// the menu before handing off.
        /// </summary>
        private void Go()
        {
            if(wpis == null) return;
            if(pelnaWyb != null)
            {
                RideOptsState pelnaSt;
                int pelnaIdx;
                if(!GoPelna(out pelnaSt, out pelnaIdx)) return;
                Hide();
                if(menu != null) menu.MenuJazdyGo(pelnaSt, pelnaIdx);
                return;
            }
            if(bieg)
            {
                int idx = wpis.routeIndex;
                Debug.Log("[menu2] menu jazdy: BIEGNIJ, trasa " + wpis.routeId + " (#" + idx.ToString() + ")");
                Hide();
                if(menu != null) menu.MenuJazdyGo(RideOpts.Standard(), idx);
                return;
            }
            RideOptsCfg cfg = Cfg;
            if(cfg.ro_cda_on == 0) st.Cda = RideOpts.StdCda;
            st.Trasy = KilkaPlan();
            // The clamped options are what gets remembered for the route; the ride is then derived
            // from that copy.
            RideOptsState zapis = RideOpts.Clamp(st, cfg);
            RideOptions.Remember(zapis, RouteId());
            if(zapis.EffectiveBots == RideBots.Ghost) RideGhosts.RequestTrack(Bridge, zapis.GhostRide, null);
            // Panel options are stripped unless PanelOk, and an FTP test always rides in ERG.
            RideOptsState jazda = PanelOk ? zapis : RideOpts.WithoutPanelOpts(zapis);
            if(Ftp) jazda.Erg = true;
            // A start offset applies only when the start control is shown, valid and at least 1 m;
            // otherwise the ride starts at 0 with the default start mode.
            bool zeStartu = StartShown && StartOk && stM >= 1f;
            jazda.StartM = zeStartu ? stM : 0f;
            jazda.StartMode = zeStartu ? stMode : default(RideStartMode);
            // Multi-route plans are dropped when that section is hidden or invalid.
            if(!Widoczna("kilka") || !KilkaOk) jazda.Trasy = null;
            int routeIndex = wpis.routeIndex;
            Debug.Log("[menu2] menu jazdy: JEDŹ, trasa " + wpis.routeId + " (#" + routeIndex.ToString() + ")");
            Hide();
            if(menu != null) menu.MenuJazdyGo(jazda, routeIndex);
        }

        private void Defaults()
        {
            st = RideOptions.Defaults();
            kilkaOn = false;
            kilkaLista.Clear();
            kilkaCzeka.Clear();
            InitStart();
            Odswiez();
        }

        /// <summary>
        /// An active workout that is not an FTP test.
        /// </summary>
        private bool Workout { get { return WorkoutRun.Active && !FtpTestRun.Active; } }
        private bool Ftp { get { return FtpTestRun.Active; } }
    }
}
