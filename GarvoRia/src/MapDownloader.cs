/*
 * Keeps the world packs on disk in step with a map server. It fetches the platform's index.json,
 * merges overrides.json entries onto it, and downloads pack files and checks them by SHA-256.
 * CoEnsureMap and CoCheckUpdate both start from CoFetchIndex, whose merged index feeds CoDownload.
 * CoDownload streams into a .part file, hashes it on a worker thread, then moves it into place, or
 * to .new when the pack is open. Each accepted pack gets a .sha sidecar that LocalSha reads later,
 * so IsCurrent can compare against the index without rehashing; sizes from the last good index are
 * cached in a static dictionary read by RozmiarPaczki.
 */
using System.IO;
using System.Collections;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace GarvoRia
{
    /// <summary>
    /// POBIERANIE PACZEK SWIATA Z SERWERA.
    ///
    /// index.json / overrides.json sa zrodlem prawdy o paczkach: nazwa, rozmiar,
    /// sha256, minimalna wersja gry, miniatura. Bez indeksu zostaja wbudowane
    /// paczki — gra musi dzialac ZAWSZE, bez serwera.
    /// </summary>
    public static class MapDownloader
    {
        // URL serwera map. Trzy miejsca (priorytet malejaco):
        //   1) arg CLI -garvoria-mapsurl <URL>   — do testow lokalnych
        //   2) PlayerPrefs "bramevel.mapsUrl" — nadpisanie po buildzie
        //   3) DefaultBaseUrl — produkcja
        private const string DefaultBaseUrl = "https://maps.example/download/maps2/";
        /// <summary>
        /// Seconds without measurable progress before CoDownload aborts a transfer; progress only
        /// counts as movement when it rises by more than 0.0005 of the whole.
        /// </summary>
        private const float StallSec = 60f;
        public static string BaseUrl
        {
            get
            {
                string[] args = System.Environment.GetCommandLineArgs();
                // The loop stops one short of the end so args[i + 1] always exists. A flag given
                // last, or followed by an empty string, is ignored and the lookup falls through to
                // PlayerPrefs.
                for (int i = 0; i < args.Length - 1; i++)
                    if (args[i] == "-garvoria-mapsurl" && args[i + 1].Length > 0)
                        return args[i + 1];
                string p = PlayerPrefs.GetString("bramevel.mapsUrl", "");
                if (!string.IsNullOrEmpty(p)) return p;
                return DefaultBaseUrl;
            }
        }
        /// <summary>
        /// Trailing slashes are trimmed before the platform folder is appended, so a base of "a/"
        /// and a base of "a" both give "a/&lt;tag&gt;/".
        /// </summary>
        private static string PlatformUrl { get { return BaseUrl.TrimEnd('/') + "/" + WorldBundleManager.PlatformTag + "/"; } }
        public static string AdresPlatformy
        {
            get { return PlatformUrl; }
        }

        /// <summary>
        /// Public lowercase fields let JsonUtility fill them straight from the JSON keys. size and
        /// card_size are byte counts, and an empty url means file is also the download path.
        /// </summary>
        [System.Serializable]
        public class MapEntry
        {
            public string id;
            public string file;
            public string sha256;
            public long size;
            public string url;          // alternatywna sciezka wzgledna
            public string min_game;     // ponizej tej wersji gry wpis jest NIEWAZNY
            public string card;         // miniatura
            public string card_sha256;
            public long card_size;
            public string card_kiedy;
        }
        /// <summary>
        /// Entries here replace or add to index entries by id; the shape matches the index without
        /// platform or gameVersion.
        /// </summary>
        [System.Serializable]
        public class MapOverrides
        {
            public int format;
            public MapEntry[] maps;
        }
        [System.Serializable]
        public class MapIndex
        {
            public int format;
            public string platform;
            public string gameVersion;
            public MapEntry[] maps;
        }

        // ZNANE ROZMIARY PACZEK (id -> bajty), zapamietane po udanym pobraniu indeksu.
        private static readonly Dictionary<string, long> rozmiary = new Dictionary<string, long>();

        /// Ile bajtow wazy paczka: 1) rozmiar ze znanego indeksu, 2) plik na dysku.
        /// 0 = naprawde nie wiemy (brak w indeksie i na dysku).
        public static long RozmiarPaczki(string id)
        {
            // An empty id gives 0, the same answer as an unknown pack.
            if (string.IsNullOrEmpty(id)) return 0;
            long r;
            // After a successful index fetch the server's size wins over any file on disk.
            if (rozmiary.TryGetValue(id, out r)) return r;
            try
            {
                string p = WorldBundleManager.BundlePath(id);
                // Falls back to the pending path when the main pack file is absent; IO errors are
                // logged and reported as size 0.
                if (!File.Exists(p)) p = WorldBundleManager.NewPath(id);
                if (File.Exists(p)) return new FileInfo(p).Length;
            }
            catch (System.Exception x) { Debug.LogWarning("[mapy] rozmiar paczki " + id + ": " + x.Message); }
            return 0;
        }

        /// Pobiera index.json serwera, potem overrides.json z tego samego kanalu
        /// i SKLADA je na indeksie. done(null) = brak sieci albo blad overrides.json —
        /// zostaje sama wbudowana paczka.
        public static IEnumerator CoFetchIndex(System.Action<MapIndex> done, int timeoutSec = 15)
        {
            using (UnityWebRequest req = UnityWebRequest.Get(PlatformUrl + "index.json"))
            {
                req.timeout = timeoutSec;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("[mapy] index.json niedostepny: " + req.error);
                    done(null);
                    yield break;
                }
                MapIndex idx = null;
                try { idx = JsonUtility.FromJson<MapIndex>(req.downloadHandler.text); }
                catch (System.Exception e) { Debug.LogError("[mapy] zepsuty index.json: " + e.Message); }
                // A parsed index whose maps array is null is passed on as is, with no overrides
                // applied and no sizes cached; the callers in this class check maps for null.
                if (idx == null || idx.maps == null) { done(idx); yield break; }
                // Wpis z niepoprawna sciezka pliku albo url = wpisu nie ma.
                idx.maps = System.Array.FindAll(idx.maps, m => m == null ||
                    ((string.IsNullOrEmpty(m.file) || SafeRel(m.file)) &&
                     (string.IsNullOrEmpty(m.url) || SafeRel(m.url))));
                // Null entries pass the filter untouched, while an entry whose file or url fails
                // SafeRel is dropped. ovOk is set by the callback before the nested coroutine
                // ends. If overrides fail, the whole index is discarded and no sizes are cached,
                // so the caller sees the same result as having no network.
                bool ovOk = true;
                yield return CoApplyOverrides(idx, timeoutSec, ok => ovOk = ok);
                if (ovOk) ZapamietajRozmiary(idx);
                done(ovOk ? idx : null);
            }
        }

        /// <summary>
        /// Only entries with an id and a positive size are stored. A later index overwrites values
        /// per id but never removes ids that are missing from it.
        /// </summary>
        private static void ZapamietajRozmiary(MapIndex idx)
        {
            foreach (MapEntry e in idx.maps)
                if (e != null && !string.IsNullOrEmpty(e.id) && e.size > 0) rozmiary[e.id] = e.size;
        }

        private static IEnumerator CoApplyOverrides(MapIndex idx, int timeoutSec, System.Action<bool> done)
        {
            using (UnityWebRequest req = UnityWebRequest.Get(PlatformUrl + "overrides.json"))
            {
                req.timeout = timeoutSec;
                yield return req.SendWebRequest();
                // Brak overrides.json (404, albo brak pliku przy file://) = indeks bez zmian.
                if (req.responseCode == 404 ||
                    (req.result != UnityWebRequest.Result.Success && PlatformUrl.StartsWith("file:", System.StringComparison.OrdinalIgnoreCase))) { done(true); yield break; }
                // Any other failure, such as a non-404 HTTP error over http, reports false, which
                // makes CoFetchIndex hand back null.
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("[mapy] overrides.json niedostepny: " + req.error + " — traktuje jak brak indeksu");
                    done(false);
                    yield break;
                }

                MapOverrides ov = null;
                try { ov = JsonUtility.FromJson<MapOverrides>(req.downloadHandler.text); }
                catch (System.Exception e) { Debug.LogError("[mapy] zepsuty overrides.json: " + e.Message); }
                // A null parse result or a null maps array reports false.
                if (ov == null || ov.maps == null) { done(false); yield break; }

                // Keeps one winning override per id: the entry needs id, file and sha256, safe
                // paths, and a min_game this build meets. Among several for one id the highest
                // min_game wins, and ties keep the first seen. Example: on game 0.3.22, entries
                // for "x" with 0.3.20 and 0.3.22 leave the 0.3.22 one.
                var payloads = new System.Collections.Generic.Dictionary<string, MapEntry>();
                foreach (MapEntry e in ov.maps)
                {
                    if (e == null) continue;
                    if (string.IsNullOrEmpty(e.id) || string.IsNullOrEmpty(e.file) ||
                        string.IsNullOrEmpty(e.sha256)) continue; // niepelna ramka = wpisu nie ma
                    if (!SafeRel(e.file)) continue;
                    if (!string.IsNullOrEmpty(e.url) && !SafeRel(e.url)) continue;
                    if (!GameAtLeast(e.min_game)) continue;   // za niska wersja gry = wpisu nie ma
                    MapEntry old;
                    if (!payloads.TryGetValue(e.id, out old) || CompareVer(old.min_game, e.min_game) < 0)
                        payloads[e.id] = e;
                }
                // No usable overrides still counts as success, and the filtered index stays
                // unchanged.
                if (payloads.Count == 0) { done(true); yield break; }
                // An override replaces the index entry at the same position, or is appended when
                // its id is new. The override object itself goes into the index, so card fields
                // copied into it travel with it.
                List<MapEntry> pub = new List<MapEntry>(idx.maps);
                foreach (KeyValuePair<string, MapEntry> kv in payloads)
                {
                    // Only the first index entry with that id is replaced; any later duplicates
                    // stay.
                    int i = pub.FindIndex(m => m != null && m.id == kv.Key);
                    // Wpis z overrides.json bez miniatury dostaje miniature z indeksu.
                    if (i >= 0 && pub[i] != null && string.IsNullOrEmpty(kv.Value.card))
                    {
                        kv.Value.card = pub[i].card; kv.Value.card_sha256 = pub[i].card_sha256;
                        kv.Value.card_size = pub[i].card_size; kv.Value.card_kiedy = pub[i].card_kiedy;
                    }
                    if (i >= 0) pub[i] = kv.Value; else pub.Add(kv.Value);
                    Debug.Log("[mapy] zamiana z overrides.json: " + kv.Key +
                              " (od gry " + kv.Value.min_game + ", sha " + Short(kv.Value.sha256) + "…)");
                }
                idx.maps = pub.ToArray();
                done(true);
            }
        }

        public static bool BezpiecznaSciezka(string p) { return SafeRel(p); }

        /// Sciezka wzgledna BEZPIECZNA — bez "..", "//", sciezek absolutnych
        /// i znakow spoza liter, cyfr, '.', '_', '-', '/'.
        private static bool SafeRel(string p)
        {
            // Example: "maps/a_1.bundle" passes. "/a", "a/../b", "a..b", "a//b", "a\b", "a b" and
            // anything over 160 characters all fail.
            if (string.IsNullOrEmpty(p) || p.Length > 160) return false;
            if (p.StartsWith("/") || p.Contains("..") || p.Contains("//")) return false;
            foreach (char c in p)
                if (!(char.IsLetterOrDigit(c) || c == '.' || c == '_' || c == '-' || c == '/')) return false;
            return true;
        }

        /// Ma gra >= podana wersja? 0.3.22 >= 0.3.20 TAK, 4.3.16 >= 4.4.0 NIE.
        /// Pusty min_game = wpis dla wszystkich.
        public static bool GraNajmniej(string min) { return GameAtLeast(min); }
        private static bool GameAtLeast(string min)
        {
            return string.IsNullOrEmpty(min) || CompareVer(Application.version, min) >= 0;
        }
        /// <summary>
        /// Compares dot-separated parts as numbers, pads the shorter version with zeros and reads
        /// unparsable parts as 0. Example: "4.3.16" against "4.4.0" differs at the second part, 3
        /// &lt; 4, so the result is -1. "1.2" against "1.2.0" gives 0, and null behaves like
        /// version 0.
        /// </summary>
        private static int CompareVer(string a, string b)
        {
            string[] va = (a ?? "").Split('.');
            string[] vb = (b ?? "").Split('.');
            for (int i = 0; i < Mathf.Max(va.Length, vb.Length); i++)
            {
                int x = 0, y = 0;
                if (i < va.Length) int.TryParse(va[i], out x);
                if (i < vb.Length) int.TryParse(vb[i], out y);
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }

        private static string LocalPath(MapEntry e) { return Path.Combine(WorldBundleManager.MapsDir, e.file); }
        private static string LocalSha(MapEntry e)
        {
            // .new wraz z .new.sha czeka na podmiane przy nastepnym starcie —
            // wtedy liczy sie jego sha.
            string newSide = LocalPath(e) + ".new.sha";
            // A pending .new file with its sidecar takes precedence over the installed file. So
            // after a download into .new, IsCurrent matches the server hash while the open pack is
            // still the previous one.
            if (File.Exists(LocalPath(e) + ".new") && File.Exists(newSide))
                return File.ReadAllText(newSide).Trim();
            string side = LocalPath(e) + ".sha";
            if (File.Exists(LocalPath(e)) && File.Exists(side))
                return File.ReadAllText(side).Trim();
            return null; // nieznany = uchodzi za przestarzaly
        }
        public static bool IsCurrent(MapEntry e)
        {
            // Compared as exact strings against the trimmed sidecar text; the sidecars written
            // here hold lowercase hex from Sha256Of. A null entry gives false.
            return e != null && LocalSha(e) == e.sha256;
        }
        private static string Short(string sha)
        {
            return string.IsNullOrEmpty(sha) ? "?" : sha.Substring(0, Mathf.Min(12, sha.Length));
        }

        /// <summary>
        /// BitConverter gives uppercase pairs separated by dashes; the dashes are stripped and the
        /// text lowered, giving 64 hex characters. The whole file is read, so callers run this
        /// through Task.Run.
        /// </summary>
        private static string Sha256Of(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
                return System.BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        /// Sprawdza po cichu, czy serwer ma inna wersje paczki `id` niz ta na dysku.
        /// done(entry) = jest aktualizacja; done(null) = brak indeksu, brak wpisu,
        /// brak paczki lokalnie albo lokalny sha == serwerowy sha256.
        public static IEnumerator CoCheckUpdate(string id, System.Action<MapEntry> done)
        {
            // Returns before any network request when the pack is neither open nor present at its
            // bundle path. The index fetch below uses a 6 second timeout instead of the default
            // 15.
            if (!WorldBundleManager.IsOpen(id) && !File.Exists(WorldBundleManager.BundlePath(id)))
            { done(null); yield break; }
            MapIndex idx = null;
            yield return CoFetchIndex(i => idx = i, 6);
            MapEntry entry = null;
            if (idx != null && idx.maps != null)
                foreach (MapEntry e in idx.maps) if (e.id == id) { entry = e; break; }
            if (entry == null || !File.Exists(LocalPath(entry))) { done(null); yield break; }
            // Brak sidecara .sha: liczymy SHA256 w tle i zapisujemy wynik.
            if (LocalSha(entry) == null)
            {
                string path = LocalPath(entry);
                Task<string> hashTask = System.Threading.Tasks.Task.Run(() => Sha256Of(path));
                while (!hashTask.IsCompleted) yield return null;
                // Waits one frame at a time until the worker finishes. A failed hash leaves no
                // sidecar, so the local hash stays unknown in the comparison below.
                if (!hashTask.IsFaulted && !hashTask.IsCanceled && !string.IsNullOrEmpty(hashTask.Result))
                {
                    try { File.WriteAllText(path + ".sha", hashTask.Result); }
                    catch (System.Exception x) { Debug.LogWarning("[mapy] side-car .sha: " + x.Message); }
                }
            }
            if (IsCurrent(entry)) { done(null); yield break; }
            // MB is integer division, so a 900 KB pack logs as 0 MB.
            Debug.Log("[mapy] paczka '" + id + "' ma aktualizacje na serwerze (lokalna " +
                      Short(LocalSha(entry)) + "…, serwer " + Short(entry.sha256) +
                      "…, " + (entry.size / (1024 * 1024)) + " MB)");
            done(entry);
        }

        /// Pobiera paczke na dysk (.part), sprawdza sha256 i zapisuje sidecar .sha.
        /// Gdy paczka jest otwarta, pobrana trafia do .new i podmiana nastepuje
        /// przy nastepnym starcie. `anuluj` pozwala graczowi przerwac pobieranie.
        public static IEnumerator CoDownload(MapEntry e, System.Action<float> progress, System.Action<bool> done, System.Func<bool> anuluj = null)
        {
            // A pack that is already current, including a verified pending .new, finishes at once
            // with progress 1.
            if (IsCurrent(e)) { progress?.Invoke(1f); done(true); yield break; }
            MapDownloadOverlay.TotalBytes = e.size;
            Directory.CreateDirectory(WorldBundleManager.MapsDir);
            string final = LocalPath(e);
            string part = final + ".part";
            // A leftover .part from an earlier attempt is removed, so each download starts from
            // zero.
            if (File.Exists(part)) File.Delete(part);

            string remote = string.IsNullOrEmpty(e.url) ? e.file : e.url;
            using (UnityWebRequest req = new UnityWebRequest(PlatformUrl + remote, UnityWebRequest.kHttpVerbGET))
            {
                // Writes straight into the .part file; removeFileOnAbort deletes it when the
                // request is aborted by cancel or stall.
                req.downloadHandler = new DownloadHandlerFile(part) { removeFileOnAbort = true };
                UnityWebRequestAsyncOperation op = req.SendWebRequest();
                float lastP = -1f;
                float stallT0 = Time.realtimeSinceStartup;
                bool przerwane = false;
                while (!op.isDone)
                {
                    float p = req.downloadProgress;
                    if (anuluj != null && anuluj())
                    {
                        Debug.Log("[mapy] pobieranie " + e.file + " przerwane przez gracza na " +
                                  Mathf.RoundToInt(p * 100f) + "%");
                        przerwane = true;
                        req.Abort();
                        break;
                    }
                    // Example: progress stuck at 0.42 for more than 60 real seconds aborts the
                    // request. realtimeSinceStartup is unaffected by time scale.
                    if (p > lastP + 0.0005f) { lastP = p; stallT0 = Time.realtimeSinceStartup; }
                    else if (Time.realtimeSinceStartup - stallT0 > StallSec)
                    {
                        Debug.LogError("[mapy] pobieranie " + e.file + " stanelo na " +
                                       Mathf.RoundToInt(p * 100f) + "% przez " + StallSec + " s — przerywam");
                        req.Abort();
                        break;
                    }
                    progress?.Invoke(p);
                    yield return null;
                }
                if (przerwane) { done(false); yield break; }
                // A stall abort leaves przerwane false and lands here, where the aborted result is
                // reported as a failure.
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError("[mapy] pobieranie " + e.file + " padlo: " + req.error);
                    done(false);
                    yield break;
                }
            }
            // SHA256 liczony w tle, zeby nie blokowac glownego watku.
            Task<string> hashTask = System.Threading.Tasks.Task.Run(() => Sha256Of(part));
            while (!hashTask.IsCompleted) yield return null;
            // A faulted or canceled hash becomes the empty string, which fails the comparison
            // against any non-empty expected hash, so the .part is deleted.
            string got = hashTask.IsFaulted || hashTask.IsCanceled ? "" : hashTask.Result;
            if (got != e.sha256)
            {
                Debug.LogError("[mapy] " + e.file + ": sha256 nie zgadza sie (pobrane " + Short(got) +
                               "…, oczekiwane " + Short(e.sha256) + "…)");
                File.Delete(part);
                done(false);
                yield break;
            }
            // Paczka juz OTWARTA => pobrane dostaje .new, podmiana przy nastepnym
            // starcie; inaczej od razu na miejsce.
            if (WorldBundleManager.IsOpen(e.id))
            {
                string pending = final + ".new";
                if (File.Exists(pending)) File.Delete(pending);
                // The sidecar is written only after the move, and LocalSha ignores a .new that has
                // no .new.sha.
                File.Move(part, pending);
                File.WriteAllText(pending + ".sha", got);
                Debug.LogWarning("[mapy] pobrano " + e.file + " jako .new (" + (e.size / (1024 * 1024)) +
                                 " MB, sha OK) — paczka jest otwarta, podmiana przy nastepnym starcie");
                progress?.Invoke(1f);
                done(true);
                yield break;
            }
            // The old file is deleted first because File.Move throws when the target already
            // exists.
            if (File.Exists(final)) File.Delete(final);
            File.Move(part, final);
            File.WriteAllText(final + ".sha", got);
            Debug.Log("[mapy] pobrano " + e.file + " (" + (e.size / (1024 * 1024)) + " MB, sha OK)");
            progress?.Invoke(1f);
            done(true);
        }

        /// Scena wbudowana = gotowe. Inaczej wpis z indeksu serwera i pobranie;
        /// bez wpisu liczy sie, czy paczka jest juz na dysku.
        public static IEnumerator CoEnsureMap(string id, System.Action<float> progress, System.Action<bool> done, System.Func<bool> anuluj = null)
        {
            // A scene named World_<id> that is in the build counts as ready without any network
            // use.
            if (Application.CanStreamedLevelBeLoaded("World_" + id)) { done(true); yield break; }
            MapIndex idx = null;
            yield return CoFetchIndex(i => idx = i);
            MapEntry entry = null;
            if (idx != null && idx.maps != null)
                foreach (MapEntry e in idx.maps) if (e.id == id) { entry = e; break; }
            if (entry == null)
            {
                // With no index entry, including when the index could not be fetched, the result
                // is only whether the bundle file exists; no download is attempted.
                done(File.Exists(WorldBundleManager.BundlePath(id)));
                yield break;
            }
            // Progress, done and the cancel check are forwarded unchanged, so CoDownload is the
            // one that calls done.
            yield return CoDownload(entry, progress, done, anuluj);
        }
    }
}
