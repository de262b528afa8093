using System;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Ustawienia spod konta zalogowanego na rowerze. Po każdym zalogowaniu
    /// czyta /ride/prefs i układa garaż oraz trasę.
    /// Gdy konto nie ma zapisanego garażu, a urządzenie należało do tego
    /// samego konta (albo do nikogo) — wybór z urządzenia idzie na konto;
    /// gdy urządzenie należało do innego konta — garaż domyślny.
    /// </summary>
    public class KontoUstawienia : MonoBehaviour
    {
        /// <summary>
        /// Holds the user id of the account this device's garage choices were last tied to; empty
        /// means no owner yet.
        /// </summary>
        const string KeyOwner = "bramevel.garage.owner";
        static KontoUstawienia inst;

        [Serializable] class Prefs
        {
            public bool ok;
            public string stroj, kask, ksztalt, skora, rama, kola, trasa;
            public int tg, tt;
            public RideStart.Poz[] pozycje;   // pozycja per maszyna
            public string okulary, glowa, buty, kolam, skarpety;   // nowe części
        }

        public BridgeClient bridge;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // Bez mostka niczego tu nie ma do zrobienia.
            if (FindFirstObjectByType<KontoUstawienia>() != null) return;
            // Inactive objects count too, so a bridge that is still disabled is found.
            var brg = FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include);
            if (brg == null) return;
            var go = new GameObject("GarvoRiaKontoUstawienia");
            DontDestroyOnLoad(go);
            // nieaktywny, żeby OnEnable zobaczył już ustawiony bridge
            go.SetActive(false);
            var owner = go.AddComponent<KontoUstawienia>();
            owner.bridge = brg;
            go.SetActive(true);
        }

        void OnEnable()
        {
            // The static PushGarage goes through this instance; OnDisable clears it only if it
            // still points here.
            inst = this;
            if (bridge != null) bridge.OnWpAuth += OnWpAuth;
        }

        void OnDisable()
        {
            if (bridge != null) bridge.OnWpAuth -= OnWpAuth;
            if (inst == this) inst = null;
        }

        /// <summary>
        /// The user id whose prefs were already fetched; -1 lets the next login fetch again.
        /// </summary>
        int fetchedFor = -1;

        void OnWpAuth(BridgeMsg m)
        {
            if (m == null) return;
            // wylogowanie → zapomnij, żeby kolejny wpis świeżo ściągnął
            if (!m.logged) { fetchedFor = -1; return; }
            // tylko zweryfikowane logowanie, raz na konto
            if (m.verified != "ok" || m.userId <= 0 || m.userId == fetchedFor) return;
            // Set before the reply arrives so repeated auth messages for the same account never
            // send a second request.
            fetchedFor = m.userId;
            // Copied so the callback uses this login's id, not a later value.
            int uid = m.userId;
            bridge.SendWpApi("GET", "/ride/prefs", null, (st, body) =>
            {
                // A failed or empty reply leaves the device's garage and route as they are.
                if (st != 200 || string.IsNullOrEmpty(body))
                {
                    Debug.Log("[konto] /ride/prefs: HTTP " + st
                        + " (stary panel albo serwer) — garaż i trasa tylko z tego urządzenia");
                    return;
                }
                Prefs p = null;
                try { p = JsonUtility.FromJson<Prefs>(body); } catch (Exception) { }
                if (p == null || !p.ok) return;
                // pozycja per maszyna z konta
                RideStart.FromServer(uid, p.pozycje);
                Apply(uid, p);
            });
        }

        void Apply(int uid, Prefs p)
        {
            string me = uid.ToString();
            string prevOwner = PlayerPrefs.GetString(KeyOwner, "");
            // A positive tg means the account has a saved garage, which then replaces the device
            // choice.
            if (p.tg > 0)
            {
                GarageController.ApplyAccountPrefs(p.stroj, p.kask, p.ksztalt,
                    p.skora, p.rama, p.kola,
                    p.okulary, p.glowa, p.buty, p.kolam, p.skarpety);
                Debug.Log("[konto] garaż z konta: strój " + Opis(p.stroj)
                        + ", kask " + Opis(p.kask) + " / " + Opis(p.ksztalt)
                        + ", skóra " + Opis(p.skora) + ", rama " + Opis(p.rama)
                        + ", koła " + Opis(p.kola)
                        + ", okulary " + (p.okulary == null ? "(serwer nie zna)" : Opis(p.okulary))
                        + ", na głowę " + (p.glowa == null ? "(serwer nie zna)" : Opis(p.glowa))
                        + ", buty " + (p.buty == null ? "(serwer nie zna)" : Opis(p.buty)));
            }
            else if (prevOwner == "" || prevOwner == me)
            {
                // konto bez zapisanego garażu, a urządzenie niczyje albo tego
                // konta — wybór z tego urządzenia idzie na konto
                Debug.Log("[konto] konto bez zapisanego garażu — wybór z tego urządzenia idzie na konto");
                // The owner is set before Push because Push also writes the owner and reads the
                // user id from a separate key.
                PlayerPrefs.SetString(KeyOwner, me);
                Push();
            }
            else
            {
                // inne konto na tym urządzeniu, a na koncie brak zapisu:
                // garaż domyślny
                GarageController.ApplyAccountPrefs("", "", "", "", "", "", "", "", "", null, null);
                Debug.Log("[konto] inne konto na tym urządzeniu (" + prevOwner + " → " + me
                        + "), a konto bez zapisu — garaż domyślny");
            }
            // Written in every branch, so after any login this device counts as belonging to that
            // account.
            PlayerPrefs.SetString(KeyOwner, me);   // po adopcji: zapis idzie na to konto
            PlayerPrefs.Save();

            // An empty route on the account keeps the device's current route.
            if (!string.IsNullOrEmpty(p.trasa))
            {
                var rm = FindFirstObjectByType<RouteManager>();
                if (rm != null) rm.ApplyAccountRoute(p.trasa);
            }
        }

        static string Opis(string s) => string.IsNullOrEmpty(s) ? "domyślny" : s;

        /// <summary>Ręczny wybór w garażu: wysyła bieżący garaż z urządzenia na konto.</summary>
        public static void PushGarage() { if (inst != null) inst.Push(); }

        void Push()
        {
            // Strips backslashes and quotes so each value forms a valid JSON string without
            // escaping.
            string J(string key) =>
                "\"" + (PlayerPrefs.GetString(key, "") ?? "").Replace("\\", "").Replace("\"", "") + "\"";

            int uid = PlayerPrefs.GetInt("bramevel.userId", 0);
            // No push while offline or logged out; the choice then stays only on the device.
            if (bridge == null || !bridge.Connected || uid <= 0) return;

            string post = "{\"stroj\":" + J("bramevel.garage.trisuit")
                + ",\"kask\":" + J("bramevel.garage.kask")
                + ",\"ksztalt\":" + J("bramevel.garage.kaskKsztalt")
                + ",\"skora\":" + J("bramevel.garage.skora")
                + ",\"rama\":" + J("bramevel.garage.rower")
                + ",\"kola\":" + J("bramevel.garage.kola")
                + ",\"okulary\":" + J("bramevel.garage.okulary")
                + ",\"glowa\":" + J("bramevel.garage.glowa")
                + ",\"buty\":" + J("bramevel.garage.buty")
                + ",\"kolam\":" + J("bramevel.garage.kolam")
                + ",\"skarpety\":" + J("bramevel.garage.skarpety") + "}";

            // The owner is written before the request; it stays set even if the POST fails.
            PlayerPrefs.SetString(KeyOwner, uid.ToString());   // to urządzenie teraz stroi to konto
            bridge.SendWpApi("POST", "/ride/prefs", post, (st, resp) =>
                Debug.Log("[konto] garaż na konto: HTTP " + st));
        }
    }
}
