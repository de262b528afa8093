// Stand-in league answers computed from the accounts and their rides: rider cards, link codes and the browser page,
// the offered game update, riders online, account prefs (last route and places) and segment boards.
using System.Text.Json.Nodes;

namespace Panel;

partial class Store
{
    public int Gry;                 // gry połączone z panelem
    public string Trasa = "";       // trasa jazdy w toku ("" = brak)
    readonly Dictionary<string, (int uid, string co)> kody = new();

    /// <summary>Wersja gry, którą panel ma do pobrania (update.json: version, files, mb, panelUpdate).</summary>
    public JsonObject Aktualizacja() => Czytaj("update.json") as JsonObject;

    /// <summary>Karta zawodnika (/profile/{id}) z profilu jego konta; null = nie ma takiego konta.</summary>
    JsonObject Karta(string id)
    {
        if (!int.TryParse(id, out int n) || Konto(x => (int)x["userId"] == n) is not JsonObject a || Czytaj($"users/{n}/profile.json") is not JsonObject p) return null;
        var konta = (Czytaj("accounts.json") as JsonArray).OfType<JsonObject>().Select(x => N(Czytaj($"users/{x["userId"]}/profile.json") as JsonObject ?? new JsonObject(), "profilePoints")).ToList();
        var starty = (Czytaj($"users/{n}/events.json") as JsonArray)?.OfType<JsonObject>().ToList() ?? new();
        string T(string k) => N(p, k) > 0 ? N(p, k).ToString(Inv) : "";
        return new JsonObject
        {
            ["user_id"] = n, ["display_name"] = p["profileName"]?.ToString() ?? a["displayName"]?.ToString(), ["gender"] = p["profileGender"]?.ToString() ?? "",
            ["city"] = p["profileCity"]?.ToString() ?? "", ["wzrost"] = T("profileHeight"), ["weight"] = T("profileWeight"), ["ftp"] = T("profileFtp"),
            ["klub"] = p["profileClub"]?.ToString() ?? "", ["punkty"] = (int)N(p, "profilePoints"), ["avatar_url"] = p["profileAvatar"]?.ToString() ?? "",
            ["stats"] = new JsonObject
            {
                ["pozycja"] = 1 + konta.Count(x => x > N(p, "profilePoints")), ["total_users"] = konta.Count, ["starty"] = starty.Count,
                ["starty_year"] = starty.Count(e => (e["date"]?.ToString() ?? "").StartsWith(DateTime.Today.Year.ToString())),
            },
        };
    }

    /// <summary>Świeży kod dla strony w przeglądarce (logowanie urządzenia, Strava, intervals.icu, plan) zapamiętany z kontem, które pytało.</summary>
    string Kod(string co)
    {
        string c = $"GR{++kod:00}-{Random.Shared.Next(1000, 9999)}";
        kody[c] = (uid, co);
        return c;
    }

    /// <summary>Linia „browser KOD [LOGIN HASŁO]”: strona w przeglądarce kończy kod — logowanie urządzenia loguje konto, Strava/intervals łączą konto, które pytało.</summary>
    public string Przegladarka(string c, string login, string pass)
    {
        if (!kody.TryGetValue(c, out var k)) return "no such code";
        if (k.co == "device")
        {
            var a = Konto(x => string.Equals(x["login"]?.ToString(), login, StringComparison.OrdinalIgnoreCase) || string.Equals(x["email"]?.ToString(), login, StringComparison.OrdinalIgnoreCase));
            if (a == null || a["pass"]?.ToString() != pass) return "wrong login or password";
            uid = (int)a["userId"];
            Zapisz("session.json", new JsonObject { ["userId"] = uid });
        }
        else if (k.co != "ride/plan")
        {
            var st = Czytaj($"api/{k.co}/status.json") as JsonObject ?? new JsonObject { ["ok"] = true };
            st["connected"] = 1; st["athlete"] = Konto(x => (int)x["userId"] == k.uid)?["displayName"]?.ToString() ?? "";
            Zapisz($"users/{k.uid}/api/{k.co}/status.json", st);
        }
        kody.Remove(c);
        return $"{c} done ({k.co})";
    }

    /// <summary>Zawodnicy świata z world.json (bez zalogowanego konta) i gry połączone z panelem: liczba i pokoje tras.</summary>
    public int Online() => Gry + Swiatowi().Count;

    List<JsonObject> Swiatowi() => (Czytaj("world.json") as JsonArray)?.OfType<JsonObject>().Where(r => (int)r["userId"] != uid).ToList() ?? new();

