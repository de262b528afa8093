/*
 * Keeps the account's list of ride events from WP, fetched through the bridge, and tells listeners
 * through Changed after each change. Bridge sign-in messages drive it: a first sign-in or an
 * account switch clears the old list, loads that account's copy from PlayerPrefs and then forces a
 * fetch. Update polls while the menu or the events screen is visible, and refetches early when a
 * wave's state computed from the server clock differs from the state in the list. A list read from
 * PlayerPrefs stays marked fromCache until a server reply replaces it, or rejects it and deletes
 * the stored copy. Signup, unsignup and code unlock post to WP and ask for a refresh on success,
 * while DebugInject's injected flag stops auth handling, polling and fetches.
 */
using System;
using UnityEngine;
using GarvoRia.Events;

namespace GarvoRia
{
    /// <summary>
    /// Lista wydarzeń z WP przez mostek: odświeżanie, pamięć per konto, zapisy i kody.
    /// </summary>
    public class EventsClient : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so it holds the last instance that woke.
        /// </summary>
        public static EventsClient Instance { get; private set; }

        public const float PollSec = 60f;

        /// <summary>
        /// Zawiesza tylko automatyczne odpytywanie, nie ręczne odświeżenie.
        /// </summary>
        public static bool PauseIdle = false;

        /// <summary>Najniższa wersja panelu, która pyta WP o etapy.</summary>
        public const string MinPanel = "1.0.15";
        /// <summary>Minimalny odstęp odświeżenia wywołanego zmianą stanu fali.</summary>
        public const float BoundaryRefreshMinSec = 5f;
        /// <summary>
        /// Horizon in seconds passed to EventMath.WaitingWaveIndex: waves whose line opens within
        /// one hour count as waiting.
        /// </summary>
        public const int WaitAskHorizonSec = 3600;

        public EvEventDto[] Events { get; private set; } = new EvEventDto[0];
        public bool Loaded { get; private set; }
        public bool Loading { get; private set; }
        public string LastError { get; private set; } = "";
        public bool Logged { get; private set; }
        public int UserId { get; private set; }
        public event Action Changed;

        public BridgeClient bridge;
        public MainMenuController menu;

        /// <summary>
        /// False whenever the bridge is missing or disconnected, so the panel check only applies
        /// while connected.
        /// </summary>
        public bool PanelTooOld =>
            bridge != null && bridge.Connected && EventMath.PanelTooOld(bridge.PanelVersion, MinPanel);
        /// <summary>
        /// Starts far in the past so the first non-forced Refresh passes the 10 s throttle: 0 -
        /// (-999) &gt; 10.
        /// </summary>
        float lastFetch = -999f;
        float lastBoundaryCheck;

        void Awake() { Instance = this; }

        /// <summary>
        /// Handlers are attached only if bridge is already assigned when the component enables.
        /// </summary>
        void OnEnable()
        {
            if (bridge != null) { bridge.OnWpAuth += OnWpAuth; bridge.OnConnectionChanged += OnConn; }
            RideConfig.Changed += OnConfig;
        }

        void OnDisable()
        {
            if (bridge != null) { bridge.OnWpAuth -= OnWpAuth; bridge.OnConnectionChanged -= OnConn; }
            RideConfig.Changed -= OnConfig;
        }

        void OnWpAuth(BridgeMsg m)
        {
            // While a list is injected, real sign-in messages are ignored so they can't replace
            // it.
            if (injected) return;
            bool was = Logged;
            int prevUid = UserId;
            Logged = m.logged;
            // A logged message with userId 0 keeps the previous id, and signing out leaves UserId
            // as it was.
            if (m.logged && m.userId > 0) UserId = m.userId;

            if (!Logged)
            {
                fromCache = false;
                // Listeners are told only when there was a sign-in to undo or a list to clear.
                if (was || Events.Length > 0) { Events = new EvEventDto[0]; Loaded = false; Raise(); }
                return;
            }
            if (!was || prevUid != UserId)
            {
                // Pierwsze logowanie: najpierw pamięć, potem WP. Tak samo przy zmianie konta.
                // On a switch the last account's list goes first, so LoadCache reads the new account's copy.
                if (was) { fromCache = false; Events = new EvEventDto[0]; Loaded = false; Raise(); }
                // LoadCache only fills an empty list: Loaded is false here on a switch because of
                // the line above.
                LoadCache();
                // Forced, so it skips the 10 s throttle; its reply either confirms the cached list
                // or drops it through Fail.
                Refresh(true);
            }
        }

