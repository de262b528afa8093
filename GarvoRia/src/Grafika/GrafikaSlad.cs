namespace GarvoRia.Grafika
{
    /// <summary>Ślad telemetrii na karcie TELEMETRIA.</summary>
    public enum GrafikaSlad { Moc, Tetno, Kadencja, Predkosc, Wysokosc, Plan, Krzywa, Pozycja, Strata }
}
