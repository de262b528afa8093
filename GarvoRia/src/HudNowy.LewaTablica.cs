using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using GarvoRia.Core;

namespace GarvoRia
{
    /// <summary>
    /// Nowy HUD jazdy. Lewa tablica (trening / bieg / jazda) i panel odcinka
    /// na żywo.
    /// </summary>
    public partial class HudNowy : MonoBehaviour
    {
        /// <summary>
        /// Returns the caption for stat kind r (0 time, 1 distance, 2 climb, anything else time
        /// left) under layout g. Time and distance lose their caption when g is 2 or 3.
        /// </summary>
        string PodpisStat(int r)
        {
            // Counts as "from the gun" only when the legacy board exists and reports it.
            bool odStrzalu = lewyStary != null && lewyStary.NCzasOdStrzalu;
            switch (r)
            {
                case 0:
                    // Worked case: with r=0, g=1 and from-gun on, the result is "OD STRZAŁU". With
                    // g=0 it is the longer "CZAS OD STRZAŁU". With from-gun off it is the run or
                    // ride label, and with g=2 it is empty.
                    return g < 2 ? (!odStrzalu ? (bieg ? "CZAS BIEGU" : "CZAS JAZDY") : (g == 0 ? "CZAS OD STRZAŁU" : "OD STRZAŁU")) : "";
                case 1:
                    return g < 2 ? "DYSTANS" : "";
                case 2:
                    return g == 0 ? "PRZEWYŻSZENIE" : "W GÓRĘ";
                default:
                    return g == 0 ? "DO KOŃCA TRENINGU" : "DO KOŃCA";
            }
        }

        // Układ wiersza kilometra: numer KM, wartości i pasek strefy.
        void UlozWierszKm(Wiersz w, float f)
        {
            float szer = G.ws;
            // Number column width per layout, for example 74 at g=0 and 32 at g=3. The padding and
            // right margin below shrink the same way.
            float nrSzer = g == 0 ? 74f : (g == 1 ? 62f : (g == 2 ? 60f : 32f));
            float padX = g == 0 ? 18f : (g == 1 ? 14f : 10f);
            float prawMarg = g == 0 ? 22f : (g == 1 ? 20f : (g == 2 ? 18f : 16f));
            Kolor(w.tlo, Pan3A);
            w.tlo.kolorDrugi = Pan3B;
            // RysujBloki dims finished rows to 0.62, so a reused row must be set back to full
            // opacity.
            if (w.grupa.alpha != 1f) w.grupa.alpha = 1f;
            // The tick and step name are workout-only, so they are hidden. Column B and its unit
            // carry power and appear only when not running.
            Widac(w.znak, false);
            Widac(w.opis, false);
            Widac(w.pod, true);
            Widac(w.aJd, true);
            Widac(w.bJd, !bieg);
            Widac(w.b, !bieg);
            Kroj(w.pod, 11f);
            Kolor(w.pod, Lim);
            P(w.pod, padX, 0f, nrSzer - 4f, 34f);
            KrojStaly(w.a, f);
            KrojStaly(w.b, f);
            Kolor(w.a, Tx);
            Kolor(w.b, Tx);
            KrojStaly(w.aJd, g == 3 ? 10f : 11f);
            KrojStaly(w.bJd, g == 3 ? 10f : 11f);
            // Baseline of the numbers inside the 34-pixel row. It moves down as font size f grows.
            float t = 17f + LiniaLicz * f;
            w.rzA.ZmienOdstep(1, g == 3 ? 2f : 3f);
            w.rzB.ZmienOdstep(1, g == 3 ? 2f : 3f);
            w.rzA.Pole(padX + nrSzer, szer - prawMarg, t, 0);
            w.rzB.Pole(padX + nrSzer, szer - prawMarg, t, 2);
            // Width kept for the power column. It is zero when running, so column A takes the
            // whole space and B gets no room.
            float szS = bieg ? 0f : (g == 0 ? 86f : (g == 1 ? 78f : (g == 2 ? 62f : 56f)));
            // Worked case: g=0 riding gives padX 18, nrSzer 74, margin 22 and szS 86, so A may use
            // ws − 204 pixels and B 84.
            w.rzA.Maks = szer - prawMarg - szS - (padX + nrSzer) - 4f;
            w.rzB.Maks = szS > 0f ? szS - 2f : 0f;
            P(w.strefa, szer - 9f - 5f - 1.74942f, 8f, 8.49884f, 18f);
            // With the remembered pod/A/B values set to null, no later value matches them, so the
            // row is refilled.
            w.zrPod = w.zrA = w.zrB = null;
        }

