using System;
using System.Collections.Generic;
using UnityEngine;
using GarvoRia.Core;

namespace GarvoRia
{
    /// <summary>
    /// Animator kolarza dobierany do tego, co AKTUALNIE naciska zawodnik —
    /// Idle (brak pedalowania), Easy (ponizej progu Easy), Medium (pomiedzy),
    /// Hard (stojka, powyzej progu Hard, gdy allowStanding).
    ///  - kadencja -> speed animacji (wzgledem natywnej kadencji klipu)
    ///  - progi moc->stan: od FTP, fallback [W] gdy FTP nieznane
    ///  - histereza stanu + dluzszy hold Hard: brak migotania stojki
    ///  - wybieg przy jezdzie -> freeze w ostatniej pozie
    /// </summary>
    public class CyclistAnimator : MonoBehaviour
    {
        public RiderController rider;
        public BridgeClient bridge;
        public Animator[] animators;
        [Tooltip("Fallback [W] gdy FTP nieznane: ponizej Easy")]
        public float easyBelowW = 170f;
        [Tooltip("Fallback [W] gdy FTP nieznane: powyzej Hard (stojka)")]
        public float hardAboveW = 350f;
        [Tooltip("Easy ponizej tego ulamka FTP")]
        public float easyBelowFtp = 0.7f;
        [Tooltip("Hard (STOJKA) powyzej tego ulamka FTP — " +
                 "1,5 x FTP = sprint/zryw, nie tempo")]
        public float hardAboveFtp = 1.5f;
        [Tooltip("Stojka NIGDY ponizej tylu watow, nawet przy niskim FTP")]
        public float hardMinW = 320f;
        [Tooltip("Ile sekund moc musi trzymac sie nad progiem, " +
                 "zanim kolarz wstanie z siodla")]
        public float hardHoldSec = 2f;
        [Tooltip("NIEUŻYWANE od s137 (tempo liczone z natywnej kadencji klipu) — pole zostaje, " +
                 "bo scena ma je zserializowane")]
        public float animCadence = 80f; // nieuzywane — tempo liczone z RZECZYWISTEGO klipu
        [NonSerialized] public float coastBelowW = 5f;
        [NonSerialized] public float coastDelaySec = 0.6f;
        [NonSerialized] public bool allowStanding;
        public bool Pedaling { get; private set; } = true;
        public float Wysilek01 { get; private set; }   // [0-1]

        string state = "";
        string pending = "";
        float animSpeed = 1f;
        float lastCad;         // ostatnia kadencja > 1 rpm
        float lastCadT = -999f;
        [Tooltip("Ile sekund nowy stan musi sie utrzymac, " +
                 "zanim przelaczymy animacje (anty-migotanie)")]
        public float stateHysteresisSec = 1f;
        readonly Dictionary<string, float> nativeRpm = new Dictionary<string, float>(); // rpm klipu przy speed=1
        [Tooltip("Opcjonalnie: rower na komponencie Animation (Legacy) — klipy Idle/Easy/Medium/Hard")]
        public Animation legacyBike;
        float appliedSpeed = -1f, appliedBikeSpeed = -1f;  // apply-on-change
        public const float CoastPoseMinMs = 1f;
        public const float PedalFadeSec = 0.15f; // przejscie miedzy stanami pedalowania

        public static bool IsPedal(string st) => st == "Easy" || st == "Medium" || st == "Hard";
        /// <summary>
        /// Length in seconds of one animation loop per state at speed 1: Hard 0.6667, Idle 1.3333,
        /// everything else 1. AnimSpeedFor repeats these values inline, so the two must change
        /// together.
        /// </summary>
        public static float LoopLen(string st) => st == "Hard" ? 0.6667f : (st == "Idle" ? 1.3333f : 1f);

        public static void CrossFadeLegs(Animator a, string from, string to, float fade)
        {
            if (a == null) return;
            if (IsPedal(from) && IsPedal(to) && a.isActiveAndEnabled && a.runtimeAnimatorController != null)
            {
                var info = a.IsInTransition(0) ? a.GetNextAnimatorStateInfo(0) : a.GetCurrentAnimatorStateInfo(0);
                // The pedal phase is carried in crank revolutions, not loop fraction, because
                // Medium and Hard loops hold two revolutions. Example: Medium at normalizedTime
                // 0.3 gives phase 0.6 of a crank turn.
                float phase = Mathf.Repeat(Mathf.Repeat(info.normalizedTime, 1f) * RevsPerLoop(from), 1f);
                // The phase is mapped back into the target loop as a fixed-time offset, so the
                // legs continue mid-stroke instead of restarting the cycle. Example: phase 0.6
                // into Hard is 0.6 / 2 * 0.6667 = 0.2 s.
                a.CrossFadeInFixedTime(to, PedalFadeSec, 0, phase / RevsPerLoop(to) * LoopLen(to));
            }
            else a.CrossFadeInFixedTime(to, fade);
        }

