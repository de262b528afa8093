/*
 * Plain data holders for the Grafika namespace: display options, labelled values, cards,
 * per-kilometre samples, time steps and named segments. All of them expose public mutable fields
 * and have no behaviour beyond construction and copying.
 */
namespace GarvoRia.Grafika
{
    public sealed class GrafikaOpcje
    {
        public bool biala;
        public bool tetno = true, ftp = true, cda = true;
        /// <summary>
        /// MemberwiseClone makes a shallow copy. Every field here is a bool, so the copy shares no
        /// state with the source.
        /// </summary>
        public GrafikaOpcje Kopia() => (GrafikaOpcje)MemberwiseClone();
    }

    public sealed class GrafikaLiczba
    {
        public string v, u, l;
        public GrafikaFlaga f;

        public GrafikaLiczba(string v, string u, string l, GrafikaFlaga f = GrafikaFlaga.Brak)
        {
            this.v = v;
            this.u = u;
            this.l = l;
            this.f = f;
        }
    }

    public sealed class GrafikaKarta
    {
        public string n, c, s, sBez, o;
        public bool rek;
    }

    public sealed class GrafikaKm
    {
        public int km;
        public float v, p;
    }

    public sealed class GrafikaKrok
    {
        public float t0, t1;
        public int wA, wB;
        public bool wolny;
    }

    public sealed class GrafikaOdcinek
    {
        public string nazwa, odznaka;
        public float startM, endM, gainM;
        public int czasMs;
    }
}
