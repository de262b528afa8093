/*
 * Unit tests for the core riding rules, each building its object directly and driving it with
 * fixed inputs, so no test depends on another. The frame-rate monitors are fed thousands of equal
 * frame times, and the test counts the events or notices they emit. Loops, ghost tracks and group
 * rides are checked on small synthetic data. Calibration, version stamps, route plans and the
 * route-menu logic are pure functions checked case by case, and the pilot link is fed a sequence
 * of raw frames. Expected values are exact, so a change to any threshold or rounding rule makes a
 * test fail.
 */
using System.Collections.Generic;
using GarvoRia.Core;
using Xunit;

namespace GarvoRia.Tests
{
    public class LimitKlatekTests
    {
        /// <summary>
        /// The 0.3 s case gives no event while 0.05 s gives four, so the expected output does not
        /// simply grow as frames get slower.
        /// </summary>
        [Theory]
        [InlineData(0.05f, "SlabeOkno,Limit,BardzoSlabeOkno,Oszczedny")]
        [InlineData(0.03f, "SlabeOkno,Limit")]
        [InlineData(1f / 60f, "")]
        [InlineData(0.3f, "")]
        public void Klatka_TwoSlowWindowsCapThenTwoVerySlowSave(float dt, string events)
        {
            var l = new LimitKlatek();
            var seen = new List<string>();
            // t accumulates in float, so the frame count is about 200/dt: 4000 at 0.05 s, about
            // 6667 at 0.03 s, 12000 at 1/60 s and about 667 at 0.3 s; only events other than Brak
            // are kept, joined in arrival order.
            for (float t = 0; t < 200f; t += dt)
            {
                var z = l.Klatka(dt);
                if (z != LimitKlatek.Zdarzenie.Brak) seen.Add(z.ToString());
            }
            Assert.Equal(events, string.Join(",", seen));
        }
    }

    public class MaloKlatekTests
    {
        [Theory]
        [InlineData(0.1f, false, 1)]
        [InlineData(0.1f, true, 0)]
        [InlineData(1f / 30f, false, 0)]
        public void Klatka_NoticeOnceAfterTwoSlowWindows(float dt, bool niska, int notices)
        {
            var m = new MaloKlatek();
            int n = 0;
            // 3000 frames make 300 s at 0.1 s and 100 s at 1/30 s; the notice is expected exactly
            // once at 0.1 s, never when niska is true, and never at 1/30 s.
            for (int i = 0; i < 3000; i++) if (m.Klatka(dt, niska)) n++;
            Assert.Equal(notices, n);
        }
    }

    public class GeoLoopTests
    {
        /// <summary>
        /// A comment line and five points, the last repeating the first; Parse is expected to skip
        /// the comment and drop the repeat, leaving four points.
        /// </summary>
        const string Kwadrat = "# pętla\n52.0,19.0\n52.0,19.01\n52.01,19.01\n52.01,19.0\n52.0,19.0\n";

        [Fact]
        public void Parse_DropsClosingDuplicateAndRejectsTooFew()
        {
            Assert.Equal(4, GeoLoop.Parse(Kwadrat).Count);
            // Two points and an empty text both give null, so too few points yield no loop at all
            // rather than an empty one.
            Assert.Null(GeoLoop.Parse("52,19\n52.1,19\n"));
            Assert.Null(GeoLoop.Parse(""));
        }

        [Fact]
        public void Sample_WrapsFraction()
        {
            var g = GeoLoop.Parse(Kwadrat);
            // -0.25 and 0.75 differ by exactly one lap, so results equal to nine decimals show the
            // fraction wraps modulo 1 instead of being clamped.
            g.Sample(-0.25, out double la1, out double lo1);
            g.Sample(0.75, out double la2, out double lo2);
            Assert.Equal(la2, la1, 9);
            Assert.Equal(lo2, lo1, 9);
            // Failure comes back through the return value: a NaN first argument fails, as does the
            // pair 10 and 1.
            Assert.False(g.SampleByDistance(double.NaN, g.Length, out _, out _));
            Assert.False(g.SampleByDistance(10, 1, out _, out _));
        }
    }

    public class GhostTrackTests
    {
        static float[] Seq(int n, float step) { var a = new float[n]; for (int i = 0; i < n; i++) a[i] = i * step; return a; }

