/*
 * Reads the command line once after the first scene loads and, for the first mode flag it meets,
 * creates a GameObject kept across scene loads that carries one SmokeRunner with that mode's field
 * and parameters set. Start then checks the mode fields in a fixed order and runs the single
 * matching routine. With no mode set it runs the route smoke test: it selects each route of the
 * scene's RouteManager in turn and checks load time, distance from the origin, minimap maps and
 * required shaders, then quits with exit code 1 if anything failed. Helper pairs swap garage
 * PlayerPrefs values in from the command line before a screenshot and put the saved values back
 * afterwards, so each swap must precede its restore. Two static factories build fixed workout
 * plans.
 */
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>Automat uruchamiany z linii komend: test dymny tras oraz tryby zrzutów, klipów i testów.</summary>
    public partial class SmokeRunner : MonoBehaviour
    {
        /// <summary>Prawda od momentu Awake automatu.</summary>
        public static bool Automating { get; private set; }
        void Awake() => Automating = true;

        /// <summary>
        /// Only enables the plain route smoke test. A mode flag anywhere on the command line takes
        /// precedence, because Boot returns as soon as it meets one, while this flag only sets a
        /// local.
        /// </summary>
        const string Flag = "-garvoria-smoke";
        /// <summary>
        /// Per-route limit in real seconds. It is measured with Time.realtimeSinceStartup, so a
        /// paused or scaled timeScale does not stretch it.
        /// </summary>
        const float TimeoutSec = 30f;
        [HideInInspector] public bool shotMode;
        [HideInInspector] public bool rideShotMode;

        [HideInInspector] public bool zgodaShotMode;
        [HideInInspector] public bool strojShotMode;
        [HideInInspector] public bool lookShotMode;
        [HideInInspector] public bool pasShotMode;
        [HideInInspector] public bool fpsMode;
        [HideInInspector] public bool fpsShot;
        [HideInInspector] public bool noHud;
        [HideInInspector] public bool cornerMode;

        /// <summary>
        /// Set by both "-garvoria-tour" and the "-garvoria-shotzamek" preset, so both end in
        /// TourRoutine.
        /// </summary>
        [HideInInspector] public bool tourMode;
        /// <summary>
        /// Shared by the tour and devtest modes. It stays 0 when no integer follows their flag.
        /// </summary>
        [HideInInspector] public int tourRoute;
        [HideInInspector] public string tourRouteId;
        /// <summary>
        /// Zero means off, and Start runs UiShotRoutine only for a positive value.
        /// "-garvoria-shotui" sets 3 unless an integer follows. "-garvoria-shotui 0" therefore
        /// leaves it at zero, and Start falls through to the default smoke test.
        /// </summary>
        [HideInInspector] public int uiShot;
        string modelRestore;
        string[] garderobaRestore;
        [HideInInspector] public bool svShotsMode;

        [HideInInspector] public bool devTest;
        [HideInInspector] public bool clipMode;
        [HideInInspector] public bool reelMode;
        [HideInInspector] public bool workoutTest;
        [HideInInspector] public bool kilkaTest;
        [HideInInspector] public bool ftpE2eTest;

        /// <summary>
        /// Order matters. GarderobaNaZrzut pairs the i-th token after "-garvoria-garderoba" with
        /// the i-th key, and garderobaRestore holds the saved value at the same index.
        /// </summary>
        static readonly string[] GarderobaKlucze =
            { "bramevel.garage.okulary", "", "", "bramevel.garage.buty", "", "", "bramevel.garage.zestaw", "bramevel.garage.zestawArWeLgem", "bramevel.garage.ksiezyceTyPaniLanLan", "bramevel.garage.odkryte", "bramevel.garage.gniazdkoRow" };
        /// <summary>
        /// Holds the value read before KaskNaZrzut overwrote the key. Null means nothing is waiting
        /// to be restored, which both blocks a second overwrite and turns KaskPoZrzucie into a
        /// no-op.
        /// </summary>
        string kaskRestore;
        /// <summary>
        /// Set only through "-garvoria-reelstart" and clamped to at least 0.01, so 0 or a negative
        /// value becomes 0.01.
        /// </summary>
        [HideInInspector] public float reelStart;
        [HideInInspector] public bool reelNoHud;
        [HideInInspector] public string reelBots;
        [HideInInspector] public bool reelPomiar;
        [HideInInspector] public bool reelPetla;
        [HideInInspector] public bool reelHudW;
        [HideInInspector] public string reelRiders;
        [HideInInspector] public string reelProfil;
        [HideInInspector] public string reelTex;
        /// <summary>
        /// Stays 0 unless "-garvoria-reelzasieg" appears. The flag alone gives 3, and a following
        /// number replaces that.
        /// </summary>
        [HideInInspector] public float reelZasieg;
        /// <summary>
        /// Stays 0 unless "-garvoria-reelhq" appears. The flag alone gives 2, and a following
        /// number replaces that.
        /// </summary>
        [HideInInspector] public float reelHq;
        /// <summary>
        /// Lookup by name with the default case-sensitive comparer. Indexing it with a name not
        /// listed throws KeyNotFoundException, so TryGetValue or ContainsKey is the guarded way in.
        /// </summary>
        static readonly Dictionary<string, string> ReelSuits = new Dictionary<string, string>
        {
            {"Orlik","kolarz01.png"},
            {"Dzida","kolarz02.png"},
            {"Zemsta","kolarz03.png"},
            {"Hardkor","kolarz04.png"},
            {"Polsat","kolarz05.png"},
            {"TVP","kolarz06.png"},
            {"Radiostacja","kolarz07.png"}
        };

        /// <summary>
        /// Unity calls this once, after the first scene has loaded. Arguments are scanned in order,
        /// and the first mode flag met decides everything. Its branch fills the new runner's fields
        /// from the tokens after that flag and returns, so any later mode flag is ignored.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Remembers "-garvoria-smoke" without acting on it yet, so a mode flag later in the
            // list still wins.
            bool plain = false;
            foreach (string arg in System.Environment.GetCommandLineArgs())
            {
                if (arg == Flag) plain = true;
                if (arg == "-garvoria-showroutes")
                {
                    GameObject go = new GameObject("GarvoRiaShot");
                    DontDestroyOnLoad(go);
                    go.AddComponent<SmokeRunner>().shotMode = true;
                    return;
                }
                if (arg == "-garvoria-zgodashot")
                {
                    GameObject go = new GameObject("GarvoRiaZgodaShot");
                    DontDestroyOnLoad(go);
                    go.AddComponent<SmokeRunner>().zgodaShotMode = true;
                    return;
                }
                if (arg == "-garvoria-strojshot")
                {
                    GameObject go = new GameObject("GarvoRiaStrojShot");
                    DontDestroyOnLoad(go);
                    go.AddComponent<SmokeRunner>().strojShotMode = true;
                    return;
                }
                if (arg == "-garvoria-lookshot")
                {
                    GameObject go = new GameObject("GarvoRiaLookShot");
                    DontDestroyOnLoad(go);
                    go.AddComponent<SmokeRunner>().lookShotMode = true;
                    return;
                }
                if (arg == "-garvoria-passhot")
                {
                    GameObject go = new GameObject("GarvoRiaPasShot");
                    DontDestroyOnLoad(go);
                    go.AddComponent<SmokeRunner>().pasShotMode = true;
                    string[] aa = System.Environment.GetCommandLineArgs();
                    // IndexOf finds the first occurrence of the flag. The next token becomes the
                    // route only when it does not start with "-", so "-garvoria-passhot
                    // -garvoria-nohud" leaves pasShotRoute unset.
                    int pi = System.Array.IndexOf(aa, "-garvoria-passhot");
                    if (pi >= 0 && pi + 1 < aa.Length && !aa[pi + 1].StartsWith("-"))
                        go.GetComponent<SmokeRunner>().pasShotRoute = aa[pi + 1];
                    return;
                }
                if (arg == "-garvoria-shotride")
                {
                    GameObject gr = new GameObject("GarvoRiaRideShot");
                    DontDestroyOnLoad(gr);
                    SmokeRunner rr = gr.AddComponent<SmokeRunner>();
                    rr.rideShotMode = true;
                    string[] al = System.Environment.GetCommandLineArgs();
                    // The loop stops one short of the end, so k + 1 is always a valid index. If
                    // the flag is repeated, the variant after the last occurrence wins.
                    for (int k = 0; k < al.Length - 1; k++)
                        if (al[k] == "-garvoria-shotride" && !al[k + 1].StartsWith("-")) rr.shotVariant = al[k + 1];
                    return;
                }
                if (arg == "-garvoria-tour")
                {
                    GameObject go = new GameObject("GarvoRiaTour");
                    DontDestroyOnLoad(go);
                    SmokeRunner st = go.AddComponent<SmokeRunner>();
                    st.tourMode = true;
                    string[] tourArgs = System.Environment.GetCommandLineArgs();
                    // Positional values are the route index, then an optional start and end,
                    // parsed in the invariant culture so "1.5" reads the same on any system
                    // locale. For "-garvoria-tour 2 0.5 3", tourRoute is 2, tourKm0 0.5 and
                    // tourKm1 3. A non-integer route token leaves tourRoute at 0 while the two
                    // floats are still tried. A flag in last position is never reached by the
                    // loop, so every default stays.
                    for (int i = 0; i < tourArgs.Length - 1; i++)
                        if (tourArgs[i] == "-garvoria-tour")
                        {
                            if (int.TryParse(tourArgs[i + 1], out int ri)) st.tourRoute = ri;
                            if (i + 2 < tourArgs.Length && float.TryParse(tourArgs[i + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out float a0m)) st.tourKm0 = a0m;
                            if (i + 3 < tourArgs.Length && float.TryParse(tourArgs[i + 3], NumberStyles.Float, CultureInfo.InvariantCulture, out float a1m)) st.tourKm1 = a1m;
                        }
                    return;
                }
                if (arg == "-garvoria-devtest")
                {
                    GameObject go = new GameObject("GarvoRiaDevTest");
                    DontDestroyOnLoad(go);
                    SmokeRunner st = go.AddComponent<SmokeRunner>();
                    st.devTest = true;
                    string[] a = System.Environment.GetCommandLineArgs();
                    for (int i = 0; i < a.Length - 1; i++)
                        if (a[i] == "-garvoria-devtest" && int.TryParse(a[i + 1], out int ri)) st.tourRoute = ri;
                    return;
                }
                if (arg == "-garvoria-kilkatest")
                {
                    GameObject go = new GameObject("GarvoRiaKilkaTest");
                    DontDestroyOnLoad(go);
                    go.AddComponent<SmokeRunner>().kilkaTest = true;
                    return;
                }
                if (arg == "-garvoria-workouttest")
                {
                    GameObject go = new GameObject("GarvoRiaWorkoutTest");
                    DontDestroyOnLoad(go);
                    go.AddComponent<SmokeRunner>().workoutTest = true;
                    return;
                }
                if (arg == "-garvoria-ftptest")
                {
                    GameObject go = new GameObject("GarvoRiaFtpTest");
                    DontDestroyOnLoad(go);
                    go.AddComponent<SmokeRunner>().ftpE2eTest = true;
                    return;
                }
                if (arg == "-garvoria-shotzamek")
                {
                    GameObject go = new GameObject("GarvoRiaShotZamek");
                    DontDestroyOnLoad(go);
                    SmokeRunner st = go.AddComponent<SmokeRunner>();
                    st.tourMode = true;
                    st.tourRouteId = "malbork";
                    // Fixed defaults for this preset. Up to two following numbers replace the
                    // start and end, and a token that is not a number keeps the default. tourRoute
                    // is left at 0, with the route given by tourRouteId instead.
                    st.tourKm0 = 0f; st.tourKm1 = 1.2f;
                    st.tourLookAt = "MalborkZamek";
                    string[] a = System.Environment.GetCommandLineArgs();
                    for (int i = 0; i < a.Length - 1; i++)
                        if (a[i] == "-garvoria-shotzamek")
                        {
                            if (i + 1 < a.Length && float.TryParse(a[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float k0)) st.tourKm0 = k0;
                            if (i + 2 < a.Length && float.TryParse(a[i + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out float k1)) st.tourKm1 = k1;
                        }
                    return;
                }
                if (arg == "-garvoria-svshots")
                {
                    GameObject go = new GameObject("GarvoRiaSvShots");
                    DontDestroyOnLoad(go);
                    SmokeRunner st = go.AddComponent<SmokeRunner>();
                    st.svShotsMode = true;
                    string[] a = System.Environment.GetCommandLineArgs();
                    // Unlike the loops above, this one visits every index and bounds-checks each
                    // token separately. Each of the two tokens is taken only when it does not
                    // begin with "-".
                    for (int i = 0; i < a.Length; i++)
                        if (a[i] == "-garvoria-svshots")
                        {
                            if (i + 1 < a.Length && !a[i + 1].StartsWith("-")) st.svRouteId = a[i + 1];
                            if (i + 2 < a.Length && !a[i + 2].StartsWith("-")) st.svFile = a[i + 2];
                        }
                    return;
                }
                if (arg == "-garvoria-corner")
                {
                    GameObject go = new GameObject("GarvoRiaCorner");
                    DontDestroyOnLoad(go);
                    SmokeRunner st = go.AddComponent<SmokeRunner>();
                    st.cornerMode = true;
                    string[] a = System.Environment.GetCommandLineArgs();
                    for (int i = 0; i < a.Length; i++)
                        if (a[i] == "-garvoria-corner")
                        {
                            List<float> nums = new List<float>();
                            // Every token up to the next "-" flag is consumed. Numbers fill, in
                            // order, the start, end and throttle. Any non-numeric token becomes
                            // the route id, and the last one wins. For example, "-garvoria-corner
                            // gory 2 3.5 80" gives route gory, 2 to 3.5, throttle 80.
                            for (int j = i + 1; j < a.Length && !a[j].StartsWith("-"); j++)
                                if (float.TryParse(a[j], NumberStyles.Float, CultureInfo.InvariantCulture, out float n)) nums.Add(n);
                                else st.cornerRouteId = a[j];
                            // Numbers beyond the third are ignored. The throttle is rounded by
                            // Mathf.RoundToInt, so "80.6" gives 81.
                            if (nums.Count > 0) st.cornerKm0 = nums[0];
                            if (nums.Count > 1) st.cornerKm1 = nums[1];
                            if (nums.Count > 2) st.cornerThrottle = Mathf.RoundToInt(nums[2]);
                        }
                    return;
                }
                if (arg == "-garvoria-fps")
                {
                    GameObject go = new GameObject("GarvoRiaFps");
                    DontDestroyOnLoad(go);
                    SmokeRunner st = go.AddComponent<SmokeRunner>();
                    st.fpsMode = true;
                    string[] a = System.Environment.GetCommandLineArgs();
                    for (int i = 0; i < a.Length; i++)
                        if (a[i] == "-garvoria-fps")
                        {
                            // Every number after the flag, up to the next "-" token, is appended
                            // to fpsKm in order, so "-garvoria-fps gory 1 4 9" queues three
                            // positions. A non-numeric token sets the route id, and the last one
                            // wins.
                            for (int j = i + 1; j < a.Length && !a[j].StartsWith("-"); j++)
                                if (float.TryParse(a[j], NumberStyles.Float, CultureInfo.InvariantCulture, out float km)) st.fpsKm.Add(km);
                                else st.fpsRouteId = a[j];
                        }
                    // These two switches are found anywhere on the command line, not only after
                    // "-garvoria-fps".
                    foreach (string aa in a) if (aa == "-garvoria-fpsshot") st.fpsShot = true;
                    foreach (string aa in a) if (aa == "-garvoria-nohud") st.noHud = true;
                    return;
                }
                if (arg == "-garvoria-shotui")
                {
                    GameObject go = new GameObject("GarvoRiaUiShot");
                    DontDestroyOnLoad(go);
                    SmokeRunner st = go.AddComponent<SmokeRunner>();
                    st.uiShot = 3;
                    string[] a = System.Environment.GetCommandLineArgs();
                    for (int i = 0; i < a.Length - 1; i++)
                        if (a[i] == "-garvoria-shotui" && int.TryParse(a[i + 1], out int which)) st.uiShot = which;
                    return;
                }
                if (arg == "-garvoria-reel")
                {
                    GameObject go = new GameObject("GarvoRiaReel");
                    DontDestroyOnLoad(go);
                    SmokeRunner st = go.AddComponent<SmokeRunner>();
                    st.reelMode = true;
                    string[] a = System.Environment.GetCommandLineArgs();
                    // Reel options are matched at every index, so they may stand before or after
                    // "-garvoria-reel" itself. Each option reads just the next token, and a value
                    // that fails to parse leaves the field unchanged.
                    for (int i = 0; i < a.Length; i++)
                    {
                        // Tokens containing ":" are collected as segments in the order given. Any
                        // other token becomes the route id, and the last one wins.
                        if (a[i] == "-garvoria-reel")
                            for (int j = i + 1; j < a.Length && !a[j].StartsWith("-"); j++)
                                if (a[j].Contains(":"))
                                    st.reelSegs.Add(a[j]);
                                else { st.reelRouteId = a[j]; }
                        if (a[i] == "-garvoria-reelw" && i + 1 < a.Length && float.TryParse(a[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float fw)) st.reelWatts = fw;
                        if (a[i] == "-garvoria-reelnohud") st.reelNoHud = true;
                        if (a[i] == "-garvoria-reelpomiar") st.reelPomiar = true;
                        // Stored lowercased, so "Road" and "road" give the same value.
                        if (a[i] == "-garvoria-reelsport" && i + 1 < a.Length) st.reelSport = a[i + 1].ToLowerInvariant();
                        if (a[i] == "-garvoria-reelv" && i + 1 < a.Length && float.TryParse(a[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float fv)) st.reelV = fv;
                        if (a[i] == "-garvoria-reelstart" && i + 1 < a.Length && float.TryParse(a[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float fst)) st.reelStart = Mathf.Max(0.01f, fst);
                        if (a[i] == "-garvoria-reelhudw") st.reelHudW = true;
                        if (a[i] == "-garvoria-reelskora" && i + 1 < a.Length && int.TryParse(a[i + 1], out int sk)) st.reelSkora = sk;
                        if (a[i] == "-garvoria-reeltex" && i + 1 < a.Length) st.reelTex = a[i + 1];
                        if (a[i] == "-garvoria-reelbots" && i + 1 < a.Length) st.reelBots = a[i + 1];
                        // Without a number after it the flag still switches the setting on, using
                        // its fallback value.
                        if (a[i] == "-garvoria-reelhq") st.reelHq = (i + 1 < a.Length && float.TryParse(a[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float fh)) ? fh : 2f;
                        if (a[i] == "-garvoria-reelzasieg") st.reelZasieg = (i + 1 < a.Length && float.TryParse(a[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float fz)) ? fz : 3f;
                        if (a[i] == "-garvoria-reelres" && i + 1 < a.Length)
                        {
                            // The value is lowercased before splitting on 'x', so "1280X720"
                            // works. Anything other than exactly two integer parts, such as
                            // "1280x720x2" or "hd", leaves reelW and reelH as they were.
                            string[] rr = a[i + 1].ToLowerInvariant().Split('x');
                            if (rr.Length == 2 && int.TryParse(rr[0], out int w) && int.TryParse(rr[1], out int h)) { st.reelW = w; st.reelH = h; }
                        }
                        if (a[i] == "-garvoria-reelpetla") st.reelPetla = true;
                        if (a[i] == "-garvoria-reelriders" && i + 1 < a.Length) st.reelRiders = a[i + 1];
                        if (a[i] == "-garvoria-reelprofil" && i + 1 < a.Length) st.reelProfil = a[i + 1];
                    }
                    return;
                }
                if (arg == "-garvoria-clip")
                {
                    GameObject go = new GameObject("GarvoRiaClip");
                    DontDestroyOnLoad(go);
                    SmokeRunner st = go.AddComponent<SmokeRunner>();
                    st.clipMode = true;
                    string[] a = System.Environment.GetCommandLineArgs();
                    for (int i = 0; i < a.Length - 1; i++)
                        if (a[i] == "-garvoria-clip" && int.TryParse(a[i + 1], out int ci)) st.clipRoute = ci;
                    return;
                }
            }
            // Reached only when no mode flag matched. Without "-garvoria-smoke" as well, no runner
            // is created at all.
            if (!plain) return;
            GameObject host = new GameObject("GarvoRiaSmoke");
            DontDestroyOnLoad(host);
            host.AddComponent<SmokeRunner>();
        }

        /// <summary>
        /// Unity starts this coroutine after Awake. Only one routine runs, chosen by the first true
        /// field in this order.
        /// </summary>
        IEnumerator Start()
        {
            if (svShotsMode)
            {
                yield return SvShotsRoutine();
                yield break;
            }
            if (uiShot > 0)
            {
                yield return UiShotRoutine();
                yield break;
            }
            if (clipMode)
            {
                yield return ClipRoutine();
                yield break;
            }
            if (reelMode)
            {
                yield return ReelRoutine();
                yield break;
            }
            if (shotMode)
            {
                yield return ShotRoutine();
                yield break;
            }
            if (rideShotMode)
            {
                yield return RideShotRoutine();
                yield break;
            }
            if (lookShotMode)
            {
                yield return LookShotRoutine();
                yield break;
            }
            if (zgodaShotMode)
            {
                yield return ZgodaShotRoutine();
                yield break;
            }
            if (strojShotMode)
            {
                yield return StrojShotRoutine();
                yield break;
            }
            if (pasShotMode)
            {
                yield return PasShotRoutine();
                yield break;
            }
            if (tourMode)
            {
                yield return TourRoutine();
                yield break;
            }
            if (devTest)
            {
                yield return DevTestRoutine();
                yield break;
            }
            if (workoutTest)
            {
                yield return WorkoutTestRoutine();
                yield break;
            }
            if (kilkaTest)
            {
                yield return KilkaTestRoutine();
                yield break;
            }
            if (ftpE2eTest)
            {
                yield return FtpTestRoutine();
                yield break;
            }
            if (fpsMode)
            {
                yield return FpsRoutine();
                yield break;
            }
            if (cornerMode)
            {
                yield return CornerRoutine();
                yield break;
            }
            // Skips one frame. By then the Start methods of objects present when the scene loaded
            // have run.
            yield return null;

            RouteManager rm = Object.FindFirstObjectByType<RouteManager>();
            if (rm == null) { Fail("brak RouteManagera w scenie bazowej"); yield break; }
            // A null array and an empty array are both treated as having no routes and are
            // reported through Fail.
            int count = rm.routeIds != null ? rm.routeIds.Length : 0;
            if (count == 0) { Fail("RouteManager nie ma zadnych tras"); yield break; }
            int ok = 0, bad = 0;
            for (int i = 0; i < count; i++)
            {
                // Falls back to "#" plus the index when names are missing or fewer than the ids,
                // for example "#4" for the fifth route.
                string label = rm.routeNames != null && i < rm.routeNames.Length ? rm.routeNames[i] : "#" + i;
                float t0 = Time.realtimeSinceStartup;
                rm.Select(i);
                bool done = false;
                // Polls once per frame. A route counts as loaded only when four things hold: the
                // manager is Ready, it reports this index as selected, the rider follows the
                // manager's current path, and that path is longer than 1 m. A path left over from
                // the previous route fails the identity test.
                while (Time.realtimeSinceStartup - t0 < TimeoutSec)
                {
                    RoadPath p = rm.rider != null ? rm.rider.path : null;
                    if (rm.Ready && rm.Selected == i && p != null && p == rm.CurrentPath && p.TotalLength > 1f)
                    {
                        done = true;
                        break;
                    }
                    yield return null;
                }
                // Elapsed milliseconds. On a timeout this is just over 30000.
                float dt = (Time.realtimeSinceStartup - t0) * 1000f;
                if (done)
                {
                    ok++;
                    Debug.Log($"[smoke] OK   {label} — {dt:F0} ms, dlugosc {rm.CurrentPath.TotalLength / 1000f:F1} km");
                    // Wspolrzedne trasy musza zostac blisko poczatku ukladu (Vector3 to float32).
                    float maxXZ = 0f;
                    RoadPath rp = rm.CurrentPath;
                    // Samples the path every 100 m starting at 0. A 350 m route is checked at 0,
                    // 100, 200 and 300, so the stretch after the last sample is not tested.
                    for (float d = 0f; d < rp.TotalLength; d += 100f)
                    {
                        Vector3 v = rp.SamplePos(d);
                        maxXZ = Mathf.Max(maxXZ, Mathf.Abs(v.x), Mathf.Abs(v.z));
                    }
                    // Beyond 16384 m from the origin, float32 positions step by 2^-9 m, about 2
                    // mm, which the log calls rider jitter. A route that loaded but fails this
                    // test counts in both ok and blad. For example, three routes with one too far
                    // give ok=3 blad=1.
                    if (maxXZ > 20000f)
                    {
                        bad++;
                        Debug.LogError($"[smoke] BLAD origin — {label}: trasa siega |xz|={maxXZ:F0} m > 20000 (float32 = drzenie kolarza; wycentruj: GarvoRia/ORIGIN)");
                    }
                    else
                    {
                        Debug.Log($"[smoke] origin OK: {label} |xz| max {maxXZ:F0} m");
                    }
                }
                else
                {
                    // A timed-out route adds only to bad. The log records Ready and the name of
                    // the rider's path, which separates a manager that never became ready from one
                    // that ended on another path.
                    bad++;
                    RoadPath p = rm.rider != null ? rm.rider.path : null;
                    Debug.LogError($"[smoke] BLAD {label} — nie zaladowalo sie w {TimeoutSec} s " +
                        $"(Ready={rm.Ready}, rider na '{(p != null ? p.name : "brak")}')");
                }
            }
            // Kazda trasa w katalogu musi miec mape w tle minimapy.
            RouteCatalog rc = rm.GetComponent<RouteCatalog>();
            int withMap = 0;
            // A missing RouteCatalog counts as one failure. A catalog whose entries array is null
            // adds no failure and reports zero maps.
            if (rc == null) { bad++; Debug.LogError("[smoke] BLAD — brak RouteCatalog (minimapa nie bedzie miala mapy)"); }
            else if (rc.entries != null)
                foreach (var e in rc.entries)
                    if (e != null && e.routeIndex >= 0)
                    {
                        if (e.HasMap) withMap++;
                        else { bad++; Debug.LogError("[smoke] BLAD minimapa — '" + e.name + "' bez mapy w tle (odpal TRASY 2)"); }
                    }
            Debug.Log($"[smoke] minimapa: {withMap} tras ma mape w tle");
            // Shader.Find returns null for a shader not included in the player, and isSupported is
            // false when the shader cannot run on the current GPU. Either case counts as a
            // failure.
            foreach (string shName in new[] { "Hidden/Universal Render Pipeline/UberPost", "Hidden/Universal Render Pipeline/BokehDepthOfField", "Hidden/Universal Render Pipeline/ScreenSpaceAmbientOcclusion" })
            {
                Shader sh = Shader.Find(shName);
                if (sh == null || !sh.isSupported)
                {
                    bad++;
                    Debug.LogError("[smoke] BLAD shader — '" + shName + "' " + (sh == null ? "NIE MA GO W BUILDZIE" : "not supported") + " (stripping URP / aktywny target buildu)");
                }
                else Debug.Log("[smoke] shader OK: " + shName);
            }
            Debug.Log($"[smoke] KONIEC: ok={ok} blad={bad}");
            // One more frame passes after the summary line. Application.Quit then passes its
            // argument on as the process exit code, 1 if anything failed and 0 otherwise, and the
            // Editor ignores the call.
            yield return null;
            Application.Quit(bad != 0 ? 1 : 0);
        }

        /// <summary>
        /// Unlike GameObject.Find, this also returns inactive objects. The search order is
        /// unsorted, so with two objects of the same name it is not defined which one comes back,
        /// and it returns null when none match. Each call scans every loaded Transform.
        /// </summary>
        static GameObject FindAny(string name)
        {
            foreach (Transform tr in Object.FindObjectsByType<Transform>(
                         FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (tr.name == name) return tr.gameObject;
            return null;
        }

        /// <summary>
        /// Requires at least two tokens after "-garvoria-garderoba". It saves each key's current
        /// value in garderobaRestore, then writes the tokens over the keys. A second call is
        /// ignored until GarderobaPoZrzucie clears the saved array. GarageController.Current is
        /// then asked to refresh, so the change shows before the screenshot is taken.
        /// </summary>
        void GarderobaNaZrzut()
        {
            string[] a = System.Environment.GetCommandLineArgs();
            int gi = System.Array.IndexOf(a, "-garvoria-garderoba");
            if (gi < 0 || gi + 2 >= a.Length || garderobaRestore != null) return;
            garderobaRestore = new string[GarderobaKlucze.Length];
            for (int i = 0; i < GarderobaKlucze.Length; i++)
            {
                // A key absent from PlayerPrefs reads back as the default given here, and the
                // restore deletes every key saved with that default.
                garderobaRestore[i] = PlayerPrefs.GetString(GarderobaKlucze[i], "");
                // Values map to the keys by position. A value starting with "-garvoria" leaves that
                // key and the keys after it unchanged, and "-" stores an empty value.
                if (gi + 1 + i < a.Length && !a[gi + 1 + i].StartsWith("-garvoria"))
                    PlayerPrefs.SetString(GarderobaKlucze[i], a[gi + 1 + i] == "-" ? "" : a[gi + 1 + i]);
            }
            if (GarageController.Current != null) GarageController.Current.OdswiezGracza();
            // Logs the first two tokens, and the third when present, whether or not they were
            // applied.
            Debug.Log("[ui] garderoba na zrzut: okulary " + a[gi + 1] + ", na głowę " + a[gi + 2] + (gi + 3 < a.Length ? ", buty " + a[gi + 3] : ""));
        }

        /// <summary>
        /// Same save-then-overwrite pattern for one key, filled from the token after
        /// "-garvoria-kaskksztalt". Here the token is stored exactly as given, with no "-"
        /// handling.
        /// </summary>
        void KaskNaZrzut()
        {
            string[] a = System.Environment.GetCommandLineArgs();
            int ki = System.Array.IndexOf(a, "-garvoria-kaskksztalt");
            if (ki < 0 || ki + 1 >= a.Length || kaskRestore != null) return;
            kaskRestore = PlayerPrefs.GetString("bramevel.garage.kaskKsztalt", "");
            PlayerPrefs.SetString("bramevel.garage.kaskKsztalt", a[ki + 1]);
            if (GarageController.Current != null) GarageController.Current.OdswiezGracza();
            Debug.Log("[ui] kask na zrzut: " + a[ki + 1]);
        }

        /// <summary>
        /// Writes back the saved value, or deletes the key when the saved value equals the read
        /// default. It then flushes with PlayerPrefs.Save and clears kaskRestore, so a later
        /// KaskNaZrzut can save afresh.
        /// </summary>
        void KaskPoZrzucie()
        {
            if (kaskRestore == null) return;
            if (kaskRestore == "") PlayerPrefs.DeleteKey("bramevel.garage.kaskKsztalt");
            else PlayerPrefs.SetString("bramevel.garage.kaskKsztalt", kaskRestore);
            PlayerPrefs.Save();
            kaskRestore = null;
        }

        void GarderobaPoZrzucie()
        {
            // Runs before the garderobaRestore check, so that key is restored even when no
            // wardrobe values were swapped.
            KaskPoZrzucie();
            if (garderobaRestore == null) return;
            // Each key gets back the value saved at its own index, or is deleted when it held the
            // read default.
            for (int i = 0; i < GarderobaKlucze.Length; i++)
            {
                if (garderobaRestore[i] == "") PlayerPrefs.DeleteKey(GarderobaKlucze[i]);
                else PlayerPrefs.SetString(GarderobaKlucze[i], garderobaRestore[i]);
            }
            PlayerPrefs.Save();
            garderobaRestore = null;
        }

        /// <summary>
        /// Builds a fixed plan in memory on each call. Its segment durations add up to 600 + 300 +
        /// 30 + 30 + 300 = 1260 s before the third block's reps of 6 are applied. The type-1 block
        /// is the only one that sets w2, going from 120 to 250.
        /// </summary>
        static WorkoutDef SampleWorkout()
        {
            return new WorkoutDef
            {
                id = "demo-vo2",
                name = "Interwały VO2max",
                blocks = new[]
                {
                    new WorkoutBlock { type = 0, segs = new[] { new WorkoutSeg { dur = 600, w = 140 } } },
                    new WorkoutBlock { type = 1, segs = new[] { new WorkoutSeg { dur = 300, w = 120, w2 = 250 } } },
                    new WorkoutBlock { type = 2, reps = 6, segs = new[] { new WorkoutSeg { dur = 30, w = 320 }, new WorkoutSeg { dur = 30, w = 120 } } },
                    new WorkoutBlock { type = 0, segs = new[] { new WorkoutSeg { dur = 300, w = 110 } } }
                }
            };
        }

        /// <summary>
        /// Each segment here except the last also carries lo and hi around w: 165 lies within
        /// 150–180, and 303 within 300–305. The durations are 600, 180, 120 and 300 s before the
        /// reps of 4 on the middle block are applied.
        /// </summary>
        static WorkoutDef SampleZakres()
        {
            return new WorkoutDef
            {
                id = "demo-zakres",
                name = "Sweet spot 4 × 3 min",
                blocks = new[]
                {
                    new WorkoutBlock { type = 0, segs = new[] { new WorkoutSeg { dur = 600, w = 165, lo = 150, hi = 180 } } },
                    new WorkoutBlock { type = 2, reps = 4, segs = new[] { new WorkoutSeg { dur = 180, w = 303, lo = 300, hi = 305 }, new WorkoutSeg { dur = 120, w = 165, lo = 150, hi = 180 } } },
                    new WorkoutBlock { type = 0, segs = new[] { new WorkoutSeg { dur = 300, w = 120 } } }
                }
            };
        }
    }
}
