/*
 * Builds the full-screen map of all routes and rebuilds it from scratch on each call to Build.
 * Build first destroys the previous canvas and clears every cached reference. It then measures the
 * canvas and safe area, picks a layout from the usable size and hides the underlying route panel
 * through a CanvasGroup. Next it hands off to one of four layout builders, which place the title,
 * close button, filter chips, search, counter, list, map panel, legend, bar and sheet inside a
 * safe-area frame. Pins and list rows are then filled and the list scroll offset is restored. The
 * chip row measures its own width to decide chip order and whether it becomes a horizontal
 * scroller.
 */
using System.Collections.Generic;
using GarvoRia.Core;
using GarvoRia.Events;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GarvoRia
{
    /// Pełny ekran wszystkich tras na mapie. Na czas jego otwarcia panel menu tras
    /// pod spodem jest ukryty. Układ zależy od proporcji ekranu, nie od platformy:
    /// komputer, tablet poziom, telefon poziom albo pion (GarvoRia.Core.UkladMenuTras).
    public partial class TrasyMapa : MonoBehaviour
    {
        private void Build()
        {
            // Keeps the list's vertical scroll offset from before the rebuild. The -1 value means
            // there is nothing to restore, because the later check only restores non-negative
            // offsets.
            float staraPozycja = lista != null && listaTresc != null ? listaTresc.anchoredPosition.y : -1f;
            if (canvas != null)
            {
                // The whole old hierarchy goes with the canvas. The collections and references
                // below are cleared so that nothing points at destroyed objects once the new
                // layout is built.
                Destroy(canvas.gameObject);
            }
            wiersze.Clear();
            chipy.Clear();
            piny.Clear();
            etykiety.Clear();
            zajeteStale.Clear();
            karta = null;
            pasekCta = null;
            pasekRt = null;
            arkuszRt = null;
            chipyScroll = null;
            licznik = null;
            pusto = null;
            mapa = null;
            btnPrzybliz = btnOddal = btnCala = null;
            stanPrzyciskow = -1;
            obwodka = puls = null;
            etStrona = null;
            pasekLogoBox = null;
            pasekLogo = null;
            chipCykl = chipSort = null;
            rozwTlo = null;
            rozwRt = null;
            rozwCo = 0;

            canvas = EventUi.MakeCanvas("TrasyMapaCanvas", Sort, transform);
            builtW = Screen.width;
            builtH = Screen.height;
            builtSafe = UiCzytelnosc.SafeArea;
            // Layout works in canvas units, so pixel sizes and insets are divided by the
            // readability scale. For example, a 1920x1080 canvas at scale 1 with a 44-unit left
            // inset and no other insets gives aw 1876 and ah 1080.
            float skala = EventUi.Readable(canvas);
            Vector2 rozmiar = EventUi.CanvasSize() / skala;
            Vector4 wciecia = EventUi.SafeInsets() / skala;
            aw = rozmiar.x - wciecia.x - wciecia.z;
            ah = rozmiar.y - wciecia.y - wciecia.w;
            // The w component is subtracted from the height, and the frame offset treats it as the
            // bottom inset; it is kept separately here.
            dolnyZapas = wciecia.w;
            dotyk = UiCzytelnosc.Mobile;
            uklad = TrasyMapaLogika.Uklad(aw, ah, dotyk);
            // Touch metrics apply on any touch device and also on both phone layouts, even without
            // touch. Every other case uses desktop metrics.
            R = dotyk || uklad == UkladMenuTras.TelefonPion || uklad == UkladMenuTras.TelefonPoziom ? RDotyk : RKomp;
            krotki = uklad == UkladMenuTras.TelefonPion || uklad == UkladMenuTras.TelefonPoziom;

            // The panel's original CanvasGroup values are captured only on the first build, adding
            // a CanvasGroup if the panel has none. This stops later rebuilds from recording the
            // already hidden state as the original.
            if (staryPanel == null && br != null)
            {
                staryPanel = br.GetComponent<CanvasGroup>();
                if (staryPanel == null)
                {
                    staryPanel = br.gameObject.AddComponent<CanvasGroup>();
                }
                staryAlfa = staryPanel.alpha;
                staryRay = staryPanel.blocksRaycasts;
                staryInter = staryPanel.interactable;
            }
            // Hiding is repeated on every build: invisible, not blocking raycasts and not
            // interactable.
            if (staryPanel != null)
            {
                staryPanel.alpha = 0f;
                staryPanel.blocksRaycasts = false;
                staryPanel.interactable = false;
            }

            // Full-screen scrim at 93% opacity of the navy colour. A Button with no visual
            // transition is added to it, and no click listener is attached here.
            EventUi.Fill(canvas.transform, "Scrim", new Color(HudSkin.Navy.r, HudSkin.Navy.g, HudSkin.Navy.b, 0.93f), true)
                .gameObject.AddComponent<Button>().transition = Selectable.Transition.None;
            frame = EventUi.Rect("Frame", canvas.transform);
            // Centres the frame in the safe region. With a left inset of 44 and a right inset of 0
            // the x offset is +22, so the frame of width aw sits exactly between the insets.
            EventUi.Place(frame, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2((wciecia.x - wciecia.z) * 0.5f, (wciecia.w - wciecia.y) * 0.5f), new Vector2(aw, ah));

            switch (uklad)
            {
                case UkladMenuTras.Komputer:
                    BudujKomputer();
                    break;
                case UkladMenuTras.TabletPoziom:
                    BudujTabletPoziom();
                    break;
                case UkladMenuTras.TelefonPoziom:
                    BudujTelefonPoziom();
                    break;
                // TelefonPion and any other layout value fall through to the portrait builder.
                default:
                    BudujPion();
                    break;
            }

            ZbudujPiny();
            ZbudujListe();
            PoZmianieListy(true);
            // The old scroll offset is restored only when no route is selected (wybrana < 0). The
            // listaOdGory flag overrides it with the top of the list and is cleared, so it acts
            // only on one build.
            if (staraPozycja >= 0f && listaTresc != null && wybrana < 0)
            {
                listaTresc.anchoredPosition = new Vector2(0f, staraPozycja);
            }
            if (listaOdGory && listaTresc != null)
            {
                listaTresc.anchoredPosition = Vector2.zero;
            }
            listaOdGory = false;
            // The sheet is reopened only if it was open before and the current card is
            // collapsible.
            UstawArkusz(arkusz && karta != null && karta.zwijany);
        }

        private void BudujKomputer()
        {
            // Wide screens of 1800 units or more get a 96-unit margin, and tall ones of 1000 or
            // more get more top space.
            float margines = aw >= 1800f ? 96f : 48f;
            float gora = ah >= 1000f ? 56f : 34f;
            Tytul(margines, gora, 56f, "wszystkie trasy na mapie · filtruj rodzaj albo wpisz nazwę", 15f);
            PrzyciskZamknij(margines, gora + 12f, 170f, 56f, 14f);
            float chipyY = gora + 122f;
            Chipy(margines, chipyY, aw - 2f * margines, false);
            float polaY = chipyY + R.chipH + 26f;
            float polaH = ah - polaY - (ah >= 1000f ? 60f : 34f);
            // The list takes 31.25% of the width, clamped to 500–640. A width of 1920 gives 600,
            // and a width of 1280 gives 400, which is raised to 500.
            float listaW = Mathf.Clamp(Mathf.Round(aw * 0.3125f), 500f, 640f);
            Szukaj(margines, polaY, listaW);
            Licznik(margines, polaY + R.szukH + 10f, listaW);
            float listaY = polaY + R.szukH + 10f + 22f;
            Lista(margines, listaY, listaW, polaY + polaH - listaY, 1);
            float mapaX = margines + listaW + 32f;
            float mapaW = aw - mapaX - margines;
            RectTransform panel = Panel("PanelMapy", mapaX, polaY, mapaW, polaH);
            // The map leaves room on its right for the 284-unit card, its 18-unit edge margin and
            // a 28-unit gap.
            Mapa(panel, 14f, 12f, mapaW - 284f - 18f - 28f, polaH - 12f - 46f);
            Legenda(panel, 26f, polaH - 32f, false);
            // The card is pinned to the right side of the map panel at full panel height minus 18
            // units top and bottom. maxH holds that same height.
            karta = NowyBlok(panel, "Karta", 284f, false, false);
            EventUi.TopLeft(karta.rt, mapaW - 18f - 284f, 18f, 284f, polaH - 36f);
            karta.maxH = polaH - 36f;
        }

        private void BudujTabletPoziom()
        {
            // Screens under 900 units tall drop the subtitle and tighten the vertical spacing.
            bool niski = ah < 900f;
            float margines = dotyk ? 44f : 40f;
            float gora = niski ? 22f : 34f;
            float tytulH = dotyk ? (niski ? 36f : 44f) : 40f;
            Tytul(margines, gora, tytulH, niski ? null : "wszystkie trasy na mapie · filtruj rodzaj albo wpisz nazwę", dotyk ? 16f : 14f);
            PrzyciskZamknij(margines, gora, dotyk ? 190f : 160f, dotyk ? 58f : 48f, dotyk ? 15f : 13f);
            float chipyY = gora + tytulH + (niski ? 20f : 48f);
            Chipy(margines, chipyY, aw - 2f * margines, true);
            float polaY = chipyY + R.chipH + 18f;
            float polaH = ah - polaY - 26f;
            // The list takes 34.5% of the width, clamped to 380–560; a width of 1200 gives 414.
            float listaW = Mathf.Clamp(Mathf.Round(aw * 0.345f), 380f, 560f);
            Szukaj(margines, polaY, listaW);
            Licznik(margines, polaY + R.szukH + 8f, listaW);
            float listaY = polaY + R.szukH + 8f + 24f;
            Lista(margines, listaY, listaW, polaY + polaH - listaY, 1);
            float mapaX = margines + listaW + 24f;
            float mapaW = aw - mapaX - margines;
            RectTransform panel = Panel("PanelMapy", mapaX, polaY, mapaW, polaH);
            float pasekH = dotyk ? 150f : 118f;
            Mapa(panel, 10f, 8f, mapaW - 20f, polaH - pasekH - 16f);
            Legenda(panel, 16f, polaH - pasekH - 14f, true);
            // The bar is docked to the bottom of the map panel, and the map and legend stop above
            // it. The sheet is sized to cover the whole panel.
            Pasek(panel, 0f, polaH - pasekH, mapaW, pasekH, 0f, dotyk ? 232f : 176f, dotyk ? 250f : 190f, 2);
            Arkusz(panel, 0f, 0f, mapaW, polaH, false, true, dotyk ? 300f : 260f);
        }

        private void BudujTelefonPoziom()
        {
            // Chip metrics are reduced on R before Chipy and PrzyciskZamknij run, so the chip row
            // and the close button share the 52-unit height.
            R.chipPad = 14f;
            R.chipGap = 8f;
            R.chipH = 52f;
            // Chips share the top row with the close button. Their width excludes both 14-unit
            // margins, the 152-unit button and a 12-unit gap.
            Chipy(14f, 12f, aw - 28f - 152f - 12f, true);
            PrzyciskZamknij(14f, 12f, 152f, R.chipH, 14f);
            float polaY = 12f + R.chipH + 14f;
            float polaH = ah - polaY - 10f;
            float listaW = Mathf.Clamp(Mathf.Round(aw * 0.42f), 400f, 520f);
            Szukaj(14f, polaY, listaW);
            float listaY = polaY + R.szukH + 8f;
            Lista(14f, listaY, listaW, polaY + polaH - listaY, 1);
            float mapaX = 14f + listaW + 16f;
            float mapaW = aw - mapaX - 14f;
            RectTransform panel = Panel("PanelMapy", mapaX, polaY, mapaW, polaH);
            Mapa(panel, 6f, 4f, mapaW - 12f, polaH - 112f - 8f);
            Pasek(panel, 0f, polaH - 112f, mapaW, 112f, 0f, 138f, 160f, 1);
            // The sheet width is 40% of the map, capped at 250.
            Arkusz(panel, 0f, 0f, mapaW, polaH, true, true, Mathf.Min(250f, mapaW * 0.4f));
        }

        private void BudujPion()
        {
            // Portrait stacks the elements top to bottom: close button, search, chips, full-width
            // map, counter, list and a bottom bar. Widths under 760 count as narrow.
            bool waski = aw < 760f;
            float margines = waski ? 20f : 36f;
            float zamknijH = waski ? 52f : 58f;
            Tytul(margines, 10f + (waski ? 8f : 4f), waski ? 28f : 40f, null, 0f);
            PrzyciskZamknij(margines, 10f, waski ? 168f : 190f, zamknijH, 14f);
            float szukajY = 10f + zamknijH + 12f;
            Szukaj(margines, szukajY, aw - 2f * margines);
            float chipyY = szukajY + R.szukH + 12f;
            // Only the left margin is subtracted, so the chip row runs to the right edge of the
            // frame.
            Chipy(margines, chipyY, aw - margines, true);
            float mapaY = chipyY + R.chipH + 12f;
            // The map height is 34% of ah, clamped to 300 and then 430 (narrow) or 560. For
            // example, ah 1600 gives 544, which is cut to 430 when narrow.
            float mapaH = Mathf.Clamp(Mathf.Round(ah * 0.34f), 300f, waski ? 430f : 560f);
            RectTransform panel = Panel("PanelMapy", 0f, mapaY, aw, mapaH);
            Mapa(panel, 8f, 6f, aw - 16f, mapaH - 12f);
            if (!waski)
            {
                Legenda(panel, 16f, mapaH - 14f, true);
            }
            float pasekH = waski ? 136f : 150f;
            float licznikY = mapaY + mapaH + 10f;
            Licznik(margines, licznikY, aw - 2f * margines);
            // The list fills the space between the counter and the bottom bar. It uses two columns
            // when the width is at least 1000.
            Lista(margines - 8f, licznikY + 24f, aw - 2f * (margines - 8f), ah - (licznikY + 24f) - pasekH - 8f, aw >= 1000f ? 2 : 1);
            Pasek(frame, 0f, ah - pasekH, aw, pasekH, margines - 14f, waski ? 130f : 200f, waski ? 160f : 230f, 2);
            // Here the bar and the sheet hang on the frame rather than the map panel. A narrow
            // screen passes false and a width of 0 for the sheet.
            Arkusz(frame, 0f, 0f, aw, ah - 60f, false, !waski, waski ? 0f : 300f);
        }

        /// <summary>
        /// The title width is at least 200 or 60% of aw. A null or empty subtitle leaves only the
        /// title.
        /// </summary>
        private void Tytul(float x, float y, float size, string pod, float podSize)
        {
            EventUi.TopLeft(EventUi.Text(frame, "Tytul", "WYBIERZ TRASĘ", size, HudSkin.TextHi, UiRuntimeFonts.Display, TextAlignmentOptions.TopLeft, false).rectTransform,
                x, y, Mathf.Max(200f, aw * 0.6f), size + 8f);
            if (string.IsNullOrEmpty(pod))
            {
                return;
            }
            float podY = y + size + 14f;
            Color[] kolory = { HudSkin.Blue, HudSkin.Lime, Color.white, HudSkin.Red };
            // Four 14-unit coloured dashes are drawn 17 units apart, vertically centred on the
            // subtitle line. The subtitle starts 84 units in and leaves 260 units free on the
            // right.
            for (int i = 0; i < 4; i++)
            {
                EventUi.TopLeft(EventUi.Card(frame, "Kreska" + i, kolory[i], 24f, false).rectTransform,
                    x + i * 17f, podY + podSize * 0.5f - 1f, 14f, 5f);
            }
            EventUi.TopLeft(EventUi.Text(frame, "Podtytul", pod, podSize, HudSkin.Muted, UiRuntimeFonts.Body, TextAlignmentOptions.TopLeft, false).rectTransform,
                x + 84f, podY, aw - x - 84f - 260f, podSize + 8f);
        }

        private void PrzyciskZamknij(float margines, float y, float w, float h, float size)
        {
            TMP_Text napis;
            Button przycisk = EventUi.Button(frame, "Zamknij", "ZAMKNIJ", EventUi.BtnStyle.Ghost, Zamknij, out napis, size, 12f);
            // Anchored to the top-right corner: margines is the distance from the right edge and y
            // the distance down from the top.
            EventUi.Place((RectTransform)przycisk.transform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-margines, -y), new Vector2(w, h));
        }

        private void Chipy(float x, float y, float w, bool suwak)
        {
            RectTransform filtry = EventUi.Rect("Filtry", frame);
            EventUi.TopLeft(filtry, x, y, w, R.chipH);
            RectTransform tresc = EventUi.Rect("Tresc", filtry);
            tresc.anchorMin = tresc.anchorMax = tresc.pivot = new Vector2(0f, 1f);
            tresc.anchoredPosition = Vector2.zero;

            List<Chip> zwykle = new List<Chip>();
            float szerZwyklych = 0f;
            // Filter -1 is the "all" chip and is always added. Kinds 0–3 get a chip only when they
            // have at least one route. Each chip's width plus one gap is added to the running
            // total.
            for (int rodzaj = -1; rodzaj <= 3; rodzaj++)
            {
                int ile = Ile(rodzaj);
                if (rodzaj < 0 || ile != 0)
                {
                    Chip chip = NowyChip(tresc, rodzaj, rodzaj < 0 ? "WSZYSTKIE" : TrasyMapaLogika.NazwaFiltra((RodzajTrasy)rodzaj), ile);
                    zwykle.Add(chip);
                    szerZwyklych += chip.rt.sizeDelta.x + R.chipGap;
                }
            }

            bool saCykle = TrasyMapaLogika.Cykle(CykleTras()).Count > 0;
            bool cyklOn = cyklFiltr.Length > 0;
            bool sortOn = SortTeraz != default(SortTras);
            float szerList = 0f;
            ChipyListy(tresc, saCykle, cyklOn, sortOn, false, ref szerList);
            // The regular total already includes a trailing gap, and so may szerList, so one gap
            // is added between the groups and one removed. For example, 600 + 10 + 300 − 10 = 900
            // fits a width of 900, with 0.5 units allowed for rounding.
            bool mieszcza = szerZwyklych + R.chipGap + szerList - R.chipGap <= w + 0.5f;
            if (!mieszcza)
            {
                // When the row does not fit, the cycle and sort chips are built again in compact
                // form.
                ChipyListy(tresc, saCykle, cyklOn, sortOn, true, ref szerList);
            }

            float cx = 0f;
            // In compact mode the cycle and sort chips go first, on the left, followed by the
            // regular chips. When everything fits they go last, after an extra gap. This relies on
            // chipSort having been set by ChipyListy.
            if (!mieszcza)
            {
                if (chipCykl != null)
                {
                    PolozChip(chipCykl.rt, ref cx);
                }
                PolozChip(chipSort.rt, ref cx);
                cx += R.chipGap;
            }
            foreach (Chip chip in zwykle)
            {
                PolozChip(chip.rt, ref cx);
            }
            if (mieszcza)
            {
                cx += R.chipGap;
                if (chipCykl != null)
                {
                    PolozChip(chipCykl.rt, ref cx);
                }
                PolozChip(chipSort.rt, ref cx);
            }

            // Removes the trailing gap; Max keeps the width at zero when no chip was placed.
            float szer = Mathf.Max(0f, cx - R.chipGap);
            tresc.sizeDelta = new Vector2(szer, R.chipH);
            // The row scrolls when the caller asks for it or when the content overflows. The
            // nearly transparent Image gives the viewport a graphic to receive pointer input, and
            // RectMask2D clips the chips.
            if (suwak || szer > w + 0.5f)
            {
                filtry.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.001f);
                filtry.gameObject.AddComponent<RectMask2D>();
                chipyScroll = filtry.gameObject.AddComponent<ScrollRect>();
                chipyScroll.viewport = filtry;
                chipyScroll.content = tresc;
                chipyScroll.horizontal = true;
                chipyScroll.vertical = false;
                chipyScroll.movementType = ScrollRect.MovementType.Clamped;
                foreach (Chip chip in zwykle)
                {
                    // Only a specific filter is scrolled into view; the "all" chip (filter -1)
                    // never is.
                    if (chip.filtr == filtr && filtr >= 0)
                    {
                        PokazWPasku(chip.rt);
                    }
                }
            }
        }

        /// <summary>
        /// Scrolls the chip row just enough to show rt, and does nothing without a scroller or
        /// before the viewport has a width.
        /// </summary>
        private void PokazWPasku(RectTransform rt)
        {
            if (chipyScroll == null || rt == null)
            {
                return;
            }
            float widok = ((RectTransform)chipyScroll.transform).rect.width;
            float szerTresci = chipyScroll.content.sizeDelta.x;
            if (widok <= 0f)
            {
                return;
            }
            float przesuniecie = -chipyScroll.content.anchoredPosition.x;
            float lewy = rt.anchoredPosition.x;
            float prawy = lewy + rt.sizeDelta.x;
            // Aligns the chip's left edge if it lies before the visible range, or its right edge
            // if it lies past it. For example, with a 400-wide view at offset 0, a chip from 450
            // to 570 gives offset 170.
            if (lewy < przesuniecie)
            {
                przesuniecie = lewy;
            }
            else if (prawy > przesuniecie + widok)
            {
                przesuniecie = prawy - widok;
            }
            // The offset is clamped to 0 through content minus view, so a row narrower than its
            // view stays at 0.
            chipyScroll.content.anchoredPosition = new Vector2(-Mathf.Clamp(przesuniecie, 0f, Mathf.Max(0f, szerTresci - widok)), 0f);
        }

        /// <summary>
        /// Only when controller navigation is active, selecting a chip scrolls the row to show it.
        /// </summary>
        private void RamkaPilotaWPasku(RectTransform rt)
        {
            if (!NawigacjaPilotem.Aktywna)
            {
                return;
            }
            EventTrigger wyzwalacz = rt.gameObject.AddComponent<EventTrigger>();
            EventTrigger.Entry wpis = new EventTrigger.Entry { eventID = EventTriggerType.Select };
            wpis.callback.AddListener(_ => PokazWPasku(rt));
            wyzwalacz.triggers.Add(wpis);
        }

        private ChipLista NowyChipListy(RectTransform rodzic, string nazwa, string etykieta, string wybor, bool aktywny, bool zwarty, UnityAction klik)
        {
            ChipLista chip = new ChipLista();
            chip.rt = EventUi.Rect(nazwa, rodzic);
            chip.tlo = chip.rt.gameObject.AddComponent<UiSlantRect>();
            chip.tlo.skewDeg = 12f;
            chip.tlo.maxSkew = 14f;
            chip.tlo.color = aktywny ? HudSkin.Lime : HudSkin.Navy3;
            chip.tlo.raycastTarget = true;
            Button przycisk = chip.rt.gameObject.AddComponent<Button>();
            przycisk.targetGraphic = chip.tlo;
            przycisk.transition = Selectable.Transition.None;
            przycisk.onClick.AddListener(klik);
            chip.fx = chip.rt.gameObject.AddComponent<UiButtonFx>();
            chip.fx.tint = chip.tlo;
            chip.fx.hoverScale = 1.02f;
            chip.fx.RebaseTint();

            Color kolor = aktywny ? HudSkin.Ink : HudSkin.Text2;
            // Compact chips show only the chosen value when active, or only the label otherwise.
            // Full chips show "label:  value", and the value is greyed through TMP rich text when
            // inactive.
            string tekst = zwarty
                ? (aktywny ? wybor : etykieta)
                : (aktywny ? etykieta + ":  " + wybor : etykieta + ":  <color=#8B97B4>" + wybor + "</color>");
            TMP_Text napis = EventUi.Text(chip.rt, "T", tekst, R.chipF, kolor, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.Left, false);
            napis.characterSpacing = 1f;
            // The text width is measured against a 2000-unit limit, so it comes out as one
            // unwrapped line.
            float szerTekstu = napis.GetPreferredValues(tekst, 2000f, R.chipH).x;
            EventUi.Place(napis.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(R.chipPad, 0f), new Vector2(szerTekstu + 4f, R.chipH));

            // Two 2-unit bars rotated ±45° around srodek form a chevron just after the text.
            float ramie = R.chipF * 0.62f;
            float srodek = R.chipPad + szerTekstu + R.chipF * 1.1f;
            for (int i = 0; i < 2; i++)
            {
                RectTransform kreska = EventUi.Fill(chip.rt, "Strzalka" + i, kolor, false).rectTransform;
                EventUi.Place(kreska, new Vector2(0f, 0.5f), new Vector2(0.5f, 0.5f),
                    new Vector2(srodek + (i == 0 ? -1f : 1f) * ramie * 0.34f, -1f), new Vector2(ramie, 2f));
                kreska.localRotation = Quaternion.Euler(0f, 0f, i == 0 ? -45f : 45f);
            }
            // The chip width runs to the end of the chevron plus 0.8 of the padding. For example,
            // chipF 16, pad 14 and text 100 give ceil(131.6 + 9.92 + 11.2) = 153.
            chip.rt.sizeDelta = new Vector2(Mathf.Ceil(srodek + ramie + R.chipPad * 0.8f), R.chipH);
            RamkaPilotaWPasku(chip.rt);
            return chip;
        }

        private void ZamknijListe()
        {
            // Each destroy is guarded by a null check, so with nothing open only the fields are
            // reset. rozwCo returns to 0 either way.
            if (rozwTlo != null)
            {
                Destroy(rozwTlo);
            }
            if (rozwRt != null)
            {
                Destroy(rozwRt.gameObject);
            }
            rozwTlo = null;
            rozwRt = null;
            rozwCo = 0;
        }
    }
}
