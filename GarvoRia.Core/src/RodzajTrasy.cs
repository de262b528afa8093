namespace GarvoRia.Core
{
    /// <summary>Rodzaj trasy 0..3, w kolejności chipów i legendy.</summary>
    public enum RodzajTrasy
    {
        Wirtualna, Wirtualne = Wirtualna, Swiatowa = Wirtualna,
        Kolarska, Kolarskie = Kolarska, Rowerowa = Kolarska,
        Bieg, Biegowe = Bieg, Biegowa = Bieg,
        Triathlon
    }
}
