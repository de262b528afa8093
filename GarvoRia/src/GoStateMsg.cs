using System;

namespace GarvoRia
{
    // Odpowiedź mostka na strzał (SendGo): released == 1 — zawodnik zwolniony z aresztu na starcie.
    [Serializable]
    public class GoStateMsg
    {
        public int released;
    }
}
