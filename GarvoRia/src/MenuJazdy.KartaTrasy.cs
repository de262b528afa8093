/*
 * Builds the right-hand route card of the ride menu. BudujKarte clears the container and calls
 * KartaTresc, which stacks the sections from top to bottom: the image frame with badges, title,
 * location line, stats, then a mini profile or a second button, option rows or the run board, the
 * download block and, optionally, the ride bar. Each helper takes a top y and returns its own
 * bottom edge, so the next section starts one gap k.kg lower. If the finished card is taller than
 * the card area, it is rebuilt once with a shorter frame. The file also handles row highlighting,
 * list scrolling, switching between the two steps, and Debug hooks that set list state and then
 * call Odswiez.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GarvoRia {
public partial class MenuJazdy: MonoBehaviour {
  // Podświetla wiersz: znacznik, pasek i kolory podpisów
  static void MalujWiersz(WierszTrasy r, bool on) {
    // Rows without a background are skipped entirely.
    if (r == null || r.tlo == null) return;
    // SetActive is called only when the state actually differs, so repainting the same row does no
    // redundant work.
    if (r.on != null && r.on.gameObject.activeSelf != on) r.on.gameObject.SetActive(on);
    if (r.pasek != null && r.pasek.gameObject.activeSelf != on) r.pasek.gameObject.SetActive(on);
    Color c = on ? PodpisOn : MenuNowe.Tekst2;
    if (r.pd != null) r.pd.color = c;
    if (r.wz != null) r.wz.color = c;
    if (r.wzZn != null) r.wzZn.color = c;
    // The badge background is recoloured only when pbzOk is set: navy at 45% when selected, lime
    // at 16% otherwise.
    if (r.pbzTlo != null && r.pbzOk) r.pbzTlo.color = on ? MenuNowe.Alfa(MenuNowe.Granat, .45f) : MenuNowe.Alfa(MenuNowe.Lim, .16f);
  }

  // Przewija listę tak, żeby wiersz był widoczny.
  void PokazWiersz(string id) {
    if (wybScroll == null || wybTresc == null || !wiersze.TryGetValue(id, out WierszTrasy w)) return;
    // h is the viewport height. gora is the content's scroll offset, and dol is the lowest visible
    // content y, shortened by U.zanH at the bottom. Example: gora 100, h 600, zanH 50 gives a
    // visible band of 100..650.
    float h = ((RectTransform)wybScroll.transform).sizeDelta.y;
    float gora = wybTresc.anchoredPosition.y, dol = gora + h - U.zanH;
    // A half-pixel tolerance stops rounding from causing scrolls. In the example, a row at y 620
    // with wh 40 ends at 660, past 650.5, so the list scrolls.
    if (w.y >= gora - .5f && w.y + U.wh <= dol + .5f) return;
    float y = Core.TrasyMapaLogika.Przewin(w.y, wierszeY, h, wybTresc.sizeDelta.y);
    wybTresc.anchoredPosition = new Vector2(0f, y);
    // Clears any fling velocity so the ScrollRect does not keep moving away from the position just
    // set.
    wybScroll.velocity = Vector2.zero;
  }

  void PokazKrok(bool krok2) {
    // The map box is visible in step one and hidden in step two. The test activeSelf == krok2
    // means its state is wrong for the requested step. A pending map rebuild (mapaZalegla) runs
    // only when the map becomes visible again.
    if (mapaBox != null && mapaBox.gameObject.activeSelf == krok2) { mapaBox.gameObject.SetActive(!krok2); if (!krok2 && mapaZalegla) PrzebudujMape(); }
    if (srodek != null && srodek.gameObject.activeSelf != krok2) srodek.gameObject.SetActive(krok2);
  }

  // Zrzut do testu: ustawia stan listy i odświeża
  public void DebugSort(int s) { sortWczytany = true; sortW = Core.TrasyMapaLogika.SortWyboruZLiczby(s); Odswiez(); }
  /// <summary>
  /// Any value other than "cykl" or "sort" closes the open dropdown by setting it to an empty
  /// string.
  /// </summary>
  public void DebugRozw(string r) { rozw = r == "cykl" || r == "sort" ? r : ""; Odswiez(); }
  public void DebugSzukaj(string s) {
    szukaj = s ?? "";
    // SetTextWithoutNotify updates the field without firing its change listeners.
    if (pole != null) pole.SetTextWithoutNotify(szukaj);
    Odswiez();
  }
  public void DebugTylkoPobrane(bool on) { tylkoPobrane = on; Odswiez(); }
  public void DebugCykl(string c) {
    // Matching is a case-insensitive substring search on the trimmed input. The first cycle in
    // Cykle order wins. Empty input never matches, so it logs the warning.
    string kl = (c ?? "").Trim().ToLowerInvariant();
    foreach (KeyValuePair<string, int> kv in Core.TrasyMapaLogika.Cykle(CykleTras()))
      if (kl.Length > 0 && kv.Key.ToLowerInvariant().Contains(kl)) { cykl = kv.Key; rozw = ""; Odswiez(); return; }
    Debug.LogWarning("[menu2] zrzut: brak cyklu „" + c + "” na liście CYKL");
  }
  public string DebugCyklWybrany { get { return cykl; } }
  /// <summary>
  /// Values outside 0..3 become -1.
  /// </summary>
  public void DebugRodzaj(int r) { rodzajW = r < 0 || r > 3 ? -1 : r; Odswiez(); }
  public string DebugRozwOtwarte { get { return rozw; } }
  public Core.SortWyboru DebugSortW { get { return sortW; } }
  public int DebugWierszy { get { return wiersze.Count; } }
  void BudujKarte() {
    if (prawa == null) return;
    Wyczysc(prawa);
    // The download widget references are dropped along with the cleared card, so later progress
    // updates do not write to the old labels.
    pobProc = pobIle = null; pobPasek = null;
    UkW k = U;
    bool paczkaWWybranym = widokTrasy && wpis != null && okno.Length > 0 && Widoczna(okno);
    // With no entry, or on Tel while the package window is shown in route view, the card gets no
    // content. Only the ride bar is positioned, at the card height minus the bar height.
    if (wpis == null || (Tel && paczkaWWybranym)) {
      if (k.jedzWKarcie) UstawJedzKarty(k.karta.height - k.jedzH);
      return;
    }
    float h = KartaTresc(k.kadr);
    // Example: frame 200, card height 500, content 560. The new frame is max(round(120), 200-60) =
    // 140. The frame never shrinks below 60%, and the second pass is not checked again.
    if (h > k.karta.height + .5f) { // widok nie mieści się na ekranie → trochę niższy kadr
      float kadr = Mathf.Max(Mathf.Round(k.kadr * 0.6f), k.kadr - (h - k.karta.height));
      Wyczysc(prawa); pobProc = pobIle = null; pobPasek = null;
      KartaTresc(kadr);
    }
  }

  /// <summary>
  /// Returns the bottom of the last section. The final y - g removes the trailing gap.
  /// </summary>
  float KartaTresc(float kadrH) {
    UkW k = U; RectTransform P = prawa;
    float w = k.karta.width, g = k.kg;
    Poz pz = PozWpisu();
    // With no Poz, the default route kind is used and the title comes from wpis.
    Core.RodzajTrasy rodzaj = pz != null ? pz.rodzaj : default(Core.RodzajTrasy);
    string nazwa = pz != null ? TytulPoz(pz) : TytulTrasy(wpis);
    bool wybrana = widokTrasy && wpis != null;
    KadrKarty(P, 0f, 0f, w, kadrH, rodzaj, pz != null && pz.nowa);
    float y = kadrH + g;
    // The upper-cased title is capped at two lines with an ellipsis. Its height is limited to 2.5
    // font sizes, so with knf 30 it is at most 75 px.
    string Nazwa = nazwa.ToUpperInvariant(); TMP_Text t;
    t = MenuNowe.Napis(P, "Nazwa", Nazwa, 0f, y, w, k.knf * 2.6f, k.knf, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.TopLeft, true);
    t.enableAutoSizing = false; t.fontSize = k.knf; t.lineSpacing = -8f; t.overflowMode = TextOverflowModes.Ellipsis; t.maxVisibleLines = 2;
    t.gameObject.AddComponent<JezykBez>();
    float vyska = Mathf.Min(k.knf * 2.5f, Mathf.Ceil(t.GetPreferredValues(Nazwa, w, 0f).y));
    t.rectTransform.sizeDelta = new Vector2(w, vyska + 2f);
    y += vyska + g;
    if (k.miejsce) {
      float lm = Mathf.Ceil(k.kmf * 1.2f);
      // The 9 px dot is centred vertically within the location line height lm.
      UiKropka kr = MenuNowe.Pusty(P, "MiejsceKropka", 0f, y + (lm - 9f) * .5f, 9f, 9f).gameObject.AddComponent<UiKropka>();
      kr.color = KolorRodzaju(rodzaj); kr.raycastTarget = false;
      string cyk = pz != null ? pz.cykl : "";
      // A full Poz shows the place and the number of its parts. Otherwise the place is shown,
      // followed by the cycle name when it is not empty.
      string linia = pz != null && pz.JestPelna
        ? Miejsce(pz.e, pz.tytul) + " · " + (Jezyk.En ? pz.czesci.Length + " parts in a row" : pz.czesci.Length + " części po kolei")
        : Miejsce(wpis, nazwa) + (cyk.Length > 0 ? Jezyk.En ? " · " + Jezyk.T(cyk) + " series" : " · cykl " + cyk : "");
      t = MenuNowe.Napis(P, "Miejsce", linia, 17f, y - k.kmf * .1f, w - 17f, Mathf.Ceil(k.kmf * 1.4f), k.kmf, MenuNowe.Tekst2, MenuNowe.Gruby, TextAlignmentOptions.MidlineLeft);
      t.enableAutoSizing = false; t.fontSize = k.kmf; t.textWrappingMode = TextWrappingModes.NoWrap; t.overflowMode = TextOverflowModes.Ellipsis;
      t.gameObject.AddComponent<JezykBez>();
      y += lm + g;
    }
    y = Staty(P, 0f, y, w) + g;
    // k.przycisk selects the block: 0 is the mini profile, 1 and 2 are buttons shown only outside
    // route view, and any other value adds nothing.
    if (k.przycisk == 0) y = MalyProfil(P, 0f, y, w) + g;
    else if (k.przycisk == 1 && !wybrana) y = DrugiGuzik(P, "MapaIOdcinki", "MAPA I ODCINKI", 0f, y, w, 56f, PokazTrase) + g;
    else if (k.przycisk == 2 && !wybrana) y = DrugiGuzik(P, "Szczegoly", "SZCZEGÓŁY I USTAWIENIA", 0f, y, w, 38f, PokazTrase) + g;
    // The options area exists only when k.oh is positive. In run mode the run board replaces it.
    // If WierszeOpcji returns y unchanged, no rows were drawn and no gap is added.
    if (k.oh > 0f) {
      if (bieg) y = PlanszaBiegu(P, 0f, y, w) + g;
      else { float yz = WierszeOpcji(P, 0f, y, w); if (yz > y) y = yz + g; }
    }
    y = BlokPaczki(P, 0f, y, w, k.pobH, k.pbf, k.pobKrotko, k.pobOpis, g) + g;
    // When the ride bar lives inside the card, it is placed at the current y and its height is
    // reserved below the content.
    if (k.jedzWKarcie) { UstawJedzKarty(y); y += k.jedzH + g; }
    return y - g;
  }

  // Przesuwa pasek JEDŹ na wysokość y w karcie
  void UstawJedzKarty(float y) {
    // The bar is moved through its parent RectTransform. y is negated because positions grow
    // downward from the top anchor. The position is written only when it changes.
    if (jedzTT == null || !(jedzTT.transform.parent is RectTransform r)) return;
    UkW k = U;
    Vector2 pos = new Vector2(k.karta.x, -(k.karta.y + y));
    if (r.anchoredPosition != pos)
      r.anchoredPosition = pos;
  }

  /// <summary>
  /// Any kind that is not virtual, cycling or running falls through to the triathlon label.
  /// </summary>
  static string TagRodzaju(Core.RodzajTrasy r) { return r == Core.RodzajTrasy.Wirtualna ? "TRASA WIRTUALNA" : r == Core.RodzajTrasy.Rowerowa ? "TRASA KOLARSKA" : r == Core.RodzajTrasy.Biegowa ? "TRASA BIEGOWA" : "TRASA TRIATHLONU"; }

  // kadr: miniatura + cień + górna kreska + odznaka rodzaju + odznaki
  void KadrKarty(RectTransform P, float x, float y, float w, float h, Core.RodzajTrasy rodzaj, bool nowa) {
    UkW k = U;
    Image kadr = MenuNowe.Prost(P, "Kadr", x, y, w, h, KadrTlo, false);
    // RectMask2D clips the photo, shadow and badges to the frame bounds.
    kadr.gameObject.AddComponent<RectMask2D>();
    RawImage foto = MenuNowe.Foto(kadr.transform, "Foto", 0f, 0f, w, h);
    // povImage takes priority. Otherwise the map is cropped to the frame's w/h aspect ratio. If
    // neither is available, the photo keeps its initial state.
    if (wpis.povImage != null)
      MenuNowe.UstawFoto(foto, wpis.povImage, .5f, 1f);
    else if (wpis.CropMap(w / h, .1f, out Texture tex, out Rect uvMapy, out _)) {
      foto.texture = tex; foto.uvRect = uvMapy; foto.color = Color.white;
    }
    // The gradient covers the lower 55% of the frame, fading from transparent to 55% navy.
    MenuNowe.Grad(kadr.transform, "Cien", 0f, h * .45f, w, h * .55f + 1f, MenuNowe.Alfa(MenuNowe.Granat, 0f), MenuNowe.Alfa(MenuNowe.Granat, .55f));
    MenuNowe.Prost(kadr.transform, "Gora", 0f, 0f, w, 4f, MenuNowe.Lim);
    float tgH = Mathf.Round(k.tgf + PionOdstep); // odznaka rodzaju
    UiSlantRect tag = MenuNowe.Skos(kadr.transform, "Rodzaj", PionOdstep, 16f, 40f, tgH, MenuNowe.Niebieski, 7f);
    TMP_Text tgT = NapisW(tag.transform, "T", TagRodzaju(rodzaj), PionOdstep, tgH, k.tgf, MenuNowe.Tekst, false, 4f, false, MenuNowe.Tytul);
    // The badge is created at a placeholder width, then resized to the measured text plus
    // PionOdstep padding on each side.
    tag.rectTransform.sizeDelta = new Vector2(PionOdstep + tgT.rectTransform.sizeDelta.x + PionOdstep, tgH); // szerokość wg napisu
    // liczba osób: kropka + liczba
    int os = OsobyWyb();
    // The people badge appears only when the count is positive. It sits bottom-left, 10 px from
    // the edges, and is sized as the text plus 22 px before and 9 px after.
    if (os > 0) {
      Image bd = MenuNowe.Prost(kadr.transform, "Osoby", 10f, h - 10f - tgH, 40f, tgH, new Color(.02f, .043f, .118f, .82f));
      UiKropka kOs = MenuNowe.Pusty(bd.transform, "K", 9f, (tgH - 7f) * .5f, 7f, 7f).gameObject.AddComponent<UiKropka>();
      kOs.color = MenuNowe.Lim; kOs.raycastTarget = false;
      TMP_Text nOs = NapisW(bd.transform, "T", RoutePresence.Dopisek(os), 22f, tgH, k.tgf, MenuNowe.Lim, true);
      bd.rectTransform.sizeDelta = new Vector2(22f + nOs.rectTransform.sizeDelta.x + 9f, tgH);
    }
    if (nowa) {
      // The NOWA badge starts 40 px wide, then after measuring its text it is resized and moved
      // right-aligned, 10 px from the right and bottom edges.
      Image bd = MenuNowe.Prost(kadr.transform, "Nowa", 0f, h - 10f - 21f, 40f, 21f, MenuNowe.Lim);
      TMP_Text nT = NapisW(bd.transform, "T", "NOWA", 8f, 21f, 11f, Granat2, true, PionOdstep);
      float bw = 8f + nT.rectTransform.sizeDelta.x + 8f;
      bd.rectTransform.sizeDelta = new Vector2(bw, 21f);
      bd.rectTransform.anchoredPosition = new Vector2(w - 10f - bw, -(h - 10f - 21f));
    }
  }

  // statystyki trasy (dwie albo cztery). Wysokość wierszy wyliczam raz i daję obu kolumnom tę samą
  float Staty(RectTransform P, float x, float y, float w) {
    UkW k = U;
    RouteEntry R = KartaWpis;
    // Grades of 0.05% or less count as none, so the stat shows a dash with no unit.
    string typ = TypTrasy(R); bool nach = R.maxGradePct > .05f;
    List<(string mala, string duza, string jedn, bool zlota)> s = new List<(string, string, string, bool)> {
      ("DŁUGOŚĆ", Jezyk.Liczba(R.km, "0.0"), "km", false),
      (k.staty4 ? "PRZEWYŻSZENIE" : "W GÓRĘ", Mathf.RoundToInt(Przewyzszenie(R)).ToString(), "m", false),
    };
    if (k.staty4) {
      s.Add((bieg ? "MAX NACHYLENIE" : "MAX PODJAZD", nach ? Jezyk.Liczba(R.maxGradePct, "0.0") : "–", nach ? "%" : "", false));
      s.Add(("TYP TRASY", typ.Length > 0 ? typ : "–", "", true));
    }
    // There are two columns with a 6 px gutter. The left width is floored and the right column
    // takes the remainder. Example: w 301 gives left 147 and right 148. Row height is label plus
    // value plus vertical padding on both sides.
    float cw = Mathf.Floor((w - 6f) * .5f), ch = Mathf.Round(k.spV + k.suf + k.sum + k.sbf + k.spV);
    for (int i = 0; i < s.Count; i++) {
      (string mala, string duza, string jedn, bool zlota) = s[i];
      float kx = i % 2 == 0 ? cw : w - cw - 6f;
      // i % 2 selects the column and i / 2 selects the row.
      Image tlo = MenuNowe.Prost(P, "Stat_" + i, x + (i % 2) * (cw + 6f), y + (i / 2) * (ch + 6f), kx, ch, PolePanel);
      float zp = kx - k.spH * 2f;
      TMP_Text ml = MenuNowe.Napis(tlo.transform, "P", mala, k.spH, k.spV - k.suf * .15f, zp, Mathf.Ceil(k.suf * 1.3f), k.suf, MenuNowe.Podpis, MenuNowe.TytulLzejszy, TextAlignmentOptions.MidlineLeft);
      ml.characterSpacing = 5f;
      // The unit is appended at 62% size in a fixed colour. The gold entry (route type) never gets
      // a unit.
      string tr = zlota ? duza : duza + (jedn.Length > 0 ? "<size=62%><color=#A9B7DC> " + jedn + "</color></size>" : "");
      float bf = zlota ? k.sbf * .86f : k.sbf; // TYP TRASY bywa długi: mniejsza, żeby weszła w kolumnę
      TMP_Text wt = MenuNowe.Napis(tlo.transform, "W", tr, k.spH, k.spV + k.suf + k.sum - bf * .15f, zp, Mathf.Ceil(bf * 1.3f), bf, zlota ? MenuNowe.Tekst : MenuNowe.Lim, MenuNowe.Gruby, TextAlignmentOptions.MidlineLeft);
      wt.fontStyle = FontStyles.Bold;
      wt.richText = true;
      // The route type is the only value without JezykBez.
      if (!zlota) wt.gameObject.AddComponent<JezykBez>();
    }
    // Rows equal count/2 rounded up, and the last gutter is dropped. Four stats give y + 2*ch + 6.
    int wier = (s.Count + 1) / 2;
    return y + wier * (ch + 6f) - 6f;
  }

  // zakres wysokości z profilu trasy
  bool ZakresProfilu(out float lo, out float hi) {
    // Returns false with both bounds 0 when there are fewer than two samples. Otherwise it scans
    // for the minimum and maximum.
    lo = hi = 0f;
    float[] prof = KartaWpis != null ? KartaWpis.elevation : null;
    if (prof == null || prof.Length < 2) return false;
    lo = float.MaxValue; hi = float.MinValue;
    foreach (float evt in prof) { if (evt < lo) lo = evt; if (evt > hi) hi = evt; }
    return true;
  }
  ElevationGraphic WykresProfilu(Transform rodzic, float x, float y, float w, float h) {
    ElevationGraphic v = MenuNowe.Pusty(rodzic, "Wysokosc", x, y, w, h).gameObject.AddComponent<ElevationGraphic>();
    v.color = ProfilWypelnienie; v.ridgeColor = MenuNowe.Lim;
    v.ridge = 2f; v.minRangeM = 20f; v.raycastTarget = false;
    v.SetProfile(KartaWpis.elevation);
    return v;
  }
  float MalyProfil(RectTransform P, float x, float y, float w) {
    UkW k = U;
    float lo, hi;
    bool ma = ZakresProfilu(out lo, out hi);
    // Without a profile, the graph slot uses a fixed 17 px.
    float wk = ma ? k.prof : Mathf.Ceil(16.25f);
    // The panel stacks 8 px top padding, the label, the graph, 11.5 px of km labels and 6 px
    // bottom padding.
    float panel = 8f + k.suf + wk + 11.5f + 6f;
    Image tlo = MenuNowe.Prost(P, "Profil", x, y, w, panel, PolePanel, true);
    string lewy = Jezyk.T(ma ? "PROFIL · RÓŻNICA" : "PROFIL") + (ma ? " " + Mathf.RoundToInt(hi - lo) + " M" : "");
    NapisW(tlo.transform, "N", lewy, PionOdstep, Mathf.Ceil(k.suf * 1.3f), k.suf, MenuNowe.Podpis, false, 5f, true, MenuNowe.TytulLzejszy, 8f - k.suf * .15f);
    // The link and the whole-panel click exist only outside route view.
    if (!widokTrasy) {
      TMP_Text link = NapisW(tlo.transform, "Link", "MAPA I ODCINKI", 0f, 14f, 11f, MenuNowe.Lim, true, 7f, false, null, 8f + (k.suf - 14f) * .5f);
      // The link is measured first, then right-aligned so that the arrow and padding fit after it.
      float lw = link.rectTransform.sizeDelta.x, lx = w - PionOdstep - 4f - 9f - 7f - lw;
      link.rectTransform.anchoredPosition = new Vector2(lx, link.rectTransform.anchoredPosition.y);
      MenuNowe.Znak(tlo.transform, "prawo", lx + lw + 6f, 8f + (k.suf - 10f) * .5f, 10f, MenuNowe.Lim, 2.6f);
    }
    float py = 8f + k.suf;
    if (ma) WykresProfilu(tlo.transform, PionOdstep, py, w - 24f, wk);
    else MenuNowe.Napis(tlo.transform, "Brak", "profil pojawi się po pobraniu mapy", PionOdstep, py, w - 24f, wk, 12.5f, MenuNowe.Tekst2, MenuNowe.Gruby, TextAlignmentOptions.MidlineLeft);
    float ey = py + wk;
    NapisW(tlo.transform, "Km0", "0 km", PionOdstep, 15f, 11.5f, MenuNowe.Tekst2, false, 0f, true, null, ey);
    TMP_Text km1 = NapisW(tlo.transform, "Km1", Jezyk.Liczba(KartaWpis.km, "0.0") + " km", 0f, 15f, 11.5f, MenuNowe.Tekst2, false, 0f, true, null, ey);
    // The end-distance label is right-aligned after its width has been measured.
    km1.rectTransform.anchoredPosition = new Vector2(w - PionOdstep - km1.rectTransform.sizeDelta.x, -ey);
    if (!widokTrasy) MenuNowe.Klik(tlo, PokazTrase).jasnosc = 1.2f;
    return y + panel;
  }
  // Drugi złoty guzik w karcie (mapa i odcinki / szczegóły i ustawienia)
  float DrugiGuzik(RectTransform P, string nazwa, string napis, float x, float y, float w, float h, UnityAction akcja) {
    UkW k = U;
    UiSlantRect g = MenuNowe.Skos(P, nazwa, x, y, w, h, ChipTlo, PionOdstep, true);
    float s = Mathf.Round(k.drf * .85f); // strzałka prawie tej wys. co napis + 10 px odstępu
    TMP_Text t = NapisW(g.transform, "T", napis, 0f, h, k.drf, MenuNowe.Tekst, false, 4f, false, MenuNowe.Tytul);
    // The text, a 10 px space and an arrow at 85% of the font size are centred together as one
    // group. Example: w 300, tw 199, s 17 gives gx = 37.
    float tw = t.rectTransform.sizeDelta.x, gx = Mathf.Round((w - (tw + 10f + s)) * .5f);
    t.rectTransform.anchoredPosition = new Vector2(gx, 0f);
    MenuNowe.Znak(g.transform, "prawo", gx + tw + 10f, (h - s) * .5f, s, MenuNowe.Lim, 3f);
    MenuNowe.Klik(g, akcja).jasnosc = 1.3f;
    return y + h;
  }
  // Wiersze okien opcji. Zwraca dół ostatniego wiersza; jak nie ma co pokazać, wraca do y
  float WierszeOpcji(RectTransform P, float x, float y, float w) {
    UkW k = U;
    float H = k.oh;
    float akt = y; int liczone = 0;
    for (int i = 0; i < OknaIds.Length; i++) {
      string id = OknaIds[i];
      // Only visible windows take a slot, so hidden ones leave no gap. Rows are stacked with a 5
      // px spacing.
      if (!Widoczna(id)) continue;
      // An open window is highlighted only in route view.
      bool otw = okno == id && widokTrasy;
      akt = y + liczone * (H + 5f);
      Image wiersz = MenuNowe.Prost(P, "Opcja_" + id, x, akt, w, H, otw ? MenuNowe.Niebieski : PolePanel, true);
      MenuNowe.Prost(wiersz.transform, "Lewa", 0f, 0f, 3f, H, otw ? MenuNowe.Lim : OpcjaLewa);
      // The icon is up to 24 px, smaller when the row is short.
      float ro = Mathf.Min(24f, H - PionOdstep);
      MenuNowe.Ikona(wiersz.transform, id, PionOdstep + (k.oi - ro) * .5f, (H - ro) * .5f, ro, otw ? Color.white : MenuNowe.Lim);
      float nx = PionOdstep + k.oi + PionOdstep, nw = w - nx - PionOdstep - 16f - 14f;
      float tk = k.ouf + 5f + k.obf, ny = Mathf.Round((H - tk) * .5f);
      TMP_Text n = MenuNowe.Napis(wiersz.transform, "N", OknaNazwy[i], nx, ny - k.ouf * .15f, nw, Mathf.Ceil(k.ouf * 1.3f), k.ouf, MenuNowe.Tekst, MenuNowe.TytulLzejszy, TextAlignmentOptions.MidlineLeft);
      n.characterSpacing = 4f;
      string wtFull = WartoscOkna(id, out bool bez);
      // Values flagged by WartoscOkna (bez) are drawn in amber.
      TMP_Text wt = MenuNowe.Napis(wiersz.transform, "W", wtFull, nx, ny + k.ouf + 5f - k.obf * .15f, nw, Mathf.Ceil(k.obf * 1.3f), k.obf, otw ? Color.white : (bez ? Bursztyn : MenuNowe.Lim), MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft);
      if (id == "trening" && Workout) { wt.gameObject.AddComponent<JezykBez>(); }
      MenuNowe.Znak(wiersz.transform, "prawo", w - 14f - 14f, (H - 14f) * .5f, 14f, Color.white, 3f);
      string idK = id;
      MenuNowe.Klik(wiersz, () => OtworzOkno(idK)).jasnosc = 1.25f;
      liczone++;
    }
    // akt holds the top of the last drawn row, so adding H gives its bottom.
    return liczone > 0 ? akt + H : y;
  }

  /// <summary>
  /// Progress is clamped to 0..1, so 0.456 gives 46 %.
  /// </summary>
  static string ProcentPob(float prog) { return Jezyk.T("POBIERANIE") + " " + Mathf.RoundToInt(Mathf.Clamp01(prog) * 100f) + " %"; }

  static string IlePob(long bajty, float prog) {
    // A byte size of zero or less returns the text instead of a size. Example: 209715200 bytes at
    // 0.25 gives "50 MB z " followed by the total.
    if (bajty <= 0) return Jezyk.T("trenażer niepotrzebny");
    return Mathf.RoundToInt(bajty * Mathf.Clamp01(prog) / 1024f / 1024f) + (Jezyk.En ? " MB of " : " MB z ") + Rozmiar(bajty);
  }

  (TMP_Text big, TMP_Text sml) Pobo(Transform rodzic, float x, float h, float w, float f, string b, string s, Color kb) {
    // The large and small lines are centred together vertically, using a block height of f + 6 +
    // 12.5. Their text is set again through Jezyk.T after creation.
    float lBig = Mathf.Ceil(f * 1.25f), lSml = Mathf.Ceil(12.5f * 1.25f), bsh = f + 6f + 12.5f, by = Mathf.Round((h - bsh) * .5f);
    TMP_Text big = MenuNowe.Napis(rodzic, "B", b, x, by - f * .12f, w, lBig, f, kb, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft);
    big.enableAutoSizing = false; big.fontSize = f; big.characterSpacing = 3f; big.textWrappingMode = TextWrappingModes.NoWrap; big.overflowMode = TextOverflowModes.Ellipsis;
    big.gameObject.AddComponent<JezykBez>(); big.text = Jezyk.T(b);
    TMP_Text sml = MenuNowe.Napis(rodzic, "S", s, x, by + f + 6f - 12.5f * .12f, w, lSml, 12.5f, MenuNowe.Tekst2, MenuNowe.Gruby, TextAlignmentOptions.MidlineLeft);
    sml.enableAutoSizing = false; sml.fontSize = 12.5f; sml.textWrappingMode = TextWrappingModes.NoWrap; sml.overflowMode = TextOverflowModes.Ellipsis;
    sml.gameObject.AddComponent<JezykBez>(); sml.text = Jezyk.T(s);
    return (big, sml);
  }
  // Mały guzik w karcie po prawej (JEDŹ TĄ TRASĄ / POWRÓT): szerokość wg napisu
  float MalyGuzik(Transform rodzic, string napis, float xPrawa, float h, UnityAction akcja) {
    // The button starts 40 px wide, then is sized to its text plus 10 px on each side. It is
    // right-aligned to xPrawa and centred vertically. The returned width lets the caller place
    // items to its left.
    Image g = MenuNowe.Prost(rodzic, "Guzik_" + napis, 0f, (h - 28f) * .5f, 40f, 28f, MalyGuzikTlo, true);
    TMP_Text t = NapisW(g.transform, "T", napis, 10f, 28f, 11.5f, MenuNowe.Tekst, true, 10f);
    float bw = 10f + t.rectTransform.sizeDelta.x + 10f;
    g.rectTransform.sizeDelta = new Vector2(bw, 28f);
    g.rectTransform.anchoredPosition = new Vector2(xPrawa - bw, -(h - 28f) * .5f);
    MenuNowe.Klik(g, akcja).jasnosc = 1.4f;
    return bw;
  }
}
}
