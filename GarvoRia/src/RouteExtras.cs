using System;
using System.Collections.Generic;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Dodatki tras: realne zawody przypięte do trasy (karta ZAWODY REALNE) z kart tras z serwera
    /// (KartaTrasy.zawody) i ich terminy.
    /// </summary>
    public class RouteExtras : MonoBehaviour
    {
        /// <summary>Jeden dzień zawodów w kalendarzu.</summary>
        public class Dzien
        {
            public string name;
            public bool tentative;
            public DateTime date;
            public string[] dists;
        }

        static readonly Dictionary<string, string> zawody = new Dictionary<string, string>();

        /// <summary>Nazwa realnych zawodów trasy; "" gdy brak.</summary>
        public static string ZawodyDla(string routeId)
        {
            string z;
            return !string.IsNullOrEmpty(routeId) && zawody.TryGetValue(routeId, out z) ? z : "";
        }

        /// <summary>Przypina zawody z karty trasy (puste = bez zmian).</summary>
        public static void DodajZawody(string routeId, string nazwa)
        {
            if (string.IsNullOrEmpty(routeId) || string.IsNullOrEmpty(nazwa) || nazwa.Trim().Length == 0) return;
            zawody[routeId] = nazwa.Trim();
        }

        /// <summary>Terminy zawodów trasy; null = bez bloku ZAWODY REALNE. Gra nie ma źródła terminów
        /// (kalendarz Ligi nie przychodzi ani z karty, ani z panelu), więc bloku nie ma.</summary>
        public static IList<Dzien> DaysFor(string routeId)
        {
            return null;
        }
    }
}
