/*
 * Keeps a millisecond offset from the local UTC clock to server time for NowMs. Samples from the
 * world connection and from REST replies go into separate lists of at most twelve. Each new sample
 * triggers Recompute, which takes the offset from world samples when EventMath.PickOffset accepts
 * them and falls back to REST samples otherwise. Until a pick succeeds, Known is false and NowMs
 * equals local time.
 */
using System.Collections.Generic;
using GarvoRia.Events;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Zegar serwera: przesunięcie względem lokalnego czasu z próbek świata,
    /// a gdy ich brak — z próbek zapytań REST.
    /// </summary>
    public static class ServerClock
    {
        const int MaxSamples = 12;

        /// <summary>
        /// Keeps its last value whenever neither list yields an offset.
        /// </summary>
        static long offset;
        static bool known;
        static string source = "";
        static readonly List<ClockSample> world = new List<ClockSample>();
        static readonly List<ClockSample> rest = new List<ClockSample>();

        public static long LocalNowMs() => System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        public static long NowMs() => LocalNowMs() + offset;

        public static long OffsetMs => offset;
        public static bool Known => known;
        public static string Source => source;

        public static void AddWorld(long offsetMs, long rttMs)
        {
            // Stamped with the local time of arrival.
            Add(world, new ClockSample { offsetMs = offsetMs, rttMs = rttMs, atMs = LocalNowMs() });
            Recompute();
        }

        public static void AddRest(long serverMs, long sentLocalMs, long recvLocalMs)
        {
            // Non-positive server times are dropped.
            if (serverMs <= 0) return;
            Add(rest, EventMath.RestSample(serverMs, sentLocalMs, recvLocalMs));
            Recompute();
        }

        static void Add(List<ClockSample> list, ClockSample s)
        {
            list.Add(s);
            // A thirteenth sample drops the oldest, so each list holds the latest twelve.
            if (list.Count > MaxSamples) list.RemoveAt(0);
        }

        static void Recompute()
        {
            long now = LocalNowMs();
            long before = offset;
            if (EventMath.PickOffset(world, now, out long fromWorld))
            {
                offset = fromWorld;
                known = true;
                source = "świat";
            }
            else if (EventMath.PickOffset(rest, now, out long fromRest))
            {
                offset = fromRest;
                known = true;
                source = "WP";
            }
            else
            {
                // With nothing chosen, offset, Known and Source stay unchanged and nothing is
                // logged.
                return;
            }
            // Only changes larger than one second are logged.
            if (System.Math.Abs(offset - before) > 1000)
                Debug.Log($"[event] zegar serwera: offset {offset} ms (źródło: {source}, było {before} ms)");
        }

        public static void DebugSet(long offsetMs)
        {
            // Clearing both lists stops old samples from overriding the debug value; a later
            // sample can still replace it.
            world.Clear();
            rest.Clear();
            offset = offsetMs;
            known = true;
            source = "debug";
        }
    }
}
