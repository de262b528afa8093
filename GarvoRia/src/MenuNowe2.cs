/*
 * Tilts a UI block in pseudo-3D and shifts it with a two-value motion parameter, working on the
 * vertices of every graphic under it. Each LateUpdate, Krok reads MenuNoweRuch.Par and has Licz
 * turn it into rotation angles, a perspective distance and an offset for the block's role. TMP
 * texts are bent in their OnPreRenderText hook from saved flat vertex copies. Every other graphic
 * gets a MenuNowePochylSiatka mesh effect that runs the same Przeksztalc and maps pointer hits
 * back through Odwroc. Blocks whose role has no rotation, or that run outside computer or tablet
 * format, only move their anchoredPosition. Skan must have found a graphic before it is bent, and
 * Zaloz or Blok is how a block gets the component.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System;
using System.IO;
using System.Collections.Generic;

namespace GarvoRia
{
    public class MenuNowePochyl : MonoBehaviour
    {
        /// <summary>
        /// Rola selects the angle set in Licz and the axis fraction in UlamekOsi. Lewa and Prawa
        /// have the same values as L and P, so they reach the same cases.
        /// </summary>
        public enum Rola { L, P, L2, P2, Plyta, Zn, Srodek, Telefon, Zegarek, Lewa = L, Prawa = P }

        // ---- przełącznik głębi menu2: "-garvoria-menu2glebia off" w linii poleceń
        //      albo "0" w pliku menu2glebia.txt. --
        static int stan = -1;
        /// <summary>
        /// Both caches use -1 for "not read yet", 1 for on and 0 for off. Each is read on first
        /// access and never reset.
        /// </summary>
        static int trafStan = -1;

        /// <summary>
        /// When this is off, Zaloz returns null, so no block gets the component.
        /// </summary>
        public static bool Wlaczona
        {
            get { if (stan < 0) stan = Czytaj() ? 1 : 0; return stan == 1; }
        }

        // Flaga z linii poleceń ma pierwszeństwo przed plikiem.
        static bool Czytaj() => CzytajFlage("-garvoria-menu2glebia", "menu2glebia.txt");
        // Brak flagi i pliku albo błąd odczytu – włączona.
        static bool CzytajFlage(string flaga, string plik)
        {
            try
            {
                var a = Environment.GetCommandLineArgs();
                // The loop stops one short of the end so that a[i + 1] always exists; a flag given
                // as the last argument is ignored and the file is checked instead. Only the exact
                // values "off" and "0" disable, so "-garvoria-menu2glebia no" leaves it on.
                for (int i = 0; i < a.Length - 1; i++)
                    if (a[i] == flaga)
                        return a[i + 1] != "off" && a[i + 1] != "0";
                string p = Path.Combine(BramevelPlatforma.Dane, plik);
                // The contents are trimmed, so "0" followed by a newline disables. Any other
                // content, including an empty file, enables.
                if (File.Exists(p)) return File.ReadAllText(p).Trim() != "0";
            }
            catch (Exception e) { Debug.LogWarning("[menu2] " + flaga + ": " + e.Message); }
            return true;
        }
        /// <summary>
        /// Follows the same rules as Wlaczona but uses its own flag and file. Skan passes the
        /// result to PilnujPola, so when it is off no hit area is widened.
        /// </summary>
        internal static bool TrafieniaWgObrazu
        {
            get
            {
                if (trafStan < 0)
                    trafStan = CzytajFlage("-garvoria-menu2trafienia", "menu2trafienia.txt") ? 1 : 0;
                return trafStan == 1;
            }
        }

        // Punkt ekranowy elementu z uwzględnieniem pochylenia najbliższego pochylonego przodka.
        public static Vector2 PunktEkranu(RectTransform el, Camera cam = null,
                                          float ux = 0.5f, float uy = 0.5f)
        {
            if (el == null) return Vector2.zero;
            Rect r = el.rect;
            // ux and uy pick a point inside the rect as fractions; the defaults give its centre.
            // The point is taken into world space before the tilt is applied.
            Vector3 w = el.TransformPoint(new Vector3(
                Mathf.Lerp(r.xMin, r.xMax, ux), Mathf.Lerp(r.yMin, r.yMax, uy), 0));
            // The walk starts at the element itself. Only the first component that is actually
            // tilting is applied, so tilts on further ancestors are not combined.
            for (Transform n = el; n != null; n = n.parent)
            {
                var p = n.GetComponent<MenuNowePochyl>();
                if (p == null || !p.Pochyla) continue;
                var t = (RectTransform)p.transform;
                // Przeksztalc works in the block's local coordinates, so the point goes from world
                // to block, is bent, and goes back to world.
                w = t.TransformPoint(p.Przeksztalc(t.InverseTransformPoint(w)));
                break;
            }
            return RectTransformUtility.WorldToScreenPoint(cam, w);
        }

        // Dodaje człon do bloku (albo bierze istniejący) i ustawia rolę.
        public static MenuNowePochyl Zaloz(RectTransform blok, Rola rola)
        {
            // Callers get null when the depth switch is off and must handle it.
            if (blok == null || !Wlaczona) return null;
            var p = blok.GetComponent<MenuNowePochyl>();
            // An existing component is reused, so a second call only changes the role.
            if (p == null) p = blok.gameObject.AddComponent<MenuNowePochyl>();
            p.rola = rola;
            return p;
        }

        // Jak wyżej, ale oś obrotu liczona z podanego prostokąta (od lewej i od góry).
        public static MenuNowePochyl Zaloz(RectTransform blok, Rola rola, float x, float y, float w, float h)
        {
            var p = Zaloz(blok, rola);
            if (p == null) return null;
            p.wlasnySrodek = true;
            // The pivot x sits at the left, right or middle of the given rect according to the
            // role. For example, role P with x = 100 and w = 200 gives 300, and y = 40 with h = 60
            // gives 70. Os measures both from the block's left and top edges.
            p.srodekObrotu = new Vector2(x + w * UlamekOsi(rola), y + h * 0.5f);
            return p;
        }

        // Tworzy pusty blok i przenosi do niego dzieci ramy o indeksach [od, doo).
        // Najpierw lista, potem SetParent – przenoszenie w trakcie przeglądania psułoby indeksy.
        public static RectTransform Blok(RectTransform ramaBloku, string nazwa, float x, float y, float w, float h,
                                         int od, int doo, Rola rola)
        {
            RectTransform b = MenuNowe.Pusty(ramaBloku, nazwa, x, y, w, h);
            var lista = new List<Transform>();
            // The range is clamped to childCount, and the new block is skipped if it falls inside
            // the range.
            for (int i = od; i < doo && i < ramaBloku.childCount; i++)
            {
                Transform s = ramaBloku.GetChild(i);
                if (s != b) lista.Add(s);
            }
            // Passing true for worldPositionStays keeps each moved child where it was on screen.
            foreach (Transform s in lista) s.SetParent(b, true);
            // The block takes the slot of the first moved child. Since childCount has already
            // shrunk, an od past the end is clamped to the last index.
            b.SetSiblingIndex(Mathf.Min(od, ramaBloku.childCount - 1));
            // If the switch is off, Zaloz returns null but the block and its moved children stay
            // in place.
            Zaloz(b, rola);
            return b;
        }

        // Zn i Srodek tylko się przesuwają, bez obrotu.
        public Rola rola = Rola.Srodek;
        /// <summary>
        /// Share of the offset applied outside computer and tablet format. With the default 0.5,
        /// the block moves half as far.
        /// </summary>
        public float ulamekTelefonu = 0.5f;
        bool ZPochyleniem => rola != Rola.Zn && rola != Rola.Srodek;
        static float UlamekOsi(Rola r)
        {
            switch (r)
            {
                case Rola.L: case Rola.L2: return 0f;
                case Rola.P: case Rola.P2: return 1f;
                default:   return 0.5f;
            }
        }

        /// <summary>
        /// Tilting needs computer or tablet format, a role with rotation and an active, enabled
        /// component. When any of these is missing, Krok only moves the block.
        /// </summary>
        internal bool Pochyla => komputer && ZPochyleniem && isActiveAndEnabled;

        // Obrót (stopnie) i przesunięcie (piksele) przy sile 1.
        float obrY, obrX, persp;     // perspektywa – odległość od oka (px)
        Vector2 przes;

        /// <summary>
        /// Writes obrY and obrX in degrees, persp in pixels and przes from the motion pair (gx,
        /// gy). For example, role L with Par (1, 0) gives persp 1300, obrY 18, obrX 0 and przes
        /// (-12, 0). A persp of 0 for Zn and the default roles makes Przeksztalc skip perspective.
        /// </summary>
        void Licz()
        {
            Vector2 par = MenuNoweRuch.Par;
            float gx = par.x, gy = par.y;
            switch (rola)
            {
                case Rola.L:
                    persp = 1300f; obrY = +11f + gx * 7f; obrX = -gy * 4f; przes = new Vector2(-gx * 12f, -gy * 6f); break;
                case Rola.P:
                    persp = 1300f; obrY = -11f + gx * 7f; obrX = -gy * 4f; przes = new Vector2(-gx * 12f, -gy * 6f); break;
                case Rola.L2:
                    persp = 1900f; obrY = +4f + gx * 3f; obrX = -gy * 2f; przes = new Vector2(-gx * 10f, -gy * 5f); break;
                case Rola.P2:
                    persp = 1900f; obrY = -4f + gx * 3f; obrX = -gy * 2f; przes = new Vector2(-gx * 10f, -gy * 5f); break;
                case Rola.Plyta:
                    persp = 1500f; obrX = 9f - gy * 4f; obrY = gx * 5f; przes = new Vector2(-gx * 14f, -gy * 7f); break;
                case Rola.Zn:
                    persp = 0f; obrX = obrY = 0f; przes = new Vector2(-gx * 30f, -gy * 16f); break;
                default:
                    persp = 0f; obrX = obrY = 0f; przes = new Vector2(-gx * 16f, -gy * 8f); break;
            }
            // sila scales the angles and the offset but not persp. With sila 0.5, the L example
            // above gives obrY 9.
            if (sila < 0.999f) { obrY *= sila; obrX *= sila; przes *= sila; }
        }

        // Czy któreś pole tekstowe w bloku ma fokus.
        bool Pisze()
        {
            // The loop runs backwards so that removing a destroyed field does not skip the next
            // entry.
            for (int i = pola.Count-1; i >= 0; i--)
            {
                var pole = pola[i];
                if (pole == null) { pola.RemoveAt(i); continue; }
                if (pole.isFocused) return true;
            }
            return false;
        }

        void LateUpdate()
        {
            // Timing is added around Krok only when detailed measurement is on.
            if (!PomiarKlatekMenu.Szczegoly) { Krok(); return; }
            double start = PomiarKlatekMenu.Teraz;
            Krok();
            PomiarKlatekMenu.MsPochyl += PomiarKlatekMenu.Teraz - start;
        }

        void Krok()
        {
            // Runs before Licz so that MenuNoweRuch.Par holds this frame's value.
            MenuNoweRuch.Klatka();
            if (!Pochyla)
            {
                // Bez obrotu – tylko przesunięcie całego bloku.
                Licz();
                // The resting position is recorded once and the offset is added to it each frame,
                // so shifts do not pile up. MiejsceOdNowa clears the record.
                if (!bazaJest) { bazaPoz = rt.anchoredPosition; bazaJest = true; }
                float ulamek = komputer ? 1f : ulamekTelefonu;
                Vector2 cel = bazaPoz + new Vector2(przes.x, -przes.y) * ulamek;
                // Changes under 0.02 px, which is 0.0004 squared, are not written.
                if ((rt.anchoredPosition - cel).sqrMagnitude > 0.0004f) rt.anchoredPosition = cel;
                return;
            }

            int hierarchia = rt.hierarchyCount;
            // The block is rescanned for new graphics when its hierarchy count changes or every
            // 0.3 s of unscaled time. OnEnable zeroes both triggers, so the first enabled frame
            // always scans.
            if (hierarchia != ostHierarchia || Time.unscaledTime >= nastepnySkan)
            {
                ostHierarchia = hierarchia;
                nastepnySkan = Time.unscaledTime + 0.3f;
                Skan();
            }

            // Podczas pisania pochylenie wygasa.
            sila = Mathf.MoveTowards(sila, pola.Count > 0 && Pisze() ? 0f : 1f,
                                     Mathf.Min(Time.unscaledDeltaTime, 0.1f) / 0.18f);
            Licz();
            // Meshes are rebuilt only when an angle moved by at least 0.08° or the offset by at
            // least 0.2 px (0.04 squared). The 999 start values force the first pass.
            if (Mathf.Abs(obrY - ostY) < 0.08f && Mathf.Abs(obrX - ostX) < 0.08f
                && (przes - ostP).sqrMagnitude < 0.04f) return;
            ostY = obrY; ostX = obrX; ostP = przes;

            for (int i = siatki.Count - 1; i >= 0; i--)
            {
                var s = siatki[i];
                if (s == null || s.Grafika == null) { siatki.RemoveAt(i); continue; }
                // Marking the vertices dirty makes the canvas rebuild the mesh, which calls
                // ModifyMesh with the new values.
                s.Grafika.SetVerticesDirty();
            }
            for (int i = napisy.Count - 1; i >= 0; i--)
            {
                var n = napisy[i];
                if (n.t == null) { napisy.RemoveAt(i); continue; }
                if (n.bazowe == null || !n.t.isActiveAndEnabled) continue;
                // A culled text is only marked here; its odkryty handler bends it once it is
                // visible again.
                if (n.t.canvasRenderer.cull) n.zalegly = true;
                else { n.zalegly = false; Naloz(n); }
            }
        }

        // -------------------------------------------------------------------

        RectTransform rt;
        bool komputer;

        float sila = 1f;
        int   ostHierarchia = -1;
        float nastepnySkan;
        float ostY = 999f, ostX = 999f;
        Vector2 ostP = new Vector2(999f, 999f);

        readonly List<MenuNowePochylSiatka> siatki = new List<MenuNowePochylSiatka>();
        Vector2 bazaPoz;
        bool bazaJest;

        readonly List<Napis> napisy = new List<Napis>();
        readonly HashSet<Graphic> znane = new HashSet<Graphic>();
        readonly List<TMP_InputField> pola = new List<TMP_InputField>();
        static readonly List<Graphic> wszystkie = new List<Graphic>(256);

        /// <summary>
        /// Per-text record. bazowe holds flat copies of each sub-mesh's vertices, and the two
        /// handlers are kept so OnDestroy can unsubscribe them.
        /// </summary>
        sealed class Napis
        {
            public TMP_Text t;
            public Vector3[][] bazowe;
            public Action<TMP_TextInfo> uchwyt;
            public bool zalegly;                                    // info pod ukryciem – odrobimy po odkryciu
            public UnityEngine.Events.UnityAction<bool> odkryty;
        }

        void Awake()
        {
            rt = (RectTransform)transform;
            // The format is read once, so komputer stays fixed for the component's lifetime.
            komputer = MenuNowe.Format == FormatMenu.Komputer || MenuNowe.Format == FormatMenu.Tablet;
        }

        /// <summary>
        /// Resetting these values makes the next Krok scan immediately and rebuild every mesh.
        /// </summary>
        void OnEnable() { nastepnySkan = 0f; ostHierarchia = -1; ostY = ostX = 999f; }
        /// <summary>
        /// Puts the block back at its resting position so it does not stay shifted while disabled.
        /// </summary>
        void OnDisable() { if (bazaJest && rt != null) rt.anchoredPosition = bazaPoz; }
        /// <summary>
        /// Unhooks the TMP callbacks. The MenuNowePochylSiatka components added to graphics stay on
        /// their objects.
        /// </summary>
        void OnDestroy()
        {
            foreach (var n in napisy)
            {
                if (n.t == null) continue;
                if (n.uchwyt != null) n.t.OnPreRenderText -= n.uchwyt;
                if (n.odkryty != null) n.t.onCullStateChanged.RemoveListener(n.odkryty);
            }
        }

        // Następny krok bierze bieżącą pozycję bloku za bazową.
        public void MiejsceOdNowa() => bazaJest = false;

        // -------------------------------------------------------------------

        // Zbiera nowe grafiki bloku: napisy TMP przez OnPreRenderText, resztę przez MenuNowePochylSiatka.
        void Skan()
        {
            // wszystkie is one static buffer shared by all instances and is cleared after the
            // loop.
            GetComponentsInChildren(true, wszystkie);

            foreach (var g in wszystkie)
            {
                // HashSet.Add returns false for graphics already seen, so each graphic is set up
                // only once.
                if (g == null || !znane.Add(g)) continue;
                if (g is TMP_Text tmp)
                {
                    var n = new Napis { t = tmp };
                    // Both lambdas capture n, so each handler works on its own text's record.
                    n.uchwyt = (TMP_TextInfo info) => PoGeneracji(n, info);
                    tmp.OnPreRenderText += n.uchwyt;
                    // Napis ukryty nie dostaje nałożenia – odrabiamy je po odkryciu.
                    n.odkryty = (bool ukryty) =>
                    {
                        if (ukryty || !n.zalegly) return;
                        n.zalegly = false;
                        if (n.bazowe != null && n.t != null && n.t.isActiveAndEnabled) Naloz(n);
                    };
                    tmp.onCullStateChanged.AddListener(n.odkryty);
                    napisy.Add(n);
                    // Forces the text to regenerate so that PoGeneracji runs and fills bazowe.
                    tmp.havePropertiesChanged = true;
                    tmp.SetVerticesDirty();
                }
                else if (!(g is TMP_SubMeshUI))
                {
                    var m = g.GetComponent<MenuNowePochylSiatka>();
                    if (m == null) m = g.gameObject.AddComponent<MenuNowePochylSiatka>();
                    m.pan = this;
                    siatki.Add(m);
                    g.SetVerticesDirty();
                }
            }
            wszystkie.Clear();

            // The focused-field list is rebuilt on every scan and includes inactive children.
            GetComponentsInChildren(true, pola);
            bool obraz = TrafieniaWgObrazu;
            for (int i = siatki.Count - 1; i >= 0; i--)
            {
                var s = siatki[i];
                if (s == null) { siatki.RemoveAt(i); continue; }
                // Re-applied to every mesh on each scan, so the widened hit area follows changes
                // to Pochyla and to the hit switch.
                s.PilnujPola(obraz);
            }
        }

        // Po regeneracji napisu – zapamiętaj płaskie wierzchołki i, gdy blok pochyla, nałóż obrót.
        void PoGeneracji(Napis n, TMP_TextInfo info)
        {
            // Runs on each TMP regeneration before rendering. It copies the fresh flat vertices
            // into bazowe, reusing arrays whose sizes match. When the block tilts, it then
            // overwrites meshInfo in place, so the bent mesh is the one that gets drawn.
            if (info == null || info.meshInfo == null) return;
            int m = info.meshInfo.Length;
            if (n.bazowe == null || n.bazowe.Length != m) n.bazowe = new Vector3[m][];
            for (int k = 0; k < m; k++)
            {
                var arr = info.meshInfo[k].vertices;
                if (arr == null) { n.bazowe[k] = null; continue; }
                if (n.bazowe[k] == null || n.bazowe[k].Length != arr.Length)
                    n.bazowe[k] = new Vector3[arr.Length];
                Array.Copy(arr, n.bazowe[k], arr.Length);
            }
            if (!Pochyla) return;

            // L maps text-local space into block-local space and li maps back, because Przeksztalc
            // works in block coordinates.
            Matrix4x4 L = DoPanelu(n.t.transform), li = L.inverse;
            for (int k = 0; k < m; k++)
            {
                var arr = info.meshInfo[k].vertices;
                var baz = n.bazowe[k];
                if (arr == null || baz == null) continue;
                // vertexCount can be smaller than the array's capacity, so only the vertices in
                // use are moved.
                int ile = Mathf.Min(info.meshInfo[k].vertexCount, arr.Length);
                for (int i = 0; i < ile; i++)
                    arr[i] = li.MultiplyPoint3x4(Przeksztalc(L.MultiplyPoint3x4(baz[i])));
            }
        }

        /// <summary>
        /// Re-bends a text from bazowe without regenerating it, then uploads the result with
        /// UpdateVertexData. Nothing happens when the sub-mesh count no longer matches bazowe.
        /// </summary>
        void Naloz(Napis n)
        {
            var ti = n.t.textInfo;
            if (ti == null || ti.meshInfo == null || n.bazowe == null
                || ti.meshInfo.Length != n.bazowe.Length) return;

            Matrix4x4 L = DoPanelu(n.t.transform), li = L.inverse;
            bool zrobione = false;
            for (int m = 0; m < n.bazowe.Length; m++)
            {
                var arr = ti.meshInfo[m].vertices;
                var baz = n.bazowe[m];
                // A sub-mesh whose size changed since the copy is left untouched.
                if (arr == null || baz == null || arr.Length != baz.Length) continue;
                int ile = Mathf.Min(ti.meshInfo[m].vertexCount, arr.Length);
                for (int i = 0; i < ile; i++)
                    arr[i] = li.MultiplyPoint3x4(Przeksztalc(L.MultiplyPoint3x4(baz[i])));
                zrobione = true;
            }
            if (zrobione) n.t.UpdateVertexData(TMP_VertexDataUpdateFlags.Vertices);
        }

        /// <summary>
        /// Multiplying the block's world-to-local matrix by the graphic's local-to-world matrix
        /// takes points from graphic space to block space.
        /// </summary>
        internal Matrix4x4 DoPanelu(Transform grafika)
            => rt.worldToLocalMatrix * grafika.localToWorldMatrix;

        /// <summary>
        /// Returns the pivot in block coordinates. For example, with rect xMin -200 and yMax 150
        /// and a custom srodekObrotu of (300, 70), the pivot is (100, 80).
        /// </summary>
        Vector2 Os()
        {
            Rect r = rt.rect;
            if (!wlasnySrodek)
                return new Vector2(Mathf.Lerp(r.xMin, r.xMax, UlamekOsi(rola)), r.center.y);
            // srodekObrotu liczony od lewej i od góry.
            return new Vector2(r.xMin + srodekObrotu.x, r.yMax - srodekObrotu.y);
        }

        public bool wlasnySrodek;
        public Vector2 srodekObrotu;

        // Odwrotność Przeksztalc: punkt q z panelu (współrzędne bloku) na płaskie
        // współrzędne przed obrotem. Gdy się nie da (za kamerą) – false.
        internal bool Odwroc(Vector2 q, out Vector2 plaski)
        {
            Vector2 O = Os();
            float gx = q.x - O.x, gy = -(q.y - O.y);
            if (persp < 1f)
            {
                plaski = new Vector2(O.x + gx - przes.x, O.y - (gy - przes.y));
                return true;
            }
            float a = obrX * Mathf.Deg2Rad;
            float sa = Mathf.Sin(a), ca = Mathf.Cos(a);
            float b = obrY * Mathf.Deg2Rad;
            float sb = Mathf.Sin(b), cb = Mathf.Cos(b);

            plaski = default;
            if (Mathf.Abs(ca) < 0.0001f || Mathf.Abs(cb) < 0.0001f) return false;

            float uy = gy / ca;
            float ex = (gx - uy * sa * sb) / cb;
            float mian = 1f - (ex * sb - uy * sa * cb) / persp;
            if (mian < 0.25f || mian > 4f) return false;   // za kamerą
            float s = 1f / mian;
            plaski = new Vector2(O.x + s * ex - przes.x, O.y - (s * uy - przes.y));
            return true;
        }

        /// <summary>
        /// Subtracts the pivot and adds the offset, with y measured downward. It then rotates about
        /// X and then about Y and divides by depth. Worked example: role L with Par (0, 0) gives
        /// obrY 11 and persp 1300. A point 200 px right of the pivot gets gz ≈ 196.3 and d ≈ -38.2,
        /// so s ≈ 0.9715 and the point lands at about 190.7 px, receding toward the pivot.
        /// </summary>
        internal Vector3 Przeksztalc(Vector3 p)
        {
            Vector2 O = Os();
            float gx = p.x - O.x + przes.x, gy = -(p.y - O.y) + przes.y;

            if (persp < 1f) return new Vector3(O.x + gx, O.y - gy, p.z);

            float a = obrX * Mathf.Deg2Rad, sa = Mathf.Sin(a), ca = Mathf.Cos(a);
            float b = obrY * Mathf.Deg2Rad, sb = Mathf.Sin(b), cb = Mathf.Cos(b);

            // Obrót wokół X, potem wokół Y.
            float ty = gy * ca;                 // w górę
            float tx = gy * sa;
            float gz = gx * cb + tx * sb;
            float d  = -gx * sb + tx * cb;      // głębokość

            float mian = persp - d;
            // Points more than three quarters of persp toward the viewer are clamped, which caps
            // the magnification at 4.
            if (mian < persp * 0.25f) mian = persp * 0.25f;
            float s = persp / mian;
            return new Vector3(O.x + gz * s, O.y - ty * s, p.z);
        }
    }

    // -----------------------------------------------------------------------
    // Siatka grafiki w pochylonym bloku – wierzchołki przez Przeksztalc;
    // trafienia kursora sprawdzane w płaskich współrzędnych.
    // -----------------------------------------------------------------------

    public class MenuNowePochylSiatka : BaseMeshEffect, ICanvasRaycastFilter
    {
        /// <summary>
        /// Set by Skan on the block that found this graphic.
        /// </summary>
        internal MenuNowePochyl pan;
        internal Graphic Grafika => graphic;

        // Poszerzenie pola trafień, żeby pochylona grafika w ogóle dostała raycast.
        const float Zapas = 96f;
        Vector4 bazaPad, mojPad;
        bool pilnuje;

        /// <summary>
        /// The graphic's current padding becomes the base unless it still equals the value set
        /// here. This way, a padding changed by other code since the last call becomes the new
        /// base.
        /// </summary>
        internal void PilnujPola(bool wlacz)
        {
            Graphic g = graphic;
            if (g == null) return;
            if (!wlacz || !g.raycastTarget || pan == null || !pan.Pochyla) { ZdejmijPole(); return; }
            Vector4 p = g.raycastPadding;
            if (pilnuje && p == mojPad) return;
            bazaPad = p;
            mojPad = new Vector4(p.x - Zapas, p.y - Zapas, p.z - Zapas, p.w - Zapas);
            g.raycastPadding = mojPad;
            pilnuje = true;
        }
        /// <summary>
        /// Restores the base only while the padding still holds the value set here, so changes made
        /// by other code are kept.
        /// </summary>
        void ZdejmijPole()
        {
            if (!pilnuje) return;
            pilnuje = false;
            Graphic g = graphic;
            if (g != null && g.raycastPadding == mojPad) g.raycastPadding = bazaPad;
        }
        protected override void OnDisable() { ZdejmijPole(); base.OnDisable(); }

        // Punkt ekranu → współrzędne panelu → płaskie, potem test z pierwotnym marginesem.
        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
        {
            // When the hit area is not widened, this filter accepts every hit.
            if (!pilnuje) return true;
            if (pan == null || !pan.Pochyla)
            {
                ZdejmijPole();
                return RectTransformUtility.RectangleContainsScreenPoint(
                    (RectTransform)transform, sp, eventCamera, bazaPad);
            }
            var tp = (RectTransform)pan.transform;
            Vector2 gdzie;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(tp, sp, eventCamera, out gdzie))
                return true;
            Vector2 plaski;
            // A point that maps behind the viewer is not a hit.
            if (!pan.Odwroc(gdzie, out plaski)) return false;
            var me = (RectTransform)transform;
            Vector3 w = tp.TransformPoint(plaski);
            Vector3 lok = me.InverseTransformPoint(w);
            Rect r = me.rect;
            // The original padding is applied in flat coordinates, in Unity's left, bottom, right,
            // top order.
            return lok.x >= r.xMin + bazaPad.x && lok.x <= r.xMax - bazaPad.z
                && lok.y >= r.yMin + bazaPad.y && lok.y <= r.yMax - bazaPad.w;
        }

        /// <summary>
        /// Called during mesh rebuilds, which Krok triggers with SetVerticesDirty. It uses the same
        /// graphic-to-block round trip as PoGeneracji, and it leaves the mesh flat when the block
        /// is not tilting.
        /// </summary>
        public override void ModifyMesh(VertexHelper vh)
        {
            if (pan == null || !pan.Pochyla || !IsActive()) return;
            Matrix4x4 L = pan.DoPanelu(transform), li = L.inverse;
            var v = new UIVertex();
            int n = vh.currentVertCount;
            for (int i = 0; i < n; i++)
            {
                vh.PopulateUIVertex(ref v, i);
                v.position = li.MultiplyPoint3x4(pan.Przeksztalc(L.MultiplyPoint3x4(v.position)));
                vh.SetUIVertex(v, i);
            }
        }
    }
}
