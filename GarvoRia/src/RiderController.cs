/*
 * Places a rider avatar on a RoadPath using only distance. Telemetry packets from the bridge set a
 * distance and speed. Each Update advances a smoothed visual distance by smoothed speed and pulls
 * it toward the packet's extrapolated distance, snapping when the gap is too large. The same step
 * builds a lateral lane target, smooths it, and poses the transform either from the path's
 * SampleTor result or from a chord-based heading fallback, with lean and steering added.
 * TeleportTo, ResetToStart and SetDevDrive reset the shared packet and smoothing fields so the
 * next Update starts from a consistent state; PrzechylKlona reuses the static lean formulas for
 * clones.
 */
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Trzon jazdy: pozycja awatara na trasie wynika TYLKO z dystansu.
    /// Telemetria przychodzi pakietami; awatar pomiędzy pakietami jedzie
    /// z uśrednioną prędkością i wygładzoną pozycją — bez szarpania.
    /// </summary>
    public class RiderController : MonoBehaviour
    {
        /// <summary>
        /// Subscribed in OnEnable and unsubscribed in OnDisable, so it needs to be assigned before
        /// the component is enabled.
        /// </summary>
        public BridgeClient bridge;
        /// <summary>
        /// With no path or a zero-length path, Update still advances visD but only moves the avatar
        /// along world Z.
        /// </summary>
        public RoadPath path;

        /// <summary>różnica dystansu [m], powyżej której awatar przeskakuje zamiast dojeżdżać</summary>
        public const float JumpSnapM = 150f;

        /// <summary>
        /// Used as time constant 1/correction in Alpha; at 2/s and 60 fps each frame closes about
        /// 3.3% of the gap to the packet target.
        /// </summary>
        [Tooltip("Jak mocno korygujemy do dystansu z mostka (1/s)")]
        public float correction = 2f;
        /// <summary>
        /// Only the no-tor fallback uses this, as the rotation slerp rate with time constant
        /// 1/turnSmoothing.
        /// </summary>
        [Tooltip("Wygładzenie obrotu na zakrętach")]
        public float turnSmoothing = 6f;
        [Tooltip("Wysokość środka awatara nad nawierzchnią (kapsuła 2 m → 1; model kolarza → wg pivotu)")]
        public float rideHeight = 1f;

        [Header("Płynność")]
        [Tooltip("Stała czasowa wygładzania prędkości [s]")]
        public float speedTau = 0.6f;
        [Tooltip("Stała czasowa wygładzania kadencji [s]")]
        public float cadenceTau = 0.8f;

        [Header("Pochylenie w zakrętach")]
        public float leanMax = 9f;
        [Tooltip("Stopnie pochylenia na (deg/s skrętu × m/s prędkości)")]
        public float leanGain = 0.045f;
        public float leanTau = 0.35f;

        [Header("Wejście w zakręt (2026-08-16 — koniec jazdy bokiem)")]
        [Tooltip("Ciało celuje w punkt trasy TYLE sekund przed sobą (kierunek jazdy, nie styczna pod kołami)")]
        public float lookAheadTime = 0.3f;
        [Tooltip("Minimalny dystans antycypacji [m] (przy wolnej jeździe)")]
        public float lookAheadMin = 1.2f;
        [Tooltip("Maksymalny dystans antycypacji [m]")]
        public float lookAheadMax = 6f;
        [Tooltip("s137: półokno stycznej kursu [m] — kurs ciała = kierunek cięciwy P(d+ahead−w) → P(d+ahead+w); 6 m gasi obrót porcjami co wierzchołek polilinii (5 m)")]
        public float headingWindow = 6f;

        [Header("Skręt kierownicy (kosmetyka)")]
        [Tooltip("Stopnie skrętu kierownicy na deg/s tempa skrętu")]
        public float steerGain = 0.12f;
        public float steerMax = 8f;
        public float steerTau = 0.22f;

        [Header("Prawy pas (ruch prawostronny, 2026-08-16)")]
        [Tooltip("Bazowe przesunięcie w prawo od osi [m] — środek prawego pasa")]
        public float laneBase = 1.6f;
        /// <summary>
        /// Perlin noise is sampled at visD·0.008, so the wander changes over roughly 125 m of road;
        /// race mode scales it to 30%.
        /// </summary>
        [Tooltip("Losowe błądzenie w pasie ± [m] (wolny szum po dystansie)")]
        public float laneWander = 0.4f;
        /// <summary>
        /// Replaced by 0.35 s while on the start grid or in a paceline.
        /// </summary>
        [Tooltip("Stała czasowa zmiany pozycji w pasie [s]")]
        public float laneTau = 1.1f;

        /// <summary>dodatkowe przesunięcie poprzeczne [m] (manewry wyprzedzania);
        /// wartość dodatnia włącza tryb wyścigu</summary>
        [System.NonSerialized] public float laneExtra;

        /// <summary>
        /// Found in Start, including inactive objects, when left unassigned.
        /// </summary>
        [Tooltip("Boty do wyprzedzania (znajduje się samo)")]
        public NpcRiders npcs;

        /// <summary>jazda w pociągu (za kołem)</summary>
        public static bool InPaceline;
        /// <summary>przesunięcie [m] względem celu pasa podczas jazdy w pociągu</summary>
        public static float PacelineOffset;

        /// <summary>
        /// packetD/packetV are the latest telemetry distance and speed, packetT the time they
        /// arrived; visD is the smoothed distance the avatar actually follows. In DevDrive the
        /// packet fields stay frozen.
        /// </summary>
        private float packetD, packetV, packetT, visD;
        /// <summary>
        /// These components are looked up once, lazily, in Update; ResetToStart clears the checked
        /// flag so they are fetched again.
        /// </summary>
        private LaneProfile laneProfile;
        private BiegPasProfil biegPas;
        private bool laneProfileChecked;
        /// <summary>
        /// prevYaw and yawInit form the fallback's yaw derivative; laneAngS is the smoothed body
        /// skew from lane changes; lanePrev holds last frame's lane for lateral speed.
        /// </summary>
        private float prevYaw, yawRate, lean, leanVel, laneAngS, laneNow, lanePrev;
        private bool yawInit;
        /// <summary>
        /// True while the start line is active; its first active frame snaps laneNow into the slot.
        /// </summary>
        private bool onGrid;

        public float CurrentSpeed { get; private set; }
        public float SmoothSpeed { get; private set; }
        public float CurrentCadence { get; private set; }
        public float SmoothCadence { get; private set; }
        /// <summary>
        /// Starts true and stays so until the first packet or DevDrive is switched on.
        /// </summary>
        public bool Paused { get; private set; } = true;
        /// <summary>mnożnik tempa wzdłuż toru (1 = bez korekty)</summary>
        public float TempoLinii { get; private set; } = 1f;

        /// <summary>Wygładzony dystans, którym awatar faktycznie podąża — nakładki
        /// UI muszą używać TEGO, nie surowego packetD (twardy skok co pakiet).</summary>
        public float VisualDistance { get { return visD; } }

        /// <summary>bieżące wygładzone przesunięcie w pasie [m]</summary>
        public float LaneNow { get { return laneNow; } }

        /// <summary>wygładzony przechył ciała [deg]</summary>
        public float Lean { get { return lean; } }
        /// <summary>wygładzony skręt kierownicy [deg]</summary>
        public float SteerAngle { get; private set; }
        public float YawRate { get { return yawRate; } }

        /// <summary>Kurs drogi przed awatarem [deg] względem kursu teraz
        /// (>0 = prawo)</summary>
        public float HeadingAheadDeg(float lookM)
        {
            if (path == null || path.TotalLength <= 0f) return 0;
            // PathD may wrap the distance on a non-loop path; see PathD.
            float d = PathD(visD);
            // kurs z toru; próbkowanie yaw zostaje jako fallback
            float k = path.KursPrzedTorDeg(d, lookM);
            // NaN means no course from the tor, so the code falls back to averaging sampled path
            // rotations.
            if (!float.IsNaN(k)) return k;
            Quaternion r0; Vector3 p0;
            path.Sample(d, out p0, out r0);
            const int N = 4;
            float dy = 0;
            // Samples at lookM/4, 2/4, 3/4 and 4/4 ahead, each at least 1 m; for lookM 20 that is
            // 5, 10, 15, 20 m. DeltaAngle keeps each difference within ±180° so crossing 0/360
            // does not read as a near-full turn.
            for (int i = 1; i <= N; i++)
            {
                float z = d + Mathf.Max(1f, lookM * i / N);
                // On an open path the sample is held 0.5 m short of the end.
                if (!path.loop) z = Mathf.Min(z, path.TotalLength - 0.5f);
                Quaternion r; path.Sample(z, out p0, out r);
                dy += Mathf.DeltaAngle(r0.eulerAngles.y, r.eulerAngles.y);
            }
            return dy / N; // średnia zmiana kursu na odcinku lookM
        }

        /// <summary>Krzywizna [deg/m] w punkcie dystansu d (cięciwy ±w) — wspólna
        /// formuła dla widoków i klona</summary>
        public static float KrzywiznaDegNaM(RoadPath path, float d, float w)
        {
            if (path == null || path.TotalLength <= 0f) return 0f;
            // A window below 1 m is raised to 1 m.
            w = Mathf.Max(1f, w);
            Vector3 mid = path.SamplePos(d);
            Vector3 vIn = mid - path.SamplePos(d - w);
            Vector3 vOut = path.SamplePos(d + w) - mid;
            // Chords are flattened so climbs and descents do not count as turning.
            vIn.y = 0f; vOut.y = 0f;
            // Chords shorter than 0.1 m give no usable direction, so curvature is reported as
            // zero.
            if (vIn.sqrMagnitude < 0.01f || vOut.sqrMagnitude < 0.01f) return 0f;
            // Positive means a right turn about world up; a 12° change over w = 6 m gives 2 deg/m.
            return Vector3.SignedAngle(vIn, vOut, Vector3.up) / w;
        }

        /// <summary>
        /// Same computation as the instance method, but for an explicit distance with no PathD
        /// wrapping, so it can be used without an avatar.
        /// </summary>
        public static float HeadingAheadDeg(RoadPath path, float d0, float lookM)
        {
            if (path == null || path.TotalLength <= 0f) return 0f;
            float k = path.KursPrzedTorDeg(d0, lookM);
            if (!float.IsNaN(k)) return k;
            Quaternion r0; Vector3 p0;
            path.Sample(d0, out p0, out r0);
            const int N = 4;
            float dy = 0;
            for (int i = 1; i <= N; i++)
            {
                float z = d0 + Mathf.Max(1f, lookM * i / N);
                if (!path.loop) z = Mathf.Min(z, path.TotalLength - 0.5f);
                Quaternion r; path.Sample(z, out p0, out r);
                dy += Mathf.DeltaAngle(r0.eulerAngles.y, r.eulerAngles.y);
            }
            return dy / N;
        }

        /// <summary>Przechył toru: równowaga θ = atan(v²·krzywizna/9.81), miękko
        /// ograniczona tanh do ±maxDeg; dochodzenie filtrem 2. rzędu o stałej
        /// czasowej z TorOpcje "tau".</summary>
        public static void PrzechylToru(
            ref float lean, ref float leanV, float krzywizna, float v, float dt, float maxDeg)
        {
            maxDeg = Mathf.Max(1f, maxDeg);
            // Equilibrium lean from v²·κ/g with κ per metre; at 10 m/s and 0.02 the ratio is
            // 0.204, about 11.5°.
            float rownowaga = Mathf.Atan(v * v * krzywizna / 9.81f) * Mathf.Rad2Deg;
            // tanh soft limit, sign flipped for roll: 11.5° with maxDeg 24 becomes 24·tanh(0.48) ≈
            // 10.7°, target −10.7°.
            float cel = -maxDeg * (float)System.Math.Tanh(rownowaga / maxDeg);
            // Natural frequency from the tau option; default 0.22 s gives about 4.55 rad/s.
            // Damping term 2·wn makes the filter critically damped, so lean settles without
            // overshoot.
            float wn = 1f / Mathf.Max(0.05f, TorOpcje.V("tau", 0.22f));
            // A long frame is capped at 0.25 s, then integrated in substeps of at most 0.02 s to
            // keep the explicit Euler step stable; dt 0.05 runs as 0.02, 0.02, 0.01.
            float krok = Mathf.Min(dt, 0.25f);
            while (krok > 1.0e-5f)
            {
                float k = Mathf.Min(krok, 0.02f);
                leanV += (wn * wn * (cel - lean) - 2f * wn * leanV) * k;
                lean += leanV * k;
                krok -= k;
            }
        }

        /// <summary>Nachylenie [%] odcinka [d−backM, d+fwdM] wokół awatara.</summary>
        public float GradeAheadPct(float backM = 10f, float fwdM = 10f)
        {
            if (path == null || path.TotalLength <= 0f) return 0f;
            float L = path.TotalLength;
            float d = PathD(visD);
            float a = d - Mathf.Max(0.5f, backM);
            float b = d + Mathf.Max(0.5f, fwdM);
            // On an open path the window is clipped to [0, L−0.5]; a span under 0.5 m returns 0.
            if (!path.loop) { a = Mathf.Max(a, 0f); b = Mathf.Min(b, L - 0.5f); }
            if (b - a < 0.5f) return 0f;
            float dy = path.SamplePos(b).y - path.SamplePos(a).y;
            // A 1 m rise over a 20 m span gives 5%.
            return dy / (b - a) * 100f;
        }

        private float PathD(float d)
        {
            if (path == null || path.loop) return d;
            float L = path.TotalLength;
            // Only on an open path when both the packet and the given distance run past the end:
            // with L 1000, d 1250 maps to 250.
            if (L > 0f && packetD > L + 0.5f && d > L + 0.5f)
                return Mathf.Repeat(d, L);
            return d;
        }

        /// <summary>Tryb deweloperski: napęd z suwaka zamiast telemetrii</summary>
        public bool DevDrive { get; private set; }
        /// <summary>0..100 gdy DevDrive</summary>
        public int DevThrottle { get; private set; }
        /// <summary>
        /// Dev speed = (throttle/100)²·devVmaxKmh/3.6; throttle 50 gives 125 km/h, about 34.7 m/s.
        /// </summary>
        public float devVmaxKmh = 500f;
        public void SetDevDrive(bool on)
        {
            if (DevDrive == on) return;
            DevDrive = on;
            // Rebasing the packet onto visD makes the correction target start where the avatar
            // already is, so toggling causes no jump.
            packetD = visD;
            packetV = 0f;
            packetT = Time.time;
            // Switching off zeroes speed and cadence until the next packet arrives; Paused is only
            // changed when switching on.
            if (!on) { CurrentSpeed = 0f; CurrentCadence = 0f; }
            else Paused = false;
        }
        public void SetDevThrottle(int t) { DevThrottle = Mathf.Clamp(t, 0, 100); }

        /// <summary>Ustala dystans bez płynnego dojazdu; awatar od razu na prawym pasie.</summary>
        public void TeleportTo(float d)
        {
            // packetV 0 makes the extrapolated target equal d, so the correction does not pull the
            // avatar away. SmoothSpeed is left unchanged.
            visD = d;
            packetD = d;
            packetV = 0f;
            packetT = Time.time;
            // Clearing yawInit keeps the fallback from reading the jump as a huge yaw rate.
            yawInit = false;
            yawRate = 0f;
            lean = 0f;
            leanVel = 0f;
            laneAngS = 0f;
            SteerAngle = 0f;
            laneNow = laneBase;
            lanePrev = laneNow;
            if (path != null && path.TotalLength > 0f)
            {
                Vector3 p; Quaternion r; path.Sample(PathD(visD), out p, out r);
                // Placed on the lane offset at once, matching laneNow = laneBase.
                transform.position = p + r * Vector3.right * laneNow
                    + Vector3.up * rideHeight;
                transform.rotation = r;
            }
        }

        void Start()
        {
            if (npcs == null) npcs = FindAnyObjectByType<NpcRiders>(FindObjectsInactive.Include);
            laneNow = laneBase;
            lanePrev = laneNow;
        }

        void OnEnable()
        {
            if (bridge != null) bridge.OnTelemetry += OnTelemetry;
        }

        void OnDisable()
        {
            if (bridge != null) bridge.OnTelemetry -= OnTelemetry;
        }

        void OnTelemetry(BridgeMsg m)
        {
            if (DevDrive) return;
            // Packets only overwrite target values; visD is changed by Update, never here.
            packetD = m.d;
            // Pauza/meta — prędkość 0.
            packetV = (m.paused || m.finished) ? 0f : m.v;
            packetT = Time.time;
            CurrentSpeed = packetV;
            // przy hold=1 kadencja nie jest zerowana mimo pauzy
            CurrentCadence = (m.paused && m.hold != 1) ? 0f : m.cadence;
            Paused = m.paused;
        }

        static float Alpha(float dt, float tau)
        {
            // Exponential blend factor, independent of frame rate: dt 1/60 with tau 0.6 gives
            // about 0.027. Tau is floored at 0.01 s.
            return 1f - Mathf.Exp(-dt / Mathf.Max(0.01f, tau));
        }

        /// <summary>Powrót na start trasy: zeruje dystans, wygładzenia
        /// i stan przechyłu.</summary>
        public void ResetToStart()
        {
            visD = 0f;
            packetD = 0f;
            packetV = 0f;
            packetT = Time.time;
            SmoothSpeed = 0f;
            SmoothCadence = 0f;
            yawInit = false;
            yawRate = 0f;
            lean = 0f;
            leanVel = 0f;
            laneAngS = 0f;
            SteerAngle = 0f;
            // Unlike TeleportTo, laneNow is kept; lanePrev is matched to it so the first lateral
            // speed is zero.
            lanePrev = laneNow;
            laneProfile = null;
            laneProfileChecked = false;
            onGrid = false;
            if (path != null && path.TotalLength > 0f)
            {
                // Placed at distance 0 on the path axis with no lane offset; Update moves it onto
                // the lane afterwards.
                Vector3 p; Quaternion r; path.Sample(0f, out p, out r);
                transform.position = p + Vector3.up * rideHeight;
                transform.rotation = r;
            }
        }

        /// <summary>
        /// Runs the whole Update step; inside FixedUpdate, Time.deltaTime returns the fixed step.
        /// </summary>
        public void WhenFixedUpdate() => Update();

        void Update()
        {
            float dt = Time.deltaTime;
            // Zero dt, for example with time scale 0, would divide by zero in the lateral speed,
            // so the frame is skipped.
            if (dt <= 0f) return;

            if (DevDrive)
            {
                float f = DevThrottle / 100f;
                CurrentSpeed = f * f * devVmaxKmh / 3.6f;
                // Cadence rises linearly from 55 to 105 rpm with throttle and is 0 at throttle 0.
                CurrentCadence = DevThrottle > 0
                    ? Mathf.Lerp(55f, 105f, DevThrottle / 100f) : 0f;
                Paused = false;
            }

            // Wygładzenie wielkości skalarnych niezależne od szybkości klatek.
            SmoothSpeed += (CurrentSpeed - SmoothSpeed) * Alpha(dt, speedTau);
            // Tiny leftover speed is zeroed once the source is stopped, so the avatar comes to
            // rest.
            if (SmoothSpeed < 0.02f && CurrentSpeed <= 0f) SmoothSpeed = 0f;

            float targetC = Mathf.Max(0f, CurrentCadence);
            SmoothCadence += (targetC - SmoothCadence) * Alpha(dt, cadenceTau);

            // Przewidywanie po wygładzonej prędkości i korekta do najnowszego pakietu.
            visD += SmoothSpeed * dt;
            if (!DevDrive)
            {
                // Age capped at 0.5 s, so a stalled feed extrapolates at most half a second:
                // packetD 1000, v 10, age 0.3 gives target 1003.
                float age = Mathf.Min(Time.time - packetT, 0.5f);
                float target = packetD + packetV * age;
                // Gaps over JumpSnapM are a warp or lap, not drift; yawInit is cleared so the
                // fallback does not read the jump as a turn.
                if (Mathf.Abs(target - visD) > JumpSnapM)
                {
                    // WARP/LAP to nie zwykła korekta — skok od razu.
                    visD = target;
                    yawInit = false;
                }
                else
                    visD = Mathf.Lerp(visD, target, Alpha(dt, 1f / Mathf.Max(0.01f, correction)));
            }
            else if (path != null && path.TotalLength > 0f && !path.loop)
                visD = Mathf.Min(visD, path.TotalLength - 0.5f);

            if (path != null && path.TotalLength > 0f)
            {
                // Płynny cel pasa: profil pasa trasy + laneExtra; pozycja dąży
                // do celu wygładzona, bez skoków.
                if (!laneProfileChecked && path != null)
                {
                    laneProfile = path.GetComponent<LaneProfile>();
                    biegPas = path.GetComponent<BiegPasProfil>();
                    laneProfileChecked = true;
                }
                // The lane profile, or laneBase without one, plus laneExtra.
                float lane = (laneProfile != null ? laneProfile.Lane(PathD(visD), laneBase) : laneBase) + laneExtra;
                bool hasRace = laneExtra > 0f;
                // In race mode the official lane replaces it unless it returns NaN.
                if (hasRace && biegPas != null)
                {
                    float ofic = biegPas.Lane(PathD(visD));
                    if (!float.IsNaN(ofic)) lane = ofic;
                }
                float wander = (Mathf.PerlinNoise(17.3f, visD * 0.008f) - 0.5f) * 2f * laneWander
                    * (hasRace ? 0.3f : 1f);
                // In a paceline the offset applies and wander shrinks to 15%.
                float target = lane + (InPaceline ? (PacelineOffset + wander * 0.15f) : wander);

                // Wolniejszy bot tuż przed nami — nie wjeżdżamy mu w plecy.
                if (npcs != null)
                {
                    // Checks only the first non-companion bot between 2 m behind and 9 m ahead
                    // that is not faster than us by 0.6 m/s or more. The target is held toward the
                    // axis: 0.15 m from it without a profile, 1.45 m inside the lane with one.
                    int n = npcs.FillShared(out NpcRiders.RiderSnapshot[] snaps);
                    for (int j = 0; j < n; j++)
                    {
                        if (snaps[j].companion) continue;
                        float ahead = snaps[j].d - visD;
                        if (ahead > -2f && ahead < 9f && snaps[j].v < SmoothSpeed + 0.6f)
                        {
                            if (laneProfile == null)
                                target = lane >= 0f ? Mathf.Min(target, 0.15f)
                                                    : Mathf.Max(target, -0.15f);
                            else
                                target = lane >= 0f
                                    ? Mathf.Min(target, lane - 1.45f)
                                    : Mathf.Max(target, lane + 1.45f);
                            break;
                        }
                    }
                }

                // Linia startu: własny slot na linii; wpięcie w slot bez wygładzania.
                if (StartLine.Active)
                {
                    // The grid slot overrides every other target; onGrid makes the first frame
                    // snap into it.
                    target = StartLine.SelfLane(path);
                    if (!onGrid) { onGrid = true; laneNow = target; }
                }
                else
                {
                    onGrid = false;
                }

                // 0.35 s on the grid or in a paceline, laneTau otherwise.
                laneNow += (target - laneNow) * Alpha(dt, onGrid ? 0.35f : (InPaceline ? 0.35f : laneTau));
                // On the grid lanePrev follows laneNow, so lateral speed and body skew stay zero.
                if (onGrid) lanePrev = laneNow;

                // skos ciała od prędkości zmiany pasa
                float latV = (laneNow - lanePrev) / dt;
                lanePrev = laneNow;
                // Skew angle from lateral and forward speed, forward floored at 0.5 m/s: 0.5 m/s
                // sideways at 10 m/s gives about 2.9°, capped at ±25°.
                float target2 = Mathf.Clamp(Mathf.Atan2(latV, Mathf.Max(0.5f, SmoothSpeed)) * Mathf.Rad2Deg, -25f, 25f);

                // 0.18 s of travel by default: 10 m/s gives 1.8 m, capped at 8 m.
                float wyprzM = Mathf.Clamp(SmoothSpeed * TorOpcje.V("wyprz", 0.18f), 0f, 8f);
                Vector3 bodyPos;
                Quaternion bodyRot;
                float rotBlend;
                if (path.SampleTor(PathD(visD), laneNow, hasRace, wyprzM,
                        out Vector3 torPos, out Quaternion torRot, out float torYaw, out float torKrzyw, out float torTempo))
                {
                    bodyPos = torPos;
                    // TempoLinii eases toward the tor tempo over 0.1 s; vToru is the speed along
                    // the tor line used for yaw rate and lean.
                    TempoLinii += (torTempo - TempoLinii) * Alpha(dt, 0.1f);
                    float vToru = SmoothSpeed * TempoLinii;
                    laneAngS += (target2 - laneAngS) * Alpha(dt, 0.25f);
                    bodyRot = torRot * Quaternion.Euler(0f, laneAngS, 0f);
                    // torYaw·vToru in radians per second becomes deg/s.
                    yawRate += (torYaw * vToru * Mathf.Rad2Deg - yawRate) * Alpha(dt, 0.12f);
                    PrzechylToru(ref lean, ref leanVel, torKrzyw, vToru, dt,
                        hasRace ? TorOpcje.V("biegacz", 8f) : TorOpcje.V("lean", 24f));
                    // Resets the fallback's yaw history so a later switch to the fallback starts
                    // without a spike.
                    yawInit = false;
                    // Time constant 1/60 s: at 60 fps each frame covers about 63% of the rotation
                    // gap.
                    rotBlend = Alpha(dt, 1f / 60f);
                }
                else
                {
                    // bez toru: kurs z cięciwy trasy przed awatarem
                    path.Sample(PathD(visD), out Vector3 p, out Quaternion r);
                    // Heading comes from a chord centred ahead of the avatar, not from the tangent
                    // under it; a chord under 2 cm falls back to the path rotation.
                    float aheadM = Mathf.Clamp(SmoothSpeed * lookAheadTime, lookAheadMin, lookAheadMax);
                    float dAhead = PathD(visD) + aheadM;
                    float w = Mathf.Max(0.5f, headingWindow);
                    Vector3 chord = path.SamplePos(dAhead + w) - path.SamplePos(dAhead - w);
                    Quaternion face = chord.sqrMagnitude > 0.0004f
                        ? Quaternion.LookRotation(chord.normalized, Vector3.up) : r;
                    float yaw = face.eulerAngles.y;
                    if (!yawInit) { prevYaw = yaw; yawInit = true; }
                    // Yaw rate from the heading change per frame; DeltaAngle handles the 0/360
                    // wrap.
                    float rate = Mathf.DeltaAngle(prevYaw, yaw) / dt;
                    prevYaw = yaw;
                    yawRate += (rate - yawRate) * Alpha(dt, leanTau);
                    float targetLean = Mathf.Clamp(-yawRate * SmoothSpeed * leanGain, -leanMax, leanMax);
                    lean += (targetLean - lean) * Alpha(dt, leanTau);
                    bodyPos = p + r * Vector3.right * laneNow;
                    bodyRot = face * Quaternion.Euler(0f, target2, 0f);
                    // Tor-only state is reset so a later return to the tor branch starts from
                    // rest.
                    leanVel = 0f;
                    laneAngS = target2;
                    TempoLinii = 1f;
                    rotBlend = Alpha(dt, 1f / Mathf.Max(0.01f, turnSmoothing));
                }

                float steerTarget = Mathf.Clamp(yawRate * steerGain, -steerMax, steerMax);
                SteerAngle += (steerTarget - SteerAngle) * Alpha(dt, steerTau);
                // Lean is a roll about the body's forward axis, applied after heading and skew.
                Quaternion finalRot = bodyRot * Quaternion.Euler(0f, 0f, lean);
                transform.position = bodyPos + Vector3.up * rideHeight;
                transform.rotation = Quaternion.Slerp(transform.rotation, finalRot, rotBlend);
                // Skips the linear fallback below.
                return;
            }

            // fallback liniowy
            transform.position = new Vector3(0f, transform.position.y, visD);
        }

        /// <summary>Stan przechyłu i skrętu klona liczony poza awatarem
        /// (parametry brane z wzorcowego RiderController).</summary>
        public struct PrzechylKlona
        {
            /// <summary>
            /// tempo is the turning rate in deg/s; leanV is lean velocity, used only by KrokTor's
            /// second-order filter.
            /// </summary>
            public float tempo;
            public float lean;
            public float steer;
            public float leanV;

            /// <summary>
            /// Mirrors the fallback model: without a template it uses its own defaults. Curvature
            /// is read at the look-ahead point.
            /// </summary>
            public void Krok(RoadPath path, float d, float v, float dt, RiderController wzor)
            {
                if (dt <= 0f) return;
                float g = wzor != null ? wzor.leanGain : 0.07f;
                float κ = wzor != null ? wzor.leanMax : 14f;
                float τ = wzor != null ? wzor.leanTau : 0.5f;
                float wzmSkretu = wzor != null ? wzor.steerGain : 0.12f;
                float skr = wzor != null ? wzor.steerMax : 8f;
                float st = wzor != null ? wzor.steerTau : 0.22f;
                float dp = wzor != null ? Mathf.Clamp(v * wzor.lookAheadTime, wzor.lookAheadMin, wzor.lookAheadMax) : Mathf.Clamp(v * 0.3f, 1.2f, 6f);
                float w = wzor != null ? Mathf.Max(0.5f, wzor.headingWindow) : 6f;
                float kr = RiderController.KrzywiznaDegNaM(path, d + dp, w);
                // 2 deg/m at 10 m/s gives a target of 20 deg/s; negative speed counts as 0.
                float cel = kr * Mathf.Max(0f, v); // deg/s
                tempo = (float)GarvoRia.Core.RuchKolarzaModel.Krok(tempo, cel, dt, τ);
                lean = (float)GarvoRia.Core.RuchKolarzaModel.Krok(lean, GarvoRia.Core.RuchKolarzaModel.PrzechylCel(tempo, v, g, κ), dt, τ);
                steer = (float)GarvoRia.Core.RuchKolarzaModel.Krok(steer, Mathf.Clamp(tempo * wzmSkretu, -skr, skr), dt, st);
            }

            /// <summary>
            /// Tor variant: lean comes from the curvature ahead, tempo from the curvature here
            /// converted from radians to degrees per second.
            /// </summary>
            public void KrokTor(float krzywizna, float krzywiznaPrzed, float v, float dt)
            {
                if (dt <= 0f) return;
                RiderController.PrzechylToru(ref lean, ref leanV, krzywiznaPrzed, v, dt, TorOpcje.V("lean", 24f));
                tempo = (float)GarvoRia.Core.RuchKolarzaModel.Krok(tempo, krzywizna * Mathf.Max(0f, v) * 57.29578f, dt, 0.12);
                steer = (float)GarvoRia.Core.RuchKolarzaModel.Krok(steer, Mathf.Clamp(tempo * 0.12f, -8f, 8f), dt, 0.22);
            }

            /// <summary>
            /// Clears all four states, for example before a clone restarts.
            /// </summary>
            public void Zeruj() { tempo = 0f; lean = 0f; leanV = 0f; steer = 0f; }
        }
    }
}
