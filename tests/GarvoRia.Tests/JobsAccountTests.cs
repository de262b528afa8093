using UnityEngine;
using Xunit;

namespace GarvoRia.Tests
{
    public class JobsAccountTests
    {
        static string Data(string rel) => Path.Combine(Gra.PanelData, rel);

        // The account's last route and where its last ride there ended come back at sign-in, from the rides saved on it.
        [Fact]
        public void A3_TheLastRouteAndPlaceFollowTheAccount()
        {
            var ride = Data("users/101/rides/20990101120000.json");
            File.WriteAllText(ride, "{ \"rideId\": \"20990101120000\", \"routeId\": \"przelecz\", \"startUtc\": \"2099-01-01T12:00:00Z\", \"date\": \"2099-01-01 13:00\", \"distanceM\": 3000, \"timeSec\": 600, \"endM\": 3200 }");
            try
            {
                Gra.Start();
                Gra.SignIn();
                Assert.True(Gra.Until(() => UnityEngine.Object.FindFirstObjectByType<RouteManager>().SelectedId == "przelecz"));
                Assert.True(RideStart.TryLast("przelecz", 0f, 0f, out float m, out _) && m == 3200f);
            }
            finally { File.Delete(ride); }
        }

        [Fact]
        public void A2_TheGameStartsBehindTheSignInGate()
        {
            Gra.Start();
            Assert.True(Gra.Shows("LoginGate/LoginCanvas"), Gra.Do("screen"));
        }

        [Fact]
        public void A2_SignInUnlocksTheMenuWithTheAccountsStats()
        {
            Gra.Start();
            Gra.SignIn();
            Assert.True(Gra.Shows("243 / 1000 XP") && Gra.Shows("Konto/Awatar/Inicjaly | text | JK"), Gra.Do("screen"));
            Assert.Equal(101, PlayerPrefs.GetInt("bramevel.userId", 0));
        }

        [Fact]
        public void A2_AWrongPasswordIsRefusedAndTheGateStays()
        {
            Gra.Start();
            Assert.True(Gra.Shows("ZALOGUJ"));
            if (Gra.Shows("TO NIE JA", 2f)) Gra.Do("tap BtnNotMe");
            Gra.Do("type EmailInput jan"); Gra.Do("type PassInput zle"); Gra.Do("tap BtnEnter");
            Assert.True(Gra.Shows("Nieprawidłowy login lub hasło"), Gra.Do("screen"));
            Assert.False(LoginGate.Current.Unlocked);
        }

        // ZALOGUJ PRZEZ PRZEGLĄDARKĘ: the page the code opens (the Panel's "browser" line) signs the account in.
        [Fact]
        public void A2_BrowserSignInWithTheDeviceCode()
        {
            Gra.Start();
            Assert.True(Gra.Shows("ZALOGUJ"));
            if (Gra.Shows("TO NIE JA", 2f)) Gra.Do("tap BtnNotMe");
            Gra.Do("tap ZALOGUJ PRZEZ PRZEGLĄDARKĘ");
            Assert.True(Gra.Until(() => System.Text.RegularExpressions.Regex.IsMatch(Gra.Do("screen"), @"GR\d+-\d{4}")), Gra.Do("screen"));
            Gra.Panel($"browser {System.Text.RegularExpressions.Regex.Match(Gra.Do("screen"), @"GR\d+-\d{4}").Value} jan rower123");
            Assert.True(Gra.Until(() => LoginGate.Current.Unlocked), Gra.Do("screen"));
        }

