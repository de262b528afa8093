namespace GarvoRia
{
    /// <summary>Miejsce przedmiotu na zawodniku i rowerze, w kolejności opisu PrzedmiotDef: kask, głowa, okulary, buty, skarpety, rama, koła.</summary>
    public enum SlotPrzedmiotu { Kask, Glowa, Okulary, Buty, Skarpety, Rama, Kola }
}
