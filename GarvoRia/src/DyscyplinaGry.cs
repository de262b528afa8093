using System;
using GarvoRia.Core;
using UnityEngine;

namespace GarvoRia
{
	/// <summary>
	/// Wybor trybu gry miedzy jazda a bieganiem - tu jest tylko trzymanie wybranego trybu.
	///
	/// Domyslny to jazda, wybor idzie do PlayerPrefs pod bramevel.sport i przezywa restart;
	/// biegnaca sesja jedzie w tym trybie, w ktorym zaczeta zostala (StartJazdy przy
	/// wejsciu na trase).
	/// </summary>
	public static class DyscyplinaGry
	{
		public const string Key = "bramevel.sport";

		private static Dyscyplina? cache;

		public static Dyscyplina Aktualna
		{
			get
			{
				// Read from PlayerPrefs only once; any value other than "run" means riding.
				if (cache == null)
					cache = PlayerPrefs.GetString(Key, "bike") == "run"
						? Dyscyplina.Bieg : Dyscyplina.Jazda;
				return cache.Value;
			}
		}

		public static bool Bieganie => Aktualna == Dyscyplina.Bieg;

		/// <summary>Wartosc do pakietu i do API: bieg to "run", jazda "bike".</summary>
		public static string Json => Bieganie ? "run" : "bike";

		public static event Action Changed;

		public static void Ustaw(Dyscyplina d)
		{
			// Choosing the same mode again does not save anything or fire Changed.
			if (cache != null && cache.Value == d) return;
			cache = d;
			PlayerPrefs.SetString(Key, d == Dyscyplina.Bieg ? "run" : "bike");
			PlayerPrefs.Save();
			UnityEngine.Debug.Log("[sport] tryb: " + (d == Dyscyplina.Bieg ? "BIEGANIE" : "JAZDA"));
			Changed?.Invoke();
		}

		public static void Przelacz() => Ustaw(Bieganie ? Dyscyplina.Jazda : Dyscyplina.Bieg);

		/// <summary>Wymuszenie trybu na czas sesji - Changed leci jak przy wyborze gracza,
		/// ale zapis w PlayerPrefs stoi.</summary>
		public static void UstawTymczasowo(Dyscyplina d)
		{
			// Overwrites only the cache; a later Ustaw with the same mode will return early
			// without saving.
			cache = d;
			Changed?.Invoke();
		}

		/// <summary>Czy biezaca jazda zaczela sie w trybie biegu.</summary>
		public static bool BiegTejJazdy { get; private set; }

		/// <summary>Zapamietuje tryb na czas biezacej jazdy.</summary>
		public static void StartJazdy()
		{
			// Captures the mode at the start, so a change during the ride does not affect this
			// flag.
			BiegTejJazdy = Bieganie;
		}

		/// <summary>"run" to bieg; brak pola sport liczy sie wedlug trybu biezacej jazdy.</summary>
		public static bool TrybBiegu(string sport) => sport == "run" || string.IsNullOrEmpty(sport) && BiegTejJazdy;
	}
}
