/*
 * Builds the multi-route and pre-ride workout previews of the ride options screen and keeps the
 * list of extra routes that follow the current one. The extra routes live in kilkaLista, always
 * without the current route, which KilkaZPierwsza puts back in front whenever a full ordering is
 * needed. A download started by KilkaPobierz leaves its id in kilkaCzeka until KilkaPoPobraniu
 * sees it finish and appends it to kilkaLista. The view builders read this state together with the
 * workout pending in WorkoutRun and lay out cards, rows and bars with EventUi. The signature
 * methods reduce visible state to short strings that change only when what is drawn would change.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using GarvoRia.Core;
using GarvoRia.Events;
using GarvoRia.Ftp;

namespace GarvoRia
{
    public partial class RideOptionsScreen : MonoBehaviour
    {
        void KilkaKlik(string id)
        {
            // The toggle gets the full ordering with the current route at index 0, so after it
            // returns that first element is skipped and only the rest is copied back into
            // kilkaLista; a null result leaves the list empty.
            string[] p = GarvoRia.Core.KilkaTras.Toggle(KilkaZPierwsza(), RouteId(), id);
            kilkaLista.Clear();
            if (p != null) for (int k = 1; k < p.Length; k++) kilkaLista.Add(p[k]);
            Refresh();
        }

        /// <summary>
        /// The current route id is lowercased here, matching the ids stored in kilkaLista and
        /// kilkaCzeka, so comparisons between them stay case-insensitive.
        /// </summary>
        string[] KilkaZPierwsza()
        {
            List<string> z = new List<string>();
            z.Add(RouteId().ToLowerInvariant());
            z.AddRange(kilkaLista);
            return z.ToArray();
        }

        /// <summary>"+ kolejna trasa z listy": startuje pobieranie karnetu; strona odświeża się,
        /// jak skończy KilkaPoPobraniu dopisuje trasę do sesji od razu.</summary>
        void KilkaPobierz(RouteEntry e)
        {
            // Without an entry or a download UI instance there is nothing to start, so the id is
            // not queued.
            if (e == null || MapTilesDownloadUi.I == null) return;
            // The id is queued before the download starts, so KilkaPoPobraniu can pick it up once
            // its state leaves Downloading.
            kilkaCzeka.Add(e.routeId.ToLowerInvariant());
            MapTilesDownloadUi.I.StartDownload(e);
            Debug.Log("[opcje] KILKA TRAS: pobieram " + e.routeId);
            Refresh();
        }

        void KilkaPoPobraniu()
        {
            // Nothing is pending, so the catalog lookups below are skipped entirely.
            if (kilkaCzeka.Count == 0) return;
            // The loop walks a copy because ids are removed from kilkaCzeka inside it, which would
            // break enumeration of the set itself.
            foreach (string id in new List<string>(kilkaCzeka))
            {
                RouteEntry e = KilkaWpis(id);
                // An id that no longer has a catalog entry is dropped from the queue rather than
                // retried.
                if (e == null) { kilkaCzeka.Remove(id); continue; }
                long d; float pr;
                MapState st = KilkaStan(e, out d, out pr);
                // A download still running keeps its id queued for a later pass.
                if (st == MapState.Downloading) continue;
                // Any other state ends the wait, so a download that ends without the route being
                // downloaded is dropped without being added.
                kilkaCzeka.Remove(id);
                // The route joins only when downloaded, not already listed, not the current route,
                // and only while KilkaIle() stays below 6.
                if (Pobrana(st) && !kilkaLista.Contains(id) && KilkaIle() < 6
                    && id != RouteId().ToLowerInvariant())
                {
                    // Adding a route also switches the multi-route mode on, so the new entry shows
                    // without a separate toggle.
                    kilkaOn = true;
                    kilkaLista.Add(id);
                    Debug.Log("[opcje] KILKA TRAS: " + id + " pobrana i dopisana jako kolejna");
                }
            }
        }

        /// <summary>Sygnatura widocznych stanów kart (zdjęcia pojawiają się z opóźnieniem).</summary>
        string KilkaStanySig()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (RouteEntry e in KilkaKatalog())
            {
                long d; float pr;
                MapState st = KilkaStan(e, out d, out pr);
                sb.Append((int)st);
                // Progress is scaled to 0–20 and rounded, so during a download the string changes
                // only about every 5 %; for example 0.43 gives 9 and 0.45 also gives 9.
                if (st == MapState.Downloading) sb.Append(Mathf.RoundToInt(pr * 20f));
                sb.Append(',');
            }
            return sb.ToString();
        }

        static string Rozmiar(long bytes)
        {
            // Zero or negative sizes give an empty string, so callers can show nothing instead of
            // "0 MB".
            if (bytes <= 0) return "";
            // Bytes divide by 1048576, so values are megabytes: 524288000 bytes gives 500 and is
            // shown as "500 MB".
            float kb = bytes / 1048576f;
            if (kb < 1000f) return Mathf.RoundToInt(kb) + " MB";
            // From 1000 upward the value is divided by 1024 and formatted with Pl1, so 1173
            // becomes 1.146 before formatting.
            return Pl1(kb / 1024f) + " GB"; // MB→GB (1,2 GB, nie 1174 MB)
        }

        /// <summary>Ujednolicony wiersz karty trasy; zwraca wysokość, by kolejny stał równo pod nim.
        /// pick == null = wiersz wyłączony (karta dodana); prog ≥ 0 = pasek pobierania z %.</summary>
        float KilkaRow(RectTransform parent, float y, float w, string nr, string name, string right,
            bool on, bool dis, Action pick, float prog = -1f, string sub = null)
        {
            bool kom = uk == Uklad.Komputer;
            // Rows with a subtitle are taller to fit two text lines; the computer layout uses
            // PozKatCien for that case instead of 56.
            float h = sub != null ? (kom ? PozKatCien : 56f) : (kom ? 34f : 48f);
            UiSlantRect k = EventUi.Card(parent, "Trasa", on ? HudSkin.Lime : VarEdge, 0, true);
            RectTransform r = k.rectTransform;
            EventUi.TopLeft(r, 0, S(y), S(w), S(h));
            RectTransform fill = EventUi.Card(r, "Fill", on ? VarFillOn : VarFill, 0, false).rectTransform;
            EventUi.Stretch(fill, S(2), S(2), S(2), S(2));
            // The whole card is clickable only for plain rows; a row with both a pick action and a
            // subtitle gets a separate POBIERZ button further down instead.
            if (pick != null && sub == null)
            {
                Button pb = r.gameObject.AddComponent<Button>();
                pb.targetGraphic = k;
                pb.transition = Selectable.Transition.None;
                pb.onClick.AddListener(() => pick());
            }
            Color tc = dis ? VarDis : HudSkin.TextHi;
            float nrW = kom ? 50f : 58f;
            // Multi-character numbers use a smaller font so they fit the fixed nrW column.
            TMP_Text ntext = EventUi.Text(fill, "Nr", nr,
                S(nr.Length > 1 ? (kom ? 10.5f : 14f) : kom ? (on ? 16f : 14f) : 20f),
                on ? HudSkin.Lime : dis ? VarDis : HudSkin.Muted, UiRuntimeFonts.Display,
                TextAlignmentOptions.Center, false);
            EventUi.TopLeft(ntext.rectTransform, S(4f), 0f, S(nrW), S(h - 4f));
            bool gal = pick != null && sub != null;
            // The right column widens to 110 or 118 when it holds a download button or progress
            // bar, otherwise 80 or 90 for plain text.
            float rw = gal ? (kom ? 110f : 118f) : (prog >= 0 ? (kom ? 110f : 118f) : (kom ? 80f : 90f));
            float textX = nrW + KomDockGap; // bez tego Numer i nazwa nachodzą na siebie
            TMP_Text name_t = EventUi.Text(fill, "T", name, S(kom ? 13f : 17.5f), tc, UiRuntimeFonts.Bold,
                sub != null ? TextAlignmentOptions.BottomLeft : TextAlignmentOptions.MidlineLeft, false);
            // The name gets what remains after the number column, gap, right column and a 20-unit
            // margin, so a wider right column shortens the name.
            float nameW = w - textX - rw - 20f;
            // With a subtitle the name takes the top 55 % of the inner height and the subtitle
            // below takes the remaining 45 %.
            EventUi.TopLeft(EventUi.Ellipsis(name_t).rectTransform, S(textX), 0f, S(nameW), S(sub != null ? (h - 4f) * 0.55f : h - 4f));
            if (sub != null)
            {
                TMP_Text su = EventUi.Text(fill, "S", sub, S(kom ? 11f : 14f), HudSkin.Muted, UiRuntimeFonts.Bold,
                    TextAlignmentOptions.TopLeft, false);
                EventUi.TopLeft(EventUi.Ellipsis(su).rectTransform, S(textX), S((h - 4f) * 0.55f), S(nameW), S((h - 4f) * 0.45f));
            }
            // The progress bar wins over the download button and the right-hand text, so a row
            // that is downloading shows only the bar.
            if (prog >= 0)
            {
                RectTransform trk = EventUi.Fill(fill, "Pasek", StepBg, false).rectTransform;
                // The track is centred vertically by moving up half its own height, 9 or 12 for
                // bars 18 or 24 high.
                EventUi.TopLeft(trk, S(w - rw - 14), S((h - 4f) * 0.5f - (kom ? 9f : 12f)), S(rw), S(kom ? 18f : 24f));
                RectTransform d = EventUi.Fill(trk, "Postep", HudSkin.Lime, false).rectTransform;
                d.anchorMin = Vector2.zero;
                // The fill is sized by its right anchor, clamped to 0–1; prog 0.42 fills 42 % of
                // the track and the label reads "42 %".
                d.anchorMax = new Vector2(Mathf.Clamp01(prog), 1f);
                d.offsetMin = d.offsetMax = Vector2.zero;
                EventUi.Stretch(EventUi.Text(trk, "Proc", Mathf.RoundToInt(prog * 100) + " %", S(kom ? 11.5f : 14f), Color.white,
                    UiRuntimeFonts.Display, TextAlignmentOptions.Center, false).rectTransform, 0, 0, 0, 0);
            }
            else if (gal)
            {
                TMP_Text bl;
                EventUi.TopLeft(EventUi.Button(fill, "Pobierz", "POBIERZ", EventUi.BtnStyle.Primary, () => pick(), out bl,
                    S(kom ? 11f : 15f), 8f).transform as RectTransform, S(w - rw - 14), S(6f), S(rw), S((h - 4f) - 12f));
            }
            else if (!string.IsNullOrEmpty(right))
            {
                EventUi.TopLeft(EventUi.Text(fill, "R", right, S(kom ? 12.5f : 15), dis ? VarDis : HudSkin.Text2,
                    UiRuntimeFonts.Bold, TextAlignmentOptions.MidlineRight, false).rectTransform, S(w - rw - 14), 0f, S(rw), S(h - 4f));
            }
            // The height is returned so the caller can place the next row right below this one.
            return h;
        }

        /// <summary>Główna powierzchnia KILKA TRAS: wyłączona ⇒ kadr + pigułka „CAŁA JAZDA NA TEJ TRASIE";
        /// włączona ⇒ kolejność tras z kadrami i sumą.</summary>
        void BuildKilkaView(RectTransform box, float w, float h)
        {
            string[] plan = KilkaPlan();
            // When the mode is off or KilkaOk is false, only a photo and the single-route pill are
            // drawn.
            if (!kilkaOn || !KilkaOk)
            {
                Photo(box, w, h, KadrOpcji("jedna"));
                Pill(box, w, h, "CAŁA JAZDA NA TEJ TRASIE");
                return;
            }
            EventUi.Stretch(EventUi.Fill(box, "Tlo", PanelDark, false).rectTransform, 0, 0, 0, 0);
            // Without a plan the ordering falls back to just the current route, so the views
            // always have at least one real entry.
            List<string> kolejnosc = new List<string>(plan ?? new[] { RouteId().ToLowerInvariant() });
            bool pion = uk == Uklad.Pion;
            // The computer layout has its own builder and leaves after the dark background is in
            // place.
            if (uk == Uklad.Komputer) { KilkaViewKom(box, w, h, kolejnosc); return; }
            TMP_Text hdr = EventUi.Text(box, "Hdr", pion ? "KOLEJNOŚĆ TRAS" : "KOLEJNOŚĆ TRAS W TEJ JEŹDZIE",
                S(Mathf.Max(13f, h * 0.045f)), HudSkin.Text2, UiRuntimeFonts.DisplaySemi,
                TextAlignmentOptions.TopLeft, false);
            hdr.characterSpacing = 2f;
            EventUi.TopLeft(hdr.rectTransform, S(w * 0.035f), S(h * 0.05f), S(w * 0.93f), S(h * 0.08f));
            if (!pion)
            {
                // At least two slots are laid out, so with one route the second slot becomes the
                // "+" card inviting another route.
                int kat = Mathf.Max(kolejnosc.Count, 2); // pusta = „zaproszeniowa" karta plusa
                // Card width shares the space left after outer margins and gaps; for w = 1000 with
                // two cards, cx = 35 and g = 20 give cw = (1000 − 70 − 20) / 2 = 455.
                float cx = w * 0.035f, g = w * 0.02f, top = h * 0.16f, cw = (w - 2f * cx - g * (kat - 1)) / kat, ch = h * 0.6f;
                float sKm = 0, sUp = 0;
                // Totals include only ids with a catalog entry; unknown ids add nothing.
                foreach (string rid in kolejnosc) { RouteEntry re = KilkaWpis(rid); if (re != null) { sKm += re.km; sUp += re.elevM; } }
                for (int i = 0; i < kat; i++)
                {
                    float kx = cx + i * (cw + g);
                    RectTransform km = EventUi.Card(box, "Karta" + i, HudSkin.Navy3, 0, false).rectTransform;
                    EventUi.TopLeft(km, S(kx), S(top), S(cw), S(ch));
                    if (i >= kolejnosc.Count)
                    {
                        EventUi.Stretch(EventUi.Text(km, "Plus", "+ KOLEJNA TRASA\nZ LISTY", S(h * 0.045f),
                            HudSkin.Muted, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.Center, true).rectTransform, 0, 0, 0, 0);
                        continue;
                    }
                    RouteEntry re = KilkaWpis(kolejnosc[i]);
                    // The picture fills the top 62 % of the card, and name and distance sit below
                    // it.
                    float th = ch * 0.62f;
                    Texture tex = KadrTrasy(kolejnosc[i], re);
                    if (tex != null)
                    {
                        RawImage r = EventUi.Rect("Kadr", km).gameObject.AddComponent<RawImage>();
                        r.raycastTarget = false;
                        r.texture = tex;
                        // The crop aspect is width over picture height, with the height held at 1
                        // or more to avoid dividing by zero.
                        r.uvRect = RouteEntry.CoverUv(tex, cw / Mathf.Max(1f, th));
                        EventUi.TopLeft(r.transform as RectTransform, 0, 0, S(cw), S(th));
                    }
                    // The first card is labelled START in lime, later ones by position starting at
                    // 2.
                    RectTransform nr = EventUi.Chip(km, "Nr", i == 0 ? "START" : (i + 1).ToString(),
                        i == 0 ? HudSkin.Lime : OverlayDark, i == 0 ? HudSkin.Ink : Color.white, S(h * 0.07f), S(h * 0.035f));
                    EventUi.TopLeft(nr, S(cw * 0.05f), S(ch * 0.05f), nr.sizeDelta.x, S(h * 0.07f));
                    // The name falls back to the raw id when the entry is missing or has no name.
                    EventUi.TopLeft(EventUi.Ellipsis(EventUi.Text(km, "Nazwa", (re != null && !string.IsNullOrEmpty(re.name) ? re.name : kolejnosc[i]).ToUpperInvariant(), S(h * 0.042f),
                        Color.white, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.TopLeft, false)).rectTransform,
                        S(cw * 0.05f), S(th + ch * 0.05f), S(cw * 0.9f), S(ch * 0.14f));
                    EventUi.TopLeft(EventUi.Ellipsis(EventUi.Text(km, "Km", re == null ? "" : Pl1(re.km) + " km · +" + Mathf.RoundToInt(re.elevM) + " m",
                        S(h * 0.036f), HudSkin.Text2, UiRuntimeFonts.Bold, TextAlignmentOptions.TopLeft, false)).rectTransform,
                        S(cw * 0.05f), S(th + ch * 0.2f), S(cw * 0.9f), S(ch * 0.12f));
                }
                EventUi.TopLeft(EventUi.Ellipsis(EventUi.Text(box, "Suma", "TRASY  " + kolejnosc.Count + "      RAZEM  "
                    + Pl1(sKm) + " KM      W GÓRĘ  +" + Mathf.RoundToInt(sUp) + " M      PLIK .FIT  1",
                    S(h * 0.045f), HudSkin.Lime, UiRuntimeFonts.Display, TextAlignmentOptions.TopLeft, false)).rectTransform,
                    S(cx), S(top + ch + h * 0.06f), S(w - 2f * cx), S(h * 0.1f));
            }
            else
            {
            int kat = Mathf.Max(kolejnosc.Count, 2);
            // Row height is 0.14·h unless that would overflow 70 % of the height; for h = 800
            // three rows get 112 each and six rows get 93.3.
            float cx = w * 0.035f, top = h * 0.15f, availH = h * 0.7f, rh = Mathf.Min(h * 0.14f, availH / kat);
            for (int i = 0; i < kat; i++)
            {
                float ry = top + i * rh;
                RectTransform row = EventUi.Rect("Wiersz" + i, box);
                EventUi.TopLeft(row, S(cx), S(ry), S(w - 2f * cx), S(rh - 4f));
                RouteEntry re = i < kolejnosc.Count ? KilkaWpis(kolejnosc[i]) : null;
                // Thumbnails use 16:9 at the row height minus 8.
                float thumbH = rh - 8f, thumbW = thumbH * (16f / 9f);
                Texture pt = i < kolejnosc.Count ? KadrTrasy(kolejnosc[i], re) : null;
                if (pt != null)
                {
                    RawImage thumb = EventUi.Rect("Kadr", row).gameObject.AddComponent<RawImage>();
                    thumb.raycastTarget = false;
                    thumb.texture = pt;
                    thumb.uvRect = RouteEntry.CoverUv(pt, thumbW / Mathf.Max(1f, thumbH));
                    EventUi.TopLeft(thumb.transform as RectTransform, 0, S(2), S(thumbW), S(thumbH));
                }
                EventUi.TopLeft(EventUi.Text(row, "Nr", i == 0 ? "START" : (i + 1).ToString(), S(rh * 0.3f),
                    i == 0 ? HudSkin.Lime : HudSkin.Muted, UiRuntimeFonts.Display, TextAlignmentOptions.MidlineLeft, false).rectTransform,
                    S(thumbW + KomDockGap), 0f, S(76f), S(rh - 4f));
                // Slots past the last route show the add-another text in muted colour.
                string nm = i < kolejnosc.Count ? (re != null && !string.IsNullOrEmpty(re.name) ? re.name : kolejnosc[i]) : "+ kolejna trasa z listy";
                EventUi.TopLeft(EventUi.Ellipsis(EventUi.Text(row, "T", nm, S(rh * 0.3f),
                    i < kolejnosc.Count ? Color.white : HudSkin.Muted, UiRuntimeFonts.Bold, TextAlignmentOptions.MidlineLeft, false)).rectTransform,
                    S(thumbW + 90f), 0f, S(w - 2f * cx - thumbW - 90f - 90f), S(rh - 4f));
                // The distance column is drawn only for routes found in the catalog.
                if (re != null)
                {
                    EventUi.TopLeft(EventUi.Text(row, "Km", Pl1(re.km) + " km", S(rh * 0.27f), HudSkin.Text2,
                        UiRuntimeFonts.Bold, TextAlignmentOptions.MidlineRight, false).rectTransform, S(w - 2f * cx - 90f), 0f, S(90f), S(rh - 4f));
                }
            }
            float sumKm = 0, sumUp = 0;
            foreach (string rid in kolejnosc) { RouteEntry re = KilkaWpis(rid); if (re != null) { sumKm += re.km; sumUp += re.elevM; } }
            TMP_Text sum = EventUi.Text(box, "Suma", "RAZEM " + Pl1(sumKm) + " KM · +" + Mathf.RoundToInt(sumUp) + " M · 1 PLIK .FIT",
                S(h * 0.06f), HudSkin.Lime, UiRuntimeFonts.Display, TextAlignmentOptions.TopLeft, false);
            // The total is placed right below the last slot, so it moves up as rows get shorter.
            EventUi.TopLeft(EventUi.Ellipsis(sum).rectTransform, S(cx), S(top + kat * rh + h * 0.02f), S(w - 2f * cx), S(h * 0.1f));
            }
        }

        /// <summary>Powierzchnia TRENING PRZED JAZDĄ: plan jako słupki w kolorach stref —
        /// ten sam FTP + WorkoutMath.ZoneOf i te same kolory co w edytorze, poniżej nazwa, minuty i bloki.
        /// Brak treningu ⇒ kadr i pigułka „WOLNA JAZDA".</summary>
        void BuildTreningView(RectTransform box, float w, float h)
        {
            // A pending workout is used only while Workout is set; otherwise the free-ride photo
            // is shown.
            WorkoutDef wd = Workout ? WorkoutRun.Pending : null;
            if (wd == null)
            {
                Photo(box, w, h, KadrOpcji("wolna"));
                Pill(box, w, h, "WOLNA JAZDA");
                return;
            }
            EventUi.Stretch(EventUi.Fill(box, "Tlo", PanelDark, false).rectTransform, 0, 0, 0, 0);
            if (uk == Uklad.Komputer) { TreningViewKom(box, w, h, wd); return; }
            TMP_Text hdr = EventUi.Text(box, "Hdr", "PRZEBIEG TRENINGU", S(Mathf.Max(13f, h * 0.045f)),
                HudSkin.Text2, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.TopLeft, false);
            hdr.characterSpacing = 2f;
            EventUi.TopLeft(hdr.rectTransform, S(w * 0.04f), S(h * 0.05f), S(w * 0.9f), S(h * 0.08f));
            int total = WorkoutMath.TotalSec(wd);
            float padX = w * 0.04f, chartT = h * 0.18f, chartW = w * 0.92f, chartH = h * 0.56f;
            // With a total of zero seconds there is no time scale, so no bars are drawn and only
            // the facts line remains.
            if (total > 0)
            {
                float ftp = PlayerPrefs.GetFloat("bramevel.ftp", 200f);
                // The vertical scale tops out at twice the FTP but never below 400 W; FTP 250
                // gives 500 W.
                float maxW = Mathf.Max(400f, ftp * 2f);
                // Bar widths follow duration, so the whole workout spans exactly chartW.
                float pxPerSec = chartW / total;
                float x = 0f;
                int bars = 0;
                foreach (WorkoutStep st in WorkoutMath.Flatten(wd))
                {
                    int parts = st.wA != st.wB ? 6 : 1; // rampa = 6 słupków, stały wysiłek = 1
                    float dt = (st.t1 - st.t0) / parts;
                    // The bar count is capped at 160 across all steps; once reached, no further
                    // bars are drawn.
                    for (int t = 0; t < parts && bars < 160; t++, bars++)
                    {
                        // Each slice uses the power at its midpoint, so a 100→220 W ramp starts
                        // with 100 + 120·(1/12) = 110 W.
                        float wat = st.wA + (st.wB - st.wA) * ((t + 0.5f) / parts);
                        float bw = Mathf.Max(1f, dt * pxPerSec);
                        // Height is kept within 12–96 % of the chart; 250 W on a 500 W scale gives
                        // 0.12 + 0.84·0.5 = 0.54 of chartH.
                        float bh = Mathf.Clamp(0.12f + 0.84f * (wat / maxW), 0.12f, 0.96f) * chartH;
                        // ZoneOf is reduced by one here to index ZoneColors.
                        Color zc = WorkoutEditor.ZoneColors[WorkoutMath.ZoneOf(wat, ftp) - 1];
                        EventUi.TopLeft(EventUi.Fill(box, "Slupek", new Color(zc.r, zc.g, zc.b, 0.9f), false).rectTransform,
                            S(padX + x), S(chartT + chartH - bh), S(Mathf.Max(1f, bw - 1f)), S(bh));
                        x += bw;
                    }
                }
            }
            int n = wd.blocks != null ? wd.blocks.Length : 0;
            // Polish plural form: 1 gives BLOK; endings 2–4 give BLOKI except 12–14; all else
            // gives BLOKÓW, so 22 is BLOKI and 12 or 0 is BLOKÓW.
            string blk = n == 1 ? " BLOK" : (n % 10 >= 2 && n % 10 <= 4 && (n % 100 < 12 || n % 100 > 14) ? " BLOKI" : " BLOKÓW");
            // Minutes are rounded from seconds, so 1845 s shows as 31 MIN.
            string txt = (WorkoutRun.Name ?? "").ToUpperInvariant() + "  ·  " + Mathf.RoundToInt(total / 60f) + " MIN  ·  " + n + blk;
            EventUi.TopLeft(EventUi.Ellipsis(EventUi.Text(box, "Fakty", txt, S(h * 0.05f),
                HudSkin.Lime, UiRuntimeFonts.Display, TextAlignmentOptions.TopLeft, false)).rectTransform,
                S(padX), S(chartT + chartH + h * 0.06f), S(chartW), S(h * 0.1f));
        }

        /// <summary>Sygnatura listy treningów (identyfikatory po przecinku).</summary>
        static string TreningiSig()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Each id is followed by a comma, so the string changes whenever the ids or their
            // order change.
            foreach (WorkoutDef x in Treningi()) sb.Append(x.id).Append(',');
            return sb.ToString();
        }

        /// <summary>Kadr trasy: zdjęcie z Resources (_pusto, potem _grupa), inaczej obraz POV z wpisu trasy;
        /// null = nie ma czym podglądać.</summary>
        static Texture KadrTrasy(string id, RouteEntry e)
        {
            // Resources pictures are tried before the route's POV image, and the _pusto picture
            // before the _grupa one.
            Texture2D r = Resources.Load<Texture2D>("OpcjePodglad/" + id + "_pusto");
            if (r != null) return r;
            r = Resources.Load<Texture2D>("OpcjePodglad/" + id + "_grupa");
            if (r != null) return r;
            // Null here means there is no picture at all, and callers then skip the picture
            // element.
            return e != null && e.povImage != null ? e.povImage.texture : null;
        }
    }
}
