/*
 * Connects to the sensor panel over a WebSocket on a background task and reconnects after every
 * drop or failed attempt. Incoming frames and connect/drop markers share one concurrent queue,
 * which Update drains on the main thread, dispatching by the type field to events and state
 * properties. Send builds JSON frames into a blocking queue; a sender task writes them to the
 * socket one at a time, and frames are discarded while the socket is down. API calls carry a
 * request id, and the callback completes on a wpapi reply, a drop or a 30 s timeout. Telemetry
 * drives the ERG target while a workout ride runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using GarvoRia.Core;

namespace GarvoRia
{
    /// <summary>
    /// Mostek do panelu czujników (WebSocket na pętli zwrotnej): odbiera ramki JSON z polem "type",
    /// podnosi zdarzenia w wątku głównym (kolejka z wątku gniazda, opróżniana w Update), wysyła
    /// komendy Send… jako JSON i łączy się ponownie, gdy panel zniknie. Przez panel idą też
    /// wywołania API Ligi (SendWpApi) — panel zna adres bazowy.
    /// </summary>
    public class BridgeClient : MonoBehaviour
    {
        /// <summary>
        /// Start copies this value, so later changes do not reach the running loop.
        /// </summary>
        [Tooltip("Adres panelu czujników (WebSocket, tylko ten komputer)")]
        public string url = "ws://127.0.0.1:7311/mostek";
        /// <summary>
        /// Read before every wait and floored at 0.2 s.
        /// </summary>
        [Tooltip("Co ile sekund ponawiać połączenie z panelem")]
        public float reconnectSec = 2f;

        // -garvoria-filmmode: zrzuty i filmy bez panelu — sprzęt udawany przez InjectLocal
        public static bool FilmMode => Array.IndexOf(Environment.GetCommandLineArgs(), "-garvoria-filmmode") >= 0;
        // Bluetooth panelu nie odpowiada (panel restartuje stos) — z ostatniej ramki devices
        public static bool BtZawieszony { get; private set; }

        /// <summary>
        /// Raised on the main thread from Update, or on the caller's thread through InjectLocal; a
        /// few types are parsed again into their own message classes.
        /// </summary>
        public event Action<BridgeMsg> OnTelemetry, OnDevices, OnBtList, OnResult, OnGear, OnErgState, OnWeather,
            OnWorld, OnWorldStatus, OnUpdateInfo, OnWpAuth, OnWpProfile, OnWpHeight, OnWpStats, OnWpResult,
            OnWpFitRes, OnWpWorkouts, OnWpWorkoutsSave;
        public event Action<WorldRawMsg> OnWorldRaw;
        public event Action<GoStateMsg> OnGoState;
        public event Action<EvFinishMsg> OnEvFinish;
        /// <summary>
        /// Not raised for socket changes once local is set.
        /// </summary>
        public event Action<bool> OnConnectionChanged;
        public event Action<string> OnBridgeError;
        /// <summary>
        /// Raised for every composed frame, even one that is then discarded because the socket is
        /// down.
        /// </summary>
        public event Action<string> OnSend;

        /// <summary>
        /// Also true while a connection is only faked through MarkLocalConnected.
        /// </summary>
        public bool Connected => connected || local;
        // Możliwości i sprzęt z ostatniej ramki devices
        public string PanelVersion { get; private set; } = "";
        /// <summary>
        /// These flags are set from integer fields equal to 1.
        /// </summary>
        public bool PanelKilka { get; private set; }
        public bool PanelRideOpts { get; private set; }
        public bool PanelPause { get; private set; }
        public string TrainerKind { get; private set; } = "";
        public string TrainerCtrl { get; private set; } = "";
        public string TrainerErg { get; private set; } = "";
        public string RunKind { get; private set; } = "";
        // Świat (przez panel)
        public bool WorldConnected { get; private set; }
        public bool WorldStatusKnown { get; private set; }
        public int WorldRiders { get; private set; }
        // Trasa i meta jazdy wysłane ostatnim SendConfigure
        [NonSerialized] public string routeId = "";
        [NonSerialized] public string routeName = "";
        /// <summary>
        /// Zero when no event is armed.
        /// </summary>
        public float MetaMJazdy { get; private set; }

        /// <summary>
        /// Markers travel through the same queue as frames, so connect and drop reach Update in
        /// order with the messages around them.
        /// </summary>
        const string Polaczony = "\u0001+", Zerwany = "\u0001-";
        /// <summary>
        /// Filled by the socket task and drained only in Update.
        /// </summary>
        readonly ConcurrentQueue<string> wejscie = new ConcurrentQueue<string>();
        /// <summary>
        /// Filled by Send on the main thread, consumed by Nadawaj and emptied on a drop.
        /// </summary>
        readonly BlockingCollection<string> wyjscie = new BlockingCollection<string>();
        /// <summary>
        /// Callbacks and start times keyed by request id, used only on the main thread; wpOd drives
        /// the timeout.
        /// </summary>
        readonly Dictionary<int, Action<int, string>> wpCzeka = new Dictionary<int, Action<int, string>>();
        readonly Dictionary<int, float> wpOd = new Dictionary<int, float>();
        const float WpTimeoutSec = 30f;
        /// <summary>
        /// Incremented before use, so the first id is 1.
        /// </summary>
        int wpNr;
        /// <summary>
        /// Null in film mode, where no socket is opened.
        /// </summary>
        CancellationTokenSource stop;
        /// <summary>
        /// Written by the socket task and read by Send on the main thread.
        /// </summary>
        volatile bool connected;
        /// <summary>
        /// jazda is set by SendStart and cleared by a result or a drop. ergOn and ergW hold the
        /// last ERG command sent, and -1 forces the first one out.
        /// </summary>
        bool local, jazda, ergOn;
        int ergW = -1;

        void Start()
        {
            // In film mode no socket loop runs.
            if (FilmMode) return;
            stop = new CancellationTokenSource();
            string adres = url;
            Task.Run(() => Petla(adres, stop.Token));
        }

        void OnDestroy()
        {
            // Cancelling ends connecting, receiving, sending and the reconnect delay.
            if (stop != null) stop.Cancel();
        }

        /// <summary>Połączenie z panelem w pętli: po zerwaniu albo nieudanej próbie czeka i łączy znów.</summary>
        async Task Petla(string adres, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                using (var ws = new ClientWebSocket())
                {
                    try
                    {
                        // Every failure, cancellation included, lands in the catch below.
                        await ws.ConnectAsync(new Uri(adres), ct);
                        // Set before the marker is queued, so Send may already queue frames when
                        // Update sees the connection.
                        connected = true;
                        wejscie.Enqueue(Polaczony);
                        using (var koniec = CancellationTokenSource.CreateLinkedTokenSource(ct))
                        {
                            // The sender has its own linked token, so it can be stopped when
                            // receiving ends without cancelling the whole loop.
                            Task nadawanie = Task.Run(() => Nadawaj(ws, koniec.Token));
                            await Odbieraj(ws, ct);
                            // Stops the sender and waits for it, swallowing its cancellation.
                            koniec.Cancel();
                            try { await nadawanie; } catch (Exception) { }
                        }
                    }
                    catch (Exception) { }
                    // The drop marker is queued only after a real connection, so failed attempts
                    // raise no events.
                    if (connected) { connected = false; wejscie.Enqueue(Zerwany); }
                }
                // A cancelled delay is swallowed; the loop condition then exits.
                try { await Task.Delay(TimeSpan.FromSeconds(Math.Max(0.2f, reconnectSec)), ct); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Fragments are collected until EndOfMessage, so a frame larger than the 64 KiB buffer
        /// arrives whole.
        /// </summary>
        async Task Odbieraj(ClientWebSocket ws, CancellationToken ct)
        {
            var buf = new byte[64 * 1024];
            var ramka = new System.IO.MemoryStream();
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                WebSocketReceiveResult r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct);
                if (r.MessageType == WebSocketMessageType.Close) return;
                ramka.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                // GetBuffer avoids a copy, and Length bounds it because the buffer may be larger.
                wejscie.Enqueue(Encoding.UTF8.GetString(ramka.GetBuffer(), 0, (int)ramka.Length));
                // Resets the stream for the next frame, keeping its capacity.
                ramka.SetLength(0);
            }
        }

        void Nadawaj(ClientWebSocket ws, CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // Blocks until a frame is queued or the token is cancelled.
                    string json = wyjscie.Take(ct);
                    // Each send is awaited before the next Take, so frames go out one at a time in
                    // queue order.
                    ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, ct).Wait(ct);
                }
            }
            catch (Exception) { }
        }

        void Update()
        {
            // Drains everything queued since the last frame.
            while (wejscie.TryDequeue(out string json))
            {
                if (json == Polaczony || json == Zerwany) { Polaczenie(json == Polaczony); continue; }
                Dispatch(json);
            }
            // Odpowiedź API, która nie przyszła w czasie, kończy się statusem 0 (brak połączenia).
            if (wpOd.Count > 0)
            {
                List<int> stare = null;
                // Ids are collected first because WpOdpowiedz removes entries from wpOd.
                foreach (var kv in wpOd) if (Time.unscaledTime - kv.Value > WpTimeoutSec) (stare ??= new List<int>()).Add(kv.Key);
                if (stare != null) foreach (int id in stare) WpOdpowiedz(id, 0, "");
            }
        }

        void Polaczenie(bool on)
        {
            Debug.Log("[mostek] " + (on ? "połączono z panelem " + url : "panel niedostępny — łączę ponownie"));
            // On a drop, the ride flag clears, pending callbacks complete with status 0, queued
            // frames are dropped so they are never sent on a new connection, and world status
            // becomes unknown.
            if (!on)
            {
                jazda = false;
                // Oczekujące wywołania API dostają status 0; kolejka wysyłki nie przeżywa zerwania.
                foreach (int id in new List<int>(wpCzeka.Keys)) WpOdpowiedz(id, 0, "");
                while (wyjscie.TryTake(out _)) { }
                WorldStatusKnown = false;
            }
            // Udawane połączenie (zrzuty) trwa niezależnie od gniazda.
            if (!local) OnConnectionChanged?.Invoke(on);
        }

        /// <summary>Zrzuty ekranu bez panelu: mostek udaje połączenie.</summary>
        public void MarkLocalConnected()
        {
            // The event fires only if nothing was connected before. Nothing here clears local, and
            // Send still queues only over a real socket.
            bool bylo = Connected;
            local = true;
            if (!bylo) OnConnectionChanged?.Invoke(true);
        }

        /// <summary>Ramka JSON wstrzyknięta lokalnie (testy) — ta sama ścieżka co z gniazda.</summary>
        public void InjectLocal(string json) { Dispatch(json); }

        /// <summary>
        /// The frame is parsed once as BridgeMsg to read type; unknown types are ignored.
        /// </summary>
        void Dispatch(string json)
        {
            BridgeMsg m;
            try { m = JsonUtility.FromJson<BridgeMsg>(json); }
            catch (Exception e) { Debug.LogWarning("[mostek] zła ramka: " + e.Message); return; }
            if (m == null || string.IsNullOrEmpty(m.type)) return;
            try
            {
                switch (m.type)
                {
                    // The event fires first, then Erg may send a new target.
                    case "telemetry": OnTelemetry?.Invoke(m); Erg(m); break;
                    case "devices": Urzadzenia(m); OnDevices?.Invoke(m); break;
                    case "btlist": OnBtList?.Invoke(m); break;
                    // The ride ends and the ERG state resets, so the next ride resends its target.
                    case "result": jazda = false; ergOn = false; ergW = -1; OnResult?.Invoke(m); break;
                    case "gear": OnGear?.Invoke(m); break;
                    case "ergstate": OnErgState?.Invoke(m); break;
                    case "meta": EventRun.OnMeta(m); break;
                    case "world": OnWorld?.Invoke(m); break;
                    case "worldmsg": OnWorldRaw?.Invoke(JsonUtility.FromJson<WorldRawMsg>(json)); break;
                    case "worldstatus":
                        WorldStatusKnown = true; WorldConnected = m.ok; WorldRiders = m.total;
                        OnWorldStatus?.Invoke(m); break;
                    case "weather": OnWeather?.Invoke(m); break;
                    case "gostate": OnGoState?.Invoke(JsonUtility.FromJson<GoStateMsg>(json)); break;
                    case "evfinish": OnEvFinish?.Invoke(JsonUtility.FromJson<EvFinishMsg>(json)); break;
                    case "update": OnUpdateInfo?.Invoke(m); break;
                    case "error": Debug.LogWarning("[mostek] błąd panelu: " + m.message); OnBridgeError?.Invoke(m.message ?? ""); break;
                    case "wpauth": OnWpAuth?.Invoke(m); break;
                    case "wpprofile": OnWpProfile?.Invoke(m); break;
                    case "wpheight": OnWpHeight?.Invoke(m); break;
                    case "wpstats": OnWpStats?.Invoke(m); break;
                    case "wpresult": OnWpResult?.Invoke(m); break;
                    case "wpfit": OnWpFitRes?.Invoke(m); break;
                    case "wpworkouts": OnWpWorkouts?.Invoke(m); break;
                    case "wpworkoutssave": OnWpWorkoutsSave?.Invoke(m); break;
                    case "wpapi": WpOdpowiedz(m.reqId, m.status, m.body ?? ""); break;
                }
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// Null strings become ""; BtZawieszony is static and shared by all instances.
        /// </summary>
        void Urzadzenia(BridgeMsg m)
        {
            PanelVersion = m.panelVersion ?? "";
            PanelKilka = m.kilka == 1;
            PanelRideOpts = m.rideOpts == 1;
            PanelPause = m.pauseBtn == 1;
            TrainerKind = m.trainerKind ?? "";
            TrainerCtrl = m.trainerCtrl ?? "";
            TrainerErg = m.trainerErg ?? "";
            RunKind = m.runKind ?? "";
            BtZawieszony = m.btZawieszony;
        }

        void WpOdpowiedz(int id, int status, string body)
        {
            // Unknown or already answered ids are ignored, so a reply after its timeout is
            // dropped.
            wpOd.Remove(id);
            if (!wpCzeka.TryGetValue(id, out var cb)) return;
            wpCzeka.Remove(id);
            // Callback exceptions are logged, not rethrown.
            try { cb?.Invoke(status, body); } catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// Cel ERG treningu w toku: z zegara treningu (czas aktywny z telemetrii + pominięte) —
        /// wysyłany, gdy się zmieni; wolny odcinek, bieg, pauza albo ERG wyłączone w opcjach = bez ERG.
        /// </summary>
        void Erg(BridgeMsg m)
        {
            // Runs only between SendStart and a result or drop, and only with a workout active.
            if (!jazda || !WorkoutRun.Active) return;
            // The workout clock is read at the telemetry time, clamped to at least 0.
            float wt = WorkoutRun.Clock(Mathf.Max(0f, m.t));
            bool on = !WorkoutRun.Bieg && m.sport != "run" && RideOptions.Active.Erg && !m.finished;
            // A free step turns ERG off only within the workout length.
            if (on && WorkoutRun.StepAt(wt, out WorkoutStep cur, out _, out _) && cur.free && wt <= WorkoutRun.TotalSec) on = false;
            // The target is rounded and kept at or above 0; ERG off sends 0 W.
            int w = on ? Mathf.Max(0, Mathf.RoundToInt(WorkoutRun.TargetAt(wt))) : 0;
            // Sends only on a change: 200.4 W followed by 200.2 W both round to 200, so no frame
            // goes out.
            if (on == ergOn && w == ergW) return;
            ergOn = on; ergW = w;
            Send("erg", "on", on, "watts", w);
        }

        // ---------------- komendy ----------------

        public void SendPair(string kind) => Send("pair", "kind", kind);
        /// <summary>
        /// Null strings are sent as "".
        /// </summary>
        public void SendBtSelect(string deviceId) => Send("btselect", "deviceId", deviceId ?? "");
        public void SendSimMode(bool on) => Send("sim", "on", on);
        public void SendCtrlMode(string mode) => Send("ctrlmode", "mode", mode ?? "");
        public void SendRunCal(string data) => Send("runcal", "data", data ?? "");
        public void SendShowPanel() => Send("showpanel");
        public void SendShutdown() => Send("shutdown");
        public void SendPause(bool on) => Send("pause", "on", on);
        public void SendGear(int gear) => Send("gear", "gear", gear);
        public void SendGo(long nowMs, long lateMs) => Send("go", "nowMs", nowMs, "lateMs", lateMs);
        public void SendSegArm(string segId, int pass) => Send("segarm", "segId", segId ?? "", "pass", pass);
        /// <summary>
        /// The look is serialised with JsonUtility and embedded as a raw object.
        /// </summary>
        public void SendLook(RiderLook look) => Send("look", "look", new Surowy(JsonUtility.ToJson(look ?? new RiderLook())));
        public void SendWeather(float lat, float lon) => Send("weather", "lat", lat, "lon", lon);
        /// <summary>
        /// Returns whether the frame was queued.
        /// </summary>
        public bool SendAwake(bool on) => Send("awake", "on", on);
        public void SendUpdate() => Send("update", "version", Application.version);
        public void SendUpdateApply() => Send("updateapply");
        public void SendFtpMark(int ftpW) => Send("ftpmark", "ftpW", ftpW);
        public void SendWpLogin(string login, string pass) => Send("wplogin", "login", login ?? "", "pass", pass ?? "");
        public void SendWpLogout() => Send("wplogout");
        public void SendWpStatus() => Send("wpstatus");
        public void SendWpProfileGet() => Send("wpprofile");
        public void SendWpStats() => Send("wpstats");
        public void SendWpSetProfile(float weightKg, float ftpW) => Send("wpsetprofile", "weightKg", weightKg, "ftpW", ftpW);
        public void SendWpSetHeight(int cm) => Send("wpsetheight", "cm", cm);
        public void SendWpIdle(bool idle) => Send("wpidle", "on", idle);
        public void SendWpFitGet(string rideId) => Send("wpfit", "rideId", rideId ?? "");
        public void SendWpWorkouts() => Send("wpworkouts");
        public void SendWpWorkoutsSave(string json) => Send("wpworkoutssave", "json", json ?? "");

        public void SendStart(bool eventRide, float finishSpeed)
        {
            // Resetting ergW makes the first telemetry of the ride send the target.
            jazda = true; ergOn = false; ergW = -1;
            // part > 0: kolejna część serii tras, dalszy ciąg tej samej jazdy w panelu
            Send("start", "event", eventRide, "finishSpeed", finishSpeed, "part", KilkaTrasJazda.Aktywna ? KilkaTrasJazda.Idx : 0);
        }

        /// <summary>
        /// jazda stays set until a result frame or a drop.
        /// </summary>
        public void SendAbort()
        {
            Send("abort");
        }

        /// <summary>Decyzja po jeździe: zapis na konto Ligi, eksport FIT, opinia; title/note/fitPath opcjonalne.</summary>
        public void SendSaveDecision(bool save, bool export, string feedback, string title, string note, string fitPath)
            => Send("save", "save", save, "export", export, "feedback", feedback ?? "", "title", title ?? "", "note", note ?? "", "fitPath", fitPath ?? "");

        /// <summary>Wywołanie API Ligi przez panel; cb(status, body), status 0 = brak połączenia.</summary>
        public void SendWpApi(string method, string path, string body, Action<int, string> cb)
        {
            // Ids advance even without a callback. The callback is registered before Send, so when
            // the socket is down it runs with status 0 before this method returns.
            int id = ++wpNr;
            if (cb != null) { wpCzeka[id] = cb; wpOd[id] = Time.unscaledTime; }
            if (!Send("wpapi", "reqId", id, "method", method ?? "GET", "path", path ?? "", "body", body ?? "")) WpOdpowiedz(id, 0, "");
        }

        /// <summary>
        /// Ustawienia jazdy zebrane przez mostek: trasa z profilem wysokości (co krok m), sport, waga,
        /// opcje jazdy (trudność, ERG, Skupienie, CdA, start), meta i dane etapu, trening.
        /// </summary>
        public void SendConfigure()
        {
            // Finds the first RouteManager, inactive ones included.
            var rm = FindFirstObjectByType<RouteManager>(FindObjectsInactive.Include);
            RoadPath p = rm != null ? rm.CurrentPath : null;
            routeId = rm != null ? rm.SelectedId ?? "" : "";
            // Falls back to routeId when the selection index is out of range.
            routeName = rm != null && rm.routeNames != null && rm.Selected >= 0 && rm.Selected < rm.routeNames.Length ? rm.routeNames[rm.Selected] ?? "" : routeId;
            MetaMJazdy = EventRun.Armed ? EventRun.FinishM : 0f;
            var inv = CultureInfo.InvariantCulture;
            var prof = new StringBuilder("[");
            // The profile step is at least 20 m, so 50 km gives 2501 heights and 100 km gives a 25
            // m step with 4001 heights.
            float dl = p != null ? p.TotalLength : 0f, krok = Mathf.Max(20f, dl / 4000f);
            for (float x = 0f; p != null && x <= dl; x += krok)
                prof.Append(x > 0f ? "," : "").Append(p.SamplePos(x).y.ToString("0.##", inv));
            prof.Append(']');
            RideOptsState ro = RideOptions.Active;
            // The locked event weight wins; otherwise the stored preference, default 75, is used,
            // and a value of 0 or less is sent as 75.
            float kg = EventRun.Armed && EventRun.KgLocked > 0f ? EventRun.KgLocked : PlayerPrefs.GetFloat(MainMenuController.KeyWeight, 75f);
            // loop is false while another route follows in the series; an armed event forces
            // difficulty 100 and start 0 and fills the event fields.
            Send("configure", "routeId", routeId, "routeName", routeName, "lengthM", dl, "leadInM", p != null ? p.LeadIn : 0f,
                "loop", p != null && p.loop && !KilkaTrasJazda.MaNastepna, "profileStep", krok, "profile", new Surowy(prof.ToString()),
                "sport", DyscyplinaGry.Json, "kg", kg > 0f ? kg : 75f, "cda", (float)RideOptions.TejJazdyCda,
                "diff", EventRun.Armed ? 100 : ro.DiffPct, "erg", ro.Erg, "solo", ro.Solo, "startM", EventRun.Armed ? 0f : (float)ro.StartM,
                "gearFast", ro.GearFast, "gearStep", ro.GearStep, "finishM", MetaMJazdy,
                "eventId", EventRun.Armed ? EventRun.EventId : "", "waveId", EventRun.Armed ? EventRun.WaveId : "",
                "startId", EventRun.Armed ? EventRun.StartId : 0, "room", EventRun.Armed ? EventRun.Room : "",
                "workout", WorkoutRun.Active ? WorkoutRun.Name : "", "workoutSec", WorkoutRun.Active ? WorkoutRun.TotalSec : 0f,
                "ftpTest", FtpTestRun.Active);
        }

        /// <summary>Tekst JSON wklejany bez cudzysłowów (tablica, obiekt).</summary>
        sealed class Surowy { public readonly string json; public Surowy(string j) { json = j; } }

        /// <summary>Ramka {"type":…, klucz, wartość, …}; false, gdy mostek nie jest połączony.</summary>
        bool Send(string type, params object[] kv)
        {
            var sb = new StringBuilder("{\"type\":\"").Append(type).Append('"');
            for (int i = 0; i + 1 < kv.Length; i += 2)
            {
                // Keys are inserted without escaping.
                sb.Append(",\"").Append(kv[i]).Append("\":");
                object v = kv[i + 1];
                if (v is string s) sb.Append('"').Append(JsonEsc(s)).Append('"');
                else if (v is bool b) sb.Append(b ? "true" : "false");
                else if (v is Surowy r) sb.Append(string.IsNullOrEmpty(r.json) ? "null" : r.json);
                else if (v is float f) sb.Append(float.IsNaN(f) || float.IsInfinity(f) ? "0" : f.ToString("0.###", CultureInfo.InvariantCulture));
                else sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
            }
            string json = sb.Append('}').ToString();
            OnSend?.Invoke(json);
            if (!connected) return false;
            wyjscie.Add(json);
            return true;
        }

        /// <summary>Treść napisu JSON (bez cudzysłowów); null = "".</summary>
        public static string JsonEsc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
