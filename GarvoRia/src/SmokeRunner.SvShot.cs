/*
 * Declares a private nested value type inside the partial runner that holds a string name and five
 * float fields: km, yaw, pitch, h and fov.
 */
using UnityEngine;

namespace GarvoRia
{
    public partial class SmokeRunner : MonoBehaviour
    {
        struct SvShot
        {
            public string name;
            public float km;
            public float yaw;
            public float pitch;
            public float h;
            public float fov;
        }
    }
}