        [Fact]
        public void From_RejectsShortAndCapsSpeed()
        {
            // A single sample is too short, and arrays of lengths 3 and 2 do not match; both give
            // null.
            Assert.Null(GhostTrack.From(new float[] { 0 }, new float[] { 0 }, null));
            Assert.Null(GhostTrack.From(Seq(3, 1), Seq(2, 1), null));
            // The second series jumps by 500 within one step of the first; D[1] of 40 shows the
            // jump is cut down to a cap, not kept.
            var g = GhostTrack.From(new float[] { 0, 1, 2 }, new float[] { 0, 500, 510 }, null);
            Assert.Equal(40, g.D[1], 6);
        }

        [Fact]
        public void Align_MovesRiderBehindStartByWholeLaps()
        {
            // Eleven samples stepping by 1 and by 10 give a series ending at 100; 30 is passed as
            // From's extra argument.
            var g = GhostTrack.From(Seq(11, 1), Seq(11, 10), null, 30);
            Assert.True(g.Align(0, 100, 0, out double t0));
            Assert.Equal(7, t0, 6);
            Assert.False(g.Align(0, 0, 0, out _));
            Assert.Equal(-1, g.TimeAt(80));
        }
    }

    public class GroupRideTests
    {
        [Fact]
        public void Pack_WaitsForPlayerThenRotates()
        {
            // Leader is 0 before any step; one Step with third argument 0 leaves the ride
            // unstarted, then 60 steps with the second argument rising by 5 and the third at 5
            // start it and give exactly two leader changes.
            var g = new GroupRide(2, 1);
            Assert.Equal(0, g.Leader());
            g.Step(1, 0, 0, 75, null);
            Assert.False(g.Started);
            for (int i = 0; i < 60; i++) g.Step(1, 5 * i, 5, 75, null);
            Assert.True(g.Started);
            Assert.Equal(2, g.Changes);
        }
    }

    public class KalibracjaBieguTests
    {
        [Fact]
        public void Wczytaj_SkipsNonsenseAndInterpolatesFlatAtEnds()
        {
            // Of four entries two survive: x is not a pair, and the coefficients below match the
            // ratios 2.1/2 = 1.05 and 3.3/3 = 1.1, so 1:5 (ratio 5) is the other entry dropped.
            var p = KalibracjaBiegu.Wczytaj("3:3.3;x;1:5;2:2.1");
            Assert.Equal(2, p.Count);
            // Outside the kept points the factor stays flat: 1 gives 1.05 and 9 gives 1.1, while
            // 2.5, halfway between 2 and 3, gives the linear midpoint 1.075.
            Assert.Equal(1.05, KalibracjaBiegu.Wspolczynnik(1, p), 6);
            Assert.Equal(1.075, KalibracjaBiegu.Wspolczynnik(2.5, p), 6);
            Assert.Equal(1.1, KalibracjaBiegu.Wspolczynnik(9, p), 6);
        }

        [Fact]
        public void WynikOdcinka_MedianOfEnoughSamples()
        {
            // Seven samples are too few and give null; eight sorted as 1,2,2,2,3,3,3,9 give the
            // mean of the middle pair, 2 and 3, so 2.5, unmoved by the outlier 9.
            Assert.Null(KalibracjaBiegu.WynikOdcinka(new double[] { 3, 3, 3, 3, 3, 3, 3 }));
            Assert.Equal(2.5, KalibracjaBiegu.WynikOdcinka(new double[] { 1, 2, 2, 2, 3, 3, 3, 9 }));
        }

        [Theory]
        [InlineData(new double[0], "brak pomiarów")]
        [InlineData(new[] { 2.0, 2.0, 1.9, 2.0 }, "czujnik nie przyspieszył razem z bieżnią")]
        [InlineData(new[] { 2.0, 2.1, 3.0, 3.0 }, "")]
        public void Sprawdz_RejectsMissingOrNotRisingSensor(double[] pary, string powod)
        {
            var l = new List<KalibracjaBiegu.Punkt>();
            // Values are read in pairs as points, so {2.0,2.0,1.9,2.0} becomes (2.0,2.0) and
            // (1.9,2.0); an empty reason string means the data is accepted.
            for (int i = 0; i + 1 < pary.Length; i += 2) l.Add(new KalibracjaBiegu.Punkt(pary[i], pary[i + 1]));
            Assert.Equal(powod, KalibracjaBiegu.Sprawdz(l));
        }
    }

