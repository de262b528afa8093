using System;
using System.Collections.Generic;
using UnityEngine;

namespace GarvoRia {

    // Dziennik jazdy: XP, dni aktywności, ostatnie jazdy i tydzień – osobno rower i bieg, per użytkownik.
    // Liczone lokalnie po ukończeniu jazdy; po zalogowaniu nadpisywane statystykami z serwera (ApplyServer).
    public static class RideLog {

        public const float XpPerKm = 10f;
        public const float XpPerLevel = 1000f;  // 1 poziom = 1000 XP

        static string KeyXp => K("xp");
        static string KeyDays => K("activeDays");
        static string KeyLastDay => K("lastRideDay");
        static string KeyRecent => K("recentRides");
        static string KeyWeekStart => K("week.start");

        public static event Action Changed;   // profil odświeża się po zmianie danych

        public static float Xp => PlayerPrefs.GetFloat(KeyXp, 0f);
        /// <summary>
        /// Example: 2500 XP gives level 3 with 500 XP into it.
        /// </summary>
        public static int Level => 1 + (int)(Xp / XpPerLevel);                 // 1 + floor(xp/1000)
        public static float LevelXpInto => Xp % XpPerLevel;                    // XP w bieżącym poziomie
        public static int RunLevel => 1 + (int)(RunXp / XpPerLevel);
        public static float RunLevelXpInto => RunXp % XpPerLevel;
        public static int ActiveDays => PlayerPrefs.GetInt(KeyDays, 0);

        /// <summary>
        /// Every key carries the logged-in user id, so switching users reads a separate journal;
        /// with no id stored, user 0 is used.
        /// </summary>
        static string K(string s) => "bramevel.u" + PlayerPrefs.GetInt("bramevel.userId", 0) + "." + s;

        public static float WeekMinutes(int dow) => PlayerPrefs.GetFloat(K("week.d" + dow), 0f);   // 0 = poniedziałek

        // Suma tygodnia roweru: czas, dystans i kcal.
        public static float WeekTimeSec => PlayerPrefs.GetFloat(K("week.timeSec"), 0f);
        public static float WeekDistM => PlayerPrefs.GetFloat(K("week.distM"), 0f);
        public static float WeekKcal => PlayerPrefs.GetFloat(K("week.kcal"), 0f);
        // Ten sam dziennik tygodnia – tylko biegi (osobne liczniki run.*); tydzień zeruje się razem z rowerowym.
        public static float RunWeekMinutes(int dow) => PlayerPrefs.GetFloat(K("run.week.d" + dow), 0f);
        public static float RunWeekTimeSec => PlayerPrefs.GetFloat(K("run.week.timeSec"), 0f);
        public static float RunWeekDistM => PlayerPrefs.GetFloat(K("run.week.distM"), 0f);
        public static float RunWeekKcal => PlayerPrefs.GetFloat(K("run.week.kcal"), 0f);
        public static float RunXp => PlayerPrefs.GetFloat(K("run.xp"), 0f);   // XP biegów (osobna pula)

        public static bool FromServer => PlayerPrefs.GetString(KeyServer, "") == "1";   // dane z serwera (zalogowany)
        static string KeyServer => K("fromServer");

        public static List<Entry> Recent() {
            // A missing key parses "{}" into an empty wrapper, so callers always get a list, never
            // null.
            var w = JsonUtility.FromJson<Wrap>(PlayerPrefs.GetString(KeyRecent, "{}"));
            return w == null || w.items == null ? new List<Entry>() : w.items;
        }

        // Wyścigi ligi z ostatnich statystyk serwera.
        static string KeyLeague => K("leagueStarts");

        public static List<StatsEvent> LeagueStarts() {
            var w = JsonUtility.FromJson<LeagueWrap>(PlayerPrefs.GetString(KeyLeague, "{}"));
            return w == null || w.items == null ? new List<StatsEvent>() : w.items;
        }

        // Etykieta dnia jazdy: DZIŚ, WCZORAJ albo liczba dni temu.
        public static string WhenLabel(string date) {
            if (!DateTime.TryParse(date, out DateTime d)) return "";
            // Dates in the future count as today, because any non-positive difference returns
            // DZIŚ.
            int days = (DateTime.Today - d.Date).Days;
            if (days <= 0) return "DZIŚ";
            return days == 1 ? "WCZORAJ" : days + " DNI TEMU";
        }

