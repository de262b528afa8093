/*
 * Collects every field that any bridge frame can carry into one flat serializable class, so a JSON
 * frame of any kind can be parsed into it and only the keys that frame contains get set. The type
 * field tells which of the commented groups holds live data. Fields of other groups keep their
 * defaults, so a frame without hr reads -1 rather than 0. RideD is the only derived member.
 */
using System;

namespace GarvoRia
{
    /// <summary>
    /// Jedna płaska wiadomość mostka — każda ramka JSON z polem "type" (telemetry, devices, btlist,
    /// result, meta, world, weather, update, wp…) czytana przez JsonUtility; brakujące klucze
    /// zostają przy wartościach domyślnych.
    /// </summary>
    [Serializable]
    public class BridgeMsg
    {
        /// <summary>
        /// Read this first: a field outside the group for this type stays at its default and says
        /// nothing about the frame.
        /// </summary>
        public string type;

        // ---- telemetry
        public float power, power3s, cadence, hr = -1f, v, d, rd, t, progress, kg, spm, incline, ascent, cda;
        public int gear, hold, inclineOk;
        public bool paused, finished;
        /// <summary>
        /// pauseReason is the text form of PauseReason: empty, manual, start, signal or low_power.
        /// </summary>
        public string pauseReason, sport, runHint;

        /// <summary>Dystans tej jazdy (rd), a bez niego dystans trasy (d).</summary>
        public float RideD => rd > 0f ? rd : d;

        // ---- devices (stan czujników i możliwości panelu)
        public string panelVersion;
        public int rideOpts, kilka, woSkip, pauseBtn, run, kroki;
        public bool btZawieszony, hasLive;
        public string trainerStatus, trainerName, trainerKind, trainerCtrl, trainerErg, trainerCtrlMode, trainerCtrlPref;
        public bool trainerCadence, trainerLevelBike;
        public float trainerLevel, trainerLevelMax;
        public string hrStatus, hrName, hrKind;
        public string cadenceStatus, cadenceName, cadenceKind;
        public string controllerStatus, controllerName, controllerModel, controllerHint;
        public bool controllerMute;
        public int controllerBattery, controllerButtons;
        public string runStatus, runName, runKind, runCal;
        public int runCalOk;
        public float runSpeedKmh, runRawKmh, runSpm;
        public string krokiStatus, krokiName;
        public float powerW, cadenceRpm, hrBpm;

        // ---- btlist
        public BtDevice[] devices;

        // ---- result (i meta)
        public bool completed;
        public float distanceM, timeSec, wkg, ascentM;
        public int avgW, maxW, avgHr, maxHr, avgCadence;

        // ---- meta (meta etapu)
        public int @event;
        public string eventId, waveId;
        public long raceMs;

        // ---- world
        public Rider[] riders;
        public int total;

        /// <summary>
        /// JsonUtility fills the riders array only because this nested class is marked
        /// Serializable; each entry is one rider from a world frame.
        /// </summary>
        [Serializable]
        public class Rider
        {
            public int id, userId;
            public string name, sport;
            public float d, v, power, wkg, cadence, cda;
        }

        // ---- ergstate
        public bool on;
        public float watts;

        // ---- weather
        public float tempC, windKmh;
        public string sky;

        // ---- update
        public string phase, message;
        public int updDone, updTotal, updMb, updMbTotal;
        public bool panelUpdate;

        // ---- wp-auth
        public bool logged, lost, przejeta;
        /// <summary>
        /// This is separate from Rider.userId; this one belongs to wp-auth frames.
        /// </summary>
        public int userId;
        public string displayName, verified, przejetaGdzie, przejetaMsg, error;

        // ---- wp-profile
        public string profileName, profileGender, profileClub, profileCity, profileAvatar;
        public int profilePoints;
        public float profileHeight, profileWeight, profileFtp;

        // ---- wzrost, FIT, zapis jazdy
        public int heightLocked;
        /// <summary>
        /// ok and dedup are shared by the height, FIT and ride-save replies, so type tells which
        /// reply set them.
        /// </summary>
        public bool ok, dedup;
        /// <summary>
        /// The @ prefix lets a C# identifier use keyword spelling, so this field matches the JSON
        /// key where.
        /// </summary>
        public string reason, segJson, rideId, @where;

        // ---- treningi
        public string wkJson, wkReason, wkError;
        public bool wkOk;

        // ---- wpstats
        public double stXp;
        public float stRunXp, stWeekTime, stWeekDist, stWeekKcal, stRunWeekTime, stRunWeekDist, stRunWeekKcal;
        public int stLevel, stDays, stRides, stRunRides;
        public string stWeekStart;
        public float[] stWeekMin, stRunWeekMin;
        public RideLog.Entry[] stRecent;
        public StatsEvent[] stEvents;

        // ---- odpowiedź na SendWpApi
        public int reqId, status;
        public string body;
    }
}
