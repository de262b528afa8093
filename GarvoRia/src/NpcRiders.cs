/*
 * Spawns non-player riders and moves them along a RoadPath. There are three kinds: free bots with
 * their own speeds, members of a simulated GroupRide, and one ghost that replays a recorded
 * GhostTrack. Static setters (SetRideMode, SetGhost, SetSuppressed) change shared state and bump
 * version counters. Each instance's Update compares those counters with its applied copies, then
 * resets the ghost clock or respawns every rider. Each frame, Update steps the group model, moves
 * each rider's distance and lane, samples the path for a pose, and then drives lean, steering,
 * aero pose, leg animation and wheel spin. FillShared hands out per-rider snapshots, built at most
 * once per frame.
 */
using System.Collections;
using System.Collections.Generic;
using GarvoRia.Core;
using UnityEngine;
using UnityEngine.Networking;

namespace GarvoRia {
    public class NpcRiders : MonoBehaviour {
        public RoadPath path;
        public GameObject template;
        /// <summary>
        /// Used as the rider count only for free bots spawned without a panel list; group, ghost
        /// and panel spawns take their count elsewhere.
        /// </summary>
        public int count = 10;
        /// <summary>
        /// Random bot speed range in km/h, turned into m/s at spawn by dividing by 3.6, so 26 km/h
        /// becomes about 7.22 m/s.
        /// </summary>
        public float minKmh = 26f, maxKmh = 41f;
        /// <summary>
        /// Used only when a rider has no BikeSync, to turn speed into wheel spin: 10 m/s over 0.34
        /// m is about 29.4 rad/s, or about 1685 degrees per second.
        /// </summary>
        public float wheelRadius = 0.34f;

        /// <summary>
        /// Fallback names, picked by spawn index modulo the array length, so the 14th bot reuses
        /// the first entry.
        /// </summary>
        private static readonly string[] BotNames = {
            "TOMEK K.", "KASIA W.", "MAREK Z.", "BARTEK W.", "MAGDA Z.",
            "KUBA N.",  "MICHAŁ S.", "OLA N.",  "WOJTEK R.", "ADAM P.",
            "ŁUKASZ G.", "PIOTREK M.", "SZYMON L.",
        };

        /// <summary>
        /// Mutable per-rider state. One instance exists per spawned clone, and Update rewrites it
        /// every time that rider is stepped.
        /// </summary>
        private class Npc {
            public Transform tr;
            public string name;
            /// <summary>
            /// Distance along the path in metres. Free bots on a non-loop path wrap it, while total
            /// only ever grows and feeds the snapshots.
            /// </summary>
            public float d;
            public float total;
            /// <summary>
            /// baseV is the free bot's cruising speed in m/s and v is the current speed. lane is
            /// the lateral offset handed to path sampling, and phase seeds that rider's Perlin
            /// noise.
            /// </summary>
            public float baseV, v, lane, phase;
            /// <summary>
            /// Name of the leg animation state last requested; empty until the first step, which
            /// makes the animation speed jump straight to its target.
            /// </summary>
            public string state = "";
            /// <summary>
            /// Only the ghost toggles this. Hidden riders are left out of snapshots and their
            /// GameObject is deactivated.
            /// </summary>
            public bool shown = true;
            public Transform[] wheels;
            public Transform cranks;
            public Animator[] anims;
            public Animation legacy;
            public float legSpeed = 1f;
            public BikeSync sync;
            /// <summary>
            /// Time gathered between updates, so a far rider stepped every third frame still moves
            /// by the whole elapsed time.
            /// </summary>
            public float dtAcc;
            public int kind;            // 0 = bot, 1 = grupa (sim), 2 = duszek
            /// <summary>
            /// Index into group.Bots; meaningful only when kind is 1.
            /// </summary>
            public int gi;
            /// <summary>
            /// Set only for group members and the ghost; snapshots of plain bots use EstPower
            /// instead.
            /// </summary>
            public float powerW;
            // indywidualność członka grupy: kadencja, próg nóg, kołysanie, faza animacji
            public float cadOff, cadFr, thrOff, wobFr, animPhase;
            public float coastIn;       // s do następnego odpoczynku bez pedałowania
            public float coastLeft;     // s do końca odpoczynku
            public float lanePrev;      // pas z poprzedniego kroku
            public float laneVel;       // wygładzone tempo zmiany pasa (m/s)
            public Renderer[] rends;    // renderery sylwetki (ukrywane pod kamerą)
            /// <summary>
            /// Enabled flags recorded when the camera hides the rider, so un-hiding turns back on
            /// only the renderers that were on before.
            /// </summary>
            public bool[] rendOn;
            public bool camHidden;
            public RiderController.PrzechylKlona prz; // przechył w zakręcie + skręt koła
            public AeroPose aero;
        }

        /// <summary>
        /// Read-only view of one shown rider, filled by FillSnapshots for other readers.
        /// </summary>
        public struct RiderSnapshot {
            public string name;
            public float d;
            public float v;
            public float total;
            public float power;
            public float wkg;
            /// <summary>
            /// True for group members and the ghost (kind other than 0).
            /// </summary>
            public bool companion;
            public bool grupa;
        }

