/*
 * Builds and lays out the route map overlay and the side list for one partial class. ZbudujPiny
 * recreates dots, labels, the selection ring, pulse and tooltip, then hooks PoZmianieWidoku to the
 * map so every pan or zoom runs UlozMape. UlozMape spreads overlapping dots, draws connectors to
 * their true positions, places the tooltip and then the labels so that they avoid each other and
 * fixed areas. OdswiezMape dims filtered-out dots and brings the selected one to the front before
 * calling UlozMape. ZbudujListe recomputes each route's visibility flag from the filters, which
 * the map drawing reads next time it refreshes.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using GarvoRia.Core;
using GarvoRia.Events;

namespace GarvoRia
{
    public partial class TrasyMapa : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds every map object from the current poz list, so it must run again whenever poz
        /// changes, because UlozMape refuses to lay out when the per-route arrays do not match
        /// poz.Count.
        /// </summary>
        void ZbudujPiny()
        {
            // Without a map there is nothing to attach the dots to, so the previous objects are
            // left in place.
            if (mapa == null) return;
            foreach (var kv in piny) if (kv.Value != null) Destroy(kv.Value.gameObject);
            piny.Clear(); pinyGracze.Clear();
            foreach (var kv in etykiety) if (kv.Value != null && kv.Value.rt != null) Destroy(kv.Value.rt.gameObject);
            etykiety.Clear();
            // Detaching the callback stops the UstawWidok call below from running a layout before
            // the new arrays exist.
            mapa.Widok = null;   // miejsca skaczą, piny same przeliczą widok przy nowym odświeżeniu
            // Rozmiar pinezki spięty ze skalą mapy — margines mapy rośnie razem z promieniem pinezki.
            var rect = mapaRt.rect;
            mapaM = 18f; float odsK = 12f;

            // Scale depends on the margin and the margin depends on the pin radius in map units,
            // so three rounds approximate a fixed point. For example, if the scale comes out at 1
            // and R.pin is 12, odsK is 12 and the margin stays at its 18 floor.
            for (int k = 0; k < 3; k++)
            {
                float sk = TrasyMapaPolska.SkalaDla(rect.width, rect.height, mapaM);
                odsK = R.pin / sk;
                mapaM = Mathf.Max(18f, odsK + 6f);
            }
            mapa.margines = mapaM;
            // Island size factor follows the pin radius in map units: odsK 12 gives 1, and 24 or
            // more is capped at 1.8.
            wyspaKk = Mathf.Clamp(odsK / 12f, 1f, 1.8f);
            // A zoom saved by PoZmianieWidoku is restored so that a rebuild does not reset the
            // user's view.
            if (maWidok) mapa.UstawWidok(widokZoom, widokSrodek);
            // pinR is the pin radius in map units, used for hit testing and spreading.
            pinR = R.pin / mapa.Skala;

            int n = poz.Count;
            bool mamySlowacje = false, mamySwiat = false;
            for (int i = 0; i < n; i++)
            {
                var p = poz[i];
                // A world route without a real location triggers the fictional-world caption.
                if (p.rodzaj == RodzajTrasy.Swiatowa && !TrasyMapaLogika.MaMiejsce(p.e.lat, p.e.lon)) mamySwiat = true;
                string nrm = TrasyMapaLogika.Norm(p.e.region);
                if (nrm.Contains("slowacja") || nrm.Contains("orawa")) mamySlowacje = true;
                // Dots ignore raycasts; clicks are resolved geometrically by KlikMapy instead.
                var kropka = EventUi.Rect("Punkt_" + p.e.routeId, mapaRt).gameObject.AddComponent<UiKropka>();
                kropka.raycastTarget = false;
                kropka.color = Kolor(p.rodzaj);
                kropka.ring = HudSkin.Navy;
                kropka.ringW = Mathf.Max(1.5f, R.pin * 0.27f);
                piny[p.idx] = kropka;

                // Znacznik uczestników na żywo — drugi pierścień wokół kropki.
                UiKropka gKrop; TMP_Text gTxt;
                // The player badge sits near the dot's upper-right corner, with diameter 1.7 pin
                // radii and a font size of at least 8.
                ZnaczekGraczy(kropka.rectTransform,
                    new Vector2(0.95f, 0.95f), Vector2.zero,
                    Mathf.Round(R.pin * 1.7f), Mathf.Max(8f, R.pin * 1f), out gKrop, out gTxt);
                pinyGracze[p.idx] = (gKrop, gTxt);
            }
            // The world caption is skipped in short mode even when such routes exist.
            napisWyspa = mamySwiat && !krotki ? NapisMapy("ŚWIAT FIKCYJNY", TextAlignmentOptions.Top) : null;
            napisSlowacja = mamySlowacje ? NapisMapy("SŁOWACJA", TextAlignmentOptions.BottomRight) : null;
            // Labels are created after all dots, so as later siblings they draw above them.
            for (int i = 0; i < n; i++) etykiety[poz[i].idx] = NowaEtykieta(poz[i]);
            // All per-route layout arrays share the index i of poz, not the route's idx.
            uX = new float[n]; uY = new float[n]; sX = new float[n]; sY = new float[n];
            eW = new float[n]; eH = new float[n]; etX = new float[n]; etY = new float[n];
            // etStrona of -1 means no label side was chosen, and that label stays hidden.
            etStrona = new int[n]; etKol = new int[n]; etAkt = new bool[n]; etWid = new bool[n];
            int ke = 0;
            // etKol lists the routes with a logo first, then those without, keeping poz order
            // inside each group; this is the order handed to the label placer.
            for (int i = 0; i < n; i++) { etStrona[i] = -1; if (poz[i].logo != null) etKol[ke++] = i; }
            for (int i = 0; i < n; i++) if (poz[i].logo == null) etKol[ke++] = i;

            obwodka = EventUi.Rect("Obwodka", mapaRt).gameObject.AddComponent<UiKropka>();
            obwodka.raycastTarget = false;
            // Touch screens get a slightly thicker selection ring.
            obwodka.color = Color.clear; obwodka.ring = HudSkin.Lime; obwodka.ringW = dotyk ? 3f : 2.5f;
            puls = EventUi.Rect("Puls", mapaRt).gameObject.AddComponent<UiKropka>();
            puls.raycastTarget = false;
            puls.color = Color.clear; puls.ring = HudSkin.Lime; puls.ringW = ZoomPodpisowMalejMapy;
            // The pulse gets its own nested Canvas.
            puls.gameObject.AddComponent<Canvas>();
            // Obramowanie i puls startują wyłączone — rysuje je tylko wybrana pinezka.
            obwodka.gameObject.SetActive(false);
            puls.gameObject.SetActive(false);

            dymek = EventUi.Rect("Podpis", mapaRt);
            var dImg = dymek.gameObject.AddComponent<Image>();
            dImg.color = HudSkin.Lime; dImg.raycastTarget = false;
            // A navy inner fill inset by 1.5 px leaves a lime border around the tooltip.
            var dWn = EventUi.Fill(dymek, "Wnetrze", HudSkin.Navy, false).rectTransform;
            EventUi.Stretch(dWn, 1.5f, 1.5f, 1.5f, 1.5f);                 // ramka 1,5 px
            dymekLogo = EventUi.Rect("Logo", dymek).gameObject.AddComponent<Image>();
            dymekLogo.preserveAspect = true; dymekLogo.raycastTarget = false;
            dymek1 = EventUi.Text(dymek, "T1", "", R.dym1, Color.white, UiRuntimeFonts.Bold,
                TextAlignmentOptions.TopLeft, false);
            dymek2 = EventUi.Text(dymek, "T2", "", R.dym2, HudSkin.Lime, UiRuntimeFonts.Bold,
                TextAlignmentOptions.TopLeft, false);
            // Tooltip is anchored by its top-left corner so UlozMape can place it with
            // down-positive coordinates after negating y.
            dymek.anchorMin = dymek.anchorMax = new Vector2(0f, 1f);
            dymek.pivot = new Vector2(0f, 1f);
            dymek.gameObject.SetActive(false);
            // Reattached only now, once every object UlozMape touches exists.
            mapa.Widok = PoZmianieWidoku;
            OdswiezPrzyciskiMapy();
        }

        /// <summary>
        /// Creates one hidden label with an optional logo and an upper-case caption, and stores its
        /// unscaled pixel size in e.w and e.h for the label placer.
        /// </summary>
        Etyk NowaEtykieta(Poz p)
        {
            var e = new Etyk();
            e.rt = EventUi.Rect("Etykieta_" + p.e.routeId, mapaRt);
            var ram = e.rt.gameObject.AddComponent<Image>();
            ram.color = EtykRamka; ram.raycastTarget = false;
            var w = EventUi.Fill(e.rt, "Wnetrze", EtykTlo, false).rectTransform;
            EventUi.Stretch(w, 1f, 1f, 1f, 1f);                          // cienka ramka 1 px

            // pion is the horizontal padding on both ends, and odstep is the vertical padding
            // around the logo height.
            float pion = Mathf.Round(R.etF * 0.6f), odstep = Mathf.Round(R.etF * 0.36f);
            float x = pion;
            float h = R.etLogoH + 2f * odstep;
            if (p.logo != null)
            {
                // Logo is fitted to height etLogoH, then shrunk if too wide: with height 20 and a
                // 100×50 sprite (ratio 2) it is 40 wide, and with a width cap of 30 it becomes
                // 30×15.
                float ar = p.logo.rect.height > 0f ? p.logo.rect.width / p.logo.rect.height : 1f;
                float lh = R.etLogoH, lw = lh * ar;
                if (lw > R.etLogoW) { lw = R.etLogoW; lh = lw / ar; }
                var li = EventUi.Rect("Logo", e.rt).gameObject.AddComponent<Image>();
                li.sprite = p.logo; li.preserveAspect = true; li.raycastTarget = false;
                EventUi.TopLeft(li.rectTransform, x, (h - lh) * 0.5f, lw, lh);
                x += lw;
            }
            string pt = (p.podpis ?? "").ToUpperInvariant();
            if (pt.Length > 0)
            {
                // A gap separates the caption from the logo only when both are present.
                if (p.logo != null) x += Mathf.Round(R.etF * 0.55f);
                var t = EventUi.Text(e.rt, "T", pt, R.etF, HudSkin.TextHi, UiRuntimeFonts.Bold,
                    TextAlignmentOptions.MidlineLeft, false);
                t.characterSpacing = 4f;
                // Caption width is measured with the 4-unit spacing already applied, and 4 px of
                // slack is added to its rect.
                float tw = Mathf.Ceil(t.GetPreferredValues(pt, 2000f, h).x);
                EventUi.TopLeft(t.rectTransform, x, 0f, tw + 4f, h);
                x += tw;
            }
            // Total width is the padding plus logo plus gap plus text plus the closing padding,
            // rounded up.
            e.w = Mathf.Ceil(x + pion);
            e.h = Mathf.Ceil(h);
            e.rt.anchorMin = e.rt.anchorMax = new Vector2(0f, 1f);
            e.rt.pivot = new Vector2(0f, 1f);
            e.rt.sizeDelta = new Vector2(e.w, e.h);
            // Stays hidden until UlozMape assigns it a side.
            e.rt.gameObject.SetActive(false);
            return e;
        }

        // Etykieta zwiększa się przy wejściu w zoom, ale nie odjeżdża od pinezki.
        static float EtykSkala(float zoom)
        {
            // Grows logarithmically up to 30%: zoom 1 gives 1.0, zoom 2 gives 1.15, and zoom 4 or
            // more gives 1.3; zoom below 1 is treated as 1.
            return 1f + 0.30f * Mathf.Clamp01(Mathf.Log(Mathf.Max(1f, zoom)) / Mathf.Log(4f));
        }

        /// <summary>
        /// Creates a muted map caption. The pivot is the bottom-right corner for right-aligned text
        /// and the top centre otherwise, and UlozMape relies on this when it converts the caption
        /// into an occupied rectangle.
        /// </summary>
        TMP_Text NapisMapy(string s, TextAlignmentOptions wyr)
        {
            float f = dotyk ? 13f : 11f;
            var t = EventUi.Text(mapaRt, "Napis", s, f, new Color(HudSkin.Muted.r, HudSkin.Muted.g, HudSkin.Muted.b, 0.9f),
                UiRuntimeFonts.Bold, wyr, false);
            t.characterSpacing = 14f;
            float w = t.GetPreferredValues(s, 900f, f + 6f).x + 8f, h = f + 6f;
            t.rectTransform.anchorMin = t.rectTransform.anchorMax = new Vector2(0f, 1f);
            bool prawa = wyr == TextAlignmentOptions.BottomRight;
            t.rectTransform.pivot = prawa ? new Vector2(1f, 0f) : new Vector2(0.5f, 1f);
            t.rectTransform.sizeDelta = new Vector2(w, h);
            return t;
        }

        // Mapa sama zgłasza każdą zmianę widoku.
        void PoZmianieWidoku()
        {
            if (mapa == null) return;
            // Zoom and centre are saved for ZbudujPiny to restore; zoom at or below 1.001 counts
            // as no saved view.
            widokZoom = mapa.Zoom; widokSrodek = mapa.Srodek;
            maWidok = widokZoom > 1.001f;
            UlozMape();
            OdswiezPrzyciskiMapy();
        }

        // Współrzędne punktu mapy względem lewego górnego rogu mapaRt.
        Vector2 NaMapie(float mx, float my)
        {
            // x grows to the right from the left edge, and y is zero at the top edge and negative
            // below it, so callers negate y to get a down-positive value.
            var r = mapaRt.rect;
            var a = mapa.NaLokalne(mx, my);
            return new Vector2(a.x - r.xMin, a.y - r.yMax);
        }
        /// <summary>
        /// Centres rt on a map point in rect-local pixels.
        /// </summary>
        void UstawNaMapie(RectTransform rt, float mx, float my, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = NaMapie(mx, my);
            rt.sizeDelta = new Vector2(w, h);
        }

        // Kliknięcie w mapę: najpierw etykieta, potem najbliższa widoczna pinezka.
        void KlikMapy(Vector2 m)
        {
            // m is in map units, the same space as px and py.
            int n = poz.Count;
            // Etykieta bije pinezkę.
            if (mapa != null && etStrona != null && etStrona.Length == n)
            {
                var neko = NaMapie(m.x, m.y);
                // The hit test takes down-positive coordinates, hence the negated y.
                int trafiona = TrasyMapaLogika.TrafionaEtykieta(neko.x, -neko.y, etX, etY, eW, eH, etStrona);
                if (trafiona >= 0) { Wybierz(poz[trafiona].idx, true, true); return; }
            }
            var xs = new float[n]; var ys = new float[n]; var vis = new bool[n];
            for (int i = 0; i < n; i++) { xs[i] = poz[i].px; ys[i] = poz[i].py; vis[i] = poz[i].widoczna; }
            // Takes the nearest visible dot within 3.2 pin radii, measured in map units; -1 means
            // nothing was hit and the selection stays unchanged.
            int j = TrasyMapaLogika.Najblizszy(m.x, m.y, xs, ys, vis, pinR * 3.2f);
            if (j >= 0) Wybierz(poz[j].idx, true, true);
        }

        // Niewidoczne pinezki są przygaszone; wybrana idzie na wierzch razem z pierścieniem i dymkiem.
        void OdswiezMape()
        {
            if (mapa == null || obwodka == null) return;
            int sel = WybranaNaMapie;
            Poz selP = null;
            foreach (var p in poz)
            {
                UiKropka kr;
                if (!piny.TryGetValue(p.idx, out kr) || kr == null) continue;
                var kol = Kolor(p.rodzaj);
                // Filtered-out dots fade to 16% opacity, and the ring fades with them.
                kol.a = p.widoczna ? 1f : 0.16f;
                // Colours are reassigned only when they change, so the mesh is not rebuilt on
                // every refresh.
                if (kr.color != kol)
                {
                    kr.color = kol;
                    kr.ring = p.widoczna ? HudSkin.Navy : new Color(HudSkin.Navy.r, HudSkin.Navy.g, HudSkin.Navy.b, 0.16f);
                    kr.SetVerticesDirty();
                }
                // A hidden route stays selectable on the map only when WybranaNaMapie differs from
                // wybrana.
                if (p.idx == sel && (p.widoczna || sel != wybrana)) selP = p;
            }
            if (selP != null)
            {
                // Order matters: the dot, then the ring, then the tooltip are moved last so each
                // draws above the previous one.
                piny[selP.idx].transform.SetAsLastSibling();
                obwodka.transform.SetAsLastSibling();
                WypelnijDymek(selP);
                dymek.SetAsLastSibling();
            }
            UlozMape();
        }

        /// <summary>
        /// Fills the tooltip text and logo and computes its size into dymW and dymH, which UlozMape
        /// uses for placement.
        /// </summary>
        void WypelnijDymek(Poz sel)
        {
            string gdzie = !string.IsNullOrEmpty(sel.e.city) ? sel.e.city
                : TrasyMapaLogika.NazwaRodzaju(sel.rodzaj);
            // In short mode there is one line: the caption when a logo exists and the caption is
            // non-empty, otherwise the city or the route kind.
            string g1 = krotki ? (sel.logo != null && sel.podpis.Length > 0 ? sel.podpis : gdzie) : sel.tytul;
            string g2 = krotki ? "" : RouteEntry.Km(sel.e.km) + " km · " + gdzie;

            dymek1.text = g1; dymek2.text = g2;
            float w1 = dymek1.GetPreferredValues(g1, 2000f, 40f).x;
            float w2 = g2.Length > 0 ? dymek2.GetPreferredValues(g2, 2000f, 40f).x : 0f;
            // Line heights are 1.22 times the font size; the second line adds 2 px and collapses
            // to 0 when empty.
            float f1 = R.dym1 * 1.22f;
            float f2 = g2.Length > 0 ? R.dym2 * 1.22f + 2f : 0f;
            float tekstH = f1 + f2;
            float logW = 0f, logH = 0f;
            bool maLogo = sel.logo != null;
            if (maLogo)
            {
                float ar = sel.logo.rect.height > 0f ? sel.logo.rect.width / sel.logo.rect.height : 1f;
                // Logo is at least as tall as the text and 1.9 first-line font sizes, and its
                // width is capped at 6.4 of them with the height reduced to keep the aspect ratio.
                logH = Mathf.Max(tekstH, R.dym1 * 1.9f);
                logW = logH * ar;
                float maxW = R.dym1 * 6.4f;
                if (logW > maxW) { logW = maxW; logH = logW / ar; }
                dymekLogo.sprite = sel.logo;
            }
            if (dymekLogo.gameObject.activeSelf != maLogo) dymekLogo.gameObject.SetActive(maLogo);
            float wys = Mathf.Max(tekstH, logH);
            // Padding is 10 px left and right and 6 px top and bottom, with 9 px between the logo
            // and the text.
            float tx = 10f + (maLogo ? logW + 9f : 0f);
            // Text is centred vertically against the logo when the logo is taller.
            float gora = 6f + (wys - tekstH) * 0.5f;               // góra pierwszego wiersza
            float txtW = Mathf.Max(w1, w2);
            dymW = Mathf.Ceil(tx + txtW + 10f);
            dymH = Mathf.Ceil(wys + 12f);
            if (maLogo) EventUi.TopLeft(dymekLogo.rectTransform, 10f, 6f + (wys - logH) * 0.5f, logW, logH);
            EventUi.TopLeft(dymek1.rectTransform, tx, gora, txtW + 4f, f1 + 2f);
            EventUi.TopLeft(dymek2.rectTransform, tx, gora + f1 + 2f, txtW + 4f, f2);
            dymek2.gameObject.SetActive(g2.Length > 0);
            dymek.sizeDelta = new Vector2(dymW, dymH);
        }

        /// <summary>
        /// Lays out the whole map for the current view: spreads the dots, sets connectors and the
        /// island, positions the ring and tooltip, then the labels. It is called on every view
        /// change and from OdswiezMape.
        /// </summary>
        void UlozMape()
        {
            if (mapa == null || obwodka == null || etStrona == null) return;
            int n = poz.Count;
            // Arrays sized for a previous list must not be indexed, so layout waits for
            // ZbudujPiny.
            if (etStrona.Length != n) return;
            float s = mapa.Skala;      // pikseli na jednostkę mapy
            // Recomputed every time because the scale changes with zoom.
            pinR = R.pin / s;
            // Spreading always starts from the true positions, so displacement does not build up
            // across calls.
            for (int i = 0; i < n; i++) { uX[i] = poz[i].mx; uY[i] = poz[i].my; }
            var rect = mapaRt.rect;
            float odsun = 2.5f / s;
            const int ROZSUN_KR = 200;
            // Pushes dots apart to at least 2.35 pin radii within fixed map bounds widened by the
            // margin and narrowed by the radius plus a 2.5 px gap, with at most 200 iterations.
            TrasyMapaLogika.Rozsun(uX, uY, pinR * 2.35f,
                pinR + odsun - mapaM, 1010f + mapaM - pinR - odsun,
                968f + mapaM - pinR - odsun, ROZSUN_KR);
            // Connectors and the island ellipse are rebuilt from scratch on each layout.
            mapa.laczniki.Clear();
            mapa.wyspaRx = mapa.wyspaRy = 0f;
            int sel = -1;
            int selW = WybranaNaMapie;
            for (int i = 0; i < n; i++)
            {
                var p = poz[i];
                p.px = uX[i]; p.py = uY[i];
                UiKropka kr;
                if (piny.TryGetValue(p.idx, out kr) && kr != null)
                    UstawNaMapie(kr.rectTransform, p.px, p.py, 2f * R.pin, 2f * R.pin);
                // Only the first world route without a location sets the island, because a set
                // radius blocks later ones.
                if (p.rodzaj == RodzajTrasy.Swiatowa && !TrasyMapaLogika.MaMiejsce(p.e.lat, p.e.lon) && mapa.wyspaRx <= 0f)
                {
                    mapa.wyspaX = p.px; mapa.wyspaY = p.py;
                    mapa.wyspaRx = 44f * wyspaKk; mapa.wyspaRy = 24f * wyspaKk;
                }
                // A connector from the true position to the dot is drawn only for visible routes
                // moved by more than half a pin radius.
                if (p.widoczna && Mathf.Sqrt((p.px - p.mx) * (p.px - p.mx) + (p.py - p.my) * (p.py - p.my)) > pinR * 0.5f)
                    mapa.laczniki.Add(new Vector4(p.mx, p.my, p.px, p.py));
                var sp = NaMapie(p.px, p.py);
                // sX and sY are rect-local pixels with y pointing down, which the label and
                // tooltip placers expect.
                sX[i] = sp.x; sY[i] = -sp.y;
                etWid[i] = p.widoczna;
                if (p.idx == selW && (p.widoczna || selW != wybrana)) sel = i;   // schowanej mapa nie wskazuje
            }
            mapa.SetVerticesDirty();
            if (napisWyspa != null)
            {
                bool pok = mapa.wyspaRx > 0f;
                if (napisWyspa.gameObject.activeSelf != pok) napisWyspa.gameObject.SetActive(pok);
                if (pok) napisWyspa.rectTransform.anchoredPosition =
                    NaMapie(mapa.wyspaX, mapa.wyspaY + mapa.wyspaRy + 4f / s);
            }
            // The Slovakia caption is pinned to a fixed map point.
            if (napisSlowacja != null)
                napisSlowacja.rectTransform.anchoredPosition = NaMapie(470f, 966f);

            bool wyb = sel >= 0;
            // The tooltip is shown only while the selected dot lies inside the visible map rect.
            bool dym = wyb && (sX[sel] >= 0f && sX[sel] <= rect.width && sY[sel] >= 0f && sY[sel] <= rect.height);
            if (obwodka.gameObject.activeSelf != wyb) obwodka.gameObject.SetActive(wyb);
            if (puls.gameObject.activeSelf != wyb) puls.gameObject.SetActive(wyb);
            if (dymek.gameObject.activeSelf != dym) dymek.gameObject.SetActive(dym);

            // Unikaj obszaru zajętego przez dymek / podpis wyspy / SŁOWACJĘ oraz stałych obszarów.
            int stalych = zajeteStale.Count;
            // The buffer holds flat x, y, w, h quadruples: fixed areas first, then three slots for
            // the tooltip, the island caption and the Slovakia caption.
            if (zajBufor == null || zajBufor.Length != stalych + 12) zajBufor = new float[stalych + 12];
            for (int i = 0; i < stalych; i++) zajBufor[i] = zajeteStale[i];
            // Unused slots default to x and y of -9999 with zero size, an empty rectangle far
            // outside the map.
            for (int i = stalych; i < stalych + 12; i++) zajBufor[i] = (i - stalych) % 4 < 2 ? -9999f : 0f;
            if (napisWyspa != null && napisWyspa.gameObject.activeSelf)
            {
                var wp = napisWyspa.rectTransform;
                // The island caption is top-centre pivoted, so its left edge is half its width
                // left of the anchor.
                zajBufor[stalych + 4] = wp.anchoredPosition.x - wp.sizeDelta.x * 0.5f;
                zajBufor[stalych + 5] = -wp.anchoredPosition.y;
                zajBufor[stalych + 6] = wp.sizeDelta.x; zajBufor[stalych + 7] = wp.sizeDelta.y;
            }
            if (napisSlowacja != null)
            {
                var sk = napisSlowacja.rectTransform;
                // The Slovakia caption is bottom-right pivoted, so its width and height are
                // subtracted to get the top-left corner.
                zajBufor[stalych + 8] = sk.anchoredPosition.x - sk.sizeDelta.x;
                zajBufor[stalych + 9] = -sk.anchoredPosition.y - sk.sizeDelta.y;
                zajBufor[stalych + 10] = sk.sizeDelta.x; zajBufor[stalych + 11] = sk.sizeDelta.y;
            }
            if (wyb)
            {
                // Pierścień i puls otaczają kropkę wybranej trasy.
                var pw = poz[sel];
                // The ring is 1.65 and the pulse 1.20 times the dot diameter.
                UstawNaMapie(obwodka.rectTransform, pw.px, pw.py, 2f * R.pin * 1.65f, 2f * R.pin * 1.65f);
                UstawNaMapie(puls.rectTransform, pw.px, pw.py, 2f * R.pin * 1.20f, 2f * R.pin * 1.20f);
                if (dym)
                {
                    float dx = 0f, dy = 0f;
                    // The tooltip keeps a 2 px inset from the map edges and avoids the other dots
                    // and the occupied areas.
                    TrasyMapaLogika.MiejscePodpisu(sX[sel], sY[sel], dymW, dymH,
                        R.pin, R.pin * 1.65f + 5f, 2f, rect.width - 2f, rect.height - 2f,
                        sX, sY, etWid, sel, out dx, out dy, zajBufor);
                    dymek.anchoredPosition = new Vector2(dx, -dy);
                    // The placed tooltip is recorded as occupied before labels are laid out, so
                    // labels avoid it.
                    zajBufor[stalych] = dx; zajBufor[stalych + 1] = dy;
                    zajBufor[stalych + 2] = dymW; zajBufor[stalych + 3] = dymH;
                }
            }
            float kk = EtykSkala(mapa.Zoom);
            // In short mode labels appear only at about 1.6× zoom or more.
            bool etykAkt = !krotki || mapa.Zoom >= 1.599f;
            for (int i = 0; i < n; i++)
            {
                Etyk e;
                etykiety.TryGetValue(poz[i].idx, out e);
                eW[i] = e != null ? e.w * kk : 0f;
                eH[i] = e != null ? e.h * kk : 0f;
                // The selected route gets no label because its tooltip already shows it.
                etAkt[i] = etykAkt && e != null && poz[i].widoczna && i != sel;
            }
            TrasyMapaLogika.UlozEtykiety(sX, sY, eW, eH, etKol, etAkt, etWid, R.pin, R.pin + 5f, 2f, 2f,
                rect.width - 2f, rect.height - 2f, zajBufor, etStrona, etX, etY);
            for (int i = 0; i < n; i++)
            {
                Etyk e;
                if (!etykiety.TryGetValue(poz[i].idx, out e) || e == null) continue;
                // A negative side from the placer hides the label; otherwise it is moved and
                // scaled by the zoom factor.
                bool pok = etStrona[i] >= 0;
                if (e.rt.gameObject.activeSelf != pok) e.rt.gameObject.SetActive(pok);
                if (pok) { e.rt.anchoredPosition = new Vector2(etX[i], -etY[i]); e.rt.localScale = new Vector3(kk, kk, 1f); }
            }
        }

        // --- lista w panelu ---

        void ZbudujListe()
        {
            // Rebuilds the list rows from scratch and also sets each route's widoczna flag, which
            // the map reads on its next refresh.
            if (listaTresc == null) return;
            foreach (var wr in wiersze) if (wr.rt != null) Destroy(wr.rt.gameObject);
            wiersze.Clear();

            int widocznych = 0;
            foreach (var p in poz)
            {
                // A route is visible when it matches the kind filter (negative means all), the
                // cycle filter and the text search.
                p.widoczna = (filtr < 0 || (int)p.rodzaj == filtr)
                    && TrasyMapaLogika.PasujeCykl(cyklFiltr, p.cykl)
                    && TrasyMapaLogika.Pasuje(p.klucz, tekst);
                if (p.widoczna) widocznych++;
            }
            // Full routes get the same test but are not counted in widocznych.
            foreach (var p in pelne)
                p.widoczna = (filtr < 0 || (int)p.rodzaj == filtr)
                    && TrasyMapaLogika.PasujeCykl(cyklFiltr, p.cykl)
                    && TrasyMapaLogika.Pasuje(p.klucz, tekst);

            // Column width leaves 12 px gutters and 8 px of margin: 400 px across 2 columns gives
            // (400 − 12 − 8) / 2 = 190.
            float szer = listaKol > 1 ? (listaW - 12f * (listaKol - 1) - 8f) / listaKol : listaW - 8f;
            float y = 0f; int w = 0; float pasH = 0f;
            foreach (var p in KolejnoscListy())
            {
                if (!p.widoczna) continue;
                var wiersz = NowyWiersz(p, szer);
                int kol = w % listaKol;
                // Each new row starts below the tallest cell of the previous row plus R.gap.
                if (kol == 0) { y += (w > 0 ? pasH + R.gap : 0f); pasH = 0f; }
                wiersz.y = y;
                EventUi.TopLeft(wiersz.rt, kol * (szer + 12f), y, szer, wiersz.h);
                pasH = Mathf.Max(pasH, wiersz.h);
                wiersze.Add(wiersz); w++;
            }
            // Wiersze w rzędzie wyrównane do najwyższego.
            if (listaKol > 1)
                for (int i = 0; i < wiersze.Count; i += listaKol)
                {
                    float h = 0f;
                    for (int k = i; k < i + listaKol && k < wiersze.Count; k++) h = Mathf.Max(h, wiersze[k].h);
                    for (int k = i; k < i + listaKol && k < wiersze.Count; k++)
                    { wiersze[k].h = h; wiersze[k].rt.sizeDelta = new Vector2(szer, h); }
                }
            // Content height is the last row's top plus its height plus 4 px, or zero when the
            // list is empty.
            listaTresc.sizeDelta = new Vector2(0f, w > 0 ? y + pasH + 4f : 0f);

            if (licznik != null) licznik.text = widocznych + " z " + poz.Count + " tras";
            if (pusto != null) pusto.gameObject.SetActive(widocznych == 0);
            if (poleWyczysc != null) poleWyczysc.SetActive(tekst.Trim().Length > 0);
            foreach (var c in chipy)
            {
                // The chip whose filter matches the current one is highlighted.
                bool a = c.filtr == filtr;
                c.tlo.color = a ? HudSkin.Lime : HudSkin.Navy3;
                c.fx.RebaseTint();
                c.t.color = a ? HudSkin.Ink : HudSkin.Text2;
            }
        }

        /// <summary>
        /// Returns poz with the full routes merged in; when there are none it returns poz itself.
        /// </summary>
        IEnumerable<Poz> KolejnoscListy()
        {
            // Przy domyślnym sortowaniu trasa pełna stoi tuż przed swoją pierwszą trasą.
            if (pelne.Count == 0) return poz;
            var lista = new List<Poz>(poz.Count + pelne.Count);
            if (SortTeraz == SortTras.Domyslne)
            {
                foreach (var p in poz)
                {
                    // Under default sorting each full route is emitted right before the route
                    // PelnaZPierwsza links it to.
                    var park = PelnaZPierwsza(p.idx);
                    if (park != null) lista.Add(park);
                    lista.Add(p);
                }
                return lista;
            }
            lista.AddRange(poz);
            // Otherwise each full route is inserted before the first entry that sorts after it, or
            // before its own first route when the two tie.
            foreach (var p in pelne)
            {
                int i = 0;
                for (; i < lista.Count; i++)
                {
                    int c = PorownajSameLiczby(p, lista[i]);
                    if (c < 0 || (c == 0 && lista[i].idx == p.idxPierwszej)) break;
                }
                lista.Insert(i, p);
            }
            return lista;
        }

        /// <summary>
        /// Copies b's order and title into a's key so those fields tie and the comparison rests on
        /// the other sort fields.
        /// </summary>
        static int PorownajSameLiczby(Poz a, Poz b)
        {
            var ka = Klucz(a); var kb = Klucz(b);
            ka.kolejnosc = kb.kolejnosc; ka.tytul = kb.tytul;
            return TrasyMapaLogika.Porownaj(SortTeraz, ka, kb);
        }

        /// <summary>
        /// Counts list rows that are not full routes.
        /// </summary>
        int WierszeTras()
        {
            int n = 0; foreach (var w in wiersze) if (!w.p.JestPelna) n++;
            return n;
        }
    }
}
