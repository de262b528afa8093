/*
 * Plays looping ride sounds and one-shot clicks that follow the player's speed, cadence, the grade
 * ahead and nearby riders. Awake loads the saved volume and builds six child AudioSources. Update
 * computes a target volume and pitch for each layer, and Drive eases each source toward it, scaled
 * by the slider volume, starting and stopping playback as needed. DetectPasses keeps per-rider
 * memory of which side of the player each rider is on. It plays a click when that side flips close
 * by, and it picks the loudest nearby rider for the near layer. Gear clicks come separately from
 * the bridge's telemetry event.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    // ── RideAudio: dźwięk jazdy (narzędzie DŹWIĘKI w Przybornikach) ──────────
    //
    // Pętle warstw + jedno źródło strzałów. Głośność warstw płynie za prędkością
    // i kadencją; suwak SFX (PlayerPrefs) mnoży wszystko.
    //
    // Warstwy:
    //  • szum   — toczenie ROSNĄCE z prędkością; pitch z prędkości
    //  • pedał  — grzechotanie przy kadencji; pitch z kadencji
    //  • wolny  — szurgot przy zerowej kadencji, zanika wraz z ruszeniem
    //  • wiatr  — świst rosnący od ~25 km/h, mocniejszy na zjeździe
    //  • obok   — szum najbliższego kolarza
    //  • mijanie— klak: gdy inny kolarz przy MNIE zmienia kolejność — obie strony
    //  • bieg   — miękkie CLACK przy zmianie przełożenia (node `gear`); tylko w jeździe
    //
    // Przy zerowej głośności nic nie gra (i nie liczymy mijań).
    public class RideAudio : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key for the slider, read in Awake and written in OnSlider.
        /// </summary>
        public const string KeyVol = "bramevel.sfxVol";
        public const float DefaultVol = 0.8f;

        [Header("Refs (narzędzie DŹWIĘKI)")]
        public RiderController rider;
        public NpcRiders npcs;
        public RemoteRiders remote;
        public MainMenuController menu;
        public BridgeClient bridge;
        public Slider slider;
        public TMP_Text valueText;

        [Header("Klipy (po nazwie pliku w Audio/Ride)")]
        public AudioClip szum, pedalowanie, wolnobieg, wiatr, mijanie, bieg;

        [Header("Strojenie")]
        [Tooltip("Stała czasowa zmian głośności warstw [s]")]
        public float fadeTau = 0.25f;
        [Tooltip("Kadencja, od której słychać pedałowanie [rpm]")]
        public float pedalFromRpm = 25f;
        [Tooltip("Prędkość, od której słychać wolnobieg przy zerowej kadencji [km/h]")]
        public float coastFromKmh = 6f;
        [Tooltip("Odległość, w której liczymy mijanie [m] — dalej zmiana kolejności to nie 'obok'")]
        public float passWindowM = 7f;
        [Tooltip("Zasięg warstwy OBOK: szum najbliższego kolarza słychać od tej odległości [m]")]
        public float nearRangeM = 28f;
        [Tooltip("Maks. głośność warstwy OBOK (ułamek suwaka)")]
        public float nearGain = 0.55f;
        /// <summary>
        /// This persists across frames and changes only when a rider sets a new loudest near
        /// target, so while nobody is in range it keeps its last value as the volume fades.
        /// </summary>
        float nearPitchTarget = 1.08f;
        int lastGear = -1; // -1: jeszcze nie ustalony (pierwszy odczyt nie gra)
        public static bool Pedalowanie = false; // fabryczne domyślne pedałowanie: OFF

        /// <summary>
        /// Read once from the command line. When set, Update substitutes synthetic speed and
        /// cadence, and DetectPasses adds two synthetic riders and logs diagnostics.
        /// </summary>
        static readonly bool AudioTest = System.Array.IndexOf(System.Environment.GetCommandLineArgs(),
            "-garvoria-audiotest") >= 0;

        AudioSource aSzum, aPedal, aWolny, aWiatr, aOne, aObok;
        float nearVolTarget;
        /// <summary>
        /// Slider volume 0..1, which multiplies every layer target and one-shot.
        /// </summary>
        float vol;
        /// <summary>
        /// testT is elapsed test time, and testD is the synthetic distance integrated from the
        /// synthetic speed.
        /// </summary>
        float testT, testD;
        bool wasInRide;
        float nextLookup;
        float nextDiag;

        void Awake()
        {
            vol = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyVol, DefaultVol));
            if (rider == null) rider = FindFirstObjectByType<RiderController>();
            if (npcs == null) npcs = FindFirstObjectByType<NpcRiders>();
            if (remote == null) remote = FindFirstObjectByType<RemoteRiders>();
            if (menu == null) menu = FindFirstObjectByType<MainMenuController>();
            if (bridge == null) bridge = FindFirstObjectByType<BridgeClient>();

            aSzum = Loop("Szum", szum);
            aPedal = Loop("Pedalowanie", pedalowanie);
            aWolny = Loop("Wolnobieg", wolnobieg);
            aWiatr = Loop("Wiatr", wiatr);
            // aOne has no clip and is used only through PlayOneShot. Because Drive skips sources
            // without a clip, it is never faded.
            aOne = Loop("OneShot", null); aOne.loop = false;
            // The near layer reuses the rolling clip, so it stays silent when szum is unassigned.
            aObok = Loop("Obok", szum); // ten sam klip co szum

            if (slider != null)
            {
                slider.SetValueWithoutNotify(vol);
                // Setting the value without notify keeps the initial value from triggering
                // OnSlider and rewriting PlayerPrefs.
                slider.onValueChanged.AddListener(OnSlider);
            }
            RefreshValueText();
            NapisSuwaka();
            // This is paired with the unsubscribe in OnDestroy so the static event does not call a
            // destroyed component.
            DyscyplinaGry.Changed += NapisSuwaka;
        }

        void OnDestroy() { DyscyplinaGry.Changed -= NapisSuwaka; }

        void NapisSuwaka()
        {
            if (slider != null && slider.transform.parent != null)
                BiegKafle.Napis(slider.transform.parent, "LSfx", "DŹWIĘKI BIEGU", DyscyplinaGry.Bieganie);
        }

        void OnEnable()
        {
            // The bridge is looked up in Awake, which runs before OnEnable, so a bridge found
            // there is subscribed here.
            if (bridge != null) bridge.OnTelemetry += OnTelemetry;
        }
        void OnDisable()
        {
            if (bridge != null) bridge.OnTelemetry -= OnTelemetry;
        }

        AudioSource Loop(string name, AudioClip clip)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var s = go.AddComponent<AudioSource>();
            s.clip = clip; s.loop = true; s.playOnAwake = false; s.spatialBlend = 0f;
            // Sources start silent with playOnAwake off, so Drive is what fades them in and starts
            // them.
            s.volume = 0f;
            s.ignoreListenerPause = false;
            return s;
        }

        void OnSlider(float v)
        {
            vol = Mathf.Clamp01(v);
            PlayerPrefs.SetFloat(KeyVol, vol);
            PlayerPrefs.Save();
            RefreshValueText();
        }

        void RefreshValueText()
        {
            if (valueText != null)
                valueText.text = vol <= 0.001f ? "WYŁ." : Mathf.RoundToInt(vol * 100f) + "%";
        }

        bool InRide()
        {
            if (menu == null) return false;
            bool hud = menu.hudCanvas != null && menu.hudCanvas.activeInHierarchy;
            bool menuOpen = menu.menuRoot != null && menu.menuRoot.activeInHierarchy;
            // A timeScale near zero counts as not in a ride.
            return hud && !menuOpen && Time.timeScale > 0.01f;
        }

        void OnTelemetry(BridgeMsg t)
        {
            // Null messages and non-positive gears are ignored so they never overwrite lastGear.
            if (t == null || t.gear <= 0) return;
            if (lastGear > 0 && t.gear != lastGear && InRide()
                && bieg != null && vol > 0.001f && !DyscyplinaGry.BiegTejJazdy)
            {
                aOne.pitch = 1f;
                aOne.PlayOneShot(bieg, 0.7f * vol);
            }
            // lastGear is updated even when no click plays, so a shift made outside a ride does
            // not click later.
            lastGear = t.gear;
        }

        void Update()
        {
            bool inRide = InRide() && rider != null;
            // Entering a ride clears pass memory so sides remembered from an earlier ride cannot
            // fire a false pass.
            if (inRide && !wasInRide) passMem.Clear();
            wasInRide = inRide;

            float kmh = inRide ? rider.SmoothSpeed * 3.6f : 0f;
            float rpm = inRide ? Mathf.Max(0f, rider.SmoothCadence) : 0f;
            bool moving = inRide && !rider.Paused && kmh > 1f;

            if (AudioTest && inRide)
            {
                testT += Time.unscaledDeltaTime;
                // In test mode, speed swings between 28 and 48 km/h, and cadence is 90 for 5 s of
                // every 8 s and 0 otherwise, which exercises the coasting layer.
                kmh = 38f + 10f * Mathf.Sin(testT / 3f);
                rpm = (testT % 8f) < 5f ? 90f : 0f;
                moving = true;
                testD += (kmh / 3.6f) * Time.unscaledDeltaTime;
            }

            // ── warstwy ─────────────────────────────────────────────────────
            float vSzum = moving ? Mathf.Clamp01((kmh - 3f) / 30f) : 0f;
            float pSzum = 0.85f + 0.45f * Mathf.Clamp01(kmh / 55f);

            // With pedalFromRpm 25, 25 rpm gives (10/40)·0.7 = 0.175, and the full 0.7 is reached
            // at 55 rpm. vPedal stays 0 while Pedalowanie is false.
            float vPedal = moving && rpm >= pedalFromRpm && Pedalowanie
                ? Mathf.Clamp01((rpm - pedalFromRpm + 10f) / 40f) * 0.7f : 0f;
            float pPedal = Mathf.Clamp(rpm / 90f, 0.7f, 1.4f);

            // Coasting needs cadence below 60% of pedalFromRpm (15 rpm by default) and at least
            // coastFromKmh. At 6 km/h it gives 4/22·0.7 ≈ 0.13, and 24 km/h gives the full 0.7.
            float vWolny = moving && rpm < pedalFromRpm * 0.6f && kmh >= coastFromKmh
                ? Mathf.Clamp01((kmh - coastFromKmh + 4f) / 22f) * 0.7f : 0f;
            // The base pitch here reuses DefaultVol's 0.8, rising to 1.4 at 55 km/h.
            float pWolny = DefaultVol + 0.6f * Mathf.Clamp01(kmh / 55f);

            float vWiatr = moving ? Mathf.Clamp01((kmh - 25f) / 30f) * 0.35f : 0f;
            float pWiatr = 0.9f + 0.3f * Mathf.Clamp01((kmh - 25f) / 40f);
            if (inRide)
            {
                float gradeAhead = rider.GradeAheadPct(10f, 10f);
                // A negative grade raises the wind: −5 gives ×1.3 volume and +0.06 pitch. +5 gives
                // ×0.75, because −0.3 is clamped to −0.25, and −0.05 pitch.
                vWiatr *= 1f + Mathf.Clamp(-gradeAhead * 0.06f, -0.25f, 0.45f);
                pWiatr += Mathf.Clamp(-gradeAhead * 0.012f, -0.05f, 0.1f);
            }
            if (inRide && DyscyplinaGry.BiegTejJazdy)
            {
                // Rolling, pedal and coasting layers are muted in this case, but wind still plays.
                vSzum = 0; vPedal = 0; vWolny = 0;
            }

            Drive(aSzum, vSzum, pSzum);
            Drive(aPedal, vPedal, pPedal);
            Drive(aWolny, vWolny, pWolny);
            Drive(aWiatr, vWiatr, pWiatr);

            // ── mijanie (i pasywny cel NEARBY) ──────────────────────────────
            nearVolTarget = 0f;
            if (inRide && moving) DetectPasses();
            if (inRide && DyscyplinaGry.BiegTejJazdy) nearVolTarget = 0f;
            Drive(aObok, nearVolTarget, nearPitchTarget);
        }

        void Drive(AudioSource s, float target, float pitch)
        {
            if (s == null || s.clip == null) return;
            float tg = target * vol;
            // Smoothing that does not depend on frame rate: with dt 1/60 and tau 0.25, k ≈ 0.064.
            // A tau at or below 0.01 snaps instantly. Unscaled time lets fades finish even when
            // timeScale is 0.
            float k = fadeTau > 0.01f ? 1f - Mathf.Exp(-Time.unscaledDeltaTime / fadeTau) : 1f;
            s.volume = Mathf.Lerp(s.volume, tg, k);
            s.pitch = Mathf.Lerp(s.pitch, pitch, k);
            // A source keeps playing until its volume has faded below 0.002, so stopping happens
            // after the fade instead of cutting off.
            bool want = tg > 0.001f || s.volume > 0.002f;
            if (want && !s.isPlaying)
            {
                s.Play();
                if (AudioTest) Debug.Log($"[audio] {s.name} START cel={tg:F2} pitch={pitch:F2}");
            }
            else if (!want && s.isPlaying)
            {
                s.Stop();
                if (AudioTest) Debug.Log($"[audio] {s.name} STOP");
            }
        }

        // ── mijanie: zmiana znaku (d_other - d_moje) w oknie passWindowM. ─
        // Klucze: NPC → indeks; zdalni → 1<<32 | id (lub hash nazwy); test → 2<<32 | nr
        struct PassMem { public int sign; public float lastPass; public float absRel; public float t; }
        readonly Dictionary<long, PassMem> passMem = new Dictionary<long, PassMem>();
        readonly HashSet<long> seenNow = new HashSet<long>();
        /// <summary>
        /// Stale keys are collected first because passMem cannot be modified while its keys are
        /// being enumerated.
        /// </summary>
        readonly List<long> stale = new List<long>();

        void DetectPasses()
        {
            if (AudioTest && Time.unscaledTime >= nextDiag)
            {
                nextDiag = Time.unscaledTime + 5f;
                Debug.Log($"[audio] diag: mijanie={mijanie != null} szum={szum != null} vol={vol:F2} npcs={npcs != null} remote={remote != null} testD={testD:F0} testT={testT:F1} obokClip={aObok != null && aObok.clip != null}");
            }
            // Returning here also leaves nearVolTarget at 0, so the near layer is silent without
            // the mijanie clip or at zero volume.
            if (mijanie == null || vol <= 0.001f) return;
            if (npcs == null || remote == null)
            {
                // NPC/zdalni mogą powstać po Awake — ponowne szukanie co 2 s.
                if (Time.unscaledTime >= nextLookup)
                {
                    nextLookup = Time.unscaledTime + 2f;
                    if (npcs == null) npcs = FindFirstObjectByType<NpcRiders>();
                    if (remote == null) remote = FindFirstObjectByType<RemoteRiders>();
                }
            }
            float myD = AudioTest ? testD : rider.VisualDistance;
            // In test mode the player moves at a fixed 10.5 m/s once testD is positive.
            float myV = AudioTest ? (testD > 0 ? 10.5f : 0f) : rider.SmoothSpeed;
            seenNow.Clear();

            if (npcs != null)
            {
                int n = npcs.FillShared(out var snaps);
                for (int i = 0; i < n; i++)
                    Consider(i, snaps[i].d, snaps[i].v, myD, myV);
            }
            if (remote != null)
            {
                int n = remote.FillShared(out var snaps);
                for (int i = 0; i < n; i++)
                    Consider(0x100000000L | (uint)(snaps[i].userId != 0 ? snaps[i].userId : (snaps[i].name ?? "").GetHashCode()),
                        snaps[i].d, snaps[i].v, myD, myV);
            }
            if (AudioTest)
            {
                // Two synthetic riders at 8 and 14 m/s, starting 60 m ahead and 80 m behind, cross
                // the player's synthetic distance.
                Consider(0x200000001L, 60f + 8f * testT, 8f, myD, myV);
                Consider(0x200000002L, -80f + 14f * testT, 14f, myD, myV);
            }

            stale.Clear();
            foreach (var k in passMem.Keys)
                if (!seenNow.Contains(k)) stale.Add(k);
            // Riders absent this frame are forgotten, so a returning rider starts unknown and
            // cannot click on its first sample.
            foreach (var k in stale) passMem.Remove(k);
        }

        void Consider(long key, float d, float v, float myD, float myV)
        {
            seenNow.Add(key);
            float rel = d - myD;
            // A rider at exactly the player's distance counts as ahead.
            int sign = rel >= 0 ? 1 : -1;
            bool known = passMem.TryGetValue(key, out var m);

            float dist = Mathf.Abs(rel);
            // OBOK — ciągły cel z odległości; pitch ±12% wokół bazy z tempa
            // zbliżania (absRel poprzedniej próbki − teraz) / czas.
            if (dist < nearRangeM)
            {
                // With nearRangeM 28, a distance of 7 gives x 0.75 and a target of 0.5625·0.55 ≈
                // 0.31.
                float x = 1f - dist / nearRangeM;
                float gTarget = x * x * nearGain;
                if (gTarget > nearVolTarget)
                {
                    nearVolTarget = gTarget;
                    float dt = known ? Time.unscaledTime - m.t : 0f;
                    // The closing rate is used only from a sample under 0.5 s old. Closing at 6
                    // m/s gives −6, which clamps to +0.12 and a pitch of 1.20.
                    float dRelRate = (known && dt > 0.001f && dt < 0.5f)
                        ? (dist - m.absRel) / dt : 0f;
                    float t = Mathf.Clamp(-dRelRate / 12f, -0.12f, 0.12f);
                    nearPitchTarget = 1.08f + t;
                }
            }

            // MIJANIE — zmiana strony w oknie, głośność z różnicy prędkości
            if (known && m.sign != sign
                && Mathf.Abs(rel) <= passWindowM && Time.unscaledTime - m.lastPass > 1.5f)
            {
                float dv = Mathf.Abs(v - myV);
                if (dv > 0.3f)
                {
                    // A speed difference of 2.5 m/s gives Lerp(0.35, 1, 0.5) = 0.675 times the
                    // slider volume; the local vol shadows the field.
                    float vol = Mathf.Lerp(0.35f, 1f, Mathf.Clamp01(dv / 5f)) * this.vol;
                    aOne.pitch = Random.Range(0.94f, 1.06f);
                    aOne.PlayOneShot(mijanie, vol);
                    m.lastPass = Time.unscaledTime;
                    if (AudioTest) Debug.Log($"[audio] MIJANIE {key} dv={dv:F1} m/s vol={vol:F2}");
                }
            }
            // Memory is updated on every call, so the next flip is compared with this frame's
            // side.
            m.sign = sign; m.absRel = dist; m.t = Time.unscaledTime;
            passMem[key] = m;
        }
    }
}
