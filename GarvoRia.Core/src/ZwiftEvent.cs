/*
 * Holds one event as public mutable fields without behaviour; only Sub starts at a non-default
 * value.
 */
namespace GarvoRia.Core
{
    public sealed class ZwiftEvent
    {
        public string Kind;
        public string Model;
        public bool ShiftUp, ShiftDown;
        public uint Map;
        public int Level;
        public bool Stopped;
        public int Sub = -1;                  // -1 = absent
    }
}
