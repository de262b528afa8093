using System;

namespace GarvoRia.Core
{
    public static class BleParsers
    {
        /// <summary>Zrzut bajtów do diagnostyki, np. "52 69 64".</summary>
        public static string ToHex(byte[] b) => b == null ? "" : BitConverter.ToString(b).Replace('-', ' ');
    }
}
