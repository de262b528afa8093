using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace GarvoRia {
public class RouteCatalog : MonoBehaviour
{
        [Tooltip("Wszystkie trasy. Grupowane po polu cycle.")]
        public RouteEntry[] entries = new RouteEntry[0];

        [Tooltip("Kolejnosc cykli na ekranie. Cykle spoza listy trafiaja na koniec.")]
        public string[] cycleOrder = new string[0];

        /// <summary>Cykle w kolejnosci ekranu: najpierw cycleOrder, potem te z tabeli.</summary>
        public List<string> Cycles()
        {
            // A name in cycleOrder shows only if an entry has it, so stale order entries produce
            // no empty tile.
            var outp = new List<string>();
            if (cycleOrder != null)
                foreach (var c in cycleOrder)
                    if (!string.IsNullOrEmpty(c) && HasCycle(c) && !outp.Contains(c)) outp.Add(c);
            if (entries != null)
                foreach (var e in entries)
                    if (e != null && !string.IsNullOrEmpty(e.cycle) && !outp.Contains(e.cycle)) outp.Add(e.cycle);
            return outp;
        }

        private bool HasCycle(string c)
        {
            if (entries == null) return false;
            foreach (var e in entries) if (e != null && e.cycle == c) return true;
            return false;
        }

        public List<RouteEntry> InCycle(string cycle)
        {
            var l = new List<RouteEntry>();
            if (entries == null) return l;
            // Matching is exact and case-sensitive; a typo in cycle puts the entry into its own
            // separate cycle.
            foreach (var e in entries) if (e != null && e.cycle == cycle) l.Add(e);
            return l;
        }

        /// <summary>Ile tras da sie uruchomic (routeIndex &gt;= 0); reszta "WKROTCE".</summary>
        public int PlayableCount(string cycle)
        {
            int n = 0;
            foreach (var e in InCycle(cycle)) if (e.routeIndex >= 0) n++;
            return n;
        }

        /// <summary>Indeks wpisu w <see cref="entries"/>; -1 gdy go nie ma.</summary>
        public int IndexOf(RouteEntry e)
        {
            if (entries == null || e == null) return -1;
            // Comparison is by reference, so an equal copy (e.g. from Kopia) gives -1.
            for (int i = 0; i < entries.Length; i++) if (entries[i] == e) return i;
            return -1;
        }

        /// <summary>Suma km tras uruchamialnych w cyklu (do pokazania przy tytule kafla).</summary>
        public float TotalKm(string cycle)
        {
            float s = 0f;
            foreach (var e in InCycle(cycle)) if (e.routeIndex >= 0) s += e.km;
            return s;
        }

        /// <summary>Miasta (bez powtórek) wszystkich zawodów cyklu.</summary>
        public List<string> CitiesOf(string cycle)
        {
            var l = new List<string>();
            foreach (var e in InCycle(cycle))
                if (e != null && !string.IsNullOrEmpty(e.city) && !l.Contains(e.city)) l.Add(e.city);
            return l;
        }

        /// <summary>
        /// Ciąg do wyszukiwania: nazwa cyklu + dla każdej trasy nazwa, miasto i region, znormalizowane <see cref="Norm"/>.
        /// </summary>
        public string SearchKey(string cycle)
        {
            var sb = new StringBuilder();
            // Fields are joined with spaces, but a query word can still match across the boundary
            // of two fields.
            sb.Append(Norm(cycle)).Append(' ');
            foreach (var e in InCycle(cycle))
                if (e != null) sb.Append(Norm(e.name)).Append(' ').Append(Norm(e.city)).Append(' ').Append(Norm(e.region)).Append(' ');
            return sb.ToString();
        }

        /// <summary>
        /// Dopasowanie wielosłowne: każde wyszukiwane słowo musi wystąpić (jako podciąg) w kluczu cyklu. Bez fuzzy.
        /// </summary>
        public bool Matches(string cycle, string query)
        {
            string q = Norm(query);
            // An empty query, or one with only punctuation, matches every cycle.
            if (q.Length == 0) return true;
            string key = SearchKey(cycle);
            foreach (var w in q.Split(' '))
                if (w.Length > 0 && key.IndexOf(w, System.StringComparison.Ordinal) < 0) return false;
            return true;
        }

        /// <summary>Małe litery, polskie znaki → ASCII, inny znak → odstęp; trim (odstępy ujednolicone).</summary>
        public static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            // Starting as if after a space drops leading separators; runs of non-letters collapse
            // into one space.
            bool prevSpace = true;
            // Lowering first means the accent switch only needs lowercase forms.
            var low = s.ToLowerInvariant();
            for (int i = 0; i < low.Length; i++)
            {
                char c = low[i];
                switch (c)
                {
                    case 'ą': c = 'a'; break;
                    case 'ć': c = 'c'; break;
                    case 'ę': c = 'e'; break;
                    case 'ł': c = 'l'; break;
                    case 'ń': c = 'n'; break;
                    case 'ó': c = 'o'; break;
                    case 'ś': c = 's'; break;
                    case 'ź': case 'ż': c = 'z'; break;
                }
                // Digits are kept, so race numbers and years can be searched.
                if (char.IsLetterOrDigit(c)) { sb.Append(c); prevSpace = false; }
                else if (!prevSpace) { sb.Append(' '); prevSpace = true; }
            }
            return sb.ToString().Trim();
        }
}
}
