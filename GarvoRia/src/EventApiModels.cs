/*
 * Typed shapes for the events API's JSON replies, which EvJson.Parse fills through Unity's
 * JsonUtility, plus helpers that turn a yyyy-MM-dd string into short and long Polish labels.
 * Integer fields hold flags that callers compare against fixed values. For example, the code-entry
 * modal reads already == 1 and platform_ok == 0 from EvUnlockResp. Strings and arrays start out as
 * empty values rather than null, and a few numeric fields carry nonzero starting values.
 */
using System;
using System.Globalization;
using UnityEngine;
using GarvoRia.Events;

namespace GarvoRia
{
    // ==========================================================
    //  Modele JSON. JsonUtility działa wyłącznie na polach publicznych,
    //  stąd struktura trochę rozwlekła. Nazwy pól = nazwy z API (snake_case
    //  zostaje niezmienione, bo JsonUtility dopasowuje je 1:1).
    // ==========================================================

    [Serializable]
    public class EvWaveDto
    {
        public string id = "";
        public string label = "";
        public double start_ms;
        public int on_grid;
        public string state = "";
        public int finished;
        public int joinable;

        /// <summary>
        /// Casting the double to long truncates toward zero, so 1234.9 becomes 1234.
        /// </summary>
        public long StartMs { get { return (long)start_ms; } }
    }

    [Serializable]
    public class EvMeDto
    {
        public int signed;
        public string next_joinable_wave = "";
        public int can_join;
        public int finished;
        public int attempts;
        public double submit_deadline_ms;
        public float kg_locked;
        public string tri_status = "none";
        public string submit_url = "";
        public int can_signup;
        public int can_unsignup;
        public string msg = "";
        public string signup_url = "";
    }

    [Serializable]
    public class EvPartnerzyDto
    {
        public string ciemne = "";
        public string jasne = "";
        public int w;
        public int h;

        /// <summary>
        /// True only when both strings are non-empty and both dimensions are positive. A width or
        /// height of 0 alone is enough to make it false.
        /// </summary>
        public bool Jest { get { return !string.IsNullOrEmpty(ciemne) && !string.IsNullOrEmpty(jasne) && w > 0 && h > 0; } }
    }

    [Serializable]
    public class EvEventDto
    {
        public string id = "";
        public string label = "";
        public string badge = "";
        public string subtitle = "";
        public string desc = "";
        public string[] rules = new string[0];
        public string image_url = "";
        public string date = "";
        public string tz = "Europe/Warsaw";
        public string route_id = "";
        public string route_name = "";
        public int finish_m = 20000;
        public int finish_laps;
        public string dist_label = "";
        public string phase = "upcoming";
        public string access = "";
        public string kind = "";
        public string club_name = "";
        public int is_test;
        public int grid_open_sec = 900;
        public int late_join_sec = 120;
        public int cutoff_sec = 5400;
        public int require_hr;
        public int allow_sim;
        public string min_app = "";
        public string min_panel = "";
        public string platforms = "";
        public EvMeDto me = new EvMeDto();
        public EvWaveDto[] waves = new EvWaveDto[0];
        public EvPartnerzyDto partnerzy = new EvPartnerzyDto();

        public EvWaveDto Wave(string waveId)
        {
            // Returns null for a null waves array or an empty id. Otherwise it scans linearly,
            // skips null entries and returns the first wave whose id matches exactly. It also
            // returns null when no wave matches.
            if (waves == null || string.IsNullOrEmpty(waveId)) return null;
            foreach (var w in waves) if (w != null && w.id == waveId) return w;
            return null;
        }
    }

    /// <summary>
    /// The list reply carries the server clock (server_ms) alongside the event array.
    /// </summary>
    [Serializable] public class EvListResp { public bool ok; public double server_ms; public EvEventDto[] events = new EvEventDto[0]; }
    [Serializable] public class EvJoinResp
    {
        public bool ok; public double server_ms;
        public int start_id; public double start_ms;
        public string wave_id = ""; public string wave_label = ""; public string room = "";
        public string route_id = "";
        public int finish_m; public int finish_laps;
        public float kg_locked; public double cda;
        public int late; public double late_ms;
        /// <summary>
        /// Truncates start_ms the same way as EvWaveDto.StartMs.
        /// </summary>
        public long StartMs { get { return (long)start_ms; } }
    }
    [Serializable]
    public class EvFinishResp
    {
        public bool ok; public double server_ms;
        public int start_id;
        public int place_wave; public int place_all;
        public int riders_wave; public int riders_all;
        public float time_sec;
        public string time_str = "";
        public string gap_str = "";
        public double submit_deadline_ms;
        public string review = "";
        public string reject = "";
        public int repeat;
        public string msg = "";
        public string submit_url = "";
    }

