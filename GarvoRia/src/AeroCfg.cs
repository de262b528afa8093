using GarvoRia.Core;

namespace GarvoRia
{
    /// <summary>Domyślne CdA zawodnika: to samo co RideOpts.CDA_STD.</summary>
    public static class AeroCfg
    {
        public const double DEFAULT_CDA = RideOpts.CDA_STD;
    }
}
