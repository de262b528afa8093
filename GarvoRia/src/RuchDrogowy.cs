/*
 * Simulates road traffic around the rider on a RoadPath. Some cars travel the rider's way and some
 * come from the opposite direction, and each is tracked as a distance along the path plus a
 * sideways lane offset. Respawn builds the cars from the RideConfig entries that match the route.
 * Update then moves every car each frame through Step, which runs a phase machine for
 * same-direction cars and a simpler wait, flash and honk routine for oncoming ones. Only the car
 * held in activePass may honk, yell, tailgate, cut in or spray, and a cooldown spaces these
 * actions. A config change rebuilds the cars only when the entry signature differs, and entry
 * sounds download into a shared cache while the prefab clips stand in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace GarvoRia
{
    /// <summary>
    /// Ruch drogowy na trasie: auta jadące z zawodnikiem i z naprzeciwka, z akcjami przy mijaniu
    /// (klakson, okrzyk, zajazd, płyn, jazda na zderzaku). Wpisy z RideConfig.Objects, prefaby z Resources/Ruch.
    /// </summary>
    public class RuchDrogowy : MonoBehaviour
    {
        public RoadPath path;          // trasa zawodnika
        public RiderController rider;

        /// <summary>
        /// Matched against each entry's map field in Entries, so it decides which config entries
        /// apply; OnRoute turns null into an empty string.
        /// </summary>
        public string routeId = "";

        /// <summary>
        /// In dev builds, a route with this id gets a default traffic entry when the user config
        /// has no entries at all.
        /// </summary>
        public const string DevDefaultMap = "gniewino";

        /// <summary>
        /// Every spawned car on the current route; Respawn destroys and clears them all before
        /// rebuilding.
        /// </summary>
        readonly List<Auto> autos = new List<Auto>();
        /// <summary>
        /// Prefabs cached per type, including null results, so a missing prefab is looked up in
        /// Resources only once per component.
        /// </summary>
        readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// Signature of the entries the current cars were built from; OnCfg compares against it to
        /// skip rebuilds when nothing relevant changed.
        /// </summary>
        string sig = "";
        MainMenuController menu;
        /// <summary>
        /// The menu lookup in InRide runs once; if no MainMenuController exists, InRide stays false
        /// for the component's lifetime.
        /// </summary>
        bool menuChecked;

        LaneProfile laneProf;
        /// <summary>
        /// Reset by OnRoute so the LaneProfile is looked up again on the new path.
        /// </summary>
        bool laneProfChecked;
        /// <summary>
        /// Time of the last started action; Respawn sets it so that the cooldown first opens about
        /// 12 s later.
        /// </summary>
        float lastActionT = -999f;
        /// <summary>
        /// Respawn overwrites it with the smallest gap_s of the spawned entries, never below 3 s.
        /// </summary>
        float gapS = 40f;           // przerwa między akcjami
        /// <summary>
        /// Global cooldown stamp for oncoming honks, so at most one oncoming car honks per 25 s.
        /// </summary>
        float oncHonkT = -999f;
        float volCheckT;
        /// <summary>
        /// Refreshed from PlayerPrefs every 2 s of unscaled time in Update, then multiplied into
        /// every sound volume.
        /// </summary>
        float sfxVol = 0.8f;
        /// <summary>
        /// Fixed seed, but the rolls still depend on the order and timing of calls, so runs are not
        /// identical.
        /// </summary>
        readonly System.Random rnd = new System.Random(2626);

        static readonly string[] DefaultYells = { "NA CHODNIK!", "ZJEŻDŻAJ NA POBOCZE!", "KUP SE AUTO!", "ŚCIEŻKA JEST OBOK!", "Z DROGI!", "PODATEK DROGOWY PŁACISZ?!", "ROWEREK DO PIWNICY!", "JEDŹ BOKIEM!", "KOLARZYK!", "LANCE, DO DOMU!", "NIE MASZ ROBOTY?!", "TO NIE TOUR DE FRANCE!" };

        static readonly string[] DefaultYellsBieg = { "NA CHODNIK!", "ZEJDŹ NA POBOCZE!", "KUP SE AUTO!", "CHODNIK JEST OBOK!", "Z DROGI!", "PODATEK DROGOWY PŁACISZ?!", "BIEGAJ W PARKU!", "BIEGNIJ BOKIEM!", "MARATOŃCZYK!", "KIPCHOGE, DO DOMU!", "NIE MASZ ROBOTY?!", "TO NIE MARATON!" };

        /// <summary>
        /// Static, so sounds downloaded for one route stay cached for later routes and for any
        /// other instance; keys are the sound URLs.
        /// </summary>
        static readonly Dictionary<string, AudioClip> clipCache = new Dictionary<string, AudioClip>();
        /// <summary>
        /// URLs with a download in progress, so repeated Respawn calls do not start a second
        /// download of the same sound.
        /// </summary>
        static readonly HashSet<string> clipLoading = new HashSet<string>();

        enum Kier { ZNami, Naprzeciw }
        enum Faza { Jazda, Zderzak, Dojazd, Mijanie, Zajazd, Odjazd }

        class Auto
        {
            /// <summary>
            /// The config entry this car came from; speeds, percentages and sounds are read from it
            /// every frame.
            /// </summary>
            public RideConfig.RuchCfg cfg;
            public RuchPojazd pj;
            public Transform tr;
            public Kier kier;
            public Faza faza;
            /// <summary>
            /// Kept in [0, TotalLength) with Mathf.Repeat. Same-direction cars increase it and
            /// oncoming cars decrease it.
            /// </summary>
            public float d;          // dystans na trasie
            public float v;          // aktualna prędkość m/s
            public float vT;         // prędkość docelowa
            public float baseV;      // prędkość cruise'u
            /// <summary>
            /// Positive values sit on the rider's side and oncoming cars use the negated value.
            /// Place multiplies it with the path's right vector.
            /// </summary>
            public float lane;       // boczne przesunięcie
            public float laneT;      // docelowe przesunięcie
            public float lanePrev;   // do kąta skrętu
            public float hold;       // timer fazy (zderzak/zajazd)
            public float flashT;     // odliczanie do kolejnego błysku na zderzaku
            /// <summary>
            /// Grows only while an aggressive car waits behind the rider for the oncoming lane to
            /// clear; at WaitMaxS the car gives up its actions.
            /// </summary>
            public float waitT;      // ile czeka na lukę z naprzeciwka
            public float sprayUntil; // do kiedy pryska
            /// <summary>
            /// Time at which the droplet screen effect may fire, 0.6 s after the spray starts; 0
            /// means none pending.
            /// </summary>
            public float sprayScreenT;
            /// <summary>
            /// Random offset into the Perlin noise, so that each car wanders differently inside its
            /// lane.
            /// </summary>
            public float phase;      // szum pozycji na pasie
            public bool cut;
            public bool honk;
            public bool spray;
            public bool yell;
            /// <summary>
            /// Set only by Decide once at least one action was rolled; cleared by Downgrade,
            /// Teleport or on return to cruising.
            /// </summary>
            public bool aggr;        // auto wykonuje akcję
            public bool honked1;
            public bool yelled;
            public bool wasAhead;    // naprzeciw: był z przodu zawodnika
            public bool flashed;     // naprzeciw: błysk przed zawodnikiem
            public bool visible = true;
            public bool blinkers;    // kierunkowskaz
            public string[] yells;   // okrzyki tego auta
        }

        // ---------- instalacja i odbudowa obsady ----------

        public static RuchDrogowy Ensure(Component host)
        {
            // An existing instance wins even if it sits on another object, so repeated calls never
            // add a second component.
            if (Instance != null) return Instance;
            var r = host.GetComponent<RuchDrogowy>();
            if (r == null) r = host.gameObject.AddComponent<RuchDrogowy>();
            return r;
        }

        public static RuchDrogowy Instance { get; private set; }
        public static bool Suppressed { get; private set; }
        bool shownSuppressed;

        /// <summary>
        /// Logs only on a real change; Update compares against shownSuppressed to hide the cars
        /// once per switch.
        /// </summary>
        public static void SetSuppressed(bool on)
        {
            if (Suppressed == on) return;
            Suppressed = on;
            Debug.Log("[ruch] " + (on ? "schowany (wyścig Ligi)" : "wraca"));
        }

        void Awake()
        {
            // The last object to wake becomes Instance; OnDestroy clears it only if it still
            // points here.
            Instance = this;
            RideConfig.Changed += OnCfg;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            RideConfig.Changed -= OnCfg;
        }

        /// <summary>
        /// The route-change entry point. It clears the cached lane profile and stores a signature
        /// that Signature cannot return, so that Respawn always rebuilds even if the entries are
        /// the same as before.
        /// </summary>
        public void OnRoute(RoadPath p, string id, RiderController r)
        {
            path = p;
            rider = r;
            routeId = id ?? "";
            laneProfChecked = false;
            laneProf = null;
            sig = "\0"; // wymuś odbudowę
            Respawn();
        }

        void OnCfg()
        {
            // Before the first OnRoute there is no path and nothing to rebuild.
            if (path == null) return;
            if (Signature() != sig) Respawn();
        }

        static string flagMap;
        static bool flagRead;
        /// <summary>
        /// Reads the command line once per process. The bare flag enables default traffic on every
        /// route, and the form with "=" limits it to one lowercased route id.
        /// </summary>
        static void ReadFlag()
        {
            if (flagRead) return;
            flagRead = true;
            foreach (var a in Environment.GetCommandLineArgs())
            {
                if (a == Flag) flagMap = "*";
                else if (a.StartsWith("-garvoria-ruch=")) flagMap = a.Substring(Flag.Length + 1).Trim().ToLowerInvariant();
            }
            if (flagMap != null) Debug.Log("[ruch] flaga " + Flag + " → domyślny ruch na: " + flagMap);
        }

        /// <summary>
        /// Collects the entries for this route or for "*". Only when none match does it add a
        /// fallback of four cars of one type, half of them oncoming. The flag forces that fallback,
        /// and the dev default map gets it only when the user config is completely empty.
        /// </summary>
        List<RideConfig.RuchCfg> Entries()
        {
            var cfgs = RideConfig.Objects;
            var list = new List<RideConfig.RuchCfg>();
            if (cfgs != null) foreach (var c in cfgs) if (c != null && (c.map == routeId || c.map == "*")) list.Add(c);
            var userRoute = cfgs != null && cfgs.Length > 0;
            ReadFlag();
            var flagOn = flagMap != null && (flagMap == "*" || flagMap == routeId);
            if (list.Count == 0)
            {
                var devDefault = GarvoRiaDev.IsDev && routeId == DevDefaultMap;
                if (flagOn || (!userRoute && devDefault))
                    list.Add(new RideConfig.RuchCfg { map = routeId, type = "polonez", count = 4, oncoming_pct = 50 });
            }
            return list;
        }

        /// <summary>
        /// Route id plus the JSON of each matching entry, so any changed field of a relevant entry
        /// changes the signature, while edits to other routes' entries leave it unchanged.
        /// </summary>
        string Signature()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(routeId);
            foreach (var c in Entries()) sb.Append('|').Append(JsonUtility.ToJson(c));
            return sb.ToString();
        }

        /// <summary>
        /// Caches null results as well, which is what lets Respawn keep warning about a missing
        /// prefab without loading it again.
        /// </summary>
        GameObject LoadPrefab(string type)
        {
            if (string.IsNullOrEmpty(type)) return null;
            GameObject p;
            if (prefabs.TryGetValue(type, out p)) return p;
            p = Resources.Load<GameObject>("Ruch/" + type);
            prefabs[type] = p;
            return p;
        }

        /// <summary>
        /// Splits custom texts on '|', trims them and cuts each to 40 characters. For example, "A |
        /// | B" gives ["A", "B"]. If nothing is left, the built-in list is used.
        /// </summary>
        static string[] Yells(RideConfig.RuchCfg c)
        {
            if (string.IsNullOrEmpty(c.yell_texts)) return DefaultYells;
            var l = new List<string>();
            foreach (var part in c.yell_texts.Split('|'))
            {
                var t = part.Trim();
                if (t.Length > 0) l.Add(t.Length > 40 ? t.Substring(0, 40) : t);
            }
            return l.Count > 0 ? l.ToArray() : DefaultYells;
        }

        /// <summary>
        /// Rebuilds everything: it destroys the old cars, forgets activePass and stores the new
        /// signature before any early return, so OnCfg does not retry a route without a path. It
        /// also stops when the built path has no length.
        /// </summary>
        public void Respawn()
        {
            foreach (var a in autos) if (a.tr != null) Destroy(a.tr.gameObject);
            autos.Clear();
            activePass = null;
            sig = Signature();
            if (path == null) return;
            path.Build();
            if (path.TotalLength <= 0f) return;
            var mobile = BramevelPlatforma.Mobilna;
            var all = Entries();
            int spawned = 0;
            // Acts as a marker: if no entry spawns, it stays above 998 and falls back to 40 s
            // below.
            gapS = 999f;
            foreach (var c in all)
            {
                // Disabled entries, entries not allowed on mobile and entries without a prefab are
                // all skipped, and none of them affect gapS.
                if (c.enabled == 0) continue;
                if (mobile && c.mobile == 0) continue;
                var prefab = LoadPrefab(c.type);
                if (prefab == null) { Debug.LogWarning("[ruch] brak prefabu Resources/Ruch/" + c.type + " — wpis pominięty"); continue; }
                // At most 12 cars per entry. The oncoming share is rounded; for example, count 5
                // at 50% gives RoundToInt(2.5) = 2 in Unity's banker's rounding, so indices 0 and
                // 1 come from the opposite side.
                int n = Mathf.Clamp(c.count, 0, 12);
                int onc = Mathf.RoundToInt(n * Mathf.Clamp(c.oncoming_pct, 0, 100) / 100f);
                for (int i = 0; i < n; i++)
                {
                    SpawnOne(c, prefab, i < onc ? Kier.Naprzeciw : Kier.ZNami);
                    spawned++;
                }
                gapS = Mathf.Min(gapS, Mathf.Max(3f, c.gap_s));
                // dźwięki z wpisu pobierane w tle; do tego czasu dźwięki prefabu
                foreach (var u in new[] { c.snd_horn, c.snd_yell, c.snd_spray, c.snd_engine })
                    if (!string.IsNullOrEmpty(u) && !clipCache.ContainsKey(u) && !clipLoading.Contains(u))
                        StartCoroutine(LoadClip(u));
            }
            if (gapS > 998f) gapS = 40f;
            // CooldownOk needs Time.time - lastActionT >= gapS, and with this value that first
            // holds 12 s after the rebuild, whatever gapS is.
            lastActionT = Time.time - gapS + 12f; // pierwsza akcja najwcześniej po ~12 s
            if (spawned > 0) Debug.Log("[ruch] " + routeId + ": " + spawned + " aut z " + all.Count + " wpis(ów), przerwa między akcjami " + gapS.ToString("F0") + " s");
        }

        /// <summary>
        /// Creates one car under this object. Its speed is drawn between the entry's min and max
        /// (clamped to 15–140 km/h), so min 30 and max 60 give 8.3–16.7 m/s. The car starts hidden;
        /// Step shows it once it is within CullM of the rider.
        /// </summary>
        void SpawnOne(RideConfig.RuchCfg c, GameObject prefab, Kier kier)
        {
            var go = Instantiate(prefab, transform);
            go.name = "Ruch_" + c.type + "_" + autos.Count;
            var a = new Auto
            {
                cfg = c, pj = go.GetComponent<RuchPojazd>(), tr = go.transform, kier = kier,
                yells = Yells(c),
            };
            float lo = Mathf.Clamp(Mathf.Min(c.kmh_min, c.kmh_max), 15f, 140f);
            float hi = Mathf.Clamp(Mathf.Max(c.kmh_min, c.kmh_max), lo, 140f);
            a.baseV = (lo + (float)rnd.NextDouble() * (hi - lo)) / 3.6f;
            a.v = a.vT = a.baseV;
            a.phase = (float)rnd.NextDouble() * 100f;
            a.blinkers = Roll(c.blinker_pct);
            // start: jadące z nami za zawodnikiem, jadące naprzeciw daleko przed nim
            float rd = RiderD();
            // Same-direction cars start 100–400 m behind the rider and oncoming ones 300–1000 m
            // ahead, so none appear right beside the rider.
            float start = kier == Kier.ZNami ? rd - 100f - (float)rnd.NextDouble() * 300f : rd + 300f + (float)rnd.NextDouble() * 700f;
            a.d = Mathf.Repeat(start, path.TotalLength);
            a.lane = a.laneT = a.lanePrev = kier == Kier.ZNami ? CruiseLane(a.d) : -CruiseLane(a.d);
            // Oncoming cars start ahead, so the first pass is detected as a change from ahead to
            // behind.
            a.wasAhead = kier == Kier.Naprzeciw;
            Place(a, 0f, true, false);
            if (a.pj != null) a.pj.SetVisible(false);
            a.visible = false;
            autos.Add(a);
        }

        /// <summary>
        /// Wrapped rider distance; with no rider or path it returns 0, so cars are then laid out
        /// around the path's start.
        /// </summary>
        float RiderD()
        {
            if (rider == null || path == null) return 0f;
            return path.Wrap(rider.VisualDistance);
        }

        /// <summary>
        /// The rider's lateral line at distance d. It comes from the path's LaneProfile when one
        /// exists, otherwise from the rider's laneBase, with 1.6 m when there is no rider.
        /// </summary>
        float RiderLane(float d)
        {
            float w = rider != null ? rider.laneBase : 1.6f;
            if (!laneProfChecked && path != null)
            {
                laneProf = path.GetComponent<LaneProfile>();
                laneProfChecked = true;
            }
            return laneProf != null ? laneProf.Lane(d, w) : w;
        }

        /// <summary>
        /// Cars cruise 0.15 m inside the rider's line but never nearer the centre than 1.2 m.
        /// </summary>
        float CruiseLane(float d) { return Mathf.Max(1.2f, RiderLane(d) - 0.15f); }

        /// <summary>
        /// Signed distance of a car ahead of the rider. On a loop it takes the shortest way round:
        /// with L = 1000, a raw 900 becomes 900 - 1000 = -100, so the car counts as 100 m behind.
        /// </summary>
        float Rel(float dCar, float dRider)
        {
            float r = dCar - dRider, L = path.TotalLength;
            if (path.loop && L > 1f) r -= L * Mathf.Round(r / L);
            return r;
        }

        // czy przed zawodnikiem nie ma auta z naprzeciwka
        bool OncomingClear(float riderD)
        {
            foreach (var a in autos)
            {
                if (a.kier != Kier.Naprzeciw || a.tr == null) continue;
                float g = Rel(a.d, riderD);
                if (g > -30f && g < OncClearM) return false;
            }
            return true;
        }

        /// <summary>
        /// True only while the HUD is active, the menu root is not, and time is not paused.
        /// Actions, engine sound, honks and the droplet effect all depend on it.
        /// </summary>
        bool InRide()
        {
            if (!menuChecked)
            {
                menu = FindFirstObjectByType<MainMenuController>();
                menuChecked = true;
            }
            if (menu == null) return false;
            bool hud = menu.hudCanvas != null && menu.hudCanvas.activeInHierarchy;
            bool inMenu = menu.menuRoot != null && menu.menuRoot.activeInHierarchy;
            return hud && !inMenu && Time.timeScale > 0.01f;
        }

        // ---------- pętla: cruise + jedno zachowanie naraz ----------

        Auto activePass;                 // auto, które właśnie wykonuje akcję
        const float OncClearM = 380f;
        /// <summary>
        /// While an action runs, oncoming cars farther ahead than this stop, so they cannot reach
        /// the rider during it.
        /// </summary>
        const float OncHoldM = 600f;     // naprzeciw: dalej niż to czeka, gdy trwa akcja
        const float WaitMaxS = 25f;      // maks. czekanie na lukę z naprzeciwka
        /// <summary>
        /// Also used as the proportional gain of the speed controllers for tailgating and cutting
        /// in.
        /// </summary>
        const float RiderHalf = 0.9f;
        const float Accel = 3.0f, Brake = 6.5f;
        /// <summary>
        /// Compared against world distance to the rider's transform, not against path distance.
        /// </summary>
        const float CullM = 380f;   // dalej od zawodnika = schować (wydajność)
        const float AggrPassV = 2.0f;
        /// <summary>
        /// An aggressive pass runs this far inside the rider's line, in place of the entry's
        /// pass_gap_m.
        /// </summary>
        const float AggrLaneGap = 1.35f;  // ciaśniej mija przy akcji (normalnie pass_gap_m)
        const string Flag = "-garvoria-ruch";

        /// <summary>
        /// Every frame: handles the suppression switch, refreshes the volume, drops an activePass
        /// whose object is gone, then steps each car with a shared snapshot of the rider's
        /// distance, speed and position.
        /// </summary>
        void Update()
        {
            if (autos.Count == 0 || path == null) return;
            float dt = Time.deltaTime;
            if (dt <= 0f) return;

            // schowanie na czas wyścigu Ligi — auta bez in_race znikają
            if (Suppressed != shownSuppressed)
            {
                // Only the switch to suppressed hides cars. On the switch back, the cull check in
                // Step shows them again once they are near the rider.
                shownSuppressed = Suppressed;
                foreach (var a in autos)
                    if (a.pj != null && Suppressed && a.cfg.in_race == 0)
                    { a.pj.SetVisible(false); a.visible = false; }
            }

            bool inRide = InRide();
            if (Time.unscaledTime > volCheckT)
            {
                volCheckT = Time.unscaledTime + 2f;
                sfxVol = Mathf.Clamp01(PlayerPrefs.GetFloat("bramevel.sfxVol", 0.8f));
            }
            if (activePass != null && activePass.tr == null) activePass = null;

            float riderD = RiderD();
            float riderV = rider != null ? Mathf.Max(0f, rider.SmoothSpeed) : 0f;
            Vector3 refPos = rider != null ? rider.transform.position : transform.position;

            for (int i = 0; i < autos.Count; i++)
            {
                var a = autos[i];
                if (a.tr == null) continue;
                // Hidden cars are not stepped at all while suppressed, so they keep their
                // positions until the race ends.
                if (Suppressed && a.cfg.in_race == 0) continue;
                Step(a, dt, riderD, riderV, inRide, refPos);
            }
        }

        /// <summary>
        /// Advances one car by one frame. The branch for its direction sets target speed and lane
        /// and may change phase; then shared code integrates speed and distance, eases the lane,
        /// places the transform, culls by distance and drives the wheels and engine sound.
        /// </summary>
        void Step(Auto a, float dt, float riderD, float riderV, bool inRide, Vector3 refPos)
        {
            var c = a.cfg;
            float ahead = Rel(a.d, riderD);
            float rl = RiderLane(riderD);
            float cruiseL = CruiseLane(a.d);
            float half = a.pj != null ? a.pj.length * 0.5f : 2.2f;
            // The lateral target while overtaking. A normal pass keeps pass_gap_m (1.2–4 m) from
            // the rider's line; for example, with the rider at 1.6 m and a gap of 2 m, the car
            // drives at -0.4 m.
            float passLane = a.aggr ? rl - AggrLaneGap : rl - Mathf.Clamp(c.pass_gap_m, 1.2f, 4f);
            float cutGap = Mathf.Clamp(c.cut_ahead_m, 1.5f, 20f);

            // Time constant of the lane easing below; smaller values make sharper moves.
            float laneTime = 0.6f;        // ile sekund przesuwać pojazd w nową pozycję
            bool noWander = false;

            if (a.kier == Kier.ZNami)
            {
                switch (a.faza)
                {
                    // Cruising: this phase chases the rider, holds back while another car acts,
                    // moves away from just in front of the rider, and jumps back behind the rider
                    // when too far off. Within 6–90 m behind it picks a behaviour, so every car
                    // that reaches that zone goes on to the approach, or to tailgating when it is
                    // aggressive.
                    case Faza.Jazda:
                        a.laneT = cruiseL;
                        a.vT = a.baseV;
                        // za zawodnikiem: dogania go
                        if (ahead < -6f && ahead > -400f)
                            a.vT = Mathf.Max(a.baseV, riderV + 4f);
                        // inne auto w akcji: nie podjeżdża bliżej
                        if (activePass != null && activePass != a && ahead > -400f && ahead < -40f)
                            a.vT = Mathf.Min(a.vT, Mathf.Max(0f, riderV));
                        // tuż przed zawodnikiem: odjeżdża
                        if (ahead > 0f && ahead < 80f && riderV + 0.5f > a.v)
                            a.vT = riderV + 2.5f;
                        // za daleko: przestawia się za zawodnika
                        if (ahead > 300f || ahead < -1200f)
                        {
                            // Jumps the car 150–400 m behind the rider; ahead is recomputed so the
                            // checks below use the new position.
                            Teleport(a, riderD - 150f - (float)rnd.NextDouble() * 250f);
                            ahead = Rel(a.d, riderD);
                        }
                        // blisko za zawodnikiem: decyzja o akcji
                        if (ahead < -6f && ahead > -90f)
                        {
                            if (activePass == null || activePass == a)
                            {
                                Decide(a, inRide, riderD);
                                if (a.aggr && Roll(c.tail_pct))
                                {
                                    a.faza = Faza.Zderzak; a.hold = Mathf.Clamp(c.tail_s, 1f, 30f); a.flashT = 0f;
                                    if (a.honk) { Honk(a); a.honked1 = true; }
                                    if (a.pj != null) a.pj.FlashHigh(3);
                                    Debug.Log("[ruch] " + c.type + " km " + (riderD / 1000f).ToString("F2") + ": NA ZDERZAKU (" + a.hold.ToString("F0") + " s)");
                                }
                                else
                                {
                                    a.faza = Faza.Dojazd; a.waitT = 0f;
                                    if (a.blinkers && a.pj != null) a.pj.SetBlink(-1, 2.5f);
                                }
                            }
                        }
                        break;
                    // Tailgating: the car sits in the rider's line and aims at 2.4 m plus half its
                    // length behind the rider. With half = 2.2 and the car at -10 m, gapErr is 5.4
                    // and vT is riderV + 4.86, capped at riderV + 6. It flashes every 2.2 s until
                    // hold runs out or it drops over 60 m back.
                    case Faza.Zderzak:
                        {
                            laneTime = 0.5f;
                            noWander = true;
                            a.laneT = rl;
                            float gapErr = -(2.4f + half) - ahead;
                            a.vT = Mathf.Clamp(riderV + RiderHalf * gapErr, 0f, riderV + 6f);
                            a.flashT += dt;
                            if (a.flashT >= 2.2f && a.pj != null) { a.flashT = 0f; a.pj.FlashHigh(2); }
                            a.hold -= dt;
                            if (a.hold <= 0f || ahead < -60f)
                            {
                                a.faza = Faza.Dojazd; a.waitT = 0f;
                                if (a.blinkers && a.pj != null) a.pj.SetBlink(-1, 2.5f);
                            }
                            break;
                        }
                    // Approach. An aggressive car with an oncoming car near the rider waits about
                    // 7 m plus half its length behind the rider for up to WaitMaxS, then gives up
                    // its actions. Otherwise it moves to the pass lane and speeds up, and it
                    // becomes a pass once its front nears the rider.
                    case Faza.Dojazd:
                        noWander = a.aggr;
                        if (a.aggr && !OncomingClear(riderD) && a.waitT < WaitMaxS)
                        {
                            a.waitT += dt; a.laneT = cruiseL;
                            float waitPos = -(6.9f + half);
                            a.vT = Mathf.Clamp(riderV + 0.8f * (waitPos - ahead), 0f, riderV + 6f); // czeka za zawodnikiem
                            if (a.honk && !a.honked1 && ahead > -60f) { Honk(a); a.honked1 = true; }
                        }
                        else
                        {
                            if (a.aggr && a.waitT >= WaitMaxS)
                            {
                                Downgrade(a, "droga ciągle zajęta po " + WaitMaxS.ToString("F0") + " s");
                                // After Downgrade, a.aggr is false, so the lane has to be
                                // recomputed with the normal gap as well.
                                passLane = rl - Mathf.Clamp(c.pass_gap_m, 1.2f, 4f); // zwykłe mijanie
                            }
                            a.laneT = passLane;
                            a.vT = a.aggr ? (ahead < -20f ? Mathf.Max(a.baseV, riderV + 5f) : riderV + 2f)
                                          : Mathf.Max(a.baseV, riderV + 3f);
                            if (a.aggr && a.honk && !a.honked1 && ahead > -55f) { Honk(a); a.honked1 = true; }
                            if (ahead >= -half - 1.5f) a.faza = Faza.Mijanie;
                        }
                        break;
                    // Passing: the yell fires as the car comes level with the rider. Once its rear
                    // is cutGap past the rider, it cuts in if an aggressive cut was rolled, and
                    // otherwise it drives away.
                    case Faza.Mijanie:
                        noWander = a.aggr;
                        a.laneT = passLane;
                        a.vT = a.aggr ? riderV + 2f : Mathf.Max(a.baseV, riderV + 3f);
                        if (a.aggr && a.yell && !a.yelled && ahead > -1.2f)
                        {
                            a.yelled = true; StartCoroutine(Yell(a, 0f));
                        }
                        // ahead - half is the gap from the car's rear to the rider. With
                        // cut_ahead_m 5 and half 2.2, the switch happens at ahead = 7.2 m.
                        if (ahead - half >= cutGap)
                        {
                            if (a.aggr && a.cut)
                            {
                                a.faza = Faza.Zajazd; a.hold = Mathf.Clamp(c.cut_hold_s, 0.5f, 15f);
                                if (a.pj != null)
                                {
                                    a.pj.SetBrake(true);
                                    if (a.blinkers) a.pj.SetBlink(1, 1.5f);
                                    a.pj.SetWipers(true, 3.5f);
                                }
                                Honk(a);
                                if (a.spray && a.pj != null)
                                {
                                    a.pj.Spray(true);
                                    a.sprayUntil = Time.time + 1.8f;
                                    a.sprayScreenT = Time.time + 0.6f;
                                    a.pj.PlayOneShot(Clip(c.snd_spray, a.pj.clipSpray), Vol(c) * 0.8f);
                                }
                                Debug.Log("[ruch] " + c.type + " km " + (riderD / 1000f).ToString("F2") + ": ZAJEŻDŻA DROGĘ (" + cutGap.ToString("F0") + " m, " + a.hold.ToString("F1") + " s)" + (a.spray ? " + PŁYN" : ""));
                            }
                            else
                            {
                                a.faza = Faza.Odjazd;
                                if (a.blinkers && a.pj != null) a.pj.SetBlink(1, 2f);
                            }
                        }
                        break;
                    // Cutting in: the car moves into the rider's line and holds its rear about
                    // cutGap ahead of the rider. Speed stays at least 0.3 m/s above the rider's,
                    // and at least 1.5 m/s overall, so the car always pulls away slowly until hold
                    // ends.
                    case Faza.Zajazd:
                        {
                            laneTime = 0.35f;
                            noWander = true;
                            a.laneT = rl + 0.05f;
                            float gapErr = (ahead - half - cutGap) * RiderHalf;
                            a.vT = Mathf.Clamp(riderV + gapErr, riderV + 0.3f, riderV + 4f);
                            if (a.vT < 1.5f) a.vT = 1.5f;
                            a.hold -= dt;
                            if (a.hold <= 0f)
                            {
                                a.faza = Faza.Odjazd;
                                if (a.pj != null) a.pj.SetBrake(false);
                            }
                            break;
                        }
                    // Driving away: activePass is released at 30 m ahead so another car may act;
                    // the car returns to cruising only at 150 m.
                    case Faza.Odjazd:
                        a.laneT = cruiseL;
                        a.vT = a.baseV;
                        if (activePass == a && ahead > 30f) activePass = null;
                        if (ahead > 150f) { a.faza = Faza.Jazda; a.aggr = false; }
                        break;
                }
                // The droplet effect shows only if the car is still just ahead of the rider:
                // within 2 m behind the rider to 16 m past its rear.
                if (a.sprayScreenT > 0f && Time.time >= a.sprayScreenT)
                {
                    a.sprayScreenT = 0f;
                    if (inRide && ahead > -2f && ahead - half < 16f) RuchKrople.Show(0.85f);
                }
            }
            else
            {
                // ---- jadące naprzeciw: po drugiej stronie ----
                a.laneT = -cruiseL;
                // Oncoming cars have no phases. They stop while an action runs if they are still
                // beyond OncHoldM, and otherwise drive at base speed on the other side.
                bool hold = activePass != null && ahead > OncHoldM;
                a.vT = hold ? 0f : a.baseV; // czeka, gdy trwa akcja
                bool isAhead = ahead > 0f;
                // At most one flash chance per approach, in the 25–90 m window ahead; flashed
                // resets after the car has passed.
                if (isAhead && ahead < 90f && ahead > 25f && !a.flashed)
                {
                    a.flashed = true;
                    if (inRide && Roll(c.flash_pct) && a.pj != null)
                        a.pj.FlashHigh(2);
                }
                if (a.wasAhead && !isAhead) // właśnie minęło zawodnika
                {
                    // honk_pct / 3 is integer division, so 50 gives a 16% chance, and any value
                    // under 3 never honks.
                    if (inRide && Time.time - oncHonkT > 25f && Roll(c.honk_pct / 3))
                    {
                        oncHonkT = Time.time;
                        var hclip = Clip(c.snd_horn, a.pj != null ? a.pj.clipHorn : null);
                        if (a.pj != null)
                        {
                            if (hclip != null) a.pj.PlayOneShot(hclip, Vol(c));
                            else a.pj.ShowBubble("TRĄĄĄB!", 1.2f);
                        }
                        Debug.Log("[ruch] " + c.type + " z naprzeciwka trąbi, km " + (riderD / 1000f).ToString("F2"));
                    }
                    a.flashed = false;
                }
                a.wasAhead = isAhead;
                // za daleko: przestawia się przed zawodnika
                if (ahead < -350f || ahead > 2200f)
                { Teleport(a, riderD + 700f + (float)rnd.NextDouble() * 600f); a.wasAhead = true; }
            }

            // przyspieszanie/hamowanie
            a.v += Mathf.Clamp(a.vT - a.v, -Brake * dt, Accel * dt);
            if (a.v < 0f) a.v = 0f;
            // Direction sets the sign of the motion, and Repeat wraps the distance on every path.
            a.d = Mathf.Repeat(a.d + (a.kier == Kier.ZNami ? a.v : -a.v) * dt, path.TotalLength);

            // płynna zmiana pasa
            a.lanePrev = a.lane;
            // Frame-rate-independent easing: at dt = 0.016 and laneTime 0.6, about 2.6% of the
            // remaining lane error is closed per frame.
            a.lane += (a.laneT - a.lane) * (1f - Mathf.Exp(-dt / Mathf.Max(0.05f, laneTime)));

            if (a.sprayUntil > 0f && Time.time > a.sprayUntil)
            {
                a.sprayUntil = 0f;
                if (a.pj != null) a.pj.Spray(false);
            }
            Place(a, dt, false, noWander);

            // widoczność — daleko od zawodnika nie rysuje
            bool vis = (a.tr.position - refPos).magnitude < CullM;
            if (vis != a.visible)
            {
                a.visible = vis;
                if (a.pj != null) a.pj.SetVisible(vis);
            }
            if (a.pj == null) return;
            if (vis)
            {
                a.pj.Spin(a.v, dt, a.tr.right);
                Engine(a, inRide);
            }
            else if (a.pj.engine != null && a.pj.engine.isPlaying) a.pj.engine.Stop();
        }

        /// <summary>
        /// Cancels an action in progress. The car still passes, but without cut or spray, and
        /// releases activePass so the cooldown can hand it to another car.
        /// </summary>
        void Downgrade(Auto a, string why)
        {
            if (!a.aggr) return;
            a.aggr = false;
            a.cut = a.spray = false;
            if (activePass == a) activePass = null;
            Debug.Log("[ruch] " + a.cfg.type + ": zwykłe mijanie (" + why + ")");
        }

        /// <summary>
        /// Moves a car and resets its whole behaviour state: cruising phase, base speed, cruise
        /// lane, no effects, not aggressive. It also releases activePass. wasAhead is left to the
        /// caller.
        /// </summary>
        void Teleport(Auto a, float d)
        {
            a.d = Mathf.Repeat(d, path.TotalLength);
            a.faza = Faza.Jazda;
            a.v = a.vT = a.baseV;
            a.lane = a.laneT = a.lanePrev = a.kier == Kier.ZNami ? CruiseLane(a.d) : -CruiseLane(a.d);
            a.sprayUntil = 0f; a.sprayScreenT = 0f; a.flashed = false;
            a.aggr = false; a.honked1 = a.yelled = false;
            if (activePass == a) activePass = null;
            if (a.pj != null) a.pj.ResetFx();
            Place(a, 0f, true, false);
        }

        /// <summary>
        /// Puts the transform on the path: sample the point at distance d, offset it sideways by
        /// lane plus Perlin wander of up to ±0.15 m, and lift it by lift_m clamped to ±1 m.
        /// Oncoming cars are turned 180°. snap sets the rotation directly; otherwise it is slerped
        /// at rate 8.
        /// </summary>
        void Place(Auto a, float dt, bool snap, bool wanderOff)
        {
            Vector3 pos; Quaternion rot;
            path.Sample(a.d, out pos, out rot);
            Vector3 right = rot * Vector3.right;
            float wander = wanderOff ? 0f : (Mathf.PerlinNoise(a.phase, a.d * 0.01f) - 0.5f) * 0.3f;
            Vector3 target = pos + right * (a.lane + wander) + Vector3.up * Mathf.Clamp(a.cfg.lift_m, -1f, 1f);
            Quaternion q = a.kier == Kier.ZNami ? rot : rot * Quaternion.Euler(0f, 180f, 0f);
            if (a.kier == Kier.ZNami && dt > 0f && a.v > 0.5f)
            {
                // lekki kąt skrętu z prędkości poprzecznej
                float yaw = Mathf.Clamp(Mathf.Atan2((a.lane - a.lanePrev) / dt, a.v) * Mathf.Rad2Deg, -22f, 22f);
                q = q * Quaternion.Euler(0f, yaw, 0f);
            }
            a.tr.position = target;
            a.tr.rotation = snap ? q : Quaternion.Slerp(a.tr.rotation, q, 1f - Mathf.Exp(-8f * dt));
        }

        // ---------- zachowania ----------

        bool Roll(int pct) { return rnd.NextDouble() * 100.0 < Mathf.Clamp(pct, 0, 100); }
        bool CooldownOk() { return Time.time - lastActionT >= gapS; }

        /// <summary>
        /// volume is a percentage up to 200. With sfxVol 0.8 and volume 150, the result is 1.2.
        /// </summary>
        float Vol(RideConfig.RuchCfg c) { return sfxVol * Mathf.Clamp(c.volume, 0, 200) / 100f; }

        /// <summary>
        /// Prefers the downloaded clip for the URL, and falls back to the prefab clip until the
        /// download finishes or if it failed.
        /// </summary>
        static AudioClip Clip(string url, AudioClip fallback)
        {
            AudioClip clip;
            if (!string.IsNullOrEmpty(url) && clipCache.TryGetValue(url, out clip) && clip != null) return clip;
            return fallback;
        }

        /// <summary>
        /// Clears all action flags first, so a car refused by ride state, cooldown or another
        /// active car passes plainly. Otherwise each action is rolled separately, and only if one
        /// succeeds does the car claim activePass and restart the cooldown.
        /// </summary>
        void Decide(Auto a, bool inRide, float riderD)
        {
            var c = a.cfg;
            a.cut = a.honk = a.spray = a.yell = a.aggr = a.honked1 = a.yelled = false;
            if (!inRide || !CooldownOk() || activePass != null)
            {
                Debug.Log("[ruch] " + c.type + " km " + (riderD / 1000f).ToString("F2") + ": mija bez akcji (" + (!inRide ? "poza jazdą" : activePass != null ? "inne auto w akcji" : "przerwa jeszcze " + (gapS - (Time.time - lastActionT)).ToString("F0") + " s") + ")");
                return;
            }
            a.cut = Roll(c.cut_pct);
            a.honk = Roll(c.honk_pct);
            // Spray is rolled only when a cut was rolled, so spray_pct is a share of the cuts.
            a.spray = a.cut && Roll(c.spray_pct); // płyn tylko przy zajeżdżaniu
            a.yell = Roll(c.yell_pct);
            if (!a.cut && !a.honk && !a.spray && !a.yell) return;
            a.aggr = true;
            activePass = a;
            lastActionT = Time.time;
            // auta z naprzeciwka tuż za strefą akcji odsuwane dalej
            int livePos = 0;
            // Oncoming cars between OncClearM and 1000 m ahead would arrive during the action, so
            // they are moved to 1000–1600 m ahead. Beyond OncHoldM they also wait while the action
            // runs.
            foreach (var o in autos)
                if (o.kier == Kier.Naprzeciw && o.tr != null)
                {
                    float g = Rel(o.d, riderD);
                    if (g > OncClearM && g < 1000f)
                    {
                        Teleport(o, riderD + 1000f + (float)rnd.NextDouble() * OncHoldM);
                        o.wasAhead = true;
                        livePos++;
                    }
                }
            Debug.Log("[ruch] " + c.type + " km " + (riderD / 1000f).ToString("F2") + ": nadjeżdża od tyłu — "
                      + (a.honk ? "klakson " : "") + (a.yell ? "okrzyk " : "") + (a.cut ? "zajazd " : "") + (a.spray ? "płyn " : "")
                      + (OncomingClear(riderD) ? "(droga pusta)" : "(czeka, aż minie auto z naprzeciwka)")
                      + (livePos > 0 ? ", odsunięte z naprzeciwka: " + livePos : ""));
        }

        /// <summary>
        /// Falls back to a text bubble when neither a downloaded nor a prefab horn clip exists.
        /// </summary>
        void Honk(Auto a)
        {
            if (a.pj == null) return;
            var clip = Clip(a.cfg.snd_horn, a.pj.clipHorn);
            if (clip != null) a.pj.PlayOneShot(clip, Vol(a.cfg));
            else a.pj.ShowBubble("TRĄĄĄB!", 1.4f);
        }

        /// <summary>
        /// Checks pj again after the delay, because the car may have been destroyed meanwhile. In
        /// the running discipline the running texts replace the entry's own yells.
        /// </summary>
        IEnumerator Yell(Auto a, float delay)
        {
            if (delay > 0f) yield return new WaitForSeconds(delay);
            if (a.pj == null) yield break;
            a.pj.PlayOneShot(Clip(a.cfg.snd_yell, a.pj.clipYell), Vol(a.cfg));
            var pool = DyscyplinaGry.BiegTejJazdy ? DefaultYellsBieg : (a.yells != null && a.yells.Length > 0 ? a.yells : DefaultYells);
            a.pj.ShowBubble(pool[rnd.Next(pool.Length)], 2.6f);
        }

        /// <summary>
        /// Keeps the engine loop in step with the chosen clip and stops it outside a ride. Pitch
        /// follows speed: at 14 m/s it is 0.75 + 0.35 = 1.1, clamped to 0.6–1.8.
        /// </summary>
        void Engine(Auto a, bool inRide)
        {
            var src = a.pj.engine;
            if (src == null) return;
            var clip = Clip(a.cfg.snd_engine, a.pj.clipEngine);
            if (clip == null || !inRide) { if (src.isPlaying) src.Stop(); return; }
            // Stopping after swapping the clip makes the next check restart playback with the new
            // clip.
            if (src.clip != clip) { src.clip = clip; if (src.isPlaying) src.Stop(); }
            if (!src.isPlaying) src.Play();
            src.volume = Vol(a.cfg) * 0.6f;
            src.pitch = Mathf.Clamp(0.75f + a.v / 40f, 0.6f, 1.8f);
        }

        /// <summary>
        /// Downloads one sound, choosing the audio type from the file extension. On failure it only
        /// logs and caches nothing, so a later Respawn, which skips only cached or in-progress
        /// URLs, tries again.
        /// </summary>
        IEnumerator LoadClip(string url)
        {
            clipLoading.Add(url);
            AudioType ext = AudioType.UNKNOWN;
            var l = url.ToLowerInvariant();
            if (l.EndsWith(".mp3")) ext = AudioType.MPEG;
            else if (l.EndsWith(".ogg")) ext = AudioType.OGGVORBIS;
            else if (l.EndsWith(".wav")) ext = AudioType.WAV;
            using (var req = UnityWebRequestMultimedia.GetAudioClip(url, ext))
            {
                req.timeout = 30;
                yield return req.SendWebRequest();
                // Removed as soon as the request ends, whether it succeeded or failed.
                clipLoading.Remove(url);
                if (req.result != UnityWebRequest.Result.Success) { Debug.LogWarning("[ruch] dźwięk nie pobrany: " + url + " (" + req.error + ")"); yield break; }
                AudioClip clip = null;
                try { clip = DownloadHandlerAudioClip.GetContent(req); } catch (Exception e) { Debug.LogWarning("[ruch] dźwięk nieczytelny: " + url + " (" + e.Message + ")"); }
                if (clip == null) yield break;
                // Naming the clip after its URL makes it easy to identify in logs.
                clip.name = url;
                clipCache[url] = clip;
                Debug.Log("[ruch] dźwięk pobrany: " + url + " (" + clip.length.ToString("F1") + " s)");
            }
        }
    }
}
