/*
 * Builds the two halves of the ride options screen for the current category `kat`: the variant
 * column and the preview pane. BuildVariants clears `warContent` and asks Variants for the tiles,
 * a mode string, a note and a warn flag. It lays the tiles out as a grid, then appends the one
 * extra block that the mode string selects, and finally the note. The vertical cursor `y` stays in
 * unscaled layout units, passes through S only when placing, and ends in `varH`. BuildPreview
 * clears `podRoot` and fills a framed or full viewport with a photo and overlays for the category.
 * VarSig and PodSig concatenate the inputs of each half, so any change of input changes the
 * string. Both halves read shared state: `st`, `stM`, `kilkaLista` and the RideGhosts statics.
 */
using System;
using System.Collections.Generic;
using GarvoRia.Core;
using GarvoRia.Events;
using GarvoRia.Ftp;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GarvoRia
{
public partial class RideOptionsScreen : MonoBehaviour
{
    /// <summary>
    /// Produces the note under the variants and sets `warn` when it should be drawn in amber.
    /// Outside ghost mode the note is always empty and `warn` stays false.
    /// </summary>
    string BotsNote(out bool warn)
    {
        warn = false;
        if (st.Bots != RideBots.Ghost) return "";
        // The text follows the ghost list's load state. The Error case shows RideGhosts.Error as
        // the note.
        switch (RideGhosts.State)
        {
            case RideGhosts.ListState.Loading: return "Wczytuję Twoje jazdy na tej trasie.";
            case RideGhosts.ListState.Error:
                warn = true;
                return RideGhosts.Error;
            case RideGhosts.ListState.Ready:
                if (RideGhosts.Rides.Length == 0)
                    return "Nie masz jeszcze jazd na tej trasie. Przejedź ją raz, a pojawi się tu Twój duszek.";
                // The ride is flagged when its cached track cannot be aligned at the chosen start
                // offset `stM`.
                if (GhostNieDojechal())
                {
                    warn = true;
                    return "Ta jazda nie dojechała do km " + Km(stM) + ". Wybierz inną albo zacznij od nowa.";
                }
                return "Duszek ruszy z Tobą z tego samego miejsca i pojedzie tak jak Ty wtedy.";
            default: return "";
        }
    }

    /// <summary>
    /// Returns true only when a start offset of at least 1 m is set, a ghost ride is chosen and its
    /// track is already cached. An uncached track yields false, so no warning appears until the
    /// track loads.
    /// </summary>
    bool GhostNieDojechal()
    {
        if (stM < 1f || string.IsNullOrEmpty(st.GhostRide)) return false;
        GhostTrack g = RideGhosts.Cached(st.GhostRide);
        if (g == null) return false;
        // The Align end argument is route length minus lead, clamped at zero. For example, LenM
        // 10000 and LeadM 200 give 9800, while LenM 100 and LeadM 200 give 0.
        float end = LenM(), lead = LeadM();
        // Receives Align's out value, which this check does not use.
        double _;
        return !g.Align(stM, end > lead ? end - lead : 0f, lead, out _);
    }

    // wszystko, co zmienia układ wariantów
    string VarSig() => kat + "|" + st + "|" + st.GroupN + "|" + st.GhostRide + "|" + st.DiffPct + "|" + st.Cda
        + "|" + PanelOk + StartOk + ErgNo + Cps + Ftp + Workout + "|" + stMode + "|" + (kat == "bots" ? Mathf.RoundToInt(stM / 100f).ToString() : stM >= 1f ? "1" : "0")
        + "|" + stSeg + "|" + segsVer + "|" + lastOk + "|" + RideGhosts.ListVersion + "|" + RideGhosts.State + "|" + (RideGhosts.Cached(st.GhostRide) != null)
        + (kat == "kilka" ? "|" + kilkaOn + KilkaOk + "|" + string.Join(",", kilkaLista) + "|" + KilkaStanySig() : "")
        + (kat == "trening" ? "|" + (WorkoutRun.Pending != null ? WorkoutRun.Pending.id : "") + "|" + TreningiSig() : "");

    /// <summary>
    /// Rebuilds the whole variant column from scratch on every call. It returns nothing, but it
    /// leaves the total height in `varH`.
    /// </summary>
    void BuildVariants()
    {
        // Walks backwards so that indices stay valid. Unity's Destroy takes effect at the end of
        // the frame, so old children still exist while the new ones are added.
        for (int q = warContent.childCount - 1; q >= 0; q--) Destroy(warContent.GetChild(q).gameObject);
        bool kom = uk == Uklad.Komputer;
        bool pion = uk == Uklad.Pion;
        // Column width depends on the layout. Pion uses `bw`, Komputer uses a fixed 416, and the
        // remaining layout takes `bw` minus 756 (for example, `bw` 1200 gives 444).
        float w = pion ? bw : kom ? 416f : bw - 756f;
        // The `bots` string picks which extra block follows the tiles. `inline` asks for tiles
        // that put the name and description on one line.
        List<Var> vars = Variants(out string bots, out string note, out bool warn, out bool inline);

        // `y` is kept in layout units; S converts it only at placement.
        float y = 0f;
        TMP_Text title = EventUi.Ellipsis(EventUi.Text(warContent, "Naglowek", kom ? "WARIANT  ·  " + KatNazwa(kat) : "WARIANT",
            S(kom ? 12.5f : 17f), HudSkin.Text2, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.TopLeft));
        title.characterSpacing = kom ? KomDockGap : 3f;
        EventUi.TopLeft(title.rectTransform, 0, 0, S(w), S(kom ? 18f : KafelCut));
        y += kom ? PozKatZapas : 30f;

        float tfs = kom ? 17.5f : pion ? 23f : 21f;
        float sfs = kom ? 14.5f : pion ? 19f : 17.5f;
        float gap = kom ? 8f : 9f;

        // Inline tiles use up to five columns, except on Komputer. Other tiles use two columns in
        // Pion, two on Komputer when exactly two variants exist, and one otherwise.
        int cols = inline ? (pion || !kom ? Mathf.Min(vars.Count, 5) : 1)
            : pion ? 2 : (kom && vars.Count == 2) ? 2 : 1;
        if (inline && kom) cols = 1;   // wariant i opis w jednej linii na ekranie komputera

        if (kom && cols == 2) tfs = 16f;
        // Columns share the width minus the gaps between them. For example, w 416, two columns and
        // gap 8 give (416 - 8) / 2 = 204 each.
        float colW = cols > 1 ? (w - gap * (cols - 1)) / cols : w;
        int col = 0;
        float rowH = 0f;
        foreach (Var v in vars)
        {
            // Tiles are compact only when inline tiles share a row. On Komputer, inline tiles put
            // the name and description side by side.
            float h = VarTile(warContent, v, col * (colW + gap), y, colW, tfs, sfs, inline && cols > 1, inline && kom);
            // A row is as tall as its tallest tile, and `y` advances by that height when the row
            // fills.
            rowH = Mathf.Max(rowH, h);
            col++;
            if (col >= cols) { y += rowH + gap; col = 0; rowH = 0f; }
        }
        // Closes a last row that was only partly filled.
        if (col > 0) y += rowH + gap;

        if (bots == "ile")
        {
            y += 4f;
            // Minus never goes below one bot; plus has no upper limit here. Each change calls
            // Refresh.
            y += Stepper(warContent, y, w, "ILE BOTÓW", st.GroupN.ToString(),
                () => { st.GroupN = Mathf.Max(1, st.GroupN - 1); Refresh(); },
                () => { st.GroupN++; Refresh(); }) + gap;
        }
        else if (bots == "dokl")
        {
            y += 4f;
            // In the diff category the stepper moves DiffPct in steps of 5. Otherwise it moves Cda
            // in steps of 0.01.
            if (kat == "diff")
                y += Stepper(warContent, y, w, "DOKŁADNIE", st.DiffPct + " %",
                    () => { st.DiffPct -= 5; Refresh(); },
                    () => { st.DiffPct += 5; Refresh(); }) + gap;
            else
                y += Stepper(warContent, y, w, "DOKŁADNIE", PlCda(st.Cda),
                    () => { st.Cda -= 0.01; Refresh(); },
                    () => { st.Cda += 0.01; Refresh(); }) + gap;
        }
        else if (bots == "jazdy" && RideGhosts.State == RideGhosts.ListState.Ready && RideGhosts.Rides.Length != 0)
        {
            y += 2f;
            y += ListaH(y, w, "JazdyH", "TWOJE JAZDY NA TEJ TRASIE");
            int licz = 0;
            foreach (RideGhosts.Item it in RideGhosts.Rides)
            {
                // Shows at most six rides, and a null entry ends the list early.
                if (it == null || licz >= 6) break;
                // Copies the id so each row's click callback keeps its own ride.
                string rid = it.id;
                string lab = RideGhosts.Label(it) + (it.start_m > 0f ? "  ·  od km " + Km(it.start_m) : "");
                // Picking a ride stores it, asks for its track and refreshes. The track lands in
                // the cache that GhostNieDojechal and the signature check.
                y += Row(warContent, y, w, lab, "", st.GhostRide == rid,
                    () => { st.GhostRide = rid; RideGhosts.RequestTrack(Bridge, rid); Refresh(); }) + (kom ? 6f : 8f);
                licz++;
            }
        }
        else if (bots == "treningi")
        {
            var tr = Treningi();
            if (tr.Count > 0)
            {
                y += 2f;
                y += ListaH(y, w, "TreningiH", "TWOJE TRENINGI");
                // `wsel` stays empty unless a workout is active with a pending run, so no row is
                // highlighted otherwise.
                string wsel = Workout && WorkoutRun.Pending != null ? WorkoutRun.Pending.id : "";
                foreach (WorkoutDef t in tr)
                {
                    WorkoutDef tt = t;
                    string lab = string.IsNullOrEmpty(t.name) ? "Trening" : t.name;
                    // Komputer uses the dedicated workout row; other layouts use a generic Row
                    // with the duration on the right.
                    if (kom)
                        y += TreningRow(warContent, y, w, tt, wsel.Length > 0 && t.id == wsel) + 6f;
                    else
                        y += Row(warContent, y, w, lab, TreningMin(t), wsel.Length > 0 && t.id == wsel,
                            () => TreningWybierz(tt)) + 8f;
                }
            }
            y += 4f;
            // The create button's height follows the layout: 40 on Komputer, 54 in Pion, 48
            // otherwise.
            float ah = kom ? 40f : pion ? 54f : 48f;
            EventUi.TopLeft(EventUi.Button(warContent, "TreningNowy", "+  UTWÓRZ TRENING",
                EventUi.BtnStyle.Ghost, TreningUtworz, out _, S(kom ? 13f : 16f), 12f).transform as RectTransform,
                0, S(y), S(w), S(ah));
            y += ah + KomDockGap;
        }
        else if (bots == "trasy")
        {
            y += 2f;
            y += ListaH(y, w, "TrasyH", "DODAJ TRASY PO KOLEI");
            // The current route always leads the queue. Ids are compared lowercased, so the match
            // ignores case.
            string first = RouteId().ToLowerInvariant();
            // With six or more routes chosen, further unselected routes are shown as full.
            bool pelna = KilkaIle() >= 6;
            List<RouteEntry> ord = KilkaKatalog();
            // Moves the current route to the front of the catalogue copy. An index of 0 (already
            // first) or -1 (not found) leaves the order unchanged.
            int f0 = ord.FindIndex(x => x.routeId.ToLowerInvariant() == first);
            if (f0 > 0)
            {
                RouteEntry fe = ord[f0];
                ord.RemoveAt(f0);
                ord.Insert(0, fe);
            }
            foreach (RouteEntry r in ord)
            {
                RouteEntry rr = r;
                string id = r.routeId.ToLowerInvariant();
                string nazwa = string.IsNullOrEmpty(r.name) ? r.routeId : r.name;
                string ile = Pl1(r.km) + " km";
                if (id == first)
                {
                    // pierwsza dodana zawsze jedzie pierwsza, kolejności nie zmienia się
                    y += KilkaRow(warContent, y, w, "START", nazwa, ile, true, false, null) + 6f;
                    continue;
                }
                // KilkaStan reports the map state, the size in bytes and the download progress
                // `lr` for a route.
                MapState sk = KilkaStan(r, out long rozm, out float lr);
                if (sk == MapState.Downloading)
                    y += KilkaRow(warContent, y, w, "", nazwa, "", false, false, null, lr, "pobieranie · " + Rozmiar(rozm)) + 6f;
                else if (!Pobrana(sk))
                {
                    string etk;
                    switch (sk)
                    {
                        case MapState.Offline: etk = "niedostępna · " + ile; break;
                        case MapState.Error: etk = "błąd pobierania · " + ile; break;
                        default: etk = (rozm > 0 ? Rozmiar(rozm) + " · " : "") + ile; break;
                    }
                    // A row offers a download action only when the map is not offline and the
                    // download UI instance exists.
                    bool grzejnik = sk != MapState.Offline && MapTilesDownloadUi.I != null;
                    y += KilkaRow(warContent, y, w, "", nazwa, "", false, false,
                        grzejnik ? (Action)(() => KilkaPobierz(rr)) : null, -1f, etk) + 6f;
                }
                else
                {
                    // `poz` is the route's place in the chosen list. Its badge shows poz + 2
                    // because slot 1 is the START route, so the first pick shows "2".
                    int poz = kilkaLista.IndexOf(id);
                    bool wybrana = poz >= 0;
                    // Only unselected rows are disabled when the list is full; chosen rows keep
                    // their click action.
                    bool pelnaTu = !wybrana && pelna;
                    y += KilkaRow(warContent, y, w,
                        wybrana ? (poz + 2).ToString() : "+", nazwa, ile,
                        wybrana, pelnaTu, pelnaTu ? null : (Action)(() => KilkaKlik(rr.routeId)),
                        -1f, null) + 6f;
                }
            }
        }
        else if (bots == "cdainfo")
        {
            y += 2f;
            y += ListaH(y, w, "CdaH", ZSylwetki ? "CdA Z POMIARU" : "WŁASNE CdA");
            TMP_Text ci = EventUi.Text(warContent, "CdaInfo",
                ZSylwetki
                    ? "CdA z pomiaru ustawimy po oficjalnym potwierdzeniu. Wyślij je na " + CdaMail + "."
                    : "Żeby ustawić Twoje CdA, potrzebne jest oficjalne potwierdzenie z pomiaru. Wyślij je na " + CdaMail + ".",
                S(kom ? 14.5f : pion ? 18.5f : 17f), HudSkin.TextHi, UiRuntimeFonts.Bold, TextAlignmentOptions.TopLeft, true);
            // Measures the wrapped text at the scaled width, rounds up, and divides by `u` to
            // return to layout units.
            float cih = Mathf.Ceil(ci.GetPreferredValues(ci.text, S(w), 0f).y) / u;
            EventUi.TopLeft(ci.rectTransform, 0, S(y), S(w), S(cih));
            y += cih + KomDockGap;
            float ah = kom ? 40f : pion ? 54f : 48f;
            EventUi.TopLeft(EventUi.Button(warContent, "CdaMail", "NAPISZ NA " + CdaMail,
                EventUi.BtnStyle.Blue, CdaNapisz, out _, S(kom ? 13f : 16f), 12f).transform as RectTransform,
                0, S(y), S(w), S(ah));
            y += ah + 12f;
        }
        else if (bots == "odc")
        {
            y += 2f;
            y += ListaH(y, w, "OdcH", "ZACZNIJ 100 M PRZED");
            foreach (SegDto s in segs)
            {
                SegDto ss = s;
                // The listed start is 100 m before the segment and is shown clamped at zero. For
                // example, a segment at 60 m shows km 0.
                float abs = Mathf.Max(0f, s.start_m - 100f);
                y += Row(warContent, y, w, SegName(s), "km " + Km(abs),
                         stSeg == s.id, () => PickStart(RideStartMode.Segment, ss.start_m - 100f, ss.id)) + (kom ? 6f : 8f);
            }
        }

        // The note is placed after every block, so it always ends the column.
        if (note.Length > 0)
        {
            TMP_Text nt = EventUi.Text(warContent, "Notka", note,
                S(kom ? 14.5f : pion ? 18.5f : 17f), warn ? Amber : HudSkin.Muted, UiRuntimeFonts.Bold, TextAlignmentOptions.TopLeft, true);
            float noteH = Mathf.Ceil(nt.GetPreferredValues(note, S(w), 0f).y) / u;
            EventUi.TopLeft(nt.rectTransform, 0, S(y + 2f), S(w), S(noteH));
            y += noteH + KomDockGap;
        }

        // Stores the height in layout units. Outside Pion the content rect gets the scaled height,
        // with zero width delta.
        varH = y;
        if (!pion) warContent.sizeDelta = new Vector2(0, S(y));
    }

    /// <summary>
    /// Draws one variant card at (x, y) and returns its height in layout units. The card has three
    /// layouts: compact (title only, centred), inline (name and description side by side) and
    /// stacked (title above wrapped description).
    /// </summary>
    float VarTile(RectTransform parent, Var v, float x, float y, float w, float tfs, float sfs, bool compact, bool inline)
    {
        bool kom = uk == Uklad.Komputer;
        float padX = compact ? 8f : kom ? (inline ? 16f : 18f) : 14f;
        float padY = compact ? 12f : kom ? (inline ? 9f : 12f) : 11f;
        float inset = kom ? 2f : 3f;

        // The outer card is the border, lime when selected; the inset fill card on top leaves a
        // thin outline.
        UiSlantRect card = EventUi.Card(parent, "Var_" + v.key, v.on ? HudSkin.Lime : VarEdge, 0f, true);
        RectTransform cr = card.rectTransform;
        RectTransform fr = EventUi.Card(cr, "Fill", v.on ? VarFillOn : VarFill, 0f, false).rectTransform;
        EventUi.Stretch(fr, S(inset), S(inset), S(inset), S(inset));   // rameczka: ciemne pole, cienki obrys

        Button b = cr.gameObject.AddComponent<Button>();
        b.targetGraphic = card;
        b.transition = Selectable.Transition.None;
        // Click runs the variant's pick if one is set; `v.en` also decides interactivity and the
        // text colours.
        var pick = v.pick;
        b.onClick.AddListener(() => { if (pick != null) pick(); });
        b.interactable = v.en;

        Color c = v.en ? HudSkin.TextHi : VarDis;
        Color s = v.en ? HudSkin.Text2 : VarDis;

        TMP_Text top = EventUi.Text(fr, "T", v.title, S(tfs), c, UiRuntimeFonts.Display,
                                compact ? TextAlignmentOptions.Top : TextAlignmentOptions.TopLeft);
        EventUi.Ellipsis(top);
        // On Komputer, full tiles shrink long titles automatically between 12 and `tfs`.
        if (kom && !compact) { top.enableAutoSizing = true; top.fontSizeMin = S(12f); top.fontSizeMax = S(tfs); }
        // The title line is 1.25 × font size; for example, `tfs` 17.5 gives 21.875.
        float topH = tfs * 1.25f;
        float cardH;
        if (compact)
        {
            EventUi.TopLeft(top.rectTransform, S(padX), S(padY), S(w - padX * 2 - inset * 2), S(topH));
            // Height is two paddings, the title line and two insets. For example, padY 12, topH
            // 21.875 and inset 2 give 49.875.
            cardH = padY * 2 + topH + inset * 2;
        }
        else if (inline)
        {
            // nazwa po lewej, opis w tym samym kaflu — bez przejścia na dół
            float nameW = kom ? 86f : 110f;
            EventUi.TopLeft(top.rectTransform, S(padX), S(padY), S(nameW), S(topH));
            TMP_Text inl = EventUi.Ellipsis(EventUi.Text(fr, "S", v.sub,
                S(sfs), s, UiRuntimeFonts.Bold, TextAlignmentOptions.MidlineLeft));
            EventUi.TopLeft(inl.rectTransform, S(padX + nameW), S(padY), S(w - padX * 2 - nameW - inset * 2), S(topH));
            cardH = padY * 2 + topH + inset * 2;
        }
        else
        {
            EventUi.TopLeft(top.rectTransform, S(padX), S(padY), S(w - padX * 2 - inset * 2), S(topH));
            TMP_Text sub = EventUi.Text(fr, "S", v.sub, S(sfs), s, UiRuntimeFonts.Bold, TextAlignmentOptions.TopLeft, true);
            sub.lineSpacing = -4f;
            // The description is measured at its scaled width, then converted back to layout units
            // to size the card.
            float subH = Mathf.Ceil(sub.GetPreferredValues(v.sub, S(w - padX * 2 - inset * 2), 0f).y) / u;
            EventUi.TopLeft(sub.rectTransform, S(padX), S(padY + topH + 2f), S(w - padX * 2 - inset * 2), S(subH));
            cardH = padY * 2 + topH + 2f + subH + inset * 2;
        }
        // The card is positioned only after its height is known.
        EventUi.TopLeft(cr, S(x), S(y), S(w), S(cardH));
        return cardH;
    }

    /// <summary>
    /// Draws a fixed-height selectable row with a label and an optional right-hand value, and
    /// returns the row height.
    /// </summary>
    float Row(RectTransform parent, float y, float w, string label, string right, bool on, Action pick)
    {
        bool kom = uk == Uklad.Komputer;
        float rowH = kom ? 40f : 50f;
        UiSlantRect card = EventUi.Card(parent, "Row", on ? HudSkin.Lime : VarEdge, 0f, true);
        RectTransform cr = card.rectTransform;
        EventUi.TopLeft(cr, 0, S(y), S(w), S(rowH));
        RectTransform fr = EventUi.Card(cr, "Fill", on ? VarFillOn : VarFill, 0f, false).rectTransform;
        EventUi.Stretch(fr, S(2f), S(2f), S(2f), S(2f));

        Button b = cr.gameObject.AddComponent<Button>();
        b.targetGraphic = card;
        b.transition = Selectable.Transition.None;
        b.onClick.AddListener(() => pick());

        // An empty `right` gives zero width, so the label takes the whole row.
        float rightW = string.IsNullOrEmpty(right) ? 0f : kom ? 96f : 100f;
        float padX = kom ? 14f : 16f;
        EventUi.TopLeft(EventUi.Ellipsis(EventUi.Text(fr, "T", label, S(kom ? 14.5f : 17.5f), HudSkin.TextHi,
            UiRuntimeFonts.Bold, TextAlignmentOptions.MidlineLeft, false)).rectTransform,
            S(padX), 0, S(w - padX * 2 - rightW), S(rowH - 4f));
        if (rightW > 0f)
            EventUi.TopLeft(EventUi.Text(fr, "R", right, S(kom ? 13.5f : 16f), HudSkin.Text2,
                UiRuntimeFonts.Bold, TextAlignmentOptions.MidlineRight, false).rectTransform,
                S(w - padX - rightW), 0, S(rightW), S(rowH - 4f));
        return rowH;
    }

    /// <summary>
    /// Lays out caption, minus, value and plus side by side and returns the row height. On Komputer
    /// they sit at 0–132, 132–178, 178–290 and 290–336.
    /// </summary>
    float Stepper(RectTransform parent, float y, float w,
        string caption, string value, Action minus, Action plus)
    {
        bool kom = uk == Uklad.Komputer;
        float stepH = kom ? 42f : 52f;
        float b = kom ? 46f : 58f;
        float valW = kom ? 132f : 150f;
        float display = kom ? 112f : 96f;
        TMP_Text capTxt = EventUi.Text(parent, "StepCap", caption,
            S(kom ? 12f : 17f), HudSkin.Text2, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.MidlineLeft, false);
        if (kom) capTxt.characterSpacing = 6f;
        EventUi.TopLeft(capTxt.rectTransform, 0, S(y), S(valW), S(stepH));
        TMP_Text b0;
        // The buttons get no click handler; UiHoldRepeat carries the action instead.
        Button mb = EventUi.Button(parent, "StepMinus", "−", EventUi.BtnStyle.Ghost, null, out b0, S(kom ? 24f : 30f), 12f);
        EventUi.TopLeft(mb.transform as RectTransform, S(valW), S(y), S(b), S(stepH));
        mb.gameObject.AddComponent<UiHoldRepeat>().action = minus;
        EventUi.TopLeft(EventUi.Text(parent, "StepVal", value, S(kom ? 21f : KafelCut), HudSkin.TextHi,
            UiRuntimeFonts.Display, TextAlignmentOptions.Center).rectTransform, S(valW + b), S(y), S(display), S(stepH));
        Button pb = EventUi.Button(parent, "StepPlus", "+", EventUi.BtnStyle.Ghost, null, out b0, S(kom ? 24f : 30f), 12f);
        EventUi.TopLeft(pb.transform as RectTransform, S(valW + b + display), S(y), S(b), S(stepH));
        pb.gameObject.AddComponent<UiHoldRepeat>().action = plus;
        return stepH;
    }

    // co nakładka ma już pokazane — zmiana KADRU zmienia podpis, a nie wariant
    string PodSig() => kat + "|" + RouteId() + "|" + KadryOpcji.Wersja + "|" + (kat switch
        {
            "bots" => st.EffectiveBots + "|" + st.GhostRide,
            "solo" => st.Solo + "|" + st.EffectiveBots + "|" + st.GroupN,
            "diff" => st.DiffPct + "|" + ErgOn + PanelOk + Cps,
            "biegi" => st.GearFast + "|" + ErgOn + Cps,
            "krok" => st.GearStep + "|" + ErgOn + Cps + "|" + KrokPct(st.GearStep),
            "segs" => st.SegsOff + "|" + SegCdaOk + segsVer,
            "erg" => (st.Erg || Ftp) + "|" + ErgNo,
            "start" => stMode + "|" + segsVer + "|" + lastOk + StartOk,
            "trening" => "" + (Workout && WorkoutRun.Pending != null ? WorkoutRun.Pending.id : ""),
            "kilka" => kilkaOn + "" + KilkaOk + "|" + string.Join(",", kilkaLista),
            _ => "",
        });

    float PodH(float w)
    {
        // Outside Komputer, the start category uses 0.6 × w in Pion or w × 160/236 otherwise, and
        // every other category uses 16:9. For example, w 365 gives about 205.3, or about 247.5 for
        // start.
        if (uk != Uklad.Komputer) return kat == "start" ? (uk == Uklad.Pion ? w * 0.6f : w * 160f / 236f) : w * 9f / 16f;
        return pelny ? KomHudH : KomPodH;
    }
    /// <summary>
    /// Width depends on the layout and, on Komputer, on `pelny`.
    /// </summary>
    float PodW() => uk == Uklad.Komputer ? (pelny ? KomHudW : KomPodW) : uk == Uklad.Pion ? bw : 365f;
    /// <summary>
    /// Decides whether a category's preview is a full photo tile. Kilka and trening switch to
    /// photos when their own view is not available.
    /// </summary>
    bool ZdjecieKat() => kat switch { "start" => false, "diff" => false, "kilka" => !kilkaOn || !KilkaOk, "trening" => !Workout, _ => true };

    void BuildPreview()
    {
        // Clears the old preview before rebuilding.
        for (int q = podRoot.childCount - 1; q >= 0; q--) Destroy(podRoot.GetChild(q).gameObject);
        // These are reset so that the end of the build shows only a photo texture set during this
        // build.
        sv = null;
        // `pelny` must be set before PodW and PodH are read, because both depend on it.
        pelny = uk == Uklad.Komputer && ZdjecieKat();
        pillTxt = "";
        fotoTex = null;
        float w = PodW(), h = PodH(w);

        RectTransform vp;
        if (pelny)
        {
            vp = EventUi.Rect("Nakladki", podRoot);
            EventUi.TopLeft(vp, 0, 0, S(w), S(h));   // pełny kafel, bez okna przycinania
        }
        else
        {
            vp = EventUi.Card(podRoot, "Ramka", HudSkin.Navy3, 0f, false).rectTransform;
            EventUi.TopLeft(vp, 0, 0, S(w), S(h));
            // In framed mode the preview is clipped to the frame.
            vp.gameObject.AddComponent<RectMask2D>();
        }

        switch (kat)
        {
            case "start":
                BuildStartView(vp, w, h);
                break;

            case "kilka":
                BuildKilkaView(vp, w, h);
                break;

            case "trening":
                BuildTreningView(vp, w, h);
                break;

            case "diff":
                BuildProfilePanel(vp, w, h);
                break;

            case "erg":
                Photo(vp, w, h, KadrOpcji("erg"));
                ErgOverlay(vp, w, h, st.Erg || Ftp);
                break;

            case "biegi":
                Photo(vp, w, h, KadrOpcji("wolna"));   // jeden stały kafelek, bez nakładek
                break;

            case "krok":
                Photo(vp, w, h, KadrOpcji("wolna"));
                break;

            case "segs":
                Photo(vp, w, h, st.SegsOff ? KadrOpcji("czysto") : KadrOpcji("odcinki"));
                if (!st.SegsOff && SegCdaOk)
                    SegOverlay(vp, w, h);
                break;

            case "bots":
                RideBots b = st.EffectiveBots;
                // The photo follows the effective bot mode: ghost, pack, or no bots.
                Photo(vp, w, h, b == RideBots.Ghost ? KadrOpcji("duszek") : b == RideBots.Pack ? KadrOpcji("grupa") : KadrOpcji("bezbotow"));
                if (b == RideBots.Ghost)
                {
                    RideGhosts.Item chosenGhost = RideGhosts.Find(st.GhostRide);
                    // The ghost pill adds the ride's short date only when the chosen ride is found
                    // in the list.
                    Pill(vp, w, h, "DUSZEK" + (chosenGhost != null ? " · " + RideGhosts.ShortDate(chosenGhost.date) : ""));
                }
                break;

            case "solo":
                RideBots sb = st.EffectiveBots;
                Photo(vp, w, h, st.Solo
                    ? (sb == RideBots.Ghost ? KadrOpcji("duszek") : sb == RideBots.Pack ? KadrOpcji("skupienie_grupa") : KadrOpcji("skupienie"))
                    : KadrOpcji("inni"));
                if (st.Solo)
                    Pill(vp, w, h, sb == RideBots.Ghost ? "SKUPIENIE · DUSZEK"
                        : sb == RideBots.Pack ? "SKUPIENIE · GRUPA " + st.GroupN : "JEDZIESZ SAM");
                break;

            case "cda":
                Photo(vp, w, h, KadrOpcji("cda"));
                // The CdA pill has three cases. The chosen value is shown when choosing is allowed
                // and not standard, a measured value is marked as yours, and otherwise the default
                // 0.35 for everyone is shown.
                Pill(vp, w, h, CdaWybor && PanelOk && !st.StandardCda
                    ? "CdA " + PlCda(st.Cda) : ZSylwetki ? "CdA " + TwojeCda + " · TWOJE" : "CdA " + Pl2(0.35) + " · DLA KAŻDEGO");
                break;

            default:
                Photo(vp, w, h, KadrOpcji("wolna"));
                break;
        }
        // The scene photo is shown only when a texture was set, and it is cropped to 16:9.
        if (scenaFoto != null)
        {
            bool ok = fotoTex != null;
            EventUi.Show(scenaFoto, ok);
            if (ok)
            {
                scenaFoto.texture = fotoTex;
                scenaFoto.uvRect = RouteEntry.CoverUv(fotoTex, 1.7777778f);
            }
        }
    }

}
}
