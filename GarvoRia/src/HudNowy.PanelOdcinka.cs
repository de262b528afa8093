/*
 * Draws the live segment panel and builds the right-hand nearby-riders list for the HUD.
 * OdswiezOdcinek reads every value from SegLiveBoard on each call. It keeps the last shown strings
 * and colours in zr* fields, so a text or colour is written only when it changes. It calls
 * UlozRoznice to lay out the time and delta again when their text or the time's length changes.
 * BudujPrawa builds the list header and the hidden promotion bar, and NowyZaw adds one hidden
 * rider row to pZaw per call.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace GarvoRia
{
    // HUD-owy — panel odcinka na żywo i lista zawodników w pobliżu.
    //
    // JEDYNE ŹRÓDŁO DANYCH odcinka: SegLiveBoard (Tablica).
    //
    // Panel odcinka ma dwa stany:
    //   na żywo — typ · nazwa · bieżący czas + różnica do rekordu/korony + pasek postępu z kreską
    //             odniesienia + okno rankingu wokół Twojej pozycji.
    //   wynik   — Twój czas ze zmianą do poprzedniego (także „poza rankingiem").
    public partial class HudNowy : MonoBehaviour
    {
        /// <summary>
        /// Places the delta chip at the right, its caption beneath it and the time in the space
        /// left over. It decides visibility from zrODelta and zrOPod, so those fields must be
        /// updated before it runs, as OdswiezOdcinek does.
        /// </summary>
        private void UlozRoznice()
        {
            float panelSzer = G.ws, lx = OGl() + 3f, ch = OCzasH();
            // The caption under the delta is shown only at g == 0.
            bool maD = !string.IsNullOrEmpty(zrODelta), maP = g == 0 && !string.IsNullOrEmpty(zrOPod);
            // Font size and chip padding step down as g grows: 19/10 up to g 1, then 16/7, then
            // 14.5/6.
            float ft = g <= 1 ? 19f : g == 2 ? 16f : 14.5f, cin = g <= 1 ? 10f : g == 2 ? 7f : 6f;
            float prawa = g == 0 ? 20f : g == 1 ? 16f : OdstepKolumn;

            // blok różnica+opis wyśrodkowany w pionie względem cyfr czasu
            Widac(oDeltaTlo, maD); Widac(oDelta, maD); Widac(oDeltaPod, maP);
            KrojStaly(oDelta, ft);
            // The chip is ft + 9 high, and its width is text width plus padding on both sides plus
            // SK times its height. Example at g 0 with both parts: ft 19 gives dm 28, and bl = 28
            // + 5 + 11 = 44.
            float dm = ft + 9f, szD = maD ? Szer(oDelta) + 2f * cin + SK * dm : 0f, bl = (maD ? dm : 0f) + (maP ? (maD ? 5f : 0f) + 11f : 0f);
            // Centres the block on the time row; with ch 50 and bl 44 it starts 3 units below lx.
            float topy = lx + (ch - bl) / 2f;
            if (maD) { P(oDeltaTlo, panelSzer - prawa - szD, topy, szD, dm); P(oDelta, panelSzer - prawa - szD, topy, szD, dm); }
            float szdl = 0f;
            if (maP)
            {
                Kroj(oDeltaPod, 9.5f); szdl = Mathf.Min(Szer(oDeltaPod) + 2f, panelSzer * 0.6f);
                P(oDeltaPod, panelSzer - prawa - szdl, topy + (maD ? dm + 5f : 0f), szdl, 11f);
            }

            // czas: między lewym marginesem a blokiem różnicy; za szeroki — mniejszy krój.
            float tp = g == 0 ? 42f : g == 1 ? 38f : g == 2 ? 34f : 29f;
            float npm = g == 0 ? 24f : g == 1 ? 20f : 16f;
            // Room for the time subtracts the chip width, or the caption width only when there is
            // no chip, plus a 10-unit gap.
            float sz = panelSzer - npm - prawa - Mathf.Max(szD, maP && !maD ? szdl : 0f) - 10f;
            KrojStaly(oCzas, tp);
            float st = Szer(oCzas);
            // Shrinks in proportion to fit, but never below 55 % of the base size, and only when
            // there is more than 30 units of room. Example: tp 42, sz 200, st 300 gives 28, which
            // stays above the 23.1 floor.
            if (st > sz && sz > 30f) { tp = Mathf.Max(tp * 0.55f, tp * sz / st); KrojStaly(oCzas, tp); }
            zrOCzasKroj = tp;
            P(oCzas, npm, lx + ch / 2f + LiniaLicz * tp - tp, Mathf.Max(40f, sz + 6f), tp * 2f);
        }

        // Różnica czasu ze znakiem: poniżej minuty w sekundach, dalej pełny format.
        private static string Roznica(float s)
        {
            float a = Mathf.Abs(s);
            // Zero or negative gets the minus sign. Example: −3.46 gives "−3.5 s", and 75 goes
            // through Odcinki.Fmt as 75000 ms.
            return Cy((s <= 0f ? "−" : "+") + (a < 60f ? L(a, "0.0") + " s" : Odcinki.Fmt(Mathf.RoundToInt(a * 1000f))));
        }

        private void OdswiezOdcinek()
        {
            if (oKont == null) return;
            // The panel is hidden when no segment is running or the board or its segment is null.
            SegLiveBoard t = Tablica; bool nalez = odcinekTrwa && t != null && t.NOdc != null; Widac(oKont, nalez);
            if (!nalez) return;

            // Wejście/wyjście panelu: alfa z tablicy; z efektami także skala w pionie.
            float ni = t.NAlfa; if (Mathf.Abs(oGrupa.alpha - ni) > 0.004f) oGrupa.alpha = ni;
            // Smoothstep of ni; for example ni 0.5 gives a factor of 0.5 and a vertical scale of
            // 0.775.
            float skY = Efekty ? Mathf.Lerp(0.55f, 1f, ni * ni * (3f - 2f * ni)) : 1f; // scaleY 55→100 %, smoothstep
            Vector3 dsc = new Vector3(1f, skY, 1f);
            if ((oKont.localScale - dsc).sqrMagnitude > 1e-6f) oKont.localScale = dsc;

            SegDto s = t.NOdc; bool w = t.NWynik;
            // On a switch between live and result it only resets slad to -1 and returns, so the
            // rest of the panel updates on the next call.
            if (w != oWynik) { oWynik = w; slad = -1; return; }
            string ct = w ? Jezyk.T("WYNIK") + " · " + t.NWynikSek.ToString() + " s" : Jezyk.T("NA ŻYWO") + " · " + Jezyk.T(Odcinki.TypeLabel(s.type));
            if (ct != zrOTyp) { zrOTyp = ct; Ustaw(oTyp, ct); }
            string cn = (s.name ?? "").ToUpperInvariant();
            if (cn != zrONazwa) { zrONazwa = cn; Ustaw(oNazwa, cn); }

            // kropka na żywo pulsuje 25–100 % (|cos|, okres 1 s); przy wyniku stała
            if (oKropka.gameObject.activeSelf)
                Kolor(oKropka, w ? Lim : new Color(Czer.r, Czer.g, Czer.b, !Efekty ? 1f : 0.25f + 0.75f * Mathf.Abs(Mathf.Cos(Time.unscaledTime * Mathf.PI))));
            Kolor(oTyp, w ? Lim : Pom);
            // Vertices are marked dirty only when the stripe colour actually changes.
            if (oGl.kolorPasa != (w ? Lim : Pom)) { oGl.kolorPasa = w ? Lim : Pom; oGl.SetVerticesDirty(); }

            string dt = "", dp = "", cz;
            // chip: 0 means no comparison, 1 means faster or equal (lime), 2 means slower (red).
            int chip = 0;
            if (w)
            {
                SegmentLive.Effort me = t.NWynikE; cz = Cy(Odcinki.Fmt(t.NMojMs));
                if (!t.NUzbrojony) dp = Jezyk.T("POZA RANKINGIEM");
                else if (me.prevMs > 0) { float dd = (me.ms - me.prevMs) / 1000f; dt = Roznica(dd); chip = dd <= 0f ? 1 : 2; dp = me.kom ? Jezyk.T("NOWA KORONA") : me.pb ? Jezyk.T("NOWY REKORD OSOBISTY") : Jezyk.T("DO TWOJEGO REKORDU"); }
                else dp = me.kom ? Jezyk.T("NOWA KORONA") : Jezyk.T("PIERWSZY CZAS");
            }
            else
            {
                // The live time is NCzasS seconds rounded to whole milliseconds.
                cz = Cy(Odcinki.Fmt(Mathf.RoundToInt(t.NCzasS * 1000f))); dt = ""; dp = "";
                if (!t.NUzbrojony) dp = Jezyk.T("POZA RANKINGIEM");
                else if (t.NOdnRodzaj > 0 && t.NOdnMs > 0)
                {
                    // NOdnRodzaj 1 compares with your own record; any other positive kind compares
                    // with the crown.
                    float dd = (t.NMojMs - t.NOdnMs) / 1000f; dt = Roznica(dd); chip = dd <= 0f ? 1 : 2;
                    dp = t.NOdnRodzaj == 1 ? Jezyk.T("DO TWOJEGO REKORDU") : Jezyk.T("DO KORONY");
                }
                else dp = Jezyk.T("PIERWSZY CZAS");
            }
            bool rD = dt != zrODelta || dp != zrOPod, rC = cz != zrOCzas;
            if (rD) { zrODelta = dt; zrOPod = dp; Ustaw(oDelta, dt); Ustaw(oDeltaPod, dp); }
            if (chip != zrOChip)
            {
                zrOChip = chip;
                Kolor(oDeltaTlo, chip == 2 ? Czer : Lim);
                Kolor(oDelta, chip == 2 ? Color.white : G9);
                Kolor(oDeltaPod, chip == 0 ? Lim : C1);
            }
            // A change in the time's character count changes its width, so it forces a new layout,
            // as does the first time shown, when zrOCzas is null.
            if (rC) { bool dlN = zrOCzas == null || cz.Length != zrOCzas.Length; zrOCzas = cz; Ustaw(oCzas, cz); if (dlN) rD = true; }
            if (rD) UlozRoznice();

            if (oPasek && !w)
            {
                // The fill is proportional to the clamped fraction, and the 8-wide marker is
                // centred on its tip.
                float u = Mathf.Clamp01(t.NUlamek); P(oPostep, oTorX, oTorY, oTorW * u, 8f); PSrodek(oZnak, oTorX + oTorW * u - 4f, oTorY - 6f, 8f, 20f);
                // Kreska odniesienia (rekord/korona) na torze wg bieżącego czasu; bez odniesienia
                // kreski nie ma.
                bool kr = t.NOdnMs > 0 && t.NUzbrojony;
                Widac(oKreska, kr);
                // Places the mark at current time divided by reference time, clamped. Example: 45
                // s against a 90000 ms reference lands at half the track.
                if (kr) P(oKreska, oTorX + oTorW * Mathf.Clamp01(t.NCzasS * 1000f / t.NOdnMs) - 1.5f, oTorY - 5f, 3f, 18f);
                // „do mety 410 m" — metry zaokrąglone do 10, od 1 km w km; wartość biała.
                float mt = t.NDoMetyM; string mo = mt >= 1000f ? L(mt / 1000f, "0.0") + " km" : Mathf.Max(0, Mathf.RoundToInt(mt / 10f) * 10) + " m";
                // In English the decimal comma is swapped for a point.
                string opP = Jezyk.T("do mety") + " <color=#FFFFFF><b>" + (Jezyk.En ? mo.Replace(',', '.') : mo) + "</b></color>";
                if (opP != zrOLegP) { zrOLegP = opP; Ustaw(oLegP, opP); }
                string opL = !kr ? "" : t.NOdnRodzaj == 1 ? Jezyk.T("biała kreska: Twój rekord") : Jezyk.T("biała kreska: korona");
                if (opL != zrOLegL) { zrOLegL = opL; Ustaw(oLegL, opL); }
            }
            else if (oPasek)
            {
                // In result state the legend shows the board's load state or its footer text.
                string opL = !t.NTablica ? (t.NNiedostepna ? Jezyk.T("Tablica niedostępna.") : Jezyk.T("Wczytuję tablicę…")) : Jezyk.T(t.NStopka ?? "");
                if (opL != zrOLegL) { zrOLegL = opL; Ustaw(oLegL, opL); }
            }

            // Ranking: okno wierszy wokół Twojej pozycji.
            IReadOnlyList<SegLiveBoard.Wpis> rz = t.NRanking;
            // m is the zero-based position; an NPoz of 0 or less is treated as the top.
            int m = Mathf.Max(0, t.NPoz - 1), wier = oWierszy;
            // Example: 5 rows, m 7 and 20 entries give top 5, clamped to [0, 15]; with fewer
            // entries than rows the top is 0.
            int góra = Mathf.Clamp(m - (wier - 1) / 2, 0, Mathf.Max(0, rz.Count - wier));
            // Fades from 1 to 0 over 0.9 s after NZmianaOd, and stays 0 when effects are off.
            float migP = Efekty ? 1f - Mathf.Clamp01((Time.unscaledTime - t.NZmianaOd) / 0.9f) : 0f;
            for (int i = 0; i < wier && i < oW.Length; i++)
            {
                OWiersz x = oW[i]; int j = góra + i;
                // Rows past the end of the list are cleared once; the zrNr check skips repeat
                // writes.
                if (j >= rz.Count) { if (x.zrNr != "") { x.zrNr = ""; Ustaw(x.nr, ""); x.zrKto = ""; Ustaw(x.kto, ""); x.zrCzas = ""; Ustaw(x.czas, ""); } continue; }
                SegLiveBoard.Wpis q = rz[j];
                string nr = q.rank + ".";
                if (nr != x.zrNr) { x.zrNr = nr; Ustaw(x.nr, nr); }
                // Your own row is labelled TY, with "prognoza" added while live.
                string kto = !q.me ? (q.name ?? "") : (w ? Jezyk.T("TY") : Jezyk.T("TY · prognoza"));
                if (kto != x.zrKto) { x.zrKto = kto; Ustaw(x.kto, kto); }
                string cz2 = Cy(Odcinki.Fmt(q.ms));
                if (cz2 != x.zrCzas) { x.zrCzas = cz2; Ustaw(x.czas, cz2); }
                int ja = q.me ? 1 : 0;
                if (ja != x.zrJa)
                {
                    x.zrJa = ja;
                    Kolor(x.nr, q.me ? G9 : C1); Kolor(x.kto, q.me ? G9 : C1); Kolor(x.czas, q.me ? G9 : Color.white);
                    // Your row's background is not reset here because the block below sets it on
                    // every call.
                    if (!q.me) x.tlo.UstawKolory(Pan3A, Pan3B); // zwykłe tło pan-3
                }
                if (q.me)
                {
                    // Flashes towards white after moving up and towards red otherwise, starting at
                    // 80 % and fading back to lime.
                    Color zm = migP > 0f ? Color.Lerp(Lim, t.NZmianaWGore ? Color.white : Czer, migP * 0.8f) : Lim;
                    x.tlo.UstawKolory(zm, zm);
                }
            }
        }

        // ---------------------------------------------------------------------------- prawa ---
        private bool ListaDwaWiersze { get { return format == 2 && g >= 2; } }

        /// <summary>
        /// Adds 1024 when the list uses two rows per rider, so a layout change gives a different
        /// value.
        /// </summary>
        private int SladPrawa() { return rezerwa + (ListaDwaWiersze ? 1024 : 0); }
        private float WysProfilu()
        {
            // Profile height steps down with g: 104, 76, 50, then 46.
            return g == 0 ? 104f : g == 1 ? 76f : g == 2 ? 50f : 46f;
        }
        /// <summary>
        /// Height of the right column: map, then the optional profile after an 8-unit gap, then the
        /// optional list.
        /// </summary>
        private float WysPrawa(int wiersze, bool zLista, bool zProfilem = true) {
            float w = G.mapa;
            if (zProfilem) w += 8f + WysProfilu();
            if (!zLista) return w;
            // Rows are limited to rezerwa and to at least 1. Example at g 0 with 4 rows: 8 + 29 +
            // 4·37 − 3 = 182 added to the map and profile.
            int l = Mathf.Clamp(Mathf.Min(wiersze, rezerwa), 1, wiersze);
            return w + 8f + (g <= 1 ? 29f : 0f) + l * 37f - 3f;
        }
        private void BudujPrawa()
        {
            // Nagłówek listy (W POBLIŻU + nazwy kolumn) i pasek awansu.
            kLista = Kontener("hnLista", true);
            pListaGl = Obiekt("hnGl", kLista); TloProste(pListaGl, "hnTlo", SekTlo, SekTlo, false);
            pListaZnak = Prosty(pListaGl, "hnZnak", Lim); pListaTyt = Podpis(pListaGl, "hnTyt", 11f, Color.white, TextAlignmentOptions.CaplineLeft, "W POBLIŻU");
            pListaTyt.characterSpacing = 7f;
            pGlWkg = Podpis(pListaGl, "hnGlWkg", 9f, Color.white, TextAlignmentOptions.CaplineRight, "W/KG");
            pGlCda = Podpis(pListaGl, "hnGlCda", 9f, Color.white, TextAlignmentOptions.CaplineRight, "CdA"); pGlCda.gameObject.AddComponent<JezykBez>();
            pGlOdst = Podpis(pListaGl, "hnGlOdst", 9f, Color.white, TextAlignmentOptions.CaplineRight, "ODSTĘP");
            pGlKm = Podpis(pListaGl, "hnGlKm", 9f, Color.white, TextAlignmentOptions.CaplineRight, "KM");
            pAwans = Obiekt("hnAwans", kLista);
            // The mask clips the promotion bar's contents to its rectangle.
            pAwans.gameObject.AddComponent<RectMask2D>();
            pAwansTlo = Prosty(pAwans, "hnAwansTlo", G9); // tło awansu
            pAwansTxt = Napis(pAwansTlo.transform, "hnAwansTxt", fPod, 11.5f, Lim, TextAlignmentOptions.CaplineCenter, "");
            pAwansTxt.gameObject.AddComponent<JezykBez>();
            pAwansTxt.characterSpacing = 5f;
            pAwans.gameObject.SetActive(false);
        }

        // Wiersz zawodnika listy: tło-guzik, odznaka z literą, imię w klipie, liczby
        // W/kg · CdA · odstęp · km oraz ukryty błysk.
        private Zaw NowyZaw()
        {
            Zaw j = new Zaw();
            // The name uses pZaw.Count before the Add below, so it matches the row's index in
            // pZaw.
            j.rt = Obiekt("hnZaw" + pZaw.Count, kLista);
            j.rt.gameObject.AddComponent<RectMask2D>();
            j.tlo = TloProste(j.rt, "hnTlo", Pan3A, Pan3B, true);
            j.tlo.raycastTarget = true; // cały wiersz to guzik
            j.guzik = j.rt.gameObject.AddComponent<Button>();
            j.guzik.targetGraphic = j.tlo;
            // Keyboard and gamepad navigation is turned off for the row button.
            Navigation nav = j.guzik.navigation; nav.mode = Navigation.Mode.None; j.guzik.navigation = nav;
            Zaw zz = j;
            // The handler reads zz.nr when clicked, so it reports whatever number the row holds at
            // that moment.
            j.guzik.onClick.AddListener(delegate { if (lista != null) lista.NKlik(zz.nr); });
            j.odznaka = Skos(j.rt, "hnOdznaka", Hex(0x22346A, 1f)); j.odznaka.Zaokraglij(3f, 0f, null);
            j.litera = Napis(j.rt, "hnLitera", fCzarny, 11.5f, Color.white, TextAlignmentOptions.CaplineCenter, "");
            j.litera.gameObject.AddComponent<JezykBez>();
            j.imieKlip = Obiekt("hnImieKlip", j.rt);
            j.imieKlip.gameObject.AddComponent<RectMask2D>();
            j.imie = Napis(j.imieKlip, "hnImie", fTekst, 13f, Color.white, TextAlignmentOptions.CaplineLeft, "");
            j.imie.gameObject.AddComponent<JezykBez>();
            j.wkg = Liczba(j.rt, "hnWkg", 17f, Tx, TextAlignmentOptions.CaplineRight);
            j.cda = Liczba(j.rt, "hnCda", 11.5f, C2, TextAlignmentOptions.CaplineRight); j.cda.font = fTekst;
            j.odst = Liczba(j.rt, "hnOdst", 13f, Color.white, TextAlignmentOptions.CaplineRight);
            j.km = Liczba(j.rt, "hnKm", 11.5f, C2, TextAlignmentOptions.CaplineRight); j.km.font = fTekst;
            j.blysk = Prosty(j.rt, "hnBlysk", new Color(1f, 1f, 1f, 0f));
            // The two halves fade from transparent at the outer edges to 70 % white at the middle.
            HudNowySkos bl = Skos(j.blysk.transform, "hnL", new Color(1f, 1f, 1f, 0f), Alfa(Color.white, 0.7f), true);
            HudNowySkos bp = Skos(j.blysk.transform, "hnP", Alfa(Color.white, 0.7f), new Color(1f, 1f, 1f, 0f), true);
            bl.lewy = bl.prawy = bp.lewy = bp.prawy = false; bl.miekkosc = bp.miekkosc = 0f; // bez skosów po bokach
            // Lewa i prawa połowa błysku.
            Polowa((RectTransform)bl.transform, 0f, 0.5f);
            Polowa((RectTransform)bp.transform, 0.5f, 1f);
            // The flash and the row both start hidden.
            j.blysk.gameObject.SetActive(false);
            j.rt.gameObject.SetActive(false);
            pZaw.Add(j);
            return j;
        }
        private static HudNowySkos TloProste(RectTransform panel, string nazwa, Color a, Color b, bool poziomo)
        {
            HudNowySkos s = TloPod(panel, nazwa, a, b, poziomo);
            // Turns off the slanted sides and edge softness to give a plain rectangle.
            s.lewy = s.prawy = false; s.miekkosc = 0f;            return s;
        }
        // Rozpina rt na poziomym wycinku rodzica od–doo.
        private static void Polowa(RectTransform rt, float od, float doo)
        {
            // Anchors span the od–doo fraction of the parent's width at full height, with zero
            // offsets so it fills that slice exactly.
            rt.anchorMin = new Vector2(od, 0f); rt.anchorMax = new Vector2(doo, 1f);
            rt.pivot = new Vector2(.5f, .5f); rt.offsetMin = rt.offsetMax = Vector2.zero;
        }
    }
}
