/*
 * Turns one ride's input into the data a summary card draws. It first fills default FTP and
 * weight, copies the samples into power and heart-rate series, and derives averages, weighted
 * power, load, zones, a heart-rate histogram, the elevation profile and a normalised map. A switch
 * on the ride kind then picks the labelled numbers, charts, cards and poster order for training,
 * FTP test, race or free ride. Interwaly and KartyOdcinkow append cards to d.karty and set
 * d.plakat. Lista drops empty entries. Liczby and the Meta helpers apply display options to the
 * finished data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GarvoRia.Grafika
{
    /// <summary>GrafikaWejscie → GrafikaDane: średnie, strefy, profil, mapa
    /// i liczby, które pokazuje karta.</summary>
    public static class GrafikaZbieracz
    {
        /// <summary>
        /// Builds the full GrafikaDane in one pass. The later steps read fields set by earlier
        /// ones, such as d.ftp, d.best, d.kmTxt, d.profilH and d.planOpis, so the order of steps
        /// matters. w.odcinki is iterated without a null check, and each race branch reads
        /// w.pozycjaKm and w.strataKm the same way.
        /// </summary>
        public static GrafikaDane Zbuduj(GrafikaWejscie w)
        {
            // The thresholds are strict: an FTP of 50 W or less becomes 200 W, and a weight of 30
            // kg or less becomes 75 kg. For example, ftp = 0 gives d.ftp = 200, so every later
            // division by d.ftp has a real divisor.
            var d = new GrafikaDane
            {
                rodzaj = w.rodzaj,
                // FTP „0 W” na karcie bez pomiaru by zabiło liczenia (dzielnik)
                // — zawsze jest realna wartość.
                ftp = w.ftp > 50f ? w.ftp : 200f,
                kg = w.kg > 30f ? w.kg : 75f,
            };
            // Looks up the best average power for a duration in seconds, read from d.best when it
            // is called. d.best is assigned after the derived-values header, and every call comes
            // after that point. A missing duration gives 0, which still shows on the card as "0".
            int B(int fz) { return d.best.TryGetValue(fz, out int gc) ? gc : 0; }

            // Both partner textures are built from the caller's values here; nothing else in this
            // method reads them.
            d.partnerzyCiemne = GrafikaPartnerzy.Tekstura(w.partnerzyCiemne);
            d.partnerzyJasne = GrafikaPartnerzy.Tekstura(w.partnerzyJasne);

            // ── próbki i ich szeregi ──
            var pr = w.probki ?? new List<GrafikaProbka>();
            // With no samples, n is 0, every sample loop is skipped, and the fallbacks below take
            // over.
            int n = pr.Count;
            var mocSer = new float[n];
            var hrSer = new float[n];
            for (int i = 0; i < n; i++) { mocSer[i] = pr[i].p; hrSer[i] = pr[i].hr; }

            // The fallback duration counts one second per sample, the same assumption czasCaly
            // makes further down.
            float czas = w.czasS > 0f ? w.czasS : n;
            // The fallback distance is the cumulative distance of the last sample.
            float dist = w.dystansM > 0f ? w.dystansM : (n > 0 ? pr[n - 1].d : 0f);

            // awaryjne średnie z próbek (gdy wywołujący nie ma swoich)
            float sum = 0f, vMax = 0f;
            foreach (var s in pr) { sum += s.p; if (s.v > vMax) vMax = s.v; }
            // The fallback average includes zero-power samples. For example, samples 200, 0 and
            // 100 give avgW = 100.
            int avgW = w.avgW > 0 ? w.avgW : Mathf.RoundToInt(n > 0 ? sum / n : 0);
            // Max starts at 0, so an empty series gives 0 W.
            int maxW = w.maxW > 0 ? w.maxW : Mathf.RoundToInt(Max(mocSer));

            // itens is weighted power as a fraction of FTP. It can be above 1.
            float wazona = GrafikaLiczenie.MocWazona(mocSer);
            float itens = wazona / d.ftp;
            // Load is hours × intensity² × 100. For example, 3600 s at weighted 180 W with FTP 200
            // gives intensity 0.9 and a load of 1 × 0.81 × 100 = 81.
            int tss = Mathf.RoundToInt((czas / 3600f) * itens * itens * 100f);
            // Divides the sum of per-sample watts by 1000, which gives kilojoules when samples are
            // one second apart; that number is shown as kcal. For example, 3600 samples at 200 W
            // give 720.
            int kcal = Mathf.RoundToInt(sum / 1000f);
            d.maTetno = false;
            float hrSum = 0f; int hrN = 0, hrMax = 0;
            // Only positive heart-rate samples count, so dropouts recorded as 0 do not pull the
            // average down. maTetno becomes true only if at least one such sample exists.
            foreach (var h in hrSer)
                if (h > 0f)
                {
                    d.maTetno = true; hrSum += h; hrN++;
                    if (h > hrMax) hrMax = Mathf.RoundToInt(h);
                }
            // A caller value above zero always wins over the value computed from samples; the same
            // rule holds for the maximum.
            d.srHr = w.avgHr > 0 ? w.avgHr : (hrN > 0 ? Mathf.RoundToInt(hrSum / hrN) : 0);
            d.maxHr = w.maxHr > 0 ? w.maxHr : hrMax;
            // W/kg: tylko to wywołujący zna wagę; bez niej liczy ze średniej.
            string wkg = GrafikaLiczenie.Pl(w.wkg > 0f ? w.wkg : avgW / Mathf.Max(30f, w.kg), 2);

            // ── pochodne ──
            d.best = GrafikaLiczenie.Najlepsze(mocSer);
            // Zone seconds are counted against d.ftp, which is never below the 50 W floor.
            d.strefyS = GrafikaLiczenie.StrefySek(mocSer, d.ftp);
            // The floor of 1 keeps the percentage division defined when there are no samples.
            float ns = Mathf.Max(1f, n);
            // Each of the six zone percentages is rounded on its own, so the six need not add up
            // to 100. For example, 900 s out of 3600 gives 25.
            for (int i = 0; i < 6; i++)
                d.strefyProc[i] = Mathf.RoundToInt((d.strefyS[i] / ns) * 100f);
            d.hrHist = GrafikaLiczenie.HistTetna(hrSer);
            d.kmy = GrafikaLiczenie.Kilometry(pr);
            GrafikaLiczenie.Serie(pr, 10, d);
            // Adding 1 covers the last one-second slot. Without samples, the total duration is
            // used instead.
            d.czasCaly = n > 0 ? pr[n - 1].t + 1f : czas;
            d.kmTxt = GrafikaLiczenie.Km(dist);
            // An empty string means "no CdA", and the CdA cell and meta text test for exactly
            // that.
            d.cda = w.cda > 0d ? GrafikaLiczenie.Pl(w.cda, 3) : "";

            // ── profil trasy ──
            if (w.profil != null && w.profil.Length > 1)
            {
                // The profile branch runs only with at least two points, so pn - 1 below is never
                // zero.
                int pn = w.profil.Length;
                // The profile length comes from profilKm first, then from the route length in
                // metres, then from the ridden distance.
                float km = w.profilKm > 0f ? w.profilKm : (w.trasaM > 0f ? w.trasaM / 1000f : dist / 1000f);
                // The profile is thinned to roughly 240 points or more, because step is rounded
                // down. For example, pn = 1000 gives step 4 and 250 points.
                int step = Mathf.Max(1, pn / 240);
                var kmy = new List<float>(); var hs = new List<float>();
                for (int i = 0; i < pn; i += step)
                {
                    // Points are placed at even shares of the length, which assumes the profile
                    // samples are evenly spaced.
                    kmy.Add(km * i / (pn - 1));
                    hs.Add(w.profil[i]);
                }
                // Appends the true end point when the step skipped it. With pn = 1000 and step 4,
                // the last index is 996, at km × 996/999, so the final point is added.
                if (kmy[kmy.Count - 1] < km)
                {
                    kmy.Add(km);
                    hs.Add(w.profil[pn - 1]);
                }
                d.profilKm = kmy.ToArray();
                d.profilH = hs.ToArray();

                // najstromszy odcinek: bieżące okno ~200 m
                float dKm = km / (pn - 1);   // odległość próbek profilu
                // mx starts below any real grade, so a flat or downhill profile still records its
                // best window. The threshold below then hides it.
                float mx = -1f, mxKm = -1f;
                // Window size in samples for about 0.2 km. For example, 10 km over 1001 points
                // gives dKm = 0.01 and a window of 20 samples. The 0.001 floor stops a division by
                // zero when the length is 0.
                int okno = Mathf.Max(1, Mathf.RoundToInt(0.2f / Mathf.Max(0.001f, dKm)));
                // Compares each point with the point one window ahead; there is no wrapping at the
                // end.
                for (int i = 0; i + okno < pn; i++)
                {
                    // Grade is rise in metres over run in metres, because okno × dKm is in
                    // kilometres.
                    float g = (w.profil[i + okno] - w.profil[i]) / (okno * dKm * 1000f);
                    // Records the midpoint of the steepest window, in kilometres.
                    if (g > mx) { mx = g; mxKm = (i + okno * 0.5f) * dKm; }
                }
                // Grades up to 0.5 % are not shown. For example, mx = 0.072 gives "7.2". Otherwise
                // d.maxG and d.maxGkm keep the values GrafikaDane starts with.
                if (mx > 0.005f) { d.maxG = GrafikaLiczenie.Pl(mx * 100f, 1); d.maxGkm = mxKm; }
            }
            else if (n > 1)
            {
                // brak profilu: przynajmniej wysokość z przejazdu
                var kmy = new List<float>(); var hs = new List<float>();
                // Without a route profile, the ride's own distance and altitude samples are
                // thinned in the same way, but no end point is appended.
                int step = Mathf.Max(1, n / 240);
                for (int i = 0; i < n; i += step)
                {
                    kmy.Add(pr[i].d / 1000f); hs.Add(pr[i].h);
                }
                d.profilKm = kmy.ToArray();
                d.profilH = hs.ToArray();
            }
            // d.profilH is read even when neither branch above ran, so it depends on the initial
            // value in GrafikaDane. Max returns 0 for an empty or all-negative profile, and the
            // "NAJWYŻEJ" cell is then left out.
            d.najwyzej = d.profilH.Length > 0 ? Mathf.RoundToInt(Max(d.profilH)) : 0;
            // Only segments with more than 1 m of climbing become highlighted climb spans, stored
            // as start and end kilometres.
            foreach (var o in w.odcinki)
                if (o.gainM > 1f) d.podjazdy.Add(new Vector2(o.startM / 1000f, o.endM / 1000f));

            // położenie trasy
            if (w.ksztalt != null && w.ksztalt.Length > 1)
            {
                var ks = w.ksztalt;
                // Bounding box of the route shape, in the caller's coordinate units.
                float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
                foreach (var pt in ks) { minX = Mathf.Min(minX, pt.x); maxX = Mathf.Max(maxX, pt.x); minY = Mathf.Min(minY, pt.y); maxY = Mathf.Max(maxY, pt.y); }
                // Both axes are divided by the longer side, which keeps the aspect ratio. The 1e-5
                // floor avoids dividing by zero when all points coincide.
                float skala = Mathf.Max(new[] { maxX - minX, maxY - minY, 1e-5f });
                var skum = new float[ks.Length];
                // Cumulative path length along the shape, used to map each map point to a share of
                // the route.
                for (int i = 1; i < ks.Length; i++) skum[i] = skum[i - 1] + Vector2.Distance(ks[i], ks[i - 1]);
                // The floor keeps the share defined for a shape of zero length.
                float lacznie = Mathf.Max(1e-5f, skum[ks.Length - 1]);
                // The route length falls back to the ridden distance.
                float trasaM = w.trasaM > 0f ? w.trasaM : dist;
                d.mapa = new Vector2[ks.Length];
                d.mapaStrefy = new byte[ks.Length];
                // Each map point gets a position in 0..1 and a zone byte.
                for (int i = 0; i < ks.Length; i++)
                {
                    // y is flipped, so the point with the largest y gets 0.
                    d.mapa[i] = new Vector2((ks[i].x - minX) / skala, (maxY - ks[i].y) / skala);
                    // strefa tego fragmentu: moc ze 30 s przejazdu wokół tego miejsca
                    float tg = GrafikaLiczenie.CzasNa(pr, skum[i] / lacznie * trasaM);
                    // A negative result from CzasNa is treated as "no time found", and the last
                    // sample's time is used instead; without samples the time is 0.
                    if (tg < 0f) tg = n > 0 ? pr[n - 1].t : 0f;
                    // Averages power over 15 s on each side of that moment, then maps it to a
                    // power zone against FTP.
                    GrafikaLiczenie.SredniaOkna(pr, tg - 15f, tg + 15f, out float gm, out _, out _, out _);
                    d.mapaStrefy[i] = (byte)GrafikaLiczenie.Strefa(gm, d.ftp);
                }
                // After scaling, one of mapaW and mapaH is 1 and the other is at most 1.
                d.mapaW = (maxX - minX) / skala;
                d.mapaH = (maxY - minY) / skala;
            }

            // ── data i XP ──
            d.data = GrafikaLiczenie.DataKrotka(w.start);
            d.dataDl = GrafikaLiczenie.DataDluga(w.start);
            // The level shown is at least 1, even when the caller passes 0.
            d.xp = $"+{w.xp} XP · POZIOM {Mathf.Max(1, w.poziom)}";
            // Formatted once and reused by every branch.
            string czasTxt = GrafikaLiczenie.Czas(czas);

            // kadencja ze średniej z próbek
            float cadSum = 0f; int cadN = 0;
            // Zero cadence, such as coasting, is left out of the fallback average.
            foreach (var s in pr) if (s.cad > 0f) { cadSum += s.cad; cadN++; }

            d.czasTxt = czasTxt;
            d.srP = avgW; d.maxP = maxW;
            d.wGore = w.przewyzszenieM;
            // A caller cadence above zero wins; otherwise the sample mean is used, and 0 when no
            // sample has cadence.
            d.srCad = w.avgCad > 0 ? w.avgCad : (cadN > 0 ? Mathf.RoundToInt(cadSum / cadN) : 0);
            // Metres per second times 3.6 gives km/h. For example, 36000 m in 3600 s is 10 m/s,
            // shown as 36. The 1 s floor avoids dividing by zero.
            d.srV = (dist / Mathf.Max(1f, czas)) * 3.6f;
            // Sample speed is treated as metres per second.
            d.maxV = vMax * 3.6f;

            // nazwa trasy i dopisek po „ · ” idą osobno
            string X = (w.trasa ?? "").ToUpperInvariant(), X1 = X, X2 = "";
            // Ordinal search for the separator after upper-casing the name. For example, "ALPE ·
            // PĘTLA 2" splits into X1 "ALPE" and X2 "PĘTLA 2".
            int sep = X.IndexOf(" · ", StringComparison.Ordinal);
            // sep > 0 means a separator at position 0 causes no split, and X1 keeps the whole
            // text.
            if (sep > 0) { X1 = X.Substring(0, sep); X2 = X.Substring(sep + 3); }

            // ── flagi i puste wartości znikają całe ──
            var F1 = GrafikaFlaga.Ftp;
            var F2 = GrafikaFlaga.Tetno;
            var F3 = GrafikaFlaga.Cda;
            // The FTP cell carries the Ftp flag so that Liczby can hide it according to the
            // options.
            var Ft = new GrafikaLiczba(Mathf.RoundToInt(d.ftp).ToString(), "W", "FTP", F1);
            // Bez CdA komórka znika.
            var CDA = d.cda.Length > 0 ? new GrafikaLiczba(d.cda, "", "CDA", F3) : null;

            // The branches share one pattern: header texts, then the number lists glowne, pasek,
            // wiecej, zapas and trzy, then the cards, charts, traces and poster indices.
            switch (w.rodzaj)
            {
                case GrafikaRodzaj.Trening:
                {
                    // Training branch. Its cards come from Interwaly rather than from route
                    // segments.
                    d.tryb = "TRENING";
                    d.trasa = (string.IsNullOrEmpty(w.nazwaTreningu) ? "TRENING" : w.nazwaTreningu).ToUpperInvariant();
                    d.pod = (X1.Length > 0 ? X1 + " · " : "") + d.kmTxt + " KM";
                    d.chip = "UKOŃCZONY";
                    d.plan = w.plan;
                    // interwały: stałe kroki planu od 85 % FTP
                    var naCel = Interwaly(w, pr, d);
                    // bilans sums each interval's percentage of target, and w95 counts intervals
                    // at 95 % or above.
                    int bilans = 0, w95 = 0;
                    foreach (var iw in naCel) { bilans += iw.Key; if (iw.Key >= 95) w95++; }
                    // Mean percentage of target, 0 without intervals. For example, 98, 92 and 101
                    // give 291 / 3 = 97, with w95 = 2.
                    int bilansS = naCel.Count > 0 ? Mathf.RoundToInt((float)bilans / naCel.Count) : 0;

                    // Lista drops null or empty entries, so a list may end up shorter than written
                    // here.
                    d.glowne = Lista(new GrafikaLiczba(czasTxt, "", "CZAS", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(d.kmTxt, "km", "DYSTANS", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(avgW.ToString(), "W", "ŚR. MOC", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(Mathf.RoundToInt(wazona).ToString(), "W", "MOC WAŻONA", GrafikaFlaga.Brak));
                    d.pasek = Lista(new GrafikaLiczba($"{w95} z {naCel.Count}", "", "INTERWAŁY", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(bilansS.ToString(), "%", "W CELU", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(Mathf.RoundToInt(itens * 100f).ToString(), "%", "INTENSYWNOŚĆ", F1),
                                     new GrafikaLiczba(tss.ToString(), "", "OBCIĄŻENIE", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(d.srHr.ToString(), "bpm", "ŚR. TĘTNO", F2),
                                     new GrafikaLiczba(w.avgCad.ToString(), "rpm", "KADENCJA", GrafikaFlaga.Brak));
                    // CDA may be null here, and Lista then drops it. The laps value is the ridden
                    // distance over the route length, or "1" when the route length is unknown.
                    d.wiecej = Lista(Ft, CDA,
                                     new GrafikaLiczba(maxW.ToString(), "W", "MAKS. MOC", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(GrafikaLiczenie.Pl((dist / Mathf.Max(1f, czas)) * 3.6f, 1), "km/h", "ŚR. PRĘDKOŚĆ", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(kcal.ToString(), "kcal", "ENERGIA", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(wkg, "W/kg", "MOC / KG", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(d.maxHr.ToString(), "bpm", "MAKS. TĘTNO", F2),
                                     new GrafikaLiczba(w.trasaM > 0f ? GrafikaLiczenie.Pl(dist / w.trasaM, 1) : "1", "", "OKRĄŻENIA", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(B(300).ToString(), "W", "NAJLEPSZE 5 MIN", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(B(1200).ToString(), "W", "NAJLEPSZE 20 MIN", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(Mathf.RoundToInt(w.przewyzszenieM).ToString(), "m", "PRZEWYŻSZENIE", GrafikaFlaga.Brak));
                    // zapas holds reserve numbers that Liczby uses in place of heart-rate numbers
                    // it hides.
                    d.zapas = Lista(new GrafikaLiczba(B(60).ToString(), "W", "NAJLEPSZA 1 MIN", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(GrafikaLiczenie.Pl(vMax * 3.6f, 1), "km/h", "MAKS. PRĘDKOŚĆ", GrafikaFlaga.Brak));

                    // KrotkiOpis reads d.planOpis, which Interwaly set above, so this line must
                    // stay after that call.
                    d.trzy = Lista(new GrafikaLiczba(KrotkiOpis(naCel.Count, d), "min", "INTERWAŁY", GrafikaFlaga.Brak),
                                    new GrafikaLiczba(bilansS.ToString(), "%", "W CELU", GrafikaFlaga.Brak),
                                    new GrafikaLiczba(tss.ToString(), "", "OBCIĄŻENIE", GrafikaFlaga.Brak));
                    d.glowny = GrafikaWykresTyp.Przebieg;
                    d.glownyT = "PLAN I WYKONANIE";
                    d.drugi = GrafikaWykresTyp.Plan;
                    d.drugiT = "PLAN TRENINGU";
                    d.kartyT = "INTERWAŁY";
                    d.slady = new List<GrafikaSlad>
                    {
                        GrafikaSlad.Moc, GrafikaSlad.Tetno, GrafikaSlad.Kadencja,
                        GrafikaSlad.Predkosc, GrafikaSlad.Plan,
                    };
                    // Puts the first three cards on the poster. In this branch these are interval
                    // cards, in plan order.
                    d.plakat = new[] { 0, 1, 2 };
                    break;
                }
                case GrafikaRodzaj.TestFtp:
                {
                    // In the test branch the mode line carries the workout name, while the route
                    // title is fixed.
                    d.tryb = string.IsNullOrEmpty(w.nazwaTreningu) ? "TEST FTP" : w.nazwaTreningu.ToUpperInvariant();
                    d.trasa = "TEST FTP";
                    d.pod = (X1.Length > 0 ? X1 + " · " : "") + czasTxt;
                    d.plan = w.plan;
                    d.testOd = w.testOd; d.testDo = w.testDo;

                    // Averages power and heart rate over the test window the caller marked.
                    GrafikaLiczenie.SredniaOkna(pr, w.testOd, w.testDo, out float avg20, out float hr20, out float hrMax20, out _);
                    d.avg20 = Mathf.RoundToInt(avg20);
                    // Without a value from the caller, the new FTP is 95 % of the test average.
                    // For example, 280 W gives 266 W.
                    int nowe = w.ftpNowe > 0 ? w.ftpNowe : Mathf.RoundToInt(avg20 * 0.95f);
                    // The previous FTP falls back to the FTP the ride was set up with.
                    int stare = w.ftpPoprzednie > 0 ? w.ftpPoprzednie : Mathf.RoundToInt(d.ftp);
                    // The "+" is added for zero or more; a negative change keeps its own minus
                    // sign from the int. For example, 266 - 260 gives "+6".
                    string zmiana = (nowe - stare >= 0 ? "+" : "") + (nowe - stare);
                    // The chip says "NOWE FTP" only when FTP has strictly risen.
                    d.chip = nowe > stare ? "NOWE FTP" : "TEST FTP";
                    // W/kg uses the raw weight with a 30 kg floor, not the 75 kg default.
                    string wkgT = GrafikaLiczenie.Pl(nowe / Mathf.Max(30f, w.kg), 2);

                    d.glowne = Lista(new GrafikaLiczba(nowe.ToString(), "W", "TWOJE FTP", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(wkgT, "W/kg", "FTP / KG", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(d.avg20.ToString(), "W", "ŚREDNIO 20 MIN", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(zmiana, "W", "OD OSTATNIEGO", GrafikaFlaga.Brak));
                    d.pasek = Lista(new GrafikaLiczba(B(5).ToString(), "W", "NAJLEPSZE 5 S", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(B(60).ToString(), "W", "NAJLEPSZA 1 MIN", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(B(300).ToString(), "W", "NAJLEPSZE 5 MIN", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(Mathf.RoundToInt(hr20).ToString(), "bpm", "TĘTNO 20 MIN", F2),
                                     new GrafikaLiczba(Mathf.RoundToInt(hrMax20).ToString(), "bpm", "MAKS. TĘTNO", F2),
                                     new GrafikaLiczba(w.avgCad.ToString(), "rpm", "KADENCJA", GrafikaFlaga.Brak));
                    d.wiecej = Lista(CDA, new GrafikaLiczba(czasTxt, "", "CZAS", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(d.kmTxt, "km", "DYSTANS", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(avgW.ToString(), "W", "ŚR. MOC", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(Mathf.RoundToInt(wazona).ToString(), "W", "MOC WAŻONA", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(tss.ToString(), "", "OBCIĄŻENIE", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(kcal.ToString(), "kcal", "ENERGIA", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(stare.ToString(), "W", "POPRZEDNIE FTP", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(B(1200).ToString(), "W", "NAJLEPSZE 20 MIN", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(GrafikaLiczenie.Pl((dist / Mathf.Max(1f, czas)) * 3.6f, 1), "km/h", "ŚR. PRĘDKOŚĆ", GrafikaFlaga.Brak));
                    d.zapas = Lista(new GrafikaLiczba(B(10).ToString(), "W", "NAJLEPSZE 10 S", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(GrafikaLiczenie.Pl(vMax * 3.6f, 1), "km/h", "MAKS. PRĘDKOŚĆ", GrafikaFlaga.Brak));
                    d.trzy = Lista(new GrafikaLiczba(nowe.ToString(), "W", "TWOJE FTP", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(wkgT, "W/kg", "FTP / KG", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(zmiana, "W", "ZMIANA", GrafikaFlaga.Brak));

                    // History is copied, so adding entries does not change the caller's list.
                    d.historia = new List<KeyValuePair<string, int>>(w.historiaFtp);
                    // Without history, a two-entry history of previous and today is made. It
                    // depends on DataKrotka returning at least five characters.
                    if (d.historia.Count == 0)
                    {
                        d.historia.Add(new KeyValuePair<string, int>("POPRZEDNIE", stare));
                        d.historia.Add(new KeyValuePair<string, int>(GrafikaLiczenie.DataKrotka(w.start).Substring(0, 5), nowe));
                    }
                    // Builds one card per history entry. The last entry is marked as today and as
                    // the record; every other entry shows its change against the one before it.
                    for (int i = 0; i < d.historia.Count; i++)
                    {
                        var e = d.historia[i];
                        // popr is unused for the first entry, which is labelled as the first test
                        // instead.
                        int popr = i > 0 ? d.historia[i - 1].Value : 0;
                        d.karty.Add(new GrafikaKarta
                        {
                            n = i == d.historia.Count - 1 ? "DZIŚ · " + e.Key : e.Key,
                            c = e.Value + " W",
                            s = GrafikaLiczenie.Pl(e.Value / Mathf.Max(30f, w.kg), 2) + " W/kg",
                            o = i == 0 ? "PIERWSZY TEST" : (e.Value - popr >= 0 ? "+" : "") + (e.Value - popr) + " W",
                            rek = i == d.historia.Count - 1,
                        });
                    }
                    // Lists the poster cards newest first, counting back from the end of the card
                    // list.
                    int lf = d.karty.Count;
                    d.plakat = new[] { lf - 1, lf - 2, lf - 3 };
                    d.glowny = GrafikaWykresTyp.Przebieg;
                    d.glownyT = "PRZEBIEG TESTU";
                    d.drugi = GrafikaWykresTyp.Krzywa;
                    d.drugiT = "KRZYWA MOCY";
                    d.kartyT = "HISTORIA FTP";
                    d.slady = new List<GrafikaSlad> { GrafikaSlad.Moc, GrafikaSlad.Tetno, GrafikaSlad.Kadencja, GrafikaSlad.Predkosc, GrafikaSlad.Krzywa };
                    break;
                }
                case GrafikaRodzaj.Wyscig:
                {
                    // Race branch. The title is the route name before the separator.
                    d.tryb = "ETAP WIRTUALNY";
                    d.trasa = X1;
                    d.pod = (string.IsNullOrEmpty(w.etap) ? "WYŚCIG" : w.etap.ToUpperInvariant())
                          + (string.IsNullOrEmpty(w.fala) ? "" : " · FALA " + w.fala);
                    d.chip = "META";
                    // A negative gap means "unknown". The text then stays empty and Lista drops
                    // those cells.
                    string strataTxt = w.strataS >= 0f ? GrafikaLiczenie.Strata(w.strataS) : "";
                    // The winner's time is this ride's time minus the gap.
                    string czas1 = w.strataS >= 0f ? GrafikaLiczenie.Czas(czas - w.strataS) : "";
                    d.pozycja = w.pozycjaKm; d.strata = w.strataKm;
                    // strataMax is the largest gap along the route, and strataMeta is the gap at
                    // the last point.
                    if (w.strataKm.Length > 0)
                    {
                        float mx = 0f;
                        foreach (var g in w.strataKm) mx = Mathf.Max(mx, g);
                        d.strataMax = GrafikaLiczenie.Strata(mx);
                        d.strataMeta = GrafikaLiczenie.Strata(w.strataKm[w.strataKm.Length - 1]);
                    }

                    // Place numbers get a trailing dot, with the field size shown as the unit.
                    d.glowne = Lista(new GrafikaLiczba(w.miejsceFala + ".", "/ " + w.zawFala, "MIEJSCE W FALI", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(czasTxt, "", "CZAS ROWERU", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(strataTxt, "", "STRATA DO 1.", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(w.miejsceGen + ".", "/ " + w.zawGen, "GENERALNA ROWERU", GrafikaFlaga.Brak));
                    d.pasek = Lista(new GrafikaLiczba(avgW.ToString(), "W", "ŚR. MOC", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(wkg, "W/kg", "MOC / KG", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(GrafikaLiczenie.Pl((dist / Mathf.Max(1f, czas)) * 3.6f, 1), "km/h", "ŚR. PRĘDKOŚĆ", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(maxW.ToString(), "W", "MAKS. MOC", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(d.srHr.ToString(), "bpm", "ŚR. TĘTNO", F2),
                                     new GrafikaLiczba(w.avgCad.ToString(), "rpm", "KADENCJA", GrafikaFlaga.Brak));
                    d.wiecej = Lista(Ft, CDA,
                                     new GrafikaLiczba(GrafikaLiczenie.Pl(vMax * 3.6f, 1), "km/h", "MAKS. PRĘDKOŚĆ", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(Mathf.RoundToInt(wazona).ToString(), "W", "MOC WAŻONA", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(Mathf.RoundToInt(itens * 100f).ToString(), "%", "INTENSYWNOŚĆ", F1),
                                     new GrafikaLiczba(tss.ToString(), "", "OBCIĄŻENIE", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(kcal.ToString(), "kcal", "ENERGIA", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(B(60).ToString(), "W", "NAJLEPSZA 1 MIN", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(d.maxHr.ToString(), "bpm", "MAKS. TĘTNO", F2),
                                     new GrafikaLiczba(B(5).ToString(), "W", "NAJLEPSZE 5 S", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(czas1, "", "CZAS 1. MIEJSCA", GrafikaFlaga.Brak));
                    d.zapas = Lista(new GrafikaLiczba(B(300).ToString(), "W", "NAJLEPSZE 5 MIN", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(B(1200).ToString(), "W", "NAJLEPSZE 20 MIN", GrafikaFlaga.Brak));
                    d.trzy = Lista(new GrafikaLiczba(w.miejsceFala + ".", "/ " + w.zawFala, "MIEJSCE W FALI", GrafikaFlaga.Brak),
                                    new GrafikaLiczba(czasTxt, "", "CZAS", GrafikaFlaga.Brak),
                                    new GrafikaLiczba(strataTxt, "", "STRATA", GrafikaFlaga.Brak));
                    // Race cards are the route segments only, without a whole-route card.
                    KartyOdcinkow(w, pr, d, false);
                    d.glowny = GrafikaWykresTyp.Przebieg;
                    d.glownyT = "MOC W WYŚCIGU";
                    // The position chart needs at least two position points; otherwise the
                    // per-kilometre chart is used.
                    d.drugi = w.pozycjaKm.Length > 1 ? GrafikaWykresTyp.Pozycja : GrafikaWykresTyp.Kilometry;
                    d.drugiT = w.pozycjaKm.Length > 1 ? "POZYCJA W FALI" : "KILOMETR PO KILOMETRZE";
                    d.kartyT = "ODCINKI · TWOJE MIEJSCA";
                    d.slady = new List<GrafikaSlad> { GrafikaSlad.Moc, GrafikaSlad.Tetno, GrafikaSlad.Predkosc };
                    // Traces are added in priority order. Cadence is added only if fewer than five
                    // traces were chosen.
                    if (w.pozycjaKm.Length > 1) d.slady.Add(GrafikaSlad.Pozycja);
                    if (w.strataKm.Length > 1) d.slady.Add(GrafikaSlad.Strata);
                    if (d.slady.Count < 5) d.slady.Add(GrafikaSlad.Kadencja);
                    break;
                }
                default:
                {
                    // Default branch: free ride, using the text after the separator as the
                    // subtitle.
                    d.tryb = "WOLNA JAZDA";
                    d.trasa = X1;
                    d.pod = (X2.Length > 0 ? X2 + " · " : "") + d.kmTxt + " KM";
                    // The chip depends only on the caller's completion flag.
                    d.chip = w.ukonczona ? "META" : "PRZERWANA";
                    d.glowne = Lista(new GrafikaLiczba(d.kmTxt, "km", "DYSTANS", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(czasTxt, "", "CZAS JAZDY", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(GrafikaLiczenie.Pl((dist / Mathf.Max(1f, czas)) * 3.6f, 1), "km/h", "ŚR. PRĘDKOŚĆ", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(avgW.ToString(), "W", "ŚR. MOC", GrafikaFlaga.Brak));
                    d.pasek = Lista(new GrafikaLiczba(maxW.ToString(), "W", "MAKS. MOC", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(wkg, "W/kg", "MOC / KG", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(d.srHr.ToString(), "bpm", "ŚR. TĘTNO", F2),
                                     new GrafikaLiczba(w.avgCad.ToString(), "rpm", "KADENCJA", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(kcal.ToString(), "kcal", "ENERGIA", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(Mathf.RoundToInt(w.przewyzszenieM).ToString(), "m", "PRZEWYŻSZENIE", GrafikaFlaga.Brak));
                    // Height and steepest grade become null when missing, so Lista removes their
                    // cells instead of showing 0.
                    d.wiecej = Lista(Ft, CDA,
                                     new GrafikaLiczba(GrafikaLiczenie.Pl(vMax * 3.6f, 1), "km/h", "MAKS. PRĘDKOŚĆ", GrafikaFlaga.Brak),
                                     d.najwyzej > 0 ? new GrafikaLiczba(d.najwyzej.ToString(), "m", "NAJWYŻEJ", GrafikaFlaga.Brak) : null,
                                     d.maxG.Length > 0 ? new GrafikaLiczba(d.maxG, "%", "MAKS. NACHYLENIE", GrafikaFlaga.Brak) : null,
                                     new GrafikaLiczba(Mathf.RoundToInt(wazona).ToString(), "W", "MOC WAŻONA", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(Mathf.RoundToInt(itens * 100f).ToString(), "%", "INTENSYWNOŚĆ", F1),
                                     new GrafikaLiczba(tss.ToString(), "", "OBCIĄŻENIE", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(d.maxHr.ToString(), "bpm", "MAKS. TĘTNO", F2),
                                     new GrafikaLiczba(B(60).ToString(), "W", "NAJLEPSZA 1 MIN", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(B(1200).ToString(), "W", "NAJLEPSZE 20 MIN", GrafikaFlaga.Brak));
                    d.zapas = Lista(new GrafikaLiczba(B(5).ToString(), "W", "NAJLEPSZE 5 S", GrafikaFlaga.Brak),
                                     new GrafikaLiczba(B(300).ToString(), "W", "NAJLEPSZE 5 MIN", GrafikaFlaga.Brak));
                    d.trzy = Lista(new GrafikaLiczba(d.kmTxt, "km", "DYSTANS", GrafikaFlaga.Brak),
                                    new GrafikaLiczba(czasTxt, "", "CZAS", GrafikaFlaga.Brak),
                                    new GrafikaLiczba(Mathf.RoundToInt(w.przewyzszenieM).ToString(), "m", "W GÓRĘ", GrafikaFlaga.Brak));
                    // Free rides start the cards with the whole-route card.
                    KartyOdcinkow(w, pr, d, true);
                    d.glowny = GrafikaWykresTyp.Przebieg;
                    d.glownyT = "PRZEBIEG JAZDY";
                    // The profile chart needs at least two profile points; otherwise the
                    // per-kilometre chart is used.
                    d.drugi = d.profilH.Length > 1 ? GrafikaWykresTyp.Profil : GrafikaWykresTyp.Kilometry;
                    d.drugiT = d.profilH.Length > 1 ? "PROFIL TRASY" : "KILOMETR PO KILOMETRZE";
                    d.kartyT = "ODCINKI TRASY · REKORDY";
                    d.slady = new List<GrafikaSlad> { GrafikaSlad.Moc, GrafikaSlad.Tetno, GrafikaSlad.Kadencja, GrafikaSlad.Predkosc, GrafikaSlad.Wysokosc };
                    break;
                }
            }
            return d;
        }

        /// <summary>
        /// Starting at 0 means the result is never negative, and an empty array gives 0.
        /// </summary>
        static float Max(float[] a) { float m = 0f; foreach (var v in a) if (v > m) m = v; return m; }
        /// <summary>Puste lub nieznane wartości nie tworzą pozycji — żadnej „—” w kratce.</summary>
        static List<GrafikaLiczba> Lista(params GrafikaLiczba[] l)
        {
            // Keeps the original order and removes null entries and entries with empty text.
            var r = new List<GrafikaLiczba>();
            foreach (var v in l)
                if (v != null && !string.IsNullOrEmpty(v.v)) r.Add(v);
            return r;
        }

        /// <summary>Interwały to stałe kroki planu od 85 % FTP; każdy dostaje
        /// własną kartę. Zwraca procent celu i numer każdego interwału.</summary>
        static List<KeyValuePair<int, int>> Interwaly(GrafikaWejscie w, List<GrafikaProbka> pr, GrafikaDane d)
        {
            // Each entry pairs a percentage of target (Key) with the interval's 1-based number
            // (Value).
            var lista = new List<KeyValuePair<int, int>>();
            var plan = w.plan ?? new List<GrafikaKrok>();
            // Target threshold for a counted interval. For example, FTP 200 gives 170 W.
            int prog = Mathf.RoundToInt(d.ftp * 0.85f);
            int n = 0;
            float roboczej = 0f, przerwaS = 0f;
            int przerw = 0, cel = 0;
            int poprzedni = -1;
            for (int i = 0; i < plan.Count; i++)
            {
                var k = plan[i];
                // Skips free steps, ramps whose start and end targets differ, and steps below the
                // threshold.
                if (k.wolny || k.wA != k.wB || k.wA < prog) continue;
                n++;
                GrafikaLiczenie.SredniaOkna(pr, k.t0, k.t1, out float mS, out float hrS, out _, out float cadS);
                // Average power as a percentage of target, with the divisor kept at least 1. For
                // example, 255 W against 250 W gives 102.
                int bilans = Mathf.RoundToInt(mS / Mathf.Max(1, k.wA) * 100f);
                lista.Add(new KeyValuePair<int, int>(bilans, n));
                roboczej += k.t1 - k.t0;
                // cel ends up as the target of the last counted interval, and that value is the
                // one shown in the plan description.
                cel = k.wA;
                // The rest is measured from the end of the previous counted step to the start of
                // this one, so any skipped steps in between count as rest.
                if (poprzedni >= 0) { przerwaS += k.t0 - plan[poprzedni].t1; przerw++; }
                poprzedni = i;
                // Each counted interval adds one card. sBez is the variant text without heart
                // rate, and the card is marked as a record at 99 % or more.
                d.karty.Add(new GrafikaKarta
                {
                    n = $"INTERWAŁ {n} · {GrafikaLiczenie.Czas(k.t1 - k.t0)}",
                    c = Mathf.RoundToInt(mS) + " W",
                    s = $"cel {k.wA} W" + (hrS > 0 ? $" · tętno {Mathf.RoundToInt(hrS)}" : ""),
                    sBez = $"cel {k.wA} W · kadencja {Mathf.RoundToInt(cadS)}",
                    o = bilans + " % CELU",
                    rek = bilans >= 99,
                });
            }
            if (n > 0)
            {
                // Average work length, rounded to whole minutes. For example, four intervals
                // totalling 1200 s give "4 × 5 MIN · 250 W", plus the average rest when there are
                // at least two intervals.
                int m = Mathf.RoundToInt(roboczej / n / 60f);
                d.planOpis = $"{n} × {m} MIN · {cel} W"
                           + (przerw > 0 ? $" · PRZERWY {Mathf.RoundToInt(przerwaS / przerw / 60f)} MIN" : "");
            }
            return lista;
        }
        static string KrotkiOpis(int n, GrafikaDane d)
        {
            // Assumes d.planOpis is not null; it keeps its initial value when no interval was
            // counted.
            string p = d.planOpis;
            int i = p.IndexOf(" × ", StringComparison.Ordinal), j = p.IndexOf(" MIN", StringComparison.Ordinal);
            // Shortens "4 × 5 MIN · …" to "4×5". If the pattern is not found, it returns the
            // interval count.
            return i > 0 && j > i ? p.Substring(0, i) + "×" + p.Substring(i + 3, j - i - 3) : n.ToString();
        }

        /// <summary>Niższa ranga = ważniejsza: REKORD (0), potem numerowane miejsca
        /// (1., 2.…), a bez odznaki na końcu.</summary>
        static int Ranga(string odz)
        {
            // An empty or missing badge sorts last.
            if (string.IsNullOrEmpty(odz)) return 9999;
            if (odz.StartsWith("REKORD", StringComparison.Ordinal)) return 0;
            int i = odz.IndexOf('.');
            // Reads the number before the first dot. For example, "3. MIEJSCE" gives 3; anything
            // that does not parse sorts last.
            return i > 0 && int.TryParse(odz.Substring(0, i), out int m) ? m : 9999;
        }

        /// <summary>
        /// Appends one card per route segment, plus an optional whole-route card at the front, then
        /// chooses up to three poster cards by badge rank.
        /// </summary>
        static void KartyOdcinkow(GrafikaWejscie w, List<GrafikaProbka> pr, GrafikaDane d, bool calaTrasa)
        {
            // Cała trasa pierwsza i zawsze na plakacie.
            string rang = "";
            // A segment counts as the whole route when it covers at least 95 % of the route
            // length. With no route length, the 1e9 m threshold means none qualifies. If several
            // match, the last one's badge is kept.
            foreach (var o in w.odcinki)   // odznaka odcinka, który obejmuje całą trasę
                if (o.endM - o.startM >= (w.trasaM > 0f ? w.trasaM * 0.95f : 1e9f)) rang = o.odznaka ?? "";
            // The whole-route card is added first, and the poster step below relies on it being
            // index 0.
            if (calaTrasa)
                d.karty.Add(new GrafikaKarta
                {
                    n = "Cała trasa",
                    c = GrafikaLiczenie.Czas(w.czasS > 0f ? w.czasS : pr.Count),
                    s = $"{d.kmTxt} km · +{Mathf.RoundToInt(w.przewyzszenieM)} m · {w.avgW} W",
                    o = rang, rek = rang.StartsWith("REKORD", StringComparison.Ordinal),
                });
            foreach (var o in w.odcinki)
            {
                // odcinek obejmujący całą trasę nie dostaje osobnej karty
                if (w.trasaM > 0f && o.endM - o.startM >= w.trasaM * 0.95f) continue;
                // Segment power is averaged only when both ends map to sample times and the end is
                // after the start.
                float t0 = GrafikaLiczenie.CzasNa(pr, o.startM), t1 = GrafikaLiczenie.CzasNa(pr, o.endM);
                float mS = 0f;
                if (t0 >= 0f && t1 > t0)
                    GrafikaLiczenie.SredniaOkna(pr, t0, t1, out mS, out _, out _, out _);
                float km = (o.endM - o.startM) / 1000f;
                int rg = Ranga(o.odznaka);
                d.karty.Add(new GrafikaKarta
                {
                    n = o.nazwa,
                    c = o.czasMs > 0 ? GrafikaLiczenie.Czas(o.czasMs / 1000f) : "-",
                    s = GrafikaLiczenie.Pl(km, km < 1f ? 2 : 1) + " km" + (o.gainM > 1f ? $" · +{Mathf.RoundToInt(o.gainM)} m" : "")
                        + (mS > 0 ? $" · {Mathf.RoundToInt(mS)} W" : ""),
                    o = o.odznaka ?? "", rek = rg == 0 || (w.rodzaj == GrafikaRodzaj.Wyscig && rg <= 3),
                });
            }
            // Collects the indices of candidate cards, leaving out the whole-route card when one
            // was added.
            var kol = new List<int>();
            for (int i = calaTrasa ? 1 : 0; i < d.karty.Count; i++) kol.Add(i);
            // Sorts by rank. List.Sort is not stable, so cards with equal rank may change their
            // relative order.
            kol.Sort((a, b) => Ranga(d.karty[a].o).CompareTo(Ranga(d.karty[b].o)));
            var top = new List<int>();
            // The whole-route card comes first on the poster, then the best-ranked cards until
            // there are three.
            if (calaTrasa && d.karty.Count > 0) top.Add(0);
            foreach (int t in kol) { if (top.Count >= 3) break; top.Add(t); }
            d.plakat = top.ToArray();
        }

        /// <summary>Liczby do pokazania według opcji. Pozycja tętna, która odpada,
        /// ustępuje miejsca kolejnej wartości z zapasu.</summary>
        public static List<GrafikaLiczba> Liczby(IEnumerable<GrafikaLiczba> lista, GrafikaDane d, GrafikaOpcje o)
        {
            // Each call starts from the full reserve list and takes from it in order.
            var zapas = new Queue<GrafikaLiczba>(d.zapas);
            var r = new List<GrafikaLiczba>();
            foreach (var l in lista)
            {
                // Null entries are skipped, so unfiltered lists can be passed in as well.
                if (l == null) continue;
                // Heart rate is hidden when the option is off or the ride has no heart-rate data.
                // FTP is hidden when its option is off, except on a test, where d.JestTest holds.
                // CdA is hidden when its option is off.
                bool pomin = (l.f == GrafikaFlaga.Tetno && (!o.tetno || !d.maTetno))
                          || (l.f == GrafikaFlaga.Ftp && !o.ftp && !d.JestTest)   // test pokazuje swój wynik
                          || (l.f == GrafikaFlaga.Cda && !o.cda);
                // Only a hidden heart-rate number is replaced by the next reserve; hidden FTP and
                // CdA cells simply disappear.
                if (pomin) { if (l.f == GrafikaFlaga.Tetno && zapas.Count > 0) r.Add(zapas.Dequeue()); continue; }
                r.Add(l);
            }
            return r;
        }
        /// <summary>
        /// On a test, FTP is shown whatever the option says.
        /// </summary>
        public static bool FtpWidoczne(GrafikaDane d, GrafikaOpcje o) { return d.JestTest || o.ftp; }
        /// <summary>
        /// Heart rate needs both the option and at least one positive sample.
        /// </summary>
        public static bool TetnoWidoczne(GrafikaDane d, GrafikaOpcje o) { return o.tetno && d.maTetno; }
        public static string MetaPod(GrafikaDane d, GrafikaOpcje o)
        {
            // Appends FTP when it is enabled and this is not a test, and CdA when it is enabled
            // and known.
            return d.pod + (!d.JestTest && o.ftp ? $" · FTP {Mathf.RoundToInt(d.ftp)} W" : "") + (o.cda && d.cda.Length > 0 ? " · CdA " + d.cda : "");
        }
        public static string MetaXp(GrafikaDane d, GrafikaOpcje o)
        {
            // Builds the same suffix as MetaPod, attached to the XP line instead of the subtitle.
            return d.xp + (!d.JestTest && o.ftp ? $" · FTP {Mathf.RoundToInt(d.ftp)} W" : "") + (o.cda && d.cda.Length > 0 ? " · CdA " + d.cda : "");
        }
    }
}
