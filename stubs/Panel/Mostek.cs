// Stand-in bridge: the game's WebSocket commands, stand-in devices found by a scan, the ride loop (telemetry each second).
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using GarvoRia.Core;

namespace Panel;

/// <summary>
/// Simulates the bridge that games talk to over WebSocket. Each connection gets its own semaphore
/// so sends never interleave, and fragments are joined until end of message, parsed, and dispatched
/// by type in Komenda, which answers a failing command with an error object. A loop started by the
/// constructor wakes each second: it steps the current ride under the shared lock, broadcasts
/// telemetry and the world frame, and ends the ride once finished. On even ticks it also broadcasts
/// the devices and the online count. Koniec moves the ride, joined to any earlier series parts,
/// into ostatnia, which save hands to the store; without a signed-in account the ride waits until
/// that account signs in again.
/// </summary>
sealed class Mostek
{
    public const string Wersja = "1.1.6";
    sealed record Urz(string Id, string Rodzaj, string Nazwa, string Typ, int Poziomy = 0, bool Erg = false);
    // Urządzenia zastępcze widoczne w skanowaniu; symulator panelu zgłasza się osobno jako SIM.
    static readonly Urz[] Skan =
    {
        new("TR-01", "trainer", "GARVORIA TRAINER (STAND-IN)", "FTMS", Erg: true),
        new("HR-01", "hr", "HR STRAP (STAND-IN)", "BLE"),
        new("CAD-01", "cadence", "CADENCE SENSOR (STAND-IN)", "BLE"),
        new("TR-02", "trainer", "ICONSOLE BIKE (STAND-IN)", "FTMS", 16),
        new("TM-01", "run", "TREADMILL (STAND-IN)", "TREADMILL"),
        new("RSC-01", "run", "FOOT POD (STAND-IN)", "RSC"),
        new("ZC-01", "controller", "ZWIFT CLICK (STAND-IN)", "BLE"),
        new("ST-01", "kroki", "STEP SENSOR (STAND-IN)", "BLE"),
    };

    readonly Store store;
    readonly IHostApplicationLifetime life;
    readonly List<(WebSocket ws, SemaphoreSlim lk)> klienci = new();
    readonly Dictionary<string, string> stan = new();          // rodzaj → connected/connecting/disconnected
    readonly Dictionary<string, Urz> wybrane = new();
    bool sim;
    string ctrlMode = "", runCal = "";
    // Bieżnia, na której biegnie zastępczy biegacz (linia „treadmill KMH” na wejściu panelu); czujnik na but zaniża o 6 %.
    public double BiezniaKmh;
    const double PodWsp = 0.94;
    // Pilot biegów: jego ramki (linia „shift up|down” na wejściu panelu) czyta PilotLink.
    PilotLink pilot;
    // Jazdy z decyzją „zapisz” bez zalogowanego konta (sesja utracona): idą na konto jazdy, gdy ono znów się zaloguje.
    readonly List<(Jazda j, JsonObject wynik, string tytul)> czekajace = new();
    JsonObject cfg;
    Jazda jazda, ostatnia, seria;   // seria: dotychczasowe części serii tras, do których dołączy bieżąca
    JsonObject ostatniWynik, pobrana;
    readonly object lk = new();

    public Mostek(Store s, IHostApplicationLifetime l)
    {
        store = s; life = l;
        _ = Task.Run(Tik);
        // Zamknięcie panelu zrywa połączenia od razu (gra zobaczy zerwanie i będzie łączyć ponownie).
        life.ApplicationStopping.Register(() => { lock (lk) foreach (var k in klienci) k.ws.Abort(); });
    }

    string St(string rodzaj) => stan.TryGetValue(rodzaj, out var s) ? s : "disconnected";

