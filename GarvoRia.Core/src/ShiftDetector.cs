namespace GarvoRia.Core
{
    /// <summary>Jedna zmiana biegu na jedno wciśnięcie: ramki powtarzają się, póki przycisk jest trzymany.</summary>
    public sealed class ShiftDetector
    {
        private bool up, down;

        public int Feed(ZwiftEvent ev)
        {
            if (ev == null) return 0;
            // Only the press edge counts; both pressed at once cancel out.
            int r = (ev.ShiftUp && !up ? 1 : 0) - (ev.ShiftDown && !down ? 1 : 0);
            up = ev.ShiftUp; down = ev.ShiftDown;
            return r;
        }

        public void Reset() { up = down = false; }
    }
}
