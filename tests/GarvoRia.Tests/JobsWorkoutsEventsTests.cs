using GarvoRia;
using GarvoRia.Ftp;
using UnityEngine;
using Xunit;

namespace GarvoRia.Tests
{
    // G1-G4, H1 through the Player's scene: workouts reach the trainer as ERG targets, events list and sign-up.
    public class JobsWorkoutsEventsTests
    {
        static BridgeClient Menu()
        {
            Gra.Start();
            Assert.True(Gra.Shows("ZALOGUJ"));
            Gra.Do("type EmailInput jan"); Gra.Do("type PassInput rower123"); Gra.Do("tap BtnEnter");
            Assert.True(Gra.Shows("CO DZIŚ ROBISZ"), Gra.Do("screen"));
            Gra.Do("tap Karta_Jazda/Guzik");
            Assert.True(Gra.Shows("GOTOWE"));
            Gra.Do("tap GOTOWE");
            return UnityEngine.Object.FindFirstObjectByType<BridgeClient>();
        }

        [Fact]
        public void G1_WorkoutTargetsReachTheTrainerAsErgStepByStep()
        {
            var bridge = JobsSensorsRoutesTests.Wejdz();
            JobsSensorsRoutesTests.Paruj("GARVORIA TRAINER (STAND-IN) · FTMS");
            Gra.Do("tap GOTOWE");
            var erg = new System.Collections.Generic.List<string>();
            bridge.OnSend += s => { if (s.Contains("\"erg\"")) erg.Add(s); };
            Gra.Do("tap Kafel_CardTreningi");
            Assert.True(Gra.Shows("SWEET SPOT 2×8"));
            Gra.Do("tap W_wk-sweetspot");
            Gra.Do("tap KolP/Jedz");
            Assert.True(Gra.Shows("ZACZNIJ TRENING"), Gra.Do("screen"));
            Gra.Do("tap ZACZNIJ TRENING");
            Assert.True(Gra.Until(() => erg.Exists(s => s.Contains("140"))), string.Join("\n", erg) + Gra.Do("screen"));
            Gra.Do("tap hnPomin");
            Assert.True(Gra.Until(() => erg.Exists(s => s.Contains("210"))), string.Join("\n", erg));
            Assert.True(Gra.Shows("2 z 6"));
        }

        [Fact]
        public void G2_WorkoutCreatedEditedDeleted()
        {
            var saves = new System.Collections.Generic.List<string>();
            Menu().OnSend += s => { if (s.Contains("wpworkoutssave")) saves.Add(s); };
            Gra.Do("tap Kafel_CardTreningi");
            Assert.True(Gra.Shows("SWEET SPOT 2×8"));
            Gra.Do("tap Nowy");
            Assert.True(Gra.Shows("NOWY TRENING"), Gra.Do("screen"));
            Gra.Do("tap Pal0"); Gra.Do("type NameInput Progi"); Gra.Do("tap Zapisz");
            Assert.True(Gra.Shows("MOJE  2"), Gra.Do("screen"));
            Gra.Do("tap W_" + System.Linq.Enumerable.First(WorkoutLog.All(), w => w.name == "Progi").id);
            Assert.True(Gra.Shows("1 blok"), Gra.Do("screen"));
            Gra.Do("tap Edytuj"); Gra.Do("tap Pal3"); Gra.Do("tap Zapisz");
            Assert.True(Gra.Shows("2 bloki"), Gra.Do("screen"));
            Gra.Do("tap Usun");
            Assert.True(Gra.Shows("USUNĄĆ TRENING?"), Gra.Do("screen"));
            Gra.Do("tap InfoModalCanvas/SafeArea/Card/BtnOk");
            Assert.True(Gra.Shows("MOJE  1"), Gra.Do("screen"));
            Assert.Equal(3, saves.Count);   // created, edited, deleted: each time the list goes to the account
        }

