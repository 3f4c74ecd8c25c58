/*
 * Drives TimeServer.exe as a process: its console is worked through Programm, while each
 * Verbindung acts as a raw client writing serialized library messages one per line. The tests
 * cover the login greeting and list, Config.ini fallbacks, a busy port, framing at line ends,
 * private messages, heartbeats and dropping silent clients, the console commands and logout
 * notices. Since a Verbindung returns only after its own greeting, an earlier client still has the
 * later client's join message pending, and several tests read it off first.
 */
using System;
using System.Threading;
using TimeServerLibrary;
using Xunit;

namespace Tests
{
    public class ServerTests
    {
        [Fact]
        public void LoginWirdBegrüßtUndGelistet()
        {
            using (Programm server = Programm.Server())
            using (new Verbindung(server.Port, "alice"))
            {
                server.Eingabe("list");
                // WarteAuf returns the list line naming alice, which must carry ID 1 as the first
                // login.
                Assert.Contains("Verbindungs-ID: 1", server.WarteAuf("Login-Name: alice"));
            }
        }

        [Fact]
        public void ConfigIniOhneAdresseOderPort()
        {
            // A host that is not an address is expected to produce a message naming Config.ini.
            using (Programm server = new Programm("TimeServer.exe", "keine-adresse", Programm.FreierPort()))
            {
                server.WarteAuf("Config.ini");
            }
            // ohne gültigen Port bleibt es beim Standardport, ob frei oder belegt
            using (Programm server = new Programm("TimeServer.exe", "127.0.0.1"))
            {
                server.WarteAuf("8080");
            }
        }

        [Fact]
        public void BelegterPortWirdGemeldet()
        {
            using (Programm server = Programm.Server())
            using (Programm zweiter = new Programm("TimeServer.exe", "127.0.0.1", server.Port))
            {
                zweiter.WarteAuf("Der Port " + server.Port + " wird bereits verwendet");
            }
        }

        [Fact]
        public void NachrichtenWerdenAmZeilenendeGetrennt()
        {
            using (Programm server = Programm.Server())
            using (Verbindung alice = new Verbindung(server.Port, "alice"))
            using (Verbindung bob = new Verbindung(server.Port, "bob"))
            {
                // Two messages in a single write: the server must split them at each line end and
                // forward both, in order.
                alice.Schreibe(NachrichtenSerializer.SerializeObject(new PublicNachricht { nachricht = "eins" }) + "\n"
                    + NachrichtenSerializer.SerializeObject(new PublicNachricht { nachricht = "zwei" }) + "\n");
                Assert.Equal("eins", bob.Empfange<PublicNachricht>().nachricht);
                Assert.Equal("zwei", bob.Empfange<PublicNachricht>().nachricht);

                string geteilt = NachrichtenSerializer.SerializeObject(new PublicNachricht { nachricht = "ganz" }) + "\n";
                // The first 20 characters arrive alone and the rest half a second later, so the
                // server must hold a partial line until its end comes.
                alice.Schreibe(geteilt.Substring(0, 20));
                Thread.Sleep(500);
                alice.Schreibe(geteilt.Substring(20));
                Assert.Equal("ganz", bob.Empfange<PublicNachricht>().nachricht);
            }
        }

        [Fact]
        public void PrivateNachrichtErreichtNurDenEmpfänger()
        {
            using (Programm server = Programm.Server())
            using (Verbindung alice = new Verbindung(server.Port, "alice"))
            using (Verbindung bob = new Verbindung(server.Port, "bob"))
            {
                alice.Empfange<PublicNachricht>(); // bob hat den Chat betreten.
                alice.Sende(new PrivateNachricht { Nachricht = "psst", Empfänger_ID = 2, VERSENDER_NAME = "alice" });
                Assert.Equal("psst", bob.Empfange<PrivateNachricht>().Nachricht);
                // Empfange checks the type, so if the private message had also come back to alice,
                // the next read would not be this echoed public one.
                alice.Sende(new PublicNachricht { nachricht = "laut" });
                Assert.Equal("laut", alice.Empfange<PublicNachricht>().nachricht);

                // An unknown ID gets a private reply from [SERVER] instead of a delivery.
                alice.Sende(new PrivateNachricht { Nachricht = "hallo?", Empfänger_ID = 9 });
                PrivateNachricht antwort = alice.Empfange<PrivateNachricht>();
                Assert.Equal("[SERVER]", antwort.VERSENDER_NAME);
                Assert.Equal("Der Empfänger konnte nicht gefunden werden!", antwort.Nachricht);
            }
        }

