namespace GarvoRia
{
    public static partial class TrasyMapaDane
    {
        // Zgrubny zastępnik brakujących danych mapy kraju: kilkanaście punktów obrysu zamiast pełnego konturu.
        // Pkt: pary x, y w dziesiątych km mapy (x na wschód, Y w dół jak w SVG); punkt 0 to środek wachlarza wypełnienia.
        public static readonly ushort[] Pkt =
        {
            4925, 4720, 197, 1680, 296, 1440, 1576, 1232, 3497, 288, 4265, 192, 4581, 960, 5516, 880, 8669, 960,
            9358, 1680, 9457, 4560, 9949, 6320, 8472, 9520, 5910, 9200, 4531, 8320, 2463, 7440, 887, 6320, 591, 4240, 296, 2480,
        };

        // Wypełnienie: wachlarz trójkątów ze środka (0) po kolejnych punktach obrysu.
        public static readonly ushort[] Trojkaty =
        {
            0, 1, 2, 0, 2, 3, 0, 3, 4, 0, 4, 5, 0, 5, 6, 0, 6, 7, 0, 7, 8, 0, 8, 9, 0, 9, 10,
            0, 10, 11, 0, 11, 12, 0, 12, 13, 0, 13, 14, 0, 14, 15, 0, 15, 16, 0, 16, 17, 0, 17, 18, 0, 18, 1,
        };

        // Granice lądowe: zachodnia i południowa, rozdzielone Koniec.
        public static readonly ushort[] Granice = { 16, 17, 18, 1, Koniec, 12, 13, 14, 15, 16 };

        // Obrys zamknięty.
        public static readonly ushort[] Obrys = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18 };
    }
}
