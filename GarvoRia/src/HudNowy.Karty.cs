/*
 * Builds, lays out and updates two cards shown above the bar: one announcing the next timed
 * segment (kz) and one for an ongoing climb (kp), plus a centred START flash. OdswiezKarty is the
 * per-refresh entry point. It eases the shared vertical shift kartyPrzes while a toast or message
 * card is up, then refreshes each card. Each card refresh builds its strings, hands them to
 * UstawKarte, which rewrites only changed text, and re-runs UlozKarte only when its layout key
 * uklad changes or narrow-mode text changes width; setting uklad to -1 forces that relayout.
 * PokazKarte then turns the card's alpha into visibility, fade, slide and vertical stretch.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace GarvoRia
{
    public partial class HudNowy : MonoBehaviour
    {
        // Karta nad belką: tło z paskiem akcentu, liczba po lewej, podpis, tytuł
        // i linia po prawej, tor z postępem u dołu.
        private KartaZd NowaKarta(string nazwa, Color akcent)
        {
            // The card is created inactive, transparent and not blocking raycasts, so nothing
            // shows or catches clicks until PokazKarte gets a positive alpha. The big number zaL
            // is the only text here without a JezykBez component.
            KartaZd c = new KartaZd { rt = Obiekt(nazwa, kKarty) };
            c.grupa = c.rt.gameObject.AddComponent<CanvasGroup>();
            c.grupa.alpha = 0f;
            c.grupa.blocksRaycasts = false;
            c.grupa.interactable = true;
            c.tlo = TloPod(c.rt, "hnTlo", PanA, PanB, false);
            c.tlo.pasGory = 4f;
            c.tlo.kolorPasa = akcent;
            c.zaG = Podpis(c.rt, "hnZaG", 9.5f, C1, TextAlignmentOptions.CaplineCenter, "");
            c.zaG.gameObject.AddComponent<JezykBez>();
            c.zaL = Liczba(c.rt, "hnZaL", 44f, akcent, TextAlignmentOptions.CaplineCenter);
            c.zaD = Podpis(c.rt, "hnZaD", 9.5f, C1, TextAlignmentOptions.CaplineCenter, "");
            c.zaD.gameObject.AddComponent<JezykBez>();
            c.pod = Podpis(c.rt, "hnPod", 10f, akcent, TextAlignmentOptions.CaplineLeft, "");
            c.pod.gameObject.AddComponent<JezykBez>();
            c.pod.characterSpacing = 5f;
            c.tyt = Napis(c.rt, "hnTyt", fPod, 21f, Tx, TextAlignmentOptions.CaplineLeft, "");
            c.tyt.gameObject.AddComponent<JezykBez>();
            c.lin = Napis(c.rt, "hnLin", fTekst, 13.5f, C1, TextAlignmentOptions.CaplineLeft, "");
            c.lin.gameObject.AddComponent<JezykBez>();
            c.tor = Prosty(c.rt, "hnTor", Tor);
            c.postep = Prosty(c.rt, "hnPostep", akcent);
            c.rt.gameObject.SetActive(false);
            return c;
        }

        /// <summary>
        /// Shared top edge for both cards and the START flash: DolGory, a 10-unit gap, and
        /// kartyPrzes, which grows while a toast is shown.
        /// </summary>
        private float GoraKart { get { return DolGory + 10f + kartyPrzes; } }

        // Dolna krawędź widocznych kart w pikselach ekranu, licząc od góry.
        internal float DolKartPx()
        {
            // Starts at 0, so the result is 0 when neither card is active. rogi[0] from
            // GetWorldCorners is the bottom-left corner; subtracting its y from Screen.height
            // measures it from the top, and the larger of the two cards wins.
            float dol = 0f;
            if (kKarty == null) return dol;
            if (kz != null && kz.rt != null && kz.rt.gameObject.activeInHierarchy)
            {
                kz.rt.GetWorldCorners(rogi);
                dol = Mathf.Max(dol, Screen.height - rogi[0].y);
            }
            if (kp != null && kp.rt != null && kp.rt.gameObject.activeInHierarchy)
            {
                kp.rt.GetWorldCorners(rogi);
                dol = Mathf.Max(dol, Screen.height - rogi[0].y);
            }
            return dol;
        }

        private void UlozKarty()
        {
            if (kKarty == null) return;
            Poloz(kKarty, Rog.SrodekGorny, 0f, 0f, G.wc, 10f);
            // Computed layout keys are never negative, so -1 forces both cards to relayout on
            // their next refresh.
            kz.uklad = -1; kp.uklad = -1;
        }

        private void UlozKarte(KartaZd c, float h, int poziom, float prawaKol)
        {
            float gora = GoraKart;
            // The left edge is taken at the card's bottom (gora + h) and the right edge at its
            // top, and the width spans between the two.
            float lewa = Lf(gora + h);
            float szer = Rf(gora) - lewa;
            c.h = h;
            c.w = szer;
            c.poziom = poziom;
            c.prawaKol = prawaKol;
            P(c.rt, lewa, gora, szer, h);
            // Level 0 is the widest layout and 2 the narrowest; padding, gap and number font size
            // shrink with it. pp is stored because the refresh methods place the right column at w
            // - pp - prawaKol.
            float lp = poziom <= 1 ? 38f : 26f;
            float pp = poziom <= 1 ? 42f : 30f;
            float odstep = poziom == 0 ? 22f : poziom == 1 ? 18f : 14f;
            c.pp = pp;
            float kroj = poziom == 0 ? 44f : poziom == 1 ? 40f : 38f;
            c.zaKroj = kroj;
            KrojStaly(c.zaL, kroj);

            float szLiczb;
            if (poziom <= 1)
            {
                // Trzy wiersze jeden pod drugim: podpis, liczba, jednostka.
                szLiczb = poziom == 0 ? 116f : 104f;
                // The number row is 0.8 of the font size tall, and the block adds a 13 label row,
                // 3 gap and 10 unit row. It is centred between the 4-unit top stripe and 5-unit
                // track: at level 0 with h 92, wysL is 35.2, blok 61.2 and yL 4 + (83 - 61.2) / 2
                // = 14.9.
                float wysL = kroj * 0.8f;
                float blok = 13f + wysL + 3f + 10f;
                float yL = 4f + (h - 4f - 5f - blok) / 2f;
                c.zaG.alignment = TextAlignmentOptions.CaplineCenter;
                c.zaL.alignment = TextAlignmentOptions.CaplineCenter;
                c.zaD.alignment = TextAlignmentOptions.CaplineCenter;
                Widac(c.zaG, true);
                P(c.zaG, lp, yL - 1f, szLiczb, 12f);
                P(c.zaL, lp, yL + 13f, szLiczb, wysL);
                P(c.zaD, lp, yL + 13f + wysL + 3f - 1f, szLiczb, 12f);
            }
            else
            {
                // Wąsko: liczba i jednostka w jednej linii.
                Widac(c.zaG, false);
                c.zaL.alignment = TextAlignmentOptions.CaplineLeft;
                c.zaD.alignment = TextAlignmentOptions.CaplineLeft;
                // Widths come from the current text, which is why narrow cards are laid out again
                // when UstawKarte reports szerzej.
                float wL = Szer(c.zaL) + 2f;
                float wD = Szer(c.zaD) + 2f;
                P(c.zaL, lp, 4f, wL, h - 9f);
                P(c.zaD, lp + wL + 7f, 4f + kroj * 0.14f, wD, h - 9f);
                szLiczb = wL + 7f + wD;
            }

            // The text column starts after the number block. Example at level 0 with width 800 and
            // prawaKol 236: x = 38 + 116 + 22 = 176 and szTekst = 800 - 42 - 258 - 176 = 324.
            float x = lp + szLiczb + odstep;
            float szTekst = szer - pp - (prawaKol > 0f ? prawaKol + odstep : 0f) - x;
            Widac(c.pod, poziom <= 1);
            Widac(c.lin, poziom == 0);
            Kroj(c.pod, 10f);
            Kroj(c.tyt, poziom <= 1 ? 21f : 18f);
            Kroj(c.lin, 13.5f);
            if (poziom == 0)
            {
                // 58 is the height of the three-row text block, centred in the same
                // stripe-to-track space as the numbers.
                float yT = 4f + (h - 4f - 5f - 58f) / 2f;
                P(c.pod, x, yT, szTekst, 12f);
                P(c.tyt, x, yT + 15f, szTekst, 26f);
                P(c.lin, x, yT + 42f, szTekst, 17f);
            }
            else if (poziom == 1)
            {
                float yT = 4f + (h - 4f - 5f - 40f) / 2f;
                P(c.pod, x, yT, szTekst, 12f);
                P(c.tyt, x, yT + 15f, szTekst, 26f);
            }
            else
            {
                P(c.tyt, x, 4f, szTekst, h - 9f);
            }
            // The track's width is reduced by SK * h, the same term the progress bars use, so
            // progress 1 fills it exactly.
            P(c.tor, 0f, h - 5f, szer - SK * h, 5f);
        }

        private static void UstawKarte(KartaZd c, string zaG, string zaL, string zaD,
            string pod, string tyt, string lin, out bool szerzej)
        {
            szerzej = false;
            // Each string is compared with its cached copy, and its text object is rewritten only
            // on change.
            if (zaG != c.zrZaG) { c.zrZaG = zaG; Ustaw(c.zaG, zaG); }
            // Width can change when the number's length changes or on the first set, when the
            // cache is null; a unit change always counts.
            if (zaL != c.zrZaL) { szerzej |= c.zrZaL == null || zaL.Length != c.zrZaL.Length; c.zrZaL = zaL; Ustaw(c.zaL, zaL); }
            if (zaD != c.zrZaD) { szerzej = true; c.zrZaD = zaD; Ustaw(c.zaD, zaD); }
            if (pod != c.zrPod) { c.zrPod = pod; Ustaw(c.pod, pod); }
            if (tyt != c.zrTyt) { c.zrTyt = tyt; Ustaw(c.tyt, tyt); }
            if (lin != c.zrLin) { c.zrLin = lin; Ustaw(c.lin, lin); }
        }

        private void PokazKarte(KartaZd c, float alfa)
        {
            // Below 0.002 the card is deactivated and the rest is skipped. The alpha, position and
            // scale below are written only when they differ noticeably, so unchanged values are
            // not rewritten each frame.
            bool widac = alfa > 0.002f;
            Widac(c.rt, widac);
            if (!widac) return;
            if (Mathf.Abs(c.grupa.alpha - alfa) > 0.004f) c.grupa.alpha = alfa;
            // Cubic ease-out: at alfa 0.5, sp is 1 - 0.125 = 0.875, so the card sits 3.25 units
            // above its place and is stretched to 0.9625 in height.
            float sp = 1f - Mathf.Pow(1f - alfa, 3f);
            // Wjeżdżanie z góry na miejsce z lekkim rozciągnięciem w pionie.
            float gora = GoraKart - (Efekty ? (1f - sp) * 26f : 0f);
            // Horizontal position uses the final top and height, so only the vertical slide is
            // animated.
            float dol = Lf(GoraKart + c.h);
            Vector2 poz = new Vector2(dol, -gora);
            if ((c.rt.anchoredPosition - poz).sqrMagnitude > 0.0001f) c.rt.anchoredPosition = poz;
            Vector3 skala = new Vector3(1f, Efekty ? Mathf.Lerp(0.7f, 1f, sp) : 1f, 1f);
            if ((c.rt.localScale - skala).sqrMagnitude > 0.000001f) c.rt.localScale = skala;
        }

        // -------------------------------- Dane ---------------------------------

        private static string Sekundy(int n)
        {
            // Only called with positive counts here: 1 takes SEKUNDĘ, 2 to 4 SEKUNDY, 5 and above
            // SEKUND.
            if (Jezyk.En) return n == 1 ? "SECOND" : "SECONDS";
            return n == 1 ? "SEKUNDĘ" : n <= 4 ? "SEKUNDY" : "SEKUND";
        }

        // 7.8 km · +312 m · 6.2 %  /  1.4 km
        private static string LiczbyOdcinka(SegDto s)
        {
            // Length is always shown in km with one decimal; gain and grade are added only for a
            // climb with positive gain.
            string w = Jezyk.Liczba(s.length_m / 1000f, "0.0") + " km";
            if (s.type == "climb" && s.gain_m > 0f)
                w += " · +" + Mathf.RoundToInt(s.gain_m) + " m · " + Jezyk.Liczba(s.grade, "0.0") + " %";
            return w;
        }

        // KARTY. Gdy widać tost, obie karty zjeżdżają o jego wysokość.
        private void OdswiezKarty()
        {
            if (kKarty == null) return;
            SegmentLive live = SegmentsBootstrap.Live;
            // The toast height is converted by EventUi.Scale() and the canvas scale factor into
            // this HUD's units, plus the column gap. The Max(0.01) guard keeps a zero divisor from
            // blowing up.
            float cel = (Komunikaty.KartaWidac
                || (live != null && live.Toast != null && live.Toast.IsShowing))
                && canvas != null
                ? SegPanele.ToastH * EventUi.Scale() / Mathf.Max(0.01f, canvas.scaleFactor * k * U)
                    + OdstepKolumn
                : 0f;
            if (Mathf.Abs(cel - kartyPrzes) > 0.05f)
            {
                // Moves 600 units per second of unscaled time, so it still eases while game time
                // is scaled; every step forces relayout because the card tops move.
                kartyPrzes = Mathf.MoveTowards(kartyPrzes, cel, Time.unscaledDeltaTime*600f);
                kz.uklad = -1; kp.uklad = -1; // nowa pozycja, nowy uklad
            }
            OdswiezZapowiedz();
            OdswiezPodjazd();
        }

        // Zapowiedź nadjeżdżającego odcinka: odległość albo odliczanie do startu.
        private void OdswiezZapowiedz()
        {
            SegPrompt pr = SegmentsBootstrap.Prompt;
            float alfa = pr != null ? pr.NAlfa : 0f;
            bool blysk = pr != null && pr.NBlysk && alfa > 0.002f;
            // -1 hides the START flash; otherwise it gets seconds since the flash began. The
            // prompt card is hidden while the flash plays.
            UlozStart(blysk ? Time.unscaledTime - pr.NBlyskOd : -1f);
            if (blysk || pr == null || pr.NNast.seg == null || alfa <= 0.002f)
            { PokazKarte(kz, 0f); return; }
            Widac(kz.rt, true);
            SegmentLive.Approach a = pr.NNast;
            SegDto s = a.seg;
            // pyt means the segment is not armed yet and the card asks for START. liczby shows the
            // crown and record column, only for an armed segment at level 0.
            bool pyt = !a.armed;
            bool liczby = !pyt && g == 0;
            int vg = Mathf.Min(g, 2);
            float h = vg == 0 ? 92f : vg == 1 ? 76f : 66f;
            float prawaKol = pyt ? (vg == 0 ? 190f : 150f) : (liczby ? 236f : 0f);
            // Layout key: vg in the low bits, 8 for the START column, 16 for records, g times 32.
            // For example, an armed segment at g 0 gives 16.
            int uklad = vg + (pyt ? 8 : 0) + (liczby ? 16 : 0) + g * 32;

            string zaG, zaL, zaD, pod, tyt, lin;
            if (a.started)
            {
                zaG = "START";
                // After the start, 25 plus the signed distance is shown, clamped at 0.
                zaL = Cy(Mathf.Max(0, Mathf.RoundToInt(25f + a.distM)).ToString());
                zaD = Jezyk.En ? "METRES LEFT" : "METRÓW";
            }
            else if (pr.NCyfra > 0)
            {
                zaG = Jezyk.En ? "START IN" : "START ZA";
                zaL = pr.NCyfra.ToString();
                zaD = vg == 2 ? (Jezyk.En ? "S TO START" : "S DO STARTU") : Sekundy(pr.NCyfra);
            }
            else
            {
                zaG = Jezyk.En ? "IN" : "ZA";
                // Distance is rounded to 10 m with a floor of 10: 347 m gives 350.
                zaL = Cy(Mathf.Max(10, Mathf.RoundToInt(a.distM / 10f) * 10).ToString());
                zaD = vg == 2 ? (Jezyk.En ? "M TO START" : "M DO STARTU")
                              : (Jezyk.En ? "METRES" : "METRÓW");
            }
            pod = Jezyk.T(pyt ? "ODCINEK NA CZAS · NACIŚNIJ START" : "ODCINEK NA CZAS");
            // For a lap segment past its first pass, the title gets the next lap number, pass + 1.
            tyt = (s.name ?? "").ToUpperInvariant()
                + (s.type == "lap" && a.pass > 0 ? " · "
                    + (a.pass + 1) + (Jezyk.En ? ". LAP" : ". OKR.") : "");
            if (a.started)
                lin = Mathf.Abs(a.distM) < 2f
                    ? Jezyk.T("Na czas? Kliknij START, zanim ruszysz.")
                    : Jezyk.T("Jedziesz już ten odcinek. START działa jeszcze przez chwilę.");
            else
                lin = Jezyk.T(Odcinki.TypeLabel(s.type)) + " · " + LiczbyOdcinka(s)
                    + (a.armed ? " · " + Jezyk.T("mierzy się sam") : "");

            bool szerzej;
            UstawKarte(kz, zaG, zaL, zaD, pod, tyt, lin, out szerzej);
            // Narrow layouts also relayout when text width changed, since their number widths are
            // measured.
            if (uklad != kz.uklad || (szerzej && vg == 2))
            {
                kz.uklad = uklad;
                UlozKarte(kz, h, vg, prawaKol);
                // Left x of the right column, shared by the START button, key hint and record
                // rows.
                float szZg = kz.w - kz.pp - prawaKol;
                Widac(kzStart, pyt);
                // The key hint shows only on the wide layout and not on mobile. It must be toggled
                // before wBl is computed, because wBl reads its activeSelf.
                Widac(kzKlawisz, pyt && vg == 0 && !BramevelPlatforma.Mobilna);
                Widac(kzRek1P, liczby); Widac(kzRek1, liczby);
                Widac(kzRek2P, liczby); Widac(kzRek2, liczby);
                if (pyt)
                {
                    // Przycisk START w prawej kolumnie, pod nim podpowiedź klawisza.
                    float startPot = vg == 2 ? 40f : 46f;
                    // Button plus optional 16-unit hint are centred in the h - 9 content height.
                    float wBl = 4f + ((h - 9f) - startPot
                        - (kzKlawisz.gameObject.activeSelf ? 16f : 0f)) / 2f;
                    P(kzStart, szZg, wBl, prawaKol, startPot);
                    P(kzKlawisz, szZg, wBl + startPot + 4f, prawaKol, 12f);
                }
                if (liczby)
                {
                    // Dwa małe wiersze: etykieta po lewej, czas po prawej.
                    float wp = 4f + ((h - 9f) - 45f) / 2f;
                    P(kzRek1, szZg + prawaKol - 92f, wp, 92f, 20f);
                    P(kzRek1P, szZg, wp, prawaKol - 100f, 20f);
                    P(kzRek2, szZg + prawaKol - 92f, wp + 25f, 92f, 20f);
                    P(kzRek2P, szZg, wp + 25f, prawaKol - 100f, 20f);
                }
                // Clearing the caches makes the record texts below rewrite after every relayout.
                zrKzRek1P = zrKzRek1 = zrKzRek2P = zrKzRek2 = null;
            }
            // The START button takes clicks only while the card is asking and more than half
            // visible.
            kz.grupa.blocksRaycasts = pyt && alfa > 0.5f;
            if (liczby)
            {
                bool kor = s.kom != null && s.kom.time_ms > 0;      // JEST czas
                // The user's own time is shown separately only when it isn't already the crown
                // time.
                bool me = s.me != null && s.me.time_ms > 0 && !(kor && s.kom.me);
                string r1p = kor ? Jezyk.T("KORONA") + (s.kom.me ? " · " + Jezyk.T("TY") : "")
                                 : Jezyk.T("BEZ KORONY");
                string r1  = kor ? Cy(Odcinki.Fmt(s.kom.time_ms)) : "";
                string r2p = me ? Jezyk.T("TWÓJ REKORD")
                           : kor ? "" : Jezyk.T("PIERWSZY CZAS BĘDZIE KORONĄ");
                string r2  = me ? Cy(Odcinki.Fmt(s.me.time_ms)) : "";
                if (r1p != zrKzRek1P) { zrKzRek1P = r1p; Ustaw(kzRek1P, r1p); }
                if (r1  != zrKzRek1)  { zrKzRek1 = r1;   Ustaw(kzRek1, r1); }
                if (r2p != zrKzRek2P)
                {
                    zrKzRek2P = r2p; Ustaw(kzRek2P, r2p);
                    // The second label's vertical position is read back from anchoredPosition with
                    // its sign flipped. It keeps the narrower width only when a time sits beside
                    // it; the first-time hint gets the whole column.
                    P(kzRek2P, kz.w - kz.pp - prawaKol, kzRek2P.rectTransform.anchoredPosition.y * -1f, me ? prawaKol - 100f : prawaKol, 20f);
                }
                if (r2  != zrKzRek2)  { zrKzRek2 = r2;   Ustaw(kzRek2, r2); }
            }
            // Progress is 1 after the start, otherwise the share of the approach covered: 125 m
            // left of 500 gives 0.75.
            float pos = a.started ? 1f : 1f - Mathf.Clamp01(a.distM / Mathf.Max(1f, pr.NDystPoczatku));
            P(kz.postep, 0f, kz.h - 5f, (kz.w - SK * kz.h) * pos, 5f);
            // The big number uses Lim during the last three countdown seconds and Pom otherwise.
            Kolor(kz.zaL, pr.NCyfra > 0 && pr.NCyfra <= 3 ? Lim : Pom);

            // Skok cyfry odliczania przy każdej zmianie.
            if (pr.NCyfra != cyfraSkok) { cyfraSkok = pr.NCyfra; }
            // The countdown digit is scaled from the time since NCyfraOd only when effects are on.
            float skalaCyfry = pr.NCyfra > 0 && Efekty
                ? Komunikaty.K(Time.unscaledTime - pr.NCyfraOd,
                    new float[] { 0f, .55f, .140f, 1.2f, .280f, 1f }) : 1f;
            Vector3 skStart = new Vector3(skalaCyfry, skalaCyfry, 1f);
            RectTransform rtZg = kz.zaL.rectTransform;
            // Scaling uses a centred pivot in the stacked layouts; the narrow layout keeps scale
            // one.
            if (kz.poziom <= 1) UstawPivotSrodek(rtZg);
            if ((rtZg.localScale - skStart).sqrMagnitude > 0.000001f)
                rtZg.localScale = kz.poziom <= 1 ? skStart : Vector3.one;

            PokazKarte(kz, alfa);
        }

        // Błysk „START" na środku nad belką.
        private void UlozStart(float t)
        {
            // The flash lasts 1.6 s; negative t, which OdswiezZapowiedz passes when no flash is
            // running, hides it.
            bool widac = t >= 0f && t < 1.6f;
            Widac(ksKarta, widac);
            if (!widac) return;
            float szer = g == 0 ? 420f : g == 1 ? 360f : 320f;
            float wys = g == 0 ? 104f : g == 1 ? 92f : 80f;
            float gora = GoraKart;
            float cl = gora + wys / 2f;
            // Centred on the midpoint of the left and right edges taken at the flash's mid-height.
            float srodek = (Lf(cl) + Rf(cl)) / 2f;
            P(ksKarta, srodek - szer / 2f, gora, szer, wys);
            KrojStaly(ksTxt, g == 0 ? 62f : g == 1 ? 54f : 48f);
            // Fades in over 0.1 s and out over the last 0.3 s: t 0.05 and t 1.45 both give 0.5,
            // and t 0.5 gives 1.
            float alfa = Mathf.Clamp01(t / 0.1f) * Mathf.Clamp01((1.6f - t) / 0.3f);
            if (Mathf.Abs(ksGrupa.alpha - alfa) > 0.004f) ksGrupa.alpha = alfa;
            float skala = Efekty ? Komunikaty.K(t, new float[] { 0f, .3f, .315f, 1.12f, .495f, 1f }) : 1f;
            Vector3 skStart = new Vector3(skala, skala, 1f);
            if ((ksSrodek.localScale - skStart).sqrMagnitude > 0.000001f)
                ksSrodek.localScale = skStart;
        }

        // Karta podjazdu: w trakcie ile do szczytu, po nim podsumowanie.
        private void OdswiezPodjazd()
        {
            SegClimbHud cl = SegmentsBootstrap.Climb;
            float alfa = cl != null ? cl.NAlfa : 0f;
            if (cl == null || cl.NOdc == null || cl.NProfil == null || alfa <= 0.002f)
            { PokazKarte(kp, 0f); return; }
            Widac(kp.rt, true);
            SegDto b = cl.NOdc;
            bool pod = cl.NPodsumowanie;
            // Po 6 s od pokazania karta zwija się do wąskiego układu.
            int g2 = !pod && cl.NPokazanyOd >= 0f
                && Time.unscaledTime - cl.NPokazanyOd >= 6f
                ? 2 : Mathf.Min(g, 2);
            bool duzy = g2 == 0;
            float wys = g2 == 0 ? 104f : g2 == 1 ? 76f : 66f;
            // Only the wide layout reserves a 230-unit right column, for the profile.
            float prawaKol = duzy ? 230f : 0f;
            // The summary adds 256 to the key, so switching to it forces a relayout.
            int uklad = g2 + (duzy ? 8 : 0) + g * 32 + (pod ? 256 : 0);

            string zaG, zaL, zaD, pod2, tyt, lin;
            string egD = (b.name ?? "").ToUpperInvariant();
            if (pod)
            {
                SegmentLive.Effort ef = cl.NWynik;
                // Milliseconds to hours for VAM. Example: 600 m gained in 1,800,000 ms is 0.5 h,
                // giving 1200 m/h; zero time shows "-".
                float godz = ef.ms / 3.6e6f;
                zaG = Jezyk.T("CZAS");
                zaL = Cy(Odcinki.Fmt(ef.ms));
                zaD = "";
                pod2 = Jezyk.T("SZCZYT") + " · " + Jezyk.T("POZA RANKINGIEM");
                tyt  = egD;
                // Power and W/kg appear only when power and weight are positive, and speed only
                // above 0.1 km/h.
                lin = (ef.avgW > 0
                        ? ef.avgW + " W" + (ef.kg > 0f ? " · " + Jezyk.Liczba(ef.avgW / ef.kg, "0.0") + " W/kg" : "") + " · "
                        : "")
                    + (ef.kmh > 0.1f ? Jezyk.Liczba(ef.kmh, "0.0") + " km/h · " : "")
                    + "VAM " + (godz > 0f ? Mathf.RoundToInt(cl.NRazemWGore / godz).ToString() : "-") + " m/h";
            }
            else
            {
                // From 1000 m up the distance to the summit shows in km; below that it is rounded
                // to 10 m.
                float doSzcz = Mathf.Max(0f, cl.NDoSzczytuM);
                zaG = Jezyk.T("DO SZCZYTU");
                string doSzczytu = Jezyk.En ? " TO SUMMIT" : " DO SZCZYTU";
                if (doSzcz >= 1000f)
                {
                    zaL = Cy(L(doSzcz / 1000f, "0.0"));
                    zaD = g2 == 2 ? "KM" + doSzczytu : "KM";
                }
                else
                {
                    zaL = Cy((Mathf.RoundToInt(doSzcz / 10f) * 10).ToString());
                    zaD = g2 == 2 ? "M" + doSzczytu : (Jezyk.En ? "METRES" : "METRÓW");
                }
                // The "PODJAZD" prefix is skipped when the uppercased name already starts with it.
                pod2 = egD.StartsWith("PODJAZD", StringComparison.Ordinal) ? egD : Jezyk.T("PODJAZD") + " · " + egD;
                string dlugosc = cl.NDlugoscM >= 1000f
                    ? Jezyk.Liczba(cl.NDlugoscM / 1000f, "0.0") + " KM"
                    : (Mathf.RoundToInt(cl.NDlugoscM / 10f) * 10).ToString() + " M";
                // The narrow title shows the name, or PODJAZD when the name is empty; wider
                // layouts show length and average grade.
                tyt = g2 == 2
                    ? (egD.Length > 0 ? egD : Jezyk.T("PODJAZD"))
                    : dlugosc + " · " + Jezyk.T("ŚREDNIO") + " " + Jezyk.Liczba(cl.NSrednie, "0.0") + " %";
                lin = string.Format(Jezyk.T("do szczytu jeszcze {0} m w górę · najstromiej {1} %"),
                    Mathf.Max(0, Mathf.RoundToInt(cl.NWGoreM)), Jezyk.Liczba(cl.NMaks, "0.0"));
            }

            bool szerzej;
            UstawKarte(kp, zaG, zaL, zaD, pod2, tyt, lin, out szerzej);

            if (uklad != kp.uklad || (szerzej && g2 == 2))
            {
                kp.uklad = uklad;
                UlozKarte(kp, wys, g2, prawaKol);
                Widac(kpProfilRt, duzy);
                // The 62-unit profile is centred vertically in the right column.
                if (duzy) P(kpProfilRt, kp.w - kp.pp - prawaKol, 4f + (wys - 9f - 62f) / 2f, prawaKol, 62f);
                // In the summary the longer time string gets a smaller number font. This must
                // follow UlozKarte, which resets the font size.
                if (pod && g2 <= 1) Kroj(kp.zaL, 30f);
            }
            if (duzy)
            {
                // The summary hides the position marker and passes 0 instead of the climb
                // fraction.
                kpProfil.showMarker = !pod;
                kpProfil.Set(cl.NProfil, pod ? 0f : Mathf.Clamp01(cl.NUlamek));
            }
            // The progress bar is full in the summary and otherwise follows the climbed fraction.
            float up_full = pod ? 1f : Mathf.Clamp01(cl.NUlamek);
            P(kp.postep, 0f, kp.h - 5f, (kp.w - SK * kp.h) * up_full, 5f);

            PokazKarte(kp, alfa);
        }

        /// <summary>
        /// Read-only access to lDol and lWysokosc; nothing shown here writes them.
        /// </summary>
        internal float LewaDolLiczb { get { return lDol; } }
        internal float LewaWysokosc { get { return lWysokosc; } }
    }
}
