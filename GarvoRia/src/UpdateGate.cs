/*
 * Puts a full-screen blocking card over the game when Application.version is older than
 * RideConfig.MinVersion, and runs the update from that card. OnEnable and every RideConfig.Changed
 * event call Check. Check holds the card back while the ride HUD is active and otherwise calls
 * Build, which runs once per shown card. On desktop the main button is driven by the panelOld,
 * stagedReady and updating flags: it either opens the installer page and quits, or asks
 * BridgeClient to check and download files and follows its phase messages in OnUpdateInfo. A
 * version written to PlayerPrefs just before applying lets the next launch tell whether the
 * install took effect, and on mobile the button only opens the store.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Bramka aktualizacji. Blokuje ekran, gdy jest WYMAGANA nowsza wersja aplikacji:
    ///   - na PC przycisk pobiera aktualizację przez panel albo otwiera stronę z instalatorem,
    ///   - na telefonie przycisk otwiera sklep.
    /// Miękka aktualizacja na PC ma „Pomiń", twarda „Wyjdź z gry".
    /// </summary>
    public class UpdateGate : MonoBehaviour
    {
        /// <summary>
        /// Opened when the bridge is missing or disconnected, and whenever only a full installer
        /// will do; the body texts in OtworzStroneIZamknij and in the error phase name the same
        /// page, so keep them in step.
        /// </summary>
        const string DownloadUrl = "https://updates.example/pobierz/";
        /// <summary>
        /// Sizes are in canvas reference pixels (1920×1080), so the inner content width used by
        /// Build is CardW - 2*Pad = 640.
        /// </summary>
        const float CardW = 720f;
        const float Pad = 40f;

        /// <summary>Wersja wymagana przez config.</summary>
        static string RequiredVersion => RideConfig.MinVersion;

        /// <summary>Plansza fullscreen (null = ukryta).</summary>
        GameObject overlay;
        /// <summary>
        /// Set only by the skip button; once true, Check never builds the card again for this
        /// component's life, but it is not stored, so the next launch shows the card again.
        /// </summary>
        bool dismissed;
        /// <summary>
        /// Found lazily in OnMainClick, including inactive objects, then cached; OnDisable unhooks
        /// OnUpdateInfo from it.
        /// </summary>
        BridgeClient bridge;
        TMP_Text body;                 // opis — zmienia się podczas aktualizacji
        TMP_Text mainLabel;
        Button mainBtn;
        Image progFill;
        GameObject progGo;             // mała animacja postępu — w trakcie aktualizacji
        /// <summary>
        /// Set when SendUpdate goes out and cleared by the staged, uptodate, panelold and error
        /// phases; while it is true, main-button clicks are ignored.
        /// </summary>
        bool updating;                 // trwa sprawdzanie/pobieranie
        /// <summary>
        /// Makes the next main click apply instead of re-checking; only an error that arrives while
        /// CoApplyQuit waits clears it.
        /// </summary>
        bool stagedReady;              // wszystko pobrane — czeka na Zainstaluj
        bool nieudana;                 // poprzednia instalacja z gry nie doszła do końca
        /// <summary>
        /// When true, OnMainClick never contacts the bridge and goes straight to the installer
        /// page; it is set in Build from the failed-install marker or by a panelold phase.
        /// </summary>
        bool panelOld;                 // aktualizacja z gry nie wystarczy — tylko pełny instalator
        /// <summary>
        /// Shared by all instances and built once by StripesTex.
        /// </summary>
        static Texture2D stripesTex;

        // Czas oczekiwania na potwierdzenie instalacji z panelu.
        const float ApplyAckSec = 3f;
        /// <summary>
        /// Written just before applying; if a later start finds it equal to the running version,
        /// the restart still runs the old build.
        /// </summary>
        const string PrefApplyFrom = "upd_apply_from"; // wersja, z której uruchomiono instalację
        /// <summary>
        /// Three states: null when no apply is pending, "" while CoApplyQuit waits, then "applying"
        /// or "error" from the first such phase; phases write it only while it is "".
        /// </summary>
        string applyAck;
        Button altBtn; TMP_Text altLabel; // drugi przycisk: „Spróbuj jeszcze raz z gry" (desktop)

        // Znacznik z innej wersji niż bieżąca = instalacja się udała — czyścimy go.
        void OnEnable()
        {
            // Example: stored 1.4.0 while running 1.5.0 means the install worked, so the key goes;
            // stored 1.4.0 while still running 1.4.0 stays for Build to read.
            string applyFrom = PlayerPrefs.GetString(PrefApplyFrom, "");
            if (applyFrom != "" && applyFrom != Application.version)
                PlayerPrefs.DeleteKey(PrefApplyFrom);
            // Subscribing before the first Check means a MinVersion that arrives later still
            // brings up the card.
            RideConfig.Changed += Check;
            Check();
        }
        void OnDisable()
        {
            RideConfig.Changed -= Check;
            // Handler is detached so a disabled gate stops rewriting labels from bridge messages.
            if (bridge != null) bridge.OnUpdateInfo -= OnUpdateInfo;
        }

        /// <summary>
        /// A ride is recognised only by an active HUD object found by name on each call.
        /// </summary>
        static bool RideInProgress()
        {
            var hud = GameObject.Find("HudCanvas");
            return hud != null && hud.activeInHierarchy; // aktywny HUD w scenie = trwa jazda
        }

        /// <summary>Trwa jazda: plansza pokaże się dopiero po jej końcu (gdy HUD zgaśnie).</summary>
        IEnumerator CoWaitRideEnd()
        {
            // The flag stops Check from starting a second waiting coroutine while this one runs.
            waitingRide = true;
            while (RideInProgress())
                yield return new WaitForSecondsRealtime(3f);
            waitingRide = false;
            // Check runs again instead of calling Build directly, because the required version may
            // have changed during the ride.
            Check();
        }

        bool waitingRide; // czekamy na koniec jazdy
        void Check()
        {
            // Deferral applies only before a card exists; a card already on screen stays up even
            // if a ride starts.
            if (overlay == null && !dismissed && RideInProgress())
            {
                // Trwa jazda: planszę odkładamy do jej końca.
                if (!waitingRide) StartCoroutine(CoWaitRideEnd());
                return;
            }
            // The same guard makes repeated Changed events harmless while a card is open or after
            // a skip.
            if (dismissed || overlay != null || !Older(Application.version, RideConfig.MinVersion)) return;
            Build();
        }

        /// <summary>Czy wersja starsza niż wymagana. Porównuje trzy liczby oddzielone
        /// kropkami; brakujące lub nieczytelne = 0.</summary>
        static bool Older(string cur, string min)
        {
            // An empty requirement means no minimum, so no card.
            if (string.IsNullOrEmpty(min)) return false;
            // Example: cur "1.2" and min "1.2.1" give [1,2,0] and [1,2,1]; the first difference is
            // at index 2 and 0 < 1, so Older is true, while "1.10" against "1.9" is false because
            // 10 > 9.
            int[] c = Parse(cur), m = Parse(min);
            for (int i = 0; i < 3; i++)
                if (c[i] != m[i]) return c[i] < m[i];
            return false;
        }

        static int[] Parse(string v)
        {
            int[] o = new int[3];
            if (string.IsNullOrEmpty(v)) return o;
            // Example: " 1.2.beta.7" becomes [1,2,0]: "beta" fails to parse and stays 0, and the
            // fourth segment is never read.
            string[] seg = v.Trim().Split('.');
            for (int i = 0; i < 3 && i < seg.Length; i++)
                if (int.TryParse(seg[i].Trim(), out int n)) o[i] = n;
            return o;
        }

        // ---------- Budowa ----------

        void Build()
        {
            Debug.Log("[update] gra " + Application.version + " < wymagana " + RequiredVersion
                + " — plansza aktualizacji" + (RideConfig.UpdateHard ? " (twarda)" : ""));
            // The card lives on its own canvas object, so destroying overlay removes the whole
            // card.
            overlay = new GameObject("UpdateGateCanvas", typeof(Canvas),
                typeof(CanvasScaler), typeof(GraphicRaycaster));
            var cv = overlay.GetComponent<Canvas>();
            cv.renderMode = RenderMode.ScreenSpaceOverlay; // nad wszystkim
            cv.sortingOrder = 5000;                        // ponad inne warstwy HUD
            var cs = overlay.GetComponent<CanvasScaler>();
            cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            cs.referenceResolution = new Vector2(1920, 1080);
            // A value of 0.5 weighs width and height equally when the screen aspect differs from
            // 16:9.
            cs.matchWidthOrHeight = 0.5f;

            // Tło planszy: prawie pełne granatowe (gracz nie ma co klikać pod spodem)
            // + delikatne linie ukośne na całym ekranie.
            var bg = NewRect("Bg", overlay.transform);
            Stretch(bg);
            // The Image keeps its default raycastTarget, so this layer swallows clicks across the
            // whole screen.
            bg.gameObject.AddComponent<Image>().color = new Color(HudSkin.Navy.r, HudSkin.Navy.g, HudSkin.Navy.b, 0.96f);
            var stripes = NewRect("Stripes", overlay.transform);
            Stretch(stripes);
            var si = stripes.gameObject.AddComponent<RawImage>();
            si.texture = StripesTex();
            si.color = new Color(1f, 1f, 1f, 0.06f);
            // kafel 14 px powtarzany na całym ekranie
            si.uvRect = new Rect(0, 0, 1920f / 14f, 1080f / 14f);
            si.raycastTarget = false;

            bool hard = RideConfig.UpdateHard;
            bool mob = BramevelPlatforma.Mobilna;
            // Mobile gets neither extra button, soft PC gets skip, hard PC gets quit; skip and
            // quit are never both true.
            bool skip = !hard && !mob;   // miękka na PC: „Pomiń"
            bool quit = !mob && !skip;   // twarda na PC: „Wyjdź z gry"
            // Wykryta próba z gry + wersja się nie zmieniła = instalator nie doszedł
            // do końca — gracz dostaje stronę instalatora zamiast pętli.
            nieudana = !mob && PlayerPrefs.GetString(PrefApplyFrom, "") == Application.version;
            // With the flags matched here, the main button goes straight to the installer page
            // until PonowZGry clears both.
            panelOld = nieudana;         // wtedy od razu tylko pełny instalator ze strony
            // The main button ends 399 px below the card top, each extra 56 px button adds a 68 px
            // row, and 40 is the bottom padding; a hard PC card after a failed install is
            // 399+68+68+40 = 575.
            float cardH = 399 + (((skip || quit) ? 68f : 0) + (nieudana ? 68f : 0f)) + 40;

            var card = NewRect("Card", overlay.transform);
            card.anchorMin = card.anchorMax = card.pivot = new Vector2(0.5f, 0.5f);
            card.sizeDelta = new Vector2(CardW, cardH);
            var bgImg = card.gameObject.AddComponent<Image>();
            bgImg.sprite = HudSkin.SoftPanelSprite;
            bgImg.type = Image.Type.Sliced;
            bgImg.color = HudSkin.Surface2;
            bgImg.raycastTarget = true; // pochłania kliki — nie przebijają do UI gry

            // Logo w lewym górnym rogu karty.
            const float W = CardW - 2f * Pad, pad = Pad;
            // Place pins the top-left corner, so y counts down from the card top and each block
            // subtracts its height plus a gap.
            float y = -pad;
            var logoRide = Resources.Load<Sprite>("HudSkin/logo_garvoria");
            if (logoRide != null)
            {
                var lr = NewRect("LogoRide", card);
                Place(lr, new Vector2(pad, y), new Vector2(240, 49));
                var li = lr.gameObject.AddComponent<Image>();
                li.sprite = logoRide;
                li.preserveAspect = true;
                li.raycastTarget = false;
            }

            // The logo's space is kept even when the sprite is missing, so the rest of the layout
            // does not move.
            y -= 73; // 49 logo + 24 odstępu

            var mark = NewRect("Mark", card);
            // The 10 px mark is pushed 5 px down to sit in the 20 px eyebrow row, and the label
            // starts at 76 = 40 + 26 + 10.
            Place(mark, new Vector2(pad, y - 5), new Vector2(26, 10));
            var markImg = mark.gameObject.AddComponent<Image>();
            markImg.sprite = HudSkin.MakeSlant("hud_mark26", 26, 10, 3);
            markImg.color = HudSkin.Lime;
            markImg.raycastTarget = false;
            var lbl = NewText(card, "Eyebrow", "AKTUALIZACJA", 12, HudSkin.Text2, UiRuntimeFonts.Bold, TextAlignmentOptions.Left);
            lbl.characterSpacing = 12;
            lbl.fontStyle = FontStyles.UpperCase;
            Place(lbl.rectTransform, new Vector2(76, y), new Vector2(W - 36, 20));
            y -= 32;

            var h1 = NewText(card, "Title", "DOSTĘPNA NOWA WERSJA GRY", 32, HudSkin.TextHi, UiRuntimeFonts.Display, TextAlignmentOptions.Left);
            h1.fontStyle = FontStyles.UpperCase;
            h1.enableAutoSizing = true; h1.fontSizeMin = 22; h1.fontSizeMax = 32;
            h1.textWrappingMode = TextWrappingModes.NoWrap;
            Place(h1.rectTransform, new Vector2(pad, y), new Vector2(W, 40));
            y -= 56;

            // The failed-install text comes first, then a non-empty message from config, then a
            // default whose verb follows the game discipline.
            string text = nieudana ? NieudanaTekst()
                : string.IsNullOrEmpty(RideConfig.UpdateMsg)
                    ? (DyscyplinaGry.Bieganie
                        ? "Pobierz nową wersję GarvoRia, żeby biegać dalej."
                        : "Pobierz nową wersję GarvoRia, żeby jechać dalej.")
                    : RideConfig.UpdateMsg;
            body = NewText(card, "Body", text, 17, HudSkin.Text2, UiRuntimeFonts.Body, TextAlignmentOptions.TopLeft);
            body.lineSpacing = 6; body.enableAutoSizing = true; body.fontSizeMin = 12; body.fontSizeMax = 17;
            // Autosizing between 12 and 17 shrinks longer messages to fit the fixed 66 px box.
            Place(body.rectTransform, new Vector2(pad, y), new Vector2(W, 66));
            y -= 74;

            var ver = NewText(card, "Ver", "Twoja wersja " + Application.version + "  ·  wymagana " + RequiredVersion,
                11, HudSkin.Muted, UiRuntimeFonts.Bold, TextAlignmentOptions.Left);
            Place(ver.rectTransform, new Vector2(pad, y), new Vector2(W, 16));
            y -= 36;

            // Mała animacja pobierania — tylko podczas aktualizacji.
            var pr = NewRect("Progress", card);
            Place(pr, new Vector2(pad, y), new Vector2(W, 8));
            var prBg = pr.gameObject.AddComponent<Image>();
            prBg.sprite = HudSkin.SoftPanelSprite; prBg.type = Image.Type.Sliced;
            prBg.color = new Color(1f, 1f, 1f, 0.12f);
            prBg.raycastTarget = false;
            var fill = NewRect("Fill", pr);
            Stretch(fill);
            progFill = fill.gameObject.AddComponent<Image>();
            progFill.color = HudSkin.Blue; progFill.raycastTarget = false;
            progFill.sprite = HudSkin.SoftPanelSprite; progFill.type = Image.Type.Filled;
            progFill.fillMethod = Image.FillMethod.Horizontal; progFill.fillAmount = 0f;
            // The bar stays hidden until SetProgress is called with show true.
            progGo = pr.gameObject; progGo.SetActive(false);
            y -= 32;

            // On mobile the label names the store by platform; on PC it names the installer page
            // after a failed install and the in-game download otherwise.
            string mainText = mob ? "AKTUALIZUJ W " + (Application.platform == RuntimePlatform.IPhonePlayer ? "APP STORE" : "GOOGLE PLAY")
                : nieudana ? "POBIERZ INSTALATOR ZE STRONY" : "POBIERZ AKTUALIZACJĘ";
            mainBtn = AddButton(card, "BtnMain", mainText,
                new Vector2(pad, y), new Vector2(W, 56), HudSkin.Lime, HudSkin.Ink, OnMainClick);
            // The label is kept so SetMain can relabel the button as phases arrive.
            mainLabel = mainBtn.GetComponentInChildren<TMP_Text>(true);
            y -= 68;
            if (nieudana)
            {
                // Próba z gry zawiodła → drugi przycisk wraca do aktualizacji z gry
                altBtn = AddButton(card, "BtnRetry", "SPRÓBUJ JESZCZE RAZ Z GRY",
                    new Vector2(pad, y), new Vector2(W, 56), HudSkin.Ghost, HudSkin.TextHi, PonowZGry);
                altLabel = altBtn.GetComponentInChildren<TMP_Text>(true);
                y -= 68;
            }
            if (skip)
            {
                // Miękka aktualizacja na PC: można grać dalej na starej wersji.
                AddButton(card, "BtnSkip", "POMIŃ", new Vector2(pad, y), new Vector2(W, 56),
                    HudSkin.Ghost, HudSkin.TextHi, () =>
                    {
                        // After a skip, dismissed stops later Check calls from building the card
                        // again.
                        dismissed = true;
                        Destroy(overlay);
                        overlay = null;
                    });
            }
            else if (quit)
            {
                AddButton(card, "BtnQuit", "WYJDŹ Z GRY",
                    new Vector2(pad, y), new Vector2(W, 56), HudSkin.Ghost, HudSkin.TextHi, () =>
                    {
                        Debug.Log("[update] gracz wychodzi z gry z planszy aktualizacji");
                        // The main button is disabled so it cannot start an update during the 0.4
                        // s before quitting.
                        SetMain("ZAMYKAM GRĘ…", false);
                        StartCoroutine(QuitSoon());
                    });
            }
        }

        /// <summary>Otwiera stronę z instalatorem; na PC zamyka grę, żeby instalator mógł ją zaktualizować.</summary>
        void OtworzStroneIZamknij()
        {
            // The page opens first; on mobile the game keeps running, and the method returns.
            Application.OpenURL(DownloadUrl);
            if (BramevelPlatforma.Mobilna) return;
            if (body != null)
                body.text = "Strona updates.example/pobierz otwiera się w przeglądarce. Gra zamknie się za chwilę, żeby instalator mógł ją zaktualizować.";
            SetMain("ZAMYKAM GRĘ…", false);
            Debug.Log("[update] strona z instalatorem otwarta — zamykam grę");
            // The 2.5 s realtime delay leaves time for the browser to open before the game exits.
            StartCoroutine(QuitPo(2.5f));
        }

        /// <summary>Wychodzi z gry po podanej liczbie sekund.</summary>
        IEnumerator QuitPo(float s)
        {
            yield return new WaitForSecondsRealtime(s);
            GarvoRiaCleanExit.RequestQuit();
        }

        static string NieudanaTekst()
        {
            // Na macOS pełną wersję instaluje się przez przeciągnięcie do folderu Aplikacje.
            if (Application.platform == RuntimePlatform.OSXPlayer)
                return "Poprzednia instalacja z gry nie doszła do końca. Pobierz pełną wersję ze strony i przeciągnij obie ikony, GarvoRia i GarvoRia Panel, do folderu Aplikacje. Nic nie stracisz.";
            // All platforms other than macOS get the run-the-installer wording.
            return "Poprzednia instalacja z gry nie doszła do końca. Pobierz pełny instalator ze strony i uruchom go, zainstaluje się na wierzch. Nic nie stracisz.";
        }

        /// <summary>Drugi przycisk: „Spróbuj jeszcze raz z gry" — zwykły przepływ przez panel;
        /// sam przycisk zmienia się na „Pobierz instalator ze strony".</summary>
        void PonowZGry()
        {
            // Clearing both flags sends the next OnMainClick down the normal bridge path instead
            // of to the page.
            nieudana = false;
            panelOld = false;
            if (altLabel != null) altLabel.text = "POBIERZ INSTALATOR ZE STRONY";
            if (altBtn != null)
            {
                // Old listeners are removed so a later click no longer calls PonowZGry and only
                // opens the page.
                altBtn.onClick.RemoveAllListeners();
                altBtn.onClick.AddListener(OtworzStroneIZamknij);
            }
            // The main label is not changed here; the bridge phases relabel it.
            OnMainClick();
        }

        static string StoreUrl => Application.platform == RuntimePlatform.IPhonePlayer
            ? "https://apps.apple.com/pl/app/idYOUR_APP_STORE_ID"
            : "https://play.google.com/store/apps/details?id=YOUR_PACKAGE_ID";

        void OnMainClick()
        {
            // Mobile never uses the bridge or the apply marker.
            if (BramevelPlatforma.Mobilna)
            {
                Application.OpenURL(StoreUrl);
                return;
            }
            // Checks run in order: page-only, then apply, then ignore while busy, then a new
            // bridge request.
            if (panelOld)
            {
                OtworzStroneIZamknij(); // tylko pełny instalator
                return;
            }
            if (stagedReady)
            {
                ApplyAndRestart();
                return;
            }
            if (updating) return;
            // The lookup runs only while no bridge is cached, and it includes inactive objects.
            if (bridge == null) bridge = FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include);
            if (bridge == null || !bridge.Connected)
            {
                OtworzStroneIZamknij();
                return;
            }
            // Removing before adding keeps exactly one handler when the user retries.
            bridge.OnUpdateInfo -= OnUpdateInfo;
            bridge.OnUpdateInfo += OnUpdateInfo;
            updating = true;
            SetMain("SPRAWDZAM PLIKI…", false);
            SetProgress(0f, true);
            // From here on, progress arrives only through OnUpdateInfo.
            bridge.SendUpdate();
        }

        void OnUpdateInfo(BridgeMsg m)
        {
            // Unknown phases are ignored and leave the state as it was.
            switch (m.phase)
            {
                case "checking":
                    if (body != null)
                        body.text = "Sprawdzanie plików gry… "
                            + (m.updTotal > 0 ? m.updDone + " / " + m.updTotal : "");
                    // Example: 30 of 120 files gives a bar at 0.25; with a total of 0 the bar
                    // stays empty and no counter is shown.
                    SetProgress(m.updTotal > 0 ? (float)m.updDone / m.updTotal : 0f, true);
                    break;
                case "downloading":
                    if (body != null)
                        body.text = "Pobieranie aktualizacji: " + m.updMb + " / " + m.updMbTotal
                            + " MB  ·  plik " + Mathf.Min(m.updDone + 1, m.updTotal) + " z " + m.updTotal;
                    SetProgress(m.updMbTotal > 0 ? Mathf.Clamp01((float)m.updMb / m.updMbTotal) : 0f, true);
                    break;
                case "staged":
                    // stagedReady makes the re-enabled main button call ApplyAndRestart.
                    updating = false;
                    stagedReady = true;
                    if (body != null)
                        body.text = m.panelUpdate
                            ? "Aktualizacja pobrana i zweryfikowana (gra i okno czujników). Gra zamknie się na kilka sekund i uruchomi ponownie w nowej wersji."
                            : "Aktualizacja pobrana i zweryfikowana. Gra uruchomi się ponownie w nowej wersji.";
                    SetProgress(1f, true);
                    SetMain("ZAINSTALUJ I URUCHOM PONOWNIE", true);
                    break;
                case "applying":
                    // The phase is recorded only while CoApplyQuit is waiting, which lets it quit
                    // before the 3 s run out.
                    if (applyAck == "") applyAck = "applying";
                    if (body != null)
                        body.text = m.panelUpdate
                            ? "Instaluję. Gra zamknie się na kilka sekund i uruchomi ponownie w nowej wersji."
                            : "Instaluję. Gra uruchomi się ponownie w nowej wersji.";
                    break;
                case "uptodate":
                    updating = false;
                    if (body != null)
                        body.text = "Pliki gry są już aktualne — jeśli plansza wróci, daj znać Lidze.";
                    SetProgress(0f, false);
                    // The button is re-enabled with its first label, so clicking again starts a
                    // fresh check.
                    SetMain("POBIERZ AKTUALIZACJĘ", true);
                    break;
                case "panelold":
                    // Aktualizacja z gry nie wystarczy — potrzebny pełny instalator.
                    updating = false;
                    panelOld = true;
                    if (body != null)
                        body.text = "Ta aktualizacja wymaga nowego instalatora - szybka aktualizacja z gry nie wystarczy.\nPobierz pełny instalator ze strony i uruchom go - zainstaluje się na wierzch, nic nie stracisz.";
                    SetProgress(0f, false);
                    SetMain("POBIERZ INSTALATOR ZE STRONY", true);
                    break;
                case "error":
                    updating = false;
                    // Only an error during the apply wait cancels the quit and drops the staged
                    // state; earlier errors just allow a retry.
                    if (applyAck == "")
                    {
                        // Błąd podczas instalacji: gra nie wychodzi, panel nie musi czekać.
                        applyAck = "error";
                        stagedReady = false;
                        // The panel is no longer told to stay alive, because the game will not
                        // exit.
                        MostekLauncher.KeepPanelAlive = false;
                    }
                    if (body != null)
                        body.text = "<color=#FD2F5A>Nie udało się: " + m.message + "</color>\nSpróbuj ponownie albo pobierz pełny instalator z updates.example/pobierz.";
                    SetProgress(0f, false);
                    // With updating and stagedReady now false, the next click sends a new update
                    // request.
                    SetMain("SPRÓBUJ PONOWNIE", true);
                    break;
            }
        }

        /// <summary>
        /// Null checks let these helpers run before Build has created the controls.
        /// </summary>
        void SetMain(string label, bool interactable)
        {
            if (mainLabel != null) mainLabel.text = label;
            if (mainBtn != null) mainBtn.interactable = interactable;
        }

        void SetProgress(float frac, bool show)
        {
            // SetActive is called only when visibility actually changes.
            if (progGo != null && progGo.activeSelf != show) progGo.SetActive(show);
            if (progFill != null) progFill.fillAmount = Mathf.Clamp01(frac);
        }

        void ApplyAndRestart()
        {
            // The button is disabled so a second click cannot send another apply request.
            SetMain("INSTALUJĘ…", false);
            // Znacznik przed instalacją: jeśli po ponownym starcie wersja się nie zmieni,
            // instalacja nie doszła do końca i plansza proponuje stronę z instalatorem.
            MostekLauncher.KeepPanelAlive = true;
            // The marker is saved with an explicit Save before the request, so it is on disk even
            // if the process ends soon after.
            PlayerPrefs.SetString(PrefApplyFrom, Application.version);
            PlayerPrefs.Save();
            applyAck = "";
            // The bridge is set here because stagedReady is only reached through its staged
            // message.
            bridge.SendUpdateApply();
            StartCoroutine(CoApplyQuit());
        }

        /// <summary>Czeka do 3 s na potwierdzenie instalacji (faza "applying"). Bez odpowiedzi
        /// też wychodzi z gry; przy potwierdzonym błędzie plansza zostaje.</summary>
        IEnumerator CoApplyQuit()
        {
            // The wait is polled every frame on real time, up to ApplyAckSec.
            float t0 = Time.realtimeSinceStartup;
            while (applyAck == "" && Time.realtimeSinceStartup - t0 < ApplyAckSec)
                yield return null;
            // A timeout counts the same as "applying": the game quits; only a recorded error keeps
            // the card.
            bool fail = applyAck == "error";
            // Resetting to null stops later applying or error phases from writing the
            // acknowledgement.
            applyAck = null;
            if (fail) yield break;
            Debug.Log("[update] panel instaluje — wychodzę z gry");
            GarvoRiaCleanExit.RequestQuit();
        }

        /// <summary>Wychodzi z gry po krótkiej chwili.</summary>
        IEnumerator QuitSoon()
        {
            // The short realtime pause gives the "ZAMYKAM GRĘ…" label a moment on screen.
            yield return new WaitForSecondsRealtime(0.4f);
            GarvoRiaCleanExit.RequestQuit();
        }

        /// <summary>Linie ukośne na całym ekranie: biały pas ukośny co 14 px —
        /// kafel 14×14 z przezroczystością.</summary>
        static Texture2D StripesTex()
        {
            // Later calls return the cached texture without rebuilding it.
            if (stripesTex != null) return stripesTex;
            const int s = 14;
            var t = new Texture2D(s, s, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
                name = "hud_stripes14"
            };
            // The texture is cached before its pixels are written; the fill below runs only on the
            // first call.
            stripesTex = t;
            var px = new Color32[s * s];
            for (int j = 0; j < s; j++)
                for (int i = 0; i < s; i++)
                {
                    // d is the diagonal index: i=3, j=11 gives 0 (on the stripe), and i=3, j=12
                    // gives 1 (beside it).
                    int d = ((i + j) % s + s) % s;
                    // Alpha is 255 on the stripe and 90 on the diagonals either side, including d
                    // = 13, which wraps into the next tile, so the repeated tile shows seamless 3
                    // px lines.
                    byte a = d == 0 ? (byte)255 : (d == 1 || d == s - 1 ? (byte)90 : (byte)0);
                    px[j * s + i] = new Color32(255, 255, 255, a);
                }
            stripesTex.SetPixels32(px);
            stripesTex.Apply();
            return stripesTex;
        }

        // ---------- pomocnicy UI ----------

        static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps local position, rotation and scale instead of keeping world
            // values under the new parent.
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
            // Anchors and pivot at the top-left make pos an offset from the parent's top-left
            // corner.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
        }

        static TMP_Text NewText(Transform parent, string name, string text, float size,
            Color color, TMP_FontAsset font, TextAlignmentOptions align)
        {
            var t = NewRect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            // A null font leaves TextMeshPro's default font in place.
            if (font != null) t.font = font;
            t.text = text; t.fontSize = size; t.color = color; t.alignment = align;
            // Text never catches raycasts, so labels do not block the buttons or background under
            // them.
            t.textWrappingMode = TextWrappingModes.Normal; t.raycastTarget = false;
            return t;
        }

        /// <summary>Przycisk planszy Aktualizacji: zaokrąglone tło w podanym kolorze,
        /// etykieta wersalikami dopasowana do szerokości, efekt najazdu i kliknięcia.</summary>
        static Button AddButton(Transform parent, string name, string label,
            Vector2 pos, Vector2 size, Color bg, Color fg, UnityEngine.Events.UnityAction onClick)
        {
            var go = NewRect(name, parent).gameObject;
            // On an inactive object, Unity postpones Awake and OnEnable of added components until
            // activation, so they first run with the tint and label already set.
            go.SetActive(false);   // nieaktywny na czas dodawania komponentów
            Place(go.GetComponent<RectTransform>(), pos, size);
            var img = go.AddComponent<Image>();
            img.sprite = HudSkin.SoftPanelSprite;
            img.type = Image.Type.Sliced;
            img.color = bg;
            var b = go.AddComponent<Button>();
            b.targetGraphic = img;
            // Button's own transition is off; the tint on img is left to UiButtonFx.
            b.transition = Selectable.Transition.None;
            b.onClick.AddListener(onClick);
            // efekt kliknięcia/najazdu
            go.AddComponent<UiButtonFx>().tint = img;
            var t = NewText(go.transform, "Label", label, 14, fg,
                UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.Center);
            t.fontStyle = FontStyles.UpperCase;
            t.characterSpacing = 2;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.enableAutoSizing = true; t.fontSizeMin = 10; t.fontSizeMax = 14;
            Stretch(t.rectTransform);
            go.SetActive(true);   // paired with the earlier SetActive(false)
            return b;
        }
    }
}
