/*
 * Drives the game's scene through the Gra helper and checks what the client sends out and what it
 * shows. Each test acts by frames, key presses or taps, then waits with Gra.Until, passing a
 * screen dump or the captured messages as the failure text. Outgoing messages are caught by a
 * handler on BridgeClient.OnSend, so capture must be set up after the scene exists and before the
 * action being checked.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace GarvoRia.Tests
{
    // Background work through the Player's scene: idle release, login guard, keep awake, the ride's radio.
    public class JobsBackgroundTests
    {
        /// <summary>
        /// Returns a list that keeps filling as messages go out; a message counts when its text
        /// contains the JSON pair "type":"&lt;type&gt;", matched as a plain substring.
        /// </summary>
        static List<string> Sent(string type)
        {
            var l = new List<string>();
            UnityEngine.Object.FindFirstObjectByType<BridgeClient>().OnSend += s => { if (s.Contains("\"type\":\"" + type + "\"")) l.Add(s); };
            return l;
        }

        [Fact]
        public void IdleRelease_After5MinInTheMenu_SlotFreedPollingPaused_InputBringsThemBack()
        {
            Gra.Start();
            Gra.SignIn();
            var idle = Sent("wpidle");
            Gra.Frames(30 * 290);   // game time without input
            Assert.False(BezczynnoscMenu.Idle);
            // The two steps bracket the idle limit: after the first the menu is still active,
            // after the second it has gone idle.
            Gra.Frames(30 * 11);
            Assert.True(BezczynnoscMenu.Idle);
            Assert.True(EventsClient.PauseIdle);
            Gra.Do("key Space");
            Assert.False(BezczynnoscMenu.Idle);
            Assert.False(EventsClient.PauseIdle);
            // Two wpidle messages are expected, the first carrying true on going idle and the
            // second carrying false once the key press wakes it.
            Assert.True(Gra.Until(() => idle.Count == 2, 5), string.Join("\n", idle));
            Assert.Contains("true", idle[0]); Assert.Contains("false", idle[1]);
        }

        // The server refuses the token (the Panel's "lost" line): a dialog with a 5 s countdown, then the gate relocks.
        [Theory]
        [InlineData("lost Telefon Oli", "ZALOGOWANO Z INNEGO URZĄDZENIA", "Telefon Oli")]
        [InlineData("lost", "WYLOGOWANO Z GARVORIA", "Sesja wygasła")]
        public void LoginGuard_CountdownThenTheGateRelocks(string line, string title, string note)
        {
            Gra.Start();
            Gra.SignIn();
            Gra.Panel(line);
            Assert.True(Gra.Shows(title), Gra.Do("screen"));
            // Right after the dialog shows, the gate is still unlocked; it relocks only when the
            // countdown runs out.
            Assert.True(LoginGate.Current.Unlocked);
            Assert.True(Gra.Until(() => !LoginGate.Current.Unlocked, 10), Gra.Do("screen"));
            Assert.True(Gra.Shows(note), Gra.Do("screen"));
            Assert.True(Gra.Shows("ZALOGUJ"), Gra.Do("screen"));
        }

        [Fact]
        public void KeepAwake_OnDuringTheRide_OffBackInTheMenu()
        {
            JobsRideTests.RideMenu();
            var awake = Sent("awake");
            JobsRideTests.Go(1);
            Assert.True(Gra.Until(() => awake.Count > 0 && awake[^1].Contains("true"), 5), string.Join("\n", awake));
            Gra.Do("key P");
            Assert.True(Gra.Shows("Jazda stoi"), Gra.Do("screen"));
            Gra.Do("tap ZAKOŃCZ JAZDĘ");
            Assert.True(Gra.Shows("PODSUMOWANIE JAZDY"), Gra.Do("screen"));
            Gra.Do("tap NIE ZAPISUJ");
            // The tap is retried on each check until the button is found and the report is gone,
            // since the button may not be up yet.
            Assert.True(Gra.Until(() => Gra.Do("tap MENU GŁÓWNE") != null && !RideReport.Current.IsShown, 10), Gra.Do("screen"));
            Assert.True(Gra.Until(() => awake[^1].Contains("false"), 10), string.Join("\n", awake) + Gra.Do("screen"));
        }

        [Fact]
        public void RideRadio_MuzykaOnTheHudFetchesChecksAndPlaysTheServerSongs_Not18WithTheFilter()
        {
            JobsRideTests.RideMenu();
            var radio = UnityEngine.Object.FindFirstObjectByType<RideRadio>();
            var source = radio.GetComponent<AudioSource>();
            radio.ToggleBez18();   // RADIO BEZ 18+ in the settings
            JobsRideTests.Go(1);
            Gra.Do("tap MUZYKA");
            var grane = new HashSet<string>();
            // Collects each playing clip's name until something has played and RadioZdalne.Trwa is
            // false.
            Assert.True(Gra.Until(() => { if (source.isPlaying) grane.Add(source.clip.name); return grane.Count > 0 && !RadioZdalne.Trwa; }, 20));
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(RadioZdalne.Katalog, "nocna-jazda.mp3")));   // cached, but 18+
            // This wait always returns false, so it runs its full span just to catch any later
            // song.
            Gra.Until(() => { if (source.isPlaying) grane.Add(source.clip.name); return false; }, 4);
            Assert.Equal(new[] { "Poranek na trasie" }, grane.ToArray());
            Gra.Do("tap MUZYKA");
            Assert.False(source.isPlaying);
        }

        // A reply that is no catalogue (a Wi-Fi sign-in page) keeps the songs downloaded before.
        [Fact]
        public void RideRadio_AReplyThatIsNoCatalogueKeepsTheDownloadedSongs()
        {
            // Saves the catalogue text so the finally block can restore it after it is replaced.
            var radio = Path.Combine(Gra.PanelData, "downloads/radio"); var was = File.ReadAllText(Path.Combine(radio, "katalog.json"));
            // The setup callback seeds the game's data folder with the catalogue and one song, so
            // a download exists before the bad reply.
            Gra.Start(d => { Directory.CreateDirectory(Path.Combine(d, "radio")); File.WriteAllText(Path.Combine(d, "radio/katalog.json"), was); File.Copy(Path.Combine(radio, "poranek.mp3"), Path.Combine(d, "radio/poranek.mp3")); });
            File.WriteAllText(Path.Combine(radio, "katalog.json"), "<html><body>Zaloguj się do sieci Wi-Fi</body></html>");
            try
            {
                string powod = null;
                UnityEngine.Object.FindFirstObjectByType<BridgeClient>().StartCoroutine(RadioZdalne.Synchronizuj(null, null, p => powod = p));
                // Waits until Synchronizuj hands a reason to its callback, then checks that the
                // seeded song survived.
                Assert.True(Gra.Until(() => powod != null));
                Assert.True(File.Exists(Path.Combine(RadioZdalne.Katalog, "poranek.mp3")));
            }
            finally { File.WriteAllText(Path.Combine(radio, "katalog.json"), was); }
        }
    }
}