        void OnConn(bool connected)
        {
            if (connected && Logged) Refresh(true);
        }

        void OnConfig()
        {
            // Not forced: several config changes within 10 s of the last fetch cause no new
            // request.
            if (Logged) Refresh(false);
        }

        /// <summary>Otwarty ekran Wydarzeń: co 30 s świeżo, bez czekania końca pollu.</summary>
        bool screenWantsFresh;
        public void SetScreenOpen(bool open)
        {
            screenWantsFresh = open;
            // Either way the list is fetched unless a fetch was sent within the last 10 s; when
            // fewer than 10 s have passed, Refresh(false) returns at its throttle.
            if (open) Refresh(Time.unscaledTime - lastFetch > 10f);
        }

        bool MenuVisible => menu != null && menu.menuRoot != null && menu.menuRoot.activeInHierarchy;

        void Update()
        {
            if (!Supported || !Logged || bridge == null || !bridge.Connected || injected) return;
            // The Events/Loaded check makes the drop happen once, not every frame; polling then
            // stops until the panel is new enough.
            if (PanelTooOld) { if (Events.Length > 0 || Loaded) Drop("panel " + bridge.PanelVersion + " nie zapyta WP o etapy (wymagany " + MinPanel + ")"); return; }
            float now = Time.unscaledTime;
            bool want = MenuVisible || screenWantsFresh;
            // PauseIdle blocks only this timed poll; the state-boundary check below still runs.
            if (want && !PauseIdle)
            {
                // Ekran otwarty: 30 s, nie 60.
                if (now - lastFetch >= (screenWantsFresh ? 30f : PollSec)) Refresh(true);
            }

            // Granica stanu, niezależna od pollu i od PauseIdle.
            if (want && now - lastBoundaryCheck >= 1f)
            {
                // Updated before the test, so StateDrifted runs at most once a second.
                lastBoundaryCheck = now;
                // Nie częściej niż co BoundaryRefreshMinSec.
                if (now - lastFetch >= BoundaryRefreshMinSec && StateDrifted()) Refresh(true);
            }
        }

        /// <summary>Stan którejś fali liczony z zegara serwera różni się od stanu z listy.</summary>
        bool StateDrifted()
        {
            // Without a known server clock there is no drift, so boundary refreshes never fire.
            // Otherwise it returns true at the first wave whose computed state differs from its
            // listed state.
            if (!ServerClock.Known || Events == null) return false;
            long now = ServerClock.NowMs();
            foreach (var e in Events)
                if (e?.waves != null)
                    foreach (var w in e.waves)
                        if (w != null
                            && EventMath.StateAt(now, w.StartMs, e.grid_open_sec, e.cutoff_sec)
                               != EventMath.ParseState(w.state)) return true;
            return false;
        }

        public void Refresh(bool force)
        {
            // Loading stops overlapping requests; RefreshSoon queues a follow-up instead.
            if (!Supported || !Logged || bridge == null || !bridge.Connected || Loading || injected) return;
            if (PanelTooOld) return;
            if (!force && Time.unscaledTime - lastFetch < 10f) return;
            Loading = true;
            // Stamped at send time, so the poll interval and the 10 s throttle count from the
            // request, not the reply.
            lastFetch = Time.unscaledTime;
            // Local send time paired with the local receive time lets ServerClock.AddRest account
            // for the round trip.
            long sent = ServerClock.LocalNowMs();
            // Captured so a reply arriving after an account switch can be recognised.
            int uid = UserId;
            bridge.SendWpApi("GET", "/ride/events?platform=" + Platform, null, (status, body) =>
            {
                // Cleared first so the Refresh calls made inside this callback are not blocked by
                // their Loading guard.
                Loading = false;
                if (injected) return;
                // A reply for an account signed out or switched meanwhile is dropped; the current one is fetched.
                if (!Logged || uid != UserId) { wantRefresh = false; Refresh(true); return; }
                if (status != 200)
                {
                    var err = EvJson.Parse<EvErr>(body);
                    // Example: status 503 with a body that has no code gives "http 503".
                    LastError = err != null && !string.IsNullOrEmpty(err.Code) ? err.Code : "http " + status;
                    Debug.LogWarning("[event] lista etapów: " + LastError);
                    Fail();
                }
                else
                {
                    var data = EvJson.Parse<EvListResp>(body);
                    if (data == null || !data.ok) { LastError = "bad_json"; Fail(); }
                    else { LastError = ""; ServerClock.AddRest((long)data.server_ms, sent, ServerClock.LocalNowMs()); Apply(data, body, true); }
                }
                // Runs a refresh queued by RefreshSoon while this one was in flight, after this
                // reply has been applied.
                if (wantRefresh) { wantRefresh = false; Refresh(true); }
            });
        }

