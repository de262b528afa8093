/*
 * Builds the parts of the ride options screen that preview a route: photo or silhouette tiles,
 * sample ERG and segment overlays, an elevation summary panel, and an interactive start picker
 * with a map and a profile. BuildStartView creates the start picker's graphics once and keeps
 * references to them in the StartView held in sv. UpdateStartView then moves the markers and
 * rewrites the text from stM and lastM, so changing the start point does not rebuild the view. Map
 * taps go through MapKm and profile taps through p.x * len, and both reach PickStart. The Kilka
 * helpers build a deduplicated route catalogue and use it to count, check and sum the routes of a
 * multi-route plan.
 */
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem.UI;
using GarvoRia.Core;
using GarvoRia.Events;
using GarvoRia.Ftp;

namespace GarvoRia
{
    public partial class RideOptionsScreen : MonoBehaviour
    {
        void Photo(RectTransform box, float w, float h, Texture tex)
        {
            // In full mode with an active scene, no widget is built here; the texture is only
            // stored in fotoTex for the scene to use.
            if (pelny && tex != null && scenaFoto != null && scena != null && scena.gameObject.activeSelf)
            {
                fotoTex = tex;
                return;
            }
            // With no photo, a lime outline of the route is drawn instead; it gets a null shape
            // when the entry has no preview.
            if (tex == null)
            {
                RouteEntry e = Entry();
                RouteShapeGraphic fb = EventUi.Rect("Sylwetka", box).gameObject.AddComponent<RouteShapeGraphic>();
                fb.raycastTarget = false;
                fb.color = HudSkin.Lime;
                fb.thickness = S(4f);
                fb.padding = S(30f);
                fb.SetShape(e != null && e.HasPreview ? e.shape : null);
                return;
            }
            RawImage ri = EventUi.Rect("Kadr", box).gameObject.AddComponent<RawImage>();
            ri.raycastTarget = false;
            ri.texture = tex;
            // The crop uses the box aspect ratio w/h, with h floored at 1 so a zero height cannot
            // divide by zero.
            ri.uvRect = RouteEntry.CoverUv(tex, w / Mathf.Max(1f, h));
        }

        /// <summary>
        /// Draws a mock trainer readout with fixed sample numbers; only the power figure and the
        /// hint change with erg.
        /// </summary>
        void ErgOverlay(RectTransform box, float w, float h, bool erg)
        {
            EventUi.TopLeft(EventUi.Text(box, "Moc", (erg ? "230" : "246") + "<size=45%> W</size>", S(h * 0.14f), HudSkin.Lime, UiRuntimeFonts.Display, TextAlignmentOptions.Top, false).rectTransform,
                0f, S(h * 0.07f), S(w), S(h * 0.2f));
            RectTransform rail = EventUi.Fill(box, "Belka", new Color(0.11f, 0.149f, 0.271f, 0.92f), false).rectTransform;
            EventUi.TopLeft(rail, S(w * 0.12f), S(h * 0.33f), S(w * 0.76f), S(h * 0.16f));
            RectTransform fill = EventUi.Fill(rail, "Cel", new Color(0.808f, 0.969f, 0.078f, 0.9f), false).rectTransform;
            // The target bar is anchored from 38% to 100% of the rail, so it fills the right 62%
            // of it.
            fill.anchorMin = new Vector2(0.38f, 0f);
            fill.anchorMax = Vector2.one;
            fill.offsetMin = fill.offsetMax = Vector2.zero;
            EventUi.Stretch(EventUi.Text(rail, "Zostalo", "<size=55%>ZOSTAŁO </size>4:12", S(h * 0.07f), Color.white, UiRuntimeFonts.Display, TextAlignmentOptions.MidlineLeft, false).rectTransform,
                S(w * 0.025f), 0f, 0f, 0f);
            EventUi.Stretch(EventUi.Text(rail, "CelW", "<size=55%>CEL </size>230 W", S(h * 0.07f), HudSkin.Ink, UiRuntimeFonts.Display, TextAlignmentOptions.MidlineRight, false).rectTransform,
                0f, 0f, S(w * 0.025f), 0f);
            EventUi.TopLeft(EventUi.Text(box, "Hint", erg ? "ERG TRZYMA 230 W" : "ZMNIEJSZ WATY", S(h * 0.065f), Color.white, UiRuntimeFonts.Display, TextAlignmentOptions.Top, false).rectTransform,
                0f, S(h * 0.55f), S(w), S(h * 0.12f));
        }

