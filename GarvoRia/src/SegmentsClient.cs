using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

// Odcinki na trasie — klient danych. Trzyma cache odcinków trasy i listy tras z odcinkami;
// zapytania idą przez EventsClient.Get.
namespace GarvoRia
{
    public class SegmentsClient : MonoBehaviour
    {
        public RouteManager routes;             // routeIds/Selected (trasa wybrana w menu)

        SegRoutesResp list;                     // cache GET /ride/segments (lista tras z segmentami)
        bool          listLoading;
        float         listAt = -999f;

        // dane demo podstawiane zamiast odpowiedzi serwera
        public static SegRouteResp Fake;

        public string CurrentRouteId() => Odcinki.RouteIdOf(routes);

        // ——— odcinki trasy (cache 90 s) ———
        public void Route(string rid, bool fresh, Action<SegRouteResp> cb)
        {
            if (string.IsNullOrEmpty(rid)) { cb?.Invoke(null); return; }
            if (Fake != null) { cb?.Invoke(Fake); return; }
            // Cache entry: time it was fetched plus the response, valid for 90 seconds; fresh
            // skips the cache.
            if (!fresh && cache.TryGetValue(rid, out var hit) && Time.unscaledTime - hit.Key < 90f)
            {
                cb?.Invoke(hit.Value);
                return;
            }
            var events = EventsBootstrap.Client;
            // The callback always runs, with null on any failure.
            if (events == null) { cb?.Invoke(null); return; }
            events.Get("/ride/segments?route=" + Uri.EscapeDataString(rid), (status, body) =>
            {
                SegRouteResp resp = null;
                if (status == 200)
                {
                    try { resp = JsonUtility.FromJson<SegRouteResp>(body); }
                    catch (Exception ex) { Debug.Log("[odcinki] zły JSON trasy: " + ex.Message); }
                }
                else Debug.Log("[odcinki] /ride/segments?route=" + rid + " → " + status);
                // Failures are not cached, so the next call tries the server again.
                if (resp != null && resp.segments != null) cache[rid] = new KeyValuePair<float, SegRouteResp>(Time.unscaledTime, resp);
                // The segments' names stay whole beside the game's words (the climb card's PODJAZD POD PARK, a board's Odcinek korony).
                if (resp != null && resp.segments != null) foreach (var s in resp.segments) if (s != null) Jezyk.Chron(s.name);
                cb?.Invoke(resp);
            });
        }

        // liczba odcinków na trasie: -1 = lista jeszcze nie wczytana,
        // 0 = trasa bez odcinków, >0 = liczba odcinków
        public int CountFor(string rid)
        {
            if (Fake != null) return Fake.segments.Length;
            // Refreshes the route list every 10 minutes; the old list is still returned until the
            // new one arrives.
            if (list == null || Time.unscaledTime - listAt > 600f) LoadList();
            if (list == null || list.routes == null) return -1;
            foreach (var r in list.routes)
                if (r != null && r.route == rid) return r.segments;
            return 0;
        }

        void LoadList()
        {
            // At most one request at a time, and at least 20 s between attempts, so repeated
            // per-frame calls do not flood the server.
            if (listLoading || Time.unscaledTime - listAt < 20f) return;
            var events = EventsBootstrap.Client;
            if (events == null) return;
            listLoading = true;
            listAt = Time.unscaledTime;
            events.Get("/ride/segments", (status, body) =>
            {
                listLoading = false;
                if (status != 200) return; // zostaje poprzednia lista (albo brak)
                // listAt updates only after a successful parse; a failed request keeps the time of
                // the attempt, so the 20 s spacing still applies.
                try { list = JsonUtility.FromJson<SegRoutesResp>(body); listAt = Time.unscaledTime; }
                catch (Exception) { }
            });
        }

        readonly Dictionary<string, KeyValuePair<float, SegRouteResp>> cache
            = new Dictionary<string, KeyValuePair<float, SegRouteResp>>();
    }
}
