/*
 * Builds a ride poster under RectTransform k in one of three formats, placing every element at
 * absolute pixel positions taken from a per-format Uklad table. Zbuduj draws from top to bottom:
 * background, photo with a slanted cover, metadata, three pillars, a grid of framed numbers, a
 * chart, optional power zones and segments, the partner strip and the footer. o.biala picks the
 * light or dark palette. Each vector shape is a GrafikaWykres that receives shapes and is then
 * closed with Gotowe. The helpers share the 12° slant Skos, so every parallelogram and frame leans
 * by the same angle.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using static GarvoRia.Grafika.GrafikaUi;

namespace GarvoRia.Grafika
{
    // Plakaty 1080×1350 (4:5), 1080×1920 (9:16) i 1080×1080: skosy, klocek przed metadanymi, trzy filary
    // z kreskami, pasek liczb w ramkach, wykres, strefy mocy, odcinki, partnerzy i stopka.
    public static class GrafikaPlakat
    {
        /// <summary>
        /// Line-height factor; a text line of size s takes s * 1.6 px, e.g. 26 px text takes 41.6
        /// px.
        /// </summary>
        const float LH = 1.6f;
        const float X0 = 64f, SZ = 952f;                // margines 64, szerokość treści

        // Układ liczony od góry, osobno dla każdego formatu.
        sealed class Uklad {
            /// <summary>
            /// Y positions of each block (photo bottom, header, pillars, frame grid, chart, zones,
            /// segments, footer), title size, pillar value size and chart height. rr is the number
            /// of frame rows and nOdc the number of segment rows.
            /// </summary>
            public float fot, gl, tyt, trzy, tPx, ram, wykY, wykH, str, odc, st;
            public int rr, nOdc;
        }
        /// <summary>
        /// Kwadrat sets str, odc and nOdc to 0, which makes Zbuduj skip the power zones and
        /// segments. The default case covers every format other than Post and Kwadrat.
        /// </summary>
        static Uklad U(GrafikaFormat f)
        {
            switch (f)
            {
                case GrafikaFormat.Post: return new Uklad {
                    fot = 380, gl = 392, tyt = 50, trzy = 548, tPx = 96, ram = 690, rr = 2,
                    wykY = 892, wykH = 160, str = 1190, odc = 1074, nOdc = 2, st = 1352 };
                case GrafikaFormat.Kwadrat: return new Uklad {
                    fot = 250, gl = 260, tyt = 42, trzy = 400, tPx = 80, ram = 528, rr = 2,
                    wykY = 742, wykH = 150, str = 0, odc = 0, nOdc = 0, st = 980 };
                default: return new Uklad {
                    fot = 560, gl = 572, tyt = 58, trzy = 750, tPx = 112, ram = 916, rr = 3,
                    wykY = 1218, wykH = 168, str = 1392, odc = 1498, nOdc = 3, st = 1656 };
            }
        }

        /// <summary>
        /// Horizontal shift per pixel of height for the 12° slant (about 0.2126), e.g. a 62 px
        /// plate leans about 13.2 px.
        /// </summary>
        static readonly float Skos = Mathf.Tan(12f * Mathf.Deg2Rad);

        public static void Zbuduj(RectTransform k, GrafikaDane d, GrafikaFormat f, GrafikaOpcje o, GrafikaZasoby z)
        {
            Uklad u = U(f);
            bool jasna = o.biala;
            float h = GrafikaRender.Wysokosc(f);
            Color32 tlo = jasna ? GrafikaUi.K("ffffff") : GrafikaUi.K("0e100f");   // tło
            Color32 ink = jasna ? GrafikaUi.K("0b0b0b") : GrafikaUi.K("f2f3ee");   // tekst mocny
            Color32 sub = jasna ? GrafikaUi.K("6a6a66") : GrafikaUi.K("9ea19a");   // tekst przygaszony
            Color32 lime = GrafikaUi.K("caf603");                                  // akcent
            Color32 ramka = jasna ? GrafikaUi.K("0b0b0b", 0.36f) : GrafikaUi.K("f2f3ee", 0.42f);
            TMP_FontAsset it = z.SairaKursywa, sc = z.SairaSC, sck = z.SairaSCCzarny;

            // Drawn first so that everything added later lies on top of it.
            GrafikaWykres tlo_ = GrafikaUi.Wektor(k, 0, 0, GrafikaRender.Szer, h, "tlo");
            tlo_.Prostokat(0, 0, GrafikaRender.Szer, h, tlo);
            tlo_.Gotowe();

            // Zdjęcie u góry, przykryte na dole skosem w kolorze tła.
            GrafikaUi.Foto(k, d.foto, 0, 0, GrafikaRender.Szer, u.fot, d.fotoX);
            // Made after the photo so it covers the photo's lower edge. The right edge starts at
            // 0.84 of the photo height, e.g. 319.2 px on Post with fot 380, and the left edge at
            // 380 px, giving a slanted bottom edge.
            GrafikaWykres skos = GrafikaUi.Wektor(k, 0, 0, GrafikaRender.Szer, u.fot + 1, "skos");
            skos.Wielokat(new[] {
                new Vector2(GrafikaRender.Szer, u.fot * 0.84f), new Vector2(GrafikaRender.Szer, u.fot + 1),
                new Vector2(0, u.fot + 1), new Vector2(0, u.fot) }, tlo);
            skos.Gotowe();

            // metadane — nagłówek z klockiem przed tekstem, tytuł trasy, linia pod tytułem
            float yy = u.gl;
            // Centres the 24 px block in the 41.6 px header line: (41.6 - 24) / 2 = 8.8 px down.
            Klocek(k, X0, yy + (26 * LH - 24) * 0.5f, 24, 24, lime);
            Kursywa(GrafikaUi.TekstB(k, d.tryb + " · " + d.data, sc, 26, sub,
                X0 + 38, yy + GrafikaUi.Bazowa(sc, 26, LH), SZ - 38, Kotwica.Lewo, 6));
            yy += 26 * LH + 10;
            GrafikaUi.TekstB(k, d.trasa, it, u.tyt, ink, X0, yy + GrafikaUi.Bazowa(it, u.tyt, 0.98f),
                SZ, Kotwica.Lewo, 0, true, true, 20);
            // The title line uses a tight 0.98 line height instead of LH.
            yy += 0.98f * u.tyt + 6f;
            Kursywa(GrafikaUi.TekstB(k, GrafikaZbieracz.MetaPod(d, o), sc, 26, sub,
                X0, yy + GrafikaUi.Bazowa(sc, 26, LH), SZ, Kotwica.Lewo, 2));

            // trzy filary: wartość nad podpisem, kreska 3px między kolumnami
            const float szer = SZ / 3f;
            float lvy = GrafikaUi.Bazowa(it, u.tPx, 0.86f);
            // Line box shared by the 96-scaled value (line height 0.86) and a 16 px text: the
            // larger baseline offset plus the larger part below the baseline, where 25.6 is 16 *
            // 1.6.
            float lhPill = Mathf.Max(lvy, GrafikaUi.Bazowa(sc, 16, LH)) + Mathf.Max(0.86f * u.tPx - lvy, 25.6f - GrafikaUi.Bazowa(sc, 16, LH));
            // Separator height: line box, 8 px gap and a 35.2 px label line (22 * 1.6).
            float usm = lhPill + 8 + 35.2f;
            var trzy = GrafikaZbieracz.Liczby(d.trzy, d, o);
            var ps = new GrafikaUi.StylLiczby { fv = it, fu = it, fl = it, sv = u.tPx, su = u.tPx * 0.36f, sl = 22, odstepV = -2, odstepL = 6,
                cv = ink, cu = ink, cl = jasna ? ink : lime, lhV = 0.86f };
            // Only the first three numbers get a pillar, even if more are returned.
            for (int i = 0; i < trzy.Count && i < 3; i++)
            {
                // Text in the second and third columns starts 21 px past the separator (3 px
                // stroke plus 18 px gap).
                float x = X0 + i * szer, tx = i == 0 ? x : x + 3f + 18f;   // tekst kolejnych odsunięty od kreski
                if (i > 0) SkosnaKreska(k, x, u.trzy, 3, usm, lime);
                GrafikaUi.Liczba(k, trzy[i], tx, u.trzy, 300, ps,
                    u.trzy + lhPill + 8 + GrafikaUi.Bazowa(it, 22, LH), x + szer - tx - 4);
            }

            // pasek z ramkami-skosami — pasek i dodatkowe liczby razem, po trzy w rzędzie, najwyżej rr rzędów
            var wszystkie = new List<GrafikaLiczba>(d.pasek);
            wszystkie.AddRange(d.wiecej);
            var pasek = GrafikaZbieracz.Liczby(wszystkie, d, o);
            // Three frames with two 16 px gaps: (952 - 32) / 3 ≈ 306.7 px each.
            float szer4 = (SZ - 2 * 16) / 3, dol = GrafikaUi.Bazowa(it, 42, 1);      // klocki wartość+jednostka bez LH
            float lhBox = Mathf.Max(dol, GrafikaUi.Bazowa(sc, 16, LH)) + Mathf.Max(42 - dol, 25.6f - GrafikaUi.Bazowa(sc, 16, LH));
            float wys = 12 + lhBox + 6 + 16.5f + 9 + 2;          // ramka: 12 + klocki + 6 + 16,5 + 9 paddingu + 2 krawędzi
            var ps4 = new GrafikaUi.StylLiczby { fv = it, fu = it, fl = sc, sv = 42, su = 20, sl = 15, odstepL = 8, przerwaU = 4,
                jednostkaSkaluje = false, cv = ink, cu = ink, cl = sub, podpisWersaliki = true };
            // The grid caps at rr * 3 numbers: 6 on Post and Kwadrat, 9 in the default format. The
            // rest are dropped.
            for (int i = 0; i < pasek.Count && i < u.rr * 3; i++)
            {
                // i % 3 gives the column and i / 3 the row. For example, i = 4 sits in column 1 at
                // x = 64 + 322.7 and one row down at ram + wys + 14.
                float x = X0 + (i % 3) * (szer4 + 16), yr = u.ram + (i / 3) * (wys + 14);
                RamkaSkosna(k, x, yr, szer4, wys, 2, ramka);
                GrafikaUi.Liczba(k, pasek[i], x + 18, yr + 12, 250, ps4, yr + 12 + lhBox + 6 + GrafikaUi.Bazowa(sc, 15, 1.1f), szer4 - 36);
            }

            // wykres: zieleń akcentu, tętno i czerwień w tym samym odcieniu
            var mO = new Motyw { font = sc, fontGruby = it, fs = 18, gr = 5, tlo = tlo, tekst = ink, tekst2 = sub,
                siatka = null, akcent = jasna ? GrafikaUi.K("0b0b0b") : lime, czerw = GrafikaUi.K("fd2f5a"),
                tetno = GrafikaUi.K("fd2f5a"), fill = GrafikaUi.K("caf603", jasna ? 0.55f : 0.20f),
                fillMocny = GrafikaUi.K("caf603", jasna ? 0.95f : 0.45f), linia = jasna ? GrafikaUi.K("0b0b0b") : lime,
                planK = jasna ? GrafikaUi.K("0b0b0b") : GrafikaUi.K("f2f3ee"),
                ftpK = jasna ? GrafikaUi.K("0b0b0b") : GrafikaUi.K("f2f3ee"),
                hr = GrafikaZbieracz.TetnoWidoczne(d, o),
                ftp = GrafikaZbieracz.FtpWidoczne(d, o) };
            Sekcja(k, it, d.drugiT, u.wykY, ink, lime);
            // The chart starts below the 33.6 px section header (21 * 1.6) plus a 12 px gap. Its
            // height is wykH minus 34.
            GrafikaModuly.Wykres(d.drugi, k, X0, u.wykY + 33.6f + 12f, SZ, u.wykH - 34, d, mO);
            if (u.str > 0)
            {
                Sekcja(k, it, "STREFY MOCY", u.str, ink, lime);
                // Kopia keeps the chart theme and overrides only the bar height, column count and
                // font size for the zones bar.
                GrafikaModuly.Wykres(GrafikaWykresTyp.Strefy, k, X0, u.str + 33.6f + 10f, SZ, 42,
                    d, mO.Kopia(o2 => { o2.barH = 18; o2.kolumny = 6; o2.fs = 15; }));
            }

            // odcinki wybrane na plakat, rekord na akcentowym tle
            if (u.odc > 0 && d.karty.Count > 0)
            {
                float ty = u.odc;
                int i = 0;
                // d.plakat holds indices into d.karty. Out-of-range indices are skipped without
                // taking a row, and each drawn segment moves the next one down 53.6 px. Once nOdc
                // segments are drawn, the remaining indices are passed over.
                foreach (int j in d.plakat)
                {
                    if (i >= u.nOdc || j < 0 || j >= d.karty.Count) continue;
                    Odcinek(k, z, d.karty[j], ty, ink, ramka, lime);
                    ty += 53.6f;
                    i++;
                }
            }

            // The light or dark strip variant follows the palette and is placed just above the
            // footer.
            GrafikaUi.PartnerzyNad(k, jasna ? d.partnerzyJasne : d.partnerzyCiemne,
                u.st - 16, sc, sub, 760, 36, 14);
            // stopka: logo po lewej, adres po prawej 27px
            float ls = z.logo != null ? GrafikaUi.LogoSzer(z.logo, 44) : 0;
            if (jasna)
            {
                // Biała wersja: logo w czarnej płycie skośnej.
                float pdl = Skos * 62;
                GrafikaWykres st_ = GrafikaUi.Wektor(k, X0 - pdl * 0.5f, u.st, ls + 40f + pdl, 62, "plyta");
                st_.Rownoleglobok(0, 0, ls + 40f + pdl, 62, pdl, GrafikaUi.K("0e100f"));
                st_.Gotowe();
                if (z.logo != null) GrafikaUi.Logo(k, z.logo, X0 + 20, u.st + 9f, 44);
            }
            else if (z.logo != null) GrafikaUi.Logo(k, z.logo, X0, u.st, 44);
            // Centres the 43.2 px address line (27 * 1.6) within the 62 px plate or the 44 px
            // logo. On the plate that is (62 - 43.2) / 2 = 9.4 px down.
            float wy = jasna ? 62f : 44f;   // adres wyśrodkowany względem wysokości pola logo
            Kursywa(GrafikaUi.TekstB(k, "garvoria.pl", sck, 27, ink,
                X0 + SZ, u.st + (wy - 43.2f) * 0.5f + GrafikaUi.Bazowa(sck, 27, LH), 500, Kotwica.Prawo, 8, false, false, 8));
        }

        /// <summary>
        /// Adds italic to whatever style the text already has and returns the same object, so it
        /// can wrap a TekstB call.
        /// </summary>
        static TextMeshProUGUI Kursywa(TextMeshProUGUI t) { t.fontStyle |= FontStyles.Italic; return t; }

        // klocek skośny przed nagłówkiem sekcji i metadanymi
        static void Klocek(RectTransform k, float x, float stopa, float w, float h, Color32 bak)
        {
            float skos = Skos * h;
            // The box is widened by the lean and moved left by half of it, so the slanted shape
            // stays centred on x.
            GrafikaWykres g = GrafikaUi.Wektor(k, x - skos * 0.5f, stopa, w + skos, h, "klocek");
            g.Rownoleglobok(0, 0, w + skos, h, skos, bak);
            g.Gotowe();
        }

        // kreska pionowa za skosem między kolumnami filarów
        static void SkosnaKreska(RectTransform k, float x, float stopa, float w, float h, Color32 bak)
        {
            float skos = Skos * h;
            GrafikaWykres g = GrafikaUi.Wektor(k, x - skos * 0.5f, stopa, w + skos, h, "kreska");
            g.Rownoleglobok(0, 0, w + skos, h, skos, bak);
            g.Gotowe();
        }

        /// <summary>
        /// Draws a slanted outline as four filled polygons of thickness g: top band, bottom band,
        /// left side and right side. dxs is the lean over g px of height, which keeps the inner
        /// edges parallel to the outer ones.
        /// </summary>
        static void RamkaSkosna(RectTransform k, float x, float stopa, float w, float h, float g, Color32 kolor)
        {
            float skos = Skos * h;                       // linie poziome równoległe, boki skośne
            GrafikaWykres r = GrafikaUi.Wektor(k, x - skos * 0.5f, stopa, w + skos, h, "ramka");
            Vector2 gl_ = new Vector2(skos, 0), gp = new Vector2(w + skos, 0), dp = new Vector2(w, h), dl = new Vector2(0, h);
            float dxs = Skos * g;
            r.Wielokat(new[] { gl_, gp, new Vector2(w + skos - dxs, g), new Vector2(skos - dxs, g) }, kolor);
            r.Wielokat(new[] { new Vector2(dxs, h - g), new Vector2(w + dxs, h - g), dp, dl }, kolor);
            r.Wielokat(new[] { new Vector2(skos - dxs, g), new Vector2(skos - dxs + g, g), new Vector2(dxs + g, h - g), new Vector2(dxs, h - g) }, kolor);
            r.Wielokat(new[] { new Vector2(w + skos - dxs - g, g), new Vector2(w + skos - dxs, g), new Vector2(w + dxs, h - g), new Vector2(w + dxs - g, h - g) }, kolor);
            r.Gotowe();
        }

        static void Sekcja(RectTransform k, TMP_FontAsset It, string s, float y, Color32 tx, Color32 li)
        {
            // Centres the 20 px block in the 33.6 px section line: (33.6 - 20) / 2 = 6.8 px down.
            Klocek(k, X0, y + (21 * LH - 20) * 0.5f, 20, 20, li);
            GrafikaUi.TekstB(k, s, It, 21, tx, X0 + 32, y + GrafikaUi.Bazowa(It, 21, LH), 920, Kotwica.Lewo, 8);
        }

        // odcinek: nazwa kursywą 21, wartość 26 po prawej, tag w ramce albo rekord na akcentowym tle
        static void Odcinek(RectTransform k, GrafikaZasoby z, GrafikaKarta c, float y, Color32 tx, Color32 ra, Color32 li)
        {
            TMP_FontAsset it = z.SairaKursywa, sc = z.SairaSC, sck = z.SairaSCCzarny;
            // A segment counts as a record if its flag is set or its tag text starts with
            // "REKORD".
            bool rek = c.rek || (c.o ?? "").StartsWith("REKORD");
            // Tag width is the measured text plus 24 px padding and 4 px; without a tag it is 0
            // and no tag is drawn.
            float tagw = string.IsNullOrEmpty(c.o) ? 0 : GrafikaUi.Szer(k, c.o, sck, 14, 6) + 24 + 4;
            float resz = SZ - tagw - 28;
            // The rest of the row is split 1.6 : 1 between name and value. With no tag, resz =
            // 924, so wn ≈ 568.6 and wd ≈ 355.4.
            float wn = resz * LH / 2.6f, wd = resz - wn;
            Kursywa(GrafikaUi.TekstB(k, c.n, sc, 21, tx, X0, y + 4 + GrafikaUi.Bazowa(sc, 21, LH), wn, Kotwica.Lewo, 0, false, true, 12));
            GrafikaUi.TekstB(k, c.c, it, 26, tx, X0 + wn + 14 + wd, y + GrafikaUi.Bazowa(it, 26, LH), wd, Kotwica.Prawo, 0, false, true, 14);
            if (tagw > 0)
            {
                // The tag is right-aligned at the content edge and centred in the 41.6 px value
                // line: (41.6 - 30.4) / 2 = 5.6 px down.
                float tx0 = GrafikaRender.Szer - X0 - tagw, ty = y + (26 * LH - 30.4f) * 0.5f;   // tag wyśrodkowany w linii 26px
                float yy = 30.4f;                                                            // wysokość tagu
                if (rek)
                {
                    float skos = Skos * yy;
                    GrafikaWykres po = GrafikaUi.Wektor(k, tx0 - skos * 0.5f, ty, tagw + skos, yy, "plakietka");
                    po.Rownoleglobok(0, 0, tagw + skos, yy, skos, li);
                    po.Gotowe();
                }
                else RamkaSkosna(k, tx0, ty, tagw, yy, 2, ra);
                // Record tag text uses the fixed colour "0b0b0b" so it shows on the accent fill;
                // other tags use the normal text colour.
                Kursywa(GrafikaUi.TekstB(k, c.o, sck, 14, rek ? GrafikaUi.K("0b0b0b") : tx,
                    tx0 + tagw * 0.5f, ty + 4f + GrafikaUi.Bazowa(sck, 14, LH), tagw, Kotwica.Srodek, 6, true, false, 8));
            }
            // linia oddzielająca pod odcinkiem
            GrafikaWykres li_ = GrafikaUi.Wektor(k, X0, y + 41.6f + 5, GrafikaRender.Szer - 128, 1, "linia");
            li_.Prostokat(0, 0, GrafikaRender.Szer - 128, 1, ra);
            li_.Gotowe();
        }
    }
}
