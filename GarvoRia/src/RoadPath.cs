using System.Diagnostics;
using System.Globalization;
using UnityEngine;
using UDebug = UnityEngine.Debug;
using GarvoRia.Core;

namespace GarvoRia
{
    /// <summary>
    /// Trasa jako siatka punktów ułożona w hierarchii: każdy punkt to dziecko obiektu trasy.
    /// Kolejność dzieci = kolejność punktów; pozycje liczone z transform.position.
    /// Próbkowanie po dystansie wzdłuż łamanej (interpolacja liniowa), kierunek z okna próbek.
    /// </summary>
    public partial class RoadPath : MonoBehaviour
    {
        [Tooltip("Pętla: po ostatnim punkcie wracamy do pierwszego")]
        public bool loop = true;

        [Tooltip("Dojazd do pętli [m]: 0 = pętla od startu; > 0 = tyle metrów jedzie się raz, potem pętla zaczyna się w tym punkcie i tam wraca")]
        public float leadInM = 0f;

        [Tooltip("Kierunek liczony z próbek d±okno [m] — płynny na łukach zamiast skoków per segment")]
        public float tangentWindow = 4f;

        // --- cache siatki ---
        Vector3[] pts;          // pozycje siatki (z zamknięciem pętli na końcu)
        float[] cum;            // skumulowany dystans do każdego punktu siatki
        float l0;               // dojazd do pętli [m]; 0 = pętla od startu
        TorJazdy tor;

        /// <summary>Łączny dystans trasy [m] — siatka z zamknięciem pętli.</summary>
        public float TotalLength { get; private set; }
        /// <summary>Dojazd do pętli [m] — 0 = brak.</summary>
        public float LeadIn => l0;
        /// <summary>Indeks dziecka siatki, w którym kończy się dojazd do pętli; zamknięcie pętli wraca do niego.</summary>
        public int LeadInIndex { get; private set; }

        /// <summary>Długość jednego obiegu pętli [m] (TotalLength − dojazd do pętli).</summary>
        public float LoopLength => TotalLength - l0;
        /// <summary>Tor jazdy, budowany przy pierwszym odczycie. Null = brak toru (wyłączony, za krótka trasa albo błąd budowy) — wtedy prowadzenie po osi siatki.</summary>
        public TorJazdy Tor { get { if (!torProbowany) TorZbuduj(); return tor; } }
        /// <summary>Przebudowuje tor, jeśli siatka albo profile pasów zmieniły się od ostatniej budowy.</summary>
        public void TorOdNowa()
        {
            LaneProfile lp = GetComponent<LaneProfile>();
            var lpTab = lp != null ? lp.lane : null;
            var bp = GetComponent<BiegPasProfil>();
            var bpTab = bp != null ? bp.lane : null;
            // The build is skipped only if the grid fingerprint, both profile components and their
            // lane arrays are unchanged; the arrays are compared by reference, so editing values
            // inside the same array does not trigger a rebuild.
            if (torProbowany && pts != null && Odcisk() == torOdcisk && torLp == lp && torBp == bp && torLpTab == lpTab && torBpTab == bpTab) return;
            tor = null; torProbowany = false;
            TorZbuduj();
        }
        bool torProbowany; int torOdcisk; LaneProfile torLp; BiegPasProfil torBp; float[] torLpTab; float[] torBpTab;