        void SegOverlay(RectTransform box, float w, float h)
        {
            // Only the first segment is previewed; with no segments the card falls back to the
            // generic climb name.
            SegDto seg = segs.Count > 0 ? segs[0] : null;
            float cw = w * 0.56f, ch = h * 0.30f;
            RectTransform card = EventUi.Card(box, "Karta", OverlayDark, 0f, false).rectTransform;
            // The card is 56% of the box wide and 30% high, centred horizontally at (w - cw) / 2
            // and 8% down from the top.
            EventUi.TopLeft(card, S((w - cw) * 0.5f), S(h * 0.08f), S(cw), S(ch));
            EventUi.TopLeft(EventUi.Text(card, "Za", "ZA 300 M", S(ch * 0.3f), HudSkin.Lime, UiRuntimeFonts.Display, TextAlignmentOptions.Top, false).rectTransform,
                0f, S(ch * 0.08f), S(cw), S(ch * 0.36f));
            EventUi.TopLeft(EventUi.Ellipsis(EventUi.Text(card, "Nazwa", (seg != null ? SegName(seg) : "PODJAZD").ToUpperInvariant(), S(ch * 0.17f), Color.white, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.Top, false)).rectTransform,
                S(cw * 0.05f), S(ch * 0.46f), S(cw * 0.9f), S(ch * 0.22f));
            EventUi.TopLeft(EventUi.Text(card, "Samo", "LICZY SIĘ SAMO, BEZ START", S(ch * 0.12f), HudSkin.Text2, UiRuntimeFonts.Bold, TextAlignmentOptions.Top, false).rectTransform,
                0f, S(ch * 0.72f), S(cw), S(ch * 0.2f));
        }

        void Pill(RectTransform box, float w, float h, string text)
        {
            // In full mode the text is only stored in pillTxt and no chip is created here.
            if (pelny) { pillTxt = text; return; }
            RectTransform pill = EventUi.Chip(box, "Plakietka", text, OverlayDark, Color.white, S(h * 0.10f), S(h * 0.045f));
            TMP_Text t = pill.GetComponentInChildren<TMP_Text>(true);
            if (t != null)
            {
                t.fontStyle = FontStyles.Normal;
                // The chip's content is applied again after the font style is changed.
                EventUi.SetChip(pill, text, OverlayDark, Color.white);
            }
            // Width comes from the chip's own sizeDelta, which is already in scaled units, so it
            // is not passed through S.
            EventUi.TopLeft(pill, S(w * 0.03f), S(h * 0.85f), pill.sizeDelta.x, S(h * 0.1f));
        }

        void BuildProfilePanel(RectTransform box, float w, float h)
        {
            // While a full multi-route ride is pending, the panel describes PelnaWpis() and falls
            // back to Entry() when that returns null.
            RouteEntry e = KilkaTrasJazda.CzekaPelna ? (PelnaWpis() ?? Entry()) : Entry();
            EventUi.Stretch(EventUi.Fill(box, "Tlo", PanelDark, false).rectTransform, 0f, 0f, 0f, 0f);
            TMP_Text hdr = EventUi.Text(box, "Hdr", "PROFIL TRASY", S(Pk(h, 0.045f, 13f)), HudSkin.Text2, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.TopLeft, false);
            hdr.characterSpacing = uk == Uklad.Komputer ? 8f : 2f;
            EventUi.TopLeft(hdr.rectTransform, S(w * 0.04f), S(h * 0.05f), S(w * 0.9f), S(h * 0.08f));
            // An elevation chart needs at least two samples, so shorter or missing profiles leave
            // the area empty.
            if (e != null && e.elevation != null && e.elevation.Length > 1)
            {
                RectTransform profileBox = EventUi.Rect("Wykres", box);
                EventUi.TopLeft(profileBox, S(w * 0.04f), S(h * 0.16f), S(w * 0.92f), S(h * 0.5f));
                ElevationGraphic ch = profileBox.gameObject.AddComponent<ElevationGraphic>();
                ch.raycastTarget = false;
                // In ERG mode the fill and ridge are dimmed, because gradient does not drive
                // resistance there.
                ch.color = new Color(HudSkin.Lime.r, HudSkin.Lime.g, HudSkin.Lime.b, ErgOn ? 0.12f : 0.30f);
                ch.ridgeColor = ErgOn ? HudSkin.Muted : HudSkin.Lime;
                ch.ridge = S(2.5f);
                ch.minRangeM = 60f;
                ch.SetProfile(e.elevation);
            }
            float maxG = e != null ? e.maxGradePct : 0f;
            // The trainer gradient is scaled by the difficulty percentage only when the panel is
            // enabled and neither Cps nor ERG is active; otherwise it is multiplied by 100/100.
            bool heavy = PanelOk && !Cps && !ErgOn;
            // Example: maxG 8 with DiffPct 50 gives 4.0; a ",0" from Pl1 is stripped so it shows
            // as "4 %".
            string shown = ErgOn ? "ERG" : Pl1(maxG * (heavy ? st.DiffPct : 100) / 100f).Replace(",0", "") + " %";
            Liczba(box, w, h, 0, "NA TRASIE", Mathf.RoundToInt(maxG) + " %", Color.white);
            Liczba(box, w, h, 1, "NA TRENAŻERZE", shown, ErgOn ? HudSkin.Muted : HudSkin.Lime);
            Liczba(box, w, h, 2, "W GÓRĘ", e != null ? Mathf.RoundToInt(e.elevM) + " m" : "-", Color.white);
        }

