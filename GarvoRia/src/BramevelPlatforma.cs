using System.IO;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>Platforma buildu: telefon/tablet/TV (Mobilna), Apple TV (Telewizor) i folder danych gry (Dane).</summary>
    public static class BramevelPlatforma
    {
        /// <summary>Apple TV (tvOS): pilot zamiast dotyku i kursora.</summary>
        public static bool Telewizor { get { return Application.platform == RuntimePlatform.tvOS; } }

        /// <summary>Telefon, tablet albo TV: bez lokalnego panelu sprzętu, sklep zamiast instalatora.</summary>
        public static bool Mobilna
        {
            get
            {
                var p = Application.platform;
                return p == RuntimePlatform.Android || p == RuntimePlatform.IPhonePlayer || Telewizor;
            }
        }

        /// <summary>Zapisywalny folder danych gry (logi, mapy, kadry, zrzuty, przełączniki menu2*.txt).</summary>
        public static string Dane
        {
            get
            {
                string d = Application.persistentDataPath;
                try { if (!string.IsNullOrEmpty(d)) Directory.CreateDirectory(d); }
                catch (System.Exception e) { Debug.LogWarning("[dane] " + e.Message); }
                return d;
            }
        }
    }
}
