using System;

namespace GarvoRia.Core
{
    /// <summary>Meta na trasie z pętlą: dojazd jedzie się raz, dalej powtarza się pętla (jak RoadPath.Wrap).</summary>
    public static class RideState
    {
        /// <summary>Meta przeniesiona na pętlę; ≤ 0 gdy dane nie pozwalają jej umieścić.</summary>
        public static double MetaWPetli(double metaM, double totalM, double leadInM)
        {
            double lead = Math.Max(0, leadInM), petla = totalM - lead;
            if (!(metaM > 0) || !(petla > 1)) return 0;
            if (metaM <= totalM) return metaM;
            double r = (metaM - lead) % petla;
            // Meta dokładnie na początku pętli leży na jej końcu.
            return r > 1e-6 ? lead + r : totalM;
        }

        /// <summary>Dystans od zawiniętej pozycji do mety w przód; za metą w dojeździe 0.</summary>
        public static double DoMety(double wrappedPos, double metaM, double totalM, double leadInM)
        {
            double m = MetaWPetli(metaM, totalM, leadInM);
            if (m <= 0) return 0;
            if (wrappedPos <= m) return m - Math.Max(0, wrappedPos);
            double lead = Math.Max(0, leadInM);
            return m >= lead ? m + (totalM - lead) - wrappedPos : 0;
        }
    }
}
