/*
 * Plays shuffled background music only while the ride HUD canvas is active, from one index space
 * that joins built-in clips from Resources, audio files in the player's music folder and
 * already-downloaded server songs delivered by RadioZdalne. Awake restores the saved on, volume
 * and 18+ filter settings, builds the 18+ badge and filter toggle, then scans and shuffles. Rescan
 * rebuilds the folder and server lists and then reshuffles, so indices in `order` match the
 * current lists when LoadNext reads them. Each frame Update fades the volume towards the ride
 * state and, once the radio is audible, starts LoadNext when no clip is set or the current one has
 * ended. Server sync starts only while the radio is on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>RADIO - odtwarzacz muzyki w tle, tylko w jeździe (przycisk MUZYKA na HUD-zie), nigdy w menu głównym.
    /// Przycisk MUZYKA włącza i wyłącza radio.
    /// Źródła piosenek: utwory wbudowane, folder gracza i piosenki pobrane z serwera.
    /// Odtwarzane losowo; przełącznik BEZ 18+ pomija utwory oznaczone jako 18+.</summary>
    public class RideRadio : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs keys: the on state is stored as 1 or 0, and the volume as a float in 0..1.
        /// </summary>
        public const string KeyOn = "bramevel.radioOn";
        public const string KeyVol = "bramevel.radioVol";
        public const float DefaultVol = 0.6f;
        /// <summary>
        /// ShowInfo sets infoUntil to now plus this many seconds, and Update hides the bar once
        /// unscaled time passes it.
        /// </summary>
        const float HintSec = 4f;

        /// <summary>Przycisk MUZYKA dostępny w menu.</summary>
        public const bool ButtonEnabled = true;
        /// <summary>Nazwa obiektu plakietki 18+ na przycisku MUZYKA.</summary>
        public const string AgeBadgeName = "Age18";
        /// <summary>
        /// Badge height as a fraction of the button height; for a 60 px button FitAgeBadge makes it
        /// 18 px tall, 34 px wide (round of 34.2) with a font size of 12.
        /// </summary>
        const float AgeBadgeH = 0.3f;
        public const string KeyBez18 = "bramevel.radioBez18";

        public MainMenuController menu;
        public AudioSource source;

        [Tooltip("Napis RADIO na przycisku - kolor pokazuje stan ON/OFF")]
        public TMP_Text btnText;
        public Image btnBg;
        [Tooltip("Pasek nad przyciskami: tytul utworu / podpowiedz o folderze (4 s)")]
        public TMP_Text infoText;
        [Tooltip("Czas przejscia glosnosci przy wejsciu/wyjsciu z jazdy [s]")]
        public float fadeSec = 0.8f;
        public Slider slider;
        public TMP_Text valueText;

        // Wbudowane w grę: Resources/RadioTracks.
        AudioClip[] builtIn = new AudioClip[0];
        /// <summary>
        /// Holds full paths, and skips any file whose name matches a built-in clip.
        /// </summary>
        readonly List<string> files = new List<string>();                       // folder Muzyka, kolejność alfabetyczna
        /// <summary>
        /// Holds only entries whose file exists on disk and whose title matches no built-in clip or
        /// folder file.
        /// </summary>
        readonly List<RadioZdalne.Gotowy> serwer = new List<RadioZdalne.Gotowy>(); // serwer: piosenki z flagą 18+
        /// <summary>
        /// Holds combined track indices that pass the filter; orderPos -1 means before the first
        /// entry, so the increment in LoadNext lands on 0.
        /// </summary>
        readonly List<int> order = new List<int>();                             // kolejka indeksów (sam, losowo)
        int orderPos = -1;
        bool clipStarted;     // klip uruchomiony (Play) - odróżnia koniec utworu od klipu, który jeszcze nie grał
        bool clipOwned;       // clip powstał z pobrania (DestroyClip) - klip wbudowany to asset: nie wolno niszczyć
        /// <summary>
        /// Seeded from the tick count so each session shuffles differently.
        /// </summary>
        System.Random rng = new System.Random(Environment.TickCount);

        static readonly Color OnColor = new Color(0.792f, 0.965f, 0.012f);   // H.accent
        static readonly Color OffColor = HudSkin.Label;
        /// <summary>
        /// Read once when the type initialises; it forces the radio on in Awake without writing the
        /// setting.
        /// </summary>
        static readonly bool RadioTest = Array.IndexOf(Environment.GetCommandLineArgs(), "-garvoria-radiotest") >= 0;

        /// <summary>Folder muzyki: Muzyka\GarvoRia Radio (Dokumenty/Music/GarvoRia Radio, gdy brak folderu Muzyka).</summary>
        public static string RadioDir
        {
            get
            {
                // If the music folder path is empty, the folder falls back to a Music folder under
                // the personal documents folder.
                var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
                if (string.IsNullOrEmpty(docs))
                    docs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Music");
                return Path.Combine(docs, "GarvoRia Radio");
            }
        }

        void Awake()
        {
            // The test flag is ORed with the saved value, so it turns the radio on for this
            // session only.
            on = PlayerPrefs.GetInt(KeyOn, 0) == 1 || RadioTest;
            // Clamping keeps an out-of-range stored value inside 0..1.
            vol = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyVol, DefaultVol));
            bez18 = PlayerPrefs.GetInt(KeyBez18, 0) == 1;
            // Plakietka 18+ na przycisku MUZYKA.
            EnsureAgeBadge();
            if (btnText != null) btnText.text = NapisPrzycisku;
            if (btnBg != null)
            {
                // A hover component already on the button is reused instead of adding a second
                // one.
                var hint = btnBg.GetComponent<MuzykaPodpowiedz>();
                if (hint == null) hint = btnBg.gameObject.AddComponent<MuzykaPodpowiedz>();   // tooltip + kursor ręki
                hint.radio = this;
            }
            if (source == null) source = GetComponent<AudioSource>();
            if (source != null)
            {
                // Looping stays off because Update detects the end of a track through isPlaying
                // going false after clipStarted; the volume starts at 0 so the first fade rises
                // from silence.
                source.loop = false;
                source.playOnAwake = false;
                source.spatialBlend = 0f;            // 2D
                source.volume = 0f;
            }
            // InRideUi returns false while menu is null, so the radio stays silent if no
            // controller is found.
            if (menu == null) menu = FindFirstObjectByType<MainMenuController>();

            if (slider != null)
            {
                // Setting the value without notify keeps OnSlider from writing the just-loaded
                // value back; the listener is added only afterwards.
                slider.SetValueWithoutNotify(vol);
                slider.onValueChanged.AddListener(OnSlider);
            }

            // A failure is only logged; Rescan checks Directory.Exists, so a missing folder simply
            // yields no files.
            try { Directory.CreateDirectory(RadioDir); }
            catch (Exception ex) { Debug.LogWarning("[radio] nie mogę utworzyć folderu: " + ex.Message); }

            builtIn = Resources.LoadAll<AudioClip>("RadioTracks") ?? new AudioClip[0];
            // Sorting by name keeps the positions of built-in clips in the combined index space
            // the same from one Rescan to the next.
            Array.Sort(builtIn, (x, y) => string.Compare(x.name, y.name, StringComparison.OrdinalIgnoreCase));
            Debug.Log(string.Format("[radio] wbudowane utwory: {0}", builtIn.Length));
            // Runs after builtIn is loaded, because Rescan skips folder files that share a
            // built-in name and Reshuffle counts builtIn.
            Rescan();
            RefreshButton();
            RefreshValueText();
            // Reads the slider's parent, so it needs the slider set up above.
            EnsureBez18Toggle();
            RefreshBadge();
            // pasek info ukryty do pierwszego komunikatu
            if (infoText != null) infoText.gameObject.SetActive(false);

            if (RadioTest)
                Debug.Log(string.Format("[radio] TEST: wbudowane {0} + gracza {1}, ON wymuszone, BEZ 18+ {2}",
                    builtIn.Length, files.Count, bez18 ? "WŁ." : "WYŁ."));
        }

        void OnEnable()
        {
            // Awake has already restored `on`, so enabling the object again restarts sync when the
            // radio is on.
            if (on) StartSync();
        }

        /// <summary>Synchronizacja tylko gdy RADIO ON - gracz, który radia nie używa, nie odpytuje serwera ani nie ściąga piosenek.</summary>
        void StartSync()
        {
            // Skips when RadioZdalne.Trwa is set, and on an inactive behaviour, where Unity cannot
            // start a coroutine.
            if (RadioZdalne.Trwa || !isActiveAndEnabled) return;
            // Passes the list callback, a condition that holds only while the radio is on and this
            // component is alive and active, and the end callback that takes a reason string.
            StartCoroutine(RadioZdalne.Synchronizuj(OnSerwer, () => on && this != null && isActiveAndEnabled, OnSyncKoniec));
        }

        /// <summary>Koniec synchronizacji: bez żadnej piosenki radio się wyłącza i podaje powód.</summary>
        void OnSyncKoniec(string powod)
        {
            // `this == null` is Unity's destroyed-object check for a callback that arrives late;
            // the radio is switched off only when it is on and has no tracks at all.
            if (this == null || !on || TrackCount > 0) return;
            on = false;
            PlayerPrefs.SetInt(KeyOn, 0);
            PlayerPrefs.Save();
            RefreshButton();
            // The reasons "wifi" and "brak-sieci" get their own messages; any other reason, null
            // included, gets the generic one.
            if (powod == "wifi")
                ShowInfo("MUZYKA: PIOSENKI POBIORĄ SIĘ PRZEZ WI-FI");
            else if (powod == "brak-sieci")
                ShowInfo("MUZYKA: POTRZEBNY INTERNET");
            else
                ShowInfo("MUZYKA: BRAK PIOSENEK, SPRÓBUJ PÓŹNIEJ");
            Debug.Log("[radio] brak piosenek po synchronizacji (" + powod + "): radio wyłączone");
        }

        void OnSerwer(List<RadioZdalne.Gotowy> lista)
        {
            if (this == null) return;
            // The list is kept so later Rescans, for example from UiToggle, rebuild serwer from
            // it; the Rescan here also reshuffles, so the next track comes from a fresh queue.
            serwerOstatnie = lista;
            Rescan();
        }

        // ---------------------------------------------------------------- BEZ 18+ (z menu głównego)

        /// <summary>Podpowiedź: gdzie posłuchać piosenek z radia.</summary>
        const string SpotifyInfo = "PIOSENKI Z RADIA SĄ NA SPOTIFY: TELRITOR";
        const string NapisPrzycisku = "MUZYKA";

        void RefreshBadge()
        {
            // The badge is visible only while the filter is off.
            if (badge != null) badge.gameObject.SetActive(!bez18);
        }

        // ---------------------------------------------------------------- BEZ 18+ (wyłącznik przeniesiony do menu głównego)
        // Utwory wbudowane (Resources/RadioTracks) traktowane jako 18+ - pomijane przy włączonym BEZ 18+.
        static readonly HashSet<string> Wbudowane18 = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Bianchi",
            "Endorfina",
            "Karbony na nogach",
            "Moj Trek",
            "Ten triathlon",
            "To triathlon",
            "Triatlonowa Mordeczko",
        };

        bool bez18;                       // przełącznik BEZ 18+
        TMP_Text bez18Text;
        bool infoHover;                   // info wyświetlone najechaniem, nie komunikatem systemowym
        float infoUntil;                  // timeout komunikatu systemowego
        /// <summary>
        /// While true, Update returns before fading or loading and leaves playback as it is.
        /// </summary>
        bool tloNatywne;
        int failStreak;                   // seria nieudanych odczytów
        float startOd = -1f;              // offset z tła: start nowego utworu od tej sekundy, jak grał telefon

        RectTransform badge;
        TMP_Text badgeText;
        /// <summary>
        /// EnsureAgeBadge finds or builds the badge; badgeForH holds the button height last fitted,
        /// and -1 makes the first FitAgeBadge call always fit.
        /// </summary>
        float badgeForH = -1f;

        /// <summary>
        /// Index space: built-in clips first, then folder files, then server songs. With 3
        /// built-in, 2 files and 4 server songs, index 6 is server entry 1.
        /// </summary>
        int TrackCount { get { return builtIn.Length + files.Count + serwer.Count; } }

        /// <summary>Czy piosenka dozwolona przy bieżącym ustawieniu BEZ 18+. Idx jak w kolejce: wbudowane, potem Muzyka, potem serwer.</summary>
        bool Dozwolony(int i)
        {
            if (!bez18) return true;
            if (i < builtIn.Length)
                return builtIn[i] == null || !Wbudowane18.Contains(builtIn[i].name);
            i -= builtIn.Length;
            // After subtracting the built-in count, i is a folder index; after also subtracting
            // files.Count it is a server index.
            if (i < files.Count) return true;   // muzyka z dysku: ręczne pliki, bez flag - zawsze dozwolone
            i -= files.Count;
            // A server index past the list is refused, and the e18 decision goes to
            // RadioKatalog.Dozwolony.
            return i < serwer.Count && GarvoRia.Core.RadioKatalog.Dozwolony(bez18, serwer[i].e18);
        }

        /// <summary>Czy utwór to 18+ (wbudowany z listy 18+ lub utwór serwera z flagą e18).</summary>
        bool JestE18(string nazwa)
        {
            // Matches by name only; ToggleBez18 passes source.clip.name, which LoadNext sets to
            // the title for downloaded clips.
            if (string.IsNullOrEmpty(nazwa)) return false;
            if (Wbudowane18.Contains(nazwa)) return true;
            foreach (var s in serwer)
                if (s.e18 && string.Equals(s.tytul, nazwa, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Name used to find, destroy and rebuild the toggle on each call.
        /// </summary>
        const string Bez18Name = "Radio18";
        /// <summary>Przełącznik BEZ 18+ w wierszu nagłówka suwaka głośności, tym samym stylem.</summary>
        void EnsureBez18Toggle()
        {
            if (slider == null) return;
            var parent = slider.transform.parent as RectTransform;
            if (parent == null) return;
            var stary = parent.Find(Bez18Name);                 // istniejący przełącznik jest budowany od nowa
            if (stary != null) Destroy(stary.gameObject);

            // The "LRadio" header label supplies both the row height and the font style.
            var nagl = parent.Find("LRadio") as RectTransform;
            var nagText = nagl != null ? nagl.GetComponent<TMP_Text>() : null;
            var s = slider.transform as RectTransform;
            // The toggle sits on the header row, or 22 units above the slider when there is no
            // header.
            float rowY = nagl != null ? nagl.anchoredPosition.y : s.anchoredPosition.y + 22f;
            // The right edge lines up with the value text, or mirrors the slider's x when there is
            // none.
            float rightX = valueText != null ? valueText.rectTransform.anchoredPosition.x : -s.anchoredPosition.x;

            var go = new GameObject(Bez18Name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var t = (RectTransform)go.transform;
            // Anchored top-right, so anchoredPosition.x counts from the parent's right edge.
            t.pivot = t.anchorMax = t.anchorMin = new Vector2(1f, 1f);
            t.sizeDelta = new Vector2(240f, 34f);
            t.anchoredPosition = new Vector2(rightX, rowY + 8f);
            var img = go.GetComponent<Image>();
            // A fully transparent image gives the Button a hit area without drawing anything.
            img.color = new Color(0f, 0f, 0f, 0f);

            var btx = new GameObject("Txt", typeof(RectTransform));
            btx.transform.SetParent(t, false);
            var bt = (RectTransform)btx.transform;
            bt.anchorMin = Vector2.zero; bt.anchorMax = Vector2.one;
            bt.offsetMin = bt.offsetMax = Vector2.zero;
            bez18Text = btx.AddComponent<TextMeshProUGUI>();
            if (nagText != null)
            {
                bez18Text.font = nagText.font;
                bez18Text.fontSize = nagText.fontSize;
                bez18Text.characterSpacing = nagText.characterSpacing;
            }
            else bez18Text.fontSize = 13f;
            bez18Text.fontStyle = FontStyles.Bold | FontStyles.UpperCase;
            bez18Text.alignment = TextAlignmentOptions.Right;
            // The label does not take raycasts, so clicks reach the Image behind it and the Button
            // fires.
            bez18Text.raycastTarget = false;
            bez18Text.textWrappingMode = TextWrappingModes.NoWrap;

            var btn = go.GetComponent<Button>();
            btn.targetGraphic = img;
            // With no transition, only the text colour set in RefreshBez18Text shows the state.
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(ToggleBez18);
            RefreshBez18Text();
        }

        void RefreshBez18Text()
        {
            if (bez18Text == null) return;
            bez18Text.text = bez18 ? "BEZ 18+: WŁ." : "BEZ 18+: WYŁ.";
            bez18Text.color = bez18 ? OnColor : OffColor;
        }

        /// <summary>Przełącza BEZ 18+: zapis ustawienia, plakietka i nowa kolejka; bieżący utwór 18+ zostaje przerwany.</summary>
        public void ToggleBez18()
        {
            bez18 = !bez18;
            PlayerPrefs.SetInt(KeyBez18, bez18 ? 1 : 0);
            PlayerPrefs.Save();
            RefreshBez18Text();
            RefreshBadge();
            // The queue is rebuilt under the new filter and orderPos resets, so the next track
            // comes from the new queue.
            Reshuffle();
            // Only switching the filter on can interrupt: StopClip clears the clip, and on its
            // next frame Update sees clip == null and loads the next allowed track.
            if (bez18 && source != null && source.clip != null && JestE18(source.clip.name)) StopClip();   // bieżący utwór 18+: Update zagra następny
            Debug.Log(string.Format("[radio] BEZ 18+: {0}, do grania {1} z {2}", bez18 ? "WŁ." : "WYŁ.", order.Count, TrackCount));
        }

        void OnSlider(float v)
        {
            // Only stored here; Update applies it to source.volume each frame.
            vol = Mathf.Clamp01(v);
            PlayerPrefs.SetFloat(KeyVol, vol);
            PlayerPrefs.Save();
            RefreshValueText();
        }

        /// <summary>Plakietka 18+ w prawym górnym rogu przycisku MUZYKA.</summary>
        void EnsureAgeBadge()
        {
            if (btnBg == null) return;
            var parent = btnBg.transform as RectTransform;
            if (parent == null) return;
            // A badge already under the button is reused and only resized, not duplicated.
            var existing = parent.Find(AgeBadgeName) as RectTransform;
            if (existing != null)
            {
                badge = existing;
                badgeText = existing.GetComponentInChildren<TMP_Text>(true);
                FitAgeBadge();
                return;
            }
            var go = new GameObject(AgeBadgeName, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            badge = (RectTransform)go.transform;
            badge.pivot = badge.anchorMax = badge.anchorMin = new Vector2(1, 1);
            var bg = go.GetComponent<Image>();
            // Copying the button's sprite and image type gives the badge the same shape; the 1.6
            // multiplier changes how the sliced borders scale.
            bg.sprite = btnBg.sprite;
            bg.type = btnBg.type;
            bg.pixelsPerUnitMultiplier = 1.6f;
            bg.color = new Color(0.95f, 0.96f, 0.97f, 0.96f);
            bg.raycastTarget = false;
            var tge = new GameObject("Txt", typeof(RectTransform));
            tge.transform.SetParent(badge, false);
            var tt = (RectTransform)tge.transform;
            tt.anchorMin = Vector2.zero; tt.anchorMax = Vector2.one;
            tt.offsetMin = Vector2.zero; tt.offsetMax = Vector2.zero;
            badgeText = tge.AddComponent<TextMeshProUGUI>();
            if (btnText != null) badgeText.font = btnText.font;
            badgeText.text = "18+";
            badgeText.fontStyle = FontStyles.Bold;
            badgeText.alignment = TextAlignmentOptions.Center;
            badgeText.color = new Color(0.07f, 0.08f, 0.09f, 1f);
            badgeText.characterSpacing = 0f;
            badgeText.raycastTarget = false;
            badgeText.textWrappingMode = TextWrappingModes.NoWrap;
            FitAgeBadge();
        }

        void FitAgeBadge()
        {
            if (badge == null || btnBg == null) return;
            // The height comes from sizeDelta.y, which is the real height only when the anchors do
            // not stretch vertically.
            float h = ((RectTransform)btnBg.transform).sizeDelta.y;
            // Update calls this every frame, so it recomputes only when the height has changed by
            // 0.5 or more.
            if (Mathf.Abs(h - badgeForH) < 0.5f) return;
            badgeForH = h;
            float ph = Mathf.Round(h * AgeBadgeH);                 // wysokość plakietki: proporcjonalna do przycisku
            badge.sizeDelta = new Vector2(Mathf.Round(ph * 1.9f), ph);
            // Offset inwards by 7% of the height; for h = 60 that is 4 px left and 4 px down from
            // the corner.
            badge.anchoredPosition = new Vector2(-Mathf.Round(h * 0.07f), -Mathf.Round(h * 0.07f)); // nad prawym rogiem
            if (badgeText != null) badgeText.fontSize = Mathf.Round(ph * 0.66f);
        }
        void RefreshValueText()
        {
            if (valueText != null)
                valueText.text = vol <= 0.001f ? "WYŁ." : Mathf.RoundToInt(vol * 100f) + "%";
        }

        void RefreshButton()
        {
            // Only colours change here; Awake sets the label text once.
            if (btnText != null) btnText.color = on ? OnColor : OffColor;
            if (btnBg != null)
            {
                // ON: niebieskie tło | OFF: granatowe tło HUD
                btnBg.color = on ? new Color(HudSkin.Blue.r, HudSkin.Blue.g, HudSkin.Blue.b, 0.92f)
                                 : new Color(HudSkin.NavyLight.r, HudSkin.NavyLight.g, HudSkin.NavyLight.b, 0.92f);
            }
        }

        // ------------------------------------------------------------- playlista
        void Rescan()
        {
            // Both lists are rebuilt from scratch on every scan.
            files.Clear();
            try
            {
                if (Directory.Exists(RadioDir))
                    foreach (var f in Directory.GetFiles(RadioDir))
                    {
                        string ext = Path.GetExtension(f).ToLowerInvariant();
                        // Only these three extensions count, compared case-insensitively after
                        // ToLowerInvariant.
                        if (ext != ".mp3" && ext != ".wav" && ext != ".ogg") continue;
                        string name = Path.GetFileNameWithoutExtension(f);
                        bool jakWbudowany = false;
                        for (int i = 0; i < builtIn.Length && !jakWbudowany; i++)
                            if (builtIn[i] != null && string.Equals(builtIn[i].name, name, StringComparison.OrdinalIgnoreCase))
                                jakWbudowany = true;
                        // A built-in clip wins a name clash: a file with the same name as a
                        // built-in clip is left out.
                        if (!jakWbudowany) files.Add(f);
                    }
            }
            catch (Exception ex) { Debug.LogWarning("[radio] skan folderu: " + ex.Message); }
            // The paths all share one folder, so sorting full paths orders them by file name.
            files.Sort(StringComparer.OrdinalIgnoreCase);

            // serwer - po wbudowanych i po folderze; utwór o tytule wbudowanego lub pliku z folderu jest pomijany
            serwer.Clear();
            if (serwerOstatnie != null)
                foreach (var o in serwerOstatnie)
                {
                    bool miejscowy = false;
                    for (int i = 0; i < builtIn.Length && !miejscowy; i++)
                        if (builtIn[i] != null && string.Equals(builtIn[i].name, o.tytul, StringComparison.OrdinalIgnoreCase)) miejscowy = true;
                    foreach (var f in files)
                        if (!miejscowy && string.Equals(Path.GetFileNameWithoutExtension(f), o.tytul, StringComparison.OrdinalIgnoreCase)) miejscowy = true;
                    // Local tracks win over a server song with the same title, and a server song
                    // whose file is not on disk yet waits for a later OnSerwer.
                    if (!miejscowy && File.Exists(o.sciezka)) serwer.Add(o);         // tylko już pobrane pliki
                }

            // Indices may have shifted, so the queue is rebuilt; a clip that is already playing
            // carries on.
            Reshuffle();
            Debug.Log(string.Format("[radio] playlista: {0} wbudowanych + {1} z folderu {2} + {3} z serwera; do grania {4} (BEZ 18+ {5})",
                builtIn.Length, files.Count, RadioDir, serwer.Count, order.Count, bez18 ? "WŁ." : "WYŁ."));
        }

        void Reshuffle()
        {
            order.Clear();
            // Tracks are filtered first, so a track the filter refuses never enters the queue.
            for (int i = 0; i < TrackCount; i++)
                if (Dozwolony(i)) order.Add(i);
            // Each position i swaps with a random j in 0..i; for [0,1,2], i = 2 picks from three
            // slots, then i = 1 from two.
            for (int i = order.Count - 1; i > 0; i--)                            // Fisher-Yates
            {
                int j = rng.Next(i + 1);
                (order[i], order[j]) = (order[j], order[i]);
            }
            // Reset to -1 so the next LoadNext increments to 0.
            orderPos = -1;
        }

        public void UiToggle()
        {
            on = !on;
            PlayerPrefs.SetInt(KeyOn, on ? 1 : 0);
            PlayerPrefs.Save();
            if (on)
            {
                // Rescanning on switch-on picks up files added to the folder while the radio was
                // off.
                Rescan();
                failStreak = 0;              // ponowiona próba po ręcznym włączeniu
                StartSync();                 // serwer przyniesie co trzeba
                // Messages in priority order: no tracks at all, no track the filter allows, then
                // the hint on mobile.
                if (TrackCount == 0)
                {
                    ShowInfo("MUZYKA: POBIERAM PIOSENKI...");
                    Debug.Log("[radio] brak utworów w pamięci gry: czekam na pobranie z serwera");
                }
                else if (order.Count == 0)   // są utwory, ale przy BEZ 18+ żaden nie jest dozwolony
                {
                    ShowInfo("MUZYKA: BRAK PIOSENEK BEZ 18+ · OPCJE");
                }
                else if (Application.isMobilePlatform)
                {
                    ShowInfo(SpotifyInfo);       // na mobile nie ma najechania - podpowiedź jako komunikat
                }
            }
            else StopClip();
            RefreshButton();
        }

        void StopClip()
        {
            // Stops, detaches and destroys only a clip created by a download; a built-in clip is
            // an asset and is left alone.
            if (source == null) return;
            source.Stop();
            var old = source.clip;
            source.clip = null;
            clipStarted = false;
            if (old != null && clipOwned) Destroy(old);
            clipOwned = false;
        }

        /// <summary>Komunikat na pasku info przez kilka sekund.</summary>
        void ShowInfo(string msg)
        {
            if (infoText == null) return;
            // Clearing infoHover means that leaving the button will not hide this message; the
            // timeout in Update hides it.
            infoHover = false;
            infoText.text = msg;
            infoText.gameObject.SetActive(true);
            infoUntil = Time.unscaledTime + HintSec;
        }

        /// <summary>Podpowiedź desktopowa (najechanie kursorem). Komunikat systemowy ją zastępuje - wtedy
        /// zjechanie kursorem nie chowa paska (infoHover = false). Na mobile wyłączone.</summary>
        public void Podpowiedz(bool pokaz)
        {
            if (infoText == null || Application.isMobilePlatform) return;
            if (pokaz)
            {
                infoText.text = SpotifyInfo;
                infoText.gameObject.SetActive(true);
                // MaxValue keeps the timeout in Update from hiding hover text; only
                // Podpowiedz(false) hides it.
                infoUntil = float.MaxValue;
                infoHover = true;
            }
            else if (infoHover)
            {
                infoHover = false;
                infoText.gameObject.SetActive(false);
            }
        }

        /// <summary>Czy radio ma odegranie: aktywny HUD jazdy, nie menu główne ani podgląd ludzika.</summary>
        bool InRideUi()
        {
            if (menu == null) return false;
            return menu.hudCanvas != null && menu.hudCanvas.activeInHierarchy;
        }

        /// <summary>Dopasowanie plakietki, chowanie komunikatu, wygaszanie głośności i przejście do kolejnego utworu.</summary>
        void Update()
        {
            if (badge != null) FitAgeBadge();
            // Unscaled time lets messages time out while the game is paused with timeScale 0.
            if (infoText != null && infoText.gameObject.activeSelf && Time.unscaledTime >= infoUntil) infoText.gameObject.SetActive(false);
            if (source == null) return;

            if (tloNatywne)
            {
                return;
            }

            // wskrzeszanie przy wejściu do jazdy / wygaszanie w menu głównym
            float target = on && InRideUi() ? 1f : 0f;
            // Fraction of the fade per frame: with fadeSec 0.8 at 60 fps, about 0.021, so 0 to 1
            // takes about 48 frames; 0.01 or less jumps at once.
            float step = fadeSec > 0.01f ? Time.unscaledDeltaTime / fadeSec : 1f;
            current = Mathf.MoveTowards(current, target, step);
            // With vol 0.6 and current 0.5 the source plays at 0.15.
            source.volume = vol * current * current;          // kwadrat: łagodniejsze wygaszanie

            // Pausing rather than stopping keeps the position, so returning to the ride resumes
            // the same track.
            if (!(on && current > 0.001f && vol > 0.001f))
            {
                if (source.isPlaying) source.Pause();
                return;
            }

            // `loading` keeps a second LoadNext from starting while one is waiting on a request.
            if (loading || order.Count == 0) return;
            if (source.clip == null)
            {
                // The clip is null at the first start, after StopClip, or after the filter stopped
                // a track.
                StartCoroutine(LoadNext());
                return;
            }
            if (!source.isPlaying)
            {
                // A clip past 0.05 s is treated as paused and resumed; otherwise clipStarted tells
                // a finished track from one that was set but never played.
                if (source.time > 0.05f) source.UnPause();               // po odmutowaniu: dalej, nie od zera
                else if (clipStarted)
                {
                    StopClip();
                    StartCoroutine(LoadNext());                          // dalej: następny utwór
                }
                else source.Play();                                      // klip ustawiony, jeszcze nie grał
            }
        }

        IEnumerator LoadNext()
        {
            loading = true;
            // When the queue is used up it is reshuffled, and the new queue may begin with the
            // track just played.
            orderPos++;
            if (orderPos >= order.Count)
            {
                Reshuffle();
                orderPos = 0;
            }
            // The filter can leave the queue empty even when tracks exist.
            if (TrackCount == 0 || order.Count == 0) { loading = false; yield break; }
            int idx = order[orderPos];
            // The index can be stale if the lists shrank after the queue was built; after the
            // reshuffle, the next frame tries again.
            if (idx >= TrackCount) { loading = false; Reshuffle(); yield break; }
            if (idx < builtIn.Length)
            {
                var clip = builtIn[idx];                          // wbudowany klip: bez I/O, bez dekodowania
                // With a null clip loading is cleared; source.clip stays null, so the next frame
                // advances to the following entry.
                if (clip == null) { loading = false; yield break; }
                failStreak = 0;
                StopClip();
                source.clip = clip;
                clipOwned = false;
                source.time = 0f;
                source.Play();
                clipStarted = true;
                // Built-in clips always start from zero, so any offset from the background is
                // dropped.
                startOd = -1f;
                Debug.Log(string.Format("[radio] gra (wbudowany): {0} ({1:F0} s, {2}/{3})",
                    clip.name, clip.length, orderPos + 1, order.Count));
                loading = false;
                yield break;
            }
            // Indices past built-in clips plus folder files belong to the server list.
            bool zSerwera = idx >= builtIn.Length + files.Count;
            string path, title;
            if (zSerwera)
            {
                var s = serwer[idx - builtIn.Length - files.Count];   // piosenka z serwera: własny opis i tytuł
                path = s.sciezka;
                title = s.tytul;
            }
            else
            {
                path = files[idx - builtIn.Length];                      // z folderu Muzyka
                title = Path.GetFileNameWithoutExtension(path);
            }
            // The extension picks the decoder: .wav and .ogg map to their own types, and any other
            // extension is decoded as MPEG.
            var type = AudioType.MPEG;
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".wav") type = AudioType.WAV;
            else if (ext == ".ogg") type = AudioType.OGGVORBIS;
            // The local path becomes an escaped file URI; the using block disposes the request
            // once the clip is taken.
            using (var download = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, type))
            {
                // piosenki z serwera strumieniowo, nie cały plik naraz do pamięci
                if (zSerwera)
                {
                    if (download.downloadHandler is DownloadHandlerAudioClip dhc) dhc.streamAudio = true;
                }
                // While this waits, `loading` stays true, so Update starts no other load.
                yield return download.SendWebRequest();

                if (download.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("[radio] nie zagram " + Path.GetFileName(path) + ": " + download.error);
                    loading = false;
                    startOd = -1f;
                    // The radio switches off after max(3, TrackCount) failures in a row: 5 tracks
                    // need 5 failures, 1 track needs 3; otherwise the next frame tries the next
                    // entry.
                    if (++failStreak >= Mathf.Max(3, TrackCount))
                    {
                        on = false;
                        PlayerPrefs.SetInt(KeyOn, 0);
                        RefreshButton();
                        ShowInfo("MUZYKA: NIE MOGĘ ODCZYTAĆ PLIKÓW");
                    }
                    yield break;
                }
                var clipD = DownloadHandlerAudioClip.GetContent(download);
                // A null clip is skipped without counting as a failure.
                if (clipD == null) { loading = false; startOd = -1f; yield break; }
                failStreak = 0;
                // Naming the clip after the title lets JestE18 match it against server titles when
                // the filter is switched on.
                clipD.name = title;
                // StopClip destroys the previous downloaded clip before this one is marked as
                // owned, so it will be destroyed on the next stop.
                StopClip();
                source.clip = clipD;
                clipOwned = true;
                source.time = 0f;
                source.Play();
                clipStarted = true;
                // The offset is used only if it is positive and at least 0.5 s before the end: 30
                // s in a 200 s clip seeks to 30, 199.8 is ignored; it is used once, then reset.
                if (startOd > 0f && startOd < clipD.length - 0.5f) { source.time = startOd; Debug.Log(string.Format("[radio] po powrocie z tła: {0} od {1:F1} s, jak grał telefon", clipD.name, startOd)); }
                startOd = -1f;
                Debug.Log(string.Format("[radio] gra: {0} ({1:F0} s, {2}/{3})",
                    clipD.name, clipD.length, orderPos + 1, order.Count));
            }
            loading = false;
        }

        /// <summary>
        /// on: radio switched on; vol: slider volume 0..1; current: fade level 0..1, squared in
        /// Update; loading: LoadNext is running.
        /// </summary>
        bool on;
        float vol;
        float current;
        bool loading;
        /// <summary>
        /// Stays null until the first sync callback, and then Rescan skips the server list.
        /// </summary>
        List<RadioZdalne.Gotowy> serwerOstatnie;   // piosenki z serwera: Rescan składa z nich listę
    }
}