        /// <summary>Odświeżenie zaraz po bieżącym, jeśli jakieś trwa.</summary>
        bool wantRefresh;
        public void RefreshSoon()
        {
            if (Loading) { wantRefresh = true; return; }
            Refresh(true);
        }

        /// <summary>Zapis na etap i wypis; reszta po stronie WP.</summary>
        public void Signup(string eventId, Action<bool, string> cb) { SignupCall(eventId, "signup", cb); }
        public void Unsignup(string eventId, Action<bool, string> cb) { SignupCall(eventId, "unsignup", cb); }
        /// <summary>
        /// Platform is inserted unescaped because it returns only fixed literals; the app version
        /// goes through Esc.
        /// </summary>
        void SignupCall(string eventId, string what, Action<bool, string> cb)
        {
            if (string.IsNullOrEmpty(eventId)) { cb?.Invoke(false, "Brak wydarzenia."); return; }
            if (!Logged) { cb?.Invoke(false, EventMath.UnlockError("not_logged", 0, "")); return; }
            Post("/ride/events/" + eventId + "/" + what,
                "{\"app\":\"" + Esc(Application.version) + "\",\"platform\":\"" + Platform + "\"}",
                (status, raw) =>
                {
                    // Success needs both status 200 and ok in the body; anything else falls
                    // through to the error path.
                    if (status == 200)
                    {
                        var r = EvJson.Parse<EvSignupResp>(raw);
                        if (r != null && r.ok)
                        {
                            Debug.Log($"[event] {what} {eventId}: {(string.IsNullOrEmpty(r.msg) ? "ok" : r.msg)}");
                            // Queued or immediate refresh so the list picks up the new signed
                            // state before the caller reacts.
                            RefreshSoon();
                            cb?.Invoke(true, r.msg ?? "");
                            return;
                        }
                    }
                    var err = EvJson.Parse<EvErr>(raw);
                    string code = err != null ? err.Code : "";
                    // The server's message is preferred; without one the text comes from
                    // EventMath.UnlockError using code and status.
                    string txt = err != null && !string.IsNullOrEmpty(err.message) ? err.message : EventMath.UnlockError(code, status, "");
                    Debug.LogWarning($"[event] {what} {eventId} odrzucony: {(string.IsNullOrEmpty(code) ? "http " + status : code)}");
                    cb?.Invoke(false, txt);
                });
        }

