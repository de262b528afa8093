using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace GarvoRia.Grafika
{
    /// <summary>
    /// Zdjęcia z bieżącej jazdy do grafiki: ręczne (klawisz Z, przycisk ZDJĘCIE na telefonie)
    /// i automatyczne (fotoradary). Kadr ekranu z końca klatki trafia jako JPG do folderu
    /// danych gry (zdjecia/); lista czyści się, gdy raport jazdy się zamyka.
    /// </summary>
    public static class GrafikaZdjecia
    {
        public sealed class Zdjecie
        {
            public bool reczne;
            public string plik = "", opis = "", pod = "";
        }

        const int MaksJazda = 30;
        static readonly List<Zdjecie> jazda = new List<Zdjecie>();
        static readonly Dictionary<string, Texture2D> miniatury = new Dictionary<string, Texture2D>();
        static Migawka migawka;

        public static IReadOnlyList<Zdjecie> Jazda => jazda;
        public static bool Telefon => GarvoRia.BramevelPlatforma.Mobilna;
        public static event Action Zmiana;

        public static void Reczne() => Zrob(true, "TWOJE ZDJĘCIE", DateTime.Now.ToString("HH:mm"), null);

        /// <summary>Zdjęcie automatyczne; gotowe = kadr podany z zewnątrz, null = ekran z końca klatki.</summary>
        public static void Auto(string opis, string pod, Texture2D gotowe) => Zrob(false, opis, pod, gotowe);

        static void Zrob(bool reczne, string opis, string pod, Texture2D gotowe)
        {
            var z = new Zdjecie { reczne = reczne, opis = opis ?? "", pod = pod ?? "" };
            if (gotowe != null) { Zapisz(z, gotowe, false); return; }
            if (migawka == null)
            {
                var go = new GameObject("GrafikaZdjecia") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(go);
                migawka = go.AddComponent<Migawka>();
            }
            migawka.StartCoroutine(Kadr(z));
        }

        static IEnumerator Kadr(Zdjecie z)
        {
            yield return new WaitForEndOfFrame();
            Texture2D t = null;
            try { t = ScreenCapture.CaptureScreenshotAsTexture(); }
            catch (Exception e) { Debug.LogWarning("[grafika] zdjęcie: " + e.Message); }
            if (t != null) Zapisz(z, t, true);
        }

        static void Zapisz(Zdjecie z, Texture2D t, bool usun)
        {
            try
            {
                string dir = Path.Combine(GarvoRia.BramevelPlatforma.Dane, "zdjecia");
                Directory.CreateDirectory(dir);
                z.plik = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + (z.reczne ? "-ty" : "-auto") + ".jpg");
                File.WriteAllBytes(z.plik, t.EncodeToJPG(90));
            }
            catch (Exception e) { Debug.LogWarning("[grafika] zapis zdjęcia: " + e.Message); return; }
            finally { if (usun) UnityEngine.Object.Destroy(t); }
            jazda.Add(z);
            // Najstarsze automatyczne wypadają pierwsze, ręczne zostają.
            if (jazda.Count > MaksJazda)
            {
                int i = jazda.FindIndex(x => !x.reczne);
                jazda.RemoveAt(i >= 0 ? i : 0);
            }
            Debug.Log("[grafika] zdjęcie " + (z.reczne ? "ręczne" : "auto") + ": " + z.plik);
            Zmiana?.Invoke();
        }

        /// <summary>Wczytuje zdjęcie z pliku (nowa tekstura, zwalnia ją wołający); null, gdy pliku brak.</summary>
        public static Texture2D Wczytaj(string plik)
        {
            if (string.IsNullOrEmpty(plik) || !File.Exists(plik)) return null;
            var t = new Texture2D(2, 2, TextureFormat.RGB24, false);
            if (t.LoadImage(File.ReadAllBytes(plik))) return t;
            UnityEngine.Object.Destroy(t);
            return null;
        }

        /// <summary>Podgląd zdjęcia w oknie grafiki, wczytany raz na plik.</summary>
        public static Texture2D Miniatura(Zdjecie z)
        {
            if (z == null) return null;
            if (miniatury.TryGetValue(z.plik, out var t) && t != null) return t;
            t = Wczytaj(z.plik);
            if (t != null) miniatury[z.plik] = t;
            return t;
        }

        /// <summary>Nowa jazda: zdjęcia poprzedniej znikają z listy (pliki zostają na dysku).</summary>
        public static void NowaJazda()
        {
            if (jazda.Count == 0) return;
            jazda.Clear();
            foreach (var t in miniatury.Values) if (t != null) UnityEngine.Object.Destroy(t);
            miniatury.Clear();
            Zmiana?.Invoke();
        }

        sealed class Migawka : MonoBehaviour { }
    }
}
