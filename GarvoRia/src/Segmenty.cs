/*
 * Turns segment data into display strings (times, power, names, type labels, distance and climb
 * facts, the selected route id) and, once after the first scene loads, builds one persistent
 * GameObject holding the segment module. Install finds the bridge, main menu and route manager in
 * the scene, adds the client, live tracker and UI components to an inactive object, wires their
 * references, then activates it. The static properties expose the created components, and
 * command-line flags switch the client to demo data or start screenshot coroutines.
 */
using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Odcinki — formatowanie tekstów i instalacja modułu w jednym GameObject-cie (Bootstrap niżej).
namespace GarvoRia
{
    // ━━━ Sformatowane teksty ━━━
    public static class Odcinki
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Negative input is clamped to zero; the third field is tenths, not hundredths. Example:
        /// 83456 ms gives total 83, tenths 4, min 1, s 23, so "1:23,4"; 3725000 ms reaches an hour
        /// and drops tenths, giving "1:02:05".
        /// </summary>
        public static string Fmt(int ms)                // m:ss,d albo h:mm:ss
        {
            if (ms < 0) ms = 0;
            var total = ms / 1000;
            var cs = (ms % 1000) / 100;
            var h = total / 3600;
            var min = (total % 3600) / 60;
            var s = total % 60;
            return h > 0
                ? string.Format(Inv, "{0}:{1:00}:{2:00}", h, min, s)
                : string.Format(Inv, "{0}:{1:00},{2}", min, s, cs);
        }
        /// <summary>
        /// The sign is dropped, so -1500 and 1500 both give "0:01,5".
        /// </summary>
        public static string Diff(int ms) => Fmt(Mathf.Abs(ms));
        // „5,7" — jedno miejsce po przecinku
        public static string Wkg(float v) => v.ToString("0.0", Inv).Replace('.', ',');
        /// <summary>
        /// Empty when w is zero or less; the W/KG part appears only for a positive kg. Example: 250
        /// W at 70 kg gives 3.571, so "250 W · 3,6 W/KG".
        /// </summary>
        public static string PowerLine(int w, float kg)
            => w > 0 ? w + " W" + (kg > 0 ? " · " + Wkg(w / kg) + " W/KG" : "") : "";

        // „Jan Kowalski" → „JAN K."
        public static string ShortName(string full)
        {
            if (string.IsNullOrEmpty(full)) return "";
            // Empty entries are removed, so repeated spaces add no parts; only the first word and
            // the last word's initial are kept, and a single word comes back trimmed and
            // upper-cased.
            var p = full.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return (p.Length >= 2 ? p[0] + " " + p[p.Length - 1].Substring(0, 1) + "." : full.Trim()).ToUpperInvariant();
        }

        public static string TypeLabel(string t)
        {
            // A null or unknown type falls to the default label.
            switch (t)
            {
                case "lap":    return "OKRĄŻENIE";
                case "climb":  return "PODJAZD";
                case "sprint": return "SPRINT";
                default:       return "ODCINEK";
            }
        }

        public static string Facts(SegDto s)            // „1,5 KM · +25 M · 1,7 %"
        {
            if (s == null) return "";
            // Example: length_m 1500 gives "1,5 KM". Gain and grade are appended only for a climb
            // with positive gain, and the gain is rounded to whole metres.
            var km = (s.length_m / 1000f).ToString("0.0", Inv).Replace('.', ',') + " KM";
            if (s.type == "climb" && s.gain_m > 0f)
                km += " · +" + Mathf.RoundToInt(s.gain_m) + " M · " + s.grade.ToString("0.0", Inv).Replace('.', ',') + " %";
            return km;
        }

        // aktualnie wybrana trasa → routeId; "" gdy nie wiadomo
        public static string RouteIdOf(RouteManager routes)
        {
            if (routes == null || routes.routeIds == null) return "";
            // A negative or out-of-range selection gives "" rather than throwing.
            var i = routes.Selected;
            return i >= 0 && i < routes.routeIds.Length ? routes.routeIds[i] : "";
        }
    }
}

// ━━━ Bootstrap — wstrzykuje cały moduł w grę (RuntimeInitializeOnLoad) ━━━
namespace GarvoRia
{
    public static class SegmentsBootstrap
    {
        // flaga z linii poleceń: zrzuty ekranu z danymi demo
        public const string ShotFlag = "-garvoria-odcinkishot";
        // flaga z linii poleceń: dane demo do filmu
        public const string FilmFlag = "-garvoria-odcinkifilm";

        public static SegmentsClient Client { get; private set; }
        public static SegmentLive Live { get; private set; }
        public static SegmentsScreen Screen { get; private set; }
        public static SegmentResultCard Card { get; private set; }
        public static SegPrompt Prompt { get; private set; }
        public static SegClimbHud Climb { get; private set; }      // panel wspinaczki
        public static SegLiveBoard LiveBoard { get; private set; }
        public static SegRouteRankings RouteRankings { get; private set; } // ranking odcinków trasy

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // Client is set only by a successful install, so a repeated call does nothing.
            if (Client != null) return;
            var bridge = UnityEngine.Object.FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include);
            var menu = UnityEngine.Object.FindFirstObjectByType<MainMenuController>(FindObjectsInactive.Include);
            // The module needs both the bridge and the menu; routes may be null, which RouteIdOf
            // turns into "".
            if (bridge == null || menu == null)
            {
                Debug.Log("[odcinki] scena bez mostka/menu — moduł nieaktywny");
                return;
            }
            var routes = UnityEngine.Object.FindFirstObjectByType<RouteManager>(FindObjectsInactive.Include);
            var go = new GameObject("GarvoRiaOdcinki");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.SetActive(false);    // komponenty budzą się dopiero po podpięciu referencji
            Client = go.AddComponent<SegmentsClient>();
            Client.routes = routes;
            Live = go.AddComponent<SegmentLive>();
            Live.bridge = bridge;
            Live.client = Client;
            Screen = go.AddComponent<SegmentsScreen>();
            Screen.client = Client;
            Card = go.AddComponent<SegmentResultCard>();
            Card.bridge = bridge;
            Card.live = Live;
            Card.client = Client;
            Prompt = go.AddComponent<SegPrompt>();
            Prompt.live = Live;
            var hud = go.AddComponent<SegRaceHud>();
            hud.live = Live;
            hud.prompt = Prompt;
            go.AddComponent<SegNeon>().live = Live;
            Climb = go.AddComponent<SegClimbHud>();
            Climb.live = Live;
            Climb.prompt = Prompt;
            LiveBoard = go.AddComponent<SegLiveBoard>();
            LiveBoard.live = Live;
            go.AddComponent<SegLines>().live = Live;
            RouteRankings = go.AddComponent<SegRouteRankings>();
            RouteRankings.client = Client;
            // Awake and OnEnable of the components added above run here, after all their fields
            // are set.
            go.SetActive(true);
            Debug.Log("[odcinki] moduł odcinków gotowy");

            // Fake is static and is set before any request, so Route and CountFor answer from demo
            // data from the start.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), FilmFlag) >= 0)
                SegmentsClient.Fake = SegmentsShots.SierakowFilm();
            if (Array.IndexOf(Environment.GetCommandLineArgs(), ShotFlag) >= 0)
                Client.StartCoroutine(SegmentsShots.Run());
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-garvoria-startshot") >= 0)
                Client.StartCoroutine(SegmentsStartShots.Run());
        }
    }
}
