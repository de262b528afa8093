namespace GarvoRia.Core
{
    /// <summary>Tryb botów jazdy, zapisywany jako liczba (ro_bots_def: 0 = Off, 1 = Group).</summary>
    public enum RideBots
    {
        Off, None = Off, Brak = Off, Schowane = Off, Solo = Off, Idle = Off,
        Group, Grupa = Group, Pack = Group, Sim = Group, Forward = Group, Praca = Group,
        Ghost, Duszek = Ghost, KopiaSiebie = Ghost, Golden = Ghost, OnCourse = Ghost, DuchyZKredytu = Ghost,
        // boty serwera
        Bramevel, Panel = Bramevel
    }
}
