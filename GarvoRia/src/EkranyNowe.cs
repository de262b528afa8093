/*
 * A base component hangs a generated layer named "EkranNowy" under its panel and, from Update,
 * decides whether the new look is on for the current format. When it is, the component builds or
 * rebuilds that layer through Zbuduj and the subclass's Buduj, keeps the layer and an optional
 * overlay in sibling order, and calls the subclass's Odswiez every Odstep seconds. Zbuduj sets the
 * layout fields (rama, Tresc, FW, FH, X0, X1, Gora, Kolumna) that the protected helpers read, so
 * those helpers belong inside Buduj or later. An exception during a build calls Awaria, which
 * tears the layer down and switches the component off. EkranyNowe attaches the concrete screens to
 * the menu panels.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Wspólna podstawa dla wnętrz ekranów w nowym wyglądzie menu
    /// (Opcje, Treningi, Kreator, Czujniki, Profil, Garaż).
    /// Doczepia warstwę, przebudowuje ją przy zmianie formatu, rozmiaru,
    /// skali lub insetów i co chwilę odświeża zawartość.
    /// </summary>
    public abstract class EkranStrona : MonoBehaviour
    {
        /// <summary>Menu, do którego ekran należy.</summary>
        protected MainMenuController menu;

        /// <summary>
        /// Root of the generated layer; null before the first build and again after Awaria, which
        /// is what makes Update build it.
        /// </summary>
        protected RectTransform warstwa;
        /// <summary>
        /// Frame returned by MenuNowe.Rama or RamaFormatu; phone headers and sticky buttons go here
        /// rather than into Tresc, so they do not scroll.
        /// </summary>
        protected RectTransform rama;

        /// <summary>Nagłówek komputera / pasek telefonu — do bieżącej treści.</summary>
        protected TMP_Text tytulT, podsT;

        /// <summary>
        /// Layer size at the last build or desktop fit, compared with a 0.5 tolerance to detect
        /// resizes.
        /// </summary>
        private Vector2 rozmiar;
        /// <summary>
        /// Unscaled time before which Odswiez is skipped; setting it to 0 forces a refresh on the
        /// next Update.
        /// </summary>
        private float nastepny;

        /// <summary>
        /// Container Buduj fills: rama on desktop and landscape phone, the "Uklad" block on tablet,
        /// the scroll content on portrait phone.
        /// </summary>
        protected RectTransform Tresc;

        /// <summary>
        /// Y where content below the header starts; Zbuduj sets a default and Naglowek overwrites
        /// it per format.
        /// </summary>
        protected float Gora;

        /// <summary>
        /// Scroll view of the portrait phone column; cleared on every rebuild, so only a portrait
        /// build leaves it non-null.
        /// </summary>
        protected ScrollRect Kolumna;

        /// <summary>
        /// Portrait header height, sticky button height and the bottom reserve that WysokoscKolumny
        /// adds below content.
        /// </summary>
        protected const float PionNaglowek = 88f;
        protected const float PionGuzik = 84f;
        protected const float PionDol = 116f;
        protected const float PozGora = 76f;
        protected const float PozDol = 8f;

        /// <summary>
        /// Safe-area insets at the last phone build; tablet stores zero and TrzebaPrzebudowac skips
        /// the inset check for it.
        /// </summary>
        private Vector4 insetyZb;
        /// <summary>
        /// Private and only ever set to true, so after one failed build this screen stays off for
        /// the life of the component.
        /// </summary>
        private bool awaria;
        /// <summary>
        /// Request to enlarge touch areas once, right after the next Odswiez.
        /// </summary>
        private bool dotykPo;
        private bool przebuduj;

        private RawImage plytaSrodka;
        private RectTransform plytaTresc;

        /// <summary>
        /// Overlay's own anchors, pivot, position and scale before DopasujNad changed them, kept so
        /// PrzywrocNad can put them back.
        /// </summary>
        private RectTransform nadRt;
        private Vector2 nadAMin;
        private Vector2 nadAMax;
        private Vector2 nadPiv;
        private Vector2 nadPos;
        private Vector3 nadSkala;

        /// <summary>
        /// Frame width and height in layout units, with left and right content edges; the defaults
        /// match the desktop 1920×1080 frame with 64-unit margins.
        /// </summary>
        protected float FW = 1920f;
        protected float FH = 1080f;
        protected float X0 = 64f;
        protected float X1 = 1856f;
        private float skalaZb = 1f;
        /// <summary>
        /// Time of the last build; starting at -10 keeps the 0.3 s rebuild throttle from blocking
        /// the first check.
        /// </summary>
        private float zbudowanoO = -10f;
        private float plytaY = 76f;

        /// <summary>
        /// One corner buffer shared by all instances for GetWorldCorners.
        /// </summary>
        private static readonly Vector3[] rogi = new Vector3[4];

        protected abstract string Nazwa { get; }

        /// <summary>Pełne przebudowanie na nowo.</summary>
        protected abstract void Buduj(RectTransform R);
        /// <summary>
        /// Called at most once per Odstep while visible; exceptions are only logged and do not
        /// trigger Awaria.
        /// </summary>
        protected abstract void Odswiez();

        /// <summary>Podpina ekran pod menu.</summary>
        public void Ustaw(MainMenuController m) { menu = m; }

        /// <summary>
        /// Runs when the screen appears: OnEnable with a built layer, a visibility switch to true,
        /// and after every build.
        /// </summary>
        protected virtual void PrzyWejsciu() { }

        /// <summary>Odstęp prób odświeżenia; poszczególne ekrany swoje zachowują.</summary>
        protected virtual float Odstep { get { return 0.25f; } }

        /// <summary>
        /// When false, the layer is hidden but kept built, and refreshes stop.
        /// </summary>
        protected virtual bool Widoczna { get { return true; } }
        /// <summary>
        /// Optional child of this panel that is kept above the layer and, off desktop, scaled into
        /// the frame.
        /// </summary>
        protected virtual Transform NadWarstwa { get { return null; } }

        /// <summary>
        /// True lets the screen run on every format while MenuNowe.Aktywne and lets Przejmuje
        /// report true; false limits it to MenuNowe.Komputer.
        /// </summary>
        protected virtual bool NaUrzadzeniach { get { return false; } }
        protected virtual Vector4 ScenaTla { get { return MenuNoweTlo.ScenaDomyslna; } }

        /// <summary>
        /// Called only on rebuilds, before old children are destroyed, not on the first build.
        /// </summary>
        protected virtual void PrzedPrzebudowa() { }
        protected virtual void PoAwarii() { }

        protected FormatMenu Fmt { get; private set; }

        protected bool Komp { get { return Fmt == FormatMenu.Komputer; } }
        protected bool Tab { get { return Fmt == FormatMenu.Tablet; } }
        protected bool Poz { get { return Fmt == FormatMenu.TelPoz; } }
        protected bool Pion { get { return Fmt == FormatMenu.TelPion; } }
        protected bool Tel { get { return Poz || Pion; } }

        /// <summary>
        /// Extra tablet width beyond 1920 that desktop-style coordinates add; for example FW 2100
        /// gives DX 180, and 0 on any other format.
        /// </summary>
        protected float DX { get { return Tab ? FW - 1920f : 0f; } }

        protected void PrzebudujPozniej()
        {
            // Ignored on desktop, where TrzebaPrzebudowac is never consulted.
            if (!Komp) przebuduj = true;
        }

        public bool Przejmuje
        {
            get
            {
                // True only while this screen is running in the new look on a non-desktop format.
                return enabled && !awaria && NaUrzadzeniach && MenuNowe.Aktywne
                    && MenuNowe.Format != FormatMenu.Komputer;
            }
        }

        public static bool PrzejmujeStrone(Transform strona)
        {
            if (strona == null) return false;
            // Checks every EkranStrona on the panel; one taking over is enough.
            foreach (EkranStrona ekran in strona.GetComponents<EkranStrona>())
            {
                if (ekran != null && ekran.Przejmuje) return true;
            }
            return false;
        }

        private bool Wlaczona
        {
            get
            {
                if (awaria) return false;
                // Awaria overrides everything; otherwise the gate depends on NaUrzadzeniach.
                return NaUrzadzeniach ? MenuNowe.Aktywne : MenuNowe.Komputer;
            }
        }

        protected virtual void OnEnable()
        {
            nastepny = 0f;
            // On the first enable the layer does not exist yet, and Update's build performs the
            // entry instead.
            if (warstwa != null)
            {
                try { PrzyWejsciu(); }
                catch (Exception e) { Debug.LogWarning("[ekrany] " + Nazwa + ": " + e); }
                MenuNowePrzejscie.Wejscie(rama, true);
            }
        }

        protected virtual void Update()
        {
            if (!Wlaczona)
            {
                // Only hides the layer; it stays built so the screen can come back without a
                // rebuild.
                if (warstwa != null && warstwa.gameObject.activeSelf)
                    warstwa.gameObject.SetActive(false);
                return;
            }

            FormatMenu format = MenuNowe.Format;
            // Builds when there is no layer or the format changed; on non-desktop formats also
            // when TrzebaPrzebudowac says so, checked at most every 0.3 s.
            if (warstwa == null || format != Fmt
                || (format != FormatMenu.Komputer && Time.unscaledTime - zbudowanoO > 0.3f && TrzebaPrzebudowac()))
            {
                // Stamped before building, so a rebuild is throttled even if it throws.
                zbudowanoO = Time.unscaledTime;
                try
                {
                    if (format != FormatMenu.Komputer)
                        MenuNowe.ProbaAwarii(GetType().Name);
                    Zbuduj(format);
                }
                catch (Exception e)
                {
                    Awaria(e);
                    // The layer is gone after Awaria, so the rest of Update must not run.
                    return;
                }
            }

            bool widoczna = Widoczna;
            if (warstwa.gameObject.activeSelf != widoczna)
            {
                warstwa.gameObject.SetActive(widoczna);
                if (widoczna)
                {
                    nastepny = 0f;
                    try { PrzyWejsciu(); }
                    catch (Exception e) { Debug.LogWarning("[ekrany] " + Nazwa + ": " + e); }
                    MenuNowePrzejscie.Wejscie(rama, true);
                }
            }
            if (!widoczna) return;

            Transform nad = NadWarstwa;
            // An active overlay must be the last child with the layer just under it; otherwise the
            // layer goes last so it covers the panel's other children.
            if (nad != null && nad.parent == transform && nad.gameObject.activeSelf)
            {
                if (nad.GetSiblingIndex() != transform.childCount - 1)
                    nad.SetAsLastSibling();
                if (warstwa.GetSiblingIndex() != transform.childCount - 2)
                    warstwa.SetSiblingIndex(transform.childCount - 2);
                if (!Komp)
                    DopasujNad(nad as RectTransform);
            }
            else if (warstwa.GetSiblingIndex() != transform.childCount - 1)
            {
                warstwa.SetAsLastSibling();
            }

            // Desktop never rebuilds on resize; it refits the frame instead, once the size is
            // above 10 and has changed by more than 0.5.
            if (Komp)
            {
                Vector2 r = warstwa.rect.size;
                if (r.x > 10f && r.y > 10f
                    && (Mathf.Abs(r.x - rozmiar.x) > 0.5f || Mathf.Abs(r.y - rozmiar.y) > 0.5f))
                {
                    rozmiar = r;
                    MenuNowe.DopasujRame(rama, r);
                }
            }

            if (Time.unscaledTime < nastepny) return;
            nastepny = Time.unscaledTime + Odstep;

            try { Odswiez(); }
            catch (Exception e) { Debug.LogWarning("[ekrany] " + Nazwa + ": " + e); }

            // Runs after Odswiez so buttons created or updated by it are included.
            if (dotykPo)
            {
                dotykPo = false;
                int ile = MenuNowe.PowiekszDotyk(warstwa, rama, 64f);
                Debug.Log("[ekrany] " + Nazwa + ": pola dotyku powiększone przy " + ile + " przyciskach");
            }
        }

        protected void Teraz() { nastepny = 0f; }

        protected void DotykOdNowa()
        {
            if (!Komp) dotykPo = true;
        }

        private float SkalaRodzica()
        {
            // Ratio of the layer's world scale to the root canvas's, e.g. 0.25 / 0.5 = 0.5; zero,
            // negative or NaN scales give 1.
            Canvas plotno = warstwa != null ? warstwa.GetComponentInParent<Canvas>() : null;
            if (plotno == null) return 1f;
            float korzen = plotno.rootCanvas.transform.lossyScale.x;
            float wlasna = warstwa.lossyScale.x;
            if (!(korzen > 1e-05f) || !(wlasna > 1e-05f)) return 1f;
            return wlasna / korzen;
        }

        private bool TrzebaPrzebudowac()
        {
            if (przebuduj) return true;
            Vector2 r = warstwa.rect.size;
            // A size under 10 means the layer is not laid out yet, so no rebuild is attempted.
            if (r.x < 10f || r.y < 10f) return false;
            if (Mathf.Abs(r.x - rozmiar.x) > 0.5f || Mathf.Abs(r.y - rozmiar.y) > 0.5f) return true;
            // Rebuilds on more than a 3% scale change, e.g. built at 1.0 and now 1.04 gives 0.04.
            if (Mathf.Abs(SkalaRodzica() / Mathf.Max(0.01f, skalaZb) - 1f) > 0.03f) return true;
            // The squared length of the inset change must exceed 1, so sub-unit jitter is ignored.
            if (Fmt != FormatMenu.Tablet && (MenuNowe.InsetyBezpieczne(warstwa) - insetyZb).sqrMagnitude > 1f) return true;
            return false;
        }

        private void Zbuduj(FormatMenu f)
        {
            bool nowa = warstwa == null;
            if (nowa)
            {
                GameObject go = new GameObject("EkranNowy", typeof(RectTransform));
                warstwa = (RectTransform)go.transform;
                warstwa.SetParent(transform, false);
                warstwa.SetAsLastSibling();
                EventUi.Stretch(warstwa, 0f, 0f, 0f, 0f);
                go.AddComponent<MenuNoweWarstwa>();
            }
            else
            {
                PrzedPrzebudowa();
                // Destroy is deferred to the end of the frame, so children are deactivated first
                // to keep old content from showing or taking input in the meantime; iterating
                // backwards keeps indices valid.
                for (int i = warstwa.childCount - 1; i >= 0; i--)
                {
                    GameObject dziecko = warstwa.GetChild(i).gameObject;
                    dziecko.SetActive(false);
                    Destroy(dziecko);
                }
            }

            Fmt = f;
            przebuduj = false;
            rozmiar = warstwa.rect.size;
            // An unlaid layer falls back to a 1920×1080 canvas.
            Vector2 plotno = rozmiar.x > 10f ? rozmiar : new Vector2(1920f, 1080f);
            MenuNowe.Tlo(warstwa, plotno, true, ScenaTla);
            Kolumna = null;

            string opis;
            if (f == FormatMenu.Komputer)
            {
                rama = MenuNowe.Rama(warstwa, plotno);
                FW = 1920f;
                FH = 1080f;
                X0 = 64f;
                X1 = 1856f;
                Tresc = rama;
                Gora = 184f;
                Buduj(rama);
                opis = "komputer";
            }
            else
            {
                MenuNowe.NaCalyEkran(warstwa.Find("Tlo") as RectTransform);
                float skala = SkalaRodzica();
                skalaZb = skala;
                if (f == FormatMenu.Tablet)
                {
                    insetyZb = Vector4.zero;
                    // The layer scale is multiplied in so SkalaFormatu sees root-canvas units,
                    // then divided out to get a local scale.
                    float s = MenuNowe.SkalaFormatu(f, plotno * skala) / skala;
                    float szer, wys;
                    rama = MenuNowe.RamaFormatu(warstwa, plotno, Vector4.zero, s, out szer, out wys);
                    // Top strip reserved on tall tablets, e.g. height 1180 gives 37, 1300 clamps
                    // to 58, and anything under 1143 gives 0; content starts below it and FH
                    // shrinks by it.
                    float pas = Mathf.Clamp(Mathf.Floor(wys - 1080f - 63f), 0f, 58f);
                    FW = szer;
                    FH = wys - pas;
                    X0 = 64f;
                    X1 = szer - 64f;
                    Tresc = MenuNowe.Pusty(rama, "Uklad", 0f, pas, FW, FH);
                    Gora = 184f;
                    Buduj(Tresc);
                    opis = "tablet " + szer.ToString("0") + "×" + wys.ToString("0") + " ×" + (s * skala).ToString("0.00");
                }
                else
                {
                    Vector4 ins = MenuNowe.InsetyBezpieczne(warstwa);
                    insetyZb = ins;
                    // Left and right insets come off the width, top and bottom insets off the
                    // height.
                    Vector2 wolne = new Vector2(plotno.x - ins.x - ins.z, plotno.y - ins.y - ins.w);
                    float s = MenuNowe.SkalaFormatu(f, wolne * skala) / skala;
                    rama = MenuNowe.RamaFormatu(warstwa, plotno, ins, s, out FW, out FH);
                    // Wider side inset in frame units; the landscape margin is 40 minus it but at
                    // least 18, e.g. 10 gives 30 and 30 gives 18.
                    float bok = Mathf.Max(ins.x, ins.z) / s;
                    if (f == FormatMenu.TelPoz)
                    {
                        float margines = Mathf.Max(18f, 40f - bok);
                        X0 = margines;
                        X1 = FW - margines;
                        Tresc = rama;
                        Gora = PozGora;
                    }
                    else
                    {
                        X0 = 24f;
                        X1 = FW - 24f;
                        Tresc = MenuNowe.Przewijana(rama, "Kolumna", 0f, FH, out Kolumna);
                        Gora = PionNaglowek;
                        float gornyInset = ins.y / s;
                        Color pasek = new Color(0.02f, 0.043f, 0.118f, 0.97f);
                        // The opaque bar reaches from above the top inset down to y 74, with a
                        // 14-unit fade below it; taking raycasts stops taps from reaching scrolled
                        // content beneath it.
                        MenuNowe.Prost(rama, "Pasek", 0f, -gornyInset - 4f, FW, gornyInset + 4f + 74f, pasek, false).raycastTarget = true;
                        MenuNowe.Grad(rama, "PasekZanik", 0f, 74f, FW, 14f, pasek, new Color(0.02f, 0.043f, 0.118f, 0f), false, false);
                    }
                    Buduj(Tresc);
                    opis = (f == FormatMenu.TelPoz ? "telefon poziomo " : "telefon pionowo ")
                        + FW.ToString("0") + "×" + FH.ToString("0") + " ×" + (s * skala).ToString("0.00")
                        + " · insety " + ins.x.ToString("0") + "," + ins.y.ToString("0") + "," + ins.z.ToString("0") + "," + ins.w.ToString("0");
                }
                // Set for every non-desktop build so touch areas are enlarged after the first
                // refresh.
                dotykPo = true;
            }

            nastepny = 0f;
            // Outside any try, so an exception here reaches Update's catch and triggers Awaria;
            // the entry transition plays only for a new layer.
            PrzyWejsciu();
            if (nowa)
                MenuNowePrzejscie.Wejscie(rama, true);
            Debug.Log("[ekrany] " + Nazwa + " w nowym wyglądzie " + (nowa ? "zbudowana" : "przebudowana")
                + " (" + opis + "), płótno " + plotno.x.ToString("0") + "×" + plotno.y.ToString("0"));
        }

        private void Awaria(Exception e)
        {
            Debug.LogError("[ekrany] AWARIA " + Nazwa + ": " + e);
            awaria = true;
            if (warstwa != null)
                Destroy(warstwa.gameObject);
            warstwa = null;
            PrzywrocNad();
            try { PoAwarii(); }
            catch (Exception ex) { Debug.LogWarning("[ekrany] " + Nazwa + ": " + ex); }
            // Disabling stops Update and makes Przejmuje false.
            enabled = false;
        }

        protected void Naglowek(RectTransform R, string tytul, string pods, UnityAction wstecz)
        {
            // Desktop and tablet place the header in R at fixed coordinates; phones place the back
            // button and title on rama so they stay fixed above the portrait column.
            if (Komp || Tab)
            {
                MenuNowe.GuzikUi guzik = MenuNowe.GuzikZnak(R, "Wstecz", "lewo", "WSTECZ", 64f, 44f, 150f, 52f,
                    MenuNowe.Oliwka, Color.white, 15f, wstecz, MenuNowe.Gruby, -1f);
                guzik.t.characterSpacing = 4f;
                guzik.t.fontStyle = FontStyles.Bold;
                tytulT = MenuNowe.Napis(R, "Tytul", tytul, 238f, 47f, 1100f + DX, 46f, 34f,
                    MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft, false);
                podsT = MenuNowe.Napis(R, "Pods", pods, 360f, 116f, 1200f + DX, 23f, 15f,
                    MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.Center, false);
                Gora = 184f;
                return;
            }

            float y = Poz ? 10f : 14f;
            float h = Poz ? 56f : 60f;
            MenuNowe.GuzikUi wsteczGuzik = MenuNowe.GuzikZnak(rama, "Wstecz", "lewo", "WSTECZ", X0, y, 150f, h,
                MenuNowe.Oliwka, Color.white, 16f, wstecz, MenuNowe.Gruby, -1f);
            wsteczGuzik.t.characterSpacing = 4f;
            wsteczGuzik.t.fontStyle = FontStyles.Bold;
            tytulT = MenuNowe.Napis(rama, "Tytul", tytul, X0 + 168f, y, X1 - X0 - 168f, h, Poz ? 24f : 27f,
                MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft, false);
            if (Poz)
            {
                // Landscape creates the subtitle hidden so podsT is always assigned for later
                // updates.
                podsT = MenuNowe.Napis(rama, "Pods", pods, 0f, 0f, 10f, 10f, 15f,
                    MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.MidlineLeft, false);
                podsT.gameObject.SetActive(false);
                Gora = PozGora;
                return;
            }
            podsT = MenuNowe.Napis(R, "Pods", pods, X0, PionNaglowek, X1 - X0, 41f, 15f,
                MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.TopLeft, true);
            // 143 is the 88 header plus the 41 subtitle plus a 14 gap.
            Gora = 143f;
        }

        protected RectTransform Glebia(RectTransform R, string nazwa, float x, float y, float w, float h, int od, MenuNowePochyl.Rola rolaKomputera)
        {
            // Returns null on portrait phones, for a null R, or when od is past the last child;
            // otherwise passes od and the current child count on.
            if (Pion || R == null || od >= R.childCount) return null;
            return MenuNowePochyl.Blok(R, nazwa, x, y, w, h, od, R.childCount,
                Komp || Tab ? rolaKomputera : MenuNowePochyl.Rola.Telefon);
        }

        protected void GlebiaPlyty()
        {
            if (Tel || plytaSrodka == null) return;
            MenuNowePochyl.Zaloz(plytaSrodka.rectTransform,
                Komp || Tab ? MenuNowePochyl.Rola.Plyta : MenuNowePochyl.Rola.Telefon);
        }

        protected MenuNowe.GuzikUi GotowePrzyklejony(string znak, string napis, UnityAction akcja)
        {
            // The button sits 18 units above the frame bottom, e.g. FH 2000 gives y 1898; the
            // backdrop starts at its middle and a 20-unit fade above it hides content scrolling
            // behind it.
            float y = FH - 18f - PionGuzik;
            Color tlo = new Color(0.02f, 0.043f, 0.118f, 0.96f);
            MenuNowe.Grad(rama, "PodGotoweZanik", 0f, y + 42f - 20f, FW, 20f, new Color(tlo.r, tlo.g, tlo.b, 0f), tlo, false, false);
            MenuNowe.Prost(rama, "PodGotowe", 0f, y + 42f, FW, 260f, tlo, false);
            return MenuNowe.GuzikKonca(rama, "Gotowe", znak, napis, X0, y, X1 - X0, PionGuzik, 37f, 22f, MenuNowe.LimJedz, akcja);
        }

        protected MenuNowe.GuzikUi GotoweStrony(string znak, string napis, UnityAction akcja, Rect pozPoz = default(Rect))
        {
            if (Pion)
                return GotowePrzyklejony(znak, napis, akcja);
            if (Poz)
            {
                // A caller rect is used only when its width exceeds 1; the default is 300×70, 6
                // units above the bottom.
                Rect r = pozPoz.width > 1f ? pozPoz : new Rect(X0, FH - 6f - 70f, 300f, 70f);
                return MenuNowe.GuzikKonca(rama, "Gotowe", znak, napis, r.x, r.y, r.width, r.height, 31f, 22f, MenuNowe.LimJedz, akcja);
            }
            return MenuNowe.GuzikKonca(Tresc, "Gotowe", znak, napis, 1432f + DX, 790f, 424f, 104f, 46f, MenuNowe.SkosDla(104f), MenuNowe.Lim, akcja);
        }

        protected MenuNowe.WierszUi[] Wybory(RectTransform R, string[] znaki, string[] nazwy, Action<int> akcja)
        {
            MenuNowe.WierszUi[] wiersze = new MenuNowe.WierszUi[nazwy.Length];
            for (int i = 0; i < nazwy.Length; i++)
            {
                // The loop index is copied so each callback gets its own row number; znaki must be
                // at least as long as nazwy.
                int k = i;
                if (Komp || Tab)
                {
                    MenuNowe.WierszUi w = MenuNowe.WierszWyboru(R, "Wybor" + i, znaki[i], nazwy[i], 64f, 188f + i * 138f, 424f, 124f, () => akcja(k));
                    w.n.fontSizeMax = 14f;
                    w.n.rectTransform.sizeDelta = new Vector2(w.n.rectTransform.sizeDelta.x, 18f);
                    w.w.fontSizeMax = 25f;
                    w.w.rectTransform.sizeDelta = new Vector2(w.w.rectTransform.sizeDelta.x, 32f);
                    w.w.fontStyle = FontStyles.Bold;
                    wiersze[i] = w;
                }
                else if (Poz)
                {
                    wiersze[i] = MenuNowe.Zakladka(R, "Wybor" + i, nazwy[i], X0, PozGora + i * PionGuzik, 300f, PozGora, () => akcja(k));
                }
                else
                {
                    // Equal-width portrait tabs with 8-unit gaps, e.g. a span of 1032 with 3 tabs
                    // gives floor(1016/3) = 338.
                    float szer = Mathf.Floor((X1 - X0 - 8f * (nazwy.Length - 1)) / nazwy.Length);
                    wiersze[i] = MenuNowe.Zakladka(R, "Wybor" + i, nazwy[i], X0 + i * (szer + 8f), Gora, szer, 89f, () => akcja(k));
                }
            }
            return wiersze;
        }

        protected void UstawWybory(MenuNowe.WierszUi[] w, int wybrany, string[] wartosci)
        {
            for (int i = 0; i < w.Length; i++)
            {
                // Only desktop and tablet read wartosci; phone tabs get their secondary text
                // cleared.
                if (Komp || Tab)
                    MenuNowe.UstawWiersz(w[i], wartosci[i], "");
                else
                    MenuNowe.UstawZakladke(w[i], "");
                MenuNowe.UstawWybrany(w[i], i == wybrany);
            }
        }

        protected RectTransform PlytaSrodka(out float szer, bool telCala = false, float telY = -1f, float telX = -1f)
        {
            if (Poz)
            {
                // The default x leaves 316 units for the 300-wide choice column plus a gap; the
                // panel scrolls and fills down to 6 above the frame bottom.
                float x = telX >= 0f ? telX : (telCala ? X0 : X0 + 316f);
                plytaY = telY >= 0f ? telY : PozGora;
                szer = X1 - x;
                ScrollRect przewijanie;
                plytaTresc = MenuNowe.PlytaPrzewijana(Tresc, "Srodek", x, plytaY, szer, FH - 6f - plytaY, out przewijanie);
                // The background image is the grandparent of the scrolled content.
                plytaSrodka = plytaTresc.parent.parent.GetComponent<RawImage>();
                return plytaTresc;
            }

            float px, py;
            if (Pion)
            {
                px = X0;
                // The default puts the portrait panel below the 89-tall tabs plus a 14-unit gap.
                py = telY >= 0f ? telY : (telCala ? Gora : Gora + 89f + 14f);
                szer = X1 - X0;
            }
            else
            {
                px = telX >= 0f ? telX : 540f;
                py = telY >= 0f ? telY : 184f;
                szer = telX >= 0f ? X1 - telX : 852f + DX;
            }
            // Starts 600 tall; WysokoscPlyty resizes it, and the returned rect itself is what gets
            // filled.
            plytaSrodka = MenuNowe.Plyta(Tresc, "Srodek", px, py, szer, 600f, 0.94f, 0.9f, true);
            plytaTresc = null;
            return (RectTransform)plytaSrodka.transform;
        }

        protected void PlytaWidoczna(bool on)
        {
            if (plytaSrodka != null && plytaSrodka.gameObject.activeSelf != on)
                plytaSrodka.gameObject.SetActive(on);
        }

        protected void NaGore()
        {
            if (Kolumna != null)
                Kolumna.verticalNormalizedPosition = 1f;
            if (plytaTresc != null)
                plytaTresc.anchoredPosition = Vector2.zero;
        }

        protected void WysokoscPlyty(float h)
        {
            if (plytaTresc != null)
            {
                // In landscape the background and viewport are capped at the free height while the
                // content takes the full h.
                float widoczna = Mathf.Min(h, FH - 6f - plytaY);
                RectTransform tlo = plytaSrodka != null ? plytaSrodka.rectTransform : null;
                if (tlo != null && Mathf.Abs(tlo.sizeDelta.y - widoczna) > 0.5f)
                {
                    tlo.sizeDelta = new Vector2(tlo.sizeDelta.x, widoczna);
                    RectTransform okno = plytaTresc.parent as RectTransform;
                    if (okno != null)
                        okno.sizeDelta = new Vector2(okno.sizeDelta.x, widoczna);
                }
                MenuNowe.WysokoscTresci(plytaTresc, h);
                return;
            }
            if (plytaSrodka == null) return;
            RectTransform rt = plytaSrodka.rectTransform;
            if (Mathf.Abs(rt.sizeDelta.y - h) > 0.5f)
                rt.sizeDelta = new Vector2(rt.sizeDelta.x, h);
            if (Pion)
                WysokoscKolumny(-rt.anchoredPosition.y + h);
        }

        protected void WysokoscKolumny(float dol)
        {
            if (Kolumna == null || Tresc == null) return;
            // The content is never shorter than the viewport, e.g. a bottom of 800 gives 916
            // unless the viewport is taller.
            float wys = Mathf.Max(dol + PionDol, ((RectTransform)Kolumna.transform).rect.height);
            if (Mathf.Abs(Tresc.sizeDelta.y - wys) > 0.5f)
                Tresc.sizeDelta = new Vector2(0f, wys);
        }

        private void DopasujNad(RectTransform nad)
        {
            if (nad == null || rama == null) return;
            // A different overlay first gets the previous one restored, then its own originals
            // saved.
            if (nadRt != nad)
            {
                PrzywrocNad();
                nadRt = nad;
                nadAMin = nad.anchorMin;
                nadAMax = nad.anchorMax;
                nadPiv = nad.pivot;
                nadPos = nad.anchoredPosition;
                nadSkala = nad.localScale;
            }
            RectTransform rodzic = transform as RectTransform;
            if (rodzic == null) return;

            rama.GetWorldCorners(rogi);
            Vector2 lewyDol = rodzic.InverseTransformPoint(rogi[0]);
            Vector2 prawyGora = rodzic.InverseTransformPoint(rogi[2]);
            Vector2 r = nad.rect.size;
            if (r.x < 10f || r.y < 10f) return;

            // Fits the overlay into 97% of the frame and never enlarges it, e.g. frame 1000×600
            // and overlay 800×700 give min(1.21, 0.83) = 0.83.
            float skala = Mathf.Min(1f, Mathf.Min((prawyGora.x - lewyDol.x) * 0.97f / r.x, (prawyGora.y - lewyDol.y) * 0.97f / r.y));
            Vector2 srodek = (lewyDol + prawyGora) * 0.5f;
            Vector2 pol = new Vector2(0.5f, 0.5f);
            if (nad.anchorMin != pol || nad.anchorMax != pol)
            {
                nad.anchorMin = pol;
                nad.anchorMax = pol;
            }
            if (nad.pivot != pol)
                nad.pivot = pol;
            // With centred anchors, the position is the frame centre relative to the parent rect's
            // centre.
            Vector2 poz = srodek - rodzic.rect.center;
            if ((nad.anchoredPosition - poz).sqrMagnitude > 0.25f)
                nad.anchoredPosition = poz;
            if (Mathf.Abs(nad.localScale.x - skala) > 0.001f)
                nad.localScale = new Vector3(skala, skala, 1f);
        }

        private void PrzywrocNad()
        {
            if (nadRt == null) return;
            nadRt.anchorMin = nadAMin;
            nadRt.anchorMax = nadAMax;
            nadRt.pivot = nadPiv;
            nadRt.anchoredPosition = nadPos;
            nadRt.localScale = nadSkala;
            nadRt = null;
        }
    }

    public static class EkranyNowe
    {
        public static void Dopilnuj(MainMenuController m)
        {
            // Reuses components already present, so repeated calls only re-link the menu; the
            // workouts panel gets two screens.
            if (!MenuNowe.Aktywne || m == null) return;
            Doloz<UstawieniaNowe>(m, m.optionsPanel);
            Doloz<TreningiNowe>(m, m.workoutsPanel);
            Doloz<KreatorNowy>(m, m.workoutsPanel);
            Doloz<CzujnikiNowe>(m, m.sensorsPanel);
            Doloz<ProfilNowy>(m, m.profilePanel);
            Doloz<GarazNowy>(m, m.garagePanel);
        }

        private static void Doloz<T>(MainMenuController m, GameObject strona) where T : EkranStrona
        {
            if (strona == null) return;
            T ekran = strona.GetComponent<T>();
            if (ekran == null)
                ekran = strona.AddComponent<T>();
            ekran.Ustaw(m);
        }
    }
}
