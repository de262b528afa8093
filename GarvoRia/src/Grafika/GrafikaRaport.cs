/*
 * Lays out one report-style graphic for each of the three formats. A per-format Uklad supplies
 * vertical positions and heights, which Zbuduj may adjust before painting the background and
 * shaded photo. It then calls Naglowek for the header, places the four-number row and the
 * six-number strip, and fills the chart panels, the cards and the footer. Naglowek moves a running
 * y cursor downwards, so each header element depends on the measured height of the one above it.
 * Panel draws a frame and returns its inner rect through an out parameter, and the chart or Karty
 * call that follows draws into that rect.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static GarvoRia.Grafika.GrafikaUi;
using static GarvoRia.Grafika.GrafikaZbieracz;

namespace GarvoRia.Grafika
{
    /// <summary>
    /// Styl raportu - wszystkie 3 formaty.
    /// Naglowek: kreska akcentu + etykieta, duzy tytul (zmniejszany, gdy nie miesci sie w 2 wersach),
    /// podtytul, chip i metadane.
    /// Dane: wiersz 4 liczb, pasek 6 liczb, duzy wykres, moduly, karty + partnerzy.
    /// </summary>
    public static class GrafikaRaport
    {
        /// <summary>
        /// Line-height multiplier for MontSemi and MontBlack text lines in baseline and height
        /// sums; the Unbounded numbers and the title use their own factors.
        /// </summary>
        const float LH = 1.6f;

        static readonly Color32 Tlo = K("040b1c", 1f);
        static readonly Color32 Lime = K("cef714", 1f);
        static readonly Color32 Bialy = K("eef2fb", 1f);
        static readonly Color32 Szary = K("9aa9ca", 1f);
        static readonly Color32 Jasny = K("d5ddf0", 1f);
        static readonly Color32 Jedn = K("b9c6e2", 1f);
        static readonly Color32 Ciemny = K("06101f", 1f);

        /// <summary>
        /// Per-format layout values. Each Vector2 describes a panel row: x is its top y coordinate
        /// and y is its height. fot is the photo height, gl the header top, tyt the starting title
        /// size, gv the four-number value size, g4 and p6 the tops of the number row and strip, and
        /// st the footer y. D.x and st default to negative values, which Zbuduj reads as no cards
        /// row and no footer.
        /// </summary>
        sealed class Uklad
        {
            public float fot, gl, tyt, gv, g4, p6;
            public Vector2 A, B, C;
            public Vector2 D = new Vector2(-1f, 0f);
            public float st = -1f;
            public bool kompakt, kwadrat;
        }

        /// <summary>
        /// Returns a new object on each call, so the adjustments Zbuduj makes for the partner strip
        /// only affect the current build. Every format other than Post and Kwadrat gets the tall
        /// default layout. Apart from Post, that is the only layout with both a cards row and a
        /// footer.
        /// </summary>
        static Uklad U(GrafikaFormat f)
        {
            switch (f)
            {
                case GrafikaFormat.Post: return new Uklad {
                    fot = 400, gl = 56, tyt = 42, gv = 50, g4 = 326, p6 = 446,
                    A = new Vector2(548, 210), B = new Vector2(772, 176), C = new Vector2(962, 176), D = new Vector2(1152, 116),
                    st = 1338, kompakt = true };
                case GrafikaFormat.Kwadrat: return new Uklad {
                    fot = 270, gl = 40, tyt = 34, gv = 42, g4 = 240, p6 = 328,
                    A = new Vector2(426, 198), B = new Vector2(638, 180), C = new Vector2(832, 200), kwadrat = true };
                default: return new Uklad {
                    fot = 640, gl = 232, tyt = 48, gv = 56, g4 = 600, p6 = 732,
                    A = new Vector2(838, 240), B = new Vector2(1092, 200), C = new Vector2(1306, 196), D = new Vector2(1516, 150), st = 1724 };
            }
        }

        /// <summary>Tlo #040B1C, zdjecie u gory z cieniem, naglowek i moduly danych.</summary>
        public static void Zbuduj(RectTransform k, GrafikaDane d, GrafikaFormat f,
            GrafikaOpcje o, GrafikaZasoby z)
        {
            var u = U(f);

            Texture pas = d.partnerzyCiemne;
            // With a partner strip, room is made for it: in Post the cards panel loses 18 px and
            // the footer moves down 24 px; in Kwadrat the third row loses 40 px of height.
            if (pas != null)
            {
                if (f == GrafikaFormat.Post) { u.D.y -= 18; u.st += 24; }
                else if (f == GrafikaFormat.Kwadrat) { u.C.y -= 40; }
            }

            float H = GrafikaRender.Wysokosc(f);
            var tlo = Wektor(k, 0, 0, 1080, H, "tlo");
            tlo.Prostokat(0, 0, 1080, H, Tlo);
            tlo.Gotowe();
            Foto(k, d.foto, 0, 0, 1080, u.fot, d.fotoX, 0.5f, 1f);
            var cien = Wektor(k, 0, 0, 1080, u.fot + 1, "cien");
            // The shadow covers the photo in three bands that split at 34% and 66% of its height.
            // Alpha runs from 0.66 down to 0.20, back up to 0.50 and ends fully opaque. For fot
            // 400 the bands split at 136 and 264, and the last band reaches 401, one pixel past
            // the photo.
            float a = u.fot * 0.34f, b = u.fot * 0.66f;
            cien.Gradient(0, 0, 1080, a, A(Tlo, 0.66f), A(Tlo, 0.20f));
            cien.Gradient(0, a, 1080, b - a, A(Tlo, 0.20f), A(Tlo, 0.50f));
            cien.Gradient(0, b, 1080, u.fot - b + 1, A(Tlo, 0.50f), Tlo);
            cien.Gotowe();

            Naglowek(k, d, o, z, u);

            // WIERSZ 4 KOL
            var g4l = GrafikaZbieracz.Liczby(d.glowne, d, o);
            // Four equal columns fill x 56..1024 with three 18 px gaps: (968 - 54) / 4 = 228.5 px,
            // so column i starts at 56 + i * 246.5.
            float hk = (1024 - 56 - 3 * 18) / 4f;
            var g4s = new StylLiczby
            {
                fv = z.Unbounded, fu = z.MontSemi, fl = z.MontSemi,
                sv = u.gv, su = u.gv * 0.38f, sl = 15, odstepV = -2f, odstepL = 14f,
                cv = Bialy, cu = Jedn, cl = Szary,
            };
            // Shared label baseline for the four columns: the row top, plus the number line
            // height, a 10 px gap and the label's own baseline offset.
            float g4y = u.g4 + WierszLiczby(z, z.Unbounded, u.gv) + 10 + GrafikaUi.Bazowa(z.MontSemi, 15, LH);
            for (int i = 0; i < g4l.Count && i < 4; i++)
                Liczba(k, g4l[i], 56 + i * (hk + 18), u.g4, 225, g4s, g4y, hk);

            // PASEK 6 KOL
            var st = GrafikaZbieracz.Liczby(d.pasek, d, o);
            float sv = 29;
            float m6 = WierszLiczby(z, z.Unbounded, sv);
            // Strip height is 16 px of top padding, the number line, an 8 px gap, one 13 px label
            // line at LH (20.8 px) and 16 px of bottom padding.
            float ph = 16 + m6 + 8 + 13 * LH + 16;
            var pas6 = Wektor(k, 40, u.p6, 1000, ph, "pasek");
            pas6.Rownoleglobok(0, 0, 1000, ph, 18, K("101e40", 0.78f));
            pas6.Gotowe();
            // 940 px of content starting at x 70 is split into six columns; each column's width
            // argument is 6 px narrower than its step.
            const float szer6 = 156.66667f;
            var p6s = new StylLiczby
            {
                fv = z.Unbounded, fu = z.MontSemi, fl = z.MontSemi,
                sv = sv, su = 14, sl = 13, odstepL = 12, przerwaU = 4, jednostkaSkaluje = false,
                cv = Bialy, cu = Jedn, cl = Szary,
            };
            // Label baseline measured from the strip top; it repeats the height sum above up to
            // the label line.
            float s0 = 16 + m6 + 8 + GrafikaUi.Bazowa(z.MontSemi, 13, LH);
            for (int i = 0; i < st.Count && i < 6; i++)
                Liczba(k, st[i], 70 + i * szer6, u.p6 + 16, 148, p6s, u.p6 + s0, szer6 - 6);

            // WYKRESY + KARTY
            var styl = new Motyw
            {
                font = z.MontSemi, fontGruby = z.MontBlack,
                fs = u.kwadrat ? 15 : 16, gr = 4f,
                tlo = K("0c1836", 1f), tekst = Bialy, tekst2 = K("8fa0c4", 1f), siatka = K("9aa9ca", 0.15f),
                akcent = Lime, czerw = K("fd2f5a", 1f), tetno = K("ff4d61", 1f),
                fill = K("cef714", 0.12f), fillMocny = K("cef714", 0.30f), linia = Lime,
                planK = Bialy, ftpK = Lime,
                hr = TetnoWidoczne(d, o), ftp = FtpWidoczne(d, o),
            };
            // Legend parts are added only for what the chart shows. For example, FTP 249.6 with
            // heart rate on and no plan gives the base text, then " · - - FTP 250 W" and " ·
            // tętno", whose inline colour tags match the theme's FTP and heart-rate colours.
            string leg = "słupki = strefy mocy"
                + (styl.ftp ? $" · <color=#cef714>- - FTP {Mathf.RoundToInt(d.ftp)} W</color>" : "")
                + (styl.hr ? " · <color=#ff4d61>tętno</color>" : "")
                + (d.plan.Count > 0 ? " · - - plan" : "");
            Panel(k, z, 40, u.A.x, 1000, u.A.y, d.glownyT, leg, out Rect gn);
            GrafikaModuly.Wykres(d.glowny, k, gn.x, gn.y, gn.width, gn.height, d, styl);

            // Variant theme for the route map, with 6 px padding and markers turned off.
            var drobny = styl.Kopia(t => { t.pad = 6f; t.znaczniki = false; });
            // Non-square formats get three rows of panels. B panels are 492 px wide at x 40 and
            // 548; row C splits into 620 and 364 px. All rows end at x 1040 with 16 px gaps.
            if (!u.kwadrat)
            {
                Panel(k, z, 40, u.B.x, 492, u.B.y, "CZAS W STREFACH MOCY",
                    styl.ftp ? $"FTP {Mathf.RoundToInt(d.ftp)} W" : "", out Rect r);
                GrafikaModuly.Wykres(GrafikaWykresTyp.Strefy, k, r.x, r.y, r.width, r.height, d, styl.Kopia(t => t.kolumny = 2));
                // The right panel of row B shows heart rate only when it is visible; otherwise it
                // shows best powers.
                if (styl.hr)
                {
                    Panel(k, z, 548, u.B.x, 492, u.B.y, "TĘTNO", $"{Jezyk.T("śr.")} {d.srHr} · maks. {d.maxHr} bpm", out Rect rt);
                    GrafikaModuly.Wykres(GrafikaWykresTyp.Tetno, k, rt.x, rt.y, rt.width, rt.height, d, styl);
                }
                else
                {
                    Panel(k, z, 548, u.B.x, 492, u.B.y, "NAJLEPSZE MOCE", "W · W/kg", out Rect rn);
                    GrafikaModuly.Wykres(GrafikaWykresTyp.Najlepsze, k, rn.x, rn.y, rn.width, rn.height, d, styl);
                }
                Panel(k, z, 40, u.C.x, 620, u.C.y, d.drugiT, "", out Rect r2);
                GrafikaModuly.Wykres(d.drugi, k, r2.x, r2.y, r2.width, r2.height, d, styl);
                Panel(k, z, 676, u.C.x, 364, u.C.y, "MAPA TRASY", "kolor = strefa", out Rect rm);
                GrafikaModuly.Wykres(GrafikaWykresTyp.Mapa, k, rm.x, rm.y, rm.width, rm.height, d, drobny);

                // D.x stays -1 unless the layout sets it, which skips the cards row; at most five
                // cards are shown, in a panel 34 px taller than D.y.
                if (u.D.x > 0 && d.karty.Count > 0)
                {
                    Panel(k, z, 40, u.D.x, 1000, u.D.y + 34, d.kartyT, "", out Rect rk);
                    Karty(k, d, o, z, rk, Mathf.Min(5, d.karty.Count), u.kompakt);
                }
                if (u.st > 0)
                {
                    // Post puts the partner strip under the logo line; other formats put it above,
                    // at st - 14.
                    if (f == GrafikaFormat.Post) PartnerzyPod(k, pas, u.st + 46 + 30, z.MontBlack, Bialy, 760, 36f, 14f);
                    else PartnerzyNad(k, pas, u.st - 14, z.MontBlack, Bialy, 760, 36f, 14f);
                    Logo(k, z.logo, 56, u.st, 46, false, false);
                    float yl = u.st + 6.199999f;
                    // The domain text is right-aligned to x 1024 on the logo line.
                    TekstB(k, "GARVORIA.PL", z.MontBlack, 21, Bialy, 1024, yl + GrafikaUi.Bazowa(z.MontBlack, 21, LH), 600, Kotwica.Prawo, 22, false, false, 8);
                }
            }
            else
            {
                // The square format has a second row of power zones and the second chart. The
                // third row splits into a 330 px map and a 654 px cards panel with at most three
                // compact cards. The partner strip sits 22 px above the bottom edge.
                Panel(k, z, 40, u.B.x, 492, u.B.y, "STREFY MOCY", "", out Rect r);
                GrafikaModuly.Wykres(GrafikaWykresTyp.Strefy, k, r.x, r.y, r.width, r.height, d, styl.Kopia(t => t.kolumny = 2));
                Panel(k, z, 548, u.B.x, 492, u.B.y, d.drugiT, "", out Rect r2);
                GrafikaModuly.Wykres(d.drugi, k, r2.x, r2.y, r2.width, r2.height, d, styl);
                Panel(k, z, 40, u.C.x, 330, u.C.y, "MAPA", "", out Rect rm);
                GrafikaModuly.Wykres(GrafikaWykresTyp.Mapa, k, rm.x, rm.y, rm.width, rm.height, d, drobny);
                if (d.karty.Count > 0)
                {
                    Panel(k, z, 386, u.C.x, 654, u.C.y, d.kartyT, "", out Rect rk);
                    Karty(k, d, o, z, rk, Mathf.Min(3, d.karty.Count), true);
                }
                PartnerzyNad(k, pas, H - 22, z.MontBlack, Bialy, 760, 36f, 14f);
            }
        }

        /// <summary>Wysokosc wiersza liczby o rozmiarze s razem z miejscem na etykiete.</summary>
        static float WierszLiczby(GrafikaZasoby z, TMP_FontAsset f, float s)
        {
            // Fits a number line (line height 1) and a 16 px label line at LH onto one baseline.
            // The height is the larger part above the baseline plus the larger part below it, so
            // neither font's ascent or descent is cut off.
            float az = GrafikaUi.Bazowa(f, s, 1f);
            float ab = GrafikaUi.Bazowa(z.MontSemi, 16, LH);
            float free = 16 * LH - ab;
            return Mathf.Max(az, ab) + Mathf.Max(s - az, free);
        }

        static void Naglowek(RectTransform t, GrafikaDane d, GrafikaOpcje o, GrafikaZasoby z, Uklad u)
        {
            // KRESKA + ETYKIETA
            float gl = u.gl;
            // gl is the running y cursor. sk1 is the horizontal shift of a slanted edge 9 px tall;
            // the bar is widened by it and moved left by half of it, so its slant is centred on x
            // 56.
            float sk1 = Mathf.Tan(0.41887903f) * 9;
            var zn = Wektor(t, 56 - sk1 * 0.5f, gl + 10.7f, 26 + sk1, 9, "wektor");
            zn.Rownoleglobok(0, 0, 26 + sk1, 9, sk1, Lime);
            zn.Gotowe();
            TekstB(t, "GARVORIA · " + d.tryb + " · " + d.dataDl, z.MontSemi, 19, Lime, 94, gl + GrafikaUi.Bazowa(z.MontSemi, 19, LH), 930, Kotwica.Lewo, 16, true, true, 8);
            gl += 42.4f;

            // TYTUL - zazwyczaj w 2 wersach. JEDNAKOWY font dla formatu, zmniejszany
            // WYLACZNIE gdy 2 wersy nie wchodza.
            float ty = u.tyt;
            int n = 1;
            // Renders the title and reads its line count. While it needs more than two lines and
            // the size is above 22, the title is destroyed and redrawn 2 px smaller; for example,
            // a three-line title at 42 tries 40, 38 and so on. The guard of 16 covers the largest
            // start size, 48, which reaches 22 in 13 steps.
            for (int guard = 0; guard < 16; guard++)
            {
                var tyl = TekstWiersze(t, d.trasa, z.Unbounded, ty, Bialy, 56, gl + GrafikaUi.Bazowa(z.Unbounded, ty, 1.02f), 968, 1.02f, true);
                // The mesh must be rebuilt before textInfo.lineCount reflects the current text and
                // size.
                tyl.ForceMeshUpdate();
                // An empty title still moves the cursor by one line.
                n = Mathf.Max(1, tyl.textInfo.lineCount);
                if (n <= 2 || ty <= 22) break;
                UnityEngine.Object.DestroyImmediate(tyl.gameObject);
                ty -= 2;
            }
            // Advances by the rendered lines at 1.02 × size plus 8 px; two lines at 42 give 93.68
            // px.
            gl += n * 1.02f * ty + 8;

            TekstB(t, d.pod, z.MontSemi, 20, Jasny, 56, gl + GrafikaUi.Bazowa(z.MontSemi, 20, LH), 968, Kotwica.Lewo, 10, true, true, 8);
            gl += 48;

            // CHIP
            float tw = Szer(t, d.chip, z.MontBlack, 19, 12, true) + 52;
            const float h = 46.4f;
            // The chip is the measured text width plus 52 px. dx is the slant offset for the 46.4
            // px height; it is added to the width and half of it is taken off x, as with the bar
            // above.
            float dx = Mathf.Tan(0.2443461f) * h;
            var chip = Wektor(t, 56 - dx * 0.5f, gl, tw + dx, h, "chip");
            chip.Rownoleglobok(0, 0, tw + dx, h, dx, Lime);
            chip.Gotowe();
            // Chip text and the meta text beside it share this baseline, which starts 8 px below
            // the chip top.
            float chipY = gl + 8 + GrafikaUi.Bazowa(z.MontBlack, 19, LH);
            TekstB(t, d.chip, z.MontBlack, 19, Ciemny, 56 + tw * 0.5f, chipY,
                tw, Kotwica.Srodek, 12, true, false, 8);

            // Meta text starts 16 px right of the chip and is limited to the space up to x 1024.
            float mx = 56 + tw + 16;
            TekstB(t, GrafikaZbieracz.MetaXp(d, o), z.MontSemi, 19, Jasny, mx, chipY,
                1024 - mx, Kotwica.Lewo, 0, false, true, 8);
        }

        /// <summary>Tekst wielowierszowy od linii bazowej yb, z interlinia lh.</summary>
        static TextMeshProUGUI TekstWiersze(Transform r, string s, TMP_FontAsset f, float rozmiar, Color32 c,
            float x, float yb, float w, float lh, bool wersaliki)
        {
            // The box is six font sizes tall and centred on yb; with BaselineLeft alignment the
            // first line sits on yb.
            float wys = rozmiar * 6;
            var t = Tekst(r, s, f, rozmiar, c, x, yb - wys * 0.5f, w, wys,
                TextAlignmentOptions.BaselineLeft, 0, wersaliki, false, 9, true, 0);
            // lineSpacing is the difference between lh and the value GrafikaUi.Wiersz returns for
            // the font at size 1, times 100, because TMP expresses it in hundredths of an em.
            t.lineSpacing = (lh - GrafikaUi.Wiersz(f, 1f)) * 100;
            return t;
        }

        /// <summary>
        /// Draws a translucent slanted panel with a Lime marker, a title and an optional note.
        /// Through wn it returns the content area, inset 30 px at each side, 52 px from the top and
        /// 12 px from the bottom. For example, (40, 838, 1000, 240) yields (70, 890, 940, 176).
        /// </summary>
        static void Panel(RectTransform t, GrafikaZasoby z, float x, float y, float w, float h, string tyt, string prawy, out Rect wn)
        {
            var p = Wektor(t, x, y, w, h, "panel");
            p.Rownoleglobok(0, 0, w, h, 14, K("0c1836", 0.82f));
            p.Gotowe();
            const float szerP = 22f, wysP = 8f;
            const float pxP = 30f, pyP = 16f;
            float skP = Mathf.Tan(0.41887903f) * wysP;
            float yP = y + pyP + 0.19999981f;
            var kr = Wektor(t, x + pxP - skP * 0.5f, yP + 8.8f, szerP + skP, wysP, "wektor");
            kr.Rownoleglobok(0, 0, szerP + skP, wysP, skP, Lime);
            kr.Gotowe();
            var tyT = TekstB(t, tyt, z.MontBlack, 16, Bialy, x + 62, yP + GrafikaUi.Bazowa(z.MontBlack, 16, LH), w - 92, Kotwica.Lewo, 14, true, true, 8);
            if (!string.IsNullOrEmpty(prawy))
            {
                // The note gets the width left after the title's rendered width plus 14 px, but
                // never less than 40 px, and is right-aligned to x + w - 30.
                float szer = GrafikaUi.Szer(tyT) + 14;
                float yM = y + 16 + 2.5999994f;
                TekstB(t, prawy, z.MontSemi, 13, Szary, x + w - 30, yM + GrafikaUi.Bazowa(z.MontSemi, 13, LH), Mathf.Max(40, w - 92 - szer), Kotwica.Prawo, 4, false, true, 8);
            }
            wn = new Rect(x + 30, y + 52, w - 60, h - 64);
        }

        /// <summary>Rzad kart: ciemny panel, pasek #CEF714 3 px, stala wysokosc dla calego rzedu.</summary>
        static void Karty(RectTransform t, GrafikaDane d, GrafikaOpcje o, GrafikaZasoby z, Rect wn, int n, bool kompakt)
        {
            // Returns early when there are no cards; the width below divides by n.
            if (n <= 0) return;
            // Czy ktokolwiek w rzedzie ma plakietke - wysokosc liczona RAZ dla calego rzedu.
            bool plakietkiSa = false;
            for (int j = 0; j < n; j++) if (!string.IsNullOrEmpty(d.karty[j].o)) plakietkiSa = true;

            float odstep = 12;
            // Cards get equal widths with 12 px gaps; a 940 px area with five cards gives (940 -
            // 48) / 5 = 178.4 px each.
            float w = (wn.width - odstep * (n - 1)) / n;
            float y1 = 32.800003f, m1 = y1 + 27.3f + 4;
            // g is the text block height: the name and value only when compact (60.1 px), or with
            // the description line as well (84.1 px).
            float g = kompakt ? y1 + 27.3f : m1 + 20;
            // Stala wysokosc plakietki + 6 px odstepu; niezalezne od tresci.
            float wsp = GrafikaUi.Bazowa(z.MontSemi, 16, LH);
            float wyrPlak = 16 * LH - wsp;
            float plPad = 3 + GrafikaUi.Bazowa(z.MontBlack, 11.5f, LH), plH = 11.5f * LH + 6;
            float karX = 15f;
            float pasek = g + 6;
            // The badge row height fits the badge line and a 16 px MontSemi line onto one
            // baseline, by the same rule as WierszLiczby.
            float plakH = Mathf.Max(plPad, wsp) + Mathf.Max(plH - plPad, wyrPlak);
            // Every card gets the badge row when any card has a badge, so heights stay equal
            // across the row; 6 px of bottom padding is added.
            float h = (plakietkiSa ? pasek + plakH : g) + 6;
            for (int i = 0; i < n; i++)
            {
                var it = d.karty[i];
                float kx = wn.x + i * (w + odstep), ky = wn.y;
                // Text starts 15 px in from the card edge and is 27 px narrower than the card.
                float kw = w - 27, tx = kx + karX;
                var karta = Wektor(t, kx, ky, w, h, "karta");
                karta.Prostokat(0, 0, w, h, K("040b1c", 0.45f));
                karta.Prostokat(0, 0, 3, h, K("cef714", 0.6f));
                karta.Gotowe();

                // Nazwa nad wartoscia.
                var k1 = TekstB(t, it.n, z.MontSemi, 13, Szary, tx, ky + 8 + GrafikaUi.Bazowa(z.MontSemi, 13, LH), kw, Kotwica.Lewo, 8, true, true, 7);
                var k2 = TekstB(t, it.c, z.Unbounded, 26f, Bialy, tx, ky + y1 + GrafikaUi.Bazowa(z.Unbounded, 26f, 1.05f), kw, Kotwica.Lewo, 0, false, true, 12);
                if (!kompakt)
                {
                    // When the heart-rate option is off, a non-empty sBez replaces s.
                    string so = !o.tetno && !string.IsNullOrEmpty(it.sBez) ? it.sBez : it.s;
                    TekstB(t, so, z.MontSemi, 12.5f, Jedn, tx, ky + m1 + GrafikaUi.Bazowa(z.MontSemi, 12.5f, LH), kw, Kotwica.Lewo, 0, false, true, 8);
                }

                if (string.IsNullOrEmpty(it.o)) continue;
                // A card is a record when its rek flag is set or its badge text starts with
                // REKORD. Records get dark text on a Lime background; other cards get light text
                // on a translucent one.
                bool re = it.rek || it.o.StartsWith("REKORD");
                // Plakietka: napis na wspolnej linii bazowej rzedu, tlo dopasowane do szerokosci napisu.
                var plY = ky + pasek + Mathf.Max(plPad, wsp) - plPad;
                var pw = TekstB(t, it.o, z.MontBlack, 11.5f, re ? Ciemny : Jasny, tx + 8, plY + plPad, kw - 16, Kotwica.Lewo, 8, true, true, 7);
                // The background follows the rendered text width plus 16 px, but never exceeds the
                // text area.
                float szerPl = Mathf.Min(kw, Szer(pw) + 16);
                var pl = Wektor(t, tx, plY, szerPl, plH, "plakietka");
                pl.Prostokat(0, 0, szerPl, plH, re ? Lime : K("9aa9ca", 0.18f));
                pl.Gotowe();
                // Tlo plakietki przed napisem w hierarchii, inaczej by go zaslanialo.
                pl.transform.SetSiblingIndex(pw.transform.GetSiblingIndex());
            }
        }
    }
}