        // An account whose e-mail is not confirmed stays behind the gate until the league has it confirmed.
        [Fact]
        public void A2_AnUnverifiedAccountWaitsForTheEmailCheck()
        {
            var konta = Data("accounts.json");
            var was = File.ReadAllText(konta);
            Gra.Start();
            Assert.True(Gra.Shows("ZALOGUJ"));
            if (Gra.Shows("TO NIE JA", 2f)) Gra.Do("tap BtnNotMe");
            Gra.Do("type EmailInput ewa"); Gra.Do("type PassInput nowa789"); Gra.Do("tap BtnEnter");
            try
            {
                Assert.True(Gra.Shows("Potwierdź adres e-mail"), Gra.Do("screen"));
                Assert.False(LoginGate.Current.Unlocked);
                File.WriteAllText(konta, was.Replace("\"verified\": \"\"", "\"verified\": \"ok\""));
                Gra.Do("tap SPRAWDŹ");
                Assert.True(Gra.Until(() => LoginGate.Current.Unlocked), Gra.Do("screen"));
            }
            finally { File.WriteAllText(konta, was); UnityEngine.Object.FindFirstObjectByType<BridgeClient>().SendWpLogout(); Gra.Until(() => !File.Exists(Data("session.json")), 5f); }
        }

        // The old menu (menu2.txt with 0): the header's name opens the League account panel; its sign-out relocks the gate.
        [Fact]
        public void A2_SignOutFromTheMenuRelocksTheGate()
        {
            Gra.Start(dir => File.WriteAllText(Path.Combine(dir, "menu2.txt"), "0"));
            Gra.SignIn();
            Gra.Do("key Escape");   // the sensors page
            Gra.Do("tap JAN KOWALSKI");
            Assert.True(Gra.Shows("zalogowano: Jan Kowalski"), Gra.Do("screen"));
            Gra.Do("tap WYLOGUJ");
            Assert.True(Gra.Until(() => !LoginGate.Current.Unlocked) && Gra.Shows("ZALOGUJ"), Gra.Do("screen"));
        }

        // The account's saved garage replaces the device's; the device's garage goes to an account without one.
        [Fact]
        public void A3_TheGarageFollowsTheAccount()
        {
            File.Delete(Data("users/101/api/ride/prefs.json"));
            Gra.Start();
            PlayerPrefs.SetString("bramevel.garage.skora", "tint:2");
            Gra.SignIn();
            var posted = Data("users/101/api/ride/prefs.json");
            Assert.True(Gra.Until(() => File.Exists(posted) && File.ReadAllText(posted).Contains("tint:2")));

            Gra.Start();   // another device
            Gra.SignIn();
            Assert.True(Gra.Until(() => PlayerPrefs.GetString("bramevel.garage.skora", "") == "tint:2"));
        }

        // An older game than the config's min_version is blocked: soft on PC can be skipped, hard only quits.
        [Theory]
        [InlineData(false, "POMIŃ")]
        [InlineData(true, "WYJDŹ Z GRY")]
        public void A4_AnOldVersionMeetsTheUpdateGate(bool hard, string second)
        {
            var cfg = Data("web/rides.example/wp-json/league/v1/ride/config.json");
            var was = File.ReadAllText(cfg);
            StartWithConfig(cfg, was.Replace("\"min_version\": \"1.0.0\"", "\"min_version\": \"9.1.0\"")
                                    .Replace("\"update_hard\": false", "\"update_hard\": " + (hard ? "true" : "false")));
            try
            {
                Assert.True(Gra.Shows(second), Gra.Do("screen"));
                Assert.Equal(!hard, Gra.Do("screen").Contains("POMIŃ"));
                if (!hard)
                {
                    Gra.Do("tap POMIŃ");
                    Assert.True(Gra.Shows("ZALOGUJ"));
                    Assert.DoesNotContain("POMIŃ", Gra.Do("screen"));
                }
            }
            finally { StartWithConfig(cfg, was); Assert.True(Gra.Until(() => RideConfig.MinVersion == "1.0.0")); }
        }