    // Tabela: kolumny z serwera, żeby kolejne eventy nie wymagały zmian w DLL.
    [Serializable]
    public class EvBoardCol
    {
        public string key = "";
        public string label = "";
        public float w = 10f;
        public string align = "l";
    }
    [Serializable]
    public class EvBoardRow
    {
        public int uid;
        public string st = "";
        public int me;
        public string[] cells = new string[0];
    }
    [Serializable]
    public class EvBoardResp
    {
        public bool ok; public double updated_ms; public double server_ms;
        public string title = ""; public string wave = "";
        /// <summary>
        /// my_index starts at -1, which is outside any valid row index. refresh_sec starts at 30.
        /// </summary>
        public int refresh_sec = 30; public int my_index = -1;
        public EvBoardCol[] columns = new EvBoardCol[0];
        public EvBoardRow[] rows = new EvBoardRow[0];
    }

    [Serializable]
    public class EvErrData
    {
        public int status;
        public string next_wave = "";
    }
    [Serializable]
    public class EvErr
    {
        public string code = "";
        public string message = "";
        public string error = "";
        public string reason = "";
        public EvErrData data = new EvErrData();

        /// <summary>
        /// Prefers code and falls back to error, so the result is never null. When code is null or
        /// empty and error is null, it returns "".
        /// </summary>
        public string Code { get { return string.IsNullOrEmpty(code) ? (error ?? "") : code; } }
    }

    [Serializable] public class EvSignupResp { public bool ok; public double server_ms; public int already; public int removed; public string why = ""; public string msg = ""; }
    /// <summary>
    /// platform_ok starts at 1. An instance that never has it set to 0 therefore passes the modal's
    /// platform check.
    /// </summary>
    [Serializable] public class EvUnlockResp { public bool ok; public double server_ms; public int already; public int signed; public string event_id = ""; public string label = ""; public int platform_ok = 1; public string msg = ""; }
    [Serializable] public class EvDnfResp    { public bool ok; public double server_ms; public int closed; public int can_retry; }

    public static class EvJson
    {
        /// <summary>
        /// Returns null for empty input and for any exception from JsonUtility. An exception is
        /// logged as a warning that names the target type, so callers must handle null in both
        /// cases.
        /// </summary>
        public static T Parse<T>(string json) where T : class
        {
            if (string.IsNullOrEmpty(json)) return null;
            try { return JsonUtility.FromJson<T>(json); }
            catch (Exception e)
            {
                Debug.LogWarning("[event] nieczytelny JSON (" + typeof(T).Name + "): " + e.Message);
                return null;
            }
        }

        // DD.MM dla kafelka.
        public static string DateShort(string ymd)
        {
            // Reads fixed positions from a YYYY-MM-DD string: characters 8–9 give the day and 5–6
            // give the month, producing "DD.MM". Any input shorter than 10 characters yields "".
            // The format itself isn't checked.
            if (string.IsNullOrEmpty(ymd) || ymd.Length < 10) return "";
            return ymd.Substring(8, 2) + "." + ymd.Substring(5, 2);
        }

        // "sobota, 16 maja 2026".
        public static string DateLong(string ymd)
        {
            DateTime d;
            // Accepts only the exact yyyy-MM-dd pattern. On failure it returns the input
            // unchanged, or "" when the input is null.
            if (!DateTime.TryParseExact(ymd ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return ymd ?? "";
            string[] months = { "stycznia", "lutego", "marca", "kwietnia", "maja", "czerwca", "lipca",
                "sierpnia", "września", "października", "listopada", "grudnia" };
            string[] days = { "niedziela", "poniedziałek", "wtorek", "środa", "czwartek", "piątek", "sobota" };
            // DayOfWeek numbers Sunday as 0, which is why the days array starts with Sunday. Month
            // runs 1–12, so it is shifted down by one to index the genitive month names.
            return days[(int)d.DayOfWeek] + ", " + d.Day + " " + months[d.Month - 1] + " " + d.Year;
        }
    }
}
