/*
 * On a full route during a transition, relays live device data to whichever HUDs exist and
 * refreshes the run counters. Wlacz binds a bridge, looks up the HUD objects (inactive ones
 * included), resets the power average and subscribes to device messages. Each message updates the
 * averaged power, heart rate, cadence and speed, then calls Liczniki for time, distance and
 * progress. All state is static and shared until Wylacz clears it.
 */
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Na pełnej trasie, w czasie przejścia, przekazuje dane z urządzeń na żywo: moc uśrednioną
    /// z trzech ostatnich odczytów (przy bieganiu tempo), tętno, kadencję i prędkość do HUD
    /// i nowego HUD, a czas, dystans, przewyższenie i postęp całości do lewej tablicy.
    /// </summary>
    public static class PelnaTrasaHudZywo
    {
        static BridgeClient most;
        static HudV3Controller hud;
        static FreeRidePanelHud lewa;
        static HudNowy nowy;
        /// <summary>
        /// Ring buffer of the last three power readings: mocI is the next slot to write, and mocN
        /// is how many slots are filled, up to three.
        /// </summary>
        static readonly float[] moc3 = new float[3];
        static int mocN, mocI;

        public static void Wlacz(BridgeClient b)
        {
            // Unsubscribes any earlier bridge first, so calling Wlacz again does not attach the
            // handler twice.
            Wylacz();
            if (b == null) return;
            most = b;
            hud = Object.FindFirstObjectByType<HudV3Controller>(FindObjectsInactive.Include);
            lewa = Object.FindFirstObjectByType<FreeRidePanelHud>(FindObjectsInactive.Include);
            nowy = Object.FindFirstObjectByType<HudNowy>(FindObjectsInactive.Include);
            mocN = 0; mocI = 0;
            most.OnDevices += NaUrzadzeniach;
            Liczniki();
        }

        public static void Wylacz()
        {
            if (most != null) most.OnDevices -= NaUrzadzeniach;
            most = null; hud = null; lewa = null; nowy = null;
        }

        static void NaUrzadzeniach(BridgeMsg m)
        {
            if (m == null || !KilkaTrasJazda.Pelna || !KilkaTrasJazda.Przejscie) return;
            bool bieg = DyscyplinaGry.Bieganie;
            float ms = Mathf.Max(0f, KilkaTrasJazda.PredkoscMeta);
            // Negative power counts as 0. Readings 200, 220 and 240 average 220; a fourth reading
            // of 260 overwrites slot 0, giving an average of 240.
            float P = m.powerW >= 0f ? m.powerW : 0f;
            moc3[mocI] = P;
            mocI = (mocI + 1) % moc3.Length;
            if (mocN < moc3.Length) mocN++;
            float avg = 0f; for (int i = 0; i < mocN; i++) avg += moc3[i];
            avg /= Mathf.Max(1, mocN);
            // The value -1 marks a missing reading and is shown as "--".
            float hr = m.hrBpm > 0f ? m.hrBpm : -1f;
            float cad = m.cadenceRpm >= 0f ? m.cadenceRpm : -1f;

            if (hud != null)
            {
                // When running, this field shows pace derived from PredkoscMeta instead of power.
                if (hud.powerText != null) hud.powerText.text = bieg ? HudV3Controller.Tempo(ms) : Mathf.RoundToInt(avg).ToString();
                if (hud.hrText != null) hud.hrText.text = hr > 0f ? Mathf.RoundToInt(hr).ToString() : "--";
                string sr = cad >= 0f ? Mathf.RoundToInt(cad).ToString() : "--";
                if (hud.cadenceText != null) hud.cadenceText.text = sr;
                if (hud.cadenceText2 != null) hud.cadenceText2.text = sr;
                // Converts m/s to km/h with a decimal comma, so 5 m/s shows as "18,0".
                if (hud.speedText != null) hud.speedText.text = (ms * 3.6f).ToString("0.0").Replace('.', ',');
            }
            if (nowy != null) nowy.PrzejscieTelemetria(avg, ms, hr, cad);
            Liczniki();
        }

        static void Liczniki()
        {
            if (!KilkaTrasJazda.Pelna) return;
            float t = KilkaTrasJazda.CzasPrzed, d = KilkaTrasJazda.DystansPrzed;
            if (hud != null && hud.timeText != null) hud.timeText.text = Czas(t);
            if (lewa != null)
            {
                lewa.NCzasOdStrzalu = false;
                lewa.NCzas = t; lewa.NDystans = d; lewa.NWGore = KilkaTrasJazda.WGorePrzed;
                // For d = 5000 m on a 20 km route, progress is 0.25. The update is skipped when
                // the route length is 0.1 km or less.
                if (KilkaTrasJazda.PelnaKm > 0.1f) lewa.NPostep = Mathf.Clamp01(d / (KilkaTrasJazda.PelnaKm * 1000f));
                lewa.NSrPredkosc = t > 1f ? d / t * 3.6f : 0f;
            }
        }

        static string Czas(float sec)
        {
            // 3725.8 s is floored to 3725 and shown as "01:02:05". Negative values show as
            // "00:00:00".
            int t = Mathf.Max(0, Mathf.FloorToInt(sec));
            return string.Format("{0:00}:{1:00}:{2:00}", t / 3600, (t % 3600) / 60, t % 60);
        }
    }
}
