using System;
using System.Collections.Generic;

namespace GarvoRia.Core
{
    /// <summary>Kilka tras w jednej jeździe: plan, etykiety i sumowanie wyników.
    /// Trasy podawane są przez id.</summary>
    public static class KilkaTras
    {
        public const int Max = 6;

        /// <summary>Trasy po pierwszej w cyklu (z zawinięciem), do pięciu;
        /// null gdy pierwszej w cyklu nie ma albo tras za mało.</summary>
        public static string[] CalyCykl(string first, IList<string> cykl)
        {
            first = Clean(first);
            if (first.Length == 0 || cykl == null) return null;
            var ids = new List<string>();
            foreach (string raw in cykl)
            {
                string id = Clean(raw);
                // Ids are compared after trimming and lower-casing, and only the first copy of
                // each is kept.
                if (id.Length > 0 && !ids.Contains(id)) ids.Add(id);
            }
            int at = ids.IndexOf(first);
            if (at < 0 || ids.Count < 2) return null;
            var plan = new List<string>();
            // Routes are taken in cycle order after the first one, wrapping round, so that with
            // the first one the plan has at most Max.
            for (int k = 1; k < ids.Count && plan.Count < Max - 1; k++)
                plan.Add(ids[(at + k) % ids.Count]);
            return plan.ToArray();
        }

        /// <summary>Pierwsza trasa i wybrane kolejne w kolejności wyboru; pomija trasy
        /// nieznane (isKnown). Za mało tras - null.</summary>
        public static string[] Plan(string first, IList<string> chosen, Func<string, bool> isKnown = null)
        {
            first = Clean(first);
            if (first.Length == 0) return null;
            var plan = new List<string> { first };
            if (chosen != null)
                foreach (string raw in chosen)
                {
                    if (plan.Count >= Max) break;
                    string id = Clean(raw);
                    if (id.Length == 0 || plan.Contains(id)) continue;
                    if (isKnown != null && !isKnown(id)) continue;
                    plan.Add(id);
                }
            // A plan holding only the first route is not a multi-route ride.
            return plan.Count >= 2 ? plan.ToArray() : null;
        }

        /// <summary>Dodaje albo usuwa trasę z planu (pierwszej nie rusza); wynik jak z Plan.</summary>
        public static string[] Toggle(IList<string> plan, string first, string id)
        {
            first = Clean(first);
            id = Clean(id);
            var rest = new List<string>();
            if (plan != null)
                foreach (string raw in plan)
                {
                    string c = Clean(raw);
                    // The first route and duplicates are taken out, so an id can be toggled no
                    // matter where it stood.
                    if (c.Length > 0 && c != first && !rest.Contains(c)) rest.Add(c);
                }
            if (id.Length > 0 && id != first)
            {
                if (rest.Contains(id)) rest.Remove(id);
                else if (rest.Count + 1 < Max) rest.Add(id);
            }
            return Plan(first, rest);
        }

        /// <summary>Numer trasy w planie liczony od 1; 0 gdy jej nie ma.</summary>
        public static int Numer(IList<string> plan, string id)
        {
            if (plan == null) return 0;
            id = Clean(id);
            for (int i = 0; i < plan.Count; i++)
                if (Clean(plan[i]) == id) return i + 1;
            return 0;
        }

        /// <summary>Jak na ekranie: „TRASA 2/3 · NAZWA”.</summary>
        public static string Etykieta(int idx, int n, string name)
        {
            string nazwa = (name ?? "").Trim().ToUpperInvariant();
            // The total shown is never below the current number, so a wrong n never shows „3/2”.
            return "TRASA " + (idx + 1) + "/" + Math.Max(idx + 1, n) + (nazwa.Length > 0 ? " · " + nazwa : "");
        }

