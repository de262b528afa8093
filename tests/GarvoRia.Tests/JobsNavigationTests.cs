using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace GarvoRia.Tests
{
    // L4: TV-remote / gamepad navigation (NawigacjaPilotem) and Esc (UiEscapeRouter), through the Player's key lines.
    public class JobsNavigationTests
    {
        static GameObject Fokus => EventSystem.current.currentSelectedGameObject;
        static float Y(GameObject go) => UiHost.ScreenCenter((RectTransform)go.transform).y;
        // Real time for the pilot's lock between two back presses.
        static void Chwila() => Gra.Until(() => false, 0.4f);

        // As -garvoria-pilot (or bramevel.pilot) switches it on: Boot → Wlacz.
        static void Pilot() => NawigacjaPilotem.Wlacz();

        [Theory]
        [InlineData("Down", "Enter", "Escape")]
        [InlineData("PadDown", "PadSouth", "PadEast")]
        public void L4_PilotWalksDownToTheGarageOpensItAndGoesBack(string dol, string ok, string wstecz)
        {
            Gra.Start();
            Pilot();
            Gra.SignIn();
            if (Gra.Shows("SensorsPanel/EkranNowy", 2)) Gra.Do("tap BlokP/Gotowe");
            Assert.True(Gra.Until(() => Fokus != null && Fokus.transform.parent.name == "Rama" && Fokus.transform.parent.parent.name == "Menu2"), Gra.Do("screen"));
            for (int i = 0; i < 8 && Fokus.name != "Kafel_CardGaraz"; i++)
            {
                var byl = Fokus;
                Gra.Do("key " + dol);
                Assert.True(Y(Fokus) < Y(byl), "the focus did not go down from " + byl.name + " (" + Fokus.name + ")");
            }
            Assert.Equal("Kafel_CardGaraz", Fokus.name);
            Gra.Do("key " + ok);
            Assert.True(Gra.Shows("GaragePanel/EkranNowy"), Gra.Do("screen"));
            Chwila();
            Gra.Do("key " + wstecz);
            Assert.True(Gra.Until(() => !Gra.Do("screen").Contains("GaragePanel/EkranNowy") && Fokus != null && Fokus.name == "Kafel_CardGaraz", 3),
                Gra.Do("screen") + "focus: " + Fokus?.name);
        }

        // Esc (or the pad's Start with the pilot on) in a ride opens the pause; a page opened from the pause is closed
        // first, without touching the pause, and the next press opens the pause again.
        [Theory]
        [InlineData(false, "Escape")]
        [InlineData(true, "PadStart")]
        public void L4_BackInARideOpensThePauseAndClosesThePageAboveFirst(bool pilot, string wstecz)
        {
            JobsRideTests.RideMenu();
            if (pilot) Pilot();
            JobsRideTests.Go(2);
            Gra.Do("key " + wstecz);
            Assert.True(Gra.Shows("PauzaNowa/Rama/Tytul | text | PAUZA"), Gra.Do("screen"));
            Gra.Do("tap Menu/Ustawienia");
            Assert.True(Gra.Shows("OptionsPanel/EkranNowy/Rama/Tytul | text | USTAWIENIA"), Gra.Do("screen"));
            Chwila();
            Gra.Do("key " + wstecz);
            Assert.True(Gra.Until(() => !Gra.Do("screen").Contains("OptionsPanel/EkranNowy"), 3), Gra.Do("screen"));
            Assert.DoesNotContain("| PAUZA", Gra.Do("screen"));
            Chwila();
            Gra.Do("key " + wstecz);
            Assert.True(Gra.Shows("| PAUZA", 3), Gra.Do("screen"));
        }

        // A layer of buttons over the whole screen, the focus on Srodek. Right: the nearer one in its row wins over a
        // nearer one a row higher and a farther one; up: the one a row higher; down: a covered one is skipped;
        // left: nothing there, the focus stays.
        [Theory]
        [InlineData("Right", "Prawo")]
        [InlineData("Up", "Skos")]
        [InlineData("Down", "Dol")]
        [InlineData("Left", "Srodek")]
        public void L4_FocusGoesToTheNearestVisibleSelectableInThePressedDirection(string klawisz, string cel)
        {
            Gra.Start();
            Pilot();
            var cv = new GameObject("Warstwa", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            cv.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            cv.GetComponent<Canvas>().sortingOrder = 31000;
            GameObject Ui(string n, float x, float y, float w, float h, bool guzik)
            {
                var go = new GameObject(n, typeof(RectTransform), typeof(Image));
                var rt = (RectTransform)go.transform;
                rt.SetParent(cv.transform, false);
                rt.anchorMin = rt.anchorMax = Vector2.zero;
                rt.anchoredPosition = new Vector2(x, y); rt.sizeDelta = new Vector2(w, h);
                if (guzik) go.AddComponent<Button>().interactable = n == "Srodek";
                return go;
            }
            Ui("Tlo", 960, 540, 1920, 1080, false);
            var srodek = Ui("Srodek", 900, 500, 120, 60, true);
            foreach (var (n, x, y) in new[] { ("Prawo", 1100f, 500f), ("Daleko", 1500f, 500f), ("Skos", 1000f, 650f), ("Gora", 900f, 850f),
                                              ("Zasloniety", 900f, 380f), ("Dol", 900f, 200f) })
                Ui(n, x, y, 120, 60, true);
            Ui("Zaslona", 900, 380, 200, 100, false);
            Assert.True(Gra.Until(() => Fokus == srodek, 3), "focus: " + Fokus?.name);
            Gra.Do("key Enter");   // OK makes the automatic focus the player's
            foreach (var b in cv.GetComponentsInChildren<Button>()) b.interactable = true;
            Gra.Do("key " + klawisz);
            Gra.Until(() => false, 0.3f);
            Assert.Equal(cel, Fokus.name);
        }
    }
}
