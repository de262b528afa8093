/*
 * Layers a procedural pose over the Animator's output every LateUpdate. It bends the torso
 * forward, drives both arms with two-bone IK to grip points on the bike, lowers the head, narrows
 * the stance and adds breathing, shoulder sway and head motion. A blend weight w eases toward 0
 * (road) or 1 (aero) over fadeSec, and every offset is scaled by it. On bikes with
 * Chwyt_Aero/Chwyt_Szosa grips the target comes from riding speed or a forced pose and the
 * triathlon posture is used. Otherwise a garage PlayerPrefs key decides and fixed spine angles
 * apply. Offsets stack in world space, so the order is fixed: torso, breathing, arms against the
 * moved shoulders, head, then feet.
 */
using UnityEngine;

namespace GarvoRia
{
    // Widoczna pozycja kolarza: nakładka na animację — tułów do przodu, ręce na lemondkę
    // (IK względem Chwyt_Aero_L/R), głowa do pochylenia.
    // Obroty w świecie: q = Δ · q (Δ = q_new · inverse(q_anim)).
    public class AeroPose : MonoBehaviour
    {
        /// <summary>
        /// Bones and bike anchors are matched by exact name in Awake; any may stay null, and each
        /// user checks its own before touching it.
        /// </summary>
        private Transform pelvis;
        private Transform thighL, thighR;
        private Transform spine1, spine2, spine3, neck, head;
        private Transform clavL, clavR, upL, upR, loL, loR, handL, handR;
        // Rower z lemondką: cele chwytu (Chwyt_Aero/Chwyt_Szosa) i kotwice łokci (Lokiec_Aero)
        // pochodzą z modelu roweru.
        private Transform aeroL, aeroR, szosaL, szosaR, lokL, lokR;
        /// <summary>
        /// Searched among children including inactive ones; may be null, which Jedzie treats as
        /// "riding".
        /// </summary>
        private Animator anim;
        private BikeSync bike;
        /// <summary>
        /// Current aero blend in 0..1, stepped toward its target in LateUpdate and used as the
        /// weight by Rot, PozycjaTri, KuLokciowi and the shoulder offsets.
        /// </summary>
        private float w;

        // Skręt i przechył podawane z zewnątrz, gdy nie ma własnego RiderController.
        [System.NonSerialized] public float zakretZewn;
        [System.NonSerialized] public float leanZewn;

        /// <summary>
        /// Supplies Wysilek01 effort to OddechTeraz for non-clone riders; without it effort
        /// defaults to 0.25.
        /// </summary>
        private CyclistAnimator kolarz;
        /// <summary>
        /// Breath phase kept in [0,1); it starts at rSeed so that riders spawned together do not
        /// breathe in step.
        /// </summary>
        private float rFaza;
        /// <summary>
        /// Per-instance value in [0,1), seeding breath phase, breath tempo and the head-noise
        /// offset.
        /// </summary>
        private float rSeed;

        /// <summary>
        /// These four angles are used only on bikes without grips, each multiplied by w and applied
        /// about transform.right.
        /// </summary>
        [Header("Kąty tułowia [°] (świat, względem osi kolarza)")]
        public float spine2Deg = 8f;
        public float spine3Deg = 10f;
        public float neckDeg = -12f;
        public float headDeg = -8f;

        [Header("Łokcie (hint IK)")]
        [Tooltip("Ile łokcie schodzą w dół (1 = pełna oś w dół)")]
        public float hintDown = 1f;
        [Tooltip("Ile łokcie uciekają na zewnątrz")]
        public float hintOut = 0.35f;

        /// <summary>
        /// Time for w to travel the whole 0→1 range; at 0.5 w moves 2 per second, about 0.033 per
        /// frame at 60 fps.
        /// </summary>
        public float fadeSec = 0.5f;

        [Tooltip("Rower z lemondką: ile łokcie uciekają na zewnątrz w pozycji aero (wąsko, na podkładkach)")]
        public float hintOutAero = 0.12f;

        [Header("Pozycja triathlonowa (rower z lemondką)")]
        [Tooltip("Kąt prostych pleców do poziomu [°]")]
        public float plecyDeg = 6f;
        [Tooltip("Pochylenie miednicy do przodu [°] (uda kompensowane — stopy na pedałach)")]
        public float miednicaDeg = 45f;
        [Tooltip("Ile prostować kręgosłup (1 = jedna prosta linia)")]
        public float prostowanie = 1f;
        [Tooltip("Szyja poniżej linii pleców [°] — głowa nisko, w ramionach")]
        public float szyjaDeg = 24f;
        [Tooltip("Pochylenie głowy względem animacji [°] (+ = w dół)")]
        public float glowaDeg = 4f;
        [Tooltip("Uniesienie barków (obojczyki w górę) [°]")]
        public float barkiUniesDeg = 22f;
        [Tooltip("Wysunięcie barków do przodu [°]")]
        public float barkiPrzodDeg = 14f;

