/*
 * Keeps a stored graphics safety level on Android. The level rises each time the previous process
 * is judged to have crashed, and it is applied by turning off the URP SRP Batcher and, at higher
 * levels, shadows. At startup Boot reads the stored level and a remote floor, and checks a pending
 * flag left by the previous run. If that flag is set, it classifies that run's exit through
 * Android's ApplicationExitInfo. It then stores the new level, sets the pending flag again and
 * spawns the watcher object. The watcher clears the flag through MarkAlive once AliveByStage
 * reports the session alive or the app pauses or quits, so only a run that dies before that leaves
 * it set.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace GarvoRia {
    /// <summary>
    /// Awaryjny kaganiec na renderer graczy na Androidzie.
    ///  L1 wylacza SRP Batcher na URP
    ///  L2 dodatkowo kolarz BEZ cienia (SkinnedMeshRenderer.shadowCastingMode = Off)
    ///  L3 dodatkowo wszystkie cienie OFF + shadowDistance 0
    ///  L4 najwyzszy poziom, oznaczany w opisie jako ES3.0
    /// Poziom rosnie po smierci poprzedniej sesji uznanej za crash.
    /// </summary>
    public static class GarvoRiaGfxSafe {
        /// <summary>
        /// Level thresholds: Apply and the flags below compare Level against 1, 2 and 3, and Boot
        /// never raises the level past MaxLevel.
        /// </summary>
        public const int LevelBatcherOff = 1;
        public const int LevelNoSkinnedShadows = 2;
        public const int LevelNoShadows = 3;
        public const int LevelGles30 = 4;
        public const int MaxLevel = 4;

        /// <summary>
        /// PlayerPrefs keys that carry state from one process to the next; all of them are read in
        /// Boot and written here or in the setters below.
        /// </summary>
        private const string KeyLevel = "bramevel.gfx.level";
        private const string KeyPending = "bramevel.gfx.pending";
        private const string KeyCrashes = "bramevel.gfx.crashes";
        private const string KeyRemoteMin = "bramevel.gfx.remoteMin";
        private const string KeyGles30 = "bramevel.gfx.gles30"; // -1 auto / 1 wymus ES 3.0 / 0 nigdy

        /// <summary>po tylu sekundach w etapie 'menu' sesja uznana za zywa</summary>
        private const float MenuAliveSec = 20f;
        /// <summary>po tylu sekundach w etapie 'jazda' sesja uznana za zywa</summary>
        private const float RideAliveSec = 30f;
        /// <summary>
        /// Once the watcher's own unscaled timer passes this, the session counts as alive whatever
        /// the stage.
        /// </summary>
        private const float HardAliveSec = 180f;
        /// <summary>czy ladder tylko na Adreno</summary>
        private const bool AdrenoOnly = false;

        /// <summary>
        /// Holds the last reported stage, written right away so that it survives a killed process
        /// and becomes DiedStage on the next boot.
        /// </summary>
        private const string KeyStage = "bramevel.gfx.stage";
        public static string Stage { get; private set; } = "";
        public static string DiedStage { get; private set; } = "";
        public static string PrevKind { get; private set; } = "";
        /// <summary>
        /// Time of the last stage change; AliveByStage measures the stage countdown from here.
        /// </summary>
        private static float stageSince;
        /// <summary>
        /// Guards Boot so the level can't be raised twice in one process.
        /// </summary>
        private static bool booted;

        public static int Level { get; private set; }
        public static int Crashes { get; private set; }
        /// <summary>
        /// Each flag is on at its threshold and at every level above it, so higher levels add to
        /// lower ones.
        /// </summary>
        public static bool Active => Level > 0;
        public static bool SkinnedShadowsOff => Level >= 2;
        public static bool ShadowsOff => Level >= 3;
        /// <summary>
        /// The next three describe the previous process and are set only when Boot finds the
        /// pending flag; the exit codes stay 0 if the Android query fails.
        /// </summary>
        public static bool PrevDied { get; private set; }
        public static int PrevExitReason { get; private set; }
        public static int PrevExitStatus { get; private set; }

        /// <summary>Android na OpenGL ES 3 bez compute shaderow.</summary>
        public static bool Gles30 =>
            Application.platform == RuntimePlatform.Android &&
            SystemInfo.graphicsDeviceType == GraphicsDeviceType.OpenGLES3 &&
            !SystemInfo.supportsComputeShaders;

        /// <summary>
        /// Builds a short label, for example Level 3 gives "gfx L3 (batcher OFF + kolarz bez cienia
        /// + cienie OFF)"; at level 0 only "gfx L0" plus the ES3.0 mark if present.
        /// </summary>
        public static string Info => "gfx L" + Level +
            (Level > 0 ? " (batcher OFF" + (SkinnedShadowsOff ? " + kolarz bez cienia" : "") + (ShadowsOff ? " + cienie OFF" : "") + (Level >= LevelGles30 ? " + ES3.0" : "") + ")" : "") +
            (Gles30 ? " · ES3.0" : "");

        /// <summary>
        /// Runs before the first scene loads, so Apply here can reach only the pipeline assets;
        /// scene objects are handled later by the watcher.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot() {
            if (booted) return;
            booted = true;
            // Off Android, Level stays 0 and no watcher is created, so Apply does nothing.
            if (Application.platform != RuntimePlatform.Android) return;

            // A missing key falls back to DefaultLevel, so a first run on OpenGL ES 3 starts at 1.
            int lvl = Mathf.Clamp(PlayerPrefs.GetInt(KeyLevel, DefaultLevel()), 0, MaxLevel);
            // The server floor can only raise the level, never lower it.
            lvl = Mathf.Max(lvl, Mathf.Clamp(PlayerPrefs.GetInt(KeyRemoteMin, 0), 0, MaxLevel));
            bool died = PlayerPrefs.GetInt(KeyPending, 0) == 1;
            PrevDied = died;
            bool crash = false;
            if (died) {
                DiedStage = PlayerPrefs.GetString(KeyStage, "");
                PrevKind = ClassifyPrevExit();
                // tylko crash/unknown = winowajca GPU; reszta to zwykle zabicie
                crash = (PrevKind == "crash" || PrevKind == "unknown");
            }
            // Example: stored level 1, pending left at 1, exit reason 5 gives "crash", so the
            // crash count goes up by one and the level becomes 2.
            if (crash) {
                Crashes = PlayerPrefs.GetInt(KeyCrashes, 0) + 1;
                PlayerPrefs.SetInt(KeyCrashes, Crashes);
                if (lvl < MaxLevel) lvl++;
            } else {
                Crashes = PlayerPrefs.GetInt(KeyCrashes, 0);
            }
            Level = lvl;
            PlayerPrefs.SetInt(KeyLevel, lvl);
            // Pending is set and saved before any rendering, so a death in this session leaves it
            // at 1 for the next boot to find.
            PlayerPrefs.SetInt(KeyPending, 1);
            // domyslnie 'bramka'
            PlayerPrefs.SetString(KeyStage, "bramka");
            PlayerPrefs.Save();
            Stage = "bramka";
            stageSince = Time.realtimeSinceStartup;

            Apply(deep: true);
            // Lives across scene loads so the watcher keeps timing and reapplying for the whole
            // process.
            var go = new GameObject("GarvoRiaGfxSafe");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<GarvoRiaGfxSafeWatch>();
            Debug.Log("[gfx] " + Info + " · GPU " + SystemInfo.graphicsDeviceName + " · " +
                      SystemInfo.graphicsDeviceVersion + " · " + SystemInfo.graphicsDeviceType +
                      " · shaderLevel " + SystemInfo.graphicsShaderLevel +
                      " · compute " + (SystemInfo.supportsComputeShaders ? "TAK" : "NIE") +
                      " · gles30 pref " + PlayerPrefs.GetInt(KeyGles30, -1) +
                      " · padniec: " + Crashes +
                      (died ? " · POPRZEDNIA SESJA UMARLA (etap: " + (DiedStage == "" ? "?" : DiedStage) + ", " + PrevKind + " reason " + PrevExitReason + "/" + PrevExitStatus + ")" +
                           (crash ? " -> poziom w gore" : " -> zabicie, poziom bez zmian") : ""));
        }

        /// <summary>ApplicationExitInfo.getReason/getStatus poprzedniego procesu (API 30+).
        /// reason 2 (SIGNALED): status to numer sygnalu; 9 (SIGKILL) / 15 (SIGTERM) = zabicie,
        /// inny sygnal = crash, 0 = unknown.</summary>
        static string ClassifyPrevExit() {
            // Any Java-side failure, such as an Android version without this API, returns
            // "unknown", which Boot treats as a crash.
            try {
                using (var player = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
                using (var act = player.GetStatic<AndroidJavaObject>("currentActivity"))
                using (var am = act.Call<AndroidJavaObject>("getSystemService", "activity")) {
                    // Asks for the most recent exit record of this package; pid 0 means any
                    // process, and maxNum 1 limits the result to one entry.
                    var list = am.Call<AndroidJavaObject>("getHistoricalProcessExitReasons",
                        Application.identifier, 0, 1);
                    // No record at all also counts as "unknown".
                    if (list == null || list.Call<int>("size") <= 0) return "unknown";
                    using (var info = list.Call<AndroidJavaObject>("get", 0)) {
                        PrevExitReason = info.Call<int>("getReason");
                        PrevExitStatus = info.Call<int>("getStatus");
                    }
                }
            } catch (System.Exception e) {
                Debug.Log("[gfx] ExitInfo niedostepne (" + e.Message + ") — kazda smierc = crash");
                return "unknown";
            }
            switch (PrevExitReason) {
                case 4: case 5: case 6: return "crash";
                // Example: status 11 gives "crash", status 9 gives "kill", and status 0 gives
                // "unknown".
                case 2: return (PrevExitStatus == 9 || PrevExitStatus == 15) ? "kill" : PrevExitStatus != 0 ? "crash" : "unknown";
                // Low-memory, user and kill reasons return labels that Boot does not count as
                // crashes.
                case 3: return "lowmem";
                case 10: case 11: case 13: return "user"; // USER_REQUESTED, USER_STOPPED, OTHER
                case 1: case 12: case 14: case 15: case 16: return "kill"; // EXIT_SELF, DEPENDENCY_DIED, FREEZER, PACKAGE_STATE_CHANGE, PACKAGE_UPDATED
                default: return "unknown";
            }
        }

        /// <summary>Na OpenGL ES 3 startujemy od poziomu 1, gdzie indziej od 0.</summary>
        static int DefaultLevel() {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.OpenGLES3) return LevelBatcherOff;
            return 0;
        }

        /// <summary>
        /// Only ever switches things off: level 0 returns at once, so nothing is switched back on
        /// here, and anything another script turns back on is turned off again on the next pass.
        /// </summary>
        public static void Apply(bool deep = true) {
            if (Level <= 0) return;
            // The shallow part touches only the distinct URP assets and the global batching
            // switch, which is cheap enough for the watcher's two-second timer.
            foreach (var rp in RpAssets()) {
                if (rp == null) continue;
                rp.useSRPBatcher = false;
                if (ShadowsOff) rp.shadowDistance = 0f;
            }
            GraphicsSettings.useScriptableRenderPipelineBatching = false;
            if (!deep) return;
            if (ShadowsOff) {
                // The deep part scans every Light and SkinnedMeshRenderer in loaded scenes,
                // inactive ones included, and writes only those that still cast shadows.
                foreach (var l in Object.FindObjectsByType<Light>(FindObjectsInactive.Include, FindObjectsSortMode.None)) {
                    if (l == null) continue;
                    if (l.shadows != LightShadows.None) l.shadows = LightShadows.None;
                }
            }
            if (SkinnedShadowsOff) {
                foreach (var r in Object.FindObjectsByType<SkinnedMeshRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None)) {
                    if (r == null) continue;
                    if (r.shadowCastingMode != ShadowCastingMode.Off) r.shadowCastingMode = ShadowCastingMode.Off;
                }
            }
        }

        /// <summary>
        /// Collects the current, default and per-quality URP assets without duplicates, so every
        /// quality level a player might switch to is also changed.
        /// </summary>
        static List<UniversalRenderPipelineAsset> RpAssets() {
            var res = new List<UniversalRenderPipelineAsset>(4);
            AddRp(res, GraphicsSettings.currentRenderPipeline);
            AddRp(res, GraphicsSettings.defaultRenderPipeline);
            try {
                var names = QualitySettings.names;
                for (int i = 0; i < (names != null ? names.Length : 0); i++) AddRp(res, QualitySettings.GetRenderPipelineAssetAt(i));
            } catch (System.Exception) {}
            return res;
        }

        static void AddRp(List<UniversalRenderPipelineAsset> res, RenderPipelineAsset a) {
            var u = a as UniversalRenderPipelineAsset;
            if (u != null && !res.Contains(u)) res.Add(u);
        }

        /// <summary>zglasza biezacy etap gry (np. bramka/menu/jazda)</summary>
        public static void SetStage(string s) {
            // Reporting the same stage again does not restart its countdown.
            if (string.IsNullOrEmpty(s) || s == Stage) return;
            Stage = s;
            stageSince = Time.realtimeSinceStartup;
            Debug.Log("[etap] " + s);
            // The stage and its timer change on every platform, but only Android saves it, since
            // only Boot on Android reads it back.
            if (Application.platform != RuntimePlatform.Android) return;
            // zapis natychmiast: ubity proces moze nie zdazyc zapisac przy wyjsciu
            PlayerPrefs.SetString(KeyStage, s);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Example: stage "menu" set at 5 s, so at 25 s since is 20 and the session counts as
        /// alive; other stages wait for HardAliveSec.
        /// </summary>
        public static bool AliveByStage(float sinceProcessStart) {
            if (sinceProcessStart >= HardAliveSec) return true;
            float since = Time.realtimeSinceStartup - stageSince;
            if (Stage == "menu" && since >= MenuAliveSec) return true;
            if (Stage == "jazda" && since >= RideAliveSec) return true;
            return false;
        }

        public static void MarkAlive() {
            // Skips the write when already cleared, because this is also called on every pause and
            // on quit.
            if (PlayerPrefs.GetInt(KeyPending, 0) == 0) return;
            PlayerPrefs.SetInt(KeyPending, 0);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Boot reads the floor only at startup, so a new value takes effect on the next launch.
        /// </summary>
        public static void SetRemoteMin(int v) {
            if (Application.platform != RuntimePlatform.Android) return;
            v = Mathf.Clamp(v, 0, MaxLevel);
            if (PlayerPrefs.GetInt(KeyRemoteMin, 0) == v) return;
            PlayerPrefs.SetInt(KeyRemoteMin, v);
            PlayerPrefs.Save();
            Debug.Log("[gfx] serwer wymusza minimalny poziom L" + v + " (od nastepnego startu)");
        }

        /// <summary>panel: -1 auto, 1 wymus ES 3.0, 0 nigdy</summary>
        public static void SetGles30(int v) {
            if (Application.platform != RuntimePlatform.Android) return;
            v = Mathf.Clamp(v, -1, 1);
            if (PlayerPrefs.GetInt(KeyGles30, -1) == v) return;
            PlayerPrefs.SetInt(KeyGles30, v);
            PlayerPrefs.Save();
            Debug.Log("[gfx] serwer: ES 3.0 = " + (v == 1 ? "ZAWSZE" : v == 0 ? "NIGDY" : "auto (Qualcomm)") + " (od nastepnego startu)");
        }

        /// <summary>
        /// Deleting the level key sends the next boot back to DefaultLevel; the in-memory Level and
        /// the pending flag are left as they are.
        /// </summary>
        public static void Reset() {
            PlayerPrefs.DeleteKey(KeyLevel);
            PlayerPrefs.SetInt(KeyCrashes, 0);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Dokleja poziom gfx do napisu wersji (TMP "Ver").
        /// </summary>
        public static bool StampLabels() {
            // Returns true when nothing needs a label, which lets the watcher stop retrying.
            if (Level <= 0 && !Gles30) return true;
            bool any = false;
            foreach (var t in Object.FindObjectsByType<TMPro.TMP_Text>(FindObjectsInactive.Include, FindObjectsSortMode.None)) {
                // Only objects named "Ver" are stamped, and text that already holds "gfx" is
                // skipped, so the suffix is never added twice.
                if (t == null || t.name != "Ver" || t.text == null || t.text.Contains("gfx")) continue;
                t.text += "  ·  gfx L" + Level + (Gles30 ? " ES3.0" : "");
                any = true;
            }
            // False means no label was found yet, so the watcher tries again on its next
            // two-second pass.
            return any;
        }
    }

    /// <summary>
    /// Pilnuje, kiedy sesje uznac za zywa, i cyklicznie naklada ustawienia gfx.
    /// </summary>
    public class GarvoRiaGfxSafeWatch : MonoBehaviour {
        /// <summary>
        /// t is the unscaled time since this watcher was created; the other two timers drive the
        /// shallow and deep passes.
        /// </summary>
        float t;
        float lightT;
        float deepT;
        bool cleared;
        bool labeled;

        void Update() {
            t += Time.unscaledDeltaTime;
            // cleared makes MarkAlive run from here only once per process.
            if (!cleared && GarvoRiaGfxSafe.AliveByStage(t)) { cleared = true; GarvoRiaGfxSafe.MarkAlive(); }
            lightT += Time.unscaledDeltaTime;
            if (lightT >= 2f) {
                lightT = 0f;
                GarvoRiaGfxSafe.Apply(deep: false);
                // Because of &&, GarvoRiaLowRam.StampLabels runs only after this class has stamped
                // or had nothing to stamp.
                if (!labeled) labeled = GarvoRiaGfxSafe.StampLabels() && GarvoRiaLowRam.StampLabels();
            }
            // gracze laduja sie pozno -> co sekunde ponownie wylaczamy cienie kolarzy
            deepT += Time.unscaledDeltaTime;
            // Deep passes run only while skinned shadows must stay off, catching players that load
            // after the scene starts.
            if (deepT >= 1f && GarvoRiaGfxSafe.SkinnedShadowsOff) { deepT = 0f; GarvoRiaGfxSafe.Apply(deep: true); }
        }
        /// <summary>
        /// A pause or quit clears the pending flag, so a process ended by the system while in the
        /// background is not counted as a crash.
        /// </summary>
        void OnApplicationPause(bool pause) { if (pause) GarvoRiaGfxSafe.MarkAlive(); }
        void OnApplicationQuit() { GarvoRiaGfxSafe.MarkAlive(); }
    }
}
