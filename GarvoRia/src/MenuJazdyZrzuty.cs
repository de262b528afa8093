/*
 * Builds named screenshot states of the ride menu. Przygotuj turns a shot number into a menu index
 * and file name, fakes a connected device bridge and a fixed segment list, then opens the menu and
 * pushes options and screen state into it through its Debug methods. Command-line flags read by
 * Arg add route choice, sorting, search, filters, album size and a hold time. The coroutine does
 * not finish until the menu is ready to capture. Numbers 73 and 109 take their own shorter paths
 * and return early.
 */
using System.Collections;
using UnityEngine;
using GarvoRia.Core;

namespace GarvoRia
{
    // Zrzuty do oceny wyglądu menu jazdy. Numer zrzutu wybiera stan menu
    // (ekran, okno, opcje jazdy), a argumenty wiersza poleceń (-garvoria-…)
    // dokładają trasę, sortowanie, wyszukiwanie, filtry i czas trzymania ekranu.
    // 73 uruchamia MenuJazdyTest, 109 obraca ekran główny, 108 i 110 obracają menu.
    public static class MenuJazdyZrzuty
    {
        /// <summary>
        /// Starts with a default value; each call to Przygotuj overwrites it with the name of the
        /// shot it prepares, so read it only after the coroutine finishes.
        /// </summary>
        public static string Nazwa = "ui-60-menu-jazdy";

        /// <summary>
        /// Indexed by k, where k is the shot number minus 60. Entries 0–3 are bike option windows,
        /// 4–5 route views and 6–12 list windows.
        /// </summary>
        static readonly string[] Nazwy = {
            "rower-przelozenia", "rower-manetki", "rower-opor", "rower-pozycja",
            "trasa-mapa-polski", "trasa-widok", "okno-start", "okno-odcinki",
            "okno-trening", "okno-boty", "okno-skupienie", "okno-kilka-tras",
            "okno-duszek"
        };

        /// <summary>
        /// Returns the argument that follows the first occurrence of the flag. If the flag is the
        /// last argument or is absent, it returns null.
        /// </summary>
        static string Arg(string flaga)
        {
            var a = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < a.Length - 1; i++)
                if (a[i] == flaga) return a[i + 1];
            return null;
        }

        /// <summary>
        /// Swaps the current width and height in windowed mode, so a landscape screen becomes
        /// portrait and the reverse.
        /// </summary>
        static void Obroc()
        {
            int w = Screen.width, h = Screen.height;
            // Po obrocie zmienia się orientacja, a z nią bezpieczny obszar,
            // więc podgląd bezpiecznego obszaru wraca do zera.
            UiCzytelnosc.DebugSafeArea = Rect.zero;
            Screen.SetResolution(h, w, FullScreenMode.Windowed);
            Debug.Log($"[menu2] zrzut: obrót ekranu {w}×{h} → {h}×{w}");
        }

        public static IEnumerator Przygotuj(int nr, MainMenuController ctrl)
        {
            // Shot 73 hands the whole run to MenuJazdyTest and skips all the option and flag
            // handling below.
            if (nr == 73)
            {
                Nazwa = "ui-73-menu-jazdy-test";
                // With -garvoria-mjpelna nothing is faked: no device message is injected and the
                // debug panel is left as it was.
                bool pelna = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-garvoria-mjpelna") >= 0;
                var klient = pelna ? null : Object.FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include);
                if (klient != null)
                {
                    klient.MarkLocalConnected();
                    klient.InjectLocal("{\"type\":\"devices\",\"panelVersion\":\"1.1.6\",\"rideOpts\":1,\"kilka\":1,\"trainerStatus\":\"connected\",\"trainerName\":\"TRENAZER\",\"trainerKind\":\"FTMS\",\"trainerErg\":\"yes\",\"hrStatus\":\"connected\",\"hrName\":\"PULSOMETR\"}");
                }
                if (!pelna) RideOptionsScreen.DebugPanel = 1;
                yield return MenuJazdyTest.Przebieg(ctrl);
                yield break;
            }

            // Waits for the main screen to settle, rotates it, then gives the layout 2.5 s to
            // rebuild. The menu is never opened.
            if (nr == 109)
            {
                Nazwa = "ui-109-ekran-glowny-obrot";
                yield return new WaitForSeconds(1f);
                Obroc();
                yield return new WaitForSeconds(2.5f);
                yield break;
            }

