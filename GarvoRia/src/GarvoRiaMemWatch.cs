/*
 * Periodically measures process memory from a persistent object created before the first scene
 * loads, following one of three paths. On Android it reads PSS and free memory every 30 s, on TV
 * it logs Unity figures every 5 s and stores them in PlayerPrefs, and on iOS it only logs every 10
 * s. Boot runs once: it copies what the previous session left in PlayerPrefs into the Prev*
 * statics, resets or marks those keys, then creates the component. On TV, a liveness flag is set
 * on start and cleared on pause or quit, so a flag still set at the next start means the process
 * died while on screen.
 */
using UnityEngine;
using UnityEngine.Profiling;

namespace GarvoRia
{
    /// <summary>
    /// Pomiar pamięci i detektor zgonu procesu.
    ///
    /// CO MIERZYMY
    /// -----------
    /// PSS (proporcjonalny udział w fizycznej pamięci, uwzględnia pamięć
    /// współdzieloną) i wolne MB w ActivityManager.getMemoryInfo. Do tego
    /// Unity: zarezerwowana i zajęta, oraz pamięć tekstur.
    ///
    /// DETEKTOR ZGONU
    /// --------------
    /// Poprzednie pomiary giną razem z procesem. Przy starcie odczytujemy z
    /// PlayerPrefs PSS, który poprzednia sesja zapisała ostatnio, oraz jej
    /// szczyt, i udostępniamy je jako PrevLastPssMb / PrevPeakPssMb.
    /// </summary>
    public class GarvoRiaMemWatch : MonoBehaviour
    {
        /// <summary>
        /// Android sampling period. Because t starts at 25, the first Android sample arrives after
        /// 5 s.
        /// </summary>
        const float PeriodSec = 30f;
        /// <summary>
        /// Boot reads and then zeroes these keys, so a 0 at the next start means this session never
        /// finished a Sample.
        /// </summary>
        const string KeyLast = "bramevel.mem.lastPss";
        const string KeyPeak = "bramevel.mem.peakPss";

        public static int PrevLastPssMb { get; private set; }
        public static int PrevPeakPssMb { get; private set; }
        public static int LastPssMb { get; private set; }
        public static int PeakPssMb { get; private set; }
        public static int AvailMb { get; private set; }
        public static bool LowMemory { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            bool tv = BramevelPlatforma.Telewizor;
            bool ios = Application.platform == RuntimePlatform.IPhonePlayer;
            // TV is checked before the platform, so a TV device running Android takes the TV path.
            // Any other platform leaves without creating the component.
            if (Application.platform != RuntimePlatform.Android && !tv && !ios) return;

            // Na iOS bez zapisu PSS w PlayerPrefs; TV ma własny detektor zgonu.
            if (tv) BootTv();
            else if (!ios)
            {
                // Values are read before being zeroed. If this session dies before its first
                // Sample, the next start sees 0 instead of figures from an older session.
                PrevLastPssMb = PlayerPrefs.GetInt(KeyLast, 0);
                PrevPeakPssMb = PlayerPrefs.GetInt(KeyPeak, 0);
                PlayerPrefs.SetInt(KeyLast, 0);
                PlayerPrefs.SetInt(KeyPeak, 0);
            }

            // DontDestroyOnLoad keeps sampling alive across scene changes. The tv and ios fields
            // are set right after AddComponent, before the first Update uses them.
            var go = new GameObject("GarvoRiaMemWatch");
            DontDestroyOnLoad(go);
            var w = go.AddComponent<GarvoRiaMemWatch>();
            w.tv = tv;
            w.ios = ios;
            // The starting t sets the delay to the first sample: TV 5 − 3 = 2 s, iOS 10 − 8 = 2 s,
            // Android 30 − 25 = 5 s.
            if (tv) w.t = 3f;
            else if (ios) w.t = 8f;
        }

        bool tv;
        bool ios;
        /// <summary>
        /// Seconds accumulated since the last sample, compared in Update against the period for the
        /// current platform.
        /// </summary>
        float t = 25f;

        const float PeriodTvSec = 5f;
        const string KeyZywa = "bramevel.tv.zywa";
        const string KeyEtap = "bramevel.tv.etap";
        const string KeyWolne = "bramevel.tv.wolne";
        const string KeyWolneMin = "bramevel.tv.wolneMin";

        // v0.10.83: która trasa była wczytywana, gdy proces zginął
        const string KeyWczytuje = "bramevel.route.loading";
        const float PeriodIosSec = 10f;