        void TorZbuduj()
        {
            // The flag is set before any early return, so a failed or disabled build is not
            // retried on every Tor read; only TorOdNowa or Build clears it.
            torProbowany = true; tor = null;
            if (!TorOpcje.Wl || pts == null || cum == null || TotalLength <= 0f) return;
            try
            {
            int n = transform.childCount;
            // At least 8 child points are needed; pts must also cover every child, which fails if
            // children were added since the last Build.
            if (n < 8 || pts.Length < n) return;
            var x = new double[n]; var y = new double[n]; var z = new double[n]; var d = new double[n];
            for (int k = 0; k < n; k++) { x[k] = pts[k].x; y[k] = pts[k].y; z[k] = pts[k].z; d[k] = cum[k]; }
            var lp = GetComponent<LaneProfile>();
            var bp = GetComponent<BiegPasProfil>();
            // The fingerprint and profile references are stored before building, so TorOdNowa can
            // tell later whether anything changed.
            torOdcisk = Odcisk(); torLp = lp; torBp = bp; torLpTab = lp != null ? lp.lane : null; torBpTab = bp != null ? bp.lane : null;
            // Without a lane profile every distance gets the default lane of 1.6 m.
            System.Func<double,double> pas = s => lp != null ? lp.Lane((float)s, 1.6f) : 1.6;

            // NaN means no runner lane at this distance; a found value is shifted by 1 m.
            System.Func<double,double> biegLin = s => { if (bp == null) return double.NaN; float v = bp.Lane((float)s); return float.IsNaN(v) ? double.NaN : v + 1.0; };

            var nastawy = new TorJazdy.Nastawy { linia = TorOpcje.V("linia", 1f) > 0.5f,
                nawrotTempo = UnityEngine.Mathf.Clamp(TorOpcje.V("nawrot", (float)new TorJazdy.Nastawy().nawrotTempo), 0.25f, 1f),
                rozkladWstecz = TorOpcje.V("wstecz", 1f) > 0.5f, pacholek = NawrotPacholek.Dla(this) };
            var sw = Stopwatch.StartNew();
            // The loop start index is passed only for a loop; an open route always starts at 0.
            tor = TorJazdy.Zbuduj(x, y, z, loop, loop ? LeadInIndex : 0, biegLin, pas, nastawy,
                d, TotalLength);
            sw.Stop();
            UDebug.Log(tor != null ? "[tor] " + name + ": " + (TotalLength/1000).ToString("F2") + " km, nawrotów " + tor.Nawroty + KmListy(tor.NawrotyM, 8) +
                (nastawy.pacholek != null ? ", wokół pachołka " + tor.Pacholki : ", nawrót wokół pachołka wyłączony") +
                ", okien linii przejazdu " + tor.Okna + " (" + tor.Wezly + " węzłów)" + KmListy(tor.OknaM, 12) +
                ", krawędź jezdni " + (tor.KrawedzZmierzona ? "z pomiaru" : "domyślna 2,3 m") + ", pas " + (lp != null ? "z profilu mapy" : "1,6 m") + ", budowa " + sw.ElapsedMilliseconds + " ms"
                : "[tor] " + name + ": bez toru jazdy (trasa za krótka albo za mało punktów), prowadzenie po osi");
            }
            catch (System.Exception e) { tor = null; UDebug.LogWarning("[tor] " + name + ": błąd budowy toru jazdy, prowadzenie po osi: " + e); }
        }
        static string KmListy(double[] m, int ile)
        {
            if (m == null || m.Length == 0) return "";
            // At most ile entries are printed; an ellipsis marks that more exist.
            var sb = new System.Text.StringBuilder(" (km "); int n = m.Length < ile ? m.Length : ile;
            // InvariantCulture keeps a dot as the decimal separator whatever the system locale.
            for (int i = 0; i < n; i++) sb.Append(i > 0 ? ", " : "").Append((m[i]/1000).ToString("F2", CultureInfo.InvariantCulture));
            return sb.Append(m.Length > ile ? ", …" : "").Append(')').ToString();
        }
        // Odcisk siatki: liczba punktów, pętla, dojazd do pętli i pozycje punktów.
        int Odcisk()
        {
            // Point count, loop flag and lead-in index are mixed in, so changing only the loop or
            // lead-in also changes the fingerprint.
            int h = pts.Length * 397 ^ (loop ? 1 : 0) ^ LeadInIndex * 7919;
            for (int i = 0; i < pts.Length; i++) h = h * 31 + pts[i].GetHashCode();
            // Zero is mapped to 1 because torOdcisk starts at 0; a real fingerprint of 0 would
            // otherwise look like an already matching build.
            return h != 0 ? h : 1;
        }