        // Rysuje okno lWierszy bloków treningu wokół bloku aktywnego.
        // Zwraca y pod oknem.
        float RysujBloki(float y0, bool uklad)
        {
            float szer = G.ws;
            float y = y0;
            int n = lWierszy;
            // n is the number of rows available and m the number of steps. If either is zero, or
            // there is no workout board, nothing is drawn and y0 comes back unchanged.
            int m = WorkoutRun.StepCount;
            if (n <= 0 || m <= 0 || trening == null) return y;
            float czas = trening.NZegar;
            int a;
            // When the clock is in no step, the run is treated as finished if it is extended (a =
            // m, every block done) and otherwise as not started (a = 0).
            if (!WorkoutRun.StepAt(czas, out _, out _, out a))
                a = WorkoutRun.Extended ? m : 0;
            // With three or more rows, one finished block stays above the active one. The clamp
            // keeps the window inside the list. For example, m=10, n=4, a=9 gives pocz 8, clamped
            // to 6, so rows show steps 6–9 with the active step last.
            int pocz = n >= 3 ? Mathf.Max(0, a - 1) : a;
            pocz = Mathf.Clamp(pocz, 0, Mathf.Max(0, m - n));
            float nrSzer = g <= 1 ? 17.5f : (g == 2 ? 16f : 15.5f);
            float padX = g <= 1 ? 14f : 10f;
            float prawMarg = g <= 1 ? 22f : 18f;
            float cyfSzer = g <= 1 ? 30f : 24f;
            for (int i = 0; i < n; i++)
            {
                Wiersz w = lWiersz[i];
                int k = pocz + i;
                WorkoutStep s = WorkoutRun.Step(k);
                // Rows beyond the last step are hidden.
                if (s == null) { Widac(w.rt, false); continue; }
                bool zrobiony = k < a;
                bool aktywny = k == a;
                // The active block gets a 44-pixel row and 22-pixel digits. The other rows get 34
                // pixels.
                float h = aktywny ? 44f : 34f;
                float nrW = aktywny ? 22f : nrSzer;
                // The full row is rebuilt only on a layout pass or when the active block or window
                // start moved. zrBlok and zrBlokOd are updated after the loop, so every row in
                // this pass sees the same answer.
                if (uklad || zrBlok != a || zrBlokOd != pocz)
                {
                    P(w.rt, 0f, y, szer, h);
                    Kolor(w.tlo, aktywny ? Alfa(Nieb, 0.96f) : Pan3A);
                    w.tlo.kolorDrugi = aktywny ? Alfa(Nieb, 0.82f) : Pan3B;
                    w.tlo.SetVerticesDirty();
                    // Finished blocks fade to 62% opacity. The 0.01 tolerance avoids rewriting
                    // alpha for float noise.
                    float cel = zrobiony ? 0.62f : 1f;
                    if (Mathf.Abs(w.grupa.alpha - cel) > 0.01f) w.grupa.alpha = cel;
                    bool pomi = WorkoutRun.IsSkippedStep(k);
                    // Finished blocks that were not skipped show a tick instead of their number.
                    // Skipped ones show a dash.
                    bool znakWidac = zrobiony && !pomi;
                    Widac(w.znak, znakWidac);
                    Widac(w.pod, !znakWidac);
                    P(w.znak, padX, (h - 13f) / 2f, 13f, 13f);
                    KrojStaly(w.pod, 11f);
                    Kolor(w.pod, aktywny ? Color.white : C2);
                    P(w.pod, padX, 0f, cyfSzer, h);
                    Ustaw(w.pod, pomi ? "–" : (k + 1).ToString());
                    int pas = WorkoutRun.Scaled(s.wA, k), pbs = WorkoutRun.Scaled(s.wB, k);
                    bool beg = WorkoutRun.Bieg;
                    // Target text. Free steps show "MAX". Running shows a pace, or "start › end"
                    // for a ramp. Ride ranges go through FmtRange. Otherwise watts are shown, for
                    // example 200 and 250 become "200 › 250".
                    string aT = s.free ? "MAX"
                        : (beg ? (pas == pbs ? WorkoutMath.FmtPace(pas) : WorkoutMath.FmtPace(pas) + " › " + WorkoutMath.FmtPace(pbs))
                            : (s.Zakres ? WorkoutMath.FmtRange(WorkoutRun.Scaled(s.lo, k), WorkoutRun.Scaled(s.hi, k))
                                       : (pas == pbs ? pas.ToString() : pas + " › " + pbs)));
                    Ustaw(w.a, Cy(aT));
                    Ustaw(w.aJd, s.free ? "" : (beg ? "/km" : "W"));
                    Widac(w.aJd, !s.free);
                    Widac(w.gwiazda, false);
                    KrojStaly(w.a, nrW);
                    KrojStaly(w.b, nrW);
                    KrojStaly(w.aJd, OdstepKolumn);
                    Kolor(w.a, Tx);
                    bool przt = g == 0;
                    Widac(w.opis, przt);
                    if (przt) Ustaw(w.opis, WorkoutHud.NNazwaKroku(k, s)); // nazwa na przodzie
                    Widac(w.b, true);
                    Widac(w.bJd, false);
                    Kolor(w.b, aktywny ? Lim : Tx);
                    float nrOt = h / 2f + LiniaLicz * nrW;
                    w.rzA.ZmienOdstep(1, 4f);
                    w.rzA.Pole(padX + cyfSzer, szer - prawMarg - 60f, nrOt, 0);
                    w.rzB.Pole(padX + cyfSzer, szer - prawMarg - 4f, nrOt, 2);
                    w.rzA.Maks = szer - prawMarg - 62f - (padX + cyfSzer);
                    w.rzB.Maks = 0f;
                    // The zone colour uses the midpoint of the ramp, so 200→250 is judged at 225
                    // against FTP. Free steps use FTP itself, and running or free steps always get
                    // Lim.
                    float sty = s.free ? hud.ftp : (pas + pbs) * 0.5f;
                    Kolor(w.strefa, s.free || beg ? Lim : (Color)StrefaKolor[Strefa(sty, hud.ftp)]);
                    P(w.strefa, szer - 9f - 5f - 1.74942f, (h - 18f) / 2f, 8.49884f, 18f);
                    // Idle rows show the step length t1 − t0. The active row's B text is written
                    // by the countdown below instead.
                    if (!aktywny) Ustaw(w.b, Cy(WorkoutMath.FmtClock(Mathf.RoundToInt(s.t1 - s.t0))));
                }
                // Pozostały czas aktywnego bloku, odświeżany co sekundę.
                if (aktywny)
                {
                    // Seconds left are rounded up and never negative, so 12.3 s shows as 13.
                    // zrBlokSek is shared, but only the active row uses it.
                    int pozost = Mathf.CeilToInt(Mathf.Max(0f, s.t1 - czas));
                    if (pozost != zrBlokSek || uklad)
                    {
                        zrBlokSek = pozost;
                        Ustaw(w.b, Cy(WorkoutMath.FmtClock(pozost)));
                    }
                }
                y += h + 3f;
            }
            // Removes the gap added after the last row, so the returned y is the bottom of the
            // window.
            y -= 3f;
            bool iuIle = zrBlok != a || uklad;
            zrBlok = a;
            zrBlokOd = pocz;
            if (iuIle)
            {
                // Counter such as "3 z 8". Min keeps a = m from showing "9 z 8", and an extended
                // run shows "m z m". In English " z " becomes " of ".
                string iuIle2 = WorkoutRun.Extended
                    ? m + " z " + m
                    : Mathf.Min(a + 1, m) + " z " + m;
                if (iuIle2 != zrIle || uklad)
                {
                    zrIle = iuIle2;
                    Ustaw(lSekPrawy, Jezyk.En ? iuIle2.Replace(" z ", " of ") : iuIle2);
                }
            }
            return y;
        }