        void Liczba(RectTransform box, float w, float h, int i, string label, string val, Color c)
        {
            // Columns start at 4%, 35% and 66% of the width for i = 0, 1 and 2, and each is 30%
            // wide, so the last one ends at 96%.
            float kw = w * 0.3f, x = w * 0.04f + i * w * 0.31f;
            TMP_Text lb = EventUi.Text(box, "L" + i, label, S(Pk(h, 0.042f, 12f)), HudSkin.Text2, UiRuntimeFonts.Bold, TextAlignmentOptions.TopLeft, false);
            lb.characterSpacing = 1f;
            EventUi.TopLeft(lb.rectTransform, S(x), S(h * 0.71f), S(kw), S(h * 0.07f));
            EventUi.TopLeft(EventUi.Ellipsis(EventUi.Text(box, "V" + i, val, S(Pk(h, 0.1f, KafelCut)), c, UiRuntimeFonts.Display, TextAlignmentOptions.TopLeft, false)).rectTransform,
                S(x), S(h * 0.78f), S(kw), S(h * 0.15f));
        }

        /// <summary>
        /// Holds the start picker's live widgets and geometry. pts are map points as 0..1 fractions
        /// of the map, cum holds their running path length in map pixels, and eMin and eRange map
        /// heights onto the profile's 0..1 range.
        /// </summary>
        sealed class StartView
        {
            public RectTransform map, profLine, profLast; public RectTransform prof; public UiKropka dot, lastDot, profDot; public TMP_Text d1, d2, d3; public Vector2[] pts; public float[] cum; public float eRange, eMin;
        }

