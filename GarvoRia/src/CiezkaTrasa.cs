using System;
using System.Collections.Generic;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Ciężka trasa: na Androidzie z pamięcią do progu trybu oszczędnego (4 GB) paczka świata
    /// od RideConfig.CiezkaTrasaMb w górę wymaga potwierdzenia przed wczytaniem. Przełącznik
    /// i próg z panelu WP (ciezka_trasa, ciezka_mb).
    /// </summary>
    public static class CiezkaTrasa
    {
        // potwierdzone w tej sesji — drugi raz już nie pytamy
        static readonly HashSet<string> potwierdzone = new HashSet<string>();

        static bool Urzadzenie => RideConfig.CiezkieTrasy && Application.platform == RuntimePlatform.Android
                                  && GarvoRiaLowRam.SystemMb > 0 && GarvoRiaLowRam.SystemMb <= GarvoRiaLowRam.ThresholdMb;

        static long Mb(string routeId) => MapDownloader.RozmiarPaczki(routeId) / (1024L * 1024L);

        /// <summary>Czy ta trasa wymaga na tym urządzeniu potwierdzenia (rozmiar paczki ≥ progu).</summary>
        public static bool Pytaj(string routeId)
        {
            if (!Urzadzenie || string.IsNullOrEmpty(routeId) || potwierdzone.Contains(routeId)) return false;
            return Mb(routeId) >= RideConfig.CiezkaTrasaMb;
        }

        /// <summary>Okienko potwierdzenia; dalej = trasa potwierdzona do końca sesji i onGo.</summary>
        public static void Pokaz(string routeId, string name, Action onGo, Action onBack = null)
        {
            bool bieg = DyscyplinaGry.Bieganie;
            InfoModal.Show("CIĘŻKA TRASA",
                name + " · " + Mb(routeId) + " MB\n\nTa mapa jest duża jak na pamięć tego urządzenia: wczytanie potrwa dłużej, a inne aplikacje warto zamknąć.",
                null, null, bieg ? "BIEGNIJ" : "JEDŹ", null, null, "WRÓĆ",
                () => { potwierdzone.Add(routeId); onGo?.Invoke(); }, onBack,
                0f, true, null, null, false, false);
        }

        /// <summary>Dopisek do linii pamięci w logu: własny odstęp albo "".</summary>
        public static string Dopisek => Urzadzenie ? " · ciężkie trasy od " + RideConfig.CiezkaTrasaMb + " MB" : "";
    }
}
