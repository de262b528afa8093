namespace GarvoRia.Grafika
{
    /// <summary>Format karty: relacja 9:16, post 3:4, kwadrat 1:1 (kolejność chipów i zapisu w bramevel.grafika.format).</summary>
    public enum GrafikaFormat { Relacja = 0, Post = 1, Kwadrat = 2 }
}
