/*
 * Draws the workout library page for rides and runs, with one layout for desktop and tablet, one
 * for narrow landscape and one for portrait. Each build method sets the shared layout fields
 * (widths, insets, chart height, font sizes) before BudujPlyte and BudujPanel read them. Odswiez
 * merges the saved workouts with three cached FTP test definitions and compares a signature string
 * with the last one. Only when the signature changes does it rebuild the filter pills and rows and
 * call Pokaz, which fills the plate (chart, FTP line, time axis, zone bar, legend, blocks) and the
 * stats panel. Button actions hand off to WorkoutsScreen, FtpTestRun, WorkoutRun and the ride
 * menu.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using GarvoRia.Ftp;

namespace GarvoRia
{
    using static MenuNowe;

    /// <summary>Strona TRENINGI w nowym pokroju, wspolna dla rolki i biegu.
    /// Lewa kolumna: filtry, lista (klik zaznacza trening) i przyciski NOWY
    /// TRENING, TEST FTP, IMPORT. Srodkowa plyta: wykres z linia FTP, os czasu,
    /// pasek i legenda stref, bloki. Prawa kolumna: opis, statystyki, EDYTUJ,
    /// USUŃ i JEDŹ. Testy FTP to pozycje listy budowane przez
    /// FtpTestRun.BuildDef; ramp testy wymagaja trybu ERG trenazera.
    /// Logika edytora i listy zostaje w WorkoutsScreen.</summary>
    public class TreningiNowe : EkranStrona
    {
        /// <summary>
        /// Cached WorkoutsScreen found by Ekran; while it is null Odswiez does nothing and the page
        /// counts as visible.
        /// </summary>
        private WorkoutsScreen ws;
        /// <summary>
        /// Used only in portrait: true shows krok2 (plate and panel), false shows krok1 (filters
        /// and list).
        /// </summary>
        private bool szczegoly;
        /// <summary>
        /// Key of the active filter pill; "wszystkie" shows every workout, any other value must
        /// equal a Grupa result to show a row.
        /// </summary>
        private string filtr = "wszystkie";
        /// <summary>
        /// Id of the selected workout; Wybrany replaces it with the first visible id when it no
        /// longer matches a visible row.
        /// </summary>
        private string wybranyId = "";
        /// <summary>
        /// Signature of the list last drawn; setting it to "" makes the next Odswiez rebuild
        /// filters, rows and details.
        /// </summary>
        private string sygListy = "";
        /// <summary>
        /// Label and value texts of the four stat tiles; Pokaz fills them by fixed index and
        /// UlozPanel positions their parent tiles.
        /// </summary>
        private readonly TMP_Text[] statN = new TMP_Text[4];
        private readonly TMP_Text[] statW = new TMP_Text[4];
        /// <summary>
        /// Columns in the blocks grid under the legend: 4 on desktop, 2 in the other layouts.
        /// </summary>
        private int kolBlokow = 4;
        /// <summary>
        /// Makes the first Odswiez after a build run UlozPrzyciskiListy even if no button
        /// visibility changed.
        /// </summary>
        private bool przyciskiPo = true;

        /// <summary>
        /// Containers and texts created by the build methods; the next build replaces them, so they
        /// always belong to the current layout.
        /// </summary>
        private RectTransform filtryR;
        private RectTransform listaR;
        private RectTransform plytaR;
        private RectTransform panelR;
        private RectTransform krok1;
        private RectTransform krok2;
        private TMP_Text plN;
        private TMP_Text plPod;
        private TMP_Text panN;
        private TMP_Text panOpis;
        private TMP_Text uwaga;
        private TMP_Text status;
        private WykresTreningu wykres;
        private RawImage ftpLinia;
        private RectTransform ftpTlo;
        private TMP_Text ftpT;
        private RectTransform osR;
        private RectTransform strefyR;
        private RectTransform legendaR;
        private RectTransform blokiR;
        private RectTransform kreskaBlokow;
        private GuzikUi gEdytuj;
        private GuzikUi gUsun;
        private GuzikUi gJedz;
        private GuzikUi gNowy;
        private GuzikUi gTest;
        private GuzikUi gImport;
        /// <summary>
        /// Layout sizes written by each build method: PW and PI are plate width and inset, WykH
        /// chart height, LW list width, RH and RG row height and gap, MiniW mini chart width, ZW
        /// and ZI panel width and inset.
        /// </summary>
        private float PW;
        private float PI;
        private float WykH;
        private float LW;
        private float RH;
        private float RG;
        private float MiniW;
        private float ZW;
        private float ZI;
        /// <summary>
        /// Font sizes for a list row's name, group line and duration, read by BudujListe.
        /// </summary>
        private float krojN;
        private float krojP;
        private float krojKm;

        private WorkoutsScreen Ekran()
        {
            // Looks on this object first, then in children including inactive ones.
            WorkoutsScreen z = GetComponent<WorkoutsScreen>();
            if (z == null) z = GetComponentInChildren<WorkoutsScreen>(true);
            return z;
        }
        protected override string Nazwa { get { return "strona TRENINGI"; } }
        protected override bool NaUrzadzeniach { get { return true; } }
        protected override Vector4 ScenaTla { get { return new Vector4(960f, 700f, 560f, 170f); } }
        protected override bool Widoczna
        {
            get
            {
                if (ws == null) ws = Ekran();
                // Hides the page whenever the list view of WorkoutsScreen is inactive, as while
                // the editor opened by Edytuj is shown.
                return ws == null || ws.viewList == null || ws.viewList.activeInHierarchy;
            }
        }

        protected override void Buduj(RectTransform R)
        {
            // Resets per-build state: the import source is looked up again, and clearing the step
            // containers makes UstawKrok return early outside portrait.
            if (ws == null) ws = Ekran();
            importZrodlo = null;
            krok1 = krok2 = null;
            przyciskiPo = true;
            Naglowek(R, "TRENINGI", "", new UnityAction(Wstecz));
            if (Komp || Tab) BudujKomputer(R);
            else if (Poz) BudujPoz(R);
            else BudujPion(R);
            // Forces the next Odswiez to rebuild the list into the new containers.
            sygListy = "";
        }

        /// <summary>Zakladki BIBLIOTEKA i KREATOR. BIBLIOTEKA wraca ze szczegolow
        /// do listy, KREATOR otwiera nowy trening.</summary>
        private void Zakladki(RectTransform R, float x, float y, float w, float h, float kroj)
        {
            // The BIBLIOTEKA tab leaves details only when they are open; KREATOR starts a new
            // workout through WorkoutsScreen.
            UiSlantRect lew = Skos(R, "ZakBiblioteka", x, y, w, h, Lim, SkosDla(h), true, true, true);
            Napis(lew.transform, "T", "BIBLIOTEKA", 22f, 0f, w - 44f, h, kroj, Granat, Tytul, TextAlignmentOptions.Center);
            Klik(lew, () => { if (szczegoly) { szczegoly = false; UstawKrok(); } }).jasnosc = 1.05f;
            UiSlantRect pra = Skos(R, "ZakKreator", x + w + 8f, y, w, h, Hex2(14, 27, 69, 0.94f), SkosDla(h), true, true, true);
            Napis(pra.transform, "T", "KREATOR", 22f, 0f, w - 44f, h, kroj, Jasny, Tytul, TextAlignmentOptions.Center);
            Klik(pra, () => { if (ws != null) ws.UiNew(); }).jasnosc = 1.22f;
        }

        /// <summary>
        /// Desktop and tablet use fixed coordinates, with DX widening the plate and shifting the
        /// right column.
        /// </summary>
        private void BudujKomputer(RectTransform R)
        {
            tytulT.rectTransform.sizeDelta = new Vector2(440f, 64f);
            Zakladki(R, 730f + DX * 0.5f, 36f, 226f, 68f, 21f);
            PW = 840f + DX; PI = 26f; WykH = 340f;
            LW = 440f; RH = 78f; RG = 6f; MiniW = 112f;
            ZW = 424f; ZI = 22f;
            krojN = 15f; krojP = 13.5f; krojKm = 16f;
            kolBlokow = 4;

            // Przewijana's parent is the scroll viewport; BudujListe reads its height to make row
            // content at least that tall.
            RectTransform L = Pusty(R, "KolL", 64f, 176f, 440f, 760f);
            filtryR = Pusty(L, "Filtry", 0f, 0f, 440f, 36f);
            listaR = Przewijana(L, "Lista", 0f, 48f, 440f, 560f, out _);
            gNowy = GuzikZnak(L, "Nowy", "plus", "NOWY TRENING", 0f, 622f, 206f, 48f, Niebieski, Color.white, 13.5f,
                () => { if (ws != null) ws.UiNew(); });
            gTest = GuzikZnak(L, "TestFtp", "moc", "TEST FTP", 214f, 622f, 147f, 48f, Oliwka, Color.white, 13.5f,
                TestFtp);
            gImport = GuzikZnak(L, "Import", "plus", "IMPORT ZE ZDJĘCIA", 0f, 680f, 260f, 48f, Oliwka, Color.white, 13.5f,
                Import);

            RawImage P = Plyta(R, "Plyta", 540f, 196f, PW, 588f, 0.95f, 0.93f);
            plytaR = P.rectTransform;
            BudujPlyte(plytaR, 26f, 26f, 26f, 16f);

            RectTransform Z = Pusty(R, "KolP", 1432f + DX, 176f, 424f, 780f);
            RawImage panel = Plyta(Z, "Panel", 0f, 0f, ZW, 560f, 0.94f, 0.9f);
            panelR = panel.rectTransform;
            BudujPanel(panelR, false);
            // JEDŹ sits under the panel across its full width.
            gJedz = GuzikKonca(Z, "Jedz", "graj", "JEDŹ", 0f, 574f, ZW, 104f, 46f, SkosDla(104f), Lim, Jedz);
            MenuNowePochyl.Zaloz(L, MenuNowePochyl.Rola.L);
            MenuNowePochyl.Zaloz(plytaR, MenuNowePochyl.Rola.Plyta);
            MenuNowePochyl.Zaloz(Z, MenuNowePochyl.Rola.P);
        }

        /// <summary>
        /// Narrow landscape: three columns filling the height above a footer, with plate and panel
        /// as scroll views whose content height is set through WysokoscTresci.
        /// </summary>
        private void BudujPoz(RectTransform R)
        {
            Zakladki(R, X0 + 418f, 9f, 206f, 58f, 17f);
            LW = 340f; RH = 76f; RG = 6f; MiniW = 84f;
            ZW = 290f; ZI = 18f; PI = 18f; WykH = 200f;
            krojN = 13.5f; krojP = 15f; krojKm = 16f;
            kolBlokow = 2;

            // Column height: the full height minus the 76 px header and a 6 px bottom margin. The
            // list takes what remains below the 66 px filter area, above a 24 px gap and one 52 px
            // button row.
            float stopka = FH - 6f - 76f;
            RectTransform L = Pusty(R, "KolL", X0, 76f, LW, stopka);
            filtryR = Pusty(L, "Filtry", 0f, 0f, LW, 44f);
            float razem = 52f;
            listaR = Przewijana(L, "Lista", 0f, 66f, LW, stopka - 66f - 24f - razem, out _);
            // These button positions are provisional; UlozPrzyciskiListy moves them on the first
            // Odswiez, once it knows whether IMPORT is shown.
            gNowy = GuzikZnak(L, "Nowy", "plus", "NOWY TRENING", 0f, stopka - razem, 195f, razem, Niebieski, Color.white, 13f,
                () => { if (ws != null) ws.UiNew(); });
            gTest = GuzikZnak(L, "TestFtp", "moc", "TEST FTP", 203f, stopka - razem, LW - 203f, razem, Oliwka, Color.white, 13f,
                TestFtp);
            gImport = GuzikZnak(L, "Import", "plus", "IMPORT", 0f, stopka - razem, 120f, razem, Oliwka, Color.white, 13f,
                Import);

            // The plate fills the gap between the left column and the right-aligned panel, with 16
            // px on each side.
            float plytaX = X0 + LW + 16f, zonaX = X1 - ZW;
            PW = zonaX - 16f - plytaX;
            RectTransform P = PlytaPrzewijana(R, "Plyta", plytaX, 76f, PW, stopka, out _);
            plytaR = P;
            BudujPlyte(P, 18f, 20f, 22f, 15f);

            // The panel stops 10 px above the 70 px JEDŹ button pinned to the bottom of the frame.
            float pz = FH - 6f - 70f - 10f - 76f;
            RectTransform panel = PlytaPrzewijana(R, "Panel", zonaX, 76f, ZW, pz, out _);
            panelR = panel;
            BudujPanel(panel, true);
            gJedz = GuzikKonca(rama, "Jedz", "graj", "JEDŹ", zonaX, FH - 6f - 70f, ZW, 70f, 31f, 22f, LimJedz, Jedz);
            MenuNowePochyl.Zaloz(L, MenuNowePochyl.Rola.Srodek);
        }

        private void BudujPion(RectTransform R)
        {
            // Full content width; the two tabs split it with an 8 px gap, so CW 600 gives each tab
            // floor(296) = 296 px.
            float CW = X1 - X0;
            float span = Mathf.Floor((CW - 8f) * 0.5f);
            Zakladki(R, X0, 92f, span, 64f, 19f);
            RectTransform pod = podsT.rectTransform;
            pod.anchoredPosition = new Vector2(X0, -166f);
            pod.sizeDelta = new Vector2(CW, 22f);
            float bez = 200f;
            LW = CW; RH = 76f; RG = 6f; MiniW = 112f;
            ZW = CW; ZI = 18f; PI = 18f; WykH = 230f; PW = CW;
            krojN = 15f; krojP = 15f; krojKm = 16f;
            kolBlokow = 2;

            // Krok 1: filtry, lista i przyciski pod lista.
            krok1 = Pusty(R, "Krok1", 0f, 0f, FW, 2000f);
            // Everything starts 200 px down, below the header, tabs and subtitle; the buttons are
            // left at y 0 until BudujListe stacks them under the rows.
            filtryR = Pusty(krok1, "Filtry", X0, bez, CW, 52f);
            listaR = Pusty(krok1, "Lista", X0, bez + 78f, CW, 600f);
            gNowy = GuzikZnak(krok1, "Nowy", "plus", "NOWY TRENING", X0, 0f, 222f, 60f, Niebieski, Color.white, 15f,
                () => { if (ws != null) ws.UiNew(); });
            gTest = GuzikZnak(krok1, "TestFtp", "moc", "TEST FTP", X0 + 230f, 0f, 156f, 60f, Oliwka, Color.white, 15f,
                TestFtp);
            gImport = GuzikZnak(krok1, "Import", "plus", "IMPORT ZE ZDJĘCIA", X0, 0f, 280f, 60f, Oliwka, Color.white, 15f,
                Import);

            // krok2 overlaps krok1 at the same origin; only one is active at a time, decided by
            // szczegoly.
            krok2 = Pusty(R, "Krok2", 0f, 0f, FW, 2000f);
            RawImage P = Plyta(krok2, "Plyta", X0, bez, CW, 562f, 0.94f, 0.9f);
            plytaR = P.rectTransform;
            BudujPlyte(plytaR, 18f, 22f, 22f, 15f);
            RawImage panel = Plyta(krok2, "Panel", X0, bez + 576f, CW, 382f, 0.94f, 0.9f);
            panelR = panel.rectTransform;
            BudujPanel(panelR, true);
            // JEDŹ in portrait is a pinned bottom button rather than a child of the panel.
            gJedz = GotowePrzyklejony("graj", "JEDŹ", Jedz);

            // Shows the step matching the current szczegoly value and sizes the scroll column for
            // it.
            UstawKrok();
        }

        private void BudujPlyte(RectTransform P, float pi, float ty, float tk, float pk)
        {
            // pi is the plate inset, ty the title top, tk the title font size and pk the subtitle
            // font size; PI is stored for Za.
            PI = pi;
            float pw = PW - 2f * pi;
            plN = Napis(P, "Naglowek", "", pi, ty - 3f, pw * 0.62f, tk * 1.4f, tk, Tekst, Tytul, TextAlignmentOptions.MidlineLeft);
            plN.gameObject.AddComponent<JezykBez>();
            // The subtitle's x is provisional; Za moves it just past the title once the title text
            // is known.
            plPod = Napis(P, "Pod", "", pi + 300f, ty + (tk - pk) * 0.6f, 420f, pk * 1.4f, pk, Lim, Gruby, TextAlignmentOptions.MidlineLeft);

            // Chart top: below the title line, with 12 px on phones and 18 px otherwise.
            float wy = ty + tk * 1.1f + (Tel ? 12f : 18f);
            Image wtlo = Prost(P, "WykresTlo", pi, wy, pw, WykH, new Color(0.02f, 0.043f, 0.118f, 0.55f));
            wykres = Pusty(wtlo.transform, "Wykres", 0f, 0f, pw, WykH).gameObject.AddComponent<WykresTreningu>();
            wykres.raycastTarget = false;
            wykres.odstep = 3f;
            // FTP line and label are children of the chart background, so Pokaz positions them in
            // chart coordinates from the top.
            ftpLinia = Foto(wtlo.transform, "Ftp", 0f, 0f, pw, 2f);
            ftpLinia.texture = Kreski;
            // Tiling the 12 px dash texture once every 12 px keeps each dash 6 px long at any
            // chart width, e.g. pw 788 repeats it about 65.7 times.
            ftpLinia.uvRect = new Rect(0f, 0f, pw / 12f, 1f);
            ftpLinia.color = new Color(0.93f, 0.95f, 1f, 0.8f);
            ftpTlo = Prost(wtlo.transform, "FtpTlo", 8f, 0f, 96f, 20f, new Color(0.02f, 0.043f, 0.118f, 0.82f)).rectTransform;
            ftpT = Napis(ftpTlo, "T", "", 7f, 0f, 88f, 20f, 13f, Tekst, Gruby, TextAlignmentOptions.MidlineLeft);
            ftpT.fontStyle = FontStyles.Bold;

            // Axis, zone bar, legend, divider and blocks stack under the chart; Pokaz later moves
            // the divider and blocks down to fit the wrapped legend height.
            float oy = wy + WykH + 6f;
            osR = Pusty(P, "Os", pi, oy, pw, 22f);
            strefyR = Pusty(P, "Strefy", pi, oy + 34f, pw, 14f);
            legendaR = Pusty(P, "Legenda", pi, oy + 58f, pw, 24f);
            kreskaBlokow = Prost(P, "KreskaBlokow", pi, oy + 90f, pw, 1f, Hex2(34, 52, 106)).rectTransform;
            blokiR = Pusty(P, "Bloki", pi, oy + 103f, pw, 56f);
        }

        private void BudujPanel(RectTransform Z, bool tel)
        {
            // Inner panel width; the title, description and tile rows use it.
            float pw = ZW - 2f * ZI;
            float kn = tel ? 22f : 25f, kp = tel ? 15f : 16f;
            panN = Napis(Z, "Naglowek", "", ZI, tel ? 18f : 21f, pw, kn * 1.32f, kn, Tekst, Tytul);
            panN.gameObject.AddComponent<JezykBez>();
            panOpis = Napis(Z, "Opis", "", ZI, tel ? 52f : 59f, pw, 46f, kp, Tekst2, Tekstowy, TextAlignmentOptions.TopLeft, true);
            // Cztery kafelki statystyk 2x2; uklad ustawia UlozPanel.
            for (int i = 0; i < 4; i++)
            {
                // Tiles start at 10 by 10 px at the origin; UlozPanel gives them real size and
                // position after each content change.
                Image t = Prost(Z, "Stat" + i, 0f, 0f, 10f, 10f, Pole2);
                statN[i] = Napis(t.transform, "N", "", 12f, 9f, 10f, Pion ? 19f : 16f, Pion ? 14f : 12f, Podpis, Tytul);
                statN[i].characterSpacing = 2f;
                statW[i] = Napis(t.transform, "W", "", 12f, 26f, 10f, 30f, Poz ? 20f : 24f, Tekst, Gruby);
                statW[i].fontStyle = FontStyles.Bold;
            }
            float wysP = tel ? 60f : 48f, krP = tel ? 15f : 13.5f;
            // Both buttons start at y 0; UlozPanel places them depending on which of them Pokaz
            // left active.
            gEdytuj = GuzikZnak(Z, "Edytuj", "olowek", "EDYTUJ", ZI, 0f, tel ? 142f : 134f, wysP, Niebieski, Color.white, krP,
                () => Edytuj());
            gUsun = GuzikZnak(Z, "Usun", "kosz", "USUŃ", ZI, 0f, tel ? 119f : 113f, wysP, Oliwka, Color.white, krP,
                () => Usun());

            // The note and status heights follow their text, measured in UlozPanel.
            uwaga = Napis(Z, "Uwaga", "", ZI, 0f, pw, 66f, tel ? 15f : 14.5f, Szary, Tekstowy, TextAlignmentOptions.TopLeft, true);
            status = Napis(Z, "Status", "", ZI, 0f, pw, 60f, tel ? 15f : 14.5f, Tekst2, Tekstowy, TextAlignmentOptions.TopLeft, true);
        }

        /// <summary>Uklada panel z gory na dol: opis, kafelki, przyciski, uwaga
        /// i status; wysokosc panelu idzie za trescia.</summary>
        private void UlozPanel()
        {
            RectTransform Z = panelR;
            float w = ZW - 2f * ZI;
            // Description height is its wrapped text height in the current language, kept between
            // 22 and 70 px.
            float hn = Mathf.Max(22f, Mathf.Ceil(panOpis.GetPreferredValues(Jezyk.T(panOpis.text), w, 0f).y));
            hn = Mathf.Min(hn, 70f);
            panOpis.rectTransform.sizeDelta = new Vector2(w, hn);
            float y = (Tel ? 52f : 59f) + hn + (Tel ? 15f : 16f);
            // Two tile columns with gap nw; e.g. panel width 380 and gap 10 give floor((380 - 10)
            // / 2) = 185 px per tile.
            float nw = Poz ? 6f : 10f, wn = Mathf.Floor((w - nw) / 2f);
            float wy = Poz ? 56f : (Pion ? 68f : 64f);
            for (int i = 0; i < 4; i++)
            {
                RectTransform t = (RectTransform)statN[i].transform.parent;
                // Tile i goes to column i % 2 and row i / 2, so tiles 0 and 1 form the top row.
                t.anchoredPosition = new Vector2(ZI + (i % 2) * (wn + nw), -(y + (i / 2) * (wy + nw)));
                t.sizeDelta = new Vector2(wn, wy);
                statN[i].rectTransform.sizeDelta = new Vector2(wn - 20f, Pion ? 19f : 16f);
                statW[i].rectTransform.sizeDelta = new Vector2(wn - 20f, wy - 30f);
                statN[i].rectTransform.anchoredPosition = new Vector2(12f, -(Poz ? 8f : 10f));
                statW[i].rectTransform.anchoredPosition = new Vector2(12f, -(Poz ? 24f : 27f));
            }
            // Moves y below both tile rows, the gap between them and a 14 px margin.
            y += 2 * wy + nw + 14f;
            // Button visibility comes from Pokaz (editable workouts only); hidden buttons take no
            // space.
            bool e = gEdytuj.tlo.gameObject.activeSelf, u = gUsun.tlo.gameObject.activeSelf;
            float pwP = gEdytuj.tlo.rectTransform.sizeDelta.y;
            if (e | u)
            {
                if (Poz)
                {
                    // Waski panel: przyciski jeden pod drugim.
                    if (e) { Y(gEdytuj.tlo.rectTransform, ZI, y); y += pwP + 8f; }
                    if (u) { Y(gUsun.tlo.rectTransform, ZI, y); y += pwP + 8f; }
                    y += 4f;
                }
                else
                {
                    // Obok siebie, USUŃ za EDYTUJ.
                    Y(gEdytuj.tlo.rectTransform, ZI, y);
                    // When EDYTUJ is hidden, USUŃ moves to the left edge instead of leaving a gap.
                    Y(gUsun.tlo.rectTransform, e ? ZI + gEdytuj.tlo.rectTransform.sizeDelta.x + 8f : ZI, y);
                    y += pwP + 12f;
                }
            }
            float hu = Mathf.Ceil(uwaga.GetPreferredValues(Jezyk.T(uwaga.text), w, 0f).y) + 4f;
            uwaga.rectTransform.sizeDelta = new Vector2(w, hu);
            Y(uwaga.rectTransform, ZI, y);
            y += hu + 8f;
            // Empty status takes no vertical space, but its rect keeps at least 1 px height.
            float hs = string.IsNullOrEmpty(status.text) ? 0f : Mathf.Ceil(status.GetPreferredValues(Jezyk.T(status.text), w, 0f).y) + 4f;
            status.rectTransform.sizeDelta = new Vector2(w, Mathf.Max(1f, hs));
            Y(status.rectTransform, ZI, y);
            y += hs;
            // The landscape panel scrolls, so only its content height changes; in portrait the
            // panel itself grows.
            if (Poz) WysokoscTresci(Z, y + 18f);
            else if (Pion)
            {
                float tresc = y + 18f;
                Z.sizeDelta = new Vector2(Z.sizeDelta.x, tresc);
                // Przy otwartych szczegolach kolumna rosnie razem z panelem.
                if (szczegoly) WysokoscKolumny(-Z.anchoredPosition.y + tresc);
            }
        }

        /// <summary>
        /// Takes y growing downward and writes it as the negative anchored y used by top-anchored
        /// rects.
        /// </summary>
        private static void Y(RectTransform rt, float x, float y) { rt.anchoredPosition = new Vector2(x, -y); }

        /// <summary>Przerywana linia FTP: 6 px kreski i 6 px przerwy,
        /// powtarzane wzdluz wykresu.</summary>
        private static Texture2D Kreski
        {
            // Created once on first use and shared by every instance through the static field; the
            // flags keep it out of the saved scene and unloads.
            get
            {
                if (kreski != null) return kreski;
                Texture2D t = new Texture2D(12, 1, TextureFormat.RGBA32, false) { name = "mn_kreski" };
                t.wrapMode = TextureWrapMode.Repeat;
                t.filterMode = FilterMode.Point;
                t.hideFlags = HideFlags.HideAndDontSave;
                kreski = t;
                Color32[] p = new Color32[12];
                for (int i = 0; i < 12; i++) p[i] = i < 6 ? new Color32(255, 255, 255, 255) : new Color32(255, 255, 255, 0);
                kreski.SetPixels32(p);
                // Uploads the pixels and drops the CPU copy, since the texture is never edited
                // again.
                kreski.Apply(false, true);
                return kreski;
            }
        }

        /// <summary>
        /// Backing field for Kreski; null until the first read.
        /// </summary>
        private static Texture2D kreski;

        // Dane listy

        private static bool Bieg { get { return DyscyplinaGry.Bieganie; } }

        /// <summary>Na rolce za treningami ida testy FTP. Definicje budowane
        /// raz i trzymane; zmiana FTP buduje je od nowa.</summary>
        private readonly Dictionary<string, WorkoutDef> testy = new Dictionary<string, WorkoutDef>();
        /// <summary>
        /// Base FTP the cached test definitions were built for; starting at -1 makes the first
        /// Lista call build them.
        /// </summary>
        private int testyFtp = -1;
        private List<WorkoutDef> Lista()
        {
            // Copies the source into a new list so appending tests never changes the source.
            List<WorkoutDef> l = new List<WorkoutDef>(Bieg ? WorkoutBieg.Lista() : WorkoutLog.All());
            if (!Bieg)
            {
                int ftp = FtpTest20.BaseFtp(PlayerPrefs.GetFloat("bramevel.ftp", 0f));
                // A new base FTP throws away every cached test, so their wattages are rebuilt from
                // the current value.
                if (ftp != testyFtp) { testy.Clear(); testyFtp = ftp; }
                for (int i = 0; i < Protokoly.Length; i++)
                {
                    WorkoutDef d;
                    if (!testy.TryGetValue(TestId[i], out d))
                    {
                        WorkoutDef plan = FtpTestRun.BuildDef(Protokoly[i], ftp);
                        // Keeps only id, name and blocks from the protocol plan, under this page's
                        // own id and name.
                        d = new WorkoutDef { id = TestId[i], name = TestNazwa[i], blocks = plan.blocks };
                        testy[TestId[i]] = d;
                    }
                    l.Add(d);
                }
            }
            return l;
        }

        // Testy FTP: protokol, id, nazwa i opis pod tym samym indeksem.
        private static readonly FtpProtocol[] Protokoly = { FtpProtocol.Full, FtpProtocol.Lite, FtpProtocol.Ftp20 };
        /// <summary>
        /// Parallel to Protokoly, TestNazwa and TestOpis: entry i of each array describes the same
        /// test, so all four must stay in the same order.
        /// </summary>
        private static readonly string[] TestId = { "test-ftp-pelny", "test-ftp-lite", "test-ftp-20" };
        private static readonly string[] TestNazwa = { "TEST FTP", "TEST FTP LITE", "TEST FTP 20 MINUT" };
        private static readonly string[] TestOpis =
        {
            "Rozgrzewka 6 min, potem rampa: start 100 W i 20 W więcej co minutę, aż do odmowy.",
            "Łagodna rampa na początek: start 50 W i 15 W więcej co minutę.",
            "Rozgrzewka 21 min, potem 20 min na maksa bez trybu ERG.",
        };

        /// <summary>Indeks testu FTP w TestId albo -1 dla zwyklego treningu.</summary>
        private static int Test(WorkoutDef d)
        {
            // A null workout or id gives -1; otherwise the position of the id in TestId.
            return d == null || d.id == null ? -1 : Array.IndexOf(TestId, d.id);
        }
        private static string Grupa(WorkoutDef d)
        {
            // Checked in order: a test id gives "test", an id starting with "icu" gives
            // "kalendarz", and in running a workout that is not the user's own gives "wbudowane".
            // For rides, any non-test workout without the prefix lands in "moje".
            string id = d != null && d.id != null ? d.id : "";
            if (Test(d) >= 0) return "test";
            if (id.StartsWith("icu", StringComparison.Ordinal)) return "kalendarz";
            if (Bieg && !WorkoutBieg.JestWlasny(d)) return "wbudowane";
            return "moje";
        }
        private static string GrupaNapis(string g)
        {
            // Caption under a row name; any unknown key falls through to "mój trening".
            return g == "kalendarz" ? "z kalendarza trenera" : g == "wbudowane" ? "trening Ligi" : g == "test" ? "test" : "mój trening";
        }
        private static bool Edytowalny(WorkoutDef d)
        {
            // Tests are never editable; in running only the user's own workouts are, and in riding
            // every non-test is.
            return Test(d) < 0 && (!Bieg || WorkoutBieg.JestWlasny(d));
        }

        private WorkoutDef Wybrany(List<WorkoutDef> l)
        {
            // Keeps the current selection while it is visible under the filter; otherwise selects
            // the first visible workout and stores its id. Returns null when the filter shows
            // nothing.
            foreach (WorkoutDef d in l) if (d.id == wybranyId && (filtr == "wszystkie" || Grupa(d) == filtr)) return d;
            foreach (WorkoutDef d in l) if (filtr == "wszystkie" || Grupa(d) == filtr) { wybranyId = d.id; return d; }
            return null;
        }

        private static string Czas(int sek)
        {
            // Rounds to whole minutes first, so 1750 s gives "29 min" and 5400 s gives 90 minutes,
            // shown as "1 h 30 min".
            int min = Mathf.RoundToInt(sek / 60f);
            if (min < 60) return min + " min";
            return (min / 60) + " h " + (min % 60 > 0 ? (min % 60) + " min" : "").Trim();
        }

        /// <summary>
        /// Stored FTP with a 200 W default, never below 50 W, used for charts, zones and stats.
        /// </summary>
        private static float Ftp { get { return Mathf.Max(50f, PlayerPrefs.GetFloat("bramevel.ftp", 200f)); } }

        protected override void PrzyWejsciu()
        {
            // Entering the page always forces a full rebuild.
            sygListy = "";
            Teraz();
        }

        // Przycisk importu z listy WorkoutsScreen: jego widocznosc decyduje
        // o przycisku IMPORT na tej stronie, a klik idzie przez niego.
        private Button importZrodlo;

        private Button ImportZrodla()
        {
            // Looks up the list's BtnImport child once and caches it; if it is missing the lookup
            // is tried again on the next call.
            if (importZrodlo != null || ws == null || ws.viewList == null) return importZrodlo;
            Transform tr = ws.viewList.transform.Find("BtnImport");
            importZrodlo = tr != null ? tr.GetComponent<Button>() : null;
            return importZrodlo;
        }

        protected override void Odswiez()
        {
            // Without WorkoutsScreen nothing on the page can be filled.
            if (ws == null) return;
            List<WorkoutDef> l = Lista();
            bool bieg = Bieg;
            // Subtitle follows the discipline and tells which button starts the workout.
            podsT.text = bieg
                ? "Wybierz trening i kliknij <b><color=#EEF2FF>BIEGNIJ</color></b>. Trasę wybierzesz na następnym ekranie."
                : "Wybierz trening i kliknij <b><color=#EEF2FF>JEDŹ</color></b>. Trasę ustawisz w menu jazdy.";
            Button im = ImportZrodla();
            bool importTak = im != null && im.gameObject.activeSelf;
            // W dyscyplinie biegowej nie ma testu FTP.
            bool poka = gTest.tlo.gameObject.activeSelf == bieg || gImport.tlo.gameObject.activeSelf != importTak;
            // TEST FTP is shown exactly when the discipline is riding; IMPORT mirrors the source
            // button's active state.
            if (gTest.tlo.gameObject.activeSelf == bieg) gTest.tlo.gameObject.SetActive(!bieg);
            if (gImport.tlo.gameObject.activeSelf != importTak) gImport.tlo.gameObject.SetActive(importTak);
            // Po zmianie widocznosci przyciskow uklad od nowa i przebudowa listy.
            if (poka || przyciskiPo)
            {
                // Narrow landscape needs the buttons relaid when either one appears or disappears,
                // and the list rebuilt in the resized viewport.
                przyciskiPo = false;
                UlozPrzyciskiListy(importTak, !bieg);
                if (poka) sygListy = "";
            }
            // Filter, selection, discipline, language and each workout's id, name and length make
            // up the signature; a change to any of them rebuilds the page.
            StringBuilder sb = new StringBuilder(filtr).Append('|').Append(wybranyId).Append('|').Append(bieg).Append('|').Append(Jezyk.En);
            foreach (WorkoutDef d in l) sb.Append('|').Append(d.id).Append(':').Append(d.name).Append(':').Append(WorkoutMath.TotalSec(d));
            string sig = sb.ToString();
            WorkoutDef pokaz = Wybrany(l);
            // Rebuilds filters, rows and details together, then lets the touch handling pick up
            // the new objects.
            if (sig != sygListy || (pokaz != null && pokaz.id != wybranyId))
            {
                sygListy = sig;
                BudujFiltry(l);
                BudujListe(l);
                Pokaz(pokaz);
                DotykOdNowa();
            }
            // Status is mirrored from WorkoutsScreen on every refresh, and the panel is relaid
            // only when the text changes.
            string st = ws.statusText != null ? ws.statusText.text : "";
            if (status.text != st) { status.text = st; UlozPanel(); }
            // Tryb ERG trenazera moze sie zmienic w tle, wiec bramka testu
            // liczona przy kazdym odswiezeniu.
            if (pokaz != null && Test(pokaz) >= 0) Straz(pokaz);
            // Button icons and texts are laid out again on every refresh.
            UlozZnak(gEdytuj);
            UlozZnak(gUsun);
            UlozZnak(gNowy);
            UlozZnak(gTest);
            UlozZnak(gImport);
        }

        /// <summary>Waski uklad poziomy: NOWY TRENING i TEST FTP w jednym rzedzie,
        /// IMPORT pod nimi na cala szerokosc kolumny; lista konczy sie nad
        /// przyciskami.</summary>
        private void UlozPrzyciskiListy(bool import, bool test)
        {
            // Other layouts place these buttons in their build method or BudujListe.
            if (!Poz) return;
            // Example for FH 720: the column is 638 px tall. With IMPORT the top row sits at 638 -
            // 104 - 8 = 526 and IMPORT at 586, and the list viewport becomes max(80, 526 - 90) =
            // 436 px.
            float stopka = FH - 6f - 76f;
            float bh = 52f;
            // Tekst przycisku zwezony o skos z obu stron.
            void Ustaw(GuzikUi g, float x, float y, float gw)
            {
                // Places one button at the given x, y and width with the fixed 52 px height.
                RectTransform rt = g.tlo.rectTransform;
                rt.anchoredPosition = new Vector2(x, -y);
                rt.sizeDelta = new Vector2(gw, bh);
                // Narrows the label by the slant plus 10 px on each side so text stays inside the
                // slanted shape.
                g.t.rectTransform.sizeDelta = new Vector2(gw - 2f * (SkosDla(bh) + 10f), bh);
            }
            float naN = import ? stopka - 2f * bh - 8f : stopka - bh;
            Ustaw(gNowy, 0f, naN, 195f);
            // TEST FTP takes the rest of the row after NOWY TRENING and an 8 px gap.
            if (test) Ustaw(gTest, 203f, naN, LW - 203f);
            if (import)
            {
                Ustaw(gImport, 0f, stopka - bh, LW);
                gImport.t.text = "IMPORT ZE ZDJĘCIA";
            }
            // Lista konczy sie nad przyciskami.
            RectTransform vp = listaR != null ? listaR.parent as RectTransform : null;
            if (vp != null) vp.sizeDelta = new Vector2(vp.sizeDelta.x, Mathf.Max(80f, naN - 24f - 66f));
        }
        private void BudujFiltry(List<WorkoutDef> l)
        {
            // Each old pill is deactivated before Destroy, so it disappears at once although the
            // object is removed only at the end of the frame.
            for (int i = filtryR.childCount - 1; i >= 0; i--) { GameObject g = filtryR.GetChild(i).gameObject; g.SetActive(false); Destroy(g); }
            // Keys must match the values Grupa returns; "wszystkie" starts at the full count and
            // the others are counted below.
            Dictionary<string, int> n = new Dictionary<string, int>
            {
                { "wszystkie", l.Count }, { "moje", 0 }, { "kalendarz", 0 }, { "wbudowane", 0 }, { "test", 0 }
            };
            foreach (WorkoutDef d in l) n[Grupa(d)]++;
            // Pigulki filtrow z liczba treningow; puste grupy poza WSZYSTKIE ukryte.
            string[] klucze = { "wszystkie", "moje", "kalendarz", "wbudowane", "test" };
            // Parallel to klucze; the WSZYSTKIE pill is always shown, every other pill only when
            // its group has workouts.
            string[] nazwy = { "WSZYSTKIE", "MOJE", "Z KALENDARZA", "TRENINGI LIGI", "TESTY" };
            List<int> widoczne = new List<int>();
            for (int i = 0; i < klucze.Length; i++) if (i == 0 || n[klucze[i]] > 0) widoczne.Add(i);
            bool liczby = !Poz;
            float fh = filtryR.sizeDelta.y, fn = Poz ? 11f : 12.5f, fp = Poz ? 5f : 6f;
            float[] szer = new float[widoczne.Count];
            float razem = 0f;
            for (int k = 0; k < widoczne.Count; k++)
            {
                int i = widoczne[k];
                string nz = Jezyk.En ? Jezyk.T(nazwy[i]) : nazwy[i];
                // Width is estimated from character count, not measured: e.g. "WSZYSTKIE" at 12.5
                // px gives 9 × 12.5 × 0.82 + 21.25 + 26 ≈ 139.5 px.
                szer[k] = nz.Length * fn * 0.82f + (liczby ? fn * 1.7f : 0f) + (Poz ? 14f : 26f);
                razem += szer[k];
            }
            float dostepne = filtryR.sizeDelta.x - fp * (widoczne.Count - 1);
            // On phones the pills always stretch or shrink to the full width; elsewhere they
            // shrink only when they overflow.
            float k2 = Tel || razem > dostepne ? dostepne / razem : 1f;
            float x = 0f;
            for (int k = 0; k < widoczne.Count; k++)
            {
                int i = widoczne[k];
                string f = klucze[i];
                float fw = Mathf.Floor(szer[k] * k2);
                bool akt = filtr == f;
                // The active pill gets the Lim fill and Granat text; the others are dark with
                // light text.
                UiSlantRect s = Skos(filtryR, "F_" + f, x, 0f, fw, fh, akt ? Lim : Hex2(14, 27, 69, 0.94f), 9f, true, true, true);
                string ez = nazwy[i];
                string ile = liczby ? "  <size=84%><alpha=#C0>" + n[f] + "</size>" : "";
                TMP_Text t = Napis(s.transform, "T", ez + ile, 9f, 0f, fw - 18f, fh, fn, akt ? Granat : Jasny, Tytul, TextAlignmentOptions.Center);
                t.fontSizeMin = 8f;
                // Clicking a pill switches the filter and forces a rebuild; Wybrany then moves the
                // selection if it is hidden.
                Klik(s, () => { filtr = f; sygListy = ""; Teraz(); }).jasnosc = 1.22f;
                x += fw + fp;
            }
        }

        private void BudujListe(List<WorkoutDef> l)
        {
            // Old rows are deactivated and destroyed, the same as the filter pills.
            for (int i = listaR.childCount - 1; i >= 0; i--) { GameObject g = listaR.GetChild(i).gameObject; g.SetActive(false); Destroy(g); }
            float gora = 0f;
            // Na komputerze i tablecie wiersze zostawiaja miejsce na pasek przewijania.
            float kszer = Komp || Tab ? LW - 4f : LW;
            // The discipline and FTP are read once, so every row in one build uses the same
            // values.
            bool bieg = Bieg;
            // FTP pobierane raz dla calej listy.
            float ftp = Ftp;
            foreach (WorkoutDef d in l)
            {
                // Rows outside the active filter are skipped and do not advance gora.
                if (filtr != "wszystkie" && Grupa(d) != filtr) continue;
                bool aktywny = d.id == wybranyId;
                WorkoutDef def = d;
                RawImage wiersz = Grad(listaR, "W_" + d.id, 0f, gora, kszer, RH,
                    aktywny ? Niebieski : new Color(0.047f, 0.094f, 0.235f, 0.9f),
                    aktywny ? Hex2(10, 69, 196) : new Color(0.047f, 0.094f, 0.235f, 0.9f));
                // Selecting a row forces a rebuild; in portrait it also switches to the details
                // step.
                Klik(wiersz, () =>
                {
                    wybranyId = def.id;
                    sygListy = "";
                    if (Pion) { szczegoly = true; UstawKrok(); }
                    Teraz();
                }).jasnosc = 1.18f;

                // Mini wykres o stalej szerokosci MiniW po lewej stronie wiersza.
                Image tlo = Prost(wiersz.transform, "MiniTlo", 14f, (RH - 40f) * 0.5f, MiniW, 40f, new Color(0.02f, 0.043f, 0.118f, 0.6f));
                WykresTreningu mini = Pusty(tlo.transform, "Mini", 0f, 0f, MiniW, 40f).gameObject.AddComponent<WykresTreningu>();
                mini.raycastTarget = false;
                mini.odstep = 0.6f;
                // A row is charted as a run when the discipline is running or the workout itself
                // is a run.
                mini.Ustaw(d, ftp, bieg || WorkoutBieg.Jest(d));

                float tx = 14f + MiniW + 12f;
                // Prawy blok na czas treningu, nazwa i grupa zajmuja reszte.
                float prawo = Poz ? 70f : 86f;
                // Name and group text take what is left after the mini chart, the right-hand
                // duration column and 24 px of padding.
                float nw = kszer - tx - prawo - 24f;
                string nzw = string.IsNullOrEmpty(d.name) ? "Trening" : d.name.ToUpperInvariant();
                TMP_Text nz = Napis(wiersz.transform, "N", nzw, tx, Poz ? RH * 0.5f - 34f : RH * 0.5f - 19f, nw,
                    Poz ? 34f : 20f, krojN,
                    Tekst, Tytul, Poz ? TextAlignmentOptions.BottomLeft : TextAlignmentOptions.MidlineLeft, Poz);
                nz.fontSizeMin = 9f;
                nz.gameObject.AddComponent<JezykBez>();
                Napis(wiersz.transform, "P", GrupaNapis(Grupa(d)), tx, RH * 0.5f + (Poz ? 1f : 1f), nw, 19f, krojP,
                    aktywny ? Hex2(214, 226, 255) : Szary, Tekstowy);
                Napis(wiersz.transform, "Km", Czas(WorkoutMath.TotalSec(d)), kszer - 14f - prawo, 0f, prawo, RH, krojKm,
                    aktywny ? UnityEngine.Color.white : Lim, Gruby, TextAlignmentOptions.MidlineRight).fontStyle = FontStyles.Bold;
                // gora is the top of the next row; it stays 0 when no row passed the filter.
                gora += RH + RG;
            }
            if (gora == 0f)
            {
                Napis(listaR, "Pusto", bieg ? "Brak treningów biegowych. Dodaj własny przyciskiem NOWY TRENING." : "Nie masz jeszcze treningów. Dodaj pierwszy przyciskiem NOWY TRENING.",
                    0f, 0f, kszer, 80f, 16f, Tekst2, Tekstowy, TextAlignmentOptions.TopLeft, true);
            }
            // Bez odstepu po ostatnim wierszu.
            float wy = Mathf.Max(0f, gora - RG);
            // Drops the trailing gap so the content ends at the last row's bottom.
            if (Pion)
            {
                // Lista dostaje wysokosc swojej tresci, przyciski staja tuz pod nia,
                // a kolumna konczy sie pod ostatnim przyciskiem.
                float vpGora = -listaR.anchoredPosition.y;
                // Example: list top 278 and rows 410 px tall put NOWY TRENING at 716 and IMPORT at
                // 784, so krok1Dol becomes 844. The list is never counted shorter than 80 px.
                listaR.sizeDelta = new Vector2(LW, wy);
                float y = vpGora + Mathf.Max(wy, 80f) + 28f;
                Y(gNowy.tlo.rectTransform, X0, y);
                Y(gTest.tlo.rectTransform, X0 + 230f, y);
                float xIm = X0;
                y += 60f;
                if (gImport.tlo.gameObject.activeSelf) { Y(gImport.tlo.rectTransform, xIm, y + 8f); y += 68f; }
                krok1Dol = y;
                if (!szczegoly) WysokoscKolumny(y);
            }
            else listaR.sizeDelta = new Vector2(0f, Mathf.Max(((RectTransform)listaR.parent).rect.height, wy));
        }

        private void UstawKrok()
        {
            // Does nothing outside portrait, where Buduj left the step containers null.
            if (!Pion || krok1 == null) return;
            krok1.gameObject.SetActive(!szczegoly);
            krok2.gameObject.SetActive(szczegoly);
            // Po zmianie kroku przewiniecie wraca na gore.
            if (Kolumna != null) { Kolumna.verticalNormalizedPosition = 1f; Kolumna.velocity = Vector2.zero; }
            // The scroll column ends at the panel bottom in details and at the last list button
            // otherwise.
            if (szczegoly) WysokoscKolumny(-panelR.anchoredPosition.y + panelR.sizeDelta.y);
            else WysokoscKolumny(krok1Dol);
            DotykOdNowa();
        }
        /// <summary>
        /// Bottom of the list step, computed by BudujListe and used when returning to the list.
        /// </summary>
        private float krok1Dol;

        private void Wstecz()
        {
            // W pionie najpierw zamyka panel szczegolow i wraca do listy.
            if (Pion && szczegoly) { szczegoly = false; UstawKrok(); return; }
            szczegoly = false;
            // Leaving the page always clears the details flag before closing WorkoutsScreen.
            if (ws != null) ws.UiClose();
        }

        // Panel szczegolow

        private void Pokaz(WorkoutDef d)
        {
            // bieg here also covers a run workout shown while riding; the JEDŹ caption below
            // follows the discipline alone.
            bool bieg = Bieg || WorkoutBieg.Jest(d);
            float ftp = Ftp;
            bool maD = d != null;
            int test = Test(d);
            gEdytuj.tlo.gameObject.SetActive(maD && Edytowalny(d));
            gUsun.tlo.gameObject.SetActive(maD && Edytowalny(d));
            Dostepny(gJedz, maD);
            gJedz.t.text = Bieg ? "BIEGNIJ" : "JEDŹ";
            UlozZnak(gJedz);

            // Axis labels, zone segments, legend entries and blocks from the previous workout are
            // destroyed before new ones are added.
            for (int i = osR.childCount - 1; i >= 0; i--) Destroy(osR.GetChild(i).gameObject);
            for (int i = strefyR.childCount - 1; i >= 0; i--) Destroy(strefyR.GetChild(i).gameObject);
            for (int i = legendaR.childCount - 1; i >= 0; i--) Destroy(legendaR.GetChild(i).gameObject);
            for (int i = blokiR.childCount - 1; i >= 0; i--) Destroy(blokiR.GetChild(i).gameObject);

            if (!maD)
            {
                // Without a workout the texts and stats are cleared, the chart is emptied and the
                // FTP marker hidden.
                plN.text = plPod.text = panN.text = panOpis.text = uwaga.text = "";
                wykres.Ustaw(null, ftp, bieg);
                ftpLinia.enabled = false;
                ftpTlo.gameObject.SetActive(false);
                for (int i = 0; i < 4; i++) statN[i].text = statW[i].text = "";
                UlozPanel();
                return;
            }

            int sek = WorkoutMath.TotalSec(d);
            string g = Grupa(d);
            string nz = string.IsNullOrEmpty(d.name) ? "Trening" : d.name.ToUpperInvariant();

            plN.text = nz;
            plPod.text = Czas(sek) + " · " + GrupaNapis(g);
            panN.text = nz;
            // Block count with Polish plural: 1 gives "blok", 2 to 4 give "bloki", and 0 or 5 and
            // above give "bloków".
            int n = d.blocks != null ? d.blocks.Length : 0;
            panOpis.text = test >= 0 ? TestOpis[test]
                : (g == "kalendarz" ? "Trening z kalendarza trenera w intervals.icu."
                : g == "wbudowane" ? "Trening przygotowany przez Ligę."
                : "Twój trening z kreatora.") + " " + n + " " + (n == 1 ? "blok" : (n >= 2 && n <= 4) ? "bloki" : "bloków") + ".";

            //  Wykres i FTP 
            wykres.Ustaw(d, ftp, bieg);
            // The FTP line is drawn only for rides, since runs are charted by pace.
            bool ftpNa = !bieg;
            ftpLinia.enabled = ftpNa;
            ftpTlo.gameObject.SetActive(ftpNa);
            if (ftpNa)
            {
                // Distance from the chart top: with WykH 340, FTP 250 W and chart maximum 400 W
                // the line sits at 340 - 212.5 = 127.5. The label goes 24 px above it, clamped
                // inside the chart, here at 103.5.
                float wyFtp = WykH - Mathf.Clamp01(ftp / wykres.Maks) * WykH;
                ((RectTransform)ftpLinia.transform).anchoredPosition = new Vector2(0f, -wyFtp);
                ftpTlo.anchoredPosition = new Vector2(8f, -Mathf.Clamp(wyFtp - 24f, 2f, WykH - 22f));
                ftpT.text = "FTP " + Mathf.RoundToInt(ftp) + " W";
                // The label box is sized to the measured text plus 14 px.
                ftpTlo.sizeDelta = new Vector2(Mathf.Ceil(ftpT.GetPreferredValues(ftpT.text).x) + 14f, 20f);
                ftpT.rectTransform.sizeDelta = new Vector2(ftpTlo.sizeDelta.x - 10f, 20f);
            }

            //  Os czasu 
            float minuty = sek / 60f;
            float szer = osR.sizeDelta.x;
            // Tick step is 20 min above 70 min, 10 min above 40 min and 5 min otherwise; a 55 min
            // workout gets labels 0, 10, 20, 30, 40, 50.
            int krok = minuty > 70 ? 20 : minuty > 40 ? 10 : 5;
            for (int m = 0; m <= minuty + 0.01f; m += krok)
            {
                // The 0.01 tolerance in the loop keeps the final tick when the length is an exact
                // multiple of the step; Max(1) avoids division by zero on empty workouts.
                float px = m / Mathf.Max(1f, minuty) * szer;
                TMP_Text et = Napis(osR, "M" + m, m + " min", 0f, 0f, 80f, 22f, 13.5f, Szary, Gruby, TextAlignmentOptions.Center);
                et.fontStyle = FontStyles.Bold;
                // Etykieta przy prawym brzegu wyrownana do prawej, zeby nie
                // wyszla poza plyte.
                bool zachodzi = px + 40f > szer;
                // The first label is left-aligned at 0; labels whose centre lies within 40 px of
                // the right edge are right-aligned to it.
                float ex = m == 0 ? 0f : (zachodzi ? szer - 80f : px - 40f);
                et.alignment = m == 0 ? TextAlignmentOptions.MidlineLeft : (zachodzi ? TextAlignmentOptions.MidlineRight : TextAlignmentOptions.Center);
                et.rectTransform.anchoredPosition = new Vector2(ex, 0f);
            }

            // Flat steps with start and end time and start and end target are shared by the zone
            // bar, the stats and the block list.
            List<WorkoutStep> lista = WorkoutMath.Flatten(d);

            //  Pasek stref i legenda 
            int sn = bieg ? 6 : HudNowy.StrefaKolor.Length;
            // Seconds per zone; runs use six pace zones, rides as many as HudNowy defines colours.
            float[] czas = new float[sn];
            float pra = 0f, z4 = 0f;
            foreach (WorkoutStep s in lista)
            {
                // Each step counts at its mean target, so a 100 to 200 W ramp counts as 150 W for
                // its whole length.
                float czK = s.t1 - s.t0;
                float sr = (s.wA + s.wB) * 0.5f;
                // Pace zones are 1-based and shifted to 0; both kinds of index are clamped to the
                // array.
                int c = bieg ? Mathf.Clamp(WorkoutMath.ZoneOfPace(sr) - 1, 0, 5) : Mathf.Clamp(HudNowy.Strefa(sr, ftp), 0, sn - 1);
                czas[c] += czK;
                // pra is the time-weighted target sum for the average; z4 is the time-weighted
                // fourth power for intensity.
                pra += sr * czK;
                // Czwarta potega mocy do intensywnosci (moc znormalizowana).
                z4 += Mathf.Pow(sr, 4f) * czK;
            }

            float x = 0f, lszer = strefyR.sizeDelta.x;
            float lx = 0f, ly = 0f;
            for (int c = 0; c < sn; c++)
            {
                if (czas[c] <= 0f) continue;
                Color kol = bieg ? RideReport.ZoneCol[c] : (Color)HudNowy.StrefaKolor[c];
                // Each segment is proportional to its share of total time and drawn 0.5 px wider,
                // so neighbours overlap slightly.
                float sw = czas[c] / Mathf.Max(1f, sek) * lszer;
                Prost(strefyR, "Z" + c, x, 0f, sw + 0.5f, 14f, kol);
                x += sw;

                //  Legenda 
                string nazwa = bieg ? LiveGraph.RunZoneNames[c].Replace('–', '-') : HudNowy.StrefaNazwa[c];
                // Entry text has the 1-based zone number, name and minutes, where any zone with
                // time shows at least 1 min.
                string opis = "Z" + (c + 1) + " " + nazwa + " · " + Mathf.Max(1, Mathf.RoundToInt(czas[c] / 60f)) + " min";
                float lfn = Tel ? 15f : 14f;
                TMP_Text lt = Napis(legendaR, "L" + c, opis, 0f, 0f, 400f, 24f, lfn, Jasny, Gruby, TextAlignmentOptions.MidlineLeft);
                lt.enableAutoSizing = false;
                lt.fontSize = lfn;
                lt.fontStyle = FontStyles.Bold;
                // Width is measured on the text actually displayed, which is translated in
                // English.
                float ltw = Mathf.Ceil(lt.GetPreferredValues(Jezyk.En ? Jezyk.T(opis) : opis).x) + 4f;
                float kolx = 18f + ltw;
                // When an entry does not fit the row: on phones it wraps to a new row 25 px lower;
                // elsewhere it and every later entry are dropped.
                if (lx > 0f && lx + kolx > lszer)
                {
                    if (!Tel) { Destroy(lt.gameObject); break; }
                    lx = 0f;
                    ly += 25f;
                }
                lt.rectTransform.anchoredPosition = new Vector2(lx + 18f, -ly);
                lt.rectTransform.sizeDelta = new Vector2(ltw, 24f);
                Prost(legendaR, "K" + c, lx, ly + 6f, 12f, 12f, kol);
                lx += kolx + 16f;
            }
            // Legend height follows the number of rows, and everything below is shifted by it.
            float lwys = ly + 24f;
            legendaR.sizeDelta = new Vector2(legendaR.sizeDelta.x, lwys);

            //  Bloki 
            float ogon = -legendaR.anchoredPosition.y;
            // The divider sits 14 px below the legend and the blocks grid 13 px below the divider.
            kreskaBlokow.anchoredPosition = new Vector2(kreskaBlokow.anchoredPosition.x, -(ogon + lwys + 14f));
            float blokY = ogon + lwys + 14f + 13f;
            blokiR.anchoredPosition = new Vector2(blokiR.anchoredPosition.x, -blokY);

            int licz = 0;
            // Example: 788 px and 4 columns with 10 px gaps give (788 - 30) / 4 = 189.5 px per
            // column.
            float szerKol = (lszer - 10f * (kolBlokow - 1)) / kolBlokow;
            foreach (WorkoutStep s in lista)
            {
                // At most eight blocks are listed; steps under one second are skipped except the
                // first one.
                if (licz >= 8) break;
                float czK = s.t1 - s.t0;
                if (licz > 0 && czK < 1f) continue;   //  krotkie przejscia miedzy blokami pomijane
                Color kol = bieg
                    ? RideReport.ZoneCol[Mathf.Clamp(WorkoutMath.ZoneOfPace((s.wA + s.wB) * 0.5f) - 1, 0, 5)]
                    : (Color)HudNowy.StrefaKolor[Mathf.Clamp(HudNowy.Strefa((s.wA + s.wB) * 0.5f, ftp), 0, 6)];
                // Blocks fill row by row, 24 px per row.
                float bx = (licz % kolBlokow) * (szerKol + 10f);
                float by = (licz / kolBlokow) * 24f;
                Prost(blokiR, "BK" + licz, bx, by + 3f, 6f, 18f, kol);
                // Runs show a single pace or a pace range; rides show a free block when both
                // targets are 0 or below, a single wattage, or a range.
                string wart = bieg
                    ? (s.wA == s.wB ? WorkoutMath.FmtPace(s.wA) + " /km" : WorkoutMath.FmtPace(s.wA) + " › " + WorkoutMath.FmtPace(s.wB))
                    : s.wA <= 0 && s.wB <= 0 ? (Jezyk.En ? "free" : "wolny") : s.wA == s.wB ? (s.wA + " W") : (s.wA + (Jezyk.En ? " to " : " do ") + s.wB + " W");
                // Durations that are whole minutes, like 300 s, show as "5 min"; other lengths use
                // MenuNowe.Czas.
                string czs = czK >= 60f && Mathf.Abs(czK / 60f - Mathf.Round(czK / 60f)) < 0.01f ? Mathf.RoundToInt(czK / 60f) + " min" : MenuNowe.Czas(czK);
                Napis(blokiR, "B" + licz, "<b><color=#EEF2FF>" + czs + "</color></b>  " + wart,
                    bx + 13f, by, szerKol - 14f, 24f, Tel ? 15f : 14.5f, Jasny, Gruby);
                licz++;
            }
            // Height of the used rows, rounding up: 5 blocks in 2 columns take 3 rows, 72 px.
            float blokYKon = (licz + kolBlokow - 1) / kolBlokow * 24f;
            // The "more" count is the number of flattened steps past the eighth, skipped short
            // steps included.
            if (lista.Count > 8)
            {
                int ile = lista.Count - 8;
                TMP_Text t = Napis(blokiR, "Wiecej", Jezyk.En ? "and " + ile + " more" : "i " + ile + " kolejnych", 0f, blokYKon, szerKol, 24f, Tel ? 15f : 14.5f, Szary, Gruby);
                blokYKon += 24f;
                t.rectTransform.anchoredPosition = new Vector2(0f, -(blokYKon - 24f));
            }
            // Content bottom measured from the plate top.
            float wysTresci = blokY + blokYKon;

            //  Wysokosc plyty i panelu 
            if (Poz) WysokoscTresci(plytaR, wysTresci + 24f);
            else if (Pion) plytaR.sizeDelta = new Vector2(plytaR.sizeDelta.x, wysTresci + 24f);
            else plytaR.sizeDelta = new Vector2(plytaR.sizeDelta.x, Mathf.Max(588f, wysTresci + 24f));
            // In portrait the panel follows the plate with a 14 px gap, because the plate height
            // changes per workout.
            if (Pion) panelR.anchoredPosition = new Vector2(panelR.anchoredPosition.x, -(-plytaR.anchoredPosition.y + plytaR.sizeDelta.y + 14f));

            //  Statystyki 
            float si = sek > 0 ? pra / sek : 0f;
            // si is the time-weighted average target over the total length, or 0 for a zero-length
            // workout.
            if (bieg)
            {
                Stat(0, "CZAS", Czas(sek));
                float km = WorkoutBieg.DystansKm(d);
                Stat(1, "DYSTANS", WorkoutBieg.FmtKm(km).Replace(" KM", " km"));
                Stat(2, "ŚREDNIE TEMPO", km > 0f ? WorkoutMath.FmtPace(Mathf.RoundToInt(sek / km)) + " /km" : "–");
                Stat(3, "BLOKI", n.ToString());
                uwaga.text = "Tempo jest celem biegu. Bieżnia albo zegarek mówią, czy biegniesz w celu.";
            }
            else
            {
                // Intensity is the fourth root of the mean fourth power divided by FTP: 3600 s at
                // a steady 200 W with FTP 250 gives 0.80, and load 1 × 0.64 × 100 = 64.
                float iF = (sek > 0 ? Mathf.Pow(z4 / sek, 0.25f) : 0f) / ftp;

                Stat(0, "CZAS", Czas(sek));
                Stat(1, "ŚREDNIA MOC", Mathf.RoundToInt(si) + " W");
                // Two decimals with a comma in Polish and a point in English.
                Stat(2, "INTENSYWNOŚĆ", iF.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', Jezyk.En ? '.' : ','));
                Stat(3, "OBCIĄŻENIE", Mathf.RoundToInt(sek / 3600f * iF * iF * 100f).ToString());
                // Tekst zalezy od rodzaju testu.
                uwaga.text = test == 2 ? "FTP to 95 % średniej mocy z tych 20 minut. Po teście 5 minut schłodzenia w ERG."
                    : test >= 0 ? "FTP to 75 % najlepszej minuty. Trenażer sam trzyma waty w ERG, Ty masz tylko kręcić."
                    : "Moc liczy się z Twojego FTP " + Mathf.RoundToInt(ftp) + " W. W treningu trenażer sam trzyma zadaną moc.";
            }

            // For tests the ERG gate runs after the note is set, so its warning replaces the note.
            if (test >= 0) Straz(d);
            // Runs after the title text is set, since it measures the rendered title.
            Za(plN, plPod);
            UlozPanel();
        }

        /// <summary>
        /// Fills tile i with its caption and value.
        /// </summary>
        private void Stat(int i, string n, string w) { statN[i].text = n; statW[i].text = w; }

        /// <summary>Drugi napis staje tuz za pierwszym w tej samej linii; gdy
        /// zabraknie na niego miejsca, jest chowany.</summary>
        private void Za(TMP_Text glowny, TMP_Text obok)
        {
            // Forces a mesh update so textBounds reflect the text just set; an empty title leaves
            // the second text where it is.
            glowny.ForceMeshUpdate();
            float w = glowny.textBounds.size.x;
            if (w <= 1f) return;
            RectTransform rt = obok.rectTransform;
            // Starts 14 px after the visible end of the title, taking the text's own offset inside
            // its rect into account.
            float x = glowny.rectTransform.anchoredPosition.x + glowny.textBounds.min.x + w + 14f;
            rt.anchoredPosition = new Vector2(x, rt.anchoredPosition.y);
            rt.sizeDelta = new Vector2(Mathf.Max(60f, PW - PI - x), rt.sizeDelta.y);
            // The second text is hidden unless at least 60 px remain before the plate's inner
            // right edge.
            bool zmiesci = x + 60f < PW - PI;
            if (obok.gameObject.activeSelf != zmiesci) obok.gameObject.SetActive(zmiesci);
        }

        // Akcje

        private WorkoutDef Biezacy()
        {
            // Builds the list again and resolves the selection with the same rules as the drawn
            // page.
            List<WorkoutDef> l = Lista();
            return Wybrany(l);
        }

        private void Nowy() { if (ws != null) ws.UiNew(); }

        /// <summary>TEST FTP: wybiera ramp test na liscie, tak jak klik w jego
        /// wiersz.</summary>
        private void TestFtp()
        {
            // Riding only; it selects the first test in TestId.
            if (Bieg) return;
            wybranyId = TestId[0];
            // Widens the filter when it would hide the test, then forces a rebuild.
            if (filtr != "wszystkie" && filtr != "test") filtr = "wszystkie";
            sygListy = "";
            // In portrait it also opens the details step.
            if (Pion) { szczegoly = true; UstawKrok(); }
            Teraz();
        }

        private void Import()
        {
            // The list's own import button is used when it exists and is interactable; otherwise
            // WorkoutsScreen's import is called.
            Button b = ImportZrodla();
            if (b != null && b.interactable) { b.onClick.Invoke(); return; }
            if (ws != null) ws.UiImportPlan();
        }

        /// <summary>Bramka testow FTP: ramp testy wymagaja trybu ERG trenazera,
        /// bez niego JEDŹ jest zablokowany; test 20 minut jedzie zawsze.</summary>
        private bool Straz(WorkoutDef d)
        {
            // Workouts that are not tests always pass.
            int t = Test(d);
            if (t < 0) return true;
            // The 20-minute test, index 2, is always allowed.
            if (t == 2) { Dostepny(gJedz, true); return true; }   //  20 minut jedzie bez ERG
            // Only a trainer reporting "no" blocks ramp tests; an empty or missing value lets them
            // through.
            string erg = menu != null && menu.bridge != null ? (menu.bridge.TrainerErg ?? "") : "";
            bool ok = erg != "no";
            Dostepny(gJedz, ok);
            if (!ok)
            {
                string w = "<color=#FF7359>Twój trenażer nie obsługuje trybu ERG, więc ramp test nie zadziała. Wybierz TEST FTP 20 MINUT.</color>";
                // The warning is written and the panel relaid only when the note differs, since
                // Odswiez repeats this check on every refresh.
                if (uwaga.text != w)
                {
                    uwaga.text = w;
                    UlozPanel();
                }
            }
            return ok;
        }

        private void Edytuj()
        {
            // Acts on the workout that is currently selected and visible, and only if it may be
            // edited.
            WorkoutDef d = Biezacy();
            if (d == null || ws == null || ws.editor == null || !Edytowalny(d)) return;
            // Hides the list and picker so only the editor is active, then opens it on this
            // workout.
            if (ws.viewList != null) ws.viewList.SetActive(false);
            if (ws.viewPicker != null) ws.viewPicker.SetActive(false);
            ws.editor.gameObject.SetActive(true);
            ws.editor.Open(d);
        }

        private void Usun()
        {
            // Acts only on an editable selection; deletion waits for the confirm button.
            WorkoutDef d = Biezacy();
            if (d == null || !Edytowalny(d)) return;
            string nz = string.IsNullOrEmpty(d.name) ? "Trening" : d.name;
            // The bridge is read once when the dialog opens, and the confirm callback uses that
            // value.
            BridgeClient br = menu != null ? menu.bridge : null;
            // Usuniecie dopiero po potwierdzeniu w oknie.
            InfoModal.Show("Usunąć trening?", "„" + nz + "” zniknie z listy i z Twojego konta Ligi. Tej operacji nie da się cofnąć.",
                null, null, "USUŃ", null, null, "ANULUJ", () =>
                {
                    // The user's own runs are removed through WorkoutBieg, whose reply goes to the
                    // status text (green on success). Every other workout goes through WorkoutLog.
                    if (WorkoutBieg.JestWlasny(d))
                        WorkoutBieg.Usun(d.id, br, (ok, msg) =>
                        {
                            if (ws != null && ws.statusText != null && !string.IsNullOrEmpty(msg))
                                ws.statusText.text = ok ? "<color=#CAF603>" + msg + "</color>" : msg;
                        });
                    else WorkoutLog.Remove(d.id, br);
                    // The list is rebuilt right after the call, without waiting for a reply.
                    sygListy = "";
                    Teraz();
                }, null, 0f, true, null, null, true, false);
        }

        private void Jedz()
        {
            // Uses the same selection the page shows; nothing happens without one.
            WorkoutDef d = Biezacy();
            if (d == null || ws == null) return;
            // Tests check the ERG gate again in case the trainer changed since the last refresh.
            int test = Test(d);
            if (test >= 0)
            {
                // Bramka ERG jeszcze raz przed startem.
                if (!Straz(d)) return;
                // Test uzbrajany przed przejsciem do menu jazdy.
                if (MenuJazdy.Dotyczy && menu != null)
                {
                    // The test is started before the ride menu opens; the logs record whether the
                    // test, the workout and the menu ended up active.
                    FtpTestRun.Begin(Protokoly[test]);
                    Debug.Log("[ekrany] TRENINGI: JEDŹ z testem FTP " + TestNazwa[test] + ", dalej menu jazdy");
                    ws.UiClose();
                    menu.UiStartWorkoutRide();
                    Debug.Log("[ekrany] TRENINGI: po JEDŹ test " + (FtpTestRun.Active ? "uzbrojony" : "NIEUZBROJONY") + ", trening " + (WorkoutRun.Active ? WorkoutRun.Name : "ROZBROJONY") + ", menu jazdy " + (MenuJazdy.AnyOpen ? "otwarte" : "zamknięte"));
                    return;
                }
                // Without the ride menu path, tests go to the FTP intro of WorkoutsScreen.
                ws.UiFtpIntro();
            }
            else if (MenuJazdy.Dotyczy && menu != null)
            {
                // Zwykly trening: ewentualny test FTP konczony, trening uzbrajany
                // i dalej menu jazdy.
                FtpTestRun.End();
                // A regular workout first ends any started FTP test, then arms the workout and
                // opens the ride menu; otherwise the route picker opens for it.
                WorkoutRun.Arm(d);
                Debug.Log("[ekrany] TRENINGI: JEDŹ z treningiem " + d.name + ", dalej menu jazdy");
                ws.UiClose();
                menu.UiStartWorkoutRide();
                Debug.Log("[ekrany] TRENINGI: po JEDŹ trening " + (WorkoutRun.Active ? "uzbrojony: " + WorkoutRun.Name : "ROZBROJONY") + ", menu jazdy " + (MenuJazdy.AnyOpen ? "otwarte" : "zamknięte"));
            }
            else ws.ShowPicker(d);
        }

        // Wejscia dla narzedzi testowych.
        public void DebugWybierz(int i) { List<WorkoutDef> l = Lista(); if (i >= 0 && i < l.Count) { wybranyId = l[i].id; sygListy = ""; Teraz(); } }
        /// <summary>
        /// Runs the same path as the EDYTUJ button, including the editability check.
        /// </summary>
        public void DebugEdytuj() { Edytuj(); }
        public void DebugJedz() { Jedz(); }
        /// <summary>
        /// Opens details only in portrait; the other layouts always show details beside the list.
        /// </summary>
        public void DebugSzczegoly() { if (Pion) { szczegoly = true; UstawKrok(); } }
    }
}
