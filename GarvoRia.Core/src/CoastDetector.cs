namespace GarvoRia.Core
{
    /// <summary>Wybieg: moc poniżej progu dłużej niż opóźnienie; pedałowanie wraca od razu.</summary>
    public sealed class CoastDetector
    {
        private readonly float belowW, delaySec;
        private float pod;

        public CoastDetector(float belowW, float delaySec) { this.belowW = belowW; this.delaySec = delaySec; }

        public void Reset() { pod = 0f; }

        /// <summary>True = pedałuje.</summary>
        public bool Update(float powerW, float dt)
        {
            if (powerW >= belowW) { pod = 0f; return true; }
            if (dt > 0f) pod += dt;
            return pod < delaySec;
        }
    }
}
