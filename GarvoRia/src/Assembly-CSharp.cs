/*
 * Animates a menu background through a shader on a full-screen UI image. MenuNoweRuch is a static
 * clock that advances a time value and eases a parallax vector toward the mouse or toward a slow
 * sway. Each MenuNoweTlo advances that clock at most once per frame in LateUpdate, then writes
 * sizes, dot offsets, phases, a scene rectangle and up to 20 drifting blobs into its own material.
 * Both the motion and the background can be switched off by a command-line argument or a text file
 * in the platform data folder, and each caches that choice in a tri-state int. MenuNoweZnakNapisu
 * re-lays out a button's glyph when its text, language or width changes.
 */
using System;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Android;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.Rendering.Universal;
using UnityEngine.Rendering;
using UnityEngine.UI;
using GarvoRia.Core;

namespace GarvoRia
{
    /// <summary>
    /// Static motion state shared by every background; Czas starts at 7.3 and Par stays within
    /// [-1,1] on each axis, because it only eases toward targets that are in that range.
    /// </summary>
    public static class MenuNoweRuch
    {
        public static float Czas { get; private set; } = 7.3f;

        /// <summary>
        /// Target that Par eases toward; it is set from the mouse position or from the sine sway in
        /// Krok.
        /// </summary>
        private static Vector2 cel;

        public static Vector2 Par { get; private set; }

        /// <summary>
        /// Starts far off screen so the first mouse reading always counts as movement.
        /// </summary>
        static Vector3 ostMysz = new Vector3(-9999f, -9999f, 0f);

        /// <summary>
        /// Very negative so the sway target is used from the start until the mouse moves.
        /// </summary>
        static float myszCzas = -1E+09f;

        /// <summary>
        /// Frame in which Krok last ran, so several backgrounds calling Klatka in one frame advance
        /// time only once.
        /// </summary>
        static int klatka = -1;

        static bool zgloszony;

        /// <summary>
        /// -1 means not read yet, 0 off, 1 on; Zamroz and a failed Krok force 0, and Wlaczony then
        /// never rereads the settings.
        /// </summary>
        static int stan = -1;

        public static bool Wlaczony
        {
            get
            {
                if (stan < 0)
                {
                    stan = (Czytaj() ? 1 : 0);
                }
                return stan == 1;
            }
        }

