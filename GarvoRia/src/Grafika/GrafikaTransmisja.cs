/*
 * Lays out a 1080-pixel-wide broadcast graphic on the canvas k, with every position in pixels
 * measured down from the top. U picks a layout for the format, and any of its fields left at zero
 * switches that section off. Zbuduj then draws from back to front: the background photo and fog,
 * the title bar, the route block, a column of numbers on the left, chart panels on the right,
 * full-width chart strips and a footer. Pnl draws a panel with its titles and hands back the inner
 * rectangle that the next GrafikaModuly.Wykres call fills.
 */
namespace GarvoRia.Grafika
{
    using TMPro;
    using UnityEngine;
    using static GarvoRia.Grafika.GrafikaUi;

    // Grafika na transmisję: pasek tytułowy, trasa, wiersze liczb po lewej,
    // panele wykresów po prawej i pasy wykresów na pełnej szerokości.
    public static class GrafikaTransmisja
    {
        static readonly Color32 Lime = GrafikaUi.K("cef714");
        static readonly Color32 Bialy = GrafikaUi.K("ffffff");
        static readonly Color32 Opis = GrafikaUi.K("a3b5dc");

        /// <summary>
        /// Line-height multiplier passed to Bazowa and used in the centring sums, so a 31 px line
        /// takes 49.6 px of height.
        /// </summary>
        const float LH = 1.6f;
        /// <summary>
        /// Left edge and width of the right-hand panel column, which ends at 1034, the same right
        /// edge as the 46 + 988 full-width bars.
        /// </summary>
        const float PX = 504f;
        const float PW = 530f;

        /// <summary>
        /// Post leaves trzH and d1 at zero, so it has no third panel and only the lower chart
        /// strip. Kwadrat also leaves dol, d1 and d2 at zero, so it draws no strips at all. Any
        /// other format gets every section.
        /// </summary>
        static Uklad U(GrafikaFormat f) => f switch
        {
            GrafikaFormat.Post => new Uklad
            {
                top = 56f, tyt = 58f, wy = 256f, rows = 8, mapH = 290f, strH = 160f,
                dol = 818f, d2 = 168f, logoY = 1350f, logoW = 200f
            },
            GrafikaFormat.Kwadrat => new Uklad
            {
                top = 44f, tyt = 50f, wy = 230f, rows = 6, mapH = 250f, strH = 136f,
                logoY = 990f, logoW = 180f, kwadrat = true
            },
            _ => new Uklad
            {
                top = 226f, tyt = 66f, wy = 438f, rows = 9, mapH = 316f, strH = 168f, trzH = 168f,
                dol = 1150f, d1 = 150f, d2 = 168f, logoY = 1520f, logoW = 230f
            }
        };

        /// <summary>
        /// Pixel layout for one format. The y values are absolute, and any height left at 0 skips
        /// its section.
        /// </summary>
        sealed class Uklad
        {
            public float top, tyt, wy, mapH, strH, trzH, dol, d1, d2, logoY, logoW;
            public int rows;
            public bool kwadrat;
        }

