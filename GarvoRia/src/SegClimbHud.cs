/*
 * Drives a heads-up panel for climb segments. Each frame, Update asks the live segment tracker for
 * an open segment that IsClimb accepts and gets a ClimbProfile for it, cached per segment id until
 * RouteManager's current path changes. It then either runs its own canvas or, when HudNowy.Aktywny
 * and RysujeNowyHud are both set, only fills the public N* properties through DlaNowegoHudu. The
 * panel is visible while a live climb is open and the prompt is not showing, or for SummarySec
 * after OnPassDone records a finished climb pass that was not armed. On its own canvas, Update
 * rebuilds the layout when width or narrow mode changes, fades it in and out, and folds it into a
 * compact strip six seconds after it appears. Live or Summary then fills the four stat cells, the
 * profile graph and the kilometre ticks.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    public class SegClimbHud : MonoBehaviour
    {
        public SegmentLive live;
        public SegPrompt prompt;

        /// <summary>
        /// zwSeg and zwOd hold the segment whose collapse timer is running and the unscaled time it
        /// first became visible; zwOd is -1 until started and is reset whenever the id changes,
        /// including to the empty id when no live climb is open.
        /// </summary>
        string zwSeg = "";
        float zwOd = -1f;
        /// <summary>
        /// Mirrors zwOd for the external HUD; in debug mode it is pushed back 7 s when
        /// DebugZwinieta is set, which is past the 6 s collapse delay Update uses.
        /// </summary>
        public float NPokazanyOd { get; private set; } = -1f;
        /// <summary>
        /// Stamped on every climb pass, armed or not; the -99 start makes the current time minus it
        /// large before any pass.
        /// </summary>
        public float NSzczytOd { get; private set; } = -99f;
        const float SummarySec = 8f;

        /// <summary>
        /// Exactly four tiles, created by Build; SetCell skips an index that is still null because
        /// nothing has been built yet.
        /// </summary>
        readonly Cell[] cells = new Cell[4];
        readonly List<TMP_Text> tickLabels = new List<TMP_Text>();
        /// <summary>
        /// Both caches are keyed by segment id and cleared together in Profile when the route path
        /// object changes.
        /// </summary>
        readonly Dictionary<string, ClimbProfile> profs = new Dictionary<string, ClimbProfile>();
        readonly Dictionary<string, bool> isClimb = new Dictionary<string, bool>();
        Color barCol = HudSkin.Lime;

        /// <summary>
        /// L is the left inset of text, graph and grid; R is the right margin in w - L - R, the x
        /// of the well behind the graph and the gap between graph and stat grid.
        /// </summary>
        const float L = 36f, R = 26f;
        /// <summary>
        /// Collapsed panel height, collapsed graph height, and the fraction of the plot width the
        /// graph keeps when collapsed.
        /// </summary>
        const float MiniH = 50f, MiniProfH = 28f, MiniProfW = 0.5f;
        /// <summary>
        /// Unscaled time at which the summary stops; -1 means none, and OnReset restores that.
        /// </summary>
        float sumUntil = -1f;
        SegmentLive.Effort sum;
        ClimbProfile sumProf;
        /// <summary>
        /// builtNarrow and builtW record the arguments of the last Build so Update can detect a
        /// change; tickKey is cleared on every Build so the tick labels are recreated after their
        /// parent is rebuilt.
        /// </summary>
        bool builtNarrow;
        float builtW = -1f;
        string tickKey = "";

        Canvas canvas;
        RouteManager rm;
        RoadPath profPath;
        /// <summary>
        /// Created once in Awake and reused for every FindOpen call, so no new delegate is made per
        /// frame.
        /// </summary>
        System.Func<SegDto, bool> climbPred;
        /// <summary>
        /// gradeSm eases toward the sampled grade; gradeInit seeds it with the first sample so it
        /// does not ramp up from zero.
        /// </summary>
        float gradeSm;
        bool gradeInit;

        /// <summary>
        /// Static, so it reflects the last instance that updated it; it is true while the panel
        /// alpha is above 0.05 and forced false in OnDisable.
        /// </summary>
        public static bool Showing { get; private set; }

        /// <summary>
        /// Output for the external HUD, written only by DlaNowegoHudu; NWynik is set only on the
        /// summary path.
        /// </summary>
        public float NAlfa { get; private set; }
        public bool NPodsumowanie { get; private set; }
        public SegDto NOdc { get; private set; }
        public ClimbProfile NProfil { get; private set; }
        public float NUlamek { get; private set; }
        public float NDoSzczytuM { get; private set; }
        public float NWGoreM { get; private set; }
        public float NNachylenie { get; private set; }
        public float NDlugoscM { get; private set; }
        public float NSrednie { get; private set; }
        public float NMaks { get; private set; }
        public float NRazemWGore { get; private set; }
        public SegmentLive.Effort NWynik { get; private set; }

        /// <summary>
        /// When DebugOdc and DebugProfil are both set, DlaNowegoHudu shows that profile at the
        /// DebugUlamek fraction instead of live data, and Update forces it visible while DebugOdc
        /// is set.
        /// </summary>
        public static bool RysujeNowyHud;
        public static SegDto DebugOdc;
        public static ClimbProfile DebugProfil;
        public static float DebugUlamek;
        public static bool DebugZwinieta;

        /// <summary>
        /// One stat tile: label at top left, large value below it, and side text right-aligned on
        /// the label row.
        /// </summary>
        class Cell
        {
            public RectTransform rt;
            public TMP_Text label;
            public TMP_Text value;
            public TMP_Text side;
        }

        /// <summary>
        /// Computes the same numbers Live shows, but into the N* properties, and hides this
        /// component's own canvas. Because NAlfa, the collapse timer and gradeSm are shared with
        /// the canvas path, switching paths does not restart them. The summary flag argument is not
        /// read; the live/summary choice comes from on.
        /// </summary>
        void DlaNowegoHudu(bool show, bool on, bool summary, SegmentLive.OpenInfo o, ClimbProfile p)
        {
            if (canvas != null && canvas.enabled) canvas.enabled = false;     // raz, nie co klatke

            if (DebugOdc != null && DebugProfil != null)
            {
                var pd = DebugProfil;
                // Example: DebugUlamek 0.25 on a 2000 m profile gives dd 500 and NDoSzczytuM 1500.
                float dd = Mathf.Clamp01(DebugUlamek) * pd.lenM;
                NAlfa = 1f; Showing = true;
                NPodsumowanie = false;
                NOdc = DebugOdc; NProfil = pd;
                NUlamek = Mathf.Clamp01(DebugUlamek);
                NDoSzczytuM = pd.lenM - dd;
                NRazemWGore = DebugOdc.gain_m > 0.5f ? DebugOdc.gain_m : pd.gainM;
                // Remaining gain from the profile is scaled by the segment's declared gain over
                // the profile's gain; with profile gain 100, declared 120 and GainAfter 40 the
                // result is 48.
                NWGoreM = pd.gainM > 0.5f ? pd.GainAfter(dd) * (NRazemWGore / pd.gainM) : 0f;
                NNachylenie = pd.GradeAt(dd);
                NDlugoscM = pd.lenM;
                NSrednie = DebugOdc.grade > 0.05f ? DebugOdc.grade : pd.avgPct;
                NMaks = Mathf.Max(NSrednie, pd.maxPct);
                NPokazanyOd = Time.unscaledTime - (DebugZwinieta ? 7f : 0f);
                return;
            }

            float dt = Time.unscaledDeltaTime;
            // Fades in at 5 per second (0.2 s to full) and out at 2.5 per second (0.4 s), the same
            // rates as the canvas group in Update.
            NAlfa = Mathf.MoveTowards(NAlfa, show ? 1f : 0f, dt * (show ? 5f : 2.5f));
            Showing = NAlfa > 0.05f;

            string id = on ? o.seg.id : "";
            if (id != zwSeg) { zwSeg = id; zwOd = -1f; }
            if (on && show && zwOd < 0f) zwOd = Time.unscaledTime;
            NPokazanyOd = zwOd;

            // While hidden, only the fade and the collapse timer advance, and the other N* values
            // keep their last values.
            if (!show) return;
            // No live climb while shown means the summary; NUlamek of 1 places the marker at the
            // summit.
            if (!on)
            {
                NPodsumowanie = true; NWynik = sum; NProfil = sumProf;
                NOdc = sum.seg; NUlamek = 1f;
                NRazemWGore = sum.seg.gain_m > 0.5f ? sum.seg.gain_m : sumProf.gainM;
                NDlugoscM = sumProf.lenM;
                return;
            }

            if (rm == null) rm = UnityEngine.Object.FindFirstObjectByType<RouteManager>(FindObjectsInactive.Include);
            var rider = rm != null ? rm.rider : null;
            // Distance into the segment is the rider's visual distance if the rider is active,
            // else live.LastD, minus the segment start and clamped to the profile length; a start
            // of 1200 m, rider at 1650 m and length 2000 m give 450.
            float dRac = Mathf.Clamp((rider != null && rider.isActiveAndEnabled ? rider.VisualDistance : live.LastD) - o.a,
                0f, p.lenM);
            var seg = o.seg;
            // Declared gain above 0.5 m and declared grade above 0.05 win over the profile's own
            // values; anything smaller falls back to the profile.
            float rw = seg.gain_m > 0.5f ? seg.gain_m : p.gainM;
            float rg = seg.grade > 0.05f ? seg.grade : p.avgPct;
            float gh = (rider != null && rider.isActiveAndEnabled) ? rider.GradeAheadPct()
                                                                   : p.GradeAt(dRac);
            if (!gradeInit) { gradeSm = gh; gradeInit = true; }
            // Frame-rate independent exponential smoothing with a 1/3 s time constant; at 60 fps
            // each frame moves about 4.9 % of the way.
            gradeSm = Mathf.Lerp(gradeSm, gh, 1f - Mathf.Exp(-3f * dt));

            NPodsumowanie = false;
            NOdc = seg; NProfil = p;
            // Lengths of 1 m or less give fraction 0 instead of dividing by a near-zero length.
            NUlamek = p.lenM > 1f ? dRac / p.lenM : 0f;
            NDoSzczytuM = p.lenM - dRac;
            NWGoreM = p.gainM > 0.5f ? p.GainAfter(dRac) * (rw / p.gainM) : 0f;
            NNachylenie = gradeSm;
            NDlugoscM = p.lenM;
            NSrednie = rg;
            NMaks = Mathf.Max(rg, p.maxPct);
            NRazemWGore = rw;
        }

        void Awake() => climbPred = IsClimb;
        /// <summary>
        /// OnDisable unsubscribes the same static events OnEnable adds, so a disabled component
        /// receives no pass or reset callbacks.
        /// </summary>
        void OnEnable() { SegmentLive.PassDone += OnPassDone; SegmentLive.RideReset += OnReset; }
        void OnDisable() { SegmentLive.PassDone -= OnPassDone; SegmentLive.RideReset -= OnReset; Showing = false; }
        void OnReset() { sumUntil = -1f; }

        /// <summary>
        /// The type field decides first: climb is always true, lap and sprint are always false.
        /// Other types use the cached verdict or the built profile's Climbs flag. A missing profile
        /// returns false without caching, so it is retried later.
        /// </summary>
        bool IsClimb(SegDto s)
        {
            if (s == null) return false;
            if (s.type == "climb") return true;
            if (s.type == "lap" || s.type == "sprint") return false;
            if (isClimb.TryGetValue(s.id, out bool ic)) return ic;
            var p = Profile(s);
            if (p == null) return false;
            isClimb[s.id] = p.Climbs;
            return p.Climbs;
        }

        ClimbProfile Profile(SegDto s)
        {
            if (rm == null) rm = FindFirstObjectByType<RouteManager>(FindObjectsInactive.Include);
            var path = rm != null ? rm.CurrentPath : null;
            if (path == null) return null;
            if (path != profPath) { profs.Clear(); isClimb.Clear(); profPath = path; }   // nowa trasa -> cache od nowa
            if (profs.TryGetValue(s.id, out var p)) return p;
            // A null profile is not stored, so Build is attempted again on the next call for that
            // id.
            p = ClimbProfile.Build(path, s);
            if (p != null)
            {
                profs[s.id] = p;
                Debug.Log(string.Format(Inv, "[podjazd] profil {0}: {1:0} m, +{2:0.0} m, śr. {3:0.0} %, max {4:0.0} %", s.id, p.lenM, p.gainM, p.avgPct, p.maxPct));
            }
            return p;
        }

        /// <summary>
        /// Any climb pass stamps NSzczytOd, but only a pass with armed false starts the 8 s
        /// summary. If Profile returns null here, sumProf is null and Update never shows the
        /// summary.
        /// </summary>
        void OnPassDone(SegmentLive.Effort e)
        {
            if (e.seg != null && IsClimb(e.seg)) { NSzczytOd = Time.unscaledTime; }
            if (e.armed || e.seg == null || !IsClimb(e.seg)) return;
            sum = e; sumProf = Profile(e.seg);
            sumUntil = Time.unscaledTime + SummarySec;
        }

        // ---- budowa UI ----
        ClimbProfileGraphic graph;
        RectTransform card, profRt, ticksRoot, wellRt;
        RectTransform pelne, mini;
        CanvasGroup group, pelneCg, miniCg;
        UiSlantRect bar;
        TMP_Text eyebrow, facts, axisL, axisR, miniLbl, miniVal;
        float zw;                                  // 0 = rozwiniety, 1 = w paski (animowane)
        public const float WideW = 800f;
        public const float ProfH = 78f;
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// The first call creates the canvas and turns off its raycasters so the panel never takes
        /// input; later calls destroy its children and rebuild everything at the new width and
        /// mode.
        /// </summary>
        void Build(float w, bool narrow)
        {
            if (canvas == null)
            {
                canvas = EventUi.MakeCanvas("OdcinkiPodjazdCanvas", 30 + SegToast.SortBoost, transform);
                foreach (var gr in canvas.GetComponentsInChildren<GraphicRaycaster>()) gr.enabled = false;
            }
            else foreach (Transform ch in canvas.transform) Destroy(ch.gameObject);
            // Tick labels belonged to the destroyed hierarchy, so the list and key are cleared to
            // force Ticks to recreate them.
            tickLabels.Clear(); tickKey = "";
            builtW = w; builtNarrow = narrow;

            card = EventUi.Rect("Panel", canvas.transform);
            group = card.gameObject.AddComponent<CanvasGroup>(); group.alpha = 0f; group.blocksRaycasts = false;
            EventUi.Stretch(EventUi.Card(card, "Bg", new Color(HudSkin.Navy2.r, HudSkin.Navy2.g, HudSkin.Navy2.b, 0.62f), 10f, false).rectTransform, 0, 0, 0, 0);
            bar = EventUi.Card(card, "Bar", HudSkin.Lime, 10f, false);
            float h = PanelH(narrow);
            // A 10 px accent strip spanning the panel height; Uklad re-places it every frame with
            // the animated height.
            EventUi.Place(bar.rectTransform, new Vector2(0, 0), new Vector2(0, 0), new Vector2(10, 0), new Vector2(10, h));

            pelne = EventUi.Rect("Pelne", card);
            EventUi.Stretch(pelne, 0, 0, 0, 0);
            pelneCg = pelne.gameObject.AddComponent<CanvasGroup>();
            pelneCg.blocksRaycasts = false;
            eyebrow = EventUi.Ellipsis(EventUi.Text(pelne, "Eyebrow", "", 14f, HudSkin.Lime, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.TopLeft));
            // Wide mode puts the title in the left 46 % and the facts right-aligned in the
            // remaining 54 % of one row; narrow mode stacks them, with the facts at y 34.
            EventUi.TopLeft(eyebrow.rectTransform, L, 12, (w - L - R) * (narrow ? 1f : 0.46f), 22);
            eyebrow.characterSpacing = 1.5f;
            facts = EventUi.Ellipsis(EventUi.Text(pelne, "Fakty", "", 13f, HudSkin.Text2, UiRuntimeFonts.DisplaySemi, narrow ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.TopRight));
            if (narrow) EventUi.TopLeft(facts.rectTransform, L, 34, w - L - R, 20);
            else EventUi.TopLeft(facts.rectTransform, L + (w - L - R) * 0.46f, 13, (w - L - R) * 0.54f, 20);
            facts.characterSpacing = 1.0f;

            // Must match the start values Uklad lerps from when collapsing.
            float profY = narrow ? 60f : 40f;
            var well = EventUi.Fill(card, "PodWykresem", new Color(HudSkin.Navy.r, HudSkin.Navy.g, HudSkin.Navy.b, 0.40f));
            wellRt = well.rectTransform;
            // Placed here for the first frame only; Uklad repositions the well and graph every
            // frame.
            EventUi.TopLeft(wellRt, R, profY - 6f, w - L - R + 20f, ProfH + 8f);
            profRt = EventUi.Rect("Profil", card);
            EventUi.TopLeft(profRt, L, profY, w - L - R, ProfH);
            graph = profRt.gameObject.AddComponent<ClimbProfileGraphic>();
            graph.raycastTarget = false;

            ticksRoot = EventUi.Rect("Znaczniki", pelne);
            EventUi.TopLeft(ticksRoot, L, profY + ProfH + 3f, w - L - R, 16f);
            axisL = EventUi.Text(pelne, "OsL", "START", 10.5f, HudSkin.Muted, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.TopLeft);
            EventUi.TopLeft(axisL.rectTransform, L, profY + ProfH + 3f, 120f, 16f);
            axisL.characterSpacing = 1.2f;
            axisR = EventUi.Text(pelne, "OsR", "SZCZYT", 10.5f, HudSkin.Lime, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.TopRight);
            EventUi.TopLeft(axisR.rectTransform, w - R - 140f, profY + ProfH + 3f, 140f, 16f);
            axisR.characterSpacing = 1.2f;

            // ---- pasek kompaktowy ----
            mini = EventUi.Rect("Pasek", card);
            EventUi.Stretch(mini, 0, 0, 0, 0);
            miniCg = mini.gameObject.AddComponent<CanvasGroup>(); miniCg.alpha = 0f; miniCg.blocksRaycasts = false;
            miniLbl = EventUi.Text(mini, "PasekEtykieta", "DO SZCZYTU", 11.5f, HudSkin.Muted, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.TopLeft);
            miniLbl.characterSpacing = 1.3f;
            miniVal = EventUi.Text(mini, "PasekWartosc", "", 26f, HudSkin.TextHi, UiRuntimeFonts.Display, TextAlignmentOptions.TopLeft);
            miniVal.richText = true;

            // ---- siatka statystyk ----
            float gridY = profY + ProfH + R;
            int cols = narrow ? 2 : 4;
            float colW = (w - L - R) / cols;
            for (int i = 0; i < 4; i++)
            {
                // With two columns, tile 3 lands in column 1, row 1; with four columns, all tiles
                // share row 0.
                int cc = i % cols, rr = i / cols;
                var c = new Cell { rt = EventUi.Rect("Kom" + i, pelne) };
                EventUi.TopLeft(c.rt, L + cc * colW, gridY + rr * 58, colW, 54);
                // Tiles after the first in a row get a 1 px divider and a 16 px text inset.
                if (cc > 0) EventUi.TopLeft(EventUi.Fill(c.rt, "Sep", HudSkin.SepCol).rectTransform, 0, 4, 1f, 44f);
                float pad = cc > 0 ? 16f : 0f;
                c.label = EventUi.Ellipsis(EventUi.Text(c.rt, "Etykieta", "", 11f, HudSkin.Muted, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.MidlineLeft));
                EventUi.TopLeft(c.label.rectTransform, pad, 0, colW - pad - 8f, 18);
                c.label.characterSpacing = 1.3f;
                c.value = EventUi.Text(c.rt, "Wartosc", "", 28f, HudSkin.TextHi, UiRuntimeFonts.Display, TextAlignmentOptions.TopLeft);
                EventUi.TopLeft(c.value.rectTransform, pad, 18, colW - pad - 8f, 36);
                c.side = EventUi.Text(c.rt, "Obok", "", 13f, HudSkin.Text2, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.MidlineRight);
                // Side text shares the label's row, right-aligned, and ends 4 px earlier than the
                // label.
                EventUi.TopLeft(c.side.rectTransform, pad, 0, colW - pad - 12f, 18);
                cells[i] = c;
            }
        }

        static float PanelH(bool narrow)
        { return narrow ? 286f : 208f; }

        // Przeliczenie ukladu wg zw (0 rozwiniety, 1 kompaktowy). Zwraca wysokosc panelu.
        float Uklad(float z)
        {
            // Example in wide mode at z 0.5: height lerps 208 to 50, giving 129; plot width is 738
            // and the compact graph width is 369.
            float h = Mathf.Lerp(PanelH(builtNarrow), MiniH, z);
            float pl = builtW - L - R;
            float miniW = Mathf.Round(pl * MiniProfW);
            float hy = Mathf.Lerp(builtNarrow ? 60f : 40f, 11f, z), profH = Mathf.Lerp(ProfH, MiniProfH, z);
            float profW2 = Mathf.Lerp(pl, miniW, z);
            EventUi.TopLeft(profRt, L, hy, profW2, profH);
            // niecka szersza od profilu: na boki i pod spod
            EventUi.TopLeft(wellRt, R, hy - 6f, profW2 + 20f, profH + 8f);
            // Cross-fade: the full view is gone by z ≈ 0.56, and the strip starts at z ≈ 0.44 and
            // is fully shown at z 1.
            pelneCg.alpha = 1f - Mathf.Clamp01(z * 1.8f);
            miniCg.alpha = Mathf.Clamp01(z * 1.8f - 0.8f);
            // Strip text sits 22 px right of the compact graph and never narrower than 40 px.
            float tx = L + miniW + 22f, tw = Mathf.Max(40f, builtW - R - tx);
            EventUi.TopLeft(miniLbl.rectTransform, tx, 5, tw, 16f);
            EventUi.TopLeft(miniVal.rectTransform, tx, 17, tw, 32f);
            EventUi.Place(bar.rectTransform, new Vector2(0, 0), new Vector2(0, 0), new Vector2(10, 0), new Vector2(10, h));
            return h;
        }

        void Ticks(ClimbProfile p, float w)
        {
            // Labels are rebuilt only when the segment or the rounded width changes.
            string key = p.segId + "|" + w.ToString("0", Inv);
            if (key == tickKey) return; tickKey = key;
            foreach (var t in tickLabels) if (t != null) Destroy(t.gameObject);
            tickLabels.Clear();
            // Step is 1 km for climbs of at least 2.5 km, else 500 m, and no tick is placed within
            // 35 % of a step from the end. At 1700 m this gives 0,5 1,0 1,5; at 1600 m only 0,5
            // 1,0.
            float step = p.lenM >= 2500f ? 1000f : 500f;
            for (float x = step; x < p.lenM - step * 0.35f; x += step)
            {
                var t = EventUi.Text(ticksRoot, "Km", (x / 1000f).ToString("0.0", Inv).Replace('.', ','),
                    10.5f, HudSkin.Muted, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.Top);
                // A 60 px label centred on the tick's share of the width.
                EventUi.TopLeft(t.rectTransform, w * (x / p.lenM) - 30f, 0, 60f, 16);
                tickLabels.Add(t);
            }
        }

        void Update()
        {
            if (live == null) return;
            // The panel needs a ride that SegPace.RideOn accepts and segments enabled globally;
            // everything else depends on this.
            bool on = SegPace.RideOn(live, 1.2f) && SegmentLive.Enabled;
            var o = default(SegmentLive.OpenInfo);
            bool liveOn = on && live.FindOpen(climbPred, out o);
            var prof = liveOn ? Profile(o.seg) : null;
            // A climb without a profile is treated as no live climb.
            if (prof == null) liveOn = false;
            // The summary shows only while no live climb is open and its deadline has not passed.
            bool sumOn = !liveOn && on && sumUntil > 0f && Time.unscaledTime < sumUntil && sumProf != null;
            // A visible prompt hides the live panel but not the summary.
            bool show = (liveOn && !(prompt != null && prompt.Visible)) || sumOn;
            if (HudV3Controller.BezHud) show = false;
            if (HudNowy.Aktywny && RysujeNowyHud)
            {
                DlaNowegoHudu(show || DebugOdc != null, liveOn, sumOn, o, prof);
                return;
            }
            if (canvas != null && !canvas.enabled) canvas.enabled = true;
            // Nothing is built until there is something to show.
            if (canvas == null && !show) { Showing = false; return; }
            var sz = EventUi.CanvasSize();
            // Below 840 units the panel uses the canvas width minus 24 in the narrow layout;
            // otherwise it is a fixed 800.
            bool narrow = sz.x < 840f;
            float w = narrow ? sz.x - 24f : WideW;
            if (canvas == null || Mathf.Abs(w - builtW) > 1f || narrow != builtNarrow) Build(w, narrow);
            float dt = Time.unscaledDeltaTime;
            group.alpha = Mathf.MoveTowards(group.alpha, show ? 1f : 0f, dt * (show ? 5f : 2.5f));
            Showing = group.alpha > 0.05f;
            // zwijanie do paska
            string id = liveOn ? o.seg.id : "";
            if (id != zwSeg) { zwSeg = id; zwOd = -1f; }
            if (liveOn && show && zwOd < 0f) zwOd = Time.unscaledTime;
            // Collapse targets 1 after 6 s visible on the same live climb, never during a summary.
            float cel = liveOn && !sumOn && zwOd >= 0f && Time.unscaledTime - zwOd >= 6f ? 1f : 0f;
            // Once fully faded, zw snaps to 0 so the next appearance starts expanded; otherwise it
            // moves at 2.5 per second.
            zw = (!show && group.alpha <= 0.01f) ? 0f : Mathf.MoveTowards(zw, cel, dt * 2.5f);
            float h = Uklad(zw);
            // Distance below the top edge: a 230 base, the shift SegUi reports, 14 and the
            // safe-area inset, plus room for a toast, a message card or the prompt when they are
            // showing.
            float shift = 230f + SegUi.Shift() + 14f + EventUi.SafeInsets().y;
            if (live.Toast.IsShowing || Komunikaty.KartaWidac) shift += SegPanele.ToastH + 12f;
            if (prompt != null && prompt.Visible) shift += SegPanele.PromptH + 12f;
            EventUi.Place(card, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -shift), new Vector2(w, h));
            float skala = SegPanele.Skala;
            // Scale is only written when it differs, avoiding a transform change every frame.
            if (Mathf.Abs(card.localScale.x - skala) > 0.001f) card.localScale = new Vector3(skala, skala, 1f);
            // While hidden, layout keeps animating but contents are not refreshed.
            if (!show) return;
            float pw = w - L - R;
            if (!liveOn) { Summary(sum, sumProf, pw); return; }
            Live(o, prof, pw, dt);
        }

        /// <summary>
        /// Mirrors the live branch of DlaNowegoHudu and shares gradeSm with it.
        /// </summary>
        void Live(SegmentLive.OpenInfo o, ClimbProfile p, float pw, float dt)
        {
            if (rm == null) rm = FindFirstObjectByType<RouteManager>(FindObjectsInactive.Include);
            var rider = rm != null ? rm.rider : null;
            float dRac = Mathf.Clamp((rider != null && rider.isActiveAndEnabled ? rider.VisualDistance : live.LastD) - o.a,
                0f, p.lenM);
            graph.showMarker = true;
            graph.Set(p, dRac / p.lenM);
            Ticks(p, pw);
            var seg = o.seg;
            float rw = seg.gain_m > 0.5f ? seg.gain_m : p.gainM;
            float rg = seg.grade > 0.05f ? seg.grade : p.avgPct;
            eyebrow.text = ClimbTitle(seg);
            facts.text = $"{SegPace.Km(p.lenM)} KM · Ø {Pct(rg)} · MAX {Pct(Mathf.Max(rg, p.maxPct))} · +{Mathf.RoundToInt(rw)} M";
            axisL.text = "START"; axisR.text = "SZCZYT";

            float rem = p.lenM - dRac;
            // At least 1 km is shown in kilometres; less is rounded to 10 m, so 347 becomes 350 M,
            // and a negative remainder shows as 0.
            string remS = rem >= 1000f ? $"{SegPace.Km(rem)} KM" : $"{Mathf.Max(0, Mathf.RoundToInt(rem / 10f) * 10)} M";
            SetCell(0, "DO SZCZYTU", remS, HudSkin.TextHi, "", HudSkin.Text2);
            float asc = p.gainM > 0.5f ? p.GainAfter(dRac) * (rw / p.gainM) : 0f;
            SetCell(1, "W GÓRĘ", $"+{Mathf.RoundToInt(asc)} M", HudSkin.TextHi, "", HudSkin.Text2);
            float tg = (rider != null && rider.isActiveAndEnabled) ? rider.GradeAheadPct() : p.GradeAt(dRac);
            if (!gradeInit) { gradeSm = tg; gradeInit = true; }
            gradeSm = Mathf.Lerp(gradeSm, tg, 1f - Mathf.Exp(-3f * dt));
            Color ramp = ClimbColors.For(gradeSm);
            SetCell(2, "NACHYLENIE", Pct(gradeSm), ramp, "", HudSkin.Text2);

            var effort = live.Current;
            Color backCol;
            // The compact strip packs the remaining distance and the grade in its ramp colour,
            // with the record delta appended below.
            string mv = $"{remS}  <color=#{ColorUtility.ToHtmlStringRGB(ramp)}>{Pct(gradeSm)}</color>";
            if (effort.on && effort.seg != null)
            {
                // When the tracked effort is on a different segment than the climb, the label adds
                // its short type.
                string lbl = effort.seg.id == seg.id ? "PROGNOZA" : "PROGNOZA · " + ShortType(effort.seg.type);
                // With a record the side text is the projected minus record delta, coloured by
                // pace ratio; otherwise a lime first-attempt marker.
                string backS = effort.recordS > 0f ? SegPace.Delta(effort.projectedS - effort.recordS) : "PIERWSZY";
                Color bc = SegPace.For(effort.ratio);
                SetCell(3, lbl, Odcinki.Fmt(Mathf.RoundToInt(effort.projectedS * 1000f)),
                    HudSkin.TextHi, backS, effort.recordS > 0f ? bc : HudSkin.Lime);
                if (effort.recordS > 0f) mv += $"  <color=#{ColorUtility.ToHtmlStringRGB(bc)}>{backS}</color>";
                backCol = bc;
            }
            else
            {
                // Without a tracked effort, elapsed time since the segment opened is shown,
                // keeping only the text before the first comma of the formatted value.
                float t = Mathf.Max(0f, live.LastT - o.tStart);
                SetCell(3, "CZAS", Odcinki.Fmt(Mathf.RoundToInt(t * 1000f)).Split(',')[0], HudSkin.TextHi,
                    o.avgW > 1f ? string.Format(Jezyk.T("ŚR. {0} W"), Mathf.RoundToInt(o.avgW)) : "", HudSkin.Text2);
                backCol = ramp;
            }
            // Accent colour eases toward the pace or grade colour with the same 1/3 s time
            // constant as the grade.
            barCol = Color.Lerp(barCol, backCol, 1f - Mathf.Exp(-dt * 3f));
            bar.color = barCol;
            // Text is assigned only on change, as in SetCell, so the text components do not
            // regenerate every frame.
            if (miniVal.text != mv) miniVal.text = mv;
        }

        void Summary(SegmentLive.Effort e, ClimbProfile p, float pw)
        {
            graph.showMarker = false;
            graph.Set(p, 0f);
            Ticks(p, pw);
            var seg = e.seg;
            float gain = seg.gain_m > 0.5f ? seg.gain_m : p.gainM;
            // Milliseconds to hours; VAM is gain per hour, so 300 m in 900 000 ms (0.25 h) gives
            // 1200 M/H, and a zero time shows a dash.
            float sekG = e.ms / 3600000f;
            eyebrow.text = "SZCZYT · " + (seg.name ?? "").ToUpperInvariant();
            facts.text = $"VAM {(sekG > 0 ? Mathf.RoundToInt(gain / sekG).ToString(Inv) : "-")} M/H · +{Mathf.RoundToInt(gain)} M · POZA RANKINGIEM";
            axisL.text = "START"; axisR.text = "SZCZYT";

            SetCell(0, "CZAS", Odcinki.Fmt(e.ms), HudSkin.Lime, "", HudSkin.Text2);
            SetCell(1, "ŚR. MOC", e.avgW > 0 ? e.avgW + " W" : "-", HudSkin.TextHi, "", HudSkin.Text2);
            SetCell(2, "W/KG", e.avgW > 0 && e.kg > 0 ? Odcinki.Wkg(e.avgW / e.kg) : "-", HudSkin.TextHi, "", HudSkin.Text2);
            SetCell(3, "PRĘDKOŚĆ", e.kmh > 0.1f ? SegPace.Kmh(e.kmh) : "-", HudSkin.TextHi, "KM/H", HudSkin.Muted);
            bar.color = HudSkin.Lime;
        }

        /// <summary>
        /// Text is assigned only when it differs; colours are set on every call.
        /// </summary>
        void SetCell(int i, string label, string value, Color vc, string side, Color sc)
        {
            var c = cells[i];
            if (c == null) return;
            if (c.label.text != label) c.label.text = label;
            if (c.value.text != value) c.value.text = value;
            c.value.color = vc;
            if (c.side.text != side) c.side.text = side;
            c.side.color = sc;
        }

        /// <summary>
        /// One decimal with a comma separator, e.g. 6.84 becomes "6,8 %".
        /// </summary>
        static string Pct(float v) { return v.ToString("0.0", Inv).Replace('.', ',') + " %"; }
        /// <summary>
        /// Upper-cases the name and adds the prefix unless the name already starts with it; a null
        /// name yields the prefix alone.
        /// </summary>
        static string ClimbTitle(SegDto s) { string n = (s.name ?? "").ToUpperInvariant(); return n.StartsWith("PODJAZD", System.StringComparison.Ordinal) ? n : "PODJAZD · " + n; }
        static string ShortType(string t) { switch (t) { case "lap": return "OKR."; case "sprint": return "SPRINT"; default: return "ODC."; } }
    }
}