        public static bool PrevZgonTv { get; private set; }
        public static string PrevEtapTv { get; private set; } = "";
        public static int PrevWolneMb { get; private set; } = -1;
        public static int PrevWolneMinMb { get; private set; } = -1;

        #region Flaga życia procesu
        // v0.10.75: flaga jest od razu utrwalana przez PlayerPrefs.Save()
        static void BootTv()
        {
            // A stored 1 means the previous session set the flag and never cleared it by pausing
            // or quitting.
            PrevZgonTv = PlayerPrefs.GetInt(KeyZywa, 0) == 1;
            // v0.10.83: zginął podczas wczytywania - wtedy etap wskazuje wczytywaną trasę
            string wczytuje = PlayerPrefs.GetString(KeyWczytuje, "");
            // A non-empty route key takes precedence over the stored stage. BootTv does not clear
            // that key.
            PrevEtapTv = wczytuje.Length > 0 ? "wczytywanie " + wczytuje : PlayerPrefs.GetString(KeyEtap, "");
            PrevWolneMb = PlayerPrefs.GetInt(KeyWolne, -1);
            PrevWolneMinMb = PlayerPrefs.GetInt(KeyWolneMin, -1);

            // The keys are removed so that, if this session dies before its first SampleTv, the
            // next start reads the defaults of -1.
            PlayerPrefs.DeleteKey(KeyWolne);
            PlayerPrefs.DeleteKey(KeyWolneMin);
            // The stage reads "start" until the first SampleTv overwrites it.
            PlayerPrefs.SetString(KeyEtap, "start");
            // The flag is set only after the previous value has been read, otherwise every start
            // would look like a death.
            Zywa(true);

            if (PrevZgonTv)
            {
                Debug.LogWarning($"[mem] poprzednia sesja zginela na ekranie ({(PrevEtapTv.Length > 0 ? PrevEtapTv : "?")}; " +
                    $"wolne do limitu: ostatnio {PrevWolneMb} MB, najmniej {PrevWolneMinMb} MB)");
            }
        }

        /// <summary>
        /// Each change is saved at once because a killed process runs no quit handler. Write errors
        /// are swallowed so the caller is never interrupted.
        /// </summary>
        static void Zywa(bool z)
        {
            try
            {
                PlayerPrefs.SetInt(KeyZywa, z ? 1 : 0);
                PlayerPrefs.Save();
            }
            catch (System.Exception) { }
        }

        void OnApplicationPause(bool paused)
        {
            // Pausing clears the flag and resuming sets it again, so a process killed while in the
            // background is not reported as a death on screen.
            if (tv) Zywa(!paused);
        }

        void OnApplicationQuit()
        {
            if (tv) Zywa(false);
        }
        #endregion

        /// <summary>Najmniejsza zmierzona odległość od limitu pamięci procesu (MB).</summary>
        int wolneMin = int.MaxValue;

        #region Wolne do limitu
        /// <summary>Odległość od limitu pamięci procesu w MB; -1, gdy nieznana.</summary>
        public static long WolneDoLimituMb() { return -1L; }
        #endregion

        void Update()
        {
            t += Time.unscaledDeltaTime;
            // The period is chosen per platform: 5 s on TV, 10 s on iOS, 30 s otherwise.
            if (t < (tv ? PeriodTvSec : (ios ? PeriodIosSec : PeriodSec))) return;
            // The timer is reset to zero rather than reduced by the period, so any time beyond the
            // period is dropped.
            t = 0f;
            if (tv) { SampleTv(); return; }
            if (ios) { SampleIos(); return; }
            Sample();
        }

        /// <summary>
        /// v0.10.171: pamięć na iOS: zajęta / zarezerwowana przez Unity,
        /// tekstury, pamięć zarządzana, plus odległość od limitu - tylko do logu.
        /// </summary>
        void SampleIos()
        {
            long wolne = WolneDoLimituMb();
            // A negative (unknown) value never updates the minimum. wolneMin then stays at
            // int.MaxValue and is logged as -1.
            if (wolne >= 0 && wolne < wolneMin) wolneMin = (int)wolne;
            bool jazda = false;
            // Integer division by 1 MiB truncates, for example 157286400 B becomes 150 MB.
            var allocated = Profiler.GetTotalAllocatedMemoryLong() / (1024L * 1024);
            var reserved = Profiler.GetTotalReservedMemoryLong() / (1024L * 1024);
            // currentTextureMemory is unsigned, so the division is done in ulong and only then
            // cast to long.
            var tex = (long)(Texture.currentTextureMemory / (1024UL * 1024));
            // Passing false reads the managed heap size without forcing a collection first.
            var mono = System.GC.GetTotalMemory(false) / (1024L * 1024);
            Debug.Log($"[mem] ios: wolne do limitu {wolne} MB (najmniej {(wolneMin == int.MaxValue ? -1 : wolneMin)}) · " +
                $"unity {allocated} MB (zarezerw. {reserved}) · tekstury {tex} MB · zarzadzana {mono} MB · {GarvoRiaLowRam.Info}" + (jazda ? " · jazda" : ""));
        }

