using GarvoRia;
using UnityEngine;
using Xunit;

namespace GarvoRia.Tests
{
    // SmokeRunner's modes as their flags set them (SmokeRunner.Boot), run in the Player's scene to their verdict: exit code and file.
    public class JobsSmokeTests
    {
        static string Uruchom(Action<SmokeRunner> tryb, Action przed = null, Func<bool> koniec = null)
        {
            Gra.Start();
            przed?.Invoke();
            tryb(new GameObject("GarvoRiaSmoke").AddComponent<SmokeRunner>());
            Assert.True(Gra.Until(koniec ?? (() => PlayerHost.QuitRequested), 20f), "the routine did not end");
            return Application.persistentDataPath;
        }

        // -garvoria-ftptest: warning, refusal, cool-down, ftpmark and the result card; without the card the routine fails.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FtpTestEndsOnTheResultCard(bool karta)
        {
            var dir = Uruchom(s => s.ftpE2eTest = true, () => { if (!karta) UnityEngine.Object.FindFirstObjectByType<FtpResultPanel>(FindObjectsInactive.Include).panel = null; });
            Assert.Equal(karta ? 0 : 1, PlayerHost.ExitCode);
            Assert.True(File.Exists(Path.Combine(dir, "ftptest-wynik.png")));
        }

        // -garvoria-fps ROUTE KM: 17 measured frames per distance into the CSV (the Player, in batch mode, quits after it).
        [Fact]
        public void FpsWritesTheFrameTable()
        {
            Uruchom(s => { s.fpsMode = true; s.fpsRouteId = "petla_parkowa"; s.fpsKm.Add(1f); s.fpsKm.Add(2f); }, null, () => File.Exists(Path.Combine(Application.persistentDataPath, "fps-katalog.csv")));
            Assert.Equal(34, File.ReadAllLines(Path.Combine(Application.persistentDataPath, "fps-katalog.csv")).Length);
        }

        // -garvoria-smoke: every route of the route data loads, and each has a map behind the minimap (a blank placeholder where art is missing).
        [Fact]
        public void SmokeLoadsEveryRouteWithItsMap()
        {
            Uruchom(s => { });
            Assert.Equal(0, PlayerHost.ExitCode);
        }

        // -garvoria-shotui N: the screen N drawn and saved.
        [Theory]
        [InlineData(3, "ui-3-menu.png")]
        public void ShotUiSavesTheScreen(int n, string plik)
        {
            var dir = Uruchom(s => s.uiShot = n);
            Assert.Equal(0, PlayerHost.ExitCode);
            Assert.True(File.Exists(Path.Combine(dir, plik)));
        }
    }
}
