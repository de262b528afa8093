using System.Collections.Generic;
using GarvoRia.Events;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Linia startu wydarzenia: do sygnału zawodnicy stoją na linii obok siebie,
    /// każdy na pasie wyznaczonym z kluczy startowych.
    /// </summary>
    public static class StartLine
    {
        /// <summary>Linia trwa jeszcze tyle ms po sygnale startu.</summary>
        public const long GunGraceMs = 1500;
        /// <summary>
        /// LaneTau is not read in this file.
        /// </summary>
        public const float LaneTau = 0.35f;

        /// <summary>Ustawienie na linii: faza Grid, do sygnału i chwilę po nim.</summary>
        public static bool Active =>
            EventRun.Phase == EventRun.Stage.Grid &&
            ServerClock.NowMs() < EventRun.StartMs + GunGraceMs;

        /// <summary>Zawodnik stoi na linii: blisko niej i prawie bez ruchu.</summary>
        public static bool StandingOnLine(float d, float v)
            => d < 1f && v < 0.3f;

        public static long SelfKey => StartGrid.Key(SelfUserId, 0);

        /// <summary>Id gracza z klienta wydarzeń, a bez niego zapamiętane w PlayerPrefs.</summary>
        public static int SelfUserId
        {
            get
            {
                var c = EventsClient.Instance;
                // A user id of zero or less means the events client has no logged-in player yet.
                if (c != null && c.UserId > 0) return c.UserId;
                return PlayerPrefs.GetInt("bramevel.userId", 0);
            }
        }

        public static void SetRemoteKeys(List<long> keys)
        {
            remoteKeys.Clear();
            if (keys != null) remoteKeys.AddRange(keys);
            remoteKeysFrame = Time.frameCount;
        }

        /// <summary>Klucze pozostałych zawodników; nieodświeżane dłużej niż dwie klatki się nie liczą.</summary>
        static IReadOnlyList<long> Remotes =>
            Time.frameCount - remoteKeysFrame > 2 ? null : remoteKeys;

        /// <summary>
        /// The count includes this rider along with the remote keys.
        /// </summary>
        public static int LineCount => (Remotes?.Count ?? 0) + 1;

        public static int RankSelf() => StartGrid.Rank(SelfKey, Remotes);

        public static int RankRemote(long key) =>
            StartGrid.Rank(key, Remotes) + (SelfKey < key ? 1 : 0);

        public static float SelfLane(RoadPath path)
            => Center(path) + StartGrid.Slot(RankSelf(), LineCount);

        public static float RemoteLane(RoadPath path, long key)
            => Center(path) + StartGrid.Slot(RankRemote(key), LineCount);

        static RoadPath centerFor;
        static float centerCached;

        public static float Center(RoadPath path)
        {
            if (path == null) return 0f;
            if (centerFor != path)
            {
                centerFor = path;
                var profile = path.GetComponent<LaneProfile>();
                // The line centre is offset by 1.6 m from the lane the profile gives at distance
                // 0; without a profile the centre is 0.
                centerCached = profile != null ? profile.Lane(0f, 1.6f) - 1.6f : 0f;
            }
            return centerCached;
        }

        static readonly List<long> remoteKeys = new List<long>();
        static int remoteKeysFrame = -10;
    }

    /// <summary>
    /// Na linii startu pokazuje trenażer pod zawodnikiem; koło zamachowe kręci się
    /// według kadencji i mocy z mostka.
    /// </summary>
    public class StartLineDriver : MonoBehaviour
    {
        public RiderController rider;
        public BridgeClient bridge;

        TrainerStand stand;
        float power;

        void OnEnable()
        {
            if (bridge != null) bridge.OnTelemetry += OnTelemetry;
        }

        void OnDisable()
        {
            if (bridge != null) bridge.OnTelemetry -= OnTelemetry;
        }

        void OnTelemetry(BridgeMsg m) => power = m.power3s;

        void Update()
        {
            if (rider == null) return;
            bool show = StartLine.Active && rider.isActiveAndEnabled;
            // The trainer is created the first time it is shown and then reused, hidden outside
            // the start line.
            if (show && stand == null) stand = TrainerStand.For(rider.gameObject);
            if (stand == null) return;
            stand.rideHeight = rider.rideHeight;
            // Flywheel speed follows smoothed cadence and the 3-second power from the last
            // telemetry message.
            stand.flywheelRpm = StartGrid.FlywheelRpm(rider.SmoothCadence, power);
            stand.SetShown(show);
        }
    }
}
