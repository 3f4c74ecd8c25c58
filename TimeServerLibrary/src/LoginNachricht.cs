using System;

namespace TimeServerLibrary
{
    /// <summary>
    /// Sent at login; both fields default to empty strings, never null.
    /// </summary>
    [Serializable]
    public class LoginNachricht
    {
        /// <summary>
        /// Gibt den Login name des Users an
        /// </summary>
        public string LOGIN_NAME = "";

        /// <summary>
        /// Gibt den Namen des PCs an, von dem aus der Login getätigt wird
        /// </summary>
        public string PC_NAME = "";
    }
}
