using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using TimeServerLibrary;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Spricht wie der Client mit dem Server: jede Nachricht der Bibliothek als Base64 mit einem Zeilenende
    /// </summary>
    internal sealed class Verbindung : IDisposable
    {
        private readonly TcpClient client;
        private readonly StreamReader reader;

        /// <summary>
        /// Meldet sich an und wartet auf die eigene Begrüßung, damit später Verbundene sie nicht erhalten
        /// </summary>
        public Verbindung(int port, string loginName)
        {
            client = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 20000 };
            reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            Sende(new LoginNachricht { LOGIN_NAME = loginName });
            Assert.Equal(loginName + " hat den Chat betreten.", Empfange<PublicNachricht>().nachricht);
        }

        public void Schreibe(string text)
        {
            byte[] daten = Encoding.UTF8.GetBytes(text);
            client.GetStream().Write(daten, 0, daten.Length);
        }

        public void Sende(object nachricht)
        {
            Schreibe(NachrichtenSerializer.SerializeObject(nachricht) + "\n");
        }

        /// <summary>
        /// Liest die nächste Nachricht, die vom Typ T sein muss; Herzschläge werden übergangen, außer sie sind gesucht
        /// </summary>
        public T Empfange<T>()
        {
            object nachricht;
            do nachricht = NachrichtenSerializer.DeserializeObject(reader.ReadLine());
            while (nachricht is HeartBeatNachricht && typeof(T) != typeof(HeartBeatNachricht));
            return Assert.IsType<T>(nachricht);
        }

        public void Dispose()
        {
            client.Close();
        }
    }
}