        [Header("Stopy (1.1.2)")]
        [Tooltip("Rozstaw stóp względem klipu pedałowania: 1 = jak w animacji, 0,75 = stopy o 25 % bliżej osi roweru (Zenon #44 po etapie 5: „rozstaw stóp kolarza za szeroki”). Kolana idą za stopami przez IK nóg, obrót stopy z animacji.")]
        [Range(0.5f, 1f)] public float rozstawStop = 0.75f;

        // Ręczne wymuszenie pozy (-1 = decyduje prędkość).
        [System.NonSerialized] public int wymusPoze = -1;

        // Wysiłek klona podawany z zewnątrz (-1 = brak, wartość domyślna).
        [System.NonSerialized] public float wysilekZewn = -1f;

        // Klon: prędkość narzucona przez BikeSync.overrideSpeed.
        private bool Klon => bike != null && bike.overrideSpeed >= 0f;

        // Ruch (oddech, barki, głowa) włączany ustawieniem „ruch”;
        // klon rusza się tylko w zasięgu 45 m od kamery.
        private static Vector3 camPoz; private static bool camJest; private static int camKlatka = -1;
        /// <summary>
        /// Gates all breathing, sway and head motion. Clones move only within 45 m of the main
        /// camera. The camera position is cached in statics once per frame for all instances, and
        /// clones keep moving when no main camera exists.
        /// </summary>
        private bool RuchAktywny()
        {
            if (!ZawodnikV2.Wl("ruch", !BramevelPlatforma.Mobilna)) return false;
            if (Klon)
            {
                if (camKlatka != Time.frameCount)
                {
                    camKlatka = Time.frameCount;
                    var c = Camera.main; camJest = c != null; if (camJest) camPoz = c.transform.position;
                }
                // Squared distances avoid a square root per clone per frame.
                if (camJest) return (transform.position - camPoz).sqrMagnitude < 45f * 45f;
            }
            return true;
        }
        private static readonly int IdleHash = Animator.StringToHash("Idle");
        private static readonly int MediumHash = Animator.StringToHash("Medium");
        private static readonly int HardHash = Animator.StringToHash("Hard");
        private bool jedzie;
        /// <summary>
        /// With a bike the speed comes from overrideSpeed or the rider's smoothed speed. Without
        /// one, any animator state other than Idle counts as riding.
        /// </summary>
        private bool Jedzie()
        {
            if (bike != null)
            {
                float v = bike.overrideSpeed >= 0f ? bike.overrideSpeed
                    : (bike.rider != null ? bike.rider.SmoothSpeed : 0f);
                // Hysteresis: riding starts above 1 and stops only below 0.5, so a speed of 0.7
                // keeps whatever the previous frame decided and the pose does not flicker.
                jedzie = jedzie ? v > 0.5f : v > 1f;
                return jedzie;
            }
            // A missing, disabled or controller-less animator is treated as riding.
            if (anim == null || !anim.isActiveAndEnabled || anim.runtimeAnimatorController == null) return true;
            int h = anim.GetCurrentAnimatorStateInfo(0).shortNameHash;
            return h != IdleHash;
        }

        void Awake()
        {
            anim = GetComponentInChildren<Animator>(true);
            bike = GetComponent<BikeSync>();
            kolarz = GetComponent<CyclistAnimator>();
            // Hash code modulo 1009 divided by 1009 gives a value from 0 to 1008/1009.
            rSeed = (float)((uint)GetHashCode() % 1009u) / 1009f;
            rFaza = rSeed;
            // Inactive children are included so that grips on a hidden bike model are still found.
            // When a name repeats, the last match wins.
            var ts = GetComponentsInChildren<Transform>(true);
            foreach (var t in ts)
            {
                switch (t.name)
                {
                    case "Pelvis": pelvis = t; break;
                    case "Thigh_L": thighL = t; break;
                    case "Thigh_R": thighR = t; break;
                    case "spine_01": spine1 = t; break;
                    case "spine_02": spine2 = t; break;
                    case "spine_03": spine3 = t; break;
                    case "neck_01": neck = t; break;
                    case "head": head = t; break;
                    case "clavicle_l": clavL = t; break;
                    case "clavicle_r": clavR = t; break;
                    case "Upperarm_L": upL = t; break;
                    case "Upperarm_R": upR = t; break;
                    case "lowerarm_l": loL = t; break;
                    case "lowerarm_r": loR = t; break;
                    case "Hand_L": handL = t; break;
                    case "Hand_R": handR = t; break;
                    case "Chwyt_Aero_L": aeroL = t; break;
                    case "Chwyt_Aero_R": aeroR = t; break;
                    case "Chwyt_Szosa_L": szosaL = t; break;
                    case "Chwyt_Szosa_R": szosaR = t; break;
                    case "Lokiec_Aero_L": lokL = t; break;
                    case "Lokiec_Aero_R": lokR = t; break;
                }
            }
        }

