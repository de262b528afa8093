/*
 * Edits one workout, cycling or running, as an ordered list of blocks, with a field panel for the
 * selected block and a scaled timeline of coloured bars. Open takes a copy from WorkoutMath.Clone
 * (or a blank workout), sets the units and calls Rebuild. Every change (palette click or drop,
 * moving or deleting a bar, or a field edit) rewrites working.blocks or the selected block and
 * then calls Rebuild. Rebuild redraws the panel, the total and every bar, and refills
 * blockX/blockW, which drag hit-testing and the drop marker read. Rebuild also cancels any drag in
 * progress. UiSave passes the result to the screen.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace GarvoRia
{
    /// <summary>Edytor treningu: lewy panel = etykietowane pola (żadnego suwaka), prawy
    /// panel = skalowana linia czasu. Bloki z palety wpinają się w oś czasu; kafel z osi
    /// można przeciągnąć w inne miejsce albo poza oś (usunięcie).</summary>
    public class WorkoutEditor : MonoBehaviour
    {
        /// <summary>
        /// Receives the finished workout in UiSave and is asked to show the list in UiCancel.
        /// </summary>
        public WorkoutsScreen screen;

        [Header("Nazwa + suma")]
        public TMP_InputField nameInput;
        /// <summary>
        /// Shows the total time, and in running mode the distance. It also shows the red limit and
        /// empty-workout messages until the next Rebuild overwrites them.
        /// </summary>
        public TMP_Text totalText;

        [Header("Linia czasu")]
        public RectTransform timelineContent;            // przesuwana treść (kafle)
        /// <summary>
        /// Its width drives the timeline scale, and a pointer inside it decides whether a drop
        /// inserts, moves or deletes.
        /// </summary>
        public RectTransform timelineHit;                // niezmienny obszar - pomiar i upuszczanie
        /// <summary>
        /// Cloned for every timeline bar and for the bar-shaped drag ghost. Its Image is recoloured
        /// and its Button, if any, is rewired or removed.
        /// </summary>
        public GameObject barTemplate;
        public GameObject emptyHint;

        [Header("Panel edycji bloku")]
        public GameObject editPanel;
        public TMP_Text blockLabel;
        public GameObject repsRow;
        public TMP_InputField repsInput;
        /// <summary>
        /// Three slots, one per segment. A block with more than three segments shows and edits only
        /// its first three.
        /// </summary>
        public GameObject[] segRows = new GameObject[3];
        public TMP_InputField[] segDur = new TMP_InputField[3];
        public TMP_InputField[] segW = new TMP_InputField[3];
        public GameObject w2Row;
        public TMP_InputField w2Input;

        /// <summary>
        /// Upper bound of the timeline scale in pixels per second: a 300 s segment is at most 165
        /// px wide.
        /// </summary>
        private const float PxPerSecMax = 0.55f;
        /// <summary>
        /// Bar heights run from BarMinH up to BarMaxH + 26, according to power or running speed.
        /// </summary>
        private const float BarMaxH = 236f;
        private const float BarMinH = 26f;

        /// <summary>
        /// The workout being edited. It is null until Open, and most entry points do nothing while
        /// it is null.
        /// </summary>
        private WorkoutDef working;
        /// <summary>
        /// True in running mode: the w values are then paces in seconds per km instead of watts,
        /// and labels and input types change.
        /// </summary>
        private bool bieg;
        /// <summary>
        /// Set while the code itself fills input fields, so that end-edit handlers do not apply or
        /// overwrite values during that time.
        /// </summary>
        private bool wiring;

        /// <summary>
        /// Named forms of the dragKind values -1 (no drag) and -2 (bar dragged from the timeline).
        /// </summary>
        private const int DragNone = -1;
        private const int DragBar = -2;

        /// <summary>
        /// Index into working.blocks, or -1 when nothing is selected.
        /// </summary>
        private int selBlock = -1;
        /// <summary>
        /// One entry per drawn bar. A block can own several bars (one per segment repetition, eight
        /// per ramp).
        /// </summary>
        private readonly List<BarRef> bars = new List<BarRef>();
        /// <summary>
        /// Rebuilt by Rebuild with one entry per block and read by InsertIndexAt and ShowMarker.
        /// </summary>
        private float[] blockX = new float[0];          // x początku bloku na osi
        private float[] blockW = new float[0];          // szerokość bloku na osi
        /// <summary>
        /// 0…4 means a palette kind is being dragged, so a drop inserts a new block of that kind.
        /// </summary>
        private int dragKind = -1;                       // -1 brak · -2 kafel z osi · 0…4 bloki
        private int dragFrom = -1;                       // indeks kafla ciągniętego z osi
        /// <summary>
        /// The timelineHit width at the last Rebuild; -1 until one has run with a timelineHit.
        /// </summary>
        private float builtWidth = -1f;                  // szerokość, dla której kafle są rozłożone

        /// <summary>
        /// The floating copy that follows the pointer during a drag. It is destroyed by KillGhost
        /// or CancelDrag.
        /// </summary>
        private RectTransform ghost;
        private CanvasGroup ghostCg;
        private Image ghostImg;
        /// <summary>
        /// Ghost colour at rest, restored when a bar ghost comes back over the timeline after
        /// turning red.
        /// </summary>
        private Color ghostBase;
        /// <summary>
        /// Vertical insertion line, created on first use and afterwards only shown or hidden.
        /// </summary>
        private RectTransform marker;

        /// <summary>
        /// Original content type and character limit of the four target fields (three segment
        /// fields, then w2Input), captured once so cycling mode can restore them.
        /// </summary>
        private TMP_InputField.ContentType[] typyW;
        private int[] limityW;

        // kolory stref wysiłku 1…7
        public static readonly Color[] ZoneColors = new Color[]
        {
            new Color(0.55f, 0.58f, 0.62f, 1f),   // 1 recovery szary
            new Color(0.30f, 0.62f, 0.95f, 1f),   // 2 niebieski
            new Color(0.30f, 0.80f, 0.46f, 1f),   // 3 zielony
            new Color(0.95f, 0.83f, 0.25f, 1f),   // 4 żółty
            new Color(0.98f, 0.60f, 0.22f, 1f),   // 5 pomarańcz
            new Color(0.95f, 0.30f, 0.28f, 1f),   // 6 czerwony
            new Color(0.72f, 0.40f, 0.95f, 1f),   // 7 fiolet
        };

        /// <summary>
        /// Lime colour from HudSkin with alpha 0.95, used for the drop marker and for the fallback
        /// palette ghost.
        /// </summary>
        private static readonly Color MarkerLime = new Color(HudSkin.Lime.r, HudSkin.Lime.g, HudSkin.Lime.b, 0.95f);
        /// <summary>
        /// Colour of a bar ghost held outside the timeline, meaning that releasing it deletes the
        /// block.
        /// </summary>
        private static readonly Color DeleteTint = new Color(0.95f, 0.30f, 0.28f, 0.95f);

        /// <summary>
        /// Links a drawn bar to its block and its two colours, so SelectBlock can recolour bars
        /// without a full Rebuild.
        /// </summary>
        private class BarRef
        {
            public GameObject go;
            public Image img;
            public int block;
            public Color baseCol;
            public Color selCol;
        }

        /// <summary>
        /// Zero when there is no workout or no block array, so callers can use it as an insertion
        /// index at the end.
        /// </summary>
        public int WorkingBlockCount
        {
            get { return working == null || working.blocks == null ? 0 : working.blocks.Length; }
        }

        /// <summary>
        /// Wires the fields once. The name is stored on end of edit; every other field runs
        /// ApplyInputs against the currently selected block.
        /// </summary>
        private void Awake()
        {
            if (nameInput != null)
                nameInput.onEndEdit.AddListener(_ => { if (!wiring && working != null) working.name = nameInput.text.Trim(); });
            if (repsInput != null)
                repsInput.onEndEdit.AddListener(_ => ApplyInputs());
            if (w2Input != null)
                w2Input.onEndEdit.AddListener(_ => ApplyInputs());
            for (int i = 0; i < 3; i++)
            {
                if (segDur[i] != null) segDur[i].onEndEdit.AddListener(_ => ApplyInputs());
                if (segW[i] != null) segW[i].onEndEdit.AddListener(_ => ApplyInputs());
            }
        }

        /// <summary>
        /// With a null def, a new unnamed workout is created whose mode follows
        /// DyscyplinaGry.Bieganie. Otherwise the mode comes from the workout itself. The first
        /// block is selected when there is one.
        /// </summary>
        public void Open(WorkoutDef def)
        {
            bieg = def != null ? WorkoutBieg.Jest(def) : DyscyplinaGry.Bieganie;
            working = def != null ? WorkoutMath.Clone(def) : new WorkoutDef
            {
                id = "", name = "", blocks = new WorkoutBlock[0], sport = bieg ? "run" : "",
            };
            UstawJednostki();
            // wiring stays true only while the name is written in, so the name handler ignores
            // that write.
            wiring = true;
            if (nameInput != null) nameInput.text = working.name;
            wiring = false;
            selBlock = working.blocks != null && working.blocks.Length > 0 ? 0 : -1;
            Rebuild();
        }

        /// <summary>Ponowne ułożenie edytora (jednostki pól i oś), gdy jest otwarty i aktywny.</summary>
        public void Relayout()
        {
            // Does nothing before Open or while the editor is inactive.
            if (working != null && isActiveAndEnabled)
            {
                UstawJednostki();
                Rebuild();
            }
        }

        /// <summary>Gdy zmieni się szerokość pola osi (np. inne proporcje ekranu),
        /// kafle są rozkładane na nowo.</summary>
        private void LateUpdate()
        {
            // Skips while a drag runs, because Rebuild calls CancelDrag and would destroy the
            // ghost under the finger.
            if (working == null || timelineHit == null || dragKind != -1) return;
            // The 1 px tolerance stops small layout jitter from rebuilding every frame.
            if (Mathf.Abs(timelineHit.rect.width - builtWidth) > 1f) Rebuild();
        }

        // ---------- Rower / bieg: panel pól i treści ----------

        /// <summary>Oryginalne (rowerowe) napisy etykiet pól - źródło podmiany na wersję biegową.</summary>
        private readonly Dictionary<TMP_Text, string> rowerNapis = new Dictionary<TMP_Text, string>();

        /// <summary>
        /// Switches field labels, palette tile texts and the target fields between cycling and
        /// running. It is called on Open and Relayout, before Rebuild.
        /// </summary>
        private void UstawJednostki()
        {
            for (int s = 0; s < 3; s++)
            {
                if (segRows[s] != null) NapisPola(segRows[s].transform);
            }
            if (w2Row != null) NapisPola(w2Row.transform);
            // Indexed by palette kind 0…4; the tiles are looked up as children named Tile0…Tile4.
            string[] tileL = { "STAŁE TEMPO", "PRZYSPIESZANIE", "ZWALNIANIE", "INTERWAŁY ×2", "INTERWAŁY ×3" };
            for (int k = 0; k < tileL.Length; k++)
            {
                var tile = transform.Find("Tile" + k);
                if (tile != null) BiegKafle.Napis(tile, "T", tileL[k], bieg);
            }
            // pola mocy: na biegu przyjmują tempo (m:ss), na rowerze wracają
            // do pierwotnego typu i limitu znaków
            var wolne = new List<TMP_InputField>(segW);
            wolne.Add(w2Input);
            // Captured before anything below changes the fields, so the stored values are the ones
            // the scene started with even when the first call is in running mode.
            if (typyW == null)
            {
                typyW = new TMP_InputField.ContentType[wolne.Count];
                limityW = new int[wolne.Count];
                for (int i = 0; i < wolne.Count; i++)
                {
                    if (wolne[i] != null) { typyW[i] = wolne[i].contentType; limityW[i] = wolne[i].characterLimit; }
                }
            }
            for (int i = 0; i < wolne.Count; i++)
            {
                var pole = wolne[i];
                if (pole == null) continue;
                if (bieg)
                {
                    // Running fields become free text, because a pace like 5:45 has a colon that
                    // numeric validation would reject.
                    if (pole.contentType != TMP_InputField.ContentType.Custom)
                    {
                        pole.contentType = TMP_InputField.ContentType.Custom;
                        pole.lineType = TMP_InputField.LineType.SingleLine;
                        pole.inputType = TMP_InputField.InputType.Standard;
                        pole.keyboardType = TouchScreenKeyboardType.NumbersAndPunctuation;
                        pole.characterValidation = TMP_InputField.CharacterValidation.None;
                    }
                }
                else if (pole.contentType != typyW[i]) pole.contentType = typyW[i];
                // bieg: tempo m:ss mieści się w 5 znakach
                int limit = bieg ? 5 : limityW[i];
                if (pole.characterLimit != limit) pole.characterLimit = limit;
            }
        }

        /// <summary>
        /// Keeps the cycling label text per TMP_Text and derives the running label from it, so
        /// switching back and forth restores the exact original.
        /// </summary>
        private void NapisPola(Transform pole)
        {
            var etykieta = pole.Find("L");
            var tmp = etykieta != null ? etykieta.GetComponent<TMP_Text>() : null;
            if (tmp == null) return;
            // A label is stored only while it has no "TEMPO" in it, so a label already converted
            // to running text never replaces its stored cycling text.
            if (tmp.text.IndexOf("TEMPO", System.StringComparison.Ordinal) < 0) rowerNapis[tmp] = tmp.text;
            // A label never seen in cycling form is left as it is.
            if (!rowerNapis.TryGetValue(tmp, out string bazowy)) return;
            // Longer phrases are replaced before the shorter phrases they contain; otherwise the
            // rest of "CZAS (MM:SS) · WATY" or "… RAMPY" would remain.
            string wynik = bieg
                ? bazowy.Replace("CZAS (MM:SS) · WATY", "CZAS · TEMPO /KM")
                    .Replace("CZAS · WATY", "CZAS · TEMPO /KM")
                    .Replace("WATY NA KOŃCU RAMPY", "TEMPO NA KOŃCU")
                    .Replace("WATY NA KOŃCU", "TEMPO NA KOŃCU")
                : bazowy;
            if (tmp.text != wynik) tmp.text = wynik;
        }

        /// <summary>Nowy blok z palety: wzorzec biegowy albo rowerowy.</summary>
        private WorkoutBlock Nowy(int kind)
        {
            // Templates follow the current mode: paces when running, watts when cycling.
            return NowyWzor(kind, bieg);
        }

        /// <summary>
        /// These internal accessors give other code in the assembly read access to the workout, the
        /// selection and the mode, and a way to trigger a Rebuild.
        /// </summary>
        internal WorkoutDef NowyTrening { get { return working; } }

        internal int NowyBlok { get { return selBlock; } }

        internal bool NowyBieg { get { return bieg; } }

        internal void NowyPrzebuduj() { Rebuild(); }

        /// <summary>Przesuwa zaznaczony blok o jedno miejsce w lewo (kier &lt; 0) albo w prawo (kier &gt; 0).</summary>
        internal void NowyRusz(int kier)
        {
            if (working == null || working.blocks == null || selBlock < 0) return;
            if (kier < 0 && selBlock > 0) { MoveTo(selBlock, selBlock - 1); return; }
            if (kier > 0 && selBlock < working.blocks.Length - 1) MoveTo(selBlock, selBlock + 2);
        }

        /// <summary>
        /// Running templates keep pace in w as seconds per km. Kind 1 goes from 390 (6:30) to 330
        /// (5:30), which speeds up; kind 2 slows down. Type 0 is steady, type 1 a ramp from w to
        /// w2, type 2 repeated segments. Unknown kinds give a steady block.
        /// </summary>
        internal static WorkoutBlock NowyWzor(int kind, bool bieg)
        {
            if (!bieg) return NewBlock(kind);
            switch (kind)
            {
                case 1: return new WorkoutBlock { type = 1, segs = new[] { new WorkoutSeg { dur = 600, w = 390, w2 = 330 } } };
                case 2: return new WorkoutBlock { type = 1, segs = new[] { new WorkoutSeg { dur = 600, w = 330, w2 = 390 } } };
                case 3: return new WorkoutBlock { type = 2, reps = 6, segs = new[] { new WorkoutSeg { dur = 60, w = 270 }, new WorkoutSeg { dur = 60, w = 420 } } };
                case 4: return new WorkoutBlock { type = 2, reps = 4, segs = new[] { new WorkoutSeg { dur = 120, w = 300 }, new WorkoutSeg { dur = 60, w = 360 }, new WorkoutSeg { dur = 60, w = 420 } } };
                default: return new WorkoutBlock { type = 0, segs = new[] { new WorkoutSeg { dur = 600, w = 360 } } };   // stałe 10' @6:00
            }
        }

        /// <summary>Tempo biegu z pola tekstowego w sekundach na km: m:ss to tempo /km,
        /// liczba do 30 to minuty na km ("6,5" = 6:30), powyżej 30 - sekundy na km.</summary>
        private static int ParsePace(string s, int fallback)
        {
            s = (s ?? "").Trim().Replace(" ", "").Replace("/km", "").Replace("/KM", "");
            if (s.Length == 0) return fallback;
            int sek;
            var cz = s.Split(':');
            if (cz.Length == 2 && int.TryParse(cz[0], out int m) && int.TryParse(cz[1], out int sk))
                sek = m * 60 + sk;
            else if (float.TryParse(s.Replace(',', '.'),
                     System.Globalization.NumberStyles.Float,
                     System.Globalization.CultureInfo.InvariantCulture, out float liczba))
                // powyżej 30 to sekundy zapisane wprost; do 30 to minuty
                sek = liczba > 30f ? Mathf.RoundToInt(liczba) : Mathf.RoundToInt(liczba * 60f);
            else return fallback;
            // Only parsed values are clamped to 150…1200 s/km.
            return Mathf.Clamp(sek, 150, 1200);   // 2:30…20:00/km
        }

        /// <summary>
        /// Cycling templates in watts with durations in seconds, chosen by palette kind 0…4. Any
        /// other kind gives a steady 300 s at 180 W.
        /// </summary>
        public static WorkoutBlock NewBlock(int kind)
        {
            switch (kind)
            {
                case 1: return new WorkoutBlock { type = 1, segs = new[] { new WorkoutSeg { dur = 300, w = 120, w2 = 250 } } }; // rampa +
                case 2: return new WorkoutBlock { type = 1, segs = new[] { new WorkoutSeg { dur = 300, w = 250, w2 = 120 } } }; // rampa −
                case 3: return new WorkoutBlock { type = 2, reps = 6, segs = new[] { new WorkoutSeg { dur = 30, w = 320 }, new WorkoutSeg { dur = 30, w = 120 } } }; // VO2
                case 4: return new WorkoutBlock { type = 2, reps = 4, segs = new[] { new WorkoutSeg { dur = 60, w = 300 }, new WorkoutSeg { dur = 60, w = 200 }, new WorkoutSeg { dur = 60, w = 120 } } }; // piramida
                default: return new WorkoutBlock { type = 0, segs = new[] { new WorkoutSeg { dur = 300, w = 180 } } };      // stałe
            }
        }

        // ---------- Operacje na bloczkach ----------

        /// <summary>Górny limit liczby bloków w treningu.</summary>
        private const int MaxBlocks = 64;

        /// <summary>
        /// At the limit, nothing is inserted and only the red message is shown. The index is
        /// clamped, so any value past the end appends. The new block becomes selected.
        /// </summary>
        private void InsertAt(WorkoutBlock b, int idx)
        {
            if (working == null || b == null) return;
            var l = new List<WorkoutBlock>(working.blocks ?? new WorkoutBlock[0]);
            if (l.Count >= MaxBlocks)
            {
                if (totalText != null) totalText.text = "<color=#FF7359>LIMIT " + MaxBlocks + " BLOKÓW</color>";
                return;
            }
            idx = Mathf.Clamp(idx, 0, l.Count);
            l.Insert(idx, b);
            working.blocks = l.ToArray();
            selBlock = idx;
            Rebuild();
        }

        /// <summary>
        /// to is a slot index in the order before removal. Moving 0 to 3 among four blocks removes
        /// first, turns to into 2 and places the block just before the one that was at 3.
        /// </summary>
        private void MoveTo(int from, int to)
        {
            if (working == null || working.blocks == null) return;
            var l = new List<WorkoutBlock>(working.blocks);
            if (from < 0 || from >= l.Count) return;
            var item = l[from];
            l.RemoveAt(from);
            // Without this step, a block dragged rightward would land one slot too far.
            if (to > from) to--;                       // po wyjęciu elementu pozycje jadą w lewo
            to = Mathf.Clamp(to, 0, l.Count);
            l.Insert(to, item);
            working.blocks = l.ToArray();
            selBlock = to;
            Rebuild();
        }

        /// <summary>
        /// After removal, the selection stays at the same index or moves to the new last block. If
        /// the list becomes empty, Min gives -1.
        /// </summary>
        private void DeleteAt(int idx)
        {
            if (working == null || working.blocks == null || idx < 0 || idx >= working.blocks.Length) return;
            var l = new List<WorkoutBlock>(working.blocks);
            l.RemoveAt(idx);
            working.blocks = l.ToArray();
            // The selected index is clamped to the last remaining block.
            selBlock = Mathf.Min(idx, l.Count - 1);
            Rebuild();
        }

        /// <summary>Klik w kafel palety (bez ciągnięcia) - wstawia blok na koniec osi.</summary>
        public void PaletteClick(int kind) { InsertAt(Nowy(kind), WorkingBlockCount); }

        public void UiDeleteBlock() { DeleteAt(selBlock); }

        /// <summary>
        /// Repeating the current selection does nothing. Only bar colours and the panel change; the
        /// timeline is not rebuilt.
        /// </summary>
        public void SelectBlock(int idx)
        {
            if (working == null || working.blocks == null || idx < 0 || idx >= working.blocks.Length) return;
            if (idx == selBlock) return;
            selBlock = idx;
            foreach (var b in bars)
                if (b.img != null) b.img.color = b.block == selBlock ? b.selCol : b.baseCol;
            RefreshPanel();
        }

        /// <summary>Ciągnięcie z palety - zrzucone na oś wstawia blok, poza osią przepada.
        /// graph to grafika kafla palety; duch jest jej kopią.</summary>
        public void BeginPaletteDrag(int kind, RectTransform graph, PointerEventData e)
        {
            if (working == null) return;
            if (WorkingBlockCount >= MaxBlocks)
            {
                if (totalText != null) totalText.text = "<color=#FF7359>LIMIT " + MaxBlocks + " BLOKÓW</color>";
                return;
            }
            dragKind = Mathf.Clamp(kind, 0, 4);
            dragFrom = -1;
            MakeGhostFromGraph(graph);
            DragMove(e);
        }

        /// <summary>Ciągnięcie kafla prosto z osi - za palcem idzie pasek w kolorze strefy bloku.</summary>
        public void BeginBarDrag(int idx, PointerEventData e)
        {
            if (working == null || working.blocks == null || idx < 0 || idx >= working.blocks.Length) return;
            SelectBlock(idx);
            dragKind = -2;
            dragFrom = idx;
            // FTP comes from PlayerPrefs with a default of 200 W, the same as in Rebuild.
            float ftp = PlayerPrefs.GetFloat("bramevel.ftp", 200f);
            var bl = working.blocks[idx];
            int w = bl != null && bl.segs != null && bl.segs.Length > 0 ? bl.segs[0].w : 150;
            var col = ZoneColors[Strefa(w, ftp) - 1];
            float w0 = idx < blockW.Length ? blockW[idx] : 120f;
            MakeGhostBar(col, w0);
            DragMove(e);
        }

        /// <summary>
        /// The ghost is placed in the editor's own local space. The marker appears only while the
        /// pointer is over timelineHit.
        /// </summary>
        public void DragMove(PointerEventData e)
        {
            if (dragKind == -1) return;
            var cam = e.pressEventCamera;
            var root = (RectTransform)transform;
            if (ghost != null && RectTransformUtility.ScreenPointToLocalPointInRectangle(root, e.position, cam, out Vector2 p))
                ghost.localPosition = p;
            bool nad = timelineHit != null && RectTransformUtility.RectangleContainsScreenPoint(timelineHit, e.position, cam);
            ShowMarker(nad ? InsertIndexAt(e.position, cam) : -1);
            // A palette ghost fades to 0.35 outside the timeline, since dropping there discards
            // it. A bar ghost stays opaque and turns red instead.
            if (ghostCg != null) ghostCg.alpha = nad ? 0.9f : (dragKind == -2 ? 0.9f : 0.35f);
            // kosz: kafel z osi poza osią - duch robi się czerwony
            if (ghostImg != null) ghostImg.color = (dragKind == -2 && !nad) ? DeleteTint : ghostBase;
        }

        /// <summary>
        /// Kind, source and insertion index are read before CancelDrag, because that call resets
        /// them.
        /// </summary>
        public void DragEnd(PointerEventData e)
        {
            if (dragKind == -1) return;
            int kind = dragKind, from = dragFrom;
            var cam = e.pressEventCamera;
            bool nad = timelineHit != null && RectTransformUtility.RectangleContainsScreenPoint(timelineHit, e.position, cam);
            int ins = nad ? InsertIndexAt(e.position, cam) : -1;
            CancelDrag();
            if (working == null) return;
            // A palette block dropped outside the timeline is simply not created.
            if (kind >= 0)
            {
                if (nad) InsertAt(Nowy(kind), ins);
            }
            else if (kind == -2)
            {
                // The insertion index comes in the same form that MoveTo expects.
                if (nad) MoveTo(from, ins);
                else DeleteAt(from);
            }
        }

        /// <summary>
        /// The marker is only hidden so that it can be reused.
        /// </summary>
        private void CancelDrag()
        {
            dragKind = -1;
            dragFrom = -1;
            if (ghost != null) { Destroy(ghost.gameObject); ghost = null; }
            ghostCg = null;
            ghostImg = null;
            if (marker != null) marker.gameObject.SetActive(false);
        }

        /// <summary>Miejsce wstawienia liczone środkami bloków na osi.</summary>
        private int InsertIndexAt(Vector2 screen, Camera cam)
        {
            int n = blockX.Length;
            // With no blocks, any drop inserts at 0.
            if (n == 0 || timelineContent == null) return 0;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(timelineContent, screen, cam, out Vector2 p);
            for (int i = 0; i < n; i++)
                if (p.x < blockX[i] + blockW[i] * 0.5f) return i;
            return n;
        }

        /// <summary>Duch ciągnięcia z palety to kopia grafiki kafla; bez niej - prosty pasek.</summary>
        private void MakeGhostFromGraph(RectTransform graph)
        {
            KillGhost();
            // Without a palette graphic, a lime bar 140 px wide is used instead.
            if (graph == null) { MakeGhostBar(MarkerLime, 140f); return; }
            var go = Instantiate(graph.gameObject, transform);
            go.name = "DragGhost";
            go.SetActive(true);
            ghost = (RectTransform)go.transform;
            ghost.SetAsLastSibling();
            ghost.anchorMin = ghost.anchorMax = new Vector2(0.5f, 0.5f);
            ghost.pivot = new Vector2(0.5f, 0.5f);
            ghostCg = go.AddComponent<CanvasGroup>();
            ghostCg.blocksRaycasts = false;
            ghostCg.interactable = false;
            ghostCg.alpha = 0.9f;
            ghostImg = null;
        }

        /// <summary>
        /// Its Button is removed so the ghost reacts to nothing. Width is clamped to 44…280 px and
        /// height is fixed at 116.
        /// </summary>
        private void MakeGhostBar(Color col, float wPx)
        {
            KillGhost();
            // Without a template there is no ghost, but the drag still works through the marker.
            if (barTemplate == null) return;
            var go = Instantiate(barTemplate, transform);
            go.name = "DragGhost";
            go.SetActive(true);
            var girth = go.GetComponent<Button>();
            if (girth != null) Destroy(girth);
            ghost = (RectTransform)go.transform;
            ghost.SetAsLastSibling();
            ghost.anchorMin = ghost.anchorMax = new Vector2(0.5f, 0.5f);
            ghost.pivot = new Vector2(0.5f, 0.5f);
            ghost.sizeDelta = new Vector2(Mathf.Clamp(wPx, 44f, 280f), 116f);
            ghostBase = new Color(col.r, col.g, col.b, 0.92f);
            ghostImg = go.GetComponent<Image>();
            if (ghostImg != null) ghostImg.color = ghostBase;
            ghostCg = go.AddComponent<CanvasGroup>();
            ghostCg.blocksRaycasts = false;
            ghostCg.interactable = false;
            ghostCg.alpha = 0.9f;
        }

        private void KillGhost()
        {
            if (ghost != null) { Destroy(ghost.gameObject); ghost = null; }
            ghostCg = null;
            ghostImg = null;
        }

        /// <summary>
        /// A negative index hides the marker. Otherwise the marker is a 5 px line stretched over
        /// the full content height, and it is created on first need.
        /// </summary>
        private void ShowMarker(int ins)
        {
            if (ins < 0 || timelineContent == null)
            {
                if (marker != null) marker.gameObject.SetActive(false);
                return;
            }
            int n = blockX.Length;
            if (marker == null)
            {
                var g = new GameObject("DropMarker", typeof(RectTransform), typeof(Image));
                g.transform.SetParent(timelineContent, false);
                marker = (RectTransform)g.transform;
                marker.anchorMin = new Vector2(0f, 0f);
                marker.anchorMax = new Vector2(0f, 1f);
                marker.pivot = new Vector2(0.5f, 0f);
                marker.sizeDelta = new Vector2(5f, 0f);
                var img = g.GetComponent<Image>();
                img.color = MarkerLime;
                img.raycastTarget = false;
            }
            // Position: 16 px when the timeline is empty, the start of the block when inserting
            // before it, and the end of the last block when inserting after everything.
            float x = n == 0 ? 16f : (ins < n ? blockX[ins] : blockX[n - 1] + blockW[n - 1]);
            // Moved last among the children so it draws above the bars.
            marker.SetAsLastSibling();
            marker.gameObject.SetActive(true);
            marker.anchoredPosition = new Vector2(x, 0f);
        }

        // ---------- Panel edycji bloku ----------

        // zaznaczony blok albo null
        private WorkoutBlock Sel
        {
            get { return working == null || working.blocks == null || selBlock < 0 || selBlock >= working.blocks.Length ? null : working.blocks[selBlock]; }
        }

        /// <summary>
        /// Fills the panel from the selected block under wiring. Repetitions show only for
        /// intervals, w2 only for ramps, and one row for each of the first three segments.
        /// </summary>
        private void RefreshPanel()
        {
            var b = Sel;
            if (editPanel != null) editPanel.SetActive(b != null);
            if (b == null) return;
            wiring = true;
            // In running mode a lower end pace means faster, so a ramp whose end value is below
            // its start is labelled as speeding up.
            string typ = b.type == 1 ? (bieg ? (RampaW2(b) < b.segs[0].w ? "PRZYSPIESZANIE" : "ZWALNIANIE") : "RAMPA")
                       : b.type == 2 ? "INTERWAŁ" : (bieg ? "STAŁE TEMPO" : "STAŁY");
            if (blockLabel != null) blockLabel.text = $"BLOK {selBlock + 1}/{working.blocks.Length} · {typ}";
            bool rep = b.type == 2;
            bool rampa = b.type == 1;
            if (repsRow != null) repsRow.SetActive(rep);
            if (repsInput != null) repsInput.text = b.reps.ToString();

            int nSeg = b.segs != null ? b.segs.Length : 0;
            for (int i = 0; i < 3; i++)
            {
                bool on = i < nSeg;
                if (segRows[i] != null) segRows[i].SetActive(on);
                if (on)
                {
                    // Durations show as clock text, which ParseClock reads back.
                    if (segDur[i] != null) segDur[i].text = WorkoutMath.FmtClock(b.segs[i].dur);
                    if (segW[i] != null) segW[i].text = bieg ? WorkoutMath.FmtPace(b.segs[i].w) : b.segs[i].w.ToString();
                }
            }
            if (w2Row != null) w2Row.SetActive(rampa);
            if (w2Input != null && rampa && nSeg > 0)
                w2Input.text = bieg ? WorkoutMath.FmtPace(RampaW2(b)) : RampaW2(b).ToString();
            wiring = false;
        }

        /// <summary>Przenosi wartości pól do zaznaczonego bloku i przebudowuje oś.</summary>
        private void ApplyInputs()
        {
            if (wiring) return;
            var b = Sel;
            if (b == null || b.segs == null) return;
            if (b.type == 2 && repsInput != null) b.reps = Mathf.Clamp(ParseInt(repsInput.text, b.reps), 1, 50);
            for (int i = 0; i < b.segs.Length && i < 3; i++)
            {
                if (segDur[i] != null) b.segs[i].dur = Mathf.Clamp(ParseClock(segDur[i].text, b.segs[i].dur), 5, 7200);
                if (segW[i] != null)
                {
                    int prev = b.segs[i].w;
                    b.segs[i].w = bieg ? ParsePace(segW[i].text, b.segs[i].w) : Mathf.Clamp(ParseInt(segW[i].text, b.segs[i].w), 0, 2000);
                    // Clears the segment's stored range whenever its target changes.
                    if (b.segs[i].w != prev) WorkoutMath.ClearRange(b.segs[i]);  // inny target - nieaktualny zakres
                }
            }
            // For a ramp, an empty or unreadable end field falls back to RampaW2, which is the
            // start value for a flat ramp.
            if (b.type == 1 && w2Input != null && b.segs.Length > 0)
                b.segs[0].w2 = bieg ? ParsePace(w2Input.text, RampaW2(b)) : Mathf.Clamp(ParseInt(w2Input.text, RampaW2(b)), 0, 2000);
            Rebuild();
        }

        /// <summary>Strefa 1…7: na rowerze z mocy i FTP, na biegu z tempa
        /// (wartości do 30 dają strefę 1).</summary>
        private int Strefa(float w, float ftp)
        {
            if (!bieg) return WorkoutMath.ZoneOf(w, ftp);
            return w > 30f ? WorkoutMath.ZoneOfPace(w) : 1;
        }

        // ujemne w2 = brak wartości końcowej, rampa płaska
        private static int RampaW2(WorkoutBlock b) { return b.segs[0].w2 < 0 ? b.segs[0].w : b.segs[0].w2; }

        /// <summary>
        /// Null and surrounding spaces are tolerated; anything else that does not parse returns the
        /// fallback.
        /// </summary>
        private static int ParseInt(string s, int fallback)
        {
            s = (s ?? "").Trim();
            return int.TryParse(s, out int v) ? v : fallback;
        }

        /// <summary>Czas w sekundach z pola: sama liczba to minuty, poza tym m:ss
        /// (dłuższe też h:mm:ss), np. 5 · 1:30 · 1:00:00.</summary>
        private static int ParseClock(string s, int fallback)
        {
            s = (s ?? "").Trim().Replace(" ", "");
            if (s.Length == 0) return fallback;
            var cz = s.Split(':');
            if (cz.Length == 1)
                return int.TryParse(cz[0], out int tylko) ? tylko * 60 : fallback;
            int wynik = 0;
            foreach (var c in cz)
            {
                if (!int.TryParse(c, out int v)) return fallback;
                wynik = wynik * 60 + v;
            }
            return wynik;
        }

        /// <summary>Przebudowuje panel edycji, sumę i kafle linii czasu.</summary>
        private void Rebuild()
        {
            CancelDrag();
            RefreshPanel();
            if (totalText != null && working != null)
                totalText.text = "RAZEM: " + WorkoutMath.FmtClock(WorkoutMath.TotalSec(working)) + (bieg ? " · " + WorkoutBieg.FmtKm(WorkoutBieg.DystansKm(working)) : "");
            if (timelineContent == null || barTemplate == null) return;
            foreach (var b in bars) if (b.go != null) Destroy(b.go);
            bars.Clear();
            int nBlocks = WorkingBlockCount;
            blockX = new float[nBlocks];
            blockW = new float[nBlocks];
            if (emptyHint != null) emptyHint.SetActive(nBlocks == 0);
            if (working == null) return;
            float ftp = PlayerPrefs.GetFloat("bramevel.ftp", 200f);
            // pełna wysokość słupka: 20 km/h na biegu, na rowerze 2×FTP (co najmniej 400 W)
            float dwMax = bieg ? 20f : Mathf.Max(400f, ftp * 2f);
            // Stored so LateUpdate can notice when the width changes later.
            builtWidth = timelineHit != null ? timelineHit.rect.width : -1f;
            float uZnak = 16f;
            // Leaves a 48 px margin and never drops below 300 px; without timelineHit a width of
            // 1680 is assumed.
            float usable = timelineHit != null ? Mathf.Max(300f, timelineHit.rect.width - uZnak * 3) : 1680f;

            // Returns timed segments (t0, t1, start wA, end wB, blockIdx) in timeline order.
            var tl = WorkoutMath.Flatten(working);
            // rampa (różne wartości na początku i końcu) wchodzi na oś ośmioma słupkami
            const int bieSlupki = 8;
            // This first pass lists exactly the slices the drawing pass creates below, with the
            // same durations and minimum widths, so FitPps predicts the width that is actually
            // drawn.
            var durs = new List<float>(); var mins = new List<float>();
            foreach (var s in tl)
                for (int k = s.wA != s.wB ? bieSlupki : 1, o = 0; o < k; o++)
                {
                    durs.Add((s.t1 - s.t0) / k);
                    mins.Add(k > 1 ? 6f : 10f);
                }
            float minK;
            // minK comes back with the scale and shrinks minimum widths when they would fill more
            // than half the timeline.
            float pps = FitPps(durs, mins, usable, PxPerSecMax, out minK);
            float x = 0f;
            int prevBlock = -1;
            foreach (var s in tl)
            {
                // A block's x is taken at its first slice, since Flatten lists a block's segments
                // together.
                if (s.blockIdx != prevBlock)
                {
                    prevBlock = s.blockIdx;
                    if (prevBlock >= 0 && prevBlock < nBlocks) blockX[prevBlock] = x;
                }
                // słupki pośrednie rampy z wartościami rozłożonymi liniowo
                int bieruns = s.wA != s.wB ? bieSlupki : 1;
                float bierunDur = (s.t1 - s.t0) / bieruns;
                for (int br = 0; br < bieruns; br++)
                {
                    // Value at the middle of a slice: a ramp from 120 to 250 in eight slices gives
                    // 128.125 for the first slice.
                    float wMid = s.wA + (s.wB - s.wA) * ((br + 0.5f) / bieruns);
                    float min = bieruns > 1 ? 6f : 10f;
                    // Each slice is at least its scaled minimum width, so very short segments stay
                    // tappable.
                    float w = Mathf.Max(min * minK, bierunDur * pps);
                    float dw = bieg ? WorkoutMath.KmhFromPace(wMid) : wMid;
                    // Example: cycling with FTP 200 gives dwMax 400, so 200 W gives 26 + 236 × 0.5
                    // = 144 px, and anything above dwMax is capped at 262 px.
                    float sw = Mathf.Clamp(BarMinH + BarMaxH * (dw / dwMax), BarMinH, BarMaxH + 26f);

                    var go = Instantiate(barTemplate, timelineContent);
                    go.SetActive(true);
                    var r = (RectTransform)go.transform;
                    r.anchorMin = r.anchorMax = r.pivot = new Vector2(0f, 0f);
                    r.anchoredPosition = new Vector2(x, 0f);
                    // Two pixels are taken off each bar to leave a visible gap; the advance below
                    // still uses the full w.
                    r.sizeDelta = new Vector2(Mathf.Max(2f, w - 2f), sw);

                    int st = Strefa(wMid, ftp);
                    var baseCol = ZoneColors[st - 1];
                    // Unselected bars use the zone colour at 80 % opacity; selected bars are
                    // lightened 22 % toward white.
                    var c = new Color(baseCol.r, baseCol.g, baseCol.b, 0.8f);   // kolor strefy: 80 % krycia
                    var selCol = Color.Lerp(baseCol, Color.white, 0.22f);
                    var img = go.GetComponent<Image>();
                    if (img != null) img.color = s.blockIdx == selBlock ? selCol : c;

                    // Copied into a local so that each click handler keeps its own block index.
                    int idx = s.blockIdx;
                    var btn = go.GetComponent<Button>();
                    if (btn != null)
                    {
                        // Clears listeners the bar may carry from the template before adding its
                        // own.
                        btn.onClick.RemoveAllListeners();
                        btn.onClick.AddListener(() => SelectBlock(idx));
                    }
                    // Each bar gets its own drag component that reports its block index back to
                    // this editor.
                    var drag = go.AddComponent<WorkoutBarDrag>();
                    drag.editor = this;
                    drag.blockIdx = idx;

                    bars.Add(new BarRef { go = go, img = img, block = idx, baseCol = c, selCol = selCol });
                    x += w;
                    // Updated after every slice, so after a block's last slice it holds the
                    // block's total width.
                    if (idx >= 0 && idx < nBlocks) blockW[idx] = x - blockX[idx];
                }
            }
            // Leaves 40 px after the last bar, with at least 200 px in total, so there is room to
            // drop at the end.
            timelineContent.sizeDelta = new Vector2(Mathf.Max(200f, x + 40f), timelineContent.sizeDelta.y);
            // A block that drew no slices gets the end position of the previous block, which keeps
            // blockX in order for InsertIndexAt and ShowMarker.
            float prev = 0f;
            for (int i = 0; i < nBlocks; i++)
            {
                if (blockW[i] <= 0f) blockX[i] = prev;
                prev = blockX[i] + blockW[i];
            }
        }

        /// <summary>Skala osi: szuka największej skali, przy której suma szerokości kafli
        /// mieści się w polu. Minimalne szerokości kafli są skalowane wspólnie (minK),
        /// gdy razem zajęłyby więcej niż połowę pola.</summary>
        public static float FitPps(IList<float> durs, IList<float> mins, float usable,
                                   float ppsMax, out float minK)
        {
            float sumaMin = 0f, sumaSek = 0f;
            for (int i = 0; i < durs.Count; i++) { sumaMin += mins[i]; sumaSek += durs[i]; }
            minK = sumaMin > usable * 0.5f ? usable * 0.5f / sumaMin : 1f;
            // A workout with no duration gets the maximum scale.
            if (sumaSek <= 0f) return ppsMax;
            float k = minK;
            float SzerokoscPrzy(float pps)
            {
                float sz = 0f;
                for (int i = 0; i < durs.Count; i++)
                    sz += Mathf.Max(mins[i] * k, durs[i] * pps);
                return sz;
            }
            // When even the maximum scale fits, no search is needed.
            if (SzerokoscPrzy(ppsMax) <= usable) return ppsMax;
            float lo = 0f, hi = ppsMax;
            for (int it = 0; it < 32; it++)
            {
                float mid = (lo + hi) * 0.5f;
                if (SzerokoscPrzy(mid) <= usable) lo = mid;
                else hi = mid;
            }
            return lo;
        }

        // ---------- Przyciski ----------

        public void UiSave()
        {
            if (working == null) return;
            if (working.blocks == null || working.blocks.Length == 0)
            {
                if (totalText != null) totalText.text = "<color=#FF7359>DODAJ PRZYNAJMNIEJ JEDEN BLOK</color>";
                return;
            }
            working.name = nameInput != null ? nameInput.text.Trim() : working.name;
            if (string.IsNullOrEmpty(working.name)) working.name = bieg ? "Trening biegowy" : "Trening";
            if (string.IsNullOrEmpty(working.id)) working.id = (bieg ? "wb-" : "") + NewId(working.name);
            // Running workouts are always marked with the "run" sport before they are handed over.
            if (bieg) working.sport = "run";
            if (screen != null) screen.SaveFromEditor(working);
        }

        /// <summary>
        /// Leaves without saving; edits stay only in working.
        /// </summary>
        public void UiCancel() { if (screen != null) screen.ShowList(); }

        /// <summary>
        /// Keeps up to 24 lowercase ASCII letters and digits from the name ("t" if none), then a
        /// dash and six random characters from UnityEngine.Random. "Próg 2x20" gives "prg2x20-"
        /// plus six characters.
        /// </summary>
        private static string NewId(string name)
        {
            var sb = new System.Text.StringBuilder();
            string low = name.ToLowerInvariant();
            for (int i = 0; i < low.Length; i++)
            {
                char c = low[i];
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) { sb.Append(c); if (sb.Length >= 24) break; }
            }
            if (sb.Length == 0) sb.Append("t");
            sb.Append('-');
            const string abc = "abcdefghijklmnopqrstuvwxyz0123456789";
            for (int i = 0; i < 6; i++) sb.Append(abc[Random.Range(0, abc.Length)]);
            return sb.ToString();
        }
    }
}
