using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using GarvoRia.Ftp;

namespace GarvoRia
{
    /// <summary>
    /// Which routes to show on the start screen: the server panel decides.
    /// Reads .../ride/maps (`disabled` + `enabled` + `komputery`) and filters the catalog:
    /// hard-off routes are hidden (remaining rows are pulled up, the selection is moved away);
    /// routes outside a non-empty `enabled` list are hidden too. The last known list is kept in
    /// player prefs and applied at start, before the server replies.
    /// Flags: -garvoria-mapsoff abc,def or -garvoria-mapson abc,def override the panel.
    /// The remote config is refreshed every RefetchAfterSec.
    /// </summary>
    public class RouteGate : MonoBehaviour
    {
        const string Url = "https://league-rides.example/wp-json/bramevel/v1/ride/maps";
        const float RefetchAfterSec = 60f;

        public RouteBrowser browser;
        public RouteCatalog catalog;
        public RouteManager routes;

        // The last known list of maps (disabled/enabled/komputery), kept in player prefs and
        // re-applied at start, so the map tiles are filtered right after opening the app
        // (before the server reply comes back).
        const string KeyPamiec = "bramevel.mapy.lista";
        // Once the server's list arrived: then the panel rules, and the remembered cache
        // stays only a start-up net until it does.
        static bool pobrano;
        static readonly HashSet<string> Off = new HashSet<string>();
        static readonly HashSet<string> On = new HashSet<string>();
        static readonly HashSet<string> Komputery = new HashSet<string>();

        /// <summary>Routes shown at the top of the map screen, from the panel (<c>kafle_gora</c>);
        /// empty when the server doesn't send the field.</summary>
        public static readonly List<string> KafleGora = new List<string>();

        /// <summary>Routes marked "NOWA", from the panel (<c>nowe</c>);
        /// empty when the server doesn't send the field.</summary>
        public static readonly HashSet<string> Nowe = new HashSet<string>();

        /// <summary>
        /// Routes marked "POPULARNA", in ranking order from the server (<c>popularne</c>);
        /// empty when the server doesn't send the field.
        /// </summary>
        public static readonly List<string> Popularne = new List<string>();

        /// <summary>
        /// Release order of routes from the server (<c>wydane</c>). Empty = the server doesn't
        /// send the field: the game's own order stays.
        /// </summary>
        public static readonly List<string> Wydane = new List<string>();

        /// <summary>
        /// Sets the popularity order of routes (server field <c>popularne</c> or the
        /// <c>-garvoria-popularne</c> flag); on a change the map tiles are marked for refresh.
        /// </summary>
        static void UstawPopularne(string[] ids)
        {
            List<string> c = new List<string>();
            if (ids != null)
                foreach (string i in ids)
                    if (!string.IsNullOrEmpty(i) && !c.Contains(i.Trim())) c.Add(i.Trim());
            // The comparison is order-sensitive: the same ids in a new order count as a change and
            // mark the map tiles for refresh. An unchanged list neither logs nor marks anything.
            bool zmiana = c.Count != Popularne.Count;
            for (int i = 0; !zmiana && i < c.Count; i++) zmiana = c[i] != Popularne[i];
            if (!zmiana) return; // same order, as before — no need for the start screen to sort itself again
            Popularne.Clear();
            Popularne.AddRange(c);
            Debug.Log("[mapy] popularność tras z serwera: " +
                (Popularne.Count > 0 ? string.Join(",", Popularne) : "brak"));
            TrasyMapa.Brudne();
        }

        /// <summary>
        /// Sets the release order of routes (server field <c>wydane</c> or the
        /// <c>-garvoria-wydane id,id</c> flag). The order applies where the lists are built.
        /// The server didn't send the field = the order in the game stays.
        /// </summary>
        static void UstawWydane(string[] ids)
        {
            List<string> c = new List<string>();
            if (ids != null)
                foreach (string i in ids)
                    if (!string.IsNullOrEmpty(i) && !c.Contains(i.Trim())) c.Add(i.Trim());
            // As with popularity, only a real change in order or content replaces the list.
            bool zmiana = c.Count != Wydane.Count;
            for (int i = 0; !zmiana && i < c.Count; i++) zmiana = c[i] != Wydane[i];
            if (!zmiana) return; // same order, as before — nothing to re-derive
            Wydane.Clear();
            Wydane.AddRange(c);
            Debug.Log("[mapy] kolejność wydań tras z serwera: " +
                (Wydane.Count > 0 ? string.Join(",", Wydane) : "brak, lista z gry"));
        }

