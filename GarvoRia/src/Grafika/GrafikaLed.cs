using System.Collections.Generic;
using UnityEngine;
using TMPro;
using static GarvoRia.Grafika.GrafikaUi;

namespace GarvoRia.Grafika
{
    // Tablica LED: czarne pole z siatką zgaszonych diod, napisy w bursztynie jak na tablicy wyników,
    // trzy główne liczby, słupki mocy ze świecących diod w kolorach stref i wiersze liczb pod nimi.
    public static class GrafikaLed
    {
        const float X0 = 64f, SZ = 952f, Oczko = 16f;
        static readonly Color32 Tlo = K("050605"), Zgaszona = K("1a1c18"), Bursztyn = K("ffb000"),
            Jasny = K("ffe2a0"), Opis = K("8a7a55");

        public static void Zbuduj(RectTransform k, GrafikaDane d, GrafikaFormat f, GrafikaOpcje o, GrafikaZasoby z)
        {
            float h = GrafikaRender.Wysokosc(f), w = GrafikaRender.Szer;
            bool kw = f == GrafikaFormat.Kwadrat;
            TMP_FontAsset mono = z.MonoGruby, monoL = z.Mono;

            GrafikaWykres tlo = Wektor(k, 0, 0, w, h, "tlo");
            tlo.Prostokat(0, 0, w, h, Tlo);
            tlo.Gotowe();
            // Zgaszone diody na całej tablicy; siatka dzielona na kilka siatek, gdy jedna się zapełni.
            GrafikaKropki siatka = Kropki(k, 0, 0, w, h);
            for (float y = Oczko * 0.5f; y < h; y += Oczko)
                for (float x = Oczko * 0.5f; x < w; x += Oczko)
                {
                    if (siatka.Pelny) { siatka.Gotowe(); siatka = Kropki(k, 0, 0, w, h); }
                    siatka.Kropka(x, y, 2.2f, Zgaszona);
                }
            siatka.Gotowe();

            // Zdjęcie jako wąski pas, przygaszone jak za szybą tablicy.
            float y0 = 56f;
            if (d.foto != null && !kw)
            {
                float fh = f == GrafikaFormat.Relacja ? 360f : 220f;
                Foto(k, d.foto, X0, y0, SZ, fh, d.fotoX).color = new Color(1f, 0.85f, 0.6f, 0.55f);
                y0 += fh + 36f;
            }

            TekstB(k, "GARVORIA · " + d.tryb + " · " + d.data, monoL, 24, Opis, X0, y0 + Bazowa(monoL, 24), SZ, Kotwica.Lewo, 8, true, true, 12);
            y0 += 44f;
            TekstB(k, d.trasa, mono, kw ? 46 : 58, Bursztyn, X0, y0 + Bazowa(mono, kw ? 46 : 58), SZ, Kotwica.Lewo, 4, true, true, 20);
            y0 += (kw ? 46 : 58) * 1.2f + 8f;
            TekstB(k, GrafikaZbieracz.MetaPod(d, o), monoL, 22, Opis, X0, y0 + Bazowa(monoL, 22), SZ, Kotwica.Lewo, 2, true, true, 10);
            y0 += 60f;

            // Trzy główne liczby: wartość świeci, podpis przygaszony.
            var glowne = GrafikaZbieracz.Liczby(d.glowne, d, o);
            int n = Mathf.Min(3, glowne.Count);
            float kol = SZ / 3f, wPx = kw ? 84f : 104f;
            for (int i = 0; i < n; i++)
            {
                var l = glowne[i];
                float x = X0 + i * kol;
                TekstB(k, l.v + (l.u.Length > 0 ? "<size=40%> " + l.u + "</size>" : ""), mono, wPx, Bursztyn, x, y0 + Bazowa(mono, wPx), kol - 12, Kotwica.Lewo, 0, false, true, 30);
                TekstB(k, l.l, monoL, 22, Opis, x, y0 + wPx * 1.05f + Bazowa(monoL, 22), kol - 12, Kotwica.Lewo, 6, true, true, 10);
            }
            y0 += wPx * 1.05f + 60f;

            // Słupki mocy: jedna kolumna diod na każde oczko szerokości, wysokość z mocy w oknie.
            float slH = kw ? 192f : f == GrafikaFormat.Post ? 240f : 320f;
            Slupki(k, d, X0, y0, SZ, slH);
            y0 += slH + 40f;

            // Wiersze liczb: podpis z lewej, wartość z prawej, dwie kolumny.
            var reszta = new List<GrafikaLiczba>(d.pasek);
            reszta.AddRange(d.wiecej);
            reszta = GrafikaZbieracz.Liczby(reszta, d, o);
            float stopka = h - 110f, wiersz = 52f, pol = SZ / 2f;
            GrafikaWykres kreski = Wektor(k, 0, 0, w, h, "kreski");
            for (int i = 0; i < reszta.Count; i++)
            {
                float x = X0 + (i % 2) * (pol + 16f), y = y0 + (i / 2) * wiersz;
                if (y + wiersz > stopka) break;
                var l = reszta[i];
                TekstB(k, l.l, monoL, 20, Opis, x, y + Bazowa(monoL, 20, 2.2f), pol - 200f, Kotwica.Lewo, 4, true, true, 10);
                TekstB(k, l.v + (l.u.Length > 0 ? " " + l.u : ""), mono, 30, Jasny, x + pol - 16f, y + Bazowa(mono, 30, 1.5f), 220f, Kotwica.Prawo, 0, false, true, 14);
                kreski.Prostokat(x, y + wiersz - 6f, pol - 16f, 2f, A(Bursztyn, 0.25f));
            }
            kreski.Gotowe();

            if (z.logo != null) Logo(k, z.logo, X0, stopka + 22f, 44);
            TekstB(k, "GARVORIA.PL", mono, 26, Bursztyn, X0 + SZ, stopka + 44f + Bazowa(mono, 26, 1f) * 0.5f, 500, Kotwica.Prawo, 10, true);
        }

        static void Slupki(RectTransform k, GrafikaDane d, float x0, float y0, float w, float h)
        {
            if (d.p == null || d.p.Length == 0) return;
            int kol = Mathf.FloorToInt(w / Oczko), rz = Mathf.FloorToInt(h / Oczko);
            float maks = 1f;
            foreach (float p in d.p) maks = Mathf.Max(maks, p);
            float ftp = d.ftp > 1f ? d.ftp : 200f;
            GrafikaKropki diody = Kropki(k, x0, y0, w, h);
            for (int c = 0; c < kol; c++)
            {
                // Średnia mocy w oknie próbek przypadającym na tę kolumnę.
                int a = c * d.p.Length / kol, b = Mathf.Max(a + 1, (c + 1) * d.p.Length / kol);
                float s = 0f;
                for (int i = a; i < b && i < d.p.Length; i++) s += d.p[i];
                float p = s / Mathf.Max(1, b - a);
                int zap = Mathf.RoundToInt(p / maks * rz);
                Color32 kolor = (Color32)RideReport.ZoneCol[Mathf.Clamp(GrafikaLiczenie.Strefa(p, ftp), 0, 5)];
                for (int r = 0; r < zap; r++)
                {
                    if (diody.Pelny) { diody.Gotowe(); diody = Kropki(k, x0, y0, w, h); }
                    diody.Kropka(c * Oczko + Oczko * 0.5f, h - r * Oczko - Oczko * 0.5f, 5.2f, kolor);
                }
            }
            diody.Gotowe();
        }
    }
}
