namespace GarvoRia
{
    /// <summary>Próbny przebieg nowego HUD-u: póki trwa, HUD nie czyta ani nie zapisuje układu gracza.</summary>
    public static class HudNowyProba
    {
        public static bool Aktywna { get; set; }
    }
}
