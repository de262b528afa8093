/*
 * Lays out, animates and refreshes a bottom strip that reuses an existing graph panel, and creates
 * the widgets of the top strip. UlozDol places the panel from the density preset `pas.d`. It hides
 * the panel's own background and legend children and sizes the averages row, three buttons and the
 * colour legend. It ends by resetting `zrTrybDol`, so the next `OdswiezDol` rewrites
 * mode-dependent captions. UlozDol must run before `OdswiezDol`, because `OdswiezDol` offsets the
 * panel from `dPozBaza` and `dZjazd`, which only UlozDol sets. BudujGore fills `kGora` and the
 * seven-field tape `gTasma`, and NaTasmie maps a value onto that tape through the `TASMA`
 * boundaries.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    public partial class HudNowy : MonoBehaviour
    {
        // ════════════════════════════════════════════════════════════════════
        //  DÓŁ RZĘDU
        // ════════════════════════════════════════════════════════════════════
        private void UlozDol()
        {
            // The graph panel is looked up once and cached in `pWykres`: the transform of
            // `hud.graphPanel` is preferred, and the name "GraphPanel" is searched only when that
            // is null.
            if (pWykres == null) pWykres = hud.graphPanel != null
                ? (RectTransform)hud.graphPanel.transform : Szukaj("GraphPanel");

            // The restore button is laid out only while `PasekSchowany` is true, and this happens
            // even when the graph panel is missing below.
            bool przywrot = PasekSchowany;
            Widac(kPrzywroc, przywrot);
            if (przywrot)
            {
                KrojStaly(dPrzywrocTxt, 11.5f);
                // Button width is the text width plus 41 before it and 18 after it; for example,
                // text 100 wide gives `szP` = 159.
                float szP = 41f + Szer(dPrzywrocTxt) + 18f;
                // The horizontal position subtracts the scaled width `szP * kt`, so the button's
                // right edge stays fixed whatever its text length, and it sits 40 scaled units up
                // from the bottom margin.
                PolozAbs(kPrzywroc, W - mr - G.ws * k - OdstepKolumn - szP * kt,
                    H - mb - 40f * kt, szP, 40f, kt);
                P(kPrzywrocTresc, 0f, 0f, szP, 40f);
                rzPrzywroc.Pole(16f, szP - 18f, 24.347f);
            }
            // Everything below needs an active graph panel; the restore button above does not.
            if (pWykres == null || !pWykres.gameObject.activeSelf) return;
            // `BudujNaWykresie` runs only while `dolZbudowany` is false.
            if (!dolZbudowany) BudujNaWykresie();
            // With target position 0 and no slide running (`pasekT0 < 0`), the panel goes to
            // `Odstaw` and no layout is done.
            if (pasekPoz == 0 && pasekT0 < 0f) { Odstaw(pWykres); return; }

            int p = pas.d;
            // The width between the side margins is divided by `pas.k`, the same factor that
            // `PolozAbs` receives for the panel.
            float szW = (W - ml - mr) / pas.k;
            float hd = GEST[p].hd;
            PolozAbs(pWykres, ml, H - mb - hd * pas.k, szW, hd, pas.k);
            // `dPozBaza` is the rest position before any slide; `OdswiezDol` subtracts `pasekF *
            // dZjazd` from it every refresh.
            dPozBaza = pWykres.anchoredPosition;
            // The slide distance is twice the scaled height; for example, `hd` 100, `pas.k` 1 and
            // `U` 1 give 200 units down when `pasekF` is 1.
            dZjazd = 2f * hd * pas.k * U;
            // A relayout during a slide reapplies the current offset, so the panel does not jump
            // back to its rest position.
            if (pasekF > 1e-4f)
                pWykres.anchoredPosition = dPozBaza - new Vector2(0f, pasekF * dZjazd);
            // The panel's own background, stripe and grid children are passed to `Widac` with
            // false; names that are not found are skipped.
            string[] dzieci = { "Bg", "Stripes", "GY0", "GY1", "GY2", "GY3", "GY4", "GY5",
                "GL0", "GL1", "GL2", "GL3", "GL4", "GL5" };
            foreach (string dz in dzieci)
            {
                Transform dziecko = pWykres.Find(dz);
                if (dziecko != null) Widac(dziecko, false);
            }
            // The legend children are shrunk to zero scale instead, and the scale is written only
            // when it is not already zero; `OdswiezDol` still reads their texts.
            string[] legendy = { "LegHrIco", "LegHr", "LegHrU", "LegPwIco", "LegPw", "LegPwU", "LegCad", "LegCadU" };
            foreach (string dz in legendy)
            {
                Transform dziecko = pWykres.Find(dz);
                if (dziecko != null && dziecko.localScale != Vector3.zero) dziecko.localScale = Vector3.zero;
            }
            bool trening = tryb == Tryb.Trening;
            float plx, ply, pls, plh;
            // Plot-area presets by density: 0 and 2 inset both sides equally (40 and 30), while
            // any other value starts at 336 and loses 610 of the width.
            if (p == 0) { plx = 40f; ply = 36f; pls = szW - 80f; plh = 84f; }
            else if (p == 2) { plx = 30f; ply = 30f; pls = szW - 60f; plh = 46f; }
            else { plx = 336f; ply = 8f; pls = szW - 610f; plh = 54f; }
            if (pObszar != null) P(pObszar, plx, ply, pls, plh);
            if (pZnacznik != null)
            {
                // The marker is anchored to the left edge over the full height and is 2 wide; its
                // height delta is 4, 6 or 5 for densities 0, 2 and other.
                pZnacznik.anchorMin = new Vector2(0f, 0f); pZnacznik.anchorMax = new Vector2(0f, 1f);
                pZnacznik.pivot = new Vector2(0.5f, 0.5f);
                pZnacznik.sizeDelta = new Vector2(2f, p == 0 ? 4f : p == 2 ? 6f : 5f);
                // The "now" label appears only at density 0 outside training mode.
                Widac(dTeraz, p == 0 && !trening);
                RectTransform ikT = (RectTransform)dRomb.transform;
                ikT.anchorMax = new Vector2(0.5f, 1f); ikT.anchorMin = new Vector2(0.5f, 1f);
                ikT.pivot = new Vector2(0.5f, 0.5f);
                ikT.anchoredPosition = new Vector2(0f, -6f); ikT.sizeDelta = new Vector2(OdstepKolumn, OdstepKolumn);
                RectTransform lT = dTeraz.rectTransform;
                lT.anchorMax = new Vector2(0.5f, 1f); lT.anchorMin = new Vector2(0.5f, 1f);
                lT.pivot = new Vector2(0f, 0.5f);
                // The label starts 11 units right of the marker's top centre, beside the icon
                // centred there.
                lT.anchoredPosition = new Vector2(11f, -6f); lT.sizeDelta = new Vector2(90f, OdstepKolumn);
            }
            // Axis labels GAx0 to GAx5 are shown and positioned only at density 0.
            for (int i = 0; i < 6; i++)
            {
                RectTransform a = pWykres.Find("GAx" + i) as RectTransform;
                if (a == null) continue;
                Widac(a, p == 0);
                if (p != 0) continue;
                // The fraction i/5 is clamped so the end labels stay inside the plot: i=0 gives
                // 0.026 and i=5 gives 0.976. With `plx` 40, `pls` 1000 and i=2, x = 40 + 400 - 60
                // = 380; the 120-wide label is centred on the tick.
                float f = Mathf.Clamp(i / 5f, 0.026f, 0.976f);
                P(a, plx + f * pls - 60f, hd - 7f - OdstepKolumn, 120f, OdstepKolumn);
                TMP_Text tx = a.GetComponent<TMP_Text>();
                if (tx != null)
                {
                    tx.font = fTekst; KrojStaly(tx, 9.5f);
                    tx.color = C2; tx.alignment = TextAlignmentOptions.Capline; tx.textWrappingMode = TextWrappingModes.NoWrap;
                }
            }
            // The title and the captions under the averages both show only at density 0.
            bool srU = p == 0, usrU = p == 0;
            Widac(dTyt, srU);
            float tvh = p == 0 ? 21f : 19f, srh = p == 0 ? 17f : 15f;
            float sg = p == 2 ? 18f : p == 0 ? 24f : 15f;
            float ug = p == 2 ? 34f : p == 0 ? 48f : 26f;
            // `topnU` is the top of the averages row. At density 0 it is 11 + 0.1095·21 ≈ 13.30;
            // at the middle density it centres a `tvh`-tall row inside `hd`.
            float topnU = p == 2 ? 6f + 0.1095f * tvh : p == 0 ? 11f + 0.1095f * tvh : (hd - tvh) / 2f;
            // `tby` is the text baseline and `ty` the row centre; at density 0 they are ≈ 31.36
            // and ≈ 23.80, and the icons are offset by their difference.
            float tby = topnU + 0.86f * tvh, ty = topnU + tvh / 2f;
            if (srU) rzSr.ZmienZnak(0, Szer(dTyt) + 1f, tvh, tby - ty);
            for (int i = 0; i < 4; i++)
            {
                // The fourth average (index 3) is hidden while `bieg` is true.
                Sr s = dSr[i]; bool pokaz = !bieg || i != 3;
                Widac(s.znak, pokaz); Widac(s.licz, pokaz); Widac(s.pod, pokaz && usrU);
                KrojStaly(s.licz, tvh);
                // Each average uses three row slots, and its icon sits at slot 1 + i·3. The first
                // icon gets no gap when the title is hidden.
                rzSr.ZmienZnak(1 + i * 3, srh, srh, tby - ty, i == 0 && !srU ? 0f : sg);
                // Clearing `zr` makes the next `Srednia` call rewrite the value even if the text
                // is unchanged.
                s.zr = null;
            }
            // Setting `zrSrV` to -1 forces `OdswiezDol` to rewrite the speed average, because no
            // rounded value equals it.
            rzSr.Pole(ug, szW - 140f, tby); zrSrV = -1f;
            float wy, wwy, wss;
            if (p == 0) { wy = 24f; wwy = 9f; wss = 11f; }
            else { wy = 22f; wwy = 7f; wss = 9f; }
            float wwp = p == 0 ? 6f : 5f, wst = p == 0 ? 10f : 9.5f, wso = p == 0 ? 6f : 5f;
            // At the middle density the buttons are centred vertically in `hd`; the other
            // densities use fixed top offsets.
            float wodg = p == 2 ? 5f : p == 0 ? 8f : (hd - wy) / 2f;
            float wx = szW - 22f;
            // Buttons are placed right to left from `szW - 22`, with `wso` added between them but
            // not left of the first. `wx` ends at the left edge of button 0, and the colour legend
            // later uses that edge.
            for (int i = 2; i >= 0; i--)
            {
                KrojStaly(dGTxt[i], wst);
                // Width from icon, padding and text; for example, `wwy` 9, `wwp` 6, text 50 and
                // `wss` 11 give 9+13+6+50+11 = 89.
                float sx = wwy + 13f + wwp + Szer(dGTxt[i]) + wss;
                wx -= sx;
                P(dG[i], wx, wodg, sx, wy); StrefaDotyku(dG[i], 4f, 8f);
                rzG[i].ZmienOdstep(1, wwp);
                rzG[i].Pole(wwy, sx - wss, wy / 2f + 0.378f * wst);
                if (i > 0) wx -= wso;
            }
            // The upper group fades to 0.38 alpha once `pasekPoz` is 3 or more.
            cgWyzej.alpha = pasekPoz >= 3 ? 0.38f : 1f;
            // The colour legend appears only at density 0 when `pas.w` is false.
            bool kolU = p == 0 && !pas.w;
            for (int i = 0; i < 3; i++) { Widac(dKol[i], kolU); Widac(dKolTxt[i], kolU); }
            if (kolU)
            {
                Ustaw(dKolTxt[0], trening ? "ZROBIONE" : bieg ? "TEMPO W KOLORACH STREF" : "MOC W KOLORACH STREF");
                Ustaw(dKolTxt[1], trening ? "PRZED TOBĄ" : "TĘTNO");
                Ustaw(dKolTxt[2], trening ? "TĘTNO" : "TEREN PRZED TOBĄ");
                for (int i = 0; i < 4; i++) Widac(dStrefy[i], !trening);
                Kolor(dKol[0], trening ? Lim : Hex(KoloryStref[0]));
                Kolor(dKol[1], trening ? Alfa(Nieb, 0.85f) : Czer);
                Kolor(dKol[2], trening ? Czer : Alfa(Lim, 0.6f));
                // Slots 2 and 4 swap their widths of 8 and 3 between training and the other modes.
                rzKol.ZmienZnak(2, 14f, trening ? 8f : 3f, 3.6f, 16f); rzKol.ZmienZnak(4, 14f, trening ? 3f : 8f, 3.6f, 16f);
                float ewyc = wodg + wy / 2f;
                // The legend spans from 40% of the width to 16 units left of the buttons,
                // vertically aligned with the button centre plus 3.591.
                rzKol.Pole(szW * 0.4f, wx - 16f, ewyc + 3.5909998f, 2);
            }
            // Resetting `zrTrybDol` forces `OdswiezDol` to rewrite the mode-specific caption, icon
            // and colour.
            zrTrybDol = -1;
        }

        private void OdswiezDol()
        {
            // The restore button animates before the early returns, so it still moves while the
            // strip is hidden.
            OdswiezPrzywroc();
            if (!dolZbudowany || pWykres == null || !pWykres.gameObject.activeInHierarchy) return;
            if (pasekT0 >= 0f)
            {
                // Progress is measured in unscaled time, so `Time.timeScale` does not stretch the
                // slide; `u` runs from 0 to 1 over `CzasKafla` seconds.
                float u = Mathf.Clamp01((Time.unscaledTime - pasekT0) / CzasKafla);
                pasekF = Mathf.Lerp(pasekF0, pasekCelF, Bez(0.3f, 0.8f, 0.3f, 1f, u));
                // At the end the offset snaps to its target and the timer is cleared; when the
                // target position is 0, the panel goes to `Odstaw` instead of being moved.
                if (u >= 1f) { pasekT0 = -1f; pasekF = pasekCelF; if (pasekPoz == 0) { Odstaw(pWykres); return; } }
            }
            if (pasekPoz == 0 && pasekT0 < 0f) return;
            Vector2 dEn = dPozBaza - new Vector2(0f, pasekF * dZjazd);
            // The position is written only when it differs by more than 0.01 units (a squared
            // distance of 1e-4).
            if ((pWykres.anchoredPosition - dEn).sqrMagnitude > 1e-4f) pWykres.anchoredPosition = dEn;
            if (wykres != null)
            {
                // A missing legend text is passed as an empty string, which `Srednia` then shows.
                Srednia(0, wykres.legendHrText != null ? wykres.legendHrText.text : "");
                Srednia(1, wykres.legendPwText != null ? wykres.legendPwText.text : "");
                // The cadence legend text is found once and cached in `stKad`, and "–" is shown
                // while it is missing.
                if (stKad == null) { Transform lk = pWykres.Find("LegCad"); stKad = lk != null ? lk.GetComponent<TMP_Text>() : null; }
                Srednia(2, stKad != null ? stKad.text : "–");
            }
            if (lewyStary != null && !bieg)
            {
                // The value is rounded to one decimal (27.36 becomes 27.4), and the label is
                // rewritten only when that rounded value changes.
                float sr = Mathf.Round(lewyStary.NSrPredkosc * 10f) / 10f;
                if (sr != zrSrV) { zrSrV = sr; Ustaw(dSr[3].licz, Cy(L(sr, "0.0"))); }
            }
            // The key combines `bieg` (adds 1) with the mode (times 2), so each pair gets its own
            // number; for example, mode 1 with `bieg` gives 3.
            int z = (bieg ? 1 : 0) + (int)tryb * 2;
            if (z != zrTrybDol)
            {
                zrTrybDol = z;
                Ustaw(dSr[1].pod, bieg ? "ŚR. TEMPO" : "ŚR. MOC");
                dSr[1].znak.sprite = HudNowyIkony.Daj(bieg ? "predkosc" : "erg");
                Kolor(dSr[1].znak, bieg ? C1 : Lim);
            }
        }

        private void OdswiezPrzywroc()
        {
            if (kPrzywroc == null || !kPrzywroc.gameObject.activeSelf) return;
            // Without a running animation `u` is 1, so the button rests fully visible at offset 0.
            float u = przywrocT0 >= 0f ? Bez(0.2f, 0.9f, 0.2f, 1f,
                Mathf.Clamp01((Time.unscaledTime - przywrocT0) / CzasKafla)) : 1f;
            if (u >= 1f) przywrocT0 = -1f;
            // The offset eases from -70/kt to 0, and `kt` is floored at 0.1; for example, `kt`
            // 0.05 still gives a start offset of -700.
            Vector2 dEn = new Vector2(0f, -70f * (1f - u) / Mathf.Max(0.1f, kt));
            if ((kPrzywrocTresc.anchoredPosition - dEn).sqrMagnitude > 1e-4f) kPrzywrocTresc.anchoredPosition = dEn;
            // Alpha follows the same eased progress, and it is written only when it changes by
            // more than 0.001.
            if (Mathf.Abs(cgPrzywroc.alpha - u) > 1e-3f) cgPrzywroc.alpha = u;
        }

        private void Srednia(int i, string s)
        {
            Sr sr = dSr[i];
            // An unchanged string skips the write, and a null value is shown as empty text.
            if (s == sr.zr) return;
            sr.zr = s;
            Ustaw(sr.licz, Cy(s ?? ""));
        }

        // ════════════════════════════════════════════════════════════════════
        //  GÓRA RZĘDU
        // ════════════════════════════════════════════════════════════════════
        private void BudujGore()
        {
            // The top row is built once: each `NowyRzad` chain groups an icon, number and unit,
            // and later layout code positions these groups.
            kGora = Kontener("hnGora", false);
            gBelka = Skos(kGora, "hnBelka", PanA, PanB);
            gBelkaP = Skos(kGora, "hnBelkaP", PanA, PanB);
            gTetPod = Podpis(kGora, "hnTetPod", 11f, C1, TextAlignmentOptions.Capline, "TĘTNO");
            gSerce = Znak(kGora, "hnSerce", "serce", Czer);
            gTet = Liczba(kGora, "hnTet", 60f, Tx, TextAlignmentOptions.BaselineLeft);
            gTetJd = Napis(kGora, "hnTetJd", fCzarny, 15f, C1, TextAlignmentOptions.BaselineLeft, "BPM");
            rzTet = NowyRzad().Znak(gSerce, 36f, 36f, 21f).Napis(gTet, 10f).Napis(gTetJd, 6f);
            gKadPod = Podpis(kGora, "hnKadPod", 11f, C1, TextAlignmentOptions.Capline, "KADENCJA");
            gKad = Liczba(kGora, "hnKad", 60f, Tx, TextAlignmentOptions.BaselineLeft);
            gKadJd = Napis(kGora, "hnKadJd", fCzarny, 15f, C1, TextAlignmentOptions.BaselineLeft, "RPM");
            gKorba = Znak(kGora, "hnKorba", "korba", Lim);
            rzKad = NowyRzad().Napis(gKad).Napis(gKadJd, 6f).Znak(gKorba, 36f, 36f, 21f, 10f);
            gMoc = Skos(kGora, "hnMoc", KolorMocy(StrefaKolor[0]));
            gMocNowy = Skos(kGora, "hnMocNowy", KolorMocy(StrefaKolor[0]));
            // The alternate power panel starts inactive.
            gMocNowy.gameObject.SetActive(false);
            gMocBlask = Skos(kGora, "hnMocBlask", Alfa(Color.white, 0.20f), Alfa(G9, 0.10f), true);
            gMocPod = Podpis(kGora, "hnMocPod", 11.5f, Alfa(G9, 0.72f), TextAlignmentOptions.Capline, "MOC");
            gMocLicz = Liczba(kGora, "hnMocLicz", 98f, G9, TextAlignmentOptions.BaselineLeft);
            gMocJd = Napis(kGora, "hnMocJd", fLicz, OWierszH, Alfa(G9, 0.78f), TextAlignmentOptions.BaselineLeft, "W");
            gMocJd.gameObject.AddComponent<JezykBez>();
            rzMoc = NowyRzad().Napis(gMocLicz).Napis(gMocJd, 8f);
            gMocStr = Skos(kGora, "hnMocStr", Alfa(G9, 0.16f));
            gMocStrTxt = Podpis(kGora, "hnMocStrTxt", 12f, G9, TextAlignmentOptions.Capline, "");
            gMocStrTxt.gameObject.AddComponent<JezykBez>();
            gMocStrTxt.characterSpacing = 7f;
            gKfL = Skos(kGora, "hnKfL", Pan2A, Pan2B, true);
            gVPod = Podpis(kGora, "hnVPod", 10.5f, C1, TextAlignmentOptions.CaplineLeft, "PRĘDKOŚĆ");
            gV = Liczba(kGora, "hnV", 27f, Tx, TextAlignmentOptions.BaselineLeft);
            gVJd = Napis(kGora, "hnVJd", fTekst, 13f, C1, TextAlignmentOptions.BaselineLeft, "km/h");
            gVJd.gameObject.AddComponent<JezykBez>();
            rzV = NowyRzad().Napis(gV).Napis(gVJd, 6f);
            gKfP = Skos(kGora, "hnKfP", Pan2A, Pan2B, true);
            gDPod = Podpis(kGora, "hnDPod", 10.5f, C1, TextAlignmentOptions.CaplineLeft, "POZOSTAŁO");
            gFlaga = Znak(kGora, "hnFlaga", "flaga", Lim);
            gD = Liczba(kGora, "hnD", 27f, Tx, TextAlignmentOptions.BaselineLeft);
            gDJd = Napis(kGora, "hnDJd", fTekst, 13f, C1, TextAlignmentOptions.BaselineLeft, "km");
            gDJd.gameObject.AddComponent<JezykBez>();
            rzD = NowyRzad().Znak(gFlaga, 19f, 19f, 9.5f).Napis(gD, 8f).Napis(gDJd, 6f);
            gTasma = Obiekt("hnTasma", kGora);
            for (int i = 0; i < 7; i++)
            {
                // Each shadow is created before its field in the same loop, so it comes earlier in
                // the sibling order.
                gPoleCien[i] = Skos(gTasma, "hnPoleCien" + i, Alfa(G9, 0.62f));
                gPole[i] = Skos(gTasma, "hnPole" + i, PoleKolor(i, false));
            }
            // The field texts, Z1 to Z7, are created only after all seven fields exist, so they
            // come after every field in the sibling order.
            for (int i = 0; i < 7; i++)
            {
                gPoleTxt[i] = Napis(gTasma, "hnPoleTxt" + i, fCzarny, 12.5f, Alfa(Tx, 0.94f), TextAlignmentOptions.Capline, "Z" + (i + 1));
                gPoleTxt[i].gameObject.AddComponent<JezykBez>();
            }
            gOknoG = Skos(gTasma, "hnOknoG", Color.white);
            gOknoD = Skos(gTasma, "hnOknoD", Color.white);
            Color ciemny = Alfa(new Color(0.008f, 0.016f, 0.047f, 1f), 0.9f);
            // The dark triangles are created before the white ones with the same shapes.
            gZnGc = Figura(gTasma, "hnZnGc", HudNowySkos.Ksztalt.TrojkatDol, ciemny);
            gZnDc = Figura(gTasma, "hnZnDc", HudNowySkos.Ksztalt.TrojkatGora, ciemny);
            gZnG = Figura(gTasma, "hnZnG", HudNowySkos.Ksztalt.TrojkatDol, Color.white);
            gZnD = Figura(gTasma, "hnZnD", HudNowySkos.Ksztalt.TrojkatGora, Color.white);
            gNach = Skos(kGora, "hnNach", Pan2A, Pan2B, true);
            gNachPod = Podpis(kGora, "hnNachPod", 9.5f, C1, TextAlignmentOptions.CaplineLeft, "NACH. %");
            gNachTxt = Liczba(kGora, "hnNachTxt", 22f, Tx, TextAlignmentOptions.CaplineRight);
            gCel = Skos(kGora, "hnCel", PanA, PanB);
            gCelLPod = Podpis(kGora, "hnCelLPod", 9.5f, C1, TextAlignmentOptions.CaplineLeft, "DO KOŃCA BLOKU");
            gCelL = Liczba(kGora, "hnCelL", 30f, Tx, TextAlignmentOptions.BaselineLeft);
            gCelPPod = Podpis(kGora, "hnCelPPod", 9.5f, C1, TextAlignmentOptions.CaplineRight, "CEL");
            gCelP = Liczba(kGora, "hnCelP", 30f, Tx, TextAlignmentOptions.BaselineLeft);
            gCelPJd = Napis(kGora, "hnCelPJd", fTekst, 14f, C1, TextAlignmentOptions.BaselineLeft, "W");
            gCelPJd.gameObject.AddComponent<JezykBez>();
            rzCelP = NowyRzad().Napis(gCelP).Napis(gCelPJd, 5f);
            gCelStan = Skos(kGora, "hnCelStan", Lim);
            gCelStanZnak = Znak(kGora, "hnCelStanZnak", "ptaszek", G9);
            gCelStanTxt = Napis(kGora, "hnCelStanTxt", fPod, 15f, G9, TextAlignmentOptions.BaselineLeft, "");
            gCelStanTxt.gameObject.AddComponent<JezykBez>();
            gCelStanTxt.characterSpacing = 4f;
            rzCelStan = NowyRzad().Znak(gCelStanZnak, 18f, 18f, 5.5f).Napis(gCelStanTxt, 10f);
            gCelTor = Prosty(kGora, "hnCelTor", Tor);
            gCelPostep = Prosty(kGora, "hnCelPostep", Lim);
        }
        private static Color PoleKolor(int i, bool teraz)
        {
            Color c = StrefaKolor[i];
            // An inactive field mixes 52% of its zone colour with 48% of `G8`; for example, red
            // 1.0 with `G8.r` 0.1 gives 0.568. Alpha is always 1.
            return teraz ? c : new Color(c.r * 0.52f + G8.r * 0.48f, c.g * 0.52f + G8.g * 0.48f, c.b * 0.52f + G8.b * 0.48f, 1f);
        }
        private float NaTasmie(float p)
        {
            // The value is clamped to the tape range, then the first segment whose upper bound is
            // at least `p` is found; index 6 catches anything left.
            p = Mathf.Clamp(p, 0f, TASMA[7]);
            for (int i = 0; i < 7; i++)
                if (p <= TASMA[i + 1] || i == 6)
                    return i * (poleSzer + OdstepPol) + (p - TASMA[i]) / (TASMA[i + 1] - TASMA[i]) * poleSzer;
            return 0f;
        }

        /// <summary>Lewa krawędź trapezu na wys. y.</summary>
        private float Lf(float y) { return SK * G.hb - SK * (y - (G.hp - G.hb) / 2f); }
        /// <summary>Prawa krawędź trapezu na wys. y.</summary>
        private float Rf(float y) { return G.wc - SK * (y - (G.hp - G.hb) / 2f); }
        /// <summary>Lewa krawędź panelu napisów.</summary>
        private float PL(float y) { return (G.wc - G.wp) / 2f + SK * G.hp - SK * y; }
        /// <summary>Prawa krawędź panelu napisów.</summary>
        private float PR(float y) { return (G.wc - G.wp) / 2f + G.wp - SK * y; }
        /// <summary>
        /// The lower edge of the top strip includes the goal block (`OdstepKolumn` + `G.hcel`) only
        /// in training mode.
        /// </summary>
        internal float DolGory { get { return (G.hp - G.hb) / 2f + G.hb + 8f + G.h2 + (tryb == Tryb.Trening ? OdstepKolumn + G.hcel : 0f); } }
    }
}
