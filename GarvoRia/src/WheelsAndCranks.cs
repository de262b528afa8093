/*
 * Every frame while a rider is assigned, each wheel turns about its local X axis at SmoothSpeed
 * over wheelRadius, and the cranks turn at SmoothCadence revolutions per minute.
 */
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Animacja kół (rotacja X zgodna z prędkością) i korby (z kadencji).
    /// </summary>
    public class WheelsAndCranks : MonoBehaviour
    {
        public RiderController rider;
        public Transform[] wheels;
        public Transform cranks;

        public float wheelRadius = 0.34f;

        void Update()
        {
            if (rider == null) return;

            // v/r in rad/s, converted to degrees for this frame; the radius is clamped to 0.01 to
            // avoid dividing by zero. 10 m/s on 0.34 m gives about 1685°/s.
            float spinWheel = rider.SmoothSpeed / Mathf.Max(0.01f, wheelRadius) * Mathf.Rad2Deg * Time.deltaTime;
            foreach (var w in wheels)
                if (w != null) w.Rotate(spinWheel, 0f, 0f, Space.Self);

            // Negative cadence is clamped to zero so the cranks never turn backward; 90 rpm gives
            // 540°/s.
            float rpm = Mathf.Max(0f, rider.SmoothCadence);
            if (cranks != null)
                cranks.Rotate((rpm / 60f) * 360f * Time.deltaTime, 0f, 0f, Space.Self);
        }
    }
}
