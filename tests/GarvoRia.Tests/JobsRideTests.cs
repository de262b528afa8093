using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace GarvoRia.Tests
{
    // F1–F6, J1–J4: a ride from the home screen with the stand-in trainer, to the report.
    public class JobsRideTests
    {
        static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");
        static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>(FindObjectsInactive.Include);

        // Signed in as jan, the trainer paired on the sensors page, the ride menu open (JEDŹ on the home screen).
        internal static void RideMenu()
        {
            JobsSensorsRoutesTests.Wejdz();
            JobsSensorsRoutesTests.Paruj("GARVORIA TRAINER (STAND-IN) · FTMS");
            Gra.Do("tap GOTOWE");
            Assert.True(Gra.Shows("trenażer połączony"), Gra.Do("screen"));
            Gra.Do("tap Jedz");
            Assert.True(Gra.Shows("OPCJE JAZDY"), Gra.Do("screen"));
        }

        internal static List<BridgeMsg> Go(int seconds, string jedz = "BlokPrawy/Jedz")
        {
            var tele = new List<BridgeMsg>();
            Find<BridgeClient>().OnTelemetry += m => tele.Add(m);
            // JEDŹ takes the tap once the ride menu has settled; a started ride has no such button any more.
            Assert.True(Gra.Until(() => Gra.Do("tap " + jedz) != null && Gra.Shows("CZAS JAZDY", 3), 12), Gra.Do("screen"));
            Assert.True(Gra.Until(() => tele.Count(m => !m.paused) >= seconds, seconds + 5));
            return tele;
        }

        internal static List<BridgeMsg> RideToReport(int seconds = 3)
        {
            RideMenu();
            var tele = Go(seconds);
            Gra.Do("key P");
            Assert.True(Gra.Shows("Jazda stoi"), Gra.Do("screen"));
            Gra.Do("tap ZAKOŃCZ JAZDĘ");
            Assert.True(Gra.Shows("PODSUMOWANIE JAZDY"), Gra.Do("screen"));
            return tele;
        }

        [Fact]
        public void F1_F5_J1_FreeRideGearsPauseEndAndTheReportMatchesTheTelemetry()
        {
            RideMenu();
            var tele = Go(20);   // past 100 m: XP for it would show in the account's whole XP
            int bieg = tele[^1].gear;
            Gra.Do("key UpArrow");
            Assert.True(Gra.Until(() => tele.Count > 0 && tele[^1].gear == bieg + 1), "the trainer's gear did not follow");
            Gra.Do("key P");
            Assert.True(Gra.Shows("Jazda stoi"), Gra.Do("screen"));
            Assert.True(Gra.Until(() => tele[^1].paused, 4), "the Panel did not pause the ride");
            Gra.Do("tap ZAKOŃCZ JAZDĘ");
            Assert.True(Gra.Shows("PODSUMOWANIE JAZDY"), Gra.Do("screen"));
            var jazda = tele.Where(m => !m.paused).ToList();
            string ekran = Gra.Do("screen");
            Assert.Contains(MenuNowe.Czas(jazda[^1].t), ekran);
            Assert.Contains(Mathf.RoundToInt(jazda.Average(m => m.power)) + " W", ekran);
            Assert.Contains((jazda[^1].RideD / 1000f).ToString("0.00", Pl) + " km", ekran);
            float tydzien = RideLog.WeekTimeSec, xp = RideLog.Xp;
            Gra.Do("tap ZAPISZ W LIDZE");
            Assert.True(Gra.Shows("Jazda zapisana na koncie Ligi"), Gra.Do("screen"));
            Assert.True(Gra.Until(() => RideLog.WeekTimeSec > tydzien), "the account's stats did not follow the save");
            // under 60 s: no XP in the report, none on the account
            Assert.Contains("bez XP (za krótko)", ekran);
            Assert.Equal(xp, RideLog.Xp);
        }

        [Fact]
        public void F1_HudNumbersFollowTheTelemetry_HHidesTheGraph()
        {
            RideMenu();
            var tele = Go(2);
            Assert.True(Gra.Until(() => Gra.Do("screen").Contains("hnMocLicz | text | " + Mathf.RoundToInt(tele[^1].power3s))), Gra.Do("screen"));
            // The route's name, the starting gear, the graph's now-marker; the distance left to the route's end.
            string ekran = Gra.Do("screen");
            foreach (var s in new[] { "hnTrasaN | text | PĘTLA PARKOWA", "GearPanel/Gear | text | 12", "hnTeraz | text | TERAZ" }) Assert.Contains(s, ekran);
            float trasa = Find<RouteManager>().CurrentPath.TotalLength;
            Assert.True(Gra.Until(() => Mathf.Abs(float.Parse(System.Text.RegularExpressions.Regex.Match(Gra.Do("screen"), @"hnD \| text \| ([\d,]+)").Groups[1].Value, Pl) - (trasa - tele[^1].d) / 1000f) < 0.015f), Gra.Do("screen"));
            // The averages under the graph over the ride's time (each step at most 2 s; cadence over its readings); no heart-rate strap.
            string Sr(System.Func<BridgeMsg, float> f, bool odczyty) { float w = 0f, t = 0f; for (int i = 1; i < tele.Count; i++) { float dt = Mathf.Min(2f, tele[i].t - tele[i - 1].t); if (dt > 0f && (!odczyty || f(tele[i]) > 0f)) { w += f(tele[i]) * dt; t += dt; } } return Mathf.RoundToInt(w / t).ToString(); }
            Assert.True(Gra.Until(() => { string e = Gra.Do("screen"); return e.Contains("hnDSr0 | text | –") && e.Contains("hnDSr1 | text | " + Sr(m => m.power3s, false) + "\n") && e.Contains("hnDSr2 | text | " + Sr(m => m.cadence, true) + "\n"); }), Gra.Do("screen"));
            Gra.Do("key H");
            Assert.DoesNotContain("GraphPanel/", Gra.Do("screen"));
        }

        // A start in the route's middle: the distance left counts from the place on the route, not from the distance ridden.
        [Fact]
        public void F1_HudDistanceLeftFromAStartInTheRoutesMiddle()
        {
            RideMenu();
            Assert.True(Gra.Until(() => Gra.Do("tap ZakTrasa") + Gra.Do("tap Opcja_start") + Gra.Do("tap Wskażesz miejsce na mapie trasy") != null
                && Gra.Shows("START · km 2,2", 1), 10), Gra.Do("screen"));
            var tele = Go(2, "BlokRama/Jedz");
            float trasa = Find<RouteManager>().CurrentPath.TotalLength;
            Assert.True(Gra.Until(() => Mathf.Abs(float.Parse(System.Text.RegularExpressions.Regex.Match(Gra.Do("screen"), @"hnD \| text \| ([\d,]+)").Groups[1].Value, Pl) - (trasa - tele[^1].d) / 1000f) < 0.015f), Gra.Do("screen"));
        }

        [Fact]
        public void F1_WithoutATrainerJedzSaysWhyOnTheSensorsPage()
        {
            Gra.Start();
            Gra.SignIn();
            Gra.Do("tap Jedz");
            Assert.True(Gra.Until(() => Gra.Do("tap BlokPrawy/Jedz") != null && Gra.Shows("Podłącz trenażer, żeby wystartować", 3), 12), Gra.Do("screen"));
        }

        // The old menu (menu2.txt with 0 in the data folder): the trainer paired on the old sensors page, JEDŹ TERAZ.
        [Fact]
        public void F1_OldMenu_JedzTerazStartsARide()
        {
            Gra.Start(dir => File.WriteAllText(Path.Combine(dir, "menu2.txt"), "0"));
            Gra.SignIn();
            Gra.Do("tap CardTrainer");
            Assert.True(Gra.Shows("GARVORIA TRAINER"), Gra.Do("screen"));
            Gra.Do("tap GARVORIA TRAINER");
            Assert.True(Gra.Until(() => Find<MainMenuController>().TrainerConnected));
            Gra.Do("key Escape");
            Gra.Do("tap JEDŹ TERAZ");
            Gra.Do("tap BtnGo");
            Assert.True(Gra.Shows("CZAS JAZDY"), Gra.Do("screen"));
        }

        [Fact]
        public void F2_F3_DifficultyAndGroupBotsReachTheRide()
        {
            RideMenu();
            Gra.Do("tap Wiersz_opor"); Gra.Do("tap 50 %");
            Gra.Do("tap ZakTrasa"); Assert.True(Gra.Shows("BOTY NA TRASIE"));
            Gra.Do("tap Opcja_bots"); Assert.True(Gra.Shows("Po dwóch"));
            Gra.Do("tap GRUPA"); Gra.Do("tap Okno/Zamknij");
            var wyslane = new List<string>();
            Find<BridgeClient>().OnSend += s => wyslane.Add(s);
            Go(1, "BlokRama/Jedz");
            Assert.Contains(wyslane, s => s.Contains("\"type\":\"configure\"") && s.Contains("\"diff\":50,"));
            var boty = new NpcRiders.RiderSnapshot[8];
            Assert.True(Gra.Until(() => Find<NpcRiders>().FillSnapshots(boty) == 3, 5), NpcRiders.RideMode + " " + Find<NpcRiders>().FillSnapshots(boty));
            Assert.All(boty.Take(3), b => Assert.True(b.grupa));
        }

        // SKUPIENIE: the world sends no other riders (Ola rides this route).
        [Fact]
        public void F2_SoloRidesWithoutOtherRiders()
        {
            RideMenu();
            Gra.Do("tap ZakTrasa"); Assert.True(Gra.Shows("SKUPIENIE"));
            Gra.Do("tap Opcja_solo"); Assert.True(Gra.Shows("boty i duszek zostają"));
            Gra.Do("tap WŁĄCZONE"); Gra.Do("tap Okno/Zamknij");
            var swiat = new List<BridgeMsg>();
            Find<BridgeClient>().OnWorld += m => swiat.Add(m);
            Go(3, "BlokRama/Jedz");
            Assert.NotEmpty(swiat);
            Assert.All(swiat, m => Assert.Empty(m.riders));
        }

        // The session lost in the ride's report: the ride saved from it waits on the Panel and goes to its account at that
        // account's next sign-in, by password or the browser's code (not to Ola's, who signs in first), with its kcal from the average power.
        [Fact]
        public void J1_RideSavedWithTheSessionLostGoesToTheAccountAtTheNextSignIn()
        {
            RideToReport();
            string dir = Path.Combine(Gra.PanelData, "users/101/rides"), ola = Path.Combine(Gra.PanelData, "users/102/rides");
            var were = Directory.GetFiles(dir);
            try
            {
                Gra.Panel("lost");
                Assert.True(Gra.Shows("wynik zapisze się na tym urządzeniu"), Gra.Do("screen"));
                Gra.Do("tap ZAPISZ W LIDZE");
                Assert.True(Gra.Shows("Jazda zapisana lokalnie"), Gra.Do("screen"));
                Gra.Do("tap MENU GŁÓWNE");
                Assert.True(Gra.Until(() => !LoginGate.Current.Unlocked, 10), Gra.Do("screen"));
                Assert.Equal(were, Directory.GetFiles(dir));
                if (Gra.Shows("NOWY PRZEDMIOT", 2)) Gra.Do("tap ZAMKNIJ");
                Gra.Do("type EmailInput ola"); Gra.Do("type PassInput bieg456"); Gra.Do("tap BtnEnter");
                Assert.True(Gra.Until(() => LoginGate.Current.Unlocked), Gra.Do("screen"));
                Gra.Panel("lost");
                Assert.True(Gra.Until(() => !LoginGate.Current.Unlocked, 10), Gra.Do("screen"));
                Assert.False(Directory.Exists(ola), "the ride went to Ola's account");
                if (Gra.Shows("NOWY PRZEDMIOT", 2)) Gra.Do("tap ZAMKNIJ");
                // Jan signs in through the browser's code
                Gra.Do("tap ZALOGUJ PRZEZ PRZEGLĄDARKĘ");
                Assert.True(Gra.Until(() => System.Text.RegularExpressions.Regex.IsMatch(Gra.Do("screen"), @"GR\d+-\d{4}")), Gra.Do("screen"));
                Gra.Panel($"browser {System.Text.RegularExpressions.Regex.Match(Gra.Do("screen"), @"GR\d+-\d{4}").Value} jan rower123");
                Assert.True(Gra.Until(() => Directory.GetFiles(dir).Length > were.Length), Gra.Do("screen"));
                var r = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Directory.GetFiles(dir).Except(were).Single()));
                Assert.True((double)r["kcal"] > 0);
                Assert.Equal(Math.Round((int)r["avgW"] * (double)r["timeSec"] / 1000), (double)r["kcal"]);
            }
            finally
            {
                foreach (var f in Directory.GetFiles(dir).Except(were)) File.Delete(f);
                if (Directory.Exists(ola)) Directory.Delete(ola, true);
            }
        }

        [Fact]
        public void F6_OtherRidersOnTheRouteShowInTheList()
        {
            RideMenu();
            Go(1);
            Assert.True(Gra.Shows("OLA NOWAK", 20), Gra.Do("screen"));
        }

        // F4: the route data's cycle of parts is a full route; its parts come down from the route page and JEDŹ PEŁNĄ TRASĘ rides them in order.
        // A series (KILKA TRAS) from KONTYNUUJ near part 1's end is saved on the route and at the place where it ended: its last part's; its average heart rate skips a part ridden without the strap.
        [Fact]
        public void F4_TheFullRouteRidesItsParts()
        {
            Gra.Start();   // the Panel and its data
            string dir = Path.Combine(Gra.PanelData, "users/101/rides"), dawna = Path.Combine(dir, "20200101120000.json");
            File.WriteAllText(dawna, "{ \"rideId\": \"20200101120000\", \"routeId\": \"nawrot_dolina\", \"startUtc\": \"2020-01-01T12:00:00Z\", \"date\": \"2020-01-01 13:00\", \"timeSec\": 600, \"endM\": 5800 }");
            var were = Directory.GetFiles(dir);
            RideMenu();
            Gra.Do("tap ZakTrasa");
            Assert.True(Gra.Until(() => Gra.Do("tap Pelna_trasy treningowe") != null && Gra.Shows("POBIERZ CZĘŚCI: 2 Z 2", 2), 10), Gra.Do("screen"));
            Gra.Do("tap POBIERZ CZĘŚCI: 2 Z 2");
            Go(1, "JEDŹ PEŁNĄ TRASĘ");
            Assert.True(KilkaTrasJazda.Pelna);
            Assert.Equal(new[] { "petla_parkowa", "nawrot_dolina" }, KilkaTrasJazda.Plan);
            try
            {
                Gra.Do("key P");
                Assert.True(Gra.Shows("Jazda stoi"), Gra.Do("screen"));
                Gra.Do("tap ZAKOŃCZ JAZDĘ");
                Assert.True(Gra.Until(() => Gra.Do("tap NIE ZAPISUJ") + Gra.Do("tap MENU GŁÓWNE") != null && Gra.Shows("Menu2/Rama/BlokLewy/Jedz", 1), 10), Gra.Do("screen"));
                Gra.Do("tap Jedz");
                Assert.True(Gra.Until(() => Gra.Do("tap ZakTrasa") + Gra.Do("type Szukaj dolin") + Gra.Do("tap Trasa_nawrot_dolina") != null
                    && Gra.Shows("KONTYNUUJ KM 5,8", 1), 10), Gra.Do("screen"));
                Gra.Do("tap Opcja_kilka"); Gra.Do("tap Do 6 tras po kolei, jeden plik .FIT"); Gra.Do("type Szukaj parkowa"); Gra.Do("tap Trasa_petla_parkowa");
                Assert.True(Gra.Shows("2 TRASY"), Gra.Do("screen"));
                Gra.Do("tap Okno/Zamknij");
                // part 1 without the heart-rate strap, part 2 with the strap paired on the pause's CZUJNIKI
                var tele = Go(1, "BlokRama/Jedz");
                Assert.True(Gra.Until(() => KilkaTrasJazda.Idx == 1 && !KilkaTrasJazda.Przejscie && tele[^1].d < 100 && tele[^1].t > 1 && Gra.Shows("CZAS JAZDY", 1), 90), Gra.Do("screen"));
                Assert.DoesNotContain(tele, m => m.hr > 0);
                // (the pause takes the key once the next part's card has gone)
                Assert.True(Gra.Until(() => Gra.Do("key P") != null && Gra.Shows("Jazda stoi", 2), 20), Gra.Do("screen"));
                Gra.Do("tap CZUJNIKI");
                JobsSensorsRoutesTests.Paruj("HR STRAP (STAND-IN)", "Kafel_Hr");
                Gra.Do("tap WRÓĆ DO JAZDY");   // the sensors page's button in a ride
                Assert.True(Gra.Until(() => tele.Count(m => !m.paused && m.hr > 0) >= 5, 20), Gra.Do("screen"));
                Gra.Do("key P");
                Assert.True(Gra.Shows("Jazda stoi"), Gra.Do("screen"));
                Gra.Do("tap ZAKOŃCZ JAZDĘ");
                Assert.True(Gra.Shows("PODSUMOWANIE JAZDY"), Gra.Do("screen"));
                var linie = Gra.Do("screen").Split('\n');
                string srednie = linie[Array.FindIndex(linie, l => l.EndsWith("| TĘTNO ŚREDNIE")) + 1];
                Assert.True(Gra.Until(() => Gra.Do("tap ZAPISZ W LIDZE") != null && Gra.Shows("Jazda zapisana na koncie Ligi", 1), 10), Gra.Do("screen"));
                var r = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Directory.GetFiles(dir).Except(were).Single()));
                Assert.Equal(("petla_parkowa", 0.0), ((string)r["routeId"], (double)r["startM"]));
                Assert.InRange((double)r["endM"], tele[^1].d - 1, tele[^1].d + 1);
                // the report's average heart rate skips the part without it, as the Panel's saved ride does
                Assert.True((int)r["avgHr"] > 0);
                Assert.EndsWith("| " + (int)r["avgHr"] + " bpm", srednie);
            }
            finally { foreach (var f in Directory.GetFiles(dir).Except(were)) File.Delete(f); File.Delete(dawna); }
        }

        // F2, A3: where a ride ended is offered as KONTYNUUJ at the next start on that route.
        [Fact]
        public void F2_KontynuujIsOfferedWhereTheLastRideEnded()
        {
            RideMenu();
            // the start in the route's middle (a modal fading out may take a tap)
            Assert.True(Gra.Until(() => Gra.Do("tap ZakTrasa") + Gra.Do("tap Opcja_start") + Gra.Do("tap Wskażesz miejsce na mapie trasy") != null
                && Gra.Shows("START · km 2,2", 1), 10), Gra.Do("screen"));
            Go(2, "BlokRama/Jedz");
            Gra.Do("key P");
            Assert.True(Gra.Shows("Jazda stoi"), Gra.Do("screen"));
            Gra.Do("tap ZAKOŃCZ JAZDĘ");
            Assert.True(Gra.Shows("NIE ZAPISUJ"), Gra.Do("screen"));
            Gra.Do("tap NIE ZAPISUJ");
            Assert.True(Gra.Until(() => Gra.Do("tap MENU GŁÓWNE") != null && Gra.Shows("Menu2/Rama/BlokLewy/Jedz", 1), 8), Gra.Do("screen"));
            Assert.True(Gra.Until(() => Gra.Do("tap Jedz") + Gra.Do("tap ZakTrasa") != null && Gra.Shows("KONTYNUUJ KM 2,", 1), 10), Gra.Do("screen"));
        }

        [Fact]
        public void J2_J3_J4_FitExportGraphicAndFeedbackFromTheReport()
        {
            RideToReport(4);
            Gra.Do("type Feedback Za mało podjazdów"); Gra.Do("tap WYŚLIJ");
            Assert.True(Gra.Shows("Opinia wysłana"), Gra.Do("screen"));
            Gra.Do("tap EKSPORTUJ TRENING .FIT");
            Assert.True(Gra.Shows("ZAPISANO"), Gra.Do("screen"));
            var fit = Directory.GetFiles(Application.persistentDataPath, "*.fit", SearchOption.AllDirectories).Single();
            FitRulesTests.AssertFit(File.ReadAllBytes(fit));
            Gra.Do("tap WYGENERUJ GRAFIKĘ"); Gra.Do("tap ZAPISZ W OBRAZACH");
            Assert.True(Gra.Shows("Zapisano:"), Gra.Do("screen"));
            Assert.Single(Directory.GetFiles(Application.persistentDataPath, "*.png", SearchOption.AllDirectories));
        }
    }

    public class FitRulesTests
    {
        // FIT: 14-byte header ".FIT" with the data size and its CRC, records, the file's CRC at the end.
        internal static void AssertFit(byte[] b)
        {
            Assert.Equal(14, b[0]);
            Assert.Equal(".FIT", System.Text.Encoding.ASCII.GetString(b, 8, 4));
            Assert.Equal(b.Length - 16, System.BitConverter.ToInt32(b, 4));
            Assert.Equal(Crc(b.Take(12)), System.BitConverter.ToUInt16(b, 12));
            Assert.Equal(Crc(b.Take(b.Length - 2)), System.BitConverter.ToUInt16(b, b.Length - 2));
        }

        static ushort Crc(IEnumerable<byte> data)
        {
            ushort[] t = { 0x0000, 0xCC01, 0xD801, 0x1400, 0xF001, 0x3C00, 0x2800, 0xE401, 0xA001, 0x6C00, 0x7800, 0xB401, 0x5000, 0x9C01, 0x8801, 0x4400 };
            ushort c = 0;
            foreach (byte x in data)
            {
                c = (ushort)((c >> 4) ^ t[c & 0xF] ^ t[x & 0xF]);
                c = (ushort)((c >> 4) ^ t[c & 0xF] ^ t[x >> 4]);
            }
            return c;
        }

        [Theory]
        [InlineData(false, 0)]
        [InlineData(true, 0)]
        [InlineData(false, 90)]
        public void FitWriter_BuildsAValidFile(bool bieg, int sekund)
        {
            byte[] Fit(int n) => FitWriter.Build(new FitWriter.Ride { samples = Enumerable.Range(1, n).Select(i => new FitWriter.Sample { t = i, power = 200, hr = 140, cadence = 90, speed = 9, dist = 9 * i, alt = 100 }).ToList(),
                startUtc = System.DateTime.UtcNow, bieg = bieg, totalTimeSec = n, totalDistM = 9 * n, avgW = 200, maxW = 200, avgHr = 140, maxHr = 140, avgCad = 90, maxCad = 90 });
            var b = Fit(sekund);
            AssertFit(b);
            Assert.True(Fit(sekund + 1).Length >= b.Length + 10, "every sample a record");
        }
    }
}