        // The Panel offers a newer game: checked, downloaded, staged; installing quits the game (the stand-in installs nothing).
        [Fact]
        public void A4_TheUpdateDownloadsAndTheGameQuitsToInstall()
        {
            string cfg = Data("web/rides.example/wp-json/league/v1/ride/config.json"), upd = Data("update.json"), was = File.ReadAllText(cfg), u = File.ReadAllText(upd);
            File.WriteAllText(upd, u.Replace("\"1.0.0\"", "\"9.1.0\""));
            StartWithConfig(cfg, was.Replace("\"min_version\": \"1.0.0\"", "\"min_version\": \"9.1.0\""));
            try
            {
                Assert.True(Gra.Shows("POBIERZ AKTUALIZACJĘ"), Gra.Do("screen"));
                Gra.Do("tap POBIERZ AKTUALIZACJĘ");
                Assert.True(Gra.Shows("ZAINSTALUJ I URUCHOM PONOWNIE"), Gra.Do("screen"));
                Gra.Do("tap ZAINSTALUJ I URUCHOM PONOWNIE");
                Assert.True(Gra.Until(() => PlayerHost.QuitRequested, 5f), Gra.Do("screen"));
            }
            finally { File.WriteAllText(upd, u); StartWithConfig(cfg, was); Assert.True(Gra.Until(() => RideConfig.MinVersion == "1.0.0")); }
        }

        // A fresh start reads the config at once.
        static void StartWithConfig(string cfg, string json)
        {
            File.WriteAllText(cfg, json);
            Gra.Start();
        }

        [Fact]
        public void B1_ProfileEditGoesToTheAccount()
        {
            Gra.Start();
            Gra.SignIn();
            Gra.Do("tap Kafel_CardProfil");
            Assert.True(Gra.Shows("Jan Kowalski"), Gra.Do("screen"));
            string otwarte = "";
            Application.logMessageReceived += (m, _, _) => { if (m.StartsWith("[Application.OpenURL]")) otwarte = m; };
            Gra.Until(() => false, 1.5f);   // the page settles under the pointer, still on the PROFIL tile
            Gra.Do("tap KONTO");   // one tap opens the account's page
            Assert.EndsWith("/user/", otwarte);
            Gra.Do("tap Plus386");
            Gra.Do("tap BlokL/Gotowe");
            Assert.True(Gra.Until(() => File.ReadAllText(Data("users/101/profile.json")).Contains("\"profileFtp\": 235")));
        }

        [Theory]
        [InlineData("Pol0/G", "strava")]
        [InlineData("Pol1/G", "intervals")]
        public void B3_B4_ConnectAServiceAndSeeItLinked(string button, string service)
        {
            Gra.Start();
            Gra.SignIn();
            Gra.Do("tap Kafel_CardProfil");
            Gra.Do("tap POŁĄCZENIA");
            Assert.True(Gra.Shows("0 z 2 połączone"), Gra.Do("screen"));
            string otwarte = "";
            Application.logMessageReceived += (m, _, _) => { if (m.StartsWith("[Application.OpenURL]")) otwarte = m; };
            Gra.Do("tap " + button);
            Assert.True(Gra.Shows("CZEKAM"), Gra.Do("screen"));   // the link page passed the prefix check and is open
            // The service confirms on its page (the Panel's "browser" line with the link's code); the card follows the account's status.
            Gra.Panel("browser " + System.Text.RegularExpressions.Regex.Match(otwarte, @"code=(GR\d+-\d{4})").Groups[1].Value);
            try { Assert.True(Gra.Shows("1 z 2 połączone", 10f), Gra.Do("screen")); }
            finally { File.Delete(Data($"users/101/api/ride/{service}/status.json")); }
        }

        [Fact]
        public void B5_APastRidesFitIsSaved()
        {
            Gra.Start();
            Gra.SignIn();
            Gra.Do("tap Kafel_CardProfil");
            Gra.Do("tap AKTYWNOŚCI");
            Assert.True(Gra.Shows("POBIERZ .FIT"), Gra.Do("screen"));
            Gra.Do("tap Aktywnosci/Lista/Tresc/J/Fit");
            Assert.True(Gra.Shows("ZAPISANO"), Gra.Do("screen"));
        }

