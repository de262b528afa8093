/*
 * Fetches the list of the user's own rides on one route from the server and downloads single ride
 * traces, caching each trace by ride id. RequestList normalises the route and skips the request
 * while the same route is still loading or was loaded less than ListTtl ago. It stamps each
 * request with a sequence number so that only the newest reply is applied, and bumps ListVersion
 * on every state change so observers can spot updates. RequestTrack keeps one slot per id, queues
 * callbacks while a download runs, and Finish hands the trace (or null) to all queued callbacks at
 * once. Activate builds on RequestTrack, and the remaining helpers format list labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using GarvoRia.Core;

namespace GarvoRia {

    // Duszek: lista własnych jazd na trasie z serwera i pobieranie ich przebiegów (z pamięcią podręczną).
    public static class RideGhosts {

        public const int MaxRides = 8;
        const float ListTtl = 60f;   // sekundy ważności listy

        /// <summary>
        /// Sequence of the latest list request; the reply callback compares its captured copy
        /// against this to drop late answers.
        /// </summary>
        static int listSeq;
        /// <summary>
        /// Unscaled time of the last successful list load, read only by the freshness check.
        /// </summary>
        static float listAt = -999f;
        /// <summary>
        /// Slots keyed by cleaned ride id; a slot also records a failed download, which is what
        /// Failed reports.
        /// </summary>
        static readonly Dictionary<string, TrackSlot> tracks = new Dictionary<string, TrackSlot>();

        public enum ListState { None, Loading, Ready, Error }

        public static int ListVersion { get; private set; }
        public static ListState State { get; private set; } = ListState.None;
        public static string Route { get; private set; } = "";
        public static Item[] Rides { get; private set; } = new Item[0];
        public static string Error { get; private set; } = "";

        [Serializable] public class Item { public string id; public string date; public float km; public int time_s; public float kmh; public int w; public float start_m; }
        [Serializable] class ListDto { public bool ok; public string route; public Item[] rides; }
        [Serializable] class TrackDto { public bool ok; public string id; public string date; public float[] t; public float[] d; public float[] p; public float kg; public float start_m; }

        sealed class TrackSlot {
            public GhostTrack track;
            public float kg;
            public string date;
            public bool failed;
            public bool loading;
            public readonly List<Action<GhostTrack>> waiters = new List<Action<GhostTrack>>();
        }

        public static void RequestList(BridgeClient b, string route) {
            route = (route ?? "").Trim().ToLowerInvariant();
            // The route is appended to the query string unescaped, so it must be 1–40 characters
            // of [a-z0-9_-]; anything else becomes an Error state with no request.
            if (route.Length == 0 || route.Length > 40 || !IsIdPart(route)) {
                Route = route;
                State = ListState.Error;
                Error = "Nie znam tej trasy na serwerze.";
                Rides = new Item[0];
                ListVersion++;
                return;
            }
            // ta sama trasa: trwa wczytywanie albo lista jeszcze świeża
            if (Route == route && (State == ListState.Loading || (State == ListState.Ready && Time.unscaledTime - listAt < ListTtl))) return;
            Route = route;
            State = ListState.Loading;
            Error = "";
            Rides = new Item[0];
            ListVersion++;
            // Counted even when there is no bridge, so any reply still pending from an earlier
            // request is ignored.
            int seq = ++listSeq;
            if (b == null) {
                State = ListState.Error;
                Error = "Brak połączenia z aplikacją GarvoRia.";
                ListVersion++;
                return;
            }
            b.SendWpApi("GET", "/ride/ghosts?route=" + route, null, (int status, string body) => {
                // Example: requests 3 and 4 are both in flight; when reply 3 arrives, listSeq is 4
                // and the reply is discarded.
                if (seq != listSeq) return;   // nowsze zapytanie w toku
                if (status == 200) {
                    try {
                        var dto = JsonUtility.FromJson<ListDto>(body);
                        var list = new List<Item>();
                        if (dto != null && dto.rides != null) {
                            foreach (var it in dto.rides) {
                                if (it == null) continue;
                                it.id = RideOpts.CleanRideId(it.id);
                                // Entries with no usable id or 0.05 km or less are skipped; at
                                // most MaxRides are kept, in the order the server sent them.
                                if (it.id.Length == 0 || it.km <= 0.05f) continue;
                                list.Add(it);
                                if (list.Count >= MaxRides) break;
                            }
                        }
                        Rides = list.ToArray();
                        State = ListState.Ready;
                        listAt = Time.unscaledTime;
                        ListVersion++;
                        Debug.Log("[duszek] jazdy na trasie " + route + ": " + Rides.Length);
                        return;
                    } catch (Exception e) {
                        Debug.LogWarning("[duszek] lista: " + e.Message);
                    }
                }
                // Reached on any non-200 status and also on a 200 whose body failed to parse,
                // which then gets the generic message because the status is not 0.
                State = ListState.Error;
                ListVersion++;
                Error = status == 404 ? "Duszek wymaga nowszej wersji serwera Ligi."
                    : status == 403 ? "Duszek wymaga nowego panelu GarvoRia (zaktualizuj aplikację)."
                    : status == 401 ? "Zaloguj się, żeby zobaczyć swoje jazdy."
                    : status != 0 ? "Nie udało się wczytać Twoich jazd."
                    : "Brak połączenia z serwerem. Duszek potrzebuje internetu.";
            });
        }

        /// <summary>
        /// Marks the list Ready without a request but leaves listSeq unchanged, so a reply still in
        /// flight can overwrite these items.
        /// </summary>
        internal static void DebugSetList(string route, Item[] items) {
            Route = route ?? "";
            Rides = items ?? new Item[0];
            State = ListState.Ready;
            Error = "";
            listAt = Time.unscaledTime;
            ListVersion++;
        }

        public static Item Find(string id) {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var it in Rides)
                if (it != null && it.id == id) return it;
            return null;
        }

        public static GhostTrack Cached(string id) {
            if (string.IsNullOrEmpty(id) || !tracks.TryGetValue(id, out var slot)) return null;
            return slot.track;
        }

        public static bool Failed(string id) {
            return !string.IsNullOrEmpty(id) && tracks.TryGetValue(id, out var slot) && slot.failed;
        }

        public static void RequestTrack(BridgeClient b, string id, Action<GhostTrack> done = null) {
            // Cleaned so the cache key matches ids cleaned in the list.
            id = RideOpts.CleanRideId(id);
            if (id.Length == 0) { done?.Invoke(null); return; }
            if (!tracks.TryGetValue(id, out var slot)) {
                slot = new TrackSlot();
                tracks[id] = slot;
            }
            // A cached trace completes the callback synchronously, before this method returns.
            if (slot.track != null) { done?.Invoke(slot.track); return; }
            // The callback is queued before the loading check, so concurrent callers share one
            // download and are all notified by Finish.
            if (done != null) slot.waiters.Add(done);
            if (slot.loading) return;
            // Without a bridge the slot is marked failed and the waiters get null right away.
            if (b == null) { Finish(slot, null); return; }
            slot.loading = true;
            // Failed slots keep a null track, so a later call reaches this point again and
            // retries.
            slot.failed = false;
            b.SendWpApi("GET", "/ride/ghost/" + id, null, (int status, string body) => {
                slot.loading = false;
                GhostTrack g = null;
                if (status == 200) {
                    try {
                        var dto = JsonUtility.FromJson<TrackDto>(body);
                        if (dto != null && dto.ok) {
                            // kg and date are updated only when the body parsed with ok set.
                            g = GhostTrack.From(dto.t, dto.d, dto.p, dto.start_m);
                            slot.kg = dto.kg;
                            slot.date = dto.date;
                        }
                    } catch (Exception e) {
                        Debug.LogWarning("[duszek] przebieg: " + e.Message);
                    }
                }
                if (g == null) Debug.LogWarning("[duszek] brak przebiegu jazdy " + id + " (" + status + ")");
                Finish(slot, g);
            });
        }

        static void Finish(TrackSlot slot, GhostTrack g) {
            slot.track = g;
            slot.failed = g == null;
            // Waiters are copied and cleared before the calls, so a callback that calls
            // RequestTrack again queues into an empty list rather than the one being iterated.
            var waiters = slot.waiters.ToArray();
            slot.waiters.Clear();
            foreach (var w in waiters) {
                // Each callback is isolated, so one throwing callback does not stop the others.
                try { w(g); }
                catch (Exception e) { Debug.LogError("[duszek] callback: " + e); }
            }
        }

        // Pobiera przebieg i ustawia ducha, jeśli jazda nadal jest w trybie ducha z tą samą jazdą.
        public static void Activate(BridgeClient b, string id) {
            RequestTrack(b, id, g => {
                // Checked when the trace arrives, so a ride or mode switched during the download
                // does not receive this ghost.
                if (NpcRiders.RideMode != RideBots.Ghost || !string.Equals(RideOptions.Active.GhostRide, id)) return;
                tracks.TryGetValue(id, out var slot);
                NpcRiders.SetGhost(g, "DUSZEK", slot != null ? slot.kg : 0f);
            });
        }

        // "yyyy-MM-dd..." → "dd.MM"
        public static string ShortDate(string date) {
            // Characters 8–9 give the day and characters 5–6 the month; strings shorter than 10
            // characters give an empty label.
            if (string.IsNullOrEmpty(date) || date.Length < 10) return "";
            return date.Substring(8, 2) + "." + date.Substring(5, 2);
        }

        public static string Label(Item it) {
            if (it == null) return "";
            // Characters 11–15 are taken as the time of day when the date string is at least 16
            // characters long.
            string time = it.date != null && it.date.Length >= 16 ? ", " + it.date.Substring(11, 5) : "";
            return ShortDate(it.date) + time + "  ·  " + Pl1(it.km) + " km  ·  " + Clock(it.time_s) + "  ·  " + Pl1(it.kmh) + " km/h";
        }

        public static string Clock(int s) {
            if (s < 0) s = 0;
            // Example: 3725 s gives h=1, m=2, sec=5, shown as "1:02:05"; 125 s gives "2:05"
            // without hours.
            int h = s / 3600;
            int m = s / 60 % 60;
            int sec = s % 60;
            if (h <= 0) return m + ":" + sec.ToString("00");
            return h + ":" + m.ToString("00") + ":" + sec.ToString("00");
        }

        // Jedno miejsce po przecinku, przecinek dziesiętny.
        static string Pl1(float v) => v.ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',');

        // Tylko [a-z0-9_-].
        static bool IsIdPart(string s) {
            // An empty string passes; RequestList rejects empty routes before calling this.
            foreach (char c in s) {
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '-') continue;
                return false;
            }
            return true;
        }
    }
}
