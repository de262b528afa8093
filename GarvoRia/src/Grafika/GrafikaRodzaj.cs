namespace GarvoRia.Grafika
{
    /// <summary>Rodzaj jazdy na karcie; numery jak rodzaj raportu (0 wolna, 1 trening, 2 wyścig, 3 test FTP).</summary>
    public enum GrafikaRodzaj { Wolna = 0, Trening = 1, Wyscig = 2, TestFtp = 3 }
}