        // Lewa tablica na żywo: etykieta trybu, trasa i statystyki. Każdy tekst
        // zmienia się tylko przy zmianie wartości; w treningu także bloki.
        void OdswiezLewa()
        {
            // The collapse and steering parts are refreshed before the kLewa check, so they update
            // even without the left board.
            OdswiezZwin();
            OdswiezSter();
            if (kLewa == null) return;
            string trybNapis = tryb == Tryb.Trening ? (FtpTestRun.Active ? "TEST FTP" : "TRENING")
                : (tryb == Tryb.Wyscig ? "WYŚCIG" : (bieg ? "WOLNY BIEG" : "WOLNA JAZDA"));
            // Chip text and colours change only with the label. The mode with value 0 gets G9 text
            // and every other mode gets white. slad is reset to -1.
            if (trybNapis != zrTryb)
            {
                zrTryb = trybNapis;
                Ustaw(lChipTxt, trybNapis);
                Kolor(lChip, tryb == Tryb.Trening ? Nieb
                    : tryb == Tryb.Wyscig ? Czer : Lim);
                Kolor(lChipTxt, (int)tryb == 0 ? G9 : Color.white);
                slad = -1;
            }
            string trasa = lewyStary != null ? lewyStary.NTrasa : "";
            trasa = ZMarka(trasa);
            // The length is counted in 100 m units, so 12 345 m gives 123 and only a 0.1 km change
            // re-renders the route block.
            float dlTrasy = hud.path != null ? Mathf.Round(hud.path.TotalLength / 100f) : 0f;
            if (trasa != zrTrasa || trybNapis != zrTrasaK || dlTrasy != zrTrasaDl)
            {
                zrTrasa = trasa;
                zrTrasaK = trybNapis;
                zrTrasaDl = dlTrasy;
                // Splits "name · description" at the first separator. i > 0 means a separator at
                // position 0 leaves the whole string as the name.
                int i = trasa.IndexOf(" · ", StringComparison.Ordinal);
                trasaNazwa = i > 0 ? trasa.Substring(0, i) : trasa;
                trasaOpis = i > 0 ? trasa.Substring(i + 3) : "";
                // The length text is left empty for paths of 1 m or less, so no "0.0 km" appears.
                string trasaDl = hud.path != null && hud.path.TotalLength > 1f
                   ? L(hud.path.TotalLength / 1000f, "0.0") + " km" : "";
                if (tryb == Tryb.Trening)
                {
                    // In a workout the title is the workout name in capitals, and the route goes
                    // in the subline with its length.
                    Ustaw(lTrasaN, string.IsNullOrEmpty(WorkoutRun.Name) ? "TRENING" : WorkoutRun.Name.ToUpperInvariant());
                    Ustaw(lTrasaK, (Jezyk.T("trasa") + " " + trasaNazwa + (trasaDl.Length > 0 ? " · " + trasaDl : "")));
                }
                else if (tryb == Tryb.Wyscig && EventRun.FinishM > 0f)
                {
                    Ustaw(lTrasaN, trasaNazwa);
                    // The finish point is given in km with one optional decimal, so 42 500 m
                    // becomes 42.5. In English any decimal comma is swapped for a dot.
                    float pm = EventRun.FinishM / 1000f;
                    string pms = L(pm, "0.#");
                    Ustaw(lTrasaK, string.Format(Jezyk.T("fala {0} · meta na km {1}"),
                        EventRun.WaveLabel, Jezyk.En ? pms.Replace(',', '.') : pms));
                }
                else
                {
                    Ustaw(lTrasaN, trasaNazwa);
                    // The description is title-cased, and the " · " joiner appears only when both
                    // parts are non-empty.
                    string sz = Wielkosc(trasaOpis);
                    Ustaw(lTrasaK, sz.Length > 0 && trasaDl.Length > 0
                        ? sz + " · " + trasaDl : sz + trasaDl);
                }
            }
            OdswiezOdcinek();
            if (lewyStary == null) return;
            for (int i = 0; i < 3; i++)
            {
                int rodz = statRodzaj[i];
                // A negative kind marks an unused stat slot.
                if (rodz < 0) continue;
                Stat st = lStat[i];
                float wartosc;
                string tekst;
                if (rodz == 0) // czas — co sekundę
                {
                    // Flooring makes the time text change at most once a second.
                    wartosc = Mathf.Floor(lewyStary.NCzas);
                    if (wartosc == statWart[i]) continue;
                    tekst = Czas(wartosc, true);
                }
                else if (rodz == 1) // dystans — co dekametr, postęp co klatkę
                {
                    // Distance is counted in 10 m steps, so 12 344 m gives 1234 and shows as
                    // "12.34". The progress bar is set before the skip, so it moves every refresh.
                    wartosc = Mathf.Round(lewyStary.NDystans / 10f);
                    st.postep.Ustaw(lewyStary.NPostep);
                    if (wartosc == statWart[i]) continue;
                    tekst = L(wartosc / 100f, "0.00");
                }
                else if (rodz == 2) // przewyższenie
                {
                    // Climb is whole metres, never below zero, shown with a leading "+".
                    wartosc = Mathf.Max(0, Mathf.RoundToInt(lewyStary.NWGore));
                    if (wartosc == statWart[i]) continue;
                    tekst = "+" + (int)wartosc;
                }
                else // do końca treningu, postęp co klatkę
                {
                    float tot = WorkoutRun.TotalSec;
                    float teraz = trening != null ? trening.NZegar : 0f;
                    // Time left is rounded up, so total 3600 at clock 1800.4 gives 1800. An
                    // extended run shows 0. The progress ratio falls back to 0 when the total is 1
                    // s or less.
                    wartosc = WorkoutRun.Extended ? 0f : Mathf.Ceil(Mathf.Max(0f, tot - teraz));
                    st.postep.Ustaw(tot > 1f ? Mathf.Clamp01(teraz / tot) : 0f);
                    if (wartosc == statWart[i]) continue;
                    tekst = Czas(wartosc, false);
                }
                // Stores the new value so the next refresh can skip an unchanged one.
                statWart[i] = wartosc;
                Ustaw(st.licz, Cy(tekst));
                if (rodz == 0)
                {
                    // The time caption can switch when from-gun counting changes. A mismatch with
                    // the shown caption resets slad. This check runs only on frames where the time
                    // value changed.
                    string podpis = PodpisStat(0);
                    if (st.pod.text != podpis) slad = -1;
                }
            }
            ChwilaKm();
            if (tryb == Tryb.Trening)
            {
                // The block window starts below the stats at lDol + 37. In a workout the method
                // ends here, so kilometre rows and their slide-in are not updated.
                if (lWierszy > 0) RysujBloki(lDol + 8f + 26f + 3f, false);
                int proc = WorkoutRun.IntensityPct;
                if (proc != zrIntens) { zrIntens = proc; Ustaw(lIntWart, Cy(proc.ToString()) + " %"); }
                return;
            }
            // Kilometre rows are refilled only when the legacy board's list version changes.
            if (lewyStary.NOdcinkiWersja != zrOdcinki)
            {
                zrOdcinki = lewyStary.NOdcinkiWersja;
                // A slide-in is armed only for a change after a version has already been seen, so
                // the first fill does not animate.
                bool wjazd = odcWidziane >= 0 && zrOdcinki != odcWidziane && lWierszy > 0;
                odcWidziane = zrOdcinki;
                var o = lewyStary.NOdcinki;
                // The fastest row is the one with the largest y. Strict ">" keeps the earliest on
                // ties, and if no y is above zero, no row gets the star.
                int naj = -1; float najV = 0f;
                for (int j = 0; j < lWierszy && j < o.Count; j++)
                    if (o[j].y > najV) { najV = o[j].y; naj = j; }
                for (int j = 0; j < lWierszy && j < o.Count; j++)
                {
                    WypelnijKm(lWiersz[j], o[j]);
                    // A star is shown only when at least two rows and two entries exist.
                    Widac(lWiersz[j].gwiazda, j == naj && lWierszy > 1 && o.Count > 1);
                }
                if (wjazd && Efekty) kmWjazdT = Time.unscaledTime;
            }
            // Pierwszy wiersz wjeżdża z lewej przez 0,55 s.
            if (kmWjazdT >= 0f && lWierszy > 0)
            {
                float t0 = (Time.unscaledTime - kmWjazdT) / 0.55f;
                RectTransform r0 = lWiersz[0].rt;
                // Cubic ease-out from 1.1 panel widths off to the left. At t0 = 0.5 the row is
                // still 1.1·ws·0.125 ≈ 0.14·ws left of its place.
                float poz = t0 >= 1f ? 0f : -G.ws * 1.1f * (1f - t0) * (1f - t0) * (1f - t0);
                r0.anchoredPosition = new Vector2(poz, r0.anchoredPosition.y);
                // -1 marks the animation as finished.
                if (t0 >= 1f) kmWjazdT = -1f;
            }
        }

