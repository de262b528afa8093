using GarvoRia.Ftp;

namespace GarvoRia
{
    /// <summary>Wynik testu FTP: rampa (najlepsza minuta, minuty rampy, ostatni próg) albo 20 minut (średnia).</summary>
    public class FtpOutcome
    {
        public FtpProtocol protocol;
        public bool valid;
        public int ftpW, best1MinW, minutes, lastStepW, avg20W;

        public bool Ramp => protocol != FtpProtocol.Ftp20;
    }
}
