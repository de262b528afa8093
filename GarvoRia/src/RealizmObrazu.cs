/*
 * Decides once per session whether the image-realism packs are on. A command-line flag is read
 * first; otherwise the first existing marker file among candidate paths built from the persistent
 * data directory decides. The Wlaczony getter caches the answer in two static fields and logs it
 * with its source. Sciezki lazily yields the local file path, then a shared path two directories
 * above the data directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Przełącznik realizmu obrazu. Flaga:
    ///   -garvoria-realizm on  (albo off)  lub plik realizm.txt w katalogu danych gry.
    /// Odczyt raz na sesję — zmiana pliku/flagi wymaga restartu.
    /// </summary>
    public static class RealizmObrazu
    {
        public const string Flaga = "-garvoria-realizm";
        public const string Plik = "realizm.txt";

        public const bool DlaWszystkich = false;

        static bool sprawdzone;
        static bool wlaczony;

        /// <summary>
        /// Flaga z linii poleceń ma pierwszeństwo, potem pierwszy istniejący plik
        /// z listy ścieżek. Wynik zapamiętany do końca sesji.
        /// </summary>
        public static bool Wlaczony
        {
            get
            {
                if (sprawdzone) return wlaczony;
                sprawdzone = true;
                // Starts off, so a failure anywhere below leaves the packs disabled.
                wlaczony = false;
                string zrodlo = "brak pliku " + Plik + " w katalogu danych gry";
                try
                {
                    var args = Environment.GetCommandLineArgs();
                    int i = Array.IndexOf(args, Flaga);
                    // The flag only counts when followed by exactly "on" or "off"; for example
                    // "-garvoria-realizm yes", or the flag as the last argument, falls through to
                    // the file check.
                    if (i >= 0 && i + 1 < args.Length && (args[i + 1] == "on" || args[i + 1] == "off"))
                    {
                        wlaczony = args[i + 1] == "on";
                        zrodlo = "flaga " + Flaga + " " + args[i + 1];
                    }
                    else
                    {
                    // Pierwszy istniejący plik decyduje.
                    foreach (string sc in Sciezki())
                        if (File.Exists(sc))
                        {
                            // Content is trimmed and must start with "1": " 1\n" enables, while
                            // "0" or an empty file disables, and a disabling file still stops the
                            // search.
                            wlaczony = File.ReadAllText(sc).Trim().StartsWith("1");
                            zrodlo = "plik " + sc + (wlaczony ? "" : " bez jedynki");
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    // wlaczony is only assigned after a successful read, so the error case keeps
                    // it false.
                    zrodlo = "błąd odczytu: " + e.Message;
                }
                Debug.Log("[realizm] pakiety obrazu " + (wlaczony ? "WŁĄCZONE" : "wyłączone")
                          + " (" + zrodlo + ")");
                return wlaczony;
            }
        }

        static IEnumerable<string> Sciezki()
        {
            string dane = Application.persistentDataPath;
            // Without a data path there are no candidates, and the loop in Wlaczony finds nothing.
            if (string.IsNullOrEmpty(dane)) yield break;
            yield return Path.Combine(dane, Plik);
            string centralny = null;
            try
            {
                // Path errors are swallowed here, so only the local file is offered.
                var pakiet = Directory.GetParent(dane)?.Parent;
                if (pakiet != null)
                    centralny = Path.Combine(pakiet.FullName, "Bramevel Triathlonu", "GarvoRia", Plik);
            }
            catch (Exception) { }
            // Skips the shared path when it resolves to the local one, so the same file is not
            // checked twice.
            if (!string.IsNullOrEmpty(centralny) && centralny != Path.Combine(dane, Plik))
                yield return centralny;
        }
    }
}
