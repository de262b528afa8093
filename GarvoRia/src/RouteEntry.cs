/*
 * Serializable record of one route in the catalogue, holding display text, map and minimap sprites
 * with the route's shape in 0..1 image coordinates, an elevation profile and a geodetic origin.
 * CropMap builds a texture crop around the route and remaps the shape into that crop. Calosc
 * merges several part entries into one combined route, starting from a shallow Kopia of the first
 * part. TypeLabel, FactsLine, Plural and Km build the Polish fact text, and CoverUv computes a
 * centre crop for photos.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GarvoRia {

[System.Serializable]
public class RouteEntry
{
        [Tooltip("Nazwa cyklu - po tym polu ekran grupuje kafle")]
        public string cycle = "Trasy treningowe";

        [Tooltip("Nazwa trasy pokazywana na liscie")]
        public string name = "";

        [Tooltip("id trafiajace do mostka i do WP (musi zgadzac sie z RouteManager.routeIds)")]
        public string routeId = "";

        /// <summary>
        /// RouteCatalog counts only entries with routeIndex &gt;= 0 in PlayableCount and TotalKm.
        /// </summary>
        [Tooltip("Indeks w tablicach RouteManagera; -1 = pozycja WKROTCE (nieklikalna)")]
        public int routeIndex = -1;

        public float km;
        public float elevM;
        [Tooltip("Krotki opis pod nazwa (np. 'realna trasa wyscigu')")]
        public string note = "";

        [Tooltip("Miniatura na kaflu cyklu (opcjonalna)")]
        public Sprite thumb;

        [Tooltip("Małe logo cyklu w rogu kafli z mapą (opcjonalne; TRASY 4 wczytuje z Textures/Loga/{routeId}.png)")]
        public Sprite cycleLogo;

        [Tooltip("Trasa tylko dla biegaczy: w jeździe rowerem schowana (RouteGate), karta od gry 1.1.0, kadr (povImage) z biegaczami")]
        public bool tylkoBieg;

        [Tooltip("Miasto / miejscowość zawodów — na kaflu cyklu („2 TRASY · 45,3 KM · ŚLESIN · PŁOCK”) i pod wyszukiwarkę")]
        public string city = "";

        [Tooltip("Województwo małymi literami + dodatkowe słowa pod wyszukiwarkę (np. „dolnośląskie Karpacz”); nigdzie nie wyświetlane")]
        public string region = "";

        public float lat;
        public float lon;

        [Tooltip("Widok swiata z gory (render z edytora) — tlo pod linia trasy")]
        public Sprite mapImage;

        [TextArea(3, 8), Tooltip("Opis trasy/zawodow pokazywany w panelu po prawej")]
        public string description = "";

        [Tooltip("Ksztalt trasy w ukladzie mapImage (0..1 = rogi obrazka). UWAGA: to NIE jest to samo co " +
                 "znormalizowanie do prostokata trasy — punkty musza pasowac do renderu, inaczej trasa " +
                 "nie lezy na drogach.")]
        public Vector2[] shapeOnMap = new Vector2[0];

        [Tooltip("Ksztalt trasy z gory, znormalizowany do 0..1 (proporcje zachowane)")]
        public Vector2[] shape = new Vector2[0];

        [Tooltip("Profil wysokosci w metrach n.p.m., probkowany rownomiernie")]
        public float[] elevation = new float[0];

        [Tooltip("Suma podjazdow w metrach")]
        public float elevGainM;

        [Tooltip("Najostrzejszy podjazd w procentach")]
        public float maxGradePct;

        [Tooltip("Typ przebiegu: PĘTLA / Z NAWROTEM / OTWARTA (Unknown = kafel TYP ukryty)")]
        public RouteType routeType;

        [Tooltip("Liczba nawrotów 180° na trasie; -1 = nieznana (linia faktów bez nawrotów)")]
        public int turnarounds = -1;

        [Tooltip("Dojazd do pętli w km (RoadPath.LeadIn, s124 Łuków); 0 = trasa bez dojazdu")]
        public float leadInKm;

        [Tooltip("Długość samej pętli w km (RoadPath.LoopLength) — pokazywana tylko, gdy leadInKm > 0")]
        public float loopKm;

        [Tooltip("Okrążenia per dystans, np. „1/8 = 1 · 1/4 = 2 · 1/2 = 4”; puste = linia ukryta")]
        public string laps = "";

        [Tooltip("META W PĘTLI (1.1.5): linia mety wolnej jazdy w metrach osi od startu, tylko trasa-pętla " +
                 "(RoadPath.loop) z łącznikiem za metą; 0 = meta na końcu trasy")]
        public float metaM;

        [Tooltip("Kadr POV z gry (Textures/RouteShots/{routeId}.png, 1280×720, Compressed) — karta cyklu, " +
                 "hero szczegółów, picker map w treningach, tło menu głównego. " +
                 "Brak = sylwetka trasy zamiast zdjęcia (nigdy pusty RawImage)")]
        public Sprite povImage;

        [Tooltip("Tlo minimapy HUD z zapasem wokol trasy (menu TRASY 2b); puste = mapImage")]
        public Sprite minimapImage;

        /// <summary>Ksztalt trasy w ukladzie minimapImage (0..1)</summary>
        [Tooltip("Ksztalt trasy w ukladzie minimapImage (0..1)")]
        public Vector2[] minimapShape = new Vector2[0];

        /// <summary>
        /// Kadr tla (minimapa, a gdy jej brak — mapa) wokol trasy: prostokat trasy rosnie o marginFrac
        /// z kazdej strony i jest rozszerzany do proporcji aspect.
        /// Zwraca teksture, uv kadra i ksztalt trasy w ukladzie kadra (0..1).
        /// </summary>
        public bool CropMap(float aspect, float marginFrac, out Texture tex, out Rect uv, out Vector2[] shapeInCrop)
        {
            // These are the results when the method returns false: no texture, the full uv rect
            // and no shape.
            tex = null;
            uv = new Rect(0f, 0f, 1f, 1f);
            shapeInCrop = null;
            // Source image and shape are picked as a pair so that the coordinates always match the
            // image they were drawn on.
            var src = HasMinimap ? minimapImage : (HasMap ? mapImage : null);
            var shp = HasMinimap ? minimapShape : (HasMap ? shapeOnMap : null);
            if (src == null || src.texture == null || shp == null || shp.Length < 2) return false;
            // The bounds start inverted, so the first point sets them; this assumes the points lie
            // in 0..1.
            float cMinX = 1f, cMaxX = 0f, cMinY = 1f, cMaxY = 0f;
            foreach (var p in shp)
            {
                if (p.x < cMinX) cMinX = p.x;
                if (p.x > cMaxX) cMaxX = p.x;
                if (p.y < cMinY) cMinY = p.y;
                if (p.y > cMaxY) cMaxY = p.y;
            }
            // The 0.01 floor keeps a straight horizontal or vertical route from giving a zero
            // width or height, which the divisions below would use.
            float w = Mathf.Max(cMaxX - cMinX, 0.01f), h = Mathf.Max(cMaxY - cMinY, 0.01f);
            // The padding comes from the longer side, so the margin is equal on all sides.
            // Example: w=0.2, h=0.1, marginFrac=0.1 gives pad=0.02, then w=0.24 and h=0.14.
            float pad = Mathf.Max(w, h) * Mathf.Max(0f, marginFrac);
            w += 2f * pad;
            h += 2f * pad;
            if (aspect <= 0f) aspect = 1f;
            // Continuing the example with aspect 16/9: 0.24/0.14≈1.71 is less than 1.78, so w
            // grows to 0.14·1.78≈0.249 and h stays the same.
            if (w / h < aspect) w = h * aspect;   // rozszerz w bok do proporcji palety — nie scisnij
            else h = w / aspect;
            // If the crop is larger than the whole image, both sides shrink by the same factor, so
            // the longer side becomes 1 and the aspect is kept.
            float s = Mathf.Max(w, h);
            if (s > 1f)
            {
                w /= s;
                h /= s;
            }
            float mx = (cMinX + cMaxX) * 0.5f, my = (cMinY + cMaxY) * 0.5f;
            // The crop is centred on the route and then clamped to stay inside the image, so near
            // an edge the route sits off-centre in the crop.
            float u0 = Mathf.Clamp(mx - w * 0.5f, 0f, 1f - w);
            float v0 = Mathf.Clamp(my - h * 0.5f, 0f, 1f - h);
            var src2d = src.texture;
            var tr = src.textureRect;
            // The crop is converted from sprite-local 0..1 coordinates to whole-texture uv through
            // textureRect. This is needed when the sprite is only part of a larger texture.
            uv = new Rect((tr.x + u0 * tr.width) / src2d.width, (tr.y + v0 * tr.height) / src2d.height,
                w * tr.width / src2d.width, h * tr.height / src2d.height);
            tex = src2d;
            shapeInCrop = new Vector2[shp.Length];
            for (int i = 0; i < shp.Length; i++)
                shapeInCrop[i] = new Vector2((shp[i].x - u0) / w, (shp[i].y - v0) / h);
            return true;
        }

        [Tooltip("Czy swiat ma odniesienie geodezyjne (mapy z danych GUGiK)")]
        public bool geoValid;

        [Tooltip("easting PL-1992 punktu swiata x=0 (E = geoE0 + world.x)")]
        public double geoE0;

        [Tooltip("northing PL-1992 punktu swiata z=0 (N = geoN0 + world.z)")]
        public double geoN0;

        [Tooltip("m n.p.m. = world.y + geoAltOffset (teren bywa osadzony z przesunieciem)")]
        public float geoAltOffset;

        /// <summary>
        /// A preview needs at least two shape points to draw a line.
        /// </summary>
        public bool HasPreview => shape != null && shape.Length > 1;

        /// <summary>Czy jest osobna mapa-minimapa z zapasem (CropMap preferuje ja nad mapImage).</summary>
        public bool HasMinimap => minimapImage != null
                                  && minimapShape != null && minimapShape.Length > 1;

        public bool HasMap => mapImage != null && shapeOnMap != null && shapeOnMap.Length > 1;

        /// <summary>Plytka kopia wpisu — sprite'y i tablice wspolne.</summary>
        public RouteEntry Kopia()
        {
            // The copy shares its arrays and sprites with the original, so editing an array's
            // elements in one changes the other. Calosc avoids this for elevation by assigning a
            // new array.
            return (RouteEntry)MemberwiseClone();
        }

        /// <summary>
        /// Jedna trasa z kilku czesci: kopia pierwszej czesci, km/przewyzszenie/nawroty sumowane,
        /// profil wysokosci sklejony i probkowany, miasto rozszerzone o miasto czesci koncowej,
        /// nazwa = podana lub pierwszej czesci.
        /// </summary>
        public static RouteEntry Calosc(IList<RouteEntry> czesci, string nazwa, int punkty = 360)
        {
            // Returns null for a null or empty list, or when the first part is null.
            if (czesci == null || czesci.Count == 0 || czesci[0] == null) return null;
            var s = czesci[0].Kopia();
            float km = 0f, gain = 0f, maxPct = 0f;
            int turn = 0;
            var elev = new System.Collections.Generic.List<float>();
            foreach (var p in czesci)
            {
                // Null parts are skipped. An unknown turnaround count (-1) counts as 0 because of
                // Max.
                if (p == null) continue;
                km += p.km;
                gain += p.elevM;
                maxPct = Mathf.Max(maxPct, p.maxGradePct);
                turn += Mathf.Max(0, p.turnarounds);
                // Elevation profiles are joined in list order, with no join handling between
                // parts.
                if (p.elevation != null) elev.AddRange(p.elevation);
            }

            s.km = km;
            s.elevM = gain;
            s.maxGradePct = maxPct;
            s.elevation = Probkuj(elev, punkty);       // suma bywa >punkty => rownomiernie wybrana probka
            // A merged route is always treated as open. The loop-only fields below are reset so
            // that values from the first part do not describe the whole route.
            s.routeType = RouteType.PointToPoint;
            s.turnarounds = turn;
            s.leadInKm = 0f;
            s.loopKm = 0f;
            s.laps = "";
            s.metaM = 0f;                              // etapy bywają pętlami — meta OSI nie przenosi się na trasę łączoną
            // A null last part gives an empty city, which leaves the first part's city unchanged.
            var koncowa = czesci[czesci.Count - 1];
            string miasto = koncowa != null ? koncowa.city : "";
            // Example: first part "A" and last part "B" give "A → B". If either is empty or both
            // are equal, the first city stays.
            s.city = !string.IsNullOrEmpty(s.city) && !string.IsNullOrEmpty(miasto) && miasto != s.city ? s.city + " → " + miasto : s.city;
            if (!string.IsNullOrEmpty(nazwa)) s.name = nazwa;
            return s;
        }

        /// <summary>N równoodległych próbek; gdy src ma ≤ N próbek (albo N &lt; 2) → src.</summary>
        private static float[] Probkuj(List<float> l, int n)
        {
            if (l == null || l.Count == 0) return new float[0];
            // Example: 1000 samples with n=360 take index round(i·999/359), so i=0 gives 0 and
            // i=359 gives 999, which keeps both ends of the profile.
            if (l.Count <= n || n < 2) return l.ToArray();
            var o = new float[n];
            for (int i = 0; i < n; i++)
                o[i] = l[Mathf.Min(l.Count - 1, Mathf.RoundToInt(i * (l.Count - 1) / (float)(n - 1)))];
            return o;
        }

        public string TypeLabel
        {
            get
            {
                switch (routeType)
                {
                    case RouteType.Loop: return "PĘTLA";
                    case RouteType.OutAndBack: return "Z NAWROTEM";
                    case RouteType.PointToPoint: return "OTWARTA";
                    // Any other value, including Unknown, gives an empty string, so FactsLine
                    // leaves out the type segment.
                    default: return "";
                }
            }
        }

        /// <summary>"PĘTLA · 1 NAWRÓT · DOBIEG 43,8 KM + PĘTLA 50,2 KM" — segmenty dzielone ' · ',
        /// puste pomijane; przy bieganiu DOBIEG zamiast DOJAZD.</summary>
        public string FactsLine()
        {
            var xs = new List<string>(4);
            string t = TypeLabel;
            if (t.Length > 0) xs.Add(t);
            // Polish number forms: 1 → NAWRÓT, 3 → NAWROTY, 5 → NAWROTÓW, 12 → NAWROTÓW, 22 →
            // NAWROTY.
            if (turnarounds > 0) xs.Add(turnarounds + " " + Plural(turnarounds, "NAWRÓT", "NAWROTY", "NAWROTÓW"));
            // A lead-in of 0.05 km or less is treated as none. If loopKm is not set, the loop
            // length falls back to km − leadInKm, for example 94 − 43.8 = 50.2.
            if (leadInKm > 0.05f)
            {
                float lp = loopKm > 0.05f ? loopKm : Mathf.Max(0f, km - leadInKm);
                // The prefix word follows DyscyplinaGry.Bieganie: DOBIEG when it is true, DOJAZD
                // otherwise.
                xs.Add((DyscyplinaGry.Bieganie ? "DOBIEG " : "DOJAZD ") + Km(leadInKm) + " KM + PĘTLA " + Km(lp) + " KM");
            }
            if (!string.IsNullOrEmpty(laps)) xs.Add(laps.Trim());
            return string.Join(" · ", xs);
        }

        static string Plural(int n, string one, string few, string many)
        {
            if (n == 1) return one;
            int m10 = n % 10, m100 = n % 100;
            // The "few" form is used when the last digit is 2–4, except when the last two digits
            // are 12–14.
            return m10 >= 2 && m10 <= 4 && (m100 < 12 || m100 > 14) ? few : many;
        }

        /// <summary>19,0 — jedno miejsce po przecinku, przecinek dziesiętny.</summary>
        public static string Km(float v)
        {
            // The number is formatted with the invariant culture and the dot is then swapped for a
            // comma, so the output does not depend on the device locale: 19 → "19,0".
            return v.ToString("F1", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
        }

        /// <summary>
        /// UV „cover from center": kadr zdjęcia w proporcji pola aspect —
        /// nadmiar zdjęcia tnie się symetrycznie.
        /// </summary>
        public static Rect CoverUv(Texture t, float aspect)
        {
            if (t == null || t.width <= 0 || t.height <= 0 || aspect <= 0f) return new Rect(0f, 0f, 1f, 1f);
            float ta = (float)t.width / t.height;
            // Example: a 1920×1080 texture (ta≈1.778) in a square field gives wu=0.5625 and
            // x=0.21875, trimming equal strips from both sides.
            if (ta > aspect)                              // za szerokie → tnij boki
            {
                float wu = aspect / ta;
                return new Rect((1f - wu) * 0.5f, 0f, wu, 1f);
            }
            // Example: a 1080×1920 texture (ta=0.5625) in a square field gives hv=0.5625 and
            // y=0.21875.
            float hv = ta / aspect;                       // za wysokie → tnij góra/dół
            return new Rect(0f, (1f - hv) * 0.5f, 1f, hv);
        }
    }
}
