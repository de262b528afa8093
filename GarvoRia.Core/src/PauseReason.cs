namespace GarvoRia.Core
{
    /// <summary>Powód pauzy; w telemetrii jako tekst: "", manual, start, signal, low_power.</summary>
    public enum PauseReason { None, Manual, Start, Signal, LowPower }
}
