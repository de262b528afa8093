/*
 * Builds and lays out the body, footer and category dock of the ride-options screen, and turns the
 * selected category into option rows. BuildBody and BuildFooter create the caption texts, the
 * variant container and the footer buttons for the current layout `uk`. LayoutDok sizes and
 * positions the visible tiles in `kats` and moves `btnGo` into the dock row. Variants reads `kat`,
 * `st` and the availability flags to produce one `Var` per choice. Most `pick` callbacks write a
 * field of `st` or the screen and then call Refresh.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using GarvoRia.Core;

namespace GarvoRia { public partial class RideOptionsScreen : MonoBehaviour {

/// <summary>
/// Lazily builds a 1×32 vertical gradient texture shared by every instance through the static
/// `katCienTex` field; later calls return the cached object.
/// </summary>
static Texture2D KatCienTex() {
    if (katCienTex != null) return katCienTex;
    katCienTex = new Texture2D(1, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "OpcjeKatCien" };
    var px = new Color32[32];
    for (int y = 0; y < 32; y++) {
        // Each pixel samples its row centre, and smoothstep eases alpha from 0.94 down to 0. For
        // y=0, t=0.0156 and alpha rounds to 240 of 255; for y=31 it rounds to 0.
        float t = (y + 0.5f) / 32f, a = Mathf.Lerp(0.94f, 0f, Mathf.SmoothStep(0, 1, t));
        px[y] = new Color32(4, 11, 28, (byte)Mathf.RoundToInt(a * 255));
    }
    // The second Apply argument releases the CPU-side pixel copy, so this texture cannot be
    // written with SetPixels32 again.
    katCienTex.SetPixels32(px); katCienTex.Apply(false, true);
    return katCienTex;
}

/// <summary>
/// Counts the visible categories, shares the dock width between them after the go button, picks one
/// common value font size, then positions each tile, its two texts and the notch under the selected
/// tile.
/// </summary>
void LayoutDok() {
    int shown = 0;
    foreach (var k in kats) if (KatVisible(k.id)) shown++;
    // With eight or more tiles the go button, the slant cut and the padding all shrink so the
    // tiles keep usable width.
    bool tile = shown >= 8;
    float goW = tile ? 260f : KomGoW, vcut = tile ? 22f : KafelCut, pad = tile ? 12f : 16f;
    // For example, with bw 1600, a gap of 10 and 8 tiles: (1600 − 260 − 80) / 8 = 157.5 per tile,
    // and wBlok = 157.5 − 22 − 12 = 123.5.
    float w = shown > 0 ? (bw - goW - shown * KomDockGap) / shown : 0f;
    float wBlok = Mathf.Max(20f, w - vcut - pad);
    if (btnGo != null) EventUi.TopLeft((RectTransform)btnGo.transform, S(bw - goW), S(KomDockY), S(goW), S(KomDockH));
    float val = S(16f);
    foreach (var k in kats) {
        if (!KatVisible(k.id)) continue;
        // The font size is reset before measuring, so widths are taken at the base size of 16.
        k.v.fontSize = S(16f);
        // Each word is measured on its own because a word cannot wrap. Any word wider than the
        // block lowers `val` in proportion, and the smallest result over all tiles wins.
        foreach (var sl in KatValue(k.id, out int ctone).Split(' ')) {
            if (sl.Length == 0) continue;
            float wanted = k.v.GetPreferredValues(sl, 9999f, 0f).x;
            if (wanted > S(wBlok))
                val = Mathf.Min(val, S(16f) * S(wBlok) / wanted);
        }
    }
    // A 2% margin is applied, with a floor of 11.5. A 150-wide word in a 123.5 block gives 16 ×
    // 123.5 / 150 ≈ 13.17, then ≈ 12.91.
    val = Mathf.Max(S(11.5f), val * 0.98f);
    // `n` counts only visible tiles, so hidden ones leave no hole. `notchX` stays −1 when the
    // selected category is not visible.
    int n = 0; float notchX = -1f;
    foreach (var k in kats) {
        bool sel = KatVisible(k.id);
        EventUi.Show(k.rt, sel);
        if (!sel) continue;
        bool on = k.id == kat;
        string val_txt = KatValue(k.id, out int tone);
        // Assigns the text only when it changed.
        if (k.v.text != val_txt) k.v.text = val_txt;
        k.v.fontSize = val;
        k.bg.color = on ? HudSkin.Blue : KatBg;
        // RebaseTint runs after the background colour is set for this pass.
        var fx = k.btn.GetComponent<UiButtonFx>(); if (fx != null) fx.RebaseTint();
        k.t.color = on ? new Color(1, 1, 1, 0.86f) : HudSkin.Text2;
        // Tone 2 gives a muted value, tone 1 gives amber, and anything else gives lime, or white
        // on the selected tile.
        k.v.color = tone == 2 ? (on ? new Color(1, 1, 1, 0.7f) : HudSkin.Muted)
            : tone == 1 ? Amber : (on ? Color.white : HudSkin.Lime);
        float left = n * (w + KomDockGap);                       // a gap between, not a shared edge
        EventUi.TopLeft(k.rt, S(left), S(KomDockY), S(w), S(KomDockH));
        float natT = k.v.GetPreferredValues("A", S(wBlok), 0).y / u, lowT = k.v.GetPreferredValues("A\nA", S(wBlok), 0).y / u;
        // The value's wrapped height is clamped between the height of one line and two lines, so
        // it never reserves less than one line or more than two.
        float active = Mathf.Clamp(k.v.GetPreferredValues(val_txt, S(wBlok), 0).y / u, natT, lowT);
        // Title (15), gap (6) and value are placed from this top offset. For active = 20 the title
        // starts at 43.5 and the value at 64.5.
        float topg = (107f - active) * 0.5f;
        EventUi.TopLeft(k.t.rectTransform, S(vcut), S(topg), S(wBlok), S(15f));
        EventUi.TopLeft(k.v.rectTransform, S(vcut), S(topg + 15f + 6f), S(wBlok), S(active + 2f));
        if (on) notchX = left + w * 0.5f;
        n++;
    }
    // The notch is hidden when no visible tile is selected. Its y is negated because positions
    // grow downward from the top.
    if (notch != null) { EventUi.Show(notch, notchX >= 0f); notch.anchoredPosition = new Vector2(S(notchX), -S(KomDockY)); }
}

/// <summary>
/// Creates the preview root, variant root and caption box for the current layout, then the caption
/// texts inside capBox.
/// </summary>
void BuildBody() {
    // Cleared on every build because only the Komputer branch creates a new one.
    warTlo = null;
    if (uk == Uklad.Pion) {
        // In Pion everything goes inside one scrolling sheet, so the variants get no scroll of
        // their own and warContent is the root itself.
        scrollContent = BuildArkusz();
        podRoot = EventUi.Rect("Podglad", scrollContent);
        warRoot = EventUi.Rect("Warianty", scrollContent);
        warContent = warRoot;
        capBox = EventUi.Card(scrollContent, "Podpis", new Color(0, 0, 0, 0), 0, false).rectTransform;
        var cap_line = EventUi.Fill(capBox, "Kreska", new Color(1, 1, 1, 0.08f), false).rectTransform;
        // Anchors a 2-unit strip across the full width of the caption box's top edge.
        cap_line.anchorMin = new Vector2(0, 1); cap_line.anchorMax = Vector2.one; cap_line.pivot = new Vector2(0.5f, 1);
        cap_line.offsetMin = new Vector2(0, -S(2f)); cap_line.offsetMax = Vector2.zero;
    } else {
        bool komp = uk == Uklad.Komputer;
        podRoot = EventUi.Rect("Podglad", frame);
        capBox = EventUi.Card(frame, "Podpis", komp ? new Color(0, 0, 0, 0) : CapBg, 0, false).rectTransform;
        if (komp) { warTlo = EventUi.Card(frame, "WariantyTlo", WarBg, 0, true).rectTransform; }
        warRoot = EventUi.Rect("Warianty", frame);
        // Outside Pion the variant list gets its own scroll column, and `scroll` is set through
        // the out parameter.
        warContent = EventUi.ScrollColumn(warRoot, "Scroll", 0, out scroll);
    }
    bool k = uk == Uklad.Komputer, p = uk == Uklad.Pion;
    capPill = null;
    if (k) {
        // The pill exists only in Komputer and starts hidden with a single-space placeholder.
        // Elsewhere capPill stays null, so users must null-check it.
        capPill = EventUi.Chip(capBox, "Plakietka", " ", OverlayDark, Color.white, S(30f), S(12.5f));
        var lbl = capPill.GetComponentInChildren<TMP_Text>(true); if (lbl != null) lbl.fontStyle = FontStyles.Normal;
        capPill.gameObject.SetActive(false);
    }
    // Komputer and Pion share the heading size; the three text sizes differ per layout.
    capH = EventUi.Text(capBox, "H", "", S(k ? 23f : p ? 23f : 20f), HudSkin.Lime, UiRuntimeFonts.Display, TextAlignmentOptions.TopLeft, true);
    capP = EventUi.Text(capBox, "P", "", S(k ? 17f : p ? 21.5f : 19f), HudSkin.TextHi, UiRuntimeFonts.Bold, TextAlignmentOptions.TopLeft, true);
    capP2 = EventUi.Text(capBox, "P2", "", S(k ? 15.5f : p ? 20.5f : 18f), HudSkin.Text2, UiRuntimeFonts.Body, TextAlignmentOptions.TopLeft, true);
}

/// <summary>
/// Creates the defaults and go buttons plus the "remembered" text, then places them by layout.
/// </summary>
void BuildFooter() {
    bool k = uk == Uklad.Komputer, p = uk == Uklad.Pion;
    // Pion gets an opaque footer background that reaches 24 units past each side of the frame.
    if (p) EventUi.TopLeft(EventUi.Fill(frame, "StopkaTlo", new Color(HudSkin.Navy.r, HudSkin.Navy.g, HudSkin.Navy.b, 0.96f), false).rectTransform,
        S(-24f), S(bh - PionStopka + 4f), S(bw + 48f), S(204f));
    btnDefaults = EventUi.Button(frame, "BtnDefaults", "PRZYWRÓĆ DOMYŚLNE", p ? EventUi.BtnStyle.Secondary : EventUi.BtnStyle.Ghost, Defaults, out TMP_Text def_lbl, S(k ? 13f : p ? 17.5f : 17f), 12);
    def_lbl.textWrappingMode = TextWrappingModes.Normal;
    btnGo = EventUi.Button(frame, "BtnGo", "JEDŹ", EventUi.BtnStyle.Primary, Go, out btnGoLabel, S(k ? 34f : p ? 40f : 34f), 16f);
    if (k) {
        float y = bh - 42f;
        EventUi.TopLeft((RectTransform)btnDefaults.transform, 0, S(y), S(246f), S(42f));
        EventUi.TopLeft(EventUi.Text(frame, "Zapamietamy", Remembered, S(14.5f), HudSkin.Muted, UiRuntimeFonts.Bold, TextAlignmentOptions.Left).rectTransform, S(268f), S(y), S(700f), S(42f));
        // In Komputer the go button sits in the dock row. LayoutDok later resizes it when the dock
        // switches to tile mode.
        EventUi.TopLeft((RectTransform)btnGo.transform, S(bw - KomGoW), S(KomDockY), S(KomGoW), S(KomDockH));
        var go_skew = btnGo.GetComponent<UiSlantRect>();
        if (go_skew != null) go_skew.maxSkew = S(14f);
    } else if (!p) {
        // Layouts other than Komputer and Pion pack items right to left: go (330), gap 18, text
        // (250), gap 16, defaults (220). For bw 1600 they start at 1270, 1002 and 766.
        float y = bh - PionTop;
        EventUi.TopLeft((RectTransform)btnGo.transform, S(bw - 330f), S(y), S(330f), S(PionTop));
        EventUi.TopLeft(EventUi.Text(frame, "Zapamietamy", Remembered, S(17f), HudSkin.Muted, UiRuntimeFonts.Bold, TextAlignmentOptions.Left, true).rectTransform, S(bw - 330f - 18f - 250f), S(y), S(250f), S(PionTop));
        EventUi.TopLeft((RectTransform)btnDefaults.transform, S(bw - 330f - 18f - 250f - 16f - 220f), S(y + 8f), S(220f), S(64f));
    } else {
        // In Pion the go button spans the full width, with its bottom 6 units above the 46-unit
        // defaults row at the very bottom.
        EventUi.TopLeft((RectTransform)btnGo.transform, 0f, S(bh - 46f - 6f - 100f), S(bw), S(100f));
        EventUi.TopLeft((RectTransform)btnDefaults.transform, 0, S(bh - 46f), S(262f), S(46f));
        def_lbl.font = UiRuntimeFonts.Bold; def_lbl.fontStyle = FontStyles.UpperCase | FontStyles.Underline;
        def_lbl.color = HudSkin.Text2; def_lbl.alignment = TextAlignmentOptions.Left;
        def_lbl.enableAutoSizing = false; def_lbl.characterSpacing = 1f; EventUi.Stretch(def_lbl.rectTransform, 0, 0, 0, 0);
        var zapamietamy = EventUi.Text(frame, "Zapamietamy", RememberedPion, S(17f), HudSkin.Muted, UiRuntimeFonts.Bold, TextAlignmentOptions.Right);
        zapamietamy.enableAutoSizing = true; zapamietamy.fontSizeMin = S(16f); zapamietamy.fontSizeMax = S(17f); EventUi.TopLeft(zapamietamy.rectTransform, S(270f), S(bh - 46f), S(bw - 262f - 8f), S(46f));
    }
}

/// <summary>
/// Returns the option rows for the category `kat`. Through out parameters it also gives the key of
/// an extra panel, a note, whether the note is a warning, and a flag for compact rows. An unknown
/// category gives an empty list with empty outputs.
/// </summary>
List<Var> Variants(out string extra, out string note, out bool note_warn, out bool small) {
    extra = ""; note = ""; note_warn = false; small = false;
    // Touch wording is used on mobile and in every layout except Pc.
    var o = new List<Var>(); var c = Cfg; bool tch = BramevelPlatforma.Mobilna || uk != Uklad.Pc;
    switch (kat) {
        case "start":
            // Continuing is offered only when a last position exists. A lap note is added when
            // segments are on and the last position lies more than 0.5 m past segLapM.
            if (lastOk) { string sk = $"Skończyłeś na km {Km(lastM)} ({RideStart.DayLabel(lastAt)})"; if (segLap && !st.SegsOff && lastM > segLapM + 0.5f) sk += "\nCzas okrążenia liczy się tylko OD NOWA"; o.Add(new Var { key = "kont", title = "KONTYNUUJ", sub = sk, on = stMode == RideStartMode.Dalej, en = StartOk, pick = () => PickStart(RideStartMode.Dalej, lastM) }); }
            // A point-mode start under 1 m counts as the start line, which matches the point row
            // needing stM >= 1.
            o.Add(new Var { key = "nowa", title = "OD NOWA", sub = "Start na linii startu", on = stMode == RideStartMode.Linia || (stMode == RideStartMode.Punkt && stM < 1f), en = StartOk, pick = () => PickStart(RideStartMode.Linia, 0) });
            // Picking resolves a segment in this order: the stored one, the next one after stM,
            // then the first. The start is set 100 m before it.
            if (segs.Count > 0) o.Add(new Var { key = "odc", title = "PRZED ODCINKIEM", sub = "Start 100 m przed odcinkiem", on = stMode == RideStartMode.Odcinek, en = StartOk, pick = () => { var so = SegById(stSeg) ?? NextSeg(stM) ?? segs[0]; PickStart(RideStartMode.Odcinek, so.start_m - 100f, so.id); } });
            // The point row keeps the current point, or starts at half the route length when there
            // is none.
            o.Add(new Var { key = "punkt", title = "PUNKT NA MAPIE", sub = tch ? "Dotknij trasę albo profil" : "Kliknij trasę na mapie albo profil", on = stMode == RideStartMode.Punkt && stM >= 1f, en = StartOk, pick = () => PickStart(RideStartMode.Punkt, stM >= 1f ? stM : LenM() * 0.5f) });
            if (stMode == RideStartMode.Odcinek && StartOk) extra = "odc";
            if (!StartOk) { note = NPanel; note_warn = true; }
            break;
        case "kilka": {
            bool komp = uk == Uklad.Komputer;
            // When KilkaOk is false, the single-route row shows as selected whatever `kilkaOn`
            // holds.
            o.Add(new Var { key = "0", title = "JEDNA TRASA", sub = komp ? "Cała jazda na jednej trasie, jak dotąd" : "Jak dotąd", on = !kilkaOn || !KilkaOk, en = KilkaOk, pick = () => { kilkaOn = false; Refresh(); } });
            o.Add(new Var { key = "1", title = "KILKA TRAS", sub = komp ? "Do 6 tras po kolei, jeden plik .FIT" : "Do 6 tras po kolei", on = kilkaOn && KilkaOk, en = KilkaOk, pick = () => { kilkaOn = true; Refresh(); } });
            if (kilkaOn && KilkaOk) extra = "trasy";
            // Notes are chosen in priority order: unavailable, then the six-route limit, then the
            // layout hint.
            if (!KilkaOk) { note = NPanel; note_warn = true; }
            else if (kilkaOn && KilkaIle() >= 6) note = "Maksymalnie 6 tras w jednej jeździe.";
            else if (kilkaOn && uk != Uklad.Pc) note = "START NA TRASIE i duszek: tylko pierwsza trasa. Grupa botów jedzie na każdej. Po ostatniej trasie jazda trwa dalej w kółko.";
            break; }
        case "biegi":
            // All three gear-response rows are disabled when Cps is set.
            o.Add(new Var { key = "0", title = "STANDARD", sub = "Trenażer sam dochodzi do nowego oporu", on = st.GearFast == 0, en = !Cps, pick = () => { st.GearFast = 0; Refresh(); } });
            o.Add(new Var { key = "1", title = "SZYBKA", sub = "Nowy bieg czujesz od razu", on = st.GearFast == 1, en = !Cps, pick = () => { st.GearFast = 1; Refresh(); } });
            o.Add(new Var { key = "2", title = "BARDZO SZYBKA", sub = "Dla trenażerów, które długo zmieniają opór", on = st.GearFast == 2, en = !Cps, pick = () => { st.GearFast = 2; Refresh(); } });
            if (Cps) { note = "Twój miernik mocy nie zmienia oporu, więc ta opcja nic nie zmieni."; note_warn = true; }
            break;
        case "krok": {
            // Each tuple holds the stored step value, the title and the argument to KrokPct. Value
            // 0 is the fixed step with its own fixed text.
            var dkB = new[] { (1, "MAŁY", 1), (2, "ŚREDNI", 2), (3, "DUŻY", 3), (0, "STAŁY", 0) };
            foreach (var d in dkB) o.Add(new Var { key = d.Item1.ToString(), title = d.Item2,
                // The whole sentence goes through Jezyk.T: "Ok." before the number can't be a phrase pair.
                sub = d.Item1 == 0 ? "Bieg dokłada 0,9 % nachylenia, jak do 1.1.4" : string.Format(Jezyk.T("Ok. {0} % oporu na bieg, " + (d.Item1 == 1 ? "najdrobniej" : d.Item1 == 3 ? "mniej klikania" : "jak w kasecie")), KrokPct(d.Item3)),
                on = st.GearStep == d.Item1, en = !Cps, pick = () => { st.GearStep = d.Item1; Refresh(); } });
            if (Cps) { note = "Twój miernik mocy nie zmienia oporu, więc ta opcja nic nie zmieni."; note_warn = true; }
            break; }
        case "segs": {
            string cda = "Z własnym CdA ta jazda i tak jest poza rankingami odcinków.";
            o.Add(new Var { key = "1", title = "WSZYSTKIE", sub = "Liczą się same, bez klikania START", on = !st.SegsOff, en = SegCdaOk, pick = () => { st.SegsOff = false; Refresh(); } });
            o.Add(new Var { key = "0", title = "BEZ ODCINKÓW", sub = "Nic nie mierzymy, nic nie zasłania ekranu", on = st.SegsOff, en = SegCdaOk, pick = () => { st.SegsOff = true; Refresh(); } });
            if (!SegCdaOk) { note = cda; note_warn = true; }
            break; }
        case "erg":
            // An FTP test shows ERG as on even when st.Erg is false. Both rows are disabled during
            // an FTP test or when ERG is unsupported.
            o.Add(new Var { key = "1", title = "ERG WŁĄCZONY", sub = "Trenażer trzyma moc z treningu", on = st.Erg || Ftp, en = !Ftp && !ErgNo, pick = () => { st.Erg = true; Refresh(); } });
            o.Add(new Var { key = "0", title = "BEZ ERG", sub = "Moc trzymasz przerzutkami", on = !st.Erg && !Ftp, en = !Ftp && !ErgNo, pick = () => { st.Erg = false; Refresh(); } });
            // Only the unsupported-ERG note is flagged as a warning; the FTP note is not.
            note = Ftp ? "Test FTP zawsze prowadzi ERG." : ErgNo ? "Twój trenażer nie obsługuje ERG, cele trzymasz sam." : ""; note_warn = ErgNo;
            break;
        case "trening":
            // This category has a single row with no `en` set; the workout list comes from the
            // "treningi" extra panel.
            o.Add(new Var { key = "bez", title = "BEZ TRENINGU", sub = "Wolna jazda w swoim tempie", on = !Workout, pick = TreningBez });
            extra = "treningi";
            if (Treningi().Count == 0) note = "Nie masz jeszcze zapisanych treningów. Utwórz pierwszy albo zaimportuj plan w TRENINGI.";
            break;
        case "bots":
            bool solo = st.Solo && PanelOk;
            o.Add(new Var { key = "brak", title = "BEZ BOTÓW", sub = solo ? "Na trasie tylko Ty" : "Na trasie Ty i inni gracze", on = st.Bots == RideBots.Brak, pick = () => { st.Bots = RideBots.Brak; Refresh(); } });
            o.Add(new Var { key = "grupa", title = "GRUPA", sub = "Po dwóch, zmiana na czele co 30 s", on = st.Bots == RideBots.Grupa, pick = () => { st.Bots = RideBots.Grupa; Refresh(); } });
            // The ghost row exists only when the config enables it. Picking it also requests the
            // ghost list for the current route.
            if (c.ro_ghost_on != 0) o.Add(new Var { key = "duszek", title = "DUSZEK", sub = "Twoja wcześniejsza jazda", on = st.Bots == RideBots.Duszek, pick = () => { st.Bots = RideBots.Duszek; RideGhosts.RequestList(Bridge, RouteId()); Refresh(); } });
            // The extra panel follows the stored bot choice: a group count, a ghost ride list, or
            // none.
            extra = st.Bots == RideBots.Grupa ? "ile" : st.Bots == RideBots.Duszek ? "jazdy" : "";
            note = BotsNote(out note_warn);
            break;
        case "solo":
            o.Add(new Var { key = "0", title = "WYŁĄCZONE", sub = "Widzisz innych graczy", on = !st.Solo, en = PanelOk, pick = () => { st.Solo = false; Refresh(); } });
            o.Add(new Var { key = "1", title = "WŁĄCZONE", sub = "Bez innych graczy, boty i duszek mogą jechać", on = st.Solo, en = PanelOk, pick = () => { st.Solo = true; Refresh(); } });
            if (!PanelOk) { note = NPanel; note_warn = true; }
            break;
        case "diff": {
            // Difficulty rows are compact. They are enabled only when the panel is available, the
            // power meter can change resistance and ERG is off.
            small = true; bool free = PanelOk && !Cps && !ErgOn;
            var miB = new[] { (0, "Płasko"), (25, "Lekko"), (50, "Połowa nachylenia"), (75, "Prawie jak w terenie"), (100, "Jak w terenie"), (125, "Mocniej niż w terenie"), (150, "Dużo mocniej") };
            // Only presets inside the configured inclusive range [ro_diff_min, ro_diff_max] are
            // listed.
            foreach (var mi in miB) if (mi.Item1 >= c.ro_diff_min && mi.Item1 <= c.ro_diff_max) o.Add(new Var { key = mi.Item1.ToString(), title = mi.Item1 + " %", sub = mi.Item2, on = st.DiffPct == mi.Item1, en = free, pick = () => { st.DiffPct = mi.Item1; Refresh(); } });
            extra = free ? "dokl" : "";
            note = !PanelOk ? NPanel : Cps ? "Twój miernik mocy nie zmienia oporu, ta opcja nic tu nie zmieni." : ErgOn ? "W ERG trenażer trzyma moc z treningu. Odczuwanie zadziała, gdy wyłączysz ERG." : "";
            note_warn = note.Length > 0;
            break;
        }
        case "cda": {
            // Without a CdA choice, a single row with no pick is shown: the rider's own value if
            // it comes from height and weight, otherwise the default 0.35. Each branch leaves
            // through its own break.
            if (!CdaWybor && ZSylwetki) { o.Add(new Var { key = "std", title = TwojeCda + " · TWOJE", sub = "Ze wzrostu i wagi: " + SylwetkaTxt(), on = true }); extra = "cdainfo"; note = "Opór powietrza liczy się z Twojego wzrostu i wagi w każdej jeździe i w wyścigach Ligi. Wzrost podajesz raz, potem jest zamrożony."; break; }
            if (!CdaWybor) { o.Add(new Var { key = "std", title = Pl2(0.35) + " · DOMYŚLNE", sub = "Takie CdA ma każdy zawodnik", on = true }); extra = "cdainfo"; note = "Na etapach Ligi CdA ustawia się samo z Twojego wzrostu i wagi. Wzrost podajesz raz w profilu na portal-zawodnika.example. Zmienione CdA nie jest brane pod uwagę we wszystkich wyścigach, tylko w oznaczonych."; break; }
            // `own` is read once when the rows are built, so picking this row stores that value.
            if (ZSylwetki) { double own = RideOpts.OwnCda; o.Add(new Var { key = "own", title = TwojeCda, sub = "TWOJE · ze wzrostu i wagi", on = st.StandardCda, en = PanelOk, pick = () => { st.Cda = own; Refresh(); } }); }
            var cdaB = new[] { ("WYPROSTOWANA", 0.40), ("SZOSOWA", 0.35), ("AERO", 0.30), ("CZASÓWKA", 0.25) };
            // Presets are kept within the configured range, with a 1e-6 tolerance. A preset lights
            // up only when it matches st.Cda within 0.005 and, if the own row exists, the standard
            // flag is off, so the two never light together.
            foreach (var ci in cdaB) if (ci.Item2 >= c.ro_cda_min - 1e-6 && ci.Item2 <= c.ro_cda_max + 1e-6) o.Add(new Var { key = Pl2(ci.Item2), title = Pl2(ci.Item2), sub = ci.Item1 + (!ZSylwetki && Math.Abs(ci.Item2 - 0.35) < 0.005 ? " · standard Ligi" : ""), on = (!ZSylwetki || !st.StandardCda) && Math.Abs(st.Cda - ci.Item2) < 0.005, en = PanelOk, pick = () => { st.Cda = ci.Item2; Refresh(); } });
            extra = PanelOk ? "dokl" : ""; note = !PanelOk ? NPanel : !st.StandardCda ? "Ta jazda nie wejdzie do rankingów odcinków na czas." : ""; note_warn = note.Length > 0;
            break; }
    }
    // Any unmatched category falls through to here with no rows.
    return o;
}
} }
