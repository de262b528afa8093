/*
 * Builds made-up event-list JSON for several page states, feeds it to the events client and opens
 * the events page. Each numbered screenshot case (170 to 179) leaves the page in one such state,
 * and a check pass raycasts every visible control of the new layer. Przygotuj picks the state and
 * sets Nazwa, then runs Ustaw, which gets its JSON from Lista through Wydarzenie and Fale. Test
 * runs a fixed list of states through Ustaw and Sprawdz and adds up the hits and misses. Every
 * method here is a coroutine or is called from one, so the waits only happen when a MonoBehaviour
 * host runs them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using GarvoRia.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Zrzuty strony <c>wydarzenia</c> (ui-170…179) i przebieg sprawdzający [wyd-test].
    /// </summary>
    public static class WydarzeniaZrzuty
    {
        /// <summary>
        /// Holds the screenshot name for the final logs. Przygotuj overwrites it for each case
        /// number, so this value is only seen before the first call.
        /// </summary>
        public static string Nazwa = "ui-170-wydarzenia";

        /// <summary>
        /// Each page state that Lista can produce. Every state except Zapisy shows stage 6 as
        /// signed up, PoMecie also marks it finished, and Duzo adds three more events.
        /// </summary>
        private enum Stan { Zapisy, Zapisany, DzienWyscigu, LiniaOtwarta, PoMecie, Duzo }

        /// <summary>
        /// These ids are used both as event ids in the JSON and as the selected id passed to
        /// page.Open, so the two must stay equal.
        /// </summary>
        private const string E6 = "etap6-2026";
        private const string E5 = "etap5-2026";

        /// <summary>
        /// Reads the process command line on each call; nothing is cached.
        /// </summary>
        private static bool Flaga(string f)
        {
            // Matches a whole argument exactly, so "-garvoria-przewin=1" would not turn the flag
            // on.
            return Array.IndexOf(Environment.GetCommandLineArgs(), f) >= 0;
        }

        // ---------- daty ----------

        private static long Ms(DateTime lokalny)
        {
            // All callers pass a DateTimeKind.Local value, so the local UTC offset of that date is
            // used before converting to Unix milliseconds.
            return new DateTimeOffset(lokalny).ToUnixTimeMilliseconds();
        }

        private static string Godz(long ms)
        {
            // Local time "HH:mm". Fale uses it both for the wave label and, with the colon
            // removed, for the wave id.
            return DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("HH:mm");
        }

        private static string Dzien(long ms)
        {
            // Local calendar day of a Unix time, used as the event date.
            return DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("yyyy-MM-dd");
        }

        // ---------- składanie JSON-a ----------

        private static void Fale(StringBuilder sb, long pierwsza, int ile, long co, long now, int moja)
        {
            // Writes ile waves spaced co ms apart, starting at pierwsza. A wave is upcoming until
            // 15 min before its start, grid for those 15 min, racing for 90 min after the start,
            // then closed. These match grid_open_sec 900 and cutoff_sec 5400 in Wydarzenie. For
            // example, with the first wave 9 min ahead, wave 0 is grid and wave 1 (39 min ahead)
            // is upcoming.
            sb.Append("\"waves\":[");
            for (int i = 0; i < ile; i++)
            {
                long start = pierwsza + i * co;
                string stan = now < start - 15 * 60000L ? "upcoming"
                            : now < start ? "grid"
                            : now < start + 90 * 60000L ? "racing"
                            : "closed";
                if (i > 0) sb.Append(',');
                string g = Godz(start);
                // The id is "w" plus the start time without the colon, so 09:00 becomes "w0900",
                // the form Przygotuj passes as the wave to select. on_grid and finished are 1 only
                // for wave index moja.
                sb.Append("{\"id\":\"w").Append(g.Replace(":", "")).Append("\",\"label\":\"").Append(g)
                  .Append("\",\"start_ms\":").Append(start)
                  .Append(",\"state\":\"").Append(stan).Append("\",\"on_grid\":").Append(i == moja ? 1 : 0)
                  .Append(",\"finished\":").Append(i == moja ? 1 : 0)
                  .Append(",\"joinable\":0}");
            }
            sb.Append("]");
        }

        private static void Wydarzenie(StringBuilder sb, string id, string label, string data,
            string trasa, string nazwaTrasy, string dist, string access, string kind, int test,
            bool zapisany, bool ukonczony, bool wGrze,
            long pierwsza, int ile, long co, long now, string klub = "")
        {
            // Writes one event object. In the "me" block, can_signup is 1 only when not signed and
            // wGrze is true, and can_unsignup only when signed and not finished. For example,
            // PoMecie passes signed and finished, giving attempts 1 and both flags 0.
            sb.Append("{\"id\":\"").Append(id).Append("\",\"label\":\"").Append(label)
              .Append("\",\"badge\":\"\",\"subtitle\":\"Rower 20 km w fali\",\"desc\":\"\",\"rules\":[],")
              .Append("\"date\":\"").Append(data).Append("\",\"route_id\":\"").Append(trasa)
              .Append("\",\"route_name\":\"").Append(nazwaTrasy).Append("\",\"finish_m\":20000,")
              .Append("\"dist_label\":\"").Append(dist).Append("\",\"phase\":\"upcoming\",\"is_test\":").Append(test)
              .Append(",\"access\":\"").Append(access).Append("\",\"kind\":\"").Append(kind).Append("\",")
              .Append("\"club_name\":\"").Append(klub).Append("\",")
              .Append("\"min_app\":\"1.1.0\",\"min_panel\":\"1.1.0\",\"platforms\":\"windows,android,ios\",")
              .Append("\"require_hr\":0,\"allow_sim\":0,")
              .Append("\"grid_open_sec\":900,\"late_join_sec\":120,\"cutoff_sec\":5400,")
              .Append("\"me\":{\"signed\":").Append(zapisany ? 1 : 0)
              .Append(",\"finished\":").Append(ukonczony ? 1 : 0)
              .Append(",\"attempts\":").Append(ukonczony ? 1 : 0)
              .Append(",\"can_join\":0,\"tri_status\":\"none\",\"submit_url\":\"\",")
              .Append("\"kg_locked\":0,\"msg\":\"\",\"signup_url\":\"\",")
              .Append("\"can_signup\":").Append((!zapisany && wGrze) ? 1 : 0)
              .Append(",\"can_unsignup\":").Append((zapisany && !ukonczony) ? 1 : 0).Append("},");
            // A finished event marks wave 0 as the one the user rode. Otherwise -1 matches no wave
            // index.
            Fale(sb, pierwsza, ile, co, now, ukonczony ? 0 : -1);
            sb.Append("}");
        }

        private static string Lista(Stan s, long now)
        {
            StringBuilder sb = new StringBuilder();
            // server_ms is the same now that every relative time below is computed from.
            sb.Append("{\"ok\":true,\"server_ms\":").Append(now).Append(",\"events\":[");

            // Pierwsza fala etapu 6 względem chwili obecnej:
            //  - DzienWyscigu: za 55 min;
            //  - LiniaOtwarta: za 9 min (linia startu już otwarta);
            //  - PoMecie: 50 min temu.
            // W pozostałych stanach etap 6 ma stałą datę.
            long co;
            string wspolnaData;
            // Inside this switch, co is the start of the first stage 6 wave, not the spacing that
            // Fale calls co. In DzienWyscigu, 3300000 ms is 55 min, so wave 0 is still upcoming.
            // In LiniaOtwarta, 540000 ms is 9 min, so wave 0 is already grid.
            switch (s)
            {
                case Stan.DzienWyscigu:
                    co = now + 3300000L;
                    // The date comes from the first wave's local day, so close to midnight it can
                    // differ from the current day.
                    wspolnaData = Dzien(co);
                    break;
                case Stan.LiniaOtwarta:
                    co = now + 540000L;
                    wspolnaData = Dzien(co);
                    break;
                case Stan.PoMecie:
                    co = now - 3000000L;
                    wspolnaData = Dzien(co);
                    break;
                default:
                    // States with no live race use a fixed date and a fixed 08:30 start.
                    co = Ms(new DateTime(2026, 12, 12, 8, 30, 0, DateTimeKind.Local));
                    wspolnaData = "2026-12-12";
                    break;
            }

            // Only Zapisy leaves stage 6 unsigned, and only PoMecie marks it finished.
            bool firstWydarzenia = s != Stan.Zapisy;
            bool zapisanyNaKoniec = s == Stan.PoMecie;

            // Seven waves 30 min apart (1800000 ms). With the fixed 08:30 start they run 08:30 to
            // 11:30, so "w0900" is index 1 and "w1000" is index 3.
            Wydarzenie(sb, E6, "Etap 6 wirtualny", wspolnaData, "wulkan", "Polskaventura",
                "Wirtualny (400m / 20km / 5km)", "open", "etap", 0,
                firstWydarzenia, zapisanyNaKoniec, true, co, 7, 1800000L, now);

            sb.Append(',');
            // Stage 5 has a fixed date and is neither signed nor open for sign-up (wGrze false).
            // Its wave states come from the real clock compared with that date.
            long pierw5 = Ms(new DateTime(2026, 11, 7, 8, 30, 0, DateTimeKind.Local));
            Wydarzenie(sb, E5, "Etap 5 wirtualny", "2026-11-07",
                "wulkan", "Polskaventura", "Wirtualny (400m / 20km / 5km)", "open", "etap", 0,
                false, false, false, pierw5, 7, 1800000L, now);

            if (s == Stan.Duzo)
            {
                // Duzo adds three events starting two days ahead, each one a day after the
                // previous. These are an invite-only test event with three waves 10 min apart, a
                // club race carrying a club name, and a group training.
                long historia = now + 2L * 86400000L;
                sb.Append(',');
                Wydarzenie(sb, "etap6-test", "Etap 6 wirtualny", Dzien(historia),
                    "wulkan", "Polskaventura", "Wirtualny (400m / 20km / 5km)", "invite", "etap", 1,
                    true, false, false, historia, 3, 600000L, now);
                sb.Append(',');
                Wydarzenie(sb, "klub-triwolak", "Wyścig klubowy TRIWOLAK", Dzien(historia + 86400000L),
                    "malbork", "Castle Triathlon Malbork", "", "club", "wyscig", 0,
                    false, false, true, historia + 86400000L, 1, 1800000L, now, klub: "TRIWOLAK");
                sb.Append(',');
                Wydarzenie(sb, "trening-czwartek", "Czwartkowy trening grupowy", Dzien(historia + 2L * 86400000L),
                    "sierakow", "Triathlon w Sierakowie", "", "open", "trening", 0,
                    true, false, false, historia + 2L * 86400000L, 1, 1800000L, now);
            }

            sb.Append("]}");
            return sb.ToString();
        }

        private static WydarzeniaNowe Warstwa()
        {
            // Looked up again on each call rather than kept, and null when no page exists.
            return EventsBootstrap.Page != null ? EventsBootstrap.Page.NowaWarstwa : null;
        }

        // ---------- jeden stan: wstrzykuje dane i otwiera stronę ----------

        private static IEnumerator Ustaw(Stan s, string wybrane, string fala)
        {
            // Needs both the client and the page from EventsBootstrap. Without them the coroutine
            // logs an error and ends without injecting anything.
            EventsClient cli = EventsBootstrap.Client;
            EventsScreen page = EventsBootstrap.Page;
            if (cli == null || page == null)
            {
                Debug.LogError("[ekrany] brak EventsScreen");
                yield break;
            }
            // now is read once so the JSON and its server_ms agree.
            long now = ServerClock.LocalNowMs();
            ServerClock.DebugSet(0);
            cli.DebugInject(Lista(s, now), 251);

            // The data is injected before the page opens with the chosen event. The layer is reset
            // and given 0.8 s of scaled time before a wave is selected.
            page.Open(wybrane);
            WydarzeniaNowe wyd = Warstwa();
            if (wyd != null) wyd.DebugOdNowa();
            yield return new WaitForSeconds(0.8f);

            if (!string.IsNullOrEmpty(fala)) page.NowaFala(fala);

            // A 23-row finished general table whose my_index 2 matches the only row with me = 1,
            // which is third place.
            if (s == Stan.PoMecie)
            {
                // Tabela generalna z własnym wierszem na trzecim miejscu.
                EvBoardResp tablica = new EvBoardResp { ok = true, title = "GENERALNA", my_index = 2, rows = new EvBoardRow[23] };
                for (int i = 0; i < tablica.rows.Length; i++)
                {
                    // Times grow by 14 s per place. Row 2 gets t = 1948, shown as "32:28" with a
                    // gap of "+0:28", and the leader shows "-".
                    int t = 1920 + i * 14;
                    tablica.rows[i] = new EvBoardRow
                    {
                        uid = 100 + i,
                        me = i == 2 ? 1 : 0,
                        st = "fin",
                        cells = new[] { (i + 1).ToString(), "Zawodnik " + (i + 1),
                            (t / 60) + ":" + (t % 60).ToString("00"), i == 0 ? "-" : "+0:" + (i * 14).ToString("00") }
                    };
                }
                page.DebugMojRower(E6, tablica);
            }

            // The optional flag reveals the layer's result before the one-second wait.
            if (Flaga("-garvoria-odkryj"))
            {
                WydarzeniaNowe wynik = Warstwa();
                if (wynik != null) wynik.DebugOdkryj();
            }
            yield return new WaitForSeconds(1.0f);

            // The optional flag moves every ScrollRect under the layer to the bottom (normalized
            // position 0) and stops its inertia before a last half-second wait.
            if (Flaga("-garvoria-przewin"))
            {
                WydarzeniaNowe wynik = Warstwa();
                RectTransform sz = wynik != null ? wynik.DebugWarstwa : null;
                if (sz != null)
                    foreach (ScrollRect p in sz.GetComponentsInChildren<ScrollRect>(true))
                    {
                        p.verticalNormalizedPosition = 0f;
                        p.velocity = Vector2.zero;
                    }
                yield return new WaitForSeconds(0.5f);
            }
        }

        /// <summary>
        /// Hides the login root, shows the menu canvas and waits 1.5 s. It then hides the sensors
        /// panel, shows the menu root and temporarily sets the discipline to cycling before setting
        /// up the requested case. Nazwa is set before the state, so the final logs carry the case
        /// name even when Ustaw stops early.
        /// </summary>
        public static IEnumerator Przygotuj(int nr, MonoBehaviour host, MainMenuController ctrl,
            GameObject menuCanvas, LoginGate gate)
        {
            if (gate != null && gate.loginRoot != null) gate.loginRoot.SetActive(false);
            if (menuCanvas != null) menuCanvas.SetActive(true);
            yield return new WaitForSeconds(1.5f);

            if (ctrl != null && ctrl.sensorsPanel != null) ctrl.sensorsPanel.SetActive(false);
            if (ctrl != null && ctrl.menuRoot != null) ctrl.menuRoot.SetActive(true);

            DyscyplinaGry.UstawTymczasowo(Dyscyplina.Kolarstwo);
            switch (nr)
            {
                case 170:
                    Nazwa = "ui-170-wydarzenia-zapisy";
                    yield return Ustaw(Stan.Zapisy, E6, "w0900");
                    break;
                case 171:
                    Nazwa = "ui-171-wydarzenia-zapisany";
                    yield return Ustaw(Stan.Zapisany, E6, "w0900");
                    break;
                case 172:
                    Nazwa = "ui-172-wydarzenia-zakonczone";
                    yield return Ustaw(Stan.Zapisy, E5, null);
                    break;
                case 173:
                    Nazwa = "ui-173-wydarzenia-kod";
                    yield return Ustaw(Stan.Zapisy, E6, "w0900");
                    {
                        WydarzeniaNowe warstwa = Warstwa();
                        // Fills the code field with a fixed string only when the flag is given,
                        // and with an empty string otherwise.
                        if (warstwa != null) warstwa.DebugKod(Flaga("-garvoria-wydkod") ? "BRAMEVEL12" : "");
                        else Debug.LogError("[ekrany] brak warstwy WydarzeniaNowe");
                        yield return new WaitForSeconds(0.6f);
                    }
                    break;
                case 174:
                    Nazwa = "ui-174-wydarzenia-dzien-wyscigu";
                    yield return Ustaw(Stan.DzienWyscigu, E6, null);
                    break;
                case 175:
                    // Unless the no-hardware flag is given, the bridge is marked locally connected
                    // and fed a devices message before the page opens. The log below then reports
                    // whether the page's entry button is active.
                    Nazwa = "ui-175-wydarzenia-linia-otwarta" + (Flaga("-garvoria-bezsprzetu") ? "-bez-sprzetu" : "");
                    if (!Flaga("-garvoria-bezsprzetu"))
                    {
                        BridgeClient spr = UnityEngine.Object.FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include);
                        if (spr != null)
                        {
                            spr.MarkLocalConnected();
                            spr.InjectLocal("{\"type\":\"devices\",\"panelVersion\":\"1.1.6\"," +
                                "\"rideOpts\":1,\"kilka\":1,\"trainerStatus\":\"connected\"," +
                                "\"trainerName\":\"TRENAZER 4821\",\"trainerKind\":\"FTMS\"," +
                                "\"trainerErg\":\"yes\",\"hrStatus\":\"connected\"," +
                                "\"hrName\":\"PAS TETNA 0937\",\"cadenceStatus\":\"connected\"}");
                        }
                    }
                    yield return Ustaw(Stan.LiniaOtwarta, E6, null);
                    {
                        EventsScreen ep = EventsBootstrap.Page;
                        Debug.Log("[ui2] wydarzenia linia otwarta: przycisk wejścia strony " +
                            (ep != null && ep.NoweWejscieAktywne ? "AKTYWNY" : "PRZYGASZONY"));
                    }
                    break;
                case 176:
                    Nazwa = "ui-176-wydarzenia-po-mecie";
                    yield return Ustaw(Stan.PoMecie, E6, null);
                    break;
                case 177:
                    Nazwa = "ui-177-wydarzenia-test";
                    yield return Test();
                    break;
                case 178:
                    // Obrót okna przy otwartej stronie: wybrane wydarzenie i fala powinny zostać.
                    Nazwa = "ui-178-wydarzenia-obrot";
                    // Records the selected event and wave label, clears DebugSafeArea and swaps
                    // width and height in a window. It waits 2.5 s because the resolution change
                    // does not apply at once, then logs whether the same selection survived.
                    yield return Ustaw(Stan.Zapisany, E6, "w1000");
                    {
                        EventsScreen strona = EventsBootstrap.Page;
                        string przed = strona != null ? strona.NowyWybranyId + " fala " + Fala(strona) : "?";
                        int szer = Screen.width, wys = Screen.height;
                        UiCzytelnosc.DebugSafeArea = new Rect();
                        Screen.SetResolution(wys, szer, FullScreenMode.Windowed);
                        yield return new WaitForSeconds(2.5f);
                        string po = strona != null ? strona.NowyWybranyId + " fala " + Fala(strona) : "?";
                        Debug.Log("[ui2] wydarzenia obrót " + szer + "×" + wys + " → " +
                            Screen.width + "×" + Screen.height + ": przed " + przed +
                            ", po " + po +
                            ", warstwa " + (Warstwa() != null && Warstwa().Widac ? "TAK" : "NIE") +
                            (przed == po ? " (stan został)" : " (STAN ZGUBIONY)"));
                    }
                    break;
                case 179:
                    Nazwa = "ui-179-wydarzenia-duzo";
                    yield return Ustaw(Stan.Duzo, E6, null);
                    break;
                default:
                    // An unknown number still gets a name and then falls through to the final
                    // logs, which will report whatever layer is showing.
                    Nazwa = "ui-" + nr + "-wydarzenia-brak";
                    Debug.LogError("[ekrany] zrzut " + nr + ": brak stanu");
                    break;
            }

            // A final confirmation for every case: whether the new layer is visible, the menu
            // format, and the labels of the page button and of the layer's large button.
            WydarzeniaNowe potwierdzenie = Warstwa();
            Debug.Log("[ui2] wydarzenia zrzut " + Nazwa + ": nowa warstwa " +
                (potwierdzenie != null && potwierdzenie.Widac ? "TAK" : "NIE") +
                ", format " + MenuNowe.Format);
            EventsScreen page = EventsBootstrap.Page;
            if (page != null)
                Debug.Log("[ui2] wydarzenia przycisk strony pod spodem: " + page.NowyPrzyciskStrony +
                    "; duży przycisk warstwy: " + (potwierdzenie != null ? potwierdzenie.DuzyOpis : "-"));
            yield return new WaitForSeconds(0.6f);
        }

        private static string Fala(EventsScreen p)
        {
            // Gives the label of the target wave of the selected event, or "-" when there is no
            // selection or no wave.
            EvEventDto wybrane = p.NowyWybrany;
            EvWaveDto fala = wybrane != null ? p.NowaFalaCel(wybrane) : null;
            return fala != null ? fala.label : "-";
        }

        private static IEnumerator Test()
        {
            // Each tuple is state, selected event, wave to pick, whether to clear the code field,
            // and the name used in the log. The list covers neither LiniaOtwarta nor the rotation
            // case.
            int dobre = 0, zle = 0;
            (Stan, string, string, bool, string)[] przypadki = new[]
            {
                (Stan.Zapisy, E6, "w0900", false, "zapisy"),
                (Stan.Zapisany, E6, "w0900", false, "zapisany"),
                (Stan.Zapisy, E5, null, false, "zakończone"),
                (Stan.Zapisy, E6, null, true, "kod"),
                (Stan.DzienWyscigu, E6, null, false, "dzień wyścigu"),
                (Stan.PoMecie, E6, null, false, "po mecie"),
                (Stan.Duzo, E6, null, false, "dużo wydarzeń")
            };
            foreach ((Stan st, string sel, string fl, bool wkod, string co) in przypadki)
            {
                yield return Ustaw(st, sel, fl);
                if (wkod)
                {
                    WydarzeniaNowe warstwa = Warstwa();
                    if (warstwa != null) warstwa.DebugKod("");
                    yield return new WaitForSeconds(0.6f);
                }
                // The signed-up stage 6 case also reveals the layer, so the check covers the
                // controls that only show after that.
                if (st == Stan.Zapisany && sel == E6)
                {
                    WydarzeniaNowe warstwa = Warstwa();
                    if (warstwa != null) warstwa.DebugOdkryj();
                    yield return new WaitForSeconds(0.6f);
                }
                Sprawdz(co, ref dobre, ref zle);
            }
            Debug.Log("[wyd-test] koniec: " + dobre + " dobrych, " + zle + " złych, format " + MenuNowe.Format);
        }

        /// <summary>
        /// These buffers are shared by every Sprawdz and Trafia call and hold data only until the
        /// next call.
        /// </summary>
        private static readonly List<RaycastResult> trafienia = new List<RaycastResult>();
        private static readonly Vector3[] rogi = new Vector3[4];
        /// <summary>
        /// Checks every active Selectable in the layer whose target graphic accepts raycasts.
        /// Controls whose centre lies within 2 px of the screen edge are skipped, as are those
        /// outside an ancestor RectMask2D. A control counts as good only when a raycast at its
        /// centre hits it or a child. If it sits under a tilting MenuNowePochyl, it must also be
        /// hit at three points where it is actually drawn.
        /// </summary>
        private static void Sprawdz(string co, ref int dobre, ref int zle)
        {
            WydarzeniaNowe wyd = Warstwa();
            RectTransform przedmiot = wyd != null ? wyd.DebugWarstwa : null;
            EventSystem es = EventSystem.current;
            if (przedmiot == null || es == null) { Debug.LogWarning("[wyd-test] " + co + ": brak warstwy albo EventSystem"); zle++; return; }
            // The start values let the last log report this case's counts alone.
            int d0 = dobre, z0 = zle;
            foreach (Selectable sel in przedmiot.GetComponentsInChildren<Selectable>(false))
            {
                if (!sel.isActiveAndEnabled || sel.targetGraphic == null || !sel.targetGraphic.raycastTarget) continue;
                RectTransform rt = (RectTransform)sel.transform;
                rt.GetWorldCorners(rogi);
                Vector2 sr = MenuNowePochyl.PunktEkranu(rt, null, 0.5f, 0.5f);
                if (sr.x < 2 || sr.y < 2 || sr.x > Screen.width - 2 || sr.y > Screen.height - 2) continue;
                RectMask2D zas = sel.GetComponentInParent<RectMask2D>();
                // A mask on the control itself is ignored; only a mask on an ancestor can hide its
                // centre.
                if (zas != null && zas.transform != rt && !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)zas.transform, sr, null)) continue;
                string ladna = Sciezka(rt, przedmiot);
                bool podObrazem = Trafia(es, sr, rt, out string zInnim);
                MenuNowePochyl przod = null;
                // Uses the nearest ancestor whose Pochyla is true and stops there.
                for (Transform w = rt.parent; w != null && przod == null; w = w.parent)
                {
                    MenuNowePochyl p = w.GetComponent<MenuNowePochyl>();
                    if (p != null && p.Pochyla) przod = p;
                }
                bool pod3D = true;
                string zInnymPod = "", gdzieById = "";
                if (przod != null)
                {
                    RectTransform rola3d = (RectTransform)przod.transform;
                    foreach (float tt in new[] { 0.15f, 0.5f, 0.85f })
                    {
                        // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right.
                        // These two midpoints are the centres of the left and right edges, and
                        // 0.15, 0.5 and 0.85 sample along the horizontal middle line.
                        Vector3 pkt = Vector3.Lerp((rogi[0] + rogi[1]) * 0.5f, (rogi[2] + rogi[3]) * 0.5f, tt);
                        // The point is moved into the tilting object's local space, reshaped by
                        // Przeksztalc, then taken back to world space. This gives where it is
                        // drawn, which is then turned into a screen point with a null camera.
                        Vector3 u = rola3d.localToWorldMatrix.MultiplyPoint3x4(przod.Przeksztalc(rola3d.worldToLocalMatrix.MultiplyPoint3x4(pkt)));
                        Vector2 ep = RectTransformUtility.WorldToScreenPoint(null, u);
                        bool pasuje = Trafia(es, ep, rt, out string kim);
                        gdzieById += " " + ep.ToString("0") + (pasuje ? "" : "!");
                        if (!pasuje) { pod3D = false; zInnymPod = kim; }
                    }
                }
                // One miss at the centre or at any sampled point makes the whole control a miss; a
                // "!" in the log marks the sampled point that failed.
                if (podObrazem && pod3D) dobre++; else zle++;
                Debug.Log("[wyd-test] " + co + ": " + (podObrazem && pod3D ? "TAK " : "NIE ") + ladna +
                    " środek " + sr.ToString("0") +
                    (przod != null ? " widać (" + przod.rola + ")" + gdzieById : "") +
                    (podObrazem ? "" : " zasłonięty przez " + zInnim) +
                    (pod3D ? "" : " w miejscu rysunku trafia " + zInnymPod));
            }
            Debug.Log("[wyd-test] " + co + ": " + (dobre - d0) + " dobrych, " + (zle - z0) + " złych");
        }

        private static bool Trafia(EventSystem es, Vector2 p, RectTransform cel, out string co)
        {
            // RaycastAll returns hits sorted front to back, so index 0 is the topmost object. The
            // hit counts when that object is the target or one of its descendants, and co names
            // it, or "nic" when nothing was hit.
            PointerEventData ev = new PointerEventData(es) { position = p };
            trafienia.Clear();
            es.RaycastAll(ev, trafienia);
            GameObject top = trafienia.Count > 0 ? trafienia[0].gameObject : null;
            co = top != null ? Sciezka(top.transform, null) : "nic";
            return top != null && (top.transform == cel || top.transform.IsChildOf(cel));
        }

        private static string Sciezka(Transform t, Transform do_)
        {
            // Builds a slash-separated name path upward. It stops before do_, or at the root when
            // do_ is null, and stops adding parents once the text reaches 120 characters, so long
            // paths lose their top.
            StringBuilder sb = new StringBuilder(t.name);
            for (Transform p = t.parent; p != null && p != do_ && sb.Length < 120; p = p.parent)
                sb.Insert(0, p.name + "/");
            return sb.ToString();
        }
    }
}
