using System;

namespace TimeServerLibrary
{
    [Serializable]
    public class PublicNachricht
    {
        /// <summary>
        /// Null when no file is attached; fileType and filename then stay empty.
        /// </summary>
        public byte[] fileContent;

        /// <summary>
        /// Gibt die Nachricht an
        /// </summary>
        public string nachricht = "";

        /// <summary>
        /// Gibt die Schriftfarbe des Client's an von welchen es ankam
        /// </summary>
        public ConsoleColor fontColor = ConsoleColor.Gray;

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
