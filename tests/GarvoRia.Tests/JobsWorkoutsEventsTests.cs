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
            var bridge = Menu();
            bridge.SendBtSelect("TR-01");   // the trainer, as the sensors page picks it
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
    }

    public class FtpRulesTests
    {
        // Ramp: 75 % of the best minute, valid after 3 full ramp minutes; 20 min: 95 % of the 20-minute average.
        [Theory]
        [InlineData(FtpProtocol.Full, 360 + 240, 200f, true, 150)]
        [InlineData(FtpProtocol.Full, 360 + 120, 200f, false, 150)]
        [InlineData(FtpProtocol.Lite, 360 + 300, 100f, true, 75)]
        [InlineData(FtpProtocol.Ftp20, 1260 + 1200, 260f, true, 136)]
        [InlineData(FtpProtocol.Ftp20, 1260 + 600, 260f, false, 148)]
        public void Finish_TakesFtpFromTheProtocolsFormula(FtpProtocol p, int seconds, float watts, bool valid, int ftp)
        {
            FtpTestRun.Begin(p);
            for (int s = 0; s < seconds; s++) FtpTestRun.Sample(s, s < seconds - 120 ? watts * 0.5f : watts);
            var o = FtpTestRun.Finish(seconds, null);
            FtpTestRun.End();
            Assert.Equal(valid, o.valid);
            Assert.Equal(ftp, o.ftpW);
        }
    }
}
