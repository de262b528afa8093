/*
 * Shows map-download progress as one lazily created overlay that survives scene loads and draws on
 * its own screen-space canvas. Two views share that canvas. A small card is used for background
 * downloads and updates. A full-screen first-run view has an offline state with a retry button.
 * Callers pick a view with ShowCard, via Show or ShowUpdate, or with ShowFirstRun, then write the
 * static Progress and TotalBytes; while the component is enabled, Update copies them into the
 * active view every frame. Each view is built once on first use and reused; Hide disables the
 * component and the canvas.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;

namespace GarvoRia
{
    /// <summary>Pasek postępu pobierania mapy — przy pierwszym odpaleniu (trasa startowa)
    /// i, gdy internet sam dociągnie mapę później.</summary>
    public class MapDownloadOverlay : MonoBehaviour
    {
        /// <summary>
        /// Download fraction written directly by the downloader; Refresh clamps it to 0..1, so
        /// out-of-range values only saturate the bar, and every Show call resets it to 0.
        /// </summary>
        public static float Progress;
        /// <summary>
        /// Only ShowFirstRun assigns this; ShowCard leaves it as it is, and whenever it is above
        /// zero both views add MB figures to the percentage.
        /// </summary>
        public static long TotalBytes;   // razem — żeby komunikat powiedział „X z Y MB"
        /// <summary>
        /// The single instance, created by Ensure on the first Show call; until then Hide and
        /// SetFirstRunOffline do nothing and Widoczny is false.
        /// </summary>
        static MapDownloadOverlay inst;
        /// <summary>
        /// Static, so the name survives between calls and is read by whichever view Refresh is
        /// filling.
        /// </summary>
        static string mapName;

        // Spójna wysokość karty i liter na każdym urządzeniu.
        const float RefW = 1920f, RefH = 1080f;

        /// <summary>
        /// Parent of both views; showing or hiding the overlay toggles this object as a whole.
        /// </summary>
        GameObject canvasGo;

        // — Widok 1: dyskretna karta (gdy mapa dociąga się w tle) —
        GameObject card;
        TMP_Text nameT, pctT, eyebrowT;
        Image fill;

        // — Widok 2: ekran pierwszego uruchomienia — bez „demo", bez przycisku pomijania, bez
        // auth; pełny layout logowania wyścigowego (login_bg_poziom, kolumna 1040 cu).
        GameObject firstRun;
        /// <summary>
        /// Subtitle and percentage label of the first-run view, rewritten every frame by Refresh
        /// while firstRunMode is set.
        /// </summary>
        TMP_Text frSub, frPct;
        TMP_Text frOffline;          // stan awaryjny: brak internetu przy pierwszym pobraniu
        Image frFill, frOfflineMark;
        Button frRetry;
        /// <summary>
        /// Overwritten by every ShowFirstRun call, including with null, and read only when the
        /// retry button is clicked, so the latest callback wins.
        /// </summary>
        Action retryCb;
        /// <summary>
        /// Picks which view's widgets Refresh writes to; the other view's widgets keep their last
        /// values.
        /// </summary>
        bool firstRunMode;

        /// <summary>
        /// True only after a Show call and until Hide, or anything else, disables the component.
        /// </summary>
        public static bool Widoczny { get { return inst != null && inst.enabled; } }

        public static void Show(string name)
        {
            ShowCard(name, "POBIERANIE MAPY");
        }

        // Auto-update po starcie — ten sam wygląd, inny napis (nie robimy drugiego
        // komponentu na jeden pasek na ekranie).
        public static void ShowUpdate(string name)
        {
            ShowCard(name, "AKTUALIZACJA MAPY");
        }

        /// <summary>
        /// Ensure has to run before any inst access. firstRunMode is cleared before Refresh so the
        /// card, not the first-run view, receives the values.
        /// </summary>
        static void ShowCard(string name, string eyebrow)
        {
            mapName = name;
            Progress = 0;
            Ensure();
            inst.firstRunMode = false;
            inst.EnsureCard();
            if (inst.eyebrowT != null) inst.eyebrowT.text = eyebrow;
            inst.card.SetActive(true);
            if (inst.firstRun != null) inst.firstRun.SetActive(false);
            // Reactivated here because Hide and OnDisable deactivate the canvas.
            inst.canvasGo.SetActive(true);
            inst.enabled = true;
            inst.Refresh();
        }

        public static void Hide()
        {
            if (inst == null) return;
            inst.enabled = false;
            if (inst.canvasGo != null) inst.canvasGo.SetActive(false);
        }

        /// <summary>Pełnoekranowy ekran startowy pierwszego pobrania. TYLKO pierwsze uruchomienie —
        /// żadnego autostartu/demo, przycisku skip, auth ani ekranu rejestracji; samo czekanie.
        /// onRetry = ponów pobieranie, gdy wróci internet (stan offline awaryjny, zostaje do skutku).</summary>
        public static void ShowFirstRun(string name, int mb, Action onRetry = null)
        {
            mapName = name;
            Progress = 0;
            // The 1024L factors make the multiplication long, so large sizes do not overflow int:
            // 3000 MB gives 3,145,728,000 bytes, which is above int.MaxValue.
            TotalBytes = mb * 1024L * 1024L;
            Ensure();
            inst.firstRunMode = true;
            inst.retryCb = onRetry;
            inst.EnsureFirstRun();
            if (inst.card != null) inst.card.SetActive(false);
            inst.firstRun.SetActive(true);
            // Clears any offline state left over from an earlier first-run session before the view
            // is shown again.
            inst.SetOffline(false);
            inst.canvasGo.SetActive(true);
            inst.enabled = true;
            inst.Refresh();
        }

        /// <summary>Stan awaryjny: brak internetu przy pierwszym pobraniu — wyraźny komunikat +
        /// PONÓW; loader zostaje żywy (mapa dociągnie się, gdy wróci połączenie).</summary>
        public static void SetFirstRunOffline(bool offline)
        {
            // The null checks inside SetOffline let this run even when only the card view exists.
            if (inst != null) inst.SetOffline(offline);
        }

        /// <summary>
        /// The object is marked DontDestroyOnLoad, so the one instance and its canvas persist
        /// across scene changes.
        /// </summary>
        static void Ensure()
        {
            if (inst != null) return;
            var go = new GameObject("MapDownloadOverlay");
            DontDestroyOnLoad(go);
            inst = go.AddComponent<MapDownloadOverlay>();
            inst.EnsureCanvas();
        }

        void EnsureCanvas()
        {
            if (canvasGo != null) return;
            canvasGo = new GameObject("MapDownloadCanvas",
                typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasGo.transform.SetParent(transform, false);
            var cv = canvasGo.GetComponent<Canvas>();
            cv.renderMode = RenderMode.ScreenSpaceOverlay;
            // Draws above overlay canvases that use a lower sorting order.
            cv.sortingOrder = 5000;          // nad nagrywarką
            var sc = canvasGo.GetComponent<CanvasScaler>();
            sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            sc.referenceResolution = new Vector2(RefW, RefH);
            // 0.5 blends width- and height-based scaling; CanvasUnitsWidth repeats this formula to
            // predict the layout width.
            sc.matchWidthOrHeight = 0.5f;
            // Stays hidden until ShowCard or ShowFirstRun activates it.
            canvasGo.SetActive(false);
        }

        /// <summary>Widok 1 — ta sama paleta i kształt znacznika kolor-per-sekcja co overlay
        /// dysku (login_ui).</summary>
        void EnsureCard()
        {
            // Built only once; later ShowCard calls reuse the same widgets and only retitle the
            // eyebrow.
            if (card != null) return;
            EnsureCanvas();

            const float width = 720f;
            var root = NewRect("Card", canvasGo.transform);
            root.anchorMin = root.anchorMax = root.pivot = new Vector2(0.5f, 0.5f);
            root.sizeDelta = new Vector2(width, 240f);
            var rootImg = root.gameObject.AddComponent<Image>();
            rootImg.sprite = HudSkin.SoftPanelSprite;
            rootImg.type = Image.Type.Sliced;
            rootImg.color = HudSkin.Surface2;
            rootImg.raycastTarget = true;
            card = root.gameObject;

            // Leaves a 40-unit margin on each side: 720 - 80 = 640 units for the text and the bar.
            float inner = width - 80;
            Mark(root, "Mark", new Vector2(40, -45), HudSkin.Lime);
            eyebrowT = NewText(root, "Eyebrow", "POBIERANIE MAPY", 12, HudSkin.Text2,
                UiRuntimeFonts.Bold, TextAlignmentOptions.MidlineLeft);
            eyebrowT.characterSpacing = 12;
            eyebrowT.fontStyle = FontStyles.UpperCase;
            // x = 76 puts the eyebrow just right of the mark, which spans x 40 to 66.
            Place(eyebrowT.rectTransform, new Vector2(76, -40), new Vector2(inner - 36, 20));
            nameT = NewText(root, "Name", "", 24, HudSkin.TextHi, UiRuntimeFonts.DisplaySemi,
                TextAlignmentOptions.MidlineLeft);
            nameT.fontStyle = FontStyles.UpperCase;
            // Long map names shrink from 24 down to 16 on one line instead of wrapping out of the
            // 32-unit row.
            nameT.enableAutoSizing = true;
            nameT.fontSizeMin = 16;
            nameT.fontSizeMax = 24;
            nameT.textWrappingMode = TextWrappingModes.NoWrap;
            Place(nameT.rectTransform, new Vector2(40, -76), new Vector2(inner, 32));
            fill = Bar(root, "Progress", new Vector2(40, -136), new Vector2(inner, 8));
            pctT = NewText(root, "Pct", "", 14, HudSkin.Muted, UiRuntimeFonts.Bold,
                TextAlignmentOptions.MidlineLeft);
            Place(pctT.rectTransform, new Vector2(40, -158), new Vector2(inner, 20));
        }

        /// <summary>Widok 2 — ekran startowy: pełny layout logowania wyścigowego
        /// (login_bg_poziom) + kolumna z postępem; akcja tylko w stanie offline (PONÓW).</summary>
        void EnsureFirstRun()
        {
            if (firstRun != null) return;
            EnsureCanvas();

            var root = NewRect("FirstRun", canvasGo.transform);
            // The first-run view covers the whole canvas; its opaque, raycast-target background
            // blocks input to everything underneath.
            Stretch(root);
            // RectMask2D — clip liter i przycisków w pionowo pogiętych oknach.
            root.gameObject.AddComponent<RectMask2D>();
            var bg = root.gameObject.AddComponent<Image>();
            bg.color = HudSkin.Navy;              // wypełnienie pod fitter
            bg.raycastTarget = true;              // ekran modalny
            firstRun = root.gameObject;

            // Grafika ekranu startu: bieg ma własną plakietę
            bool poziom = Screen.width >= Screen.height;
            // The running artwork is tried first when DyscyplinaGry.Bieganie is set. Otherwise, or
            // if it fails to load, the generic background is used. If neither loads, only the Navy
            // fill and the scrim remain.
            Sprite photo = DyscyplinaGry.Bieganie ? Resources.Load<Sprite>(poziom
                ? "LoginBg/login_bieg_poziom" : "LoginBg/login_bieg_pion") : null;
            if (photo == null)
                photo = Resources.Load<Sprite>(poziom ? "LoginBg/login_bg_poziom" : "LoginBg/login_bg_pion");
            if (photo != null)
            {
                var photoRt = NewRect("Photo", root);
                photoRt.pivot = photoRt.anchorMin = photoRt.anchorMax = new Vector2(0.5f, 0.5f);
                var photoImg = photoRt.gameObject.AddComponent<Image>();
                photoImg.sprite = photo;
                photoImg.raycastTarget = false;
                UiTla.Przyciemnij(photoImg);
                var arf = photoRt.gameObject.AddComponent<AspectRatioFitter>();
                arf.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
                // FitInParent keeps the photo's proportions; a 1920×1080 sprite gives about 1.78,
                // and zero height falls back to 16:9.
                arf.aspectRatio = photo.rect.height > 0 ? photo.rect.width / photo.rect.height : 16f / 9f;
            }
            var scrimRt = NewRect("PhotoScrim", root);
            Stretch(scrimRt);
            var scrim = scrimRt.gameObject.AddComponent<Image>();
            scrim.color = HudSkin.Scrim;
            scrim.raycastTarget = false;

            // Compact layout is used when the available width is under 1136 units, which is the
            // 1040-unit column plus 96 of margin. For example, 966 units gives a column of
            // floor(966 - 96) = 870.
            float units = CanvasUnitsWidth();
            bool tight = units < 1136f;
            float col = tight ? Mathf.Floor(units - 96f) : 1040f;
            float ix = col - 36f;   // inner
            // Taller rows in the compact layout leave room for the notes to wrap onto a second
            // line.
            float rowH = tight ? 44f : 24f;

            var colRt = NewRect("Col", root);
            colRt.pivot = colRt.anchorMin = colRt.anchorMax = new Vector2(0.5f, 0.5f);
            colRt.sizeDelta = new Vector2(col, tight ? 760f : 560f);
            // Running y offset from the column's top edge; each block is placed at top and then
            // subtracts its own height plus a gap.
            float top = 0;

            // Logo aplikacji nad hero-tytułem — ekran startu = marka.
            var ridePkg = Resources.Load<Sprite>("HudSkin/logo_garvoria");
            if (ridePkg != null)
            {
                var logoRt = NewRect("LogoRide", colRt);
                Place(logoRt, new Vector2(0, top), new Vector2(360, 74));
                var lr = logoRt.gameObject.AddComponent<Image>();
                lr.sprite = ridePkg;
                lr.preserveAspect = true;
                lr.raycastTarget = false;
            }
            // The logo's slot is reserved even when the sprite is missing, so the blocks below
            // stay in the same place.
            top -= 114;

            Mark(colRt, "Mark", new Vector2(0, top - 5), HudSkin.Lime);
            var eyebrow = NewText(colRt, "Eyebrow", "PIERWSZE URUCHOMIENIE", 12,
                HudSkin.Text2, UiRuntimeFonts.Bold, TextAlignmentOptions.MidlineLeft);
            eyebrow.characterSpacing = 12;
            eyebrow.fontStyle = FontStyles.UpperCase;
            Place(eyebrow.rectTransform, new Vector2(36, top), new Vector2(ix, 20));
            top -= 32;

            var h1 = NewText(colRt, "H1", "POBIERAM TRASĘ STARTOWĄ", 44,
                HudSkin.TextHi, UiRuntimeFonts.Display, TextAlignmentOptions.MidlineLeft);
            h1.fontStyle = FontStyles.UpperCase;
            h1.enableAutoSizing = true;
            h1.fontSizeMin = tight ? 26 : 30;
            h1.fontSizeMax = 44;
            h1.textWrappingMode = tight ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            // Wrapping in the compact layout needs roughly two lines of height, hence 108 rather
            // than 56.
            float h1H = tight ? 108f : 56f;
            Place(h1.rectTransform, new Vector2(0, top), new Vector2(col, h1H));
            top -= h1H + 8;

            frSub = NewText(colRt, "H2", "", 17, HudSkin.Text2, UiRuntimeFonts.Body,
                TextAlignmentOptions.MidlineLeft);
            float h2H = tight ? 48f : 26f;
            Place(frSub.rectTransform, new Vector2(0, top), new Vector2(col, h2H));
            top -= h2H + 32;

            frFill = Bar(colRt, "Progress", new Vector2(0, top), new Vector2(col, 8));
            top -= 20;
            frPct = NewText(colRt, "Pct", "", 14, HudSkin.Muted, UiRuntimeFonts.Bold,
                TextAlignmentOptions.MidlineLeft);
            Place(frPct.rectTransform, new Vector2(0, top), new Vector2(col, 20));
            top -= 56;

            string[] notes =
            {
                "Trasa zapisze się na dysku — następne uruchomienia startują bez pobierania.",
                "Kolejne trasy pobierzesz z ekranu WYBIERZ TRASĘ, każdą osobno.",
                "Możesz zamknąć grę — pobieranie zacznie się od nowa przy następnym starcie."
            };
            for (int i = 0; i < notes.Length; i++)
            {
                Mark(colRt, "PMark" + i, new Vector2(0, top - 6), HudSkin.Lime);
                var n = NewText(colRt, "P" + i, notes[i], 16, HudSkin.Text2, UiRuntimeFonts.Body,
                    TextAlignmentOptions.MidlineLeft);
                Place(n.rectTransform, new Vector2(36, top), new Vector2(ix, rowH));
                top -= rowH + 14;
            }

            // Stan awaryjny (internet przy pierwszym pobraniu) — domyślnie UKRYTY, widoczny
            // tylko od SetFirstRunOffline(true); loader nie ginie, ponów mapę po powrocie sieci.
            top -= 12;
            // The offline widgets are always built but are hidden by the SetOffline(false) call at
            // the end of this method.
            frOfflineMark = Mark(colRt, "OffMark", new Vector2(0, top - 6), HudSkin.Red);
            frOffline = NewText(colRt, "Offline",
                "Brak połączenia — trasę startową pobierzesz, gdy wróci internet.", 16,
                HudSkin.TextHi, UiRuntimeFonts.Bold, TextAlignmentOptions.MidlineLeft);
            Place(frOffline.rectTransform, new Vector2(36, top), new Vector2(ix, rowH));
            top -= rowH + 20;
            // The click hides the offline state before calling retryCb, so a callback that reports
            // offline again re-shows it.
            frRetry = Btn(colRt, "BtnRetry", "PONÓW", new Vector2(0, top), new Vector2(240, 56),
                HudSkin.Lime, HudSkin.Ink, () =>
                {
                    SetOffline(false);
                    retryCb?.Invoke();
                });
            SetOffline(false);
        }

        /// <summary>Pokaż/ukryj zestaw awaryjny (komunikat + PONÓW) — zestaw postępu siedzi pod nim.</summary>
        void SetOffline(bool offline)
        {
            // Only the offline message, its red mark and the retry button change; the progress
            // widgets stay visible underneath.
            if (frOffline != null) frOffline.gameObject.SetActive(offline);
            if (frOfflineMark != null) frOfflineMark.gameObject.SetActive(offline);
            if (frRetry != null) frRetry.gameObject.SetActive(offline);
        }

        // Szerokość ekranu (lub safe area) w jednostkach canvasu — skala jak CanvasScaler
        // przy matchWidthOrHeight = 0.5 (średnia geometryczna).
        static float CanvasUnitsWidth()
        {
            // Max(1, …) keeps the scale formula away from zero or negative screen sizes.
            float w = Mathf.Max(1, Screen.width);
            float h = Mathf.Max(1, Screen.height);
            // Geometric mean of the two axis scales. For 1080×2400: sqrt(0.5625) × sqrt(2.222) ≈
            // 1.118, so 1080 / 1.118 ≈ 966 units, which selects the compact layout.
            float scale = Mathf.Pow(w / RefW, 0.5f) * Mathf.Pow(h / RefH, 0.5f);
            if (scale <= 0.0001f || float.IsNaN(scale)) scale = 1f;
            // Safe-area width is used when it reports more than 1 pixel; otherwise the full screen
            // width is used.
            return (UiCzytelnosc.SafeArea.width > 1f ? UiCzytelnosc.SafeArea.width : w) / scale;
        }

        /// <summary>HUD nie ginie w tle: gdy app spauzuje wyścig i wraca do menu, nikt inny nie
        /// chowa tego loadera — wiszący pasek nakrywałby menu. disable = ekran chowa się sam;
        /// Show() włącza z powrotem.</summary>
        void OnDisable() { if (canvasGo != null && canvasGo.activeSelf) canvasGo.SetActive(false); }

        /// <summary>
        /// Runs only while the component is enabled, so after Hide the labels stop updating.
        /// </summary>
        void Update() { Refresh(); }

        /// <summary>
        /// Example: Progress 0.5 and TotalBytes 262,144,000 give "125 MB z 250 MB · 50 %"; when
        /// TotalBytes is 0, only "50 %" is shown.
        /// </summary>
        void Refresh()
        {
            float p = Mathf.Clamp01(Progress);
            int pct = Mathf.RoundToInt(p * 100f);
            string suffix = TotalBytes > 0
                ? Mb(p * TotalBytes) + " MB z " + Mb(TotalBytes) + " MB · " + pct + " %"
                : pct + " %";
            if (firstRunMode)
            {
                // The subtitle is rebuilt each frame from mapName and TotalBytes, with the total
                // size shown only when it is known.
                if (frSub != null) frSub.text = mapName + (TotalBytes > 0 ? " · " + Mb(TotalBytes) + " MB" : "") + " · tylko raz";
                if (frFill != null) frFill.fillAmount = p;
                if (frPct != null) frPct.text = suffix;
                return;
            }
            // A null name shows as empty text rather than being passed to the label.
            if (nameT != null) nameT.text = mapName ?? "";
            if (fill != null) fill.fillAmount = p;
            if (pctT != null) pctT.text = suffix;
        }

        /// <summary>
        /// Converts bytes to MB rounded to a whole number, for example 262,144,000 → 250.
        /// </summary>
        static string Mb(double bytes) => Mathf.RoundToInt((float)(bytes / (1024.0 * 1024.0))).ToString();

        // ---------------------------------------------------------------- Helpers (Ui)

        static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // false keeps the new object's local layout values, so it is positioned relative to
            // its parent.
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        static void Place(RectTransform rt, Vector2 pos, Vector2 size)
        {
            // Top-left anchor and pivot make pos an offset from the parent's top-left corner, with
            // y negative going down.
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
        }

        static TMP_Text NewText(Transform parent, string name, string text, float size, Color color,
            TMP_FontAsset font, TextAlignmentOptions align)
        {
            var t = NewRect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            // With a null font asset, the text keeps whatever default font TextMeshPro assigned.
            if (font != null) t.font = font;
            t.text = text;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.textWrappingMode = TextWrappingModes.Normal;
            // Labels do not take raycasts, so they never intercept clicks meant for the button
            // underneath.
            t.raycastTarget = false;
            return t;
        }

        static Image Mark(Transform parent, string name, Vector2 pos, Color col)
        {
            var rt = NewRect(name, parent);
            // Fixed 26×10 marker; callers place text 36 units to its right.
            Place(rt, pos, new Vector2(26, 10));
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = HudSkin.MakeSlant("hud_mark26", 26, 10, 3);
            img.color = col;
            img.raycastTarget = false;
            // Returned so callers can toggle it later, as SetOffline does with the red offline
            // mark.
            return img;
        }

        static Image Bar(Transform parent, string name, Vector2 pos, Vector2 size)
        {
            var rt = NewRect(name, parent);
            Place(rt, pos, size);
            // The outer image is only the faint track; the caller gets back the inner fill image.
            var track = rt.gameObject.AddComponent<Image>();
            track.sprite = HudSkin.SoftPanelSprite;
            track.type = Image.Type.Sliced;
            track.color = new Color(1, 1, 1, 0.12f);
            track.raycastTarget = false;
            var fillRt = NewRect("Fill", rt);
            Stretch(fillRt);
            var f = fillRt.gameObject.AddComponent<Image>();
            f.sprite = HudSkin.SoftPanelSprite;
            // Horizontal fill from the left, so fillAmount 0.5 covers half the track.
            f.type = Image.Type.Filled;
            f.fillMethod = Image.FillMethod.Horizontal;
            f.fillAmount = 0;
            f.color = HudSkin.Blue;
            f.raycastTarget = false;
            return f;
        }

        /// <summary>Wzorem CTA logowania — własny sprite+color, bez globalnego tintu.</summary>
        static Button Btn(Transform parent, string name, string label, Vector2 pos, Vector2 size,
            Color bg, Color fg, UnityEngine.Events.UnityAction onClick)
        {
            var rt = NewRect(name, parent);
            rt.gameObject.SetActive(false);       // AddComponent<UiButtonFx> odpaliłby Awake,
            // zanim zdążymy ustawić tint
            Place(rt, pos, size);
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = HudSkin.SoftPanelSprite;
            img.type = Image.Type.Sliced;
            img.color = bg;
            var b = rt.gameObject.AddComponent<Button>();
            b.targetGraphic = img;
            // The Button's own colour transition is switched off; the visual response comes from
            // the UiButtonFx added below.
            b.transition = Selectable.Transition.None;
            b.onClick.AddListener(onClick);
            // Ta sama jasność/skala co przyciski logowania.
            rt.gameObject.AddComponent<UiButtonFx>().tint = img;
            var t = NewText(rt, "Label", label, 14, fg, UiRuntimeFonts.DisplaySemi,
                TextAlignmentOptions.Center);
            t.fontStyle = FontStyles.UpperCase;
            t.characterSpacing = 2;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            Stretch(t.rectTransform);
            rt.gameObject.SetActive(true);        // AddListener już zrobiony → kolejność Awake bez znaczenia
            return b;
        }
    }
}
