// A stand-in for the maker's servers, which can't be had: it hosts the four services that the
// program calls, answering from the data file named on its command line.
using System;
using System.IO;

namespace MadLinkServer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1 || !File.Exists(args[0]))
            {
                Console.Error.WriteLine("Usage: mono MadLinkServer.exe DATA.xml [PORT]");
                return 2;
            }

            var port = args.Length > 1 ? int.Parse(args[1]) : 8731;
            using (var server = new Server(args[0], port))
            {
                server.Start();
                Console.WriteLine($"MadLinkServer listening on {server.BaseAddress}. Press Enter or close input to stop.");
                Console.ReadLine();
            }

            return 0;
        }
    }
}
