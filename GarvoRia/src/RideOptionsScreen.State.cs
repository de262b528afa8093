/*
 * Holds the shared state of the ride options screen, its refresh loop and the layouts for its
 * three arrangements. Update polls every half second of unscaled time, and rebuilds the whole
 * canvas when the screen size or safe area changes. Refresh always redraws the caption and the
 * category tiles. It rebuilds the variants and the preview only when VarSig or PodSig differ from
 * the cached sigVar and sigPod, and clearing those caches forces a rebuild. LayoutBody then places
 * the preview, caption box and variants for the computer, landscape or portrait arrangement. In
 * portrait, tapping a tile opens a full-frame sheet for that category.
 */
using System;
using System.Collections.Generic;
using GarvoRia.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    public partial class RideOptionsScreen : MonoBehaviour
    {
        /// Wymuszenie wykrycia panelu do zrzutów: -1 = decyduje most, 0 = bez wsparcia, 1 = ze wsparciem.
        public static int DebugPanel = -1;

        /// Strony menu jazdy dla zrzutów: ROWER (części) i TRASA (okna opcji).
        public static class Tryb { public const int Okno = 0, Lista = 1; }

        /// <summary>
        /// Pc is a second name for Komputer with the same value, so a comparison against either one
        /// matches the same layout.
        /// </summary>
        enum Uklad { Pion, Poziom, Komputer, Pc = Komputer }

        /// <summary>
        /// Data for one variant entry: a key, two display strings, a selected flag, an enabled flag
        /// that starts true, and the action stored under pick.
        /// </summary>
        class Var
        {
            public string key, title, sub;
            public bool on, en = true;
            public Action pick;
        }

        /// <summary>
        /// One portrait category tile made by BuildKafle: its id from KatIds, the button, its
        /// slanted background, its RectTransform, the name text t and the value text v, which
        /// LayoutKafle fills in.
        /// </summary>
        class KatBtn
        {
            public string id;
            public Button btn;
            public UiSlantRect bg;
            public RectTransform rt;
            public TMP_Text t, v;
        }

        // Ta sama kolejność i długość w obu tablicach.
        static readonly string[] KatIds = { "trening", "erg", "start", "kilka", "diff", "biegi", "krok", "segs", "bots", "solo", "cda" };
        /// <summary>
        /// BuildKafle reads KatIds[i] and KatNames[i] with the same i, so a new category must go
        /// into both arrays at the same position.
        /// </summary>
        static readonly string[] KatNames = { "TRENING", "ERG W TRENINGU", "START NA TRASIE", "KILKA TRAS", "ODCZUWANIE PODJAZDÓW",
            "CZUŁOŚĆ BIEGÓW", "KROK BIEGU", "ODCINKI NA CZAS", "BOTY I DUSZEK", "SKUPIENIE", "CdA" };

        /// <summary>
        /// Amber marks a warning caption line and tile values that KatValue reports with tone 1.
        /// </summary>
        static readonly Color Amber = new Color(1f, 0.722f, 0.251f);
        static readonly Color VarDis = new Color(0.439f, 0.502f, 0.675f, 0.55f);
        static readonly Color OverlayDark = new Color(0.02f, 0.043f, 0.118f, 0.78f);
        static readonly Color VarEdge = new Color(1f, 1f, 1f, 0.12f);
        static readonly Color VarFill = new Color(0.043f, 0.086f, 0.22f, 0.96f);
        static readonly Color VarFillOn = new Color(0.078f, 0.141f, 0.329f, 1f);
        static readonly Color PanelDark = new Color(0.031f, 0.063f, 0.161f, 0.96f);
        static readonly Color SegSprint = new Color(0.184f, 0.49f, 1f);
        static readonly Color SegClimb = new Color(0.992f, 0.184f, 0.353f);
        /// <summary>
        /// Every visible tile gets this background again on each layout pass, before its button
        /// effect is rebased.
        /// </summary>
        static readonly Color KatBg = new Color(0.078f, 0.141f, 0.329f, 0.9f);
        static readonly Color CapBg = new Color(0.031f, 0.063f, 0.161f, 0.9f);
        static readonly Color WarBg = new Color(0.031f, 0.063f, 0.161f, 0.92f);
        static readonly Color StepBg = new Color(1f, 1f, 1f, 0.1f);

        /// <summary>
        /// LayoutCaptionOd divides measured text heights by u, so the heights it adds up stay in
        /// the same units as the layout constants that are passed through S.
        /// </summary>
        float u = 1f;
        /// <summary>
        /// kat is the category shown now and lastKat the one last opened from a tile. Both start at
        /// the first entry of KatIds.
        /// </summary>
        string kat = "trening", lastKat = "trening", katPrzewinieta = "";
        /// <summary>
        /// sigVar and sigPod cache the last VarSig and PodSig. Setting them to empty makes the next
        /// Refresh rebuild the variants and the preview.
        /// </summary>
        string stSeg = "", segsRoute = "", pillTxt = "", ostatniKadrTrasa, sigVar = "", sigPod = "";
        float scenaAspect = 1f;
        readonly List<SegDto> segs = new List<SegDto>();
        readonly List<string> kilkaLista = new List<string>();
        readonly HashSet<string> kilkaCzeka = new HashSet<string>();
        readonly List<KatBtn> kats = new List<KatBtn>();
        /// <summary>
        /// The dictionary is static, so its textures are shared by every instance of the screen and
        /// outlive a canvas rebuild.
        /// </summary>
        static readonly Dictionary<string, Texture2D> miniWykresy = new Dictionary<string, Texture2D>();

        /// Odświeża ekran: kategorie, warianty i podgląd tylko przy zmianie sygnatury, podpis zawsze.
        void Refresh()
        {
            // Refresh does nothing until Build has created the canvas. This also covers the short
            // gap during a rebuild in Update.
            if (canvas == null) return;
            // Niewidoczna kategoria (np. TRENING w teście FTP) ustępuje pierwszej widocznej.
            if (!KatVisible(kat)) foreach (var id in KatIds) if (KatVisible(id)) { kat = id; break; }
            // Chip trybu zmienia szerokość z napisem, więc zostaje dosunięty do prawej krawędzi.
            if (chip != null && chipT != null && chipT.text != ModeChip())
            {
                // The chip is updated only when its text differs from ModeChip, so an unchanged
                // mode costs no relayout.
                EventUi.SetChip(chip, ModeChip(), HudSkin.Blue, HudSkin.TextHi);
                // The chip's x is the frame width minus the chip width, which keeps its right edge
                // on bw. For example, with bw 600 and a chip 120 wide, the chip starts at 480 in
                // scaled units.
                chip.anchoredPosition = new Vector2(S(bw) - chip.sizeDelta.x, chip.anchoredPosition.y);
            }
            LayoutKats();
            string sv0 = VarSig();
            // The variants list is rebuilt only when its signature changes, so the half-second
            // polling does not recreate its objects every tick.
            if (sv0 != sigVar) { sigVar = sv0; BuildVariants(); }
            string sp = PodSig();
            // The preview follows the same rule, with its own signature from PodSig.
            if (sp != sigPod) { sigPod = sp; BuildPreview(); }
            UpdateStartView();
            // Caption returns a heading, two paragraphs and a warn flag. An empty paragraph is
            // later hidden by LayoutCaptionOd.
            Caption(out string h, out string p1, out string p2, out bool warn);
            capH.text = h; capP.text = p1; capP2.text = p2;
            capP2.color = warn ? Amber : HudSkin.Text2;
            // The start button label follows the active discipline: BIEGNIJ when running and JEDŹ
            // when riding.
            if (btnGoLabel != null) btnGoLabel.text = DyscyplinaGry.Bieganie ? "BIEGNIJ" : "JEDŹ";
            // Layout comes last because LayoutCaptionOd measures the caption texts that were just
            // assigned.
            LayoutBody();
        }

        void LayoutBody()
        {
            // The preview height is derived from its width, so both come from PodW first.
            float pw = PodW(), ph = PodH(pw);
            if (uk == Uklad.Komputer)
            {
                // Full mode moves the preview to the HUD position given by KomHudX and KomHudY.
                // Otherwise it sits at KomTop on the left edge.
                float py = pelny ? KomHudY : KomTop;
                EventUi.TopLeft(podRoot, S(pelny ? KomHudX : 0f), S(py), S(pw), S(ph));
                // The caption box starts 14 below the preview and reaches to 12 above the dock,
                // with a minimum of 40. For example, py 100 and ph 300 give capY 414, and with
                // KomDockY 700 the box is 274 high.
                float capY = py + ph + 14f;
                EventUi.TopLeft(capBox, 0f, S(capY), S(KomPodW), S(Mathf.Max(40f, KomDockY - 12f - capY)));
                if (capPill != null)
                {
                    // The pill shows only when pillTxt has text. Its chip text and colours are set
                    // only in that case.
                    EventUi.Show(capPill, pillTxt.Length > 0);
                    if (pillTxt.Length > 0) EventUi.SetChip(capPill, pillTxt, OverlayDark, Color.white);
                }
                // With a visible pill 30 high, the caption text starts at 40 so that it clears the
                // pill. Otherwise it starts at the top of the box.
                float cy = capPill != null && pillTxt.Length > 0 ? 40f : 0f;
                if (capPill != null) EventUi.TopLeft(capPill, 0f, 0f, capPill.sizeDelta.x, S(30f));
                LayoutCaptionOd(KomPodW, cy);
                // The variants column is as tall as KomWarMaxH but never taller than the space
                // between KomTop and 16 above the dock.
                float wh = Mathf.Min(KomWarMaxH, KomDockY - 16f - KomTop);
                if (warTlo != null) EventUi.TopLeft(warTlo, S(bw - KomWarW), S(KomTop), S(KomWarW), S(wh));
                // The variants content sits inside the right-hand background with a margin of 20
                // on the sides and 16 at the top and bottom, hence the widths and heights reduced
                // by 40 and 32.
                EventUi.TopLeft(warRoot, S(bw - KomWarW + 20f), S(KomTop + 16f), S(KomWarW - 40f), S(wh - 32f));
                return;
            }
            if (uk == Uklad.Poziom)
            {
                // In landscape the preview column starts at x 378 and the variants take everything
                // from x 756 to the right edge. dol is the lowest y that either column may reach.
                float x = 378f, top = PozKatTop, dol = bh - PionTop - 12f;
                EventUi.TopLeft(podRoot, S(x), S(top), S(pw), S(ph));
                EventUi.TopLeft(capBox, S(x), S(top + ph + 12f), S(pw), S(Mathf.Max(40f, dol - top - ph - 12f)));
                // The caption is inset 12 on both sides, so its texts are pw minus 24 wide.
                LayoutCaptionOd(pw - 24f, 12f, 12f);
                EventUi.TopLeft(warRoot, S(756f), S(top), S(bw - 756f), S(dol - top));
                return;
            }
            // Pion: kafle albo arkusz kategorii.
            EventUi.Show(pionContent, !arkusz);
            // In portrait either the tile grid or the category sheet is visible, never both. Only
            // the sheet needs the layout below.
            EventUi.Show(arkuszRoot, arkusz);
            if (!arkusz) return;
            if (arkT != null) arkT.text = KatNazwa(kat);
            if (arkV != null) arkV.text = KatValue(kat, out _);
            EventUi.TopLeft(podRoot, 0f, 0f, S(pw), S(ph));
            // In the sheet the preview, caption and variants stack from the top. For example, ph
            // 300 and a caption bottom at 120 put the caption box at 316 with height 134 and the
            // variants at 466. The scroll content height is then 466 + varH + 24.
            float y = ph + 16f;
            float capH0 = LayoutCaptionOd(bw, 14f);
            EventUi.TopLeft(capBox, 0f, S(y), S(bw), S(capH0 + 14f));
            y += capH0 + 30f;
            EventUi.TopLeft(warRoot, 0f, S(y), S(bw), S(varH));
            scrollContent.sizeDelta = new Vector2(0f, S(y + varH + 24f));
        }

        /// Podpis w ramce capBox: nagłówek i dwa akapity jeden pod drugim od góry; zwraca dół ostatniego.
        float LayoutCaptionOd(float w, float gora, float bok = 0f)
        {
            // Empty texts are hidden and take no space. Each shown text is measured at width S(w),
            // rounded up, and followed by an 8 gap. For example, gora 14, a heading 30 high, a
            // paragraph 40 high and an empty second paragraph return 100.
            float y = gora;
            foreach (var t in new[] { capH, capP, capP2 })
            {
                if (string.IsNullOrEmpty(t.text)) { t.gameObject.SetActive(false); continue; }
                t.gameObject.SetActive(true);
                float th = Mathf.Ceil(t.GetPreferredValues(t.text, S(w), 0f).y) / u;
                EventUi.TopLeft(t.rectTransform, S(bok), S(y), S(w), S(th));
                y += th + 8f;
            }
            return y;
        }

        void Update()
        {
            // Nothing is polled unless AnyOpen is true.
            if (!AnyOpen) return;
            // Zmiana rozmiaru ekranu albo bezpiecznego obszaru przebudowuje cały ekran.
            if (Screen.width != builtW || Screen.height != builtH || UiCzytelnosc.SafeArea != builtSafe)
            {
                // The old canvas is destroyed and canvas set to null before Build, so Build
                // creates a fresh one sized for the new screen.
                Destroy(canvas.gameObject); canvas = null;
                Build();
                canvas.gameObject.SetActive(true);
                // Cleared signatures make the following Refresh rebuild the variants and the
                // preview inside the new canvas.
                sigVar = sigPod = "";
                Refresh();
                return;
            }
            // Unscaled time keeps the half-second tick running even when the game's time scale is
            // zero.
            if (Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 0.5f;
            // Pobrania tras, lista duszków i treningi przychodzą w tle; sygnatury pomijają niezmienione części.
            KilkaPoPobraniu();
            Refresh();
        }

        // ---- telefon pionowo: kafle kategorii i arkusz -------------------------------

        void BuildKafle()
        {
            pionContent = EventUi.Rect("Kafle", frame);
            // The tile area fills the frame between PionTop and the footer. The arkusz sheet uses
            // the same rectangle.
            EventUi.TopLeft(pionContent, 0f, S(PionTop), S(bw), S(bh - PionTop - PionStopka));
            RectTransform tresc = EventUi.ScrollColumn(pionContent, "Scroll", 0f, out ScrollRect _);
            // The route card is the first 150 units of the scroll content. LayoutKafle starts the
            // hint and the tiles below it.
            kartaTrasy = EventUi.Card(tresc, "KartaTrasy", HudSkin.Navy3, 0f, false).rectTransform;
            EventUi.TopLeft(kartaTrasy, 0f, 0f, S(bw), S(150f));
            kartaFoto = EventUi.Rect("Foto", kartaTrasy).gameObject.AddComponent<RawImage>();
            kartaFoto.raycastTarget = false;
            EventUi.TopLeft(kartaFoto.rectTransform, 0f, 0f, S(240f), S(150f));
            // The photo is cropped to the 240 by 150 slot by CoverUv with aspect 1.6, and it is
            // hidden when there is no texture.
            Texture tex = KadrTrasy(RouteId(), Entry());
            kartaFoto.texture = tex;
            kartaFoto.enabled = tex != null;
            if (tex != null) kartaFoto.uvRect = RouteEntry.CoverUv(tex, 240f / 150f);
            RouteEntry en = Entry();
            // The card title prefers the entry's own name and falls back to RouteName, in
            // invariant upper case.
            kartaNazwa = EventUi.Text(kartaTrasy, "Nazwa", (en != null && !string.IsNullOrEmpty(en.name) ? en.name : RouteName()).ToUpperInvariant(),
                S(24f), HudSkin.TextHi, UiRuntimeFonts.Display, TextAlignmentOptions.TopLeft, true);
            EventUi.TopLeft(kartaNazwa.rectTransform, S(256f), S(16f), S(bw - 272f), S(70f));
            kartaFakty = EventUi.Ellipsis(EventUi.Text(kartaTrasy, "Fakty", Fakty(en), S(18f), HudSkin.Text2, UiRuntimeFonts.Bold, TextAlignmentOptions.TopLeft));
            EventUi.TopLeft(kartaFakty.rectTransform, S(256f), S(96f), S(bw - 272f), S(30f));
            podpowiedz = EventUi.Rect("Podpowiedz", tresc);
            // The hint says Dotknij on mobile platforms and Kliknij elsewhere.
            hintT = EventUi.Text(podpowiedz, "T", (BramevelPlatforma.Mobilna ? "Dotknij" : "Kliknij") + " kafel, żeby zmienić opcję.",
                S(18f), HudSkin.Muted, UiRuntimeFonts.Bold, TextAlignmentOptions.TopLeft, true);
            EventUi.Stretch(hintT.rectTransform, 0, 0, 0, 0);
            for (int i = 0; i < KatIds.Length; i++)
            {
                string id = KatIds[i];
                // Each click handler captures its own loop-local id. Clicking sets kat and
                // lastKat, switches arkusz on, and lets Refresh show the sheet for that category.
                Button btn = EventUi.Button(tresc, "Kat_" + id, "", EventUi.BtnStyle.Ghost, () =>
                {
                    kat = id; lastKat = id; arkusz = true;
                    Debug.Log("[opcje] arkusz: " + id);
                    Refresh();
                }, out TMP_Text btnT, S(12), 9);
                // The button's own label stays hidden, because the tile draws its name and value
                // in the two texts added below.
                btnT.gameObject.SetActive(false);
                KatBtn kb = new KatBtn { id = id, btn = btn, bg = btn.GetComponent<UiSlantRect>(), rt = btn.transform as RectTransform };
                kb.t = EventUi.Ellipsis(EventUi.Text(kb.rt, "T", KatNames[i], S(16f), HudSkin.Text2, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.TopLeft));
                kb.v = EventUi.Text(kb.rt, "V", "", S(22f), HudSkin.Lime, UiRuntimeFonts.Display, TextAlignmentOptions.TopLeft, true);
                kats.Add(kb);
            }
        }

        /// Kafle po dwa w rzędzie pod kartą trasy.
        void LayoutKafle()
        {
            // Tiles are half the frame width minus half the gap and 112 high. y starts after the
            // 150-unit route card and one gap.
            float gap = 12f, kw = (bw - gap) * 0.5f, kh = 112f, y = 150f + gap;
            EventUi.TopLeft(podpowiedz, 0f, S(y), S(bw), S(30f));
            y += 30f + gap;
            int n = 0;
            foreach (var c in kats)
            {
                // Hidden categories are skipped without using up a slot, so the visible tiles
                // close up with no holes.
                bool show = KatVisible(c.id);
                EventUi.Show(c.rt, show);
                if (!show) continue;
                c.v.text = KatValue(c.id, out int tone);
                c.bg.color = KatBg;
                // After the background colour is reset, the button effect is told to rebase its
                // tint.
                var fx = c.btn.GetComponent<UiButtonFx>(); if (fx != null) fx.RebaseTint();
                // Tone 2 gives a muted value, tone 1 amber, and anything else lime.
                c.v.color = tone == 2 ? HudSkin.Muted : tone == 1 ? Amber : HudSkin.Lime;
                // The column is n%2 and the row is n/2. For example, with bw 600 each tile is 294
                // wide, and the third visible tile (n 2) starts at x 0, y 204 + 124 = 328.
                EventUi.TopLeft(c.rt, S((n % 2) * (kw + gap)), S(y + (n / 2) * (kh + gap)), S(kw), S(kh));
                EventUi.TopLeft(c.t.rectTransform, S(KafelCut), S(14f), S(kw - KafelCut - 12f), S(24f));
                EventUi.TopLeft(c.v.rectTransform, S(KafelCut), S(44f), S(kw - KafelCut - 12f), S(60f));
                n++;
            }
            var tresc = kartaTrasy.parent as RectTransform;
            // The content height covers (n+1)/2 rows after the hint, so 7 visible tiles need 4
            // rows. This sets how far the column scrolls.
            tresc.sizeDelta = new Vector2(0f, S(y + ((n + 1) / 2) * (kh + gap)));
        }

        /// Arkusz kategorii na całą ramkę: nagłówek z WSTECZ i przewijana treść.
        RectTransform BuildArkusz()
        {
            // The sheet background is nearly opaque navy and covers the same area as the tiles.
            arkuszRoot = EventUi.Fill(frame, "Arkusz", new Color(HudSkin.Navy.r, HudSkin.Navy.g, HudSkin.Navy.b, 0.98f), true).rectTransform;
            EventUi.TopLeft(arkuszRoot, 0f, S(PionTop), S(bw), S(bh - PionTop - PionStopka));
            // The back button calls ArkuszZamknij, which returns to the tiles.
            EventUi.TopLeft(EventUi.Button(arkuszRoot, "Wstecz", "‹", EventUi.BtnStyle.Ghost, ArkuszZamknij, out TMP_Text _, S(30f), 12f).transform as RectTransform,
                0f, 0f, S(64f), S(64f));
            arkT = EventUi.Ellipsis(EventUi.Text(arkuszRoot, "Tytul", "", S(24f), HudSkin.TextHi, UiRuntimeFonts.Display, TextAlignmentOptions.TopLeft));
            EventUi.TopLeft(arkT.rectTransform, S(80f), S(4f), S(bw - 80f), S(30f));
            arkV = EventUi.Ellipsis(EventUi.Text(arkuszRoot, "Wartosc", "", S(18f), HudSkin.Lime, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.TopLeft));
            EventUi.TopLeft(arkV.rectTransform, S(80f), S(36f), S(bw - 80f), S(26f));
            RectTransform ramka = EventUi.Rect("Tresc", arkuszRoot);
            // The scrolling content starts 76 below the sheet's top, under the back button, the
            // title and the value.
            EventUi.Stretch(ramka, 0f, S(76f), 0f, 0f);
            RectTransform tresc = EventUi.ScrollColumn(ramka, "Scroll", 0f, out scroll);
            // The sheet starts hidden. LayoutBody shows it while arkusz is true, and the returned
            // column is where callers place the sheet's content.
            arkuszRoot.gameObject.SetActive(false);
            return tresc;
        }

        void ArkuszZamknij()
        {
            // Clearing arkusz before Refresh lets LayoutBody show the tiles again.
            arkusz = false;
            Refresh();
        }

        // ---- widoki komputera ---------------------------------------------------------

        void KilkaViewKom(RectTransform box, float w, float h, List<string> kolejnosc)
        {
            float pad = KafelCut;
            Naglowek(box, w, pad, 22f, "KOLEJNOŚĆ TRAS W TEJ JEŹDZIE", kolejnosc.Count + " " + KilkaTras.TrasySlowo(kolejnosc.Count));
            // Row height is at most 58 and otherwise shares the space left by the 56 header and 90
            // footer. Max(1, …) keeps an empty list from dividing by zero. For example, h 700 and
            // 5 routes give 110.8, which is capped to 58.
            float y = 56f, rh = Mathf.Min(58f, (h - 56f - 90f) / Mathf.Max(1, kolejnosc.Count));
            float sKm = 0f, sUp = 0f;
            for (int i = 0; i < kolejnosc.Count; i++, y += rh)
            {
                RouteEntry re = KilkaWpis(kolejnosc[i]);
                // Totals count only routes whose entry was found, so an unknown id adds no
                // kilometres or climbing.
                if (re != null) { sKm += re.km; sUp += re.elevM; }
                // Thumbnails are 8 shorter than the row and keep a 16:9 width.
                float th = rh - 8f, tw = th * 16f / 9f;
                Texture tex = KadrTrasy(kolejnosc[i], re);
                if (tex != null)
                {
                    RawImage r = EventUi.Rect("Kadr" + i, box).gameObject.AddComponent<RawImage>();
                    r.raycastTarget = false; r.texture = tex; r.uvRect = RouteEntry.CoverUv(tex, tw / Mathf.Max(1f, th));
                    EventUi.TopLeft(r.rectTransform, S(pad), S(y), S(tw), S(th));
                }
                // The first row is labelled START in lime. The others show their 1-based position.
                EventUi.TopLeft(EventUi.Text(box, "Nr" + i, i == 0 ? "START" : (i + 1).ToString(), S(15f), i == 0 ? HudSkin.Lime : HudSkin.Muted,
                    UiRuntimeFonts.Display, TextAlignmentOptions.MidlineLeft).rectTransform, S(pad + tw + 12f), S(y), S(70f), S(th));
                EventUi.TopLeft(EventUi.Ellipsis(EventUi.Text(box, "T" + i, (re != null && !string.IsNullOrEmpty(re.name) ? re.name : kolejnosc[i]).ToUpperInvariant(),
                    S(16f), Color.white, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.MidlineLeft)).rectTransform, S(pad + tw + 90f), S(y), S(w - 2f * pad - tw - 190f), S(th));
                if (re != null)
                    EventUi.TopLeft(EventUi.Text(box, "Km" + i, Pl1(re.km) + " km", S(14f), HudSkin.Text2, UiRuntimeFonts.Bold, TextAlignmentOptions.MidlineRight).rectTransform,
                        S(w - pad - 100f), S(y), S(100f), S(th));
            }
            // The totals row sits 78 above the bottom of the box. The exported file count is
            // always shown as 1.
            Liczby(box, pad, h - 78f, new[] { ("TRASY", kolejnosc.Count.ToString()), ("RAZEM", Pl1(sKm) + " KM"),
                ("W GÓRĘ", "+" + Mathf.RoundToInt(sUp) + " M"), ("PLIK .FIT", "1") });
        }

        void TreningViewKom(RectTransform box, float w, float h, WorkoutDef wd)
        {
            float pad = KafelCut;
            int total = WorkoutMath.TotalSec(wd);
            // A workout with no blocks array counts as zero blocks.
            int nb = wd.blocks != null ? wd.blocks.Length : 0;
            Naglowek(box, w, pad, 22f, "PRZEBIEG TRENINGU", (WorkoutRun.Name ?? "").ToUpperInvariant());
            // The mini chart fills the space between the 56 header and 100 above the bottom, and
            // is omitted when MiniWykres returns null.
            Texture2D mini = MiniWykres(wd);
            if (mini != null)
            {
                RawImage img = EventUi.Rect("Wykres", box).gameObject.AddComponent<RawImage>();
                img.raycastTarget = false; img.texture = mini;
                EventUi.TopLeft(img.rectTransform, S(pad), S(56f), S(w - 2f * pad), S(h - 56f - 100f));
            }
            // Total time is rounded to whole minutes. FTP comes from PlayerPrefs with 200 as the
            // default.
            Liczby(box, pad, h - 78f, new[] { ("CZAS", Mathf.RoundToInt(total / 60f) + " MIN"), (Bloki(nb), nb.ToString()),
                ("FTP", Mathf.RoundToInt(PlayerPrefs.GetFloat("bramevel.ftp", 200f)) + " W") });
        }
    }
}
