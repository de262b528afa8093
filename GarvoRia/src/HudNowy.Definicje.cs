/*
 * Holds the fixed data of the HudNowy partial class: size and margin tables, the colour palette,
 * training-zone bounds with their names and colours, and the small holder types for HUD pieces.
 * Rzad is the one type here with real logic. It lays a row of texts and icons side by side on one
 * baseline within a span. It also shrinks the fonts when the row is too wide, and it lays the row
 * out again only when a cheap signature of its elements changes. The other nested types are
 * constructors and fields only.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using UnityEngine.InputSystem.UI;
using GarvoRia;

namespace GarvoRia
{
    public partial class HudNowy : MonoBehaviour
    {
        /// <summary>
        /// Three rows of three Rozm pairs, each an int g and a float k; the same row count as MARG,
        /// PASEK and KodFormatu.
        /// </summary>
        private static readonly Rozm[][] UKLAD = new Rozm[][] {
            new Rozm[] { new Rozm(0, 1f), new Rozm(1, 1.25f), new Rozm(2, 1.45f) },
            new Rozm[] { new Rozm(0, 1f), new Rozm(1, 1.15f), new Rozm(2, 1.3f) },
            new Rozm[] { new Rozm(2, 1.1f), new Rozm(2, 1.33f), new Rozm(3, 1.62f) },
        };

        private float k;

        /// <summary>
        /// Four Gest rows; each argument list must follow the Gest constructor's order of nine
        /// floats, four ints, then four floats, or values land in the wrong fields.
        /// </summary>
        private static readonly Gest[] GEST = new Gest[] {
            new Gest(344f, 820f, 304f, 116f, 140f, 46f, 28f, 64f, 236f, 6, 4, 5, 5, 142f, 98f, 88f, 112f),
            new Gest(300f, 720f, 292f, 104f, 128f, 44f, 28f, 58f, 200f, 6, 4, 5, 4, 112f, 96f, 100f, 92f),
            new Gest(250f, 660f, 276f, 96f, 118f, 42f, 26f, 54f, 170f, 6, 3, 3, 3, 84f, 90f, 92f, 78f),
            new Gest(210f, 600f, 256f, 92f, 112f, 40f, 26f, 52f, 150f, 6, 2, 3, 2, 70f, 88f, 86f, 78f),
        };

        /// <summary>
        /// Three rows of four floats each, read as plain numbers; no names are attached in this
        /// file.
        /// </summary>
        private static readonly float[][] MARG = new float[][] {
            new float[] { 28f, 28f, 20f, 22f },
            new float[] { 30f, 30f, 14f, 20f },
            new float[] { 14f, 14f, 16f, 6f },
        };

        /// <summary>
        /// Six upper bounds split the scale into seven zones, so StrefaNazwa and StrefaKolor each
        /// need seven entries; the last zone has no upper bound here.
        /// </summary>
        public static readonly float[] StrefaDo = { 55f, 75f, 87f, 94f, 105f, 120f };
        public static readonly string[] StrefaNazwa = {
            "REGENERACJA", "BAZA", "TEMPO", "PODPROGOWA", "PRÓG", "VO2MAX", "ANAEROBOWA",
        };
        public static readonly UnityEngine.Color32[] StrefaKolor = {
            new UnityEngine.Color32(124, 138, 165, 255),
            new UnityEngine.Color32(61, 139, 235, 255),
            new UnityEngine.Color32(60, 196, 107, 255),
            new UnityEngine.Color32(242, 206, 59, 255),
            new UnityEngine.Color32(242, 140, 40, 255),
            new UnityEngine.Color32(229, 72, 77, 255),
            new UnityEngine.Color32(168, 85, 247, 255),
        };
        /// <summary>
        /// Eight edges for the seven zones: zone i lies between TASMA[i] and TASMA[i+1], e.g. zone
        /// 2 spans 75 to 87. It must stay below StrefaDo, because static initializers in one file
        /// run in textual order and StrefaDo would still be null.
        /// </summary>
        private static readonly float[] TASMA = {
            0f, StrefaDo[0], StrefaDo[1], StrefaDo[2], StrefaDo[3], StrefaDo[4], StrefaDo[5], 150f,
        };

        /// <summary>
        /// Computed once by PrzezrZLinii when the type initializes; it is not readonly, so it can
        /// be reassigned later.
        /// </summary>
        internal static float Przezr = PrzezrZLinii();

        internal static readonly Color G9 = Hex(0x050b1e, 1f);
        internal static readonly Color G8 = Hex(0x0a1530, 1f);
        internal static readonly Color Lim = Hex(0xcaf603, 1f);
        internal static readonly Color Nieb = Hex(0x0b5cff, 1f);
        internal static readonly Color Pom = Hex(0xff8a1e, 1f);
        internal static readonly Color Czer = Hex(0xfd2f5a, 1f);
        internal static readonly Color Bursz = Hex(0xf2ce3b, 1f);
        internal static readonly Color Zolty = Hex(0xeab308, 1f);
        internal static readonly Color Tx = Hex(0xeef2ff, 1f);
        internal static readonly Color C1 = Hex(0xc9d6fa, 1f);
        internal static readonly Color C2 = Hex(0x8ea3d6, 1f);

        /// <summary>
        /// The same Hex helper as the palette above, but with a second argument below 1f rather
        /// than 1f.
        /// </summary>
        private static readonly Color PanA = Hex(0x0e1b45, 0.90f);
        private static readonly Color PanB = Hex(0x08112c, 0.86f);
        private static readonly Color Pan2A = Hex(0x101e4e, 0.90f);
        private static readonly Color Pan2B = Hex(0x091332, 0.84f);
        private static readonly Color Pan3A = Hex(0x0a1534, 0.88f);
        private static readonly Color Pan3B = Hex(0x08112c, 0.80f);
        private static readonly Color SekTlo = Hex(0x08112c, 0.66f);
        private static readonly Color GuzikTlo = Hex(0x08112c, 0.90f);
        private static readonly Color Tor = Hex(0xeef2ff, 0.14f);

        public static int FormatProby = -1;
        public static bool Efekty = true;
        /// <summary>
        /// The five entries follow the Rog enum's order, as Unity normalized anchors where y 1 is
        /// the top; reordering one without the other mismatches them.
        /// </summary>
        private static readonly Vector2[] Kotwica = {
            new Vector2(0f, 1f), new Vector2(0.5f, 1f), new Vector2(1f, 1f),
            new Vector2(0f, 0f), new Vector2(1f, 0f),
        };

        /// <summary>
        /// A single builder shared by every HudNowy instance; 96 is only the starting capacity.
        /// </summary>
        private static readonly StringBuilder sb = new StringBuilder(96);
        private static readonly string[] NazwyPaska = { "NISKI", "ŚREDNI", "WYSOKI" };
        /// <summary>
        /// Packed RGB without alpha, matching StrefaKolor entries 1, 2, 3 and 5 (e.g. 0x3d8beb is
        /// 61, 139, 235).
        /// </summary>
        private static readonly uint[] KoloryStref = { 0x3d8bebu, 0x3cc46bu, 0xf2ce3bu, 0xe5484du };
        private static readonly string[] KodFormatu = { "k", "tab", "tel" };

        private struct Rozm
        {
            public int g;
            public float k;
            public Rozm(int g, float k) { this.g = g; this.k = k; }
        }

        private struct Gest
        {
            public float ws, wc, wp, hb, hp, h2, ht, hcel, mapa;
            public int wiersze, km, top, bloki;
            public float hd, cyf, cyfh, kar;
            public Gest(float ws, float wc, float wp, float hb, float hp, float h2, float ht, float hcel, float mapa,
                int wiersze, int km, int top, int bloki, float hd, float cyf, float cyfh, float kar)
            {
                this.ws = ws; this.wc = wc; this.wp = wp; this.hb = hb; this.hp = hp;
                this.h2 = h2; this.ht = ht; this.hcel = hcel; this.mapa = mapa;
                this.wiersze = wiersze; this.km = km; this.top = top; this.bloki = bloki;
                this.hd = hd; this.cyf = cyf; this.cyfh = cyfh; this.kar = kar;
            }
        }

        /// <summary>
        /// Lays visible elements left to right with per-element gaps, measuring text through Szer
        /// and using fixed widths for icons. Callers set the span with Pole, then call Sprawdz
        /// whenever contents may have changed.
        /// </summary>
        private sealed class Rzad
        {
            private struct El
            {
                public RectTransform rt;
                public TMP_Text t;
                public float odstep;
                public float w, h, nadBaza;
            }
            private readonly System.Collections.Generic.List<El> el = new System.Collections.Generic.List<El>(6);
            private readonly float[] szer = new float[16];
            public float Szerokosc { get; private set; }
            public float Lewy { get; private set; }
            public float Maks;
            /// <summary>
            /// Starts centred (1), while Pole's default argument of 0 aligns left; 2 aligns right.
            /// </summary>
            private int wyr = 1;
            /// <summary>
            /// Last layout signature; -1 forces the next Sprawdz to lay out again.
            /// </summary>
            private int slad = -1;

            /// <summary>
            /// Null is ignored so chained calls keep working. Bottom-left alignment is forced so
            /// every text starts at its box's left edge and baseline.
            /// </summary>
            public Rzad Napis(TMP_Text t, float odstep = 0f)
            {
                if (t == null) return this;
                t.alignment = TextAlignmentOptions.BottomLeft;
                el.Add(new El { rt = t.rectTransform, t = t, odstep = odstep });
                return this;
            }
            /// <summary>
            /// The component must sit on a RectTransform, or the cast throws. Its w, h and nadBaza
            /// are fixed metrics, not measured.
            /// </summary>
            public Rzad Znak(UnityEngine.Component c, float w, float h, float nadBaza, float odstep = 0f)
            {
                if (c == null) return this;
                el.Add(new El { rt = (RectTransform)c.transform, w = w, h = h, nadBaza = nadBaza, odstep = odstep });
                return this;
            }
            public void ZmienZnak(int nr, float w, float h, float nadBaza, float odstep = 0f)
            {
                if (nr < 0 || nr >= el.Count) return;
                // El is a struct, so the copy is changed and written back; editing el[nr] in place
                // would not compile.
                El a = el[nr]; a.w = w; a.h = h; a.nadBaza = nadBaza; a.odstep = odstep; el[nr] = a;
                slad = -1;
            }
            public void ZmienOdstep(int nr, float odstep)
            {
                if (nr < 0 || nr >= el.Count) return;
                El a = el[nr]; a.odstep = odstep; el[nr] = a;
                slad = -1;
            }
            public void Pole(float x0, float x1, float baza, int wyr = 0)
            {
                this.x0 = x0; this.x1 = x1; this.baza = baza; this.wyr = wyr;
                slad = -1;
            }
            private float x0 = 0, x1 = 0, baza = 0;

            /// <summary>
            /// Cheap guard: the layout runs only when the signature differs from the last one.
            /// </summary>
            public void Sprawdz()
            {
                int s = Slad();
                if (s == slad) return;
                slad = s;
                Uloz();
            }
            /// <summary>
            /// Mixes each element's active state, text length and font size into a 31-based hash.
            /// For a text with fontSize 24 and "123", v = 1 + 3 + 192*64 = 12292; an inactive
            /// element adds 0.
            /// </summary>
            private int Slad()
            {
                int s = 17;
                for (int i = 0; i < el.Count; i++)
                {
                    El e = el[i];
                    int v = !e.rt.gameObject.activeSelf ? 0
                        : e.t != null ? 1 + (e.t.text != null ? e.t.text.Length : 0) + Mathf.RoundToInt(e.t.fontSize * 8f) * 64
                        : 1;
                    s = s * 31 + v;
                }
                return s;
            }
            /// <summary>
            /// Inactive elements count as zero width and add no gap, and the first visible
            /// element's gap is ignored. Only the first 16 elements fit in szer.
            /// </summary>
            private float Zmierz()
            {
                float s = 0f;
                bool pierwszy = true;
                for (int i = 0; i < el.Count && i < szer.Length; i++)
                {
                    El e = el[i];
                    if (!e.rt.gameObject.activeSelf) { szer[i] = 0f; continue; }
                    // Text width is rounded up to a tenth, e.g. 40.03 becomes 40.1, which keeps
                    // small measuring jitter from shifting the layout.
                    szer[i] = e.t != null ? Mathf.Ceil(Szer(e.t) * 10f) / 10f : e.w;
                    s += szer[i] + (pierwszy ? 0f : e.odstep);
                    pierwszy = false;
                }
                return s;
            }
            /// <summary>
            /// Shrinks to fit Maks if needed, then places each element from the start point chosen
            /// by wyr. With x0 0, x1 200 and width 56.1 centred, it starts at 71.95.
            /// </summary>
            private void Uloz()
            {
                float s = Zmierz();
                if (Maks > 1f && s > Maks)
                {
                    // Scaling is floored at half per pass: Maks 100 over width 160 gives 0.625,
                    // over 250 gives 0.5. Icons keep their size, so the row can still exceed Maks.
                    // The new size is written into fontSize, and Rzad never enlarges it back.
                    float q = Mathf.Max(0.5f, Maks / s);
                    for (int i = 0; i < el.Count; i++)
                        if (el[i].t != null && el[i].rt.gameObject.activeSelf)
                            el[i].t.fontSize = el[i].t.fontSize * q;
                    s = Zmierz();
                    // The shrink changed fontSize, which the signature includes, so storing it
                    // here stops the next Sprawdz from laying out again.
                    slad = Slad();
                }
                float p = wyr == 0 ? x0 : wyr == 2 ? x1 - s : (x0 + x1 - s) * 0.5f;
                Szerokosc = s; Lewy = p;
                bool pierwszy = true;
                for (int i = 0; i < el.Count && i < szer.Length; i++)
                {
                    El e = el[i];
                    if (!e.rt.gameObject.activeSelf) continue;
                    if (!pierwszy) p += e.odstep;
                    pierwszy = false;
                    if (e.t != null)
                    {
                        float ft = e.t.fontSize;
                        // Text boxes get 2 units of slack on the measured width and a height of
                        // twice the font size, offset from baza by one font size. Icons are offset
                        // by nadBaza plus half their height.
                        P(e.rt, p, baza - ft, szer[i] + 2f, ft * 2f);
                    }
                    else
                        P(e.rt, p, baza - e.nadBaza - e.h * 0.5f, e.w, e.h);
                    p += szer[i];
                }
            }
        }
        private enum Rog { LewyGorny, SrodekGorny, PrawyGorny, LewyDolny, PrawyDolny }

        private sealed class Sr
        {
            public Image znak;
            public TextMeshProUGUI licz;
            public TextMeshProUGUI pod;
            public string zr;
        }

        /// <summary>
        /// Holds the parts of one card together with the zr strings that sit beside its text
        /// fields; uklad starts at -1.
        /// </summary>
        private sealed class KartaZd
        {
            public int uklad = -1;
            public RectTransform rt;
            public CanvasGroup grupa;
            public HudNowySkos tlo, tor, postep;
            public TextMeshProUGUI zaG, zaL, zaD, pod, tyt, lin;
            public string zrZaG, zrZaL, zrZaD, zrPod, zrTyt, zrLin;
            public int poziom;
            public float h, w, prawaKol, pp;
            public float zaKroj;
        }

        private sealed class Stat
        {
            public RectTransform rt;
            public HudNowySkos tlo, belka, tor, postep;
            public TextMeshProUGUI pod, licz, jd;
            public Rzad rz;
            public string zr;
        }

        private sealed class Wiersz
        {
            public RectTransform rt;
            public HudNowySkos tlo, strefa;
            public Image znak, gwiazda;
            public TextMeshProUGUI pod, a, aJd, opis, b, bJd;
            public Rzad rzA, rzB;
            public CanvasGroup grupa;
            public string zrA, zrB, zrPod;

        }

        private sealed class OWiersz
        {
            public RectTransform rt;
            public HudNowySkos tlo;
            public TextMeshProUGUI nr, kto, czas;
            public string zrNr, zrKto, zrCzas;
            public int zrJa = -1;
        }

        /// <summary>
        /// References and per-entry state for one listed competitor. blyskT, styl, przNadmiar and
        /// przKier start at -1 and przKroj at 13.
        /// </summary>
        private sealed class Zaw
        {
            public RectTransform rt;
            public HudNowySkos tlo, odznaka, blysk;
            public TextMeshProUGUI litera, imie, wkg, cda, odst, km;
            public Button guzik;
            public string klucz;
            public float y, yCel;
            public bool uzyty;
            public bool ja;
            public int nr;
            public string zrImie, zrZnak, zrWkg, zrCda, zrOdst, zrKm;
            public RectTransform imieKlip;
            public float przX;
            public float przCzekaj;
            public float przPole;
            public float blyskT = -1f;
            public int styl = -1;
            public float przNadmiar = -1f, przKroj = 13f;
            public int przKier = -1;
        }

        private sealed class Guz
        {
            public string nazwa;
            public RectTransform rt;
            public HudNowySkos tlo;
            public Image znak, staryZnak;
            public TextMeshProUGUI pod;
            public TMP_Text stary;
            public string zrZnak;
            public string zrPod;
            public int zrOn = -1;
        }

        internal static int PasekProby = -1;
        internal static int TelProby = -1;
        internal static int ZwinProby = -1;
        /// <summary>
        /// Three rows of three Pas entries, the same count as NazwyPaska. Only the first two rows
        /// set the w flag, on their third entry.
        /// </summary>
        private static readonly Pas[][] PASEK = new Pas[][] {
            new Pas[] { new Pas(2, 1f), new Pas(0, 1f), new Pas(0, 1.28f, true) },
            new Pas[] { new Pas(2, 1f), new Pas(0, 1f), new Pas(0, 1.24f, true) },
            new Pas[] { new Pas(3, 1.1f), new Pas(2, 1.2f), new Pas(2, 1.55f) },
        };
        private struct Pas
        {
            public int d;
            public float k;
            public bool w;
            public Pas(int d, float k, bool w = false) { this.d = d; this.k = k; this.w = w; }
        }
        private enum Tryb { Wolna, Trening, Wyscig }

        /// <summary>
        /// Color32 converts implicitly to Color, dividing each channel by 255.
        /// </summary>
        private static readonly Color WyspaObwodka = new Color32(19, 20, 23, 255);

        private static readonly string[] TloSzklane =
            { "Bg", "Stripes", "Shadow", "SheenTop", "Hairline" };
    }
}
