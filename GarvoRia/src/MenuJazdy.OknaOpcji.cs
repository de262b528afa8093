/*
 * Builds the contents of four ride-menu option windows: workout choice with an ERG toggle, bots or
 * a ghost ride on the route, solo focus mode, and a queue of several routes ridden one after
 * another. Each Okno method takes the window RectTransform O and places elements top-down, using a
 * running y that starts below the header drawn by TytulOkna. The window size comes from OW and OH,
 * and Tel and fmt select phone layouts. Clicks change the shared ride state st, or kilkaOn and the
 * queue, and then call Odswiez. Ghost rides load through RideGhosts requests, and UwagaBotow turns
 * the loading state into the note under the bots tiles.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using GarvoRia.Core;
using RawImage = UnityEngine.UI.RawImage;

namespace GarvoRia
{
    public partial class MenuJazdy : MonoBehaviour
    {
        // ---------- treningi ----------

        void OknoTreningu(RectTransform O)
        {
            // From here on, y is the top edge of the next row in window coordinates, and each
            // block below adds its own height and gap to it.
            float y = TytulOkna(O, "TRENING", "Wolna jazda albo trening z Twojej listy. W treningu trenażer sam trzyma moc, a tryb ERG wyłączysz też w trakcie jazdy.");
            // Na wąskim telefonie kafle dzielą szerokość okna po połowie.
            bool pionowo = Tel && OW < 760f;
            // In portrait two tiles and one gap fill the width between the 22-unit side margins,
            // so with OW 700 each tile is (656 - PionOdstep) / 2. Wider layouts use a fixed
            // 244-unit tile.
            float kafelX = pionowo ? (OW - 44f - PionOdstep) * 0.5f : 244f;
            float kafelY = pionowo ? 104f : 96f;

            // The free-ride tile shows as selected only while no workout is chosen. The create
            // tile is never shown as selected because it only opens another menu.
            KafelOkna(O, 22f, y, kafelX, kafelY, 0f, !Workout, true, "BEZ TRENINGU", "Wolna jazda w swoim tempie",
                () => TreningBez());
            UnityEngine.RectTransform k2 = KafelOkna(O, 22f + kafelX + PionOdstep, y, kafelX, kafelY, 0f, false, true, "STWÓRZ TRENING", "Przenosi do menu tworzenia treningów",
                () => TreningUtworz());
            // The plus mark goes onto the tile's parent, 40 units in from the tile's right edge
            // and 14 down.
            MenuNowe.Znak(k2.parent, "plus", kafelX - 40f, 14f, 22f, MenuNowe.Lim, 3f);

            // Wybór ERG pojawia się tylko przy wybranym treningu i gdy konfiguracja go włącza.
            if (pionowo && Workout && Cfg.ro_erg_on != 0)
            {
                // In portrait the ERG choice gets its own row, 14 units below the tiles.
                y += kafelY + 14f;

                // idzie is false when the trainer reports no ERG support. Both buttons then get a
                // null action, so the stored st.Erg is left as it was.
                bool idzie = !ErgNo; // Gdy trenażer nie umie ERG, tryb zostaje szary i nie rusza wyboru.

                MenuNowe.Napis(O, "ErgP", "ERG W TRENINGU", 22f, y, OW - 44f, 22f, 12.5f, MenuNowe.Podpis, MenuNowe.Tytul, TextAlignmentOptions.Left, false).characterSpacing = 3f;

                float polowa = (OW - 44f - PionOdstep) * 0.5f;
                // ERG ON is lit only when ERG is both chosen and supported. The OFF button below
                // uses the complement, so on an unsupported trainer OFF always looks selected.
                MenuNowe.Guzik(O, "ErgOn", "ERG WŁĄCZONY", 22f, y + 26, polowa, 48f, st.Erg & idzie ? MenuNowe.Lim : MenuNowe.Pole, st.Erg & idzie ? MenuNowe.Granat : MenuNowe.Jasny, 14f, idzie ? (UnityAction)(() => { st.Erg = true; Odswiez(); }) : null, 9f);
                MenuNowe.Guzik(O, "ErgOff", "BEZ ERG", 22f + polowa + PionOdstep, y + 26, polowa, 48f, !st.Erg || !idzie ? MenuNowe.Lim : MenuNowe.Pole, !st.Erg || !idzie ? MenuNowe.Granat : MenuNowe.Jasny, 14f, idzie ? (UnityAction)(() => { st.Erg = false; Odswiez(); }) : null, 9f);
                // The buttons end 74 units below the row top. This step, plus the shared kafelY +
                // 16 below, puts the list label 16 units under the buttons. With kafelY 104, the
                // ERG row sits 118 below the tiles and the label 208 below them.
                y += 74f - kafelY;
            }
            else if (Workout && Cfg.ro_erg_on != 0)
            {
                // Przy dwóch kolumnach tryb zostaje obok obu kafli, żeby nie znikał i nie zabierał miejsca im.
                float xe = 22f + 2 * (kafelX + PionOdstep);
                // In the two-column layout the ERG controls use the width left to the right of
                // both tiles and their gaps, up to the right margin.
                float we = OW - 22f - xe;

                MenuNowe.Napis(O, "ErgP", "ERG W TRENINGU", xe, y, we, 20f, 11.5f, MenuNowe.Podpis, MenuNowe.Tytul, TextAlignmentOptions.Left, false).characterSpacing = 3f;

                bool idzie = !ErgNo;
                // The two stacked 32-unit buttons end 94 units down, inside the 96-unit tile row,
                // so y needs no extra step in this branch.
                MenuNowe.Guzik(O, "ErgOn", "ERG WŁĄCZONY", xe, y + 24, we, 32f, st.Erg & idzie ? MenuNowe.Lim : MenuNowe.Pole, st.Erg & idzie ? MenuNowe.Granat : MenuNowe.Jasny, 11.5f, idzie ? (UnityAction)(() => { st.Erg = true; Odswiez(); }) : null, 7f);
                MenuNowe.Guzik(O, "ErgOff", "BEZ ERG", xe, y + 24 + 38, we, 32f, !st.Erg || !idzie ? MenuNowe.Lim : MenuNowe.Pole, !st.Erg || !idzie ? MenuNowe.Granat : MenuNowe.Jasny, 11.5f, idzie ? (UnityAction)(() => { st.Erg = false; Odswiez(); }) : null, 7f);
            }

            y += kafelY + 16f;

            List<WorkoutDef> lista = Treningi();

            MenuNowe.Napis(O, "ListaP", "TWOJE TRENINGI", 22f, y, 300f, 22f, 11.5f, MenuNowe.Podpis, MenuNowe.Tytul, TextAlignmentOptions.Left, false).characterSpacing = 3f;

            y += 26f;

            // With an empty list, only the hint is shown. The early return also skips the ERG note
            // at the bottom of the window.
            if (lista.Count == 0)
            {
                UwagaOkna(O, y, "Nie masz jeszcze zapisanych treningów. Stwórz pierwszy albo zaimportuj plan w TRENINGACH.", false);
                return;
            }

            // The list reaches to the window bottom. It keeps 44 units free when the
            // ERG-unsupported note will be drawn at OH - 36, and otherwise leaves a 14-unit
            // margin.
            float wys = OH - y - ((ErgNo && Workout) ? 44f : 14f);

            // The near-transparent image is the scroll viewport, and RectMask2D clips list tiles
            // that fall outside it.
            Image maska = MenuNowe.Prost(O, "Treningi", 22f, y, OW - 44f, wys, new Color(0, 0, 0, 0.001f), true);
            maska.gameObject.AddComponent<RectMask2D>();

            // The content is anchored to the top edge and stretched across the viewport width.
            // With its pivot at the top, a height set later grows downward and scrolling starts at
            // the first row.
            RectTransform tresc = EventUi.Rect("Content", maska.transform);
            tresc.anchorMin = new Vector2(0, 1);
            tresc.anchorMax = new Vector2(1, 1);
            tresc.pivot = new Vector2(0.5f, 1);
            tresc.anchoredPosition = Vector2.zero;

            // Scrolling is vertical only, and Clamped stops the content at its ends without
            // elastic overshoot.
            ScrollRect sv = maska.gameObject.AddComponent<ScrollRect>();
            sv.viewport = maska.rectTransform;
            sv.content = tresc;
            sv.horizontal = false;
            sv.vertical = true;
            sv.movementType = ScrollRect.MovementType.Clamped;
            sv.scrollSensitivity = 40f;

            float g = 0f;
            // Two columns with a 10-unit gap between them, or one full-width column when the
            // window is narrower than 600.
            float tw = (OW - 44f - 10f) * 0.5f;
            bool wasko = OW < 600f;
            if (wasko)
            {
                tw = OW - 44f;
            }
            // This is the id of the workout already pending in WorkoutRun, used to mark that entry
            // in the list.
            string idTrwa = WorkoutRun.Pending != null ? WorkoutRun.Pending.id : "";
            for (int i = 0; i < lista.Count; i++)
            {
                WorkoutDef w = lista[i];
                if (w == null)
                {
                    continue;
                }
                // The entry is highlighted only while a workout is active and its id matches the
                // pending one.
                bool zabrany = Workout && w.id == idTrwa;

                // The column comes from the index parity (x is 0 or tw + 10), and the row comes
                // from the accumulated offset g.
                Image pole = MenuNowe.Prost(tresc, "Trening" + i, wasko ? 0f : (i % 2) * (tw + 10f), g, tw, Tel ? 66f : 62f, zabrany ? MenuNowe.LimTlo : MenuNowe.Pole, true);
                Image[] ramka = MenuNowe.Obwodka(pole.transform, zabrany ? MenuNowe.Lim : MenuNowe.Ramka, 2f);

                // MiniWykres can return null, and such entries are drawn without the small chart.
                Texture2D fota = RideOptionsScreen.MiniWykres(w);
                if (fota != null)
                {
                    RawImage wy = MenuNowe.Foto(pole.transform, "Wykres", 10f, 13f, 124f, 36f);
                    wy.texture = fota;
                    wy.color = Color.white;
                }

                // A null name is shown as an empty title.
                MenuNowe.Napis(pole.transform, "N", (w.name ?? "").ToUpperInvariant(), 144f, 9f, tw - 154f, 24f, Tel ? 15f : 14f, zabrany ? MenuNowe.Lim : MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Left, false).gameObject.AddComponent<JezykBez>();
                // Length in whole minutes, rounded: a total of 2710 s gives 45.17, which shows as
                // 45 min.
                MenuNowe.Napis(pole.transform, "M", Mathf.RoundToInt(WorkoutMath.TotalSec(w) / 60f).ToString() + " min", 144f, 33f, tw - 154f, Tel ? 22f : 20f, Tel ? 15f : 13f, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.Left, false);

                // The delegate captures this entry so the click picks the same workout.
                WorkoutDef o = w;
                MenuNoweHover h = MenuNowe.Klik(pole, () => TreningWybierz(o));
                h.jasnosc = 1.12f;
                // The highlighted entry keeps its lime border, and only other entries switch their
                // border colour on hover.
                if (!zabrany)
                {
                    h.Zmiana = nad => MenuNowe.Kolor(ramka, nad ? MenuNowe.Lim : MenuNowe.Ramka);
                }

                // The row offset grows after each right-hand column item and after the last item,
                // or after every item in one-column mode.
                if (wasko || (i % 2) == 1 || i == lista.Count - 1)
                {
                    g += Tel ? 74f : 70f;
                }
            }
            // With 5 entries in two columns (not Tel), g grows after indices 1, 3 and 4 to 210.
            // The trailing 8-unit gap is dropped, giving a content height of 202.
            tresc.sizeDelta = new Vector2(0f, Mathf.Max(0f, g - 8f));

            // This note fills the bottom space that wys reserved.
            if (ErgNo && Workout)
            {
                UwagaOkna(O, OH - 36f, "Twój trenażer nie obsługuje ERG, cele trzymasz sam.", true);
            }
        }

        // ---------- boty ----------

        string UwagaBotow(out bool ostrz)
        {
            // The flag tells the caller to style the note as a warning. Only the ghost-list error
            // sets it.
            ostrz = false;
            if (st.Bots == RideBots.Grupa)
            {
                return "Grupa stoi przed Tobą na starcie i rusza razem z Tobą. Ty też prowadzisz.";
            }
            // Hidden bots have no note, so the caller gets an empty string.
            if (st.Bots != RideBots.Duszek)
            {
                return "";
            }
            // For the ghost mode, the note follows the state of the ride list that was requested
            // when the ghost tile was clicked.
            switch (RideGhosts.State)
            {
                case RideGhosts.ListState.Loading:
                    return "Wczytuję Twoje jazdy na tej trasie.";
                case RideGhosts.ListState.Error:
                    ostrz = true;
                    return RideGhosts.Error;
                case RideGhosts.ListState.Ready:
                    return RideGhosts.Rides.Length == 0
                        ? "Nie masz jeszcze jazd na tej trasie. Przejedź ją raz, a pojawi się tu Twój duszek."
                        : "Duszek ruszy z Tobą z tego samego miejsca i pojedzie tak jak Ty wtedy.";
            }
            // Any state not handled above gets no note.
            return "";
        }

        void OknoBotow(RectTransform O)
        {
            float y = TytulOkna(O, "BOTY NA TRASIE", "Boty widzisz tylko Ty, inni zawodnicy ich nie widzą.");

            RideOptsCfg c = Cfg;
            bool ducha = c.ro_ghost_on != 0;
            // A ghost tile is added only when the config enables it. With OW 700 and three tiles,
            // each tile is (656 - 28) / 3 ≈ 209.3 wide.
            int n = ducha ? 3 : 2;
            float k = (OW - 44f - (n - 1) * 14f) / n;
            float w = Tel ? 206f : 190f;
            float p = 92f;

            // The no-bots subtitle changes when solo mode is on and the solo panel is available.
            bool wylaczony = st.Solo && PanelOk;

            RectTransform k1 = KafelOkna(O, 22f, y, k, w, p, st.Bots == RideBots.Schowane, true, "BEZ BOTÓW", wylaczony ? "Na trasie tylko Ty" : "Na trasie Ty i inni zawodnicy",
                () => { st.Bots = RideBots.Schowane; Odswiez(); });
            Srodkowa(k1, "solo", st.Bots == RideBots.Schowane ? MenuNowe.Lim : MenuNowe.Jasny, 64f);

            RectTransform k2 = KafelOkna(O, 22f + k + 14f, y, k, w, p, st.Bots == RideBots.Grupa, true, "GRUPA", "Po dwóch, zmiana na czele co 30 s",
                () => { st.Bots = RideBots.Grupa; Odswiez(); });
            Srodkowa(k2, "bots", st.Bots == RideBots.Grupa ? MenuNowe.Lim : MenuNowe.Jasny, 72f);

            if (ducha)
            {
                // Picking the ghost also asks RideGhosts for this route's ride list, so the next
                // refresh can show the loading note and, later, the rides.
                RectTransform k3 = KafelOkna(O, 22f + 2 * (k + 14f), y, k, w, p, st.Bots == RideBots.Duszek, true, "DUSZEK", "Twoja wcześniejsza jazda", () => { st.Bots = RideBots.Duszek; RideGhosts.RequestList(Bridge, RouteId()); Odswiez(); });
                Srodkowa(k3, "bots", st.Bots == RideBots.Duszek ? new Color(0.79f, 0.96f, 0.01f, 0.55f) : new Color(0.79f, 0.84f, 0.98f, 0.45f), 72f);
            }

            y += w + 16f;

            if (st.Bots == RideBots.Grupa)
            {
                MenuNowe.Napis(O, "IleP", "ILE BOTÓW", 22f, y, 110f, 44f, 11.5f, MenuNowe.Podpis, MenuNowe.Tytul, TextAlignmentOptions.Left, false).characterSpacing = 3f;

                // The bot count never drops below 1.
                MenuNowe.Guzik(O, "Mniej", "MNIEJ", 132f, y, 96f, 44f, MenuNowe.Niebieski, Color.white, PionOdstep, () => { st.GroupN = Mathf.Max(1, st.GroupN - 1); Odswiez(); }, 8f);
                Image tlo = MenuNowe.Prost(O, "IleTlo", 236, y, 64f, 44f, MenuNowe.Pole, false);
                MenuNowe.Obwodka(tlo.transform, MenuNowe.Ramka, 1.5f);
                MenuNowe.Napis(tlo.transform, "T", st.GroupN.ToString(), 0f, 0f, 64f, 44f, 24f, MenuNowe.Lim, MenuNowe.Gruby, TextAlignmentOptions.Center, false);
                // The upper limit comes from the config value ro_group_max.
                MenuNowe.Guzik(O, "Wiecej", "WIĘCEJ", 308f, y, 104f, 44f, MenuNowe.Niebieski, Color.white, PionOdstep, () => { st.GroupN = Mathf.Min(c.ro_group_max, st.GroupN + 1); Odswiez(); }, 8f);

                y += 56f;
            }
            else if (st.Bots == RideBots.Duszek && RideGhosts.State == RideGhosts.ListState.Ready && RideGhosts.Rides.Length > 0)
            {
                MenuNowe.Napis(O, "JazdyP", "TWOJE JAZDY NA TEJ TRASIE", 22f, y, PodX, 20f, 11.5f, MenuNowe.Podpis, MenuNowe.Tytul, TextAlignmentOptions.Left, false).characterSpacing = 3f;
                y += 24f;

                // At most four past rides are shown, two per row with rows 44 apart.
                int dluga = Mathf.Min(RideGhosts.Rides.Length, 4);
                float kx = (OW - 44f - 10f) * 0.5f;
                for (int i = 0; i < dluga; i++)
                {
                    RideGhosts.Item it = RideGhosts.Rides[i];
                    // The ride whose id matches the stored ghost choice is shown as selected.
                    bool wybrana = st.GhostRide == it.id;

                    Image pole = MenuNowe.Prost(O, "Jazda" + i, 22f + (i % 2) * (kx + 10f), y + (i / 2) * 44f, kx, 38f, wybrana ? MenuNowe.LimTlo : MenuNowe.Pole, true);
                    MenuNowe.Obwodka(pole.transform, wybrana ? MenuNowe.Lim : MenuNowe.Ramka, 1.5f);
                    MenuNowe.Napis(pole.transform, "T", RideGhosts.Label(it).Replace("  ·  ", " · "), PionOdstep, 0f, kx - 24f, 38f, 13.5f, wybrana ? MenuNowe.Lim : MenuNowe.Tekst, MenuNowe.Gruby, TextAlignmentOptions.Left, false);

                    string id = it.id;
                    // Choosing a ride stores its id and requests its track before the refresh.
                    MenuNowe.Klik(pole, () => { st.GhostRide = id; RideGhosts.RequestTrack(Bridge, id, null); Odswiez(); });
                }
                // The row count rounds up, so three rides take two rows: 2 × 44 + 6 = 94.
                y += ((dluga + 1) / 2) * 44f + 6f;
            }

            bool ostrz;
            // Hidden bots give an empty note from UwagaBotow.
            UwagaOkna(O, y, UwagaBotow(out ostrz), ostrz);
        }

        // ---------- skupienie ----------

        void OknoSkupienia(RectTransform O)
        {
            float y = TytulOkna(O, "SKUPIENIE", "W Skupieniu jedziesz bez innych zawodników: nie widzisz ich, a oni nie widzą Ciebie.");

            float k = (OW - 44f - 14f) * 0.5f;
            float w = 200f;
            float p = 100f;

            // Both tiles take PanelOk as their sixth argument. When it is false, the note below
            // shows NPanel as a warning.
            RectTransform k1 = KafelOkna(O, 22f, y, k, w, p, !st.Solo, PanelOk, "WYŁĄCZONE", "Widzisz innych zawodników na trasie", () => { st.Solo = false; Odswiez(); });
            Srodkowa(k1, "bots", !st.Solo ? MenuNowe.Lim : MenuNowe.Jasny, TelGora);

            RectTransform k2 = KafelOkna(O, 22f + k + 14f, y, k, w, p, st.Solo, PanelOk, "WŁĄCZONE", "Jedziesz bez innych zawodników, boty i duszek zostają", () => { st.Solo = true; Odswiez(); });
            Srodkowa(k2, "solo", st.Solo ? MenuNowe.Lim : MenuNowe.Jasny, 70f);

            UwagaOkna(O, y + w + 16f, PanelOk ? "Grupa botów i duszek mogą jechać, bo widzisz je tylko Ty. Jazda i odcinki zapisują się normalnie." : NPanel, !PanelOk);
        }

        // ---------- kilka tras ----------

        void MiniMapaWpisu(UnityEngine.Transform rodzic, RouteEntry e, float x, float y, float bok, bool szaro = false)
        {
            // The map is a square of side bok, clipped by RectMask2D so the cropped texture stays
            // inside it.
            Image m = MenuNowe.Prost(rodzic, "Mini", x, y, bok, bok, MapaTlo, false);
            m.gameObject.AddComponent<RectMask2D>();
            if (e != null)
            {
                Texture apka;
                Rect r;
                Vector2[] kadr;
                // The cropped map is used only when CropMap succeeds and returns at least two
                // points, the fewest that can form a line.
                if (e.CropMap(1f, 0.12f, out apka, out r, out kadr) && kadr != null && kadr.Length > 1)
                {
                    RawImage tlo = MenuNowe.Foto(m.transform, "Kadr", 0f, 0f, bok, bok);
                    tlo.texture = apka;
                    tlo.uvRect = r;
                    // In greyed mode the map is tinted down instead of being hidden.
                    tlo.color = szaro ? new Color(0.42f, 0.46f, 0.55f, 1f) : Color.white;

                    // The wide dark line is drawn first and the thin route line on top of it,
                    // which gives the route an outline. Swapping the order would hide the thin
                    // line.
                    Linia(m.transform, "Obwodka", bok, kadr, new Color(0.02f, 0.04f, 0.1f, 0.85f), 3.6f);
                    Linia(m.transform, "Trasa", bok, kadr, szaro ? new Color(0.72f, 0.76f, 0.84f, 1f) : MenuNowe.Lim, 2.0f);
                }
                else if (e.HasPreview)
                {
                    // Without a usable crop, only the preview shape is drawn, on the plain
                    // background.
                    Linia(m.transform, "Trasa", bok, e.shape, MenuNowe.Lim, 2.0f);
                }
            }
            // The frame is drawn even for a null entry, so empty slots still show an outlined
            // square.
            MenuNowe.Obwodka(m.transform, new Color(0.77f, 0.83f, 1f, 0.45f), 1f);
        }

        void OknoKilku(RectTransform O)
        {
            float y = TytulOkna(O, "KILKA TRAS", "Trasy jadą jedna po drugiej. Kolejna wczytuje się sama i jazda trwa dalej.");

            float k = (OW - 44f - 14f) * 0.5f;
            float w = 148f;
            float p = 74f;

            // The queue counts as on only when it is both chosen and allowed.
            bool wlaczony = kilkaOn && KilkaOk;

            // Kolejka zawsze zaczyna się od wybranej trasy, ona jest pierwsza.
            List<string> uklad = new List<string>();
            // The current route always comes first, lower-cased. After it, only ids from
            // kilkaLista for which PobranaId holds are kept, and the total is capped at 6.
            uklad.Add(RouteId().ToLowerInvariant());
            foreach (string id in kilkaLista)
            {
                if (PobranaId(id) && uklad.Count < 6)
                {
                    uklad.Add(id);
                }
            }

            RectTransform k1 = KafelOkna(O, 22f, y, k, w, p, !wlaczony, KilkaOk, "JEDNA TRASA", "Cała jazda na jednej trasie", () => { kilkaOn = false; Odswiez(); });
            // The current route's map is centred in the single-route tile and greyed while the
            // queue is on.
            MiniMapaWpisu(k1, wpis, (k1.sizeDelta.x - p) * 0.5f, 0f, p, wlaczony);

            RectTransform k2 = KafelOkna(O, 22f + k + 14f, y, k, w, p, wlaczony, KilkaOk, "KILKA TRAS", "Do 6 tras po kolei, jeden plik .FIT", () => { kilkaOn = true; Odswiez(); });

            // Trzy miniaturki ze strzałkami, rozmiar dobiera się do szerokości kafla.
            float bok = p;
            float krok = p + 34f;
            float szer = k2.sizeDelta.x;
            // Three maps need 2 × krok + bok units. When the tile is narrower, the map size
            // shrinks and the spacing is recomputed. For a 260-unit tile, bok = 69 and krok =
            // 95.5, so the third map ends exactly at 260.
            if (2 * krok + bok > szer)
            {
                bok = Mathf.Floor((szer - 52f) / 3f);
                krok = bok + (szer - (3 * bok)) * 0.5f;
            }
            for (int i = 0; i < 3; i++)
            {
                float sx = i * krok;
                // With the queue off, only the first slot shows a map (the current route). Later
                // slots stay empty frames.
                RouteEntry e = (i < uklad.Count && (wlaczony || i == 0)) ? WpisTrasy(uklad[i]) : null;
                MiniMapaWpisu(k2, e, sx, (p - bok) * 0.5f, bok, !wlaczony);

                Image nr = MenuNowe.Prost(k2, "Nr" + i, sx, (p - bok) * 0.5f, 20f, 20f, wlaczony ? MenuNowe.Lim : MenuNowe.Jasny, false);
                MenuNowe.Napis(nr.transform, "T", (i + 1).ToString(), 0f, 0f, 20f, 20f, 12, MenuNowe.Granat, MenuNowe.Tytul, TextAlignmentOptions.Center, false);
                if (i < 2)
                {
                    // Each arrow is centred in the gap between two maps, and the -8 offsets centre
                    // the 16-unit mark.
                    MenuNowe.Znak(k2, "prawo", sx + bok + (krok - bok) * 0.5f - 8, p * 0.5f - 8, 16f, wlaczony ? MenuNowe.Lim : MenuNowe.Jasny, 2.4f);
                }
            }

            y += w + 12f;

            // When the queue is not allowed, the window ends with the NPanel warning.
            if (!KilkaOk)
            {
                UwagaOkna(O, y, NPanel, true);
                return;
            }

            if (!wlaczony)
            {
                UwagaOkna(O, y, "W Lidze każda trasa liczy się osobno. Na koniec jeden plik .FIT.", false);
                return;
            }

            // While fewer than 6 routes are queued, one extra "add" slot follows them.
            bool wolnepole = uklad.Count < 6;
            // Na wąskim telefonie kolejka idzie w jednej kolumnie, inaczej w dwóch.
            bool jedna = Tel && OW < 760f;
            int ile = uklad.Count + (wolnepole ? 1 : 0);
            // kol is the number of rows. In two columns it rounds up, so 5 slots take 3 rows.
            int kol = jedna ? ile : (ile + 1) / 2;

            // In two columns the row pitch shrinks so all rows fit above a 38-unit note area. With
            // 200 units left and 3 rows, it is (200 - 38) / 3 = 54, giving 48-unit tiles.
            float w2 = jedna ? 66f : Mathf.Min(62f, (OH - y - 38f) / Mathf.Max(1, kol));
            float w3 = w2 - 6f;
            if (jedna)
            {
                // In one column each slot takes the full width between the margins.
                k = OW - 44f;
            }

            float odd = 0f;
            float gora = 0f;
            for (int i = 0; i < ile; i++)
            {
                float x = jedna ? 22f : 22f + (i % 2) * (k + 14f);
                float y2 = jedna ? y + i * w2 : y + (i / 2) * w2;

                // The slot after the queued routes is the "add" hint, and its text names the list
                // position for the current layout.
                if (i >= uklad.Count)
                {
                    Image pole = MenuNowe.Prost(O, "Dodaj", x, y2, k, w3, new Color(0.039f, 0.082f, 0.204f, 0.5f), false);
                    MenuNowe.Obwodka(pole.transform, MenuNowe.Ramka, 1.5f);
                    MenuNowe.Znak(pole.transform, "plus", 16f, (w3 - 20f) * 0.5f, 20f, MenuNowe.Lim, 2.6f);
                    MenuNowe.Napis(pole.transform, "N", "DODAJ TRASĘ", 52f, w3 * 0.5f - 21f, k - 64f, 22f, Tel ? 15f : 13.5f, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Left, false);
                    MenuNowe.Napis(pole.transform, "P", fmt == FormatMenu.TelPion ? "Kliknij ją na liście poniżej" : "Kliknij ją na liście po lewej", 52, w3 * 0.5f + 1f, k - 64f, Tel ? 20f : 18f, Tel ? 14f : 12.5f, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.Left, false);
                    continue;
                }

                RouteEntry e = WpisTrasy(uklad[i]);
                string idTrasy = uklad[i];
                if (e != null)
                {
                    // Distance and climb are summed only over routes whose entry was found, for
                    // the totals note.
                    odd += e.km;
                    gora += Przewyzszenie(e);
                }
                Image pole2 = MenuNowe.Prost(O, "Kolejka" + i, x, y2, k, w3, MenuNowe.Pole, false);
                // The first row is the current route and gets the lime border.
                MenuNowe.Obwodka(pole2.transform, i == 0 ? MenuNowe.Lim : MenuNowe.Ramka, 1.5f);

                // The number badge is a square whose side is the tile height minus PionOdstep. The
                // mini map next to it uses the same side.
                float kw = w3 - PionOdstep;
                Image nr = MenuNowe.Prost(pole2.transform, "Nr", 6f, 6f, kw, kw, MenuNowe.Lim, false);
                MenuNowe.Napis(nr.transform, "T", (i + 1).ToString(), 0f, 2f, kw, kw * 0.6f, 20, MenuNowe.Granat, MenuNowe.Tytul, TextAlignmentOptions.Center, false);
                // Under the position number goes the total, as "z N", or "of N" when Jezyk.En is
                // set.
                MenuNowe.Napis(nr.transform, "Z", (Jezyk.En ? "of " : "z ") + uklad.Count, 0f, kw * 0.58f, kw, kw * 0.38f, 10.5f, MenuNowe.Granat, MenuNowe.Gruby, TextAlignmentOptions.Center, false).gameObject.AddComponent<JezykBez>();

                MiniMapaWpisu(pole2.transform, e, kw + PionOdstep, 6f, kw, false);

                float nz = 2 * kw + 22;
                // The text starts after the badge and the map. Rows with a remove button give up
                // PionJedz of width, the first row only PionOdstep.
                float etw = k - nz - (i > 0 ? PionJedz : PionOdstep);

                // When the entry is missing, the title falls back to the upper-cased route id.
                MenuNowe.Napis(pole2.transform, "N", (e != null ? TytulTrasy(e) : idTrasy.ToUpperInvariant()), nz, w3 * 0.5f - 21f, etw, 22f, Tel ? 15f : 13.5f, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Left, false).gameObject.AddComponent<JezykBez>();
                MenuNowe.Napis(pole2.transform, "P", e != null ? (RouteEntry.Km(e.km) + " km · w górę " + Mathf.RoundToInt(Przewyzszenie(e)).ToString() + " m") : "", nz, w3 * 0.5f + 1f, etw, Tel ? 20f : 18f, Tel ? 14f : 12.5f, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.Left, false);

                // The first route cannot be removed from the queue, only the added ones.
                if (i > 0)
                {
                    MenuNowe.Guzik(pole2.transform, "Usun", "USUŃ", k - 78f, (w3 - 30f) * 0.5f, 68f, 30f, MenuNowe.Oliwka, Color.white, 11f, () => KilkaKlik(idTrasy), 6f);
                }
            }
            // The note goes right under the last row.
            y += kol * w2 + 2f;

            // With fewer than two routes, the note explains how to add one. Otherwise it gives the
            // summed distance and climb, and at 6 routes it adds that no more will fit.
            string nota = uklad.Count < 2
                ? (fmt == FormatMenu.TelPion ? "Kliknij trasę na liście poniżej, żeby dopisać ją do kolejki. Trasa spoza dysku najpierw się pobierze." : "Kliknij trasę na liście po lewej, żeby dopisać ją do kolejki. Trasa spoza dysku najpierw się pobierze.")
                : "Razem " + Pl1(odd) + " km · w górę " + Mathf.RoundToInt(gora).ToString() + " m. W Lidze każda trasa liczy się osobno, na koniec jeden plik .FIT." + (uklad.Count >= 6 ? " Więcej tras się nie zmieści." : "");
            UwagaOkna(O, y, nota, false);
        }
    }
}