        // Treść wiersza kilometra: numer KM, tempo albo prędkość i moc,
        // kolor strefy.
        void WypelnijKm(Wiersz w, Vector3 o)
        {
            // o.x is the kilometre number. Layout 3 drops the "KM " prefix for width.
            Ustaw(w.pod, (g == 3 ? "" : "KM ") + (int)o.x);
            if (bieg)
            {
                // With o.z above 1 the value passed is 1000 / o.z, so o.z = 4 gives 250. Otherwise
                // 0 is passed. The zone comes from o.y and is clamped to the six colours.
                Ustaw(w.a, Cy(HudV3Controller.Tempo(o.z > 1f ? 1000f / o.z : 0f)));
                Ustaw(w.aJd, "/km");
                Kolor(w.strefa, StrefaKolor[Mathf.Clamp(LiveGraph.RunZone(o.y), 0, 5)]);
            }
            else
            {
                // Riding shows o.y with one decimal as km/h and o.z rounded as power. The zone
                // colour is taken from power against FTP.
                Ustaw(w.a, Cy(L(o.y, "0.0")));
                Ustaw(w.aJd, "km/h");
                Ustaw(w.b, Cy(Mathf.RoundToInt(o.z).ToString()));
                Kolor(w.strefa, StrefaKolor[Strefa(o.z, hud.ftp)]);
            }
        }

