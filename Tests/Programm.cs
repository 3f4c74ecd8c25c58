using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

// Die Programme laufen als eigene Prozesse; gleichzeitig gestartet würden sie sich die zwei Kerne streitig machen
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Startet TimeServer.exe oder TimeClient.exe unter mono in einem eigenen temporären Ordner und liest die Ausgabe zeilenweise
    /// </summary>
    internal sealed class Programm : IDisposable
    {
        public readonly string Ordner = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public readonly int Port;
        private readonly Process process;
        private readonly BlockingCollection<string> zeilen = new BlockingCollection<string>();
        private readonly List<string> ausgabe = new List<string>();

        /// <summary>
        /// Mit host wird eine Config.ini für den Server in den Ordner geschrieben; ohne port bleibt der Port darin leer
        /// </summary>
        public Programm(string exe, string host = null, int port = 0)
        {
            Directory.CreateDirectory(Ordner);
            Port = port;
            if (host != null) File.WriteAllText(Path.Combine(Ordner, "Config.ini"), "[Connection]\nHost=" + host + "\nPort=" + (port > 0 ? port.ToString() : "") + "\n");
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\"")
            {
                WorkingDirectory = Ordner,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            info.EnvironmentVariables["LANG"] = "C.UTF-8";
            process = Process.Start(info);
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) zeilen.Add(e.Data); };
            process.BeginOutputReadLine();
        }

        /// <summary>
        /// Startet den Server auf einem freien Port und wartet, bis er erreichbar ist
        /// </summary>
        public static Programm Server()
        {
            Programm server = new Programm("TimeServer.exe", "127.0.0.1", FreierPort());
            server.WarteAuf("Der Server wurde gestartet");
            return server;
        }

        public static int FreierPort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Eingabe(params string[] eingaben)
        {
            foreach (string eingabe in eingaben) process.StandardInput.WriteLine(eingabe);
        }

        /// <summary>
        /// Gibt die erste noch nicht gelesene Zeile zurück, die text enthält
        /// </summary>
        public string WarteAuf(string text)
        {
            DateTime ende = DateTime.Now.AddSeconds(20);
            string zeile;
            while (zeilen.TryTake(out zeile, (int)Math.Max(0, (ende - DateTime.Now).TotalMilliseconds)))
            {
                ausgabe.Add(zeile);
                if (zeile.Contains(text)) return zeile;
            }
            throw new TimeoutException("\"" + text + "\" nicht erhalten. Ausgabe:\n" + Ausgabe);
        }

        public string Ausgabe { get { return string.Join("\n", ausgabe); } }

        public bool Beendet()
        {
            return process.WaitForExit(20000);
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
            Directory.Delete(Ordner, true);
        }
    }
}
