namespace GarvoRia.Grafika
{
    /// <summary>Rodzaj wykresu w module karty; Kilometry to ten sam wykres co Km („KILOMETR PO KILOMETRZE”).</summary>
    public enum GrafikaWykresTyp
    {
        Przebieg, Profil, Plan, Krzywa, Pozycja, Mapa, Strefy, Tetno, Km, Najlepsze, Historia, Strata,
        Kilometry = Km
    }
}