        // Only the two newest league starts are listed: a ride named after a third one stays in the list.
        [Fact]
        public void B5_ARideNamedAfterAnUnlistedLeagueStartStays()
        {
            string ev = Data("users/101/events.json"), was = File.ReadAllText(ev);
            File.WriteAllText(ev, "[ { \"id\": \"a\", \"label\": \"START A\" }, { \"id\": \"b\", \"label\": \"START B\" }, { \"id\": \"c\", \"label\": \"Pętla nad jeziorem\" } ]");
            try
            {
                Gra.Start();
                Gra.SignIn();
                Gra.Do("tap Kafel_CardProfil");
                Gra.Do("tap AKTYWNOŚCI");
                Assert.True(Gra.Shows("Tresc/J/T | text | BRAMEVEL  START B") && Gra.Shows("Tresc/J/T | text | Pętla nad jeziorem", 3f), Gra.Do("screen"));
            }
            finally { File.WriteAllText(ev, was); }
        }
        // The Panel is already connected: the launcher's wait ends without looking for a panel to start (its log says so).
        [Fact]
        public void A1_NoPanelIsStartedWhileOneIsConnected()
        {
            Gra.Start();
            var log = new System.Collections.Generic.List<string>();
            System.Action<string, string, LogType> zapis = (m, s, t) => { if (m.StartsWith("[GarvoRia]") && m.Contains("panel")) log.Add(m); };
            Application.logMessageReceived += zapis;
            try
            {
                var bridge = UnityEngine.Object.FindFirstObjectByType<BridgeClient>();
                Assert.True(Gra.Until(() => bridge.Connected));
                Gra.Frames(160);   // past the launcher's 4 s
                Assert.Empty(log);
            }
            finally { Application.logMessageReceived -= zapis; }
        }

        // The ride start from the menu; the sensor gate comes first (the Panel may keep the trainer from an earlier test).
        static void Jedz()
        {
            Gra.Do("tap Menu2/Rama/BlokLewy/Jedz");
            Assert.True(Gra.Shows("StronaRower/BlokPrawy/Jedz"), Gra.Do("screen"));
            Gra.Do("tap StronaRower/BlokPrawy/Jedz");
            if (!Gra.Shows("Kafel_Trainer", 2f)) return;
            Assert.DoesNotContain("WzrostGate", Gra.Do("screen"));
            Gra.Do("tap Kafel_Trainer");
            Assert.True(Gra.Shows("GARVORIA TRAINER (STAND-IN)"), Gra.Do("screen"));
            Gra.Do("tap GARVORIA TRAINER (STAND-IN)");
            Assert.True(Gra.Shows("GARVORIA TRAINER (STAND-IN) · FTMS"), Gra.Do("screen"));
            Gra.Do("tap GOTOWE");
            Gra.Do("tap Menu2/Rama/BlokLewy/Jedz");
            Assert.True(Gra.Shows("StronaRower/BlokPrawy/Jedz"), Gra.Do("screen"));
            Gra.Do("tap StronaRower/BlokPrawy/Jedz");
        }

        // An account without a height (ola): the start asks for it, the account keeps it, the ride goes on.
        [Fact]
        public void B2_TheHeightIsAskedOnceAndTheRideStarts()
        {
            Gra.Start();
            var prof = Data("users/102/profile.json");
            var was = File.ReadAllText(prof);
            try
            {
                Gra.SignIn("ola", "bieg456");
                Jedz();
                Assert.True(Gra.Shows("PODAJ WZROST"), Gra.Do("screen"));
                Gra.Do("type WzrostGate/WzrostCanvas/Card/Input 176");
                Gra.Do("tap BtnOk");
                Assert.True(Gra.Shows("TAK, 176 CM"), Gra.Do("screen"));
                Gra.Do("tap BtnOk");
                Assert.True(Gra.Shows("HudCanvas/hnHud"), Gra.Do("screen"));
                Assert.Equal(176f, PlayerPrefs.GetFloat("bramevel.heightCm", 0f));
                Assert.Contains("\"profileHeight\": 176", File.ReadAllText(prof));
            }
            finally { File.WriteAllText(prof, was); }
        }

