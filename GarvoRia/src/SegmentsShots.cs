using System.Collections;
using System.IO;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>Dane demo odcinków (film, -garvoria-odcinkifilm) i zrzuty ekranu z nimi (-garvoria-odcinkishot).</summary>
    public static class SegmentsShots
    {
        /// <summary>Odcinki demo trasy „sierakow”: okrążenie, dwa podjazdy i sprint.</summary>
        public static SegRouteResp SierakowFilm()
        {
            return new SegRouteResp
            {
                route = "sierakow", name = "TRIATHLON W SIERAKOWIE", lead_in_m = 0, loop_m = 20000, logged = true,
                segments = new[]
                {
                    Seg("sierakow-okr", "lap", "Okrążenie", 0, 20000, 0f, 0f, 14, 2460000, "Igor Brzozowski", 2581000, 5),
                    Seg("sierakow-pod1", "climb", "Pierwszy podjazd", 4200, 5350, 48f, 4.2f, 12, 205809, "Igor Brzozowski", 221400, 5),
                    Seg("sierakow-pod2", "climb", "Drugi podjazd", 11800, 12600, 31f, 3.9f, 11, 139200, "Ewa Kalinowska", 151800, 6),
                    Seg("sierakow-sprint", "sprint", "Sprint", 18900, 19400, 0f, 0f, 13, 38400, "Piotr Jasiński", 41900, 7),
                },
            };
        }

        static SegDto Seg(string id, string type, string name, int od, int @do, float gain, float grade, int riders, int komMs, string kom, int meMs, int rank)
        {
            int len = @do - od;
            return new SegDto
            {
                id = id, type = type, name = name, start_m = od, end_m = @do, length_m = len, riders = riders, gain_m = gain, grade = grade,
                kom = new SegKom { time_ms = komMs, time = Odcinki.Fmt(komMs), name = kom, kmh = len / (komMs / 1000f) * 3.6f },
                me = new SegMe { time_ms = meMs, time = Odcinki.Fmt(meMs), rank = rank, kmh = len / (meMs / 1000f) * 3.6f, w = 286, wkg = 3.2f },
            };
        }

        /// <summary>Kolumny tablicy odcinka: miejsce, zawodnik, czas, km/h, W, W/kg, data.</summary>
        public static EvBoardCol[] BoardCols()
        {
            return new[]
            {
                new EvBoardCol { key = "rank", label = "#", w = 6f, align = "r" },
                new EvBoardCol { key = "name", label = "ZAWODNIK", w = 30f, align = "l" },
                new EvBoardCol { key = "time", label = "CZAS", w = 12f, align = "r" },
                new EvBoardCol { key = "kmh", label = "KM/H", w = 10f, align = "r" },
                new EvBoardCol { key = "w", label = "ŚR. MOC", w = 10f, align = "r" },
                new EvBoardCol { key = "wkg", label = "W/KG", w = 8f, align = "r" },
                new EvBoardCol { key = "date", label = "DATA", w = 14f, align = "r" },
            };
        }

        /// <summary>Zrzuty rankingów odcinków z danymi demo do Dane/odcinkishot, potem wyjście z gry.</summary>
        public static IEnumerator Run()
        {
            yield return new WaitForSecondsRealtime(5f);
            string dir = Path.Combine(BramevelPlatforma.Dane, "odcinkishot");
            Directory.CreateDirectory(dir);
            var r = SierakowFilm();
            SegmentsClient.Fake = r;
            var gate = Object.FindFirstObjectByType<LoginGate>(FindObjectsInactive.Include);
            if (gate != null && gate.loginRoot != null) gate.loginRoot.SetActive(false);
            var ekran = SegmentsBootstrap.Screen;
            if (ekran != null)
            {
                ekran.Open(r.route, r.name);
                yield return new WaitForSecondsRealtime(1.2f);
                Shot(dir, "odcinki-1-rankingi");
                yield return new WaitForSecondsRealtime(0.5f);
                ekran.Close();
            }
            var board = EventsBootstrap.Board;
            if (board != null)
            {
                var s = r.segments[1];
                board.ShowSegment(s.id, "RANKINGI · " + r.name, s.name, Odcinki.Facts(s), null);
                var rows = new EvBoardRow[6];
                for (int i = 0; i < rows.Length; i++)
                {
                    int ms = s.kom.time_ms + i * 3700;
                    rows[i] = new EvBoardRow { uid = i + 1, me = i == 4 ? 1 : 0, st = "fin", cells = new[] { (i + 1).ToString(), i == 4 ? "Ty" : "Zawodnik " + (i + 1), Odcinki.Fmt(ms),
                        (s.length_m / (ms / 1000f) * 3.6f).ToString("0.0").Replace('.', ','), i == 4 ? "286 W" : "-", i == 4 ? "3,2" : "-", "21.09.2026" } };
                }
                board.DebugShowBoard(new EvBoardResp { ok = true, title = s.name, columns = BoardCols(), rows = rows, my_index = 4 }, false);
                yield return new WaitForSecondsRealtime(1f);
                Shot(dir, "odcinki-2-tablica");
                yield return new WaitForSecondsRealtime(0.5f);
                board.Hide();
            }
            SegmentsClient.Fake = null;
            Debug.Log("[odcinki] zrzuty w " + dir);
            Application.Quit();
        }

        static void Shot(string dir, string name)
        {
            string p = Path.Combine(dir, name + ".png");
            ScreenCapture.CaptureScreenshot(p);
            Debug.Log("[odcinki] zrzut " + p);
        }
    }
}
