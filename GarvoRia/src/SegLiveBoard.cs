/*
 * Shows a segment leaderboard card while a segment is being ridden, and shows the finished pass
 * with its finishing place for ResultSec seconds afterwards. Update runs every frame and chooses
 * result or live mode. It then either publishes the numbers through the public N* properties for
 * the new HUD, or places, builds and fills a canvas card through Where, Build and Fill. Boards are
 * fetched per segment id by Load and cached with timestamps. Ranking fills the shared ranked list,
 * which Widok and DlaNowegoHudu read afterwards. Widok sets rowsEnd, which the footer methods and
 * CardH rely on, so rows must be laid out before the footer.
 */
using System;
using System.Collections.Generic;
using GarvoRia.Ftp;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>Tablica odcinka na ekranie jazdy. Podczas odcinka rozpisuje wyścig — kto gdzie jest, do kogo i o ile — a po nim przez chwilę pokazuje wynik z miejscem na mecie.</summary>
    public class SegLiveBoard : MonoBehaviour
    {
        /// <summary>
        /// Set from the fade alpha (above 0.05) in Update or DlaNowegoHudu, and cleared in
        /// OnDisable. Because it is static, all instances share it and the last writer wins.
        /// </summary>
        public static bool Showing { get; private set; }

        /// <summary>
        /// Update does nothing while this is null, so the board stays hidden until it is assigned.
        /// </summary>
        public SegmentLive live;

        /// <summary>Wstrzyknięcie danych do testów.</summary>
        public static Func<string, SegBoardResp> Fake;

        /// <summary>
        /// Layout sizes in canvas units. HeadH is the y where the first row starts, and HeadH and
        /// FootH are subtracted from the height budget when Widok counts how many rows fit.
        /// </summary>
        public const float RowH = 24f, HeadH = 92f, FootH = 30f;
        /// <summary>
        /// The card width follows the ride panel's width, clamped to MinW..MaxW. FallbackW is used
        /// when no panel rect is found on screen.
        /// </summary>
        public const float MinW = 280f, MaxW = 360f, FallbackW = 300f;
        /// <summary>Ile sekund po przejeździe tu zostaje wynik.</summary>
        public const float ResultSec = 30f;

        /// <summary>
        /// TopRows is how many leading rows stay pinned above the gap. LiveRows and ResultRows are
        /// the row counts requested in each mode, and Widok may cut them to fit the height.
        /// </summary>
        private const int TopRows = 2, LiveRows = 6, ResultRows = 10;
        /// <summary>
        /// MinBoardH is the smallest phone height budget accepted below the panel before a list
        /// slot is tried. MetaBarH is the thickness of the progress bar.
        /// </summary>
        private const float MinBoardH = 208f, MetaBarH = 4f;

        private Canvas canvas;
        private RectTransform card, rowsRoot;
        private CanvasGroup group;
        private UiSlantRect bar, bg;
        private TMP_Text title, posBig, posSub, posLbl, foot, dots;
        private Image metaTlo, metaPasek;
        /// <summary>
        /// Unscaled time until which the header number keeps its overtake colour. flashUp picks
        /// green for a gained place and red for a lost one.
        /// </summary>
        private float flashUntil;
        private bool flashUp;

        /// <summary>
        /// Holds only successfully parsed boards, keyed by segment id. A failed refresh leaves an
        /// earlier board here.
        /// </summary>
        private readonly Dictionary<string, SegBoardResp> boards = new Dictionary<string, SegBoardResp>();
        /// <summary>
        /// Time of the last request or response for each id. Load uses it to refresh after 120 s,
        /// or to retry a failed id after 30 s.
        /// </summary>
        private readonly Dictionary<string, float> boardAt = new Dictionary<string, float>();
        /// <summary>
        /// Ids with a request in flight, so that no second request for the same id is sent until
        /// the callback runs.
        /// </summary>
        private readonly HashSet<string> loading = new HashSet<string>();
        /// <summary>
        /// Ids whose last request failed. Failed() reports a failure only when no cached board
        /// exists.
        /// </summary>
        private readonly HashSet<string> failed = new HashSet<string>();
        /// <summary>
        /// Row views are kept across frames by entry key, so a row can ease from its old y to its
        /// new y. Rows not used in a frame are destroyed by Widok.
        /// </summary>
        private readonly List<RowView> pool = new List<RowView>();
        /// <summary>
        /// Every board time plus the current ride, sorted and ranked by Ranking. Widok and
        /// DlaNowegoHudu both read it after Ranking runs.
        /// </summary>
        private readonly List<Entry> ranked = new List<Entry>();
        private readonly List<Entry> view = new List<Entry>();
        /// <summary>
        /// builtW starts at -1 so the first Update always builds. The place* values are written by
        /// Where each frame and read by Widok.
        /// </summary>
        private float builtW = -1f, placeX, placeTop, placeMaxH;
        /// <summary>
        /// True when Where placed the card in the panel's list slot. The background then becomes
        /// opaque and CardH stretches the card to placeMaxH.
        /// </summary>
        private bool inPanel;
        /// <summary>
        /// The y just below the last row or gap. SetFoot and SetFootMeta place the footer from it.
        /// </summary>
        private float rowsEnd;

        /// <summary>Panel jazdy, przy którym kotwiczy się tablica.</summary>
        private FreeRidePanelHud ridePanel;

        // Publiczny stan dla nowego HUD-u — te same liczby, te same wiersze.
        public float NAlfa { get; private set; }
        /// <summary>
        /// True while the result of a finished pass is shown, and false during the live race.
        /// </summary>
        public bool NWynik { get; private set; }
        public bool NUzbrojony { get; private set; }
        public SegDto NOdc { get; private set; }
        public int NPoz { get; private set; }
        public int NRazem { get; private set; }
        /// <summary>
        /// The time in ms used for ranking: the finished time in result mode, or the projected
        /// finish time during the race.
        /// </summary>
        public int NMojMs { get; private set; }
        public float NCzasS { get; private set; }
        /// <summary>
        /// The fraction of the segment covered, clamped to 0..1, and 0 when the length is 1 m or
        /// less.
        /// </summary>
        public float NUlamek { get; private set; }
        public float NDoMetyM { get; private set; }
        /// <summary>
        /// 0 means no reference time, 1 means the rider's own earlier time, and 2 means the
        /// segment's KOM time (live only). NOdnMs holds the matching time in ms.
        /// </summary>
        public int NOdnRodzaj { get; private set; }
        public int NOdnMs { get; private set; }
        public bool NTablica { get; private set; }
        public bool NNiedostepna { get; private set; }
        /// <summary>
        /// Seconds left in the result window, rounded up and never negative.
        /// </summary>
        public int NWynikSek { get; private set; }
        public SegmentLive.Effort NWynikE { get; private set; }
        public string NStopka { get; private set; } = "";
        /// <summary>
        /// Time of the last place change. It starts at -99 so that no change looks recent before
        /// the first one.
        /// </summary>
        public float NZmianaOd { get; private set; } = -99f;
        public bool NZmianaWGore { get; private set; }
        private readonly List<Wpis> nRanking = new List<Wpis>();

        /// <summary>Wiersze rankingu dla nowego HUD-u.</summary>
        public IReadOnlyList<Wpis> NRanking => nRanking;

        /// <summary>
        /// The result window: resOn switches off in Update once resUntil passes. res is the pass
        /// being shown.
        /// </summary>
        private bool resOn;
        private float resAt, resUntil;
        private SegmentLive.Effort res;

        /// <summary>Ostatnie miejsce na bieżącym odcinku — do flasha wyprzedzenia i strzałki zmiany miejsca.</summary>
        private int lastPos = -1;
        /// <summary>
        /// The segment the lastPos belongs to. When the watched segment id changes, lastPos is
        /// reset so that a new segment does not count as a place change.
        /// </summary>
        private string lastSeg = "";

        /// <summary>Gdy włączone, a nowy HUD jest aktywny, tablicę rysuje nowy HUD zamiast canvasu.</summary>
        public static bool RysujeNowyHud;

        /// <summary>Symulowany przejazd do testów.</summary>
        public static SegmentLive.Race DebugRace;

        /// <summary>
        /// Subscribes to the static pass and reset events, which must be removed again in
        /// OnDisable.
        /// </summary>
        private void OnEnable()
        {
            SegmentLive.PassDone += OnPassDone;
            SegmentLive.RideReset += OnReset;
        }

        /// <summary>
        /// Unsubscribes and clears Showing, since Update no longer runs to keep the flag current.
        /// </summary>
        private void OnDisable()
        {
            SegmentLive.PassDone -= OnPassDone;
            SegmentLive.RideReset -= OnReset;
            Showing = false;
        }

        /// <summary>
        /// Drops the cached boards and failures so the next ride fetches fresh data. The loading
        /// set is left as it is, so callbacks already in flight still remove their ids and may
        /// store their boards.
        /// </summary>
        private void OnReset() { resOn = false; boards.Clear(); boardAt.Clear(); failed.Clear(); lastPos = -1; lastSeg = ""; }

        /// <summary>
        /// Only armed passes on a known segment, while segments are enabled, open a ResultSec
        /// window. fresh skips the age throttle so the board reflects the new time, but a request
        /// already in flight is not repeated.
        /// </summary>
        private void OnPassDone(SegmentLive.Effort e)
        {
            if (e.seg == null || !SegmentLive.Enabled || !e.armed) return;
            res = e; resAt = Time.unscaledTime; resUntil = resAt + ResultSec; resOn = true;
            Load(e.seg.id, fresh: true);
        }

        /// <summary>
        /// Returns the cached board, or null while none has arrived yet. When the board is missing
        /// or older than 120 s it asks Load, which applies its own throttle. With Fake set the
        /// board is filled at once, so it is returned on the same call.
        /// </summary>
        private SegBoardResp Board(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            var have = boards.TryGetValue(id, out var b);
            if (!have || boardAt.TryGetValue(id, out var at) && Time.unscaledTime - at > 120f) Load(id, false);
            return boards.TryGetValue(id, out b) ? b : null;
        }

        /// <summary>
        /// Reports a failure only when nothing is cached, so an older board keeps being shown after
        /// a failed refresh.
        /// </summary>
        private bool Failed(string id) => failed.Contains(id) && !boards.ContainsKey(id);

        /// <summary>
        /// With Fake set, data is filled at once and the network is skipped. Otherwise a throttle
        /// applies: a board received at t=100 is not refetched before t=220, and a failure at t=100
        /// is retried from t=130.
        /// </summary>
        private void Load(string id, bool fresh)
        {
            if (Fake != null) { boards[id] = Fake(id); boardAt[id] = Time.unscaledTime; return; }
            if (loading.Contains(id)) return;
            if (!fresh && boardAt.TryGetValue(id, out var at) && Time.unscaledTime - at < (failed.Contains(id) ? 30f : 120f)) return;
            // Without a client the id is marked failed but gets no timestamp, so the next call
            // tries again.
            var client = EventsBootstrap.Client;
            if (client == null) { failed.Add(id); return; }

            loading.Add(id);
            // Stamped at request time as well, so the throttle also covers the wait for the
            // response.
            boardAt[id] = Time.unscaledTime;
            // The id is URL-escaped and at most 100 rows are requested. The callback clears the
            // loading mark and re-stamps the time whatever the outcome.
            client.Get($"/ride/segments/{Uri.EscapeDataString(id)}/board?limit=100", (st, body) =>
            {
                loading.Remove(id);
                boardAt[id] = Time.unscaledTime;
                SegBoardResp b = null;
                if (st == 200)
                {
                    try { b = JsonUtility.FromJson<SegBoardResp>(body); }
                    catch (Exception e) { Debug.Log("[odcinki] ranking: " + e.Message); }
                }
                else Debug.Log($"[odcinki] ranking {id} → {st}");

                // A board counts only when it parsed and has a list. Otherwise the id is marked
                // failed and any earlier board stays in the cache.
                if (b != null && b.list != null) { boards[id] = b; failed.Remove(id); }
                else failed.Add(id);
            });
        }

        /// <summary>Buduje kartę od nowa przy pierwszym użyciu i przy zmianie szerokości. Wiersze z puli są wtedy odtwarzane.</summary>
        private void Build(float w)
        {
            // The canvas is made once and survives rebuilds. Its raycasters are turned off so the
            // card never takes pointer input.
            if (canvas == null)
            {
                canvas = EventUi.MakeCanvas("OdcinkiRankingLewyCanvas", 31 + SegToast.SortBoost, transform);
                foreach (var rc in canvas.GetComponentsInChildren<GraphicRaycaster>()) rc.enabled = false;
            }

            // The current fade alpha is carried over to the new card, so a width change does not
            // restart the fade.
            var a = group != null ? group.alpha : 0f;
            // Destroying the card also destroys the pooled rows under it, so the pool is emptied
            // to match.
            if (card != null) Destroy(card.gameObject);
            pool.Clear();
            builtW = w;

            // ─── karta ─────────────────────────────
            card = EventUi.Rect("RankingLewy", canvas.transform);
            group = card.gameObject.AddComponent<CanvasGroup>();
            group.alpha = a;
            group.blocksRaycasts = false;

            bg = EventUi.Card(card, "Bg", new Color(HudSkin.Navy2.r, HudSkin.Navy2.g, HudSkin.Navy2.b, 0.9f), 0f, false);
            EventUi.Stretch(bg.rectTransform, 0, 0, 0, 0);

            // Kreska statusu po lewej stronie karty.
            bar = EventUi.Card(card, "Bar", SegPace.Green, 0, false);
            // The 400 height is only an initial value. SetFoot and SetFootMeta resize the bar to
            // CardH every frame.
            EventUi.TopLeft(bar.rectTransform, 0, 0, 5, 400);

            title = SegUi.Marquee(card, "Tytul", "", 12.5f, HudSkin.Lime, UiRuntimeFonts.DisplaySemi, 16, 8, w - 28f, 20);
            title.characterSpacing = 1.3f;

            posBig = EventUi.Text(card, "Miejsce", "", 34f, HudSkin.TextHi, UiRuntimeFonts.Display);
            posBig.richText = true;
            EventUi.TopLeft(posBig.rectTransform, 16, 28, 150, 42);
            posSub = EventUi.Ellipsis(EventUi.Text(card, "Strata", "", 11.5f, HudSkin.Text2, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.TopRight));
            // Sits to the right of the big place number, right-aligned and wrapping, for the
            // two-line status text.
            EventUi.TopLeft(posSub.rectTransform, 140, 34, w - 152f, 36);
            posSub.textWrappingMode = TextWrappingModes.Normal;

            posLbl = EventUi.Ellipsis(EventUi.Text(card, "Etykieta", "", 9.5f, HudSkin.Muted, UiRuntimeFonts.DisplaySemi));
            EventUi.TopLeft(posLbl.rectTransform, 16, 72, w - 28f, 14);
            posLbl.characterSpacing = 1.2f;

            // Stretched over the whole card, so row y values are measured from the card top.
            rowsRoot = EventUi.Rect("Wiersze", card);
            EventUi.Stretch(rowsRoot, 0, 0, 0, 0);

            // The gap marker between the pinned rows and the window. Widok moves it into position
            // and shows it only when a gap exists.
            dots = EventUi.Text(rowsRoot, "Kropki", "…", 14f, HudSkin.Muted, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.MidlineLeft);
            EventUi.TopLeft(dots.rectTransform, 16, 0, 60, 12);

            foot = EventUi.Ellipsis(EventUi.Text(card, "Stopka", "", 10.5f, HudSkin.Text2, UiRuntimeFonts.DisplaySemi));
            foot.textWrappingMode = TextWrappingModes.Normal;

            // Pasek drogi do mety pod wierszami.
            metaTlo = EventUi.Fill(card, "DoMetyTlo", new Color(1, 1, 1, 0.16f), false);
            metaPasek = EventUi.Fill(card, "DoMety", SegPace.Green, false);
            // Hidden until SetFootMeta shows the distance footer. SetFoot hides it again.
            metaTlo.enabled = metaPasek.enabled = false;
        }

        /// <summary>
        /// key identifies the pooled RowView, so the same rider keeps the same row as places
        /// change.
        /// </summary>
        private struct Entry { public string key, name; public int rank, ms; public float kmh; public bool me; }

        /// <summary>
        /// y is the eased vertical position and starts as NaN, meaning not yet placed. used is the
        /// mark that Widok sweeps each frame.
        /// </summary>
        private class RowView
        {
            public string key;
            public RectTransform rt;
            public Image hl;
            public TMP_Text rank, name, kmh, time;
            public float y;
            public bool used;
        }

        /// <summary>
        /// A copy of an entry without its row key, exposed to the new HUD through NRanking.
        /// </summary>
        public struct Wpis { public int rank; public string name; public int ms; public float kmh; public bool me; }

        /// <summary>
        /// Reuses a pooled row with the same key, or makes a new one. Columns are laid out from the
        /// right: for w=300 the time column starts at 220, km/h at 174, and the name marquee spans
        /// from 42 with width 126.
        /// </summary>
        private RowView Get(string key, float w)
        {
            foreach (var v in pool) if (v.key == key) { v.used = true; return v; }

            var r = new RowView { key = key, used = true, y = float.NaN };
            r.rt = EventUi.Rect("W_" + key, rowsRoot);
            EventUi.TopLeft(r.rt, 0, 0, w, RowH);

            r.hl = EventUi.Fill(r.rt, "Tlo", new Color(1, 1, 1, 0.12f), false);
            EventUi.TopLeft(r.hl.rectTransform, 6, 0, w - 12f, RowH);

            r.rank = EventUi.Text(r.rt, "Poz", "", 12.5f, HudSkin.Muted, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.MidlineRight);
            EventUi.TopLeft(r.rank.rectTransform, 6, 0, 30, RowH);

            var timeX = w - 10f - 70f;
            var kmhX = timeX - 4f - 42f;
            r.time = EventUi.Text(r.rt, "Czas", "", 14.5f, HudSkin.TextHi, UiRuntimeFonts.Display, TextAlignmentOptions.MidlineRight);
            EventUi.TopLeft(r.time.rectTransform, timeX, 0, 70, RowH);
            r.kmh = EventUi.Text(r.rt, "Kmh", "", 11.5f, HudSkin.Text2, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.MidlineRight);
            EventUi.TopLeft(r.kmh.rectTransform, kmhX, 0, 42, RowH);

            r.name = SegUi.Marquee(r.rt, "Kto", "", 13.5f, HudSkin.TextHi, UiRuntimeFonts.DisplaySemi, 42f, 0, kmhX - 6f - 42f, RowH);
            pool.Add(r);
            return r;
        }

        /// <summary>Miejsce karty: przy lewym panelu jazdy, a bez niego stała pozycja w oknie. Na telefonie szuka wolnego miejsca pod panelem albo w jego slocie listy.</summary>
        private void Where(out float x, out float top, out float maxH, out float w, out bool slot)
        {
            // Works out where the card goes. Under the panel's rect when that rect ends above 70%
            // of the screen height, otherwise at a fixed spot inside the safe insets. Any
            // bottom-left cover pushes it lower. The height budget is never below 194: with a 1080
            // screen, no inset and top 520, maxH = max(194, 360) = 360.
            var insets = EventUi.SafeInsets();
            var screen = EventUi.CanvasSize();
            if (ridePanel == null) ridePanel = FindFirstObjectByType<FreeRidePanelHud>();

            var where = default(Rect);
            var ok = ridePanel != null
                     && SegUi.RectOnScreen(SegUi.LewyPanel(ridePanel), out where);

            w = ok ? Mathf.Clamp(where.width, MinW, MaxW) : FallbackW;

            slot = false;
            if (ok && where.yMax < screen.y * 0.7f)
            {
                x = where.xMin;
                top = where.yMax + 12f;
            }
            else { x = 20f + insets.x; top = 520f + insets.y; }

            var bottomCover = SegUi.LeftBottom();
            if (bottomCover > 0f) top = Mathf.Max(top, bottomCover + 12f);
            maxH = Mathf.Max(114f + 80f, screen.y - 200f - insets.w - top);
            // The phone-specific search below runs only for the phone HUD layout.
            if (!HudSkin.PhoneHud) return;

            if (ok)
            {
                x = where.xMin;
                top = Mathf.Max(where.yMax + 12f, bottomCover > 0f ? bottomCover + 12f : 0f);
            }
            // The free height below the card's top down to the limit SegUi reports for this x
            // span, minus a 12 margin.
            var boardBudget = SegUi.BottomLimit(x, x + w, top) - 12f - top;
            if (boardBudget >= MinBoardH) { maxH = boardBudget; return; }

            // When the space below is too small, the panel's list slot is used if it is taller.
            // The card then fills the slot and slot=true makes it opaque and full height.
            if (ok && SegUi.ListSlot(ridePanel.transform, where, out var slotRect) && slotRect.height > boardBudget)
            {
                x = slotRect.xMin;
                top = slotRect.yMin;
                maxH = slotRect.height;
                w = Mathf.Max(MinW, slotRect.width);
                slot = true;
                return;
            }

            maxH = Mathf.Max(114f + 80f, boardBudget);
        }

        /// <summary>
        /// The debug race replaces the live watch only when it is on and has a segment.
        /// </summary>
        private static bool DebugOn => DebugRace.on && DebugRace.seg != null;

        private void Update()
        {
            if (live == null) return;

            var debugOn = DebugOn;

            // The board is only active while a ride is on (per SegPace.RideOn with 1.2) and
            // segments are enabled, or while a debug race runs.
            var active = debugOn || SegPace.RideOn(live, 1.2f) && SegmentLive.Enabled;
            var watch = debugOn ? DebugRace : live.Watch;
            var racing = active && watch.on && watch.seg != null;
            if (resOn && Time.unscaledTime >= resUntil) resOn = false;
            // The result stays up unless a new race is being watched that started more than 0.05 s
            // after the result opened. A newer race therefore replaces the result.
            var showResult = active && resOn && (!racing || !(live.WatchStartedAt > resAt + 0.05f));
            var show = (showResult || racing) && !HudV3Controller.BezHud;

            // The new HUD path only publishes numbers, and the canvas layout below is skipped.
            if (HudNowy.Aktywny && RysujeNowyHud)
            {
                DlaNowegoHudu(show, showResult, watch);
                return;
            }

            // Nothing was ever built and nothing needs showing, so no canvas is created.
            if (canvas == null && !show) { Showing = false; return; }
            // Once the card has fully faded out, layout work stops until the card should show
            // again.
            if (!show && group != null && group.alpha <= 0f) { Showing = false; return; }

            Where(out placeX, out placeTop, out placeMaxH, out var pw, out inPanel);
            // Rebuilds only on the first use or when the target width moves by more than 1 unit,
            // which avoids rebuilding on tiny float changes.
            if (canvas == null || Mathf.Abs(pw - builtW) > 1f) Build(pw);
            if (!canvas.enabled) canvas.enabled = true;
            var bgC = bg.color;
            bgC.a = inPanel ? 1f : 0.9f;
            bg.color = bgC;

            var dt = Time.unscaledDeltaTime;
            // Fades in over 0.2 s (rate 5) and out over 0.4 s (rate 2.5), using unscaled time so a
            // pause does not freeze the fade.
            group.alpha = Mathf.MoveTowards(group.alpha, show ? 1f : 0f, dt * (show ? 5f : 2.5f));
            Showing = group.alpha > 0.05f;
            if (!show) return;

            // Fill is skipped while fading out, so the last frame's content stays visible as the
            // card fades.
            if (showResult) Result(pw, dt);
            else Live(watch, pw, dt);
        }

        /// <summary>Te same liczby co tablica na canvasie, wystawione dla nowego HUD-u; canvas jest wtedy wyłączony.</summary>
        private void DlaNowegoHudu(bool show, bool resShow, SegmentLive.Race w)
        {
            // The canvas is hidden while the new HUD draws the board, but it is kept for when that
            // mode ends.
            if (canvas != null && canvas.enabled) canvas.enabled = false;

            var dt = Time.unscaledDeltaTime;
            // Uses the same fade rates as the canvas path, so both HUDs appear and hide at the
            // same pace.
            NAlfa = Mathf.MoveTowards(NAlfa, show ? 1f : 0f, dt * (show ? 5f : 2.5f));
            Showing = NAlfa > 0.05f;
            if (!show) return;

            if (resShow)
            {
                var e = res;
                var b = Board(e.seg.id);
                // Called for its side effect on ranked, which the copy loop at the end of this
                // method reads, as well as for place and total.
                Ranking(b, e.ms, e.kmh, out var pos, out var total, out _, out _, out var ins);
                var pb = e.pb || e.kom || e.prevMs <= 0;
                NWynik = true;
                NUzbrojony = e.armed;
                NOdc = e.seg;
                NPoz = pos;
                NRazem = total;
                NMojMs = e.ms;
                NWynikE = e;
                // For example, 12.3 s left shows as 13.
                NWynikSek = Mathf.CeilToInt(Mathf.Max(0f, resUntil - Time.unscaledTime));
                NTablica = b != null;
                // The board counts as unavailable only when none is cached and the last request
                // failed. While loading, both flags are false.
                NNiedostepna = b == null && Failed(e.seg.id);
                // Te same zdania co w stopce wyniku na canvasie.
                NStopka = !e.armed ? "Ten przejazd jest poza rankingiem." : (b != null && !b.logged) ? "Zaloguj się, żeby trafić do tablicy." : pb ? "Twój czas trafi do tablicy po zapisaniu jazdy." : "Tablica liczy Twój najlepszy przejazd.";
                // After a pass, the only reference is the rider's previous time.
                NOdnRodzaj = e.prevMs > 0 ? 1 : 0;
                NOdnMs = e.prevMs;
            }
            else
            {
                var b = Board(w.seg.id);
                // Average speed from the projected time: 1000 m over a projected 120 s gives
                // 1000/120*3.6 = 30 km/h. Projections of 1 s or less give 0.
                var kmh = w.projectedS > 1f ? w.lenM / w.projectedS * 3.6f : 0f;
                Ranking(b, Mathf.RoundToInt(w.projectedS * 1000f), kmh, out var pos, out var total, out _, out var behind, out var ins);

                // lastSeg and lastPos are shared with Live, so switching HUDs mid-ride keeps
                // place-change detection going.
                if (w.seg.id != lastSeg) { lastSeg = w.seg.id; lastPos = -1; }
                if (b != null && lastPos > 0 && pos != lastPos)
                { NZmianaOd = Time.unscaledTime; NZmianaWGore = pos < lastPos; }
                if (b != null) lastPos = pos;

                NWynik = false;
                NUzbrojony = DebugOn || live.WatchArmed;
                NOdc = w.seg;
                NPoz = pos;
                NRazem = total;
                NMojMs = Mathf.RoundToInt(w.projectedS * 1000f);
                NCzasS = w.elapsedS;
                NUlamek = w.lenM > 1f ? Mathf.Clamp01(w.coveredM / w.lenM) : 0f;
                NDoMetyM = Mathf.Max(0f, w.lenM - w.coveredM);
                var o = w.seg.me != null ? w.seg.me.time_ms : 0;
                var k = w.seg.kom != null ? w.seg.kom.time_ms : 0;
                // The rider's own best on the segment is preferred. The KOM time is used only when
                // no own time exists.
                NOdnRodzaj = o > 0 ? 1 : k > 0 ? 2 : 0;
                NOdnMs = o > 0 ? o : k;
                NTablica = b != null;
                NNiedostepna = b == null && Failed(w.seg.id);
                NStopka = "";
            }

            // Rebuilt each frame from ranked, so the new HUD sees the same rows, ranks and me flag
            // as the canvas would.
            nRanking.Clear();
            for (int i = 0; i < ranked.Count; i++)
            {
                var r = ranked[i];
                nRanking.Add(new Wpis { rank = r.rank, name = r.name, ms = r.ms, kmh = r.kmh, me = r.me });
            }
        }

        private void Live(SegmentLive.Race w, float pw, float dt)
        {
            // Armed means this ride can enter the ranking, and a debug race always counts as
            // armed.
            var armed = DebugOn || live.WatchArmed;
            var b = Board(w.seg.id);
            var myMs = Mathf.RoundToInt(w.projectedS * 1000f);
            var kmh = w.projectedS > 1f ? w.lenM / w.projectedS * 3.6f : 0f;
            // The pace colour follows the ratio against the record when a record exists, and lime
            // otherwise.
            var pc = w.recordS > 0f ? SegPace.For(w.ratio) : HudSkin.Lime;

            title.text = "NA ŻYWO · " + w.seg.name.ToUpperInvariant();
            posLbl.text = armed ? "MIEJSCE NA ŻYWO" : "MIEJSCE NA ŻYWO · POZA RANKINGIEM";
            // Must run before Header and the status text, which use the place and neighbour times
            // it returns.
            Fill(b, myMs, kmh, pc, LiveRows, pw, dt, out var pos, out var total, out var ahead, out var behind);
            // Wyprzedzenie: krótki rozbłysk koloru miejsca.
            if (w.seg.id != lastSeg) { lastSeg = w.seg.id; lastPos = -1; }
            // A place change flashes for 0.9 s. It is only detected once a board exists and a
            // previous place is known on this segment.
            if (b != null && lastPos > 0 && pos != lastPos) { flashUntil = Time.unscaledTime + 0.9f; flashUp = pos < lastPos; }
            if (b != null) lastPos = pos;

            var flash = Time.unscaledTime < flashUntil;
            // Colour priority for the place number: muted when unranked, then the overtake flash,
            // then lime for first, then normal text.
            Header(b, w.seg.id, pos, total, !armed ? HudSkin.Muted : flash ? (flashUp ? SegPace.Green : SegPace.Red) : pos == 1 ? HudSkin.Lime : HudSkin.TextHi);

            if (b == null)
            {
                posSub.text = Failed(w.seg.id) ? "TABLICA\nNIEDOSTĘPNA" : "WCZYTUJĘ\nTABLICĘ…";
                posSub.color = HudSkin.Muted;
            }
            else if (!armed)
            {
                posSub.text = "POZA\nRANKINGIEM";
                posSub.color = HudSkin.Muted;
            }
            else if (pos == 1)
            {
                // behind is the fastest slower time, so the delta is negative. For example, 60000
                // ms against 62500 ms gives Delta(-2.5). When nobody is slower, the ride is the
                // only time on the board.
                posSub.text = behind > 0 ? "PROWADZISZ\n" + SegPace.Delta((myMs - behind) / 1000f) + " PRZED 2." : "PIERWSZY CZAS\nNA ODCINKU";
                posSub.color = HudSkin.Lime;
            }
            else
            {
                // The place's number goes where the language puts it (TO PLACE 2).
                posSub.text = string.Format(Jezyk.T("DO {0}. MIEJSCA"), pos - 1) + "\n" + SegPace.Delta((myMs - ahead) / 1000f);
                // Here pos > 1, so at least one time is not worse than the ride. ahead is the
                // slowest of those, and myMs - ahead is zero or more.
                posSub.color = pc;
            }

            bar.color = armed ? pc : HudSkin.Muted;

            // The distance footer is dropped while the climb HUD shows, or when the segment length
            // is 1 m or less, which also avoids dividing by zero.
            if (!armed) SetFoot("Ten przejazd jest poza rankingiem.", HudSkin.Text2, pw);
            else if (SegClimbHud.Showing || !(w.lenM > 1f)) SetFoot("", HudSkin.Text2, pw);
            else SetFootMeta(Mathf.Max(0f, w.lenM - w.coveredM), w.coveredM / w.lenM, pc, pw);
        }

        /// <summary>Stopka z odległością do mety i paskiem postępu nad nią.</summary>
        private void SetFootMeta(float leftM, float frac, Color pc, float pw)
        {
            // From 1000 m up the distance is shown in km, and below that it is rounded to tens of
            // metres: 347 m gives round(34.7)*10 = 350 M.
            var distText = "DO METY " + (leftM >= 1000f ? SegPace.Km(leftM) + " KM" : (Mathf.RoundToInt(leftM / 10f) * 10) + " M");
            foot.text = distText;
            foot.color = HudSkin.Text2;
            var footPrefH = Mathf.Max(16f, foot.GetPreferredValues(distText, pw - 28f, 200f).y + 2f);
            // The extra 9 covers the bar and gaps above the text: the bar sits at rowsEnd+8 and is
            // 4 high, and the text starts at rowsEnd+17.
            footH = 9f + footPrefH;
            foot.enabled = true;

            var bw = pw - 32f;
            metaTlo.enabled = metaPasek.enabled = true;
            EventUi.TopLeft(metaTlo.rectTransform, 16, rowsEnd + 8, bw, MetaBarH);
            // The filled part of the bar is the covered fraction of the full width, clamped to
            // 0..1.
            EventUi.TopLeft(metaPasek.rectTransform, 16, rowsEnd + 8, Mathf.Max(0f, bw * Mathf.Clamp01(frac)), MetaBarH);
            metaPasek.color = pc;
            EventUi.TopLeft(foot.rectTransform, 16, rowsEnd + 8 + 4 + 5, pw - 28f, footPrefH);
            // The bar and card heights depend on footH, so they are set only after footH is known.
            bar.rectTransform.sizeDelta = new Vector2(5, CardH()); card.sizeDelta = new Vector2(pw, CardH());
        }

        private void Result(float pw, float dt)
        {
            var e = res;
            var b = Board(e.seg.id);
            // A first time or a new KOM is treated like a personal best for the footer wording.
            var pb = e.pb || e.kom || e.prevMs <= 0;
            var ok = e.armed;
            // Unranked passes are muted, a KOM or PB is lime, and any other ranked pass is blue.
            var c = !ok ? HudSkin.Muted : e.kom || e.pb ? HudSkin.Lime : HudSkin.Blue;

            title.text = "WYNIK · " + e.seg.name.ToUpperInvariant();
            // The label counts down the remaining seconds of the result window.
            posLbl.text = !ok ? "MIEJSCE NA MECIE · POZA RANKINGIEM" : "MIEJSCE NA MECIE · RANKING " + Mathf.CeilToInt(Mathf.Max(0f, resUntil - Time.unscaledTime)) + " S";
            Fill(b, e.ms, e.kmh, c, ResultRows, pw, dt, out var pos, out var total, out _, out _);
            // The place is lime only for an armed pass in first place. An unranked pass still
            // shows its would-be place in normal text.
            Header(b, e.seg.id, pos, total, ok && pos == 1 ? HudSkin.Lime : HudSkin.TextHi);

            if (!ok)
            {
                posSub.text = "POZA\nRANKINGIEM";
                posSub.color = HudSkin.Muted;
            }
            else if (e.kom)
            {
                posSub.text = "NOWA\nKORONA";
                posSub.color = HudSkin.Lime;
            }
            else if (e.pb && e.prevMs > 0)
            {
                // The gain over the previous best, shown with a minus sign.
                posSub.text = "NOWY REKORD OSOB.\n−" + Odcinki.Diff(e.prevMs - e.ms);
                posSub.color = HudSkin.Lime;
            }
            else if (e.prevMs <= 0)
            {
                posSub.text = "PIERWSZY CZAS\nNA ODCINKU";
                posSub.color = HudSkin.Lime;
            }
            else
            {
                // A slower pass shows how far it was from the previous best.
                posSub.text = "+" + Odcinki.Diff(e.ms - e.prevMs) + " DO\nTWOJEGO REKORDU";
                posSub.color = HudSkin.Text2;
            }

            bar.color = c;
            // The login hint appears only once a board has loaded and reports a logged-out user.
            var footText = !ok ? "Ten przejazd jest poza rankingiem." : (b != null && !b.logged) ? "Zaloguj się, żeby trafić do tablicy." : pb ? "Twój czas trafi do tablicy po zapisaniu jazdy." : "Tablica liczy Twój najlepszy przejazd.";
            SetFoot(footText, pb && ok ? HudSkin.Lime : HudSkin.Text2, pw);
        }

        private void Header(SegBoardResp b, string id, int pos, int total, Color posCol)
        {
            // Colours are passed as hex rich-text tags, so the place and the "/ total" part can
            // differ in colour and size. Without a board a muted dash is shown.
            var h = "#" + ColorUtility.ToHtmlStringRGB(posCol);
            var m = "#" + ColorUtility.ToHtmlStringRGB(HudSkin.Muted);
            posBig.text = b == null ? "<color=" + m + ">-</color>" : "<color=" + h + ">" + pos + "</color><size=60%><color=" + m + "> / " + total + "</color></size>";
        }

        private void Fill(SegBoardResp b, int myMs, float myKmh, Color pc, int rowsWanted, float pw, float dt, out int pos, out int total, out int ahead, out int behind)
        {
            // The order matters: Widok lays out ranked, which Ranking has just filled.
            Ranking(b, myMs, myKmh, out pos, out total, out ahead, out behind, out var ins);
            Widok(pc, rowsWanted, pw, dt, ins);
        }

        /// <summary>Czasy z tablicy posortowane rosnąco, z bieżącą jazdą wstawioną za wszystkimi czasami nie gorszymi od niej.</summary>
        private void Ranking(SegBoardResp b, int myMs, float myKmh, out int pos, out int total, out int ahead, out int behind, out int ins)
        {
            // ranked is rebuilt each call. ahead and behind stay -1 when no board time is at or
            // below, or above, the ride's time.
            ranked.Clear();
            int n = 0;
            var meOnBoard = b != null && b.me != null && b.me.time_ms > 0;
            ahead = -1; behind = -1;
            if (b != null && b.list != null)
                foreach (var it in b.list)
                {
                    if (it == null || it.time_ms <= 0) continue;
                    if (it.me) { meOnBoard = true; continue; } // własny wpis z tablicy pomijamy — liczy się bieżąca jazda
                    // The row key combines the board rank and the name, so the same rider keeps
                    // the same pooled row while the board is unchanged.
                    ranked.Add(new Entry { key = "u" + it.rank + "_" + it.name, name = it.name, ms = it.time_ms, kmh = it.kmh });
                    n++;
                    // ahead tracks the slowest time at or below myMs, and behind tracks the
                    // fastest time above it.
                    if (it.time_ms <= myMs) ahead = Mathf.Max(ahead, it.time_ms);
                    else if (behind < 0 || it.time_ms < behind) behind = it.time_ms;
                }

            ranked.Sort((x, y) => x.ms.CompareTo(y.ms));

            // The ride is placed after every equal time, so a tie ranks behind the existing board
            // entry.
            ins = 0; while (ins < ranked.Count && ranked[ins].ms <= myMs) ins++;
            ranked.Insert(ins, new Entry { key = "me", name = "TY", ms = myMs, kmh = myKmh, me = true });

            for (int i = 0; i < ranked.Count; i++) { var e = ranked[i]; e.rank = i + 1; ranked[i] = e; }
            pos = ins + 1;
            // For example, with riders=50, 40 other rows and meOnBoard true, total = max(50,41) =
            // 50. With meOnBoard false it is max(50,40)+1 = 51. Without a board, only the ride
            // itself is counted.
            total = b != null ? Mathf.Max(b.riders, n + (meOnBoard ? 1 : 0)) + (meOnBoard ? 0 : 1) : 1;
        }

        /// <summary>Wybiera widoczne wiersze — czołówkę, przerwę i okolice bieżącej jazdy — i przesuwa je płynnie na miejsca.</summary>
        private void Widok(Color pc, int rowsWanted, float pw, float dt, int ins)
        {
            var left = placeX;
            var top = placeTop;
            var maxH = placeMaxH;
            // For example, maxH 360 gives (360-92-30-14)/24 = 9.33, so 9 rows fit. At least 3 rows
            // are always kept even when the space is smaller.
            var avail = Mathf.Max(3, Mathf.FloorToInt((maxH - HeadH - FootH - 14f) / RowH));
            var rows = Mathf.Min(rowsWanted, avail);

            view.Clear();
            var gap = false;
            // When everything fits or the ride is within the first rows, the list is shown from
            // the top without a gap.
            if (ranked.Count <= rows || ins < rows)
            {
                for (int i = 0; i < Mathf.Min(rows, ranked.Count); i++) view.Add(ranked[i]);
            }
            else
            {
                gap = true;
                for (int i = 0; i < TopRows; i++) view.Add(ranked[i]);
                var keep = rows - TopRows;
                // The window ends one row below the player when a row exists and there is room for
                // it beside the player's row, so the rider just behind stays visible; start never
                // goes under TopRows, so rows are not shown twice.
                var end = Mathf.Min(ranked.Count - 1, keep > 1 ? ins + 1 : ins);
                // For example, with 20 entries, 6 rows and ins 12: keep = 4, end = min(19,13) = 13
                // and start = max(2,10) = 10. The view shows ranks 1–2, then the gap, then ranks
                // 11–14 with the ride at 13.
                var start = Mathf.Max(TopRows, end - keep + 1);
                for (int i = start; i <= end; i++) view.Add(ranked[i]);
            }

            // Every row starts this pass unmarked, and Get marks the ones still on show.
            foreach (var r in pool) r.used = false;

            var rowY = HeadH;
            // Frame-rate independent easing: at 60 fps, dtA = 1 - e^-0.2 ≈ 0.18 of the remaining
            // distance per frame.
            var dtA = 1f - Mathf.Exp(-dt * 12f);
            for (int vi = 0; vi < view.Count; vi++)
            {
                // The gap marker takes 11 units before the windowed rows begin.
                if (gap && vi == TopRows) { EventUi.TopLeft(dots.rectTransform, 16, rowY - 2, 60, 12); rowY += 11f; }

                var e = view[vi];
                var r = Get(e.key, pw);

                // Pierwsze ustawienie bez ślizgania — inaczej wiersze wjeżdżałyby z góry ekranu.
                if (float.IsNaN(r.y)) r.y = rowY;
                r.y = Mathf.Lerp(r.y, rowY, dtA);
                r.rt.anchoredPosition = new Vector2(0, -r.y);

                r.hl.enabled = e.me;
                // Only the ride's own row gets a highlight, tinted with the current pace colour at
                // 30% opacity.
                if (e.me) r.hl.color = new Color(pc.r, pc.g, pc.b, 0.30f);

                r.rank.text = e.rank + ".";
                r.rank.color = e.me ? HudSkin.TextHi : HudSkin.Muted;

                // The name is assigned only when it differs, so an unchanged name is left
                // untouched from frame to frame.
                if (r.name.text != e.name) r.name.text = e.name;
                r.kmh.text = e.kmh > 0.1f ? SegPace.Kmh(e.kmh) : "";
                r.kmh.color = e.me ? HudSkin.TextHi : HudSkin.Text2;
                r.time.text = Odcinki.Fmt(e.ms);

                rowY += RowH;
            }

            dots.enabled = gap;
            // Walks backwards so RemoveAt does not skip entries. Rows that drop out of view are
            // destroyed, not hidden.
            for (int i = pool.Count - 1; i >= 0; i--)
                if (!pool[i].used) { Destroy(pool[i].rt.gameObject); pool.RemoveAt(i); }

            // Recorded for the footer methods, which run after this and place the footer below the
            // rows.
            rowsEnd = rowY;
            // Anchored and pivoted at the top left, so the card grows downwards from (left, top).
            EventUi.Place(card, new Vector2(0, 1), new Vector2(0, 1), new Vector2(left, -top), new Vector2(pw, CardH()));
        }

        /// <summary>
        /// The footer height chosen by SetFoot or SetFootMeta. 0 means no footer is shown.
        /// </summary>
        private float footH;
        private float CardH()
        {
            // For example, rowsEnd 236 and footH 25 give 269, and without a footer the card is
            // rowsEnd + 10. In the list slot the card is at least the full slot height.
            return Mathf.Max(rowsEnd + (footH > 0f ? footH + 8f : 10f), inPanel ? placeMaxH : 0f);
        }

        private void SetFoot(string text, Color c, float pw)
        {
            // Zwykła stopka chowa pasek do mety.
            if (metaTlo != null) metaTlo.enabled = metaPasek.enabled = false;
            foot.text = text;
            foot.color = c;
            // An empty text collapses the footer to zero height. Otherwise the height is the
            // wrapped text's preferred height plus 2, and at least 16.
            footH = string.IsNullOrEmpty(text)
                ? 0f
                : Mathf.Max(16f, foot.GetPreferredValues(text, pw - 28f, 200f).y + 2f);
            foot.enabled = footH > 0f;
            // The rect is kept at least 1 unit high even when the footer is hidden.
            EventUi.TopLeft(foot.rectTransform, 16, rowsEnd + 6, pw - 28f,
                Mathf.Max(footH, 1f));

            // Resized after footH is set, because CardH reads it.
            bar.rectTransform.sizeDelta = new Vector2(5, CardH()); card.sizeDelta = new Vector2(pw, CardH());
        }
    }
}
