/*
 * Builds and runs the profile page: a player card, three tabs and a central panel whose content
 * switches between a data tab (weight, height, FTP and the W/kg, CdA and power-zone values derived
 * from them), a connections tab that mirrors two service cards, and an activities tab rebuilt from
 * the activity rows of the existing ProfileScreen. Buduj lays everything out and stores the text
 * fields and measured tab heights, and Odswiez fills them from PlayerPrefs, RideLog, menu and the
 * mirrored cards, shows only the selected tab's container and sets the panel height. Weight and
 * FTP edits wait in kgN and ftpN until Zapisz sends both to menu.NowaWagaFtp. That happens once
 * the 1.2 s deadline has passed at a refresh, or on close, rebuild, disable or the FTP test.
 * Command-line switches read in OnEnable can preselect a tab or start a coroutine that simulates a
 * drag over the activity list and logs the result.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Profil: karta zawodnika, trzy zakładki i panel z treścią wybranej zakładki
    /// (dane, połączenia, aktywności). W pionie zakładki stoją pod kartą.
    ///
    /// Waga i FTP zapisują się same chwilę po zmianie albo przy wyjściu z ekranu.
    /// </summary>
    public class ProfilNowy : EkranStrona
    {
        /// <summary>
        /// Tab keys in tab order. Index i of zakladki maps to Wybory3[i], and OnEnable accepts only
        /// these strings as a tab name from the command line.
        /// </summary>
        private static readonly string[] Wybory3 = { "dane", "polaczenia", "aktywnosci" };
        /// <summary>
        /// Key of the shown tab. Odswiez compares it against the keys to pick the container and
        /// texts, and OnEnable resets it to "dane".
        /// </summary>
        private string wybor = "dane";

        /// <summary>Górna krawędź panelu środka, pod zakładkami.</summary>
        private float plytaGora = 184f;

        /// <summary>
        /// ProfileScreen found by Ekran. It supplies the badge count text and the ActContent
        /// activity rows that the activities tab copies.
        /// </summary>
        private ProfileScreen ps;
        /// <summary>
        /// One container per tab under the central panel. Odswiez activates only the one that
        /// matches wybor.
        /// </summary>
        private RectTransform cDane, cPol, cAkt;
        /// <summary>
        /// Content of the activity scroll list. Its parent is the viewport whose height Odswiez
        /// clamps to aktMax.
        /// </summary>
        private RectTransform aktR;
        /// <summary>
        /// True when the data tab is split into two columns. It is set at the start of BudujDane,
        /// before Wynik reads it for the value font size.
        /// </summary>
        private bool dwieKol;
        /// <summary>
        /// Content height measured while each tab was built. Odswiez passes the selected one to
        /// WysokoscPlyty.
        /// </summary>
        private float hDane, hPol, hAkt;
        /// <summary>
        /// aktY is the list top inside the panel, and aktMax caps the visible list height
        /// (effectively unlimited on phones).
        /// </summary>
        private float aktY, aktMax;
        /// <summary>
        /// Panel title, subtitle and description. Each refresh, Za moves the subtitle to sit just
        /// after the title text.
        /// </summary>
        private TMP_Text plN, plPod, plOpis;
        /// <summary>
        /// Seven zone range labels, indexed like the HudNowy zone arrays.
        /// </summary>
        private readonly TMP_Text[] strefyZ = new TMP_Text[7];
        private TMP_Text wagaW, wzrostW, ftpW, wkgW, cdaW;
        private Image wzrostIk;
        /// <summary>
        /// Pending edits: -1 in kgN or ftpN means no unsaved value. zapiszO is the unscaled time
        /// after which Odswiez flushes them, or -1 when nothing is queued.
        /// </summary>
        private float kgN = -1f, ftpN = -1f, zapiszO = -1f;
        /// <summary>
        /// Buduj sets it to true. When false, weight and FTP are built as fixed fields instead of
        /// steppers, and Zmien ignores input.
        /// </summary>
        private bool edycja;
        private TMP_Text inic, nazwa, kto, miejsce, poziom, xp, odzn, dni, pkt;
        /// <summary>
        /// xpPasek is the XP fill bar, sized as a fraction of xpSzer. kartaR is the card root,
        /// whose scaled size BudujZakladki uses to place the tabs.
        /// </summary>
        private RectTransform xpPasek, kartaR;
        private float xpSzer;
        /// <summary>
        /// Signature of the activity rows last drawn. null forces Aktywnosci to rebuild the list on
        /// its next call.
        /// </summary>
        private string sygAkt;
        /// <summary>
        /// Connection card UI: index 0 mirrors StravaTile.Card and index 1 mirrors
        /// IntervalsIcuTile.Card.
        /// </summary>
        private readonly Pol[] pol = new Pol[2];
        /// <summary>
        /// Weekly totals in order: time, distance, energy, number of active days.
        /// </summary>
        private readonly TMP_Text[] tydzW = new TMP_Text[4];
        private MenuNowe.WierszUi[] zakladki;
        private MenuNowe.GuzikUi kontoG;

        /// <summary>
        /// Opened by KlikKonto when the player is logged in.
        /// </summary>
        private const string KontoUrl = "https://quaderix.pl/user/";
        protected override string Nazwa => "strona PROFIL";
        protected override bool NaUrzadzeniach => true;
        protected override Vector4 ScenaTla => new Vector4(960f, 700f, 560f, 170f);
        /// <summary>
        /// Inner horizontal padding of the panel. It is the default x for rows and section headers.
        /// </summary>
        private float PI => Tel ? 18f : 26f;
        private float SekH => Tel ? 19f : 16f;
        private float SekKroj => Tel ? 15f : 13.5f;
        private float SekOdst => Tel ? 29f : 26f;
        /// <summary>
        /// Top and height of the panel description. The connection cards and the activity list
        /// start below it.
        /// </summary>
        private float OpisY => Tel ? 56f : 65f;
        private float OpisH => Tel ? 22f : 24f;

        /// <summary>
        /// Prefers a ProfileScreen on this object, otherwise takes the first one among the
        /// children, inactive ones included. Returns null when there is none.
        /// </summary>
        private ProfileScreen Ekran()
        {
            ProfileScreen v = GetComponent<ProfileScreen>();
            if (v == null) v = GetComponentInChildren<ProfileScreen>(true);
            return v;
        }

        //-------------------------------------------------------------- testy

        /// <summary>
        /// Test przewijania listy aktywności: przeciąga "palcem" (BeginDrag, Drag, EndDrag)
        /// w środku listy i zapisuje w logu, co jest pod palcem, kto przejął ruch
        /// i o ile przesunęła się strona. Z "stary" włącza z powrotem ScrollRect listy.
        /// </summary>
        private IEnumerator TestPrzewijania(bool stary)
        {
            // Waits 0.9 s of unscaled time before probing, so a zero timeScale does not hold it
            // back.
            yield return new WaitForSecondsRealtime(0.9f);
            EventSystem es = EventSystem.current;
            if (es == null || aktR == null)
            {
                Debug.Log("[profil] przewijanie: brak EventSystem albo listy");
                yield break;
            }
            // port is the list viewport. aktSr is the list's own ScrollRect, which BudujAktywnosci
            // disables on phones.
            RectTransform port = aktR.parent as RectTransform;
            ScrollRect aktSr = port != null ? port.GetComponent<ScrollRect>() : null;
            if (stary && aktSr != null) aktSr.enabled = true;

            // Takes the viewport centre in screen space. For an overlay root canvas the camera
            // passed is null, as WorldToScreenPoint expects.
            Vector3[] roz = new Vector3[4];
            port.GetWorldCorners(roz);
            Canvas cv = port.GetComponentInParent<Canvas>();
            Vector2 ekran = RectTransformUtility.WorldToScreenPoint(
                cv != null && cv.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? cv.rootCanvas.worldCamera : null, (roz[0] + roz[2]) * 0.5f);
            // Keeps the start point between 35% and 60% of the screen height, so the drag begins
            // mid-screen even when the viewport centre lies outside that band.
            ekran.y = Mathf.Clamp(ekran.y, Screen.height * 0.35f, Screen.height * 0.6f);

            // Synthetic left-button pointer at that point. It is reused for every drag step below.
            var ped = new PointerEventData(es) { position = ekran, button = PointerEventData.InputButton.Left };
            var trafienia = new List<RaycastResult>();
            // RaycastAll returns the hits sorted, so the first one is the topmost object under the
            // pointer.
            es.RaycastAll(ped, trafienia);
            if (trafienia.Count == 0)
            {
                Debug.Log("[profil] przewijanie: nic pod palcem");
                yield break;
            }
            GameObject cel = trafienia[0].gameObject;
            // Both raycast fields are filled so drag handlers that read them see the same hit as a
            // real touch would.
            ped.pointerCurrentRaycast = trafienia[0];
            ped.pointerPressRaycast = trafienia[0];

            // Walks up from the hit to the first object with an IDragHandler. That object is the
            // one that takes the gesture, or null if none does.
            GameObject uchwyt = ExecuteEvents.GetEventHandler<IDragHandler>(cel);
            // Strona, która powinna się przesunąć: najbliższy aktywny ScrollRect nad listą.
            ScrollRect machniete = null;
            // Picks the nearest active ScrollRect on the viewport or its parents other than the
            // list's own. Its content movement is what the test measures.
            foreach (ScrollRect sr in port.GetComponentsInParent<ScrollRect>(true))
            {
                if (sr != aktSr && sr.isActiveAndEnabled) { machniete = sr; break; }
            }
            // Content y before the drag; 0 when no such ScrollRect exists.
            float przed = machniete != null && machniete.content != null
                ? machniete.content.anchoredPosition.y : 0f;
            if (uchwyt != null)
            {
                // Replays a drag in the order Unity sends it: initializePotentialDrag, begin,
                // eight drag steps one frame apart, end. Each step moves up by 3% of the screen
                // height, for example 8 × 32.4 = 259.2 px on a 1080 px screen.
                ExecuteEvents.Execute(uchwyt, ped, ExecuteEvents.initializePotentialDrag);
                ExecuteEvents.Execute(uchwyt, ped, ExecuteEvents.beginDragHandler);
                for (int i = 0; i < 8; i++)
                {
                    ped.delta = new Vector2(0f, Screen.height * 0.03f);
                    ped.position += ped.delta;
                    ExecuteEvents.Execute(uchwyt, ped, ExecuteEvents.dragHandler);
                    yield return null;
                }
                ExecuteEvents.Execute(uchwyt, ped, ExecuteEvents.endDragHandler);
            }
            // Waits one more frame before reading the content position again.
            yield return null;

            float po = machniete != null && machniete.content != null
                ? machniete.content.anchoredPosition.y : 0f;
            // A movement of more than 20 units is logged as scrolling, anything less as standing
            // still.
            Debug.Log("[profil] przewijanie" + (stary ? " (stan sprzed poprawki)" : "") +
                ": pod palcem " + cel.name +
                ", ruch bierze " + (uchwyt != null ? uchwyt.name : "NIKT") +
                ", strona " + (machniete != null ? machniete.name : "BRAK") +
                " przesunięta o " + (po - przed).ToString("0") + " j.: " +
                (Mathf.Abs(po - przed) > 20f ? "PRZEWIJA" : "STOI"));
        }

        /// <summary>
        /// Selecting the tab that is already shown does nothing. In landscape (Poz) it also calls
        /// NaGore before Teraz.
        /// </summary>
        private void Wybierz(int i)
        {
            if (wybor == Wybory3[i]) return;
            wybor = Wybory3[i];
            if (Poz) NaGore();
            Teraz();
        }

        protected override void Buduj(RectTransform R)
        {
            // Called on every rebuild. sygAkt is cleared so the activity list is recreated in the
            // new hierarchy instead of being skipped as unchanged.
            ps = Ekran();
            edycja = true;
            sygAkt = null;

            Naglowek(R, "PROFIL", "Wybierz zakładkę. Zmieniasz w niej i od razu widzisz, co z tego wynika.", Zamknij);
            // In portrait the header subtitle is hidden and Gora is lowered to 88, so the card
            // starts higher.
            if (Pion && podsT != null)
            {
                podsT.gameObject.SetActive(false);
                Gora = 88f;
            }

            // px and py stay -1 only until BudujZakladki sets them. koniecT is the child index
            // where the central depth block starts, and it stays 0 on phones.
            float px = -1f;
            float py = -1f;
            int koniecT = 0;
            // On phones, plytaGora keeps its default of 184.
            if (Tel)
            {
                // Najpierw karta: zakładki liczą swoje położenie od jej wysokości.
                BudujKarte(R);
                BudujZakladki(R, out px, out py);
            }
            else
            {
                // t records the child count before the card, so the Glebia block "BlokL" groups
                // the card and the Gotowe button created after it.
                int t = R.childCount;
                BudujKarte(R);
                // "Gotowe" pod kartą tylko na szerokim ekranie.
                MenuNowe.GuzikKonca(R, "Gotowe", "ptaszek", "GOTOWE", 64f,
                    790f, 424f, 104f, 46f, MenuNowe.SkosDla(104f), MenuNowe.Lim, Zamknij);
                Glebia(R, "BlokL", 64f, 176f, 424f, 718f, t, MenuNowePochyl.Rola.L);
                // Children created from here on (tabs and panel) belong to the central depth
                // block.
                koniecT = R.childCount;
                BudujZakladki(R, out px, out py);
                // The panel top is the tab row's bottom edge, and aktMax in BudujAktywnosci is
                // computed from it.
                plytaGora = py;
            }

            // iw is the panel width minus padding on both sides, for example 1200 − 2 × 26 = 1148
            // on a non-phone screen.
            RectTransform po = PlytaSrodka(out float pw, Tel, py, px);
            float iw = pw - 2f * PI;

            // The subtitle's starting x of PI + 300 is only provisional. Za repositions it after
            // the title on every refresh.
            plN = MenuNowe.Napis(po, "Naglowek", "", PI, Tel ? 19f : 22f, iw * 0.62f, Tel ? 30f : 36f, Tel ? 22f : 26f,
                MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Left, false);
            plPod = MenuNowe.Napis(po, "Pod", "", PI + 300f, Tel ? 23f : 28f, iw * 0.6f, 22f, Tel ? 15f : 16f,
                MenuNowe.Lim, MenuNowe.Gruby, TextAlignmentOptions.Left, false);
            // In portrait the description gets 44 units and wraps, which BudujAktywnosci matches
            // when placing the list.
            plOpis = MenuNowe.Napis(po, "Opis", "", PI, OpisY, iw, Pion ? 44f : OpisH, Tel ? 15f : 16.5f,
                MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.TopLeft, Pion);

            // BudujAktywnosci reads plytaGora, so it must run after the tabs have set it on
            // non-phone layouts.
            BudujDane(po, pw, iw);
            BudujPolaczenia(po, pw, iw);
            BudujAktywnosci(po, pw, iw);
            // The central depth block covers the panel height from y 176 down to 24 units above
            // the bottom.
            if (Komp || Tab)
                Glebia(R, "BlokSrodek", px, 176f, pw, FH - 176f - 24f, koniecT, MenuNowePochyl.Rola.Plyta);
            // In landscape the done button sits in a fixed rectangle at the top right; in portrait
            // GotoweStrony places it.
            if (Poz)
                GotoweStrony("ptaszek", "GOTOWE", Zamknij, new Rect(X1 - 236f, 10f, 236f, 56f));
            else if (Pion)
                GotoweStrony("ptaszek", "GOTOWE", Zamknij);
        }

        /// <summary>
        /// Lays out three equal tabs from x0 to the right edge X1. It returns the panel's left edge
        /// in px and the panel's top in py.
        /// </summary>
        private void BudujZakladki(RectTransform R, out float px, out float py)
        {
            string[] nazwy = Tel ? new[] { "DANE", "POŁĄCZENIA", "AKTYWNOŚCI" }
                                 : new[] { "MOJE DANE", "POŁĄCZENIA", "AKTYWNOŚCI" };
            zakladki = new MenuNowe.WierszUi[3];

            // Uses the card's scaled size, because BudujKarte may shrink the card with localScale
            // in landscape.
            float kx = kartaR != null ? kartaR.sizeDelta.x * kartaR.localScale.x : 0f;
            float ky = kartaR != null ? kartaR.sizeDelta.y * kartaR.localScale.y : 0f;
            // Pion: zakładki na własnym wierszu pod kartą, na całą szerokość.
            float x0;
            float y;
            float h;
            // Portrait puts the tabs on a full-width row below the card. Landscape puts them right
            // of the card at the card's top of 76. Otherwise they sit at a fixed x of 540 and y of
            // 176.
            if (Pion)
            {
                x0 = X0;
                h = 104f;
                y = Gora + ky + 14f;
            }
            else if (Poz)
            {
                x0 = X0 + kx + 16f;
                h = 76f;
                y = 76f;
            }
            else
            {
                x0 = 540f;
                h = 84f;
                y = 176f;
            }
            float gap = 10f;
            // The width is chosen so three tabs plus two 10-unit gaps end at X1. For example, with
            // x0 540 and X1 1856, w = floor(1296 / 3) = 432 and the row spans 3 × 432 + 20 = 1316
            // units.
            float w = Mathf.Floor((X1 - x0 - 20f) / 3f);
            for (int i = 0; i < 3; i++)
            {
                // A per-iteration copy, so each tab's callback passes its own index rather than
                // the final loop value.
                int k = i;
                MenuNowe.WierszUi z = MenuNowe.Zakladka(R, "Zakladka" + i, nazwy[i],
                    x0 + i * (w + gap), y, w, h, () => Wybierz(k));
                MenuNowe.UstawZakladke(z, "");
                z.n.fontSizeMax = Pion ? 15.5f : (Poz ? 19f : 20f);
                // The font size starts at the orientation-specific cap set on fontSizeMax.
                z.n.fontSize = z.n.fontSizeMax;
                z.n.characterSpacing = 1f;
                zakladki[i] = z;
            }
            px = x0;
            // The panel starts 14 units (portrait) or 12 units below the tabs.
            py = y + h + (Pion ? 14f : 12f);
        }

        /// <summary>Zakładka danych: waga, wzrost, FTP i to, co z nich wynika.</summary>
        private void BudujDane(RectTransform P, float PW, float iw)
        {
            // The height of 10 is a placeholder; the real height is hDane, applied by
            // WysokoscPlyty at refresh.
            cDane = MenuNowe.Pusty(P, "Dane", 0f, 0f, PW, 10f);
            // Two columns only off phones and only when the inner width is at least 1000.
            dwieKol = !Tel && iw >= 1000f;

            float pi = Komp ? 48f : 32f;
            // The left column takes 53% of the width after the gap. For example, iw 1148 and pi 48
            // give kol = floor(1100 × 0.53) = 583, p2x = 26 + 583 + 48 = 657 and kolW = 517.
            float kol = dwieKol ? Mathf.Floor((iw - pi) * 0.53f) : iw;
            float p2x = dwieKol ? PI + kol + pi : PI;
            float kolW = dwieKol ? iw - kol - pi : iw;

            float lab = dwieKol ? (Komp ? 200f : 160f) : (Komp ? 240f : (Tab ? 176f : 164f));
            float szp = Komp ? 20f : (Tab ? 14f : 12f);
            // The value control starts after the label and the gap and ends at the left column's
            // edge. For example, lab 200, szp 20 and PI 26 give rx 246 and rw 26 + 583 − 246 =
            // 363.
            float rx = PI + lab + szp;
            float rw = PI + kol - rx;
            float bok = Tel ? 64f : 80f;
            float bY = Tel ? 12f : 4f;

            // yL keeps the first row's top, so in two columns the results restart there in the
            // right column.
            float y = Tel ? 64f : 73f;
            float yL = y;
            // Wysokości kolejnych wierszy.
            float hErr = 96f;
            float hWz = 96f;
            float hFtp = 108f;
            float hWyn = 146f;
            // When editing, weight uses a stepper in 0.5 kg steps; otherwise it is a fixed field.
            Rzad(cDane, "WAGA", edycja ? "krok 0,5 kg" : "zmienisz na quaderix.pl", y, lab, false);
            wagaW = edycja ? Krok(cDane, y, rx, rw, bok, bY, () => Zmien(-0.5f, 0f), () => Zmien(0.5f, 0f))
                           : Stala(cDane, y, rx, rw, null, false);
            y += hErr;
            // W wąskiej kolumnie zasady zawijają się na dwa wiersze.
            bool duzy = kol < 700f;
            float zw = duzy ? 109f : 69f;
            Image cb = MenuNowe.Prost(cDane, "Zasady", PI, y, kol, zw, new Color(0.02f, 0.043f, 0.118f, 0.6f));
            MenuNowe.Prost(cb.transform, "Lewa", 0f, 0f, 3f, zw, MenuNowe.Lim);
            float ny = 11f;
            float dy = duzy ? 57f : 37f;
            float sy = duzy ? 41f : 20f;
            MenuNowe.Ik(cb.transform, "wykres", 20f, ny + 2f, 16f, MenuNowe.Lim);
            MenuNowe.Napis(cb.transform, "Z1", "Każda zmiana wagi zapisuje się w historii. Podejrzane sprawdzamy, żeby nikt nie oszukiwał.", 44f, ny - 1f, kol - 60f, sy + 2f, 15f, MenuNowe.Tekst, MenuNowe.Tekstowy, TextAlignmentOptions.TopLeft, duzy);
            MenuNowe.Ik(cb.transform, "klodka", 20f, dy + 2f, 16f, MenuNowe.Lim);
            MenuNowe.Napis(cb.transform, "Z2", "W dniu wyścigu waga jest zamrożona od północy. Zważ się i wpisz ją dzień wcześniej.", 44f, dy - 1f, kol - 60f, sy + 2f, 15f, MenuNowe.Tekst, MenuNowe.Tekstowy, TextAlignmentOptions.TopLeft, duzy);
            y += zw + 12f;

            Rzad(cDane, "WZROST", "podajesz raz, potem jest stały", y, lab, false);
            // When steppers are present off phones, the height field is inset by one button plus
            // gap on each side, so it lines up with the stepper's middle field.
            bool zCofaniami = edycja && !Tel;  // pole wzrostu wyrównane z polami między guzikami
            // The height field always shows the lock. Its note text appears only on a
            // single-column computer layout.
            wzrostW = Stala(cDane, y, zCofaniami ? rx + bok + 14f : rx, zCofaniami ? rw - 2f * (bok + 14f) : rw,
                Komp && !dwieKol ? "wartość stała" : null, true);
            y += hWz;

            Rzad(cDane, "FTP", "", y, lab, true);
            // The FTP test button sits under the label. On non-phone layouts its width is at most
            // 176 or the label width, whichever is smaller.
            MenuNowe.GuzikZnak(cDane, "TestFtp", Tel ? null : "moc", "ZRÓB TEST FTP", PI, y + (Tel ? 37f : 41f),
                Tel ? 135f : Mathf.Min(176f, lab), Tel ? 44f : 38f, MenuNowe.Niebieski, Color.white,
                12f, TestFtp).t.characterSpacing = Tel ? 0f : 1f;
            ftpW = edycja ? Krok(cDane, y, rx, rw, bok, bY, () => Zmien(0f, -5f), () => Zmien(0f, 5f))
                          : Stala(cDane, y, rx, rw, null, false);
            y += hFtp;

            // Przy dwóch kolumnach wyniki i strefy zaczynają się na górze prawej kolumny.
            float kKolKon = y - 20f;
            if (dwieKol) y = yL;
            Sek(cDane, "Z TEGO LICZYMY", y, kolW, null, p2x);
            y += SekOdst;
            float dl = Komp ? 16f : 10f;
            float dw = (kolW - dl) / 2f;
            // In two columns the result boxes use hWyn; otherwise the height depends on the device
            // type.
            float wk = dwieKol ? hWyn : (Komp ? 126f : (Tab ? 151f : (Poz ? 122f : 143f)));
            // Two result boxes side by side, each (kolW − dl) / 2 wide.
            wkgW = Wynik(cDane, "MOC NA KILOGRAM", "FTP podzielone przez wagę", p2x, y, dw, wk);
            cdaW = Wynik(cDane, "OPÓR POWIETRZA", "ze wzrostu i wagi, bez ręcznej zmiany", p2x + dw + dl, y, dw, wk);
            y += wk + 20f;

            Sek(cDane, "STREFY MOCY", y, kolW, "ustawiają się automatycznie z FTP", p2x);
            y += SekOdst;
            // Seven zones in one row on a single-column computer layout, otherwise four per row,
            // which gives two rows.
            int cols = Komp && !dwieKol ? 7 : 4;
            float odst = 8f;
            // For example, kolW 517 with 4 columns gives boxes (517 − 24) / 4 = 123.25 wide.
            float szS = (kolW - (cols - 1) * odst) / cols;
            float wS = Komp ? 86f : (Tab ? 87f : 85f);
            for (int i = 0; i < 7; i++)
            {
                // Row-major grid: with 4 columns, zone index 4 starts the second row at x = p2x.
                float x = p2x + (i % cols) * (szS + odst);
                float gora = y + (i / cols) * (wS + odst);
                Image s = MenuNowe.Prost(cDane, "Strefa" + i, x, gora, szS, wS, new Color(0.02f, 0.043f, 0.118f, 0.62f));
                MenuNowe.Prost(s.transform, "Kolor", 0f, 0f, szS, 9f, HudNowy.StrefaKolor[i]);
                MenuNowe.Napis(s.transform, "Z", "Z" + (i + 1), 0f, 15f, szS, 27f, 21f, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Center);
                MenuNowe.Napis(s.transform, "N", HudNowy.StrefaNazwa[i], 4f, 41f, szS - 8f, 17f, Tel ? 12.5f : 11.5f,
                    MenuNowe.Podpis, MenuNowe.Tytul, TextAlignmentOptions.Center).characterSpacing = 1f;
                strefyZ[i] = MenuNowe.Napis(s.transform, "W", "", 4f, Tel ? 58f : 57f, szS - 8f, 21f, Tel ? 13.5f : 15f,
                    MenuNowe.Tekst, MenuNowe.Gruby, TextAlignmentOptions.Center);
                strefyZ[i].fontStyle = FontStyles.Bold;
            }
            // Ceiling division: 7 columns give 1 row, 4 columns give 2.
            int rzedow = (7 + cols - 1) / cols;
            y += rzedow * wS + (rzedow - 1) * odst;
            // In two columns the tab height is the taller of the two columns.
            if (dwieKol) y = Mathf.Max(y, kKolKon);

            hDane = y + (Tel ? 20f : 24f);
        }

        /// <summary>Etykieta wiersza z podpisem pod nią.</summary>
        private void Rzad(RectTransform rodzic, string n, string pod, float y, float lab, bool ftp)
        {
            // tg is the label font size. The row is vertically centred in an 88-unit band using an
            // estimate of the label plus subtitle height.
            float tg = Komp ? 21f : 19f;
            bool maPod = pod.Length > 0;
            // Długi podpis zajmuje dwa wiersze; FTP ma pod etykietą guzik testu.
            float tShift = ftp ? 0f
                              : (maPod ? tg + 6f + (pod.Length * 7.5f > lab ? 38f : 19f) : tg + 4f);
            // The FTP label sits near the top of its row because the test button goes below it.
            float tTop = ftp ? (Tel ? 7f : 9f) : Mathf.Max(6f, (88f - tShift) * 0.5f);
            MenuNowe.Napis(rodzic, "N_" + n, n, PI, y + tTop - 3f, lab, tg * 1.35f, tg,
                MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Left);
            if (maPod)
                MenuNowe.Napis(rodzic, "P_" + n, pod, PI, y + tTop + tg + 6f, lab, 40f, 15f,
                    MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.TopLeft, true);
        }

        /// <summary>Pole wartości z guzikami minus i plus po bokach.</summary>
        private TMP_Text Krok(RectTransform rodzic, float y, float x, float w, float b, float bY, UnityAction minus, UnityAction plus)
        {
            // Object names include y, so the weight and FTP steppers get distinct names under the
            // same parent.
            MenuNowe.GuzikUi m = MenuNowe.GuzikZnak(rodzic, "Minus" + y, null, "−", x, y + bY, b, b,
                MenuNowe.Niebieski, Color.white, Tel ? 30f : 48f, minus, MenuNowe.Gruby, 4f);
            // The middle field fills what is left between the buttons. For example, w 363 and b 80
            // give 363 − 2 × 94 = 175.
            float srodek = w - 2f * (b + 14f);
            Image pole = MenuNowe.Prost(rodzic, "Pole" + y, x + b + 14f, y + 4f, srodek, 80f, new Color(0.02f, 0.043f, 0.118f, 0.7f));
            MenuNowe.Obwodka(pole.transform, MenuNowe.Lewa, 1.5f);
            TMP_Text wartosc = MenuNowe.Napis(pole.transform, "W", "", 10f, 0f, srodek - 20f, 80f,
                58f, MenuNowe.Lim, MenuNowe.Gruby, TextAlignmentOptions.Center);
            wartosc.fontStyle = FontStyles.Bold;
            MenuNowe.GuzikZnak(rodzic, "Plus" + y, null, "+", x + w - b, y + bY, b, b,
                MenuNowe.Niebieski, Color.white, Tel ? 30f : 48f, plus, MenuNowe.Gruby, 4f);
            m.hover.jasnosc = 1.25f;
            return wartosc;
        }

        /// <summary>Pole ze stałą wartością, z kłódką i dopiskiem, jeśli są podane.</summary>
        private TMP_Text Stala(RectTransform rodzic, float y, float x, float w, string dopisek, bool klodka)
        {
            // The field is always 80 high, shifted 4 down from the row top, matching the stepper's
            // field.
            Image pole = MenuNowe.Prost(rodzic, "Stala" + y, x, y + 4f, w, 80f, new Color(0.02f, 0.043f, 0.118f, 0.7f));
            MenuNowe.Obwodka(pole.transform, MenuNowe.Lewa, 1.5f);
            bool ma = !string.IsNullOrEmpty(dopisek);
            // Room kept at the right for the note: 104 with a lock, 150 without, 0 when there is
            // no note.
            float dlugi = ma ? (klodka ? 104f : 150f) : 0f;
            TMP_Text wartosc = MenuNowe.Napis(pole.transform, "W", "", 12f, 0f, w - 24f - dlugi, 80f,
                Pion & klodka ? 44f : 58f, klodka ? MenuNowe.Tekst : MenuNowe.Lim, MenuNowe.Gruby,
                TextAlignmentOptions.Center);
            wartosc.fontStyle = FontStyles.Bold;
            if (klodka)
                wzrostIk = MenuNowe.Ik(pole.transform, "klodka", 12f, 26f, 28f, MenuNowe.Lim);
            if (ma)
                MenuNowe.Napis(pole.transform, "Stala", dopisek, w - dlugi - 14f, 0f, dlugi, 80f,
                    15f, MenuNowe.Jasny, MenuNowe.Gruby, TextAlignmentOptions.Right, true);
            return wartosc;
        }

        private TMP_Text Wynik(RectTransform rodzic, string n, string pod, float x, float y, float w, float h)
        {
            Image pole = MenuNowe.Prost(rodzic, "Wynik_" + n, x, y, w, h, new Color(0.02f, 0.043f, 0.118f, 0.62f));
            MenuNowe.Obwodka(pole.transform, MenuNowe.Lewa, 1.5f);
            // The label is at the top, the value of size walW is raised by 12% of its size, and
            // the wrapped description fills the rest. For example, h 146 and walW 54 give a
            // description 92 down and 46 high.
            float pad = (Komp || Tab ? 22f : 16f);
            float walW = Komp ? 54f : (Tab ? (dwieKol ? 46f : 58f) : 50f);
            MenuNowe.Napis(pole.transform, "N", n, pad, 12f, w - 2f * pad, 20f, 13f,
                MenuNowe.Jasny, MenuNowe.Tytul, TextAlignmentOptions.Left).characterSpacing = 2f;
            TMP_Text wartosc = MenuNowe.Napis(pole.transform, "W", "", pad, 34f - walW * 0.12f, w - 2f * pad, walW * 1.24f,
                walW, MenuNowe.Lim, MenuNowe.Gruby, TextAlignmentOptions.Left);
            wartosc.fontStyle = FontStyles.Bold;
            wartosc.characterSpacing = -1f;
            MenuNowe.Napis(pole.transform, "P", pod, pad, 34f + walW + 4f, w - 2f * pad, h - (34f + walW + 4f) - 8f,
                15f, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.TopLeft, true);
            return wartosc;
        }

        private TMP_Text Sek(RectTransform rodzic, string tekst, float y, float w, string dopisek, float x = -1f)
        {
            // A negative x means the default padding PI.
            if (x < 0f) x = PI;
            MenuNowe.Skos(rodzic, "Znaczek_" + tekst, x, y + SekH * 0.5f - 3.5f, 20f, 7f, MenuNowe.Lim, MenuNowe.SkosDla(7f) + 1f, false, true);
            TMP_Text k = MenuNowe.Napis(rodzic, "Sekcja_" + tekst, tekst, x + 32f, y - 3f, w - 32f, SekH + 6f, SekKroj,
                MenuNowe.Podpis, MenuNowe.Tytul, TextAlignmentOptions.Left);
            k.characterSpacing = 3f;
            if (dopisek != null)
            {
                // The note starts at a fixed offset after the heading: 176, or 191 on phones.
                MenuNowe.Napis(rodzic, "Dop_" + tekst, dopisek, x + (Tel ? 191f : 176f), y - 3f, w - (Tel ? 191f : 176f), SekH + 6f, Tel ? 15f : 15.5f,
                    MenuNowe.Jasny, MenuNowe.Gruby, TextAlignmentOptions.Left);
            }
            return k;
        }

        /// <summary>
        /// Logo resource paths, indexed like the connection cards.
        /// </summary>
        private static readonly string[] PolLoga = { "Menu/logo_strava_zgodne", "Menu/logo_intervals" };
        /// <summary>
        /// Static cache shared by every instance and kept across rebuilds. A missing or undecodable
        /// path is stored as null, so it is not loaded again.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> loga = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Logo usługi z pliku w Resources, wczytane raz i trzymane w pamięci.
        /// </summary>
        private static Texture2D Logo(string sciezka)
        {
            // A cached entry, including a cached null, is returned without touching Resources.
            if (loga.TryGetValue(sciezka, out Texture2D zcache)) return zcache;
            zcache = null;
            TextAsset a = Resources.Load<TextAsset>(sciezka);
            if (a != null)
            {
                // The 2×2 size is a starting size that LoadImage replaces with the image's own.
                // Passing true for markNonReadable frees the CPU copy after upload.
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = sciezka };
                t.wrapMode = TextureWrapMode.Clamp;
                t.filterMode = FilterMode.Bilinear;
                zcache = t;
                // On a decode failure the texture is destroyed and null is cached instead.
                if (!ImageConversion.LoadImage(zcache, a.bytes, true))
                {
                    Destroy(zcache);
                    zcache = null;
                }
                // The raw TextAsset is unloaded once its bytes have been decoded.
                Resources.UnloadAsset(a);
            }
            loga[sciezka] = zcache;
            return zcache;
        }

        private void BudujPolaczenia(RectTransform P, float PW, float iw)
        {
            cPol = MenuNowe.Pusty(P, "Polaczenia", 0f, 0f, PW, 10f);
            string[] naz = { "STRAVA", "INTERVALS.ICU" };
            string[] opis = { "Jazda trafia tam sama, zaraz po zapisie.",
                              "Jazdy trafiają do kalendarza, a zaplanowane treningi do TRENINGÓW." };
            // Cards start 22 units below the description.
            float y = OpisY + OpisH + 22f;
            // W wąskim panelu status i guzik idą pod opisem, a nie obok.
            bool pion = Pion || iw < 700f;
            for (int i = 0; i < 2; i++)
            {
                int k = i;
                Pol p = new Pol();
                // Text width: nearly the full width when stacked, otherwise 384 units are kept for
                // the status badge and the button.
                float wGuziku = pion ? iw - 44f : iw - 384f;
                // Estimates wrapped lines from character count × average glyph width, clamped to
                // 1..4. For example, 66 characters × 7.9 = 521.4 gives 1 line at width 764 and 2
                // lines at width 300.
                int wrLin = Mathf.Clamp(Mathf.CeilToInt(opis[i].Length * (Tel ? 7.4f : 7.9f) / wGuziku), 1, 4);
                float tOpis = (Tel ? 24f : 26f) + 5f + wrLin * 20f;
                // Card height: stacked adds room for the 60-high button and margins; side by side
                // it is at least 112. For example, one line gives tOpis 26 + 5 + 20 = 51 and a
                // card of max(112, 83) = 112.
                float w1 = pion ? 16f + tOpis + 10f + 60f + 16f : Mathf.Max(112f, tOpis + 32f);
                p.tlo = MenuNowe.Prost(cPol, "Pol" + i, PI, y, iw, w1, new Color(0.02f, 0.043f, 0.118f, 0.6f));
                p.ramka = MenuNowe.Obwodka(p.tlo.transform, MenuNowe.Ramka, 2f);
                p.lewa = MenuNowe.Prost(p.tlo.transform, "Lewa", 0f, 0f, 6f, w1, MenuNowe.Lim);

                float olx = Tel ? 22f : 28f;
                // Side by side, the text block is centred vertically: (112 − 51) / 2 = 30.5 in the
                // example above.
                float y1 = pion ? 16f : (w1 - tOpis) * 0.5f;
                float hTyt = Tel ? 30f : 32f;
                Texture2D zlogo = Logo(PolLoga[i]);
                if (zlogo != null)
                {
                    float lh = Tel ? 22f : 24f;
                    // The logo width follows the texture's aspect ratio at height lh, capped to
                    // the text width. Max(1, height) avoids dividing by zero.
                    float lw = Mathf.Min(wGuziku, lh * zlogo.width / Mathf.Max(1f, (float)zlogo.height));
                    RawImage lg = MenuNowe.Foto(p.tlo.transform, "Logo", olx, y1 - 3f + (hTyt - lh) * 0.5f, lw, lh);
                    lg.texture = zlogo;
                    lg.color = Color.white;
                    lg.raycastTarget = false;
                }
                p.n = MenuNowe.Napis(p.tlo.transform, "N", naz[i], olx, y1 - 3f, wGuziku,
                    hTyt, Tel ? 19f : 21f, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Left);
                // Nazwy usług się nie tłumaczy.
                p.n.gameObject.AddComponent<JezykBez>();
                // With a logo present, the name text is hidden and the logo stands in its place.
                if (zlogo != null) p.n.gameObject.SetActive(false);

                p.p = MenuNowe.Napis(p.tlo.transform, "P", opis[i], olx,
                    y1 + (Tel ? 29f : 31f), wGuziku, wrLin * 20f + 4f, Tel ? 15f : 16f,
                    MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.TopLeft, true);
                p.em = null;

                // The status badge sits under the text when stacked, otherwise 18 units left of
                // the 156-wide button.
                float stx = pion ? olx : iw - 24f - 156f - 18f - 140f;
                float sty = pion ? w1 - 16f - 30f - 13f : (w1 - 26f) * 0.5f;
                p.st = MenuNowe.Prost(p.tlo.transform, "St", stx, sty, 140f, 26f, MenuNowe.Lim).rectTransform;
                MenuNowe.Ik(p.st, "ptaszek", 10f, 6f, 14f, MenuNowe.Granat);
                p.stT = MenuNowe.Napis(p.st, "T", "POŁĄCZONE", 30f, 0f, 104f, 26f, 13f,
                    MenuNowe.Granat, MenuNowe.Gruby, TextAlignmentOptions.Left);
                p.stT.fontStyle = FontStyles.Bold;
                p.stT.characterSpacing = 1.5f;

                // When stacked, the button starts 152 right of the text and stretches to 18 from
                // the right edge.
                float gx = pion ? olx + 152f : iw - 24f - 156f;
                float gw = pion ? iw - gx - 18f : 156f;
                float gh = pion ? 60f : 48f;
                float gy = pion ? w1 - 16f - 60f : (w1 - 48f) * 0.5f;
                p.g = MenuNowe.GuzikZnak(p.tlo.transform, "G", null, "", gx, gy, gw, gh, MenuNowe.Niebieski, Color.white,
                    Tel ? 15f : 13.5f, () => KlikPol(k));
                pol[i] = p;

                y += w1 + 12f;
            }
            // Removes the last 12-unit gap and adds the bottom padding.
            hPol = y - 12f + (Tel ? 20f : 24f);
        }

        private void BudujAktywnosci(RectTransform P, float PW, float iw)
        {
            cAkt = MenuNowe.Pusty(P, "Aktywnosci", 0f, 0f, PW, 10f);
            // In portrait the 44-unit description height is used, matching plOpis built in Buduj.
            aktY = OpisY + (Pion ? 44f : OpisH) + 22f;
            // Na komputerze i tablecie lista przewija się we własnym polu, najwyżej do dołu ekranu;
            // na telefonie przewija się cała strona.
            aktMax = Komp || Tab ? FH - 40f - plytaGora - aktY - 24f : 100000f;
            // The starting height of 74 is replaced in Aktywnosci once the rows are known.
            aktR = MenuNowe.Przewijana(cAkt, "Lista", PI, aktY, iw, 74f, out ScrollRect aktSr);
            // Na telefonie przeciąganie idzie do strony, więc przewijanie samej listy jest wyłączone.
            if (Tel && aktSr != null) aktSr.enabled = false;
        }

        private void BudujKarte(RectTransform R)
        {
            // Clears every card reference first. Odswiez skips the whole card section when nazwa
            // is null.
            inic = nazwa = kto = miejsce = poziom = xp = odzn = dni = pkt = null;
            xpPasek = null;
            kartaR = null;
            for (int i = 0; i < 4; i++) tydzW[i] = null;
            kontoG = null;

            float kw, x;
            float kh;
            float y;
            // Portrait: full width at Gora. Landscape: at most 520 or 45% of the width, at y 76.
            // Otherwise a fixed 424-wide card at (64, 176).
            if (Pion)
            {
                // Pion: karta na całą szerokość, nad zakładkami.
                kw = X1 - X0;
                kh = 18f;
                x = X0;
                y = Gora;
            }
            else if (Poz)
            {
                kw = Mathf.Min(520f, Mathf.Floor((X1 - X0) * 0.45f));
                kh = 18f;
                x = X0;
                y = 76f;
            }
            else
            {
                kw = 424f;
                kh = 22f;
                x = 64f;
                y = 176f;
            }
            float kk = Tel ? 464f : 600f;
            // bok is the usable width between the kh side margins.
            float bok = kw - 2f * kh;
            RawImage pl = MenuNowe.Plyta(R, "Karta", x, y, kw, kk, 0.94f, 0.9f, true);
            kartaR = pl.rectTransform;
            // Na niskim ekranie poziomym karta zmniejsza się, żeby zmieścić się w wysokości.
            if (Poz)
            {
                // If the card's height kk does not fit between y and 6 units above the bottom, it
                // is scaled down to fit, but never below 0.6. The top-left pivot keeps its corner
                // in place; for example, FH 520 and y 76 leave 438, giving 438 / 464 ≈ 0.94.
                float dostepne = FH - 6f - y;
                if (dostepne < kk)
                {
                    float f = Mathf.Max(0.6f, dostepne / kk);
                    kartaR.pivot = new Vector2(0f, 1f);
                    kartaR.localScale = new Vector3(f, f, 1f);
                }
            }
            Transform tlo = pl.transform;
            float vy = Tel ? 20f : 24f;
            // Account button at the right edge. Odswiez switches its caption between KONTO and
            // ZALOGUJ.
            kontoG = MenuNowe.GuzikZnak(tlo, "Konto", null, "KONTO", kw - kh - 96f, vy + 10f, 96f, 44f,
                MenuNowe.Niebieski, Color.white, 13f, KlikKonto);
            UiKropka av = MenuNowe.Pusty(tlo, "Awatar", kh, vy, 64f, 64f).gameObject.AddComponent<UiKropka>();
            av.color = MenuNowe.Oliwka;
            av.raycastTarget = false;
            inic = MenuNowe.Napis(av.transform, "I", "", 0f, 0f, 64f, 64f, 21f, Color.white,
                MenuNowe.Tytul, TextAlignmentOptions.Center);
            float hk = kh + 78f;                     // za awatarem
            float szk = bok - 78f - 96f - 10f;       // do guzika konta
            nazwa = MenuNowe.Napis(tlo, "Nazwa", "", hk, vy - 3f, szk, 26f, 18f,
                MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Left);
            nazwa.gameObject.AddComponent<JezykBez>();
            kto = MenuNowe.Napis(tlo, "Kto", "zawodnik Klubu Zefir", hk, vy + 23f, szk, 20f, 14.5f,
                MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.Left);
            miejsce = MenuNowe.Napis(tlo, "Miejsce", "", hk, vy + 44f, szk, 20f, 14.5f,
                MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.Left);
            miejsce.gameObject.AddComponent<JezykBez>();

            float rg = Tel ? 100f : 104f;
            float kn = Tel ? 15f : 12.5f;
            Pg(tlo, "POSTĘPY", kh, rg, bok, kn);
            float py = 128f;
            float ph = Tel ? 128f : 123f;
            Image pp = MenuNowe.Prost(tlo, "Postepy", kh, py, bok, ph, MenuNowe.Pole2);
            poziom = MenuNowe.Napis(pp.transform, "Poziom", "", 16f, 12f, 180f, 24f, 16f,
                MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Left);
            xp = MenuNowe.Napis(pp.transform, "Xp", "", bok - 216f, 13f, 200f, 22f, 14.5f,
                MenuNowe.Lim, MenuNowe.Gruby, TextAlignmentOptions.Right);
            xp.fontStyle = FontStyles.Bold;
            // The XP track spans the inner width minus 16 on each side. The fill bar starts at
            // zero width and Odswiez sizes it.
            xpSzer = bok - 32f;
            MenuNowe.Prost(pp.transform, "Tor", 16f, 43f, xpSzer, 8f, new Color(0.93f, 0.95f, 1f, 0.16f));
            xpPasek = MenuNowe.Prost(pp.transform, "Pasek", 16f, 43f, 0f, 8f, MenuNowe.Lim).rectTransform;
            // The three counters split the track width evenly.
            float kol3 = xpSzer / 3f;
            odzn = Trzy(pp.transform, "ODZNACZENIA", 16f, kol3);
            dni = Trzy(pp.transform, "DNI AKTYWNOŚCI", 16f + kol3, kol3);
            pkt = Trzy(pp.transform, "PUNKTY LIGI", 16f + 2f * kol3, kol3);

            float ty = Tel ? 272f : 267f;
            float tyKaf = Tel ? 300f : 291f;
            float tkh = Tel ? 68f : 64f;
            Pg(tlo, "TEN TYDZIEŃ", kh, ty, bok, kn);
            string[] zbiorcze = { "CZAS", "DYSTANS", "ENERGIA", "JAZDY" };
            // Weekly totals form a 2×2 grid of tiles separated by 10-unit gaps.
            float kol2 = (bok - 10f) / 2f;
            for (int i = 0; i < 4; i++)
            {
                Image b = MenuNowe.Prost(tlo, "Tydz" + i, kh + (i % 2) * (kol2 + 10f), tyKaf + (i / 2) * (tkh + 10f), kol2, tkh, MenuNowe.Pole2);
                MenuNowe.Napis(b.transform, "N", zbiorcze[i], 12f, Tel ? 7f : 7f, kol2 - 24f, 19f, Tel ? 15f : 12f,
                    MenuNowe.Podpis, MenuNowe.Tytul, TextAlignmentOptions.Left).characterSpacing = 2f;
                tydzW[i] = MenuNowe.Napis(b.transform, "W", "", 12f, Tel ? 27f : 24f, kol2 - 24f, 33f, 24f,
                    MenuNowe.Tekst, MenuNowe.Gruby, TextAlignmentOptions.Left);
                tydzW[i].fontStyle = FontStyles.Bold;
            }
        }

        /// <summary>
        /// Section heading on the card; the text box is 1.5 × the font size high.
        /// </summary>
        private void Pg(Transform rodzic, string tekst, float x, float y, float w, float k)
        {
            MenuNowe.Napis(rodzic, "Pg_" + tekst, tekst, x, y - 2f, w, k * 1.5f, k,
                MenuNowe.Podpis, MenuNowe.Tytul, TextAlignmentOptions.Left).characterSpacing = 3f;
        }

        /// <summary>Liczba z podpisem pod nią, jedna z trzech w pasku postępów.</summary>
        private TMP_Text Trzy(Transform rodzic, string n, float x, float w)
        {
            // Returns the number text. The caption below it is larger and bold in portrait.
            TMP_Text w1 = MenuNowe.Napis(rodzic, "V_" + n, "", x, 62f, w - 6f, 33f, 27f, MenuNowe.Tekst, MenuNowe.Gruby, TextAlignmentOptions.Left);
            w1.fontStyle = FontStyles.Bold;
            TMP_Text opis = MenuNowe.Napis(rodzic, "N_" + n, n, x, 95f, w - 8f, Pion ? 20f : 15f,
                Pion ? 15f : 11f, MenuNowe.Podpis, Pion ? MenuNowe.Gruby : MenuNowe.Tytul, TextAlignmentOptions.Left);
            if (Pion) opis.fontStyle = FontStyles.Bold;
            return w1;
        }

        /// <summary>
        /// Zalogowany: otwiera konto w przeglądarce. Niezalogowany: przełącza na ekran logowania.
        /// </summary>
        private void KlikKonto()
        {
            // Without a menu nothing happens.
            if (menu == null) return;
            if (menu.WpLogged) { Application.OpenURL(KontoUrl); return; }
            menu.UiToggleAccount();
        }

        private void Zamknij()
        {
            // Pending weight and FTP are saved before the profile closes.
            Zapisz();
            // Zamyka planszę profilu, jeśli jest otwarta.
            if (menu != null && menu.profilePanel != null && menu.profilePanel.activeSelf)
                menu.UiToggleProfile();
        }

        private void Zmien(float dKg, float dFtp)
        {
            // The first change seeds both pending values from the stored prefs (default 75 kg, 200
            // W), so Zapisz always writes a pair.
            if (!edycja) return;
            if (kgN < 0f) kgN = PlayerPrefs.GetFloat("bramevel.weightKg", 75f);
            if (ftpN < 0f) ftpN = PlayerPrefs.GetFloat("bramevel.ftp", 200f);
            // Weight snaps to the 0.5 grid and is clamped to 30–200 kg; FTP is clamped to 50–600
            // W. For example, a stored 72.3 minus 0.5 gives round(143.6) / 2 = 72.0.
            kgN = Mathf.Clamp(Mathf.Round((kgN + dKg) * 2f) / 2f, 30f, 200f);
            ftpN = Mathf.Clamp(ftpN + dFtp, 50f, 600f);
            // Every click pushes the deadline 1.2 s further out, so a run of quick clicks ends in
            // one save.
            zapiszO = Time.unscaledTime + 1.2f;
            Teraz();
        }

        private void Zapisz()
        {
            // Runs only when a deadline is set. After sending, the pending values reset to -1, so
            // the display falls back to prefs.
            if (zapiszO < 0f || menu == null) return;
            zapiszO = -1f;
            menu.NowaWagaFtp(kgN, ftpN);
            kgN = ftpN = -1f;
        }

        /// <summary>
        /// Flushes a pending edit before the page is rebuilt.
        /// </summary>
        protected override void PrzedPrzebudowa() => Zapisz();

        /// <summary>
        /// Pierwszy aktywny przycisk na karcie usługi.
        /// </summary>
        private static UnityEngine.UI.Button PrzyciskKarty(RectTransform karta)
        {
            // Returns the first button under the card, searching inactive children too, that is
            // active itself or in the hierarchy; otherwise null.
            if (karta == null) return null;
            foreach (UnityEngine.UI.Button b in karta.GetComponentsInChildren<UnityEngine.UI.Button>(true))
                if (b.gameObject.activeInHierarchy || b.gameObject.activeSelf) return b;
            return null;
        }
        private void KlikPol(int i)
        {
            // Presses the mirrored card's button only if it exists and is interactable, then calls
            // Teraz either way.
            UnityEngine.UI.Button prz = PrzyciskKarty(i == 0 ? StravaTile.Card : IntervalsIcuTile.Card);
            if (prz != null && prz.interactable) prz.onClick.Invoke();
            Teraz();
        }

        protected override void OnEnable()
        {
            // A tab can be preselected with "-garvoria-profilwidok <key>", but only if the next
            // argument is one of the keys in Wybory3.
            wybor = "dane";
            string[] arg = System.Environment.GetCommandLineArgs();
            int iy = System.Array.IndexOf(arg, "-garvoria-profilwidok");
            if (iy >= 0 && iy + 1 < arg.Length && System.Array.IndexOf(Wybory3, arg[iy + 1]) >= 0)
                wybor = arg[iy + 1];
            // Otwiera aktywności i puszcza test przewijania listy; z "stary" na włączonym ScrollRect listy.
            int ip = System.Array.IndexOf(arg, "-garvoria-profilprzewin");
            // "-garvoria-profilprzewin" forces the activities tab and starts the drag test. A
            // following "stary" turns the list's own ScrollRect back on for the test.
            if (ip >= 0)
            {
                wybor = "aktywnosci";
                StartCoroutine(TestPrzewijania(ip + 1 < arg.Length && arg[ip + 1] == "stary"));
            }
            base.OnEnable();
            // Pending edits and the deadline are cleared after base.OnEnable.
            kgN = ftpN = -1f;
            zapiszO = -1f;
        }

        /// <summary>
        /// Disabling the page flushes any pending edit.
        /// </summary>
        private void OnDisable() => Zapisz();

        /// <summary>
        /// Saves first, closes the profile if it is open, opens the workouts panel if it is closed,
        /// then starts the FTP intro on the WorkoutsScreen under it, inactive ones included.
        /// </summary>
        private void TestFtp()
        {
            Zapisz();
            if (menu == null) return;
            if (menu.profilePanel != null && menu.profilePanel.activeSelf)
                menu.UiToggleProfile();
            if (menu.workoutsPanel != null && !menu.workoutsPanel.activeSelf)
                menu.UiToggleWorkouts();
            WorkoutsScreen w = menu.workoutsPanel != null ? menu.workoutsPanel.GetComponentInChildren<WorkoutsScreen>(true) : null;
            if (w != null) w.UiFtpIntro();
        }

        protected override void Odswiez()
        {
            if (menu == null) return;
            // A deadline in the past triggers the save here. The > 0 check skips the -1 "none"
            // state.
            if (zapiszO > 0f && Time.unscaledTime >= zapiszO) Zapisz();

            // Pending values take priority over stored ones. A stored default of 0 is shown as
            // "–".
            float kg = kgN >= 0f ? kgN : PlayerPrefs.GetFloat("bramevel.weightKg", 0f);
            float ftp = ftpN >= 0f ? ftpN : PlayerPrefs.GetFloat("bramevel.ftp", 0f);
            float cm = PlayerPrefs.GetFloat("bramevel.heightCm", 0f);
            bool zalogowany = menu.WpLogged;
            // Connected services are counted from the mirrored cards' texts (0–2).
            int polaczone = (Polaczona(StravaTile.Card) ? 1 : 0) + (Polaczona(IntervalsIcuTile.Card) ? 1 : 0);
            int ile = LiczAktywnosci();
            string polTxt = polaczone + (Jezyk.En ? " of 2 connected" : " z 2 połączone");
            // Polish uses the plural form from Jazdy; English uses ride or rides.
            string ileTxt = ile + " " + (Jezyk.En ? (ile == 1 ? "ride" : "rides") : Jazdy(ile));
            // -1 when wybor is not one of the keys, so no tab is marked as selected.
            int wybrany = System.Array.IndexOf(Wybory3, wybor);

            if (zakladki != null)
                for (int i = 0; i < zakladki.Length; i++)
                {
                    MenuNowe.UstawZakladke(zakladki[i], "");
                    MenuNowe.UstawWybrany(zakladki[i], i == wybrany);
                }
            if (kontoG != null) kontoG.t.text = zalogowany ? "KONTO" : "ZALOGUJ";

            cDane.gameObject.SetActive(wybor == "dane");
            cPol.gameObject.SetActive(wybor == "polaczenia");
            cAkt.gameObject.SetActive(wybor == "aktywnosci");

            float h;
            if (wybor == "dane")
            {
                plN.text = Tel ? "DANE" : "MOJE DANE";
                plPod.text = "";
                plOpis.text = "";
                h = hDane;
                // Units are drawn with a smaller size tag: 26% on phones, 43% elsewhere.
                string maly = Tel ? "<size=26%>" : "<size=43%>";
                wagaW.text = kg > 0f ? MenuNowe.L1(kg) + " " + maly + "<color=#EEF2FF>kg</color></size>" : "–";
                wzrostW.text = cm > 0f ? Mathf.RoundToInt(cm) + " " + maly + "cm</size>" : "–";
                if (wzrostIk != null)
                {
                    // Kłódka stoi tuż przed liczbą.
                    wzrostW.ForceMeshUpdate();
                    Bounds gr = wzrostW.textBounds;
                    float x = wzrostW.rectTransform.anchoredPosition.x + gr.min.x - 14f - 28f;
                    RectTransform ik = wzrostIk.rectTransform;
                    if (gr.size.x > 1f && Mathf.Abs(ik.anchoredPosition.x - x) > 0.5f)
                        ik.anchoredPosition = new Vector2(x, ik.anchoredPosition.y);
                }
                ftpW.text = ftp > 0f ? Mathf.RoundToInt(ftp) + " " + maly + "<color=#EEF2FF>W</color></size>" : "–";
                // W/kg is FTP over weight, formatted by MenuNowe.L1, for example 250 W / 75 kg ≈
                // 3.33. It shows "–" unless both are positive.
                wkgW.text = kg > 0f && ftp > 0f ? MenuNowe.L1(ftp / kg) + " <size=43%><color=#EEF2FF>W/kg</color></size>" : "–";
                // Uses the player's own CdA when positive, else the standard one. It is printed
                // with three decimals and a comma, for example 0.321 → "0,321".
                double cda = GarvoRia.Core.RideOpts.OwnCda > 0d ? GarvoRia.Core.RideOpts.OwnCda : GarvoRia.Core.RideOpts.StdCda;
                cdaW.text = cda.ToString("0.000", CultureInfo.InvariantCulture).Replace('.', ',') + " <size=43%><color=#EEF2FF>CdA</color></size>";
                for (int i = 0; i < 7; i++)
                {
                    // Zone bounds use FTP but at least 50 W. Zone i runs from one above the
                    // previous upper bound to floor(StrefaDo[i] × base / 100). If StrefaDo[0] were
                    // 55, an FTP of 200 would give Z1 "do 110 W" and Z2 starting at 111.
                    float baza = Mathf.Max(50f, ftp);
                    int od = i == 0 ? 0 : Mathf.FloorToInt(HudNowy.StrefaDo[i - 1] * baza / 100f) + 1;
                    int doW = i < 6 ? Mathf.FloorToInt(HudNowy.StrefaDo[i] * baza / 100f) : 0;
                    string s;
                    // The first zone shows only its upper bound and the last only its lower one.
                    if (i == 0) s = (Jezyk.En ? "to " : "do ") + doW + " W";
                    else if (i == 6) s = (Jezyk.En ? "from " : "od ") + od + " W";
                    else s = od + (Jezyk.En ? " to " : " do ") + doW + " W";
                    strefyZ[i].text = s;
                }
            }
            else if (wybor == "polaczenia")
            {
                plN.text = "POŁĄCZENIA";
                plPod.text = polTxt;
                plOpis.text = "Miejsca, do których same trafiają Twoje jazdy.";
                h = hPol;
                // Each card mirrors its source card, or is hidden when the source is absent.
                UstawPolKarta(0, StravaTile.Card);
                UstawPolKarta(1, IntervalsIcuTile.Card);
            }
            else
            {
                plN.text = "AKTYWNOŚCI";
                // The subtitle says "ostatnie" / "last" only when there is at least one activity.
                plPod.text = ile > 0 ? (Jezyk.En ? "last " + ileTxt : "ostatnie " + ileTxt) : ileTxt;
                plOpis.text = "Każda jazda zapisuje się w pliku .FIT. Pobierz go, jeśli chcesz wgrać jazdę gdzie indziej.";
                // Rebuilds the rows if they changed. The viewport height is then the content
                // height capped at aktMax, and on phones the cap never bites, so the page scrolls
                // instead.
                Aktywnosci();
                float widac = Mathf.Min(aktR.sizeDelta.y, aktMax);
                RectTransform port = aktR.parent as RectTransform;
                if (port != null && Mathf.Abs(port.sizeDelta.y - widac) > 0.5f)
                    port.sizeDelta = new Vector2(port.sizeDelta.x, widac);
                h = aktY + widac + (Tel ? 20f : 24f);
            }
            // WysokoscPlyty gets the selected tab's height, then Za places the subtitle after the
            // new title.
            WysokoscPlyty(h);
            Za(plN, plPod);

            // Everything below fills the card and is skipped when the card was not built.
            if (nazwa == null) return;
            nazwa.text = menu.playerNameText != null ? menu.playerNameText.text : PlayerPrefs.GetString("bramevel.playerName", "");
            inic.text = menu.playerInitialsText != null ? menu.playerInitialsText.text : "";
            miejsce.text = Miejsce();

            // The running discipline switches the level, XP and weekly totals to their running
            // counterparts.
            bool bieg = DyscyplinaGry.Bieganie;
            int lvl = bieg ? RideLog.RunLevel : RideLog.Level;
            float xpIn = bieg ? RideLog.RunLevelXpInto : RideLog.LevelXpInto;
            poziom.text = "POZIOM " + lvl;
            // XP is shown against a fixed 1000 per level, and the bar fraction is clamped to 0..1.
            // For example, 450 XP fills 45% of xpSzer.
            xp.text = Mathf.RoundToInt(xpIn) + " / 1000 XP";
            xpPasek.sizeDelta = new Vector2(xpSzer * Mathf.Clamp01(xpIn / 1000f), 8f);
            // The badge count is copied from the ProfileScreen label, or "0" when it is missing.
            odzn.text = ps != null && ps.badgesText != null ? ps.badgesText.text : "0";
            dni.text = RideLog.ActiveDays.ToString();
            pkt.text = MenuNowe.Tys(PlayerPrefs.GetInt("bramevel.points", 0));

            float czas = bieg ? RideLog.RunWeekTimeSec : RideLog.WeekTimeSec;
            float dystans = bieg ? RideLog.RunWeekDistM : RideLog.WeekDistM;
            float kcal = bieg ? RideLog.RunWeekKcal : RideLog.WeekKcal;
            int jazd = 0;
            // Counts days of the week with any minutes, so two rides on the same day count as one.
            for (int d = 0; d < 7; d++)
                if ((bieg ? RideLog.RunWeekMinutes(d) : RideLog.WeekMinutes(d)) > 0f) jazd++;
            // For example, 5430 s → "1 h 30 min".
            tydzW[0].text = Mathf.FloorToInt(czas / 3600f) + " h " + Mathf.FloorToInt(czas % 3600f / 60f) + " min";
            tydzW[1].text = MenuNowe.L1(dystans / 1000f) + " km";
            tydzW[2].text = Mathf.RoundToInt(kcal) + " kcal";
            tydzW[3].text = jazd.ToString();
        }

        /// <summary>
        /// Gives "city · club", drops the city part when it is empty, and uses "bez klubu" / "no
        /// club" when there is no club.
        /// </summary>
        private string Miejsce()
        {
            string city = PlayerPrefs.GetString("bramevel.city", "");
            string club = PlayerPrefs.GetString("bramevel.club", "");
            return (city.Length > 0 ? city + " · " : "") + (club.Length > 0 ? club : Jezyk.En ? "no club" : "bez klubu");
        }

        private string Kto()
        {
            // Player name from the menu label or the stored name, prefixed to Miejsce with a
            // separator when non-empty.
            string en = menu.playerNameText != null ? menu.playerNameText.text : PlayerPrefs.GetString("bramevel.playerName", "");
            return (en.Length > 0 ? en + " · " : "") + Miejsce();
        }

        /// <summary>
        /// Polish plural: 1 → jazda; last digit 2–4 except 12–14 → jazdy; anything else, 0 included
        /// → jazd. For example, 3 jazdy, 13 jazd, 22 jazdy, 21 jazd.
        /// </summary>
        private static string Jazdy(int n)
        {
            int j = n % 10, s = n % 100;
            if (n == 1) return "jazda";
            return j >= 2 && j <= 4 && !(s >= 12 && s <= 14) ? "jazdy" : "jazd";
        }

        /// <summary>Karta usługi jest połączona, gdy któryś z jej napisów to mówi.</summary>
        private static bool Polaczona(RectTransform karta)
        {
            // A null card is not connected. All child texts, inactive ones included, are checked
            // for the listed prefixes or phrase, case variants as written.
            if (karta == null) return false;
            foreach (TMP_Text t in karta.GetComponentsInChildren<TMP_Text>(true))
            {
                string s = t.text ?? "";
                if (s.StartsWith("połączono") || s.StartsWith("Połączono") || s.StartsWith("POŁĄCZONO") || s.Contains("połączone konto")
                    || s.StartsWith("połączone"))
                    return true;
            }
            return false;
        }

        private void UstawPol(int i, bool on, string guzik)
        {
            // Connected: the status badge is shown, the button turns olive and the left stripe
            // turns lime. Otherwise blue with the plain stripe. The button caption is whatever is
            // passed in.
            Pol p = pol[i];
            p.st.gameObject.SetActive(on);
            p.g.t.text = guzik;
            MenuNowe.KolorGuzika(p.g, on ? MenuNowe.Oliwka : MenuNowe.Niebieski, Color.white);
            p.lewa.color = on ? MenuNowe.Lim : MenuNowe.Lewa;  // sukces na lewej krawedzi
        }

        private void UstawPolKarta(int i, RectTransform karta)
        {
            // The card is hidden when its source is missing. Otherwise the button caption comes
            // from the source button's text, falling back to ROZŁĄCZ or POŁĄCZ. It is enabled only
            // if the source button exists, is interactable and is active in the hierarchy.
            Pol p = pol[i];
            bool ist = karta != null;
            p.tlo.gameObject.SetActive(ist);
            if (!ist) return;
            bool on = Polaczona(karta);
            UnityEngine.UI.Button prz = PrzyciskKarty(karta);
            TMP_Text txt = prz != null ? prz.GetComponentInChildren<TMP_Text>(true) : null;
            UstawPol(i, on, txt != null ? txt.text : (on ? "ROZŁĄCZ" : "POŁĄCZ"));
            MenuNowe.Dostepny(p.g, prz != null && prz.interactable && prz.gameObject.activeInHierarchy);
        }

        /// <summary>Lista aktywności ekranu profilu (ActContent); stamtąd biorą się gotowe teksty.</summary>
        private Transform AktZrodlo()
        {
            // Searches the whole ProfileScreen hierarchy, inactive objects included, for the first
            // transform named ActContent; null without ps or a match.
            if (ps == null) return null;
            foreach (Transform t in ps.GetComponentsInChildren<Transform>(true))
                if (t.name == "ActContent") return t;
            return null;
        }

        private int LiczAktywnosci()
        {
            // Counts only active rows that are not the template and have a "T" child, the same
            // filter Aktywnosci uses.
            Transform s = AktZrodlo();
            int n = 0;
            if (s != null)
                for (int i = 0; i < s.childCount; i++)
                {
                    Transform r = s.GetChild(i);
                    if (r.gameObject.activeSelf && r.name != "RowTemplate" && r.Find("T") != null) n++;
                }
            return n;
        }

        private void Aktywnosci()
        {
            Transform s = AktZrodlo();
            // The signature joins title, S, W and the FIT button caption (or "-") for each row. An
            // unchanged signature skips the rebuild.
            var sb = new System.Text.StringBuilder();
            var wiersze = new List<Transform>();
            if (s != null)
                for (int i = 0; i < s.childCount; i++)
                {
                    Transform r = s.GetChild(i);
                    if (!r.gameObject.activeSelf || r.name == "RowTemplate" || r.Find("T") == null) continue;
                    wiersze.Add(r);
                    sb.Append(T(r, "T")).Append('|').Append(T(r, "S")).Append('|').Append(T(r, "W")).Append('|');
                    Transform f = r.Find("BtnFit");
                    sb.Append(f != null && f.gameObject.activeSelf
                        ? f.GetComponentInChildren<TMP_Text>(true).text : "-").Append(';');
                }
            // Lista buduje się od nowa tylko, gdy zmieniła się jej treść.
            string syg = sb.ToString();
            if (sygAkt != null && syg == sygAkt) return;
            sygAkt = syg;
            // Old rows are removed back to front before the new ones are created.
            for (int i = aktR.childCount - 1; i >= 0; i--) Destroy(aktR.GetChild(i).gameObject);

            float y = 0f;
            // Rows take the viewport width.
            float w = ((RectTransform)aktR.parent).sizeDelta.x;
            float wK = Tel ? 76f : 66f;
            float krok = wK + 8f;
            float ox = Tel ? 16f : 22f;
            float fy = Tel ? 177f : 196f;
            float fh = Tel ? 60f : 48f;
            float wFit = Tel ? 12f : 18f;
            foreach (Transform r in wiersze)
            {
                Image k = MenuNowe.Prost(aktR, "J", 0f, y, w, wK, new Color(0.02f, 0.043f, 0.118f, 0.6f));
                MenuNowe.Prost(k.transform, "Lewa", 0f, 0f, 4f, wK, MenuNowe.Lewa);
                // Text width leaves room for the FIT button, its right margin and a 14 gap.
                float dx = w - ox - fy - wFit - 14f;
                Transform fit = r.Find("BtnFit");
                TMP_Text tT = MenuNowe.Napis(k.transform, "T", T(r, "T"), ox, (Tel ? 17f : 12f) - 3f, dx, 26f, Tel ? 15f : 16.5f,
                    MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Left);
                tT.gameObject.AddComponent<JezykBez>();
                // The second line shows the W text, then the S text.
                MenuNowe.Napis(k.transform, "S", T(r, "W") + " · " + T(r, "S"), ox, Tel ? 38f : 34f, dx, 22f, Tel ? 15f : 15.5f,
                    MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.Left);
                if (fit != null && fit.gameObject.activeSelf)
                {
                    Button btn = fit.GetComponent<Button>();
                    TMP_Text fT = fit.GetComponentInChildren<TMP_Text>(true);
                    string txt = fT != null ? fT.text : "POBIERZ .FIT";
                    // The download icon and blue color are used only while the caption reads
                    // "POBIERZ .FIT"; any other caption makes the button olive. A click presses
                    // the source button, clears sygAkt so the list is rebuilt, and calls Teraz.
                    MenuNowe.GuzikZnak(k.transform, "Fit", txt == "POBIERZ .FIT" ? "pobierz" : null,
                        txt, w - wFit - fy, (wK - fh) * 0.5f, fy, fh,
                        txt == "POBIERZ .FIT" ? MenuNowe.Niebieski : MenuNowe.Oliwka, Color.white, Tel ? 15f : 13.5f,
                        () => { if (btn != null) btn.onClick.Invoke(); sygAkt = null; Teraz(); });
                }
                y += krok;
            }

            // With no rows, a single message is shown and the content height becomes 60.
            if (wiersze.Count == 0)
            {
                MenuNowe.Napis(aktR, "Pusto", DyscyplinaGry.Bieganie
                        ? "Brak aktywności. Czas na pierwszy bieg!" : "Brak aktywności. Czas na pierwszą jazdę!",
                    0f, 0f, w, 60f, Tel ? 15f : 17f, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.Left);
                y = 68f;
            }
            // Height is the last row end minus the trailing 8 gap, at least 60. For example, three
            // desktop rows of 74 give 222 − 8 = 214.
            aktR.sizeDelta = new Vector2(0f, Mathf.Max(60f, y - 8f));
            DotykOdNowa();
        }

        private static string T(Transform r, string n)
        {
            // Returns the named child's text, or an empty string when the child or its TMP_Text is
            // missing.
            Transform t = r.Find(n);
            TMP_Text txt = t != null ? t.GetComponent<TMP_Text>() : null;
            return txt != null ? txt.text : "";
        }

        /// <summary>Ustawia drugi napis tuż za końcem pierwszego.</summary>
        private void Za(TMP_Text glowny, TMP_Text obok)
        {
            // The mesh is updated so textBounds match the current text. Nothing moves when the
            // title is empty (width ≤ 1), and the subtitle is only moved when its x differs by
            // more than 0.5.
            glowny.ForceMeshUpdate();
            float szer = glowny.textBounds.size.x;
            if (szer <= 1f) return;
            RectTransform rt = obok.rectTransform;
            float x = glowny.rectTransform.anchoredPosition.x + glowny.textBounds.min.x + szer + (Tel ? 12f : 14f);
            if (Mathf.Abs(rt.anchoredPosition.x - x) > 0.5f)
                rt.anchoredPosition = new Vector2(x, rt.anchoredPosition.y);
        }

        /// <summary>Przełącza zakładkę z zewnątrz.</summary>
        public void DebugWybor(string w) { wybor = w; Teraz(); }

        /// <summary>
        /// References for one connection card, filled in BudujPolaczenia and updated by UstawPol
        /// and UstawPolKarta.
        /// </summary>
        private class Pol
        {
            public Image tlo;
            public Image[] ramka;
            public Image lewa;
            public TMP_Text n;
            public TMP_Text p;
            public TMP_Text em;
            /// <summary>
            /// Status badge, shown only while the service counts as connected.
            /// </summary>
            public RectTransform st;
            public TMP_Text stT;
            public MenuNowe.GuzikUi g;
        }
    }
}