        /// <summary>Ręczne wpisanie kodu. Przyjęty kod wpisuje konto do etapu.</summary>
        public void Unlock(string code, Action<bool, string, EvUnlockResp> cb)
        {
            // Length is checked after normalising, so the normalised form must have at least 4
            // characters.
            string c = EventMath.NormalizeCode(code);
            if (c.Length < 4) { cb?.Invoke(false, "Kod ma co najmniej " + 4 + " znaki.", null); return; }
            if (!Logged) { cb?.Invoke(false, EventMath.UnlockError("not_logged", 0, ""), null); return; }

            string body = "{\"code\":\"" + Esc(c) + "\",\"platform\":\"" + Platform + "\""
                        + ",\"app\":\"" + Esc(Application.version) + "\"}";
            Post("/ride/events/unlock", body, (status, raw) =>
            {
                if (status == 200)
                {
                    var r = EvJson.Parse<EvUnlockResp>(raw);
                    if (r != null && r.ok)
                    {
                        // already and platform_ok only add notes to the log; the call still counts
                        // as a success.
                        Debug.Log($"[event] kod przyjęty: {r.event_id}{(r.already == 1 ? " (konto było już zapisane)" : "")}"
                            + (r.platform_ok == 0 ? " (inna platforma)" : ""));
                        RefreshSoon();
                        cb?.Invoke(true, r.msg, r);
                        return;
                    }
                }
                var err = EvJson.Parse<EvErr>(raw);
                string code = err != null ? err.Code : "";
                Debug.LogWarning("[event] kod odrzucony: " + (string.IsNullOrEmpty(code) ? "http " + status : code));
                cb?.Invoke(false, EventMath.UnlockError(code, status, err != null ? err.message : ""), null);
            });
        }

        /// <summary>Serwer odrzucił listę: lista z pamięci znika, świeża zostaje.</summary>
        void Fail()
        {
            // A list read from PlayerPrefs that the server rejects is dropped; a server-fresh list
            // stays, and listeners are only told so they can show LastError.
            if (fromCache) Drop("serwer nie potwierdził listy z pamięci (" + LastError + ")");
            else Raise();
        }

        void Drop(string why)
        {
            // The stored copy is deleted only when the shown list came from it.
            if (fromCache && UserId > 0) { PlayerPrefs.DeleteKey(CacheKey); PlayerPrefs.Save(); }
            fromCache = false;
            Events = new EvEventDto[0];
            Loaded = false;
            Debug.Log("[event] lista etapów wyczyszczona — " + why);
            Raise();
        }

        // Pamięć listy per konto w PlayerPrefs.
        bool fromCache, injected;
        /// <summary>
        /// save is true only for a server reply: it stores the raw body under the account key and
        /// ends cache mode. Cache loads and injection pass false and leave fromCache to the caller.
        /// </summary>
        void Apply(EvListResp resp, string raw, bool save)
        {
            // Only used to log when the number of events changes.
            int was = Events != null ? Events.Length : 0;
            Events = resp.events ?? new EvEventDto[0];
            // The events' badges and route names stay whole beside the game's words, from the first tile that shows one
            // (TRENING GRUPOWY; the events page's TRASA row: "Pętla Parkowa").
            foreach (var e in Events) if (e != null) { Jezyk.Chron(e.badge); Jezyk.Chron(e.route_name); }
            Loaded = true;
            // Without a positive UserId nothing is stored, since the key would not identify an
            // account.
            if (save) { fromCache = false; if (UserId > 0) { PlayerPrefs.SetString(CacheKey, raw); PlayerPrefs.Save(); } }
            if (Events.Length != was) Debug.Log("[event] etapów na liście: " + Events.Length + (save ? "" : " (z pamięci)"));
            Raise();
        }
        /// <summary>
        /// One key per account, e.g. user 42 gives "bramevel.u42.events", so switching accounts never
        /// shows another account's list.
        /// </summary>
        string CacheKey => "bramevel.u" + UserId + ".events";

        void LoadCache()
        {
            // Returns quietly on a missing or unreadable entry, leaving the list empty until the
            // fetch answers.
            if (UserId <= 0 || Loaded || injected || PanelTooOld) return;   // nie na starym panelu
            var raw = PlayerPrefs.GetString(CacheKey, "");
            var resp = EvJson.Parse<EvListResp>(raw);
            if (resp == null || resp.events == null) return;
            Apply(resp, raw, false);
            // Set after Apply because Apply with save false does not change fromCache.
            fromCache = true;
        }

        public EvEventDto Find(string id)
        {
            if (Events == null || string.IsNullOrEmpty(id)) return null;
            // Linear search; the first entry with a matching id wins.
            foreach (var e in Events) if (e != null && e.id == id) return e;
            return null;
        }

        /// <summary>
        /// Najciekawszy etap dla kafla w menu: najpierw spośród zapisanych, potem dowolny;
        /// trwający, potem najbliższa zapowiedź, na końcu wyniki.
        /// </summary>
        public EvEventDto Featured()
        {
            if (Events == null || Events.Length == 0) return null;
            // Signed events are tried first, then all; if no event has a matching phase, the first
            // entry is returned as it stands.
            return Pick(true) ?? Pick(false) ?? Events[0];
        }