        /// <summary>
        /// Position of the route in the popularity order (-1 = not listed or no route id).
        /// </summary>
        public static int MiejscePopularnosci(string routeId)
            => string.IsNullOrEmpty(routeId) ? -1 : Popularne.IndexOf(routeId);

        // Flag: -garvoria-mapsoff abc,def or -garvoria-mapson abc,def.
        static string[] ArgLista(string flaga)
        {
            string[] args = Environment.GetCommandLineArgs();
            // The loop stops one short of the end, so a flag given last with no value is ignored.
            // The first occurrence of the flag wins, and its value is split on commas without
            // trimming.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == flaga) return args[i + 1].Split(',');
            return null;
        }

        public static RouteGate I { get; private set; }

        public static bool IsDisabled(string routeId)
        {
            if (string.IsNullOrEmpty(routeId)) return false;
            if (Off.Contains(routeId)) return true;                    // panel/command-line hard-off
            // An empty On means there is no allow-list. Once it has any entry, every route not in
            // it counts as disabled.
            if (On.Count > 0 && !On.Contains(routeId)) return true;    // allow-list: not on the list = off
            // Outside the running discipline, running-only routes are hidden.
            if (!DyscyplinaGry.Bieganie && TylkoBieg(routeId)) return true;
            return false;
        }

        // Is it a trail only for running (tylkoBieg in the catalog)? By routeId, like here
        // throughout this class. No catalog/gate = no filter (we don't guess).
        static bool TylkoBieg(string routeId)
        {
            // With no instance or no catalog, no route counts as running-only, so nothing is
            // hidden on that ground.
            RouteCatalog c = I != null ? I.catalog : null;
            if (c == null || c.entries == null) return false;
            foreach (RouteEntry e in c.entries)
                if (e != null && e.routeId == routeId) return e.tylkoBieg;
            return false;
        }

        /// <summary>
        /// The first periodic refresh fires RefetchAfterSec after Awake, not at once. Helper
        /// components are added only when they are missing, and BandyZdalne is created once and
        /// kept across scene loads.
        /// </summary>
        void Awake() { I = this; DyscyplinaGry.Changed += Apply; if (GetComponent<UpdateGate>() == null) gameObject.AddComponent<UpdateGate>(); if (GetComponent<MapTilesDownloadUi>() == null) gameObject.AddComponent<MapTilesDownloadUi>(); if (GetComponent<RouteExtras>() == null) gameObject.AddComponent<RouteExtras>(); if (BandyZdalne.I == null) { GameObject g = new GameObject("BandyZdalne"); DontDestroyOnLoad(g); g.AddComponent<BandyZdalne>(); } InvokeRepeating("ConfigTick", RefetchAfterSec, RefetchAfterSec); }
        // Periodic refresh of the remote config.
        void ConfigTick() { RideConfig.FetchIfStale(this); }
        /// <summary>
        /// Unsubscribing here keeps a destroyed gate from being called when the discipline changes.
        /// </summary>
        void OnDestroy() { DyscyplinaGry.Changed -= Apply; }
        /// <summary>Runs the enable pass again: the server is asked again (at most every
        /// RefetchAfterSec), otherwise the current filter is re-applied.</summary>
        public void RefetchIfStale() { OnEnable(); }

        /// <summary>
        /// Re-applies the current filter on demand.
        /// </summary>
        public void ZastosujPonownie() => Apply();

        void OnEnable()
        {
            RideConfig.FetchIfStale(this);
            foreach (string a in Environment.GetCommandLineArgs())
            {
                if (!a.StartsWith("-garvoria-mapsoff")) continue;
                string[] args = Environment.GetCommandLineArgs();
                for (int i = 0; i < args.Length - 1; i++)
                    if (args[i] == "-garvoria-mapsoff")
                    {
                        // The off flag empties both sets so the panel's allow-list cannot also
                        // hide routes, then returns before Fetch starts. While the flag is
                        // present, the panel's disabled and enabled lists are never applied.
                        Off.Clear(); On.Clear();
                        foreach (string b in args[i + 1].Split(','))
                            if (b.Trim().Length > 0) Off.Add(b.Trim());
                        Apply();
                        Debug.Log("[mapy] wymuszone wyłączone (flaga): " + string.Join(",", Off));
                        return;
                    }
            }
            string[] c = ArgLista("-garvoria-mapson");
            if (c != null)
            {
                Off.Clear(); On.Clear();
                foreach (string d in c)
                    if (d.Trim().Length > 0) On.Add(d.Trim());
                Apply();
                Debug.Log("[mapy] wymuszone włączone (flaga): " + string.Join(",", On));
                return;
            }
            // OnEnable can fire repeatedly (every visit to the map browser) — re-ask the server
            // only after a pause, and not in a row.
            if (Time.unscaledTime - lastFetch < RefetchAfterSec) { Apply(); return; }
            lastFetch = Time.unscaledTime;
            // The cache is used only until the first good reply. After that, pobrano keeps the
            // panel's decision from being overwritten by an older remembered list.
            if (!pobrano) { ZPamieci(); Apply(); }   // right: last known decision
            StartCoroutine(Fetch());
        }