        // The league's config rolls the plan import out to testers (jan is 101); the page's link as the Panel answers it; read anew at this start.
        static void PlanImport(string testerzy, string link, Action dalej)
        {
            Gra.Start();
            string cfg = System.IO.Path.Combine(Gra.PanelData, "web/rides.example/wp-json/league/v1/ride/config.json"), lnk = System.IO.Path.Combine(Gra.PanelData, "api/ride/plan/link.post.json");
            string c0 = System.IO.File.ReadAllText(cfg), l0 = System.IO.File.ReadAllText(lnk);
            var lastFetch = typeof(RideConfig).GetField("lastFetch", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            System.IO.File.WriteAllText(cfg, c0.Replace("\"plan_import\": 0, \"plan_import_testers\": []", "\"plan_import\": 1, \"plan_import_testers\": " + testerzy));
            System.IO.File.WriteAllText(lnk, "{ \"ok\": true, \"url\": \"" + link + "\" }");
            lastFetch.SetValue(null, -999f);
            try
            {
                Menu();
                Assert.True(Gra.Until(() => RideConfig.PlanImportMode == 1));
                Gra.Do("tap Kafel_CardTreningi");
                Assert.True(Gra.Shows("SWEET SPOT 2×8"), Gra.Do("screen"));
                dalej();
            }
            finally { System.IO.File.WriteAllText(cfg, c0); System.IO.File.WriteAllText(lnk, l0); lastFetch.SetValue(null, -999f); }
        }

        // IMPORT ZE ZDJĘCIA opens the league's page; the workout the page adds to the account shows in the list while the game waits
        // for it (polls every 10 s for 180 s): the game's clock moves on N seconds while the player is on the page.
        [Theory]
        [InlineData(175f, true)]
        [InlineData(185f, false)]
        public void G3_ImportAPlanFromAPhoto(float poSekundach, bool pojawiSie)
        {
            PlanImport("[101]", "https://ride-portal.example/plan/?code=STANDIN", () =>
            {
                string plik = System.IO.Path.Combine(Gra.PanelData, "users/101/workouts.json"), stare = System.IO.File.ReadAllText(plik);
                Gra.Do("tap Import");
                Assert.True(Gra.Shows("wgraj zrzut albo plik treningu na stronie"), Gra.Do("screen"));
                try
                {
                    System.IO.File.WriteAllText(plik, stare.Replace("{ \"items\": [", "{ \"items\": [ { \"id\": \"wk-progi\", \"name\": \"Progi 4×4\", \"sport\": \"\", \"blocks\": [ { \"type\": 2, \"reps\": 4, \"segs\": [ { \"dur\": 240, \"w\": 250 }, { \"dur\": 180, \"w\": 120 } ] } ] },"));
                    PlayerHost.Frame(poSekundach);
                    Assert.Equal(pojawiSie, Gra.Shows("PROGI 4×4", pojawiSie ? 10f : 3f));
                    Assert.Equal(pojawiSie, Gra.Do("screen").Contains("nowy trening jest na liście"));
                }
                finally { System.IO.File.WriteAllText(plik, stare); }
            });
        }

        // Not a tester: no import button. A link off the league's page: not opened, the player is told.
        [Theory]
        [InlineData("[102]", "https://ride-portal.example/plan/?code=STANDIN", null)]
        [InlineData("[101]", "https://other.example/plan/", "nie udało się otworzyć strony importu")]
        public void G3_ImportOnlyForTheRollOutAndTheLeaguesPage(string testerzy, string link, string komunikat)
        {
            PlanImport(testerzy, link, () =>
            {
                if (komunikat == null) { Assert.False(Gra.Shows("IMPORT ZE ZDJĘCIA", 2f)); return; }
                Gra.Do("tap Import");
                Assert.True(Gra.Shows(komunikat), Gra.Do("screen"));
            });
        }

        // Rides saved on jan's account by a test are taken off afterwards: other tests read the account's stats.
        static void Rides(System.Action a)
        {
            var dir = System.IO.Path.Combine(Gra.PanelData, "users", "101", "rides");
            var were = System.IO.Directory.GetFiles(dir);
            try { a(); }
            finally { foreach (var f in System.IO.Directory.GetFiles(dir)) if (System.Array.IndexOf(were, f) < 0) System.IO.File.Delete(f); }
        }

        // Signed up and joined to a wave 15 s away (the grid open, on a copy of the events data), the race under way.
        static void Wave(string finishM, System.Action race)
        {
            // A fresh game and Panel: no race, and no ride whose telemetry could reach the grid, carried over from another test.
            Gra.Start();
            EventRun.Disarm();
            var stary = UnityEngine.Object.FindFirstObjectByType<BridgeClient>();
            Gra.Until(() => stary.Connected, 5);
            stary.SendAbort();
            Gra.Until(() => false, 1);
            var plik = System.IO.Path.Combine(Gra.PanelData, "events.json");
            var dane = System.IO.File.ReadAllText(plik);
            // The account's sign-up and the event's starts and results as other tests find them.
            var stan = new System.Collections.Generic.Dictionary<string, string>();
            foreach (var f in new[] { "users/101/events-state.json", "events/trening-panel/starts.json", "events/trening-panel/results.json", "events/trening-panel/dnf.json" })
                stan[System.IO.Path.Combine(Gra.PanelData, f)] = System.IO.File.Exists(System.IO.Path.Combine(Gra.PanelData, f)) ? System.IO.File.ReadAllText(System.IO.Path.Combine(Gra.PanelData, f)) : null;
            long start = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 15000;   // a wave 15 s away: the grid is open
            System.IO.File.WriteAllText(plik, dane.Replace("{ \"id\": \"f1\", \"start_in_min\": 20 }", "{ \"id\": \"f1\", \"start_ms\": " + start + " }").Replace("\"require_hr\": 1, \"allow_sim\": 1", "\"require_hr\": 0, \"allow_sim\": 1").Replace("\"finish_m\": 10000", "\"finish_m\": " + finishM));
            try
            {
                JobsSensorsRoutesTests.Wejdz();
                JobsSensorsRoutesTests.Paruj("GARVORIA TRAINER (STAND-IN) · FTMS");
                Gra.Do("tap GOTOWE");
                Gra.Do("tap Kafel_CardWydarzenia");
                Assert.True(Gra.Shows("TRENING GRUPOWY LIGI"), Gra.Do("screen"));
                if (Gra.Shows("Duzy/Napis | text | ZAPISZ SIĘ", 3)) Gra.Do("tap Duzy");   // signed up already when another test did
                Assert.True(Gra.Shows("WEJDŹ NA TRENING"), Gra.Do("screen"));
                Gra.Do("tap Duzy");   // join: the wave's race, timed from its start gun
                Assert.True(Gra.Shows("CZAS OD STRZAŁU"), Gra.Do("screen"));
                Assert.True(Gra.Shows("WYŚCIG"));
                Rides(race);
            }
            finally
            {
                System.IO.File.WriteAllText(plik, dane);
                foreach (var f in stan) if (f.Value != null) System.IO.File.WriteAllText(f.Key, f.Value); else System.IO.File.Delete(f.Key);
            }
        }

        [Fact]
        public void H2_JoinAWaveAndRaceIt()
        {
            Wave("10000", () =>
            {
                Gra.Do("key Escape");   // off the route from the pause page: DNF
                Gra.Do("tap ZAKOŃCZ JAZDĘ");
                Assert.True(Gra.Shows("ZEJŚĆ Z TRASY?"), Gra.Do("screen"));
                Gra.Do("tap InfoModalCanvas/SafeArea/Card/BtnOk");
                var dnf = System.IO.Path.Combine(Gra.PanelData, "events", "trening-panel", "dnf.json");
                Assert.True(Gra.Until(() => System.IO.File.Exists(dnf) && System.IO.File.ReadAllText(dnf).Contains("zejscie")), Gra.Do("screen"));
            });
        }

        [Fact]
        public void H2_RaceToTheFinish_PlaceAndTimeOnTheCard_TheBoard_RideSaved()
        {
            Wave("60", () =>
            {
                // The card: place in the wave and the time from the gun; the wave's board over the report.
                Assert.True(Gra.Until(() => System.Text.RegularExpressions.Regex.IsMatch(Gra.Do("screen"), @"MIEJSCE \d+ Z \d+ W FALI.*\n.*CZAS \d+:\d\d · GENERALNIE"), 60), Gra.Do("screen"));
                Assert.True(Gra.Shows("EventBoardCanvas/Card/Rows/Scroll/Content/Row0/C1 | text | Jan Kowalski"), Gra.Do("screen"));
                Gra.Do("tap BtnClose");
                Gra.Do("tap ZAKOŃCZ JAZDĘ");
                Assert.True(Gra.Shows("Zapisz/Napis | text | ZAPISZ W LIDZE"), Gra.Do("screen"));
                Gra.Do("tap ZAPISZ W LIDZE");
                Assert.True(Gra.Shows("Jazda zapisana na koncie Ligi"), Gra.Do("screen"));
                Assert.Equal(EventRun.Stage.None, EventRun.Phase);
            });
        }

        [Fact]
        public void H1_EventsListAndSignUp()
        {
            Menu();
            Gra.Do("tap Kafel_CardWydarzenia");
            Assert.True(Gra.Shows("TRENING GRUPOWY LIGI"), Gra.Do("screen"));
            Gra.Do("tap ZAPISZ SIĘ");
            Assert.True(Gra.Shows("jesteś na liście"), Gra.Do("screen"));
            Gra.Do("tap WYPISZ SIĘ");
            Assert.True(Gra.Shows("ZAPISZ SIĘ"));
        }

        // The wave's line on the events page: it opens with the grid (15 min before the gun), a late joiner has 2 min after the gun, then no wave is left.
        // The home's WYDARZENIA tile reads the signed-up state: upcoming, the race open in the wave, going on without a wave left.
        [Theory]
        [InlineData(1200, "Zapis/I | text | wejście za ", "NADCHODZI · START ZA ")]
        [InlineData(-60, "Zapis/I | text | fala jedzie od ", "WYŚCIG OTWARTY · FALA ")]
        [InlineData(-180, "Duzy/Napis | text | BRAK FAL", "TRWA · TRENING GRUPOWY")]
        public void H1_TheWavesLineOpensWithTheGridAndClosesAfterTheLateJoin(int zaSekund, string stan, string kafel)
        {
            Gra.Start();
            string plik = System.IO.Path.Combine(Gra.PanelData, "events.json"), konto = System.IO.Path.Combine(Gra.PanelData, "users/101/events-state.json");
            string dane = System.IO.File.ReadAllText(plik), zapis = System.IO.File.Exists(konto) ? System.IO.File.ReadAllText(konto) : null;
            long start = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + zaSekund * 1000L;
            System.IO.File.WriteAllText(plik, dane.Replace("{ \"id\": \"f1\", \"start_in_min\": 20 }, { \"id\": \"f2\", \"start_in_min\": 50, \"limit\": 30 }", "{ \"id\": \"f1\", \"start_ms\": " + start + " }"));
            try
            {
                Menu();
                Gra.Do("tap Kafel_CardWydarzenia");
                Assert.True(Gra.Shows("TRENING GRUPOWY LIGI"), Gra.Do("screen"));
                if (Gra.Shows("Duzy/Napis | text | ZAPISZ SIĘ", 3)) Gra.Do("tap Duzy");
                Assert.True(Gra.Shows(stan), Gra.Do("screen"));
                Gra.Do("key Escape");
                Assert.True(Gra.Shows("Kafel_CardWydarzenia/Stan | text | " + kafel), Gra.Do("screen"));
            }
            finally { System.IO.File.WriteAllText(plik, dane); if (zapis != null) System.IO.File.WriteAllText(konto, zapis); else System.IO.File.Delete(konto); }
        }

        [Fact]
        public void H1_UnlockWithACode_WrongRefused_RightShowsTheHiddenEvent()
        {
            Menu();
            Gra.Do("tap Kafel_CardWydarzenia");
            Assert.True(Gra.Shows("TRENING GRUPOWY LIGI"), Gra.Do("screen"));
            Gra.Do("tap Wiersz_Wiersz2");   // WYDARZENIE NA KOD
            Gra.Do("type PoleKodu ZLYKOD1"); Gra.Do("tap Sprawdz");
            Assert.True(Gra.Shows("Nie ma etapu z takim kodem", 5f), Gra.Do("screen"));
            Gra.Do("type PoleKodu K7RM3X"); Gra.Do("tap Sprawdz");
            Assert.True(Gra.Shows("ETAP NA KOD"), Gra.Do("screen"));
        }

        // Another account signed in on the Panel: the last account's list goes at once, and its reply still on the way
        // is neither shown nor kept under the new account (jan sees the hidden stage he is signed up for, ola doesn't).
        [Fact]
        public void H1_AnotherAccountSignedInDropsTheLastOnesListAndReplyOnTheWay()
        {
            string konto = System.IO.Path.Combine(Gra.PanelData, "users/101/events-state.json");
            string zapis = System.IO.File.Exists(konto) ? System.IO.File.ReadAllText(konto) : null;
            System.IO.File.WriteAllText(konto, "{ \"etap-kod\": { \"signed\": 1 } }");
            var bridge = Menu();
            var ev = EventsClient.Instance;
            try
            {
                Assert.True(Gra.Until(() => ev.Find("etap-kod") != null && !ev.Loading), Gra.Do("screen"));
                ev.Refresh(true);
                bridge.SendWpLogin("ola", "bieg456");
                bridge.InjectLocal("{\"type\":\"wpauth\",\"logged\":true,\"userId\":102}");   // the Panel's word before jan's list
                Assert.Null(ev.Find("etap-kod"));
                Assert.True(Gra.Until(() => ev.Loaded && !ev.Loading));
                Gra.Frames(30);
                Assert.Null(ev.Find("etap-kod"));
                Assert.DoesNotContain("etap-kod", PlayerPrefs.GetString("bramevel.u102.events", ""));
            }
            finally
            {
                if (zapis != null) System.IO.File.WriteAllText(konto, zapis); else System.IO.File.Delete(konto);
                bridge.SendWpLogin("jan", "rower123");
                Gra.Until(() => ev.UserId == 101, 5f);
            }
        }

        [Fact]
        public void I2_SegmentBoardListsItsTimes()
        {
            Menu();
            SegmentsBootstrap.Screen.Open("petla_parkowa", "Pętla Parkowa");
            Assert.True(Gra.Shows("7:41,2"), Gra.Do("screen"));
        }

        [Fact]
        public void I1_SegmentsTimedInTheRide_NoticesLiveAndTheLeaguesPlaceInTheReport()
        {
            JobsRideTests.RideMenu();
            // Three short stretches from the start line (on a copy of the route's segments): slower than my record,
            // a new record, a place on the podium; the League's board of the first one has Ola ahead of me.
            var plik = System.IO.Path.Combine(Gra.PanelData, "api", "ride", "segments@route=petla_parkowa.json");
            var tablica = System.IO.Path.Combine(Gra.PanelData, "api", "ride", "segments", "t-wolny", "board.json");
            var dane = System.IO.File.ReadAllText(plik);
            System.IO.File.WriteAllText(plik, "{ \"route\": \"petla_parkowa\", \"name\": \"Pętla Parkowa\", \"lead_in_m\": 0, \"loop_m\": 4361, \"logged\": true, \"segments\": ["
                + "{ \"id\": \"t-wolny\", \"type\": \"sprint\", \"name\": \"Wolny odcinek\", \"start_m\": 10, \"end_m\": 40, \"length_m\": 30, \"kom\": { \"time_ms\": 2000, \"name\": \"Ola Nowak\" }, \"me\": { \"time_ms\": 3000, \"rank\": 2 } },"
                + "{ \"id\": \"t-rekord\", \"type\": \"sprint\", \"name\": \"Odcinek rekordu\", \"start_m\": 40, \"end_m\": 70, \"length_m\": 30, \"kom\": { \"time_ms\": 1000, \"name\": \"Ola Nowak\" }, \"me\": { \"time_ms\": 60000, \"rank\": 2 } },"
                + "{ \"id\": \"t-korona\", \"type\": \"sprint\", \"name\": \"Odcinek korony\", \"start_m\": 70, \"end_m\": 100, \"length_m\": 30, \"kom\": { \"time_ms\": 1000, \"name\": \"Ola Nowak\" }, \"podium\": { \"ok\": true, \"all\": [ { \"ms\": 1000 }, { \"ms\": 60000 } ] } } ] }");
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(tablica));
            System.IO.File.WriteAllText(tablica, "{ \"ok\": true, \"list\": [ { \"rank\": 1, \"time_ms\": 2000, \"name\": \"Ola Nowak\" }, { \"rank\": 2, \"time_ms\": 3000, \"uid\": 101 } ] }");
            try
            {
                Rides(() =>
                {
                    JobsRideTests.Go(1);
                    Assert.True(Gra.Shows("DO TWOJEGO REKORDU", 30), Gra.Do("screen"));
                    Assert.True(Gra.Shows("NOWY REKORD OSOBISTY", 30), Gra.Do("screen"));
                    Assert.True(Gra.Shows("SREBRNĄ KORONĘ", 30), Gra.Do("screen"));
                    Gra.Do("key P");
                    Assert.True(Gra.Shows("Jazda stoi"), Gra.Do("screen"));
                    Gra.Do("tap ZAKOŃCZ JAZDĘ");
                    Assert.True(Gra.Shows("miejsce po zapisie"), Gra.Do("screen"));
                    Gra.Do("tap ZAPISZ W LIDZE");
                    Assert.True(Gra.Until(() => System.Text.RegularExpressions.Regex.IsMatch(Gra.Do("screen"), @"\d+\. miejsce")), Gra.Do("screen"));   // the league's place replaces the note
                });
                Assert.Contains("\"uid\": 101", System.IO.File.ReadAllText(tablica.Replace("t-wolny", "t-rekord")));   // the new record is on the league's board
            }
            finally { System.IO.File.WriteAllText(plik, dane); foreach (var t in new[] { "t-wolny", "t-rekord", "t-korona" }) System.IO.File.Delete(tablica.Replace("t-wolny", t)); }
        }