        [Serializable] public class Entry { public string name; public float km, sec; public int avgW; public string date; public string rideId; public int fit; public string sport; public int pace; }
        [Serializable] class Wrap { public List<Entry> items = new List<Entry>(); }
        [Serializable] class LeagueWrap { public List<StatsEvent> items = new List<StatsEvent>(); }

        // Nadpisuje lokalny widok statystykami serwera: XP, dni, ostatnie jazdy, wyścigi ligi, tydzień dzień po dniu.
        // Zapisuje w PlayerPrefs, żeby Profil i offline pokazywały ostatni stan serwera do następnej synchronizacji.
        public static void ApplyServer(BridgeMsg m) {
            if (m == null) return;
            // Server values replace local ones outright rather than adding to them, so rides
            // recorded locally before this call are lost from the totals.
            PlayerPrefs.SetFloat(KeyXp, (float)m.stXp);
            PlayerPrefs.SetInt(KeyDays, m.stDays);
            var items = new List<Entry>();
            if (m.stRecent != null)
                foreach (var r in m.stRecent)
                    if (r != null) items.Add(new Entry { name = r.name ?? "", km = r.km, sec = r.sec, avgW = r.avgW, date = r.date ?? "", rideId = r.rideId ?? "", fit = r.fit, sport = r.sport ?? "", pace = r.pace });
            PlayerPrefs.SetString(KeyRecent, JsonUtility.ToJson(new Wrap { items = items }));
            // The server's first recent ride is taken as the newest, and its date becomes the last
            // active day so a local ride on the same day does not add another active day.
            if (items.Count > 0) PlayerPrefs.SetString(KeyLastDay, items[0].date ?? "");   // ostatnia aktywność
            var events = new List<StatsEvent>();
            if (m.stEvents != null)
                foreach (var ev in m.stEvents)
                    if (ev != null && !string.IsNullOrEmpty(ev.id)) events.Add(ev);
            PlayerPrefs.SetString(KeyLeague, JsonUtility.ToJson(new LeagueWrap { items = events }));
            // Without a server week start, the current local Monday is stored so the next
            // EnsureWeek does not wipe the just-written week.
            string wk = string.IsNullOrEmpty(m.stWeekStart) ? MondayOf(DateTime.Today) : m.stWeekStart;
            PlayerPrefs.SetString(KeyWeekStart, wk);
            // tydzień: dni wysłane przez serwer, brakujące = zero
            for (int i = 0; i < 7; i++)
                PlayerPrefs.SetFloat(K("week.d" + i), m.stWeekMin != null && i < m.stWeekMin.Length ? m.stWeekMin[i] : 0f);
            PlayerPrefs.SetFloat(K("week.timeSec"), m.stWeekTime);
            PlayerPrefs.SetFloat(K("week.distM"), m.stWeekDist);
            PlayerPrefs.SetFloat(K("week.kcal"), m.stWeekKcal);
            for (int i = 0; i < 7; i++)
                PlayerPrefs.SetFloat(K("run.week.d" + i), m.stRunWeekMin != null && i < m.stRunWeekMin.Length ? m.stRunWeekMin[i] : 0f);
            PlayerPrefs.SetFloat(K("run.week.timeSec"), m.stRunWeekTime);
            PlayerPrefs.SetFloat(K("run.week.distM"), m.stRunWeekDist);
            PlayerPrefs.SetFloat(K("run.week.kcal"), m.stRunWeekKcal);
            PlayerPrefs.SetFloat(K("run.xp"), m.stRunXp);
            PlayerPrefs.SetString(KeyServer, "1");
            PlayerPrefs.Save();
            // stWeekDist is in metres; dividing by XpPerLevel (1000) turns it into km only for the
            // log.
            Debug.Log($"[dziennik] statystyki z serwera: {m.stXp} XP, poziom {m.stLevel}, {m.stDays} dni, {items.Count} ostatnich, tydzień od {wk}: {m.stWeekDist / XpPerLevel:F1} km");
            Changed?.Invoke();
        }

