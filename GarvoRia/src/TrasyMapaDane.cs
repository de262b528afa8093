/*
 * Declares one ushort constant in a static partial class.
 */
namespace GarvoRia
{
    public static partial class TrasyMapaDane
    {
        /// <summary>
        /// Equals ushort.MaxValue, the largest value a ushort holds.
        /// </summary>
        public const ushort Koniec = 65535;
    }
}
