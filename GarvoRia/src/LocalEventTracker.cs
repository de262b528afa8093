namespace GarvoRia
{
    /// <summary>Dane lokalnego zawodnika zgłaszane przy wejściu do wydarzenia.</summary>
    public static class LocalEventTracker
    {
        /// <summary>Nazwa źródła mocy: trenażer po nazwie, symulacja jako "SIM" (reguła symulatora rozstrzyga serwer).</summary>
        public static string PowerDeviceName(string trainerName, string source)
        {
            if (source == "sim") return "SIM";
            string n = string.IsNullOrWhiteSpace(trainerName) ? "" : trainerName.Trim();
            if (n.Length > 64) n = n.Substring(0, 64);
            return n.Length > 0 ? n : "FTMS";
        }
    }
}