        /// <summary>Wartość na ekranie: „JEDNA TRASA” albo „N TRAS · 21,3 KM” (dystans łączny,
        /// gdy jest znany).</summary>
        public static string Wartosc(int n, double km)
        {
            if (n < 2) return "JEDNA TRASA";
            string liczba = n + " " + TrasySlowo(n);
            // Distances under 0.05 km, and NaN, are left off because they would round to 0,0.
            if (!(km >= 0.05)) return liczba;
            return liczba + " · " + (Gears.JsRound(km * 10) / 10).ToString("0.0",
                System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',') + " KM";
        }

        /// <summary>Odmiana: 1 „TRASA”, 2-4 (bez 12-14) „TRASY”, reszta „TRAS”.</summary>
        public static string TrasySlowo(int n)
        {
            int mod10 = n % 10, mod100 = n % 100;
            if (n == 1) return "TRASA";
            // The same Polish plural rule as for numbers: 22 gives „TRASY”, 12 and 25 give „TRAS”.
            if (mod10 >= 2 && mod10 <= 4 && (mod100 < 12 || mod100 > 14)) return "TRASY";
            return "TRAS";
        }

        /// <summary>Sumy z pól każdej trasy; średnie ważone czasem, z pominięciem tras
        /// bez danej.</summary>
        public static Podsumowanie Suma(IList<Podsumowanie> czesci)
        {
            // Starts at -1 so that a result with no routes, or none that reported the value, marks
            // heart rate and cadence as missing.
            var s = new Podsumowanie { AvgHr = -1, MaxHr = -1, AvgCad = -1 };
            if (czesci == null || czesci.Count == 0) return s;
            double wt = 0, wW = 0, wHr = 0, wHc = 0, wCa = 0, wCc = 0, wWk = 0, wWc = 0;
            foreach (Podsumowanie c in czesci)
            {
                // Negative times count as zero, so they add no weight to the averages.
                double t = Math.Max(0, c.TimeSec);
                s.TimeSec += (float)t;
                s.DistanceM += Math.Max(0, c.DistanceM);
                s.AscentM += Math.Max(0, c.AscentM);
                if (c.MaxW > s.MaxW) s.MaxW = c.MaxW;
                if (c.MaxHr > s.MaxHr) s.MaxHr = c.MaxHr;
                wt += t;
                wW += t * Math.Max(0, c.AvgW);
                // Heart rate, cadence and W/kg are averaged only over routes that reported them; a
                // route with no heart rate does not pull the average down.
                if (c.AvgHr > 0) { wHr += t; wHc += t * c.AvgHr; }
                if (c.AvgCad > 0) { wCa += t; wCc += t * c.AvgCad; }
                if (c.Wkg > 0) { wWk += t; wWc += t * c.Wkg; }
                if (c.Completed) s.Completed = true;
            }
            s.AvgW = wt > 0 ? (int)Gears.JsRound(wW / wt) : 0;
            s.AvgHr = wHr > 0 ? (int)Gears.JsRound(wHc / wHr) : -1;
            s.AvgCad = wCa > 0 ? (int)Gears.JsRound(wCc / wCa) : -1;
            // W/kg is rounded to two decimal places.
            s.Wkg = wWk > 0 ? (float)(Gears.JsRound(wWc / wWk * 100) / 100.0) : 0f;
            return s;
        }

        /// <summary>
        /// Ids longer than 40 characters become empty, so every caller drops them like a blank id.
        /// </summary>
        static string Clean(string id) { id = (id ?? "").Trim().ToLowerInvariant(); return id.Length > 40 ? "" : id; }

        /// <summary>Pola wyniku z jednej trasy, które sumuje się na końcu; AvgHr, MaxHr i
        /// AvgCad -1 gdy żadna trasa nie podała danej (ta sama konwencja co w całym wyniku).</summary>
        public struct Podsumowanie
        {
            public float TimeSec, DistanceM, AscentM, Wkg;
            public int AvgW, MaxW, AvgHr, MaxHr, AvgCad;
            public bool Completed;
        }
    }
}
