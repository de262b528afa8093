using UnityEngine;

namespace GarvoRia
{
    public partial class RoadPath : MonoBehaviour
    {
        /// <summary>Punkt osi drogi w odległości d metrów (jak SamplePos, dla odległości double).</summary>
        public Vector3 PointAt(double d)
        {
            return SamplePos((float)d);
        }
    }
}
