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
        internal static BridgeClient Wejdz(string dyscyplina = "JADĘ")
        {
            Gra.Start();
            Assert.True(Gra.Shows("BtnEnter"), Gra.Do("screen"));
            Gra.Do("type EmailInput jan");
            Gra.Do("type PassInput rower123");
            Gra.Do("tap BtnEnter");
            Assert.True(Gra.Shows(dyscyplina), Gra.Do("screen"));
            Gra.Do("tap " + dyscyplina);
            Assert.True(Gra.Shows("Kafel_Trainer"), Gra.Do("screen"));
            Gra.Frames(100);  // a device the Panel still holds: the game drops a pair click in its first 3 s
            return UnityEngine.Object.FindFirstObjectByType<BridgeClient>();
        }

        static void Sekundy(int n) { for (int i = 0; i < n; i++) PlayerHost.Frame(1f); }

        // The tile's list, the device's row, until the tile shows it connected; the list closed.
        internal static void Paruj(string kafel, string tile = "Kafel_Trainer")
        {
            string nazwa = kafel.Split(" · ")[0];
            Gra.Do("tap " + tile);
            Assert.True(Gra.Until(() =>
            {
                string s = Gra.Do("screen");
                if (s.Contains("N | text | " + nazwa + "\n")) Gra.Do("tap " + nazwa);
                return s.Contains("Urz | text | " + kafel) && !s.Contains("ZAMKNIJ LISTĘ");
            }), Gra.Do("screen"));
        }

        static void TrasyJazdy()
        {
            Wejdz();
            Gra.Do("tap GOTOWE");
            Gra.Do("tap Menu2/Rama/BlokLewy/Jedz");
            Assert.True(Gra.Shows("ZakTrasa"), Gra.Do("screen"));
            Gra.Do("tap ZakTrasa");
            Assert.True(Gra.Shows("7 z 7 tras"), Gra.Do("screen"));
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

        // The shifter (PILOT BIEGÓW) from its tile; its lever presses (the Panel's "shift" line) reach the game.
        [Fact]
        public void C1_PairTheShifterAndPressItsLever()
        {
            Wejdz();
            Paruj("ZWIFT CLICK (STAND-IN) · 85% - połączony, naciśnij manetkę", "Kafel_Pilot");
            Gra.Panel("shift up"); Gra.Panel("shift down");
            Assert.True(Gra.Shows("Click · 85% - działa (2× bieg)"), Gra.Do("screen"));
        }

        // The run goes at the paired treadmill's speed, its steps from that speed.
        [Fact]
        public void F1_TheRunGoesAtTheTreadmillsSpeed()
        {
            var bridge = Wejdz("BIEGNĘ");
            Paruj("TREADMILL (STAND-IN) · bieżnia FTMS");
            Paruj("HR STRAP (STAND-IN)", "Kafel_Hr");
            Gra.Panel("treadmill 8");
            Gra.Do("tap GOTOWE");
            Gra.Do("tap Menu2/Rama/BlokLewy/Jedz");
            var tele = new List<BridgeMsg>();
            bridge.OnTelemetry += m => { if (!m.paused) tele.Add(m); };
            Assert.True(Gra.Until(() => Gra.Do("tap BlokRama/Jedz") != null && tele.Count >= 2, 20), Gra.Do("screen"));
            float hr = tele[^1].hr;
            Gra.Panel("treadmill 12");
            Assert.True(Gra.Until(() => tele[^1].v > 3), Gra.Do("screen"));
            Assert.True(tele[^1].hr > hr, $"{hr} -> {tele[^1].hr}");   // the strap follows the run's speed
            Assert.Equal(12 / 3.6f, tele[^1].v, 2);
            Assert.Equal(169f, tele[^1].spm);
            Assert.True(Gra.Shows("hnNachTxt | text | 1,0\n"), Gra.Do("screen"));   // the treadmill's incline on the run's HUD (NACH. %)
        }

        // The ramp test needs ERG: the bike with resistance levels has none, so JEDŹ stays off.
        [Fact]
        public void G4_NoRampTestOnABikeWithoutErg()
        {
            Wejdz();
            Paruj("ICONSOLE BIKE (STAND-IN) · FTMS");
            Gra.Do("tap GOTOWE");
            Gra.Do("tap Kafel_CardTreningi");
            Gra.Do("tap W_test-ftp-pelny");
            Assert.True(Gra.Shows("Twój trenażer nie obsługuje trybu ERG"), Gra.Do("screen"));
        }

        // A bike with resistance levels: AUTO picks the level, TRYB OPORU cycles to the grade and back; ODBLOKUJ asks the panel for its window.
        [Fact]
        public void C2_ResistanceModeAndClickV2Unlock()
        {
            Wejdz();
            Paruj("ICONSOLE BIKE (STAND-IN) · FTMS");
            Assert.True(Gra.Shows("TRYB OPORU: POZIOM OPORU (AUTO) · TERAZ 8/16"), Gra.Do("screen"));
            Gra.Do("tap Dodatki/D1");
            Assert.True(Gra.Shows("TRYB OPORU: NACHYLENIE (RĘCZNIE)"), Gra.Do("screen"));
            Gra.Do("tap Dodatki/D1");
            Assert.True(Gra.Shows("TRYB OPORU: POZIOM OPORU (AUTO)"), Gra.Do("screen"));
            int juz = Gra.PanelOut().Length;
            Gra.Do("tap ODBLOKUJ ZWIFT CLICK V2");
            Assert.True(Gra.Until(() => Gra.PanelOut()[juz..].Contains("[panel] window shown: the sensors, where the shifter (Zwift Click v2) is unlocked"), 5f), Gra.PanelOut()[juz..]);
        }

        // The player sets the treadmill as the game asks (or leaves it at the first speed): three 40 s segments against the foot pod.
        [Theory]
        [InlineData(true, "KALIBRACJA ZAPISANA")]
        [InlineData(false, "KALIBRACJA PRZERWANA")]
        public void C3_CalibrateTheFootPod(bool ustawia, string wynik)
        {
            Wejdz("BIEGNĘ");
            Paruj("FOOT POD (STAND-IN) · czujnik biegowy");
            Assert.True(Gra.Shows("KALIBRUJ BIEŻNIĘ"), Gra.Do("screen"));
            Gra.Do("tap Dodatki/D2");
            Assert.True(Gra.Shows("KALIBRACJA BIEŻNI"), Gra.Do("screen"));
            Gra.Do("tap START");
            Assert.True(Gra.Shows("KALIBRACJA 1/3"), Gra.Do("screen"));
            string kmh = "6";
            for (int i = 0; i < 3 && Gra.Do("screen").Contains("KALIBRACJA " + (i + 1) + "/3"); i++)
            {
                if (ustawia) kmh = System.Text.RegularExpressions.Regex.Match(Gra.Do("screen"), @"Ustaw bieżnię na (\d+) km/h").Groups[1].Value;
                Sekundy(13);
                for (int n = 0; n < 9; n++) { Gra.Panel("treadmill " + kmh); Gra.Until(() => false, 0.15f); }
                Sekundy(28);
            }
            Assert.True(Gra.Shows(wynik, 3f), Gra.Do("screen"));
            Gra.Panel("treadmill 0");
            if (!ustawia) { Assert.DoesNotContain("skalibrowany", Gra.Do("screen")); return; }
            Assert.True(Gra.Shows("czujnik biegowy · skalibrowany", 3f), Gra.Do("screen"));
            Gra.Do("tap GOTOWE");
            Gra.Do("tap Dodatki/D2");
            Gra.Do("tap USUŃ KALIBRACJĘ");
            Assert.True(Gra.Until(() => !Gra.Do("screen").Contains("skalibrowany"), 5f));
        }

        [Theory]
        [InlineData("JADĘ", "TRENAŻER")]
        [InlineData("BIEGNĘ", "BIEŻNIA")]
        public void D1_DisciplineSwitchesTheSensorsPage(string karta, string kafel)
        {
            Wejdz(karta);
            Assert.True(Gra.Shows("Kafel_Trainer/Tresc/Tytul | text | " + kafel), Gra.Do("screen"));
        }

        [Theory]
        [InlineData("type Szukaj dolin", "1 z 7 tras", "Trasa_nawrot_dolina")]
        [InlineData("tap Chip_kolarska", "1 z 7 tras", "Trasa_przelecz")]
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
            Gra.Start();   // the Panel and its data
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

        static string Serwer => Path.Combine(Gra.PanelData, "downloads/maps2/win64");

        // The map server gets another version of the nawrot_dolina package (its bytes, sha256 and size in index.json); the action undoes it.
        static Action NowaWersja(byte[] bajty)
        {
            string paczka = Path.Combine(Serwer, "world_nawrot_dolina.bundle"), indeks = Path.Combine(Serwer, "index.json");
            byte[] stare = File.ReadAllBytes(paczka);
            string stary = File.ReadAllText(indeks);
            var idx = System.Text.Json.Nodes.JsonNode.Parse(stary);
            var m = idx["maps"].AsArray().First(x => (string)x["id"] == "nawrot_dolina");
            m["sha256"] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bajty)).ToLowerInvariant();
            m["size"] = bajty.Length;
            File.WriteAllBytes(paczka, bajty);
            File.WriteAllText(indeks, idx.ToJsonString());
            return () => { File.WriteAllBytes(paczka, stare); File.WriteAllText(indeks, stary); };
        }

        // ANULUJ while the package comes (8 MB, about 3 s from the Panel): the badge is back at POBIERZ TRASĘ, no package nor part of one stays.
        [Fact]
        public void E2_CancelARunningDownload()
        {
            Gra.Start();
            var cofnij = NowaWersja(new byte[8 << 20]);
            try
            {
                TrasyJazdy();
                Gra.Do("tap Trasa_nawrot_dolina");
                Gra.Do("tap Prawa/Pobierz");
                Assert.True(Gra.Shows("ANULUJ", 3f), Gra.Do("screen"));
                Gra.Do("tap ANULUJ");
                Assert.True(Gra.Shows("POBIERZ TRASĘ", 3f), Gra.Do("screen"));
                Gra.Until(() => false, 4f);   // past the time the whole package takes
                Assert.Empty(Directory.GetFiles(WorldBundleManager.MapsDir));
                Assert.Contains("POBIERZ TRASĘ", Gra.Do("screen"));
            }
            finally { cofnij(); }
        }

        // CoCheckUpdate: the package on the disk against the server's sha256; a verified .new waiting for the swap counts as the local one.
        [Theory]
        [InlineData(false, false, false)]
        [InlineData(true, false, true)]
        [InlineData(true, true, false)]
        public void E2_UpdateCheckComparesTheLocalPackageWithTheServers(bool inna, bool czekaNowa, bool aktualizacja)
        {
            Gra.Start();
            byte[] serwer = File.ReadAllBytes(Path.Combine(Serwer, "world_nawrot_dolina.bundle"));
            string plik = WorldBundleManager.BundlePath("nawrot_dolina");
            Directory.CreateDirectory(WorldBundleManager.MapsDir);
            File.WriteAllBytes(plik, inna ? serwer.Reverse().ToArray() : serwer);
            if (czekaNowa)
            {
                File.WriteAllBytes(plik + ".new", serwer);
                File.WriteAllText(plik + ".new.sha", Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(serwer)).ToLowerInvariant());
            }
            MapDownloader.MapEntry e = null;
            bool koniec = false;
            UnityEngine.Object.FindFirstObjectByType<RouteManager>().StartCoroutine(MapDownloader.CoCheckUpdate("nawrot_dolina", r => { e = r; koniec = true; }));
            Assert.True(Gra.Until(() => koniec));
            Assert.Equal(aktualizacja, e != null);
        }

        // The package of the last ridden route came on an earlier day; the server has a new one: JEDŹ asks first.
        // POBIERZ takes the new package and rides, JEDŹ NA STAREJ rides the old one; a new package that fails its sha256 rides the old one too.
        [Theory]
        [InlineData("POBIERZ", true, false)]
        [InlineData("JEDŹ NA STAREJ", false, false)]
        [InlineData("POBIERZ", false, true)]
        public void E2_UpdateTheRoutePackageBeforeTheRide(string wybor, bool nowa, bool zepsuta)
        {
            Gra.Start();
            string dane = Application.persistentDataPath, plik = WorldBundleManager.BundlePath("nawrot_dolina");
            Directory.CreateDirectory(WorldBundleManager.MapsDir);
            File.Copy(Path.Combine(Serwer, "world_nawrot_dolina.bundle"), plik);
            byte[] stara = File.ReadAllBytes(plik);
            PlayerPrefs.SetString("bramevel.trasa", "nawrot_dolina");
            PlayerPrefs.Save();
            byte[] v2 = System.Text.Encoding.UTF8.GetBytes("GarvoRia world package nawrot_dolina, version 2");
            var cofnij = NowaWersja(v2);
            if (zepsuta) File.WriteAllBytes(Path.Combine(Serwer, "world_nawrot_dolina.bundle"), v2.Reverse().ToArray());
            // The account's last ride was there too (its route comes back at sign-in).
            var ride = Path.Combine(Gra.PanelData, "users/101/rides/20990101120000.json");
            File.WriteAllText(ride, "{ \"rideId\": \"20990101120000\", \"routeId\": \"nawrot_dolina\", \"startUtc\": \"2099-01-01T12:00:00Z\" }");
            try
            {
                // The game starts again on the same data folder.
                PlayerHost.Reset();
                Application.SetPaths(dane, AppContext.BaseDirectory);
                GarvoRia.Player.PlayerScene.Load();
                UnityEngine.Object.FindFirstObjectByType<BridgeClient>().url = $"ws://127.0.0.1:{Gra.Port}/mostek";
                Gra.SignIn();
                Gra.Do("tap Kafel_CardCzujniki");
                Paruj("GARVORIA TRAINER (STAND-IN) · FTMS");
                Gra.Do("tap GOTOWE");
                Assert.True(Gra.Shows("trenażer połączony"), Gra.Do("screen"));
                Gra.Do("tap Jedz");
                Assert.True(Gra.Shows("OPCJE JAZDY"), Gra.Do("screen"));
                Assert.True(Gra.Until(() => Gra.Do("tap BlokPrawy/Jedz") != null && Gra.Shows("MAPA MA AKTUALIZACJĘ", 3), 12), Gra.Do("screen"));
                Gra.Do("tap " + wybor);
                Assert.True(Gra.Shows("CZAS JAZDY"), Gra.Do("screen"));
                Assert.Equal(nowa ? v2 : stara, File.ReadAllBytes(plik));
            }
            finally { cofnij(); File.Delete(ride); }
        }
    }
}