        public static void Zbuduj(RectTransform k, GrafikaDane d, GrafikaFormat f, GrafikaOpcje o,
            GrafikaZasoby z)
        {
            var b = U(f);
            var W = 1080f;
            // The width is fixed here, and the height comes from the format, so every later y
            // position must fit inside H.
            var H = GrafikaRender.Wysokosc(f);
            var F = z.SairaC;

            // Tło: foto fullbleed + gradient
            var tlo = GrafikaUi.Wektor(k, 0, 0, W, H, "tlo");
            // Solid dark fill first, so the area stays dark wherever the photo does not cover it.
            tlo.Prostokat(0, 0, W, H, GrafikaUi.K("081022"));
            tlo.Gotowe();
            GrafikaUi.Foto(k, d.foto, 0, 0, W, H, d.fotoX, 0.5f);
            var mgla = GrafikaUi.Wektor(k, 0, 0, W, H, "mgla");
            var ciemne = GrafikaUi.K("040918");
            // The fog runs over three stacked bands. The top half fades from 78% to 50% opacity,
            // the next quarter from 50% to 15%, and the last quarter from 15% to fully clear.
            mgla.Gradient(0, 0, W, H * 0.5f, GrafikaUi.A(ciemne, 0.78f), GrafikaUi.A(ciemne, 0.50f));
            mgla.Gradient(0, H * 0.5f, W, H * 0.25f, GrafikaUi.A(ciemne, 0.50f), GrafikaUi.A(ciemne, 0.15f));
            mgla.Gradient(0, H * 0.75f, W, H * 0.25f, GrafikaUi.A(ciemne, 0.15f), GrafikaUi.A(ciemne, 0f));
            mgla.Gotowe();

            // Pasek tytułowy
            var y = b.top;
            Pas(k, 46, y, 988, 60, GrafikaUi.K("0e1f48", 0.97f));
            var klin = GrafikaUi.Wektor(k, 80, y + 14, 20, 32, "wektor");
            klin.Rownoleglobok(0, 0, 20, 32, 6f, Lime);
            klin.Gotowe();
            // The sum centres a 31 px line inside the 60 px bar: 31 × 1.6 = 49.6, (60 − 49.6) / 2
            // = 5.2 px of top margin, plus the baseline offset.
            GrafikaUi.TekstB(k, d.tryb, F, 31f, Lime, 114, y + (60f - 31f * LH) / 2f + GrafikaUi.Bazowa(F, 31f, LH), 600f,
                Kotwica.Lewo, 6f, szukajRozmiaru: true, min: 14f);
            GrafikaUi.TekstB(k, d.data, F, 26f, GrafikaUi.K("b6c3e2"), 1000, y + (60f - 26f * LH) / 2f + GrafikaUi.Bazowa(F, 26f, LH), 300f,
                Kotwica.Prawo, 8f);

            // Trasa + meta
            y += 66;
            // The bar height is 16 px of padding, the route line at 0.95 line height, a 6 px gap,
            // the meta line and 18 px of padding. For Post (tyt 58) that gives 16 + 55.1 + 6 +
            // 41.6 + 18 = 136.7.
            var pasTrasy = 16f + 0.95f * b.tyt + 6f + 26f * LH + 18f;
            Pas(k, 46, y, 988, pasTrasy, GrafikaUi.K("08132c", 0.9f));
            GrafikaUi.TekstB(k, d.trasa, F, b.tyt, Bialy, 84f, y + 16 + GrafikaUi.Bazowa(F, b.tyt, 0.95f), 912f,
                Kotwica.Lewo, 1f, wersaliki: true, szukajRozmiaru: true, min: 20f);
            GrafikaUi.TekstB(k, GrafikaZbieracz.MetaPod(d, o), F, 26f, Opis, 84f, y + 16 + 0.95f * b.tyt + 6f + GrafikaUi.Bazowa(F, 26f, LH), 912f,
                Kotwica.Lewo, 10f, wersaliki: true, szukajRozmiaru: true, min: 12f);

            // Wiersze statystyk
            var wiersze = new System.Collections.Generic.List<GrafikaLiczba>(d.glowne);
            // The stat groups are joined in order before Liczby gets them, so the main numbers
            // come first and so lead the list.
            wiersze.AddRange(d.pasek);
            wiersze.AddRange(d.wiecej);
            var lista = GrafikaZbieracz.Liczby(wiersze, d, o);
            // Rows are capped by the format's rows count, so extra entries are dropped. An empty
            // list draws no rows.
            for (int i = 0; i < lista.Count && i < b.rows; i++)
            {
                // Rows are 62 px tall, spaced 67 px apart, and start at the same y as the first
                // right-hand panel. For Post the eighth row ends at 256 + 7 × 67 + 62 = 787.
                float ry = b.wy + i * 67f;
                // The first row is highlighted with a darker fill, a lime wedge, lime text and a
                // narrower 210 px label.
                bool lider = i == 0;
                Pas(k, 46, ry, 440, 62, lider ? GrafikaUi.K("0b1a3c", 0.95f) : GrafikaUi.K("08132c", 0.9f));
                if (lider)
                {
                    var klonik = GrafikaUi.Wektor(k, 46, ry, 30, 62, "klin");
                    klonik.Wielokat(new[]
                    {
                        new Vector2(16, 0), new Vector2(30, 0), new Vector2(16, 62), new Vector2(0, 62)
                    }, Lime);
                    klonik.Gotowe();
                }
                var l = lista[i];
                var kolor = lider ? Lime : GrafikaUi.K("a9b8da");
                GrafikaUi.TekstB(k, l.l, F, 25, kolor, 80, ry + 11 + GrafikaUi.Bazowa(F, 25, LH), lider ? 210 : 230,
                    Kotwica.Lewo, 8f, wersaliki: true, szukajRozmiaru: true, min: 12f);
                // Shared baseline for the value and unit, taken from the 46 px value size, so the
                // smaller unit sits on the same line.
                float tyX = ry + 8 + GrafikaUi.Bazowa(F, 46, 1f);
                float kursorX = 452;
                // The unit is drawn right-aligned at 452 first. The cursor then moves left by its
                // width plus 6, so the value ends just before it. With no unit, the value ends at
                // 452.
                if (!string.IsNullOrEmpty(l.u))
                {
                    var jt = GrafikaUi.TekstB(k, l.u, F, 25, lider ? Lime : GrafikaUi.K("c3cde6"), kursorX, tyX, 200,
                        Kotwica.Prawo, 0f, szukajRozmiaru: false);
                    kursorX -= GrafikaUi.Szer(jt) + 6f;
                }
                GrafikaUi.TekstB(k, l.v, F, 46, lider ? Lime : Bialy, kursorX, tyX, 300,
                    Kotwica.Prawo, 0f, szukajRozmiaru: false);
            }

            // Panele
            var m = new Motyw
            {
                font = F, fontGruby = F, fs = f == GrafikaFormat.Kwadrat ? 19f : 21f, gr = 4, tlo = GrafikaUi.K("0a1734"), tekst = Bialy, tekst2 = Opis,
                siatka = GrafikaUi.K("ffffff", 0.12f), akcent = Lime,
                czerw = GrafikaUi.K("fd2f5a"), tetno = GrafikaUi.K("ff5a6e"),
                fill = GrafikaUi.K("ffffff", 0.14f), fillMocny = GrafikaUi.K("cef714", 0.38f),
                linia = Bialy, planK = Bialy, ftpK = Lime,
                hr = GrafikaZbieracz.TetnoWidoczne(d, o), ftp = GrafikaZbieracz.FtpWidoczne(d, o)
            };

            // The right column restarts at the stat rows' top, and each panel is followed by a 6
            // px gap.
            y = b.wy;
            Pnl(k, F, PX, y, PW, b.mapH, "MAPA TRASY", "kolor = strefa mocy", false, out var mapaR);
            GrafikaModuly.Wykres(GrafikaWykresTyp.Mapa, k, mapaR.x, mapaR.y, mapaR.width, mapaR.height, d,
                m.Kopia(ww => ww.pad = 8f));
            y += b.mapH + 6;
            // The FTP subtitle is shown only when the FTP flag is on. An empty string makes Pnl
            // skip the right-hand text.
            Pnl(k, F, PX, y, PW, b.strH, "STREFY MOCY",
                m.ftp ? $"FTP {Mathf.RoundToInt(d.ftp)} W" : "", false, out var streR);
            GrafikaModuly.Wykres(GrafikaWykresTyp.Strefy, k, streR.x, streR.y, streR.width, streR.height, d,
                m.Kopia(ww => { ww.kolumny = 3; ww.fs = m.fs * 0.86f; }));
            y += b.strH + 6;
            // Only layouts with trzH get a third panel. It shows heart rate when that is visible,
            // and best powers otherwise.
            if (b.trzH > 0f)
            {
                if (m.hr)
                {
                    Pnl(k, F, PX, y, PW, b.trzH, "TĘTNO", $"{Jezyk.T("śr.")} {d.srHr} · maks. {d.maxHr}", false, out var hrR);
                    GrafikaModuly.Wykres(GrafikaWykresTyp.Tetno, k, hrR.x, hrR.y, hrR.width, hrR.height, d,
                        m.Kopia(ww => ww.fs = m.fs * 0.9f));
                }
                else
                {
                    Pnl(k, F, PX, y, PW, b.trzH, "NAJLEPSZE MOCE", "", false, out var npR);
                    GrafikaModuly.Wykres(GrafikaWykresTyp.Najlepsze, k, npR.x, npR.y, npR.width, npR.height, d,
                        m.Kopia(ww => ww.fs = m.fs * 0.9f));
                }
            }

            // Pasy wykresów na pełnej szerokości
            if (b.d1 > 0f)
            {
                Pnl(k, F, 46, b.dol, 988, b.d1, d.drugiT, "", true, out var w1);
                GrafikaModuly.Wykres(d.drugi, k, w1.x, w1.y, w1.width, w1.height, d,
                    m.Kopia(ww => ww.fs = m.fs * 0.86f));
            }
            // The power strip's legend uses a TextMeshPro colour tag to draw the heart-rate word
            // in the same colour as tetno.
            if (b.d2 > 0f)
            {
                var prawy = "moc" + (m.hr ? " · <color=#ff5a6e>tętno</color>" : "")
                    + (m.ftp ? " · - - FTP" : "");
                // When the upper strip exists, the lower one is stacked 6 px below it. For the
                // default layout that is 1150 + 150 + 6 = 1306, ending at 1474, above logoY 1520.
                float wDol = b.dol + (b.d1 > 0f ? b.d1 + 6 : 0);
                Pnl(k, F, 46, wDol, 988, b.d2, d.glownyT, prawy, true, out var wg);
                GrafikaModuly.Wykres(d.glowny, k, wg.x, wg.y, wg.width, wg.height, d,
                    m.Kopia(ww => ww.fs = m.fs * 0.86f));
            }

            // Stopka: partnerzy, logo i adres
            float lw = z.logo != null ? b.logoW * z.logo.rect.height / Mathf.Max(1, z.logo.rect.width)
                : 40;
            // The logo height lw is logoW scaled by the logo's height-to-width ratio (Max(1, …)
            // avoids a zero divisor), or 40 with no logo. In Post the partners go below the logo,
            // and in other formats 14 px above it.
            if (f == GrafikaFormat.Post)
            {
                GrafikaUi.PartnerzyPod(k, d.partnerzyCiemne, b.logoY + lw + 30, F, Bialy,
                    760, maxH: 36, px: 14f);
            }
            else
            {
                GrafikaUi.PartnerzyNad(k, d.partnerzyCiemne, b.logoY - 14, F, Bialy, 760, maxH: 36,
                    px: 14f);
            }
            // x 1028 sits near the right edge; the logo itself is drawn only when one is supplied.
            if (z.logo != null) GrafikaUi.Logo(k, z.logo, 1028, b.logoY, lw);
            GrafikaUi.TekstB(k, "GARVORIA.PL", F, 27, Bialy, 52, b.logoY + 6 + GrafikaUi.Bazowa(F, 27, LH), 500,
                Kotwica.Lewo, 14f, min: 8f);
        }

