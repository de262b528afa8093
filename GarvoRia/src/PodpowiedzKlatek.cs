/*
 * Shows a gold bar hint suggesting lower quality when the frame-rate measurement fires during a
 * ride. Uruchom creates one persistent object after the first scene load on non-mobile platforms.
 * Each frame, Update works out whether a ride is running, resets the measurement whenever that
 * state flips, and feeds it unscaled frame times. Once the measurement reports the hint as shown,
 * the component disables itself.
 */
using GarvoRia.Core;
using UnityEngine;

namespace GarvoRia
{
    // podpowiedź o obniżeniu jakości, gdy w jeździe jest mało klatek
    public class PodpowiedzKlatek : MonoBehaviour
    {
        public const string Tekst = "MAŁO KLATEK · USTAWIENIA → JAKOŚĆ NISKA";
        readonly MaloKlatek pomiar = new MaloKlatek();
        bool wJezdzie;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Uruchom()
        {
            // On mobile platforms no object is created, so the hint can never appear there.
            if (BramevelPlatforma.Mobilna) return;
            var go = new GameObject("PodpowiedzKlatek");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<PodpowiedzKlatek>();
        }

        void Update()
        {
            if (pomiar.Pokazana) { enabled = false; return; }
            bool jazda = Jazda();
            // Both entering and leaving a ride call NowaJazda, so each ride is measured from a
            // fresh start.
            if (jazda != wJezdzie) { wJezdzie = jazda; pomiar.NowaJazda(); }
            if (!jazda) return;
            // While the window is unfocused or the HUD is hidden, WTle is called instead of
            // counting the frame, so those frames are not measured.
            if (!Application.isFocused || HudV3Controller.BezHud) { pomiar.WTle(); return; }
            if (!pomiar.Klatka(Time.unscaledDeltaTime, MainMenuController.CurrentChip == 0)) return;
            Debug.Log($"[obraz] mało klatek w jeździe: dwa okna po {30f:0} s poniżej {20f:0} kl./s, " +
                $"ostatnie {pomiar.OstatnieOkno:0}, JAKOŚĆ {(MainMenuController.CurrentChip == 2 ? "WYSOKA" : "ŚREDNIA")}, " +
                "karta " + SystemInfo.graphicsDeviceName + ": podpowiedź JAKOŚĆ NISKA");
            Komunikaty.Pokaz(new Komunikat { rodzaj = KomRodzaj.Pasek, kolor = KomKolor.Zloto, tytul = Tekst, czas = 8f });
        }

        static bool Jazda()
        {
            if (!MenuBezSwiata.Czuwa) return false;
            var raport = RideReport.Current;
            // A missing ride report counts as riding, as long as MenuBezSwiata.Czuwa holds.
            return raport == null || !raport.IsShown;
        }
    }
}