        IEnumerator Fetch()
        {
            using (UnityWebRequest req = UnityWebRequest.Get(Url))
            {
                req.timeout = 8;
                yield return req.SendWebRequest();
                // A failed request falls back to the cache. After a good reply has arrived,
                // ZPamieci does nothing, so the last panel decision stays in force.
                if (req.result != UnityWebRequest.Result.Success) { ZPamieci(); Apply(); yield break; }
                // The server sends `{"ok":true,"disabled":[...],"enabled":[...]}`.
                MapsMsg msg = null;
                // A parse error is treated like a failed request: msg stays null and the cache
                // path is taken.
                try { msg = JsonUtility.FromJson<MapsMsg>(req.downloadHandler.text); } catch (Exception) { }
                if (msg == null || !msg.ok) { ZPamieci(); Apply(); yield break; }
                // Screen bands and flags from the server.
                BandyZdalne.Ustaw(msg.bandy, msg.flagi);
                UstawKafle(msg.kafle_gora, msg.nowe);
                // Popularity from the server — only if there's no override from the flag
                // `-garvoria-popularne`, which wins (as with flags off/on).
                if (ArgLista("-garvoria-popularne") == null) UstawPopularne(msg.popularne);
                if (ArgLista("-garvoria-wydane") == null) UstawWydane(msg.wydane);
                // pobrano is set before Ustaw, so a later ZPamieci call can no longer replace what
                // the panel just decided.
                pobrano = true;   // from now on, the panel decision rules; cache — only a start-up net
                Ustaw(msg.disabled, msg.enabled, msg.komputery, "z panelu WP");
                // Store the last known list aside — applied on the next start BEFORE the map
                // reply comes back (ZPamieci above), so that tiles are filtered right at the start.
                string zap = JsonUtility.ToJson(new MapyPamiec(){
                    disabled = msg.disabled ?? new string[0],
                    enabled = msg.enabled ?? new string[0],
                    komputery = msg.komputery ?? new string[0]});
                // Player prefs are written only when the serialized list has changed, which avoids
                // a disk save on every refresh.
                if (PlayerPrefs.GetString(KeyPamiec, "") != zap)
                {
                    PlayerPrefs.SetString(KeyPamiec, zap);
                    PlayerPrefs.Save();
                }
            }
            Apply();
        }

        void Apply()
        {
            // Apply does nothing until both catalog and browser are assigned, even though the sets
            // may already be filled.
            if (catalog == null || browser == null) return;
            // Awaryjnie: flaga -garvoria-kafle A,B,C (lub -garvoria-nowe) przebija serwer.
            string[] fg = ArgLista("-garvoria-kafle");
            string[] fn = ArgLista("-garvoria-nowe");
            // When only -garvoria-nowe is given, its list is used both for the top tiles and for
            // the NOWA marks.
            if (fg != null || fn != null) UstawKafle(fg ?? fn, fn);
            string[] fp = ArgLista("-garvoria-popularne");
            if (fp != null) UstawPopularne(fp); // the flag replaces the server's decision
            string[] fw = ArgLista("-garvoria-wydane");
            if (fw != null) UstawWydane(fw); // as above — the flag wins over the server field
            HideRows();
            HideCycleTiles();
            FixSelectedRoute();
        }

        float lastFetch = -999f;

        bool RowDisabled(RouteClick rc)
        {
            if (rc == null || catalog.entries == null) return false;
            // A row whose index falls outside the catalog is treated as enabled and stays visible.
            if (rc.index < 0 || rc.index >= catalog.entries.Length) return false;
            return IsDisabled(catalog.entries[rc.index].routeId);
        }

