// Stand-in for Unity's player: the game's first scene, built in code (there is no scene file), for the Player and the tests.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GarvoRia.Player
{
    public static class PlayerScene
    {
        // The game's components are taken by name: a part still missing from the build is left out of the scene.
        public static readonly Assembly Game = Assembly.Load("Assembly-CSharp");
        static readonly List<GameObject> roots = new List<GameObject>();
        static readonly List<Component> parts = new List<Component>();

        // As Unity loads the first scene: the runtime-init methods before it, the scene, sceneLoaded, the AfterSceneLoad methods.
        public static Scene Load()
        {
            foreach (var t in new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                                      RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad })
                PlayerHost.RunRuntimeInit(t, Game);
            var scene = Build();
            SceneManager.RaiseSceneLoaded(scene, LoadSceneMode.Single);
            PlayerHost.RunRuntimeInit(RuntimeInitializeLoadType.AfterSceneLoad, Game);
            return scene;
        }

        // Builds the roots inactive, sets their inspector fields, then activates them (Awake, OnEnable) as a scene load does.
        public static Scene Build()
        {
            roots.Clear(); parts.Clear();
            var scene = SceneManager.GetActiveScene();

            var cam = Root("Main Camera");
            cam.tag = "MainCamera";
            cam.AddComponent<Camera>();
            var rig = Add(cam, "CameraRig");

            var es = Root("EventSystem");
            es.AddComponent<EventSystem>();
            es.AddComponent<InputSystemUIInputModule>();

            var bridge = Root("Bridge");
            Add(bridge, "BridgeClient");
            Add(bridge, "MostekLauncher");

            var rider = Root("Rider");
            Add(rider, "RiderController");
            Set(Add(Root("NpcRiders"), "NpcRiders"), "template", rider);
            Set(Add(Root("RemoteRiders"), "RemoteRiders"), "template", rider);
            Set(rig, "target", rider.transform);

            var routes = Root("Routes");
            Add(routes, "RouteCatalog");
            var rm = Add(routes, "RouteManager");
            Add(routes, "RouteGate");

            // HUD of the ride: off in the menu, MainMenuController turns it on for a ride.
            var hud = Canvas(Root("HudCanvas"), 10);
            foreach (var n in new[] { "HudV3Controller", "WorkoutHud", "FtpTestHud", "RideReport", "FtpResultPanel" }) Add(hud, n);
            foreach (var n in new[] { "FreeRidePanelHud", "RidersList", "MinimapHud" }) Add(Ui(n, hud.transform), n);
            var hv3 = hud.GetComponent(Game.GetType("GarvoRia.HudV3Controller"));
            // The free ride's panel: the route's name (the new HUD shows it), the distance and the total time (a full route's counter).
            var wolna = parts.First(p => p.GetType().Name == "FreeRidePanelHud");
            foreach (var (f, n) in new[] { ("subtitle", "Subtitle"), ("distText", "Dist"), ("totalTimeText", "TotalTime") }) Set(wolna, f, Txt(n, wolna.transform));
            var graf = Ui("GraphPanel", hud.transform); var wykres = Add(Ui("LiveGraph", graf.transform), "LiveGraph"); Set(hv3, "graphPanel", graf);  // the H key shows and hides it
            Set(hv3, "graphMarker", Ui("Marker", wykres.transform).transform);   // the graph's now-marker (the new HUD's TERAZ)
            // The graph's legend: the averages of heart rate and power (ŚR. TĘTNO, ŚR. MOC), and the power's unit, which the cadence average copies.
            Set(wykres, "legendHrText", Txt("LegHr", graf.transform)); Set(wykres, "legendPwText", Txt("LegPw", graf.transform)); Txt("LegPwU", graf.transform).text = "ŚR. W";
            var pauza = Ui("MenuPanel", hud.transform); pauza.SetActive(false);  // the pause menu (PauzaNowa draws its look over it)
            Set(hv3, "menuPanel", pauza);
            var karta = Ui("Card", pauza.transform);   // its old card (with the old menu): back to the ride, end the ride
            Card(karta, "BtnResume", "WRÓĆ DO JAZDY", Call(hv3, "UiToggleMenu")); Card(karta, "BtnAbort", "ZAKOŃCZ JAZDĘ", Call(hv3, "UiAbort"));
            var bieg = Ui("GearPanel", hud.transform); Txt("Head", bieg.transform).text = "BIEG";  // the gear box: its head and number (the dev drive's checkbox goes under it)
            var gearTxt = Txt("Gear", bieg.transform); gearTxt.text = "12"; Set(hv3, "gearText", gearTxt);   // the HUD's starting gear
            // The old HUD's centre numbers, which the new HUD copies (power, heart rate, cadence, speed, a run's incline in
            // the W/kg cell), and the remaining distance.
            var srodek = Ui("CenterPanel", hud.transform);
            foreach (var f in new[] { "powerText", "hrText", "cadenceText", "speedText", "wkgText", "distText" }) Set(hv3, f, Txt(f, srodek.transform));
            // The radio's MUZYKA button (its label Txt) and info line on the ride HUD.
            var radioBtn = Ui("RadioBtn", hud.transform); var radioBg = radioBtn.AddComponent<Image>(); radioBtn.AddComponent<Button>().targetGraphic = radioBg;
            var radioRt = (RectTransform)radioBtn.transform; radioRt.anchorMin = radioRt.anchorMax = Vector2.one; radioRt.sizeDelta = new Vector2(120f, 56f); radioRt.anchoredPosition = new Vector2(-80f, -40f);
            var radioTxt = Txt("Txt", radioBtn.transform); radioTxt.text = "MUZYKA";
            var radioInfo = Txt("RadioInfo", hud.transform);
            roots.Remove(hud);  // stays inactive
            // The FTP test's result card (FtpResultPanel's inspector fields): the card, the big number, the apply and close buttons.
            var fr = hud.GetComponentInChildren<GarvoRia.FtpResultPanel>(true);
            var frCard = Ui("Karta", fr.transform); frCard.SetActive(false); Set(fr, "panel", frCard);
            Set(fr, "ftpBig", Txt("FtpBig", frCard.transform)); Set(fr, "subText", Txt("Sub", frCard.transform));
            Txt("FtpLabel", Ui("Card", frCard.transform).transform);   // the number's label (20 minutes or the ramp), which the card finds by name
            Card(frCard, "BtnApply", "", fr.UiApply); Card(frCard, "BtnClose", "ZAMKNIJ", fr.UiClose);
            Set(fr, "applyBtn", frCard.transform.Find("BtnApply").GetComponent<Button>()); Set(fr, "applyLabel", frCard.transform.Find("BtnApply/Label").GetComponent<TMP_Text>());
            // The minimap's own parts (MinimapHud's inspector fields): a mask, the map's content in it, the map image and the route line on it (they take no taps).
            var mini = parts.First(p => p.GetType().Name == "MinimapHud"); var maska = Ui("Mask", mini.transform); var tresc = Ui("Content", maska.transform);
            var mapa = Ui("Map", tresc.transform).AddComponent<RawImage>(); mapa.raycastTarget = false; ((Graphic)Add(Ui("Line", tresc.transform), "RouteShapeGraphic")).raycastTarget = false;
            Set(mini, "mask", maska.transform); Set(mini, "content", tresc.transform); Set(mini, "mapImage", mapa);

            // The menu: MenuRoot/Content with the old menu's cards (the new menu draws over them and clicks their buttons) and the panels.
            var menuCanvas = Canvas(Root("MenuCanvas"), 0);
            var menuRoot = Ui("MenuRoot", menuCanvas.transform);
            var menu = Add(menuCanvas, "MainMenuController");   // beside MenuRoot: it hides MenuRoot for a ride and hosts the after-ride checks
            var content = Ui("Content", menuRoot.transform);
            GameObject Panel(string name, string screen, GameObject under = null) { var p = Ui(name, (under ?? menuRoot).transform); Add(p, screen); p.SetActive(false); return p; }
            // The pages the ride's pause opens (sensors, profile, options) lie beside MenuRoot: they show while it is hidden.
            var sensors = Panel("SensorsPanel", "SensorsScreen", menuCanvas);
            var profile = Panel("ProfilePanel", "ProfileScreen", menuCanvas);
            // The old profile page's scene cards: activity with its first row (T, S, W), and the gear card the connector tiles copy.
            TMP_Text Txt(string n, Transform p) { var t = Ui(n, p.transform).AddComponent<TextMeshProUGUI>(); t.raycastTarget = false; return t; }
            var ps = profile.GetComponent(Game.GetType("GarvoRia.ProfileScreen"));
            var row = Ui("Row0", Ui("CardActivity", profile.transform).transform);
            Set(ps, "actRows", new[] { row }); Set(ps, "actTitle", new[] { Txt("T", row.transform) });
            Set(ps, "actSub", new[] { Txt("S", row.transform) }); Set(ps, "actWhen", new[] { Txt("W", row.transform) });
            var gear = Ui("CardGear", profile.transform); Ui("Bg", gear.transform).AddComponent<Image>(); Txt("Head", gear.transform);
            var options = Panel("OptionsPanel", null, menuCanvas);
            var workouts = Panel("WorkoutsPanel", "WorkoutsScreen");
            var editor = Add(Ui("ViewEditor", workouts.transform), "WorkoutEditor");   // the workout editor behind the KREATOR page: its name input and total line
            var nazwa = Ui("NameInput", editor.transform).AddComponent<TMP_InputField>(); nazwa.targetGraphic = nazwa.gameObject.AddComponent<Image>(); nazwa.textComponent = Txt("Text", nazwa.transform); Set(editor, "nameInput", nazwa);
            Set(editor, "totalText", Txt("Total", editor.transform));
            var wsList = Ui("ViewList", workouts.transform);   // the list view under the new page: the import button and the status line it mirrors
            var wsc = workouts.GetComponent<GarvoRia.WorkoutsScreen>(); wsc.viewList = wsList; wsc.statusText = Txt("Status", wsList.transform);
            var garagePanel = Panel("GaragePanel", null);
            var routesPanel = Panel("RoutesPanel", "RouteBrowser");
            SensorParts(sensors, menu as GarvoRia.MainMenuController, menuRoot);
            var garage = Add(Root("Garage"), "GarageController");
            Set(garage, "panel", garagePanel); Set(garage, "playerRider", rider);
            GaragePanel(garage, garagePanel);
            Set(menu, "menuRoot", menuRoot); Set(menu, "hudCanvas", hud);
            Set(menu, "sensorsPanel", sensors); Set(menu, "profilePanel", profile); Set(menu, "optionsPanel", options);
            Set(menu, "workoutsPanel", workouts); Set(menu, "garagePanel", garagePanel);
            Set(rm, "panel", menuRoot);
            Card(content, "CardCzujniki", "CZUJNIKI", Call(menu, "UiToggleSensors"));
            Card(content, "CardProfil", "PROFIL", Call(menu, "UiToggleProfile"));
            Card(content, "CardWydarzenia", "WYDARZENIA", null);
            Card(content, "CardTreningi", "TRENINGI", Call(menu, "UiToggleWorkouts"));
            Card(content, "CardUstawienia", "USTAWIENIA", Call(menu, "UiToggleOptions"));
            Card(content, "CardGaraz", "GARAŻ", Call(garage, "UiToggle"));
            Card(content, "BtnJedzTeraz", "JEDŹ TERAZ", Call(menu, "UiFreeRide"));
            Card(content, "BtnWybierzTrase", "WYBIERZ TRASĘ", () => routesPanel.SetActive(true));
            // What the game finds on the cards by name: WYDARZENIA's background and badge (a graphic with its text, in the
            // coming-soon colours EventsMenuCard reads from it), where the events' state goes; the state lines (Stat) of
            // PROFIL, TRENINGI and GARAŻ and the garage's Title (GARDEROBA for a run), which the new home copies.
            var wyd = content.transform.Find("CardWydarzenia");
            Ui("Bg", wyd).AddComponent<Image>().transform.SetAsFirstSibling();
            var badge = (RectTransform)Ui("Badge", wyd).transform;
            badge.anchorMin = badge.anchorMax = badge.pivot = Vector2.up; badge.sizeDelta = new Vector2(56f, 28f); badge.anchoredPosition = new Vector2(16f, -12f);
            var badgeBg = badge.gameObject.AddComponent<Image>(); badgeBg.color = new Color(0.067f, 0.122f, 0.247f, 1f); badgeBg.raycastTarget = false;
            var badgeTxt = Txt("Text", badge); badgeTxt.color = GarvoRia.HudSkin.Muted; badgeTxt.fontSize = 14f;
            badgeTxt.rectTransform.anchorMin = badgeTxt.rectTransform.anchorMax = new Vector2(0.5f, 0.5f); badgeTxt.rectTransform.sizeDelta = new Vector2(48f, 28f);
            foreach (var (c, f) in new[] { ("CardProfil", "tileProfileFill"), ("CardTreningi", "tileWorkoutsStatus"), ("CardGaraz", "tileGarageStatus") })
                Set(menu, f, Txt("Stat", content.transform.Find(c)));
            content.transform.Find("CardGaraz/Label").name = "Title";
            // The old header: the player's name and stats; a click opens the League account panel (sign-out) beside MenuRoot.
            Card(content, "Naglowek", "", Call(menu, "UiToggleAccount"));
            Set(menu, "playerNameText", content.transform.Find("Naglowek/Label").GetComponent<TMP_Text>());
            Set(menu, "statsText", Txt("Stats", content.transform.Find("Naglowek"))); Set(menu, "playerInitialsText", Txt("Initials", content.transform.Find("Naglowek")));
            Card(content, "CardRace", "TEAMY", null);   // the coming-soon card, which the new home's TEAMY tile finds by name
            var account = Panel("AccountPanel", null, menuCanvas);
            Set(menu, "accountPanel", account); Set(menu, "accStatusText", Txt("Status", account.transform)); Set(menu, "accUploadText", Txt("Upload", account.transform));
            Card(account, "BtnLogout", "WYLOGUJ", Call(menu, "UiAccountLogout")); Set(menu, "accLogoutBtn", account.transform.Find("BtnLogout").gameObject);
            Card(account, "BtnClose", "ZAMKNIJ", Call(menu, "UiToggleAccount"));
            Set(menu, "profileAccountText", Txt("Account", profile.transform));   // the profile's account line; the delete-account link hangs under it
            var bar = Add(Ui("BottomBar", content.transform), "MenuBottomBar");  // the old status bar along the bottom, which the new home page reads
            var barRt = (RectTransform)bar.transform; barRt.anchorMax = new Vector2(1f, 0f); barRt.sizeDelta = new Vector2(0f, 60f); barRt.pivot = new Vector2(0.5f, 0f);
            foreach (var f in new[] { "onlineText", "eventLabel", "eventText", "weatherLabel", "weatherText" })
                Set(bar, f, Txt(f, bar.transform));

            Add(Root("LoginGate"), "LoginGate");
            var music = Root("MenuMusic"); music.AddComponent<AudioSource>();
            var radio = Root("RideRadio"); radio.AddComponent<AudioSource>();
            // The volume sliders of the old options panel, which the new settings page moves.
            foreach (var c in new[] { Add(music, "MenuMusic"), Add(radio, "RideRadio"), Add(Root("RideAudio"), "RideAudio") })
                Set(c, "slider", Ui(c.GetType().Name + "Slider", options.transform).AddComponent<Slider>());
            var rr = radio.GetComponent(Game.GetType("GarvoRia.RideRadio"));
            Set(rr, "btnText", radioTxt); Set(rr, "btnBg", radioBg); Set(rr, "infoText", radioInfo);
            radioBtn.GetComponent<Button>().onClick.AddPersistentListener(rr, "UiToggle");
            Add(Root("UiEscapeRouter"), "UiEscapeRouter");
            RiderParts(hud);

            foreach (var c in parts) Wire(c);
            foreach (var r in roots) r.SetActive(true);
            return scene;
        }

        // The sensors prefab (GarvoRia/CZUJNIKI): a card per sensor, the SIM chip, the Click v2 unlock, the hint; the menu's Bluetooth list.
        static void SensorParts(GameObject panel, GarvoRia.MainMenuController menu, GameObject menuRoot)
        {
            var ss = panel.GetComponent<GarvoRia.SensorsScreen>();
            if (ss == null || menu == null) return;
            TMP_Text T(GameObject go, string name, string text) { var t = Ui(name, go.transform).AddComponent<TextMeshProUGUI>(); t.text = text; t.raycastTarget = false; return t; }
            GameObject B(GameObject parent, string name, string label, Action click)
            {
                var go = Cell(Ui(name, parent.transform));
                var bt = go.AddComponent<Button>();
                bt.targetGraphic = go.AddComponent<Image>();
                if (click != null) bt.onClick.AddListener(() => click());
                T(go, "Label", label);
                return go;
            }
            var slots = new (GarvoRia.SensorsScreen.Slot, string, Action)[] { (GarvoRia.SensorsScreen.Slot.Trainer, "TRENAŻER", ss.UiPairTrainer),
                (GarvoRia.SensorsScreen.Slot.Hr, "PULS", ss.UiPairHr), (GarvoRia.SensorsScreen.Slot.Cadence, "KADENCJA", ss.UiPairCadence), (GarvoRia.SensorsScreen.Slot.Pilot, "PILOT BIEGÓW", ss.UiPairPilot) };
            foreach (var (slot, title, click) in slots)
            {
                var root = B(panel, "Card" + slot, "", click);
                T(root, "Title", title);
                ss.cards.Add(new GarvoRia.SensorsScreen.Card { slot = slot, root = root, bgTop = root.GetComponent<Image>(), value = T(root, "Value", ""), unit = T(root, "Unit", ""), device = T(root, "Device", ""), footerLabel = T(root, "Footer", "") });
            }
            ss.simChip = B(panel, "SimChip", "SYMULATOR", ss.UiToggleSim).GetComponent<Image>();
            B(panel, "BtnUnlockV2", "ODBLOKUJ ZWIFT CLICK V2", ss.UiUnlockClickV2);
            B(panel, "BtnNext", "DALEJ DO MENU", ss.UiBack);   // the page's way on, which the game relabels in a ride and the new page copies and clicks
            ss.hint = T(panel, "Hint", "");
            menu.bridgeHint = ss.hint;   // why a ride is refused (no trainer), which the sensors page shows
            menu.btListPanel = Ui("BtListPanel", menuRoot.transform);
            menu.btListRoot = (RectTransform)Ui("Content", menu.btListPanel.transform).transform;
            menu.btRowTemplate = B(menu.btListRoot.gameObject, "Row", "", null);
            var rowRt = (RectTransform)menu.btRowTemplate.transform; rowRt.anchorMin = Vector2.up; rowRt.anchorMax = rowRt.pivot = Vector2.one; rowRt.sizeDelta = new Vector2(0f, 50f);   // a row at the list's top
            T(menu.btRowTemplate, "Act", "POŁĄCZ");
            menu.btRowTemplate.SetActive(false);
            menu.btListPanel.SetActive(false);
        }

        // The old garage panel the new page reads: tab chips (T, S) calling the tab methods, the list head, the rows and their template.
        static void GaragePanel(Component garage, GameObject panel)
        {
            string[] tabs = { "Stroj", "Kask", "Skora", "Rower", "Kola" }, names = { "STRÓJ", "KASK", "SKÓRA", "ROWER", "KOŁA" };
            string[] imgs = { "tabZawodnikImg", "tabKaskImg", "tabSkoraImg", "tabRowerImg", "tabKolaImg" };
            for (int i = 0; i < 5; i++)
            {
                var chip = Ui("Tab" + tabs[i], panel.transform);
                var bt = chip.AddComponent<Button>();
                Set(garage, imgs[i], bt.targetGraphic = chip.AddComponent<Image>());
                bt.onClick.AddPersistentListener(garage, "UiTab" + tabs[i]);
                Ui("T", chip.transform).AddComponent<TextMeshProUGUI>().text = names[i];
                Ui("S", chip.transform).AddComponent<TextMeshProUGUI>();
            }
            Set(garage, "listHead", Ui("ListHead", panel.transform).AddComponent<TextMeshProUGUI>());
            var content = (RectTransform)Ui("Content", panel.transform).transform;
            content.anchorMin = content.anchorMax = new Vector2(0.5f, 1f); content.sizeDelta = new Vector2(500f, 0f);
            Set(garage, "contentRoot", content);
            var row = Ui("Row", content);
            var rt = (RectTransform)row.transform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 1f); rt.sizeDelta = new Vector2(500f, 44f);
            row.AddComponent<Button>().targetGraphic = row.AddComponent<Image>();
            Ui("Label", row.transform).AddComponent<TextMeshProUGUI>();
            Ui("Chk", row.transform).AddComponent<Image>().raycastTarget = false;   // the worn item's tick, which the new page shows as WYBRANE
            row.SetActive(false);
            Set(garage, "rowTemplate", row);
        }

        // The riders list's row template and the rider card (GarvoRia/RIDER POPUP) on the HUD: avatar, name, meta, rank, four stats, live line, note.
        static void RiderParts(GameObject hud)
        {
            var list = parts.OfType<GarvoRia.RidersList>().FirstOrDefault();
            var pop = Add(hud, "RiderProfilePopup") as GarvoRia.RiderProfilePopup;
            if (list == null || pop == null) return;
            TMP_Text T(GameObject go, string name, string text = "") { var t = Ui(name, go.transform).AddComponent<TextMeshProUGUI>(); t.text = text; t.raycastTarget = false; return t; }
            list.listRoot = (RectTransform)list.transform;
            list.rowTemplate = Ui("Row", list.transform); list.rowTemplate.AddComponent<Button>(); list.rowTemplate.SetActive(false);
            pop.root = Ui("RiderPopup", hud.transform);
            pop.root.AddComponent<Button>().targetGraphic = pop.root.AddComponent<Image>();  // a tap on the backdrop closes it
            var card = Ui("Card", pop.root.transform); card.AddComponent<Image>();
            pop.avatarImg = Ui("Avatar", card.transform).AddComponent<RawImage>(); pop.avatarImg.raycastTarget = false;
            pop.initials = T(card, "Initials"); pop.nameText = T(card, "Name"); pop.metaText = T(card, "Meta"); pop.rankText = T(card, "Rank");
            pop.statVals = new[] { "FTP", "WAGA", "WZROST", "W/KG" }.Select((l, i) => { var st = Ui("Stat" + i, card.transform); T(st, "L", l); return T(st, "V"); }).ToArray();
            var live = Ui("Live", card.transform); T(live, "LiveL", "TERAZ"); pop.liveText = T(live, "V");
            pop.noteText = T(card, "Note");
            pop.root.SetActive(false);
        }

        static GameObject Root(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            roots.Add(go);
            return go;
        }

        static GameObject Ui(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
            return go;
        }

        static GameObject Canvas(GameObject go, int order)
        {
            go.AddComponent<RectTransform>();
            var c = go.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = order;
            var s = go.AddComponent<CanvasScaler>();
            s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            s.referenceResolution = new Vector2(1920f, 1080f);
            s.matchWidthOrHeight = 0.5f;
            go.AddComponent<GraphicRaycaster>();
            return go;
        }

        // A card of the old menu: an image with a button and a Label.
        static void Card(GameObject content, string name, string label, Action click)
        {
            var go = Cell(Ui(name, content.transform));
            var img = go.AddComponent<Image>();
            // A card without a click (WYDARZENIA) gets its button from the game (EventsMenuCard).
            if (click != null) { var bt = go.AddComponent<Button>(); bt.targetGraphic = img; bt.onClick.AddListener(() => click()); }
            var t = Ui("Label", go.transform).AddComponent<TextMeshProUGUI>();
            t.text = label;
            t.raycastTarget = false;
        }

        // A card's place: a grid of five a row by its index under its parent (the old menu's cards, the sensors prefab's).
        static GameObject Cell(GameObject go)
        {
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(320f, 120f);
            int i = rt.GetSiblingIndex();
            rt.anchoredPosition = new Vector2(-700f + 350f * (i % 5), 300f - 150f * (i / 5));
            return go;
        }

        static Component Add(GameObject go, string type)
        {
            if (type == null) return null;
            var t = Game.GetType("GarvoRia." + type);
            if (t == null) { Debug.LogWarning("[player] " + type + " is not in the build: left out of the scene"); return null; }
            var c = go.AddComponent(t);
            parts.Add(c);
            return c;
        }

        static Action Call(Component c, string method)
        {
            var m = c?.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
            if (m == null) return null;
            return () => m.Invoke(c, null);
        }

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    if (f.IsPublic ? !f.IsNotSerialized : f.IsDefined(typeof(SerializeField)))
                        yield return f;
        }

        static void Set(Component c, string field, object value)
        {
            var f = c == null ? null : Fields(c.GetType()).FirstOrDefault(x => x.Name == field);
            if (f != null && f.FieldType.IsInstanceOfType(value)) f.SetValue(c, value);
            else if (c != null) Debug.LogWarning("[player] " + c.GetType().Name + "." + field + ": no such inspector field");
        }

        // Inspector references between the scene's parts: an empty field of a game type that the scene holds once,
        // or an AudioSource on the same object.
        static void Wire(Component c)
        {
            foreach (var f in Fields(c.GetType()))
            {
                if (!typeof(Component).IsAssignableFrom(f.FieldType) || f.GetValue(c) as Component != null) continue;
                if (f.FieldType == typeof(AudioSource)) { f.SetValue(c, c.GetComponent<AudioSource>()); continue; }
                if (f.FieldType.Assembly != Game) continue;
                var found = parts.Where(p => f.FieldType.IsInstanceOfType(p)).ToList();
                if (found.Count == 1) f.SetValue(c, found[0]);
            }
        }
    }
}
