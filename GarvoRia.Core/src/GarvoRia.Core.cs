/*
 * These are separate helpers for a ride session. Two frame-rate watchdogs time frames in fixed
 * windows after a warm-up and react to two poor windows in a row. Pure functions handle fog along
 * a route, and a counter spaces out scan retries and their log lines. Other parts parse multi-part
 * routes, track a controller link, plan radio track downloads and deletions, and smooth a remote
 * rider's motion. The last part bounds ride-option settings and prints a one-line summary of the
 * chosen options.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GarvoRia.Core
{
    /// <summary>
    /// Escalates in two stages. Two consecutive windows below ProgLimitu set Limit. After that, two
    /// consecutive windows below ProgOszczedny set Oszczedny, and from then on Klatka returns Brak
    /// until NowaJazda.
    /// </summary>
    public sealed class LimitKlatek
    {
        /// <summary>
        /// The first 12 s of a ride are ignored and each window lasts 20 s. Frames longer than 0.25
        /// s still move the window on but are left out of the fps average.
        /// </summary>
        public const float RozruchSek = 12f, OknoSek = 20f, PrzyciecieSek = 0.25f,
                           ProgLimitu = 45f, ProgOszczedny = 24f;
        public const int MinKlatek = 30;

        public enum Zdarzenie { Brak, SlabeOkno, DobreOkno, Limit, BardzoSlabeOkno, Oszczedny }

        /// <summary>
        /// t counts time since NowaJazda, okno is the time elapsed in the current window, and suma
        /// sums only the counted frame durations.
        /// </summary>
        private float t, okno, suma;
        private int klatki, slabe, bardzoSlabe;

        public bool Limit { get; private set; }
        public bool Oszczedny { get; private set; }

        public float OstatnieOkno { get; private set; } = -1f;

        public void NowaJazda()
        {
            t = okno = suma = 0f; klatki = slabe = bardzoSlabe = 0;
            Limit = Oszczedny = false; OstatnieOkno = -1f;
        }

        /// <summary>
        /// Drops only the unfinished window and keeps t and both streak counters, so time before
        /// and after the pause is never averaged together.
        /// </summary>
        public void WTle() { okno = suma = 0f; klatki = 0; }

        public Zdarzenie Klatka(float dt)
        {
            if (Oszczedny) return Zdarzenie.Brak;
            t += dt;
            if (t < RozruchSek) return Zdarzenie.Brak;
            okno += dt;
            // For example, a 0.4 s hitch adds to okno but not to klatki or suma, so one stall does
            // not drag the average down.
            if (dt <= PrzyciecieSek) { klatki++; suma += dt; }
            if (okno < OknoSek) return Zdarzenie.Brak;

            // The rate is counted frames over their summed time, so 900 frames summing to 19.5 s
            // gives about 46.2. A window with fewer than 30 counted frames is thrown away without
            // touching either streak.
            float fps = klatki >= MinKlatek && suma > 0f ? klatki / suma : -1f;
            okno = suma = 0f; klatki = 0;
            if (fps < 0f) return Zdarzenie.Brak;
            OstatnieOkno = fps;
            if (Limit)
            {
                // While limited, any window at or above 24 clears the very-slow streak, so only
                // two back-to-back very slow windows reach Oszczedny.
                if (fps >= ProgOszczedny) { bardzoSlabe = 0; return Zdarzenie.Brak; }
                bardzoSlabe++;
                if (bardzoSlabe < 2) return Zdarzenie.BardzoSlabeOkno;
                Oszczedny = true;
                return Zdarzenie.Oszczedny;
            }
            if (fps >= ProgLimitu)
            {
                // A good window clears the weak streak, and DobreOkno is reported only when it
                // breaks a streak of one weak window.
                bool bylo = slabe > 0; slabe = 0;
                return bylo ? Zdarzenie.DobreOkno : Zdarzenie.Brak;
            }
            slabe++;
            // A first weak window (say 40) returns SlabeOkno. A second consecutive one (say 38)
            // sets Limit.
            if (slabe < 2) return Zdarzenie.SlabeOkno;
            Limit = true;
            return Zdarzenie.Limit;
        }
    }

    /// <summary>
    /// Raises a single low-fps warning: after a 12 s warm-up, two consecutive 30 s windows below 20
    /// fps make Klatka return true once. Frames longer than 0.5 s are excluded from the average.
    /// </summary>
    public sealed class MaloKlatek
    {
        public const float RozruchSek = 12f, OknoSek = 30f, PrzyciecieSek = 0.5f, Prog = 20f;
        public const int MinKlatek = 30;

        private float t, okno, suma;
        private int klatki, slabe;

        public bool Pokazana { get; private set; }

        public float OstatnieOkno { get; private set; } = -1f;

        public void NowaJazda()
        {
            // Pokazana is not cleared here, so once set it stays set across rides of the same
            // object.
            t = okno = suma = 0f; klatki = slabe = 0; OstatnieOkno = -1f;
        }

        public void WTle() { okno = suma = 0f; klatki = 0; }

        public bool Klatka(float dt, bool niska)
        {
            // The !(dt > 0f) form also rejects NaN, along with zero and negative steps.
            if (Pokazana || !(dt > 0f)) return false;
            t += dt;
            if (t < RozruchSek) return false;
            okno += dt;
            if (dt <= PrzyciecieSek) { klatki++; suma += dt; }
            if (okno < OknoSek) return false;

            float fps = klatki >= MinKlatek && suma > 0f ? klatki / suma : -1f;
            okno = suma = 0f; klatki = 0;
            if (fps < 0f) return false;
            OstatnieOkno = fps;
            // A window measured while niska is true resets the streak just like a good window, so
            // it never counts toward the warning.
            if (niska || fps >= Prog) { slabe = 0; return false; }
            // The counter is incremented before the test, so the first weak window returns false
            // and the second sets Pokazana.
            if (++slabe < 2) return false;
            Pokazana = true;
            return true;
        }
    }

    public static class MglaProfil
    {
        /// <summary>
        /// Maps a travelled distance to a position on the route. It wraps modulo the length,
        /// lifting negative results into range, and on out-and-back routes it folds onto the
        /// distance from the start. With length 1000, dM 2300 gives 300, and dM 1700 gives 700,
        /// which folds to 300.
        /// </summary>
        public static float SClimb(float dM, float lengthM, bool outAndBack)
        {
            // A non-positive length disables wrapping and only clamps dM at zero.
            if (lengthM <= 0f) return Math.Max(0f, dM);
            float s = dM % lengthM;
            if (s < 0f) s += lengthM;
            return outAndBack ? Math.Min(s, lengthM - s) : s;
        }

        /// <summary>
        /// Interpolates linearly between breakpoints sM (read in ascending order) with values k,
        /// holding the end values outside the range. Arrays that are null, empty or of different
        /// lengths give 1. With sM {0,100}, k {0.2,0.6} and s=25 the result is 0.3.
        /// </summary>
        public static float K(float[] sM, float[] k, float s)
        {
            if (sM == null || k == null || sM.Length == 0 || k.Length != sM.Length) return 1f;
            if (s <= sM[0]) return Clamp01(k[0]);
            int n = sM.Length;
            if (s >= sM[n - 1]) return Clamp01(k[n - 1]);
            for (int i = 1; i < n; i++)
            {
                if (!(s > sM[i]))
                {
                    float span = sM[i] - sM[i - 1];
                    // A zero-width span from duplicate breakpoints takes k[i] directly instead of
                    // dividing by almost nothing.
                    float u = span > 1e-6f ? (s - sM[i - 1]) / span : 1f;
                    return Clamp01(k[i - 1] + (k[i] - k[i - 1]) * u);
                }
            }
            return Clamp01(k[n - 1]);
        }

        /// <summary>
        /// Smoothstep from lo to hi, so with lo 0.4 and hi 0.6 a noise of 0.5 gives 0.5. When hi
        /// &lt;= lo it becomes a hard step at hi.
        /// </summary>
        public static float Gap(float noise01, float lo, float hi)
        {
            if (hi <= lo) return noise01 >= hi ? 1f : 0f;
            float t = Clamp01((noise01 - lo) / (hi - lo));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// depth scales how much a gap thins the route fog. For example, kRoute 0.8, depth 0.5 and
        /// gap 1 give 0.4.
        /// </summary>
        public static float Effective(float kRoute, float gap, float depth)
            => Clamp01(kRoute * (1f - Clamp01(depth) * Clamp01(gap)));

        /// <summary>
        /// Interpolates geometrically, so a=1, b=100 and t=0.5 give 10. Inputs are floored at 0.01
        /// so the logarithms stay finite.
        /// </summary>
        public static float LerpLog(float a, float b, float t)
        {
            a = Math.Max(0.01f, a); b = Math.Max(0.01f, b); t = Clamp01(t);
            return (float)Math.Exp(Math.Log(a) + (Math.Log(b) - Math.Log(a)) * t);
        }

        public static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);
    }

    /// <summary>
    /// Counts failed scans in a row. The first scan gets 20 s and later ones 8 s, and OdNowa after
    /// success restores the longer first scan.
    /// </summary>
    public sealed class PasPonow
    {
        public const float PierwszySkanSec = 20f, KolejnySkanSec = 8f, PrzerwaSec = 15f;
        public const int LogCo = 10;

        private int nieudane;
        public float SkanSec => nieudane == 0 ? PierwszySkanSec : KolejnySkanSec;
        public int Nieudane => nieudane;
        /// <summary>
        /// Logging happens before any failure and then on every tenth failure, matching what
        /// BezPasa returns.
        /// </summary>
        public bool LogSkanu => nieudane == 0 || nieudane % LogCo == 0;

        public bool BezPasa()
        {
            nieudane++;
            // Returns true on the 1st, 10th, 20th and later multiples of ten, so repeated failures
            // log sparsely.
            return nieudane == 1 || nieudane % LogCo == 0;
        }

        public void OdNowa() => nieudane = 0;
    }

    public static class PelnaTrasa
    {
        public const float MinCzarnySek = 3f;
        public const string Uwaga = "UWAGA NA NIEDŹWIEDZIE";

        public struct Wpis
        {
            public string id, nazwa, cykl;
            public Wpis(string id, string nazwa, string cykl)
            { this.id = id; this.nazwa = nazwa; this.cykl = cykl; }
        }

        /// <summary>
        /// A null cycle name becomes empty, so the title then starts with the separator.
        /// </summary>
        public static string Tytul(string cykl) => (cykl ?? "").Trim().ToUpperInvariant() + " · PEŁNA TRASA";

        public static string Podtytul(int czesci) => czesci + (czesci == 1 ? " CZĘŚĆ" : " CZĘŚCI") + " PO KOLEI";

        /// <summary>
        /// Reads a leading "part/total" prefix after spaces, so "2/3 Przełęcz" returns 2 with ile
        /// 3. Names like "1/1", "0/3", "4/3", "/3" or "3" return 0 and leave ile at 0.
        /// </summary>
        public static int NrCzesci(string name, out int ile)
        {
            ile = 0;
            if (string.IsNullOrEmpty(name)) return 0;
            int i = 0, c = 0;
            while (i < name.Length && name[i] == ' ') i++;
            int st = i;
            while (i < name.Length && char.IsDigit(name[i])) { c = c * 10 + (name[i] - '0'); i++; }
            if (i == st || i >= name.Length || name[i] != '/') return 0;
            i++;
            int d = i, e = 0;
            while (i < name.Length && char.IsDigit(name[i])) { e = e * 10 + (name[i] - '0'); i++; }
            // The checks enforce a total of at least 2 and 1 <= part <= total.
            if (i == d || c < 1 || e < 2 || c > e) return 0;
            ile = e;
            return c;
        }

        public static int NrCzesci(string name) { int u; return NrCzesci(name, out u); }

        /// <summary>
        /// Returns the ids of one cycle's parts ordered by part number, trimmed and lowercased.
        /// Entries "1/3", "3/3" and "2/3" yield ids for parts 1, 2 and 3 in that order. It returns
        /// null on mixed totals, a repeated part number, a total outside 2..6, or a missing part.
        /// </summary>
        public static string[] Czesci(IList<Wpis> wpisy, string cykl)
        {
            if (wpisy == null || string.IsNullOrWhiteSpace(cykl)) return null;
            int ile = 0;
            var numery = new Dictionary<int, string>();
            foreach (Wpis w in wpisy)
            {
                if (!string.Equals((w.cykl ?? "").Trim(), cykl.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                int i = NrCzesci(w.nazwa, out int u);
                if (i <= 0 || string.IsNullOrWhiteSpace(w.id)) continue;
                // The first matching part fixes the expected total, and any later part claiming
                // another total rejects the cycle.
                if (ile == 0) ile = u;
                if (u != ile || numery.ContainsKey(i)) return null;
                numery[i] = w.id.Trim().ToLowerInvariant();
            }
            // Part numbers are already confined to 1..ile, so a count equal to ile means every
            // slot is filled.
            if (ile < 2 || ile > 6 || numery.Count != ile) return null;
            var id = new string[ile];
            for (int i = 1; i <= ile; i++)
                if (!numery.TryGetValue(i, out id[i - 1])) return null;
            return id;
        }

        /// <summary>
        /// Lists distinct cycle names (compared case-insensitively) in first-seen order, keeping
        /// only those that form a complete set according to Czesci.
        /// </summary>
        public static List<string> Cykle(IList<Wpis> wpisy)
        {
            var lista = new List<string>();
            if (wpisy == null) return lista;
            var gotowe = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Wpis w in wpisy)
            {
                string c = (w.cykl ?? "").Trim();
                // Entries without a part prefix are skipped before the HashSet, and the HashSet
                // ensures each cycle is checked only once.
                if (c.Length == 0 || NrCzesci(w.nazwa) <= 0 || !gotowe.Add(c)) continue;
                if (Czesci(wpisy, c) != null) lista.Add(c);
            }
            return lista;
        }

        /// <summary>
        /// Negative speed is treated as zero, so the distance never goes backwards.
        /// </summary>
        public static float Krok(float dystans, float predkosc)
            => dystans + Math.Max(0f, predkosc);
    }

    /// <summary>
    /// Holds the state of a controller link. Asynchronous notifications go through FeedAsync and
    /// sync-channel replies through FeedSync, and each updates the flags and model seen by the
    /// caller.
    /// </summary>
    public sealed class PilotLink
    {
        public bool Bc2 { get; }
        public bool Vs200 { get; }
        public bool HandshakeOk { get; private set; }
        public bool GotAnyFrame { get; private set; }
        public bool GotButtons { get; private set; }
        public bool Locked { get; private set; }
        public bool StoppedAfterButtons { get; private set; }
        public int Shifts { get; private set; }
        public int HsTries = 0;
        public string Model { get; private set; } = "";
        public int Battery { get; private set; } = -1;
        public string LastHex { get; private set; } = "";
        public string SyncHex { get; private set; } = "";
        public bool ClickV2 { get; }
        public string HsVariant = "", HsError = "";
        private readonly ShiftDetector det = new ShiftDetector();

        public PilotLink(bool bc2, bool clickV2 = false, bool vs200 = false)
        {
            Vs200 = vs200;
            // vs200 overrides bc2, and ClickV2 can be set only when neither is. BC2 and VS200
            // start with HandshakeOk because they need no handshake.
            Bc2 = bc2 && !vs200;
            ClickV2 = !Bc2 && !vs200 && clickV2;
            if (Bc2) { Model = "Cycplus BC2"; HandshakeOk = true; HsVariant = "BC2 (bez handshake)"; }
            if (vs200) { Model = "ThinkRider VS200"; HandshakeOk = true; HsVariant = "VS200 (bez handshake)"; }
        }

        /// <summary>
        /// Mute stays true until either some frame arrives or a handshake succeeds.
        /// </summary>
        public bool Mute => !GotAnyFrame && !HandshakeOk;
        public string Diag => HsTries + " prob · " + (SyncHex.Length > 0 ? SyncHex : "(cisza)");

        public PilotFeed FeedAsync(byte[] bytes)
        {
            var r = new PilotFeed();
            if (bytes == null || bytes.Length == 0) return r;
            GotAnyFrame = true;
            LastHex = BleParsers.ToHex(bytes);
            // A VS200 frame yields only a shift value, and a zero result means no button change.
            if (Vs200)
            {
                int btn = ZwiftProtocol.ParseVs200Frame(bytes);
                if (btn == 0) return r;
                r.Buttons = true;
                GotButtons = true;
                r.Shift = btn;
                Shifts++;
                return r;
            }
            // The handshake reply is tested before event parsing, so it is never read as a button
            // or battery event.
            if (!Bc2 && ZwiftProtocol.IsRideOn(bytes))
            {
                HandshakeOk = true;
                if (ZwiftProtocol.IsClickV2Reply(bytes)) SetModel("Click v2", ref r);
                r.Handshake = true;
                return r;
            }
            ZwiftEvent ev = Bc2 ? ZwiftProtocol.ParseBc2Frame(bytes)
                                : ZwiftProtocol.ParseFrame(bytes, ClickV2 || Model == "Click v2");
            if (ev == null) return r;
            if (ev.Kind == "battery") { Battery = ev.Level; r.Battery = true; return r; }
            if (ev.Kind == "vendor")
            {
                if (Model.Length == 0) SetModel("Click v2", ref r);
                r.Stopped = ev.Stopped;
                // A stop before any button press locks the link, and JustLocked is raised only on
                // the transition into Locked. A stop after buttons sets StoppedAfterButtons
                // instead.
                if (ev.Stopped && !GotButtons) { if (!Locked) r.JustLocked = true; Locked = true; }
                if (ev.Stopped && GotButtons) StoppedAfterButtons = true;
                return r;
            }
            if (ev.Kind == "buttons")
            {
                r.Buttons = true;
                // Any button frame clears both the lock and the stopped-after-buttons flag.
                GotButtons = true; Locked = false; StoppedAfterButtons = false;
                if (Model != ev.Model) SetModel(ev.Model, ref r);
                r.Shift = det.Feed(ev);
                // Shifts counts only frames the detector turned into a nonzero shift.
                if (r.Shift != 0) Shifts++;
            }
            return r;
        }

        public bool FeedSync(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return false;
            // The hex is stored even for rejected replies, so Diag shows the last sync answer.
            SyncHex = BleParsers.ToHex(bytes);
            if (bytes.Length < 8 || bytes[0] != 0x52 || bytes[1] != 0x69) return false;
            HandshakeOk = true;
            // The model is set directly here, so no ModelChanged flag is raised, because FeedSync
            // returns no PilotFeed.
            if (ZwiftProtocol.IsClickV2Reply(bytes)) Model = "Click v2";
            return true;
        }

        private void SetModel(string m, ref PilotFeed r)
        {
            // ModelChanged is raised only on an actual change.
            if (Model == m) return;
            Model = m;
            r.ModelChanged = true;
        }

        /// <summary>
        /// Only the shift detector is reset, and the link flags and counters are kept.
        /// </summary>
        public void Reset() => det.Reset();
    }

    public sealed class RadioUtwor
    {
        /// <summary>
        /// bajty is the expected file size, where a value of 0 or less means unknown. min_game is
        /// the lowest game version allowed for the track.
        /// </summary>
        public string id = "", tytul = "", plik = "", md5 = "", min_game = "";
        public long bajty;
        public int sek;
        public bool e18;
    }

    public sealed class RadioPlan
    {
        public readonly List<RadioUtwor> Gotowe = new List<RadioUtwor>();
        public readonly List<RadioUtwor> DoPobrania = new List<RadioUtwor>();
        public readonly List<string> DoUsuniecia = new List<string>();
    }

    public static class RadioKatalog
    {
        public const int Format = 1;

        /// <summary>
        /// Accepts only lowercase ASCII letters, digits, '-' and '_' before ".mp3", at 80
        /// characters or fewer in total. "las_01.mp3" passes, while "Las.mp3" and "a/b.mp3" fail.
        /// </summary>
        public static bool BezpiecznaNazwa(string plik)
        {
            if (string.IsNullOrEmpty(plik) || plik.Length > 80) return false;
            if (!plik.EndsWith(".mp3", StringComparison.Ordinal)) return false;
            string baza = plik.Substring(0, plik.Length - 4);
            if (baza.Length == 0) return false;
            foreach (char c in baza)
                if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '-' && c != '_') return false;
            return true;
        }

        /// <summary>
        /// Compares dotted versions number by number, counting missing or unparsable parts as 0.
        /// "1.10" meets minimum "1.9" because 10 &gt; 9, and "1.2" meets "1.2.0". An empty minimum
        /// always passes.
        /// </summary>
        public static bool WersjaOk(string minimum, string wersjaGry)
        {
            if (string.IsNullOrEmpty(minimum)) return true;
            string[] a = (wersjaGry ?? "").Split('.');
            string[] b = minimum.Split('.');
            int n = Math.Max(a.Length, b.Length);
            for (int i = 0; i < n; i++)
            {
                int x = 0, y = 0;
                if (i < a.Length) int.TryParse(a[i], out x);
                if (i < b.Length) int.TryParse(b[i], out y);
                if (x != y) return x > y;
            }
            return true;
        }

        /// <summary>
        /// Splits the catalog against local files (name to size). A kept entry is Gotowe when its
        /// file exists with a positive size that equals bajty, or when bajty is unknown; otherwise
        /// it goes to DoPobrania. Local .mp3 files absent from the accepted catalog go to
        /// DoUsuniecia in ordinal order.
        /// </summary>
        public static RadioPlan Zaplanuj(IList<RadioUtwor> katalog, string wersjaGry,
                                         IDictionary<string, long> pliki)
        {
            var plan = new RadioPlan();
            var znane = new HashSet<string>(StringComparer.Ordinal);
            if (katalog != null)
                foreach (RadioUtwor u in katalog)
                {
                    if (u == null || !BezpiecznaNazwa(u.plik)) continue;
                    if (!WersjaOk(u.min_game, wersjaGry)) continue;
                    // When file names repeat, only the first entry is planned.
                    if (!znane.Add(u.plik)) continue;

                    long jest;
                    bool kompletny = pliki != null && pliki.TryGetValue(u.plik, out jest)
                        && jest > 0 && (u.bajty <= 0 || jest == u.bajty);
                    if (kompletny) plan.Gotowe.Add(u);
                    else plan.DoPobrania.Add(u);
                }

            // Files of entries skipped for their name or version never enter znane, so a local
            // copy of such a file is scheduled for deletion.
            if (pliki != null)
                foreach (var e in pliki)
                    if (e.Key.EndsWith(".mp3", StringComparison.Ordinal) && !znane.Contains(e.Key))
                        plan.DoUsuniecia.Add(e.Key);
            plan.DoUsuniecia.Sort(StringComparer.Ordinal);
            return plan;
        }

        /// <summary>
        /// A track is refused only when the filter is on and the track carries the e18 flag.
        /// </summary>
        public static bool Dozwolony(bool bez18, bool e18) => !(bez18 && e18);
    }

    /// <summary>
    /// Smooths a remote rider's position. OnPacket stores the latest distance, speed and a smoothed
    /// timestamp, Target extrapolates from them, and Step moves the visible position toward the
    /// target with limited acceleration.
    /// </summary>
    public sealed class RemoteMotion
    {
        public const double UpAccelMin = 1.5, UpAccelMax = 6.0, SprintWkg = 12.0;
        public const double DownAccel = 8.0;
        public const double MaxCorr = 1.5, CorrTau = 0.8;
        public const double SnapErr = 25.0, MaxAge = 1.0, FrozenSec = 1.2, MovedEps = 0.05;
        private const double FreshEps = 0.005, TimeTrack = 0.1, TimeResetSec = 0.5;

        public double PacketD { get; private set; }
        public double PacketV { get; private set; }
        public double PacketTime { get; private set; }
        public double MovedAt { get; private set; }
        public bool HasPacket { get; private set; }
        public double VisD { get; private set; }
        public double VisV { get; private set; }
        public bool HasVis { get; private set; }

        public bool OnPacket(double d, double v, double now)
        {
            if (double.IsNaN(d) || double.IsNaN(v)) return false;
            v = Math.Max(0, v);
            // A packet within 0.005 of the stored distance and speed counts as a repeat. It keeps
            // the old timestamp, so extrapolation continues, and OnPacket returns false.
            bool same = HasPacket && Math.Abs(d - PacketD) <= FreshEps
                                  && Math.Abs(v - PacketV) <= FreshEps;
            // MovedAt advances only on a change of distance above 0.05. V uses it to report zero
            // speed after 1.2 s without movement.
            if (!HasPacket || Math.Abs(d - PacketD) > MovedEps) MovedAt = now;
            if (!same)
            {
                double t = now;
                double avg = (v + PacketV) * 0.5;
                // Predicts the arrival time from the mean speed and moves only 10% toward the
                // actual time when the gap is under 0.5 s. For PacketD 100, PacketTime 10, mean
                // speed 10 and d 110, the prediction is 11, so a packet at 11.2 is stamped 11.02.
                if (HasPacket && avg > 0.5 && d > PacketD)
                {
                    double tnom = PacketTime + (d - PacketD) / avg;
                    double resid = now - tnom;
                    if (Math.Abs(resid) < TimeResetSec) t = tnom + TimeTrack * resid;
                }
                PacketD = d; PacketV = v; PacketTime = t;
            }
            HasPacket = true;
            return !same;
        }

        public double V(double now) => (HasPacket && !(now - MovedAt > FrozenSec)) ? PacketV : 0.0;

        public double Target(double now)
        {
            // Extrapolation looks ahead at most 1 s and never backwards.
            double age = Math.Min(Math.Max(0.0, now - PacketTime), MaxAge);
            return PacketD + V(now) * age;
        }

        public double Step(double now, double dt)
        {
            if (!HasPacket) return VisD;
            double v = V(now);
            double target = Target(now);
            // The first step, or a NaN position, jumps straight to the target.
            if (!HasVis || double.IsNaN(VisD)) { VisD = target; VisV = v; HasVis = true; return VisD; }
            if (dt <= 0) return VisD;
            double err = target - VisD;
            // An error beyond SnapErr teleports instead of chasing.
            if (Math.Abs(err) > SnapErr) { VisD = target; VisV = v; return VisD; }

            // The error is corrected through speed rather than position, limited to ±1.5 and never
            // below zero. With v 10 and err 0.4 the wanted speed is 10.5.
            double vWant = Math.Max(0.0, v + Math.Max(-MaxCorr, Math.Min(MaxCorr, err / CorrTau)));
            // Speed rises at the speed-dependent rate and falls at 8, with neither change allowed
            // to overshoot vWant.
            double rate = vWant > VisV ? UpAccelAt(VisV) : DownAccel;
            double maxStep = rate * dt;
            VisV = vWant > VisV ? Math.Min(vWant, VisV + maxStep) : Math.Max(vWant, VisV - maxStep);
            VisD += VisV * dt;
            return VisD;
        }

        /// <summary>
        /// Acceleration shrinks with speed. At v 4 it is 12/4 = 3, below v 2 it is capped at 6, and
        /// above v 8 it is floored at 1.5.
        /// </summary>
        public static double UpAccelAt(double v)
            => Math.Min(UpAccelMax, Math.Max(UpAccelMin, SprintWkg / Math.Max(0.5, v)));

        /// <summary>
        /// Adds hysteresis: medium is entered above threshold+1 and left at or below threshold-2.
        /// With a threshold of 20 it switches on above 21 and off at 18 or below.
        /// </summary>
        public static bool LegsMedium(bool medium, double kmh, double threshold)
            => medium ? kmh > threshold - 2 : kmh > threshold + 1;
    }

    /// <summary>
    /// Flat ride-option settings, where *_on fields act as switches and *_def fields as defaults.
    /// Sanitized returns a bounded copy and leaves this instance unchanged.
    /// </summary>
    [System.Serializable]
    public class RideOptsCfg
    {
        public int ro_v;
        public int ro_screen = 1;
        public int ro_diff_on = 1, ro_diff_min, ro_diff_def = 100, ro_diff_max = 100;
        public int ro_erg_on = 1, ro_erg_def = 1;
        public int ro_solo_on = 1, ro_solo_def;
        public int ro_cda_on;
        public float ro_cda_min = 0.25f, ro_cda_max = 0.45f;
        public int ro_bots_on = 1, ro_bots_def;
        public int ro_group_max = 8, ro_group_def_n = 3;
        public int ro_ghost_on = 1;
        public int ro_seg_on = 1, ro_seg_def = 1;
        public int ro_start_on = 1;
        public int ro_kilka_on = 1;
        public int ro_gearfast_on = 1, ro_gearfast_def;
        public float ro_gearfast_k = 1f;
        public int ro_gearfast_ms = 1500;
        public int ro_gearstep_on = 1, ro_gearstep_def = 2;
        public float ro_gearstep_p1 = 6, ro_gearstep_p2 = 10, ro_gearstep_p3 = 15;

        public RideOptsCfg Sanitized()
        {
            var c = (RideOptsCfg)MemberwiseClone();
            // Order matters: min is bounded first, then max is bounded from below by min, then the
            // default is bounded between them. Each is rounded to a multiple of 5, so a min of 7
            // becomes 5.
            c.ro_diff_min = Step5(Clamp(c.ro_diff_min, 0, 100));
            c.ro_diff_max = Step5(Clamp(c.ro_diff_max, c.ro_diff_min, 150));
            c.ro_diff_def = Step5(Clamp(c.ro_diff_def, c.ro_diff_min, c.ro_diff_max));
            // The CdA limits fall into separate ranges (0.18–0.35 and 0.35–0.60) and are rounded
            // to two decimals. NaN goes to the lower bound.
            c.ro_cda_min = (float)RideOpts.Round2(Clamp(c.ro_cda_min, 0.18, 0.35));
            c.ro_cda_max = (float)RideOpts.Round2(Clamp(c.ro_cda_max, 0.35, 0.60));
            // A flag that is neither 0 nor 1 falls back to that field's usual default.
            if (c.ro_bots_def != 0 && c.ro_bots_def != 1) c.ro_bots_def = 0;
            c.ro_group_max = Clamp(c.ro_group_max, 1, 8);
            // The default group size is bounded by the already-sanitized maximum.
            c.ro_group_def_n = Clamp(c.ro_group_def_n, 1, c.ro_group_max);
            if (c.ro_seg_def != 0 && c.ro_seg_def != 1) c.ro_seg_def = 1;
            if (c.ro_start_on != 0 && c.ro_start_on != 1) c.ro_start_on = 1;
            if (c.ro_kilka_on != 0 && c.ro_kilka_on != 1) c.ro_kilka_on = 1;
            if (c.ro_gearfast_on != 0 && c.ro_gearfast_on != 1) c.ro_gearfast_on = 1;
            c.ro_gearfast_def = Gears.ClampGearFastLevel(c.ro_gearfast_def);
            c.ro_gearfast_k = (float)Gears.ClampGearFastK(c.ro_gearfast_k);
            c.ro_gearfast_ms = Gears.ClampGearFastMs(c.ro_gearfast_ms);
            if (c.ro_gearstep_on != 0 && c.ro_gearstep_on != 1) c.ro_gearstep_on = 1;
            c.ro_gearstep_def = Gears.ClampGearStepLevel(c.ro_gearstep_def);
            c.ro_gearstep_p1 = (float)Gears.ClampGearStepPct(c.ro_gearstep_p1, 1);
            c.ro_gearstep_p2 = (float)Gears.ClampGearStepPct(c.ro_gearstep_p2, 2);
            c.ro_gearstep_p3 = (float)Gears.ClampGearStepPct(c.ro_gearstep_p3, 3);
            return c;
        }

        private static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);
        private static double Clamp(double v, double lo, double hi)
            => double.IsNaN(v) ? lo : (v < lo ? lo : (v > hi ? hi : v));
        private static int Step5(int v) => (int)(Gears.JsRound(v / 5.0) * 5.0);
    }

    public struct RideOptsState
    {
        public int DiffPct;
        public bool Erg, Solo;
        public double Cda;
        public RideBots Bots;
        public int GroupN;
        public string GhostRide;
        public bool SegsOff;
        public double StartM;
        public RideStartMode StartMode;
        public string[] Trasy;
        public int GearFast;
        public int GearStep;

        /// <summary>
        /// Multi-route mode needs at least two routes.
        /// </summary>
        public bool NaKilkuTrasach => Trasy != null && Trasy.Length >= 2;
        public bool StandardCda => RideOpts.IsStandardCda(Cda);
        /// <summary>
        /// A ride counts for segments only with standard CdA and segments left on.
        /// </summary>
        public bool CountsForSegments => StandardCda && !SegsOff;

        /// <summary>
        /// Ghost mode without a ride id is reported as Off.
        /// </summary>
        public RideBots EffectiveBots
            => Bots == RideBots.Ghost
                ? (!string.IsNullOrEmpty(GhostRide) ? RideBots.Ghost : RideBots.Off)
                : Bots;

        public override string ToString()
        {
            // The invariant culture keeps '.' as the decimal separator regardless of system
            // locale.
            var inv = CultureInfo.InvariantCulture;
            return $"podjazdy {DiffPct}% · ERG {(Erg ? "wł." : "wył.")} · skupienie {(Solo ? "wł." : "wył.")} · " +
                   $"CdA {Cda.ToString("0.000", inv)} · boty {EffectiveBots}" +
                   (EffectiveBots == RideBots.Group ? $" ({GroupN})" :
                    EffectiveBots == RideBots.Ghost ? $" ({GhostRide})" : "") +
                   $" · odcinki {(SegsOff ? "wył." : "wszystkie")}" +
                   (StartM > 0 ? $" · start {StartM.ToString("0", inv)} m ({StartMode})" : "") +
                   (NaKilkuTrasach ? " · kilka tras: " + string.Join(" > ", Trasy) : "") +
                   (GearFast == 2 ? " · biegi: bardzo szybka reakcja" :
                    GearFast == 1 ? " · biegi: szybka reakcja" : "") +
                   (GearStep >= 1 && GearStep <= 3 ? " · krok biegu: " + Gears.GEAR_STEP_NAMES[GearStep] : "");
        }
    }
}
