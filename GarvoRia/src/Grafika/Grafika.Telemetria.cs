/*
 * Draws a training-report card onto a RectTransform in one of three formats, taking its vertical
 * positions from a per-format Uklad. Zbuduj is the only entry point. It paints a background grid,
 * then the photo with two corner labels, then a title row with the time and distance, then up to
 * u.n signal strips above a shared time axis. It ends with either a map, a number grid and a
 * footer (Post and the default format) or only a number grid and a partner strip (Kwadrat). Opis
 * supplies each strip's text and Slad draws its trace, both driven by one Motyw built in Zbuduj.
 * Every vector drawer from GrafikaUi.Wektor is filled with shapes and then closed with Gotowe.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static GarvoRia.Grafika.GrafikaUi;

namespace GarvoRia.Grafika {
    /// <summary>
    /// Karta TELEMETRIA — raport treningu. Trzy formaty, jeden wynik:
    /// Post 1080×1350 · Story 1080×1920 · Kwadrat 1080×1080.
    /// Karta używa wspólnej biblioteki: moduły Wykres (mapa, krzywa mocy), partnerzy, logo strony,
    /// ramka biała 18 %. Pasy „pasków sygnału” — lewa strona paska = start, prawa = meta;
    /// mapa trasy kolorowana strefami; oś czasu z podziałkami.
    /// Dane wejściowe = te same co u innych kart, czyta je GrafikaZbieracz.
    /// </summary>
    public static class GrafikaTelemetria {
        /// <summary>
        /// Palette shared by every part of the card.
        /// </summary>
        private static readonly Color32 Tlo = GrafikaUi.K("07090d");
        private static readonly Color32 Tekst = GrafikaUi.K("e8ecf4");
        private static readonly Color32 Szary = GrafikaUi.K("8a94a7");
        private static readonly Color32 Os = GrafikaUi.K("7d8799");
        private static readonly Color32 Lime = GrafikaUi.K("cef714");
        private static readonly Color32 Bialy = GrafikaUi.K("ffffff");
        /// <summary>
        /// Line-height factor passed to Bazowa and used for the fixed offsets below, e.g. a 34 px
        /// title takes 34 × 1.6 = 54.4 px. It is also passed to LiniaPrzerywana for the plan line.
        /// </summary>
        private const float LH = 1.6f;

        /// <summary>Uchwyty y dla danego formatu.</summary>
        private sealed class Uklad {
            public float fotY, fotH;                 // zdjęcie trasy
            public float gl;                         // górny rząd: tytuł / czas
            public float sl, slH;                    // pierwszy ślad i wysokość rzędu śladu
            public int n;                            // maks. liczba śladów
            /// <summary>
            /// Zbuduj reads dol == 0 as the signal to take the compact branch without the map.
            /// </summary>
            public float dol = 0f, dolH = 0f;        // dolny rząd mapa + siatka liczb (0 = ciasny Kwadrat)
            public float st;                         // y stopki (logo, partnerzy)
        }

        /// <summary>
        /// Only Post and Kwadrat are matched explicitly; any other format gets the last, taller
        /// layout. Kwadrat leaves dol, dolH and st at 0.
        /// </summary>
        private static Uklad U(GrafikaFormat f) {
            switch (f) {
                case GrafikaFormat.Post:      return new Uklad { fotY = 56, fotH = 250, gl = 330, sl = 408, slH = 100, n = 5, dol = 950, dolH = 330, st = 1350 };
                case GrafikaFormat.Kwadrat:   return new Uklad { fotY = 44, fotH = 160, gl = 220, sl = 296, slH = 92, n = 4 };
                default:                      return new Uklad { fotY = 232, fotH = 360, gl = 618, sl = 700, slH = 108, n = 5, dol = 1290, dolH = 360, st = 1700 };
            }
        }

        public static void Zbuduj(RectTransform k, GrafikaDane d, GrafikaFormat f, GrafikaOpcje o, GrafikaZasoby z) {
            Uklad u = U(f);
            float H = GrafikaRender.Wysokosc(f);
            var M = z.Mono;
            var MG = z.MonoGruby;

            // Siatka 40 px.
            GrafikaWykres plo = GrafikaUi.Wektor(k, 0, 0, 1080, H, "tlo");
            plo.Prostokat(0, 0, 1080, H, Tlo);
            Color32 siat = GrafikaUi.K("ffffff", 0.028f);
            // Background grid lines are 1 px wide and 40 px apart: 27 columns across 1080, and
            // rows while y < H.
            for (float x = 0; x < 1080; x += 40) plo.Prostokat(x, 0, 1, H, siat);
            for (float y = 0; y < H; y += 40) plo.Prostokat(0, y, 1080, 1, siat);
            plo.Gotowe();

            // ── GÓRA: zdjęcie trasy + rogi.
            GrafikaUi.Foto(k, d.foto, 41, u.fotY + 1, 998, u.fotH - 2, d.fotoX, 0.62f, 1f);
            // The photo above is inset by 1 px on each side (x 41, width 998), so this 1 px frame
            // around 1000 px stays visible.
            Ramka(k, 40, u.fotY, 1000, u.fotH, GrafikaUi.K("ffffff", 0.18f));
            // Left label is anchored by its top-left corner and gets the dot. Right label is
            // anchored by its bottom-right corner, 10 px inside the photo.
            Rog(k, M, 50, u.fotY + 10, "KAMERA · " + d.tryb, true, false);
            Rog(k, M, 1030, u.fotY + u.fotH - 10, d.data, false, true);

            // ── PASEK TYTUŁU.
            float pt = u.gl;
            GrafikaUi.TekstB(k, d.trasa, MG, 34, Tekst, 40, pt + GrafikaUi.Bazowa(MG, 34, LH), 640, Kotwica.Lewo, 2, false, true, 14);
            // The subtitle starts one title line (54.4) plus 6 px below the row top.
            GrafikaUi.TekstB(k, "<color=#cef714>" + d.tryb + "</color> · " + GrafikaZbieracz.MetaPod(d, o),
                M, 18, Szary, 40, pt + 54.4f + 6 + GrafikaUi.Bazowa(M, 18, LH), 680, Kotwica.Lewo, 8, false, true, 10);
            // Prawo: czas, a obok km na tej samej linii bazowej.
            float cy = u.gl + 89.2f - 46 + GrafikaUi.Bazowa(MG, 46, 1); // baseline czasu — i km stoi na niej
            // The km text is drawn first, right-aligned at 1040, so its measured width can push
            // the time left.
            TMPro.TextMeshProUGUI kmT = GrafikaUi.TekstB(k, d.kmTxt + " km", M, 20, Szary, 1040, cy, 300, Kotwica.Prawo, 0, false, false, 8);
            // The time ends 8 px before the km text, sharing its baseline cy.
            GrafikaUi.TekstB(k, d.czasTxt, MG, 46, Lime, 1040 - GrafikaUi.Szer(kmT) - 8, cy, 400, Kotwica.Prawo, 0, false, false, 8);

            // Linia między nagłówkiem a paskami.
            GrafikaWykres lin = GrafikaUi.Wektor(k, 40, u.gl + 89.2f + 12, 1000, 1, "linia");
            // The divider sits 12 px under the header bottom computed above.
            lin.Prostokat(0, 0, 1000, 1, GrafikaUi.K("ffffff", 0.18f));
            lin.Gotowe();

            // ── PASKI SYGNAŁU: lewa = start, prawa = meta.
            List<GrafikaSlad> wyb = new List<GrafikaSlad>();
            // Strips keep the order of d.slady. Heart rate is skipped unless TetnoWidoczne, and
            // nothing is added past u.n.
            foreach (GrafikaSlad s in d.slady)
                if (s != GrafikaSlad.Tetno || GrafikaZbieracz.TetnoWidoczne(d, o))
                    if (wyb.Count < u.n) wyb.Add(s);
            // Altitude fills a free slot when elevation data exists and it wasn't already picked.
            // E.g. Kwadrat (n = 4) with three traces gets altitude as the fourth.
            if (wyb.Count < u.n && !wyb.Contains(GrafikaSlad.Wysokosc) && d.h.Length > 0) wyb.Add(GrafikaSlad.Wysokosc);

            // One theme shared by all strips; Slad and the map take modified copies via Kopia.
            Motyw m = new Motyw {
                font = M, fontGruby = MG, fs = 15, gr = 2.6f,
                tlo = Tlo, tekst = Tekst, tekst2 = Os, siatka = GrafikaUi.K("ffffff", 0.07f),
                akcent = Lime, czerw = GrafikaUi.K("ff4d61"), tetno = GrafikaUi.K("ff4d61"),
                fill = GrafikaUi.K("cef714", 0.12f), fillMocny = GrafikaUi.K("cef714", 0.3f),
                linia = Lime, planK = Bialy, ftpK = Lime,
                osie = false, znaczniki = false,       // pasek ma własną oś czasu
                hr = GrafikaZbieracz.TetnoWidoczne(d, o), ftp = GrafikaZbieracz.FtpWidoczne(d, o),
            };
            for (int i = 0; i < wyb.Count; i++) {
                // Rows are stacked by slH, e.g. Post's second strip starts at 408 + 100 = 508.
                float row = u.sl + i * u.slH;
                Opis(wyb[i], d, out string nz, out string av, out string bv);
                GrafikaUi.TekstB(k, nz, MG, 19, Tekst, 40, row + 8 + GrafikaUi.Bazowa(MG, 19, LH), 196, Kotwica.Lewo, 12, false, true, 11);
                // Offset 30.4 is the 19 px name line (19 × 1.6) plus 6. Empty values from Opis are
                // not drawn.
                if (av.Length > 0) GrafikaUi.TekstB(k, av, M, 16, Szary, 40, row + 8 + 30.4f + 6 + GrafikaUi.Bazowa(M, 16, LH), 196, Kotwica.Lewo, 0, false, true, 9);
                // Adds the 16 px line (25.6) plus 6 more to sit under the first value.
                if (bv.Length > 0) GrafikaUi.TekstB(k, bv, M, 16, Szary, 40, row + 8 + 30.4f + 6 + 25.6f + 6 + GrafikaUi.Bazowa(M, 16, LH), 196, Kotwica.Lewo, 0, false, true, 9);
                // The trace box starts at x 240, right of the 196 px text column, with 8 px
                // margins above and below.
                RectTransform br = GrafikaUi.Box(k, "slad", 240, row + 8, 800, u.slH - 16);
                Slad(br, wyb[i], d, 800, u.slH - 16, m);
                // Thin separator along the bottom pixel of each row.
                GrafikaWykres kr = GrafikaUi.Wektor(k, 40, row + u.slH - 1, 1000, 1, "linia");
                kr.Prostokat(0, 0, 1000, 1, GrafikaUi.K("ffffff", 0.08f));
                kr.Gotowe();
            }

            // Oś czasu (wspólna dla pasków): podziałki co 5 min (10 gdy jazda przekracza 50 min).
            float Wid = Mathf.Max(1f, d.czasCaly);
            // The axis starts 6 px below the last drawn strip, so it moves up when fewer strips
            // were chosen.
            float axT = u.sl + wyb.Count * u.slH + 6;
            float axB = axT + GrafikaUi.Bazowa(M, 14, LH);
            // Step switches to 10 min above 3000 s (50 min).
            int step = Wid > 3000 ? 10 : 5;
            // Ticks stop before x offset 690 so they don't run into the total at the right. E.g.
            // Wid 3600, step 10: minute 50 lies at 666.7 and is drawn, minute 60 would lie at 800
            // and ends the loop. Minute 0 is left-aligned so it starts at the strip edge.
            for (int mn = 0; 800f * mn * 60f / Wid < 800 - 110; mn += step)
                GrafikaUi.TekstB(k, mn.ToString(), M, 14, Os, 240 + 800f * mn * 60f / Wid, axB, 80, mn > 0 ? Kotwica.Srodek : Kotwica.Lewo, 0, false, false, 8);
            // Total duration, right-aligned at the card's right margin.
            GrafikaUi.TekstB(k, GrafikaLiczenie.Czas(Wid) + " min", M, 14, Os, 1040, axB, 200, Kotwica.Prawo, 0, false, false, 8);

            // ── DÓŁ: mapa (lewa), siatka liczb (prawa).
            List<GrafikaLiczba> kom = new List<GrafikaLiczba>(d.glowne);
            // All number lists are merged in order, then filtered by Liczby.
            kom.AddRange(d.pasek); kom.AddRange(d.wiecej);
            List<GrafikaLiczba> wid = GrafikaZbieracz.Liczby(kom, d, o);

            // Map and footer appear only in layouts with a lower row; Kwadrat falls to the else
            // branch.
            if (u.dol > 0) {
                GrafikaWykres box = GrafikaUi.Wektor(k, 40, u.dol, 400, u.dolH, "mapa");
                // Translucent backing under the map area.
                box.Prostokat(0, 0, 400, u.dolH, GrafikaUi.K("07090d", 0.6f));
                box.Gotowe();
                Ramka(k, 40, u.dol, 400, u.dolH, GrafikaUi.K("ffffff", 0.14f));
                GrafikaUi.TekstB(k, "MAPA · KOLOR = STREFA", M, 15, Szary, 40 + 11, u.dol + 9 + GrafikaUi.Bazowa(M, 15, LH), 380, Kotwica.Lewo, 12, false, false, 8);
                // The map sits 1 px in and 27 px down to clear the caption. It uses a copy of the
                // theme with 18 px padding and a 3 px line.
                GrafikaModuly.Wykres(GrafikaWykresTyp.Mapa, k, 41, u.dol + 27, 400, u.dolH - 30, d,
                    m.Kopia(w => { w.pad = 18; w.gr = 3f; }));

                // Partnerzy pod siatką tylko w Poście; wtedy siatka krótsza, a stopka niżej.
                Texture partnerzy = d.partnerzyCiemne;
                // Partners below the grid only in Post and only when the texture exists.
                bool pod = partnerzy != null && f == GrafikaFormat.Post;
                // The grid starts at index 4, so the first four numbers are skipped. It uses 2
                // columns of (570 − 22) / 2 = 274 px and 12 tiles instead of 14 when partners go
                // below.
                Siatka(k, M, MG, wid, 4, pod ? 12 : 14, 2, 470, u.dol - 6, 570);
                // The footer moves down 20 px when partners sit below the grid.
                float stronaY = pod ? u.st + 20f : u.st;
                if (f == GrafikaFormat.Post) {
                    // Post always uses the below-footer placement; every other format with a map
                    // puts partners 14 px above the footer.
                    GrafikaUi.PartnerzyPod(k, partnerzy, stronaY + 40f + 30f, M, Szary, 760, 36, 14);
                } else {
                    GrafikaUi.PartnerzyNad(k, partnerzy, stronaY - 14f, M, Szary, 760, 36, 14);
                }
                // The logo is drawn only when a texture is supplied.
                if (z.logo != null) GrafikaUi.Logo(k, z.logo, 40, stronaY, 40, false, false);
                GrafikaUi.TekstB(k, "GARVORIA.PL", M, 19, Szary, 1040, stronaY + 4.8f + GrafikaUi.Bazowa(M, 19, LH), 500, Kotwica.Prawo, 16, false, false, 8);
            } else {
                // Kwadrat: ciasny — tylko siatka liczb i pas partnerów.
                Siatka(k, M, MG, wid, 4, 9, 3, 40, axT + 34, 1000);
                // In Kwadrat the grid uses 3 columns from just under the axis, and partners are
                // pinned 34 px above the bottom edge.
                GrafikaUi.PartnerzyNad(k, d.partnerzyCiemne, GrafikaRender.Wysokosc(f) - 34, M, Szary, 760, 36, 14);
            }
        }

        private static void Ramka(RectTransform k, float x, float y, float w, float h, Color32 c) {
            GrafikaWykres b = GrafikaUi.Wektor(k, x, y, w, h, "ramka");
            // The side edges run from 1 to h − 2, so corner pixels are painted once. With
            // translucent colours, overlapping rectangles would show darker corners.
            b.Prostokat(0, 0, w, 1, c); b.Prostokat(0, h - 1, w, 1, c); b.Prostokat(0, 1, 1, h - 2, c); b.Prostokat(w - 1, 1, 1, h - 2, c);
            b.Gotowe();
        }

        /// <summary>Rogowy monit: półprzezroczyste czarne tło, tekst, opcjonalnie czerwona kropka.</summary>
        private static void Rog(RectTransform k, TMPro.TMP_FontAsset M, float x, float y, string s, bool kropka, bool odPrawej) {
            // Label width is measured at 17 px, the size used for the text below.
            float ws = GrafikaUi.Szer(k, s, M, 17, 8);
            // Width is 10 px padding on each side plus the text, plus 20 px reserved for the dot.
            // E.g. 120 px text with a dot gives 160.
            float w = 10 * 2 + ws * 1 + (kropka ? 10 + 10 : 0);
            float h = 39.2f;
            // With odPrawej the given point is treated as the bottom-right corner.
            float px = odPrawej ? x - w : x, py = odPrawej ? y - h : y;
            GrafikaWykres b = GrafikaUi.Wektor(k, px, py, w, h, "rog");
            b.Prostokat(0, 0, w, h, GrafikaUi.K("07090d", 0.82f));
            float bz = py + 6 + GrafikaUi.Bazowa(M, 17, LH);
            // Lewy monit (KAMERA) ma czerwoną kropkę przed tekstem.
            if (kropka) b.Kolo(16, bz - py - 7, 6, GrafikaUi.K("ff4d61"));
            b.Gotowe();
            // The text starts after the left padding and, when present, the dot space.
            GrafikaUi.TekstB(k, s, M, 17, Tekst, px + 10 + (kropka ? 10 + 10 : 0), bz, ws + 20, Kotwica.Lewo, 8, false, false, 8);
        }

        /// <summary>Siatka kafelków liczbowych: liczba grubym fontem, jednostka i podpis zwykłym.</summary>
        private static void Siatka(RectTransform k, TMPro.TMP_FontAsset M, TMPro.TMP_FontAsset MG,
            List<GrafikaLiczba> kom, int od, int ile, int kol, float x, float y, float w) {
            // Column width after 22 px gaps, e.g. w 1000, kol 3 gives (1000 − 44) / 3 ≈ 318.7.
            float kw = (w - 22 * (kol - 1)) / kol;
            float bl = GrafikaUi.Bazowa(MG, 24, LH);
            float krok = 57.4f;
            // Draws at most ile tiles starting at index od, stopping early if the list runs out.
            for (int i = 0; i < ile && od + i < kom.Count; i++) {
                GrafikaLiczba l = kom[od + i];
                // Tiles fill rows left to right: i = 3 with kol 2 is column 1, row 1.
                float kx = x + (i % kol) * (kw + 22), wy = y + (i / kol) * krok, by2 = wy + 9 + bl;
                float prawa = kx + kw;
                // The unit is right-aligned at the tile edge, and the value is shifted left by the
                // unit's width plus 4.
                if (!string.IsNullOrEmpty(l.u)) {
                    TMPro.TextMeshProUGUI jn = GrafikaUi.TekstB(k, l.u, M, 14, Szary, prawa, by2, 120, Kotwica.Prawo);
                    prawa -= GrafikaUi.Szer(jn) + 4;
                }
                TMPro.TextMeshProUGUI lb = GrafikaUi.TekstB(k, l.v, MG, 24, Tekst, prawa, by2, 200, Kotwica.Prawo);
                // lw is the space taken from the right by value and unit plus 10 px. The label
                // gets the rest, but never less than 40.
                float lw = kx + kw - (prawa - GrafikaUi.Szer(lb)) + 10;
                GrafikaUi.TekstB(k, l.l, M, 15, Szary, kx, by2, Mathf.Max(40, kw - lw), Kotwica.Lewo, 8, false, true, 9);
                // Underline along each tile's bottom pixel.
                GrafikaWykres p = GrafikaUi.Wektor(k, kx, wy + krok - 1, kw, 1, "linia");
                p.Prostokat(0, 0, kw, 1, GrafikaUi.K("ffffff", 0.1f));
                p.Gotowe();
            }
        }

        /// <summary>
        /// Wraps a value in a color tag so numbers stand out against the grey prefix.
        /// </summary>
        private static string Em(string s) { return "<color=#e8ecf4>" + s + "</color>"; }

        /// <summary>Podpis i dwie liczby śladu.</summary>
        private static void Opis(GrafikaSlad s, GrafikaDane d, out string nz, out string a, out string b) {
            // Both values start empty. Zbuduj skips empty ones, so cases that set only a or
            // nothing show fewer lines.
            a = b = "";
            switch (s) {
                case GrafikaSlad.Moc: nz = "MOC"; a = "śr " + Em(d.srP + " W"); b = "maks " + Em(d.maxP + " W"); break;
                case GrafikaSlad.Tetno: nz = "TĘTNO"; a = "śr " + Em("" + d.srHr); b = "maks " + Em("" + d.maxHr); break;
                case GrafikaSlad.Kadencja: nz = "KADENCJA"; a = "śr " + Em(d.srCad + " rpm"); break;
                case GrafikaSlad.Predkosc: nz = "PRĘDKOŚĆ"; a = "śr " + Em(GrafikaLiczenie.Pl(d.srV, 1)); b = "maks " + Em(GrafikaLiczenie.Pl(d.maxV, 1)); break;
                case GrafikaSlad.Wysokosc:
                    nz = "WYSOKOŚĆ"; a = "w górę " + Em(Mathf.RoundToInt(d.wGore) + " m");
                    // The highest point is shown only when positive.
                    if (d.najwyzej > 0) b = "max " + Em(d.najwyzej + " m");
                    break;
                case GrafikaSlad.Plan: {
                    nz = "PLAN";
                    // planOpis is split on " · "; the first part gets "MIN" lowercased and the
                    // second becomes the second value.
                    string[] p = d.planOpis.Split(new[] { " · " }, StringSplitOptions.None);
                    if (p.Length > 0) a = Em(p[0].Replace("MIN", "min"));
                    if (p.Length > 1) b = Em(p[1]);
                    break;
                }
                case GrafikaSlad.Krzywa: {
                    nz = "KRZYWA MOCY";
                    // best is looked up by duration in seconds: 5 s and 1200 s (20 min). Missing
                    // keys leave the value empty.
                    if (d.best.TryGetValue(5, out int m5)) a = "5 s " + Em(m5 + " W");
                    if (d.best.TryGetValue(1200, out int m1)) b = "20 min " + Em(m1 + " W");
                    break;
                }
                case GrafikaSlad.Pozycja:
                    nz = "POZYCJA";
                    // First and last entries give the start and finish positions.
                    if (d.pozycja.Length > 0) { a = "start " + Em(d.pozycja[0] + "."); b = "meta " + Em(d.pozycja[d.pozycja.Length - 1] + "."); }
                    break;
                // Every remaining trace type is labelled as loss.
                default: nz = "STRATA"; a = "maks " + Em(d.strataMax); b = "meta " + Em(d.strataMeta); break;
            }
        }

        // ── ŚLADY PASKA SYGNAŁU ───
        private static void Slad(RectTransform b, GrafikaSlad s, GrafikaDane d, float W, float H, Motyw m) {
            // Krzywa mocy: moduł silnika bez osi, znaczników i siatki.
            if (s == GrafikaSlad.Krzywa) {
                // The power curve is delegated to the shared chart module, with axes, markers and
                // grid turned off.
                GrafikaModuly.Wykres(GrafikaWykresTyp.Krzywa, b, 0, 0, W, H, d,
                    m.Kopia(w => { w.osie = false; w.znaczniki = false; w.siatka = null; w.linia = Lime; w.fill = GrafikaUi.K("cef714", 0.12f); }));
                return;
            }
            var c = GrafikaUi.Wektor(b, 0, 0, W, H, "slad");
            Color32 lin = GrafikaUi.K("ffffff", 0.06f);
            // Faint guide lines at a quarter, half and three quarters of the height.
            foreach (float f in new[] { 0.25f, 0.5f, 0.75f }) c.Prostokat(0, H * f - 0.5f, W, 1, lin);

            int n = d.t.Length;
            float T = Mathf.Max(1, d.czasCaly);
            // Maps seconds to x over the ride duration, which is clamped to at least 1 s.
            float X(float ts) => W * ts / T;

            if (s == GrafikaSlad.Plan) {
                // Klocki planu kolorowane strefą mocy względem FTP.
                float capT = 1, capW = 300;
                // The plan is scaled to its own last block end and to 105 % of its highest
                // wattage, with a floor of 300 W, not to the ride time.
                foreach (var k in d.plan) { capT = Mathf.Max(capT, k.t1); capW = Mathf.Max(capW, Mathf.Max(k.wA, k.wB) * 1.05f); }
                foreach (var k in d.plan) {
                    float wa = (k.wA + k.wB) * 0.5f;
                    float x0 = W * k.t0 / capT, x1 = W * k.t1 / capT;
                    // Height uses the block's mean watts over 85 % of the box. E.g. wa 250, capW
                    // 300, H 84 gives yp = 84 − 59.5 = 24.5.
                    float yp = H - H * 0.85f * wa / capW;
                    // Zone colour of the mean watts against FTP at alpha 0.85, with 1 px gaps
                    // between blocks.
                    c.Prostokat(x0 + 1, yp, x1 - x0 - 2, H - yp, GrafikaUi.A(Strefa(GrafikaLiczenie.Strefa(wa, d.ftp)), 0.85f));
                }
            } else if (s == GrafikaSlad.Pozycja || s == GrafikaSlad.Strata) {
                bool poz = s == GrafikaSlad.Pozycja;
                int len = poz ? d.pozycja.Length : d.strata.Length;
                if (len > 0) {
                    float mx = 1;
                    // Loss scale is the largest loss × 1.15, but at least 1.
                    if (!poz) foreach (float v in d.strata) mx = Mathf.Max(mx, v * 1.15f);
                    // Position 1 maps to 8 % of the height and position 10 to 92 %, so the best
                    // place is drawn highest. Loss grows downward from 0 at 8 %.
                    float Yq(float w) => poz ? H * 0.08f + H * 0.84f * (w - 1) / 9f : H * 0.08f + H * 0.84f * w / mx;
                    var pts = new List<Vector2>();
                    float y0 = Yq(poz ? d.pozycja[0] : d.strata[0]);
                    pts.Add(new Vector2(0, y0));
                    for (int i = 1; i < len; i++) {
                        float atT = T;
                        // Entry i is placed at the time of the first sample whose distance reaches
                        // i km. If no sample does, it goes at the ride end.
                        for (int j = 0; j < n; j++) if (d.d[j] >= i * 1000f) { atT = d.t[j]; break; }
                        float yv = Yq(poz ? d.pozycja[i] : d.strata[i]);
                        // Position is drawn as steps: hold the previous level up to the km mark,
                        // then jump to the new one.
                        if (poz) { pts.Add(new Vector2(X(atT), pts[pts.Count - 1].y)); pts.Add(new Vector2(X(atT), yv)); }
                        else pts.Add(new Vector2(X(atT), yv));
                    }
                    c.Linia(pts, m.gr, poz ? Lime : GrafikaUi.K("f28c28"), true);
                }
            } else if (n > 1) {
                // Skala od stałego dołu (tętno od 90, wysokość od minimum − 10 m) do maksimum z zapasem.
                float[] ys; Color32 kol; bool powyz = false; float n0;
                // n0 is the bottom of the scale; NaN marks altitude, whose floor is computed from
                // the data.
                switch (s) {
                    case GrafikaSlad.Tetno: ys = d.hr; kol = GrafikaUi.K("ff4d61"); n0 = 90; break;
                    case GrafikaSlad.Kadencja: ys = d.cad; kol = GrafikaUi.K("3fb6ff"); n0 = 0; break;
                    case GrafikaSlad.Predkosc: ys = d.v; kol = Bialy; n0 = 0; break;
                    case GrafikaSlad.Wysokosc: ys = d.h; kol = GrafikaUi.K("8e9ab3"); powyz = true; n0 = float.NaN; break;
                    default: ys = d.p; kol = Lime; powyz = true; n0 = 0; break;
                }
                float lo = float.MaxValue, hi = float.MinValue;
                // Non-positive samples are ignored when finding the range, except for altitude,
                // which may be zero or below.
                foreach (float v in ys) if (v > 0 || s == GrafikaSlad.Wysokosc) { lo = Mathf.Min(lo, v); hi = Mathf.Max(hi, v); }
                // No usable sample: only the guide lines are kept.
                if (hi < lo) { c.Gotowe(); return; }
                // Altitude floor is 10 m under the lowest point.
                if (float.IsNaN(n0)) n0 = lo - 10;
                float niW = s == GrafikaSlad.Wysokosc ? hi + 10 : hi * 1.05f;
                // Maps n0 to H − 2 and niW to 4 px from the top. The lambda captures niW, so the
                // clamp on the next line still applies to every call.
                float Y(float v) => H - 2 - (H - 6) * (v - n0) / (niW - n0);
                // Keeps at least one unit of range. E.g. heart rate peaking at 85 gives niW 89.25,
                // below the 90 floor, so niW becomes 91.
                if (niW - n0 < 1) niW = n0 + 1;
                var seg = new List<List<Vector2>> { new List<Vector2>() };
                for (int i = 0; i < n; i++) {
                    // A non-positive heart-rate sample breaks the line. A new segment is opened
                    // only if the current one has points, so runs of gaps don't pile up empty
                    // lists.
                    if (s == GrafikaSlad.Tetno && ys[i] <= 0) { if (seg[seg.Count - 1].Count > 0) seg.Add(new List<Vector2>()); continue; }
                    // Samples are drawn 5 s later than their timestamp and clamped up to the
                    // floor.
                    seg[seg.Count - 1].Add(new Vector2(X(d.t[i] + 5), Y(Mathf.Max(n0, ys[i]))));
                }
                // Altitude and power get a translucent fill under segments with at least two
                // points.
                if (powyz) foreach (var p in seg) if (p.Count > 1) c.PodLinia(p, H, GrafikaUi.A(kol, 0.14f));
                if (s == GrafikaSlad.Moc) {
                    // Dashed FTP level only when the options make FTP visible.
                    if (m.ftp) c.Przerywana(0, W, Y(d.ftp), 1.5f, 8, 6, GrafikaUi.K("cef714", 0.5f));
                    if (d.plan.Count > 0) {
                        var pp = new List<Vector2>();
                        // The plan overlay joins each block's start and end watts on the power
                        // scale, as a dashed line.
                        foreach (var k in d.plan) { pp.Add(new Vector2(X(k.t0), Y(k.wA))); pp.Add(new Vector2(X(k.t1), Y(k.wB))); }
                        c.LiniaPrzerywana(pp, LH, 6, 5, GrafikaUi.K("ffffff", 0.8f));
                    }
                }
                // The trace is drawn last so it lies above the fill and overlays.
                foreach (var p in seg) if (p.Count > 1) c.Linia(p, m.gr, kol, true);
            }
            c.Gotowe();
        }

        /// <summary>
        /// The zone index is clamped to 0–5 before indexing the colour table.
        /// </summary>
        private static Color32 Strefa(int i) { return (Color32)RideReport.ZoneCol[Mathf.Clamp(i, 0, 5)]; }
    }
}
