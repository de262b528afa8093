/*
 * Shows a scoreboard in a modal overlay canvas for three cases: an event wave or its general
 * standings, the finish board of the player's own event run, and a segment ranking. Each Show
 * method sets the mode and ids and calls Otworz, which builds the card. Update then polls through
 * Pobierz whenever the refresh time passes and no request is pending, and each reply goes to
 * Rysuj, which rebuilds the header and rows. ZOdcinka converts segment rankings into the same
 * EvBoardResp shape, so every mode uses one drawing path.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Tablica wyników: fala wydarzenia (przeglądanie, meta własnego przejazdu), generalna wydarzenia
    /// i ranking odcinka. Rysuje EvBoardResp (kolumny, wiersze, własny wiersz), pobiera przez EventsClient.
    /// </summary>
    public class EventBoardPanel : MonoBehaviour
    {
        public EventsClient client;

        /// <summary>
        /// Set by Otworz and cleared by Hide. Opening another panel first hides the one held here.
        /// </summary>
        public static EventBoardPanel OpenPanel { get; private set; }
        public static bool AnyOpen { get { return OpenPanel != null; } }

        const int Sort = 70;
        // Kolumny, gdy serwer ich nie podał: tak układa komórki tablica fali.
        static readonly string[] DomyslneKolumny = { "#", "ZAWODNIK", "CZAS", "STRATA", "HR", "W", "KM/H", "KG", "W/KG" };

        enum Tryb { Fala, Meta, Odcinek }
        Tryb tryb;
        string eventId = "", waveId = "", segId = "";
        Action onClose;
        EvBoardResp dane;
        /// <summary>
        /// True while a request is in flight. Update starts no other request until the reply
        /// callback clears it.
        /// </summary>
        bool laduje;
        /// <summary>
        /// odswiezO is the unscaled time of the next fetch: 0 means the next Update, and
        /// float.MaxValue means never. szerTab is the row width set by Otworz.
        /// </summary>
        float odswiezO, szerTab = 960f;

        Canvas canvas;
        RectTransform wiersze;
        TMP_Text brwT, tytulT, podT, stanT;

        /// <summary>Ścieżka tablicy wydarzenia: fala albo (bez fali) generalna.</summary>
        public static string BoardPath(string evId, string wave)
        {
            // Both ids are URL-escaped and null becomes empty. An evId of "a b" with no wave gives
            // /ride/events/a%20b/board.
            return "/ride/events/" + Uri.EscapeDataString(evId ?? "") + "/board" + (string.IsNullOrEmpty(wave) ? "" : "?wave=" + Uri.EscapeDataString(wave));
        }

        public void ShowBrowse(EvEventDto ev, string wave, Action closed)
        {
            if (ev == null) return;
            tryb = Tryb.Fala; eventId = ev.id; waveId = wave ?? ""; onClose = closed;
            // An empty or unknown wave yields no EvWaveDto, and the title then reads GENERALNA.
            EvWaveDto w = ev.Wave(waveId);
            Otworz(EventsScreen.Nazwa(ev), w != null ? "FALA " + w.label : "GENERALNA", ev.route_name);
        }

        public void ShowFinish()
        {
            tryb = Tryb.Meta; eventId = EventRun.EventId; waveId = EventRun.WaveId; onClose = null;
            Otworz(EventRun.EventLabel, "META · FALA " + EventRun.WaveLabel, "");
        }

        public void ShowSegment(string id, string eyebrow, string title, string subtitle, Action closed)
        {
            // Event ids are cleared, so Pobierz uses only segId.
            tryb = Tryb.Odcinek; segId = id ?? ""; eventId = waveId = ""; onClose = closed;
            Otworz(eyebrow, title, subtitle);
        }

        public void DebugShowBoard(EvBoardResp b, bool finish)
        {
            // Builds an empty card only when none is open. A call with finish false keeps the
            // current mode.
            if (canvas == null) Otworz("", "", "");
            if (finish) tryb = Tryb.Meta;
            odswiezO = float.MaxValue;       // dane próbne nie są nadpisywane odświeżeniem
            Rysuj(b);
        }

        public void Hide()
        {
            if (canvas != null) Destroy(canvas.gameObject);
            canvas = null;
            if (OpenPanel == this) OpenPanel = null;
            // The callback is taken and cleared before it runs, so a second Hide, or one triggered
            // from inside the callback, does not invoke it again.
            var cb = onClose;
            onClose = null;
            cb?.Invoke();
        }

        public void EscapeStep() { Hide(); }

        void Update()
        {
            // Polls only while the card exists, no request is pending and the refresh time has
            // passed.
            if (canvas == null || laduje || Time.unscaledTime < odswiezO) return;
            // Meta: tablica dopiero po odpowiedzi serwera z wynikiem.
            if (tryb == Tryb.Meta && !EventRun.ResultKnown) { Stan("WYSYŁAM WYNIK…"); odswiezO = Time.unscaledTime + 0.5f; return; }
            Pobierz();
        }

        void Pobierz()
        {
            // Without a client, polling stops until the refresh button or a new Otworz resets the
            // time.
            if (client == null) { Stan("Brak połączenia z serwerem."); odswiezO = float.MaxValue; return; }
            laduje = true;
            // The loading text appears only before the first data arrives, so later refreshes keep
            // the current rows visible.
            if (dane == null) Stan("Wczytuję…");
            // Send time, passed to ServerClock together with the receive time so the server
            // timestamp can be paired with the round trip.
            long wyslano = ServerClock.LocalNowMs();
            if (tryb == Tryb.Odcinek)
            {
                client.Get("/ride/segments/" + Uri.EscapeDataString(segId) + "/board?limit=100", (st, body) =>
                {
                    laduje = false;
                    // Segment rankings refresh every 60 s, whether or not the request succeeded.
                    odswiezO = Time.unscaledTime + 60f;
                    var s = st == 200 ? EvJson.Parse<SegBoardResp>(body) : null;
                    // Status 0 counts as no connection; any other failure counts as an unavailable
                    // ranking.
                    if (s == null || s.list == null) { Stan(st == 0 ? "Brak połączenia z serwerem." : "Ranking niedostępny."); return; }
                    Rysuj(ZOdcinka(s));
                });
                return;
            }
            client.Get(BoardPath(eventId, waveId), (st, body) =>
            {
                laduje = false;
                var b = st == 200 ? EvJson.Parse<EvBoardResp>(body) : null;
                // The wait is the server's refresh_sec, with a minimum of 10 s, or 30 s when the
                // reply did not parse. A refresh_sec of 5 gives 10.
                odswiezO = Time.unscaledTime + Mathf.Max(10, b != null ? b.refresh_sec : 30);
                if (b == null || !b.ok)
                {
                    // The body is read as an error object, and its message, if any, is shown
                    // instead of the generic text.
                    var e = EvJson.Parse<EvErr>(body);
                    Stan(e != null && !string.IsNullOrEmpty(e.message) ? e.message : st == 0 ? "Brak połączenia z serwerem." : "Tablica niedostępna.");
                    return;
                }
                if (b.server_ms > 0) ServerClock.AddRest((long)b.server_ms, wyslano, ServerClock.LocalNowMs());
                Rysuj(b);
            });
        }

        /// <summary>Ranking odcinka jako tablica: miejsce, zawodnik, czas, km/h, W, W/kg, data.</summary>
        static EvBoardResp ZOdcinka(SegBoardResp s)
        {
            // Columns come from SegmentsShots.BoardCols, and each row's cells follow the same
            // order.
            var b = new EvBoardResp { ok = true, columns = SegmentsShots.BoardCols() };
            var rows = new List<EvBoardRow>();
            foreach (var i in s.list)
            {
                if (i == null) continue;
                // my_index is taken before the row is added, so it matches the position in rows
                // even when null entries were skipped.
                if (i.me) b.my_index = rows.Count;
                // A missing time string falls back to formatting time_ms. Zero speed, power or
                // W/kg shows as a dash, and decimals use a comma: 32.46 km/h becomes 32,5.
                rows.Add(new EvBoardRow
                {
                    me = i.me ? 1 : 0, st = "fin",
                    cells = new[] { i.rank.ToString(), i.name, string.IsNullOrEmpty(i.time) ? Odcinki.Fmt(i.time_ms) : i.time,
                        i.kmh > 0f ? i.kmh.ToString("0.0").Replace('.', ',') : "-", i.w > 0 ? i.w + " W" : "-",
                        i.wkg > 0f ? i.wkg.ToString("0.0").Replace('.', ',') : "-", i.date },
                });
            }
            b.rows = rows.ToArray();
            return b;
        }

        // ---------------- rysowanie ----------------

        void Otworz(string brw, string tytul, string pod)
        {
            // Hiding another open panel first also runs that panel's close callback.
            if (OpenPanel != null && OpenPanel != this) OpenPanel.Hide();
            if (canvas != null) Destroy(canvas.gameObject);
            // State is reset so the first Update fetches at once.
            dane = null; laduje = false; odswiezO = 0f;
            OpenPanel = this;
            canvas = EventUi.MakeCanvas("EventBoardCanvas", Sort, transform);
            float k = EventUi.Readable(canvas);
            // A full-screen button behind the card closes the panel when the dimmed area is
            // clicked.
            var scrim = EventUi.Fill(canvas.transform, "Scrim", HudSkin.ModalBg, true).gameObject.AddComponent<Button>();
            scrim.transition = Selectable.Transition.None;
            scrim.onClick.AddListener(Hide);
            Vector2 cv = EventUi.CanvasSize() / k;
            // The card is at most 1100 × 880, with a 24-unit margin on each side in content units.
            // A 1920 × 1080 content area gives exactly 1100 × 880.
            float cw = Mathf.Min(1100f, cv.x - 48f), ch = Mathf.Min(880f, cv.y - 48f);
            var card = EventUi.Card(canvas.transform, "Card", HudSkin.Navy2, 0f, true).rectTransform;
            EventUi.Place(card, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(cw, ch));
            brwT = Napis(card, "Eyebrow", brw, 15f, HudSkin.Lime, 36f, 26f, cw - 72f, 22f);
            tytulT = Napis(card, "Title", tytul, 30f, HudSkin.TextHi, 36f, 52f, cw - 72f, 40f);
            podT = Napis(card, "Sub", pod, 15f, HudSkin.Text2, 36f, 96f, cw - 72f, 22f);
            EventUi.Ellipsis(podT);
            stanT = Napis(card, "State", "", 17f, HudSkin.Text2, 36f, 170f, cw - 72f, 30f);
            var obszar = EventUi.Rect("Rows", card);
            // The rows area keeps 36-unit side margins, 130 units below the top for the titles and
            // 96 above the bottom for the buttons. The scroll column starts 34 units down, leaving
            // room for the header row that Rysuj places at the top of this area.
            EventUi.Stretch(obszar, 36f, 130f, 36f, 96f);
            szerTab = cw - 72f;
            wiersze = EventUi.ScrollColumn(obszar, "Scroll", 34f, out _);
            var zamknij = EventUi.Button(card, "BtnClose", "ZAMKNIJ", EventUi.BtnStyle.Ghost, Hide, out _, 15f);
            EventUi.Place((RectTransform)zamknij.transform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-36f, 28f), new Vector2(200f, 52f));
            // Refresh sets the next fetch time to now, but Update still waits for any request in
            // flight.
            var odsw = EventUi.Button(card, "BtnRefresh", "ODŚWIEŻ", EventUi.BtnStyle.Secondary, () => { odswiezO = 0f; }, out _, 15f);
            EventUi.Place((RectTransform)odsw.transform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-252f, 28f), new Vector2(200f, 52f));
        }

        void Stan(string s)
        {
            if (stanT == null) return;
            stanT.text = s;
            EventUi.Show(stanT, !string.IsNullOrEmpty(s));
        }

        void Rysuj(EvBoardResp b)
        {
            if (b == null || wiersze == null) return;
            dane = b;
            // The server title replaces the opening title, except for segments, where it only
            // fills an empty title.
            if (!string.IsNullOrEmpty(b.title) && tytulT != null && tryb != Tryb.Odcinek) tytulT.text = b.title;
            if (!string.IsNullOrEmpty(b.title) && tytulT != null && tryb == Tryb.Odcinek && tytulT.text.Length == 0) tytulT.text = b.title;
            for (int i = wiersze.childCount - 1; i >= 0; i--) Destroy(wiersze.GetChild(i).gameObject);
            var rows = b.rows ?? new EvBoardRow[0];
            Stan(rows.Length == 0 ? (tryb == Tryb.Odcinek ? "Nikt jeszcze nie przejechał tego odcinka." : "Nikt jeszcze nie ukończył.") : "");
            int n = 0;
            // The widest row decides how many default columns to make when the server sent none.
            foreach (var r in rows) if (r != null && r.cells != null) n = Mathf.Max(n, r.cells.Length);
            var kol = new List<EvBoardCol>();
            // Default weights are 6 for the place, 30 for the left-aligned name and 10 for each
            // other column, so nine columns sum to 106.
            if (b.columns != null && b.columns.Length > 0) kol.AddRange(b.columns);
            else for (int i = 0; i < Mathf.Min(n, DomyslneKolumny.Length); i++)
                    kol.Add(new EvBoardCol { key = "c" + i, label = DomyslneKolumny[i], w = i == 1 ? 30f : i == 0 ? 6f : 10f, align = i == 1 ? "l" : "r" });
            float szer = szerTab, suma = 0f;
            foreach (var c in kol) suma += Mathf.Max(1f, c.w);
            Transform obszar = wiersze.parent.parent, stary = obszar.Find("Header");
            // Destroy takes effect only at the end of the frame, so renaming first keeps a later
            // Rysuj in the same frame from finding the old object as Header.
            if (stary != null) { stary.name = "HeaderStary"; Destroy(stary.gameObject); }
            Wiersz(obszar, "Header", kol, null, szer, suma, 0f, HudSkin.Label, false);
            float y = 0f;
            for (int i = 0; i < rows.Length; i++)
            {
                var r = rows[i];
                if (r == null) continue;
                // A row is highlighted when it flags itself or when its index equals my_index.
                bool moj = r.me == 1 || i == b.my_index;
                Wiersz(wiersze, "Row" + i, kol, r.cells, szer, suma, y, moj ? HudSkin.Lime : HudSkin.TextHi, moj);
                // Rows are 38 units tall with a 40-unit step, and the total becomes the scroll
                // content height.
                y += 40f;
            }
            wiersze.sizeDelta = new Vector2(0f, y);
        }

        /// <summary>
        /// Builds one row at y. A null komorki means the header, which shows the column labels in a
        /// smaller bold font at 30 units high. Each column gets szer × its weight (at least 1) /
        /// suma. suma adds the same clamped weights, so the columns fill szer exactly: at a width
        /// of 1028 with the default weights, the name column is 1028 × 30 / 106 ≈ 291.
        /// </summary>
        static void Wiersz(Transform p, string nazwa, List<EvBoardCol> kol, string[] komorki, float szer, float suma, float y, Color c, bool moj)
        {
            var rt = EventUi.Rect(nazwa, p);
            EventUi.TopLeft(rt, 0f, y, szer, komorki == null ? 30f : 38f);
            if (moj) EventUi.Fill(rt, "Me", new Color(HudSkin.Lime.r, HudSkin.Lime.g, HudSkin.Lime.b, 0.14f));
            float x = 0f;
            for (int i = 0; i < kol.Count; i++)
            {
                float w = szer * Mathf.Max(1f, kol[i].w) / suma;
                // Cells beyond the row's array are left blank.
                string tekst = komorki == null ? kol[i].label : i < komorki.Length ? komorki[i] : "";
                var t = EventUi.Text(rt, "C" + i, tekst ?? "", komorki == null ? 13f : 17f, c, komorki == null ? UiRuntimeFonts.Bold : UiRuntimeFonts.Body,
                    kol[i].align == "r" ? TextAlignmentOptions.MidlineRight : kol[i].align == "c" ? TextAlignmentOptions.Center : TextAlignmentOptions.MidlineLeft);
                EventUi.TopLeft(t.rectTransform, x + 6f, 0f, w - 12f, komorki == null ? 30f : 38f);
                EventUi.Ellipsis(t);
                x += w;
            }
        }

        static TMP_Text Napis(Transform p, string n, string tekst, float kroj, Color c, float x, float y, float w, float h)
        {
            // Sizes of 26 and above use the display font.
            var t = EventUi.Text(p, n, tekst ?? "", kroj, c, kroj >= 26f ? UiRuntimeFonts.Display : UiRuntimeFonts.Bold);
            EventUi.TopLeft(t.rectTransform, x, y, w, h);
            return t;
        }
    }
}
