using GarvoRia.Core;
using UnityEngine;
using Xunit;

namespace GarvoRia.Tests
{
    // C1-C3, D1, E1-E2: sensors, discipline, routes and map packages, from the Player's input lines.
    public class JobsSensorsRoutesTests
    {
        static string Config => Path.Combine(Gra.PanelData, "web/rides.example/wp-json/league/v1/ride/config.json");

        // Start, sign in with the demo account, pick the discipline: the game opens CZUJNIKI.
        static BridgeClient Wejdz(string dyscyplina = "JADĘ")
        {
            Gra.Start();
            Assert.True(Gra.Shows("BtnEnter"), Gra.Do("screen"));
            Gra.Do("type EmailInput jan");
            Gra.Do("type PassInput rower123");
            Gra.Do("tap BtnEnter");
            Assert.True(Gra.Shows(dyscyplina), Gra.Do("screen"));
            Gra.Do("tap " + dyscyplina);
            Assert.True(Gra.Shows("Kafel_Trainer"), Gra.Do("screen"));
            return UnityEngine.Object.FindFirstObjectByType<BridgeClient>();
        }

        static void TrasyJazdy()
        {
            Wejdz();
            Gra.Do("tap GOTOWE");
            Gra.Do("tap Menu2/Rama/BlokLewy/Jedz");
            Assert.True(Gra.Shows("ZakTrasa"), Gra.Do("screen"));
            Gra.Do("tap ZakTrasa");
            Assert.True(Gra.Shows("3 z 3 tras"), Gra.Do("screen"));
        }

        [Fact]
        public void C1_PairTheTrainerFromItsTile()
        {
            var bridge = Wejdz();
            Gra.Do("tap Kafel_Trainer");
            Assert.True(Gra.Shows("GARVORIA TRAINER (STAND-IN)"), Gra.Do("screen"));
            Gra.Do("tap GARVORIA TRAINER (STAND-IN)");
            Assert.True(Gra.Until(() => bridge.TrainerKind == "FTMS"));
            Assert.True(Gra.Shows("GARVORIA TRAINER (STAND-IN) · FTMS"), Gra.Do("screen"));
        }

        // The simulator switch shows and works only for an account in sim_users; otherwise the game turns a SIM trainer off.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void C2_SimulatorOnlyWhereTheConfigAllowsIt(bool allowed)
        {
            Gra.Start();  // the Panel's data
            string cfg = File.ReadAllText(Config);
            File.WriteAllText(Config, cfg.Replace("\"sim_users\": []", allowed ? "\"sim_users\": [101]" : "\"sim_users\": []"));
            // A new start of the game fetches the config again (its 60 s throttle is a static of the earlier run here).
            typeof(RideConfig).GetField("lastFetch", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, -999f);
            try
            {
                var bridge = Wejdz();
                if (allowed)
                {
                    Assert.True(Gra.Shows("TRYB SYMULATORA"), Gra.Do("screen"));
                    Gra.Do("tap Symulator/Przel");
                    Assert.True(Gra.Shows("SYMULATOR · SIM"), Gra.Do("screen"));
                }
                else
                {
                    Assert.True(Gra.Until(() => !RideConfig.SimForMe, 5f));
                    bridge.SendSimMode(true);
                    Gra.Until(() => false, 3f);
                    Assert.NotEqual("SIM", bridge.TrainerKind);
                    Assert.DoesNotContain("TRYB SYMULATORA", Gra.Do("screen"));
                }
                bridge.SendSimMode(false);
                Gra.Until(() => bridge.TrainerKind != "SIM", 5f);
            }
            finally { File.WriteAllText(Config, cfg); }
        }

        [Theory]
        [InlineData("JADĘ", false, "TRENAŻER")]
        [InlineData("BIEGNĘ", true, "BIEŻNIA")]
        public void D1_DisciplineSwitchesTheSensorsPage(string karta, bool bieg, string kafel)
        {
            Wejdz(karta);
            Assert.Equal(bieg, DyscyplinaGry.Bieganie);
            Assert.True(Gra.Shows("Kafel_Trainer/Tresc/Tytul | text | " + kafel), Gra.Do("screen"));
        }

        [Theory]
        [InlineData("type Szukaj dolin", "1 z 3 tras", "Trasa_nawrot_dolina")]
        [InlineData("tap Chip_kolarska", "1 z 3 tras", "Trasa_przelecz")]
        [InlineData("tap Chip_triathlon", "2 z 3 tras", "Trasa_petla_parkowa")]
        public void E1_RouteListFiltersSearchAndPick(string krok, string licznik, string trasa)
        {
            TrasyJazdy();
            Gra.Do(krok);
            Assert.True(Gra.Shows(licznik), Gra.Do("screen"));
            Gra.Do("tap " + trasa);
            string nazwa = UnityEngine.Object.FindFirstObjectByType<RouteCatalog>().entries.First(e => "Trasa_" + e.routeId == trasa).name.ToUpperInvariant();
            Assert.True(Gra.Shows("Prawa/Nazwa | text | " + nazwa), Gra.Do("screen"));
        }

        // A package whose bytes don't match the index's sha256 is not kept.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void E2_DownloadTheRoutePackage(bool zepsuta)
        {
            string paczka = Path.Combine(Gra.PanelData, "downloads/maps2/win64/world_nawrot_dolina.bundle");
            var bajty = File.ReadAllBytes(paczka);
            if (zepsuta) File.WriteAllBytes(paczka, bajty.Select(b => (byte)(b ^ 1)).ToArray());
            try
            {
                TrasyJazdy();
                Gra.Do("tap Trasa_nawrot_dolina");
                Gra.Do("tap Prawa/Pobierz");
                string plik = Path.Combine(WorldBundleManager.MapsDir, "world_nawrot_dolina.bundle");
                Assert.Equal(!zepsuta, Gra.Until(() => File.Exists(plik), zepsuta ? 4f : 15f));
            }
            finally { File.WriteAllBytes(paczka, bajty); }
        }
    }
}
