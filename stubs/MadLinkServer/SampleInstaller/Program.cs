// A stand-in for the maker's installer, which can't be had: it installs nothing and only records
// that it ran, in a .log file beside itself.
using System;
using System.IO;

namespace SampleInstaller
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var line = $"{DateTime.Now:HH:mm:ss} SampleInstaller ran with arguments: {string.Join(" ", args)}";
            Console.WriteLine(line);
            File.AppendAllText(Path.ChangeExtension(typeof(Program).Assembly.Location, ".log"), line + Environment.NewLine);
        }
    }
}
