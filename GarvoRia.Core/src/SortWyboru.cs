namespace GarvoRia.Core
{
    /// <summary>Sortowanie w wyborze trasy; 0 = najnowsze.</summary>
    public enum SortWyboru { Najnowsze, NajwiecejOsob, Najdluzsze, NajwiecejPodjazdow, OdAdoZ }
}
