/*
 * Re-skins the existing sensors screen as a page of tiles and does no sensor logic of its own.
 * Buduj finds the SensorsScreen on this object or its children and takes up to four of its
 * non-gear cards. It then builds tiles, a device list panel, a simulator switch, a status field
 * and extra buttons in one of three layouts: desktop/tablet, landscape or portrait. Odswiez copies
 * texts, colours, sprites and interactivity from the source cards and buttons into these widgets.
 * It asks for a rebuild when the layout-defining state differs from what was built. Clicks on
 * tiles, extras, list rows and GOTOWE are forwarded to the original Buttons' onClick, followed by
 * Teraz. While the page layer is active, the menu's own device list is hidden through a
 * CanvasGroup and its rows are mirrored into this page's list.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Strona CZUJNIKI w nowym wyglądzie. Nie ma własnej logiki: podpina kafle,
    /// przyciski i listy istniejącego ekranu czujników (<see cref="SensorsScreen"/>)
    /// i co klatkę przepisuje z nich stan, patrz <see cref="Odswiez"/>.
    /// </summary>
    public class CzujnikiNowe : EkranStrona
    {
        /// <summary>
        /// Set at the start of each Buduj; Odswiez does nothing while it is null.
        /// </summary>
        SensorsScreen ss;
        private SensorsScreen Ekran()
        {
            // The component on this object takes precedence; otherwise the first one in the
            // children is used, inactive ones included, and null is returned when there is none.
            var e = GetComponent<SensorsScreen>();
            if (e == null) e = GetComponentInChildren<SensorsScreen>(true);
            return e;
        }
        TMP_Text symOpis, stanW, stanP, hint;
        Image segWyl, segWl;
        TMP_Text tWyl, tWl;
        RectTransform symR, dolR, dodatkiR;
        MenuNowe.GuzikUi gGotowe;
        /// <summary>
        /// Simulator switch visibility at build time; Odswiez compares it with the current value to
        /// decide on a rebuild.
        /// </summary>
        bool simZbud;

        protected override string Nazwa { get { return "strona CZUJNIKI"; } }
        protected override bool NaUrzadzeniach { get { return true; } }
        protected override Vector4 ScenaTla { get { return new Vector4(960f, 700f, 560f, 170f); } }

        /// <summary>
        /// Width of the tile's left accent line, also subtracted when centring: a tile's content
        /// width is w - Brzeg, e.g. 653 - 6 = 647 on desktop.
        /// </summary>
        float Brzeg { get { return Tel ? 4f : 6f; } }
        float Wc { get { return Tel ? 18f : 34f; } }        // od lewego brzegu kafla do ikony
        float Wg { get { return Tel ? 14f : 28f; } }        // z góry kafla do ikony
        float IkB { get { return Tel ? 40f : 52f; } }
        float StopH { get { return Tel ? 54f : 60f; } }

        /// <summary>
        /// Horizontal start of the status field in the landscape panel; the desktop build sets it
        /// to 0.
        /// </summary>
        float dolY0;
        RectTransform listaR, listaWiersze;
        TMP_Text listaTytul;
        Image listaIk;
        /// <summary>
        /// Whether the portrait layout was built with the menu list open; a change forces a rebuild
        /// because the open tile takes a full-width row.
        /// </summary>
        bool listaPion;
        /// <summary>
        /// Index of the last clicked tile; the list is placed on it and its title, icon and picture
        /// are copied into the list header.
        /// </summary>
        int listaKafel;
        /// <summary>
        /// Shared by all instances and created at most once, see Mat.
        /// </summary>
        static Material matEkran, matSzary;
        static bool matSzukane;
        /// <summary>
        /// The list's picture and the sprite currently shown in it, kept so the picture is only
        /// resized when the selected tile's sprite changes.
        /// </summary>
        RawImage listaRys;
        Sprite listaSprite;

        /// <summary>Czy lista urządzeń z menu jest otwarta.</summary>
        bool ListaOtwarta
        {
            get
            {
                // Uses activeSelf, so the list still counts as open while OknoListy has only made
                // it transparent; false whenever the menu or its panel is missing.
                return menu != null && menu.btListPanel != null && menu.btListPanel.activeSelf;
            }
        }

        /// <summary>Czy przełącznik symulatora na ekranie czujników jest widoczny.</summary>
        bool SimWidoczny
        {
            // activeInHierarchy, so the switch counts as hidden when any parent is inactive.
            get { return ss != null && ss.simChip != null && ss.simChip.gameObject.activeInHierarchy; }
        }

        // ------------------------------------------------------------------ budowa

        protected override void Buduj(RectTransform R)
        {
            // Everything from a previous build is cleared first so the lists only hold widgets of
            // this build.
            ss = Ekran();
            kafle.Clear();
            karty.Clear();
            dodatki.Clear();
            // Source buttons are forgotten so LiczDodatki looks them up again on the current
            // SensorsScreen.
            for (int i = 0; i < dodatkiZrodla.Length; i++) dodatkiZrodla[i] = null;
            listaR = null;
            listaWiersze = null;
            // An empty signature never matches, so the list rows are rebuilt the next time the
            // list is open.
            sygListy = "";

            // The header's back action goes straight to the sensors screen's UiBack.
            Naglowek(R, "CZUJNIKI", "Kliknij kafel, żeby wybrać urządzenie. Odczyt na kaflu pokazuje, że czujnik działa.",
                () => { if (ss != null) ss.UiBack(); });

            // Najwyżej cztery czujniki, bez kafla z przełożeniami.
            if (ss != null)
                foreach (var c in ss.cards)
                    if (c != null && c.root != null && c.slot != SensorsScreen.Slot.Gears && karty.Count < 4) karty.Add(c);
            // These three snapshots describe the built layout; Odswiez rebuilds when any of them
            // stops matching.
            simZbud = SimWidoczny;
            dodatkiZbud = LiczDodatki();
            listaPion = Pion && ListaOtwarta;

            // Desktop and tablet share one layout; otherwise landscape (Poz), and anything else
            // falls through to portrait.
            if (Komp || Tab) BudujKomputer(R);
            else if (Poz) BudujPoz(R);
            else BudujPion(R);
        }

        // ------------------------------------------------------------------ budowy

        /// <summary>
        /// Komputer i tablet: kafle w siatce po dwa, lista w miejscu wybranego kafla,
        /// a po prawej panel z trybem symulatora, instrukcją łączenia, stanem,
        /// dodatkami i podpowiedzią.
        /// </summary>
        void BudujKomputer(RectTransform R)
        {
            // Half of the tile area minus the 22 gap, floored; with DX = 0 that is (1328 - 22) / 2
            // = 653.
            float kw = Mathf.Floor((1328f + DX - 22f) * 0.5f);
            float kh = 350f;
            // Child count before the tiles are added, handed to Glebia together with the block's
            // rectangle.
            int gb = R.childCount;
            for (int i = 0; i < karty.Count; i++)
                kafle.Add(NowyKafel(R, karty[i], 64f + (i % 2) * (kw + 22f), 184f + (i / 2) * (kh + 22f), kw, kh));
            // Created on the first tile's slot; Lista(bool) moves it onto the selected tile when
            // it opens.
            listaR = Lista(R, 64f, 184f, kw, kh, 1);
            // The block covers both columns and both rows of tiles, 2 * 350 + 22 high.
            Glebia(R, "BlokKafle", 64f, 184f, 1328f + DX, 2f * kh + 22f, gb, MenuNowePochyl.Rola.Plyta);

            int gc = R.childCount;
            // Right panel starts 40 to the right of the tile area (1392 + DX); the inner padding
            // of 22 leaves pw2 = 380 for content.
            float px = 1432f + DX, pw = 424f, ph = 600f, pi = 22f;
            float pw2 = pw - 2f * pi;
            var Plyta = MenuNowe.Plyta(R, "Panel", px, 252f - 76f, pw, ph, 0.94f, 0.9f, true);
            var prawy = Plyta.transform;
            // Simulator section at the top of the panel, 207 high.
            symR = MenuNowe.Pusty(prawy, "Symulator", 0f, 0f, pw, 207f);
            MenuNowe.Napis(symR, "Naglowek", "TRYB SYMULATORA", pi, 20f, pw2, 34f, 25f,
                MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Left, false);
            Symulator(symR, pi, 64f, pw2, 143f, 15.5f, 45f, false);

            // The lower block spans the whole panel at y 0; Odswiez moves it up by 195 while the
            // simulator is hidden so no gap remains.
            dolR = MenuNowe.Pusty(prawy, "Dol", 0f, 0f, pw, ph);
            dolY0 = 0f;
            // Connection steps start at 223, just under the simulator section.
            float dy = 223f;
            Pg(dolR, "JAK POŁĄCZYĆ CZUJNIK", pi, dy, pw2);
            string[] kroki = { "Włącz urządzenie.", "Kliknij kafel czujnika.", "Wybierz urządzenie z listy na kaflu." };
            for (int i = 0; i < 3; i++)
            {
                // Steps are 39 apart: 247, 286 and 325.
                float ky = dy + 24f + i * 39f;
                var b = MenuNowe.Skos(dolR, "Krok" + i, pi, ky, 30f, 30f, MenuNowe.Oliwka, 6f, false, true, true);
                var n = MenuNowe.Napis(b.transform, "N", (i + 1).ToString(), 0f, 0f, 30f, 30f, 15f,
                    Color.white, MenuNowe.Gruby, TextAlignmentOptions.Center, false);
                n.fontStyle = FontStyles.Bold;
                MenuNowe.Napis(dolR, "KrokT" + i, kroki[i], pi + 42f, ky + 2f, pw2 - 42f, 26f, 15.5f,
                    MenuNowe.Jasny, MenuNowe.Tekstowy, TextAlignmentOptions.Left, false);
            }
            // STAN header and field follow the third step (325 + 30 + spacing).
            Pg(dolR, "STAN", pi, 371f, pw2);
            Stan(dolR, pi, 395f, pw2, 58f);
            // Buttons are stacked 44 apart inside this container; Odswiez repositions the visible
            // ones so they have no gaps.
            dodatkiR = MenuNowe.Pusty(dolR, "Dodatki", pi, 465f, pw2, 120f);
            for (int i = 0; i < Dodatki.Length; i++)
            {
                // Copy of the loop index so each lambda captures its own value.
                int k = i;
                var d = MenuNowe.GuzikZnak(dodatkiR, "D" + i, null, "", 0f, i * 44f, pw2, 38f,
                    MenuNowe.Oliwka, Color.white, 12f, () => KlikDodatku(k), null);
                d.tlo.gameObject.SetActive(false);     // włącza go Odswiez, gdy przycisk ekranu jest widoczny
                dodatki.Add(d);
            }
            // Anchored 84 above the panel's bottom edge and aligned bottom-left, so longer hints
            // grow upwards.
            hint = MenuNowe.Napis(prawy, "Hint", "", pi, ph - 84f, pw2, 70f, 14f,
                MenuNowe.Szary, MenuNowe.Tekstowy, TextAlignmentOptions.BottomLeft, true);     // podpowiedź z oryginału
            // The GOTOWE button goes through Dalej, which uses the sensors screen's next button
            // when present.
            gGotowe = GotoweStrony("ptaszek", "GOTOWE", Dalej);

            Glebia(R, "BlokP", px, 252f - 76f, pw, 780f, gc, MenuNowePochyl.Rola.P);
        }

        /// <summary>
        /// Poziom: kafle obok siebie, pod nimi (jeśli są) dodatki w jednym rzędzie,
        /// a na dole panel z przełącznikiem symulatora i stanem oraz przycisk GOTOWE.
        /// </summary>
        void BudujPoz(RectTransform R)
        {
            float kolY = FH - 6f - 84f;                     // wysokość panela: 84
            float dodH = dodatkiZbud > 0 ? 56f : 0f;        // rząd dodatków tylko, gdy jest co pokazać
            // Tile height is what remains between y 76 and the panel after a 10 gap and the
            // optional extras row.
            float w = X1 - X0, wys = kolY - 10f - dodH - 76f;
            // At least 1 so the width formula never divides by zero when there are no cards.
            int n = Mathf.Max(1, karty.Count);
            // Equal widths with 10 gaps, e.g. w = 1200 and four cards: (1200 - 30) / 4 = 292.5,
            // floored to 292.
            float szKaf = Mathf.Floor((w - (n - 1) * 10f) / n);
            int gb = R.childCount;
            for (int i = 0; i < karty.Count; i++)
                kafle.Add(NowyKafel(R, karty[i], X0 + i * (szKaf + 10f), 76f, szKaf, wys));
            Glebia(R, "BlokKafle", X0, 76f, w, wys, gb, MenuNowePochyl.Rola.Plyta);
            // Two-column list across the whole tile row, since in landscape the list covers all
            // tiles.
            listaR = Lista(R, X0, 76f, w, wys, 2);

            if (dodH > 0)
            {
                // Extras row sits 10 above the panel.
                dodatkiR = MenuNowe.Pusty(R, "Dodatki", X0, kolY - 10f - 46f, w, 46f);
                // Starting width for five per row; Odswiez resizes buttons to fit the visible
                // count.
                float ds = Mathf.Floor((w - 40f) / 5f);
                for (int i = 0; i < Dodatki.Length; i++)
                {
                    int k = i;
                    var d = MenuNowe.GuzikZnak(dodatkiR, "D" + i, null, "", i * (ds + 10f), 0f, ds, 46f,
                        MenuNowe.Oliwka, Color.white, 13f, () => KlikDodatku(k), null);
                    d.tlo.gameObject.SetActive(false);
                    dodatki.Add(d);
                }
            }
            else dodatkiR = null;

            // obok panela zostaje miejsce na GOTOWE
            float pw = w - 300f - 16f;
            var Plyta = MenuNowe.Plyta(R, "Panel", X0, kolY, pw, 84f, 0.94f, 0.9f, true);
            var wn = Plyta.transform;
            // The panel's top strip is resized to the panel's width.
            wn.Find("Gora").GetComponent<RectTransform>().sizeDelta = new Vector2(pw, 3f);
            symR = MenuNowe.Pusty(wn, "Symulator", 0f, 0f, 560f, 84f);
            MenuNowe.Napis(symR, "Naglowek", "TRYB SYMULATORA", 16f, 17f, 160f, 52f, 15f,
                MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Left, true);
            // No description text in landscape; the two segments are centred vertically.
            Symulator(symR, 182f, 1f, 368f, 86f, 15f, 0f, true);
            dolR = MenuNowe.Pusty(wn, "Dol", 0f, 0f, pw, 84f);
            // With the simulator shown, the status field starts 16 after the switch, which ends at
            // 182 + 368 = 550; without it, the field takes the switch's starting x.
            dolY0 = simZbud ? 566f : 182f;
            // Width capped at 237 and kept 16 inside the panel's right edge.
            Stan(dolR, dolY0, 21f, Mathf.Min(237f, pw - dolY0 - 16f), 46f);
            // Landscape has no hint; Odswiez checks for null.
            hint = null;
            // GOTOWE gets an explicit rectangle at the right end of the panel row.
            gGotowe = GotoweStrony("ptaszek", "GOTOWE", Dalej, new Rect(X1 - 300f, kolY, 300f, 70f));

            // Hidden from the start; a later visibility change makes Odswiez rebuild, as this
            // layout is not Komp.
            if (!simZbud) symR.gameObject.SetActive(false);
        }

        void BudujPion(RectTransform R)
        {
            // Two tiles per row with a 10 gap, e.g. w = 700 gives 345.
            float w = X1 - X0, szKaf = Mathf.Floor((w - 10f) * 0.5f);
            // Running top of the next row; each row advances it by 250 plus a 10 gap.
            float yk = Gora;
            int rz = 0;
            for (int i = 0; i < karty.Count; i++)
            {
                // kafel z otwartą listą zajmuje pełną szerokość, a lista leży na nim;
                // pozostałe kafle stoją po dwa obok siebie
                if (listaPion && i == Mathf.Clamp(listaKafel, 0, karty.Count - 1))
                {
                    // A half-filled row is closed first so the full-width tile starts on its own
                    // row.
                    if (rz > 0) { yk += 260f; rz = 0; }
                    var k = NowyKafel(R, karty[i], X0, yk, w, 250f);
                    kafle.Add(k);
                    // Placed as a child of the open tile at 0,0, covering it exactly.
                    listaR = Lista(k.rt, 0f, 0f, w, 250f, 1);
                    yk += 260f;
                }
                else
                {
                    kafle.Add(NowyKafel(R, karty[i], X0 + rz * (szKaf + 10f), yk, szKaf, 250f));
                    // The second tile of a pair moves to the next row.
                    if (++rz == 2) { rz = 0; yk += 260f; }
                }
            }
            // Closes a row holding a single tile.
            if (rz > 0) yk += 260f;
            // When no tile carries the list, a hidden list is still created at the top so listaR
            // is never null after this build.
            if (listaR == null) listaR = Lista(R, X0, Gora, w, 250f, 1);
            yk += 4f;

            // blok pod kaflami: symulator (gdy widoczny), STAN, rząd dodatków i podpowiedź z oryginału
            float bloY = yk, bloH = (simZbud ? 213f : 57f) + 58f + 20f;
            // Created with zero height; the real height is set once the extras and hint are
            // counted.
            var Plyta = MenuNowe.Plyta(R, "Panel", X0, bloY, w, 0f, 0.94f, 0.9f, true);
            var bn = Plyta.transform;
            symR = MenuNowe.Pusty(bn, "Symulator", 0f, 0f, w, 213f);
            MenuNowe.Napis(symR, "Naglowek", "TRYB SYMULATORA", 18f, 15f, w - 36f, 30f, 22f,
                MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Left, false);
            Symulator(symR, 18f, 57f, w - 36f, 142f, 15f, 44f, false);

            dolR = MenuNowe.Pusty(bn, "Dol", 0f, 0f, w, bloH);
            float stanY = simZbud ? 198f : 57f;
            // Without the simulator a separate STAN header takes the slot of the simulator
            // heading.
            if (!simZbud)
            {
                symR.gameObject.SetActive(false);
                MenuNowe.Napis(dolR, "Naglowek", "STAN", 18f, 15f, w - 36f, 30f, 22f,
                    MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Left, false);
            }
            Stan(dolR, 18f, stanY, w - 36f, 58f);
            // Extras start 12 under the status field.
            float rzY = stanY + 58f + 12f;
            // Nominal height of 10; the buttons are laid out below its top by position.
            dodatkiR = MenuNowe.Pusty(dolR, "Dodatki", 18f, rzY, w - 36f, 10f);
            for (int i = 0; i < Dodatki.Length; i++)
            {
                int k = i;
                // Stacked 56 apart, 48 high each.
                var d = MenuNowe.GuzikZnak(dodatkiR, "D" + i, null, "", 0f, i * 56f, w - 36f, 48f,
                    MenuNowe.Oliwka, Color.white, 13f, () => KlikDodatku(k), null);
                d.tlo.gameObject.SetActive(false);
                dodatki.Add(d);
            }
            // podpowiedź schodzi pod widoczne dodatki
            float dodPion = dodatkiZbud > 0 ? (dodatkiZbud * 56f + 4f) : 0f;
            hint = MenuNowe.Napis(dolR, "Hint", "", 18f, rzY + dodPion, w - 36f, 60f, 15f,
                MenuNowe.Szary, MenuNowe.Tekstowy, TextAlignmentOptions.TopLeft, true);
            bloH += dodPion;

            // The panel gets its final height now that every part is counted.
            Plyta.GetComponent<RectTransform>().sizeDelta = new Vector2(w, bloH);
            // Column height covers the tiles and the whole lower block.
            WysokoscKolumny(yk + bloH);
            gGotowe = GotoweStrony("ptaszek", "GOTOWE", Dalej);
        }

        /// <summary>Nagłówek sekcji z rozstrzelonymi literami.</summary>
        void Pg(RectTransform rodzic, string tekst, float x, float y, float w)
        {
            // Raised by 2 and spaced by 3 per character.
            var t = MenuNowe.Napis(rodzic, "Pg_" + tekst, tekst, x, y - 2f, w, 19f, 12.5f,
                MenuNowe.Podpis, MenuNowe.Tytul, TextAlignmentOptions.Left, false);
            t.characterSpacing = 3f;
        }

        /// <summary>
        /// Przełącznik trybu symulatora z dwoma segmentami: klik przełącza tryb w menu,
        /// kolory segmentów i opis ustawia <see cref="Odswiez"/>.
        /// </summary>
        void Symulator(RectTransform rodzic, float x, float y, float w, float h, float krojOpisu, float hOpisu, bool bezOpisu)
        {
            // The whole field is one clickable area; the two segments only show the state.
            var przel = MenuNowe.Prost(rodzic, "Przel", x, y, w, h, MenuNowe.Pole2, true);
            var ram = MenuNowe.Obwodka(przel.transform, MenuNowe.Ramka, 2f);
            var klik = MenuNowe.Klik(przel, () =>
            {
                // Only the menu toggles simulator mode; Teraz follows so the segments show the new
                // state without delay.
                if (menu != null) menu.UiToggleSim();
                Teraz();
            });
            klik.jasny = null;
            // Hovering recolours the frame drawn by Obwodka.
            klik.Zmiana = nad => MenuNowe.Kolor(ram, nad ? MenuNowe.Lim : MenuNowe.Ramka);

            float tx = 18f, sw = (w - 36f) / 2f;
            // bez opisu segmenty stoją na środku, z opisem przy dolnej krawędzi
            float sy = bezOpisu ? (h - 54f) * 0.5f : (h - 16f - 54f);
            // Null in landscape; Odswiez only writes the description when it exists.
            symOpis = bezOpisu ? null : MenuNowe.Napis(przel.transform, "Opis", "", tx, 16f, w - 36f, hOpisu, krojOpisu,
                MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.TopLeft, true);
            // Both segments share the inner width equally, e.g. w = 380 gives sw = 172 each;
            // colours are set in Odswiez.
            segWyl = MenuNowe.Prost(przel.transform, "Wyl", tx, sy, sw, 54f, MenuNowe.Hex2(22, 37, 90, 1f), false);
            tWyl = MenuNowe.Napis(segWyl.transform, "T", "WYŁĄCZONY", 4f, 0f, sw - 8f, 54f, Tel ? 15f : 13.5f,
                Color.white, MenuNowe.Tytul, TextAlignmentOptions.Center, false);
            segWl = MenuNowe.Prost(przel.transform, "Wl", tx + sw, sy, sw, 54f, MenuNowe.Hex2(22, 37, 90, 1f), false);
            tWl = MenuNowe.Napis(segWl.transform, "T", "WŁĄCZONY", 4f, 0f, sw - 8f, 54f, Tel ? 15f : 13.5f,
                Color.white, MenuNowe.Tytul, TextAlignmentOptions.Center, false);
            tWyl.characterSpacing = tWl.characterSpacing = 1f;
        }

        /// <summary>
        /// Pole STAN: liczba połączonych czujników i podpis obok niej.
        /// </summary>
        void Stan(RectTransform rodzic, float x, float y, float w, float h)
        {
            var pole = MenuNowe.Prost(rodzic, "Stan", x, y, w, h, new Color(0.02f, 0.043f, 0.118f, 0.7f), false);
            MenuNowe.Obwodka(pole.transform, MenuNowe.Lewa, 1.5f);
            // na wąskim polu telefonu mniejszy margines i podpis zaraz za liczbą
            float orw = Tel && w < 300f ? 13f : 17f;
            stanW = MenuNowe.Napis(pole.transform, "W", "", orw, 0f, 90f, h, 23f,
                MenuNowe.Lim, MenuNowe.Gruby, TextAlignmentOptions.Left, false);
            stanW.fontStyle = FontStyles.Bold;
            // On a narrow phone the caption is left-aligned at 81; otherwise it is right-aligned
            // from 110. Odswiez uses the Left alignment as the sign to move it right after the
            // number.
            stanP = MenuNowe.Napis(pole.transform, "P", "czujniki połączone", Tel && w < 300f ? 81f : 110f, 0f, w - (Tel && w < 300f ? 81f : 110f) - orw, h, Tel ? 15f : 15f,
                MenuNowe.Hex2(159, 176, 220, 1f), MenuNowe.Gruby, Tel && w < 300f ? TextAlignmentOptions.Left : TextAlignmentOptions.Right, false);
        }

        /// <summary>
        /// Wyśrodkowuje ikonę z nazwą i zawartość stopki kafla według zmierzonych
        /// szerokości napisów.
        /// </summary>
        void Srodkuj(Kafel k, bool ikStopki)
        {
            // The key is not stored here, so centring runs again once the content becomes visible.
            if (k.tresc == null || !k.tresc.gameObject.activeInHierarchy) return;     // wraca w Odswiez

            // Pomiar tekstu jest kosztowny, więc liczy się tylko po zmianie języka albo treści.
            string klucz = (Jezyk.En ? "en|" : "pl|") + (k.tytul.textPreprocessor != null ? "p|" : "") + k.tytul.text + "|"
                           + k.stopkaT.text + "|" + k.stopkaP.text + "|" + (ikStopki ? 1 : 0) + "|"
                           + k.stopkaP.gameObject.activeSelf;
            if (klucz == k.kluczSrodka) return;
            k.kluczSrodka = klucz;

            // tw is the content width right of the accent line, and dx its middle.
            float tw = k.w - Brzeg, dx = Brzeg + tw * 0.5f;
            float ik = IkB, gap = Tel ? 10f : 14f;
            // Icon, gap and title are centred as one group but never start left of Wc; e.g. tw =
            // 647, dx = 329.5 and a 200-wide title give 329.5 - 266 / 2 = 196.5.
            float xIk = Mathf.Max(Wc, dx - (ik + gap + Szer(k.tytul)) * 0.5f);
            Przesun(k.ikonaR, xIk);
            Przesun(k.tytul.rectTransform, xIk + ik + gap);
            float iks = Tel ? 20f : 24f, pr = Tel ? 8f : 12f;
            float wT = Szer(k.stopkaT);
            bool jestP = k.stopkaP.gameObject.activeSelf && k.stopkaP.text.Length > 0;
            // The footer icon and its padding count only when the icon is shown.
            float lx = ikStopki ? iks + pr : 0f;
            // The caption, when present, follows the status text after a 22 gap.
            float blok = lx + wT + (jestP ? 22f + Szer(k.stopkaP) : 0f);
            // The footer group is centred in the content width with a minimum inset of 28 (14 on
            // phone).
            float sx = Mathf.Max(Tel ? 14f : 28f, (tw - blok) * 0.5f);
            Przesun(k.stopkaIk.rectTransform, sx);
            Przesun(k.stopkaT.rectTransform, sx + lx);
            // The caption is positioned even when hidden, so it is in place once it reappears.
            Przesun(k.stopkaP.rectTransform, sx + lx + wT + 22f);
        }

        /// <summary>Szerokość wyrenderowanego napisu; zero, gdy go nie widać albo wynik
        /// jest nierozsądny.</summary>
        static float Szer(TMP_Text t)
        {
            // Hidden or empty text measures as zero.
            if (t == null || string.IsNullOrEmpty(t.text) || !t.gameObject.activeInHierarchy) return 0f;
            // Forces a layout of the current text so textBounds matches it.
            t.ForceMeshUpdate();
            float v = t.textBounds.size.x;
            // Negative, zero or huge widths are treated as zero.
            return v > 0f && v < 10000f ? v : 0f;
        }

        /// <summary>Przesunięcie w poziomie tylko przy rzeczywistej zmianie.</summary>
        static void Przesun(RectTransform rt, float x)
        {
            if (rt == null) return;
            Vector2 p = rt.anchoredPosition;
            // Small differences are ignored so each refresh does not rewrite the same position.
            if (Mathf.Abs(p.x - x) > 0.25f) rt.anchoredPosition = new Vector2(x, p.y);
        }

        Kafel NowyKafel(RectTransform R, SensorsScreen.Card c, float x, float y, float w, float h)
        {
            var k = new Kafel { karta = c, w = w, h = h };
            // Named after the card's slot.
            k.tlo = MenuNowe.Grad(R, "Kafel_" + c.slot, x, y, w, h,
                new Color(0.071f, 0.129f, 0.329f, 0.97f), new Color(0.035f, 0.075f, 0.196f, 0.95f), true, true);
            k.rt = k.tlo.rectTransform;
            k.tlo.gameObject.AddComponent<RectMask2D>();     // rysunek przycięty do kafla
            var v = k.rt;

            // kolejność: rysunek, zanik, lewa linia, treść, obrys
            k.rys = MenuNowe.Foto(v, "Rys", w - h * 1.5f, 0f, h * 1.5f, h);
            // Strip for the dark fade over the picture's left part, reshaped in UstawRysunek.
            k.zanik = MenuNowe.Foto(v, "Zanik", 0f, 0f, 10f, h);
            k.zanik.texture = MenuNowe.GradBok;
            k.zanik.color = new Color(0.071f, 0.129f, 0.329f, 1f);
            k.lewa = MenuNowe.Prost(v, "Lewa", 0f, 0f, Brzeg, h, MenuNowe.Lewa, false);

            // All text and icons go in this container, so Odswiez can hide them in one step while
            // the list lies on the tile.
            k.tresc = MenuNowe.Pusty(v, "Tresc", 0f, 0f, w, h);
            var t = k.tresc;
            float ik = IkB;
            var ikona = MenuNowe.Skos(t, "Ikona", Wc, Wg, ik, ik,
                new Color(0.02f, 0.043f, 0.118f, 0.6f), Tel ? 7f : 9f, false, true, true);
            k.ikonaR = (RectTransform)ikona.transform;
            // ikona z nazwą wyśrodkowywana później (patrz Srodkuj)
            k.znak = c.slot == SensorsScreen.Slot.Power ? "moc" : c.slot == SensorsScreen.Slot.Hr ? "serce"
                : c.slot == SensorsScreen.Slot.Cadence ? "korba" : "pilot";
            float iks = Tel ? 22f : 28f;
            // Glyph centred in the square, e.g. desktop (52 - 28) / 2 = 12.
            k.ik = MenuNowe.Ik(ikona.transform, k.znak, (ik - iks) * 0.5f, (ik - iks) * 0.5f, iks, MenuNowe.Lim);
            // nazwa w jednym wierszu, na wysokości środka ikony
            float tlf = Tel ? 17f : 25f;
            float tx = Wc + ik + (Tel ? 10f : 14f);
            // Title centred on the icon's middle: desktop 28 + 26 - 17 = 37 from the top, 34 high.
            k.tytul = MenuNowe.Napis(t, "Tytul", "", tx, Wg + ik * 0.5f - tlf * 0.68f, w - tx - 12f, tlf * 1.36f, tlf,
                MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Left, false);

            // Odczyt: liczba z jednostką obok, albo w tym samym miejscu napis o braku połączenia.
            float te = Wg + ik + (Tel ? 10f : 24f);
            float h1 = Tel ? 70f : 100f, h2 = Tel ? 62f : 96f, wj = Tel ? 22f : 34f;
            k.wart = MenuNowe.Napis(t, "Wart", "", Wc, te - (Tel ? 4f : 6f), w - Wc - 12f, h1 + (Tel ? 8f : 12f),
                h2, MenuNowe.Lim, MenuNowe.Gruby, TextAlignmentOptions.Left, false);
            k.wart.fontStyle = FontStyles.Bold;
            k.wart.characterSpacing = -2f;
            // Unit is vertically centred on the value line's middle; its x is set next to the
            // number in Odswiez.
            k.jedn = MenuNowe.Napis(t, "Jedn", "", Wc, te + h1 * 0.5f + (Tel ? 4f : 5f) - wj * 0.68f, 200f,
                wj * 1.36f, wj, MenuNowe.Tekst, MenuNowe.Gruby, TextAlignmentOptions.Left, false);
            k.jedn.fontStyle = FontStyles.Bold;
            float bj = Tel ? 22f : 42f;
            // Text width spanning from Wc to the same inset on the right.
            float bw = w - 2 * Wc + Brzeg;
            k.brak = MenuNowe.Napis(t, "Brak", "", Wc, te + h1 * 0.5f - bj * 0.68f, bw, bj * 1.36f, bj,
                MenuNowe.Hex2(159, 176, 220, 1f), MenuNowe.Gruby, TextAlignmentOptions.Midline, false);
            k.brak.fontStyle = FontStyles.Bold;
            // nazwa urządzenia pod odczytem
            float teU = te + h1 + (Tel ? 6f : 12f);
            float syU = Tel ? 15f : 18f;
            k.urz = MenuNowe.Napis(t, "Urz", "", Wc, teU, bw, Tel ? 40f : 24f, syU,
                MenuNowe.Jasny, MenuNowe.Gruby, TextAlignmentOptions.Top, Tel);

            // Stopka: ikona, stan połączenia i podpowiedź akcji.
            float hs = StopH;
            // Footer strip along the bottom, right of the accent line.
            k.stopka = MenuNowe.Prost(t, "Stopka", Brzeg, h - hs, w - Brzeg, hs, MenuNowe.Niebieski, false);
            float ins = Tel ? 14f : 28f, isk = Tel ? 20f : 24f;
            k.stopkaIk = MenuNowe.Ik(k.stopka.transform, "ptaszek", ins, (hs - isk) * 0.5f, isk, Color.white);
            k.stopkaT = MenuNowe.Napis(k.stopka.transform, "T", "", ins + isk + (Tel ? 8f : 12f), 0f, Tel ? w - 60f : 320f, hs,
                Tel ? 15f : 16.5f, Color.white, MenuNowe.Tytul, TextAlignmentOptions.Left, false);
            k.stopkaT.characterSpacing = 1.5f;
            // Provisional place near the right edge; Srodkuj moves it after the status text.
            k.stopkaP = MenuNowe.Napis(k.stopka.transform, "P", "", w - Brzeg - 300f, 0f, 272f, hs, 16f,
                MenuNowe.Hex2(214, 226, 255, 1f), MenuNowe.Gruby, TextAlignmentOptions.Left, false);
            k.stopkaP.gameObject.SetActive(!Tel);     // na wąskim kafelku telefonu się nie mieści

            k.obrys = MenuNowe.Obwodka(v, MenuNowe.Lim, 3f);
            // Outline created fully transparent.
            MenuNowe.Kolor(k.obrys, new Color(0f, 0f, 0f, 0f));
            // najechanie podświetla lewą linię kafla
            k.hover = MenuNowe.Klik(k.tlo, () => KlikKafla(k));
            k.hover.jasny = null;
            k.hover.Zmiana = nad => { if (k.lewa != null) k.lewa.color = nad ? MenuNowe.Lim : MenuNowe.Lewa; };
            return k;
        }

        /// <summary>
        /// Lista urządzeń w zasięgu: panel na miejscu kafla z ikoną, tytułem,
        /// przewijanymi wierszami i przyciskiem ZAMKNIJ LISTĘ. Wiersze wypełnia
        /// <see cref="Lista(bool)"/>.
        /// </summary>
        RectTransform Lista(RectTransform rodzic, float x, float y, float w, float h, int kol)
        {
            // Same gradient style as a tile, slightly more opaque.
            var tlo = MenuNowe.Grad(rodzic, "Lista", x, y, w, h,
                new Color(0.071f, 0.129f, 0.329f, 0.98f), new Color(0.035f, 0.075f, 0.196f, 0.97f), true, true);
            var v = tlo.rectTransform;
            v.gameObject.AddComponent<RectMask2D>();     // rysunek nie wychodzi poza listę
            listaRys = MenuNowe.Foto(v, "Rys", w - h * 1.5f, 0f, h * 1.5f, h);
            MenuNowe.Prost(v, "Lewa", 0f, 0f, Brzeg, h, MenuNowe.Lim, false);
            MenuNowe.Obwodka(v, MenuNowe.Lim, 3f);

            float bx = Wc, by = Wg, bs = IkB;
            var blok = MenuNowe.Skos(v, "Ikona", bx, by, bs, bs, new Color(0.02f, 0.043f, 0.118f, 0.6f), Tel ? 7f : 9f, false, true, true);
            float ilf = Tel ? 22f : 28f;
            listaIk = MenuNowe.Ik(blok.transform, "pilot", (bs - ilf) * 0.5f, (bs - ilf) * 0.5f, ilf, MenuNowe.Lim);
            float tlf = Tel ? 17f : 25f;
            float tx = bx + bs + (Tel ? 10f : 14f);
            listaTytul = MenuNowe.Napis(v, "Tytul", "", tx, by + bs * 0.5f - tlf * 0.68f, w - tx - 20f, tlf * 1.36f, tlf,
                MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Left, false);

            // na telefonie nagłówek sekcji schodzi pod ikonę
            float lsz = Tel ? 15f : 13f;
            // On desktop the section header is at a fixed 98; on phone it sits 6 under the icon.
            MenuNowe.Napis(v, "Pg", "URZĄDZENIA W ZASIĘGU", bx + 2f, (Tel ? by + bs + 6f : 98f) - 2f, w - bx - 28f, lsz * 1.4f,
                lsz, MenuNowe.Podpis, MenuNowe.Tytul, TextAlignmentOptions.Left, false).characterSpacing = 3f;
            float wrw = Tel ? 60f : 48f;
            float vx = Tel ? 190f : 175f;
            // hz is the top of the close button: bottom edge minus margin and button height, or a
            // fixed 172 for the two-column phone list.
            float hz = Tel ? (kol == 2 ? 172f : h - 14f - wrw) : (h - 18f - wrw);
            // Rows start under the section header; desktop: 98 + 18.2 + 7 = 123.2.
            float yl = (Tel ? by + bs + 6f : 98f) + lsz * 1.4f + (Tel ? 9f : 7f);
            // With one column rows end 10 above the button, e.g. desktop h = 350: hz = 284, so
            // rows take 274 - 123.2 = 150.8.
            float yw = kol == 2 ? h - 12f : hz - 10f, hw = yw - yl;     // przy dwóch kolumnach przycisk stoi obok wierszy, nie pod nimi
            // At least 60 high for the scroll area even on short panels.
            var wiersze = MenuNowe.Przewijana(v.transform, "Wiersze", bx + 2f, yl, w - bx - 28f, Mathf.Max(60f, hw),
                out ScrollRect przewijanie);
            listaWiersze = wiersze;
            // Remembered for Lista(bool), which lays out the rows.
            listaKol = kol;
            var anul = MenuNowe.GuzikZnak(v, "Zamknij", null, "ZAMKNIJ LISTĘ", kol == 2 ? w - 16f - vx : w - 26f - vx, hz, vx, wrw,
                MenuNowe.Niebieski, Color.white, Tel ? 15f : 13.5f, () => { if (menu != null) menu.UiBtCancel(); Teraz(); }, null);
            if (kol == 2)     // przycisk po prawej, wiersze obok niego
            {
                // Moved to 43% of the panel height on the right side.
                anul.tlo.rectTransform.anchoredPosition = new Vector2(w - 16f - vx, -(h * 0.43f));
                // The scroll viewport is narrowed so the rows end 24 before the button and run
                // down to 12 above the bottom.
                wiersze.transform.parent.GetComponent<RectTransform>().sizeDelta = new Vector2(w - bx - 28f - vx - 24f,
                    Mathf.Max(60f, h - 12f - yl));
            }
            // Created hidden; Lista(bool) shows it while the menu list is open.
            v.gameObject.SetActive(false);
            return v;
        }

        // ------------------------------------------------------------------ przekładki i urządzenia

        /// <summary>Materiał shadera ekranu dla rysunków, zwykły albo szary; shader
        /// szukany tylko raz.</summary>
        static Material Mat(bool szary)
        {
            // The lookup happens once per run; when the shader is missing both materials stay null
            // and callers keep their current material.
            if (!matSzukane)
            {
                matSzukane = true;
                var sz = Resources.Load<Shader>("Menu/GarvoRiaUiEkran");
                if (sz != null && sz.isSupported)
                {
                    matEkran = new Material(sz) { name = "mn_ekran", hideFlags = HideFlags.HideAndDontSave };
                    matSzary = new Material(sz) { name = "mn_ekran_szary", hideFlags = HideFlags.HideAndDontSave };
                    // The grey variant differs only in this shader property.
                    matSzary.SetFloat("_Szarosc", 1f);
                }
                else Debug.LogWarning("[ekrany] strona CZUJNIKI: brak shadera GarvoRia/UiEkran, rysunki w zwykłym mieszaniu");
            }
            return szary ? matSzary : matEkran;
        }

        /// <summary>Klik kafla z kodu, do testów.</summary>
        public void DebugKlikKafla(int i) { if (i >= 0 && i < kafle.Count) KlikKafla(kafle[i]); }

        void KlikKafla(Kafel k)
        {
            // The index is stored before invoking the card, so the list opened by the click is
            // placed on this tile; an unknown tile gives 0.
            listaKafel = Mathf.Max(0, kafle.IndexOf(k));
            var b = k.karta != null && k.karta.root != null ? k.karta.root.GetComponent<Button>() : null;
            // Disabled cards ignore the click just as their own button would.
            if (b != null && b.interactable) b.onClick.Invoke();
            Teraz();
        }

        void KlikDodatku(int i)
        {
            // Index into the same order as Dodatki; missing or disabled sources are ignored.
            var b = dodatkiZrodla[i];
            if (b != null && b.interactable) b.onClick.Invoke();
            Teraz();
        }

        void Dalej()
        {
            // Looks for BtnNext among direct children only; without it the page falls back to the
            // sensors screen's back action.
            var btn = ss != null ? ss.transform.Find("BtnNext") : null;
            var b = btn != null ? btn.GetComponent<Button>() : null;
            if (b != null) b.onClick.Invoke(); else if (ss != null) ss.UiBack();
        }

        /// <summary>Tekst napisu albo pusto, gdy napisu nie ma.</summary>
        static string Tekst(TMP_Text t) { return t != null ? t.text : ""; }

        int LiczDodatki()
        {
            if (ss == null) return 0;
            int n = 0;
            for (int i = 0; i < Dodatki.Length; i++)
            {
                // Looked up by name only while not yet found, so each source is searched once per
                // build.
                if (dodatkiZrodla[i] == null)
                {
                    var t = Szukaj(ss.transform, Dodatki[i]);
                    dodatkiZrodla[i] = t != null ? t.GetComponent<Button>() : null;
                }
                // Only extras whose source button is active in the hierarchy count.
                if (dodatkiZrodla[i] != null && dodatkiZrodla[i].gameObject.activeInHierarchy) n++;
            }
            return n;
        }

        /// <summary>
        /// Dopóki warstwa tej strony jest widoczna, okno listy z menu jest ukryte,
        /// bo listę pokazuje sama strona.
        /// </summary>
        protected override void Update()
        {
            base.Update();
            // Runs after the base update so the menu panel's hidden state follows this page's
            // layer.
            OknoListy(warstwa != null && warstwa.gameObject.activeInHierarchy);
        }

        /// <summary>
        /// After a failure the menu's own list is made visible again.
        /// </summary>
        protected override void PoAwarii() { OknoListy(false); }

        void OknoListy(bool ukryj)
        {
            if (menu == null || menu.btListPanel == null) return;
            var g = menu.btListPanel.GetComponent<CanvasGroup>();
            // Without a CanvasGroup the panel is already visible, so one is added only when
            // hiding.
            if (g == null) { if (!ukryj) return; g = menu.btListPanel.AddComponent<CanvasGroup>(); }
            float a = ukryj ? 0f : 1f;
            // Writes only on a real change; raycasts and interaction follow the visibility.
            if (Mathf.Abs(g.alpha - a) > 0.01f) { g.alpha = a; g.blocksRaycasts = !ukryj; g.interactable = !ukryj; }
        }

        // ------------------------------------------------------------------ odświeżanie

        string sygListy = "";
        /// <summary>
        /// Set from the kol argument of the list builder, 2 only in landscape.
        /// </summary>
        int listaKol = 1;     // w poziomie wiersze stoją w dwóch kolumnach

        protected override void Odswiez()
        {
            if (ss == null) return;

            bool otw = ListaOtwarta;

            // Zmiana widoczności symulatora, liczby dodatków albo (w pionie) otwarcia
            // listy zmienia układ, więc strona buduje się od nowa.
            if (!Komp)
            {
                bool simT = SimWidoczny;
                if (simT != simZbud || LiczDodatki() != dodatkiZbud || (Pion && otw != listaPion))
                {
                    // Nothing else is refreshed this time, since the widgets are about to be
                    // replaced.
                    PrzebudujPozniej();
                    return;
                }
            }

            // Kafle: stan z kart ekranu czujników
            int polaczone = 0, widoczne = 0;
            for (int i = 0; i < kafle.Count; i++)
            {
                var k = kafle[i];
                var c = k.karta;
                // Each tile shows or hides with its card's root.
                bool pokaz = c.root.activeSelf;
                if (k.tlo.gameObject.activeSelf != pokaz) k.tlo.gameObject.SetActive(pokaz);
                if (!pokaz) continue;
                widoczne++;

                // Title and photo are read from the card's children named Title and Base/Photo.
                var tm = c.root.transform.Find("Title");
                k.tytul.text = Tekst(tm != null ? tm.GetComponent<TMP_Text>() : null);
                var photo = c.root.transform.Find("Base/Photo");
                var pic = photo != null ? photo.GetComponent<Image>() : null;
                var sprite = pic != null ? pic.sprite : null;
                // The picture is reshaped only when the sprite object changes.
                if (sprite != k.sprite) { k.sprite = sprite; UstawRysunek(k); }

                string foot = Tekst(c.footerLabel);
                // The connection state is derived from the exact footer text of the card.
                bool t = foot == "POŁĄCZONO", wait = foot == "ŁĄCZĘ…", conn = foot == "POŁĄCZ";
                if (t) polaczone++;
                string wv = Tekst(c.value), unit = Tekst(c.unit);
                // A reading is shown only when connected and the value is neither empty, a dash
                // nor "OK"; otherwise the status label takes its place.
                bool val = t && wv.Length > 0 && wv != "–" && wv != "OK";
                k.wart.gameObject.SetActive(val);
                k.jedn.gameObject.SetActive(val);
                k.brak.gameObject.SetActive(!val);
                if (val)
                {
                    k.wart.text = wv;
                    k.jedn.text = unit;
                    // liczba z jednostką wyśrodkowana razem w kaflu
                    if (k.wart.gameObject.activeInHierarchy)
                    {
                        k.wart.ForceMeshUpdate();
                        // Value width is at least 30; the unit is measured only when its key
                        // changes.
                        float szw = Mathf.Max(30f, k.wart.textBounds.size.x);
                        string kj = (Jezyk.En ? "en|" : "pl|") + (k.jedn.textPreprocessor != null ? "p|" : "") + unit;
                        if (kj != k.kluczJedn) { k.kluczJedn = kj; k.szerJedn = Szer(k.jedn); }     // jednostka mierzona tylko po zmianie
                        float szj = k.szerJedn;
                        // Number and unit centred together, e.g. k.w = 653, widths 120 and 40: 6 +
                        // 323.5 - 172 / 2 = 243.5, never left of Wc.
                        float xStart = Mathf.Max(Wc, Brzeg + (k.w - Brzeg) * 0.5f - (szw + 12f + szj) * 0.5f);
                        Przesun(k.wart.rectTransform, xStart);
                        Przesun(k.jedn.rectTransform, xStart + szw + 12f);
                    }
                }
                else k.brak.text = t ? "POŁĄCZONY" : wait ? "ŁĄCZENIE…" : "NIE POŁĄCZONO";
                k.brak.color = t ? MenuNowe.Lim : MenuNowe.Hex2(159, 176, 220, 1f);
                k.urz.text = Tekst(c.device);

                // Footer colour: blue when connected, lime when a connection can be made, olive
                // while connecting, dark blue otherwise.
                var barwy = t ? MenuNowe.Niebieski : conn ? MenuNowe.Lim : wait ? MenuNowe.Oliwka : new Color(0.13f, 0.2f, 0.42f, 0.9f);
                var granat_ = conn ? MenuNowe.Granat : Color.white;
                k.stopka.color = barwy;
                k.stopkaT.text = foot;
                k.stopkaT.color = granat_;                              // granatowy na limonkowym
                k.stopkaP.text = t ? "zmień urządzenie" : conn ? "pokaż urządzenia" : "";
                k.stopkaP.color = conn ? MenuNowe.Hex2(38, 52, 10, 1f) : MenuNowe.Hex2(214, 226, 255, 1f);
                k.stopkaIk.sprite = MenuNoweZnaki.Daj(t ? "ptaszek" : wait ? "obrot" : "lacznosc");
                k.stopkaIk.color = granat_;
                // The footer icon shows only in the connected, connectable and connecting states;
                // the same flag makes Srodkuj leave room for it.
                k.stopkaIk.gameObject.SetActive(t | conn | wait);
                Srodkuj(k, t | conn | wait);

                // kafel nie reaguje, gdy przycisk karty jest wyłączony
                var pb = c.root.GetComponent<Button>();
                // Hover feedback is off when the card has no button or it is disabled.
                k.hover.wylaczony = pb == null || !pb.interactable;
                // kafel, na którym leży otwarta lista
                bool lista = otw && listaR != null && (Komp || Tab ? i == listaKafel : Poz || i == listaKafel);
                // rysunek wyblakły pod listą, przygaszony i szary bez połączenia
                bool wyszarz = !t && !lista;
                // Alpha is 0.1 under the list, otherwise 1 when connected and 0.5 when not, times
                // 0.55 on phone (e.g. 0.275).
                k.rys.color = new Color(1f, 1f, 1f, lista ? 0.1f : (t ? 1f : 0.5f) * (Tel ? 0.55f : 1f));
                // A grey material marks tiles without a connection unless the list covers them.
                var wm = Mat(wyszarz);
                if (k.rys.material != wm && wm != null) k.rys.material = wm;
                // Content hides under the list except in landscape.
                k.tresc.gameObject.SetActive(!(lista && (Komp || Tab || Pion ? true : false)));     // w poziomie treść zostaje
            }
            // Connected out of visible, e.g. "2 z 4" or "2 of 4".
            stanW.text = polaczone + (Jezyk.En ? " of " : " z ") + widoczne;
            if (stanP.alignment == TextAlignmentOptions.Left)     // tylko w telefonie: podpis zaczyna się zaraz za liczbą
            {
                stanW.ForceMeshUpdate();     // tekst właśnie zmieniony
                var r = stanP.rectTransform;
                // Caption starts 12 after the number's right edge, measured as at least 40 from
                // the number's start.
                float x = stanW.rectTransform.anchoredPosition.x + Mathf.Max(40f, stanW.textBounds.max.x) + 12f;
                var rodzic = (RectTransform)r.parent;
                // Skipped while the number has no measurable width, so the caption is not moved
                // onto a zero measure.
                if (stanW.textBounds.size.x > 1f && Mathf.Abs(r.anchoredPosition.x - x) > 0.5f)
                {
                    r.anchoredPosition = new Vector2(x, r.anchoredPosition.y);
                    r.sizeDelta = new Vector2(Mathf.Max(40f, rodzic.sizeDelta.x - x - 10f), r.sizeDelta.y);
                }
            }

            // Symulator: widoczność, a na komputerze dolny blok podjeżdża, gdy go nie ma.
            bool simW = SimWidoczny;
            if (symR.gameObject.activeSelf != simW) symR.gameObject.SetActive(simW);
            if (Komp || Tab)
            {
                // With the simulator hidden the lower block moves up by 195, into the space of the
                // simulator section.
                float padY = simW ? 0f : -195f;
                Vector2 padP = dolR.anchoredPosition;
                // Positions are downward, so the stored y is the negated offset.
                if (Mathf.Abs(-padP.y - padY) > 0.5f) dolR.anchoredPosition = new Vector2(padP.x, -padY);
            }
            bool sim = menu != null && menu.SimOn;
            // The description reflects the menu's simulator state, read from menu.SimOn.
            if (symOpis != null) symOpis.text = sim
                ? "Tryb symulatora: jedziesz bez sprzętu, moc ustawiasz klawiszami."
                : "Bez sprzętu też pojedziesz: włącz tryb symulatora, a moc ustawisz klawiszami.";
            // The segment for the current state is highlighted and the other is dimmed.
            segWyl.color = sim ? MenuNowe.Hex2(22, 37, 90, 1f) : MenuNowe.Hex2(59, 78, 134, 1f);
            tWyl.color = sim ? MenuNowe.Podpis : Color.white;
            segWl.color = sim ? MenuNowe.Lim : MenuNowe.Hex2(22, 37, 90, 1f);
            tWl.color = sim ? MenuNowe.Granat : MenuNowe.Podpis;

            // Dodatki: widoczne tylko te, których przyciski na ekranie czujników są
            // aktywne, z ich napisami; w poziomie w jednym rzędzie na całą szerokość,
            // gdzie indziej jeden pod drugim.
            int nar = 0, widz = 0;
            // First pass counts the visible extras so landscape widths can be split between them.
            for (int i = 0; i < Dodatki.Length && i < dodatki.Count; i++)
                if (dodatkiZrodla[i] != null && dodatkiZrodla[i].gameObject.activeInHierarchy) nar++;
            // Landscape only: the row width is shared with 10 gaps and capped at 420, e.g. 1200
            // wide with three visible: (1200 - 20) / 3 = 393.3.
            float ds = Poz && dodatkiR != null && nar > 0
                ? Mathf.Min(420f, (dodatkiR.sizeDelta.x - (nar - 1) * 10f) / nar) : 0f;
            for (int i = 0; i < Dodatki.Length && i < dodatki.Count; i++)
            {
                var s = dodatkiZrodla[i];
                var d = dodatki[i];
                bool pokazD = s != null && s.gameObject.activeInHierarchy;
                if (d.tlo.gameObject.activeSelf != pokazD) d.tlo.gameObject.SetActive(pokazD);
                if (!pokazD) continue;
                // The label is copied from the source button's first text, inactive ones included.
                var dt = s.GetComponentInChildren<TMP_Text>(true);
                d.t.text = dt != null ? dt.text : "";
                if (ds > 1f && Mathf.Abs(d.tlo.rectTransform.sizeDelta.x - ds) > 0.5f)
                {
                    // The label keeps its left inset on both sides when the button is resized.
                    float pad = d.t.rectTransform.anchoredPosition.x;
                    d.tlo.rectTransform.sizeDelta = new Vector2(ds, d.tlo.rectTransform.sizeDelta.y);
                    d.t.rectTransform.sizeDelta = new Vector2(ds - 2f * pad, d.t.rectTransform.sizeDelta.y);
                }
                Vector2 px = d.tlo.rectTransform.anchoredPosition;
                // Visible buttons are packed without gaps: side by side in landscape, stacked 56
                // apart in portrait and 44 apart on desktop.
                Vector2 py = Poz
                    ? new Vector2(widz * (d.tlo.rectTransform.sizeDelta.x + 10f), 0f)
                    : new Vector2(0f, -widz * (Pion ? 56f : 44f));
                if ((px - py).sqrMagnitude > 0.25f) d.tlo.rectTransform.anchoredPosition = py;
                widz++;
            }
            if (hint != null) hint.text = Tekst(ss.hint);

            // Napis przycisku końca strony z ekranu czujników, zamiast „DALEJ DO MENU" GOTOWE
            var btn = ss.transform.Find("BtnNext");
            string n = btn != null ? Tekst(btn.GetComponentInChildren<TMP_Text>(true)) : "";
            // The default "DALEJ DO MENU" and an empty text both become GOTOWE; any other text is
            // shown as given.
            gGotowe.t.text = n == "DALEJ DO MENU" || n.Length == 0 ? "GOTOWE" : n;

            // List visibility and rows are updated last, after the tiles it covers.
            Lista(otw);
        }

        /// <summary>Rysunek kafla przy prawej krawędzi w proporcjach sprajtu, z granatowym
        /// zanikiem od lewej strony. Bez sprajtu rysunek znika.</summary>
        void UstawRysunek(Kafel k)
        {
            // Without a sprite the picture is made fully transparent.
            if (k.sprite == null) { k.rys.texture = null; k.rys.color = Color.clear; return; }
            Rect rr = k.sprite.rect;
            // Width follows the sprite's aspect (1.5 when its height is not above 1); e.g. h = 350
            // and an 800×400 sprite give 700 wide at x0 = 653 - 700 = -47.
            float h = k.h, wFoto = h * (rr.height > 1f ? rr.width / rr.height : 1.5f), x0 = k.w - wFoto;
            k.rys.rectTransform.anchoredPosition = new Vector2(x0, 0f);
            k.rys.rectTransform.sizeDelta = new Vector2(wFoto, h);
            MenuNowe.UstawFoto(k.rys, k.sprite, 0.5f, 1f);
            // pełny granat do 20% szerokości rysunku, potem zanik do 56%
            float poczFade = x0 + wFoto * 0.2f, konFade = x0 + wFoto * 0.56f;
            // Created once per tile and inserted at the fade strip's index, so it draws over the
            // picture and under the fade.
            var pelnyTr = k.rt.Find("ZanikPelny") as RectTransform;
            if (pelnyTr == null)
            {
                pelnyTr = MenuNowe.Prost(k.rt, "ZanikPelny", 0f, 0f, 1f, h, new Color(0.071f, 0.129f, 0.329f, 1f), false).rectTransform;
                pelnyTr.SetSiblingIndex(k.zanik.transform.GetSiblingIndex());
            }
            pelnyTr.sizeDelta = new Vector2(Mathf.Max(0f, poczFade), h);
            // Hidden when the solid part would not reach into the tile.
            pelnyTr.gameObject.SetActive(poczFade > 0.5f);
            var wrt = k.zanik.rectTransform;
            wrt.anchoredPosition = new Vector2(Mathf.Max(0f, poczFade), 0f);
            // Fade width is at least 1, so the strip never collapses.
            wrt.sizeDelta = new Vector2(Mathf.Max(1f, konFade - Mathf.Max(0f, poczFade)), h);
            k.zanik.texture = MenuNowe.GradTex(new Color(0.071f, 0.129f, 0.329f, 1f), new Color(0.071f, 0.129f, 0.329f, 0f), true);
            k.zanik.color = Color.white;
        }

        // ------------------------------------------------------------------ listy

        /// <summary>
        /// Pokazuje albo chowa listę; wiersze buduje od nowa tylko wtedy, gdy zmieni się
        /// zestaw urządzeń w menu.
        /// </summary>
        void Lista(bool otwarta)
        {
            // Nothing to do before a layout has built a list.
            if (listaR == null) return;
            if (listaR.gameObject.activeSelf != otwarta) listaR.gameObject.SetActive(otwarta);
            // Clearing the signature makes the rows rebuild the next time the list opens.
            if (!otwarta) { sygListy = ""; return; }

            // Na komputerze i tablecie lista staje na miejscu wybranego kafla, tuż nad nim.
            int wybrany = Mathf.Clamp(listaKafel, 0, Mathf.Max(0, kafle.Count - 1));
            if (Komp || Tab)
            {
                var rb = wybrany < kafle.Count ? kafle[wybrany].rt : null;
                // The list is moved under the tile's parent when needed and drawn right after the
                // tile, so it lies over it.
                if (rb != null && listaR.parent != rb.parent) listaR.SetParent(rb.parent, false);
                if (rb != null)
                {
                    listaR.anchoredPosition = rb.anchoredPosition;
                    listaR.SetSiblingIndex(rb.GetSiblingIndex() + 1);
                }
            }

            // Nagłówek, ikona i rysunek wybranego kafla.
            if (wybrany < kafle.Count)
            {
                listaTytul.text = kafle[wybrany].tytul.text;
                listaIk.sprite = MenuNoweZnaki.Daj(kafle[wybrany].znak);
                var sp = kafle[wybrany].sprite;
                if (listaRys != null && sp != listaSprite)
                {
                    listaSprite = sp;
                    // Aspect of the selected tile's sprite, 1.5 without one, sizes the picture to
                    // the list's height at its right edge.
                    float wysL = listaR.sizeDelta.y, ra = sp != null && sp.rect.height > 1f ? sp.rect.width / sp.rect.height : 1.5f, fota = ra;
                    listaRys.rectTransform.anchoredPosition = new Vector2(listaR.sizeDelta.x - wysL * fota, 0f);
                    listaRys.rectTransform.sizeDelta = new Vector2(wysL * fota, wysL);
                    if (sp != null) MenuNowe.UstawFoto(listaRys, sp, 0.5f, 0.1f);
                    else listaRys.color = Color.clear;
                    // The normal screen material is applied only when the shader was found.
                    if (Mat(false) != null) listaRys.material = Mat(false);
                }
            }

            // Wiersze z przycisków listy menu; podpis zestawu wykrywa zmiany.
            var lb = menu != null ? menu.btListRoot : null;
            var sb = new System.Text.StringBuilder();
            var przyciski = new System.Collections.Generic.List<Button>();
            if (lb != null)
                for (int i = 0; i < lb.childCount; i++)
                {
                    var w = lb.GetChild(i);
                    if (!w.gameObject.activeSelf) continue;
                    // The row template is skipped even when active.
                    if (menu.btRowTemplate != null && w.gameObject == menu.btRowTemplate) continue;     // szablon wiersza
                    var b = w.GetComponent<Button>();
                    var tekst = w.GetComponentInChildren<TMP_Text>(true);
                    przyciski.Add(b);
                    // Signature of each row's text and interactable flag; the rows are rebuilt
                    // only when it changes.
                    sb.Append(tekst != null ? tekst.text : "").Append(b != null && b.interactable ? "|1" : "|0").Append(';');
                }
            string syg = sb.ToString();
            if (syg == sygListy) return;
            sygListy = syg;

            // Children are destroyed from the end so indices stay valid.
            for (int i = listaWiersze.childCount - 1; i >= 0; i--)
                Destroy(listaWiersze.GetChild(i).gameObject);

            // W poziomie wiersze stoją w dwóch kolumnach, gdzie indziej jeden pod drugim.
            float wRef = ((RectTransform)listaWiersze.parent).sizeDelta.x;
            int kol = listaKol;
            // Two columns share the width with an 8 gap, e.g. 600 gives 296 each.
            float ww = kol == 2 ? Mathf.Floor((wRef - 8f) * 0.5f) : wRef, wh = 68f;
            float odstep = Tel ? 8f : 9f;
            int i2 = 0;
            foreach (var b in przyciski)
            {
                if (b == null) continue;
                var tx = b.GetComponentInChildren<TMP_Text>(true);
                string nazwa = tx != null ? tx.text : "";
                bool ok = b.interactable;
                var act = b.transform.Find("Act");
                string akcja = act != null && act.gameObject.activeSelf ? Tekst(act.GetComponent<TMP_Text>()) : "";

                // Two-column grid: the fourth row button (i2 = 3) sits at x = 296 + 8, y = 1 * (68
                // + gap).
                float xw = kol == 2 ? (i2 % 2) * (ww + 8f) : 0f;
                float yw = (kol == 2 ? i2 / 2 : i2) * (wh + odstep);
                var wiersz = MenuNowe.Prost(listaWiersze, "Urz" + i2, xw, yw, ww, wh,
                    new Color(0.02f, 0.043f, 0.118f, 0.9f), ok);

                // aktywny wiersz: znak sygnału i klik, który uruchamia przycisk menu
                float px = ok ? 62f : 18f;
                if (ok)
                {
                    // Three bars 10 apart, 9, 16 and 23 high, bottom-aligned at wh / 2 + 12 = 46.
                    for (int s = 0; s < 3; s++)
                        MenuNowe.Prost(wiersz.transform, "Syg" + s, 20f + s * 10f,
                            wh * 0.5f + 12f - (9f + s * 7f), 6f, 9f + s * 7f,
                            MenuNowe.Lim, false);
                    var bt = b;
                    var h = MenuNowe.Klik(wiersz, () =>
                    {
                        if (bt != null && bt.interactable) bt.onClick.Invoke();
                        // Cleared so the rows reflect the menu's new state after the click.
                        sygListy = "";
                        Teraz();     // reakcja w tej samej klatce
                    });
                    h.jasnosc = 1.3f;
                }
                var nt = MenuNowe.Napis(wiersz.transform, "N", nazwa,
                    px, ok ? 12f : 0f, ww - px - 18f, ok ? 24f : wh, Tel ? 15f : 18f,
                    MenuNowe.Tekst, MenuNowe.Gruby, TextAlignmentOptions.Left, !ok);
                nt.fontStyle = FontStyles.Bold;
                // Device names are excluded from language handling; an info row (connecting, a hint) is the game's text.
                if (ok) nt.gameObject.AddComponent<JezykBez>();
                if (ok)
                    MenuNowe.Napis(wiersz.transform, "P", akcja == "POKAŻ" ? "kliknij, żeby pokazać wszystkie" : "kliknij, żeby połączyć",
                        px, 36f, ww - px - 18f, 22f, Tel ? 15f : 15.5f, MenuNowe.Tekst2,
                        MenuNowe.Tekstowy, TextAlignmentOptions.Left, false);
                i2++;
            }

            // wysokość przewijanej treści z liczby rzędów
            int rzedy = kol == 2 ? (i2 + 1) / 2 : i2;
            MenuNowe.WysokoscTresci(listaWiersze, rzedy * (wh + odstep));
            // Called after rows are replaced, following its own comment.
            DotykOdNowa();     // wiersze się zmieniły
        }

        /// <summary>Szukanie dziecka po nazwie, także nieaktywnego.</summary>
        static Transform Szukaj(Transform root, string nazwa)
        {
            // Searches the root and all descendants, inactive ones included, and returns the first
            // match by name.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == nazwa) return t;
            }
            return null;
        }

        readonly System.Collections.Generic.List<Kafel> kafle = new System.Collections.Generic.List<Kafel>();
        readonly System.Collections.Generic.List<SensorsScreen.Card> karty = new System.Collections.Generic.List<SensorsScreen.Card>();
        readonly System.Collections.Generic.List<MenuNowe.GuzikUi> dodatki = new System.Collections.Generic.List<MenuNowe.GuzikUi>();
        /// <summary>
        /// Names of the sensors screen's extra buttons; their order sets the index used by
        /// dodatkiZrodla, dodatki and KlikDodatku.
        /// </summary>
        static readonly string[] Dodatki = { "BtnUnlockV2", "BtnCtrlMode", "BtnKalibruj", "BtnSendLog" };
        readonly Button[] dodatkiZrodla = new Button[5];
        /// <summary>
        /// -1 until the first build, so it never matches a real count.
        /// </summary>
        int dodatkiZbud = -1;

        /// <summary>
        /// Widgets of one tile plus cached keys and widths, so Srodkuj and Odswiez only measure
        /// text again after a change.
        /// </summary>
        class Kafel
        {
            public SensorsScreen.Card karta;
            public RectTransform rt;
            public RawImage tlo, rys, zanik;
            public Image lewa, stopka, ik, stopkaIk;
            public Image[] obrys;
            public TMP_Text tytul, wart, jedn, brak, urz, stopkaT, stopkaP;
            public RectTransform tresc, ikonaR;
            public MenuNoweHover hover;
            public Sprite sprite;
            public string znak, kluczSrodka, kluczJedn;
            public float szerJedn;
            public float w, h;
        }
    }
}