        /// <summary>Próbka toru jazdy; brak toru → false.</summary>
        public bool SampleTor(float dist, float lane, bool biegacz, float wyprzM, out Vector3 pos, out Quaternion rot, out float krzywizna, out float krzywiznaPrzed)
            => SampleTor(dist, lane, biegacz, wyprzM, out pos, out rot, out krzywizna, out krzywiznaPrzed, out _);
        /// <summary>Próbka toru jazdy z mnożnikiem tempa <paramref name="tempo"/>; brak toru → false.</summary>
        public bool SampleTor(float dist, float lane, bool biegacz, float wyprzM, out Vector3 pos, out Quaternion rot, out float krzywizna, out float krzywiznaPrzed, out float tempo)
        {
            var t = Tor; tempo = 1f;
            if (t == null) { pos = default; rot = Quaternion.identity; krzywizna = krzywiznaPrzed = 0f; return false; }
            // Wygaszenie na pierwszych 40 m (i ostatnich, gdy bez pętli).
            float wygaszenie = Mathf.SmoothStep(0f, 1f, dist / 40f);
            // On an open route the fade also closes over the last 40 m; SmoothStep clamps, so the
            // factor stays in 0–1 past either end.
            if (!loop) wygaszenie *= Mathf.SmoothStep(0f, 1f, (TotalLength - dist) / 40f);
            var q = t.Probkuj(dist, lane, biegacz, wygaszenie, wyprzM);
            pos = new Vector3((float)q.x, (float)q.y, (float)q.z);
            float pitch = Mathf.Atan((float)q.nachylenie) * Mathf.Rad2Deg;
            // Heading is reduced to ±π before conversion to degrees, so very large accumulated
            // angles still give a sane yaw.
            rot = Quaternion.Euler(-pitch, (float)(System.Math.IEEERemainder(q.psi, System.Math.PI * 2.0) * Mathf.Rad2Deg), 0f);
            krzywizna = (float)q.krzywizna; krzywiznaPrzed = (float)q.krzywiznaPrzed; tempo = (float)q.tempo;
            return true;
        }

        /// <summary>Kurs toru [deg] na dystansie dist z wyprzedzeniem lookM. Brak toru → NaN.</summary>
        public float KursPrzedTorDeg(float dist, float lookM)
        {
            var t = Tor; if (t == null) return float.NaN;
            return (float)(t.KursPrzed(dist, lookM) * Mathf.Rad2Deg);
        }

        /// <summary>Segment siatki dla odległości d → indeks i taki że odległość ∈ [cum[i-1], cum[i]]. Szuka połowicznie.</summary>
        int Seg(float d)
        {
            // Search starts at 1 so i−1 is always a valid index; d beyond the end returns the last
            // segment.
            int lo = 1, hi = cum.Length - 1;
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                if (cum[mid] < d) lo = mid + 1; else hi = mid;
            }
            return lo;
        }

        /// <summary>Dystans zawinięty do zakresu [0, TotalLength]: bez pętli przycięty; z pętlą dojazd jedzie się raz, dalej powtarza się sama pętla.</summary>
        public float Wrap(float dist)
        {
            if (TotalLength <= 0f) return 0f;
            if (!loop) return Mathf.Clamp(dist, 0f, TotalLength);

            if (l0 <= 0f) return Mathf.Repeat(dist, TotalLength);
            // Before the lead-in ends the distance is only floored at zero, so negative distances
            // stay at the start instead of wrapping into the loop.
            if (dist < l0) return Mathf.Max(0f, dist);
            // After the lead-in, distance repeats over the loop only. Example: l0 = 200,
            // TotalLength = 1200, dist = 1500 gives 200 + Repeat(1300, 1000) = 500.
            return l0 + Mathf.Repeat(dist - l0, TotalLength - l0);
        }

        /// <summary>Pozycja na trasie dla dystansu dist (po <see cref="Wrap"/>), interpolowana liniowo między punktami siatki.</summary>
        public Vector3 SamplePos(float dist)
        {
            if (pts == null || TotalLength <= 0f) return transform.position;
            float d = Wrap(dist);
            int i = Seg(d);
            // Zero-length segments from duplicate points are floored at 1 mm so t never divides by
            // zero.
            float seg = Mathf.Max(0.001f, cum[i] - cum[i - 1]);
            float t = (d - cum[i - 1]) / seg;
            return Vector3.Lerp(pts[i - 1], pts[i], t);
        }

        /// <summary>Pełny sample: pozycja + obrót wzdłuż kierunku jazdy. Kierunek z okna d±tangentWindow (gładsze na łukach).</summary>
        public void Sample(float dist, out Vector3 pos, out Quaternion rot)
        {
            if (pts == null || TotalLength <= 0f) { pos = transform.position; rot = transform.rotation; return; }
            pos = SamplePos(dist);
            // The window is at least 0.5 m, so a zero or negative setting still gives a direction.
            float w = Mathf.Max(0.5f, tangentWindow);
            Vector3 dir = SamplePos(dist + w) - SamplePos(dist - w);
            // For a near-zero direction, such as at the clamped end of an open route, the object's
            // own rotation is kept.
            rot = dir.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(dir.normalized, Vector3.up) : transform.rotation;
        }

