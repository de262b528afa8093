namespace GarvoRia
{
    /// <summary>Układ menu: komputer (domyślny), tablet, telefon poziomo/pionowo, stały wymiar bez wcięć, biegacz.</summary>
    public enum FormatMenu { Komputer = 0, Tablet, TelPoz, TelPion, InnyWymiar, Biegacz }
}
