/*
 * Serves one connected client. Its reader thread Run collects newline-terminated UTF-8 messages,
 * deserializes them and dispatches on their exact type, using Program.SendMessage to broadcast or
 * route. A five-second timer sends heartbeats and disconnects the client if the previous one went
 * unanswered. Every disconnect goes through OnClientDisconnected, which stops the timer, clears
 * _connected, raises ClientDisconnected and closes the socket. Program's shutdown sets stop and
 * waits on running.
 */
using System;
using System.Timers;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using TimeServerLibrary;

namespace TimeServer
{
    /// <summary>
    /// The message may hold the placeholder {0}, which OnClientDisconnected replaces with the
    /// client's IP before printing.
    /// </summary>
    internal class ClientEventArgs : EventArgs
    {
        private ServerThread _client;
        private string _message;

        public ClientEventArgs(ServerThread client, string message)
        {
            _client = client;
            _message = message;
        }

        public ServerThread Client
        {
            get
            {
                return _client;
            }
        }

        public string Message
        {
            get
            {
                return _message;
            }
        }
    }


    internal delegate void ClientEventHandler(object sender, ClientEventArgs e);

    internal class ServerThread
    {
        /// <summary>
        /// Public so Program can disable it during shutdown.
        /// </summary>
        public System.Timers.Timer heartbeatTimer;
        public Thread mainThread;
        /// <summary>
        /// Set by Program's shutdown or by a failed write in Broadcast; Run reads it after each
        /// pass.
        /// </summary>
        public bool stop = false;
        /// <summary>
        /// True while Run executes; Program's shutdown polls it.
        /// </summary>
        public bool running = false;
        private TcpClient connection = null;
        /// <summary>
        /// Starts true so the first tick sends a heartbeat instead of disconnecting.
        /// </summary>
        private bool receivedInTime = true;
        public TimeSpan heartbeatDifferenz = new TimeSpan();
        public IPAddress IP = null;
        public String loginName = "";
        public string PC_NAME = "";
        /// <summary>
        /// Assigned by Program after construction.
        /// </summary>
        public int VerbindungsID = 0;


        public event ClientEventHandler ClientDisconnected;

        /// <summary>
        /// Cleared by OnClientDisconnected so the reader loop ends whichever path caused the
        /// disconnect.
        /// </summary>
        private bool _connected = true;

        public ServerThread(TcpClient connection)
        {
            this.connection = connection;

            IP = ((IPEndPoint)connection.Client.RemoteEndPoint).Address;
            mainThread = new Thread(Run);
            // Enabled immediately, so heartbeats may start before Run's thread is started.
            heartbeatTimer = new System.Timers.Timer(5000);
            heartbeatTimer.Elapsed += HeartbeatTimer_Elapsed;
            heartbeatTimer.Enabled = true;
        }

        private void HeartbeatTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // With a 5000 ms interval, a reply to the heartbeat sent on one tick must arrive
            // before the next tick, or that tick disconnects the client.
            if (receivedInTime) /* falls der Client in der letzten Zeiteinheit nicht geantowortet hat wird der Client getrennt*/
            {
                receivedInTime = false;
                HeartBeatNachricht nachricht = new HeartBeatNachricht
                {
                    gesendet = DateTime.Now
                };
                string nachrichtString = NachrichtenSerializer.SerializeObject(nachricht);
                Broadcast(Encoding.UTF8.GetBytes(nachrichtString + "\n"));
            }
            else
            {
                OnClientDisconnected(new ClientEventArgs(this, "Client {0} hat nicht rechtzeitig geantwortet"));
            }
        }

        /// <summary>
        /// The timer is closed first so no further tick fires during teardown, and the event is
        /// raised before the socket closes.
        /// </summary>
        protected virtual void OnClientDisconnected(ClientEventArgs e)
        {
            Console.WriteLine(e.Message.Replace("{0}", IP.ToString()));
            heartbeatTimer.Close();
            heartbeatTimer.Dispose();
            _connected = false; 
            if (ClientDisconnected != null) ClientDisconnected(this, e);

            connection.Close();
        }
 
