namespace GarvoRia.Core
{
    /// <summary>Wynik jednej ramki pilota (PilotLink.FeedAsync).</summary>
    public struct PilotFeed
    {
        public bool Buttons;
        /// <summary>+1 bieg w górę, -1 w dół, 0 bez zmiany.</summary>
        public int Shift;
        public bool Handshake, Battery, Stopped, JustLocked, ModelChanged;
    }
}
