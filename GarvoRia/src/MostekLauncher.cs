using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace GarvoRia
{
    /// <summary>
    /// Auto-start panelu czujników z buildu: szuka zainstalowanego panelu (obok gry, w typowych
    /// miejscach instalacji, na macOS także .app) i uruchamia go w tle; w ostateczności startuje
    /// repo deweloperskie przez 'npm start'. Przy wyjściu zamyka panel, jeśli to my go uruchomiliśmy.
    /// </summary>
    public class MostekLauncher : MonoBehaviour
    {
        /// <summary>
        /// Flaga linii poleceń: najpierw próbuj uruchomić panel z repo deweloperskiego.
        /// </summary>
        public const string DevPanelFlag = "-garvoria-devpanel";
        /// <summary>Gdy true, panel nie jest zamykany przy wyjściu z gry.</summary>
        public static bool KeepPanelAlive;

        [Tooltip("W edytorze panel odpalasz ręcznie (npm start / world-dev) — launcher śpi")]
        public bool spawnInEditor;

        [Tooltip("Ile sekund czekać na działający panel, zanim wystartujemy własny")]
        public float waitBeforeSpawn = 4f;

        public BridgeClient bridge;
        private bool spawnedByUs;
        private bool spawnAttempted;

        void Start()
        {
            if (Application.isEditor && !spawnInEditor) return; // w edytorze panel odpalasz sam
            if (BramevelPlatforma.Mobilna) return; // mobilnie brak panelu sprzętu
            if (BridgeClient.FilmMode) return; // -filmmode: panel sprzętu niepotrzebny
            StartCoroutine(Watch());
        }

        System.Collections.IEnumerator Watch()
        {
            // The wait gives an already running panel time to connect before SpawnNow checks
            // bridge.Connected.
            yield return new WaitForSeconds(waitBeforeSpawn);
            SpawnNow();
        }

        /// <summary>
        /// Startuje panel od razu, bez czekania na Watch — tylko raz i tylko gdy mostek nie jest połączony.
        /// </summary>
        public void SpawnNow()
        {
            // spawnAttempted is set before trying, so a failed spawn is never retried, whether it
            // came from Watch or a direct call.
            if (spawnAttempted) return;
            if (BridgeClient.FilmMode) return;
            if (Application.isEditor && !spawnInEditor) return;
            if (BramevelPlatforma.Mobilna) return;
            if (bridge != null && bridge.Connected) return;
            spawnAttempted = true;
            TrySpawn();
        }

        void TrySpawn()
        {
            // With the dev flag the repo gets priority; if it is missing, the installed candidates
            // are tried next.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), DevPanelFlag) >= 0
                && SpawnRepo()) return;
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var candidates = new System.Collections.Generic.List<string>();
            if (Application.platform == RuntimePlatform.OSXPlayer)
            {
                try
                {
                    // In a macOS player dataPath ends in Contents, so two levels up is the folder
                    // that holds the game .app.
                    var parent = System.IO.Directory.GetParent(Application.dataPath)?.Parent;
                    if (parent != null)
                        candidates.Add(Path.Combine(parent.FullName, "GarvoRia Panel.app/Contents/MacOS/GarvoRia Panel"));
                }
                catch (Exception) {}
                candidates.Add("/Applications/GarvoRia Panel.app/Contents/MacOS/GarvoRia Panel");
                candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Applications", "GarvoRia Panel.app/Contents/MacOS/GarvoRia Panel"));
            }
            try
            {
                var parent = System.IO.Directory.GetParent(Application.dataPath);
                var gameRoot = parent?.Parent;
                if (gameRoot != null)
                    candidates.Add(Path.Combine(gameRoot.FullName, "GarvoRia.exe")); // panel obok folderu gry
            }
            catch (Exception) {}
            candidates.Add(Path.Combine(localAppData, "Programs", "GarvoRia", "GarvoRia.exe"));   // standardowa instalacja
            candidates.Add("C:\\Program Files\\GarvoRia\\GarvoRia.exe");

            // The candidates are tried in order; the first existing file that starts wins, and a
            // start failure moves on to the next.
            foreach (var c in candidates)
            {
                if (!File.Exists(c)) continue;
                try
                {
                    // --hidden: panel startuje ukryty
                    Process.Start(new ProcessStartInfo(c, "--hidden") { UseShellExecute = false });
                    // Only panels started here are shut down on exit.
                    spawnedByUs = true;
                    Debug.Log("[GarvoRia] panel czujników wystartowany w tle: " + c);
                    return;
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"[GarvoRia] start panelu nieudany ({c}): {e.Message}");
                }
            }

            if (SpawnRepo()) return; // repo — ostatnia deska ratunku
            Debug.LogWarning("[GarvoRia] panelu czujników nie znaleziono — zainstaluj GarvoRia-Setup z panel-pobierz.example/pobierz");
        }

        /// <summary>
        /// Uruchamia panel z repo deweloperskiego ('npm start -- --hidden') w tle.
        /// </summary>
        private bool SpawnRepo()
        {
            string repo = RepoPanelu();
            if (repo == null) return false;
            try
            {
                Process.Start(new ProcessStartInfo("cmd.exe", "/c npm start -- --hidden")
                {
                    WorkingDirectory = repo, UseShellExecute = false, CreateNoWindow = true
                });
                spawnedByUs = true;
                Debug.Log($"[GarvoRia] panel czujników (dev, repo {repo}) wystartowany w tle");
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[GarvoRia] dev start nieudany: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Repo panelu: preferuje kopię, której wersja w package.json zgadza się z wersją gry;
        /// gdy żadna nie pasuje, zwraca repo główne.
        /// </summary>
        private static string RepoPanelu()
        {
            const string uzytkownik = "C:\\Users\\ixdelio";
            // Without package.json in the main repo, the repo path is skipped completely.
            if (!File.Exists(Path.Combine(uzytkownik + "\\bramevel-rower", "package.json"))) return null;
            if (WersjaRepo(uzytkownik + "\\bramevel-rower") == Application.version)
                return uzytkownik + "\\bramevel-rower";
            try
            {
                string parent = Path.GetDirectoryName(uzytkownik + "\\bramevel-rower");
                // Sibling folders named bramevel-rower* are searched for one whose package.json
                // version matches Application.version.
                foreach (string d in Directory.GetDirectories(parent, "bramevel-rower*"))
                {
                    if (string.Equals(d, uzytkownik + "\\bramevel-rower", StringComparison.OrdinalIgnoreCase)) continue;
                    if (WersjaRepo(d) == Application.version) return d;
                }
            }
            catch (Exception) { }
            return uzytkownik + "\\bramevel-rower"; // brak zgodnej wersji — repo główne
        }

        private static string WersjaRepo(string dir)
        {
            try
            {
                var m = System.Text.RegularExpressions.Regex.Match(
                    File.ReadAllText(Path.Combine(dir, "package.json")), "\"version\"\\s*:\\s*\"([^\"]+)\"");
                // An empty string on a missing file or field never equals a real version, so that
                // folder just isn't chosen.
                return m.Success ? m.Groups[1].Value : "";
            }
            catch (Exception) { return ""; }
        }

        void OnApplicationQuit() => ShutdownPanelIfSpawned();

        /// <summary>
        /// Zamyka panel przez mostek, jeśli to my go uruchomiliśmy (chyba że KeepPanelAlive).
        /// </summary>
        public void ShutdownPanelIfSpawned()
        {
            if (KeepPanelAlive) return;
            // Shutdown goes through the bridge, so it is sent only while connected; with no
            // connection the started process is left running.
            if (spawnedByUs && bridge != null && bridge.Connected)
                bridge.SendShutdown();
        }
    }
}