        /// <summary>
        /// Draws one slanted bar as a parallelogram with a 16 px slant.
        /// </summary>
        static void Pas(RectTransform k, float x, float y, float w, float h, Color32 c)
        {
            var v = GrafikaUi.Wektor(k, x, y, w, h, "pas");
            v.Rownoleglobok(0, 0, w, h, 16f, c);
            v.Gotowe();
        }

        /// <summary>
        /// Draws a panel bar with a lime title inside a 30 px header band starting 12 px down, plus
        /// an optional right-aligned subtitle.
        /// </summary>
        static void Pnl(RectTransform k, TMP_FontAsset F, float x, float y, float w, float h,
            string tyt, string prawy, bool dolny, out Rect wn)
        {
            Pas(k, x, y, w, h, GrafikaUi.K("08132c", 0.88f));
            var tytulT = GrafikaUi.TekstB(k, tyt, F, 24, Lime, x + 30,
                y + 12 + (30f - 24f * LH) / 2f + GrafikaUi.Bazowa(F, 24, LH), w - 60, Kotwica.Lewo, 8f,
                szukajRozmiaru: true, min: 12f);
            if (!string.IsNullOrEmpty(prawy))
            {
                // The subtitle may use the width left after the title and a 14 px gap, but never
                // less than 40 px, so the two can overlap when the title is long.
                float reszta = Mathf.Max(40, w - 60 - (GrafikaUi.Szer(tytulT) + 14));
                GrafikaUi.TekstB(k, prawy, F, 21, Opis, x + w - 30,
                    y + 12 + (30f - 21f * LH) / 2f + GrafikaUi.Bazowa(F, 21, LH), reszta,
                    Kotwica.Prawo, 6f, szukajRozmiaru: true, min: 10f);
            }

            // The inner area is inset 30 px at each side and starts 48 px down. It loses 58 px of
            // height, or 56 for full-width strips, so a 290 px map panel gives a 232 px chart.
            wn = new Rect(x + 30, y + 48, w - 60, h - (dolny ? 56 : 58));
        }
    }
}
