/*
 * Announces newly granted wardrobe items after a ride. CheckAfterRide starts CoAnnounce, which
 * waits, reads the account id from PlayerPrefs, fetches the account's wardrobe JSON and hands it
 * to Parse. Parse keeps only entries flagged new that are not already in the locally stored seen
 * set. Once the menu canvas is active and no InfoModal is open, Show builds the title and body
 * text and opens a modal. Its callbacks call MarkSeen, which saves the ids locally and, when a
 * bridge is connected, posts them to the server; one callback also calls OpenGarage, which picks a
 * tab from the first item. The static busyUntil timestamp stops announcements from overlapping.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace GarvoRia
{
    /// <summary>
    /// „NOWOŚĆ W GARDEROBIE” — po przejażdżce pyta serwer (GET /ride/wardrobe/{userId}) o nowe rzeczy
    /// na koncie: stroje, malowania ram i kół oraz przedmioty. Świeże i jeszcze niewidziane pokazuje
    /// w okienku, a PRZEJDŹ DO GARAŻU otwiera GarageController na właściwej zakładce.
    /// Widziane trzyma lokalnie (PlayerPrefs bramevel.u{id}.suitsSeen) i na serwerze (POST /ride/wardrobe/seen).
    /// </summary>
    public static class WardrobeNews
    {
        public const string WardrobeUrl = "https://league-portal.example/wp-json/league/v1/ride/wardrobe/";
        public const string SeenPath = "/ride/wardrobe/seen";

        /// <summary>
        /// Real-time deadline before which a new CoAnnounce exits at once; -1 means free. Entry
        /// sets it 240 s ahead, and every early exit resets it, as does the step before showing the
        /// modal, so a coroutine that stops midway blocks later ones for at most four minutes.
        /// </summary>
        static float busyUntil = -1f;

        /// <summary>
        /// One deserialized entry; is_new is an int, and Add counts an entry as new only when it is
        /// exactly 1.
        /// </summary>
        [Serializable] class Item
        {
            public string id;
            public string label;
            public string url;
            public int    is_new;
        }
        /// <summary>
        /// Top-level response: ok gates all the content, and Parse maps each array to one kind
        /// string.
        /// </summary>
        [Serializable] class Msg
        {
            public bool   ok;
            public Item[] suits;
            public Item[] frames;
            public Item[] wheels;
            /// <summary>przedmioty — hełmy/okulary/buty/skarpety</summary>
            public Item[] items;
        }
        /// <summary>
        /// One item to announce; Title, Body, Co, Zakladka and OpenGarage all branch on its kind
        /// string.
        /// </summary>
        public class Found
        {
            public string id;
            public string label;
            public string kind;   // "stroj" | "rama" | "kola" | "przedmiot"
        }

        /// <summary>
        /// Key of one account's seen ids, stored as a single '|'-joined string by SaveLocalSeen.
        /// </summary>
        static string SeenKey(int uid) { return "bramevel.u" + uid + ".suitsSeen"; }

        /// <summary>Punkt wejścia z przebiegu: startuje korutynę na hoście sceny.
        /// Brak hosta albo host nieaktywny — nic.</summary>
        public static void CheckAfterRide(MonoBehaviour host, BridgeClient bridge, GameObject menuCanvas)
        {
            if (host == null || !host.isActiveAndEnabled)
                return;
            // Always uses the 6-second DefDelay; CoAnnounce is public for callers that need a
            // different delay.
            host.StartCoroutine(CoAnnounce(host, bridge, menuCanvas, DefDelay));
        }

        const float DefDelay = 6f;

        public static IEnumerator CoAnnounce(MonoBehaviour host, BridgeClient bridge,
                                             GameObject menuCanvas, float delaySec)
        {
            if (LoginGate.TestMode)
                yield break;
            if (Time.realtimeSinceStartup < busyUntil)
                yield break;                       // druga przejażdżka w tej samej chwili
            busyUntil = Time.realtimeSinceStartup + 240f;   // pilnowacz: jedno zapytanie naraz

            if (delaySec > 0f)
                yield return new WaitForSeconds(delaySec);

            // The account id may not be stored yet when the ride ends, so it is polled every 0.5 s
            // for up to 20 s of real time (about 40 polls) before giving up.
            int uid = PlayerPrefs.GetInt("bramevel.userId", 0);
            float t0 = Time.realtimeSinceStartup;
            while (uid <= 0 && Time.realtimeSinceStartup - t0 < 20f)
            {
                yield return new WaitForSeconds(0.5f);
                uid = PlayerPrefs.GetInt("bramevel.userId", 0);
            }
            if (uid <= 0)
            {
                Debug.Log("[garderoba] nowości: bez konta — nie pytam");
                busyUntil = -1f;
                yield break;
            }

            string json = null;
            using (var req = UnityWebRequest.Get(WardrobeUrl + uid))
            {
                // On a timeout or any other failure json stays null, and the next check releases
                // the guard and ends quietly.
                req.timeout = 12;
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success)
                    json = req.downloadHandler.text;
                else
                    Debug.Log("[garderoba] nowości: " + req.error);
            }
            if (json == null) { busyUntil = -1f; yield break; }

            // Seen ids are read fresh from PlayerPrefs, so items acknowledged in an earlier modal
            // are not announced again even if the server still flags them as new.
            var items = Parse(json, LocalSeen(uid));
            // In running mode only suits, plus items whose remote entry has WBiegu true, are kept;
            // frames, wheels and items without an entry are dropped.
            if (DyscyplinaGry.Bieganie)
                items.RemoveAll(f => f.kind != "stroj" && !(f.kind == "przedmiot" && PrzedmiotyZdalne.WpisDla(f.id)?.WBiegu == true));
            if (items.Count == 0)
            {
                busyUntil = -1f;
                yield break;
            }

            Debug.Log("[garderoba] nowości dla konta " + uid + ": " + Describe(items));

            // Okienko tylko z wolnego menu — z HUDa alert nie wyskakuje.
            t0 = Time.realtimeSinceStartup;
            // Waits up to 180 s in 0.5 s steps for an active menu canvas with no modal open. The
            // guard is released before the final check so a later ride can try again; if the menu
            // is still busy nothing is marked seen, so the same items come back next time.
            while ((InfoModal.AnyOpen || menuCanvas == null || !menuCanvas.activeInHierarchy) &&
                   Time.realtimeSinceStartup - t0 < 180f)
                yield return new WaitForSeconds(0.5f);
            busyUntil = -1f;
            if (InfoModal.AnyOpen || menuCanvas == null || !menuCanvas.activeInHierarchy)
            {
                Debug.Log("[garderoba] nowości: menu zajęte — okienko przy następnym wejściu");
                yield break;
            }
            Show(items, uid, bridge);
        }

        /// <summary>Tylko rozpakowanie i filtr — bez UnityWebRequesta.
        /// Zwraca rzeczy świeże, których nie ma w lokalnie widzianych.</summary>
        public static List<Found> Parse(string json, HashSet<string> localSeen)
        {
            var all = new List<Found>();
            Msg msg = null;
            // Null json becomes an empty string. Malformed JSON is swallowed and leaves msg null;
            // both that and ok=false return an empty list.
            try { msg = JsonUtility.FromJson<Msg>(json ?? ""); }
            catch (Exception) { /* nieczytelna odpowiedź — żadnego okienka */ }
            if (msg == null || !msg.ok)
                return all;
            Add(all, msg.suits,  "stroj",  localSeen);
            Add(all, msg.frames, "rama",   localSeen);
            Add(all, msg.wheels, "kola",   localSeen);
            // Item ids get the 'p:' prefix once, never doubled, before filtering, so they are
            // compared with the seen set, stored and later looked up in PrzedmiotyZdalne with the
            // prefix. This changes msg.items in place.
            if (msg.items != null)
                foreach (var it in msg.items)
                    if (it != null && !string.IsNullOrEmpty(it.id) && !it.id.StartsWith("p:")) it.id = "p:" + it.id;
            Add(all, msg.items,  "przedmiot", localSeen);
            return all;
        }

        /// <summary>
        /// Appends entries whose is_new is 1, whose id is non-empty and which are not in seen; a
        /// null seen set filters nothing. Empty labels become '?'. Duplicate ids within a response
        /// are all kept, and the list order follows Parse's calls: suits, frames, wheels, then
        /// items.
        /// </summary>
        static void Add(List<Found> list, Item[] arr, string kind, HashSet<string> seen)
        {
            if (arr == null) return;
            foreach (var it in arr)
            {
                if (it == null || it.is_new != 1 || string.IsNullOrEmpty(it.id)) continue;
                if (seen != null && seen.Contains(it.id)) continue;
                list.Add(new Found { id = it.id,
                    label = string.IsNullOrEmpty(it.label) ? "?" : it.label.Trim(),
                    kind  = kind });
            }
        }

        /// <summary>
        /// A single item gets a title from its kind, and both paint kinds share one title. Any
        /// other count, including zero, gets the plural title, naming the wardrobe in running mode
        /// and the garage otherwise.
        /// </summary>
        public static string Title(List<Found> items)
        {
            if (items.Count == 1)
            {
                switch (items[0].kind)
                {
                    case "stroj": return "NOWY STRÓJ";
                    case "przedmiot": return "NOWY PRZEDMIOT";
                    default: return "NOWE MALOWANIE";
                }
            }
            return DyscyplinaGry.Bieganie ? "NOWOŚCI W GARDEROBIE" : "NOWOŚCI W GARAŻU";
        }

        /// <summary>
        /// Any kind other than the three named, which includes 'kola', falls through to the wheel
        /// wording; Zakladka uses the same fallback.
        /// </summary>
        static string Co(string kind)
        {
            switch (kind)
            {
                case "stroj": return "nowy strój";
                case "rama":  return "nowe malowanie ramy";
                case "przedmiot": return "nowy przedmiot";
                default:      return "nowe malowanie kół";
            }
        }

        static string Zakladka(string kind)
        {
            switch (kind)
            {
                case "stroj": return "ZAWODNIK";
                case "rama":  return "ROWER";
                default:      return "KOŁA";
            }
        }

        /// <summary>
        /// Picks a tab name from the slot of the item's remote entry; an id with no entry counts as
        /// the head slot. Running mode renames some tabs, e.g. glasses show 'OKULARY' instead of
        /// 'KASK'.
        /// </summary>
        static string ZakladkaPrzedmiotu(string id)
        {
            var wp = PrzedmiotyZdalne.WpisDla(id);
            var slot = wp != null ? wp.Slot : SlotPrzedmiotu.Glowa;
            bool biegu = DyscyplinaGry.Bieganie;
            switch (slot)
            {
                case SlotPrzedmiotu.Rama:     return "ROWER";
                case SlotPrzedmiotu.Kola:     return "KOŁA";
                case SlotPrzedmiotu.Skarpety: return biegu ? "STRÓJ" : "ZAWODNIK";
                case SlotPrzedmiotu.Buty:     return "BUTY";
                case SlotPrzedmiotu.Okulary:  return biegu ? "OKULARY" : "KASK";
                default:                      return biegu ? "NA GŁOWĘ" : "KASK";
            }
        }

        /// <summary>
        /// For one item, the sentence names its tab, with the pronoun 'go' for a suit and 'je' for
        /// paints in cycling mode; in running mode non-item kinds always point to the STRÓJ tab.
        /// For several items, each gets a bullet, and items show their label alone because their
        /// kind prefix is empty.
        /// </summary>
        public static string Body(List<Found> items)
        {
            if (items.Count == 1)
            {
                var f = items[0];
                if (f.kind == "przedmiot")
                    return $"Masz nowy przedmiot: {f.label}.\n\nZnajdziesz go w {(DyscyplinaGry.Bieganie ? "garderobie" : "garażu")}, w zakładce {ZakladkaPrzedmiotu(f.id)}.";
                if (DyscyplinaGry.Bieganie)
                    return $"Masz {Co(f.kind)}: {f.label}.\n\nZnajdziesz go w garderobie, w zakładce STRÓJ.";
                return $"Masz {Co(f.kind)}: {f.label}.\n\nZnajdziesz {(f.kind == "stroj" ? "go" : "je")} w garażu, w zakładce {Zakladka(f.kind)}.";
            }
            string gdzie = DyscyplinaGry.Bieganie ? "garderobie" : "garażu";
            var sb = new StringBuilder($"Masz nowe rzeczy w {gdzie}:\n");
            foreach (var f in items)
            {
                sb.Append("\n• ").Append(f.kind == "stroj" ? "strój " : f.kind == "rama" ? "malowanie ramy " : f.kind == "przedmiot" ? "" : "malowanie kół ")
                  .Append(f.label);
            }
            sb.Append($"\n\nZnajdziesz je w {gdzie}.");
            return sb.ToString();
        }

        // --- okienko --------------------------------------------------------

        static void Show(List<Found> items, int uid, BridgeClient bridge)
        {
            foreach (var f in items) Jezyk.Chron(f.label);   // the League's names stay whole in English beside the game's words
            // Both callbacks mark all the shown items as seen; only the first also opens the
            // garage.
            InfoModal.Show(
                Title(items),
                Body(items), null, null,
                DyscyplinaGry.Bieganie ? "PRZEJDŹ DO GARDEROBY" : "PRZEJDŹ DO GARAŻU",
                null, null,
                "ZAMKNIJ",
                delegate { MarkSeen(uid, bridge, items); OpenGarage(items); },
                delegate { MarkSeen(uid, bridge, items); });
        }

        /// <summary>DEMO do weryfikacji okienka: pokazuje NOWY STRÓJ bez pingu (uid = 0,
        /// więc nic nie jest zapisywane jako widziane).</summary>
        public static void ShowDemo()
        {
            // With uid 0, MarkSeen returns before touching the null bridge, so the demo stores
            // nothing, while the first callback still opens the garage.
            var items = new List<Found> { new Found { id = "demo-goat", label = "GOAT", kind = "stroj" } };
            Show(items, 0, null);
        }

        /// <summary>Oznacza rzeczy jako widziane: lokalnie w PlayerPrefs, a przy połączonym mostku
        /// także na serwerze: POST /ride/wardrobe/seen { "ids":[...] }.</summary>
        static void MarkSeen(int uid, BridgeClient bridge, List<Found> items)
        {
            // The seen set is reloaded, extended and saved before any network call, so a failed or
            // skipped POST still prevents a local re-announcement. The body is built by hand, e.g.
            // ids a and p:b give {"ids":["a","p:b"]}.
            if (uid <= 0 || items == null || items.Count == 0) return;
            var seen = LocalSeen(uid);
            var body = new StringBuilder("{\"ids\":[");
            int n = 0;
            foreach (var f in items)
            {
                seen.Add(f.id);
                // n++ > 0 puts a comma before every id except the first.
                body.Append(n++ > 0 ? "," : "").Append('"').Append(Esc(f.id)).Append('"');
            }
            body.Append("]}");
            SaveLocalSeen(uid, seen);
            if (bridge != null && bridge.Connected)
                bridge.SendWpApi("POST", SeenPath, body.ToString(), delegate (int st, string rb) {
                    Debug.Log("[garderoba] widziane na serwerze → HTTP " + st + (st == 200 ? "" : " " + Trunc(rb)));
                });
            else
                Debug.Log("[garderoba] widziane tylko lokalnie (bez mostka)");
        }

        /// <summary>
        /// Takes the controller from Current, or else from a scene search that includes inactive
        /// objects. It opens the panel only when one exists and is hidden, then chooses a tab from
        /// the first item alone.
        /// </summary>
        static void OpenGarage(List<Found> items)
        {
            var gc = GarageController.Current;
            if (gc == null) gc = UnityEngine.Object.FindFirstObjectByType<GarageController>(FindObjectsInactive.Include);
            if (gc == null)
            {
                Debug.LogWarning("[garderoba] brak GarageController — nie otwieram garażu");
                return;
            }
            if (gc.panel != null && !gc.panel.activeSelf)
                gc.UiToggle();

            string kind = items != null && items.Count > 0 ? items[0].kind : "stroj";
            if (kind == "przedmiot")
            {
                var wp = PrzedmiotyZdalne.WpisDla(items[0].id);
                var slot = wp != null ? wp.Slot : SlotPrzedmiotu.Glowa;
                bool biegu = DyscyplinaGry.Bieganie;
                // Maps slots onto the controller's four tab methods, separately from
                // ZakladkaPrzedmiotu: glasses go to the bike tab in running mode but to the helmet
                // tab in cycling, and shoes share the wheels tab.
                if (slot == SlotPrzedmiotu.Rama || (slot == SlotPrzedmiotu.Okulary && biegu)) gc.UiTabRower();
                else if (slot == SlotPrzedmiotu.Kola || slot == SlotPrzedmiotu.Buty) gc.UiTabKola();
                else if (slot == SlotPrzedmiotu.Skarpety) gc.UiTabZawodnik();
                else gc.UiTabKask();
                return;
            }
            if (kind == "rama") gc.UiTabRower();
            else if (kind == "kola") gc.UiTabKola();
            else gc.UiTabZawodnik();
        }

        // --- widziane -------------------------------------------------------

        static HashSet<string> LocalSeen(int uid)
        {
            // Returns an empty set for uid <= 0 or when nothing is stored; empty segments from the
            // split are skipped.
            var set = new HashSet<string>();
            if (uid <= 0) return set;
            string old = PlayerPrefs.GetString(SeenKey(uid), "");
            foreach (var x in old.Split('|'))
                if (!string.IsNullOrEmpty(x))
                    set.Add(x);
            return set;
        }

        static void SaveLocalSeen(int uid, HashSet<string> set)
        {
            if (uid <= 0) return;
            // Caps storage at 100 ids by removing from the start of the list built from the set,
            // e.g. 105 ids drop the first 5.
            var list = new List<string>(set);
            if (list.Count > 100) list.RemoveRange(0, list.Count - 100);
            PlayerPrefs.SetString(SeenKey(uid), string.Join("|", list));
            PlayerPrefs.Save();
        }

        static string Describe(List<Found> items)
        {
            var sb = new StringBuilder();
            foreach (var f in items)
                sb.Append(sb.Length > 0 ? ", " : "").Append(f.kind).Append(' ').Append(f.label).Append(" (").Append(f.id).Append(')');
            return sb.ToString();
        }

        /// <summary>
        /// Escapes backslashes first and quotes second, so an id a"b becomes a\"b inside the
        /// hand-built JSON.
        /// </summary>
        static string Esc(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""); }
        /// <summary>
        /// Shortens server response bodies in the log to 160 characters plus an ellipsis.
        /// </summary>
        static string Trunc(string s) { return string.IsNullOrEmpty(s) ? "" : (s.Length <= 160 ? s : s.Substring(0, 160) + "…"); }
    }
}
