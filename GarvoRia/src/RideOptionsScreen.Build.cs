/*
 * Builds the ride-options UI and records the screen size and safe area it was built for. Build
 * measures the canvas and safe insets, picks one of three layouts into uk with a scale u, and
 * creates the scrim, the background and, for the desktop layout, the scene strip. It then places
 * the centred frame and calls BuildHeader, BuildKats, BuildBody and BuildFooter in that order. The
 * header and category code read uk, u, bw and bh, so they depend on Build setting them first.
 * BuildKats makes one button per category id, and LayoutKats later shows, colours and places them.
 * In the scrolling phone column, LayoutKats also keeps the active row in view and toggles edge
 * shadows through KatDoWidoku and KatCienie.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using GarvoRia.Core;

namespace GarvoRia
{
    // Opcje jazdy - ekran jednostronicowy. Trzy układy:
    //   - KOMPUTER: trasa zwinięta w jeden wiersz z minimapą, scena w kadrze
    //     nad panelem.
    //   - TELEFON POZIOMO: kategorie w przewijanej kolumnie.
    //   - TELEFON PIONOWO: oddzielny układ z kaflami.
    public partial class RideOptionsScreen : MonoBehaviour
    {
        void Build()
        {
            canvas = EventUi.MakeCanvas("RideOptionsCanvas", Sort, transform);
            // Remembers the screen size and safe area this build was made for, and resets kats,
            // sigVar, sigPod and sv so nothing from an earlier build carries over.
            builtW = Screen.width; builtH = Screen.height; builtSafe = UiCzytelnosc.SafeArea;
            kats.Clear(); sigVar = sigPod = ""; sv = null;

            float za = EventUi.Readable(canvas);
            // Canvas size and safe insets are divided by the readability factor za, so all layout
            // maths below works in those reduced units.
            Vector2 cv = EventUi.CanvasSize() / za; Vector4 ins = EventUi.SafeInsets() / za;
            cvSize = cv;
            insets = ins;
            // sw and sh are the safe area: the canvas minus the insets on opposite sides.
            float sw = cv.x - ins.x - ins.z, sh = cv.y - ins.y - ins.w;

            float w, h;
            // A canvas taller than it is wide means phone portrait; otherwise the choice is
            // between the horizontal phone layout and the desktop layout.
            if (cv.x < cv.y)
            {
                uk = Uklad.Pion;
                // Portrait scale fits a 608-unit design width into the safe width less a 32-unit
                // margin. For example, sw 400 gives 368/608 ≈ 0.61, which is clamped up to 0.75,
                // and w is then capped at the real 368.
                u = Mathf.Clamp((sw - 32f) / 608f, 0.75f, 1.6f);
                w = Mathf.Min(sw - 32f, 608f * u);
                h = sh - 16f;
            }
            else
            {
                float pw = sw - PionTop, ph = sh - 40f;
                // Desktop is tried only when at least 820 units of height remain. It is dropped
                // again if its own fit scale against KomW×KomH is under 0.78, and in that case pw
                // and ph keep their phone margins.
                uk = ph < 820f ? Uklad.Poziom : Uklad.Komputer;
                if (uk == Uklad.Komputer)
                {
                    float kw = sw - 144f, kh = sh - 106f;
                    u = Mathf.Min(kw / KomW, kh / KomH);
                    if (u < 0.78f) uk = Uklad.Poziom;
                    else { pw = kw; ph = kh; }
                }
                float aw = uk == Uklad.Komputer ? KomW : 1316f, ah = uk == Uklad.Komputer ? KomH : 608f;
                // The design size is KomW×KomH for desktop and 1316×608 otherwise, and u is the
                // smaller fit ratio clamped to 0.6–1.4. For example, pw 1000 and ph 500 give
                // min(0.76, 0.82) = 0.76, so w = 1000 and h = min(500, 608·0.76 ≈ 462).
                u = Mathf.Clamp(Mathf.Min(pw / aw, ph / ah), 0.6f, 1.4f);
                // Szerokość bierze się z tego, co faktycznie mieści się w pasie bezpiecznym.
                w = Mathf.Min(pw, aw * u);
                // Because the clamp can push u above the fit ratio, this Min keeps the frame from
                // outgrowing the available height.
                h = Mathf.Min(ph, ah * u);
            }
            // bw and bh are the frame size divided by u, the extent that the header and category
            // code position against.
            bw = w / u; bh = h / u;

            // Zaciemnienie blokuje kliknięcia pod ekranem.
            EventUi.Fill(canvas.transform, "Scrim", HudSkin.Navy, true).gameObject.AddComponent<Button>().transition = Selectable.Transition.None;

            // Pion: dedykowana grafika events_bg_pion. Poziom / Komputer: events_bg.
            Sprite spr = (uk == Uklad.Pion) ? Resources.Load<Sprite>("EventsBg/events_bg_pion") : null;
            // Portrait falls back to the shared background when its own sprite is missing. With
            // neither sprite, tloBg and tloDim stay null and no background or dim layer is made.
            if (spr == null) spr = Resources.Load<Sprite>("EventsBg/events_bg");
            tloBg = null; tloDim = null;
            if (spr != null)
            {
                RectTransform bgRt = EventUi.Rect("Bg", canvas.transform);
                Image bgImg = bgRt.gameObject.AddComponent<Image>();
                bgImg.sprite = spr;
                bgImg.color = Color.white;
                bgImg.raycastTarget = false;
                bgImg.preserveAspect = false;
                FullScreenCover.EnsureCover(bgImg);   // czysta skala UI; nie AspectRatioFitter
                UiTla.Przyciemnij(bgImg);
                tloBg = bgRt.gameObject;
                // The dim layer is created after the image so it draws over it, darkening the
                // background with navy at 0.84 alpha.
                tloDim = EventUi.Fill(canvas.transform, "Dim", new Color(HudSkin.Navy.r, HudSkin.Navy.g, HudSkin.Navy.b, 0.84f), false).gameObject;
            }

            scena = null; scenaKadr = null; scenaFoto = null;
            if (uk == Uklad.Komputer)
            {
                // Scene height is the gap between the canvas top and the frame top, plus
                // KomScena·u reaching into the panel. The gap is half the spare height, corrected
                // for the frame's safe-area offset, so cv.y 1080, h 900 and even insets give 90 +
                // KomScena·u.
                float scenaH = Mathf.Max(0f, (cv.y - h) * 0.5f - (ins.w - ins.y) * 0.5f) + KomScena * u;
                scena = EventUi.Rect("Scena", canvas.transform);
                scena.anchorMin = new Vector2(0, 1);
                scena.anchorMax = new Vector2(1, 1);
                scena.pivot = new Vector2(0.5f, 1);
                scena.anchoredPosition = Vector2.zero;
                scena.sizeDelta = new Vector2(0, scenaH);
                // Max(1) keeps a zero-height scene from dividing by zero.
                scenaAspect = cv.x / Mathf.Max(1f, scenaH);
                scenaKadr = EventUi.Rect("Kropki", scena).gameObject.AddComponent<RawImage>();
                scenaKadr.raycastTarget = false;
                // Plansza z domeny jest osobną warstwą za panelem (`scenaFoto`).
                scenaFoto = EventUi.Rect("Kadr", scena).gameObject.AddComponent<RawImage>();
                scenaFoto.raycastTarget = false;
                RectTransform fotoRt = scenaFoto.rectTransform;
                fotoRt.anchorMin = fotoRt.anchorMax = new Vector2(0f, 1f);
                fotoRt.pivot = new Vector2(0.5f, 1f);
                // lewo is the frame's left edge in canvas units and uses the same centring offset
                // the frame gets below, so the photo sits KomFotoCx·u from that edge.
                float lewo = (cv.x - w) * 0.5f + (ins.x - ins.z) * 0.5f;
                fotoRt.anchoredPosition = new Vector2(lewo + KomFotoCx * u, 0f);
                // The photo keeps a 16:9 box at the full scene height and starts hidden.
                fotoRt.sizeDelta = new Vector2(scenaH * 16f / 9f, scenaH);
                scenaFoto.gameObject.SetActive(false);
                RawImage cien = EventUi.Rect("Cien", scena).gameObject.AddComponent<RawImage>();
                cien.raycastTarget = false;
                cien.texture = CienTex();
                Texture2D tlo = Resources.Load<Texture2D>("OpcjeKadry/tlo");
                // When the scene texture exists it replaces the full-screen background, so tloBg
                // and tloDim are hidden. Without it the whole scene strip is switched off.
                if (tlo != null)
                {
                    scenaKadr.texture = tlo;
                    scenaKadr.uvRect = CoverUvY(tlo, scenaAspect, 0.42f);
                    EventUi.Show(tloBg, false); EventUi.Show(tloDim, false);
                }
                else scena.gameObject.SetActive(false);   // brak sceny - zostaje samo tło
            }

            frame = EventUi.Rect("Frame", canvas.transform);
            // The frame is centred on the canvas and shifted by half the difference of opposite
            // insets, which centres it inside the safe area rather than the whole screen.
            EventUi.Place(frame, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2((ins.x - ins.z) * .5f, (ins.w - ins.y) * .5f), new Vector2(w, h));
            // These run only after frame, uk, u, bw and bh are set, which the header and category
            // builders read.
            BuildHeader(); BuildKats(); BuildBody(); BuildFooter();
        }

        // ------------------------------------------------------------------ pasek

        void BuildHeader()
        {
            RouteEntry en = Entry();
            bool komp = uk == Uklad.Komputer, pion = uk == Uklad.Pion;
            // Header band height, back-button width and back-button height differ per layout and
            // are given in the same units as bw.
            float pas = komp ? 64f : pion ? 68f : 62f;
            float btnW = komp ? 144f : 68f;
            float btnH = komp ? PozKatCien : pion ? 64f : 58f;

            // --- lewa: powrót.
            EventUi.TopLeft(EventUi.Button(frame, "BtnBack", komp ? "‹  WSTECZ" : "‹", EventUi.BtnStyle.Ghost, Cancel, out TMP_Text _, S(komp ? 15 : 30), 12).transform as RectTransform,
                            0, S((pas - btnH) * .5f), S(btnW), S(btnH));

            // --- tytuł.
            float tx = btnW + (komp ? 24 : 16);
            // Desktop and portrait reserve KomGoW for the title; the horizontal phone layout
            // reserves 290.
            float ttw = komp ? KomGoW : (pion ? KomGoW : 290f);
            titleT = EventUi.Text(frame, "Title", DyscyplinaGry.Bieganie ? "OPCJE BIEGU" : "OPCJE JAZDY", S(komp ? 30 : 29), HudSkin.TextHi, UiRuntimeFonts.Display, TextAlignmentOptions.MidlineLeft, false);
            EventUi.TopLeft(titleT.rectTransform, S(tx), 0, S(ttw), S(pas));

            // --- chip trybu, po prawej i wyrównany do środka paska.
            float ch = komp ? 31 : 40;
            chip = EventUi.Chip(frame, "Tryb", ModeChip(), HudSkin.Blue, HudSkin.TextHi, S(ch), S(komp ? 12.5f : 16));
            chipT = chip.GetComponentInChildren<TMP_Text>(true);
            // The chip sizes itself to its text, so its width is read back and divided by u before
            // the chip is pinned to the right edge at bw − chw.
            float chw = chip.sizeDelta.x / u;
            EventUi.TopLeft(chip, S(bw - chw), S((pas - ch) * .5f), S(chw), S(ch));

            // The name falls back to RouteName() when there is no entry or its name is empty.
            // routeMeta is empty without an entry.
            string routeName = en != null && !string.IsNullOrEmpty(en.name) ? en.name : RouteName(), routeMeta = Fakty(en);
            // While a full multi-route ride is pending, its title and a lowercased subtitle with
            // the distance replace the single route's name and facts.
            if (KilkaTrasJazda.CzekaPelna) { routeName = PelnaTrasa.Tytul(KilkaTrasJazda.CzekaPelnaCykl); routeMeta = PelnaTrasa.Podtytul(KilkaTrasJazda.CzekaPelnaIle).ToLowerInvariant() + " · " + Pl1(KilkaTrasJazda.CzekaPelnaKm) + " km"; }

            if (komp)
            {
                // --- KOMPUTER: minimapa + nazwa trasy w jednym wierszu, dosunięte do chipa.
                float nx = tx + ttw + 20f;
                // right leaves a 14-unit gap before the chip. mw starts as the space between the
                // title and the chip minus 58, and is never under 120 at this point.
                float right = bw - chw - 14f;
                float mw = Mathf.Max(120f, right - nx - 58f);
                // Kafel jest tylko tak szeroki, jak dłuższy z dwóch tekstów.
                TMP_Text nT = EventUi.Ellipsis(EventUi.Text(frame, "TrasaNazwa", routeName.ToUpperInvariant(), S(17), HudSkin.TextHi, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.BottomLeft, false));
                TMP_Text fT = EventUi.Ellipsis(EventUi.Text(frame, "TrasaFakty", routeMeta, S(14), HudSkin.Text2, UiRuntimeFonts.Bold, TextAlignmentOptions.TopLeft, false));
                // Both texts are measured on a single line (a 4000-wide box) and divided by u like
                // the chip width. The longer one plus 8 caps mw, so a short name gives a narrow
                // block that can fall below the 120 floor.
                float dlugaNazwa = Mathf.Max(nT.GetPreferredValues(nT.text, 4000f, 100f).x, fT.GetPreferredValues(fT.text, 4000f, 100f).x) / u + 8f;
                mw = Mathf.Min(mw, dlugaNazwa);
                // The text block ends at right. The minimap goes a further 14 units left,
                // PozKatCien wide and 55 tall.
                float mx = right - mw;
                EventUi.TopLeft(nT.rectTransform, S(mx), S(5), S(mw), S(PozKatZapas));
                EventUi.TopLeft(fT.rectTransform, S(mx), S(36), S(mw), S(22));
                MiniMap(frame, mx - 14 - PozKatCien, 4.5f, PozKatCien, 55);
                // Desktop has no more header content, so the phone branch is skipped.
                return;
            }
            // Portrait adds no route text to the header.
            if (!pion)
            {
                // Poziom: nazwa + fakty JEDNĄ linią, ucięte '…'.
                float tx2 = tx + ttw + 6;
                float right = bw - chw - 16;
                // The separator is added only when routeMeta is non-empty, and the label keeps at
                // least 60 units even when the chip crowds it.
                EventUi.TopLeft(EventUi.Ellipsis(EventUi.Text(frame, "TrasaNazwa", routeName.ToUpperInvariant() + (routeMeta.Length > 0 ? "  ·  " + routeMeta : ""),
                                S(18), HudSkin.Text2, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.MidlineLeft, false)).rectTransform,
                                S(tx2), 0, S(Mathf.Max(60f, right - tx2)), S(pas));
            }
        }

        // Fakty trasy: miasto · km · przewyższenie · max nachylenie. Brak pola = brak wpisu.
        static string Fakty(RouteEntry e)
        {
            // No entry yields an empty string, which the horizontal header uses to leave out the
            // separator.
            if (e == null) return "";
            List<string> p = new List<string>(4);
            if (!string.IsNullOrEmpty(e.city)) p.Add(e.city.Trim());
            // Each part is added only when present and positive, so zero or negative values are
            // left out. For example, city "Gdańsk " with elevM 512.4 and nothing else gives
            // "Gdańsk · +512 m".
            if (e.km > 0f) p.Add(RouteEntry.Km(e.km) + " km");
            if (e.elevM > 0f) p.Add("+" + Mathf.RoundToInt(e.elevM) + " m");
            if (e.maxGradePct > 0f) p.Add("max " + Mathf.RoundToInt(e.maxGradePct) + " %");
            return string.Join(" · ", p);
        }

        /// <summary>Minimapa trasy: przycięte ortofoto z przebiegiem, a gdy go nie ma,
        /// sam kształt trasy rysowany przez RouteShapeGraphic.</summary>
        void MiniMap(RectTransform parent, float x, float y, float w, float h)
        {
            RouteEntry en = Entry();
            // The card is always created, so the slot stays in the layout; without an entry it
            // stays empty.
            RectTransform c = EventUi.Card(parent, "Mapka", HudSkin.Navy3, 0, false).rectTransform;
            EventUi.TopLeft(c, S(x), S(y), S(w), S(h));
            if (en == null) return;
            RawImage foto = EventUi.Rect("Ortofoto", c).gameObject.AddComponent<RawImage>();
            foto.raycastTarget = false;
            RouteShapeGraphic line = EventUi.Rect("Przebieg", c).gameObject.AddComponent<RouteShapeGraphic>();
            line.raycastTarget = false;
            line.color = HudSkin.Lime;
            line.thickness = S(2.5f);
            // On a successful crop the photo and the shape come from the same crop, so the line is
            // stretched with no padding to stay aligned over the photo.
            if (en.CropMap(w / h, 0.1f, out Texture tex, out Rect uv, out Vector2[] ksztalt))
            {
                foto.texture = tex; foto.uvRect = uv;
                line.stretch = true; line.padding = 0f;
                line.SetShape(ksztalt);
                return;
            }
            // The fallback hides the photo and draws only the route shape with 6-unit padding. It
            // draws nothing when the entry has no preview.
            foto.enabled = false; line.stretch = false;
            line.padding = S(6f);
            line.SetShape(en.HasPreview ? en.shape : null);
        }

        // ----------------------------------------------------------------- grupy

        /// <summary>Boczne kategorie; telefon pionowo buduje zamiast nich kafle.</summary>
        void BuildKats()
        {
            if (uk == Uklad.Pion)
            {
                BuildKafle();
                return;
            }
            katArea = EventUi.Rect("Kategorie", frame);

            bool komp = uk == Uklad.Komputer;
            // Caption and value font sizes are smaller on desktop.
            float fs = komp ? 11 : 16;
            float vs = komp ? 16 : 21.5f;
            // Znacznik aktywnej kategorii - obrócony kwadrat przy kolumnie.
            notch = null;
            if (komp)
            {
                // Only desktop gets the notch, anchored at the top-left corner of katArea and
                // rotated 45° into a diamond.
                notch = EventUi.Fill(katArea, "Znacznik", HudSkin.Blue, false).rectTransform;
                notch.anchorMin = notch.anchorMax = new Vector2(0, 1);
                notch.pivot = new Vector2(.5f, .5f);
                notch.sizeDelta = new Vector2(S(19.8f), S(19.8f));
                notch.localRotation = Quaternion.Euler(0, 0, 45);
            }

            Transform pRodzic = katArea;
            katScroll = null; katContent = null;
            // katPrzewinieta is cleared so the first layout after a build scrolls the active
            // category into view.
            katCienGora = null; katCienDol = null; katPrzewinieta = "";
            if (!komp)
            {
                // Telefon: przewijana kolumna kategorii z cieniami na krawędziach.
                EventUi.TopLeft(katArea, 0, S(PozKatTop), S(362), S(PozKatWys()));
                katContent = EventUi.ScrollColumn(katArea, "Scroll", 0f, out katScroll);
                // Every scroll change re-evaluates the edge shadows.
                katScroll.onValueChanged.AddListener(_ => KatCienie());
                pRodzic = katContent;
                // The shadows are created after the scroll column, so as later siblings they draw
                // over the list.
                katCienGora = KatCien("CienGora", true);
                katCienDol = KatCien("CienDol", false);
            }

            // A button is made for every id, and LayoutKats later decides through KatVisible which
            // of them show.
            for (int i = 0; i < KatIds.Length; i++)
            {
                string id = KatIds[i];
                // id is declared inside the loop, so each click handler captures its own category.
                Button btn = EventUi.Button(pRodzic, "Kat_" + id, "", EventUi.BtnStyle.Ghost, () =>
                {
                    kat = id; lastKat = id; Refresh();
                }, out TMP_Text btnT, S(12), komp ? 5.4f : 9);
                // The button's built-in label is hidden; separate T and V texts carry the caption
                // and the value.
                btnT.gameObject.SetActive(false);
                KatBtn kb = new KatBtn
                {
                    id = id,
                    btn = btn,
                    bg = btn.GetComponent<UiSlantRect>(),
                    rt = btn.transform as RectTransform
                };
                // Short captions are used outside the horizontal layout for diff and biegi, and
                // only on desktop for start, segs and bots. Every other case indexes KatNames with
                // the same i, so KatNames must be at least as long as KatIds.
                string lbl =
                    (uk != Uklad.Poziom && id == "diff") ? "PODJAZDY" :
                    (uk != Uklad.Poziom && id == "biegi") ? "BIEGI" :
                    (uk == Uklad.Komputer && id == "start") ? "START" :
                    (uk == Uklad.Komputer && id == "segs") ? "ODCINKI" :
                    (uk == Uklad.Komputer && id == "bots") ? "BOTY" : KatNames[i];
                kb.t = EventUi.Ellipsis(EventUi.Text(kb.rt, "T", lbl, S(fs), HudSkin.Text2, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.TopLeft, false));
                kb.v = EventUi.Ellipsis(EventUi.Text(kb.rt, "V", "", S(vs), HudSkin.Lime, UiRuntimeFonts.Display, TextAlignmentOptions.TopLeft, komp));
                if (komp)
                {
                    kb.t.characterSpacing = 6f;
                    kb.bg.maxSkew = S(14);
                }
                kats.Add(kb);
            }
        }

        bool KatVisible(string id)
        {
            RideOptsCfg c = Cfg;
            switch (id)
            {
                case "trening": return !this.Ftp;
                case "start": return StartShown;
                // Several routes are offered only when enabled in config, and never with a
                // workout, an FTP test or a pending full multi-route ride.
                case "kilka": return !Workout && !this.Ftp && c.ro_kilka_on != 0 && !KilkaTrasJazda.CzekaPelna;
                case "erg": return (Workout || this.Ftp) && c.ro_erg_on != 0;
                case "segs": return c.ro_seg_on != 0;
                case "bots": return c.ro_bots_on != 0;
                case "solo": return c.ro_solo_on != 0;
                case "diff": return c.ro_diff_on != 0;
                // Biegi i Krok to części mechaniki roweru; przy biegu ich nie ma.
                case "biegi": return c.ro_gearfast_on != 0 && !DyscyplinaGry.Bieganie;
                case "krok": return c.ro_gearstep_on != 0 && !DyscyplinaGry.Bieganie;
                case "cda": return true;
            }
            // Ids not listed fall through to false and stay hidden.
            return false;
        }

        /// <summary>Wartość kategorii + ton: 0 zwykły, 1 miękki, 2 DOMYŚLNE (cień).</summary>
        string KatValue(string id, out int tone)
        {
            tone = 0;
            switch (id)
            {
                case "trening": return !Workout ? "BEZ TRENINGU" : (!string.IsNullOrEmpty(WorkoutRun.Name) ? WorkoutRun.Name.ToUpperInvariant() : "TRENING");
                case "start":
                    // Tone 2 marks a setting that is overridden and shown at its default value.
                    if (!StartOk) { tone = 2; return "OD POCZĄTKU"; }
                    return StartLabel();
                case "kilka":
                    if (!KilkaOk) { tone = 2; return "JEDNA TRASA"; }
                    if (!kilkaOn) return "JEDNA TRASA";
                    // Fewer than two chosen routes gets the soft tone, since the value counts at
                    // least two.
                    int n = KilkaIle();
                    if (n < 2) { tone = 1; return "WYBIERZ TRASY"; }
                    return GarvoRia.Core.KilkaTras.Wartosc(n, KilkaKm());
                case "erg":
                    if (ErgNo) { tone = 2; return "BEZ ERG"; }
                    return !st.Erg ? "BEZ ERG" : (this.Ftp ? "TEST FTP: ERG" : "WŁĄCZONY");
                case "segs":
                    if (!SegCdaOk) { tone = 1; return "POZA RANKINGAMI"; }
                    return st.SegsOff ? "BEZ ODCINKÓW" : "WSZYSTKIE";
                case "bots": return BotsLabel();
                case "solo":
                    if (!PanelOk) { tone = 2; return "WYŁĄCZONE"; }
                    return st.Solo ? "WŁĄCZONE" : "WYŁĄCZONE";
                case "diff":
                    // Without ERG, difficulty shows 100 % when Cps is set or the panel is off, and
                    // the stored percentage otherwise. With ERG on, a fixed note replaces the
                    // value and tone stays 0.
                    if (!ErgOn) { tone = 2; return (Cps || !PanelOk) ? "100 %" : $"{st.DiffPct} %"; }
                    return "ERG TRZYMA MOC";
                case "biegi":
                    if (Cps) { tone = 2; return "BEZ ZMIANY OPORU"; }
                    return st.GearFast == 2 ? "BARDZO SZYBKA" : st.GearFast == 1 ? "SZYBKA" : "STANDARD";
                case "krok":
                    if (Cps) { tone = 2; return "BEZ ZMIANY OPORU"; }
                    return KrokLabel(st.GearStep);
                case "cda":
                    if (!PanelOk) { tone = 2; return Pl2(AeroCfg.DEFAULT_CDA) + " · DOMYŚLNE"; }
                    // Without a CdA choice the value is the literal 0.35. With a choice, a
                    // non-standard CdA gets the soft tone, and the standard one is marked as the
                    // rider's own only when ZSylwetki holds.
                    if (!CdaWybor) return Pl2(0.35) + (ZSylwetki ? " · DOMYŚLNE" : "");
                    if (!st.StandardCda) tone = 1;
                    return PlCda(st.Cda) + (ZSylwetki && st.StandardCda ? " · TWOJE" : "");
            }
            // Unknown ids give an empty value with tone 0.
            return "";
        }

        /// <summary>Nazwa stopnia kroku przełożeń z procentem; poziom 0 bez procentu.</summary>
        string KrokLabel(int level)
        {
            int L = Gears.ClampGearStepLevel(level);
            // Level 0 returns its name as it stands, with no percentage and no pass through
            // Jezyk.T.
            if (L == 0) return Gears.GEAR_STEP_NAMES[0];
            // The name through Jezyk.T, as a whole word: "MAŁY" has no phrase pair, which would turn other texts.
            return Jezyk.T(Gears.GEAR_STEP_NAMES[L]) + " " + KrokPct(L) + " %";
        }

        string KrokPct(int level)
        {
            // The number is formatted invariantly and the dot is then swapped for a comma, so 12.5
            // shows as "12,5" and 10 as "10".
            return RideOpts.GearStepPct(level, Cfg).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
        }

        string BotsLabel()
        {
            RideBots b = st.EffectiveBots;
            // Group shows the bot count followed by BotWord for that count in upper case, for
            // example "GRUPA · 5 " plus BotWord(5).
            if (b == RideBots.Group) return "GRUPA · " + st.GroupN + " " + BotWord(st.GroupN).ToUpperInvariant();
            if (b == RideBots.Ghost)
            {
                RideGhosts.Item g = RideGhosts.Find(st.GhostRide);
                // A ghost whose ride is not found still shows the plain ghost label, without a
                // date.
                if (g == null) return "DUSZEK";
                return "DUSZEK · " + RideGhosts.ShortDate(g.date);
            }
            return "BEZ BOTÓW";
        }

        void LayoutKats()
        {
            // Only the horizontal phone layout is placed here; desktop and portrait hand off to
            // their own routines.
            if (uk == Uklad.Komputer) { LayoutDok(); return; }   // Komputer: dok pionowy
            if (uk == Uklad.Pion) { LayoutKafle(); return; }     // telefon: duże kafle

            float y = 0;
            // y runs in the same units as bw, and activeY stays −1 until the active category is
            // met.
            float activeY = -1;
            foreach (var c in kats)
            {
                bool show = KatVisible(c.id);
                EventUi.Show(c.rt, show);
                if (!show) continue;

                bool active = c.id == kat;
                c.v.text = KatValue(c.id, out int katTone);
                c.bg.color = active ? HudSkin.Blue : KatBg;
                // RebaseTint is called only after the new background colour is set.
                var fx = c.btn.GetComponent<UiButtonFx>(); if (fx != null) fx.RebaseTint();
                c.t.color = active ? new Color(1, 1, 1, 0.88f) : HudSkin.Text2;
                // Value colour is muted for tone 2, amber for tone 1 and lime otherwise, with
                // whiter variants on the active row.
                c.v.color = katTone == 2 ? (active ? new Color(1, 1, 1, 0.7f) : HudSkin.Muted)
                          : katTone == 1 ? Amber   // miękki sygnał
                          : (active ? Color.white : HudSkin.Lime);
                if (active) activeY = y;

                EventUi.TopLeft(c.rt, 0, S(y), S(PozKatW), S(PozKatRow));
                // Each visible row advances y by 74, so hidden categories leave no gaps.
                y += 74f;
                // Podpis i wartość dostają po jednym pasie.
                EventUi.TopLeft(c.t.rectTransform, S(20), S(8), S(312), S(24));
                EventUi.TopLeft(c.v.rectTransform, S(20), S(PozKatZapas), S(312), S(30));
            }
            if (katContent == null) return;
            // Content height drops the trailing 8 units and is 0 when nothing shows; for example,
            // three visible rows give 3·74 − 8 = 214.
            float tresc = Mathf.Max(0, y - 8f);
            katContent.sizeDelta = new Vector2(0, S(tresc));
            // The column scrolls to the active row once per selection change, so a manual scroll
            // is not undone by every refresh.
            if (katPrzewinieta != kat && activeY >= 0)
            {
                katPrzewinieta = kat;
                KatDoWidoku(activeY, activeY + PozKatRow, tresc);
            }
            KatCienie();
        }

        float PozKatWys()
        {
            // The window is never shorter than one row, even when the frame is.
            return Mathf.Max(PozKatRow, bh - PozKatTop);
        }

        /// <summary>Stan kolumny kategorii do pomiaru układu.</summary>
        public string DebugKolumna()
        {
            if (katContent == null) return $"uklad {uk}, kolumna bez przewijania";
            // u is guarded against zero, and sizes are reported back divided by it.
            float s = Mathf.Max(0.0001f, u);
            return $"uklad {uk}, okno {PozKatWys():0}, tresc {katContent.sizeDelta.y / s:0}, przesuniecie {katContent.anchoredPosition.y / s:0}, cien gora {(katCienGora != null && katCienGora.gameObject.activeSelf ? 1 : 0)}, cien dol {(katCienDol != null && katCienDol.gameObject.activeSelf ? 1 : 0)}, wybrana {kat}";
        }

        /// <summary>Przewija tylko, gdy kategoria wychodzi poza okno.</summary>
        void KatDoWidoku(float gora, float dol, float tresc)
        {
            if (katContent == null || katScroll == null) return;
            // okno is the visible height and maxY the largest allowed offset, in the same units as
            // y read from the content.
            float okno = PozKatWys(), maxY = Mathf.Max(0f, tresc - okno);
            float y = katContent.anchoredPosition.y / Mathf.Max(0.0001f, u);
            // The row plus a PozKatZapas margin must fit in view. If its top is above the view,
            // the column scrolls up to it; if its bottom is below, it scrolls just enough to show
            // it. For example, okno 300, y 0, dol 500 and margin m give y = 200 + m, which is then
            // clamped to 0..maxY.
            if (gora - PozKatZapas < y) y = gora - PozKatZapas;
            else if (dol + PozKatZapas > y + okno) y = dol + PozKatZapas - okno;
            y = Mathf.Clamp(y, 0f, maxY);
            // Inertia is stopped first so that the scroll rect's own motion does not move the
            // content away from the new position.
            katScroll.StopMovement();
            katContent.anchoredPosition = new Vector2(katContent.anchoredPosition.x, S(y));
        }

        void KatCienie()
        {
            if (katContent == null) return;
            float okno = S(PozKatWys()), y = katContent.anchoredPosition.y;
            // Each shadow shows only when more than S(4) of content is hidden past its edge: above
            // the offset for the top shadow, and below the window for the bottom one.
            EventUi.Show(katCienGora, y > S(4f));
            EventUi.Show(katCienDol, katContent.sizeDelta.y - okno - y > S(4f));
        }

        RectTransform KatCien(string name, bool gora)
        {
            RectTransform c = EventUi.Rect(name, katArea);
            // The top strip anchors to the top edge and the bottom strip to the bottom edge; both
            // are full width and PozKatCien tall.
            c.anchorMin = new Vector2(0, gora ? 1 : 0);
            c.anchorMax = new Vector2(1, gora ? 1 : 0);
            c.pivot = new Vector2(0.5f, gora ? 1 : 0);
            c.anchoredPosition = Vector2.zero;
            c.sizeDelta = new Vector2(0, S(PozKatCien));
            RawImage img = c.gameObject.AddComponent<RawImage>();
            img.texture = KatCienTex();
            // The top strip flips the texture with a negative uv height, so one gradient texture
            // serves both edges.
            img.uvRect = gora ? new Rect(0, 1, 1, -1) : new Rect(0, 0, 1, 1);
            img.raycastTarget = false;
            TMP_Text str = EventUi.Text(c, "Strzalka", "›", S(34f), new Color(1f, 1f, 1f, 0.92f), UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.Center, false);
            str.raycastTarget = false;
            RectTransform rt = str.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, gora ? 1f : 0f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(S(40f), S(40f));
            rt.anchoredPosition = new Vector2(0, gora ? -S(16f) : S(16f));
            // The right-pointing arrow is turned +90° at the top to point up and −90° at the
            // bottom to point down.
            rt.localRotation = Quaternion.Euler(0, 0, gora ? 90f : -90f);
            // Shadows start hidden, and KatCienie shows them once there is content beyond their
            // edge.
            c.gameObject.SetActive(false);
            return c;
        }
    }
}