    public class KartaWersjaTests
    {
        /// <summary>
        /// A later stamp counts as newer, an equal one does not, and an unparseable one never does.
        /// </summary>
        [Theory]
        [InlineData("25-03-02 00:00", "25-03-01 23:59", true)]
        [InlineData("25-03-01 23:59", "25-03-01 23:59", false)]
        [InlineData("zly", "25-03-01 23:59", false)]
        public void NowszaOdGry_OnlyWithBothStamps(string karta, string gra, bool nowsza)
            => Assert.Equal(nowsza, KartaWersja.NowszaOdGry(karta, gra));
    }

    public class KilkaTrasTests
    {
        [Fact]
        public void Plan_KeepsFirstUniqueAndNeedsTwo()
        {
            // B matches b regardless of case, and the result is the entries after it, wrapping
            // round, without b itself; a name not in the list gives null.
            Assert.Equal(new[] { "c", "a" }, KilkaTras.CalyCykl("B", new[] { "a", "b", "c" }));
            Assert.Null(KilkaTras.CalyCykl("x", new[] { "a", "b" }));
            // The first of each case-insensitive duplicate is kept; a toggle that would leave
            // fewer than two routes gives null, while adding a new one appends it.
            Assert.Equal(new[] { "a", "b" }, KilkaTras.Plan("a", new[] { "A", "b", "B" }));
            Assert.Null(KilkaTras.Toggle(new[] { "a", "b" }, "a", "b"));
            Assert.Equal(new[] { "a", "b", "c" }, KilkaTras.Toggle(new[] { "a", "b" }, "a", "c"));
        }

        /// <summary>
        /// 21.25 km prints as 21,3, so the midpoint rounds up rather than to even, with a comma as
        /// the decimal sign; 0.04 km is left out of the text.
        /// </summary>
        [Theory]
        [InlineData(1, 5.0, "JEDNA TRASA")]
        [InlineData(2, 21.25, "2 TRASY · 21,3 KM")]
        [InlineData(5, 0.04, "5 TRAS")]
        public void Wartosc_PluralAndRoundedKm(int n, double km, string tekst)
            => Assert.Equal(tekst, KilkaTras.Wartosc(n, km));

        [Fact]
        public void Suma_TimeWeightedSkippingMissing()
        {
            // Power is time-weighted: (100·200 + 300·100) / 400 = 125; the -1 heart rate is
            // skipped, leaving 150, and cadence missing from both gives -1.
            var s = KilkaTras.Suma(new[] {
                new KilkaTras.Podsumowanie { TimeSec = 100, AvgW = 200, AvgHr = -1 },
                new KilkaTras.Podsumowanie { TimeSec = 300, AvgW = 100, AvgHr = 150 } });
            Assert.Equal(125, s.AvgW);
            Assert.Equal(150, s.AvgHr);
            Assert.Equal(-1, s.AvgCad);
        }
    }

    public class TrasyMapaLogikaTests
    {
        /// <summary>
        /// The same 1600×900 screen gives Komputer without touch and TabletPoziom with it, while
        /// 1400×900 without touch is already TabletPoziom.
        /// </summary>
        [Theory]
        [InlineData(700f, 1000f, true, UkladMenuTras.TelefonPion)]
        [InlineData(800f, 1000f, false, UkladMenuTras.TabletPion)]
        [InlineData(1200f, 650f, false, UkladMenuTras.TelefonPoziom)]
        [InlineData(1600f, 900f, false, UkladMenuTras.Komputer)]
        [InlineData(1600f, 900f, true, UkladMenuTras.TabletPoziom)]
        [InlineData(1400f, 900f, false, UkladMenuTras.TabletPoziom)]
        public void Uklad_ByScreenAndTouch(float w, float h, bool dotyk, UkladMenuTras u)
            => Assert.Equal(u, TrasyMapaLogika.Uklad(w, h, dotyk));

