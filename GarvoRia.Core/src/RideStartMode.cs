namespace GarvoRia.Core
{
    /// <summary>Miejsce startu jazdy; default = od linii startu.</summary>
    public enum RideStartMode
    {
        Line, Linia = Line, Start = Line, Normal = Line, Fresh = Line, FromZero = Line, Automatyczny = Line,
        // od miejsca ostatniej jazdy
        Continue, Resume = Continue, Kontynuuj = Continue, Dalej = Continue, Last = Continue,
        Solo = Continue, Procki = Continue,
        Segment, BeforeSegment = Segment, Odcinek = Segment, PrzedOdcinkiem = Segment,
        // punkt na mapie albo profilu
        Custom, MapPoint = Custom, Punkt = Custom, AtKm = Custom, From = Custom
    }
}
