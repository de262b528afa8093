using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Kamera minimapy — trzyma się nad celem, patrzy w dół
    /// i obraca się zgodnie z jego kierunkiem.
    /// </summary>
    public class MinimapFollow : MonoBehaviour
    {
        public Transform target;
        public float height = 220f;

        /// <summary>
        /// LateUpdate runs after the target has moved this frame, so the camera does not lag a
        /// frame behind it.
        /// </summary>
        private void LateUpdate()
        {
            if (target == null) return;
            transform.position = target.position + Vector3.up * height;
            // Pitch 90 degrees looks straight down; only the target's yaw is copied, so tilting or
            // rolling the rider does not tip the map.
            transform.rotation = Quaternion.Euler(90f, target.eulerAngles.y, 0f);
        }
    }
}