        [Fact]
        public void HerzschlagMisstDifferenzUndTrenntStummeClients()
        {
            using (Programm server = Programm.Server())
            using (Verbindung alice = new Verbindung(server.Port, "alice"))
            using (new Verbindung(server.Port, "bob"))
            {
                alice.Empfange<PublicNachricht>(); // bob hat den Chat betreten.
                // Empfange skips heartbeats only when another type is wanted, so this waits for
                // the server's next heartbeat.
                HeartBeatNachricht herzschlag = alice.Empfange<HeartBeatNachricht>();
                // Reporting receipt 1.5 s after sending makes the server list 00:00:01.5 as the
                // last difference; bob never reads or answers, and one connection is expected to
                // remain.
                herzschlag.empfangen = herzschlag.gesendet.AddSeconds(1.5);
                alice.Sende(herzschlag);

                server.WarteAuf("hat nicht rechtzeitig geantwortet");
                Thread.Sleep(1000); // die Meldung kommt, bevor der Client aus der Liste genommen wird
                server.Eingabe("list");
                Assert.Contains("Letzte Differenz: 00:00:01.5", server.WarteAuf("Login-Name: alice"));
                // Equal, not Contains: the whole line must match, so exactly one connection is
                // listed.
                Assert.Equal("Aktuelle Verbindungen: 1", server.WarteAuf("Aktuelle Verbindungen"));
            }
        }

        [Fact]
        public void StopBeendetDenServerMitClients()
        {
            using (Programm server = Programm.Server())
            using (new Verbindung(server.Port, "alice"))
            {
                server.Eingabe("stop");
                server.WarteAuf("Der Server wurde erfolgreich heruntergefahren.");
                // After the shutdown message one more input line is sent, and the process must
                // then exit within 20 seconds.
                server.Eingabe("");
                Assert.True(server.Beendet());
            }
        }

        [Fact]
        public void BefehleSendKickUptimeHelp()
        {
            using (Programm server = Programm.Server())
            using (Verbindung alice = new Verbindung(server.Port, "alice"))
            using (Verbindung bob = new Verbindung(server.Port, "bob"))
            {
                alice.Empfange<PublicNachricht>(); // bob hat den Chat betreten.
                // send prompts for a text and exit leaves the prompt; each client must receive it
                // as a public message from [SERVER].
                server.Eingabe("send", "Wartung", "exit");
                foreach (Verbindung client in new[] { alice, bob })
                {
                    PublicNachricht nachricht = client.Empfange<PublicNachricht>();
                    Assert.Equal("[SERVER]", nachricht.VERSENDER_NAME);
                    Assert.Equal("Wartung", nachricht.nachricht);
                }

                // An invalid ID keeps the kick prompt open, so the next input 2 kicks bob before
                // exit and list.
                server.Eingabe("kick", "9");
                server.WarteAuf("Ungültige Verbindungs-ID!");
                server.Eingabe("2", "exit", "list");
                bob.Empfange<KickNachricht>();
                Assert.Equal("Aktuelle Verbindungen: 1", server.WarteAuf("Aktuelle Verbindungen"));

                server.Eingabe("uptime");
                // Parse throws unless the line is a TimeSpan; matching 00: assumes an uptime below
                // one hour.
                TimeSpan.Parse(server.WarteAuf("00:"));
                server.Eingabe("help");
                server.WarteAuf("Verfügbare Befehle:");
                // WarteAuf consumes lines in order, so the help output must list these commands in
                // this order, each on a line holding only its name.
                foreach (string befehl in new[] { "send", "kick", "stop", "uptime", "help", "list" })
                {
                    Assert.Equal(befehl, server.WarteAuf(befehl));
                }
                server.Eingabe("hallo");
                server.WarteAuf("Unbekannter Befehl: hallo");
            }
        }

        [Fact]
        public void AbmeldungWirdWeitergegeben()
        {
            using (Programm server = Programm.Server())
            using (Verbindung alice = new Verbindung(server.Port, "alice"))
            using (Verbindung bob = new Verbindung(server.Port, "bob"))
            {
                alice.Empfange<PublicNachricht>(); // bob hat den Chat betreten.
                // bob sets only the text; alice must get bob's name filled in, and the server
                // console logs the sender address followed by the text.
                bob.Sende(new DisconnectNachricht { Nachricht = "ist weg :-}" });
                server.WarteAuf("127.0.0.1 ist weg :-}");
                DisconnectNachricht abmeldung = alice.Empfange<DisconnectNachricht>();
                Assert.Equal("bob", abmeldung.Username);
                Assert.Equal("ist weg :-}", abmeldung.Nachricht);
                server.Eingabe("list");
                Assert.Equal("Aktuelle Verbindungen: 1", server.WarteAuf("Aktuelle Verbindungen"));
            }
        }
    }
}
