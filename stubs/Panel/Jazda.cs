// Stand-in ride: a simulated rider on the stand-in trainer; telemetry each second, recording and totals.
using System.Text.Json.Nodes;
using GarvoRia;

namespace Panel;

sealed class Jazda
{
    const double G = 9.81, Rho = 1.225, Crr = 0.005, RowerKg = 8, Obwod = 2.1, KadencjaCel = 88, KadencjaErg = 90;
    public readonly JsonObject Cfg;
    public readonly bool Etap;
    public readonly List<FitWriter.Sample> Probki = new();
    public readonly HashSet<(string seg, int pass)> Odcinki = new();   // odcinki uzbrojone przez grę (segarm)
    public readonly DateTime Start = DateTime.UtcNow;
    public double T, D, Rd, V, P, Cad, Hr = -1, Ascent, Grade, ErgW, P3;
    public int Gear = 12, FtpMark;
    public bool Hold, Pauza, Finished, ErgOn;
    public long RaceStartMs;
    public int Konto;       // konto Ligi zalogowane na starcie jazdy: jazda odłożona bez sesji idzie na nie
    public Jazda Czesc;     // seria tras: ostatnia dołączona część, na której jazda się skończyła
    readonly double[] prof;
    readonly double krok, dl, leadIn, finishM, kg, cda, diff;
    readonly bool loop;
    readonly Queue<double> ostatnie = new();

    public Jazda(JsonObject cfg, bool etap)
    {
        Cfg = cfg ?? new JsonObject();
        Etap = etap;
        Hold = etap;
        prof = (Cfg["profile"] as JsonArray)?.Select(n => (double)n).ToArray() ?? Array.Empty<double>();
        krok = Num("profileStep", 20);
        dl = Num("lengthM", 0);
        leadIn = Num("leadInM", 0);
        loop = Cfg["loop"]?.GetValue<bool>() ?? true;
        finishM = Num("finishM", 0);
        kg = Num("kg", 75);
        cda = Num("cda", 0.35);
        diff = Num("diff", 100) / 100.0;
        D = Num("startM", 0);
    }

    public double Num(string k, double def) => Cfg[k] is JsonValue v && v.TryGetValue(out double x) ? x : def;
    public string Str(string k) => Cfg[k]?.ToString() ?? "";
    public bool Bieg => Str("sport") == "run";
    public bool Solo => Cfg["solo"]?.GetValue<bool>() ?? false;
    // Kroki/min biegacza przy danej prędkości (10 km/h: 164).
    public static double Kroki(double kmh) => kmh > 0 ? Math.Round(140 + 2.4 * kmh) : 0;
    public double Kg => kg;
    // Metr trasy, na którym jest zawodnik (na pętli: w jej obrębie).
    public double NaTrasie => loop && dl > leadIn + 1 && D >= dl ? leadIn + (D - leadIn) % (dl - leadIn) : D;

    double Wys(double x)
    {
        if (prof.Length == 0) return 0;
        if (loop && dl > leadIn + 1 && x >= dl) x = leadIn + (x - leadIn) % (dl - leadIn);
        double i = Math.Clamp(x / krok, 0, prof.Length - 1);
        int a = (int)i, b = Math.Min(a + 1, prof.Length - 1);
        return prof[a] + (prof[b] - prof[a]) * (i - a);
    }

    double Opor(double v, double nachylenie) => Crr * (kg + RowerKg) * G + (kg + RowerKg) * G * nachylenie + 0.5 * Rho * cda * v * v;

    // Prędkość, przy której moc równoważy opory (bisekcja 0–40 m/s).
    double Rownowaga(double moc, double nachylenie)
    {
        double lo = 0, hi = 40;
        for (int i = 0; i < 50; i++) { double m = (lo + hi) / 2; if (Opor(m, nachylenie) * m < moc) lo = m; else hi = m; }
        return (lo + hi) / 2;
    }

