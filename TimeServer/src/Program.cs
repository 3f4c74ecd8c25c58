/*
 * Runs a TCP chat server driven by console commands. Main reads the port and host from the ini
 * file, checks that no active TCP listener already uses the port and that a network is available,
 * then starts the listener and a background thread running Run. Run accepts clients, wraps each in
 * a ServerThread with an increasing connection ID and adds it to the shared list threads. The main
 * thread then loops over console commands that read or act on that list. ServerThread instances
 * call back into SendMessage to broadcast or to deliver to one ID, and leave the list through the
 * ClientDisconnected event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;
using TimeServerLibrary;

namespace TimeServer
{
    class Program
    {
        private static TcpListener listener = null;
        /// <summary>
        /// Wrapped as synchronized because the accept thread and disconnect handlers change it
        /// while the console thread and SendMessage walk it; readers iterate a ToArray snapshot so
        /// a concurrent Add or Remove cannot disturb their loop.
        /// </summary>
        private static ArrayList threads = ArrayList.Synchronized(new ArrayList());
        /// <summary>
        /// Stays 8080 when the ini value is missing or not an integer.
        /// </summary>
        private static int _port = 8080;
        /// <summary>
        /// Must parse as an IP address when the listener is created; any other value throws there
        /// and Main exits with a message.
        /// </summary>
        static private string _host = "";
        static private IniClass inifile = new IniClass();
        private static DateTime serverStarted;
        /// <summary>
        /// Used both to flag unknown input and as the help listing; matching is case-insensitive
        /// through ToLower.
        /// </summary>
        static private string[] commands = { "send", "kick", "stop", "uptime", "help", "list" };

        /// <summary>
        /// Next ID to hand out, starting at 1, so 0 never names a live client and the kick prompt
        /// can treat values of 0 or below as no choice.
        /// </summary>
        private static int verbindungsID = 1;

        static void Main(string[] args)
        {
            if (int.TryParse(inifile.IniReadValue("Connection", "Port"), out int port)) _port = port;
            _host = inifile.IniReadValue("Connection", "Host");
            if (IsPortAvailable() && HatNetzwerkKarte())
            {
                try
                {
                    IPAddress addr = IPAddress.Parse(_host);
                    listener = new TcpListener(addr, _port);
                    listener.Start();

                }
                catch (Exception)
                {
                    Console.WriteLine("Der Server konnte unter der Adresse {0} nicht gestartet werden. Prüfen Sie die Einstellungen in der Config.ini Datei." + 
                        Environment.NewLine + "Drücken Sie eine beliebige Taste zum beenden...", _host);
                    Console.ReadKey();
                    return;
                }
                // Taken after the listener has started; uptime subtracts this from the current
                // time.
                serverStarted = DateTime.Now;
                Console.WriteLine("{0} - Der Server wurde gestartet und ist unter folgender Adresse erreichbar {1}:{2}", serverStarted, _host, _port);
                // AcceptTcpClient blocks, so accepting runs on its own thread and the console loop
                // stays responsive.
                Thread thread = new Thread(Run);
                thread.Start();
                string command = "";
                while (!command.ToLower().Equals("stop"))
                {
                    // End of console input yields null, which is treated as stop.
                    command = Console.ReadLine() ?? "stop";
                    // Unknown commands are reported and then match none of the branches below.
                    if (!commands.Contains(command.ToLower())) Console.WriteLine("Unbekannter Befehl: " + command);
                    if (command.ToLower().Equals("list")) { ListConnected(); }
                    else if (command.ToLower().Equals("kick"))
                    {
                        ListConnected();
                        Console.WriteLine("Geben Sie die Verbindungs-ID des zu kickenenden Clienten ein" +
                            "{0}Um zum Hauptmenü zurückzukehren geben sie exit ein", Environment.NewLine);
                        string input = "";
                        // Repeats until exit is typed. Input that is not a number parses to 0 and
                        // is ignored; typing 3 kicks the client whose ID is 3 if it is connected,
                        // otherwise prints an error.
                        do
                        {
                            int VerbindungsID;
                            input = Console.ReadLine() ?? "exit";
                            int.TryParse(input, out VerbindungsID);
                            if (VerbindungsID > 0 && !input.Equals("exit"))
                            {
                                IEnumerable<ServerThread> result = threads.ToArray().Cast<ServerThread>().Where(client => (client.VerbindungsID == VerbindungsID));

                                // IDs come from a counter that is only incremented, so the match
                                // count is 0 or 1.
                                if (result.Count() == 1) result.First<ServerThread>().Kick();
                                else Console.WriteLine("Ungültige Verbindungs-ID!");
                            }
                        } while (!input.Equals("exit"));
                    }
                    else if (command.ToLower().Equals("send"))
                    {
                        string input = "";
                        // Every line other than exit is broadcast to all clients as a public
                        // message from [SERVER] in dark green.
                        do
                        {
                            Console.WriteLine("Nachricht Eingeben:");
                            input = Console.ReadLine() ?? "exit";
                            if (!input.Equals("exit"))
                            {
                                PublicNachricht nachricht = new PublicNachricht()
                                {
                                    nachricht = input,
                                    VERSENDER_NAME = "[SERVER]",
                                    fontColor = ConsoleColor.DarkGreen
                                };
                                SendMessage(nachricht);
                            }

                        } while (!input.Equals("exit"));
                    }
                    else if (command.ToLower().Equals("uptime"))
                    {
                        // Printed in TimeSpan's default form, for example 1.02:03:04.5000000 for
                        // one day, two hours, three minutes and 4.5 seconds.
                        TimeSpan time = DateTime.Now - serverStarted;
                        Console.WriteLine(time);
                    }
                    else if (command.ToLower().Equals("help"))
                    {
                        Console.WriteLine("Verfügbare Befehle:");
                        foreach (string hilfe in commands)
                        {
                            Console.WriteLine(hilfe);
                        }
                    }
                }
                // Shutdown order: end the accept thread first so no client joins, stop the
                // listener, then tell each client to stop, silence its heartbeat and poll once a
                // second until its reader reports it is no longer running.
                thread.Abort();
                listener.Stop();
                foreach (ServerThread client in threads.ToArray())
                {
                    Console.WriteLine("Trenne Verbindung: {0} - {1}", client.IP, client.loginName);
                    client.stop = true;
                    client.heartbeatTimer.Enabled = false;
                    while (client.running) Thread.Sleep(1000);
                }
                Console.WriteLine("Der Server wurde erfolgreich heruntergefahren." +
                     "{0}Beliebige Taste drücken...", Environment.NewLine);
                Console.ReadKey();
            }
            else
            {
                Console.WriteLine("Der Port {0} wird bereits verwendet. Der Server konnte nicht gestartet werden " + 
                    "{1}Drücken Sie eine beliebige Taste zum beenden...", _port, Environment.NewLine);
                Console.ReadKey();
            }
        }

        /// <summary>
        /// Serializes once and appends a newline, the delimiter ServerThread.Run splits incoming
        /// data on. A client whose write fails disconnects itself inside Broadcast and the loop
        /// moves on.
        /// </summary>
        public static void SendMessage(object nachrichtenObject)
        {
            string nachrichtString = NachrichtenSerializer.SerializeObject(nachrichtenObject);
            foreach (ServerThread client in threads.ToArray()) /* Broadcast */
            {
                client.Broadcast(Encoding.UTF8.GetBytes(nachrichtString + "\n"));
            }
        }

        /// <summary>
        /// Returns true only when exactly one client has the ID; the caller uses false to send an
        /// error notice back to the sender.
        /// </summary>
        public static bool SendMessage(object nachrichtenObject, int VerbindungsID)
        {
            string nachrichtString = NachrichtenSerializer.SerializeObject(nachrichtenObject);

            IEnumerable<ServerThread> result = threads.ToArray().Cast<ServerThread>().Where(empfänger => (empfänger.VerbindungsID == VerbindungsID));

            if (result.Count() == 1)
            {
                result.First<ServerThread>().Broadcast(Encoding.UTF8.GetBytes(nachrichtString + "\n"));
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Prints IP, login name, ID and last heartbeat difference per client; the total is read
        /// from the live list, so it can differ from the rows if a client joins or leaves
        /// meanwhile.
        /// </summary>
        private static void ListConnected()
        {
            Console.WriteLine("Verbundene Clients");
            foreach (ServerThread client in threads.ToArray())
            {
                Console.WriteLine("{0} - Login-Name: {1} - Verbindungs-ID: {2} - Letzte Differenz: {3}", 
                    client.IP, client.loginName, client.VerbindungsID, client.heartbeatDifferenz);
            }
            Console.WriteLine("Aktuelle Verbindungen: {0}", threads.Count);
        }
        /// <summary>
        /// Has no exit of its own; Main ends this thread with Abort during shutdown.
        /// </summary>
        public static void Run()
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();

                try
                {
                    ServerThread newClient = new ServerThread(client)
                    {
                        VerbindungsID = verbindungsID
                    };
                    // Only this thread increments the counter, so IDs stay unique without locking.
                    verbindungsID++;

                    // The handler removes the client from threads, so each disconnect path leaves
                    // the list without the caller touching it.
                    newClient.ClientDisconnected += new ClientEventHandler(ClientThread_ClientDisconnected);
                    threads.Add(newClient);
                    /* erst in der Liste starten, damit der Client die eigene Begrüßung erhält */
                    newClient.mainThread.Start();
                }
                catch (Exception e)
                {
                    // Exceptions carrying the HResult the code marks as Aborted are not printed;
                    // every other failure is reported as a failed login.
                    if (e.HResult != -2146232800) /* Aborted */
                    {
                        Console.WriteLine("Login fehlgeschlagen {0}", e.Message);
                    }
                }

            }
        }

        private static void ClientThread_ClientDisconnected(object sender, ClientEventArgs e)
        {
            // ArrayList.Remove does nothing for an item already gone, so a second disconnect
            // notice for the same client is harmless.
            threads.Remove(e.Client);
        }
        /// <summary>
        /// Any active listener on this port, on any local address, counts as taken.
        /// </summary>
        private static bool IsPortAvailable()
        {
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] activeTcpListeners = ipGlobalProperties.GetActiveTcpListeners();

            foreach (IPEndPoint endpoint in activeTcpListeners)
            {
                if (endpoint.Port == _port)
                {
                    return false;
                }
            }

            return true;

        }

        private static bool HatNetzwerkKarte()
        {
            // True when the operating system reports any network connection available.
            return NetworkInterface.GetIsNetworkAvailable();
        }
    }
}