        /// <summary>
        /// live is the first live event in list order, soon the earliest FirstStart with ties
        /// keeping the earlier entry, and done the last finished one. The signed-only pass never
        /// takes finished events, so results show only when nothing signed is live or upcoming.
        /// </summary>
        EvEventDto Pick(bool signedOnly)
        {
            EvEventDto live = null, soon = null, done = null;
            foreach (var e in Events)
            {
                if (e == null) continue;
                if (signedOnly && !IsSigned(e)) continue;
                var ph = LivePhase(e);
                if (ph == "live" && live == null) live = e;
                else if (ph == "upcoming" && (soon == null || FirstStart(e) < FirstStart(soon))) soon = e;
                else if (ph == "done" && !signedOnly) done = e;
            }
            return live ?? soon ?? done;
        }

        /// <summary>Etap, w którym konto ma teraz otwartą linię startową fali.</summary>
        public EvEventDto OpenLineForMe(out string waveLabel)
        {
            waveLabel = "";
            if (Events == null || !ServerClock.Known) return null;
            long now = ServerClock.NowMs();
            foreach (var e in Events)
            {
                // Skips events the account is not signed to, has finished, that have no waves, or
                // that are not live now.
                if (e == null || !IsSigned(e) || e.waves == null || e.waves.Length == 0
                    || (e.me != null && e.me.finished == 1) || LivePhase(e) != "live") continue;
                var starts = new long[e.waves.Length];
                // A missing wave gets start 0 so the indexes still line up with e.waves.
                for (int i = 0; i < starts.Length; i++) starts[i] = e.waves[i] != null ? e.waves[i].StartMs : 0;
                int nx = EventMath.NextWaveIndex(now, starts, e.late_join_sec);
                if (nx >= 0 && e.waves[nx] != null && EventMath.LineOpen(now, starts[nx], e.grid_open_sec, e.late_join_sec))
                {
                    waveLabel = e.waves[nx].label;
                    return e;
                }
            }
            return null;
        }

        /// <summary>
        /// Etap z zapisem i falą, której linia startowa otworzy się w ciągu WaitAskHorizonSec.
        /// </summary>
        public EvEventDto WaitingLineForMe(out EvWaveDto wave, out long msToOpen)
        {
            // Unlike OpenLineForMe, this does not require the live phase. The first event in list
            // order with a waiting wave wins, not the one opening soonest.
            wave = null; msToOpen = 0;
            if (Events == null || !ServerClock.Known) return null;
            long now = ServerClock.NowMs();
            foreach (var e in Events)
            {
                if (e == null || !IsSigned(e) || e.waves == null || e.waves.Length == 0
                    || (e.me != null && e.me.finished == 1)) continue;
                var starts = new long[e.waves.Length];
                for (int i = 0; i < starts.Length; i++) starts[i] = e.waves[i] != null ? e.waves[i].StartMs : 0;
                long ms;
                int wi = EventMath.WaitingWaveIndex(now, starts, e.grid_open_sec, e.late_join_sec, WaitAskHorizonSec, out ms);
                if (wi >= 0 && e.waves[wi] != null)
                {
                    wave = e.waves[wi];
                    msToOpen = ms;
                    return e;
                }
            }
            return null;
        }

        /// <summary>Etykieta fali bez tagów: godzina osobno w clock, reszta w nawiasie małymi literami.</summary>
        public static string WaveText(string label, out string clock)
        {
            // Tags become spaces and the first H:MM or HH:MM is the clock. Example: "<b>18:30</b>
            // Elite" gives clock "18:30" and returns "18:30 (elite)". Without a time, the cleaned
            // text keeps its case.
            string clean = System.Text.RegularExpressions.Regex.Replace(label ?? "", "<[^>]*>", " ");
            var m = System.Text.RegularExpressions.Regex.Match(clean, @"\b\d{1,2}:\d{2}\b");
            clock = m.Success ? m.Value : "";
            string rest = (m.Success ? clean.Remove(m.Index, m.Length) : clean)
                .Replace("\n", " ").Trim();
            rest = System.Text.RegularExpressions.Regex.Replace(rest, @"\s+", " ");
            if (clock.Length == 0) return rest;
            return rest.Length > 0 ? clock + " (" + rest.ToLowerInvariant() + ")" : clock;
        }