        // Chwilowy wiersz ukończonego kilometra: wjeżdża, stoi i znika. Tylko
        // w wyścigu, treningu albo w trakcie odcinka.
        void ChwilaKm()
        {
            // The last row of lWiersz is borrowed as the one-off row.
            Wiersz z = lWiersz[lWiersz.Length - 1];
            var o = lewyStary != null ? lewyStary.NOdcinki : null;
            // The newest kilometre is o[0].x, and 0 when no list exists.
            int km = o != null && o.Count > 0 ? (int)o[0].x : 0;
            bool pokazujKm = tryb == Tryb.Wyscig || tryb == Tryb.Trening || odcinekTrwa;
            // The first call only records the current km, so an already completed kilometre does
            // not pop up on start.
            if (!chwilaZnana) { chwilaZnana = true; chwilaKm = km; }
            if (km != chwilaKm)
            {
                // Only a rise to a positive km counts as a completed kilometre. A drop, such as a
                // reset, just updates the memory.
                bool uko = km > chwilaKm && km > 0;
                chwilaKm = km;
                if (uko && pokazujKm && Efekty)
                {
                    chwilaT = Time.unscaledTime;
                    Widac(z.rt, true);
                    P(z.rt, 0f, lWysokosc + 5f, G.ws, 34f);
                    UlozWierszKm(z, g <= 1 ? 17.5f : (g == 2 ? 16f : 15.5f));
                    WypelnijKm(z, o[0]);
                    Widac(z.gwiazda, false);
                }
            }
            if (chwilaT < 0f) return;
            float t = Time.unscaledTime - chwilaT;
            // The row ends after 3.9 s, or as soon as the mode stops qualifying. It is hidden only
            // when it is not one of the lWierszy rows in regular use.
            if (t >= 3.9f || !pokazujKm)
            {
                chwilaT = -1f;
                if (lWierszy < lWiersz.Length) Widac(z.rt, false);
                return;
            }
            // Wjazd (cubic-out) do 0,55 s, wyjazd po 3,5 s.
            float pol = t < 0.55f ? 1f - t / 0.55f : (t > 3.5f ? (t - 3.5f) / CzasKafla : 0f);
            z.rt.anchoredPosition = new Vector2(-G.ws * 1.1f * pol * pol * pol, -(lWysokosc + 5f));
        }

