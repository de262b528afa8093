/*
 * Builds the route picker: a filtered and sorted list of route rows, a result counter, and a
 * dropdown for choosing a cycle or a sort order. PrzebudujListe drives a full rebuild. It calls
 * OznaczWidoczne through Widoczne to mark and collect matching entries, sorts them with KluczPoz
 * keys, updates the counter, then creates one row per entry through Wiersz and Znaczek. Rows are
 * stored in wiersze by id, so ZaznaczWiersz can repaint only the old and new selection instead of
 * rebuilding. Rebuilds asked for while the content is inactive are deferred through listaZalegla
 * and run on the next ZaznaczWiersz. The dropdown state lives in rozw: empty means closed, and
 * "cykl" picks the cycle list over the sort list.
 */
using System;
using System.Collections.Generic;
using GarvoRia.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    // Ekran wyboru trasy: lista tras z filtrami nazwy, rodzaju, cyklu i pobranych.
    public partial class MenuJazdy : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds the open dropdown on rozwWarstwa from scratch on every call. When rozw is empty
        /// it only clears the layer, so calling it after closing removes the old list.
        /// </summary>
        void BudujRozwijane()
        {
            if (rozwWarstwa == null) return;
            Wyczysc(rozwWarstwa);
            // Reset first, so a closed or aborted dropdown never leaves a reference to a destroyed
            // closer.
            zamykacz = null;
            if (rozw.Length == 0) return;
            RectTransform guzik = rozw == "cykl" ? guzikCykl : guzikSort;
            // The list is placed under its button, so there is nothing to anchor to while the
            // button is hidden. The dropdown is then skipped, and sygRozw is cleared.
            if (guzik == null || !guzik.gameObject.activeInHierarchy) { sygRozw = ""; return; }
            // Moves the layer to the top so the closer and list draw above the rest of the menu.
            rozwWarstwa.SetAsLastSibling();
            // A huge, almost invisible rectangle covering the screen, so any click outside the
            // list lands here and closes the dropdown. The alpha is just above zero, so it still
            // receives clicks.
            zamykacz = MenuNowe.Prost(rozwWarstwa, "Zamykacz", -6000, -6000, 16000, 16000,
                new Color(0f, 0f, 0f, 0.001f), true);
            Button bi = zamykacz.gameObject.AddComponent<Button>();
            // No visual transition and no keyboard navigation, so the closer stays invisible and
            // cannot be focused.
            bi.transition = Selectable.Transition.None;
            Navigation nav = bi.navigation; nav.mode = Navigation.Mode.None; bi.navigation = nav;
            bi.onClick.AddListener(() => { rozw = ""; Odswiez(); });

            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so rw[1] is
            // the button's top-left and rw[3] its bottom-right.
            Vector3[] rw = new Vector3[4];
            guzik.GetWorldCorners(rw);
            Vector2 gl = rozwWarstwa.InverseTransformPoint(rw[1]);
            Vector2 gp = rozwWarstwa.InverseTransformPoint(rw[3]);
            // Rows run downward with positive y, so t is the distance from the layer's origin down
            // to the button's bottom edge. sz is the button width and wy its height.
            float x = gl.x, sz = gp.x - gl.x, wy = gl.y - gp.y, t = -gp.y;
            float fs = U.rzadF;
            // Each entry holds the label, the id passed back on click, whether it is the current
            // choice, and the flag passed to NapisW.
            var pozycje = new List<(string t, string id, bool akt, bool bez)>();
            if (rozw == "cykl")
            {
                // An empty id stands for all cycles and is marked current when no cycle filter is
                // set.
                pozycje.Add(("WSZYSTKIE", "", cykl.Length == 0, false));
                foreach (KeyValuePair<string, int> par in TrasyMapaLogika.Cykle(CykleTras()))
                    pozycje.Add((par.Key.ToUpperInvariant(), par.Key, cykl == par.Key, false));
            }
            else
            {
                // Lists the first five SortWyboru values by number. The id is the number as text
                // and is parsed back on click.
                for (int i = 0; i < 5; i++)
                {
                    SortWyboru s = (SortWyboru)i;
                    pozycje.Add((TrasyMapaLogika.NazwaSortuWyboru(s), i.ToString(), sortW == s, false));
                }
            }
            // Item height follows the button height. For example, a 40-unit button gives round(38)
            // = 38 per item, so five sort items need PionOdstep + 190.
            float w = Mathf.Round(wy * 0.95f);
            float okno = PionOdstep + pozycje.Count * w;
            float top = t + 6f;
            // The window may grow down to U.rozwDol below its top but always leaves room for at
            // least three items. Anything taller becomes scrollable.
            float maxOkno = Mathf.Max(w * 3f + PionOdstep, U.rozwDol - top);
            bool przew = okno > maxOkno;
            if (przew) okno = maxOkno;
            // Shadow, frame and list are created 100 wide and resized once the widest label is
            // known. The frame sits 2 units outside the list on each side.
            Image cien = MenuNowe.Prost(rozwWarstwa, "Cien", x - 8f, top + 10f, 100f, okno + 20f, new Color(0f, 0f, 0f, 0.32f), false);
            Image ramka = MenuNowe.Prost(rozwWarstwa, "Ramka", x - 2f, top - 2f, 100f, okno + 4f, MenuNowe.Ramka, true);
            Image lista = MenuNowe.Prost(rozwWarstwa, "Lista_" + rozw, x, top, 100f, okno, ListaMenuTlo, true);
            ScrollRect sr = null;
            RectTransform pozTresc;
            if (przew)
            {
                pozTresc = MenuNowe.Przewijana(lista.transform, "Pozycje", 6f, 6f, 100f, okno - PionOdstep, out sr);
                pozTresc.sizeDelta = new Vector2(0f, pozycje.Count * w);
            }
            else pozTresc = MenuNowe.Pusty(lista.transform, "Pozycje", 6f, 6f, 100f, pozycje.Count * w);

            // Tiles are collected so they can be widened together after every label has been
            // measured.
            var kafelki = new List<Image>();
            float dl = 0f;
            for (int i = 0; i < pozycje.Count; i++)
            {
                var p = pozycje[i];
                // Only the current entry gets the highlight colour. The others use a
                // near-transparent fill so they still receive clicks and hover.
                Image poz = MenuNowe.Prost(pozTresc, "Poz_" + (p.id.Length > 0 ? p.id : "wszystkie"), 0f, i * w, 100f, w,
                    p.akt ? MenuNowe.Lim : new Color(0f, 0f, 0f, 0.001f), true);
                TMP_Text sl = NapisW(poz.transform, "T", p.t, 14f, w, fs, p.akt ? Granat2 : MenuNowe.Tekst,
                    true, 6f, p.bez);
                dl = Mathf.Max(dl, sl.rectTransform.sizeDelta.x);
                // Copied into loop locals so each click handler keeps its own id and mode.
                string idP = p.id;
                bool cyklu = rozw == "cykl";
                MenuNoweHover hp = MenuNowe.Klik(poz, () =>
                {
                    // A cycle choice is stored directly. A sort choice goes through UstawSort so
                    // it is also saved.
                    if (cyklu) cykl = idP; else UstawSort(TrasyMapaLogika.SortWyboruZLiczby(int.Parse(idP)));
                    rozw = ""; Odswiez();
                });
                // Hover tinting is only added to entries that are not current, so the highlight on
                // the active one is never overwritten.
                if (!p.akt) { Image tloPoz = poz; hp.Zmiana = (nad) => { tloPoz.color = nad ? MenuNowe.Alfa(MenuNowe.Niebieski, 0.35f) : new Color(0f, 0f, 0f, 0.001f); }; }
                kafelki.Add(poz);
            }
            // Final width is the widest of 240, the button width, and the longest label plus
            // padding. For example, a 200-wide button and a 250-wide label give 278 + PionOdstep.
            float szW = Mathf.Max(Mathf.Max(240f, sz), dl + 28f + PionOdstep);
            float kafelW = szW - PionOdstep;
            foreach (Image k in kafelki) k.rectTransform.sizeDelta = new Vector2(kafelW, w);
            lista.rectTransform.sizeDelta = new Vector2(szW, okno);
            ramka.rectTransform.sizeDelta = new Vector2(szW + 4f, okno + 4f);
            cien.rectTransform.sizeDelta = new Vector2(szW + 16f, okno + 20f);
            if (przew)
                sr.transform.GetComponent<RectTransform>().sizeDelta = new Vector2(kafelW, okno - PionOdstep);
            else
                pozTresc.sizeDelta = new Vector2(kafelW, pozycje.Count * w);
            // With scrolling, the content is moved so the current entry shows one row below the
            // top, clamped to the scroll range. For example, the fifth sort entry (akt 4, w 38)
            // asks for 114. Entry 0 needs no scroll.
            if (przew)
            {
                int akt = pozycje.FindIndex(q => q.akt);
                if (akt > 0)
                    pozTresc.anchoredPosition = new Vector2(0f, Mathf.Clamp(akt * w - w, 0f, Mathf.Max(0f, pozTresc.sizeDelta.y - (okno - PionOdstep))));
            }
        }

        /// <summary>
        /// Besides setting the order, marks it as loaded and writes it to PlayerPrefs under
        /// SortKlucz, saving at once.
        /// </summary>
        void UstawSort(SortWyboru s)
        {
            sortW = s; sortWczytany = true;
            PlayerPrefs.SetInt(SortKlucz, (int)s); PlayerPrefs.Save();
        }

        // Widoczne, posortowane.
        List<Poz> Widoczne()
        {
            // Capacity covers only the plain routes. Full entries from pelne may extend it.
            var lista = new List<Poz>(poz.Count);
            OznaczWidoczne(lista);
            // The sort order is read once before sorting, so every comparison during one sort uses
            // the same order.
            SortWyboru sort = sortW;
            lista.Sort((a, b) => TrasyMapaLogika.PorownajWybor(sort, KluczPoz(a), KluczPoz(b)));
            return lista;
        }

        /// <summary>
        /// Sets widoczna on every entry in both poz and pelne. It also fills lista when one is
        /// given, so calling it without a list just refreshes the flags.
        /// </summary>
        void OznaczWidoczne(List<Poz> lista = null)
        {
            foreach (Poz p in poz)
            {
                // A negative rodzajW means any kind. The name, kind and cycle tests come first, so
                // the download-state lookup runs only for entries that already match.
                bool okP = (rodzajW < 0 || (int)p.rodzaj == rodzajW)
                    && TrasyMapaLogika.PasujeCykl(cykl, p.cykl)
                    && TrasyMapaLogika.Pasuje(p.klucz, szukaj);
                if (okP && tylkoPobrane) okP = Pobrana(StanPaczki(p.e, out _, out _));
                p.widoczna = okP;
                if (okP && lista != null) lista.Add(p);
            }
            // Full entries must also pass PelneWidoczne. When it is false, none of them are
            // visible regardless of the other filters.
            bool wlDlaPelnych = PelneWidoczne;
            foreach (Poz p in pelne)
            {
                bool ok = wlDlaPelnych
                    && (rodzajW < 0 || (int)p.rodzaj == rodzajW)
                    && TrasyMapaLogika.PasujeCykl(cykl, p.cykl)
                    && TrasyMapaLogika.Pasuje(p.klucz, szukaj);
                if (ok && tylkoPobrane) ok = Pobrana(StanPelnej(p, out _, out _, out _, out _));
                p.widoczna = ok;
                if (ok && lista != null) lista.Add(p);
            }
        }

        /// <summary>
        /// Sort key for one entry. Full entries take their title from p.pierwsza; distance and
        /// climb come from p.e in both cases.
        /// </summary>
        private static TrasyMapaLogika.KluczWyboru KluczPoz(Poz p) => new TrasyMapaLogika.KluczWyboru
        {
            nowosc = p.nowosc,
            tytul = p.JestPelna ? p.pierwsza.tytul : p.tytul,
            km = p.e.km,
            przewyzszenie = Przewyzszenie(p.e),
            osoby = OsobyPoz(p),
            pelna = p.JestPelna,
        };

        // Licznik wynikow, obok liczba jadacych teraz.
        void OdswiezLicznik(int ile)
        {
            if (wybLicz == null) return;
            UkW u = U;
            int jezdzi = 0;
            // Riders are summed over poz only, with negative counts treated as zero.
            foreach (Poz z in poz) jezdzi += Mathf.Max(0, RoutePresence.NaSwiezo(z.e.routeId));
            string tekst = "<b><color=#EEF2FF>" + ile + "</color></b>"
                + (Jezyk.En ? " of " + poz.Count + " routes" : " z " + poz.Count + " tras")
                + (jezdzi > 0 ? " · " : "");
            wybLicz.text = tekst;
            float wys = wybLicz.rectTransform.sizeDelta.y;
            // The counter label is shrunk to its measured text width plus 1, so the icon and rider
            // text can sit right after it.
            float ll = Mathf.Ceil(wybLicz.GetPreferredValues(tekst, 4000f, wys).x) + 1f;
            wybLicz.rectTransform.sizeDelta = new Vector2(ll, wys);
            bool wid = jezdzi > 0;
            // SetActive is called only on a change, avoiding needless activation calls on each
            // refresh.
            if (wybLiczZn.gameObject.activeSelf != wid) wybLiczZn.gameObject.SetActive(wid);
            if (wybLiczOs.gameObject.activeSelf != wid) wybLiczOs.gameObject.SetActive(wid);
            if (!wid) return;
            float sz = wybLiczZn.rectTransform.sizeDelta.x;
            // The icon goes 2 units after the counter text, and the rider text 5 units after the
            // icon.
            float px = u.licz.x + ll + 2f;
            wybLiczZn.rectTransform.anchoredPosition = new Vector2(px, wybLiczZn.rectTransform.anchoredPosition.y);
            string napO = Jezyk.En ? (jezdzi == 1 ? "1 rider on the road now" : jezdzi + " riders on the road now") : TrasyMapaLogika.TerazJedzie(jezdzi);
            wybLiczOs.text = napO;
            float lo = Mathf.Ceil(wybLiczOs.GetPreferredValues(napO, 4000f, wys).x) + 1f;
            wybLiczOs.rectTransform.anchoredPosition = new Vector2(px + sz + 5f, wybLiczOs.rectTransform.anchoredPosition.y);
            // The rider text is capped to the space left before u.licz.xMax, but never below 40
            // wide.
            wybLiczOs.rectTransform.sizeDelta = new Vector2(Mathf.Min(lo, Mathf.Max(40f, u.licz.xMax - (px + sz + 5f))), wys);
        }

        /// <summary>
        /// Full rebuild of the row list. kilkaWybor selects multi-route mode, where full entries
        /// are hidden and rows show their queue position.
        /// </summary>
        void PrzebudujListe(bool kilkaWybor)
        {
            if (wybTresc == null) return;
            listaKilka = kilkaWybor;
            // While the list is not shown, the rebuild is only flagged. ZaznaczWiersz runs it with
            // the stored mode once the content is active again.
            if (!wybTresc.gameObject.activeInHierarchy) { listaZalegla = true; return; }
            listaZalegla = false;
            // True on the first build, when the list has no children yet. Only then is the
            // selected row scrolled into view at the end.
            bool polBudowa = wybTresc.childCount == 0;
            BudujChipy();
            List<Poz> w = Widoczne();
            if (kilkaWybor) w.RemoveAll(q => q.JestPelna);
            int wys = 0;
            // The counter counts plain routes only, matching the route total it is shown against.
            foreach (Poz pp in w) if (!pp.JestPelna) wys++;
            OdswiezLicznik(wys);

            // Signature of every filter and the mode. If it matches the last rebuild, the scroll
            // position is kept; otherwise the list returns to the top.
            string sg = rodzajW + "|" + cykl + "|" + szukaj + "|" + (int)sortW + "|" + tylkoPobrane + "|" + kilkaWybor;
            float stw = sg == sygFiltr ? wybTresc.anchoredPosition.y : 0f;
            sygFiltr = sg;

            Wyczysc(wybTresc);
            wiersze.Clear();
            wierszeY.Clear();
            UkW u = U;
            float l = u.lista.width;
            float y = 0f;
            // Queue order for multi mode: the current route first, then kilkaLista. A row's index
            // here becomes its badge number, with 0 shown as START, and -1 means no badge.
            var kol = new List<string> { RouteId().ToLowerInvariant() };
            kol.AddRange(kilkaLista);
            foreach (Poz p in w)
            {
                int nr = kilkaWybor ? kol.IndexOf(p.e.routeId.ToLowerInvariant()) : -1;
                WierszTrasy wier = Wiersz(wybTresc, p, y, l, nr, kilkaWybor);
                wiersze[p.Id] = wier;
                wierszeY.Add(y);
                // Rows are stacked at a fixed pitch of u.wh + u.gap, and each row's y is recorded
                // in wierszeY in list order.
                y += u.wh + u.gap;
            }
            if (w.Count == 0)
            {
                float wh2 = Mathf.Ceil(u.pdf * 1.4f * 2f + 4f);
                MenuNowe.Napis(wybTresc, "Pusto", "Nie ma takiej trasy. Zmień nazwę, rodzaj albo cykl.",
                    8f, 24f, l - 16f, wh2, u.pdf, MenuNowe.Tekst2, MenuNowe.Gruby,
                    TextAlignmentOptions.TopLeft, true);
                // Reserves space for the empty-list message and its margins so the content height
                // below still works out.
                y = 24f + wh2 + 24f + u.gap;
            }
            // The trailing gap after the last row is dropped, and u.dol is added as bottom
            // padding.
            float wysTresc = Mathf.Max(0f, y - u.gap) + u.dol;
            wybTresc.sizeDelta = new Vector2(0f, wysTresc);
            float okno = wybScroll.transform.GetComponent<RectTransform>().sizeDelta.y;
            // The kept scroll position is clamped, since the new content may be shorter than
            // before.
            wybTresc.anchoredPosition = new Vector2(0f, Mathf.Clamp(stw, 0f, Mathf.Max(0f, wysTresc - okno)));
            wierszOn = WybranyId();
            if (polBudowa && wierszOn.Length > 0) PokazWiersz(wierszOn);
        }

        // Jeden kafel trasy: kropka w kolorze rodzaju, nazwa, podpis, osoby na trasie,
        // logo albo sylwetka trasy, km i przewyzszenie po prawej, znaczki stanu.
        WierszTrasy Wiersz(RectTransform rodzic, Poz p, float y, float w, int nr, bool kilkaWybor)
        {
            UkW u = U;
            RouteEntry e = p.e;
            float wh = u.wh;
            // Selection decides the initial highlight and the subtitle colours. ZaznaczWiersz
            // later repaints through MalujWiersz without rebuilding.
            bool zazn = WybranyId() == p.Id;
            Image tlo = MenuNowe.Prost(rodzic, p.JestPelna ? "Pelna_" + p.Id.Substring(6) : "Trasa_" + e.routeId,
                0f, y, w, wh, KafelTrasyTlo, true);
            var wier = new WierszTrasy { id = p.Id, y = y, tlo = tlo };
            // The highlight gradient and left bar are always created and then shown only when
            // selected, so they can be toggled later.
            wier.on = MenuNowe.Grad(tlo.transform, "On", 0f, 0f, w, wh, MenuNowe.Niebieski, WierszOnB, true, false);
            wier.pasek = MenuNowe.Prost(tlo.transform, "Pasek", 0f, 0f, 5f, wh, MenuNowe.Lim, false);
            float lewy = 14f;
            // Columns from the left: coloured dot, text block, then logo and the km column on the
            // right. The text keeps at least 60 units even if the row is narrow.
            float tx = lewy + u.kr + PionOdstep;
            float kmX = w - 14f - u.dkw;
            float logoX = kmX - PionOdstep - u.lgw;
            float tw = Mathf.Max(60f, logoX - PionOdstep - tx);
            // The 11-unit dot is centred in a slot of width u.kr and in the row height.
            Graphic kropka = MenuNowe.Pusty(tlo.transform, "Kropka", lewy + (u.kr - 11f) * 0.5f, (wh - 11f) * 0.5f, 11f, 11f)
                .gameObject.AddComponent<UiKropka>();
            kropka.color = KolorRodzaju(p.rodzaj);
            kropka.raycastTarget = false;

            int osoby = OsobyPoz(p);
            string nazwa = TytulPoz(p).ToUpperInvariant();
            TMP_Text tn = MenuNowe.Napis(tlo.transform, "Nazwa", nazwa, tx, 0f, tw, u.nzf * 2.4f, u.nzf,
                MenuNowe.Tekst, MenuNowe.Gruby, TextAlignmentOptions.TopLeft, true);
            tn.enableAutoSizing = false;
            tn.fontSize = u.nzf;
            tn.fontStyle = FontStyles.Bold;
            tn.characterSpacing = 1f;
            tn.lineSpacing = -12f;
            tn.overflowMode = TextOverflowModes.Ellipsis;
            tn.maxVisibleLines = 2;
            tn.gameObject.AddComponent<JezykBez>();
            float fn = u.nzf;
            // Shrinks the name in 0.5 steps while it still needs more than about two lines,
            // stopping at 80% of u.nzf. For example, u.nzf 20 stops at 16 at the latest, after
            // eight steps.
            while (fn > u.nzf * 0.8f + 0.01f && tn.GetPreferredValues(nazwa, tw, 0f).y > fn * 2.8f)
            {
                fn = Mathf.Max(u.nzf * 0.8f, fn - 0.5f);
                tn.fontSize = fn;
            }
            // Counts the name's lines after shrinking, so the text block height below matches what
            // is drawn.
            int linie = tn.GetPreferredValues(nazwa, tw, 0f).y > fn * 1.8f ? 2 : 1;
            float hn = linie * fn * 1.1f;
            float hp = u.pdf * 1.15f;
            float ho = u.osf * 1.15f;
            // The block is name, gap, subtitle, and, when anyone is riding, another gap and the
            // rider line. It is centred vertically. For example, a 96 row, one 20-size line (22)
            // and u.pdf 14 (16.1) give a 43.1 block and ty = 26.
            float blok = hn + 5f + hp + (osoby > 0 ? 5f + ho : 0f);
            float ty = Mathf.Round((wh - blok) * 0.5f);
            EventUi.TopLeft(tn.rectTransform, tx, ty - fn * 0.06f, tw, (linie - 1) * fn * 1.1f + fn * 1.32f);

            float py = ty + hn + 5f;
            // Full entries show a subtitle built from how many parts they have. Plain routes show
            // place and kind.
            string podpis = p.JestPelna
                ? Jezyk.T(PelnaTrasa.Podtytul(p.pelna.Length))
                : Miejsce(e, p.tytul) + " · " + Jezyk.T(RodzajMaly(p.rodzaj));
            TMP_Text tp = MenuNowe.Napis(tlo.transform, "Podpis", podpis, tx, py - u.pdf * 0.1f, tw, u.pdf * 1.35f, u.pdf,
                zazn ? PodpisOn : MenuNowe.Tekst2, MenuNowe.Gruby, TextAlignmentOptions.MidlineLeft, false);
            tp.enableAutoSizing = false;
            tp.fontSize = u.pdf;
            tp.textWrappingMode = TextWrappingModes.NoWrap;
            tp.overflowMode = TextOverflowModes.Ellipsis;
            tp.gameObject.AddComponent<JezykBez>();
            wier.pd = tp;

            if (osoby > 0)
            {
                float oy = py + hp + 5f;
                // The rider icon is square and centred on the rider text line.
                float oz = Mathf.Round(u.osf * 1.15f);
                MenuNowe.Znak(tlo.transform, "osoba", tx, oy + (ho - oz) * 0.5f, oz, MenuNowe.Lim, 2.4f);
                string napO = osoby + " " + Jezyk.T("NA TRASIE");
                TMP_Text to = MenuNowe.Napis(tlo.transform, "Osoby", napO, tx + oz + 6f, oy - u.osf * 0.12f, tw - oz - 6f,
                    u.osf * 1.4f, u.osf, MenuNowe.Lim, MenuNowe.Gruby, TextAlignmentOptions.MidlineLeft, false);
                to.enableAutoSizing = false;
                to.fontSize = u.osf;
                to.fontStyle = FontStyles.Bold;
                to.characterSpacing = 4f;
                to.textWrappingMode = TextWrappingModes.NoWrap;
                to.overflowMode = TextOverflowModes.Ellipsis;
                to.gameObject.AddComponent<JezykBez>();
            }

            // Full entries use the first part's route for the logo and outline.
            RouteEntry le = p.JestPelna ? p.pierwsza.e : e;
            Sprite logo = LogoTrasy(le);
            if (logo != null)
            {
                // Fits the logo into a u.lgw by u.lgh box while keeping its proportions. For
                // example, with lgw 80, lgh 40 and a square sprite, the height of 80 exceeds 40,
                // so it becomes 40 by 40, centred in the slot. The Max guards avoid dividing by
                // zero.
                float prop = logo.rect.width / Mathf.Max(1f, logo.rect.height);
                float lw = u.lgw;
                float lh = lw / Mathf.Max(0.01f, prop);
                if (lh > u.lgh) { lh = u.lgh; lw = lh * prop; }
                Image li = MenuNowe.Pusty(tlo.transform, "Logo", logoX + (u.lgw - lw) * 0.5f, (wh - lh) * 0.5f, lw, lh)
                    .gameObject.AddComponent<Image>();
                li.sprite = logo;
                li.raycastTarget = false;
            }
            else if (le.HasPreview && le.shape != null)
            {
                float ks = u.lgh;
                RectTransform ksz = MenuNowe.Pusty(tlo.transform, "Ksztalt", logoX + (u.lgw - ks) * 0.5f, (wh - ks) * 0.5f, ks, ks);
                Sylwetka(ksz, "Cien", le.shape, ks, MenuNowe.Alfa(MenuNowe.Granat, 0.6f), ks * 0.1f);
                Sylwetka(ksz, "Linia", le.shape, ks, KolorRodzaju(p.rodzaj), ks * 0.05f);
            }

            // The km and climb lines form one block, centred vertically in the row.
            float hk = u.dkf + 6f + u.pdf;
            float ky = Mathf.Round((wh - hk) * 0.5f);
            string km = Jezyk.Liczba(e.km, "0.0") + "<size=70%> km</size>";
            TMP_Text tk = MenuNowe.Napis(tlo.transform, "Km", km, kmX - PionOdstep, ky - u.dkf * 0.16f, u.dkw + PionOdstep,
                u.dkf * 1.32f, u.dkf, MenuNowe.Lim, MenuNowe.Gruby, TextAlignmentOptions.MidlineRight, false);
            tk.enableAutoSizing = false;
            tk.fontSize = u.dkf;
            tk.fontStyle = FontStyles.Bold;
            tk.richText = true;
            tk.textWrappingMode = TextWrappingModes.NoWrap;
            // Overflow is allowed so a long distance is never cut off. The label starts PionOdstep
            // to the left of the column for extra room.
            tk.overflowMode = TextOverflowModes.Overflow;
            tk.gameObject.AddComponent<JezykBez>();

            string wg = Mathf.RoundToInt(Przewyzszenie(e)) + " m";
            float wy = ky + u.dkf + 6f;
            TMP_Text tg = MenuNowe.Napis(tlo.transform, "Wgore", wg, kmX, wy - u.pdf * 0.1f, u.dkw, u.pdf * 1.35f, u.pdf,
                zazn ? PodpisOn : MenuNowe.Tekst2, MenuNowe.Gruby, TextAlignmentOptions.MidlineRight, false);
            tg.enableAutoSizing = false;
            tg.fontSize = u.pdf;
            tg.textWrappingMode = TextWrappingModes.NoWrap;
            tg.gameObject.AddComponent<JezykBez>();
            // The climb text is right-aligned, so its measured width places the icon 4 units to
            // the left of the text.
            float lwg = tg.GetPreferredValues(wg, PodX, 40f).x;
            float zn = Mathf.Round(u.pdf * 0.85f);
            wier.wzZn = MenuNowe.Znak(tlo.transform, "wgore", kmX + u.dkw - lwg - 4f - zn, wy + (hp - zn) * 0.5f, zn,
                zazn ? PodpisOn : MenuNowe.Tekst2, 2f);
            wier.wz = tg;

            // The NOWA badge sits on the left edge. State badges below go on the right.
            if (p.nowa)
                Znaczek(tlo.transform, "Nowa", "NOWA", w, false, MenuNowe.Lim, Granat2, null, PionOdstep);

            MapState stan = StanPoz(p, out float postep);
            // A queue position takes precedence over download state. Only one state badge is shown
            // per row.
            if (nr >= 0)
            {
                string kolejka = nr == 0 ? "START" : Jezyk.En ? "#" + (nr + 1) + " IN QUEUE" : (nr + 1) + " W KOLEJCE";
                Znaczek(tlo.transform, "Stan", kolejka, w, true, MenuNowe.Alfa(MenuNowe.Granat, 0.85f), MenuNowe.Lim, null, 10f, nr > 0);
            }
            else if (stan == MapState.Downloading)
            {
                // The percent badge, its text and a progress bar along the row's bottom edge are
                // kept on the row object. The bar is at least 2 wide, even at zero progress.
                wier.procTlo = Znaczek(tlo.transform, "Stan", Mathf.RoundToInt(postep * 100f) + " %", w, true,
                    MenuNowe.Niebieski, Color.white, "pobierz", 10f, true);
                Transform pt = wier.procTlo.transform.Find("T");
                wier.proc = pt != null ? pt.GetComponent<TMP_Text>() : null;
                wier.procPasek = MenuNowe.Prost(tlo.transform, "Postep", 0f, wh - 3f, Mathf.Max(2f, w * Mathf.Clamp01(postep)), 3f,
                    MenuNowe.Lim, false).rectTransform;
            }
            else if (Pobrana(stan))
            {
                wier.pbzOk = true;
                wier.pbzTlo = Znaczek(tlo.transform, "Stan", "POBRANA", w, true,
                    zazn ? MenuNowe.Alfa(MenuNowe.Granat, 0.45f) : MenuNowe.Alfa(MenuNowe.Lim, 0.16f), MenuNowe.Lim, "ok", 10f);
            }
            else if (kilkaWybor && stan == MapState.Download)
            {
                Znaczek(tlo.transform, "Stan", "POBIERZ", w, true, MenuNowe.Alfa(MenuNowe.Granat, 0.6f), MenuNowe.Tekst, "pobierz", 10f);
            }

            wier.on.gameObject.SetActive(zazn);
            wier.pasek.gameObject.SetActive(zazn);
            Poz pk = p;
            // Copied to a local for the click closure. The row's click also brightens it via
            // jasnosc.
            MenuNowe.Klik(tlo, () => KlikWiersza(pk, kilkaWybor)).jasnosc = 1.25f;
            return wier;
        }

        /// <summary>
        /// Builds a pill badge sized to its text. Without an icon the padding is 7 on each side; an
        /// icon adds 6 before and 16 for itself, with 8 after the text. For example, a 30-wide text
        /// with no icon gives 44. A right badge is placed at w minus its width.
        /// </summary>
        Image Znaczek(Transform rodzic, string nazwa, string napis, float w, bool prawy,
            Color tlo, Color kolor, string ikona, float odstep, bool bezTlumaczenia = false)
        {
            Image zn = MenuNowe.Prost(rodzic, nazwa, 0f, 0f, 40f, 19f, tlo, false);
            float x = ikona != null ? 6f : 7f;
            if (ikona != null) { MenuNowe.Znak(zn.transform, ikona, x, 3.5f, 12f, kolor, 2.4f); x += 16f; }
            TMP_Text sl = NapisW(zn.transform, "T", napis, x, 19f, 10.5f, kolor, true, odstep, bezTlumaczenia);
            x += sl.rectTransform.sizeDelta.x + (ikona != null ? 8f : 7f);
            zn.rectTransform.sizeDelta = new Vector2(x, 19f);
            if (prawy) zn.rectTransform.anchoredPosition = new Vector2(w - x, 0f);
            return zn;
        }

        /// <summary>
        /// In multi mode, full entries ignore clicks. Clicking any route other than the current one
        /// adds a downloaded route through KilkaKlik, or starts its download first.
        /// </summary>
        void KlikWiersza(Poz p, bool kilkaWybor)
        {
            if (p == null) return;
            if (kilkaWybor && p.JestPelna) return;
            if (kilkaWybor && wpis != null && p.e.routeId != wpis.routeId)
            {
                if (Pobrana(StanPaczki(p.e, out _, out _))) KilkaKlik(p.e.routeId);
                else KilkaPobierz(p.e);
                return;
            }
            // A double click is a second click on the same row within 0.4 s of unscaled time, so
            // it still works while game time is paused.
            bool dwuklik = klikId == p.Id && Time.unscaledTime - klikT < 0.4f;
            klikId = p.Id; klikT = Time.unscaledTime;
            // Opens the route only if the row was already selected. Clearing klikId keeps a third
            // quick click from counting as another double click.
            if (dwuklik && WybranyId() == p.Id) { klikId = ""; PokazTrase(); return; }
            WybierzTrase(p);
        }

        /// <summary>
        /// Cheap selection update that repaints only the previously and newly selected rows. A
        /// deferred rebuild takes priority, because the rows may be out of date.
        /// </summary>
        void ZaznaczWiersz()
        {
            if (listaZalegla && wybTresc != null && wybTresc.gameObject.activeInHierarchy)
            {
                PrzebudujListe(listaKilka);
                return;
            }
            string on = WybranyId();
            // Nothing changes when the selection is the same, so the list is not scrolled again.
            if (on == wierszOn) return;
            if (wierszOn.Length > 0 && wiersze.TryGetValue(wierszOn, out WierszTrasy star))
                MalujWiersz(star, false);
            wierszOn = on;
            if (on.Length > 0 && wiersze.TryGetValue(on, out WierszTrasy nowy))
            {
                MalujWiersz(nowy, true);
                PokazWiersz(on);
            }
        }
    }
}
