using System;

namespace GarvoRia
{
    // Surowa wiadomość serwera świata przekazana przez mostek ("worldmsg"); json = wewnętrzny komunikat.
    [Serializable]
    public class WorldRawMsg
    {
        public string json;
    }
}
