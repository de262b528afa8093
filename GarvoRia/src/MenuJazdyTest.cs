using System.Collections;
using TMPro;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Próba menu jazdy do zrzutu 73: otwiera menu jazdy, sprawdza, że się zbudowało na tym
    /// formacie i ekranie, i opisuje stan napisem nad zrzutem. Menu zostaje otwarte do zdjęcia.
    /// </summary>
    public static class MenuJazdyTest
    {
        public static IEnumerator Przebieg(MainMenuController ctrl)
        {
            if (ctrl == null) { Debug.LogError("[menu2] test menu jazdy: brak MainMenuController"); yield break; }
            MenuJazdy.Open(ctrl);
            yield return new WaitForSeconds(1.5f);
            bool ok = MenuJazdy.AnyOpen;
            string opis = "menu jazdy " + (ok ? "otwarte" : "NIE OTWARTE") + " · " + MenuNowe.Format + " · "
                + Screen.width + "×" + Screen.height + (DyscyplinaGry.Bieganie ? " · bieg" : " · rower");
            Debug.Log("[menu2] test menu jazdy: " + opis + (ok ? " → OK" : " → BLAD"));
            if (!ok) Debug.LogError("[menu2] test menu jazdy: BLAD — menu jazdy się nie otworzyło");
            var c = MenuJazdy.Current != null ? MenuJazdy.Current.GetComponentInChildren<Canvas>(true) : null;
            if (c != null) Napisy(c.rootCanvas.transform, opis);
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>Podpis nad zrzutem: pasek u dołu płótna z opisem stanu (zastępuje poprzedni).</summary>
        public static void Napisy(Transform canvas, string opis)
        {
            if (canvas == null) return;
            var stary = canvas.Find("ZrzutNapisy");
            if (stary != null) Object.Destroy(stary.gameObject);
            var pas = EventUi.Fill(canvas, "ZrzutNapisy", new Color(0f, 0f, 0f, 0.72f)).rectTransform;
            EventUi.Place(pas, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 12f), new Vector2(Mathf.Min(1400f, EventUi.CanvasSize().x - 24f), 40f));
            var t = EventUi.Text(pas, "T", (opis ?? "").ToUpperInvariant(), 18f, HudSkin.Lime, UiRuntimeFonts.Bold, TextAlignmentOptions.Center);
            EventUi.Stretch(t.rectTransform, 12f, 0f, 12f, 0f);
            pas.SetAsLastSibling();
        }
    }
}
