/*
 * Keeps a catalogue of downloadable cosmetic and bike items, each shipped as an asset bundle
 * holding one PrzedmiotDef. At startup a hidden persistent object reads the last saved index.json
 * from disk, then fetches a fresh one from the server and fetches it again every 600 seconds.
 * UstawIndeks replaces the shared static index and raises ListaZmieniona when the set of ids
 * changes. Game-facing ids carry the "p:" prefix, while every static dictionary and set is keyed
 * by the bare id. Def and Zapewnij request an item: CoZapewnij downloads the bundle when it is
 * missing or its sha256 differs, loads it, caches the PrzedmiotDef, then answers queued callbacks
 * and raises Wczytano. UstawPosiadane sets the owned ids, which filter Lista and Dostepny and
 * start background loading.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

namespace GarvoRia
{
    /// Przedmioty pobierane z serwera: kaski, rzeczy na głowę, okulary, buty,
    /// skarpety, ramy i koła — sklep dostaje nowy towar bez nowej wersji gry.
    ///
    /// Serwer trzyma pod .../download/przedmioty/<platforma>/ plik index.json
    /// oraz <id>.bundle (paczka assetów z jednym PrzedmiotDef).
    [CreateAssetMenu(menuName = "GarvoRia/Przedmiot z serwera", fileName = "Przedmiot")]
    public class PrzedmiotDef : ScriptableObject
    {
        [Header("Opis")]
        [Tooltip("Id bez prefiksu p: (litery, cyfry, _ . -, do 40 znaków), np. kask_aero1 — to samo co w index.json i w panelu WP")]
        public string id;
        public SlotPrzedmiotu slot;
        [Tooltip("Nazwa na liście w garażu (wielkimi literami jak reszta)")]
        public string nazwa;
        [Tooltip("Widoczny w biegu (KASK, RAMA i KOŁA nigdy)")]
        public bool bieg;
        [Header("Kask")]
        [Tooltip("Kask z szybką: okulary schowane i nie do wybrania")]
        public bool zSzybka;
        [Header("Rama")]
        [Tooltip("tri = punkty roweru z lemondką (Rower_Cervelo); szosa = punkty starego roweru")]
        public bool rodzinaSzosa;

        [Header("Geometria")]
        [Tooltip("KASK / NA GŁOWĘ / OKULARY / BUTY: siatka kolarza")]
        public Mesh siatka;
        [Tooltip("To samo dla kobiety (puste = siatka kolarza)")]
        public Mesh siatkaK;
        [Tooltip("Materiały w kolejności submeshy")]
        public Material[] materialy;
        [Tooltip("Materiały dla siatki kobiety (puste = te same)")]
        public Material[] materialyK;
        [Tooltip("RAMA: prefab ramy; KOŁA: przednie koło")]
        public GameObject prefab;
        [Tooltip("KOŁA: tylne koło")]
        public GameObject prefabTyl;
        [Tooltip("SKARPETY: tekstura w układzie atlasu stroju")]
        public Texture2D tekstura;
        [Tooltip("SKARPETY: tekstura dla kobiety (puste = ta sama)")]
        public Texture2D teksturaK;

        [Tooltip("Kwadracik na liście")]
        public Color probka = Color.white;
        [Header("Karta partnera (opcjonalnie)")]
        public Sprite logo;
        [TextArea(2, 5)]
        public string opis;
        [Tooltip("Widoczny na rowerze (KASK zawsze tylko rower)")]
        public bool rower = true;

        /// <summary>
        /// Game-facing form of the id, e.g. id "kask_aero1" gives "p:kask_aero1".
        /// </summary>
        public string IdGry => "p:" + id;
        /// <summary>
        /// The women's mesh is used only when it is set; otherwise both variants share siatka.
        /// </summary>
        public Mesh Siatka(bool kobieta) => kobieta && siatkaK != null ? siatkaK : siatka;
        /// <summary>
        /// Women's materials apply only when a women's mesh is also set and materialyK is
        /// non-empty; otherwise materialy is returned.
        /// </summary>
        public Material[] Materialy(bool kobieta) => kobieta && siatkaK != null && materialyK != null && materialyK.Length > 0 ? materialyK : materialy;
        /// <summary>
        /// Falls back to tekstura when no women's texture is set.
        /// </summary>
        public Texture2D Tekstura(bool kobieta) => kobieta && teksturaK != null ? teksturaK : tekstura;
    }

    /// Znacznik na obiekcie przedmiotu u gracza.
    public class PrzedmiotZnacznik : MonoBehaviour { public string id; }

    public class PrzedmiotyZdalne : MonoBehaviour
    {
        /// <summary>
        /// Separates downloaded ids from built-in ones; JestZdalny also requires at least one
        /// character after the prefix.
        /// </summary>
        public const string Prefiks = "p:";                            // Przedmiot: "p:kask_aero1"
        const string DomyslnyAdres = "https://items.example/download/przedmioty/";
        const float OdswiezIndeksCoSek = 600f;
        /// <summary>
        /// 64L &lt;&lt; 20 is 67,108,864 bytes; index entries with a larger size are dropped, and
        /// larger downloads are rejected.
        /// </summary>
        const long MaksBajtow = 64L << 20;        // kask to kilka KB — więcej to przypadek albo atak

        /// <summary>
        /// The single instance created by Start0; coroutines are started on it, and Zapewnij
        /// answers null while it is missing.
        /// </summary>
        static PrzedmiotyZdalne I;
        /// <summary>
        /// Keyed by bare id and rebuilt in full by each UstawIndeks call.
        /// </summary>
        static readonly Dictionary<string, Wpis> indeks = new Dictionary<string, Wpis>();
        static readonly HashSet<string> posiadane = new HashSet<string>();
        /// id (bez prefiksu) → wczytany asset
        static readonly Dictionary<string, PrzedmiotDef> wczytane = new Dictionary<string, PrzedmiotDef>();
        /// <summary>
        /// Ids with a CoZapewnij already running, so a repeated request only queues its callback.
        /// </summary>
        static readonly HashSet<string> wToku = new HashSet<string>();
        /// <summary>
        /// Zapewnij answers null at once for ids in this set instead of starting another load.
        /// </summary>
        static readonly HashSet<string> zle = new HashSet<string>();   // nie pobrać / nie wczytuje się — nie powtarzać
        /// wywołania Zapewnij czekające na wczytanie danego id
        static readonly Dictionary<string, List<Action<PrzedmiotDef>>> czekaja
            = new Dictionary<string, List<Action<PrzedmiotDef>>>();
        /// zdarzenie globalne: wreszcie można zbudować rower od nowa
        public static event Action<string> Wczytano;
        /// zdarzenie globalne: lista w indeksie / posiadane przez gracza się zmieniła
        public static event Action ListaZmieniona;

        // --- bootstrap ---

        [RuntimeInitializeOnLoadMethod]
        static void Start0()
        {
            // Guards against a second instance if the method runs again.
            if (I != null) return;
            // Hidden and kept across scene loads, so downloads and the refresh timer survive scene
            // changes.
            var go = new GameObject("PrzedmiotyZdalne") { hideFlags = HideFlags.HideInHierarchy };
            DontDestroyOnLoad(go);
            I = go.AddComponent<PrzedmiotyZdalne>();
        }

        void Start()
        {
            // The disk copy is applied first, so owned items can be listed before the network
            // answers; it does not set indeksZSieci, so cached bundles are not yet checked against
            // sha.
            WczytajIndeksZDysku();                 // co kupione, gdy nie ma sieci
            StartCoroutine(CoIndeks());
        }

        /// <summary>
        /// CoIndeks overwrites this as soon as it starts, so the low initial value matters only
        /// before the first fetch.
        /// </summary>
        static float ostatniIndeks = -9999f;
        void Update()
        {
            // Refetches only when no fetch is running and 600 s have passed since the previous
            // fetch started, not since it finished.
            if (!indeksTrwa && Time.realtimeSinceStartup - ostatniIndeks > OdswiezIndeksCoSek)
                StartCoroutine(CoIndeks());
        }

        // --- wspólne ---

        public static bool JestZdalny(string id) => id != null && id.StartsWith(Prefiks, StringComparison.Ordinal) && id.Length > Prefiks.Length;
        /// <summary>
        /// Ids without the prefix come back unchanged, so callers can pass either form.
        /// </summary>
        public static string BezPrefiksu(string id) => JestZdalny(id) ? id.Substring(Prefiks.Length) : id;

        /// nazwa slotu z indeksu; nieznana = "głowa"
        public static SlotPrzedmiotu SlotZNazwy(string s)
        {
            // Matching ignores case; null, empty and unknown names all become Glowa.
            switch ((s ?? "").ToLowerInvariant())
            {
                case "rama": return SlotPrzedmiotu.Rama;
                case "kola": return SlotPrzedmiotu.Kola;
                case "kask": return SlotPrzedmiotu.Kask;
                case "okulary": return SlotPrzedmiotu.Okulary;
                case "buty": return SlotPrzedmiotu.Buty;
                case "skarpety": return SlotPrzedmiotu.Skarpety;
                default: return SlotPrzedmiotu.Glowa;
            }
        }

        // --- indeks: co istnieje ---

        /// id są litery, cyfry, _ . - i do 40 znaków — z id buduje się nazwę pliku
        static bool IdPoprawne(string id) =>
            !string.IsNullOrEmpty(id) && id.Length <= 40 && Regex.IsMatch(id, "^[A-Za-z0-9._-]+$");

        // --- to, co gracz ma do odpowiednich miejsc ---

        /// Co gracz może założyć na dany slot. `bieg` = zakładka Do biegu, inaczej rower.
        public static List<Wpis> Lista(SlotPrzedmiotu slot, bool bieg)
        {
            var w = new List<Wpis>();
            // The flag skips only the ownership check; slot, tab and min_game filters still apply.
            bool wszystkie = Arg("-garvoria-przedmioty-wszystkie");
            foreach (var e in indeks.Values)
            {
                if (e.Slot != slot) continue;
                // The running tab lists entries passing WBiegu, the bike tab those passing
                // NaRower.
                if (bieg ? !e.WBiegu : !e.NaRower) continue;
                if (!wszystkie && !posiadane.Contains(e.id)) continue;
                if (!GraNajmniej(e.min_game)) continue;
                w.Add(e);
            }
            // Ordinal order by name, or by id when the name is null, so uppercase letters sort
            // before lowercase.
            w.Sort((a, b) => string.CompareOrdinal(a.nazwa ?? a.id, b.nazwa ?? b.id));
            return w;
        }

        public static Wpis WpisDla(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Accepts both id forms; entries failing the min_game check are treated as absent.
            return indeks.TryGetValue(BezPrefiksu(id), out var e) && GraNajmniej(e.min_game) ? e : null;
        }

        /// czy można założyć: w indeksie i posiadany (albo flaga "wszystkie")
        public static bool Dostepny(string id)
        {
            var e = WpisDla(id);
            // Needs an index entry even with the "all" flag, so an item missing from the index is
            // never available.
            return e != null && (posiadane.Contains(e.id) || Arg("-garvoria-przedmioty-wszystkie"));
        }

        public static string Nazwa(string id)
        {
            var e = WpisDla(id);
            // Prefers the index name and falls back to the loaded asset's name, both uppercased;
            // null when neither exists.
            return e != null && !string.IsNullOrEmpty(e.nazwa) ? e.nazwa.ToUpperInvariant()
                : wczytane.TryGetValue(BezPrefiksu(id ?? ""), out var d) && d != null && !string.IsNullOrEmpty(d.nazwa) ? d.nazwa.ToUpperInvariant() : null;
        }

        /// Przedmioty przyznane kontu, bez prefiksu „p:". Zbiór zastępuje
        /// poprzedni (na tym samym urządzeniu mogą się logować różni gracze).
        public static void UstawPosiadane(IEnumerable<string> ids)
        {
            // A null argument leaves the current set as it is; invalid ids are dropped silently.
            if (ids == null) return;
            var w = new HashSet<string>();
            foreach (var id in ids) if (IdPoprawne(id)) w.Add(id);
            // An unchanged set raises no event and starts no downloads.
            if (w.SetEquals(posiadane)) return;
            posiadane.Clear();
            foreach (var id in w) posiadane.Add(id);
            Debug.Log("[przedmioty] przyznane kontu: " + (posiadane.Count == 0 ? "brak" : string.Join(", ", posiadane)));
            ListaZmieniona?.Invoke();
            // Owned items present in the index start loading without waiting for the UI to ask.
            if (I != null) I.StartCoroutine(I.CoPobierzPosiadane());
        }

        /// Wczytany bundle: Def lub null (jeszcze się wczytuje / nie ma).
        public static PrzedmiotDef Def(string id)
        {
            // Only prefixed ids are looked up here; bare ids give null.
            if (!JestZdalny(id)) return null;
            string b = BezPrefiksu(id);
            if (wczytane.TryGetValue(b, out var d) && d != null) return d;
            // Starts a background load with no callback; the caller learns of completion through
            // Wczytano.
            Zapewnij(id, null);            // poszło w tle
            return null;
        }

        /// Czeka na wczytanie (jeśli trzeba pobrać) i woła zwrotnym z Defem albo null.
        public static void Zapewnij(string id, Action<PrzedmiotDef> gotowe)
        {
            // Accepts both id forms; null becomes an empty id and fails the check below.
            string b = BezPrefiksu(id ?? "");
            if (!IdPoprawne(b)) { gotowe?.Invoke(null); return; }
            if (wczytane.TryGetValue(b, out var d) && d != null) { gotowe?.Invoke(d); return; }
            // Without an instance no coroutine can run, so the answer is null.
            if (zle.Contains(b) || I == null) { gotowe?.Invoke(null); return; }
            // The queue is created even for a null callback, so CoZapewnij's finally always finds
            // and removes it.
            if (!czekaja.TryGetValue(b, out var lista)) czekaja[b] = lista = new List<Action<PrzedmiotDef>>();
            if (gotowe != null) lista.Add(gotowe);
            // A load is already running; the callback waits in the queue for its result.
            if (wToku.Contains(b)) return;
            wToku.Add(b);
            I.StartCoroutine(I.CoZapewnij(b));
        }

        IEnumerator CoZapewnij(string id)
        {
            PrzedmiotDef wynik = null;
            try
            {
                // indeks czasem jeszcze nie doszedł: czekamy do 20 s, póki trwa pobieranie
                float t0 = Time.realtimeSinceStartup;
                // Waits only while the id is missing and an index fetch is still running, for at
                // most 20 s; with no fetch running it goes on at once.
                while (!indeks.ContainsKey(id) && indeksTrwa && Time.realtimeSinceStartup - t0 < 20f)
                    yield return null;
                indeks.TryGetValue(id, out var w);
                // The index may name the file; otherwise it is the id plus ".bundle".
                string plik = w != null && !string.IsNullOrEmpty(w.file) ? w.file : id + ".bundle";
                // A rejected file name marks the id bad without touching the disk.
                if (!BezpiecznaNazwa(plik)) { zle.Add(id); yield break; }
                string sciezka = Path.Combine(Katalog, plik);
                // cache po sha256: zmieniona zawartość na serwerze = pobranie od nowa
                bool cached = File.Exists(sciezka);
                // Downloads when the file is missing, or when the index came from the network and
                // the cached sha differs; a disk-only index uses the cached file as it is.
                if (!cached || (w != null && indeksZSieci && ShaLokalne(sciezka) != w.sha256))
                {
                    // Without an index entry there is no sha to check, so nothing is downloaded
                    // and only an existing file can be loaded.
                    if (w != null && GraNajmniej(w.min_game))
                    {
                        bool ok = false;
                        yield return CoPobierz(w, sciezka, d => ok = d);
                        // When the download fails but an older file exists, that file is loaded
                        // below.
                        if (!ok && !File.Exists(sciezka)) yield break;
                    }
                }
                // The id is marked bad only when it has no index entry and no fetch is running, so
                // a request made during a fetch can be retried.
                if (!File.Exists(sciezka)) { if (w == null && !indeksTrwa) zle.Add(id); yield break; }
                wynik = Wczytaj(sciezka, id);
                if (wynik == null) zle.Add(id);
                else wczytane[id] = wynik;
            }
            finally
            {
                // Wszyscy czekający dostają wynik, także przy przerwaniu wczytywania.
                wToku.Remove(id);
                // The queue is removed before the callbacks run, so a callback that calls Zapewnij
                // again starts a new queue; one throwing callback does not stop the rest.
                if (czekaja.TryGetValue(id, out var lista))
                {
                    czekaja.Remove(id);
                    foreach (var cb in lista)
                        try { cb(wynik); } catch (Exception e) { Debug.LogException(e); }
                }
            }
            // Runs after finally and only on success; the event carries the prefixed id.
            if (wynik != null)
            {
                Debug.Log("[przedmioty] wczytany " + id + " (" + wynik.slot + ", „" + wynik.nazwa + "”)");
                Wczytano?.Invoke(Prefiks + id);
            }
        }

        /// PrzedmiotDef z paczki; paczka jest zwalniana bez zwalniania wczytanych assetów.
        static PrzedmiotDef Wczytaj(string sciezka, string id)
        {
            AssetBundle ab = null;
            try
            {
                // The whole file is read into memory and loaded from there.
                ab = AssetBundle.LoadFromMemory(File.ReadAllBytes(sciezka));
                if (ab == null) { Debug.LogWarning("[przedmioty] paczka " + id + " nie wczytuje się (inna platforma albo wersja Unity?)"); return null; }
                var assety = ab.LoadAllAssets();
                PrzedmiotDef d = null;
                foreach (var a in assety) if (a is PrzedmiotDef pd) { d = pd; break; }
                if (d == null) { Debug.LogWarning("[przedmioty] paczka " + id + " bez PrzedmiotDef"); return null; }
                // A mismatch is only logged; the index id wins on the next line.
                if (d.id != id) Debug.LogWarning("[przedmioty] paczka " + id + " niesie id „" + d.id + "” — biorę id z indeksu");
                d.id = id;
                return d;
            }
            catch (Exception e) { Debug.LogWarning("[przedmioty] błąd wczytania " + id + ": " + e.Message); return null; }
            finally { if (ab != null) ab.Unload(false); }
        }

        /// posiadane, które są w indeksie, a nie są jeszcze wczytane — wczytuje od razu
        IEnumerator CoPobierzPosiadane()
        {
            // Yields one frame, then iterates over a copy of posiadane, so changes to the set
            // cannot break the loop.
            yield return null;
            foreach (var id in new List<string>(posiadane))
                if (indeks.ContainsKey(id) && !wczytane.ContainsKey(id)) Zapewnij(Prefiks + id, null);
        }

        // --- serwer / indeks ---

        static string Adres
        {
            get
            {
                // Lookup order: command-line value after the flag, then the PlayerPrefs entry,
                // then the built-in default.
                var args = Environment.GetCommandLineArgs();
                for (int i = 0; i + 1 < args.Length; i++)
                    if (args[i] == "-garvoria-przedmiotyurl" && args[i + 1].Length > 0) return args[i + 1];
                string e = PlayerPrefs.GetString("bramevel.przedmiotyUrl", "");
                if (!string.IsNullOrEmpty(e)) return e;
                return DomyslnyAdres;
            }
        }
        /// <summary>
        /// Bundles differ per platform, so each platform has its own subfolder on the server.
        /// </summary>
        static string AdresPlatformy => Adres.TrimEnd('/') + "/" + WorldBundleManager.PlatformTag + "/";
        /// Osobny katalog dla innego serwera niż domyślny: przedmioty z serwera
        /// testowego nie mieszają się z produkcyjnymi.
        static string Katalog => Path.Combine(BramevelPlatforma.Dane,
                                              Adres == DomyslnyAdres ? "przedmioty" : "przedmioty_test",
                                              WorldBundleManager.PlatformTag);
        /// <summary>
        /// The saved copy of the last index that parsed correctly.
        /// </summary>
        static string PlikIndeksu => Path.Combine(Katalog, "index.json");

        /// czy indeks pochodzi z serwera (wtedy sprawdzamy sha plików z dysku)
        static bool indeksZSieci;
        /// <summary>
        /// True while CoIndeks is between its start and its finally; CoZapewnij and Update read it.
        /// </summary>
        static bool indeksTrwa;

        IEnumerator CoIndeks()
        {
            // Set before the first yield, so Update and CoZapewnij see the fetch at once.
            indeksTrwa = true;
            ostatniIndeks = Time.realtimeSinceStartup;
            try
            {
                using (var req = UnityWebRequest.Get(AdresPlatformy + "index.json"))
                {
                    req.timeout = 15;
                    yield return req.SendWebRequest();
                    // A 404 means no items: the index is cleared and marked as from the network,
                    // while the saved index.json is left as it is.
                    if (req.responseCode == 404)
                    {
                        Debug.Log("[przedmioty] brak index.json na serwerze — tylko przedmioty wbudowane");
                        UstawIndeks(Array.Empty<Wpis>(), true);   // kasujemy starą listę
                        yield break;
                    }
                    // Other failures keep the current index, which may be the one read from disk.
                    if (req.result != UnityWebRequest.Result.Success)
                    {
                        Debug.LogWarning("[przedmioty] index.json niedostępny: " + req.error + " — lista z dysku");
                        yield break;
                    }
                    string json = req.downloadHandler.text;
                    Indeks idx = null;
                    try { idx = JsonUtility.FromJson<Indeks>(json); }
                    catch (Exception e) { Debug.LogWarning("[przedmioty] zepsuty index.json: " + e.Message); }
                    // Unparsable JSON or a missing items array keeps the previous index.
                    if (idx == null || idx.items == null) yield break;
                    UstawIndeks(idx.items, true);
                    // Saved only after it parsed and was applied; a failed write is logged and
                    // ignored.
                    try { Directory.CreateDirectory(Katalog); File.WriteAllText(PlikIndeksu, json); }
                    catch (Exception e) { Debug.LogWarning("[przedmioty] zapis indeksu: " + e.Message); }
                }
            }
            finally
            {
                // Cleared in finally, so the flag drops even when the coroutine exits early.
                indeksTrwa = false;
            }
            // Runs after the flag is cleared, so loading owned items uses the new index.
            yield return CoPobierzPosiadane();
        }

        static void WczytajIndeksZDysku()
        {
            try
            {
                if (!File.Exists(PlikIndeksu)) return;
                var idx = JsonUtility.FromJson<Indeks>(File.ReadAllText(PlikIndeksu));
                if (idx != null && idx.items != null) UstawIndeks(idx.items, false);
            }
            catch (Exception e) { Debug.LogWarning("[przedmioty] indeks z dysku: " + e.Message); }
        }

        static void UstawIndeks(Wpis[] items, bool zSieci)
        {
            var stare = new HashSet<string>(indeks.Keys);
            indeks.Clear();
            // Entries without sha256, or with a size of zero or above the limit, are dropped; a
            // later entry with the same id replaces an earlier one.
            foreach (var w in items)
                if (w != null && IdPoprawne(w.id) && !string.IsNullOrEmpty(w.sha256)
                    && w.size > 0 && w.size <= MaksBajtow)
                    indeks[w.id] = w;
            // Once any index has come from the network, the flag stays true for the rest of the
            // session.
            indeksZSieci |= zSieci;
            // wczytane przedmioty, których plik na dysku ma inne sha niż wpis — do wczytania od nowa
            foreach (var w in indeks.Values)
                if (wczytane.ContainsKey(w.id) && File.Exists(Path.Combine(Katalog, !string.IsNullOrEmpty(w.file) ? w.file : w.id + ".bundle"))
                    && ShaLokalne(Path.Combine(Katalog, !string.IsNullOrEmpty(w.file) ? w.file : w.id + ".bundle")) != w.sha256)
                { wczytane.Remove(w.id); zle.Remove(w.id); }
            // The event follows changes in the set of ids only, not changes to fields of existing
            // entries.
            if (!stare.SetEquals(indeks.Keys))
            {
                Debug.Log("[przedmioty] indeks: " + indeks.Count + " przedmiotów" + (zSieci ? "" : " (z dysku)"));
                ListaZmieniona?.Invoke();
            }
        }

        IEnumerator CoPobierz(Wpis w, string sciezka, Action<bool> done)
        {
            string plik = !string.IsNullOrEmpty(w.file) ? w.file : w.id + ".bundle";
            using (var req = UnityWebRequest.Get(AdresPlatformy + plik))
            {
                // 120 s allows for bundle size, against 15 s for the small index.
                req.timeout = 120;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                { Debug.LogWarning("[przedmioty] pobranie " + w.id + ": " + req.error); done(false); yield break; }
                byte[] bajty = req.downloadHandler.data;
                if (bajty == null || bajty.Length == 0 || bajty.Length > MaksBajtow)
                { done(false); yield break; }
                // Lowercase hex compared ordinally with the index value, so the index must give
                // the hash in lowercase.
                string sha = Sha256(bajty);
                if (sha != w.sha256)
                {
                    Debug.LogWarning("[przedmioty] " + w.id + ": sha256 się nie zgadza (" + sha.Substring(0, 12) + "… ≠ " + Skrot(w.sha256) + "…)");
                    done(false); yield break;
                }
                try
                {
                    Directory.CreateDirectory(Katalog);
                    // Writing to a .part file first keeps an interrupted write from leaving a
                    // truncated bundle under the real name.
                    string tmp = sciezka + ".part";
                    File.WriteAllBytes(tmp, bajty);
                    if (File.Exists(sciezka)) File.Delete(sciezka);
                    File.Move(tmp, sciezka);
                    // Written after the move, so the sidecar is not older than the bundle and
                    // ShaLokalne trusts it.
                    File.WriteAllText(sciezka + ".sha", sha);
                    Debug.Log("[przedmioty] pobrany " + w.id + " (" + (bajty.Length / 1024) + " KB)");
                    done(true);
                }
                catch (Exception e) { Debug.LogWarning("[przedmioty] zapis " + w.id + ": " + e.Message); done(false); }
            }
        }

        /// sha pliku z dysku: z pliku .sha, jeśli nie starszy od paczki, inaczej liczony i zapisywany
        static string ShaLokalne(string sciezka)
        {
            try
            {
                string sha = sciezka + ".sha";
                // The sidecar is trusted only when not older than the bundle; otherwise the hash
                // is computed and the sidecar rewritten.
                if (File.Exists(sha) && File.GetLastWriteTimeUtc(sha) >= File.GetLastWriteTimeUtc(sciezka))
                    return File.ReadAllText(sha).Trim();
                string s = Sha256(File.ReadAllBytes(sciezka));
                File.WriteAllText(sha, s);
                return s;
            }
            catch { return ""; }   // błąd — traktowane jak różne sha
        }

        /// <summary>
        /// 32 hash bytes become 64 lowercase hex characters.
        /// </summary>
        static string Sha256(byte[] b)
        {
            using (var h = SHA256.Create())
            {
                byte[] d = h.ComputeHash(b);
                var sb = new System.Text.StringBuilder(64);
                foreach (byte x in d) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Shortens a hash to 12 characters for log lines; null or empty gives "?".
        /// </summary>
        static string Skrot(string s) => string.IsNullOrEmpty(s) ? "?" : s.Substring(0, Math.Min(12, s.Length));

        /// nazwa pliku z indeksu: bez ścieżek i „..”, tylko *.bundle
        static bool BezpiecznaNazwa(string p) =>
            !string.IsNullOrEmpty(p) && p.Length <= 80
            && Regex.IsMatch(p, @"^[A-Za-z0-9._-]+\.bundle$") && !p.Contains("..");

        static bool GraNajmniej(string min) => MapDownloader.GraNajmniej(min);

        static bool Arg(string a)
        {
            // Needs an exact, case-sensitive match of one argument.
            foreach (var x in Environment.GetCommandLineArgs()) if (x == a) return true;
            return false;
        }

        // --- dane ---

        /// jeden towar z indeksu
        [Serializable]
        public class Wpis
        {
            public string id;
            public string slot;
            public string nazwa;
            public string probka;
            public string file;
            public string sha256;
            public string min_game;
            public string opis;
            public long size;
            /// <summary>
            /// Integer flags read from JSON; any non-zero value counts as true.
            /// </summary>
            public int rower = 1;
            public int bieg;
            public int z_szybka;        // dla kasków: z szybką (kask_aero1)
            public int szosa;           // dla ram: geometria starszego roweru
            public string IdGry => Prefiks + id;
            public SlotPrzedmiotu Slot => PrzedmiotyZdalne.SlotZNazwy(slot);
            /// w wyborze na rower: butów nie ma
            public bool NaRower => rower != 0 && Slot != SlotPrzedmiotu.Buty;
            /// w wyborze z zakładki Do biegu: kasków, ram i kół nie ma
            public bool WBiegu => bieg != 0 && Slot != SlotPrzedmiotu.Kask
                                  && Slot != SlotPrzedmiotu.Rama
                                  && Slot != SlotPrzedmiotu.Kola;
            /// <summary>
            /// An empty or unparsable colour string gives white.
            /// </summary>
            public Color Probka => !string.IsNullOrEmpty(probka) && ColorUtility.TryParseHtmlString(probka, out var c) ? c : Color.white;
        }
        /// <summary>
        /// Root object of index.json as read by JsonUtility; the entries come from items.
        /// </summary>
        [Serializable] class Indeks { public int format; public string platform; public Wpis[] items; }
    }
}
