using System;
using System.Collections;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Komunikaty dla całej gry o tym, co się zdarzyło na trenażerze.
    /// Singleton jest samowystarczalny: sam się podłącza do BridgeClienta,
    /// gdy ten pojawi się w scenie.
    ///
    /// 1) PAS TĘTNA — po 4 s bez pasa w trakcie jazdy pokazuje komunikat,
    ///    a gdy pas wróci, mówi, że znów nadaje.
    /// 2) SYGNAŁ — po pauzie z powodu sygnału trwającej co najmniej 1,5 s
    ///    ogłasza, że trenażer/bieżnia znów nadaje.
    /// 3) ZAPIS JAZDY — wynik zapisu na koncie ligi, a po udanym zapisie
    ///    kilka razy pyta serwer o stan wysyłki na Stravę.
    /// </summary>
    public class KomunikatyZdarzen : MonoBehaviour
    {
        // ── KEEPALIVE ────────────────────────────────────────────────────
        float ostatniaTele = -999f;      // kiedy serwer ostatnio nadał

        string hrStatus = "";            // stan pasa, w tym symulowany
        /// <summary>
        /// -1 means no strap loss is pending; Update only counts down when this is zero or more.
        /// </summary>
        float hrZgubionyOd = -1f;        // od kiedy nie wiemy o pasie; -1 = nie mamy o czym mówić
        /// <summary>
        /// Below four seconds of silence no notice is shown, so a strap that reconnects on its own
        /// stays quiet.
        /// </summary>
        const float CiszaPasa = 4f;      // samopołączenie zwykle z tego przechodzi
        bool hrBylPolaczony;             // pas był już połączony
        /// <summary>
        /// Reset only when the strap reports connected again, so one loss yields at most one red
        /// notice.
        /// </summary>
        bool hrZgloszony;                // co najwyżej jeden komunikat na zgubienie

        // SYGNAŁ — krótkiej pauzy z powodu sygnału nie ogłaszamy.
        bool sygnalPauza;
        /// <summary>
        /// Start time of the current signal pause; -1 before the first pause, so the sygnalOd &gt;
        /// 0 check skips the announcement.
        /// </summary>
        float sygnalOd = -1f;
        const float CiszaSygnalu = 1.5f;

        /// <summary>
        /// Next unscaled time at which the bridge search may run again.
        /// </summary>
        float szukajOd;

        /// <summary>
        /// Runs by itself once after the first scene loads; DontDestroyOnLoad keeps the one
        /// instance across scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Uruchom()
        {
            var go = new GameObject("KomunikatyZdarzen");
            DontDestroyOnLoad(go);
            go.AddComponent<KomunikatyZdarzen>();
        }

        BridgeClient bridge;

        void Update()
        {
            // podłączanie do BridgeClienta — ten stoi w różnych scenach
            if (bridge == null)
            {
                // Searches at most once per second, since a scene-wide object search on every
                // frame would be costly.
                if (Time.unscaledTime < szukajOd) return;
                szukajOd = Time.unscaledTime + 1f;
                bridge = FindFirstObjectByType<BridgeClient>();
                if (bridge == null) return;
                bridge.OnTelemetry += OnTele;
                bridge.OnDevices   += OnDevices;
                bridge.OnWpResult  += OnWpResult;
            }

            // zgubiony pas: komunikat dopiero po CiszaPasa sekundach w jeździe
            if (hrZgubionyOd >= 0f && !hrZgloszony)
            {
                // Leaving the ride (no telemetry or summary shown) drops the pending loss instead
                // of announcing it later.
                if (!WJezdzie()) { hrZgubionyOd = -1f; return; }
                // Example: lost at 10.0 s, the notice appears on the first frame at or after 14.0
                // s.
                if (Time.unscaledTime - hrZgubionyOd < CiszaPasa) return;
                hrZgloszony = true;
                Komunikaty.Pokaz(new Komunikat {
                    rodzaj = KomRodzaj.Pasek, kolor = KomKolor.Czerwien,
                    tytul = "PAS TĘTNA NIE NADAJE" + (
                        hrStatus == "reconnecting" || hrStatus == "connecting"
                        ? " · ŁĄCZĘ PONOWNIE" : "")
                });
            }
        }

        /// <summary>
        /// Unsubscribes so the bridge holds no handlers of a destroyed component.
        /// </summary>
        void OnDestroy()
        {
            if (bridge == null) return;
            bridge.OnTelemetry -= OnTele;
            bridge.OnDevices   -= OnDevices;
            bridge.OnWpResult  -= OnWpResult;
        }

        /// <summary>Jest serwer ORAZ nic nie przykrywa jazdy (podsumowanie).</summary>
        bool WJezdzie()
        {
            // More than 2 s without telemetry counts as not riding, so notices never fire while
            // the server is gone.
            if (Time.unscaledTime - ostatniaTele > 2f) return false;
            var raport = RideReport.Current;
            return raport == null || !raport.IsShown;
        }

        // ── Sygnał ───────────────────────────────────────────────────────
        void OnTele(BridgeMsg t)
        {
            if (t == null) return;
            ostatniaTele = Time.unscaledTime;
            // Only a pause with reason "signal" counts; pauses for other reasons are never
            // announced here.
            bool sygnal = t.paused && t.pauseReason == "signal";
            // Records the start only on the transition into the pause, not on each message during
            // it.
            if (sygnal && !sygnalPauza) sygnalOd = Time.unscaledTime;

            // Announces on the first message after the pause ends, and only when it lasted at
            // least 1.5 s; a 1.2 s drop stays silent.
            if (!sygnal && sygnalPauza && sygnalOd > 0f &&
                Time.unscaledTime - sygnalOd >= CiszaSygnalu)
                Komunikaty.Pokaz(new Komunikat {
                    rodzaj = KomRodzaj.Pasek, kolor = KomKolor.Limonka,
                    tytul  = (DyscyplinaGry.BiegTejJazdy ? "BIEŻNIA"
                                                         : "TRENAŻER") + " ZNÓW NADAJE"
                });
            // Updated after the check so the check above still sees the previous state.
            sygnalPauza = sygnal;
        }

        void OnDevices(BridgeMsg m)
        {
            if (m == null) return;
            string stan = m.hrStatus ?? "";
            // A simulated strap only updates the status so the red notice can say it is
            // reconnecting; it never starts a loss.
            if (m.hrKind == "SIM")
            {
                // symulowany pas: tylko zapamiętaj stan
                hrStatus = stan; return;
            }
            // Repeated messages with the same status change nothing.
            if (stan == hrStatus) return;
            string dotad = hrStatus;
            hrStatus = stan;

            if (stan == "connected")
            {
                // pas wrócił: jeśli było ogłoszone zgubienie, powiedz o tym
                if (hrZgloszony && WJezdzie())
                    Komunikaty.Pokaz(new Komunikat {
                        rodzaj = KomRodzaj.Pasek, kolor = KomKolor.Limonka,
                        tytul  = "PAS TĘTNA ZNÓW NADAJE"
                    });
                // Only a strap seen connected at least once can later count as lost; a strap that
                // never connected raises no notice.
                hrBylPolaczony = true;
                hrZgubionyOd = -1f; hrZgloszony = false;
                return;
            }

            // pas był połączony i zniknął w trakcie jazdy
            if (dotad == "connected" && hrBylPolaczony && WJezdzie())
                hrZgubionyOd = Time.unscaledTime;
        }

        // ── Strava: po zapisaniu wyniku pyta kilka razy o stan wysyłki ───
        IEnumerator StravaPasek(long od, bool bieg)
        {
            // Polls at 15, 30 and 45 s after the save, i.e. 15, 45 and 90 s in total.
            foreach (float ile in new[] { 15f, 30f, 45f })
            {
                yield return new WaitForSecondsRealtime(ile);
                if (bridge == null) yield break;
                int st = 0; string body = null; bool koniec = false;
                bridge.SendWpApi("GET", "/ride/strava/status", null,
                    (s2, b2) => { st = s2; body = b2; koniec = true; });
                while (!koniec) yield return null;
                // A non-200 reply skips to the next poll instead of ending.
                if (st != 200) continue;
                StravaStan d = null;
                try { d = JsonUtility.FromJson<StravaStan>(body); } catch (Exception) { }
                // Stops polling for good when the account has no automatic Strava link.
                if (d == null || !d.ok || !d.connected || !d.auto) yield break;
                // An upload more than 30 s older than the save start belongs to an earlier ride,
                // so the poll goes on.
                if (string.IsNullOrEmpty(d.upload_state) || d.upload_at < od - 30)
                    continue;   // wynik jeszcze lata albo to stara jazda
                string klucz = KomPamiec.K("komStravaAt");
                // The saved upload_at time stops the same upload result from being shown twice,
                // even after a restart.
                if (PlayerPrefs.GetString(klucz, "") == d.upload_at.ToString()) yield break;
                PlayerPrefs.SetString(klucz, d.upload_at.ToString());
                PlayerPrefs.Save();
                var k = new Komunikat {
                    rodzaj = KomRodzaj.Pasek,
                    jazda = false
                };
                if (d.upload_state == "ok") {
                    k.kolor = KomKolor.Limonka;
                    k.tytul = (bieg ? "BIEG WYSŁANY" : "JAZDA WYSŁANA") + " NA STRAVĘ";
                } else {
                    k.kolor = KomKolor.Zloto;
                    k.tytul = "STRAVA NIE PRZYJĘŁA " + (bieg ? "BIEGU" : "JAZDY");
                }
                Komunikaty.Pokaz(k);
                yield break;
            }
        }

        /// <summary>
        /// Both success and failure of a save end up here; every outcome shows one notice except a
        /// repeated success.
        /// </summary>
        void OnWpResult(BridgeMsg m)
        {
            // dedup = ten zapis był już zgłoszony
            if (m == null || (m.ok && m.dedup)) return;
            // Read once so the save notice and the Strava notice name the same discipline.
            bool bieg = DyscyplinaGry.BiegTejJazdy;
            if (m.ok)
                StartCoroutine(StravaPasek(
                    DateTimeOffset.UtcNow.ToUnixTimeSeconds(), bieg));
            var k = new Komunikat { rodzaj = KomRodzaj.Pasek, jazda = false };
            if (m.ok)
            {
                k.kolor = KomKolor.Limonka;
                k.tytul = (bieg ? "BIEG ZAPISANY" : "JAZDA ZAPISANA") + " NA KONCIE LIGI";
            }
            else if (m.reason == "queued")
            {
                k.kolor = KomKolor.Zloto;
                k.tytul = (bieg ? "BIEG" : "JAZDA")
                        + " W KOLEJCE · WYŚLE SIĘ, GDY WRÓCI INTERNET";
            }
            else if (m.reason == "not_logged")
            {
                k.kolor = KomKolor.Zloto;
                k.tytul = (bieg ? "BIEG ZAPISANY" : "JAZDA ZAPISANA")
                        + " TYLKO NA TYM URZĄDZENIU · ZALOGUJ SIĘ";
            }
            else if (m.reason == "auth")
            {
                k.kolor = KomKolor.Czerwien;
                k.tytul = "SESJA WYGASŁA · ZALOGUJ SIĘ PONOWNIE";
            }
            else
            {
                k.kolor = KomKolor.Czerwien;
                k.tytul = (bieg ? "BIEG NIE ZAPISAŁ" : "JAZDA NIE ZAPISAŁA")
                        + " SIĘ NA KONCIE LIGI";
            }
            Komunikaty.Pokaz(k);
        }

        [Serializable] class StravaStan {
            public bool ok; public bool connected; public bool auto;
            public string upload_state; public long upload_at;
        }
    }
}