        /// <summary>
        /// Runs after the Animator has written this frame's pose, so every offset is applied on
        /// fresh animation and nothing accumulates across frames.
        /// </summary>
        void LateUpdate()
        {
            // Rower z chwytami Chwyt_Aero_*/Chwyt_Szosa_*: poza zależy od jazdy;
            // bez nich decyduje ustawienie z garażu.
            bool kask = aeroL != null && aeroR != null && szosaL != null && szosaR != null && aeroL.gameObject.activeInHierarchy;
            // A forced pose of 0 or 1 overrides speed; otherwise riding selects aero (1) and
            // standing selects the road grips (0).
            float target = kask ? (wymusPoze >= 0 ? wymusPoze : (Jedzie() ? 1f : 0f)) : (WantAero ? 1f : 0f);
            // fadeSec bliski 0 = natychmiast, bez dzielenia przez zero.
            w = fadeSec > 0.01f ? Mathf.MoveTowards(w, target, Time.deltaTime / fadeSec) : target;
            bool ruch = RuchAktywny();
            // Scale is restored once when motion switches off, because SkalaKlatki writes
            // localScale, which the Animator may not reset.
            if (!ruch && rSkala) SkalaBazowa(); // wygaszenie: skala wraca do bazy
            // Bez chwytów i bez pozy aero: tylko ruch i stopy.
            if (w <= 0.001f && !kask)
            {
                if (ruch) { SkalaKlatki(OddechTeraz()); RuchGlowy(); }
                Stopy();
                return;
            }

            Vector3 right = transform.right, up = transform.up;
            bool haveL = upL != null && loL != null && handL != null;
            bool haveR = upR != null && loR != null && handR != null;
            // Grab points are read before the torso moves. Grip bikes blend from road to aero grip
            // by w; otherwise the animated hand position is kept, so the hand stays put in the
            // world while the torso bends.
            Vector3 grabL = haveL ? (kask ? Vector3.Lerp(szosaL.position, aeroL.position, w) : handL.position) : default;
            Vector3 grabR = haveR ? (kask ? Vector3.Lerp(szosaR.position, aeroR.position, w) : handR.position) : default;
            float handBlend = kask ? 1f : w;
            float hintOutEff = kask ? Mathf.Lerp(hintOut, hintOutAero, w) : hintOut;
            // World hand rotations are saved before the torso changes and restored after IK with
            // handBlend, so the wrists keep their animated orientation.
            Quaternion hidL = haveL ? handL.rotation : default;
            Quaternion hidR = haveR ? handR.rotation : default;

            // Rower z chwytami: pozycja triathlonowa; inaczej stałe obroty tułowia.
            if (kask) PozycjaTri();
            else
            {
                Rot(spine2, right, spine2Deg);
                Rot(spine3, right, spine3Deg);
                Rot(neck, right, neckDeg);
                Rot(head, right, headDeg);
            }

            // Breathing and sway come after the torso pose and before the arm IK, so the arms are
            // solved from the final shoulder positions.
            if (ruch) RuchTulowia(right, up, kask && w > 0.5f); // oddech + barki z animacji

            // W pozycji aero łokcie idą węziej (hintOutAero).
            Vector3 hintDownL = (-up * hintDown - right * hintOutEff).normalized;
            Vector3 hintDownR = (-up * hintDown + right * hintOutEff).normalized;
            // Rower z lemondką: łokcie kierowane na kotwice Lokiec_Aero.
            bool kotwice = kask && lokL != null && lokR != null && w > 0.001f;

            if (haveL)
            {
                if (kotwice)
                {
                    // The hint is first bent toward the elbow anchor, then the exact solver places
                    // the hand on the grip.
                    hintDownL = KuLokciowi(hintDownL, lokL.position, upL.position, grabL);
                    IKDokladny(upL, loL, handL, grabL, hintDownL);
                }
                else TwoBoneIK(upL, loL, handL, Vector3.Lerp(handL.position, grabL, handBlend), hintDownL);
                // Restores the saved wrist orientation, fully on grip bikes and by w otherwise.
                handL.rotation = Quaternion.Slerp(handL.rotation, hidL, handBlend);
            }
            if (haveR)
            {
                if (kotwice)
                {
                    hintDownR = KuLokciowi(hintDownR, lokR.position, upR.position, grabR);
                    IKDokladny(upR, loR, handR, grabR, hintDownR);
                }
                else TwoBoneIK(upR, loR, handR, Vector3.Lerp(handR.position, grabR, handBlend), hintDownR);
                handR.rotation = Quaternion.Slerp(handR.rotation, hidR, handBlend);
            }

            // Head motion is added last on top of PozycjaTri's head tilt, so the turn and level
            // offsets are not overwritten.
            if (ruch) RuchGlowy(); // rozglądanie i przechył głowy

            // Diagnostyka (argument -garvoria-ruchdiag), bez klonów.
            if (DiagRuchu && !Klon)
                DiagKrok(haveL ? (handL.position - grabL).magnitude : 0f,
                    haveR ? (handR.position - grabR).magnitude : 0f,
                    kotwice ? (loL.position - lokL.position).magnitude : -1f,
                    kotwice ? (loR.position - lokR.position).magnitude : -1f, ruch);

            // Feet are solved last and independently of the upper-body pose.
            Stopy();
        }

