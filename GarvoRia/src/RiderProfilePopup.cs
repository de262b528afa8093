/*
 * Shows a rider card on top of the running scene. Show resets every field to placeholders, writes
 * the live power or pace line, swaps tile labels for run mode and, for a positive user id, starts
 * Fetch. Fetch asks the bridge client first when it is connected and not in film mode, waiting up
 * to 22 unscaled seconds. Otherwise it falls back to an anonymous web request, patches the JSON
 * and fills the name, meta, rank and stat tiles. Each coroutine rechecks shownUserId and IsOpen
 * after every wait, so a closed card or a newer Show discards stale replies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Wyskakujący profil zawodnika. Pokazuje bieżącą moc albo tempo oraz
    /// dane profilu pobrane z konta Ligi (przez mostek albo jako gość),
    /// bez przełączania scen, więc rower dalej jedzie.
    /// </summary>
    public class RiderProfilePopup : MonoBehaviour
    {
        [Header("UI (buduje GarvoRia/RIDER POPUP)")]
        public GameObject root;
        public RawImage avatarImg;
        public TMP_Text initials;
        public TMP_Text nameText;
        public TMP_Text metaText;
        public TMP_Text rankText;
        /// <summary>
        /// In run mode, tile 0 shows the category and tile 3 shows season starts, both without a
        /// unit.
        /// </summary>
        public TMP_Text[] statVals;     // FTP, WAGA, WZROST, W/KG
        public TMP_Text liveText;       // moc albo tempo teraz + km w tej jeździe
        public TMP_Text noteText;       // co pobrano i skąd

        /// <summary>
        /// Holds only the Fetch coroutine, so that Show and Hide can stop it. LoadAvatar is not
        /// tracked here.
        /// </summary>
        Coroutine job;
        /// <summary>
        /// The user id of the card currently on screen. Coroutines compare their own id against it
        /// after each yield.
        /// </summary>
        int shownUserId;
        BridgeClient most;
        public bool IsOpen => root != null && root.activeSelf;

        // tryb biegu: kategoria i starty w sezonie zamiast FTP i W/kg
        bool tempoPokaz;

        // etykiety kafelków podmieniane w trybie biegu
        TMP_Text liveLbl, stat0Lbl, stat3Lbl;
        /// <summary>
        /// The original label texts are captured once, so that leaving run mode restores them.
        /// </summary>
        string liveLblOrig, stat0Orig, stat3Orig;
        /// <summary>
        /// Labels are looked up only on the first EtykietyBiegu call. Labels created later are
        /// never found.
        /// </summary>
        bool lblTried;

        void Awake()
        {
            var btn = root != null ? root.GetComponent<Button>() : null;   // klik w tło zamyka
            if (btn != null) btn.onClick.AddListener(Hide);
        }
        // tempo: tempo/km i km na trasie zamiast mocy i W/kg
        public void Show(string name, int userId, float power, float wkg, float totalM,
                         bool tempo = false, float v = 0f)
        {
            if (root == null) return;
            // Stops the previous fetch so an older request cannot overwrite the fields being reset
            // below.
            if (job != null) { StopCoroutine(job); job = null; }
            shownUserId = userId;

            // An empty name falls back to "ZAWODNIK".
            if (nameText != null) nameText.text = string.IsNullOrEmpty(name) ? "ZAWODNIK" : name.ToUpperInvariant();
            if (initials != null) initials.text = Initials(name);
            // Zero alpha hides the image until an avatar loads, leaving the initials visible.
            if (avatarImg != null) { avatarImg.texture = null; avatarImg.color = new Color(1, 1, 1, 0); }
            if (metaText != null) metaText.text = "";
            if (rankText != null) rankText.text = "";
            for (int i = 0; statVals != null && i < statVals.Length; i++)
                if (statVals[i] != null) statVals[i].text = "—";
            if (liveText != null)
                liveText.text = tempo
                    ? $"<color=#CAF603>{HudV3Controller.Tempo(v)} /km</color>   ·   {totalM / 1000f:0.0} km na trasie"
                    : $"<color=#CAF603>{power:0} W</color>   ·   {wkg:0.0} W/kg   ·   {totalM / 1000f:0.0} km w tej jeździe";
            // In run mode no W/kg value reaches the bot branch or Fetch.
            if (tempo) wkg = 0f;
            tempoPokaz = tempo;
            EtykietyBiegu(tempo);
            root.SetActive(true);
            // Moves the card to the last sibling so it draws above its siblings.
            root.transform.SetAsLastSibling();

            // A zero or negative id marks a bot, so no request is made. In ride mode the last tile
            // shows the live W/kg instead.
            if (userId <= 0)
            {
                if (noteText != null) noteText.text = "bot Ligi — bez konta, profil niedostępny";
                if (!tempo && statVals != null && statVals.Length > 3 && statVals[3] != null) statVals[3].text = wkg.ToString("0.0");
                return;
            }
            if (noteText != null) noteText.text = "pobieram profil z konta Ligi…";
            job = StartCoroutine(Fetch(userId, wkg));
        }

        [Serializable] class PublicProfile
        {
            /// <summary>
            /// Field names must match the JSON keys for JsonUtility. FTP, weight and height arrive
            /// as strings and are parsed later.
            /// </summary>
            public int user_id; public string display_name; public string gender; public string city;
            public string wzrost; public string weight; public string ftp;
            public string klub;
            public int punkty;
            public string avatar_url;
            public Stats stats;
        }
        [Serializable] class Stats
        {
            public int pozycja; public int total_users; public int starty;
            // sezon + kategoria: w trybie biegu zamiast FTP i W/kg
            public int starty_year; public string cat_short;
            public int pozycja_cat; public int cat_total;
        }

        public void Hide()
        {
            if (job != null) { StopCoroutine(job); job = null; }
            if (root != null) root.SetActive(false);
        }
        public void UiClose() => Hide();   // X na karcie

        void Update()
        {
            if (!IsOpen) return;
            var k = UnityEngine.InputSystem.Keyboard.current;
            if (k != null && k.escapeKey.wasPressedThisFrame) Hide();
        }

        static string Initials(string name)
        {
            // Takes the first letters of up to two space-separated words, so "jan kowalski"
            // becomes "JK". A null or blank name gives "?".
            var czesci = (name ?? "").Trim().Split(' ');
            string s = "";
            foreach (var c in czesci)
            {
                if (c.Length == 0) continue;
                s += char.ToUpperInvariant(c[0]).ToString();
                if (s.Length == 2) break;
            }
            return s.Length != 0 ? s : "?";
        }

        static string Gender(string g)
        {
            g = (g ?? "").Trim().ToLowerInvariant();
            // "k…" or "f"/"female"/"w" maps to KOBIETA, and "m…" maps to MĘŻCZYZNA. Any other
            // value yields "" and is left out of the meta line.
            if (g.StartsWith("k") || g == "f" || g == "female" || g == "w") return "KOBIETA";
            if (g.StartsWith("m")) return "MĘŻCZYZNA";
            return "";
        }

        /// <summary>
        /// The user id is appended to this base address.
        /// </summary>
        const string ProfileUrl = "https://league.example/wp-json/bramevel/v1/profile/";

        IEnumerator Fetch(int userId, float liveWkg)
        {
            string json = null;
            // The lookup includes inactive objects. When nothing is found, `most` stays null and
            // the search repeats on the next fetch.
            if (most == null) most = FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include);
            if (!BridgeClient.FilmMode && most != null && most.Connected)
            {
                bool gotowe = false;
                int st = 0;
                string odp = null;
                // The callback stores the status and body and raises the flag that the loop below
                // polls each frame.
                most.SendWpApi("GET", "/profile/" + userId, null, (int s0, string b0) => { st = s0; odp = b0; gotowe = true; });
                // The wait ends on a reply, after 22 seconds, on a newer Show, or when the card
                // closes. On timeout, st stays 0 and the guest request runs.
                float limit = Time.unscaledTime + 22f;
                while (!gotowe && Time.unscaledTime < limit && shownUserId == userId && IsOpen) yield return null;
                if (shownUserId != userId || !IsOpen) yield break;
                // Only a 200 response whose body starts with "{" counts as a profile object.
                // Anything else falls through to the guest request.
                if (st == 200 && !string.IsNullOrEmpty(odp) && odp.TrimStart().StartsWith("{")) json = odp;
                else Debug.Log("[profil] karta zawodnika " + userId + ": przez mostek HTTP " + st + ", pytam jako gość");
            }
            if (json == null)
            {
                using (var req = UnityWebRequest.Get(ProfileUrl + userId))
                {
                    req.SetRequestHeader("User-Agent", "GarvoRia/" + Application.version);
                    // The guest request's timeout is in seconds.
                    req.timeout = 8;
                    yield return req.SendWebRequest();
                    if (shownUserId != userId || !IsOpen) yield break;
                    if (req.result != UnityWebRequest.Result.Success)
                    {
                        // A failed request leaves the placeholders in place. The response code is
                        // 0 when no HTTP reply arrived.
                        if (noteText != null) noteText.text = "<color=#FF7359>nie udało się pobrać profilu (" + req.responseCode + ")</color>";
                        yield break;
                    }
                    json = req.downloadHandler.text;
                }
            }
            // gender bywa tablicą z jednym napisem
            json = Regex.Replace(json, "\"gender\":\\s*\\[\\s*(\"[^\"]*\")\\s*\\]", "\"gender\":$1");
            PublicProfile p = null;
            // JsonUtility throws on malformed text. The exception is swallowed so the
            // unknown-format note appears instead.
            try { p = JsonUtility.FromJson<PublicProfile>(json); } catch { }
            if (p == null)
            {
                if (noteText != null) noteText.text = "<color=#FF7359>profil w nieznanym formacie</color>";
                yield break;
            }

            if (nameText != null && !string.IsNullOrEmpty(p.display_name)) nameText.text = p.display_name.ToUpperInvariant();
            // Recomputed even when display_name is empty, in which case the initials become "?"
            // while nameText keeps the name passed to Show.
            if (initials != null) initials.text = Initials(p.display_name);

            var meta = new List<string>();
            var plec = Gender(p.gender);
            if (plec != "") meta.Add(plec);
            if (!string.IsNullOrEmpty(p.city)) meta.Add(p.city.ToUpperInvariant());
            if (!string.IsNullOrEmpty(p.klub)) meta.Add(p.klub.ToUpperInvariant());
            Jezyk.Chron(p.klub);   // the club's name stays whole beside the game's words (KS ROWER)
            if (metaText != null) metaText.text = string.Join("   ·   ", meta);

            // The n0 format groups digits by the current culture. The comma replacement below
            // turns 12,345 into "12 345", and it also affects commas inside category names.
            string rank = $"<color=#CAF603>{p.punkty:n0}</color> PKT";
            if (p.stats != null)
            {
                if (p.stats.pozycja > 0) rank += "   ·   " + string.Format(Jezyk.T("{0}. W RANKINGU"), p.stats.pozycja);   // the place goes where the language puts it (PLACE 1 IN THE RANKING)
                if (p.stats.pozycja_cat > 0 && !string.IsNullOrEmpty(p.stats.cat_short)) rank += "   ·   " + string.Format(Jezyk.T("{0}. W {1}"), p.stats.pozycja_cat, p.stats.cat_short);
                rank += $"   ·   {p.stats.starty} STARTÓW";
            }
            if (rankText != null) rankText.text = rank.Replace(",", " ");

            // Commas are normalised so "72,5" parses as 72.5. A failed parse leaves 0, which each
            // tile shows as "—".
            float.TryParse((p.ftp ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float ftp);
            float.TryParse((p.weight ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float waga);
            float.TryParse((p.wzrost ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float wzrost);
            // In run mode, tiles 0 and 3 hold the category and season starts. Tiles 1 and 2 show
            // weight and height in both modes.
            if (tempoPokaz)
            {
                SetStat(0, p.stats != null && !string.IsNullOrEmpty(p.stats.cat_short) ? p.stats.cat_short.ToUpperInvariant() : "—", "");
                SetStat(3, p.stats != null && p.stats.starty_year > 0 ? p.stats.starty_year.ToString() : "—", "");
            }
            else SetStat(0, ftp > 0f ? ftp.ToString("0") : "—", "W");
            SetStat(1, waga > 0f ? waga.ToString("0.#") : "—", "KG");
            SetStat(2, wzrost > 0f ? wzrost.ToString("0") : "—", "CM");
            if (!tempoPokaz)
            {
                // For example, FTP 280 and weight 70 give 4.00. If either value is missing, the
                // live W/kg passed to Show is used instead.
                float wkg = ftp > 0f && waga > 0f ? ftp / waga : liveWkg;
                SetStat(3, wkg > 0f ? wkg.ToString("0.00") : "—", "W/KG");
            }
            if (noteText != null) noteText.text = "dane z konta Ligi";
            // Started outside `job`, so Hide does not stop it. LoadAvatar checks the user id and
            // IsOpen itself.
            if (!string.IsNullOrEmpty(p.avatar_url)) StartCoroutine(LoadAvatar(p.avatar_url, userId));
        }

        void SetStat(int i, string val, string unit)
        {
            if (statVals == null || i >= statVals.Length || statVals[i] == null) return;
            // The unit is appended smaller and grey. An empty unit leaves the bare value.
            statVals[i].text = string.IsNullOrEmpty(unit) ? val : val + "<size=14><color=#8F99A3> " + unit + "</color></size>";
        }

        void EtykietyBiegu(bool tempo)
        {
            if (!lblTried)
            {
                lblTried = true;
                // The live tile's label is expected as a "LiveL" child of liveText's parent.
                var t = liveText != null && liveText.transform.parent != null ? liveText.transform.parent.Find("LiveL") : null;
                liveLbl = t != null ? t.GetComponent<TMP_Text>() : null;
                stat0Lbl = StatLbl(0);
                stat3Lbl = StatLbl(3);
                liveLblOrig = liveLbl != null ? liveLbl.text : "";
                stat0Orig = stat0Lbl != null ? stat0Lbl.text : "";
                stat3Orig = stat3Lbl != null ? stat3Lbl.text : "";
            }
            if (liveLbl != null) liveLbl.text = tempo ? "TERAZ NA TRASIE" : liveLblOrig;
            if (stat0Lbl != null) stat0Lbl.text = tempo ? "KATEGORIA" : stat0Orig;
            if (stat3Lbl != null) stat3Lbl.text = tempo ? "STARTY W SEZONIE" : stat3Orig;
        }

        TMP_Text StatLbl(int i)
        {
            if (statVals == null || i >= statVals.Length || statVals[i] == null || statVals[i].transform.parent == null) return null;
            // Each stat label is expected as an "L" child of its value's parent.
            var t = statVals[i].transform.parent.Find("L");
            return t != null ? t.GetComponent<TMP_Text>() : null;
        }

        IEnumerator LoadAvatar(string url, int userId)
        {
            using (var req = UnityWebRequestTexture.GetTexture(url))
            {
                req.timeout = 8;
                yield return req.SendWebRequest();
                // The texture is dropped if the download failed, another rider is shown, the card
                // closed, or no image is assigned.
                if (req.result != UnityWebRequest.Result.Success || shownUserId != userId || !IsOpen || avatarImg == null) yield break;
                var tex = DownloadHandlerTexture.GetContent(req);
                avatarImg.texture = tex;
                avatarImg.color = Color.white;
                float w = tex.width, h = tex.height;
                // kadr do kwadratu ze środka
                avatarImg.uvRect = w > h
                    ? new Rect((1f - h / w) * 0.5f, 0f, h / w, 1f)
                    : new Rect(0f, (1f - w / h) * 0.5f, 1f, w / h);
                var mat = avatarImg.material;
                // The crop is copied to a _UvRect property for materials whose shader reads it.
                if (mat != null && mat.HasProperty("_UvRect"))
                    mat.SetVector("_UvRect", new Vector4(avatarImg.uvRect.x, avatarImg.uvRect.y, avatarImg.uvRect.width, avatarImg.uvRect.height));
                // Initials are cleared once the real avatar is visible.
                if (initials != null) initials.text = "";
            }
        }
    }
}
