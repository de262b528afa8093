/*
 * Places groups of spectator models from an asset bundle along a road path, at start and finish
 * gates and at chosen kilometre points, then animates them and drives their crowd audio. The
 * static side parses command-line options once, builds a plan of places (CLI list first, then
 * per-route panel or map entries, then density), and on each route load or config change tears
 * down and rebuilds the single persistent instance. Start0 computes ground points for every place
 * at once, and the Zapas coroutine turns them into models a few per frame. Update activates places
 * near the camera, switches idle and action clips by the rider's distance, and toggles shadows and
 * animators by camera distance. LateUpdate fades sound by each place's share of reacting
 * spectators, turns heads toward the rider and keeps a phone between the hands.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace GarvoRia
{
    /// <summary>
    /// KIBICE NA TRASIE – grupy postaci z paczki "kibice" ustawiane przy bramach startu i mety oraz w miejscach z listy
    /// (CLI, panel WordPress, mapa). Patrzą na trasę, na zbliżającego się zawodnika reagują klipami z akcją
    /// (klaskanie, doping, machanie, zdjęcie, telefon), śledzą go wzrokiem, a każde miejsce ma przestrzenne brawa
    /// (przy bramie także dzwonki), których głośność zależy od tego, ilu kibiców właśnie reaguje.
    /// </summary>
    [DefaultExecutionOrder(500)]
    public class Kibice : MonoBehaviour
    {
        /// <summary>Parametry z linii poleceń: -garvoria-kibice off albo lista klucz=wartość, np.
        /// -garvoria-kibice gestosc=2,blisko=60,zasieg=400,krok=2,glos=1.5,ile=30
        /// (klucze: gestosc, ile, chip, rodzaj, typ, blisko, daleko, zasieg, krok, glos, cien).</summary>
        public const string Flaga = "-garvoria-kibice";

        /// <summary>Jawna lista miejsc z CLI, składnia: start:30,meta:30,4.5:20 (gdzie:ile).
        /// Ma pierwszeństwo przed panelem WordPress i mapą.</summary>
        public const string FlagaMiejsca = "-garvoria-kibice-miejsca";

        /// <summary>Górny limit osób na jedno miejsce i na całą trasę.</summary>
        public const int MaksMiejsce = 150, MaksTrasa = 300;

        /// <summary>
        /// Kind indices shared by AkcjaK, AkcjaM, NazwyRodzajow and the shares in Rodzaj; Stoi (5)
        /// has empty action lists and is excluded from reactions in Update.
        /// </summary>
        const int Klaszcze = 0, Dopinguje = 1, Macha = 2, Zdjecie = 3, Telefon = 4, Stoi = 5;

        /// <summary>Gęstość (0-3) dla trasy: z CLI albo z konfiguracji.</summary>
        public static int GestoscDla(string trasa)
        {
            // Cli parses the arguments only on its first call, so off and cli are filled before
            // they are read here.
            Cli();
            // Off, or a mobile platform, gives density 0 no matter what the route config says.
            if (off || BramevelPlatforma.Mobilna) return 0;
            // An explicit gestosc key wins over route config; the float is truncated and then
            // clamped, so gestosc=2.7 gives 2 and gestosc=9 gives 3.
            if (cli != null && cli.ContainsKey("gestosc")) return Mathf.Clamp((int)V("gestosc", 1), 0, 3);
            return Mathf.Clamp(RideConfig.KibiceDla(trasa), 0, 3);
        }

        /// <summary>Gęstość -> liczba osób na miejscu przy starcie i mecie.</summary>
        public static readonly int[] IlePrzyMiejscu = { 0, 12, 24, 40 };
        /// <summary>
        /// Indexed by density 0 to 3, in step with IlePrzyMiejscu.
        /// </summary>
        public static readonly string[] NazwyGestosci = { "BEZ KIBICÓW", "MAŁO", "ŚREDNIO", "DUŻO" };

        /// <summary>Jedno miejsce: gdzie: start/meta/km, km tylko dla km, ile: liczba osób.</summary>
        public struct Plan { public string gdzie; public float km; public int ile; }

        /// <summary>Lista miejsc dla trasy: CLI -> panel WordPress/mapa -> gęstość -> nic. Przycięta do MaksMiejsce
        /// na miejsce i MaksTrasa na trasę, puste miejsca się pomijają.</summary>
        public static List<Plan> PlanDla(string trasa)
        {
            Cli();
            var l = new List<Plan>();
            // An empty route id yields an empty plan, which PoWczytaniu logs as a route without
            // spectators.
            if (off || BramevelPlatforma.Mobilna || string.IsNullOrEmpty(trasa)) return l;
            // When the CLI place list is present it replaces every other source, including
            // density.
            if (!string.IsNullOrEmpty(cliMiejsca))
            {
                foreach (var cz in cliMiejsca.Split(','))
                {
                    // Items without exactly one colon, with a non-numeric count, or with a count
                    // of 0 or less are skipped; "start:30,meta:30,4.5:20" gives start 30, meta 30
                    // and km 4.5 with 20 people.
                    var kv = cz.Split(':');
                    if (kv.Length != 2 || !int.TryParse(kv[1].Trim(), out int n) || n <= 0) continue;
                    string gdzie = kv[0].Trim().ToLowerInvariant();
                    // Anything other than start or meta is read as kilometres in invariant
                    // culture; a name that does not parse as a number is dropped.
                    if (gdzie == "start" || gdzie == "meta") l.Add(new Plan { gdzie = gdzie, ile = n });
                    else if (float.TryParse(gdzie.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float km))
                        l.Add(new Plan { gdzie = "km", km = km, ile = n });
                }
                // Caps are applied in list order, so places listed first keep their counts.
                return Przytnij(l);
            }
            bool gestoscJawnie = cli != null && cli.ContainsKey("gestosc");
            // A map value of 0 disables spectators for this route unless density was given
            // explicitly on the CLI.
            if (!gestoscJawnie && RideConfig.KibiceMapy(trasa) == 0) return l;
            // Jawna gęstość z CLI pomija miejsca z panelu.
            var miejsca = gestoscJawnie ? null : RideConfig.MiejscaDla(trasa);
            // Panel or map entries are used as given; a null or unknown gdzie becomes a km place,
            // and entries with no people are skipped.
            if (miejsca != null && miejsca.Length > 0)
            {
                foreach (var m in miejsca)
                {
                    if (m == null || m.ile <= 0) continue;
                    string gdzie = (m.gdzie ?? "km").Trim().ToLowerInvariant();
                    l.Add(new Plan { gdzie = gdzie == "start" || gdzie == "meta" ? gdzie : "km", km = m.km, ile = m.ile });
                }
                return Przytnij(l);
            }
            // Fallback: the density picks one equally sized crowd at the start and one at the
            // finish.
            int gest = GestoscDla(trasa);
            if (gest <= 0) return l;
            // The ile key overrides the per-density count; density 2 gives 24 per place, ile=500
            // is clamped to 150, and two places of at most 150 stay within MaksTrasa, so no
            // trimming is needed here.
            int ile = Mathf.Clamp((int)V("ile", IlePrzyMiejscu[gest]), 1, MaksMiejsce);
            l.Add(new Plan { gdzie = "start", ile = ile });
            l.Add(new Plan { gdzie = "meta", ile = ile });
            return l;
        }

        /// <summary>
        /// Walks places in order, capping each at MaksMiejsce and at what is left of MaksTrasa,
        /// then removes empty ones; counts 150, 100, 120 become 150, 100, 50, and any later place
        /// gets 0 and is dropped.
        /// </summary>
        static List<Plan> Przytnij(List<Plan> l)
        {
            int raz = 0;
            for (int i = 0; i < l.Count; i++)
            {
                Plan p = l[i];
                // Once raz reaches MaksTrasa the upper bound is 0, so the clamp zeroes every
                // remaining place.
                p.ile = Mathf.Clamp(p.ile, 0, Mathf.Min(MaksMiejsce, MaksTrasa - raz));
                raz += p.ile;
                l[i] = p;
            }
            l.RemoveAll(p => p.ile <= 0);
            return l;
        }

        /// <summary>
        /// Builds a text signature of a plan, for example "start 30, km 4.5 20"; PoKonfiguracji
        /// compares it with the applied one, so any change in order, position or count triggers a
        /// rebuild.
        /// </summary>
        static string Opis(List<Plan> plan)
        {
            if (plan == null || plan.Count == 0) return "";
            var s = new StringBuilder();
            foreach (Plan p in plan)
            {
                if (s.Length > 0) s.Append(", ");
                s.Append(p.gdzie == "km" ? "km " + p.km.ToString("0.##", CultureInfo.InvariantCulture) : p.gdzie).Append(' ').Append(p.ile);
            }
            return s.ToString();
        }

        /// <summary>Zmiana konfiguracji w trakcie biegu: gdy powstała inna lista miejsc, kibice są ustawiani od nowa.</summary>
        static void PoKonfiguracji()
        { if (ostPath != null && Opis(PlanDla(ostTrasa)) != zastosowane) PoWczytaniu(ostTrasa, ostPath); }

        /// <summary>
        /// Rebuilds only when an instance exists and the id matches the last loaded route, ignoring
        /// case, reusing the stored path.
        /// </summary>
        public static void PoBramach(string routeId)
        {
            if (inst != null && ostPath != null && string.Equals(ostTrasa, routeId, StringComparison.OrdinalIgnoreCase))
                PoWczytaniu(ostTrasa, ostPath);
        }

        /// <summary>
        /// Entry point for a route load; it also stores the route and path that PoBramach and
        /// PoKonfiguracji reuse later.
        /// </summary>
        public static void PoWczytaniu(string routeId, RoadPath p)
        {
            Cli();
            ostTrasa = routeId ?? "";
            ostPath = p;
            // Subscribes to configuration changes only once per process, however many routes are
            // loaded.
            if (!sluchaKonfiguracji) { sluchaKonfiguracji = true; RideConfig.Changed += PoKonfiguracji; }
            // Old crowds are removed before any early return, so switching to a route without
            // spectators leaves nothing behind.
            if (inst != null) inst.Sprzataj();
            // Reset before the checks, so a later config change that produces a non-empty plan
            // differs from this value and triggers a rebuild.
            zastosowane = "";
            // Paths shorter than 50 m get no crowd.
            if (off || BramevelPlatforma.Mobilna || string.IsNullOrEmpty(routeId) || p == null || p.TotalLength < 50f) return;
            var plan = PlanDla(routeId);
            zastosowane = Opis(plan);
            if (plan.Count == 0) { Debug.Log("[kibice] " + routeId + ": bez kibiców (miejsca mapy albo KIBICE NA TRASIE z panelu WordPress)"); return; }
            // The chip key defaults to 1, so only a quality chip below 1 blocks spectators unless
            // the CLI raises the threshold.
            if (MainMenuController.CurrentChip < (int)V("chip", 1)) { Debug.Log("[kibice] " + routeId + ": najniższy chip jakości, bez kibiców"); return; }
            // The bundle is loaded lazily on first need; if it fails, no instance is created.
            if (!Paczka.Wczytaj()) return;
            // One instance named "~Kibice" survives scene loads and is reused for every route.
            if (inst == null)
            {
                var go = new GameObject("~Kibice");
                DontDestroyOnLoad(go);
                inst = go.AddComponent<Kibice>();
            }
            inst.Start0(routeId, p, plan);
        }

        /// <summary>
        /// Clears the static reference only when this object is the current instance.
        /// </summary>
        void OnDestroy() { if (inst == this) inst = null; }
        static Kibice inst;

        // ======================= dane wczytane z paczki =======================

        // Sześć rodzajów publiczności; akcje według płci, rodzaj "stoi" nie ma akcji.
        static readonly string[] NazwyRodzajow = { "klaszcze", "dopinguje", "macha", "zdjęcie", "telefon", "stoi" };
        /// <summary>
        /// Each entry is a '|'-separated list of clip names for the kind at the same index; Wybierz
        /// picks one, and the empty entry for "stoi" yields no clip.
        /// </summary>
        static readonly string[] AkcjaK = { "f_claphands_01|f_claphands_02", "f_cheer_01|f_cheer_02|f_cheer_03|f_cheer_04|f_cheer_05",
            "f_wave_01|f_wave_02", "f_take_picture", "f_cell_phone_textmessage", "" };
        static readonly string[] AkcjaM = { "m_claphands_01|m_claphands_02", "m_cheer_01|m_cheer_03|m_cheer_04|m_cheer_05",
            "m_wave_01|m_wave_02", "m_take_picture", "m_cell_phone_textmessage", "" };

        // Klipy spokoju, gdy zawodnika nie ma w pobliżu.
        const string SpokojK = "f_idle_neutral_01|f_idle_neutral_02|f_idle_neutral_03|f_idle_neutral_04|f_idle_neutral_05|f_idle_look_around_01|f_idle_look_around_02|f_idle_look_around_03|f_idle_breathe_01|f_idle_waiting_01";
        /// <summary>
        /// Idle clips used at spawn and whenever the rider is not close.
        /// </summary>
        const string SpokojM = "m_idle_neutral_01|m_idle_neutral_02|m_idle_neutral_03|m_idle_neutral_04|m_idle_neutral_05|m_idle_look_around_01|m_idle_look_around_02|m_idle_look_around_03|m_idle_breathe_01|m_idle_waiting_01|m_idle_waiting_02";

        // Spis z paczki: wysokość BIP każdej postaci oraz przesunięcie BIP i długość każdego nagrania.
        [Serializable] class PostacSpis { public string nazwa = ""; public int plec; public float bipY, wzrost; }
        /// <summary>
        /// Field names must match the JSON keys, since JsonUtility maps by name.
        /// </summary>
        [Serializable] class NagranieSpis { public string nazwa = ""; public float bipX, bipY, bipZ, dlugosc; }
        [Serializable] class SpisJson { public PostacSpis[] postacie; public NagranieSpis[] nagrania; }
        /// <summary>
        /// Static cache of the bundle, its models and its index, kept for the whole process and
        /// shared by every route.
        /// </summary>
        static class Paczka
        {
            public static readonly List<GameObject> kobiety = new List<GameObject>();
            public static readonly List<GameObject> mezczyzni = new List<GameObject>();
            public static readonly Dictionary<string, float> bipY = new Dictionary<string, float>();
            public static readonly Dictionary<string, NagranieSpis> nagrania = new Dictionary<string, NagranieSpis>();
            static AssetBundle ab;
            /// <summary>
            /// Set on the first attempt, so a missing or broken bundle is not retried in the same
            /// process.
            /// </summary>
            static bool proba;

            public static bool Wczytaj()
            {
                // After a successful load, later calls only report whether any models were found.
                if (ab != null) return kobiety.Count + mezczyzni.Count > 0;
                if (proba) return false;
                proba = true;
                float t0 = Time.realtimeSinceStartup;
                // The persistent data folder is tried first, StreamingAssets second.
                string sciezka = Path.Combine(Application.persistentDataPath, "realizm", "KibiceRB", "kibice");
                if (!File.Exists(sciezka)) sciezka = Path.Combine(Application.streamingAssetsPath, "KibiceRB", "kibice");
                if (!File.Exists(sciezka)) { Debug.LogWarning("[kibice] brak paczki postaci (realizm/KibiceRB/kibice ani StreamingAssets/KibiceRB/kibice): bez kibiców"); return false; }
                ab = AssetBundle.LoadFromFile(sciezka);
                if (ab == null) { Debug.LogWarning("[kibice] paczki postaci nie da się wczytać: " + sciezka); return false; }
                foreach (var go in ab.LoadAllAssets<GameObject>())
                    (go.name.StartsWith("Female") ? kobiety : mezczyzni).Add(go);
                // Sorting by ordinal name makes indices independent of load order, so the same
                // seed always picks the same model.
                kobiety.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
                mezczyzni.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
                var spis = ab.LoadAsset<TextAsset>("kibice_spis");
                if (spis != null)
                {
                    var s = JsonUtility.FromJson<SpisJson>(spis.text);
                    // Duplicate names in the index overwrite earlier entries.
                    if (s != null && s.postacie != null) foreach (var p in s.postacie) bipY[p.nazwa] = p.bipY;
                    if (s != null && s.nagrania != null) foreach (var n in s.nagrania) nagrania[n.nazwa] = n;
                }
                Debug.Log($"[kibice] paczka postaci: {kobiety.Count} kobiet, {mezczyzni.Count} mężczyzn, nagrań {nagrania.Count}, " +
                    $"wczytanie {(Time.realtimeSinceStartup - t0) * 1000f:F0} ms ({sciezka})");
                return kobiety.Count + mezczyzni.Count > 0;
            }
        }

        /// <summary>
        /// Runtime state of one spectator, created by Nowa and updated by Update and LateUpdate.
        /// </summary>
        class Osoba
        {
            public GameObject go;
            public Transform tr, glowa, szyja, dlonL, dlonR;
            public GameObject telefon; // widoczny w trakcie klipu zdjęcia lub SMS-a, gdy dłonie są blisko siebie
            public Animator an;
            public SkinnedMeshRenderer[] smr;
            public bool kobieta, aktywna, daleko;
            /// <summary>
            /// bipY is NaN when the index lacks the model; zmiana is when a pending reaction or
            /// calm change takes effect; nastSpokoj is the next idle clip change; wGlowy is the
            /// head-turn weight, 0 to 0.85.
            /// </summary>
            public float bipY, zmiana, nastSpokoj, wGlowy;
            public float acc;                       // skumulowany czas od ostatniego ręcznego kroku animatora
            public Vector3 pos;
            /// <summary>
            /// przes is the applied root offset and przesCel the target set by Zagraj; LateUpdate
            /// eases one toward the other.
            /// </summary>
            public Vector3 przes, przesCel;
            public Quaternion obrot;
            /// <summary>
            /// Face direction in the head bone's local space, taken from the first animated pose
            /// that is used.
            /// </summary>
            public Vector3 twarzLok;
            public bool maTwarz;
            /// <summary>
            /// krok is the spawn number modulo 3, used to spread manual animator steps over frames.
            /// </summary>
            public int rodzaj, ziarno, krok;
            public string postac = "", klip = "";
            /// <summary>
            /// Starts true, so the first tick with the camera beyond the shadow distance switches
            /// the model's shadows off.
            /// </summary>
            public bool cien = true;
        }

        /// <summary>
        /// One place: d is its distance along the route, brama whether it snapped to a gate,
        /// aktywne whether it is within camera range, wlaczone how far activation has walked osoby,
        /// ozywienie the share of people reacting.
        /// </summary>
        class Miejsce
        {
            public Vector3 srodek;
            public float d;
            public bool brama;
            public string opis = "";
            public bool aktywne;
            public int wlaczone;
            public AudioSource brawa, dzwonki;
            public float ozywienie;
            public readonly List<Osoba> osoby = new List<Osoba>();
        }

        /// <summary>
        /// Precomputed ground spot with facing, kind and seed; Start0 fills these and Zapas turns
        /// them into models.
        /// </summary>
        class Punkt { public Vector3 pos; public float yaw; public int rodzaj, ziarno; }
        readonly List<Miejsce> miejsca = new List<Miejsce>();
        readonly List<Terrain> tereny = new List<Terrain>();
        /// <summary>
        /// Points of all places are stored back to back; zakresy holds each place's slice.
        /// </summary>
        readonly List<Punkt> punkty = new List<Punkt>();
        RoadPath path;
        string trasa = "";
        /// <summary>
        /// ziarnoT is the route seed; klatka counts frames for staggering manual animator steps.
        /// </summary>
        int ziarnoT, klatka;
        /// <summary>
        /// nastTura is the time of the next 0.25 s logic tick; nastGlos the next unscaled time the
        /// volume setting is read.
        /// </summary>
        float nastTura, nastGlos, glosnosc = 1f;
        /// <summary>
        /// Rider template from NpcRiders or RemoteRiders; its position serves as the rider position
        /// and its controller as gracz0.
        /// </summary>
        GameObject szablon;
        RiderController gracz0;
        AudioClip klipBrawa, klipDzwonki;
        /// <summary>
        /// One mesh and one material shared by every phone on every route.
        /// </summary>
        static Mesh siatkaTel;
        static Material matTel;

        // ============================ parametry ============================
        static bool parsed, off, sluchaKonfiguracji;
        static Dictionary<string, float> cli;
        static string cliMiejsca;
        /// <summary>
        /// ostTrasa and ostPath remember the last load for rebuilds; zastosowane is the Opis of the
        /// plan actually applied.
        /// </summary>
        static string ostTrasa = "", zastosowane = "";
        static string cliTyp = "";
        static RoadPath ostPath;
        static void Cli()
        {
            if (parsed) return;
            parsed = true;
            // With RealizmObrazu off, spectators stay off for the whole process.
            if (!RealizmObrazu.Wlaczony) { off = true; return; }
            string[] arg = Environment.GetCommandLineArgs();
            int im = Array.IndexOf(arg, FlagaMiejsca);
            // The value after the places flag is kept raw and parsed in PlanDla.
            if (im >= 0 && im + 1 < arg.Length) { cliMiejsca = arg[im + 1]; Debug.Log("[kibice] " + Flaga + "-miejsca " + cliMiejsca); }
            int i = Array.IndexOf(arg, Flaga);
            if (i < 0 || i + 1 >= arg.Length) return;
            // "off" disables everything; any other value is a comma-separated key=value list.
            if (arg[i + 1] == "off") { off = true; Debug.Log("[kibice] " + Flaga + " off"); return; }
            cli = new Dictionary<string, float>();
            foreach (var cz in arg[i + 1].Split(','))
            {
                var kv = cz.Split('=');
                // Numeric values go into cli; typ is kept as text because it is matched against
                // model names; other non-numeric pairs are ignored.
                if (kv.Length == 2 && float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                    cli[kv[0].Trim()] = f;
                else if (kv.Length == 2 && kv[0].Trim() == "typ")
                    cliTyp = kv[1].Trim();
            }
            Debug.Log("[kibice] " + Flaga + " " + arg[i + 1] + " (kluczy: " + cli.Count + ")");
        }
        /// <summary>
        /// Returns the CLI number for the key, or d when the key or the whole CLI list is absent.
        /// </summary>
        static float V(string klucz, float d) { return cli != null && cli.TryGetValue(klucz, out float f) ? f : d; }

        /// <summary>
        /// Filters the '|' list to clips present in the index (all of them when the index has no
        /// recordings) and maps los in [0,1) to one; with three clips, los 0.7 gives index 2.
        /// </summary>
        static string Wybierz(string lista, float los)
        {
            if (string.IsNullOrEmpty(lista)) return "";
            var dostepne = new List<string>();
            foreach (var k in lista.Split('|'))
                if (Paczka.nagrania.Count == 0 || Paczka.nagrania.ContainsKey(k)) dostepne.Add(k);
            if (dostepne.Count == 0) return "";
            return dostepne[Mathf.Clamp((int)(los * dostepne.Count), 0, dostepne.Count - 1)];
        }

        /// <summary>
        /// Stops the spawn coroutine and destroys models and sound objects; phones are children of
        /// the models and bells share the applause GameObject, so both go with them.
        /// </summary>
        void Sprzataj()
        {
            StopAllCoroutines();
            foreach (var m in miejsca)
            {
                foreach (var o in m.osoby)
                    if (o.go != null) Destroy(o.go);
                if (m.brawa != null) Destroy(m.brawa.gameObject);
            }
            miejsca.Clear();
            tereny.Clear();
            punkty.Clear();
            // A null path stops Zapas and makes Update and LateUpdate idle.
            path = null;
            trasa = "";
        }

        /// <summary>
        /// Returns the height of the first terrain whose XZ rectangle contains p, or zapas when
        /// none does; Dodaj passes NaN so points off terrain are rejected.
        /// </summary>
        float Ziemia(Vector3 p, float zapas)
        {
            for (int i = 0; i < tereny.Count; i++)
            {
                var t = tereny[i];
                if (t == null || t.terrainData == null) continue;
                Vector3 o = t.transform.position;
                Vector3 r = t.terrainData.size;
                if (p.x < o.x || p.z < o.z || p.x > o.x + r.x || p.z > o.z + r.z) continue;
                return t.SampleHeight(p) + o.y;
            }
            return zapas;
        }

        /// <summary>
        /// Deterministic hash of seed and key into [0,1): it keeps the low 24 bits and divides by
        /// 2^24, so the same route always gets the same crowd.
        /// </summary>
        static float Los(int ziarno, int k)
        {
            int h = ziarno * 374761393 + k * 668265263;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            return (uint)((h ^ (int)((uint)h >> 16)) & 16777215) / 16777216f;
        }

        // ============================ start ============================
        void Start0(string routeId, RoadPath p, List<Plan> plan)
        {
            trasa = routeId;
            path = p;
            var nr = FindFirstObjectByType<NpcRiders>();
            var rr = FindFirstObjectByType<RemoteRiders>();
            // NpcRiders' template is preferred over RemoteRiders'; gracz0 is its controller, used
            // for the paused and speed check.
            szablon = nr != null && nr.template != null ? nr.template : rr != null ? rr.template : null;
            gracz0 = szablon != null ? szablon.GetComponent<RiderController>() : null;
            // Terrain is gathered only from a loaded scene named "World_" plus the route id;
            // without it Ziemia finds no ground and no points are made.
            var sc = SceneManager.GetSceneByName("World_" + routeId);
            if (sc.IsValid() && sc.isLoaded)
                foreach (var go in sc.GetRootGameObjects())
                    tereny.AddRange(go.GetComponentsInChildren<Terrain>(true));
            // Clips are loaded once from Resources; without the applause clip no sound sources are
            // created.
            if (klipBrawa == null) klipBrawa = Resources.Load<AudioClip>("Dzwieki/Brawa");
            if (klipDzwonki == null) klipDzwonki = Resources.Load<AudioClip>("Dzwieki/Dzwonki");
            ziarnoT = 0;
            // Polynomial string hash of the route id; "ab" gives 97*31+98 = 3105.
            foreach (char c in routeId) ziarnoT = ziarnoT * 31 + c;
            var bp = p.GetComponent<BiegPasProfil>();
            float dlug = p.TotalLength;
            // Bramy startu i mety na scenie trasy: ich położenie na drodze, bez duplikatów bliżej niż 4 m.
            var bramy = new List<float>();
            if (sc.IsValid())
                foreach (var root in sc.GetRootGameObjects())
                    foreach (var t in root.GetComponentsInChildren<Transform>(true))
                    {
                        bool startowa = t.name.StartsWith("BramaStartowa");
                        bool meta = t.name.StartsWith("BramaMeta");
                        if (!startowa && !meta) continue;
                        if (!t.gameObject.activeInHierarchy) continue;
                        // The search starts 10 m after the start or 10 m before the end, depending
                        // on the gate's name prefix.
                        float d = GdzieBrama(t, p, startowa ? 10f : dlug - 10f);
                        // A gate within 4 m of one already found is treated as the same gate.
                        if (d >= 0f && bramy.TrueForAll(q => Mathf.Abs(q - d) >= 4f)) bramy.Add(d);
                    }
            var report = new StringBuilder();
            int suma = 0;
            for (int it = 0; it < plan.Count; it++)
            {
                var pl = plan[it];
                // Start or finish places are skipped when PelnaTrasaBramy.Schowaj reports that
                // gate as hidden.
                if (pl.gdzie == "start" && PelnaTrasaBramy.Schowaj(routeId, false)) continue;
                if (pl.gdzie == "meta" && PelnaTrasaBramy.Schowaj(routeId, true)) continue;
                // Start sits 10 m in, finish 10 m before the end, km places are converted to
                // metres and kept 15 m from either end; km 4.5 on a 3000 m path gives 2985.
                float d0 = pl.gdzie == "start" ? 10f : pl.gdzie == "meta" ? dlug - 10f : Mathf.Clamp(pl.km * 1000f, 15f, dlug - 15f);
                // Najbliższa brama w zasięgu przyciąga miejsce do siebie.
                float best = -1f, szuk = pl.gdzie == "km" ? 25f : 60f;
                foreach (float b2 in bramy) if (Mathf.Abs(b2 - d0) < szuk) { szuk = Mathf.Abs(b2 - d0); best = b2; }
                // Without a gate, the finish crowd moves to 6 m before the end.
                if (best >= 0f) d0 = best; else if (pl.gdzie == "meta") d0 = dlug - 6f;
                var miej = new Miejsce { d = d0, brama = best >= 0f, opis = pl.gdzie == "km" ? "km " + pl.km.ToString("0.##", CultureInfo.InvariantCulture) : pl.gdzie };
                p.Sample(Mathf.Clamp(d0, 1f, dlug - 1f), out miej.srodek, out Quaternion _);
                int zOd = punkty.Count;
                // Each place gets its own seed, offset by 7907 per plan index.
                Tlum(p, bp, miej, pl, ziarnoT + it * 7907);
                int n = punkty.Count - zOd;
                // Places with no valid points are not kept and get no sound, though the report
                // still lists them with 0.
                if (n > 0) { miejsca.Add(miej); miej.osoby.Capacity = n; Dzwiek(miej); }
                report.Append(report.Length > 0 ? ", " : "").Append(miej.opis).Append(miej.brama ? " (brama)" : "").Append(' ').Append(n).Append('/').Append(pl.ile);
                suma += n;
                Rozdziel(miej, zOd, n);
            }
            // Update and LateUpdate run only when at least one place has people.
            enabled = miejsca.Count > 0;
            if (miejsca.Count > 0) StartCoroutine(Zapas());
            Debug.Log($"[kibice] {routeId}: v4, miejsc {miejsca.Count}, osób {suma} ({report}), krawędź {(bp != null ? "zmierzona" : "brak pomiaru")}, " +
                $"postaci {Paczka.kobiety.Count + Paczka.mezczyzni.Count}" + (cli != null ? $" [CLI {cli.Count}]" : "") + (cliMiejsca != null ? " [CLI miejsca]" : ""));
        }

        /// <summary>
        /// Maps each place to its first index and count in punkty, read by Zapas.
        /// </summary>
        readonly Dictionary<Miejsce, (int, int)> zakresy = new Dictionary<Miejsce, (int, int)>();
        void Rozdziel(Miejsce m, int od, int ile) { zakresy[m] = (od, ile); }

        // Punkty miejsca: rzędy wzdłuż drogi na przemian przed i za środkiem, kolejne szeregi dalej od trasy.
        // Przy bramie po obu stronach drogi, z przerwami przy środku i ok. 6,5 m od niego; poza bramą za pasem
        // biegowym (szerokość z profilu, a bez pomiaru 3,3 m).
        void Tlum(RoadPath p, BiegPasProfil bp, Miejsce m, Plan pl, int ziarno)
        {
            float dlug = p.TotalLength;
            // Gates use both sides of the road, other places only one.
            int szer = m.brama ? 2 : 1;
            // Rows deep: up to 14 per side gives 1, up to 34 gives 2, more gives 3; 40 people at a
            // gate give 2 rows and rzad = ceil(40/4) = 10.
            int szereg = pl.ile <= 14 * szer ? 1 : pl.ile <= 34 * szer ? 2 : 3;
            int rzad = Mathf.CeilToInt((float)pl.ile / (szer * szereg));
            // Start crowds shift forward and finish crowds backward by a quarter of the row
            // length; rzad 10 gives 0.25*10*0.85 = 2.125 m.
            float przesuw = pl.gdzie == "meta" ? -0.25f : pl.gdzie == "start" ? 0.25f : 0f;
            int odPunktu = punkty.Count;
            int nr = 0;
            // Each row tries rzad*2+8 positions, leaving spare slots for candidates rejected
            // below, and stops once the place has its count.
            for (int g = 0; g < szereg; g++)
                for (int i = 0; i < rzad * 2 + 8 && punkty.Count - odPunktu < pl.ile; i++)
                    for (int j = 0; j < szer && punkty.Count - odPunktu < pl.ile; j++)
                    {
                        int ziarno2 = ziarno + nr++ * 131;
                        // Along-road offset alternates sides: i = 0, 1, 2, 3 give 0, -0.85, +0.85,
                        // -1.7 m; odd deep rows shift by half a spacing, with up to ±0.125 m
                        // jitter.
                        float d = (i % 2 == 0 ? 1f : -1f) * ((i + 1) / 2) * 0.85f + (g % 2) * 0.85f * 0.5f + (Los(ziarno2, 1) - 0.5f) * 0.25f + przesuw * rzad * 0.85f;
                        // At gates, spots within 1.2 m of the centre and between 5.8 and 7.2 m
                        // from it stay empty.
                        if (m.brama && (Mathf.Abs(d) < 1.2f || Mathf.Abs(Mathf.Abs(d) - 6.5f) < 0.7f)) continue;
                        float dp = m.d + d;
                        // Spots beyond either end of the path are skipped.
                        if (dp < 1f || dp > dlug - 1f) continue;
                        float bok;
                        if (!m.brama)
                        {
                            // The lane width comes from the profile; NaN or a value outside 0.75
                            // to 9 m falls back to 3.3 m.
                            float pas = bp != null ? bp.Lane(dp) : float.NaN;
                            if (float.IsNaN(pas) || pas < 0.75f || pas > 9f) pas = 3.3f;
                            // Distance from the centre line is lane plus 2.2 m plus 0.78 m per row
                            // plus up to 0.3 m jitter; lane 3.3 in the first row gives 5.5 to 5.8
                            // m.
                            bok = pas + 1f + 1.2f + g * 0.78f + Los(ziarno2, 2) * 0.3f;
                        }
                        else
                        {
                            // At gates j = 0 stands on the positive side and j = 1 on the negative
                            // side, starting 5.1 m out.
                            bok = (j == 0 ? 1f : -1f) * (5.1f + g * 0.78f + Los(ziarno2, 2) * 0.25f);
                        }
                        // Gates tolerate 0.9 m of height difference, other places 0.45 m.
                        Dodaj(p, dp, bok, ziarno2, m.brama ? 0.9f : 0.45f, odPunktu);
                    }
        }

        void Dodaj(RoadPath p, float d, float bok, int ziarno, float tolWys, int odPunktu)
        {
            p.Sample(Mathf.Clamp(d, 0.5f, p.TotalLength - 0.5f), out Vector3 srodek, out Quaternion rot);
            // The sample's forward, flattened to XZ; a near-vertical direction leaves no usable
            // heading, so the spot is dropped.
            Vector3 prawo = rot * Vector3.forward;
            prawo.y = 0f;
            if (prawo.sqrMagnitude < 0.0001f) return;
            prawo.Normalize();
            Vector3 austr = new Vector3(prawo.z, 0f, -prawo.x); // 90° w prawo od biegu
            // Positive bok puts the spot to the right of the running direction, negative to the
            // left.
            Vector3 pos = srodek + austr * bok;
            float y = Ziemia(pos, float.NaN);
            // Spots off terrain, or whose ground differs from the road by more than tolWys, are
            // dropped, which leaves slopes and embankments empty.
            if (float.IsNaN(y) || Mathf.Abs(y - srodek.y) > tolWys) return;
            // Bez dubletów: co najmniej 0,55 m od innych osób tego miejsca.
            for (int j = odPunktu; j < punkty.Count; j++)
            {
                Vector3 pp = punkty[j].pos;
                float dx = pp.x - pos.x, dz = pp.z - pos.z;
                if (dx * dx + dz * dz < 0.55f * 0.55f) return;
            }
            // Patrzy w stronę nadbiegających zawodników: punkt 9 m wstecz po trasie.
            pos.y = y;
            Vector3 doKilki = srodek - prawo * 9f - pos;
            doKilki.y = 0f;
            // Atan2(x, z) gives the Y rotation with +Z forward; each person is turned up to 18°
            // either way at random.
            float yaw = Mathf.Atan2(doKilki.x, doKilki.z) * Mathf.Rad2Deg + (Los(ziarno, 9) - 0.5f) * 36f;
            punkty.Add(new Punkt { pos = pos, yaw = yaw, rodzaj = Rodzaj(Los(ziarno, 3)), ziarno = ziarno });
        }

        // Rodzaj z CLI (rodzaj=1..6) albo losowo według udziałów.
        static int Rodzaj(float los)
        {
            // A CLI rodzaj from 1 to 6 forces one kind for everybody.
            int jawny = (int)V("rodzaj", 0);
            if (jawny >= 1 && jawny <= NazwyRodzajow.Length) return jawny - 1;
            // Shares: 35% clap, 20% cheer, 12% wave, 10% photo, 6% phone, 17% just stand.
            return los < 0.35f ? 0 : los < 0.55f ? 1 : los < 0.67f ? 2 : los < 0.77f ? 3 : los < 0.83f ? 4 : 5;
        }

        // Postacie powstają po kilka na klatkę, miejsca od początku trasy.
        IEnumerator Zapas()
        {
            // Remembers the path it started with; a rebuild or cleanup changes it and ends the
            // loop.
            RoadPath dlaTrasy = path;
            var kolejnosc = new List<Miejsce>(miejsca);
            // Places are sorted by route distance, so crowds near the start appear first.
            kolejnosc.Sort((a, b) => a.d.CompareTo(b.d));
            int nr = 0, wKlatce = 0;
            string poprzednia = "";
            foreach (var m in kolejnosc)
            {
                if (!zakresy.TryGetValue(m, out var z)) continue;
                for (int i = z.Item1; i < z.Item1 + z.Item2; i++)
                {
                    if (path != dlaTrasy || path == null) yield break;
                    // The previous model name carries across places, so neighbours in spawn order
                    // differ.
                    var o = Nowa(punkty[i], nr++, poprzednia);
                    if (o == null) continue;
                    poprzednia = o.postac;
                    m.osoby.Add(o);
                    // Yields after every four models, spreading instantiation over frames.
                    if (++wKlatce >= 4) { wKlatce = 0; yield return null; }
                }
            }
        }

        Osoba Nowa(Punkt pk, int nr, string poprzednia)
        {
            int ziarno = pk.ziarno;
            // 52% women, falling back to the other list when one is empty.
            bool kobieta = Los(ziarno, 11) < 0.52f;
            var lista = kobieta && Paczka.kobiety.Count > 0 || Paczka.mezczyzni.Count == 0 ? Paczka.kobiety : Paczka.mezczyzni;
            if (lista.Count == 0) return null;
            // Reset to the list actually chosen, so clip sets match the model.
            kobieta = lista == Paczka.kobiety;
            int idx = (int)(Los(ziarno, 12) * lista.Count) % lista.Count;
            // A CLI typ makes everyone the first model, women first, whose name contains the text;
            // with no match the random choice stays.
            if (!string.IsNullOrEmpty(cliTyp))
            {
                var wszystkie = new List<GameObject>(Paczka.kobiety);
                wszystkie.AddRange(Paczka.mezczyzni);
                var wybrana = wszystkie.Find(g => g.name.Contains(cliTyp));
                if (wybrana != null)
                {
                    lista = wszystkie;
                    idx = wszystkie.IndexOf(wybrana);
                    kobieta = wybrana.name.StartsWith("Female");
                }
            }
            else if (lista[idx].name == poprzednia) idx = (idx + 1) % lista.Count; // nie dwie takie same obok siebie
            var wzor = lista[idx];
            var go = Instantiate(wzor, transform);
            go.name = "Kibic_" + nr + "_" + wzor.name;
            // Models start hidden; Update shows them once their place is active, a few per frame.
            go.SetActive(false);
            var o = new Osoba
            {
                go = go, tr = go.transform, an = go.GetComponent<Animator>(), smr = go.GetComponentsInChildren<SkinnedMeshRenderer>(true),
                postac = wzor.name, kobieta = kobieta, pos = pk.pos, rodzaj = pk.rodzaj, ziarno = ziarno, krok = nr % 3,
                obrot = Quaternion.Euler(0f, pk.yaw, 0f)
            };
            // NaN when the index has no entry for this model, which disables the height correction
            // in Zagraj.
            o.bipY = Paczka.bipY.TryGetValue(wzor.name, out float by) ? by : float.NaN;
            // Random scale between 0.97 and 1.03.
            float skala = 0.97f + Los(ziarno, 13) * 0.06f;
            o.tr.localScale = Vector3.one * skala;
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
            {
                // Bones are found by exact names; missing ones disable head turning or the phone
                // for this person.
                if (t.name == "Bip01 Head") o.glowa = t;
                else if (t.name == "Bip01 Neck") o.szyja = t;
                else if (t.name == "Bip01 L Hand") o.dlonL = t;
                else if (t.name == "Bip01 R Hand") o.dlonR = t;
            }
            // Starts an idle clip at a random phase with no crossfade, so crowds are not in step.
            Zagraj(o, Wybierz(kobieta ? SpokojK : SpokojM, Los(ziarno, 14)), Los(ziarno, 15), 0f);
            // The first offset is applied at once rather than eased.
            o.przes = o.przesCel;
            // The offset is scaled by the model's size and rotated by its facing.
            o.tr.SetPositionAndRotation(o.pos + o.obrot * (o.przes * skala), o.obrot);
            // The first idle change comes 6 to 20 s after spawn.
            o.nastSpokoj = Time.time + 6f + Los(ziarno, 16) * 14f;
            return o;
        }

        // Klip z przesunięciem startu; różnica BIP postaci i nagrania wyrównuje postać do ziemi.
        void Zagraj(Osoba o, string klip, float offset, float przenik)
        {
            // The clip already playing is not restarted.
            if (string.IsNullOrEmpty(klip) || o.an == null || klip == o.klip) return;
            int hash = Animator.StringToHash(klip);
            // Clip names must exist as states in layer 0, otherwise nothing happens.
            if (!o.an.HasState(0, hash)) return;
            // Clip length comes from the index, with 5 s when missing or 0.1 s and shorter.
            float dl = Paczka.nagrania.TryGetValue(klip, out NagranieSpis n) && n.dlugosc > 0.1f ? n.dlugosc : 5f;
            // Play takes a normalized phase, while the crossfade takes seconds, hence offset*dl;
            // 0.4 of a 3 s clip starts at 1.2 s.
            if (przenik <= 0f) o.an.Play(hash, 0, offset);
            else o.an.CrossFadeInFixedTime(hash, przenik, 0, offset * dl);
            o.klip = klip;
            // The offset raises the model by its BIP height minus the recording's and cancels the
            // recording's X and Z; model 1.00 and recording 0.95 lift it 0.05 m; without index
            // data it is zero.
            if (n != null && !float.IsNaN(o.bipY) && !float.IsNaN(n.bipY))
                o.przesCel = new Vector3(float.IsNaN(n.bipX) ? 0f : -n.bipX, o.bipY - n.bipY, float.IsNaN(n.bipZ) ? 0f : -n.bipZ);
            else
                o.przesCel = Vector3.zero;
        }

        void Dzwiek(Miejsce m)
        {
            // Without the applause clip a place stays silent, bells included.
            if (klipBrawa == null) return;
            var go = new GameObject("KibiceDzwiek");
            go.transform.SetParent(transform, false);
            // The sound source sits 1.2 m above the place centre.
            go.transform.position = m.srodek + Vector3.up * 1.2f;
            m.brawa = Zrodlo(go, klipBrawa);
            // Bells are added only at gates, on the same object as the applause.
            if (m.brama && klipDzwonki != null) m.dzwonki = Zrodlo(go, klipDzwonki);
        }

        static AudioSource Zrodlo(GameObject go, AudioClip klip)
        {
            // Looping, fully 3D and silent at first; Glos raises the volume and starts playback,
            // audible from 8 m with linear falloff to 110 m and no Doppler.
            var a = go.AddComponent<AudioSource>();
            a.clip = klip;
            a.loop = true;
            a.playOnAwake = false;
            a.volume = 0f;
            a.spatialBlend = 1f;
            a.rolloffMode = AudioRolloffMode.Linear;
            a.minDistance = 8f;
            a.maxDistance = 110f;
            a.dopplerLevel = 0f;
            a.spread = 90f;
            return a;
        }
        // ============================ pomoce ============================

        /// <summary>Gdzie na drodze jest brama: odległość po trasie punktu najbliższego środkowi jej ramy (w płaszczyźnie XZ),
        /// najpierw w spodziewanym miejscu, a gdy to daleko, po całej trasie. -1, gdy brama jest dalej niż 12 m od drogi.</summary>
        static float GdzieBrama(Transform brama, RoadPath path, float spodziewana)
        {
            // Bounds of all renderers are merged and their centre stands for the gate.
            var renderery = brama.GetComponentsInChildren<Renderer>(true);
            if (renderery.Length == 0) return -1f;
            var b = renderery[0].bounds;
            for (int i = 1; i < renderery.Length; i++) b.Encapsulate(renderery[i].bounds);
            var c = b.center;
            // Squared XZ distance between the gate centre and the path point at distance l.
            float Odl(float l)
            {
                var pt = path.SamplePos(l);
                float dx = pt.x - c.x, dz = pt.z - c.z;
                return dx * dx + dz * dz;
            }
            float d = Mathf.Clamp(spodziewana, 0f, path.TotalLength);
            float best = Odl(d);
            // 36 is 6 m squared: when the expected spot is farther from the gate, the whole route
            // is scanned every 4 m and then refined every 0.5 m within ±4 m.
            if (best > 36f)
            {
                // nie tu: przeskanuj całą trasę co 4 m, potem doprecyzuj
                for (float x = 0f; x <= path.TotalLength; x += 4f)
                {
                    float dd = Odl(x);
                    if (dd < best) { best = dd; d = x; }
                }
                float near = d;
                for (float x = Mathf.Max(0f, near - 4f); x <= Mathf.Min(path.TotalLength, near + 4f); x += 0.5f)
                {
                    float dd = Odl(x);
                    if (dd < best) { best = dd; d = x; }
                }
            }
            // Gates more than 12 m from the road give -1 and are ignored.
            return best <= 12f * 12f ? d : -1f;
        }

        /// <summary>
        /// The template's position when there is one, otherwise the camera, otherwise the origin.
        /// </summary>
        Vector3 Gracz(Camera cam)
        {
            if (szablon != null) return szablon.transform.position;
            return cam != null ? cam.transform.position : Vector3.zero;
        }

        // ============================ życie ============================

        void Update()
        {
            // Once the path is cleared, the first frame with places cleans them up.
            if (path == null)
            {
                if (miejsca.Count > 0) Sprzataj();
                return;
            }
            float now = Time.time;
            klatka++;
            // The volume setting is read once a second in unscaled time; sfxVol 0.6 with glos=1.5
            // gives 0.9.
            if (Time.unscaledTime >= nastGlos)
            {
                nastGlos = Time.unscaledTime + 1f;
                glosnosc = Mathf.Clamp01(PlayerPrefs.GetFloat("bramevel.sfxVol", 0.6f)) * Mathf.Clamp(V("glos", 1f), 0f, 2f);
            }
            var cam = KameraSwiata.Glowna();
            // At most four models are shown per frame across all places.
            int startow = 4;
            foreach (var m in miejsca)
                while (m.aktywne && m.wlaczone < m.osoby.Count && startow > 0)
                {
                    // wlaczone walks the list; models already visible do not use up the budget.
                    var o = m.osoby[m.wlaczone++];
                    if (o.go != null && !o.go.activeSelf) { o.go.SetActive(true); startow--; }
                }
            // Dalekie osoby mają wyłączony animator; krok robiony ręcznie co kilka klatek, rozłożony między osoby.
            int co = Mathf.Max(1, (int)V("krok", 3));
            foreach (var m in miejsca)
            {
                if (!m.aktywne) continue;
                foreach (var o in m.osoby)
                    if (o.daleko && o.an != null && o.go.activeSelf)
                    {
                        o.acc += Time.deltaTime;
                        // krok staggers people, so with interval 3 each distant person steps every
                        // third frame, a third of them per frame.
                        if ((klatka + o.krok) % co == 0)
                        {
                            // Advances the disabled animator by all time gathered since its last
                            // step.
                            o.an.Update(o.acc);
                            o.acc = 0f;
                        }
                    }
            }
            // Everything below runs four times a second.
            if (now < nastTura) return;
            nastTura = now + 0.25f;
            if (cam == null || !cam.isActiveAndEnabled) return;
            Vector3 pos = cam.transform.position;
            Vector3 gracz = Gracz(cam);
            // Range is at least 60 m, default 320 m; places switch off only past range plus 80 m,
            // so they do not flicker at the edge.
            float zasieg = Mathf.Max(60f, V("zasieg", 320f));
            float cien = V("cien", 28f);
            float blisko = V("blisko", 50f), daleko = V("daleko", 70f);
            // Reactions need the template rider unpaused and moving faster than 1.2; without a
            // rider controller everyone may react.
            bool reaguje = gracz0 == null || (!gracz0.Paused && gracz0.SmoothSpeed > 1.2f);
            foreach (var m in miejsca)
            {
                float dm = (m.srodek - pos).magnitude;
                // Activation resets wlaczone, so the per-frame loop above shows the models one
                // batch at a time.
                if (!m.aktywne && dm < zasieg)
                {
                    m.aktywne = true;
                    m.wlaczone = 0;
                }
                else if (m.aktywne && dm > zasieg + 80f)
                {
                    m.aktywne = false;
                    m.wlaczone = 0;
                    // Leaving range hides every model; returning shows them again from the start
                    // of the list.
                    foreach (var o in m.osoby)
                        if (o.go != null && o.go.activeSelf) o.go.SetActive(false);
                }
                if (!m.aktywne) { m.ozywienie = 0f; continue; }
                int act = 0;
                foreach (var o in m.osoby)
                {
                    if (o.go == null || !o.go.activeSelf) continue;
                    float dz = (o.pos - gracz).magnitude; // do zawodnika (reakcja)
                    float dk = (o.pos - pos).magnitude;   // do kamery (animator i cień)
                    // Only people within blisko (default 50 m) of the rider react, and the
                    // standing kind never does.
                    bool chce = reaguje && dz < blisko && o.rodzaj != 5;
                    if (chce != o.aktywna)
                    {
                        o.aktywna = chce;
                        // Reactions start within 0.9 s, calm returns after 1.5 to 4.5 s; the key
                        // includes whole seconds, so delays vary over time.
                        o.zmiana = now + (chce ? Los(o.ziarno, 20 + (int)now) * 0.9f : 1.5f + Los(o.ziarno, 21 + (int)now) * 3f);
                    }
                    // act counts people who want to react, even before their clip changes.
                    if (o.aktywna) act++;
                    if (now >= o.zmiana)
                    {
                        if (o.aktywna)
                        {
                            string klip = Wybierz((o.kobieta ? AkcjaK : AkcjaM)[o.rodzaj], Los(o.ziarno, 30));
                            if (klip.Length > 0) Zagraj(o, klip, Los(o.ziarno, 31 + (int)now), 0.35f);
                        }
                        else if (now >= o.nastSpokoj || !o.klip.Contains("idle"))
                        {
                            // An idle clip is chosen when the idle timer has run out or the
                            // current clip is not idle, for example right after an action.
                            Zagraj(o, Wybierz(o.kobieta ? SpokojK : SpokojM, Los(o.ziarno, 40 + (int)now)), Los(o.ziarno, 41 + (int)now), 0.6f);
                            // The next idle change comes 10 to 25 s later.
                            o.nastSpokoj = now + 10f + Los(o.ziarno, 42 + (int)now) * 15f;
                        }
                    }
                    // Shadows only within cien of the camera, default 28 m.
                    bool blizko = dk < cien;
                    if (blizko != o.cien)
                    {
                        o.cien = blizko;
                        foreach (var s in o.smr) s.shadowCastingMode = blizko ? ShadowCastingMode.On : ShadowCastingMode.Off;
                    }
                    // Beyond daleko (default 70 m) the animator is disabled and stepped by hand in
                    // the loop above.
                    bool daleki = dk > daleko;
                    if (daleki != o.daleko)
                    {
                        o.daleko = daleki;
                        o.acc = 0f;
                        if (o.an != null) o.an.enabled = !daleki;
                    }
                }
                // The share counts all people of the place, hidden ones included; 6 reacting out
                // of 24 gives 0.25.
                m.ozywienie = m.osoby.Count > 0 ? act / (float)m.osoby.Count : 0f;
            }
        }

        // Głośność braw według ożywienia miejsca; bliscy kibice obracają szyję i głowę w stronę zawodnika.
        void LateUpdate()
        {
            if (path == null) return;
            var cam = KameraSwiata.Glowna();
            // Heads aim 1.3 m above the rider position.
            Vector3 uwaga = Gracz(cam) + Vector3.up * 1.3f;
            float dt = Time.deltaTime;
            foreach (var m in miejsca)
            {
                // Applause peaks at 0.6 and bells at 0.32 times the volume setting; inactive
                // places have zero liveliness and fade out.
                Glos(m.brawa, m.ozywienie * 0.6f * glosnosc);
                Glos(m.dzwonki, m.ozywienie * 0.32f * glosnosc);
                if (!m.aktywne) continue;
                foreach (var o in m.osoby)
                {
                    if (o.go == null || !o.go.activeSelf) continue;
                    // The offset eases at 0.4 m per second and is rescaled by the model's size.
                    if (o.przes != o.przesCel) { o.przes = Vector3.MoveTowards(o.przes, o.przesCel, dt * 0.4f); o.tr.position = o.pos + o.obrot * (o.przes * o.tr.localScale.y); }
                    TelefonWDloniach(o);
                    // Heads turn only for near people within 40 m of the target whose first mesh
                    // is visible and whose neck and head were found.
                    bool glowa = o.glowa != null && o.szyja != null && !o.daleko && (o.pos - uwaga).sqrMagnitude < 40f * 40f && o.smr.Length > 0 && o.smr[0].isVisible;
                    o.wGlowy = Mathf.MoveTowards(o.wGlowy, glowa && o.rodzaj != 4 ? 0.85f : 0f, dt * 1.5f); // z telefonem (rodzaj 4) wzrok zostaje na telefonie
                    if (o.wGlowy <= 0.001f || o.glowa == null) continue;
                    // Kierunek twarzy w układzie głowy zapamiętany przy pierwszym użyciu.
                    if (!o.maTwarz) { o.twarzLok = Quaternion.Inverse(o.glowa.rotation) * o.tr.forward; o.maTwarz = true; }
                    Vector3 naprzod = o.tr.forward; naprzod.y = 0f;
                    Vector3 docelowo = uwaga - o.glowa.position;
                    Vector3 naBiegacza = new Vector3(docelowo.x, 0f, docelowo.z);
                    if (naBiegacza.sqrMagnitude < 0.01f || naprzod.sqrMagnitude < 0.0001f) continue;
                    // Horizontal aim is limited to 75° either side of the body's facing.
                    Vector3 kierunek = Quaternion.AngleAxis(Mathf.Clamp(Vector3.SignedAngle(naprzod, naBiegacza, Vector3.up), -75f, 75f), Vector3.up) * naprzod.normalized;
                    // The vertical part is limited to ±0.35 before normalizing.
                    kierunek.y = Mathf.Clamp(docelowo.normalized.y, -0.35f, 0.35f); kierunek.Normalize();
                    Vector3 wAnim = o.glowa.rotation * o.twarzLok;
                    // Neck then head are rotated on top of the animated pose each frame, taking
                    // 40% and 70% of the weighted turn.
                    o.szyja.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(wAnim, kierunek), o.wGlowy * 0.4f) * o.szyja.rotation;
                    wAnim = o.glowa.rotation * o.twarzLok; // obrót szyi przesunął głowę
                    o.glowa.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(wAnim, kierunek), o.wGlowy * 0.7f) * o.glowa.rotation;
                }
            }
        }

        // Telefon: prostopadłościan między dłońmi w klipie zdjęcia lub SMS-a, skierowany ekranem do twarzy.
        void TelefonWDloniach(Osoba o)
        {
            // A phone is shown only for photo and phone kinds playing a matching clip, with both
            // hands and head found, and not in the far state.
            bool tel = (o.rodzaj == 3 || o.rodzaj == 4) && o.dlonL != null && o.dlonR != null && o.glowa != null && (o.klip.Contains("take_picture") || o.klip.Contains("cell_phone")) && !o.daleko;
            Vector3 lh = tel ? o.dlonL.position : Vector3.zero, rh = tel ? o.dlonR.position : Vector3.zero;
            // Hands more than 0.3 m apart hide the phone.
            if (!tel || (lh - rh).sqrMagnitude >= 0.3f * 0.3f)
            {
                if (o.telefon != null && o.telefon.activeSelf) o.telefon.SetActive(false);
                return;
            }
            if (o.telefon == null)
            {
                // The mesh is taken from a temporary primitive cube, which is then destroyed; the
                // material uses the URP Lit shader with a dark colour.
                if (siatkaTel == null)
                {
                    var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    siatkaTel = cube.GetComponent<MeshFilter>().sharedMesh;
                    Destroy(cube);
                    matTel = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "KibicTelefon" };
                    matTel.SetColor("_BaseColor", new Color(0.035f, 0.035f, 0.04f));
                    matTel.SetFloat("_Smoothness", 0.75f);
                }
                o.telefon = new GameObject("Telefon");
                o.telefon.transform.SetParent(o.tr, false);
                // About 7.2 by 15 by 0.9 cm; as a child of the model it also takes the model's
                // scale.
                o.telefon.transform.localScale = new Vector3(0.072f, 0.15f, 0.009f);
                o.telefon.AddComponent<MeshFilter>().sharedMesh = siatkaTel;
                var mr = o.telefon.AddComponent<MeshRenderer>();
                mr.sharedMaterial = matTel;
                mr.shadowCastingMode = ShadowCastingMode.Off;
            }
            if (!o.telefon.activeSelf) o.telefon.SetActive(true);
            // The phone sits at the midpoint between the hands.
            Vector3 sr = (lh + rh) * 0.5f;
            Vector3 od = o.glowa.position - sr;
            if (od.sqrMagnitude < 0.0001f) return;
            // Its up vector is world up projected across the hand-to-head line, or the body's
            // forward when that line is vertical.
            Vector3 dol = Vector3.ProjectOnPlane(Vector3.up, od.normalized);
            if (dol.sqrMagnitude < 0.0001f) dol = o.tr.forward;
            // Moved 3 cm toward the head and oriented along the hand-to-head line.
            o.telefon.transform.SetPositionAndRotation(sr + od.normalized * 0.03f, Quaternion.LookRotation(-od.normalized, dol.normalized));
        }

        // Płynna zmiana głośności; źródło gra tylko wtedy, gdy jest co słychać.
        static void Glos(AudioSource s, float chce)
        {
            if (s == null) return;
            // Volume moves at 0.9 per second, so 0 to 0.6 takes about 0.67 s.
            s.volume = Mathf.MoveTowards(s.volume, chce, Time.deltaTime * 0.9f);
            // A source stops only when both its volume and its target are at 0.002 or below.
            bool gra = s.volume > 0.002f || chce > 0.002f;
            if (gra && !s.isPlaying) s.Play();
            else if (!gra && s.isPlaying) s.Stop();
        }
    }
}