        // The gate's branches: a height out of range stays in step 1; an account that already holds a height keeps it.
        [Theory]
        [InlineData("120", 0, "Wpisz wzrost w centymetrach, od 140 do 215.", 0f)]
        [InlineData("176", 170, "WZROST JEST JUŻ NA KONCIE", 170f)]
        public void B2_TheHeightGatesRules(string typed, int onAccount, string shows, float kept)
        {
            Gra.Start();
            var prof = Data("users/102/profile.json");
            var was = File.ReadAllText(prof);
            File.WriteAllText(prof, was.Replace("\"profileHeight\": 0, \"heightLocked\": 0", $"\"profileHeight\": {onAccount}, \"heightLocked\": 1"));
            try
            {
                Gra.SignIn("ola", "bieg456");
                PlayerPrefs.DeleteKey("bramevel.heightCm");
                bool done = false;
                WzrostGate.Show(UnityEngine.Object.FindFirstObjectByType<BridgeClient>(), () => done = true);
                Gra.Do("type WzrostGate/WzrostCanvas/Card/Input " + typed);
                Gra.Do("tap BtnOk");
                if (Gra.Shows("TAK, " + typed + " CM", 1f)) Gra.Do("tap BtnOk");
                Assert.True(Gra.Shows(shows), Gra.Do("screen"));
                Assert.Equal(kept, PlayerPrefs.GetFloat("bramevel.heightCm", 0f));
                Assert.False(done);   // the start resumes only after the info is read
            }
            finally { File.WriteAllText(prof, was); }
        }

        // A rider of the ride, as the Panel sends the world: a tap on the row opens the card with the account's data.
        [Fact]
        public void B6_AnotherRidersCardDuringARide()
        {
            Gra.Start();
            Gra.SignIn();
            Jedz();
            Assert.True(Gra.Shows("hnLista"), Gra.Do("screen"));
            var bridge = UnityEngine.Object.FindFirstObjectByType<BridgeClient>();
            const string world = "{\"type\":\"world\",\"total\":2,\"riders\":[{\"id\":7,\"userId\":102,\"name\":\"Ola N.\",\"d\":30,\"v\":8,\"power\":180,\"wkg\":3.1,\"sport\":\"bike\"}]}";
            Assert.True(Gra.Until(() => { bridge.InjectLocal(world); return Gra.Do("screen").Contains("OLA N."); }), Gra.Do("screen"));
            Gra.Do("tap OLA N.");
            Assert.True(Gra.Shows("RiderPopup/Card/Name | text | OLA NOWAK"), Gra.Do("screen"));
            var card = Gra.Do("screen");
            Assert.Contains("KOBIETA   ·   GDAŃSK", card);
            Assert.Contains("180 W", card);
            // A rider of the Panel's world the league has no account for: no one's card, the league answers 404.
            Gra.Do("key Escape");
            string swiat = Data("world.json"), was = File.ReadAllText(swiat);
            File.WriteAllText(swiat, "[ { \"id\": 9, \"userId\": 999, \"name\": \"Gość Ligi\", \"route\": \"petla_parkowa\", \"startM\": 60, \"kmh\": 25 }," + was[(was.IndexOf('[') + 1)..]);
            try
            {
                Assert.True(Gra.Shows("GOŚĆ LIGI"), Gra.Do("screen"));
                Gra.Do("tap GOŚĆ LIGI");
                Assert.True(Gra.Shows("nie udało się pobrać profilu (404)"), Gra.Do("screen"));
            }
            finally { File.WriteAllText(swiat, was); }
        }
    }
}
