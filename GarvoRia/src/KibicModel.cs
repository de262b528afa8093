/*
 * Loads crowd figures lazily from a data directory. Ile reads the list of names once, finds the
 * shader and sizes the cache arrays; Model(i) calls Ile and then loads each figure on its first
 * request through Wczytaj, which turns a binary mesh file with a JSON header and a PNG texture
 * into a Mesh and a Material. The cache, the attempt flags, the directory, the shader and the
 * total load time are static and shared by all figures. ZbudujKosci then creates the bone objects
 * of a loaded figure in the scene.
 */
using System;
using System.IO;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>Postać kibica wczytywana z plików danych: siatka skórowana na szkielecie z 21 kości, tekstura i materiał. Kości są budowane jako obiekty sceny.</summary>
    public class KibicModel
    {
        /// <summary>
        /// Bone numbers index rodzic, glowy and the bind poses; Wczytaj rejects a header whose bone
        /// list does not have exactly IleKosci entries.
        /// </summary>
        public const int Root = 0, Miednica = 1, Kreg1 = 2, Kreg2 = 3, Kreg3 = 4, Szyja = 5, Glowa = 6,
            ObojL = 7, RamieL = 8, PrzedrL = 9, DlonL = 10, ObojR = 11, RamieR = 12, PrzedrR = 13, DlonR = 14,
            UdoL = 15, LydkaL = 16, StopaL = 17, UdoR = 18, LydkaR = 19, StopaR = 20, IleKosci = 21;

        public string nazwa;
        public bool kobieta;
        public float wzrost;
        public Mesh siatka;
        public Material wzor;
        /// <summary>
        /// Parent number of each bone; a negative value attaches the bone directly under the root
        /// passed to ZbudujKosci.
        /// </summary>
        public int[] rodzic;
        /// <summary>
        /// Head position of each bone in model space, read as three floats per bone from the
        /// header.
        /// </summary>
        public Vector3[] glowy;
        public Color wlosyBarwa;
        /// <summary>
        /// Each hand array holds six floats: the first three give the finger point, the next three
        /// the palm point.
        /// </summary>
        public Vector3 palceL, wnetrzeL, palceR, wnetrzeR, oczy;

        /// <summary>
        /// nazwy stays null until Ile runs; after that it is non-null even when reading the list
        /// failed.
        /// </summary>
        static string[] nazwy;
        static KibicModel[] modele;
        /// <summary>
        /// Marks indices whose load was already attempted, whether it succeeded or not.
        /// </summary>
        static bool[] proba;
        static Shader shader;
        static string katalog;
        static float czasRazem;

        /// <summary>Katalog danych postaci: <code>persistentDataPath/realizm/Kibice</code>, gdy jest w nim spis, w przeciwnym razie <code>StreamingAssets/Kibice</code>.</summary>
        static string Katalog()
        {
            string zgloszenia = Path.Combine(Application.persistentDataPath, "realizm", "Kibice");
            // A list file under persistentDataPath takes precedence; without it the
            // StreamingAssets copy is used.
            return File.Exists(Path.Combine(zgloszenia, "kibice_spis.json")) ? zgloszenia : Path.Combine(Application.streamingAssetsPath, "Kibice");
        }

        /// <summary>Liczba postaci ze spisu; zero, gdy brak shadera lub spisu.</summary>
        public static int Ile()
        {
            // The list is read only once, so a failure is cached as zero figures for the rest of
            // the run.
            if (nazwy != null)
            {
                return nazwy.Length;
            }

            // Set before the try block, so an exception still leaves an empty list and zero-length
            // arrays.
            nazwy = new string[0];
            try
            {
                katalog = Katalog();
                // Wczytaj builds every material from this shader, so a missing shader disables all
                // figures.
                shader = Shader.Find("GarvoRia/Kibic");
                string plik = Path.Combine(katalog, "kibice_spis.json");
                if (shader == null || !File.Exists(plik))
                {
                    Debug.LogWarning("[kibice] brak danych postaci (shader " + (shader != null) + ", spis " + File.Exists(plik) + ": " + plik + ")");
                }
                else
                {
                    Spis s = JsonUtility.FromJson<Spis>(File.ReadAllText(plik));
                    nazwy = s.postaci ?? new string[0];
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[kibice] spis postaci: " + e.Message);
            }

            // The cache and flag arrays always match the length of nazwy.
            modele = new KibicModel[nazwy.Length];
            proba = new bool[nazwy.Length];
            return nazwy.Length;
        }

        /// <summary>Postać o podanym numerze, wczytywana przy pierwszym użyciu; null, gdy numer jest poza spisem lub wczytanie się nie udało. Po wczytaniu wszystkich zapisuje podsumowanie w logu.</summary>
        public static KibicModel Model(int i)
        {
            if (i < 0 || i >= Ile())
            {
                return null;
            }

            // A failed load left null in modele, so it returns null here and is never retried.
            if (proba[i])
            {
                return modele[i];
            }

            // Set before loading so an exception also counts as an attempt.
            proba[i] = true;
            float t0 = Time.realtimeSinceStartup;
            try { modele[i] = Wczytaj(nazwy[i]); }
            catch (Exception e)
            {
                Debug.LogWarning("[kibice] postać " + nazwy[i] + ": " + e.Message);
            }

            czasRazem += Time.realtimeSinceStartup - t0;
            // The summary is logged only on the call that attempts the last unattempted index;
            // later calls return early above, so it is not repeated.
            bool wszystkie = true;
            foreach (bool b in proba)
            {
                wszystkie &= b;
            }

            if (wszystkie)
            {
                int ile = 0, wierzcholki = 0;
                foreach (KibicModel m in modele)
                {
                    if (m != null)
                    {
                        ile++;
                        wierzcholki += m.siatka.vertexCount;
                    }
                }

                // Texture details come from the first figure that loaded.
                Texture2D tekstura = ile > 0 ? Array.Find(modele, m => m != null).wzor.GetTexture("_BaseMap") as Texture2D : null;
                Debug.Log($"[kibice] postacie: {ile} z {nazwy.Length}, wierzchołków razem {wierzcholki}, wczytanie {czasRazem * 1000:F0} ms"
                    + (tekstura != null ? $", tekstura {tekstura.width}×{tekstura.height} {tekstura.format}, poziomów {tekstura.mipmapCount}" : ""));
            }

            return modele[i];
        }

        static Vector3 V3(float[] a, int o)
        {
            return new Vector3(a[o], a[o + 1], a[o + 2]);
        }

        static KibicModel Wczytaj(string nazwa)
        {
            string plikSiatki = Path.Combine(katalog, "kibic_" + nazwa + ".bytes");
            string plikTekst = Path.Combine(katalog, "kibic_" + nazwa + ".png");
            if (!File.Exists(plikSiatki) || !File.Exists(plikTekst))
            {
                throw new Exception("brak pliku siatki albo tekstury");
            }

            byte[] d = File.ReadAllBytes(plikSiatki);
            // The file must begin with a four-byte signature and be at least 12 bytes long.
            if (d.Length < 12 || d[0] != 'L' || d[1] != 'R' || d[2] != 'K' || d[3] != '1')
            {
                throw new Exception("zły nagłówek pliku");
            }

            // A 32-bit length at offset 4 gives the size of the UTF-8 JSON header that starts at
            // offset 8; binary data follows it.
            int dlNag = BitConverter.ToInt32(d, 4);
            Naglowek nag = JsonUtility.FromJson<Naglowek>(System.Text.Encoding.UTF8.GetString(d, 8, dlNag));
            int n = nag.n;
            int o = 8 + dlNag;
            if (nag.kosci == null || nag.kosci.Length != IleKosci)
            {
                throw new Exception("szkielet ma " + (nag.kosci != null ? nag.kosci.Length : 0) + " kości");
            }

            if (d.Length < o + n * (3 * 2 + 2 + 2 + 3 + 4 + 4) + nag.t * 6)
            {
                throw new Exception("plik za krótki");
            }

            short[] q = new short[n * 3];
            Buffer.BlockCopy(d, o, q, 0, n * 6);
            o += n * 6;
            Vector3[] wierzch = new Vector3[n];
            for (int v = 0; v < n; v++)
            {
                // Positions are signed 16-bit fixed point at 1/4096: a stored 4096 becomes 1.0, so
                // coordinates are limited to about ±8.
                wierzch[v] = new Vector3(q[v * 3], q[v * 3 + 1], q[v * 3 + 2]) * (1f / 4096);
            }

            Vector3[] normalne = new Vector3[n];
            for (int i2 = 0; i2 < n; i2++)
            {
                // Normals are signed bytes scaled by 1/127: 127 becomes 1.0 and -127 becomes -1.0.
                normalne[i2] = new Vector3((sbyte)d[o + i2 * 3], (sbyte)d[o + i2 * 3 + 1], (sbyte)d[o + i2 * 3 + 2]) * (1f / 127);
            }

            o += n * 3;
            ushort[] u = new ushort[n * 2];
            Buffer.BlockCopy(d, o, u, 0, n * 4);
            o += n * 4;
            Vector2[] uv = new Vector2[n];
            for (int v = 0; v < n; v++)
            {
                // UVs are unsigned 16-bit values normalised to 0–1: 65535 becomes 1.0.
                uv[v] = new Vector2(u[v * 2], u[v * 2 + 1]) * (1f / 65535);
            }

            Color32[] kolor = new Color32[n];
            for (int i3 = 0; i3 < n; i3++)
            {
                // Vertex colours store only RGB bytes; alpha is always 255.
                kolor[i3] = new Color32(d[o + i3 * 3], d[o + i3 * 3 + 1], d[o + i3 * 3 + 2], 255);
            }

            o += n * 3;
            BoneWeight[] wagi = new BoneWeight[n];
            // Bone numbers and weights are two separate blocks of four bytes per vertex; w_ points
            // at the weight block after all n bone-number entries.
            int w_ = o + n * 4;
            for (int i4 = 0; i4 < n; i4++)
            {
                wagi[i4].boneIndex0 = d[o + i4 * 4];
                wagi[i4].boneIndex1 = d[o + i4 * 4 + 1];
                wagi[i4].boneIndex2 = d[o + i4 * 4 + 2];
                wagi[i4].boneIndex3 = d[o + i4 * 4 + 3];
                // Weights are bytes over 255: 255 becomes 1.0 and 128 about 0.5.
                wagi[i4].weight0 = d[w_ + i4 * 4] / 255f;
                wagi[i4].weight1 = d[w_ + i4 * 4 + 1] / 255f;
                wagi[i4].weight2 = d[w_ + i4 * 4 + 2] / 255f;
                wagi[i4].weight3 = d[w_ + i4 * 4 + 3] / 255f;
            }

            o = w_ + n * 4;
            // Three 16-bit indices per triangle, six bytes each.
            ushort[] ind = new ushort[nag.t * 3];
            Buffer.BlockCopy(d, o, ind, 0, nag.t * 6);

            // The 4×4 size is temporary; LoadImage replaces it with the PNG's size, and mipmaps
            // are enabled.
            Texture2D tekst = new Texture2D(4, 4, TextureFormat.RGBA32, true) { name = "Kibic_" + nazwa };
            tekst.wrapMode = TextureWrapMode.Clamp;
            tekst.anisoLevel = 4;
            if (!tekst.LoadImage(File.ReadAllBytes(plikTekst)))
            {
                throw new Exception("nie da się odczytać tekstury");
            }

            // Example: 1024×512 is compressed, while a width of 1022 leaves the texture
            // uncompressed.
            if ((tekst.width & 3) == 0 && (tekst.height & 3) == 0)
            {
                tekst.Compress(false); // kompresja blokowa wymaga wymiarów podzielnych przez 4
            }

            // Makes the texture non-readable, releasing its CPU-side copy.
            tekst.Apply(false, true);

            KibicModel m = new KibicModel { nazwa = nag.nazwa, kobieta = nag.kobieta != 0, wzrost = nag.wzrost, rodzic = nag.rodzic };
            m.glowy = new Vector3[IleKosci];
            for (int k = 0; k < IleKosci; k++)
            {
                m.glowy[k] = V3(nag.glowy, k * 3);
            }

            m.palceL = V3(nag.dlonL, 0);
            m.wnetrzeL = V3(nag.dlonL, 3);
            m.palceR = V3(nag.dlonR, 0);
            m.wnetrzeR = V3(nag.dlonR, 3);
            m.oczy = V3(nag.oczy, 0);
            // Four header values in RGBA order.
            m.wlosyBarwa = new Color(nag.wlosyBarwa[0], nag.wlosyBarwa[1], nag.wlosyBarwa[2], nag.wlosyBarwa[3]);
            Mesh sz = new Mesh { name = "Kibic_" + nazwa };
            sz.SetVertices(wierzch);
            sz.SetNormals(normalne);
            sz.SetUVs(0, uv);
            sz.SetColors(kolor);
            sz.boneWeights = wagi;
            Matrix4x4[] wiazania = new Matrix4x4[IleKosci];
            for (int k = 0; k < IleKosci; k++)
            {
                // Each bind pose is only a translation by minus the bone's head, so in the bind
                // pose a bone has no rotation and a vertex at its head maps to the bone's origin.
                wiazania[k] = Matrix4x4.Translate(-m.glowy[k]);
            }

            sz.bindposes = wiazania;
            sz.SetIndices(ind, MeshTopology.Triangles, 0, true);
            // Replaces the computed bounds with a fixed box; for wzrost 1.8 the centre is at y 0.9
            // and the size is 1.9 × 2.7 × 1.9.
            sz.bounds = new Bounds(new Vector3(0, nag.wzrost * 0.5f, 0), new Vector3(1.9f, nag.wzrost + 0.9f, 1.9f));
            m.siatka = sz;
            m.wzor = new Material(shader) { name = "Kibic_" + nazwa };
            m.wzor.SetTexture("_BaseMap", tekst);
            // The three lum values go to the shader's _Lum vector with w set to zero.
            m.wzor.SetVector("_Lum", new Vector4(nag.lum[0], nag.lum[1], nag.lum[2], 0));
            return m;
        }

        /// <summary>Tworzy obiekty kości pod podanym korzeniem, każdą w położeniu względem rodzica; zwraca je w kolejności numerów kości.</summary>
        public Transform[] ZbudujKosci(Transform korzen)
        {
            Transform[] t = new Transform[IleKosci];
            for (int k = 0; k < IleKosci; k++)
            {
                GameObject g = new GameObject("k" + k);
                t[k] = g.transform;
                int r = rodzic[k];
                // t[r] must already exist, so each parent needs a smaller number than its child;
                // bone 0 is created first.
                t[k].SetParent(r < 0 ? korzen : t[r], false);
                // Root bones take their head position relative to korzen; other bones take the
                // offset from their parent's head, so the chain reproduces glowy in korzen's
                // space.
                t[k].localPosition = r < 0 ? glowy[k] : glowy[k] - glowy[r];
            }

            return t;
        }

        [Serializable]
        class Naglowek
        {
            public string nazwa;
            public int kobieta, n, t;
            public float wzrost;
            public string[] kosci;
            public int[] rodzic;
            public float[] glowy, lum, wlosyBarwa, dlonL, dlonR, oczy, min, max;
        }

        [Serializable]
        class Spis
        {
            public string[] postaci;
        }
    }
}