            int[] nrMenu = { 60, 62, 65, 69, 66, 71, 68, 64, 60, 60, 65 }; // 100+ → numer trybu menu
            bool obrot = nr == 108 || nr == 110;
            bool dol = nr >= 100 && !obrot;
            // Shots under 100 map directly to nr − 60. Shots from 100 up look up a menu number in
            // nrMenu, with the index clamped so anything past 110 uses the last entry. For
            // example, 103 → nrMenu[3] = 69 → k = 9 (okno-boty), and 200 → nrMenu[10] = 65 → k =
            // 5. The result is clamped to 0–12, so a shot number below 60 falls back to k = 0.
            int k = Mathf.Clamp((nr >= 100 ? nrMenu[Mathf.Clamp(nr - 100, 0, nrMenu.Length - 1)] : nr) - 60, 0, Nazwy.Length - 1);
            // For example, 103 gives "ui-103-menu-jazdy-okno-boty-dol" and 65 gives
            // "ui-65-menu-jazdy-trasa-widok". Shots from 100 up keep their own number in the name,
            // and the rest use 60 + k.
            Nazwa = $"ui-{(nr >= 100 ? nr : 60 + k)}-menu-jazdy-{Nazwy[k]}{(dol ? "-dol" : obrot ? "-obrot" : "")}";

