/*
 * Route card asset holding a RouteEntry for the list together with the in-game route name, an
 * optional running-mode frame and a competition name. It also stores format, minimum game version,
 * editor version and build stamp as strings.
 */
using UnityEngine;

namespace GarvoRia
{
    public class KartaTrasy : ScriptableObject
    {
        public const int FormatKodu = 1;
        [Tooltip("Kadr trasy z biegaczami do menu w biegu (pusty = kadr rowerowy)")]
        public UnityEngine.Texture2D kadrBieg;
        /// <summary>
        /// The default equals FormatKodu.
        /// </summary>
        public int format = 1;
        [Tooltip("Najstarsza wersja gry, która umie jechać tę mapę (paczka + ustawienia w paczce)")]
        public string minGame = "1.0.24";
        [Tooltip("Nazwa trasy w HUD / mostku / WP (RouteManager.routeNames) — RouteEntry.name to nazwa na liście")]
        public string routeName = "";
        public RouteEntry entry = new RouteEntry();
        [Tooltip("Nazwa zawodów w kalendarzu Ligi (RouteExtras: karta ZAWODY REALNE); puste = brak karty")]
        public string zawody = "";
        [Tooltip("Wersja edytora, którą zbudowano kartę (PlayerSettings.bundleVersion) — do logu")]
        public string zbudowano = "";
        [Tooltip("Kiedy zbudowano kartę: „rr-MM-dd GG:mm” jak stempel buildu gry; puste = karta nie podmienia trasy wbudowanej")]
        public string kiedy = "";
    }
}