    string Status()
    {
        var pokoje = new JsonObject();
        foreach (var g in Swiatowi().Select(r => r["route"]?.ToString()).Append(Trasa).Where(t => !string.IsNullOrEmpty(t)).GroupBy(t => t)) pokoje[g.Key] = g.Count();
        return new JsonObject { ["ok"] = true, ["riders"] = Online(), ["rooms"] = pokoje }.ToJsonString(Zwarty);
    }

    /// <summary>Ustawienia konta: ostatnia trasa i, per trasa, metr trasy, gdzie skończyła się ostatnia jazda (z zapisanych jazd).</summary>
    string ZJazd(string prefs)
    {
        var o = JsonNode.Parse(prefs) as JsonObject;
        if (uid == 0 || o == null || !Directory.Exists(P(U("rides")))) return prefs;
        var jazdy = Directory.GetFiles(P(U("rides")), "*.json").Select(f => JsonNode.Parse(File.ReadAllText(f)) as JsonObject)
            .Where(j => !string.IsNullOrEmpty(j?["routeId"]?.ToString())).OrderByDescending(j => j["startUtc"]?.ToString()).ToList();
        if (jazdy.Count == 0) return prefs;
        o["trasa"] = jazdy[0]["routeId"].ToString();
        o["pozycje"] = new JsonArray(jazdy.Where(j => j["endM"] != null).GroupBy(j => j["routeId"].ToString()).Select(g => (JsonNode)new JsonObject
        {
            ["trasa"] = g.Key, ["m"] = N(g.First(), "endM"),
            ["at"] = DateTimeOffset.Parse(g.First()["startUtc"].ToString(), Inv).ToUnixTimeSeconds() + (long)N(g.First(), "timeSec"),
        }).ToArray());
        return o.ToJsonString(Zwarty);
    }

    /// <summary>Tablica odcinka: czasy zawodników (uid) od najlepszego, miejsce i „me” dla zalogowanego konta.</summary>
    string TablicaOdcinka(string plik)
    {
        var o = Czytaj(plik) as JsonObject;
        var l = (o["list"] as JsonArray).OfType<JsonObject>().OrderBy(x => N(x, "time_ms")).ToList();
        for (int i = 0; i < l.Count; i++) { l[i]["rank"] = i + 1; l[i]["me"] = uid > 0 && N(l[i], "uid") == uid; }
        o["list"] = new JsonArray(l.Select(x => x.DeepClone()).ToArray());
        o["riders"] = l.Count; o["logged"] = uid > 0;
        return o.ToJsonString(Zwarty);
    }

    /// <summary>Odcinki trasy: rekord (kom), mój czas i liczba zawodników z tablic odcinków, które je mają.</summary>
    string OdcinkiTrasy(string plik)
    {
        var o = Czytaj(plik) as JsonObject;
        o["logged"] = uid > 0;
        foreach (var s in (o["segments"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
        {
            string b = $"api/ride/segments/{s["id"]}/board.json";
            if (!File.Exists(P(b))) continue;
            var l = (JsonNode.Parse(TablicaOdcinka(b))["list"] as JsonArray).OfType<JsonObject>().ToList();
            s["riders"] = l.Count;
            s.Remove("kom"); s.Remove("me");
            if (l.Count > 0) s["kom"] = l[0].DeepClone();
            if (l.FirstOrDefault(x => x["me"]?.GetValue<bool>() == true) is JsonObject m) s["me"] = m.DeepClone();
        }
        return o.ToJsonString(Zwarty);
    }

    /// <summary>Czas odcinka z zapisanej jazdy na tablicę Ligi (nowy albo lepszy od dotychczasowego czasu konta).</summary>
    void NaTablice(string segId, int ms, int w, double wkg, double kmh)
    {
        string b = $"api/ride/segments/{segId}/board.json";
        var o = Czytaj(b) as JsonObject ?? new JsonObject { ["ok"] = true, ["list"] = new JsonArray() };
        var l = o["list"] as JsonArray;
        if (l.OfType<JsonObject>().FirstOrDefault(x => N(x, "uid") == uid) is JsonObject moj) { if (N(moj, "time_ms") <= ms) return; l.Remove(moj); }
        l.Add(new JsonObject
        {
            ["uid"] = uid, ["name"] = Konto(x => (int)x["userId"] == uid)?["displayName"]?.ToString(), ["time_ms"] = ms,
            ["time"] = $"{ms / 60000}:{ms / 1000 % 60:00},{ms / 100 % 10}", ["kmh"] = kmh, ["w"] = w, ["wkg"] = wkg, ["date"] = DateTime.Now.ToString("dd.MM.yyyy"),
        });
        Zapisz(b, o);
    }
}
