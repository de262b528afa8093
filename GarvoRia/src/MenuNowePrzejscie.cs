/*
 * Fades a screen in and scales it to its resting size. Wejscie is the only entry point: it
 * attaches the component or reuses it on the frame. Zacznij records the frame's current scale and
 * position as the base. LateUpdate then advances an unscaled clock that Ustaw turns into alpha,
 * scale and a position offset. Koniec puts the base values back when the scale phase ends or the
 * object is disabled.
 */
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Przejście między ekranami: wchodzący ekran pojawia się z przezroczystości i skaluje do
    /// rozmiaru bazowego – od mniejszego przy wejściu w głąb, od większego przy cofaniu.
    /// </summary>
    public class MenuNowePrzejscie : MonoBehaviour
    {
        /// <summary>
        /// Alpha reaches 1 at 0.42 s, while the transition only ends when t reaches CzasSkali (0.62
        /// s).
        /// </summary>
        private const float CzasKrycia = 0.42f;
        private const float CzasSkali = 0.62f;
        /// <summary>
        /// A negative t means idle. od is the starting scale factor that Ustaw blends toward 1.
        /// </summary>
        private float t = -1f, od = 0.86f;
        private RectTransform rt;
        private CanvasGroup grupa;
        private Vector3 bazaSkala;
        private Vector2 bazaPoz;

        /// <summary>
        /// -2 means the command line has not been read yet, and -1 means no freeze.
        /// </summary>
        private static float stop = -2f;

        /// <summary>Parametr „-garvoria-menu2przejscie s" zatrzymuje przejście w chwili s (do podglądu).</summary>
        private static float Stop
        {
            get
            {
                if (stop < -1.5f)
                {
                    stop = -1f;
                    try
                    {
                        string[] args = System.Environment.GetCommandLineArgs();
                        // The loop stops one short of the end so that args[i + 1] exists. The last
                        // matching flag wins, and its value is clamped to 0..0.62 s.
                        for (int i = 0; i < args.Length - 1; i++)
                        {
                            float v;
                            if (args[i] == "-garvoria-menu2przejscie" && float.TryParse(args[i + 1],
                                System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out v))
                                stop = Mathf.Clamp(v, 0f, CzasSkali);
                        }
                    }
                    catch (System.Exception) { }
                }
                return stop;
            }
        }

        public static void Wejscie(RectTransform rama, bool wGlab)
        {
            if (rama == null || !rama.gameObject.activeInHierarchy) return;
            // Without a freeze time, transitions are skipped whenever MenuNoweRuch.Wlaczony is
            // false.
            if (Stop < 0f && !MenuNoweRuch.Wlaczony) return;
            var p = rama.GetComponent<MenuNowePrzejscie>();
            if (p == null) p = rama.gameObject.AddComponent<MenuNowePrzejscie>();
            // Going deeper grows the frame from 0.86. Going back shrinks it from 1.16.
            p.Zacznij(wGlab ? 0.86f : 1.16f);
        }

        private void Zacznij(float skalaOd)
        {
            // Restoring first matters: otherwise a restart would record the mid-animation scale
            // and position as the new base.
            if (t >= 0f) Koniec();
            rt = (RectTransform)transform;
            grupa = GetComponent<CanvasGroup>();
            if (grupa == null) grupa = gameObject.AddComponent<CanvasGroup>();
            bazaSkala = rt.localScale;
            bazaPoz = rt.anchoredPosition;
            od = skalaOd; t = 0f;
            Ustaw();
        }

        private void LateUpdate()
        {
            if (t < 0f) return;
            // The step is capped at 0.05 s, so a long frame hitch cannot skip most of the
            // animation.
            t += Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            // In freeze mode t stays at Stop and the frame is redrawn every time, but Koniec is
            // never reached.
            if (Stop >= 0f) { t = Mathf.Min(t, Stop); Ustaw(); return; }
            if (t >= CzasSkali) { Koniec(); return; }
            Ustaw();
        }

        private void Ustaw()
        {
            float a = Mathf.Clamp01(t / CzasKrycia);
            a = a * a * (3f - 2f * a);
            // The scale eases out cubically. For example, at t = 0.31 s, p = 0.5, so s = 1 + (0.86
            // − 1)·0.125 ≈ 0.98.
            float p = 1f - Mathf.Clamp01(t / CzasSkali);
            float s = Mathf.Lerp(1f, od, p * p * p);
            rt.localScale = new Vector3(bazaSkala.x * s, bazaSkala.y * s, bazaSkala.z);
            // obrazek skaluje się względem swojego pivota, więc go przesuwamy: środek
            // pozostaje nieruchomy
            Vector2 c = Vector2.Scale(rt.rect.center, new Vector2(bazaSkala.x, bazaSkala.y));
            // At s = 1 the offset is zero, so the last frame sits exactly at bazaPoz.
            rt.anchoredPosition = bazaPoz + c * (1f - s);
            grupa.alpha = a;
        }

        private void Koniec()
        {
            t = -1f;
            // rt is still null if Zacznij never ran.
            if (rt == null) return;
            rt.localScale = bazaSkala;
            rt.anchoredPosition = bazaPoz;
            if (grupa != null) grupa.alpha = 1f;
        }

        /// <summary>
        /// Disabling mid-transition restores the base values, so the object is not left shrunken or
        /// transparent.
        /// </summary>
        private void OnDisable()
        {
            if (t >= 0f) Koniec();
        }
    }
}
