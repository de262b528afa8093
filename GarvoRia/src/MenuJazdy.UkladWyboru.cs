/*
 * Computes the route-selection screen's layout and builds its widgets. UkladWyboru fills the
 * shared layout object U with rectangles and font sizes for one of four formats (Tablet, TelPoz,
 * TelPion, or the 1920-wide default). BudujWyborKomputer and BudujListeKroku1 then read U to place
 * the search field, chip rows, list, map, card and go button. BudujChipy rebuilds both chip rows
 * from poz and the current filters. Each click handler updates a filter or toggles rozw, then
 * calls Odswiez. ZakonczRzad sizes each row and decides whether it scrolls.
 */
using System.Linq;
using GarvoRia.Core;
using GarvoRia.Events;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    public partial class MenuJazdy : MonoBehaviour
    {
        /// <summary>
        /// Writes every layout value for the current fmt into U and sets krojJedzT. The first block
        /// resets the values that only some formats set, so nothing carries over from an earlier
        /// call. For example, licz, profT and jedz stay zero-sized in both phone formats, which
        /// later turns off the counter row and the tablet profile panel.
        /// </summary>
        private void UkladWyboru()
        {
            U.sk = 1f; U.hh = 1080f;
            U.chipyPrzew = U.rzadPrzew = U.bezSortuj = U.rzadPobrane = false;
            U.chipyPobrane = true; // pobrane jako ostatni chip przy filtrach, nie przewijany rząd
            U.licz = new Rect(0, 0, 0, 0);
            U.profT = new Rect(0, 0, 0, 0);
            U.jedz = new Rect(0, 0, 0, 0);
            U.etykiety = U.dymOsoby = true;
            U.kr = 22f;
            U.przycisk = 0;
            U.miejsce = true;
            U.staty4 = true;
            U.pobKrotko = false;
            U.pobOpis = true;
            U.jedzWKarcie = false;
            U.prof = 0f;
            // Tablet keeps the 1920 design grid and scales the whole block by sk, so hh is the
            // screen height expressed in design units.
            if (fmt == FormatMenu.Tablet)
            {
                // tabW 1920 gives sk 1 and tabW 960 gives 0.5; anything narrower is held at 0.5.
                U.sk = Mathf.Max(0.5f, tabW / 1920f);
                U.hh = Mathf.Floor((tabH - tabOy) / U.sk);
                float dl = U.hh;
                U.chipy = new Rect(64, 160, 1360, 52); U.chipF = 15f;
                U.szuk  = new Rect(64, 230, 600, 62);  U.szukF  = 18f;
                U.rzad  = new Rect(64, 304, 600, 50);  U.rzadF  = 14.5f;
                U.licz  = new Rect(64, 368, 600, 18);  U.liczF  = 15f;
                U.lista = new Rect(64, 396, 600, dl - 396 - 44);
                U.wh = PodY; U.gap = 8f; U.lgw = 128f; U.lgh = 58f; U.dkw = 96f;
                U.nzf = 19f; U.pdf = 15f; U.dkf = 23f; U.osf = 14.5f;
                U.dol = 44f; U.zanH = 44f;
                // With dl 1080, dl-44-966 is 70, so profilH becomes 170 and oknoH is
                // 1080-44-16-170-230 = 620. The profile then spans 866 to 1036, which is dl-44.
                float profilH = Mathf.Max(170f, dl - 44 - 966);
                float oknoH = dl - 44 - 16 - profilH - 230;
                U.mapa  = new Rect(696, 230, 728, oknoH);
                U.pr = 20f; U.ir = 26f; U.irf = 15f; U.eh = 22f; U.ew = 100f;
                U.ef = 12.5f; U.df = 17f; U.dsf = 14f; U.zf = 14f; U.zh = 44f;
                U.lf = 15f; U.legH = 32f; U.gora = 0f; U.obrys = 2.8f;
                U.profT = new Rect(696, 230 + oknoH + 16, 728, profilH);
                // The go button sits 44 above the bottom; the card fills from 124 down to 11 above
                // it. With dl 1080 the button is at 936 and the card height is 801.
                U.jedz  = new Rect(1456, dl - 44 - 100, PodX, 100);
                U.karta = new Rect(1456, 124, PodX, U.jedz.y - 11 - 124);
                U.kg = 11f; U.kadr = 210f; U.tgf = 13f; U.knf = 24f; U.kmf = 15f;
                U.suf = 12f; U.sbf = 24f; U.spV = 11f; U.spH = 14f; U.sum = 9f;
                U.przycisk = 1; U.oh = 60f; U.oi = 38f; U.ouf = 12f; U.obf = 17f;
                U.pobH = 64f; U.pbf = 15f; U.jedzH = 100f; U.jf = 56f; U.drf = 15f;
                U.mx = 696; U.mw = 728; U.krokTop = 230; U.oknoH = oknoH;
                U.profil2Y = U.profT.y; U.profil2H = profilH; U.rozwDol = dl - 20;
                krojJedzT = 56f;
                return;
            }
            if (fmt == FormatMenu.TelPoz)
            {
                // Splits the usable width into list, map and card columns with two 18-unit gaps.
                // With aw 1000, lW is 404, kW is round(222.7) = 223 and mW is 1000-404-223-36 =
                // 337.
                float aw = X1 - X0;
                float lW = Mathf.Round(aw * 0.404f), kW = Mathf.Round(aw * 0.2227f);
                float mW = aw - lW - kW - 2 * 18f;
                float mx = X0 + lW + 18, kx = mx + mW + 18, k = 78f;
                U.hh = FH;
                U.szuk  = new Rect(X0, k, lW, 48); U.szukF = 15f;
                U.chipy = new Rect(X0, k + 58, lW, 38); U.chipF = 11.5f;
                U.chipyPrzew = true; U.chipyPobrane = false; // pobrane osobno jako przycisk
                U.rzad  = new Rect(X0, k + 58 + 46, lW, 38); U.rzadF = 11.5f;
                U.rzadPrzew = true;
                U.bezSortuj = true; U.rzadPobrane = true;
                U.lista = new Rect(X0, k + 152, lW, FH - k - 152);
                U.wh = 80; U.gap = 6f; U.lgw = 94; U.lgh = 40; U.dkw = 72;
                U.nzf = 14; U.pdf = 11.5f; U.dkf = 16.5f; U.osf = 11.5f; U.kr = PionOdstep;
                U.dol = 24; U.zanH = 34;
                U.mapa = new Rect(mx, k, mW, FH - 20 - k);
                U.pr = PionOdstep; U.ir = 18; U.irf = 11; U.eh = 14; U.ew = 64;
                U.ef = 9.5f; U.df = 12.5f; U.dsf = 11; U.zf = 10.5f; U.zh = 30;
                U.lf = 11.5f; U.legH = 22; U.gora = 34; U.obrys = 2.2f;
                U.etykiety = false; U.dymOsoby = false;
                U.karta = new Rect(kx, k, kW, FH - 20 - k);
                U.kg = 7; U.kadr = PodY; U.tgf = 9.5f; U.knf = 14.5f; U.kmf = 11.5f;
                U.miejsce = false; U.staty4 = false;
                U.suf = 9; U.sbf = 16; U.spV = 7; U.spH = 10; U.sum = 6;
                U.przycisk = 2;
                U.oh = 0;
                U.pobH = 46; U.pobKrotko = true; U.pobOpis = false; U.pbf = PionOdstep;
                U.jedzH = 72; U.jf = 34; U.drf = 11;
                U.jedzWKarcie = true;
                U.mx = mx; U.mw = mW; U.krokTop = k; U.oknoH = FH - 20 - k;
                U.rozwDol = FH - 8;
                krojJedzT = 34f;
                return;
            }
            // Portrait stacks search, chips, row, map and list vertically. Every y is shifted up
            // by kt so the positions are relative to the area below the header and pages.
            if (fmt == FormatMenu.TelPion)
            {
                float kl = X1 - X0;
                float kt = PionNaglowek + PionStrony;
                // When bieg is true the search field starts at 100 instead of 172, and everything
                // below moves up with it.
                float sy = bieg ? 100f : 172f;
                float rozwUcieta = FH - 8 - PionJedz - 90;
                float ms = sy + 156f;
                // The map takes 44% of the space left between its top and the dropdown limit, held
                // between 220 and 318. A span of 600 gives 264; a span of 400 gives 176, which is
                // raised to 220.
                float mh = Mathf.Clamp(Mathf.Round((rozwUcieta - 4 - ms - PionOdstep) * 0.44f), 220f, 318f);
                float my = ms + mh + PionOdstep;
                U.hh = FH;
                U.szuk  = new Rect(X0, sy - kt, kl, 52); U.szukF = 15.5f;
                U.chipy = new Rect(X0, sy + 62 - kt, FW - X0, 38); U.chipF = 11.5f;
                U.chipyPrzew = true;
                U.chipyPobrane = false;
                U.rzad  = new Rect(X0, sy + 108 - kt, kl, 38); U.rzadF = 11.5f;
                U.rzadPrzew = true;
                U.rzadPobrane = true;
                U.mapa  = new Rect(X0, ms - kt, kl, mh);
                U.pr = 13f; U.ir = 19f; U.irf = 11.5f; U.eh = 15f; U.ew = 70;
                U.ef = 10f; U.df = 13f; U.dsf = 11.5f; U.zf = 11f; U.zh = 32;
                U.lf = PionOdstep; U.legH = 22; U.gora = 10; U.obrys = 2.2f;
                U.etykiety = false; U.dymOsoby = false;
                // The list fills from below the map down to 4 above rozwUcieta, but is never
                // shorter than 120.
                U.lista = new Rect(X0, my - kt, kl,
                    Mathf.Max(120f, rozwUcieta - 4 - my));
                U.wh = PionJedz; U.gap = 6f; U.lgw = 104; U.lgh = 44; U.dkw = 78;
                U.nzf = 14.5f; U.pdf = 12.5f; U.dkf = 17.5f; U.osf = PionOdstep; U.kr = PionOdstep;
                U.dol = 30; U.zanH = 0f;
                U.karta = new Rect(X0, 0, kl, 0f);       // wybór nie ma karty telefonu
                U.kg = 8; U.pobH = 58; U.pbf = 14.5f;
                U.pobKrotko = false; U.pobOpis = true;
                U.drf = 13f;
                U.kadr = 150f; U.tgf = 11f; U.knf = 18f; U.kmf = 13.5f;
                U.suf = 10.5f; U.sbf = 20f; U.spV = 9f; U.spH = PionOdstep; U.sum = 6f;
                U.przycisk = 3;
                U.oh = 0; U.prof = 0f; U.jedzH = PionJedz;
                U.mx = X0; U.mw = kl; U.krokTop = 0; U.oknoH = 760;
                U.rozwDol = rozwUcieta - 34 - kt;
                krojJedzT = 40f;
                return;
            }
            // Default 1920x1080 layout. The list, map, profile and go button all end at 1040:
            // 374+666, 222+818, 772+268 and 960+80.
            U.chipy = new Rect(64, 160, 1360, 44); U.chipF = 13.5f;
            U.szuk  = new Rect(64, 222, 600, 56);  U.szukF  = 17f;
            U.rzad  = new Rect(64, 290, 600, 44);  U.rzadF  = 13.5f;
            U.licz  = new Rect(64, 348, 600, 18);  U.liczF  = 13.5f;
            U.lista = new Rect(64, 374, 600, 666);
            U.wh = 100; U.gap = 7f; U.lgw = 136; U.lgh = 56; U.dkw = 96;
            U.nzf = 19f; U.pdf = 14.5f; U.dkf = 22f; U.osf = 13.5f;
            U.dol = 40; U.zanH = 40f;
            U.mapa  = new Rect(696, 222, 728, 818);
            U.pr = 16; U.ir = 22; U.irf = 13; U.eh = 20; U.ew = 96;
            U.ef = 11.5f; U.df = 16; U.dsf = 13; U.zf = 12.5f; U.zh = 36;
            U.lf = 14; U.legH = 30; U.gora = 10; U.obrys = 2.6f;
            U.jedz  = new Rect(1456, 960, PodX, 80);
            U.karta = new Rect(1456, 124, PodX, U.jedz.y - 9 - 124);
            U.kg = 9; U.kadr = 150f; U.tgf = 11.5f; U.knf = 22f; U.kmf = 14f;
            U.suf = 11f; U.sbf = 21; U.spV = 9; U.spH = PionOdstep; U.sum = 7;
            U.prof = 28f;
            U.przycisk = 0; U.oh = 44; U.oi = 34; U.ouf = 11; U.obf = 15; U.pobH = 52; U.pbf = 15; U.jedzH = 80; U.jf = 50;
            U.drf = 13.5f;
            // The profile at 772 starts 12 below the 538-high window that begins at 222.
            U.mx = 696; U.mw = 728; U.krokTop = 222; U.oknoH = 538;
            U.profil2Y = 772; U.profil2H = 268; U.rozwDol = 1060;
            krojJedzT = 50f;
        }

        /// <summary>
        /// Builds the whole selection screen under stronaT in a fixed order. The dropdown layer is
        /// created last, so as the last sibling it draws over the list, map and card. UkladWyboru
        /// must run first because every rectangle comes from U.
        /// </summary>
        private void BudujWyborKomputer()
        {
            UkladWyboru();
            var u = U;
            blok = MenuNowe.Pusty(stronaT, "BlokRama", 0, 0, 1920, u.hh);
            if (fmt == FormatMenu.Tablet)
                blok.localScale = new Vector3(u.sk, u.sk, 1f);
            var R = blok;

            wybLewa = MenuNowe.Pusty(R, "Wybor", 0, 0, 1920, u.hh);
            BudujListeKroku1(wybLewa);
            BudujMapeKroku1(R);
            srodek = MenuNowe.Pusty(R, "Srodek", 0, 0, 1920, u.hh);
            srodek.gameObject.SetActive(false);
            // Only Tablet gives profT a width, so only there is a separate profile panel created.
            if (u.profT.width > 0)
                wybProfil = MenuNowe.Pusty(R, "ProfilTabletu",
                    u.profT.x, u.profT.y, u.profT.width, u.profT.height);
            prawa = MenuNowe.Pusty(R, "Prawa", u.karta.x, u.karta.y, u.karta.width, u.karta.height);
            jedzTT = DuzyJedz(R, u.jedz.x, u.jedz.y, u.jedz.width, u.jedz.height,
                24f, MenuNowe.Lim);
            rozwWarstwa = MenuNowe.Pusty(R, "Rozwijane", 0, 0, 1920, u.hh);
            // The side view is 92 narrower than the window height, capped at 452. The default
            // oknoH of 538 gives 446, and the tablet example of 620 gives 452.
            bokWidoku = Mathf.Min(452, u.oknoH - 58 - 34);
            // Converts the map's centre into screen units by applying the block scale sk and the
            // vertical offset tabOy. The width and height factors size an area around that centre.
            if (fmt == FormatMenu.Tablet)
                tabScenaT = new Vector4(u.mapa.center.x * u.sk,
                    tabOy + u.mapa.center.y * u.sk,
                    u.mapa.width * 0.55f * u.sk, u.mapa.height * 0.16f * u.sk);
            Debug.Log("[menu2] menu jazdy: wybór trasy " + fmt.ToString().ToLowerInvariant() +
                (fmt == FormatMenu.Tablet ? " blok ×" + u.sk.ToString("0.00") + ", wysokość " +
                    u.hh.ToString("0") : ""));
        }

        /// <summary>
        /// Builds the left column: chip row, search field, cycle/sort row, an optional counter, and
        /// the scrolling list. Both rows may become horizontal scrollers, depending on the format
        /// flags.
        /// </summary>
        private void BudujListeKroku1(RectTransform P)
        {
            var u = U;
            wybChipy = RzadChipow(P, "Chipy", u.chipy, u.chipyPrzew);
            PoleNazwy(P, u.szuk, u.szukF);
            wybRzad = RzadChipow(P, "Rzad", u.rzad, u.rzadPrzew);
            if (u.licz.width > 0) // telefon pion: opis liczby na chipie, bez osobnego wiersza
            {
                // The label box is 1.4× the font size, centred in licz. With liczF 15 and licz at
                // y 368 and 18 high, h is 21 and y is 366.5.
                float h = u.liczF * 1.4f;
                float y = u.licz.y + (u.licz.height - h) * 0.5f;
                wybLicz = MenuNowe.Napis(P, "Licznik", "", u.licz.x, y, u.licz.width, h,
                    u.liczF, MenuNowe.Podpis, MenuNowe.Gruby, TextAlignmentOptions.Left);
                wybLicz.enableAutoSizing = false; wybLicz.fontSize = u.liczF;
                wybLicz.richText = true; wybLicz.textWrappingMode = TextWrappingModes.NoWrap;
                wybLicz.gameObject.AddComponent<JezykBez>();
                // The icon is about one font size square (round(15.75) = 16 for size 15). The icon
                // and the people counter are created hidden and share the counter's box.
                float z = Mathf.Round(u.liczF * 1.05f);
                wybLiczZn = MenuNowe.Znak(P, "osoba", u.licz.x,
                    u.licz.y + (u.licz.height - z) * 0.5f, z, MenuNowe.Lim, 2.4f);
                wybLiczOs = MenuNowe.Napis(P, "LicznikOsob", "", u.licz.x, y, u.licz.width, h,
                    u.liczF, MenuNowe.Lim, MenuNowe.Gruby, TextAlignmentOptions.Left);
                wybLiczOs.enableAutoSizing = false; wybLiczOs.fontSize = u.liczF;
                wybLiczOs.fontStyle = FontStyles.Bold;
                wybLiczOs.textWrappingMode = TextWrappingModes.NoWrap;
                wybLiczOs.gameObject.AddComponent<JezykBez>();
                wybLiczZn.gameObject.SetActive(false);
                wybLiczOs.gameObject.SetActive(false);
            }
            wybTresc = MenuNowe.Przewijana(P, "Lista", u.lista.x, u.lista.y,
                u.lista.width, u.lista.height, out wybScroll);
            wybScroll.scrollSensitivity = 42f;
            // The fade over the bottom of the list runs from transparent to 95% Granat. TelPion
            // sets zanH to 0, so it gets no fade.
            if (u.zanH > 0)
                MenuNowe.Grad(P, "ListaZanik", u.lista.x, u.lista.yMax - u.zanH,
                    u.lista.width, u.zanH,
                    MenuNowe.Alfa(MenuNowe.Granat, 0f), MenuNowe.Alfa(MenuNowe.Granat, 0.95f));
        }

        /// <summary>
        /// Builds the search box as a skewed background with a circle icon, a masked text area and
        /// a TMP_InputField. Each edit stores the text in szukaj and calls Odswiez.
        /// </summary>
        private void PoleNazwy(RectTransform P, Rect r, float f)
        {
            var skos = MenuNowe.Skos(P, "Szukaj", r.x, r.y, r.width, r.height,
                MenuNowe.Oliwka, 16, true);
            MenuNowe.Znak(skos.transform, "kolo", 26, (r.height - 16) * 0.5f, 16, Color.white, 3.0f);
            const float lupaX = 56;
            // The text area starts 56 in, after the icon, and leaves 34 on the right, with a
            // minimum of 40. A 600-wide field gives 510.
            var art = MenuNowe.Pusty(skos.transform, "Pole", lupaX, 2,
                Mathf.Max(40, r.width - lupaX - 34), r.height - 4);
            // The RectMask2D clips long input to the text area, since the text never wraps.
            art.gameObject.AddComponent<RectMask2D>();
            TMP_Text NapisPola(string nazwa, string tekst, Color kol)
            {
                // Centres a box 1.7× the font size vertically. It is clamped at 0 when the field
                // is shorter than that box.
                var txt = MenuNowe.Napis(art, nazwa, tekst, 0, Mathf.Max(0, (r.height - f * 1.7f) * 0.5f),
                    art.rect.width, f * 1.7f, f, kol,
                    MenuNowe.Gruby, TextAlignmentOptions.Left);
                txt.enableAutoSizing = false; txt.fontSize = f;
                txt.textWrappingMode = TextWrappingModes.NoWrap;
                return txt;
            }
            var txt2 = NapisPola("Text", "", Color.white);
            txt2.gameObject.AddComponent<JezykBez>();
            var ph = NapisPola("Placeholder", "Wpisz nazwę trasy albo miasto",
                new Color(1f, 1f, 1f, 0.95f));
            EventUi.Ellipsis(ph);
            pole = skos.gameObject.AddComponent<TMP_InputField>();
            pole.targetGraphic = skos;
            pole.transition = Selectable.Transition.None;
            pole.textViewport = art;
            pole.textComponent = txt2;
            pole.placeholder = ph;
            pole.customCaretColor = true;
            pole.caretColor = Color.white;
            pole.caretWidth = 2;
            pole.selectionColor = new Color(1f, 1f, 1f, 0.30f);
            pole.contentType = TMP_InputField.ContentType.Standard;
            pole.lineType = TMP_InputField.LineType.SingleLine;
            pole.characterLimit = 40;
            // Restores the previous query without firing onValueChanged, so building the field
            // does not trigger a refresh.
            pole.SetTextWithoutNotify(szukaj);
            pole.onValueChanged.AddListener(v => { szukaj = v; Odswiez(); });
        }

        /// <summary>
        /// When przew is false, returns a plain container sized to r. Otherwise it returns the
        /// content of a horizontal, clamped ScrollRect whose viewport is masked. The
        /// near-transparent Image gives the viewport something to receive drag and scroll input.
        /// </summary>
        private RectTransform RzadChipow(RectTransform P, string nazwa, Rect r, bool przew)
        {
            if (!przew)
                return MenuNowe.Pusty(P, nazwa, r.x, r.y, r.width, r.height);
            var vp = MenuNowe.Pusty(P, nazwa, r.x, r.y, r.width, r.height);
            vp.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.001f);
            vp.gameObject.AddComponent<RectMask2D>();
            var tresc = EventUi.Rect("Tresc", vp);
            tresc.anchorMin = new Vector2(0, 0); tresc.anchorMax = new Vector2(0, 1);
            tresc.pivot = new Vector2(0, 0.5f);
            tresc.anchoredPosition = Vector2.zero; tresc.sizeDelta = new Vector2(r.width, 0);
            var sc = vp.gameObject.AddComponent<ScrollRect>();
            sc.viewport = vp; sc.content = tresc; sc.horizontal = true; sc.vertical = false;
            sc.movementType = ScrollRect.MovementType.Clamped;
            sc.scrollSensitivity = 40f;
            return tresc;
        }

        /// <summary>
        /// Sizes a scrolling row's content to szer, the total chip width. If that exceeds the
        /// viewport by more than 0.5, it adds a margin of 18% of the viewport width and turns
        /// scrolling on. Otherwise the content matches the viewport, scrolling is off and the
        /// position resets to 0. A 600 viewport with 700 of chips gives am 108, a content width of
        /// 808, and an x clamped to the range -208 to 0. Rows without a ScrollRect parent are left
        /// unchanged.
        /// </summary>
        private static void ZakonczRzad(RectTransform tresc, float szer)
        {
            var vp = (tresc != null) ? tresc.parent as RectTransform : null;
            var sc = (vp != null) ? vp.GetComponent<ScrollRect>() : null;
            if (sc == null) return;
            float wid = vp.sizeDelta.x;
            bool przewija = szer > wid + 0.5f;
            int am = przewija ? Mathf.RoundToInt(wid * 0.18f) : 0;
            float obszar = przewija ? szer + am : wid;
            tresc.sizeDelta = new Vector2(obszar, 0);
            tresc.anchoredPosition = new Vector2(
                przewija ? Mathf.Clamp(tresc.anchoredPosition.x, -(obszar - wid), 0f) : 0f, 0);
            sc.enabled = przewija;
            var mk = vp.GetComponent<RectMask2D>();
            // Softness fades the mask edges over am units, and the negative left padding widens
            // the mask by am on the left. Without scrolling, am is 0 and both effects disappear.
            if (mk != null) { mk.softness = new Vector2Int(am, 0); mk.padding = new Vector4(-am, 0, 0, 0); }
        }

        private static void Wyczysc(RectTransform rt)
        {
            if (rt == null) return;
            // Destroys each child of rt; the container itself is kept.
            for (int i = rt.childCount - 1; i >= 0; i--)
                Object.Destroy(rt.GetChild(i).gameObject);
        }

        /// <summary>
        /// Creates a single-line label whose width fits its text: the preferred width, rounded up,
        /// plus 1. The initial width of 10 is replaced after measuring. When bezTlumaczenia is
        /// false, the measured text is Jezyk.T(tekst) rather than the raw string. A null font falls
        /// back to MenuNowe.Gruby.
        /// </summary>
        private static TMP_Text NapisW(Transform rodzic, string nazwa, string tekst,
            float x, float h, float kroj, Color c, bool gruby, float odstep = 0f,
            bool bezTlumaczenia = false, TMP_FontAsset font = null, float y = 0f)
        {
            var t = MenuNowe.Napis(rodzic, nazwa, tekst, x, y, 10f, h, kroj, c,
                font != null ? font : MenuNowe.Gruby, TextAlignmentOptions.Left);
            t.enableAutoSizing = false; t.fontSize = kroj;
            t.characterSpacing = odstep;
            if (gruby) t.fontStyle = FontStyles.Bold;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            if (bezTlumaczenia) t.gameObject.AddComponent<JezykBez>();
            float w = Mathf.Ceil(t.GetPreferredValues(bezTlumaczenia ? tekst : Jezyk.T(tekst), 4000f, h).x) + 1f;
            t.rectTransform.sizeDelta = new Vector2(w, h);
            return t;
        }

        /// <summary>
        /// Any value other than the first three cases is labelled TRIATHLON.
        /// </summary>
        private static string NazwaChipu(RodzajTrasy r)
        {
            switch (r)
            {
                case RodzajTrasy.Wirtualne: return "WIRTUALNE";
                case RodzajTrasy.Kolarskie: return "KOLARSKIE";
                case RodzajTrasy.Biegowe: return "BIEGOWE";
                default: return "TRIATHLON";
            }
        }

        /// <summary>
        /// Builds a chip at x and returns its width, which the caller adds to its running x. The
        /// width is built up as: left padding PionOdstep, then a 9-unit dot plus 8 or a 15-unit
        /// icon plus 8 (the dot wins if both are given), then the label, then 8 plus the count if
        /// present, then 13 of right padding. The active chip uses Lim as background with Granat2
        /// text and gets a smaller hover brightening.
        /// </summary>
        private float Chip(RectTransform rzad, string nazwa, float x, float h, float f,
            string napis, string liczba, bool on, Color? kropka, string znak,
            UnityEngine.Events.UnityAction klik)
        {
            var rt = MenuNowe.Skos(rzad, nazwa, x, 0, 40, h,
                on ? MenuNowe.Lim : ChipTlo, 9f);
            var kol = on ? Granat2 : MenuNowe.Tekst;
            float xi = PionOdstep;
            if (kropka != null)
            {
                var k = MenuNowe.Pusty(rt.transform, "Kropka", xi, (h - 9) * 0.5f, 9, 9);
                var ki = k.gameObject.AddComponent<UiKropka>();
                ki.color = kropka.Value; ki.raycastTarget = false;
                xi += 17;
            }
            else if (!string.IsNullOrEmpty(znak))
            {
                MenuNowe.Znak(rt.transform, znak, xi, (h - 15) * 0.5f, 15, on ? Granat2 : MenuNowe.Lim, 2.6f);
                xi += 23;
            }
            var t1 = NapisW(rt.transform, "T", napis, xi, h, f, kol, true, 6,
                false, null, 0f);
            xi += t1.rectTransform.sizeDelta.x;
            if (!string.IsNullOrEmpty(liczba))
            {
                var t2 = NapisW(rt.transform, "L", liczba, xi + 8, h, 13f,
                    MenuNowe.Alfa(kol, 0.78f), false, 0, true);
                xi += 8 + t2.rectTransform.sizeDelta.x;
            }
            xi += 13f;
            rt.rectTransform.sizeDelta = new Vector2(xi, h);
            MenuNowe.Klik(rt, klik).jasnosc = on ? 1.06f : 1.30f;
            return xi;
        }

        /// <summary>Chip „Pobrane": liczy trasy z paczką na urządzeniu.</summary>
        private float ChipPobrane(RectTransform rzad, float x, float h, float f)
        {
            // Counts the entries in poz whose package state counts as downloaded. This count is
            // shown on the chip; clicking toggles tylkoPobrane.
            int n = 0;
            foreach (var q in poz)
            {
                long lb; float mb;
                if (Pobrana(StanPaczki(q.e, out lb, out mb))) n++;
            }
            return Chip(rzad, "Chip_pobrane", x, h, f, "POBRANE", n.ToString(),
                tylkoPobrane, null, "pobierz",
                () => { tylkoPobrane = !tylkoPobrane; rozw = ""; Odswiez(); });
        }

        /// <summary>
        /// Builds a dropdown button with an optional label, the value and a down arrow, and returns
        /// its rect with its fitted width. Clicking opens the dropdown named ktory, or closes it if
        /// it is already open, then refreshes.
        /// </summary>
        private RectTransform GuzikRozw(RectTransform rzad, string nazwa, float x,
            float h, float f, string etykieta, string wartosc, bool wartoscWlasna, string ktory)
        {
            var g = MenuNowe.Prost(rzad, "Rozw_" + nazwa, x, 0, 40, h, RozwTlo, true);
            MenuNowe.Obwodka(g.transform, MenuNowe.Ramka);
            float xi = 14f;
            // An empty label is skipped, which leaves only the value. TelPoz uses this to drop the
            // SORTUJ label.
            if (etykieta.Length > 0)
            {
                var t1 = NapisW(g.transform, "U", etykieta, xi, h, f, MenuNowe.Podpis, true, 6, false);
                xi += t1.rectTransform.sizeDelta.x + 9;
            }
            var t2 = NapisW(g.transform, "W", wartosc, xi, h, f, MenuNowe.Tekst, true, 6, wartoscWlasna);
            xi += t2.rectTransform.sizeDelta.x + 9 + 4;
            MenuNowe.Znak(g.transform, "dol", xi, (h - 14) * 0.5f - 1, 14, MenuNowe.Lim, 3.0f);
            xi += 28f;
            g.rectTransform.sizeDelta = new Vector2(xi, h);
            MenuNowe.Klik(g, () => { rozw = (rozw == ktory) ? "" : ktory; Odswiez(); }).jasnosc = 1.3f;
            return g.rectTransform;
        }

        /// <summary>Wiersz chipów sterówki: „Wszystkie" + po jednym chipie na rodzaj
        /// obecny na liście, chip Pobrane na końcu (U.chipyPobrane); rząd cyklu
        /// i sortowania z opcjonalnym chipem Pobrane (U.rzadPobrane).</summary>
        private void BudujChipy()
        {
            var u = U;
            // Each row is cleared and rebuilt from scratch on every call, so chip counts and
            // active states follow poz and the current filters.
            if (wybChipy != null)
            {
                Wyczysc(wybChipy);
                float x = 0, h = u.chipy.height, f = u.chipF;
                // Each chip's width plus an 8-unit gap moves x forward. Choosing a chip also
                // clears rozw, so any open dropdown closes.
                x += Chip(wybChipy, "Chip_wszystkie", x, h, f, "WSZYSTKIE", poz.Count.ToString(),
                    rodzajW < 0, null, null, () => { rodzajW = -1; rozw = ""; Odswiez(); }) + 8;
                for (int g = 0; g < 4; g++)
                {
                    int ile = 0; foreach (var p in poz) if ((int)p.rodzaj == g) ile++;
                    if (ile == 0) continue;  // chip tylko dla rodzajów, które są
                    var r = (RodzajTrasy)g;
                    // nr copies the loop variable: a lambda inside a for loop would otherwise
                    // capture the single shared g and see its final value.
                    int nr = g;
                    x += Chip(wybChipy, "Chip_" + r.ToString().ToLowerInvariant(), x, h, f,
                        NazwaChipu(r), ile.ToString(), rodzajW == g,
                        KolorRodzaju(r), null,
                        () => { rodzajW = nr; rozw = ""; Odswiez(); }) + 8;
                }
                if (u.chipyPobrane) x += ChipPobrane(wybChipy, x, h, f) + 8;
                // Subtracting the last 8 removes the gap after the final chip before the row is
                // sized.
                ZakonczRzad(wybChipy, x - 8);
            }
            if (wybRzad != null)
            {
                Wyczysc(wybRzad);
                float x = 0, h = u.rzad.height, f = u.rzadF;
                guzikCykl = GuzikRozw(wybRzad, "Cykl", x, h, f, "CYKL",
                    cykl.Length > 0 ? cykl.ToUpperInvariant() : "WSZYSTKIE",
                    false, "cykl");
                x += guzikCykl.sizeDelta.x + 8;
                guzikSort = GuzikRozw(wybRzad, "Sort", x, h, f,
                    u.bezSortuj ? "" : "SORTUJ",
                    TrasyMapaLogika.NazwaSortuWyboru(sortW), false, "sort");
                x += guzikSort.sizeDelta.x + 8;
                // The Pobrane chip appears here only in the phone formats, where rzadPobrane is
                // set. In the other formats it is added to the first row through chipyPobrane.
                if (u.rzadPobrane) x += ChipPobrane(wybRzad, x, h, f) + 8;
                ZakonczRzad(wybRzad, x - 8);
            }
        }
    }
}
