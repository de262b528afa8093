/*
 * Photographs the map loaded under the ride menu to make thumbnails for the option cards, stores
 * them as JPGs per route and map version, and keeps a few of them as textures in memory. Przygotuj
 * picks the route and a version hash, deletes other versions' folders and queues every key with no
 * file on disk. Kadr returns a texture from memory, starts a disk load, or moves a missing key to
 * the front of the queue. CoZdjecia works through the queue: it saves rider, camera and bot state
 * once, teleports to a spot chosen for each key, renders, writes the JPG in the background and,
 * for requested keys, builds a masked texture. Zwolnij bumps a generation counter, so running
 * coroutines discard their work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using GarvoRia.Core;

namespace GarvoRia
{
    /// <summary>
    /// Miniaturki kart opcji menu jazdy (wolna jazda, grupa, erg, duszek, czysto, inni, bez botów,
    /// odcinki, skupienie, grupa+skupienie, CDA, jedna jazda), zdjęcia z mapy wczytanej pod menu.
    /// Ekran menu woła <see cref="Przygotuj"/> po wyborze trasy; na każdą opcję kamera staje
    /// w innym miejscu trasy, z botami ustawionymi pod tę opcję. Zrobione zdjęcia lecą do plików
    /// i przy następnym wejściu są gotowe od razu.
    /// </summary>
    public static class KadryOpcji
    {
        // Kolejność = kolejność zdjęć.
        private static readonly string[] Kolejnosc = { "wolna", "grupa", "erg", "duszek", "czysto", "inni", "bezbotow", "odcinki", "skupienie", "skupienie_grupa", "cda", "jedna" };
        /// <summary>
        /// Wait after each teleport, in unscaled seconds, so it still passes while Time.timeScale
        /// is zero.
        /// </summary>
        private const float CzekajS = 1.6f;
        /// <summary>
        /// Dev throttle value held on the rider while shots run; Przywroc puts back the saved
        /// value.
        /// </summary>
        private const int GazDev = 26;
        /// <summary>
        /// Weight passed to every NpcRiders call here, including the bot restore in Przywroc.
        /// </summary>
        private const float Kg = 75f;

        /// <summary>
        /// Runs both coroutines. It is kept from the last non-null Przygotuj caller; while it is
        /// null nothing is photographed or loaded.
        /// </summary>
        private static MonoBehaviour host;
        /// <summary>
        /// Non-null while the rider, camera and bots are changed for shots and still need Przywroc.
        /// </summary>
        private static KadryOpcji.Stan stan;
        private static bool zdjeciaTrwaja;
        /// <summary>Licznik kadrów: rośnie z każdym kadrem dodanym do pamięci.</summary>
        public static int Wersja { get; private set; }
        /// <summary>
        /// Each coroutine keeps the value it started with and stops or drops its result once
        /// Zwolnij has incremented this.
        /// </summary>
        private static int pokolenie;
        /// <summary>
        /// Route and version hash from the last Przygotuj; Kadr returns null for any other route.
        /// </summary>
        private static string trasaAkt = "";
        private static string wersjaAkt = "";
        /// <summary>
        /// Keys still to photograph, taken from index 0.
        /// </summary>
        private static readonly List<string> kolejka = new List<string>();
        /// <summary>
        /// In-memory textures by id "trasa/klucz". Their count is capped by Limit through lru,
        /// which has the most recently used id first.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> gotowe = new Dictionary<string, Texture2D>();
        private static readonly LinkedList<string> lru = new LinkedList<string>();
        /// <summary>
        /// Ids with a disk load in flight, so repeated Kadr calls start only one CoWczytaj per id.
        /// </summary>
        private static readonly HashSet<string> wczytywane = new HashSet<string>();
        /// <summary>
        /// Keys asked for by Kadr since the last Przygotuj or Zwolnij; shots of other keys go only
        /// to disk.
        /// </summary>
        private static readonly HashSet<string> chciane = new HashSet<string>();
        /// <summary>
        /// Shared with the worker tasks that run Zloz, hence every access is under lock.
        /// </summary>
        private static readonly Dictionary<long, KadryOpcji.Maski> maski = new Dictionary<long, KadryOpcji.Maski>();

        public static bool Trwaja { get { return zdjeciaTrwaja || stan != null; } }

        private static bool Telefon { get { return BramevelPlatforma.Mobilna; } }

        /// <summary>
        /// Dodaj evicts the least recently used textures beyond this count.
        /// </summary>
        private static int Limit { get { return Telefon ? 3 : 4; } }

        // Pliki: dane/kadry/<trasa>/<wersja>/<klucz>.jpg; inne wersje trasy sprząta Przygotuj.
        private static string Katalog(string trasa) { return Path.Combine(BramevelPlatforma.Dane, "kadry", trasa); }
        private static string PlikLokalny(string trasa, string wersja, string klucz) { return Path.Combine(Katalog(trasa), wersja, klucz + ".jpg"); }
        private static string Id(string trasa, string klucz) { return trasa + "/" + klucz; }
        /// <summary>
        /// Accepts 1 to 40 characters of lowercase ASCII letters, digits, '_' and '-', so "alpe-1"
        /// passes while "Alpe" and "../x" fail; routes and keys go straight into file paths.
        /// </summary>
        private static bool Bezpieczne(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length > 40) return false;
            for (int i = 0; i < s.Length; i++)
            {
                var c = s[i];
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '-')) return false;
            }
            return true;
        }

        /// <summary>Ekran menu woła po wyborze trasy: ustala wersję mapy, sprząta stare kadry z dysku
        /// i kolejkuje te, których jeszcze nie ma.</summary>
        public static void Przygotuj(MonoBehaviour ekran, string trasa)
        {
            // A null screen keeps the previous host.
            if (ekran != null) host = ekran;
            // Lowercasing comes before the check, so "Alpe" passes as "alpe". Null becomes "" and
            // returns early, leaving the previous route active.
            trasa = (trasa ?? "").ToLowerInvariant();
            if (!Bezpieczne(trasa)) return;
            trasaAkt = trasa;
            // The hash is computed before cleanup, so the folder for the current version is the
            // one that survives.
            wersjaAkt = WersjaMapy(trasa);
            SprzatnijStare(trasa, wersjaAkt);
            kolejka.Clear(); chciane.Clear();
            // Keys are queued in Kolejnosc order, skipping those already on disk.
            foreach (var klucz in Kolejnosc)
                if (!File.Exists(PlikLokalny(trasa, wersjaAkt, klucz))) kolejka.Add(klucz);
            Uruchom();
        }

        /// <summary>Kadr karty: z dysku (i pamięci) od razu, brakujący idzie do kolejki. Trasa musi być
        /// tą, do której zamówiono kadry, inaczej pusto.</summary>
        public static Texture Kadr(string trasa, string klucz)
        {
            trasa = (trasa ?? "").ToLowerInvariant();
            // The key is not lowercased, so a key with capitals always gives null.
            if (!Bezpieczne(trasa) || !Bezpieczne(klucz) || trasa != trasaAkt) return null;
            // Recorded even when a texture is returned, so a later shot of this key is also turned
            // into a texture.
            chciane.Add(klucz);
            var id = Id(trasa, klucz);
            if (gotowe.TryGetValue(id, out var mem) && mem != null) { Dotknij(id); return mem; }
            var plik = PlikLokalny(trasa, wersjaAkt, klucz);
            if (File.Exists(plik))
            {
                // The generation is passed in, so a load that finishes after Zwolnij is not added.
                if (host != null && wczytywane.Add(id)) host.StartCoroutine(CoWczytaj(trasa, klucz, id, plik, pokolenie));
            }
            else if (Array.IndexOf(Kolejnosc, klucz) >= 0)
            {
                // Only keys listed in Kolejnosc are queued. This one moves to the front and is
                // photographed next. The texture arrives later, and Wersja grows when it is added.
                kolejka.Remove(klucz); kolejka.Insert(0, klucz);
                Uruchom();
            }
            return null;
        }

        /// <summary>Menu opuszczone: przerywa zdjęcia, przywraca stan jazdy i zwalnia kadry z pamięci.</summary>
        public static void Zwolnij()
        {
            // The increment comes first, so loops that are waiting or building see a stale
            // generation on their next check.
            pokolenie++;
            kolejka.Clear(); chciane.Clear();
            // Restored here because an interrupted CoZdjecia skips Przywroc in its finally block.
            Przywroc();
            foreach (var t in gotowe.Values) if (t != null) UnityEngine.Object.Destroy(t);
            gotowe.Clear(); lru.Clear(); wczytywane.Clear();
        }

        private static void Uruchom()
        {
            // Only one photo run at a time; it is tagged with the current generation.
            if (host != null && !zdjeciaTrwaja && kolejka.Count > 0) host.StartCoroutine(CoZdjecia(pokolenie));
        }

        private static IEnumerator CoZdjecia(int pok)
        {
            zdjeciaTrwaja = true;
            RenderTexture rt = null; Texture2D cpu = null;
            try
            {
                while (pok == pokolenie && kolejka.Count > 0)
                {
                    var klucz = kolejka[0]; kolejka.RemoveAt(0);
                    // Read per key, so a Przygotuj for another route during a run redirects the
                    // remaining keys.
                    var trasa = trasaAkt; var wersja = wersjaAkt;
                    var plik = PlikLokalny(trasa, wersja, klucz);
                    if (File.Exists(plik)) continue;   // już jest na dysku

                    var rm = UnityEngine.Object.FindFirstObjectByType<RouteManager>();
                    var rider = rm != null ? rm.rider : null;
                    var path = rider != null ? rider.path : null;
                    var rig = rm != null ? rm.cameraRig : null;
                    var cam = rig != null ? rig.GetComponent<Camera>() : null;
                    if (cam == null) cam = Camera.main;
                    // The whole queue is dropped if the map is not ready, is switching, belongs to
                    // another route, has a path under 500 m or has no camera.
                    if (rm == null || !rm.Ready || rm.Switching || rm.SelectedId.ToLowerInvariant() != trasa
                        || path == null || path.TotalLength < 500f || cam == null)
                    { Debug.Log("[kadry] " + trasa + ": mapa nie jest wczytana, bez zdjęć (kadr menu trasy)"); kolejka.Clear(); break; }

                    // Saved only before the first shot of a run, so later keys do not overwrite
                    // the original state with values already changed for shots.
                    if (stan == null) Zachowaj(rider, rig);
                    var dist = Miejsce(path, klucz);
                    // Bots are placed for the key before the rider teleports to the same distance.
                    UstawBoty(klucz, dist);
                    rider.TeleportTo(dist);
                    var t0 = Time.unscaledTime;
                    while (Time.unscaledTime - t0 < CzekajS) { if (pok != pokolenie) yield break; yield return null; }
                    // Rendering waits for the end of the frame.
                    yield return new WaitForEndOfFrame();
                    if (pok != pokolenie) yield break;

                    // The texture size is fixed per platform, and rt and cpu are created once per
                    // run and reused for every key.
                    var W = Telefon ? 1280 : 1920; var H = Telefon ? 720 : 1080;
                    if (rt == null)
                    {
                        rt = new RenderTexture(W, H, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { name = "KadryOpcji" };
                        cpu = new Texture2D(W, H, TextureFormat.RGB24, false);
                    }
                    var prevTarget = cam.targetTexture;
                    var prevActive = RenderTexture.active;
                    // The camera renders into rt and its own target is put back at once.
                    // ReadPixels then reads from the active render texture, which is restored
                    // afterwards.
                    cam.targetTexture = rt;
                    cam.Render();
                    cam.targetTexture = prevTarget;
                    RenderTexture.active = rt;
                    cpu.ReadPixels(new Rect(0, 0, W, H), 0, 0, false);
                    cpu.Apply(false);
                    RenderTexture.active = prevActive;
                    var jpg = cpu.EncodeToJPG(88);
                    // Runs on a worker thread without being awaited, with a new byte array per
                    // key.
                    _ = Task.Run(() => Zapisz(plik, jpg));   // zapis na dysk w tle
                    if (!chciane.Contains(klucz)) { Debug.Log("[kadry] " + trasa + "/" + klucz + ": zdjęcie z mapy na dysk, km " + (dist / 1000f).ToString("0.00")); continue; }
                    // The raw RGB24 bytes go to Zloz on a worker thread, and the coroutine polls
                    // each frame until it finishes.
                    var surowe = cpu.GetRawTextureData();
                    var zloz = Task.Run(() => Zloz(surowe, TextureFormat.RGB24, null, W, H));
                    while (!zloz.IsCompleted) yield return null;
                    // A failed build is only logged, and the loop moves on to the next key.
                    if (zloz.IsFaulted) Debug.LogWarning("[kadry] " + trasa + "/" + klucz + ": " + zloz.Exception?.GetBaseException().Message);
                    else if (pok != pokolenie) yield break;
                    else
                    {
                        Dodaj(Id(trasa, klucz), Tekstura(zloz.Result, W, H, trasa, klucz));
                        Debug.Log("[kadry] " + trasa + "/" + klucz + ": zdjęcie z mapy, km " + (dist / 1000f).ToString("0.00"));
                    }
                }
            }
            finally
            {
                // Przerwane pokolenie przywróciło już Zwolnij.
                if (pok == pokolenie) Przywroc();
                // The reused buffers are released when the run ends or is interrupted.
                if (rt != null) { rt.Release(); UnityEngine.Object.Destroy(rt); }
                if (cpu != null) UnityEngine.Object.Destroy(cpu);
                zdjeciaTrwaja = false;
                // If Zwolnij changed the generation during this run, Uruchom was blocked by
                // zdjeciaTrwaja, so the new queue is started here.
                if (pok != pokolenie) Uruchom();
            }
        }

        private static void Zachowaj(RiderController rider, CameraRig rig)
        {
            // Falls back to camera mode Nosna when there is no rig. Fotoradar is then silenced,
            // dev drive and throttle are forced, and the camera is set close.
            stan = new KadryOpcji.Stan { rider = rider, d = rider.VisualDistance, dev = rider.DevDrive, gaz = rider.DevThrottle, rig = rig, tryb = rig != null ? rig.mode : CameraRig.Mode.Nosna, boty = NpcRiders.RideMode };
            GarvoRiaFotoradar.Cisza = true;
            rider.SetDevDrive(true);
            rider.SetDevThrottle(KadryOpcji.GazDev);
            if (rig != null) rig.SetMode(CameraRig.Mode.Bliska);
        }

        private static void Przywroc()
        {
            var s = stan;
            if (s == null) return;
            // Cleared before restoring, so a second call does nothing.
            stan = null;
            // Bots go back to the saved mode with count 6 at distance 0.
            NpcRiders.SetRideMode(s.boty, 6, KadryOpcji.Kg, 0f);
            if (s.rider != null) { s.rider.SetDevThrottle(s.gaz); s.rider.SetDevDrive(s.dev); s.rider.TeleportTo(s.d); }
            if (s.rig != null) s.rig.SetMode(s.tryb);
            GarvoRiaFotoradar.Cisza = false;
        }

        /// <summary>
        /// Group keys get 6 bots riding forward and "inni"/"odcinki" get 3. "duszek" gets one bot
        /// plus a ghost, and every other key gets one idle bot.
        /// </summary>
        private static void UstawBoty(string klucz, float d)
        {
            switch (klucz)
            {
                case "grupa": case "skupienie_grupa":
                    NpcRiders.SetRideMode(RideBots.Forward, 6, KadryOpcji.Kg, d);
                    break;
                case "inni": case "odcinki":
                    NpcRiders.SetRideMode(RideBots.Forward, 3, KadryOpcji.Kg, d);
                    break;
                case "duszek":
                    // Builds 3600 sample pairs in which the first runs 1..3600 and the second
                    // grows by camelV per step. Both go to GhostTrack.From starting at d.
                    int n = 3600;
                    const float camelV = 9.888888f;
                    var cs = new float[n]; var cd = new float[n];
                    for (int i = 0; i < n; i++) { cs[i] = i + 1; cd[i] = (i + 1) * camelV; }
                    NpcRiders.SetRideMode(RideBots.OnCourse, 1, KadryOpcji.Kg, d);
                    NpcRiders.SetGhost(GhostTrack.From(cs, cd, null, d), "DUSZEK", KadryOpcji.Kg);
                    break;
                default: NpcRiders.SetRideMode(RideBots.Idle, 1, KadryOpcji.Kg, d); break;
            }
        }

        /// <summary>
        /// Spreads the keys evenly along the usable stretch, then searches ±400 m in 25 m steps for
        /// the flattest spot. For example, with L = 10000 and LeadIn = 0 the stretch is 250..9650,
        /// and "erg" (index 2 of 12) targets 250 + 9400·2.5/12 ≈ 2208 m. Each candidate scores the
        /// absolute height slope over ±20 m plus 2e-5 per metre of offset, so a far candidate must
        /// be noticeably flatter. A key missing from Kolejnosc gets index 0.
        /// </summary>
        private static float Miejsce(RoadPath path, string klucz)
        {
            int idx = Mathf.Max(0, Array.IndexOf(KadryOpcji.Kolejnosc, klucz));
            float L = path.TotalLength, a = path.LeadIn + 250f, b = L - 350f;
            // On a path too short for the margins, the stretch becomes 50 m to L − 60 m, but is
            // kept at least 10 m long.
            if (b <= a) { a = 50f; b = Mathf.Max(a + 10f, L - 60f); }
            float target = a + (b - a) * (idx + 0.5f) / KadryOpcji.Kolejnosc.Length;
            var bestD = target;
            float bestScore = float.MaxValue;
            for (float off = -400f; off <= 400f; off += 25f)
            {
                float d = Mathf.Clamp(target + off, a, b);
                float x0 = Mathf.Max(0f, d - 20f), x1 = Mathf.Min(L, d + 20f);
                float sc = x1 > x0 + 1f ? Mathf.Abs((path.SamplePos(x1).y - path.SamplePos(x0).y) / (x1 - x0)) : 0f;
                sc += Mathf.Abs(off) * 2e-5f;
                if (sc < bestScore) { bestScore = sc; bestD = d; }
            }
            return bestD;
        }

        // Wersja gry + rozmiar i czas pliku mapy świata, jako skrót FNV-1a: nazwa katalogu kadrów.
        private static string WersjaMapy(string trasa)
        {
            // If the bundle's size or write time changes, or the game version changes, the hash
            // changes. That gives a new folder, and SprzatnijStare removes the old one.
            var wersja = Application.version;
            try
            {
                var plik = new FileInfo(Path.Combine(WorldBundleManager.MapsDir, "world_" + trasa + ".bundle"));
                if (plik.Exists) wersja += "|" + plik.Length + "|" + plik.LastWriteTimeUtc.Ticks;
            }
            catch (Exception) { }
            ulong h = 1469598103934665603UL;
            foreach (var c in wersja) { h ^= c; h *= 1099511628211UL; }
            return h.ToString("x16");
        }

        /// <summary>
        /// Deletes every subfolder of the route folder except the current version, and any loose
        /// files in it. Errors are logged, not thrown.
        /// </summary>
        private static void SprzatnijStare(string trasa, string wersja)
        {
            try
            {
                var dir = Katalog(trasa);
                if (!Directory.Exists(dir)) return;
                foreach (var p in Directory.GetDirectories(dir)) if (Path.GetFileName(p) != wersja) Directory.Delete(p, true);
                foreach (var p in Directory.GetFiles(dir)) File.Delete(p);
            }
            catch (Exception e) { Debug.Log("[kadry] sprzątanie " + trasa + ": " + e.Message); }
        }

        /// <summary>
        /// Writes to ".part" and then renames, so the ".jpg" name that Przygotuj and Kadr check for
        /// appears only when the file is complete. Errors are ignored, and a missing file is queued
        /// again by the next Przygotuj.
        /// </summary>
        private static void Zapisz(string plik, byte[] jpg)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(plik));
                File.WriteAllBytes(plik + ".part", jpg);
                if (File.Exists(plik)) File.Delete(plik);
                File.Move(plik + ".part", plik);
            }
            catch (Exception) { }
        }

        private static IEnumerator CoWczytaj(string trasa, string klucz, string id, string plik, int pok)
        {
            using (var req = UnityEngine.Networking.UnityWebRequestTexture.GetTexture(new Uri(plik).AbsoluteUri))
            {
                yield return req.SendWebRequest();
                if (req.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                { wczytywane.Remove(id); Debug.LogWarning("[kadry] " + plik + ": " + req.error); yield break; }
                var src = UnityEngine.Networking.DownloadHandlerTexture.GetContent(req);
                int W = src.width, H = src.height; var fmt = src.format;
                byte[] surowe = null; UnityEngine.Color32[] px = null;
                // Zloz reads these three formats at fixed byte offsets; any other format goes
                // through Color32 pixels.
                if (fmt == TextureFormat.RGB24 || fmt == TextureFormat.RGBA32 || fmt == TextureFormat.ARGB32) surowe = src.GetRawTextureData();
                else px = src.GetPixels32();
                UnityEngine.Object.Destroy(src);
                var zloz = Task.Run(() => Zloz(surowe, fmt, px, W, H));
                while (!zloz.IsCompleted) yield return null;
                // Cleared before the checks, so a failed or discarded load can be started again by
                // Kadr.
                wczytywane.Remove(id);
                if (zloz.IsFaulted || pok != pokolenie)
                { if (zloz.IsFaulted) Debug.LogWarning("[kadry] " + plik + ": " + zloz.Exception?.GetBaseException().Message); yield break; }
                Dodaj(id, Tekstura(zloz.Result, W, H, trasa, klucz));
            }
        }

        private static Texture2D Tekstura(byte[] rgba, int W, int H, string trasa, string klucz)
        {
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, false) { name = "kadr_" + trasa + "_" + klucz };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.LoadRawTextureData(rgba);
            // Passing true releases the CPU copy, so the texture cannot be read back later.
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>
        /// The stride is 3 for RGB24 and 4 otherwise, and ARGB32 skips its leading alpha byte. Each
        /// pixel is scaled by (256 + pod/4)/256 and clamped at 255: pod 255 gives 319/256 ≈ 1.25,
        /// and pod 0 leaves the pixel unchanged. Alpha comes straight from the mask.
        /// </summary>
        private static byte[] Zloz(byte[] s, TextureFormat fmt, Color32[] px, int W, int H)
        {
            var m = KadryOpcji.Maska(W, H);
            int n = W * H; var o = new byte[n * 4];
            int px32 = px != null ? 0 : fmt == TextureFormat.RGB24 ? 3 : 4, aoff = fmt == TextureFormat.ARGB32 ? 1 : 0;
            for (int i = 0; i < n; i++)
            {
                int r, g, b;
                if (px != null) { var c = px[i]; r = c.r; g = c.g; b = c.b; }
                else { var p = i * px32 + aoff; r = s[p]; g = s[p + 1]; b = s[p + 2]; }
                int l = 256 + (m.pod[i] >> 2);   // przy krawędziach do +25% jaśniej
                o[4 * i] = (byte)Mathf.Min(255, r * l >> 8); o[4 * i + 1] = (byte)Mathf.Min(255, g * l >> 8); o[4 * i + 2] = (byte)Mathf.Min(255, b * l >> 8); o[4 * i + 3] = m.alfa[i];
            }
            return o;
        }

        private static void Dodaj(string id, Texture2D tex)
        {
            if (gotowe.TryGetValue(id, out var stary) && stary != null && stary != tex) UnityEngine.Object.Destroy(stary);
            gotowe[id] = tex; Dotknij(id);
            while (lru.Count > Limit) { var last = lru.Last.Value; lru.RemoveLast(); Wyrzuc(last); }
            Wersja++;
        }
        private static void Dotknij(string id) { lru.Remove(id); lru.AddFirst(id); }
        private static void Wyrzuc(string id) { if (gotowe.TryGetValue(id, out var t) && t != null) UnityEngine.Object.Destroy(t); gotowe.Remove(id); lru.Remove(id); }

        /// <summary>
        /// Keyed by width shifted 20 bits ORed with height. Building happens outside the lock, so
        /// two threads may build the same mask; the last write wins, and the content is identical.
        /// </summary>
        private static Maski Maska(int W, int H)
        {
            long klucz = ((long)W << 20) | (uint)H;
            lock (maski) { if (maski.TryGetValue(klucz, out var gotowa)) return gotowa; }
            var alfa = new byte[W * H]; var pod = new byte[W * H];
            // The cell size is 19 px at 1920 width and about 12.7 px at 1280.
            float daszek = 19f * W / 1920f, FW = W * 0.12f, FB = H * 0.22f;
            for (int iy = 0; iy < H; iy++)
            {
                float y = H - 1 - iy;
                float cy = (Mathf.Floor(y / daszek) + 0.5f) * daszek;
                for (int ix = 0; ix < W; ix++)
                {
                    float x = ix;
                    float cx = (Mathf.Floor(x / daszek) + 0.5f) * daszek;
                    // h is the pixel's inside value, and hc is the value at the centre of its
                    // cell.
                    float h = Wewn(x, y, W, H, FW, FB), hc = Wewn(cx, cy, W, H, FW, FB);
                    // The dot radius grows with the square root of hc. At hc ≤ 0.02 it is 0, and
                    // at hc = 1 it is 19·0.725 ≈ 13.8 px at 1920 width, beyond the 13.4 px cell
                    // half-diagonal, so cells that are fully inside are covered.
                    float cz = daszek * 0.5f * 1.45f * Mathf.Sqrt(Mathf.Clamp01((hc - 0.02f) / 0.98f));
                    float dx = x - cx, dy = y - cy;
                    float fill = Mathf.Clamp01(cz - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
                    // A smoothstep of h that is 0 up to h = 0.55 and 1 from h = 0.95. Alpha takes
                    // the larger of fade and the dot, so edges break into a dot pattern.
                    float fade = Mathf.Clamp01((h - 0.55f) / 0.4f); fade = fade * fade * (3f - 2f * fade);
                    alfa[iy * W + ix] = (byte)(Mathf.Max(fade, fill) * 255f + 0.5f);
                    // The brightening weight is the inverse of fade, so faded edges are lightened
                    // in Zloz.
                    pod[iy * W + ix] = (byte)((1f - fade) * 255f + 0.5f);
                }
            }
            var gotowa2 = new Maski { alfa = alfa, pod = pod };
            lock (maski) maski[klucz] = gotowa2;
            return gotowa2;
        }

        /// <summary>
        /// The product of two ramps: one is 0 at the left and right edges and 1 at 12% of the width
        /// inward, the other is 0 at data row 0 and 1 at 22% of the height.
        /// </summary>
        private static float Wewn(float px, float py, int W, int H, float FW, float FB)
        {
            return Mathf.Clamp01(Mathf.Min(px, W - 1 - px) / FW) * Mathf.Clamp01((H - 1 - py) / FB);
        }

        private class Stan
        {
            public RiderController rider;
            public float d;
            public bool dev;
            public int gaz;
            public CameraRig rig;
            public CameraRig.Mode tryb;
            public RideBots boty;
        }

        private class Maski
        {
            /// <summary>
            /// alfa holds the alpha per pixel, and pod holds the brightening weight 0..255 per
            /// pixel.
            /// </summary>
            public byte[] alfa, pod;
        }
    }
}
