/*
 * Reads commands line by line from the file named as the first argument, or else from standard
 * input. It skips blank and # lines, echoes each after '> ', and runs it on one Host.
 */
using System;
using System.IO;

namespace BririVel.Example
{
    // The start: `dotnet run --project example -- FILE`, or commands on standard input.
    public static class Program
    {
        public static void Main(string[] args)
        {
            var input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            var host = new Host(Console.Out);
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                Console.WriteLine("> " + line.Trim());
                host.Execute(line);
            }
        }
    }
}
