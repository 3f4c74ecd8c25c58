using System;

namespace TimeServerLibrary
{
    /// <summary>
    /// Like PublicNachricht, but Empfänger_ID chooses the receiving user.
    /// </summary>
    [Serializable]
    public class PrivateNachricht
    {
        /// <summary>
        /// Null when no file is attached; the message text alone is sent then.
        /// </summary>
        public byte[] fileContent;

        /// <summary>
        /// Gibt die Nachricht an
        /// </summary>
        public string Nachricht = "";

        /// <summary>
        /// Gibt die Schriftfarbe des Client's an von welchen es ankam
        /// </summary>
        public ConsoleColor fontColor = ConsoleColor.Gray;

        /// <summary>
        ///  Gibt die ID des Empfängers an
        /// </summary>
        public int Empfänger_ID = 0;

        /// <summary>
        ///  Gibt den Namen Des Versenders an
        /// </summary>
        public string VERSENDER_NAME = "";

        /// <summary>
        /// Gibt die ID des Versenders an
        /// </summary>
        public int VERSENDER_ID = 0;

        /// <summary>
        /// File Type
        /// </summary>
        public string fileType = "";

        /// <summary>
        /// Name of the attached file; empty when nothing is attached.
        /// </summary>
        public string filename = "";
    }
}
