/*
 * Builds the Polish caption shown for the selected option category on the ride options screen: a
 * header, two paragraphs and a warning flag. It also holds the layout and texture helpers that
 * screen uses. Caption branches on the category string `kat` and reads shared screen state such as
 * `st`, `stMode`, `stM` and `uk`, along with capability flags like `PanelOk`, `Cps` and `ErgOn`.
 * The remaining helpers pick Polish plural forms, build a lazily created shadow gradient, compute
 * cover-fit UVs, and place text rows through `EventUi` using `S` for sizes. Workout preview charts
 * are cached per workout JSON and rounded FTP.
 */
using GarvoRia.Core;
using GarvoRia.Events;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    public partial class RideOptionsScreen : MonoBehaviour
    {
        /// <summary>
        /// Every path must assign all four out values before leaving. `warn` starts false and is
        /// raised only by branches that show a limitation or an off-ranking state, while `h`, `p1`
        /// and `p2` are set inside each case.
        /// </summary>
        void Caption(out string h, out string p1, out string p2, out bool warn)
        {
            warn = false;
            // Touch wording is used on mobile platforms and on any non-desktop layout, so a
            // desktop build in a touch layout still says "Dotknij". The chosen verb is spliced
            // into several hints below.
            bool dotyk = BramevelPlatforma.Mobilna || uk != Uklad.Komputer;
            string how = dotyk ? "Dotknij" : "Kliknij";
            switch (kat)
            {
                case "start":
                {
                    // `kiedy` is computed before the capability check, but only the continue
                    // branch uses it.
                    string kiedy = RideStart.DayLabel(lastAt);
                    // When mid-route starts are unsupported, this branch ends the case early,
                    // showing `NPanel` as the second paragraph and raising the warning.
                    if (!StartOk)
                    {
                        h = "OD POCZĄTKU";
                        p1 = "Start w środku trasy wymaga nowego panelu GarvoRia.";
                        p2 = NPanel;
                        warn = true;
                        break;
                    }
                    if (stMode == RideStartMode.Kontynuuj)
                    {
                        h = "KONTYNUUJ · KM " + Km(stM);
                        p1 = "Zaczynasz tam, gdzie ostatnio skończyłeś (" + kiedy + "). Gra pamięta ostatnie miejsce na każdej trasie, na każdym urządzeniu.";
                    }
                    else if (stMode == RideStartMode.PrzedOdcinkiem)
                    {
                        h = "PRZED ODCINKIEM · KM " + Km(stM);
                        p1 = "Zaczynasz 100 m przed startem odcinka, żeby się rozpędzić. Odcinek liczy się normalnie.";
                    }
                    else if (stMode == RideStartMode.Punkt && stM >= 1f)
                    {
                        h = "WYBRANY PUNKT · KM " + Km(stM);
                        p1 = "Zaczynasz w zaznaczonym miejscu. " + how + " trasę albo profil, żeby przesunąć start.";
                    }
                    else
                    {
                        // This is the only start branch that sets its own `p2` and breaks. The
                        // other three modes share the distance and lap note below.
                        h = "OD NOWA · KM 0,0";
                        p1 = "Startujesz na linii startu, okrążenie liczy się w całości.";
                        p2 = how + " trasę na mapie albo profil, żeby zacząć gdzie indziej.";
                        break;
                    }
                    // This runs for continue, before-segment and chosen-point starts, because each
                    // of those starts away from the start line.
                    p2 = "Dystans liczy się od miejsca startu. Okrążenie wejdzie do rankingu po pełnej pętli przez linię startu.";
                    break;
                }
                case "trening":
                    // Without a workout the case ends here with the free-ride texts, so
                    // `WorkoutRun` is read only when a workout is active.
                    if (!Workout)
                    {
                        h = "BEZ TRENINGU";
                        p1 = "Wolna jazda: jedziesz w swoim tempie, a trenażer oddaje nachylenie trasy.";
                        p2 = "Wybierz trening z listy, a trasa będzie tłem treningu z celami mocy.";
                        break;
                    }
                    // A null name falls back to "TRENING". Minutes are `TotalSec / 60` rounded, so
                    // 1750 s gives 29.17 and shows "29 MIN".
                    h = (WorkoutRun.Name ?? "TRENING").ToUpperInvariant() + " · " + Mathf.RoundToInt(WorkoutRun.TotalSec / 60f) + " MIN";
                    p1 = "Trening na tej trasie: gra prowadzi Cię przez kolejne bloki z celami mocy. ERG ustawisz w kategorii ERG W TRENINGU.";
                    p2 = "Odcinki na czas liczą się także w treningu. Kilka tras działa tylko bez treningu.";
                    break;
                case "kilka":
                {
                    // `kom` only picks the longer desktop wording, while short wording is used
                    // elsewhere. It does not affect which branch is taken.
                    bool kom = uk == Uklad.Komputer;
                    int ile = KilkaIle();
                    if (!KilkaOk)
                    {
                        h = "JEDNA TRASA";
                        p1 = "Kilka tras w jednej jeździe wymaga nowego panelu GarvoRia.";
                        p2 = NPanel;
                        warn = true;
                        break;
                    }
                    if (!kilkaOn)
                    {
                        h = "JEDNA TRASA";
                        p1 = kom
                            ? "Cała jazda na jednej trasie. Po okrążeniu jazda trwa dalej w kółko, jak dotąd."
                            : "Cała jazda na jednej trasie, w kółko jak dotąd.";
                        p2 = kom
                            ? "KILKA TRAS pozwala przejechać po kolei do 6 tras w jednej aktywności."
                            : "KILKA TRAS: do 6 tras po kolei w jednej aktywności.";
                        break;
                    }
                    // At least two routes must be picked. With zero or one, the header asks for
                    // more routes and `warn` is set even though the mode is on.
                    if (ile < 2)
                    {
                        h = "WYBIERZ KOLEJNE TRASY";
                        warn = true;
                        p1 = (dotyk ? "Dotknij tras" : "Kliknij trasy") + " na liście, numer pokazuje kolejność.";
                        p2 = kom
                            ? "Trasę, której nie ma na dysku, można pobrać od razu z listy."
                            : "Niepobraną trasę można pobrać od razu z listy.";
                        break;
                    }
                    // With three routes on desktop the header reads "3 " + `TrasySlowo(3)` + " PO
                    // KOLEI · " + `Pl1(km)` + " KM". Other layouts drop " PO KOLEI".
                    h = ile + " " + KilkaTras.TrasySlowo(ile) + (kom ? " PO KOLEI" : "") + " · " + Pl1(KilkaKm()) + " KM";
                    p1 = kom
                        ? "Trasy jadą jedna po drugiej. Kolejna wczytuje się sama, po kilku sekundach czarnego ekranu jazda trwa dalej."
                        : "Kolejna wczytuje się sama, kilka sekund czarnego ekranu.";
                    p2 = kom
                        ? "W Lidze każda trasa liczy się osobno. Na koniec jeden plik .FIT i jedna aktywność w podłączonych serwisach."
                        : "W Lidze każda trasa osobno, na koniec jeden plik .FIT.";
                    break;
                }
                case "bots":
                {
                    // The effective bot setting is read rather than a raw stored choice, and any
                    // value other than the two named ones shows the no-bots caption.
                    RideBots b = st.EffectiveBots;
                    if (b == RideBots.KopiaSiebie)
                    {
                        h = "DUSZEK";
                        p1 = "Twoja wcześniejsza jazda na tej trasie. Rusza razem z Tobą i jedzie dokładnie tak jak Ty wtedy.";
                        // This uses the same `stM >= 1` threshold as the chosen-point start to
                        // decide whether the ghost starts from the same km.
                        p2 = stM >= 1f
                            ? "Startujesz w środku trasy: duszek rusza z tego samego km. Widzisz go tylko Ty."
                            : "Duszka widzisz tylko Ty. Jedzie obok, od strony środka jezdni.";
                    }
                    else if (b == RideBots.Grupa)
                    {
                        h = "GRUPA · " + st.GroupN + " " + BotWord(st.GroupN).ToUpperInvariant();
                        p1 = "Grupa stoi przed Tobą na starcie i rusza razem z Tobą. Jedziecie po dwóch, co 30 s zmiana na czele, Ty też prowadzisz.";
                        // The sentence about bots also riding in focus mode is appended only when
                        // solo is on and the panel supports it.
                        p2 = "Boty widzisz tylko Ty, inni gracze ich nie widzą." + (st.Solo && PanelOk ? " Dlatego jadą też w Skupieniu." : "");
                    }
                    else
                    {
                        h = "BEZ BOTÓW";
                        p1 = st.Solo && PanelOk ? "W Skupieniu jesteś na trasie sam, bez botów." : "Na trasie jesteś Ty i inni gracze, bez botów.";
                        p2 = "Grupę albo duszka możesz wziąć przy kolejnej jeździe.";
                    }
                    break;
                }
                case "solo":
                    if (st.Solo)
                    {
                        h = "SKUPIENIE WŁĄCZONE";
                        p1 = "Jedziesz bez innych graczy: nie widzisz ich, a oni nie widzą Ciebie.";
                        p2 = "Grupa botów i duszek mogą jechać, bo widzisz je tylko Ty. Jazda i odcinki zapisują się normalnie.";
                    }
                    else
                    {
                        h = "SKUPIENIE WYŁĄCZONE";
                        p1 = "Widzisz innych graczy na trasie, a oni widzą Ciebie.";
                        p2 = "Lista W POBLIŻU pokazuje, kto jedzie obok.";
                    }
                    // An unsupported panel replaces `p2` with `NPanel` and warns, whichever solo
                    // state was described above.
                    if (!PanelOk) { p2 = NPanel; warn = true; }
                    break;
                case "biegi":
                    // Only 2 and 1 have their own labels, so any other `GearFast` value is shown
                    // as STANDARD.
                    h = "CZUŁOŚĆ BIEGÓW: " + (st.GearFast == 2 ? "BARDZO SZYBKA" : st.GearFast == 1 ? "SZYBKA" : "STANDARD");
                    p1 = st.GearFast == 2
                        ? "Tuż po zmianie biegu trenażer dostaje na dłużej dwa razy mocniejszą zmianę oporu. Dla trenażerów, na których bieg czuć dopiero po kilku sekundach."
                        : st.GearFast == 1
                            ? "Tuż po zmianie biegu trenażer dostaje na chwilę mocniejszą zmianę oporu, więc nowy bieg czujesz szybciej."
                            : "Po zmianie biegu trenażer sam dochodzi do nowego oporu, jak dotąd.";
                    p2 = "Wynik i prędkość w grze się nie zmieniają, a opcja działa też w etapie.";
                    // The overrides run in order, so `Cps` beats `ErgOn` and is the only one of
                    // the two that raises the warning.
                    if (ErgOn) p2 = "W treningu z ERG trenażer trzyma moc, a biegi zadziałają po wyłączeniu ERG.";
                    if (Cps)
                    {
                        p2 = "Twój miernik mocy nie zmienia oporu.";
                        warn = true;
                    }
                    break;
                case "krok":
                {
                    // `step` is the value returned by `ClampGearStepLevel`, used to index
                    // `GEAR_STEP_NAMES`. Level 0 gets the fixed-gradient text, and other levels
                    // get the percentage from `KrokPct`.
                    int step = Gears.ClampGearStepLevel(st.GearStep);
                    h = "KROK BIEGU: " + Gears.GEAR_STEP_NAMES[step];
                    p1 = step == 0
                        ? "Każdy bieg dokłada trenażerowi 0,9 % nachylenia, jak do wersji 1.1.4. Przy niskiej mocy albo szybko kręcącym się trenażerze jeden bieg to duży skok."
                        : "Każdy bieg zmienia opór o ok. " + KrokPct(step) + " %, jak przełożenia w kasecie. Tak samo na każdym trenażerze, także ze Zwift Cog.";
                    p2 = "Wynik i prędkość w grze się nie zmieniają, a opcja działa też w etapie.";
                    if (ErgOn) p2 = "W treningu z ERG trenażer trzyma moc, a biegi zadziałają po wyłączeniu ERG.";
                    if (Cps) { p2 = "Twój miernik mocy nie zmienia oporu."; warn = true; }
                    break;
                }
                case "diff":
                {
                    RouteEntry rd = Entry();
                    // With no route entry the steepest grade is taken as 0, so the captions would
                    // quote 0 %.
                    float max = rd != null ? rd.maxGradePct : 0f;
                    // In an ERG workout the trainer holds power, so the difficulty text is skipped
                    // entirely.
                    if (ErgOn)
                    {
                        h = "ERG TRZYMA MOC";
                        p1 = "W treningu z ERG trenażer trzyma moc z treningu, nachylenie się nie liczy.";
                        p2 = "Odczuwanie zadziała, gdy wyłączysz ERG.";
                        break;
                    }
                    // The stored percentage is shown only when the panel supports it and the power
                    // source can change resistance. Otherwise 100 is shown.
                    int d = PanelOk && !Cps ? st.DiffPct : 100;
                    h = "ODCZUWANIE " + d + " %";
                    // Worked example: steepest 12 % at d = 50 gives 12 × 50 / 100 = 6. If `Pl1`
                    // prints "6,0", the `Replace` leaves "6", while "4,5" stays unchanged.
                    string jak = Pl1(max * d / 100f).Replace(",0", "");
                    p1 = "Jak mocno trenażer oddaje podjazdy. "
                        + (d == 100 ? "Najostrzejsze " + Mathf.RoundToInt(max) + " % czujesz jak w terenie."
                        : d == 0 ? "Jedziesz płasko."
                        : "Najostrzejsze " + Mathf.RoundToInt(max) + " % poczujesz jak " + jak + " %.");
                    p2 = "Prędkości w grze to nie zmienia: pod górę i tak zwolnisz, bo liczą się Twoje waty i waga.";
                    // `NPanel` takes priority over the power meter note, and both cases raise the
                    // warning.
                    if (!PanelOk || Cps) { p2 = PanelOk ? "Twój miernik mocy nie zmienia oporu." : NPanel; warn = true; }
                    break;
                }
                case "segs":
                    // The custom-CdA check comes before the segments-off check, so an off-ranking
                    // CdA is reported even if segments are also off.
                    if (!SegCdaOk)
                    {
                        h = "POZA RANKINGAMI";
                        warn = true;
                        p1 = "Z własnym CdA ta jazda nie trafia do rankingów odcinków.";
                        p2 = ZSylwetki ? "Odcinki liczą się z Twoim CdA ze wzrostu i wagi (" + TwojeCda + ")." : "Odcinki liczą się przy CdA 0,35 (standard Ligi).";
                        break;
                    }
                    if (st.SegsOff)
                    {
                        h = "BEZ ODCINKÓW";
                        warn = true;
                        p1 = "Nic nie mierzymy i nic nie zasłania ekranu.";
                        p2 = "Ta jazda nie trafi do rankingów odcinków, także okrążenia.";
                        break;
                    }
                    h = "WSZYSTKIE ODCINKI";
                    p1 = "Każdy podjazd i sprint liczy się sam. Przed odcinkiem odliczanie, w trakcie miejsce na żywo, na mecie czas i ranking.";
                    // The segment count is paired with `Odc` for the right Polish plural, for
                    // example 3 gives "odcinki" and 5 gives "odcinków".
                    p2 = segs.Count > 0 ? "Na tej trasie " + segs.Count + " " + Odc(segs.Count) + " i okrążenie (wynik okrążenia na jego końcu)." : "Okrążenie liczy się w tle, wynik zobaczysz na jego końcu.";
                    break;
                case "cda":
                    // The silhouette CdA wins whenever it exists and the user cannot effectively
                    // choose, meaning the choice is disabled, the panel is unsupported, or the
                    // standard value is selected.
                    if (ZSylwetki && (!CdaWybor || !PanelOk || st.StandardCda))
                    {
                        h = "CdA " + TwojeCda + " · TWOJE";
                        p1 = "Opór powietrza sylwetki z rowerem, liczony ze wzrostu i wagi (" + SylwetkaTxt() + "): wyższy i cięższy stawia większy opór.";
                        p2 = "Z tym CdA jedziesz każdą jazdę i wyścigi Ligi.";
                    }
                    else if (!CdaWybor)
                    {
                        h = "CdA " + Pl2(0.35) + " · DOMYŚLNE";
                        p1 = "CdA to opór powietrza sylwetki z rowerem. Każdy zawodnik jeździ z CdA 0,35. Na etapach Ligi CdA ustawia się samo z Twojego wzrostu i wagi, a wzrost podajesz raz w profilu na zawody.example.";
                        p2 = "Własne CdA ustawimy po oficjalnym potwierdzeniu z pomiaru: napisz na info@zawody.example. Zmienione CdA liczy się tylko w oznaczonych wyścigach.";
                    }
                    else
                    {
                        // With an unsupported panel the header shows 0.35 instead of the stored
                        // `st.Cda`.
                        h = "CdA " + PlCda(PanelOk ? st.Cda : 0.35);
                        p1 = "CdA to opór powietrza sylwetki z rowerem. Mniejsze = szybciej na płaskim przy tych samych watach.";
                        p2 = st.StandardCda ? "0,35 = standard Ligi, jazda liczy się do rankingów odcinków." : (ZSylwetki ? "Inna wartość niż Twoje CdA ze wzrostu i wagi (" + TwojeCda + ") = jazda poza rankingami odcinków na czas." : "Inna wartość niż 0,35 = jazda poza rankingami odcinków na czas.");
                        // The warning is raised only when a supported panel has a non-standard
                        // CdA, which is the case that leaves segment rankings.
                        warn = PanelOk && !st.StandardCda;
                    }
                    break;
                case "erg":
                    // ERG reads as on when either `Ftp` or `st.Erg` is true. Both false gives the
                    // "BEZ ERG" texts.
                    h = !Ftp && !st.Erg ? "BEZ ERG" : "ERG WŁĄCZONY";
                    p1 = !Ftp && !st.Erg ? "Cel widzisz na ekranie, moc trzymasz przerzutkami, a trenażer oddaje nachylenie trasy." : "Trenażer sam trzyma moc z każdego odcinka treningu.";
                    p2 = "ERG przełączysz też w trakcie jazdy.";
                    break;
                // An unknown category yields three empty strings with `warn` still false.
                default: h = ""; p1 = ""; p2 = ""; break;
            }
        }

        /// <summary>
        /// Polish plural choice: 1 gives the singular. A last digit of 2–4 gives "odcinki", except
        /// for 12–14. Everything else, including 0, 13, 21 and 25, gives "odcinków", while 22 gives
        /// "odcinki".
        /// </summary>
        static string Odc(int n)
        {
            if (n == 1) return "odcinek";
            int j = n % 10;
            int s = n % 100;
            return j < 2 || j > 4 || s >= 12 && s <= 14 ? "odcinków" : "odcinki";
        }

        /// <summary>
        /// Linear search over the parallel `KatIds` and `KatNames` arrays, which must line up index
        /// by index. An unknown id returns an empty string.
        /// </summary>
        static string KatNazwa(string id)
        {
            for (int i = 0; i < KatIds.Length; i++) if (KatIds[i] == id) return KatNames[i];
            return "";
        }

        /// <summary>
        /// `Cfg.ro_cda_on` is read on every access, so a config change takes effect immediately,
        /// and any nonzero value enables the choice.
        /// </summary>
        bool CdaWybor => Cfg.ro_cda_on != 0; // gdy serwer wyłączy, CdA = sylwetka

        /// <summary>
        /// Logs first, then hands a mailto URL with a percent-encoded subject to the system, which
        /// opens the default mail client.
        /// </summary>
        void CdaNapisz()
        {
            Debug.Log("[opcje] CdA: mailto info@zawody.example");
            Application.OpenURL("mailto:info@zawody.example?subject=CdA%20-%20potwierdzenie%20pomiaru");
        }

        /// <summary>
        /// Sizes in proportion to `h` on non-desktop layouts, for example h = 800 and frac = 0.25
        /// give 200. Desktop returns the fixed `kom` value regardless of `h`.
        /// </summary>
        float Pk(float h, float frac, float kom)
        {
            if (uk != Uklad.Komputer) return h * frac;
            return kom;
        }

        static string Bloki(int nb)
        {
            if (nb == 1) return "BLOK";
            return nb % 10 < 2 || nb % 10 > 4 || nb % 100 >= 12 && nb % 100 <= 14 ? "BLOKÓW" : "BLOKI";
        }

        /// <summary>
        /// The 1×128 gradient is built once and kept in the static `cienTex`. Unity's
        /// destroyed-object check makes a destroyed texture fail the test, so it is rebuilt.
        /// </summary>
        static Texture2D CienTex()
        {
            if (cienTex) return cienTex;
            cienTex = new Texture2D(1, 128, TextureFormat.RGBA32, false);
            cienTex.wrapMode = TextureWrapMode.Clamp;
            cienTex.filterMode = FilterMode.Bilinear;
            cienTex.name = "OpcjeCien";
            var px = new Color32[128];
            for (int y = 0; y < 128; y++)
            {
                float v = 1f - (y + 0.5f) / KomDockH; // 0 u góry pasa .. 1 przy dolnej krawędzi
                // Alpha of the first band: 0.8 while v < 0.14, then a linear fade to 0 at v =
                // 0.32, for example v = 0.23 gives 0.4.
                float a = v < 0.14f ? 0.80f : v < 0.32f ? Mathf.Lerp(0.8f, 0f, (v - 0.14f) / 0.18f) : 0f;
                float u2 = 1f - v;
                // The second band is measured from the opposite end (`u2 = 1 − v`): 0.94 at the
                // edge, down to 0.55 at 0.22, then 0 by 0.42.
                float b = u2 <= 0.22f ? Mathf.Lerp(0.94f, 0.55f, u2 / 0.22f) : u2 <= 0.42f ? Mathf.Lerp(0.55f, 0f, (u2 - 0.22f) / 0.2f) : 0f;
                // The two bands are combined so they add without exceeding 1: a = 0.5 and b = 0.5
                // give 1 − 0.25 = 0.75.
                float alpha = 1f - (1f - a) * (1f - b);
                px[y] = new Color32(0x04, 0x0B, 0x1C, (byte)Mathf.RoundToInt(alpha * 255f));
            }
            cienTex.SetPixels32(px);
            // `Apply(false, true)` uploads without mipmaps and frees the CPU copy, so the pixels
            // cannot be read or rewritten afterwards.
            cienTex.Apply(false, true);
            return cienTex;
        }

        /// <summary>
        /// Returns the UV rect that fills a target of the given aspect while cropping the texture.
        /// `Max(1, height)` avoids division by zero.
        /// </summary>
        static Rect CoverUvY(Texture t, float aspect, float fy)
        {
            float ta = t.width / (float)Mathf.Max(1, t.height);
            // A wider target keeps full width and crops height: a 1:1 texture at aspect 2 gives hv
            // = 0.5, and fy = 0.5 puts y at 0.25. fy = 1 puts the crop at y = 0.
            if (aspect >= ta)
            {
                float hv = ta / aspect;
                return new Rect(0f, (1f - hv) * (1f - fy), 1f, hv);
            }
            // A narrower target keeps full height and crops width symmetrically: ta = 2 at aspect
            // 1 gives wv = 0.5 and x = 0.25.
            float wv = aspect / ta;
            return new Rect((1f - wv) * 0.5f, 0f, wv, 1f);
        }

        /// <summary>
        /// The left text is ellipsised to `w − 2·padX − 270` so it cannot run into the 260-wide,
        /// right-aligned slot ending at `w − padX`. That slot is created only when `right` is
        /// non-empty.
        /// </summary>
        void Naglowek(RectTransform box, float w, float padX, float y, string left, string right)
        {
            var l = EventUi.Ellipsis(EventUi.Text(box, "Hdr", left, S(13f), HudSkin.Text2, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.TopLeft));
            l.characterSpacing = 8f;
            EventUi.TopLeft(l.rectTransform, S(padX), S(y), S(w - 2f * padX - 270f), S(18f));
            if (string.IsNullOrEmpty(right)) return;
            var r = EventUi.Text(box, "HdrP", right, S(13f), HudSkin.Text2, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.TopRight);
            r.characterSpacing = 8f;
            EventUi.TopLeft(r.rectTransform, S(w - padX - 260f), S(y), S(260f), S(18f));
        }

        /// <summary>
        /// Lays out label-and-value columns left to right. Each column is as wide as the wider of
        /// its label and value, and the next starts 48 units further on.
        /// </summary>
        void Liczby(RectTransform box, float x, float y, (string lab, string val)[] items)
        {
            foreach (var it in items)
            {
                var l = EventUi.Text(box, "L", it.lab, S(12f), HudSkin.Text2, UiRuntimeFonts.Bold, TextAlignmentOptions.TopLeft);
                l.characterSpacing = 4f;
                var v = EventUi.Text(box, "V", it.val, S(24f), HudSkin.Lime, UiRuntimeFonts.Display, TextAlignmentOptions.TopLeft);
                // Preferred widths are measured on the created texts and divided by `u`, putting
                // them in the units `x` advances in before `S` is applied.
                float w = Mathf.Max(l.GetPreferredValues(it.lab, 4000f, 100f).x, v.GetPreferredValues(it.val, 4000f, 100f).x) / u;
                EventUi.TopLeft(l.rectTransform, S(x), S(y), S(w + 4f), S(17f));
                EventUi.TopLeft(v.rectTransform, S(x), S(y + 21f), S(w + 4f), S(32f));
                x += w + 48f;
            }
        }

        /// <summary>
        /// Draws an 18×9 colour swatch nudged 5 down to sit on the text midline, with the label
        /// starting 24 to its right.
        /// </summary>
        void Legenda(RectTransform parent, float x, float y, Color c, string text)
        {
            EventUi.TopLeft(EventUi.Fill(parent, "Znak", c, false).rectTransform, S(x), S(y + 5f), S(18f), S(9f));
            EventUi.TopLeft(EventUi.Text(parent, "Leg", text, S(12f), HudSkin.Text2, UiRuntimeFonts.Bold, TextAlignmentOptions.MidlineLeft).rectTransform, S(x + 24f), S(y), S(86f), S(19f));
        }

        /// <summary>
        /// Adds one section header to `warContent` and returns the vertical space consumed, 22 on
        /// desktop and 30 otherwise, so the caller can advance `y`.
        /// </summary>
        float ListaH(float y, float W, string name, string text)
        {
            var kom = uk == Uklad.Komputer;
            var h = EventUi.Text(warContent, name, text, S(kom ? 11.5f : 15f), HudSkin.Text2, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.TopLeft);
            h.characterSpacing = kom ? 8f : 2f;
            EventUi.TopLeft(h.rectTransform, 0f, S(y), S(W), S(kom ? 16f : 24f));
            return kom ? 22f : 30f;
        }

        /// <summary>
        /// Builds one selectable workout card 58 units tall. The edge and fill switch to the "on"
        /// colours for the current choice, and the whole card is a button calling `TreningWybierz`
        /// with this workout.
        /// </summary>
        float TreningRow(RectTransform parent, float y, float w, WorkoutDef d, bool on)
        {
            var c = EventUi.Card(parent, "Trening", on ? HudSkin.Lime : VarEdge, 0f, true);
            var r = c.rectTransform;
            EventUi.TopLeft(r, 0f, S(y), S(w), S(58f));
            var fill = EventUi.Card(r, "Fill", on ? VarFillOn : VarFill, 0f, false).rectTransform;
            EventUi.Stretch(fill, S(2f), S(2f), S(2f), S(2f));
            var b = r.gameObject.AddComponent<Button>();
            b.targetGraphic = c;
            b.transition = Selectable.Transition.None;
            var dd = d;
            b.onClick.AddListener(() => TreningWybierz(dd));
            // Wykres 124 px siedzi na prawo od nazwy i opisu, długą nazwę obcina wielokropek.
            float tw = w - 4f - 12f - 124f - KafelCut;
            var name = EventUi.Text(fill, "T", string.IsNullOrEmpty(d.name) ? "Trening" : d.name, S(15f), HudSkin.TextHi, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.TopLeft);
            EventUi.TopLeft(EventUi.Ellipsis(name).rectTransform, S(12f), S(7f), S(tw), S(21f));
            // A workout with a null `blocks` array shows "0" with the plural from `Bloki(0)`.
            int nb = d.blocks != null ? d.blocks.Length : 0;
            var det = EventUi.Text(fill, "M", TreningMin(d) + " · " + nb + " " + Bloki(nb).ToLowerInvariant(),
                S(12.5f), HudSkin.Text2, UiRuntimeFonts.Bold, TextAlignmentOptions.TopLeft);
            EventUi.TopLeft(det.rectTransform, S(12f), S(31f), S(tw), S(18f));
            // `MiniWykres` returns null for workouts with no duration, and then no chart image is
            // added.
            var mini = MiniWykres(d);
            if (mini != null)
            {
                var img = EventUi.Rect("Wykres", fill).gameObject.AddComponent<RawImage>();
                img.raycastTarget = false;
                img.texture = mini;
                // The chart's x position matches the 124 units reserved on the right when `tw` was
                // computed.
                EventUi.TopLeft(img.transform as RectTransform, S(w - 4f - 12f - 124f), S(9f), S(124f), S(36f));
            }
            return 58f;
        }

        /// <summary>
        /// Renders a 248×72 bar chart of target power over time, coloured by zone. Textures are
        /// cached by workout JSON plus rounded FTP, so changing FTP produces a new chart.
        /// </summary>
        internal static Texture2D MiniWykres(WorkoutDef d)
        {
            int total = WorkoutMath.TotalSec(d);
            if (d == null || total <= 0) return null;
            // FTP is read from player prefs with 200 W as the default when unset.
            float ftp = PlayerPrefs.GetFloat("bramevel.ftp", 200f);
            string key = JsonUtility.ToJson(d) + "|" + Mathf.RoundToInt(ftp);
            if (miniWykresy.TryGetValue(key, out var cached) && cached) return cached;
            const int W = 248, H = 72;
            var steps = WorkoutMath.Flatten(d);
            // The vertical scale is at least 400 W, or twice FTP if that is larger: FTP 250 gives
            // 500.
            float r = Mathf.Max(400f, ftp * 2f);
            var px = new Color32[W * H];
            for (int col = 0; col < W; col++)
            {
                float w = WorkoutMath.TargetAt(steps, (col + 0.5f) / W * total);
                // Bar height is clamped to 12–96 % of 72 rows. At FTP 250, a 250 W target gives
                // 0.12 + 0.84 × 0.5 = 0.54, which is 38.88 and rounds to 39 rows. A 0 W target
                // still draws 9 rows.
                int rows = Mathf.RoundToInt(Mathf.Clamp(0.12f + 0.84f * (w / r), 0.12f, 0.96f) * H);
                // `ZoneOf` is 1-based, hence the − 1 when indexing `ZoneColors`.
                var c = (Color32)WorkoutEditor.ZoneColors[WorkoutMath.ZoneOf(w, ftp) - 1];
                c.a = 235;
                // Rows are filled from row 0 up, and in Unity texture coordinates row 0 is the
                // bottom, so bars grow upward.
                for (int row = 0; row < rows; row++) px[row * W + col] = c;
            }
            var t = new Texture2D(W, H, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.name = "OpcjeMiniWykres";
            t.SetPixels32(px);
            t.Apply(false, true);
            // At 40 entries the whole cache is flushed, which destroys every cached texture,
            // including ones already returned to callers, before the new chart is stored.
            if (miniWykresy.Count >= 40)
            {
                foreach (var v in miniWykresy.Values) if (v) Destroy(v);
                miniWykresy.Clear();
            }
            miniWykresy[key] = t;
            return t;
        }
    }
}
