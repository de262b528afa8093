/*
 * Encodes a Ride into the bytes of a FIT activity file, held in memory. Build first scans the
 * samples for maxima, the first position and climb. It then writes each message as a definition
 * followed by data through Msg, which clamps numbers and maps negatives to the FIT invalid value.
 * The record, lap and session definitions include position fields only when some sample has a
 * position, so each definition and its data writes must change together. The body is then wrapped
 * in a 14-byte header carrying its own CRC and followed by a CRC over header and body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GarvoRia
{
    /// <summary>
    /// Zapis jazdy lub biegu do pliku FIT typu activity. Plik zawiera kolejno: file_id,
    /// file_creator, device_info, zdarzenia timera, rekordy próbek, okrążenia (albo jedno
    /// na całość), sesję i activity.
    /// </summary>
    public static class FitWriter
    {
        /// <summary>
        /// Base type codes written into each field definition; the size given beside them in F must
        /// match the bytes the data writers emit.
        /// </summary>
        private const byte T_ENUM = 0x00, T_SINT8 = 0x01, T_UINT8 = 0x02, T_SINT16 = 0x83,
                           T_UINT16 = 0x84, T_SINT32 = 0x85, T_UINT32 = 0x86, T_STRING = 0x07,
                           T_UINT32Z = 0x8C;
        /// <summary>
        /// Unix seconds at the FIT epoch, subtracted in FitTime.
        /// </summary>
        private const uint FitEpochUnix = 631065600u;
        /// <summary>
        /// Converts degrees to FIT semicircles (2^31 / 180); for example, 50.0 degrees becomes
        /// 596523236.
        /// </summary>
        private const double Semi = 1.1930464711111112e+07;
        /// <summary>
        /// 16-entry table for Crc, which consumes each byte as two 4-bit halves.
        /// </summary>
        private static readonly ushort[] CrcTable = {
            0x0000, 0xCC01, 0xD801, 0x1400, 0xF001, 0x3C00, 0x2800, 0xE401,
            0xA001, 0x6C00, 0x7800, 0xB401, 0x5000, 0x9C01, 0x8801, 0x4400 };

        public class Sample
        {
            public int t;          // sekundy od startu
            public float power, hr, cadence, speed; // speed w m/s
            public float dist, alt;     // skumulowany dystans (m) i wysokość (m)
            /// <summary>
            /// lat and lon are read only when hasPos is true.
            /// </summary>
            public bool hasPos; public double lat, lon;
        }

        /// <summary>Okrążenie: zakres próbek i jego podsumowanie.</summary>
        public class Lap
        {
            /// <summary>
            /// first and count index into Ride.samples; Build clamps them to the list, so an
            /// out-of-range lap becomes empty.
            /// </summary>
            public int first;          // indeks pierwszej próbki
            public int count;
            public float timeSec, distM;
            public int avgW, maxW, calories;
            /// <summary>
            /// -1 means not measured and is written as the invalid value; for ascentM it means
            /// climb is computed from altitudes.
            /// </summary>
            public int avgHr = -1, maxHr = -1, avgCad = -1;
            public float ascentM = -1f;
        }

        public class Ride
        {
            public List<Sample> samples = new List<Sample>();
            public DateTime startUtc;
            public List<Lap> laps;     // null lub mniej niż dwa = jedno okrążenie na całą sesję
            public float totalTimeSec, totalDistM;
            /// <summary>
            /// -1 marks HR and cadence as not measured; maxHr, maxCad and maxW are used only when
            /// larger than the sample maxima.
            /// </summary>
            public int avgHr = -1, maxHr = -1, avgCad = -1, maxCad = -1;
            public int avgW, maxW, calories;
            public float ascentM = -1f; // -1 = nie mierzono
            public string productName = "GarvoRia";
            public ushort softwareVersion = 76;       // wersja ×100
            public bool bieg;          // true → bieg, inaczej jazda na rowerze
        }

        /// <summary>Definicja pola: numer, rozmiar, typ bazowy.</summary>
        private struct F { public byte num, size, type; public F(byte n, byte s, byte t) { num = n; size = s; type = t; } }

        private class Msg
        {
            BinaryWriter w;
            public Msg(BinaryWriter w) { this.w = w; }
            /// <summary>
            /// Header byte with bit 0x40 and the local number, a reserved zero, architecture 0
            /// (little-endian, as BinaryWriter writes), the global number, then number, size and
            /// type per field. Data written later under this local number must follow this field
            /// list in order and size.
            /// </summary>
            public void Def(byte local, ushort global, params F[] fields)
            {
                w.Write((byte)(0x40 | local)); w.Write((byte)0); w.Write((byte)0);
                w.Write(global); w.Write((byte)fields.Length);
                foreach (var f in fields) { w.Write(f.num); w.Write(f.size); w.Write(f.type); }
            }
            /// <summary>
            /// A data message header is just the local number and is valid only after Def for that
            /// number.
            /// </summary>
            public void Hdr(byte local) { w.Write(local); }
            /// <summary>
            /// Negative becomes all ones (invalid); real values clamp one below, so they never read
            /// as invalid. Example: U8(300) writes 254 and U8(-1) writes 0xFF.
            /// </summary>
            public void U8(int v) { w.Write(v < 0 ? (byte)0xFF : (byte)Math.Min(v, 254)); }
            /// <summary>
            /// Writes the byte unchanged, with no clamping; used for enums and fixed codes.
            /// </summary>
            public void U8Raw(byte v) { w.Write(v); }
            public void U16(long v) { w.Write(v < 0 ? (ushort)0xFFFF : (ushort)Math.Min(v, 0xFFFE)); }
            public void U32(long v) { w.Write(v < 0 ? 0xFFFFFFFF : (uint)Math.Min(v, 0xFFFFFFFE)); }
            public void S32(int v) { w.Write(v); }
            /// <summary>
            /// Writes exactly size bytes: at most size - 1 bytes of UTF-8, then zeros, so the field
            /// always ends in a zero; null writes only zeros. Example: "GarvoRia" in 20 bytes gives
            /// 8 text bytes and 12 zeros.
            /// </summary>
            public void Str(string s, int size)
            {
                var b = Encoding.UTF8.GetBytes(s ?? "");
                for (int i = 0; i < size; i++) w.Write(i < b.Length && i < size - 1 ? b[i] : (byte)0);
            }
        }

        /// <summary>
        /// Folds one byte into the running CRC, low 4 bits first and then high 4 bits, with one
        /// table lookup each.
        /// </summary>
        private static ushort Crc(ushort crc, byte b)
        {
            ushort tmp = CrcTable[crc & 0xF];
            crc = (ushort)((crc >> 4) & 0x0FFF);
            crc = (ushort)(crc ^ tmp ^ CrcTable[b & 0xF]);
            tmp = CrcTable[crc & 0xF];
            crc = (ushort)((crc >> 4) & 0x0FFF);
            crc = (ushort)(crc ^ tmp ^ CrcTable[(b >> 4) & 0xF]);
            return crc;
        }

        /// <summary>
        /// Starts from 0; used for the header's first 12 bytes and for header plus body.
        /// </summary>
        private static ushort Crc(byte[] data, int off, int len)
        {
            ushort crc = 0;
            for (int i = off; i < off + len; i++) crc = Crc(crc, data[i]);
            return crc;
        }

        /// <summary>Czas FIT = sekundy od 1989-12-31 UTC.</summary>
        private static uint FitTime(DateTime utc)
        {
            // The cast drops fractions of a second, and a time before the epoch clamps to 0.
            long unix = (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            return (uint)Math.Max(0L, unix - FitEpochUnix);
        }

        /// <summary>Suma wzniesień i spadków z wysokości próbek. Zmiana liczy się dopiero od 1 m
        /// względem ostatniego punktu odniesienia.</summary>
        private static void Przewyzszenie(List<Sample> samples, int from, int count, out float ascent, out float descent)
        {
            ascent = 0f; descent = 0f;
            float bazowa = float.NaN;
            // The range is clipped to the list; an empty range gives 0 and 0.
            int koniec = Math.Min(samples.Count, from + count);
            for (int i = Math.Max(0, from); i < koniec; i++)
            {
                float a = samples[i].alt;
                if (float.IsNaN(bazowa)) { bazowa = a; continue; }
                // Hysteresis of 1 m, so small wobbles never add up. Example: altitudes 100, 100.6,
                // 101.2, 100.5, 99.9 give ascent 1.2 (at 101.2) and descent 1.3 (at 99.9); the
                // changes of 0.6 and 0.7 are ignored.
                if (a - bazowa >= 1f) { ascent += a - bazowa; bazowa = a; }
                else if (bazowa - a >= 1f) { descent += bazowa - a; bazowa = a; }
            }
        }

        /// <summary>Jak wyżej, ale wzniesienie podane przez grę (zGry >= 0) zastępuje policzone,
        /// a jego nadwyżka ponad policzone dolicza się do spadków.</summary>
        private static void Przewyzszenie(List<Sample> samples, int from, int count, float zGry, out float ascent, out float descent)
        {
            Przewyzszenie(samples, from, count, out ascent, out descent);
            if (zGry < 0f) return;                       // nie mierzono
            // Example: computed 30 up and 28 down with zGry 40 gives 40 up and 38 down; with zGry
            // 25 it gives 25 up and 28 down.
            if (zGry > ascent) descent += zGry - ascent;
            ascent = zGry;
        }

        public static byte[] Build(Ride ride)
        {
            // A null sample list is treated as empty, and the output then has no records.
            var samples = ride.samples ?? new List<Sample>();
            bool masPos = false;
            // pola pozycji są zapisywane tylko, gdy ma ją choć jedna próbka
            foreach (var s in samples) { if (s.hasPos) { masPos = true; break; } }
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            var msg = new Msg(w);

            uint fitStart = FitTime(ride.startUtc);
            int n = samples.Count;
            // Without a given total time, the sample count is taken as seconds.
            float durSec = ride.totalTimeSec > 0 ? ride.totalTimeSec : n;
            // Ends at least one second after the start. Example: start 1000 with 3599.6 s gives
            // 4600.
            uint fitEnd = fitStart + (uint)Math.Max(1, Math.Round(durSec));
            float maxSpeed = 0, sumSpeed = 0;
            int maxCad = -1, maxHr = -1, maxPow = 0;
            // A single lap counts as none, so one lap spanning the whole session is written.
            var laps = ride.laps != null && ride.laps.Count >= 2 ? ride.laps : null;
            double firstLat = 0, firstLon = 0; bool hasFirst = false;
            foreach (var s in samples)
            {
                if (s.speed > maxSpeed) maxSpeed = s.speed;
                sumSpeed += s.speed;
                // The cadence and HR maxima start at -1, so with no samples they stay not
                // measured.
                if (s.cadence > maxCad) maxCad = (int)Math.Round(s.cadence);
                if (s.hr > maxHr) maxHr = (int)Math.Round(s.hr);
                if (s.power > maxPow) maxPow = (int)Math.Round(s.power);
                if (!hasFirst && s.hasPos) { firstLat = s.lat; firstLon = s.lon; hasFirst = true; }
            }
            float ascent = 0f, descent = 0f;
            // With laps, climb is summed lap by lap, so each lap's ascentM replaces only its own
            // part.
            if (laps == null)
            {
                Przewyzszenie(samples, 0, n, ride.ascentM, out ascent, out descent);
            }
            else
            {
                foreach (var l in laps)
                {
                    float la, ld;
                    Przewyzszenie(samples, l.first, l.count, l.ascentM, out la, out ld);
                    ascent += la;
                    descent += ld;
                }
            }
            // tdist is an average speed in m/s: the mean of sample speeds, replaced by total
            // distance over duration when both are positive. Example: 30000 m over 3600 s gives
            // 8.33, later written as 8333.
            float tdist = n > 0 ? sumSpeed / n : 0;                  // średnia prędkość
            if (ride.totalDistM > 0 && durSec > 0) tdist = ride.totalDistM / durSec;
            // Ride-level maxima win only when larger than the sample maxima.
            if (ride.maxW > maxPow) maxPow = ride.maxW; if (ride.maxHr > maxHr) maxHr = ride.maxHr; if (ride.maxCad > maxCad) maxCad = ride.maxCad;

            // --- file_id ---
            msg.Def(0, 0,
                new F(0, 1, T_ENUM),    // type
                new F(1, 2, T_UINT16),  // manufacturer
                new F(2, 2, T_UINT16),  // product
                new F(3, 4, T_UINT32Z), // serial_number
                new F(4, 4, T_UINT32),  // time_created
                new F(8, 20, T_STRING)); // product_name
            msg.Hdr(0);
            msg.U8Raw(4);               // type = activity
            msg.U16(255);               // manufacturer = development
            msg.U16(1);                 // product
            msg.U32(1279738194);        // serial_number
            msg.U32(fitStart);          // time_created
            msg.Str(ride.productName, 20);

            // --- file_creator ---
            msg.Def(1, 49,
                new F(0, 2, T_UINT16), new F(1, 1, T_UINT8));
            msg.Hdr(1);
            // Goes through U16, so a version of 65535 clamps to 65534.
            msg.U16(ride.softwareVersion);
            msg.U8Raw(255);             // hardware_version: brak

            // --- device_info ---
            msg.Def(2, 23,
                new F(253, 4, T_UINT32), new F(0, 1, T_UINT8),
                new F(2, 2, T_UINT16), new F(4, 2, T_UINT16), new F(5, 2, T_UINT16),
                new F(27, 20, T_STRING)); // product_name
            msg.Hdr(2);
            msg.U32(fitStart);
            msg.U8Raw(0);               // device_index
            msg.U16(255);               // manufacturer
            msg.U16(1);                 // product
            msg.U16(ride.softwareVersion);
            msg.Str(ride.productName, 20);

            // --- event: start timera ---
            msg.Def(3, 21,
                new F(253, 4, T_UINT32), new F(0, 1, T_ENUM), new F(1, 1, T_ENUM),
                new F(3, 4, T_UINT32), new F(4, 1, T_UINT8));
            msg.Hdr(3);
            msg.U32(fitStart);
            msg.U8Raw(0); msg.U8Raw(0); // event = timer, event_type = start
            msg.U32(0);
            msg.U8Raw(0);

            // --- record ---
            var fldRec = new List<F> { new F(253, 4, T_UINT32) };   // timestamp
            // The record loop writes position values under this same condition, keeping data in
            // step with the definition.
            if (masPos)
            {
                fldRec.Add(new F(0, 4, T_SINT32)); fldRec.Add(new F(1, 4, T_SINT32));  // position_lat/long
            }
            fldRec.AddRange(new[] {
                new F(5, 4, T_UINT32),              // distance *100
                new F(2, 2, T_UINT16),              // altitude (+500) *5
                new F(6, 2, T_UINT16),              // speed *1000
                new F(7, 2, T_UINT16),              // power
                new F(3, 1, T_UINT8),               // heart_rate
                new F(4, 1, T_UINT8) });            // cadence
            msg.Def(4, 20, fldRec.ToArray());

            int lastTs = -1;
            foreach (var smm in samples)
            {
                if (smm.t <= lastTs) continue; // próbki o tej samej lub wcześniejszej sekundzie pomijane
                lastTs = smm.t;
                msg.Hdr(4);
                // The timestamp is the start plus the sample's second; skipped samples still count
                // in the maxima and climb above.
                msg.U32((uint)(fitStart + smm.t));
                if (masPos)
                {
                    // 0x7FFFFFFF is the invalid sint32, written when this sample lacks a position
                    // but others have one.
                    if (smm.hasPos) { msg.S32((int)Math.Round(smm.lat * Semi)); msg.S32((int)Math.Round(smm.lon * Semi)); }
                    else { msg.S32(0x7FFFFFFF); msg.S32(0x7FFFFFFF); }  // brak pozycji
                }
                // Distance in centimetres: 1234.5 m becomes 123450.
                msg.U32((long)Math.Round(Math.Max(0, smm.dist) * 100));
                // Altitude is offset by 500 m and scaled by 5, with anything below -499 m held at
                // -499. Example: 120 m gives (120 + 500) × 5 = 3100.
                msg.U16((long)Math.Round((Math.Max(-499f, smm.alt) + 500f) * 5));
                // Speed in mm/s, clamped by U16 to 65534, which is 65.534 m/s.
                msg.U16((long)Math.Round(Math.Max(0, smm.speed) * 1000));
                msg.U16((long)Math.Round(Math.Max(0, smm.power)));
                // HR of 0 or below and negative cadence are written as invalid; cadence 0 is kept.
                msg.U8(smm.hr > 0 ? (int)Math.Round(smm.hr) : -1);
                msg.U8(smm.cadence >= 0 ? (int)Math.Round(smm.cadence) : -1);
            }

            // --- event: stop timera ---
            msg.Hdr(3);
            msg.U32(fitEnd);
            msg.U8(0); msg.U8(4);    // event = timer, event_type = stop_all
            msg.U32(0U);
            msg.U8(0);

            // Totals in ms and cm. Example: 3600 s gives 3600000, and 30000 m gives 3000000.
            long totalMs = (long)Math.Round((double)durSec * 1000);
            long distCm = (long)Math.Round(ride.totalDistM * 100d);

            // --- lap ---
            var fldSes = new List<F> { new F(254, 2, T_UINT16), new F(253, 4, T_UINT32),
                new F(0, 1, T_ENUM), new F(1, 1, T_ENUM), new F(2, 4, T_UINT32) };
            if (masPos)
            {
                fldSes.Add(new F(3, 4, T_SINT32)); fldSes.Add(new F(4, 4, T_SINT32));  // start_position
            }
            fldSes.AddRange(new[] {
                new F(7, 4, T_UINT32),  // total_elapsed_time
                new F(8, 4, T_UINT32),  // total_timer_time
                new F(9, 4, T_UINT32),  // total_distance
                new F(11, 2, T_UINT16), // total_calories
                new F(13, 2, T_UINT16), // avg_speed *1000
                new F(14, 2, T_UINT16), // max_speed
                new F(15, 1, T_UINT8), new F(16, 1, T_UINT8),  // avg/max_heart_rate
                new F(17, 1, T_UINT8), new F(18, 1, T_UINT8),  // avg/max_cadence
                new F(19, 2, T_UINT16),                        // avg_power
                new F(20, 2, T_UINT16),                        // max_power
                new F(21, 2, T_UINT16),                        // total_ascent
                new F(22, 2, T_UINT16),                        // total_descent
                new F(24, 1, T_ENUM), new F(25, 1, T_ENUM),    // lap_trigger, sport
                new F(39, 1, T_ENUM) });                       // sub_sport

            // Local 5 is defined once and used by both branches below, so each must write the same
            // fields in the same order.
            msg.Def(5, 19, fldSes.ToArray());
            if (laps == null)
            {
                // jedno okrążenie na całą sesję
                msg.Hdr(5);
                msg.U16(0);                 // message_index
                msg.U32(fitEnd);            // timestamp
                msg.U8(9); msg.U8(1);       // event = lap, event_type = stop
                msg.U32(fitStart);          // start_time
                if (masPos)
                {
                    // The start position is the first sample that has one; with none, the invalid
                    // value is written.
                    msg.S32(hasFirst ? (int)Math.Round(firstLat * Semi) : 0x7FFFFFFF);
                    msg.S32(hasFirst ? (int)Math.Round(firstLon * Semi) : 0x7FFFFFFF);
                }
                msg.U32(totalMs);           // total_elapsed_time
                msg.U32(totalMs);           // total_timer_time
                msg.U32(distCm);
                msg.U16(ride.calories);
                msg.U16((long)Math.Round(tdist * 1000));
                msg.U16((long)Math.Round(maxSpeed * 1000));
                msg.U8(ride.avgHr > 0 ? ride.avgHr : -1);
                msg.U8(maxHr > 0 ? maxHr : -1);
                msg.U8(ride.avgCad >= 0 ? ride.avgCad : -1);
                msg.U8(maxCad >= 0 ? maxCad : -1);
                msg.U16(ride.avgW);
                msg.U16(maxPow);
                // Values come from Przewyzszenie, are rounded, then clamped by U16.
                msg.U16((long)Math.Round(ascent));
                msg.U16((long)Math.Round(descent));
                msg.U8Raw(0x07); // lap_trigger = session_end
                msg.U8Raw(ride.bieg ? (byte)1 : (byte)2); // sport: 1 = running, 2 = cycling
                msg.U8Raw(58); // sub_sport
            }
            else
            {
                for (int i = 0; i < laps.Count; i++)
                {
                    var l = laps[i];
                    // law and lak are the clamped [first, end) sample range; a lap past the end
                    // gets law = lak = n and is empty.
                    int law = Math.Max(0, Math.Min(n, l.first));
                    int lak = Math.Max(law, Math.Min(n, l.first + l.count));
                    uint lstart = lak > law ? fitStart + (uint)Math.Max(0, samples[law].t) : fitStart;
                    // A lap runs from its first sample's second to one past its last. Example:
                    // first 60 and count 60 with t = 60..119 give start +60 and end +120, and 60 s
                    // when timeSec is not set.
                    uint lend = lak > law ? fitStart + (uint)Math.Max(0, samples[lak - 1].t) + 1 : lstart + 1;
                    // The last lap is stretched to the ride end, so it covers time after the final
                    // sample.
                    if (i == laps.Count - 1 && fitEnd > lend) lend = fitEnd;
                    float ltimeS = l.timeSec > 0 ? l.timeSec : (float)(lend - lstart);
                    // HR and power maxima start from the lap's own values, so samples can only
                    // raise them; cadence starts at -1.
                    float lmaxSpd = 0; int lmaxCad = -1, lmaxHr = l.maxHr, lmaxPow = l.maxW;
                    double llat = 0, llon = 0; bool lhasPos = false;
                    for (int k = law; k < lak; k++)
                    {
                        var ss = samples[k];
                        if (ss.speed > lmaxSpd) lmaxSpd = ss.speed;
                        if (ss.cadence > lmaxCad) lmaxCad = (int)Math.Round(ss.cadence);
                        if (ss.hr > lmaxHr) lmaxHr = (int)Math.Round(ss.hr);
                        if (ss.power > lmaxPow) lmaxPow = (int)Math.Round(ss.power);
                        if (!lhasPos && ss.hasPos) { llat = ss.lat; llon = ss.lon; lhasPos = true; }
                    }
                    float lascent, ldescent;
                    Przewyzszenie(samples, law, lak - law, l.ascentM, out lascent, out ldescent);
                    long lelapsed = (long)Math.Round(ltimeS * 1000d);
                    msg.Hdr(5);
                    msg.U16(i);
                    msg.U32(lend);
                    msg.U8(9); msg.U8(1);       // event = lap, event_type = stop
                    msg.U32(lstart);
                    if (masPos)
                    {
                        msg.S32(lhasPos ? (int)Math.Round(llat * Semi) : 0x7FFFFFFF);
                        msg.S32(lhasPos ? (int)Math.Round(llon * Semi) : 0x7FFFFFFF);
                    }
                    msg.U32(lelapsed);
                    msg.U32(lelapsed);
                    msg.U32((long)Math.Round(Math.Max(0, l.distM) * 100d));
                    msg.U16(l.calories);
                    // Lap average speed in mm/s: 500 m over 60 s gives 8333.
                    msg.U16((long)Math.Round(ltimeS > 0 ? l.distM / ltimeS * 1000 : 0));
                    msg.U16((long)Math.Round(lmaxSpd * 1000));
                    msg.U8(l.avgHr > 0 ? l.avgHr : -1);
                    msg.U8(lmaxHr > 0 ? lmaxHr : -1);
                    msg.U8(l.avgCad >= 0 ? l.avgCad : -1);
                    msg.U8(lmaxCad >= 0 ? lmaxCad : -1);
                    msg.U16(l.avgW);
                    msg.U16(lmaxPow);
                    msg.U16((long)Math.Round(lascent));
                    msg.U16((long)Math.Round(ldescent));
                    // lap_trigger: 7 = session_end dla ostatniego, 0 = manual dla pozostałych
                    msg.U8Raw(i == laps.Count - 1 ? (byte)0x07 : (byte)0x00);
                    msg.U8Raw(ride.bieg ? (byte)1 : (byte)2);
                    msg.U8Raw(58);
                }
            }

            // --- session ---
            var fldAct = new List<F> {
                new F(254, 2, T_UINT16), new F(253, 4, T_UINT32), new F(0, 1, T_ENUM), new F(1, 1, T_ENUM), new F(2, 4, T_UINT32) };
            if (masPos)
            {
                fldAct.Add(new F(3, 4, T_SINT32)); fldAct.Add(new F(4, 4, T_SINT32));
            }
            fldAct.AddRange(new[] {
                new F(5, 1, T_ENUM),      // sport
                new F(6, 1, T_ENUM),      // sub_sport
                new F(7, 4, T_UINT32),    // total_elapsed_time
                new F(8, 4, T_UINT32),    // total_timer_time
                new F(9, 4, T_UINT32),    // total_distance
                new F(11, 2, T_UINT16),   // total_calories
                new F(14, 2, T_UINT16),   // avg_speed
                new F(15, 2, T_UINT16),   // max_speed
                new F(16, 1, T_UINT8),    // avg_heart_rate
                new F(17, 1, T_UINT8),    // max_heart_rate
                new F(18, 1, T_UINT8),    // avg_cadence
                new F(19, 1, T_UINT8),    // max_cadence
                new F(20, 2, T_UINT16),   // avg_power
                new F(21, 2, T_UINT16),   // max_power
                new F(22, 2, T_UINT16),   // total_ascent
                new F(23, 2, T_UINT16),   // total_descent
                new F(25, 2, T_UINT16),   // first_lap_index
                new F(26, 2, T_UINT16),   // num_laps
                new F(28, 1, T_ENUM) });  // trigger
            // One session covers all laps; its data order must match fldAct, including the masPos
            // position pair.
            msg.Def(6, 18, fldAct.ToArray());
            msg.Hdr(6);
            msg.U16(0);
            msg.U32(fitEnd);
            msg.U8(8); msg.U8(1);   // event = session, event_type = stop
            msg.U32(fitStart);
            if (masPos)
            {
                msg.S32(hasFirst ? (int)Math.Round(firstLat * Semi) : 0x7FFFFFFF);
                msg.S32(hasFirst ? (int)Math.Round(firstLon * Semi) : 0x7FFFFFFF);
            }
            msg.U8Raw(ride.bieg ? (byte)1 : (byte)2); // sport
            msg.U8Raw(0x3A); // sub_sport
            msg.U32(totalMs);
            msg.U32(totalMs);
            msg.U32(distCm);
            msg.U16(ride.calories);
            msg.U16((long)Math.Round(tdist * 1000));
            msg.U16((long)Math.Round(maxSpeed * 1000));
            msg.U8(ride.avgHr > 0 ? ride.avgHr : -1);
            msg.U8(maxHr > 0 ? maxHr : -1);
            msg.U8(ride.avgCad >= 0 ? ride.avgCad : -1);
            msg.U8(maxCad >= 0 ? maxCad : -1);
            msg.U16(ride.avgW);
            msg.U16(maxPow);
            msg.U16((long)Math.Round(ascent));
            msg.U16((long)Math.Round(descent));
            // first_lap_index is 0 and num_laps matches the laps written above, or 1 without laps.
            msg.U16(0);
            msg.U16(laps != null ? laps.Count : 1);
            msg.U8Raw(0);

            // --- activity ---
            msg.Def(7, 34,
                new F(253, 4, T_UINT32), new F(0, 4, T_UINT32), new F(1, 2, T_UINT16),
                new F(2, 1, T_ENUM), new F(3, 1, T_ENUM), new F(4, 1, T_ENUM), new F(5, 4, T_UINT32));
            // Timestamp, total timer time in ms and one session, then three enum fields and
            // local_timestamp.
            msg.Hdr(7); msg.U32(fitEnd); msg.U32(totalMs); msg.U16(1);
            msg.U8Raw(0); msg.U8Raw(26); msg.U8Raw(1);
            // local_timestamp is the end time shifted by the local zone offset at the ride's
            // start. Example: UTC+2 adds 7200 s.
            long offset = (long)TimeZoneInfo.Local.GetUtcOffset(ride.startUtc).TotalSeconds;
            msg.U32(fitEnd + offset);
            // Flushed before ToArray so every buffered byte is in the body.
            w.Flush();

            // --- nagłówek i CRC ---
            byte[] body = ms.ToArray();
            // 14 bytes: header size, protocol, profile, body length, the ASCII ".FIT" tag, then a
            // CRC of the first 12 bytes.
            byte[] header = new byte[14];
            header[0] = 14;
            header[1] = 32;                                               // wersja protokołu 2.0
            BitConverter.GetBytes((ushort)2132).CopyTo(header, 2);        // wersja profilu 21.32
            // The data size counts only the body, not the header or the trailing CRC.
            BitConverter.GetBytes((uint)body.Length).CopyTo(header, 4);
            header[8] = (byte)'.'; header[9] = (byte)'F'; header[10] = (byte)'I'; header[11] = (byte)'T';
            BitConverter.GetBytes(Crc(header, 0, 12)).CopyTo(header, 12);

            var file = new byte[14 + body.Length + 2];
            Buffer.BlockCopy(header, 0, file, 0, 14);
            Buffer.BlockCopy(body, 0, file, 14, body.Length);
            // The file CRC covers header and body and forms the last two bytes.
            BitConverter.GetBytes(Crc(file, 0, 14 + body.Length)).CopyTo(file, 14 + body.Length);
            return file;
        }
    }
}
