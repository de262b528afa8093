using System;
using System.IO;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>Tryb dev — botsterowanie (<see cref="CoachBotController"/>) i symulatory czujników
    /// (<see cref="VirtualMeasurement"/>). Włącza go edytor, znacznik repo na maszynie deweloperskiej,
    /// flaga <c>-garvoria-dev</c> albo tryb testowy logowania.</summary>
    public static class GarvoRiaDev
    {
        /// <summary>Znacznik repo na maszynie deweloperskiej.</summary>
        private const string RepoMarker = "C:\\Users\\devuser\\ride-repo\\package.json";

        /// <summary>Tryb dev na urządzeniu do testu beta — wyłączony.</summary>
        private const bool MobileBeta = false;

        private static bool resolved, isDev;

        /// <summary>Launch arg <c>-garvoria-player</c> zawsze wygrywa.</summary>
        public static bool IsDev
        {
            get
            {
                // The result is cached after the first read, so launch flags, the test mode and
                // the repo marker are checked only once per process.
                if (resolved) return isDev;
                resolved = true;
                bool player = false, dev = false;
                foreach (string a in Environment.GetCommandLineArgs())
                {
                    if (a == "-garvoria-player") player = true;
                    else if (a == "-garvoria-dev") dev = true;
                }
                // The player flag overrides every other source, including the editor and the repo
                // marker.
                if (player) { isDev = false; return isDev; }
                // The dev flag short-circuits before the file check, so the marker path is only
                // probed when no flag, editor or test mode applies.
                isDev = dev || Application.isEditor || LoginGate.TestMode || File.Exists(RepoMarker);
                if (isDev) Debug.Log("[GarvoRia] tryb DEV (boty + symulator czujników dostępne)");
                return isDev;
            }
        }
    }
}