        // Tytuł trasy z katalogu, gdy surowa nazwa zaczyna się od cyfry.
        // Wynik zapamiętany dla ostatniej nazwy.
        string ZMarka(string surowa)
        {
            // Names not starting with a digit come back untouched, as do null and empty names.
            if (string.IsNullOrEmpty(surowa) || !char.IsDigit(surowa[0])) return surowa;
            // A one-entry memory keyed only on the raw name.
            if (surowa == markaZ) return markaDo;
            // The route manager is found once and kept in trasy.
            if (trasy == null) trasy = UnityEngine.Object.FindFirstObjectByType<RouteManager>();
            string marka = surowa;
            string id = trasy != null ? trasy.SelectedId : "";
            RouteCatalog cat = trasy != null ? trasy.GetComponent<RouteCatalog>() : null;
            // The catalog is taken from the manager's object first, otherwise from anywhere in the
            // scene, including inactive objects.
            if (cat == null) cat = UnityEngine.Object.FindFirstObjectByType<RouteCatalog>(FindObjectsInactive.Include);
            if (cat != null && cat.entries != null && id.Length > 0)
                foreach (var e in cat.entries)
                    if (e != null && e.routeId == id)
                    {
                        // The first catalog entry whose routeId matches the selected id supplies
                        // the title. Without a match, the raw name stays.
                        marka = TrasyMapaLogika.Tytul(e.cycle, surowa, RouteBrowser.FolderZbiorczy(e.cycle));
                        break;
                    }
            markaZ = surowa;
            markaDo = marka;
            return marka;
        }

        // Wielka litera na początku każdego słowa, reszta małymi.
        static string Wielkosc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Lowercases everything first, then capitalises a letter at the start or after a
            // space, '-', '(' or '/'. Any other character ends a word start, so "4x-road" becomes
            // "4x-Road" and "o'neil" becomes "O'neil".
            char[] znaki = s.ToLowerInvariant().ToCharArray();
            bool poczatek = true;
            for (int i = 0; i < znaki.Length; i++)
            {
                if (char.IsLetter(znaki[i]))
                {
                    if (poczatek) znaki[i] = char.ToUpperInvariant(znaki[i]);
                    poczatek = false;
                }
                else poczatek = znaki[i] == ' ' || znaki[i] == '-' || znaki[i] == '(' || znaki[i] == '/';
            }
            return new string(znaki);
        }

        // Tablica odcinka na żywo, pobierana przy pierwszym użyciu.
        SegLiveBoard Tablica
        {
            get
            {
                // A null result is not remembered, so the lookup is tried again on each access
                // until the board exists.
                if (tablica != null) return tablica;
                return tablica = SegmentsBootstrap.LiveBoard;
            }
        }

