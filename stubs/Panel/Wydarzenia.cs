// Stand-in league events: list, sign-up, unlock codes, join, DNF and boards from data/events.json, per-account state and results under data/.
using System.Text.Json.Nodes;

namespace Panel;

partial class Store
{
    static readonly long Start = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 60000 + 1) * 60000;   // fale „start_in_min” liczone od tej minuty
    static long Teraz => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    int kod = 0;   // kody stron w przeglądarce (logowanie, Strava, intervals.icu, plan) wydane w tej sesji panelu

    static (int, string) J(int st, JsonObject o) => (st, o.ToJsonString(Zwarty));
    static (int, string) Blad(int st, string code, string msg = "", string next = "")
        => J(st, new JsonObject { ["code"] = code, ["message"] = msg, ["data"] = new JsonObject { ["status"] = st, ["next_wave"] = next } });

    IEnumerable<JsonObject> Definicje() => (Czytaj("events.json") as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>();

    JsonObject Stan() => Czytaj(U("events-state.json")) as JsonObject ?? new JsonObject();

    static long StartFali(JsonObject w) => w["start_ms"] is JsonValue v && v.TryGetValue(out long ms) ? ms : Start + (long)(N(w, "start_in_min") * 60000);

    // Etykieta fali: z danych albo godzina startu (czas lokalny).
    static string Etykieta(JsonObject w) => string.IsNullOrEmpty(w["label"]?.ToString()) ? DateTimeOffset.FromUnixTimeMilliseconds(StartFali(w)).ToLocalTime().ToString("HH:mm") : w["label"].ToString();

    List<JsonObject> Wyniki(string ev) => (Czytaj($"events/{Bezpieczna(ev) ?? "_"}/results.json") as JsonArray)?.OfType<JsonObject>().ToList() ?? new();

    /// <summary>Ścieżki wydarzeń i logowania kodem; null = nie ta ścieżka.</summary>
    (int, string)? Wydarzenie(string method, string p, string q, string body)
    {
        var s = p.Split('/');
        if (method == "POST" && p == "ride/auth/device")
        {
            // Kod urządzenia: strona logowania w przeglądarce loguje konto panelu, gra pyta o stan (wpstatus).
            string c = Kod("device");
            return J(200, new JsonObject { ["ok"] = true, ["code"] = c, ["url"] = "https://account-portal.example/urzadzenie/?kod=" + c });
        }
        if (s.Length < 2 || s[0] != "ride" || s[1] != "events") return null;
        if (uid == 0) return Blad(401, "not_logged", "zaloguj się");
        var b = JsonNode.Parse(string.IsNullOrEmpty(body) ? "{}" : body) as JsonObject ?? new JsonObject();
        var stan = Stan();
        bool Zapisany(string id) => stan[id]?["signed"]?.GetValue<int>() == 1;
        if (method == "GET" && s.Length == 2) return Lista(stan);
        if (method == "POST" && s.Length == 3 && s[2] == "unlock")
        {
            string kodWp = new string((b["code"]?.ToString() ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            var ev = Definicje().FirstOrDefault(e => (e["code"]?.ToString() ?? "").ToUpperInvariant() == kodWp && kodWp.Length >= 4);
            if (ev == null) return Blad(404, "invalid_code");
            string id = ev["id"].ToString();
            bool bylo = Zapisany(id);
            stan[id] = new JsonObject { ["signed"] = 1 };
            Zapisz(U("events-state.json"), stan);
            string pl = ev["platforms"]?.ToString() ?? "";
            return J(200, new JsonObject { ["ok"] = true, ["server_ms"] = Teraz, ["already"] = bylo ? 1 : 0, ["signed"] = 1, ["event_id"] = id,
                ["label"] = ev["label"]?.ToString(), ["platform_ok"] = pl == "" || pl.Split(',').Contains(b["platform"]?.ToString()) ? 1 : 0, ["msg"] = "Jesteś zapisany." });
        }
        if (s.Length < 4) return Blad(404, "rest_no_route");
        var d = Definicje().FirstOrDefault(e => e["id"]?.ToString() == s[2]);
        if (d == null || !Widac(d, stan)) return Blad(404, "not_found", "Nie ma takiego wydarzenia.");
        string eid = s[2];
        switch (method + " " + s[3])
        {
            case "POST signup":
            {
                if (d["signup"]?.ToString() != "game" && !Zapisany(eid)) return Blad(403, "signup_closed", "Na to wydarzenie nie zapiszesz się w grze.");
                bool bylo = Zapisany(eid);
                stan[eid] = new JsonObject { ["signed"] = 1 };
                Zapisz(U("events-state.json"), stan);
                return J(200, new JsonObject { ["ok"] = true, ["server_ms"] = Teraz, ["already"] = bylo ? 1 : 0, ["msg"] = bylo ? "Już jesteś zapisany." : "Zapisano." });
            }
            case "POST unsignup":
            {
                if (d["signup"]?.ToString() != "game") return Blad(403, "unsignup_closed", "Z tego wydarzenia wypisuje organizator.");
                bool bylo = Zapisany(eid);
                stan.Remove(eid);
                Zapisz(U("events-state.json"), stan);
                return J(200, new JsonObject { ["ok"] = true, ["server_ms"] = Teraz, ["removed"] = bylo ? 1 : 0, ["msg"] = bylo ? "Wypisano." : "" });
            }
            case "POST join":
            {
                if (!Zapisany(eid)) return Blad(403, "not_signed", "Nie jesteś zapisany na to wydarzenie.");
                var fale = (d["waves"] as JsonArray)?.OfType<JsonObject>().ToList() ?? new();
                var w = fale.FirstOrDefault(x => x["id"]?.ToString() == b["wave_id"]?.ToString());
                long now = Teraz;
                string nast = fale.Where(x => StartFali(x) - (long)N(d, "grid_open_sec") * 1000 > now).Select(Etykieta).FirstOrDefault() ?? "";
                if (w == null) return Blad(404, "no_wave", "Nie ma takiej fali.", nast);
                long st = StartFali(w);
                if (now < st - (long)N(d, "grid_open_sec") * 1000 || now > st + (long)N(d, "late_join_sec") * 1000) return Blad(409, "wave_closed", "", nast);
                var starty = Czytaj($"events/{Bezpieczna(eid)}/starts.json") as JsonArray ?? new JsonArray();
                if (N(w, "limit") > 0 && starty.OfType<JsonObject>().Count(x => x["wave"]?.ToString() == w["id"]?.ToString()) >= N(w, "limit")) return Blad(409, "wave_full", "", nast);
                int startId = starty.Count + 1;
                starty.Add(new JsonObject { ["start_id"] = startId, ["uid"] = uid, ["wave"] = w["id"]?.ToString(), ["at"] = now });
                Zapisz($"events/{Bezpieczna(eid)}/starts.json", starty);
                return J(200, new JsonObject { ["ok"] = true, ["server_ms"] = now, ["start_id"] = startId, ["start_ms"] = st, ["wave_id"] = w["id"]?.ToString(),
                    ["wave_label"] = Etykieta(w), ["room"] = $"ev:{eid}:{w["id"]}", ["route_id"] = d["route_id"]?.ToString(), ["finish_m"] = N(d, "finish_m"),
                    ["finish_laps"] = N(d, "finish_laps"), ["kg_locked"] = 0, ["cda"] = 0, ["late"] = now > st ? 1 : 0, ["late_ms"] = Math.Max(0, now - st) });
            }
            case "POST dnf":
            {
                var dnf = Czytaj($"events/{Bezpieczna(eid)}/dnf.json") as JsonArray ?? new JsonArray();
                dnf.Add(new JsonObject { ["uid"] = uid, ["start_id"] = (int)N(b, "start_id"), ["reason"] = b["reason"]?.ToString(), ["at"] = Teraz });
                Zapisz($"events/{Bezpieczna(eid)}/dnf.json", dnf);
                var start = (Czytaj($"events/{Bezpieczna(eid)}/starts.json") as JsonArray)?.OfType<JsonObject>().FirstOrDefault(x => N(x, "start_id") == N(b, "start_id"));
                var w = (d["waves"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(x => x["id"]?.ToString() == start?["wave"]?.ToString());
                bool jeszcze = w != null && Teraz <= StartFali(w) + (long)N(d, "late_join_sec") * 1000;
                return J(200, new JsonObject { ["ok"] = true, ["server_ms"] = Teraz, ["closed"] = 1, ["can_retry"] = jeszcze ? 1 : 0 });
            }
            case "GET board": return Tablica(d, q.StartsWith("wave=") ? Uri.UnescapeDataString(q[5..]) : "");
        }
        return Blad(404, "rest_no_route");
    }

    bool Widac(JsonObject d, JsonObject stan) => (d["hidden"]?.GetValue<int>() ?? 0) == 0 || stan[d["id"].ToString()]?["signed"]?.GetValue<int>() == 1;

    (int, string) Lista(JsonObject stan)
    {
        long now = Teraz;
        var lista = new JsonArray();
        foreach (var d in Definicje().Where(x => Widac(x, stan)))
        {
            var e = (JsonObject)d.DeepClone();
            string id = e["id"].ToString();
            foreach (var k in new[] { "code", "hidden", "signup" }) e.Remove(k);
            long grid = (long)N(d, "grid_open_sec") * 1000, late = (long)N(d, "late_join_sec") * 1000, cut = (long)N(d, "cutoff_sec") * 1000;
            var wyniki = Wyniki(id);
            bool zapis = stan[id]?["signed"]?.GetValue<int>() == 1, game = d["signup"]?.ToString() == "game";
            string nastepna = "";
            var stany = new List<string>();
            foreach (var w in (e["waves"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
            {
                long st = StartFali(w);
                w["label"] = Etykieta(w);
                w.Remove("start_in_min"); w.Remove("limit");
                w["start_ms"] = st;
                string s = now < st - grid ? "upcoming" : now < st ? "grid" : now < st + cut ? "racing" : "closed";
                stany.Add(s);
                w["state"] = s;
                bool moja = wyniki.Any(r => N(r, "uid") == uid && r["wave"]?.ToString() == w["id"]?.ToString());
                w["finished"] = moja ? 1 : 0;
                w["on_grid"] = 0;
                bool wejscie = now >= st - grid && now <= st + late;
                w["joinable"] = wejscie ? 1 : 0;
                if (nastepna == "" && now <= st + late) nastepna = w["id"]?.ToString();
            }
            if (string.IsNullOrEmpty(e["date"]?.ToString()) && stany.Count > 0)
                e["date"] = DateTimeOffset.FromUnixTimeMilliseconds(StartFali((JsonObject)d["waves"][0])).ToLocalTime().ToString("yyyy-MM-dd");
            e["phase"] = stany.Count == 0 || stany.All(x => x == "upcoming") ? "upcoming" : stany.All(x => x == "closed") ? "done" : "live";
            var moje = wyniki.Where(r => N(r, "uid") == uid).ToList();
            e["me"] = new JsonObject
            {
                ["signed"] = zapis ? 1 : 0, ["next_joinable_wave"] = zapis ? nastepna : "", ["can_join"] = zapis && nastepna != "" ? 1 : 0,
                ["finished"] = moje.Count > 0 ? 1 : 0, ["attempts"] = moje.Count, ["kg_locked"] = 0, ["tri_status"] = "none",
                ["can_signup"] = !zapis && game ? 1 : 0, ["can_unsignup"] = zapis && game ? 1 : 0, ["signup_url"] = d["signup_url"]?.ToString() ?? "",
                ["msg"] = d["msg"]?.ToString() ?? "",
            };
            lista.Add(e);
        }
        return J(200, new JsonObject { ["ok"] = true, ["server_ms"] = now, ["events"] = lista });
    }

    (int, string) Tablica(JsonObject d, string fala)
    {
        string id = d["id"].ToString();
        var konta = (Czytaj("accounts.json") as JsonArray)?.OfType<JsonObject>().ToList() ?? new();
        // Najlepszy czas każdego zawodnika (w fali albo w całym wydarzeniu).
        var naj = Wyniki(id).Where(r => fala == "" || r["wave"]?.ToString() == fala)
            .GroupBy(r => (int)N(r, "uid")).Select(g => g.OrderBy(r => N(r, "time_sec")).First()).OrderBy(r => N(r, "time_sec")).ToList();
        double best = naj.Count > 0 ? N(naj[0], "time_sec") : 0;
        string Fmt(double s) => TimeSpan.FromSeconds(s).ToString(s >= 3600 ? @"h\:mm\:ss" : @"m\:ss");
        var rows = new JsonArray();
        int moj = -1;
        for (int i = 0; i < naj.Count; i++)
        {
            int u = (int)N(naj[i], "uid");
            if (u == uid) moj = i;
            double t = N(naj[i], "time_sec");
            rows.Add(new JsonObject { ["uid"] = u, ["st"] = "fin", ["me"] = u == uid ? 1 : 0, ["cells"] = new JsonArray((i + 1).ToString(),
                konta.FirstOrDefault(a => (int)a["userId"] == u)?["displayName"]?.ToString() ?? "Zawodnik " + u, Fmt(t), i == 0 ? "—" : "+" + Fmt(t - best)) });
        }
        var w = (d["waves"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(x => x["id"]?.ToString() == fala);
        return J(200, new JsonObject
        {
            ["ok"] = true, ["server_ms"] = Teraz, ["updated_ms"] = Teraz, ["title"] = w != null ? "FALA " + Etykieta(w) : "GENERALNA", ["wave"] = fala,
            ["refresh_sec"] = 30, ["my_index"] = moj,
            ["columns"] = new JsonArray(Kol("place", "#", 6, "r"), Kol("name", "ZAWODNIK", 30, "l"), Kol("time", "CZAS", 12, "r"), Kol("gap", "STRATA", 12, "r")),
            ["rows"] = rows,
        });
    }

    static JsonObject Kol(string k, string l, float w, string a) => new() { ["key"] = k, ["label"] = l, ["w"] = w, ["align"] = a };
}
