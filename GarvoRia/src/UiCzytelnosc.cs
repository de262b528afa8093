using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Prawdziwa wielkość jednostek canvasu na ekranie i powiększanie napisów na urządzeniach mobilnych.
    /// Liczone w runtime z rozdzielczości okna i gęstości (Screen.dpi; zastępcza, jeżeli ekran jej nie poda).
    /// Wyłącznie runtime: zasoby i ustawienia projektu nietknięte.
    /// </summary>
    public static class UiCzytelnosc
    {
        /// <summary>Rozdzielczość odniesienia canvasu.</summary>
        public const float RefW = 1920f;
        public const float RefH = 1080f;
        /// <summary>Tablet = przekątna fizyczna od 7 cali (albo iPad).</summary>
        public const float TabletInches = 7f;
        /// <summary>Wymuszone ppi — udawanie na PC (UdajUrzadzenie); wartości do 1 wyłączone.</summary>
        public static float DebugPpi = -1;
        /// <summary>Pole bezpieczne udawane na PC (UdajUrzadzenie, px), width<=1 = wyłączone.</summary>
        public static Rect DebugSafeArea;
        /// <summary>
        /// Udawana rola do podglądu na PC (-garvoria-udaj, UdajUrzadzenie): 0 bez zmian, 1 urządzenie mobilne
        /// (telefon albo tablet rozstrzyga przekątna).
        /// </summary>
        public static int DebugMobile = 0;

        /// <summary>Typowa liczba jednostek canvasu pod napis.</summary>
        public const float TypicalUnits = 14f;
        /// <summary>Docelowa wielkość (mm) typowego napisu na telefonie.</summary>
        public const float PhoneTargetMm = 1.5f;
        /// <summary>Docelowa wielkość (mm) typowego napisu na tablecie.</summary>
        public const float TabletTargetMm = 2f;
        /// <summary>Górne ograniczenie współczynnika Factor.</summary>
        public const float MaxFactor = 1.8f;
        /// <summary>
        /// Napisy od tej wielkości (jednostki canvasu) nie są powiększane, a powiększone nie przekraczają jej.
        /// </summary>
        public const float BoostAboveUnits = 26f;
        public static bool Mobile => BramevelPlatforma.Mobilna || DebugMobile == 1;

        static readonly HashSet<TMP_Text> boosted = new HashSet<TMP_Text>();

        public static float Ppi
        {
            get
            {
                // Precedence: forced debug value, then a plausible Screen.dpi (50..1200), then an
                // estimate.
                if (DebugPpi > 1f) return DebugPpi;
                float d = Screen.dpi;
                if (d > 50f && d < 1200f) return d;
                float short0 = Mathf.Min(Screen.width, Screen.height);
                // The mobile estimate treats the short side as about 2.75 in, with a floor of 160
                // ppi; for example 1080 px gives about 393 ppi.
                return Mobile ? Mathf.Max(160f, short0 / 2.75f) : 96f;
            }
        }

        /// <summary>Przekątna fizyczna ekranu w calach (Pitagoras na pikselach / Ppi).</summary>
        public static float DiagonalInches
        {
            get
            {
                float dx = Screen.width, dy = Screen.height;
                return Mathf.Sqrt(dx * dx + dy * dy) / Mathf.Max(1f, Ppi);
            }
        }

        public static bool IsIpad =>
            !string.IsNullOrEmpty(SystemInfo.deviceModel) && SystemInfo.deviceModel.StartsWith("iPad");

        public static bool Tablet => Mobile && (IsIpad || DiagonalInches >= TabletInches);
        public static bool Phone => Mobile && !Tablet;

        /// <summary>
        /// Pikseli ekranu na jednostkę canvasu: średnia geometryczna
        /// sqrt(szerokość / RefW * wysokość / RefH) razy współczynnik fz.
        /// </summary>
        public static float PixelsPerUnit(float fz = 1f)
        {
            float sw = Mathf.Max(1f, Screen.width), sh = Mathf.Max(1f, Screen.height);
            // Geometric mean of both axis scales; at 1920x1080 with fz 1 this gives exactly 1.
            return Mathf.Sqrt(sw / RefW * (sh / RefH)) * Mathf.Max(0.01f, fz);
        }

        /// <summary>Milimetry fizyczne na jednostkę canvasu — PixelsPerUnit * 25,4 / Ppi.</summary>
        public static float MmPerUnit(float fz = 1f)
        {
            return PixelsPerUnit(fz) * 25.4f / Mathf.Max(1f, Ppi);
        }

        public static Rect SafeArea => DebugSafeArea.width > 1f ? DebugSafeArea : Screen.safeArea;

        /// <summary>
        /// Ile razy powiększyć typowy napis, żeby osiągnął docelową wielkość w mm (1..MaxFactor). Poza mobile = 1.
        /// </summary>
        public static float Factor
        {
            get
            {
                if (!Mobile) return 1f;
                float mmDeklarowany = TypicalUnits * MmPerUnit();
                // Example phone: 14 units * 0.1 mm = 1.4 mm, so the factor is 1.5/1.4, about 1.07;
                // values under 1 are clamped, since text is never shrunk.
                return Mathf.Clamp((Tablet ? TabletTargetMm : PhoneTargetMm) / Mathf.Max(0.01f, mmDeklarowany), 1f, MaxFactor);
            }
        }

        /// <summary>
        /// Powiększenie napisów: Factor ograniczony do 1,6. Poza mobile = 1.
        /// </summary>
        public static float Boost => Mobile ? Mathf.Clamp(Factor, 1f, 1.6f) : 1f;

        /// <summary>
        /// Wyłącza napis z powiększania przez BoostTexts.
        /// </summary>
        public static void SkipBoost(TMP_Text t)
        { if (t != null) boosted.Add(t); }

        /// <summary>
        /// Czy transform leży pod Content w MenuRoot (menu główne).
        /// </summary>
        static bool InMainMenu(Transform t)
        {
            for (Transform p = t.parent; p != null; p = p.parent)
                if (p.name == "Content" && p.parent != null && p.parent.name == "MenuRoot") return true;
            return false;
        }

        public static int BoostTexts(Transform root)
        {
            float b = Boost;
            // At a boost of 1.01 or less nothing is touched and no text is marked as handled.
            if (root == null || b <= 1.01f) return 0;
            int n = 0;
            foreach (TMP_Text t in root.GetComponentsInChildren<TMP_Text>(true))
            {
                if (t == null) continue;
                // Phone main-menu texts are skipped before they are marked, so they would still be
                // boosted if the role later became tablet.
                if (Phone && InMainMenu(t.transform)) continue;

                // Add comes before the remaining skips, so texts rejected below are also marked
                // and never checked again.
                if (!boosted.Add(t)) continue;                          // kazdy napis tylko raz
                if (t.GetComponentInParent<MenuGlowne2>(true) != null) continue;
                if (t.GetComponentInParent<MenuNoweWarstwa>(true) != null) continue;
                // Pomija TextMeshPro w swiecie i napisy w polach InputField.
                if (t is TextMeshPro) continue;
                if (t.GetComponentInParent<TMP_InputField>(true) != null) continue;
                // With autosizing on, the current maximum is the size to scale; otherwise the
                // fixed size is scaled.
                float orig = t.enableAutoSizing ? t.fontSizeMax : t.fontSize;
                float min = t.enableAutoSizing ? t.fontSizeMin : t.fontSize;
                if (orig <= 0f) continue;
                // Duze napisy zostaja; powiekszone nie przekraczaja BoostAboveUnits.
                if (orig >= BoostAboveUnits) continue;
                t.enableAutoSizing = true;
                t.fontSizeMin = Mathf.Min(min, orig);
                // Example: 14 units with boost 1.3 gives a max of 18.2; 22 * 1.6 would be 35.2 and
                // is capped at 26.
                t.fontSizeMax = Mathf.Min(orig * b, BoostAboveUnits);
                n++;
            }
            return n;
        }
    }
}
