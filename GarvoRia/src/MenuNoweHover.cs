/*
 * Gives a UI element hover feedback. Pointer enter and exit toggle nad, pass the change to
 * MenuNowe.Lapka and Zmiana, and Update eases t toward 1 while hovered or forced by Wymus,
 * otherwise toward 0. Zastosuj uses t to brighten jasny, raise unies and stretch pasek along X.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System;

namespace GarvoRia
{
    public class MenuNoweHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [Tooltip("O ile jaśniejszy przy najechaniu myszką (1 = bez zmian)")]
        public float jasnosc = 1.22f;
        [Tooltip("O ile podjechać (piksele, plus = w górę)")]
        public float oIle = 0f;
        public UnityEngine.UI.Graphic jasny;
        public RectTransform unies;

        public RectTransform pasek;        // skala X rośnie od 0 do 1 przy najechaniu
        public Action<bool> Zmiana;        // wołane przy najechaniu i zjeździe kursora

        public bool wylaczony;
        bool nad;                          // czy kursor jest nad elementem

        bool bazaJest;
        bool miejsceJest;
        bool wymuszone;                    // podświetlenie bez kursora
        float t;
        Color baza;
        Vector2 miejsce;

        /// <summary>
        /// Replaces the remembered base color. Without this call, the base is captured from jasny
        /// the first time Zastosuj runs.
        /// </summary>
        public void Baza(Color c) { baza = c; bazaJest = true; Zastosuj(); }
        public void Wymus(bool on) { wymuszone = on; }

        public bool Nad => nad;

        void OnEnable() => nad = false;
        void OnDisable()
        {
            // Disabling while hovered sends the matching exit calls, so enter and exit calls stay
            // paired. t drops to 0 at once.
            if (nad) { nad = false; MenuNowe.Lapka(false); Zmiana?.Invoke(false); }
            t = 0f; Zastosuj();
        }

        public void OnPointerEnter(PointerEventData e)    // najechanie
        {
            // wylaczony blocks only entering, so a hover that started earlier can still end.
            if (wylaczony || nad) return;
            nad = true; MenuNowe.Lapka(true); Zmiana?.Invoke(true);
        }
        public void OnPointerExit(PointerEventData e)     // zjazd
        {
            if (!nad) return;
            nad = false; MenuNowe.Lapka(false); Zmiana?.Invoke(false);
        }

        void Update()
        {
            float cel = ((nad || wymuszone) && !wylaczony) ? 1f : 0f;
            if (Mathf.Approximately(t, cel)) return;
            // At a rate of 7 per second, a full fade takes about 0.14 s.
            t = Mathf.MoveTowards(t, cel, Time.unscaledDeltaTime * 7f);
            Zastosuj();
        }

        void Zastosuj()    // t ∈ [0,1]
        {
            if (jasny != null)
            {
                if (!bazaJest) { baza = jasny.color; bazaJest = true; }
                float m = Mathf.Lerp(1f, jasnosc, t);
                // For example, base r 0.5 at t = 1 becomes 0.5 × 1.22 + 0.02 = 0.63. Each channel
                // is capped at 1 and alpha is kept.
                jasny.color = new Color(Mathf.Min(1f, baza.r * m + 0.02f * t),   // chłodniutko
                                        Mathf.Min(1f, baza.g * m + 0.02f * t),
                                        Mathf.Min(1f, baza.b * m + 0.03f * t), baza.a);
            }
            if (unies != null && oIle != 0f)
            {
                // The rest position is captured on first use and the lift is always added to it.
                if (!miejsceJest) { miejsce = unies.anchoredPosition; miejsceJest = true; }
                unies.anchoredPosition = miejsce + new Vector2(0f, oIle * t);
            }
            if (pasek != null) pasek.localScale = new Vector3(t, 1f, 1f);
        }
    }
}
