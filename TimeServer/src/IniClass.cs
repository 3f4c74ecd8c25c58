using System;
using System.IO;

namespace TimeServer
{
    /// <summary>
    /// Liest die Einstellungen aus der Config.ini im aktuellen Verzeichnis
    /// </summary>
    internal class IniClass
    {
        private string path = Path.Combine(Environment.CurrentDirectory, "Config.ini");

        /// <summary>
        /// Gibt den Wert von key unter [section] an; "" wenn die Datei oder der Schlüssel fehlt
        /// </summary>
        public string IniReadValue(string section, string key)
        {
            if (!File.Exists(path)) return "";
            bool inSection = false;
            foreach (string zeile in File.ReadAllLines(path))
            {
                string line = zeile.Trim();
                if (line.StartsWith("["))
                {
                    inSection = line.Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase);
                }
                else if (inSection && line.Contains("="))
                {
                    string[] split = line.Split(new[] { '=' }, 2);
                    if (split[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) return split[1].Trim();
                }
            }
            return "";
        }
    }
}
