/*
 * Runs a single overlay window in which the user picks a ride photo, a card style, a format and
 * which metrics to show, previews the rendered card, and saves or shares it as a PNG. Pokaz or
 * PokazTest closes any earlier window and creates a GameObject. Start0 then loads assets, builds
 * the card data, restores choices from PlayerPrefs, picks a default photo and lays out the UI. An
 * option change updates fields, rebuilds the whole layout with Uloz and requests a render with
 * Odswiez; format, background and metric changes are also persisted. The render coroutine runs
 * again if a change arrives mid-render, and a saved file stays cached until the next render
 * request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GarvoRia.Events;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace GarvoRia.Grafika
{
    /// <summary>
    /// Okno "Grafika z jazdy": wybór zdjęcia, stylu i formatu, podgląd karty, zapis i udostępnianie.
    /// </summary>
    public sealed class GrafikaOkno : MonoBehaviour
    {
        /// <summary>
        /// Sort order passed to MakeCanvas when the window's canvas is created.
        /// </summary>
        public const int Sort = 50;

        /// <summary>Bieżące okno.</summary>
        static GrafikaOkno biez;
        /// <summary>
        /// True while an instance is registered; Zamknij and OnDestroy clear the registration.
        /// </summary>
        public static bool Otwarte => biez != null;
        /// <summary>
        /// Closes without raising Zamkniete, so listeners only hear about closes that the user
        /// triggers.
        /// </summary>
        public static void ZamknijBiezace() { if (biez != null) biez.Zamknij(zdarzenie: false); }

        /// <summary>Użytkownik zamknął okno.</summary>
        public static event Action Zamkniete;

        static readonly Color Lime = HudSkin.Lime;
        static readonly Color Tekst = new Color32(238, 242, 251, 255);
        static readonly Color Szary = new Color32(154, 169, 202, 255);

        /// <summary>
        /// PlayerPrefs keys, with booleans stored as 1 or 0; the style and the selected photo are
        /// not stored.
        /// </summary>
        const string KFormat = "bramevel.grafika.format";
        const string KTetno = "bramevel.grafika.tetno";
        const string KFtp = "bramevel.grafika.ftp";
        const string KCda  = "bramevel.grafika.cda";
        const string KBiala = "bramevel.grafika.biala";

        // --- stan ---
        GrafikaWejscie wej;
        GrafikaDane dane;
        GrafikaZasoby z;
        GrafikaStyl styl;
        GrafikaFormat format;
        readonly GrafikaOpcje opcje = new GrafikaOpcje();
        /// <summary>
        /// Index into GrafikaZdjecia.Jazda, with -1 meaning no photo; foto then stays null and
        /// rendering falls back to kadrTrasy.
        /// </summary>
        int wybrane = -1;

        /// <summary>
        /// Owned textures: foto is destroyed in WczytajFoto and OnDestroy, and karta is destroyed
        /// whenever a new render replaces it.
        /// </summary>
        Texture2D foto;      // gotowe zdjęcie
        Texture kadrTrasy;
        Texture2D karta;     // wyrenderowany PNG
        /// <summary>
        /// These fields are set only by a successful Zapisz, and empty strings mean nothing has
        /// been saved; zapisanaAktualna says whether that file matches the current karta, and
        /// Odswiez clears it.
        /// </summary>
        string zapisanaSciezka = "";
        string zapisaneUri = "";
        string zapisaneGdzie = "";
        bool zapisanaAktualna;

        // --- widok ---
        Canvas canvas;
        RectTransform root;
        RectTransform kolumna;
        RawImage podglad;
        RectTransform podgladBox;
        TMP_Text podgladInfo;
        TMP_Text status;
        Button btnZapisz;
        Button btnDrugi;
        TMP_Text btnDrugiT;
        /// <summary>
        /// Rebuilt on every Uloz, because the old buttons are destroyed along with the layout.
        /// </summary>
        readonly Dictionary<string, Button> chipy = new Dictionary<string, Button>();

        /// <summary>
        /// True while the Rysuj coroutine runs; it blocks Zapisz and makes Odswiez set ponownie
        /// instead of starting a second coroutine.
        /// </summary>
        bool rysuje;
        bool ponownie;                       // zmieniły się ustawienia w trakcie renderu
        /// <summary>
        /// Size used by the last layout; Update compares it with the current size.
        /// </summary>
        Vector2 rozmiarUkladu;

        // --- tryb testu ---
        Vector2 test;

        /// <summary>
        /// A null input returns null without touching an already open window. Otherwise any
        /// previous window is closed silently, and in play mode the new object survives scene
        /// loads.
        /// </summary>
        public static GrafikaOkno Pokaz(GrafikaWejscie w, Texture kadrTrasy = null)
        {
            if (w == null) return null;
            if (biez != null) biez.Zamknij(zdarzenie: false);

            var go = new GameObject("GrafikaOkno");
            if (Application.isPlaying) DontDestroyOnLoad(go);
            var okno = go.AddComponent<GrafikaOkno>();
            okno.Start0(w, kadrTrasy);
            biez = okno;
            return okno;
        }

        /// <summary>
        /// Order matters: z and dane must exist before Uloz reads fonts and texts, and the photo
        /// must be loaded before the first render. The test-camera branch returns before Odswiez,
        /// so rendering is left to the caller.
        /// </summary>
        void Start0(GrafikaWejscie w, Texture kadr, Camera kameraTestu = null)
        {
            wej = w;
            kadrTrasy = kadr;
            z = GrafikaZasoby.Wczytaj();
            dane = GrafikaZbieracz.Zbuduj(w);

            // The clamp keeps a stored value inside the three formats; for example, a stored 7
            // becomes 2.
            format = (GrafikaFormat)Mathf.Clamp(PlayerPrefs.GetInt(KFormat, (int)GrafikaFormat.Relacja), 0, 2);
            opcje.tetno = PlayerPrefs.GetInt(KTetno, 1) == 1;
            opcje.ftp   = PlayerPrefs.GetInt(KFtp, 1) == 1;
            opcje.cda   = PlayerPrefs.GetInt(KCda, 1) == 1;
            opcje.biala = PlayerPrefs.GetInt(KBiala, 0) == 1;

            // Domyślnie ostatnie ręczne zdjęcie z jazdy, inaczej ostatnie w ogóle.
            var job = GrafikaZdjecia.Jazda;
            // Scans from the newest photo backwards and stops at the first manual one. For
            // example, flags [manual, auto, auto] give wybrane 0, and three photos with none
            // manual give 2.
            for (int i = job.Count - 1; i >= 0 && wybrane < 0; i--)
                if (job[i].reczne) wybrane = i;
            if (wybrane < 0 && job.Count > 0) wybrane = job.Count - 1;

            WczytajFoto();

            canvas = EventUi.MakeCanvas("GrafikaOknoCanvas", Sort, transform);
            if (kameraTestu != null)
            {
                canvas.renderMode = RenderMode.ScreenSpaceCamera;
                canvas.worldCamera = kameraTestu;
                canvas.planeDistance = 1f;
                var scaler = canvas.GetComponent<CanvasScaler>();
                if (scaler != null) scaler.enabled = false;
                // Maps logical test units onto target-texture pixels; a 2160-wide texture with
                // test.x 1080 gives a scale of 2.
                canvas.scaleFactor = kameraTestu.targetTexture != null
                    ? kameraTestu.targetTexture.width / test.x : 1f;
                // Mirrored by the unsubscription in OnDestroy.
                GrafikaZdjecia.Zmiana += OnZdjecia;
                Uloz();
                return;
            }

            GrafikaZdjecia.Zmiana += OnZdjecia;
            Uloz();
            Odswiez();
        }

        /// <summary>
        /// Frees the owned textures and unsubscribes. biez is cleared only while it still points
        /// here, so a newer window is not unregistered.
        /// </summary>
        void OnDestroy()
        {
            GrafikaZdjecia.Zmiana -= OnZdjecia;
            GrafikaUi.Usun(karta);
            GrafikaUi.Usun(foto);
            if (biez == this) biez = null;
        }

        void Update()
        {
            // canvas is null once Zamknij has run and destruction is pending, so the rest of
            // Update is skipped.
            if (canvas == null) return;

            var kb = Keyboard.current;
            if (kb != null && kb.escapeKey.wasPressedThisFrame) { Zamknij(zdarzenie: true); return; }

            // Relayouts only when the size has moved by more than 2 units (squared distance 4),
            // for example after a rotation or window resize.
            if ((Rozmiar() - rozmiarUkladu).sqrMagnitude > 4f) Uloz();
        }

        void OnZdjecia()
        {
            if (canvas != null) Uloz();
        }

        /// <summary>
        /// canvas is cleared first, so Update and OnZdjecia stop touching the UI that is being
        /// destroyed; only user closes pass zdarzenie true.
        /// </summary>
        public void Zamknij(bool zdarzenie)
        {
            if (canvas != null) GrafikaUi.Usun(canvas.gameObject);
            canvas = null;
            GrafikaUi.Usun(gameObject);
            if (biez == this) biez = null;
            if (zdarzenie) Zamkniete?.Invoke();
        }

        // --- układ -------------------------------------------------------------

        Vector2 Rozmiar()
        {
            // In test mode the fixed size replaces the screen size.
            if (test.x > 0f) return test;
            // Dividing the canvas size by the readability factor gives the layout units that every
            // position below uses.
            float r = EventUi.Readable(canvas);
            return EventUi.CanvasSize() / r;
        }

        /// <summary>
        /// Test variant: the size is set before Start0 so that Rozmiar and scaleFactor see it, the
        /// object is not kept across scenes, and the card is rendered synchronously.
        /// </summary>
        public static GrafikaOkno PokazTest(GrafikaWejscie w, Texture kadrTrasy, Camera cam, Vector2 rozmiar)
        {
            if (biez != null) biez.Zamknij(zdarzenie: false);
            var go = new GameObject("GrafikaOkno (próba)");
            var okno = go.AddComponent<GrafikaOkno>();
            okno.test = rozmiar;
            okno.Start0(w, kadrTrasy, cam);
            biez = okno;
            okno.RysujTeraz();
            return okno;
        }

        /// <summary>Renderuje kartę synchronicznie.</summary>
        public void RysujTeraz()
        {
            // Uses the same photo fallback and fotoX as Rysuj, so a synchronous render matches the
            // coroutine render.
            dane.foto = foto != null ? foto : kadrTrasy;
            dane.fotoX = 0.5f;
            var nowa = GrafikaRender.Renderuj(dane, styl, format, opcje);
            // A null result keeps the previous card; the old texture is destroyed only when a new
            // one replaces it.
            if (nowa != null) { GrafikaUi.Usun(karta); karta = nowa; }
            PokazKarte();
        }

        /// <summary>Ustawia styl, format i zdjęcie w trybie testu.</summary>
        public void UstawTest(GrafikaStyl s, GrafikaFormat f, int zdjecie)
        {
            styl = s;
            format = f;
            // The photo is reloaded only when the index changes; an out-of-range index leaves foto
            // null.
            if (zdjecie != wybrane) { wybrane = zdjecie; WczytajFoto(); }
            Uloz();
            RysujTeraz();
        }

        /// <summary>
        /// Destroys and rebuilds the whole UI tree from scratch, which is why every option click
        /// calls it.
        /// </summary>
        void Uloz()
        {
            if (root != null) GrafikaUi.Usun(root.gameObject);
            chipy.Clear();

            Vector2 c = Rozmiar();
            rozmiarUkladu = c;
            // Safe-area insets are converted into the same units as Rozmiar. Max stops a division
            // by a near-zero factor, and test mode ignores insets.
            Vector4 ins = test.x > 0f ? Vector4.zero : EventUi.SafeInsets() / Mathf.Max(0.01f, UiCzytelnosc.Factor);
            root = EventUi.Rect("GrafikaOkno", canvas.transform);
            EventUi.Fill(root, "Tlo", new Color(HudSkin.Navy.r, HudSkin.Navy.g, HudSkin.Navy.b, 0.96f), raycast: true);

            var panel = EventUi.Rect("Obszar", root);
            EventUi.Stretch(panel, ins.x, ins.y, ins.z, ins.w);

            float okno = c.x - ins.x - ins.z;
            float okHOkno = c.y - ins.y - ins.w;
            // A usable width smaller than the height means portrait, which selects the stacked
            // layout below.
            bool ciasno = okno < okHOkno;        // ekran pionowy

            // Portrait screens or usable heights under 800 get smaller margins, fonts and buttons.
            bool male = ciasno || okHOkno < 800f;
            float marg = male ? 28f : 64f;
            float margS = male ? 20f : marg * 0.85f;

            float tyt = male ? 130f : 170f;
            float btnW = male ? 46f : 56f;

            float top = margS;
            // Header text width leaves room for the back button (tyt) plus a 24-unit gap.
            float w = okno - marg * 2f - tyt - 24f;

            var brw = EventUi.Text(panel, "Brw",
                "GARVORIA · GRAFIKA Z JAZDY · " + dane.dataDl, male ? 14f : 18f, Lime, z.MontSemi);
            brw.characterSpacing = 16f;
            brw.enableAutoSizing = true;
            brw.fontSizeMin = 9f;
            brw.fontSizeMax = male ? 14f : 18f;
            EventUi.TopLeft(brw.rectTransform, marg, top, w, 24f);

            float tytH = male ? 30f : 46f;
            var tytl = EventUi.Text(panel, "Tytul", (wej.trasa ?? "").ToUpperInvariant(),
                male ? 22f : 34f, Tekst, z.Unbounded);
            tytl.enableAutoSizing = true;
            tytl.fontSizeMin = 12f;
            tytl.fontSizeMax = male ? 22f : 34f;
            EventUi.TopLeft(tytl.rectTransform, marg, top + 28f, w, tytH);

            var back = Przycisk(panel, "WRÓĆ", false, () => Zamknij(zdarzenie: true), out _, male ? 15f : 17f);
            EventUi.TopLeft(back.transform as RectTransform, okno - marg - tyt, top, tyt, btnW);

            // Content starts below the breadcrumb line (28), the title (tytH) and a gap.
            float gora = top + 28f + tytH + (male ? 16f : 28f);
            float akcjaH = male ? 54f : 72f;
            // Reserves the action row plus a 10-unit gap and a 36-unit status line.
            float akcjaP = akcjaH + 10f + 36f;        // przycisk plus linia statusu

            // Card width-to-height ratio; a render height of 1920 would give 0.5625.
            float srodek = 1080f / GrafikaRender.Wysokosc(format);

            if (!ciasno)
            {
                // Podgląd po lewej, opcje i przyciski po prawej.
                float kol = okHOkno - gora - marg;
                // Preview width follows the column height times the card ratio, clamped between
                // 240 and 36% (Relacja) or 42% of the width. For example, kol 700 and ratio 0.5625
                // give 393.75, which fits under 576 on a 1600-wide window.
                float kkol = Mathf.Clamp(kol * srodek, 240f, okno * (format == GrafikaFormat.Relacja ? 0.36f : 0.42f));
                Podglad(panel, marg, gora, kkol, kol);

                // The options column takes what remains after the preview and a gutter of 32 or
                // 64.
                float kw = okno - (marg + kkol + (male ? 32f : 64f)) - marg;
                // The scroll frame is shifted left by 4 and widened by 8 because kolumna sits at x
                // = 4 inside it.
                PrzewijaneOpcje(panel, marg + kkol + (male ? 32f : 64f) - 4f, gora, kw + 8f,
                    kol - akcjaP - 10f, kw, male);
                Akcje(panel, marg + kkol + (male ? 32f : 64f), gora + kol - akcjaP, kw, akcjaH, male);
            }
            else
            {
                // Podgląd na górze, opcje pod nim, przyciski na dole.
                float kw = okno - marg * 2f;
                // In portrait the preview height is the smaller of 42% of the height and the
                // height that fits the full width.
                float kkol = Mathf.Min(okHOkno * 0.42f, kw / srodek);
                Podglad(panel, marg, gora, kw, kkol);

                float yk = gora + kkol + 16f;
                PrzewijaneOpcje(panel, marg - 4f, yk, kw + 8f, okHOkno - yk - akcjaP - marg, kw, true);
                Akcje(panel, marg, okHOkno - akcjaP - marg * 0.5f, kw, akcjaH, true);
            }

            // Reapplies an existing card to the new RawImage, so a rebuild does not blank the
            // preview.
            if (karta != null) PokazKarte();
        }

        /// <summary>
        /// The frame is at least 60 high. The content height is known only after Opcje has run, so
        /// the sizes are set afterwards to give the correct scroll range.
        /// </summary>
        void PrzewijaneOpcje(RectTransform rodzic, float x, float y, float w, float h, float kw, bool pion)
        {
            var ram = EventUi.Rect("Przewijanie", rodzic);
            EventUi.TopLeft(ram, x, y, w, Mathf.Max(60f, h));
            var przew = EventUi.ScrollColumn(ram, "Kolumna", 0f, out _);

            kolumna = EventUi.Rect("Opcje", przew);
            // 600 is a provisional height, replaced once Opcje returns the real one.
            EventUi.TopLeft(kolumna, 4f, 0f, kw, 600f);
            float wys = Opcje(kolumna, kw, pion);
            kolumna.sizeDelta = new Vector2(kw, wys);
            przew.sizeDelta = new Vector2(0f, wys + 8f);
        }

        void Podglad(RectTransform rodzic, float x, float y, float w, float h)
        {
            podgladBox = EventUi.Rect("Podglad", rodzic);
            EventUi.TopLeft(podgladBox, x, y, w, h);

            var ram = EventUi.Rect("Karta", podgladBox);
            podglad = ram.gameObject.AddComponent<RawImage>();
            podglad.raycastTarget = false;
            // Kept transparent until PokazKarte assigns a texture.
            podglad.color = new Color(1f, 1f, 1f, 0f);

            podgladInfo = EventUi.Text(podgladBox, "Info", "RYSUJĘ GRAFIKĘ…",
                16f, Szary, z.MontSemi, TextAlignmentOptions.Center);
            podgladInfo.characterSpacing = 12f;
            EventUi.Stretch(podgladInfo.rectTransform, 0f, 0f, 0f, 0f);
        }

        /// <summary>Buduje kolumnę opcji i zwraca jej wysokość.</summary>
        float Opcje(RectTransform k, float w, bool pion)
        {
            // y is a running top offset; each section places its items at y and advances it.
            float y = 0f;
            float gap = pion ? 22f : 30f;       // przerwa między sekcjami
            float rowY = pion ? 50f : 56f;
            float fs = pion ? 15f : 17f;

            // --- zdjecie z jazdy ---
            y = Sekcja(k, "ZDJĘCIE Z JAZDY", y);
            var job = GrafikaZdjecia.Jazda;
            if (job.Count == 0)
            {
                EventUi.TopLeft(EventUi.Text(k, "BrakZdjec",
                    GrafikaZdjecia.Telefon
                        ? "Ta jazda nie ma zdjęć, karta użyje kadru trasy. W trakcie jazdy zdjęcie zrobisz przyciskiem ZDJĘCIE."
                        : "Ta jazda nie ma zdjęć, karta użyje kadru trasy. W trakcie jazdy zdjęcie zrobisz klawiszem Z.",
                    pion ? 14f : 16f, Szary, z.MontSemi, TextAlignmentOptions.TopLeft, true).rectTransform, 0f, y, w, 48f);
                y += 48f + gap;
            }
            else
            {
                const float gapX = 14f;
                // Shows at most the newest 5 (portrait) or 6 photos. With 9 photos in landscape,
                // kol is 6 and start is 3, so indices 3 to 8 appear.
                int kol = Mathf.Min(job.Count, pion ? 5 : 6);
                int start = Mathf.Max(0, job.Count - kol);
                // Thumbnails are at most 220 wide and 16:10 in shape.
                float szer = Mathf.Min(220f, (w - gapX * (kol - 1)) / kol);
                float wys = szer * 10f / 16f;

                for (int i = 0; i < kol; i++)
                    Miniatura(k, job[start + i], start + i, i * (szer + gapX), y, szer, wys, pion);

                // 52 or 58 units cover the caption and sub-line placed at h+8 and h+30 under each
                // thumbnail.
                y += wys + (pion ? 52f : 58f) + gap;   // miniatura plus opis i podpis
            }

            // --- styl ---
            y = Sekcja(k, "STYL", y);
            string[] nazwy = { "1 RAPORT", "2 TRANSMISJA", "3 TELEMETRIA", "4 PLAKAT", "5 TABLICA LED" };
            float rx = 0f;
            for (int i = 0; i < 5; i++)
            {
                var s = (GrafikaStyl)i;
                // s is captured per iteration so each chip sets its own style; style changes are
                // not persisted.
                Chip(k, "styl" + i, nazwy[i], styl == s, () => { styl = s; Uloz(); Odswiez(); },
                    ref rx, ref y, w, rowY, fs);
            }

            // --- tło plakatu ---
            if (styl == GrafikaStyl.Plakat)
            {
                // The background chips continue the same row as the style chips through the shared
                // rx and y.
                Chip(k, "czarna", "CZARNA", !opcje.biala,
                    () => { opcje.biala = false; Zapamietaj(); Uloz(); Odswiez(); }, ref rx, ref y, w, rowY, fs);
                Chip(k, "biala", "BIAŁA", opcje.biala,
                    () => { opcje.biala = true; Zapamietaj(); Uloz(); Odswiez(); }, ref rx, ref y, w, rowY, fs);
            }

            // Chip only advances y when it wraps, so one row height is added after the last row.
            y += rowY + gap;

            // --- format ---
            y = Sekcja(k, "FORMAT", y);
            rx = 0f;
            string[] fmt = { "RELACJA 9:16", "POST 3:4", "KWADRAT 1:1" };
            for (int i = 0; i < 3; i++)
            {
                var f = (GrafikaFormat)i;
                Chip(k, "format" + i, fmt[i], format == f,
                    () => { format = f; Zapamietaj(); Uloz(); Odswiez(); }, ref rx, ref y, w, rowY, fs);
            }

            y += rowY + gap;

            // --- co na grafice ---
            y = Sekcja(k, "NA GRAFICE", y);
            rx = 0f;
            // Each metric chip appears only when the data has that metric.
            if (dane.maTetno)
                Chip(k, "tetno", "TĘTNO", opcje.tetno,
                    () => { opcje.tetno = !opcje.tetno; Zapamietaj(); Uloz(); Odswiez(); }, ref rx, ref y, w, rowY, fs);
            if (!dane.JestTest)
                Chip(k, "ftp", "FTP", opcje.ftp,
                    () => { opcje.ftp = !opcje.ftp; Zapamietaj(); Uloz(); Odswiez(); }, ref rx, ref y, w, rowY, fs);
            if (dane.cda.Length > 0)
                Chip(k, "cda", "CDA", opcje.cda,
                    () => { opcje.cda = !opcje.cda; Zapamietaj(); Uloz(); Odswiez(); }, ref rx, ref y, w, rowY, fs);

            // Jazda bez tętna, FTP i CdA.
            if (rx == 0f)
                EventUi.TopLeft(EventUi.Text(k, "BezPrzel",
                    "Ta jazda nie ma tętna, FTP ani CdA do pokazania.", pion ? 14f : 16f, Szary, z.MontSemi).rectTransform, 0f, y + 14f, w, 24f);

            y += rowY + gap;

            return y;
        }

        void Akcje(RectTransform k, float x, float y, float w, float ah, bool ciasno)
        {
            // The save label depends on platform: desktop, iPhone or other phones.
            string zap = !GrafikaZdjecia.Telefon ? "ZAPISZ W OBRAZACH"
                       : (Application.platform == RuntimePlatform.IPhonePlayer ? "ZAPISZ W ZDJĘCIACH" : "ZAPISZ W GALERII");
            btnZapisz = Przycisk(k, zap, true, Zapisz, out _, ciasno ? 16f : 20f);
            // For example, w 500 in landscape gives a save width of min(380, 300) = 300, and the
            // second button gets min(300, 184) = 184.
            float wz = Mathf.Min(ciasno ? w * 0.56f : 380f, w * 0.6f);
            EventUi.TopLeft(btnZapisz.transform as RectTransform, x, y, wz, ah);

            btnDrugi = Przycisk(k, GrafikaZdjecia.Telefon ? "UDOSTĘPNIJ" : "OTWÓRZ FOLDER",
                false, Drugi, out btnDrugiT, ciasno ? 15f : 18f);
            float wd = Mathf.Min(ciasno ? w - wz - 16f : 300f, w - wz - 16f);
            EventUi.TopLeft(btnDrugi.transform as RectTransform, x + wz + 16f, y, wd, ah);

            status = EventUi.Text(k, "Status", StatusDomyslny(), ciasno ? 13f : 15f, Szary, z.Mono, TextAlignmentOptions.TopLeft, true);
            EventUi.TopLeft(status.rectTransform, x, y + ah + 10f, w, 36f);
            // After a rebuild, the status line shows the saved location again while the file still
            // matches the card.
            if (zapisanaAktualna && zapisanaSciezka.Length > 0)
                status.text = "Zapisano: <color=#cef714>" + Gdzie() + "</color>";
        }

        string StatusDomyslny()
        {
            // The desktop text includes the output pixel size for the current format.
            return GrafikaZdjecia.Telefon
                ? "Grafika trafia do galerii telefonu, UDOSTĘPNIJ wyśle ją dalej."
                : "Grafika trafia do folderu Obrazy › GarvoRia (PNG " + 1080 + " × "
                  + GrafikaRender.Wysokosc(format) + ").";
        }

        float Sekcja(RectTransform k, string s, float y)
        {
            var t = EventUi.Text(k, "Sek " + s, s, 15f, Szary, z.MontSemi);
            t.characterSpacing = 20f;
            EventUi.TopLeft(t.rectTransform, 0f, y, 600f, 22f);
            // Returns the y below the header: 22 units of height plus a 12-unit gap.
            return y + 22f + 12f;
        }

        /// <summary>Jedno zdjęcie z jazdy; kliknięcie wybiera je do karty.</summary>
        void Miniatura(RectTransform k, GrafikaZdjecia.Zdjecie zd, int idx, float x, float y, float w, float h, bool pion)
        {
            // idx is the absolute index in Jazda, not the column, so it can be compared with
            // wybrane directly.
            bool wyb = idx == wybrane;

            var box = EventUi.Rect("Fot" + idx, k);
            EventUi.TopLeft(box, x, y, w, h);
            var ob = box.gameObject.AddComponent<Image>();
            ob.color = wyb ? Lime : new Color(1f, 1f, 1f, 0.08f);
            var kl = box.gameObject.AddComponent<Button>();
            kl.targetGraphic = ob;
            kl.onClick.AddListener(() =>
            {
                // Clicking the already selected thumbnail does nothing, which avoids a reload and
                // a render.
                if (wybrane == idx) return;
                wybrane = idx;
                WczytajFoto();
                Uloz();
                Odswiez();
            });

            var img = EventUi.Rect("Foto", box);
            EventUi.Stretch(img, 4f, 4f, 4f, 4f);
            var raw = img.gameObject.AddComponent<RawImage>();
            raw.raycastTarget = false;
            var tex = GrafikaZdjecia.Miniatura(zd);
            raw.texture = tex;
            if (tex != null)
            {
                // The uvRect crops the texture to fill the box minus 4-unit padding. For example,
                // a 200x125 box gives 192/117 ≈ 1.64, and a 4:3 texture (1.33) is cropped
                // vertically to 0.81 of its height with a 0.094 offset.
                float obb = (w - 8f) / (h - 8f);
                float tb = (float)tex.width / tex.height;
                raw.uvRect = tb > obb
                    ? new Rect((1f - obb / tb) * 0.5f, 0f, obb / tb, 1f)
                    : new Rect(0f, (1f - tb / obb) * 0.5f, 1f, tb / obb);
            }
            else raw.color = new Color(0.10f, 0.13f, 0.20f, 1f);

            bool recznie = zd.reczne;
            var tag = EventUi.Rect("Tag", box);
            // The badge width fits "TY" (40) or "AUTO" (58).
            EventUi.TopLeft(tag, 10f, 10f, recznie ? 40f : 58f, 24f);
            tag.gameObject.AddComponent<Image>().color =
                recznie ? Lime : new Color(0.016f, 0.043f, 0.11f, 0.86f);
            var tagT = EventUi.Text(tag, "T", recznie ? "TY" : "AUTO", 12f,
                recznie ? HudSkin.Ink : Lime, z.MonoGruby, TextAlignmentOptions.Center);
            tagT.characterSpacing = 10f;
            EventUi.Stretch(tagT.rectTransform, 0f, 0f, 0f, 0f);

            var opis = EventUi.Text(k, "Opis" + idx, zd.opis, pion ? 14f : 16f, Tekst, z.MontBlack);
            opis.characterSpacing = 6f;
            opis.enableAutoSizing = true;
            opis.fontSizeMin = 10f;
            opis.fontSizeMax = pion ? 14f : 16f;
            EventUi.TopLeft(opis.rectTransform, x, y + h + 8f, w, 22f);
            var pod = EventUi.Text(k, "Pod" + idx, zd.pod, pion ? 13f : 14f, Szary, z.Mono);
            pod.enableAutoSizing = true;
            pod.fontSizeMin = 9f;
            pod.fontSizeMax = pion ? 13f : 14f;
            EventUi.TopLeft(pod.rectTransform, x, y + h + 30f, w, 20f);
        }

        /// <summary>Przycisk-chip w wierszu; przy braku miejsca przechodzi do nowego wiersza.</summary>
        void Chip(RectTransform k, string id, string label, bool wyb, UnityAction klik,
                  ref float x, ref float y, float w, float h, float fs)
        {
            var b = Przycisk(k, label, wyb, klik, out var t, fs);
            // Width is at least 1.6 times the row height (89.6 for h 56) or the text width plus
            // 52. A chip wraps to a new row only when it is not the first in its row and would
            // overflow w.
            float ck = Mathf.Max(h * 1.6f, t.GetPreferredValues(label, 1000f, h).x + 52f);
            if (x > 0f && x + ck > w) { x = 0f; y += h + 12f; }
            EventUi.TopLeft(b.transform as RectTransform, x, y, ck, h);
            x += ck + 12f;
            chipy[id] = b;
        }

        Button Przycisk(RectTransform k, string label, bool glowny, UnityAction klik, out TMP_Text t, float fs)
        {
            // Every button gets the same font and letter spacing, whatever its style.
            var b = EventUi.Button(k, "Btn " + label, label, glowny ? EventUi.BtnStyle.Primary : EventUi.BtnStyle.Ghost, klik, out t, fontSize: fs, pad: 12f);
            t.font = z.MontBlack;
            t.characterSpacing = 8f;
            return b;
        }

        // --- ustawienia --------------------------------------------------------

        void Zapamietaj()
        {
            // All five values are written together; style and photo selection are not saved.
            PlayerPrefs.SetInt(KFormat, (int)format);
            PlayerPrefs.SetInt(KTetno, opcje.tetno ? 1 : 0);
            PlayerPrefs.SetInt(KFtp, opcje.ftp ? 1 : 0);
            PlayerPrefs.SetInt(KCda, opcje.cda ? 1 : 0);
            PlayerPrefs.SetInt(KBiala, opcje.biala ? 1 : 0);
        }

        void WczytajFoto()
        {
            // The previous photo texture is freed before loading; an out-of-range index leaves
            // foto null.
            GrafikaUi.Usun(foto);
            foto = null;
            var job = GrafikaZdjecia.Jazda;
            if (wybrane >= 0 && wybrane < job.Count)
                foto = GrafikaZdjecia.Wczytaj(job[wybrane].plik);
        }

        // --- renderowanie w tle ------------------------------------------------

        /// <summary>Rysuje kartę w korutynie; zmiana w trakcie rysowania wymusza kolejny przebieg.</summary>
        void Odswiez()
        {
            // Any render request makes the saved file stale, so the next save writes a new file.
            zapisanaAktualna = false;
            if (rysuje) { ponownie = true; return; }
            StartCoroutine(Rysuj());
        }

        /// <summary>
        /// The do-while loop repeats while Odswiez has set ponownie during a pass, so the last
        /// change is always rendered.
        /// </summary>
        IEnumerator Rysuj()
        {
            rysuje = true;
            do
            {
                ponownie = false;

                if (podgladInfo != null) { podgladInfo.text = "RYSUJĘ GRAFIKĘ…"; podgladInfo.gameObject.SetActive(true); }

                // Two frames pass before the synchronous render, giving the "RYSUJĘ" label a
                // chance to appear.
                yield return null;
                yield return null;

                dane.foto = foto != null ? foto : kadrTrasy;
                dane.fotoX = 0.5f;

                Texture2D wyn = null;
                // An exception is logged and karta is kept, so PokazKarte shows the older card or
                // the failure text.
                try { wyn = GrafikaRender.Renderuj(dane, styl, format, opcje); }
                catch (Exception e) { Debug.LogError("[grafika] render: " + e); }

                if (wyn != null)
                {
                    GrafikaUi.Usun(karta);
                    karta = wyn;
                }

                PokazKarte();
            }
            while (ponownie);
            rysuje = false;
        }

        void PokazKarte()
        {
            // Nothing happens before Podglad has built the preview.
            if (podglad == null || podgladBox == null) return;
            if (karta == null)
            {
                podgladInfo.text = "NIE UDAŁO SIĘ NARYSOWAĆ GRAFIKI";
                return;
            }
            podgladInfo.gameObject.SetActive(false);

            podglad.texture = karta;
            podglad.color = Color.white;

            var ram = podgladBox.rect;
            // rect can still be zero before the layout pass, so sizeDelta is the fallback.
            float box = ram.width > 1f ? ram.width : podgladBox.sizeDelta.x;
            float boxH = ram.height > 1f ? ram.height : podgladBox.sizeDelta.y;
            float asp = (float)karta.width / karta.height;
            float nw = box;
            float nh = nw / asp;
            // Fits the card inside the box while keeping its aspect ratio. For example, a 400x600
            // box and a 1080x1920 card give 400x711, which shrinks to 337.5x600 and is centered
            // with an x offset of 31.25.
            if (nh > boxH) { nh = boxH; nw = nh * asp; }
            EventUi.TopLeft(podglad.rectTransform, (box - nw) * 0.5f, 0f, nw, nh);
        }

        // --- zapis i udostępnianie ---------------------------------------------

        string NazwaPliku()
        {
            // The file name is built from start time, route, style and format; the Led style is
            // spelled out, and the whole name goes through Bezpieczna with a 110 limit.
            string frm = format == GrafikaFormat.Relacja ? "9x16" : format == GrafikaFormat.Post ? "3x4" : "1x1";
            string styl = this.styl == GrafikaStyl.Led ? "Tablica LED" : this.styl.ToString();
            return GrafikaPliki.Bezpieczna(
                "GarvoRia " + wej.start.ToString("yyyy-MM-dd HH-mm") + " " + dane.trasa + " " + styl + " " + frm, 110);
        }

        string Gdzie() => zapisaneGdzie;

        void Zapisz() => Zapisz(pokaz: true);

        /// <summary>Zapisuje kartę jako PNG; ponowny zapis tej samej karty nic nie robi.</summary>
        bool Zapisz(bool pokaz)
        {
            // Refuses while a render is running or no card exists, so the file always matches a
            // finished card.
            if (karta == null || rysuje)
            {
                if (status != null) status.text = "Chwila, grafika się jeszcze rysuje.";
                return false;
            }

            // A repeat save of the same card returns the cached result; pokaz false suppresses the
            // message.
            if (zapisanaAktualna && zapisanaSciezka.Length > 0)
            {
                if (pokaz && status != null)
                    status.text = "Już zapisana: <color=#cef714>" + zapisaneGdzie + "</color>";
                return true;
            }

            // The PNG is encoded on each real save; a failure leaves the earlier saved fields
            // untouched.
            if (!GrafikaPliki.ZapiszGrafike(karta.EncodeToPNG(), NazwaPliku(),
                                            out var gdzie, out var sciezka, out var uri))
            {
                if (status != null) status.text = "<color=#ff7359>Nie udało się zapisać grafiki.</color>";
                return false;
            }
            zapisanaSciezka = sciezka;
            zapisaneUri = uri;
            zapisaneGdzie = gdzie;
            Jezyk.Chron(System.IO.Path.GetFileName(sciezka));   // nazwa pliku po angielsku taka, jak plik
            zapisanaAktualna = true;
            if (status != null) status.text = "Zapisano: <color=#cef714>" + gdzie + "</color>";
            Debug.Log("[grafika] zapisana: " + sciezka + (uri.Length > 0 ? " · " + uri : ""));
            return true;
        }

        void Drugi()
        {
            // On desktop this opens the saved file's location, or the default pictures folder if
            // nothing is saved yet.
            if (!GrafikaZdjecia.Telefon)
            {
                GrafikaPliki.OtworzFolder(zapisanaSciezka.Length > 0 ? zapisanaSciezka : GrafikaPliki.FolderObrazow);
                return;
            }

            // On a phone the card is saved silently first, and sharing uses that path and URI; a
            // failed share explains where the file is.
            if (!Zapisz(pokaz: false)) return;
            if (!GrafikaPliki.Udostepnij(zapisanaSciezka, zapisaneUri) && status != null)
                status.text = "Udostępnianie niedostępne na tym telefonie, grafika jest w: <color=#cef714>"
                              + zapisaneGdzie + "</color>";
        }
    }
}
