/*
 * Runs one client session over TCP. Connect asks for host:port until a socket opens, starts the
 * receive thread, sends the login, starts the console input thread and arms the heartbeat timer,
 * in that order. Both directions carry objects serialized by NachrichtenSerializer as UTF-8 lines
 * ending in a newline. The receive thread handles each incoming object by its exact type, echoes
 * heartbeats back and saves file attachments. The _connected flag is shared by the Program loop,
 * both threads, the timer and Disconnect, and clearing it ends the session.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Collections.Generic;
using TimeServerLibrary;
using System.IO;
using System.Timers;

namespace TimeClient
{
    class ServerConnection
    {
        private TcpClient _connection;
        private NetworkStream inStream = null;
        private Thread sendeThread;
        private Thread empfangsThread;

        /// <summary>
        /// Public so Program can see when to ask for a new login; written by Connect, the timer,
        /// the receive thread and Disconnect.
        /// </summary>
        public bool _connected = false;
        private string loginName = "";

        /// <summary>
        /// Fires every 10000 ms, twice the server's heartbeat period; the server must deliver a
        /// heartbeat between two ticks or the connection is dropped, so loss is detected within
        /// about 20 seconds.
        /// </summary>
        private System.Timers.Timer heartbeatTimer = new System.Timers.Timer(10000);
        /// <summary>
        /// Set by every received heartbeat and at connect, and cleared by each timer tick, so it
        /// records whether a heartbeat came since the last tick.
        /// </summary>
        private bool heartbeatReceived = true;


        /// <summary>
        /// Received attachments are written here; Program creates the folder at startup.
        /// </summary>
        private string filesDirectory = Path.Combine(Environment.CurrentDirectory, "files");

        public ServerConnection()
        {
            // Attached once in the constructor, so later Connect calls reuse the same timer
            // without adding a second handler.
            heartbeatTimer.Elapsed += HeartbeatTimer_Elapsed;            
        }

        /// <summary>
        /// Runs on a timer thread: a tick that finds the flag set only clears it, and a tick that
        /// finds it still cleared closes the socket, clears _connected and stops the timer.
        /// </summary>
        private void HeartbeatTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            //resultatlose Pingchecks
            if (!heartbeatReceived)
            {
                _connection.Close();
                _connected = false;
                heartbeatTimer.Enabled = false;
                Console.WriteLine("Verbindung zum Server verloren!");
            }
            else
            {
                heartbeatReceived = false;
            }
        }

        public void Connect(string username)
        {
            TcpClient client = new TcpClient();
            LoginNachricht loginNachricht;
            do
            {
                Console.WriteLine("Ziel eingeben (IPv4:PORT):");
                string ziel = Console.ReadLine();
                string[] split = ziel.Split(':');
                if (split.Length == 2)
                {
                    string ip = split[0];
                    if (int.TryParse(split[1], out int port))
                    {
                        try
                        {
                            client.Connect(ip, port);
                            _connected = true;
                        }
                        catch (Exception e)
                        {
                            // A failed connect prints the error, and the loop asks for another
                            // target.
                            Console.WriteLine(e.Message);
                        }
                    }
                }
            } while (!_connected);

            heartbeatReceived = true;
            _connection = client;
            // The stream must be set before the SendData call below, which writes to inStream.
            inStream = client.GetStream();

            
            // The receiver starts before the login is sent, so replies to the login are read.
            empfangsThread = new Thread(Empfange);
            empfangsThread.Start();

            //Login
            loginName = username;
            loginNachricht = new LoginNachricht { LOGIN_NAME = username, PC_NAME = System.Environment.MachineName };
            SendData(loginNachricht);
            Console.WriteLine("Verbunden!");
            

            sendeThread = new Thread(Eingabe);
            sendeThread.Start();

            heartbeatTimer.Enabled = true;
            // Set again after the timer is armed, so the first tick only clears it instead of
            // dropping the connection.
            heartbeatReceived = true;
        }
                               
        /// <summary>
        /// Reads one console line per pass while connected and turns it into a private, disconnect
        /// or public message.
        /// </summary>
        private void Eingabe()
        {
            while (_connected)
            {
                //Kommandozeileneingabe
                Console.WriteLine("Nachricht senden:");
                string nachricht = Console.ReadLine();
                bool send = true;
                object o = null;
                if (nachricht.StartsWith("/w"))
                {
                    string[] split = nachricht.Split(' ');
                    if (split.Length < 3)
                    {
                        Console.WriteLine("Ungültige Syntax /w <VerbindungsID> <Nachricht>");
                        send = false;
                    }
                    else if (int.TryParse(split[1], out int id))
                    {
                        // Substring skips "/w", two spaces and the id: for "/w 12 hallo" the start
                        // is 4 + 2 = 6, giving "hallo".
                        o = new PrivateNachricht() { Nachricht = nachricht.Substring(4 + split[1].Length), Empfänger_ID = id, VERSENDER_NAME = loginName };
                    }
                    else
                    {
                        Console.WriteLine("Ungültige Syntax /w <VerbindungsID> <Nachricht>");
                        send = false;
                    }
                }
                else if (nachricht.Equals("exit"))
                {
                    // SendData calls Disconnect after writing this message, which ends the
                    // session.
                    o = new DisconnectNachricht();
                    Console.ForegroundColor = ((DisconnectNachricht)o).FontColor;


                }
                else
                {
                    o = new PublicNachricht() { nachricht = nachricht, VERSENDER_NAME = loginName };
                    // "-f" anywhere in the text asks for an attachment; the text is sent either
                    // way, with or without the file.
                    if(nachricht.Contains("-f"))
                    {
                        // Splits from "-f" onward: for "hi -f a.txt" split is ["-f", "a.txt"] and
                        // the path is "a.txt".
                        string[] split = nachricht.Substring(nachricht.IndexOf("-f")).Split(' ');
                        if (split.Length >= 2)
                        {
                            string filepath = split[1].Replace("\"", "");
                            if (File.Exists(filepath))
                            {
                                // Removes "-f a.txt" from the text, so "hi -f a.txt" is sent as
                                // "hi ".
                                nachricht = nachricht.Replace(split[0] + " " + split[1], "");
                                ((PublicNachricht)o).nachricht = nachricht;
                                try
                                {
                                    byte[] file = File.ReadAllBytes(filepath);
                                    ((PublicNachricht)o).fileContent = file;
                                    ((PublicNachricht)o).fileType = Path.GetExtension(filepath);
                                    ((PublicNachricht)o).filename = filepath;
                                }
                                catch (Exception e)
                                {
                                    // If reading fails, the message still goes out without file
                                    // content.
                                    Console.WriteLine(e.Message);
                                }
                            }
                            else
                            {
                                Console.WriteLine("Die Datei {0} konnte nicht gefunden werden", filepath);
                            }
                        }
                        else
                        {
                            Console.WriteLine("Format für Dateiübertragung ungültig. -f <Datei>");
                        }
                    }
                }
                // send is false only after bad /w syntax; every other line is sent.
                if(send)
                {
                    SendData(o);
                }
            }
        }
                
        
        /// <summary>
        /// Polls the socket and reads up to the newline that ends each message, waiting for the
        /// rest once a message has begun, so each message is decoded whole and alone.
        /// </summary>
        private void Empfange()
        {
            while(_connected)
            {   
                try
                {
                    // A new buffer per pass, so each message is decoded on its own.
                    List<byte> empfangen = new List<byte>();
                    // When nothing is waiting and no message has begun, the loop is skipped and
                    // the empty buffer is ignored below, so the outer loop keeps polling.
                    while ((_connection.Available > 0 || empfangen.Count > 0) && _connection.Connected)
                    {
                        byte[] b = new byte[1];
                        // Reads one byte per call up to the newline; a closed socket gives 0 bytes.
                        if (_connection.Client.Receive(b, 0, 1, SocketFlags.None) == 0 || b[0] == '\n') break;
                        empfangen.AddRange(b);

                    }            
                    string message = Encoding.UTF8.GetString(empfangen.ToArray());
                    // Skips blank input, such as the empty buffer of a pass with no data.
                    if (!string.IsNullOrWhiteSpace(message))
                    {
                        object o = NachrichtenSerializer.DeserializeObject(message);
                        bool write = true;

                        // Compares exact types, so a subclass of these messages matches none of
                        // the branches.
                        if (o.GetType() == typeof(PublicNachricht))
                        {
                            PublicNachricht n = o as PublicNachricht;
                            Console.ForegroundColor = n.fontColor;
                            if (!string.IsNullOrWhiteSpace(n.VERSENDER_NAME))
                                message = n.VERSENDER_NAME + ": " + n.nachricht;
                            else
                                message = n.nachricht;
                            
                            if(n.fileContent != null)
                            {
                                try
                                {
                                    // GetFileName drops the sender's folders, so the file lands
                                    // directly in the files folder and replaces any file with the
                                    // same name.
                                    File.WriteAllBytes(Path.Combine(filesDirectory, Path.GetFileName(n.filename)), n.fileContent);
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine(e.Message);
                                }
                            }
                        }
                        else if (o.GetType() == typeof(PrivateNachricht))
                        {
                            PrivateNachricht x = o as PrivateNachricht;
                            if (!string.IsNullOrWhiteSpace(x.VERSENDER_NAME))
                                message = x.VERSENDER_NAME + ": " + x.Nachricht;
                            else
                                message = x.Nachricht;

                            // Private messages are shown in red; public ones use the colour they
                            // carry.
                            Console.ForegroundColor = ConsoleColor.Red;
                        }
                        else if (o.GetType() == typeof(KickNachricht))
                        {
                            message = ((KickNachricht)o).Nachricht;
                            // A kick clears the flag and stops the timer, so the outer loop ends
                            // and the socket is closed below.
                            _connected = false;
                            heartbeatTimer.Enabled = false;
                            sendeThread.Abort();
                        }
                        else if(o.GetType() == typeof(HeartBeatNachricht))
                        {
                            write = false;
                            heartbeatReceived = true;
                            ((HeartBeatNachricht)o).empfangen = DateTime.Now;
                            // Heartbeats are not printed; each one is stamped with its receive
                            // time and sent back to the server.
                            SendData(o);
                        }
                        else
                        {
                            // Any type not matched above is handled as a DisconnectNachricht,
                            // showing the user name and text in its colour.
                            message = ((DisconnectNachricht)o).Username + " " + ((DisconnectNachricht)o).Nachricht;
                            Console.ForegroundColor = ((DisconnectNachricht)o).FontColor;
                        }
                        if(write)
                        {
                            Console.WriteLine(message);
                        }
                        // Restores the colour after every message, including heartbeats that print
                        // nothing.
                        Console.ResetColor();
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    // Any error ends the receive loop and the session.
                    _connected = false;
                }
            }
            // The receive thread closes and disposes the client when its loop ends.
            _connection.Close();
            _connection.Dispose();
        }

        /// <summary>
        /// Serializes the object as UTF-8 text ended by a newline, which Base64 never holds; the
        /// receiver reads up to it.
        /// </summary>
        private void SendData(object nachricht)
        {
            string nachrichtString = NachrichtenSerializer.SerializeObject(nachricht);
            byte[] nachrichtByte = Encoding.UTF8.GetBytes(nachrichtString + "\n");
            try
            {
                inStream.Write(nachrichtByte, 0, nachrichtByte.Length);
                // Disconnects only after the disconnect message itself has been written.
                if (nachricht.GetType() == typeof(DisconnectNachricht))
                    Disconnect();
            }
            catch (System.IO.IOException ioe)
            {
                // Only an IOException with this HResult counts as a lost connection and
                // disconnects; other IO errors are printed and the session goes on.
                if (ioe.HResult == unchecked((int)0x80131620))
                {
                    Console.WriteLine("Verbindung zum Server verloren!");
                    Disconnect();
                }
                else
                {
                    Console.WriteLine(ioe.Message);
                }
            }
            catch (Exception e)
            {
                // Any other error prints its type and waits for a key, which holds up the calling
                // thread.
                Console.WriteLine(e.GetType());
                Console.ReadKey();
            }
        }

        /// <summary>
        /// Stops the timer first so it cannot close the connection again, then closes the socket
        /// and aborts both threads, the calling thread last when called from one of them.
        /// </summary>
        private void Disconnect()
        {
            heartbeatTimer.Enabled = false;
            _connected = false;
            
            _connection.Close();
            if (Thread.CurrentThread == empfangsThread) sendeThread.Abort();
            empfangsThread.Abort();
            sendeThread.Abort();
        }
    }
}