        void BuildStartView(RectTransform box, float w, float h)
        {
            RouteEntry e = Entry();
            // sv is replaced on every build, so the old widgets' references are dropped together
            // with it.
            sv = new StartView();
            float len = LenM();
            // The computer layout sizes the map square-ish from the height (80% of h); the other
            // layouts give it 45% of the width. The right panel takes whatever width remains.
            float mapW = Mathf.Round(uk == Uklad.Komputer ? h * 0.8f : w * 0.45f), panW = w - mapW;
            RectTransform map = EventUi.Fill(box, "Mapa", HudSkin.Navy3, true).rectTransform;
            EventUi.TopLeft(map, 0f, 0f, S(mapW), S(h));
            sv.map = map;
            Texture tex; Rect uvCrop; Vector2[] pts;
            // The orthophoto crop is tried first. Its output points become the track; if it fails,
            // the preview shape is used.
            if (e != null && e.CropMap(mapW / Mathf.Max(1f, h), 0.08f, out tex, out uvCrop, out pts))
            {
                RawImage foto = EventUi.Rect("Ortofoto", map).gameObject.AddComponent<RawImage>();
                foto.raycastTarget = false;
                foto.texture = tex;
                foto.uvRect = uvCrop;
                sv.pts = pts;
            }
            else if (e != null && e.HasPreview)
            {
                // The preview shape is fitted into a square of side min(mapW, h) - 24, centred,
                // then normalised by mapW and h. Example: with mapW 300 and h 200, the side is 176
                // and the offsets are 62 and 12, so shape point (0,0) maps to (0.207, 0.06).
                float sMap = Mathf.Min(mapW, h) - 24f;
                float oxMap = (mapW - sMap) * 0.5f, oyMap = (h - sMap) * 0.5f;
                sv.pts = new Vector2[e.shape.Length];
                for (int i = 0; i < e.shape.Length; i++) sv.pts[i] = new Vector2((oxMap + e.shape[i].x * sMap) / mapW, (oyMap + e.shape[i].y * sMap) / h);
            }
            if (sv.pts != null && sv.pts.Length > 1)
            {
                // Distances are measured in pixels, by scaling x by mapW and y by h, so path
                // fractions are not skewed on a non-square map. cum must exist before SubShape
                // runs for the segment overlays below.
                sv.cum = new float[sv.pts.Length];
                for (int i = 1; i < sv.pts.Length; i++)
                    sv.cum[i] = sv.cum[i - 1] + new Vector2((sv.pts[i].x - sv.pts[i - 1].x) * mapW, (sv.pts[i].y - sv.pts[i - 1].y) * h).magnitude;
                RouteShapeGraphic track = EventUi.Rect("Przebieg", map).gameObject.AddComponent<RouteShapeGraphic>();
                track.raycastTarget = false;
                track.color = new Color(1f, 1f, 1f, 0.85f);
                track.thickness = S(3f);
                track.stretch = true;
                track.padding = 0f;
                track.SetShape(sv.pts);
                foreach (SegDto s in segs)
                {
                    // Segment start and end metres become fractions of the route length; the
                    // length is floored at 1 metre to avoid dividing by zero.
                    Vector2[] ss = SubShape(s.start_m / Mathf.Max(1f, len), s.end_m / Mathf.Max(1f, len));
                    if (ss == null) continue;
                    RouteShapeGraphic sg = EventUi.Rect("Odcinek_" + s.id, map).gameObject.AddComponent<RouteShapeGraphic>();
                    sg.raycastTarget = false;
                    sg.color = s.type == "sprint" ? SegSprint : SegClimb;
                    sg.thickness = S(7f);
                    sg.stretch = true;
                    sg.padding = 0f;
                    sg.SetShape(ss);
                }
                if (lastOk) { sv.lastDot = Kropka(map, "Ostatnio", Amber, HudSkin.Navy, S(16f), S(4f)); }
                sv.dot = Kropka(map, "Start", Color.white, HudSkin.Lime, S(KafelCut), S(6f));
                // A tap on the map snaps to the nearest track point through MapKm and is ignored
                // unless StartOk.
                map.gameObject.AddComponent<UiDotyk>().onPick = p => { if (StartOk) PickStart(RideStartMode.AtKm, MapKm(p), ""); };
            }
            RectTransform body = EventUi.Fill(box, "Prawa", PanelDark, false).rectTransform;
            EventUi.TopLeft(body, S(mapW), 0f, S(panW), S(h));
            bool wide = uk == Uklad.Komputer, land = uk == Uklad.Poziom;
            // x0 is both the side padding and the first y offset.
            float x0 = wide ? KafelCut : 12f;
            float y = x0;
            if (!land)
            {
                bool touch = BramevelPlatforma.Mobilna || uk != Uklad.Komputer;
                TMP_Text hdr = EventUi.Text(body, "Hdr", "PROFIL · " + (touch ? "DOTKNIJ" : "KLIKNIJ") + ", GDZIE ZACZYNASZ", S(13f), HudSkin.Text2, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.TopLeft, true);
                hdr.characterSpacing = wide ? 8f : 1.5f;
                // The header may wrap, so its height is measured for the available width, divided
                // by u, and then added to y like the other offsets that go through S.
                float hdrH = Mathf.Ceil(hdr.GetPreferredValues(hdr.text, S(panW - 2f * x0), 0f).y) / u;
                EventUi.TopLeft(hdr.rectTransform, S(x0), S(y), S(panW - 2f * x0), S(hdrH));
                y += hdrH + 6f;
            }
            float pw = panW - 2f * x0;
            float ph = wide ? h * 0.4f : land ? h * 0.36f : h * 0.3f;
            // This fill's alpha is almost zero, so it draws next to nothing while still serving as
            // the profile's container.
            RectTransform prof = EventUi.Fill(body, "Profil", new Color(1f, 1f, 1f, 0.001f), true).rectTransform;
            EventUi.TopLeft(prof, S(x0), S(y), S(pw), S(ph));
            sv.prof = prof;
            if (e != null && e.elevation != null && e.elevation.Length > 1)
            {
                foreach (SegDto s in segs)
                {
                    Color sc = s.type == "sprint" ? SegSprint : SegClimb;
                    RectTransform band = EventUi.Fill(prof, "Pas_" + s.id, new Color(sc.r, sc.g, sc.b, 0.24f), false).rectTransform;
                    // Bands use clamped anchors, so segments that run past the route ends are cut
                    // at its edges.
                    band.anchorMin = new Vector2(Mathf.Clamp01(s.start_m / Mathf.Max(1f, len)), 0f);
                    band.anchorMax = new Vector2(Mathf.Clamp01(s.end_m / Mathf.Max(1f, len)), 1f);
                    band.offsetMin = band.offsetMax = Vector2.zero;
                }
                ElevationGraphic pch = EventUi.Rect("Wykres", prof).gameObject.AddComponent<ElevationGraphic>();
                pch.raycastTarget = false;
                pch.color = new Color(HudSkin.Lime.r, HudSkin.Lime.g, HudSkin.Lime.b, 0.22f);
                pch.ridgeColor = HudSkin.Lime;
                pch.ridge = S(2f);
                pch.minRangeM = 30f;
                pch.SetProfile(e.elevation);
                float mn = float.MaxValue, mx = float.MinValue;
                foreach (float v in e.elevation) { if (v < mn) mn = v; if (v > mx) mx = v; }
                sv.eMin = mn;
                // The range is floored at 30 m, the same minimum given to the chart as minRangeM,
                // so a flat route does not put the dot at an extreme.
                sv.eRange = Mathf.Max(mx - mn, 30f);
                if (lastOk) sv.profLast = EventUi.Fill(prof, "Ostatnio", new Color(Amber.r, Amber.g, Amber.b, 0.85f), false).rectTransform;
                sv.profLine = EventUi.Fill(prof, "Kreska", Color.white, false).rectTransform;
                sv.profDot = Kropka(prof, "Punkt", Color.white, HudSkin.Lime, S(14f), S(3.5f));
            }
            // p.x is taken as a 0..1 fraction of the profile width and multiplied by the route
            // length in metres. This handler is added even when there is no elevation data.
            prof.gameObject.AddComponent<UiDotyk>().onPick = p => { if (StartOk) PickStart(RideStartMode.AtKm, p.x * len, ""); };
            y += ph + 4f;
            if (!land)
            {
                EventUi.TopLeft(EventUi.Text(body, "Os", "0 KM", S(12f), HudSkin.Muted, UiRuntimeFonts.Bold, TextAlignmentOptions.TopLeft, false).rectTransform,
                    S(x0), S(y), S(PionTop), S(20f));
                EventUi.TopLeft(EventUi.Text(body, "Os2", Km(len) + " KM", S(12f), HudSkin.Muted, UiRuntimeFonts.Bold, TextAlignmentOptions.TopRight, false).rectTransform,
                    S(panW - x0 - 120f), S(y), S(120f), S(20f));
                y += 24f;
            }
            float bf = wide ? 22f : land ? 15f : 17f, lf = wide ? 11.5f : land ? 11f : 12f;
            sv.d1 = Dane(body, "D1", x0, y, pw * .5f, lf, bf, Color.white);
            sv.d2 = Dane(body, "D2", x0 + pw * .5f, y, pw * .5f, lf, bf, Color.white);
            // y moves down by the two lines' font sizes times 1.35, plus a gap, to clear the first
            // row of data boxes.
            y += (lf + bf) * 1.35f + 8f;
            if (!land)
            {
                sv.d3 = Dane(body, "D3", x0, y, pw, lf, bf * 0.8f, HudSkin.Lime);
            }
            if (wide && segs.Count > 0)
            {
                // The legend sits below the D3 box, using D3's smaller value size (bf * 0.8).
                float legendY = y + (lf + bf * 0.8f) * 1.5f + 4f;
                Legenda(body, x0, legendY, SegClimb, Jezyk.T("PODJAZD").ToLowerInvariant());   // no bare "podjazd" pair, which would turn names
                Legenda(body, x0 + 112f, legendY, SegSprint, "sprint");
            }
            // The first update places all markers and text for the current start distance.
            UpdateStartView();
        }

