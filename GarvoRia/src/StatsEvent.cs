using System;

namespace GarvoRia
{
    /// <summary>Start w wydarzeniu z konta Ligi (element stEvents ramki wpstats).</summary>
    [Serializable]
    public class StatsEvent
    {
        public string id, label, date, bike, review;
        public int isTest, place, riders, points;
    }
}