        // Panel odcinka na żywo: nagłówek, czas, delta, pasek postępu i lista
        // wierszy.
        void BudujOdcinek()
        {
            oKont = Obiekt("hnOdcinek", kLewa);
            // The panel starts fully transparent and takes no clicks. Its object is deactivated at
            // the end, so nothing shows until a segment is running.
            oGrupa = oKont.gameObject.AddComponent<CanvasGroup>();
            oGrupa.blocksRaycasts = oGrupa.interactable = false;
            oGrupa.alpha = 0f;
            oGl = Skos(oKont, "hnOGl", PanA, PanB, false);
            oGl.pasGory = 3f;
            oGl.kolorPasa = Pom;
            oKropka = Figura(oKont, "hnOKropka", HudNowySkos.Ksztalt.Romb, Czer);
            oTyp = Podpis(oKont, "hnOTyp", 10.5f, Pom, TextAlignmentOptions.CaplineLeft, "");
            oTyp.characterSpacing = 6f;
            oTyp.gameObject.AddComponent<JezykBez>();
            oNazwa = Napis(oKont, "hnONazwa", fPod, 14.5f, Tx, TextAlignmentOptions.CaplineLeft, "");
            oNazwa.gameObject.AddComponent<JezykBez>();
            oCzasTlo = Skos(oKont, "hnOCzasTlo", Pan2A, Pan2B, true);
            oCzas = Liczba(oKont, "hnOCzas", 42f, Tx, TextAlignmentOptions.BaselineLeft);
            oDeltaTlo = Skos(oKont, "hnODeltaTlo", Lim);
            oDelta = Liczba(oKont, "hnODelta", 19f, G9, TextAlignmentOptions.Capline);
            oDeltaPod = Podpis(oKont, "hnODeltaPod", 9.5f, C1, TextAlignmentOptions.CaplineRight, "");
            oDeltaPod.gameObject.AddComponent<JezykBez>();
            oPasTlo = Skos(oKont, "hnOPasTlo", Pan2A, Pan2B, true);
            oTor = Prosty(oKont, "hnOTor", Tor);
            oPostep = Prosty(oKont, "hnOPostep", Pom);
            oKreska = Prosty(oKont, "hnOKreska", new Color(1f, 1f, 1f, 0.75f));
            oZnak = Skos(oKont, "hnOZnak", Lim);
            oLegL = Napis(oKont, "hnOLegL", fTekst, 11.5f, C1, TextAlignmentOptions.CaplineLeft, "");
            oLegL.gameObject.AddComponent<JezykBez>();
            oLegP = Napis(oKont, "hnOLegP", fTekst, 11.5f, C1, TextAlignmentOptions.CaplineRight, "");
            oLegP.gameObject.AddComponent<JezykBez>();
            // One pooled row per oW slot, each hidden until UlozOdcinek marks it visible.
            for (int i = 0; i < oW.Length; i++)
            {
                OWiersz w = new OWiersz { rt = Obiekt("hnOW" + i, oKont) };
                w.tlo = TloPod(w.rt, "hnTlo", Pan3A, Pan3B, true);
                w.nr = Napis(w.rt, "hnNr", fTekst, 13f, C1, TextAlignmentOptions.CaplineLeft, "");
                w.nr.gameObject.AddComponent<JezykBez>();
                w.kto = Napis(w.rt, "hnKto", fTekst, 13f, C1, TextAlignmentOptions.CaplineLeft, "");
                w.kto.gameObject.AddComponent<JezykBez>();
                w.czas = Liczba(w.rt, "hnCzas", 13.5f, Color.white, TextAlignmentOptions.CaplineRight);
                w.rt.gameObject.SetActive(false);
                oW[i] = w;
            }
            oKont.gameObject.SetActive(false);
            // The static flag is set only after every panel object exists.
            SegLiveBoard.RysujeNowyHud = true;
        }

        // Wysokości części panelu odcinka zależne od układu (g).
        float OGl() => g == 0 ? 52f : (g == 1 ? 44f : 36f);
        float OCzasH() => g == 0 ? 62f : (g == 1 ? 58f : 56f);
        float OPasH() => oWynik ? 30f : 46f;
        float WysOdcinka(int wierszy)
        {
            // Worked case: g=0 with the bar in progress mode and no rows gives 52 + 3 + 62 + 3 +
            // 46 = 166. Each row adds its height plus a 3-pixel gap.
            float h = OGl() + 3f + OCzasH();
            if (oPasek) h += 3f + OPasH();
            if (wierszy > 0) h += 3f + wierszy * OWierszH + (wierszy - 1) * 3f;
            return h;
        }

        int MaksWierszyOdcinka()
        {
            var tab = Tablica;
            // The row count follows the ranking size, is at least 1, and is at most G.top and the
            // pool size. A workout further caps it at 3. For example, 7 entries with G.top 5 gives
            // 5, or 3 in a workout.
            int wpisow = tab != null ? tab.NRanking.Count : 1;
            int limit = Mathf.Min(tryb == Tryb.Trening ? Mathf.Min(G.top, 3) : G.top, oW.Length);
            return Mathf.Clamp(wpisow, 1, limit);
        }

