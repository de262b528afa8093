using UnityEngine;

namespace GarvoRia
{
    /// <summary>Wysokość terenu pod punktem: ta sama próbka co Zycie.Ziemia (terenów bieżącego świata), poza terenem y punktu.</summary>
    public static class WysokoscTerenu
    {
        public static float Py(Vector3 p) { return Zycie.Ziemia(p, p.y); }
    }
}
