/*
 * Drives a rider list on the HUD, builds the phone and gear blocks, and saves and loads HUD layout
 * state in PlayerPrefs. OdswiezListe rebuilds list rows only when the list's version number
 * changes, reusing pooled Zaw rows matched by key. On every frame it animates the promotion tile,
 * the row slides, the flashes and, through PrzewinImie, name scrolling. StylZaw re-lays a row only
 * when its packed style code changes, and a negative przNadmiar, set by either method, makes
 * PrzewinImie measure the name again. WczytajStan and ZapiszStan use per-format keys from
 * KluczStanu, and in trial mode neither touches saved values.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace GarvoRia
{
    public partial class HudNowy : MonoBehaviour
    {
        /// <summary>Lista zawodników: wiersze z danych systemu, kafelek awansu w wyścigu i płynny zjazd wierszy.
        /// Rezerwa: liczba wierszy, która padła raz, trzyma się 60 s.</summary>
        private void OdswiezListe()
        {
            // Without the list or its container nothing runs, not even the row-count tracking
            // below.
            if (lista == null || kLista == null) return;
            int nIle = lista.NIle;
            // rezerwa rises at once to the current count, capped at 8, and only falls after 60 s
            // of unscaled time with a lower count. Example: rezerwa 5 and the count drops to 3, so
            // it stays 5 for 60 s and then becomes 3. A count of 10 gives 8.
            if (nIle >= rezerwa) { if (nIle > rezerwa) rezerwa = Mathf.Min(nIle, 8); rezerwaT = Time.unscaledTime; }
            else if (Time.unscaledTime - rezerwaT > 60f) { rezerwa = Mathf.Max(1, nIle); rezerwaT = Time.unscaledTime; }

            // A hidden list still updates rezerwa above but skips row updates and animations.
            if (!kLista.gameObject.activeSelf) return;
            bool wy = tryb == Tryb.Wyscig;
            bool dwa = ListaDwaWiersze;
            // A negative zrLista means no rebuild has happened yet, so the title is set on the
            // first pass even if the mode is unchanged.
            if (wy != wyscigLista || zrLista < 0)
            {
                wyscigLista = wy;
                Ustaw(pListaTyt, wy ? "W FALI" : "W POBLIŻU");
            }
            // Rows are rebuilt only when NWersja changes. The tile, slide and flash sections below
            // run on every call.
            if (lista.NWersja != zrLista)
            {
                zrLista = lista.NWersja;
                // Clearing uzyty lets each pooled row be claimed at most once during this rebuild.
                for (int i = 0; i < pZaw.Count; i++) pZaw[i].uzyty = false;
                int nasz = -1; string zaM = null;
                int max = Mathf.Min(nIle, pWierszy);
                int oczekujacy = -1;
                // First pass: find the index of the first entry whose seventh out value is true.
                // That index anchors the race position numbers below.
                for (int i = 0; i < max && oczekujacy < 0; i++)
                { lista.NWpis(i, out _, out _, out _, out _, out _, out bool jaP, out _, out _); if (jaP) oczekujacy = i; }
                for (int i = 0; i < max; i++)
                {
                    lista.NWpis(i, out string imie, out float odlM, out float wkg, out float cda, out float dep, out bool ja, out bool on, out float pwr);
                    // The "*" prefix keeps the player's own row from matching another rider's row
                    // with the same name.
                    string klucz = (ja ? "*" : "") + imie;
                    Zaw z = null;
                    // Reusing the row with the same key keeps its current y, so the row slides to
                    // its new slot instead of jumping.
                    for (int k = 0; k < pZaw.Count; k++) if (!pZaw[k].uzyty && pZaw[k].klucz == klucz) { z = pZaw[k]; break; }
                    bool nowy = z == null;
                    // A new key takes a hidden free row or a freshly created one. styl = -1 forces
                    // StylZaw to lay it out fully.
                    if (nowy) { for (int k = 0; k < pZaw.Count; k++) if (!pZaw[k].uzyty && !pZaw[k].rt.gameObject.activeSelf) { z = pZaw[k]; break; } if (z == null) z = NowyZaw(); z.klucz = klucz; z.styl = -1; }
                    z.uzyty = true;
                    z.nr = i; z.ja = ja;
                    // Each list index sits 37 units below the previous one, starting at pListaY0.
                    z.yCel = pListaY0 + i * 37f;
                    // New or reactivated rows snap to their slot. Rows that were already visible
                    // glide there in the slide section.
                    if (nowy || !z.rt.gameObject.activeSelf) z.y = z.yCel;
                    Widac(z.rt, true);
                    StylZaw(z);
                    string imieN = ja ? Jezyk.T("TY") : imie;
                    // In race mode with an anchor row, the badge shows a position number. Example:
                    // NMiejsce 5 with the anchor at index 2 gives 3 on row 0 and 7 on row 4.
                    // Otherwise it shows the uppercased first letter of the name, or nothing for
                    // an empty name.
                    string lit = wy && oczekujacy >= 0 ? (lista.NMiejsce + i - oczekujacy).ToString()
                                 : string.IsNullOrEmpty(imie) ? "" : imie.Substring(0, 1).ToUpperInvariant();
                    // Cached strings limit text writes to real changes. A changed name sets
                    // przNadmiar to -1 so PrzewinImie measures it again.
                    if (imieN != z.zrImie) { z.zrImie = imieN; Ustaw(z.imie, imieN); z.przNadmiar = -1; }
                    if (lit != z.zrZnak) { z.zrZnak = lit; Ustaw(z.litera, lit); }
                    // The first value column shows Tempo(pwr) when on is true or NBieg is set, and
                    // the formatted wkg otherwise.
                    string wartosc = on || lista.NBieg ? HudV3Controller.Tempo(pwr) : L(wkg, "0.0");
                    if (wartosc != z.zrWkg) { z.zrWkg = wartosc; Ustaw(z.wkg, Cy(wartosc)); }
                    // The second column is empty under NBieg and shows a dash when on is true or
                    // cda is not positive.
                    if (lista.NBieg) wartosc = "";
                    else if (on) wartosc = "—";
                    else wartosc = cda > 0f ? L(cda, "0.00") : "—";
                    // English mode turns decimal commas into points.
                    if (wartosc != z.zrCda) { z.zrCda = wartosc; Ustaw(z.cda, Jezyk.En ? wartosc.Replace(',', '.') : wartosc); }
                    float moduly = Mathf.Abs(odlM);
                    // The own row shows no gap. Zero and negative gaps get "−". Example: 1530 m
                    // gives "+1.5 km" (one decimal), and -240 gives "−240 m".
                    wartosc = ja ? "" : (odlM > 0f ? "+" : "−") + (moduly >= 1000f ? L(moduly / 1000f, "0.0") + " km" : Mathf.RoundToInt(moduly) + " m");
                    if (wartosc != z.zrOdst) { z.zrOdst = wartosc; Ustaw(z.odst, Jezyk.En ? wartosc.Replace(',', '.') : wartosc); }
                    Kolor(z.odst, ja ? Alfa(G9, 0.78f) : odlM > 0f ? Color.white : C2);
                    // dep is shown in kilometres with one decimal. The two-line layout appends a
                    // smaller "km" unit.
                    wartosc = L(dep / 1000f, "0.0");
                    if (Jezyk.En) wartosc = wartosc.Replace(',', '.');
                    if (dwa) wartosc += "<space=2><size=9.5>km</size>";
                    if (wartosc != z.zrKm) { z.zrKm = wartosc; Ustaw(z.km, wartosc); }
                    // nasz records the own row's index, and zaM records the key of the first row
                    // after it.
                    if (ja) nasz = i; else if (nasz >= 0 && zaM == null) zaM = klucz;
                }
                // Unclaimed rows are hidden and their keys cleared, so a stale key can never match
                // on the next rebuild.
                for (int i = 0; i < pZaw.Count; i++) if (!pZaw[i].uzyty) { Widac(pZaw[i].rt, false); pZaw[i].klucz = null; }
                // Mignięcie, gdy wyprzedzę zawodnika — mój wiersz i wiersz tego, kto jedzie teraz za mną.
                if (Efekty && mojeMiejsce > 0 && nasz >= 0 && nasz < mojeMiejsce && zaM != null && zaM != zaMna)
                {
                    // This fires only when the previous own index was above zero and is now
                    // smaller, and a different rider now follows. The own row and that rider's row
                    // then both flash.
                    for (int i = 0; i < pZaw.Count; i++) if (pZaw[i].uzyty && (pZaw[i].ja || pZaw[i].klucz == zaM)) pZaw[i].blyskT = Time.unscaledTime;
                }
                // These values feed the comparison on the next rebuild. nasz stays -1 when no own
                // row was found.
                mojeMiejsce = nasz; zaMna = zaM;
                // Awans: w wyścigu numer mojego miejsca spadł — kafelek przejeżdża przez mój wiersz.
                if (wy)
                {
                    // zrMiejsce is -1 outside race mode, so the first race rebuild only stores the
                    // number. Example: from 7 to 5 shows the tile for place 5.
                    int nrM = lista.NMiejsce;
                    if (Efekty && zrMiejsce > 0 && nrM < zrMiejsce && nasz >= 0)
                    {
                        awansT = Time.unscaledTime;
                        Ustaw(pAwansTxt, string.Format(Jezyk.T("AWANS NA {0}. MIEJSCE"), nrM));
                    }
                    zrMiejsce = nrM;
                }
                else zrMiejsce = -1;
            }
            // ---------------------------------------------------------- kafelek awansu
            if (awansT >= 0f)
            {
                // The tile lives 2.6 s from awansT and disappears early if the own row is gone.
                float t = Time.unscaledTime - awansT;
                Zaw mojWier = null;
                for (int i = 0; i < pZaw.Count; i++) if (pZaw[i].uzyty && pZaw[i].ja) { mojWier = pZaw[i]; break; }
                if (t > 2.6f || mojWier == null) { awansT = -1f; Widac(pAwans, false); }
                else
                {
                    Widac(pAwans, true);
                    pAwans.SetAsLastSibling();                 // nad wierszami, nie pod kurtyną listy
                    P(pAwans, 0f, mojWier.y, G.ws, 34f);
                    // kier falls from 1 to 0 during the first 0.3 s and rises again during the
                    // last 0.3 s. The background offset is 34·kier², so t = 0.15 or t = 2.45 gives
                    // kier 0.5 and an offset of 8.5.
                    float kier = t < 0.3f ? 1f - t / 0.3f : t > 2.3f ? (t - 2.3f) / 0.3f : 0f;
                    P(pAwansTlo, 0f, 34f * kier * kier, G.ws, 34f);
                    Kroj(pAwansTxt, 11.5f);
                    P(pAwansTxt, 18f, 0f, G.ws - 36f, 34f);
                }
            }
            // ---------------------------------------------------------- płynny zjazd wierszy
            float gs = G.ws;
            // Frame-rate independent easing: each frame closes a fraction 1 − e^(−9·dt) of the
            // gap, about 14% at 60 fps. Without Efekty rows snap to their slot.
            for (int i = 0; i < pZaw.Count; i++)
            {
                Zaw z = pZaw[i];
                if (z.rt.gameObject.activeSelf)
                {
                    // Lerp asymptotyczny nie dochodzi do celu nigdy — blisko celu wiersz staje twardo.
                    if (Mathf.Abs(z.y - z.yCel) > 0.05f) z.y = Efekty ? Mathf.Lerp(z.y, z.yCel, 1f - Mathf.Exp(-9f * Time.unscaledDeltaTime)) : z.yCel;
                    else z.y = z.yCel;
                    // y grows downward in list terms, so the anchored position uses −y.
                    Vector2 poz = new Vector2(0f, -z.y);
                    // The position is written only when it moved by more than 0.01 units.
                    if ((z.rt.anchoredPosition - poz).sqrMagnitude > 0.0001f) z.rt.anchoredPosition = poz;
                    PrzewinImie(z);
                    if (z.blyskT >= 0f)
                    {
                        // The flash runs 0.7 s, sweeping left to right across the row, then hides
                        // and resets blyskT to -1.
                        float p = (Time.unscaledTime - z.blyskT) / 0.7f;
                        if (p >= 1f) { z.blyskT = -1f; Widac(z.blysk, false); }
                        else { Widac(z.blysk, true); P(z.blysk, Mathf.Lerp(-0.4f * gs, 1f * gs, p), 0f, CzasKafla * gs, 34f); }
                    }
                }
            }
        }

        /// <summary>Imię, które nie mieści się w polu: najpierw mniejszy krój (do 85%), potem przewijanie
        /// tam i z powrotem z postojem 1,1 s na końcach.</summary>
        private void PrzewinImie(Zaw z)
        {
            // Rows without a name clip or name text are never measured or scrolled.
            if (z.imieKlip == null || z.imie == null) return;
            RectTransform rt = z.imie.rectTransform;
            // A negative przNadmiar is a request to measure the name again. OdswiezListe sets it
            // on a name change, and StylZaw sets it on a layout change.
            if (z.przNadmiar < 0f)
            {
                float pole = z.imieKlip.rect.width;
                z.imie.fontSize = z.przKroj;
                // Measuring at width 9999 keeps the text on one line, so x is its full width.
                float szer = z.imie.GetPreferredValues(z.imie.text, 9999f, 34f).x;
                if (szer > pole && szer > 1f)
                {
                    // The font shrinks in proportion to fit, but never below 85%. Example: field
                    // 100, text 130 at size 14 gives 14·100/130 ≈ 10.8, so 11.9 is used instead.
                    z.imie.fontSize = Mathf.Max(z.przKroj * 0.85f, z.przKroj * pole / szer);
                    szer = z.imie.GetPreferredValues(z.imie.text, 9999f, 34f).x;
                }
                // The overflow includes a 4-unit margin. In the example, a width of about 110.5
                // gives 14.5.
                z.przNadmiar = Mathf.Max(0f, szer + 4f - pole);
                z.przX = 0f;
                z.przKier = -1;
                z.przCzekaj = 1.1f;
                UstawX(rt, 0f);
            }
            // An overflow of 0.5 units or less does not scroll. Without Efekty the name stays at x
            // = 0.
            if (z.przNadmiar <= 0.5f || !Efekty) return;
            float dt = Time.unscaledDeltaTime;
            // przCzekaj holds the 1.1 s pause at each end before movement resumes.
            if (z.przCzekaj > 0f) { z.przCzekaj -= dt; return; }
            // The name moves at 26 units per second, starting leftward. A 14.5 overflow takes
            // about 0.56 s each way.
            z.przX += z.przKier * 26f * dt;
            // At either end the position is clamped, the direction reversed and the pause
            // restarted.
            if (z.przX <= -z.przNadmiar)
            {
                z.przX = -z.przNadmiar;
                z.przKier = 1;
                z.przCzekaj = 1.1f;
                if (HudNowyProba.Aktywna)
                    Debug.Log("[hud2] próba: imię przewinięte do końca: " + z.imie.text + ", nadmiar " + z.przNadmiar.ToString("F0") + " j.");
            }
            else if (z.przX >= 0f)
            {
                z.przX = 0f;
                z.przKier = -1;
                z.przCzekaj = 1.1f;
            }
            UstawX(rt, z.przX);
        }

        /// <summary>
        /// Changes x only and keeps y. A write happens only for a shift over 0.01 units.
        /// </summary>
        private static void UstawX(RectTransform rt, float x)
        {
            Vector2 poz = rt.anchoredPosition;
            if (Mathf.Abs(poz.x - x) > 0.01f) rt.anchoredPosition = new Vector2(x, poz.y);
        }

        /// <summary>Układ i kolory wiersza zawodnika — liczone tylko przy zmianie stylu.</summary>
        private void StylZaw(Zaw z)
        {
            bool dwa = ListaDwaWiersze;
            // Packs g, own row, bieg and dwa into one code. Example: g = 1, own row, not bieg,
            // two-line: 2 + 1 + 16 = 19. An equal code skips all layout work.
            int styl = g * 2 + (z.ja ? 1 : 0) + (bieg ? 8 : 0) + (dwa ? 16 : 0);
            if (styl == z.styl) return;
            z.styl = styl;
            float ws = G.ws;
            P(z.rt, 0f, z.y, ws, 34f);
            // Layouts with g up to 1 get their own badge offset, right margin and gap. Larger
            // values share the others.
            float xOdz = g <= 1 ? OdstepKolumn : 9f;
            float prawy = ws - (g <= 1 ? 14f : OdstepKolumn);
            float przerwa = g <= 1 ? 8f : 6f;
            float krojImie = g == 0 ? 13f : g == 1 ? 14f : 15f;
            float krojOdst = g == 0 ? 13f : g == 1 ? 14f : 15.5f;
            P(z.odznaka, xOdz, 6f, 22f, 22f);
            P(z.litera, xOdz, 6f, 22f, 22f);
            float xImie = xOdz + 22f + przerwa;
            // The cda column appears only at g = 0 outside bieg. The km column appears at g = 0 or
            // in the two-line layout.
            Widac(z.cda, g == 0 && !bieg);
            Widac(z.km, g == 0 || dwa);
            Widac(z.wkg, g <= 1);
            KrojStaly(z.odst, krojOdst);
            z.odst.alignment = dwa ? TextAlignmentOptions.BaselineRight : TextAlignmentOptions.CaplineRight;
            z.km.alignment = dwa ? TextAlignmentOptions.BaselineRight : TextAlignmentOptions.CaplineRight;
            float lewyDanych;
            // At g = 0, the columns line up from the right edge: km 40, gap 66, cda 44, wkg 50,
            // which is 200 units in total.
            if (g == 0)
            {
                KrojStaly(z.km, 11.5f);
                P(z.km, prawy - 40f, 0f, 40f, 34f);
                P(z.odst, prawy - 106f, 0f, 66f, 34f);
                P(z.cda, prawy - 150f, 0f, 44f, 34f);
                P(z.wkg, prawy - 200f, 0f, 50f, 34f);
                lewyDanych = prawy - 200f;
            }
            else if (g == 1)
            {
                P(z.odst, prawy - 70f, 0f, 70f, 34f);
                P(z.wkg, prawy - 124f, 0f, 54f, 34f);
                lewyDanych = prawy - 124f;
            }
            else if (dwa)
            {
                // In the two-line layout, gap and km stack in the same right column. Each box is
                // twice its font size tall, so the text baselines sit at fixed heights.
                P(z.odst, prawy - 78f, 14.55f - krojOdst, 78f, krojOdst * 2f);
                float krojKm = z.ja ? 12.5f : 11f;
                float yKm = z.ja ? 21.48f : 28.95f;
                KrojStaly(z.km, krojKm);
                P(z.km, prawy - 78f, yKm - krojKm, 78f, krojKm * 2f);
                lewyDanych = prawy - 78f;
            }
            else
            {
                P(z.odst, prawy - 78f, 0f, 78f, 34f);
                lewyDanych = prawy - 78f;
            }
            // The name field takes whatever is left between the badge and the first data column,
            // minus 4 units.
            float poleImie = lewyDanych - xImie - 4f;
            P(z.imieKlip, xImie, 0f, poleImie, 34f);
            z.imie.enableAutoSizing = false;
            z.imie.textWrappingMode = TextWrappingModes.NoWrap;
            z.imie.overflowMode = TextOverflowModes.Overflow;
            // A new field width or font size, or a pending request, resets the name size and
            // measurement. Otherwise the scroll state carries on.
            if (Mathf.Abs(z.przPole - poleImie) > 0.01f || Mathf.Abs(z.przKroj - krojImie) > 0.01f || z.przNadmiar < 0f)
            {
                z.przPole = poleImie;
                z.przKroj = krojImie;
                z.przNadmiar = -1f;
                z.imie.fontSize = krojImie;
                P(z.imie, 0f, 0f, poleImie, 34f);
            }
            Color ciemny = Alfa(G9, 0.78f);
            // The own row uses Lim for its background and dark G9 text, while the other rows use
            // the panel colors.
            z.tlo.UstawKolory(z.ja ? Lim : Pan3A, z.ja ? Lim : Pan3B);
            Kolor(z.odznaka, z.ja ? G9 : Hex(0x22346Au, 1f));
            Kolor(z.litera, z.ja ? Lim : Color.white);
            Kolor(z.imie, z.ja ? G9 : Color.white);
            Kolor(z.wkg, z.ja ? G9 : Tx);
            Kolor(z.cda, z.ja ? ciemny : C2);
            Kolor(z.km, z.ja ? ciemny : C2);
        }

        /// <summary>
        /// Only stores the latest values and sets jestTelemetria.
        /// </summary>
        internal void PrzejscieTelemetria(float moc, float v, float hr, float kad)
        {
            jestTelemetria = true;
            ostMoc = moc;
            ostV = v;
            ostHr = hr;
            ostKad = kad;
        }

        /// <summary>Telefon przy kierownicy: rama, ekran z wyspą, guzik ukrycia i ustawienia; obok kafel
        /// „PRZYWRÓĆ TELEFON", ukryty na starcie.</summary>
        private void BudujTelefon()
        {
            // The phone frame, screen, island and home bar nest under hnRuch. The transparent
            // hnTelUkryj button hides the phone through UstawTelefon(true).
            kTel = Kontener("hnTelefon", true);
            cgTel = kTel.GetComponent<CanvasGroup>(); wlasnaAlfa.Add(cgTel);
            tRuch = Obiekt("hnRuch", kTel);
            tRama = Skos(tRuch.transform, "hnRama", TelRama);
            Rozciagnij((RectTransform)tRama.transform); tRama.Zaokraglij(30f, 1.5f, TelObwodka);
            tEkran = Obiekt("hnEkran", tRuch);
            tEkranTlo = TloPod(tEkran, "hnTlo", TelEkranA, TelEkranB);
            tEkranTlo.Zaokraglij(23f);
            tWyspa = Skos(tEkran.transform, "hnWyspa", UnityEngine.Color.black); tWyspa.Zaokraglij(6f, 1f, WyspaObwodka);
            tDom = Skos(tEkran.transform, "hnDom", Alfa(Tx, 0.5f)); tDom.Zaokraglij(2f);
            tUkTxt = Podpis(tEkran, "hnUkTxt", 8.5f, C2, TextAlignmentOptions.CaplineRight, "UKRYJ");
            tUkTxt.characterSpacing = 6f;
            tUk        = Guzik(tEkran, "hnTelUkryj", new Color(0, 0, 0, 0), () => UstawTelefon(true), false);
            tUk.lewy = false; tUk.prawy = false;
            tSiatka = Obiekt("hnSiatka", tEkran);
            RectTransform pUst = Obiekt("hnUstawienia", tSiatka);
            
            // The settings area is a Button without navigation. It calls UiUstawieniaZJazdy only
            // when hud is set.
            Button b = pUst.gameObject.AddComponent<Button>(); b.navigation = new Navigation { mode = Navigation.Mode.None };
            b.onClick.AddListener(() => { if (hud != null) hud.UiUstawieniaZJazdy(); });
            // Registering it in pGuz makes its visibility part of the SladTelefonu code.
            pGuz[4].rt = pUst;
            // --- kafel przywrócenia telefonu
            kTelPokaz = Kontener("hnTelPokaz", true);
            cgTelPokaz = kTelPokaz.GetComponent<CanvasGroup>(); wlasnaAlfa.Add(cgTelPokaz);
            tPokazTresc = Obiekt("hnTresc", kTelPokaz);
            // The restore tile's background is the button that brings the phone back through
            // UstawTelefon(false).
            tPokazTlo   = Guzik(tPokazTresc, "hnTlo", Nieb, () => UstawTelefon(false), false); Rozciagnij((RectTransform)tPokazTlo.transform); tPokazTlo.Zaokraglij(8f);
            tPokazZnak = Znak(tPokazTresc, "hnZnak", "telefon@2.6", UnityEngine.Color.white);
            tPokazTxt  = Napis(tPokazTresc, "hnTxt", fPod, 11.5f, UnityEngine.Color.white, TextAlignmentOptions.BaselineLeft, "PRZYWRÓĆ TELEFON");
            tPokazTxt.characterSpacing = 6f;
            rzPokaz    = NowyRzad().Znak(tPokazZnak, 17f, 17f, 4.347f, 0f).Napis(tPokazTxt, 9f);
            // The restore tile starts inactive.
            kTelPokaz.gameObject.SetActive(false);
        }

        /// <summary>Blok biegu: przerzutka, napis „z 24", kaseta 24 zębów i rząd z numerem biegu.</summary>
        private void BudujBiegTel()
        {
            tPrz   = Obiekt("hnPrzerzutka", pBieg);
            tPrzZ  = Znak(tPrz, "hnZebatka", "przerzutka", UnityEngine.Color.white);
            tPrzL  = Znak(tPrz, "hnWozek", "przerzutkaL", Lim);
            Rozciagnij(tPrzZ.rectTransform); Rozciagnij(tPrzL.rectTransform);
            tZ24   = Napis(pBieg, "hnZ24", fTekst, 13f, C1, TextAlignmentOptions.BaselineLeft, "z 24");
            tKaseta = Obiekt("hnKaseta", pBieg);
            // Builds the 24 teeth of the cassette as separate rounded elements.
            for (int i = 0; i < 24; i++)
            {
                tZeby[i] = Skos(tKaseta, "hnZab" + i, Alfa(Tx, 0.26f));
                tZeby[i].Zaokraglij(1f);
            }
            // JezykBez is added to hud.gearText only when missing, so rebuilding adds no
            // duplicates.
            TMP_Text etykieta = hud.gearText; if (etykieta.GetComponent<JezykBez>() == null) etykieta.gameObject.AddComponent<JezykBez>();
            rzNr = NowyRzad().Znak(tPrz, 27f, 38f, 18f, 0f).Napis(etykieta, 7f).Napis(tZ24, 7f);

        }

        // ---------------------------------------------------------- ustawienia na urządzeniu
        /// <summary>Klucz PlayerPrefs stanu HUD — osobny dla każdego formatu telefonu.</summary>
        private string KluczStanu(string co) { return "bramevel.hud2." + co + "." + KodFormatu[Mathf.Clamp(format, 0, 2)]; }

        /// <summary>Wczytuje pas statystyk, telefon i kartę treningu dla bieżącego formatu. Próba nie
        /// czyta zapisów; wymuszenia próby mają pierwszeństwo.</summary>
        private void WczytajStan()
        {
            // stanFormat and stanProby record what this state was loaded for. stanProby packs the
            // three trial overrides into one number. Example: all three at -1 give -111.
            stanFormat = format;
            stanProby = PasekProby * 100 + TelProby * 10 + ZwinProby;
            bool proba = HudNowyProba.Aktywna;
            // Trial mode reads nothing and starts at position 2. When no saved position exists,
            // KluczPaska decides: above 0 gives 0, otherwise 2.
            int poz = proba ? 2 : PlayerPrefs.GetInt(KluczStanu("pasek"), -1);
            pasekOst = proba ? 2 : Mathf.Clamp(PlayerPrefs.GetInt(KluczStanu("pasekOst"), 2), 1, 3);
            if (poz < 0) poz = PlayerPrefs.GetInt(KluczPaska, 0) > 0 ? 0 : 2;
            pasekPoz = Mathf.Clamp(poz, 0, 3);
            telUkryty = !proba && PlayerPrefs.GetInt(KluczStanu("tel"), 0) > 0;
            kartaZwinieta = !proba && PlayerPrefs.GetInt(KluczStanu("lz"), 0) > 0;
            // Any trial override of 0 or more wins over the saved value.
            if (PasekProby >= 0) pasekPoz = Mathf.Clamp(PasekProby, 0, 3);
            if (TelProby >= 0) telUkryty = TelProby > 0;
            if (ZwinProby >= 0) kartaZwinieta = ZwinProby > 0;
            // pasekOst follows the bar position whenever that position is not 0.
            if (pasekPoz > 0) pasekOst = pasekPoz;
            // Animated values start at their targets, and the -1 timers keep anything from
            // animating right after loading.
            telCel = telUkryty ? 1 : 0;
            telF = telCel;
            telA = 1f - telF;
            telT0 = -1f;
            pokazT0 = -1f;
            pasekCelF = pasekPoz == 0 ? 1 : 0;
            pasekF = pasekCelF;
            pasekT0 = -1f;
            przywrocT0 = -1f;
            // The card is folded only in training mode, even if it was saved folded.
            zwinCel = kartaZwinieta && tryb == Tryb.Trening ? 1 : 0;
            zwinF = zwinCel;
            zwinT0 = -1f;
            kafelT0 = -1f;
            Debug.Log("[hud2] ustawienia na urządzeniu (" + KodFormatu[Mathf.Clamp(format, 0, 2)] + "): pasek " + pasekPoz + ", ostatni " + pasekOst
                + ", telefon " + (telUkryty ? "schowany" : "widać") + ", karta treningu " + (kartaZwinieta ? "zwinięta" : "rozwinięta"));
        }

        private void ZapiszStan()
        {
            // In trial mode nothing is written, matching WczytajStan, which reads nothing then.
            if (HudNowyProba.Aktywna) return;
            PlayerPrefs.SetInt(KluczStanu("pasek"), pasekPoz);
            PlayerPrefs.SetInt(KluczStanu("pasekOst"), pasekOst);
            PlayerPrefs.SetInt(KluczStanu("tel"), telUkryty ? 1 : 0);
            PlayerPrefs.SetInt(KluczStanu("lz"), kartaZwinieta ? 1 : 0);
            PlayerPrefs.Save();
        }

        /// <summary>Gracz chowa lub przywraca telefon — stan zapisuje się od razu, animacja płynie sama.</summary>
        private void UstawTelefon(bool ukryj)
        {
            // Asking for the current state does nothing, so nothing is saved and no tip appears.
            if (telUkryty == ukryj) return;
            telUkryty = ukryj;
            // The animation starts from the current animated values, so reversing halfway
            // continues smoothly.
            telF0 = telF;
            telA0 = telA;
            telCel = ukryj ? 1 : 0;
            // Without Efekty the timer stays -1 and the values jump straight to their targets.
            telT0 = Efekty ? Time.unscaledTime : -1f;
            if (!Efekty)
            {
                telF = telCel;
                telA = 1f - telCel;
            }
            if (ukryj) pokazT0 = Efekty ? Time.unscaledTime : -1f;
            ZapiszStan();
            slad = -1;
            // Hiding shows the tip for 2.6 s, and restoring fades the same tip.
            if (ukryj) hud.Dymek("TELEFON SCHOWANY · WRACA Z KAFLA PRZYWRÓĆ TELEFON", 2.6f);
            else hud.DymekZgas("TELEFON SCHOWANY · WRACA Z KAFLA PRZYWRÓĆ TELEFON");
            Debug.Log("[hud2] telefon przy kierownicy " + (ukryj ? "schowany przez gracza" : "przywrócony"));
        }

        private int SladTelefonu()
        {
            // Packs the state into bits: phone (1), card (2), bar position ×4, panel allowed (32),
            // then 64<<i for each active pGuz entry. Example: hidden, bar 2, allowed, buttons 0
            // and 4 active: 1 + 8 + 32 + 64 + 1024 = 1129.
            int s = (telUkryty ? 1 : 0) + (kartaZwinieta ? 2 : 0) + pasekPoz * 4 + (hud.PanelBieguDozwolony ? 32 : 0);
            for (int i = 0; i < pGuz.Length; i++)
            {
                Guz guz = pGuz[i];
                if (guz.rt != null && guz.rt.gameObject.activeSelf) s += 64 << i;
            }
            return s;
        }

        /// <summary>Kładzie element od lewego górnego rogu w jednostkach projektu (z wcięciami), ze skalą s.</summary>
        private void PolozAbs(RectTransform rt, float x, float y, float w, float h, float s)
        {
            // Forces top-left anchors and pivot. x and y are scaled by U and offset by the insets,
            // while size stays unscaled and is scaled through localScale. Example: s = 1 and U = 2
            // give scale 2.
            if (rt == null) return;
            Vector2 lg = new Vector2(0f, 1f);
            if (rt.anchorMin != lg) rt.anchorMin = lg;
            if (rt.anchorMax != lg) rt.anchorMax = lg;
            if (rt.pivot != lg) rt.pivot = lg;
            Vector2 poz = new Vector2(wciecieL + x * U, -(wciecieG + y * U));
            Vector2 roz = new Vector2(Mathf.Max(0f, w), Mathf.Max(0f, h));
            if ((rt.anchoredPosition - poz).sqrMagnitude > 1e-05f) rt.anchoredPosition = poz;
            if ((rt.sizeDelta - roz).sqrMagnitude > 1e-05f) rt.sizeDelta = roz;
            float sk = s * U;
            Vector3 skala = new Vector3(sk, sk, 1f);
            // With UiButtonFx present, localScale is rewritten only when baseScale changes, so the
            // current scale on the component is otherwise left alone.
            UiButtonFx fx = rt.GetComponent<UiButtonFx>();
            if (fx != null)
            {
                if (Mathf.Abs(fx.baseScale - sk) > 0.0001f)
                {
                    fx.baseScale = sk;
                    rt.localScale = skala;
                }
            }
            else if ((rt.localScale - skala).sqrMagnitude > 1e-08f) rt.localScale = skala;
            if (rt.localRotation != Quaternion.identity) rt.localRotation = Quaternion.identity;
        }

        private static void Skala1(RectTransform rt)
        {
            if (rt == null) return;
            // Resets to scale 1 with the same UiButtonFx rule as PolozAbs, and clears rotation.
            UiButtonFx fx = rt.GetComponent<UiButtonFx>();
            if (fx != null && Mathf.Abs(fx.baseScale - 1f) > 0.0001f)
            {
                fx.baseScale = 1f;
                rt.localScale = Vector3.one;
            }
            else if (fx == null && rt.localScale != Vector3.one) rt.localScale = Vector3.one;
            if (rt.localRotation != Quaternion.identity) rt.localRotation = Quaternion.identity;
        }
    }
}
