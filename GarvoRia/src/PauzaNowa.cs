/*
 * Draws a replacement pause screen over the menu panel of the HudV3Controller on the same object:
 * a column of ride statistics, a menu plate with five buttons and a route map, laid over a
 * downscaled snapshot of the last game frame. NaTelemetrii is subscribed in OnEnable and adds each
 * bridge message to time-weighted sums for power, heart rate and cadence. Odswiez turns those sums
 * into text at most four times a second of unscaled time. Update rebuilds the layer through
 * Zdejmij and Buduj when the format, canvas size or safe-area insets change, keeps the classic
 * card hidden, and starts the KadrPod coroutine when the menu is opened. An exception while
 * building sets a latch that stops all further work and gives the classic card back.
 */
using UnityEngine;
using TMPro;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GarvoRia
{
    /// Pauza w nowym wyglądzie: wyniki jazdy, menu i mapa trasy nad zmrożoną
    /// ostatnią klatką gry. Stan czyta wprost z telemetrii mostka, a średnie
    /// liczy sama. Przy pełnej trasie z kilku tras dolicza
    /// KilkaTrasJazda.CzasPrzed i KilkaTrasJazda.DystansPrzed.
    public class PauzaNowa : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this instance, so
        /// destroying an older instance does not wipe a newer one.
        /// </summary>
        public static PauzaNowa Ja { get; private set; }
        /// <summary>
        /// True only while the built layer exists and is active in the hierarchy; a destroyed layer
        /// compares equal to null in Unity, so this turns false after Zdejmij.
        /// </summary>
        public static bool Aktywna => Ja != null && Ja.warstwa != null && Ja.warstwa.gameObject.activeInHierarchy;

        /// <summary>
        /// The phone-landscape layout uses the compact row setter, which takes only the value and
        /// drops the extra text passed to Wiersz.
        /// </summary>
        private bool Tel => fmt == FormatMenu.TelPoz;

        void Awake() { Ja = this; hud = GetComponent<HudV3Controller>(); }
        /// <summary>
        /// Also releases the persistent snapshot texture that KadrPod keeps between openings.
        /// </summary>
        void OnDestroy() { if (Ja == this) Ja = null; ZwolnijKadr(); }

        private HudV3Controller hud;
        private BridgeClient bridge;
        private RectTransform warstwa, rama;
        private UnityEngine.CanvasGroup kartaGrupa;
        private UnityEngine.Vector2 rozmiar;
        private float nastepny;
        private FormatMenu fmt;
        private UnityEngine.Vector4 insetyZbudowane;
        private bool dotykPo;

        void OnEnable()
        {
            if (hud == null) hud = GetComponent<HudV3Controller>();
            bridge = hud != null ? hud.bridge : null;
            // Removing before adding keeps a single subscription when OnEnable runs repeatedly
            // with the same bridge.
            if (bridge != null) { bridge.OnTelemetry -= NaTelemetrii; bridge.OnTelemetry += NaTelemetrii; }
        }
        void OnDisable() { if (bridge != null) bridge.OnTelemetry -= NaTelemetrii; }

        /// <summary>
        /// Last accepted ride time in seconds; -1 means no sample yet, so the first message only
        /// sets a baseline and adds nothing to the sums.
        /// </summary>
        private float ostT = -1f;

        // Średnie ważone czasem; odczyty bez wartości nie wchodzą do średniej.
        private float sumDt, sumMoc, sumMocDt, sumHr, sumHrDt, sumKad, sumKadDt;

        /// <summary>
        /// Latest ride distance in metres and time in seconds, with earlier routes' totals included
        /// during a full multi-route ride; Odswiez derives speed in m/s from them.
        /// </summary>
        private float rideD, rideT;
        /// <summary>
        /// Set from the sport of every message; switches cadence to steps per minute here and is
        /// ORed with DyscyplinaGry.BiegTejJazdy in Odswiez.
        /// </summary>
        private bool biegTele;

        /// Stan jazdy do pauzy — wprost z telemetrii mostka.
        private void NaTelemetrii(BridgeMsg t)
        {
            biegTele = DyscyplinaGry.TrybBiegu(t.sport);
            bool kilka = KilkaTrasJazda.Pelna;
            float czas = kilka ? t.t      + KilkaTrasJazda.CzasPrzed  : t.t;
            float dyst = kilka ? t.RideD  + KilkaTrasJazda.DystansPrzed : t.RideD;

            // A jump back of more than one second is treated as a new ride and clears the
            // averages. Example: ostT 300 and a message at 5 s clears them; 299.5 after 300 does
            // not. ostT is then set to the new time, so the next message starts a fresh interval.
            if (czas < ostT - 1f)
            {
                sumDt = sumMoc = sumMocDt = sumHr = sumHrDt = sumKad = sumKadDt = 0f;
            }
            // Only forward steps count; repeated or slightly earlier times add nothing to the
            // sums.
            if (ostT >= 0f && czas > ostT)
            {
                // Each step is capped at 2 s so a gap in messages cannot dominate the average.
                // Example: messages at 10 s and 16 s add 2 s, not 6 s, and 200 W adds 400 to
                // sumMoc.
                float d = Mathf.Min(2f, czas - ostT);
                sumDt += d;
                // Power uses >= 0, so coasting at zero watts lowers the average, while heart rate
                // and cadence need a positive reading to count at all.
                if (t.power3s >= 0f) { sumMoc += t.power3s * d; sumMocDt += d; }
                if (t.hr > 0f) { sumHr += t.hr * d; sumHrDt += d; }
                // In a running session a non-negative spm replaces the bike cadence; a negative
                // spm falls back to t.cadence.
                float kad = biegTele && t.spm >= 0f ? t.spm : t.cadence;
                if (kad > 0f) { sumKad += kad * d; sumKadDt += d; }
            }
            ostT = czas;
            rideT = czas;
            rideD = dyst;
        }

        // ---- UKŁAD SZEROKI (komputer, tablet) ------------------------------
        private TMP_Text tytul, tryb, pods, menuT, trasaT, mapaT, mapaPod, uwaga;
        private MenuNowe.WierszUi wDyst, wCzas, wMoc, wHr, wKad;
        private MenuNowe.GuzikUi gWroc, gUst, gCzuj, gProf, gKoniec;
        private RawImage mapa;
        private RouteShapeGraphic liniaCien, linia;
        private UiKropka znacznik;
        private Vector2[] ksztalt;
        /// <summary>
        /// Wide-layout column top, menu plate height and reference map side; BudujMape scales line
        /// thickness by bok / MapaBok.
        /// </summary>
        const float KolY = 190f, PlytaH = 665f, MapaBok = 400f;
        /// <summary>
        /// Actual side of the last built map square; Odswiez uses it to place the marker.
        /// </summary>
        private float mapaBok = 400f;
        /// <summary>
        /// Route id whose map is currently shown; Odswiez reloads the map and route line only when
        /// the selected id differs.
        /// </summary>
        private string trasaPokazana = "";
        /// <summary>
        /// Frame number of the last Update that reached the snapshot check; a gap of more than one
        /// frame means the menu panel was hidden in between.
        /// </summary>
        private int otwarcie = -10;

        /// Karta klasycznej pauzy jest schowana pod nową warstwą.
        private bool kartaUkryta;

        /// Zrzut ekranu pod okno idzie przez koroutynę (WaitForEndOfFrame) — w tym
        /// czasie Update nie buduje warstwy od nowa i nie startuje drugiego zrzutu.
        private bool zrzutTrwa;

        /// Ostatnia klatka gry zmrożona pod oknem pauzy (zmniejszony zrzut ekranu).
        private RawImage kadr;

        /// Przyciemnienie pod oknem pauzy — widoczne, gdy zrzutu nie ma.
        private UnityEngine.UI.Image mrok;

        /// Scrim okna menu — chowany na czas zrzutu.
        private UnityEngine.UI.Graphic scrim;
        /// <summary>
        /// Small persistent texture holding the snapshot; reused across openings and recreated only
        /// when its size changes.
        /// </summary>
        private RenderTexture kadrRt;

        private void Update()
        {
            // After a build failure the component stays idle for the rest of its life.
            if (awaria) return;
            if (!MenuNowe.Aktywne || hud == null || hud.menuPanel == null) return;
            var mp = hud.menuPanel;
            if (!mp.activeInHierarchy) return;
            var okno = (RectTransform)mp.transform;

            var f = MenuNowe.Format;
            // Phone portrait gets no new pause; removing the layer also restores the classic card.
            if (f == FormatMenu.TelPion)
            {
                Zdejmij();
                return;
            }

            var cv = okno.rect.size;
            // Skips frames where the panel has no usable size yet, such as before its first layout
            // pass.
            if (cv.x < 10f || cv.y < 10f) return;
            // Desktop ignores safe-area insets; the other formats use them both for the frame and
            // for the change test.
            var ins = f == FormatMenu.Komputer ? Vector4.zero : MenuNowe.InsetyBezpieczne(okno);
            // On desktop a size change does not rebuild; it only refits the frame further down.
            // Elsewhere a change above half a pixel on either side, or a squared inset difference
            // above 1, triggers a full rebuild.
            bool zmiana = f != FormatMenu.Komputer &&
                (Mathf.Abs(cv.x - rozmiar.x) > 0.5f || Mathf.Abs(cv.y - rozmiar.y) > 0.5f ||
                 (ins - insetyZbudowane).sqrMagnitude > 1f);
            if (warstwa == null || f != fmt || zmiana)
            {
                // The rebuild waits for the snapshot coroutine, which holds the frame, snapshot
                // and dim images it hid and turns them back on at its end.
                if (zrzutTrwa) return;
                try
                {
                    // Called inside the try, so an exception from it goes to Awaria exactly like a
                    // build failure.
                    MenuNowe.ProbaAwarii("pauza");
                    Zdejmij();
                    Buduj(okno, f, cv, ins);
                }
                catch (System.Exception e) { Awaria(e); return; }
            }

            // Karta klasyczna ma zostać niewidoczna, póki stoi nowa pauza.
            if (kartaGrupa != null && kartaGrupa.alpha > 0f) kartaGrupa.alpha = 0f;

            // Świeży zrzut pod okno przy każdym otwarciu menu.
            if (otwarcie != Time.frameCount - 1 && !zrzutTrwa)
                StartCoroutine(KadrPod());
            otwarcie = Time.frameCount;

            // Komputer: rama idzie za rozmiarem warstwy.
            if (fmt == FormatMenu.Komputer)
            {
                // The desktop frame follows the layer's own size; a change above half a pixel only
                // refits the frame without rebuilding.
                var cv2 = warstwa.rect.size;
                if (cv2.x > 10f && cv2.y > 10f &&
                    (Mathf.Abs(cv2.x - rozmiar.x) > 0.5f || Mathf.Abs(cv2.y - rozmiar.y) > 0.5f))
                {
                    rozmiar = cv2;
                    MenuNowe.DopasujRame(rama, cv2);
                }
            }

            // Throttled with unscaled time, so the refresh keeps running when Time.timeScale is
            // zero.
            if (Time.unscaledTime < nastepny) return;
            nastepny = Time.unscaledTime + 0.25f;
            try
            {
                // A failed refresh only logs a warning, unlike a failed build, so the next pass
                // tries again.
                Odswiez();
            }
            catch (System.Exception e) { Debug.LogWarning("[ekrany] pauza: " + e); }

            // Pola dotyku przycisków powiększane raz po zbudowaniu (nie na komputerze).
            if (dotykPo && !zrzutTrwa && rama.gameObject.activeInHierarchy)
            {
                dotykPo = false;
                int pola = MenuNowe.PowiekszDotyk(rama, rama, 64f);
                Debug.Log("[ekrany] pauza: pola dotyku powiększone przy " + pola + " przyciskach");
            }
        }

        /// <summary>
        /// Destroys the layer with everything built inside it and restores the classic card's
        /// visibility, raycasts and focus, but only if Buduj hid it. Object.Destroy acts at the end
        /// of the frame, so the references are cleared at once and KadrPod sees null images.
        /// </summary>
        private void Zdejmij()
        {
            if (warstwa != null) { Object.Destroy(warstwa.gameObject); warstwa = null; rama = null; }
            if (kartaUkryta && kartaGrupa != null)
            {
                kartaGrupa.alpha = 1f;
                kartaGrupa.blocksRaycasts = true;
                kartaGrupa.interactable = true;
            }
            kartaUkryta = false;
            kadr = null;
            mrok = null;
        }

        /// <summary>
        /// Set by Awaria and never cleared; while true Update returns at its first line.
        /// </summary>
        private bool awaria;

        /// Po wyjątku warstwę zdjąć, oddać kartę klasyczną i więcej nie budować.
        private void Awaria(System.Exception e)
        {
            Debug.LogError("[ekrany] AWARIA pauza: " + e);
            awaria = true;
            // Cleanup has its own guard, so an exception while tearing down is logged and does not
            // escape from Update.
            try { Zdejmij(); } catch (System.Exception e2) { Debug.LogError("[ekrany] AWARIA pauza, sprzątanie: " + e2); }
        }

        /// <summary>
        /// Stores the format, insets and size that Update compares on later frames, hides the
        /// classic card, then creates the layer with the snapshot image, the dim fill and a
        /// format-specific frame holding the layout.
        /// </summary>
        private void Buduj(RectTransform okno, FormatMenu f, Vector2 cv, Vector4 ins)
        {
            fmt = f;
            insetyZbudowane = ins;
            rozmiar = cv;

            // Karta klasyczna znika z widoku, dotyku i fokusa.
            var sp = okno.Find("Card");
            // The card gets a CanvasGroup if it has none, so alpha, raycasts and interaction
            // switch off together; kartaUkryta lets Zdejmij undo only what was done here.
            if (sp != null)
            {
                kartaGrupa = sp.GetComponent<UnityEngine.CanvasGroup>();
                if (kartaGrupa == null) kartaGrupa = sp.gameObject.AddComponent<UnityEngine.CanvasGroup>();
                kartaGrupa.alpha = 0f;
                kartaGrupa.blocksRaycasts = false;
                kartaGrupa.interactable = false;
                kartaUkryta = true;
            }

            warstwa = MenuNowe.WarstwaNowa(okno, "PauzaNowa");
            // The scrim is looked up, not created; it stays null when the panel has none, and
            // KadrPod then leaves it alone.
            scrim = okno.Find("Scrim") != null ? okno.Find("Scrim").GetComponent<UnityEngine.UI.Graphic>() : null;

            // Kadr pod oknem; włącza go dopiero udany zrzut.
            kadr = EventUi.Rect("Kadr", warstwa).gameObject.AddComponent<RawImage>();
            // Starts disabled until KadrPod succeeds; once enabled, raycastTarget lets it take
            // pointer events over the area it covers.
            kadr.raycastTarget = true;
            kadr.color = new Color(0.40f, 0.40f, 0.42f, 1f);
            kadr.enabled = false;

            // Dim fill that KadrPod switches opposite to the snapshot, so it shows whenever no
            // capture is available.
            mrok = EventUi.Fill(warstwa, "Mrok", new Color(0.020f, 0.043f, 0.118f, 0.55f), true);

            string opis;
            if (f == FormatMenu.Komputer)
            {
                // The desktop frame is sized from the layer, with 1920×1080 used while the layer
                // is not yet over 10 units wide.
                var cw = warstwa.rect.size;
                rozmiar = cw;
                rama = MenuNowe.Rama(warstwa, cw.x > 10f ? cw : new Vector2(1920f, 1080f));
                BudujSzeroki(rama, 1920f, true);
                opis = "komputer";
            }
            else
            {
                MenuNowe.NaCalyEkran((RectTransform)kadr.transform);
                MenuNowe.NaCalyEkran((RectTransform)mrok.transform);
                // Tablet uses the whole canvas, while phone landscape subtracts left plus right
                // and top plus bottom insets. Example: canvas 2400×1080 with insets (80, 0, 80,
                // 40) leaves 2240×1040.
                var obszar = f == FormatMenu.Tablet ? cv
                    : new Vector2(cv.x - ins.x - ins.z, cv.y - ins.y - ins.w);
                var wik = f == FormatMenu.Tablet ? Vector4.zero : ins;
                float sk = MenuNowe.SkalaFormatuPx(f, okno, obszar);
                float FW, FH;
                rama = MenuNowe.RamaFormatu(warstwa, cv, wik, sk, out FW, out FH);
                if (f == FormatMenu.Tablet)
                {
                    // Tablet content is a block 1080 tall, pushed down by half the spare height
                    // clamped to 0..58. Example: FH 1100 gives 10; FH 1200 gives 60, clamped to
                    // 58.
                    var uklad = MenuNowe.Pusty(rama, "Uklad", 0, Mathf.Clamp(Mathf.Floor((FH - 1080f) * 0.5f), 0f, 58f), FW, 1080f);
                    BudujSzeroki(uklad, FW, false);
                    opis = "tablet ";
                }
                else
                {
                    // The larger side inset divided by the scale gives the inset in frame units,
                    // which BudujTelPoz uses to shrink its side margin.
                    BudujTelPoz(rama, FW, FH, Mathf.Max(ins.x, ins.z) / sk);
                    opis = "telefon poziomo ";
                }
                // Used only for the log line: format name, frame size and scale.
                opis = opis + FW.ToString("0") + "×" + FH.ToString("0") + " ×" + sk.ToString("0.00");
            }
            trasaPokazana = "";
            nastepny = 0f;
            // -10: pierwszy Update po zbudowaniu zawsze robi świeży zrzut.
            otwarcie = -10;
            // Touch areas are enlarged once, later in Update, for every format except desktop.
            dotykPo = f != FormatMenu.Komputer;
            Debug.Log("[ekrany] pauza w nowym wyglądzie zbudowana (" + opis + "), płótno " + cv.x.ToString("0") + "×" + cv.y.ToString("0"));
        }

        /// <summary>
        /// Builds the wide layout in frame units: title and mode chip, five stat rows on the left,
        /// the menu plate in the middle and the map plate on the right. The left and right columns
        /// are grouped by ranges of R's child indices, so childCount is read before and after each
        /// of them.
        /// </summary>
        private void BudujSzeroki(RectTransform R, float W, bool komputer = false)
        {
            tytul = MenuNowe.Napis(R, "Tytul", "PAUZA", 64f, 44f, 900f, 52f, 34f,
                MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft, false);
            // The mode chip sits 252 from the right edge: its 188 width plus the 64 margin.
            var skTr = MenuNowe.Skos(R, "Tryb", W - 252f, 48f, 188f, 44f, MenuNowe.Niebieski, MenuNowe.SkosDla(44f), false, true, true);
            tryb = MenuNowe.Napis(skTr.transform, "T", "WOLNA JAZDA", 14f, 0f, 160f, 44f, 13f, Color.white, MenuNowe.Tytul, TextAlignmentOptions.Center, false);
            tryb.characterSpacing = 1f;
            // Subtitle is 1200 wide and centred in W.
            pods = MenuNowe.Napis(R, "Pods", "", (W - 1200f) * 0.5f, 116f, 1200f, 26f, 15.5f, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.Center, false);

            int pierwszeKol = R.childCount;
            wDyst = Wiersz(R, "Dystans", "pin",   "DYSTANS",           64, KolY,  444, 108, 0.95f, 0.93f);
            wCzas = Wiersz(R, "Czas",    "zegar", "CZAS JAZDY",        64, 312f,  444, 108, 0.95f, 0.93f);
            wMoc  = Wiersz(R, "Moc",     "moc",   "ŚREDNIA MOC",       64, 434f,  444, 108, 0.95f, 0.93f);
            wHr   = Wiersz(R, "Tetno",   "serce", "TĘTNO ŚREDNIE",     64, 556f,  444, 108, 0.95f, 0.93f);
            wKad  = Wiersz(R, "Kadencja","korba", "KADENCJA ŚREDNIA",  64, 678f,  444, 108, 0.95f, 0.93f);
            // Groups the children added since pierwszeKol, the five stat rows, into the left
            // column block.
            MenuNowePochyl.Blok(R, "KolL", 64, KolY, 444, 640f, pierwszeKol, R.childCount, MenuNowePochyl.Rola.L);

            // The map column is right-aligned with a 64 margin. On desktop the menu plate has a
            // fixed x of 610 and a width of 700; on tablet it starts at 532 and stretches to 24
            // before the map. Example: W 1920 gives skosX 1412 and a menu width of 856.
            float skosX = W - 64f - 444f;
            float zaX = komputer ? 610f : 532f;
            float zaRP = komputer ? 700f : (skosX - 24f - zaX);
            var skos = MenuNowe.Plyta(R, "Menu", zaX, KolY, zaRP, PlytaH, 0.96f, 0.95f, true);
            MenuNowePochyl.Zaloz(skos.rectTransform, MenuNowePochyl.Rola.Plyta);
            menuT = MenuNowe.Napis(skos.transform, "Naglowek", "MENU", 30f, 28f, zaRP - 60f, 42f, 34f, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Center, false);
            trasaT = MenuNowe.Napis(skos.transform, "Trasa", "", 30f, 71f, zaRP - 60f, 24f, 17f, MenuNowe.Lim, MenuNowe.Gruby, TextAlignmentOptions.Center, false);
            trasaT.gameObject.AddComponent<JezykBez>();

            // Buttons span the plate width less 30 on each side.
            float bx = 30f, bw = zaRP - 60f;
            float lkY = 115f;
            var tloKl = new Color(0.063f, 0.118f, 0.306f, 0.95f);
            // The return button is 112 tall, then a 14 gap; the three middle buttons are 88 tall
            // with 14 gaps through Pozycja, leaving lkY at 115 + 126 + 3·102 = 547 for the
            // end-ride button.
            gWroc = MenuNowe.GuzikZnak(skos.transform, "Wroc", "graj", "WRÓĆ DO JAZDY", bx, lkY, bw, 112f, MenuNowe.Alfa(MenuNowe.Lim, .96f), MenuNowe.Granat, 32f, () => hud.UiToggleMenu(), null, -1f);
            gWroc.hover.jasnosc = 1.08f;
            gWroc.t.fontStyle = FontStyles.Bold;
            MenuNowe.ZnakGuzika(gWroc, 32f, 16f);
            lkY += 126f;
            gUst = Pozycja(skos.transform, "Ustawienia", "tryb",    "USTAWIENIA",  bx, ref lkY, bw, 88, 14, 25, tloKl, () => hud.UiGraphicsOptions());
            gCzuj = Pozycja(skos.transform, "Czujniki", "lacznosc", "CZUJNIKI",     bx, ref lkY, bw, 88, 14, 25, tloKl, () => hud.UiSensors());
            gProf = Pozycja(skos.transform, "Profil",   "profil",   "PROFIL",      bx, ref lkY, bw, 88, 14, 25, tloKl, () => hud.UiProfile());
            gKoniec = MenuNowe.GuzikZnak(skos.transform, "Zakoncz", "wyjscie", "ZAKOŃCZ JAZDĘ", bx, lkY, bw, 88f, MenuNowe.Alfa(MenuNowe.Czerwony, .95f), Color.white, 25f, () => hud.UiAbort(), null, -1f);
            MenuNowe.ZnakGuzika(gKoniec, 32f, 16f);

            int drugieKol = R.childCount;
            var mapaSkos = MenuNowe.Plyta(R, "Mapa", skosX, KolY, 444, 561f, 0.96f, 0.95f, true);
            mapaT = MenuNowe.Napis(mapaSkos.transform, "Naglowek", "GDZIE JESTEŚ", 22f, 20f, MapaBok, 38f, 28f, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft, false);
            mapaPod = MenuNowe.Napis(mapaSkos.transform, "Pod", "", 22f, 62f, MapaBok, 26f, 17.5f, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.MidlineLeft, false);
            // The map square starts 103 below the plate top, under the header and caption; the
            // note line sits 12 below the square.
            BudujMape(mapaSkos.transform, 22f, 103f, MapaBok);
            uwaga = MenuNowe.Napis(mapaSkos.transform, "Uwaga", "", 22f, 103f + MapaBok + 12f, MapaBok, 24f, 16.5f, MenuNowe.Szary, MenuNowe.Tekstowy, TextAlignmentOptions.MidlineLeft, false);
            // Groups the map plate and its contents into the right column block.
            MenuNowePochyl.Blok(R, "KolP", skosX, KolY, 444, 640f, drugieKol, R.childCount, MenuNowePochyl.Rola.P);
        }

        /// Wiersz liczby w układzie szerokim, z pogrubioną wartością.
        private static MenuNowe.WierszUi Wiersz(RectTransform R, string nazwa, string znak, string podpis, float x, float y, float w, float h, float aL, float aP)
        {
            // Same as WierszLiczby with its last argument fixed at 1; only the row's w text is
            // made bold.
            var u = MenuNowe.WierszLiczby(R, nazwa, znak, podpis, x, y, w, h, aL, aP, 1f);
            u.w.fontStyle = FontStyles.Bold;
            return u;
        }

        // ---- TELEFON POZIOMO ----------------------------------------------
        private void BudujTelPoz(RectTransform R, float FW, float FH, float insL)
        {
            // The side margin shrinks as the left inset grows, down to 18. Example: insL 10 gives
            // 30; insL 30 gives 18.
            float margines = Mathf.Max(18f, 40f - insL);
            float lewo = margines;
            float prawo = FW - margines;
            float szer = prawo - lewo;
            tytul = MenuNowe.TytulTel(R, "PAUZA", lewo, MapaBok);
            tryb = MenuNowe.ChipTel(R, prawo, "WOLNA JAZDA");
            // Phone landscape shows no subtitle, but a hidden text is still created so Odswiez can
            // set pods.text without a check.
            pods = MenuNowe.Napis(R, "Pods", "", 0f, 0f, 10f, 10f, 14f, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.MidlineLeft, false);
            pods.gameObject.SetActive(false);

            // The map plate fills the height under the 76 top band less 11, at least 300; skala
            // shrinks rows, buttons and the menu plate once that drops below 483. Example: FH 520
            // gives mapaH 433 and skala about 0.896, so rows are 76 tall at a step of 83.
            float mapaH = Mathf.Max(300f, FH - 11f - 76f);
            float skala = Mathf.Min(1f, mapaH / 483f);
            // The menu gets what is left after the 300-wide stats column, the 330-wide map and two
            // 16 gaps.
            float menuW = szer - 300f - 330f - 32f;
            float kolX = lewo;
            float menuX = lewo + 300f + 16f;
            float mapaX = menuX + menuW + 16f;
            float wierszH = Mathf.Floor(85f * skala);
            float krok = Mathf.Floor(93f * skala);

            int pierwszeKol = R.childCount;
            wDyst = MenuNowe.WierszTel(R, "Dystans",  "DYSTANS",          kolX, 76f,             300f, wierszH, 15f, 29f, 0.95f, 0.93f, 17f);
            wCzas = MenuNowe.WierszTel(R, "Czas",     "CZAS JAZDY",       kolX, 76f + krok,      300f, wierszH, 15f, 29f, 0.95f, 0.93f, 17f);
            wMoc  = MenuNowe.WierszTel(R, "Moc",      "ŚREDNIA MOC",      kolX, 76f + 2f * krok, 300f, wierszH, 15f, 29f, 0.95f, 0.93f, 17f);
            wHr   = MenuNowe.WierszTel(R, "Tetno",    "TĘTNO ŚREDNIE",    kolX, 76f + 3f * krok, 300f, wierszH, 15f, 29f, 0.95f, 0.93f, 17f);
            wKad  = MenuNowe.WierszTel(R, "Kadencja", "KADENCJA ŚREDNIA", kolX, 76f + 4f * krok, 300f, wierszH, 15f, 29f, 0.95f, 0.93f, 17f);
            // Height 4·krok + wierszH spans from the top of the first row to the bottom of the
            // fifth.
            MenuNowePochyl.Blok(R, "KolL", kolX, 76f, 300f, 4f * krok + wierszH, pierwszeKol, R.childCount, MenuNowePochyl.Rola.Srodek);

            var skos = MenuNowe.Plyta(R, "Menu", menuX, 76f, menuW, Mathf.Floor(462f * skala), 0.96f, 0.95f, true);
            MenuNowePochyl.Zaloz(skos.rectTransform, MenuNowePochyl.Rola.Srodek);
            menuT = MenuNowe.Napis(skos.transform, "Naglowek", "MENU", 18f, 16f, menuW - 36f, 30f, 24f, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Center, false);
            trasaT = MenuNowe.Napis(skos.transform, "Trasa", "", 18f, 48f, menuW - 36f, 24f, 17f, MenuNowe.Lim, MenuNowe.Gruby, TextAlignmentOptions.Center, false);
            trasaT.gameObject.AddComponent<JezykBez>();

            // Buttons share height guzH, and the gap guzKrok - guzH passed to Pozycja keeps the
            // same step as after the return button.
            float guzH = Mathf.Floor(60f * skala);
            float guzKrok = Mathf.Floor(74f * skala);
            float lkY = Mathf.Floor(92f * skala);
            float bx = 18f, bw = menuW - 36f;
            var tloKl = new Color(0.063f, 0.118f, 0.306f, 0.95f);
            gWroc = MenuNowe.GuzikZnak(skos.transform, "Wroc", "graj", "WRÓĆ DO JAZDY", bx, lkY, bw, guzH, MenuNowe.Alfa(MenuNowe.Lim, .96f), MenuNowe.Granat, 32f, () => hud.UiToggleMenu(), null, 8f);
            gWroc.hover.jasnosc = 1.08f;
            gWroc.t.fontStyle = FontStyles.Bold;
            MenuNowe.ZnakGuzika(gWroc, 32f, 16f);
            lkY += guzKrok;
            gUst = Pozycja(skos.transform, "Ustawienia", "tryb",    "USTAWIENIA", bx, ref lkY, bw, guzH, guzKrok - guzH, 25, tloKl, () => hud.UiGraphicsOptions());
            gCzuj = Pozycja(skos.transform, "Czujniki", "lacznosc", "CZUJNIKI",    bx, ref lkY, bw, guzH, guzKrok - guzH, 25, tloKl, () => hud.UiSensors());
            gProf = Pozycja(skos.transform, "Profil",   "profil",   "PROFIL",      bx, ref lkY, bw, guzH, guzKrok - guzH, 25, tloKl, () => hud.UiProfile());
            gKoniec = MenuNowe.GuzikZnak(skos.transform, "Zakoncz", "wyjscie", "ZAKOŃCZ JAZDĘ", bx, lkY, bw, guzH, MenuNowe.Alfa(MenuNowe.Czerwony, .95f), Color.white, 25f, () => hud.UiAbort(), null, -1f);
            MenuNowe.ZnakGuzika(gKoniec, 32f, 16f);

            var mapaSkos = MenuNowe.Plyta(R, "Mapa", mapaX, 76f, 330f, mapaH, 0.96f, 0.95f, true);
            MenuNowePochyl.Zaloz(mapaSkos.rectTransform, MenuNowePochyl.Rola.Srodek);
            mapaT = MenuNowe.Napis(mapaSkos.transform, "Naglowek", "GDZIE JESTEŚ", 14f, 11f, 302f, 38f, 28f, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft, false);
            mapaPod = MenuNowe.Napis(mapaSkos.transform, "Pod", "", 14f, 48f, 302f, 26f, 17.5f, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.MidlineLeft, false);
            // The map side is at most 302 and leaves 85 above and 44 below inside the plate; it is
            // centred in the 330-wide plate.
            float bok = Mathf.Floor(Mathf.Min(302f, mapaH - 85f - 44f));
            BudujMape(mapaSkos.transform, Mathf.Floor((330f - bok) * 0.5f), 85f, bok);
            uwaga = MenuNowe.Napis(mapaSkos.transform, "Uwaga", "", 14f, 85f + bok + 9f, 302f, 24f, 16.5f, MenuNowe.Szary, MenuNowe.Tekstowy, TextAlignmentOptions.MidlineLeft, false);
        }

        /// <summary>
        /// Builds the map square: background, photo, a shadow line and a main route line, a hidden
        /// 22-unit marker and a border. Line thickness scales from 7 and 4 at side 400; for example
        /// side 302 gives about 5.3 and 3.0. Sets mapaBok for Odswiez.
        /// </summary>
        private void BudujMape(Transform panel, float x, float y, float bok)
        {
            mapaBok = bok;
            var tloMapy = MenuNowe.Prost(panel, "MapaTlo", x, y, bok, bok, new Color(0.020f, 0.043f, 0.118f, 1f), false);
            mapa = MenuNowe.Foto(tloMapy.transform, "Foto", 0f, 0f, bok, bok);
            liniaCien = Linia(tloMapy.transform, "LiniaCien", new Color(0.020f, 0.043f, 0.118f, 0.86f), bok * 7f / MapaBok, bok);
            linia = Linia(tloMapy.transform, "Linia", new Color(0.706f, 0.753f, 0.878f, 1f), bok * 4f / MapaBok, bok);
            linia.doneColor = MenuNowe.Lim;
            znacznik = MenuNowe.Pusty(tloMapy.transform, "Znacznik", 0f, 0f, 22f, 22f).gameObject.AddComponent<UiKropka>();
            znacznik.color = MenuNowe.Lim;
            znacznik.ring = MenuNowe.Granat;
            znacznik.ringW = 4f;
            znacznik.raycastTarget = false;
            // Stays hidden until Odswiez has a route shape.
            znacznik.gameObject.SetActive(false);
            MenuNowe.Obwodka(tloMapy.transform, new Color(0.77f, 0.83f, 1f, 0.5f), 2f);
        }

        /// Zrzut ostatniej klatki gry pod okno pauzy: rama, kadr, mrok i scrim
        /// schowane na czas zrzutu, obraz zmniejszany kilka razy i lekko przycięty.
        private System.Collections.IEnumerator KadrPod()
        {
            // Set first so Update neither rebuilds nor starts a second capture meanwhile; both
            // exits of this coroutine clear it.
            zrzutTrwa = true;
            // Local copies keep the objects present at the start; the code after the yield works
            // with them rather than with the fields.
            var r = rama;
            var k = kadr;
            var mr = mrok;
            if (r == null || k == null || mr == null)
            {
                zrzutTrwa = false;
                yield break;
            }
            // The pause UI is hidden so the capture shows only the game beneath it.
            r.gameObject.SetActive(false);
            k.enabled = false;
            mr.enabled = false;
            bool scrimBylo = scrim != null && scrim.enabled;
            if (scrimBylo) scrim.enabled = false;

            // The capture is taken after this frame has finished rendering, with the pause UI
            // already hidden.
            yield return new WaitForEndOfFrame();

            bool gotowe = false;
            RenderTexture pelny = null;
            RenderTexture biezacy = null;
            try
            {
                int sw = Screen.width;
                int sh = Screen.height;
                pelny = RenderTexture.GetTemporary(sw, sh, 0, RenderTextureFormat.ARGB32);
                ScreenCapture.CaptureScreenshotIntoRenderTexture(pelny);
                biezacy = pelny;
                // The loop halves three times from half size, with 8 as a floor, and the final
                // Blit into kadrRt halves once more. Example: 1920×1080 goes 960×540, 480×270,
                // 240×135, ending in a 120×67 texture.
                int w = Mathf.Max(8, sw / 2);
                int h = Mathf.Max(8, sh / 2);
                for (int n = 0; n < 3; n++)
                {
                    var mniejszy = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
                    mniejszy.filterMode = FilterMode.Bilinear;
                    Graphics.Blit(biezacy, mniejszy);
                    // The full capture is never released inside the loop; the finally block
                    // releases it once.
                    if (biezacy != pelny) RenderTexture.ReleaseTemporary(biezacy);
                    biezacy = mniejszy;
                    w = Mathf.Max(8, w / 2);
                    h = Mathf.Max(8, h / 2);
                }
                // The persistent texture is recreated only when the size changes and is released
                // in ZwolnijKadr.
                if (kadrRt == null || kadrRt.width != w || kadrRt.height != h)
                {
                    if (kadrRt != null)
                    {
                        kadrRt.Release();
                        Object.Destroy(kadrRt);
                    }
                    kadrRt = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32)
                    {
                        name = "pauza_kadr",
                        filterMode = FilterMode.Bilinear,
                        wrapMode = TextureWrapMode.Clamp
                    };
                }
                Graphics.Blit(biezacy, kadrRt);
                if (k != null)
                {
                    k.texture = kadrRt;
                    // On graphics APIs whose UVs start at the top the rectangle is flipped by a
                    // negative height; both variants crop 2% from every edge.
                    k.uvRect = SystemInfo.graphicsUVStartsAtTop
                        ? new Rect(0.02f, 0.98f, 0.96f, -0.96f)
                        : new Rect(0.02f, 0.02f, 0.96f, 0.96f);
                }
                gotowe = true;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[ekrany] pauza: kadr pod oknem: " + e.Message);
            }
            finally
            {
                // Runs on success and failure; the last downscale target is released unless it is
                // still the full capture, which is released separately.
                if (biezacy != null && biezacy != pelny) RenderTexture.ReleaseTemporary(biezacy);
                if (pelny != null) RenderTexture.ReleaseTemporary(pelny);
            }

            // Snapshot and dim fill swap on the result, so a failed capture leaves the dim fill in
            // place of the picture.
            if (scrimBylo && scrim != null) scrim.enabled = true;
            if (k != null) k.enabled = gotowe;
            if (mr != null) mr.enabled = !gotowe;
            if (r != null) r.gameObject.SetActive(true);
            zrzutTrwa = false;
        }

        private void ZwolnijKadr()
        {
            if (kadrRt != null)
            {
                kadrRt.Release();
                Object.Destroy(kadrRt);
            }
        }

        /// <summary>
        /// Places a menu button at the current y and advances y by its height plus the gap, so
        /// successive calls stack buttons. The icon colour is set both on the button record and on
        /// its icon image.
        /// </summary>
        private static MenuNowe.GuzikUi Pozycja(Transform rodzic, string nazwa, string znak, string napis, float x, ref float y, float w, float h, float odstep, float kroj, Color tlo, UnityAction akcja)
        {
            var g = MenuNowe.GuzikZnak(rodzic, nazwa, znak, napis, x, y, w, h, tlo, MenuNowe.Tekst, kroj, akcja, null, -1f);
            g.kolorZnaku = MenuNowe.Lim;
            if (g.ik != null) g.ik.color = MenuNowe.Lim;
            g.hover.jasnosc = 1.30f;
            MenuNowe.ZnakGuzika(g, 32f, 16f);
            y += h + odstep;
            return g;
        }

        /// <summary>
        /// Route line filling the whole map square; progress starts at -1, the same value Odswiez
        /// sets while no shape is known.
        /// </summary>
        private static RouteShapeGraphic Linia(Transform rodzic, string nazwa, Color c, float grubosc, float bok)
        {
            var l = MenuNowe.Pusty(rodzic, nazwa, 0f, 0f, bok, bok).gameObject.AddComponent<RouteShapeGraphic>();
            l.stretch = true;
            l.thickness = grubosc;
            l.color = c;
            l.raycastTarget = false;
            l.markerRadius = 0f;
            l.progress = -1f;
            return l;
        }

        /// <summary>
        /// Metres to kilometres with negatives clamped to zero, formatted by MenuNowe.L1. Example:
        /// 12345 becomes L1(12.345).
        /// </summary>
        private static string Km(float m)
        {
            return MenuNowe.L1(Mathf.Max(0f, m) / 1000f);
        }

        /// <summary>
        /// Returns the catalog entry whose routeIndex equals the manager's Selected, or null when
        /// there is no manager, catalog or match; rm is still returned so Odswiez can use its
        /// CurrentPath.
        /// </summary>
        private RouteEntry Trasa(out RouteManager rm)
        {
            rm = Object.FindFirstObjectByType<RouteManager>();
            var katalog = rm != null ? rm.GetComponent<RouteCatalog>() : null;
            if (katalog == null || katalog.entries == null) return null;
            foreach (var e in katalog.entries)
            {
                if (e != null && e.routeIndex == rm.Selected) return e;
            }
            return null;
        }

        /// <summary>
        /// The first matching mode wins in this order, so an FTP test overrides a race, a workout
        /// or a full route.
        /// </summary>
        private string Tryb(bool bieg)
        {
            if (FtpTestRun.Active) return "TEST FTP";
            if (EventRun.InRide || EventRun.Armed) return "WYŚCIG";
            if (WorkoutRun.Active) return "TRENING";
            if (KilkaTrasJazda.Pelna) return "PEŁNA TRASA";
            return bieg ? "WOLNY BIEG" : "WOLNA JAZDA";
        }

        private void Wiersz(MenuNowe.WierszUi u, string wartosc, string dopisek)
        {
            if (Tel)
            {
                MenuNowe.UstawWierszTel(u, wartosc);
                return;
            }
            MenuNowe.UstawWiersz(u, wartosc, dopisek);
        }

        /// <summary>
        /// Reads the accumulated telemetry and the HUD state and writes every text, the map image,
        /// the route progress and the marker.
        /// </summary>
        private void Odswiez()
        {
            // Running is assumed if either the ride's discipline or the latest telemetry sport
            // says so.
            bool bieg = DyscyplinaGry.BiegTejJazdy || biegTele;
            bool pauza = hud.PauzaDozwolona;
            tytul.text = pauza ? "PAUZA" : bieg ? "BIEG TRWA" : "JAZDA TRWA";
            tryb.text = Tryb(bieg);
            pods.text = pauza
                ? (bieg ? "Bieg stoi. Czas i dystans czekają, aż wrócisz." : "Jazda stoi. Czas i dystans czekają, aż wrócisz.")
                : (bieg ? "Bieg trwa. To menu nie zatrzymuje czasu." : "Jazda trwa. To menu nie zatrzymuje czasu.");

            RouteManager rm;
            var trasa = Trasa(out rm);
            RoadPath sciezka = rm != null ? rm.CurrentPath : hud.path;
            // Route length in metres: a full multi-route total above 0.1 km comes first, then the
            // current path length, then the catalog kilometres, else 0.
            float dlugosc = KilkaTrasJazda.Pelna && KilkaTrasJazda.PelnaKm > 0.1f ? KilkaTrasJazda.PelnaKm * 1000f
                : sciezka != null ? sciezka.TotalLength
                : trasa != null ? trasa.km * 1000f : 0f;
            string nazwa = trasa != null ? MenuJazdy.TytulTrasy(trasa) : bridge != null ? bridge.routeName : "";
            trasaT.text = nazwa;
            // Stored rider weight with 0 when none was saved; W/kg is shown only when it is
            // positive.
            float waga = PlayerPrefs.GetFloat("bramevel.weightKg", 0f);

            // The total is appended only when a length is known, the ride has not passed it by
            // more than 50 m, and no workout runs. Example: 10.2 km ridden on a 10.0 km route
            // shows only the distance.
            Wiersz(wDyst, Km(rideD) + " km",
                dlugosc > 1f && rideD <= dlugosc + 50f && !WorkoutRun.Active ? (Jezyk.En ? "of " : "z ") + Km(dlugosc) + " km" : "");
            // Average speed in m/s over the whole ride time; below 1 s it stays 0 instead of
            // dividing by a tiny time.
            float predkosc = rideT > 1f ? rideD / rideT : 0f;
            wCzas.n.text = bieg ? "CZAS BIEGU" : "CZAS JAZDY";
            Wiersz(wCzas, MenuNowe.Czas(rideT),
                rideT > 1f ? "średnio " + (bieg ? HudV3Controller.Tempo(predkosc) + " /km" : MenuNowe.L1(predkosc * 3.6f) + " km/h") : "");
            if (bieg)
            {
                wMoc.n.text = "ŚREDNIA PRĘDKOŚĆ";
                Wiersz(wMoc, MenuNowe.L1(predkosc * 3.6f) + " km/h", "");
            }
            else
            {
                wMoc.n.text = "ŚREDNIA MOC";
                // Averages need more than 1 s of counted time, else 0. Example: 60 s at 200 W then
                // 60 s at 0 W averages 100 W.
                float moc = sumMocDt > 1f ? sumMoc / sumMocDt : 0f;
                Wiersz(wMoc, Mathf.RoundToInt(moc) + " W", waga > 0f && moc > 0f ? MenuNowe.L1(moc / waga) + " W/kg" : "");
            }
            float hr = sumHrDt > 1f ? sumHr / sumHrDt : 0f;
            // Without heart-rate data the row shows a dash and a hint instead of 0.
            Wiersz(wHr, hr > 0f ? Mathf.RoundToInt(hr) + " bpm" : "–", hr > 0f ? "" : "brak pulsometru");
            float kad = sumKadDt > 1f ? sumKad / sumKadDt : 0f;
            Wiersz(wKad, kad > 0f ? Mathf.RoundToInt(kad) + (bieg ? " kroków/min" : " rpm") : "–", "");

            UstawNapis(gWroc, bieg ? "WRÓĆ DO BIEGU" : "WRÓĆ DO JAZDY");
            UstawNapis(gKoniec, bieg ? "ZAKOŃCZ BIEG" : "ZAKOŃCZ JAZDĘ");
            // The middle buttons' icons are re-laid every refresh; UstawNapis does the same for
            // the two buttons whose text can change.
            MenuNowe.UlozZnak(gUst);
            MenuNowe.UlozZnak(gCzuj);
            MenuNowe.UlozZnak(gProf);

            string id = trasa != null ? trasa.routeId : "";
            // The map image and route line are reloaded only when the selected route id changes; a
            // null route counts as an empty id.
            if (id != trasaPokazana)
            {
                trasaPokazana = id;
                ksztalt = null;
                Texture tex;
                Rect uv;
                Vector2[] punkty;
                // A crop is used only with at least two points; otherwise the photo turns
                // transparent and both lines get a null shape.
                if (trasa != null && trasa.CropMap(1f, 0.08f, out tex, out uv, out punkty) && punkty != null && punkty.Length > 1)
                {
                    mapa.texture = tex;
                    mapa.uvRect = uv;
                    mapa.color = Color.white;
                    ksztalt = punkty;
                }
                else
                {
                    mapa.color = Color.clear;
                }
                liniaCien.SetShape(ksztalt);
                linia.SetShape(ksztalt);
            }

            float pozycja = hud.LastDistance;
            // The HUD distance is wrapped on looped paths and clamped on others; without a usable
            // path it is used as is and progress stays 0.
            float naTrasie = sciezka != null && sciezka.TotalLength > 1f
                ? (sciezka.loop ? sciezka.Wrap(pozycja) : Mathf.Clamp(pozycja, 0f, sciezka.TotalLength))
                : pozycja;
            float postep = sciezka != null && sciezka.TotalLength > 1f ? Mathf.Clamp01(naTrasie / sciezka.TotalLength) : 0f;
            linia.progress = ksztalt != null ? postep : -1f;
            if (ksztalt != null)
            {
                // The marker goes to the shape point nearest the progress fraction by index; 101
                // points at progress 0.5 pick index 50. Point y is measured from the bottom, hence
                // 1 - p.y, and 11 is half the marker size to centre it.
                var p = ksztalt[Mathf.Clamp(Mathf.RoundToInt(postep * (ksztalt.Length - 1)), 0, ksztalt.Length - 1)];
                znacznik.rectTransform.anchoredPosition = new Vector2(p.x * mapaBok - 11f, -((1f - p.y) * mapaBok - 11f));
                if (!znacznik.gameObject.activeSelf) znacznik.gameObject.SetActive(true);
            }
            else if (znacznik.gameObject.activeSelf)
            {
                znacznik.gameObject.SetActive(false);
            }

            // The caption total prefers the path length; the remaining distance uses the HUD's own
            // figure while HudNowy is active.
            float calosc = sciezka != null ? sciezka.TotalLength : dlugosc;
            mapaPod.text = nazwa + (calosc > 1f ? " · km " + Km(naTrasie) + (Jezyk.En ? " of " : " z ") + Km(calosc) : "");
            float zostalo = HudNowy.Aktywny ? hud.NowyPozostalo : Mathf.Max(0f, calosc - naTrasie);
            // An armed event with a finish distance switches the note's wording to the distance
            // left to the finish.
            bool meta = EventRun.Armed && EventRun.FinishM > 0f;
            uwaga.text = calosc > 1f ? (meta ? "Do mety zostało " : "Do końca trasy zostało ") + Km(zostalo) + " km." : "";
        }

        /// <summary>
        /// Tolerates a null button, assigns the text only when it differs, then re-lays the icon.
        /// </summary>
        private static void UstawNapis(MenuNowe.GuzikUi g, string napis)
        {
            if (g == null) return;
            if (g.t.text != napis) g.t.text = napis;
            MenuNowe.UlozZnak(g);
        }
    }
}
