using System;

namespace TimeServerLibrary
{
    /// <summary>
    /// Default text applies unless the sender sets another one.
    /// </summary>
    [Serializable]
    public class KickNachricht
    {
        /// <summary>
        /// Gibt die Nachricht an, die der gekickte User erhält
        /// </summary>
        public string Nachricht = "Sie wurden vom Server gekickt";
    }
}