        // v0.10.74: na TV pomiary trafiają także do PlayerPrefs, żeby przetrwały zgon procesu
        void SampleTv()
        {
            // Odległość od limitu znika w sekundzie zgonu, więc zostaje w PlayerPrefs
            long wolneTv = WolneDoLimituMb();
            if (wolneTv >= 0 && wolneTv < wolneMin) wolneMin = (int)wolneTv;
            bool jazda = false;
            var allocated = Profiler.GetTotalAllocatedMemoryLong() / (1024L * 1024);
            var reserved = Profiler.GetTotalReservedMemoryLong() / (1024L * 1024);
            var tex = (long)(Texture.currentTextureMemory / (1024UL * 1024));
            var mono = System.GC.GetTotalMemory(false) / (1024L * 1024);
            Debug.Log($"[mem] tv: wolne do limitu {wolneTv} MB (najmniej {(wolneMin == int.MaxValue ? -1 : wolneMin)}) · " +
                $"unity {allocated} MB (zarezerw. {reserved}) · tekstury {tex} MB · zarzadzana {mono} MB · {GarvoRiaLowRam.Info} · obraz {Screen.width}x{Screen.height}" + (jazda ? " · jazda" : ""));
            try
            {
                // -1 is stored when the distance is unknown, matching the default BootTv reads
                // back.
                PlayerPrefs.SetInt(KeyWolne, (int)wolneTv);
                // The minimum is written only once at least one known value has been seen.
                if (wolneMin != int.MaxValue) PlayerPrefs.SetInt(KeyWolneMin, wolneMin);
                PlayerPrefs.SetString(KeyEtap, jazda ? "jazda" : "menu");
                PlayerPrefs.Save();
            }
            catch (System.Exception) { }
        }

        void Sample()
        {
            long pssKb = 0;
            long availMb = 0;
            bool low = false;

            try
            {
                // Debug.getPss() zwraca PSS procesu w kB.
                using (var debug = new AndroidJavaClass("android.os.Debug"))
                {
                    // The result is in kilobytes and is converted to MB below.
                    pssKb = debug.CallStatic<long>("getPss");
                }

                using (var up = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
                using (var act = up.GetStatic<AndroidJavaObject>("currentActivity"))
                using (var am = act.Call<AndroidJavaObject>("getSystemService", "activity"))
                using (var mi = new AndroidJavaObject("android.app.ActivityManager$MemoryInfo"))
                {
                    am.Call("getMemoryInfo", mi);
                    // availMem is in bytes, for example 2147483648 / 1048576 = 2048 MB.
                    availMb = mi.Get<long>("availMem") / (1024 * 1024);
                    low = mi.Get<bool>("lowMemory");
                }
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[mem] pomiar: " + e.Message);
                // On a failed call, the statics and PlayerPrefs keep the last successful sample.
                return;
            }

            // For example, 358400 kB / 1024 = 350 MB.
            int pssMb = (int)(pssKb / 1024);
            LastPssMb = pssMb;
            AvailMb = (int)availMb;
            LowMemory = low;
            // The peak exists only in memory for this process, starting from 0. The previous
            // session's peak is exposed through PrevPeakPssMb.
            if (pssMb > PeakPssMb) PeakPssMb = pssMb;

            long unityMb = Profiler.GetTotalAllocatedMemoryLong() / (1024L * 1024);
            long texMb = (long)(Texture.currentTextureMemory / (1024UL * 1024));

            Debug.Log($"[mem] pss {pssMb} MB (szczyt {PeakPssMb}) · wolne {availMb} MB{(low ? " LOW" : "")} · " +
                $"unity {unityMb} MB · tekstury {texMb} MB · {GarvoRiaLowRam.Info}{CiezkaTrasa.Dopisek}");

            try
            {
                // Both values are overwritten on every sample, so after a death they hold the last
                // reading taken before it.
                PlayerPrefs.SetInt(KeyLast, pssMb);
                PlayerPrefs.SetInt(KeyPeak, PeakPssMb);
                PlayerPrefs.Save();
            }
            catch (System.Exception) { }
        }
    }
}