        public static void Record(string routeName, float distM, float timeSec, int avgW, bool bieg = false, float kg = 0f) {
            // Rides under 500 m or 60 s leave no trace: no XP, day, recent entry or week total.
            if (distM < 500f || timeSec < 60f) return;   // krótszych nie zalicza
            // XpPerLevel happens to equal 1000 and is used as the metres-to-km divisor. Example:
            // 12500 m gives 12.5 km and 125 XP.
            float km = distM / XpPerLevel;            // dist/1000
            DateTime today = DateTime.Today;
            string day = today.ToString("yyyy-MM-dd");
            // XP: osobne pule roweru i biegu.
            if (bieg) PlayerPrefs.SetFloat(K("run.xp"), RunXp + km * XpPerKm);
            else PlayerPrefs.SetFloat(KeyXp, Xp + km * XpPerKm);
            // licznik dni
            if (PlayerPrefs.GetString(KeyLastDay, "") != day) { PlayerPrefs.SetString(KeyLastDay, day); PlayerPrefs.SetInt(KeyDays, ActiveDays + 1); }
            // ostatnie jazdy (max 30)
            var list = Recent();
            // Pace is seconds per km for runs only. Example: 1800 s over 6 km gives 300.
            list.Insert(0, new Entry { name = routeName ?? "", km = km, sec = timeSec, avgW = bieg ? 0 : avgW, date = day, sport = bieg ? "run" : "", pace = bieg && km > 0 ? Mathf.RoundToInt(timeSec / km) : 0 });
            while (list.Count > 30) list.RemoveAt(list.Count - 1);
            PlayerPrefs.SetString(KeyRecent, JsonUtility.ToJson(new Wrap { items = list }));
            // tydzień (pon–ndz, czas lokalny): osobne liczniki roweru i biegu
            EnsureWeek(MondayOf(today));
            // DayOfWeek counts from Sunday as 0; shifting by 6 mod 7 makes Monday 0 and Sunday 6.
            int dow = ((int)today.DayOfWeek + 6) % 7;
            if (bieg) {
                PlayerPrefs.SetFloat(K("run.week.d" + dow), RunWeekMinutes(dow) + timeSec / 60f);
                PlayerPrefs.SetFloat(K("run.week.timeSec"), RunWeekTimeSec + timeSec);
                PlayerPrefs.SetFloat(K("run.week.distM"), RunWeekDistM + distM);
                // A body mass of 20 kg or less is treated as unknown and replaced by 75 kg.
                // Example: 75 kg over 10 km gives 750 kcal.
                PlayerPrefs.SetFloat(K("run.week.kcal"), RunWeekKcal + (kg > 20f ? kg : 75f) * km);   // kcal ≈ masa × km
            } else {
                PlayerPrefs.SetFloat(K("week.d" + dow), WeekMinutes(dow) + timeSec / 60f);
                PlayerPrefs.SetFloat(K("week.timeSec"), WeekTimeSec + timeSec);
                PlayerPrefs.SetFloat(K("week.distM"), WeekDistM + distM);
                // Average watts times seconds divided by 1000 is work in kJ, used as kcal.
                // Example: 200 W for 3600 s gives 720.
                PlayerPrefs.SetFloat(K("week.kcal"), WeekKcal + avgW * timeSec / XpPerLevel);   // kcal ≈ praca w kJ
            }
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        // Zmiana zalogowanego użytkownika: powiadamia nasłuchujących, żeby odczytali dane nowego użytkownika.
        public static void NotifyUserChanged() => Changed?.Invoke();

        // Otwiera nowy tydzień, jeśli się zmienił, i zapisuje.
        public static void Touch() { EnsureWeek(MondayOf(DateTime.Today)); PlayerPrefs.Save(); }

        // Nowy tydzień (od poniedziałku) zeruje liczniki tygodnia roweru i biegu.
        static string MondayOf(DateTime day) => day.AddDays(-(((int)day.DayOfWeek + 6) % 7)).ToString("yyyy-MM-dd");
        static void EnsureWeek(string week) {
            // Only a differing stored Monday resets the counters, so repeated calls within a week
            // are no-ops.
            if (PlayerPrefs.GetString(KeyWeekStart, "") == week) return;
            PlayerPrefs.SetString(KeyWeekStart, week);
            for (int i = 0; i < 7; i++) PlayerPrefs.SetFloat(K("week.d" + i), 0f);
            PlayerPrefs.SetFloat(K("week.timeSec"), 0f);
            PlayerPrefs.SetFloat(K("week.distM"), 0f);
            PlayerPrefs.SetFloat(K("week.kcal"), 0f);
            for (int i = 0; i < 7; i++) PlayerPrefs.SetFloat(K("run.week.d" + i), 0f);   // tydzień biegów
            PlayerPrefs.SetFloat(K("run.week.timeSec"), 0f);
            PlayerPrefs.SetFloat(K("run.week.distM"), 0f);
            PlayerPrefs.SetFloat(K("run.week.kcal"), 0f);
        }
    }
}
