/*
 * Fills a ride summary panel from the bridge's telemetry messages, which it receives only while
 * the panel is enabled. Each message updates distance, average speed or pace, time-weighted
 * average power, elapsed or race time, ascent and progress. It also adds one split per completed
 * kilometre and copies the final values into the N* fields for other readers. During a full
 * multi-route ride, the totals of earlier routes are added to this route's time, distance and
 * ascent. In run mode, the speed box shows pace and the split power column shows pace per km. The
 * route subtitle is polled from RouteManager every frame.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    public class FreeRidePanelHud : MonoBehaviour
    {
        public BridgeClient bridge;
        public TMP_Text subtitle;
        public TMP_Text distText;
        public TMP_Text avgSpdText;
        public TMP_Text avgPwrText;
        public TMP_Text totalTimeText;
        public Image progressFill;
        public TMP_Text progressPct;

        public GameObject[] splitRows;
        public TMP_Text[] splitKm;
        public TMP_Text[] splitSpd;
        public TMP_Text[] splitPwr;
        private const string UnitCol = "#B9C0C6"; // jasny szary
        // Średnia moc treningu = średnia ważona czasem nad całym sygnałem power3s (W), liczona tutaj.
        private float sumPwrDt, sumDt;

        private RouteManager rm;
        /// <summary>
        /// Index of the last completed kilometre. A split is added each time the floored distance
        /// in km passes it.
        /// </summary>
        private int lastKmIdx;
        /// <summary>
        /// State of the kilometre in progress: the time it started, and the power·time sum and time
        /// used for its time-weighted power.
        /// </summary>
        private float kmStartT, kmPwSum, kmDt;
        /// <summary>
        /// A value of −1 means no sample yet, so the first message only sets the reference time and
        /// adds no power.
        /// </summary>
        private float lastT = -1f;
        /// <summary>
        /// Starts at −1 so that the first valid route index always writes the subtitle.
        /// </summary>
        private int lastRoute = -1;
        /// <summary>
        /// Splits with the newest at index 0. Each entry holds km, speed, and power or split time.
        /// The list is trimmed to the number of split rows.
        /// </summary>
        private readonly List<Vector3> splits = new List<Vector3>();

        // przewyższenie: wiersz dosadzony pod "ŚR. PRĘDKOŚĆ", gdy panel ma na niego miejsce.
        private TMP_Text ascText;
        /// <summary>
        /// Set on the first attempt, so the ascent row is cloned at most once even if the panel is
        /// enabled repeatedly.
        /// </summary>
        private bool ascTried;

        // Odczyt końcowych wartości treningu (czas, dystans, przewyższenie, postęp, średnia prędkość).
        internal float NCzas, NDystans, NWGore, NPostep, NSrPredkosc;
        // Czy NCzas to czas wyścigu od strzału.
        internal bool NCzasOdStrzalu;
        // Wersja tablicy odcinków (rośnie przy każdym odświeżeniu odcinków).
        internal int NOdcinkiWersja;
        // Odcinki per km: { km, prędkość, moc (w biegu: czas odcinka) }, od najnowszego.
        internal List<Vector3> NOdcinki { get { return splits; } }
        /// <summary>
        /// Returns an empty string when no subtitle text is assigned.
        /// </summary>
        internal string NTrasa { get { return subtitle != null ? subtitle.text : ""; } }
        // tryb biegu: średnie tempo zamiast prędkości + etykieta „ŚR. TEMPO"
        private bool bieg;
        /// <summary>
        /// The label is looked up once. Its authored text is kept so that leaving run mode restores
        /// it, with a fallback when the label is missing.
        /// </summary>
        private TMP_Text avgSpdLbl; private string avgSpdLblOrig; private bool lblTried;
        private TMP_Text totalLabel; // podpis czasu (obiekt o nazwie „TotalL")
        private bool totalLabelSzukany, totalLabelWyscig;

        /// <summary>
        /// Returns early when the mode is unchanged after the first call. A real switch redraws the
        /// splits, because the split column changes units.
        /// </summary>
        private void UstawTrybBiegu(bool on) {
            if (on == bieg && lblTried) return;
            bieg = on;
            if (!lblTried) { lblTried = true;
                var t = transform.Find("AvgSpdBg/AvgSpdL");
                avgSpdLbl = t != null ? t.GetComponent<TMP_Text>() : null;
                avgSpdLblOrig = avgSpdLbl != null ? avgSpdLbl.text : "ŚR. PRĘDKOŚĆ";
            }
            if (avgSpdLbl != null) avgSpdLbl.text = bieg ? "ŚR. TEMPO" : avgSpdLblOrig;
            RenderSplits();
        }

        private void OnEnable()
        {
            // Paired with the unsubscribe in OnDisable, so no handler is left attached while the
            // panel is disabled.
            if (bridge != null) bridge.OnTelemetry += OnTelemetry;
            rm = FindAnyObjectByType<RouteManager>();
            RefreshRouteName();
            EnsureAscentRow();
        }
        // Wiersz PRZEWYŻSZENIE: klon bloku ŚREDNIA PRĘDKOŚĆ (etykieta + wartość) przesunięty o odstęp
        // między blokami; odcinki zjeżdżają niżej o ten sam odstęp, a ostatni wiersz odcinków jest ukrywany.
        private void EnsureAscentRow() {
            if (ascTried) return;
            ascTried = true;
            var avg = transform.Find("AvgSpdBg") as RectTransform;
            var dist = transform.Find("DistBg") as RectTransform;
            if (avg == null || dist == null) return;
            // dy is the vertical step from the distance block to the average speed block. With avg
            // at y −120 and dist at −60, dy is −60 and the new row sits at −180.
            float dy = avg.anchoredPosition.y - dist.anchoredPosition.y;
            // The row is added only when the speed block lies at least 10 units below the distance
            // block. Otherwise there is no consistent downward step to reuse.
            if (dy > -10f) return;
            var go = Instantiate(avg.gameObject, transform);
            go.name = "AscBg";
            var asc = (RectTransform)go.transform;
            // Places the clone directly after the speed block in the hierarchy, next to the block
            // it was copied from.
            asc.SetSiblingIndex(avg.GetSiblingIndex() + 1);
            asc.anchoredPosition = avg.anchoredPosition + new Vector2(0f, dy);
            var asc_l = asc.Find("AvgSpdL");
            if (asc_l != null) { asc_l.name = "AscL";
                var tx = asc_l.GetComponent<TMP_Text>();
                if (tx != null) tx.text = "PRZEWYŻSZENIE";
            }
            var asc_v = asc.Find("AvgSpd");
            if (asc_v != null) { asc_v.name = "Asc"; ascText = asc_v.GetComponent<TMP_Text>(); }
            if (ascText != null) ascText.text = "<b>+0</b><color=" + UnitCol + "> M</color>";
            var sp = transform.Find("SplitsL") as RectTransform;
            if (sp != null) sp.anchoredPosition += new Vector2(0f, dy);
            // The split rows are shifted down by the same step to make room. The last row is
            // hidden and the arrays are shortened by one, so that RenderSplits and the split cap
            // both use the reduced row count.
            if (splitRows != null && splitRows.Length > 1) {
                foreach (var r in splitRows)
                    if (r != null) ((RectTransform)r.transform).anchoredPosition += new Vector2(0f, dy);
                var last = splitRows[splitRows.Length - 1];
                if (last != null) last.SetActive(false);
                System.Array.Resize(ref splitRows, splitRows.Length - 1);
                if (splitKm != null && splitKm.Length > splitRows.Length) System.Array.Resize(ref splitKm, splitRows.Length);
                if (splitSpd != null && splitSpd.Length > splitRows.Length) System.Array.Resize(ref splitSpd, splitRows.Length);
                if (splitPwr != null && splitPwr.Length > splitRows.Length) System.Array.Resize(ref splitPwr, splitRows.Length);
            }
        }

        private void OnDisable()
        {
            if (bridge != null) bridge.OnTelemetry -= OnTelemetry;
        }

        private void Update()
        {
            RefreshRouteName();
        }

        private void RefreshRouteName()
        {
            if (subtitle == null) return;
            if (rm == null || rm.routeNames == null) return;
            // Writes the subtitle only when the selection changes.
            if (rm.Selected == lastRoute) return;
            // An out-of-range index is skipped without updating lastRoute, so the check repeats on
            // the next call.
            if (rm.Selected < 0 || rm.Selected >= rm.routeNames.Length) return;
            lastRoute = rm.Selected;
            subtitle.text = rm.routeNames[rm.Selected];
        }

        // Podpis czasu ("CZAS CAŁKOWITY" / "CZAS OD STRZAŁU").
        private void PodpisCzasu(bool wyscig) {
            // The search runs once. It first looks through this panel's children, including
            // inactive ones, and then through the children of the time text's parent.
            if (!totalLabelSzukany) { totalLabelSzukany = true;
                foreach (var x in GetComponentsInChildren<TMP_Text>(true)) if (x.name == "TotalL") { totalLabel = x; break; }
                if (totalLabel == null && totalTimeText != null && totalTimeText.transform.parent != null)
                    foreach (var x in totalTimeText.transform.parent.GetComponentsInChildren<TMP_Text>(true)) if (x.name == "TotalL") { totalLabel = x; break; }
            }
            // totalLabelWyscig starts false, so while no race has started the label keeps its
            // authored text.
            if (totalLabel == null || wyscig == totalLabelWyscig) return;
            totalLabelWyscig = wyscig;
            totalLabel.text = wyscig ? "CZAS OD STRZAŁU" : "CZAS CAŁKOWITY";
        }

        // Czas HH:MM:SS
        private static string FormatTime(float s) {
            // Rounds to the nearest second and clamps negative values to 0. Hours do not wrap:
            // 3725.4 s gives 01:02:05, and 90000 s gives 25:00:00.
            int q = Mathf.Max(0, Mathf.RoundToInt(s));
            int h = q / 3600;
            int m = (q % 3600) / 60;
            int r = q % 60;
            return string.Format("{0:00}:{1:00}:{2:00}", h, m, r);
        }

        /// <summary>
        /// Replaces any dot with a comma, so the displayed numbers use a comma as the decimal mark.
        /// </summary>
        private static string Num(float v, string fmt) { return v.ToString(fmt).Replace('.', ','); }

        private void OnTelemetry(BridgeMsg t)
        {
            RefreshRouteName();
            UstawTrybBiegu(DyscyplinaGry.TrybBiegu(t.sport));
            bool pelnaJazda = KilkaTrasJazda.Pelna; // cykl jazdy: czasy/dystanse idą przez trasy
            // In a full ride, the time spent on earlier routes is added, so splits and averages
            // run over the whole cycle.
            float czas = pelnaJazda ? t.t + KilkaTrasJazda.CzasPrzed : t.t;
            // dystans: RideD to dystans tego przejazdu; w pełnej jeździe dodajemy dystans wcześniejszych tras.
            float dist = pelnaJazda ? t.RideD + KilkaTrasJazda.DystansPrzed : t.RideD;
            // Time falling back by more than 1 s is treated as a new session. Power sums and
            // splits restart, and lastT is then overwritten with the new time.
            if (czas < lastT - 1f)            // nowa sesja: reset odcinków i statystyk biegu
            {
                sumPwrDt = 0f; sumDt = 0f;
                lastKmIdx = 0; kmStartT = 0f; kmPwSum = 0f; kmDt = 0f;
                splits.Clear(); RenderSplits();
            }

            // średnia moc treningu: całe power3s
            if (lastT >= 0f && czas > lastT)
            {
                // Each gap between messages counts for at most 2 s. Negative power3s samples are
                // skipped entirely, in both the session sums and the current kilometre's sums.
                float dt = Mathf.Min(2f, czas - lastT);
                if (t.power3s >= 0f) { sumPwrDt += t.power3s * dt; sumDt += dt; kmPwSum += t.power3s * dt; kmDt += dt; }
            }
            lastT = czas;

            // odcinki: nowy wpis przy każdym pełnym km
            int km = Mathf.FloorToInt(dist / 1000f);
            while (km > lastKmIdx)
            {
                lastKmIdx++;
                float elapsed = Mathf.Max(1f, czas - kmStartT);
                // Elapsed time has a floor of 1 s. A km covered in 120 s gives 1000/120 = 8.33 m/s
                // × 3.6 = 30 km/h.
                float kmh = (1000f / elapsed) * 3.6f;
                // moc odcinka: średnia ważona czasem; przy bardzo krótkim odcinku — chwilowa moc; w biegu: czas odcinka
                float odcW = kmDt > 0.5f ? kmPwSum / kmDt : t.power3s;
                // In run mode, the third component stores the split's seconds, which RenderSplits
                // turns into pace.
                if (bieg) { odcW = elapsed; }
                splits.Insert(0, new Vector3(lastKmIdx, kmh, odcW));
                // Drops the oldest splits beyond the number of rows, so only the newest stay.
                if (splitRows != null && splits.Count > splitRows.Length)
                    splits.RemoveRange(splitRows.Length, splits.Count - splitRows.Length);
                kmStartT = czas; kmPwSum = 0f; kmDt = 0f;
                RenderSplits();
            }

            if (distText != null) distText.text = "<b>" + Num(dist / 1000f, "0.00") + "</b><color=" + UnitCol + "> KM</color>";
            // Average speed is total distance over total time: 15000 m in 1800 s gives 30 km/h. It
            // is 0 during the first second.
            if (avgSpdText != null) { float kmh = czas > 1f ? dist / czas * 3.6f : 0f;
                // In run mode, the average speed in m/s is passed to HudV3Controller.Tempo and
                // shown per km.
                avgSpdText.text = bieg ? "<b>" + HudV3Controller.Tempo(czas > 1f ? dist / czas : 0f) + "</b><color=" + UnitCol + "> /KM</color>" : "<b>" + Num(kmh, "0.0") + "</b><color=" + UnitCol + "> KM/H</color>"; }
            if (avgPwrText != null)
            {
                // Shows 0 W until more than 1 s of power data has been summed.
                float avgPwr = sumDt > 1f ? sumPwrDt / sumDt : 0f;
                avgPwrText.text = string.Format("<b>{0}</b><color={1}> W</color>", Mathf.RoundToInt(avgPwr), UnitCol);
            }
            if (totalTimeText != null) {
                // czas od strzału, gdy wyścig wystartował; inaczej czas treningu
                long ms = EventRaceHud.CzasOdStrzaluMs;
                totalTimeText.text = FormatTime(ms >= 0 ? ms / 1000f : czas);
                PodpisCzasu(ms >= 0);
            }
            // The reading is rounded and clamped at 0 before display, so it never shows a negative
            // number.
            float ascM = t.ascent + (pelnaJazda ? KilkaTrasJazda.WGorePrzed : 0f);
            if (ascText != null) ascText.text = string.Format("<b>+{0}</b><color={1}> M</color>", Mathf.Max(0, Mathf.RoundToInt(ascM)), UnitCol);
            // Pasek postępu: w pełnej jeździe % całego cyklu, inaczej % bieżącej trasy
            float prog = pelnaJazda && KilkaTrasJazda.PelnaKm > 0.1f ? Mathf.Clamp01(dist / (KilkaTrasJazda.PelnaKm * 1000f)) : Progress(t);
            // Read again so that the N* fields get the race time even when totalTimeText is not
            // assigned.
            long msRead = EventRaceHud.CzasOdStrzaluMs;
            NCzasOdStrzalu = msRead >= 0;
            NCzas = msRead >= 0 ? msRead / 1000f : czas;
            NDystans = dist;
            NWGore = ascM;
            NPostep = prog;
            NSrPredkosc = czas > 1f ? dist / czas * 3.6f : 0f;
            if (progressFill != null) progressFill.fillAmount = prog;
            // Rounds the fraction to a whole percent, so 0.256 shows as 26%.
            if (progressPct != null) progressPct.text = Mathf.RoundToInt(prog * 100f) + "%";
        }

        /// <summary>
        /// Checks cases in order. An armed event with a finish distance uses metres toward that
        /// finish. Outside workouts and FTP tests, a distance beyond the path length uses the
        /// wrapped position on a loop, or 1 on an open path. In every other case the reported
        /// progress is clamped to 0..1.
        /// </summary>
        private float Progress(BridgeMsg t)
        {
            // wyścig: metry na metę z EventRun
            if (EventRun.Armed && EventRun.FinishM > 0f) return Mathf.Clamp01(t.d / EventRun.FinishM);
            var path = rm != null ? rm.CurrentPath : null;
            if (!WorkoutRun.Active && !FtpTestRun.Active && path != null && path.TotalLength > 1f && t.d > path.TotalLength)
                return Mathf.Clamp01((path.loop ? path.Wrap(t.d) : path.TotalLength) / path.TotalLength);
            return Mathf.Clamp01(t.progress);
        }

        private void RenderSplits()
        {
            // Incremented on every call, even when there are no rows, so readers of NOdcinki can
            // tell that the list was refreshed.
            NOdcinkiWersja++;
            if (splitRows == null) return;
            for (int i = 0; i < splitRows.Length; i++)
            {
                // Rows past the number of stored splits are hidden.
                bool on = i < splits.Count;
                if (splitRows[i] != null) splitRows[i].SetActive(on);
                if (!on) continue;
                Vector3 s = splits[i];
                if (splitKm != null && i < splitKm.Length && splitKm[i] != null) splitKm[i].text = ((int)s.x).ToString() + " KM";
                if (splitSpd != null && i < splitSpd.Length && splitSpd[i] != null)
                    splitSpd[i].text = Num(s.y, "0.0") + "<color=" + UnitCol + "> KM/H</color>";
                if (splitPwr != null && i < splitPwr.Length && splitPwr[i] != null)
                    splitPwr[i].text = bieg ? HudV3Controller.Tempo(s.z > 1f ? 1000f / s.z : 0f) + "<color=" + UnitCol + "> /KM</color>" : Mathf.RoundToInt(s.z) + "<color=" + UnitCol + "> W</color>";
            }
        }
    }
}
