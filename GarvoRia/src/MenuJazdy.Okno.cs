/*
 * Builds the drive menu's pop-up window and the pieces inside it, all with MenuNowe helpers: the
 * route elevation profile panel, selectable tiles, wrapping chips, window titles and notes.
 * BudujOkno creates the panel, dispatches on the okno string to one window builder, then sizes the
 * panel from the shared field oknoDol. BudujOkno resets oknoDol to zero, and the tile, chip, title
 * and note helpers raise it to the lowest edge they draw, so the window height follows its
 * content. Tile and chip callbacks change selection state and then call PickStart or Odswiez,
 * which rebuilds the menu.
 */
#nullable disable warnings
using System;
using System.Collections.Generic;
using GarvoRia.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    public partial class MenuJazdy : MonoBehaviour
    {
        /// <summary>
        /// Draws the route profile panel: header, subtitle with the elevation difference, a clipped
        /// graph with segment bands, the elevation curve, an optional start marker and five km
        /// labels under the graph. The graph height is ph minus 82, but at least 60, so the default
        /// ph of 212 gives 130.
        /// </summary>
        void BudujProfil(RectTransform rodzic, float px, float py, float pw, float ph = 212f)
        {
            bool tel = Tel;
            RectTransform pro = MenuNowe.Prost(rodzic, "Profil", px, py, pw, ph, MenuNowe.Panel).rectTransform;
            MenuNowe.Napis(pro, "N", "PROFIL TRASY", 19f, PionOdstep, 150f, 24f, tel ? 16f : 15f, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Left);

            float[] f = wpis.elevation;
            // The profile needs at least two samples. With null or a single sample, the
            // placeholder subtitle is shown and the curve is skipped.
            bool dane = f != null && f.Length > 1;
            float min = 0f, max = 0f;
            if (dane)
            {
                min = float.MaxValue;
                max = float.MinValue;
                // Linear scan for the range. For example, samples 120, 95 and 180 give min 95 and
                // max 180, so the subtitle reads "różnica wysokości 85 m".
                foreach (float v in f) { if (v < min) min = v; if (v > max) max = v; }
            }
            // Start picking on the profile needs both flags. It makes the graph image clickable
            // (last Prost argument) and adds the marker and click handler further down.
            bool tryb = StartShown && StartOk;
            string sub = !dane
                ? "profil tej trasy pojawi się po pierwszym wczytaniu"
                : "różnica wysokości " + Mathf.RoundToInt(max - min) + " m" + (tryb ? " · kliknij profil, żeby ustawić start w tym miejscu" : "");
            // On a phone the subtitle built above is replaced by a version without the click hint.
            if (tel) sub = !dane ? "profil pojawi się po pierwszym wczytaniu" : "różnica wysokości " + Mathf.RoundToInt(max - min) + " m";
            MenuNowe.Napis(pro, "O", sub, 172f, 13f, pw - 192f, 22f, tel ? 15f : 13.5f, MenuNowe.Jasny, MenuNowe.Tekstowy, TextAlignmentOptions.Left);

            float x0 = 19f, gy = 44f, gw = pw - 38f, gh = Mathf.Max(60f, ph - 82f);
            Image gr = MenuNowe.Prost(pro, "Wykres", x0, gy, gw, gh, new Color(0.020f, 0.043f, 0.118f, 0.7f), tryb);
            // Clips the bands, their labels and the curve to the graph rectangle.
            gr.gameObject.AddComponent<RectMask2D>();
            // Route length in metres, floored at 1 so the metre-to-pixel divisions below can never
            // divide by zero.
            float d = Mathf.Max(1f, LenM());

            if (!st.SegsOff)
            {
                int u = 0;
                foreach (SegDto o in segs)
                {
                    // Metres map proportionally to x pixels, clamped to the graph. With d 20000
                    // and gw 500, a segment from 4000 to 6000 m spans x 100 to 150.
                    float lx = Mathf.Clamp01(o.start_m / d) * gw;
                    float rx = Mathf.Clamp01(o.end_m / d) * gw;
                    // Bands under one pixel wide, including those whose end lies before their
                    // start, are skipped and do not advance u.
                    if (rx - lx < 1f) continue;
                    MenuNowe.Prost(gr.transform, "Pas", lx, 0f, rx - lx, gh, new Color(1f, 0.54f, 0.12f, 0.22f));
                    string nm = SegName(o);
                    // The label x is held at least 120 px from the right edge, so its 116 px box
                    // stays inside. Consecutive drawn segments alternate between label rows at y 4
                    // and y 24.
                    Image pl = MenuNowe.Prost(gr.transform, "PasNazwa", Mathf.Min(lx + 4f, gw - 120f), 4f + (u % 2) * (24f - 4f), 116f, 18f, new Color(0.020f, 0.043f, 0.118f, 0.9f));
                    MenuNowe.Ikona(pl.transform, "segs", 4f, (18f - 12f) * 0.5f, 12f, MenuNowe.Odcinek);
                    TMP_Text nm2 = MenuNowe.Napis(pl.transform, "T", nm, 20f, 0f, 92f, 18f, 11.5f, new Color(1f, 0.78f, 0.5f), MenuNowe.Gruby, TextAlignmentOptions.Left);
                    nm2.gameObject.AddComponent<JezykBez>();
                    // The chip is shrunk to the text's preferred width, capped at 92, plus 26 for
                    // the icon and padding. A name measuring 60 px gives an 86 px chip.
                    pl.rectTransform.sizeDelta = new Vector2(Mathf.Min(92f, nm2.GetPreferredValues(nm, 300f, 18f).x) + 26f, 18f);
                    u++;
                }
            }

            if (dane)
            {
                // The curve starts 8 px below the graph top. With raycastTarget off it does not
                // take clicks that are meant for the graph image's start handler.
                ElevationGraphic w = MenuNowe.Pusty(gr.transform, "Wysokosc", 0f, 8f, gw, gh - 8f).gameObject.AddComponent<ElevationGraphic>();
                w.color = new Color(0.2f, 0.38f, 0.95f, 0.3f);
                w.ridgeColor = new Color(0.66f, 0.78f, 1f, 1f);
                w.ridge = 2.4f;
                w.minRangeM = 60f;
                w.raycastTarget = false;
                w.SetProfile(f);
            }
            if (tryb)
            {
                // The marker x uses the same metre-to-pixel mapping as the bands. The 56 px START
                // tag is centred on it but clamped to stay within the graph width.
                float lx0 = Mathf.Clamp01(stM / d) * gw;
                MenuNowe.Prost(gr.transform, "StartLinia", lx0 - 1.5f, 0f, 3f, gh, MenuNowe.Lim);
                RectTransform ok = MenuNowe.Prost(gr.transform, "StartTag", Mathf.Clamp(lx0 - 28f, 0f, gw - 56f), gh - 20f, 56f, 20f, MenuNowe.Lim).rectTransform;
                MenuNowe.Napis(ok, "T", "START", 0f, 0f, 56f, 20f, 11f, MenuNowe.Granat, MenuNowe.Tytul, TextAlignmentOptions.Center);
                // Only the x of the point reported by UiKlikPunkt is passed on to KlikStartu.
                gr.gameObject.AddComponent<UiKlikPunkt>().Klik = q => KlikStartu(q.x);
                gr.gameObject.AddComponent<MenuNoweHover>();
            }

            // Labels sit at 0, 25, 50, 75 and 100 % of the route length, 6 px below the graph. The
            // first and last are left and right aligned to the graph edges. The inner three 90 px
            // boxes are centred on their tick.
            for (int k = 0; k < 5; k++)
            {
                float t = k / 4f;
                TextAlignmentOptions ha = k == 0 ? TextAlignmentOptions.Left : k == 4 ? TextAlignmentOptions.Right : TextAlignmentOptions.Center;
                float w = 90f;
                float xs = k == 0 ? x0 : k == 4 ? x0 + gw - w : x0 + t * gw - w * 0.5f;
                MenuNowe.Napis(pro, "Km" + k, Km(t * d) + " km", xs, 44f + gh + 6f, w, 20f, tel ? 15f : 13f, MenuNowe.Jasny, MenuNowe.Tekstowy, ha);
            }
        }

        /// <summary>
        /// Creates a tile at (x, y) and returns an empty area grafikaH high at its top for the
        /// caller to draw into. on marks the tile as selected (lime fill and frame, Wybrane badge),
        /// and en enables clicking. Title and description go below the area.
        /// </summary>
        RectTransform KafelOkna(RectTransform okn, float x, float y, float w, float h, float grafikaH, bool on, bool en, string tytul, string opis, Action klik)
        {
            Image k = MenuNowe.Prost(okn, "Kafel", x, y, w, h, on ? MenuNowe.LimTlo : MenuNowe.Pole, true);
            Image[] ramka = MenuNowe.Obwodka(k.transform, on ? MenuNowe.Lim : MenuNowe.Ramka, 2f);
            RectTransform g = MenuNowe.Pusty(k.transform, "Grafika", PionOdstep, PionOdstep, w - 2f * PionOdstep, grafikaH);
            float ty = PionOdstep + grafikaH + 8f;
            if (Tel)
            {
                // On a phone, tiles narrower than 220 px get a wrapping title box 42 px high, and
                // the description starts 2 px below it.
                bool dwu = w < 220f;
                MenuNowe.Napis(k.transform, "T", tytul, 14f, ty, w - 28f, dwu ? 42f : 24f, 16f, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.TopLeft, dwu);
                float ce = ty + (dwu ? 44f : 26f);
                // The description fills the rest of the tile with an 8 px bottom margin, but is
                // never under 20 px high.
                if (!string.IsNullOrEmpty(opis)) MenuNowe.Napis(k.transform, "O", opis, 14f, ce, w - 28f, Mathf.Max(20f, h - ce - 8f), 15f, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.TopLeft, true);
            }
            else
            {
                MenuNowe.Napis(k.transform, "T", tytul, 14f, ty, w - 28f, 24f, 16f, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Left);
                if (!string.IsNullOrEmpty(opis)) MenuNowe.Napis(k.transform, "O", opis, 14f, ty + 26f, w - 28f, Mathf.Max(18f, h - ty - 32f), 13f, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.TopLeft, true);
            }
            if (on) MenuNowe.Wybrane(k.transform, 10f, -11f);
            // The click is wired only when the tile is enabled and has a callback. Otherwise a
            // null action is passed.
            MenuNoweHover hov = MenuNowe.Klik(k, en && klik != null ? () => klik() : (UnityEngine.Events.UnityAction)null);
            hov.jasnosc = 1.12f;
            if (!en)
            {
                hov.wylaczony = true;
                // Disabled tiles are dimmed through a CanvasGroup: a selected one stays at 0.75
                // alpha, any other drops to 0.42.
                k.gameObject.AddComponent<CanvasGroup>().alpha = on ? 0.75f : 0.42f;
            }
            else if (!on) hov.Zmiana = nad => MenuNowe.Kolor(ramka, nad ? MenuNowe.Lim : MenuNowe.Ramka);
            // The tile's bottom edge feeds oknoDol so BudujOkno can size the window.
            oknoDol = Mathf.Max(oknoDol, y + h);
            return g;
        }

        void Srodkowa(RectTransform graf, string ikona, Color c, float bok = 64f)
        {
            // The icon is centred from graf's sizeDelta, so graf must already have its final size.
            MenuNowe.Ikona(graf, ikona, (graf.sizeDelta.x - bok) * 0.5f, (graf.sizeDelta.y - bok) * 0.5f, bok, c);
        }

        /// <summary>Zawija plakietki w oknie. Zwraca Y pod ostatnim rzędem.</summary>
        float Plakietki(RectTransform okn, float x0, float y, float szer, List<(string, Action, bool)> lista)
        {
            float x = x0;
            foreach ((string p, Action a, bool tak) in lista)
            {
                Image k = MenuNowe.Prost(okn, "Plakietka", x, y, 100f, 30f, tak ? MenuNowe.LimTlo : MenuNowe.Pole, a != null);
                MenuNowe.Obwodka(k.transform, tak ? MenuNowe.Lim : MenuNowe.Ramka, 1.5f);
                MenuNowe.Prost(k.transform, "Pasek", 8f, (30f - 16f) * 0.5f, 3f, 16f, MenuNowe.Odcinek);
                TMP_Text t = MenuNowe.Napis(k.transform, "T", p, 18f, 0f, PodX, 30f, 13f, MenuNowe.Tekst, MenuNowe.Gruby, TextAlignmentOptions.Left);
                t.enableAutoSizing = false;
                t.gameObject.AddComponent<JezykBez>();
                // Chip width is the text's preferred width plus 30, capped at the row width szer.
                // The text box gets that width minus 26.
                float w = Mathf.Min(szer, t.GetPreferredValues(p, 600f, 30f).x + 30f);
                t.rectTransform.sizeDelta = new Vector2(w - 26f, 30f);
                // Wraps when the chip would overflow the row and is not the first in it. A chip
                // wider than the row therefore still sits alone on its own row. The chip, already
                // created at the old position, is moved 36 px down to x0. For example, with x0 22,
                // szer 400, x 350 and w 100, 450 exceeds 422, so it wraps.
                if (x + w > x0 + szer && x > x0) { x = x0; y += 30f + 6f; k.rectTransform.anchoredPosition = new Vector2(x, -y); }
                k.rectTransform.sizeDelta = new Vector2(w, 30f);
                // Chips without an action get no click handler, and Prost was told they are not
                // clickable.
                if (a != null) { Action ja = a; MenuNowe.Klik(k, () => ja()); }
                x += w + 8f;
            }
            oknoDol = Mathf.Max(oknoDol, y + 30f);
            // Returns the bottom of the last row.
            return y + 30f;
        }

        void BudujOkno()
        {
            Image o = MenuNowe.Prost(srodek, "Okno", OX, OY, OW, OH, MenuNowe.Panel, true);
            RectTransform t = o.rectTransform;
            // In the TelPoz format the panel becomes a clipping viewport, and content goes into a
            // top-left anchored child, Tresc, scrolled vertically with clamped movement.
            // Everything built below uses t, so it scrolls with it.
            if (fmt == FormatMenu.TelPoz)
            {
                o.gameObject.AddComponent<RectMask2D>();
                t = EventUi.Rect("Tresc", o.transform);
                t.anchorMin = t.anchorMax = t.pivot = new Vector2(0, 1);
                t.anchoredPosition = Vector2.zero;
                t.sizeDelta = new Vector2(OW, OH);
                ScrollRect sr = o.gameObject.AddComponent<ScrollRect>();
                sr.viewport = o.rectTransform;
                sr.content = t;
                sr.horizontal = false;
                sr.vertical = true;
                sr.movementType = ScrollRect.MovementType.Clamped;
                sr.scrollSensitivity = 40f;
            }
            // The top lime strip is attached to the panel itself, so it stays fixed while the
            // content scrolls.
            MenuNowe.Prost(o.rectTransform, "Gora", 0f, 0f, OW, 4f, MenuNowe.Lim);
            if (!Tel)
            {
                // GOTOWE clears okno and refreshes, which closes the window.
                MenuNowe.Guzik(t, "Zamknij", "GOTOWE", OW - 132f, 16f, 112f, 36f, MenuNowe.Oliwka, Color.white, PionOdstep, () => { okno = ""; Odswiez(); }, 8f);
            }
            else
            {
                MenuNowe.Guzik(t, "Zamknij", "GOTOWE", OW - 140f, 14f, 124f, 48f, MenuNowe.Oliwka, Color.white, 14f, () => { okno = ""; Odswiez(); }, 10f);
            }
            // Reset before the builder runs, so only the current window's content determines the
            // height.
            oknoDol = 0f;
            switch (okno)
            {
                case "start": OknoStartu(t); break;
                case "segs": OknoOdcinkow(t); break;
                // The training window always takes the full height OH, whatever its content
                // reached.
                case "trening": OknoTreningu(t); oknoDol = OH; break;
                case "bots": OknoBotow(t); break;
                case "solo": OknoSkupienia(t); break;
                // Any other okno value, unknown ones included, builds OknoKilku.
                default: OknoKilku(t); break;
            }
            // Panel height is the content bottom plus 20, clamped to 240..OH. With oknoDol 500 and
            // OH 700 it is 520.
            o.rectTransform.sizeDelta = new Vector2(OW, Mathf.Clamp(oknoDol + 20f, 240f, OH));
            if (fmt == FormatMenu.TelPoz)
            {
                // The scrolled content may be taller than the clamped panel. With oknoDol 900 and
                // OH 700, the panel is 700 and the content 920, leaving 220 px to scroll.
                t.sizeDelta = new Vector2(OW, Mathf.Max(oknoDol + 20f, o.rectTransform.sizeDelta.y));
            }
            oknoWys = o.rectTransform.sizeDelta.y;
        }

        int KolumnyOkna(int n, int maks = 2)
        {
            // On a phone with a window under 600 px wide, columns are capped at maks (2 by
            // default). Otherwise all n items share one row.
            return (Tel && OW < 600f) ? Mathf.Min(n, maks) : n;
        }

        /// <summary>
        /// Draws the window title and description and returns the y where the window content
        /// starts.
        /// </summary>
        float TytulOkna(RectTransform O, string tytul, string opis)
        {
            if (Tel)
            {
                MenuNowe.Napis(O, "Tytul", tytul, 18f, 14f, OW - 176f, 44f, 28f, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Left);
                TMP_Text pis = MenuNowe.Napis(O, "Opis", opis, 18f, 66f, OW - 36f, 66f, 15f, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.TopLeft, true);
                // The description height is measured on the text passed through Jezyk.T and capped
                // at 66. A measured 41.3 gives ceil 42 plus 2, so 44, and the content then starts
                // at 66 + 44 + PionOdstep.
                float hh = Mathf.Min(66f, Mathf.Ceil(pis.GetPreferredValues(Jezyk.T(opis), OW - 36f, 0f).y) + 2f);
                pis.rectTransform.sizeDelta = new Vector2(OW - 36f, hh);
                oknoDol = Mathf.Max(oknoDol, 66f + hh);
                return 66f + hh + PionOdstep;
            }
            // Off the phone the layout is fixed: the description box ends at 104, and content
            // starts at PodY.
            MenuNowe.Napis(O, "Tytul", tytul, 22f, 16f, OW - 180f, 40f, 30f, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Left);
            MenuNowe.Napis(O, "Opis", opis, 22f, 60f, OW - 44f, 44f, 15f, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.TopLeft, true);
            oknoDol = Mathf.Max(oknoDol, 104f);
            return PodY;
        }

        void UwagaOkna(RectTransform O, float y, string tekst, bool ostrzezenie = false)
        {
            // oknoDol is raised to y minus 8 even when there is no text, so the spacing callers
            // already added to y still counts towards the window height.
            oknoDol = Mathf.Max(oknoDol, y - 8f);
            if (string.IsNullOrEmpty(tekst)) return;
            if (Tel)
            {
                // On a phone the note box starts 300 px high and is then shrunk to its measured
                // height plus 4.
                TMP_Text t = MenuNowe.Napis(O, "Uwaga", tekst, 22f, y, OW - 44f, 300f, 15f, ostrzezenie ? Bursztyn : MenuNowe.Podpis, MenuNowe.Tekstowy, TextAlignmentOptions.TopLeft, true);
                float h = Mathf.Ceil(t.GetPreferredValues(Jezyk.T(tekst), OW - 44f, 0f).y) + 4f;
                t.rectTransform.sizeDelta = new Vector2(OW - 44f, h);
                oknoDol = Mathf.Max(oknoDol, y + h);
            }
            else
            {
                TMP_Text t = MenuNowe.Napis(O, "Uwaga", tekst, 22f, y, OW - 44f, Mathf.Max(22f, OH - y - 10f), 14f, ostrzezenie ? Bursztyn : MenuNowe.Podpis, MenuNowe.Tekstowy, TextAlignmentOptions.TopLeft, true);
                // Off the phone the box reaches down to 10 px above OH, and only its measured
                // height, limited to that space, is counted in oknoDol.
                float h = Mathf.Min(t.GetPreferredValues(tekst, OW - 44f, 0f).y, Mathf.Max(22f, OH - y - 10f));
                oknoDol = Mathf.Max(oknoDol, y + h);
            }
        }

        void OknoStartu(RectTransform O)
        {
            float y0 = TytulOkna(O, "SKĄD START", "Gra pamięta ostatnie miejsce na każdej trasie, na każdym urządzeniu.");
            // The touch wording for the map tile is used on phones and tablets.
            bool mapaTel = MenuNowe.Telefon || fmt == FormatMenu.Tablet;

            // Each entry holds title, subtitle, selected, the metre position marked on the tile's
            // map, and the click action.
            List<(string, string, bool, float, Action)> kafle = new List<(string, string, bool, float, Action)>();
            if (lastOk)
            {
                string sub = "Skończyłeś na km " + Km(lastM) + " (" + RideStart.DayLabel(lastAt) + ")";
                // The lap warning is added when lap timing and segments are both on and the last
                // position lies more than 0.5 m past segLapM.
                if (segLap && !st.SegsOff && lastM > segLapM + 0.5f) sub += ". Czas okrążenia liczy się tylko OD NOWA";
                kafle.Add(("KONTYNUUJ", sub, stMode == RideStartMode.Resume, lastM, () => PickStart(RideStartMode.Resume, lastM, "")));
            }
            // A custom start under 1 m is treated as selecting OD NOWA.
            kafle.Add(("OD NOWA", "Start na linii startu", stMode == RideStartMode.Fresh || (stMode == RideStartMode.Custom && stM < 1f), 0f, () => PickStart(RideStartMode.Fresh, 0f, "")));
            if (segs.Count > 0)
            {
                // The segment tile targets the chosen segment, else the next one after stM, else
                // the first. The map marker is floored at 0, while the action resolves the segment
                // again at click time and passes s.start_m minus 100 unfloored.
                SegDto ne = SegById(stSeg) ?? NextSeg(stM) ?? segs[0];
                kafle.Add(("PRZED ODCINKIEM", "Start 100 m przed odcinkiem", stMode == RideStartMode.Segment, Mathf.Max(0f, ne.start_m - 100f),
                    () => { SegDto s = SegById(stSeg) ?? NextSeg(stM) ?? segs[0]; PickStart(RideStartMode.Segment, s.start_m - 100f, s.id); }));
            }
            // The map-point tile is selected and marked only for a custom start at 1 m or more;
            // otherwise the marker value is -1. A click sets wskazuje and closes the window.
            // Without a custom start yet, it picks one at stM or half the route length; otherwise
            // it only refreshes.
            kafle.Add(("PUNKT NA MAPIE", mapaTel ? "Dotknij trasę albo profil" : "Wskażesz miejsce na mapie trasy",
                stMode == RideStartMode.Custom && stM >= 1f, stMode == RideStartMode.Custom && stM >= 1f ? stM : -1f,
                () => { wskazuje = true; okno = ""; if (stMode != RideStartMode.Custom || stM < 1f) { PickStart(RideStartMode.Custom, stM >= 1f ? stM : LenM() * 0.5f, ""); } else Odswiez(); }));

            // With four tiles on a narrow phone window this gives 2 columns and 2 rows; elsewhere
            // it gives 4 columns and 1 row.
            int n = kafle.Count, cols = KolumnyOkna(n), rows = (n + cols - 1) / cols;
            // Width after 22 px side margins and 14 px gaps is split evenly. With OW 900 and 4
            // columns each tile is (900 - 44 - 42) / 4 = 203.5.
            float w = (OW - 44f - (cols - 1) * 14f) / cols;
            float h = 262f, gr = Mathf.Min(150f, w - 2f * PionOdstep);
            // A wrapped grid shrinks the graphic to at most 132 px, and the tile height to that
            // plus PodY.
            if (cols < n) { gr = Mathf.Min(gr, 132f); h = gr + PodY; }
            for (int i = 0; i < n; i++)
            {
                (string p, string s, bool tak, float m, Action a) = kafle[i];
                RectTransform graf = KafelOkna(O, 22f + (i % cols) * (w + 14f), y0 + (i / cols) * (h + 14f), w, h, gr, tak, StartOk, p, s, a);
                // The map is centred in the tile's graphic area. Only the segment tile gets the
                // last flag set.
                MapaTrasy(graf, (graf.sizeDelta.x - gr) * 0.5f, 0f, gr, m, p == "PRZED ODCINKIEM");
            }
            y0 += rows * (h + 14f);

            // In segment mode, the chips list every segment with the km 100 m before it (floored
            // at 0) and select the current one. Otherwise a start km readout is shown.
            if (stMode == RideStartMode.Segment && StartOk && segs.Count > 0)
            {
                List<(string, Action, bool)> b2 = new List<(string, Action, bool)>();
                foreach (SegDto dd in segs) { SegDto s = dd; b2.Add((SegName(dd) + " · km " + Jezyk.Liczba(Mathf.Max(0f, dd.start_m - 100f) / 1000f, "0.0"), () => PickStart(RideStartMode.Segment, s.start_m - 100f, s.id), stSeg == dd.id)); }
                y0 = Plakietki(O, 22f, y0, OW - 44f, b2) + 10f;
            }
            else
            {
                MenuNowe.Napis(O, "StartP", "START", 22f, y0, 70f, 30f, 11.5f, MenuNowe.Podpis, MenuNowe.Tytul, TextAlignmentOptions.Left).characterSpacing = 3f;
                Image sw = MenuNowe.Prost(O, "StartW", 92f, y0, 170f, 30f, MenuNowe.Pole);
                MenuNowe.Obwodka(sw.transform, MenuNowe.Ramka, 1.5f);
                MenuNowe.Napis(sw.transform, "T", "km " + Km(StartOk ? stM : 0f) + " z " + Km(LenM()), 10f, 0f, 150f, 30f, 14f, MenuNowe.Tekst, MenuNowe.Gruby, TextAlignmentOptions.Left);
                y0 += 40f;
            }
            // When the start cannot be chosen, the note shows NPanel styled as a warning.
            UwagaOkna(O, y0, StartOk ? "Dystans liczy się od miejsca startu. Okrążenie wejdzie do rankingu po pełnej pętli przez linię startu." : NPanel, !StartOk);
        }

        void OknoOdcinkow(RectTransform O)
        {
            float y0 = TytulOkna(O, "ODCINKI NA CZAS", "Każdy podjazd i sprint liczy się sam. Przed odcinkiem odliczanie, w trakcie miejsce na żywo, na końcu czas i ranking.");
            // Two equal tiles side by side: the width is half of what remains after the margins
            // and one 14 px gap.
            float w = (OW - 44f - 14f) * 0.5f, h = 214f, gr = 126f;
            // Both tiles are enabled only when SegCdaOk holds. Each click just flips st.SegsOff
            // and rebuilds the menu.
            RectTransform xa = KafelOkna(O, 22f, y0, w, h, gr, !st.SegsOff, SegCdaOk, "WSZYSTKIE", "Liczą się same, bez klikania START", () => { st.SegsOff = false; Odswiez(); });
            MapaTrasy(xa, 0f, 0f, gr, -1f, true, false);
            // The mini profile fills the tile area to the right of the square map. Segment bands
            // are drawn only on the WSZYSTKIE tile.
            MiniProfil(xa, gr + PionOdstep, 0f, xa.sizeDelta.x - gr - PionOdstep, gr, true);
            RectTransform jj = KafelOkna(O, 22f + w + 14f, y0, w, h, gr, st.SegsOff, SegCdaOk, "BEZ ODCINKÓW", "Nic nie mierzymy, nic nie zasłania ekranu", () => { st.SegsOff = true; Odswiez(); });
            MapaTrasy(jj, 0f, 0f, gr, -1f, false, true);
            MiniProfil(jj, gr + PionOdstep, 0f, jj.sizeDelta.x - gr - PionOdstep, gr, false);
            y0 += h + 16f;

            if (segs.Count > 0)
            {
                MenuNowe.Napis(O, "OdcP", "ODCINKI TEJ TRASY", 22f, y0, 180f, 30f, 11.5f, MenuNowe.Podpis, MenuNowe.Tytul, TextAlignmentOptions.Left).characterSpacing = 3f;
                List<(string, Action, bool)> ls = new List<(string, Action, bool)>();
                // List chips have no action, so they are neither clickable nor selected. They
                // start at x 206, to the right of the heading.
                foreach (SegDto s in segs) ls.Add((SegName(s) + " · " + Jezyk.T(TypOdcinka(s) + " · " + Jezyk.Liczba(KmOdcinka(s), "0.0") + " km"), null, false));
                y0 = Plakietki(O, 206f, y0, OW - 228f, ls) + 10f;
            }

            SegmentsClient cl = SegmentsBootstrap.Client;
            // The rankings button appears only on a phone, when the segments screen and client
            // exist and the client reports a nonzero count for this route.
            if (Tel && SegmentsBootstrap.Screen != null && cl != null && cl.CountFor(RouteId()) != 0)
            {
                MenuNowe.Guzik(O, "Rankingi", "RANKINGI", 22f, y0, 160f, 48f, MenuNowe.Niebieski, Color.white, 14f, () =>
                {
                    SegmentsScreen s = SegmentsBootstrap.Screen;
                    // The screen and wpis are checked again when the button is clicked.
                    if (s != null && wpis != null) s.Open(RouteId(), TytulTrasy(wpis));
                }, 10f);
                y0 += 60f;
                oknoDol = Mathf.Max(oknoDol, y0 - PionOdstep);
            }

            // Note priority: the CdA warning first, then the text for a route with no segments,
            // then the segment count.
            string sub = !SegCdaOk ? "Z własnym CdA ta jazda i tak jest poza rankingami odcinków." :
                segs.Count == 0 ? (segLap ? "Na tej trasie liczy się okrążenie." : "Na tej trasie nie ma jeszcze odcinków na czas.") :
                "Odcinki na tej trasie: " + segs.Count + "." + (segLap ? " Liczy się też okrążenie." : "");
            UwagaOkna(O, y0, sub, !SegCdaOk);
        }

        void MiniProfil(RectTransform graf, float x, float y, float w, float h, bool odcinki)
        {
            // wpis may be null here, in which case only the frame and bands are drawn.
            float[] f = wpis != null ? wpis.elevation : null;
            // Nothing at all is drawn below 40 px width.
            if (w < 40f) return;
            Image gr = MenuNowe.Prost(graf, "MiniProfil", x, y, w, h, new Color(0.020f, 0.043f, 0.118f, 0.7f));
            gr.gameObject.AddComponent<RectMask2D>();
            float d = Mathf.Max(1f, LenM());
            if (odcinki)
            {
                foreach (SegDto o in segs)
                {
                    float lx = Mathf.Clamp01(o.start_m / d) * w;
                    float rx = Mathf.Clamp01(o.end_m / d) * w;
                    if (rx - lx >= 1f) MenuNowe.Prost(gr.transform, "Pas", lx, 0f, rx - lx, h, new Color(1f, 0.54f, 0.12f, 0.3f));
                }
            }
            // Segment bands are drawn even without elevation data. The curve needs at least two
            // samples.
            if (f == null || f.Length < 2) return;
            // The curve fills the lower 65 % of the box. With h 126 it starts at y 44.1 and is
            // 81.9 high.
            ElevationGraphic wyk = MenuNowe.Pusty(gr.transform, "Wysokosc", 0f, h * 0.35f, w, h * 0.65f).gameObject.AddComponent<ElevationGraphic>();
            wyk.color = new Color(0.2f, 0.38f, 0.95f, 0.3f);
            // Without segments the ridge line is drawn in a dimmer grey.
            wyk.ridgeColor = odcinki ? new Color(0.66f, 0.78f, 1f, 1f) : new Color(0.55f, 0.6f, 0.7f, 1f);
            wyk.ridge = 2f;
            wyk.minRangeM = 60f;
            wyk.raycastTarget = false;
            wyk.SetProfile(f);
        }
    }
}
