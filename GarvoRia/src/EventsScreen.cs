/*
 * Drives the events page. On first open it builds its own canvas and remembers the selected event
 * id, a wave choice per event and a cached own row from each event's general board. It also
 * exposes the data and actions (the Nowy… members) that the WydarzeniaNowe layer calls when it
 * lies on top of this page. Open tries once to attach that layer; while the layer is visible,
 * Update stops redrawing the older page, and NowaZdjeta hands drawing back. Entry is decided in
 * one place: NoweWejscieAktywne combines sign-up, the target wave's open line, the NoweWarunki
 * checklist and a free starter, and both the page's big button and the layer act through
 * NowyWejdz.
 */
using System;
using System.Collections.Generic;
using GarvoRia.Events;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Strona „Wydarzenia”: lista etapów Ligi i wydarzeń na kod, szczegóły wybranego, fale, zapis i wejście
    /// do wyścigu. Na nowym menu kładzie się na niej WydarzeniaNowe, której dane i akcje (Nowy…) są tutaj.
    /// </summary>
    public class EventsScreen : MonoBehaviour
    {
        /// <summary>
        /// Scene references. Each one is null-checked before use, so a missing reference hides that
        /// feature instead of throwing.
        /// </summary>
        public EventsClient client;
        public EventBoardPanel board;
        public EventStarter starter;
        public MainMenuController menu;
        public RouteManager routes;
        public BridgeClient bridge;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this instance, so the
        /// most recently awakened screen is the current one.
        /// </summary>
        public static EventsScreen Current { get; private set; }
        /// <summary>
        /// True only after Zbuduj has created the canvas and it is active. Close deactivates it, so
        /// the page counts as closed without being destroyed.
        /// </summary>
        public static bool AnyOpen { get { return Current != null && Current.canvas != null && Current.canvas.gameObject.activeSelf; } }

        /// <summary>Warunek startu pod TWÓJ START: poziom 0 gotowe, 1 uwaga, 2 blokuje.</summary>
        public struct NowyWarunek
        {
            public int poziom;
            public string nazwa, wartosc, akcja;
            /// <summary>
            /// Kept only when akcja is set (see W), so a row without button text never carries a
            /// click action.
            /// </summary>
            public Action klik;
        }

        /// <summary>
        /// Assigned once, on the first Open, from WydarzeniaNowe.Doloz. Null means the older page
        /// draws itself; NowaZdjeta sets it back to null.
        /// </summary>
        public WydarzeniaNowe NowaWarstwa { get; private set; }
        /// <summary>
        /// Set by Zapis and cleared in its callback, so only one sign-up or sign-out request runs
        /// at a time.
        /// </summary>
        public bool NowyZapisTrwa { get; private set; }
        /// <summary>
        /// Never null, because NowyWybierzCicho maps null to an empty string, and empty means
        /// nothing is selected. NowyWybrany resolves this id through the client on every read, so
        /// it follows refreshed event data.
        /// </summary>
        public string NowyWybranyId { get; private set; } = "";
        public EvEventDto NowyWybrany { get { return client != null ? client.Find(NowyWybranyId) : null; } }
        public bool NowyStarterZajety { get { return starter != null && starter.Busy; } }
        /// <summary>Napis i skutek przycisku strony dotychczasowej (do logów zrzutów).</summary>
        public string NowyPrzyciskStrony { get; private set; } = "";

        /// <summary>
        /// Keyed by event id, with the chosen wave id as the value. It is only a preference:
        /// NowaFalaCel ignores it once that wave can no longer be entered.
        /// </summary>
        readonly Dictionary<string, string> fale = new Dictionary<string, string>();        // wybrana fala per wydarzenie
        readonly Dictionary<string, EvBoardResp> moje = new Dictionary<string, EvBoardResp>(); // generalna z własnym wierszem
        /// <summary>
        /// Holds the unscaledTime of the last board request for each event; entries older than 60 s
        /// are fetched again. DebugMojRower stores float.MaxValue, which makes the age negative, so
        /// that row is never replaced.
        /// </summary>
        readonly Dictionary<string, float> mojeO = new Dictionary<string, float>();
        /// <summary>
        /// Ensures Doloz is attempted only once per component lifetime, even when it returned null.
        /// </summary>
        bool nowaProbowana;

        Canvas canvas;
        RectTransform lista;
        TMP_Text tytulT, podT, stanT, falaT, warunkiT, opisT, duzyT;
        Button duzy, wypisz, tablica;
        RectTransform chipy;
        /// <summary>
        /// The signatures last drawn; resetting them to an empty string forces the list or wave
        /// chips to rebuild on the next refresh.
        /// </summary>
        string listaSig = "", chipySig = "";
        /// <summary>
        /// The unscaledTime of the next Update refresh; setting it to 0 makes the next frame
        /// redraw.
        /// </summary>
        float nastepny;

        void Awake() { Current = this; }
        void OnDestroy() { if (Current == this) Current = null; }

        // ---------------- otwieranie ----------------

        public void Open() { Open(null); }

        public void Open(string eventId)
        {
            // The canvas is built lazily and only once, and every UI field used by Lista and
            // Szczegoly comes from Zbuduj.
            if (canvas == null) Zbuduj();
            canvas.gameObject.SetActive(true);
            // An empty id keeps the previous selection, so reopening the page returns to the same
            // event.
            if (!string.IsNullOrEmpty(eventId)) NowyWybranyId = eventId;
            if (!nowaProbowana)
            {
                nowaProbowana = true;
                NowaWarstwa = WydarzeniaNowe.Doloz(canvas, this, menu);
            }
            // Paired with SetScreenOpen(false) in Close.
            if (client != null) client.SetScreenOpen(true);
            // Clearing the signatures and the timer makes the first Update after opening redraw
            // everything.
            listaSig = chipySig = "";
            nastepny = 0f;
            Debug.Log("[event] strona WYDARZENIA" + (string.IsNullOrEmpty(eventId) ? "" : " · " + eventId) + (NowaWarstwa != null ? " (nowy wygląd)" : ""));
        }

        public void Close()
        {
            if (canvas != null) canvas.gameObject.SetActive(false);
            if (client != null) client.SetScreenOpen(false);
        }

        /// <summary>Esc: szczegóły → lista → zamknięcie.</summary>
        public void EscapeStep()
        {
            // On the older page the first Esc clears the selection, which hides the detail card,
            // and the second closes the page; with the new layer present, Esc closes at once.
            if (NowaWarstwa == null && !string.IsNullOrEmpty(NowyWybranyId)) { NowyWybranyId = ""; nastepny = 0f; return; }
            Close();
        }

        /// <summary>Szczegóły wydarzenia; bez zapisu od razu okienko, jak dołączyć.</summary>
        public void DebugShowDetail(string eventId)
        {
            Open(eventId);
            var ev = client != null ? client.Find(eventId) : null;
            // The join dialog opens only for an event the player is not signed up for.
            if (ev != null && !EventsClient.IsSigned(ev)) NowyJakDolaczyc();
        }

        public void DebugMojRower(string eventId, EvBoardResp b)
        {
            if (string.IsNullOrEmpty(eventId) || b == null) return;
            moje[eventId] = b;
            // The board is injected as the player's own row without any network request.
            mojeO[eventId] = float.MaxValue;
        }

        // ---------------- dane i akcje ----------------

        public static string Nazwa(EvEventDto ev) { return ev == null ? "" : string.IsNullOrEmpty(ev.label) ? ev.id : ev.label; }

        /// <summary>
        /// Copies the client's events into a new list and skips null entries; it returns an empty
        /// list when there is no client or no events.
        /// </summary>
        public List<EvEventDto> NowaLista()
        {
            var l = new List<EvEventDto>();
            if (client != null && client.Events != null) foreach (var e in client.Events) if (e != null) l.Add(e);
            return l;
        }

        public void NowyWybierz(string eventId)
        {
            NowyWybierzCicho(eventId);
            var ev = NowyWybrany;
            Debug.Log("[event] wybrane wydarzenie " + eventId + (ev != null ? " (" + EventsClient.LivePhase(ev) + (EventsClient.IsSigned(ev) ? ", zapisany" : "") + ")" : ""));
        }

        /// <summary>
        /// Selects without logging; resetting the timer redraws the selection on the next frame.
        /// </summary>
        public void NowyWybierzCicho(string eventId) { NowyWybranyId = eventId ?? ""; nastepny = 0f; }

        public void NowaFala(string waveId)
        {
            // A wave choice needs a selected event and is stored under that event's id.
            if (string.IsNullOrEmpty(NowyWybranyId) || string.IsNullOrEmpty(waveId)) return;
            fale[NowyWybranyId] = waveId;
            nastepny = 0f;
        }

        /// <summary>Fala, do której gracz wejdzie: wybrana (póki da się wejść), wskazana przez serwer albo najbliższa.</summary>
        public EvWaveDto NowaFalaCel(EvEventDto ev)
        {
            // Picks the wave in priority order: the stored choice, then the server's
            // next_joinable_wave, then the nearest wave by clock, then the first wave that is not
            // closed.
            if (ev == null || ev.waves == null || ev.waves.Length == 0) return null;
            long now = ServerClock.NowMs();
            bool zegar = ServerClock.Known;
            if (fale.TryGetValue(ev.id, out string wid))
            {
                var w = ev.Wave(wid);
                // With a known clock the stored wave is valid until its start plus late_join_sec;
                // for example, a start at 600000 ms with 120 s of late join stays valid until
                // 720000 ms. Without a clock only the state "closed" rules it out.
                if (w != null && w.finished != 1 && (zegar ? w.StartMs + ev.late_join_sec * 1000L >= now : w.state != "closed")) return w;
            }
            var nx = ev.me != null ? ev.Wave(ev.me.next_joinable_wave) : null;
            if (nx != null) return nx;
            var starts = new long[ev.waves.Length];
            // Null waves get a start of 0 so that the returned index still matches ev.waves.
            for (int i = 0; i < starts.Length; i++) starts[i] = ev.waves[i] != null ? ev.waves[i].StartMs : 0;
            if (zegar)
            {
                int i = EventMath.NextWaveIndex(now, starts, ev.late_join_sec);
                // A negative index from NextWaveIndex means no wave is joinable, which gives null.
                return i >= 0 ? ev.waves[i] : null;
            }
            foreach (var w in ev.waves) if (w != null && w.state != "closed") return w;
            return null;
        }

        public void NowaGeneralna()
        {
            var ev = NowyWybrany;
            // Passes a null wave so the board shows the event's general standings rather than a
            // single wave.
            if (ev != null && board != null) board.ShowBrowse(ev, null, null);
        }

        /// <summary>Nowa warstwa zdjęta (awaria, wyłączone nowe menu): wraca strona dotychczasowa.</summary>
        public void NowaZdjeta()
        {
            NowaWarstwa = null;
            listaSig = chipySig = "";
            nastepny = 0f;
        }

        /// <summary>
        /// Builds the checklist in a fixed order, and blokuje becomes the first level-2 row. For
        /// example, a logged-out player gets KONTO LIGI at level 2 as the blocker, even if later
        /// rows also block.
        /// </summary>
        public List<NowyWarunek> NoweWarunki(EvEventDto ev, out NowyWarunek? blokuje)
        {
            var l = new List<NowyWarunek>();
            blokuje = null;
            if (ev == null) return l;
            bool konto = client != null && client.Logged, zapis = EventsClient.IsSigned(ev), most = bridge != null && bridge.Connected;
            W(l, "KONTO LIGI", konto ? "zalogowany" : "zaloguj się na konto Ligi", konto ? 0 : 2, null, null);
            W(l, "ZAPIS", zapis ? "jesteś na liście" : EventMath.JoinInfoText(ev.access, ev.me != null ? ev.me.msg : null), zapis ? 0 : 2,
                zapis ? null : "JAK DOŁĄCZYĆ?", NowyJakDolaczyc);
            // The panel version is checked only while the bridge is connected, and an empty
            // min_panel skips the check.
            bool panelStary = most && !string.IsNullOrEmpty(ev.min_panel) && EventMath.VersionLess(bridge.PanelVersion, ev.min_panel);
            W(l, "APLIKACJA GARVORIA", !most ? "nie działa — uruchom grę skrótem z Pulpitu" : panelStary ? "zaktualizuj do " + ev.min_panel : "wersja " + bridge.PanelVersion,
                most && !panelStary ? 0 : 2, null, null);
            bool graStara = EventMath.VersionLess(Application.version, ev.min_app);
            W(l, "GRA", graStara ? "zaktualizuj do " + ev.min_app : "wersja " + Application.version, graStara ? 2 : 0, null, null);
            // A running discipline blocks the entry, because the stage is ridden on a bike.
            W(l, "DYSCYPLINA", DyscyplinaGry.Bieganie ? "etap jest na rowerze — zmień dyscyplinę" : "rower", DyscyplinaGry.Bieganie ? 2 : 0, null, null);
            // Closes this page before the sensors UI is toggled.
            Action czujniki = () => { if (menu != null) { Close(); menu.UiToggleSensors(); } };
            bool tr = menu != null && menu.TrainerConnected, sim = menu != null && menu.SimOn;
            // A missing trainer blocks the entry; the simulator passes only when allow_sim == 1.
            // menu.TrainerName is reached only when tr is true, which needs a non-null menu.
            W(l, "TRENAŻER", !tr ? "podłącz trenażer — etap wymaga pomiaru mocy" : sim && ev.allow_sim != 1 ? "symulator niedozwolony — podłącz własny trenażer" : sim ? "symulator" : menu.TrainerName,
                tr && (!sim || ev.allow_sim == 1) ? 0 : 2, tr && (!sim || ev.allow_sim == 1) ? null : "CZUJNIKI", czujniki);
            bool hr = menu != null && menu.HrConnected;
            // The heart-rate row appears only when require_hr > 0 or a strap is connected: 1 gives
            // a warning (level 1), 2 or more blocks.
            if (ev.require_hr > 0 || hr)
                W(l, "PULSOMETR", hr ? "połączony" : ev.require_hr >= 2 ? "wymagany — podłącz pas HR" : "zalecany", hr ? 0 : ev.require_hr >= 2 ? 2 : 1, hr ? null : "CZUJNIKI", czujniki);
            // The event's route_id must be listed in routes.routeIds.
            bool trasa = routes != null && routes.routeIds != null && Array.IndexOf(routes.routeIds, ev.route_id) >= 0;
            W(l, "TRASA", trasa ? (string.IsNullOrEmpty(ev.route_name) ? ev.route_id : ev.route_name) : "brak w tej wersji gry — zaktualizuj grę", trasa ? 0 : 2, null, null);
            // A weight locked at sign-up wins over the weight saved in PlayerPrefs; a value of 0
            // from either source blocks the entry.
            float kg = ev.me != null && ev.me.kg_locked > 0f ? ev.me.kg_locked : PlayerPrefs.GetFloat("bramevel.weightKg", 0f);
            W(l, "WAGA", kg > 0f ? kg.ToString("0.#") + " kg" + (ev.me != null && ev.me.kg_locked > 0f ? " (z zapisu)" : "") : "uzupełnij wagę w profilu", kg > 0f ? 0 : 2, null, null);
            foreach (var w in l) if (w.poziom == 2) { blokuje = w; break; }
            return l;
        }

        static void W(List<NowyWarunek> l, string nazwa, string wartosc, int poziom, string akcja, Action klik)
        {
            // A null value is stored as an empty string.
            l.Add(new NowyWarunek { nazwa = nazwa, wartosc = wartosc ?? "", poziom = poziom, akcja = akcja, klik = akcja != null ? klik : null });
        }

        /// <summary>Wejście możliwe teraz: zapis, otwarta linia fali, nic nie blokuje, starter wolny.</summary>
        public bool NoweWejscieAktywne
        {
            get
            {
                var ev = NowyWybrany;
                // The cheap checks run first, and entry also needs a known server clock.
                if (ev == null || !EventsClient.IsSigned(ev) || EventRun.InRide || NowyStarterZajety || !ServerClock.Known) return false;
                if (ev.me != null && ev.me.finished == 1) return false;
                var cel = NowaFalaCel(ev);
                // The target wave must have its line open according to EventMath.LineOpen, using
                // grid_open_sec and late_join_sec.
                if (cel == null || !EventMath.LineOpen(ServerClock.NowMs(), cel.StartMs, ev.grid_open_sec, ev.late_join_sec)) return false;
                // The whole checklist is rebuilt on every read of this property; Szczegoly and
                // UiDuzy read it on each refresh or click.
                NoweWarunki(ev, out NowyWarunek? blok);
                return blok == null;
            }
        }

        /// <summary>
        /// Returns whatever is cached and meanwhile starts a background fetch when the entry is
        /// missing or older than 60 s, so the first call returns null. place is set to the number
        /// of rows, not to the player's rank.
        /// </summary>
        public EvBoardRow NowyMojRower(EvEventDto ev, out int place)
        {
            place = 0;
            if (ev == null) return null;
            if (!moje.TryGetValue(ev.id, out EvBoardResp b) || !mojeO.TryGetValue(ev.id, out float o) || Time.unscaledTime - o > 60f) PobierzMoj(ev.id);
            if (b == null || b.rows == null) return null;
            place = b.rows.Length;
            for (int i = 0; i < b.rows.Length; i++)
                if (b.rows[i] != null && (b.rows[i].me == 1 || i == b.my_index)) return b.rows[i];
            return null;
        }

        void PobierzMoj(string id)
        {
            if (client == null || (mojeO.TryGetValue(id, out float o) && Time.unscaledTime - o < 60f)) return;
            // The timestamp is set before the request, so a failed request is also retried only
            // after 60 s.
            mojeO[id] = Time.unscaledTime;
            client.Get(EventBoardPanel.BoardPath(id, null), (st, body) =>
            {
                var b = st == 200 ? EvJson.Parse<EvBoardResp>(body) : null;
                // Only ok responses are stored; resetting nastepny redraws the result on the next
                // frame.
                if (b != null && b.ok) { moje[id] = b; nastepny = 0f; }
            });
        }

        /// <summary>Główna akcja: zapis w grze, strona zapisów albo wejście do fali.</summary>
        public void NowyWejdz()
        {
            var ev = NowyWybrany;
            if (ev == null) return;
            if (!EventsClient.IsSigned(ev))
            {
                // Sign-up happens in the game when can_signup == 1; otherwise the player is shown
                // how to join.
                if (ev.me != null && ev.me.can_signup == 1) Zapis(ev, true);
                else NowyJakDolaczyc();
                return;
            }
            // Entry conditions are not rechecked here; UiDuzy checks NoweWejscieAktywne before
            // calling this.
            if (starter != null) starter.Begin(ev, NowaFalaCel(ev));
        }

        public void NowyJakDolaczyc()
        {
            var ev = NowyWybrany;
            if (ev == null) return;
            string tekst = EventMath.JoinInfoText(ev.access, ev.me != null ? ev.me.msg : null);
            // The dialog choices go in priority order: in-game sign-up, then an external sign-up
            // URL, then entry by code, then plain text only.
            if (ev.me != null && ev.me.can_signup == 1)
                InfoModal.Show(Nazwa(ev), tekst, null, null, "ZAPISZ SIĘ", null, null, "ZAMKNIJ", () => Zapis(ev, true), null);
            else if (ev.me != null && !string.IsNullOrEmpty(ev.me.signup_url))
                InfoModal.Show(Nazwa(ev), tekst, null, null, "OTWÓRZ ZAPISY", null, null, "ZAMKNIJ", () => BramevelSafari.Open(ev.me.signup_url), null);
            else if (ev.access == "code")
                InfoModal.Show(Nazwa(ev), tekst, null, null, "MAM KOD", null, null, "ZAMKNIJ", () => EventCodeModal.Show(client, NowyKodPrzyjety), null);
            else InfoModal.Show(Nazwa(ev), tekst);
        }

        public void NowyWypisz()
        {
            var ev = NowyWybrany;
            if (ev != null && EventsClient.IsSigned(ev)) Zapis(ev, false);
        }

        public void NowyZamknij() { Close(); }

        public void NowyKodPrzyjety(string eventId)
        {
            if (!string.IsNullOrEmpty(eventId)) NowyWybierz(eventId);
            // After a code is accepted, the event is selected and the list is refreshed from the
            // server.
            if (client != null) client.RefreshSoon();
        }

        void Zapis(EvEventDto ev, bool zapisz)
        {
            if (client == null || NowyZapisTrwa) return;
            NowyZapisTrwa = true;
            // Resetting the timer lets the button show ZAPISUJĘ… on the next frame.
            nastepny = 0f;
            Action<bool, string> cb = (ok, msg) =>
            {
                NowyZapisTrwa = false;
                nastepny = 0f;
                // A failure shows the message from the callback; success relies on the client's
                // own data being refreshed.
                if (!ok) InfoModal.Show(zapisz ? "NIE UDAŁO SIĘ ZAPISAĆ" : "NIE UDAŁO SIĘ WYPISAĆ", msg);
            };
            if (zapisz) client.Signup(ev.id, cb); else client.Unsignup(ev.id, cb);
        }

        public static float NowaTrasaKm(string routeId)
        {
            // Searches inactive objects too; it returns 0 when there is no catalog, no route id or
            // no matching entry.
            var kat = FindFirstObjectByType<RouteCatalog>(FindObjectsInactive.Include);
            if (kat == null || kat.entries == null || string.IsNullOrEmpty(routeId)) return 0f;
            foreach (var e in kat.entries) if (e != null && e.routeId == routeId) return e.km;
            return 0f;
        }

        // ---------------- strona dotychczasowa ----------------

        void Update()
        {
            // Skips the refresh when the page is closed, while the new layer is visible, or before
            // the next half-second tick.
            if (!AnyOpen || NowaWarstwa != null && NowaWarstwa.Widac || Time.unscaledTime < nastepny) return;
            nastepny = Time.unscaledTime + 0.5f;
            var l = NowaLista();
            // Stan konta i wersji w podpisie: pusta lista też rysuje swój napis (i zmienia go po zalogowaniu).
            string sig = client == null ? "|" : client.Logged + "|" + client.PanelTooOld + "|";
            // For example, a logged-in player with a current panel and one signed, live, selected
            // event "a" gives "True|False|a+live*;".
            foreach (var e in l) sig += e.id + (EventsClient.IsSigned(e) ? "+" : "-") + EventsClient.LivePhase(e) + (e.id == NowyWybranyId ? "*" : "") + ";";
            if (sig != listaSig) { listaSig = sig; Lista(l); }
            // The detail pane refreshes on every tick, not only when the signature changes.
            Szczegoly(NowyWybrany);
        }

        void Lista(List<EvEventDto> l)
        {
            // The list is rebuilt from scratch. Each row is 70 px high plus a 10 px gap, so y ends
            // at rows × 80, which becomes the scroll content height.
            for (int i = lista.childCount - 1; i >= 0; i--) Destroy(lista.GetChild(i).gameObject);
            float y = 0f;
            if (l.Count == 0)
                Napis(lista, "Pusto", client != null && client.PanelTooOld ? "Zaktualizuj aplikację GarvoRia — ta wersja nie pobiera wydarzeń."
                    : client != null && !client.Logged ? "Zaloguj się, żeby zobaczyć wydarzenia." : "Brak wydarzeń.", 17f, HudSkin.Text2, 0f, 0f, 420f, 60f).textWrappingMode = TextWrappingModes.Normal;
            foreach (var e in l)
            {
                string id = e.id;
                string napis = Nazwa(e) + "\n<size=70%>" + EvJson.DateShort(e.date) + " · " + Faza(e) + (EventsClient.IsSigned(e) ? " · ZAPISANY" : "") + "</size>";
                var b = EventUi.Button(lista, "Ev_" + id, napis, id == NowyWybranyId ? EventUi.BtnStyle.Primary : EventUi.BtnStyle.Secondary,
                    () => { NowyWybierz(id); listaSig = ""; if (!EventsClient.IsSigned(client.Find(id))) NowyJakDolaczyc(); }, out TMP_Text t, 17f);
                t.alignment = TextAlignmentOptions.MidlineLeft;
                t.textWrappingMode = TextWrappingModes.Normal;
                EventUi.TopLeft((RectTransform)b.transform, 0f, y, 420f, 70f);
                y += 80f;
            }
            lista.sizeDelta = new Vector2(0f, y);
        }

        static string Faza(EvEventDto e)
        {
            // Any phase other than live or done is shown as upcoming.
            switch (EventsClient.LivePhase(e)) { case "live": return "TRWA"; case "done": return "ZAKOŃCZONE"; default: return "NADCHODZI"; }
        }

        void Szczegoly(EvEventDto ev)
        {
            // The whole detail card is hidden when nothing is selected.
            EventUi.Show(tytulT.transform.parent, ev != null);
            if (ev == null) { NowyPrzyciskStrony = ""; return; }
            long now = ServerClock.NowMs();
            tytulT.text = Nazwa(ev);
            // The trim removes separators left by empty parts; for example, an empty subtitle
            // would otherwise leave a leading " · ".
            podT.text = string.Join(" · ", new[] { ev.subtitle, EvJson.DateLong(ev.date), ev.route_name }).Trim(' ', '·');
            opisT.text = (ev.desc ?? "") + (ev.rules != null && ev.rules.Length > 0 ? "\n• " + string.Join("\n• ", ev.rules) : "");
            bool zapis = EventsClient.IsSigned(ev), ukonczony = ev.me != null && ev.me.finished == 1;
            var cel = NowaFalaCel(ev);
            stanT.text = ukonczony ? "UKOŃCZONE" + MojWynik(ev) : zapis ? "ZAPISANY" + (cel != null ? " · FALA " + cel.label : "") : "BEZ ZAPISU — " + EventMath.JoinInfoText(ev.access, ev.me != null ? ev.me.msg : null);
            falaT.text = cel == null ? "" : StanFali(ev, cel, now);
            // Fale: chip na falę, wybrana podświetlona.
            string sig = ev.id + (cel != null ? cel.id : "");
            if (sig != chipySig)
            {
                chipySig = sig;
                for (int i = chipy.childCount - 1; i >= 0; i--) Destroy(chipy.GetChild(i).gameObject);
                float x = 0f;
                if (ev.waves != null)
                    foreach (var w in ev.waves)
                    {
                        if (w == null) continue;
                        string wid = w.id;
                        var b = EventUi.Button(chipy, "Fala_" + wid, w.label, cel != null && cel.id == wid ? EventUi.BtnStyle.Primary : EventUi.BtnStyle.Ghost,
                            () => { NowaFala(wid); chipySig = ""; }, out _, 15f);
                        EventUi.TopLeft((RectTransform)b.transform, x, 0f, 96f, 44f);
                        x += 106f;
                    }
            }
            var war = NoweWarunki(ev, out NowyWarunek? blok);
            var sb = new System.Text.StringBuilder();
            foreach (var w in war) sb.Append(w.poziom == 0 ? "<color=#CAF603>✓</color> " : w.poziom == 1 ? "<color=#FFB840>!</color> " : "<color=#FF4552>✕</color> ").Append(w.nazwa).Append(": ").Append(w.wartosc).Append('\n');
            // The checklist is shown only while the player is signed up and has not finished.
            warunkiT.text = zapis && !ukonczony ? sb.ToString() : "";
            // Przycisk strony: to samo, co duży przycisk nowej warstwy.
            string napis = ukonczony ? "GOTOWE" : !zapis ? (ev.me != null && (ev.me.can_signup == 1 || !string.IsNullOrEmpty(ev.me.signup_url)) ? (NowyZapisTrwa ? "ZAPISUJĘ…" : "ZAPISZ SIĘ") : ev.access == "code" ? "MAM KOD" : "JAK DOŁĄCZYĆ?")
                : EventRun.InRide ? "JUŻ JEDZIESZ" : cel == null ? "BRAK FAL" : EventMath.IsTraining(ev.kind) ? "WEJDŹ NA TRENING" : "WEJDŹ DO WYŚCIGU";
            // A finished or unsigned state keeps the button active, since it then closes the page
            // or starts joining; otherwise NoweWejscieAktywne decides.
            bool aktywny = ukonczony || !zapis || NoweWejscieAktywne;
            duzyT.text = napis;
            EventUi.Restyle(duzy, EventUi.BtnStyle.Primary, aktywny && !NowyZapisTrwa);
            // When the button is inactive, the text records why: the blocking condition, or else
            // the wave status.
            NowyPrzyciskStrony = napis + (aktywny ? " (aktywny)" : " (nieaktywny: " + (blok != null ? blok.Value.nazwa + " — " + blok.Value.wartosc : falaT.text) + ")");
            EventUi.Show(wypisz, zapis && !ukonczony && ev.me != null && ev.me.can_unsignup == 1);
            // The wave board button needs a target wave or a finished event.
            EventUi.Show(tablica, cel != null || ukonczony);
        }

        string MojWynik(EvEventDto ev)
        {
            var m = NowyMojRower(ev, out int n);
            // Needs at least three cells; cells[0] is shown as the place, cells[2] as the time,
            // and n as the number of rows.
            return m != null && m.cells != null && m.cells.Length > 2 ? " · czas " + m.cells[2] + " · miejsce " + m.cells[0] + " z " + n : "";
        }

        /// <summary>Stan fali z zegara serwera: odliczanie do linii, do strzału, wejście po strzale.</summary>
        static string StanFali(EvEventDto ev, EvWaveDto w, long now)
        {
            // Without a server clock only the wave label is shown.
            if (!ServerClock.Known) return "FALA " + w.label;
            switch (EventMath.StateAt(now, w.StartMs, ev.grid_open_sec, ev.cutoff_sec))
            {
                case WaveState.Upcoming: return "LINIA OTWIERA SIĘ " + Za(EventMath.Countdown(EventMath.UntilLineOpens(now, w.StartMs, ev.grid_open_sec)));
                case WaveState.Grid: return "LINIA OTWARTA · START ZA " + EventMath.Countdown(w.StartMs - now);
                case WaveState.Racing:
                    // For example, a start at 100000 ms, late_join_sec 60 and now at 130000 ms
                    // give wej = 30000, so 30 s of entry remain; once the window has passed, the
                    // elapsed race time is shown instead.
                    long wej = w.StartMs + ev.late_join_sec * 1000L - now;
                    return wej >= 0 ? "FALA JEDZIE · WEJŚCIE JESZCZE " + EventMath.Clock(wej) : "FALA JEDZIE · " + EventMath.Clock(now - w.StartMs);
                default: return "FALA ZAKOŃCZONA";
            }
        }

        /// <summary>
        /// Avoids a doubled "ZA " prefix when Countdown already returns one.
        /// </summary>
        static string Za(string s) { return s.StartsWith("ZA ") ? s : "ZA " + s; }

        void UiDuzy()
        {
            var ev = NowyWybrany;
            if (ev == null) return;
            // For a finished event the big button only closes the page.
            if (ev.me != null && ev.me.finished == 1) { Close(); return; }
            if (EventsClient.IsSigned(ev) && !NoweWejscieAktywne)
            {
                NoweWarunki(ev, out NowyWarunek? blok);
                var cel = NowaFalaCel(ev);
                // Explains the first blocking condition; if nothing blocks, it shows the wave
                // status or says no joinable waves are left.
                InfoModal.Show("JESZCZE NIE TERAZ", blok != null ? blok.Value.nazwa + ": " + blok.Value.wartosc
                    : cel != null ? StanFali(ev, cel, ServerClock.NowMs()) : "To wydarzenie nie ma już fal, do których można wejść.");
                return;
            }
            // Unsigned players also come here, and NowyWejdz sends them to sign up.
            NowyWejdz();
        }

        void Zbuduj()
        {
            // The canvas is created under this object with sort value 45. The list column sits on
            // the left, and the detail card on the right holds the texts, wave chips and buttons.
            canvas = EventUi.MakeCanvas("EventsCanvas", 45, transform);
            float k = EventUi.Readable(canvas);
            var strona = EventUi.Rect("Strona", canvas.transform);
            EventUi.Fill(strona, "Bg", HudSkin.Navy, true);
            Napis(strona, "Title", "WYDARZENIA", 34f, HudSkin.TextHi, 64f, 40f, 800f, 44f);
            Napis(strona, "Sub", "Etapy wirtualne Ligi i wydarzenia na kod. Jedziesz razem z innymi, w swojej fali.", 17f, HudSkin.Text2, 64f, 90f, 1200f, 26f);
            Guzik(strona, "BtnClose", "ZAMKNIJ", EventUi.BtnStyle.Ghost, Close, 1656f, 40f, 200f, 52f);
            Guzik(strona, "BtnKod", "MAM KOD", EventUi.BtnStyle.Secondary, () => EventCodeModal.Show(client, NowyKodPrzyjety), 1440f, 40f, 200f, 52f);
            var kol = EventUi.Rect("Lista", strona);
            EventUi.TopLeft(kol, 64f, 150f, 440f, 860f);
            lista = EventUi.ScrollColumn(kol, "Scroll", 0f, out _);
            var det = EventUi.Rect("Detail", strona);
            EventUi.TopLeft(det, 560f, 150f, 1296f, 860f);
            EventUi.Card(det, "Bg", HudSkin.Navy2, 0f);
            tytulT = Napis(det, "EvTitle", "", 30f, HudSkin.TextHi, 32f, 28f, 1232f, 40f);
            podT = Napis(det, "EvSub", "", 17f, HudSkin.Text2, 32f, 74f, 1232f, 26f);
            stanT = Napis(det, "EvState", "", 19f, HudSkin.Lime, 32f, 116f, 1232f, 28f);
            falaT = Napis(det, "EvWave", "", 22f, HudSkin.TextHi, 32f, 152f, 1232f, 32f);
            chipy = EventUi.Rect("Fale", det);
            EventUi.TopLeft(chipy, 32f, 196f, 1232f, 44f);
            warunkiT = Napis(det, "EvChecks", "", 16f, HudSkin.Text2, 32f, 256f, 600f, 300f);
            opisT = Napis(det, "EvDesc", "", 16f, HudSkin.Text2, 660f, 256f, 604f, 420f);
            warunkiT.textWrappingMode = opisT.textWrappingMode = TextWrappingModes.Normal;
            opisT.gameObject.AddComponent<JezykBez>();   // opis i reguły to dane Ligi: zostają, jak przyszły (jak na nowej stronie)
            // The big button's label text is kept in duzyT, so Szczegoly can change it on each
            // refresh.
            duzy = EventUi.Button(det, "BtnMain", "", EventUi.BtnStyle.Primary, UiDuzy, out duzyT, 26f);
            EventUi.TopLeft((RectTransform)duzy.transform, 32f, 760f, 560f, 72f);
            wypisz = Guzik(det, "BtnUnsign", "WYPISZ SIĘ", EventUi.BtnStyle.Ghost, NowyWypisz, 612f, 770f, 200f, 52f);
            tablica = Guzik(det, "BtnBoard", "TABLICA FALI", EventUi.BtnStyle.Secondary, () =>
            {
                var ev = NowyWybrany;
                var cel = NowaFalaCel(ev);
                if (ev != null && board != null) board.ShowBrowse(ev, cel != null ? cel.id : null, null);
            }, 832f, 770f, 200f, 52f);
            Guzik(det, "BtnGeneral", "GENERALNA", EventUi.BtnStyle.Secondary, NowaGeneralna, 1052f, 770f, 200f, 52f);
        }

        static TMP_Text Napis(Transform p, string n, string tekst, float kroj, Color c, float x, float y, float w, float h)
        {
            // Sizes of 26 and above use the Display font; smaller ones use Body.
            var t = EventUi.Text(p, n, tekst, kroj, c, kroj >= 26f ? UiRuntimeFonts.Display : UiRuntimeFonts.Body);
            EventUi.TopLeft(t.rectTransform, x, y, w, h);
            return t;
        }

        static Button Guzik(Transform p, string n, string napis, EventUi.BtnStyle s, UnityEngine.Events.UnityAction klik, float x, float y, float w, float h)
        {
            // Every button made here gets a 15-point label and a fixed top-left rectangle.
            var b = EventUi.Button(p, n, napis, s, klik, out _, 15f);
            EventUi.TopLeft((RectTransform)b.transform, x, y, w, h);
            return b;
        }
    }
}
