/*
 * Collects a device and crash diagnostic snapshot and posts it as JSON to the league server. On
 * Android, iOS or the TV platform, Boot creates a persistent object with the runner component
 * after the first scene loads, and the runner decides whether to start Send, which waits, builds
 * the payload and posts it once. WyslijLog reuses the same Build but swaps in a filtered view of
 * the current log and reports the outcome through a callback. Build fills device fields from
 * SystemInfo and state from the graphics-safety, memory-watch and low-RAM classes, then layers
 * Android exit reasons, Android memory info and TV death details on top. Log files are found by
 * sorting ride-*.log newest-first by write time, and e-mail-shaped text is masked before sending.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace GarvoRia
{
    /// <summary>Raport diagnostyczny start-crashu (odpowiednik Tools/generate_start_crash_diag.cjs, ale
    /// Z URZĄDZENIA KONKRETNEGO UŻYTKOWNIKA). Jeżeli poprzednia sesja zginęła przy starcie — wysyła na
    /// serwer ligi jeden POST z identyfikacją urządzenia + ostatnimi liniami poprzedniego loga, do
    /// tabeli <c>lrd_start_crash_reports</c> (na której robi <c>Tools/pull_start_crash_diag.cjs</c>).
    /// Raport idzie bez pytania użytkownika. Nie wysyłamy gdy poprzednia sesja skończyła normalnie ani
    /// gdy nie ma crasha (nie zasypujemy tabeli).</summary>
    public static class GarvoRiaDiagReport
    {
        /// <summary>
        /// Endpoint shared by the start-crash report and the player-requested log upload.
        /// </summary>
        private const string Url = "https://ride-league.example/wp-json/league/v1/ride/diag";
        /// <summary>
        /// Trailing lines PrevLogTail takes from the previous session's log, before its
        /// 8000-character cap.
        /// </summary>
        private const int LogTailLines = 40;
        /// <summary>
        /// Real-time delay before Send builds the report; WaitForSecondsRealtime keeps counting
        /// even when Time.timeScale is zero.
        /// </summary>
        private const float DelaySec = 6f;

        /// <summary>
        /// Runs once after the first scene loads; on other platforms it returns before creating
        /// anything, so no report is ever sent there.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // Niezależnie od flagi -garvoria-dev — tu chodzi o aktualizację tablicy bez czekania na gracza,
            // a nie o UI (raportuje to samo urządzenie).
            if (Application.platform != RuntimePlatform.Android
                && Application.platform != RuntimePlatform.IPhonePlayer
                && !BramevelPlatforma.Telewizor) return;
            // DontDestroyOnLoad keeps the runner alive across scene changes so the delayed
            // coroutine is not cut off by a scene load.
            var go = new GameObject("GarvoRiaDiagReport");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<GarvoRiaDiagReportRunner>();
        }

        public static IEnumerator Send(bool died)
        {
            // Build runs after the delay, so stage and memory values reflect this moment rather
            // than boot time.
            yield return new WaitForSecondsRealtime(DelaySec);
            Payload p = null;
            // A Build failure is only logged; the null payload then ends the coroutine without any
            // request.
            try { p = Build(died); }
            catch (Exception e) { Debug.LogWarning("[diag] raport nieudany: " + e.Message); }
            if (p == null) yield break;
            string json = JsonUtility.ToJson(p);
            using (var req = new UnityWebRequest(Url, "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                req.timeout = 10;
                yield return req.SendWebRequest();
                // The response code is only logged; nothing is retried or reported back.
                Debug.Log("[diag] raport wyslany: " + req.responseCode + " (" + json.Length + " B)");
            }
        }

        /// <summary>Wysyła BIEŻĄCY log (podgląd z <see cref="BiezacyLog"/>) na żądanie gracza.
        /// Zwraca true tylko gdy serwer POTWIERDZIŁ przyjęcie (sukces + 200).</summary>
        public static IEnumerator WyslijLog(Action<bool> gotowe)
        {
            Payload p = null;
            try
            {
                // Build(false) supplies the device snapshot, then kind, log_tail and session are
                // overwritten for a player upload.
                p = Build(false);
                p.kind = "log";
                p.log_tail = BiezacyLog();
                // The time suffix keeps several uploads from one session distinct on the server.
                p.session = SessionId() + "-" + DateTime.Now.ToString("HHmmss");
            }
            catch (Exception e) { Debug.LogWarning("[diag] log nieudany: " + e.Message); }
            // If the log read throws after Build succeeded, p is already set, so the request still
            // goes out with the fields filled so far.
            if (p == null) { gotowe?.Invoke(false); yield break; }
            string json = JsonUtility.ToJson(p);
            using (var req = new UnityWebRequest(Url, "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                req.timeout = 15;
                yield return req.SendWebRequest();
                // Both a transport success and exactly HTTP 200 are required; any other 2xx code
                // counts as failure.
                bool ok = req.result == UnityWebRequest.Result.Success && req.responseCode == 200;
                Debug.Log("[diag] log na zadanie gracza: " + req.responseCode + " (" + json.Length + " B)");
                gotowe?.Invoke(ok);
            }
        }

        /// <summary>Pisarz loga (<see cref="Debug"/>) trzyma bieżący plik otwarty → czyta się
        /// przez FileShare.ReadWrite. Do podglądu trafiają linie [pilot]/[esc]/[ui]/[bt] sprzed
        /// ostatnich 30 linii oraz same ostatnie linie.</summary>
        private static string BiezacyLog()
        {
            string dir = Path.Combine(BramevelPlatforma.Dane, "logs");
            if (!Directory.Exists(dir)) return "";
            string[] files = Directory.GetFiles(dir, "ride-*.log");
            if (files.Length == 0) return "";
            // Newest-first by last write time, so files[0] is the log still being written by this
            // session.
            Array.Sort(files, (a, b) => File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a)));
            var lines = new List<string>();
            // FileShare.ReadWrite lets this open a file the logger holds open for writing.
            using (var fs = new FileStream(files[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs)) { string ln; while ((ln = sr.ReadLine()) != null) lines.Add(ln); }
            int start = Mathf.Max(0, lines.Count - 30);
            var ogon = new StringBuilder();
            for (int i = start; i < lines.Count; i++) ogon.Append(lines[i]).Append('\n');
            // Keeps only the last 2500 characters of the tail, which can cut its first line
            // mid-way.
            string ogonTxt = ogon.Length > 2500 ? ogon.ToString(ogon.Length - 2500, 2500) : ogon.ToString();
            var pomost = new StringBuilder();
            // Device and connection lines from the earlier part, in file order; the check runs
            // before each append, so the total can exceed 1500 by one line.
            for (int i = 0; i < start && pomost.Length < 1500; i++)
                if (lines[i].Contains("[pilot] urządzenie") || lines[i].Contains("[pilot] podłączone"))
                    pomost.Append(lines[i]).Append('\n');
            // Room left for tagged lines: 7900 minus bridge and tail, minus 60 for the separators.
            // With a 300-character bridge and a 2500-character tail, 5040 remain.
            int budget = 7900 - pomost.Length - ogonTxt.Length - 60;
            var wybrane = new List<string>();
            // Walks backwards from just before the tail so the most recent tagged lines win; it
            // stops at the first line that does not fit, even if shorter older ones would. Device
            // lines are skipped because the bridge already holds them.
            for (int i = start - 1; i >= 0; i--)
            {
                string l = lines[i];
                if (l.Contains("[pilot] urządzenie")) continue;
                if (!l.Contains("[pilot]") && !l.Contains("[esc]") && !l.Contains("[ui]") && !l.Contains("[bt]")) continue;
                if (l.Length + 1 > budget) break;
                wybrane.Add(l); budget -= l.Length + 1;
            }
            // Restores chronological order after the backward walk.
            wybrane.Reverse();
            var sb = new StringBuilder(8000);
            sb.Append(pomost).Append("--- [pilot] [esc] [ui] [bt] ---\n");
            foreach (string w in wybrane) sb.Append(w).Append('\n');
            sb.Append("--- ostatnie linie ---\n").Append(ogonTxt);
            return BezMaili(sb.ToString());
        }

        private static string BezMaili(string s) => Regex.Replace(s,
            @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}", "[e-mail]");

        /// <summary>
        /// Public fields let JsonUtility.ToJson write each one under its own name; flags are ints
        /// holding 1 or 0.
        /// </summary>
        [Serializable]
        private class Payload
        {
            public string build, app_ver, device, os, cpu, gpu, gpu_ver, gpu_vendor, gfx_api;
            public int ram, vram, gfx_level, crashes, died;
            public int exit_reason, exit_status, exit_importance;
            public string exit_desc, exit_time;
            public string log_tail, session;
            public string stage, died_stage;
            public int gles30, shader_level, compute;
            public int low_memory;
            public long pss, rss;
            public long avail_mem;
            public string kind;
            public int last_pss, peak_pss;
            public int lowram;
        }

        private static Payload Build(bool died)
        {
            // Wersja (commit) BIEŻĄCEGO buildu.
            string bld = "";
            // A missing stamp asset or a load error leaves build empty.
            try { var ts = Resources.Load<TextAsset>("GarvoRiaBuildStamp"); if (ts != null) bld = ts.text.Trim(); } catch (Exception) { }
            var p = new Payload
            {
                build = bld,
                app_ver = Application.version,
                device = SystemInfo.deviceModel,
                os = SystemInfo.operatingSystem,
                cpu = SystemInfo.processorType,
                gpu = SystemInfo.graphicsDeviceName,
                gpu_ver = SystemInfo.graphicsDeviceVersion,
                gpu_vendor = SystemInfo.graphicsDeviceVendor,
                gfx_api = SystemInfo.graphicsDeviceType.ToString(),
                ram = SystemInfo.systemMemorySize,
                vram = SystemInfo.graphicsMemorySize,
                gfx_level = GarvoRiaGfxSafe.Level,
                crashes = GarvoRiaGfxSafe.Crashes,
                died = died ? 1 : 0,
                log_tail = PrevLogTail(),
                session = SessionId(),
                stage = GarvoRiaGfxSafe.Stage,
                died_stage = GarvoRiaGfxSafe.DiedStage,
                gles30 = GarvoRiaGfxSafe.Gles30 ? 1 : 0,
                shader_level = SystemInfo.graphicsShaderLevel,
                compute = SystemInfo.supportsComputeShaders ? 1 : 0,
                kind = GarvoRiaGfxSafe.PrevKind,
                last_pss = GarvoRiaMemWatch.PrevLastPssMb,
                peak_pss = GarvoRiaMemWatch.PrevPeakPssMb,
                lowram = GarvoRiaLowRam.Active ? 1 : 0,
            };
            // Order matters: FillZgonTv runs last so it can overwrite kind and died_stage and
            // prepend to the log_tail set above.
            FillExitInfo(p);
            FillMemInfo(p);
            FillZgonTv(p, died);
            return p;
        }

        // tvOS — żadnego UnityPlayer/ActivityManager, sygnałem zgonu jest watcher
        // wolnej pamięci (GarvoRiaMemWatch)
        private static void FillZgonTv(Payload p, bool died)
        {
            if (!BramevelPlatforma.Telewizor) return;
            long wolne = GarvoRiaMemWatch.WolneDoLimituMb();
            // A negative value means unknown, so avail_mem keeps its default.
            if (wolne >= 0) p.avail_mem = wolne;
            // Death details are added only when the caller reports a death and the memory watcher
            // flagged one on the previous TV session.
            if (!died || !GarvoRiaMemWatch.PrevZgonTv) return;
            int min = GarvoRiaMemWatch.PrevWolneMinMb;
            // A known minimum under 200 MB is classed as lowmem, e.g. 150 gives lowmem, 250 or a
            // negative value gives unknown.
            p.kind = min >= 0 && min < 200 ? "lowmem" : "unknown";
            p.died_stage = GarvoRiaMemWatch.PrevEtapTv;
            p.exit_desc = $"tvOS: poprzednia sesja zginela na ekranie ({(p.died_stage.Length > 0 ? p.died_stage : "?")}), " +
                          $"wolne do limitu: ostatnio {GarvoRiaMemWatch.PrevWolneMb} MB, najmniej {min} MB";
            // Prefixing puts the death summary on the first line of the sent log.
            p.log_tail = "[zgon] " + p.exit_desc + "\n" + p.log_tail;
        }

        private static void FillExitInfo(Payload p)
        {
            if (Application.platform != RuntimePlatform.Android) return;
            try
            {
                using (var up = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
                using (var act = up.GetStatic<AndroidJavaObject>("currentActivity"))
                using (var am = act.Call<AndroidJavaObject>("getSystemService", "activity"))
                using (var list = am.Call<AndroidJavaObject>("getHistoricalProcessExitReasons", Application.identifier, 0, 3))
                {
                    if (list == null) return;
                    int n = list.Call<int>("size");
                    if (n <= 0) return;
                    using (var ei = list.Call<AndroidJavaObject>("get", 0))
                    {
                        p.exit_reason = ei.Call<int>("getReason");
                        p.exit_status = ei.Call<int>("getStatus");
                        p.exit_importance = ei.Call<int>("getImportance");
                        p.exit_desc = ei.Call<string>("getDescription");
                        long ts = ei.Call<long>("getTimestamp");
                        // The timestamp is milliseconds since the Unix epoch, shown in device
                        // local time.
                        p.exit_time = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                            .AddMilliseconds(ts).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
                        // A separate try keeps the fields already read if the memory getters fail.
                        try { p.pss = ei.Call<long>("getPss"); p.rss = ei.Call<long>("getRss"); }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception e) { p.exit_desc = "ExitInfo blad: " + e.Message; }
        }

        /// <summary>
        /// Any failure is swallowed, leaving avail_mem and low_memory at 0.
        /// </summary>
        private static void FillMemInfo(Payload p)
        {
            if (Application.platform != RuntimePlatform.Android) return;
            try
            {
                using (var up = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
                using (var act = up.GetStatic<AndroidJavaObject>("currentActivity"))
                using (var am = act.Call<AndroidJavaObject>("getSystemService", "activity"))
                using (var mi = new AndroidJavaObject("android.app.ActivityManager$MemoryInfo"))
                {
                    am.Call("getMemoryInfo", mi);
                    // Bytes shifted right by 20 give MiB, e.g. 2147483648 becomes 2048.
                    p.avail_mem = mi.Get<long>("availMem") >> 20;
                    p.low_memory = mi.Get<bool>("lowMemory") ? 1 : 0;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Uses the newest log file's name as the session id; with no logs or an error it falls
        /// back to a local timestamp.
        /// </summary>
        private static string SessionId()
        {
            try
            {
                string dir = Path.Combine(BramevelPlatforma.Dane, "logs");
                if (Directory.Exists(dir))
                {
                    string[] f = Directory.GetFiles(dir, "ride-*.log");
                    if (f.Length > 0)
                    {
                        Array.Sort(f, (a, b) => File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a)));
                        return Path.GetFileNameWithoutExtension(f[0]);
                    }
                }
            }
            catch (Exception) { }
            return "s-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
        }

        /// <summary>
        /// Takes the second-newest log, the previous session, since the current session writes the
        /// newest; fewer than two files gives an empty string.
        /// </summary>
        private static string PrevLogTail()
        {
            try
            {
                string dir = Path.Combine(BramevelPlatforma.Dane, "logs");
                if (!Directory.Exists(dir)) return "";
                string[] f = Directory.GetFiles(dir, "ride-*.log");
                if (f.Length < 2) return "";
                Array.Sort(f, (a, b) => File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a)));
                string[] lines = File.ReadAllLines(f[1]);
                int start = Mathf.Max(0, lines.Length - LogTailLines);
                var sb = new StringBuilder(4096);
                for (int i = start; i < lines.Length; i++) sb.Append(lines[i]).Append('\n');
                // Keeps only the last 8000 characters of those lines.
                string s = sb.Length > 8000 ? sb.ToString(sb.Length - 8000, 8000) : sb.ToString();
                return Regex.Replace(s, @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}", "[e-mail]");
            }
            catch (Exception) { return ""; }
        }
    }
}
