namespace GarvoRia.Grafika
{
    /// <summary>Jedna próbka przejazdu: czas s, moc W, tętno (≤ 0 brak), kadencja, prędkość m/s, dystans m, wysokość m.</summary>
    public struct GrafikaProbka
    {
        public float t, p, hr, cad, v, d, h;
    }
}
