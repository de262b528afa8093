/*
 * Translates the game's Polish interface text into English when English is chosen, and saves the
 * choice in player preferences. Jezyk holds the choice and two translation sets, one for menus and
 * one for ride screens, both built lazily from a flat list of pairs. Each text is looked up in a
 * cache, then matched as a whole text, then has its phrases replaced longest first, and finally
 * has prepositions before numbers and decimal commas fixed. JezykNapisy is a persistent object
 * created after the first scene loads; it gives every TextMeshPro text a JezykPreprocessor, so
 * translation runs whenever a mesh is built. Names registered through Chron are left untranslated,
 * and each new name forces the dictionaries to be rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GarvoRia
{
    public static class Jezyk
    {
        /// <summary>
        /// Player-preferences key holding "pl" or "en"; any other saved value reads as Polish.
        /// </summary>
        public const string Klucz = "bramevel.lang";
        /// <summary>
        /// Pair-list prefix for an entry used only on ride screens, where it overrides a plain
        /// entry with the same Polish text.
        /// </summary>
        const string PrefiksJazdy = "jazda|";
        /// <summary>
        /// Pair-list prefix for an entry that replaces a complete text only, never a phrase inside
        /// a longer text.
        /// </summary>
        const string PrefiksCalych = "cale|";
        /// <summary>
        /// When a set's cache reaches this size, it is emptied completely before the next result is
        /// stored.
        /// </summary>
        const int PamiecMaks = 6000;
        /// <summary>
        /// A matched phrase becomes three characters: this opener, a private-use character
        /// numbering the patch from LatkaBaza, and Znak as closer. None of them is a letter or
        /// digit, so later phrases can't match inside translated text, and word-edge checks still
        /// pass beside a patch.
        /// </summary>
        const char Zakladka = '\u0001';
        const char Znak = '\u0002';
        const int LatkaBaza = 0xE000;

        /// <summary>
        /// True while English is shown; only Wczytaj and Ustaw change it.
        /// </summary>
        public static bool En { get; private set; }
        /// <summary>
        /// Raised after a language change, once all texts have been re-meshed; a handler that
        /// throws is logged and doesn't undo the change.
        /// </summary>
        public static event Action Zmieniono;
        static bool wczytany;

        /// <summary>
        /// Marks a name to stay as written. Both the name and its upper-case form map to
        /// themselves, and as phrases they are matched before any shorter dictionary words inside
        /// them. Names shorter than three characters after trimming are ignored.
        /// </summary>
        public static void Chron(string nazwa)
        {
            if (string.IsNullOrWhiteSpace(nazwa)) return;
            nazwa = nazwa.Trim();
            if (nazwa.Length < 3) return;
            // The bitwise | makes both adds run. The dictionaries are dropped only if one of the
            // two forms is new, so repeating a known name costs no rebuild.
            if (chronione.Add(nazwa) | chronione.Add(nazwa.ToUpperInvariant()))
            { jazda = null; menu = null; }
        }
        /// <summary>
        /// Reads the language once per run; later calls return at once.
        /// </summary>
        public static void Wczytaj()
        {
            if (wczytany) return; wczytany = true;
            string kod = PlayerPrefs.GetString(Klucz, "pl");
            var arg = Environment.GetCommandLineArgs();
            // The last "-garvoria-lang" wins over the saved choice. A flag given as the final
            // argument, with no value after it, is ignored.
            for (int i = 0; i < arg.Length - 1; i++)
                if (arg[i] == "-garvoria-lang") kod = arg[i + 1];
            // Any code other than "en" means Polish.
            En = kod == "en";
            Debug.Log("[jezyk] " + (En ? "angielski" : "polski"));
        }
        public static void Ustaw(bool en)
        {
            // Loading first means a later Wczytaj returns early and can't replace this choice with
            // the saved or command-line value.
            Wczytaj();
            if (En == en) return;
            En = en;
            PlayerPrefs.SetString(Klucz, en ? "en" : "pl"); PlayerPrefs.Save();
            // Slownik publishes jazda before menu, and Chron clears both, so a non-null menu means
            // jazda exists too. Only the cached results depend on the language, so only those are
            // dropped.
            if (menu != null) { menu.pamiec.Clear(); jazda.pamiec.Clear(); }
            Debug.Log("[jezyk] zmiana na " + (en ? "angielski" : "polski"));
            // Re-meshing every text makes each preprocessor run again in the new language.
            JezykNapisy.OdswiezWszystkie();
            try { Zmieniono?.Invoke(); }
            catch (Exception e) { Debug.LogWarning("[jezyk] " + e); }
        }

        /// <summary>
        /// Uses the menu set; in Polish the text comes back unchanged.
        /// </summary>
        public static string T(string pl) => En ? Tlumacz(pl, false) : pl;

        /// <summary>
        /// Formats with the invariant culture, then in Polish swaps the decimal point for a comma:
        /// 3.14159 with "0.0" gives "3.1" in English and "3,1" in Polish.
        /// </summary>
        public static string Liczba(float v, string format = "0.0")
        {
            string s = v.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
            return En ? s : s.Replace('.', ',');
        }

        /// <summary>
        /// One translation set: an exact whole-text map, the same entries upper-cased for all-caps
        /// labels, a phrase list with the longest keys first, and a cache of finished results keyed
        /// by the input text.
        /// </summary>
        sealed class Zestaw
        {
            public readonly Dictionary<string, string> cale = new Dictionary<string, string>();
            public readonly Dictionary<string, string> caleDuze = new Dictionary<string, string>();
            public readonly List<KeyValuePair<string, string>> zwroty = new List<KeyValuePair<string, string>>();
            public readonly Dictionary<string, string> pamiec = new Dictionary<string, string>(1024);
        }

        static readonly HashSet<string> chronione = new HashSet<string>();
        static Zestaw menu;
        static Zestaw jazda;

        /// <summary>
        /// A later call for the same key overwrites an earlier one, which is how ride-only and
        /// whole-text entries take precedence.
        /// </summary>
        static void Dodaj(Zestaw z, string pl, string en)
        {
            z.cale[pl] = en;
            z.caleDuze[pl.ToUpperInvariant()] = en.ToUpperInvariant();
        }

        /// <summary>
        /// Builds both sets into locals and publishes them at the end, so the null check on menu
        /// never sees half-built sets.
        /// </summary>
        static void Slownik()
        {
            if (menu != null) return;
            var nowyMenu = new Zestaw(); var nowaJazda = new Zestaw();
            var par = JezykSlownikEn.Pary;
            // Pairs are read two at a time, and an odd last element is ignored. Entries with an
            // empty Polish side or a null English side are skipped.
            for (int i = 0; i + 1 < par.Length; i += 2)
            {
                string pl = par[i], en = par[i + 1];
                if (string.IsNullOrEmpty(pl) || en == null) continue;
                if (pl.StartsWith(PrefiksJazdy, StringComparison.Ordinal) || pl.StartsWith(PrefiksCalych, StringComparison.Ordinal)) continue;
                Dodaj(nowyMenu, pl, en); Dodaj(nowaJazda, pl, en);
            }
            // Second pass: ride-only entries go into the ride set alone, overwriting plain entries
            // with the same text.
            for (int i = 0; i + 1 < par.Length; i += 2)
            {
                string pl = par[i], en = par[i + 1];
                if (string.IsNullOrEmpty(pl) || en == null) continue;
                if (!pl.StartsWith(PrefiksJazdy, StringComparison.Ordinal)) continue;
                pl = pl.Substring(PrefiksJazdy.Length);
                if (pl.Length > 0) Dodaj(nowaJazda, pl, en);
            }
            foreach (var z in new[] { nowyMenu, nowaJazda })
            {
                // A protected name overwrites any translation of the same text in both sets.
                foreach (var c in chronione)
                { z.cale[c] = c; }
                foreach (var kv in z.cale)
                    if (LiterWNapisie(kv.Key) >= 3) z.zwroty.Add(kv);
                // Longest first, with ties broken in ordinal order so the order is fixed, lets a
                // long phrase claim its text before a shorter phrase inside it is tried.
                z.zwroty.Sort((a, b) => b.Key.Length == a.Key.Length
                    ? string.CompareOrdinal(a.Key, b.Key)
                    : b.Key.Length.CompareTo(a.Key.Length));
                // "cale|" entries are added after the phrases are listed, so they turn only a whole text.
                for (int i = 0; i + 1 < par.Length; i += 2)
                    if (par[i] != null && par[i].StartsWith(PrefiksCalych, StringComparison.Ordinal) && par[i + 1] != null)
                        Dodaj(z, par[i].Substring(PrefiksCalych.Length), par[i + 1]);
            }
            jazda = nowaJazda;
            menu = nowyMenu;
        }

        static int LiterWNapisie(string s)
        {
            int n = 0;
            for (int i = 0; i < s.Length; i++) if (char.IsLetter(s[i])) n++;
            return n;
        }

        /// <summary>
        /// A null or empty text comes back as is. Texts redrawn every frame cost one cache lookup
        /// per draw. When the cache reaches PamiecMaks, it is emptied completely rather than
        /// trimmed.
        /// </summary>
        public static string Tlumacz(string s, bool naJezdzie)
        {
            if (string.IsNullOrEmpty(s)) return s;
            Slownik();
            var z = naJezdzie ? jazda : menu;
            if (z.pamiec.TryGetValue(s, out var hit)) return hit;
            string wynik = Przeloz(z, s);
            if (z.pamiec.Count >= PamiecMaks) z.pamiec.Clear();
            z.pamiec[s] = wynik;
            return wynik;
        }

        /// <summary>
        /// Tries full-text matches first and falls back to phrase replacement; each step returns as
        /// soon as it finds a match.
        /// </summary>
        static string Przeloz(Zestaw z, string s)
        {
            bool liter = false;
            for (int i = 0; i < s.Length; i++)
                if (char.IsLetter(s[i])) { liter = true; break; }
            // A text with no letters only has its digit commas turned into dots: "12,5" becomes
            // "12.5".
            if (!liter) return Kropki(s);
            if (z.cale.TryGetValue(s, out var cale)) return cale;
            string bok = s.Trim();
            // Padding is kept: if "X" maps to "Y", then "  X " gives "  Y ".
            if (bok.Length > 0 && bok.Length != s.Length && z.cale.TryGetValue(bok, out var calePrzyciety))
            {
                int at = s.IndexOf(bok, StringComparison.Ordinal);
                return s.Substring(0, at) + calePrzyciety + s.Substring(at + bok.Length);
            }
            // All-caps labels are looked up in upper case. If the text had padding, the trimmed
            // part is replaced inside the original.
            if (CaleDuzymi(bok) && z.caleDuze.TryGetValue(bok, out var duze))
                return bok.Length == s.Length ? duze : s.Replace(bok, duze);
            System.Text.StringBuilder? sb = null;
            List<string>? latki = null;
            string s2 = s;
            var zw = z.zwroty;
            for (int i = 0; i < zw.Count; i++)
            {
                string en2 = zw[i].Key;
                if (en2.Length > s2.Length) continue;
                for (int from = 0; from < s2.Length;)
                {
                    int at2 = s2.IndexOf(en2, from, StringComparison.Ordinal);
                    if (at2 < 0) break;
                    int za = at2 + en2.Length;
                    // A match counts only at word edges, and the check applies only to ends of the
                    // phrase that are letters or digits. For example, "kot" is rejected inside
                    // "kotek", and the search resumes one character later.
                    bool okLewa = at2 == 0 || !char.IsLetterOrDigit(s2[at2 - 1]) || !char.IsLetterOrDigit(en2[0]);
                    bool okPrawa = za == s2.Length || !char.IsLetterOrDigit(s2[za]) || !char.IsLetterOrDigit(en2[en2.Length - 1]);
                    if (!(okLewa && okPrawa)) { from = at2 + 1; continue; }
                    if (latki == null) { latki = new List<string>(4); sb = new System.Text.StringBuilder(s2.Length + 16); }
                    latki.Add(zw[i].Value);
                    sb!.Length = 0;
                    sb.Append(s2, 0, at2).Append(Zakladka).Append((char)(LatkaBaza + latki.Count - 1)).Append(Znak).Append(s2, za, s2.Length - za);
                    s2 = sb.ToString();
                    from = at2 + 3;
                }
            }
            if (latki != null)
            {
                sb!.Length = 0;
                for (int j = 0; j < s2.Length; j++)
                {
                    // Each complete opener–patch–closer triple is replaced by the stored
                    // translation, found by subtracting LatkaBaza from the patch character.
                    if (s2[j] == Zakladka && j + 2 < s2.Length && s2[j + 2] == Znak)
                    { sb.Append(latki[s2[j + 1] - LatkaBaza]); j += 2; continue; }
                    sb.Append(s2[j]);
                }
                s2 = sb.ToString();
            }
            return Kropki(Laczniki(s2));
        }

        /// <summary>
        /// Runs only when the text has a digit, and turns Polish prepositions before numbers into
        /// English: "3 z 5" becomes "3 of 5", "od 10" becomes "from 10" and "do 20" becomes "to
        /// 20". Upper-case forms get upper-case words.
        /// </summary>
        static string Laczniki(string s)
        {
            bool liczba = false;
            for (int i = 0; i < s.Length; i++) if (char.IsDigit(s[i])) { liczba = true; break; }
            if (!liczba) return s;
            s = rxZ.Replace(s, " of ");
            s = rxZd.Replace(s, " OF ");
            s = rxZa.Replace(s, "in ");
            s = rxZad.Replace(s, "IN ");
            s = rxOd.Replace(s, "from ");
            s = rxOdd.Replace(s, "FROM ");
            s = rxDo.Replace(s, "to ");
            s = rxDod.Replace(s, "TO ");
            s = rxO.Replace(s, "by ");
            s = rxOO.Replace(s, "BY ");
            return s;
        }

        /// <summary>
        /// The z/of form also needs a digit before it, optionally followed by a dot, so "3. z 5"
        /// gives "3. of 5"; the other forms need only a word boundary before them.
        /// </summary>
        static readonly Regex rxZ = new Regex("(?<=\\d\\.?) z (?=\\d)");
        static readonly Regex rxZd = new Regex("(?<=\\d) Z (?=\\d)");
        static readonly Regex rxZa = new Regex("\\bza (?=\\d)");
        static readonly Regex rxZad = new Regex("\\bZA (?=\\d)");
        static readonly Regex rxOd = new Regex("\\bod (?=\\d)");
        static readonly Regex rxOdd = new Regex("\\bOD (?=\\d)");
        static readonly Regex rxDo = new Regex("\\bdo (?=\\d)");
        static readonly Regex rxDod = new Regex("\\bDO (?=\\d)");
        static readonly Regex rxO = new Regex("\\bo (?=\\d)");
        static readonly Regex rxOO = new Regex("\\bO (?=\\d)");

        /// <summary>
        /// True only when the text has a letter and no letter is lower case: "OK 2" passes, while
        /// "Ok" and "42" don't.
        /// </summary>
        static bool CaleDuzymi(string s)
        {
            bool liter = false;
            for (int i = 0; i < s.Length; i++)
            {
                if (char.IsLower(s[i])) return false;
                if (char.IsLetter(s[i])) liter = true;
            }
            return liter;
        }

        /// <summary>
        /// Turns each comma between two digits into a dot, undoing Polish decimal commas: "12,5 km,
        /// 3,0" becomes "12.5 km, 3.0". Starting at index 1 and stopping before the last character
        /// keeps both neighbours in range, and the string is copied only if something changes.
        /// </summary>
        static string Kropki(string s)
        {
            int i = s.IndexOf(',');
            if (i < 0) return s;
            char[] tab = null;
            for (i = Math.Max(i, 1); i < s.Length - 1; i++)
            {
                if (s[i] != ',' || !char.IsDigit(s[i - 1]) || !char.IsDigit(s[i + 1])) continue;
                if (tab == null) tab = s.ToCharArray();
                tab[i] = '.';
            }
            return tab != null ? new string(tab) : s;
        }
    }

    /// <summary>
    /// TextMeshPro runs this when it builds a text's mesh, so only the displayed text is
    /// translated. The two shared instances choose the menu or the ride set, and the private
    /// constructor limits the class to those two.
    /// </summary>
    internal sealed class JezykPreprocessor : ITextPreprocessor
    {
        readonly bool naJezdzie;

        JezykPreprocessor(bool naJezdzie) { this.naJezdzie = naJezdzie; }

        public string PreprocessText(string text) => Jezyk.En ? Jezyk.Tlumacz(text, naJezdzie) : text;

        public static readonly JezykPreprocessor Menu = new JezykPreprocessor(false);
        public static readonly JezykPreprocessor Jazda = new JezykPreprocessor(true);
    }

    /// <summary>
    /// Marker component: a text carrying it is never given a preprocessor, so it stays as written.
    /// </summary>
    public sealed class JezykBez : MonoBehaviour
    {
    }

    /// <summary>
    /// Attaches preprocessors to texts as they appear or change, and re-meshes them so a
    /// translation shows without waiting for the next edit.
    /// </summary>
    public sealed class JezykNapisy : MonoBehaviour
    {
        static JezykNapisy ja;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Start0()
        {
            // The null check keeps this to one persistent object, whose OnEnable hooks every
            // existing text.
            Jezyk.Wczytaj();
            if (ja != null) return;
            var go = new GameObject("JezykNapisy");
            DontDestroyOnLoad(go);
            ja = go.AddComponent<JezykNapisy>();
            // The last rides come with the account's stats at sign-in, 15 scans before the next protection.
            RideLog.Changed += NazwyTras;
            // The League's items come with its index and the account's wardrobe, any time after the start.
            PrzedmiotyZdalne.ListaZmieniona += NazwyTras;
        }

        void OnEnable()
        {
            // Texts created or edited later are caught by the change event; existing texts are
            // hooked here without being refreshed.
            TMPro_EventManager.TEXT_CHANGED_EVENT.Add(NaZmiane);
            Podepnij(false);
        }

        void OnDisable()
        {
            TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(NaZmiane);
        }

        /// <summary>
        /// Skips texts marked with JezykBez and the text component of an input field, so what the
        /// player types is never altered.
        /// </summary>
        static bool Pomijany(TMP_Text t)
        {
            if (t.GetComponent<JezykBez>() != null) return true;
            var wpole = t.GetComponentInParent<TMP_InputField>(true);
            return wpole != null && wpole.textComponent == t;
        }

        /// <summary>
        /// Texts whose root canvas is the HUD, the event race canvas or a canvas named starting
        /// with "Odcinki" use the ride set; all others, including texts with no canvas, use the
        /// menu set.
        /// </summary>
        static ITextPreprocessor Dla(TMP_Text t)
        {
            var plotno = t.canvas;
            if (plotno == null) plotno = t.GetComponentInParent<Canvas>(true);
            if (plotno != null)
            {
                string nazwa = plotno.rootCanvas != null ? plotno.rootCanvas.name : plotno.name;
                if (nazwa == "HudCanvas" || nazwa == "EventRaceCanvas" || nazwa.StartsWith("Odcinki", StringComparison.Ordinal))
                    return JezykPreprocessor.Jazda;
            }
            return JezykPreprocessor.Menu;
        }

        void NaZmiane(UnityEngine.Object o)
        {
            var t = o as TMP_Text;
            // Texts that already have any preprocessor are left alone.
            if (t == null || t.textPreprocessor != null || Pomijany(t)) return;
            t.textPreprocessor = Dla(t);
            // In English, a newly hooked text is queued so LateUpdate re-meshes it through its new
            // preprocessor.
            if (Jezyk.En) swieze.Add(t);
        }

        void LateUpdate()
        {
            if (swieze.Count > 0)
            {
                for (int i = 0; i < swieze.Count; i++) if (swieze[i] != null) Odswiez(swieze[i]);
                swieze.Clear();
            }
            // The full scan runs once per second of unscaled time, so it keeps going while the
            // game is paused.
            if (Time.unscaledTime < nastepny) return;
            nastepny = Time.unscaledTime + 1f;
            Podepnij(Jezyk.En);
            JezykFlagi.Dopilnuj();
            // Route names and the last rides' names are re-protected about every 15 scans.
            if (--doNazw <= 0)
            {
                // doNazw starts at zero, so names are protected on the very first scan.
                doNazw = 15;
                NazwyTras();
            }
        }

        /// <summary>
        /// Each name newly passed to Chron drops the dictionaries, so they are rebuilt at the next
        /// translation; names seen before cause no rebuild.
        /// </summary>
        static void NazwyTras()
        {
            // The names of the last rides are kept too, since the home page shows one beside the distance and the day; of a
            // name the report made from the game's words (TEST FTP · route, PEŁNA TRASA · cycle) only the route's name.
            foreach (var e in RideLog.Recent())
                if (e != null && e.name != null && !e.name.StartsWith("PEŁNA TRASA · ", StringComparison.Ordinal)) Jezyk.Chron(e.name.Replace("TEST FTP · ", ""));
            // The League's item names (the garage's rows, the new-item notice) stay whole beside the slots' names (KOŁA).
            foreach (SlotPrzedmiotu s in Enum.GetValues(typeof(SlotPrzedmiotu)))
                foreach (bool bieg in new[] { false, true })
                    foreach (var w in PrzedmiotyZdalne.Lista(s, bieg)) Jezyk.Chron(w.nazwa);
            // The HUD's and the report's route names (hudName) are kept beside the list's.
            var rm = UnityEngine.Object.FindFirstObjectByType<RouteManager>(FindObjectsInactive.Include);
            if (rm != null && rm.routeNames != null) foreach (var n in rm.routeNames) Jezyk.Chron(n);
            var kt = UnityEngine.Object.FindFirstObjectByType<RouteCatalog>(FindObjectsInactive.Include);
            if (kt == null || kt.entries == null) return;
            for (int i = 0; i < kt.entries.Length; i++)
                if (kt.entries[i] != null) { Jezyk.Chron(kt.entries[i].name); Jezyk.Chron(kt.entries[i].description); }   // the old panel's description too
        }

        /// <summary>
        /// Unscaled time of the next full scan.
        /// </summary>
        float nastepny;
        /// <summary>
        /// Scans left before names are protected again.
        /// </summary>
        int doNazw;
        /// <summary>
        /// Texts hooked by NaZmiane in English, waiting for this frame's LateUpdate to re-mesh
        /// them.
        /// </summary>
        readonly List<TMP_Text> swieze = new List<TMP_Text>(32);

        /// <summary>
        /// Includes inactive objects, so texts on hidden panels are ready when shown. With
        /// odswiezNowe set, only the texts hooked now are re-meshed.
        /// </summary>
        void Podepnij(bool odswiezNowe)
        {
            foreach (var t in UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (t == null || t.textPreprocessor != null || Pomijany(t)) continue;
                t.textPreprocessor = Dla(t);
                if (odswiezNowe) Odswiez(t);
            }
        }

        /// <summary>
        /// Forces TextMeshPro to rebuild the mesh, which runs the preprocessor again; any exception
        /// is swallowed so one text can't stop a loop.
        /// </summary>
        static void Odswiez(TMP_Text t) { try { t.ForceMeshUpdate(true, true); } catch (Exception) { } }

        /// <summary>
        /// Re-meshes every text and hooks any that still lack a preprocessor; skipped texts are
        /// re-meshed too but get no preprocessor.
        /// </summary>
        public static void OdswiezWszystkie()
        {
            foreach (var t in UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (t == null) continue;
                if (t.textPreprocessor == null && !Pomijany(t)) t.textPreprocessor = Dla(t);
                Odswiez(t);
            }
        }
    }
}
