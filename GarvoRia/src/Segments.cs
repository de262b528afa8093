using System;

// Odcinki na trasie — dane przychodzące z serwera (JsonUtility).
namespace GarvoRia
{
    [Serializable]
    public class SegKom
    {
        /// <summary>
        /// Text already formatted by the server; time_ms carries the same value in milliseconds.
        /// </summary>
        public string time = "";        // "m:ss,d"
        public int    time_ms;
        public string date = "";        // kiedy ustanowiony
        public string name = "";
        public bool   me;               // to MÓJ KOM
        public float  kmh;
        public int    w;                // 0 gdy brak mocy
        public float  wkg;
    }

    [Serializable]
    public class SegMe
    {
        public string time = "";
        public int    time_ms;
        public string date = "";
        /// <summary>
        /// A rank of 0 means the player has no result on this segment.
        /// </summary>
        public int    rank;             // 1-based; 0 = brak
        public float  kmh;
        public int    w;
        public float  wkg;
    }

    [Serializable]
    public class SegPodiumWpis
    {
        /// <summary>
        /// Time in milliseconds for one podium place.
        /// </summary>
        public int  ms;
        public bool me;                 // wiersz zawodnika → highlight w UI
    }

    [Serializable]
    public class SegPodium            // podium: wszech czasów / miesiąca / dnia
    {
        public bool          ok;
        /// <summary>
        /// Any of these arrays can be missing from the JSON; JsonUtility then leaves it null or
        /// empty.
        /// </summary>
        public SegPodiumWpis[] all;
        public SegPodiumWpis[] month;
        public SegPodiumWpis[] today;
    }

    [Serializable]
    public class SegDto
    {
        public string id = "";
        public string type = "";        // lap | climb | sprint
        public string name = "";
        /// <summary>
        /// start_m and end_m are route positions in metres; length_m is sent separately and is not
        /// derived here.
        /// </summary>
        public int    start_m;          // metr trasy, start odcinka
        public int    end_m;
        public int    length_m;
        public int    riders;           // ilu zapisało czas
        public float  gain_m;           // przewyższenie (climb)
        public float  grade;            // nachylenie w % (climb)
        /// <summary>
        /// JsonUtility may fill missing nested objects with defaults instead of null, so checks on
        /// kom, me and podium should also cope with empty fields.
        /// </summary>
        public SegKom kom;              // null gdy brak
        public SegMe  me;               // null gdy brak
        public SegPodium podium;        // null gdy brak
    }

    [Serializable]
    public class SegRouteResp
    {
        public string route = "";
        public string name = "";
        public int    lead_in_m;        // wstęp przed pierwszym odcinkiem
        public int    loop_m;           // długość pętli
        public bool   logged;
        /// <summary>
        /// Starts as an empty array so a response without segments does not give null on the first
        /// read.
        /// </summary>
        public SegDto[] segments = new SegDto[0];
    }

    [Serializable]
    public class SegRouteRow
    {
        public string route = "";
        public string name = "";
        public int    segments;
    }

    [Serializable]
    public class SegRoutesResp
    {
        public SegRouteRow[] routes = new SegRouteRow[0];
    }

    // Moje ostatnie przejazdy odcinków
    [Serializable]
    public class SegRideItem
    {
        public string seg_id = "";
        public string name = "";
        public string type = "";
        public int    pass;             // nr przejazdu
        public int    time_ms;
        public int    rank;
        public int    riders;
        /// <summary>
        /// Zero means this was the first recorded time, so there is nothing to compare with.
        /// </summary>
        public int    prev_best_ms;     // poprzedni rekord (0 = brak)
        public int    kom_ms;
        public int    w;
        public float  wkg;
        public float  kmh;
        public bool   pb;
        public bool   first;
    }

    [Serializable]
    public class SegRideResp
    {
        public SegRideItem[] items = new SegRideItem[0];
    }
}