        /// <summary>
        /// Example: Hard at 90 rpm gives rpmAtSpeedOne = 2 * 60 / 0.6667 = 180, so speed 0.5. Idle
        /// is 1 * 60 / 1.3333 = 45 rpm.
        /// </summary>
        public static float AnimSpeedFor(string state, float cadRpm, float min = 0.5f, float max = 2.6f)
        {
            // rpm przy speed=1 = obroty na petle * 60 / dlugosc petli.
            bool hard = !string.IsNullOrEmpty(state) && state.IndexOf("Hard", StringComparison.OrdinalIgnoreCase) >= 0;
            bool idle = !string.IsNullOrEmpty(state) && state.IndexOf("Idle", StringComparison.OrdinalIgnoreCase) >= 0;
            float loop = hard ? 0.6667f : (idle ? 1.3333f : 1f);
            float rpmAtSpeedOne = RevsPerLoop(state) * 60f / loop;
            // At cadence 1 rpm or below, speed falls back to 1 before clamping, so a zero cadence
            // never stops the loop here.
            return Mathf.Clamp(cadRpm > 1f ? cadRpm / rpmAtSpeedOne : 1f, min, max);
        }

        /// <summary>
        /// Matching is by substring, so any state name containing Medium or Hard counts 2
        /// revolutions per loop. Null, empty and every other name count 1.
        /// </summary>
        static int RevsPerLoop(string st) => string.IsNullOrEmpty(st) ? 1
            : (st.IndexOf("Medium", StringComparison.OrdinalIgnoreCase) >= 0 ? 2
            : (st.IndexOf("Hard",   StringComparison.OrdinalIgnoreCase) >= 0 ? 2 : 1));

        /// <summary>Natywna kadencja klipu stanu (rpm przy speed=1), zmierzona z RZECZYWISTEGO
        /// klipu (dlugosc klipu i liczba obrotow na petle).</summary>
        float NativeRpm(string st)
        {
            // The result is cached per state name for the lifetime of the component, so clips that
            // change at runtime are not measured again.
            if (nativeRpm.TryGetValue(st, out float v)) return v;
            float len = 0f;
            foreach (var a in animators)
            {
                if (a == null || a.runtimeAnimatorController == null) continue;
                foreach (var clip in a.runtimeAnimatorController.animationClips)
                {
                    // The first clip on the first usable animator whose name contains the state
                    // name wins. Clips of 0.05 s or shorter are ignored.
                    if (clip != null && clip.name.IndexOf(st, StringComparison.OrdinalIgnoreCase) >= 0
                        && clip.length > 0.05f) { len = clip.length; break; }
                }
                if (len > 0f) break;
            }
            int revs = RevsPerLoop(st);
            // With no matching clip, this falls back to 60 rpm per revolution. Example: a 1.0 s
            // Medium clip gives 2 * 60 / 1 = 120 rpm.
            v = len > 0.05f ? revs * 60f / len : 60f * revs;
            nativeRpm[st] = v;
            Debug.Log($"[kolarz] klip {st}: {len:F2} s / {revs} obr. → natywna kadencja {v:F0} rpm " +
                $"(tempo animacji = kadencja / {v:F0})");
            return v;
        }

        float ftpW;  // FTP z PlayerPrefs lub z wp_profile
        CoastDetector coast;

        void OnEnable()
        {
            ftpW = PlayerPrefs.GetFloat("bramevel.ftp", 0f);
            if (bridge != null)
            {
                bridge.OnTelemetry += OnTelemetry;
                bridge.OnWpProfile += OnWpProfile;
            }
            // The detector is built once with the thresholds that apply at first enable. Later
            // changes to coastBelowW or coastDelaySec do not rebuild it.
            coast ??= new CoastDetector(coastBelowW, coastDelaySec);
            coast.Reset();
            Pedaling = true;
        }
        void OnDisable() { if (bridge != null) { bridge.OnTelemetry -= OnTelemetry; bridge.OnWpProfile -= OnWpProfile; } }
        void OnTelemetry(BridgeMsg m) => lastPower = m.power3s;
        void OnWpProfile(BridgeMsg m) { if (m.profileFtp > 0f) ftpW = m.profileFtp; }

        public float EasyBelow => ftpW > 0f ? ftpW * easyBelowFtp : easyBelowW;
        /// <summary>
        /// With a known FTP, standing needs at least hardMinW. Example: FTP 200 gives max(300, 320)
        /// = 320 W. Without an FTP, the flat watt fallbacks are used.
        /// </summary>
        public float HardAbove => ftpW > 0f ? Mathf.Max(ftpW * hardAboveFtp, hardMinW) : hardAboveW;

        float lastPower;
        float pendingT;