        TMP_Text Dane(RectTransform parent, string name, float x, float y, float w, float lfs, float vfs, Color c)
        {
            TMP_Text t = EventUi.Text(parent, name, "", S(vfs), c, UiRuntimeFonts.Display, TextAlignmentOptions.TopLeft, true);
            // The negative line spacing pulls the value line up under its smaller label line.
            t.lineSpacing = -6f;
            EventUi.TopLeft(t.rectTransform, S(x), S(y), S(w), S((lfs + vfs) * 1.5f));
            // Each call overwrites dataLabelSize, so the last box built sets the label size used
            // by Dana for all of them.
            dataLabelSize = S(lfs);
            return t;
        }

        static string Dana(string label, string value, float labelPx)
        {
            // The label size is formatted as an integer with the invariant culture, so 12.4
            // becomes "<size=12>" in any locale.
            return "<size=" + labelPx.ToString("0", CultureInfo.InvariantCulture) + "><color=#C3CCE0>" + label + "</color></size>\n" + value;
        }

        UiKropka Kropka(RectTransform parent, string name, Color fill, Color ring, float d, float ringW)
        {
            UiKropka k = EventUi.Rect(name, parent).gameObject.AddComponent<UiKropka>();
            k.raycastTarget = false;
            k.color = fill;
            k.ring = ring;
            k.ringW = ringW;
            RectTransform rt = k.rectTransform;
            Vector2 ac = new Vector2(.5f, .5f);
            // Anchors and pivot are centred so that Pin can later place the dot's centre exactly
            // on a fractional point.
            rt.anchorMax = ac; rt.anchorMin = ac; rt.pivot = ac;
            rt.sizeDelta = new Vector2(d, d);
            return k;
        }