        private readonly List<Npc> npcs = new List<Npc>();
        private float rideHeight = 1f;
        /// <summary>
        /// Downloaded suit textures keyed by URL, shared by all bots of this instance.
        /// </summary>
        private readonly Dictionary<string, Texture2D> suitCache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Ride mode shared by every instance; changed only through SetRideMode.
        /// </summary>
        static GarvoRia.Core.RideBots rideMode = GarvoRia.Core.RideBots.Panel;
        /// <summary>
        /// groupN is the group size, clamped to 1..8. clockVer is bumped whenever the ghost clock
        /// must restart.
        /// </summary>
        static int groupN = 3, clockVer;
        static float riderKg = 75f;
        static string ghostName = "DUSZEK";
        static GarvoRia.Core.GhostTrack ghostTrack;
        static float ghostKg;
        /// <summary>
        /// Distance where the ride starts. The group is placed there and the ghost is spawned and
        /// aligned there.
        /// </summary>
        static float rideStartM;
        /// <summary>
        /// Track the ghost was last aligned against; a different reference triggers AlignGhost
        /// again.
        /// </summary>
        GarvoRia.Core.GhostTrack alignedTrack;
        /// <summary>
        /// ghostT0 is the time in the recorded ride at the start point. ghostD0 is the recorded
        /// distance at that time, and it is subtracted so the ghost starts at rideStartM.
        /// </summary>
        double ghostT0, ghostD0;
        bool ghostOk;
        static int modeVer;
        /// <summary>
        /// Versions this instance has already acted on; Update compares them with the static
        /// counters.
        /// </summary>
        int appliedModeVer, appliedClockVer;
        /// <summary>
        /// NaN means no request. Update consumes a value once, widening the group's belt, and
        /// resets it to NaN.
        /// </summary>
        public static double DevBeltRequest = double.NaN;
        /// <summary>
        /// Lateral distance (R) of the last group bot that is mid-crossing, Lat strictly between
        /// 0.2 and 0.8 with R above 1; NaN when none is or no group runs.
        /// </summary>
        public static float DevFrontCross = float.NaN;
        /// <summary>
        /// Adapts PacerGrade to the double-based callback that group.Step expects.
        /// </summary>
        double GradeAt(double d) { return PacerGrade((float)d); }
        RiderController playerRc;
        GarvoRia.Core.GroupRide group;
        BridgeClient teleBridge;
        /// <summary>
        /// teleFresh turns true once any telemetry arrives. telePaused freezes the telemetry clock
        /// while the ride is paused or finished.
        /// </summary>
        bool teleFresh, telePaused;
        bool ghostRun;
        float teleT, teleAt;
        /// <summary>
        /// Telemetry time when the ghost clock started; -1 means the clock counts local frame time
        /// instead.
        /// </summary>
        double ghostTeleBase = -1;
        /// <summary>
        /// Seconds of ghost replay since the player first moved; never decreases while telemetry
        /// drives it.
        /// </summary>
        double ghostT;
        public static int DevChanges = 0;
        /// <summary>
        /// Frame number whose snapshots are in sharedBuf; -1 forces a fill on the first call.
        /// </summary>
        int sharedFrame = -1;
        RiderSnapshot[] sharedBuf;
        int sharedCount;
        RiderController wzorRc;
        /// <summary>
        /// Largest lean in the current one-second diagnostic window, with the steer and tempo of
        /// that same rider.
        /// </summary>
        float diagLean, diagSteer, diagTempo, diagT;
        /// <summary>
        /// Suppression state last applied to the riders' active flags; a mismatch with Suppressed
        /// triggers showing or hiding.
        /// </summary>
        bool shownSuppressed;
        /// <summary>
        /// Power guess from speed alone, as (4.0711503 + 0.214375·v²)·v. At v = 10 m/s this gives
        /// (4.07 + 21.44)·10 ≈ 255 W.
        /// </summary>
        public static float EstPower(float v) { return (4.0711503f + 0.214375f * v * v) * v; }
        public static bool Suppressed { get; private set; }
        /// <summary>
        /// Changes only the flag; each instance shows or hides its riders on its next Update.
        /// </summary>
        public static void SetSuppressed(bool on) {
            if (Suppressed == on) return;
            Suppressed = on;
            Debug.Log("[boty] " + (on ? "schowane (jazda etapowa)" : "wracają"));
        }
        public static GarvoRia.Core.RideBots RideMode { get { return rideMode; } }
        public static string GhostName { get { return ghostName; } }
        /// <summary>
        /// Clamps the group size to 1..8 and replaces a mass of 20 kg or less with 75 kg. Returns
        /// early when the mode, group size and start (within 0.5 m) are all unchanged. Ghost mode
        /// never returns early, so selecting it again always restarts it. For example, Group 3 at
        /// 100 m followed by Group 3 at 100.3 m is ignored.
        /// </summary>
        public static void SetRideMode(GarvoRia.Core.RideBots mode, int n, double kg, float startM = 0f) {
            int gn = Mathf.Clamp(n, 1, 8);
            riderKg = kg > 20d ? (float)kg : 75f;
            float start = startM > 0f ? startM : 0f;
            if (mode == rideMode && (mode != GarvoRia.Core.RideBots.Group || gn == groupN)
                && mode != GarvoRia.Core.RideBots.Ghost && Mathf.Abs(start - rideStartM) < 0.5f) return;
            // Leaving ghost mode drops the track, so a later ghost ride needs a new SetGhost.
            if (mode != GarvoRia.Core.RideBots.Ghost) ghostTrack = null;
            rideMode = mode;
            groupN = gn;
            rideStartM = start;
            // Bumping both counters makes every instance respawn its riders and restart the ghost
            // clock on the next Update.
            modeVer++;
            clockVer++;
            Debug.Log("[boty] tryb jazdy: " + mode + (mode == GarvoRia.Core.RideBots.Group ? $" ({gn})" : ""));
        }
        /// <summary>
        /// A mass of 20 kg or less is stored as 0, which makes snapshots fall back to riderKg. Only
        /// in ghost mode does a new track bump modeVer and respawn.
        /// </summary>
        public static void SetGhost(GarvoRia.Core.GhostTrack track, string name, double kg) {
            ghostTrack = track;
            ghostName = string.IsNullOrEmpty(name) ? "DUSZEK" : name;
            ghostKg = kg > 20d ? (float)kg : 0f;
            if (rideMode == GarvoRia.Core.RideBots.Ghost) modeVer++;
            Debug.Log("[boty] duszek: " + (track != null ? $"{track.Distance / 1000.0:0.0} km w {track.Duration / 60.0:0} min" : "brak"));
        }
        /// <summary>
        /// Returns to Panel mode, keeping the current group size and mass and moving the start to
        /// 0.
        /// </summary>
        public static void ResetRideMode() {
            SetRideMode(GarvoRia.Core.RideBots.Panel, groupN, riderKg, 0f);
        }
        // Wspólny bufor migawek: liczony raz na klatkę.
        public int FillShared(out RiderSnapshot[] buf) {
            // Fills once per frame no matter how many callers. The buffer only grows, to at least
            // 16 entries, and callers must read it before the next frame refills it.
            if (sharedFrame != Time.frameCount) {
                if (sharedBuf == null || sharedBuf.Length < npcs.Count)
                    sharedBuf = new RiderSnapshot[Mathf.Max(16, npcs.Count)];
                sharedCount = FillSnapshots(sharedBuf);
                sharedFrame = Time.frameCount;
            }
            buf = sharedBuf;
            return sharedCount;
        }
        /// <summary>
        /// Copies shown riders in list order and returns how many were written. Returns 0 while
        /// suppressed, and never writes more than buf.Length entries.
        /// </summary>
        public int FillSnapshots(RiderSnapshot[] buf) {
            if (Suppressed) return 0;
            int n = Mathf.Min(buf.Length, npcs.Count);
            int k = 0;
            for (int i = 0; i < n; i++) {
                var npc = npcs[i];
                if (!npc.shown) continue;
                bool companion = npc.kind != 0;
                // Ghost uses its own recorded mass when SetGhost gave one, otherwise the player's
                // mass.
                float kg = npc.kind == 2 && ghostKg > 0f ? ghostKg : riderKg;
                // Companions report modelled or recorded power and W/kg. Plain bots report
                // EstPower and 0 W/kg.
                buf[k++] = new RiderSnapshot {
                    name = npc.name, d = npc.d, v = npc.v, total = npc.total,
                    power = companion ? npc.powerW : EstPower(npc.v),
                    wkg = companion && kg > 0f ? npc.powerW / kg : 0f,
                    companion = companion, grupa = npc.kind == 1,
                };
            }
            return k;
        }
        /// <summary>
        /// Slope from the height difference 10 m ahead and 10 m behind over 20 m. Heights 5.0 and
        /// 4.6 give 0.02. Below d = 10 the rear sample is held at 0 while the divisor stays 20.
        /// </summary>
        float PacerGrade(float d) {
            if (path == null || path.TotalLength <= 1f) return 0f;
            float dy = path.SamplePos(d + 10f).y - path.SamplePos(Mathf.Max(0f, d - 10f)).y;
            return dy / 20f;
        }
        /// <summary>
        /// Coroutine that swaps this bot's clothing materials for copies textured from the URL. An
        /// empty URL, a destroyed object or a failed request leaves the template's look unchanged.
        /// </summary>
        IEnumerator ApplySuit(GameObject go, string url) {
            if (string.IsNullOrEmpty(url)) yield break;  // bez adresu: domyślny strój
            if (go == null) yield break;
            Texture2D tex;
            // Downloads again when the URL is missing or its cached texture has been destroyed.
            if (!suitCache.TryGetValue(url, out tex) || tex == null) {
                using (UnityWebRequest req = UnityWebRequestTexture.GetTexture(url)) {
                    // Request timeout in seconds; a timeout ends the coroutine through the failure
                    // check below.
                    req.timeout = 20;
                    yield return req.SendWebRequest();
                    if (req.result != UnityWebRequest.Result.Success) yield break;  // brak sieci → domyślny strój
                    tex = DownloadHandlerTexture.GetContent(req);
                    // Repeat wrapping lets the suit texture tile on the clothing UVs.
                    tex.wrapMode = TextureWrapMode.Repeat;
                    suitCache[url] = tex;  // pobrane i zdekodowane RAZ na URL
                }
            }
            if (go == null) yield break;  // zniszczony w trakcie pobierania
            // Includes inactive children so hidden parts also get the suit.
            var rends = go.GetComponentsInChildren<Renderer>(true);
            foreach (var r in rends) {
                // Builds a new array and assigns it only if a clothing slot changed; other slots
                // keep their shared materials.
                var mats = r.sharedMaterials;
                bool any = false;
                Material[] nm = new Material[mats.Length];
                for (int i = 0; i < mats.Length; i++) {
                    nm[i] = mats[i];
                    if (mats[i] != null && mats[i].name.Contains("M_Clothes")) {
                        nm[i] = new Material(mats[i]);            // instancja na TEGO bota → nie rusza playera ani innych
                        nm[i].name = mats[i].name + " (bot)";
                        // PlecModelu.JestKobieta picks, per model, between the raw texture and the
                        // one returned by PlecModelu.StrojKobiety.
                        nm[i].mainTexture = PlecModelu.JestKobieta(go)
                            ? PlecModelu.StrojKobiety(tex) : tex;
                        any = true;
                    }
                }
                if (any) r.sharedMaterials = nm;
            }
        }
        /// <summary>
        /// Subscribes before spawning so a config change during play can still respawn panel bots.
        /// </summary>
        void Start() {
            RideConfig.Changed += OnRideConfigChanged;
            if (!spawned) SpawnAll();
        }
        void OnDestroy() { RideConfig.Changed -= OnRideConfigChanged; }
        /// <summary>
        /// Resets the static paceline flags so the player is not left offset after this component
        /// stops.
        /// </summary>
        void OnDisable() {
            if (teleBridge != null) {
                teleBridge.OnTelemetry -= OnTele;
                teleBridge = null;
            }
            RiderController.InPaceline = false;
            RiderController.PacelineOffset = 0f;
        }
        /// <summary>
        /// Acts only in Panel mode and only if the current spawn had no panel list, so a list
        /// arriving later respawns the bots once.
        /// </summary>
        void OnRideConfigChanged() {
            if (rideMode != GarvoRia.Core.RideBots.Panel) return;
            var bots = RideConfig.Bots;
            if (bots != null && bots.Length > 0 && !spawnedPanel) Respawn();   // panel przyszedł po starcie → odrodź boty
        }
        // Usuwa wszystkie boty i rodzi je ponownie.
        public void Respawn() {
            foreach (var n in npcs) if (n.tr != null) Destroy(n.tr.gameObject);
            npcs.Clear();
            spawned = false;
            SpawnAll();
        }
        /// <summary>
        /// spawned stops Start from spawning twice. spawnedPanel records whether the current bots
        /// came from the panel list.
        /// </summary>
        bool spawned, spawnedPanel;
        /// <summary>
        /// Horizontal radius, compared squared (1.96), inside which a companion behind the player
        /// is hidden.
        /// </summary>
        const float CamHideR = 1.4f;      // bliżej kamery sylwetki nie rysujemy
        const float GhostSide = 0.9f;     // boczne przesunięcie duszka względem pasa
        /// <summary>
        /// Off mode and ghost mode without a track mark spawning done and create no riders. The
        /// other early returns leave spawned false. Free bots appear only with a panel list or in
        /// dev mode outside film mode.
        /// </summary>
        void SpawnAll() {
            var bots = RideConfig.Bots;
            bool panel = bots != null && bots.Length > 0;
            group = null;
            if (rideMode == GarvoRia.Core.RideBots.Off) { spawned = true; return; }
            bool sim = rideMode == GarvoRia.Core.RideBots.Group;
            bool ghost = rideMode == GarvoRia.Core.RideBots.Ghost;
            if (ghost && ghostTrack == null) { spawned = true; return; }
            if (!sim && !ghost && !(GarvoRiaDev.IsDev && !BridgeClient.FilmMode) && !panel) return;
            if (path == null || template == null) return;
            // The path must be built before TotalLength is read; a zero length aborts before
            // anything is created.
            path.Build(); if (path.TotalLength <= 0f) return;
            spawned = true;
            spawnedPanel = panel && !sim && !ghost;
            var pc0 = template.GetComponent<RiderController>();
            if (pc0 != null) rideHeight = pc0.rideHeight;
            // The group is seeded from the tick count, so each spawn gets a different formation,
            // then placed at the ride start.
            if (sim) { group = new GarvoRia.Core.GroupRide(groupN, System.Environment.TickCount); group.Place(rideStartM); }
            // Fixed seed, so distances, speeds, lanes and phases repeat on every respawn in the
            // same mode.
            var rng = new System.Random(1313);
            // Rider count: group size, one ghost, the panel list length, or count for dev bots.
            int total = sim ? group.Bots.Length : (ghost ? 1 : (panel ? bots.Length : count));
            for (int i = 0; i < total; i++) {
                var go = Instantiate(template);
                PlecModelu.Ustaw(go, false);
                go.name = "NpcRider_" + i;
                go.transform.SetParent(transform, false);
                var npc = new Npc { tr = go.transform,
                    name = sim ? "GRUPA " + (i + 1) : (ghost ? ghostName
                         : (panel && !string.IsNullOrEmpty(bots[i].name) ? bots[i].name : BotNames[i % BotNames.Length])) };
                // Group members keep the setting applied above. The ghost follows the player's
                // model, and other bots depend on RideConfig.KobietaModel and the name.
                if (!sim) PlecModelu.Ustaw(go, ghost ? PlecModelu.KobietaGracza
                                              : (RideConfig.KobietaModel && PlecModelu.ImieKobiety(npc.name)));
                // Koła i korby bot obraca sam: zdejmij komponent sklonowany z playera
                var wc0 = go.GetComponent<WheelsAndCranks>();
                // Takes the wheel and crank transforms before destroying the component, so Update
                // can spin them itself.
                if (wc0 != null) { npc.wheels = wc0.wheels; npc.cranks = wc0.cranks; Destroy(wc0); }
                // animacją nóg bota steruje ta klasa
                var ca0 = go.GetComponent<CyclistAnimator>();
                if (ca0 != null) { npc.anims = ca0.animators; npc.legacy = ca0.legacyBike; Destroy(ca0); }
                if (npc.anims != null) foreach (var a in npc.anims) if (a != null) a.cullingMode = AnimatorCullingMode.CullCompletely;  // animator bota stoi, gdy poza kamerą
                var rc0 = go.GetComponent<RiderController>();
                // Removes the cloned player controller so the clone does not act as the player.
                if (rc0 != null) Destroy(rc0);
                npc.sync = go.GetComponent<BikeSync>();
                npc.aero = go.GetComponent<AeroPose>();
                // Renderers are gathered only for companions, because only they are hidden near
                // the camera.
                if (sim || ghost) npc.rends = go.GetComponentsInChildren<Renderer>(true);
                // Detaches the cloned sync from any rider; Update later feeds it this NPC's speed
                // and steer.
                if (npc.sync != null) { npc.sync.rider = null; npc.sync.overrideSpeed = 0f; }
                // Random start along the path; group and ghost riders overwrite it below.
                npc.d = (float)rng.NextDouble() * path.TotalLength;
                // Panel speeds are clamped to 10..60 km/h, so 75 becomes 16.67 m/s. Random speed
                // with a draw of 0.5 gives 33.5 km/h, or 9.31 m/s.
                npc.baseV = sim || ghost ? 0f : (panel ? Mathf.Clamp(bots[i].kmh, 10f, 60f)/3.6f : (minKmh + (float)rng.NextDouble()*(maxKmh-minKmh))/3.6f);
                npc.v = npc.baseV;
                if (panel && !sim && !ghost) StartCoroutine(ApplySuit(go, bots[i].suit_url));  // strój tylko dla botów z panelu
                // Lane between 1 and 2; free bots later use it as an offset around a profile lane.
                npc.lane = 1.0f + (float)rng.NextDouble()*1f;
                npc.phase = (float)rng.NextDouble()*100f;
                if (sim) {
                    var b = group.Bots[i];
                    npc.kind = 1; npc.gi = i;
                    // Shifts the line lane toward the road axis by 0.85 per unit of Lat: with lane
                    // 1.6 and Lat 1 the rider sits at 0.75.
                    npc.d = (float)b.D; npc.lane = LineLane(npc.d) + TowardAxis(LineLane(npc.d)) * (float)(0.85 * b.Lat);
                    // Per-member spread: cadence offset -10..8 rpm with noise rate 0.03..0.07, leg
                    // threshold offset ±2.5 km/h, and wobble rate 0.008..0.016 per metre.
                    npc.cadOff = -10f + 18f * (float)rng.NextDouble(); npc.cadFr = 0.03f + 0.04f * (float)rng.NextDouble();
                    npc.thrOff = -2.5f + 5f * (float)rng.NextDouble(); npc.wobFr = 0.008f + 0.008f * (float)rng.NextDouble();
                    npc.animPhase = (float)rng.NextDouble();
                    npc.coastIn = 6f + 40f * (float)rng.NextDouble();   // pierwszy "odpoczynek" za 6..46 s
                    var gc = GarageController.Current;
                    if (gc != null) gc.ApplyRemoteLook(go, gc.BotLook(i));
                } else if (ghost) {
                    npc.kind = 2;
                    npc.d = rideStartM;   // duszek rodzi się w miejscu startu jazdy
                    // Ghost starts GhostSide metres from the line lane, toward the axis.
                    npc.lane = LineLane(rideStartM) + TowardAxis(LineLane(rideStartM)) * GhostSide;
                }
                npcs.Add(npc);
            }
            // First free bot is placed 120 m along the path, whatever its random draw was.
            if (npcs.Count > 0 && !sim && !ghost) npcs[0].d = 120f;
        }
        // Pas jazdy w danym miejscu: z profilu pasa, jeśli trasa go ma.
        float LineLane(float d) {
            float playerLane = playerRc != null ? playerRc.laneBase : 1.6f;
            if (!laneProfChecked && path != null) {
                laneProf = path.GetComponent<LaneProfile>();
                laneProfChecked = true;
            }
            return laneProf != null ? laneProf.Lane(d, playerLane) : playerLane;
        }
        // Kierunek przesunięcia od pasa ku osi drogi.
        static float TowardAxis(float lane) { return lane >= 0f ? -1f : 1f; }
        LaneProfile laneProf;
        bool laneProfChecked;
        // Od czasu do czasu członek grupy przestaje pedałować na kilka sekund.
        static void TickCoast(Npc npc, float step, double lat) {
            if (npc.v < 3f) { npc.coastLeft = 0f; return; }
            if (npc.coastLeft > 0f) { npc.coastLeft -= step; return; }
            npc.coastIn -= step * (lat > 0.5 ? 1.8f : 1f);
            if (npc.coastIn > 0f) return;
            npc.coastLeft = UnityEngine.Random.Range(0.8f, 2.4f);
            npc.coastIn = UnityEngine.Random.Range(18f, 55f);
        }
        // Pas duszka: blisko gracza trzyma się jego pasa, dalej przechodzi na pas trasy.
        float CompanionLane(float d, float offset, float playerD, float playerLane) {
            float playerLane_ = playerRc != null ? playerRc.laneBase : 1.6f;
            if (!laneProfChecked && path != null) {
                laneProf = path.GetComponent<LaneProfile>();
                laneProfChecked = true;
            }
            if (laneProf != null) playerLane_ = laneProf.Lane(d, playerLane_);
            float playerPos = playerLane + offset;
            float trackPos = playerLane_ + offset;
            float tB = Mathf.InverseLerp(3f, 8f, Mathf.Abs(d - playerD));
            return Mathf.Lerp(playerPos, trackPos, tB * tB * (3f - 2f * tB));
        }
        // Telemetria przez zdarzenie zamiast odpytywania.
        void HookTelemetry() {
            var b = playerRc != null ? playerRc.bridge : null;
            if (b == teleBridge) return;
            if (teleBridge != null) teleBridge.OnTelemetry -= OnTele;
            teleBridge = b;
            if (teleBridge != null) teleBridge.OnTelemetry += OnTele;
        }
        /// <summary>
        /// Stores the ride time and the local time it arrived, so TickGhostClock can extrapolate
        /// between messages.
        /// </summary>
        void OnTele(BridgeMsg m) {
            if (m == null) return;
            teleT = m.t;
            teleAt = Time.time;
            telePaused = m.paused || m.finished;   // pauza / koniec jazdy: zegar duszka stoi
            teleFresh = true;
        }
        /// <summary>
        /// The clock starts only once the player moves faster than 0.3 m/s unpaused. If telemetry
        /// has arrived and dev driving is off, the ghost follows telemetry time from that moment;
        /// otherwise it follows local time while the player moves.
        /// </summary>
        void TickGhostClock(float dt) {
            bool moving = playerRc != null && playerRc.SmoothSpeed > 0.3f && !playerRc.Paused;
            if (!ghostRun) {
                if (!moving) return;   // zegar startuje dopiero, gdy gracz ruszy
                ghostRun = true; ghostT = 0;
                ghostTeleBase = (teleFresh && playerRc != null && !playerRc.DevDrive) ? teleT : -1;  // z telemetrią duszek idzie zegarem jazdy
            }
            if (ghostTeleBase >= 0 && teleFresh) {
                // Czas z telemetrii plus ekstrapolacja do 0.3 s; zegar się nie cofa.
                double t = telePaused ? teleT : teleT + Mathf.Min(0.3f, Time.time - teleAt);
                // With teleT 100, base 40 and 0.5 s since the message, extrapolation is capped at
                // 0.3, giving 60.3 s, taken only if above the current ghostT.
                double b = t - ghostTeleBase;
                if (b > ghostT) ghostT = b;
            }
            else if (moving) ghostT += dt;
        }
        // Start duszka liczony raz na nowy ślad.
        void AlignGhost(GarvoRia.Core.GhostTrack g) {
            alignedTrack = g;
            float total = path != null ? path.TotalLength : 0f, lead = (path != null && total > 0f) ? path.LeadIn : 0f;
            var robotM = total > lead ? total - lead : 0f;
            ghostOk = g.Align(rideStartM, robotM, lead, out ghostT0);
            ghostD0 = ghostOk ? g.DistanceAt(ghostT0) : 0;
            // Logs only for a start away from zero or a recording that began away from zero.
            if (rideStartM > 0f || g.StartM > 1.0)
                Debug.Log(ghostOk
                    ? $"[boty] duszek od {rideStartM:F0} m: tamta jazda (start {g.StartM:F0} m) była tu po {ghostT0:F0} s"
                    : $"[boty] duszek: tamta jazda (start {g.StartM:F0} m, {g.Distance/1000.0:0.0} km) nie dojechała do {rideStartM:F0} m — bez duszka");
        }
        /// <summary>
        /// Version checks run first, so respawns and clock resets take effect before any rider
        /// moves this frame.
        /// </summary>
        void Update() {
            // Clears everything the ghost clock and alignment depend on, so the next tick starts
            // fresh.
            if (appliedClockVer != clockVer) { appliedClockVer = clockVer; ghostRun = false; ghostT = 0; ghostTeleBase = -1; teleFresh = false; alignedTrack = null; }
            // New clones spawn active. While suppressed, resetting shownSuppressed makes the next
            // block hide them.
            if (appliedModeVer != modeVer) { appliedModeVer = modeVer; Respawn(); if (Suppressed) shownSuppressed = false; }   // zmiana trybu w toku: boty rodzą się od nowa
            if (Suppressed != shownSuppressed) {   // jazda etapowa: boty się chowają
                shownSuppressed = Suppressed;
                foreach (var n in npcs) if (n.tr != null) n.tr.gameObject.SetActive(!Suppressed);
            }
            // While suppressed nothing moves, and the player leaves the paceline.
            if (Suppressed) {
                if (RiderController.InPaceline) { RiderController.InPaceline = false; RiderController.PacelineOffset = 0f; }
                return;
            }
            var dt = Time.deltaTime;
            // Zero delta time (a paused game) skips all movement.
            if (dt <= 0f || path == null) return;
            float now = Time.time;
            // The template is the player's object, so its controller gives the player's distance,
            // speed and lane.
            if (playerRc == null && template != null) playerRc = template.GetComponent<RiderController>();
            float playerD = playerRc != null ? playerRc.VisualDistance : 0f;
            float playerV = playerRc != null ? playerRc.SmoothSpeed : 0f;
            float playerLane = playerRc != null ? playerRc.LaneNow : 1.6f;
            if (rideMode == GarvoRia.Core.RideBots.Ghost) { HookTelemetry(); TickGhostClock(dt); }
            if (group != null) {
                // Consumes a dev belt request once: the belt widens by the request plus 0.09 over
                // the current line slots.
                if (!double.IsNaN(DevBeltRequest)) { group.SetBelt(group.LineSlots + 0.09 + DevBeltRequest, playerD); DevBeltRequest = double.NaN; }
                // Advances the group model using the player's distance, speed, mass and the path
                // grade.
                group.Step(dt, playerD, playerV, riderKg, GradeAt);
                if (group.Changes != DevChanges) { DevChanges = group.Changes; Debug.Log($"[grupa] zmiana na czele #{DevChanges} (gracz {(group.PlayerLat > 0.5 ? "w lewej" : "w prawej")} linii)"); }
                DevFrontCross = float.NaN;
                foreach (var fb in group.Bots) if (fb.Lat > 0.2 && fb.Lat < 0.8 && fb.R > 1.0) DevFrontCross = (float)fb.R;
                // Gracz jedzie w grupie: przesunięcie jego pasa zgodnie z pozycją w szyku.
                {
                    float playerLane2 = LineLane(playerD);
                    RiderController.InPaceline = true;
                    // Offsets the player's lane by their own group Lat, with the same 0.85 scale
                    // as the bots.
                    RiderController.PacelineOffset = TowardAxis(playerLane2) * (float)(0.85 * group.PlayerLat); // ku osi
                }
            } else {
                if (RiderController.InPaceline) { RiderController.InPaceline = false; RiderController.PacelineOffset = 0f; }
                DevFrontCross = float.NaN;
                DevChanges = 0;
            }
            // Riders farther than 150 m from the player's object are updated less often.
            var origin = template != null ? template.transform.position : Vector3.zero;
            var cam = Camera.main;
            var camTr = cam != null ? cam.transform : null;
            int fr = Time.frameCount;
            // Keeps the strongest lean seen each second and logs it with the player's lean, then
            // clears the window.
            if (AeroPose.DiagRuchu && npcs.Count > 0) {   // diagnostyka ruchu: raz na sekundę log przechyłu i skrętu
                diagT += dt;
                if (diagT >= 1f) {
                    if (wzorRc == null && template != null) wzorRc = template.GetComponent<RiderController>();
                    var ic = System.Globalization.CultureInfo.InvariantCulture;
                    Debug.Log("[ruch] boty " + npcs.Count + ": przechyl max " + diagLean.ToString("F1", ic) + " st, skret kola " + diagSteer.ToString("F1", ic) + " st, tempo skretu " + diagTempo.ToString("F1", ic) + " st/s | gracz przechyl " + (wzorRc != null ? wzorRc.Lean.ToString("F1", ic) : "?") + " st");
                    diagT = 0f; diagLean = 0f; diagSteer = 0f; diagTempo = 0f;
                }
            }
            for (int i = 0; i < npcs.Count; i++) {
                var npc = npcs[i];
                npc.dtAcc += dt;
                // 22500 is 150 squared. Far riders update only when (frame + index) is divisible
                // by 3, which staggers them across frames.
                if ((npc.tr.position - origin).sqrMagnitude > 22500f && (fr + i) % 3 != 0) continue;
                // Daleki bot: aktualizacja co 3. klatkę z zebranym czasem
                float step = npc.dtAcc;
                npc.dtAcc = 0f;
                float nd, nLane;
                if (npc.kind == 1 && group != null) {
                    // członek grupy: pozycja z modelu grupy
                    var b = group.Bots[npc.gi];
                    float nd2 = (float)b.D;
                    // Total grows only forward, so distance lost to wrap-around or model
                    // corrections is never subtracted.
                    npc.total += Mathf.Max(0f, nd2 - npc.d); npc.d = nd2;
                    npc.v = (float)b.V; npc.powerW = (float)b.PowerW;
                    // On a non-loop path the lane lookup uses a wrapped distance, since the group
                    // model may run past the end.
                    float pd = (!path.loop && path.TotalLength > 1f && npc.d > path.TotalLength)
                        ? Mathf.Repeat(npc.d, path.TotalLength) : npc.d;
                    float laneNow = LineLane(pd);
                    // Perlin wobble adds up to ±0.16 m of sideways drift, varying with distance
                    // ridden.
                    npc.lane = laneNow + TowardAxis(laneNow) * (float)(0.85 * b.Lat) + (Mathf.PerlinNoise(npc.phase * 3.1f, npc.total * npc.wobFr) - 0.5f) * 0.32f;
                    nLane = npc.lane; nd = npc.d;
                } else if (npc.kind == 2) {
                    // duszek: odtworzenie poprzedniej jazdy
                    var g = ghostTrack;
                    if (g != null) {
                        if (g != alignedTrack) AlignGhost(g);            // nowy ślad: wyrównanie raz, nie co klatkę
                        double gt = ghostT0 + ghostT;
                        // Ghost distance is the recorded distance gained since alignment, added to
                        // the ride start.
                        float nd2 = rideStartM + (float)(g.DistanceAt(gt) - ghostD0);
                        npc.total += Mathf.Max(0f, nd2 - npc.d); npc.d = nd2;
                        npc.v = (float)g.SpeedAt(gt);
                        // Moc z zapisu, a bez niej szacunek z prędkości
                        double ghosw = g.PowerAt(gt);
                        npc.powerW = ghosw >= 0 ? (float)ghosw : EstPower(npc.v);
                        // Shown only while aligned and no more than 3 s past the recording's end.
                        bool show = ghostOk && gt <= g.Duration + 3.0;   // przed/po swojej jeździe: schowany
                        if (show != npc.shown) { npc.shown = show; npc.tr.gameObject.SetActive(show); }
                    }
                    // Eases toward the target lane with a 0.5 s time constant: a 16 ms step covers
                    // about 3.2% of the gap.
                    float goal = CompanionLane(npc.d, TowardAxis(LineLane(npc.d)) * GhostSide, playerD, playerLane);
                    npc.lane += (goal - npc.lane) * (1f - Mathf.Exp(-step / 0.5f));
                    nLane = npc.lane; nd = npc.d;
                } else {
                    // Noise in -0.5..0.5 scales speed by up to ±9% around baseV.
                    float drift = Mathf.PerlinNoise(npc.phase, now * 0.07f) - 0.5f;
                    npc.v = npc.baseV * (1f + drift * 0.18f);
                    npc.d += npc.v * step; npc.total += npc.v * step;
                    if (!path.loop && path.TotalLength > 1f)
                        npc.d = Mathf.Repeat(npc.d, path.TotalLength);
                    if (!laneProfChecked && path != null) { laneProf = path.GetComponent<LaneProfile>(); laneProfChecked = true; }
                    // With a profile, the bot keeps its own offset from 1.5 around the profile
                    // lane. Noise then adds up to ±0.35 m, varying with distance.
                    nLane = (laneProf != null ? laneProf.Lane(npc.d, npc.lane) + (npc.lane - 1.5f) : npc.lane) + (Mathf.PerlinNoise(npc.phase * 3.1f, npc.d * 0.006f) - 0.5f) * 0.7f;
                    nd = npc.d;
                }
                // Companion distances past the end of a non-loop path are wrapped before sampling.
                if (npc.kind != 0 && !path.loop && path.TotalLength > 1f && nd > path.TotalLength) nd = Mathf.Repeat(nd, path.TotalLength);
                // Samples the path at the rider's distance and lane, with a lookahead of v·wyprz
                // clamped to 0..8. When that fails, the plain sample is offset to the right by the
                // lane.
                bool tor = path.SampleTor(nd, nLane, false, Mathf.Clamp(npc.v * TorOpcje.V("wyprz", 0.18f), 0f, 8f), out Vector3 pos, out Quaternion rot, out float pitch, out float rlen, out float curv);
                if (!tor) {
                    path.Sample(nd, out pos, out rot);
                    pos = pos + rot * Vector3.right * nLane;
                }
                npc.tr.position = pos + Vector3.up * rideHeight;
                // Zmiana pasa skręca rower (wygładzone tempo zmiany pasa)
                if (npc.kind != 0 && step > 1e-4f) {
                    // Smooths the lane change rate with a 0.25 s time constant and turns it into a
                    // yaw. At 0.5 m/s sideways and 10 m/s the yaw is about 2.9°, clamped to ±6°.
                    npc.laneVel += (((nLane - npc.lanePrev) / step) - npc.laneVel) * (1f - Mathf.Exp(-step / 0.25f));
                    npc.lanePrev = nLane;
                    float steerCrank = Mathf.Clamp(Mathf.Atan2(npc.laneVel, Mathf.Max(1f, npc.v)) * Mathf.Rad2Deg, -6f, 6f);
                    rot = rot * Quaternion.Euler(0f, steerCrank, 0f);
                }
                // When off, companions get no lean and zero steer, and aero gets no turn or lean
                // input.
                bool pe = ZawodnikV2.Wl("inni", true);
                if (pe) {
                    if (wzorRc == null && template != null) wzorRc = template.GetComponent<RiderController>();
                    // The path-sample branch feeds pitch, rlen and lateral acceleration v·curv;
                    // the fallback steps from the path and the player's controller.
                    if (tor) npc.prz.KrokTor(pitch, rlen, npc.v * curv, step);
                    else npc.prz.Krok(path, nd, npc.v, step, wzorRc);
                    rot = rot * Quaternion.Euler(0f, 0f, npc.prz.lean);
                }
                if (npc.sync != null) npc.sync.overrideSteer = pe && ZawodnikV2.Wl("steerInni", true) ? npc.prz.steer : 0f;
                if (AeroPose.DiagRuchu && Mathf.Abs(npc.prz.lean) > Mathf.Abs(diagLean)) { diagLean = npc.prz.lean; diagSteer = npc.prz.steer; diagTempo = npc.prz.tempo; }
                // Rotation eases faster on the SampleTor pose (rate 20) than on the fallback pose
                // (rate 6).
                npc.tr.rotation = Quaternion.Slerp(npc.tr.rotation, rot, 1f - Mathf.Exp(-(tor ? 20f : 6f) * step));
                // Towarzysz tuż pod kamerą chowa sylwetkę, żeby nie zasłaniał widoku.
                if (npc.kind != 0 && npc.rends != null) {
                    bool hide = false;
                    // Hides only riders more than 0.5 m behind the player whose horizontal
                    // distance to the camera is inside CamHideR.
                    if (camTr != null && npc.d < playerD - 0.5f) { // tylko bot za graczem
                        var dd = camTr.position - npc.tr.position; dd.y = 0f;
                        hide = dd.sqrMagnitude < CamHideR * CamHideR;
                    }
                    // Renderers change only when the hidden state flips, not on every frame.
                    if (hide != npc.camHidden) {
                        npc.camHidden = hide;
                        if (hide) {
                            if (npc.rendOn == null || npc.rendOn.Length != npc.rends.Length)
                                npc.rendOn = new bool[npc.rends.Length];
                            for (int ri = 0; ri < npc.rends.Length; ri++) {
                                var r = npc.rends[ri];
                                npc.rendOn[ri] = r != null && r.enabled;
                                if (r != null) r.enabled = false;
                            }
                        } else if (npc.rendOn != null) {
                            for (int ri = 0; ri < npc.rends.Length && ri < npc.rendOn.Length; ri++)
                                if (npc.rends[ri] != null && npc.rendOn[ri]) npc.rends[ri].enabled = true;
                        }
                    }
                }
                // Poza aero: wysiłek, zakręt przed botem i przechył
                float kmh = npc.v * 3.6f;
                if (npc.aero != null) {
                    // Effort maps 90..300 W (companions) or 20..42 km/h (bots) to 0..1, so 195 W
                    // gives 0.5.
                    npc.aero.wysilekZewn = npc.kind != 0 ? Mathf.InverseLerp(90f, 300f, npc.powerW) : Mathf.InverseLerp(20f, 42f, kmh);
                    bool camNear = pe && (npc.tr.position - origin).sqrMagnitude < 60f * 60f;
                    // Turn lookahead of 1.6 s of travel, clamped to 8..30 m, computed only within
                    // 60 m.
                    npc.aero.zakretZewn = camNear ? RiderController.HeadingAheadDeg(path, nd, Mathf.Clamp(npc.v * 1.6f, 8f, 30f)) : 0f;
                    npc.aero.leanZewn = pe ? npc.prz.lean : 0f;
                }
                // Pedałowanie: kadencja z prędkości, animacja nóg i kół co krok
                string wanted;
                float targetCad;
                if (npc.kind == 1 && group != null) {
                    // kadencja z indywidualnym przesunięciem i wolnym szumem — grupa nie kręci synchronicznie
                    targetCad = Mathf.Clamp(kmh * 2.45f + npc.cadOff + (Mathf.PerlinNoise(npc.phase * 7.3f, now * npc.cadFr) - 0.5f) * 10f, 55f, 108f);
                    TickCoast(npc, step, group.Bots[npc.gi].Lat);
                    // While coasting, the current pedal state is kept, or Easy otherwise. The
                    // Medium choice receives whether legs are already Medium and a per-member
                    // threshold near 36 km/h.
                    wanted = npc.coastLeft > 0f
                        ? (CyclistAnimator.IsPedal(npc.state) ? npc.state : "Easy")
                        : (RemoteMotion.LegsMedium(npc.state == "Medium", kmh, 36d + npc.thrOff) ? "Medium" : "Easy");
                } else {
                    // kadencja liczona z prędkości
                    targetCad = Mathf.Clamp(kmh * 2.45f, 62f, 100f);
                    bool medium = RemoteMotion.LegsMedium(npc.state == "Medium", kmh, 36d);
                    wanted = medium ? "Medium" : "Easy";
                }
                bool coastSpin = npc.kind == 1 && npc.coastLeft > 0f;
                // Leg speed is zero for stopped companions and during a coast.
                float targetSpeed = npc.kind != 0 && npc.v < 0.2f ? 0f
                    : (coastSpin ? 0f   // odpoczynek: nogi nie kręcą
                    : CyclistAnimator.AnimSpeedFor(wanted, wanted == "Idle" ? 45f : targetCad, 0.5f, 2.6f));
                // Switching between two pedal states jumps straight to the new speed rather than
                // ramping.
                bool sameCadence = npc.state != wanted && CyclistAnimator.IsPedal(npc.state) && CyclistAnimator.IsPedal(wanted);
                // Otherwise the speed ramps at 4 per second, or 1.5 while coasting; a rider's
                // first step sets it directly.
                npc.legSpeed = sameCadence || npc.state.Length == 0 ? targetSpeed
                    : Mathf.MoveTowards(npc.legSpeed, targetSpeed, (coastSpin ? 1.5f : 4f) * step);
                float sp = npc.legSpeed;
                if (npc.anims != null)
                    foreach (var a in npc.anims) {
                        if (a == null) continue;
                        a.speed = sp;
                        if (npc.state != wanted) {
                            if (npc.state.Length == 0 && npc.kind == 1) a.Play(wanted, 0, npc.animPhase);  // losowa faza od pierwszej klatki
                            else CyclistAnimator.CrossFadeLegs(a, npc.state, wanted, 0.4f);
                        }
                    }
                // Stored after the animators, so the transition check above compares against last
                // frame's state.
                npc.state = wanted;
                // Z BikeSync koła i korby kręci on sam; bez niego obracamy je tutaj.
                if (npc.sync != null) npc.sync.overrideSpeed = npc.v;
                else {
                    if (npc.legacy != null)
                    {
                        // Legacy animation plays at the same leg speed and restarts its default
                        // clip if it stopped.
                        foreach (AnimationState s in npc.legacy) s.speed = sp;
                        if (!npc.legacy.isPlaying && npc.legacy.clip != null)
                            npc.legacy.Play(npc.legacy.clip.name);
                    }
                    if (npc.wheels != null) {
                        // Wheel turn for this step: at 10 m/s and a 16 ms step, about 27° with the
                        // default radius.
                        float degDelta = npc.v / Mathf.Max(0.01f, wheelRadius) * Mathf.Rad2Deg * step;
                        foreach (var w in npc.wheels) if (w != null) w.Rotate(degDelta, 0, 0, Space.Self);
                    }
                    // Cranks turn cadence/60 revolutions per second: 90 rpm is 540° per second.
                    if (npc.cranks != null) npc.cranks.Rotate((targetCad / 60f) * 360f * step, 0, 0, Space.Self);
                }
            }
        }
    }
}
