namespace GarvoRia.Grafika
{
    /// <summary>Opcja, od której zależy liczba na karcie (Brak = pokazywana zawsze).</summary>
    public enum GrafikaFlaga { Brak, Tetno, Ftp, Cda }
}
