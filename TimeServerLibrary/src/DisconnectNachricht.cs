using System;

namespace TimeServerLibrary
{
    [Serializable]
    public class DisconnectNachricht
    {
        /// <summary>
        /// SchriftFarbe wird immer Gelb sein auf der Konsole
        /// </summary>
        public ConsoleColor FontColor
        {
            // Read-only; the color is fixed at DarkYellow and cannot be set from outside.
            get { return fontColor; }
        }
        /// <summary>
        /// Serialized as a private field, so the color still comes across the wire.
        /// </summary>
        private ConsoleColor fontColor = ConsoleColor.DarkYellow;

        /// <summary>
        /// Gibt die Nachricht an
        /// </summary>
        public string Nachricht = "hat den Chat verlassen.";

        /// <summary>
        /// Gibt das Username an welche den Chat verlässt
        /// </summary>
        public string Username = "";
    }
}
