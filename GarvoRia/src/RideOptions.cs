using System;
using System.Text;
using UnityEngine;
using GarvoRia.Core;

namespace GarvoRia {

    // Ustawienia sesji jazdy – odczyt, walidacja z RideConfig, zapamiętanie i stan aktywny.
    // Logika ustawień jest w GarvoRia.Core (RideOpts); tu tylko PlayerPrefs i routing.
    // Zapamiętane wartości przy odczycie przechodzą przez obcięcie do widełek.
    public static class RideOptions {

        const string KSaved = "bramevel.ro.saved";
        const string KDiff = "bramevel.ro.diff";
        const string KErg = "bramevel.ro.erg";
        const string KSolo = "bramevel.ro.solo";
        const string KCda = "bramevel.ro.cda100";   // setki m², -1 = standard
        const string KBots = "bramevel.ro.bots2";
        const string KGroupN = "bramevel.ro.groupN";
        const string KGhost = "bramevel.ro.ghost.";
        const string KSegs = "bramevel.ro.segs";     // 0 = segmenty wyłączone, 1 = włączone
        const string KKilka = "bramevel.ro.kilka";  // kolejne trasy serii, po przecinku
        const string KGearFast = "bramevel.ro.gearfast";
        const string KGearStep = "bramevel.ro.gearstep";
        public static int GearFastPref {
            get {
                var c = Cfg.Sanitized();
                // When the option is switched off in config, the stored preference is ignored and
                // the config default is used.
                if (c.ro_gearfast_on == 0) return Gears.ClampGearFastLevel(c.ro_gearfast_def);
                return Gears.ClampGearFastLevel(PlayerPrefs.GetInt(KGearFast, c.ro_gearfast_def));
            }
        }

        public static int GearStepPref {
            get {
                var c = Cfg.Sanitized();
                // Same rule as the fast gear: a disabled option forces the config default.
                if (c.ro_gearstep_on == 0) return Gears.ClampGearStepLevel(c.ro_gearstep_def);
                return Gears.ClampGearStepLevel(PlayerPrefs.GetInt(KGearStep, c.ro_gearstep_def));
            }
        }
        // Stan bieżącej sesji jazdy.
        public static RideOptsState Active { get; private set; } = RideOpts.Standard();

        public static RideOptsCfg Cfg => RideConfig.RideOpts ?? new RideOptsCfg();   // bez konfiguracji = domyślna
        public static bool ScreenEnabled => Cfg.ro_screen != 0;

        public static void SetActive(RideOptsState s) {
            Active = s;
            Debug.Log("[opcje] jazda: " + s);
        }

        // Powrót do standardu.
        public static void ResetActive() { Active = RideOpts.Standard(); }

        // CdA aktywnej jazdy; w uzbrojonym biegu zawodów – CdA wyliczone z ustawień zawodów.
        public static double TejJazdyCda => !EventRun.Armed ? Active.Cda : RideOpts.EventCda(EventRun.Cda);

        public static RideOptsState Defaults() { return RideOpts.Defaults(Cfg); }

        // Zapamiętana wersja albo domyślne z RideConfig; zapamiętane wartości przechodzą przez obcięcie, więc stare nie obchodzą widełek.
        public static RideOptsState LoadRemembered(string route = "") {
            // With no saved flag, defaults still pick up the route's remembered ghost and series,
            // since those are stored per route and independently of the saved flag.
            var d = Defaults();
            if (PlayerPrefs.GetInt(KSaved, 0) != 1) {
                d.GhostRide = RememberedGhost(route);
                d.Trasy = RememberedTrasy(route);
                return RideOpts.Clamp(d, Cfg);
            }
            // Every stored value falls back to the matching default when its key is missing, and
            // the whole state is clamped so out-of-range stored numbers cannot reach the ride.
            return RideOpts.Clamp(new RideOptsState {
                DiffPct = PlayerPrefs.GetInt(KDiff, d.DiffPct),
                Erg = PlayerPrefs.GetInt(KErg, d.Erg ? 1 : 0) != 0,
                Solo = PlayerPrefs.GetInt(KSolo, d.Solo ? 1 : 0) != 0,
                Cda = RememberedCda(d.Cda),
                Bots = (RideBots)PlayerPrefs.GetInt(KBots, (int)d.Bots),
                GroupN = PlayerPrefs.GetInt(KGroupN, d.GroupN),
                GhostRide = RememberedGhost(route),
                SegsOff = PlayerPrefs.GetInt(KSegs, d.SegsOff ? 0 : 1) == 0,
                Trasy = RememberedTrasy(route),
                GearFast = Gears.ClampGearFastLevel(PlayerPrefs.GetInt(KGearFast, d.GearFast)),  // poziom biegu „raz”
                GearStep = Gears.ClampGearStepLevel(PlayerPrefs.GetInt(KGearStep, d.GearStep))   // poziom biegu „na kilka”
            }, Cfg);
        }

