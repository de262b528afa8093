namespace GarvoRia.Events;

// Vzorek synchronizace času se serverem.
public struct ClockSample
{
    public long offsetMs;   // kolik přičíst lokálnímu času k získání serverového
    /// <summary>
    /// Round-trip time of the sample, in milliseconds.
    /// </summary>
    public long rttMs;
    public long atMs;       // lokální čas vzorku
}
