/*
 * Builds the route-list tiles and the route detail block for the route map screen, and funnels
 * every route selection through one path. Tile clicks, remote-navigation Select events and map
 * picks all end in Wybierz. Wybierz updates wybrana and ostatniaId, tells the browser, highlights
 * the tile, scrolls the list, refreshes the map and fills the detail block. UstawFiltr and
 * PoZmianieListy rebuild the list and then choose a visible route for the cursor, using ostatniaId
 * and the browser's selection as fallbacks. PodpisWiersza builds the tile caption on its own so it
 * can be recomputed later, and UstawZnaczek updates the friends badge made by ZnaczekGraczy.
 */
using System.Collections.Generic;
using GarvoRia.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GarvoRia
{
    public partial class TrasyMapa : MonoBehaviour
    {
        // Plakietka z liczbą znajomych na trasie nakładana na kafelek. Obiekt dostaje
        // UiKropka – raycastTarget = false, więc klik trafia w kafelek pod spodem.
        static void ZnaczekGraczy(RectTransform rodzic, Vector2 kotwica, Vector2 poz, float d, float fs,
                                  out UiKropka tlo, out TMP_Text t)
        {
            var tlo0 = EventUi.Rect("Gracze", rodzic).gameObject.AddComponent<UiKropka>();
            tlo = tlo0;
            tlo0.raycastTarget = false;
            tlo0.color = HudSkin.Lime;
            tlo0.ring = HudSkin.Navy;
            tlo0.ringW = 1.5f;
            // The dot is centred on poz relative to the kotwica anchor and is a d×d square.
            EventUi.Place(tlo0.rectTransform, kotwica, new Vector2(0.5f, 0.5f), poz, new Vector2(d, d));
            t = EventUi.Text(tlo0.rectTransform, "N", "", fs, HudSkin.Ink,
                UiRuntimeFonts.Display, TextAlignmentOptions.Center, false);
            // The label fills the whole dot; NoWrap with Overflow keeps "99+" on one line even
            // when it is wider than the dot.
            EventUi.Stretch(t.rectTransform, 0, 0, 0, 0);
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            // The badge starts hidden, and UstawZnaczek shows it only when the count is above
            // zero.
            tlo.gameObject.SetActive(false);
        }

        // Pokazuje plakietkę z liczbą; przy zerze chowa.
        static void UstawZnaczek(UiKropka tlo, TMP_Text t, int n)
        {
            // If either the dot or its label is missing, the method returns without doing
            // anything.
            if (tlo == null || t == null) return;
            bool on = n > 0;
            // SetActive is called only when visibility actually changes.
            if (tlo.gameObject.activeSelf != on) tlo.gameObject.SetActive(on);
            if (!on) return;
            // The count is capped for display: n = 7 shows "7", and n = 150 shows "99+".
            string s = n > 99 ? "99+" : n.ToString();
            // The text is assigned only when it differs, so TMP does not re-lay out the label on
            // every refresh.
            if (t.text != s) t.text = s;
        }

        /// <summary>
        /// Builds one tile for entry p at width w and stores its computed height in r.h, which the
        /// caller uses for stacking.
        /// </summary>
        Wiersz NowyWiersz(Poz p, float w)
        {
            var e = p.e;
            var r = new Wiersz { p = p };
            var kafel = EventUi.Card(listaTresc, "Trasa_" + e.routeId, WierszTlo, 0, true);
            r.rt = kafel.rectTransform; r.tlo = kafel;
            var kl = r.rt.gameObject.AddComponent<Button>();
            // There is no built-in transition, because the press and hover feedback comes from
            // UiButtonFx.
            kl.targetGraphic = kafel; kl.transition = Selectable.Transition.None;
            // p.idx is copied into a local so the click and Select lambdas capture this tile's
            // entry index.
            int j = p.idx;
            kl.onClick.AddListener(() => KlikWiersza(j));
            // Druk jak we wszystkich innych przyciskach gry: lekkie podświetlenie, bez podskoku.
            r.fx = r.rt.gameObject.AddComponent<UiButtonFx>();
            r.fx.tint = kafel; r.fx.hoverScale = 1; r.fx.pressScale = 0.99f; r.fx.hoverBrighten = 0.07f;
            // The fx takes the card colour as its base; Podswietl calls RebaseTint again whenever
            // the tile background changes.
            r.fx.RebaseTint();

            // Under remote navigation, moving focus onto a tile selects it and scrolls to it, so
            // focus and selection stay together.
            if (NawigacjaPilotem.Aktywna)
            {
                var triggery = r.rt.gameObject.AddComponent<EventTrigger>();
                var wybor = new EventTrigger.Entry { eventID = EventTriggerType.Select };
                wybor.callback.AddListener(d => Wybierz(j, true));
                triggery.triggers.Add(wybor);
            }
            float padX = R.fn * 0.95f;
            float kmd = R.fn * 0.8f;
            float kmW = R.fkm * 5.6f;              // stały pas na liczby po prawej – spokój w kolumnie
            float nazwaX = padX + kmd + R.fn * 0.9f;
            // Example: with fn = 20 and fkm = 20, padX = 19, kmd = 16, nazwaX = 53 and kmW = 112,
            // so w = 400 gives nazwaW = 400 − 53 − 112 − 19 − 6 = 210.
            float nazwaW = Mathf.Max(60f, w - nazwaX - kmW - padX - 6f);

            // kropka rodzaju + logo (gdy jest i się mieści)
            var kr = EventUi.Rect("Kropka", r.rt).gameObject.AddComponent<UiKropka>();
            kr.color = Kolor(p.rodzaj); kr.raycastTarget = false;
            EventUi.Place(kr.rectTransform, new Vector2(0, 0.5f), new Vector2(0, 0.5f),
                new Vector2(padX, 0), new Vector2(kmd, kmd));
            float logoBox = R.fn * 6.2f;
            Image lg = null;
            // The logo is added only if the title keeps at least 12·fn of width after losing
            // logoBox + 10. With fn = 20 that means nazwaW ≥ 374.
            if (p.logo != null && nazwaW - logoBox - 10f >= R.fn * 12f)
            {
                nazwaW -= logoBox + 10f;
                lg = EventUi.Rect("Logo", r.rt).gameObject.AddComponent<Image>();
                lg.sprite = p.logo; lg.preserveAspect = true; lg.raycastTarget = false;
            }

            var nazwa = EventUi.Text(r.rt, "Nazwa", p.tytul, R.fn, HudSkin.TextHi,
                UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.TopLeft, true);
            nazwa.lineSpacing = -8f;
            nazwa.maxVisibleLines = 3;
            EventUi.Ellipsis(nazwa);
            // Wysokość tytułu = tyle, ile wyszło z łamania (do 3 linii), co najmniej jedna linia.
            float fnWiersz = R.fn * 1.24f;
            // The title height is its wrapped height at nazwaW, capped at three lines plus 2.
            float nh = Mathf.Min(nazwa.GetPreferredValues(p.tytul, nazwaW, 0).y, fnWiersz * 3 + 2f);
            nh = Mathf.Max(nh, fnWiersz);
            float fp = R.fs * 1.4f;
            float blokH = nh + 3f + fp;
            // The row is at least R.wiersz tall; otherwise it is the title and caption block plus
            // one fn of padding, rounded up.
            r.h = Mathf.Max(R.wiersz, Mathf.Ceil(blokH + R.fn * 1.0f));
            // t0 is the top offset that centres the title-and-caption block vertically in the row.
            float t0 = (r.h - blokH) * 0.5f;
            EventUi.TopLeft(nazwa.rectTransform, nazwaX, t0, nazwaW, nh + 2f);
            if (lg != null)
            {
                // The aspect ratio falls back to 1 when the sprite rect has zero height, which
                // avoids dividing by zero.
                float ar = p.logo.rect.height > 0 ? p.logo.rect.width / p.logo.rect.height : 1f;
                float lh = Mathf.Min(r.h - R.fn * 1.2f, R.fn * 2.5f), lw = lh * ar;
                // The logo is fitted by height first, then its width is clamped to logoBox while
                // keeping the ratio. Example: ar = 4 and lh = 50 give lw = 200, which clamps to
                // 124 with lh = 31.
                if (lw > logoBox) { lw = logoBox; lh = lw / ar; }
                // The logo is centred in a logoBox-wide slot just left of the numbers column.
                EventUi.Place(lg.rectTransform, new Vector2(1, 0.5f), new Vector2(0.5f, 0.5f),
                    new Vector2(-(kmW + padX + 6f + logoBox * 0.5f), 0),
                    new Vector2(lw, lh));
            }

            float podX = nazwaX;
            // Routes in RouteGate.Nowe get a "NOWA" chip at the start of the second line, centred
            // in its fp band. The caption then starts after the chip plus 8.
            if (RouteGate.Nowe.Contains(e.routeId))
            {
                var ch = EventUi.Chip(r.rt, "Nowa", "NOWA", HudSkin.Lime, HudSkin.Ink,
                    Mathf.Round(R.fs * 1.3f), R.fs * 0.78f);
                ch.anchorMin = ch.anchorMax = new Vector2(0, 1);
                ch.pivot = new Vector2(0, 1);
                ch.anchoredPosition = new Vector2(nazwaX, -(t0 + nh + 3f + (fp - ch.sizeDelta.y) * 0.5f));
                podX += ch.sizeDelta.x + 8f;
            }

            // wiersz drugi: marka · miasto · kategoria
            r.rodzajTxt = TrasyMapaLogika.NazwaRodzaju(p.rodzaj).ToLowerInvariant();
            // The first caption has no state and no people; PodpisWiersza can rebuild it later
            // with those values.
            r.podTekst = PodpisWiersza(r, "", 0, false);
            r.pod = EventUi.Ellipsis(EventUi.Text(r.rt, "Pod", r.podTekst, R.fs, HudSkin.Muted,
                UiRuntimeFonts.Body, TextAlignmentOptions.TopLeft, false));
            // The caption ends at the title's right edge and is at least 40 wide, even when the
            // chip pushes podX right.
            EventUi.TopLeft(r.pod.rectTransform, podX, t0 + nh + 3f, Mathf.Max(40f, nazwaX + nazwaW - podX), fp + 2f);

            // liczby po prawej: km i przewyższenie
            var km = EventUi.Text(r.rt, "Km", RouteEntry.Km(e.km) + " km", R.fkm,
                HudSkin.Lime, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.TopRight, false);
            var wznios = EventUi.Text(r.rt, "Wznios", "↑ " + Mathf.RoundToInt(e.elevM) + " m", R.fs * 0.93f,
                HudSkin.Muted, UiRuntimeFonts.Bold, TextAlignmentOptions.TopRight, false);
            // numD is the combined height of the km and climb lines, and g0 centres that pair
            // vertically.
            float numD = R.fkm * 1.2f + R.fs * 1.25f, g0 = (r.h - numD) * 0.5f;
            // The local helper pins a number to the tile's top-right corner, inset by padX, in a
            // kmW-wide column.
            void Liczba(TMP_Text n, float gora, float wys) =>
                EventUi.Place(n.rectTransform, new Vector2(1, 1), new Vector2(1, 1),
                    new Vector2(-padX, -gora), new Vector2(kmW, wys));
            Liczba(km, g0, R.fkm * 1.2f + 2f);
            Liczba(wznios, g0 + R.fkm * 1.2f + 1f, R.fs * 1.25f);

            // Znajomi na trasie: plakietka przy kropce rodzaju.
            float dz = Mathf.Round(R.fn * 1.05f);
            // The friends badge sits up and to the right of the kind dot, with a font of at least
            // 8. It is kept in r.znTlo and r.znT for UstawZnaczek.
            ZnaczekGraczy(r.rt, new Vector2(0, 0.5f), new Vector2(padX + kmd * 0.95f, kmd * 0.55f),
                dz, Mathf.Max(8f, dz * 0.62f), out r.znTlo, out r.znT);
            return r;
        }

        // Sam dopisek wiersza drugiego (marka, miasto, kategoria albo stan, znajomi) –
        // osobno, żeby dało się go przeliczyć bez przebudowy wiersza.
        string PodpisWiersza(Wiersz w, string stan, int osob, bool on)
        {
            var e = w.p.e;
            var sb = new System.Text.StringBuilder(96);
            // The brand is coloured with MarkaHex, or white when on marks the selected tile so it
            // stays readable on the highlight.
            if (w.p.marka.Length > 0)
                sb.Append("<color=#").Append(on ? "FFFFFF" : MarkaHex).Append('>')
                  .Append(w.p.marka).Append("</color>");
            if (!string.IsNullOrEmpty(e.city))
            {
                if (sb.Length > 0) sb.Append(" · ");
                sb.Append(e.city);
            }
            // A non-empty stan replaces the category. Without stan, the kind name appears only
            // when there is no brand. Example: brand plus city and no stan gives "brand · city".
            string kat = !string.IsNullOrEmpty(stan) ? stan : (w.p.marka.Length > 0 ? "" : w.rodzajTxt);
            if (kat.Length > 0)
            {
                if (sb.Length > 0) sb.Append(" · ");
                sb.Append(kat);
            }
            // The friends note is lime, or white when on, and follows the same " · " separator
            // rule as the other parts.
            if (osob > 0)
            {
                if (sb.Length > 0) sb.Append(" · ");
                sb.Append("<color=#").Append(on ? "FFFFFF" : "CEF714").Append('>')
                  .Append(RoutePresence.Dopisek(osob)).Append("</color>");
            }
            return sb.ToString();
        }

        // ——— wspólne akcje: lista i mapa korzystają z tych samych ———

        // klik kafelka wybiera trasę; pilotem ponowny klik wybranej rusza
        void KlikWiersza(int idx)
        {
            // Under remote navigation, pressing the already selected tile starts the route.
            // Otherwise the click only selects, without scrolling.
            if (NawigacjaPilotem.Aktywna && idx == wybrana) { Jedz(); return; }
            Wybierz(idx, false);
        }

        // zmiana filtra rodzaju; gdy w bieżącym cyklu nie ma tras tego rodzaju, filtr cyklu jest zdejmowany
        void UstawFiltr(int f)
        {
            // Setting the same filter again does nothing, so the list is not rebuilt needlessly.
            if (filtr == f) return;
            filtr = f;
            // f ≥ 0 is a specific kind; −1 is what Wybierz uses to clear the filter.
            if (cyklFiltr.Length > 0 && f >= 0)
            {
                bool obecny = false;
                foreach (var p in poz) if (p.cykl == cyklFiltr && (int)p.rodzaj == f) { obecny = true; break; }
                // With no route of this kind in the filtered cycle, the cycle filter is dropped,
                // the list is marked to start from the top and a full Build runs. The method
                // returns there and skips the steps below.
                if (!obecny) { cyklFiltr = ""; listaOdGory = true; Build(); return; }
            }
            ZbudujListe();
            PoZmianieListy(true);
            if (chipyScroll == null) return;
            foreach (var ch in chipy)
                if (ch.filtr == f)
                {
                    // wybrany chip na środek paska
                    float viewW = ((RectTransform)chipyScroll.transform).rect.width;
                    float cw = chipyScroll.content.sizeDelta.x;
                    // Centres the chip under the bar, clamped to the scrollable range. Example:
                    // viewW = 300 and a 100-wide chip at x = 500 give 400, limited to between 0
                    // and cw − 300.
                    float x = Mathf.Clamp(ch.rt.anchoredPosition.x - (viewW - ch.rt.sizeDelta.x) * 0.5f, 0, Mathf.Max(0, cw - viewW));
                    // The content moves by the negative offset, so it slides left to reveal later
                    // chips.
                    chipyScroll.content.anchoredPosition = new Vector2(-x, 0f);
                }
        }

        // Po zmianie listy kursor zostaje na wybranej, jeśli nadal widoczna; inaczej ostatnio
        // pokazana, trasa wybrana w przeglądarce albo pierwsza widoczna.
        void PoZmianieListy(bool przewin)
        {
            // The current selection is kept only if its entry still exists and is visible.
            var p = wybrana >= 0 ? PozDla(wybrana) : null;
            if (p == null || !p.widoczna)
            {
                p = null;
                // Fallbacks run only when nothing was selected. A selected route that became
                // hidden jumps straight to the first visible one.
                if (wybrana < 0)
                {
                    // The lookup order is a full entry matched by PelnaKlucz, then a single route
                    // matched by routeId, then the route the browser has selected.
                    foreach (var x in pelne)
                        if (x.widoczna && PelnaKlucz(x) == ostatniaId) { p = x; break; }
                    if (p == null)
                        foreach (var x in poz)
                            if (x.widoczna && x.e.routeId == ostatniaId) { p = x; break; }
                    if (p == null && br != null && br.routes != null)
                        foreach (var x in poz)
                            if (x.widoczna && x.e.routeIndex == br.routes.Selected)
                            { p = x; break; }
                }
                if (p == null) foreach (var x in poz) if (x.widoczna) { p = x; break; }
            }
            if (p != null) Wybierz(p.idx, przewin);
            else
            {
                // When no route is visible, the highlight is cleared, the map is refreshed and the
                // detail block is emptied.
                Podswietl();
                OdswiezMape();
                Wypelnij(null);
            }
        }

        // Wybór trasy: kafelek (lista), mapa, szczegół – jedno miejsce, bez rozjazdów
        void Wybierz(int entryIdx, bool przewin, bool zMapy = false)
        {
            var p = PozDla(entryIdx);
            // An unknown index or a missing canvas leaves the selection unchanged.
            if (p == null || canvas == null) return;
            if (!p.widoczna)
            {
                // wybór spoza bieżącego filtra/szukania → zdejmij je, żeby trasa była widoczna
                filtr = -1; tekst = "";
                if (pole != null) pole.SetTextWithoutNotify("");
                // Clearing a cycle filter needs a full Build. wybrana is stored first, then the
                // method returns and skips the steps below.
                if (cyklFiltr.Length > 0)
                { cyklFiltr = ""; wybrana = entryIdx; Build(); return; }
                ZbudujListe();
                // The list was rebuilt, so it is scrolled to make the chosen tile visible.
                przewin = true;
            }
            wybrana = entryIdx;
            // ostatniaId holds a full-entry key or a route id, matching the lookups in
            // PoZmianieListy.
            ostatniaId = p.JestPelna ? PelnaKlucz(p) : p.e.routeId;
            if (!p.JestPelna) KilkaTrasJazda.ZapomnijPelna();
            // For a full entry, the browser is given the entry's first route, idxPierwszej.
            if (br != null) br.SelectRoute(p.JestPelna ? p.idxPierwszej : entryIdx);
            Podswietl();
            if (przewin) PrzewinDo(entryIdx);
            OdswiezMape();
            if (!zMapy) PokazNaMapie(p);       // wybór z mapy nie ciągnie jej z powrotem
            Wypelnij(p);
            OdswiezStan();
        }

        // Przybliżona mapa przesuwa się do celu tylko wtedy, gdy leży on poza środkiem widoku.
        void PokazNaMapie(Poz p)
        {
            // There is no pan when the map is about unzoomed (target zoom ≤ 1.02) or while it is
            // being held.
            if (mapa == null || mapa.ZoomCel <= 1.02f || mapa.Trzymana) return;
            var k = mapaRt.rect;
            var ekran = NaMapie(p.mx, p.my);
            // The y value is negated so that ey grows downward from the view's top edge, like ex
            // from the left.
            float ex = ekran.x, ey = -ekran.y;
            // The margin is 12% per side. Example: a width of 1000 keeps x between 120 and 880
            // without panning.
            float mx = k.width * 0.12f, my = k.height * 0.12f;
            if (ex >= mx && ex <= k.width - mx && ey >= my && ey <= k.height - my) return;   // już w środku widoku
            // The map animates to the route point over 0.3 while keeping the current target zoom.
            mapa.Animuj(mapa.ZoomCel, new Vector2(p.mx, p.my), 0.3f);
        }

        // zaznaczenie na liście: tło wybranego kafelka i jaśniejszy podpis
        void Podswietl()
        {
            foreach (var w in wiersze)
            {
                bool on = w.p.idx == wybrana;
                var kol = on ? WierszWybrany : WierszTlo;
                // The colour is set only on change, followed by RebaseTint so hover brightening
                // starts from the new background.
                if (w.tlo.color != kol) { w.tlo.color = kol; w.fx.RebaseTint(); }
                if (w.pod != null) w.pod.color = on ? new Color(1, 1, 1, 0.84f) : HudSkin.Muted;
            }
        }

        // Przewija listę tak, żeby wiersz wybranej trasy był widoczny.
        void PrzewinDo(int entryIdx)
        {
            if (lista == null || listaTresc == null) return;
            // tops collects each row's top edge once. Only consecutive equal y values are merged,
            // so tiles that share a row count as one.
            var tops = new List<float>();                 // górne krawędzie wierszy
            float y = -1;
            foreach (var w in wiersze)
            {
                if (tops.Count == 0 || tops[tops.Count - 1] != w.y) tops.Add(w.y);
                if (w.p.idx == entryIdx) y = w.y;
            }
            // y stays −1 when no tile holds this entry, and then the list is left as it is.
            if (y < 0) return;
            float vh = ((RectTransform)lista.transform).rect.height;
            // Scroll inertia is stopped first so it cannot override the new position right away.
            lista.StopMovement();
            // TrasyMapaLogika.Przewin works out the content offset from the row tops, the view
            // height and the content height.
            listaTresc.anchoredPosition = new Vector2(0, TrasyMapaLogika.Przewin(y, tops, vh, listaTresc.sizeDelta.y));
        }

        // blok szczegółu trasy: przewijana góra z treścią i stały dół z przyciskami
        Blok NowyBlok(RectTransform rodzic, string nazwa, float w, bool szeroki,
                      bool zwijany)
        {
            var b = new Blok { szeroki = szeroki, zwijany = zwijany, w = w };
            // A touch screen or the vertical layout gets larger fonts and controls, and krotki
            // shrinks the title and the button a little.
            bool fwFont = dotyk || uklad == UkladMenuTras.Pion;
            b.fNazwa = fwFont ? (krotki ? 20f : 24f) : 21f;
            b.fTyp = fwFont ? 14f : 12.5f;
            b.fFakty = fwFont ? 14f : 12f;
            b.fStatL = fwFont ? 12f : 10.5f;
            b.fStatV = fwFont ? 25f : 23f;
            b.statH = fwFont ? 74f : 66f;
            b.profilH = fwFont ? 68f : 62f;
            b.btnH = fwFont ? (krotki ? 66f : 72f) : 64f;
            b.fBtn = fwFont ? 21f : 20f;
            b.gap = fwFont ? 14f : 12f;
            // A wide block in the square layout switches to compact sizes, overriding the values
            // above.
            if (szeroki && uklad == UkladMenuTras.Kwadrat)
            {
                b.zwarty = true;
                b.fNazwa = 19f; b.fStatV = 21f; b.statH = 60f; b.profilH = 50f; b.btnH = 60f; b.gap = 10f;
            }
            b.rt = EventUi.Rect(nazwa, rodzic);
            // Only the upper column scrolls; dol stays fixed under it for the buttons.
            b.tresc = EventUi.ScrollColumn(b.rt, "Gora", 0, out b.scroll);
            b.scroll.scrollSensitivity = 40f;           // ~wiersz na kliknięcie rolki
            b.dol = EventUi.Rect("Dol", b.rt);

            // górna kolumna: foto → nazwa → typ → fakty → 4 statystyki → profil → zawody
            b.fotoRt = EventUi.Rect("Foto", b.tresc);
            b.foto = b.fotoRt.gameObject.AddComponent<RawImage>();
            b.foto.raycastTarget = false;
            b.foto.color = Color.white;
            // Logo na tarczy w lewym dolnym rogu zdjęcia.
            var logoFrame = EventUi.Card(b.fotoRt, "Logo", LogoTlo, 0, false);
            b.logoBox = logoFrame.rectTransform;
            b.logoBox.anchorMin = b.logoBox.anchorMax = b.logoBox.pivot = new Vector2(0, 0);
            b.logoBox.anchoredPosition = new Vector2(8, 8);
            b.logo = EventUi.Rect("Znak", b.logoBox).gameObject.AddComponent<Image>();
            b.logo.preserveAspect = true; b.logo.raycastTarget = false;
            // Samo logo bez tarczy – domyślnie ukryte.
            b.logoBez = EventUi.Rect("LogoBezKadru", b.tresc).gameObject.AddComponent<Image>();
            b.logoBez.preserveAspect = true;
            b.logoBez.raycastTarget = false;
            b.logoBez.gameObject.SetActive(false);
            b.nazwa = EventUi.Text(b.tresc, "Nazwa", "", b.fNazwa,
                HudSkin.TextHi, UiRuntimeFonts.Display, TextAlignmentOptions.TopLeft, true);
            b.nazwa.lineSpacing = -8f;       // ciaśniejsze linie tytułu
            b.typKropka = EventUi.Rect("TypKropka", b.tresc).gameObject.AddComponent<UiKropka>();
            b.typKropka.raycastTarget = false;
            b.typ = EventUi.Ellipsis(EventUi.Text(b.tresc, "Typ", "", b.fTyp, HudSkin.Muted,
                                                  UiRuntimeFonts.Bold, TextAlignmentOptions.TopLeft, false));
            b.typ.characterSpacing = 2f;
            b.fakty = EventUi.Text(b.tresc, "Fakty", "", b.fFakty,
                HudSkin.Text2, UiRuntimeFonts.Body, TextAlignmentOptions.TopLeft, true);
            string[] statLabel = { "DŁUGOŚĆ", "PRZEWYŻSZENIE", "MAX PODJAZD", "TYP TRASY" };
            // Four stat cards are built. The label of card 2 is kept as gradeLabel, and card 3
            // gets smaller white text that auto-sizes between 0.4 and 0.62 of fStatV (with 25,
            // between 10 and 15.5).
            for (int i = 0; i < 4; i++)
            {
                var c = EventUi.Card(b.tresc, "Stat" + i, StatTlo, 0, false);
                b.stat[i] = c.rectTransform;
                var l = EventUi.Text(c.transform, "Label", statLabel[i], b.fStatL,
                    HudSkin.Muted, UiRuntimeFonts.Bold, TextAlignmentOptions.TopLeft, false);
                l.characterSpacing = 6f;
                EventUi.Stretch(l.rectTransform, 12, 9, 6, 0);
                if (i == 2) b.gradeLabel = l;    // podpis kategorii podjazdu
                // Typ trasy: mniejsza czcionka z autodopasowaniem.
                b.statV[i] = EventUi.Text(c.transform, "Value", "",
                    i == 3 ? b.fStatV * 0.62f : b.fStatV, i == 3 ? HudSkin.TextHi : HudSkin.Lime,
                    UiRuntimeFonts.Display, TextAlignmentOptions.BottomLeft, false);
                EventUi.Stretch(b.statV[i].rectTransform, 12, 0, i == 3 ? 10 : 6, i == 3 ? 12 : 7);
                if (i == 3) {
                    b.statV[i].enableAutoSizing = true;
                    b.statV[i].fontSizeMax = b.fStatV * 0.62f;
                    b.statV[i].fontSizeMin = b.fStatV * 0.4f;
                }
            }
            var profilCard = EventUi.Card(b.tresc, "Profil", ProfilTlo, 0, false);
            b.profilBox = profilCard.rectTransform;
            var prh = EventUi.Rect("Wykres", b.profilBox);
            EventUi.Stretch(prh, 0, 6, 0, 0);
            b.profil = prh.gameObject.AddComponent<ElevationGraphic>();
            // The profile fill is lime at 30% opacity, with a solid 2-unit lime ridge line on top.
            b.profil.color = new Color(HudSkin.Lime.r, HudSkin.Lime.g, HudSkin.Lime.b, 0.30f);
            b.profil.ridgeColor = HudSkin.Lime; b.profil.ridge = 2f;
            b.profil.minRangeM = 40f;
            b.profil.raycastTarget = false;
            b.profilInfo = EventUi.Text(b.tresc, "ProfilInfo", "", b.fStatL,
                HudSkin.Muted, UiRuntimeFonts.Bold, TextAlignmentOptions.TopLeft, false);
            b.zawody = EventUi.Text(b.tresc, "Zawody", "", b.fFakty,
                HudSkin.Text2, UiRuntimeFonts.Body, TextAlignmentOptions.TopLeft, true);
            b.zawody.lineSpacing = 4f;

            // dół: stan, CTA, rankingi i opcjonalne zwijanie
            b.stan = EventUi.Ellipsis(EventUi.Text(b.dol, "Stan", "", b.fStatL + 1.5f,
                HudSkin.Muted, UiRuntimeFonts.Body, TextAlignmentOptions.BottomLeft, false));
            // The start button is built into b.cta inside the fixed bottom part.
            NowyCta(b.cta, b.dol, b.fBtn);
            b.rank = EventUi.Button(b.dol, "Rankingi", "RANKINGI", EventUi.BtnStyle.Ghost,
                                     Rankingi, out b.rankT, fwFont ? 15 : 13, 12);
            if (b.zwijany)      // szczegół wypełnia ekran: przycisk wraca do listy
                b.zwin = EventUi.Button(b.dol, "Zwin", "ZWIŃ SZCZEGÓŁY", EventUi.BtnStyle.Flat,
                                         () => UstawArkusz(false), out _, fwFont ? 14 : 12, 0);
            return b;
        }

        // przycisk startu trasy z ukrytym paskiem wypełnienia pod napisem
        void NowyCta(Cta c, RectTransform rodzic, float fontSize)
        {
            // The label depends on DyscyplinaGry.Bieganie, and the click calls Jedz.
            c.btn = EventUi.Button(rodzic, "Jedz", DyscyplinaGry.Bieganie ? "BIEGNIJ" : "JEDŹ", EventUi.BtnStyle.Primary,
                                   Jedz, out c.label, fontSize, 12);
            // The slanted background and the button fx are looked up on the created button and
            // kept in the Cta.
            c.tlo = c.btn.GetComponent<UiSlantRect>();
            c.fx = c.btn.GetComponent<UiButtonFx>();
            // A minimum font size of 10 is set on the label.
            c.label.fontSizeMin = 10f;
            var wypelnienie = EventUi.Card(c.btn.transform, "Fill",
                new Color(HudSkin.Blue.r, HudSkin.Blue.g, HudSkin.Blue.b, 0.7f), 12, false);
            c.fill = wypelnienie.rectTransform;
            // The fill is anchored to the left edge at full height with zero width, so raising
            // sizeDelta.x grows it rightward.
            c.fill.anchorMin = new Vector2(0, 0);
            c.fill.anchorMax = new Vector2(0, 1);
            c.fill.pivot = new Vector2(0, 0.5f);
            c.fill.anchoredPosition = Vector2.zero;
            c.fill.sizeDelta = new Vector2(0, 0);
            // As the first sibling, the fill is drawn under the label text.
            c.fill.SetAsFirstSibling();
            c.fill.gameObject.SetActive(false);
        }
    }
}