        void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.79f, 0.96f, 0.01f);
            int n = transform.childCount;
            for (int i = 0; i < n - 1; i++)
                Gizmos.DrawLine(transform.GetChild(i).position, transform.GetChild(i + 1).position);
            // With a lead-in the closing gizmo line is not drawn, because the real closure goes to
            // the lead-in point, not child 0.
            if (loop && leadInM <= 0f && n > 1) Gizmos.DrawLine(transform.GetChild(n - 1).position, transform.GetChild(0).position);
        }

        void Awake() { Build(); }
        public void Build()
        {
            int n = transform.childCount;
            // Fewer than two children leave no route; TotalLength 0 sends every sample back to the
            // transform.
            if (n < 2) { pts = null; TotalLength = 0f; tor = null; torProbowany = false; UDebug.LogWarning("[GarvoRia] RoadPath potrzebuje min. 2 punktów-dzieci"); return; }

            // pozycje siatki; przy pętli dodatkowy punkt zamykający na końcu.
            int m = loop ? n + 1 : n;
            pts = new Vector3[m];
            for (int i = 0; i < n; i++) pts[i] = transform.GetChild(i).position;

            cum = new float[m];
            cum[0] = 0f;
            for (int i = 1; i < n; i++) cum[i] = cum[i - 1] + Vector3.Distance(pts[i - 1], pts[i]);
            // Dojazd do pętli: wewnętrzny punkt siatki najbliższy leadInM (bez pierwszego i ostatniego); tam pętla się zaczyna i tam wraca zamknięcie.
            l0 = 0f;
            LeadInIndex = 0;
            // A lead-in needs more than 3 points because the first and last point are never chosen
            // as the loop start.
            if (loop && leadInM > 0f && n > 3)
            {
                int best = 1; float bestErr = float.MaxValue;
                for (int i = 1; i < n - 1; i++)
                {
                    float err = Mathf.Abs(cum[i] - leadInM);
                    if (err < bestErr) { bestErr = err; best = i; }
                }
                LeadInIndex = best; l0 = cum[best];
                // The lead-in snaps to an existing point; more than 3 m of error is only logged,
                // and the nearest point is used anyway.
                if (bestErr > 3f) UDebug.LogWarning($"[GarvoRia] RoadPath {name}: leadInM {leadInM:F1} m trafia w dziecko {best} o {bestErr:F1} m dalej — dojazd nie kończy się na siatce punktów?");
            }
            if (loop)
            {
                // With a lead-in the closing point copies the lead-in end, not point 0, so one lap
                // after the lead-in returns to where the loop began; the lead-in is never driven
                // again.
                pts[m - 1] = pts[LeadInIndex]; // domknięcie pętli idzie do punktu kończącego dojazd, nie do startu
                cum[m - 1] = cum[m - 2] + Vector3.Distance(pts[m - 2], pts[m - 1]);
            }
            TotalLength = cum[m - 1];

            // Clearing the built state only when the fingerprint changes lets Build run again
            // without forcing a costly rebuild.
            if (Odcisk() != torOdcisk) { tor = null; torProbowany = false; } // siatka zmieniła się — tor od nowa
        }
    }

    /// <summary>Opcje toru jazdy z linii poleceń: -garvoria-tor klucz=wartość,klucz=wartość.</summary>
    public static class TorOpcje
    {
        public const string Flaga = "-garvoria-tor";
        static System.Collections.Generic.Dictionary<string, float> cli; static bool parsed;
        static void Cli()
        {
            // The command line is parsed once; the flag is set first so a failing parse is not
            // repeated.
            if (parsed) return; parsed = true;
            var args = System.Environment.GetCommandLineArgs();
            // The last argument is skipped because the flag needs a value after it; a repeated
            // flag replaces earlier keys.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == Flaga) { cli = new System.Collections.Generic.Dictionary<string,float>(); foreach (var kv in args[i+1].Split(','))
                { var p = kv.Split('='); float v; if (p.Length == 2 && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v)) cli[p[0].Trim()] = v; } UDebug.Log("[tor] " + Flaga + " " + args[i+1] + " (kluczy: " + cli.Count + ")"); }
        }
        public static float V(string klucz, float d) { Cli(); float v; return cli != null && cli.TryGetValue(klucz, out v) ? v : d; }
        /// <summary>
        /// The "wl" key from the command line overrides the config default for enabling the tor.
        /// </summary>
        public static bool Wl { get { Cli(); float v; return cli != null && cli.TryGetValue("wl", out v) ? v > 0.5f : RideConfig.TorJazdy; } }
    }
}