        /// <summary>Punkty mapy od f0 do f1 ułamka odcinka, do wykreślenia samej jego kreski.</summary>
        Vector2[] SubShape(float f0, float f1)
        {
            // Null means there is nothing to draw: no track, a track of zero length, or an empty
            // or reversed range.
            if (sv == null || sv.pts == null || sv.cum == null) return null;
            float tot = sv.cum[sv.cum.Length - 1];
            if (tot <= 0f || f1 <= f0) return null;
            // The result is the interpolated start point, then every vertex strictly inside the
            // range, then the interpolated end point. Example: with cum 0,10,30,40 and range
            // 0.2..0.8, vertices 1 and 2 are kept, and the ends lie 80% of the way along the first
            // leg and 20% of the way along the last leg.
            List<Vector2> o = new List<Vector2> { MapPoint(f0) };
            for (int i = 0; i < sv.pts.Length; i++)
            {
                float f = sv.cum[i] / tot;
                if (f > f0 && f < f1) o.Add(sv.pts[i]);
            }
            o.Add(MapPoint(f1));
            return o.Count > 1 ? o.ToArray() : null;
        }

        /// <summary>Punkt na przebiegu o danym ułamku jego długości.</summary>
        Vector2 MapPoint(float f)
        {
            // Requires sv.pts and sv.cum to be set; callers check this first. The input fraction
            // is clamped to 0..1.
            Vector2[] pts = sv.pts; float[] cum = sv.cum;
            float tot = cum[cum.Length - 1], target = Mathf.Clamp01(f) * tot;
            for (int i = 1; i < pts.Length; i++)
            {
                if (cum[i] >= target)
                {
                    // Zero-length legs are guarded so that repeated points cannot cause division
                    // by zero.
                    float seg = Mathf.Max(1e-6f, cum[i] - cum[i - 1]);
                    return Vector2.Lerp(pts[i - 1], pts[i], (target - cum[i - 1]) / seg);
                }
            }
            return pts[pts.Length - 1];
        }

