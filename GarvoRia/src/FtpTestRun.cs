using System.Collections.Generic;
using GarvoRia.Ftp;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Test FTP w toku (statyczny): plan testu uzbrojony jako trening, moc z telemetrii co sekundę
    /// zegara treningu, a na koniec (odmowa na rampie, koniec 20 minut albo ZAKOŃCZ) wynik z wzoru
    /// protokołu i znacznik "ftpmark" do panelu. Po odmowie plan kończy się schłodzeniem 75 W.
    /// </summary>
    public static class FtpTestRun
    {
        public const int RozgrzewkaS = 360, KrokS = 60, KrokiRampy = 33, SchlodzenieS = 120;
        public const int Rozgrzewka20S = 1260, Wolne20S = 1200, Schlodzenie20S = 300;
        public const float SchlodzenieW = 75f;

        static WorkoutDef def;
        static readonly List<float> suma = new List<float>();
        static readonly List<int> ile = new List<int>();

        // Test trwa, dopóki jego plan jest uzbrojonym treningiem (menu po jeździe rozbraja oba).
        public static bool Active => def != null && WorkoutRun.Pending == def;
        public static FtpProtocol Protocol { get; private set; }
        public static FtpOutcome LastOutcome { get; private set; }
        public static bool Ramp => Protocol != FtpProtocol.Ftp20;
        public static bool Lite => Protocol == FtpProtocol.Lite;
        public static int StartW => Lite ? 50 : 100;
        public static int KrokW => Lite ? 15 : 20;
        /// <summary>Koniec części mierzonej (rampa albo 20 minut wolnej jazdy) na zegarze treningu.</summary>
        public static float KoniecTestuS => Ramp ? RozgrzewkaS + KrokiRampy * KrokS : Rozgrzewka20S + Wolne20S;

        public static void Begin(FtpProtocol p)
        {
            Protocol = p;
            LastOutcome = null;
            suma.Clear(); ile.Clear();
            def = BuildDef(p, FtpTest20.BaseFtp(PlayerPrefs.GetFloat("bramevel.ftp", 0f)));
            WorkoutRun.Arm(def);
            Debug.Log("[ftp] test " + p + " uzbrojony");
        }

        public static void End()
        {
            if (def == null) return;
            if (WorkoutRun.Pending == def) WorkoutRun.Disarm();
            def = null;
        }

        /// <summary>Plan testu; ftp liczy cele rozgrzewki i schłodzenia testu 20 minut.</summary>
        public static WorkoutDef BuildDef(FtpProtocol p, int ftp)
        {
            var b = new List<WorkoutBlock>();
            string nazwa;
            if (p == FtpProtocol.Ftp20)
            {
                nazwa = "TEST FTP 20 MINUT";
                int P(float f) => Mathf.RoundToInt(ftp * f);
                b.Add(Blok(WorkoutMath.BlockRampa, 600, P(0.45f), P(0.65f)));
                b.Add(new WorkoutBlock { type = WorkoutMath.BlockInterwal, reps = 3,
                    segs = new[] { Seg(60, P(1.0f)), Seg(60, P(0.55f)) } });
                b.Add(Blok(WorkoutMath.BlockStaly, 300, P(0.55f)));
                b.Add(Blok(WorkoutMath.BlockWolny, Wolne20S, 0));
                b.Add(Blok(WorkoutMath.BlockRampa, Schlodzenie20S, P(0.55f), P(0.40f)));
            }
            else
            {
                bool lite = p == FtpProtocol.Lite;
                int s0 = lite ? 50 : 100, k = lite ? 15 : 20;
                nazwa = lite ? "TEST FTP LITE" : "TEST FTP";
                b.Add(Blok(WorkoutMath.BlockRampa, RozgrzewkaS, s0 / 2, s0));
                for (int i = 0; i < KrokiRampy; i++) b.Add(Blok(WorkoutMath.BlockStaly, KrokS, s0 + i * k));
                b.Add(Blok(WorkoutMath.BlockStaly, SchlodzenieS, (int)SchlodzenieW));
            }
            return new WorkoutDef { id = "test-ftp", name = nazwa, sport = "ride", blocks = b.ToArray() };
        }

        static WorkoutSeg Seg(int dur, int w, int w2 = -1) => new WorkoutSeg { dur = dur, w = w, w2 = w2 };
        static WorkoutBlock Blok(int typ, int dur, int w, int w2 = -1) => new WorkoutBlock { type = typ, segs = new[] { Seg(dur, w, w2) } };

        /// <summary>Moc w chwili wt zegara treningu (średnia w obrębie sekundy).</summary>
        public static void Sample(float wt, float power)
        {
            if (!Active || LastOutcome != null || wt < 0f) return;
            int s = (int)wt;
            while (suma.Count <= s) { suma.Add(0f); ile.Add(0); }
            suma[s] += Mathf.Max(0f, power);
            ile[s]++;
        }

        static float Moc(int s) => s < suma.Count && ile[s] > 0 ? suma[s] / ile[s] : 0f;

        /// <summary>
        /// Kończy pomiar w chwili wt: liczy wynik, wysyła "ftpmark" przy ważnym wyniku, a rampę
        /// ucina na bieżącym progu i dokłada schłodzenie. Drugi raz nic nie robi.
        /// </summary>
        public static FtpOutcome Finish(float wt, BridgeClient bridge)
        {
            if (!Active || LastOutcome != null) return LastOutcome;
            var o = new FtpOutcome { protocol = Protocol };
            int n = Mathf.Min(suma.Count, Mathf.CeilToInt(wt));
            if (Ramp)
            {
                float tr = Mathf.Clamp(wt - RozgrzewkaS, 0f, KrokiRampy * KrokS);
                int krok = Mathf.Min(KrokiRampy - 1, (int)(tr / KrokS));
                o.minutes = (int)(tr / KrokS);
                o.lastStepW = wt > RozgrzewkaS ? StartW + krok * KrokW : 0;
                float best = 0f, okno = 0f;
                for (int s = 0; s < n; s++)
                {
                    okno += Moc(s);
                    if (s >= 60) okno -= Moc(s - 60);
                    if (s >= 59) best = Mathf.Max(best, okno / 60f);
                }
                o.best1MinW = Mathf.RoundToInt(best);
                o.valid = o.minutes >= FtpTest.MinMinutes && o.best1MinW > 0;
                o.ftpW = FtpTest.FtpFromBest(o.best1MinW);
                if (wt < KoniecTestuS) Utnij(wt, krok);
            }
            else
            {
                float jazda = Mathf.Clamp(wt - Rozgrzewka20S, 0f, Wolne20S);
                o.minutes = (int)(jazda / 60f);
                float sw = 0f; int ns = 0;
                for (int s = Rozgrzewka20S; s < Mathf.Min(n, Rozgrzewka20S + Wolne20S); s++)
                    if (s < ile.Count && ile[s] > 0) { sw += Moc(s); ns++; }
                o.avg20W = ns > 0 ? Mathf.RoundToInt(sw / ns) : 0;
                o.valid = wt >= Rozgrzewka20S + Wolne20S - 1f && o.avg20W > 0;
                o.ftpW = FtpTest20.FtpFromAvg(o.avg20W);
            }
            LastOutcome = o;
            if (o.valid && bridge != null) bridge.SendFtpMark(o.ftpW);
            Debug.Log($"[ftp] koniec testu przy {wt:F0} s: ważny={o.valid} FTP={o.ftpW} W (1 min {o.best1MinW} W, 20 min {o.avg20W} W, {o.minutes} min)");
            return o;
        }

        // Rampa po odmowie: rozgrzewka i progi do bieżącego (ucięty w chwili odmowy), potem schłodzenie.
        static void Utnij(float wt, int krok)
        {
            var b = new List<WorkoutBlock>();
            for (int i = 0; i <= krok + 1 && i < def.blocks.Length - 1; i++) b.Add(def.blocks[i]);
            int resztaS = Mathf.CeilToInt(wt) - (RozgrzewkaS + krok * KrokS);
            if (wt <= RozgrzewkaS) { b.Clear(); b.Add(Blok(WorkoutMath.BlockRampa, Mathf.Max(1, Mathf.CeilToInt(wt)), StartW / 2, StartW)); }
            else b[b.Count - 1] = Blok(WorkoutMath.BlockStaly, Mathf.Max(1, resztaS), StartW + krok * KrokW);
            b.Add(Blok(WorkoutMath.BlockStaly, SchlodzenieS, (int)SchlodzenieW));
            def = new WorkoutDef { id = def.id, name = def.name, sport = def.sport, blocks = b.ToArray() };
            WorkoutRun.Arm(def);
        }
    }
}
