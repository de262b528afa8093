using System;

namespace GarvoRia.Ftp
{
    /// <summary>Test 20 minut: FTP = 95 % średniej z 20 minut; plan liczony z zapisanego FTP.</summary>
    public static class FtpTest20
    {
        /// <summary>FTP, z którego liczy się plan: zapisane, a poniżej 50 W (brak FTP) 200 W.</summary>
        public static int BaseFtp(float storedFtp) => storedFtp < 50f ? 200 : (int)Math.Round(storedFtp, MidpointRounding.AwayFromZero);

        public static int FtpFromAvg(int avg20W) => (int)Math.Round(avg20W * 0.95, MidpointRounding.AwayFromZero);
    }
}
