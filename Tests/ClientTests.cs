/*
 * Runs the real TimeClient.exe against a real TimeServer.exe through Programm, typing console
 * input and waiting for expected output lines. Each test starts a fresh server on a free port, and
 * clients log in one after another, so alice gets connection ID 1 and bob 2, which the whisper and
 * kick commands address.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    public class ClientTests
    {
        /// <summary>
        /// Requires a running server; the login name and the target address are written in one go,
        /// and the method returns only once the client reports the connection.
        /// </summary>
        private static Programm Client(Programm server, string login)
        {
            Programm client = new Programm("TimeClient.exe");
            client.WarteAuf("Login:");
            client.Eingabe(login, "127.0.0.1:" + server.Port);
            client.WarteAuf("Verbunden!");
            return client;
        }

        [Fact]
        public void LoginFragtBisZurVerbindung()
        {
            using (Programm server = Programm.Server())
            using (Programm client = new Programm("TimeClient.exe"))
            {
                client.WarteAuf("Login:");
                // An empty login name is refused with a fresh prompt.
                client.Eingabe("");
                client.WarteAuf("Login:");
                client.Eingabe("alice");
                client.WarteAuf("Ziel eingeben (IPv4:PORT):");
                // An address without a port and, next, a port with no listener each lead back to
                // the target prompt.
                client.Eingabe("127.0.0.1");
                client.WarteAuf("Ziel eingeben (IPv4:PORT):");
                client.Eingabe("127.0.0.1:" + Programm.FreierPort());
                client.WarteAuf("Ziel eingeben (IPv4:PORT):");
                client.Eingabe("127.0.0.1:" + server.Port);
                client.WarteAuf("Verbunden!");
            }
        }

        [Fact]
        public void NachrichtErscheintBeimAnderen()
        {
            using (Programm server = Programm.Server())
            using (Programm alice = Client(server, "alice"))
            using (Programm bob = Client(server, "bob"))
            {
                alice.Eingabe("hallo bob");
                bob.WarteAuf("alice: hallo bob");
            }
        }

        [Fact]
        public void DateiWirdUnterFilesGespeichert()
        {
            using (Programm server = Programm.Server())
            using (Programm alice = Client(server, "alice"))
            using (Programm bob = Client(server, "bob"))
            {
                // A fixed seed gives the same 300000 bytes on every run.
                byte[] datei = new byte[300000];
                new Random(1).NextBytes(datei);
                File.WriteAllBytes(Path.Combine(alice.Ordner, "daten.bin"), datei);
                // The -f file is read from alice's working directory, and bob must store it under
                // files in his own.
                alice.Eingabe("schau -f daten.bin");
                bob.WarteAuf("alice: schau");
                Assert.Equal(datei, File.ReadAllBytes(Path.Combine(bob.Ordner, "files", "daten.bin")));

                // A missing attachment is reported back to the sender.
                alice.Eingabe("und -f fehlt.txt");
                alice.WarteAuf("Die Datei fehlt.txt konnte nicht gefunden werden");
            }
        }

        [Fact]
        public void FlüsternErreichtNurDenEmpfänger()
        {
            using (Programm server = Programm.Server())
            using (Programm alice = Client(server, "alice"))
            using (Programm bob = Client(server, "bob"))
            {
                alice.Eingabe("/w 2 psst");
                bob.WarteAuf("alice: psst");
                alice.Eingabe("laut");
                // Output arrives in order, so once alice's own later message has echoed back, a
                // whisper delivered to her would already be in Ausgabe.
                alice.WarteAuf("alice: laut");
                Assert.DoesNotContain("psst", alice.Ausgabe);

                // A whisper without message text is a syntax error.
                alice.Eingabe("/w 1");
                alice.WarteAuf("Ungültige Syntax /w <VerbindungsID> <Nachricht>");
            }
        }

        [Fact]
        public void VerlassenUndGekickt()
        {
            using (Programm server = Programm.Server())
            using (Programm alice = Client(server, "alice"))
            using (Programm bob = Client(server, "bob"))
            {
                alice.Eingabe("exit");
                bob.WarteAuf("alice hat den Chat verlassen.");

                int gelesen = bob.Ausgabe.Length;
                // kick asks for connection IDs until exit; 2 is bob.
                server.Eingabe("kick", "2", "exit");
                bob.WarteAuf("Sie wurden vom Server gekickt");
                // "Login:" kann vor oder nach der Meldung kommen
                if (!bob.Ausgabe.Substring(gelesen).Contains("Login:")) bob.WarteAuf("Login:");
            }
        }
    }
}
