/*
 * Holds TextMeshPro font assets and a logo sprite as one shared ScriptableObject, loaded lazily
 * from Resources and cached in a static field. If the asset is missing, a runtime instance gets a
 * few fonts loaded by path and a warning is logged. Each read-only property returns the first
 * non-null font from its own fallback chain.
 */
using TMPro;
using UnityEngine;

namespace GarvoRia.Grafika
{
    [CreateAssetMenu(menuName = "GarvoRia/Grafika zasoby")]
    public class GrafikaZasoby : ScriptableObject
    {
        public TMP_FontAsset unbounded;
        public TMP_FontAsset unboundedSemi;
        public TMP_FontAsset montBlack;
        public TMP_FontAsset montBlackIt;
        public TMP_FontAsset montSemi;
        public TMP_FontAsset montMedium;
        public TMP_FontAsset sairaC;
        public TMP_FontAsset sairaSCBlack;
        public TMP_FontAsset sairaSCBlackIt;
        public TMP_FontAsset sairaSCBold;
        public TMP_FontAsset sairaXC;
        public TMP_FontAsset monoBold;
        public TMP_FontAsset monoXBold;
        public Sprite logo;

        /// <summary>
        /// Static cache shared by Wczytaj and Ustaw; once set, Wczytaj returns it without touching
        /// Resources again.
        /// </summary>
        static GrafikaZasoby wczytane;

        public static GrafikaZasoby Wczytaj()
        {
            if (wczytane != null) return wczytane;
            wczytane = Resources.Load<GrafikaZasoby>("Grafika/GrafikaZasoby");
            if (wczytane == null)
            {
                // brak zasobu — kroje awaryjne
                wczytane = CreateInstance<GrafikaZasoby>();
                // Only these five fields are filled; the rest stay null, so the properties fall
                // through their chains, e.g. MontSemi skips three nulls and returns unboundedSemi,
                // while SairaC finds nothing and returns the TMP default font.
                wczytane.unbounded = Resources.Load<TMP_FontAsset>("HudSkin/Unbounded-Bold SDF");
                wczytane.unboundedSemi = Resources.Load<TMP_FontAsset>("HudSkin/Unbounded-SemiBold SDF");
                wczytane.monoXBold = Resources.Load<TMP_FontAsset>("HudSkin/JetBrainsMono-ExtraBold SDF");
                wczytane.monoBold = Resources.Load<TMP_FontAsset>("HudSkin/JetBrainsMono-Bold SDF");
                wczytane.logo = Resources.Load<Sprite>("HudSkin/logo_garvoria");
                Debug.LogWarning("[grafika] brak Resources/Grafika/GrafikaZasoby — kroje zastępcze");
            }
            return wczytane;
        }

        /// <summary>
        /// Replaces the cache, so the next Wczytaj returns z; passing null makes the next Wczytaj
        /// load from Resources again.
        /// </summary>
        public static void Ustaw(GrafikaZasoby z) { wczytane = z; }

        /// <summary>
        /// Returns the first non-null argument in order; if every argument is null,
        /// TMP_Settings.defaultFontAsset is returned.
        /// </summary>
        TMP_FontAsset Albo(params TMP_FontAsset[] f)
        {
            foreach (var c in f) if (c != null) return c;
            return TMP_Settings.defaultFontAsset;
        }

        public TMP_FontAsset Unbounded => Albo(unbounded, unboundedSemi, montBlack);
        public TMP_FontAsset MontBlack => Albo(montBlack, unbounded);
        public TMP_FontAsset MontSemi  => Albo(montSemi, montMedium, montBlack, unboundedSemi);
        public TMP_FontAsset SairaC    => Albo(sairaC, sairaXC, sairaSCBold, montBlack);
        public TMP_FontAsset SairaKursywa => Albo(sairaSCBlackIt, montBlackIt, montBlack);
        public TMP_FontAsset SairaSC   => Albo(sairaSCBold, sairaSCBlack, sairaC, montSemi);
        public TMP_FontAsset SairaSCCzarny => Albo(sairaSCBlack, sairaSCBold, montBlack);
        public TMP_FontAsset Mono      => Albo(monoBold, monoXBold, montSemi);
        public TMP_FontAsset MonoGruby => Albo(monoXBold, monoBold, montBlack);
    }
}
