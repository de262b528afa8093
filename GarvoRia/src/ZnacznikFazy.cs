namespace GarvoRia
{
    /// <summary>Typ znaczników czasu, które FazyKlatki wstawia w pętlę gracza.</summary>
    public struct ZnacznikFazy { }
}
