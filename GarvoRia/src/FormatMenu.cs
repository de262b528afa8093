namespace GarvoRia
{
    /// <summary>Układ menu: komputer (domyślny), tablet, telefon poziomo/pionowo; InnyWymiar i Biegacz to nazwy komputera w części plików.</summary>
    public enum FormatMenu { Komputer = 0, Tablet, TelPoz, TelPion, InnyWymiar = Komputer, Biegacz = Komputer }
}
