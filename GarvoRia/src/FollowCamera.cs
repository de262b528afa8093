/*
 * Each LateUpdate eases the camera toward a point fixed in the target's local frame, then turns it
 * toward a second local point ahead of the target, so it trails the target's position and heading.
 */
using UnityEngine;

namespace GarvoRia
{
    /// <summary>Camera locked behind a target (the rider's bike).</summary>
    public class FollowCamera : MonoBehaviour
    {
        public Transform target;
        public Vector3 offset = new Vector3(0f, 2.2f, -6.5f);
        public Vector3 lookAtOffset = new Vector3(0f, 1f, 3f);
        public float smoothing = 5f;

        private void LateUpdate()
        {
            if (target == null) return;
            Vector3 pos = target.position + (target.rotation * offset);
            // Using 1 − exp(−smoothing·dt) keeps the easing independent of frame rate. At 5 and
            // 0.02 s the camera closes about 9.5% of the remaining gap each frame.
            transform.position = Vector3.Lerp(transform.position, pos, 1f - Mathf.Exp(-smoothing * Time.deltaTime));
            Vector3 lookAt = target.position + (target.rotation * lookAtOffset);
            transform.rotation = Quaternion.Slerp(
                transform.rotation,
                Quaternion.LookRotation(lookAt - transform.position, Vector3.up),
                1f - Mathf.Exp(-smoothing * Time.deltaTime));
        }
    }
}
