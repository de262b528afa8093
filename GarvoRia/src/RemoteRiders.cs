/*
 * Shows every other rider reported by the bridge's world messages as a moving clone of the
 * template on the shared track. HandleWorld spawns clones up to maxRiders, refreshes their packet
 * data and despawns riders missing from the message, while HandleRaw stores outfits by id from
 * separate looks messages. Every frame, Update sorts riders by how far ahead of the player they
 * are, advances each motion model, picks a sideways offset through Decide and FreeSpot, then
 * places, tilts and animates the clone. Riders earlier in that order decide first and join the
 * placed list that later riders must keep clear of. If no world message arrives for over five
 * seconds, all clones are removed.
 */
using System;
using System.Collections.Generic;
using GarvoRia.Core;
using GarvoRia.Events;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Wszyscy zwykli zawodnicy na wirtualnym torze - spawn, pojazd,
    /// ruch. Każdy jedzie po TEJ SAMEJ trasie co gracz, z dystansu
    /// z serwera.
    /// </summary>
    public class RemoteRiders : MonoBehaviour
    {
        /// <summary>
        /// Track that every rider is placed on; while it is null, HandleWorld drops messages and
        /// Update skips movement.
        /// </summary>
        public RoadPath path;
        /// <summary>
        /// Cloned once per rider; in Start its RiderController also supplies ride height, base lane
        /// and the reference rider self.
        /// </summary>
        public GameObject template;
        public BridgeClient bridge;

        /// <summary>
        /// Once this many riders exist, new ids in a message are skipped (not queued) until a
        /// despawn frees room; existing riders keep updating.
        /// </summary>
        public int maxRiders = 24;
        /// <summary>
        /// Converts forward speed into wheel spin in Update.
        /// </summary>
        public float wheelRadius = 0.34f;

        /// <summary>
        /// Per-rider slot offsets span ±0.5 m around the base lane (see SetSlot).
        /// </summary>
        private const float SlotHalf = 0.5f;
        /// <summary>
        /// Random wander of ±0.3 m around the slot when a rider drifts on its own.
        /// </summary>
        private const float WanderHalf = 0.3f;
        /// <summary>
        /// Default sideways limits of ±0.8 m from the base lane; the wide modes in Decide replace
        /// them.
        /// </summary>
        private const float LaneHalf = 0.8f;
        /// <summary>
        /// Required side gap when two riders are within ShoulderWin along the track; NeedGap
        /// shrinks it linearly to zero at AlongWin.
        /// </summary>
        private const float SideGap = 0.75f;
        private const float ShoulderWin = 0.6f;
        private const float AlongWin = 2f;
        /// <summary>
        /// Tolerance for lateral speeds and goal changes; smaller differences are treated as no
        /// movement.
        /// </summary>
        private const float MissTol = 0.05f;
        /// <summary>
        /// Overlap deeper than this at the current goal counts as jammed and shortens the reaction
        /// wait.
        /// </summary>
        private const float HardMiss = 0.3f;
        /// <summary>
        /// Seconds that NeedAhead projects the along-track gap forward.
        /// </summary>
        private const float LookSec = 3f;
        private const float UrgentSec = 3f;
        /// <summary>
        /// Assumed sideways speed in m/s for estimating how long a lane crossing takes in Crosses.
        /// </summary>
        private const float CrossSpeed = 0.8f;
        /// <summary>
        /// Extra room granted on one side when someone will be alongside in under three seconds.
        /// </summary>
        private const float PassRoom = 0.65f;
        private const float FrozenSec = 1.2f;

        /// <summary>
        /// Keys of riders standing on the start line, rebuilt each frame and handed to StartLine.
        /// </summary>
        private readonly List<long> gridKeys = new List<long>();
        /// <summary>
        /// Outfits by server id; kept while riders come and go and cleared only on the five-second
        /// timeout.
        /// </summary>
        private readonly Dictionary<int, RiderLook> looks = new Dictionary<int, RiderLook>();
        private readonly Dictionary<int, Remote> riders = new Dictionary<int, Remote>();
        /// <summary>
        /// Ids are collected first because the dictionary cannot be modified while it is
        /// enumerated.
        /// </summary>
        private readonly List<int> toRemove = new List<int>();
        private readonly HashSet<int> seen = new HashSet<int>();

        /// <summary>
        /// Time of the last world message on the Teraz clock.
        /// </summary>
        private double lastWorldTime = -999;
        /// <summary>
        /// Riders already positioned this frame: x distance, y absolute lane, z speed. The player
        /// is always added first.
        /// </summary>
        private readonly List<UnityEngine.Vector3> placed = new List<UnityEngine.Vector3>();
        /// <summary>
        /// Obstacles for the rider being decided: x offset from its base lane, y gap needed with
        /// look-ahead, z gap needed right now, w seconds until alongside.
        /// </summary>
        private readonly List<UnityEngine.Vector4> near = new List<UnityEngine.Vector4>();
        /// <summary>
        /// Goals of riders later in the order that already decided; w is fixed at 99 because only
        /// their intended spot matters.
        /// </summary>
        private readonly List<UnityEngine.Vector4> others = new List<UnityEngine.Vector4>();
        /// <summary>
        /// Riders sorted by ByFront; filled in Update and read by Decide through its index.
        /// </summary>
        private readonly List<Remote> order = new List<Remote>();
        private float laneWorst = 99; // najgorszy (najmniejszy) zapas do kolizji [m]
        private string laneWorstTxt = "";
        /// <summary>
        /// Defaults used only if the template has no RiderController.
        /// </summary>
        private float rideHeight = 1f;
        private float laneBase = 1.6f;

        /// <summary>
        /// Diagnostic totals for the lane log, reset after each ten-second report.
        /// </summary>
        private float laneLogT;
        private float laneRiderSec;
        private float laneMaxLat;
        private int laneYield;
        private int laneDrift;
        private int laneFrames;
        private int laneTouch;
        private int laneMoves;

        public int Count => riders.Count;
        /// <summary>
        /// Copies at most buf.Length riders in dictionary enumeration order and returns how many
        /// were written; d is the smoothed visual distance, total the last packet distance floored
        /// at zero.
        /// </summary>
        public int FillSnapshots(RemoteSnapshot[] buf)
        {
            var n = 0;
            foreach (var r in riders.Values)
            {
                if (n >= buf.Length) break;
                buf[n++] = new RemoteSnapshot
                { name = r.name, d = r.visD, v = r.vNow, wkg = r.wkg, cda = r.cda, total = r.total, power = r.power, userId = r.userId, sport = r.sport };
            }
            return n;
        }

        /// Wszyscy pytający dostają to samo zdjęcie klatki:
        /// raz na klatkę, nie ma znaczenia kto pyta pierwszy.
        private RemoteSnapshot[] sharedBuf;
        private int sharedCount;
        private int sharedFrame = -1;
        /// <summary>
        /// The first call in a frame refills; later calls that frame reuse the result. The array
        /// grows to max(24, rider count) and never shrinks, so callers must read only the returned
        /// count; with 10 riders it stays 24 long.
        /// </summary>
        public int FillShared(out RemoteSnapshot[] buf)
        {
            if (sharedFrame != Time.frameCount)
            {
                if (sharedBuf == null || sharedBuf.Length < riders.Count)
                    sharedBuf = new RemoteSnapshot[Mathf.Max(24, riders.Count)];
                sharedCount = FillSnapshots(sharedBuf);
                sharedFrame = Time.frameCount;
            }
            buf = sharedBuf;
            return sharedCount;
        }

        /// <summary>
        /// Subscribes only if bridge is set at enable time; a bridge assigned later is not hooked
        /// up until the next enable.
        /// </summary>
        private void OnEnable()
        {
            if (bridge != null)
            {
                bridge.OnWorld += HandleWorld;
                bridge.OnWorldRaw += HandleRaw;
            }
        }
        private void OnDisable()
        {
            if (bridge != null)
            {
                bridge.OnWorld -= HandleWorld;
                bridge.OnWorldRaw -= HandleRaw;
            }
        }

        /// <summary>Wiadomość "looks" z wyglądem zawodników; kto już jedzie,
        /// dostaje strój od razu.</summary>
        private void HandleRaw(WorldRawMsg w)
        {
            // A cheap substring check skips parsing for raw messages that cannot be a looks
            // message.
            if (w == null || string.IsNullOrEmpty(w.json) ||
                w.json.IndexOf("\"looks\"", StringComparison.Ordinal) < 0) return;

            LooksMsg msg;
            try
            {
                msg = JsonUtility.FromJson<LooksMsg>(w.json);
            }
            catch (Exception)
            {
                // Malformed JSON is ignored without changing any stored look.
                return;
            }

            if (msg == null || msg.type != "looks" || msg.looks == null) return;

            foreach (var entry in msg.looks)
            {
                if (entry == null || entry.look == null) continue;
                // Stored even for ids not spawned yet; HandleWorld applies it right after
                // spawning.
                looks[entry.id] = entry.look;
                if (riders.TryGetValue(entry.id, out var r)) ApplyLookTo(r);
            }
        }

        private void ApplyLookTo(Remote r)
        {
            var garage = GarageController.Current;
            if (garage == null || r == null || r.tr == null) return;
            // Passes a null look when none was received for this id.
            looks.TryGetValue(r.id, out var look);
            garage.ApplyRemoteLook(r.tr.gameObject, look);
        }

        /// <summary>
        /// With the -garvoria-reel argument the game-scaled clock is used, otherwise unscaled time;
        /// message timestamps and motion steps share this clock.
        /// </summary>
        private static double Teraz =>
            ZegarGry ? Time.timeAsDouble : Time.unscaledTimeAsDouble;

        private static float KrokTeraz =>
            ZegarGry ? Time.deltaTime : Time.unscaledDeltaTime;

        /// <summary>
        /// Read once when the class initialises, so the mode cannot change during a run.
        /// </summary>
        private static readonly bool ZegarGry =
            Array.IndexOf(Environment.GetCommandLineArgs(), "-garvoria-reel") >= 0;

        /// <summary>
        /// When set, cyclists use the wide one-sided range in Decide.
        /// </summary>
        public static bool FilmDoOsi;

        /// <summary>
        /// Sorts the rider furthest ahead of the player first; ties fall back to id so the order
        /// stays the same from frame to frame.
        /// </summary>
        private static readonly Comparison<Remote> ByFront = (a, b) =>
        {
            var czolem = b.sortKey.CompareTo(a.sortKey);
            return czolem != 0 ? czolem : a.id.CompareTo(b.id);
        };

        /// <summary>
        /// -1 until the first check in Update, then 1 when lane logging is on and 0 when it is off.
        /// </summary>
        private static int laneLogOn = -1;

        private void Start()
        {
            if (template == null) return;
            var ctrl = template.GetComponent<RiderController>();
            if (ctrl != null)
            {
                rideHeight = ctrl.rideHeight;
                laneBase = ctrl.laneBase;
                // The template's controller acts as the player: its distance, lane and speed
                // become the first obstacle every frame.
                self = ctrl;
            }
        }

        private static string ShortName(string full)
        {
            // Empty or null names fall back to a fixed label; others are trimmed and upper-cased.
            if (string.IsNullOrEmpty(full)) return "ZAWODNIK";

            return full.Trim().ToUpperInvariant();
        }

        private void HandleWorld(BridgeMsg m)
        {
            // The whole message is dropped, leaving riders untouched, while track or template is
            // missing.
            if (m.riders == null || path == null || template == null) return;
            // Refreshing this keeps the five-second timeout in Update from firing.
            lastWorldTime = Teraz;
            seen.Clear();
            foreach (var rider in m.riders)
            {
                if (rider == null) continue;
                seen.Add(rider.id);

                if (!riders.TryGetValue(rider.id, out var car))
                {
                    if (riders.Count >= maxRiders) continue; // za dużo zawodników
                    car = Spawn(rider.id, rider.name);
                    riders.Add(rider.id, car);
                    // Applies any look that arrived before the rider spawned.
                    ApplyLookTo(car);
                }
                car.name = ShortName(rider.name);

                // When a user id first arrives or changes, the lane slot is recomputed from it and
                // the start number updated.
                if (rider.userId > 0 && rider.userId != car.userId)
                {
                    car.userId = rider.userId;
                    SetSlot(car);
                    if (car.tr != null) NumerStartowy.Ustaw(car.tr.gameObject, car.userId);
                }

                // Feeds the server distance and speed to the motion model stamped with arrival
                // time; Update later reads smoothed values from it.
                car.mo.OnPacket(rider.d, rider.v, lastWorldTime);
                car.movedAt = car.mo.MovedAt;
                car.gotPacket = true;
                car.total = Mathf.Max(0, rider.d);
                car.packetD = rider.d;
                car.packetV = Mathf.Max(0, rider.v);
                car.wkg = rider.wkg;
                car.cda = rider.cda;
                car.power = rider.power;
                car.cadence = rider.cadence;
                car.sport = rider.sport ?? "";
                // Runner setup is switched only when the sport and the clone's current state
                // disagree, so it does not rerun every message.
                if (car.tr != null && car.sport == "run" != BiegaczSetup.Jest(car.tr.gameObject))
                    BiegaczSetup.Zastosuj(car.tr.gameObject, car.sport == "run");
                // Key shared with StartLine and StartGrid to find this rider's grid position.
                car.key = StartGrid.Key(car.userId, rider.id);
                car.packetTime = car.mo.PacketTime;
            }

            // Zawodnicy nieobecni w pakiecie świata (zerwane połączenie) giną.
            toRemove.Clear();
            // Anyone missing from this message is despawned at once, including riders skipped
            // earlier for exceeding maxRiders.
            foreach (var id in riders.Keys)
                if (!seen.Contains(id)) toRemove.Add(id);
            foreach (var id in toRemove) Despawn(id);
        }

        private Remote Spawn(int id, string name)
        {
            // Copies wheel, crank and animator references from helper components and then destroys
            // those components, so only Update drives them.
            var clone = BiegaczSetup.KlonKolarza(template);

            PlecModelu.Ustaw(clone, false);
            clone.name = "RemoteRider_" + id;

            // false keeps the clone's local transform instead of preserving its world placement
            // under the new parent.
            clone.transform.SetParent(transform, false);

            var r = new Remote { id = id, name = ShortName(name) };
            r.tr = clone.transform;

            // At spawn userId is 0, so the slot comes from the server id; HandleWorld recomputes
            // it once a user id arrives.
            SetSlot(r);

            var wheels = clone.GetComponent<WheelsAndCranks>();

            if (wheels != null)
            {
                r.wheels = wheels.wheels;
                r.cranks = wheels.cranks;
                Destroy(wheels);
            }
            var anim = clone.GetComponent<CyclistAnimator>();
            if (anim != null)
            {
                r.anims = anim.animators;
                r.legacy = anim.legacyBike;
                Destroy(anim);
            }
            var ctrl = clone.GetComponent<RiderController>();
            if (ctrl != null) Destroy(ctrl);
            r.sync = clone.GetComponent<BikeSync>();
            if (r.sync != null)
            {
                // With no rider and zero speed override, BikeSync depends on the overrides Update
                // writes.
                r.sync.rider = null;             // bez jeźdźca
                r.sync.overrideSpeed = 0f;
            }
            r.aero = clone.GetComponent<AeroPose>();
            NumerStartowy.Ustaw(clone, r.userId);

            return r;
        }

        /// <summary>Stały człon linii per zawodnik, z userId (albo id) przez hasz.</summary>
        private static void SetSlot(Remote r)
        {
            // Multiply-and-xorshift mixing turns the id into a stable pseudo-random word; the low
            // 16 bits map to [-0.5, 0.5] m (0 gives -0.5, 65535 gives +0.5), so a user keeps the
            // same slot across respawns.
            var x = (uint)((r.userId > 0 ? r.userId : r.id) * unchecked((int)0x9E3779B1));
            x ^= x >> 15;

            x *= 0x85EBCA77;
            x ^= x >> 13;
            r.slot = ((x & 0xFFFF) / 65535f - 0.5f) * 2 * SlotHalf;
            // Forcing the low bit keeps the seed non-zero, which the xorshift generator in Rnd
            // needs.
            r.rng = x | 1;
        }

        /// <summary>Rozkład jednolity a..b z prywatnego generatora zawodnika.</summary>
        private static float Rnd(Remote r, float a, float b)
        {
            // One xorshift step on the rider's own state; the top 24 bits scale into [0,1) and
            // then into [a,b). Results depend on how many draws the rider has made so far.
            var x = r.rng;
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;

            // A zero state would repeat forever, so it is replaced by 1.
            r.rng = x != 0 ? x : 1;
            return a + (b - a) * ((x >> 8) / 1.6777216e7f);
        }

        private RiderController self;

        private LaneProfile laneProf;
        private RoadPath laneProfPath;
        /// <summary>
        /// The profile is looked up once per path object and fetched again only when path changes;
        /// without a profile every distance returns laneBase.
        /// </summary>
        private float LaneAt(float d)
        {
            if (laneProfPath != path)
            {
                laneProf = path.GetComponent<LaneProfile>();
                laneProfPath = path;
            }
            return laneProf != null ? laneProf.Lane(path.Wrap(d), laneBase) : laneBase;
        }

        private BiegPasProfil biegPas;

        private RoadPath biegPasPath;
        /// <summary>
        /// Uses the runner lane profile when present; a NaN from it, or no profile, means the
        /// cycling lane shifted 0.6 m.
        /// </summary>
        private float LaneBiegacza(float d)
        {
            if (biegPasPath != path)
            {
                biegPas = path.GetComponent<BiegPasProfil>();
                biegPasPath = path;
            }
            var d2 = biegPas != null ? biegPas.Lane(path.Wrap(d)) : float.NaN;
            return float.IsNaN(d2) ? LaneAt(d) + 0.6f : d2;
        }

        private void Update()
        {
            if (riders.Count == 0) return;
            var now = Teraz;
            // No world message for over five seconds means the connection is gone: every clone is
            // removed and stored looks are dropped.
            if (now - lastWorldTime > 5)
            {
                toRemove.Clear();
                foreach (var id in riders.Keys) toRemove.Add(id);
                foreach (var id in toRemove) Despawn(id);
                looks.Clear();
                return;
            }

            var dt = Time.deltaTime;
            // Frames with zero or negative delta time skip movement entirely.
            if (dt <= 0 || path == null) return;

            var startActive = StartLine.Active;
            gridKeys.Clear();
            foreach (var r in riders.Values)
                if (StartLine.StandingOnLine(r.packetD, r.packetV)) gridKeys.Add(r.key);
            StartLine.SetRemoteKeys(gridKeys);

            placed.Clear();
            var loopL = path.LoopLength;
            var selfD = self != null ? self.VisualDistance : 0f;
            // The player enters placed first, so every rider keeps clear of the player.
            if (self != null) placed.Add(new Vector3(selfD, self.LaneNow, self.CurrentSpeed));

            order.Clear();
            foreach (var r in riders.Values)
            {
                // Signed distance ahead of the player, wrapped onto the loop: on a 1000 m loop a
                // raw 990 m becomes -10 m, i.e. just behind.
                var rel = (r.hasVis ? r.visD : r.packetD) - selfD;
                if (loopL > 0) rel -= Mathf.Round(rel / loopL) * loopL;
                r.sortKey = rel;
                order.Add(r);
            }
            // Sorting front first means each rider decides after everyone ahead of it and sees
            // their placed positions.
            order.Sort(ByFront);

            for (var idx = 0; idx < order.Count; idx++)
            {
                var r = order[idx];
                var onLine = startActive && StartLine.StandingOnLine(r.packetD, r.packetV);
                var v = (float)r.mo.V(now);
                r.vNow = v;
                // The step is capped at 0.5 s so a long stall does not jump the rider far along
                // the track.
                r.visD = (float)r.mo.Step(now, Mathf.Min(KrokTeraz, 0.5f));
                r.hasVis = r.mo.HasVis;
                var visV = (float)r.mo.VisV;

                float lane;
                var baseLane = 0f;
                if (onLine)
                {
                    // On the start line the lane comes from the grid and the goal is cleared, so
                    // Decide chooses afresh after leaving.
                    lane = StartLine.RemoteLane(path, r.key);
                    r.goalSet = false;
                }
                else
                {
                    baseLane = r.sport == "run" ? LaneBiegacza(r.visD) : LaneAt(r.visD);
                    Decide(r, baseLane, loopL, now, idx);
                    lane = baseLane + r.goalOff;
                    r.goalAbs = lane;
                    // Adding the decided lane here makes this rider an obstacle for everyone later
                    // in the order.
                    placed.Add(new Vector3(r.visD, lane, v));
                }

                // The lane snaps instead of easing on first use and on arriving at the line.
                if (!r.laneInit || onLine && !r.lined)
                {
                    r.laneNow = lane;
                    r.laneInit = true;
                }
                r.lined = onLine;

                var prevLane = r.laneNow;
                if (onLine)
                {
                    // Exponential easing with a 0.35 s time constant: after 0.35 s about 63% of
                    // the gap is closed.
                    r.laneNow += (lane - r.laneNow) * (1 - Mathf.Exp(-dt / 0.35f));
                }
                else
                {
                    // Off the line the offset follows goalOff with SmoothDamp using per-decision
                    // time and speed caps, so urgent moves are quicker.
                    r.offNow = Mathf.SmoothDamp(r.offNow, r.goalOff, ref r.offVel, r.moveTime, r.moveMax, dt);
                    r.laneNow = baseLane + r.offNow;
                    laneRiderSec += dt;
                    laneMaxLat = Mathf.Max(laneMaxLat, Mathf.Abs(r.offVel));
                }

                // SampleTor gives position, rotation and lean inputs when the track supports it;
                // the look-ahead argument is speed times a tunable factor, clamped to 0..8.
                var naTorze = path.SampleTor(r.visD, r.laneNow, r.sport == "run",
                    Mathf.Clamp(visV * TorOpcje.V("wyprz", 0.18f), 0, 8),
                    out var pos, out var rot, out float przA, out float przB, out float przK);
                if (!naTorze)
                {
                    // Fallback pose: path sample shifted sideways by the lane.
                    path.Sample(r.visD, out pos, out rot);
                    pos += rot * Vector3.right * r.laneNow;
                }
                r.tr.position = pos + Vector3.up * rideHeight;

                // Heading follows lateral versus forward speed, e.g. 0.5 m/s sideways at 10 m/s is
                // about 2.9 degrees, capped at ±25; on the line or below 0.3 m/s it stays
                // straight.
                var yaw = onLine || visV < 0.3f
                    ? 0f
                    : Mathf.Clamp(Mathf.Atan2((r.laneNow - prevLane) / dt, visV) * Mathf.Rad2Deg, -25, 25);
                var cel = rot * Quaternion.Euler(0, yaw, 0);

                // Lean applies only to cyclists off the line and only while the "inni" switch is
                // on; otherwise lean state is reset.
                var przechyl = ZawodnikV2.Wl("inni", true) && r.sport != "run" && !onLine;
                if (przechyl)
                {
                    if (naTorze) r.prz.KrokTor(przA, przB, visV * przK, dt);
                    else r.prz.Krok(path, r.visD, visV, dt, self);
                    cel *= Quaternion.Euler(0, 0, r.prz.lean);
                }
                else
                {
                    r.prz.Zeruj();
                }

                if (r.sync != null)
                    r.sync.overrideSteer = przechyl && ZawodnikV2.Wl("steerInni", true) ? r.prz.steer : 0f;

                // Frame-rate independent smoothing toward the target rotation, faster when the
                // track pose is available.
                r.tr.rotation = Quaternion.Slerp(r.tr.rotation, cel, 1 - Mathf.Exp(-(naTorze ? 20f : 6f) * dt));

                if (r.aero != null)
                {
                    // Effort rises from 0 at 90 W to 1 at 300 W; 195 W gives 0.5.
                    r.aero.wysilekZewn = Mathf.InverseLerp(90, 300, r.power);
                    var odGracza = r.visD - selfD;
                    if (loopL > 0) odGracza -= Mathf.Round(odGracza / loopL) * loopL;
                    // The heading-ahead pose is computed only for leaning riders within 60 m of
                    // the player, looking 8 to 30 m ahead depending on speed.
                    r.aero.zakretZewn = przechyl && Mathf.Abs(odGracza) < 60
                        ? RiderController.HeadingAheadDeg(path, r.visD, Mathf.Clamp(visV * 1.6f, 8, 30))
                        : 0f;
                    r.aero.leanZewn = r.prz.lean;
                }

                var kmh = visV * 3.6f;
                var moving = visV > 0.3f;
                // Runners get speed and step rate only; the continue skips all bike animation
                // below.
                if (r.sport == "run")
                {
                    var biegacz = r.tr.GetComponent<BiegaczAnimator>();
                    if (biegacz != null)
                    {
                        biegacz.PredkoscZewn = moving ? visV : 0f;
                        // -1 is passed when cadence is 20 or lower.
                        biegacz.KrokiZewn = r.cadence > 20 ? r.cadence : -1f;
                    }
                    r.state = "Biegacz";
                    continue;
                }

                // A rider on the line making over 5 W is pedalling on the trainer while standing
                // still.
                var naTrenazerze = onLine && r.power > 5;
                var pedaluje = moving || naTrenazerze;
                // On the trainer the reported cadence or 85 rpm is used; when riding, the reported
                // cadence clamped to 40..130, else one estimated from speed, e.g. 30 km/h gives
                // 73.5 rpm, clamped to 62..100.
                var kadencja = naTrenazerze
                    ? (r.cadence > 1 ? r.cadence : 85f)
                    : r.cadence > 1 ? Mathf.Clamp(r.cadence, 40, 130) : Mathf.Clamp(kmh * 2.45f, 62, 100);
                // Leg state: Idle when not pedalling, Medium above 260 W on the trainer, otherwise
                // RemoteMotion decides from speed and whether the legs are already Medium.
                var nogi = !pedaluje
                    ? "Idle"
                    : naTrenazerze
                        ? (r.power > 260 ? "Medium" : "Easy")
                        : RemoteMotion.LegsMedium(r.state == "Medium", kmh, 36) ? "Medium" : "Easy";
                var animSpeed = !pedaluje ? 1f : CyclistAnimator.AnimSpeedFor(nogi, kadencja, 0.5f, 2.6f);

                if (r.anims != null)
                {
                    foreach (var an in r.anims)
                    {
                        if (an == null) continue;
                        an.speed = animSpeed;
                        // Cross-fade runs only when the leg state changes, so steady riding does
                        // not restart it.
                        if (r.state != nogi) CyclistAnimator.CrossFadeLegs(an, r.state, nogi, 0.4f);
                    }
                }
                r.state = nogi;

                if (onLine || r.stand != null)
                {
                    // The stand is created the first time a rider is on the line, then kept and
                    // only shown or hidden.
                    if (r.stand == null) r.stand = TrainerStand.For(r.tr.gameObject);
                    r.stand.rideHeight = rideHeight;
                    r.stand.flywheelRpm = StartGrid.FlywheelRpm(r.cadence, r.power);
                    r.stand.SetShown(onLine);
                }

                if (r.sync != null)
                {
                    // With BikeSync present it drives wheels and cranks from this speed, so the
                    // manual spinning below is skipped.
                    r.sync.overrideSpeed = moving ? visV : 0f;
                    continue;
                }

                if (r.legacy != null && pedaluje)
                {
                    foreach (AnimationState st in r.legacy) st.speed = animSpeed;
                    if (!r.legacy.isPlaying && r.legacy.clip != null) r.legacy.Play(r.legacy.clip.name);
                }

                if (r.wheels != null && moving)
                {
                    // Wheel angle per frame is speed over radius in degrees, e.g. 10 m/s on 0.34 m
                    // is about 1685 degrees per second.
                    var deg = visV / Mathf.Max(0.01f, wheelRadius) * Mathf.Rad2Deg * dt;
                    foreach (var wheel in r.wheels)
                        if (wheel != null) wheel.Rotate(deg, 0, 0, Space.Self);
                }

                // Crank angle follows cadence: 90 rpm gives 540 degrees per second.
                if (r.cranks != null && pedaluje)
                    r.cranks.Rotate(kadencja / 60f * 360f * dt, 0, 0, Space.Self);
            }

            // Lane logging turns on with -garvoria-lanelog, -garvoria-reel or -garvoria-passhot
            // and is checked only once.
            if (laneLogOn < 0)
            {
                var args = Environment.GetCommandLineArgs();
                laneLogOn = Array.IndexOf(args, "-garvoria-lanelog") >= 0 ||
                            Array.IndexOf(args, "-garvoria-reel") >= 0 ||
                            Array.IndexOf(args, "-garvoria-passhot") >= 0
                    ? 1
                    : 0;
            }

            if (laneLogOn != 1) return;

            var touch = false;
            // Clearance is side distance minus the gap NeedGap requires; below -0.25 m counts as
            // touching, and the worst value is kept with its pair.
            void Pair(string na, string nb, float along, float lat)
            {
                var zapas = lat - NeedGap(along);
                if (zapas < -0.25f) touch = true;
                if (zapas < laneWorst)
                {
                    laneWorst = zapas;
                    laneWorstTxt = $"{na} / {nb}: wzdłuż {along:F2} m, w bok {lat:F2} m";
                }
            }

            for (var i = 0; i < order.Count; i++)
            {
                var r = order[i];
                // Riders on the start line are left out of clearance checks and move counts.
                if (r.lined) continue;
                if (self != null)
                    Pair(r.name, "GRACZ", Wrapped(r.visD - selfD, loopL), Mathf.Abs(r.laneNow - self.LaneNow));
                for (var j = i + 1; j < order.Count; j++)
                {
                    if (order[j].lined) continue;
                    Pair(r.name, order[j].name, Wrapped(r.visD - order[j].visD, loopL),
                        Mathf.Abs(r.laneNow - order[j].laneNow));
                }

                // A move is counted when lateral speed exceeds MissTol and either starts or
                // reverses direction.
                var vBok = (r.laneNow - r.diagPrev) / Mathf.Max(dt, 0.0001f);
                var rusza = Mathf.Abs(vBok) > MissTol;
                var znak = vBok > 0 ? 1 : -1;
                if (rusza && (!r.diagMoving || znak != r.diagSign)) laneMoves++;
                r.diagMoving = rusza;
                if (rusza) r.diagSign = znak;
                r.diagPrev = r.laneNow;
            }

            laneFrames++;
            if (touch) laneTouch++;

            if ((laneLogT += dt) < 10) return;

            // Rider-seconds are summed over riders, so this rate is lane changes per minute per
            // rider.
            var naMin = laneRiderSec > 1 ? (laneYield + laneDrift) / (laneRiderSec / 60f) : 0f;
            var styk = laneFrames > 0 ? 100f * laneTouch / laneFrames : 0f;
            Debug.Log(
                $"[pas] {laneLogT:F0} s, {riders.Count} rywali: ruchów w bok {laneMoves}, zmian miejsca {laneYield + laneDrift} (ustąpienia {laneYield}, " +
                $"przejścia {laneDrift}) = {naMin:F1}/min na rywala, max w bok {laneMaxLat:F2} m/s, najgorszy zapas w bok {laneWorst:F2} m " +
                $"({laneWorstTxt}), styk w {styk:F0}% klatek");
            laneLogT = 0;
            laneRiderSec = 0;
            laneMaxLat = 0;
            laneYield = 0;
            laneDrift = 0;
            laneWorst = 99;
            laneFrames = 0;
            laneTouch = 0;
            laneMoves = 0;
        }

        /// <summary>Wybór przesunięcia w bok (goalOff) względem linii bazowej:
        /// omijanie już ustawionych (near) i zamiarów dalszych (others).</summary>
        private void Decide(Remote r, float baseLane, float loopL, double now, int idx)
        {
            // near is built from everyone already placed this frame, including the player, and
            // others from riders later in the order that already have a goal.
            near.Clear();
            others.Clear();
            for (var i = 0; i < placed.Count; i++)
            {
                // A positive look-ahead gap means this obstacle matters within the next three
                // seconds.
                var a = NeedAhead(r.visD - placed[i].x, r.vNow - placed[i].z, loopL);
                var dd = Wrapped(r.visD - placed[i].x, loopL);
                if (a > 0.01f)
                    near.Add(new Vector4(placed[i].y - baseLane, a, NeedGap(dd), TimeToSide(dd, r.vNow - placed[i].z)));
            }

            for (var j = idx + 1; j < order.Count; j++)
            {
                var o = order[j];
                if (o.goalSet && !o.lined)
                {
                    var x = NeedAhead(r.visD - o.visD, r.vNow - o.vNow, loopL);
                    if (x > 0.01f)
                        others.Add(new Vector4(o.goalAbs - baseLane, x, NeedGap(Wrapped(r.visD - o.visD, loopL)), 99f));
                }
            }

            // Runners, filmed cyclists and rival mode use a one-sided range from -1.6 to 0, so
            // offsets only go toward negative lane values.
            var sport = r.sport == "run";
            var filmCyclist = FilmDoOsi && !sport;
            var rywale = RideConfig.RywaleDoOsi && !sport && !FilmDoOsi;
            var wide = sport || filmCyclist || rywale;
            var outerS = wide ? -1.6f : -LaneHalf;
            var outerD = wide ? 0f : LaneHalf;
            // In rival mode the range is lifted so the absolute lane stays at least 0.15 unless
            // that is tighter than -0.8; with base 1.6 the lower edge becomes -1.45.
            if (rywale) outerS = Mathf.Max(outerS, Mathf.Min(0.15f - baseLane, -LaneHalf));
            // In wide mode the slot shifts by -0.5, mapping it to [-1, 0] inside the one-sided
            // range.
            var budget = wide ? r.slot - SlotHalf : r.slot;
            // First decision: a rider leaving the start line starts from its current offset
            // without crossing anyone, a fresh spawn may take any free spot and appears there at
            // once.
            if (!r.goalSet)
            {
                if (r.laneInit)
                {
                    r.offNow = r.laneNow - baseLane;
                    r.goalOff = FreeSpot(Mathf.Clamp(r.offNow, outerS, outerD), false, outerS, outerD);
                    r.moveTime = Rnd(r, 1.5f, 2.5f);
                    r.moveMax = 0.9f;
                }
                else
                {
                    r.goalOff = FreeSpot(budget, true, outerS, outerD);
                    r.offNow = r.goalOff;
                }
                r.offVel = 0;
                r.goalSet = true;
                r.decidedAt = now;
                r.coolSec = Rnd(r, 1, 2);
                r.holdUntil = now + Rnd(r, 4, 14);
                return;
            }

            // A current goal short of clearance by over 5 cm triggers a reconsideration.
            var cel = Margin(near, r.goalOff);
            if (cel < -0.05f)
            {
                float cokolwiek = 99;
                // Finds the soonest time until alongside among approaching obstacles whose zone
                // already covers the current offset.
                for (var i = 0; i < near.Count; i++)
                    if (near[i].w > 0 && near[i].w < 99 &&
                        Mathf.Abs(r.offNow - near[i].x) < near[i].y)
                        cokolwiek = Mathf.Min(cokolwiek, near[i].w);

                // Jammed means a deep overlap or someone alongside within three seconds; then the
                // wait is 0.6 s instead of the 1 to 2 s cool-down.
                var zawalony = cel < -HardMiss || cokolwiek < 3;
                if (now - r.decidedAt >=
                    (zawalony
                        ? ShoulderWin
                        : r.coolSec))
                {
                    // First try without crossing anyone; if still deeply overlapped and jammed,
                    // crossing is allowed when it yields a clear spot.
                    var nowy = FreeSpot(r.offNow, false, outerS, outerD);
                    var nowyC = Margin(near, nowy);
                    if (zawalony && nowyC < -0.25f)
                    {
                        var tmp = FreeSpot(r.offNow, true, outerS, outerD);
                        var tmpC = Margin(near, tmp);
                        if (tmpC >= -0.001f)
                        {
                            nowy = tmp;
                            nowyC = tmpC;
                        }
                    }

                    if (cokolwiek < 3 && nowyC < -0.001f)
                    {
                        // When still not clear under three seconds, the range widens by PassRoom:
                        // on the negative side for runners or non-negative base lanes, otherwise
                        // on the positive side.
                        var outerL = sport || baseLane >= 0 ? outerS - PassRoom : outerS;
                        if (rywale && (sport || baseLane >= 0))
                            outerL = Mathf.Min(outerS, Mathf.Max(outerL, 0.15f - baseLane));
                        var outerW = sport || baseLane >= 0 ? outerD : outerD + PassRoom;
                        var lewS = FreeSpot(r.offNow, false, outerL, outerW);
                        var lewC = Margin(near, lewS);
                        if (lewC >= -0.001f)
                        {
                            nowy = lewS;
                            nowyC = lewC;
                        }
                    }

                    var ok = nowyC >= -0.001f;
                    // A jammed rider accepts any clear spot or one at least 25 cm better;
                    // otherwise the spot must also clear others and lie within 0.6 m.
                    var wolna = zawalony
                        ? ok || nowyC > cel + 0.25f
                        : ok && Margin(others, nowy) >= -0.001f && Mathf.Abs(nowy - r.offNow) <= ShoulderWin;
                    if (Mathf.Abs(nowy - r.goalOff) > MissTol && wolna)
                    {
                        r.goalOff = nowy;
                        r.moveTime = Rnd(r, 1.8f, 2.6f);
                        r.moveMax = Rnd(r, 0.30f, 0.45f);
                        // Urgent moves are faster: with 1.5 s to contact the move time becomes 0.6
                        // s, and moving 0.5 m then needs a speed cap of at least 0.5 m/s, at most
                        // 1.
                        if (cokolwiek < 3)
                        {
                            var zkąd = Mathf.Abs(nowy - r.offNow);
                            r.moveTime =
                                Mathf.Clamp(cokolwiek * 0.4f, 0.35f, r.moveTime);
                            r.moveMax = Mathf.Clamp(1.5f * zkąd / Mathf.Max(cokolwiek, 0.4f), r.moveMax,
                                1
                            );
                        }

                        r.coolSec = Rnd(r, 1, 2);
                        r.holdUntil = now + Rnd(r, 8, 20);
                        laneYield++;
                    }

                    r.decidedAt = now;
                }
            }
            else if (r.goalOff < outerS - 0.01f || r.goalOff > outerD + 0.01f)
            {
                // The goal lies outside the current range (for example after a mode change); every
                // 1.5 s a clear spot inside is tried, and it must not cross anyone.
                if (now - r.decidedAt >= 1.5)
                {
                    var lewS = FreeSpot(Mathf.Clamp(r.offNow, outerS, outerD), false, outerS, outerD);
                    if (Margin(near, lewS) >= -0.001f && Margin(others, lewS) >= -0.001f && !Crosses(r.offNow, lewS))
                    {
                        r.goalOff = lewS;
                        r.moveTime = Rnd(r, 2.2f, 3.2f);
                        r.moveMax = Rnd(r, 0.25f, 0.40f);
                        r.holdUntil = now + Rnd(r, 8, 20);
                        laneDrift++;
                    }

                    r.decidedAt = now;
                }
            }
            else if (now >= r.holdUntil)
            {
                // After the hold time there is an even chance of wandering near the slot; the move
                // needs at least 12 cm change and full clearance.
                if (Rnd(r, 0, 1) < 0.5f)
                {
                    var target = Mathf.Clamp(budget + Rnd(r, -WanderHalf, WanderHalf), outerS, outerD);
                    if (Mathf.Abs(target - r.goalOff) >= 0.12f && Margin(near, target) >= 0 &&
                        Margin(others, target) >= 0 && !Crosses(r.offNow, target))
                    {
                        r.goalOff = target;
                        r.moveTime = Rnd(r, 2.5f, 4.0f);
                        r.moveMax = Rnd(r, 0.20f, 0.35f);
                        r.decidedAt = now;
                        laneDrift++;
                    }
                }

                r.holdUntil = now + Rnd(r, 8, 25);
            }
        }

        /// <summary>
        /// Candidate spots are the current offset, both range ends and the edges of every exclusion
        /// zone. A spot clear of near scores 2000 if also clear of others, else 1000, minus the
        /// distance moved; a blocked spot scores its negative clearance, so the least-bad one wins
        /// when none is clear.
        /// </summary>
        private float FreeSpot(float cur, bool allowCross, float lo = -LaneHalf, float hi = LaneHalf)
        {
            float best = Mathf.Clamp(cur, lo, hi), bestScore = float.MinValue;

            void Próbuj(float e)
            {
                if (e < lo - 0.001f || e > hi + 0.001f) return;

                e = Mathf.Clamp(e, lo, hi);
                if (!allowCross && Crosses(cur, e)) return;

                float o1 = Margin(near, e);
                float wartość;
                if (o1 >= -0.001f)
                    wartość = (Margin(others, e) >= -0.001f ? 2000 : 1000) - Mathf.Abs(e - cur);
                else
                    wartość = Mathf.Min(o1, Margin(others, e));
                if (wartość > bestScore)
                {
                    bestScore = wartość;
                    best = e;
                }
            }

            Próbuj(Mathf.Clamp(cur, lo, hi));
            Próbuj(lo);
            Próbuj(hi);
            for (var i = 0; i < near.Count; i++)
            {
                Próbuj(near[i].x - near[i].y);
                Próbuj(near[i].x + near[i].y);
            }

            for (var i = 0; i < others.Count; i++)
            {
                Próbuj(others[i].x - others[i].y);
                Próbuj(others[i].x + others[i].y);
            }

            return best;
        }

        /// <summary>
        /// A move crosses an obstacle when start and end lie on opposite sides of it and the
        /// obstacle is already close (needed gap above 0.3 m, under about 1.44 m along) or arrives
        /// before the crossing ends, e.g. 0.8 m takes 1.3 s.
        /// </summary>
        private bool Crosses(float z, float do_)
        {
            var kwant = Mathf.Abs(do_ - z) / CrossSpeed + 0.3f;
            for (var i = 0; i < near.Count; i++)
                if ((z - near[i].x) * (do_ - near[i].x) < 0 && (near[i].z > 0.3f || near[i].w < kwant))
                    return true;

            return false;
        }

        /// <summary>
        /// Returns 0 when already within 0.6 m along, 99 when not closing, else seconds until
        /// alongside: 2.6 m apart closing at 1 m/s gives 2 s.
        /// </summary>
        private static float TimeToSide(float dd, float dv)
        {
            var ad = Mathf.Abs(dd);
            if (ad <= ShoulderWin) return 0;
            var vn = dd > 0 ? -dv : dv;
            return vn > MissTol ? (ad - ShoulderWin) / vn : 99;
        }

        /// <summary>
        /// Smallest clearance from c to any zone; an empty list returns float.MaxValue, so every
        /// candidate passes.
        /// </summary>
        private static float Margin(List<Vector4> lista, float c)
        {
            float o0 = float.MaxValue;
            for (var i = 0; i < lista.Count; i++)
                o0 = Mathf.Min(o0, Mathf.Abs(c - lista[i].x) - lista[i].y);
            return o0;
        }

        /// <summary>
        /// Gap is 0.75 m up to 0.6 m along, then falls linearly to zero at 2 m: 1.3 m along needs
        /// 0.375 m.
        /// </summary>
        public static float NeedGap(float along)
        {
            var a = Mathf.Abs(along);
            if (a <= ShoulderWin) return SideGap;
            return a >= AlongWin ? 0 : SideGap * (AlongWin - a) / 1.4f;
        }

        /// <summary>
        /// Maps a distance difference onto the nearest wrap of the loop; a non-positive loop length
        /// leaves it unchanged.
        /// </summary>
        private static float Wrapped(float dd, float loopL) =>
            loopL > 0 ? dd - Mathf.Round(dd / loopL) * loopL : dd;

        /// <summary>
        /// If the gap changes sign within three seconds, the pair will pass and the full gap is
        /// needed; otherwise the smaller of current and projected distance decides.
        /// </summary>
        private static float NeedAhead(float dd, float dv, float loopL)
        {
            dd = Wrapped(dd, loopL);
            var za = dd + dv * LookSec;
            return NeedGap(dd > 0 != za > 0 ? 0 : Mathf.Min(Mathf.Abs(dd), Mathf.Abs(za)));
        }

        /// <summary>
        /// Unknown ids are ignored; the garage is told to forget the clone before it is destroyed.
        /// </summary>
        private void Despawn(int id)
        {
            if (!riders.TryGetValue(id, out var r)) return;
            if (r.tr != null)
            {
                if (GarageController.Current != null) GarageController.Current.ForgetRemote(r.tr.gameObject);

                Destroy(r.tr.gameObject);
            }

            riders.Remove(id);
        }

        /// <summary>
        /// Value copy of one rider for other systems, so readers cannot change rider state.
        /// </summary>
        public struct RemoteSnapshot
        {
            public string name;
            public float d;
            public float v;
            public float wkg;
            public float cda;
            public float total;
            public float power;
            public int userId;
            public string sport;
        }

        /// <summary>
        /// Per-rider state; packet fields come from HandleWorld, visual and lane fields from Update
        /// and Decide.
        /// </summary>
        private class Remote
        {
            public int id, userId;
            public string name;
            public Transform tr;

            public float packetD;
            public float packetV;
            public float wkg, cda, power, total;
            public double packetTime;
            public double movedAt;
            public bool gotPacket;
            public float vNow;
            public float visD;
            public bool hasVis;
            /// <summary>
            /// Fixed offset from SetSlot that the rider wanders around.
            /// </summary>
            public float slot;
            public uint rng;
            public bool goalSet;
            /// <summary>
            /// Chosen offset from the base lane; goalAbs keeps it as an absolute lane for later
            /// riders' others list.
            /// </summary>
            public float goalOff;
            public float offNow, offVel;
            public float moveTime = 2.0f, moveMax = 0.5f;
            public double holdUntil, decidedAt;
            public float coolSec = 3;
            public string state = "";
            public string sport = "";
            public float cadence = -1f;
            public float diagPrev;
            public int diagSign; public bool diagMoving;
            public float goalAbs;
            /// <summary>
            /// Wrapped distance ahead of the player, used by ByFront.
            /// </summary>
            public float sortKey;

            public Transform[] wheels;
            public Transform cranks;
            public Animator[] anims;
            public Animation legacy;

            public BikeSync sync;
            public readonly RemoteMotion mo = new RemoteMotion();

            public RiderController.PrzechylKlona prz;
            public AeroPose aero;
            public long key;
            public float laneNow;
            /// <summary>
            /// laneInit says laneNow holds a valid value; lined records whether the rider was on
            /// the start line last frame.
            /// </summary>
            public bool laneInit, lined;
            public TrainerStand stand;
        }
    }
}