        void HideRows()
        {
            browser.Uzgodnij(); // najpierw kafle z panelu — potem wybór/szuflada i uzgodnienie widoku w jednym kroku
            if (browser.routeLists == null) return;
            foreach (GameObject rl in browser.routeLists)
            {
                if (rl == null) continue;
                Transform container = rl.transform;
                // Row top and step (default 76 px): read from Row_0 and Row_1 when present.
                float top = -16f, step = 76f;
                List<RectTransform> rows = new List<RectTransform>();
                foreach (Transform t in container)
                    if (t.name.StartsWith("Row_")) rows.Add((RectTransform)t); // każdy Row_N, nie tylko Row_0..2
                if (rows.Count >= 2)
                {
                    top = rows[0].anchoredPosition.y;
                    // The row step is taken from the gap between the first two rows. For example,
                    // Row_0 at y=-16 and Row_1 at y=-92 give a step of 76, so the third visible
                    // row lands at -16 - 2*76 = -168. A gap of 1 px or less keeps the default, so
                    // stacked rows don't collapse onto one spot.
                    float d = Mathf.Abs(rows[0].anchoredPosition.y - rows[1].anchoredPosition.y);
                    if (d > 1f) step = d;
                }
                int k = 0;
                foreach (RectTransform t in rows)
                {
                    // Wiersz cyklu (isCycle) nigdy nie jest ukrywany jak trasa.
                    RouteClick rc = t.GetComponent<RouteClick>();
                    // Cycle rows are never hidden here. Hidden rows don't advance k, so the
                    // visible rows below them move up and the list has no gaps.
                    bool off = rc != null && !rc.isCycle && RowDisabled(rc);
                    t.gameObject.SetActive(!off);
                    if (!off)
                    {
                        t.anchoredPosition = new Vector2(t.anchoredPosition.x, top - k * step);
                        k++;
                    }
                }
            }
        }

        /// <summary>
        /// Re-applies the gate to the cycle tiles (when browser and catalog are set).
        /// </summary>
        public void RelayoutCycles()
        {
            if (browser != null && catalog != null) HideCycleTiles();
        }

        void HideCycleTiles()
        {
            if (browser.cyclesRow == null) return;
            browser.Uzgodnij();
            // rc.index on a cycle tile indexes this cycle list, not catalog.entries. Any index
            // outside the list leaves the tile visible.
            List<string> cyc = catalog.Cycles();
            foreach (Transform tf in browser.cyclesRow)
            {
                RouteClick rc = tf.GetComponent<RouteClick>();
                if (rc == null || !rc.isCycle) continue;
                bool off = false;
                if (rc.index >= 0 && rc.index < cyc.Count)
                {
                    List<RouteEntry> members = catalog.InCycle(cyc[rc.index]);
                    int n = 0, hid = 0;
                    foreach (RouteEntry e in members)
                        if (e.routeIndex >= 0) { n++; if (IsDisabled(e.routeId)) hid++; }
                    // A cycle is hidden only when it has at least one playable member and all of
                    // them are disabled. Members with routeIndex below 0 are not counted, so a
                    // cycle with no playable members stays visible.
                    off = n > 0 && hid == n; // every track = hard-off in the panel
                }
                browser.SetGateOff(rc.index, off);
            }
            browser.OdswiezPodpisyCykli();
            browser.LayoutGrid();
            TrasyMapa.Brudne();
        }

        /// <summary>
        /// Selected route disabled (off per the panel): choose "wulkan" if it is available,
        /// otherwise the first available route.
        /// </summary>
        void FixSelectedRoute()
        {
            if (routes == null || catalog.entries == null) return;
            RouteEntry sel = null;
            foreach (RouteEntry e in catalog.entries)
                if (e != null && e.routeIndex == routes.Selected) { sel = e; break; }
            // Nothing changes when the selected route can't be found in the catalog or is still
            // enabled.
            if (sel == null || !IsDisabled(sel.routeId)) return;

            foreach (RouteEntry e in catalog.entries)
                if (e != null && e.routeIndex >= 0 && e.routeId == "wulkan" && !IsDisabled(e.routeId))
                { Debug.Log("[mapy] wybrana trasa wyłączona w panelu — przełączam na " + e.name); routes.SelectNoDownload(e.routeIndex); return; }
            foreach (RouteEntry e in catalog.entries)
                if (e != null && e.routeIndex >= 0 && !IsDisabled(e.routeId))
                { Debug.Log("[mapy] wybrana trasa wyłączona w panelu — przełączam na " + e.name); routes.SelectNoDownload(e.routeIndex); return; }
        }

