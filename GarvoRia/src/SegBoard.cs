/*
 * Data shapes for a segment leaderboard: SegBoardResp holds a success flag, a rider count, a
 * separate entry for the current user and the ranked entries, and each SegBoardItem holds one
 * entry's rank, time, speed and power.
 */
namespace GarvoRia
{
    /// Wpis tabeli wyników segmentu.
    [System.Serializable]
    public class SegBoardItem
    {
        public int rank;
        public int time_ms;
        public float kmh;
        public int w;
        public float wkg;
        public bool me;
        /// <summary>
        /// The text fields start as empty strings rather than null.
        /// </summary>
        public string name = "";
        public string time = "";
        public string date = "";
    }

    /// Odpowiedź z tabelą wyników segmentu.
    [System.Serializable]
    public class SegBoardResp
    {
        public bool ok;
        public SegBoardItem me;
        public int riders;
        public bool logged;
        /// <summary>
        /// Starts as an empty array, so a new response has no entries instead of null.
        /// </summary>
        public SegBoardItem[] list = new SegBoardItem[0];
    }
}