    /// <summary>Jedna sekunda jazdy. zrodlo: trenażer (albo bieżnia) podaje dane; hrOn: pas HR połączony; biegKmh: prędkość z czujnika biegu.</summary>
    public JsonObject Krok(bool zrodlo, bool hrOn, double biegKmh)
    {
        // Bieg stoi, póki czujnik podaje 0 km/h: przed startem „start”, potem pauza do ruszenia.
        string powod = Hold ? "start" : !zrodlo ? "signal" : Pauza ? "manual" : Bieg && biegKmh <= 0 ? (T > 0 ? "low_power" : "start") : "";
        bool stoi = powod != "" || Finished;
        // Trudność podjazdów (diff %) skaluje tylko wzniesienia; zjazdy zostają.
        Grade = (Wys(D + krok) - Wys(D)) / krok;
        if (Grade > 0) Grade *= diff;
        if (stoi) { V = 0; P = 0; Cad = 0; }
        else if (Bieg) { V = biegKmh / 3.6; P = 0; Cad = Kroki(biegKmh); }
        else if (ErgOn && ErgW > 0) { P = Math.Min(ErgW, 3.5 * kg); Cad = P < ErgW ? 50 : KadencjaErg; V = Rownowaga(P, Grade); }   // ponad 3,5 W/kg zawodnik nie utrzyma celu
        else
        {
            // Symulowany zawodnik kręci 88/min na wybranym biegu; opór trenażera (nachylenie) daje moc.
            double przelozenie = 1.2 * Math.Pow(4.8 / 1.2, (Gear - 1) / 23.0);
            V = KadencjaCel / 60 * przelozenie * Obwod;
            P = Opor(V, Grade) * V;
            double pMax = 3.5 * kg;
            if (P > pMax) { P = pMax; V = Rownowaga(P, Grade); }
            if (P < 0) P = 0;
            Cad = P > 0 ? V / (przelozenie * Obwod) * 60 : 0;
        }
        if (!stoi)
        {
            double h0 = Wys(D);
            D += V; Rd += V; T += 1;
            Ascent += Math.Max(0, Wys(D) - h0);
        }
        ostatnie.Enqueue(P); while (ostatnie.Count > 3) ostatnie.Dequeue();
        P3 = ostatnie.Average();
        // Tętno idzie za wysiłkiem: na rowerze za mocą, w biegu za prędkością (ok. 1 W/kg na każdy m/s).
        Hr = hrOn ? Math.Round(Math.Min(185, 92 + 0.3 * (Bieg ? kg * V : P3))) : -1;
        if (!stoi) Probki.Add(new FitWriter.Sample { t = (int)T, power = (float)P, hr = (float)Hr, cadence = (float)Cad, speed = (float)V, dist = (float)Rd, alt = (float)Wys(D) });
        double meta = finishM > 0 ? finishM : !loop && dl > 0 ? dl : 0;
        if (!Finished && meta > 0 && (finishM > 0 ? Rd : D) >= meta) Finished = true;
        double progress = finishM > 0 ? Rd / finishM : !loop && dl > 0 ? D / dl : 0;
        return new JsonObject
        {
            ["type"] = "telemetry", ["power"] = Math.Round(P), ["power3s"] = Math.Round(P3), ["cadence"] = Math.Round(Cad), ["hr"] = Hr,
            ["v"] = Math.Round(V, 3), ["d"] = Math.Round(D, 2), ["rd"] = Math.Round(Rd, 2), ["t"] = T,
            ["paused"] = stoi && !Finished, ["pauseReason"] = powod, ["finished"] = Finished, ["progress"] = Math.Clamp(progress, 0, 1),
            ["kg"] = kg, ["gear"] = Gear, ["hold"] = Hold ? 1 : 0, ["sport"] = Bieg ? "run" : "", ["cda"] = cda,
            ["grade"] = Math.Round(Grade * 100, 1), ["ascent"] = Math.Round(Ascent, 1),
            ["spm"] = Bieg ? Cad : 0, ["incline"] = Bieg ? 1.0 : 0, ["inclineOk"] = Bieg ? 1 : 0,
        };
    }

    /// <summary>Następna część serii tras dołączona do tej jazdy: próbki dalej w czasie i dystansie, sumy.</summary>
    public void Dolacz(Jazda c)
    {
        foreach (var s in c.Probki) Probki.Add(new FitWriter.Sample { t = s.t + (int)T, power = s.power, hr = s.hr, cadence = s.cadence, speed = s.speed, dist = s.dist + (float)Rd, alt = s.alt });
        T += c.T; Rd += c.Rd; Ascent += c.Ascent;
    }

    /// <summary>Podsumowanie z wysłanej telemetrii (próbki aktywnych sekund).</summary>
    public JsonObject Wynik(bool completed)
    {
        var hr = Probki.Where(s => s.hr > 0).ToList();
        var kad = Probki.Where(s => s.cadence > 0).ToList();
        int avgW = Probki.Count > 0 ? (int)Math.Round(Probki.Average(s => s.power)) : 0;
        return new JsonObject
        {
            ["type"] = "result", ["completed"] = completed, ["distanceM"] = Math.Round(Rd, 1), ["timeSec"] = T,
            ["avgW"] = avgW, ["maxW"] = Probki.Count > 0 ? (int)Probki.Max(s => s.power) : 0,
            ["avgHr"] = hr.Count > 0 ? (int)Math.Round(hr.Average(s => s.hr)) : 0, ["maxHr"] = hr.Count > 0 ? (int)hr.Max(s => s.hr) : 0,
            ["avgCadence"] = kad.Count > 0 ? (int)Math.Round(kad.Average(s => s.cadence)) : 0,
            ["wkg"] = Math.Round(avgW / kg, 2), ["ascentM"] = Math.Round(Ascent), ["sport"] = Bieg ? "run" : "",
        };
    }

    /// <summary>FIT jazdy (FitWriter gry) z próbek i podsumowania.</summary>
    public static byte[] Fit(JsonObject wynik, List<FitWriter.Sample> probki, DateTime start, bool bieg)
    {
        int I(string k) => wynik[k]?.GetValue<int>() ?? 0;
        var r = new FitWriter.Ride
        {
            samples = probki, startUtc = start, bieg = bieg,
            totalTimeSec = (float)(double)wynik["timeSec"], totalDistM = (float)(double)wynik["distanceM"],
            avgW = I("avgW"), maxW = I("maxW"), avgHr = I("avgHr") > 0 ? I("avgHr") : -1, maxHr = I("maxHr") > 0 ? I("maxHr") : -1,
            avgCad = I("avgCadence") > 0 ? I("avgCadence") : -1, maxCad = probki.Count > 0 ? (int)probki.Max(s => s.cadence) : -1,
            ascentM = (float)(double)wynik["ascentM"], calories = (int)(I("avgW") * (double)wynik["timeSec"] / 1000),
        };
        return FitWriter.Build(r);
    }
}
