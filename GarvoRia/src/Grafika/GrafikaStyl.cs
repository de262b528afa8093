namespace GarvoRia.Grafika
{
    /// <summary>Styl karty w kolejności chipów „1 RAPORT” … „5 TABLICA LED”.</summary>
    public enum GrafikaStyl { Raport = 0, Transmisja, Telemetria, Plakat, Led }
}