        /// <summary>
        /// An explicit argument pair wins, where "off" or "0" disables and any other value enables.
        /// The loop stops one short of the end, so a trailing flag with no value is ignored. Next
        /// comes the shotui flag, then the file, and otherwise the motion stays enabled, even after
        /// an exception.
        /// </summary>
        static bool Czytaj()
        {
            try
            {
                string[] args = Environment.GetCommandLineArgs();
                for (int i = 0; i < args.Length - 1; i++)
                {
                    if (args[i] == "-garvoria-menu2ruch")
                    {
                        if (args[i + 1] != "off")
                        {
                            return args[i + 1] != "0";
                        }
                        return false;
                    }
                }
                // The -garvoria-shotui flag anywhere in the arguments disables motion, but only
                // when no -garvoria-menu2ruch pair was found.
                if (Array.IndexOf(args, "-garvoria-shotui") >= 0)
                {
                    return false;
                }
                string plik = Path.Combine(BramevelPlatforma.Dane, "menu2ruch.txt");
                if (File.Exists(plik))
                {
                    // Content is trimmed, so "0" followed by a newline disables motion, while an
                    // empty file enables it.
                    return File.ReadAllText(plik).Trim() != "0";
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning((object)("[menu2] ruch sceny: " + e.Message));
            }
            return true;
        }

        /// <summary>
        /// Reads the Input System mouse; returns false with a zero vector when no mouse device
        /// exists.
        /// </summary>
        static bool Mysz(out Vector3 m)
        {
            UnityEngine.InputSystem.Mouse ptr = UnityEngine.InputSystem.Mouse.current;
            if (ptr == null)
            {
                m = default(Vector3);
                return false;
            }
            Vector2 p = ptr.position.ReadValue();
            m = new Vector3(p.x, p.y, 0f);
            return true;
        }

        /// <summary>
        /// Pins time and parallax to fixed values and turns stepping off, so every later frame
        /// renders the same still image.
        /// </summary>
        public static void Zamroz(float czas, Vector2 par)
        {
            stan = 0;
            Czas = czas;
            Par = par;
            cel = par;
        }

        /// <summary>
        /// Can be called from any number of places per frame. An exception in Krok turns motion off
        /// for good instead of failing every frame.
        /// </summary>
        public static void Klatka()
        {
            if (klatka == Time.frameCount)
            {
                return;
            }
            klatka = Time.frameCount;
            if (Wlaczony)
            {
                try
                {
                    Krok();
                }
                catch (Exception e)
                {
                    stan = 0;
                    Debug.LogError((object)("[menu2] ruch sceny wyłączony po błędzie: " + (object)e));
                }
            }
        }

        static void Krok()
        {
            // Delta is capped at 0.1 s so a long stall advances the animation by at most a tenth
            // of a second.
            float d = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            Czas += d;
            // Logs once, after three seconds of animation past the 7.3 starting value.
            if (!zgloszony && Czas > 10.3f)
            {
                zgloszony = true;

                Debug.Log((object)("[menu2] ruch sceny działa: czas " + Czas.ToString("0.0") + " s, par " + Par.x.ToString("0.00") + " " + Par.y.ToString("0.00") + (BramevelPlatforma.Mobilna ? ", telefon albo tablet (samo kołysanie)" : ", komputer (myszka i kołysanie)")));
            }
            float t = Time.unscaledTime;
            // Desktop only, and it reacts only to movement above 0.5 px (squared distance 0.25).
            if (!BramevelPlatforma.Mobilna && Mysz(out var m) && (m - ostMysz).sqrMagnitude > 0.25f)
            {
                ostMysz = m;
                myszCzas = t;
                float sw = Mathf.Max(1f, (float)Screen.width);
                float sh = Mathf.Max(1f, (float)Screen.height);
                // Maps the pixel position to [-1,1], with y flipped because screen y grows upward.
                // On a 1920x1080 screen, (1440, 270) gives (0.5, 0.5); width and height are
                // floored at 1 to avoid dividing by zero.
                cel = new Vector2(Mathf.Clamp((m.x / sw - 0.5f) * 2f, -1f, 1f), Mathf.Clamp((0.5f - m.y / sh) * 2f, -1f, 1f));
            }
            // After 2.6 s without mouse movement, and always on mobile or with no mouse, the
            // target becomes a slow sway of amplitude 0.55 by 0.35.
            if (t - myszCzas > 2.6f)
            {
                cel = new Vector2(Mathf.Sin(Czas * 0.5f) * 0.55f, Mathf.Sin(Czas * 0.37f + 1f) * 0.35f);
            }
            // Frame-rate-independent easing that keeps 93% of the remaining gap per 1/60 s. At 60
            // fps lerp is 0.07; at the 0.1 s cap it is 1-0.93^6 ≈ 0.353.
            float lerp = 1f - Mathf.Pow(0.93f, d * 60f);
            Par = Vector2.Lerp(Par, cel, lerp);
        }
    }
    public class MenuNoweTlo : MonoBehaviour
    {
        /// <summary>
        /// Default scene as x, y, z, w in 1920x1080 reference units; x and z scale with width, y
        /// and w with height, and z above 0.5 turns the scene on.
        /// </summary>
        public static readonly Vector4 ScenaDomyslna = new Vector4(960f, 700f, 600f, 180f);

        const int Plam = 20;

        /// <summary>
        /// Same tri-state as the motion flag: -1 unread, 0 off, 1 on.
        /// </summary>
        static int stan = -1;

        static readonly int IdRozmiar = Shader.PropertyToID("_Rozmiar");

        static readonly int IdKropki = Shader.PropertyToID("_Kropki");

        static readonly int IdFazy = Shader.PropertyToID("_Fazy");

        static readonly int IdScena = Shader.PropertyToID("_Scena");

        static readonly int IdScena2 = Shader.PropertyToID("_Scena2");

        static readonly int IdPlamy = Shader.PropertyToID("_Plamy");

        static readonly int IdPlamyK = Shader.PropertyToID("_PlamyK");

        /// <summary>
        /// Static buffers reused every frame by every instance, so no arrays are allocated per
        /// frame.
        /// </summary>
        static readonly Vector4[] plamy = new Vector4[20];

        static readonly Vector4[] plamyK = new Vector4[20];

        /// <summary>
        /// Per-blob random values, filled once by Losy; each array uses a different index offset
        /// into Los.
        /// </summary>
        static readonly float[] los0 = new float[20];

        static readonly float[] los50 = new float[20];

        static readonly float[] los9 = new float[20];

        static readonly float[] los3 = new float[20];

        static Shader shader;

        /// <summary>
        /// Set on the first lookup, so a missing or unsupported shader is not searched for again.
        /// </summary>
        static bool szukany;

        static bool losyGotowe;

        Vector4 scena = ScenaDomyslna;

        RectTransform rt;

