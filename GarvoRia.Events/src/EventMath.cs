using System;
using System.Collections.Generic;

namespace GarvoRia.Events;

// Pravidla času a vln závodu, vše z času serveru (ms od epochy).
public static class EventMath
{
    // Vzorek hodin starší než tohle se nepoužije.
    public const long MaxSampleAgeMs = 10 * 60_000L;

    /// <summary>
    /// Dotted numeric compare: "1.0.9" is less than "1.0.25". An empty minimum never blocks; an
    /// empty version is less than any minimum.
    /// </summary>
    public static bool VersionLess(string? a, string? b)
    {
        if (string.IsNullOrWhiteSpace(b)) return false;
        if (string.IsNullOrWhiteSpace(a)) return true;
        string[] x = a.Trim().Split('.'), y = b.Trim().Split('.');
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int p = i < x.Length ? Num(x[i]) : 0, q = i < y.Length ? Num(y[i]) : 0;
            if (p != q) return p < q;
        }
        return false;
    }

    // Číslo na začátku části ("25-beta" → 25).
    static int Num(string s)
    {
        int v = 0;
        foreach (char c in s.Trim()) { if (c < '0' || c > '9' || v > 100_000_000) break; v = v * 10 + (c - '0'); }
        return v;
    }

    public static bool PanelTooOld(string? version, string min) => VersionLess(version, min);

    public static bool ShouldFire(long now, long anchor) => now >= anchor;

    /// <summary>Digit 5..1 during the last five seconds (rounded up), else 0.</summary>
    public static int BigDigit(long msLeft) => msLeft > 0 && msLeft <= 5000 ? (int)((msLeft + 999) / 1000) : 0;

    public static long LateMs(long now, long startMs) => Math.Max(0, now - startMs);

    public static string KmLeft(float finishM, float d)
        => (Math.Max(0f, finishM - d) / 1000f).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',') + " km";

    /// <summary>1 + the number of others ahead of d; ties do not count as ahead.</summary>
    public static int PlaceInWave(float d, List<float>? othersD)
    {
        int p = 1;
        if (othersD != null) foreach (float o in othersD) if (o > d) p++;
        return p;
    }

    /// <summary>Time left: "ZA N DNI" from two days, "ZA 1 DZIEŃ N H" from one day, else a clock.</summary>
    public static string Countdown(long ms)
    {
        long s = (Math.Max(0, ms) + 999) / 1000;
        if (s >= 2 * 86400) return "ZA " + s / 86400 + " DNI";
        if (s >= 86400) return "ZA 1 DZIEŃ " + s % 86400 / 3600 + " H";
        return Clock(s * 1000);
    }

    /// <summary>m:ss under an hour, h:mm:ss from an hour; negative counts as 0.</summary>
    public static string Clock(long ms)
    {
        long s = Math.Max(0, ms) / 1000;
        return s >= 3600 ? $"{s / 3600}:{s % 3600 / 60:00}:{s % 60:00}" : $"{s / 60}:{s % 60:00}";
    }

    public static bool IsTraining(string? kind) => string.Equals((kind ?? "").Trim(), "trening", StringComparison.OrdinalIgnoreCase);

    // Čára je otevřená od grid_open_sec před startem do late_join_sec po něm (včetně krajů).
    public static bool LineOpen(long now, long startMs, int gridOpenSec, int lateJoinSec)
        => startMs > 0 && now >= startMs - gridOpenSec * 1000L && now <= startMs + lateJoinSec * 1000L;

    public static long UntilLineOpens(long now, long startMs, int gridOpenSec) => startMs - gridOpenSec * 1000L - now;

    /// <summary>First wave still joinable (start + lateJoin not passed); 0 = no wave. -1 if none.</summary>
    public static int NextWaveIndex(long now, long[]? starts, int lateJoinSec)
    {
        if (starts == null) return -1;
        for (int i = 0; i < starts.Length; i++)
            if (starts[i] > 0 && now <= starts[i] + lateJoinSec * 1000L) return i;
        return -1;
    }

    /// <summary>First wave whose line is not open yet but opens within horizonSec.</summary>
    public static int WaitingWaveIndex(long now, long[]? starts, int gridOpenSec, int lateJoinSec, int horizonSec, out long msToOpen)
    {
        msToOpen = 0;
        int i = NextWaveIndex(now, starts, lateJoinSec);
        for (; i >= 0 && i < starts!.Length; i++)
        {
            if (starts[i] <= 0) continue;
            long ms = UntilLineOpens(now, starts[i], gridOpenSec);
            if (ms > 0 && ms <= horizonSec * 1000L) { msToOpen = ms; return i; }
        }
        return -1;
    }

    /// <summary>"upcoming" before the first wave's grid opens, "done" once every wave is Closed, else "live".</summary>
    public static string PhaseAt(long now, long[]? starts, int gridOpenSec, int cutoffSec)
    {
        bool any = false, allClosed = true, anyOpen = false;
        if (starts != null)
            foreach (long s in starts)
            {
                if (s <= 0) continue;
                any = true;
                WaveState st = StateAt(now, s, gridOpenSec, cutoffSec);
                if (st != WaveState.Closed) allClosed = false;
                if (st != WaveState.Upcoming) anyOpen = true;
            }
        if (!any || !anyOpen) return "upcoming";
        return allClosed ? "done" : "live";
    }

    public static WaveState StateAt(long now, long startMs, int gridOpenSec, int cutoffSec)
    {
        if (now < startMs - gridOpenSec * 1000L) return WaveState.Upcoming;
        if (now < startMs) return WaveState.Grid;
        if (now < startMs + cutoffSec * 1000L) return WaveState.Racing;
        return WaveState.Closed;
    }

    /// <summary>Server state text; unknown text reads as Upcoming.</summary>
    public static WaveState ParseState(string? s)
    {
        switch ((s ?? "").Trim().ToLowerInvariant())
        {
            case "grid": return WaveState.Grid;
            case "racing": return WaveState.Racing;
            case "closed": return WaveState.Closed;
            default: return WaveState.Upcoming;
        }
    }

    /// <summary>Letters and digits only, upper case; never null.</summary>
    public static string NormalizeCode(string? code)
    {
        var b = new System.Text.StringBuilder();
        foreach (char c in code ?? "") if (char.IsLetterOrDigit(c)) b.Append(char.ToUpperInvariant(c));
        return b.ToString();
    }

    /// <summary>Text for a refused code or sign-up; a server message wins.</summary>
    public static string UnlockError(string? code, int status, string? message)
    {
        if (!string.IsNullOrWhiteSpace(message)) return message!;
        switch (code ?? "")
        {
            case "not_logged": return "Zaloguj się na konto Ligi (kafel CZUJNIKI).";
            case "no_bridge": return "Aplikacja GarvoRia (okno czujników) nie działa.";
            case "bad_code": case "invalid_code": case "not_found": return "Nie ma etapu z takim kodem.";
        }
        if (status == 0) return "Serwer nie odpowiada — spróbuj za chwilę.";
        if (status == 429) return "Za dużo prób — odczekaj chwilę.";
        return "Serwer odrzucił prośbę (" + (string.IsNullOrEmpty(code) ? "http " + status : code) + ").";
    }

    /// <summary>Text for a refused JOIN; status 0 = no reply in time.</summary>
    public static string JoinErrorText(int status, string? code, string? message, string? nextWave)
    {
        string dalej = string.IsNullOrEmpty(nextWave) ? "" : " Następna fala: " + nextWave + ".";
        if (status == 0) return "Serwer nie odpowiedział na czas — spróbuj jeszcze raz.";
        if (code == "wave_closed") return "Ta fala jest już zamknięta." + dalej;
        if (code == "wave_full") return "Ta fala jest pełna." + dalej;
        if (!string.IsNullOrWhiteSpace(message)) return message!;
        return "Serwer nie wpuścił do wyścigu (" + (string.IsNullOrEmpty(code) ? "http " + status : code) + ").";
    }

    /// <summary>How to sign up when not signed; the server's own message wins.</summary>
    public static string JoinInfoText(string? access, string? msg)
    {
        if (!string.IsNullOrWhiteSpace(msg)) return msg!;
        switch (access ?? "")
        {
            case "code": return "Nie jesteś zapisany — wpisz kod od organizatora.";
            case "invite": return "Nie jesteś zapisany — na ten etap zaprasza organizator.";
            case "private": return "Nie jesteś zapisany — na ten etap zapisuje organizator.";
            case "club": return "Nie jesteś zapisany — etap tylko dla członków klubu.";
            default: return "Nie jesteś zapisany — zapisy na rejestracja.example.";
        }
    }

    /// <summary>Offset from the fresh sample with the shortest round trip; false = none usable.</summary>
    public static bool PickOffset(List<ClockSample>? samples, long nowMs, out long offsetMs)
    {
        offsetMs = 0;
        bool found = false;
        long best = long.MaxValue;
        if (samples == null) return false;
        foreach (ClockSample s in samples)
        {
            if (s.rttMs < 0 || nowMs - s.atMs > MaxSampleAgeMs || s.rttMs >= best) continue;
            best = s.rttMs; offsetMs = s.offsetMs; found = true;
        }
        return found;
    }

    // Server odpověděl v polovině cesty: offset = čas serveru − lokální střed.
    public static ClockSample RestSample(long serverMs, long sentLocalMs, long recvLocalMs)
    {
        long mid = sentLocalMs + (recvLocalMs - sentLocalMs) / 2;
        return new ClockSample { offsetMs = serverMs - mid, rttMs = recvLocalMs - sentLocalMs, atMs = mid };
    }
}
