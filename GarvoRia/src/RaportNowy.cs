/*
 * Builds an alternative layout of the ride-summary screen on top of the RideReport component on
 * the same GameObject. It reads RideReport's state and sends button clicks back to its Ui*
 * methods. Update rebuilds the layer when the format, canvas size or safe-area insets change. It
 * calls Dane once per report version (rep.NowyWersja) to fill the rows, stat cards, map, chart and
 * segment cards, and calls Stan every quarter second to copy texts and button availability from
 * the original widgets. The original "Content" branch is hidden through a CanvasGroup, and the
 * feedback input field is moved into the new layout, with its earlier state kept in PoleStan and
 * put back by OddajPole. A build exception switches the component into awaria, which removes the
 * layer and stops all further work.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Ekran raportu w obrazie DIZAJN/raport2. Stoi na RideReport i dzieli z nim żywy stan:
    /// pola formularza (tytuł, czas, liczby), linię mapy, wykres mocy i to, co wysyła obecna
    /// ścieżka (FIT zależny od dyscypliny przez rep.UiExportFit). Awaria pokazuje oryginał —
    /// podpięcie jest addytywne, screen i hierarchia raportu zostają nienaruszone.
    /// </summary>
    public class RaportNowy : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this instance, so
        /// the most recently awakened component is the one exposed.
        /// </summary>
        public static RaportNowy Ja { get; private set; }
        /// <summary>
        /// False after Zdejmij, because warstwa is nulled there, and also while the report panel or
        /// any parent is inactive.
        /// </summary>
        public static bool Aktywny => Ja != null && Ja.warstwa != null && Ja.warstwa.gameObject.activeInHierarchy;

        /// <summary>
        /// When non-null, Odcinki lists these entries instead of live or server results, and does
        /// so even for runs.
        /// </summary>
        public static List<DebugOdcinek> DebugOdcinki;

        /// <summary>
        /// rep is taken from the same GameObject; bridge is resolved from it in OnEnable, so a
        /// bridge assigned later is picked up on the next enable.
        /// </summary>
        private RideReport rep;
        private BridgeClient bridge;
        /// <summary>
        /// warstwa is the root of the new layout under the report panel; rama is the frame that the
        /// content is built into. Both are null whenever nothing is built.
        /// </summary>
        private RectTransform warstwa, rama;
        /// <summary>
        /// Canvas size at the last build, compared in Update to detect a resize; in the desktop
        /// format it holds the layer's own rect size instead.
        /// </summary>
        private Vector2 rozmiar;
        /// <summary>
        /// Unscaled time of the next Stan tick; setting it to 0 makes the next Update run Stan at
        /// once.
        /// </summary>
        private float nastepny;
        /// <summary>
        /// Segment results parsed from the server for the current ride; dropped when a new report
        /// version appears.
        /// </summary>
        private SegRideItem[] serwer;
        // Wygląd na bieżące okno: pełny obraz, tablet albo telefon poziomo.
        private FormatMenu fmt;
        /// <summary>
        /// Insets used at the last build; a change larger than 1 in squared magnitude triggers a
        /// rebuild.
        /// </summary>
        private Vector4 insetyZbudowane;
        // Po awarii ekran oddaje głos włączonemu oryginałowi i sam więcej go nie rusza.
        private bool awaria;

        // ——— obraz ———
        private const float KolY = 184f, KolH = 710f;
        /// <summary>
        /// Used both as the header font size on the wide board and as that board's inner padding.
        /// </summary>
        private const float PI = 26f;
        private const float MapaBok = 232f;                    // kwadrat
        /// <summary>
        /// Top of the map and chart on the wide board, measured down from the board's top edge.
        /// </summary>
        private const float WykY = 149f;
        private static readonly Vector4 Scena = new Vector4(960f, 700f, 560f, 170f);

        /// <summary>
        /// Set after building for tablet and phone layouts; Update enlarges touch areas once, on
        /// the next Stan tick while the frame is active.
        /// </summary>
        private bool dotykPo;

        // Grupa oryginalnej treści, wyciszana na czas nowego wyglądu.
        private CanvasGroup trescGrupa;
        /// <summary>
        /// Records that this component changed the CanvasGroup, so Zdejmij restores it only in that
        /// case.
        /// </summary>
        private bool trescUkryta;

        // ——— elementy nowe ———
        private TMP_Text tytul, tryb, pods;
        private TMP_Text plytaT, plytaPod, zapisT, stan, hint;
        private TMP_Text osL, osS, osP, ftpT;
        private TMP_Text odcT, odcPod, odcBrak;
        /// <summary>
        /// Created by BudujZapis and BudujSzeroki/BudujTelPoz; Stan updates their labels and
        /// availability every tick.
        /// </summary>
        private MenuNowe.GuzikUi gZapisz, gZapiszFit, gNie, gFit, gGrafika, gWyslij, gMenu, gRankingi;
        private RawImage mapa, wykres;
        private RouteShapeGraphic liniaCien, linia;
        /// <summary>
        /// Created once and reused for every ride and rebuild; HideAndDontSave keeps it out of the
        /// scene and out of saving.
        /// </summary>
        private Texture2D wykresTex;
        /// <summary>
        /// Index 0–5 matches the order of the Wiersz calls in Dane: distance, time, speed or pace,
        /// power or speed, heart rate, cadence.
        /// </summary>
        private readonly MenuNowe.WierszUi[] wiersze = new MenuNowe.WierszUi[6];
        private readonly TMP_Text[] statN = new TMP_Text[4], statW = new TMP_Text[4];
        /// <summary>
        /// strefyR and legendaR are emptied and refilled by Wykres, and odcR by Odcinki, each time
        /// Dane runs.
        /// </summary>
        private RectTransform strefyR, legendaR, odcR, odcZnaczek;
        /// <summary>
        /// Only the phone-landscape layout creates these scroll views; the wide layouts leave them
        /// null, and Dane and DebugPokaz check for that.
        /// </summary>
        private ScrollRect plytaScroll, zapisScroll;
        private RectTransform plytaTresc, zapisTresc; // właściwe treści przewijań
        /// <summary>
        /// Card grid settings written by BudujPlyte and read by Odcinki and UlozOdcinkiTel.
        /// </summary>
        private int odcKolumny = 4;
        private float odcKarta = 92f, odcOdstepY = 10f;

        private void Awake() { Ja = this; rep = GetComponent<RideReport>(); }
        private void OnDestroy() { if (Ja == this) Ja = null; }
        /// <summary>
        /// Removing the handler before adding it keeps a single subscription when the component is
        /// enabled again.
        /// </summary>
        private void OnEnable()
        {
            if (rep == null) rep = GetComponent<RideReport>();
            bridge = rep != null ? rep.bridge : null;
            if (bridge != null) { bridge.OnWpResult -= NaWyniku; bridge.OnWpResult += NaWyniku; }
        }
        private void OnDisable() { if (bridge != null) bridge.OnWpResult -= NaWyniku; }
        /// <summary>
        /// Ignores failed, empty or unparsable messages and lists with no items, so an empty server
        /// answer never wipes earlier results. A non-empty list replaces serwer. It resets
        /// wersjaPokazana and nastepny so that the next Update reruns Dane, which adds the ranks to
        /// the segment cards, and then Stan.
        /// </summary>
        private void NaWyniku(BridgeMsg m)
        {
            if (m == null || !m.ok || string.IsNullOrEmpty(m.segJson)) return;
            try
            {
                var r = JsonUtility.FromJson<SegRideResp>(m.segJson);
                if (r != null && r.items != null && r.items.Length > 0) { serwer = r.items; nastepny = 0f; wersjaPokazana = -1; }
            }
            catch (Exception e) { Debug.Log("[ekrany] raport segJson: " + e.Message); }
        }

        /// <summary>
        /// -1 means nothing has been shown yet, which forces Dane on the next Update.
        /// </summary>
        private int wersjaPokazana = -1;

        private void Update()
        {
            // The screen stays idle after a failure, while the new menus are off, or while the
            // report panel is not shown.
            if (awaria || !MenuNowe.Aktywne || rep == null || rep.panel == null || !rep.panel.activeInHierarchy) return;
            RectTransform strona = (RectTransform)rep.panel.transform;
            FormatMenu f = MenuNowe.Format;
            // Portrait phones get no new layer; removing it brings the original content back.
            if (f == FormatMenu.TelPion) { Zdejmij(); return; } // inny obraz, inne drzwi
            Vector2 cs = strona.rect.size;
            // Skips frames where the panel has not been laid out yet.
            if (cs.x < 10f || cs.y < 10f) return;

            // The desktop format ignores insets, and its size changes do not trigger a rebuild;
            // the frame is refitted further down instead.
            Vector4 ins = f == FormatMenu.InnyWymiar ? Vector4.zero : MenuNowe.InsetyBezpieczne(strona);
            bool oknoZmienione = f != FormatMenu.InnyWymiar &&
                (Mathf.Abs(cs.x - rozmiar.x) > 0.5f || Mathf.Abs(cs.y - rozmiar.y) > 0.5f || (ins - insetyZbudowane).sqrMagnitude > 1f);
            if (warstwa == null || f != fmt || oknoZmienione)
            {
                // Tear-down happens before building so that the old layer, the hidden content and
                // the moved field are all reset first. Any exception goes to Awaria, which sets
                // awaria permanently for this component.
                try { MenuNowe.ProbaAwarii("raport"); Zdejmij(); Buduj(strona, f, cs, ins); }
                catch (Exception e) { Awaria(e); return; }
                // Forces Dane after every rebuild, because all text objects are new.
                wersjaPokazana = -1;
            }
            // In the desktop format the layer stretches with the panel, so only the frame is
            // refitted to its new rect when the size changes by more than half a unit.
            if (fmt == FormatMenu.InnyWymiar)
            {
                Vector2 bw = warstwa.rect.size;
                if (bw.x > 10f && bw.y > 10f && (Mathf.Abs(bw.x - rozmiar.x) > 0.5f || Mathf.Abs(bw.y - rozmiar.y) > 0.5f))
                {
                    rozmiar = bw; MenuNowe.DopasujRame(rama, bw);
                }
            }

            if (rep.NowyWersja != wersjaPokazana)
            {
                // serwer is cleared only when a real version was shown before. After a rebuild
                // wersjaPokazana is -1, so results that are already stored survive. For example,
                // if version 3 was shown and rep now reports 4, serwer is cleared; if it was -1
                // after a rebuild, serwer is kept.
                if (wersjaPokazana >= 0 && rep.NowyWersja != wersjaPokazana) serwer = null; // nowa jazda
                wersjaPokazana = rep.NowyWersja;
                // A Dane failure is only logged and does not trigger Awaria. The version is
                // already marked as shown, so it is not retried until the next version.
                try { Dane(); } catch (Exception e) { Debug.LogWarning("[ekrany] raport: " + e); }
                // Forces Stan on this same frame, right after the new data.
                nastepny = 0f; // reszta (stan WP, krótki przerzut) zaraz po wyniku
            }
            if (Time.unscaledTime < nastepny) return;
            // Unscaled time keeps the quarter-second refresh running while the game's time scale
            // is zero.
            nastepny = Time.unscaledTime + 0.25f;
            try { Stan(); } catch (Exception e) { Debug.LogWarning("[ekrany] raport stan: " + e); }
            if (dotykPo && rama != null && rama.gameObject.activeInHierarchy)
            {
                dotykPo = false;
                // The count of enlarged buttons returned by PowiekszDotyk is only logged.
                int n = MenuNowe.PowiekszDotyk(rama, rama, 64f);
                Debug.Log("[ekrany] raport: pola dotyku powiększone przy " + n + " przyciskach");
            }
        }

        /// <summary>
        /// The feedback field is returned first because it sits inside the layer, and destroying
        /// the layer before that would destroy the field with it.
        /// </summary>
        private void Zdejmij()
        {
            OddajPole();
            if (warstwa != null) { UnityEngine.Object.Destroy(warstwa.gameObject); warstwa = null; rama = null; }
            // Makes the original content visible and clickable again, but only if Buduj hid it.
            if (trescUkryta && trescGrupa != null) { trescGrupa.alpha = 1f; trescGrupa.blocksRaycasts = true; trescGrupa.interactable = true; }
            trescUkryta = false;
            // Nulled so that Dane and DebugPokaz skip the scroll views of a destroyed layer.
            plytaScroll = zapisScroll = null; plytaTresc = zapisTresc = null;
        }
        private void Awaria(Exception e)
        {
            Debug.LogError("[ekrany] AWARIA raport: " + e);
            awaria = true;
            // A failure during clean-up is logged separately, and awaria stays set either way.
            try { Zdejmij(); } catch (Exception x) { Debug.LogError("[ekrany] AWARIA raport, sprzątanie: " + x); }
        }

        // ——— budowa ———
        private void Buduj(RectTransform strona, FormatMenu f, Vector2 cv, Vector4 ins)
        {
            // Stored first so that Update compares later frames against these exact values.
            fmt = f; insetyZbudowane = ins; rozmiar = cv;
            // Oryginalne delegaty jeszcze czytają swoje GameObjecty. Wyciszenie gałęzi trzyma je przy życiu,
            // a wyłączone raycasty nie pozwalają wciskać ukrytej treści.
            Transform tresc = strona.Find("Content");
            // Without a "Content" child nothing is hidden, and the new layer is simply drawn over
            // the panel.
            if (tresc != null)
            {
                trescGrupa = tresc.GetComponent<CanvasGroup>();
                // A CanvasGroup added here stays on the object after Zdejmij, which only resets
                // its alpha and flags.
                if (trescGrupa == null) trescGrupa = tresc.gameObject.AddComponent<CanvasGroup>();
                trescGrupa.alpha = 0f; trescGrupa.blocksRaycasts = false; trescGrupa.interactable = false; trescUkryta = true;
            }
            warstwa = MenuNowe.WarstwaNowa(strona, "RaportNowy");
            string opis;
            if (f == FormatMenu.InnyWymiar)
            {
                rozmiar = warstwa.rect.size;
                // Falls back to a 1920×1080 reference when the layer has no usable size yet.
                Vector2 rozmiarRaportu = rozmiar.x > 10f ? rozmiar : new Vector2(1920f, 1080f);
                MenuNowe.Tlo(warstwa, rozmiarRaportu, true, Scena);
                rama = MenuNowe.Rama(warstwa, rozmiarRaportu);
                // The desktop layout always uses the 1920 reference width and the fixed 852-wide
                // middle board.
                BudujSzeroki(rama, 1920f, true);
                opis = "komputer";
            }
            else
            {
                MenuNowe.Tlo(warstwa, cv, true, Scena);
                MenuNowe.NaCalyEkran(warstwa.Find("Tlo") as RectTransform);
                // Tablet uses the whole canvas. Phone landscape subtracts x and z of the insets
                // from the width, and y and w from the height.
                Vector2 pole = f == FormatMenu.Tablet ? cv : new Vector2(cv.x - ins.x - ins.z, cv.y - ins.y - ins.w);
                Vector4 k = f == FormatMenu.Tablet ? Vector4.zero : ins;
                // logW and logH are the frame size in layout units after scaling, and all later
                // positions use them.
                float skala = MenuNowe.SkalaFormatuPx(f, strona, pole);
                rama = MenuNowe.RamaFormatu(warstwa, cv, k, skala, out float logW, out float logH);
                if (f == FormatMenu.Tablet)
                {
                    // The 1080-high tablet layout is moved down by half of the extra height,
                    // floored and clamped to 0–58. For example, logH 1150 gives 35 and logH 1200
                    // gives 58.
                    RectTransform uklad = MenuNowe.Pusty(rama, "Uklad", 0f, Mathf.Clamp(Mathf.Floor((logH - 1080f) * 0.5f), 0f, 58f), logW, 1080f);
                    BudujSzeroki(uklad, logW, false);
                    opis = "tablet " + logW.ToString("0") + "×" + logH.ToString("0");
                }
                else
                {
                    // The larger horizontal inset, converted to layout units, sets the margin on
                    // both sides, so a notch on either side is avoided.
                    BudujTelPoz(rama, logW, logH, Mathf.Max(ins.x, ins.z) / skala);
                    opis = "telefon poziomo " + logW.ToString("0") + "×" + logH.ToString("0");
                }
                opis += " ×" + skala.ToString("0.00");
            }
            wersjaPokazana = -1;
            // Touch areas are enlarged only for the tablet and phone layouts.
            dotykPo = f != FormatMenu.InnyWymiar;
            Debug.Log("[ekrany] raport w nowym wyglądzie zbudowany (" + opis + "), płótno " + cv.x.ToString("0") + "×" + cv.y.ToString("0"));
        }

        /// <summary>
        /// Lays out the wide screen in reference units: header on top, six rows on the left, the
        /// run board in the middle and the save column on the right. W is the layout width.
        /// </summary>
        private void BudujSzeroki(RectTransform R, float W, bool komputer)
        {
            // ——— nagłówek (y 28–80) ———
            tytul = MenuNowe.Napis(R, "Tytul", "PODSUMOWANIE JAZDY", 64f, 44f, 1000f, 52f, 34f,
                MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Left);
            // The mode chip is placed from the right edge, so it follows the width passed in.
            var chip = MenuNowe.Skos(R, "Tryb", W - 252f, 48f, 188f, 44f, MenuNowe.Niebieski, MenuNowe.SkosDla(44f));
            tryb = MenuNowe.Napis(chip.transform, "T", "WOLNA JAZDA", 14f, 0f, 160f, 44f, 13f,
                Color.white, MenuNowe.Tytul, TextAlignmentOptions.Center);
            // The subtitle is centred in a 1200-wide box; Stan fills it with title, status and XP.
            pods = MenuNowe.Napis(R, "Pods", "", (W - 1200f) * 0.5f, 116f, 1200f, 26f, 15.5f,
                MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.Center);

            // ——— lewa kolumna: sześć wierszy ———
            string[] znaki = { "pin", "zegar", "wykres", "moc", "serce", "korba" };
            string[] podpisy = { "DYSTANS", "CZAS JAZDY", "ŚREDNIA PRĘDKOŚĆ", "ŚREDNIA MOC", "TĘTNO ŚREDNIE", "KADENCJA ŚREDNIA" };
            // Vertical gap between the six 106-high rows so they fill the 710 column: (710 − 636)
            // / 5 = 14.8.
            float w = (KolH - 6 * 106f) / 5f;
            // The child counts before and after the rows give MenuNowePochyl.Blok the range of
            // children that belong to this column.
            int lewePoStronie = R.childCount;
            for (int i = 0; i < 6; i++)
            {
                var wier = MenuNowe.WierszLiczby(R, "R" + i, znaki[i], podpisy[i], 64f, KolY + i * (106f + w),
                    424f, 106f, 0.95f, 0.82f, 0.86f);
                // Sizes are fixed after WierszLiczby so that these rows keep the same label and
                // value size.
                wier.n.fontSizeMax = 14f; wier.n.fontSize = 14f;
                wier.w.fontSizeMax = 23f; wier.w.fontSize = 23f; wier.w.fontStyle = FontStyles.Bold;
                wiersze[i] = wier;
            }
            MenuNowePochyl.Blok(R, "KolL", 64f, KolY, 424f, KolH, lewePoStronie, R.childCount, MenuNowePochyl.Rola.L);

            // ——— środek: płyta przebiegu (mapa 232 kwadratowa, wykres obok) ———
            float prawaK = W - 64f - 424f;
            // On desktop the middle board is a fixed 852 wide; on tablet it fills the gap between
            // x 540 and the right column minus 40. With W 1920 this gives 1432 − 40 − 540 = 852,
            // the same width.
            float srodekX = 540f;
            float srodekW = komputer ? 852f : prawaK - 40f - srodekX;
            RawImage plyta = MenuNowe.Plyta(R, "Przebieg", srodekX, KolY, srodekW, KolH, 0.95f, 0.93f, true);
            MenuNowePochyl.Zaloz(plyta.rectTransform, MenuNowePochyl.Rola.Plyta);
            BudujPlyte(plyta.transform, srodekW, PI, false);

            // ——— prawa kolumna: zapis, po zapisie, opinia ———
            lewePoStronie = R.childCount;
            RawImage zapis = MenuNowe.Plyta(R, "Zapis", prawaK, KolY, 424f, 592f, 0.95f, 0.93f, true);
            // Argument values for the wide layout; BudujZapis stacks its elements top-down
            // starting from these offsets and sizes.
            BudujZapis(zapis.transform, 22f, 380f, 48f, 8f, 13.5f,
                22f, 25f, 16f, 59f, 46f, 121f,
                12.5f, 16f, 24f, 66f, 107f);
            // The hint's top is the negated anchored y, and its height stretches down to 580
            // inside the 592-high save board, with a minimum of 20.
            hint.rectTransform.sizeDelta = new Vector2(380f, Mathf.Max(20f, 580f - -hint.rectTransform.anchoredPosition.y));
            // Placed at 790 with height 104, so it ends at 894, the same bottom as the 184 + 710
            // columns; the save board ends at 776.
            gMenu = MenuNowe.GuzikZnak(R, "MenuGlowne", null, "MENU GŁÓWNE", prawaK, 790f, 424f, 104f,
                MenuNowe.Lim, MenuNowe.Granat, 30f, () => rep.UiClose());
            gMenu.hover.jasnosc = 1.08f; gMenu.t.fontStyle = FontStyles.Bold;

            MenuNowePochyl.Blok(R, "KolP", prawaK, KolY, 424f, KolH, lewePoStronie, R.childCount, MenuNowePochyl.Rola.P);
        }

        /// <summary>
        /// Phone-landscape layout in logical units: FW and FH are the frame size, insL the side
        /// inset already divided by the scale.
        /// </summary>
        private void BudujTelPoz(RectTransform R, float FW, float FH, float insL)
        {
            // Komórki nie wchodzą w pokryty notch, proporcja obrazu nietknięta.
            float L = Mathf.Max(18f, 40f - insL);
            // A is the right edge and u the usable width between the two margins.
            float A = FW - L;
            float u = A - L;

            tytul = MenuNowe.TytulTel(R, "PODSUMOWANIE JAZDY", L, 600f);
            tryb = MenuNowe.ChipTel(R, A, "WOLNA JAZDA");
            // The subtitle is created but hidden, so Stan can still write to it without a null
            // check.
            pods = MenuNowe.Napis(R, "Pods", "", 0f, 0f, 10f, 10f, 14f, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.Left);
            pods.gameObject.SetActive(false);

            const float SrodekY = 76f;
            // Column height below the y 76 header with a 6-unit bottom margin, at least 320.
            float srodekH = Mathf.Max(320f, FH - 6f - SrodekY);
            const float WierszRef = 493f;
            // The middle board takes what remains after the 270-wide row column, the 330-wide save
            // column and two 16-unit gaps.
            float kolW = u - 270f - 330f - 32f;
            float srodekX = L, pracaX = L + 270f + 16f, prawaX = A - 330f;
            string[] podpisy = { "DYSTANS", "CZAS JAZDY", "ŚREDNIA PRĘDKOŚĆ", "ŚREDNIA MOC", "TĘTNO ŚREDNIE", "KADENCJA ŚREDNIA" };
            // Rows are designed for a height of 493 and only ever shrink. For example, srodekH 400
            // gives s ≈ 0.81, rows 53 high and a spacing of 60.
            float s = Mathf.Min(1f, srodekH / WierszRef);
            float wierszH = Mathf.Floor(66f * s), odstep = Mathf.Floor(74f * s);
            int lewePoStronie = R.childCount;
            for (int i = 0; i < 6; i++)
                wiersze[i] = MenuNowe.WierszTel(R, "R" + i, podpisy[i], srodekX, SrodekY + i * odstep, 270f, wierszH,
                    15f, 16f, 0.95f, 0.86f, 15f * s);
            // The block height spans five spacings plus the last row.
            MenuNowePochyl.Blok(R, "KolL", srodekX, SrodekY, 270f, 5f * odstep + wierszH, lewePoStronie, R.childCount, MenuNowePochyl.Rola.Srodek);

            // ——— praca ———
            RawImage plyta = MenuNowe.Plyta(R, "Przebieg", pracaX, SrodekY, kolW, srodekH, 0.95f, 0.93f, true);
            MenuNowePochyl.Zaloz(plyta.rectTransform, MenuNowePochyl.Rola.Srodek);
            // Pochylona płyta przewija w warstwie skośnej.
            plytaTresc = MenuNowe.Przewijana(plyta.transform, "Przewijanie", 0f, 4f, kolW, srodekH - 4f, out plytaScroll);
            plytaTresc.sizeDelta = new Vector2(0f, 874f);
            // The -4 offset cancels the viewport's 4-unit top offset, so the board content lines
            // up with the board itself.
            RectTransform plytaP = MenuNowe.Pusty(plytaTresc, "P", 0f, -4f, kolW, 878f);
            BudujPlyte(plytaP, kolW, 18f, true);

            // Leaves 70 units for MENU GŁÓWNE plus a 10-unit gap under the save board.
            float zapisH = srodekH - 70f - 10f; // MENU GŁÓWNE poniżej
            lewePoStronie = R.childCount;
            RawImage zapis = MenuNowe.Plyta(R, "Zapis", prawaX, SrodekY, 330f, zapisH, 0.95f, 0.93f, true);
            zapisTresc = MenuNowe.Przewijana(zapis.transform, "Przewijanie", 0f, 4f, 330f, zapisH - 4f, out zapisScroll);
            RectTransform zapisZ = MenuNowe.Pusty(zapisTresc, "Z", 0f, -4f, 330f, 700f);
            BudujZapis(zapisZ, 18f, 294f, 60f, 8f, 15f, 18f, 22f, 15f, 52f, 46f, 111f, 15f, 16f, 28f, 66f, 115f);
            // Scroll height is the hint's top + 40 hint height + 18 margin − 4 viewport offset, so
            // the end of the hint can be scrolled into view.
            float zapisKon = -hint.rectTransform.anchoredPosition.y;
            hint.rectTransform.sizeDelta = new Vector2(294f, 40f);
            zapisTresc.sizeDelta = new Vector2(0f, zapisKon + 40f + 18f - 4f);
            // The menu button sits at the bottom of the right column, directly under the save
            // board.
            gMenu = MenuNowe.GuzikZnak(R, "MenuGlowne", null, "MENU GŁÓWNE", prawaX, SrodekY + zapisH - 70f, 330f, 70f,
                MenuNowe.Lim, MenuNowe.Granat, 21.5f, () => rep.UiClose());
            gMenu.hover.jasnosc = 1.08f; gMenu.t.fontStyle = FontStyles.Bold;

            MenuNowePochyl.Blok(R, "KolP", prawaX, SrodekY, 330f, srodekH, lewePoStronie, R.childCount, MenuNowePochyl.Rola.Srodek);
        }

        /// <summary>
        /// Fills one run board of width PW with inner padding pi. The wide variant puts headers on
        /// one line; the phone variant stacks them and uses two rows of cards.
        /// </summary>
        private void BudujPlyte(Transform P, float PW, float pi, bool tel)
        {
            // Inner width between the left and right padding.
            float ptrZ = PW - 2 * pi;
            if (!tel)
            {
                // The subtitle's x is only a starting point; ZaNaglowkiem later moves it to 16
                // units after the header's measured text.
                plytaT = MenuNowe.Napis(P, "Naglowek", "PRZEBIEG JAZDY", pi, 24f, 420f, 34f, PI,
                    MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Left);
                plytaPod = MenuNowe.Napis(P, "Pod", "", pi + 300f, 32f, 480f, 24f, 16f,
                    MenuNowe.Lim, MenuNowe.Gruby, TextAlignmentOptions.Left);
            }
            else
            {
                plytaT = MenuNowe.Napis(P, "Naglowek", "PRZEBIEG JAZDY", pi, 20f, ptrZ, 28f, 22f,
                    MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Left);
                plytaPod = MenuNowe.Napis(P, "Pod", "", pi, 48f, ptrZ, 22f, 15f,
                    MenuNowe.Lim, MenuNowe.Gruby, TextAlignmentOptions.Left);
            }

            // ——— cztery karty: tel → dwa rzędy po dwie karty ———
            int kolumn = tel ? 2 : 4;
            // Card width splits the inner width by the column count minus the gaps. On desktop,
            // (800 − 30) / 4 = 192.5 for a board 852 wide with padding 26.
            float odst = tel ? 6f : 10f;
            float statWys = tel ? 50f : 64f;
            float statY = tel ? 85f : 71f;
            float kartaW = (ptrZ - odst * (kolumn - 1)) / kolumn;
            for (int i = 0; i < 4; i++)
            {
                // Cards fill row by row: with two columns, card 2 goes to the second row, first
                // column.
                float x = pi + (i % kolumn) * (kartaW + odst);
                float y = statY + (i / kolumn) * (statWys + odst);
                Image st = MenuNowe.Prost(P, "Stat" + i, x, y, kartaW, statWys, MenuNowe.Pole2, false);
                statN[i] = MenuNowe.Napis(st.transform, "N", "", tel ? 8f : 12f, tel ? 4f : 8f, kartaW - 16f, tel ? 17f : 18f, 12f,
                    MenuNowe.Podpis, MenuNowe.Tytul, TextAlignmentOptions.Left); statN[i].characterSpacing = 2f;
                statW[i] = MenuNowe.Napis(st.transform, "W", "", tel ? 8f : 12f, tel ? 19f : 26f, kartaW - 16f, tel ? 26f : 29f, tel ? 19f : 24f,
                    MenuNowe.Tekst, MenuNowe.Gruby, TextAlignmentOptions.Left); statW[i].fontStyle = FontStyles.Bold;
            }

            // ——— mapa i wykres ———
            float mapaY = tel ? 206f : WykY;
            // The chart starts right of the 232 square map plus a gap and runs to the right
            // padding.
            float wykX = pi + MapaBok + (tel ? 10f : 14f), wykW = PW - pi - wykX;

            Image mTlo = MenuNowe.Prost(P, "MapaTlo", pi, mapaY, MapaBok, MapaBok, new Color(0.020f, 0.043f, 0.118f), false);
            mapa = MenuNowe.Foto(mTlo.transform, "Foto", 0, 0, MapaBok, MapaBok);
            // The shadow line is added before the lime line, so it is drawn underneath; Dane gives
            // both the same path.
            liniaCien = Linia(mTlo.transform, "LiniaCien", new Color(0.020f, 0.043f, 0.118f, 0.86f), 6f);
            linia = Linia(mTlo.transform, "Linia", MenuNowe.Lim, 3.5f);
            MenuNowe.Obwodka(mTlo.transform, new Color(0.77f, 0.83f, 1f, 0.5f), 2f);

            Image wTlo = MenuNowe.Prost(P, "WykresTlo", wykX, mapaY, wykW, MapaBok, new Color(0.020f, 0.043f, 0.118f, 0.55f), false);
            wykres = MenuNowe.Foto(wTlo.transform, "Wykres", 0, 0, wykW, MapaBok);
            // FTP label box; Wykres moves it vertically to the FTP line and hides it for runs.
            Image ftpTlo = MenuNowe.Prost(wTlo.transform, "FtpTlo", 8f, 0f, 92f, 20f, new Color(0.020f, 0.043f, 0.118f, 0.82f), false);
            ftpT = MenuNowe.Napis(ftpTlo.transform, "T", "", 6f, 0f, 84f, 20f, 13f,
                MenuNowe.Tekst, MenuNowe.Gruby, TextAlignmentOptions.Left);

            // On phones the axis labels span the full inner width under map and chart; on wide
            // boards they span the chart only.
            float osXL = tel ? pi : wykX, osW = tel ? ptrZ : wykW;
            float osY = mapaY + MapaBok + (tel ? 6f : 6f);
            osL = MenuNowe.Napis(P, "OsL", "", osXL, osY, 160f, 20f, 13.5f, MenuNowe.Szary, MenuNowe.Gruby, TextAlignmentOptions.Left);
            osS = MenuNowe.Napis(P, "OsS", "", osXL + osW * 0.5f - 80f, osY, 160f, 20f, 13.5f, MenuNowe.Szary, MenuNowe.Gruby, TextAlignmentOptions.Center);
            osP = MenuNowe.Napis(P, "OsP", "", osXL + osW - 160f, osY, 160f, 20f, 13.5f, MenuNowe.Szary, MenuNowe.Gruby, TextAlignmentOptions.Right);

            // ——— pasek stref i legenda ———
            float legY = tel ? 478f : 421f;
            strefyR = MenuNowe.Pusty(P, "Strefy", pi, legY, ptrZ, 14f);
            legendaR = MenuNowe.Pusty(P, "Legenda", pi, legY + 24f, ptrZ, 52f);

            // ——— odcinki na czas ———
            odcKolumny = tel ? 2 : 4;
            odcKarta = tel ? 91f : 92f;
            odcOdstepY = 10f;
            float odY = tel ? 666f : 595f;
            // odN is the baseline of the segment header, placed above the card row at odY.
            float odN = tel ? odY - 60f : odY - 31f;
            float odSz = tel ? 15f : 13.5f;
            // A wide board narrower than 800 wraps the segment title and description into two
            // lines. For example, a tablet 1800 wide gives a middle board of 1312 − 580 = 732.
            bool plytaWaska = !tel && PW < 800f;
            odcZnaczek = MenuNowe.Skos(P, "OdcZnaczek", pi, odN + 8f, 20f, 7f,
                MenuNowe.Lim, MenuNowe.SkosDla(7f) + 1f).rectTransform;
            odcT = plytaWaska
                ? MenuNowe.Napis(P, "OdcT", "ODCINKI NA CZAS", pi + 32f, odN - 11f, 140f, 42f, odSz,
                    MenuNowe.Podpis, MenuNowe.Tytul, TextAlignmentOptions.Left, true)
                : MenuNowe.Napis(P, "OdcT", "ODCINKI NA CZAS", pi + 32f, odN - 2f, 250f, 24f, odSz,
                    MenuNowe.Podpis, MenuNowe.Tytul, TextAlignmentOptions.Left);
            odcT.characterSpacing = 3f;
            odcPod = tel
                ? MenuNowe.Napis(P, "OdcPod", "Twoje czasy i miejsca w rankingu każdego odcinka.", pi, odN + 29f,
                    ptrZ - 60f, 24f, 15f, MenuNowe.Jasny, MenuNowe.Gruby, TextAlignmentOptions.Left)
                : plytaWaska
                    ? MenuNowe.Napis(P, "OdcPod", "Twoje czasy i miejsca w rankingu każdego odcinka.", pi + 205f, odN - 11f,
                        ptrZ - 205f - 160f, 42f, 15.5f, MenuNowe.Jasny, MenuNowe.Gruby, TextAlignmentOptions.Left, true)
                    : MenuNowe.Napis(P, "OdcPod", "Twoje czasy i miejsca w rankingu każdego odcinka.", pi + 210f + 32f, odN - 2f,
                        ptrZ - 252f - 160f, 24f, 15.5f, MenuNowe.Jasny, MenuNowe.Gruby, TextAlignmentOptions.Left);
            if (plytaWaska) odcPod.lineSpacing = -8f;

            // Right-aligned against the inner padding; shown or hidden by Odcinki.
            gRankingi = MenuNowe.GuzikZnak(P, "Rankingi", "puchar", "RANKINGI", PW - pi - (tel ? 150f : 150f), odN - 7f, tel ? 150f : 150f, 34f,
                MenuNowe.Oliwka, Color.white, tel ? 11.5f : 11.5f, () => OtworzRankingi());
            // Room for two rows of cards on phones and one row of four on wide boards.
            odcR = MenuNowe.Pusty(P, "Odcinki", pi, odY, ptrZ, tel ? 2 * odcKarta + odcOdstepY : odcKarta);
            // Shares the card area and shows a message when no table is drawn.
            odcBrak = MenuNowe.Napis(P, "OdcBrak", "", pi, odY, ptrZ, 92f, 16f,
                MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.Left, true);
        }

        /// <summary>
        /// Stacks the save column top-down: a running y is advanced by the height of each button
        /// plus a gap. bw and bh are the button size, oh the feedback field height and ww the send
        /// button width.
        /// </summary>
        private void BudujZapis(Transform Z, float zi, float bw, float bh, float bg, float kroj,
            float nY, float nKroj, float sKroj, float sY, float sH,
            float y, float pgKroj, float pgOdstep, float pgWys, float oh, float ww)
        {
            zapisT = MenuNowe.Napis(Z, "Naglowek", "ZAPIS JAZDY", zi, nY, bw, nKroj * 1.3f, nKroj,
                MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Left);            stan = MenuNowe.Napis(Z, "Stan", "", zi, sY, bw, sH, sKroj,
                MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.TopLeft, true);
            // Meta is read at click time. While the original continue button is active, the first
            // two buttons continue or end the ride instead of saving.
            gZapisz = MenuNowe.GuzikZnak(Z, "Zapisz", "ptaszek", "ZAPISZ W LIDZE", zi, y, bw, bh, MenuNowe.Lim, MenuNowe.Granat, kroj,
                () => { if (Meta) rep.UiContinue(); else rep.UiSaveToBramevel(); }); gZapisz.hover.jasnosc = 1.1f;
            y += bh + bg;
            gZapiszFit = MenuNowe.GuzikZnak(Z, "ZapiszFit", "pobierz", "ZAPISZ + EKSPORTUJ FIT", zi, y, bw, bh, MenuNowe.Niebieski, Color.white, kroj,
                () => { if (Meta) rep.UiEndRide(); else rep.UiSaveAndExport(); });
            y += bh + bg;
            gNie = MenuNowe.GuzikZnak(Z, "NieZapisuj", null, "NIE ZAPISUJ", zi, y, bw, bh, MenuNowe.Oliwka, Color.white, kroj,
                () => rep.UiDiscard());
            // Section headers use pgOdstep above them and pgWys for their own height.
            y += bh + pgOdstep;
            MenuNowe.Sekcja(Z, "PO ZAPISIE", zi, y, bw, pgKroj);
            y += pgWys;
            gFit = MenuNowe.GuzikZnak(Z, "Fit", "pobierz", "EKSPORTUJ TRENING .FIT", zi, y, bw, bh, MenuNowe.Niebieski, Color.white, kroj,
                () => rep.UiExportFit());
            y += bh + bg;
            gGrafika = MenuNowe.GuzikZnak(Z, "Grafika", "udostepnij", "WYGENERUJ GRAFIKĘ", zi, y, bw, bh, MenuNowe.Niebieski, Color.white, kroj,
                () => rep.UiGrafika());
            y += bh + pgOdstep;
            MenuNowe.Sekcja(Z, "PODZIEL SIĘ OPINIĄ", zi, y, bw, pgKroj);
            y += pgWys;
            // The feedback field takes the row width minus the send button and an 8-unit gap.
            PrzeniesPole(Z, zi, y, bw - ww - 8f, oh);
            gWyslij = MenuNowe.GuzikZnak(Z, "Wyslij", null, "WYŚLIJ", zi + bw - ww, y, ww, oh, MenuNowe.Niebieski, Color.white, kroj,
                () => rep.UiSendFeedback(), null, 12f);
            y += oh + 8f;
            // The hint's final height is set by the caller after this returns.
            hint = MenuNowe.Napis(Z, "Hint", "", zi, y, bw, 40f, 13f,
                MenuNowe.Szary, MenuNowe.Tekstowy, TextAlignmentOptions.TopLeft, true);
        }

        // ——— pomoce ———
        private bool Tel => fmt == FormatMenu.TelPoz;
        /// <summary>
        /// Mirrors the original continue button, which switches the labels and actions of the first
        /// two save buttons.
        /// </summary>
        private bool Meta => rep.continueBtn != null && rep.continueBtn.activeSelf;

        private static RouteShapeGraphic Linia(Transform rodzic, string nazwa, Color c, float grubosc)
        {
            // The line graphic covers the whole map square with stretch on, so the path fills the
            // square.
            RouteShapeGraphic s = MenuNowe.Pusty(rodzic, nazwa, 0, 0, MapaBok, MapaBok).gameObject.AddComponent<RouteShapeGraphic>();
            s.stretch = true; s.thickness = grubosc; s.color = c; s.raycastTarget = false;
            s.markerRadius = 0f; s.progress = -1f; // bez startu i celu, kolor linii jest jedyny
            return s;
        }

        // Stan pola opinii sprzed przeniesienia: rodzic, indeks, kotwice, i to, co zastąpił
        // nasz wygląd (tło skośne, obszar tekstu, czcionki pola i placeholdera,
        // kolory kursora i zaznaczenia).
        private PoleStan pole;

        /// <summary>
        /// The ma* flags record which optional parts existed on the field, so OddajPole restores
        /// only those parts.
        /// </summary>
        private class PoleStan
        {
            public Transform rodzic;
            public int indeks;
            public Vector2 aMin, aMax, piv, poz, roz;
            public Color tloKolor;
            public float tloSkos, tloMax;
            public bool maTlo;
            public Vector2 obMin, obMax;
            public bool maObszar;
            public TMP_FontAsset tKroj;
            public float tRozmiar, tOdstep;
            public Color tKolor;
            public TextWrappingModes tZaw;
            public TextAlignmentOptions tWyr;
            public bool maT;
            public string pTekst;
            public TMP_FontAsset pKroj;
            public float pRozmiar;
            public Color pKolor;
            public FontStyles pStyl;
            public TextWrappingModes pZaw;
            public TextAlignmentOptions pWyr;
            public bool maP;
            public Color karetka, zaznaczenie;
        }

        /// <summary>
        /// Moves the report's feedback field into this layout and restyles it. The snapshot is
        /// taken only on the first call, because pole is never reset, so every return goes back to
        /// the state before the first move.
        /// </summary>
        private void PrzeniesPole(Transform rodzic, float x, float y, float w, float h)
        {
            TMP_InputField iff = rep.feedbackInput;
            // Without a feedback field the row stays empty apart from the send button.
            if (iff == null) return;
            RectTransform prt = (RectTransform)iff.transform;
            if (pole == null)
            {
                var s = new PoleStan { rodzic = prt.parent, indeks = prt.GetSiblingIndex(),
                    aMin = prt.anchorMin, aMax = prt.anchorMax, piv = prt.pivot, poz = prt.anchoredPosition, roz = prt.sizeDelta };
                Transform tl = prt.Find("SlantBg"); UiSlantRect sk = tl != null ? tl.GetComponent<UiSlantRect>() : null;
                if (sk != null) { s.maTlo = true; s.tloKolor = sk.color; s.tloSkos = sk.skewDeg; s.tloMax = sk.maxSkew; }
                RectTransform oz = prt.Find("Text Area") as RectTransform;
                if (oz != null) { s.maObszar = true; s.obMin = oz.offsetMin; s.obMax = oz.offsetMax; }
                TMP_Text tx = iff.textComponent;
                if (tx != null) { s.maT = true; s.tKroj = tx.font; s.tRozmiar = tx.fontSize; s.tOdstep = tx.lineSpacing;
                    s.tKolor = tx.color; s.tZaw = tx.textWrappingMode; s.tWyr = tx.alignment; }
                TMP_Text ph = iff.placeholder as TMP_Text;
                if (ph != null) { s.maP = true; s.pTekst = ph.text; s.pKroj = ph.font; s.pRozmiar = ph.fontSize;
                    s.pKolor = ph.color; s.pStyl = ph.fontStyle; s.pZaw = ph.textWrappingMode; s.pWyr = ph.alignment; }
                s.karetka = iff.caretColor; s.zaznaczenie = iff.selectionColor;
                pole = s;
            }
            // Keeping local values lets EventUi.TopLeft place the field in the new parent's
            // coordinates.
            prt.SetParent(rodzic, false);
            EventUi.TopLeft(prt, x, y, w, h);
            Transform t = prt.Find("SlantBg"); UiSlantRect sk2 = t != null ? t.GetComponent<UiSlantRect>() : null;
            // The skew limit is recomputed from the new height h.
            if (sk2 != null) { sk2.color = new Color(0.36f, 0.478f, 0.071f, 0.92f); sk2.skewDeg = 45f; sk2.maxSkew = MenuNowe.SkosDla(h); }
            RectTransform oz2 = prt.Find("Text Area") as RectTransform;
            if (oz2 != null) { oz2.offsetMin = new Vector2(16f, 8f); oz2.offsetMax = new Vector2(-16f, -8f); }
            TMP_Text tx2 = iff.textComponent;
            if (tx2 != null) { tx2.font = MenuNowe.Tekstowy; tx2.fontSize = 14.5f; tx2.color = Color.white;
                tx2.lineSpacing = 6f; tx2.textWrappingMode = TextWrappingModes.Normal;
                tx2.alignment = TextAlignmentOptions.TopLeft; }
            TMP_Text ph2 = iff.placeholder as TMP_Text;
            if (ph2 != null) { ph2.text = "Co byś zmienił?"; ph2.font = MenuNowe.Gruby; ph2.fontSize = 14.5f;
                ph2.color = new Color(1f, 1f, 1f, 0.72f); ph2.fontStyle = FontStyles.Normal;
                ph2.textWrappingMode = TextWrappingModes.Normal; ph2.alignment = TextAlignmentOptions.TopLeft; }
            iff.caretColor = MenuNowe.Lim; iff.selectionColor = new Color(0.792f, 0.965f, 0.012f, 0.3f);
        }

        /// <summary>
        /// Does nothing if the field was never moved, has no recorded parent, or is already back
        /// under that parent.
        /// </summary>
        private void OddajPole()
        {
            TMP_InputField iff = rep != null ? rep.feedbackInput : null;
            PoleStan s = pole;
            if (iff == null || s == null || s.rodzic == null) return;
            RectTransform prt = (RectTransform)iff.transform;
            if (prt.parent == s.rodzic) return;
            prt.SetParent(s.rodzic, false);
            // The parent may now have fewer children. For example, a saved index 5 with 3 children
            // becomes 2.
            prt.SetSiblingIndex(Mathf.Min(s.indeks, s.rodzic.childCount - 1));
            prt.anchorMin = s.aMin; prt.anchorMax = s.aMax; prt.pivot = s.piv; prt.anchoredPosition = s.poz; prt.sizeDelta = s.roz;
            Transform t = prt.Find("SlantBg"); UiSlantRect sk = t != null ? t.GetComponent<UiSlantRect>() : null;
            if (sk != null && s.maTlo) { sk.color = s.tloKolor; sk.skewDeg = s.tloSkos; sk.maxSkew = s.tloMax; }
            RectTransform oz = prt.Find("Text Area") as RectTransform;
            if (oz != null && s.maObszar) { oz.offsetMin = s.obMin; oz.offsetMax = s.obMax; }
            TMP_Text tx = iff.textComponent;
            if (tx != null && s.maT) { tx.font = s.tKroj; tx.fontSize = s.tRozmiar; tx.lineSpacing = s.tOdstep;
                tx.color = s.tKolor; tx.textWrappingMode = s.tZaw; tx.alignment = s.tWyr; }
            TMP_Text ph = iff.placeholder as TMP_Text;
            if (ph != null && s.maP) { ph.text = s.pTekst; ph.font = s.pKroj; ph.fontSize = s.pRozmiar;
                ph.color = s.pKolor; ph.fontStyle = s.pStyl; ph.textWrappingMode = s.pZaw; ph.alignment = s.pWyr; }
            iff.caretColor = s.karetka; iff.selectionColor = s.zaznaczenie;
            Debug.Log("[ekrany] raport: pole opinii wróciło do dotychczasowej treści");
        }

        /// <summary>
        /// Opens the rankings only when a route id and the screen both exist. The report title is
        /// used as the heading, with the upper-cased id as a fallback.
        /// </summary>
        private void OtworzRankingi()
        {
            SegmentsClient cli = SegmentsBootstrap.Client;
            string tid = cli != null ? cli.CurrentRouteId() : "";
            if (SegmentsBootstrap.Screen != null && tid.Length > 0)
                SegmentsBootstrap.Screen.Open(tid, rep.title != null ? rep.title.text : tid.ToUpperInvariant());
        }

        /// <summary>
        /// Clamps negative values to 0, converts metres to kilometres and formats invariantly, then
        /// swaps in a decimal comma. For example, 12345 m with "0.0" gives "12,3".
        /// </summary>
        private static string Km(float m, string fmt = "0.0")
        {
            return (Mathf.Max(0f, m) / 1000f).ToString(fmt, CultureInfo.InvariantCulture).Replace('.', ',');
        }

        /// <summary>
        /// Returns the catalog entry whose routeIndex equals the route manager's selected index, or
        /// null when there is no catalog or no match.
        /// </summary>
        private RouteEntry Trasa()
        {
            RouteManager rm = rep.routes;
            RouteCatalog kat = rm != null ? rm.GetComponent<RouteCatalog>() : null;
            if (kat == null || kat.entries == null) return null;
            foreach (RouteEntry e in kat.entries)
                if (e != null && e.routeIndex == rm.Selected) return e;
            return null;
        }

        // Wszystko z obecnej ścieżki podsumowania (ta sama co wysyłka i grafika udostępnienia).
        private void Dane()
        {
            // Nothing is drawn until the report holds a result; Update still marks the version as
            // shown.
            BridgeMsg w = rep.NowyWynik;
            if (w == null) return;

            bool bieg = DyscyplinaGry.TrybBiegu(w.sport);
            // A missing FTP defaults to 200, and any stored value below 50 is also treated as 200.
            float ftp = PlayerPrefs.GetFloat("bramevel.ftp", 200f);
            if (ftp < 50f) ftp = 200f;
            // m/s × 3.6 gives km/h. For example, 20000 m in 2400 s is 8.33 m/s, or 30 km/h; times
            // up to 0.5 s give 0.
            float predkosc = w.timeSec > 0.5f ? w.distanceM / w.timeSec * 3.6f : 0f;

            tytul.text = bieg ? "PODSUMOWANIE BIEGU" : "PODSUMOWANIE JAZDY";
            zapisT.text = bieg ? "ZAPIS BIEGU" : "ZAPIS JAZDY";

            // Runs show distance with two decimals, rides with one.
            Wiersz(0, "DYSTANS", Km(w.distanceM, bieg ? "0.00" : "0.0") + " km", "");
            Wiersz(1, bieg ? "CZAS BIEGU" : "CZAS JAZDY", MenuNowe.Czas(w.timeSec), "");
            // Runs show pace and speed in rows 2 and 3; rides show speed and power, with W/kg as
            // the side note when known.
            if (bieg)
            {
                Wiersz(2, "ŚREDNIE TEMPO", HudV3Controller.Tempo(w.timeSec > 0.5f ? w.distanceM / w.timeSec : 0f) + " /km", "", "zegar");
                Wiersz(3, "ŚREDNIA PRĘDKOŚĆ", MenuNowe.L1(predkosc) + " km/h", "", "wykres");
            }
            else
            {
                Wiersz(2, "ŚREDNIA PRĘDKOŚĆ", MenuNowe.L1(predkosc) + " km/h", "", "wykres");
                Wiersz(3, "ŚREDNIA MOC", w.avgW + " W", w.wkg > 0 ? MenuNowe.L1(w.wkg) + " W/kg" : "", "moc");
            }
            // Without heart-rate data the value is a dash and the note says no heart-rate monitor.
            Wiersz(4, "TĘTNO ŚREDNIE", w.avgHr > 0 ? w.avgHr + " bpm" : "–", w.avgHr > 0 ? "" : "brak pulsometru");
            Wiersz(5, bieg ? "KADENCJA" : "KADENCJA ŚREDNIA", w.avgCadence > 0 ? w.avgCadence + (bieg ? " kroków/min" : " rpm") : "–", "");

            if (bieg)
            {
                // For runs the first card shows the best 10-sample speed as a pace, or a dash when
                // it is not above 0.3 m/s.
                float naj = Najszybciej(rep.NowyPredkosc);
                Stat(0, "NAJSZYBCIEJ", naj > 0.3f ? HudV3Controller.Tempo(naj) + " /km" : "–");
            }
            else Stat(0, "MAX MOC", w.maxW + " W");
            Stat(1, "TĘTNO MAX", w.maxHr > 0 ? w.maxHr + " bpm" : "–");
            Stat(2, "ENERGIA", MenuNowe.Tys(rep.NowyKcal) + " kcal");
            Stat(3, "PRZEWYŻSZENIE", Mathf.RoundToInt(Mathf.Max(0, w.ascentM)) + " m");

            plytaT.text = bieg ? "PRZEBIEG BIEGU" : "PRZEBIEG JAZDY";
            plytaPod.text = bieg ? "tempo w kolorach stref"
                : "moc w kolorach stref · FTP " + Mathf.RoundToInt(ftp) + " W";
            ZaNaglowkiem();
            RouteEntry tr = Trasa();
            Vector2[] sciezka = null;
            // The map is shown only when CropMap succeeds with at least two path points. Otherwise
            // the map is cleared and a null path empties both lines.
            if (tr != null && tr.CropMap(1f, 0.08f, out Texture tt, out Rect uv, out sciezka) && sciezka != null && sciezka.Length > 1)
            { mapa.texture = tt; mapa.uvRect = uv; mapa.color = Color.white; }
            else { mapa.color = Color.clear; sciezka = null; } // bez płótna nie maluję kształtu
            liniaCien.SetShape(sciezka);
            linia.SetShape(sciezka);

            Wykres(bieg, ftp);
            Odcinki(bieg);
            // New data resets both scroll views to the top and stops any ongoing fling.
            if (plytaScroll != null) { plytaTresc.anchoredPosition = Vector2.zero; plytaScroll.velocity = Vector2.zero; }
            if (zapisScroll != null) { zapisTresc.anchoredPosition = Vector2.zero; zapisScroll.velocity = Vector2.zero; }
        }

        /// <summary>
        /// Only the wide layouts place subtitles beside headers; phone headers are stacked.
        /// </summary>
        private void ZaNaglowkiem()
        {
            if (Tel) return;
            Za(plytaT, plytaPod, 16f);
            Za(odcT, odcPod, 16f);
        }

        /// <summary>
        /// Puts obok 16 units after the visible text of glowny: its x plus the text's left bound
        /// plus its width. Skips unmeasured text (width ≤ 1) and moves that are 0.5 or smaller.
        /// </summary>
        private static void Za(TMP_Text glowny, TMP_Text obok, float odstep)
        {
            if (glowny == null || obok == null) return;
            glowny.ForceMeshUpdate();
            float sz = glowny.textBounds.size.x;
            if (sz <= 1f) return;
            RectTransform gl = glowny.rectTransform, r = obok.rectTransform;
            float x = gl.anchoredPosition.x + glowny.textBounds.min.x + sz + odstep;
            if (Mathf.Abs(r.anchoredPosition.x - x) > 0.5f) r.anchoredPosition = new Vector2(x, r.anchoredPosition.y);
        }

        private void Wiersz(int i, string podpis, string wartosc, string dopisek, string znak = null)
        {
            // Labels are written only on change. Phone rows have no icon or side note, so those
            // parameters are ignored there.
            MenuNowe.WierszUi c = wiersze[i];
            if (c.n.text != podpis) c.n.text = podpis;
            if (Tel) { MenuNowe.UstawWierszTel(c, wartosc); return; }
            if (znak != null) c.ik.sprite = MenuNoweZnaki.Daj(znak);
            MenuNowe.UstawWiersz(c, wartosc, dopisek);
        }
        private void Stat(int i, string n, string w) { statN[i].text = n; statW[i].text = w; }

        // Najszybsza średnia krocząca z 10 próbek.
        private static float Najszybciej(float[] v)
        {
            // Keeps a running sum of the last 10 values and tracks its best average from index 9
            // on. For example, nine values of 2 followed by ten values of 4 peak at 4.0 when i =
            // 18. Fewer than 10 samples give 0.
            if (v == null || v.Length < 10) return 0f;
            float suma = 0f, naj = 0f;
            for (int i = 0; i < v.Length; i++)
            {
                suma += v[i];
                if (i >= 10) suma -= v[i - 10];
                if (i >= 9 && suma / 10f > naj) naj = suma / 10f;
            }
            return naj;
        }

        // ——— wykres mocy/prędkości w kolorach stref ———
        private void Wykres(bool bieg, float ftp)
        {
            // The sample count comes from the power array. Runs plot speed converted to km/h, and
            // speed entries missing past the end of their array become 0.
            float[] probki = rep.NowyMoc; // już proste 1 Hz
            float[] zrodlo = rep.NowyPredkosc;
            List<FitWriter.Sample> odl = rep.NowyProbki;
            int n = probki != null ? probki.Length : 0;
            float[] zakres = new float[n];
            for (int i = 0; i < n; i++)
                zakres[i] = bieg ? (zrodlo != null && i < zrodlo.Length ? zrodlo[i] * 3.6f : 0f) : probki[i];

            // Oś dystansu tylko z dystansu zapisanego, a gdy zapisu nie ma (test FTP),
            // oś czasu.
            float calo = 0f;
            // Total distance is the largest recorded distance among the first n samples.
            if (odl != null)
                for (int i = 0; i < odl.Count && i < n; i++) if (odl[i].dist > calo) calo = odl[i].dist;
            // The distance axis needs more than 100 m and distance records for every plotted
            // sample; otherwise the time axis is used.
            bool dystOk = calo > 100f && odl != null && odl.Count >= n;

            // Fixed pixel size of the chart texture, created on first use only.
            const int W = 1108, Wy = 464;
            if (wykresTex == null)
                wykresTex = new Texture2D(W, Wy, TextureFormat.RGBA32, false)
                {
                    name = "raport2_wykres",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                    hideFlags = HideFlags.HideAndDontSave
                };

            // New Color32 values are fully transparent, so columns without bars stay see-through.
            Color32[] px = new Color32[W * Wy];
            float[] sl = new float[W]; int[] zl = new int[W];
            // Each sample goes into one of 1108 columns by its share of total distance or of
            // elapsed samples. After the first sample, those with no distance are skipped. For
            // example, without distance and with n = 1000, sample 500 lands in column 554.
            for (int i = 0; i < n; i++)
            {
                if (dystOk && i > 0 && odl[i].dist <= 0f) continue;
                int k = Mathf.Clamp((int)((dystOk ? odl[i].dist / calo : (float)i / Mathf.Max(1f, n - 1)) * W), 0, W - 1);
                sl[k] += zakres[i]; zl[k]++;
            }
            float staly = 0f;
            // Columns are averaged, and empty columns repeat the last filled value; leading empty
            // columns stay 0.
            for (int k = 0; k < W; k++)
            {
                if (zl[k] > 0) { sl[k] /= zl[k]; staly = sl[k]; } else sl[k] = staly;
            }
            // The vertical scale is 1.6 × FTP for rides and 16 km/h for runs, raised to 1.08 × the
            // 98th percentile. For example, FTP 200 gives 320, and a 98th-percentile power of 350
            // raises it to 378.
            float skala = bieg ? 16f : ftp * 1.6f; // bieg nie ma ftp: stała skala
            if (n > 0)
            {
                float[] kop = (float[])zakres.Clone(); Array.Sort(kop);
                skala = Mathf.Max(skala, kop[Mathf.Clamp(Mathf.RoundToInt(0.98f * (n - 1)), 0, n - 1)] * 1.08f);
            }
            // Bars start at texture row 0, the bottom row in Unity textures; a single sample draws
            // no bars.
            if (n > 1)
            {
                for (int k = 0; k < W; k++)
                {
                    float P = sl[k];
                    // A value of 200 with a scale of 320 gives a bar 290 pixels high, coloured by
                    // the zone of that column's average.
                    int w = Mathf.Clamp(Mathf.RoundToInt(P / skala * Wy), 0, Wy);
                    Color32 col = Kolor(bieg, P, ftp);
                    for (int y = 0; y < w; y++) px[y * W + k] = col;
                }
            }
            if (!bieg)
            {
                // Clamping to 1…462 keeps the three-row line, from py − 1 to py + 1, inside the
                // texture; it is drawn in dashes 12 columns long.
                int py = Mathf.Clamp(Mathf.RoundToInt(ftp / skala * Wy), 1, Wy - 2);
                Color32 linia = new Color32(238, 242, 255, 205);
                for (int k = 0; k < W; k++)
                    if ((k / 12) % 2 == 0) for (int d = -1; d <= 1; d++) px[(py + d) * W + k] = linia;
                // etykieta ftp przy linii
                ((RectTransform)ftpT.transform.parent).anchoredPosition = new Vector2(8f,
                    -Mathf.Clamp(MapaBok - py / (float)Wy * MapaBok - 24f, 0f, MapaBok - 20f));
                ftpT.text = "FTP " + Mathf.RoundToInt(ftp) + " W";
            }
            ((RectTransform)ftpT.transform.parent).gameObject.SetActive(!bieg);

            wykresTex.SetPixels32(px); wykresTex.Apply(false);
            wykres.texture = wykresTex; wykres.uvRect = new Rect(0f, 0f, 1f, 1f); wykres.color = Color.white;

            // The axis labels show 0, half and full distance, or 0, half and full sample count
            // formatted as time.
            if (dystOk) { osL.text = "0 km"; osS.text = Km(calo * 0.5f, "0.0") + " km"; osP.text = Km(calo, "0.0") + " km"; }
            else { osL.text = "0:00"; osS.text = MenuNowe.Czas(n * 0.5f); osP.text = MenuNowe.Czas(n); }

            // ——— pasek stref ———
            int strefy = bieg ? 6 : HudNowy.StrefaKolor.Length;
            float[] zliczone = new float[strefy];
            // Counts samples per zone; Strefa clamps the index so every sample lands in a valid
            // zone.
            for (int i = 0; i < n; i++) zliczone[Strefa(bieg, zakres[i], ftp)]++;

            for (int i = strefyR.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(strefyR.GetChild(i).gameObject);
            for (int i = legendaR.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(legendaR.GetChild(i).gameObject);
            float sW = strefyR.sizeDelta.x, ux = 0f;
            for (int z = 0; z < strefy; z++)
            {
                if (zliczone[z] <= 0f || n <= 0) continue;
                // Each zone's width is its share of samples; the extra 0.5 overlaps neighbours so
                // no seams show.
                float sw = zliczone[z] / n * sW;
                MenuNowe.Prost(strefyR, "Z" + z, ux, 0, sw + 0.5f, 14f, KolorStrefy(bieg, z), false);
                ux += sw;
            }
            // legenda płynąca, żeby pas stref się nie wypychał
            float lW = legendaR.sizeDelta.x, lx = 0f, ly = 0f;
            for (int z = 0; z < strefy; z++)
            {
                if (zliczone[z] <= 0f) continue;
                string nazwa = bieg ? LiveGraph.RunZoneNames[z].Replace('–', '-') : HudNowy.StrefaNazwa[z];
                // Minutes assume one sample per second, rounded and at least 1. For example, 170
                // samples show as 3 min.
                TMP_Text l = MenuNowe.Napis(legendaR, "L" + z, "Z" + (z + 1) + " " + nazwa + " · " +
                    Mathf.Max(1, Mathf.RoundToInt(zliczone[z] / 60f)) + " min", 0f, 0, lW - 18f, 22f, 14f,
                    MenuNowe.Jasny, MenuNowe.Gruby, TextAlignmentOptions.Left);
                l.enableAutoSizing = false; l.fontSize = 14f; l.overflowMode = TextOverflowModes.Overflow; l.ForceMeshUpdate();
                // Uses the measured text width, or the preferred width when nothing was measured,
                // capped at the box width.
                float lszer = Mathf.Min(lW - 18f, l.textBounds.size.x > 1f ? l.textBounds.size.x : l.preferredWidth);
                if (lx > 0f && lx + 18f + lszer > lW + 0.5f) { lx = 0f; ly += 24f; }
                MenuNowe.Prost(legendaR, "K" + z, lx, ly + 3f, 12f, 12f, KolorStrefy(bieg, z), false);
                EventUi.TopLeft(l.rectTransform, lx + 18f, ly - 2f, lszer + 4f, 22f);
                lx += 18f + lszer + 16f;
            }
            // The legend's height follows the number of wrapped lines and drives the phone layout
            // below it.
            float legH = ly + 18f;
            legendaR.sizeDelta = new Vector2(lW, legH);
            if (Tel) UlozOdcinkiTel(legH);
        }

        // ——— telefon poziomo: odcinki i rankingi schodzą razem z legendą stref ———
        private void UlozOdcinkiTel(float legH)
        {
            // Top of the segment header on phones: the legend's top plus its height plus a 14-unit
            // gap, all measured downward.
            float n = -legendaR.anchoredPosition.y + legH + 14f; // y od góry płyty: pod legendą + odstęp
            Y(odcZnaczek, n + 8f);
            Y(odcT.rectTransform, n - 2f);
            Y(odcPod.rectTransform, n + 29f);
            Y(gRankingi.tlo.rectTransform, n - 7f);
            float o = n + 60f;
            Y(odcR, o);
            Y(odcBrak.rectTransform, o);
            // Content must reach two card rows plus 22. It is never shorter than the viewport, so
            // the view cannot scroll when everything fits.
            float zaw = o + 2f * odcKarta + odcOdstepY + 22f;
            if (plytaTresc != null)
                plytaTresc.sizeDelta = new Vector2(0f, Mathf.Max(zaw - 4f, ((RectTransform)plytaScroll.transform).rect.height));
        }
        /// <summary>
        /// Sets a top-down offset as a negative anchored y and keeps x.
        /// </summary>
        private static void Y(RectTransform rt, float y) { if (rt != null) rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, -y); }

        private static int Strefa(bool bieg, float v, float ftp)
        {
            // Both branches clamp the zone index to the range of the matching colour table.
            if (bieg) return Mathf.Clamp(LiveGraph.RunZone(v), 0, 5);
            return Mathf.Clamp(HudNowy.Strefa(v, ftp), 0, HudNowy.StrefaKolor.Length - 1);
        }
        private static Color KolorStrefy(bool bieg, int z) =>
            bieg ? RideReport.ZoneCol[Mathf.Clamp(z, 0, 5)]
                 : (Color)HudNowy.StrefaKolor[z];
        private static Color32 Kolor(bool bieg, float v, float ftp) => KolorStrefy(bieg, Strefa(bieg, v, ftp));

        // ——— odcinki na czas: pomiar na żywo, serwer dodaje pozycję w rankingu ———
        private struct Odc { public string nazwa, czas, miejsce; public bool ma, wyroznij; }

        // Debug: przejazdy odcinków podstawiane zamiast wyników jazdy.
        public class DebugOdcinek { public string nazwa, miejsce; public int ms; }

        /// <summary>
        /// Sources are tried in order: the debug list, a message for runs, route definitions merged
        /// with live and server results, server results only, live results only, and finally a
        /// no-segments message. A non-empty btlo replaces the table.
        /// </summary>
        private void Odcinki(bool bieg)
        {
            for (int i = odcR.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(odcR.GetChild(i).gameObject);
            List<Odc> wiersze = new List<Odc>();
            string btlo = "";
            SegmentLive transmisja = SegmentsBootstrap.Live;
            if (DebugOdcinki != null)
                foreach (DebugOdcinek w in DebugOdcinki)
                    wiersze.Add(new Odc { nazwa = w.nazwa, czas = GarvoRia.Odcinki.Fmt(w.ms), miejsce = w.miejsce, ma = true,
                        wyroznij = w.miejsce == "KORONA" || w.miejsce == "REKORD OSOBISTY" });
            else if (bieg) btlo = "Bieg nie liczy się do odcinków na czas.";
            else
            {
                SegRouteResp zestaw = transmisja != null ? transmisja.Defs : null;
                int z = 0;
                if (zestaw != null && zestaw.segments != null && zestaw.segments.Length > 0)
                {
                    foreach (SegDto s in zestaw.segments)
                    {
                        if (s == null) continue;
                        int ms = 0; bool rsk = false, korona = false; SegRideItem podgl = null;
                        // Takes the fastest live time for this segment together with its
                        // personal-best and first-place flags.
                        if (transmisja != null)
                            foreach (var wy in transmisja.Results)
                                if (wy.seg != null && wy.seg.id == s.id && (ms == 0 || wy.ms < ms))
                                { ms = wy.ms; rsk = wy.pb; korona = wy.kom; }
                        // Takes the fastest server entry for the same segment id.
                        if (serwer != null)
                            foreach (SegRideItem it in serwer)
                                if (it != null && it.seg_id == s.id && (podgl == null || it.time_ms < podgl.time_ms))
                                    podgl = it;
                        // The server value is used only when there is no live time; rank 1 counts
                        // as first place.
                        if (ms == 0 && podgl != null) { ms = podgl.time_ms; rsk = podgl.pb; korona = podgl.rank == 1; }
                        if (ms > 0) z++;
                        // An untimed segment gets a reason: paused, started past the segment start
                        // by more than 0.5 m, or not ridden. The reason is empty when no live data
                        // exists.
                        string powod = ms > 0 || transmisja == null ? ""
                            : transmisja.PausedSegs.Contains(s.id) ? "z pauzą"
                            : transmisja.RideStartD > s.start_m + 0.5f ? "start za linią" : "bez przejazdu";
                        wiersze.Add(new Odc { nazwa = s.name, czas = ms > 0 ? GarvoRia.Odcinki.Fmt(ms) : "–", ma = ms > 0,
                            wyroznij = korona || rsk,
                            miejsce = korona ? "KORONA" : rsk ? "REKORD OSOBISTY" : podgl != null && podgl.rank > 0 ? Miejsce(podgl.rank)
                                : ms > 0 ? "miejsce po zapisie" : powod });
                    }
                    // When no segment was timed, the ride options explain why. If neither applies,
                    // the message stays empty and the table with its reasons is shown.
                    if (z == 0)
                        btlo = RideOptions.Active.SegsOff ? "Ta jazda bez odcinków na czas, wybór w OPCJACH JAZDY przed jazdą."
                             : !RideOptions.Active.StandardCda ? "Ta jazda poza rankingami odcinków: CdA inne niż wyliczone z Twojego wzrostu i wagi." : "";
                    // odcinki z czasem przed pustymi
                    wiersze.Sort((a, b) => b.ma.CompareTo(a.ma));
                }
                else if (serwer != null && serwer.Length > 0)
                    foreach (SegRideItem it in serwer)
                        if (it != null)
                            wiersze.Add(new Odc { nazwa = it.name, czas = GarvoRia.Odcinki.Fmt(it.time_ms), ma = true,
                                miejsce = it.rank > 0 ? Miejsce(it.rank) : "", wyroznij = it.pb });
                else if (transmisja != null && transmisja.Results.Count > 0)
                    foreach (var wy in transmisja.Results)
                        if (wy.seg != null)
                            wiersze.Add(new Odc { nazwa = wy.seg.name, czas = GarvoRia.Odcinki.Fmt(wy.ms), ma = true,
                                miejsce = wy.kom ? "KORONA" : wy.pb ? "REKORD OSOBISTY" : "miejsce po zapisie", wyroznij = wy.kom || wy.pb });
                else btlo = "Na tej trasie nie ma odcinków na czas.";
            }
            // The table appears only when there are entries and no explanatory message; otherwise
            // the message or a default text is shown.
            bool tabela = wiersze.Count > 0 && btlo.Length == 0;
            odcBrak.text = tabela ? "" : (btlo.Length > 0 ? btlo : "Na tej trasie nie ma odcinków na czas.");
            odcPod.gameObject.SetActive(tabela);
            // The rankings button is for rides only and needs the rankings screen, plus either a
            // table or loaded segment definitions.
            gRankingi.tlo.gameObject.SetActive(!bieg && SegmentsBootstrap.Screen != null && (tabela || (transmisja != null && transmisja.Defs != null)));
            if (!tabela) return;

            float sz = (odcR.sizeDelta.x - 10f * (odcKolumny - 1)) / odcKolumny;
            float kart = odcKarta; // wysokość karty
            // At most four cards are drawn: one row of four on wide boards and two rows of two on
            // phones.
            int n = Mathf.Min(wiersze.Count, 4);
            for (int i = 0; i < n; i++)
            {
                Odc o = wiersze[i];
                float x = (i % odcKolumny) * (sz + 10f), y = (i / odcKolumny) * (kart + odcOdstepY);
                Image kar = MenuNowe.Prost(odcR, "Odc" + i, x, y, sz, kart, new Color(0.020f, 0.043f, 0.118f, 0.62f), false);
                MenuNowe.Prost(kar.transform, "Lewa", 0, 0, 5f, kart, MenuNowe.Odcinek, false);
                MenuNowe.Napis(kar.transform, "N", o.nazwa, 19f, 8f, sz - 28f, 20f, 13.5f,
                    MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Left).gameObject.AddComponent<JezykBez>();
                MenuNowe.Napis(kar.transform, "T", o.czas, 19f, 27f, sz - 28f, 34f, 30f,
                    o.ma ? MenuNowe.Lim : MenuNowe.Tekst2, MenuNowe.Gruby, TextAlignmentOptions.Left).fontStyle = FontStyles.Bold;
                MenuNowe.Napis(kar.transform, "M", o.miejsce, 19f, 62f, sz - 28f, 20f, 14.5f,
                    o.wyroznij ? MenuNowe.Lim : MenuNowe.Jasny, MenuNowe.Gruby, TextAlignmentOptions.Left);
            }
        }

        // ——— stan i pola ———
        private void Stan()
        {
            // Runs once per tick and mirrors the original report's texts and button states, so the
            // new buttons follow whatever RideReport currently allows.
            BridgeMsg w = rep.NowyWynik;
            // Without a result, the run mode comes from the current discipline setting.
            bool bieg = w != null ? DyscyplinaGry.TrybBiegu(w.sport) : DyscyplinaGry.Bieganie;
            int rodzaj = rep.NowyRodzaj;
            // Kinds 3, 2 and 1 map to FTP test, race and training, with free ride or run
            // otherwise; the full-route flag overrides all of them.
            tryb.text = !KilkaTrasJazda.Pelna ? (rodzaj == 3 ? "TEST FTP" : rodzaj == 2 ? "WYŚCIG" : rodzaj == 1 ? "TRENING" : (bieg ? "WOLNY BIEG" : "WOLNA JAZDA")) : "PEŁNA TRASA";

            string jazda = rep.title != null ? rep.title.text : "";
            string chip = rep.statusChip != null ? rep.statusChip.text : "";
            // The META and PRZERWANA chip values become phrases; any other chip text is
            // lower-cased in Polish.
            string status = chip == "META" ? "cała trasa" : chip == "PRZERWANA" ? (bieg ? "bieg przerwany" : "jazda przerwana") : chip.ToLower(CultureInfo.GetCultureInfo("pl-PL"));
            string xp = rep.xpText != null ? rep.xpText.text.Replace("   ·   ", " · ") : "";
            // The title is bold in its own colour, followed by status and XP, each added only when
            // non-empty.
            string podsumowanie = "<b><color=#EEF2FF>" + jazda + "</color></b>" +
                (status.Length > 0 ? " · " + status : "") + (xp.Length > 0 ? " · " + xp : "");
            if (pods.text != podsumowanie) pods.text = podsumowanie;
            // Texts are compared before assignment, so an unchanged upload message causes no text
            // rebuild.
            string s = Zdania(rep.uploadText != null ? rep.uploadText.text : "");
            if (stan.text != s) stan.text = s;

            // Each flag reads whether the matching original button is active, and the new buttons
            // take their availability from these flags.
            bool meta = Meta, doZapisu = rep.saveBtn != null && rep.saveBtn.activeSelf;
            bool doZamkniecia = rep.closeBtn != null && rep.closeBtn.activeSelf;
            bool eksportWolny = rep.exportBtn != null && rep.exportBtn.activeSelf;
            bool fitWlaczony = rep.NowyGrafikaWlaczona;
            bool poleRaportu = rep.feedbackInput != null && rep.feedbackInput.gameObject.activeSelf;
            bool wyslijGotowe = poleRaportu && rep.feedbackSendBtn != null && rep.feedbackSendBtn.activeSelf;

            Napis(gZapisz, meta ? (bieg ? "BIEGNIJ DALEJ" : "JEDŹ DALEJ") : "ZAPISZ W LIDZE", meta ? "graj" : "ptaszek");
            Napis(gZapiszFit, meta ? (bieg ? "ZAKOŃCZ BIEG" : "ZAKOŃCZ JAZDĘ") : "ZAPISZ + EKSPORTUJ FIT", meta ? "wyjscie" : "pobierz");
            MenuNowe.Dostepny(gZapisz, meta || doZapisu);
            MenuNowe.Dostepny(gZapiszFit, meta || doZapisu);
            // NIE ZAPISUJ is enabled only when saving is possible and the continue state is not
            // shown.
            MenuNowe.Dostepny(gNie, doZapisu && !meta);
            string oryg = rep.exportBtnText != null ? rep.exportBtnText.text : "EKSPORTUJ TRENING (.FIT)";
            // The original's default export label is swapped for the shorter variant; any other
            // label is copied as is.
            Napis(gFit, oryg == "EKSPORTUJ TRENING (.FIT)" ? "EKSPORTUJ TRENING .FIT" : oryg, "pobierz");
            MenuNowe.Dostepny(gFit, eksportWolny);
            MenuNowe.Dostepny(gGrafika, fitWlaczony);
            MenuNowe.UlozZnak(gGrafika);
            TMP_Text slowo = rep.feedbackSendBtn != null ? rep.feedbackSendBtn.GetComponentInChildren<TMP_Text>(true) : null;
            // The send label is copied from the original button, with WYŚLIJ as the fallback.
            Napis(gWyslij, slowo != null && !string.IsNullOrEmpty(slowo.text) ? slowo.text : "WYŚLIJ", null);
            MenuNowe.Dostepny(gWyslij, wyslijGotowe);
            MenuNowe.Dostepny(gMenu, doZamkniecia);
            string h = Zdania(poleRaportu && rep.feedbackHint != null ? rep.feedbackHint.text : "");
            if (hint.text != h) hint.text = h;
            if (poleRaportu)
            {
                TMP_Text ph = rep.feedbackInput.placeholder as TMP_Text;
                // Sets the placeholder back only while the field sits inside this layer, so the
                // text restored by OddajPole is left alone afterwards.
                if (ph != null && ph.text != "Co byś zmienił?" && rep.feedbackInput.transform.IsChildOf(warstwa))
                    ph.text = "Co byś zmienił?";
            }
            MenuNowe.UlozZnak(gRankingi);
            ZaNaglowkiem();
        }

        // Znacznik „•” na początku komunikatu jest zdejmowany, a zdania zaczynają się wielką literą.
        private static readonly Regex Znacznik = new Regex(@"^\s*(<color=#[0-9A-Fa-f]{6,8}>)?•(</color>)?\s*");
        /// <summary>
        /// Translates the text when English is active and removes a leading bullet. It capitalises
        /// letters that start a sentence, skips rich-text tags, and adds a final period. For
        /// example, "zapisano. wysłano" becomes "Zapisano. Wysłano.".
        /// </summary>
        internal static string Zdania(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (Jezyk.En) s = Jezyk.T(s);
            Match m = Znacznik.Match(s);
            if (m.Success) s = s.Substring(m.Length);
            StringBuilder sb = new StringBuilder(s);
            CultureInfo pl = CultureInfo.GetCultureInfo("pl-PL");
            bool poczatek = true;
            for (int i = 0; i < sb.Length; i++)
            {
                char c = sb[i];
                if (c == '<') // tag rich text: bez zmiany
                {
                    // Jumps to the closing '>' of a tag; a '<' with no closing bracket is treated
                    // as an ordinary character. The index into s is valid because only characters
                    // are replaced until the end.
                    int z = s.IndexOf('>', i);
                    if (z > i) { i = z; continue; }
                }
                if (char.IsLetter(c)) { if (poczatek) sb[i] = char.ToUpper(c, pl); poczatek = false; }
                else if (char.IsDigit(c)) poczatek = false;
                else if (c == '?' || c == '!' || c == '.')
                    if (i + 1 < sb.Length && sb[i + 1] == ' ') poczatek = true;
            }
            // domknięcie kropką: tylko gdy ostatnie słowo nie jest adresem e-mail
            string sbTxt = sb.ToString();
            int sp = sbTxt.LastIndexOf(' ');
            string ogon = sp >= 0 ? sbTxt.Substring(sp + 1) : sbTxt;
            // A period is added only when the text ends in a letter and its last space-separated
            // word contains no '@'.
            if (sbTxt.Length > 0 && char.IsLetter(sbTxt[sbTxt.Length - 1]) && ogon.IndexOf('@') < 0)
                sb.Append('.');
            return sb.ToString();
        }

        // „5. miejsce" po polsku, „5th place" po angielsku.
        internal static string Miejsce(int r)
        {
            // English suffixes treat 11–13 of each hundred as "th": 1 → 1st, 22 → 22nd, 112 →
            // 112th, 113 → 113th.
            if (!Jezyk.En) return r + ". miejsce";
            int dwa = r % 100;
            string sufiks = dwa >= 11 && dwa <= 13 ? "th" : r % 10 == 1 ? "st" : r % 10 == 2 ? "nd" : r % 10 == 3 ? "rd" : "th";
            return r + sufiks + " place";
        }

        private static void Napis(MenuNowe.GuzikUi g, string napis, string znak)
        {
            if (g == null) return;
            // Raport odświeżany co ¼ s, prawie zawsze ten sam napis: sprawdzenie zmiany.
            if (g.t.text != napis) g.t.text = napis;
            if (g.ik != null && znak != null) { Sprite s = MenuNoweZnaki.Daj(znak); if (g.ik.sprite != s) g.ik.sprite = s; }
            MenuNowe.UlozZnak(g);
        }

        /// <summary>Przyciski nowego raportu z ich obiektami, do testów debugowych.</summary>
        internal System.Collections.Generic.List<KeyValuePair<string, GameObject>> DebugPrzyciski()
        {
            // Lists each built button with its background object and adds the feedback field;
            // buttons not yet built are skipped.
            var k = new System.Collections.Generic.List<KeyValuePair<string, GameObject>>();
            void D(string n, MenuNowe.GuzikUi gg) { if (gg != null && gg.tlo != null) k.Add(new KeyValuePair<string, GameObject>(n, gg.tlo.gameObject)); }
            D("ZAPISZ W LIDZE", gZapisz);
            D("ZAPISZ + EKSPORTUJ FIT", gZapiszFit);
            D("NIE ZAPISUJ", gNie);
            D("EKSPORTUJ TRENING .FIT", gFit);
            D("WYGENERUJ GRAFIKĘ", gGrafika);
            D("WYŚLIJ", gWyslij);
            D("MENU GŁÓWNE", gMenu);
            D("RANKINGI", gRankingi);
            if (rep != null && rep.feedbackInput != null)
                k.Add(new KeyValuePair<string, GameObject>("pole opinii", rep.feedbackInput.gameObject));
            return k;
        }

        /// <summary>Przewija ScrollRect tak, żeby wskazany element był widoczny.</summary>
        internal void DebugPokaz(GameObject el)
        {
            // Scrolls every scroll view whose content contains the element, so that the element
            // ends up inside the viewport.
            if (el == null) return;
            foreach (ScrollRect sr in new[] { zapisScroll, plytaScroll })
            {
                if (sr == null || !el.transform.IsChildOf(sr.content)) continue;
                RectTransform r = (RectTransform)el.transform;
                RectTransform c = sr.content;
                RectTransform port = (RectTransform)sr.transform;
                Vector3[] kraj = new Vector3[4];
                r.GetWorldCorners(kraj);
                // The first value is the depth of the element's top edge below the content origin,
                // the second the depth of its bottom edge.
                float dol = -c.InverseTransformPoint(kraj[1]).y;
                float gora = -c.InverseTransformPoint(kraj[0]).y;
                float h = port.rect.height;
                float maks = Mathf.Max(0f, c.sizeDelta.y - h);
                float nowaGora = c.anchoredPosition.y;
                // If the bottom edge passes the view's lower edge minus 8, the view scrolls so
                // that it sits 12 inside. For example, height 300 at offset 0 with the bottom edge
                // at 400 gives 112; if the top edge is above the view plus 8, the view instead
                // scrolls to 12 above the top edge.
                if (gora > nowaGora + h - 8f) nowaGora = gora - h + 12f;
                if (dol < nowaGora + 8f) nowaGora = dol - 12f;
                // The result is clamped between 0 and the content height minus the viewport, and
                // the fling is stopped.
                c.anchoredPosition = new Vector2(0f, Mathf.Clamp(nowaGora, 0f, maks));
                sr.velocity = Vector2.zero;
            }
        }
    }
}