        /// <summary>Metraż najbliższego punktu przebiegu.</summary>
        float MapKm(Vector2 q)
        {
            // Without track data the current start distance is returned, so a tap leaves the start
            // unchanged.
            if (sv == null || sv.pts == null || sv.cum == null) return stM;
            Rect mr = sv.map.rect;
            float best = float.MaxValue, bestKm = 0f;
            float tot = sv.cum[sv.cum.Length - 1];
            for (int i = 1; i < sv.pts.Length; i++)
            {
                // Points are scaled to the map rect's size so the nearest-distance test works in
                // pixels and not in stretched fractions.
                Vector2 a = Vector2.Scale(sv.pts[i - 1], mr.size), b = Vector2.Scale(sv.pts[i], mr.size), p = Vector2.Scale(q, mr.size);
                Vector2 ab = b - a;
                // t is the clamped projection of the tap onto this leg; a degenerate leg uses its
                // first point.
                float t = ab.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
                float d = (a + ab * t - p).sqrMagnitude;
                if (d < best) { best = d; bestKm = sv.cum[i - 1] + (sv.cum[i] - sv.cum[i - 1]) * t; }
            }
            // The nearest arc-length position is converted to metres as a fraction of the total
            // path times the route length.
            return tot > 0f ? bestKm / tot * LenM() : stM;
        }

        /// <summary>Ułamek wysokości trasy 0..1 dla podanego metrażu.</summary>
        float ElevFrac(float m)
        {
            RouteEntry e = Entry();
            // Returns the midpoint 0.5 when there is no usable elevation. It reads sv.eRange, so
            // sv must exist; UpdateStartView checks that before calling.
            if (e == null || e.elevation == null || e.elevation.Length < 2 || sv.eRange <= 0f) return 0.5f;
            float f = Mathf.Clamp01(m / Mathf.Max(1f, LenM())) * (e.elevation.Length - 1);
            // The index is capped at Length - 2 so that i + 1 stays valid at the route's end.
            // Example: with 5 samples and m at 60% of the length, f = 2.4, so it interpolates
            // samples 2 and 3 at 0.4.
            int i = Mathf.Min(Mathf.FloorToInt(f), e.elevation.Length - 2);
            return Mathf.Clamp01((Mathf.Lerp(e.elevation[i], e.elevation[i + 1], f - i) - sv.eMin) / sv.eRange);
        }

        void UpdateStartView()
        {
            // Nothing updates unless the start category is the one shown.
            if (sv == null || kat != "start") return;
            float len = Mathf.Max(1f, LenM());
            float frac = Mathf.Clamp01(stM / len);
            if (sv.dot != null && sv.pts != null) Pin(sv.dot.rectTransform, MapPoint(frac));
            if (sv.lastDot != null && sv.pts != null)
            {
                // The previous-ride marker is hidden when the start mode is FromZero; MapPoint
                // clamps lastM beyond the route length to the end point.
                Pin(sv.lastDot.rectTransform, MapPoint(lastM / len));
                EventUi.Show(sv.lastDot, stMode != RideStartMode.FromZero);
            }
            if (sv.profLine != null)
            {
                // Anchoring both ends at frac across the full height makes a 2.5-unit vertical
                // line at the start position.
                sv.profLine.anchorMin = new Vector2(frac, 0f); sv.profLine.anchorMax = new Vector2(frac, 1f);
                sv.profLine.pivot = new Vector2(0.5f, 0.5f); sv.profLine.sizeDelta = new Vector2(S(2.5f), 0f);
                sv.profLine.anchoredPosition = Vector2.zero;
            }
            if (sv.profLast != null)
            {
                float lf = Mathf.Clamp01(lastM / len);
                sv.profLast.anchorMin = new Vector2(lf, 0f); sv.profLast.anchorMax = new Vector2(lf, 1f);
                sv.profLast.pivot = new Vector2(0.5f, 0.5f); sv.profLast.sizeDelta = new Vector2(S(2f), 0f);
                sv.profLast.anchoredPosition = Vector2.zero;
                EventUi.Show(sv.profLast, stMode != RideStartMode.FromZero);
            }
            if (sv.profDot != null) Pin(sv.profDot.rectTransform, new Vector2(frac, ElevFrac(stM)));
            if (sv.d1 != null) sv.d1.text = Dana("START", "KM " + Km(stM), dataLabelSize);
            if (sv.d2 != null) sv.d2.text = Dana("DO KOŃCA PĘTLI", Km(Mathf.Max(0f, len - stM)) + " KM", dataLabelSize);
            if (sv.d3 != null)
            {
                SegDto s = NextSeg(stM);
                // With no upcoming segment, the box reports the lap start line instead.
                sv.d3.text = Dana("NAJBLIŻSZY ODCINEK", s != null ? SegName(s).ToUpperInvariant() + " · ZA " + Km(Mathf.Max(0f, s.start_m - stM)) + " KM" : "OKRĄŻENIE · NA LINII STARTU", dataLabelSize);
            }
        }

