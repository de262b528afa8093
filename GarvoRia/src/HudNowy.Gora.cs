/*
 * Lays out and refreshes the upper part of a workout HUD that is built from UI graphics. UlozGore
 * positions the heart-rate and cadence cards, the power panel, the speed and distance cards, the
 * zone strip and the goal card from metrics in G and the profile index g. It also stores poleSzer
 * and tasmaX/tasmaY, which UlozPola and UlozZnacznik later read. OdswiezGore runs the refresh: it
 * copies source texts only when they change, picks the zone, cross-fades the power colour, smooths
 * the strip marker and animates the heart and crank, then hands off to OdswiezCel. BudujKarty
 * creates the cards under the window unless a command-line switch turns them off.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using GarvoRia.Core;

namespace GarvoRia
{
    /// <summary>
    /// Nowy HUD treningu budowany w kodzie: karty tętna i kadencji, panel mocy/tempa
    /// w kolorze strefy, karty prędkości i dystansu, taśma stref ze znacznikiem,
    /// karta celu treningu oraz karty pod oknem.
    /// </summary>
    public partial class HudNowy : MonoBehaviour
    {
        /// <summary>Rozmieszcza górną część HUD-u wg bieżącego profilu układu.</summary>
        private void UlozGore()
        {
            // Metrics are read from G on every call, so each re-layout follows whatever G holds at
            // that moment.
            float okW = G.wc;
            float okH = G.wp;
            float winBot = G.hb;
            float topY = G.hp;
            float h2 = G.h2, ht = G.ht;
            // When trening is false, the goal card and the strip window are hidden and the method
            // returns before any goal layout is done.
            bool trening = tryb == HudNowy.Tryb.Trening;
            // winMid is half the span between topY and winBot; for example, topY 200 and winBot 80
            // give 60.
            float winMid = (topY - winBot) / 2f;
            // This is the left edge that centres a panel of width okH within okW; for example,
            // 1200 and 300 give 450.
            float paneleCx = (okW - okH) / 2f;
            // The first row of cards sits 8 units below winMid + winBot; with the numbers above
            // that is 148.
            float cyR1B = winMid + winBot + 8f; // karty prędkości i dystansu
            // The goal card row is stacked under the first row: one card height h2 plus an
            // OdstepKolumn gap.
            float cyR2B = cyR1B + h2 + OdstepKolumn; // karta celu
            Poloz(kGora, HudNowy.Rog.SrodekGorny, 0f, 0f, okW, DolGory);
            {
                // FtpStatus is looked up by name and is simply left alone when it is not found.
                RectTransform fs = Szukaj("FtpStatus");
                if (fs != null)
                {
                    // Anchor and pivot are set to the top centre, so the negative y below moves
                    // the element downward from the top edge.
                    fs.anchorMin = fs.anchorMax = fs.pivot = new Vector2(0.5f, 1f);
                    fs.anchoredPosition = new Vector2((wciecieL - wciecieP) * 0.5f,
                        -(wciecieG + mt * U + (DolGory + 8f) * k * U));
                }
            }
            // The left bar spans from x 0 to PL(winMid); the right bar starts at PR(winMid +
            // winBot) and its width makes it end exactly at okW.
            P(gBelka, 0f, winMid, PL(winMid), winBot);
            P(gBelkaP, PR(winMid + winBot), winMid, okW - PR(winMid + winBot), winBot);
            // All three power layers get the same rect, so during a zone change gMocNowy overlays
            // gMoc exactly while OdswiezGore fades it in.
            P(gMoc, paneleCx, 0f, okH, topY);
            P(gMocNowy, paneleCx, 0f, okH, topY);
            P(gMocBlask, paneleCx, 0f, okH, topY);
            float oy = winMid + winBot / 2f;
            // ftpAlarm is true only for g == 0. It turns on the caption labels (the Pod graphics)
            // and reserves vertical room for them in every card below.
            bool ftpAlarm = g == 0;
            float parHTxt = g == 0 ? 60f : g == 1 ? 64f : g == 2 ? 62f : 58f;
            float parHSub = g <= 1 ? 36f : g == 2 ? 32f : 26f;
            float parSubOdstep = g <= 1 ? 10f : 8f;
            // Despite its name, this is used as a vertical extent: 18 for the caption when shown
            // plus the number height. For g == 0 that is 78.
            float labelWidthEstimate = (ftpAlarm ? 18f : 0f) + parHTxt;
            // This centres the caption-plus-number block within winBot below winMid. With winMid
            // 60 and winBot 80, g == 0 gives rTop 61 and rTxt 61 + 18 + 51.6 = 130.6.
            float rTop = winMid + (winBot - labelWidthEstimate) / 2f;
            float rTxt = rTop + (ftpAlarm ? 18f : 0f) + 0.86f * parHTxt;
            KrojStaly(gTet, parHTxt);
            KrojStaly(gKad, parHTxt);
            Widac(gTetPod, ftpAlarm); Widac(gKadPod, ftpAlarm);
            // In running mode the cadence unit and the crank are hidden.
            Widac(gTetJd, ftpAlarm); Widac(gKadJd, ftpAlarm && !bieg);
            Widac(gKorba, !bieg);
            // Horizontal bounds of the heart-rate and cadence cards are sampled at oy, the middle
            // of the winBot band.
            float bdtx1 = Lf(oy), bdtx2 = PL(oy), bdsl1 = PR(oy), bdsl2 = Rf(oy);
            // Captions start 17 units inside the card and are 20 units narrower than it.
            P(gTetPod, bdtx1 + 7f + 10f, rTop - 2f, bdtx2 - bdtx1 - 20f, 15f);
            P(gKadPod, bdsl1 + 7f + 10f, rTop - 2f, bdsl2 - bdsl1 - 20f, 15f);
            rzTet.ZmienZnak(0, parHSub, parHSub, LiniaLicz * parHTxt, 0f);
            rzTet.ZmienOdstep(1, parSubOdstep);
            rzKad.ZmienZnak(2, parHSub, parHSub, LiniaLicz * parHTxt, parSubOdstep);
            rzTet.Pole(bdtx1, bdtx2, rTxt, 1);
            rzKad.Pole(bdsl1, bdsl2, rTxt, 1);
            // panel mocy
            Widac(gMocPod, ftpAlarm);
            // Horizontal offsets for the caption and the zone text are both derived from half of
            // topY.
            float leftText = SK * (topY / 2f - 16f);
            float rightText = -0.19438f * (topY / 2f - 13f);
            float parMocStr = g <= 1 ? OWierszH : 26f;
            P(gMocPod, paneleCx + leftText + 20f, 9f, okH - 40f, 15f);
            // The number shrinks to 76% once OdswiezGore has seen a power text of four or more
            // characters; for example, G.cyf 100 gives 76.
            float moczh = G.cyf * (mocCzteryCyfry ? 0.76f : 1f);
            KrojStaly(gMocLicz, moczh);
            KrojStaly(gMocJd, g <= 1 ? OWierszH : 24f);
            // The vertical anchor gets an extra 22 units when captions are shown, so the number
            // clears the caption.
            rzMoc.Pole(paneleCx, paneleCx + okH, (ftpAlarm ? 22f : 0f) + G.cyfh / 2f + 0.3585f * moczh, 1);
            // The zone label band is parMocStr high and sits at the bottom of the panel, ending at
            // topY.
            P(gMocStr, paneleCx, topY - parMocStr, okH - SK * (topY - parMocStr), parMocStr);
            Kroj(gMocStrTxt, g <= 1 ? OdstepKolumn : 11f);
            P(gMocStrTxt, paneleCx + rightText + 24f, topY - parMocStr, okH - 48f,
                parMocStr);
            // lewa i prawa karta (prędkość/dystans)
            float kflx1 = Lf(cyR1B + h2), kflx2 = PL(cyR1B) - 10f - kflx1;
            // The right card starts 10 units past PR and its width runs to Rf; the left card
            // mirrors this with a 10-unit gap before PL.
            float kfpx1 = PR(cyR1B + h2) + 10f, kfpx2 = Rf(cyR1B) - kfpx1;
            P(gKfL, kflx1, cyR1B, kflx2, h2);
            P(gKfP, kfpx1, cyR1B, kfpx2, h2);
            float parV = g == 0 ? 27f : g == 1 ? 29f : OWierszH;
            float valMidY = cyR1B + h2 / 2f + LiniaLicz * parV;
            KrojStaly(gV, parV);
            KrojStaly(gD, parV);
            Widac(gVPod, ftpAlarm);
            Widac(gDPod, ftpAlarm);
            Widac(gFlaga, g >= 1);
            if (ftpAlarm)
            {
                // Caption width is capped at 42% of the card width. The value field then gets
                // whatever remains after a 26-unit left inset, a 22-unit right inset, the caption
                // and a 10-unit gap. For example, a card width of 300 with a measured caption of
                // 150 gives vw 126 and Maks 116.
                float vw = Mathf.Min(Szer(gVPod), kflx2 * 0.42f);
                float dw = Mathf.Min(Szer(gDPod), kfpx2 * 0.42f);
                P(gVPod, kflx1 + 26f, cyR1B, vw + 2f, h2);
                P(gDPod, kfpx1 + 26f, cyR1B, dw + 2f, h2);
                rzV.Pole(kflx1, kflx1 + kflx2 - 22f, valMidY, 2);
                rzD.Pole(kfpx1, kfpx1 + kfpx2 - 22f, valMidY, 2);
                rzV.Maks = kflx2 - 26f - 22f - vw - 10f;
                rzD.Maks = kfpx2 - 26f - 22f - dw - 10f;
            }
            else
            {
                // Without captions, g == 1 takes its padding from SK * h2, while other profiles
                // use fixed pads of 18 and 14.
                float leftPad = g == 1 ? SK * h2 : 18f;
                float rightPad = g == 1 ? SK * h2 : 14f;
                rzV.Pole(kflx1 + leftPad, kflx1 + kflx2 - rightPad, valMidY, 1);
                rzD.Pole(kfpx1 + leftPad, kfpx1 + kfpx2 - rightPad, valMidY, 1);
                rzV.Maks = kflx2 - leftPad - rightPad;
                rzD.Maks = kfpx2 - leftPad - rightPad;
            }
            // Width limits for the heart-rate, cadence and power numbers are set after their
            // fields have been placed.
            rzTet.Maks = bdtx2 - bdtx1 - SK * winBot * 0.5f - 8f;
            rzKad.Maks = bdsl2 - bdsl1 - SK * winBot * 0.5f - 8f;
            rzMoc.Maks = okH - SK * topY - 16f;
            // taśma stref
            float tasmax = cyR1B + h2 - ht;
            float tasmay = tasmax + ht / 2f;
            tasmaX = PL(tasmay);
            tasmaY = tasmax;
            float tasmaw = PR(tasmay) - tasmaX;
            // 19.2 is subtracted before the rest is split into seven equal fields; for example, a
            // strip width of 500 gives a poleSzer of about 68.7. OdswiezGore skips the marker
            // while this value is 1 or less.
            poleSzer = (tasmaw - 19.2f) / 7f;
            P(gTasma, tasmaX, tasmax, tasmaw, ht);
            bool tasmaOkno = !bieg;
            // In running mode the strip is hidden, but UlozPola still runs so the field rects stay
            // current.
            Widac(gTasma, tasmaOkno);
            UlozPola();
            // This reads zrNach as cached by the last OdswiezGore; the pace card appears only in
            // running mode when that cache is neither empty nor "–".
            bool nachOk = bieg && !string.IsNullOrEmpty(zrNach) && zrNach != "–";
            Widac(gNach, nachOk);
            Widac(gNachPod, nachOk && ftpAlarm);
            Widac(gNachTxt, nachOk);
            P(gNach, PL(cyR1B + h2) + 4f, cyR1B, PR(cyR1B) - PL(cyR1B + h2) - 8f, h2);
            P(gNachPod, PL(cyR1B + h2) + 24f, cyR1B, 90f, h2);
            P(gNachTxt, PL(cyR1B + h2) + 20f, cyR1B, PR(cyR1B) - PL(cyR1B + h2) - 8f - 40f, h2);
            // karta celu i okno celu na taśmie
            Widac(gCel, trening);
            Widac(gCelL, trening); Widac(gCelP, trening); Widac(gCelPJd, trening);
            Widac(gCelStan, trening); Widac(gCelStanTxt, trening); Widac(gCelTor, trening);
            Widac(gCelPostep, trening);
            Widac(gCelLPod, trening && ftpAlarm); Widac(gCelPPod, trening && ftpAlarm);
            // Outside training, the state icon and both strip window bars are hidden here, because
            // OdswiezCel returns early and would never hide them itself.
            if (!trening)
            {
                Widac(gCelStanZnak, false); Widac(gOknoG, false); Widac(gOknoD, false);
                return;
            }
            float celh = G.hcel;
            float celx1 = Lf(cyR2B + celh), celx2 = Rf(cyR2B) - celx1;
            P(gCel, celx1, cyR2B, celx2, celh);
            // Column width, inner offset and number size of the goal card depend on g.
            float lKol = g == 0 ? 210f : g == 1 ? 150f : 128f;
            float lOfY = g == 0 ? 34f : g == 1 ? 30f : 26f;
            float celParT = g == 1 ? 32f : 30f;
            KrojStaly(gCelL, celParT); KrojStaly(gCelP, celParT);
            float celYkr1 = cyR2B + (celh - 4f) / 2f;
            if (ftpAlarm)
            {
                // With captions, the block is a 14.5-unit caption plus the number height, centred
                // in the card minus 4 units.
                float wNPod = 14.5f + celParT;
                float celYkr = cyR2B + (celh - 4f - wNPod) / 2f;
                P(gCelLPod, celx1 + lOfY, celYkr - 2f, lKol - lOfY, 14f);
                P(gCelPPod, celx1 + celx2 - lKol, celYkr - 2f, lKol - lOfY, 14f);
                float celMidY = celYkr + 14.5f + 0.86f * celParT;
                P(gCelL, celx1 + lOfY, celMidY - celParT, lKol - lOfY, celParT * 2);
                rzCelP.Pole(celx1 + celx2 - lKol, celx1 + celx2 - lOfY, celMidY, 2);
            }
            else
            {
                float celMidY = celYkr1 + LiniaLicz * celParT;
                P(gCelL, celx1 + lOfY, celMidY - celParT, lKol - lOfY, celParT * 2);
                rzCelP.Pole(celx1 + celx2 - lKol, celx1 + celx2 - lOfY, celMidY, 2);
            }
            // The status box fills the space between the two columns; for example, card width 800
            // and lKol 150 give a width of 500.
            float stanx = celx1 + lKol, stanx2 = celx2 - 2f * lKol;
            float staTy = cyR2B + 9f, staTh = celh - 9f - 13f;
            P(gCelStan, stanx, staTy, stanx2, staTh);
            KrojStaly(gCelStanTxt, g <= 1 ? 15f : 13f);
            // The font size is read after KrojStaly has set it, so the icon and text offsets below
            // follow the current profile.
            float tpt = gCelStanTxt.fontSize;
            rzCelStan.ZmienZnak(0, 18f, 18f, 0.378f * tpt, 0f);
            rzCelStan.ZmienOdstep(1, g <= 1 ? 10f : 7f);
            rzCelStan.Pole(stanx + SK * staTh, stanx + stanx2 - SK * staTh, staTy + staTh / 2f + 0.378f * tpt, 1);
            // The track and the progress bar share one 5-unit rect along the card bottom;
            // OdswiezCel sets the progress fill.
            P(gCelTor, celx1, cyR2B + celh - 5f, celx2 - SK * celh, 5f);
            P(gCelPostep, celx1, cyR2B + celh - 5f, celx2 - SK * celh, 5f);
        }

        /// <summary>Rozkład siedmiu pól stref na taśmie; pole bieżącej strefy jest wyróżnione.</summary>
        private void UlozPola()
        {
            float ht = G.ht;
            float fs = g <= 1 ? 12.5f : OdstepKolumn;
            float fsAkt = g <= 1 ? 14f : 13f;
            // Only one field is highlighted, and only outside running mode. While strefaTeraz is
            // still below zero, no field is highlighted.
            for (int p = 0; p < 7; p++)
            {
                bool akt = p == strefaTeraz && !strefaBieg;
                // Fields are spaced by poleSzer + OdstepPol. The active one is raised 4 units and
                // made 8 taller, so it sticks out both above and below.
                float px = p * (poleSzer + OdstepPol), pyg = akt ? -4f : 0f, phg = akt ? ht + 8 : ht;
                // The shadow is 1.5 units larger on every side than its field.
                PSrodek(gPoleCien[p], px - 1.5f, pyg - 1.5f, poleSzer + 3f, phg + 3);
                PSrodek(gPole[p], px, pyg, poleSzer, phg);
                Kolor(gPole[p], PoleKolor(p, akt));
                // Text always uses the unraised rect, so labels stay on one baseline.
                P(gPoleTxt[p], px, 0f, poleSzer, ht);
                KrojStaly(gPoleTxt[p], akt ? fsAkt : fs);
                Kolor(gPoleTxt[p], akt ? G9 : Alfa(Tx, 0.94f));
            }
            UlozZnacznik();
        }

        /// <summary>Znacznik na taśmie: górny i dolny element przesunięte o skos taśmy.</summary>
        private void UlozZnacznik()
        {
            float ht = G.ht;
            // Negative values of znacznik mean it is not yet set, so they are drawn at 0.
            float znx = Mathf.Max(0, znacznik);
            // The top pieces shift right by skos and the bottom pieces shift left; each pair is
            // centred on that x (18 wide minus 9, 14 wide minus 7).
            float skos = SK * (ht / 2f + 8);
            P(gZnGc, znx + skos - 9f, -14f, 18f, 11f);
            P(gZnG, znx + skos - 7f, -12f, 14f, 8f);
            P(gZnDc, znx - skos - 9f, ht + 3f, 18f, 11f);
            P(gZnD, znx - skos - 7f, ht + 4f, 14f, 8f);
        }

        /// <summary>Odświeża wartości górnej części HUD-u, strefę mocy, znacznik i animacje.</summary>
        private void OdswiezGore()
        {
            // A missing source text counts as "". Comparing with the cached zr fields avoids
            // calling Ustaw when nothing has changed.
            string txt = hud.hrText != null ? hud.hrText.text : "";
            if (txt != zrTet)
            {
                zrTet = txt;
                Ustaw(gTet, Cy(txt));
            }
            txt = hud.cadenceText != null ? hud.cadenceText.text : "";
            if (txt != zrKad) { zrKad = txt; Ustaw(gKad, Cy(txt)); }
            txt = hud.speedText != null ? hud.speedText.text : "";
            if (txt != zrV) { zrV = txt; Ustaw(gV, Cy(txt)); }
            txt = hud.powerText != null ? hud.powerText.text : "";
            if (txt != zrMoc)
            {
                zrMoc = txt;
                Ustaw(gMocLicz, Cy(txt));
                // When the four-or-more-character state flips, slad is reset to -1 and the flag
                // changes the power number size at the next UlozGore.
                bool c4 = txt != null && txt.Length >= 4;
                if (c4 != mocCzteryCyfry) { mocCzteryCyfry = c4; slad = -1; }
            }
            float poz = hud.NowyPozostalo;
            // Distance is redrawn only after a change of more than 4.9 (1000 to 1003 is skipped,
            // 1000 to 1005 redraws) or once on reaching zero. It is clamped at 0 and divided by
            // 1000 for display.
            if (Mathf.Abs(poz - zrPoz) > 4.9f || (poz <= 0f && zrPoz != 0f))
            {
                zrPoz = Mathf.Max(0f, poz);
                Ustaw(gD, Cy(L(zrPoz / 1000f, "0.00")));
            }
            if (bieg)
            {
                txt = hud.wkgText != null ? hud.wkgText.text : "";
                if (txt != zrNach || g != zrNachG)
                {
                    // licz is computed from the old zrNach before it is overwritten. slad is reset
                    // only when having a value flips between shown and not shown.
                    bool licz = !string.IsNullOrEmpty(zrNach) && zrNach != "–";
                    zrNach = txt;
                    zrNachG = g;
                    // A " %" suffix is added unless g is 0 or the text is empty or "–".
                    Ustaw(gNachTxt, g == 0 || txt == "–" || string.IsNullOrEmpty(txt)
                        ? Cy(txt) : Cy(txt) + " %");
                    if (licz != (txt != "–" && txt != "")) slad = -1;
                }
            }
            // Strefa: w biegu wg tempa (LiveGraph.RunZone), inaczej wg mocy/FTP.
            float przerwa = 0f;
            int nowa;
            if (bieg)
                nowa = jestTelemetria ? Mathf.Clamp(LiveGraph.RunZone(ostV * 3.6f), 0, 5) : 0;
            else
            {
                // A failed parse leaves moc at 0. The percentage of FTP uses at least 1 as
                // divisor; for example, 250 W at FTP 200 gives 125.
                int.TryParse(zrMoc, out int moc);
                przerwa = (moc) / Mathf.Max(1f, hud.ftp) * 100f;
                nowa = Strefa(moc, hud.ftp);
            }
            if (nowa != strefaTeraz || bieg != strefaBieg)
            {
                // The first assignment, while strefaTeraz is still negative, or a state with
                // Efekty off, sets the colour at once instead of cross-fading.
                bool pierwsza = strefaTeraz < 0;
                strefaStara = gMoc.color;
                strefaTeraz = nowa;
                strefaBieg = bieg;
                Color docelowa = KolorMocy(StrefaKolor[nowa]);
                if (pierwsza || !Efekty)
                {
                    gMoc.color = docelowa;
                    Widac(gMocNowy, false);
                }
                else
                {
                    gMocNowy.color = docelowa;
                    gMocNowy.wypelnienie = 0f;
                    Widac(gMocNowy, true);
                    gMocNowy.SetVerticesDirty();
                    // Recording the start time arms the 0.32 s fade handled below; -1 means no
                    // fade is running.
                    zmianaStrefyT = Time.unscaledTime;
                }
                Ustaw(gMocStrTxt, bieg ? LiveGraph.RunZoneNames[nowa]
                    : "Z" + (nowa + 1) + " · " + Jezyk.T(StrefaNazwa[nowa]));
                Ustaw(gMocPod, bieg ? "TEMPO" : "MOC");
                Ustaw(gMocJd, bieg ? "/km" : "W");
                Ustaw(gKadPod, "KADENCJA");
                UlozPola(); // pole strefy akcentuje kolor nowej strefy
            }
            if (zmianaStrefyT >= 0f)
            {
                // ux runs from 0 to 1 over 0.32 s, and the ease-out maps 0.5 to 0.75. At the end
                // the new colour is copied to gMoc and the overlay is hidden.
                float ux = (Time.unscaledTime - zmianaStrefyT) / 0.32f;
                if (ux >= 1f)
                {
                    gMoc.color = gMocNowy.color;
                    Widac(gMocNowy, false);
                    zmianaStrefyT = -1f;
                }
                else
                    gMocNowy.Ustaw(1f - (1f - ux) * (1f - ux)); // easeOutQuad
            }
            if (!bieg && poleSzer > 1f)
            {
                // znacznik % FTP na taśmie, wygładzany wykładniczo
                float docz = NaTasmie(przerwa);
                // The first value snaps straight to the target. After that, the marker moves a
                // fraction 1 − e^(−6·dt) of the distance; at dt 1/60 that is about 0.095.
                float wart = znacznik < 0f ? docz
                    : Mathf.Lerp(znacznik, docz, 1f - Mathf.Exp(-6f * Time.unscaledDeltaTime));
                // The marker is only laid out again after moving more than 0.05, which saves rect
                // updates once it has settled.
                if (Mathf.Abs(wart - znacznik) > 0.05f) { znacznik = wart; UlozZnacznik(); }
            }
            if (Efekty && gSerce != null && gKorba != null)
            {
                float bpm = jestTelemetria ? ostHr : 0f;
                float cad = jestTelemetria ? ostKad : 0f;
                // serce: podwójne uderzenie w rytmie BPM
                float sk = 1f;
                if (bpm > 30f)
                {
                    // The phase advances bpm/60 cycles per second, so 60 bpm gives one cycle per
                    // second. Scale rises to 1.24 by phase 0.14, returns by 0.30, rises to 1.13 by
                    // 0.44, returns by 0.62 and rests at 1 for the remainder. Below 30 bpm the
                    // scale stays 1.
                    serceFaza = Mathf.Repeat(serceFaza + Time.unscaledDeltaTime * bpm / 60f, 1f);
                    sk = serceFaza < 0.14f ? Mathf.Lerp(1f, 1.24f, serceFaza / 0.14f)
                        : serceFaza < 0.30f ? Mathf.Lerp(1.24f, 1f, (serceFaza - 0.14f) / 0.16f)
                        : serceFaza < 0.44f ? Mathf.Lerp(1f, 1.13f, (serceFaza - 0.30f) / 0.14f)
                        : serceFaza < 0.62f ? Mathf.Lerp(1.13f, 1f, (serceFaza - 0.44f) / 0.18f)
                        : 1f;
                }
                var sv = new Vector3(sk, sk, 1f);
                // The transform is touched only when the scale actually differs, which avoids
                // rebuilding the layout every frame.
                if ((gSerce.rectTransform.localScale - sv).sqrMagnitude > 1e-6f)
                {
                    UstawPivotSrodek(gSerce.rectTransform);
                    gSerce.rectTransform.localScale = sv;
                }
                // korba: obrót zgodnie z kadencją
                if (cad > 5f && !bieg)
                {
                    // The angle advances cad/60 turns per second; 90 rpm gives 540° per second.
                    // The negative Z angle turns it clockwise.
                    korbaKat = Mathf.Repeat(korbaKat + Time.unscaledDeltaTime * cad / 60f * 360f, 360f);
                    UstawPivotSrodek(gKorba.rectTransform);
                    gKorba.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -korbaKat);
                }
            }
            OdswiezCel();
        }

        /// <summary>Karta celu: pozostały czas bloku, cel, postęp, wskazówka (DOŁÓŻ/ODPUŚĆ/W STREFIE
        /// lub zapowiedź zmiany) oraz okno celu na taśmie.</summary>
        private void OdswiezCel()
        {
            // This exits outside training mode, without a workout reference, or while the goal
            // card is inactive.
            if (tryb != HudNowy.Tryb.Trening || trening == null || gCel == null
                || !gCel.gameObject.activeSelf) return;
            string s = trening.NZostalo;
            if (s != zrCelL) { zrCelL = s; Ustaw(gCelL, Cy(s)); }
            s = trening.NCel;
            if (s != zrCelP) { zrCelP = s; Ustaw(gCelP, Cy(s)); }
            s = trening.NCelJedn;
            if (s != zrCelJ)
            {
                zrCelJ = s;
                // The unit "/KM" is shown in lower case; an empty unit hides the graphic.
                Ustaw(gCelPJd, s == "/KM" ? "/km" : s);
                Widac(gCelPJd, !string.IsNullOrEmpty(s));
            }
            Ustaw(gCelLPod, WorkoutRun.Extended ? "PO TRENINGU" : "DO KOŃCA BLOKU");
            bool bieg = WorkoutRun.Bieg;
            int cW = trening.NCelW, cLo = trening.NCelLo, cHi = trening.NCelHi;
            // Progress is 1 minus the remaining fraction, clamped to 0..1.
            gCelPostep.Ustaw(1f - Mathf.Clamp01(trening.NZostaloUlamek));
            Kolor(gCelPostep, bieg || trening.NWolny
                ? Lim : (Color)StrefaKolor[Strefa(cW, hud.ftp)]);
            string nadp = BezZnacznikow(trening.targetText != null ? trening.targetText.text : "");
            // Power hints are shown only outside running, extended and free segments and FTP
            // tests. They also require the target text to be empty or to start with one of the
            // listed prefixes; anything else is shown as a message (kind 4 or 5).
            bool stan = !bieg && !WorkoutRun.Extended && !trening.NWolny && !FtpTestRun.Active
                && (nadp.Length == 0 || nadp.StartsWith("ZWIĘKSZ WATY") || nadp.StartsWith("ZMNIEJSZ WATY")
                    || nadp.StartsWith("TRZYMAJ CEL") || nadp.StartsWith("ERG"));
            string stTxt = zrStan;
            int rodz; // 0 w strefie, 1 dołóż, 2 odpuść, 3 zapowiedź zmiany, 4 komunikat, 5 alarm
            int a = 0, b = 0;
            bool wCelu = false;
            if (stan)
            {
                float t = trening.NZegar;
                float P = jestTelemetria ? ostMoc : 0f;
                WorkoutStep cur, nxt;
                int lastIdx;
                WorkoutRun.StepAt(t, out cur, out nxt, out lastIdx);
                float leftRing = cur != null ? cur.t1 - t : 0f;
                WorkoutMath.HoldBand(cW, cLo, cHi, out float lo, out float hi);
                // wanted is 1 below the hold band, -1 above it and 0 inside it.
                int wanted = P < lo ? 1 : P > hi ? -1 : 0;
                // zmiana kierunku wskazówki dopiero po sekundzie utrzymania
                if (wanted != stanKier)
                {
                    // A new direction must persist for one second before stanKier takes it, so
                    // short spikes do not flip the hint.
                    if (wanted != stanChce) { stanChce = wanted; stanOd = Time.unscaledTime; }
                    if (Time.unscaledTime - stanOd >= 1f) stanKier = wanted;
                }
                else stanChce = wanted;
                wCelu = stanKier == 0;
                // The next target is scaled for its step index; a missing or free next step gives
                // -1, which blocks the preview.
                int cels = nxt != null && !nxt.free ? WorkoutRun.Scaled(nxt.wA, lastIdx + 1) : -1;
                // The preview wins when 10 s or less remain and the next target differs by at
                // least 3 W; 7.3 s left shows as 8.
                if (cur != null && nxt != null && leftRing > 0f && leftRing <= 10f && cels > 0 && Mathf.Abs(cels - cW) >= 3)
                {
                    rodz = 3; a = Mathf.CeilToInt(leftRing); b = cels;
                }
                else if (stanKier > 0)
                {
                    // This shows at least 1 W; for example, lo 200 and P 187.6 give 12.
                    rodz = 1; a = Mathf.Max(1, Mathf.RoundToInt(lo - P));
                }
                else if (stanKier < 0)
                {
                    rodz = 2; a = Mathf.Max(1, Mathf.RoundToInt(P - hi));
                }
                else rodz = 0;
                // Text is rebuilt only when the kind or its numbers change; otherwise stTxt keeps
                // the cached zrStan.
                if (rodz != zrStanRodzaj || a != zrStanA || b != zrStanB)
                {
                    stTxt = rodz == 3 ? string.Format(Jezyk.T("ZA {0} S ZMIANA: {1} W"), a, b)
                        : rodz == 1 ? string.Format(Jezyk.T("DOŁÓŻ {0} W"), a)
                        : rodz == 2 ? string.Format(Jezyk.T("ODPUŚĆ {0} W"), a)
                        : Jezyk.T("W STREFIE");
                }
            }
            else
            {
                Color st = trening.targetText != null ? trening.targetText.color : Color.white;
                // Kind 5 is chosen when the target text colour has red above 0.9 and blue above
                // 0.15, and the text is not empty.
                bool alarm = st.b > 0.15f && st.r > 0.9f && nadp.Length > 0;
                rodz = alarm ? 5 : 4;
                if (rodz != zrStanRodzaj || nadp != zrStary)
                    stTxt = nadp.Length == 0 ? "ERG"
                        : (Jezyk.En ? Jezyk.Tlumacz(nadp, true) : nadp);
            }
            zrStary = nadp;
            // Colour, icon and fitting are applied only when the text or the kind changes. White
            // is used for the preview, Bursz for push, ease and alarm, and Lim otherwise.
            if (stTxt != zrStan || rodz != zrStanRodzaj)
            {
                zrStan = stTxt; zrStanRodzaj = rodz; zrStanA = a; zrStanB = b;
                Ustaw(gCelStanTxt, stTxt);
                Kolor(gCelStan, rodz == 3 ? Color.white
                    : rodz == 1 || rodz == 2 || rodz == 5 ? Bursz : Lim);
                bool czyZnak = rodz <= 2;
                Widac(gCelStanZnak, czyZnak);
                if (czyZnak)
                    gCelStanZnak.sprite = HudNowyIkony.Daj(rodz == 1 ? "gora" : rodz == 0 ? "ptaszek" : "dol");
                // tekst zmniejszany, gdy nie mieści się w ramce
                float kStan = g <= 1 ? 15f : 13f;
                // Available width is the box width minus 0.38876 of its height, minus 16, minus
                // room for the icon when shown.
                float maxStan = ((RectTransform)gCelStan.transform).rect.width
                    - 0.38876f * ((RectTransform)gCelStan.transform).rect.height - 16f - (czyZnak ? OWierszH : 0f);
                KrojStaly(gCelStanTxt, kStan);
                float wStan = Szer(gCelStanTxt);
                // Oversized text is scaled down in proportion, but not below half size; for
                // example, size 15 with width 240 against 200 becomes 12.5.
                if (wStan > maxStan && maxStan > 20f)
                    KrojStaly(gCelStanTxt, Mathf.Max(kStan * 0.5f, kStan * maxStan / wStan));
            }

            // okno celu na taśmie: zakres utrzymania ±3 px
            bool okno = !bieg && !trening.NWolny && cW > 0 && gTasma.gameObject.activeSelf;
            Widac(gOknoG, okno);
            Widac(gOknoD, okno);
            if (okno)
            {
                WorkoutMath.HoldBand(cW, cLo, cHi, out float eLo, out float eHi);
                float ft = Mathf.Max(1f, hud.ftp);
                // The band edges go through the same percentage-of-FTP mapping as the marker and
                // are then widened by 3 on each side.
                float loWin = NaTasmie(eLo / ft * 100f) - 3f;
                float hiWin = NaTasmie(eHi / ft * 100f) + 3f;
                float ht = G.ht;
                float skw = SK * (ht / 2f + 8);
                PSrodek(gOknoG, loWin + skw, -10f, hiWin - loWin, 4);
                PSrodek(gOknoD, loWin - skw, ht + 6, hiWin - loWin, 4);
                // Colour is reapplied when the in-target state flips, or while the top bar is
                // still under half alpha.
                if (wCelu != zrWCelu || gOknoG.color.a < 0.5f)
                {
                    zrWCelu = wCelu;
                    Kolor(gOknoG, wCelu ? Lim : Color.white);
                    Kolor(gOknoD, wCelu ? Lim : Color.white);
                }
            }
        }

        // Usuwa znaczniki <…> z tekstu.
        private static string BezZnacznikow(string s)
        {
            // Null gives "", and text without '<' is returned unchanged.
            if (string.IsNullOrEmpty(s) || s.IndexOf('<') < 0) return s ?? "";
            // The shared builder is cleared on each call. An unclosed '<' drops the rest of the
            // string, so "<b>ERG</b>" gives "ERG".
            sb.Clear();
            bool w = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '<') w = true;
                else if (c == '>') w = false;
                else if (!w) sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Moves the pivot to the centre without moving the rect, so scaling and rotation act
        /// around its middle. For example, a 40×40 rect with pivot (0, 1) is shifted by (20, −20).
        /// </summary>
        private static void UstawPivotSrodek(RectTransform rt)
        {
            var mid = new Vector2(0.5f, 0.5f);
            if (rt.pivot == mid) return;
            var size = rt.sizeDelta;
            var pos = rt.anchoredPosition;
            var stary = rt.pivot;
            rt.pivot = mid;
            rt.anchoredPosition = pos + new Vector2((mid.x - stary.x) * size.x, (mid.y - stary.y) * size.y);
        }

        // ---- karty pod oknem --------
        // Karty można wyłączyć argumentem wiersza poleceń "-garvoria-hud2karty off".
        private static bool KartyWlaczone()
        {
            try
            {
                // Only an exact "on" or "off" right after the switch counts; a missing or other
                // value, or any exception, leaves the cards on.
                string[] a = Environment.GetCommandLineArgs();
                int i = Array.IndexOf(a, "-garvoria-hud2karty");
                if (i >= 0 && i + 1 < a.Length && (a[i + 1] == "on" || a[i + 1] == "off"))
                    return a[i + 1] == "on";
            }
            catch (Exception) { }
            return true;
        }

        /// <summary>
        /// Builds the START and records card, the climb profile card and the hidden start flash,
        /// and marks SegPrompt and SegClimbHud as drawn by this HUD. It does nothing when
        /// KartyWlaczone returns false, so those flags then stay unset here.
        /// </summary>
        private void BudujKarty()
        {
            if (!KartyWlaczone()) return;
            kKarty = Kontener("hnKarty", true);
            // karta rekordów i przycisku START
            kz = NowaKarta("hnKZap", Pom);
            kzRek1P = Podpis(kz.rt, "hnRek1P", 9.5f, C1, TextAlignmentOptions.CaplineRight, "");
            kzRek1P.gameObject.AddComponent<JezykBez>();
            kzRek1 = Liczba(kz.rt, "hnRek1", 19f, Color.white, TextAlignmentOptions.CaplineRight);
            kzRek2P = Podpis(kz.rt, "hnRek2P", 9.5f, C1, TextAlignmentOptions.CaplineRight, "");
            kzRek2P.gameObject.AddComponent<JezykBez>();
            kzRek2 = Liczba(kz.rt, "hnRek2", 19f, Color.white, TextAlignmentOptions.CaplineRight);
            // The START button forwards to SegmentsBootstrap.Prompt.Press only when a prompt
            // exists.
            kzStart = Guzik(kz.rt, "hnKStart", Lim, () => { var p = SegmentsBootstrap.Prompt; if (p != null) p.Press(); }, false);
            kzStartTxt = Napis(kzStart.transform, "hnTxt", fPod, 18f, G9, TextAlignmentOptions.Capline, "START");
            kzStartTxt.gameObject.AddComponent<JezykBez>();
            kzStartTxt.characterSpacing = 4f;
            Rozciagnij(kzStartTxt.rectTransform);
            kzKlawisz = Podpis(kz.rt, "hnKlawisz", 8.5f, C2, TextAlignmentOptions.Capline, "ENTER · SPACJA");
            kzKlawisz.gameObject.AddComponent<JezykBez>();
            // karta profilu podjazdu
            kp = NowaKarta("hnKPodj", Zolty);
            kpProfilRt = Obiekt("hnProfil", kp.rt);
            kpProfil = kpProfilRt.gameObject.AddComponent<ClimbProfileGraphic>();
            kpProfil.raycastTarget = false;
            // błysk startu
            ksKarta = Obiekt("hnKStartBlysk", kKarty);
            // The flash starts fully transparent and takes no clicks, and its object is
            // deactivated at the end of the build.
            ksGrupa = ksKarta.gameObject.AddComponent<CanvasGroup>();
            ksGrupa.alpha = 0f;
            ksGrupa.blocksRaycasts = false;
            ksGrupa.interactable = false;
            var srod = new GameObject("hnSrodek", typeof(RectTransform));
            ksSrodek = (RectTransform)srod.transform;
            ksSrodek.SetParent(ksKarta, false);
            Rozciagnij(ksSrodek);
            ksTlo = Skos(ksSrodek, "hnTlo", Lim);
            Rozciagnij(ksTlo.transform as RectTransform);
            ksTxt = Napis(ksSrodek, "hnTxt", fPod, 62f, G9, TextAlignmentOptions.Capline, "START!");
            ksTxt.gameObject.AddComponent<JezykBez>();
            ksTxt.characterSpacing = 2f;
            Rozciagnij(ksTxt.rectTransform);
            ksKarta.gameObject.SetActive(false);
            SegPrompt.RysujeNowyHud = true;
            SegClimbHud.RysujeNowyHud = true;
        }
    }
}
