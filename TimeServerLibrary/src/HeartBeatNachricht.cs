/*
 * Carries send and receive timestamps for a serializable heartbeat message.
 */
using System;

namespace TimeServerLibrary
{
    [Serializable]
    public class HeartBeatNachricht
    {
        public DateTime gesendet = new DateTime();
        public DateTime empfangen = new DateTime();
    }
}
