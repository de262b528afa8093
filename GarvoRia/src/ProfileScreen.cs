/*
 * Fills a profile panel from PlayerPrefs, RideLog and bridge messages: header details, stat tiles
 * that switch between cycling and running figures, level and XP progress, a scrolling
 * recent-activity list, paired devices and the avatar. OnEnable subscribes to the bridge and
 * RideLog.Changed, and builds the scroll list once by re-parenting the scene's activity rows. It
 * then lays out the card and calls Refresh, RefreshDevices and the LoadAvatar coroutine; OnDisable
 * removes the same handlers. Refresh ends in RefreshActivity, which grows a row pool from a hidden
 * template and binds per-row .FIT download buttons whose replies come back through OnFitRes.
 * LateUpdate repeats the card layout only when the panel size or the set of visible connector
 * tiles changes, and keeps the delete-account link aligned with the account text.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;

namespace GarvoRia
{
    public class ProfileScreen : MonoBehaviour
    {
        public BridgeClient    bridge;
        public MainMenuController menu;

        [Header("Nagłówek")]
        public RawImage  avatarImg;
        public TMP_Text  avatarInitials;   // fallback gdy brak avatara
        public TMP_Text  metaGender;
        public TMP_Text  metaCity;
        public TMP_Text  metaClub;
        public TMP_Text  metaPoints;
        public TMP_Text  metaLevel;

        [Header("Statystyki")]
        public TMP_Text  statFtp;
        public TMP_Text  statWeight;
        public TMP_Text  statHeight;
        public TMP_Text  statWkg;
        public GameObject editRow;   // rozwijane inline Waga/Wzrost

        [Header("Postępy")]
        public TMP_Text   levelText;     // „POZIOM 11"
        public TMP_Text   xpText;        // „340 / 1000 XP"
        public RectTransform xpFill;     // pasek wypełnienia
        /// <summary>
        /// Used only when xpFill has no Filled-type Image: the bar width becomes xpFillMax times
        /// the level fraction, e.g. 340 XP gives 0.34 × 700 = 238.
        /// </summary>
        public float      xpFillMax = 700f; // pełna szerokość paska
        public TMP_Text   badgesText;    // liczba zdobytych
        public TMP_Text   daysText;      // aktywne dni
        public TMP_Text   pointsText;    // punkty Ligi

        [Header("Ostatnia aktywność")]
        public GameObject[] actRows;     // wiersze ze sceny
        public TMP_Text[]   actTitle;
        public TMP_Text[]   actSub;
        public TMP_Text[]   actWhen;
        public GameObject   actEmpty;

        [Header("Twój sprzęt")]
        public TMP_Text devTrainerName, devTrainerSub;
        public Image    devTrainerStatus;
        public TMP_Text devHrName, devHrSub;
        public Image    devHrStatus;
        public TMP_Text devPilotName, devPilotSub;
        public Image    devPilotStatus;

        [Header("Nagłówek (s139)")]
        public TMP_Text subText;   // drugi wiersz pod nickiem


        /// <summary>
        /// These keys hold the last device names reported as connected, so the panel can show
        /// paired gear across sessions; only OnDevices writes them.
        /// </summary>
        const string KeyDevTrainer = "bramevel.dev.trainer";
        const string KeyDevHr      = "bramevel.dev.hr";
        const string KeyDevPilot   = "bramevel.dev.pilot";
        /// <summary>
        /// Status dot colours used by Row: lime when the current message reports the device
        /// connected, muted when it is only saved.
        /// </summary>
        static readonly Color StOn    = HudSkin.Lime;            // połączony
        static readonly Color StSaved = HudSkin.Muted;           // sparowany, ale nieaktywny
        static readonly Color TxtHi   = HudSkin.TextHi;
        static readonly Color TxtDim  = HudSkin.Muted;
        /// <summary>
        /// Each level is drawn as a fixed 1000 XP span; Refresh divides the XP already earned in
        /// the level by this for both the text and the bar.
        /// </summary>
        const float XpPerLevel = 1000f;
        const string ProfileApiUrl = "https://league-portal.example/wp-json/bramevel/v1/profile/";
        /// <summary>
        /// URL of the texture already on screen; LoadAvatar stops before downloading when the URL
        /// is unchanged.
        /// </summary>
        string loadedAvatarUrl;
        // Wysokość kroku i wiersza listy aktywności.
        const float RowStep = 76f, RowH = 64f;
        /// <summary>
        /// Insets of the scrolling viewport from the card edges, applied once in
        /// EnsureActivityScroll; with RowStep 76 and RowH 64 each row leaves a 12-unit gap below
        /// it.
        /// </summary>
        const float ActTop = 56f, ActBottom = 16f, ActSide = 24f;   // strefa przewijania w karcie
        // Pozycja karty liczona od góry panelu.
        const float CardX = 64f, CardY = -602f, CardBottomMargin = 24f;
        /// <summary>
        /// These stay null until EnsureActivityScroll finds the scene rows, and the layout and row
        /// methods return early while they are null.
        /// </summary>
        RectTransform actCard, actContent;
        ScrollRect actScroll;
        GameObject rowTemplate;
        /// <summary>
        /// Parallel per-slot lists: index i holds the row object and its title, subtitle and date
        /// texts. AdoptRow pads all four together so an index is valid in every list.
        /// </summary>
        readonly List<GameObject> rows = new List<GameObject>();
        readonly List<TMP_Text> titles = new List<TMP_Text>(), subs = new List<TMP_Text>(), whens = new List<TMP_Text>();
        GameObject gearCard;   // karta „Twój sprzęt" w scenie — schowana
        /// <summary>
        /// Together with lastConnMask this is the cache that lets LayoutActivityCard skip frames
        /// where nothing changed.
        /// </summary>
        Vector2 lastCanvas;

        // Konektory w kolumnie po prawej stronie karty aktywności.
        const float ConnGap = 32f; int lastConnMask = -1;   // które kafle są widoczne — przeliczam, gdy się zmieni

        /// <summary>
        /// Parallel per-row lists for the .FIT download: the button (created lazily), its label,
        /// and the ride id bound to it, which is empty while the button is hidden. EnsureFitArrays
        /// pads them to the row count.
        /// </summary>
        readonly List<Button>   fitBtn = new List<Button>();
        readonly List<TMP_Text> fitLbl = new List<TMP_Text>();
        readonly List<string>   fitRow = new List<string>();

        /// <summary>
        /// The scroll list must be built before LayoutActivityCard, because the layout works on
        /// actCard, which only EnsureActivityScroll assigns. OnDisable removes the same handlers,
        /// so toggling the panel does not stack subscriptions.
        /// </summary>
        void OnEnable()
        {
            // Searched only when the inspector left it empty; without a bridge the panel still
            // fills from PlayerPrefs but gets no profile, device or .FIT replies.
            if (bridge == null) bridge = FindFirstObjectByType<BridgeClient>();
            if (bridge != null) { bridge.OnWpProfile += OnProfile; bridge.OnDevices += OnDevices; bridge.OnWpFitRes += OnFitRes; }
            RideLog.Changed += Refresh;                           // karta aktywności odświeża się sama
            if (editRow != null) editRow.SetActive(false);       // edycja zwinięta na starcie
            EnsureActivityScroll();                              // przewijana lista budowana skryptem
            // force is true so the first layout runs even when the cached canvas size and
            // connector mask happen to match.
            LayoutActivityCard(true);
            Refresh();
            // A null message means no device counts as connected, so saved names show as saved
            // until the bridge reports otherwise.
            RefreshDevices(null);
            StartCoroutine(LoadAvatar());
        }
        void OnDisable()
        {
            RideLog.Changed -= Refresh;
            if (bridge != null) { bridge.OnWpProfile -= OnProfile; bridge.OnDevices -= OnDevices; bridge.OnWpFitRes -= OnFitRes; }
        }

        /// <summary>
        /// A profile update re-reads every field and retries the avatar; LoadAvatar exits early if
        /// the URL is the one already shown.
        /// </summary>
        void OnProfile(BridgeMsg m) { Refresh(); StartCoroutine(LoadAvatar()); }

        /// Rozwija/zwija edycję wagi, wzrostu i FTP (z menu bocznego).
        public void UiToggleEdit() { if (editRow != null) editRow.SetActive(!editRow.activeSelf); }

        // ─── Refresh ─────────────────────────────────────────────────
        public void Refresh()
        {
            // Refresh rewrites every field from the current PlayerPrefs and RideLog values, so it
            // can run any number of times; empty or zero values show as a dash.
            var gender   = PlayerPrefs.GetString("bramevel.gender", "");
            var clubName = PlayerPrefs.GetString("bramevel.club", "");
            var city     = PlayerPrefs.GetString("bramevel.city", "");
            // Only the codes "K" and "M" map to a label; any other stored value, including empty,
            // shows a dash.
            Set(metaGender, gender == "K" ? "Kobieta" : gender == "M" ? "Mężczyzna" : "—");
            Set(metaCity, Fallback(city));
            Set(metaClub, Fallback(clubName));
            // Wiersz pod nickiem: „klub · miasto", jedno z nich albo domyślny podpis.
            string bits = !string.IsNullOrEmpty(clubName) && !string.IsNullOrEmpty(city) ? clubName + " · " + city
                        : !string.IsNullOrEmpty(clubName) ? clubName
                        : !string.IsNullOrEmpty(city) ? city : "Zawodnik Ligi Triathlonu";
            Set(subText, bits);
            int pts  = PlayerPrefs.GetInt("bramevel.points", 0);
            // Polish culture with "N0" groups thousands with a space, e.g. 12345 becomes "12 345";
            // the same string also fills pointsText further down.
            string ptsStr = pts.ToString("N0", new CultureInfo("pl-PL"));
            Set(metaPoints, ptsStr);
            // Poziom i XP liczone osobno dla biegu i roweru.
            bool bieg = DyscyplinaGry.Bieganie;
            int lvl  = bieg ? RideLog.RunLevel        : RideLog.Level;
            float into = bieg ? RideLog.RunLevelXpInto : RideLog.LevelXpInto;
            Set(metaLevel, lvl.ToString());
            float weight = PlayerPrefs.GetFloat("bramevel.weightKg", 0f);
            float ftp    = PlayerPrefs.GetFloat("bramevel.ftp", 0f);
            float height = PlayerPrefs.GetFloat("bramevel.heightCm", 0f);
            // In run mode the FTP and W/kg tiles are reused for average pace and longest run, and
            // KartaStatystykBiegu relabels those tiles to match.
            if (bieg)
            {
                // Tempo = łączny czas / łączny dystans ukończonych biegów, najdłuższy bieg = maks. dystans.
                BiegZDziennika(out int tempo, out float maxKm);
                Set(statFtp,    tempo > 0 ? WorkoutMath.FmtPace(tempo) + " /KM" : "—");
                // The decimal point is swapped for a comma by hand, e.g. 12.34 km is shown as
                // "12,3 KM".
                Set(statWkg, maxKm > 0f ? maxKm.ToString("0.0").Replace('.', ',') + " KM" : "—");
            }
            else
            {
                Set(statFtp,    ftp    > 0f ? ftp.ToString("0")      + " W"    : "—");
                // W/kg needs both values above zero, e.g. 250 W over 70 kg gives 3.57, shown as
                // "3.6 W/KG".
                Set(statWkg,  weight > 0f && ftp > 0f ? (ftp / weight).ToString("0.0") + " W/KG" : "—");
            }
            // Weight and height are shown the same way in both modes.
            Set(statWeight, weight > 0f ? weight.ToString("0.#")  + " KG"   : "—");
            Set(statHeight, height > 0f ? height.ToString("0")    + " CM"   : "—");
            KartaStatystykBiegu(bieg);
            Set(levelText, "POZIOM " + lvl);
            Set(xpText,    Mathf.RoundToInt(into).ToString("N0", new CultureInfo("pl-PL")) + " / " + Mathf.RoundToInt(XpPerLevel) + " XP");
            if (xpFill != null)
            {
                // Clamp01 keeps the bar within its full width even if the XP value is negative or
                // above 1000.
                float frac = Mathf.Clamp01(into / XpPerLevel);
                var fillImg = xpFill.GetComponent<Image>();
                // A Filled image takes the fraction directly; otherwise the width scales, never
                // below 6 so a zero-XP bar still shows a sliver.
                if (fillImg != null && fillImg.type == Image.Type.Filled) fillImg.fillAmount = frac;
                else xpFill.sizeDelta = new Vector2(Mathf.Max(6f, xpFillMax * frac), xpFill.sizeDelta.y);
            }
            Set(badgesText, "0");
            Set(daysText,   RideLog.ActiveDays.ToString());
            Set(pointsText, ptsStr);

            string initials = "";
            // Initials are the first letters of up to two space-separated words; empty parts from
            // repeated spaces are skipped, e.g. "ab  cd ef" gives "AC", and no name gives "?".
            var nameParts = PlayerPrefs.GetString("bramevel.playerName", "").Split(' ');
            foreach (var p in nameParts) if (p.Length > 0 && initials.Length < 2) initials += char.ToUpperInvariant(p[0]);
            Set(avatarInitials, initials.Length > 0 ? initials : "?");

            // The activity list is rebuilt on every Refresh, which also runs on each
            // RideLog.Changed event.
            RefreshActivity();
        }

        /// Biegi z dziennika: średnie tempo = łączny czas / łączny dystans; maxKm = najdłuższy pojedynczy bieg.
        static void BiegZDziennika(out int tempo, out float maxKm)
        {
            // sk sums seconds and ss sums kilometres over the qualifying runs.
            float sk = 0f, ss = 0f; maxKm = 0f;
            foreach (var r in RideLog.Recent())
            {
                // Skips null entries, non-run entries, runs shorter than 0.1 km and runs without a
                // positive time, so none of them affects the pace or the maximum.
                if (r == null || r.sport != "run" || r.km < 0.1f || r.sec <= 0f) continue;
                sk += r.sec; ss += r.km;
                if (r.km > maxKm) maxKm = r.km;
            }
            // Pace in seconds per km, rounded; e.g. 1500 s over 5 km plus 3300 s over 10 km gives
            // 4800 / 15 = 320. It is 0 when no run qualifies, which Refresh shows as a dash.
            tempo = ss > 0.1f ? Mathf.RoundToInt(sk / ss) : 0;
        }

        /// Etykiety i ikony kafli statystyk w trybie biegu.
        void KartaStatystykBiegu(bool bieg)
        {
            // The tiles are children of statFtp's parent, found by the names L0, L3, Ico0, Ico3
            // and Note; the same calls run in both modes, with bieg passed through to BiegKafle.
            Transform karta = statFtp != null ? statFtp.transform.parent : null;
            if (karta == null) return;
            BiegKafle.Napis(karta, "L0", "ŚR. TEMPO", bieg);
            BiegKafle.Napis(karta, "L3", "NAJDŁUŻSZY BIEG", bieg);
            BiegKafle.IkonaObiektu(karta, "Ico0", "ico_gauge", bieg);
            BiegKafle.IkonaObiektu(karta, "Ico3", "ico_route", bieg);
            BiegKafle.Napis(karta, "Note", "Wagę ustawiasz w profilu na league-portal.example, tempo i najdłuższy bieg liczymy z ostatnich biegów", bieg);
        }

        void RefreshActivity()
        {
            // A no-op once the list exists; until then the rows, titles and subtitles lists are
            // empty and the loop below does nothing.
            EnsureActivityScroll();
            // Ligowe starty na górze listy, potem dziennik (najnowsze pierwsze).
            var rec = RideLog.Recent();
            // At most two league starts are shown, always at the top, before the ride log entries.
            var led = RideLog.LeagueStarts();
            int nLeague = Mathf.Min(led.Count, 2);
            if (nLeague > 0)
                rec.RemoveAll(r => r != null && led.GetRange(0, nLeague).Exists(e => e != null && !string.IsNullOrEmpty(e.label)
                    && (r.name == e.label || r.name == "Ukończony " + e.label)));   // ten sam start nie pojawia się dwa razy
            if (actEmpty != null)
            {
                // The empty notice appears only when there are neither log entries nor league
                // starts.
                actEmpty.SetActive(rec.Count == 0 && nLeague == 0);
                BiegKafle.Napis(actEmpty.transform, actEmpty.name, "Brak aktywności. Czas na pierwszy bieg!\nUkończone biegi pojawią się tutaj.", DyscyplinaGry.Bieganie);
            }
            // The row pool only grows: EnsureRows clones until there are n slots, and the loop
            // hides any slots beyond n.
            int n = nLeague + rec.Count;
            EnsureRows(n);

            for (int i = 0; i < rows.Count; i++)
            {
                bool on = i < n;
                if (rows[i] != null) rows[i].SetActive(on);     // nadmiarowe ukryte
                // A hidden slot also drops its .FIT binding, so a stale ride id cannot be
                // downloaded from it.
                if (!on) { SetFitButton(i, "", false); continue; }
                if (i < nLeague)
                {
                    var e = led[i];
                    // isTest equal to 1 marks the start as a test and appends "(test)" to the
                    // title.
                    Set(titles[i], "<color=#CEF714>BRAMEVEL</color>  " + e.label + (e.isTest == 1 ? " (test)" : ""));
                    Set(subs[i],    LeagueSub(e));
                    Set(whens[i],   RideLog.WhenLabel(e.date));
                    // League rows never get a download button.
                    SetFitButton(i, "", false);
                }
                else
                {
                    // Log entries follow the league rows, so the log index is the slot index minus
                    // nLeague.
                    var e = rec[i - nLeague];
                    int sec = Mathf.RoundToInt(e.sec);
                    // Seconds are dropped from the duration: 3725 s becomes "1h 02m", and 725 s
                    // becomes "12m".
                    string dur = sec >= 3600 ? $"{sec / 3600}h {sec % 3600 / 60:00}m" : $"{sec / 60}m";
                    bool bieg = e.sport == "run";
                    Set(titles[i], (bieg ? "<color=#CEF714>BIEG</color>  " : "")
                        + (string.IsNullOrEmpty(e.name) ? (bieg ? "Bieg" : "Free Ride") : e.name));
                    // Run rows show pace, or "tempo –" when it is unset; ride rows show average
                    // power instead.
                    Set(subs[i],   bieg
                        ? $"{e.km:0.0} km · {dur} · " + (e.pace > 0 ? WorkoutMath.FmtPace(e.pace) + " /km" : "tempo –")
                        : $"{e.km:0.0} km · {dur} · {e.avgW} W śr.");
                    Set(whens[i],  RideLog.WhenLabel(e.date));
                    SetFitButton(i, e.rideId, e.fit == 1 && !string.IsNullOrEmpty(e.rideId));   // pokaż TYLKO gdy backend potwierdził plik na koncie
                }
            }

            // Wysokość treści od liczby wierszy → dłuższa lista dostaje zakres przewijania.
            if (actContent != null) actContent.sizeDelta = new Vector2(actContent.sizeDelta.x, Mathf.Max(RowStep, n * RowStep));
            if (actScroll  != null) actScroll.verticalNormalizedPosition = 1f;   // zawsze od góry (najnowsze)
        }

        static bool PhoneRows => false;

        /// Buduje przewijaną listę w karcie aktywności i przenosi do niej wiersze ze sceny.
        void EnsureActivityScroll()
        {
            // Runs its body only once, because a non-null actContent marks the list as built; it
            // also returns when the scene has no activity rows.
            if (actContent != null || actRows == null || actRows.Length == 0 || actRows[0] == null) return;   // już gotowe / scena bez karty aktywności
            actCard = actRows[0].transform.parent as RectTransform;
            if (actCard == null) return;

            // RectMask2D clips rows to the viewport, and the transparent Image is a raycast target
            // so ScrollRect receives drags even over empty space.
            var go = new GameObject("ActScroll", typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
            var view = (RectTransform)go.transform;
            view.SetParent(actCard, false);
            // The viewport stretches over the card minus the insets, with its pivot on the top
            // edge.
            view.anchorMin = new Vector2(0f, 0f); view.anchorMax = new Vector2(1f, 1f); view.pivot = new Vector2(0.5f, 1f);
            view.offsetMin = new Vector2(ActSide, ActBottom); view.offsetMax = new Vector2(-ActSide, -ActTop);
            var mask = go.GetComponent<Image>(); mask.color = new Color(0, 0, 0, 0); mask.raycastTarget = true;

            var cont = new GameObject("ActContent", typeof(RectTransform));
            actContent = (RectTransform)cont.transform;
            actContent.SetParent(view, false);
            actContent.anchorMin = new Vector2(0f, 1f); actContent.anchorMax = new Vector2(1f, 1f); actContent.pivot = new Vector2(0.5f, 1f);
            // The content is anchored to the viewport top with an initial height of one RowStep;
            // RefreshActivity later sets the height from the row count.
            actContent.offsetMin = new Vector2(0, -RowStep); actContent.offsetMax = Vector2.zero;

            actScroll = go.GetComponent<ScrollRect>();
            actScroll.viewport = view; actScroll.content = actContent;
            actScroll.horizontal = false; actScroll.vertical = true;
            // Clamped movement stops the list at both ends, so it cannot be dragged past the first
            // or last row.
            actScroll.movementType = ScrollRect.MovementType.Clamped;
            actScroll.inertia = true; actScroll.scrollSensitivity = 40f;

            // The template is cloned before AdoptRow moves the scene rows, so it keeps the
            // original row children; it stays inactive and is never shown itself.
            rowTemplate = Instantiate(actRows[0], actContent, false);   // klon = szablon kolejnych wierszy
            rowTemplate.name = "RowTemplate";
            rowTemplate.SetActive(false);

            // The text arrays may be shorter than actRows; missing entries are passed as null and
            // AdoptRow then finds them by child name.
            for (int i = 0; i < actRows.Length; i++)
                if (actRows[i] != null) AdoptRow(actRows[i], i, i < actTitle.Length ? actTitle[i] : null, i < actSub.Length ? actSub[i] : null, i < actWhen.Length ? actWhen[i] : null);

            var emptyRt = actEmpty != null ? actEmpty.transform as RectTransform : null;
            if (emptyRt != null) emptyRt.SetAsLastSibling();   // informacja o pustej liście na wierzchu

            // Karta „Twój sprzęt" ze sceny zostaje schowana.
            var gearTr = actCard.parent != null ? actCard.parent.Find("CardGear") : null;
            // Gdy nie jest rodzeństwem karty, szukam jej w całym profilu.
            if (gearTr == null)
            {
                // The search covers every descendant of the profile, inactive ones included,
                // because of the true argument.
                var profil = actCard.GetComponentInParent<ProfileScreen>();
                var korzen = profil != null ? profil.transform : null;
                if (korzen != null)
                    foreach (var tr in korzen.GetComponentsInChildren<Transform>(true))
                        if (tr.name == "CardGear") { gearTr = tr; break; }
            }
            // The gear card is hidden here, and LayoutActivityCard hides it again if anything
            // re-activates it.
            gearCard = gearTr != null ? gearTr.gameObject : null;
            if (gearCard != null)
                gearCard.SetActive(false);
            else
                Debug.LogWarning("[profil] nie znalazłem CardGear — karta TWÓJ SPRZĘT zostaje");

            // Both connector tiles are placed relative to the activity card, with the gear card's
            // rect passed in when it was found and null otherwise.
            IntervalsIcuTile.Ensure(actCard, gearCard != null ? gearCard.transform as RectTransform : null, bridge);
            StravaTile.Ensure(actCard, gearCard != null ? gearCard.transform as RectTransform : null, bridge);
        }

        /// Wiersz przeniesiony do wspólnej listy: kotwice od góry, slot i-ty o wysokości RowH.
        void AdoptRow(GameObject row, int i, TMP_Text t, TMP_Text sb, TMP_Text w)
        {
            // Slot i spans from -i*RowStep down to -i*RowStep - RowH below the content top, e.g.
            // slot 2 spans -152 to -216.
            var rt = (RectTransform)row.transform;
            rt.SetParent(actContent, false);
            rt.anchorMin = new Vector2(0f, 1f); rt.anchorMax = new Vector2(1f, 1f); rt.pivot = new Vector2(0f, 1f);
            rt.offsetMin = new Vector2(0, -i * RowStep - RowH); rt.offsetMax = new Vector2(0, -i * RowStep);
            var div = rt.Find("Div") as RectTransform;   // kreska od krawędzi do krawędzi listy
            // The divider is stretched across the row width while keeping its own vertical
            // offsets.
            if (div != null) { div.anchorMin = new Vector2(0f, 0f); div.anchorMax = new Vector2(1f, 0f); div.pivot = new Vector2(0f, 0f); div.offsetMin = new Vector2(0, div.offsetMin.y); div.offsetMax = new Vector2(0, div.offsetMax.y); }
            // Teksty wiersza: T = tytuł, S = opis, W = data.
            if (t  == null) t  = rt.Find("T") != null ? rt.Find("T").GetComponent<TMP_Text>() : null;
            if (sb == null) sb = rt.Find("S") != null ? rt.Find("S").GetComponent<TMP_Text>() : null;
            if (w  == null) w  = rt.Find("W") != null ? rt.Find("W").GetComponent<TMP_Text>() : null;
            // Pads all four lists with nulls so index i is valid in each of them, even when slots
            // are filled out of order.
            while (rows.Count <= i) { rows.Add(null); titles.Add(null); subs.Add(null); whens.Add(null); }
            rows[i] = row;
            titles[i] = t;
            subs[i]  = sb;
            whens[i] = w;
        }

        /// Brakujące wiersze dorabia klonami szablonu.
        void EnsureRows(int n)
        {
            // Before the list is built there is no template, so nothing is created and
            // RefreshActivity shows no rows.
            if (actContent == null || rowTemplate == null) return;
            // Starts at the current count, so existing rows keep their objects; clones are
            // activated, and their Div re-enabled, because the template is inactive.
            for (int i = rows.Count; i < n; i++)
            {
                var go = Instantiate(rowTemplate, actContent, false);
                go.name = "Row" + i;
                go.SetActive(true);
                var div = go.transform.Find("Div");
                if (div != null) div.gameObject.SetActive(true);
                AdoptRow(go, i, null, null, null);
            }
        }

        /// Przelicza kartę aktywności na żądanie.
        public void RelayoutCards() { LayoutActivityCard(true); }

        const float FitBtnW = 132f; const float FitBtnH = 30f;   // «POBIERZ .FIT» — w prawej części wiersza
        const float WhenBaseX = -4f;               // pozycja daty bez przycisku
        /// <summary>
        /// The row's button calls this with its own index; it returns when no ride is bound or no
        /// bridge exists, and the label shows "POBIERAM…" until OnFitRes replaces it.
        /// </summary>
        public void UiDownloadFit(int i)
        {
            if (i >= fitRow.Count || string.IsNullOrEmpty(fitRow[i]) || bridge == null) return;
            if (fitLbl[i] != null) fitLbl[i].text = "POBIERAM…";
            Debug.Log("[fit] profil: pobieranie z konta ride_id=" + fitRow[i]);
            bridge.SendWpFitGet(fitRow[i]);
        }

        /// Odpowiedź przypisuję do wierszy po ride_id.
        void OnFitRes(BridgeMsg m)
        {
            // Replies are matched by ride id; rows with an empty id are skipped, so a reply
            // without an id updates nothing.
            if (m == null) return;
            for (int i = 0; i < fitRow.Count; i++)
            {
                if (string.IsNullOrEmpty(fitRow[i]) || fitRow[i] != (m.rideId ?? "") || fitLbl[i] == null) continue;
                string r = m.reason ?? "";
                // Label choice: success shows saved; "not_logged" or "auth" asks the user to log
                // in; "no_fit" reports no file; any other reason shows a generic download error.
                fitLbl[i].text = m.ok ? "ZAPISANO ✓"
                               : r == "not_logged" || r == "auth" ? "ZALOGUJ SIĘ"
                               : r == "no_fit"                    ? "BRAK PLIKU"
                               : "BŁĄD POBIERANIA";
                // On success the date cell shows the reply's location text; on failure it shows
                // the error, cut to 60 characters.
                if (m.ok && !string.IsNullOrEmpty(m.@where) && i < whens.Count) Set(whens[i], m.@where);
                if (!m.ok && !string.IsNullOrEmpty(m.error) && i < whens.Count) Set(whens[i], m.error.Length > 60 ? m.error.Substring(0, 60) : m.error);
                // One shared timer: each new reply restarts the 6-second countdown for every row.
                if (fitResetCo != null) StopCoroutine(fitResetCo);
                fitResetCo = StartCoroutine(CoFitReset(6f));
            }
        }
        Coroutine fitResetCo;
        /// <summary>
        /// The realtime wait is unaffected by Time.timeScale. RefreshActivity then restores the
        /// dates, and the labels are reset explicitly because SetFitButton keeps a label when the
        /// ride id is unchanged.
        /// </summary>
        IEnumerator CoFitReset(float sec)
        {
            yield return new WaitForSecondsRealtime(sec);
            fitResetCo = null;
            RefreshActivity();
            foreach (var l in fitLbl) if (l != null) l.text = "POBIERZ .FIT";   // data wraca przez RefreshActivity
        }

        /// <summary>
        /// Joins only the parts that are present with " · ", e.g. place 3 of 20 and 15 points give
        /// "3. z 20 · 15 pkt" with the points coloured; with no parts the result is empty.
        /// </summary>
        static string LeagueSub(StatsEvent e)
        {
            var s = new List<string>();
            if (!string.IsNullOrEmpty(e.bike)) s.Add("rower " + e.bike);
            if (e.place > 0) s.Add(e.place + ". z " + e.riders);
            if (e.points > 0) s.Add("<color=#CEF714>" + e.points + " pkt</color>");
            if (e.review == "pending") s.Add("rower sprawdzany");
            return string.Join(" · ", s);
        }

        /// <summary>
        /// Pads the fit lists with nulls and empty ids to the row count; they are never trimmed.
        /// </summary>
        void EnsureFitArrays()
        {
            while (fitBtn.Count < rows.Count) { fitBtn.Add(null); fitLbl.Add(null); fitRow.Add(""); }
        }

        /// <summary>
        /// The button is created on its first show only; hiding it just deactivates the object so
        /// it can be reused.
        /// </summary>
        void SetFitButton(int i, string rideId, bool show)
        {
            EnsureFitArrays();
            if (i >= rows.Count || rows[i] == null) return;
            if (show && fitBtn[i] == null)
            {
                int idx = i;
                var b = EventUi.Button(rows[i].transform, "BtnFit", "POBIERZ .FIT", EventUi.BtnStyle.Ghost, () => UiDownloadFit(idx), out var l, 13f, 12f);
                var fr = (RectTransform)b.transform;
                // The button sits at the right middle of the row, at the same x the date uses when
                // no button is shown.
                fr.anchorMin = fr.anchorMax = new Vector2(1f, 0.5f); fr.pivot = new Vector2(1f, 0.5f);
                fr.anchoredPosition = new Vector2(WhenBaseX, 0f); fr.sizeDelta = new Vector2(FitBtnW, FitBtnH);
                fitBtn[i] = b; fitLbl[i] = l;
            }
            if (fitBtn[i] != null) fitBtn[i].gameObject.SetActive(show);
            // The label resets only when the row is bound to a different ride, so "POBIERAM…" or a
            // result survives refreshes of the same ride.
            if (show && fitLbl[i] != null && fitRow[i] != rideId) fitLbl[i].text = "POBIERZ .FIT";
            fitRow[i] = show ? (rideId ?? "") : "";
            if (i < whens.Count && whens[i] != null && !PhoneRows)   // data odsuwa się w lewo, gdy widać przycisk
            {
                var wp = whens[i].rectTransform.anchoredPosition;
                // When the button shows, the date moves left by the button width plus 16, i.e. to
                // -148.
                whens[i].rectTransform.anchoredPosition = new Vector2(show ? -(FitBtnW + 16f) : WhenBaseX, wp.y);
            }
        }

        void LayoutActivityCard(bool force)
        {
            // The panel size comes from the card's parent when it is wider than 100; otherwise the
            // root canvas rect is used, and layout stops if there is no canvas.
            if (actCard == null) return;
            // Rozmiar panelu = rect rodzica karty; gdy brak, rozmiar głównego Canvasu.
            Vector2 canvas;
            if (actCard.parent is RectTransform parentRt && parentRt.rect.width > 100f)
                canvas = parentRt.rect.size;
            else
                canvas = Vector2.zero;
            if (canvas == Vector2.zero)
            {
                var rootCanvas = GetComponentInParent<Canvas>();
                if (rootCanvas == null) return;
                canvas = ((RectTransform)rootCanvas.rootCanvas.transform).rect.size;
            }
            bool haveCard = IntervalsIcuTile.CardVisible, haveStrava = StravaTile.CardVisible;
            // Bit 1 marks the intervals tile as visible and bit 2 the Strava tile; lastConnMask
            // starts at -1, so any first mask differs from it.
            int connMask = (haveCard ? 1 : 0) | (haveStrava ? 2 : 0);       // które kafle widoczne
            bool dwaroczniki = connMask != 0;
            // Outside a forced call, the layout reruns only when the panel size or the tile mask
            // changed since the last run.
            if (!force && canvas == lastCanvas && connMask == lastConnMask) return;   // bez zmian — nic nie przeliczam
            lastCanvas = canvas;
            lastConnMask = connMask;

            // Karta zakotwiczona od góry panelu.
            actCard.anchorMin = actCard.anchorMax = new Vector2(0f, 1f); actCard.pivot = new Vector2(0f, 1f);
            // The card's top-left corner is fixed at (64, -602) from the panel's top-left.
            actCard.anchoredPosition = new Vector2(CardX, CardY);

            // The connector column is 28% of the width, clamped to 360–520; e.g. a 1920 panel
            // gives 537.6, clamped to 520, so the card is 1920 - 128 - 552 = 1240 wide.
            float collW = dwaroczniki ? Mathf.Clamp(canvas.x * 0.28f, 360f, 520f) : 0f;   // szerokość kolumny konektorów
            // The card fills the height below its top offset minus the bottom margin, e.g. 1080 -
            // 602 - 24 = 454.
            float h = canvas.y + CardY - CardBottomMargin;
            actCard.sizeDelta = new Vector2(canvas.x - 2f * CardX - (dwaroczniki ? collW + ConnGap : 0f), h);

            // Konektory po prawej, jeden pod drugim.
            if (dwaroczniki)
            {
                float tx = canvas.x - CardX - collW;
                float ty = CardY;
                // With both tiles visible each gets half the card height minus the gap, kept
                // within 144–212; e.g. floor((454 - 32) / 2) = 211. A single tile gets 212.
                float ch = (haveCard && haveStrava) ? Mathf.Max(144f, Mathf.Min(212f, Mathf.Floor((h - ConnGap) * 0.5f))) : 212f;   // dwa konektory mieszczą się w wysokości karty
                // The second tile is placed below the first, one tile height plus the gap lower.
                if (haveCard) { PlaceConnCard(IntervalsIcuTile.Card, tx, ty, collW, ch); ty -= ch + ConnGap; }
                if (haveStrava) PlaceConnCard(StravaTile.Card, tx, ty, collW, ch);
            }
            // The gear card is hidden on every layout pass that reaches this line, in case
            // something re-activated it.
            if (gearCard != null && gearCard.activeSelf) gearCard.SetActive(false);
        }

        /// Ustawia kartę konektora od lewego-górnego rogu.
        static void PlaceConnCard(RectTransform c, float x, float y, float w, float h)
        {
            if (c == null) return;
            c.anchorMin = c.anchorMax = new Vector2(0f, 1f); c.pivot = new Vector2(0f, 1f);
            c.anchoredPosition = new Vector2(x, y);
            c.sizeDelta = new Vector2(w, h);
        }

        void LateUpdate()
        {
            LayoutActivityCard(false);   // przelicza tylko gdy wykryje zmianę rozmiaru panelu
            SyncDeleteAccountLink();
        }

        // ─── Usunięcie konta — link pod tekstem konta ──────────
        /// Link idzie za wyrównaniem poziomym tekstu konta (lewo/prawo).
        void SyncDeleteAccountLink()
        {
            // The menu is looked up every frame until one is found; without the link or the
            // account text nothing moves.
            if (menu == null) menu = FindFirstObjectByType<MainMenuController>();
            var link = menu != null ? menu.DeleteAccountLink : null;
            var acc  = menu != null ? menu.profileAccountText : null;
            if (link == null || acc == null) return;

            // Only the low byte of the TMP alignment, its horizontal part, is compared, so any
            // vertical setting combined with Right still counts as right.
            bool right = (HorizontalAlignmentOptions)((int)acc.alignment & 0xFF) == HorizontalAlignmentOptions.Right;
            float ax = right ? 1f : 0f;
            var rt = link.rectTransform;
            // Returns when the anchor and pivot already match, so the rect is not rewritten every
            // frame.
            if (rt.anchorMin.x == ax && rt.pivot.x == ax) return;   // bez zmian

            // The link hangs 2 units below its parent's bottom edge, on the same side as the
            // account text.
            rt.anchorMin = rt.anchorMax = new Vector2(ax, 0f);
            rt.pivot = new Vector2(ax, 1f);
            rt.anchoredPosition = new Vector2(0f, -2f);
            link.alignment = right ? TextAlignmentOptions.BottomRight : TextAlignmentOptions.BottomLeft;
        }

        // ─── Twój sprzęt ─────────────────────────────────────────────
        void OnDevices(BridgeMsg m)
        {
            // Only names reported together with a "connected" status are saved; other reports
            // leave the last saved name unchanged.
            if (m.trainerStatus == "connected" && !string.IsNullOrEmpty(m.trainerName)) PlayerPrefs.SetString(KeyDevTrainer, m.trainerName);
            if (m.hrStatus == "connected" && !string.IsNullOrEmpty(m.hrName)) PlayerPrefs.SetString(KeyDevHr, m.hrName);
            if (m.controllerStatus == "connected" && !string.IsNullOrEmpty(m.controllerName)) PlayerPrefs.SetString(KeyDevPilot, m.controllerName);
            RefreshDevices(m);
        }

        void RefreshDevices(BridgeMsg m)
        {
            // Connected status comes only from the current message; stored names alone show as
            // saved.
            Row(devTrainerName, devTrainerSub, devTrainerStatus, PlayerPrefs.GetString(KeyDevTrainer, ""), "Trenażer",     m != null && m.trainerStatus == "connected");
            Row(devHrName,      devHrSub,      devHrStatus,      PlayerPrefs.GetString(KeyDevHr, ""),      "Pulsometr",    m != null && m.hrStatus == "connected");
            Row(devPilotName,   devPilotSub,   devPilotStatus,   PlayerPrefs.GetString(KeyDevPilot, ""),   "Pilot biegów", m != null && m.controllerStatus == "connected");
        }

        static void Row(TMP_Text name, TMP_Text sub, Image status, string saved, string kind, bool connected)
        {
            // An unpaired device shows a dimmed pairing prompt; the status dot appears when the
            // device is saved or connected, lime only when connected.
            bool has = !string.IsNullOrEmpty(saved);
            if (name != null)
            {
                name.text  = has ? saved : "nie sparowano · <color=#CEF714>SPARUJ</color>";
                name.color = has ? TxtHi : TxtDim;
            }
            if (sub != null) sub.text = kind + (connected ? " · połączony" : has ? " · zapisany" : "");
            if (status != null)
            {
                status.enabled = has | connected;
                status.color   = connected ? StOn : StSaved;
            }
        }

        public void UiGoSensors()
        {
            // Without a menu nothing happens; otherwise it calls the menu's profile toggle and
            // then its sensors toggle, in that order.
            if (menu == null) return;
            menu.UiToggleProfile();
            menu.UiToggleSensors();
        }

        // ─── Avatar ──────────────────────────────────────────────────
        [System.Serializable]
        class PublicProfile
        {
            /// <summary>
            /// JsonUtility fills fields by name, so this field must match the "avatar_url" key of
            /// the profile response.
            /// </summary>
            public string avatar_url;
        }

        /// Avatar: najpierw kopia lokalna, potem adres z profilu publicznego i pobranie obrazka.
        IEnumerator LoadAvatar()
        {
            // Order: the local cached file, then a stored URL or one fetched from the public
            // profile, then the image download, which also refreshes the cache file.
            if (avatarImg == null) yield break;
            string cachePath = Path.Combine(BramevelPlatforma.Dane, "bramevel_avatar.png");
            // The cache is read only while no texture is set, so a later call cannot replace a
            // downloaded avatar with the older cached file.
            if (avatarImg.texture == null && File.Exists(cachePath))
            {
                var cached = new Texture2D(2, 2);
                if (cached.LoadImage(File.ReadAllBytes(cachePath))) SetAvatar(cached);
            }
            string url = PlayerPrefs.GetString("bramevel.avatarUrl", "");
            int userId = PlayerPrefs.GetInt("bramevel.userId", 0);
            // The profile request runs only when no URL is stored and a positive user id exists; a
            // found URL is saved, so later calls skip this request.
            if (string.IsNullOrEmpty(url) && userId > 0)
            {
                using (var req = UnityWebRequest.Get(ProfileApiUrl + userId))
                {
                    req.timeout = 10;
                    yield return req.SendWebRequest();
                    if (req.result == UnityWebRequest.Result.Success)
                    {
                        var prof = JsonUtility.FromJson<PublicProfile>(req.downloadHandler.text);
                        if (prof != null && !string.IsNullOrEmpty(prof.avatar_url))
                        {
                            url = prof.avatar_url;
                            PlayerPrefs.SetString("bramevel.avatarUrl", url);
                            PlayerPrefs.Save();
                        }
                    }
                }
            }
            // Stops when there is no URL or it is the one already shown.
            if (string.IsNullOrEmpty(url) || url == loadedAvatarUrl) yield break;
            using (var req = UnityWebRequestTexture.GetTexture(url))
            {
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success) yield break;
                // The URL is recorded only after a successful download, so a failed download is
                // tried again on the next call.
                loadedAvatarUrl = url;
                var tex = DownloadHandlerTexture.GetContent(req);
                SetAvatar(tex);
                // A failing cache write is caught, so the coroutine ends with the downloaded
                // avatar still shown.
                try { File.WriteAllBytes(cachePath, tex.EncodeToPNG()); }
                catch (System.Exception) { }
            }
        }

        /// Kwadratowy wycinek ze środka obrazka.
        void SetAvatar(Texture2D t)
        {
            // Crops the centre square through uvRect: an 800×600 image gives h/w = 0.75 and
            // Rect(0.125, 0, 0.75, 1); taller images crop vertically in the same way.
            avatarImg.texture = t;
            avatarImg.color = Color.white;
            float w = t.width, h = t.height;
            avatarImg.uvRect = w > h ? new Rect((1f - h / w) * 0.5f, 0f, h / w, 1f)
                                     : new Rect(0f, (1f - w / h) * 0.5f, 1f, w / h);
            var mat = avatarImg.material;
            // A material with a _UvRect property gets the same crop rectangle as a vector.
            if (mat != null && mat.HasProperty("_UvRect"))
                mat.SetVector("_UvRect", new Vector4(avatarImg.uvRect.x, avatarImg.uvRect.y, avatarImg.uvRect.width, avatarImg.uvRect.height));
            // Once an image is set, the initials fallback is hidden.
            if (avatarInitials != null) avatarInitials.gameObject.SetActive(false);
        }

        static string Fallback(string s) => !string.IsNullOrEmpty(s) ? s : "—";

        /// <summary>
        /// Unassigned text fields are skipped, so the panel works with any subset of the inspector
        /// references.
        /// </summary>
        static void Set(TMP_Text t, string s) { if (t != null) t.text = s; }
    }
}
