using System.Reflection;
using GarvoRia;
using UnityEngine;
using Xunit;

namespace GarvoRia.Tests
{
    // SmokeRunner's automation modes as their flags set them (SmokeRunner.Boot), run in the Player's scene to their verdict: exit code and files.
    public class JobsAutomationTests
    {
        static string Uruchom(Action<SmokeRunner> tryb, float sekund, Action przed = null)
        {
            Gra.Start();
            przed?.Invoke();
            tryb(new GameObject("GarvoRiaSmoke").AddComponent<SmokeRunner>());
            Assert.True(Gra.Until(() => PlayerHost.QuitRequested, sekund), "the routine did not end");
            return Application.persistentDataPath;
        }

        // A new game signed in, the stand-in trainer paired on the sensors page: the free ride starts.
        static void Trenazer()
        {
            JobsSensorsRoutesTests.Wejdz();
            JobsSensorsRoutesTests.Paruj("GARVORIA TRAINER (STAND-IN) · FTMS");
        }

        // -garvoria-dev, as GarvoRiaDev reads it once per process (set after Gra.Start, which puts the statics back for the next test).
        static void Dev(bool on)
        {
            var t = typeof(GarvoRiaDev);
            t.GetField("resolved", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
            t.GetField("isDev", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, on);
        }

        // Route packages on disk, as the route panel's POBIERZ leaves them.
        static void Paczki(params string[] ids)
        {
            Directory.CreateDirectory(WorldBundleManager.MapsDir);
            foreach (var id in ids)
                File.Copy(Path.Combine(Gra.PanelData, "downloads/maps2/win64/world_" + id + ".bundle"), WorldBundleManager.BundlePath(id));
        }

        // -garvoria-showroutes: the route panel, its cycles and a cycle's routes, two screenshots.
        [Fact]
        public void ShowRoutesShootsTheRoutePanel()
        {
            var dir = Uruchom(s => s.shotMode = true, 30f);
            Assert.Equal(0, PlayerHost.ExitCode);
            Assert.True(File.Exists(Path.Combine(dir, "shot-cykle.png")) && File.Exists(Path.Combine(dir, "shot-szczegoly.png")));
        }

        // -garvoria-devtest 0 [-garvoria-dev]: the dev drive's checkbox under the gear box, throttle 60 drives, 0 stops; without dev mode there is no dev drive.
        [Theory]
        [InlineData(true, 0)]
        [InlineData(false, 1)]
        public void DevTestDrivesAndStopsOnlyInDevMode(bool dev, int kod)
        {
            var dir = Uruchom(s => s.devTest = true, 45f, () => { Trenazer(); Dev(dev); });
            Assert.Equal(kod, PlayerHost.ExitCode);
            Assert.Equal(dev, Directory.GetFiles(dir, "devtest-0-*.png").Length > 0);
        }

        // -garvoria-kilkatest -garvoria-dev: a series of the two routes on disk; the first part ends at its end and the ride switches to part 2,
        // both results come and the report counts 2 TRASY: one ride, both parts' time and samples. With one route on disk there is no series to test.
        [Theory]
        [InlineData(2, 0)]
        [InlineData(1, 1)]
        public void KilkaTestSwitchesToTheSecondRoute(int naDysku, int kod)
        {
            var wyniki = new List<BridgeMsg>();
            var dir = Uruchom(s => s.kilkaTest = true, 90f, () => { Dev(true); Paczki(new[] { "petla_parkowa", "nawrot_dolina" }.Take(naDysku).ToArray()); UnityEngine.Object.FindFirstObjectByType<BridgeClient>().OnResult += wyniki.Add; });
            Assert.Equal(kod, PlayerHost.ExitCode);
            Assert.Equal(naDysku == 2, File.Exists(Path.Combine(dir, "kilkatest-trasa2.png")));
            if (naDysku < 2) return;
            Assert.Equal("nawrot_dolina", UnityEngine.Object.FindFirstObjectByType<RouteManager>().SelectedId);
            // The minimap draws the second route's shape.
            var trasa = UnityEngine.Object.FindFirstObjectByType<RouteCatalog>().entries.First(e => e.routeId == "nawrot_dolina");
            Assert.Equal(trasa.HasMinimap ? trasa.minimapShape : trasa.shapeOnMap, UnityEngine.Object.FindFirstObjectByType<MinimapHud>(FindObjectsInactive.Include).routeLine.points);
            Assert.Equal(wyniki.Sum(w => w.timeSec), RideReport.Current.NowyWynik.timeSec);
            Assert.InRange(RideReport.Current.NowyProbki.Count, wyniki.Sum(w => w.timeSec) - 3, wyniki.Sum(w => w.timeSec));
        }

        // The same with -garvoria-pelna, in the Player's own process (the flags on its command line): the series rides as one full
        // route, and the free-ride panel's counter (DYSTANS, CZAS CAŁKOWITY) carries the parts before over to the next one.
        [Fact]
        public async Task KilkaTestPelnaCarriesTheCounterOver()
        {
            Gra.Start();   // the Panel
            var dane = Directory.CreateTempSubdirectory("garvoria-pelna-").FullName;
            var mapy = Directory.CreateDirectory(Path.Combine(dane, "maps", WorldBundleManager.PlatformTag)).FullName;
            foreach (var id in new[] { "petla_parkowa", "nawrot_dolina" })
                File.Copy(Path.Combine(Gra.PanelData, "downloads/maps2/win64/world_" + id + ".bundle"), Path.Combine(mapy, "world_" + id + ".bundle"));
            var start = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "Player.dll"), "-garvoria-kilkatest", "-garvoria-kilkaroutes", "petla_parkowa,nawrot_dolina", "-garvoria-pelna", "-garvoria-dev" })
                start.ArgumentList.Add(a);
            start.Environment["WEB_HOST_REDIRECT"] = "http://127.0.0.1:" + Gra.Port;
            start.Environment["PLAYER_DATA"] = dane;
            using var gra = System.Diagnostics.Process.Start(start);
            _ = gra.StandardOutput.ReadToEndAsync();
            var err = gra.StandardError.ReadToEndAsync();
            bool koniec = gra.WaitForExit(120000);
            if (!koniec) gra.Kill(true);
            string log = await err;
            Assert.True(koniec, log);
            Assert.Matches(@"PEŁNA TRASA panel po przejściu 1: DYSTANS \d+\.\d\d km, CZAS CAŁKOWITY \d+ s, .* → OK", log);
            Assert.Equal(0, gra.ExitCode);
        }

        // -garvoria-corner ROUTE KM0 KM1 THROTTLE (defaults: sierakow 12.3-12.62): the rider driven through the stretch, the frame table in the CSV.
        [Fact]
        public void CornerWritesTheStretchTable()
        {
            var dir = Uruchom(s => { s.cornerMode = true; s.cornerThrottle = 80; }, 30f);
            Assert.Equal(0, PlayerHost.ExitCode);
            var csv = File.ReadAllLines(Path.Combine(dir, "corner-sierakow-12.30-12.62.csv"));
            Assert.True(csv.Length > 2, string.Join("\n", csv));
        }

        // -garvoria-svshots ROUTE FILE: a shot per point of the file (bad lines skipped); no file, no shots and exit 1.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SvShotsShootEachPointOfTheFile(bool plik)
        {
            string punkty = Path.Combine(Path.GetTempPath(), "tryby-sv-" + Guid.NewGuid().ToString("N") + ".txt");
            if (plik) File.WriteAllText(punkty, "Start,0.05,2,0,5,60\n# komentarz\nzla,linia\nSzczyt,0.4,3,90,0,70\n");
            var dir = Uruchom(s => { s.svShotsMode = true; s.svRouteId = "petla_parkowa"; s.svFile = punkty; }, 30f, Trenazer);
            Assert.Equal(plik ? 0 : 1, PlayerHost.ExitCode);
            Assert.Equal(plik ? new[] { "sv-petla_parkowa-Start.png", "sv-petla_parkowa-Szczyt.png" } : new string[0],
                Directory.GetFiles(dir, "sv-*.png").Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray());
        }
    }
}
