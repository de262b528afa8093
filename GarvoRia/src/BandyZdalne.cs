using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace GarvoRia
{
    /// <summary>Jedna banda publiczna: gdzie, na który materiał, skąd wziąć teksturę.</summary>
    [System.Serializable]
    public class BandaDto
    {
        /// <summary>Identyfikator świata (trasy).</summary>
        public string route;

        /// <summary>Nazwa materiału w świecie — dokładnie taka jak w „Mapy w grze”.</summary>
        public string mat;

        /// <summary>Adres obrazka (https).</summary>
        public string url;
    }

    /// <summary>
    /// Bandy i flagi publiczne z serwera. Zastępują bandy i flagi z paczek
    /// po nazwach materiałów, dla każdego zawodnika. Pobrane obrazki
    /// mają swoje życie: zmiana adresu w panelu → ten singleton bierze nowy; obrazek znika z panelu
    /// → wraca oryginał z paczki. Do flag: dodatkowo -garvoria-flaga &lt;url&gt;.
    /// </summary>
    public class BandyZdalne : MonoBehaviour
    {
        public static BandyZdalne I { get; private set; }
        static string flagaTest;
        static bool flagaTestProba;

        static string Katalog => Path.Combine(BramevelPlatforma.Dane, "bandy");

        static BandaDto[] lista = new BandaDto[0];
        static string listaSig = "";

        readonly Dictionary<string, Texture2D> tekstury = new Dictionary<string, Texture2D>();   // adres → dekodowana tekstura
        readonly HashSet<string> wToku = new HashSet<string>();
        readonly HashSet<string> zle = new HashSet<string>();                                    // adresy do ponownego nieszukania
        readonly Dictionary<Material, Texture> orygBase = new Dictionary<Material, Texture>();
        readonly Dictionary<Material, Texture> orygEmis = new Dictionary<Material, Texture>();
        readonly Dictionary<Material, string> podmiana = new Dictionary<Material, string>();     // materiał → czyj adres na nim jest
        string swiat = "";

        void Awake() => I = this;

        /// <summary>Nowa lista band i flag z serwera.</summary>
        public static void Ustaw(BandaDto[] nowa, BandaDto[] flagi = null)
        {
            // flagi sponsorów: ten sam mechanizm, materiał FlagaMat w świecie danej trasy.
            var l = new List<BandaDto>();
            if (nowa != null)
                foreach (var b in nowa)
                    if (b != null && !string.IsNullOrEmpty(b.route) && !string.IsNullOrEmpty(b.mat) && !string.IsNullOrEmpty(b.url) && b.url.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase))
                        l.Add(b);
            if (flagi != null)
                foreach (var f in flagi)
                    if (f != null && !string.IsNullOrEmpty(f.route) && !string.IsNullOrEmpty(f.url) && f.url.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase))
                        l.Add(new BandaDto { route = f.route, mat = "FlagaMat", url = f.url });

            var sb = new System.Text.StringBuilder();
            foreach (var r in l) sb.Append(r.route).Append('|').Append(r.mat).Append('|').Append(r.url).Append(';');
            var sig = sb.ToString();
            // The signature joins route, mat and url of every accepted entry in order, so a
            // reordered but otherwise identical list counts as a change and triggers a full
            // refresh and disk cleanup.
            if (sig == listaSig) return;                       // ten sam zestaw — nie przerabiaj scen
            listaSig = sig;
            lista = l.ToArray();
            Debug.Log("[bandy] z serwera: " + (lista.Length > 0 ? lista.Length + " obrazków" : "brak (bandy z paczek)"));
            if (I != null)
            {
                I.SprzatnijDysk();
                I.Odswiez();
            }
        }

        /// <summary>Świat wczytany — podmień bandy na pasujące tej trasie.</summary>
        public static void PoWczytaniu(string routeId)
        {
            // Created on demand and kept across scene loads so the textures and saved originals
            // survive world reloads.
            if (I == null)                                     // lista mogła przyjść przed pierwszym wczytaniem świata —
            {                                                  // bez tego singletona tekstury z serwera nie zostałyby podmienione.
                var go = new GameObject("BandyZdalne");
                DontDestroyOnLoad(go);
                go.AddComponent<BandyZdalne>();
            }
            if (I == null) return;
            I.swiat = routeId ?? "";
            I.Odswiez();
        }

        /// <summary>Po zmianie listy flag (wysyłka sponsorska) — ten sam mechanizm co bandy.</summary>
        public static void PoFlagach()
        {
            if (I != null) I.Odswiez();
        }

        /// <summary>Adres testowy flagi (argument -garvoria-flaga) — sprawdzenie flag bez użycia sponsorskiego.</summary>
        static string FlagaTest()
        {
            if (!flagaTestProba)
            {
                flagaTestProba = true;
                var a = System.Environment.GetCommandLineArgs();
                // Only the argument right after the flag is taken, and only if it is https; the
                // command line is read once per process.
                int i = a != null ? System.Array.IndexOf(a, "-garvoria-flaga") : -1;
                if (i >= 0 && i + 1 < a.Length && a[i + 1].StartsWith("https://", System.StringComparison.OrdinalIgnoreCase))
                {
                    flagaTest = a[i + 1];
                    Debug.Log("[bandy] -garvoria-flaga: obrazek flag z adresu " + flagaTest);
                }
            }
            return flagaTest;
        }

        /// <summary>Doprowadza materiały świata do stanu właściwego dla dostępnej listy.</summary>
        void Odswiez()
        {
            if (string.IsNullOrEmpty(swiat)) return;
            // Destroyed materials compare equal to null in Unity, so their entries are dropped
            // before restoring, which would otherwise touch dead objects.
            foreach (var m in new List<Material>(podmiana.Keys))      // przeładowanie świata niszczy materiały — sprzątamy stan
                if (m == null)
                {
                    podmiana.Remove(m); orygBase.Remove(m); orygEmis.Remove(m);
                }
            var scena = SceneManager.GetSceneByName("World_" + swiat);
            if (!scena.IsValid() || !scena.isLoaded) return;
            var chce = new Dictionary<string, string>();               // nazwa materiału → adres (bez sponsorów gdy flagi niemożliwe)
            bool flMozliwe = Zycie.FlagiMozliwe;                       // flagi tylko gdy stan na to pozwala
            foreach (var b in lista)
                if (b.route == swiat && (flMozliwe || b.mat != "FlagaMat"))
                    chce[b.mat] = b.url;
            // The command-line test address replaces any sponsor flag for this route, but only
            // while flags are allowed at all.
            if (flMozliwe && FlagaTest() != null) chce["FlagaMat"] = flagaTest;   // test flagi nadpisuje
            foreach (var m in new List<Material>(podmiana.Keys))   // co nie pasuje tej trasie — wraca na swoje
            {
                var baza = NazwaBazowa(m);
                // A material is restored when its name is no longer wanted on this route or when
                // it now wants a different address; the new address is applied afterwards by the
                // loop below.
                if (!chce.TryGetValue(baza, out var wl) || wl != podmiana[m]) Przywroc(m);
            }
            foreach (var kv in chce)
            {
                if (tekstury.TryGetValue(kv.Value, out var gotowa) && gotowa != null)
                    Podmien(scena, kv.Key, kv.Value, gotowa);
                else if (!zle.Contains(kv.Value) && !wToku.Contains(kv.Value))
                    StartCoroutine(Pobierz(kv.Value));
            }
        }

        IEnumerator Pobierz(string url)
        {
            wToku.Add(url);
            byte[] bajty = null;
            // 1) dysk — pudełko nie musi pobierać za każdym razem
            var plik = Path.Combine(Katalog, Hash128.Compute(url) + ".png");
            try { if (File.Exists(plik)) bajty = File.ReadAllBytes(plik); }
            catch (System.Exception e) { Debug.LogWarning("[bandy] odczyt z dysku: " + e.Message); }
            // 2) serwer
            if (bajty == null)
            {
                using (var rq = UnityWebRequest.Get(url))
                {
                    rq.timeout = 60;
                    yield return rq.SendWebRequest();
                    if (rq.result == UnityWebRequest.Result.Success && rq.downloadHandler != null)
                        bajty = rq.downloadHandler.data;
                    else
                        Debug.LogWarning("[bandy] pobranie " + url + ": " + rq.error + " — bandy z paczki");
                }
                if (bajty != null)
                {
                    try { Directory.CreateDirectory(Katalog); File.WriteAllBytes(plik, bajty); }
                    catch (System.Exception e) { Debug.LogWarning("[bandy] zapis na dysk: " + e.Message); }
                }
            }
            wToku.Remove(url);
            // On failure the address is not marked bad, so a later refresh retries the download.
            if (bajty == null) yield break;                    // zostają bandy z paczki

            var t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            if (!t.LoadImage(bajty, false))
            {
                Destroy(t);
                zle.Add(url);
                // The cached file is deleted so a bad image is not read back from disk; the
                // address stays in the bad set for the life of this object and is never fetched
                // again.
                try { File.Delete(plik); } catch (System.Exception) { }
                Debug.LogWarning("[bandy] " + url + ": to nie jest obrazek PNG/JPG — bandy z paczki");
                yield break;
            }
            t.name = "bandy_serwer";
            t.wrapMode = TextureWrapMode.Clamp;
            t.anisoLevel = 8;                                  // ostrość na skos (bandy leżą z perspektywą)
            // Compression is applied only when both sides are multiples of 4, e.g. 1024×512 is
            // compressed but 1000×250 stays RGBA32.
            if (t.width % 4 == 0 && t.height % 4 == 0)
                t.Compress(true);
            // Apply with makeNoLongerReadable frees the CPU copy, so the pixels of this texture
            // can no longer be read or changed afterwards.
            t.Apply(false, true);
            tekstury[url] = t;
            Debug.Log($"[bandy] wczytane {t.width}×{t.height} {t.format}: {url}");
            // Refresh again so the finished texture is applied; if the world changed during the
            // download it goes to whatever world is now loaded.
            Odswiez();
        }

        void Podmien(Scene scena, string mat, string url, Texture2D t)
        {
            int zmiany = 0, znalezione = 0;
            var sprawdzone = new HashSet<Material>();
            foreach (var go in scena.GetRootGameObjects())
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                    foreach (var m in r.sharedMaterials)
                    {
                        if (m == null || NazwaBazowa(m) != mat) continue;
                        if (!sprawdzone.Add(m)) continue;                 // ten sam materiał widziany kilka razy — policz raz
                        znalezione++;
                        // Already showing this address: counted as found but not changed again.
                        if (podmiana.TryGetValue(m, out var wl) && wl == url) continue;
                        // Originals are saved only on the first substitution; a later address
                        // change must not overwrite them with the previous server texture.
                        if (!podmiana.ContainsKey(m))
                        {
                            orygBase[m] = m.HasProperty("_BaseMap") ? m.GetTexture("_BaseMap") : (m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null);
                            orygEmis[m] = m.HasProperty("_EmissionMap") ? m.GetTexture("_EmissionMap") : null;
                        }
                        if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", t);
                        if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", t);
                        // The emission map is replaced only when the original material had one, so
                        // materials without emission do not start glowing.
                        if (m.HasProperty("_EmissionMap") && orygEmis.TryGetValue(m, out var em) && em != null) m.SetTexture("_EmissionMap", t);
                        podmiana[m] = url;
                        zmiany++;
                    }
            if (zmiany > 0) Debug.Log($"[bandy] {swiat}: {mat} z serwera ({zmiany} materiał)");
            else if (znalezione == 0 && mat != "FlagaMat")   // flaga celowo może nie mieć materiału w świecie
                Debug.LogWarning($"[bandy] {swiat}: brak materiału {mat} w świecie — sprawdź nazwę w „Mapy w grze”");
        }

        void Przywroc(Material m)
        {
            if (m == null) return;
            if (orygBase.TryGetValue(m, out var b))
            {
                if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", b);
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", b);
            }
            if (orygEmis.TryGetValue(m, out var e) && e != null && m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", e);
            // Entries are removed even when the material had no saved originals, so a later
            // substitution records fresh originals.
            podmiana.Remove(m); orygBase.Remove(m); orygEmis.Remove(m);
            Debug.Log($"[bandy] {NazwaBazowa(m)}: tekstura z paczki");
        }

        /// <summary>Nazwa materiału bez dopisku Unity „ (Clone)”.</summary>
        static string NazwaBazowa(Material m)
        {
            var n = m != null ? m.name : "";
            // Everything from the first " (" is cut, e.g. "BandaA (Clone)" and "BandaA (Instance)"
            // both become "BandaA"; a name starting with " (" is kept whole.
            int i = n.IndexOf(" (", System.StringComparison.Ordinal);
            return i > 0 ? n.Substring(0, i) : n;
        }

        /// <summary>Usuwa z pudełka pliki band, których adresy już nie wiszą w panelu.</summary>
        void SprzatnijDysk()
        {
            try
            {
                if (!Directory.Exists(Katalog)) return;
                var zyje = new HashSet<string>();
                // Cache file names come from the hash of the address, so a file is kept only while
                // some entry of the current list still uses that exact address.
                foreach (var b in lista) zyje.Add(Hash128.Compute(b.url) + ".png");
                foreach (var f in Directory.GetFiles(Katalog, "*.png"))
                    if (!zyje.Contains(Path.GetFileName(f))) File.Delete(f);
            }
            catch (System.Exception e) { Debug.LogWarning("[bandy] sprzątanie dysku: " + e.Message); }
        }
    }
}
