/*
 * Each LateUpdate, while any child renderer is visible, this component poses the bike's legacy
 * Animation to match the human Animator's state and progress, then spins the wheels from a linear
 * speed and turns the front ones. Start caches the renderers, poses the bike once from the "Easy"
 * clip, and records each wheel's rest rotation and whether it steers. Speed and steer come from
 * the rider, or from overrideSpeed and overrideSteer when overrideSpeed is zero or more. Each
 * wheel's rotation is rebuilt from its cached rest rotation every frame rather than added to its
 * current rotation.
 */
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Synchronizuje czlowieka z rowerem:
    /// - animacja bike (Idle/Easy/Medium/Hard) = ta sama co u czlowieka (klipy z odpowiednikami ruchu),
    /// - kola = telemetria ridera (kat z promienia, skret kol przednich z RiderController.SteerAngle).
    /// </summary>
    public class BikeSync : MonoBehaviour
    {
        public RiderController rider;
        [Tooltip("Animator czlowieka ze stanami Idle/Easy/Medium/Hard")]
        public Animator human;
        [Tooltip("Animation roweru z klipami dodanymi pod nazwami Idle/Easy/Medium/Hard")]
        public Animation bike;
        [Tooltip("Dummy_RB_Rear_Wheel + Dummy_RB_Handlebar/Dummy_RB_Front_Wheel")]
        public Transform[] wheels;
        public float wheelRadius = 0.34f;
        [Tooltip("NPC: predkosc [m/s] zamiast telemetrii ridera (-1 = uzyj ridera)")]
        public float overrideSpeed = -1f;
        [System.NonSerialized] public float overrideSteer;
        /// <summary>
        /// Obroty kola na sekunde.
        /// </summary>
        [System.NonSerialized] public float ObrotyNaS;
        [Tooltip("Korekta fazy pedalowania wzgledem nog (0..1 cyklu)")]
        public float phaseOffset;
        Quaternion[] wheelBase;
        bool[] wheelSteers;
        float wheelAngle;
        bool promienLog;
        string current = "Easy";
        string applied;
        Renderer[] visRends;
        void Start()
        {
            visRends = GetComponentsInChildren<Renderer>(true);
            // Gives the bike a defined pose before the first LateUpdate drives it; each lookup is
            // null-checked, so a bike without an "Easy" clip is left as it is.
            if (bike != null && bike["Easy"] != null && bike["Easy"].clip != null)
                bike["Easy"].clip.SampleAnimation(bike.gameObject, 0f);
            // The array has length 0 when wheels is null; null entries keep a default rotation and
            // are skipped in LateUpdate.
            wheelBase = new Quaternion[wheels != null ? wheels.Length : 0];
            wheelSteers = new bool[wheelBase.Length];
            for (int i = 0; i < wheelBase.Length; i++)
                if (wheels[i] != null)
                {
                    wheelBase[i] = wheels[i].localRotation;
                    string nm = wheels[i].name;
                    // Steering is chosen by name: for example "Dummy_RB_Front_Wheel" steers and
                    // "Dummy_RB_Rear_Wheel" does not.
                    wheelSteers[i] = nm.Contains("Handlebar") || nm.Contains("Front");
                }
        }
        static readonly string[] States = { "Idle", "Easy", "Medium", "Hard" };
        /// <summary>
        /// Same order as States, so a matching index gives the state name.
        /// </summary>
        static readonly int[] StateHashes = { Animator.StringToHash("Idle"), Animator.StringToHash("Easy"), Animator.StringToHash("Medium"), Animator.StringToHash("Hard") };
        void LateUpdate()
        {
            if (bike == null) return;
            // Gdy zaden renderer nie jest widoczny (poza kamera), nic nie liczymy.
            if (visRends != null && visRends.Length > 0)
            {
                bool widoczny = false;
                for (int i = 0; i < visRends.Length; i++)
                    if (visRends[i] != null && visRends[i].isVisible) { widoczny = true; break; }
                // This return also skips the wheel update, so wheelAngle stops advancing while the
                // bike is off-screen.
                if (!widoczny) return;
            }
            if (human != null && human.isActiveAndEnabled && human.runtimeAnimatorController != null)
            {
                // Animacja roweru = 1:1 stan i postep animacji czlowieka (hash-compare zawsze,
                // bez ciaglych string-porownan w LateUpdate). Zmiana stanu tylko przy zmianie klipu.
                var st = human.GetCurrentAnimatorStateInfo(0);
                // Past the midpoint of a transition the bike follows the target state, so it
                // switches clips halfway through the blend.
                if (human.IsInTransition(0) && human.GetAnimatorTransitionInfo(0).normalizedTime >= 0.5f)
                    st = human.GetNextAnimatorStateInfo(0);
                int sh = st.shortNameHash;
                // A hash matching none of the four states leaves current unchanged, starting from
                // "Easy".
                for (int si = 0; si < StateHashes.Length; si++)
                    if (sh == StateHashes[si]) { current = States[si]; break; }
                AnimationState bs = bike[current];
                if (bs != null)
                {
                    // Clips are enabled and weighted only when the state changes; speed 0 stops
                    // the clip advancing on its own, because its time is set by hand below.
                    if (applied != current)
                    {
                        foreach (AnimationState s in bike)
                        {
                            s.enabled = s.name == current;
                            s.weight = s.name == current ? 1f : 0f;
                        }
                        bs.speed = 0f;
                        applied = current;
                    }
                    // A looping human state's normalized time grows past 1, so it is wrapped: 2.7
                    // plus an offset of 0.5 gives 3.2, which becomes 0.2.
                    bs.normalizedTime = Mathf.Repeat(st.normalizedTime + phaseOffset, 1f);
                    bike.Sample();
                }
            }

            // Predkosc liniowa: override (NPC) albo telemetria ridera.
            float speed = overrideSpeed >= 0f
                ? overrideSpeed
                : (rider != null ? rider.SmoothSpeed * rider.TempoLinii : 0f);
            // The radius for all wheels is taken from the first wheel, with wheelRadius passed as
            // the second argument.
            float r = ZawodnikV2.PromienKola(wheels != null && wheels.Length > 0 ? wheels[0] : null, wheelRadius);
            // Logs once per instance, the first frame speed exceeds 1 m/s.
            if (!promienLog && speed > 1f)
            {
                promienLog = true;
                if (overrideSpeed < 0f)
                    Debug.Log($"[kola] promień koła {r:F3} m (pole sceny {wheelRadius:F2} m): prędkość obwodowa / jazda = {r / Mathf.Max(0.01f, wheelRadius):F2} przy starym polu, 1,00 przy promieniu ze skali");
            }
            // Kat kola z predkosci liniowej i promienia.
            ObrotyNaS = speed / Mathf.Max(0.01f, r) / (2f * Mathf.PI);
            // The same 14.7 rad/s is about 842 degrees per second, scaled by the frame time and
            // wrapped into 0 to 360.
            wheelAngle = Mathf.Repeat(wheelAngle + (speed / Mathf.Max(0.01f, r)) * Mathf.Rad2Deg * Time.deltaTime, 360f);

            // Skret kol przednich: z ridera albo override (NPC).
            if (wheelBase == null) return;
            // Uses the same overrideSpeed test as the speed, so speed and steer come from the same
            // source.
            float steer = overrideSpeed < 0f
                ? (rider != null ? rider.SteerAngle : 0f)
                : overrideSteer;
            for (int i = 0; i < wheelBase.Length && i < wheels.Length; i++)
            {
                if (wheels[i] == null) continue;
                // Kolo: baza x obrot wokol osi (-x = zgodnie z ruchem)
                var rot = Quaternion.AngleAxis(-wheelAngle, Vector3.right);
                // The steer yaw is applied about the wheel's rest up axis, and the spin about the
                // steered x axis. With zero steer, the yaw is skipped.
                wheels[i].localRotation = (wheelSteers != null && i < wheelSteers.Length && wheelSteers[i] && steer != 0f)
                    ? wheelBase[i] * Quaternion.AngleAxis(steer, Vector3.up) * rot
                    : wheelBase[i] * rot;
            }
        }
    }
}