            var client = Object.FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include);
            if (client != null)
            {
                client.MarkLocalConnected();
                client.InjectLocal("{\"type\":\"devices\",\"panelVersion\":\"1.1.6\",\"rideOpts\":1,\"kilka\":1,\"trainerStatus\":\"connected\",\"trainerName\":\"TRENAZER\",\"trainerKind\":\"FTMS\",\"trainerErg\":\"yes\",\"hrStatus\":\"connected\",\"hrName\":\"PULSOMETR\"}");
            }
            // Set for every shot from this path on, whether or not a bridge client was found.
            RideOptionsScreen.DebugPanel = 1;
            // Bez serwera lista odcinków trasy czekałaby w nieskończoność —
            // podstawiam stałą listę, chyba że podano -garvoria-bezodcinkow.
            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-garvoria-bezodcinkow") < 0)
            {
                // The segments include one sprint that lies inside the second segment's range, so
                // the list shows segments of two types that overlap.
                var f = new SegRouteResp
                {
                    route = "wulkan", name = "POLSKAVENTURA", lead_in_m = 0, loop_m = 21200, logged = true,
                    segments = new[]
                    {
                        new SegDto { id = "s1", type = "odcinek", name = "Kanion",       start_m = 1800,  end_m = 5000,  length_m = 3200 },
                        new SegDto { id = "s2", type = "odcinek", name = "Serpentyny",   start_m = 11300, end_m = 14200, length_m = 2900 },
                        new SegDto { id = "s3", type = "sprint",  name = "Sprint",       start_m = 11300, end_m = 11800, length_m = 500 },
                        new SegDto { id = "s4", type = "odcinek", name = "Stoki wulkanu",start_m = 14200, end_m = 17500, length_m = 3300 },
                    },
                };
                SegmentsClient.Fake = f;
            }

            // The fakes above are in place before this wait, and the menu opens after it.
            yield return new WaitForSeconds(0.5f);

            // Treningi podłożone zanim menu się otworzy; pierwszy uzbrojony od razu.
            if (k == 8) {
                // The first workout has a warm-up, three repeats of a 600 s and 300 s pair, and a
                // cool-down: 600 + 3×900 + 300 = 3600 s in all.
                RideOptionsScreen.DebugTreningi = new System.Collections.Generic.List<WorkoutDef> {
                    new WorkoutDef { id = "shot1", name = "Sweet spot 3×10", blocks = new[] {
                        new WorkoutBlock { type=0, segs = new[]{ new WorkoutSeg{ dur=600,  w=120 } } },
                        new WorkoutBlock { type=2, reps=3, segs = new[]{ new WorkoutSeg{ dur=600, w=230 }, new WorkoutSeg{ dur=300, w=140 } } },
                        new WorkoutBlock { type=0, segs = new[]{ new WorkoutSeg{ dur=300,  w=110 } } }
                    } },
                    new WorkoutDef { id = "shot2", name = "Tlen 2 h", blocks = new[] {
                        new WorkoutBlock { type=0, segs = new[]{ new WorkoutSeg{ dur=7200, w=165 } } }
                    } },
                    new WorkoutDef { id = "shot3", name = "VO2max 5×4", blocks = new[] {
                        new WorkoutBlock { type=0, segs = new[]{ new WorkoutSeg{ dur=900,  w=130 } } },
                        new WorkoutBlock { type=2, reps=5, segs = new[]{ new WorkoutSeg{ dur=240, w=300 }, new WorkoutSeg{ dur=240, w=120 } } }
                    } },
                    new WorkoutDef { id = "shot4", name = "Rozjazd", blocks = new[] {
                        new WorkoutBlock { type=0, segs = new[]{ new WorkoutSeg{ dur=1800, w=130 } } }
                    } }
                };
                // Arms the workout before the menu opens, so the training window shows one workout
                // already selected.
                WorkoutRun.Arm(RideOptionsScreen.DebugTreningi[0]);
            }

            // -garvoria-osoby "trasa1=0,trasa2=1": udawana liczba osób na trasach
            // (JSON → Parsuj, czyli ta sama droga co przy odczycie).
            string os = Arg("-garvoria-osoby");
            if (!string.IsNullOrEmpty(os))
            {
                var sb = new System.Text.StringBuilder("{\"rooms\":{");
                // For example, "a=0,b=x,c=2" builds {"rooms":{"a":0,"c":2}}. Pieces without
                // exactly one '=' or with a count that is not an integer are skipped. If every
                // piece is invalid, an empty rooms object is passed on.
                foreach (var probka in os.Split(','))
                {
                    var p = probka.Split('=');
                    if (p.Length == 2 && int.TryParse(p[1], out var n))
                    {
                        // A comma goes in only when the builder doesn't end with the opening
                        // brace, that is, before every pair except the first.
                        if (sb[sb.Length - 1] != '{') sb.Append(',');
                        sb.Append('"').Append(p[0].Trim()).Append("\":").Append(n);
                    }
                }
                RoutePresence.Parsuj(sb.Append("}}").ToString());
                // Set after Parsuj, so the faked counts are already loaded when the flag is
                // raised.
                RoutePresence.BezOdczytu = true;
                Debug.Log($"[menu2] zrzut: osoby na trasach udawane {os}");
            }

            MenuJazdy.Open(ctrl);
            var mj = MenuJazdy.Current;
            // If the menu failed to open, the coroutine ends here without the final log line.
            if (mj == null) yield break;

            // -garvoria-trasa wybiera trasę pokazaną na zrzucie
            string trasa = Arg("-garvoria-trasa");
            if (!string.IsNullOrEmpty(trasa)) mj.DebugTrasa(trasa.ToLowerInvariant());
            // The route chosen above gets two seconds to load before any options are applied.
            yield return new WaitForSeconds(2f);

            # pragma warning disable CS0618
            var opts = RideOptions.Defaults();
            #pragma warning restore CS0618
            opts.GearStep = 2;
            opts.GearFast = 1;
            opts.DiffPct = 50;
            opts.Bots = RideBots.Praca;
            opts.GroupN = 3;
            opts.Cda = RideOpts.StdCda;

            // duszki: lista przejazdów na bieżącej trasie, wybrany drugi z nich
            if (k == 12)
            {
                // Each ghost id ends with the current route id, so the list matches the route
                // shown on screen. The second entry becomes the chosen ghost ride.
                var id = mj.DebugTrasaId;
                var gd = new[] {
                    new RideGhosts.Item { id = "2026-09-30T19:12:24.123Z_" + id, date = "2026-09-30 21:12:24", km = 21.5f, time_s = 2534, kmh = 30.5f, w = 205 },
                    new RideGhosts.Item { id = "2026-09-27T16:40:02.517Z_" + id, date = "2026-09-27 18:40:02", km = 43f,   time_s = 5310, kmh = 29.2f, w = 196 },
                    new RideGhosts.Item { id = "2026-09-21T05:55:41.008Z_" + id, date = "2026-09-21 07:55:41", km = 10.4f, time_s = 1150, kmh = 32.6f, w = 231 },
                    new RideGhosts.Item { id = "2026-09-14T18:03:10.240Z_" + id, date = "2026-09-14 20:03:10", km = 21.5f, time_s = 2711, kmh = 28.5f, w = 188 },
                };
                RideGhosts.DebugSetList(id, gd);
                opts.Bots = RideBots.DuchyZKredytu;
                opts.GhostRide = gd[1].id;
            }
            mj.DebugSet(opts);
            // A start is armed for every state from k = 5 on, except the segments window (k = 7).
            if (k >= 5 && k != 7) mj.DebugStart(RideStartMode.Procki, 0f, 8f);
            switch (k)
            {
                case 0: mj.DebugStan(RideOptionsScreen.Tryb.Okno, "prz"); break;
                case 1: mj.DebugStan(RideOptionsScreen.Tryb.Okno, "man"); break;
                case 2: mj.DebugStan(RideOptionsScreen.Tryb.Okno, "opor"); break;
                case 3: mj.DebugStan(RideOptionsScreen.Tryb.Okno, "poz"); break;
                case 4: mj.DebugStan(RideOptionsScreen.Tryb.Lista, "", mapaKraju: true); break;
                case 5: mj.DebugStan(RideOptionsScreen.Tryb.Lista); break;
                case 6: mj.DebugStan(RideOptionsScreen.Tryb.Lista, "start"); break;
                case 7: mj.DebugStan(RideOptionsScreen.Tryb.Lista, "segs"); break;
                case 8: mj.DebugStan(RideOptionsScreen.Tryb.Lista, "trening"); break;
                case 9: mj.DebugStan(RideOptionsScreen.Tryb.Lista, "bots"); break;
                case 10: mj.DebugStan(RideOptionsScreen.Tryb.Lista, "solo"); break;
                case 11: mj.DebugKilkaPobrane(2); mj.DebugStan(RideOptionsScreen.Tryb.Lista, "kilka"); break;
                // The default case covers k = 12, the ghost shot.
                default: mj.DebugStan(RideOptionsScreen.Tryb.Lista, "bots"); break;
            }
            // sortowanie albumu tras
            string sort = Arg("-garvoria-sort");
            // A sort value that is not an integer is ignored.
            if (!string.IsNullOrEmpty(sort) && int.TryParse(sort, out var b)) mj.DebugSort(b);
            string szukaj = Arg("-garvoria-szukaj");
            if (!string.IsNullOrEmpty(szukaj)) mj.DebugSzukaj(szukaj);
            string cykl = Arg("-garvoria-cykl");               // lista: filtr rodzaju trasy
            if (!string.IsNullOrEmpty(cykl)) mj.DebugCykl(cykl);
            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-garvoria-tylkopobrane") >= 0)
                mj.DebugTylkoPobrane(true);                                  // przełącznik "tylko pobrane"
            string rozw = Arg("-garvoria-rozw");                // lista: rozmiar albumu
            if (!string.IsNullOrEmpty(rozw)) mj.DebugRozw(rozw);

            if (dol)
            {
                // Waits one frame so the screen state set above is laid out before DebugPokazDol
                // runs.
                yield return null;
                mj.DebugPokazDol();
            }

            if (obrot)
            {
                yield return new WaitForSeconds(1f);
                Obroc();
                yield return new WaitForSeconds(2.5f);
            }

            // -garvoria-trzymaj 600: ekran zostaje do oceny na urządzeniu
            string trzymaj = Arg("-garvoria-trzymaj");
            // The value is parsed with the invariant culture, so "600.5" works under any system
            // locale. A value that is unparseable, zero or negative means no hold.
            if (!string.IsNullOrEmpty(trzymaj)
                && float.TryParse(trzymaj, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var t)
                && t > 0f)
            {
                Debug.Log($"[klatki] trzymam ekran {Nazwa} przez {t:F0} s");
                // Uses real time, so the hold does not depend on Time.timeScale.
                yield return new WaitForSecondsRealtime(t);
            }

            Debug.Log($"[menu2] zrzut {Nazwa}");
        }
    }
}