        static void Pin(RectTransform rt, Vector2 f)
        {
            // Only the anchors move; the zero offset keeps the centred pivot exactly on the
            // fraction.
            rt.anchorMin = rt.anchorMax = f;
            rt.anchoredPosition = Vector2.zero;
        }

        List<RouteEntry> KilkaKatalog()
        {
            List<RouteEntry> r = new List<RouteEntry>();
            RouteManager rm = menu != null ? menu.routeManager : null;
            if (rm == null) return r;
            RouteCatalog cat = rm.GetComponent<RouteCatalog>();
            // If the route manager has no catalogue, any catalogue in the scene is used, including
            // inactive ones.
            if (cat == null) cat = Object.FindFirstObjectByType<RouteCatalog>(FindObjectsInactive.Include);
            if (cat == null || cat.entries == null) return r;
            HashSet<string> seen = new HashSet<string>();
            foreach (RouteEntry e in cat.entries)
            {
                // Entries without an id or with a negative index are skipped. Ids are compared
                // case-insensitively, so only the first duplicate is kept.
                if (e == null || string.IsNullOrEmpty(e.routeId) || e.routeIndex < 0) continue;
                string key = e.routeId.ToLowerInvariant();
                if (!seen.Add(key)) continue;
                // A route is listed only if the route manager knows its id and RouteGate does not
                // disable it. The result is never null, only empty.
                if (rm.IndexOf(e.routeId) >= 0 && !RouteGate.IsDisabled(e.routeId)) r.Add(e);
            }
            return r;
        }

        RouteEntry KilkaWpis(string id)
        {
            // The filtered catalogue is rebuilt on every lookup, so unknown or disabled ids return
            // null.
            foreach (RouteEntry e in KilkaKatalog())
                if (string.Equals(e.routeId, id, System.StringComparison.OrdinalIgnoreCase)) return e;
            return null;
        }

        MapState KilkaStan(RouteEntry e, out long bytes, out float prog)
        {
            // The outputs are zeroed first, so the fallback path reports no bytes and no progress.
            bytes = 0; prog = 0f;
            MapTilesDownloadUi ack = MapTilesDownloadUi.I;
            if (ack != null) return ack.StateOf(e, out bytes, out prog);
            // Without the download UI instance, the state is only Ready or Download, based on
            // local bundle availability.
            return WorldBundleManager.Available(e.routeId) ? MapState.Ready : MapState.Download;
        }

        /// <summary>
        /// Update counts as downloaded, just like Ready.
        /// </summary>
        static bool Pobrana(MapState s) { return s == MapState.Ready || s == MapState.Update; }

        bool PobranaId(string id)
        {
            RouteEntry e = KilkaWpis(id);
            long bytes; float prog;
            // Used as the per-route predicate given to KilkaTras.Plan.
            return e != null && Pobrana(KilkaStan(e, out bytes, out prog));
        }

        string[] KilkaPlan()
        {
            // Null unless multi-route mode is on, its category is visible and KilkaOk holds.
            return kilkaOn && KatVisible("kilka") && KilkaOk ? KilkaTras.Plan(RouteId(), kilkaLista, PobranaId) : null;
        }

        int KilkaIle()
        {
            string[] plan = kilkaOn ? KilkaTras.Plan(RouteId(), kilkaLista, PobranaId) : null;
            // Without a plan, the ride counts as one route.
            return plan == null ? 1 : plan.Length;
        }

        float KilkaKm()
        {
            // The plan is built here even when kilkaOn is false; a null plan falls back to the
            // current entry's distance.
            string[] plan = KilkaTras.Plan(RouteId(), kilkaLista, PobranaId);
            if (plan == null) { RouteEntry e = Entry(); return e != null ? e.km : 0f; }
            float sum = 0f;
            // Ids missing from the filtered catalogue add nothing to the total.
            foreach (string id in plan) { RouteEntry e = KilkaWpis(id); if (e != null) sum += e.km; }
            return sum;
        }
    }
}
