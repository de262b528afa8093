/*
 * Builds and refreshes a settings page with two groups, picture and sound, that the player picks
 * from a left column, with one central card whose content switches with the group. Buduj creates
 * the controls once: one container per group in the card, plus a right preview column on Komp or
 * Tab layouts. Chip and slider callbacks forward to the menu's Ui* methods or to the audio sliders
 * found in the scene, then call Teraz or schedule Odswiez. Odswiez reads the current values and
 * marks chips, sliders and preview tags, but on non-Komp layouts it requests a rebuild instead
 * when option visibility no longer matches the flags captured during Buduj. Update keeps a
 * smoothed frame rate that Odswiez shows in the preview.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GarvoRia
{
    /// Ustawienia z lewą kolumną grup i jedną kartą w środku.
    public class UstawieniaNowe : EkranStrona
    {
        /// <summary>
        /// Group keys. The left-column callback maps row i to Grupy[i], so this order must match
        /// Nazwy and Etykiety in Buduj, and Odswiez compares grupa against these exact strings.
        /// </summary>
        private static readonly string[] Grupy = { "obraz", "dzwiek" };
        /// <summary>
        /// Indexed by MainMenuController.NowaJakosc in Odswiez and by chip index 0..2 in the JAKOŚĆ
        /// row.
        /// </summary>
        private static readonly string[] Jakosci = { "NISKA", "ŚREDNIA", "WYSOKA" };

        /// <summary>
        /// Left-column rows; Odswiez passes each a subtitle through UstawWybory.
        /// </summary>
        private MenuNowe.WierszUi[] wiersze;
        private TMP_Text plN, plPod, plOpis;
        private RectTransform cObraz, cDzwiek;
        /// <summary>
        /// Content heights worked out in Buduj and handed to WysokoscPlyty when that group is
        /// shown.
        /// </summary>
        private float hObraz, hDzwiek;

        /// <summary>
        /// rozdz stays null when the resolution row is hidden, and pelny and vsync stay null when
        /// the screen chips are hidden, so Odswiez checks them before use.
        /// </summary>
        private MenuNowe.ChipUi[] jakosc, rozdz, skala, fps;
        private MenuNowe.ChipUi pelny, vsync, licznik;
        private MenuNowe.SuwakUi sMuzyka, sJazda, sRadio;
        private TMP_Text lJazda;
        private RectTransform radioR;
        private MenuNowe.PrzelUi bez18;
        /// <summary>
        /// Not reset by Buduj unless it is not in Grupy, so the chosen group survives a rebuild.
        /// </summary>
        private string grupa = "obraz";

        // Podgląd: kadr trasy w 16:9 i kafle z bieżącymi wartościami.
        private RawImage podglad;
        private TMP_Text licz;
        /// <summary>
        /// Four preview tags, filled in Odswiez in this order: quality, resolution, 3D scale, FPS
        /// limit.
        /// </summary>
        private readonly TMP_Text[] tagi = new TMP_Text[4];
        /// <summary>
        /// Exponential moving average of frames per second, updated every frame in Update.
        /// </summary>
        private float fpsEma;
        /// <summary>
        /// Route whose image was last put into the preview; PrzyWejsciu reloads the image only when
        /// the route differs.
        /// </summary>
        private RouteEntry podgladTrasa;
        /// <summary>
        /// Visibility snapshot taken in Buduj; Odswiez compares it against the live state to decide
        /// whether to rebuild.
        /// </summary>
        private bool resJest, ekranJest, radioZbud;

        private MenuMusic muzyka;
        private RideAudio jazda;
        private RideRadio radio;

        protected override string Nazwa { get => "strona USTAWIENIA"; }
        protected override bool NaUrzadzeniach { get => true; }
        protected override Vector4 ScenaTla { get => new Vector4(960f, 720f, 560f, 170f); }

        /// <summary>
        /// Inner padding of the card: 18 on phone layouts, 26 otherwise.
        /// </summary>
        private float PI { get => Tel ? PoKaflach : 26f; }
        private float SekH { get => Tel ? 19f : 16f; }
        private float SekKroj { get => Tel ? 15f : 13.5f; }
        private float SekOdst { get => Tel ? 29f : 26f; }

        private const float ChipH = 56f;
        private const float PoKaflach = 18f;
        private const float Odst = 10f;

        private float OpisY { get => Tel ? ChipH : 65f; }
        private float OpisH { get => Tel ? 22f : 24f; }

        /// <summary>
        /// Y of the first section under the description: 65 + 24 + 18 = 107 on non-phone layouts,
        /// 56 + 22 + 18 = 96 on phone layouts.
        /// </summary>
        private float Pierwsza { get => OpisY + OpisH + PoKaflach; }

        /// Czy opcja widoczna: brak kafla albo aktywny kafel.
        private bool OpcjaWidoczna(Image chip)
        {
            // A missing chip counts as visible, so the option is shown when the menu has no chip
            // to check.
            return chip == null || chip.gameObject.activeSelf;
        }

        /// <summary>
        /// Hidden only when the menu has a non-empty resChips whose first chip is inactive.
        /// </summary>
        private bool ResWidoczna { get => menu == null || menu.resChips == null || menu.resChips.Length == 0 || OpcjaWidoczna(menu.resChips[0]); }
        private bool EkranWidoczny { get => menu == null || OpcjaWidoczna(menu.fullscreenChip); }

        protected override void Buduj(RectTransform R)
        {
            // Clearing this makes the next PrzyWejsciu reload the preview image even if the route
            // object is unchanged.
            podgladTrasa = null; // świeży przelot, bo trasa mogła zmienić
            // The search includes inactive objects, and each lookup runs only while its field is
            // still null.
            if (muzyka == null) { muzyka = Object.FindFirstObjectByType<MenuMusic>(FindObjectsInactive.Include); }
            if (jazda == null) { jazda = Object.FindFirstObjectByType<RideAudio>(FindObjectsInactive.Include); }
            if (radio == null) { radio = Object.FindFirstObjectByType<RideRadio>(FindObjectsInactive.Include); }
            resJest = ResWidoczna;
            ekranJest = EkranWidoczny;
            // The radio section needs both the component and its slider.
            radioZbud = radio != null && radio.slider != null;

            Naglowek(R, "USTAWIENIA", "Wybierz grupę po lewej i ustaw w środku. Wybór zapamiętamy na następne uruchomienie.", Zamknij);
            // Passed to Glebia so the left block covers the children that existed before the group
            // rows.
            int Gora = R.childCount; // wszystko do tej liczby to płyta i jej zdobienia

            string[] Nazwy = { "ekran", "glosnik" };
            string[] Etykiety = { Tel ? "EKRAN" : "OBRAZ I EKRAN", "DŹWIĘK" };
            // Falls back to the first group when grupa holds an unknown key.
            if (System.Array.IndexOf(Grupy, grupa) < 0) { grupa = Grupy[0]; }
            wiersze = Wybory(R, Nazwy, Etykiety, (int i) => { grupa = Grupy[i]; Teraz(); });

            RectTransform lewa = null;
            // lewa stays null on layouts that are neither Komp, Tab nor Poz, and the done-button
            // reparenting at the end needs lewa.
            if (Komp || Tab) { lewa = Glebia(R, "BlokL", 64f, 188f, 424f, 640f, Gora, MenuNowePochyl.Rola.L); }
            else if (Poz) { lewa = Glebia(R, "BlokL", X0, 76f, 300f, FH - 6f - 76f, Gora, MenuNowePochyl.Rola.L); }

            RectTransform pan = PlytaSrodka(out float pw, false, -1f, -1f);
            GlebiaPlyty();
            // Content width inside the card's padding on both sides.
            float cw = pw - 2f * PI;

            plN = MenuNowe.Napis(pan, "Naglowek", "", PI, Tel ? 19f : 22f, cw * 0.62f, Tel ? 30f : 36f, Tel ? 22f : 26f, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Left, false);
            // The x given here is provisional; Za moves this label to just after the header text
            // on each refresh.
            plPod = MenuNowe.Napis(pan, "Pod", "", PI + 300f, Tel ? 23f : 28f, 420f, 22f, Tel ? 15f : 16f, MenuNowe.Lim, MenuNowe.Gruby, TextAlignmentOptions.Left, false);
            plOpis = MenuNowe.Napis(pan, "Opis", "", PI, OpisY, cw, OpisH, Tel ? 15f : 16.5f, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.Left, false);

            // The height of 10 is nominal; the real content height is tracked in hObraz.
            cObraz = MenuNowe.Pusty(pan, "Obraz", 0f, 0f, pw, 10f);
            float y = Pierwsza;
            // y is passed by reference, and each Rzad call moves it below the row it just built.
            jakosc = Rzad(cObraz, "JAKOŚĆ", "Jakosc", Jakosci, 3, ref y, (i) =>
            {
                if (i == 0) { menu.UiQuality0(); }
                else if (i == 1) { menu.UiQuality1(); } else { menu.UiQuality2(); }
            });

            if (resJest)
            {
                // Four placeholder labels; Odswiez writes the real resolutions and hides chips
                // beyond ResOptions().Length.
                string[] ResNapisy = { "", "", "", "" }; // napisy wpisuje Odswiez()
                // Two columns in Pion layout give two rows of two chips; otherwise all four chips
                // share one row.
                int kol = Pion ? 2 : 4;
                rozdz = Rzad(cObraz, "ROZDZIELCZOŚĆ", "Rozdz", ResNapisy, kol, ref y, (i) => { if (i == 0) { menu.UiRes0(); } else if (i == 1) { menu.UiRes1(); } else if (i == 2) { menu.UiRes2(); } else { menu.UiRes3(); } });
            }
            else { rozdz = null; }

            float[] NoweSkale = MainMenuController.NoweSkale;
            string[] SkNapisy = new string[NoweSkale.Length];
            // For example, 0.75 becomes "75 %".
            for (int i = 0; i < NoweSkale.Length; i++) { SkNapisy[i] = Mathf.RoundToInt(NoweSkale[i] * 100f) + " %"; }
            // Index 3 and above all call UiScale3, as do the FPS and resolution rows for index 3
            // and above.
            skala = Rzad(cObraz, "SKALA RENDEROWANIA 3D", "Skala", SkNapisy, Pion ? 2 : 4, ref y, (i) => { if (i == 0) { menu.UiScale0(); } else if (i == 1) { menu.UiScale1(); } else if (i == 2) { menu.UiScale2(); } else { menu.UiScale3(); } });

            int[] LimitFps = MainMenuController.NoweLimity;
            string[] FpsNapisy = new string[LimitFps.Length];
            // Limits of zero or below are labelled as unlimited; Odswiez finds the selected chip
            // by IndexOf on the same array.
            for (int i = 0; i < LimitFps.Length; i++) { FpsNapisy[i] = LimitFps[i] <= 0 ? "BEZ LIMITU" : LimitFps[i].ToString(); }
            fps = Rzad(cObraz, "LIMIT FPS", "Fps", FpsNapisy, Pion ? 2 : 4, ref y, (i) => { if (i == 0) { menu.UiFps0(); } else if (i == 1) { menu.UiFps1(); } else if (i == 2) { menu.UiFps2(); } else { menu.UiFps3(); } });

            Sek(cObraz, "EKRAN", y, cw);
            float eY = y + SekOdst;
            // Width of each of three equal columns separated by two gaps.
            float z = (cw - 2f * Odst) / 3f;
            float t2 = Tel ? 15f : 17f;
            // Column for the FPS-counter chip: 0 when the screen chips are hidden, 2 when they
            // occupy the first two columns.
            int iEkran = 0;
            if (ekranJest)
            {
                // The refresh is delayed 0.3 s, so Odswiez reads Screen.fullScreen after the
                // toggle has had frames to apply.
                pelny = MenuNowe.Chip(cObraz, "Pelny", "PEŁNY EKRAN", PI, eY, z, ChipH, t2, () => { menu.UiToggleFullscreen(); Invoke(nameof(Odswiez), 0.3f); }, "");
                vsync = MenuNowe.Chip(cObraz, "Vsync", "VSYNC", PI + z + Odst, eY, z, ChipH, t2, () => { menu.UiToggleVsync(); Teraz(); }, "");
                iEkran = 2;
            }
            else { pelny = vsync = null; }
            licznik = MenuNowe.Chip(cObraz, "Licznik", "LICZNIK FPS", PI + iEkran * (z + Odst), eY, z, ChipH, t2, () => { menu.UiToggleShowFps(); Teraz(); }, "");
            // Only chips that were actually created get the two-line layout.
            System.Array.ForEach(new[] { pelny, vsync, licznik }, (c) => { if (c != null) { Dwulinia(c); } });
            // Bottom of the chip row plus a bottom margin.
            hObraz = eY + ChipH + (Tel ? 20f : 24f);

            // DŹWIĘK
            cDzwiek = MenuNowe.Pusty(pan, "Dzwiek", 0f, 0f, pw, 10f);
            // The sound container starts its own layout at the same first-section y.
            y = Pierwsza;
            Sek(cDzwiek, "MUZYKA W MENU", y, cw);
            // The callback receives a level that UstawSuwak clamps to 0..5 before writing the
            // scene slider.
            sMuzyka = MenuNowe.Suwak(cDzwiek, "Muzyka", PI, y + SekOdst, cw, 50f, (n) =>
            {
                UstawSuwak(muzyka != null ? muzyka.slider : null, n);
            });
            // Moves past the section header, the 50-high slider and the gap between sections.
            y += SekOdst + 50f + PoKaflach;
            lJazda = Sek(cDzwiek, "DŹWIĘKI JAZDY", y, cw);
            sJazda = MenuNowe.Suwak(cDzwiek, "Jazda", PI, y + SekOdst, cw, 50f, (n) =>
            {
                UstawSuwak(jazda != null ? jazda.slider : null, n);
            });
            y += SekOdst + 50f;
            // Built only when a radio slider existed at build time; if that changes later, Odswiez
            // rebuilds the page.
            if (radioZbud)
            {
                radioR = MenuNowe.Pusty(cDzwiek, "Radio", 0f, 0f, pw, 10f);
                y += PoKaflach;
                Sek(radioR, "RADIO", y, cw);
                sRadio = MenuNowe.Suwak(radioR, "Radio", PI, y + SekOdst, cw, 50f, (n) =>
                {
                    UstawSuwak(radio != null ? radio.slider : null, n);
                });
                // Extra 22 px gap before the 96-high adult-content toggle.
                y += SekOdst + 50f + 22f;
                bez18 = MenuNowe.Przelacznik(radioR, "Bez18", "RADIO BEZ 18+", "Bez utworów dla dorosłych", PI, y, cw, 96f, () => { if (radio != null) { radio.ToggleBez18(); } Teraz(); });
                UlozPrzel(bez18, cw);
                y += 96f;
            }
            else { radioR = null; sRadio = null; bez18 = null; }
            hDzwiek = y + (Tel ? 20f : 24f);

            // KOLUMNA PODGLĄDU: przelot i kafle faktycznych wartości.
            podglad = null; licz = null;
            // Cleared first so layouts without a preview leave licz null, which makes Odswiez stop
            // before the preview part.
            for (int i = 0; i < 4; i++) { tagi[i] = null; }
            // Child count before the preview panel, used as the BlokP depth boundary.
            int Srodek = R.childCount;
            if (Komp || Tab)
            {
                float rX = 1432f + DX, rY = 176f, rW = 424f, rH = 600f, rP = 22f;
                var rPan = MenuNowe.Plyta(R, "Podglad", rX, rY, rW, rH, 0.94f, 0.9f, true);
                Transform rR = rPan.transform;
                float rCw = rW - 2 * rP;
                MenuNowe.Napis(rR, "Naglowek", "PODGLĄD", rP, 20f, rCw, 34f, 25f, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Left, false);
                MenuNowe.Napis(rR, "Pod", "Obraz z jazdy przy wybranych ustawieniach.", rP, 59f, rCw, 23f, 16f, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.Left, false);
                // rCw is 424 - 2 × 22 = 380, and 380 × 214 is close to a 16:9 frame.
                float prW = rCw, prH = 214f; // 16:9
                Image kadr = MenuNowe.Prost(rR, "Kadr", rP, 97f, prW, prH, Color.black, false);
                // Clips the photo to the frame when its UV crop or aspect overflows.
                kadr.gameObject.AddComponent<RectMask2D>();
                podglad = MenuNowe.Foto(kadr.transform, "Foto", 0f, 0f, prW, prH);
                MenuNowe.Obwodka(kadr.transform, new Color(0.77f, 0.83f, 1f, 0.55f), 2f);
                Image liczTlo = MenuNowe.Prost(kadr.transform, "LiczTlo", 6f, 6f, 92f, 24f, new Color(0.02f, 0.043f, 0.118f, 0.78f), false);
                licz = MenuNowe.Napis(liczTlo.transform, "Licz", "", 6, 0, 84, 24, 15f, MenuNowe.Lim, MenuNowe.Gruby, TextAlignmentOptions.Left, false);
                // Two tag columns with an 8 px gap: (380 - 8) / 2 = 186 each.
                float tW = (prW - 8f) / 2f;
                for (int i = 0; i < 4; i++)
                {
                    // i % 2 picks the column and i / 2 the row, so tags 0 and 1 sit at y 323 and
                    // tags 2 and 3 at y 367.
                    Image tag = MenuNowe.Prost(rR, "Tag" + i, rP + (i % 2) * (tW + 8f), 323f + (i / 2) * 44f, tW, 36f, new Color(0.02f, 0.043f, 0.118f, 0.7f), false);
                    MenuNowe.Obwodka(tag.transform, MenuNowe.Ramka, 1.5f);
                    tagi[i] = MenuNowe.Napis(tag.transform, "T", "", 12f, 0f, tW - 20f, 36f, 14f, MenuNowe.Tekst, MenuNowe.Gruby, TextAlignmentOptions.Left, false);
                }
                MenuNowe.Napis(rR, "Uwaga", "Rozdzielczość działa od razu, bez mrugnięcia ekranu. Więcej klatek przy ostrym menu daje skala renderowania 75 %.", rP, 415f, rCw, 66f, 14.5f, MenuNowe.Szary, MenuNowe.Tekstowy, TextAlignmentOptions.TopLeft, true);
            }

            var st = GotoweStrony("ptaszek", "GOTOWE", Zamknij);

            // On Poz layouts the done button's background moves under the left block, keeping its
            // world position.
            if (Komp || Tab) { Glebia(R, "BlokP", 1432f + DX, 176f, 424f, 780f, Srodek, MenuNowePochyl.Rola.P); }
            else if (Poz && lewa != null) { st.tlo.transform.SetParent(lewa, true); }
        }

        /// Nagłówek sekcji: znaczek i mały napis obok niego.
        private TMP_Text Sek(RectTransform rodzic, string tekst, float y, float w)
        {
            // Centres the 7-high marker on the header line: y + SekH / 2 - 3.5.
            MenuNowe.Skos(rodzic, "Znaczek_" + tekst, PI, y + SekH * 0.5f - 3.5f, 20f, 7f, MenuNowe.Lim, MenuNowe.SkosDla(7f) + 1f, false, true, true);
            TMP_Text t = MenuNowe.Napis(rodzic, "Sekcja_" + tekst, tekst, PI + 32f, y - 3f, w - 32f, SekH + 6f, SekKroj, MenuNowe.Podpis, MenuNowe.Tytul, TextAlignmentOptions.Left, false);
            t.characterSpacing = 3f;
            return t;
        }

        /// Siatka wyborów o stałej liczbie kolumn; przesuwa y pod ostatni wiersz.
        private MenuNowe.ChipUi[] Rzad(RectTransform rodzic, string podpis, string nazwa, string[] napisy, int kol, ref float y, System.Action<int> akcja)
        {
            // Width comes from the container, so containers must be created at the full card width
            // before Rzad is called.
            float w = rodzic.sizeDelta.x - 2f * PI;
            Sek(rodzic, podpis, y, w);
            float sy = y + SekOdst;
            // Chip width for kol columns and kol - 1 gaps; with four columns that is (w - 30) / 4.
            float z = (w - (kol - 1) * Odst) / kol;
            MenuNowe.ChipUi[] usta = new MenuNowe.ChipUi[napisy.Length];
            for (int i = 0; i < napisy.Length; i++)
            {
                // Copies the loop variable so each closure keeps its own index instead of the
                // shared i.
                int idx = i;
                // Each click runs the action, calls Teraz at once and calls Odswiez again 0.25 s
                // later so delayed settings changes also show up.
                usta[i] = MenuNowe.Chip(rodzic, nazwa + i, napisy[i], PI + (i % kol) * (z + Odst), sy + (i / kol) * (ChipH + Odst), z, ChipH, Tel ? 15f : 17f, () => { akcja(idx); Invoke(nameof(Odswiez), 0.25f); Teraz(); }, null);
            }

            // Ceiling division: 4 labels in 2 columns give 2 rows; 3 labels in 3 columns give 1
            // row.
            int wier = (napisy.Length + kol - 1) / kol;
            // For two rows this is sy + 112 + 10 + 18, which is where the next section starts.
            y = sy + wier * ChipH + (wier - 1) * Odst + PoKaflach;
            return usta;
        }

        /// Napis wyboru w górnej części kafla, podpis stanu na jego dnie.
        private void Dwulinia(MenuNowe.ChipUi c)
        {
            float proj = ChipH, t2 = Tel ? 15f : 17f;
            RectTransform r = c.t.rectTransform;
            // Main label in the top 25 px of the chip.
            r.anchoredPosition = new Vector2(r.anchoredPosition.x, -(Tel ? 6f : 5f));
            r.sizeDelta = new Vector2(r.sizeDelta.x, 25f);
            c.t.fontSizeMax = t2;
            if (c.t2 != null)
            {
                RectTransform r2 = c.t2.rectTransform;
                // State line placed from ChipH - 25 = 31 px down, 17 high, so it ends at 48 inside
                // the 56-high chip.
                r2.anchoredPosition = new Vector2(r2.anchoredPosition.x, -(proj - 25f));
                r2.sizeDelta = new Vector2(r2.sizeDelta.x, 17f);
                c.t2.fontSizeMax = 12f; c.t2.characterSpacing = 1.5f;
            }
        }

        /// Przełącznik radia: nazwa i podpis po lewej, segmenty po prawej.
        private void UlozPrzel(MenuNowe.PrzelUi u, float w)
        {
            // The two segments take 308 px together, aligned 24 px from the right edge, so each
            // half is 154 wide.
            float segW = 308f, segH = 42f;
            float ox = w - 24f - segW, gy = segH / 2f;
            float nazSz = ox - 24f - PoKaflach;
            u.segWyl.rectTransform.anchoredPosition = new Vector2(ox, -gy);
            u.segWl.rectTransform.anchoredPosition = new Vector2(ox + segW / 2f, -gy);
            // When less than 300 px is left for the name, a compact layout is used and the
            // subtitle wraps onto more lines.
            bool za = nazSz < 300f;
            RectTransform rn = u.n.rectTransform;
            rn.anchoredPosition = new Vector2(24f, za ? -16f : -23f);
            rn.sizeDelta = new Vector2(nazSz, za ? 22f : 26f);
            RectTransform rp = u.p.rectTransform;
            rp.anchoredPosition = new Vector2(24f, za ? -42f : -52f);
            rp.sizeDelta = new Vector2(nazSz, za ? 40f : 21f);
            if (za) { u.p.enableWordWrapping = true; u.p.alignment = TextAlignmentOptions.TopLeft; u.p.fontSizeMin = 12f; u.p.overflowMode = TextOverflowModes.Overflow; }
        }

        /// <summary>
        /// Sets the group by key; an unknown key selects the first group.
        /// </summary>
        public void DebugGrupa(string g) { grupa = System.Array.IndexOf(Grupy, g) >= 0 ? g : Grupy[0]; Teraz(); }

        private void Zamknij()
        {
            // Closes only while the options panel is actually open.
            if (menu != null && menu.optionsPanel != null && menu.optionsPanel.activeSelf) { menu.UiToggleOptions(); }
        }

        private static int Poziom(Slider s)
        {
            if (s == null) { return 0; }
            // Maps the slider position to six steps, for example range 0..1 and value 0.55 gives
            // 2.75, which rounds to 3; a missing slider reads as 0.
            return Mathf.Clamp(Mathf.RoundToInt(Mathf.InverseLerp(s.minValue, s.maxValue, s.value) * 5f), 0, 5);
        }

        private void UstawSuwak(Slider s, int poziom)
        {
            if (s == null) { return; }
            // Inverse of Poziom: level 3 sets 60 % of the slider's range.
            s.value = Mathf.Lerp(s.minValue, s.maxValue, Mathf.Clamp(poziom, 0, 5) / 5f);
            Teraz();
        }

        protected override void PrzyWejsciu()
        {
            if (muzyka == null) { muzyka = Object.FindFirstObjectByType<MenuMusic>(FindObjectsInactive.Include); }
            if (jazda == null) { jazda = Object.FindFirstObjectByType<RideAudio>(FindObjectsInactive.Include); }
            if (radio == null) { radio = Object.FindFirstObjectByType<RideRadio>(FindObjectsInactive.Include); }
            // Looks for a route only when the preview exists.
            RouteEntry trasa = podglad != null ? MenuJazdy.TrasaUstawiona(menu) : null;
            if (trasa != null && trasa != podgladTrasa) // tylko gdy zmienia się trasa, nie co wejście
            {
                podgladTrasa = trasa;
                // In the running discipline a run frame is preferred, then the route's POV image,
                // then a crop of the route map; if none is available, the previous image stays.
                Texture bg = DyscyplinaGry.Bieganie ? KadryBiegu.Kadr(trasa) : null;
                if (bg == null && trasa.povImage != null)
                {
                    MenuNowe.UstawFoto(podglad, trasa.povImage, 0.5f, 1f);
                }
                else if (bg != null)
                {
                    MenuNowe.UstawFoto(podglad, bg, new Rect(0f, 0f, 1f, 1f), 0.5f, 1f);
                }
                else if (trasa.CropMap(1.7757009f, 0.10f, out Texture fm, out Rect fu, out Vector2[] fkrawedzie))
                {
                    podglad.texture = fm; podglad.uvRect = fu; podglad.color = Color.white;
                }
            }
            Teraz();
        }

        protected override void Update()
        {
            base.Update();
            // Licznik klatek podglądu liczymy sami.
            float dt = Time.unscaledDeltaTime;
            // Smoothing weight is dt × 4, clamped to 1: at 60 fps about 0.067 per frame, and a
            // frame of 0.25 s or longer replaces the average outright.
            if (dt > 0f) { fpsEma += (1f / dt - fpsEma) * Mathf.Clamp01(dt * 4f); }
        }

        protected override void Odswiez()
        {
            if (menu == null) { return; }
            // Zmiana widocznych opcji wymaga przebudowy strony.
            if (!Komp && (ResWidoczna != resJest || EkranWidoczny != ekranJest || (radio != null && radio.slider != null) != radioZbud)) { PrzebudujPozniej(); return; }
            int curQ = MainMenuController.NowaJakosc;
            Vector2Int[] ResAll = MainMenuController.ResOptions();
            int curR = MainMenuController.NowaRozdzielczosc;
            string rozLabel = ResAll.Length > 0 ? ResAll[curR].x + "×" + ResAll[curR].y : "";
            bool bieg = DyscyplinaGry.Bieganie;
            string subQ = resJest ? Jakosci[curQ] + " · " + rozLabel : Jakosci[curQ];
            int mPoz = Poziom(muzyka != null ? muzyka.slider : null), jPoz = Poziom(jazda != null ? jazda.slider : null);
            // Percent is level × 20, so level 4 shows 80 %; labels switch between English and
            // Polish and between riding and running.
            string Sleza = (Jezyk.En ? "music " : "muzyka ") + mPoz * 20 + " % · " + (Jezyk.En ? (bieg ? "run " : "ride ") : (bieg ? "bieg " : "jazda ")) + jPoz * 20 + " %";
            UstawWybory(wiersze, System.Array.IndexOf(Grupy, grupa), new[] { subQ, Sleza });
            // Only the container of the current group stays active.
            cObraz.gameObject.SetActive(grupa == "obraz");
            cDzwiek.gameObject.SetActive(grupa == "dzwiek");
            if (grupa == "obraz")
            {
                plN.text = Tel ? "EKRAN" : "OBRAZ I EKRAN";
                plPod.text = subQ;
                plOpis.text = resJest ? "Jakość, rozdzielczość, skala, limit klatek i tryb ekranu." : "Jakość, skala, limit klatek i licznik FPS.";
                // The card height follows the visible group's content.
                WysokoscPlyty(hObraz);
                MenuNowe.UstawChipy(jakosc, curQ, false);
                if (rozdz != null)
                {
                    for (int i = 0; i < rozdz.Length; i++)
                    {
                        // Chips past the number of available resolutions are hidden rather than
                        // left blank.
                        bool on = i < ResAll.Length;
                        rozdz[i].tlo.gameObject.SetActive(on);
                        if (on) { rozdz[i].t.text = ResAll[i].x + "×" + ResAll[i].y; }
                    }
                    MenuNowe.UstawChipy(rozdz, curR, false);
                }
                float[] Skl = MainMenuController.NoweSkale;
                float Nskala = MainMenuController.NowaSkala;
                int sk = -1; // skala spoza listy nie zaznacza żadnego kafla
                // Tolerance 0.02 absorbs float error; if several entries match, the last one wins.
                for (int i = 0; i < Skl.Length; i++) { if (Mathf.Abs(Nskala - Skl[i]) < 0.02f) { sk = i; } }
                MenuNowe.UstawChipy(skala, sk, false);
                // IndexOf gives -1 for a limit outside the list, just as sk does for an unknown
                // scale.
                MenuNowe.UstawChipy(fps, System.Array.IndexOf(MainMenuController.NoweLimity, MainMenuController.NowyLimit), false);
                if (pelny != null) { Przel(pelny, Screen.fullScreen); }
                if (vsync != null) { Przel(vsync, QualitySettings.vSyncCount > 0); }
                // Counter state comes from PlayerPrefs with default 0, so a missing key reads as
                // off.
                Przel(licznik, PlayerPrefs.GetInt("bramevel.showFps", 0) > 0);
            }
            else if (grupa == "dzwiek")
            {
                plN.text = "DŹWIĘK";
                plPod.text = Sleza;
                plOpis.text = bieg ? "Muzyka w menu, dźwięki biegu i radio." : "Muzyka w menu, dźwięki jazdy i radio.";
                WysokoscPlyty(hDzwiek);
                lJazda.text = bieg ? "DŹWIĘKI BIEGU" : "DŹWIĘKI JAZDY";
                MenuNowe.UstawSuwak(sMuzyka, mPoz);
                MenuNowe.UstawSuwak(sJazda, jPoz);
                // Radio controls are updated only when both the built section and the live slider
                // exist.
                if (radioR != null && radio != null && radio.slider != null)
                {
                    MenuNowe.UstawSuwak(sRadio, Poziom(radio.slider));
                    MenuNowe.UstawPrzelacznik(bez18, PlayerPrefs.GetInt("bramevel.radioBez18", 0) == 1);
                }
            }
            // Must run after plN.text is set, because Za measures the new header text.
            Za(plN, plPod);
            if (licz == null) { return; }
            bool pFps = PlayerPrefs.GetInt("bramevel.showFps", 0) > 0;
            licz.text = pFps ? "FPS: " + Mathf.RoundToInt(fpsEma) : "";
            // Hides the whole background frame, not just the text, when the counter is off.
            licz.transform.parent.gameObject.SetActive(pFps); // ramka z tłem
            float lSkala = MainMenuController.NowaSkala;
            int lLimit = MainMenuController.NowyLimit;
            tagi[0].text = Jakosci[curQ];
            tagi[1].text = rozLabel;
            tagi[2].text = (Jezyk.En ? "3D scale " : "skala 3D ") + Mathf.RoundToInt(lSkala * 100f) + " %";
            tagi[3].text = lLimit > 0 ? "limit " + lLimit + " FPS" : "bez limitu FPS";
        }

        private static void Przel(MenuNowe.ChipUi c, bool on)
        {
            MenuNowe.UstawChip(c, on, false);
            // Only chips with a second text line show the on or off label.
            if (c.t2 != null) { c.t2.text = on ? "WŁĄCZONE" : "WYŁĄCZONE"; }
        }

        /// Podpis obok nagłówka zaczyna się tuż za końcem jego tekstu.
        private void Za(TMP_Text glowny, TMP_Text obok)
        {
            // Forces a layout pass so textBounds reflects text set in this same frame.
            glowny.ForceMeshUpdate(false, false);
            float szer = glowny.textBounds.size.x;
            // Text that is empty or nearly zero in width leaves the label where it is.
            if (szer <= 1f) { return; }
            RectTransform r = obok.rectTransform;
            // For example, header x 26, bounds min 0 and width 200 give 240 on non-phone layouts.
            float x = glowny.rectTransform.anchoredPosition.x + glowny.textBounds.min.x + szer + (Tel ? 12f : 14f);
            // Moves the label only when the shift is over half a pixel, so repeated refreshes do
            // not rewrite an unchanged position.
            if (Mathf.Abs(r.anchoredPosition.x - x) > 0.5f)
            {
                r.anchoredPosition = new Vector2(x, r.anchoredPosition.y);
            }
        }
    }
}
