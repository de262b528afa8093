/*
 * Fills the menu's bottom bar with connection status, the latest logged activity and weather for
 * the selected route. OnEnable subscribes to bridge, RideLog and DyscyplinaGry events, refreshes
 * the texts, and starts a coroutine that polls the world server over HTTP. OnDisable stops that
 * coroutine and unsubscribes. Update watches the selected route and asks the bridge for weather at
 * a fixed interval. The reply arrives later in OnWeather. RefreshOnline merges three sources: the
 * bridge link, the bridge's world status and the HTTP poll result.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;

namespace GarvoRia
{
    /// <summary>
    /// Pasek pod kafelkami w menu z trzema informacjami:
    ///   · połączenie z serwerem świata (zielona/szara kropka + liczba zawodników),
    ///   · ostatnia jazda z dziennika jazd (nazwa, km, kiedy),
    ///   · pogoda na trasie (przez mostek; świat Ligi → „świat Ligi" bez zapytania o pogodę).
    /// </summary>
    public class MenuBottomBar : MonoBehaviour
    {
        public BridgeClient bridge;
        public RouteManager routes;

        public Image onlineDot;
        public TMP_Text onlineText;
        public TMP_Text eventText;
        public TMP_Text weatherText;
        /// <summary>Nagłówek kafla z pogodą.</summary>
        public TMP_Text weatherLabel;
        /// <summary>
        /// The 900 s default means a weather request every 15 minutes. A route change or reconnect
        /// sets nextWeather to 0 and forces an immediate request.
        /// </summary>
        [Tooltip("Co ile sekund odświeżać pogodę (menu potrafi stać otwarte długo)")]
        public float weatherEverySec = 900f;

        [Header("s139: OSTATNIA JAZDA + ikony pogody (Lucide, wpina builder)")]
        public TMP_Text eventLabel;
        public UnityEngine.UI.Image weatherIcon;
        public Sprite wxSun, wxCloudSun, wxCloud, wxRain;
        /// <summary>
        /// Starting at -1 makes the first Update treat the current selection as a change. With no
        /// RouteManager, sel is also -1, so no reset happens.
        /// </summary>
        int lastRoute=-1;
        float nextWeather;

        static readonly Color Lime = HudSkin.Lime, Off = HudSkin.Muted;

        /// <summary>
        /// PollWorldStatus queries this endpoint and parses the reply as WorldStatusMsg.
        /// </summary>
        const string WorldStatusUrl = "https://api.tour-server.example/status";
        [Tooltip("Co ile sekund pytać serwer świata o liczbę jeżdżących")]
        public float statusEverySec=30f;

        int statusRiders=-1;                        // -1 = nie udało się zapytać

        /// <summary>Odpowiedź serwera świata: liczba zawodników jeżdżących teraz.</summary>
        [System.Serializable] class WorldStatusMsg { public bool ok; public int riders; }
        /// <summary>
        /// Each loop sends a GET with an 8 s timeout. A failed request, unparseable JSON or
        /// ok=false sets -1, and a negative rider count is clamped to 0. The text is refreshed only
        /// when the value changes.
        /// </summary>
        System.Collections.IEnumerator PollWorldStatus()
        {
            while (true)
            {
                using (var req = UnityWebRequest.Get(WorldStatusUrl))
                {
                    req.timeout = 8;
                    req.SetRequestHeader("User-Agent", "GarvoRia/" + Application.version + " (menu)");
                    yield return req.SendWebRequest();
                    int prev = statusRiders;
                    if (req.result == UnityWebRequest.Result.Success)
                    {
                        WorldStatusMsg s = null;
                        // Parse exceptions are swallowed, leaving s null, which the next line
                        // turns into -1.
                        try { s = JsonUtility.FromJson<WorldStatusMsg>(req.downloadHandler.text); }
                        catch { }
                        statusRiders = (s != null && s.ok) ? Mathf.Max(0, s.riders) : -1;
                    }
                    else statusRiders = -1;
                    if (statusRiders != prev) RefreshOnline();
                }
                // The interval has a 10 s floor, so statusEverySec 5 still waits 10 s.
                yield return new WaitForSecondsRealtime(Mathf.Max(10f, statusEverySec));
            }
        }

        void Awake()
        {
            if (bridge == null) bridge = FindFirstObjectByType<BridgeClient>();
            if (routes == null) routes = FindFirstObjectByType<RouteManager>();
        }

        void OnEnable()
        {
            if (bridge != null)
            {
                bridge.OnWorldStatus += OnWorld;
                bridge.OnWeather += OnWeather;
                bridge.OnConnectionChanged += OnConn;
            }
            RideLog.Changed += RefreshLastRide;
            DyscyplinaGry.Changed += OnDyscyplina;
            RefreshOnline();
            RefreshLastRide();
            nextWeather = 0f;
            lastRoute = -1;
            // Each enable starts a fresh loop. OnDisable's StopAllCoroutines ends the previous
            // one, so loops do not pile up.
            StartCoroutine(PollWorldStatus());
        }

        void OnDisable()
        {
            StopAllCoroutines();
            RideLog.Changed -= RefreshLastRide;
            DyscyplinaGry.Changed -= OnDyscyplina;
            if (bridge == null) return;
            bridge.OnWorldStatus -= OnWorld;
            bridge.OnWeather -= OnWeather;
            bridge.OnConnectionChanged -= OnConn;
        }

        // -------------------------------------------------------------- ostatnia jazda

        void RefreshLastRide()
        {
            if (eventText == null) return;
            var all = RideLog.Recent();
            // In running mode, only entries with sport "run" are kept, and FindAll returns a new
            // list.
            if (DyscyplinaGry.Bieganie && all != null) all = all.FindAll(r => r != null && r.sport == "run");
            if (all == null || all.Count == 0)
            {
                if (eventLabel != null) eventLabel.text = DyscyplinaGry.Bieganie ? "OSTATNI BIEG" : "OSTATNIA JAZDA";
                eventText.text = "—";
                return;
            }
            var e = all[0];
            bool run = e.sport == "run";
            if (eventLabel != null) eventLabel.text = run ? "OSTATNI BIEG" : "OSTATNIA JAZDA";
            string name = string.IsNullOrEmpty(e.name) ? (run ? "bieg" : "jazda") : e.name;
            // The distance gets one decimal with a comma, so 12.34 becomes "12,3 km". Pace is
            // appended only for runs with pace > 0.
            string dist = e.km.ToString("0.0").Replace('.', ',') + " km" +
                (run && e.pace > 0 ? " · " + WorkoutMath.FmtPace(e.pace) + " /km" : "");
            string when = RideLog.WhenLabel(e.date);
            // When WhenLabel returns empty, the time part is left out.
            eventText.text = string.IsNullOrEmpty(when) ? name + " · " + dist : name + " · " + dist + " · " + when.ToLowerInvariant();
        }

        // -------------------------------------------------- liczba graczy (i zawodników) online

        void OnDyscyplina() { RefreshLastRide(); RefreshOnline(); }

        /// <summary>
        /// Zero or negative counts get the "nobody" wording and 1 gets the singular. Any other
        /// count uses the plural, so 3 gives "3 zawodników jeździ teraz".
        /// </summary>
        static string RidersPl(int n)
        {
            if (!DyscyplinaGry.Bieganie)
                return n <= 0 ? "nikt teraz nie jeździ"
                    : n == 1 ? "1 zawodnik jeździ teraz"
                    : n + " zawodników jeździ teraz";
            return n <= 0 ? "nikogo teraz na trasach"
                : n == 1 ? "1 zawodnik na trasie"
                : n + " zawodników na trasach";
        }

        // -------------------------------------------------------------- online + pogoda

        void Update()
        {
            int sel = routes != null ? routes.Selected : -1;
            if (sel != lastRoute)
            {
                lastRoute = sel;
                // The display resets to a dash and the default icon until a reply for the new
                // route arrives.
                nextWeather = 0f;                                       // zmiana trasy → nowa pogoda
                if (weatherLabel != null) weatherLabel.text = "POGODA NA TRASIE";
                if (weatherText != null) weatherText.text = "—";
                SetWeatherIcon(null);
            }
            // While disconnected, nextWeather is not advanced, so a request goes out as soon as
            // the bridge connects.
            if (bridge == null || !bridge.Connected) return;
            if (Time.unscaledTime < nextWeather) return;
            nextWeather = Time.unscaledTime + weatherEverySec;
            AskWeather(sel);
        }

        void AskWeather(int idx)
        {
            var cat = routes != null ? routes.GetComponent<RouteCatalog>() : null;
            // With no selection or no catalog nothing is sent. The first entry whose routeIndex
            // matches is used, and without a match the text stays "—".
            if (cat == null || cat.entries == null || idx < 0) return;
            foreach (var e in cat.entries)
            {
                if (e == null || e.routeIndex != idx) continue;
                // (0,0) = świat Ligi: bez zapytania o pogodę
                if (Mathf.Abs(e.lat) < 0.01f && Mathf.Abs(e.lon) < 0.01f)
                {
                    if (weatherText != null) weatherText.text = "świat Ligi";
                    return;
                }
                bridge.SendWeather(e.lat, e.lon);
                return;
            }
        }

        void OnConn(bool connected)
        {
            RefreshOnline();
            if (connected) nextWeather = 0f;                            // po wznowieniu: dopytaj pogodę
        }

        // Stan świata z mostu: odśwież informację o połączeniu.
        void OnWorld(BridgeMsg m) { RefreshOnline(); }

        /// <summary>
        /// Priority runs from no source ("brak połączenia") to the bridge world count ("jesteś
        /// pierwszy" for 0 or 1) to the HTTP count to plain "połączono". For example, a
        /// disconnected bridge with a poll result of 4 shows a lime dot and the RidersPl text for
        /// 4.
        /// </summary>
        void RefreshOnline()
        {
            bool up = bridge != null && bridge.Connected;
            bool wc = bridge != null && bridge.WorldStatusKnown && bridge.WorldConnected;
            int n = wc ? bridge.WorldRiders : 0;
            bool fr = statusRiders >= 0;                                // odczyt serwera świata udany
            bool any = up || wc || fr;

            if (onlineDot != null) onlineDot.color = any ? Lime : Off;
            if (onlineText == null) return;
            onlineText.text = !any ? "brak połączenia" :
                wc ? (n <= 1 ? "jesteś pierwszy" : n + " zawodników") :
                fr ? RidersPl(statusRiders) :
                "połączono";
        }

        void OnWeather(BridgeMsg m)
        {
            if (weatherText == null) return;
            // An error clears the text. SetWeatherIcon(null) then falls back to the cloud-and-sun
            // sprite.
            if (!string.IsNullOrEmpty(m.error))
            {
                weatherText.text = "—";
                SetWeatherIcon(null);
                return;
            }
            string s = Mathf.RoundToInt(m.tempC) + "°C";
            if (!string.IsNullOrEmpty(m.sky)) s += " · " + m.sky;
            // Wind is added only above 0.5 km/h and while the text is at most 22 characters. "18°C
            // · zachmurzenie małe" has 24 characters, so it gets no wind.
            if (m.windKmh > 0.5f && s.Length <= 22) s += " · wiatr " + Mathf.RoundToInt(m.windKmh) + " km/h";
            weatherText.text = s;
            SetWeatherIcon(m.sky);
        }

        /// <summary>Ikona pogody dobrana po słowach kluczowych z opisu nieba.</summary>
        void SetWeatherIcon(string sky)
        {
            // Keyword groups are checked in order rain, cloud, sun, and the first match wins.
            // "przelotny deszcz, pochmurno" therefore picks rain. Empty or unmatched text keeps
            // cloud-and-sun, and a null sprite leaves the icon unchanged.
            if (weatherIcon == null) return;
            string k = (sky ?? "").ToLowerInvariant();
            Sprite sp = wxCloudSun;
            if (k.Length == 0) sp = wxCloudSun;
            else if (k.Contains("deszcz") || k.Contains("opad") || k.Contains("burz") || k.Contains("mżaw") || k.Contains("śnieg")) sp = wxRain;
            else if (k.Contains("pochmur") || k.Contains("zachmurzenie duże") || k.Contains("mgł")) sp = wxCloud;
            else if (k.Contains("słon") || k.Contains("bezchm") || k.Contains("pogodn") || k.Contains("czyste")) sp = wxSun;
            if (sp != null && weatherIcon.sprite != sp) weatherIcon.sprite = sp;
        }
    }
}
