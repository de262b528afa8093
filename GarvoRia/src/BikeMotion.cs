using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Kierunki jazdy na bieżącej trasie (ścieżka z RouteManager) w odległości d: styczna drogi,
    /// kierunek, w który patrzy kolarz (styczna w poziomie), i pion — dla kamer ujęć.
    /// </summary>
    public static class BikeMotion
    {
        static RouteManager trasy;

        static RoadPath Sciezka
        {
            get
            {
                if (trasy == null) trasy = Object.FindFirstObjectByType<RouteManager>(FindObjectsInactive.Include);
                return trasy != null ? trasy.CurrentPath : null;
            }
        }

        /// <summary>Styczna drogi (z nachyleniem), z okna próbek ścieżki.</summary>
        public static Vector3 TangentAt(double d)
        {
            RoadPath p = Sciezka;
            if (p == null) return Vector3.forward;
            p.Sample((float)d, out _, out Quaternion rot);
            return rot * Vector3.forward;
        }

        /// <summary>Kierunek kolarza: styczna rzutowana na poziom (rower stoi pionowo).</summary>
        public static Vector3 FacingAt(double d)
        {
            Vector3 t = TangentAt(d);
            t.y = 0f;
            return t.sqrMagnitude > 1e-6f ? t.normalized : Vector3.forward;
        }

        public static Vector3 UpAt(double d) => Vector3.up;
    }
}
