namespace GarvoRia.Events;

// Stav JEDNÉ VLNY, odvozený od serverového času.
public enum WaveState
{
    /// <summary>
    /// Each state is derived only from server time.
    /// </summary>
    Upcoming,   // start vlny ještě nenastal
    Grid,       // jezdci stojí na startu a čekají na výstřel
    Racing,     // závodní okno
    Closed,     // vlna vypršela nebo její závod skončil
}
