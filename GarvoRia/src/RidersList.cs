/*
 * Every quarter second of unscaled time, builds a list of nearby riders from the player's own
 * telemetry, NPC and remote snapshots, and an optional static sample list, measuring each gap
 * along a looping road. The list is cut to the maxRows entries closest by absolute gap, then
 * ordered from furthest ahead to furthest behind, with the player's own row at gap zero. When the
 * new HUD is active, only the entry data and a version counter are refreshed and pooled rows are
 * hidden. Otherwise the row template first gets a CdA column once, rows are pooled from it, and
 * each row's texts and colours are written. Bridge telemetry events update the player's power,
 * mass, CdA, speed, distance and run mode between refreshes.
 */
using System;
using System.Collections.Generic;
using GarvoRia;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace GarvoRia
{
    /// <summary>
    /// Lista „Przed / Za" — nazwa | W/kg | CdA | odstęp | km, zwinięta do `maxRows` wierszy
    /// najbliższych klientowi. Źródła: NPC z `NpcRiders`, zdalni z `RemoteRiders` oraz próbka
    /// edytora `NProba`; odległość liczona po pętli. Gdy aktywny jest nowy HUD, tu zostaje
    /// tylko składanie listy — wiersze rysuje on sam.
    /// </summary>
    public class RidersList : MonoBehaviour
    {
        // ── wygląd ───────────────────────────────────────────────────
        static readonly Color Lime = new Color(0.792f, 0.965f, 0.012f, 1f); // #CAF603
        static readonly Color RowBg = new Color(1f, 1f, 1f, 0.07f);
        static readonly Color InkDark = new Color(0.07f, 0.08f, 0.09f, 1f);

        // Editor-driven. Defaults match builder; HUD editor overrides at build.
        public int maxRows = 10;

        // ── refs ────────────────────────────────────────────────────
        [Header("Refs (builder — menu 12)")]
        public RiderController player;
        public NpcRiders npcs;
        public RemoteRiders remote;
        public BridgeClient bridge;     // telemetria własna (OnTelemetry)
        public RoadPath path;
        public RectTransform panelRt;   // panel — resize pod faktyczną liczbę wierszy
        public RectTransform listRoot;
        public GameObject rowTemplate;
        public RiderProfilePopup popup; // tap wiersz → krótki profil

        // ── pooling ────────────────────────────────────────────────
        readonly List<Entry> entries = new List<Entry>(16);
        /// <summary>
        /// Rows are only ever added, never destroyed; rows beyond entries.Count are deactivated,
        /// and each index here matches the same index in rowRefs.
        /// </summary>
        readonly List<GameObject> pool = new List<GameObject>();
        readonly List<RowRefs> rowRefs = new List<RowRefs>();
        public const float RowH = 38f;
        public const float HeaderH = 30f;
        /// <summary>
        /// With these values PanelHeight(10) = 30 + 380 + 10 = 420, and RowsForHeight(420) =
        /// floor(380 / 38) = 10; a height under 40 gives a negative count.
        /// </summary>
        public const float PadBottom = 10f;
        /// Wysokość panelu pod `rows` wierszami: nagłówek + wiersze + ogon.
        public static float PanelHeight(int rows) => HeaderH + rows * RowH + PadBottom;
        /// Ile wierszy zmieści się w panelu wysokości `h`.
        public static int RowsForHeight(float h) => Mathf.FloorToInt((h - HeaderH - PadBottom) / RowH);

        /// <summary>
        /// One row's data, copied per refresh; the player's own entry has me set and delta zero.
        /// </summary>
        struct Entry
        {
            public string name;
            public float delta;     // metry od nas; ujemne = za nami
            public float wkg;
            public float cda;       // 0 = bez danych → "—"
            public float total;     // metry całego przejazdu
            public float power;     // całe W
            public int userId;      // >0 dla realnych z bazy → profil po tapnięciu
            public bool me;
            public bool bieg;       // biegun: tempo min/km zamiast W/kg
            public float v;         // m/s — tempo wiersza biegowego
        }
        float power;         // własna moc (3 s gdy jest)
        float myTotal;       // metry NASZEGO przejazdu

        float myCda;         // własny CdA z bridge; 0 = brak
        /// <summary>
        /// Unscaled time of the next allowed refresh, so the throttle keeps working when the game's
        /// time scale changes.
        /// </summary>
        float nextT;
        /// <summary>
        /// Loaded from PlayerPrefs only while null, so the name is read once and later changes to
        /// the stored name are not seen.
        /// </summary>
        string myName;
        bool cdaCol;        // kolumna CdA dobudowana raz
        bool myBieg;        // mój aktualny tryb (z bridge); przy zmianie przebudowa nagłówka
        float myV;          // m/s — tempo mojego wiersza w trybie biegowym

        TMP_Text headWkgTxt;   // → "TEMPO" gdy biegun
        /// <summary>
        /// Mode the header was last labelled for; it starts false, so the header is rewritten only
        /// once myBieg differs from it.
        /// </summary>
        bool headBieg;

        // ── dostęp dla nowego HUD-u i edytora ───────────────────────
        internal int NWersja;
        internal int NMiejsce { get; private set; } = 1;   // 1 + liczba rywali przed nami
        internal int NIle => entries.Count;
        internal bool NBieg => myBieg;
        /// <summary>
        /// Static, so it is shared by every instance; when non-null its tuples are appended on each
        /// refresh as extra rows with no userId and not in run mode.
        /// </summary>
        internal static List<(string name, float delta, float wkg, float cda, float total)> NProba;
        /// <summary>
        /// Reads entries[i] in the current sorted order; i must be below NIle or the list indexer
        /// throws.
        /// </summary>
        internal void NWpis(int i, out string name, out float delta, out float wkg, out float cda,
            out float total, out bool me, out bool bieg, out float v)
        {
            var e = entries[i];
            name = e.name; delta = e.delta; wkg = e.wkg; cda = e.cda; total = e.total; me = e.me;
            bieg = e.bieg; v = e.v;
        }
        /// Edytor klika wiersz identycznie jak runtime — profil tego wiersza.
        internal void NKlik(int i) => OnRowClick(i);

        /// <summary>
        /// Bridge must be assigned before enabling to be subscribed; the handler is removed on
        /// disable, so a disabled list stops receiving telemetry.
        /// </summary>
        void OnEnable() { if (bridge != null) bridge.OnTelemetry += OnTelemetry; }
        void OnDisable() { if (bridge != null) bridge.OnTelemetry -= OnTelemetry; }
        /// <summary>
        /// Power, speed, distance and mode are replaced on every message, but mass and CdA only
        /// when positive, so a zero leaves the previous value; power3s is preferred over
        /// instantaneous power whenever it is above zero.
        /// </summary>
        void OnTelemetry(BridgeMsg m)
        {
            myBieg = DyscyplinaGry.TrybBiegu(m.sport);
            myV = m.v;
            power = m.power3s > 0 ? m.power3s : m.power;
            if (m.kg > 0f) kg = m.kg;
            if (m.cda > 0f) myCda = m.cda;
            myTotal = m.RideD;
        }

        // NPC bez własnej W/kg → szacunek z prędkości
        static float BotWkg(float v) => NpcRiders.EstPower(v) / 75f;

        void Update()
        {
            if (Time.unscaledTime < nextT) return;
            nextT = Time.unscaledTime + 0.25f;
            // Checked after the timer advances, so a missing reference waits another quarter
            // second before retrying.
            if (player == null || listRoot == null || rowTemplate == null) return;

            entries.Clear();
            // An empty stored name falls back to "TY"; the result is upper-cased.
            if (myName == null) { var mp = PlayerPrefs.GetString("bramevel.playerName", ""); myName = (string.IsNullOrEmpty(mp) ? "TY" : mp).ToUpperInvariant(); }

            // W/kg is power divided by kg, for example 300 W at 75 gives 4.0; CdA falls back to
            // RideOptions.TejJazdyCda until the bridge supplies a positive value.
            entries.Add(new Entry { name = myName, delta = 0f, wkg = kg > 0f ? power / kg : 0f,
                total = myTotal, power = power, cda = myCda > 0f ? myCda : (float)RideOptions.TejJazdyCda,
                userId = PlayerPrefs.GetInt("bramevel.userId", 0), me = true, bieg = myBieg, v = myV });

            // A zero loop length skips the NPC and remote blocks entirely, leaving only the own
            // row and any sample rows.
            float loop = path != null ? path.LoopLength : 0f;
            // Gaps are measured from VisualDistance, while the shown total comes from the bridge's
            // RideD.
            float mine = player.VisualDistance;

            if (npcs != null && loop > 0f)
            {
                // The returned count bounds the read; only the first n snapshot slots are used.
                int n = npcs.FillShared(out NpcRiders.RiderSnapshot[] snap);
                for (int i = 0; i < n; i++)
                {
                    // Snapshots flagged grupa produce no row.
                    if (snap[i].grupa) continue;
                    float d = snap[i].d - mine;
                    // Wraps the gap into the range of half a loop either way: with loop 5000, a
                    // raw 4800 gives 4800 - 5000 = -200 (200 m behind), and a raw -3000 gives
                    // -3000 + 5000 = +2000.
                    d -= Mathf.Round(d / loop) * loop;     // najkrótsza droga po pętli
                    // NPCs get a fixed CdA of 0.35 and userId 0; without their own W/kg it is
                    // estimated from speed via BotWkg.
                    entries.Add(new Entry { name = snap[i].name, delta = d,
                        wkg = snap[i].wkg > 0f ? snap[i].wkg : BotWkg(snap[i].v), cda = 0.35f,
                        total = snap[i].total, power = snap[i].power, v = snap[i].v });
                }
            }

            // Same loop wrap as for NPCs; a remote rider is in run mode only when its sport string
            // is exactly "run".
            if (remote != null && loop > 0f)
            {
                int n = remote.FillShared(out RemoteRiders.RemoteSnapshot[] snap);
                for (int i = 0; i < n; i++)
                {
                    float d = snap[i].d - mine;
                    d -= Mathf.Round(d / loop) * loop;
                    entries.Add(new Entry { name = snap[i].name, delta = d, wkg = snap[i].wkg,
                        cda = snap[i].cda, total = snap[i].total, power = snap[i].power,
                        userId = snap[i].userId, bieg = snap[i].sport == "run", v = snap[i].v });
                }
            }

            // Sample power is derived as wkg times 75, so the profile popup shows a consistent
            // figure.
            if (NProba != null)
            {
                foreach (var p in NProba)
                    entries.Add(new Entry { name = p.name, delta = p.delta, wkg = p.wkg, cda = p.cda,
                        total = p.total, power = p.wkg * 75f });
            }

            // Counted before trimming, so the place includes every rival ahead, shown or not; two
            // rivals with positive delta give NMiejsce 3.
            int przedeMna = 0;
            for (int i = 0; i < entries.Count; i++)
                if (!entries[i].me && entries[i].delta > 0f) przedeMna++;
            NMiejsce = przedeMna + 1;

            // Trim by closeness, then reorder by position: with maxRows 3 and deltas +500, +20, 0,
            // -40, -900, the kept rows are 0, +20, -40, shown as +20, 0, -40.
            entries.Sort(ByAbsDelta);
            if (entries.Count > maxRows) entries.RemoveRange(maxRows, entries.Count - maxRows);
            entries.Sort(ByDeltaDesc);

            // Entries are still built so the new HUD can read them through NWpis; only drawing is
            // skipped.
            if (HudNowy.Aktywny)
            {
                // Wiersze rysuje nowy HUD — stare chowamy.
                NWersja++;
                for (int i = 0; i < pool.Count; i++) if (pool[i].activeSelf) pool[i].SetActive(false);
                return;
            }

            // ── budowanie wierszy (pool) ────────────────────────────
            EnsureCdaColumn();
            while (pool.Count < entries.Count)
            {
                var row = Instantiate(rowTemplate, listRoot);
                // The captured index is the row's pool position; OnRowClick resolves it against
                // entries at click time.
                int idx = pool.Count;
                var btn = row.GetComponent<Button>();
                if (btn != null) btn.onClick.AddListener(() => OnRowClick(idx));
                pool.Add(row);
                // Referencje cache'owane raz na wiersz — bez GetComponent* przy każdym odświeżeniu.
                var rr = new RowRefs { bg = row.GetComponent<Image>() };
                // Includes inactive children and matches by object name; unmatched children are
                // ignored, and a missing field stays null, which Set skips.
                foreach (var t in row.GetComponentsInChildren<TMP_Text>(true))
                {
                    switch (t.name)
                    {
                        case "Name": rr.name = t; break;
                        case "Wkg": rr.wkg = t; t.textWrappingMode = TextWrappingModes.NoWrap; t.overflowMode = TextOverflowModes.Overflow; break;
                        case "Cda": rr.cda = t; break;
                        case "Gap": rr.gap = t; break;
                        case "Dist": rr.dist = t; break;
                        case "Rank": rr.rank = t; break;
                    }
                }
                rowRefs.Add(rr);
            }

            for (int i = 0; i < pool.Count; i++)
            {
                bool on = i < entries.Count;
                if (pool[i].activeSelf != on) pool[i].SetActive(on);
                if (!on) continue;
                Entry e = entries[i];

                var rt = (RectTransform)pool[i].transform;
                // Rows stack downward from listRoot's origin, one RowH per index.
                rt.anchoredPosition = new Vector2(0f, -i * RowH);

                var cr = rowRefs[i];
                if (cr.bg != null) cr.bg.color = e.me ? Lime : RowBg;
                Set(cr.name, e.name, e.me ? InkDark : Color.white);
                // Tempo is shown when either this row or the player is running; otherwise W/kg
                // with one decimal.
                Set(cr.wkg, (e.bieg || myBieg) ? "<nobr><size=88%>" + HudV3Controller.Tempo(e.v) + "</size></nobr>" : e.wkg.ToString("0.0"), e.me ? InkDark : Color.white);// „4:25/km" nie rozjeżdża kolumny (size+nobr)
                // The CdA cell is blank while the player runs, and a dash for running rows or
                // unknown CdA.
                Set(cr.cda, myBieg ? "" : (e.bieg ? "—" : (e.cda > 0f ? e.cda.ToString("0.00") : "—")), e.me ? InkDark : new Color(1f, 1f, 1f, 0.85f));
                Set(cr.gap, GapLabel(e), e.me ? new Color(0.07f, 0.08f, 0.09f, 0.7f) : new Color(1f, 1f, 1f, 0.6f));
                // Total metres as kilometres with one decimal, e.g. 12345 gives "12.3".
                Set(cr.dist, (e.total / 1000f).ToString("0.0"), e.me ? new Color(0.07f, 0.08f, 0.09f, 0.85f) : new Color(1f, 1f, 1f, 0.8f));
                // Rank is the position in the displayed list, not NMiejsce.
                Set(cr.rank, (i + 1).ToString(), e.me ? InkDark : new Color(1f, 1f, 1f, 0.55f));
            }
            // headWkgTxt is only assigned inside EnsureCdaColumn when HeadWkg exists; the header
            // is touched only when the mode changes.
            if (headWkgTxt != null && headBieg != myBieg)   // nagłówek kolumny = tryb
            {
                headBieg = myBieg;
                headWkgTxt.text = myBieg ? "TEMPO" : "W/KG";
                var cda = panelRt != null ? panelRt.Find("HeadCda") : null;     // podczas biegu bez CdA
                var cdaTxt = cda != null ? cda.GetComponent<TMP_Text>() : null;
                if (cdaTxt != null) cdaTxt.text = myBieg ? "" : "CdA";
                headWkgTxt.textWrappingMode = TextWrappingModes.NoWrap; headWkgTxt.overflowMode = TextOverflowModes.Overflow;
            }
            // Sizes the panel to the rows actually shown, e.g. 3 rows give 30 + 114 + 10 = 154.
            if (panelRt != null)      // panel dopasowany do faktycznej liczby wierszy
                panelRt.sizeDelta = new Vector2(panelRt.sizeDelta.x, PanelHeight(entries.Count));
        }

        /// Dobuduj kolumnę CdA między W/kg a odstępem: klon kolumny Dist w szablonie wiersza,
        /// W/kg przesunięte w lewo, Rank schowany, a w nagłówku panelu dopisany "HeadCda".
        /// Raz na panel.
        void EnsureCdaColumn()
        {
            // The flag is set before any check, so the rebuild is attempted once even if the
            // template lacks the needed children.
            if (cdaCol || rowTemplate == null) return;
            cdaCol = true;
            var row = (RectTransform)rowTemplate.transform;
            RectTransform wkg = row.Find("Wkg") as RectTransform, gapRt = row.Find("Gap") as RectTransform,
                dist = row.Find("Dist") as RectTransform;
            // Skipped when a required column is missing or a Cda column already exists.
            if (wkg == null || gapRt == null || dist == null || row.Find("Cda") != null) return;
            // Positions treat anchoredPosition.x as a column's right edge, as Place does: Gap at
            // -60 with width 70 gives gapRight -134 and wkgRight -134 - 42 = -176.
            float gapRight = gapRt.anchoredPosition.x - gapRt.sizeDelta.x - 4f;   // 4px odstępu do Gap
            float wkgRight = gapRight - 34f - 8f;                                 // kolumna CdA 34px + odstęp
            // Cloned from Dist to inherit its font, anchors and style, then ordered right after
            // Wkg.
            var cda = Instantiate(dist.gameObject, row).GetComponent<RectTransform>();
            cda.name = "Cda";
            cda.SetSiblingIndex(wkg.GetSiblingIndex() + 1);
            Place(cda, gapRight, 34f);
            var cdaTxt = cda.GetComponent<TMP_Text>(); var distTxt = dist.GetComponent<TMP_Text>();
            if (cdaTxt != null && distTxt != null)
            {
                // Tekst nie łamie się w 34px — NoWrap, autosize nie rośnie ponad bazowy rozmiar.
                cdaTxt.text = "";
                cdaTxt.textWrappingMode = TextWrappingModes.NoWrap; cdaTxt.overflowMode = TextOverflowModes.Overflow;
                // Autosize is capped at the current font size and its minimum never exceeds it.
                if (cdaTxt.enableAutoSizing) { cdaTxt.fontSizeMax = cdaTxt.fontSize; cdaTxt.fontSizeMin = Mathf.Min(cdaTxt.fontSizeMin, cdaTxt.fontSize); }
            }
            // Wkg keeps its width and only moves left of the new column.
            Place(wkg, wkgRight, wkg.sizeDelta.x);
            if (!HudSkin.PhoneHud)
            {
                var wkgTxt = wkg.GetComponent<TMP_Text>();
                if (wkgTxt != null)     // poza telefonem W/kg o 3 większe
                { float v = wkgTxt.fontSize + 3f; wkgTxt.fontSize = v; if (wkgTxt.enableAutoSizing) wkgTxt.fontSizeMax = v; }
            }
            float shift = 0f;
            var rank = row.Find("Rank") as RectTransform;
            var avBg = row.Find("AvatarBg") as RectTransform;
            if (rank != null)   // Rank chowamy; jego miejsce przejmuje awatar
            {
                rank.gameObject.SetActive(false);
                // The avatar moves left by how far it sat right of Rank, never right: Rank at 10
                // and avatar at 44 give a shift of 34.
                if (avBg != null) { shift = Mathf.Max(0f, avBg.anchoredPosition.x - rank.anchoredPosition.x); avBg.anchoredPosition = new Vector2(avBg.anchoredPosition.x - shift, avBg.anchoredPosition.y); }
            }
            var nameClip = row.Find("NameClip") as RectTransform;   // clip imienia kończy się przed W/kg
            if (nameClip != null)
            {
                // The clip width is row width + wkgRight - Wkg width - 6, minus the new left edge,
                // with a floor of 48.
                float clipL = nameClip.anchoredPosition.x - shift, w = row.sizeDelta.x + wkgRight - wkg.sizeDelta.x - 6f;
                nameClip.anchoredPosition = new Vector2(clipL, nameClip.anchoredPosition.y);
                nameClip.sizeDelta = new Vector2(Mathf.Max(48f, w - clipL), nameClip.sizeDelta.y);
            }
            if (panelRt == null) return;
            // Nagłówek: kolumny względem wiersza wyśrodkowanego w panelu
            float cx = (panelRt.sizeDelta.x - row.sizeDelta.x) * 0.5f;
            var head = panelRt.Find("Head"); var headTxt = head != null ? head.GetComponent<TMP_Text>() : null;
            if (headTxt != null) headTxt.text = "W POBLIŻU";
            RectTransform hWkg = panelRt.Find("HeadWkg") as RectTransform, hKm = panelRt.Find("HeadKm") as RectTransform;
            if (hWkg != null) { hWkg.anchoredPosition = new Vector2(wkgRight - cx, hWkg.anchoredPosition.y); headWkgTxt = hWkg.GetComponent<TMP_Text>(); }
            // HeadCda is cloned from HeadKm only if absent, 40 wide and aligned with the row's CdA
            // column.
            if (hKm != null && panelRt.Find("HeadCda") == null)
            {
                var hCda = Instantiate(hKm.gameObject, panelRt).GetComponent<RectTransform>();
                hCda.name = "HeadCda"; hCda.anchoredPosition = new Vector2(gapRight - cx, hKm.anchoredPosition.y);
                hCda.sizeDelta = new Vector2(40f, hKm.sizeDelta.y);
                var hCdaTxt = hCda.GetComponent<TMP_Text>(); if (hCdaTxt != null) hCdaTxt.text = "CdA";
            }
        }

        /// <summary>
        /// Sets a column's right-edge x and width, keeping y and height.
        /// </summary>
        static void Place(RectTransform rt, float rightX, float w)
        {
            rt.anchoredPosition = new Vector2(rightX, rt.anchoredPosition.y);
            rt.sizeDelta = new Vector2(w, rt.sizeDelta.y);
        }

        void OnRowClick(int idx)
        {
            // The index comes from the pool, so it is checked against the current, possibly
            // shorter, entry list.
            if (popup == null || idx >= entries.Count) return;
            var e = entries[idx];
            // The popup gets run mode when either the row or the player is running.
            popup.Show(e.name, e.userId, e.power, e.wkg, e.total, e.bieg || myBieg, e.v);
        }

        /// <summary>
        /// Examples: delta 1234 gives "+1.2 km", delta -250.4 gives "-250 m"; the own row has no
        /// label.
        /// </summary>
        static string GapLabel(Entry e)
        {
            if (e.me) return "";
            float ad = Mathf.Abs(e.delta);
            string s = ad >= 1000f ? (ad / 1000f).ToString("0.0") + " km" : Mathf.RoundToInt(ad).ToString() + " m";
            return (e.delta > 0f ? "+" : "-") + s;
        }

        /// <summary>
        /// Closeness sort for trimming, then front-to-back order for display.
        /// </summary>
        static readonly Comparison<Entry> ByAbsDelta = (a, b) => Mathf.Abs(a.delta).CompareTo(Mathf.Abs(b.delta));
        static readonly Comparison<Entry> ByDeltaDesc = (a, b) => b.delta.CompareTo(a.delta);

        /// <summary>
        /// Writes only on change, avoiding a text or colour update on every quarter-second refresh.
        /// </summary>
        static void Set(TMP_Text t, string v, Color c)
        {
            if (t == null) return;
            if (t.text != v) t.text = v;
            if (t.color != c) t.color = c;
        }

        /// <summary>
        /// Per-row cache of the named texts and background; any can be null.
        /// </summary>
        class RowRefs { public TMP_Text name, wkg, cda, gap, dist, rank; public Image bg; }
        /// <summary>
        /// Divisor for the own W/kg; it stays 75 until telemetry reports a positive kg.
        /// </summary>
        float kg = 75f;
    }
}
