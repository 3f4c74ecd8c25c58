/*
 * Makes sure a "files" folder exists under the working directory, then loops forever. Whenever the
 * one ServerConnection reports it is not connected, the loop asks for a non-blank login name and
 * connects again, so a dropped session leads back to a fresh login.
 */
using System;

namespace TimeClient
{
    class Program
    {
        private static string filesDirectory = System.IO.Path.Combine(Environment.CurrentDirectory, "files");
        static void Main(string[] args)
        {
            if (!System.IO.Directory.Exists(filesDirectory))
            {
                System.IO.Directory.CreateDirectory(filesDirectory);
            }
            ServerConnection sc = new ServerConnection();
            while (true) //Endlosschleife
            {
                if(!sc._connected)
                {
                    string loginname = "";

                    // Repeats the prompt until the input is not empty or whitespace only.
                    do
                    {
                        Console.WriteLine("Login: ");
                        loginname = Console.ReadLine();
                    } while (string.IsNullOrWhiteSpace(loginname));                   

                    // Connect blocks only until a socket opens, then returns while its threads
                    // run, so this loop keeps checking _connected.
                    sc.Connect(loginname);
                }
            }
        }
    }
}
