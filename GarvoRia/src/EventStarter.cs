/*
 * Checks whether the player may enter a scheduled event, makes sure the event's route is loaded,
 * posts a join request for the chosen wave, and only after a valid server reply arms EventRun and
 * starts the ride. Begin runs the quick checks. Checks that need the player's confirmation
 * (height, memory, heavy route) show a dialog whose callback calls Begin again, so every check
 * repeats. CoBegin is the coroutine that does route loading and networking; Busy stays set while
 * it runs. CoEnsureRoute reports success through a callback because a coroutine cannot return a
 * value.
 */
using System;
using System.Collections;
using GarvoRia.Events;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Wejście do zaplanowanego etapu. Weryfikuje wymagania (konto, zapis, trenażer /
    /// symulacja, pulsometr, wersje, trasa, waga do W/kg), wczytuje trasę etapu, zapisuje
    /// do fali przez JOIN i dopiero po odpowiedzi serwera uzbraja EventRun i rusza jazdę.
    /// </summary>
    public class EventStarter : MonoBehaviour
    {
        /// <summary>
        /// Gate turns a missing client, menu, bridge or route manager into an error message, so
        /// CoBegin uses them only after Gate has passed.
        /// </summary>
        public EventsClient client;
        public MainMenuController menu;
        public RouteManager routes;
        public BridgeClient bridge;
        public EventsScreen screen;

        /// <summary>
        /// Set for the whole run of CoBegin so that repeated clicks on Begin are ignored instead of
        /// starting a second join.
        /// </summary>
        public bool Busy { get; private set; }

        public void Begin(EvEventDto ev, EvWaveDto wave)
        {
            // Invalid input or a join already in progress is dropped silently, without any dialog.
            if (Busy || ev == null || wave == null) return;
            // InRide stays true in every phase except None, including Finished and Continued, so
            // the player must be disarmed before joining another event.
            if (EventRun.InRide)
            {
                Info("JUŻ JEDZIESZ", "Najpierw zakończ bieżącą jazdę.");
                return;
            }
            if (MainMenuController.BrakWzrostu)
            {
                // Bez wzrostu najpierw zapytaj o niego, potem spróbuj ponownie.
                WzrostGate.Show(bridge, () => Begin(ev, wave));
                return;
            }
            // Gate returns the first unmet requirement as player-facing text, or null when all
            // pass.
            string why = Gate(ev);
            if (why != null) { Info("NIE MOŻNA WEJŚĆ DO WYŚCIGU", why); return; }

            // Przy blokadzie pamięci ostrzeż, chyba że trasa etapu już stoi wczytana.
            int routeIdx = routes != null && routes.routeIds != null
                ? Array.IndexOf(routes.routeIds, ev.route_id) : -1;
            // The low-memory warning is skipped only when this exact route is already selected and
            // fully loaded, since then nothing new has to be loaded.
            if (RouteManager.PamiecBlokuje && (routeIdx < 0 || routes.Selected != routeIdx ||
                                               !routes.SelectedLoaded))
            {
                // Confirming re-enters Begin, so Busy, InRide and Gate are checked again rather
                // than trusted from before the dialog.
                RouteManager.PokazZaMaloPamieci(() => Begin(ev, wave), null);
                return;
            }
            // Ciężka trasa: pytaj tylko, gdy nie jest już wczytana.
            if (routeIdx >= 0 && CiezkaTrasa.Pytaj(ev.route_id) &&
                (routes.Selected != routeIdx || !routes.SelectedLoaded))
            {
                CiezkaTrasa.Pokaz(ev.route_id, ev.route_name, () => Begin(ev, wave));
                return;
            }
            StartCoroutine(CoBegin(ev, wave));
        }

        private string Gate(EvEventDto ev)
        {
            if (client == null || !client.Logged) return "Zaloguj się na konto Ligi (kafel CZUJNIKI).";
            // A player who is not signed up gets a text built from the event's access mode and the
            // server's per-player message.
            if (!EventsClient.IsSigned(ev))
                return EventMath.JoinInfoText(ev.access, ev.me != null ? ev.me.msg : null);
            if (bridge == null || !bridge.Connected)
                return "Aplikacja GarvoRia (okno czujników) nie działa — uruchom grę skrótem z Pulpitu.";
            // The panel version is checked only when the event sets min_panel.
            if (!string.IsNullOrEmpty(ev.min_panel) && EventMath.VersionLess(bridge.PanelVersion, ev.min_panel))
                return "Zaktualizuj aplikację GarvoRia do wersji " + ev.min_panel +
                       " — w nowej wersji jest start w fali. Zamknij grę i uruchom ją ponownie " +
                       "skrótem z Pulpitu (aktualizacja pobierze się sama).";
            if (EventMath.VersionLess(Application.version, ev.min_app))
                return "Zaktualizuj grę do wersji " + ev.min_app + ", żeby wystartować w tym etapie.";
            if (menu == null) return "Brak menu gry.";
            if (DyscyplinaGry.Bieganie)
                return "Etapy wirtualne są tylko na rowerze: zmień dyscyplinę przyciskiem DYSCYPLINA w menu.";
            if (!menu.TrainerConnected)
                return "Podłącz trenażer — etap wymaga pomiaru mocy.";
            // Simulated power is allowed only when allow_sim is exactly 1.
            if (menu.SimOn && ev.allow_sim != 1)
                return "W wyścigu Ligi jedziesz na własnym trenażerze — podłącz go w CZUJNIKACH.";
            // Only require_hr of 2 or more blocks a player with no heart-rate strap.
            if (ev.require_hr >= 2 && !menu.HrConnected)
                return "Ten etap wymaga pulsometru. Podłącz pas HR w CZUJNIKACH.";
            if (routes == null || routes.routeIds == null || Array.IndexOf(routes.routeIds, ev.route_id) < 0)
                return "Trasy tego etapu (" + (string.IsNullOrEmpty(ev.route_name) ? ev.route_id : ev.route_name) +
                       ") nie ma w tej wersji gry. Zaktualizuj grę.";
            // A weight locked by the server is enough; without it, the locally saved weight must
            // be positive for W/kg to be computed.
            if (ev.me == null || ev.me.kg_locked <= 0f)
            {
                // Lista nie niesie wagi — sprawdź wagę zapisaną lokalnie.
                if (PlayerPrefs.GetFloat("bramevel.weightKg", 0f) <= 0f)
                    return "Uzupełnij wagę w profilu na konto-zawodnika.example — bez niej nie policzymy W/kg.";
            }
            return null;
        }

        private IEnumerator CoBegin(EvEventDto ev, EvWaveDto wave)
        {
            Busy = true;
            try
            {
                // Trasa etapu musi być wczytana przed zapisem do fali.
                bool mapOk = false;
                // The callback writes mapOk before CoEnsureRoute finishes, so the value is final
                // after this yield.
                yield return CoEnsureRoute(ev.route_id, ok => mapOk = ok);
                if (!mapOk)
                {
                    Info("NIE UDAŁO SIĘ WCZYTAĆ TRASY",
                         "Sprawdź internet i spróbuj ponownie. Do wyścigu możesz wejść do 2 min po strzale.");
                    yield break;
                }

                // Źródło mocy (symulacja lub trenażer FTMS) i nazwa urządzenia idą do serwera.
                string src = menu.SimOn ? "sim" : "ftms";
                string device = LocalEventTracker.PowerDeviceName(menu.TrainerName, src);
                // The body is built by hand; string values pass through Esc, and has_hr is sent as
                // 1 or 0.
                string body = "{\"wave_id\":\"" + EventsClient.Esc(wave.id) + "\"," +
                              "\"app\":\"" + EventsClient.Esc(Application.version) + "\"," +
                              "\"platform\":\"" + EventsClient.Platform + "\"," +
                              "\"panel\":\"" + EventsClient.Esc(bridge.PanelVersion) + "\"," +
                              "\"source_mode\":\"" + src + "\"," +
                              "\"device\":\"" + EventsClient.Esc(device) + "\"," +
                              "\"has_hr\":" + (menu.HrConnected ? 1 : 0) + "}";
                // A status of -1 means no answer has arrived yet; the loop below waits on it.
                int status = -1; string resp = null;
                client.Post("/ride/events/" + Uri.EscapeDataString(ev.id) + "/join", body,
                            (s, b) => { status = s; resp = b; });
                // Unscaled time keeps the 22 s limit independent of Time.timeScale. On timeout
                // status stays -1 and is passed to JoinErrorText as 0.
                float tOut = Time.unscaledTime;
                // Czekaj na odpowiedź JOIN najwyżej 22 s.
                while (status < 0 && Time.unscaledTime - tOut < 22f) yield return null;
                if (status != 200)
                {
                    var er = EvJson.Parse<EvErr>(resp);
                    string code = er != null ? er.Code : "";
                    string nextWave = er != null && er.data != null ? er.data.next_wave : "";
                    string o = EventMath.JoinErrorText(status < 0 ? 0 : status, code,
                        er != null ? er.message : "", nextWave);
                    Debug.LogWarning("[event] join odmowa: " + status + " " + code + " " + (er != null ? er.message : ""));
                    Info(code == "wave_closed" || code == "wave_full" ? "FALA NIEDOSTĘPNA" : "NIE MOŻNA WEJŚĆ DO WYŚCIGU", o);
                    // The forced refresh updates the wave list after a refusal, for example after
                    // a wave closes.
                    client.Refresh(true);
                    yield break;
                }

                // JOIN trafił — serwer może podać inną trasę niż lista; wtedy wczytaj tę z serwera.
                var join = EvJson.Parse<EvJoinResp>(resp);
                // A reply with status 200 is still rejected unless ok is set and both start_id and
                // start_ms are positive.
                if (join == null || !join.ok || join.start_id <= 0 || join.start_ms <= 0)
                {
                    Info("NIE MOŻNA WEJŚĆ DO WYŚCIGU", "Serwer odpowiedział niezrozumiale. Spróbuj ponownie.");
                    yield break;
                }
                // The route id from the join reply overrides the list's route id, matching
                // EventRun.RouteId.
                if (!string.IsNullOrEmpty(join.route_id) && join.route_id != ev.route_id)
                {
                    Debug.LogWarning("[event] trasa z join (" + join.route_id + ") ≠ z listy (" +
                                     ev.route_id + ") — wczytuję trasę z serwera");
                    bool ok = false;
                    yield return CoEnsureRoute(join.route_id, r => ok = r);
                    if (!ok)
                    {
                        Info("NIE UDAŁO SIĘ WCZYTAĆ TRASY",
                             "Trasa etapu zmieniła się — nie udało się jej wczytać.");
                        yield break;
                    }
                }

                // Meta z okrążeń liczona na wczytanej trasie — patrz EventRun.SetLapFinish.
                EventRun.Arm(ev, join);
                // This must come after Arm: Arm clears lapFinishM, and SetLapFinish reads
                // FinishLaps from the newly stored join reply.
                EventRun.SetLapFinish(routes != null ? routes.CurrentPath : null);
                // Trening i test FTP ustępują zdarzeniu.
                WorkoutRun.Disarm();
                FtpTestRun.End();
                if (screen != null) screen.Close();
                menu.StartEventRideNow();
            }
            finally
            {
                // Every yield break path above ends here, so a failed join never leaves Busy
                // stuck.
                Busy = false;
            }
        }

        /// <summary>
        /// Upewnia się, że aktywna i wczytana jest trasa `routeId`. 'done' dostaje true,
        /// gdy trasa gotowa.
        /// </summary>
        private IEnumerator CoEnsureRoute(string routeId, Action<bool> done)
        {
            int idx = routes != null && routes.routeIds != null
                ? Array.IndexOf(routes.routeIds, routeId) : -1;
            // A route this build does not know fails at once.
            if (idx < 0) { done(false); yield break; }
            // An already selected and loaded route succeeds at once, with no reload.
            if (routes.Selected == idx && routes.SelectedLoaded) { done(true); yield break; }
            Debug.Log("[event] wczytuję trasę etapu: " + routeId);
            routes.Select(idx);
            // One frame passes so the switch started by Select can take effect before Switching is
            // polled.
            yield return null; // Switching=true
            float t0 = Time.unscaledTime;
            while (routes.Switching && Time.unscaledTime - t0 < 900f) yield return null;
            // Select stłumione przez inną zmianę trasy? Ponawiaj, aż stoi właściwa trasa.
            float t1 = Time.unscaledTime;
            // If the switch ends on another route, Select is retried whenever no switch is
            // running, for up to 20 s more.
            while ((routes.Selected != idx || !routes.SelectedLoaded) && Time.unscaledTime - t1 < 20f)
            {
                if (!routes.Switching && routes.Selected != idx) routes.Select(idx);
                yield return null;
            }
            // The result reflects the real final state, so a timeout in either loop reports false.
            done(routes.Selected == idx && routes.SelectedLoaded);
        }

        private static void Info(string title, string body)
        {
            // Every message here is a plain notice with a single ROZUMIEM button and no callbacks.
            InfoModal.Show(title, body, null, null, "ROZUMIEM");
        }
    }
}
