namespace GarvoRia
{
    /// <summary>Rozpoznanie słabej zintegrowanej karty graficznej (domyślna jakość NISKA).</summary>
    public static class SlabaKarta
    {
        public static bool Zintegrowana(string deviceName, string vendor, int memoryMb)
        {
            string n = (deviceName ?? "").ToLowerInvariant(), v = (vendor ?? "").ToLowerInvariant();
            // Intel: wszystko poza osobnymi kartami Arc.
            if (v.Contains("intel") || n.Contains("intel")) return !n.Contains("arc");
            // AMD: zintegrowane Radeony w APU ("Radeon Graphics", Vega, Radeon 7x0M).
            if (v.Contains("amd") || v.Contains("advanced micro") || v.StartsWith("ati") || n.Contains("radeon"))
                return n.Contains("radeon(tm) graphics") || n.Contains("radeon graphics") || n.Contains("vega") || n.EndsWith("m graphics");
            // Nieznana karta z małą pamięcią (pamięć współdzielona).
            return memoryMb > 0 && memoryMb < 1024;
        }
    }
}
