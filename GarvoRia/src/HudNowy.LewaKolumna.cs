/*
 * Builds and lays out the HUD's left column: logo and mode chip, a route bar, up to three stat
 * rows, a section header with kilometre or block rows, and, in training, an intensity bar, an
 * ERG/skip/collapse panel and a small tile that reopens the collapsed card. BudujLewa creates
 * every object once. UlozLewa then positions them top-down from the size class g, the mode and a
 * row count, and WysLewa must add up the same heights so the container fits its content.
 * OdswiezSter and OdswiezZwin do the recurring work, comparing against stored values so repeated
 * calls only touch components that differ. UlozLewa resets the caches they and OdswiezLewa read
 * (zrErg, zrIntens, statWart, zrOdcinki, zrBlok).
 */
using System;
using GarvoRia.Events;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GarvoRia
{
    public partial class HudNowy : MonoBehaviour
    {
        // ---- lewy kafel ----
        void BudujLewa()
        {
            kLewa = Kontener("hnLewa", true);
            // cgLewa is the group OdswiezZwin switches off for raycasts and interaction while the
            // column is slid away.
            cgLewa = kLewa.GetComponent<CanvasGroup>();

            // logo (grafika z zasobów)
            Sprite logo = Resources.Load<Sprite>("HudSkin/logo_garvoria");
            var lgo = Obiekt("hnLogo", kLewa);
            lLogo = lgo.gameObject.AddComponent<Image>();
            lLogo.sprite = logo;
            lLogo.preserveAspect = true;
            lLogo.raycastTarget = false;
            // With the sprite missing the Image stays but is disabled, and UlozLewa falls back to
            // a 30-unit logo height.
            if (logo == null) lLogo.enabled = false;

            // The chip is a skewed Lim shape behind a mode label; UlozLewa sizes it to the label's
            // measured width.
            lChip = Skos(kLewa, "hnChip", Lim);
            lChipTxt = Podpis(kLewa, "hnChipTxt", 11.5f, G9,
                TextAlignmentOptions.Capline, "WOLNA JAZDA");
            lChipTxt.characterSpacing = 6f;

            // odcinek: nazwa i kilometry
            lTrasa = Skos(kLewa, "hnTrasa", PanA, PanB, false);
            lTrasa.pasGory = 3f;
            lTrasa.kolorPasa = Lim;
            lTrasaN = Napis(kLewa, "hnTrasaN", fPod, 14.5f, Tx,
                TextAlignmentOptions.CaplineLeft, "");
            lTrasaN.characterSpacing = 2f;
            Kroj(lTrasaN, 14.5f);
            lTrasaN.gameObject.AddComponent<JezykBez>();
            lTrasaK = Napis(kLewa, "hnTrasaK", fTekst, OdstepKolumn, C1,
                TextAlignmentOptions.CaplineLeft, "");
            Kroj(lTrasaK, OdstepKolumn);
            lTrasaK.gameObject.AddComponent<JezykBez>();

            // Exactly three stat rows are built, matching the three slots RodzajeStat fills and
            // UlozLewa loops over.
            for (int ii = 0; ii < 3; ii++)
            {
                var s = new Stat();
                s.rt = Obiekt("hnStat" + ii, kLewa);
                s.tlo = TloPod(s.rt, "hnTlo", Pan2A, Pan2B, true);
                s.belka = Skos(s.rt, "hnBelka", Lim);
                s.pod = Podpis(s.rt, "hnPod", 11.5f, C1,
                    TextAlignmentOptions.CaplineLeft, "");
                s.licz = Liczba(s.rt, "hnLicz", 27f, Tx, TextAlignmentOptions.BaselineLeft);
                s.jd = Napis(s.rt, "hnJd", fTekst, 13.5f, C1,
                    TextAlignmentOptions.BaselineLeft, "");
                s.jd.gameObject.AddComponent<JezykBez>();
                // liczba + jednostka w jednym rzędzie
                s.rz = NowyRzad().Napis(s.licz, 0f).Napis(s.jd, 6f);
                s.tor = Prosty(s.rt, "hnTor", Tor);
                s.postep = Prosty(s.rt, "hnPostep", Lim);
                lStat[ii] = s;
            }

            // nagłówek sekcji odcinków
            lSek = Obiekt("hnSek", kLewa);
            lSekTlo = TloPod(lSek, "hnTlo", SekTlo, SekTlo, false);
            lSekZnak = Skos(lSek, "hnZnak", Lim);
            lSekTxt = Podpis(lSek, "hnTxt", 11.5f, Color.white,
                TextAlignmentOptions.CaplineLeft, "KILOMETRY");
            lSekTxt.characterSpacing = 7f;
            lSekPrawy = Napis(lSek, "hnPrawy", fTekst, 11.5f, C1,
                TextAlignmentOptions.CaplineRight, "prędkość i moc");
            Kroj(lSekPrawy, 11.5f);

            // wiersze odcinków
            for (int i = 0; i < lWiersz.Length; i++)
            {
                var w = new Wiersz();
                w.rt = Obiekt("hnWiersz" + i, kLewa);
                // Each row gets its own CanvasGroup with raycasts and interaction off, so rows
                // never take clicks from what lies beneath them.
                w.grupa = w.rt.gameObject.AddComponent<CanvasGroup>();
                w.grupa.blocksRaycasts = false;
                w.grupa.interactable = false;
                w.tlo = TloPod(w.rt, "hnTlo", Pan3A, Pan3B, true);
                w.strefa = Skos(w.rt, "hnStrefa", StrefaKolor[2]);
                w.pod = Podpis(w.rt, "hnPod", 11f, Lim,
                    TextAlignmentOptions.CaplineLeft, "");
                w.znak = Znak(w.rt, "hnZnak", "ptaszek", Lim);
                w.a = Liczba(w.rt, "hnA", 17.5f, Tx, TextAlignmentOptions.BaselineLeft);
                w.aJd = Napis(w.rt, "hnAJd", fTekst, 11f, C1,
                    TextAlignmentOptions.BaselineLeft, "km/h");
                w.aJd.gameObject.AddComponent<JezykBez>();
                w.opis = Napis(w.rt, "hnOpis", fTekst, 11f, C1,
                    TextAlignmentOptions.BaselineLeft, "");
                w.gwiazda = Znak(w.rt, "hnGwiazda", "gwiazda", Lim);
                // The first line holds speed, km/h, a description and a star icon; rzB below holds
                // power and W.
                w.rzA = NowyRzad().Napis(w.a, 0f).Napis(w.aJd, 3f).Napis(w.opis, 6f)
                     .Znak(w.gwiazda, 11f, 11f, 6f, 5f);
                w.b = Liczba(w.rt, "hnB", 17.5f, Tx, TextAlignmentOptions.BaselineLeft);
                w.bJd = Napis(w.rt, "hnBJd", fTekst, 11f, C1,
                    TextAlignmentOptions.BaselineLeft, "W");
                w.bJd.gameObject.AddComponent<JezykBez>();
                w.rzB = NowyRzad().Napis(w.b, 0f).Napis(w.bJd, 3f);
                w.rt.gameObject.SetActive(false);
                lWiersz[i] = w;
            }

            // licznik intensywności i panel sterowania
            lInt = Obiekt("hnInt", kLewa);
            // With powtarzaj true the action goes to UiHoldRepeat, so holding the button keeps
            // lowering intensity; the lambda reads trening at press time and does nothing while it
            // is null.
            lIntMinus = Guzik(lInt.transform, "hnIntMinus", Nieb, () =>
            {
                if (trening != null) trening.UiIntensityDown();
            }, true);
            lIntMinusTxt = Napis(lIntMinus.transform, "hnTxt", fCzarny, 24f,
                Color.white, TextAlignmentOptions.Capline, "−");
            lIntMinusTxt.gameObject.AddComponent<JezykBez>();
            lIntPole = Skos(lInt, "hnIntPole", Pan2A, Pan2B, true);
            lIntPod = Podpis(lInt, "hnIntPod", 10.5f, C1,
                TextAlignmentOptions.CaplineLeft, "INTENSYWNOŚĆ");
            lIntWart = Liczba(lInt, "hnIntWart", 21f, Tx,
                TextAlignmentOptions.CaplineRight);
            lIntPlus = Guzik(lInt, "hnIntPlus", Nieb, () =>
            {
                if (trening != null) trening.UiIntensityUp();
            }, true);
            lIntPlusTxt = Napis(lIntPlus.transform, "hnTxt", fCzarny, 24f,
                Color.white, TextAlignmentOptions.Capline, "+");
            lIntPlusTxt.gameObject.AddComponent<JezykBez>();

            // panel sterowania: ERG / POMIŃ / ZWIŃ
            lSter = Obiekt("hnSter", kLewa);
            // These four arrays are parallel by index k: 0 is ERG, 1 is skip, 2 is collapse;
            // UlozSter hides index 0 when running, and cgPom attaches to index 1.
            string[] sterNazwa = { "hnErg", "hnPomin", "hnZwin" };
            string[] sterZnak = { "erg@3", "dwaPrawo@3", "lewo@3" };
            string[] sterTytul = { "ERG WYŁ.", "POMIŃ", "ZWIŃ" };
            UnityAction[] sterAkcja =
            {
                () => { if (trening != null) trening.UiToggleErg(); },
                () => { if (trening != null && trening.NPominMozna) trening.UiSkipStep(); },
                () => UstawZwin(true)
            };
            for (int k = 0; k < 3; k++)
            {
                lSt[k] = Guzik(lSter.transform, sterNazwa[k], SterTlo,
                    sterAkcja[k], false);
                lStZnak[k] = Znak(lSt[k].transform, "hnZnak", sterZnak[k], C1);
                lStTxt[k] = Napis(lSt[k].transform, "hnTxt", fPod, 10f, C1,
                    TextAlignmentOptions.CaplineLeft, sterTytul[k]);
                lStTxt[k].characterSpacing = 6f;
            }
            // cgPom lets OdswiezSter dim the skip button to 0.38 alpha and disable it when
            // skipping is not allowed.
            cgPom = lSt[1].gameObject.AddComponent<CanvasGroup>();

            BudujKafelTrening();
        }

        /// <summary>
        /// Makes a skewed shape clickable: raycastTarget on, a Button with navigation mode None so
        /// keyboard or gamepad focus never lands on it, and the shared tint block. A repeating
        /// button gets its action only through UiHoldRepeat and not onClick as well, so one press
        /// never fires it by both paths.
        /// </summary>
        HudNowySkos Guzik(Transform rodzic, string nazwa, Color kolor,
                          UnityAction akcja, bool powtarzaj)
        {
            HudNowySkos g = Skos(rodzic, nazwa, kolor);
            g.raycastTarget = true;
            Button btn = g.gameObject.AddComponent<Button>();
            btn.targetGraphic = g;
            Navigation nav = btn.navigation;
            nav.mode = Navigation.Mode.None;
            btn.navigation = nav;
            btn.colors = KoloryGuzika();
            if (powtarzaj)
                g.gameObject.AddComponent<UiHoldRepeat>().action = () => akcja();
            else
                btn.onClick.AddListener(akcja);
            return g;
        }

        /// <summary>
        /// Tint multiplies the graphic colour: slightly dark at rest, full white on hover, darker
        /// when pressed, 45% alpha when disabled. Selected equals normal so a clicked button does
        /// not stay lit; the fade lasts 0.08 s.
        /// </summary>
        static ColorBlock KoloryGuzika()
        {
            ColorBlock cb = ColorBlock.defaultColorBlock;
            cb.normalColor = new Color(0.90f, 0.90f, 0.90f, 1f);
            cb.highlightedColor = Color.white;
            cb.pressedColor = new Color(0.68f, 0.68f, 0.68f, 1f);
            cb.selectedColor = cb.normalColor;
            cb.disabledColor = new Color(0.90f, 0.90f, 0.90f, 0.45f);
            cb.fadeDuration = 0.08f;
            return cb;
        }

        /// <summary>
        /// Row count for the lower list. In training it is the smallest of G.bloki, the slot count
        /// and the step count, e.g. 6, 8 and 4 give 4. In race mode or while a segment runs it is
        /// 0; otherwise the smallest of G.km, the slots and the segment count, which counts as 0
        /// when lewyStary or its list is null.
        /// </summary>
        int MaksWierszyLewa()
        {
            if (tryb == Tryb.Trening)
                return Mathf.Min(Mathf.Min(G.bloki, lWiersz.Length),
                    WorkoutRun.StepCount);
            // w wyścigu i podczas odcinka lista KILOMETRY znika
            if (tryb == Tryb.Wyscig || odcinekTrwa) return 0;
            int lacznie = lewyStary != null && lewyStary.NOdcinki != null
                ? lewyStary.NOdcinki.Count : 0;
            return Mathf.Min(Mathf.Min(G.km, lWiersz.Length), lacznie);
        }

        /// <summary>
        /// Folds the state that changes the layout into one number: segment count capped at 6, step
        /// count times 8, 4096 while skip is visible, plus SladOdcinka. Example: 3 segments, 5
        /// steps and skip visible give 3 + 40 + 4096 + SladOdcinka.
        /// </summary>
        int SladLewa()
        {
            int sl = lewyStary != null && lewyStary.NOdcinki != null
                ? Mathf.Min(lewyStary.NOdcinki.Count, 6) : 0;
            int ww = WorkoutRun.StepCount;
            return sl + ww * 8 + (PominWidac ? 4096 : 0) + SladOdcinka();
        }

        // czy w treningu można teraz pominąć krok
        bool PominWidac => tryb == Tryb.Trening && trening != null
            && trening.NPominMozna;

        // ---- geometria kolumny lewej ----

        float WysGlowy()
        {
            // g is the size class (the code tests values 0 to 3); the header is 34 tall at g 0 and
            // 1, 30 above that.
            return (g > 1 ? 30f : 34f);
        }

        float WysTrasy()
        {
            // The route bar is 52 at g 0 and 40 at g 1; 0 at larger g means it is hidden and
            // UlozLewa skips its gap.
            return (g == 0 ? 52f : (g == 1 ? 40f : 0f));
        }

        float WysStat()
        {
            return (g == 0 ? 46f : 44f);
        }

        // rodzaje wierszy statystyk (-1 = wiersz ukryty)
        void RodzajeStat(int[] r)
        {
            bool wTys = g >= 2;
            r[0] = 0;
            r[1] = tryb == Tryb.Trening ? 3 : 1;
            r[2] = wTys ? -1 : (tryb == Tryb.Trening ? 1 : 2);
        }

        float WysLiczb()
        {
            // Height of the upper part, using the same constants as UlozLewa. Example at g 0
            // outside training with three stats: 34 + (8 + 52) + 5 + 3 × 46 + 2 × 4 = 245.
            RodzajeStat(statRodzaj);
            int n = 0;
            for (int i = 0; i < 3; i++)
                if (statRodzaj[i] >= 0) n++;
            float tras = WysTrasy();
            return WysGlowy() + (tras > 0f ? 8f + tras : 0f)
                + (g <= 1 ? 5f : 8f) + n * WysStat() + (n - 1) * 4f;
        }

        // wysokość kolumny lewej przy danej liczbie wierszy
        float WysLewa(int wierszy)
        {
            // Adds the list and training parts to WysLiczb; the terms must follow UlozLewa's y
            // steps. Outside training, 4 rows give 37 (8 gap + 29 header) + 4 × 37 − 3 = 182. In
            // training at g below 2 the intensity bar and panel add 8 + 44 + 5 + 34 = 91.
            float y = WysLiczb();
            if (tryb == Tryb.Trening)
            {
                if (wierszy > 0) y += 37f + (wierszy - 1) * 37f + 44f;
                y += 8f + (g >= 2 ? 42f : 44f) + 5f + (g >= 2 ? 42f : 34f);
            }
            else if (wierszy > 0)
                y += 37f + wierszy * 37f - 3f;
            // odstęp 8 + kafel odcinka
            if (odcinekTrwa && oKont != null)
                y += 8f + WysOdcinka(oWierszy);
            return y;
        }

        // układ kolumny lewej od góry
        void UlozLewa(int wierszy)
        {
            // Stores the row count and height, then lays everything out with a running y from the
            // top; each added gap must also appear in WysLewa.
            lWierszy = wierszy;
            float ws = G.ws;
            lWysokosc = WysLewa(wierszy);
            Poloz(kLewa, Rog.LewyGorny, 0f, 0f, ws, lWysokosc);
            // lewaPoz is the rest position that OdswiezZwin offsets when the card collapses.
            lewaPoz = kLewa.anchoredPosition;
            float glowa = WysGlowy();
            float logoW = g == 0 ? 156f : (g == 1 ? 138f : 122f);
            float logoH = lLogo.sprite != null
                ? logoW * lLogo.sprite.rect.height
                  / Mathf.Max(1f, lLogo.sprite.rect.width) : 30f;
            P(lLogo, 0f, (glowa - logoH) / 2f, logoW, logoH);
            // chip obok logo, przy prawej krawędzi kolumny
            bool chipW = g <= 2;
            Widac(lChip, chipW);
            Widac(lChipTxt, chipW);
            if (chipW)
            {
                float chH = g <= 1 ? OWierszH : 24f, chPod = g <= 1 ? 15f : 9f;
                float chFz = g <= 1 ? 11.5f : 9.5f;
                Kroj(lChipTxt, chFz);
                // The label is measured, then capped so the chip with padding on both sides fits
                // beside the logo; the chip is right-aligned and centred in the header.
                float chTxt = Mathf.Min(Szer(lChipTxt), ws - logoW - OdstepKolumn - 2f * chPod);
                float chW = chTxt + 2f * chPod;
                P(lChip, ws - chW, (glowa - chH) / 2f, chW, chH);
                P(lChipTxt, ws - chW + chPod - 1f, (glowa - chH) / 2f, chTxt + 2f, chH);
            }
            float y = glowa;
            // pasek odcinka
            float tras = WysTrasy();
            Widac(lTrasa, tras > 0f);
            Widac(lTrasaN, tras > 0f);
            Widac(lTrasaK, g == 0);
            if (tras > 0f)
            {
                y += 8f;
                P(lTrasa, 0f, y, ws, tras);
                // nazwa odcinka, pod nią kilometry (tylko g == 0)
                if (g == 0)
                {
                    P(lTrasaN, 20f, y + 9f, ws - 38f, 18f);
                    P(lTrasaK, 20f, y + 30f, ws - 42f, 14f);
                }
                else
                    P(lTrasaN, 20f, y + 3f, ws - 38f, tras - 3f);
                y += tras;
            }
            y += g <= 1 ? 5f : 8f;
            RodzajeStat(statRodzaj);
            float statH = WysStat();
            // Per-size offsets: podPx is where the label and number start, icoPx the right margin,
            // valPx the number font size.
            float podPx = g == 0 ? 30f : (g == 1 ? OWierszH : 26f);
            float icoPx = g <= 1 ? 18f : 14f;
            float valPx = g == 0 ? 27f : (g == 1 ? OWierszH : (g == 2 ? 29f : 27f));
            float podFz = g == 0 ? 11.5f : (g == 1 ? 10.5f : 9.5f);
            for (int i = 0; i < 3; i++)
            {
                Stat s = lStat[i];
                int rod = statRodzaj[i];
                Widac(s.rt, rod >= 0);
                if (rod < 0) continue;
                P(s.rt, 0f, y, ws, statH);
                P(s.belka, 7.66744f, g == 0 ? 11f : 10f, 9.66512f, 24f);
                string nazwa = PodpisStat(rod);
                Ustaw(s.pod, nazwa);
                Ustaw(s.jd, rod == 1 ? "km"
                    : rod == 2 ? "m"
                    : "");
                Widac(s.jd, rod == 1 || rod == 2);
                KrojStaly(s.licz, valPx);
                bool bezPod = nazwa.Length == 0;
                Widac(s.pod, !bezPod);
                // The number row sits on a baseline at half the row height plus LiniaLicz times
                // the font size.
                float baz = statH / 2f + LiniaLicz * valPx;
                if (bezPod)
                    s.rz.Pole(podPx, ws - icoPx, baz, 1);
                else
                {
                    s.rz.Pole(podPx, ws - icoPx, baz, 2);
                    // rezerwa na liczbę z jednostką po prawej
                    float rezS = rod == 0 || rod == 3 ? 3.9f * valPx
                        : rod == 1 ? 3.5f * valPx + OWierszH
                        : 2.6f * valPx + 20f;
                    Kroj(s.pod, podFz);
                    P(s.pod, podPx, 0f, Mathf.Max(40f, ws - podPx - icoPx - rezS - 8f), statH);
                }
                // The progress track shows for kind 1 outside training and for kind 3.
                bool trasa = (rod == 1 && tryb != Tryb.Trening) || rod == 3;
                Widac(s.tor, trasa);
                Widac(s.postep, trasa);
                P(s.tor, 17f, statH - 4f, ws - 34f, 4f);
                P(s.postep, 17f, statH - 4f, ws - 34f, 4f);
                // Clearing zr makes the value-zone lookup run again for the new layout.
                s.zr = null;  // układ nowy — strefa wartości przeliczy się
                y += statH + 4f;
            }
            // Removes the 4-unit gap added after the last stat row.
            y -= 4f;
            lDol = y;
            // -1 marks every stored stat value as stale so the next refresh rewrites all three.
            for (int i = 0; i < 3; i++) statWart[i] = -1f;
            bool treningT = tryb == Tryb.Trening;
            // nagłówek sekcji tylko przy wierszach
            bool odcinki = wierszy > 0;
            Widac(lSek, odcinki);
            if (odcinki)
            {
                y += 8f;
                P(lSek, 0f, y, ws, 26f);
                P(lSekZnak, OdstepKolumn, 10f, 19.16628f, 6f);
                P(lSekTxt, 39f, 0f, ws * 0.5f, 26f);
                Ustaw(lSekTxt, treningT ? "BLOKI" : "KILOMETRY");
                bool prawy = treningT || g == 0;
                Widac(lSekPrawy, prawy);
                P(lSekPrawy, ws * 0.45f, 0f, ws * 0.55f - 14f, 26f);
                if (!treningT)
                    Ustaw(lSekPrawy, bieg ? "tempo" : "prędkość i moc");
                y += 29f;
            }
            float wiersz = g <= 1 ? 17.5f : (g == 2 ? 16f : 15.5f);
            for (int i = 0; i < lWiersz.Length; i++)
            {
                Wiersz w = lWiersz[i];
                bool widoczny = i < wierszy;
                // ostatni wiersz nie jest chowany, dopóki trwa chwilaT
                if (i == lWiersz.Length - 1 && chwilaT >= 0f && !widoczny)
                    continue;
                Widac(w.rt, widoczny);
                // In training, rows only get their visibility here; RysujBloki positions them.
                if (!widoczny || treningT) continue;
                P(w.rt, 0f, y, ws, 34f);
                UlozWierszKm(w, wiersz);
                y += 37f;
            }
            // Drops the trailing 3 of the last 37-unit step, as WysLewa does.
            if (!treningT && wierszy > 0) y -= 3f;
            // Resetting these caches makes the next refresh redraw the rows and blocks.
            zrOdcinki = -1; zrBlok = -2;
            if (treningT) y = RysujBloki(y, true);
            Widac(lInt, treningT);
            Widac(lSter, treningT);
            if (treningT)
            {
                y += 8f;
                bool wTys = g >= 2;
                // pasek intensywności: guziki −/+ po bokach, pole pośrodku
                float piH = wTys ? 42f : 44f;
                float piGw = g <= 1 ? 46f : (g == 2 ? 40f : 36f);
                float piMt = wTys ? 5f : 6f;
                P(lInt, 0f, y, ws, piH);
                P(lIntMinus, 0f, 0f, piGw, piH);
                P(lIntMinusTxt, 0f, 0f, piGw, piH);
                P(lIntPlus, ws - piGw, 0f, piGw, piH);
                P(lIntPlusTxt, 0f, 0f, piGw, piH);
                float piX = piGw + piMt;
                // The field fills the space between the two buttons and their gaps; e.g. ws 300 at
                // g 0 gives 300 − 2 × (46 + 6) = 196.
                float piW = ws - 2f * (piGw + piMt);
                P(lIntPole, piX, 0f, piW, piH);
                Widac(lIntPod, !wTys);
                KrojStaly(lIntWart, g == 3 ? 19f : 21f);
                // From g 2 up the caption is hidden and the value is centred across the field.
                if (!wTys)
                {
                    P(lIntPod, piX + 18f, 0f, piW - 18f - 16f - 70f, piH);
                    lIntWart.alignment = TextAlignmentOptions.CaplineRight;
                    P(lIntWart, piX + piW - 16f - 90f, 0f, 90f, piH);
                }
                else
                {
                    lIntWart.alignment = TextAlignmentOptions.Capline;
                    P(lIntWart, piX + 8f, 0f, piW - 16f, piH);
                }
                y += piH + 5f;
                UlozSter(ws, y);
                y += lStH;
                // Clearing these caches makes OdswiezSter and the intensity refresh write their
                // texts again after layout.
                zrIntens = -1; zrErg = null;
            }
            // kafel odcinka
            if (oKont != null)
            {
                // 8 below the rest, matching WysLewa's 8 + WysOdcinka term; otherwise the tile is
                // hidden.
                if (odcinekTrwa)
                    UlozOdcinek(y + 8f);
                else
                    Widac(oKont, false);
            }
            // Content is filled in after layout, so texts use the sizes just set.
            OdswiezLewa();
        }

        // ---------------- panel sterowania (ERG / POMIŃ / ZWIŃ) ----------------

        void UlozSter(float ws, float y)
        {
            bool wTys = g >= 2;
            // Running has no ERG button, so skip and collapse split the width into halves with one
            // gap. With three buttons each base width is (ws − 10) / 3.3, e.g. 87.9 for ws 300,
            // and ERG gets piW times PrzezrDomyslna.
            bool dwa = !bieg;   // przy biegu bez guzika ERG
            float piH = wTys ? 42f : 34f;
            float piMt = 5f;
            float piW = (ws - piMt * (dwa ? 2 : 1))
                / (dwa ? 3.3f : 2f);
            float piX = 0f;
            Widac(lSt[0], dwa);
            P(lSter, 0f, y, ws, piH);
            lStH = piH;
            // lStKol picks the stacked icon-over-title layout from g 2 up.
            lStKol = wTys;
            for (int k = 0; k < 3; k++)
            {
                if (k == 0 && !dwa) continue;
                float bkSzer = k == 0 ? piW * PrzezrDomyslna : piW;
                P(lSt[k], piX, 0f, bkSzer, piH);
                StrefaDotyku(lSt[k], 2f, 6f);
                // The width is kept so UlozSterGuzik can re-run alone when the ERG title changes.
                lStW[k] = bkSzer;
                piX += bkSzer + piMt;
                UlozSterGuzik(k);
            }
        }

        // znak i tytuł guzika: w kolumnie (znak nad tytułem) albo w poziomie
        void UlozSterGuzik(int i)
        {
            TextMeshProUGUI txt = lStTxt[i];
            Image znak = lStZnak[i];
            float szer = lStW[i];
            float wys = lStH;
            float fz = lStKol ? 8.5f : 10f;
            txt.characterSpacing = (lStKol ? 5f : 6f);
            // Stacked: the 15-unit icon, a 4 gap and the text are centred vertically as one block;
            // e.g. height 42 with font 8.5 puts the icon 7.25 from the top.
            if (lStKol)
            {
                // guzik w kolumnie — znak dokładnie na środku nad tytułem
                float zgora = (wys - (19f + fz)) / 2f;
                P(znak, (szer - 15f) / 2f, zgora, 15f, 15f);
                txt.alignment = TextAlignmentOptions.Capline;
                Kroj(txt, fz);
                P(txt, 2f, zgora + 15f + 4f + fz / 2f - 7f,
                    szer - 4f, 14f);
                return;
            }
            // poziom: strzałka+nazwa WYŚRODKOWANE (nie przyklejone do lewej)
            KrojStaly(txt, fz);
            float twW = Szer(txt);
            // If icon and gap (22) plus text overflow the inner width, the font shrinks in
            // proportion, not below 0.6 of its size; e.g. room for 80% of the text gives 0.8 × fz,
            // then the text is measured again.
            if (22f + twW > szer - OdstepKolumn - 10f && twW > 1f)
            {
                KrojStaly(txt, fz * Mathf.Max(0.6f,
                    (szer - OdstepKolumn - 10f - 22f) / twW));
                twW = Szer(txt);
            }
            // Centres icon and title together in the space between the OdstepKolumn left margin
            // and a 10-unit right margin, never starting left of that margin.
            float x0 = OdstepKolumn + Mathf.Max(0f,
                (szer - OdstepKolumn - 10f - (22f + twW)) / 2f);
            P(znak, x0, (wys - 15f) / 2f, 15f, 15f);
            txt.alignment = TextAlignmentOptions.CaplineLeft;
            P(txt, x0 + 15f + 7f, 0f, twW + 4f, wys);
        }

        /// <summary>
        /// Does nothing while the panel is hidden or there is no training. The ERG title is WOLNY
        /// when NWolny is set, and ERG WŁ. only when ERG is both on and allowed.
        /// </summary>
        void OdswiezSter()
        {
            if (lSter == null || trening == null
                || !lSter.gameObject.activeInHierarchy) return;
            bool erg = trening.NErgOn && trening.NErgMozna;
            string txt = trening.NWolny ? "WOLNY" : erg ? "ERG WŁ." : "ERG WYŁ.";
            // Colours and layout change only when the title differs from the cached zrErg, which
            // UlozLewa clears.
            if (txt != zrErg)
            {
                zrErg = txt;
                Ustaw(lStTxt[0], txt);
                Kolor(lSt[0], erg ? Nieb : SterTlo);
                Kolor(lStTxt[0], erg ? Color.white : C1);
                Kolor(lStZnak[0], erg ? Color.white : C1);
                // In the row layout the title width affects the centring, so the ERG button is
                // laid out again.
                if (lStW[0] > 0f) UlozSterGuzik(0);  // poziom: szerokość tytułu zmienia się z ERG
            }
            bool mozna = trening.NPominMozna;
            float al = mozna ? 1f : 0.38f;
            // Alpha and interactable are written only when the target alpha changes.
            if (Mathf.Abs(cgPom.alpha - al) > 0.001f)
            {
                cgPom.alpha = al;
                cgPom.interactable = mozna;
            }
        }

        // ---- guzik KARTA TRENINGU POWRÓT (tryb TRENING) ----

        void BudujKafelTrening()
        {
            // kafel TRENING — rozwija zwiniętą kartę
            kTrKafel = Kontener("hnTrening", true);
            kTrKafelTresc = Obiekt("hnTresc", kTrKafel);
            cgTrKafel = kTrKafelTresc.gameObject.AddComponent<CanvasGroup>();
            // The whole tile background is the button, and it expands the card.
            lKafelTlo = Guzik(kTrKafelTresc, "hnTlo", Nieb, () => UstawZwin(false), false);
            Rozciagnij(lKafelTlo.transform as RectTransform);
            lKafelTxt = Napis(kTrKafelTresc, "hnTxt", fPod, 11.5f, Color.white,
                TextAlignmentOptions.BaselineLeft, "TRENING");
            lKafelTxt.characterSpacing = 6f;
            lKafelZnak = Znak(kTrKafelTresc, "hnZnak", "prawo@3.2", Color.white);
            rzKafel = NowyRzad()
                .Napis(lKafelTxt, 0f)
                .Znak(lKafelZnak, 15f, 15f, 4.347f, 8f);
            kTrKafel.gameObject.SetActive(false);
        }

        // zwinięcie / rozwinięcie karty treningu
        void UstawZwin(bool zwin)
        {
            // Repeating the current state does nothing. Collapsing records kafelT0 to start the
            // tile's slide-in, or -1 with effects off to show it at once. slad = -1 invalidates
            // the stored fingerprint.
            if (kartaZwinieta == zwin) return;
            kartaZwinieta = zwin;
            if (zwin)
                kafelT0 = Efekty ? Time.unscaledTime : -1f;
            ZapiszStan();
            slad = -1;
            // Collapsing shows a hint for 2.6 s; expanding fades the same hint away.
            if (zwin) hud.Dymek("KARTA TRENINGU ZWINIĘTA · WRACA Z KAFLA TRENING", 2.6f);
            else hud.DymekZgas("KARTA TRENINGU ZWINIĘTA · WRACA Z KAFLA TRENING");
            Debug.Log("[hud2] karta treningu "
                + (zwin ? "zwinięta przez gracza" : "rozwinięta"));
        }

        void OdswiezZwin()
        {
            if (kLewa == null) return;
            // The target is collapsed only in training, so outside it the column returns without
            // clearing kartaZwinieta.
            int cel = kartaZwinieta && tryb == Tryb.Trening ? 1 : 0;
            if (cel != zwinCel)
            {
                // A new target restarts the animation from the current fraction; with effects off
                // zwinF jumps straight to it.
                zwinF0 = zwinF;
                zwinCel = cel;
                zwinT0 = Efekty ? Time.unscaledTime : -1f;
                if (!Efekty) zwinF = cel;
            }
            if (zwinT0 >= 0f)
            {
                float u = Mathf.Clamp01((Time.unscaledTime - zwinT0) / 0.28f);
                // 0.28 s eased through Bez; at the end the timer stops and the fraction snaps to
                // the target.
                zwinF = Mathf.Lerp(zwinF0, zwinCel, Bez(0.30f, 0.80f, 0.30f, 1f, u));
                if (u >= 1f) { zwinT0 = -1f; zwinF = zwinCel; }
            }
            // kolumna lewa odjeżdża w lewo
            Vector2 lewaCel = lewaPoz + new Vector2(-44.444447f * zwinF, 0f);
            if ((kLewa.anchoredPosition - lewaCel).sqrMagnitude > 0.0001f)
                kLewa.anchoredPosition = lewaCel;
            if (cgLewa != null)
            {
                // Clicks follow the target, not the fraction, so they are blocked as soon as
                // collapsing starts.
                bool klik = zwinCel == 0;
                if (cgLewa.blocksRaycasts != klik)
                {
                    cgLewa.blocksRaycasts = klik;
                    cgLewa.interactable = klik;
                }
            }
            bool kafel = zwinCel == 1;
            Widac(kTrKafel, kafel);
            if (!kafel) return;
            bool wTys = g >= 2;
            float kH = wTys ? 32f : 34f;
            float kL = wTys ? 13f : 16f;
            float kP = wTys ? 15f : 18f;
            float kFz = wTys ? 10.5f : 11.5f;
            KrojStaly(lKafelTxt, kFz);
            // Tile width: left padding, measured text, 8 gap, 15 icon, right padding.
            float kW = kL + Szer(lKafelTxt) + 8f + 15f + kP;
            PolozAbs(kTrKafel, ml, mt, kW, kH, k);
            // wjazd treści kafla z lewej
            float wjazd = kafelT0 >= 0f
                ? Bez(0.2f, 0.9f, 0.2f, 1f,
                    Mathf.Clamp01((Time.unscaledTime - kafelT0) / LiniaLicz))
                : 1f;
            if (wjazd >= 1f) kafelT0 = -1f;
            // The content starts 60 units to the left, divided by k floored at 0.1, and reaches 0
            // as wjazd reaches 1.
            Vector2 tresc = new Vector2(-60f * (1f - wjazd) / Mathf.Max(0.1f, k), 0f);
            // The content rect is rewritten only when its position or width differs.
            if ((kTrKafelTresc.anchoredPosition - tresc).sqrMagnitude > 0.0001f
                || kTrKafelTresc.sizeDelta.x != kW)
            {
                Vector2 rog = new Vector2(0f, 1f);
                kTrKafelTresc.pivot = rog;
                kTrKafelTresc.anchorMax = rog;
                kTrKafelTresc.anchorMin = rog;
                kTrKafelTresc.sizeDelta = new Vector2(kW, kH);
                kTrKafelTresc.anchoredPosition = tresc;
            }
            rzKafel.Pole(kL, kW - kP, kH / 2f + 0.378f * kFz, 0);
            // Content alpha follows wjazd, so it fades in as it slides.
            if (Mathf.Abs(cgTrKafel.alpha - wjazd) > 0.001f)
                cgTrKafel.alpha = wjazd;
        }
    }
}
