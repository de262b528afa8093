/*
 * Builds and refreshes the route step of the ride menu: the route list, the map of Poland,
 * dropdowns, the centre area and the route card. Each refresh composes string signatures from the
 * state that feeds each region and rebuilds only regions whose signature differs from the stored
 * one, timing each rebuild through PomiarKlatekMenu. On a phone the horizontal layout keeps list,
 * options, centre and card side by side, while the vertical layout stacks them into one scrolling
 * column plus a bottom bar for the selected route whose download percent is updated in place. The
 * TelPoz and TelPion build methods create the containers (wybLewa, srodek, przeplyw, wybDol,
 * lewaOpcje) that the phone refresh methods later show, hide and fill.
 */
using System;
using System.Collections.Generic;
using GarvoRia.Core;
using GarvoRia.Ftp;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GarvoRia
{
    public partial class MenuJazdy : MonoBehaviour
    {
        /// <summary>
        /// Each region is rebuilt only when its signature string changes, so any state that should
        /// redraw a region has to appear in that region's signature.
        /// </summary>
        void OdswiezTrase()
        {
            // The multi-route list is on only when the "kilka" window is open, multi-route mode is
            // enabled and allowed.
            bool lisOn = okno == "kilka" && kilkaOn && KilkaOk;
            // Selection key: route id, "+pelna" when the full variant is chosen, then the language
            // flag, e.g. "abc+pelna|" plus the flag for route "abc".
            string wyb = (wpis != null ? wpis.routeId : "") + (pelnaWyb != null ? "+pelna" : "") + "|" + Jezyk.En;
            // The package-state summary goes into both the list and the card signatures, so a
            // change in package state rebuilds both.
            string stanP = StanyPaczek(false);
            string os = SygOsob();
            // Filter part shared by the list and map signatures: search text, kind, cycle, sort
            // and the downloaded-only switch.
            string p = szukaj + "|" + rodzajW + "|" + cykl + "|" + (int)sortW + "|" + tylkoPobrane;
            // Selection and the multi-route list enter this signature only while lisOn, so picking
            // a route outside multi-route mode does not rebuild the list.
            string sygP = p + "|" + poz.Count + "|" + lisOn + (lisOn ? wyb + string.Join(",", kilkaLista) : "")
                + "|" + stanP + "|" + RouteGate.Nowe.Count + "|" + os
                + "|" + Jezyk.En + "|" + PelneWidoczne;
            // With an unchanged signature only the highlighted row is re-marked, and only when the
            // list is flagged as pending or multi-route mode is off.
            if (sygP != sygLista)
            {
                double t0 = PomiarKlatekMenu.Teraz;
                sygLista = sygP;
                PrzebudujListe(lisOn);
                PomiarKlatekMenu.Przebudowa("lista tras", PomiarKlatekMenu.Teraz - t0);
            }
            else if (listaZalegla || !lisOn) ZaznaczWiersz();

            // The map signature leaves out package states and the multi-route list, so download
            // progress never redraws the map.
            string sygM = p + "|" + os + "|" + wyb + "|" + poz.Count;
            // While mapaW is null the signature is not stored, so the map builds on the first
            // refresh after it exists.
            if (sygM != sygMapa && mapaW != null)
            {
                double t0 = PomiarKlatekMenu.Teraz;
                sygMapa = sygM;
                PrzebudujMape();
                PomiarKlatekMenu.Przebudowa("mapa Polski", PomiarKlatekMenu.Teraz - t0);
            }
            // mapa czekała na otwarcie okna: dopiero teraz ma wymiary, rysuje się od razu
            else if (mapaZalegla && mapaW != null && mapaW.gameObject.activeInHierarchy)
                PrzebudujMape();

            // Dropdowns depend only on the open dropdown, cycle, sort, language and the number of
            // positions.
            string sygR = rozw + "|" + cykl + "|" + (int)sortW + "|" + Jezyk.En + "|" + poz.Count;
            if (sygR != sygRozw) { sygRozw = sygR; BudujRozwijane(); }

            // Ghost part: list version, loading state and whether the chosen ghost ride is already
            // cached.
            int r3 = RideGhosts.ListVersion;
            string sygI = r3 + "|" + RideGhosts.State + "|" + (RideGhosts.Cached(st.GhostRide) != null);
            // Workout part: pending workout id, number of workouts and the workout and FTP flags.
            string sygW = (WorkoutRun.Pending != null ? WorkoutRun.Pending.id : "") + "|" + Treningi().Count
                          + "|" + Workout + Ftp;
            // Options signature shared by the centre and the card, covering settings, group size,
            // ghost, mode, rounded distance, segment state and the multi-route list.
            string sygO = st + "|" + st.GroupN + "|" + st.GhostRide + "|" + stMode + "|" + Mathf.RoundToInt((float)stM)
                          + "|" + stSeg + "|" + segsVer + "|" + lastOk + "|" + PanelOk + StartOk + KilkaOk + ErgNo
                          + "|" + kilkaOn + string.Join(",", kilkaLista) + "|" + sygW + "|" + sygI;
            // Route view counts only with a route selected; without one the centre falls back to
            // the map.
            bool widokT = widokTrasy && wpis != null;
            var seg = SegmentsBootstrap.Client;
            // Outside route view the centre signature is the constant "K", so the map-mode centre
            // is built once until the view changes.
            string sygSr = widokT
                ? "T|" + okno + "|" + wskazuje + "|" + wyb + "|" + sygO
                  + "|" + (seg != null ? seg.CountFor(RouteId()).ToString() : "")
                  + "|" + (okno == "kilka" ? StanyPaczek(true) : "")
                : "K";
            int os2 = OsobyWyb();
            // Card signature: selection, open window, options, package states, view mode and the
            // number of people on the selected route.
            string sygK = wyb + "|" + okno + "|" + sygO + "|" + stanP + "|" + widokT + "|" + os2;
            // Phone formats hand the signatures to OdswiezTraseTel and return before the desktop
            // centre and card rebuild; progress is refreshed on both paths.
            if (Tel)
            {
                OdswiezTraseTel(lisOn, sygP, sygSr, sygK);
                OdswiezPostep();
                return;
            }
            PokazKrok(widokT);
            if (sygSr != sygSrodek)
            {
                double t0 = PomiarKlatekMenu.Teraz;
                sygSrodek = sygSr;
                BudujSrodek();
                PomiarKlatekMenu.Przebudowa(widokT ? "środek: widok trasy" : "środek: mapa Polski", PomiarKlatekMenu.Teraz - t0);
            }
            if (sygK != sygT)
            {
                double t0 = PomiarKlatekMenu.Teraz;
                sygT = sygK;
                BudujKarte();
                // Card and tablet profile are rebuilt together because they share one signature.
                BudujProfilTabletu();
                PomiarKlatekMenu.Przebudowa("karta trasy", PomiarKlatekMenu.Teraz - t0);
            }
            OdswiezPostep();
        }

        void BudujSrodek()
        {
            if (srodek == null) return;
            // Old centre content is removed first; Unity destroys objects at the end of the frame,
            // so the counted children stay valid during the loop.
            for (int i = srodek.childCount - 1; i >= 0; i--) Destroy(srodek.GetChild(i).gameObject);
            if (!widokTrasy || wpis == null) return;
            // OX, OY, OW and OH are the frame that BudujOkno reads, so they must be set before it
            // is called.
            bool jest = okno.Length > 0 && Widoczna(okno);
            OX = U.mx; OW = U.mw;
            if (jest)
            {
                OY = U.krokTop; OH = U.oknoH;
                BudujOkno();
            }
            else
            {
                // Without an open window the route header sits 58 units below the step top, with
                // the route view under it.
                OY = U.krokTop + 58f;
                BudujNaglowekTrasy();
                BudujWidokTrasy();
            }
            // In TelPoz format a second profile is added below, at the profile2 position of the
            // layout.
            if (fmt == FormatMenu.TelPoz) BudujProfil(srodek, U.mx, U.profil2Y, U.mw, U.profil2H);
        }

        /// <summary>Wartosc kafla okna: szary znak mowi „ustaw to"</summary>
        string WartoscOkna(string id, out bool uwaga)
        {
            // uwaga marks a tile value that still needs the user's choice.
            uwaga = false;
            switch (id)
            {
                case "start":
                    return StartLabel();
                case "segs":
                    // The ranking check comes before the segments-off setting, so a route outside
                    // rankings shows that label even with segments off.
                    if (!SegCdaOk) { uwaga = true; return "POZA RANKINGAMI"; }
                    if (st.SegsOff) { uwaga = true; return "BEZ ODCINKÓW"; }
                    return "WSZYSTKIE";
                case "trening":
                    // A workout without a name shows the generic label; a named one is
                    // upper-cased.
                    return Workout ? (string.IsNullOrEmpty(WorkoutRun.Name) ? "TRENING" : WorkoutRun.Name.ToUpperInvariant()) : "BEZ TRENINGU";
                case "bots":
                {
                    var m = st.EffectiveBots;
                    if (m == RideBots.Group) return "GRUPA · " + st.GroupN;
                    if (m == RideBots.Ghost)
                    {
                        // A ghost ride that cannot be found shows the bare label without a date.
                        var gh = RideGhosts.Find(st.GhostRide);
                        return gh == null ? "DUSZEK" : "DUSZEK · " + RideGhosts.ShortDate(gh.date);
                    }
                    return "BEZ BOTÓW";
                }
                case "solo":
                    // Solo shows as on only when both the setting and the panel allow it.
                    return st.Solo && PanelOk ? "WŁĄCZONE" : "WYŁĄCZONE";
                default:
                {
                    // Every other id, including the multi-route tile, lands here.
                    if (!KilkaOk || !kilkaOn) return "JEDNA TRASA";
                    int n = KilkaIle();
                    // Fewer than two routes counts as unfinished and is flagged.
                    if (n < 2) { uwaga = true; return "WYBIERZ TRASY"; }
                    return KilkaTras.Wartosc(n, KilkaKm());
                }
            }
        }

        /// <summary>
        /// Plansza „jak liczymy bieg" zamiast listy opcji: po biegu rower nie
        /// dostaje nic, a odcinków nie ma po co pokazywać. Wraca y pod planszą.
        /// </summary>
        float PlanszaBiegu(RectTransform rodzic, float x, float y, float w)
        {
            string[] zd = {
                "Tempo i dystans bierzemy z bieżni albo z czujnika biegowego.",
                "Start jest zawsze od początku trasy.",
                "Odcinki na czas i boty są tylko w jeździe rowerem." };
            // Phones get a slightly larger font.
            float rozm = Tel ? 15f : 14f;
            // Text width leaves 34 units on the left for the bullet and 14 on the right.
            float tx = w - 48f;
            // Panel and left stripe start 100 high and are resized to the measured content at the
            // end.
            var p = MenuNowe.Prost(rodzic, "PlanszaBiegu", x, y, w, 100f, MenuNowe.Panel);
            var ramka = MenuNowe.Prost(p.transform, "Lewa", 0f, 0f, 4f, 100f, MenuNowe.Lim);
            MenuNowe.Napis(p.transform, "N", "JAK LICZYMY BIEG", 18f, PionOdstep, w - 30f, 22f,
                           13f, MenuNowe.Jasny, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft).characterSpacing = 2f;
            float py = 44f;
            for (int i = 0; i < zd.Length; i++)
            {
                var tk = MenuNowe.Napis(p.transform, "Z" + i, zd[i], 34f, py, tx, 60f, rozm,
                                        MenuNowe.Tekst, MenuNowe.Tekstowy, TextAlignmentOptions.TopLeft, true);
                tk.enableAutoSizing = false;
                tk.fontSize = rozm;
                // Height is measured on the translated sentence, since that is what the label
                // shows.
                float wys = Mathf.Ceil(tk.GetPreferredValues(Jezyk.T(zd[i]), tx, 0f).y);
                tk.rectTransform.sizeDelta = new Vector2(tx, wys + 2f);
                // punkt przy srodku wiersza
                MenuNowe.Prost(p.transform, "Punkt" + i, 18f, py + rozm * 0.5f - 1f, 6f, 6f, MenuNowe.Lim);
                // Rows are stacked by measured height plus a 9 gap; with three 20-high rows py
                // goes 44, 73, 102, 131, the panel becomes 136 high and the method returns y +
                // 136.
                py += wys + 9f;
            }
            float z = py + 5f;
            p.rectTransform.sizeDelta = new Vector2(w, z);
            ramka.rectTransform.sizeDelta = new Vector2(4f, z);
            return y + z;
        }

// Wybór trasy – orientacja zależy od urządzenia:

        /// <summary>
        /// Tel Poz: lista po lewej jak na tablecie, środek mapa Polski, po prawej
        /// karta trasy z JEDŹ.
        /// </summary>
        void BudujWyborTelPoz()
        {
            // UkladWyboru runs first because the containers and JEDŹ below are placed by the
            // layout it sets in U.
            UkladWyboru();
            var u = U; var P = stronaT;
            wybLewa = MenuNowe.Pusty(P, "Wybor", 0f, 0f, FW, FH);
            BudujListeKroku1(wybLewa);
            BudujMapeKroku1(P);
            lewaOpcje = MenuNowe.Pusty(P, "LewaOpcje", 0f, 0f, FW, FH);
            srodek = MenuNowe.Pusty(P, "Srodek", 0f, 0f, FW, FH);
            prawa = MenuNowe.Pusty(P, "Prawa", u.karta.x, u.karta.y, u.karta.width, u.karta.height);
            // JEDŹ fills the bottom jedzH of the card rectangle.
            jedzTT = DuzyJedz(P, u.karta.x, u.karta.yMax - u.jedzH, u.karta.width, u.jedzH, 14f, MenuNowe.LimJedz);
            rozwWarstwa = MenuNowe.Pusty(P, "Rozwijane", 0f, 0f, FW, FH);
            // Options and centre stay hidden until a route view is opened.
            lewaOpcje.gameObject.SetActive(false);
            srodek.gameObject.SetActive(false);
            UnityEngine.Debug.Log("[menu2] menu jazdy: wybór trasy telpoz, lista " + u.lista.width.ToString("0")
                + ", mapa " + u.mapa.width.ToString("0") + ", karta " + u.karta.width.ToString("0"));
        }

        /// <summary>
        /// Tel Pion: lista tras i mapa Polski w jednej kolumnie, widok trasy
        /// w przepływie strony, pasek wybranej trasy przy dolnej krawędzi ramy.
        /// </summary>
        void BudujWyborTelPion()
        {
            UkladWyboru();
            var u = U; var P = stronaT;
            wybLewa = MenuNowe.Pusty(P, "Wybor", 0f, 0f, FW, FH);
            BudujListeKroku1(wybLewa);
            // Map and list share the wybLewa container, so they scroll as one column.
            BudujMapeKroku1(wybLewa);
            przeplyw = MenuNowe.Pusty(P, "Przeplyw", 0f, 0f, FW, 600f);
            przeplyw.gameObject.SetActive(false);
            // The flow container doubles as the centre, so centre code fills the scrolling column.
            srodek = przeplyw;
            rozwWarstwa = MenuNowe.Pusty(P, "Rozwijane", 0f, 0f, FW, FH);
            // The bottom bar is parented to rama rather than the page, so it stays at the frame's
            // bottom edge while the page scrolls.
            wybDol = MenuNowe.Pusty(rama, "WyborDol", 0f, 0f, FW, FH);
            wybDol.gameObject.SetActive(false);
            // Clearing the bar signature and percent label forces the next OdswiezDolPion to build
            // the bar anew.
            sygDolPion = "";
            dolProc = null;
            UnityEngine.Debug.Log("[menu2] menu jazdy: wybór trasy telpion, mapa " + u.mapa.height.ToString("0")
                + ", lista " + u.lista.height.ToString("0"));
        }

        /// <summary>
        /// Telefon: przebudowuje to, czego sygnatura się zmieniła. Poziomo lista,
        /// opcje, środek i karta obok siebie, pionowo wszystko w jednej kolumnie.
        /// </summary>
        void OdswiezTraseTel(bool kilkaWybor, string sl, string ss, string sp)
        {
            // Route view needs both the flag and a selected route.
            bool jest = widokTrasy && wpis != null;
            if (fmt == FormatMenu.TelPoz)
            {
                // wybór kilku tras zostawia listę także w widoku trasy
                bool wybor = !jest || kilkaWybor;
                // When the list reappears its highlighted row is re-marked.
                if (wybLewa.gameObject.activeSelf != wybor) { wybLewa.gameObject.SetActive(wybor); if (wybor) ZaznaczWiersz(); }
                // The options column is shown exactly when the list is hidden.
                if (lewaOpcje.gameObject.activeSelf == wybor) lewaOpcje.gameObject.SetActive(!wybor);
                if (srodek.gameObject.activeSelf != jest) srodek.gameObject.SetActive(jest);
                PokazMapePolski(!jest);
                // Horizontal layout rebuilds the centre and the card with left options only on
                // their own signature changes.
                if (ss != sygSrodek) { sygSrodek = ss; BudujSrodekPoz(); }
                if (sp != sygT) { sygT = sp; BudujKarte(); BudujLewaPoz(); }
                return;
            }
            // In selection mode only the two flags enter this signature; the list rebuilds through
            // its own signature, so list changes do not relayout the column.
            string sygP = jest + "|" + kilkaWybor + "|" + (jest ? ss + "|" + sp + (kilkaWybor ? "|" + sl : "") : "");
            if (sygP == sygPion) return;
            // Centre and card signatures are stored too, so they match what the column was just
            // built from.
            sygPion = sygP; sygSrodek = ss; sygT = sp;
            float wys;
            if (!jest)
            {
                // wybór: mapa Polski + lista tras
                if (przeplyw.gameObject.activeSelf) przeplyw.gameObject.SetActive(false);
                wybLewa.anchoredPosition = Vector2.zero;
                if (!wybLewa.gameObject.activeSelf) wybLewa.gameObject.SetActive(true);
                PokazMapePolski(true);
                ZaznaczWiersz();
                // Page height ends 4 units below the list.
                wys = U.lista.yMax + 4f;
            }
            else
            {
                if (!przeplyw.gameObject.activeSelf) przeplyw.gameObject.SetActive(true);
                // Route view height is whatever the flow reports plus one spacing.
                wys = BudujPrzeplyw(kilkaWybor) + PionOdstep;
            }
            UstawWysokoscStrony(stronaT, wys);
            // A pending jump to the open window wins; otherwise switching between selection and
            // route view scrolls to the top.
            if (przewinDoOkna && jest && okno.Length > 0) PokazWKolumnie(pionOknoY);
            // zmiana między wyborem a widokiem trasy zaczyna od góry
            else if (jest != pionWidok) PokazWKolumnie(-PionStrony);
            pionWidok = jest;
            // The jump to the window is one-shot and cleared after each relayout.
            przewinDoOkna = false;
        }

        /// <summary>Wraca do wyboru trasy na telefonie (przycisk LISTA TRAS).</summary>
        void WrocDoListy()
        {
            // Clearing the window, pointer and dropdown means the next route view opens without
            // them.
            widokTrasy = false;
            okno = "";
            wskazuje = false;
            rozw = "";
            Odswiez();
            // On vertical phones the page also scrolls back to the top.
            if (fmt == FormatMenu.TelPion) PokazWKolumnie(-PionStrony);
        }

        /// <summary>Ten sam guzik powrotu do listy tras na obu orientacjach.</summary>
        void GuzikListy(RectTransform P, float x, float y, float h)
        {
            // The button is a fixed 196 wide on both orientations.
            var guzik = MenuNowe.Skos(P, "ListaTras", x, y, 196f, h, MenuNowe.Niebieski, PionOdstep, true, true, true);
            MenuNowe.Znak(guzik.transform, "lewo", 22f, (h - 16f) * 0.5f, 16f, Color.white, 2.4f);
            MenuNowe.Napis(guzik.transform, "T", "LISTA TRAS", 46f, 0f, 138f, h, 15f,
                           Color.white, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft).characterSpacing = 1f;
            MenuNowe.Klik(guzik, WrocDoListy);
        }

        /// <summary>Tel Poz: środek to otwarte okno albo kwadratowa mapa trasy.</summary>
        void BudujSrodekPoz()
        {
            Wyczysc(srodek);
            if (!widokTrasy || wpis == null) return;
            var u = U; float gora = u.krokTop;
            float msh = u.mapa.height;
            if (okno.Length > 0 && Widoczna(okno))
            {
                // An open window spans from the map's left edge to X1 and down to one spacing
                // above JEDŹ.
                OX = u.mx; OY = gora; OW = X1 - u.mx; OH = u.karta.yMax - u.jedzH - PionOdstep - gora;
                BudujOkno();
            }
            else
            {
                // The route map is a square of the smaller of map width and height, centred; with
                // width 400 and height 300 it is 300 square, shifted 50 right.
                float msz = Mathf.Min(u.mw, msh);
                MapaTrasyKlik(srodek, u.mx + (u.mw - msz) * 0.5f, gora + (msh - msz) * 0.5f, msz);
            }
        }

        /// <summary>
        /// Tel Poz: lewa kolumna widoku trasy, guzik listy i pod nim kafle opcji
        /// w dwóch kolumnach (przy biegu profil i plansza biegu).
        /// </summary>
        void BudujLewaPoz()
        {
            Wyczysc(lewaOpcje);
            if (wpis == null || !widokTrasy) return;
            var u = U;
            // The column starts at the search field's top, with the list button above the content.
            float yy = u.szuk.y;
            GuzikListy(lewaOpcje, X0, yy, 48f);
            yy += 60f;
            if (bieg)
            {
                // profil trasy zostaje nad planszą, plansza tylko gdy się mieści
                BudujProfil(lewaOpcje, X0, yy, u.lista.width, 212f);
                // The run panel is placed only if at least 150 units remain under the profile.
                if ((FH - 8f - (yy + 212f + 10f)) >= 150f) PlanszaBiegu(lewaOpcje, X0, yy + 212f + 10f, u.lista.width);
            }
            else
            {
                int n = 0;
                // Rows are counted from visible tiles only; for 5 tiles rows = 3.
                foreach (var kId in OknaIds) if (Widoczna(kId)) n++;
                int rz = Mathf.Max(1, (n + 1) / 2);
                // Tile height fills the remaining height less 10-unit gaps, capped at 136; e.g. FH
                // 700, yy 100 and 3 rows give floor(572/3) = 190, so 136.
                float hk = Mathf.Min(136f, Mathf.Floor(((FH - 8f) - yy - (rz - 1) * 10f) / rz));
                KafleOpcji(lewaOpcje, X0, yy, u.lista.width, 2, hk, 10f);
            }
        }

        /// <summary>
        /// Tel Pion: widok trasy w jednej kolumnie: guzik listy, karta, opcje,
        /// potem otwarte okno albo mapa trasy z profilem.
        /// Zwraca y pod ostatnim elementem.
        /// </summary>
        float BudujPrzeplyw(bool kilkaWybor)
        {
            Wyczysc(przeplyw);
            // The download references pointed into the destroyed content, so they are cleared
            // before rebuilding.
            pobProc = null; pobIle = null; pobPasek = null;
            var P = przeplyw;
            var u = U; float setki = X1 - X0;
            float yy = u.szuk.y;
            GuzikListy(P, X0, yy, 54f);
            yy += 54f + 12f;
            // The card container is recreated inside the flow; KartaTresc returns its content
            // height, which advances y.
            prawa = MenuNowe.Pusty(P, "Karta", X0, yy, setki, 10f);
            yy += KartaTresc(u.kadr) + 14f;
            // The y of the options is kept for scrolling to them later.
            pionOpcjeY = yy;
            if (bieg) yy = PlanszaBiegu(P, X0, yy, setki) + 14f;
            else yy = KafleOpcji(P, X0, yy, setki, 2, 70f, 8f) + 14f;
            if (okno.Length > 0 && Widoczna(okno))
            {
                // Window height starts at 760; the height the window actually takes is read back
                // from oknoWys.
                OX = X0; OY = yy; OW = setki; OH = 760f;
                // Stored so a pending scroll can bring the window into view.
                pionOknoY = yy;
                BudujOkno();
                yy += oknoWys + 14f;
            }
            else
            {
                MapaTrasyKlik(P, X0, yy, setki);
                // The route map is square, as tall as the column is wide.
                yy += setki + PionOdstep;
                BudujProfil(P, X0, yy, setki, 212f);
                yy += 224f;
            }
            // przy wyborze kilku tras lista zjeżdża pod widok trasy
            if (kilkaWybor)
            {
                // The list is shifted down so its search row lands at the current y under the
                // route view.
                wybLewa.anchoredPosition = new Vector2(0f, -(yy - u.szuk.y));
                if (!wybLewa.gameObject.activeSelf) wybLewa.gameObject.SetActive(true);
                PokazMapePolski(true);
                ZaznaczWiersz();
                // The page grows by the list's height from the search row to its bottom plus 8.
                yy += u.lista.yMax - u.szuk.y + 8f;
            }
            else if (wybLewa.gameObject.activeSelf) wybLewa.gameObject.SetActive(false);
            return yy;
        }

        /// <summary>
        /// Tel Pion: pasek wybranej trasy u dołu i kafel Pobierz obok JEDŹ;
        /// przebudowa tylko przy zmianie, sam procent pobierania odświeżany w miejscu.
        /// </summary>
        void OdswiezDolPion()
        {
            // Runs only on vertical phones once the bar and JEDŹ have been built.
            if (fmt != FormatMenu.TelPion || wybDol == null || jedzTT == null) return;
            // The bar shows only on page 1 with a route selected and not in route view.
            bool pas = strona == 1 && wpis != null && !widokTrasy;
            MapState ms = MapState.Ready; long bt = 0; float pr = 0f;
            if (pas) ms = StanWyb(out bt, out pr);
            // The Download tile appears only when no full variant is chosen and the map needs
            // downloading, failed or is offline.
            bool kafel = pas && pelnaWyb == null && (ms == MapState.Download || ms == MapState.Error || ms == MapState.Offline);
            // JEDŹ odsuwa sie wtedy o kafel Pobierz
            var ttRT = (RectTransform)jedzTT.transform.parent;
            // With the tile present JEDŹ starts after the tile and a gap and narrows by the same
            // amount.
            float px = kafel ? X0 + PionKafel + PionOdstep : X0, pw = kafel ? X1 - X0 - PionKafel - PionOdstep : X1 - X0;
            // The half-unit tolerance keeps JEDŹ from being resized and restyled on every call.
            if (Mathf.Abs(ttRT.anchoredPosition.x - px) > 0.5f || Mathf.Abs(ttRT.sizeDelta.x - pw) > 0.5f)
            {
                ttRT.anchoredPosition = new Vector2(px, ttRT.anchoredPosition.y);
                ttRT.sizeDelta = new Vector2(pw, ttRT.sizeDelta.y);
                UstawJedz(jedzTT, jedzNapis, strona == 1 ? krojJedzT : 0f);
            }
            if (wybDol.gameObject.activeSelf != pas) wybDol.gameObject.SetActive(pas);
            // Hiding the bar clears its signature so it is rebuilt when it shows again.
            if (!pas) { sygDolPion = ""; return; }

            int os = OsobyWyb();
            // The download percent is not part of the signature, so progress alone does not
            // rebuild the bar.
            string syg = WybranyId() + "|" + (int)ms + "|" + os + "|" + Jezyk.En + "|" + bt;
            if (syg != sygDolPion) { sygDolPion = syg; BudujDolPion(ms, bt, pr, os, kafel); }
            else if (ms == MapState.Downloading && dolProc != null)
            {
                string nt = " · " + ProcentPob(pr);
                if (dolProc.text != nt)
                {
                    dolProc.text = nt;
                    // Measuring against a 4000 width keeps the text on one line.
                    float wp = Mathf.Ceil(dolProc.GetPreferredValues(nt, 4000f, dolProc.rectTransform.sizeDelta.y).x) + 1f;
                    dolProc.rectTransform.sizeDelta = new Vector2(wp, dolProc.rectTransform.sizeDelta.y);
                }
            }
        }

        /// <summary>Tel Pion wybór trasy: plansza trasy i przycisk Pobierz w jednym szarym panelu u dolu.</summary>
        void BudujDolPion(MapState stan, long bajty, float prog, int osoby, bool kafel)
        {
            Wyczysc(wybDol);
            // The percent label is set again only if the new bar contains a percent item.
            dolProc = null;
            var P = wybDol;
            // yd is the top of the JEDŹ row and yp the top of the info block 90 units above it.
            float w = X1 - X0, yd = FH - 8f - PionJedz, yp = yd - 90f;
            Color dim = MenuNowe.Alfa(MenuNowe.Granat, 0.96f);
            // A gradient above the panel fades from transparent into the panel colour.
            MenuNowe.Grad(P, "Zanik", 0f, yp - 30f, FW, 26f, MenuNowe.Alfa(MenuNowe.Granat, 0f), dim, false, false);
            // The background runs 200 units past the frame bottom.
            MenuNowe.Prost(P, "Tlo", 0f, yp - 4f, FW, FH - yp + 4f + 200f, dim, true);
            // An almost transparent panel serves as the click area that opens the route view.
            var info = MenuNowe.Prost(P, "Info", X0, yp, w, 80f, new Color(0f, 0f, 0f, 0.001f), true);
            var it = info.transform;
            float wMi = 136f, hMi = 78f;
            var mini = MenuNowe.Prost(it, "Mini", 0f, 0f, wMi, hMi, KadrTlo);
            // The mask clips the photo or map crop to the thumbnail.
            mini.gameObject.AddComponent<RectMask2D>();
            var foto = MenuNowe.Foto(mini.transform, "Foto", 0f, 0f, wMi, hMi);
            // The route photo is preferred; otherwise a map crop with the thumbnail's aspect ratio
            // is used.
            if (wpis.povImage != null)
            {
                MenuNowe.UstawFoto(foto, wpis.povImage, 0.5f, 1f);
            }
            else if (wpis.CropMap(wMi / hMi, 0.1f, out var tex, out var rect, out var uv))
            {
                foto.texture = tex; foto.uvRect = rect; foto.color = Color.white;
            }
            MenuNowe.Prost(mini.transform, "Gora", 0f, 0f, wMi, 3f, MenuNowe.Lim);

            float tx = w - wMi - 14f;
            var poz = PozWpisu();
            string nz = (poz != null ? TytulPoz(poz) : TytulTrasy(wpis)).ToUpperInvariant();
            var nazwa = MenuNowe.Napis(it, "Nazwa", nz, wMi + 14f, 0f, tx,
                                       14.5f * 2.6f, 14.5f, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.TopLeft, true);
            nazwa.enableAutoSizing = false;
            nazwa.fontSize = 14.5f;
            nazwa.lineSpacing = -8f;
            nazwa.overflowMode = TextOverflowModes.Ellipsis;
            nazwa.maxVisibleLines = 2;
            nazwa.gameObject.AddComponent<JezykBez>();
            // Name height is capped at 2.4 lines of 14.5, i.e. 34.8.
            float nv = Mathf.Min(14.5f * 2.4f, Mathf.Ceil(nazwa.GetPreferredValues(nz, tx, 0f).y));
            nazwa.rectTransform.sizeDelta = new Vector2(tx, nv + 2f);

            // wysokości wierszy: liczby 13,5, link 11
            float fnt = Mathf.Ceil(13.5f * 1.3f);
            float fmn = Mathf.Ceil(11f * 1.3f);
            // liczby w połowie luzu między nazwą a linkiem, co najmniej 4 pod nazwą
            float luz = hMi - nv - 13.5f - 11f;
            // With a name 18 high: luz = 78 - 18 - 13.5 - 11 = 35.5, fnt = 18, so the numbers row
            // sits at 18 + 17.75 - 2.25 = 33.5.
            float mnG = nv + Mathf.Max(4f, luz * 0.5f) - (fnt - 13.5f) * 0.5f;

            // dystans, przewyższenie oraz osoby i stan pobrania
            var miara = new List<(string tx, Color kol, bool tłust, bool grot, int waga)>();
            // Weight 0 items always stay, 1 marks the download percent, 2 people and 3 the
            // downloaded label; higher weights are dropped first.
            miara.Add((Jezyk.Liczba(KartaWpis.km, "0.0") + " km", MenuNowe.Lim, true, false, 0));
            miara.Add((" · ", MenuNowe.Tekst2, false, false, 0));
            miara.Add((Mathf.RoundToInt(Przewyzszenie(KartaWpis)) + " m", MenuNowe.Tekst2, false, true, 0));
            if (osoby > 0) miara.Add((" · " + RoutePresence.Dopisek(osoby), MenuNowe.Lim, true, false, 2));
            if (stan == MapState.Downloading) miara.Add((" · " + ProcentPob(prog), MenuNowe.Lim, true, false, 1));
            else if (Pobrana(stan)) miara.Add((" · " + Jezyk.T("POBRANA"), MenuNowe.Lim, true, false, 3));

            // The climb arrow is 11 units, about 0.85 of the font size.
            float gr = Mathf.Round(13.5f * 0.85f);
            var szer = new List<float>();
            float suma = 0f;
            foreach (var d in miara)
            {
                // Each item is built once only to measure it and destroyed immediately, so the
                // temporary label does not stay in the panel.
                var t = NapisW(it, "Miara", d.tx, 0f, fnt, 13.5f, Color.white, d.tłust, 0f, true, null, 0f);
                // Items with an arrow also reserve its width and a 4 gap.
                float wyr = t.rectTransform.sizeDelta.x + (d.grot ? gr + 4f : 0f);
                UnityEngine.Object.DestroyImmediate(t.gameObject);
                szer.Add(wyr); suma += wyr;
            }
            // za szeroko: najpierw znika POBRANA, potem osoby
            for (int waga = 3; waga >= 2 && suma > tx; waga--)
                for (int i = miara.Count - 1; i >= 0; i--)
                    if (miara[i].waga == waga)
                    {
                        // All items of the current weight are removed at once; weights 0 and 1 are
                        // never removed, so the row can still exceed tx.
                        suma -= szer[i];
                        miara.RemoveAt(i); szer.RemoveAt(i);
                    }
            float mx = wMi + 14f;
            for (int i = 0; i < miara.Count; i++)
            {
                var d = miara[i];
                if (d.grot)
                {
                    // The arrow is centred vertically within the numbers row.
                    MenuNowe.Znak(it, "wgore", mx, mnG + (fnt - gr) * 0.5f, gr, d.kol, 2f);
                    mx += gr + 4f;
                }
                var t = NapisW(it, "Liczby" + i, d.tx, mx, fnt, 13.5f, d.kol, d.tłust, 0f, true,
                               null, mnG);
                if (d.waga == 1) dolProc = t;     // procent odswiezany w OdswiezDolPion
                mx += t.rectTransform.sizeDelta.x;
            }

            // link do widoku trasy z ustawieniami
            float lw = hMi - fmn + 1f;
            // The link sits on the thumbnail's bottom line: fmn = 15, so its y is 78 - 15 + 1 =
            // 64.
            var lnk = NapisW(it, "Link", "SZCZEGÓŁY I USTAWIENIA", wMi + 14f, fmn, 11f,
                             MenuNowe.Lim, true, 7f, false, null, lw);
            // The chevron follows the measured link width with a 5 gap.
            MenuNowe.Znak(it, "prawo", wMi + 14f + lnk.rectTransform.sizeDelta.x + 5f, lw + (fmn - 10f) * 0.5f,
                          10f, MenuNowe.Lim, 2.6f);
            MenuNowe.Klik(info, PokazTrase).jasnosc = 1.15f;

            // Without the tile, JEDŹ keeps the full width and the panel is done.
            if (!kafel) return;
            float hp = PionJedz;
            var pob = MenuNowe.Skos(P, "Pobierz", X0, yd, PionKafel, hp, PobDoTlo, PionOdstep, true, true, true);
            bool blad = stan == MapState.Error, brak = stan == MapState.Offline;
            // The caption shows the error or offline text, otherwise the size when known,
            // otherwise nothing.
            string rz = blad ? "spróbuj jeszcze raz" : brak ? "brak internetu"
                      : bajty > 0 ? Rozmiar(bajty) : "";
            const float s = 24f;
            // Icon and label take 46 units, plus 19 with a caption; gt centres that block in the
            // tile.
            float polka = 46f + (rz.Length > 0 ? 19f : 0f);
            float gt = Mathf.Round((hp - polka) * 0.5f);
            MenuNowe.Znak(pob.transform, "pobierz", 93f, gt, s, MenuNowe.Lim, 2.6f);
            float gn = gt + s + 7f - 2.5f;
            var txPob = NapisW(pob.transform, "T", "POBIERZ", 0f, 20f, 15f, MenuNowe.Tekst,
                               false, 3f, false, MenuNowe.Tytul, gn);
            // napis na srodku kafla
            txPob.rectTransform.anchoredPosition = new Vector2(
                Mathf.Round((PionKafel - txPob.rectTransform.sizeDelta.x) * 0.5f), txPob.rectTransform.anchoredPosition.y);
            if (rz.Length > 0)
            {
                // The caption is amber on error.
                var txR = NapisW(pob.transform, "R", rz, 0f, 17f, 13f, blad ? Bursztyn : MenuNowe.Tekst2,
                                 true, 0f, !blad && !brak, null, gt + s + 7f + 15f + 6f - 2f);
                txR.rectTransform.anchoredPosition = new Vector2(
                    Mathf.Round((PionKafel - txR.rectTransform.sizeDelta.x) * 0.5f), txR.rectTransform.anchoredPosition.y);
            }
            // The tap starts the download only when the download UI exists and a route is
            // selected, then refreshes the menu in every case.
            MenuNowe.Klik(pob, () =>
            {
                if (MapTilesDownloadUi.I != null && wpis != null)
                {
                    UnityEngine.Debug.Log("[menu2] menu jazdy: POBIERZ " + wpis.routeId + " (telefon, bez trenażera)");
                    MapTilesDownloadUi.I.StartDownload(wpis);
                }
                Odswiez();
            }).jasnosc = 1.30f;
        }
    }
}
