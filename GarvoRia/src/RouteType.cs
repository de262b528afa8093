namespace GarvoRia
{
    /// <summary>Typ przebiegu trasy (RouteEntry.routeType); Unknown = kafel TYP ukryty.</summary>
    public enum RouteType
    {
        Unknown = 0,
        Loop = 1,
        OutAndBack = 2,
        PointToPoint = 3
    }
}
