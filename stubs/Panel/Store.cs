// Stand-in league data: accounts, profile, stats, rides, workouts and a generic JSON file store under data/ for the WP API and the game's hosts.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarvoRia;

namespace Panel;

sealed partial class Store
{
    public readonly string Dir;
    readonly object lk = new();
    int uid;   // zalogowane konto, 0 = nikt
    public int Zalogowane => uid;
    static readonly JsonSerializerOptions Wciecia = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    public static readonly JsonSerializerOptions Zwarty = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public Store(string dir)
    {
        Dir = Path.GetFullPath(dir);
        uid = Czytaj("session.json")?["userId"]?.GetValue<int>() ?? 0;
    }

    // data/ obok Panel.csproj (także przy starcie z bin/), inaczej ./data
    public static string FindData()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "Panel.csproj"))) return Path.Combine(d.FullName, "data");
        return Path.Combine(Directory.GetCurrentDirectory(), "data");
    }

    string P(string rel) => Path.Combine(Dir, rel);
    string U(string rel) => $"users/{uid}/{rel}";

    JsonNode Czytaj(string rel)
    {
        lock (lk) return File.Exists(P(rel)) ? JsonNode.Parse(File.ReadAllText(P(rel))) : null;
    }

    void Zapisz(string rel, JsonNode n)
    {
        lock (lk)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(P(rel)));
            File.WriteAllText(P(rel), n.ToJsonString(Wciecia));
        }
    }

    JsonObject Konto(Func<JsonObject, bool> gdzie) => (Czytaj("accounts.json") as JsonArray)?.OfType<JsonObject>().FirstOrDefault(gdzie);

    JsonObject Auth(string blad)
    {
        var a = uid > 0 ? Konto(x => (int)x["userId"] == uid) : null;
        if (a == null) uid = 0;
        return new JsonObject
        {
            ["type"] = "wpauth", ["logged"] = uid > 0, ["userId"] = uid, ["displayName"] = a?["displayName"]?.ToString() ?? "",
            ["verified"] = a?["verified"]?.ToString() ?? "", ["error"] = blad ?? "",
        };
    }

    JsonObject Profil()
    {
        var p = uid > 0 ? Czytaj(U("profile.json")) as JsonObject ?? new JsonObject() : new JsonObject();
        p["type"] = "wpprofile";
        return p;
    }

    static double N(JsonObject c, string k) => c[k] is JsonValue v && v.TryGetValue(out double x) ? x : 0;

    /// <summary>Komendy konta (wp…), pogoda i wygląd; odpowiedź do nadawcy albo null.</summary>
    public JsonObject Wp(string typ, JsonObject c)
    {
        switch (typ)
        {
            case "wplogin":
            {
                string login = c["login"]?.ToString().Trim() ?? "", pass = c["pass"]?.ToString() ?? "";
                var a = Konto(x => string.Equals(x["login"]?.ToString(), login, StringComparison.OrdinalIgnoreCase)
                                || string.Equals(x["email"]?.ToString(), login, StringComparison.OrdinalIgnoreCase));
                if (a == null || a["pass"]?.ToString() != pass) { uid = 0; return Auth("Nieprawidłowy login lub hasło."); }
                uid = (int)a["userId"];
                Zapisz("session.json", new JsonObject { ["userId"] = uid });
                Console.WriteLine($"[panel] logged in as {a["login"]} ({uid})");
                return Auth(null);
            }
            case "wplogout":
                uid = 0;
                lock (lk) File.Delete(P("session.json"));
                return Auth(null);
            case "wpstatus": return Auth(null);
            case "wpprofile": return Profil();
            case "wpsetprofile":
            {
                if (uid == 0) return Profil();
                var p = Profil();
                if (N(c, "weightKg") > 0) p["profileWeight"] = N(c, "weightKg");
                if (N(c, "ftpW") > 0) p["profileFtp"] = N(c, "ftpW");
                p.Remove("type");
                Zapisz(U("profile.json"), p);
                return Profil();
            }
            case "wpsetheight":
            {
                var o = new JsonObject { ["type"] = "wpheight", ["ok"] = false };
                int cm = (int)N(c, "cm");
                if (uid == 0) { o["reason"] = "not_logged"; return o; }
                if (cm < 140 || cm > 215) { o["reason"] = "range"; return o; }
                var p = Profil(); p.Remove("type");
                double mial = p["profileHeight"] is JsonValue h && h.TryGetValue(out double x) ? x : 0;
                // Konto z zablokowanym wzrostem zostaje przy swoim.
                bool zablokowany = (p["heightLocked"]?.GetValue<int>() ?? 0) == 1 && mial > 0;
                if (!zablokowany) { p["profileHeight"] = cm; p["heightLocked"] = 1; Zapisz(U("profile.json"), p); }
                o["ok"] = true; o["profileHeight"] = zablokowany ? mial : cm; o["heightLocked"] = zablokowany ? 1 : 0;
                return o;
            }
            case "wpstats": return Statystyki();
            case "wpfit":
            {
                var o = new JsonObject { ["type"] = "wpfit", ["ok"] = false, ["rideId"] = c["rideId"]?.ToString() ?? "" };
                string id = Bezpieczna(c["rideId"]?.ToString());
                var r = uid > 0 && id != null ? Czytaj(U($"rides/{id}.json")) as JsonObject : null;
                if (uid == 0) o["reason"] = "not_logged";
                else if (r?["samples"] is not JsonArray s || s.Count == 0) o["reason"] = "no_fit";
                else
                {
                    var probki = s.OfType<JsonArray>().Select(a => new FitWriter.Sample
                    {
                        t = (int)a[0], power = (float)a[1], hr = (float)a[2], cadence = (float)a[3], speed = (float)a[4], dist = (float)a[5], alt = (float)a[6],
                    }).ToList();
                    string gdzie = P($"fit/{id}.fit");
                    Directory.CreateDirectory(Path.GetDirectoryName(gdzie));
                    File.WriteAllBytes(gdzie, Jazda.Fit(r, probki, DateTime.Parse(r["startUtc"].ToString(), Inv, DateTimeStyles.RoundtripKind), r["sport"]?.ToString() == "run"));
                    o["ok"] = true; o["where"] = gdzie;
                }
                return o;
            }
            case "wpworkouts":
                if (uid == 0) return new JsonObject { ["type"] = "wpworkouts", ["wkReason"] = "not_logged" };
                return new JsonObject { ["type"] = "wpworkouts", ["wkJson"] = (Czytaj(U("workouts.json")) ?? new JsonObject { ["items"] = new JsonArray() }).ToJsonString(Zwarty) };
            case "wpworkoutssave":
            {
                if (uid == 0) return new JsonObject { ["type"] = "wpworkoutssave", ["wkOk"] = false, ["wkError"] = "niezalogowany" };
                Zapisz(U("workouts.json"), JsonNode.Parse(c["json"]?.ToString() ?? "{}"));
                return new JsonObject { ["type"] = "wpworkoutssave", ["wkOk"] = true };
            }
            case "weather":
            {
                var w = Czytaj("weather.json") as JsonObject ?? new JsonObject { ["error"] = "brak danych pogody" };
                w["type"] = "weather";
                return w;
            }
            case "look":
                if (uid > 0 && c["look"] != null) Zapisz(U("look.json"), c["look"].DeepClone());
                return null;
        }
        Console.WriteLine("[panel] unknown command " + typ);
        return null;
    }

    /// <summary>Statystyki konta liczone z zapisanych jazd (XP 10/km od 500 m i 60 s jak w grze, dni, ostatnie, tydzień od poniedziałku).</summary>
    JsonObject Statystyki()
    {
        var o = new JsonObject { ["type"] = "wpstats" };
        if (uid == 0) return o;
        var jazdy = new List<JsonObject>();
        if (Directory.Exists(P(U("rides"))))
            foreach (var f in Directory.GetFiles(P(U("rides")), "*.json")) if (JsonNode.Parse(File.ReadAllText(f)) is JsonObject j) jazdy.Add(j);
        jazdy = jazdy.OrderByDescending(j => j["date"]?.ToString()).ToList();
        DateTime pon = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
        double xp = 0, runXp = 0;
        var tydz = new Dictionary<bool, (double[] min, double czas, double dyst, double kcal)> { [false] = (new double[7], 0, 0, 0), [true] = (new double[7], 0, 0, 0) };
        foreach (var j in jazdy)
        {
            bool bieg = j["sport"]?.ToString() == "run";
            double km = N(j, "distanceM") / 1000, sec = N(j, "timeSec");
            double pkt = km >= 0.5 && sec >= 60 ? km * 10 : 0;   // krótszej gra nie zalicza (RideLog.Record)
            if (bieg) runXp += pkt; else xp += pkt;
            if (DateTime.TryParse(j["date"]?.ToString(), Inv, DateTimeStyles.None, out var d) && d.Date >= pon)
            {
                var t = tydz[bieg];
                t.min[(d.Date - pon).Days % 7] += sec / 60;
                tydz[bieg] = (t.min, t.czas + sec, t.dyst + N(j, "distanceM"), t.kcal + N(j, "kcal"));
            }
        }
        o["stXp"] = Math.Round(xp); o["stRunXp"] = Math.Round(runXp); o["stLevel"] = 1 + (int)(xp / 1000);
        o["stDays"] = jazdy.Select(j => (j["date"]?.ToString() ?? "").Split(' ')[0]).Distinct().Count();
        o["stRides"] = jazdy.Count(j => j["sport"]?.ToString() != "run"); o["stRunRides"] = jazdy.Count(j => j["sport"]?.ToString() == "run");
        o["stRecent"] = new JsonArray(jazdy.Take(10).Select(j => (JsonNode)new JsonObject
        {
            ["name"] = j["name"]?.ToString(), ["km"] = Math.Round(N(j, "distanceM") / 1000, 2), ["sec"] = N(j, "timeSec"), ["avgW"] = (int)N(j, "avgW"),
            ["date"] = j["date"]?.ToString(), ["rideId"] = j["rideId"]?.ToString(), ["fit"] = j["samples"] is JsonArray ? 1 : 0, ["sport"] = j["sport"]?.ToString(),
            ["pace"] = j["sport"]?.ToString() == "run" && N(j, "distanceM") > 0 ? (int)(N(j, "timeSec") / (N(j, "distanceM") / 1000)) : 0,
        }).ToArray());
        o["stEvents"] = Czytaj(U("events.json")) ?? new JsonArray();
        o["stWeekStart"] = pon.ToString("yyyy-MM-dd");
        foreach (var (bieg, pre) in new[] { (false, "stWeek"), (true, "stRunWeek") })
        {
            var t = tydz[bieg];
            o[pre + "Min"] = new JsonArray(t.min.Select(m => (JsonNode)Math.Round(m, 1)).ToArray());
            o[pre + "Time"] = t.czas; o[pre + "Dist"] = Math.Round(t.dyst); o[pre + "Kcal"] = Math.Round(t.kcal);
        }
        return o;
    }

    /// <summary>Decyzja po jeździe: opinia do pliku, eksport FIT, zapis na konto (niezalogowany: not_logged).</summary>
    public JsonObject ZapiszJazde(Jazda j, JsonObject wynik, bool zapis, bool eksport, string opinia, string tytul, string fitPath)
    {
        if (!string.IsNullOrWhiteSpace(opinia))
            lock (lk) File.AppendAllText(P("feedback.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm} user {uid}: {opinia.Replace('\n', ' ')}\n");
        string id = j.Start.ToString("yyyyMMddHHmmss");
        if (eksport)
        {
            string gdzie = string.IsNullOrEmpty(fitPath) ? P($"fit/{id}.fit") : fitPath;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(gdzie)));
            File.WriteAllBytes(gdzie, Jazda.Fit(wynik, j.Probki, j.Start, j.Bieg));
            Console.WriteLine("[panel] FIT -> " + gdzie);
        }
        if (!zapis) return null;
        var o = new JsonObject { ["type"] = "wpresult", ["ok"] = false };
        if (uid == 0) { o["reason"] = "not_logged"; return o; }
        bool byla = File.Exists(P(U($"rides/{id}.json")));
        var r = (JsonObject)wynik.DeepClone();
        r.Remove("type");
        var k = j.Czesc ?? j;   // trasa i miejsce, gdzie jazda się skończyła (w serii: ostatnia część)
        r["rideId"] = id; r["name"] = string.IsNullOrEmpty(tytul) ? k.Str("routeName") : tytul; r["routeId"] = k.Str("routeId");
        r["date"] = j.Start.ToLocalTime().ToString("yyyy-MM-dd HH:mm"); r["startUtc"] = j.Start.ToString("o");
        r["startM"] = k.Num("startM", 0); r["endM"] = Math.Round(k.NaTrasie, 1); r["kg"] = j.Kg;
        r["sport"] = j.Bieg ? "run" : "bike"; r["kcal"] = Math.Round((int)wynik["avgW"] * N(wynik, "timeSec") / 1000);
        if (j.FtpMark > 0) r["ftpW"] = j.FtpMark;
        r["samples"] = new JsonArray(j.Probki.Select(s => (JsonNode)new JsonArray(s.t, s.power, s.hr, s.cadence, Math.Round(s.speed, 3), Math.Round(s.dist, 1), Math.Round(s.alt, 1))).ToArray());
        Zapisz(U($"rides/{id}.json"), r);
        o["ok"] = true; o["dedup"] = byla; o["rideId"] = id; o["segJson"] = Odcinki(j);
        return o;
    }

    /// <summary>Czasy odcinków uzbrojonych przez grę, z przejazdu (metr trasy = startM + dystans jazdy), wobec tablic Ligi; nowy rekord konta idzie na tablicę.</summary>
    string Odcinki(Jazda j)
    {
        var items = new JsonArray();
        var (st, json) = Api("GET", "ride/segments?route=" + Uri.EscapeDataString(j.Str("routeId")), null);
        var trasa = st == 200 ? JsonNode.Parse(json) as JsonObject : null;
        double petla = N(trasa ?? new JsonObject(), "loop_m"), s0 = j.Num("startM", 0);
        var slad = new List<(double t, double d)> { (0, s0) };
        slad.AddRange(j.Probki.Select(p => ((double)p.t, s0 + p.dist)));
        // Chwila przejazdu przez metr x trasy (interpolacja między sekundami); -1 = nie dojechał.
        double Chwila(double x)
        {
            for (int i = 1; i < slad.Count; i++)
                if (slad[i].d >= x && slad[i].d > slad[i - 1].d)
                    return slad[i - 1].t + Math.Max(0, x - slad[i - 1].d) / (slad[i].d - slad[i - 1].d) * (slad[i].t - slad[i - 1].t);
            return -1;
        }
        foreach (var (segId, pass) in j.Odcinki.OrderBy(o => o.pass))
        {
            var s = (trasa?["segments"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(x => x["id"]?.ToString() == segId);
            if (s == null || petla <= 0) continue;
            double a = N(s, "start_m") + pass * petla, b = N(s, "end_m") + pass * petla, ta = Chwila(a), tb = Chwila(b);
            if (a < s0 - 0.5 || ta < 0 || tb <= ta) continue;
            int ms = (int)Math.Round((tb - ta) * 1000);
            var (bs, bj) = Api("GET", $"ride/segments/{segId}/board", null);
            var lista = (bs == 200 ? JsonNode.Parse(bj)?["list"] as JsonArray : null)?.OfType<JsonObject>().ToList() ?? new();
            int moj = (int)(lista.FirstOrDefault(x => x["me"]?.GetValue<bool>() == true) is JsonObject m ? N(m, "time_ms") : N(s["me"] as JsonObject ?? new JsonObject(), "time_ms"));
            var inni = lista.Where(x => x["me"]?.GetValue<bool>() != true).Select(x => N(x, "time_ms")).ToList();
            int naj = moj > 0 ? Math.Min(moj, ms) : ms;
            var moc = j.Probki.Where(p => p.t > ta && p.t <= tb + 0.5).Select(p => (double)p.power).DefaultIfEmpty(0).Average();
            NaTablice(segId, ms, (int)Math.Round(moc), Math.Round(moc / j.Kg, 1), Math.Round((b - a) / (ms / 1000.0) * 3.6, 1));
            items.Add(new JsonObject
            {
                ["seg_id"] = segId, ["name"] = s["name"]?.ToString(), ["type"] = s["type"]?.ToString(), ["pass"] = pass, ["time_ms"] = ms,
                ["rank"] = 1 + inni.Count(t => t < naj), ["riders"] = inni.Count + 1, ["prev_best_ms"] = moj,
                ["kom_ms"] = lista.Count > 0 ? (int)lista.Min(x => N(x, "time_ms")) : 0, ["w"] = (int)Math.Round(moc), ["wkg"] = Math.Round(moc / j.Kg, 1),
                ["kmh"] = Math.Round((b - a) / (ms / 1000.0) * 3.6, 1), ["pb"] = moj > 0 && ms < moj, ["first"] = moj <= 0,
            });
        }
        return new JsonObject { ["items"] = items }.ToJsonString(Zwarty);
    }

    /// <summary>Meta etapu wysłana do Ligi: wynik trafia na listę etapu, miejsce z czasów tej listy.</summary>
    public JsonObject MetaEtapu(Jazda j, long raceMs)
    {
        string ev = Bezpieczna(j.Str("eventId")) ?? "_";
        var o = new JsonObject { ["type"] = "evfinish", ["eventId"] = j.Str("eventId"), ["ok"] = 0 };
        if (uid == 0) { o["reason"] = "not_logged"; return o; }
        var lista = Czytaj($"events/{ev}/results.json") as JsonArray ?? new JsonArray();
        double czas = raceMs / 1000.0;
        lista.Add(new JsonObject { ["uid"] = uid, ["wave"] = j.Str("waveId"), ["start_id"] = (int)j.Num("startId", 0), ["time_sec"] = czas });
        Zapisz($"events/{ev}/results.json", lista);
        var wszyscy = lista.OfType<JsonObject>().Select(x => (w: x["wave"]?.ToString(), t: N(x, "time_sec"))).ToList();
        var fala = wszyscy.Where(x => x.w == j.Str("waveId")).ToList();
        double best = wszyscy.Min(x => x.t);
        string Fmt(double s) => TimeSpan.FromSeconds(s).ToString(s >= 3600 ? @"h\:mm\:ss" : @"m\:ss", Inv);
        var resp = new JsonObject
        {
            ["ok"] = true, ["server_ms"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ["start_id"] = (int)j.Num("startId", 0),
            ["place_wave"] = 1 + fala.Count(x => x.t < czas), ["place_all"] = 1 + wszyscy.Count(x => x.t < czas),
            ["riders_wave"] = fala.Count, ["riders_all"] = wszyscy.Count, ["time_sec"] = czas, ["time_str"] = Fmt(czas),
            ["gap_str"] = czas > best ? "+" + Fmt(czas - best) : "",
        };
        o["ok"] = 1; o["json"] = resp.ToJsonString(Zwarty);
        return o;
    }

    static string Bezpieczna(string s) => string.IsNullOrEmpty(s) || s.Contains("..") || s.IndexOfAny(new[] { '/', '\\' }) >= 0 ? null : s;

    // Ścieżka i jej warianty z jednym segmentem zastąpionym "_" (np. ride/segments/_/board dla każdego odcinka).
    static IEnumerable<string> Warianty(string p)
    {
        yield return p;
        var s = p.Split('/');
        for (int i = s.Length - 1; i >= 0; i--) { var c = (string[])s.Clone(); c[i] = "_"; yield return string.Join('/', c); }
    }

    string Znajdz(IEnumerable<string> rel) => rel.FirstOrDefault(r => File.Exists(P(r)));

    /// <summary>
    /// API Ligi przez panel: GET czyta data/users/&lt;id&gt;/api/… albo data/api/… (ścieżka[@zapytanie].json);
    /// POST odpowiada plikiem ….post.json, jeśli jest, a inaczej zapisuje treść dla konta.
    /// </summary>
    public (int, string) Api(string method, string path, string body)
    {
        string p = (path ?? "").Split('?')[0].Trim('/'), q = path != null && path.Contains('?') ? path[(path.IndexOf('?') + 1)..] : "";
        if (p.Contains("..") || q.Contains("..") || q.Contains('/')) return (400, "{\"code\":\"bad_path\"}");
        if (Wydarzenie(method, p, q, body) is (int, string) wyd) return wyd;
        if (method == "GET" && Duch(p, q) is (int, string) duch) return duch;
        string klucz = q == "" ? p : p + "@" + q;
        if (method == "GET")
        {
            if (p.StartsWith("profile/")) return Karta(p[8..]) is JsonObject karta ? (200, karta.ToJsonString(Zwarty)) : (404, "{\"code\":\"rest_user_invalid_id\",\"message\":\"brak zawodnika\"}");
            var pliki = new[] { U($"api/{klucz}.json"), $"api/{klucz}.json" }.Concat(Warianty(p).SelectMany(w => new[] { U($"api/{w}.json"), $"api/{w}.json" }));
            string f = Znajdz(pliki);
            if (f == null) return (404, "{\"code\":\"rest_no_route\",\"message\":\"brak danych\"}");
            if (p == "ride/prefs") return (200, ZJazd(Czytaj(f).ToJsonString(Zwarty)));
            if (p.StartsWith("ride/segments/") && p.EndsWith("/board")) return (200, TablicaOdcinka(f));
            if (p == "ride/segments" && q.StartsWith("route=")) return (200, OdcinkiTrasy(f));
            lock (lk) return (200, File.ReadAllText(P(f)));
        }
        if (uid == 0) return (401, "{\"code\":\"not_logged\",\"message\":\"zaloguj się\"}");
        Zapisz(U($"posted/{klucz}.json"), JsonNode.Parse(string.IsNullOrEmpty(body) ? "{}" : body));
        string odp = Znajdz(Warianty(p).Select(w => $"api/{w}.post.json"));
        // Link do strony w przeglądarce (Strava, intervals.icu, plan): świeży kod dla konta, które pyta.
        if (odp != null && p.EndsWith("/link") && Czytaj(odp) is JsonObject link) { string c = Kod(p[..^5]); link["code"] = c; link["url"] = link["url"]?.ToString() + c; return (200, link.ToJsonString(Zwarty)); }
        if (odp != null) lock (lk) return (200, File.ReadAllText(P(odp)));
        var b = JsonNode.Parse(string.IsNullOrEmpty(body) ? "{}" : body) as JsonObject ?? new JsonObject();
        b["ok"] = true;
        if (p == "ride/prefs") b["tg"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();   // konto ma odtąd zapisany garaż
        Zapisz(U($"api/{klucz}.json"), b);
        return (200, "{\"ok\":true}");
    }

    /// <summary>
    /// Hosty, które gra woła sama (WEB_HOST_REDIRECT, nagłówek X-Original-Host): GET z data/web/&lt;host&gt;/ścieżka[.json]
    /// (pobieranie /download/… z data/downloads/), POST/PUT zapisywane w data/posted/&lt;host&gt;/.
    /// </summary>
    public async Task Http(HttpContext ctx)
    {
        string host = ctx.Request.Headers["X-Original-Host"].FirstOrDefault() ?? ctx.Request.Host.Host;
        host = Bezpieczna(host.Split(':')[0]) ?? "_";
        string p = Uri.UnescapeDataString(ctx.Request.Path.Value ?? "").Trim('/');
        if (p.Contains("..")) { ctx.Response.StatusCode = 400; return; }
        if (HttpMethods.IsGet(ctx.Request.Method) || HttpMethods.IsHead(ctx.Request.Method))
        {
            // Serwer świata i trasy: zawodnicy, których panel ma; karta zawodnika z jego konta (nieznany: 404).
            var karta = p.StartsWith("wp-json/bramevel/v1/profile/") ? Karta(p[28..]) : null;
            if (p == "status" || karta != null) { ctx.Response.ContentType = "application/json; charset=utf-8"; await ctx.Response.WriteAsync(karta?.ToJsonString(Zwarty) ?? Status()); return; }
            if (p.StartsWith("wp-json/bramevel/v1/profile/")) { ctx.Response.StatusCode = 404; return; }
            string f = p.StartsWith("download/") ? Znajdz(new[] { "downloads/" + p["download/".Length..] })
                : Znajdz(Warianty(p).SelectMany(w => new[] { $"web/{host}/{w}", $"web/{host}/{w}.json" }));
            if (f == null) { ctx.Response.StatusCode = 404; return; }
            string ext = Path.GetExtension(f);
            ctx.Response.ContentType = ext == ".json" ? "application/json; charset=utf-8" : ext == ".png" ? "image/png" : ext == ".jpg" ? "image/jpeg" : ext == ".mp3" ? "audio/mpeg" : "application/octet-stream";
            if (!f.StartsWith("downloads/")) { await ctx.Response.SendFileAsync(P(f)); return; }
            // Paczki idą w tempie łącza domowego (ok. 3 MB/s): pobieranie trwa, da się je przerwać.
            using var fs = File.OpenRead(P(f));
            ctx.Response.ContentLength = fs.Length;
            var buf = new byte[65536];
            try { for (int n; (n = await fs.ReadAsync(buf)) > 0; await Task.Delay(20)) await ctx.Response.Body.WriteAsync(buf.AsMemory(0, n), ctx.RequestAborted); }
            catch (Exception e) when (e is OperationCanceledException || e is IOException) { }
            return;
        }
        using var rd = new StreamReader(ctx.Request.Body);
        string tresc = await rd.ReadToEndAsync();
        string cel = P($"posted/{host}/{p}.json");
        lock (lk) { Directory.CreateDirectory(Path.GetDirectoryName(cel)); File.WriteAllText(cel, tresc); }
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync("{\"ok\":true}");
    }
}