    // Odczyt czujnika na but (i symulatora) z bieżni, -1 dla bieżni; prędkość biegu: taśma albo ten odczyt przez zapisaną kalibrację.
    double Surowa => wybrane.GetValueOrDefault("run")?.Typ == "RSC" || sim ? BiezniaKmh * PodWsp : -1;
    double BiegKmh => Surowa >= 0 ? KalibracjaBiegu.Zastosuj(Surowa / 3.6, KalibracjaBiegu.Wczytaj(runCal)) * 3.6 : BiezniaKmh;

    public async Task Obsluz(WebSocket ws)
    {
        var k = (ws, new SemaphoreSlim(1));
        lock (lk) { klienci.Add(k); store.Gry = klienci.Count; }
        Console.WriteLine("[panel] game connected");
        await Wyslij(k, Urzadzenia());
        await Wszystkim(Obecni());
        var buf = new byte[64 * 1024];
        var ramka = new MemoryStream();
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                var r = await ws.ReceiveAsync(buf, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) break;
                ramka.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                string json = Encoding.UTF8.GetString(ramka.ToArray());
                ramka.SetLength(0);
                try { await Komenda(k, JsonNode.Parse(json) as JsonObject); }
                catch (Exception e) { Console.WriteLine("[panel] command failed: " + e.Message); await Wyslij(k, new JsonObject { ["type"] = "error", ["message"] = e.Message }); }
            }
        }
        catch (Exception) { }
        lock (lk) { klienci.Remove(k); store.Gry = klienci.Count; }
        Console.WriteLine("[panel] game disconnected");
    }

    async Task Wyslij((WebSocket ws, SemaphoreSlim lk) k, JsonObject o)
    {
        var b = Encoding.UTF8.GetBytes(o.ToJsonString(Store.Zwarty));
        await k.lk.WaitAsync();
        try { if (k.ws.State == WebSocketState.Open) await k.ws.SendAsync(b, WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (Exception) { }
        finally { k.lk.Release(); }
    }

    async Task Wszystkim(JsonObject o)
    {
        List<(WebSocket, SemaphoreSlim)> l;
        lock (lk) l = klienci.ToList();
        foreach (var k in l) await Wyslij(k, (JsonObject)o.DeepClone());
    }

    // Zawodnicy online: gry połączone z panelem i zawodnicy świata.
    JsonObject Obecni() => new() { ["type"] = "worldstatus", ["ok"] = true, ["total"] = store.Online() };

    JsonObject Urzadzenia()
    {
        Urz tr = wybrane.GetValueOrDefault("trainer"), hr = wybrane.GetValueOrDefault("hr"), cad = wybrane.GetValueOrDefault("cadence"), run = wybrane.GetValueOrDefault("run"),
            ster = wybrane.GetValueOrDefault("controller"), kroki = wybrane.GetValueOrDefault("kroki");
        bool trOk = St("trainer") == "connected";
        var j = jazda ?? ostatnia;
        int poziomy = sim ? 0 : tr?.Poziomy ?? 0;
        string tryb = ctrlMode != "" ? ctrlMode : poziomy > 0 ? "level" : "sim";
        double surowa = Surowa;
        return new JsonObject
        {
            ["type"] = "devices", ["panelVersion"] = Wersja, ["rideOpts"] = 1, ["kilka"] = 1, ["woSkip"] = 1, ["pauseBtn"] = 1, ["run"] = 1, ["kroki"] = 1,
            ["trainerStatus"] = St("trainer"), ["trainerName"] = sim ? "SYMULATOR" : tr?.Nazwa ?? "", ["trainerKind"] = sim ? "SIM" : tr?.Typ ?? "",
            ["trainerCtrl"] = trOk ? "ok" : "", ["trainerErg"] = trOk ? (sim || tr?.Erg == true ? "yes" : "no") : "", ["trainerCtrlMode"] = trOk ? tryb : "",
            ["trainerCtrlPref"] = ctrlMode, ["trainerCadence"] = trOk, ["trainerLevelBike"] = trOk && poziomy > 0, ["trainerLevelMax"] = poziomy,
            ["trainerLevel"] = trOk && tryb == "level" ? Math.Clamp(Math.Round((j?.Gear ?? 12) * poziomy / 24.0 + (j?.Grade ?? 0) * 50), 1, poziomy) : -1,
            ["hrStatus"] = St("hr"), ["hrName"] = hr?.Nazwa ?? "", ["hrKind"] = hr?.Typ ?? "",
            ["cadenceStatus"] = St("cadence"), ["cadenceName"] = cad?.Nazwa ?? "", ["cadenceKind"] = cad?.Typ ?? "",
            ["runStatus"] = St("run"), ["runName"] = sim ? "SYMULATOR BIEŻNI" : run?.Nazwa ?? "", ["runKind"] = sim ? "SIM" : run?.Typ ?? "",
            ["runCal"] = runCal, ["runCalOk"] = 1, ["runRawKmh"] = St("run") == "connected" ? Math.Round(surowa, 2) : -1,
            ["krokiStatus"] = St("kroki"), ["krokiName"] = kroki?.Nazwa ?? "", ["controllerStatus"] = St("controller"), ["controllerName"] = ster?.Nazwa ?? "",
            ["controllerModel"] = pilot?.Model ?? "", ["controllerBattery"] = pilot?.Battery ?? -1, ["controllerButtons"] = pilot?.Shifts ?? 0, ["controllerMute"] = pilot?.Mute ?? false,
            ["hasLive"] = true, ["powerW"] = Math.Round(j?.P ?? 0), ["cadenceRpm"] = Math.Round(j?.Cad ?? 0), ["hrBpm"] = j?.Hr ?? -1,
            ["runSpeedKmh"] = Math.Round(BiegKmh, 1), ["runSpm"] = Jazda.Kroki(BiegKmh),
        };
    }

    // Co sekundę: krok jazdy i telemetria; co 2 s stan urządzeń.
    // Linia na wejściu panelu: „treadmill KMH” ustawia bieżnię (i od razu wysyła stan urządzeń); „reset” – urządzenia i jazda jak po starcie panelu;
    // „lost [GDZIE]” — serwer odrzucił token: sesja wygasła albo konto zalogowano na innym urządzeniu (GDZIE); „shift up|down” — manetka pilota biegów.
    // „browser KOD [LOGIN HASŁO]” — strona w przeglądarce, którą otworzyła gra, kończy kod (logowanie urządzenia: LOGIN HASŁO).
    public Task Linia(string l)
    {
        var p = l.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (p.Length == 2 && p[0] == "treadmill" && double.TryParse(p[1], System.Globalization.CultureInfo.InvariantCulture, out double v)) BiezniaKmh = Math.Max(0, v);
        else if (l == "reset") lock (lk) { jazda = ostatnia = seria = null; ostatniWynik = cfg = pobrana = null; stan.Clear(); wybrane.Clear(); sim = false; ctrlMode = runCal = ""; BiezniaKmh = 0; pilot = null; czekajace.Clear(); }
        else if (p.Length == 2 && p[0] == "shift" && (p[1] == "up" || p[1] == "down")) return Manetka(p[1] == "up");
        else if (p.Length > 0 && p[0] == "lost")
        {
            var o = store.Wp("wplogout", null);
            o["lost"] = true; o["przejeta"] = p.Length > 1; o["przejetaGdzie"] = string.Join(' ', p.Skip(1));
            return Wszystkim(o);
        }
        else if (p.Length >= 2 && p[0] == "browser")
        {
            string w = store.Przegladarka(p[1], p.ElementAtOrDefault(2), p.ElementAtOrDefault(3));
            Console.WriteLine("[panel] browser: " + w);
            if (w.EndsWith("(device)")) Zalegle();
            return Task.CompletedTask;
        }
        else Console.WriteLine("[panel] input: treadmill KMH | reset | lost [WHERE] | shift up|down | browser CODE [LOGIN PASSWORD]");
        return Wszystkim(Urzadzenia());
    }

    // Wciśnięcie i puszczenie manetki: ramki Zwift Click (pole 1 góra, 2 dół, 0 = wciśnięty) przez PilotLink; zmiana biegu idzie do jazdy i do gry.
    async Task Manetka(bool gora)
    {
        if (pilot == null || St("controller") != "connected") { Console.WriteLine("[panel] no shifter paired"); return; }
        int zmiana = pilot.FeedAsync(new byte[] { ZwiftProtocol.Przyciski, 0x08, (byte)(gora ? 0 : 1), 0x10, (byte)(gora ? 1 : 0) }).Shift;
        pilot.FeedAsync(new byte[] { ZwiftProtocol.Przyciski, 0x08, 1, 0x10, 1 });
        if (jazda != null && zmiana != 0)
        {
            jazda.Gear = Math.Clamp(jazda.Gear + zmiana, 1, 24);
            await Wszystkim(new JsonObject { ["type"] = "gear", ["gear"] = jazda.Gear });
        }
        await Wszystkim(Urzadzenia());
    }

    async Task Tik()
    {
        for (long n = 0; ; n++)
        {
            await Task.Delay(1000);
            try
            {
                Jazda j = jazda;
                if (j != null)
                {
                    bool zrodlo = j.Bieg ? St("run") == "connected" : St("trainer") == "connected";
                    JsonObject tel;
                    lock (lk) tel = j.Krok(zrodlo, St("hr") == "connected", BiegKmh);
                    await Wszystkim(tel);
                    var swiat = store.Swiat(j);
                    if (j.Solo) swiat["riders"] = new JsonArray();   // Skupienie: bez innych zawodników
                    await Wszystkim(swiat);
                    if (j.Finished) await Koniec(true);
                }
                if (n % 2 == 0) { await Wszystkim(Urzadzenia()); await Wszystkim(Obecni()); }
            }
            catch (Exception e) { Console.WriteLine("[panel] tick: " + e); }
        }
    }

    async Task Koniec(bool ukonczona)
    {
        Jazda j = jazda;
        if (j == null) return;
        jazda = null; store.Trasa = "";
        var wynik = j.Wynik(ukonczona);
        // Część serii tras: wynik części do gry, a zapis i FIT obejmują całą jazdę (wszystkie części); trasa i miejsce końca to ostatnia część.
        if (seria != null) { seria.Dolacz(j); seria.Czesc = j; ostatnia = seria; seria = null; } else ostatnia = j;
        ostatniWynik = ostatnia.Wynik(ukonczona);
        Console.WriteLine($"[panel] ride ended: {ostatniWynik.ToJsonString()}");
        await Wszystkim(wynik);
        if (j.Etap && ukonczona)
        {
            long raceMs = j.RaceStartMs > 0 ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - j.RaceStartMs : (long)(j.T * 1000);
            await Wszystkim(new JsonObject
            {
                ["type"] = "meta", ["event"] = 1, ["eventId"] = j.Str("eventId"), ["waveId"] = j.Str("waveId"), ["raceMs"] = raceMs,
                ["timeSec"] = ostatniWynik["timeSec"]?.DeepClone(), ["distanceM"] = ostatniWynik["distanceM"]?.DeepClone(),
                ["avgW"] = ostatniWynik["avgW"]?.DeepClone(), ["maxW"] = ostatniWynik["maxW"]?.DeepClone(),
            });
            await Wszystkim(store.MetaEtapu(j, raceMs));
        }
    }

    async Task Komenda((WebSocket ws, SemaphoreSlim lk) k, JsonObject c)
    {
        string typ = c?["type"]?.ToString() ?? "";
        bool B(string key) => c[key]?.GetValue<bool>() ?? false;
        string S(string key) => c[key]?.ToString() ?? "";
        double N(string key) => c[key] is JsonValue v && v.TryGetValue(out double x) ? x : 0;
        if (typ != "wpapi") Console.WriteLine("[panel] <- " + (typ.StartsWith("wplogin") ? "wplogin" : c.ToJsonString()));
        switch (typ)
        {
            case "pair":
            {
                string rodzaj = S("kind");
                await Wyslij(k, BtLista(new JsonObject { ["deviceId"] = "", ["deviceName"] = "Szukam urządzeń…" }));
                var l = Skan.Where(u => u.Rodzaj == rodzaj).Select(u => (JsonNode)new JsonObject { ["deviceId"] = u.Id, ["deviceName"] = u.Nazwa }).ToArray();
                if (l.Length > 0) _ = Task.Delay(1500).ContinueWith(_ => Wyslij(k, BtLista(l)));
                break;
            }
            case "btselect":
            {
                var u = Skan.FirstOrDefault(x => x.Id == S("deviceId"));
                if (u == null) break;
                stan[u.Rodzaj] = "connecting";
                await Wszystkim(Urzadzenia());
                _ = Task.Delay(1000).ContinueWith(_ =>
                {
                    stan[u.Rodzaj] = "connected";
                    wybrane[u.Rodzaj] = u;
                    if (u.Rodzaj == "trainer" || u.Rodzaj == "run") sim = false;
                    if (u.Rodzaj == "controller")
                    {
                        // Pilot odpowiada na handshake (RideOn) i podaje baterię.
                        pilot = new PilotLink(false);
                        pilot.FeedAsync(Encoding.ASCII.GetBytes("RideOn"));
                        pilot.FeedAsync(new byte[] { ZwiftProtocol.Bateria, 0x08, 85 });
                    }
                    return Wszystkim(Urzadzenia());
                });
                break;
            }
            case "sim":
                sim = B("on");
                stan["trainer"] = sim || wybrane.ContainsKey("trainer") ? "connected" : "disconnected";
                stan["run"] = sim || wybrane.ContainsKey("run") ? "connected" : "disconnected";
                await Wszystkim(Urzadzenia());
                break;
            case "ctrlmode": ctrlMode = S("mode"); await Wszystkim(Urzadzenia()); break;
            case "runcal": runCal = S("data"); await Wszystkim(Urzadzenia()); break;
            case "shutdown": life.StopApplication(); break;
            case "configure": cfg = c; break;
            case "start":
                seria = N("part") > 0 ? ostatnia : null;
                jazda = new Jazda(cfg, B("event")) { Konto = store.Zalogowane };
                store.Trasa = jazda.Str("routeId");
                Console.WriteLine($"[panel] ride started on {jazda.Str("routeId")} ({jazda.Str("sport")}, event={jazda.Etap})");
                break;
            case "abort": await Koniec(false); break;
            case "pause": if (jazda != null) jazda.Pauza = B("on"); break;
            case "gear":
                if (jazda != null) jazda.Gear = Math.Clamp((int)N("gear"), 1, 24);
                await Wszystkim(new JsonObject { ["type"] = "gear", ["gear"] = jazda?.Gear ?? (int)N("gear") });
                break;
            case "go":
                if (jazda != null && jazda.Hold) { jazda.Hold = false; jazda.RaceStartMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - (long)N("lateMs"); }
                await Wyslij(k, new JsonObject { ["type"] = "gostate", ["released"] = jazda != null && !jazda.Hold ? 1 : 0 });
                break;
            case "erg":
            {
                bool on = B("on") && (sim || wybrane.GetValueOrDefault("trainer")?.Erg == true);   // trenażer bez ERG nie trzyma mocy
                if (jazda != null) lock (lk) { jazda.ErgOn = on; jazda.ErgW = N("watts"); }
                await Wszystkim(new JsonObject { ["type"] = "ergstate", ["on"] = on, ["watts"] = N("watts") });
                break;
            }
            case "ftpmark": if (jazda != null) jazda.FtpMark = (int)N("ftpW"); break;
            case "save":
                if (ostatnia != null && ostatniWynik != null)
                {
                    var odp = store.ZapiszJazde(ostatnia, ostatniWynik, B("save"), B("export"), S("feedback"), S("title"), S("fitPath"));
                    if (odp?["reason"]?.ToString() == "not_logged")
                    {
                        czekajace.Add((ostatnia, ostatniWynik, S("title")));
                        Console.WriteLine("[panel] no account signed in: the ride waits for the next sign-in");
                    }
                    if (odp != null) await Wyslij(k, odp);
                    if (odp?["ok"]?.GetValue<bool>() == true) await Wyslij(k, store.Wp("wpstats", null));   // statystyki konta z nową jazdą, jak po zalogowaniu
                    ostatnia = null; ostatniWynik = null;
                }
                break;
            case "update": _ = Aktualizacja(k, S("version")); break;
            case "updateapply":
                // Zastępczy panel niczego nie instaluje: potwierdza instalację pobranej wersji, gra wychodzi, a po starcie ma tę samą wersję.
                await Wyslij(k, pobrana != null ? new JsonObject { ["type"] = "update", ["phase"] = "applying", ["panelUpdate"] = pobrana["panelUpdate"]?.DeepClone() }
                    : new JsonObject { ["type"] = "update", ["phase"] = "error", ["message"] = "nic nie pobrano" });
                break;
            case "wpapi":
            {
                var (status, body) = store.Api(S("method"), S("path"), c["body"]?.ToString());
                await Wyslij(k, new JsonObject { ["type"] = "wpapi", ["reqId"] = (int)N("reqId"), ["status"] = status, ["body"] = body });
                break;
            }
            case "segarm": jazda?.Odcinki.Add((S("segId"), (int)N("pass"))); break;
            // Zastępczy panel nie ma okna: pokazuje je linią na wyjściu (okno czujników, w którym odblokowuje się pilota biegów).
            case "showpanel": Console.WriteLine("[panel] window shown: the sensors, where the shifter (Zwift Click v2) is unlocked"); break;
            case "awake": case "wpidle": break;
            default:
            {
                var odp = store.Wp(typ, c);
                if (odp != null) await Wyslij(k, odp);
                if (typ == "wplogin" && odp?["logged"]?.GetValue<bool>() == true) Zalegle();
                break;
            }
        }
    }

    /// <summary>Konto właśnie zalogowane (hasłem albo kodem w przeglądarce): jego jazdy z utraconej sesji zapisane na nim.</summary>
    void Zalegle()
    {
        foreach (var (j, wynik, tytul) in czekajace.Where(c => c.j.Konto == store.Zalogowane))
            Console.WriteLine("[panel] kept ride saved to the account: " + store.ZapiszJazde(j, wynik, true, false, "", tytul, "")?.ToJsonString());
        czekajace.RemoveAll(c => c.j.Konto == store.Zalogowane);
    }

    /// <summary>Aktualizacja z danych panelu (update.json): wersja nowsza od tej, którą ma gra — sprawdzanie, pobieranie plików, gotowa; inaczej aktualna.</summary>
    async Task Aktualizacja((WebSocket ws, SemaphoreSlim lk) k, string gra)
    {
        var u = store.Aktualizacja();
        int pliki = (int)(u?["files"]?.GetValue<double>() ?? 0), mb = (int)(u?["mb"]?.GetValue<double>() ?? 0);
        JsonObject F(string faza, int done, int zMb) => new() { ["type"] = "update", ["phase"] = faza, ["updDone"] = done, ["updTotal"] = pliki, ["updMb"] = zMb, ["updMbTotal"] = mb, ["panelUpdate"] = u?["panelUpdate"]?.DeepClone() };
        await Wyslij(k, F("checking", 0, 0));
        if (!Version.TryParse(u?["version"]?.ToString() ?? "", out var nowa) || !Version.TryParse(gra, out var ma) || nowa <= ma) { await Wyslij(k, F("uptodate", 0, 0)); return; }
        for (int i = 0; i < pliki; i++) { await Task.Delay(400); await Wyslij(k, F("downloading", i, mb * (i + 1) / pliki)); }
        pobrana = u;
        await Wyslij(k, F("staged", pliki, mb));
    }

    static JsonObject BtLista(params JsonNode[] l) => new() { ["type"] = "btlist", ["devices"] = new JsonArray(l) };
}
