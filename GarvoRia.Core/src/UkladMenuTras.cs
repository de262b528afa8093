namespace GarvoRia.Core
{
    /// <summary>Układ mapy tras (TrasyMapaLogika.Uklad); Pion i Kwadrat Uklad nie zwraca.</summary>
    public enum UkladMenuTras { Komputer, TabletPoziom, TelefonPoziom, TabletPion, TelefonPion, Pion, Kwadrat }
}
