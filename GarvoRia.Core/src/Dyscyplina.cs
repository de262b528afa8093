namespace GarvoRia.Core
{
    /// <summary>Jazda albo bieg; kilka nazw jednej wartości to aliasy.</summary>
    public enum Dyscyplina
    {
        Jazda, Rower = Jazda, Kolarstwo = Jazda, KolarstwoRowerem = Jazda, Droga = Jazda,
        Bieg, Bieganie = Bieg, Biegi = Bieg
    }
}
