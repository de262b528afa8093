using System.Collections.Generic;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// PACZKI SWIATOW (mapy).
    ///
    /// Swiat = jedna scena Unity eksportu 3ds Maxa (WorldBootstrap na scenie).
    /// Scena moze byc wbudowana w exe albo dostarczona jako plik
    /// world_&lt;id&gt;.bundle — wtedy zmiana mapy = nowy plik paczki, zero EXE.
    ///
    /// Sciezka przez scene-w-exe ZOSTAJE jako fallback (paczka nie istnieje -> bez zmian).
    /// </summary>
    public static class WorldBundleManager
    {
        /// <summary>
        /// Scenariusz paczki swiata: world_&lt;id&gt;.bundle w MapsDir. Zmiana
        /// danych swiata = spakuj nowy bundle i wrzuc do katalogu map — update BEZ nowego EXE.
        /// </summary>
        public static string PlatformTag => "win64";
        public static string MapsDir =>
            System.IO.Path.Combine(BramevelPlatforma.Dane, "maps", PlatformTag);
        public static string BundlePath(string id) =>
            System.IO.Path.Combine(MapsDir, "world_" + id + ".bundle");

        // Zasada: paczke podmienia sie TYLKO gdy jej swiat nie jest otwarty —
        // podmiana otwartej paczki gubi sceny.
        public static bool IsOpen(string id) => open.ContainsKey(id);

        /// <summary>Podmien plik paczki swiata &lt;id&gt; na swiezo pobrana wersje
        /// (world_&lt;id&gt;.bundle.new) — dozwolone TYLKO gdy jej scena nie jest otwarta.</summary>
        public static void PromoteNew(string id)
        {
            // While the bundle is open its file must not be swapped, so a pending .new waits until
            // Close has run.
            if (open.ContainsKey(id)) return;          // swiat pracuje — spokoj
            string oficjalna = BundlePath(id);
            string nowa = NewPath(id);
            if (!System.IO.File.Exists(nowa)) return;
            try
            {
                // File.Move fails if the target exists, so the old bundle is deleted first; a
                // failure here leaves the .new in place for the next attempt.
                if (System.IO.File.Exists(oficjalna)) System.IO.File.Delete(oficjalna);
                System.IO.File.Move(nowa, oficjalna);
                // The .sha file follows its bundle only when one was downloaded, so an old .sha
                // may stay beside a new bundle.
                if (System.IO.File.Exists(nowa + ".sha"))
                {
                    if (System.IO.File.Exists(oficjalna + ".sha"))
                        System.IO.File.Delete(oficjalna + ".sha");
                    System.IO.File.Move(nowa + ".sha", oficjalna + ".sha");
                }
                Debug.Log("[mapy] paczka world_" + id + ": nowa wersja (.new) podmieniona przed otwarciem");
            }
            catch (System.Exception e) { Debug.LogWarning("[mapy] podmiana .new paczki " + id + ": " + e.Message); }
        }
        public static string NewPath(string id) => BundlePath(id) + ".new";

        public static bool Available(string id) =>
            UnityEngine.Application.CanStreamedLevelBeLoaded("World_" + id)
            || System.IO.File.Exists(BundlePath(id))
            || System.IO.File.Exists(NewPath(id));

        /// <summary>Paczki SWIATOW aktualnie otwarte.</summary>
        private static readonly Dictionary<string, AssetBundle> open = new Dictionary<string, AssetBundle>();
        /// <summary>Paczki SWIATOW zamkniete (Unload) —
        /// mozna je bezpiecznie podmienic i ponownie otworzyc.</summary>
        private static readonly HashSet<string> closed = new HashSet<string>();

        /// <summary>
        /// Upewnij sie ze paczka swiata &lt;id&gt; jest otwarta (ladowanie z dysku —
        /// AssetBundle.LoadFromFileAsync).
        /// </summary>
        public static System.Collections.IEnumerator CoEnsure(string id, System.Action<bool> result)
        {
            if (IsOpen(id)) { result(true); yield break; }
            // Scena swiata wbudowana WPROST w exe jest juz w Build Settings —
            // preferencja exe, dopoki paczka tego swiata nie byla zamknieta.
            if (!closed.Contains(id) && UnityEngine.Application.CanStreamedLevelBeLoaded("World_" + id))
            {
                result(true);
                yield break;
            }
            // A downloaded .new is promoted before loading, because at this point the world is not
            // open.
            PromoteNew(id);
            string path = BundlePath(id);
            if (!System.IO.File.Exists(path)) { Debug.LogError("[mapy] brak paczki " + path + " — mapa niepobrana"); result(false); yield break; }
            AssetBundleCreateRequest req = AssetBundle.LoadFromFileAsync(path);
            yield return req;
            // LoadFromFileAsync gives null on a damaged file or one for another platform; the
            // world stays unopened, so a later call tries again.
            if (req.assetBundle == null) { Debug.LogError("[mapy] paczka " + path + " nie dala sie zaladowac (uszkodzona? zla platforma?)"); result(false); yield break; }
            // Recording the bundle as open stops PromoteNew from replacing its file until Close.
            open[id] = req.assetBundle;
            closed.Remove(id);
            GarvoRiaCleanExit.BundleUsed = true;
            // Integer division rounds down, so a 1.9 MB bundle is logged as 1 MB.
            Debug.Log("[mapy] paczka world_" + id + " zaladowana (" + (new System.IO.FileInfo(path).Length / (1024 * 1024)) + " MB)");
            result(true);
        }

        /// <summary>Wyladowanie sceny swiata — paczka zostaje otwarta.</summary>
        public static void Release(string id)
        {
            // Only the log happens here; the bundle stays in open, so its file remains locked
            // against promotion.
            if (open.ContainsKey(id)) Debug.Log("[mapy] scena world_" + id + " wyladowana (paczka zostaje otwarta)");
        }

        /// <summary>
        /// ZAMKNIECIE PACZKI SWIATA (Unload): wymagane gdy trzeba podmienic plik
        /// paczki aktualnie otwartego swiata. Zwraca false gdy
        /// swiat nie byl otwarty (no-op, plik wolny).
        /// </summary>
        public static bool Close(string id)
        {
            if (!open.TryGetValue(id, out AssetBundle b)) return false;
            open.Remove(id);
            // Marking the world closed makes CoEnsure load the bundle from disk instead of the
            // scene built into the exe.
            closed.Add(id); // CoEnsure moze ponownie otworzyc paczke, ale nie
                            // bedzie skrotowo traktowal sceny z exe jako juz dostepnej.
            try
            {
                // unloadAllLoadedObjects=true — zwalnia wszystkie obiekty z paczki,
                // zeby plik mozna bylo podmienic.
                if (b != null) b.Unload(true);
                Debug.Log("[mapy] paczka world_" + id + " ZAMKNIETA (Unload) — plik wolny do podmiany");
            }
            catch (System.Exception e) { Debug.LogWarning("[mapy] Unload paczki " + id + ": " + e.Message); }
            // True is returned even when Unload threw, since the world is already removed from
            // open.
            return true;
        }
    }
}
