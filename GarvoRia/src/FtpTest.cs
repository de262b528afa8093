using System;

namespace GarvoRia.Ftp
{
    /// <summary>Wzór ramp testu: FTP = 75 % najlepszej minuty, zaokrąglone od zera (310 W → 233 W).</summary>
    public static class FtpTest
    {
        public const int MinMinutes = 3;   // ważny dopiero po 3 pełnych minutach rampy

        public static int FtpFromBest(int best1MinW) => (int)Math.Round(best1MinW * 0.75, MidpointRounding.AwayFromZero);
    }
}
