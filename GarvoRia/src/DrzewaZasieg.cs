/*
 * Keeps Unity terrains holding only the trees whose last LOD could still be drawn from where the
 * camera is, and swaps each terrain's tree list as the camera moves. PoWczytaniu works out a reach
 * for each tree from its prefab LODGroup and its scale, then sorts the trees into grid cells and
 * distance classes. Ocen sets a bitmask of classes for each cell from the camera distance, and
 * Podmien rebuilds the list from the full copy kept in Teren.pelne. Update rebuilds the classes
 * when lodBias, view angle or ranges grow, and spreads swaps over frames. Oddaj writes the full
 * lists back before packages load, on error and on a new load.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.Universal;

namespace GarvoRia
{
	/// <summary>
	/// Trzyma w terenie tylko te drzewa, które z bieżącego miejsca kamery mogą być widoczne. Drzewa każdego terenu
	/// dzielimy na pola siatki i na klasy zasięgu (z rozmiaru drzewa, ostatniego LOD-a, lodBias i kąta kamery), a po
	/// ruchu kamery podmieniamy listę drzew terenu. Przed nowym wczytaniem i po błędzie tereny dostają pełne listy z powrotem.
	/// </summary>
	public class DrzewaZasieg : MonoBehaviour
	{
		/// <summary>
		/// Followed by one argument: "off" disables, "on" forces on, and anything else is read as
		/// comma-separated key=value tuning pairs.
		/// </summary>
		public const string Flaga = "-garvoria-drzewazasieg";
		public const string KluczTelefon = "bramevel.drzewaZasieg";
		/// <summary>
		/// cli stays null unless key=value pairs were given; parsed makes Cli run once per process;
		/// off and wymus come from the "off" and "on" arguments.
		/// </summary>
		private static Dictionary<string, float> cli; private static bool parsed, off, wymus;
		private static DrzewaZasieg inst; private string trasa;
		private List<Teren> tereny = new List<Teren>();
		private float[] klasy;
		/// <summary>
		/// Values the current classes were built from, which Update compares against to decide on a
		/// rebuild; ostPoz is where the last evaluation happened, jest marks that terrains are
		/// held, ocenaCzeka that swaps are still queued.
		/// </summary>
		private float kUzyte, rMaxUzyte, rMinUzyte, fovUzyte; private Vector3 ostPoz; private bool jest, ocenaCzeka;
		/// <summary>
		/// kamT counts down the once-per-second search for Camera.main; podmian and podmianMs sum
		/// the swap count and swap time.
		/// </summary>
		private Camera kam; private float kamT; private int podmian; private double podmianMs;
		/// <summary>
		/// Zero or less leaves the ceiling and the bush class off unless the "max" or "krzewy" keys
		/// set them.
		/// </summary>
		public static float Sufit, KrzewyDo;
		private float krzUzyte;
		public const float KrzewWys = 5f;

		// ---- linia rozkazów -----------------------------------------------------------
		static void Cli()
		{
			if (parsed) return; parsed = true;
			var a = System.Environment.GetCommandLineArgs();
			int i = System.Array.IndexOf(a, Flaga);
			if (i < 0 || i + 1 >= a.Length) return;
			if (a[i + 1] == "off") { off = true; UnityEngine.Debug.Log("[drzewa-zasieg] -garvoria-drzewazasieg off"); return; }
			if (a[i + 1] == "on") { wymus = true; return; }
			cli = new Dictionary<string, float>();
			foreach (string para in a[i + 1].Split(','))
			{
				var kv = para.Split('=');
				// Pairs without exactly one '=' or whose value isn't an invariant-culture float
				// are dropped silently; keys are trimmed, values aren't range-checked.
				if (kv.Length == 2 && float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
					cli[kv[0].Trim()] = v;
			}
			UnityEngine.Debug.Log("[drzewa-zasieg] " + Flaga + " " + a[i + 1] + " (kluczy: " + cli.Count + ")");
		}
		/// <summary>
		/// Every tuning lookup goes through here, so the first one triggers parsing; without the
		/// flag each call returns its default.
		/// </summary>
		private static float V(string klucz, float d) { Cli(); return cli != null && cli.TryGetValue(klucz, out float v) ? v : d; }

		public static bool Telefon { get => UnityEngine.PlayerPrefs.GetInt(KluczTelefon, 0) == 1;
			set { UnityEngine.PlayerPrefs.SetInt(KluczTelefon, value ? 1 : 0); UnityEngine.PlayerPrefs.Save();
				UnityEngine.Debug.Log("[drzewa-zasieg] telefon: " + (value ? "włączone" : "wyłączone") + " od następnego wczytania trasy"); } }

		/// <summary>
		/// Never on in the editor; on mobile only the stored phone setting counts, elsewhere "on"
		/// or either of the other two settings enables it, and "off" beats everything.
		/// </summary>
		public static bool Wlaczone { get { Cli(); return !off && !UnityEngine.Application.isEditor
			&& (BramevelPlatforma.Mobilna ? Telefon : wymus || RealizmObrazu.Wlaczony || RideConfig.LasOdDrogi); } }

		// Koniec zasięgu = dalsza z odległości drzew terenu i farClipPlane kamery, plus 60 m; na telefonie najwyżej "telefonMax" (300 m).
		private static float Koniec(float drzewaTerenu, Camera c)
		{
			// Example: treeDistance 400 and farClipPlane 1000 give 1060 m, which on mobile is cut
			// to 300 unless "telefonMax" is set.
			float z = Mathf.Max(drzewaTerenu, c ? c.farClipPlane : 0f) + 60f;
			return BramevelPlatforma.Mobilna ? Mathf.Min(z, V("telefonMax", 300f)) : z;
		}

		/// <summary>Przed wczytaniem pakietów tereny dostają z powrotem pełne listy drzew.</summary>
		public static void PrzedPakietami(string routeId) { if (inst != null && inst.jest) inst.Oddaj("przed pakietami " + routeId); }
		/// <summary>
		/// The holder object and its sceneUnloaded handler are created once and survive scene
		/// changes; any exception while building puts the full lists back so no terrain stays
		/// thinned.
		/// </summary>
		public static void PoWczytaniu(string routeId, RoadPath path)
		{
			if (!Wlaczone || string.IsNullOrEmpty(routeId)) return;
			if (inst == null)
			{
				var go = new GameObject("~DrzewaZasieg"); DontDestroyOnLoad(go); inst = go.AddComponent<DrzewaZasieg>();
				// po wyładowaniu sceny trasy zapominamy jej tereny
				SceneManager.sceneUnloaded += s => { if (inst != null && inst.jest && s.name == "World_" + inst.trasa) inst.Zapomnij(); };
			}
			try { inst.Zacznij(routeId, path); }
			catch (System.Exception e) { UnityEngine.Debug.LogWarning("[drzewa-zasieg] " + routeId + ": " + e.Message); inst.Oddaj("błąd"); }
		}

		/// <summary>
		/// Restores only terrains whose full copy was taken, then drops all state so the next
		/// Zacznij starts from scratch.
		/// </summary>
		private void Oddaj(string powod)
		{
			int n = 0;
			foreach (var te in tereny)
				if (te.td != null && te.pelne != null) { te.td.SetTreeInstances(te.pelne, false); n++; }
			if (n > 0) UnityEngine.Debug.Log($"[drzewa-zasieg] {trasa}: pełna lista drzew z powrotem w {n} terenach ({powod})");
			Zapomnij();
		}
		private void Zapomnij() { tereny.Clear(); jest = false; ocenaCzeka = false; }

		// współczynnik zasięgu z lodBias, mnożnika LOD drzew terenu i kąta kamery
		internal static float Wspolczynnik(Camera c, Terrain t, out float fov)
		{
			// Example: fieldOfView 60 becomes 56, tan(28°) ≈ 0.532, so with lodBias 1 and
			// multiplier 1 the factor is about 0.94; times a tree's size over its last LOD screen
			// height it gives the distance at which that LOD culls.
			fov = Mathf.Clamp((c ? c.fieldOfView : 60f) - 4f, 20f, 56f);
			float m = t ? Mathf.Max(0.01f, t.treeLODBiasMultiplier) : 1f;
			return QualitySettings.lodBias * m / (2f * Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad));
		}

		private class Pole
		{
			public float x0, z0, x1, z1;
			public int[][] wgKlasy;   // indeksy w tablicy pelne, klasa = indeks w klasy
			/// <summary>
			/// One bit per class, so the class list must stay within 32 entries; UstalKlasy keeps
			/// at most 31.
			/// </summary>
			public int maska;         // które klasy leżą teraz w terenie
		}
		private class Teren
		{
			/// <summary>
			/// pelne is the untouched list read at start and the only source Podmien and Oddaj copy
			/// from; baza and krzew run parallel to it by index.
			/// </summary>
			public Terrain t; public TerrainData td; public TreeInstance[] pelne; public float[] baza; public bool[] krzew;
			public List<Pole> pola = new List<Pole>();
			/// <summary>
			/// wTerenie is the count last written to the terrain; doPodmiany marks that masks
			/// changed since that write.
			/// </summary>
			public int wTerenie; public bool doPodmiany;
		}

		private static float ZSufitem(float rMax)
		{
			float s = V("max", Sufit);
			// Example: a ceiling of 30 is raised to 60, so ranges are never capped below 60 m;
			// zero disables the cap.
			return s > 0f ? Mathf.Min(rMax, Mathf.Max(60f, s)) : rMax;
		}

		// bok pola siatki: co najmniej 50 m
		private static float Bok() => Mathf.Max(50f, V("bok", V("max", Sufit) > 0f ? 50f : KrzewyDoKlucz() > 0f ? 100f : 200f));

		private static float KrzewyDoKlucz() => Mathf.Max(0f, V("krzewy", KrzewyDo));

		// krzewy to drzewa niższe niż 5 m; trzymamy je najdalej do tej granicy, ale nie bliżej niż cienie + 20 m
		public static float KrzewyGranica { get { Cli();
			float d = KrzewyDoKlucz();
			// Example: krzewy 80 with 150 m shadows gives 170 m.
			return d > 0f ? Mathf.Max(d, ZasiegCieni() + 20f) : 0f; } }
		// odległość cieni z potoku URP, bez niego 150 m
		private static float ZasiegCieni()
		{
			var p = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
			return p ? p.shadowDistance : 150f;
		}
		private void UstalKlasy(float k, float rMin, float rMax)
		{
			var l = new List<float>();
			// Example: rMin 210 and rMax 500 give 210, 273, 354.9, 461.4 and then 500; if rMax is
			// below the start, the list is rMax alone.
			for (float r = Mathf.Max(rMin, 120f); r < rMax; r *= 1.3f) l.Add(r);
			l.Add(rMax);
			if (l.Count > 30) l.RemoveRange(0, l.Count - 30);
			// krzewy dostają własną, bliższą klasę
			if (krzUzyte > 0f && krzUzyte < l[0] - 1f) l.Insert(0, krzUzyte);
			klasy = l.ToArray(); kUzyte = k; rMinUzyte = rMin; rMaxUzyte = rMax;
		}
		private int Klasa(float baza, bool krzew)
		{
			// Trees without usable LOD data get the farthest range. Example: baza 200, factor
			// 0.94, default margin 1.2 and slack 40 give 265.6 m, which with the classes above
			// lands in 273 m (index 1).
			float d = float.IsInfinity(baza) ? rMaxUzyte : Mathf.Clamp(baza * kUzyte * V("margines", 1.2f) + V("zapas", 40f), rMinUzyte, rMaxUzyte);
			if (krzew && krzUzyte > 0f) d = Mathf.Min(d, krzUzyte);
			// The 0.01 tolerance lets a value equal to a class boundary match that class.
			for (int i = 0; i < klasy.Length; i++) if (klasy[i] >= d - 0.01f) return i;
			return klasy.Length - 1;
		}

		private void Zacznij(string routeId, RoadPath path)
		{
			if (jest) Oddaj("nowe wczytanie " + routeId);
			float t0 = Time.realtimeSinceStartup;
			trasa = routeId;
			var sc = SceneManager.GetSceneByName("World_" + routeId);
			if (!sc.IsValid() || !sc.isLoaded) return;
			kam = Camera.main; krzUzyte = KrzewyGranica;
			// Without a ceiling or bushes, terrains with fewer than 2000 trees are left untouched.
			int min = (int)V("minDrzew", V("max", Sufit) > 0f || krzUzyte > 0f ? 1f : 2000f);
			float bok = Bok();
			float kMax = 0f, rMax = 0f; int krzewow = 0;
			foreach (var root in sc.GetRootGameObjects())
				foreach (var t in root.GetComponentsInChildren<Terrain>(true))
				{
					var td = t.terrainData;
					if (td == null) continue;
					var pelne = td.treeInstances;
					if (pelne.Length < min) continue;
					var proto = td.treePrototypes;
					var promien = new float[proto.Length];
					var widLadna = new float[proto.Length];
					for (int i = 0; i < proto.Length; i++)
					{
						promien[i] = float.PositiveInfinity; widLadna[i] = float.PositiveInfinity;
						var pf = proto[i].prefab;
						var lg = pf != null ? pf.GetComponent<LODGroup>() : null;
						if (lg == null) continue;
						var lods = lg.GetLODs();
						if (lods.Length == 0) continue;
						// Prototype reach = world size of its LODGroup over the last LOD's screen
						// height; prototypes without a LODGroup or LODs keep infinity and go to
						// the last class.
						var S = lods[lods.Length - 1].screenRelativeTransitionHeight;
						var sc2 = pf.transform.lossyScale;
						float cala = lg.size * Mathf.Max(Mathf.Abs(sc2.x), Mathf.Max(Mathf.Abs(sc2.y), Mathf.Abs(sc2.z)));
						if (S > 1e-5f && cala > 0.01f) promien[i] = cala / S;
						if (cala > 0.01f) widLadna[i] = cala;
					}
					var te = new Teren { t = t, td = td, pelne = pelne, baza = new float[pelne.Length], krzew = new bool[pelne.Length] };
					for (int i = 0; i < pelne.Length; i++)
					{
						int p = pelne[i].prototypeIndex;
						float r = p >= 0 && p < promien.Length ? promien[p] : float.PositiveInfinity;
						te.baza[i] = float.IsInfinity(r) ? r : r * Mathf.Max(pelne[i].widthScale, pelne[i].heightScale);
						// A tree counts as a bush when prefab size times its height scale is under
						// KrzewWys, e.g. 4 m × 1.2 = 4.8 m.
						te.krzew[i] = krzUzyte > 0f && p >= 0 && p < widLadna.Length && widLadna[p] * pelne[i].heightScale < KrzewWys;
						if (te.krzew[i]) krzewow++;
					}
					tereny.Add(te);
					// The largest factor over all terrains is used for every tree.
					kMax = Mathf.Max(kMax, Wspolczynnik(kam, t, out fovUzyte));
					rMax = Mathf.Max(rMax, t.treeDistance);
				}
			if (tereny.Count == 0)
			{
				UnityEngine.Debug.Log("[drzewa-zasieg] " + routeId + ": brak terenów z co najmniej " + min + " drzewami, bez zmian");
				return;
			}
			rMax = ZSufitem(Koniec(rMax, kam));
			// The nearest class is at least shadow distance + 60 m, capped by rMax.
			UstalKlasy(kMax, Mathf.Min(ZasiegCieni() + 60f, rMax), rMax);
			int wSumie = 0, pol = 0; var ile = new int[klasy.Length];
			foreach (var te in tereny) { Podziel(te, bok, ile); wSumie += te.pelne.Length; pol += te.pola.Count; }
			jest = true;
			ostPoz = kam ? kam.transform.position : Vector3.zero;
			// Pierwsza ocena od punktu startu trasy, nie od kamery.
			if (path != null && path.TotalLength > 1f) { path.Sample(Mathf.Min(12f, path.TotalLength - 1f), out var p0, out _); ostPoz = p0; }
			Ocen(ostPoz, true);
			int w = 0; foreach (var te in tereny) w += te.wTerenie;
			var o = new StringBuilder();
			for (int i = 0; i < klasy.Length; i++) if (ile[i] > 0) o.AppendFormat("{0:F0} m {1} · ", klasy[i], ile[i]);
			UnityEngine.Debug.Log("[drzewa-zasieg] " + routeId + $": drzew {wSumie} w {tereny.Count} terenach, pól {pol} po {bok:F0} m; " +
				"zasięgi (ile drzew): " + o + $"lodBias {QualitySettings.lodBias:F2}, kąt {fovUzyte:F0}°, " +
				$"cienie {ZasiegCieni():F0} m; " + (krzUzyte > 0f ? $"krzewów (niższych niż {KrzewWys:F0} m) {krzewow}, teren trzyma je do {krzUzyte:F0} m od kamery; " : "") +
				$"teraz w terenie {w} ({100f*w/Mathf.Max(wSumie,1):F0} %), {(Time.realtimeSinceStartup-t0)*1000f:F0} ms");
		}

		private void Podziel(Teren te, float bok, int[] ileWKlasie)
		{
			te.pola.Clear();
			var z = te.t.transform.position;
			var rozmiar = te.td.size;
			var slownik = new Dictionary<long, List<int>[]>();
			for (int i = 0; i < te.pelne.Length; i++)
			{
				var p = te.pelne[i].position;
				// Positions are normalised 0..1 within the terrain. Example: 1000 m terrain, bok
				// 200, x 0.55 → 550 / 200 = 2.75 → column 2, spanning 400..600 m from the terrain
				// origin.
				int a = Mathf.FloorToInt(p.x * rozmiar.x / bok), b = Mathf.FloorToInt(p.z * rozmiar.z / bok);
				// Column goes in the high 32 bits and row in the low 32, unpacked the same way
				// when the cells are built below.
				long klucz = ((long)a << 32) ^ (uint)b;
				// Only cells holding at least one tree become Pole objects; their masks start at
				// zero, so nothing is in the terrain until Ocen runs.
				if (!slownik.TryGetValue(klucz, out var d)) { slownik[klucz] = d = new List<int>[klasy.Length]; }
				int k = Klasa(te.baza[i], te.krzew[i]);
				(d[k] ?? (d[k] = new List<int>())).Add(i);
				if (ileWKlasie != null) ileWKlasie[k]++;
			}
			foreach (var par in slownik)
			{
				int a = (int)(par.Key >> 32), b = (int)(uint)(par.Key & 0xffffffff);
				var pole = new Pole { x0 = z.x + a * bok, z0 = z.z + b * bok, wgKlasy = new int[klasy.Length][] };
				pole.x1 = pole.x0 + bok; pole.z1 = pole.z0 + bok;
				for (int k = 0; k < klasy.Length; k++) pole.wgKlasy[k] = par.Value[k] != null ? par.Value[k].ToArray() : null;
				te.pola.Add(pole);
			}
			te.doPodmiany = true;
		}

		private void Ocen(Vector3 poz, bool odRazu)
		{
			float hist = Mathf.Max(0f, V("hist", 40f));
			foreach (var te in tereny)
			{
				if (!te.td) continue;
				foreach (var pole in te.pola)
				{
					// Ground-plane distance from the point to the nearest edge of the cell, zero
					// when the point is inside.
					float dx = poz.x < pole.x0 ? pole.x0 - poz.x : poz.x > pole.x1 ? poz.x - pole.x1 : 0f;
					float dz = poz.z < pole.z0 ? pole.z0 - poz.z : poz.z > pole.z1 ? poz.z - pole.z1 : 0f;
					float d = Mathf.Sqrt(dx * dx + dz * dz);
					int m = pole.maska;
					for (int k = 0; k < klasy.Length; k++)
						if (pole.wgKlasy[k] != null)
						{
							// A class switches on at its range but off only beyond range + hist;
							// with 273 m and the default 40, at 290 m the bit keeps its state and
							// at 320 m it clears.
							if (d <= klasy[k]) m |= 1 << k;
							else if (d > klasy[k] + hist) m &= ~(1 << k);
						}
					if (m != pole.maska) { pole.maska = m; te.doPodmiany = true; }
				}
				// In immediate mode every changed terrain is swapped now; otherwise Update swaps
				// one per frame.
				if (odRazu && te.doPodmiany) Podmien(te);
			}
			ocenaCzeka = !odRazu;
		}
		private void Podmien(Teren te)
		{
			te.doPodmiany = false;
			int n = 0;
			foreach (var pole in te.pola)
				for (int k = 0; k < klasy.Length; k++)
					if ((pole.maska & 1 << k) != 0 && pole.wgKlasy[k] != null) n += pole.wgKlasy[k].Length;
			// Counted first so the array is allocated once at its exact size, then filled from
			// pelne in cell and class order.
			var nowe = new TreeInstance[n];
			int j = 0;
			foreach (var pole in te.pola)
				for (int k = 0; k < klasy.Length; k++)
					if ((pole.maska & 1 << k) != 0 && pole.wgKlasy[k] != null)
						foreach (int i in pole.wgKlasy[k]) nowe[j++] = te.pelne[i];
			var sw = Stopwatch.StartNew();
			// false keeps stored positions instead of snapping them to the heightmap.
			te.td.SetTreeInstances(nowe, false);
			sw.Stop();
			podmian++; podmianMs += sw.Elapsed.TotalMilliseconds;
			if (V("log", 0f) > 0.5f) UnityEngine.Debug.Log("[drzewa-zasieg] " + te.t.name + $": w terenie {te.wTerenie} → {n} z {te.pelne.Length} drzew, podmiana {sw.Elapsed.TotalMilliseconds:F2} ms");
			te.wTerenie = n;
		}

		private void Update()
		{
			if (!jest) return;
			// While there is no main camera, it is looked up once per second of unscaled time.
			if (!kam) { if ((kamT -= Time.unscaledDeltaTime) > 0f) return; kamT = 1f; kam = Camera.main; if (!kam) return; }
			float baza = 0f, tRMax = 0F, fov = fovUzyte;
			foreach (var te in tereny) if (te.t) { baza = Mathf.Max(baza, Wspolczynnik(kam, te.t, out fov)); tRMax = Mathf.Max(tRMax, te.t.treeDistance); }
			tRMax = ZSufitem(Koniec(tRMax, kam));
			float tRMin = Mathf.Min(ZasiegCieni() + 60f, tRMax);
			// Rebuild only when the factor or a range grows by more than 3%; taking maxima with
			// the old values means classes only widen.
			if (baza > kUzyte * 1.03f || tRMax > rMaxUzyte * 1.03f || tRMin > rMinUzyte * 1.03f)
			{
				// zasięgi urosły: klasy i pola od nowa
				float cz0 = Time.realtimeSinceStartup;
				if (krzUzyte > 0f) krzUzyte = Mathf.Max(krzUzyte, KrzewyGranica);
				UstalKlasy(Mathf.Max(baza, kUzyte), Mathf.Max(tRMin, rMinUzyte), Mathf.Max(tRMax, rMaxUzyte));
				fovUzyte = fov;
				foreach (var te in tereny) if (te.td) Podziel(te, Bok(), null);
				Ocen(kam.transform.position, true);
				ostPoz = kam.transform.position;
				UnityEngine.Debug.Log("[drzewa-zasieg] " + trasa + $": zasięgi od nowa (lodBias {QualitySettings.lodBias:F2}, kąt {fov:F0}°, koniec {rMaxUzyte:F0} m, cienie {tRMin - 60f:F0} m), " +
					$"{(Time.realtimeSinceStartup-cz0)*1000f:F0} ms");
				return;
			}
			var poz = kam.transform.position;
			float poszedl = new Vector2(poz.x - ostPoz.x, poz.z - ostPoz.z).magnitude;
			// Re-evaluate after "ruch" metres of horizontal movement (default 20, at least 1); a
			// jump over 150 m swaps every changed terrain at once instead of one per frame.
			if (poszedl >= Mathf.Max(1f, V("ruch", 20f)))
			{
				ostPoz = poz;
				Ocen(poz, poszedl > 150f);
			}
			// Swaps at most one terrain per frame and keeps the flag set while others still wait.
			if (ocenaCzeka)
			{
				ocenaCzeka = false;
				bool jedno = false;
				foreach (var te in tereny)
					if (te.doPodmiany && te.td)
					{
						if (!jedno) { Podmien(te); jedno = true; } else ocenaCzeka = true;
					}
			}
		}

		// ---- próba podmiany ------------------------------------------------------------
		public static bool ProbaChciana => inst != null && inst.jest && V("test", 0f) > 0.5f;
		/// <summary>
		/// Does nothing unless terrains are held; ProbaChciana reads the "test" key to decide
		/// whether to run it.
		/// </summary>
		public static IEnumerator ProbaPodmiany()
		{
			if (inst != null && inst.jest) yield return inst.Proba();
		}
		// Mierzy czas podmiany i klatek wokół niej, zapisuje cztery zrzuty ekranu i porównuje je piksel po pikselu.
		private IEnumerator Proba()
		{
			// Waits 30 frames to settle, then records 10 frame times whose median is logged as the
			// usual frame.
			int i = 0; while (i++ < 30) yield return null;
			var przed = new List<float>();
			i = 0; while (i++ < 10) { yield return null; przed.Add(Time.unscaledDeltaTime * 1000f); }
			przed.Sort();
			var zegar = Stopwatch.StartNew();
			int n = 0;
			foreach (var te in tereny) { if (te.td) { Podmien(te); n += te.wTerenie; } }
			zegar.Stop();
			var po = new float[5];
			i = 0; while (i++ < 5) { yield return null; po[i - 1] = Time.unscaledDeltaTime * 1000f; }
			i = 0; while (i++ < 30) yield return null;
			var koniec = new WaitForEndOfFrame();
			yield return koniec;
			var tlo = ScreenCapture.CaptureScreenshotAsTexture();
			i = 0; while (i++ < 5) yield return null;
			yield return koniec;
			var tPrzed = ScreenCapture.CaptureScreenshotAsTexture();
			// Rewrites each list from the current masks: tPrzed against tPo1 shows what a swap
			// does to the image, while tlo against tPrzed measures change with no swap.
			foreach (var te in tereny) if (te.td) Podmien(te);
			yield return koniec;
			var tPo1 = ScreenCapture.CaptureScreenshotAsTexture();
			i = 0; while (i++ < 4) yield return null;
			yield return koniec;
			var tPo6 = ScreenCapture.CaptureScreenshotAsTexture();
			float ib = Roznica(tlo, tPrzed), ip = Roznica(tPrzed, tPo1), ia = Roznica(tPo1, tPo6);
			string dir = Application.persistentDataPath;
			var tex = new[] { tlo, tPrzed, tPo1, tPo6 };
			var nazwy = new[] { "0-tlo", "1-przed", "2-po1", "3-po6" };
			for (int j = 0; j < tex.Length; j++)
			{
				// Written to persistentDataPath under fixed names, so each run overwrites the
				// previous one; the textures are destroyed once saved.
				File.WriteAllBytes(Path.Combine(dir, "drzewa-zasieg-proba-" + nazwy[j] + ".png"), tex[j].EncodeToPNG());
				Destroy(tex[j]);
			}
			UnityEngine.Debug.Log($"[drzewa-zasieg] próba podmiany: {tereny.Count} terenów, {n} drzew, wywołania {zegar.Elapsed.TotalMilliseconds:F2} ms; " +
				$"klatka zwykle {przed[przed.Count / 2]:F1} ms, po podmianie {po[0]:F1} / {po[1]:F1} / {po[2]:F1} / {po[3]:F1} / {po[4]:F1} ms; " +
				$"obraz (pikseli różnych o ponad 24 poziomy): 6 klatek bez podmiany {ib:F3} %, klatka przed wobec pierwszej po podmianie {ip:F3} %, pierwsza wobec szóstej po podmianie {ia:F3} %");
		}
		private static float Roznica(Texture2D a, Texture2D b)
		{
			var pa = a.GetPixels32(); var pb = b.GetPixels32();
			// Returns -1 for differing sizes or empty captures. Example: 2,074 differing pixels
			// out of 1920×1080 = 2,073,600 gives about 0.100%.
			if (pa.Length != pb.Length || pa.Length == 0) return -1f;
			int r = 0;
			for (int j = 0; j < pa.Length; j++)
			{
				// A pixel counts when its largest RGB channel difference exceeds 24; alpha is
				// ignored.
				int d = Mathf.Max(Mathf.Abs(pa[j].r - pb[j].r), Mathf.Max(Mathf.Abs(pa[j].g - pb[j].g), Mathf.Abs(pa[j].b - pb[j].b)));
				if (d > 24) r++;
			}
			return 100f * r / pa.Length;
		}
	}

	}
