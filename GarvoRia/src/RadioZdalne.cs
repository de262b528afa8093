/*
 * Keeps a local folder of music files in step with a remote catalogue and reports the playable
 * tracks as it goes. Synchronizuj is a coroutine that first plans from the catalogue stored on
 * disk and hands those tracks to the gotowe callback. It then fetches the catalogue from Url,
 * saves it, deletes the files the new plan lists for removal and downloads the rest one at a time
 * into a .part file checked by size and MD5. Planning itself is done by RadioKatalog.Zaplanuj,
 * which is fed by Parsuj and PlikiWPamieci. The static trwa/trwaOd pair is a latch shared across
 * calls so that one sync runs at a time, and koniec receives one of the Koniec reason strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using GarvoRia.Core;
using UnityEngine;
using UnityEngine.Networking;

namespace GarvoRia
{
    /// <summary>
    /// Radio z Internetu: katalog utworów (katalog.json) i pliki MP3 gra pobiera z serwera do katalogu prywatnego.
    /// Wcześniej pobrany katalog z pamięci odgrywa się od razu, także bez sieci. Utwory, których nie ma
    /// w nowym katalogu, gra usuwa; nowe pobiera i sprawdza rozmiarem oraz sumą md5.
    /// </summary>
    public static class RadioZdalne
    {
        /// <summary>Domyślny adres katalogu radia.</summary>
        public const string DefaultUrl = "https://radio.example/download/radio/";

        private const string PlikKatalogu = "katalog.json";

        private static bool trwa;
        /// <summary>
        /// Recorded with realtimeSinceStartup, so the 600 s expiry in Trwa is measured in real time
        /// and is not affected by the game's time scale.
        /// </summary>
        private static float trwaOd;
        /// <summary>Zatrzask synchronizacji; wygasa po 600 s, żeby zawieszona synchronizacja nie blokowała kolejnych.</summary>
        public static bool Trwa => trwa && Time.realtimeSinceStartup - trwaOd < 600f;

        // Powody zakończenia synchronizacji przekazywane do callbacku koniec.
        public const string KoniecOk = "ok";
        public const string KoniecBrakSieci = "brak-sieci";
        public const string KoniecWifi = "wifi";
        public const string KoniecBlad = "blad";

        /// <summary>Adres katalogu: argument "-garvoria-radiourl &lt;adres&gt;", potem ustawienie "bramevel.radioUrl", na końcu DefaultUrl; zawsze zakończony "/".</summary>
        public static string Url
        {
            get
            {
                string url = null;
                var args = Environment.GetCommandLineArgs();
                // The bound i + 1 < Length ignores the flag when it is the last argument, and a
                // later occurrence of the flag overwrites an earlier one.
                for (int i = 0; i + 1 < args.Length; i++)
                    if (args[i] == "-garvoria-radiourl" && args[i + 1].Length > 0) url = args[i + 1];
                if (string.IsNullOrEmpty(url)) url = PlayerPrefs.GetString("bramevel.radioUrl", "");
                if (string.IsNullOrEmpty(url)) url = DefaultUrl;
                // The trailing slash matters because callers build addresses by plain
                // concatenation, for example Url + "katalog.json".
                return url.EndsWith("/") ? url : url + "/";
            }
        }

        public static string Katalog => Path.Combine(Application.persistentDataPath, "radio");

        static bool WolnoPobierac()
        {
            return true;
        }

        /// <summary>Parsuje JSON-owy katalog; zły JSON: pusta lista, format nowszy niż znany: null.</summary>
        static List<RadioUtwor> Parsuj(string json)
        {
            var lista = new List<RadioUtwor>();
            // Empty or broken JSON gives an empty list, not null, so the result alone does not
            // tell it apart from an empty catalogue.
            if (string.IsNullOrEmpty(json)) return lista;
            KatalogJson kat = null;
            try { kat = JsonUtility.FromJson<KatalogJson>(json); }
            catch (Exception e) { Debug.LogWarning("[radio] zły katalog: " + e.Message); }
            if (kat == null || kat.utwory == null) return lista;
            // Returning null here, rather than an empty list, lets callers tell a catalogue in a
            // newer format apart from a broken one and keep what they already have.
            if (kat.format > 1)
            {
                Debug.Log($"[radio] katalog w formacie {kat.format}, gra zna 1: zostaję przy tym, co mam");
                return null;
            }
            foreach (var u in kat.utwory)
            {
                if (u == null) continue;
                var plik = u.plik ?? "";
                if (!SamaNazwaPliku(plik))
                {
                    Debug.LogWarning("[radio] pomijam utwór o niedozwolonej nazwie pliku: " + plik);
                    continue;
                }
                lista.Add(new RadioUtwor
                {
                    id = u.id ?? "",
                    tytul = u.tytul ?? "",
                    plik = plik,
                    bajty = u.bajty,
                    sek = u.sek,
                    md5 = u.md5 ?? "",
                    e18 = u.e18,
                    min_game = u.min_game ?? "",
                });
            }
            return lista;
        }

        /// <summary>Czy tekst to katalog JSON z listą utworów.</summary>
        static bool PoprawnyKatalog(string json)
        {
            if (string.IsNullOrEmpty(json)) return false;
            try { var kat = JsonUtility.FromJson<KatalogJson>(json); return kat != null && kat.utwory != null; }
            catch (Exception) { return false; }
        }

        /// <summary>Czy nazwa to sama nazwa pliku w katalogu radia (bez folderów, dysku i "..").</summary>
        static bool SamaNazwaPliku(string plik)
        {
            if (plik.Length == 0) return true;
            if (plik == "." || plik == "..") return false;
            // Characters invalid in file names reject the entry before the path comparison below.
            if (plik.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
            // GetFileName drops any directory part, so "a/b.mp3" yields "b.mp3", which differs
            // from the input and is rejected; the rooted check also rejects drive-based forms.
            return plik == Path.GetFileName(plik) && !Path.IsPathRooted(plik);
        }

        /// <summary>Pliki już w katalogu gry (nazwa->rozmiar B).</summary>
        static Dictionary<string, long> PlikiWPamieci()
        {
            // Ordinal comparison makes names case-sensitive. Every file in the folder is listed,
            // including katalog.json and any leftover .part file; if enumeration fails part-way,
            // the entries read so far are returned.
            var presence = new Dictionary<string, long>(StringComparer.Ordinal);
            try
            {
                if (Directory.Exists(Katalog))
                    foreach (var p in Directory.GetFiles(Katalog)) presence[Path.GetFileName(p)] = new FileInfo(p).Length;
            }
            catch (Exception e) { Debug.LogWarning("[radio] odczyt pamięci radia: " + e.Message); }
            return presence;
        }

        /// <summary>Gotowe utwory planu: ścieżka+tytuł+e18.</summary>
        static List<Gotowy> Gotowe(RadioPlan plan)
        {
            var lista = new List<Gotowy>();
            foreach (var u in plan.Gotowe)
                lista.Add(new Gotowy { sciezka = Path.Combine(Katalog, u.plik), tytul = u.tytul, e18 = u.e18 });
            return lista;
        }

        /// <summary>Najpierw podaje utwory z katalogu w pamięci, potem pobiera nowy katalog i brakujące utwory; dalej() == false przerywa pobieranie.</summary>
        public static IEnumerator Synchronizuj(Action<List<Gotowy>> gotowe, Func<bool> dalej, Action<string> koniec = null)
        {
            // This check sits before the try, so a rejected call neither invokes koniec nor clears
            // the latch held by the run already in progress.
            if (Trwa) yield break;
            trwa = true;
            trwaOd = Time.realtimeSinceStartup;
            var powod = KoniecOk;
            try
            {
                try { Directory.CreateDirectory(Katalog); BezKopiiZapasowej(Katalog); }
                catch (Exception e)
                {
                    Debug.LogWarning($"[radio] nie mogę utworzyć {Katalog}: {e.Message}");
                    powod = KoniecBlad;
                    yield break;
                }
                var wersja = Application.version;
                // A stored catalogue in a newer format parses to null and becomes an empty list,
                // so the first gotowe call may be empty.
                var katalogStary = Parsuj(CzytajKatalogZPamieci()) ?? new List<RadioUtwor>();
                var planStary = RadioKatalog.Zaplanuj(katalogStary, wersja, PlikiWPamieci());
                gotowe?.Invoke(Gotowe(planStary)); // co mam już gotowe, odgrywa się od razu
                // 1) nowy katalog z serwera (15 s); brak sieci: plan i utwory z pamięci wystarczą
                string json = null;
                using (var req = UnityWebRequest.Get(Url + PlikKatalogu))
                {
                    req.timeout = 15;
                    yield return req.SendWebRequest();
                    if (req.result == UnityWebRequest.Result.Success) json = req.downloadHandler.text;
                    else Debug.Log($"[radio] katalog z serwera niedostępny ({req.error}): gra {planStary.Gotowe.Count} pobranych wcześniej");
                }
                // When offline, the run ends with KoniecBrakSieci after the tracks from the stored
                // catalogue have already been handed over.
                if (json == null) { powod = KoniecBrakSieci; yield break; }
                var katalog = Parsuj(json);
                // An empty list comes both from a valid empty catalogue and from an unparsable
                // reply. PoprawnyKatalog separates the two, so only the broken reply ends with
                // KoniecBlad, and the stored catalogue is left untouched.
                if (katalog != null && katalog.Count == 0 && !PoprawnyKatalog(json)) { powod = KoniecBlad; yield break; }
                // For a newer format the run stops with reason KoniecOk and the saved catalogue is
                // not overwritten.
                if (katalog == null) yield break;
                // The catalogue is saved only after the checks above, so the next start can plan
                // from it even without a network connection; a failed write is only logged.
                try { File.WriteAllText(Path.Combine(Katalog, PlikKatalogu), json); }
                catch (Exception e) { Debug.LogWarning("[radio] zapis katalogu: " + e.Message); }
                // 2) plikami zarządza wyłącznie katalog: czego w nim nie ma, to znika
                var plan = RadioKatalog.Zaplanuj(katalog, wersja, PlikiWPamieci());
                // Each deletion is tried on its own, so one file that cannot be deleted does not
                // stop the others.
                foreach (var bezUzyteczny in plan.DoUsuniecia)
                {
                    try { File.Delete(Path.Combine(Katalog, bezUzyteczny)); Debug.Log("[radio] usunięty, nie ma go już w katalogu: " + bezUzyteczny); }
                    catch (Exception e) { Debug.LogWarning($"[radio] nie usunę {bezUzyteczny}: {e.Message}"); }
                }
                // This second report reflects the new catalogue and the deletions above.
                gotowe?.Invoke(Gotowe(plan));
                Debug.Log($"[radio] katalog: {katalog.Count} utworów, gotowe {plan.Gotowe.Count}, do pobrania {plan.DoPobrania.Count}");
                // bledy counts failures over the whole run and is not reset by a success: fail,
                // ok, fail, fail stops at the third failure with KoniecBlad.
                var bledy = 0;
                foreach (var u in plan.DoPobrania)
                {
                    // dalej is checked before each file. Stopping here leaves powod at KoniecOk,
                    // because every earlier path that changes it has already exited.
                    if (dalej != null && !dalej()) { Debug.Log("[radio] radio wyłączone: pobieranie wstrzymane"); break; }
                    if (!WolnoPobierac())
                    {
                        Debug.Log("[radio] telefon bez Wi-Fi: nowe utwory pobiorą się przez Wi-Fi");
                        powod = KoniecWifi;
                        break;
                    }
                    var cel = Path.Combine(Katalog, u.plik);
                    var tmp = cel + ".part";
                    // A stale .part file from an earlier run is removed first; errors during this
                    // removal are ignored.
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch (Exception) { }
                    bool ok;
                    using (var req = new UnityWebRequest(Url + u.plik, UnityWebRequest.kHttpVerbGET))
                    {
                        req.downloadHandler = new DownloadHandlerFile(tmp) { removeFileOnAbort = true };
                        // Each file gets 300 s, against 15 s for the catalogue.
                        req.timeout = 300;
                        yield return req.SendWebRequest();
                        ok = req.result == UnityWebRequest.Result.Success;
                        if (!ok) Debug.LogWarning($"[radio] nie pobrałem {u.plik}: {req.error}");
                    }
                    if (ok)
                    {
                        try
                        {
                            var dl = new FileInfo(tmp).Length;
                            // The size is checked only when bajty > 0. MD5 is checked only when
                            // the size passed and md5 is non-empty; the catalogue value is
                            // lowercased to match the output of Md5.
                            if (u.bajty > 0 && dl != u.bajty) { ok = false; Debug.LogWarning($"[radio] {u.plik}: {dl} B zamiast {u.bajty} B"); }
                            else if (!string.IsNullOrEmpty(u.md5) && Md5(tmp) != u.md5.ToLowerInvariant())
                            {
                                ok = false;
                                Debug.LogWarning($"[radio] {u.plik}: zła suma md5");
                            }
                            if (ok)
                            {
                                // The existing target is deleted first because File.Move(string,
                                // string) throws when the destination already exists.
                                if (File.Exists(cel)) File.Delete(cel);
                                File.Move(tmp, cel);
                                BezKopiiZapasowej(cel);
                            }
                        }
                        catch (Exception e) { ok = false; Debug.LogWarning($"[radio] zapis {u.plik}: {e.Message}"); }
                    }
                    if (!ok)
                    {
                        // A rejected or failed download has its .part file removed before the
                        // failure is counted.
                        try { if (File.Exists(tmp)) File.Delete(tmp); } catch (Exception) { }
                        if (++bledy >= 3) { Debug.LogWarning("[radio] 3 błędy pobierania: spróbuję przy następnym włączeniu radia"); powod = KoniecBlad; break; }
                        continue;
                    }
                    // bajty / 1024 is integer division, so 5 000 000 B is shown as 4882 KB.
                    Debug.Log($"[radio] pobrany z serwera: {u.tytul} ({u.plik}, {u.bajty / 1024} KB)");
                    // The plan is rebuilt from the files now on disk, so the list grows by the
                    // file just moved into place.
                    gotowe?.Invoke(Gotowe(RadioKatalog.Zaplanuj(katalog, wersja, PlikiWPamieci())));
                }
            }
            finally
            {
                // The finally block runs on every exit after the latch is taken, including each
                // yield break, so koniec gets one reason per run. An exception thrown by the
                // callback is logged instead of escaping.
                trwa = false;
                try { koniec?.Invoke(powod); }
                catch (Exception e) { Debug.LogWarning("[radio] koniec synchronizacji: " + e.Message); }
            }
        }

        /// <summary>MD5 pliku hex małymi literami (strumieniowo: pliki bywają spore).</summary>
        static string Md5(string sciezka)
        {
            // The hash is read from a stream rather than loaded whole. BitConverter gives pairs
            // such as "AB-CD", and removing the dashes and lowercasing yields 32 hex characters.
            using (var md5 = MD5.Create())
            using (var fs = File.OpenRead(sciezka))
                return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        static void BezKopiiZapasowej(string sciezka) { }

        /// <summary>Katalog zapisany przy poprzedniej synchronizacji albo null.</summary>
        static string CzytajKatalogZPamieci()
        {
            try
            {
                var sciezka = Path.Combine(Katalog, PlikKatalogu);
                // A missing file gives null, which Parsuj turns into an empty list.
                return File.Exists(sciezka) ? File.ReadAllText(sciezka) : null;
            }
            catch (Exception e) { Debug.LogWarning("[radio] katalog z pamięci: " + e.Message); return null; }
        }

        /// <summary>Schemat katalogu JSON.</summary>
        [Serializable] class UtworJson { public string id, tytul, plik, md5, min_game; public long bajty; public int sek; public bool e18; }
        /// <summary>
        /// JsonUtility leaves a missing format field at 0, which passes the format &gt; 1 check in
        /// Parsuj.
        /// </summary>
        [Serializable] class KatalogJson { public int format; public UtworJson[] utwory; }

        /// <summary>Gotowy utwór: ścieżka do odtworzenia + tytuł + e18.</summary>
        public struct Gotowy { public string sciezka; public string tytul; public bool e18; }
    }
}
