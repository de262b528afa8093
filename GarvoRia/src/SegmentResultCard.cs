/*
 * Builds and keeps up a card on the post-ride report that lists route segments, each with the
 * record time and holder and the rider's best time from this ride. Segment definitions and live
 * results come from `live`, and account results come from the bridge's segJson, parsed into
 * `server`; bridge and SegmentLive events clear `renderedSig` so the next Update redraws. Each
 * frame, Update checks Visible and rebuilds the layout when the anchored width changes by more
 * than a pixel. It calls Render only when a count-based signature changes, and otherwise just
 * re-places the card. Render recreates every row object, and Place positions the card under the
 * report's upload text or a fallback anchor, kept inside the screen.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Karta "ODCINKI TRASY · REKORDY" w raporcie po jeździe: odcinki trasy z rekordem (koroną)
    /// i Twoim czasem z tej jazdy. Ukryta, gdy nie ma odcinków ani wyników.
    /// </summary>
    public class SegmentResultCard : MonoBehaviour
    {
        public BridgeClient bridge;
        public SegmentLive live;
        public SegmentsClient client;
        /// <summary>
        /// Makes Visible return true before any of its other checks.
        /// </summary>
        public static bool ForceShow; // test: pokaż kartę zawsze

        /// <summary>
        /// The canvas is created once and kept, while `card` and its children are destroyed and
        /// recreated whenever Build runs.
        /// </summary>
        Canvas canvas; RectTransform card, rowsRoot;
        TMP_Text head, hint; Button btn;
        /// <summary>
        /// A computed signature is never negative, so -1 forces the next Update to call Render; a
        /// builtW of -1 forces the first Build.
        /// </summary>
        int renderedSig = -1; float builtW = -1;
        /// <summary>
        /// Kept until RideReset clears it or a non-empty reply replaces it; empty or failed replies
        /// leave the previous array in place.
        /// </summary>
        SegRideItem[] server; // serwerowe wyniki Twojej jazdy (konto)

        /// <summary>
        /// `bridge` must be assigned before the component is enabled, or account results never
        /// reach `server`.
        /// </summary>
        void OnEnable()
        {
            if (bridge != null) bridge.OnWpResult += OnWpResult;
            SegmentLive.RideReset += OnReset;
            SegmentLive.Changed += OnChanged;
        }
        /// <summary>
        /// The SegmentLive events are static, so they must be unsubscribed here or they keep
        /// calling a disabled or destroyed card.
        /// </summary>
        void OnDisable()
        {
            if (bridge != null) bridge.OnWpResult -= OnWpResult;
            SegmentLive.RideReset -= OnReset;
            SegmentLive.Changed -= OnChanged;
        }
        /// <summary>
        /// Dropping `server` on a new ride keeps the previous ride's account times off the card.
        /// </summary>
        void OnReset() { server = null; renderedSig = -1; }
        void OnChanged() { renderedSig = -1; } // pojawiły się nowe czasy - przerysuj w Update

        // Wyniki odcinków z zapisu jazdy na koncie (bridge segJson).
        void OnWpResult(BridgeMsg m)
        {
            // Failed replies, or replies without segment data, leave the current results
            // untouched.
            if (m == null || !m.ok || string.IsNullOrEmpty(m.segJson)) return;
            try
            {
                var r = JsonUtility.FromJson<SegRideResp>(m.segJson);
                // A reply with no items does not overwrite earlier results.
                if (r != null && r.items != null && r.items.Length > 0) { server = r.items; renderedSig = -1; }
            }
            catch (System.Exception e) { Debug.Log("[odcinki] segJson: " + e.Message); }
        }

        // Karta widoczna, gdy wyświetlony jest raport po jeździe i są odcinki trasy
        // albo wyniki odcinków (z konta lub z bieżącej jazdy).
        bool Visible()
        {
            // Checks run in order: the newer report hides the card, a hidden report hides it, and
            // a report with Bieg set hides it.
            if (ForceShow) return true;
            if (RaportNowy.Aktywny) return false;
            var rep = RideReport.Current;
            if (rep == null || !rep.IsShown) return false;
            if (rep.Bieg) return false;
            var r = live != null ? live.Defs : null;
            bool trasa = r != null && r.segments != null && r.segments.Length > 0;
            // With no route segments and no account results, the card appears only if the live
            // ride recorded at least one segment time.
            if (!trasa && (server == null || server.Length == 0))
                return live != null && live.Results.Count > 0;
            return true;
        }

        /// <summary>
        /// Returns true only when the card is anchored 16 units under the report's upload text.
        /// That width is clamped to 420..500, so a 380-wide text gives 420 and a 620-wide one gives
        /// 500. The fallbacks are 12 units under the free-ride panel's left panel, then a fixed
        /// spot at (24, 500) offset by the safe insets, both 460 wide.
        /// </summary>
        bool Anchor(out float x, out float top, out float w)
        {
            var sa = EventUi.SafeInsets();
            var rep = RideReport.Current;
            Rect r;
            if (rep != null && rep.IsShown && rep.uploadText != null && SegUi.RectOnScreen(rep.uploadText.rectTransform, out r))
            {
                x = r.xMin; top = r.yMax + 16f; w = Mathf.Clamp(r.width, 420f, 500f);
                return true;
            }
            var panel = Object.FindFirstObjectByType<FreeRidePanelHud>();
            if (panel != null && SegUi.RectOnScreen(SegUi.LewyPanel(panel), out r))
            { x = r.xMin; top = r.yMax + 12f; w = 460f; return false; }
            x = 24f + sa.x; top = 500f + sa.y; w = 460f;
            return false;
        }

        void Update()
        {
            bool show = Visible();
            if (!show)
            {
                if (canvas != null && canvas.gameObject.activeSelf) canvas.gameObject.SetActive(false);
                return;
            }
            float x, top, w;
            Anchor(out x, out top, out w);
            // A change in the anchored width of more than one unit rebuilds the layout, because
            // the columns are sized from builtW.
            if (canvas == null || Mathf.Abs(w - builtW) > 1f) { Build(w); renderedSig = -1; }
            if (!canvas.gameObject.activeSelf) { canvas.gameObject.SetActive(true); renderedSig = -1; }
            var r = live != null ? live.Defs : null;
            // The signature is built only from counts. For example, 3 account items, 2 live
            // results and 5 segments give 1003 + 2 + 500000 = 501005. A change in values that
            // keeps the counts relies on the event handlers clearing renderedSig. A null `server`
            // adds 0, while an empty array adds 1000.
            int sig = (server != null ? 1000 + server.Length : 0)
                      + (live != null ? live.Results.Count : 0)
                      + (r != null && r.segments != null ? r.segments.Length * 100000 : 0);
            if (sig != renderedSig) { Render(); renderedSig = sig; }
            else Place(card.sizeDelta.y);
        }

        void Build(float w)
        {
            // The sort order sits at 38 plus SegToast.SortBoost, and the canvas is created only on
            // the first Build.
            if (canvas == null)
                canvas = EventUi.MakeCanvas("OdcinkiRaportCanvas", 38 + SegToast.SortBoost, transform);
            if (card != null) Destroy(card.gameObject);
            builtW = w;
            card = EventUi.Rect("Karta", canvas.transform);
            var bg = EventUi.Card(card, "Bg", new Color(HudSkin.Navy2.r, HudSkin.Navy2.g, HudSkin.Navy2.b, 0.94f), 8f, true);
            EventUi.Stretch(bg.rectTransform, 0, 0, 0, 0);
            var st = EventUi.Card(card, "Znacznik", HudSkin.Lime, 12f, false);
            EventUi.TopLeft(st.rectTransform, 20f, 19f, 24f, 10f);

            head = EventUi.Text(card, "Naglowek", "ODCINKI TRASY · REKORDY", 13f, HudSkin.Lime, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.TopLeft);
            EventUi.TopLeft(head.rectTransform, 54f, 13f, w - 180f, 22f);
            head.characterSpacing = 1.4f;

            TMP_Text bt;
            btn = EventUi.Button(card, "Rankingi", "RANKINGI", EventUi.BtnStyle.Ghost, delegate
            {
                string id = client != null ? client.CurrentRouteId() : "";
                // Nothing opens when there is no rankings screen or no current route id.
                if (SegmentsBootstrap.Screen != null && id.Length > 0) SegmentsBootstrap.Screen.Open(id, RouteTitle(id));
            }, out bt, 12f, 12f);
            EventUi.Place(btn.GetComponent<RectTransform>(), new Vector2(1, 1), new Vector2(1, 1), new Vector2(-14f, -10f), new Vector2(112f, 28f));

            rowsRoot = EventUi.Rect("Wiersze", card);
            hint = EventUi.Text(card, "Hint", "", 11.5f, HudSkin.Muted, UiRuntimeFonts.Body, TextAlignmentOptions.TopLeft, true);
        }

        /// <summary>
        /// Returns the name at the same index in routeNames, searching inactive objects too. It
        /// falls back to the upper-cased id when the id is not found or the names array is shorter.
        /// </summary>
        static string RouteTitle(string rid)
        {
            var rm = Object.FindFirstObjectByType<RouteManager>(FindObjectsInactive.Include);
            if (rm != null && rm.routeNames != null && rm.routeIds != null)
            {
                int i = System.Array.IndexOf(rm.routeIds, rid);
                if (i >= 0 && i < rm.routeNames.Length) return rm.routeNames[i];
            }
            return rid.ToUpperInvariant();
        }

        /// <summary>
        /// One row of the table: `has` marks that a time exists, `hi` draws the time and badge in
        /// lime, and `recMine` colours the record column.
        /// </summary>
        struct Line
        {
            public string name, facts, rec, who, time, badge;
            public bool recMine, hi, has;
            public int crown; // 1..3 - korona za 1.-3. miejsce
        }

        /// <summary>
        /// RowH also sets the y of the header row and the right margin of the hint.
        /// </summary>
        public const float RowH = 44f;
        public const float Top = 66f;

        /// <summary>
        /// Picks one of three data sources. With route definitions, live and account times are
        /// merged per segment. With no definitions, account items are used alone, and failing that,
        /// live results alone. Any branch stops at six rows.
        /// </summary>
        void Render()
        {
            foreach (Transform ch in rowsRoot) Destroy(ch.gameObject);
            var lines = new System.Collections.Generic.List<Line>();
            var r = live != null ? live.Defs : null;
            int hits = 0;
            if (r != null && r.segments != null && r.segments.Length > 0)
            {
                foreach (var s in r.segments)
                {
                    // Uses `continue`, so segments past the sixth are still walked but add
                    // nothing.
                    if (s == null || lines.Count >= 6) continue;
                    int my = 0; bool my_pb = false, my_hr = false;
                    if (live != null)
                        foreach (var e in live.Results)
                            if (e.seg != null && e.seg.id == s.id && (my == 0 || e.ms < my)) { my = e.ms; my_pb = e.pb; my_hr = e.kom; }
                    SegRideItem sv = null;
                    if (server != null)
                        foreach (var v in server)
                            if (v != null && v.seg_id == s.id && (sv == null || v.time_ms < sv.time_ms)) sv = v;
                    // Account times fill in only when the live ride has none; a crown then means
                    // account rank 1.
                    if (my == 0 && sv != null) { my = sv.time_ms; my_pb = sv.pb; my_hr = sv.rank == 1; }
                    if (my > 0) hits++;
                    // The reason is given only for a segment without a time. A paused segment
                    // shows "Z PAUZĄ". A ride that started more than 0.5 m past the segment start
                    // shows "START ZA LINIĄ": for example, start_m 120 and RideStartD 121 gives
                    // that text. The reason is empty when `live` is null.
                    string why = my > 0 || live == null ? "" : live.PausedSegs.Contains(s.id) ? "Z PAUZĄ" : (live.RideStartD > s.start_m + 0.5f ? "START ZA LINIĄ" : "");
                    bool meHolds = s.kom != null && s.kom.me;
                    lines.Add(new Line
                    {
                        name = s.name, facts = Odcinki.Facts(s),
                        rec = s.kom != null && s.kom.time_ms > 0 ? Odcinki.Fmt(s.kom.time_ms) : "-",
                        who = s.kom != null && s.kom.time_ms > 0 ? (meHolds ? "TY" : Odcinki.ShortName(s.kom.name)) : "brak czasu",
                        time = my > 0 ? Odcinki.Fmt(my) : "-",
                        badge = my_hr ? "KORONA" : (my_pb ? "REKORD OSOBISTY" : (sv != null && sv.rank > 0 ? sv.rank + ". / " + sv.riders : why)),
                        recMine = meHolds, hi = my_hr || my_pb, has = my > 0,
                        crown = my_hr ? 1 : (sv != null && sv.rank >= 2 && sv.rank <= 3 ? sv.rank : 0),
                    });
                }
                // When no segment has a time, the hint explains why. It checks, in order, segments
                // switched off for the ride, automatic timing enabled, and standard CdA, and
                // otherwise falls back to a non-standard CdA.
                hint.text = hits > 0
                    ? (server != null ? "Miejsca i rekordy z konta Ligi. Pełne tablice: RANKINGI." : "Miejsce w tablicy po zapisaniu jazdy na koncie Ligi.")
                    : (RideOptions.Active.SegsOff ? "Ta jazda bez odcinków na czas (wybór w OPCJACH JAZDY przed jazdą)."
                        : (SegmentLive.Enabled ? "Odcinki liczą się same: czas pojawi się, gdy przejedziesz cały odcinek."
                        : (RideOptions.Active.StandardCda ? "Ta jazda nie liczy się do rankingów odcinków."
                        : "Ta jazda poza rankingami odcinków: CdA inne niż wyliczone z Twojego wzrostu i wagi.")));
            }
            else if (server != null && server.Length > 0)
            {
                foreach (var v in server)
                {
                    if (v == null || lines.Count >= 6) continue;
                    string badge = v.rank > 0 ? v.rank + ". / " + v.riders : "";
                    // The crown badge needs rank 1 and a time no slower than the record; a PB on a
                    // first attempt gets no PB badge.
                    if (v.kom_ms > 0 && v.time_ms <= v.kom_ms && v.rank == 1) badge = "KORONA";
                    else if (v.pb && !v.first) badge = "REKORD OSOBISTY";
                    // A later pass gets its number appended, so pass 1 shows as "(2.)"; this
                    // branch has no record column.
                    lines.Add(new Line { name = v.name + (v.pass > 0 ? " (" + (v.pass + 1) + ".)" : ""), facts = "", rec = "", who = "", time = Odcinki.Fmt(v.time_ms), badge = badge, hi = v.pb || v.rank == 1, has = true, crown = (v.rank >= 1 && v.rank <= 3) ? v.rank : 0 });
                }
                hint.text = "Miejsca i rekordy z konta Ligi. Pełne tablice: RANKINGI.";
            }
            else if (live != null)
            {
                foreach (var e in live.Results)
                {
                    // Uses `break` here, because live rows need no skipping.
                    if (lines.Count >= 6) break;
                    lines.Add(new Line { name = e.seg.name + (e.pass > 0 ? " (" + (e.pass + 1) + ".)" : ""), facts = Odcinki.Facts(e.seg), rec = "", who = "", time = Odcinki.Fmt(e.ms), badge = e.kom ? "KORONA" : (e.pb ? "REKORD OSOBISTY" : ""), hi = e.pb || e.kom, has = true, crown = e.kom ? 1 : 0 });
                }
                hint.text = "Czasy z gry. Miejsce w tablicy po zapisaniu jazdy na koncie Ligi.";
            }

            float w0 = builtW;
            // Columns are fractions of the card width. For w0 = 460, the name column is 170.2
            // wide, the record column starts at 188.6 and is 133.4 wide, and the time column
            // starts at 322 and is 120 wide.
            float cx = 22f, cw = w0 * 0.37f, cr = w0 * 0.41f, crw = w0 * 0.29f, ct = w0 * 0.70f, ctw = w0 * 0.30f - 18f;
            string[] hs = { "ODCINEK", "KORONA", "TA JAZDA" };
            float[] xs = { cx, cr, ct }, ws = { cw, crw, ctw };
            for (int i = 0; i < 3; i++)
            {
                var t = EventUi.Text(rowsRoot, "H" + i, hs[i], 10f, HudSkin.Muted, UiRuntimeFonts.DisplaySemi, i == 2 ? TextAlignmentOptions.Right : TextAlignmentOptions.Left);
                bool w = i == 1;
                // The header row sits at y = RowH. The record header is shifted 18 units right to
                // make room for the crown icon added next to it.
                EventUi.TopLeft(t.rectTransform, xs[i] + (w ? 18f : 0), RowH, ws[i] - (w ? 18f : 0), 18f);
                t.characterSpacing = 1.2f;
                if (w) KoronaIkona.Dodaj(rowsRoot, 1, xs[i], 46f, 14f);
            }
            for (int i = 0; i < lines.Count; i++)
            {
                var L = lines[i];
                // Rows start at Top, one per RowH, so the third row sits at 66 + 2·44 = 154.
                float y = Top + i * RowH;
                // Every row except the first gets a one-unit separator just above it.
                if (i > 0) EventUi.TopLeft(EventUi.Fill(rowsRoot, "Sep" + i, HudSkin.Line, false).rectTransform, 18f, y - 1f, w0 - 36f, 1f);
                Two(L.name, 15f, HudSkin.TextHi, UiRuntimeFonts.DisplaySemi, L.facts, HudSkin.Muted, cx, y, cw, false);
                // The record column is skipped when both its texts are empty, as in the
                // account-only and live-only branches.
                if (L.rec.Length > 0 || L.who.Length > 0)
                    Two(L.rec, 15f, L.recMine ? HudSkin.Lime : HudSkin.TextHi, UiRuntimeFonts.Display, L.who, L.recMine ? HudSkin.Lime : HudSkin.Text2, cr, y, crw, false);
                var tt = Two(L.time, 16f, L.hi ? HudSkin.Lime : (L.has ? HudSkin.TextHi : HudSkin.Muted), UiRuntimeFonts.Display, L.badge, L.hi ? HudSkin.Lime : HudSkin.Muted, ct, y, ctw, true);
                // korona przed plakietką pod czasem - pozycja wg szerokości tekstu plakietki
                if (L.crown > 0 && tt != null)
                {
                    // Two returns null when the badge is empty, so a crown needs a badge. The icon
                    // sits 18 units left of where the right-aligned badge text begins.
                    float tw = tt.GetPreferredValues(L.badge).x;
                    KoronaIkona.Dodaj(rowsRoot, L.crown, ct + ctw - tw - 18f, y + 26f, 13f);
                }
            }
            // Natural height is header area + rows + hint: 3 rows give 66 + 132 + 38 = 236, with
            // the hint at 204.
            float natH = Top + lines.Count * RowH + 38f;
            EventUi.TopLeft(hint.rectTransform, 22f, Top + lines.Count * RowH + 6f, w0 - RowH, 28f);
            Place(natH);
        }

        /// <summary>
        /// Draws a large line at y+3 and, if given, a small 11-point line at y+24, both ellipsised.
        /// Returns the small text, or null when there is none.
        /// </summary>
        TMP_Text Two(string big, float size, Color bc, TMP_FontAsset font, string small, Color sc, float x, float y, float w, bool right)
        {
            var a = right ? TextAlignmentOptions.TopRight : TextAlignmentOptions.TopLeft;
            var b = EventUi.Text(rowsRoot, "D", big, size, bc, font, a);
            EventUi.Ellipsis(b);
            EventUi.TopLeft(b.rectTransform, x, y + 3f, w, 24f);
            if (string.IsNullOrEmpty(small)) return null;
            var s = EventUi.Text(rowsRoot, "M", small, 11f, sc, UiRuntimeFonts.DisplaySemi, a);
            EventUi.Ellipsis(s);
            EventUi.TopLeft(s.rectTransform, x, y + 24f, w, 17f);
            return s;
        }

        /// <summary>
        /// Portrait puts the card bottom-centred, 24 units above the bottom inset. Otherwise the
        /// card follows Anchor and is pushed up when it would pass canvas height − 20 − bottom
        /// inset, but never above 20 + top inset. For example, on a 1080-high canvas with no
        /// insets, top 900 and h 236 become top 824.
        /// </summary>
        void Place(float h)
        {
            var sa = EventUi.SafeInsets();
            if (EventUi.Portrait)
            {
                EventUi.Place(card, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0f, 24f + sa.w), new Vector2(builtW, h));
                return;
            }
            float x, top, uw;
            Anchor(out x, out top, out uw);
            float cssH = EventUi.CanvasSize().y, lower = cssH - 20f - sa.w;
            if (top + h > lower) top = Mathf.Max(20f + sa.y, lower - h);
            EventUi.Place(card, new Vector2(0, 1), new Vector2(0, 1), new Vector2(x, -top), new Vector2(builtW, h));
        }
    }
}
