/*
 * Shows a full-screen picker between cycling and running. Pokaz creates the single component once
 * on an object that survives scene loads, stores the menu and the start-of-game flag, and calls
 * ShowNow, which loads the two tile graphics and calls Build. Build first tries the newer layout
 * from DyscyplinaNowa and, if that throws, lays out its own frame with two tiles drawn by Kafel:
 * side by side in landscape, stacked in portrait. Each frame, Update rebuilds when the screen size
 * or safe area changes, finishes the newer layout one frame after it was built, and hides the
 * picker when the menu root goes inactive. A tile click runs Wybierz, which saves the choice,
 * hides the picker and reports back to the menu; Cancel only hides it.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Events;
using GarvoRia.Core;

namespace GarvoRia
{
    /// <summary>
    /// Wybór dyscypliny: "Co dziś robisz?" — dwa kafelki (jazda rowerem / bieganie). Gdy nowy układ
    /// zawiedzie — awaryjny układ dotychczasowy.
    /// </summary>
    public class DyscyplinaStart : MonoBehaviour
    {
        /// <summary>
        /// Sorting value passed to EventUi.MakeCanvas for the picker's own canvas.
        /// </summary>
        const int Sort = 48;
        /// <summary>
        /// The subtitle and bullet texts go to both layouts: DyscyplinaNowa.Buduj receives them as
        /// arguments, and Kafel uses them in the fallback.
        /// </summary>
        const string SubJazda = "Trenażer albo rower z Bluetooth i pomiarem mocy.";
        const string ListJazda = "•  Etapy wirtualne Ligi, odcinki i rankingi\n"
                               + "•  Treningi w watach, test FTP, tryb ERG\n"
                               + "•  Wspólny świat: widzisz innych, oni widzą Ciebie";
        const string SubBieg = "Bieżnia z Bluetooth, nakładka NPE RUNN, czujnik na but albo zegarek Garmin w trybie Virtual Run. Na zegarku naciśnij START.";
        const string ListBieg = "•  Te same trasy, na ekranie tempo i kadencja\n"
                              + "•  Treningi biegowe z celami tempa, też z intervals.icu i własne\n"
                              + "•  Bieg zapisuje się na koncie jako bieg · etapy wirtualne tylko na rowerze";
        /// <summary>
        /// Border of a tile that was not the last choice: white at 16% alpha. The last choice gets
        /// a lime border, and FillOn/FillOff pick that tile's inner fill.
        /// </summary>
        static readonly Color Edge = new Color(1f, 1f, 1f, 0.16f);
        static readonly Color FillOn = HudSkin.Navy3;
        static readonly Color FillOff = HudSkin.Navy2;
        /// <summary>
        /// Null when the picker was opened without a menu; then Wybierz has no one to report to and
        /// Update never auto-hides.
        /// </summary>
        MainMenuController menu;
        /// <summary>
        /// Non-null exactly while the picker is visible; Hide and Build reset it.
        /// </summary>
        Canvas canvas;
        bool naStarcie;
        /// <summary>
        /// Screen size and safe area from the last Build; Update compares against them to trigger a
        /// rebuild.
        /// </summary>
        int builtW, builtH;
        Rect builtSafe;
        /// <summary>
        /// Discipline at the moment ShowNow ran. Rebuilds reuse it, so the "last" highlight does
        /// not move while the picker is open.
        /// </summary>
        Dyscyplina ostatnia;
        Texture2D grafJazda, grafBieg;
        /// <summary>
        /// Vignette texture shared by every instance; Scena creates it on first use.
        /// </summary>
        static Texture2D scenaTex;
        // Rama nowego układu, dokończana po pierwszym layoucie (w następnej klatce).
        RectTransform nowaRama;

        /// <summary>
        /// The component outlives Hide, so Current can be set while nothing is shown; AnyOpen
        /// therefore also checks the canvas.
        /// </summary>
        public static DyscyplinaStart Current { get; private set; }
        public static bool AnyOpen => Current != null && Current.canvas != null;
        void Awake() { Current = this; }
        void OnDestroy() { if (Current == this) Current = null; }

        /// <summary>Czy wybór dyscypliny poprzedza start gry.</summary>
        public static bool PytacNaStarcie() { return !LoginGate.TestMode && RideConfig.BieganieForMe; }

        /// <summary>
        /// Calling this again while the picker is open just rebuilds it, because Build destroys the
        /// existing canvas first.
        /// </summary>
        public static void Pokaz(MainMenuController m, bool naStarcie)
        {
            if (Current == null)
            {
                var go = new GameObject("DyscyplinaStart");
                DontDestroyOnLoad(go);
                // AddComponent runs Awake immediately, so Current is already assigned on the next
                // line.
                go.AddComponent<DyscyplinaStart>();
            }
            Current.menu = m;
            Current.naStarcie = naStarcie;
            Current.ShowNow();
        }

        public static void CloseIfOpen()
        {
            // Does nothing when no canvas exists.
            if (AnyOpen) Current.Hide();
        }

        /// <summary>
        /// Back path: the current discipline is kept and the menu gets no callback.
        /// </summary>
        public void Cancel()
        {
            Debug.Log("[sport] wybór dyscypliny: wstecz, zostaje " + Nazwa(DyscyplinaGry.Aktualna));
            Hide();
        }

        static string Nazwa(Dyscyplina d) { return d == Dyscyplina.Bieganie ? "BIEGANIE" : "JAZDA ROWEREM"; }

        void ShowNow()
        {
            ostatnia = DyscyplinaGry.Aktualna;
            // Textures are loaded once per component. If one is missing, only a note is logged and
            // Kafel leaves out the scene area.
            if (grafJazda == null) grafJazda = Resources.Load<Texture2D>("Dyscyplina/grafika_rower");
            if (grafBieg == null) grafBieg = Resources.Load<Texture2D>("Dyscyplina/grafika_bieg");
            Build();
            Debug.Log("[sport] ekran wyboru dyscypliny (" + (naStarcie ? "start gry" : "z menu") + "), ostatnio " + Nazwa(ostatnia)
                + ((grafJazda == null || grafBieg == null) ? " · brak grafik Resources/Dyscyplina" : ""));
        }

        void Hide()
        {
            // Only the canvas is destroyed; the component and Current stay alive for the next
            // Pokaz.
            if (canvas != null) { Destroy(canvas.gameObject); canvas = null; }
        }

        void Update()
        {
            if (canvas == null) return;
            // A rebuild returns at once, so a freshly built newer layout is finished on the next
            // frame, after Unity has run layout on it.
            if (Screen.width != builtW || Screen.height != builtH || UiCzytelnosc.SafeArea != builtSafe)
            {
                Build();
                return;
            }
            // Dokończenie nowego układu po layoucie
            if (nowaRama != null) { DyscyplinaNowa.PoBudowie(nowaRama); nowaRama = null; }
            // Closes the picker when the menu is hidden elsewhere, so it does not stay over an
            // inactive menu.
            if (menu != null && menu.menuRoot != null && !menu.menuRoot.activeInHierarchy) Hide();
        }

        void Wybierz(Dyscyplina d)
        {
            // Compared before Ustaw, because afterwards Aktualna already equals d.
            bool zmiana = d != DyscyplinaGry.Aktualna;
            DyscyplinaGry.Ustaw(d);
            Debug.Log("[sport] wybór dyscypliny: " + Nazwa(d) + (zmiana ? "" : " (bez zmiany)") + (naStarcie ? " · start gry" : " · z menu"));
            // Hidden before the callback, so whatever the menu opens next does not sit under this
            // canvas.
            Hide();
            if (menu != null) menu.PoWyborzeDyscypliny(d, naStarcie);
        }

        // ───────────── UKŁAD ─────────────

        void Build()
        {
            // Each build starts from an empty canvas and records the sizes Update watches;
            // clearing nowaRama keeps a stale frame from being finished.
            if (canvas != null) { Destroy(canvas.gameObject); canvas = null; }
            canvas = EventUi.MakeCanvas("DyscyplinaCanvas", Sort, transform);
            builtW = Screen.width; builtH = Screen.height; builtSafe = UiCzytelnosc.SafeArea;
            nowaRama = null;

            // Nowy układ (MenuNowe); gdy jego budowa zawiedzie — awaryjny układ niżej.
            if (MenuNowe.Aktywne && !DyscyplinaNowa.Awaria && (MenuNowe.Format != FormatMenu.TelPoz || Screen.width >= Screen.height))
            {
                // The newer layout is tried only when MenuNowe is active and has not failed
                // before, and never on a portrait-held TelPoz phone. Its frame is finished by
                // Update one frame later.
                try
                {
                    nowaRama = DyscyplinaNowa.Buduj(canvas, naStarcie, ostatnia, grafJazda, grafBieg, SubJazda, ListJazda, SubBieg, ListBieg, Wybierz, Cancel);
                    return;
                }
                catch (System.Exception b)
                {
                    // After a failure, DyscyplinaNowa's own failure handling runs. Build does not
                    // skip the newer layout by itself; it relies on the DyscyplinaNowa.Awaria
                    // check to do that.
                    DyscyplinaNowa.WylaczPoAwarii(b);
                    nowaRama = null;
                    // DestroyImmediate clears the half-built children within this frame, so the
                    // fallback does not draw over them. The loop runs backwards because childCount
                    // shrinks as children go.
                    for (int i = canvas.transform.childCount - 1; i >= 0; i--) Object.DestroyImmediate(canvas.transform.GetChild(i).gameObject);
                }
            }
            // Sizes are divided by the readable scale so that every later number is in the same
            // units as the fixed pixel constants below.
            float readable = EventUi.Readable(canvas);
            Vector2 canvasSize = EventUi.CanvasSize() / readable;
            Vector4 insets = EventUi.SafeInsets() / readable;
            float frameW = canvasSize.x - insets.x - insets.z;
            float frameH = canvasSize.y - insets.y - insets.w;
            bool portrait = canvasSize.x < canvasSize.y;

            // Blokująca warstwa (tło ekranu)
            var scrim = EventUi.Fill(this.canvas.transform, "Scrim", HudSkin.Navy, true);
            // A Button with no listener and no transition: a tap on the backdrop does nothing.
            scrim.gameObject.AddComponent<Button>().transition = Selectable.Transition.None;

            // Tło: wersja pionowa albo pozioma, w razie braku — plansza wydarzeń.
            Sprite bgSprite = portrait ? Resources.Load<Sprite>("Dyscyplina/tlo_pion") : null;
            // Search order: in portrait, tlo_pion, tlo_poziom, events_bg_pion, then events_bg;
            // landscape skips the two portrait variants. With none found, only the navy scrim
            // shows.
            if (bgSprite == null) bgSprite = Resources.Load<Sprite>("Dyscyplina/tlo_poziom");
            if (bgSprite == null) bgSprite = portrait ? Resources.Load<Sprite>("EventsBg/events_bg_pion") : null;
            if (bgSprite == null) bgSprite = Resources.Load<Sprite>("EventsBg/events_bg");
            if (bgSprite != null)
            {
                var bg = EventUi.Rect("Bg", this.canvas.transform).gameObject.AddComponent<Image>();
                bg.sprite = bgSprite;
                bg.color = Color.white;
                bg.raycastTarget = false;
                bg.preserveAspect = false;               // kadr, nie letter-box
                FullScreenCover.EnsureCover(bg);         // pokrycie całego ekranu
                UiTla.Przyciemnij(bg);                    // plansza przyciemniona
                // Dark overlay at 84% alpha, added only when a background image exists, so the
                // text stays readable over it.
                EventUi.Fill(this.canvas.transform, "Dim", new Color(HudSkin.Navy.r, HudSkin.Navy.g, HudSkin.Navy.b, 0.84f), false);
            }

            var frame = EventUi.Rect("Frame", this.canvas.transform);
            // Offset example: insets (x,y,z,w) = (0,40,0,0) shrink the frame height by 40 and move
            // its centre by (0,-20), so it sits inside the remaining area.
            EventUi.Place(frame, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2((insets.x - insets.z) * 0.5f, (insets.w - insets.y) * 0.5f), new Vector2(frameW, frameH));

            // Portrait uses tighter margins, gaps and type; every size from here on switches on
            // this flag.
            float side = portrait ? 16f : 40f;
            float gap = portrait ? 14f : 32f;
            float x0 = side, x = x0, w = frameW;

            float backW = portrait ? 124f : 160f;
            float titleSize = portrait ? 30f : 40f;
            var title = EventUi.Text(frame, "Title", naStarcie ? "CO DZIŚ ROBISZ?" : "ZMIEŃ DYSCYPLINĘ", titleSize, HudSkin.TextHi,
                UiRuntimeFonts.Display, TextAlignmentOptions.TopLeft);
            // Outside the game start, the title width leaves room for the back button plus 12
            // units, so the two do not overlap.
            EventUi.TopLeft(title.rectTransform, x, side, w - 2 * side - (naStarcie ? 0f : backW + 12f), portrait ? 36f : 48f);

            float from = side + (portrait ? 38f : 52f);
            var sub = EventUi.Text(frame, "Sub", "Pod wybór ułoży się menu, czujniki, treningi i start. Zmienisz dyscyplinę w każdej chwili: przycisk pod "
                + (ostatnia == Dyscyplina.Bieganie ? "BIEGNIJ TERAZ" : "JEDŹ TERAZ") + " albo DYSCYPLINA w CZUJNIKACH.",
                portrait ? 15f : 17f, HudSkin.Text2, UiRuntimeFonts.Bold, TextAlignmentOptions.TopLeft, true);
            // Wrapped height measured at the final width with a 1000-unit cap, plus 2 units of
            // slack for the descender.
            float subH = sub.GetPreferredValues(sub.text, w - 2 * side, 1000).y + 2f;
            EventUi.TopLeft(sub.rectTransform, x, from, w - 2 * side, subH);
            from += subH + (portrait ? 12f : 22f);

            // "Ostatnio" jest na karcie (lewy górny róg), nie w tytule.

            // Wstecz = wybór zachowany
            if (!naStarcie)
            {
                // Shown only when opened from the menu; at game start a discipline must be picked.
                // Anchored top-right, inset by the side margin.
                var back = EventUi.Button(frame, "BtnBack", "‹  WSTECZ", EventUi.BtnStyle.Ghost, Cancel, out _, portrait ? 15f : 16f, 12f);
                var br = (RectTransform)back.transform;
                br.anchorMax = new Vector2(1, 1); br.anchorMin = new Vector2(1, 1); br.pivot = new Vector2(1, 1);
                br.anchoredPosition = new Vector2(-x0, -x0);
                br.sizeDelta = new Vector2(backW, portrait ? 44f : 48f);
            }

            float cardsY = from;
            // Height left for the tiles below the header, keeping a bottom margin equal to the
            // side margin.
            float cardsH = frameH - cardsY - x0;

            if (!portrait)
            {
                // poziom: dwie kolumny obok siebie
                float cw = Mathf.Min(660f, Mathf.Floor((w - 2 * side - gap) / 2f));
                // Example: frameW 1920 gives min(660, floor((1920-80-32)/2) = 904) = 660. With
                // cardsH 600, ch is clamped to [320, min(720, 726)], so it stays 600.
                float ch = Mathf.Clamp(cardsH, 320f, Mathf.Min(720f, cw * 1.1f));
                // Centres the pair horizontally; 42% of any spare height goes above the tiles, so
                // they sit slightly above centre.
                float left = Mathf.Floor((w - (2 * cw + gap)) / 2f);
                float cy = cardsY + Mathf.Floor(Mathf.Max(0f, cardsH - ch) * 0.42f);
                Kafel(frame, Dyscyplina.Rower, left, cy, cw, ch);
                Kafel(frame, Dyscyplina.Bieganie, left + cw + gap, cy, cw, ch);
            }
            else
            {
                // pion: dwa kafelki jeden pod drugim na całą szerokość
                float cw = w - 2 * side;
                // Example: cardsH 800 with gap 14 gives floor(786/2) = 393 per tile, which is
                // inside [260, 720].
                float ch = Mathf.Clamp(Mathf.Floor((cardsH - gap) / 2f), 260f, 720f);
                // 40% of any spare vertical space goes above the stacked tiles.
                float cy = cardsY + Mathf.Floor(Mathf.Max(0f, cardsH - (2 * ch + gap)) * 0.40f);
                Kafel(frame, Dyscyplina.Rower, x0, cy, cw, ch, true);
                Kafel(frame, Dyscyplina.Bieganie, x0, cy + ch + gap, cw, ch, true);
            }
        }

        void Kafel(RectTransform parent, Dyscyplina d, float x, float y, float w, float h, bool pion = false)
        {
            bool bieg = d == Dyscyplina.Bieganie;
            bool last = d == ostatnia;

            // karta: obramowanie ostatniego wyboru limonkowe, reszta półprzezroczysta
            var card = EventUi.Card(parent, bieg ? "KafelBieganie" : "KafelJazda", last ? HudSkin.Lime : Edge, 0f, true);
            var rt = card.rectTransform;
            // The outer card is the border; a lime border marks the last choice.
            EventUi.TopLeft(rt, x, y, w, h);
            // wypełnienie wewnątrz obramowania
            var fill = EventUi.Card(rt, "Fill", last ? FillOn : FillOff, 0f, false);
            var fillRT = fill.rectTransform;
            // Inset by 3 on each side, so the fill is 6 units smaller in both directions; inW and
            // inH below match this.
            EventUi.Stretch(fillRT, 3, 3, 3, 3);

            var btn = rt.gameObject.AddComponent<Button>();
            btn.targetGraphic = card;
            btn.transition = Selectable.Transition.None;
            // The lambda captures d, so each tile selects its own discipline. UiButtonFx animates
            // the inner fill and the scale on hover and press.
            btn.onClick.AddListener(() => Wybierz(d));
            var fx = rt.gameObject.AddComponent<UiButtonFx>();
            fx.tint = fill; fx.glow = null; fx.hoverScale = 1.010f; fx.pressScale = 0.985f;

            float inW = w - 6f, inH = h - 6f;      // wnętrze wypełnienia
            float padX = pion ? 16f : 24f;

            // Obszar sceny: grafika w oryginalnej proporcji, pod nią przyciemniona winieta.
            float sceneW = inW, sceneH = pion
                ? Mathf.Floor(Mathf.Clamp(inH - 250f, inH * 0.38f, inH * 0.60f))
                : Mathf.Floor(Mathf.Clamp(inH - 290f, inH * 0.40f, inH * 0.58f));
            // The scene height reserves about 250 or 290 units for text, within fixed fractions.
            // Example, landscape with inH 400: 400-290 = 110, clamped to [160, 232], gives 160.
            var gfx = bieg ? grafBieg : grafJazda;
            if (gfx != null)
            {
                // Height is guarded against zero. Example: a 1200x800 texture (aspect 1.5) in a
                // 600x300 box gives gw = min(600, 450) = 450 and gh = 300, so the graphic keeps
                // its proportions.
                float aspect = (float)gfx.width / Mathf.Max(1, gfx.height);
                float gw = Mathf.Floor(Mathf.Min(sceneW, sceneH * aspect));
                float gh = Mathf.Floor(gw / aspect);
                var backdrop = EventUi.Rect("Scena", fillRT).gameObject.AddComponent<RawImage>();
                backdrop.texture = Scena();
                backdrop.raycastTarget = false;
                backdrop.color = new Color(0.012f, 0.024f, 0.059f, 0.90f);
                // The vignette is tinted dark at 90% alpha and drawn 15% taller than the scene, so
                // it fades into the tile title below.
                EventUi.TopLeft(backdrop.rectTransform, 0f, 0f, sceneW, Mathf.Floor(sceneH * 1.15f));

                var img = EventUi.Rect("Grafika", fillRT).gameObject.AddComponent<RawImage>();
                img.texture = gfx;
                img.raycastTarget = false;
                img.color = Color.white;
                // The graphic is centred in the scene box; both offsets are floored to whole
                // units.
                EventUi.TopLeft(img.rectTransform, Mathf.Floor((sceneW - gw) * 0.5f), Mathf.Floor((sceneH - gh) * 0.5f), gw, gh);
            }
            else sceneH = 0f;

            // Odznaki: "Ostatnio" (lewy górny róg) i "Nowość 1.1" przy bieganiu (prawy górny róg).
            float badge = pion ? 12f : 16f;
            // Badges are pinned to the fill's top corners, padX in from the side and badge units
            // down.
            if (last)
            {
                var b = EventUi.Chip(fillRT, "Ostatnio", "OSTATNIO", HudSkin.Blue, HudSkin.TextHi, pion ? 24f : 26f, pion ? 12f : 13f);
                b.anchorMax = new Vector2(0, 1); b.anchorMin = new Vector2(0, 1); b.pivot = new Vector2(0, 1);
                b.anchoredPosition = new Vector2(padX, -badge);
            }
            if (bieg)
            {
                var b = EventUi.Chip(fillRT, "Nowosc", "NOWOŚĆ 1.1", HudSkin.Lime, HudSkin.Ink, pion ? 24f : 26f, pion ? 12f : 13f);
                b.anchorMax = new Vector2(1, 1); b.anchorMin = new Vector2(1, 1); b.pivot = new Vector2(1, 1);
                b.anchoredPosition = new Vector2(-padX, -badge);
            }

            // Text starts just below the scene. Without a graphic it starts at a fixed offset that
            // clears the badges.
            float textTop = (sceneH > 0f ? sceneH + (pion ? 2f : 6f) : (pion ? 48f : 56f));
            float titleSize = pion ? 26f : 32f;
            var title = EventUi.Text(fillRT, "T", bieg ? "BIEGANIE" : "JAZDA ROWEREM", titleSize, HudSkin.TextHi,
                UiRuntimeFonts.Display, TextAlignmentOptions.BottomLeft);
            EventUi.TopLeft(title.rectTransform, padX, textTop, inW - 2 * padX, titleSize + 8f);
            // Moves past the title and its spacing; the subtitle and list stack below in the same
            // way.
            textTop += titleSize + 8f + (pion ? 8f : 12f);

            float subSize = pion ? 14.5f : 16f;
            var sub = EventUi.Text(fillRT, "S", bieg ? SubBieg : SubJazda, subSize, HudSkin.TextHi, UiRuntimeFonts.Bold, TextAlignmentOptions.TopLeft, true);
            float subH = sub.GetPreferredValues(sub.text, inW - 2 * padX, 1000).y + 2f;
            EventUi.TopLeft(sub.rectTransform, padX, textTop, inW - 2 * padX, subH);
            textTop += subH + (pion ? 8f : 12f);

            float chipH = pion ? 34f : 38f;
            float listGap = pion ? 12f : 18f;
            // The list gets whatever height is left above the CTA chip and its two gaps, never
            // less than zero. Example: inH 394, textTop 300, chipH 38, listGap 18 gives
            // 394-300-38-36 = 20.
            float listH = Mathf.Max(0f, inH - textTop - chipH - 2f * listGap);
            var list = EventUi.Text(fillRT, "L", bieg ? ListBieg : ListJazda, pion ? 14f : 15f, HudSkin.Text2,
                UiRuntimeFonts.Body, TextAlignmentOptions.TopLeft, true);
            list.lineSpacing = 6f;
            EventUi.Ellipsis(list);
            EventUi.TopLeft(list.rectTransform, padX, textTop, inW - 2 * padX, listH);

            // The CTA chip is pinned to the bottom-right corner, listGap above the bottom edge,
            // inside the band reserved for it.
            var cta = EventUi.Chip(fillRT, "Cta", bieg ? "BIEGNĘ  ›" : "JADĘ  ›", HudSkin.Lime, HudSkin.Ink, chipH, pion ? 14f : 15f);
            cta.anchorMax = new Vector2(1, 0); cta.anchorMin = new Vector2(1, 0); cta.pivot = new Vector2(1, 0);
            cta.anchoredPosition = new Vector2(-padX, listGap);
        }

        // Miękka okrągła winieta: biała, przezroczystość rośnie od środka ku brzegom; tworzona raz.
        static Texture2D Scena()
        {
            // Built on the first call; later calls from any instance reuse the same texture.
            if (scenaTex != null) return scenaTex;
            const int n = 128;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            scenaTex = t;
            var px = new Color32[n * n];
            for (int iy = 0; iy < n; iy++)
            {
                for (int ix = 0; ix < n; ix++)
                {
                    // Pixel centres map to [-1,1]. Alpha is full up to radius 0.3 and eases to
                    // zero at radius 1; corners beyond 1 stay clear. Example: dist 0.65 gives
                    // InverseLerp 0.5, then SmoothStep 0.5, so alpha is 128.
                    float u = ((ix + 0.5f) / n) * 2f - 1f, v = ((iy + 0.5f) / n) * 2f - 1f;
                    float dist = Mathf.Sqrt(u * u + v * v);
                    float a = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.30f, 1f, dist));
                    px[iy * n + ix] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(255f * a));
                }
            }
            scenaTex.SetPixels32(px);
            // Apply uploads the pixel array so RawImage can draw it; without it, SetPixels32 would
            // not take effect on screen.
            scenaTex.Apply();
            return scenaTex;
        }
    }
}