        void Update()
        {
            bool speeding = rider != null && ((!rider.Paused && rider.SmoothSpeed > 0.5f) ||
                GarvoRia.StartLine.Active);  // start: korby kreca sie juz na linii startu

            if (coast == null) coast = new CoastDetector(coastBelowW, coastDelaySec);
            bool driving = rider != null && rider.DevDrive;
            // In dev-drive mode any throttle counts as 100 W, only so that coast detection sees
            // pedaling. State selection below still uses lastPower.
            float power = driving ? (rider.DevThrottle > 0 ? 100f : 0f) : lastPower;
            Pedaling = coast.Update(power, Time.deltaTime);
            Wysilek01 = driving ? Mathf.Clamp01(rider.DevThrottle / 60f)
                : (float)RuchKolarzaModel.Wysilek01(lastPower, ftpW);

            // Wybieg przy predkosci > 1 m/s: poza zostaje zamrozona w ostatnim stanie pedalowania.
            bool wantPedal = speeding && Pedaling;
            // Coasting above 1 m/s keeps a pedal pose frozen. At lower speed, or on the start
            // line, the rider drops to Idle instead.
            bool coastPose = !wantPedal && rider != null && !rider.Paused
                && rider.SmoothSpeed > 1.0f && !GarvoRia.StartLine.Active;
            // Stojka tylko z flaga allowStanding i przy mocy na progu Hard.
            bool standing = allowStanding && lastPower >= HardAbove;
            // The coast pose keeps the current pedal state. If the rider was not pedaling, it uses
            // Easy, so the frozen frame is always a pedaling frame.
            string want = coastPose ? (IsPedal(state) ? state : "Easy")
                : (!wantPedal ? "Idle"
                : (standing ? "Hard" : (lastPower <= EasyBelow ? "Easy" : "Medium")));

            // histereza: nowy stan musi sie utrzymac stateHysteresisSec, Hard dluzej (hardHoldSec).
            // Wejscie i wyjscie z Idle bez zwloki.
            if (want != state)
            {
                // The timer restarts whenever the wanted state changes, so every candidate must
                // hold for its full time uninterrupted.
                if (want != pending) { pending = want; pendingT = 0f; }
                pendingT += Time.deltaTime;
                float hold = want == "Hard" ? Mathf.Max(stateHysteresisSec, hardHoldSec) : stateHysteresisSec;
                // The first state, and any switch into or out of Idle, applies at once. Only
                // switches between pedal states wait for the hold time.
                if (state != "" && want != "Idle" && state != "Idle" && pendingT < hold)
                    want = state;  // trzymaj dotychczasowa nogi
            }

            float cad = rider != null ? Mathf.Max(0f, rider.SmoothCadence) : 0f;
            // When cadence briefly drops out while pedaling, the last real cadence is kept for 3
            // s, then 85 rpm is used.
            if (cad > 1f) { lastCad = cad; lastCadT = Time.time; }
            else if (wantPedal)
                cad = Time.time - lastCadT < 3f && lastCad > 1f ? lastCad : 85f;

            // Tempo animacji = kadencja / natywna kadencja klipu stanu, zmiany przez MoveTowards.
            // Wybieg -> speed=0 zostawia ostatnia poze, bez resetu cyklu.
            float nativeRpm = NativeRpm(want == "Idle" ? "Medium" : want);
            float targetSpeed = coastPose ? 0f
                : (!wantPedal ? 1f : Mathf.Clamp(cad > 1f ? cad / Mathf.Max(1f, nativeRpm) : 1f, 0.5f, 2.6f));
            // Duzy wzrost tempa szybko, reszta powoli.
            float accel = targetSpeed - animSpeed > 0.4f ? 4f : (coastPose ? 1.2f : 0.8f);
            animSpeed = Mathf.MoveTowards(animSpeed, targetSpeed, accel * Time.deltaTime);

            bool stateChanged = state != want;
            if (stateChanged && IsPedal(state) && IsPedal(want))
                animSpeed *= NativeRpm(state) / Mathf.Max(1f, NativeRpm(want));
            bool speedChanged = Mathf.Abs(animSpeed - appliedSpeed) > 0.0005f;  // nie wolaj co klatke tego samego
            if (speedChanged || stateChanged)
            {
                foreach (var anim in animators)
                {
                    if (anim == null) continue;
                    if (speedChanged) anim.speed = animSpeed;
                    if (stateChanged) CrossFadeLegs(anim, state, want, 0.35f);
                }
                if (speedChanged) appliedSpeed = animSpeed;
            }
            // Rower w Animation Legacy: ten sam speed co zawodnik, zatrzymany gdy zawodnik nie pedaluje.
            if (legacyBike != null)
            {
                // The legacy bike stops completely whenever the rider is not pedaling, including
                // while coasting.
                float lb = wantPedal ? animSpeed : 0f;
                if (Mathf.Abs(lb - appliedBikeSpeed) > 0.0005f)  // ten sam idiom zmian co wyżej
                {
                    foreach (AnimationState st in legacyBike) st.speed = lb;
                    appliedBikeSpeed = lb;
                }
                // This restarts the default clip if playback has stopped, so the bike speed set
                // above has a playing state to act on.
                if (!legacyBike.isPlaying && legacyBike.clip != null) legacyBike.Play(legacyBike.clip.name);
            }
            state = want;
        }
    }
}
