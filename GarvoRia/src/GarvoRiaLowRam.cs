using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Tryb oszczędny dla urządzeń z małą ilością pamięci:
    /// 1) PAMIĘĆ — tekstury w obniżonej rozdzielczości (mipmapLimit), krótsze dystanse
    ///    drzew/trawy/basemap, zwalnianie tekstur menu na czas wczytania świata i jazdy;
    /// 2) OZNACZENIE — etykieta wersji z "lowRAM".
    /// Tryb z serwera (PlayerPrefs "bramevel.lowram", -1 auto / 1 zawsze / 0 nigdy, zapis przez
    /// GarvoRiaLowRam.SetMode) wygrywa z auto. -garvoria-lowramproba wymusza tryb na Windows.
    /// </summary>
    public static class GarvoRiaLowRam
    {
        /// <summary>Próg auto w MB.</summary>
        public const int ThresholdMb = 4096;
        /// <summary>Próg auto w MB na iOS i telewizorze.</summary>
        public const int ThresholdMbIos = 4096;

        const string KeyMode = "bramevel.lowram";
        const float TreeDistance = 140f;
        const float DetailDistance = 20f;
        const float BasemapDistance = 120f;

        /// <summary>
        /// Do tego progu mipmapLimit 2 (tekstury w ćwierci rozdzielczości). Wyłączane z serwera
        /// przez GarvoRiaLowRam.SetDodatki (PlayerPrefs "bramevel.lowram3gb", 1 wł. / 0 wył., od następnego startu).
        /// </summary>
        public const int Prog3GbMb = 3300;
        const string KeyMip3gb = "bramevel.lowram3gb";
        /// <summary>
        /// Mac do 8 GB: domyślnie włączony tryb oszczędny — tekstury w połowie rozdzielczości
        /// (mipmapLimit 1), tekstury menu zwalniane na czas świata. Powyżej progu tryb nie startuje.
        /// Włączenie / wyłączenie z serwera PlayerPrefs "bramevel.macOszczedny" przez
        /// GarvoRiaLowRam.SetDodatki (od następnego startu).
        /// </summary>
        public const int ProgMacMb = 8192;
        const string KeyMac = "bramevel.macOszczedny";

        /// <summary>
        /// Poniżej tego progu (iOS, telewizor) pamięci jest za mało na trasy (ZaMaloNaTrasy).
        /// </summary>
        public const int ProgTrasMb = 2500;

        static bool booted;

        static int Prog
        {
            get
            {
                // iOS and TV currently share the same 4096 MB auto threshold as other platforms.
                if (Application.platform == RuntimePlatform.IPhonePlayer)
                    return ThresholdMbIos;
                return BramevelPlatforma.Telewizor ? ThresholdMbIos : ThresholdMb;
            }
        }

        // ---------------- BOOT: PAMIĘĆ ----------------

        static bool Platforma => Application.platform == RuntimePlatform.Android ||
                                 Application.platform == RuntimePlatform.IPhonePlayer ||
                                 BramevelPlatforma.Telewizor;

        public static bool Active { get; private set; }

        /// <summary>Obecny limit mipmapów tekstur (0 brak, 1 pół, 2 ćwierć rozdzielczości).</summary>
        public static int MipLimit { get; private set; }

        /// <summary>Tekstury menu zwalniane na czas wczytania świata i jazdy (GarvoRiaLowRamJazda).</summary>
        public static bool ZwalniaMenu => Active && RideConfig.MenuZwalnia;

        /// <summary>iOS / telewizor z pamięcią poniżej ProgTrasMb.</summary>
        public static bool ZaMaloNaTrasy =>
            (Application.platform == RuntimePlatform.IPhonePlayer || BramevelPlatforma.Telewizor) &&
            SystemMb > 0 && SystemMb < ProgTrasMb;

        /// <summary>Oznaczenie wersji: RAM i włączenie trybu oszczędnego.</summary>
        public static string Info => Active ? $"lowRAM ({SystemMb} MB, mip+{MipLimit}{(Mac ? ", mac" : "")})" : $"RAM {SystemMb} MB";

        /// <summary>Tryb sterowania z serwera (bramevel.lowram): -1 auto, 1 zawsze, 0 nigdy.</summary>
        public static int Mode { get; private set; } = -1;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // This guard stops a second call from attaching the lowMemory handler twice.
            if (booted) return;
            booted = true;
            // log przy ostrzeżeniu systemu o braku pamięci: RAM, stan trybu, pamięć zarządzana, wolne do limitu
            Application.lowMemory += () =>
            {
                long wolne = GarvoRiaMemWatch.WolneDoLimituMb();
                Debug.LogWarning($"[pamięć] system zgłasza mało pamięci (RAM {SystemMb} MB, lowRAM {(Active ? "tak" : "nie")}, " +
                                 $"pamięć zarządzana {GC.GetTotalMemory(false) / 1048576L} MB, czas gry {Time.realtimeSinceStartup:F0} s" +
                                 (wolne >= 0 ? $", wolne do limitu {wolne} MB" : "") + ")");
            };
            // The Mac path returns before Mode is read, so on a Mac Mode stays -1 and bramevel.lowram
            // has no effect.
            if (Application.platform == RuntimePlatform.OSXPlayer)
            {
                BootMac();
                return;
            }
            // Diagnostyka PC: "-garvoria-lowramproba" wymusza tryb oszczędny na Windows
            bool probaPc = Application.platform == RuntimePlatform.WindowsPlayer &&
                           Array.IndexOf(Environment.GetCommandLineArgs(), "-garvoria-lowramproba") >= 0;
            if (!Platforma && !probaPc) return;                                      // iOS/Android/telewizor
            // The Windows probe always forces mode 1 and ignores prefs. Clamp maps stray stored
            // values, e.g. 5 to 1 and -7 to -1.
            Mode = probaPc ? 1 : Mathf.Clamp(PlayerPrefs.GetInt(KeyMode, -1), -1, 1); // serwer nadpisuje auto
            // In auto mode a TV is always active. A SystemMb of 0 (unknown) never turns the mode
            // on for a phone.
            Active = Mode == 1 || (Mode == -1 && (BramevelPlatforma.Telewizor ||
                                   (SystemMb > 0 && SystemMb <= Prog)));
            if (!Active)
            {
                Debug.Log($"[lowram] wylaczony (RAM {SystemMb} MB, prog {Prog}, tryb {Mode})");
                return;
            }
            // do Prog3GbMb mipmapLimit 2, powyżej limit 1
            int mip = SystemMb > 0 && SystemMb <= Prog3GbMb && PlayerPrefs.GetInt(KeyMip3gb, 1) != 0 ? 2 : 1;
            try
            {
                QualitySettings.globalTextureMipmapLimit = mip;
                MipLimit = mip;
            }
            catch (Exception e) { Debug.LogWarning("[lowram] mipmap limit: " + e.Message); }
            Debug.Log($"[lowram] WLACZONY: {(BramevelPlatforma.Telewizor && Mode == -1 ? $"Apple TV, RAM {SystemMb} MB" : $"RAM {SystemMb} MB <= {Prog}")} (tryb {Mode}) -> tekstury {(mip >= 2 ? "w cwierci rozdzielczosci (mipmapLimit 2, do ok. 3 GB)" : "w polowie rozdzielczosci (mipmapLimit 1)")}");
        }

        static void BootMac()
        {
            // Mac do 8 GB: domyślnie oszczędny; powyżej 8 GB tryb nie startuje.
            int macPref = PlayerPrefs.GetInt(KeyMac, 1);
            // On a Mac, unknown memory (0 or less) keeps the mode off, unlike the TV rule in Boot.
            // For example, 16384 MB is above 8192, so the mode stays off.
            if (macPref == 0 || SystemMb <= 0 || SystemMb > ProgMacMb)
            {
                Debug.Log($"[mem] mac: tryb oszczędny wyłączony (RAM {SystemMb} MB, próg {ProgMacMb} MB" +
                          (macPref == 0 ? ", wyłączony z serwera" : "") + ")");
                return;
            }
            Active = true;
            Mac = true;
            try
            {
                QualitySettings.globalTextureMipmapLimit = 1;       // tekstury w połowie rozdzielczości (mip)
                MipLimit = 1;
            }
            catch (Exception e) { Debug.LogWarning("[mem] mac: mipmap limit: " + e.Message); }
            Debug.Log($"[mem] mac 8 GB: tryb oszczędny (RAM {SystemMb} MB): tekstury z mipmapami " +
                      $"w połowie rozdzielczości (mipmapLimit 1), tekstury menu zwalniane na czas " +
                      $"wczytania świata i jazdy");
        }

        // tryb oszczędny na Macu
        public static bool Mac { get; private set; }

        public static int SystemMb => SystemInfo.systemMemorySize;

        /// <summary>
        /// Skutki trybu oszczędnego w scenie: krótsze dystanse drzew/trawy/basemap,
        /// ograniczenie dystansu trawy w shaderze i zwolnienie nieużywanych zasobów.
        /// </summary>
        public static void ApplyWorld()
        {
            if (!Active) return;
            int n = 0;
            foreach (var terrain in Terrain.activeTerrains)
            {
                if (terrain == null) continue;
                // Min only ever shortens a distance: a treeDistance of 500 becomes 140, while 80
                // stays 80.
                terrain.treeDistance = Mathf.Min(terrain.treeDistance, TreeDistance);
                terrain.detailObjectDistance = Mathf.Min(terrain.detailObjectDistance, DetailDistance);
                terrain.basemapDistance = Mathf.Min(terrain.basemapDistance, BasemapDistance);
                n++;
            }
            // dystans trawy w shaderze: nieustawiony lub dłuższy ograniczamy, krótszy zostaje
            float wktTrava = Shader.GetGlobalFloat("_BramevelTrawaDal");
            // A value of 1 or less is treated as never set, since an unset global reads as 0. A
            // shorter value already set, e.g. 12, is left as it is.
            if (wktTrava <= 1f || wktTrava > DetailDistance)
                Shader.SetGlobalFloat("_BramevelTrawaDal", DetailDistance);
            try
            {
                Resources.UnloadUnusedAssets();
                // GC.Collect runs after UnloadUnusedAssets to reclaim managed objects that the
                // unload left unreferenced.
                GC.Collect();
            }
            catch (Exception e) { Debug.LogWarning("[lowram] unload: " + e.Message); }
            Debug.Log($"[lowram] swiat: {n} terenow (drzewa <= {TreeDistance:0} m, trawa <= {DetailDistance:0} m, " +
                      $"basemap {BasemapDistance:0} m) + UnloadUnusedAssets");
        }

        /// <summary>Tryb sterowania od serwera: zapis + komunikat (działa od następnego startu).</summary>
        public static void SetMode(int v)
        {
            // Off Android, iOS and TV the server mode is ignored, including on Windows and Mac.
            if (!Platforma) return;
            v = Mathf.Clamp(v, -1, 1);
            // An unchanged value returns early, so PlayerPrefs.Save runs only on a real change.
            if (PlayerPrefs.GetInt(KeyMode, -1) == v) return;
            PlayerPrefs.SetInt(KeyMode, v);
            PlayerPrefs.Save();
            Debug.Log($"[lowram] serwer: tryb {(v == 1 ? "ZAWSZE" : v == 0 ? "NIGDY" : $"auto (RAM <= {Prog} MB)")} (od nastepnego startu)");
        }

        /// <summary>Ustawienia z serwera: mipmapLimit 2 do ok. 3 GB (0/1) i tryb oszczędny na Macu (0/1).</summary>
        public static void SetDodatki(int mip3gb, int mac)
        {
            mip3gb = mip3gb != 0 ? 1 : 0;
            mac = mac != 0 ? 1 : 0;
            bool zmiana = false;
            // The 3 GB setting is stored only on Android, iOS or TV, and the Mac setting only on a
            // Mac; each takes effect on the next start.
            if (Platforma && PlayerPrefs.GetInt(KeyMip3gb, 1) != mip3gb)
            {
                PlayerPrefs.SetInt(KeyMip3gb, mip3gb);
                zmiana = true;
                Debug.Log($"[lowram] serwer: do ok. 3 GB {(mip3gb != 0 ? "mipmapLimit 2" : "mipmapLimit 1 jak 4 GB")} (od nastepnego startu)");
            }
            if (Application.platform == RuntimePlatform.OSXPlayer && PlayerPrefs.GetInt(KeyMac, 1) != mac)
            {
                PlayerPrefs.SetInt(KeyMac, mac);
                zmiana = true;
                Debug.Log($"[mem] mac: serwer: tryb oszczędny {(mac != 0 ? "włączony" : "WYŁĄCZONY")} (od następnego startu)");
            }
            // Both settings are written with a single Save.
            if (zmiana) PlayerPrefs.Save();
        }

        // ---------------- SPIS TEKSTUR MENU DO ZWALNIANIA ----------------
        // Tekstury katalogu tras i menu znikają z pamięci na czas wczytania świata i jazdy;
        // przy powrocie do menu wczytują się z dysku.

        class Wpis
        {
            public Texture2D t;
            public float mb;
            public bool zwolniona;
        }

        // Zasoby menu do zwalniania (katalog tras, MenuCanvas, LoginCanvas),
        // szacowany rozmiar w MB
        static Dictionary<EntityId, Wpis> spis;

        // tekstura każdego sprite'a
        static readonly Dictionary<EntityId, Texture2D> spriteTex = new Dictionary<EntityId, Texture2D>();

        // tekstury mniejsze niż 512x512 px nie są zwalniane
        const int ZwolnijOdPx = 262144;

        /// <summary>
        /// This runs after Boot (BeforeSceneLoad), so Active is already settled and the first
        /// scene's canvases can be found.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void SpisTekstur()
        {
            if (!Active) return;
            // spis is non-null only in active mode; both release coroutines test for null and
            // return early.
            spis = new Dictionary<EntityId, Wpis>();
            var katalog = UnityEngine.Object.FindAnyObjectByType<RouteCatalog>(FindObjectsInactive.Include);
            if (katalog != null && katalog.entries != null)
                foreach (var e in katalog.entries)
                {
                    if (e == null) continue;
                    Spisz(e.mapImage);
                    Spisz(e.minimapImage);
                    Spisz(e.povImage);
                    Spisz(e.thumb);
                    Spisz(e.cycleLogo);
                }
            // obrazy pod MenuCanvas i LoginCanvas; HudCanvas pomijany
            foreach (var im in UnityEngine.Object.FindObjectsByType<Image>(FindObjectsInactive.Include))
            {
                if (im == null) continue;
                string korzen = Korzen(im.transform);
                // Images outside the three named canvases are skipped, and HudCanvas images are
                // never listed, so HUD textures are never released.
                if (korzen == null || korzen == "HudCanvas") continue;
                Spisz(im.sprite);
            }
            foreach (var ri in UnityEngine.Object.FindObjectsByType<RawImage>(FindObjectsInactive.Include))
            {
                if (ri == null) continue;
                string korzen = Korzen(ri.transform);
                if (korzen == null || korzen == "HudCanvas") continue;
                SpiszTex(ri.texture as Texture2D);
            }
            float mb = 0f;
            foreach (var w in spis.Values) mb += w.mb;
            // The ride watcher is created only in active mode and survives scene loads through
            // DontDestroyOnLoad.
            var go = new GameObject("GarvoRiaLowRamJazda");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<GarvoRiaLowRamJazda>();
            Debug.Log($"[mem] tekstury menu do zwalniania na czas świata: {spis.Count}, ok. {mb:F0} MB (katalog tras, MenuCanvas, LoginCanvas)" +
                      (RideConfig.MenuZwalnia ? "" : ", dziś wyłączone z serwera"));
        }

        static void Spisz(Sprite s)
        {
            if (s == null) return;
            // The sprite's texture is cached here, before anything is unloaded, so TexSprite can
            // later find it without reading sprite.texture.
            spriteTex[s.GetEntityId()] = s.texture;
            SpiszTex(s.texture);
        }

        static void SpiszTex(Texture2D t)
        {
            if (t == null) return;
            var k = t.GetEntityId();
            // One texture can be listed from the route catalog and from a canvas; the key check
            // keeps a single entry. Readable textures are never listed. Textures under 262144 px
            // (512×512) are skipped, e.g. 512×256 = 131072 px.
            if (spis.ContainsKey(k) || t.isReadable ||
                t.width * t.height < ZwolnijOdPx)      // bez readable i małych tekstur
                return;
            spis[k] = new Wpis { t = t, mb = SzacunekMb(t) };
        }

        /// <summary>
        /// The conversion is integer division of bytes by 1048576, so any fraction of a MB is
        /// dropped.
        /// </summary>
        static long TeksturyMb => (long)(Texture.currentTextureMemory / 1048576UL);

        /// <summary>
        /// Przed wczytaniem trasy zwalnia tekstury menu (poza widocznymi i kartą tej trasy);
        /// z sprzataj dodatkowo asynchroniczny UnloadUnusedAssets i GC.Collect.
        /// No-op gdy tryb wyłączony.
        /// </summary>
        public static IEnumerator CoZwolnijMenu(string trasa, bool sprzataj)
        {
            // Nothing happens when the server has turned off menu release (ZwalniaMenu false) or
            // the list was never built.
            if (!ZwalniaMenu || spis == null) yield break;
            float t0 = Time.realtimeSinceStartup;
            long tex0 = TeksturyMb;
            long wol0 = GarvoRiaMemWatch.WolneDoLimituMb();
            int n = ZwolnijTeraz(trasa, out float mb);
            if (sprzataj)
            {
                // asynchroniczny unload zamiast synchronicznego, by nie blokować klatki
                var op = Resources.UnloadUnusedAssets();
                while (op != null && !op.isDone) yield return null;
                GC.Collect();
            }
            // One frame passes before memory is measured, so the logged values reflect the unload.
            yield return null;
            long tex1 = TeksturyMb;
            long wol1 = GarvoRiaMemWatch.WolneDoLimituMb();
            Debug.Log($"[mem] przed wczytaniem '{trasa}': tekstury menu precz: {n} szt., ok. {mb:F0} MB (tekstury {tex0} → {tex1} MB" +
                      (wol0 >= 0 && wol1 >= 0 ? $", wolne do limitu {wol0} → {wol1} MB" : "") + $", {(Time.realtimeSinceStartup - t0) * 1000f:F0} ms) · {Info}");
        }

        /// <summary>
        /// W czasie jazdy zwalnia tekstury menu (poza widocznymi i kartą bieżącej trasy).
        /// </summary>
        public static IEnumerator CoZwolnijNaJazde(string trasa)
        {
            if (!ZwalniaMenu || spis == null) yield break;
            long tex0 = TeksturyMb;
            int n = ZwolnijTeraz(trasa, out float mb);
            // Two frames pass before texture memory is read again for the log.
            yield return null;
            yield return null;
            long tex1 = TeksturyMb;
            if (n > 0)
                Debug.Log($"[mem] jazda: tekstury menu precz: {n} szt., ok. {mb:F0} MB (tekstury {tex0} → {tex1} MB) · {Info}");
        }

        /// <returns>Liczba zwolnionych tekstur menu; w mb ich suma MB</returns>
        static int ZwolnijTeraz(string trasa, out float mb)
        {
            mb = 0f;
            // chroń tekstury widoczne na ekranie i na HUD
            var chron = new HashSet<EntityId>();
            foreach (var im in UnityEngine.Object.FindObjectsByType<Image>(FindObjectsInactive.Include))
            {
                if (im == null || !Chroniona(im)) continue;
                var s = im.sprite;
                Chron(chron, TexSprite(s));
                var o = im.overrideSprite;
                if (o != null && o != s) Chron(chron, TexSprite(o));
            }
            foreach (var ri in UnityEngine.Object.FindObjectsByType<RawImage>(FindObjectsInactive.Include))
            {
                if (ri == null || !Chroniona(ri)) continue;
                Chron(chron, ri.texture as Texture2D);
            }
            if (!string.IsNullOrEmpty(trasa))
            {
                var katalog = UnityEngine.Object.FindAnyObjectByType<RouteCatalog>(FindObjectsInactive.Include);
                if (katalog != null && katalog.entries != null)
                    foreach (var e in katalog.entries)
                    {
                        if (e == null || !string.Equals(e.routeId, trasa, StringComparison.OrdinalIgnoreCase)) continue;
                        // karta wczytywanej trasy zostaje
                        Chron(chron, TexSprite(e.mapImage));
                        Chron(chron, TexSprite(e.minimapImage));
                        Chron(chron, TexSprite(e.povImage));
                        Chron(chron, TexSprite(e.thumb));
                        Chron(chron, TexSprite(e.cycleLogo));
                    }
            }
            int n = 0;
            foreach (var kv in spis)
            {
                var w = kv.Value;
                // A texture protected in this pass is marked as not released, so a later pass can
                // release it again once it is hidden; without this reset it would stay in memory
                // for good.
                if (chron.Contains(kv.Key)) { w.zwolniona = false; continue; }   // znowu w użyciu
                if (w.zwolniona) continue;
                try
                {
                    Resources.UnloadAsset(w.t);
                    w.zwolniona = true;
                    n++;
                    mb += w.mb;
                }
                catch (Exception e)
                {
                    // A failed unload still counts as released, so the same texture is not retried
                    // and not logged again on every later pass.
                    w.zwolniona = true;   // nie próbuj ponownie
                    Debug.LogWarning("[mem] tekstura menu bez zwalniania: " + e.Message);
                }
            }
            return n;
        }

        // widoczna na aktywnym canvasie albo pod HudCanvas
        static bool Chroniona(Graphic g) =>
            (g.isActiveAndEnabled && g.canvas != null && g.canvas.isActiveAndEnabled) ||
            Korzen(g.transform) == "HudCanvas";

        static void Chron(HashSet<EntityId> chron, Texture2D t)
        { if (t != null) chron.Add(t.GetEntityId()); }

        /// <summary>
        /// Names must match exactly, and the nearest ancestor wins: a HudCanvas nested under
        /// MenuCanvas returns "HudCanvas". Any other hierarchy returns null.
        /// </summary>
        static string Korzen(Transform t)      // najbliższy nadrzędny canvas z trzech znanych
        {
            while (t != null)
            {
                switch (t.name)
                {
                    case "HudCanvas":   return "HudCanvas";
                    case "MenuCanvas":  return "MenuCanvas";
                    case "LoginCanvas": return "LoginCanvas";
                }
                t = t.parent;
            }
            return null;
        }

        // tekstura sprite'a z cache, bo po zwolnieniu sprite.texture wczytałby ją ponownie
        static Texture2D TexSprite(Sprite s)
        {
            if (s == null) return null;
            var k = s.GetEntityId();
            if (!spriteTex.TryGetValue(k, out var t))
                spriteTex[k] = t = s.texture;
            return t;
        }

        // Szacunek: bajty na piksel formatu × W × H, × 4/3 dla tekstur z mipmapami.
        static float SzacunekMb(Texture2D t)
        {
            float bpp;
            switch (t.format)
            {
                case TextureFormat.DXT5: case TextureFormat.BC7: case TextureFormat.BC5:
                case TextureFormat.ETC2_RGBA8: case TextureFormat.ASTC_4x4: bpp = 1f; break;
                case TextureFormat.ASTC_5x5:   bpp = 0.64f; break;
                case TextureFormat.ASTC_6x6:   bpp = 0.445f; break;
                case TextureFormat.ASTC_8x8:   bpp = 0.25f; break;
                case TextureFormat.ASTC_10x10: bpp = 0.16f; break;
                case TextureFormat.ASTC_12x12: bpp = 0.111f; break;
                case TextureFormat.DXT1: case TextureFormat.BC4: case TextureFormat.ETC_RGB4:
                case TextureFormat.ETC2_RGB: bpp = 0.5f; break;
                case TextureFormat.Alpha8: case TextureFormat.R8: bpp = 1f; break;
                case TextureFormat.RGBAHalf: bpp = 8f; break;
                default: bpp = 4f; break;        // RGBA32 i pozostałe
            }
            float mb = t.width * t.height * bpp / (1024f * 1024f);
            // Worked example: 1024×1024 ASTC_6x6 gives 1048576 × 0.445 / 1048576 ≈ 0.445 MB, and
            // with mipmaps ≈ 0.593 MB. The result is an estimate used only for logs and totals.
            return t.mipmapCount > 1 ? mb * 1.333f : mb;
        }

        // ---------------- ETYKIETA WERSJI ("lowRAM") ----------------
        // Dopisuje "lowRAM" do tekstów "Ver"; zwraca true, gdy coś dopisano lub tryb wyłączony.
        public static bool StampLabels()
        {
            // With the mode off there is nothing to stamp, so true is returned.
            if (!Active) return true;
            bool dodano = false;
            foreach (var t in UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsInactive.Include))
            {
                if (t == null || t.name != "Ver") continue;
                // The Contains check keeps repeated calls from appending the mark twice.
                if (t.text != null && !t.text.Contains("lowRAM"))
                {
                    t.text = t.text + "  ·  lowRAM";
                    dodano = true;
                }
            }
            return dodano;
        }
    }

    /// <summary>
    /// Co pół sekundy sprawdza, czy trwa jazda (HUD aktywny, menu ukryte); po 1,5 s jazdy
    /// zwalnia tekstury menu, a po powrocie do menu czeka na następną jazdę.
    /// </summary>
    public class GarvoRiaLowRamJazda : MonoBehaviour
    {
        const float Okres = 0.5f;
        const float Ustalenie = 1.5f;

        MainMenuController menu;
        RouteManager rm;
        float t, szukajT, jazdaOd = -1f;
        bool zwolnione;

        void Update()
        {
            // Unscaled time keeps the checks running when timeScale is 0.
            t += Time.unscaledDeltaTime;
            if (t < Okres) return;
            t = 0f;
            if (menu == null)
            {
                // While no MainMenuController exists, the search runs at most every 2 s instead of
                // every 0.5 s.
                if (Time.unscaledTime < szukajT) return;
                szukajT = Time.unscaledTime + 2f;
                menu = UnityEngine.Object.FindAnyObjectByType<MainMenuController>(FindObjectsInactive.Include);
                if (menu == null) return;
            }
            // jazda: HUD aktywny i menu ukryte
            bool jazda = (menu.hudCanvas != null && menu.hudCanvas.activeSelf) &&
                         (menu.menuRoot == null || !menu.menuRoot.activeInHierarchy);
            if (!jazda)
            {
                if (zwolnione)
                    Debug.Log($"[mem] koniec jazdy: tekstury menu wczytają się z dysku przy pierwszym pokazaniu · " +
                              $"tekstury {Texture.currentTextureMemory / (1024 * 1024)} MB · {GarvoRiaLowRam.Info}");
                zwolnione = false;
                jazdaOd = -1f;
                return;
            }
            // jazda: tekstury menu zwalniane po 1,5 s od jej początku
            if (zwolnione || !GarvoRiaLowRam.ZwalniaMenu) return;
            // The first ride tick only records the start time. Release needs at least 1.5 s of
            // uninterrupted riding, because leaving the ride resets jazdaOd.
            if (jazdaOd < 0f) { jazdaOd = Time.unscaledTime; return; }
            if (Time.unscaledTime - jazdaOd < Ustalenie) return;
            // The flag is set before the coroutine starts, so release happens once per ride; it
            // clears only when the ride ends.
            zwolnione = true;
            if (rm == null) rm = UnityEngine.Object.FindAnyObjectByType<RouteManager>();
            // Without a RouteManager the id is empty, so no route card is protected beyond what is
            // visible.
            StartCoroutine(GarvoRiaLowRam.CoZwolnijNaJazde(rm != null ? rm.SelectedId : ""));
        }
    }
}
