using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Stan uczestnictwa w zaplanowanym etapie — wyścigu startującym o konkretnej godzinie w
    /// jednej fali z innymi uczestnikami. Dopóki jesteś w stanie, inny start (test FTP, trening)
    /// NIE rusza — zdarzenie ma pierwszeństwo.
    /// </summary>
    public static class EventRun
    {
        /// <summary>
        /// Zero means no lap-based finish has been worked out; FinishM then falls back to finish_m
        /// from the join or event.
        /// </summary>
        private static float lapFinishM;

        /// <summary>Uzbrojony: od zapisu do fali do zamknięcia ekranu końcowego.</summary>
        public static bool Armed => Phase == Stage.Joined || Phase == Stage.Grid ||
                                    Phase == Stage.Racing || Phase == Stage.Finished;
        /// <summary>Odliczanie / jazda — do tego stanu liczysz wysiłek.</summary>
        public static bool Racing => Phase == Stage.Grid || Phase == Stage.Racing;
        /// <summary>
        /// Każdy stan poza None: inny start (FTP, trening) czeka za nami.
        /// </summary>
        public static bool InRide => Phase != Stage.None;

        /// <summary>
        /// Order follows a ride: None, Joined on join, Grid when the ride starts, Racing on
        /// release, Finished at the line, Continued after the end screen closes.
        /// </summary>
        public enum Stage { None, Joined, Grid, Racing, Finished, Continued }
        public static Stage Phase { get; private set; } = Stage.None;

        /// <summary>Zdarzenie, do którego się zapisano.</summary>
        public static EvEventDto Event { get; private set; }
        /// <summary>
        /// Values from the join win over the event list; the route, laps and finish distance fall
        /// back to the event only when the join gives none.
        /// </summary>
        public static EvJoinResp Join { get; private set; }
        public static string EventId => Event != null ? Event.id : "";
        public static string EventLabel => Event != null ? Event.label : "";
        public static string HistoryLabel { get; private set; } = "";
        public static string WaveId => Join != null ? Join.wave_id : "";
        public static string WaveLabel => Join != null ? Join.wave_label : "";
        public static string Room => Join != null ? Join.room : "";
        public static string RouteId => Join != null && !string.IsNullOrEmpty(Join.route_id)
                                            ? Join.route_id
                                            : (Event != null ? Event.route_id : "");

        /// <summary>Liczba pełnych okrążeń (finish_laps; 0 = linia start-meta, bez liczenia okrążeń).</summary>
        public static int FinishLaps => Join != null && Join.finish_laps > 0
                                            ? Join.finish_laps
                                            : (Event != null ? Event.finish_laps : 0);
        /// <summary>
        /// Dystans meta z okrążeń na wczytanej trasie (m), wyznaczany w SetLapFinish;
        /// 0, gdy nie wyznaczono.
        /// </summary>
        public static float LapFinishM => lapFinishM;
        /// <summary>
        /// A join finish_m of zero or less counts as absent and the event value is used; with
        /// neither object present it is 0.
        /// </summary>
        private static float FinishMFromWp() => Join != null && Join.finish_m > 0 ? Join.finish_m
                                              : Event != null ? Event.finish_m : 0f;
        /// <summary>
        /// Dystans meta (m) — z okrążeń (SetLapFinish), a bez niego finish_m z punktu
        /// sparowania.
        /// </summary>
        public static float FinishM => lapFinishM > 0f ? lapFinishM : FinishMFromWp();
        /// <summary>
        /// These read 0 when no join is held, so a caller has to treat 0 as "not set" and not as a
        /// real weight, CdA or start time.
        /// </summary>
        public static float KgLocked => Join != null ? Join.kg_locked : 0f;
        public static double Cda => Join != null ? Join.cda : 0;
        public static long StartMs => Join != null ? Join.StartMs : 0;
        public static int StartId => Join != null ? Join.start_id : 0;

        /// <summary>
        /// Disarm clears GoSent but leaves GoSentLocalMs as it was; Arm clears both.
        /// </summary>
        public static bool GoSent { get; private set; }
        public static long GoSentLocalMs { get; private set; }

        /// <summary>Zaliczenie dla ekranu końcowego i raportu — nadejdzie po stronie gry.</summary>
        public static BridgeMsg Meta { get; private set; }
        /// <summary>Ocena startu przez serwer (przychodzi asynchronicznie).</summary>
        public static EvFinishResp Result { get; private set; }
        /// <summary>
        /// Never null: OnFinishAnswer turns a null reason into an empty string.
        /// </summary>
        public static string ResultReason { get; private set; } = "";
        /// <summary>Czy odpowiedź serwera na metę już przyszła (także odmowa).</summary>
        public static bool ResultKnown { get; private set; }

        /// <summary>
        /// Handlers run through Raise, so an exception thrown by one is logged and the state change
        /// still stands.
        /// </summary>
        public static event System.Action Changed;

        /// <summary>
        /// Arm resets every per-race field, so a second join starts clean. The lap finish is
        /// cleared here and has to be set again by SetLapFinish once the route is loaded.
        /// </summary>
        public static void Arm(EvEventDto ev, EvJoinResp join)
        {
            Event = ev;
            Join = join;
            lapFinishM = 0f;
            Phase = Stage.Joined;
            Grafika.GrafikaPartnerzy.Przygotuj(ev != null ? ev.partnerzy : null);
            GoSent = false;
            GoSentLocalMs = 0;
            Meta = null;
            Result = null;
            ResultReason = "";
            ResultKnown = false;
            // "HISTORIA" bez dopisku nie mówi za co: zdarzenie i trasa to nie to samo — mylono
            // wyścig nazwany "Pętla" z trasą o tej nazwie.
            HistoryLabel = ev != null ? ev.label : "";
            // Fields from a missing join are passed as nullable values, so the log shows blanks
            // rather than zeros.
            Debug.Log("[event] UZBROJONY: " + (ev != null ? ev.id : "") + " fala " +
                      (join != null ? join.wave_id : "") + " (" + (join != null ? join.wave_label : "") +
                      ") start_id=" + (join != null ? (int?)join.start_id : null) +
                      " strzał=" + (join?.StartMs) + " spóźnienie=" + (join != null ? (double?)join.late_ms : null) + " ms" +
                      " pokój=" + (join != null ? join.room : null) +
                      " trasa=" + (join != null ? join.route_id : null) +
                      " meta=" + (join != null ? (int?)join.finish_m : null) + " m okrążeń=" + (int?)FinishLaps +
                      " kg=" + (join != null ? (float?)join.kg_locked : null) +
                      " cda=" + (join != null ? (double?)join.cda : null));
            // Raise runs last, so listeners see the state only once it is complete.
            Raise();
        }

        /// <summary>
        /// Wyznacza dystans meta na RZECZYWIŚCIE wczytanej trasie: dla pętli całość trasy plus
        /// pozostałe okrążenia, inaczej sama długość trasy. Bez okrążeń albo bez trasy
        /// zostaje finish_m z WP.
        /// </summary>
        public static void SetLapFinish(RoadPath path)
        {
            // Cleared first, so an early return leaves FinishM on the waypoint value and never on
            // a stale figure from an earlier route.
            lapFinishM = 0f;
            int laps = FinishLaps;
            if (laps <= 0) return;
            if (path == null || path.TotalLength <= 0f)
            {
                Debug.LogWarning("[event] meta z okrążeń (" + laps + ") bez RoadPath — zostaje finish_m z WP " +
                                 FinishMFromWp().ToString("F0") + " m");
                return;
            }
            // On a loop the first lap covers the whole path, lead-in included, and each further
            // lap adds one loop. For example, a 1000 m path with a 900 m loop and 3 laps gives
            // 1000 + 2 × 900 = 2800 m.
            lapFinishM = path.loop
                ? path.TotalLength + (laps - 1) * path.LoopLength
                : path.TotalLength;
            Debug.Log("[event] meta z okrążeń: " + laps + " × pętla " + path.LoopLength.ToString("F0") +
                      " m + dojazd " + path.LeadIn.ToString("F0") + " m = " + lapFinishM.ToString("F0") +
                      " m (WP finish_m=" + FinishMFromWp().ToString("F0") + ")");
            Raise();
        }

        /// <summary>Jazda ruszyła — odliczanie na starcie (GRID).</summary>
        public static void OnRideStarted()
        {
            // Only a Joined race moves to the grid, so a repeated start does not reset a race that
            // is already running.
            if (Phase != Stage.Joined) return;
            Phase = Stage.Grid;
            Raise();
        }

        public static void MarkGoSent()
        {
            GoSent = true;
            GoSentLocalMs = ServerClock.LocalNowMs();
        }

        /// <summary>
        /// Strzał zszedł do zera — zdjęto areszt, wyścig toczy się na trasie.
        /// </summary>
        public static void OnReleased()
        {
            // Release counts only from the countdown; a call in any other phase is ignored.
            if (Phase != Stage.Grid) return;
            Phase = Stage.Racing;
            Debug.Log("[event] START — areszt zdjęty, wyścig trwa");
            Raise();
        }

        /// <summary>Meta — przyszło zaliczenie z roweru. Do zapisu i do ekranu pozostaje jeszcze wynik serwera.</summary>
        public static void OnMeta(BridgeMsg m)
        {
            // The finish is also accepted from Grid, so a finish message that arrives before the
            // release still closes the race.
            if (Phase != Stage.Racing && Phase != Stage.Grid) return;
            Meta = m;
            Phase = Stage.Finished;
            if (Event != null) HistoryLabel = "Ukończony " + Event.label;
            Debug.Log("[event] META: " + (m?.distanceM) + " m, aktywnie " + (m?.timeSec) + " s, od strzału " + (m?.raceMs) + " ms");
            Raise();
        }

        /// <summary>Serwer ocenił start i wynik (albo odmówił — reason).</summary>
        public static void OnFinishAnswer(EvFinishResp r, string reason)
        {
            // This does not check the phase, so an answer that comes late still lands after
            // Continue or Disarm.
            Result = r;
            ResultReason = reason ?? "";
            ResultKnown = true;
            KomunikatyJazdy.WynikFali(r);
            Raise();
        }

        /// <summary>Ekran końcowy zamknięty przyciskiem — do następnej jazdy ustawiasz się ręcznie.</summary>
        public static void Continue()
        {
            if (Phase != Stage.Finished) return;
            Phase = Stage.Continued;
            Raise();
        }

        /// <summary>Wyjście z gry / powrót do menu — stan wyczyszczony.</summary>
        public static void Disarm()
        {
            // Disarm leaves Event, Join, Meta and Result in place; InRide and Armed rely only on
            // Phase.
            if (Phase == Stage.None) return;
            Debug.Log("[event] rozbrojony (faza " + Phase + ")");
            Phase = Stage.None;
            GoSent = false;
            lapFinishM = 0f;
            Raise();
        }

        private static void Raise()
        {
            // A failing subscriber is logged and then ignored, so it cannot break the state
            // machine that called it.
            try { Changed?.Invoke(); } catch (System.Exception e) { Debug.LogError("[event] Changed: " + e); }
        }
    }
}