        private void Run()
        {
            running = true;
            bool connected = true;
            // The inner loop only starts when bytes are waiting, but once a message has begun it
            // blocks on Receive until a newline or a closed connection, where Receive returns 0.
            while (connection.Connected & connected && _connected)
            {
                List<byte> data = new List<byte>();
                /* Liest bis zum Zeilenende jeder Nachricht; hat eine Nachricht begonnen, wird auf den Rest gewartet */
                while ((connection.Available > 0 || data.Count > 0) && connection.Connected)
                {
                    byte[] temp = new byte[1];
                    if (connection.Client.Receive(temp, 0, 1, SocketFlags.None) == 0 || temp[0] == '\n') break;
                    data.AddRange(temp);            
                }
                
                // Bytes are collected before decoding, so multibyte UTF-8 characters split across
                // reads still decode correctly; the newline is not included.
                string nachrichtString = Encoding.UTF8.GetString(data.ToArray());

                if (!string.IsNullOrWhiteSpace(nachrichtString))
                {
                    #region Einkommende Nachrichten
                    object nachricht = NachrichtenSerializer.DeserializeObject(nachrichtString);

                    // Exact type comparison, so a subclass of a listed message type falls through
                    // to the last branch.
                    if (nachricht.GetType() == typeof(LoginNachricht))
                    {
                        LoginNachricht login = nachricht as LoginNachricht;
                        this.loginName = login.LOGIN_NAME;
                        this.PC_NAME = login.PC_NAME;

                        Console.WriteLine("{0} hat sich verbunden - PC-NAME: {1}", loginName, PC_NAME);
                        PublicNachricht neuerClientNachricht = new PublicNachricht()
                        {
                            nachricht = loginName + " hat den Chat betreten.",
                            fontColor = ConsoleColor.Yellow
                        };
                        // Goes to every client in the list, including this one.
                        Program.SendMessage(neuerClientNachricht);
                    }
                    else if (nachricht.GetType() == typeof(PublicNachricht))
                    {
                        PublicNachricht publicNachricht = nachricht as PublicNachricht;
                        // Replaced with the server-assigned ID whatever the client sent.
                        publicNachricht.VERSENDER_ID = VerbindungsID;
                        Program.SendMessage(publicNachricht);
                    }
                    else if (nachricht.GetType() == typeof(PrivateNachricht))
                    {
                        PrivateNachricht privateNachricht = nachricht as PrivateNachricht;
                        privateNachricht.VERSENDER_ID = VerbindungsID;
                        // If the recipient is not connected, the same object is reused as an error
                        // notice addressed back to the sender from [SERVER].
                        if (!Program.SendMessage(privateNachricht, privateNachricht.Empfänger_ID))
                        {
                            privateNachricht.Empfänger_ID = VerbindungsID;
                            privateNachricht.VERSENDER_NAME = "[SERVER]";
                            privateNachricht.Nachricht = "Der Empfänger konnte nicht gefunden werden!";
                            Program.SendMessage(privateNachricht, VerbindungsID);
                        }
                    }
                    else if (nachricht.GetType() == typeof(HeartBeatNachricht)) /* Antwort des Client auf Hertzschlag */
                    {
                        DateTime gesendet = ((HeartBeatNachricht)nachricht).gesendet;
                        DateTime empfangen = ((HeartBeatNachricht)nachricht).empfangen;
                        // Example: sent at 12:00:00.000 and received at 12:00:00.250 in the reply
                        // gives 0.25 seconds.
                        this.heartbeatDifferenz = empfangen - gesendet;
                        receivedInTime = true;
                        Console.WriteLine("Verbindung {0} Differenz {1}",VerbindungsID, heartbeatDifferenz);
                    }
                    else 
                    {
                        ((DisconnectNachricht)nachricht).Username = this.loginName;
                        // Any remaining type is handled as a disconnect notice; disconnecting
                        // first removes this client from Program's list, so the following
                        // broadcast reaches only the others.
                        OnClientDisconnected(new ClientEventArgs(this, this.IP + " " + ((DisconnectNachricht)nachricht).Nachricht));
                        Program.SendMessage(nachricht);
                    }
                    #endregion
                }
                connected = !stop;

            }
            // Reports a disconnect only when the loop ended because the socket closed, not on
            // shutdown or after an earlier disconnect.
            if (!stop && _connected)
            {
                OnClientDisconnected(new ClientEventArgs(this, "Client {0} hat die Verbindung getrennt."));
            }
            running = false;
        }

        /// <summary>
        /// Writes to this client only; an IOException disconnects the client and sets stop so its
        /// reader loop ends.
        /// </summary>
        public void Broadcast(byte[] data)
        {
            try
            {
                // write the message to their socket
                connection.GetStream().Write(data, 0, data.Length);
            }
            catch (System.IO.IOException e)
            {
                if (e.HResult != -2146232800) /* Aborted */
                {
                    Console.WriteLine(e.Message);
                }
                OnClientDisconnected(new ClientEventArgs(this, IP + " hat die Verbindung verloren..."));
                stop = true;
            }
        }

        public void Kick()
        {
            KickNachricht kickNachricht = new KickNachricht();
            // The kick notice is written before the connection is closed, so the client can
            // receive it.
            Program.SendMessage(kickNachricht, VerbindungsID);
            OnClientDisconnected(new ClientEventArgs(this, IP + " wurde vom Server gekickt."));
        }
    }
}