        [Fact]
        public void Sort_OutOfRangeIsDefaultAndTiesFallThrough()
        {
            // Numbers outside either sort enum fall back to a fixed default instead of throwing.
            Assert.Equal(SortTras.Domyslnie, TrasyMapaLogika.SortZLiczby(7));
            Assert.Equal(SortWyboru.Najnowsze, TrasyMapaLogika.SortWyboruZLiczby(-1));
            var a = new TrasyMapaLogika.KluczSortu { km = 10.04f, kolejnosc = 2, tytul = "a" };
            var b = new TrasyMapaLogika.KluczSortu { km = 10.01f, kolejnosc = 1, tytul = "b" };
            // 10.04 and 10.01 km count as a tie, so the positive result comes from kolejnosc 2
            // against 1, even in the descending length order; once b is 12 km, length decides.
            Assert.True(TrasyMapaLogika.Porownaj(SortTras.DlugoscMalejaco, a, b) > 0);
            b.km = 12f;
            Assert.True(TrasyMapaLogika.Porownaj(SortTras.DlugoscRosnaco, a, b) < 0);
        }

        /// <summary>
        /// Bieg wins whenever the running flag is set; a 0,0 position gives Wirtualna, and with the
        /// same cycle the name alone separates Kolarska from Triathlon.
        /// </summary>
        [Theory]
        [InlineData("", "Trasa", true, 52f, 19f, RodzajTrasy.Bieg)]
        [InlineData("Polska", "Trasa", false, 0f, 0f, RodzajTrasy.Wirtualna)]
        [InlineData("Polska", "Trasa", false, 52f, 19f, RodzajTrasy.Kolarska)]
        [InlineData("Lato", "Gran Fondo Żnin", false, 52f, 19f, RodzajTrasy.Kolarska)]
        [InlineData("Lato", "Sprint", false, 52f, 19f, RodzajTrasy.Triathlon)]
        public void Rodzaj_FilterKind(string cykl, string nazwa, bool bieg, float lat, float lon, RodzajTrasy r)
            => Assert.Equal(r, TrasyMapaLogika.Rodzaj(cykl, nazwa, bieg, lat, lon));

        [Fact]
        public void KluczKolejnosci_RunningPutsRunFirstAndKeepsKindsApart()
        {
            var cyfry = new HashSet<int>();
            // The last digit of the key must differ for all four kinds, and running with -1 puts
            // Bieg at exactly 5000.
            foreach (RodzajTrasy r in new[] { RodzajTrasy.Wirtualna, RodzajTrasy.Kolarska, RodzajTrasy.Bieg, RodzajTrasy.Triathlon })
                cyfry.Add(TrasyMapaLogika.KluczKolejnosci(-1, r, true) % 10);
            Assert.Equal(4, cyfry.Count);
            Assert.Equal(5000, TrasyMapaLogika.KluczKolejnosci(-1, RodzajTrasy.Bieg, true));
        }

        /// <summary>
        /// Words match in any order and case, extra spaces are ignored, and an empty query matches
        /// everything.
        /// </summary>
        [Theory]
        [InlineData("tour de pologne", "Pologne  TOUR", true)]
        [InlineData("tour de pologne", "giro", false)]
        [InlineData("tour de pologne", "", true)]
        public void Pasuje_EveryQueryWord(string klucz, string q, bool ok)
            => Assert.Equal(ok, TrasyMapaLogika.Pasuje(klucz, q));

        /// <summary>
        /// With rows at 0 and 500 and 450 requested, the result is 0.
        /// </summary>
        [Fact]
        public void Przewin_NeverPastTheRow()
            => Assert.Equal(0f, TrasyMapaLogika.Przewin(450f, new[] { 0f, 500f }, 100f, 2000f));
    }

    public class PilotLinkTests
    {
        // Frames repeat while a button is held: one gear change per press; battery and unknown frames change no gear.
        [Fact]
        public void FeedAsync_OneShiftPerPress()
        {
            var p = new PilotLink(false, clickV2: true);
            byte[] gora = { 0x37, 0x08, 0x00, 0x10, 0x01 }, puszczone = { 0x37, 0x08, 0x01, 0x10, 0x01 }, dol = { 0x37, 0x08, 0x01, 0x10, 0x00 };
            // The first gora and the first dol each give one shift, in opposite directions; the
            // repeats, the puszczone frame and the last two frames give 0, so Shifts ends at 2.
            var zmiany = new[] { gora, gora, puszczone, dol, dol, new byte[] { 0x19, 0x08, 0x55 }, new byte[] { 0x42 } }.Select(f => p.FeedAsync(f).Shift);
            Assert.Equal(new[] { 1, 0, 0, -1, 0, 0, 0 }, zmiany);
            Assert.Equal(2, p.Shifts);
            Assert.Equal(85, p.Battery);
            Assert.Equal("Click v2", p.Model);
        }
    }
}
