/*
 * Builds the cycling/running choice screen on a canvas and returns the frame it was laid out in.
 * Buduj creates the root, background and frame, then picks a layout from MenuNowe.Format. Desktop
 * and tablet use the wide layout with two full cards, and tablet centres the 1920×1080 design
 * inside a scaled frame. Phones get picture-only cards, stacked in portrait and side by side in
 * landscape. Every card click, and the button on wide cards, calls wybierz with that card's
 * discipline. PoBudowie takes the returned frame and enlarges touch areas on non-desktop formats.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using static GarvoRia.EventUi;
using TMPro;
using GarvoRia.Core;

namespace GarvoRia
{
    /// <summary>
    /// Wybór dyscypliny w nowym wyglądzie (rower/bieganie).
    /// </summary>
    public static class DyscyplinaNowa
    {
        /// <summary>
        /// The setter is private, so only WylaczPoAwarii can set this flag; once it is true,
        /// nothing here resets it.
        /// </summary>
        public static bool Awaria { get; private set; }

        /// <summary>
        /// Marks the screen as failed and logs the whole exception, including its stack trace; UI
        /// objects already created are left in place.
        /// </summary>
        public static void WylaczPoAwarii(Exception e)
        {
            Awaria = true;
            Debug.LogError("[ekrany] AWARIA dyscyplina: " + e);
        }

        public static RectTransform Buduj(Canvas canvas, bool naStarcie, Dyscyplina ostatnia,
            Texture2D grafJazda, Texture2D grafBieg, string subJazda, string listJazda, string subBieg, string listBieg,
            System.Action<Dyscyplina> wybierz, UnityEngine.Events.UnityAction wstecz)
        {
            MenuNowe.ProbaAwarii("dyscyplina");
            Vector2 FS = CanvasSize();
            FormatMenu format = MenuNowe.Format;

            RectTransform R = EventUi.Rect("DyscyplinaNowa", canvas.transform);
            R.gameObject.AddComponent<MenuNoweWarstwa>();
            MenuNowe.Tlo(R, FS, true, new Vector4(960f, 760f, 600f, 170f));

            RectTransform U;
            // On desktop the frame is the 1920-wide design space itself. The 640-wide cards at 290
            // and 990 leave a 60 gap between them and a 290 margin on each side.
            if (format == FormatMenu.Komputer)
            {
                U = MenuNowe.Rama(R, FS);
                Szeroki(U, W: 1920f, x1: 290f, x2: 990f, naStarcie: naStarcie, ostatnia: ostatnia, grafJazda: grafJazda, grafBieg: grafBieg, subJazda: subJazda, listJazda: listJazda, subBieg: subBieg, listBieg: listBieg, wybierz: wybierz, wstecz: wstecz);
                return U;
            }
            // Tablet ignores safe-area insets, while phones subtract them: x and z come off the
            // width, y and w off the height, giving sr as the usable area.
            Vector4 v = format == FormatMenu.Tablet ? Vector4.zero : EventUi.SafeInsets();
            Vector2 sr = new Vector2(FS.x - v.x - v.z, FS.y - v.y - v.w);
            // Tablet scales by the whole canvas and phones by the inset-free area, so notches on
            // phones don't distort the scale.
            float sSzer = MenuNowe.SkalaFormatu(format, format == FormatMenu.Tablet ? FS : sr);
            float fW, fH;
            U = MenuNowe.RamaFormatu(R, FS, v, sSzer, out fW, out fH);
            if (format == FormatMenu.Tablet)
            {
                // Puts the 1080-tall design block in the middle of the spare height, limited to
                // 0..58. For example, fH 1100 gives floor(10) = 10, while fH 1200 gives 60,
                // clamped to 58.
                RectTransform uklad = MenuNowe.Pusty(U, "Uklad", 0f, Mathf.Clamp(Mathf.Floor((fH - 1080f) * 0.5f), 0f, 58f), fW, 1080f);
                // Shifts both card positions by half the extra width so the pair stays centred.
                // For example, fW 2160 gives jS 120 and cards at 410 and 1110.
                float jS = (fW - 1920f) * 0.5f;
                Szeroki(uklad, W: fW, x1: 290f + jS, x2: 990f + jS, naStarcie: naStarcie, ostatnia: ostatnia, grafJazda: grafJazda, grafBieg: grafBieg, subJazda: subJazda, listJazda: listJazda, subBieg: subBieg, listBieg: listBieg, wybierz: wybierz, wstecz: wstecz);
            }
            else
            {
                bool pion = format == FormatMenu.TelPion;
                // The larger side inset is divided by the scale so Telefon receives it in frame
                // units.
                Telefon(U, fW, fH, pion, Mathf.Max(v.x, v.z) / sSzer,
                    naStarcie: naStarcie, grafJazda: grafJazda, grafBieg: grafBieg, wybierz: wybierz, wstecz: wstecz);
            }
            Debug.Log("[ekrany] dyscyplina w nowym wyglądzie (" + format + " " + fW.ToString("0") + "×" + fH.ToString("0") + " ×" + sSzer.ToString("0.00") + ")");
            return U;
        }

        // ===== powiększenie reszty pól dotyku =====

        // Po zbudowaniu menu powiększamy za małe pola dotyku przycisków.
        public static void PoBudowie(RectTransform rama)
        {
            // A null frame, or the desktop format, leaves the touch areas unchanged.
            if (rama == null || MenuNowe.Format == FormatMenu.Komputer) return;
            // The returned count of enlarged buttons is only used in the log line.
            int n = MenuNowe.PowiekszDotyk(rama, rama, 64f);
            Debug.Log("[ekrany] dyscyplina: pola dotyku powiększone przy " + n + " przyciskach");
        }

        // ===== układ szeroki: komputer / tablet =====
        private static void Szeroki(RectTransform R, float W, float x1, float x2, bool naStarcie, Dyscyplina ostatnia,
            Texture2D grafJazda, Texture2D grafBieg, string subJazda, string listJazda, string subBieg, string listBieg,
            System.Action<Dyscyplina> wybierz, UnityEngine.Events.UnityAction wstecz)
        {
            float tytulX = 64f;
            if (!naStarcie)
            {
                TMP_Text wb = MenuNowe.GuzikZnak(R, "Wstecz", "lewo", "WSTECZ", 64f, 44f, 150f, 52f,
                    MenuNowe.Oliwka, Color.white, 15f, wstecz, MenuNowe.Gruby, -1f).t;
                wb.characterSpacing = 4f;
                // With the back button present the title starts at 238, which is 64 + the button's
                // 150 width + a 24 gap.
                tytulX = 238f;
            }
            MenuNowe.Napis(R, "Tytul", naStarcie ? "CO DZIŚ ROBISZ?" : "ZMIEŃ DYSCYPLINĘ",
                tytulX, 40f, 1000f, 60f, 34f, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft);
            // Centred in the layout width, so for W 1920 it starts at (1920-1400)/2 = 260.
            MenuNowe.Napis(R, "Pods", "Pod wybór ułoży się menu, czujniki, treningi i start. Dyscyplinę zmienisz w każdej chwili z ekranu głównego.",
                (W - 1400f) * 0.5f, 116f, 1400f, 26f, 15.5f, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.Center);

            // Only the card matching ostatnia gets the "OSTATNIO" badge, so at most one card shows
            // it.
            Karta(R, x1, Dyscyplina.Rower, "ROWER", subJazda, listJazda, "JADĘ", grafJazda, ostatnia == Dyscyplina.Rower, wybierz);
            Karta(R, x2, Dyscyplina.Bieganie, "BIEGANIE", subBieg, listBieg, "BIEGNĘ", grafBieg, ostatnia == Dyscyplina.Bieganie, wybierz);
        }

        // ===== karta: grafika u góry, treść pod nią =====
        private static void Karta(RectTransform R, float x, Dyscyplina d, string tytul, string sub, string lista, string guzik,
            Texture2D graf, bool ostatnio, System.Action<Dyscyplina> wybierz)
        {
            RawImage karta = MenuNowe.Plyta(R, "Karta_" + d, x, 210f, 640f, 701f, 0.94f, 0.90f);
            // Tilt role follows the phone flag first; otherwise cycling tilts as the left card and
            // running as the right.
            MenuNowePochyl.Zaloz(karta.rectTransform, MenuNowe.Telefon ? MenuNowePochyl.Rola.Zegarek
                : d == Dyscyplina.Rower ? MenuNowePochyl.Rola.Lewa : MenuNowePochyl.Rola.Prawa);
            Transform T = karta.transform;

            Grafika(T, /*x*/0f, /*y*/4f, /*w*/640f, /*h*/384f, graf);

            // yb is a vertical cursor: the title sits at 405, the subtitle at 451, and the list
            // starts at 515.
            float yb = 408f;
            MenuNowe.Napis(T, "Tytul", tytul, 28f, yb - 3f, 584f, 40f, 30f, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Center);
            yb += 43f;
            MenuNowe.Napis(T, "Sub", sub, 28f, yb, 584f, 50f, 17f, MenuNowe.Jasny, MenuNowe.Gruby, TextAlignmentOptions.Top, true);
            yb += 64f;
            // co można właśnie tu zrobić — mała kropka przy każdym wierszu
            float zaC = 564f, y = yb;
            // A null list counts as empty. Bullet characters are stripped and blank lines skipped,
            // so only real rows get a dot and take up a 30.5 step.
            foreach (string WierszR in (lista ?? "").Split('\n'))
            {
                string w = WierszR.Replace("•", "").Trim();
                if (w.Length == 0) continue;
                TMP_Text pw = MenuNowe.Napis(T, "L", w, 48f, y - 1f, zaC, 24f, 16f, MenuNowe.Tekst, MenuNowe.Gruby, TextAlignmentOptions.MidlineLeft);
                // szerokość napisu + kropka wyśrodkowane razem
                float sz = Mathf.Min(zaC, Mathf.Ceil(pw.GetPreferredValues(w, 4000f, 24f).x) + 2f);
                float x0 = Mathf.Round((620f - sz) * 0.5f);
                pw.rectTransform.anchoredPosition = new Vector2((x0 + 20f), -(y - 1f));
                pw.rectTransform.sizeDelta = new Vector2(sz, 24f);
                MenuNowe.Prost(T, "Kw", x0, y + 6f, 9f, 9f, MenuNowe.Lim);
                y += 30.5f;
            }
            // guzik na dole — szerokość dopasowana do napisu, wyśrodkowany na karcie
            MenuNowe.GuzikUi gz = MenuNowe.GuzikZnak(T, "Guzik", null, guzik,
                28f, 619f, 190f, 56f, d == Dyscyplina.Rower ? MenuNowe.Lim : MenuNowe.Oliwka,
                d == Dyscyplina.Rower ? MenuNowe.Granat : Color.white, 16f, () => wybierz(d));
            // Auto-sizing is turned off and the mesh rebuilt right away, so textBounds reports the
            // 16pt label now rather than after the next layout pass. Empty bounds (≤1) fall back
            // to preferredWidth.
            gz.t.enableAutoSizing = false;
            gz.t.fontSize = 16f;
            gz.t.ForceMeshUpdate();
            float szN = gz.t.textBounds.size.x > 1f ? gz.t.textBounds.size.x : gz.t.preferredWidth;
            float skN = MenuNowe.SkosDla(56f);
            // Width is 24 left padding + text + 10 gap + 19 arrow + 24 right padding + the slant.
            // For example, text 60 and slant 20 give 157.
            float gw = Mathf.Round(24f + szN + 10f + 19f + 24f + skN);
            gz.tlo.rectTransform.sizeDelta = new Vector2(gw, 56f);
            gz.tlo.rectTransform.anchoredPosition = new Vector2(Mathf.Round((640f - gw) * 0.5f), gz.tlo.rectTransform.anchoredPosition.y);
            // The label box is narrowed by slant+10 on each side. The 29 right margin (10 gap + 19
            // arrow) keeps the text clear of the icon.
            gz.t.rectTransform.sizeDelta = new Vector2(gw - 2f * (skN + 10f), 56f);
            gz.t.margin = new Vector4(0f, 0f, 29f, 0f);
            // The arrow sits 24 + slant/2 from the right edge, and 18.5 = (56-19)/2 centres it
            // vertically.
            MenuNowe.Ik(gz.tlo.transform, "prawo", gw - 24f - 19f - skN * 0.5f, 18.5f, 19f,
                d == Dyscyplina.Rower ? MenuNowe.Granat : Color.white);
            if (ostatnio)
                Ostatnio(T);
            // The whole card is a second click target with the same callback, brightening to 1.15.
            MenuNowe.Klik(karta, () => wybierz(d)).jasnosc = 1.15f;
        }

        // plakietka „OSTATNIO” przy ostatnio wybranej dyscyplinie
        private static void Ostatnio(Transform T)
        {
            RectTransform ko = MenuNowe.Wybrane(T, 18f, 22f);
            // Inactive children are searched too; if no text is found, the badge is still resized
            // but keeps its text.
            TMP_Text pl = ko.GetComponentInChildren<TMP_Text>(true);
            if (pl != null) pl.text = "OSTATNIO";
            ko.sizeDelta = new Vector2(110f, 22f);
            if (pl != null) pl.rectTransform.sizeDelta = new Vector2(84f, 22f);
        }
        private static void Grafika(Transform T, float x, float y, float w, float h, Texture2D graf)
        {
            // The gradient floor fills the picture area behind the image and ignores raycasts, so
            // taps reach the card's own click handler.
            Graphic podloga = MenuNowe.Grad(T, "Scena", x, y, w, h, new Color(0.02f, 0.035f, 0.10f, 1f), new Color(0.05f, 0.09f, 0.24f, 1f));
            podloga.raycastTarget = false;
            if (graf != null)
            {
                // A zero-height texture falls back to a 5:3 ratio. The image is fitted inside w×h
                // and centred. For example, a 16:9 graphic in 640×384 gives 640×360, offset 12
                // down.
                float grAsp = graf.height > 0 ? (float)graf.width / graf.height : 5f / 3f;
                float fw = Mathf.Min(w, h * grAsp), fh = fw / grAsp;
                RawImage f = MenuNowe.Foto(T, "Grafika", x + (w - fw) * 0.5f, y + (h - fh) * 0.5f, fw, fh);
                f.texture = graf;
                f.uvRect = new Rect(0f, 0f, 1f, 1f);
                f.color = Color.white;
            }
            // zanik w dół — niech ramka karty nie ucina grafiki na prostej kresce
            RawImage zanik = MenuNowe.Foto(T, "Zanik", x, y + h - 80f, w, 80f);
            zanik.texture = MenuNowe.GradTex(new Color(0.055f, 0.106f, 0.27f, 0f), new Color(0.055f, 0.106f, 0.27f, 1f));
            zanik.color = Color.white;
        }

        // ===== telefon: karty jedna pod drugą (pion) lub obok siebie (poziom) =====
        private static void Telefon(RectTransform R, float FW, float FH, bool pion, float insL,
            bool naStarcie, Texture2D grafJazda, Texture2D grafBieg,
            System.Action<Dyscyplina> wybierz, UnityEngine.Events.UnityAction wstecz)
        {
            // Portrait uses a fixed 24 margin. Landscape uses 40 minus the side inset, but never
            // less than 18: insL 10 gives 30, while insL 30 gives 18.
            float ins = pion ? 24f : Mathf.Max(18f, 40f - insL);
            float x0 = ins, x1 = FW - ins, uklW = x1 - x0;
            float topY = pion ? 30f : 25f;
            float topFs = pion ? 27f : 24f;
            float dolnaRef = x0;
            if (!naStarcie)
            {
                float ty = pion ? 14f : 10f, th = pion ? 60f : 56f;
                UiSlantRect tw = MenuNowe.Skos(R, "Wstecz", x0, ty, 148f, th, MenuNowe.Oliwka, 14f, true, true, true);
                MenuNowe.Znak(tw.transform, "lewo", 24f, (th - 16f) * 0.5f, 16f, Color.white, 2.4f);
                MenuNowe.Napis(tw.transform, "T", "WSTECZ", 46f, 0f, 92f, th, 16f, Color.white, MenuNowe.Gruby, TextAlignmentOptions.MidlineLeft).characterSpacing = 4f;
                MenuNowe.Klik(tw, wstecz);
                // With a back button, the title starts 20 past its 148 width.
                dolnaRef = x0 + 148f + 20f;
            }
            MenuNowe.Napis(R, "Tytul", naStarcie ? "CO DZIŚ ROBISZ?" : "ZMIEŃ DYSCYPLINĘ",
                dolnaRef, topY + topFs * 0.5f - 28f, x1 - dolnaRef, 56f, topFs, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft);

            float karH = pion ? 70f : 58f, gr = pion ? 27f : 24f;
            if (pion)
            {
                // Each portrait card is 4 + a picture 0.6 of its width + the name strip. Both
                // cards and the 18 gap are centred between 92 and FH-18, never starting above 92.
                // For example, uklW 1000 and FH 1900 give trzPow 674 and trzY 304.
                float kaszW = uklW, trzPow = 4f + Mathf.Round(kaszW * 0.6f) + karH, odstPio = 18f;
                float trzDo = FH - 18f, trzOd = 92f;
                float trzY = Mathf.Max(trzOd, trzOd + (trzDo - trzOd - (2f * trzPow + odstPio)) * 0.5f);
                KartaTel(R, x0, trzY, kaszW, trzPow, karH, gr, Dyscyplina.Rower, "ROWER", grafJazda, wybierz);
                KartaTel(R, x0, trzY + trzPow + odstPio, kaszW, trzPow, karH, gr, Dyscyplina.Bieganie, "BIEGANIE", grafBieg, wybierz);
            }
            else
            {
                float kaszTek = Mathf.Floor((uklW - 16f) * 0.5f), trzDo = FH - 6f, trzPowTek = 4f + Mathf.Round(kaszTek * 0.6f) + karH;
                float trzOd = 70f;
                // If the landscape cards are too tall for the space between 70 and FH-6, the
                // height is capped and the width recomputed by inverting the same formula. The
                // pair is then centred in both directions.
                if (trzPowTek > trzDo - trzOd) { trzPowTek = trzDo - trzOd; kaszTek = Mathf.Floor((trzPowTek - 4f - karH) / 0.6f); }
                float trzLW = x0 + (uklW - (2f * kaszTek + 16f)) * 0.5f, trzY = trzOd + (trzDo - trzOd - trzPowTek) * 0.5f;
                KartaTel(R, trzLW, trzY, kaszTek, trzPowTek, karH, gr, Dyscyplina.Rower, "ROWER", grafJazda, wybierz);
                KartaTel(R, trzLW + kaszTek + 16f, trzY, kaszTek, trzPowTek, karH, gr, Dyscyplina.Bieganie, "BIEGANIE", grafBieg, wybierz);
            }
        }

        // Karta tylko z grafiką i nazwą dyscypliny.
        private static void KartaTel(RectTransform R, float x, float y, float w, float h, float pasek, float kroj, Dyscyplina d, string nazwa, Texture2D graf,
            System.Action<Dyscyplina> wybierz)
        {
            RawImage karta = MenuNowe.Plyta(R, "Karta_" + d, x, y, w, h, 0.94f, 0.90f);
            MenuNowePochyl.Zaloz(karta.rectTransform, MenuNowePochyl.Rola.Srodek);
            Transform T = karta.transform;
            // The picture takes everything between the top 4 and the name strip at the bottom.
            Grafika(T, 0f, 4f, w, h - 4f - pasek, graf);
            // A strip taller than 60 (the portrait 70) gets 22 side padding; the landscape 58
            // strip gets 20.
            float pad = pasek > 60f ? 22f : 20f;
            MenuNowe.Napis(T, "Nazwa", nazwa, pad, h - pasek, w - 2f * pad, pasek, kroj, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.Center);
            MenuNowe.Klik(karta, () => wybierz(d)).jasnosc = 1.15f;
        }
    }
}
