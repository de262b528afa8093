using System.Text.RegularExpressions;
using GarvoRia;
using UnityEngine;
using Xunit;

namespace GarvoRia.Tests
{
    // K1, L1-L6: garage, settings, language, Esc, home status, notices, through the Player's input lines.
    public class JobsGarageSettingsTests
    {
        // Through the sign-in gate, the discipline prompt and the sensors page to the home page; with strony, in English
        // (the sign-in card's flag) and each screen on the way kept there.
        static void Menu(System.Text.StringBuilder strony = null)
        {
            Gra.Start();
            if (strony != null && Gra.Shows("FlagaEN")) Gra.Do("tap FlagaEN");
            Assert.True(Gra.Until(() =>
            {
                var s = Gra.Do("screen");
                strony?.Append(s);
                if (s.Contains("Card/BtnEnter")) { Gra.Do("type EmailInput jan"); Gra.Do("type PassInput rower123"); Gra.Do("tap BtnEnter"); }
                else if (s.Contains("Karta_Jazda/Guzik")) Gra.Do("tap Karta_Jazda/Guzik");
                else if (s.Contains("SensorsPanel/EkranNowy")) Gra.Do("tap BlokP/Gotowe");
                else return s.Contains("Kafel_CardGaraz");
                return false;
            }, 30), Gra.Do("screen"));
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
            Gra.Do("tap Rozdz2"); Gra.Do("tap Rozdz0");   // 1280×720, then the list's first entry again
            Assert.Equal(1920, Screen.width);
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

        // Issue 22, 28, 32, 35: in English, the sign-in card, the discipline prompt, the sensors page, the home's first screen (the
        // PROFILE tile of an incomplete profile), a notice (a lost silver crown), the events page and its code panel, the workouts'
        // library and builder, the garage, the profile's tabs, the ride options' windows, a segment board and the ride's report keep
        // no Polish letter and no word of the dictionary's Polish side (none of "SIGN IN SIĘ", "NIE CONNECTED", "DYSCYPLINA: CYCLING",
        // "MINE DANE") outside the League's and the routes' names, which stay whole (no "Loop nad jeziorem", "CLIMB W PARKU",
        // "Loop Parkowa", "Segment korony").
        [Fact]
        public void L3_EnglishPagesShowWholeTextsNeverHalf()
        {
            var strony = new System.Text.StringBuilder();
            string kom = null, korony = Path.Combine(Gra.PanelData, "users/101/api/ride/segments/utracone-korony.json"), zloto = File.ReadAllText(korony);
            string profil = Path.Combine(Gra.PanelData, "users/101/profile.json"), jan = File.ReadAllText(profil);
            File.WriteAllText(korony, zloto.Replace("\"okres\": \"all\", \"miejsce\": 1", "\"okres\": \"month\", \"miejsce\": 2"));   // a silver crown of 30 days lost
            File.WriteAllText(profil, jan.Replace("\"profileGender\": \"M\"", "\"profileGender\": \"\""));   // no gender: the home's PROFILE tile of an incomplete profile
            try
            {
                Menu(strony);
                Assert.True(Gra.Until(() => (kom = Gra.Do("screen")).Contains("YOUR SILVER CROWN WAS TAKEN") && kom.Contains("CardProfil/Stan | text | complete your profile · 75\u00A0%"), 30), kom);
            }
            finally { File.WriteAllText(korony, zloto); File.WriteAllText(profil, jan); }
            strony.Append(kom);
            Gra.Do("tap Kafel_CardWydarzenia");   // the events page: the training signed up for (YOUR START, its route as the event names it), the code panel
            Gra.Do("tap TRENING GRUPOWY LIGI");
            if (Gra.Shows("Duzy/Napis | text | SIGN UP", 5)) Gra.Do("tap Duzy");
            Assert.True(Gra.Shows("Warunek7/W | text | Pętla Parkowa"), Gra.Do("screen"));
            strony.Append(Gra.Do("screen"));
            Gra.Do("tap Wypisz"); Gra.Do("tap EVENT BY CODE");
            Assert.True(Gra.Shows("Sprawdz/Napis"), Gra.Do("screen"));
            strony.Append(Gra.Do("screen"));
            Gra.Do("tap EventsCanvas/EkranNowy/Rama/Wstecz");
            Gra.Do("tap Kafel_CardTreningi");   // the workouts' library, then jan's own workout in the builder
            Assert.True(Gra.Shows("ZakKreator"), Gra.Do("screen"));
            strony.Append(Gra.Do("screen"));
            Gra.Do("tap W_test-ftp-pelny");   // its zone legend names Z3 by the zone (TEMPO), not the run's PACE
            Assert.True(Gra.Shows("Legenda/L2 | text | Z3 TEMPO · "), Gra.Do("screen"));
            Assert.True(Gra.Until(() => Gra.Do("tap W_wk-sweetspot") != null && Gra.Do("tap KolP/Panel/Edytuj") != null && Gra.Shows("PanelBlok/Usun", 1), 10), Gra.Do("screen"));
            strony.Append(Gra.Do("screen"));
            Gra.Do("tap WorkoutsPanel/EkranNowy/Rama/Wstecz"); Gra.Do("tap WorkoutsPanel/EkranNowy/Rama/Wstecz");
            Gra.Do("tap Kafel_CardGaraz");
            Assert.True(Gra.Shows("GaragePanel/EkranNowy/Rama/KolL/Wiersz_Kat4"), Gra.Do("screen"));
            strony.Append(Gra.Do("screen"));
            Gra.Do("tap GaragePanel/EkranNowy/Rama/KolP/Gotowe");
            Gra.Do("tap Kafel_CardProfil");   // the profile's tabs, without the old page's cards under it and the League's city and club
            Assert.True(Gra.Shows("Zakl_Zakladka0/N | text | MY DATA"), Gra.Do("screen"));
            foreach (var z in new[] { "Zakl_Zakladka0", "Zakl_Zakladka1", "Zakl_Zakladka2" })
            { Gra.Do("tap " + z); strony.Append(Regex.Replace(Gra.Do("screen"), @".*ProfilePanel/(Card|Account|EkranNowy/Rama/BlokL/Karta/Miejsce).*\n", "")); }
            Gra.Do("tap ProfilePanel/EkranNowy/Rama/BlokL/Gotowe");
            Gra.Do("tap Kafel_CardCzujniki");
            JobsSensorsRoutesTests.Paruj("GARVORIA TRAINER (STAND-IN) · FTMS");
            Gra.Do("tap BlokP/Gotowe");
            Gra.Do("tap Menu2/Rama/BlokLewy/Jedz");
            Assert.True(Gra.Until(() => Gra.Do("tap ZakTrasa") != null && Gra.Shows("Opcja_kilka", 1), 10), Gra.Do("screen"));   // each options window, then back to the bike
            foreach (var (o, t) in new[] { ("start", "WHERE TO START"), ("segs", "TIMED SEGMENTS"), ("trening", "WORKOUT"), ("bots", "BOTS ON THE ROUTE"), ("solo", "FOCUS"), ("kilka", "SEVERAL ROUTES") })
            {
                Assert.True(Gra.Until(() => Gra.Do("tap Opcja_" + o) != null && Gra.Shows("Okno/Tytul | text | " + t + "\n", 1), 10), Gra.Do("screen"));
                strony.Append(Gra.Do("screen"));
            }
            var plik = Path.Combine(Gra.PanelData, "api/ride/segments@route=petla_parkowa.json"); var dane = File.ReadAllText(plik);
            File.WriteAllText(plik, dane.Replace("Podjazd pod park", "Odcinek korony"));   // a segment named with the game's words: its row and board keep it whole
            try
            {
                Gra.Do("tap Okno/Zamknij"); Gra.Do("tap Profil/Link"); Gra.Do("tap Odcinki/Rankingi");
                Assert.True(Gra.Until(() => Gra.Do("tap Odcinek_pp-podjazd/Bg") != null && Gra.Shows("Card/Title | text | Odcinek korony\n", 1), 10)
                    && Gra.Do("screen").Contains("Odcinek_pp-podjazd/Nazwa | text | Odcinek korony\n"), Gra.Do("screen"));
                strony.Append(Gra.Do("screen").Replace("Odcinek korony", "·"));
            }
            finally { File.WriteAllText(plik, dane); }
            Gra.Do("tap BtnClose"); Gra.Do("tap OdcinkiCanvas/Karta/Zamknij"); Gra.Do("tap ZakRower");
            Assert.True(Gra.Until(() => Gra.Do("tap BlokPrawy/Jedz") != null && Gra.Shows("hnHud", 3), 12), Gra.Do("screen"));
            Assert.True(Gra.Until(() => Gra.Do("key P") != null && Gra.Shows("PauzaNowa", 2), 20), Gra.Do("screen"));   // pressed again until the pause shows (once in CI a first press went unanswered)
            Gra.Do("tap Zakoncz/Napis");
            Assert.True(Gra.Shows("RaportNowy/Rama/Tytul"), Gra.Do("screen"));
            strony.Append(Gra.Do("screen"));
            Gra.Do("tap Zapisz/Napis");
            Assert.True(Gra.Shows(" ✓"), Gra.Do("screen"));
            Gra.Do("tap MenuGlowne/Napis");
            Assert.True(Gra.Until(() => (kom = Gra.Do("screen")).Contains("InfoModalCanvas/SafeArea/Card/Body"), 25), kom);
            strony.Append(kom);
            BezPolskiego(strony.ToString());
        }

        // Every text line of the screens seen keeps no Polish letter and no word of the dictionary's Polish side, outside the
        // League's and the routes' names and towns (an event's badge is the League's data, a name that stays whole).
        static void BezPolskiego(string strony)
        {
            static IEnumerable<string> Slowa(string s) => Regex.Matches(s, @"\p{L}{3,}").Select(m => m.Value.ToUpperInvariant());
            var angielskie = JezykSlownikEn.Pary.Where((_, i) => i % 2 == 1).SelectMany(Slowa).ToHashSet();
            var polskie = JezykSlownikEn.Pary.Where((_, i) => i % 2 == 0).SelectMany(Slowa).Except(angielskie).ToHashSet();
            var nazwy = Directory.GetFiles(Gra.Repo("stubs/Panel/data"), "*.json", SearchOption.AllDirectories)
                .Concat(Directory.GetFiles(Gra.Repo("GarvoRia/Resources/Routes")))
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), "\"(name|hudName|odcinek|displayName|label|city|desc|badge)\": *\"(?<v>[^\"]+)\"|(?<=\"rules\": *\\[[^\\]]*)\"(?<v>[^\"]+)\"").Select(m => m.Groups["v"].Value))
                .SelectMany(n => new[] { n, n.ToUpperInvariant(), n.ToLowerInvariant() }).Distinct().OrderByDescending(n => n.Length).ToList();
            var slowaNazw = nazwy.SelectMany(Slowa).Except(angielskie).ToHashSet();
            foreach (var l in strony.Split('\n').Where(l => l.Contains(" | text | ") && !l.Contains("/FlagaPL/")   // POLSKI
                && !Regex.IsMatch(l, "/W_[^/]+/N \\| ")))   // a workout's own name (TEST FTP 20 MINUT) on its row
            {
                string t = nazwy.Aggregate(l.Substring(l.IndexOf(" | text | ") + 10), (s, n) => s.Replace(n, "·"));
                Assert.False(Regex.IsMatch(t, "[ąćęłńóśźżĄĆĘŁŃÓŚŹŻ]") || Slowa(t).Any(w => polskie.Contains(w) || slowaNazw.Contains(w)), l);
            }
        }

        // Issue 22: the PL flag brings back every Polish text of the sign-in card.
        [Fact]
        public void L3_PolishFlagRestoresTheSignInCard()
        {
            Gra.Start();
            if (Gra.Shows("TO NIE JA", 3f)) Gra.Do("tap BtnNotMe");
            string pl = Gra.Do("screen");
            Gra.Do("tap FlagaEN");
            Assert.True(Gra.Shows("Card/Title | text | SIGN IN"), Gra.Do("screen"));
            Gra.Do("tap FlagaPL");
            Assert.True(Gra.Until(() => Gra.Do("screen") == pl, 3), Gra.Do("screen"));
        }

        // Issue 32: in English, a saved FTP test's report keeps the game's words English beside the route's whole name, and
        // the update gate (the config's min_version above the game's) reads English, also after its check of the files.
        [Fact]
        public void L3_EnglishSavedFtpTestAndUpdateGate()
        {
            var strony = new System.Text.StringBuilder();
            Menu(strony);
            Gra.Do("tap Kafel_CardCzujniki");
            JobsSensorsRoutesTests.Paruj("GARVORIA TRAINER (STAND-IN) · FTMS");
            Gra.Do("tap BlokP/Gotowe");
            Gra.Do("tap Kafel_CardTreningi");
            Assert.True(Gra.Until(() => Gra.Do("tap W_test-ftp-pelny") + Gra.Do("tap KolP/Jedz") != null && Gra.Do("tap BlokPrawy/Jedz") != null && Gra.Shows("hnHud", 3), 15), Gra.Do("screen"));
            Gra.Do("key Escape");
            Gra.Do("tap Zakoncz/Napis");
            Assert.True(Gra.Shows("RaportNowy/Rama/Tytul"), Gra.Do("screen"));
            Gra.Do("tap Zapisz/Napis");
            Assert.True(Gra.Shows(" ✓"), Gra.Do("screen"));
            string raport = Gra.Do("screen");
            Assert.Contains("Rama/Pods | text | FTP TEST · PĘTLA PARKOWA · ", raport);
            strony.Append(raport);
            var cfg = Path.Combine(Gra.PanelData, "web/rides.example/wp-json/league/v1/ride/config.json");
            var was = File.ReadAllText(cfg);
            File.WriteAllText(cfg, was.Replace("\"min_version\": \"1.0.0\"", "\"min_version\": \"9.1.0\""));
            try
            {
                Gra.Start(d => File.WriteAllText(Path.Combine(d, "playerprefs.json"), "{ \"bramevel.lang\": \"en\" }"));
                Assert.True(Gra.Shows("UpdateGateCanvas/Card/BtnSkip"), Gra.Do("screen"));
                strony.Append(Gra.Do("screen"));
                Gra.Do("tap BtnMain");
                Assert.True(Gra.Shows("already up to date"), Gra.Do("screen"));   // the Panel offers the game's own version
                strony.Append(Gra.Do("screen"));
            }
            finally { File.WriteAllText(cfg, was); Gra.Start(); Assert.True(Gra.Until(() => RideConfig.MinVersion == "1.0.0")); }
            BezPolskiego(strony.ToString());
        }

        // K1 owned items: the Panel's items index has kola_tecza and kola_zlote, jan's wardrobe grants only the first.
        [Fact]
        public void K1_OwnedItemIsListedWornAndSavedTheOtherStaysLocked()
        {
            Menu();
            Gra.Do("tap Kafel_CardGaraz");
            Assert.True(Gra.Shows("Panel/Naglowek | text | STRÓJ"), Gra.Do("screen"));
            Gra.Do("tap Wiersz_Kat4");
            Assert.True(Gra.Shows("KOŁA TĘCZA"), Gra.Do("screen"));
            Assert.DoesNotContain("KOŁA ZŁOTE", Gra.Do("screen"));
            Gra.Do("tap KOŁA TĘCZA");
            Assert.Equal("p:kola_tecza", PlayerPrefs.GetString("bramevel.garage.kolam", ""));
            Assert.True(Gra.Until(() => File.ReadAllText(Path.Combine(Gra.PanelData, "users/101/posted/ride/prefs.json")).Contains("p:kola_tecza")));
            Gra.Do("tap Wiersz_Kat1");
            Assert.True(Gra.Shows("Panel/Naglowek | text | KASK"), Gra.Do("screen"));
            Gra.Do("scroll KolP/Panel/Lista -5"); Gra.Do("tap BEZ OKULARÓW");   // the last row, below the fold
            Assert.Equal("bez", PlayerPrefs.GetString("bramevel.garage.okulary", ""));
        }

        // The owned-items rule (the -garvoria-przedmioty-wszystkie dev switch stays off): wearable = in the index and owned.
        [Theory]
        [InlineData("kola_tecza", true)]    // indexed and owned
        [InlineData("kola_zlote", false)]   // indexed, not owned
        [InlineData("kola_brak", false)]    // owned, not in the index
        public void K1_OnlyIndexedOwnedItemsAreWearable(string id, bool wearable)
        {
            Gra.Start();
            PrzedmiotyZdalne.UstawPosiadane(new[] { "kola_tecza", "kola_brak" });
            Assert.True(Gra.Until(() => PrzedmiotyZdalne.WpisDla("p:kola_zlote") != null), "no items index from the Panel");
            Assert.Equal(wearable, PrzedmiotyZdalne.Dostepny("p:" + id));
            Assert.Equal(wearable, PrzedmiotyZdalne.Lista(SlotPrzedmiotu.Kola, false).Exists(w => w.id == id));
        }

        // An index entry with an empty file field: the bundle is fetched under its id.
        [Fact]
        public void K1_EntryWithAnEmptyFileIsFetchedAsIdBundle()
        {
            var plik = Path.Combine(Gra.PanelData, "downloads/przedmioty/win64/index.json"); var was = File.ReadAllText(plik);
            File.WriteAllText(plik, was.Replace("\"file\": \"kola_tecza.bundle\"", "\"file\": \"\""));
            try
            {
                Gra.Start();
                PrzedmiotyZdalne.UstawPosiadane(new[] { "kola_tecza" });
                Assert.True(Gra.Until(() => PrzedmiotyZdalne.WpisDla("p:kola_tecza") != null), "no items index from the Panel");
                Assert.True(Gra.Until(() => Directory.GetFiles(BramevelPlatforma.Dane, "kola_tecza.bundle", SearchOption.AllDirectories).Length > 0));
            }
            finally { File.WriteAllText(plik, was); }
        }

        // J1 save notice (KomunikatyZdarzen) and K1 new-wardrobe notice after the ride (WardrobeNews), marked seen on the account.
        [Fact]
        public void L6_K1_SaveStripThenNewItemNoticeLeadsToTheGarage()
        {
            JobsRideTests.RideToReport(1);
            Gra.Do("tap ZAPISZ W LIDZE");
            Assert.True(Gra.Shows("JAZDA ZAPISANA NA KONCIE LIGI"), Gra.Do("screen"));
            Gra.Do("tap MENU GŁÓWNE");
            Assert.True(Gra.Shows("NOWY PRZEDMIOT", 25), Gra.Do("screen"));
            Assert.Contains("Masz nowy przedmiot: Koła tęcza.", Gra.Do("screen"));
            Gra.Do("tap PRZEJDŹ DO GARAŻU");
            Assert.True(Gra.Shows("Panel/Naglowek | text | KOŁA"), Gra.Do("screen"));
            Assert.Contains("p:kola_tecza", PlayerPrefs.GetString("bramevel.u101.suitsSeen", ""));
            Assert.True(Gra.Until(() => File.Exists(Path.Combine(Gra.PanelData, "users/101/posted/ride/wardrobe/seen.json"))
                && File.ReadAllText(Path.Combine(Gra.PanelData, "users/101/posted/ride/wardrobe/seen.json")).Contains("p:kola_tecza")));
        }

        // Only fresh (is_new) items not seen on this device are announced; item ids get the "p:" prefix.
        [Theory]
        [InlineData(1, "", 1)]
        [InlineData(0, "", 0)]
        [InlineData(1, "p:kola_tecza", 0)]
        public void K1_WardrobeNewsAnnouncesOnlyFreshUnseenItems(int isNew, string seen, int count)
        {
            var found = WardrobeNews.Parse("{\"ok\":true,\"items\":[{\"id\":\"kola_tecza\",\"label\":\"Koła tęcza\",\"is_new\":" + isNew + "}]}",
                new HashSet<string> { seen });
            Assert.Equal(count, found.Count);
            Assert.All(found, f => Assert.Equal("p:kola_tecza", f.id));
        }

        // L6 in the menu: a new showcase card (the last visit saw none) and a lost crown, one card after the other.
        [Fact]
        public void L6_ShowcaseCardAndLostCrownShowInTheMenu()
        {
            Gra.Start();
            PlayerPrefs.SetString("bramevel.u101.komGablota", "");   // the showcase as seen on the last visit: empty
            Gra.SignIn();
            Assert.True(Gra.Shows("NOWA KARTA W GABLOCIE", 30), Gra.Do("screen"));
            Assert.Contains("PIERWSZA SETKA", Gra.Do("screen"));
            Assert.True(Gra.Shows("ODEBRANO CI ZŁOTĄ KORONĘ", 30), Gra.Do("screen"));
            Assert.Contains("PODJAZD W PARKU · KTOŚ POBIŁ TWÓJ CZAS · WSZECH CZASÓW", Gra.Do("screen"));
        }

        // L6 post-save: a saved 80 km ride takes jan's game counter past 100 km (PoZapisie); a new FTP is announced (NoweFtp).
        [Fact]
        public void L6_AfterSaveKmMilestoneAndNewFtp()
        {
            Gra.Start();
            Gra.SignIn();
            Assert.True(Gra.Until(() => RideLog.Xp > 0), "no stats from the account");
            var raport = UnityEngine.Object.FindFirstObjectByType<RideReport>(FindObjectsInactive.Include);
            raport.transform.root.gameObject.SetActive(true);   // the ride's HUD
            raport.DebugWynik(new BridgeMsg { distanceM = 80000f, timeSec = 9000f, avgW = 180, completed = true }, new[] { 180f, 180f }, null, null);
            Gra.Do("tap ZAPISZ W LIDZE");
            Assert.True(Gra.Shows("PRZEJECHAŁEŚ 100 KM W GRZE"), Gra.Do("screen"));
            KomunikatyJazdy.NoweFtp(250, 230f);
            Assert.True(Gra.Shows("NOWE FTP USTAWIONE", 20), Gra.Do("screen"));
        }

        // The notices' queue: one card at the top at a time, first come first shown; the bottom strip plays alongside.
        [Fact]
        public void L6_TopNoticesQueueTheStripPlaysAlongside()
        {
            Gra.Start();
            Komunikaty.Pokaz(new Komunikat { tytul = "PIERWSZA KARTA", jazda = false });
            Komunikaty.Pokaz(new Komunikat { tytul = "DRUGA KARTA", jazda = false });
            Komunikaty.Pokaz(new Komunikat { rodzaj = KomRodzaj.Pasek, tytul = "PASEK OBOK", jazda = false });
            Assert.True(Gra.Until(() => { var s = Gra.Do("screen"); return s.Contains("PIERWSZA KARTA") && s.Contains("PASEK OBOK"); }, 5), Gra.Do("screen"));
            Assert.DoesNotContain("DRUGA KARTA", Gra.Do("screen"));
            Assert.True(Gra.Shows("DRUGA KARTA", 10), Gra.Do("screen"));
            Assert.DoesNotContain("PIERWSZA KARTA", Gra.Do("screen"));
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
            Assert.True(Gra.Shows("Teraz/T | text | 2 zawodników"), Gra.Do("screen"));   // this game and the Panel's world rider (Ola) besides jan's own
        }
    }
}