        [Serializable]
        class MapsMsg
        {
            public bool ok;
            public string[] disabled;
            public string[] enabled;   // allow-list (null = old server)
            public string[] komputery; // routes for computers only (re-enabled off mobile)
            public BandaDto[] bandy;   // screen bands (null = old server)
            public BandaDto[] flagi;
            public string[] kafle_gora; // tiles at the top of the map screen (panel override; null = old server)
            public string[] nowe;       // trails with an inscription «NOWA» (null = old server)
            public string[] popularne;  // trails with an inscription «POPULARNA», in ranking order (null = old server)
            public string[] wydane;     // release order of trails from the server (null = old server)
        }

        [Serializable]
        class MapyPamiec
        {
            /// <summary>
            /// Fetch always stores arrays, never null, so a restored list behaves like a server
            /// reply.
            /// </summary>
            public string[] disabled;   // empty array, not null
            public string[] enabled;
            public string[] komputery;
        }

        // Panel apply (server decides): replace sets. .Trim() because the JSON list may
        // still carry stray whitespace.
        static void Ustaw(string[] disabled, string[] enabled, string[] komputery, string skad)
        {
            Off.Clear(); On.Clear(); Komputery.Clear();
            int nD = disabled != null ? disabled.Length : 0, nE = enabled != null ? enabled.Length : 0;
            // With both lists empty, the sets stay cleared and every route is visible. Komputery
            // is ignored in that case as well.
            if (nD + nE == 0) return; // no panel decision: nothing hidden
            // On a desktop dev build the sets stay cleared, so nothing is hidden whatever the
            // panel sends. Only the mapsoff flag can still hide routes there.
            if (GarvoRiaDev.IsDev && !BramevelPlatforma.Mobilna)
            {
                // Kontrola deweloperska: NA KOMPUTERZE wszystko dostępne —
                // panel nie wyłącza, a allow-list znanych nie odbiera. Awaryjnie: flaga -garvoria-mapsoff.
                Debug.Log("[mapy] DEV: panel WP wyłącza (" + (nD > 0 ? string.Join(",", disabled) : "") + ")" +
                    (nE > 0 ? " i zna jako włączone " + nE + " tras" : "") + " — na dev pokazuję wszystko");
                return;
            }
            if (disabled != null) foreach (string a in disabled) { if (!string.IsNullOrEmpty(a)) Off.Add(a.Trim()); }
            if (enabled != null) foreach (string a in enabled) { if (!string.IsNullOrEmpty(a)) On.Add(a.Trim()); }
            if (komputery != null && !BramevelPlatforma.Mobilna)
                foreach (string a in komputery) { if (!string.IsNullOrEmpty(a)) { string i = a.Trim(); Komputery.Add(i); Off.Remove(i); if (On.Count > 0) On.Add(i); } }
            Debug.Log("[mapy] " + skad + ": wyłączone " + string.Join(",", Off) +
                (On.Count > 0 ? " · widoczne tylko włączone w panelu (" + On.Count + "): " + string.Join(",", On) : " · bez listy włączonych (starszy serwer)") +
                (Komputery.Count > 0 ? " · tylko na komputerze: " + string.Join(",", Komputery) : ""));
        }

        /// <summary>
        /// Tiles on the top of the map screen (<c>kafle_gora</c> off the server, <c>-garvoria-kafle</c>
        /// wins) and the routes marked NOWA.
        /// </summary>
        static void UstawKafle(string[] gora, string[] nowe)
        {
            KafleGora.Clear(); Nowe.Clear();
            if (gora != null) foreach (string a in gora) { if (!string.IsNullOrEmpty(a) && !KafleGora.Contains(a.Trim())) KafleGora.Add(a.Trim()); }
            if (nowe != null) foreach (string a in nowe) { if (!string.IsNullOrEmpty(a)) Nowe.Add(a.Trim()); }
            if (KafleGora.Count + Nowe.Count > 0)
                Debug.Log("[mapy] kafle z panelu: na górze " + string.Join(",", KafleGora) + " · NOWA " + string.Join(",", Nowe));
        }

        // Remembered list → Ustaw (only until the first server reply is applied).
        static void ZPamieci()
        {
            // Once the server has answered, the remembered list is never applied again.
            if (pobrano) return;
            string s = PlayerPrefs.GetString(KeyPamiec, "");
            if (string.IsNullOrEmpty(s)) return;
            try
            {
                MapyPamiec c = JsonUtility.FromJson<MapyPamiec>(s);
                // An unreadable cache is logged and skipped, and the sets keep whatever they held
                // before.
                if (c != null) Ustaw(c.disabled, c.enabled, c.komputery, "z pamięci (serwer jeszcze nie odpowiedział)");
            }
            catch (Exception e) { Debug.LogWarning("[mapy] nieczytelna pamięć listy map: " + e.Message); }
        }
    }
}
