namespace GarvoRia
{
    /// <summary>Stan paczki mapy trasy na ekranie tras (MapTilesDownloadUi.StateOf).</summary>
    public enum MapState
    {
        Ready = 0,
        Download = 1,
        Update = 2,
        Downloading = 3,
        Error = 4,
        Offline = 5
    }
}
