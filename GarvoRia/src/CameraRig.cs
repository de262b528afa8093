using System;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Kamera: tuż za kolarzem (Bliska), z boku (Bok), z oczu (POV), orbita (Follow/Szeroka), dron
    /// oraz przelot nad trasą (Flyover — tło menu).
    /// Zakręty odchylają kadr na zewnątrz łuku i pochylają go (turnRoll); nachylenie i prędkość zmieniają kąt i FOV.
    /// Teren: kamera nie schodzi pod grunt, a w tunelu trzyma się blisko kolarza.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public class CameraRig : MonoBehaviour
    {
        public enum Mode { Follow, Szeroka, POV, Dron, Flyover, Bliska, Bok, Nosna = Follow }

        public Transform target;
        public RoadPath path; // potrzebny dla Flyovera (samojezdna przebitka po mapie)
        public Mode mode = Mode.Follow;
        public event Action<Mode> OnModeChanged;

        [NonSerialized]
        [Tooltip("Mnożnik PER TRASA, ustawiany przez RouteManager. 0 = efekt wyłączony (domyślnie dla map, których nikt jeszcze nie przejechał)")]
        public float slopeGain;

        /// <summary>Płynne odchylenie kadru na ZEWNĄTRZ łuku zakrętu, proporcjonalne do skrętu zawodnika
        /// i do zmiany kursu drogi przed nim — ograniczone do turnCamMax.
        /// Źródło sygnału: RiderController.YawRate (ten sam, który pochyla kolarza w zakręcie) oraz HeadingAheadDeg.</summary>
        public float TurnYaw => turnYaw;
        float turnYaw;

        float RiderYawRate()
        {
            // Called only to refresh the riderRef cache; the lean value it returns is not used
            // here.
            RiderLean();
            return riderRef != null ? riderRef.YawRate : 0f;
        }

        void UpdateTurnYaw(float dt)
        {
            // Zakręt widać w kadrze, zanim zawodnik w niego wjedzie: zmiana kursu drogi na odcinku look-ahead
            // plus bieżący skręt zawodnika; prosta daje 0.
            float yr = RiderYawRate();
            // With no rider both terms are 0, so the want value is 0 and turnYaw settles back to
            // 0.
            float aheadDeg = (riderRef != null ? riderRef.HeadingAheadDeg(turnCamLookAhead) : 0f) * turnCamAheadGain;
            // Road curvature and rider yaw rate are added before the clamp, so each can be up to
            // ±42° on its own but never more in total.
            float want = Mathf.Clamp(aheadDeg + yr * turnCamGain, -turnCamMax, turnCamMax);
            turnYaw = Mathf.Lerp(turnYaw, want, Alpha(dt, turnCamSmoothing));
        }

        /// <summary>Kolarz (cache, odświeżany przy zmianie targetu).
        /// Dla targetu będącego dzieckiem (model kolarza) szukamy RiderController u rodzica.</summary>
        Transform riderRefFor;
        RiderController riderRef;

        float RiderLean()
        {
            // The target is compared by reference, so the parent lookup runs only when the target
            // changes; a target destroyed and later reassigned also triggers a new lookup.
            if (riderRefFor != target) { riderRef = target != null ? target.GetComponentInParent<RiderController>() : null; riderRefFor = target; }
            return riderRef != null ? riderRef.Lean : 0f;
        }

        /// <summary>Wysokość drona nad drogą, przy której jezdnia zajmuje flyRoadScreenFrac szerokości kadru.</summary>
        private float DroneHeight()
        {
            float fov = cam != null ? cam.fieldOfView : 60f;
            float aspect = cam != null ? cam.aspect : 16f / 9f;
            float half = Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);           // tangens połowy pionowego FOV
            // Visible width = road width / screen fraction, e.g. 6.5 m / 0.3 ≈ 21.7 m. The
            // fraction is floored at 0.05.
            float openW = flyRoadWidthM / Mathf.Max(0.05f, flyRoadScreenFrac); // szerokość widoczna w kadrze
            // Height = width / (2·tan(vFOV/2)·aspect); at 60° and 16:9 this is about 10.6 m. The
            // height is never below 3 m.
            return Mathf.Max(3f, openW / (2f * half * Mathf.Max(0.5f, aspect)));
        }

        // Flyover: kamera samojezdna po drodze trasy (tło ekranu startowego).
        float flyD;
        float flyNextCutT;

        [Header("POV (z oczu — w kadrze dołem ręce i kierownica)")]
        public Vector3 povOffset = new Vector3(0f, 1.37f, 0.44f);
        public float povPitch = 9f;
        public float povSmoothing = 18f;

        // Śledzenie (Follow) i Widok szeroki – orbita za kolarzem.
        [Header("Follow / Szeroka (orbit)")]
        public float followDist = 6.8f;
        public float farDist = 13.5f;
        public float minDist = 3f;
        public float maxDist = 18f;
        public float basePitch = 12f;                      // wygodny kąt widoku, zawsze OD TYŁU
        public float anchorHeight = 1.15f;                 // oś orbity = tors kolarza, nie asfalt
        public float followSmoothing = 5f;
        [Tooltip("Po ilu sekundach bez ruchu myszy kamera wraca za plecy")]
        public float recenterAfter = 2.5f;
        public float recenterSpeed = 2.2f;
        public float mouseSensitivity = 0.22f;

        [Tooltip("Ułamek pochylenia zawodnika przenoszony na roll kamery w zakręcie (Follow/Szeroka/Bliska; POV celowo bez — roll trząsł kadrem)")]
        public float turnRoll = 0.25f;

        [Header("Zakręt — kamera odchodzi na ZEWNĄTRZ łuku (jak MyWhoosh)")]
        [Tooltip("Stopnie orbity na każdy deg/s skrętu zawodnika: skręt w prawo = kamera wędruje w lewo i pokazuje wnętrze łuku; po wyprostowaniu wraca za plecy")]
        public float turnCamGain = 0.4f;
        [Tooltip("Stopnie orbity na każdy stopień zmiany kursu drogi na odcinku look-ahead (zakręt widać ZANIM zawodnik w niego wjedzie)")]
        public float turnCamAheadGain = 1.1f;
        [Tooltip("Ile metrów drogi przed zawodnikiem bierzemy pod uwagę [m]")]
        public float turnCamLookAhead = 22f;
        [Tooltip("Maksymalne odchylenie orbity w zakręcie [deg]")]
        public float turnCamMax = 42f;
        [Tooltip("Stała czasowa wejścia/wyjścia z odchylenia [1/s] — mniejsza = leniwiej")]
        public float turnCamSmoothing = 1.2f;

        // Nachylenie drogi przesuwa kadr — żeby czuć podjazd i zjazd.
        // Człon proporcjonalny + przejściowy.
        [Header("Nachylenie — żeby CZUĆ podjazd i zjazd (s88)")]
        [Tooltip("Człon PROPORCJONALNY: stopnie pochylenia kamery na 1 % nachylenia")]
        public float slopePitchGain = 0.55f;
        [Tooltip("Człon PRZEJŚCIOWY: dodatkowe stopnie na 1 % różnicy względem średniej z ~7 s. To on daje „kopnięcie” na wejściu w podjazd — sam człon proporcjonalny daje STAŁE przesunięcie kadru, do którego oko adaptuje się w kilka sekund")]
        public float slopePitchKick = 0.75f;
        [Tooltip("Maks. wychylenie na podjeździe [deg]")]
        public float slopePitchMaxUp = 7f;
        [Tooltip("Maks. wychylenie na zjeździe [deg]")]
        public float slopePitchMaxDown = 5f;
        [Tooltip("Stała czasowa wygładzania [1/s]")]
        public float slopeSmoothing = 1.1f;
        [Tooltip("Ułamek efektu w POV — POV ma już NAJLEPSZY cue w grze (povPitch jest zablokowany do świata), więc dokładamy oszczędnie")]
        public float povSlopeFrac = 0.25f;

        [Tooltip("FOV: stopnie na 1 % nachylenia (zjazd = szerzej = szybciej)")]
        public float slopeFovGain = 0.5f;
        public float slopeFovMaxIn = 3f;
        public float slopeFovMaxOut = 4f;
        [Tooltip("Okno pomiaru nachylenia [m] — to samo co fizyka i HUD")]
        public float slopeWindowM = 10f;
        float slopePitch;     // [deg] aktualne wygładzone przesunięcie
        float slopeFov;       // [deg] aktualne wygładzone przesunięcie FOV
        float speedK;         // 0..1 wygładzony efekt prędkości
        float speedFov;       // [deg] aktualne wygładzone rozszerzenie FOV
        float gSlow;          // [%] wygładzona średnia nachylenia (baza dla kicka)

        // Pełna dynamika od 50 km/h (zjazd): FOV + niżej kamera + płaskszy kąt, narasta ~2 s.
        // Benchmark (SmokeRunner) zeruje speedGain.
        [Header("Dynamika prędkości (Melnovan 2026-09-04: odczucie prędkości za niskie jak w MyWhoosh, na Zwift super)")]
        [Tooltip("Mnożnik efektu (0 = wyłączony). Benchmark zeruje (SmokeRunner), FOV bazowe zostaje autorytatywne.")]
        public float speedGain = 1f;
        [Tooltip("Od tej prędkości [km/h] efekt zaczyna rosnąć")]
        public float speedFxFrom = 15f;
        [Tooltip("Przy tej prędkości [km/h] efekt jest pełny (zjazd 50+ = pełna dynamika)")]
        public float speedFxFull = 50f;
        [Tooltip("FOV: ile stopni SZERZEJ przy pełnym efekcie — szerszy kąt = pobocze przelatuje szybciej w peryferiach (Follow/Szeroka/Bliska)")]
        public float speedFovMax = 12f;
        [Tooltip("POV: ułamek speedFovMax (kadr z oczu ma już własny ruch — dokładamy oszczędnie)")]
        public float povSpeedFovFrac = 0.6f;
        [Tooltip("Ile metrów NIŻEJ schodzi punkt zaczepienia kamery przy pełnym efekcie — DYSTANS od kolarza bez zmian, kamera bliżej asfaltu = tekstura jezdni płynie szybciej")]
        public float speedLowerMax = 0.35f;
        [Tooltip("O ile stopni PŁASSZEJ patrzy kamera przy pełnym efekcie (horyzont wyżej, więcej drogi przed kołem)")]
        public float speedPitchMax = 5f;
        [Tooltip("Stała czasowa wygładzania [1/s] — efekt narasta ~2 s, nie skacze przy rwanej mocy")]
        public float speedSmoothing = 1.6f;

        // Dron (kamera krąży wokół kolarza).
        [Header("Dron (filmowa)")]
        public float droneRadius = 11f;
        public float droneHeight = 5.2f;
        public float droneOrbitDegPerSec = 6.5f;
        public float droneSmoothing = 3f;
        float droneAngle = 35f;

        // Bliska (tuż za kolarzem) – dystans + pitch kąta patrzenia
        [Header("Bliska (tuż za kolarzem)")]
        public float bliskaDist = 2.75f;
        public float bliskaPitch = 17f;
        public float bliskaHeight = 1.35f;
        [Tooltip("Przesunięcie punktu patrzenia w LEWO od osi kolarza [m] — środek kadru wędruje w lewo, kolarz ląduje w prawej części kadru i widać więcej LEWEJ strony")]
        public float bliskaLookLeft = 0.45f;
        [Tooltip("s137: stała czasowa [s] wygładzenia yaw bazy orbity w Bliskiej (kamera wchodzi w łuk tyle za kolarzem; 0 = sztywno jak do s136)")]
        public float bliskaYawTau = 0.2f;
        float blYaw;
        bool blYawInit;

        // Bok — stała kamera z boku kolarza, patrzy na kolarza.
        public float bokDist = 3f;
        public float bokHeight = 1f;
        public float bokAhead = 0.2f;

        // Siatka startowa (StartLine.Active): w Bliskiej kamera odsuwa się i patrzy z góry na pole startowe.
        [NonSerialized] public float gridCamDist = 4.6f;
        [NonSerialized] public float gridCamPitch = 33f;
        [NonSerialized] public float gridCamBlendSec = 0.9f;
        float gridK;            // 0 poza siatką ↔ 1 na siatce, wygładzane w LateUpdate

        [Header("Flyover (tło menu — żywe przebitki z mapy)")]
        public float flySpeed = 11f;
        public float flyHeight = 24f;
        public float flyBack = 34f;
        public float flyLookAhead = 90f;
        [Tooltip("Co ile sekund twarde cięcie do innego fragmentu trasy (przebitka)")]
        public float flyCutEvery = 14f;

        [Header("Flyover — DRON (Melnovan 2026-08-21)")]
        [Tooltip("Tło menu: kamera pionowo nad drogą (z drona, prostopadle do ulicy), droga biegnie w górę ekranu")]
        public bool flyTopDown = true;
        [Tooltip("Szerokość jezdni z poboczem [m] — z niej liczona wysokość dronu")]
        public float flyRoadWidthM = 6.5f;
        [Tooltip("Jaką część SZEROKOŚCI ekranu ma zajmować jezdnia")]
        public float flyRoadScreenFrac = 0.3f;

        // Tunel: droga pod terenem — kamera trzyma się blisko kolarza zamiast wychodzić nad grunt.
        const float TunelPodTerenemM = 2f;   // ile metrów pod gruntem liczy się jako tunel
        const float TunelWyjazdS = 1.5f;     // ile sekund po wyjeździe z tunelu trzymamy ograniczenia
        const float TunelKamMinY = 0.35f;
        const float TunelKamMaxY = 3.4f;
        const float TunelDronR = 2.5f;
        float tunelOstatnioT = -100f;

        static Terrain[] terrainCache;
        static float terrainCacheT;

        /// <summary>Tryby wycofane (Follow, Szeroka, Dron) zastępowane są Bliską.</summary>
        static bool IsRetired(Mode m) => m == Mode.Follow || m == Mode.Szeroka || m == Mode.Dron;

        public void SetMode(Mode m)
        {
            // Retired modes are redirected here and in Awake, so Follow, Szeroka and Dron can only
            // be reached by setting the field directly after Awake.
            if (IsRetired(m)) m = Mode.Bliska;
            mode = m;
            // Zero forces a new cut on the next flyover frame.
            if (m == Mode.Flyover) flyNextCutT = 0f;
            if (m == Mode.Follow) dist = followDist;
            if (m == Mode.Szeroka) dist = farDist;
            if (m == Mode.Bliska) dist = bliskaDist;
            // Any mode switch drops the manual orbit and the Bliska yaw lag, and resets the slope
            // and speed state, so there is no carry-over animation from the old mode.
            orbitYaw = 0f; orbitPitch = 0f;
            blYawInit = false;
            SnapSlope();
            ApplyModeSettings();
            OnModeChanged?.Invoke(mode);
        }

        /// <summary>Near clip: POV siedzi w twarzy — 0.12; pozostałe tryby dostają 0.3.</summary>
        void ApplyModeSettings()
        {
            if (cam) cam.nearClipPlane = (mode == Mode.POV) ? 0.12f : 0.3f;
        }

        // Orbita ręczna (odchylenie od pozycji za plecami) i dystans kamery.
        float orbitYaw, orbitPitch;
        float dist;

        Camera cam;
        float baseFov = 60f;

        void Awake()
        {
            cam = GetComponent<Camera>();
            if (cam) baseFov = cam.fieldOfView;
            if (IsRetired(mode)) mode = Mode.Bliska;
            dist = (mode == Mode.Bliska) ? bliskaDist : followDist;
            ApplyModeSettings();
        }

        /// <summary>Współczynnik wygładzania wykładniczego niezależny od liczby klatek.</summary>
        static float Alpha(float dt, float smoothing)
        {
            // 1 − e^(−k·dt) gives the same approach rate at any frame rate, e.g. k=2 at 60 fps is
            // about 3.3% per frame. Smoothing is floored at 0.01 so zero never freezes the value.
            return 1f - Mathf.Exp(-Mathf.Max(0.01f, smoothing) * dt);
        }

        public void SnapSlope()
        {
            slopePitch = 0f; slopeFov = 0f; gSlow = 0f;
            speedK = 0f; speedFov = 0f;
            // The FOV is restored only when baseFov is plausible (>1°), so an unread camera is
            // never given a zero FOV.
            if (cam != null && baseFov > 1f) cam.fieldOfView = baseFov;
        }

        private void UpdateSlope(float dt)
        {
            // Sygnał nachylenia — slopeGain=0 wyłącza efekt.
            float gradeAhead = 0f;
            if (slopeGain > 0f)
            {
                RiderLean(); // odśwież cache riderRef dla aktualnego targetu
                if (riderRef != null) gradeAhead = riderRef.GradeAheadPct(slopeWindowM, slopeWindowM);
            }
            // Kick łapie ZMIANĘ nachylenia, nie poziom (gSlow opóźnia gradeAhead).
            gSlow += (gradeAhead - gSlow) * Alpha(dt, 0.15f);           // ~6.7 s średnia nachylenia
            // Worked example: a climb going from 0 to 6% gives a proportional part of 3.3° at
            // first plus a kick of 4.5°, 7.8° in all, clamped to 7°. As gSlow catches up over
            // about 7 s the kick fades and 3.3° remains. The clamp is applied before slopeGain, so
            // a gain above 1 can exceed the max.
            float wantPitch = Mathf.Clamp(slopePitchGain * gradeAhead + slopePitchKick * (gradeAhead - gSlow),
                                          -slopePitchMaxDown, slopePitchMaxUp) * slopeGain; // mix proporcjonalny + przejściowy
            slopePitch = Mathf.Lerp(slopePitch, wantPitch, Alpha(dt, slopeSmoothing));

            // The sign is negative so a descent widens the view: −8% gives +4° (the outward limit)
            // and +6% gives −3° (the inward limit).
            float wantFov = Mathf.Clamp(slopeFovGain * (-gradeAhead), -slopeFovMaxIn, slopeFovMaxOut) * slopeGain;
            slopeFov = Mathf.Lerp(slopeFov, wantFov, Alpha(dt, 1.4f));

            UpdateSpeedFx(dt); // dynamika prędkości
            float sFov = mode == Mode.POV ? speedFov * povSpeedFovFrac : speedFov; // POV — ułamek (kadr z oczu ma już własny ruch)
            // Flyover always keeps the base FOV, and the slope and speed offsets are applied only
            // on top of it.
            if (cam != null && baseFov > 1f) cam.fieldOfView = (mode == Mode.Flyover) ? baseFov : (baseFov + slopeFov + sFov);
        }

        /// <summary>Odczucie prędkości — efekt rośnie od speedFxFrom do speedFxFull km/h.</summary>
        private void UpdateSpeedFx(float dt)
        {
            float want = 0f;
            if (speedGain > 0f)
            {
                RiderLean();
                float kmh = riderRef != null ? riderRef.SmoothSpeed * 3.6f : 0f;
                // Linear ramp from 15 to 50 km/h: at 32.5 km/h it is 0.5, so the FOV approaches
                // +6° after smoothing. The Max(1) guards against a zero or reversed range.
                want = Mathf.Clamp01((kmh - speedFxFrom) / Mathf.Max(1f, speedFxFull - speedFxFrom)) * speedGain;
            }
            speedK = Mathf.Lerp(speedK, want, Alpha(dt, speedSmoothing));
            speedFov = speedK * speedFovMax;
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime;

            if (mode == Mode.Flyover) { UpdateFlyover(dt); return; }
            if (target == null) return;

            if (mode == Mode.POV)
            {
                UpdateSlope(dt);
                transform.position = target.TransformPoint(povOffset);
                // POV takes only the rider's heading; the rider's pitch and roll are ignored, so
                // the horizon stays level and the fixed povPitch is measured against the world.
                transform.rotation = Quaternion.Euler(povPitch + slopePitch * povSlopeFrac, target.eulerAngles.y, 0f);
                return;
            }

            if (mode == Mode.Bok)
            {
                Vector3 bokLook = target.position + Vector3.up * bokHeight + target.forward * bokAhead;
                // Bok takes the camera to the rider's left with no smoothing, terrain check or
                // slope update, so the FOV keeps its last offsets.
                Vector3 bokPos = bokLook - target.right * bokDist;
                transform.position = bokPos;
                transform.rotation = Quaternion.LookRotation(bokLook - bokPos, Vector3.up);
                return;
            }

            if (mode == Mode.Bliska) { UpdateBliska(dt); return; }

            UpdateOrbit(dt);
        }

        /// <summary>Flyover: przelot nad losowymi fragmentami trasy z twardymi cięciami co flyCutEvery sekund.</summary>
        void UpdateFlyover(float dt)
        {
            if (path == null || path.TotalLength <= 0f) return;
            if (flyTopDown) { UpdateFlyoverTopDown(dt); return; }

            if (Time.time >= flyNextCutT)
            {
                flyNextCutT = Time.time + flyCutEvery;
                flyD = LosujFlyD();
                path.Sample(flyD, out Vector3 cutRoad, out Quaternion cutRot);
                // The cut places the camera flyHeight up and flyBack behind the road point, then
                // looks flyLookAhead metres down the route.
                Vector3 cutPos = cutRoad + Vector3.up * flyHeight - cutRot * Vector3.forward * flyBack;
                KeepAboveTerrain(ref cutPos, 3f);
                transform.position = cutPos;
                Vector3 cutLook = path.SamplePos(flyD + flyLookAhead) + Vector3.up * 2f;
                transform.rotation = Quaternion.LookRotation((cutLook - cutPos).normalized, Vector3.up);
            }

            flyD += flySpeed * dt;
            path.Sample(flyD, out Vector3 roadPos, out Quaternion roadRot);
            // If the road runs into a tunnel, a new cut happens on the next frame instead of
            // flying over the hill.
            if (PodTerenem(roadPos)) flyNextCutT = Time.time; // droga weszła w tunel — tnij od razu

            Vector3 roadFwd = roadRot * Vector3.forward;
            Vector3 wantPos = roadPos + Vector3.up * flyHeight - roadFwd * flyBack;
            Vector3 pos = Vector3.Lerp(transform.position, wantPos, Alpha(dt, 2f));
            KeepAboveTerrain(ref pos, 3f);
            transform.position = pos;

            Vector3 look = path.SamplePos(flyD + flyLookAhead) + Vector3.up * 2f;
            Quaternion wantRot = Quaternion.LookRotation(look - transform.position, Vector3.up);
            transform.rotation = Quaternion.Slerp(transform.rotation, wantRot, Alpha(dt, 2f));
        }

        /// <summary>Flyover z drona: kamera pionowo nad drogą, droga biegnie w górę ekranu.</summary>
        void UpdateFlyoverTopDown(float dt)
        {
            if (Time.time >= flyNextCutT)
            {
                flyNextCutT = Time.time + flyCutEvery;
                flyD = LosujFlyD();
                path.Sample(flyD, out Vector3 cutRoad, out Quaternion cutRot);
                transform.position = cutRoad + Vector3.up * DroneHeight();
                // Facing down with the road heading as "up" makes the route run toward the top of
                // the screen.
                transform.rotation = Quaternion.LookRotation(Vector3.down, cutRot * Vector3.forward);
            }

            flyD += flySpeed * dt;
            path.Sample(flyD, out Vector3 roadPos, out Quaternion roadRot);
            if (PodTerenem(roadPos)) flyNextCutT = Time.time;

            Vector3 pos = Vector3.Lerp(transform.position, roadPos + Vector3.up * DroneHeight(), Alpha(dt, 3f));
            KeepAboveTerrain(ref pos, 3f);
            transform.position = pos;

            Quaternion wantRot = Quaternion.LookRotation(Vector3.down, roadRot * Vector3.forward);
            transform.rotation = Quaternion.Slerp(transform.rotation, wantRot, Alpha(dt, 2.5f));
        }

        /// <summary>Bliska: tuż za kolarzem, baza orbity wchodzi w łuk z opóźnieniem bliskaYawTau;
        /// na siatce startowej kamera odsuwa się i patrzy z góry.</summary>
        void UpdateBliska(float dt)
        {
            UpdateTurnYaw(dt);
            UpdateSlope(dt);

            Vector3 anchor = target.position + Vector3.up * (bliskaHeight - speedK * speedLowerMax);
            float riderYaw = target.eulerAngles.y;
            // bliskaYawTau ≤ 0, or the first frame after SetMode, pins the base yaw to the rider.
            // Otherwise it is a first-order lag: with tau 0.2 s and dt 1/60 about 8% of the
            // remaining gap closes per frame. DeltaAngle takes the short way across 0/360.
            if (!blYawInit || bliskaYawTau <= 0f) { blYaw = riderYaw; blYawInit = true; }
            else blYaw += Mathf.DeltaAngle(blYaw, riderYaw) * (1f - Mathf.Exp(-dt / bliskaYawTau));

            // gridK moves linearly over gridCamBlendSec and SmoothStep eases the ends; the lower
            // bound of 0.05 s avoids a divide by zero.
            gridK = Mathf.MoveTowards(gridK, StartLine.Active ? 1f : 0f, dt / Mathf.Max(0.05f, gridCamBlendSec));
            float grid = Mathf.SmoothStep(0f, 1f, gridK);

            float pitch = bliskaPitch + slopePitch - speedK * speedPitchMax + grid * (gridCamPitch - bliskaPitch);
            // The 180° puts the camera behind the rider. Turn yaw fades out on the grid so the
            // start view stays straight.
            Vector3 dir = Quaternion.Euler(-pitch, blYaw + 180f + turnYaw * (1f - grid), 0f) * Vector3.forward;
            Vector3 pos = anchor + dir * Mathf.Lerp(dist, gridCamDist, grid);

            // Bliska checks the tunnel only for this frame and has no exit hold, unlike the orbit
            // modes.
            if (PodTerenem(target.position))
                pos.y = Mathf.Clamp(pos.y, target.position.y + TunelKamMinY, target.position.y + TunelKamMaxY);
            else
                KeepAboveTerrain(ref pos, 0.45f);
            transform.position = pos;

            Vector3 look = anchor + target.forward * 2.2f - target.right * bliskaLookLeft;
            if (grid > 0f) look = Vector3.Lerp(look, target.position + Vector3.up * 0.6f + target.forward * 0.5f, grid);

            Quaternion wantRot = Quaternion.LookRotation(look - transform.position, Vector3.up)
                               * Quaternion.Euler(0f, 0f, RiderLean() * turnRoll);
            transform.rotation = Quaternion.Slerp(transform.rotation, wantRot, Alpha(dt, 14f));
        }

        /// <summary>Follow/Szeroka (orbita za plecami) i Dron (krąży wokół kolarza).</summary>
        void UpdateOrbit(float dt)
        {
            bool underground = PodTerenem(target.position);
            if (underground) tunelOstatnioT = Time.time;
            bool inTunnel = underground || Time.time - tunelOstatnioT < TunelWyjazdS;

            Vector3 wantPos;
            float smoothing;
            if (mode == Mode.Dron)
            {
                // droneAngle grows without a bound; only its cosine and sine are used, so the wrap
                // does not matter.
                droneAngle += droneOrbitDegPerSec * dt;
                float rad = droneAngle * Mathf.Deg2Rad;
                // Underground, the orbit shrinks to at most 2.5 m radius and TunelKamMaxY height
                // so it stays inside the tunnel.
                float radius = underground ? Mathf.Min(droneRadius, TunelDronR) : droneRadius;
                float height = underground ? Mathf.Min(droneHeight, TunelKamMaxY) : droneHeight;
                wantPos = target.position + new Vector3(Mathf.Cos(rad) * radius, height, Mathf.Sin(rad) * radius);
                smoothing = droneSmoothing;
            }
            else
            {
                UpdateTurnYaw(dt);
                UpdateSlope(dt);
                Vector3 anchor = target.position + Vector3.up * (anchorHeight - speedK * speedLowerMax);
                // Przy ręcznej orbicie odchylenie zakrętu i nachylenie wygaszane.
                float yaw = target.eulerAngles.y + 180f + orbitYaw + (Mathf.Abs(orbitYaw) > 2f ? 0f : turnYaw);
                // Manual blend: 0 with no orbit input, reaching 1 at 18° of combined yaw and
                // pitch, e.g. 9° yaw gives 0.5 and halves the slope pitch, look-ahead and roll.
                float manualK = Mathf.Clamp01((Mathf.Abs(orbitYaw) + Mathf.Abs(orbitPitch)) / 18f);
                // Clamped to −20..65° so the camera never flips over the top or dives under the
                // anchor.
                float pitch = Mathf.Clamp(basePitch + orbitPitch + slopePitch * (1f - manualK) - speedK * speedPitchMax, -20f, 65f);
                Vector3 dir = Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward;
                wantPos = anchor + dir * dist;
                smoothing = followSmoothing;
            }

            Vector3 pos = Vector3.Lerp(transform.position, wantPos, Alpha(dt, smoothing));
            // A jump of more than 150 m (respawn, target change) snaps the camera instead of
            // lerping, so it never sweeps across the map.
            if ((wantPos - transform.position).sqrMagnitude > 150f * 150f) pos = wantPos; // teleport — bez przelotu przez mapę

            // In a tunnel, and for TunelWyjazdS after leaving one, the camera height is held
            // between 0.35 and 3.4 m above the rider instead of being lifted over the terrain,
            // which would put it above the tunnel roof.
            if (inTunnel)
                pos.y = Mathf.Clamp(pos.y, target.position.y + TunelKamMinY, target.position.y + TunelKamMaxY);
            else
                KeepAboveTerrain(ref pos, 0.55f);
            transform.position = pos;

            Quaternion wantRot;
            if (mode == Mode.Dron)
            {
                wantRot = Quaternion.LookRotation(target.position + Vector3.up * 1.2f - transform.position, Vector3.up);
            }
            else
            {
                Vector3 look = target.position + Vector3.up * anchorHeight;
                float manualK = Mathf.Clamp01((Mathf.Abs(orbitYaw) + Mathf.Abs(orbitPitch)) / 18f);
                // Looking ahead along the flattened forward keeps the horizon level on climbs; for
                // a target pointing straight up the raw forward is used so normalization never
                // gets a zero vector.
                Vector3 flatFwd = Vector3.ProjectOnPlane(target.forward, Vector3.up);
                if (flatFwd.sqrMagnitude < 1e-6f) flatFwd = target.forward;
                look += flatFwd.normalized * (2.5f * (1f - manualK));
                wantRot = Quaternion.LookRotation(look - transform.position, Vector3.up)
                        * Quaternion.Euler(0f, 0f, RiderLean() * turnRoll * (1f - manualK));
            }
            transform.rotation = Quaternion.Slerp(transform.rotation, wantRot, Alpha(dt, smoothing));
        }

        /// <summary>Podnosi punkt nad najbliższy teren o zadany prześwit.</summary>
        static void KeepAboveTerrain(ref Vector3 p, float clearance)
        {
            Terrain terrain = NearestTerrain(p);
            if (terrain == null) return;
            // SampleHeight is relative to the terrain origin, so the origin's y is added to get a
            // world height.
            float ground = terrain.SampleHeight(p) + terrain.transform.position.y;
            if (p.y < ground + clearance) p.y = ground + clearance;
        }

        /// <summary>Czy punkt leży pod gruntem (tunel).</summary>
        static bool PodTerenem(Vector3 p)
        {
            Terrain terrain = NearestTerrain(p);
            if (terrain == null) return false;
            // A point counts as a tunnel only when it is more than TunelPodTerenemM below the
            // sampled ground, so small height-sampling errors on a surface road never trigger
            // tunnel mode. With no terrain nearby the answer is always false.
            return p.y < terrain.SampleHeight(p) + terrain.transform.position.y - TunelPodTerenemM;
        }

        /// <summary>Losowy dystans na trasie, w miarę możliwości poza tunelem (do 8 prób).</summary>
        float LosujFlyD()
        {
            // Up to 8 redraws try to land outside a tunnel; if all of them fail, the last draw is
            // returned even if it is underground.
            float d = UnityEngine.Random.Range(0f, path.TotalLength);
            for (int tries = 0; tries < 8 && PodTerenem(path.SamplePos(d)); tries++)
                d = UnityEngine.Random.Range(0f, path.TotalLength);
            return d;
        }

        /// <summary>Teren najbliższy punktowi w poziomie (lista aktywnych terenów odświeżana co 3 s).</summary>
        static Terrain NearestTerrain(Vector3 p)
        {
            // Terrain.activeTerrains builds a new array on each call; the list is refreshed at
            // most every 3 s of unscaled time, so tiles loaded or removed in between are seen
            // late, and destroyed ones are skipped by the null check.
            if (terrainCache == null || Time.unscaledTime >= terrainCacheT)
            {
                terrainCache = Terrain.activeTerrains;
                terrainCacheT = Time.unscaledTime + 3f;
            }

            Terrain best = null;
            float bestSq = float.MaxValue;
            foreach (Terrain terrain in terrainCache)
            {
                if (terrain == null) continue;
                Vector3 origin = terrain.transform.position;
                // Horizontal distance from the point to the terrain's XZ rectangle: zero inside
                // it, so of several overlapping tiles the first one in the list wins.
                Vector3 size = terrain.terrainData.size;
                float dx = Mathf.Max(Mathf.Max(origin.x - p.x, p.x - (origin.x + size.x)), 0f);
                float dz = Mathf.Max(Mathf.Max(origin.z - p.z, p.z - (origin.z + size.z)), 0f);
                float sq = dx * dx + dz * dz;
                if (sq < bestSq) { bestSq = sq; best = terrain; }
            }
            return best;
        }
    }
}