        public static void Remember(RideOptsState s, string route = "") {
            PlayerPrefs.SetInt(KSaved, 1);
            PlayerPrefs.SetInt(KDiff, s.DiffPct);
            PlayerPrefs.SetInt(KErg, s.Erg ? 1 : 0);
            PlayerPrefs.SetInt(KSolo, s.Solo ? 1 : 0);
            // CdA is stored in hundredths; a standard CdA is written as -1 so a later change to
            // the standard value is picked up instead of a frozen number. Example: 0.32 is stored
            // as 32.
            PlayerPrefs.SetInt(KCda, s.StandardCda ? -1 : (int)Gears.JsRound(s.Cda * 100));
            PlayerPrefs.SetInt(KBots, (int)s.Bots);
            PlayerPrefs.SetInt(KGroupN, s.GroupN);
            PlayerPrefs.SetInt(KSegs, s.SegsOff ? 0 : 1);
            PlayerPrefs.SetInt(KGearFast, Gears.ClampGearFastLevel(s.GearFast));
            PlayerPrefs.SetInt(KGearStep, Gears.ClampGearStepLevel(s.GearStep));
            // Kolejne trasy serii (indeksy 1..n).
            PlayerPrefs.SetString(KKilka, KolejneTrasy(s.Trasy));
            string key = RouteKey(route);
            // The ghost ride is only written, never cleared here, so an empty choice keeps the
            // previously remembered ride for the route.
            if (key.Length > 0 && !string.IsNullOrEmpty(s.GhostRide)) PlayerPrefs.SetString(KGhost + key, s.GhostRide);
            PlayerPrefs.Save();
        }

        static double RememberedCda(double std) {
            int cda = PlayerPrefs.GetInt(KCda, -1);
            // Zero or negative means standard, as does 35, so only other positive hundredths
            // override the default.
            if (cda > 0 && cda != 35) return cda / 100.0;   // 35 = stary zapis 0.35, traktowany jak standard
            return std;
        }

        // Kolejne trasy serii zaplanowane dla danej trasy; brak zapisu albo trasy = null.
        public static string[] RememberedTrasy(string route) {
            string key = RouteKey(route);
            string txt = PlayerPrefs.GetString(KKilka, "");
            if (key.Length <= 0 || txt.Length <= 0) return null;
            // The series is stored once, not per route; Plan rebuilds it starting from the current
            // route key.
            return KilkaTras.Plan(key, txt.Split(','), null);
        }

        static string KolejneTrasy(string[] trasy) {
            // The first entry is the current route itself, so only entries from index 1 are saved;
            // a single route saves an empty string.
            if (trasy == null || trasy.Length < 2) return "";
            var sb = new StringBuilder();
            for (int i = 1; i < trasy.Length; i++) {
                if (sb.Length > 0) sb.Append(',');
                sb.Append(trasy[i]);
            }
            return sb.ToString();
        }

        // Ostatnio wybrana jazda ducha dla danej trasy.
        public static string RememberedGhost(string route) {
            string key = RouteKey(route);
            return key.Length > 0 ? RideOpts.CleanRideId(PlayerPrefs.GetString(KGhost + key, "")) : "";
        }

        // Przycięta nazwa trasy małymi literami; pusta albo dłuższa niż 40 znaków = brak klucza.
        static string RouteKey(string route) {
            route = (route ?? "").Trim().ToLowerInvariant();
            return route.Length <= 0 || route.Length > 40 ? "" : route;
        }
    }
}