        int SladOdcinka()
        {
            // Returns 0 when no segment is running. Otherwise it returns a number built from the
            // row limit and the result flag. For example, 3 rows with a result gives 16384 + 98304
            // + 1048576 = 1163264.
            if (!odcinekTrwa) return 0;
            var tab = Tablica;
            return 16384 + 32768 * MaksWierszyOdcinka()
                + (tab != null && tab.NWynik ? 1048576 : 0);
        }

        void UlozOdcinek(float y)
        {
            float szer = G.ws;
            float gl = OGl();
            float czas = OCzasH();
            // The container height comes from WysOdcinka with the current oWierszy, so the panel
            // fits the visible rows.
            P(oKont, 0f, y, szer, WysOdcinka(oWierszy));
            float padX = g <= 1 ? 20f : 16f;
            float wprawo = g <= 1 ? 18f : 14f;
            bool prz = g == 0;
            P(oGl, 0f, 0f, szer, gl);
            Widac(oKropka, prz);
            Widac(oTyp, prz);
            Kroj(oNazwa, g <= 1 ? 14.5f : 12.5f);
            // Only layout 0 shows the dot and type line, and there the name sits below them. Other
            // layouts let the name fill the header.
            if (prz)
            {
                P(oKropka, padX, 12.5f, 10f, 10f);
                P(oTyp, padX + 18f, 11f, szer - padX - 18f - wprawo, 13f);
                P(oNazwa, padX, OWierszH, szer - padX - wprawo, 18f);
            }
            else P(oNazwa, padX, 3f, szer - padX - wprawo, gl - 3f);
            float y1 = gl + 3f;
            P(oCzasTlo, 0f, y1, szer, czas);
            float y2 = y1 + czas + 3f, pasH = OPasH();
            Widac(oPasTlo, oPasek);
            // The track, progress fill, marker, tick and right legend appear only while the
            // segment is in progress. In result mode the left legend alone fills the bar.
            bool odc = oPasek && !oWynik;
            Widac(oTor, odc);
            Widac(oPostep, odc);
            Widac(oZnak, odc);
            Widac(oKreska, odc);
            Widac(oLegP, odc);
            Widac(oLegL, oPasek && (oWynik || g == 0));
            if (oPasek)
            {
                P(oPasTlo, 0f, y2, szer, pasH);
                float oX = g <= 1 ? 20f : 16f;
                float oProw = g <= 1 ? 24f : 18f;
                // The track origin and width stay in fields so other code can place the progress
                // and marker on the same track.
                oTorX = oX; oTorY = y2 + 11f; oTorW = szer - oX - oProw;
                P(oTor, oTorX, oTorY, oTorW, 8f);
                if (oWynik)
                {
                    Kroj(oLegL, 11.5f);
                    P(oLegL, oX, y2, oTorW, pasH);
                }
                else
                {
                    float oFl = g <= 1 ? 11.5f : 12.5f;
                    Kroj(oLegL, oFl);
                    Kroj(oLegP, oFl);
                    P(oLegL, oX, y2 + 27f, oTorW * 0.6f, 14f);
                    // At g=0 the right legend takes the part of the track after the left legend's
                    // 60%. Other layouts give it the full track width.
                    P(oLegP, g == 0 ? oX + oTorW * 0.6f : oX, y2 + 27f, g == 0 ? oTorW * CzasKafla : oTorW, 14f);
                }
            }
            // Rows start below the bar when it is shown, otherwise below the time block.
            float y3 = (oPasek ? y2 + pasH : y1 + czas) + 3f;
            float nrSzer = g <= 1 ? 16f : OdstepKolumn;
            float po = g <= 1 ? 20f : 16f;
            float wysW = g <= 1 ? OWierszH : 24f;
            float cyfSzer = g <= 1 ? 74f : 66f;
            for (int i = 0; i < oW.Length; i++)
            {
                OWiersz w = oW[i];
                bool widoczny = i < oWierszy;
                Widac(w.rt, widoczny);
                if (!widoczny) continue;
                // Rows are spaced at a fixed 31-pixel pitch.
                P(w.rt, 0f, y3 + i * 31f, szer, OWierszH);
                P(w.nr, nrSzer, 0f, wysW, OWierszH);
                Kroj(w.kto, 13f);
                P(w.kto, nrSzer + wysW, 0f, szer - nrSzer - wysW - po - cyfSzer - 4f, OWierszH);
                P(w.czas, szer - po - cyfSzer, 0f, cyfSzer, OWierszH);
                // Clearing every remembered text, together with the -1 markers, makes the
                // OdswiezOdcinek call below rewrite every label for the new geometry.
                w.zrNr = w.zrKto = w.zrCzas = null;
                w.zrJa = -1;
            }
            zrOTyp = zrONazwa = zrOCzas = zrODelta = zrOPod = zrOLegL = zrOLegP = null;
            zrOChip = -1;
            OdswiezOdcinek();
        }
    }
}
