namespace GarvoRia.Ftp
{
    /// <summary>
    /// Protokół testu FTP: pełna rampa (6 min rozgrzewki, start 100 W, +20 W co minutę), rampa lite
    /// (start 50 W, +15 W) i test 20 minut (21 min rozgrzewki w ERG, 20 min wolnej jazdy, 5 min schłodzenia).
    /// Kilka nazw na tę samą wartość — tak, jak piszą je ekrany.
    /// </summary>
    public enum FtpProtocol
    {
        Full = 0, Lite = 1, Ftp20 = 2,
        Full20 = Full, Ramp = Full, Twentyone = Full,
        Lite7 = Lite, RampLite = Lite,
        Twenty = Ftp20
    }
}
