using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Postęp w trasie do wstawienia na start Ride: ostatnio ustawione
    /// miejsce startu trafia do start-pickera. Pozycje trzymane per konto
    /// w PlayerPrefs, najnowsze 40 tras.
    /// </summary>
    public static class RideStart
    {
        /// <summary>
        /// One entry per route key; the same shape is read from PlayerPrefs JSON and taken from the
        /// server list.
        /// </summary>
        [Serializable]
        public class Poz
        {
            /// <summary>klucz trasy. Normalizujemy: Trim + ToLowerInvariant</summary>
            public string trasa;
            /// <summary>metr TRASY pętli (nie przejechany dystans wirtualny)</summary>
            public float m;
            /// <summary>Unix s; sort newest-first ze ścięciem do 40</summary>
            public long at;
        }

        /// <summary>
        /// Wrapper because JsonUtility cannot serialize a bare array; the stored JSON is an object
        /// with an "items" field.
        /// </summary>
        [Serializable]
        private class Store
        {
            public Poz[] items;
        }

        public const float MinFromLineM = 200f;
        public const float BeforeSegM = 100f;
        /// <summary>domyślne Continue: ostatnie miejsce tylko dla wyraźnego powrotu —
        /// co najmniej 2000 m za końcem rozbiegu.</summary>
        public const float ContinueDefaultFromM = 2000f;

        /// <summary>
        /// Continue is the default only well past the lead-in: with leadInM 500 the place must be
        /// at least 2500 m. A negative lead-in counts as 0.
        /// </summary>
        public static bool ContinueByDefault(float m, float leadInM)
        {
            return m >= Mathf.Max(0f, leadInM) + ContinueDefaultFromM;
        }

        private static string PrefKey(int uid) { return "bramevel.start.poz." + uid; }
        private static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

        /// <summary>
        /// Empty, whitespace-only or over-40-character names all map to "", which every caller
        /// treats as "no route" and ignores.
        /// </summary>
        private static string RouteKey(string r)
        {
            r = (r ?? "").Trim().ToLowerInvariant();
            return r.Length > 0 && r.Length <= 40 ? r : "";
        }

        private static readonly Dictionary<string, Poz> mem = new Dictionary<string, Poz>();
        private static int owner = -1;

        /// <summary>
        /// The cache belongs to one account at a time; switching uid drops every entry before
        /// reloading. Uid 0 or below gets an empty cache and is never saved.
        /// </summary>
        private static void EnsureOwner(int uid)
        {
            if (uid == owner) return;
            owner = uid;
            mem.Clear();
            if (uid <= 0) return;
            try
            {
                // Corrupt or missing JSON leaves the cache empty instead of throwing; duplicate
                // keys keep the last entry in the array.
                var s = JsonUtility.FromJson<Store>(PlayerPrefs.GetString(PrefKey(uid), ""));
                if (s != null && s.items != null)
                    foreach (var e in s.items)
                        if (e != null && RouteKey(e.trasa).Length > 0) mem[RouteKey(e.trasa)] = e;
            }
            catch (Exception) { }
        }

        private static void Save()
        {
            // Without a real account nothing is written, so guest rides only live in memory until
            // the owner changes.
            if (owner <= 0) return;
            var list = new List<Poz>(mem.Values);
            // Newest first, so trimming to 40 drops the oldest routes.
            list.Sort((a, b) => b.at.CompareTo(a.at));
            if (list.Count > 40) list.RemoveRange(40, list.Count - 40);
            PlayerPrefs.SetString(PrefKey(owner), JsonUtility.ToJson(new Store { items = list.ToArray() }));
            PlayerPrefs.Save();
        }

        private static int CurrentUid { get { return PlayerPrefs.GetInt("bramevel.userId", 0); } }

        /// <summary>Ostatnia pozycja dla trasy — TYLKO dla bieżącego konta.
        /// false gdy brak / <200 m / z końcówki (>length−200) / bliżej niż
        /// 200 m od końca rozbiegu</summary>
        public static bool TryLast(string route, float lengthM, float leadInM, out float m, out long at)
        {
            m = 0f; at = 0L;
            // Reloads if the logged-in account changed since the last call, so another account's
            // places are never returned.
            EnsureOwner(CurrentUid);
            string k = RouteKey(route);
            Poz p;
            if (k.Length == 0 || !mem.TryGetValue(k, out p) || p == null) return false;
            float v = p.m;
            // Rejects places near the start or finish: on a 10000 m route only 200..9800 m
            // qualify. A length of 0 or less skips the finish check.
            if (v < MinFromLineM || (lengthM > 0f && v > lengthM - MinFromLineM)) return false;
            // A place within 200 m of the lead-in end, e.g. 400..800 m for a 600 m lead-in, is
            // refused.
            if (leadInM > 0f && Mathf.Abs(v - leadInM) < MinFromLineM) return false;
            m = v; at = p.at;
            return true;
        }

        /// <summary>Do cache'u po pobraniu pozycji z serwera — przełącza cache
        /// na podane konto; nowsze wpisy z serwera zastępują lokalne</summary>
        public static void FromServer(int uid, Poz[] list)
        {
            // This also switches the cache owner to uid, whatever account PlayerPrefs holds.
            EnsureOwner(uid);
            if (list == null) return;
            int n = 0;
            foreach (Poz e in list)
            {
                string k = e != null ? RouteKey(e.trasa) : "";
                if (k.Length == 0 || e.m < 0f) continue;
                Poz cur;
                // A server entry wins on a tie or when newer; an older one never overwrites a
                // local ride end.
                if (!mem.TryGetValue(k, out cur) || cur == null || cur.at <= e.at)
                {
                    // A copy with the normalized key is stored so the caller's array is not kept.
                    mem[k] = new Poz { trasa = k, m = e.m, at = e.at };
                    n++;
                }
            }
            Save();
            Debug.Log("[start] ostatnie miejsca z konta: " + n + " tras");
        }

        /// <summary>Koniec jazdy: aktualny metr trasy. Każda poprawna
        /// jazda aktualizuje miejsce startu; kolejne próby zaczną od niego.</summary>
        public static void NoteRideEnd(string route, float endM)
        {
            string k = RouteKey(route);
            // NaN and negative metres are dropped before touching the cache, so a bad end never
            // replaces a good place.
            if (k.Length == 0 || float.IsNaN(endM) || endM < 0f) return;
            EnsureOwner(CurrentUid);
            mem[k] = new Poz { trasa = k, m = endM, at = Now };
            Save();
            Debug.Log(string.Format("[start] koniec jazdy na {0}: {1:F0} m trasy", k, endM));
        }

        /// <summary>dziś / wczoraj / dd.MM — etykieta wieku cache'u</summary>
        public static string DayLabel(long at)
        {
            if (at <= 0) return "";
            // Dates compare in local time, so "dziś" follows the device's midnight, not UTC.
            DateTime d = DateTimeOffset.FromUnixTimeSeconds(at).ToLocalTime().Date;
            if (d == DateTime.Now.Date) return "dziś";
            if (d == DateTime.Now.Date.AddDays(-1)) return "wczoraj";
            return d.ToString("dd.MM");
        }

        /// <summary>dystans w km z przecinkiem: "km 120,5"</summary>
        public static string Km(float m) { return "km " + (m / 1000f).ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ','); }
    }
}
