using System;
using System.Collections.Generic;
using UnityEngine;
using GarvoRia.Core;

namespace GarvoRia.Grafika
{
	/// <summary>Wszystko, co raport wyciąga z przejazdu — całość. Każdy element siatki bierze
	/// z tego po swojemu, więc wygląd może się zmieniać bez ruszania liczenia.</summary>
	public sealed class GrafikaWejscie
	{
		public string               trasa = "";
		public string               routeId = "";
		public string               nazwaTreningu = "";
		public GrafikaRodzaj        rodzaj;
		public string               etap = "", fala = "";
		public int                  miejsceFala, zawFala, miejsceGen, zawGen;
		public double               cda;
		public float                czasS, dystansM, przewyzszenieM;
		public float                wkg;
		public int                  maxW, avgW, avgHr, maxHr, avgCad;
		public int                  xp, poziom, ftpNowe, ftpPoprzednie;
		public string               partnerzyCiemne = "", partnerzyJasne = "";
		public float                profilKm;      // dystans trasy w rubryce „Profil”
		public float                trasaM;
		/// <summary>
		/// This is set when the object is created, so it is the creation time unless the caller
		/// overwrites it.
		/// </summary>
		public DateTime             start         = DateTime.Now;
		public List<GrafikaProbka>  probki        = new List<GrafikaProbka>();
		/// <summary>
		/// These defaults stand in when the ride gives no FTP or mass. Watts per kilogram figures
		/// scale with both.
		/// </summary>
		public float                ftp           = 200, kg = 75;
		public bool                 ukonczona     = true;
		public float[]              profil = Array.Empty<float>();
		public Vector2[]            ksztalt = Array.Empty<Vector2>();
		public List<GrafikaOdcinek> odcinki       = new List<GrafikaOdcinek>();
		public List<GrafikaKrok>    plan          = new List<GrafikaKrok>();
		/// <summary>
		/// A value of -1 in both fields means there is no FTP test window. Otherwise both are
		/// seconds from the start of the ride.
		/// </summary>
		public float                testOd = -1, testDo = -1;        // okno FTP w sekundach
		public List<KeyValuePair<string, int>> historiaFtp = new List<KeyValuePair<string, int>>();
		/// <summary>
		/// A value of -1 means the time loss is not known.
		/// </summary>
		public float                strataS = -1;
		/// <summary>
		/// One entry per kilometre, read together with strataKm at the same index.
		/// </summary>
		public int[]                pozycjaKm = Array.Empty<int>();
		public float[]              strataKm = Array.Empty<float>();
	}

	/// <summary>Co z wejścia zostaje na kartce — już w przybliżonych jednostkach. Tym maluje
	/// siatka, więc ona nie wie, z jakiej grafiki i jakiego języka te liczby pochodzą.</summary>
	public sealed class GrafikaDane
	{
		public string tryb = "", trasa = "", pod = "", data = "", dataDl = "", chip = "", xp = "";
		public string kmTxt = "";
		public GrafikaRodzaj rodzaj;
		public float ftp;
		public float czasCaly;                         // sekundy
		public bool maTetno;
		public int srP, maxP, srCad;
		public float srV, maxV;
		public float wGore;
		public int najwyzej;
		public int srHr, maxHr;
		public int avg20;
		public string cda = "", czasTxt = "";
		public List<GrafikaLiczba> glowne = new List<GrafikaLiczba>();  // duże trzy
		public List<GrafikaLiczba> pasek  = new List<GrafikaLiczba>();
		public List<GrafikaLiczba> wiecej = new List<GrafikaLiczba>();
		public List<GrafikaLiczba> zapas  = new List<GrafikaLiczba>();  // dodatkowe
		public List<GrafikaLiczba> trzy   = new List<GrafikaLiczba>();  // TOP 3
		/// <summary>
		/// These are indexes into trzy, in the order the placings are shown. The default keeps the
		/// list order, so trzy needs at least three entries.
		/// </summary>
		public int[] plakat = new[] { 0, 1, 2 };   // TOP 3 kolejnością miejsc
		public string planOpis = "";
		public string strataMax = "", strataMeta = "";

		public float[] t = Array.Empty<float>();       // sekundy
		public float[] p = Array.Empty<float>();       // W
		public float[] hr = Array.Empty<float>();
		public float[] cad = Array.Empty<float>();
		public float[] v = Array.Empty<float>();       // km/h
		public float[] h = Array.Empty<float>();       // m n.p.m.
		public float[] d = Array.Empty<float>();       // m
		public float[] profilKm = Array.Empty<float>(), profilH = Array.Empty<float>();
		public string maxG = "";
		/// <summary>
		/// A value of -1 means no steepest-gradient point is marked.
		/// </summary>
		public float maxGkm = -1;
		public List<Vector2> podjazdy = new List<Vector2>();
		public Vector2[] mapa = Array.Empty<Vector2>();        // ślad trasy
		/// <summary>
		/// This runs parallel to mapa, with one power zone per track point, so both arrays must
		/// keep the same length.
		/// </summary>
		public byte[] mapaStrefy = Array.Empty<byte>();        // strefa mocy każdego punktu na mapie
		/// <summary>
		/// The map bounds default to 1 rather than 0, so scaling by them never starts from an empty
		/// size.
		/// </summary>
		public float mapaW = 1, mapaH = 1;
		/// <summary>
		/// There are six power zones here and in strefyProc. Index i in both refers to the same
		/// zone.
		/// </summary>
		public float[] strefyS    = new float[6];      // sekundy w każdej strefie mocy
		public int[]   strefyProc = new int[6];        // i procenty — ile z tego w tej strefie
		/// <summary>
		/// There are fifteen HR bins. The layout expects this fixed length, not one based on the
		/// sample count.
		/// </summary>
		public int[] hrHist = new int[15];             // czas w strefach HR
		public List<GrafikaKm> kmy = new List<GrafikaKm>();          // co kilometr
		public SortedDictionary<int, int> best = new SortedDictionary<int, int>();
		public List<GrafikaKarta> karty = new List<GrafikaKarta>();
		public string kartyT = "";
		public GrafikaWykresTyp glowny;                // czym główny wykres
		public string glownyT = "", drugiT = "";       // tytuły wykresów
		/// <summary>
		/// A value of -1 means there is no test window, as in GrafikaWejscie.
		/// </summary>
		public float testOd = -1, testDo = -1;         // okno FTP w sekundach
		public List<GrafikaKrok> plan = new List<GrafikaKrok>();
		public List<KeyValuePair<string, int>> historia = new List<KeyValuePair<string, int>>(); // FTP
		public int[]   pozycja = Array.Empty<int>();
		public float[] strata  = Array.Empty<float>();
		public List<GrafikaSlad> slady = new List<GrafikaSlad>();
		public GrafikaWykresTyp drugi = GrafikaWykresTyp.Profil; // czym drugi wykres
		public Texture foto;                           // zdjęcie
		public float   fotoX = 0.5f;                   // przycinanie poziome zdjęcia
		public Texture partnerzyCiemne, partnerzyJasne; // loga partnerów
		public float kg = 75f;                         // masa
		public bool JestTest => rodzaj == GrafikaRodzaj.TestFtp;
	}
}
