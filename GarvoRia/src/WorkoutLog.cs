using System;
using System.Collections.Generic;
using UnityEngine;

namespace GarvoRia
{
    public static class WorkoutLog
    {
        public const int MaxWorkouts = 20;
        public static event Action Changed;

        /// <summary>
        /// The cache key embeds the active user id, so each user keeps a separate list; a missing
        /// id falls back to 0.
        /// </summary>
        static string Key => "bramevel.u" + PlayerPrefs.GetInt("bramevel.userId", 0) + ".workouts";

        static List<WorkoutDef> pokaz;

        // Edytor pokazuje tymczasowy stan (Duplikuj, Cofnij) bez dotykania cache.
        public static void PokazTymczasowo(List<WorkoutDef> l)
        {
            pokaz = l;
            Changed?.Invoke();
        }

        public static List<WorkoutDef> All()
        {
            // While a temporary preview is set, it is returned as a copy and the stored cache is
            // never read.
            if (pokaz != null) return new List<WorkoutDef>(pokaz);
            var list = new List<WorkoutDef>();
            string raw = PlayerPrefs.GetString(Key, "");
            // An empty or missing cache yields an empty list, never null.
            if (string.IsNullOrEmpty(raw)) return list;
            try
            {
                var w = JsonUtility.FromJson<WorkoutList>(raw);
                if (w?.items != null)
                    foreach (var d in w.items)
                        if (d != null && d.blocks != null && d.blocks.Length > 0) list.Add(d);
            }
            catch (Exception e)
            {
                // Unreadable cache JSON is logged and treated as an empty list instead of
                // throwing.
                Debug.LogWarning("[trening] nieczytelny cache: " + e.Message);
            }
            return list;
        }

        static string ToJson(List<WorkoutDef> list)
            => JsonUtility.ToJson(new WorkoutList { items = list.ToArray() });

        // Lista z serwera zastępuje lokalny cache. Gdy serwer ma pustą listę, a lokalnie
        // są treningi, wypychamy je na konto (migracja) zamiast kasować.
        public static void ApplyServer(string wkJson, BridgeClient bridge = null)
        {
            // Server data is ignored during a preview so that the preview is never overwritten.
            if (string.IsNullOrEmpty(wkJson) || pokaz != null) return;
            WorkoutList w = null;
            try { w = JsonUtility.FromJson<WorkoutList>(wkJson); }
            catch (Exception e) { Debug.LogWarning("[trening] zły JSON z serwera: " + e.Message); return; }
            // JSON that parses to null leaves the cache unchanged.
            if (w == null) return;
            var list = new List<WorkoutDef>();
            if (w.items != null)
                foreach (var d in w.items)
                    if (d != null && d.blocks != null && d.blocks.Length > 0) list.Add(d);
            if (list.Count == 0)
            {
                // This reads the cache under the current user's key, so the migration pushes that
                // user's local list.
                var loc = All(); // cache prefs jeszcze liczony per-userId dla aktywnego usera
                if (loc.Count > 0)
                {
                    Debug.Log("[trening] serwer pusty, lokalnie " + loc.Count + " — wypycham na konto (migracja)");
                    // The local list is saved and pushed back instead of being replaced, so an
                    // empty server never wipes local workouts.
                    SaveAll(loc, bridge);
                    return;
                }
            }
            PlayerPrefs.SetString(Key, ToJson(list));
            PlayerPrefs.Save();
            Debug.Log("[trening] lista z serwera: " + list.Count + " treningów");
            Changed?.Invoke();
        }

        // Zapis całej listy (przestawienie, duplikat, edycja): cache + push do WP pod obecnym userId.
        public static void SaveAll(List<WorkoutDef> list, BridgeClient bridge)
        {
            if (list == null) list = new List<WorkoutDef>();
            while (list.Count > MaxWorkouts) list.RemoveAt(list.Count - 1); // twardy limit
            // In preview mode only the shown list changes; nothing is written to prefs or sent to
            // the server.
            if (pokaz != null) { pokaz = list; Changed?.Invoke(); return; } // podgląd: tylko ekran, niczego nie utrwala
            string json = ToJson(list);
            PlayerPrefs.SetString(Key, json);
            PlayerPrefs.Save();
            Changed?.Invoke();
            // The same JSON that went into the cache is sent, so the server and the cache receive
            // identical content.
            if (bridge != null) bridge.SendWpWorkoutsSave(json);
        }

        // Zapis projektu w edytorze (nowy lub istniejący po id). Nowy trafia NA TOP
        // (order 0 → reszta +1); edycja zostaje w miejscu.
        public static void Upsert(WorkoutDef def, BridgeClient bridge)
        {
            if (def == null) return;
            var list = All();
            // Matching is by id only, so two definitions sharing an id overwrite each other.
            int i = list.FindIndex(d => d.id == def.id);
            if (i >= 0) list[i] = def;
            else list.Insert(0, def); // nowe → na górę listy
            SaveAll(list, bridge);
        }

        public static void Remove(string id, BridgeClient bridge)
        {
            var list = All();
            list.RemoveAll(d => d.id == id);
            SaveAll(list, bridge);
        }

        // Zmiana użytkownika — odśwież listę.
        public static void NotifyUserChanged() => Changed?.Invoke();
    }

    [Serializable]
    public class WorkoutSeg
    {
        public int dur = 300;   // sekundy
        public int w = 180;     // tempo (sek/km) gdy sport=run, w przeciwnym razie W
        public int w2 = -1;     // koniec RAMPY (-1 = jak w)
        // zakres docelowej mocy: lo < hi, oba >0, w pomiędzy. Puste (-1) = bez zakresu.
        public int lo = -1;
        public int hi = -1;
    }

    [Serializable]
    public class WorkoutBlock
    {
        public int type;                // 0 stały · 1 rampa · 2 interwał · 3 wolny (pauza: MAX, poza skalowaniem)
        public WorkoutSeg[] segs;       // stały/rampa: 1; interwał: work + reszta
        public int reps = 1;            // powtórzeń bloku (interwał)
        // (definicja: koniec rampy = seg.w2)
    }

    [Serializable]
    public class WorkoutDef
    {
        public WorkoutBlock[] blocks;
        public string id = "";
        public string name = "";
        public string sport = "";       // "ride" | "run"
    }

    [Serializable]
    public class WorkoutList { public WorkoutDef[] items; }
}
