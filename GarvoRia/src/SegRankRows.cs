using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>Wiersze rankingu odcinków trasy: odcinek i jego dane, KOM, własny czas i miejsce; klik otwiera tablicę odcinka.</summary>
    public static class SegRankRows
    {
        public static void Render(RectTransform rows, SegRouteResp r, string routeName, float width, bool compact)
        {
            if (rows == null || r == null || r.segments == null) return;
            float h = compact ? 118f : 84f, y = 0f;
            foreach (var s in r.segments)
            {
                if (s == null) continue;
                var seg = s;
                var rt = EventUi.Rect("Odcinek_" + s.id, rows);
                EventUi.TopLeft(rt, 0f, y, width, h - 8f);
                var tlo = EventUi.Card(rt, "Bg", HudSkin.Navy3, 8f, true);
                var b = tlo.gameObject.AddComponent<Button>();
                b.transition = Selectable.Transition.None;
                b.onClick.AddListener(() =>
                {
                    var board = EventsBootstrap.Board;
                    if (board != null) board.ShowSegment(seg.id, "RANKINGI · " + (routeName ?? "").ToUpperInvariant(), seg.name, Odcinki.Facts(seg) + " · najszybszy przejazd każdego zawodnika", null);
                });
                var znak = EventUi.Fill(rt, "Typ", seg.type == "climb" ? ClimbColors.For(seg.grade) : seg.type == "sprint" ? HudSkin.Blue : HudSkin.Lime);
                EventUi.TopLeft(znak.rectTransform, 0f, 0f, 6f, h - 8f);
                float kolW = compact ? width - 36f : width * 0.34f;
                Tekst(rt, "Nazwa", seg.name, 21f, HudSkin.TextHi, UiRuntimeFonts.DisplaySemi, 22f, 10f, kolW, 28f);
                Tekst(rt, "Fakty", Odcinki.Facts(seg) + " · " + seg.riders + " zaw.", 14f, HudSkin.Text2, UiRuntimeFonts.Body, 22f, 42f, kolW, 22f);
                float x = compact ? 22f : 22f + kolW + 16f, yy = compact ? 70f : 14f, w = compact ? (width - 44f) * 0.5f : (width - x - 22f) * 0.5f;
                var kom = seg.kom;
                Tekst(rt, "Kom", kom != null && kom.time_ms > 0 ? "KOM " + Czas(kom.time, kom.time_ms) + " · " + kom.name + (kom.kmh > 0f ? " · " + Km(kom.kmh) : "") : "KOM —",
                    16f, HudSkin.Lime, UiRuntimeFonts.Bold, x, yy, w - 10f, 24f);
                var me = seg.me;
                string moj = me != null && me.time_ms > 0
                    ? Jezyk.T("TY") + " " + Czas(me.time, me.time_ms) + (me.rank > 0 ? " · " + string.Format(Jezyk.T("{0}. miejsce"), me.rank) : "") + (me.kmh > 0f ? " · " + Km(me.kmh) : "")
                      + (me.w > 0 ? " · " + me.w + " W" : "") + (me.wkg > 0f ? " · " + me.wkg.ToString("0.0").Replace('.', ',') + " W/kg" : "")
                    : r.logged ? "TY — jeszcze bez przejazdu" : "TY — zaloguj się";
                Tekst(rt, "Moj", moj, 16f, HudSkin.TextHi, UiRuntimeFonts.Body, x + w, yy, w - 10f, 24f);
                y += h;
            }
            rows.sizeDelta = new Vector2(rows.sizeDelta.x, y);
        }

        static string Czas(string t, int ms) { return string.IsNullOrEmpty(t) ? Odcinki.Fmt(ms) : t; }
        static string Km(float kmh) { return kmh.ToString("0.0").Replace('.', ',') + " km/h"; }

        static void Tekst(Transform p, string n, string s, float kroj, Color c, TMP_FontAsset f, float x, float y, float w, float h)
        {
            var t = EventUi.Ellipsis(EventUi.Text(p, n, s ?? "", kroj, c, f));
            EventUi.TopLeft(t.rectTransform, x, y, w, h);
        }
    }
}
