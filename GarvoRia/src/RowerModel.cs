namespace GarvoRia
{
    /// <summary>Model roweru: triathlonowy (Standard) albo szosowy (Szosowy) — po dwie nazwy na wartość.</summary>
    public enum RowerModel
    {
        Tri = 0, Szosa = 1,
        Standard = Tri, Szosowy = Szosa
    }
}
