using System;

namespace GarvoRia
{
    // Odpowiedź mostka po wysłaniu mety etapu; json = EvFinishResp z serwera.
    [Serializable]
    public class EvFinishMsg
    {
        public int ok;
        public string eventId;
        public string reason;
        public string error;
        public string json;
    }
}
