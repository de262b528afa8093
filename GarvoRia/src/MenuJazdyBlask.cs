/*
 * Lets the player hover over and click parts of the bike model shown on the ROWER page, and draws
 * a glow over the chosen and hovered parts. Zaloz builds the component under the rider image, with
 * four flat-colour mask materials and two disabled overlay images. Each LateUpdate, Klatka redraws
 * the clone into a mask texture through a command buffer, recomputes the forearm capsule, and now
 * and then requests an asynchronous GPU readback of a small mip of that mask. The readback fills a
 * CPU buffer, and until calibration succeeds each readback checks whether rows must be flipped.
 * After that, the raycast filter and pointer handlers turn a screen point into a part key ("prz",
 * "opor", "man", "poz") and report it through Najechanie and Klik.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Strona ROWER menu 2.0. Najechanie na model rozjaśnia tę część (napęd,
    /// koło, kolarz, ręka), nad którą jest wskaźnik; kliknięcie w miejsce
    /// rozjaśnienia ją wybiera. Część pod wskaźnikiem odczytuje się z maski:
    /// klon jest rysowany jeszcze raz do osobnego obrazu maski, po jednym
    /// kanale koloru na część (R napęd, G kolarz, B koła). Ręka to ta część
    /// kolarza, która leży w kapsule od przedramienia do dłoni na płaszczyźnie
    /// obrazu. Bez shaderów komponent nie powstaje.
    /// </summary>
    [DefaultExecutionOrder(31500)]
    public class MenuJazdyBlask : MonoBehaviour, ICanvasRaycastFilter, IPointerEnterHandler, IPointerExitHandler,
        IPointerClickHandler
    {
        /// <summary>Zgłasza część pod wskaźnikiem na modelu; "" poza modelem.</summary>
        public Action<string> Najechanie;

        /// <summary>Wybór części kliknięciem w miejsce poświaty na modelu (klucz).</summary>
        public Action<string> Klik;

        /// <summary>
        /// Stretched to fill the rider image, so a local point in this rect maps straight to image
        /// UV in CzescPod and DebugEkran.
        /// </summary>
        private RectTransform rt;
        /// <summary>
        /// Both overlays use the mask as their texture and ignore raycasts, so only the transparent
        /// Image on the parent receives pointer events.
        /// </summary>
        private RawImage nWybrana, nNajechana;
        private Material mWybrana, mNajechana;
        /// <summary>
        /// Mask colours: red for drivetrain, green for rider, blue for wheels, black for the rest
        /// of the bike, which still hides parts behind it through depth.
        /// </summary>
        private Material mNaped, mKolarz, mKola, mReszta;
        private RenderTexture maska;
        private CommandBuffer cmd;
        /// <summary>
        /// wybrana and pokazNajechana are set from outside through Ustaw, and najechana comes from
        /// pointer hits. The empty string means no part.
        /// </summary>
        private string wybrana = "", najechana = "";
        private string pokazNajechana = "";
        /// <summary>
        /// Glow strength of the hovered overlay, eased between 0 and 0.95 in Klatka.
        /// </summary>
        private float mocNajechana;
        /// <summary>
        /// aspekt is image width over height and scales capsule x distances. The two times are in
        /// unscaled seconds, and start is reset in OnEnable.
        /// </summary>
        private float aspekt = 1.25f, nastepnaMaska, nastepnyOdczyt, start;
        /// <summary>
        /// czekaOdczyt allows only one readback request at a time; zgloszony makes the diagnostic
        /// log run once per component.
        /// </summary>
        private bool nadModelem, czekaOdczyt, zgloszony;
        /// <summary>
        /// Persistent row-major copy of the read mip, bufW by bufH pixels, sampled by Probka.
        /// </summary>
        private NativeArray<Color32> bufor;
        private int bufW, bufH;
        /// <summary>
        /// x,y is the capsule start near the elbow and z,w its end past the hand, both in viewport
        /// units. kapsulaR is in viewport-height units, and 0 turns hand detection off.
        /// </summary>
        private Vector4 kapsula;
        private float kapsulaR;
        /// <summary>
        /// Remembers the clone so a new clone triggers a fresh renderer scan.
        /// </summary>
        private Transform klonZnany;
        private int ileNaped, ileKola, ileKolarz;
        private bool skalibrowany, odwrocY;
        /// <summary>
        /// Counts Kalibruj attempts. The warning fires only at the twentieth, and later readbacks
        /// keep retrying.
        /// </summary>
        private int probyKalibracji;

        /// <summary>
        /// Cached IDs for properties set on the mask and overlay materials; the names must match
        /// the shaders.
        /// </summary>
        private static readonly int IdKanal = Shader.PropertyToID("_Kanal");
        private static readonly int IdKapsula = Shader.PropertyToID("_Kapsula");
        private static readonly int IdKapsulaR = Shader.PropertyToID("_KapsulaR");
        private static readonly int IdAspekt = Shader.PropertyToID("_Aspekt");
        private static readonly int IdReka = Shader.PropertyToID("_Reka");
        private static readonly int IdMoc = Shader.PropertyToID("_Moc");
        private static readonly int IdRozmycie = Shader.PropertyToID("_Rozmycie");
        private static readonly int IdColor = Shader.PropertyToID("_Color");

        /// <summary>Zakłada komponent podświetlenia na obrazie kolarza; null, gdy wyłączony albo brak shadera.</summary>
        public static MenuJazdyBlask Zaloz(RawImage kolarz)
        {
            if (kolarz == null) return null;
            try
            {
                string[] arg = Environment.GetCommandLineArgs();
                // Needs an exact match on the flag. A flag without a following value, or with any
                // other value, leaves the feature on.
                int i = Array.IndexOf(arg, "-garvoria-menu2blask");
                // Either "-garvoria-menu2blask off" or "-garvoria-menu2blask 0" turns the feature
                // off.
                if (i >= 0 && i + 1 < arg.Length && (arg[i + 1] == "off" || arg[i + 1] == "0")) return null;

                // If either shader is missing or unsupported, no object is created and the caller
                // gets null.
                Shader shM = Resources.Load<Shader>("Menu/GarvoRiaMaskaCzesci");
                Shader shP = Resources.Load<Shader>("Menu/GarvoRiaBlaskCzesci");
                if (shM == null || shP == null || !shM.isSupported || !shP.isSupported)
                {
                    Debug.LogWarning("[menu2] podświetlenie części: brak shadera, strona ROWER bez poświaty na modelu");
                    return null;
                }
                // Stretched over the rider image so its rect covers exactly the image area the
                // mask is compared against.
                GameObject go = new GameObject("BlaskCzesci", typeof(RectTransform));
                RectTransform rt = (RectTransform)go.transform;
                rt.SetParent(kolarz.transform, false);
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                // Łapie najechanie na model, nie rysuje nic.
                go.AddComponent<Image>().color = new Color(0, 0, 0, 0);

                // Fields are filled after AddComponent; LateUpdate does not run before the next
                // frame, so they are set before first use.
                MenuJazdyBlask b = go.AddComponent<MenuJazdyBlask>();
                b.rt = rt;
                b.mNaped = Kolor(shM, new Color(1, 0, 0, 1));
                b.mKolarz = Kolor(shM, new Color(0, 1, 0, 1));
                b.mKola = Kolor(shM, new Color(0, 0, 1, 1));
                b.mReszta = Kolor(shM, new Color(0, 0, 0, 1));
                // The overlays are children of the transparent Image, so they draw on top of it.
                b.nWybrana = Nakladka(rt, "Wybrana", shP, out b.mWybrana);
                b.nNajechana = Nakladka(rt, "Najechana", shP, out b.mNajechana);
                return b;
            }
            catch (Exception e)
            {
                Debug.LogError("[menu2] podświetlenie części: " + e + " (strona ROWER bez poświaty na modelu)");
                return null;
            }
        }

        /// <summary>
        /// Builds a flat-colour mask material hidden from the scene and from saving; OnDestroy
        /// destroys it.
        /// </summary>
        private static Material Kolor(Shader sh, Color c)
        {
            Material m = new Material(sh);
            m.hideFlags = HideFlags.HideAndDontSave;
            m.SetColor(IdColor, c);
            return m;
        }

        /// <summary>
        /// Adds a stretched, non-raycast RawImage that starts disabled; Pokaz enables it. The
        /// material is handed back so Pokaz can set it each frame and OnDestroy can destroy it.
        /// </summary>
        private static RawImage Nakladka(RectTransform rodzic, string nazwa, Shader sh, out Material mat)
        {
            GameObject go = new GameObject(nazwa, typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(rodzic, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            RawImage img = go.AddComponent<RawImage>();
            img.raycastTarget = false;
            mat = new Material(sh);
            mat.name = "menu2_blask_" + nazwa;
            mat.hideFlags = HideFlags.HideAndDontSave;
            img.material = mat;
            img.enabled = false;
            return img;
        }

        /// <summary>Ustawia część wybraną i część podświetlaną z zewnątrz ("" = brak).</summary>
        public void Ustaw(string czescWybrana, string czescNajechana)
        {
            // A null argument is treated as no part.
            wybrana = czescWybrana ?? "";
            pokazNajechana = czescNajechana ?? "";
        }

        private void OnEnable()
        {
            // Restarts the 1.2 s fast-redraw phase, the 0.3 s readback delay and the 1.5 s log
            // delay. Zeroing nastepnaMaska forces a mask redraw on the next frame.
            start = Time.unscaledTime;
            nastepnaMaska = 0;
        }

        private void OnDisable()
        {
            // Przy wyłączeniu kończy najechanie i przywraca wskaźnik.
            if (nadModelem)
            {
                nadModelem = false;
                Zmiana("");
                MenuNowe.Lapka(false);
            }
        }

        /// <summary>
        /// Frees the mask texture, command buffer, native buffer and all six materials this
        /// component created.
        /// </summary>
        private void OnDestroy()
        {
            if (maska != null) { maska.Release(); Destroy(maska); }
            if (cmd != null) cmd.Release();
            if (bufor.IsCreated) bufor.Dispose();
            Material[] mats = { mWybrana, mNajechana, mNaped, mKolarz, mKola, mReszta };
            foreach (Material m in mats)
                if (m != null) Destroy(m);
        }

        /// <summary>
        /// The high execution order places this after LateUpdate scripts with a lower order, so the
        /// mask is drawn from the clone's latest pose.
        /// </summary>
        private void LateUpdate()
        {
            Camera kam; Transform klon; RenderTexture obraz;
            // Without the garage scene the overlays are hidden, but the mask and buffer are kept.
            if (!GarageController.MenuJazdyScena(out kam, out klon, out obraz))
            {
                nWybrana.enabled = nNajechana.enabled = false;
                return;
            }
            // Any exception in a frame turns the component off, leaving the overlays hidden until
            // it is enabled again.
            try
            {
                Klatka(kam, klon, obraz);
            }
            catch (Exception e)
            {
                Debug.LogError("[menu2] podświetlenie części wyłączone po błędzie: " + e);
                nWybrana.enabled = nNajechana.enabled = false;
                enabled = false;
            }
        }

        /// <summary>
        /// The steps run in order: resize the mask, rescan on a new clone, redraw the mask and
        /// capsule, request a readback, update the overlays, then log once. The mask must exist
        /// before Rysuj and Pokaz use it.
        /// </summary>
        private void Klatka(Camera kam, Transform klon, RenderTexture obraz)
        {
            float t = Time.unscaledTime;

            // Obraz maski tej samej wielkości co obraz strony ROWER; zmiana wielkości tworzy go na nowo.
            if (maska == null || maska.width != obraz.width || maska.height != obraz.height)
            {
                if (maska != null) { maska.Release(); Destroy(maska); }
                // The 16-bit depth lets parts hide one another in the mask. Mips are generated by
                // hand in Rysuj, and trilinear filtering blends between them for the blur.
                maska = new RenderTexture(obraz.width, obraz.height, 16, RenderTextureFormat.ARGB32);
                maska.name = "menu2_maska_czesci";
                maska.filterMode = FilterMode.Trilinear;
                maska.wrapMode = TextureWrapMode.Clamp;
                maska.useMipMap = true;
                maska.autoGenerateMips = false;
                maska.Create();
                nWybrana.texture = maska;
                nNajechana.texture = maska;
                // For example, a 950 by 760 image gives 1.25; zero height falls back to 1.25.
                aspekt = obraz.height > 0 ? (float)obraz.width / obraz.height : 1.25f;
                nastepnaMaska = 0;
            }

            // A new clone invalidates the renderer list, so it is rescanned and the mask redrawn
            // at once.
            if (klon != klonZnany)
            {
                klonZnany = klon;
                Zbierz(klon);
                nastepnaMaska = 0;
            }
            if (t >= nastepnaMaska)
            {
                // Przez pierwsze 1,2 s co klatkę, potem co 0,2 s.
                nastepnaMaska = t - start < 1.2f ? 0f : t + 0.2f;
                Rysuj(kam, klon);
                Reka(kam, klon);
            }

            // Asynchroniczny odczyt maski na procesor co 0,25 s, z poziomu mip o szerokości około 160 px.
            if (t >= nastepnyOdczyt && !czekaOdczyt && SystemInfo.supportsAsyncGPUReadback && t - start > 0.3f)
            {
                nastepnyOdczyt = t + 0.25f;
                czekaOdczyt = true;
                // Picks the mip closest to 160 px wide. Width 950 gives 950/160 = 5.94, log2 2.57,
                // floor 2, so mip 2 at about 237 px; widths under 160 clamp to mip 0.
                int poziom = Mathf.Clamp(Mathf.FloorToInt(Mathf.Log(Mathf.Max(1, maska.width) / 160f, 2)), 0, Mathf.Max(0, maska.mipmapCount - 1));
                // The callback clears czekaOdczyt, so no new request starts until the previous one
                // completes.
                AsyncGPUReadback.Request(maska, poziom, TextureFormat.RGBA32, PoOdczycie);
            }

            // While the pointer is over a part, the component's own hover wins; otherwise the
            // externally set hover is shown.
            string pod = nadModelem && najechana.Length > 0 ? najechana : pokazNajechana;
            // Wybrana: stała jasność z łagodnym oddechem.
            Pokaz(nWybrana, mWybrana, wybrana, 0.51f - 0.11f * Mathf.Cos(MenuNoweRuchCzas() * Mathf.PI * 2 / 2.6f));
            // Najechana rozjaśnia się i gaśnie łagodnie w około 0,18 s.
            mocNajechana = Mathf.MoveTowards(mocNajechana, pod.Length > 0 ? 0.95f : 0f, Mathf.Min(Time.unscaledDeltaTime, 0.1f) / 0.18f);
            // Keeps the last hovered part, so the fade-out still draws that part after pod becomes
            // empty.
            if (pod.Length > 0) ostatniaNajechana = pod;
            Pokaz(nNajechana, mNajechana, mocNajechana > 0.01f ? ostatniaNajechana : "", mocNajechana);

            // One-time diagnostic 1.5 s after enabling, reporting mask size, renderer counts and
            // readback size.
            if (!zgloszony && t - start > 1.5f)
            {
                zgloszony = true;
                Debug.Log("[menu2] podświetlenie części: maska " + maska.width + "×" + maska.height + ", siatek " + renderery.Count +
                          " (napęd " + ileNaped + ", koła " + ileKola + ", kolarz " + ileKolarz + "), wybrana " + wybrana +
                          ", odczyt " + (bufor.IsCreated ? bufW + "×" + bufH : "brak"));
            }
        }

        private static float MenuNoweRuchCzas()
        {
            // Bez ruchu menu 2 poświata nie oddycha.
            return MenuNoweRuch.Wlaczony ? MenuNoweRuch.Czas : 0f;
        }

        /// <summary>
        /// The overlay is shown only with a part, strength above 0.005 and an existing mask. "prz"
        /// selects red, "opor" blue, and any other key green; "man" also sets _Reka to 1 and passes
        /// the capsule.
        /// </summary>
        private void Pokaz(RawImage img, Material mat, string czesc, float moc)
        {
            bool pokaz = czesc.Length > 0 && moc > 0.005f && maska != null;
            if (img.enabled != pokaz) img.enabled = pokaz;
            if (!pokaz) return;

            mat.SetVector(IdKanal, czesc == "prz" ? new Vector4(1, 0, 0, 0)
                : czesc == "opor" ? new Vector4(0, 0, 1, 0) : new Vector4(0, 1, 0, 0));
            mat.SetFloat(IdReka, czesc == "man" ? 1 : 0);
            mat.SetVector(IdKapsula, kapsula);
            mat.SetFloat(IdKapsulaR, kapsulaR);
            mat.SetFloat(IdAspekt, aspekt);
            mat.SetFloat(IdMoc, moc);
            // Rozmycie jako poziomy mip: 7 i 26 px na obrazie szerokości 950 px.
            float skala = maska.width / 950f;
            mat.SetVector(IdRozmycie, new Vector4(Mathf.Log(Mathf.Max(1, 7f * skala), 2), Mathf.Log(Mathf.Max(1, 26f * skala), 2), 0, 0));
        }

        // ----- odczyt części -----

        private readonly List<Renderer> renderery = new List<Renderer>();

        /// <summary>
        /// Includes inactive children, so renderers that are switched on later are already in the
        /// list; Rysuj skips hidden ones each frame.
        /// </summary>
        private void Zbierz(Transform klon)
        {
            renderery.Clear();
            if (klon == null) return;
            foreach (Renderer r in klon.GetComponentsInChildren<Renderer>(true))
                if (r is MeshRenderer || r is SkinnedMeshRenderer) renderery.Add(r);
        }

        /// <summary>
        /// Case-insensitive substring match on the renderer's object name.
        /// </summary>
        private static bool Naped(string n)
        {
            return n.IndexOf("Crank", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Chain", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Derailleur", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool Kolo(string n)
        {
            return n.IndexOf("Wheel", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Części roweru leżą pod obiektem "BikeVisual"; reszta klona to kolarz.
        private static bool PodRowerem(Transform t, Transform klon)
        {
            // Walks up from the renderer and stops at the clone root; only an exact "BikeVisual"
            // name counts.
            for (Transform p = t; p != null && p != klon; p = p.parent)
                if (p.name == "BikeVisual") return true;
            return false;
        }

        private void Rysuj(Camera kam, Transform klon)
        {
            // The command buffer is created once and cleared and refilled on every redraw.
            if (cmd == null) { cmd = new CommandBuffer(); cmd.name = "menu2 maska części"; }
            cmd.Clear();
            cmd.SetRenderTarget(maska);
            cmd.ClearRenderTarget(true, true, new Color(0, 0, 0, 0));
            cmd.SetViewProjectionMatrices(kam.worldToCameraMatrix, kam.projectionMatrix);
            ileNaped = ileKola = ileKolarz = 0;

            // Walks backwards so removing destroyed renderers does not skip entries.
            for (int i = renderery.Count - 1; i >= 0; i--)
            {
                Renderer r = renderery[i];
                if (r == null) { renderery.RemoveAt(i); continue; }
                // Ukryte renderery nie wchodzą do maski.
                if (!r.enabled || !r.gameObject.activeInHierarchy) continue;

                Mesh mesh = null;
                if (r is SkinnedMeshRenderer sk) mesh = sk.sharedMesh;
                else { MeshFilter mf = r.GetComponent<MeshFilter>(); if (mf != null) mesh = mf.sharedMesh; }
                if (mesh == null) continue;

                Material m;
                // Anything outside BikeVisual is the rider, whatever its name. Drivetrain names
                // are checked before "Wheel", and other bike parts draw black.
                if (!PodRowerem(r.transform, klon)) { m = mKolarz; ileKolarz++; }
                else if (Naped(r.name)) { m = mNaped; ileNaped++; }
                else if (Kolo(r.name)) { m = mKola; ileKola++; }
                else m = mReszta;

                // One draw per submesh with shader pass 0, so every submesh of the mesh lands in
                // the mask.
                for (int s = 0; s < mesh.subMeshCount; s++) cmd.DrawRenderer(r, m, s, 0);
            }

            // Mipy do rozmycia i odczytu generuje GPU.
            cmd.GenerateMips(maska);

            // Przywraca aktywny obraz po wykonaniu bufora.
            RenderTexture poprzednia = RenderTexture.active;
            // Runs the buffer immediately, so the mask is ready for the overlays and the next
            // readback this frame.
            Graphics.ExecuteCommandBuffer(cmd);
            RenderTexture.active = poprzednia;
        }

        private void Reka(Camera kam, Transform klon)
        {
            // Zeroing the radius first means any early return below turns hand detection off for
            // this frame.
            kapsulaR = 0;
            Transform avatar = klon != null ? klon.Find("Avatar/SK_Male_Cyclist_A-Pose") : null;
            Animator anim = avatar != null ? avatar.GetComponent<Animator>() : null;
            // Falls back to the first Animator in the clone when the named avatar path is missing.
            if (anim == null && klon != null) anim = klon.GetComponentInChildren<Animator>();
            if (anim == null || !anim.isHuman) return;

            // Kapsuła od przedramienia do dłoni, przedłużona za dłoń.
            Transform r = anim.GetBoneTransform(HumanBodyBones.RightLowerArm);
            Transform e = anim.GetBoneTransform(HumanBodyBones.RightHand);
            if (r == null || e == null) return;

            Vector3 loko = r.position, dlon = e.position;
            Vector3 o = (dlon - loko).normalized;
            // The axis starts 0.02 units behind the elbow and ends 0.13 units past the hand, along
            // the forearm direction.
            Vector3 k = dlon + o * 0.13f;

            Vector3 hA = kam.WorldToViewportPoint(loko - o * 0.02f);
            Vector3 hB = kam.WorldToViewportPoint(k);
            // A point behind the camera leaves kapsulaR at 0.
            if (hA.z <= 0 || hB.z <= 0) return;
            kapsula = new Vector4(hA.x, hA.y, hB.x, hB.y);
            // Visible viewport height at depth z is 2·z·tan(fov/2), so this converts world length
            // into a fraction of viewport height. At z = 2 and fov 30°, the height is 1.07, so the
            // 0.075 radius becomes about 0.070.
            float nalozeniem = 1f / (2f * Mathf.Max(0.01f, hB.z) * Mathf.Tan(kam.fieldOfView * 0.5f * Mathf.Deg2Rad));
            kapsulaR = 0.075f * nalozeniem;
        }

        private void PoOdczycie(AsyncGPUReadbackRequest z)
        {
            czekaOdczyt = false;
            // The Unity null check catches a callback that arrives after the component was
            // destroyed.
            if (this == null || z.hasError) return;
            NativeArray<Color32> d = z.GetData<Color32>(0);
            // Reallocates only when the pixel count changes; the request's data is copied into the
            // persistent buffer.
            if (!bufor.IsCreated || bufor.Length != d.Length)
            {
                if (bufor.IsCreated) bufor.Dispose();
                bufor = new NativeArray<Color32>(d.Length, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            }
            bufor.CopyFrom(d);
            bufW = z.width;
            bufH = z.height;
            if (!skalibrowany) Kalibruj();
        }

        private Color32 Probka(float u, float v, bool odwroc)
        {
            // Nearest-pixel lookup: u = 0.5 with bufW 237 gives x = 118, and u = 1 clamps to the
            // last column.
            int x = Mathf.Clamp((int)(u * bufW), 0, bufW - 1);
            int y = Mathf.Clamp((int)((odwroc ? 1f - v : v) * bufH), 0, bufH - 1);
            return bufor[y * bufW + x];
        }

        private static bool Kanal(Color32 c, int k)
        {
            switch (k)
            {
                // Green also requires low red and blue, while red and blue test only their own
                // channel, matching the red, blue, green priority in CzescUv.
                case 1: return c.g > 110 && c.r < 110 && c.b < 110;
                case 0: return c.r > 110;
                default: return c.b > 110;
            }
        }

        /// <summary>
        /// Sprawdza na znanych punktach części, czy odczyt maski trzeba odwrócić w pionie.
        /// </summary>
        private void Kalibruj()
        {
            // Needs a readback first; Probka cannot run on an empty buffer.
            if (!bufor.IsCreated || bufW < 2) return;
            // Known points and their expected channels: "korba" red, "klatka" green, "piasta_tyl"
            // blue. Points within 0.02 of an edge are skipped.
            string[] klucz = { "korba", "klatka", "piasta_tyl" };
            int[] kanal = { 0, 1, 2 };
            int zgodZ = 0, zgodU = 0, sprawdzone = 0;
            for (int i = 0; i < klucz.Length; i++)
            {
                Vector2 v;
                if (!GarageController.MenuJazdyPunkt(klucz[i], out v)) continue;
                if (v.x < 0.02f || v.x > 0.98f || v.y < 0.02f || v.y > 0.98f) continue;
                sprawdzone++;
                if (Kanal(Probka(v.x, v.y, false), kanal[i])) zgodZ++;
                if (Kanal(Probka(v.x, v.y, true), kanal[i])) zgodU++;
            }
            probyKalibracji++;
            // Needs at least two points, disagreeing orientations and a winner with at least two
            // matches. Three checked with 0 straight and 3 flipped sets odwrocY; 2 against 2 stays
            // undecided and is retried on the next readback.
            if (sprawdzone >= 2 && zgodZ != zgodU && Mathf.Max(zgodZ, zgodU) >= 2)
            {
                skalibrowany = true;
                odwrocY = zgodU > zgodZ;
                Debug.Log("[menu2] podświetlenie części: odczyt maski " + (odwrocY ? "od góry" : "od dołu")
                    + " (zgodnych miejsc " + Mathf.Max(zgodZ, zgodU) + " z " + sprawdzone + ", prób " + probyKalibracji
                    + "), najechanie na model działa");
            }
            else if (probyKalibracji == 20)
            {
                Debug.LogWarning("[menu2] podświetlenie części: nie udało się ustalić układu odczytu maski (prosto "
                    + zgodZ + ", odwrotnie " + zgodU + ", miejsc " + sprawdzone
                    + "), najechanie na model wyłączone, wiersze i podpisy działają");
            }
        }

        /// <summary>Do diagnostyki: czy kalibracja weszła w życie.</summary>
        public bool DebugGotowy { get { return skalibrowany; } }

        /// <summary>Do diagnostyki: część w danym miejscu płótna strony ROWER.</summary>
        public string DebugCzesc(Vector2 uv) { return CzescUv(uv.x, uv.y); }

        /// <summary>
        /// Do diagnostyki: składowe trafienia w rękę w danym miejscu płótna strony.
        /// </summary>
        public string DebugReka(Vector2 uv)
        {
            // Same point-to-segment test as CzescUv, returned as text for diagnostics.
            Vector2 p = new Vector2((uv.x - kapsula.x) * aspekt, uv.y - kapsula.y);
            Vector2 ab = new Vector2((kapsula.z - kapsula.x) * aspekt, kapsula.w - kapsula.y);
            float t = Mathf.Clamp01(Vector2.Dot(p, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
            Color32 c = bufor.IsCreated && bufW > 1 ? Probka(uv.x, uv.y, odwrocY) : new Color32();
            return "punkt " + uv.x.ToString("0.000") + " " + uv.y.ToString("0.000") +
                ", oś " + kapsula.x.ToString("0.000") + " " + kapsula.y.ToString("0.000") +
                " do " + kapsula.z.ToString("0.000") + " " + kapsula.w.ToString("0.000") +
                ", promień " + kapsulaR.ToString("0.0000") +
                ", odległość " + (p - ab * t).magnitude.ToString("0.0000") +
                ", aspekt " + aspekt.ToString("0.000") + ", maska " + c.r + " " + c.g + " " + c.b;
        }

        /// <summary>Do diagnostyki: punkt ekranu dla miejsca (u, v) na płótnie strony.</summary>
        public Vector2 DebugEkran(Vector2 uv)
        {
            Vector3[] naroza = new Vector3[4];
            rt.GetWorldCorners(naroza);
            // GetWorldCorners returns bottom-left, top-left, top-right, bottom-right, so u runs
            // along the bottom edge and v up the left edge.
            Vector3 punkt = naroza[0] + (naroza[3] - naroza[0]) * uv.x + (naroza[1] - naroza[0]) * uv.y;
            return RectTransformUtility.WorldToScreenPoint(KameraPlotna(), punkt);
        }

        // Część pod punktem ekranu; "" przed kalibracją albo poza płótnem.
        private string CzescPod(Vector2 ekran, Camera kamera)
        {
            // Before calibration every point reports no part, so the model blocks no raycasts.
            if (!skalibrowany || rt == null) return "";
            Vector2 lokalny;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, ekran, kamera, out lokalny)) return "";
            Rect r = rt.rect;
            // Turns the local point into 0..1 from the rect's bottom-left; Max(1, ...) guards
            // against a zero-size rect.
            float u = (lokalny.x - r.xMin) / Mathf.Max(1, r.width);
            float v = (lokalny.y - r.yMin) / Mathf.Max(1, r.height);
            return CzescUv(u, v);
        }

        private string CzescUv(float u, float v)
        {
            if (!skalibrowany || !bufor.IsCreated || bufW < 2) return "";
            if (u < 0 || u > 1 || v < 0 || v > 1) return "";
            Color32 c = Probka(u, v, odwrocY);
            // Priority is red, then blue, then green; a pixel with several channels above 110
            // takes the first match.
            if (c.r > 110) return "prz";
            if (c.b > 110) return "opor";
            if (c.g > 110)
            {
                // Kolarz w kapsule ręki to ręka, poza nią reszta kolarza.
                if (kapsulaR > 0)
                {
                    // Scaling x by aspekt puts both axes in viewport-height units, the same as
                    // kapsulaR. With aspekt 1.25, a point 0.04 to the right of the axis is 0.05
                    // away.
                    Vector2 p = new Vector2((u - kapsula.x) * aspekt, v - kapsula.y);
                    Vector2 ab = new Vector2((kapsula.z - kapsula.x) * aspekt, kapsula.w - kapsula.y);
                    float t = Mathf.Clamp01(Vector2.Dot(p, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
                    if ((p - ab * t).magnitude <= kapsulaR) return "man";
                }
                return "poz";
            }
            return "";
        }

        // ----- rzutowanie na model -----

        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
        {
            // The UI raycast calls this on pointer checks. Returning false on empty mask pixels
            // lets events pass through to whatever lies behind, and while hovering it also reports
            // part changes.
            string c = CzescPod(sp, eventCamera);
            if (nadModelem && c != najechana) Zmiana(c);
            return c.Length > 0;
        }

        private void Zmiana(string c)
        {
            // Fires even when the part is unchanged, as on pointer enter.
            najechana = c;
            Najechanie?.Invoke(c);
        }

        private Camera KameraPlotna()
        {
            Canvas g = GetComponentInParent<Canvas>();
            g = g != null ? g.rootCanvas : null;
            // Overlay canvases use a null camera for RectTransformUtility.
            if (g == null || g.renderMode == RenderMode.ScreenSpaceOverlay) return null;
            return g.worldCamera;
        }

        public void OnPointerEnter(PointerEventData e)
        {
            nadModelem = true;
            // Paired with Lapka(false) on exit and in OnDisable.
            MenuNowe.Lapka(true);
            Zmiana(CzescPod(e.position, KameraPlotna()));
        }

        private string ostatniaNajechana = "";

        public void OnPointerExit(PointerEventData e)
        {
            nadModelem = false;
            MenuNowe.Lapka(false);
            Zmiana("");
        }

        public void OnPointerClick(PointerEventData e)
        {
            // Reads the part at the click position rather than trusting the last hover.
            string c = CzescPod(e.position, KameraPlotna());
            if (c.Length > 0) Klik?.Invoke(c);
        }
    }
}
