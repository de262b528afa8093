/*
 * Builds and drives a workout-builder screen that sits over a workouts library and mirrors the
 * state of the WorkoutEditor it finds through WorkoutsScreen. Buduj picks one of three layouts: a
 * wide one for Komp or Tab, one for Poz, and a remaining one. It then lays out a chart strip and
 * three panels: a block palette, the selected block, and whole-workout totals. UlozPanele sizes
 * the panels afterwards. Odswiez reads the editor's current workout and redraws the chart, the
 * axis and the stats only when a signature string changes; it rebuilds the step tiles only when
 * the selected block's shape changes. Button handlers call editor methods, clear sygWierszy where
 * the shape may change, and call Teraz. While the screen is shown, the editor's name input is
 * reparented and restyled into polePole by Przenies, and Oddaj gives it back.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using TMPro;

namespace GarvoRia
{
    using static MenuNowe;

    /// <summary>
    /// Kreator treningu (Treningi, panel Kreator), położony na wierzchu panelu biblioteki.
    ///   Szeroki: trzy panele obok siebie (bloki, blok, cały trening), wykres na górze.
    ///   Komórka/pionowo: u góry wykres z podpisanymi czasami, niżej karty jedna pod drugą.
    /// Pole nazwy z edytora biblioteki jest na czas pokazywania kreatora przenoszone do panelu bloków.
    /// </summary>
    public class KreatorNowy : EkranStrona
    {
        protected override string Nazwa { get { return "strona TRENINGI: KREATOR"; } }
        protected override bool NaUrzadzeniach { get { return true; } }
        protected override Vector4 ScenaTla { get { return new Vector4(960f, 700f, 560f, 170f); } }

        /// <summary>
        /// ws is found lazily on this object or its children; ed is re-read from ws on every
        /// Widoczna or Buduj call, so it follows whichever editor ws currently exposes.
        /// </summary>
        private WorkoutsScreen ws;
        private WorkoutEditor  ed;
        /// <summary>
        /// Four stat cards in the totals panel, label and value per index 0–3, written only through
        /// Stat.
        /// </summary>
        private readonly TMP_Text[] statN = new TMP_Text[4];
        private readonly TMP_Text[] statW = new TMP_Text[4];
        private TMP_Text plN, plPod, blokN, blokOpis, ftpT;
        private WykresTreningu wykres;
        private RawImage ftpLinia;
        private RectTransform ftpTlo, osR, wierszeR, p1, p2, p3, tresc;
        private ScrollRect przew;
        private GuzikUi gLewo, gPrawo, gUsun, gAnuluj, gZapisz;
        /// <summary>
        /// Signature of the selected block's shape; setting it to "" forces Wiersze to destroy and
        /// rebuild the step tiles on the next refresh.
        /// </summary>
        private string sygWierszy = "";
        /// <summary>
        /// Signature of the whole workout, the selection, the rounded FTP and the language; setting
        /// it to "" forces the chart, axis and stats to be recomputed.
        /// </summary>
        private string sygWykresu = "";
        /// <summary>
        /// Parallel lists with one entry per value tile made by Krok, in creation order; Wpisz
        /// writes into them by a running index, so its call order must match the order of Wiersz
        /// calls.
        /// </summary>
        private readonly List<TMP_Text> wartosci = new List<TMP_Text>();
        private readonly List<TMP_Text> podWart = new List<TMP_Text>();

        // Pole nazwy (TMP_InputField) należy do edytora biblioteki. Wsuwamy je do ramki w panelu
        // i stylujemy tak, żeby wyglądało jak pozostałe pola; przy wyjściu wraca na swoje miejsce.
        private RectTransform polePole;
        /// <summary>
        /// Outline images around the name frame, kept transparent until the field has focus.
        /// </summary>
        private Image[] poleRamka;
        private TMP_InputField nazwa;
        /// <summary>
        /// nazwaRodzic stays null until the first borrow, and Oddaj returns early while it is null.
        /// </summary>
        private Transform nazwaRodzic;
        private int nazwaIndeks;
        /// <summary>
        /// Rect values saved before the field is reparented and written back by Oddaj.
        /// </summary>
        private Vector2 nMin, nMax, nPoz, nRozm, nPiwot;
        private Color nTlo, nKolor;
        private float nKroj;
        private FontStyles nStyl;
        /// <summary>
        /// Also acts as a flag in Oddaj: text styling is restored only when a font was captured.
        /// </summary>
        private TMP_FontAsset nKrojA;
        /// <summary>
        /// Last seen focus state, so Update reacts only when focus flips.
        /// </summary>
        private bool nazwaFokus;

        // układ liczony z szerokości ekranu
        private float W, PI, WykH;
        /// <summary>
        /// Per-panel width, x and y, indexed 0 palette, 1 selected block, 2 totals.
        /// </summary>
        private float[] pw = new float[3], px = new float[3], py = new float[3];
        /// <summary>
        /// PanelH is the height Panel uses at build time; outside Pion, UlozPanele overwrites it
        /// with the tallest needed height.
        /// </summary>
        private float PanelY, PanelH = 415f;
        /// <summary>
        /// ZI is the inner left inset of panels, rzadH the tile height, rzadK the vertical advance
        /// per row, kbBok the side of the −/+ buttons, kwW the value tile width and etW the label
        /// column width.
        /// </summary>
        private float ZI, rzadH, rzadK, kbBok, kwW, etW;
        /// <summary>
        /// When true, a row's label sits above its tiles instead of in a left column; only the Poz
        /// layout sets it.
        /// </summary>
        private bool etykietaNad;
        /// <summary>
        /// gH is the block button height and gK the size passed to the buttons; pyBloku is the y of
        /// the block buttons, set by Wiersze and read by UlozPanele.
        /// </summary>
        private float gH, gK, pyBloku;
        /// <summary>
        /// Shared dash texture, created once and reused while the static stays non-null.
        /// </summary>
        private static Texture2D kreski;
        /// <summary>
        /// Bottom edges of the name field and of the save button, used by UlozPanele to size
        /// panels.
        /// </summary>
        private float yBloki, yCalyDol;
        /// <summary>
        /// True when the delete button did not fit beside the move buttons and dropped one row.
        /// </summary>
        private bool gUsunNowyRzad;

        /// <summary>
        /// Visible only while the editor's GameObject is active in the hierarchy; Update also uses
        /// this to notice the editor going away.
        /// </summary>
        protected override bool Widoczna
        {
            get
            {
                if (ws == null) ws = Ekran();
                ed = ws != null ? ws.editor : null;
                return ed != null && ed.gameObject.activeInHierarchy;
            }
        }

        /// <summary>
        /// Looks on this object first, then in its children including inactive ones.
        /// </summary>
        WorkoutsScreen Ekran()
        {
            WorkoutsScreen z = GetComponent<WorkoutsScreen>();
            if (z == null) z = GetComponentInChildren<WorkoutsScreen>(true);
            return z;
        }

        /// <summary>
        /// Reads the stored FTP with a default of 200 and a floor of 50, so later divisions by ftp
        /// never divide by zero; a stored 0 becomes 50.
        /// </summary>
        static float Ftp { get { return Mathf.Max(50f, PlayerPrefs.GetFloat("bramevel.ftp", 200f)); } }

        protected override void Buduj(RectTransform R)
        {
            if (ws == null) ws = Ekran();
            ed = ws != null ? ws.editor : null;
            // Only the Poz layout creates a scroll view; the other layouts leave przew null, so
            // PoleNadKlawiature and DebugDol fall back to Kolumna or to no scrolling.
            przew = null;
            Naglowek(R, "TRENINGI", "", Anuluj);
            // Run mode changes the palette names, the preview patterns, the value ranges and which
            // stats are shown.
            bool bieg = ed != null && ed.NowyBieg;
            if (Komp || Tab)
            {
                // szeroki ekran: trzy panele obok siebie, wykres na górze
                tytulT.rectTransform.sizeDelta = new Vector2(440, 64);
                podsT.rectTransform.anchoredPosition = new Vector2(260, podsT.rectTransform.anchoredPosition.y);
                podsT.rectTransform.sizeDelta        = new Vector2(1400 + DX, 26);
                Zakladki(R, 730 + DX * 0.5f, 36, 226, 68, 21);
                W  = 1792 + DX; PI = 26f; WykH = 270f;
                tresc = Tresc;
                BudujPlyte(tresc, 64, 168, 393, 26f, 16f);
                // Two 24-unit gaps are taken out first, the middle panel is 8% wider, and the last
                // panel takes the remainder so the three widths sum exactly to W − 48; with W =
                // 1792 this gives 581, 628 and 535.
                float P = (W - 48f) / 3f;
                pw[0] = Mathf.Round(P); pw[1] = Mathf.Round(P * 1.08f); pw[2] = W - 48f - pw[0] - pw[1];
                px[0] = 64; px[1] = 64 + pw[0] + 24f; px[2] = px[1] + pw[1] + 24f;
                PanelY = 588f; py[0] = py[1] = py[2] = PanelY;
                ZI = 22f; rzadH = 58f; rzadK = 66f; kbBok = 58f; etW = 210f; etykietaNad = false; gH = 48f; gK = 13.5f;
                // The value tile gets what is left of the middle panel after padding, the label
                // column, a 14 gap and two buttons with 8 spacing, capped at 228; with pw[1] = 628
                // this is exactly 628 − 44 − 210 − 14 − 132 = 228.
                kwW = Mathf.Min(228f, pw[1] - 2f * ZI - etW - 14f - 2f * (kbBok + 8f));
            }
            else if (Poz)
            {
                Zakladki(R, X0 + 418f, 9, 206, 58, 17);
                // This layout scrolls its own content and hands the ScrollRect back through przew.
                tresc = Przewijana(R, "Przewijana", X0 - 10, 76, (X1 - X0) + 20, FH - 76, out przew);
                W  = X1 - X0; PI = 18f; WykH = 170f;     // na poziomie wykres niższy
                BudujPlyte(tresc, 10, 0, 274f, 22f, 15f);
                // Equal floored thirds after two 12-unit gaps, with the last panel taking the
                // leftover; W = 1000 gives 325, 325 and 326.
                float d = Mathf.Floor((W - 24f) / 3f); pw[0] = pw[1] = pw[2] = d;
                pw[2] = W - 24f - 2f * d;
                px[0] = 10; px[1] = 10 + d + 12f; px[2] = px[1] + d + 12f;
                PanelY = 284f; py[0] = py[1] = py[2] = PanelY;
                ZI = 18f; rzadH = 58f; rzadK = 89f; kbBok = 56f; etW = 0f; etykietaNad = true; gH = 60f; gK = 15f;
                // There is no label column here because labels sit above the tiles.
                kwW = pw[1] - 2f * ZI - 2f * (kbBok + 8f);
            }
            else
            {
                // Each panel spans the full width at the same x; vertical placement is set later
                // by UlozPanele.
                float sz = (X1 - X0);
                // zakładki wyrównujemy do lewej krawędzi
                Zakladki(R, X0, 92, Mathf.Floor((sz - 8f) * 0.5f), 64, 19);
                RectTransform pr = podsT.rectTransform;
                pr.anchoredPosition = new Vector2(X0, -166);
                pr.sizeDelta = new Vector2(sz, 44);
                W  = sz; PI = 18f; WykH = 210f; tresc = Tresc;
                BudujPlyte(tresc, X0, 218, 314f, 22f, 15f);
                pw[0] = pw[1] = pw[2] = sz;
                px[0] = px[1] = px[2] = X0;
                PanelY = 546f; py[0] = py[1] = py[2] = PanelY;
                ZI = 18f; rzadH = 64f; rzadK = 72f; kbBok = 64f; etW = 128f; etykietaNad = false; gH = 60f; gK = 15f;
                kwW = sz - 2f * ZI - etW - 10f - 2f * (kbBok + 8f);
            }
            // Order matters: BudujBloki sets yBloki and BudujCaly sets yCalyDol before UlozPanele
            // reads them. pyBloku holds whatever Wiersze last set (zero before its first run), and
            // Wiersze calls UlozPanele again once the rows exist.
            BudujBloki(bieg);
            BudujBlok();
            BudujCaly();
            UlozPanele();
            // panelom przycinamy narożniki po tym, jak już są na miejscu i wymiarowane
            if (Komp || Tab)
            {
                // These names must match the ones given in BudujPlyte and in the Panel calls, or
                // Find returns null and that panel is skipped.
                string[] im = { "Plyta", "PanelBloki", "PanelBlok", "PanelCaly" };
                for (int i = 0; i < im.Length; i++)
                {
                    RectTransform im2 = tresc.Find(im[i]) as RectTransform;
                    if (im2 != null) MenuNowePochyl.Zaloz(im2, MenuNowePochyl.Rola.Srodek);
                }
            }
        }

        // Zakładki Biblioteka/Kreator.
        void Zakladki(RectTransform R, float x, float y, float w, float h, float kroj)
        {
            // The library tab leaves the builder through Anuluj, which cancels in the editor.
            UiSlantRect bib = Skos(R, "ZakBiblioteka", x, y, w, h, Hex2(0x0E, 0x1B, 0x45, 0.94f), SkosDla(h), true, true, true);
            Napis(bib.transform, "T", "BIBLIOTEKA", 22f, 0f, w - 44f, h, kroj, Jasny, Tytul, TextAlignmentOptions.Center, false);
            Klik(bib, Anuluj).jasnosc = 1.22f;

            // Kreator to zakładka, na której właśnie jesteśmy, więc jej guzik nic nie robi.
            UiSlantRect kr = Skos(R, "ZakKreator", x + w + 8f, y, w, h, Lim, SkosDla(h), true, true, true);
            Napis(kr.transform, "T", "KREATOR", 22f, 0f, w - 44f, h, kroj, Granat, Tytul, TextAlignmentOptions.Center, false);
            Klik(kr, null).jasnosc = 1.05f;
        }

        // Pasek z tytułem, wykresem i osią całego treningu
        void BudujPlyte(RectTransform R, float x, float y, float h, float tk, float pk)
        {
            // plPod is first placed at a fixed offset and later moved by Za to sit right after the
            // title text.
            Transform pl = Plyta(R, "Plyta", x, y, W, h, 0.95f, 0.93f).transform;
            plN = Napis(pl, "Naglowek", "", PI, 23f, W * 0.6f, tk * 1.4f, tk, Tekst, Tytul, TextAlignmentOptions.Left);
            plN.gameObject.AddComponent<JezykBez>();
            plPod = Napis(pl, "Pod", "", PI + 300f, 23f + (tk - pk) * 0.6f, 600f, pk * 1.4f, pk, Lim, Gruby, TextAlignmentOptions.Left);

            // wykres i pod nim oś
            float ww = W - 2f * PI;
            float wy = Tel ? 58f : 73f;
            Image tlo = Prost(pl, "WykresTlo", PI, wy, ww, WykH, new Color(0.02f, 0.043f, 0.118f, 0.55f), true);
            wykres = Pusty(tlo.transform, "Wykres", 0, 0, ww, WykH).gameObject.AddComponent<WykresTreningu>();
            wykres.raycastTarget = false;
            wykres.odstep = 3f;
            ftpLinia = Foto(tlo.transform, "Ftp", 0, 0, ww, 2f);
            ftpLinia.texture = Kreski;
            // The uvRect width repeats the 12-pixel texture once per 12 units of line width, so
            // dashes keep a constant size; a 1740-wide chart repeats it 145 times.
            ftpLinia.uvRect = new Rect(0, 0, ww / 12f, 1f);
            ftpLinia.color = new Color(0.93f, 0.95f, 1f, 0.8f);
            // etykieta z mocą FTP przy linii, po lewej
            ftpTlo = Prost(tlo.transform, "FtpTlo", 8f, 0f, 96f, 20f, new Color(0.02f, 0.043f, 0.118f, 0.82f), false).rectTransform;
            ftpT = Napis(ftpTlo, "T", "", 7f, 0f, 88f, 20f, 13f, Tekst, Gruby, TextAlignmentOptions.Left);
            ftpT.fontStyle = FontStyles.Bold;
            RectTransform wtR = tlo.rectTransform;
            // Clicks on the chart background are turned into a block selection by KlikWykres,
            // which gets the background rect captured here.
            Klik(tlo, delegate { KlikWykres(wtR); }).jasny = null;

            // Axis strip 6 units below the chart; its labels are destroyed and recreated by Os.
            osR = Pusty(pl, "Os", PI, wy + WykH + 6f, ww, 20);
        }

        /// <summary>
        /// Creates panel i from px, py, pw and the current PanelH, with a title and a wrapping
        /// description, and returns the panel rect; the two texts come back through out parameters.
        /// </summary>
        RectTransform Panel(int i, string nazwa, string tytul, string opis, out TMP_Text n, out TMP_Text o)
        {
            RectTransform p = Plyta(tresc, nazwa, px[i], py[i], pw[i], PanelH, 0.94f, 0.9f).rectTransform;
            float tk = Tel ? 22f : 25f, pk = Tel ? 15f : 16f;
            n = Napis(p, "N", tytul, ZI, Tel ? 18f : 21f, pw[i] - 2f * ZI, tk * 1.32f, tk, Tekst, Tytul, TextAlignmentOptions.Left);
            o = Napis(p, "O", opis, ZI, Tel ? 52f : 59f, pw[i] - 2f * ZI, Tel ? 44f : 24f, pk, Tekst2, Tekstowy, TextAlignmentOptions.TopLeft, true);
            return p;
        }

        /// <summary>
        /// Five palette tiles in rows of three (column i % 3, row i / 3), each with a preview chart
        /// of the one-block workout that WorkoutEditor.NowyWzor returns for that index.
        /// </summary>
        void BudujBloki(bool bieg)
        {
            p1 = Panel(0, "PanelBloki", "BLOKI", "Kliknij blok, a stanie na końcu treningu.", out TMP_Text n, out TMP_Text o);
            string[] nz = bieg
                ? new[] { "STAŁE TEMPO", "PRZYSPIESZANIE", "ZWALNIANIE", "INTERWAŁY ×2", "INTERWAŁY ×3" }
                : new[] { "STAŁY", "RAMPA W GÓRĘ", "RAMPA W DÓŁ", "INTERWAŁY ×2", "INTERWAŁY ×3" };
            float w = pw[0];
            // paleta w rzędach po trzy
            float bp = Tel ? 8f : 10f;
            // Tile width is the panel width minus padding and two gaps, split in three and
            // floored; 581 wide with ZI 22 and gap 10 gives 172.
            float bs = Mathf.Floor((w - 2f * ZI - 2f * bp) / 3f);
            float bh = Poz ? 93f : Pion ? 81f : 80f;
            // This local p2 is the tiles' top offset and hides the p2 field within this method.
            float p2 = Tel ? 89f : 97f;
            for (int i = 0; i < 5; i++)
            {
                // The index is copied because a for loop's variable is shared by every closure
                // created in the loop.
                int which = i;
                float bx = ZI + (i % 3) * (bs + bp), by = p2 + (i / 3) * (bh + bp);
                Image g = Prost(p1, "Pal" + i, bx, by, bs, bh, Hex2(0x53, 0x6F, 0x16, 1f), true);
                // After a palette click the rows signature is cleared, because the selected block
                // and its shape may have changed.
                Klik(g, delegate { if (ed != null) ed.PaletteClick(which); sygWierszy = ""; Teraz(); }).jasnosc = 1.2f;
                float wyk = Poz ? 46f : 38f;
                WykresTreningu p = Pusty(g.transform, "Wykres", 12f, 10f, bs - 24f, wyk).gameObject.AddComponent<WykresTreningu>();
                p.raycastTarget = false; p.odstep = 2f;
                WorkoutDef df = new WorkoutDef();
                df.name = "";
                df.blocks = new WorkoutBlock[] { WorkoutEditor.NowyWzor(which, bieg) };
                df.sport = bieg ? "run" : "";
                // Previews are drawn with the FTP value current at build time.
                p.Ustaw(df, Ftp, bieg);
                float pk = (Poz ? 11.5f : Pion ? 13f : 12.5f);
                Napis(g.transform, "N", nz[i], 12f, 10f + wyk + 5f, bs - 18f, bh - wyk - 18f, pk, Color.white, Tytul, TextAlignmentOptions.TopLeft, Poz).fontSizeMin = 9f;
            }
            // The name label goes below two rows of tiles, matching the five tiles laid out above.
            float sd = p2 + 2f * bh + bp + 12f;
            Napis(p1, "NazwaN", "NAZWA TRENINGU", ZI, sd, w - 2f * ZI, Tel ? 19f : 16f, Tel ? 15f : 12.5f, Podpis, Tytul, TextAlignmentOptions.Left).characterSpacing = 3f;
            float ph = Tel ? 58f : 46f;
            // Frame that receives the editor's borrowed name input; the background Tlo is its
            // first child.
            polePole = Pusty(p1, "Nazwa", ZI, sd + (Tel ? 26f : 22f), w - 2f * ZI, ph);
            Prost(polePole, "Tlo", 0, 0, w - 2f * ZI, ph, Oliwka, false).raycastTarget = false;
            // ramka jest zgaszona, a zapala się, kiedy pole dostaje fokus
            poleRamka = Obwodka(polePole, Lim, 3f);
            Kolor(poleRamka, new Color(0, 0, 0, 0));
            // Bottom of the name field, used by UlozPanele to size the palette panel.
            yBloki = sd + (Tel ? 26f : 22f) + ph;
        }

        void BudujBlok()
        {
            // Title and description start empty and are filled on every Odswiez; the buttons are
            // created at y 0 and moved by Wiersze under the rows.
            p2 = Panel(1, "PanelBlok", "", "", out blokN, out blokOpis);
            wierszeR = Pusty(p2, "Wiersze", 0, Tel ? 111f : 97f, pw[1], 300);
            gLewo  = GuzikZnak(p2, "Lewo", "lewo", "W LEWO", ZI, 0,
                               Tel ? 148f : 140f, gH, Oliwka, Color.white, gK, delegate { Rusz(-1); });
            gPrawo = GuzikZnak(p2, "Prawo", "prawo", "W PRAWO", ZI, 0,
                               Tel ? 164f : 154f, gH, Oliwka, Color.white, gK, delegate { Rusz(1); });
            gUsun  = GuzikZnak(p2, "Usun", "kosz", "USUŃ BLOK", ZI, 0,
                               Tel ? 177f : 166f, gH, Czerwony, Color.white, gK,
                               delegate { if (ed != null) ed.UiDeleteBlock(); sygWierszy = ""; Teraz(); });
            // Strzałkę guzika W PRAWO chowamy, a w jej miejsce wchodzi znak ustawiony od prawej krawędzi.
            // Rozmiar liczymy z wielkości napisu guzika.
            if (gPrawo.ik != null) gPrawo.ik.gameObject.SetActive(false);
            // With gK 13.5 the icon is Round(16.875) = 17 units, and the label's right margin
            // reserves 23 for it.
            float sw = Mathf.Round(gK * 1.25f);
            UiZnak prawa = Znak(gPrawo.tlo.transform, "prawo", 0, 0, sw, Color.white, 2.4f);
            prawa.rectTransform.pivot = new Vector2(1f, 0.5f);
            prawa.rectTransform.anchorMin = prawa.rectTransform.anchorMax = new Vector2(1f, 0.5f);
            prawa.rectTransform.anchoredPosition = new Vector2(-(SkosDla(gH) + 14f), 0);
            gPrawo.t.margin = new Vector4(0, 0, sw + 6f, 0);
        }

        /// <summary>
        /// Four stat cards in a 2×2 grid, then the cancel button, then the full-width save button.
        /// </summary>
        void BudujCaly()
        {
            p3 = Panel(2, "PanelCaly", "CAŁY TRENING", "Liczby zmieniają się razem z blokami.", out TMP_Text n, out TMP_Text o);
            float sw = pw[2] - 2f * ZI, odstep = Poz ? 6f : 10f;
            // Two cards share a row after one gap; a 535-wide panel with ZI 22 gives 491, and
            // Floor(481 / 2) = 240.
            float sok = Mathf.Floor((sw - odstep) / 2f);
            float shi = Poz ? 56f : Pion ? 68f : 64f;
            float ys = Tel ? 89f : 97f;
            for (int i = 0; i < 4; i++)
            {
                Image p = Prost(p3, "Stat" + i, ZI + (i % 2) * (sok + odstep), ys + (i / 2) * (shi + odstep), sok, shi, Pole2, false);
                statN[i] = Napis(p.transform, "N", "", 12f, Poz ? 8f : 10f, sok - 20, 16f, 12f, Podpis, Tytul, TextAlignmentOptions.Left);
                statN[i].characterSpacing = 2f;
                statW[i] = Napis(p.transform, "W", "", 12f, Poz ? 24f : 27f, sok - 20, shi - 30, Poz ? 20f : 24f, Tekst, Gruby, TextAlignmentOptions.Left);
                statW[i].fontStyle = FontStyles.Bold;
            }
            // Moves below both card rows, plus a 14-unit gap.
            ys += 2 * shi + odstep + 14f;
            gAnuluj = GuzikZnak(p3, "Anuluj", null, "ANULUJ", ZI, ys, Tel ? 118f : 110f, gH, Oliwka, Color.white, gK, Anuluj);
            ys += gH + 12f;
            // zapis na dole, szeroki na całą kolumnę
            float zh = Poz ? 76f : Pion ? 84f : 96f, zL = Poz ? 21.5f : Pion ? 25f : 30f;
            gZapisz = GuzikKonca(p3, "Zapisz", "ptaszek", "ZAPISZ TRENING", ZI, ys, sw, zh, zL,
                                 Tel ? 22f : SkosDla(zh), Tel ? LimJedz : Lim, delegate { if (ed != null) ed.UiSave(); });
            // Bottom of the save button, used by UlozPanele to size the totals panel.
            yCalyDol = ys + zh;
        }

        // Na pionie panele idą jeden pod drugim, każdy ze swoją wysokością. W pozostałych układach
        // wszystkie dostają wysokość najdłuższego z nich.
        void UlozPanele()
        {
            // Each wanted height is a panel's lowest content edge plus bottom padding; the block
            // panel adds one button row and, only in Poz, a second one when delete wrapped.
            float wb = yBloki + (Tel ? 18f : 22f);
            float wc = yCalyDol + (Tel ? 18f : 22f);
            float wp = pyBloku + gH + (Poz && gUsunNowyRzad ? gH + 8f : 0f) + (Tel ? 18f : 22f);
            if (Pion)
            {
                Wys(p1, wb); Wys(p2, wp); Wys(p3, wc);
                p1.anchoredPosition = new Vector2(px[0], -PanelY);
                p2.anchoredPosition = new Vector2(px[1], -(PanelY + wb + 12f));
                p3.anchoredPosition = new Vector2(px[2], -(PanelY + wb + 12f + wp + 12f));
                // Content height is the three panels plus two 12-unit gaps below PanelY.
                WysokoscKolumny(PanelY + wb + wp + wc + 24f);
                return;
            }
            // Wide layouts never shrink below 415; otherwise the tallest of the three wanted
            // heights is used for all panels.
            float h = Mathf.Max(Komp || Tab ? 415f : 0f, Mathf.Max(wb, Mathf.Max(wp, wc)));
            PanelH = h;
            Wys(p1, h); Wys(p2, h); Wys(p3, h);
            // Only Poz sets the height of its own scroll content, so scrolling covers the panels.
            if (Poz) MenuNowe.WysokoscTresci(tresc, PanelY + h + 18f);
        }

        /// <summary>
        /// Heights within half a unit are left alone, so repeated calls with the same height do not
        /// touch the RectTransform.
        /// </summary>
        static void Wys(RectTransform r, float h)
        {
            if (r != null && Mathf.Abs(r.sizeDelta.y - h) > 0.5f) r.sizeDelta = new Vector2(r.sizeDelta.x, h);
        }

        /// <summary>
        /// 12×1 texture whose first six pixels are opaque white and last six transparent; Repeat
        /// wrapping tiles it along the line and Point filtering keeps hard dash edges.
        /// HideAndDontSave keeps it out of scene saving, and Apply with makeNoLongerReadable frees
        /// the CPU copy.
        /// </summary>
        static Texture2D Kreski
        {
            get
            {
                if (kreski != null) return kreski;
                kreski = new Texture2D(12, 1, TextureFormat.RGBA32, false) { name = "mn_kreski_k" };
                kreski.wrapMode = TextureWrapMode.Repeat;
                kreski.filterMode = FilterMode.Point;
                kreski.hideFlags = HideFlags.HideAndDontSave;
                Color32[] c = new Color32[12];
                for (int i = 0; i < 12; i++) c[i] = i < 6 ? new Color32(255, 255, 255, 255) : new Color32(255, 255, 255, 0);
                kreski.SetPixels32(c);
                kreski.Apply(false, true);
                return kreski;
            }
        }

        /// <summary>
        /// Shared by the header, the library tab and the cancel button.
        /// </summary>
        void Anuluj()
        {
            if (ed != null) ed.UiCancel();
        }

        // === ekran ===

        protected override void PrzyWejsciu()
        {
            // Both signatures are cleared so the first refresh after entering rebuilds everything,
            // then the name field is borrowed.
            sygWierszy = "";
            sygWykresu = "";
            Przenies();
        }

        protected override void PrzedPrzebudowa()
        {
            // Returns the borrowed name field; Oddaj does nothing when the field is not inside
            // polePole.
            Oddaj();
        }

        protected override void PoAwarii()
        {
            Oddaj();
        }

        protected override void Update()
        {
            base.Update();
            // If the editor is no longer visible, the field is handed back at once, even before
            // the screen itself goes away.
            if (nazwa != null && nazwa.transform.parent == polePole && !Widoczna) Oddaj();   // edytor zniknął, nie wisimy przy nim
            if (nazwa == null || nazwa.transform.parent != polePole) return;
            bool f = nazwa.isFocused;
            // Outline and scrolling react only when focus changes, not on every frame.
            if (f != nazwaFokus)
            {
                nazwaFokus = f;
                Kolor(poleRamka, f ? Lim : new Color(0, 0, 0, 0));
                // klawiatura zasłania dół ekranu, więc przewijamy panel tak, żeby pole było nad nią
                if (f) PoleNadKlawiature();
            }
        }

        // W chwili pisania przewijamy przewijany panel tak, żeby pole z nazwą znalazło się
        // przy górze widoku (na pionie kolumna, na poziomie własny panel przewijany).
        void PoleNadKlawiature()
        {
            // Kolumna scrolls in Pion and przew in Poz; the wide layout has nothing to scroll.
            ScrollRect sp = Pion ? Kolumna : Poz ? przew : null;
            if (sp == null || polePole == null) return;
            RectTransform zaw = sp.content; RectTransform okno = (RectTransform)sp.transform;
            Vector3 d = polePole.TransformPoint(new Vector3(0, polePole.rect.yMax, 0));
            // The field's top is taken to world space and then into content space; negating y
            // makes it a downward offset from the content origin.
            float ys = -zaw.InverseTransformPoint(d).y;            // położenie góry pola w treści
            float cel = Mathf.Max(0f, ys - (Pion ? 104f : 12f));      // zapas nad polem
            float dol = Mathf.Max(0f, zaw.rect.height - okno.rect.height);
            // Target scroll keeps a margin above the field (104 in Pion, 12 in Poz), clamped to
            // the maximum scroll; a field top at 900 in Pion with 1500 content and an 800 view
            // gives min(796, 700) = 700.
            zaw.anchoredPosition = new Vector2(zaw.anchoredPosition.x, Mathf.Min(cel, dol));
            // Velocity is zeroed so inertia does not carry the content away from the set position.
            sp.velocity = Vector2.zero;
        }

        void OnDisable()
        {
            Oddaj();
        }

        /// <summary>
        /// Runs on entry and on every Odswiez. If the field is already in polePole it only
        /// re-stretches when the anchors or offsets have drifted. Otherwise it saves the parent,
        /// sibling index, rect values, background colour and text styling before SetParent and
        /// Stretch overwrite them, then reparents it to fill the frame.
        /// </summary>
        void Przenies()
        {
            if (ed == null || ed.nameInput == null || polePole == null) return;
            RectTransform r = ed.nameInput.transform as RectTransform;
            if (r.parent == polePole) { if (r.anchorMin != Vector2.zero || r.anchorMax != Vector2.one || r.offsetMin.sqrMagnitude > 0.01f || r.offsetMax.sqrMagnitude > 0.01f) EventUi.Stretch(r, 0, 0, 0, 0); return; }
            nazwa = ed.nameInput; nazwaRodzic = r.parent; nazwaIndeks = r.GetSiblingIndex();
            nMin = r.anchorMin; nMax = r.anchorMax; nPoz = r.anchoredPosition; nRozm = r.sizeDelta; nPiwot = r.pivot;
            r.SetParent(polePole, false);
            EventUi.Stretch(r, 0, 0, 0, 0);
            Image tlo = nazwa.GetComponent<Image>();
            nTlo = tlo != null ? tlo.color : Color.clear;
            // The frame's own Tlo image supplies the background, so the field's image is made
            // transparent.
            if (tlo != null) tlo.color = new Color(0, 0, 0, 0);          // tło daje prostokąt pod polem
            TMP_Text t = nazwa.textComponent;
            if (t != null)
            {
                nKolor = t.color; nKroj = t.fontSize; nStyl = t.fontStyle; nKrojA = t.font;
                t.color = Color.white; t.fontSize = Tel ? 17f : 15f; t.fontStyle = FontStyles.Bold | FontStyles.UpperCase;
                if (Gruby != null) t.font = Gruby;
            }
            // Index 1 depends on Tlo being the first child created in polePole.
            r.SetSiblingIndex(1);   // zaraz za tłem, przed ramką
        }

        /// <summary>
        /// Undoes Przenies only while the field is inside polePole, so a second call, or a call
        /// with no borrow, does nothing.
        /// </summary>
        void Oddaj()
        {
            if (nazwa == null || nazwaRodzic == null) return;
            RectTransform r = nazwa.transform as RectTransform;
            if (r.parent != polePole) return;
            Image tlo = nazwa.GetComponent<Image>();
            if (tlo != null) tlo.color = nTlo;
            TMP_Text t = nazwa.textComponent;
            // When no font was captured at borrow time, the text component is left as it is.
            if (t != null && nKrojA != null) { t.color = nKolor; t.fontSize = nKroj; t.fontStyle = nStyl; t.font = nKrojA; }
            r.SetParent(nazwaRodzic, false);
            // Clamped because the parent may now have fewer children; a saved index 5 under a
            // parent with 3 children becomes 2.
            r.SetSiblingIndex(Mathf.Min(nazwaIndeks, nazwaRodzic.childCount - 1));
            r.anchorMin = nMin; r.anchorMax = nMax; r.pivot = nPiwot; r.anchoredPosition = nPoz; r.sizeDelta = nRozm;
            // Cleared so the next borrow starts from an unfocused state.
            nazwaFokus = false;
        }

        /// <summary>
        /// A pressed primary touch wins; otherwise the mouse position, or zero when neither device
        /// exists.
        /// </summary>
        static Vector2 Mysz()
        {
            Touchscreen dot = Touchscreen.current;
            if (dot != null && dot.primaryTouch.press.isPressed) return dot.primaryTouch.position.ReadValue();
            Mouse m = Mouse.current;
            return m != null ? m.position.ReadValue() : Vector2.zero;
        }

        void KlikWykres(RectTransform pole)
        {
            if (ed == null || wykres == null) return;
            Canvas c = pole.GetComponentInParent<Canvas>();
            // Overlay canvases need a null camera for RectTransformUtility; other render modes use
            // the canvas world camera.
            Camera kam = c != null && c.renderMode != RenderMode.ScreenSpaceOverlay ? c.worldCamera : null;
            Vector2 lok;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(pole, Mysz(), kam, out lok)) return;
            Rect rr = pole.rect;
            // The click becomes a 0–1 fraction across the chart, with the width floored at 1
            // against division by zero; a local x of 0 on a 1740-wide rect centred on its pivot
            // gives 870 / 1740 = 0.5. A negative result means no block was hit.
            int i = wykres.BlokPod((lok.x - rr.xMin) / Mathf.Max(1f, rr.width));
            if (i >= 0) { ed.SelectBlock(i); sygWierszy = ""; Teraz(); }
        }

        void Rusz(int kier)
        {
            if (ed == null) return;
            // Moves the selected block one place in the direction kier, then forces a rows rebuild
            // because the selected index changes.
            ed.NowyRusz(kier);
            sygWierszy = ""; Teraz();
        }

        /// <summary>
        /// pole picks the field: 0 duration, 1 start value, 2 end value, 3 repetitions; odc is the
        /// segment index. An out-of-range odc leaves only the repetition change effective. The
        /// signature is not cleared because the shape stays the same, so Wiersze only rewrites the
        /// texts.
        /// </summary>
        void Zmien(int pole, int odc, int kier)
        {
            WorkoutBlock b = Sel();
            if (b == null || b.segs == null || ed == null) return;
            bool bieg = ed.NowyBieg;
            WorkoutSeg s = odc >= 0 && odc < b.segs.Length ? b.segs[odc] : null;
            switch (pole)
            {
                // Duration stays within 5–7200 s; at 30 s a + step uses 15 (to 45) and a − step
                // uses 5 (to 25).
                case 0: if (s != null) s.dur = Mathf.Clamp(s.dur + kier * KrokCzasu(s.dur, kier), 5, 7200); break;
                // Run values stay within 150–1200 in steps of 5, and power within 0–2000 W;
                // ClearRange runs only when the value actually changed.
                case 1: if (s != null) { int st = s.w; s.w = bieg ? Mathf.Clamp(s.w + kier * 5, 150, 1200) : Mathf.Clamp(s.w + kier * 5, 0, 2000); if (s.w != st) WorkoutMath.ClearRange(s); } break;
                // A negative w2 means no separate end value, so editing starts from w; with w =
                // 200 and w2 = −1, a + step sets w2 to 205.
                case 2: if (s != null) { int wa = s.w2 >= 0 ? s.w2 : s.w; s.w2 = bieg ? Mathf.Clamp(wa + kier * 5, 150, 1200) : Mathf.Clamp(wa + kier * 5, 0, 2000); } break;
                // Repetitions stay within 1–50.
                case 3: b.reps = Mathf.Clamp(b.reps + kier, 1, 50); break;
            }
            ed.NowyPrzebuduj(); Teraz();
        }

        // Krok czasu: do 30 s co 5 s, do 2 min co 15 s, powyżej co minutę. Na samym progu
        // w górę idzie już większy krok, a w dół jeszcze mniejszy.
        static int KrokCzasu(int dur, int kier)
        {
            // Examples: 120 s going up returns 60 (to 180), while going down returns 15 (to 105).
            if (dur <= 30 && (dur != 30 || kier <= 0)) return 5;
            if (dur <= 120 && (dur != 120 || kier <= 0)) return 15;
            return 60;
        }

        /// <summary>
        /// Returns null when there is no workout, no block array, or the selected index is out of
        /// range, for example −1.
        /// </summary>
        WorkoutBlock Sel()
        {
            WorkoutDef df = ed != null ? ed.NowyTrening : null;
            int i = ed != null ? ed.NowyBlok : -1;
            return df == null || df.blocks == null || i < 0 || i >= df.blocks.Length ? null : df.blocks[i];
        }

        protected override void Odswiez()
        {
            if (ed == null) return;
            Przenies();
            WorkoutDef df = ed.NowyTrening; bool bieg = ed.NowyBieg; float ftp = Ftp;
            podsT.text = bieg ? "Kliknij blok na dole, żeby go dodać. Czas i tempo wybranego bloku ustawisz obok. <b>ZAPISZ TRENING</b> odkłada go do biblioteki."
                              : "Kliknij blok na dole, żeby go dodać. Czas i moc wybranego bloku ustawisz obok. <b>ZAPISZ TRENING</b> odkłada go do biblioteki.";
            string tyt = df != null && !string.IsNullOrEmpty(df.name) ? df.name.ToUpperInvariant() : Jezyk.T("NOWY TRENING");
            if (plN.text != tyt) plN.text = tyt;
            int bk = df != null && df.blocks != null ? df.blocks.Length : 0, wi = ed.NowyBlok;
            List<WorkoutStep> kroki = df != null ? WorkoutMath.Flatten(df) : new List<WorkoutStep>();
            // Total time is the end time of the last flattened step, or zero when there are none.
            float sek = kroki.Count > 0 ? kroki[kroki.Count - 1].t1 : 0f;

            // wykres i statystyki przeliczamy tylko po zmianie treningu, wyboru, FTP albo języka
            string syg = (df != null ? JsonUtility.ToJson(df) : "") + "|" + wi + "|" + Mathf.RoundToInt(ftp) + "|" + Jezyk.En;
            if (syg != sygWykresu)
            {
                sygWykresu = syg;
                // The selection is set before Ustaw so the chart is drawn with it.
                wykres.wybrany = wi;
                wykres.Ustaw(df, ftp, bieg);
                float hi = WykH;
                // The FTP line appears only in power mode, with a positive chart maximum and at
                // least one block.
                bool linia = !bieg && wykres.Maks > 0 && bk > 0;
                ftpLinia.gameObject.SetActive(linia);
                ftpTlo.gameObject.SetActive(linia);
                if (linia)
                {
                    // With FTP 200, Maks 400 and a 270 height, the line sits 135 from the top and
                    // the label at Clamp(111, 2, 248) = 111, that is 24 above the line.
                    float yf = ftp / wykres.Maks * hi;
                    ftpLinia.rectTransform.anchoredPosition = new Vector2(0, -(hi - yf));
                    // etykietę sadzamy trochę nad linią
                    ftpTlo.anchoredPosition = new Vector2(8f, -Mathf.Clamp(hi - yf - 24f, 2f, hi - 22f));
                    ftpT.text = "FTP " + Mathf.RoundToInt(ftp) + " W";
                    // The background fits the measured text plus 14, and the text rect is 10
                    // narrower than the background.
                    ftpTlo.sizeDelta = new Vector2(Mathf.Ceil(ftpT.GetPreferredValues(ftpT.text).x) + 14f, 20);
                    ftpT.rectTransform.sizeDelta = new Vector2(ftpTlo.sizeDelta.x - 10f, 20);
                }
                Os(sek);
                // suma integrates each step's mean of wA and wB over its duration; pt4 does the
                // same with the fourth power of that mean.
                float suma = 0f, pt4 = 0f;
                foreach (WorkoutStep s in kroki)
                {
                    float dur = s.t1 - s.t0, sr = (s.wA + s.wB) * 0.5f;
                    suma += sr * dur; pt4 += Mathf.Pow(sr, 4) * dur;
                }
                float srw = sek > 0f ? suma / sek : 0f;
                if (bieg)
                {
                    Stat(0, "CZAS", Minuty(sek));
                    float km = df != null ? WorkoutBieg.DystansKm(df) : 0f;
                    Stat(1, "DYSTANS", df != null ? WorkoutBieg.FmtKm(km).Replace(" KM", " km") : "–");
                    // Seconds per kilometre: 1800 s over 6 km gives 300, formatted by FmtPace.
                    float tempo = km > 0f ? sek / km : 0f;
                    Stat(2, "ŚREDNIE TEMPO", tempo > 0f ? WorkoutMath.FmtPace(Mathf.RoundToInt(tempo)) + " /km" : "–");
                    Stat(3, "BLOKI", bk.ToString());
                    plPod.text = (Jezyk.En ? "total " : "razem ") + Minuty(sek) + " · " + (df != null ? WorkoutBieg.FmtKm(WorkoutBieg.DystansKm(df)).Replace(" KM", " km") : "");
                }
                else
                {
                    // For a single 200 W step of 3600 s at FTP 250, avg4 = 200, np = 0.8 and the
                    // load stat is 1 × 0.64 × 100 = 64.
                    float avg4 = sek > 0f ? Mathf.Pow(pt4 / sek, 0.25f) : 0f;   // NP
                    float np = avg4 / ftp;                                      // IF = normalized power / FTP
                    Stat(0, "CZAS", Minuty(sek));
                    Stat(1, "ŚREDNIA MOC", Mathf.RoundToInt(srw) + " W");
                    // Always two decimals in invariant culture, with a comma swapped in outside
                    // English: 0.80 becomes "0,80".
                    Stat(2, "INTENSYWNOŚĆ", np.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture).Replace('.', Jezyk.En ? '.' : ','));
                    Stat(3, "OBCIĄŻENIE", Mathf.RoundToInt((sek / 3600f) * np * np * 100f).ToString());
                    plPod.text = (Jezyk.En ? "total " : "razem ") + Minuty(sek) + " · " + (Jezyk.En ? "average " : "średnio ") + Mathf.RoundToInt(srw) + " W";
                }
                // Called after the title text is set, because Za measures it.
                Za(plN, plPod);
            }

            // The block panel below is refreshed on every call, not only when the signature
            // changes.
            WorkoutBlock sel = Sel();
            // The index is shown from 1, so block 0 of 3 reads as 1 of 3.
            blokN.text = sel == null ? (Jezyk.En ? "NO BLOCK" : "BRAK BLOKU") : (Jezyk.En ? "BLOCK " + (wi + 1) + " OF " + bk : "BLOK " + (wi + 1) + " Z " + bk);
            blokOpis.text = sel == null ? "Dodaj pierwszy blok z palety obok."
                          : Jezyk.T(Rodzaj(sel, bieg)) + ". " + Jezyk.T("Kliknij słupek na wykresie, żeby wybrać inny blok.");
            Wiersze(sel, bieg, ftp);
            // Left is enabled only when the selection is not first, right only when it is not
            // last, and delete whenever a block is selected.
            Dostepny(gLewo, sel != null && wi > 0);
            Dostepny(gPrawo, sel != null && wi < bk - 1);
            Dostepny(gUsun, sel != null);
            UlozZnak(gLewo); UlozZnak(gUsun);
            UlozZnak(gZapisz);
        }

        void Stat(int i, string n, string w) { statN[i].text = n; statW[i].text = w; }

        // Nazwa rodzaju bloku do opisu pod tytułem panelu.
        static string Rodzaj(WorkoutBlock b, bool bieg)
        {
            if (b.type == 2) return "INTERWAŁY";
            if (b.type == 3) return "BLOK WOLNY, BEZ ZADANEJ MOCY";
            if (b.type == 1 && b.segs != null && b.segs.Length > 0)
            {
                WorkoutSeg s = b.segs[0];
                int wk = s.w2 >= 0 ? s.w2 : s.w;
                bool wGore = bieg ? wk < s.w : wk > s.w;
                if (bieg) return wGore ? "PRZYSPIESZANIE" : "ZWALNIANIE";
                return wGore ? "RAMPA W GÓRĘ" : "RAMPA W DÓŁ";
            }
            return bieg ? "STAŁE TEMPO" : "STAŁY";
        }

        // Pełne minuty jako minuty i godziny, niepełna minuta jako zegar z sekundami.
        static string Minuty(float sek)
        {
            int s = Mathf.Max(0, Mathf.RoundToInt(sek));
            if (s % 60 != 0) return MenuNowe.Czas(s);
            int m = s / 60;
            if (m < 60) return m + " min";
            return (m / 60) + " h" + (m % 60 > 0 ? " " + (m % 60) + " min" : "");
        }

        // Podpis stawiamy tuż za tytułem, do prawej krawędzi płyty.
        void Za(TMP_Text glowny, TMP_Text obok)
        {
            glowny.ForceMeshUpdate();
            float sz = glowny.textBounds.size.x;
            if (sz <= 0f) return;
            RectTransform rt = obok.rectTransform;
            float x = glowny.rectTransform.anchoredPosition.x + glowny.textBounds.min.x + sz + 14f;
            rt.anchoredPosition = new Vector2(x, rt.anchoredPosition.y);
            rt.sizeDelta = new Vector2(Mathf.Max(60f, (W - PI) - x), rt.sizeDelta.y);
        }

        // Podziałka wykresu: od 0 min znaczniki co stały odstęp zależny od długości treningu,
        // a gdy koniec nie wypada na znaczniku, przy prawej krawędzi dochodzi etykieta końca.
        void Os(float total)
        {
            // Children are detached before Destroy, which only takes effect at the end of the
            // frame, so Find below cannot hit the old labels.
            for (int i = osR.childCount - 1; i >= 0; i--) { Transform st = osR.GetChild(i); st.SetParent(null, false); Destroy(st.gameObject); }
            if (total <= 0f) return;
            float sz = osR.sizeDelta.x;
            // odstęp znaczników: 2, 5, 10 albo 20 minut
            float krok = total <= 1200f ? 120f : total <= 3600f ? 300f : total <= 7200f ? 600f : 1200f;
            float kr = Tel ? 13f : 13.5f;
            // The 0.5 tolerance lets a label at exactly the total survive float accumulation.
            for (float s = 0f; s <= total + 0.5f; s += krok)
            {
                float x = s / total * sz;
                bool ost = s + krok > total + 0.5f;
                // The first label is left-aligned at 0; labels near the right edge, or the last
                // one ending at it, are right-aligned ending at x; the rest are 80 wide and
                // centred on x.
                TextAlignmentOptions wyr = s <= 0f ? TextAlignmentOptions.Left
                                         : (x + 40f > sz || (ost && Mathf.Abs(x - sz) < 1f)) ? TextAlignmentOptions.Right : TextAlignmentOptions.Center;
                // The name "T" + s is what Find looks up below when removing a crowded last label.
                TMP_Text t = Napis(osR, "T" + s, Mathf.RoundToInt(s / 60f) + " min", 0, 0, 80, 20, kr, Szary, Gruby, TextAlignmentOptions.Left);
                t.fontStyle = FontStyles.Bold;
                t.alignment = wyr;
                float x0 = s <= 0f ? 0f : (wyr == TextAlignmentOptions.Right ? Mathf.Min(x, sz) - 80f : x - 40f);
                t.rectTransform.anchoredPosition = new Vector2(x0, 0);
            }
            // etykieta końca treningu przy prawej krawędzi
            if (total % krok > 1f)
            {
                TMP_Text k = Napis(osR, "Koniec", Mathf.RoundToInt(total / 60f) + " min", sz - 80f, 0, 80, 20, kr, Szary, Gruby, TextAlignmentOptions.Right);
                k.fontStyle = FontStyles.Bold;
                float x0 = (total - (total % krok)) / total * sz;
                if (sz - x0 < 90f) { Transform prz = osR.Find("T" + (total - (total % krok))); if (prz != null) Destroy(prz.gameObject); }   // ostatnia etykieta za blisko etykiety końca
            }
        }

        /// <summary>
        /// Local functions share the running index n with Wpisz. C shows whole minutes as "N min"
        /// and other durations as a clock. Pc shows the step a + press would use. PodMiara gives
        /// percent of FTP, so 250 W at 200 FTP shows 125 % FTP. Wpisz skips writing when n runs
        /// past the tiles.
        /// </summary>
        void Wiersze(WorkoutBlock b, bool bieg, float ftp)
        {
            // Kafelki przebudowujemy tylko po zmianie kształtu bloku; same liczby podmieniamy
            // w napisach, które już stoją na ekranie.
            int n = 0;
            string C(int s) { return s % 60 == 0 ? (s / 60) + " min" : WorkoutMath.FmtClock(s); }
            // podpis mówi o kroku, o jaki zmienia czas guzik +
            string Pc(int s) { int k = KrokCzasu(s, +1); return (Jezyk.En ? "step " : "krok ") + (k >= 60 ? "1 min" : k + " s"); }
            void Wpisz(string tx, string pd) { if (n < wartosci.Count) { if (wartosci[n].text != tx) wartosci[n].text = tx; if (podWart[n].text != pd) podWart[n].text = pd; } n++; }
            string Miara(int w) { return bieg ? WorkoutMath.FmtPace(w) + " /km" : w + " W"; }
            string PodMiara(int w) { return bieg ? (Jezyk.En ? "step 5 s/km" : "krok 5 s/km") : Mathf.RoundToInt(w / ftp * 100f) + " % FTP"; }
            // Values are left out of the signature on purpose, so value edits only rewrite texts
            // while a type, segment count, mode, language or selection change rebuilds the tiles.
            string syg = b == null ? "-" : b.type + "|" + (b.segs != null ? b.segs.Length : 0) + "|" + bieg + "|" + Jezyk.En + "|" + ed.NowyBlok;
            if (syg != sygWierszy)
            {
                sygWierszy = syg;
                // Old tiles are deactivated first so they stop drawing and taking clicks during
                // the frame before Destroy takes effect.
                for (int i = wierszeR.childCount - 1; i >= 0; i--) { GameObject go = wierszeR.GetChild(i).gameObject; go.SetActive(false); Destroy(go); }
                wartosci.Clear(); podWart.Clear();
                float ys = 0f;
                if (b != null && b.segs != null && b.segs.Length > 0)
                {
                    string miara = bieg ? "TEMPO" : "MOC";
                    // Intervals get a repetition row, then a time row and a value row for each of
                    // at most three segments; this order must match the Wpisz calls below.
                    if (b.type == 2)
                    {
                        Wiersz(ref ys, "POWTÓRZENIA", 3, 0);
                        for (int i = 0; i < b.segs.Length && i < 3; i++) { Wiersz(ref ys, Jezyk.En ? "TIME " + (i + 1) : "CZAS " + (i + 1), 0, i); Wiersz(ref ys, (Jezyk.En ? bieg ? "PACE " : "POWER " : miara + " ") + (i + 1), 1, i); }
                    }
                    else if (b.type == 1)
                    {
                        Wiersz(ref ys, "CZAS", 0, 0);
                        Wiersz(ref ys, miara + " NA POCZĄTKU", 1, 0);
                        Wiersz(ref ys, miara + " NA KOŃCU", 2, 0);
                    }
                    else { Wiersz(ref ys, "CZAS", 0, 0); if (b.type != 3) Wiersz(ref ys, miara, 1, 0); }
                }
                // guziki bloku stają pod wierszami
                float gora = -wierszeR.anchoredPosition.y;
                // Bottom of the rows is their total advance minus the gap after the last row; wide
                // layouts reserve at least three rows. With rzadK 66 and rzadH 58, three rows give
                // 190, so a top offset of 97 puts the buttons at 97 + 190 + 14 = 301.
                float wys = gora + Mathf.Max(ys - (rzadK - rzadH), Komp || Tab ? 3f * rzadK - (rzadK - rzadH) : 0) + (Tel ? 14f : 14f);
                // With no rows, the buttons sit just 8 below the rows' top.
                if (ys <= 0f) wys = gora + 8f;
                float asz = ZI;
                // Usuń stoi za dwoma guzikami przesuwania, a kiedy się obok nich nie mieści, schodzi o rząd.
                Y(gLewo.tlo.rectTransform, asz, wys); asz += gLewo.tlo.rectTransform.sizeDelta.x + 8;
                Y(gPrawo.tlo.rectTransform, asz, wys); asz += gPrawo.tlo.rectTransform.sizeDelta.x + 8;
                // Delete wraps to a second row, back at ZI, when its right edge would pass the
                // panel's inner right edge.
                gUsunNowyRzad = asz + gUsun.tlo.rectTransform.sizeDelta.x > pw[1] - ZI;
                if (gUsunNowyRzad) Y(gUsun.tlo.rectTransform, ZI, wys + gH + 8f);
                else Y(gUsun.tlo.rectTransform, asz, wys);
                // The panels are resized to the new button position right after the rebuild.
                pyBloku = wys;
                UlozPanele();
                DotykOdNowa();
            }
            if (b == null || b.segs == null) return;
            // Values are written in the same order as the tiles were created.
            n = 0;
            if (b.type == 2)
            {
                // Repetitions are shown as at least 1.
                Wpisz((b.reps > 0 ? b.reps : 1) + " ×", Jezyk.En ? "step 1" : "krok 1");
                for (int i = 0; i < b.segs.Length && i < 3; i++) { Wpisz(C(b.segs[i].dur), Pc(b.segs[i].dur)); Wpisz(Miara(b.segs[i].w), PodMiara(b.segs[i].w)); }
            }
            else if (b.type == 1)
            {
                // The end value falls back to the start value when w2 is negative.
                int wp = b.segs[0].w2 >= 0 ? b.segs[0].w2 : b.segs[0].w;
                Wpisz(C(b.segs[0].dur), Pc(b.segs[0].dur));
                Wpisz(Miara(b.segs[0].w), PodMiara(b.segs[0].w)); Wpisz(Miara(wp), PodMiara(wp));
            }
            else { Wpisz(C(b.segs[0].dur), Pc(b.segs[0].dur)); if (b.type != 3) { Wpisz(Miara(b.segs[0].w), PodMiara(b.segs[0].w)); } }
        }

        /// <summary>
        /// Places a rect by a top-down y, stored as a negative anchored y.
        /// </summary>
        static void Y(RectTransform rt, float x, float y) { rt.anchoredPosition = new Vector2(x, -y); }

        /// <summary>
        /// Puts the label either above the tiles (width pw[1] − 2·ZI, tiles 23 lower) or in the etW
        /// column on the left, adds the tiles via Krok, and advances y by one row pitch; y also
        /// makes the object names unique per row.
        /// </summary>
        void Wiersz(ref float y, string podpis, int pole, int odc)
        {
            float pwpx = Tel ? 15f : 12.5f;
            float wx;   // na poziomie napis stoi nad kafelkami, nie obok
            float yk = y;
            if (etykietaNad)
            {
                Napis(wierszeR, "N" + y, podpis, ZI, y, pw[1] - 2f * ZI, 19, pwpx, Podpis, Tytul, TextAlignmentOptions.Left).characterSpacing = 1.5f;
                wx = ZI; yk = y + 23f;
            }
            else
            {
                TMP_Text t = Napis(wierszeR, "N" + y, podpis, ZI, y, etW, rzadH, pwpx, Podpis, Tytul, TextAlignmentOptions.Left, Pion);
                t.characterSpacing = 1.5f; t.fontSizeMin = 9f;
                wx = ZI + etW + (Pion ? 10f : 14f);
            }
            Krok(wx, yk, pole, odc);
            y += rzadK;
        }

        // Guzik −, pole z wartością i podpisem pod nią, guzik +.
        void Krok(float x, float y, int pole, int odc)
        {
            float bok = kbBok;     // wspólny bok obu guzików
            float w = rzadH;
            // Centres the square buttons in the row: 58-high rows with 56 buttons start them 1
            // lower, equal sizes start them at y.
            float yt = y + (w - bok) * 0.5f;     // guziki wyśrodkowane w wysokości rzędu
            GuzikZnak(wierszeR, "M" + pole + odc + y, null, "−", x, yt, bok, bok, Niebieski, Color.white, Tel ? 30f : 32f,
                      delegate { Zmien(pole, odc, -1); }, Gruby, 2f).hover.jasnosc = 1.25f;
            float px = x + bok + 8f;
            Image k = Prost(wierszeR, "P" + pole + odc + y, px, y, kwW, w, new Color(0.02f, 0.043f, 0.118f, 0.7f), false);
            Obwodka(k.transform, Lewa, 1.5f);
            TMP_Text wt = Napis(k.transform, "W", "", 6f, Tel ? 6f : 5f, kwW - 12, w * 0.55f, 26f, Lim, Gruby, TextAlignmentOptions.Center);
            wt.fontStyle = FontStyles.Bold; wt.fontSizeMin = 12f;
            TMP_Text pt = Napis(k.transform, "P", "", 6f, w * 0.55f + (Tel ? 4f : 3f), kwW - 12, w * 0.3f, 13f, Hex2(0x9F, 0xB0, 0xDC, 1f), Gruby, TextAlignmentOptions.Center);
            pt.fontSizeMin = 9f;
            wartosci.Add(wt); podWart.Add(pt);
            GuzikZnak(wierszeR, "Pl" + pole + odc + y, null, "+", px + kwW + 8f, yt, bok, bok, Niebieski, Color.white, Tel ? 30f : 32f,
                      delegate { Zmien(pole, odc, 1); }, Gruby, 2f).hover.jasnosc = 1.25f;
        }

        // Przewija panel na sam dół i daje fokus polu nazwy.
        public void DebugDol()
        {
            ScrollRect sp = Pion ? Kolumna : Poz ? przew : null;
            if (sp != null) { sp.verticalNormalizedPosition = 0f; sp.velocity = Vector2.zero; }
            if (nazwa != null) { nazwa.Select(); nazwa.ActivateInputField(); }   // to samo co klik w ramkę: fokus i klawiatura
        }
    }
}
