using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace GarvoRia.Grafika
{
    // Miejsce zapisu grafik. PC: Obrazy\GarvoRia (fallback folder gry). Telefon: folder aplikacji,
    // na Androidzie próba galerii, na iOS Zdjęcia.
    public static class GrafikaPliki
    {
        // iOS: zapisanie PNG do Zdjęć. Podpina kod iOS.
        public static Action<string> ZdjeciaIos;
        // iOS: systemowy dialog udostępniania. Podpina kod iOS.
        public static Func<string, bool> UdostepnijIos;

        // Telefony: Android i iOS.
        public static bool Telefon { get { return BramevelPlatforma.Mobilna; } }

        // Folder widoczny dla gracza na desktopie — MyPictures\GarvoRia. Bez MyPictures: folder gry.
        public static string FolderObrazow
        {
            get
            {
                // Starts empty so that an exception from GetFolderPath falls through to the
                // fallbacks below.
                string obrazy = "";
                try { obrazy = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures); } catch { }
                // macOS: gdy brak MyPictures — ~/Pictures
                if (String.IsNullOrEmpty(obrazy) && Application.platform == RuntimePlatform.OSXPlayer)
                    obrazy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Pictures");
                // With no pictures folder the file goes under BramevelPlatforma.Dane. ZapiszGrafike
                // tells this case apart by that prefix.
                return !String.IsNullOrEmpty(obrazy) ? Path.Combine(obrazy, "GarvoRia")
                    : Path.Combine(BramevelPlatforma.Dane, "Obrazy");
            }
        }
        public static string FolderAplikacji { get { return Path.Combine(BramevelPlatforma.Dane, "Grafiki"); } }

        // Nazwa pliku z tego, co dał gracz: polskie znaki przepisane na ASCII, odstępy zamienione na
        // podkreślenia; bez nazwy — "jazda".
        public static string Bezpieczna(string s, int max)
        {
            if (String.IsNullOrEmpty(s)) return "jazda";
            var sb = new StringBuilder();
            foreach (char c in s)
            {
                // Both strings are matched position by position, so each Polish letter maps to the
                // ASCII letter at the same index. Their orders must stay in step.
                int i = "ąćęłńóśźżĄĆĘŁŃÓŚŹŻ".IndexOf(c);
                char l = i >= 0 ? "acelnoszzACELNOSZZ"[i] : c;
                // Only ASCII letters and digits are kept; any other characters are dropped.
                if (char.IsLetterOrDigit(l) && l < 128) sb.Append(l);
                else if (l == ' ' || l == '-' || l == '_' || l == '·')
                {
                    // A run of separators collapses to one space and leading separators are
                    // dropped. "a - b" gives "a_b".
                    if (sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' ');
                }
            }
            string w = sb.ToString().Trim();
            // Trimmed again after cutting, so the name cannot end in an underscore.
            if (w.Length > max) w = w.Substring(0, max).Trim();
            return w.Length > 0 ? w.Replace(' ', '_') : "jazda";
        }

        // Zapis PNG: Obrazy (PC), folder aplikacji + galeria/Zdjęcia (telefon). Lokalizacja i ścieżka do kopiowania/udostępnienia. false — nie zapisało.
        public static bool ZapiszGrafike(byte[] png, string nazwa, out string gdzie, out string sciezka, out string uri)
        {
            gdzie = ""; sciezka = ""; uri = "";
            try
            {
                if (!Telefon)
                {
                    string f = FolderObrazow;
                    Directory.CreateDirectory(f);
                    // An existing file is never overwritten; a " (2)"…" (999)" suffix is added.
                    sciezka = Unikalna(Path.Combine(f, nazwa + ".png"));
                    File.WriteAllBytes(sciezka, png);
                    gdzie = (f.StartsWith(BramevelPlatforma.Dane, StringComparison.Ordinal)
                        ? "folder gry › Obrazy" : "Obrazy › GarvoRia") + " › " + Path.GetFileName(sciezka);
                }
                else
                {
                    Directory.CreateDirectory(FolderAplikacji);
                    sciezka = Unikalna(Path.Combine(FolderAplikacji, nazwa + ".png"));
                    File.WriteAllBytes(sciezka, png);
                    if (Application.platform == RuntimePlatform.Android)
                    {
                        // Only the file name is passed; the bytes are written again from png, not
                        // copied from sciezka.
                        if (DoMediaStore(png, Path.GetFileName(sciezka), "image/png", out uri))
                            gdzie = "Galeria › GarvoRia";
                        else
                            gdzie = "aplikacja (galeria wymaga Androida 10)";
                    }
                    else if (Application.platform == RuntimePlatform.IPhonePlayer)
                    {
                        DoZdjecIos(sciezka);
                        gdzie = "Zdjęcia";
                    }
                    else gdzie = sciezka;
                }
                // true means only that the app-folder or Pictures copy was written. Gallery or
                // Photos failures are logged or only change gdzie.
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[grafika] zapis grafiki: " + e.Message);
                return false;
            }
        }

        // kopia obrazu do galerii ("Zdjecia z jazdy" na PC, galeria urządzenia na telefonie)
        public static void DoGalerii(string plik, string mime)
        {
            try
            {
                if (String.IsNullOrEmpty(plik) || !File.Exists(plik)) return;
                if (!Telefon)
                {
                    string f = Path.Combine(FolderObrazow, "Zdjecia z jazdy");
                    Directory.CreateDirectory(f);
                    // overwrite false is backed by Unikalna, which picks a free name first.
                    File.Copy(plik, Unikalna(Path.Combine(f, "GarvoRia_" + Path.GetFileName(plik))), false);
                }
                else if (Application.platform == RuntimePlatform.Android)
                    DoMediaStore(File.ReadAllBytes(plik), "GarvoRia_" + Path.GetFileName(plik), mime, out var _);
                else if (Application.platform == RuntimePlatform.IPhonePlayer)
                    DoZdjecIos(plik);
            }
            catch (Exception e) { Debug.LogWarning("[zdjęcia] do galerii: " + e.Message); }
        }

        // Udostępnianie z telefonu — dialog iOS.
        // false — brak mechanizmu; UI ma wtedy fallback (sam zapis / komunikat).
        public static bool Udostepnij(string sciezka, string uri)
        {
            // True only on iOS with the hook attached. Android and desktop always return false, so
            // the caller must handle the fallback.
            if (Application.platform != RuntimePlatform.IPhonePlayer || UdostepnijIos == null)
                return false;
            if (String.IsNullOrEmpty(sciezka) || !File.Exists(sciezka))
                return false;
            try { return UdostepnijIos(sciezka); }
            catch (Exception e) { Debug.LogWarning("[grafika] udostępnianie: " + e.Message); return false; }
        }

        // otwarcie folderu w menedżerze plików
        public static void OtworzFolder(string sciezka)
        {
            try
            {
                string f = string.IsNullOrEmpty(sciezka) ? FolderObrazow
                    : (Directory.Exists(sciezka) ? sciezka : Path.GetDirectoryName(sciezka));
                Directory.CreateDirectory(f);
                Application.OpenURL(new Uri(f).AbsoluteUri);
            }
            catch (Exception e) { Debug.LogWarning("[grafika] otwórz folder: " + e.Message); }
        }

        static string Unikalna(string p)
        {
            if (!File.Exists(p)) return p;
            string dir = Path.GetDirectoryName(p), baza = Path.GetFileNameWithoutExtension(p), ext = Path.GetExtension(p);
            // Tries suffixes 2–999. When every name is taken it returns the original path, and
            // writing to it overwrites that file.
            for (int i = 2; i < 1000; i++)
            {
                string k = Path.Combine(dir, baza + " (" + i + ")" + ext);
                if (!File.Exists(k)) return k;
            }
            return p;
        }

        // iOS: zapis do Zdjęć; błąd tylko zapisany w logu.
         static void DoZdjecIos(string plik)
        {
            // No hook attached means nothing is saved and nothing is logged.
            try { ZdjeciaIos?.Invoke(plik); }
            catch (Exception e) { Debug.LogWarning("[grafika] Zdjęcia: " + e.Message); }
        }

        // Android: zapis do galerii — brak, zawsze false.
        static bool DoMediaStore(byte[] dane, string nazwa, string mime, out string uri)
        {
            // Callers therefore always take the branch where the gallery save fails.
            uri = ""; return false;
        }
    }
}
