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

        // Signed in as jan, the trainer paired through the menu, the ride menu open (JEDŹ on the home screen).
        internal static void RideMenu()
        {
            Gra.Start();
            Gra.SignIn();
            Find<MainMenuController>().UiPairTrainer();
            Find<BridgeClient>().SendBtSelect("TR-01");
            if (Gra.Shows("GOTOWE", 2f)) Gra.Do("tap GOTOWE");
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
            var tele = Go(2);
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
            Gra.Do("tap ZAPISZ W LIDZE");
            Assert.True(Gra.Shows("Jazda zapisana na koncie Ligi"), Gra.Do("screen"));
        }

        [Fact]
        public void F1_HudNumbersFollowTheTelemetry_HHidesTheGraph()
        {
            RideMenu();
            var tele = Go(2);
            Assert.True(Gra.Until(() => Gra.Do("screen").Contains("hnMocLicz | text | " + Mathf.RoundToInt(tele[^1].power3s))), Gra.Do("screen"));
            Gra.Do("key H");
            Assert.DoesNotContain("GraphPanel/", Gra.Do("screen"));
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
            Go(1, "BlokRama/Jedz");
            Assert.Equal(50, RideOptions.Active.DiffPct);
            var boty = new NpcRiders.RiderSnapshot[8];
            Assert.True(Gra.Until(() => Find<NpcRiders>().FillSnapshots(boty) == 3, 5), NpcRiders.RideMode + " " + Find<NpcRiders>().FillSnapshots(boty));
            Assert.All(boty.Take(3), b => Assert.True(b.grupa));
        }

        [Fact]
        public void F6_OtherRidersOnTheRouteShowInTheList()
        {
            RideMenu();
            Go(1);
            Assert.True(Gra.Shows("OLA NOWAK", 20), Gra.Do("screen"));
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
            var png = Directory.GetFiles(Application.persistentDataPath, "*.png", SearchOption.AllDirectories).Single();
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(png).Take(4));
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
            var probki = Enumerable.Range(1, sekund).Select(i => new FitWriter.Sample { t = i, power = 200, hr = 140, cadence = 90, speed = 9, dist = 9 * i, alt = 100 }).ToList();
            var b = FitWriter.Build(new FitWriter.Ride { samples = probki, startUtc = System.DateTime.UtcNow, bieg = bieg, totalTimeSec = sekund, totalDistM = 9 * sekund, avgW = 200, maxW = 200, avgHr = 140, maxHr = 140, avgCad = 90, maxCad = 90 });
            AssertFit(b);
            Assert.True(b.Length > 16 + sekund * 10, "every sample a record");
        }
    }
}