        RawImage obraz;

        Material mat;

        Canvas plotno;

        /// <summary>
        /// Fallback objects that Buduj deactivates once the animated image exists.
        /// </summary>
        GameObject[] zapas;

        bool pierscienie;

        /// <summary>
        /// Set in Buduj: any format other than Komputer draws 10 blobs instead of 20, and Scena
        /// drops rings.
        /// </summary>
        bool telefon;

        /// <summary>
        /// True when the scene vector is already in output units and must not be scaled.
        /// </summary>
        bool scenaWprost;

        public static bool Wlaczone
        {
            get
            {
                if (stan < 0)
                {
                    stan = (Czytaj() ? 1 : 0);
                }
                return stan == 1;
            }
        }

        /// <summary>
        /// Same lookup order as the motion setting, without the shotui check; it defaults to
        /// enabled.
        /// </summary>
        static bool Czytaj()
        {
            try
            {
                string[] args = Environment.GetCommandLineArgs();
                for (int i = 0; i < args.Length - 1; i++)
                {
                    if (args[i] == "-garvoria-menu2tlo")
                    {
                        if (args[i + 1] != "off")
                        {
                            return args[i + 1] != "0";
                        }
                        return false;
                    }
                }
                string plik = Path.Combine(BramevelPlatforma.Dane, "menu2tlo.txt");
                if (File.Exists(plik))
                {
                    return File.ReadAllText(plik).Trim() != "0";
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning((object)("[menu2] ruchome tło: " + e.Message));
            }
            return true;
        }

        /// <summary>
        /// Looks the shader up by name, then in Resources. A shader the device does not support is
        /// treated as missing, and the result is kept for the rest of the run.
        /// </summary>
        static Shader Cieniowanie
        {
            get
            {
                if (!szukany)
                {
                    szukany = true;
                    shader = Shader.Find("GarvoRia/MenuTlo");
                    if ((UnityEngine.Object)shader == (UnityEngine.Object)null)
                    {
                        shader = Resources.Load<Shader>("Menu/GarvoRiaMenuTlo");
                    }
                    if ((UnityEngine.Object)shader != (UnityEngine.Object)null && !shader.isSupported)
                    {
                        Debug.LogWarning((object)"[menu2] ruchome tło: shader nieobsługiwany na tym urządzeniu, zostaje nieruchome");
                        shader = null;
                    }
                    else if ((UnityEngine.Object)shader == (UnityEngine.Object)null)
                    {
                        Debug.LogWarning((object)"[menu2] ruchome tło: brak shadera GarvoRia/MenuTlo, zostaje nieruchome");
                    }
                }
                return shader;
            }
        }

        /// <summary>
        /// Returns null and leaves the static background when there is no target, the feature is
        /// off or there is no shader. It reuses an existing component, but Buduj builds only once,
        /// so a repeat call only replaces scena and zapas.
        /// </summary>
        public static MenuNoweTlo Zaloz(GameObject tlo, Vector4 scena, params GameObject[] zapasowe)
        {
            if ((UnityEngine.Object)tlo == (UnityEngine.Object)null || !Wlaczone || (UnityEngine.Object)Cieniowanie == (UnityEngine.Object)null)
            {
                return null;
            }
            try
            {
                MenuNoweTlo t = tlo.GetComponent<MenuNoweTlo>();
                if ((UnityEngine.Object)t == (UnityEngine.Object)null)
                {
                    t = tlo.AddComponent<MenuNoweTlo>();
                }
                t.scena = scena;
                t.zapas = zapasowe;
                t.Buduj();
                return t;
            }
            catch (Exception e)
            {
                Debug.LogError((object)("[menu2] ruchome tło: " + (object)e + " (zostaje nieruchome)"));
                return null;
            }
        }

        /// <summary>
        /// Scene in reference units, scaled in Ustaw; rings are dropped on phone and tablet
        /// formats, though telefon stays false until Buduj has run.
        /// </summary>
        public void Scena(Vector4 s, bool zPierscieniami = false)
        {
            scena = s;
            scenaWprost = false;
            pierscienie = (zPierscieniami && !telefon);
        }

        /// <summary>
        /// Scene passed to the shader unscaled, with rings honored on every format.
        /// </summary>
        public void ScenaWprost(Vector4 s, bool zPierscieniami)
        {
            scena = s;
            scenaWprost = true;
            pierscienie = zPierscieniami;
        }

        public bool Pierscienie
        {
            get
            {
                return pierscienie;
            }
        }

        /// <summary>
        /// Creates a stretched child drawn last, on top of its siblings, with raycasts off so
        /// clicks pass through. Its material is owned by this component and destroyed in OnDestroy.
        /// </summary>
        void Buduj()
        {
            if ((UnityEngine.Object)obraz != (UnityEngine.Object)null)
            {
                return;
            }

            rt = (RectTransform)((Component)this).transform;
            GameObject g = new GameObject("TloRuchome", new Type[1] { typeof(RectTransform) });
            RectTransform r = (RectTransform)g.transform;
            r.SetParent(((Component)this).transform, false);
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = Vector2.zero;
            r.offsetMax = Vector2.zero;
            r.SetAsLastSibling();
            obraz = g.AddComponent<RawImage>();
            obraz.texture = (Texture)(object)Texture2D.whiteTexture;
            ((Graphic)obraz).raycastTarget = false;
            mat = new Material(Cieniowanie)
            {
                name = "menu2_tlo",
                hideFlags = HideFlags.HideAndDontSave
            };
            ((Graphic)obraz).material = mat;
            telefon = MenuNowe.Format != FormatMenu.Komputer;
            if (zapas != null)
            {
                foreach (GameObject z in zapas)
                {
                    if ((UnityEngine.Object)z != (UnityEngine.Object)null)
                    {
                        z.SetActive(false);
                    }
                }
            }
            // The random values and uniforms are set before the first render, so the first frame
            // is not blank.
            Losy();
            Ustaw();
            Debug.Log((object)("[menu2] ruchome tło założone (" + ((UnityEngine.Object)this).name + ", " + (telefon ? "telefon albo tablet, plam 10" : "komputer, plam 20") + ")"));
        }

        static void Losy()
        {
            if (!losyGotowe)
            {
                losyGotowe = true;
                for (int i = 0; i < 20; i++)
                {
                    los0[i] = Los(i);
                    los50[i] = Los(i + 50);
                    los9[i] = Los(i + 9);
                    los3[i] = Los(i + 3);
                }
            }
        }

        /// <summary>
        /// Fractional part of a scaled sine: a value in [0,1) that is the same for a given index on
        /// every run, so the blob layout repeats.
        /// </summary>
        static float Los(int i)
        {
            double v = Math.Sin((double)i * 127.1 + 311.7) * 43758.5453;
            return (float)(v - Math.Floor(v));
        }

        /// <summary>
        /// Positive modulo: Mod(-3, 26) is 23, whereas the % operator gives -3.
        /// </summary>
        static float Mod(float a, float n)
        {
            return (a % n + n) % n;
        }

        void OnDestroy()
        {
            if ((UnityEngine.Object)mat != (UnityEngine.Object)null)
            {
                UnityEngine.Object.Destroy(mat);
            }
        }

        /// <summary>
        /// Does nothing until Buduj has run; the motion clock advances before Ustaw reads it.
        /// </summary>
        void LateUpdate()
        {
            if ((UnityEngine.Object)mat == (UnityEngine.Object)null || (UnityEngine.Object)rt == (UnityEngine.Object)null)
            {
                return;
            }
            MenuNoweRuch.Klatka();
            Ustaw();
        }

        void Ustaw()
        {
            Vector2 size = rt.rect.size;
            // Skipped while the rect is under 2 units on either side, so no division runs on a
            // collapsed layout.
            if (!(size.x < 2f) && !(size.y < 2f))
            {
                if ((UnityEngine.Object)plotno == (UnityEngine.Object)null)
                {
                    plotno = ((Component)this).GetComponentInParent<Canvas>();
                }
                // Canvas scale factor, floored at 0.01, or 1 when there is no parent canvas.
                float px = ((UnityEngine.Object)plotno != (UnityEngine.Object)null) ? Mathf.Max(0.01f, plotno.rootCanvas.scaleFactor) : 1f;
                FormatMenu formatMenu = MenuNowe.Format;
                // Units per reference unit. On desktop it fits 1920x1080: a 3840x1600 rect gives
                // min(2, 1.481) = 1.481, so ox = 2592 and oy = 1080.
                float u = (formatMenu == FormatMenu.Komputer) ? Mathf.Min(size.x / 1920f, size.y / 1080f) : MenuNowe.SkalaFormatu(formatMenu, size);
                u = Mathf.Max(0.05f, u);
                float ox = size.x / u;
                float oy = size.y / u;
                float t = MenuNoweRuch.Czas;
                Vector2 p = MenuNoweRuch.Par;
                // The z component converts screen pixels into reference units.
                mat.SetVector(IdRozmiar, new Vector4(ox, oy, 1f / (u * px), 0f));
                // Scroll offsets wrap at 26, 62 and 124, so they stay bounded however large t
                // grows.
                mat.SetVector(IdKropki, new Vector4(Mod((0f - t) * 5f - p.x * 8f, 26f), Mod((0f - p.y) * 4f, 26f), Mod((0f - t) * 14f - p.x * 22f, 62f), Mod(t * 2f - p.y * 11f, 124f)));
                mat.SetVector(IdFazy, new Vector4(Mod(t * 0.35f, (float)Math.PI * 2f), Mod((0f - t) * 0.5f, (float)Math.PI * 2f), p.x, p.y));
                Vector4 sc = Vector4.zero;
                // With z at 0.5 or less the shader gets an all-zero scene.
                if (scena.z > 0.5f)
                {
                    if (scenaWprost)
                    {
                        sc = scena;
                    }
                    else if (ox >= oy)
                    {
                        // Landscape scales the reference values: the default scene at ox=2592,
                        // oy=1080 becomes (1296, 700, 810, 180).
                        sc = new Vector4(scena.x / 1920f * ox, scena.y / 1080f * oy, scena.z / 1920f * ox, scena.w / 1080f * oy);
                    }
                    else
                    {
                        // Portrait ignores scene x, z and w and uses fixed fractions of the output
                        // size; only scene y carries over, times 0.6.
                        sc = new Vector4(ox * 0.5f, oy * (scena.y / 1080f) * 0.6f, ox * 0.44f, oy * 0.078f);
                    }
                }
                mat.SetVector(IdScena, sc);
                // The ring flag is set only when a scene is active; y is a phase wrapped to 2π.
                mat.SetVector(IdScena2, new Vector4(((pierscienie && sc.z > 0.5f) ? 1f : 0f), Mod(t * 0.16f, (float)Math.PI * 2f), 0f, 0f));
                // Blobs past n are zeroed rather than dropped, so the arrays keep their fixed
                // length of 20.
                int n = telefon ? 10 : 20;
                for (int i = 0; i < 20; i++)
                {
                    if (i >= n)
                    {
                        plamy[i] = Vector4.zero;
                        plamyK[i] = Vector4.zero;
                        continue;
                    }
                    // Each blob drifts left at 26 to 60 units/s and wraps over a band ox+500 wide
                    // that starts 250 units off the left edge, plus a parallax shift. With los0 =
                    // 0.5, ox = 1920 and t = 0 it sits at 960.
                    float dx = Mod(los0[i] * (ox + 500f) - t * (26f + los50[i] * 34f), ox + 500f) - 250f - p.x * 48f;
                    float dy = los9[i] * oy - p.y * 24f;
                    // Every fourth blob (0, 4, 8, …) gets the other colour and alpha 0.11; radii
                    // range from 26 to 80.
                    bool inne = i % 4 == 0;
                    plamy[i] = new Vector4(dx, dy, 26f + los3[i] * 54f, inne ? 0.11f : 0.15f);
                    plamyK[i] = (inne ? new Vector4(0.7922f, 0.9647f, 0.0118f, 1f) : new Vector4(0.3765f, 0.5725f, 1f, 1f));
                }
                mat.SetVectorArray(IdPlamy, plamy);
                mat.SetVectorArray(IdPlamyK, plamyK);
            }
        }
    }
    public class MenuNoweWarstwa : MonoBehaviour
    {
    }
    /// <summary>
    /// Watches a button's label and icon and re-lays out the glyph through MenuNowe.UlozZnak. The
    /// cache is updated only on success, so a failed layout is retried the next frame.
    /// </summary>
    public class MenuNoweZnakNapisu : MonoBehaviour
    {
        public MenuNowe.GuzikUi guzik;

        string ost;

        bool ostEn;

        float ostSzer;

        void OnEnable()
        {
            // Clearing the cache forces a layout the first time the component is enabled again.
            ost = null;
        }

        void LateUpdate()
        {
            if (guzik != null && (UnityEngine.Object)guzik.t != (UnityEngine.Object)null && (UnityEngine.Object)guzik.ik != (UnityEngine.Object)null)
            {
                string s = guzik.t.text;
                // The string test compares references, so a new string with equal text still
                // triggers a layout; width changes under 1 unit are ignored.
                if ((object)s != (object)ost || Jezyk.En != ostEn || !(Mathf.Abs(guzik.t.textBounds.size.x - ostSzer) < 1f))
                {
                    if (MenuNowe.UlozZnak(guzik))
                    {
                        ost = s;
                        ostEn = Jezyk.En;
                        ostSzer = guzik.t.textBounds.size.x;
                    }
                }
            }
        }
    }
}