        public static bool IsSigned(EvEventDto e) { return e != null && e.me != null && e.me.signed == 1; }
        public static long FirstStart(EvEventDto e)
        {
            // Takes the first listed wave, not the earliest; no waves gives long.MaxValue so such
            // events lose every comparison in Pick.
            return e == null || e.waves == null || e.waves.Length == 0 ? long.MaxValue : e.waves[0].StartMs;
        }

        /// <summary>
        /// Faza etapu do wyświetleń, liczona lokalnie z zegara serwera; bez zegara faza z listy.
        /// </summary>
        public static string LivePhase(EvEventDto e)
        {
            // Null is treated as not started.
            if (e == null) return "upcoming";
            if (!ServerClock.Known || e.waves == null || e.waves.Length == 0) return e.phase; // bez zegara nie zgadujemy
            var starts = new long[e.waves.Length];
            for (int i = 0; i < starts.Length; i++) starts[i] = e.waves[i] != null ? e.waves[i].StartMs : 0;
            // A missing wave counts as starting at 0, as in the other wave scans.
            return EventMath.PhaseAt(ServerClock.NowMs(), starts, e.grid_open_sec, e.cutoff_sec);
        }

        // ── HTTP przez mostek
        public void Get(string path, Action<int, string> cb)
        {
            // Without a bridge the callback runs at once with status 0 and a body whose code the
            // EvErr parsing can read.
            if (bridge == null) { cb?.Invoke(0, "{\"code\":\"no_bridge\"}"); return; }
            bridge.SendWpApi("GET", path, null, cb);
        }
        public void Post(string path, string bodyJson, Action<int, string> cb)
        {
            if (bridge == null) { cb?.Invoke(0, "{\"code\":\"no_bridge\"}"); return; }
            // An empty body is sent as "{}".
            bridge.SendWpApi("POST", path, string.IsNullOrEmpty(bodyJson) ? "{}" : bodyJson, cb);
        }

        public static string Esc(string s) { return BridgeClient.JsonEsc(s); }

        void Raise()
        {
            // A listener's exception is logged so it cannot break the caller, for example the
            // bridge reply callback.
            try { Changed?.Invoke(); }
            catch (Exception e) { Debug.LogError("[event] EventsClient.Changed: " + e); }
        }

        /// <summary>Test: lista wstrzyknięta z JSON, z zegarem serwera, jeśli jest.</summary>
        public void DebugInject(string rawJson, int uid)
        {
            // Nothing in this class clears injected, so real fetching stays off from here on.
            injected = true;
            fromCache = false;
            Logged = true;
            if (uid > 0) UserId = uid;
            var resp = EvJson.Parse<EvListResp>(rawJson);
            if (resp == null) { Debug.LogWarning("[event] DebugInject: zły JSON"); return; }
            // The same local time is passed for send and receive, so the clock sample has no round
            // trip.
            if (resp.server_ms > 0) ServerClock.AddRest((long)resp.server_ms, ServerClock.LocalNowMs(), ServerClock.LocalNowMs());
            Apply(resp, rawJson, false);
        }

        // ── Platforma
        public static bool Supported => true;
        public static string Platform
        {
            get
            {
                switch (Application.platform)
                {
                    // Platforms not listed, such as Linux or WebGL players, report "windows".
                    case RuntimePlatform.WindowsPlayer:
                    case RuntimePlatform.WindowsEditor:      return "windows";
                    case RuntimePlatform.OSXPlayer:
                    case RuntimePlatform.OSXEditor:          return "osx";
                    case RuntimePlatform.Android:            return "android";
                    case RuntimePlatform.IPhonePlayer:       return "ios";
                    case RuntimePlatform.tvOS:               return "tvos";
                    default:                                 return "windows";
                }
            }
        }

        public const bool MobileBuild = false;
    }
}
