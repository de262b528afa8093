using GarvoRia;
using UnityEngine;
using Xunit;

namespace GarvoRia.Tests
{
    // K1, L1-L6: garage, settings, language, Esc, home status, notices, through the Player's input lines.
    public class JobsGarageSettingsTests
    {
        // Through the sign-in gate, the discipline prompt and the sensors page to the home page.
        static void Menu()
        {
            Gra.Start();
            Assert.True(Gra.Until(() =>
            {
                var s = Gra.Do("screen");
                if (s.Contains("Card/BtnEnter")) { Gra.Do("type EmailInput jan"); Gra.Do("type PassInput rower123"); Gra.Do("tap BtnEnter"); }
                else if (s.Contains("Karta_Jazda/Guzik")) Gra.Do("tap Karta_Jazda/Guzik");
                else if (s.Contains("SensorsPanel/EkranNowy")) Gra.Do("tap BlokP/Gotowe");
                else return s.Contains("Kafel_CardGaraz");
                return false;
            }, 30), Gra.Do("screen"));
        }

        [Fact]
        public void K1_GarageChoiceIsWornSavedAndSentToTheAccount()
        {
            Menu();
            Gra.Do("tap Kafel_CardGaraz");
            Assert.True(Gra.Shows("Panel/Naglowek | text | STRÓJ"), Gra.Do("screen"));
            Gra.Do("tap Wiersz_Kat1");
            Assert.True(Gra.Shows("Panel/Naglowek | text | KASK"));
            Gra.Do("tap LUSTRO NIEBIESKIE");
            Assert.Equal("lustro:niebieskie", PlayerPrefs.GetString("bramevel.garage.okulary", ""));
            Assert.True(Gra.Until(() => File.ReadAllText(Path.Combine(Gra.PanelData, "users/101/posted/ride/prefs.json")).Contains("lustro:niebieskie")));
        }

        [Fact]
        public void L1_QualityAndFrameLimitApplyAtOnce()
        {
            Menu();
            Gra.Do("tap Kafel_CardUstawienia");
            Gra.Do("tap Jakosc2");
            Gra.Do("tap Fps3");
            Assert.Equal(2, PlayerPrefs.GetInt("bramevel.quality", -1));
            Assert.Equal(30, Application.targetFrameRate);
            Assert.True(Gra.Shows("Tag0/T | text | WYSOKA", 2), Gra.Do("screen"));
        }

        [Fact]
        public void L2_MenuMusicVolumeFollowsTheSoundPage()
        {
            Menu();
            Gra.Do("tap Kafel_CardUstawienia");
            Gra.Do("tap Wiersz_Wybor1");
            Gra.Do("tap Muzyka_5");
            Assert.True(Gra.Shows("Muzyka_W | text | 100 %", 2), Gra.Do("screen"));
            Assert.Equal(1f, PlayerPrefs.GetFloat(MenuMusic.KeyVol, 0f), 2);
        }

        [Fact]
        public void L3_EnglishFlagRetranslatesTheMenuAndBack()
        {
            Menu();
            try
            {
                Gra.Do("tap FlagaEN");
                Assert.Equal("en", PlayerPrefs.GetString("bramevel.lang", ""));
                Assert.True(Gra.Until(() => !Gra.Do("screen").Contains("WYJDŹ Z GRY"), 2), Gra.Do("screen"));
            }
            finally { Gra.Do("tap FlagaPL"); }
            Assert.True(Gra.Shows("WYJDŹ Z GRY", 2));
        }

        [Fact]
        public void L4_EscClosesTheTopPage()
        {
            Menu();
            Gra.Do("tap Kafel_CardGaraz");
            Assert.True(Gra.Shows("GaragePanel/EkranNowy"));
            Gra.Do("key Escape");
            Assert.True(Gra.Until(() => !Gra.Do("screen").Contains("GaragePanel/EkranNowy"), 3));
        }

        // The account's newest ride (the suite's rides are saved on the same Panel data), and the riders on the routes.
        [Fact]
        public void L5_HomeShowsLastRideAndRidersOnline()
        {
            Menu();
            var jazdy = Directory.GetFiles(Path.Combine(Gra.PanelData, "users/101/rides"), "*.json").Select(f => System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(f))).ToList();
            string data = jazdy.Max(j => (string)j["date"]);
            var wiersze = jazdy.Where(j => (string)j["date"] == data)
                .Select(j => $"Ostatnia/T | text | {j["name"]} · {Math.Round((double)j["distanceM"] / 1000, 2).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',')} km").ToList();
            Assert.True(Gra.Until(() => wiersze.Any(Gra.Do("screen").Contains)), Gra.Do("screen"));
            Assert.True(Gra.Shows("Teraz/T | text | "));
        }
    }
}