        [Fact]
        public void G4_FtpResultShownOverTheReportAndApplied_StoredLocallyAndOnTheAccount()
        {
            var bridge = Menu();
            var sent = new System.Collections.Generic.List<string>();
            bridge.OnSend += s => { if (s.Contains("wpsetprofile")) sent.Add(s); };
            UnityEngine.Object.FindFirstObjectByType<FtpResultPanel>(FindObjectsInactive.Include).transform.root.gameObject.SetActive(true);   // the ride's HUD
            FtpTestRun.Begin(FtpProtocol.Ftp20);
            for (int s = 0; s < 2460; s++) FtpTestRun.Sample(s, 260f);
            FtpTestRun.Finish(2460, null);
            bridge.InjectLocal("{\"type\":\"result\",\"timeSec\":2460,\"avgW\":180}");   // the ride's end: the test's card and the report
            FtpTestRun.End();
            Assert.True(Gra.Shows("PODSUMOWANIE JAZDY") && Gra.Shows("247 W"), Gra.Do("screen"));
            Assert.DoesNotContain("covered", Gra.Do("tap BtnApply"));
            Assert.Equal(247f, PlayerPrefs.GetFloat("bramevel.ftp", 0f));
            var konto = System.IO.Path.Combine(Gra.PanelData, "users", "101", "profile.json");
            try { Assert.True(Gra.Until(() => System.IO.File.ReadAllText(konto).Contains("\"profileFtp\": 247")), string.Join("\n", sent)); }
            finally { bridge.SendWpSetProfile(PlayerPrefs.GetFloat("bramevel.weightKg", 0f), 230f); Gra.Until(() => System.IO.File.ReadAllText(konto).Contains("\"profileFtp\": 230")); }   // the account as other tests find it
        }
    }
}
