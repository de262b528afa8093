/*
 * Reads numeric overrides once from the process command line and serves them by key, falling back
 * to a caller default or to a config flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace GarvoRia
{
    public static class BramaOpcje
    {
        public const string Flaga = "-garvoria-brama";

        static Dictionary<string, float> cli;
        static bool parsed;

        static void Cli()
        {
            // Parsing runs once; later calls reuse cli, which stays null when the flag is absent.
            if (parsed) return;
            parsed = true;
            var args = Environment.GetCommandLineArgs();
            // Stops one short of the end, so a trailing flag with no value is ignored.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] != Flaga) continue;
                // A repeated flag replaces the dictionary, so the last occurrence wins.
                cli = new Dictionary<string, float>();
                foreach (var pair in args[i + 1].Split(','))
                {
                    var kv = pair.Split('=');
                    float w;
                    // Pairs without exactly one '=' or with a non-numeric value are skipped;
                    // "a=1,b,c=x" keeps only a=1.
                    if (kv.Length == 2 && float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out w))
                        cli[kv[0].Trim()] = w;
                }
                Debug.Log("[brama] " + Flaga + " " + args[i + 1] + " (kluczy: " + cli.Count + ")");
            }
        }

        /// <summary>Wartość klucza z argumentu uruchomienia; w razie braku — podana wartość domyślna.</summary>
        public static float V(string klucz, float d)
        {
            Cli();
            float w;
            return (cli != null && cli.TryGetValue(klucz, out w)) ? w : d;
        }

        /// <summary>Włączenie trybu: z argumentu (`wl`), gdy podany — inaczej z RideConfig.BramyTreningu.</summary>
        public static bool Wl
        {
            get
            {
                Cli();
                float w;
                // Any wl above 0.5 enables the mode: wl=1 turns it on, wl=0 turns it off.
                return (cli != null && cli.TryGetValue("wl", out w)) ? w > 0.5f : RideConfig.BramyTreningu;
            }
        }
    }
}
