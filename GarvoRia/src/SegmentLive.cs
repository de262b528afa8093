using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace GarvoRia {

/// <summary>
/// Times marked stretches from bridge telemetry. Distances are route metres; a segment repeats
/// every loop_m, and (seg, pass) with pass k sits at start_m + k * loop_m. Segments that start
/// inside lead_in_m only ever count on pass 0.
/// </summary>
public class SegmentLive : MonoBehaviour
{
    public static event Action RideReset, Changed;
    public static event Action<SegDto> RaceStarted;
    public static event Action<Effort> Finished, PassDone;
    public BridgeClient bridge;
    public SegmentsClient client;
    public const float GraceM = 25f;

    public static bool Enabled =>
        !EventRun.Armed && !DyscyplinaGry.BiegTejJazdy && RideOptions.Active.CountsForSegments;

    public Approach Next;
    public Race Current, Watch;
    public bool WatchArmed;
    /// unscaled chwila startu obserwowanego zawodnika — do tarczy czasu przy kroku sprintu
    public float WatchStartedAt;
    SegRouteResp defs;
    const float DefsRetryS = 20f;
    bool defsPending;
    float lastRideD;   // d z ostatniej wiadomości z mostu — zmiana w dół = nowy nagran (bridge.RouteStart)
    SegToast toast;

    void OnEnable() { if (bridge != null) bridge.OnTelemetry += OnTele; }
    void OnDisable() { if (bridge != null) bridge.OnTelemetry -= OnTele; }

    public SegToast Toast
    {
        get
        {
            if (toast == null) toast = gameObject.AddComponent<SegToast>();
            return toast;
        }
    }

    void ResetRide()
    {
        open.Clear(); Results.Clear(); PausedSegs.Clear(); armedKeys.Clear(); hist.Clear();
        defsDogonione = null;
        Next = default; Current = default; Watch = default; WatchArmed = false;
        lastT = 0; lastD = -0.001f; lastRideD = 0; haveLast = true; firstTele = true; RideStartD = 0;
        RideReset?.Invoke();
    }

    /// Otwórz uzbrojenie startu (START-tile w apce) — następnym razem licznik ruszy na linii.
    /// Zwraca false gdy nie ma czego uzbroić (bez definicji tras / już uzbrojony).
    public bool ArmNext()
    {
        // Refuses without definitions or a positive loop length, since every pass offset below
        // divides by loop_m.
        if (!Next.on || Next.armed || Next.seg == null || defs == null || defs.loop_m <= 0) return false;
        float P = defs.loop_m, start = Next.seg.start_m + Next.pass * P;
        bool any = false;
        foreach (var s in defs.segments)
        {
            if (s == null || s.end_m <= s.start_m) continue;
            // Arms every segment whose start lands within 1 m of the chosen start on some pass, so
            // stretches sharing a start line are armed together. Example: loop_m 5000, start 5200,
            // segment at 200 gives k = 1.
            int k = Mathf.RoundToInt((start - s.start_m) / P);
            if (k < 0 || (k > 0 && s.start_m < defs.lead_in_m)) continue;
            // armedKeys.Add returns false on a duplicate, so each (seg, pass) is sent to the
            // bridge at most once per ride.
            if (Mathf.Abs(s.start_m + k * P - start) > 1f || !armedKeys.Add(Key(s, k))) continue;
            any = true;
            if (bridge != null) bridge.SendSegArm(s.id, k);
            Debug.Log("[odcinki] START uzbrojony: " + Key(s, k));
            foreach (var o in open)
                if (o.seg == s && o.pass == k && !o.armed) { o.armed = true; RaceStarted?.Invoke(s); }
        }
        if (any) { Next.armed = true; Changed?.Invoke(); }
        return any;
    }

    void AskDefs(string rid)
    {
        defsAskedAt = Time.unscaledTime;
        if (client == null || string.IsNullOrEmpty(rid)) return;
        defsPending = true;
        client.Route(rid, true, r =>
        {
            defsPending = false;
            // Drops a reply for a route that is no longer current, because defsRoute may have
            // changed while the request was out.
            if (r != null && r.route == defsRoute) { defs = r; return; }
            if (r == null && rid == defsRoute)
                Debug.Log("[odcinki] lista odcinków " + rid + " nie doszła, ponowię za " + DefsRetryS.ToString("0") + " s");
        });
    }

    float lastT = -1, lastD = -0.001f;
    public float LastKg { get; private set; }   // masa z ostatniej telemetrii — do wuatu

    public bool FindOpen(Func<SegDto, bool> pred, out OpenInfo info)
    {
        info = default;
        Open best = null;
        foreach (var o in open)
            if (o.seg != null && pred(o.seg) && (best == null || (o.armed && !best.armed) || (o.armed == best.armed && o.b < best.b)))
                best = o;
        if (best == null) return false;
        info = new OpenInfo { seg = best.seg, pass = best.pass, a = best.a, b = best.b,
            tStart = best.tStart, armed = best.armed, avgW = best.wT > .5f ? (float)(best.wSum / best.wT) : 0 };
        return true;
    }
    public float LastD => lastD;
    public float LastT => lastT;
    public SegRouteResp Defs => defs;
    bool firstTele, haveLast;
    public float LastTeleAt { get; private set; } = -999f;
    public float RideStartD { get; private set; }   // dystans trasy przy wejściu do gry — jazda z równego startu = surowy czas, bez ramy
    readonly List<Open> open = new List<Open>();
    readonly HashSet<string> armedKeys = new HashSet<string>();
    readonly List<Vector2> hist = new List<Vector2>();
    string defsRoute = "";
    float defsAskedAt = -999f;
    SegRouteResp defsDogonione;

    void OnTele(BridgeMsg m)
    {
        if (m == null) return;
        LastTeleAt = Time.unscaledTime;
        // cofnięcie czasu albo zimna trasa w grze = nowe nagranie → lista rekordów odcinków
        if (!haveLast || m.t < lastT - 5f || m.d < lastD - 50f || m.RideD < lastRideD - 5f) ResetRide();
        lastRideD = m.RideD;
        if (DyscyplinaGry.TrybBiegu(m.sport))
        {
            lastT = m.t;
            Next = default; Current = default; Watch = default; WatchArmed = false;
            return;
        }

        string rid = client != null ? client.CurrentRouteId() : "";
        if (rid != defsRoute) { defsRoute = rid; defs = null; AskDefs(rid); }   // zmiana trasy → nowa lista
        else if (defs == null && rid.Length > 0 && (Time.unscaledTime - defsAskedAt >= (defsPending ? 90f : DefsRetryS)))
            AskDefs(rid);   // listy nie ma (zgubił się pakiet albo w odpowiedzi serwera) → ponów co 20 s
        if (firstTele)
        {
            firstTele = false;                                        // gra mogła wejść w trasę po tej jeździe
            // Distance already on the route before this ride began. lastD is set just below it so
            // a line sitting exactly at the entry point can still be crossed. Example: d 3200,
            // RideD 200 gives RideStartD 3000.
            RideStartD = Mathf.Max(0f, m.d - m.RideD);                // ile wcześniej przejechano — odliczane z pomiaru
            if (RideStartD > .5f) { lastD = RideStartD - .001f; Debug.Log($"[odcinki] jazda od {RideStartD:F0} m trasy"); }
        }

        // d0/t0 hold the previous sample; every crossing below is interpolated between that sample
        // and this one.
        float d0 = lastD, t0 = lastT;
        // lastD never decreases, so a small backward jitter cannot reopen or re-close a line.
        lastD = Mathf.Max(lastD, m.d);
        lastT = m.t;

        if (m.d > d0)
            if (hist.Count == 0 || m.d > hist[hist.Count - 1].y + 1f)
                hist.Add(new Vector2(m.t, m.d));

        if (m.kg > 1f) LastKg = m.kg;

        // moc uśredniona na zamykanym odcinku — to samo wejście "wüd" (tempo + moc/kg)
        float dt = m.t - t0;
        // Gaps of 5 s or more are left out of the power average so a telemetry dropout does not
        // weight one reading over a long span.
        if (dt > 0f && dt < 5f) foreach (var o in open) { o.wSum += Mathf.Max(0f, m.power) * dt; o.wT += dt; }

        // zatrzymanie w trakcie = przejazd nie zaświeci na tablicy (dopisany i tak trafi do tablicy)
        if (m.paused && (m.pauseReason == "manual" || m.pauseReason == "low_power"))
            foreach (var o in open)
                if (!o.pauz) { o.pauz = true; if (o.armed) Debug.Log($"[odcinki] {(m.pauseReason == "manual" ? "PAUZA" : "POSTÓJ")} w trakcie {Key(o.seg, o.pass)} — przejazd poza rankingiem"); }

        if (defs == null || defs.segments == null || defs.loop_m <= 0)
            { Next = default; Current = default; Watch = default; WatchArmed = false; return; }

        float P = defs.loop_m, lead = defs.lead_in_m;
        // Runs once for each new definitions object, catching up on stretches already passed
        // before the list arrived.
        if (Enabled && defsDogonione != defs) { defsDogonione = defs; DogonPrzejazdy(d0, P, lead); }   // lista właśnie doszła, też w środku → sama, bez kliknięcia
        if (Enabled) ArmAhead(d0, P, lead);   // każdy odcinek trasy ze sobą, z miejsc xlsè (bez kliknięć START/Dalej)
        if (m.d > d0 + .0005f)
        {
            for (int i = open.Count - 1; i >= 0; i--)
            {
                var o = open[i];
                // Closes only stretches whose end lies in (d0, m.d], the distance covered since
                // the last sample.
                if (o.b <= d0 || o.b > m.d) continue;
                // Finish time is linearly interpolated at the end line. Example: d0 100, m.d 110,
                // b 104, t0 10, m.t 11 gives a crossing at 10.4 s.
                int ms = Mathf.RoundToInt((t0 + (o.b - d0) / (m.d - d0) * (m.t - t0) - o.tStart) * 1000f);
                // Removed before the 500 ms check, so a near-zero crossing is dropped without any
                // result.
                open.RemoveAt(i);
                // koniec trasy migawką co 5 s ginął między teleksami: remove bez wyniku, lista pusta
                if (ms > 500)                      // poniżej ma tam nie ma prawa być
                {
                    int aw = o.wT > .5f ? Mathf.RoundToInt((float)(o.wSum / o.wT)) : 0;
                    float kmh = (o.b - o.a) / (ms / 1000f) * 3.6f;
                    if (o.armed && !o.pauz) Finish(o.seg, o.pass, ms, aw, kmh);
                    else
                    {
                        if (o.armed) FinishPaused(o.seg, o.pass, ms, aw, kmh);   // z pauzą: czas dopisany (tablica), karta swoje
                        // nie-start = przejazd dla wuatu (KROK sprintu), ale bez fanfar i bez tablicy; z pauzą wuat go liczy
                        PassDone?.Invoke(new Effort { seg = o.seg, pass = o.pass, ms = ms, armed = false, avgW = aw, kg = LastKg, kmh = kmh });
                    }
                }
            }
            foreach (var s in defs.segments)
            {
                if (s == null || s.end_m <= s.start_m) continue;
                // Floor picks the pass whose start is at or behind the rider; a stretch opens only
                // when its start falls in (d0, m.d] and its end is still ahead.
                int k = Mathf.FloorToInt((m.d - s.start_m) / P);
                if (k < 0 || (k > 0 && s.start_m < lead)) continue;
                float A = s.start_m + k * P, B = s.end_m + k * P;
                if (A <= d0 || A > m.d || B <= m.d) continue;
                float tA = t0 + (A - d0) / (m.d - d0) * (m.t - t0);
                bool armed = armedKeys.Contains(Key(s, k));
                open.Add(new Open { seg = s, pass = k, a = A, b = B, tStart = tA, armed = armed, realStart = Time.unscaledTime });
                if (armed) RaceStarted?.Invoke(s);   // start JEST linia mety: od ruszenia czas leci
            }
        }

        UpdateApproach(m.d, Mathf.Max(0f, m.v));
        UpdateRace(m.d, m.t, Mathf.Max(0f, m.v));
    }

    public static bool IsLap(SegDto s) => s != null && s.type == "lap";

    /// Odcinki jako kursory w ramach przejazdu — każdy z nich może wyjść z tego skryptu
    /// (to same linie co na mapie; wcześniejsze odcinki spod znacznika ucinane).
    void ArmAhead(float d, float P, float lead)
    {
        foreach (var s in defs.segments)
        {
            if (s == null || s.end_m <= s.start_m) continue;
            // Ceil picks the next pass whose start is still ahead of distance d, or at it.
            int k = Mathf.Max(0, Mathf.CeilToInt((d - s.start_m) / P));
            if (k > 0 && s.start_m < lead) continue;
            if (!armedKeys.Add(Key(s, k))) continue;
            if (bridge != null) bridge.SendSegArm(s.id, k);
            Debug.Log($"[odcinki] uzbrojony sam (wszystkie odcinki): {Key(s, k)}");
        }
    }

    /// Lista odcinków właśnie doszła, a my stoimy w środku — każdy przejazd przejechany
    /// PRZED listą na pewno rządził pomiarem (serwer zmierzył i wystawił komunikat),
    /// sama wiedziała, że przekroczyła: tu domykamy tylko TĘ listę, cichy serwis.
    void DogonPrzejazdy(float d, float P, float lead)
    {
        if (d <= 0f || hist.Count == 0) return;
        foreach (var s in defs.segments)
        {
            if (s == null || s.end_m <= s.start_m) continue;
            // For lead-in segments the loop stops after pass 0.
            for (int k = 0; !(k > 0 && s.start_m < lead); k++)
            {
                float A = s.start_m + k * P, B = s.end_m + k * P;
                if (A > d) break;
                // Passes that started before this ride joined the route are skipped.
                if (A < RideStartD - 0.5f) continue;   // jazda stąd to inny slot (start przenoszony w wynikach)
                string key = Key(s, k);
                if (!armedKeys.Add(key)) continue;
                if (bridge != null) bridge.SendSegArm(s.id, k);
                if (B <= d) Debug.Log($"[odcinki] lista odcinków po ruszeniu (dystans {d:F0} m): {key} już przejechany, uzbrojony dla serwera");
                else
                {
                    // jeszcze w trakcie: to, co na nim zrobi, mierzy od NOWEJ listy
                    bool had = false;
                    foreach (var o in open) if (o.seg == s && o.pass == k) { o.armed = true; had = true; }
                    // Start time is reconstructed from history because the start line was crossed
                    // before the list arrived.
                    if (!had) open.Add(new Open { seg = s, pass = k, a = A, b = B, tStart = CzasNa(A), armed = true, realStart = Time.unscaledTime });
                    Debug.Log($"[odcinki] lista odcinków po ruszeniu (dystans {d:F0} m): {key} otwarty wstecz, start {CzasNa(A):F1} s");
                }
            }
        }
    }

    float CzasNa(float a)
    {
        // Before the first sample it returns the first time; past the last sample it returns the
        // last time.
        if (hist.Count == 0 || a <= hist[0].y) return hist.Count > 0 ? hist[0].x : 0f;
        for (int i = 1; i < hist.Count; i++)
        {
            if (a <= hist[i].y)
            {
                var p = hist[i - 1]; var q = hist[i];
                return p.x + (a - p.y) / Mathf.Max(.001f, q.y - p.y) * (q.x - p.x);
            }
        }
        return hist[hist.Count - 1].x;
    }

    // najbliższy przed rowerzystą — bieżący, zamykany, albo za GraceM za plecami (dystans po serwerze)
    void UpdateApproach(float d, float v)
    {
        Next = default;
        if (!Enabled) return;
        float P = defs.loop_m, lead = defs.lead_in_m;
        foreach (var o in open)
            if (!o.armed && d - o.a <= GraceM) { Next = new Approach { on = true, seg = o.seg, pass = o.pass, distM = o.a - d, etaS = 0, atM = o.a, armed = false, started = true }; return; }
        // The look-ahead is 12 s of riding, never below 60 m. Example: 10 m/s gives 120 m.
        float horiz = Mathf.Max(60f, v * 12f), best = float.MaxValue;
        foreach (var s in defs.segments)
        {
            if (s == null || s.end_m <= s.start_m || IsLap(s)) continue;   // kres = tylko wyścig, nie skrót
            int k = Mathf.Max(0, Mathf.CeilToInt((d - s.start_m) / P));
            if (k > 0 && s.start_m < lead) continue;
            float A = s.start_m + k * P, dist = A - d;
            if (dist < 0 || dist > horiz || dist >= best) continue;
            bool got = false;
            foreach (var o in open) if (o.seg == s && o.pass == k) { got = true; break; }
            if (got) continue;
            best = dist;
            Next = new Approach { on = true, seg = s, pass = k, distM = dist,
                etaS = dist / Mathf.Max(v, .5f), atM = A, armed = armedKeys.Contains(Key(s, k)), started = false };
        }
    }

    void UpdateRace(float d, float t, float v)
    {
        Current = default; Watch = default; WatchArmed = false;
        Open best = null;
        // Only armed, unpaused, non-lap stretches can become the race; the one that ends soonest
        // wins.
        foreach (var o in open) if (o.armed && !o.pauz && !IsLap(o.seg) && (best == null || o.b < best.b)) best = o;   // kres walki na pętlę: skrót nie jest wyścigiem
        if (best == null) return;
        Current = Project(best, d, t, v);
        if (Enabled) { Watch = Current; WatchArmed = true; WatchStartedAt = best.realStart; }
    }

    static Race Project(Open o, float d, float t, float v)
    {
        float len = o.b - o.a;
        float cov = Mathf.Clamp(d - o.a, 0f, len), el = Mathf.Max(0f, t - o.tStart);
        // Under 50 m covered, only current speed is used; after that it blends the average and
        // current speeds half and half.
        float vAvg = el > 1f ? cov / el : v, vEff = cov < 50f ? v : 0.5f * (vAvg + v);
        // Speed is floored at 0.3 m/s so a stop does not divide by zero.
        float pj = el + (len - cov) / Mathf.Max(vEff, 0.3f);
        float rec = o.seg.kom != null && o.seg.kom.time_ms > 0 ? o.seg.kom.time_ms / 1000f : 0f;
        return new Race { on = true, seg = o.seg, pass = o.pass, a = o.a, b = o.b, lenM = len, coveredM = cov,
            elapsedS = el, projectedS = pj, recordS = rec, ratio = rec > 0 ? (pj - rec) / rec : -1f };
    }

    static string Key(SegDto s, int pass) => s.id + "#" + pass;

    public static string RecordLine(SegDto s)
    {
        if (s == null) return "";
        string kom = s.kom != null && s.kom.time_ms > 0
            ? "KORONA " + Odcinki.Fmt(s.kom.time_ms) + (s.kom.me ? " · " + Jezyk.T("TY") : string.IsNullOrEmpty(s.kom.name) ? "" : " · " + Odcinki.ShortName(s.kom.name))
            : "BEZ KORONY · PIERWSZY CZAS BĘDZIE KORONĄ";
        if (s.me != null && s.me.time_ms > 0 && (s.kom == null || !s.kom.me)) kom += " · TWÓJ " + Odcinki.Fmt(s.me.time_ms);
        return kom;
    }

    void Finish(SegDto s, int pass, int ms, int avgW, float kmh)
    {
        // Records are read before being overwritten below; the deltas and badges compare against
        // these earlier values.
        int komWas = s.kom != null ? s.kom.time_ms : 0, meWas = s.me != null ? s.me.time_ms : 0;
        bool kom = komWas > 0 && ms < komWas, pb = meWas > 0 && ms < meWas, first = meWas <= 0;
        string msg;
        if (kom) msg = "NAJSZYBCIEJ NA TEJ TRASIE" + (s.kom.me ? "" : " · DOTĄD " + Odcinki.Fmt(komWas));
        else if (pb) msg = "NOWY REKORD OSOBISTY · −" + Odcinki.Diff(meWas - ms);
        else if (!first) msg = "+" + Odcinki.Diff(ms - meWas) + " DO TWOJEGO REKORDU";
        else msg = defs != null && defs.logged ? "PIERWSZY PRZEJAZD · CZAS TRAFI DO TABLICY" : "ZALOGUJ SIĘ, ŻEBY TRAFIĆ DO TABLICY";
        if (pb || first) { if (s.me == null) s.me = new SegMe(); s.me.time_ms = ms; }
        // With no existing course record, the first time becomes the course record and is marked
        // as the rider's own.
        if (kom || komWas <= 0) { if (s.kom == null) s.kom = new SegKom(); s.kom.time_ms = ms; s.kom.me = true; s.kom.name = ""; }
        var e = new Effort { seg = s, pass = pass, ms = ms, pb = pb, kom = kom || komWas <= 0, prevMs = meWas, komMs = komWas, armed = true, avgW = avgW, kg = LastKg, kmh = kmh };
        Results.Add(e);
        // karta świętowana jeden raz: najlepsza pasująca — a u pełnej góry KORONA (porównuje z czasem z PRZED mety: ustawiliśmy go wyżej)
        string card; int n; string holder;
        // Korona is checked after s.kom was updated above.
        if (KomunikatyOdcinkow.Korona(s, ms, out n, out holder))
        {
            KomunikatyOdcinkow.PokazKorone(s, pass, ms, n, holder);
            card = "korona";
        }
        else if (pb && !kom)
        {
            KomunikatyOdcinkow.PokazRekord(s, pass, ms, meWas - ms);
            card = "rekord";
        }
        else
        {
            KomunikatyOdcinkow.PokazWynik(s, pass, ms, msg, kom, Staty(avgW, kmh));
            card = "czas";
        }
        Debug.Log($"[odcinki] {s.id} pass {pass}: {Odcinki.Fmt(ms)}{(pb ? " PB" : "")}{(kom ? " KOM" : "")} → karta: {card}");
        Changed?.Invoke(); Finished?.Invoke(e);
        PassDone?.Invoke(e);
    }

    /// Czas z pauzą: zapisany i opublikowany na tablicy (informacja serwera, ta sama zasada co GPS-bug serwera),
    /// ale rekordy osobiste i KOM ruszą dopiero przejazd bez pauzy.
    public readonly HashSet<string> PausedSegs = new HashSet<string>();   // przejazdy dopisane z pauzą — jeden strzał serwera

    void FinishPaused(SegDto s, int pass, int ms, int avgW, float kmh)
    {
        // Keyed by segment id only, so several paused passes of one segment collapse to a single
        // entry.
        PausedSegs.Add(s.id);
        KomunikatyOdcinkow.PokazWynik(s, pass, ms, "Z PAUZĄ · POZA RANKINGIEM", false, Staty(avgW, kmh));
        Debug.Log($"[odcinki] {s.id} pass {pass}: {Odcinki.Fmt(ms)} z pauzą — poza rankingiem");
    }

    string Staty(int avgW, float kmh)
        => (Odcinki.PowerLine(avgW, LastKg) is string p && p.Length > 0 ? p + " · " : "") + SegPace.Kmh(kmh) + " KM/H";

    public readonly List<Effort> Results = new List<Effort>();
    public struct Approach { public bool on; public SegDto seg; public int pass; public float distM, etaS, atM; public bool armed, started; }
    public struct Effort { public SegDto seg; public int pass, ms; public bool pb, kom; public int prevMs, komMs; public bool armed; public int avgW; public float kg, kmh; }
    public struct OpenInfo { public SegDto seg; public int pass; public float a, b, tStart, avgW; public bool armed; }
    public struct Race { public bool on; public SegDto seg; public int pass; public float a, b, lenM, coveredM, elapsedS, projectedS, recordS, ratio; }
    class Open { public SegDto seg; public int pass; public float a, b, tStart; public bool armed, pauz; public double wSum; public float wT, realStart; }
}
}