        // Diagnostyka: błąd IK dłoni i łokci oraz stan ruchu, log co 30 klatek.
        static bool diagArg, diagOn;
        /// <summary>
        /// The command line is scanned once on first access and the result cached in statics.
        /// </summary>
        public static bool DiagRuchu
        {
            get { if (!diagArg) { diagArg = true; diagOn = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-garvoria-ruchdiag") >= 0; } return diagOn; }
        }
        int diagN; float diagDlon, diagLokiec;
        /// <summary>
        /// Keeps the largest hand and elbow errors seen since the last log. Every 30th call it logs
        /// them in millimetres with invariant formatting and resets the maxima. An elbow value of
        /// −1 means no anchors were used.
        /// </summary>
        void DiagKrok(float dL, float dR, float eL, float eR, bool ruch)
        {
            diagDlon = Mathf.Max(diagDlon, Mathf.Max(dL, dR));
            diagLokiec = Mathf.Max(diagLokiec, Mathf.Max(eL, eR));
            if (++diagN % 30 != 0) return;
            var c = System.Globalization.CultureInfo.InvariantCulture;
            Debug.Log("[ruch] " + (ruch ? "wl" : "wyl") + " wysilek " + rWysilek.ToString("F2", c)
                + " faza " + rFaza.ToString("F2", c) + " glowa " + rGlowa.ToString("F1", c) + " st, pedal " + rPedal.ToString("F2", c)
                + ", dlon max " + (diagDlon * 1000f).ToString("F1", c) + " mm, lokiec max " + (diagLokiec * 1000f).ToString("F1", c)
                + " mm, w " + w.ToString("F2", c));
            diagDlon = 0f; diagLokiec = 0f;
        }
        /// <summary>
        /// Humanoid leg bones, re-fetched only when the animator instance changes.
        /// </summary>
        Transform nUdoL, nUdoR, nLydkaL, nLydkaR, nStopaL, nStopaR;
        Animator nogiAnim;
        // Stopy: odchył stopy od osi roweru zmniejszony o (1 − rozstawStop);
        // kolano idzie za stopą przez IK nogi, obrót stopy zostaje z animacji.
        void Stopy()
        {
            if (rozstawStop >= 0.999f) return;
            // GetBoneTransform requires a humanoid avatar, so generic rigs keep their animated
            // stance.
            if (anim == null || !anim.isHuman) return;
            if (nogiAnim != anim)
            {
                nogiAnim = anim;
                nUdoL = anim.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
                nUdoR = anim.GetBoneTransform(HumanBodyBones.RightUpperLeg);
                nLydkaL = anim.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
                nLydkaR = anim.GetBoneTransform(HumanBodyBones.RightLowerLeg);
                nStopaL = anim.GetBoneTransform(HumanBodyBones.LeftFoot);
                nStopaR = anim.GetBoneTransform(HumanBodyBones.RightFoot);
            }
            Vector3 right = transform.right, c = transform.position;
            Noga(nUdoL, nLydkaL, nStopaL, right, c);
            Noga(nUdoR, nLydkaR, nStopaR, right, c);
        }
        /// <summary>
        /// Moves the foot inward and lets the knee follow through IK. The foot's world rotation is
        /// saved first and written back after IK, so only its position changes.
        /// </summary>
        void Noga(Transform udo, Transform lydka, Transform stopa, Vector3 right, Vector3 c)
        {
            if (udo == null || lydka == null || stopa == null) return;
            Quaternion srot = stopa.rotation;
            Vector3 cel = stopa.position;
            float szczyp = 1f - rozstawStop;
            // Only the component of the foot's offset from the rider origin along right is scaled,
            // so the foot's height and forward position on the pedal are kept.
            Vector3 celEff = cel - right * (Vector3.Dot(cel - c, right) * szczyp);
            // Hint kolana = rzut animowanego kolana na płaszczyznę prostopadłą do kierunku
            // biodro→stopa, zwężony w bok tak samo jak stopa.
            Vector3 ud = (cel - udo.position).normalized;
            // The thigh-to-knee vector minus its part along the hip→foot line gives the knee's
            // bend direction.
            Vector3 rz = lydka.position - udo.position;
            rz -= Vector3.Dot(rz, ud) * ud;
            // The bend direction is narrowed sideways by the same factor as the foot, so the knee
            // does not swing outward relative to it.
            rz -= right * (Vector3.Dot(rz, right) * szczyp);
            // If the knee lies on the hip→foot line, forward is used so the IK still has a bend
            // plane.
            Vector3 hint = rz.sqrMagnitude > 1e-6f ? rz.normalized : transform.forward;
            TwoBoneIK(udo, lydka, stopa, celEff, hint);
            stopa.rotation = srot;
        }

        // Dokładne IK dwóch kości: łokieć po stronie hintu, dłoń w celu (w zasięgu ramienia).
        static void IKDokladny(Transform upper, Transform lower, Transform hand, Vector3 target, Vector3 hint)
        {
            Vector3 st = upper.position;
            float d1 = (lower.position - st).magnitude, d2 = (hand.position - lower.position).magnitude;
            Vector3 to = target - st;
            // Clamped 5 mm inside the reachable range so a triangle always exists; an unreachable
            // target leaves the hand at the nearest reachable point on the line.
            float len = Mathf.Clamp(to.magnitude, Mathf.Abs(d1 - d2) + 0.005f, d1 + d2 - 0.005f);
            if (to.sqrMagnitude < 1e-8f) return;
            Vector3 df = to.normalized;
            // a is the distance along df from shoulder to the elbow's foot point and h the elbow's
            // offset from that line. For d1 0.3, d2 0.25 and len 0.45: a ≈ 0.256 and h ≈ 0.157.
            float a = (d1 * d1 - d2 * d2 + len * len) / (2f * len);
            float h = Mathf.Sqrt(Mathf.Max(0f, d1 * d1 - a * a));
            // The hint's component along df is removed to get the bend direction; if hint and df
            // are parallel, a direction perpendicular to df via world right is used.
            Vector3 pole = hint - df * Vector3.Dot(hint, df);
            if (pole.sqrMagnitude < 1e-8f) pole = Vector3.Cross(df, Vector3.right);
            pole.Normalize();
            Vector3 elbow = st + df * a + pole * h;
            // The upper bone is turned first so the elbow reaches the computed point; only then
            // does the forearm get aimed, because it moves with the upper bone.
            if ((lower.position - st).sqrMagnitude > 1e-8f)
                upper.rotation = Quaternion.FromToRotation(lower.position - st, elbow - st) * upper.rotation;
            Vector3 v3 = st + df * len - lower.position;
            if ((hand.position - lower.position).sqrMagnitude > 1e-8f && v3.sqrMagnitude > 1e-8f)
                lower.rotation = Quaternion.FromToRotation(hand.position - lower.position, v3) * lower.rotation;
        }
        // Dwukostne IK z ograniczeniem zasięgu; płaszczyznę zgięcia wyznacza hint.
        static void TwoBoneIK(Transform upper, Transform lower, Transform hand, Vector3 target, Vector3 hint)
        {
            float d1 = (lower.position - upper.position).magnitude, d2 = (hand.position - lower.position).magnitude;
            Vector3 to = target - upper.position;
            float len = Mathf.Clamp(to.magnitude, 0.02f, d1 + d2 - 0.005f);
            to = to.normalized * len;
            Vector3 doDloni = hand.position - upper.position;
            if (doDloni.sqrMagnitude > 1e-8f && to.sqrMagnitude > 1e-8f)
                upper.rotation = Quaternion.FromToRotation(doDloni, to) * upper.rotation;
            float kat = Mathf.Acos(Mathf.Clamp((d1 * d1 + len * len - d2 * d2) / (2f * d1 * len), -1f, 1f)) * Mathf.Rad2Deg;
            Vector3 os = Vector3.Cross(to, hint);
            if (os.sqrMagnitude < 1e-6f) os = Vector3.Cross(to, Vector3.up);
            os.Normalize();
            float teraz = Vector3.Angle(lower.position - upper.position, to);
            // A positive angle about to×hint turns the upper bone from the target line toward the
            // hint, opening the elbow on that side.
            upper.rotation = Quaternion.AngleAxis(kat - teraz, os) * upper.rotation;
            Vector3 dl = hand.position - lower.position;
            Vector3 doCelu = upper.position + to - lower.position;
            if (dl.sqrMagnitude > 1e-8f && doCelu.sqrMagnitude > 1e-8f)
                lower.rotation = Quaternion.FromToRotation(dl, doCelu) * lower.rotation;
        }
        // Hint łokcia skręcany w stronę kotwicy (liczonej od środka bark–nadgarstek), z wagą w.
        Vector3 KuLokciowi(Vector3 hint, Vector3 kotwica, Vector3 bark, Vector3 nadgarstek)
        {
            Vector3 kier = kotwica - 0.5f * (bark + nadgarstek);
            if (kier.sqrMagnitude <= 1e-8f) return hint;
            return Vector3.Slerp(hint, kier.normalized, w).normalized;
        }
        // Pozycja triathlonowa: proste plecy (spine1→spine2→spine3→neck) pod kątem plecyDeg,
        // miednica do przodu z kompensacją ud, szyja nisko, głowa pochylona,
        // barki uniesione i wysunięte.
        void PozycjaTri()
        {
            if (spine1 == null || spine2 == null || spine3 == null || neck == null) return;
            Vector3 fwd = transform.forward, up = transform.up;
            float pleca = plecyDeg * Mathf.Deg2Rad;
            // The defaults give a direction of about 0.995·fwd + 0.105·up.
            Vector3 celKregu = (Mathf.Cos(pleca) * fwd + Mathf.Sin(pleca) * up).normalized;
            // Head rotation is captured before any spine change, so its tilt is based on the
            // animated world rotation and not on the bent neck.
            Quaternion gHead = head != null ? head.rotation : Quaternion.identity;
            // Miednica: obrót wokół osi poprzecznej, uda zostają w pozycji i obrocie z animacji,
            // więc stopy nie schodzą z pedałów.
            if (pelvis != null && thighL != null && thighR != null && miednicaDeg != 0f)
            {
                // Thigh world positions and rotations are saved and written back after the pelvis
                // turns, keeping the legs and feet where the animation put them.
                Vector3 pL = thighL.position, pR = thighR.position;
                Quaternion qL = thighL.rotation, qR = thighR.rotation;
                pelvis.rotation = Quaternion.AngleAxis(miednicaDeg * w, transform.right) * pelvis.rotation;
                thighL.SetPositionAndRotation(pL, qL);
                thighR.SetPositionAndRotation(pR, qR);
            }
            float k = w * prostowanie;
            // Each bone reads its child's position after the previous bone has moved it, so the
            // chain must go from bottom to top.
            Celuj(spine1, spine2.position, celKregu, k);
            Celuj(spine2, spine3.position, celKregu, k);
            Celuj(spine3, neck.position, celKregu, k);
            if (head != null)
            {
                // Szyja o szyjaDeg poniżej linii pleców.
                float sz = (plecyDeg - szyjaDeg) * Mathf.Deg2Rad;
                Vector3 celNeck = (Mathf.Cos(sz) * fwd + Mathf.Sin(sz) * up).normalized;
                Celuj(neck, head.position, celNeck, w);
                // Głowa: pochylenie względem obrotu z animacji.
                head.rotation = Quaternion.Slerp(head.rotation,
                    Quaternion.AngleAxis(glowaDeg, transform.right) * gHead, w);
            }
            // Barki: obojczyki w górę i do przodu
            (Transform, Transform)[] barki = { (clavL, upL), (clavR, upR) };
            foreach (var (cla, ramie) in barki)
            {
                if (cla == null || ramie == null) continue;
                // Each axis is the clavicle vector crossed with up (or forward). The vector points
                // opposite ways on the two sides, so the axes mirror and both shoulders rise and
                // move forward alike.
                Vector3 u = ramie.position - cla.position;
                Vector3 poz = Vector3.Cross(u, up);
                if (poz.sqrMagnitude > 1e-8f)
                    cla.rotation = Quaternion.AngleAxis(barkiUniesDeg * w, poz.normalized) * cla.rotation;
                Vector3 prz = Vector3.Cross(u, fwd);
                if (prz.sqrMagnitude > 1e-8f)
                    cla.rotation = Quaternion.AngleAxis(barkiPrzodDeg * w, prz.normalized) * cla.rotation;
            }
        }
        // Obrót kości (w świecie) tak, by kierunek do dziecka zbliżył się do kier, z wagą.
        static void Celuj(Transform kosc, Vector3 dziecko, Vector3 kier, float waga)
        {
            Vector3 u = dziecko - kosc.position;
            if (u.sqrMagnitude < 1e-8f || waga <= 0f) return;
            Vector3 cel = Vector3.Slerp(u.normalized, kier, waga);
            kosc.rotation = Quaternion.FromToRotation(u.normalized, cel) * kosc.rotation;
        }

        // Stały obrót kości w świecie, z wagą w.
        void Rot(Transform t, Vector3 axis, float deg)
        {
            // World-space rotation scaled by the blend w; a null bone is skipped.
            if (t != null) t.rotation = Quaternion.AngleAxis(deg * w, axis) * t.rotation;
        }

        // Oddech zależny od wysiłku: wygładzony wysiłek, tempo i faza oddechu.
        float rWysilek = 0.25f;
        /// <summary>
        /// Returns this frame's breath offset and advances the phase, so it must run at most once
        /// per frame. Both LateUpdate paths call it at most once.
        /// </summary>
        float OddechTeraz()
        {
            float dt = Time.deltaTime;
            float wys = Klon ? (wysilekZewn >= 0f ? wysilekZewn : 0.25f)
                : (kolarz != null ? kolarz.Wysilek01 : 0.25f);
            rWysilek = (float)GarvoRia.Core.RuchKolarzaModel.Wygladz(rWysilek, wys, dt,
                ZawodnikV2.V("oddechTauG", 10f, 10f), ZawodnikV2.V("oddechTauD", 30f, 30f));
            float mDychu = (float)GarvoRia.Core.RuchKolarzaModel.OddechNaMin(rWysilek,
                ZawodnikV2.V("oddechMin", 14f, 14f), ZawodnikV2.V("oddechMax", 46f, 46f));
            // indywidualne tempo oddychania
            mDychu *= 1f + (rSeed - .5f) * 0.16f;
            // Rate is per minute, so 30 breaths advance the phase 0.5 per second.
            rFaza = Mathf.Repeat(rFaza + mDychu / 60f * dt, 1f);
            // Breath depth is scaled from 45% at zero effort up to 100% at full effort.
            return (float)GarvoRia.Core.RuchKolarzaModel.Oddech(rFaza) * ZawodnikV2.V("oddech", 1f, 0f) * Mathf.Lerp(.45f, 1f, rWysilek);
        }
        // Skala klatki: spine2 rozszerza się do przodu i w bok, spine3 kompensuje odwrotnością.
        Vector3 skala2 = Vector3.one, skala3 = Vector3.one;
        /// <summary>
        /// True while the spine bones differ from their stored base scale, so SkalaBazowa restores
        /// only when something changed.
        /// </summary>
        bool rSkala;
        // Powrót kości do skali bazowej.
        void SkalaBazowa()
        {
            if (!rSkala) return;
            if (spine2 != null) spine2.localScale = skala2;
            if (spine3 != null) spine3.localScale = skala3;
            rSkala = false;
        }
        // Po wyłączeniu kości wracają do skali bazowej.
        void OnDisable() { SkalaBazowa(); }
        /// <summary>
        /// −1 means the spine2 axes are still unknown; they are found on the first SkalaKlatki
        /// call.
        /// </summary>
        int osWzdluz = -1, osBok, osPrzod;
        /// <summary>
        /// Index of the largest absolute component; ties go to x, then y.
        /// </summary>
        static int NajwiekszaOs(Vector3 v)
        {
            float x = Mathf.Abs(v.x), y = Mathf.Abs(v.y), z = Mathf.Abs(v.z);
            return x >= y && x >= z ? 0 : y >= z ? 1 : 2;
        }
        void SkalaKlatki(float b)
        {
            if (spine2 == null || spine3 == null) return;
            if (osWzdluz < 0) // pierwszy obieg: ustal osie lokalne spine2
            {
                // Base scales are captured only once, on this first pass, and SkalaBazowa restores
                // them.
                skala2 = spine2.localScale; skala3 = spine3.localScale;
                // oś wzdłużna = kierunek do spine3; oś boczna = oś roweru w lokalnym układzie spine2;
                // trzecia = do przodu.
                osWzdluz = NajwiekszaOs(spine3.localPosition);
                Vector3 rz = spine2.InverseTransformDirection(transform.right);
                rz[osWzdluz] = 0f;
                osBok = NajwiekszaOs(rz);
                // If zeroing left no side component, the index would collide with the length axis,
                // so the next axis is taken instead.
                if (osBok == osWzdluz) osBok = (osWzdluz + 1) % 3;
                // Indices 0 to 2 sum to 3, so this is the remaining axis.
                osPrzod = 3 - osWzdluz - osBok;
            }
            // With b 1 the forward axis scales by 1.04 and the side axis by 1.024; spine3 gets
            // about 0.962 and 0.977.
            float prz = ZawodnikV2.V("oddechKlatka", 0.04f, 0f) * b;
            Vector3 s = Vector3.one;
            s[osPrzod] = 1f + prz;
            s[osBok] = 1f + prz * 0.6f;
            spine2.localScale = Vector3.Scale(skala2, s);
            spine3.localScale = Vector3.Scale(skala3, new Vector3(1f / s.x, 1f / s.y, 1f / s.z));
            rSkala = true;
        }
        // Tułów: na wdechu plecy lekko do tyłu i barki w górę; przy pedałowaniu
        // kołysanie tułowia w rytmie klipu (Medium/Hard dwa razy na cykl).
        float rPedal;
        /// <summary>
        /// Breath expands the chest, tips the upper back and lifts the clavicles. Pedalling then
        /// twists spine3 about its spine3→neck axis in step with the animation clip.
        /// </summary>
        void RuchTulowia(Vector3 right, Vector3 up, bool aero)
        {
            float b = OddechTeraz();
            SkalaKlatki(b);
            if (spine3 != null && b > 0f)
                spine3.rotation = Quaternion.AngleAxis(-ZawodnikV2.V("oddechPlecy", 1.6f, 0f) * b, right) * spine3.rotation;
            float uniesB = ZawodnikV2.V("oddechBarki", 2f, 0f) * b;
            if (uniesB > 0f)
            {
                if (clavL != null && upL != null) UniesBark(clavL, upL, up, uniesB);
                if (clavR != null && upR != null) UniesBark(clavR, upR, up, uniesB);
            }
            if (anim == null || !anim.isActiveAndEnabled || anim.runtimeAnimatorController == null
                || spine3 == null || neck == null) return;
            AnimatorStateInfo inf = anim.GetCurrentAnimatorStateInfo(0);
            int st = inf.shortNameHash;
            bool lzaje = st != IdleHash && anim.speed > 0.05f; // Idle = bez pedałowania
            // Sway fades in or out over 0.6 s when pedalling starts or stops.
            rPedal = Mathf.MoveTowards(rPedal, lzaje ? 1f : 0f, Time.deltaTime / 0.6f);
            float amp = (aero ? ZawodnikV2.V("barkiAero", 2f, 0f) : ZawodnikV2.V("barkiSzosa", 0f, 0f))
                * ZawodnikV2.V("barki", 1f, 0f) * Mathf.Lerp(.25f, 1f, rWysilek) * rPedal;
            if (amp < .01f) return;
            int ile = st == MediumHash || st == HardHash ? 2 : 1;
            // For Medium or Hard at normalizedTime 0.3 the phase is 0.6 (before offset); sin(1.2π)
            // ≈ −0.59 gives a twist of −0.59·amp.
            float faza = Mathf.Repeat(inf.normalizedTime * ile + ZawodnikV2.V("barkiFaza", 0f, 0f), 1f);
            Vector3 os = neck.position - spine3.position;
            if (os.sqrMagnitude > 1e-8f)
                spine3.rotation = Quaternion.AngleAxis(amp * Mathf.Sin(faza * 2f * Mathf.PI), os.normalized) * spine3.rotation;
        }
        // Uniesienie obojczyka wokół osi poziomej prostopadłej do kierunku obojczyk→ramię.
        static void UniesBark(Transform obojczyk, Transform ramie, Vector3 up, float deg)
        {
            Vector3 os = Vector3.Cross(ramie.position - obojczyk.position, up);
            if (os.sqrMagnitude > 1e-8f)
                obojczyk.rotation = Quaternion.AngleAxis(deg, os.normalized) * obojczyk.rotation;
        }

        // Głowa: obrót w stronę zakrętu z wyprzedzeniem, losowe rozglądanie,
        // przechył kompensujący pochylenie roweru.
        float rGlowa;
        /// <summary>
        /// Turns the head toward the road ahead and adds Perlin noise that differs per rider. It
        /// then tilts the head against bike lean.
        /// </summary>
        void RuchGlowy()
        {
            if (head == null || neck == null) return;
            float amp = ZawodnikV2.V("glowa", 1f, 0f);
            if (amp <= 0f) return;
            float widzi, noga;
            if (!Klon && bike != null && bike.rider != null)
            {
                var r = bike.rider;
                // Look-ahead is speed × 1.6, clamped to 8–30, so speed 10 looks 16 ahead.
                widzi = r.HeadingAheadDeg(Mathf.Clamp(r.SmoothSpeed * ZawodnikV2.V("glowaWyprz", 1.6f, 1.6f), 8f, 30f));
                noga = r.Lean;
            }
            else { widzi = zakretZewn; noga = leanZewn; }
            // W pozycji aero mniejszy zakres obrotu.
            float gran = w > 0.5f ? ZawodnikV2.V("glowaMax", 14f, 14f) : ZawodnikV2.V("glowaMaxSz", 22f, 22f);
            float cel = (float)GarvoRia.Core.RuchKolarzaModel.GlowaCel(widzi, ZawodnikV2.V("glowaWzm", .45f, 0f), gran) * amp;
            rGlowa = (float)GarvoRia.Core.RuchKolarzaModel.Krok(rGlowa, cel, Time.deltaTime, ZawodnikV2.V("glowaTau", .35f, .35f));
            // rozglądanie — szum Perlina, inny dla każdego kolarza
            float szum = (Mathf.PerlinNoise(rSeed * 37f + 3f, Time.time * 0.23f) - 0.5f) * 2f * ZawodnikV2.V("glowaSzum", 1f, 0f) * amp;
            float glowa = rGlowa + szum;
            // The turn is split 40% neck and 60% head, both about world up, so neither bone takes
            // the whole angle.
            neck.rotation = Quaternion.AngleAxis(glowa * 0.4f, Vector3.up) * neck.rotation;
            head.rotation = Quaternion.AngleAxis(glowa * 0.6f, Vector3.up) * head.rotation;
            // przechył głowy przeciw pochyleniu roweru
            float poziom = noga * ZawodnikV2.V("poziom", 0.6f, 0f) * amp;
            if (Mathf.Abs(poziom) > 0.01f)
                head.rotation = Quaternion.AngleAxis(-poziom, transform.forward) * head.rotation;
        }
        // Kształt kasku z garażu: „road” = poza szosowa, inaczej aero.
        private static bool WantAero => PlayerPrefs.GetString("bramevel.garage.kaskKsztalt", "tt") != "road";
    }
}
