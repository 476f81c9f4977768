using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace BririVel.Tests
{
    // A server in a folder of its own: plays command scripts through the start (example/) and reads what it printed.
    internal sealed class Server
    {
        // A warehouse MAIN: input chest, storage chests labelled Wood and Stone, an output chest and a request sign.
        public const string Warehouse = "chest IN 0 0 0\nsign INSIGN 0 1 0.5 [WH:MAIN:IN]\nchest WOOD 4 0 0\nsign WOODLABEL 4 0.5 0.6 Wood\n"
            + "chest STONE 8 0 0\nsign STONELABEL 8 0.5 0.6 Stone\nchest OUT -4 0 0\nsign OUTSIGN -4 1 0.5 [WH:MAIN:OUT]\nsign REQ -6 1 0.5 [WH:MAIN:REQ]\n";

        public Server()
        {
            // A fresh folder per server, so settings, stock cache and logs never carry over
            // between tests.
            Folder = Path.Combine(Path.GetTempPath(), "bririvel-" + Guid.NewGuid().ToString("N"));
            // The config folder must exist before Set appends to the settings file.
            Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
        }

        public string Folder { get; }
        public string ConfigFile => Path.Combine(Folder, "BepInEx", "config", "ch.bratevia.valheim.bririvel.cfg");
        public string PluginFolder => Path.Combine(Folder, "BepInEx", "plugins", "BririVel");

        // Writes a setting into the settings file, as a server owner edits it before a start.
        public Server Set(string section, string key, object value)
        {
            // Each call appends its own section header. Invariant culture keeps 7.5 from being
            // written as 7,5.
            File.AppendAllText(ConfigFile, "\n[" + section + "]\n" + key + " = " + Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) + "\n");
            return this;
        }

        public string Play(string script)
        {
            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Example.dll") + "\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Folder,
                UseShellExecute = false
            };
            using var process = Process.Start(start);
            process.StandardInput.Write(script);
            // Closing input ends the script for the example.
            process.StandardInput.Close();
            // Output is read to the end before waiting, so a full pipe cannot stall the exit.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        // The text of a sign (by name, uid or "(x, y, z)" position) or the items of a chest, as the last `show` printed them.
        public static string Sign(string output, string nameOrPosition) => Shown(output, "sign ", nameOrPosition);

        public static string Chest(string output, string name) => Shown(output, "chest ", name);

        static string Shown(string output, string kind, string key)
        {
            var line = LastShow(output).FirstOrDefault(candidate => candidate.StartsWith(kind + key + " ", StringComparison.Ordinal)
                || (candidate.StartsWith(kind, StringComparison.Ordinal) && candidate.Contains(" " + key + ": ")));
            // Returns the text after the position, e.g. "sign INSIGN (0, 1, 0.5): [WH:MAIN:IN]"
            // gives "[WH:MAIN:IN]". It is null when no line matches.
            return line?.Substring(line.IndexOf("): ", StringComparison.Ordinal) + 3);
        }

        /// <summary>
        /// Only lines after the last show count. An output without "&gt; show" throws here, since
        /// LastIndexOf returns -1.
        /// </summary>
        static string[] LastShow(string output) => output.Substring(output.LastIndexOf("> show", StringComparison.Ordinal)).Split('\n').Select(line => line.TrimEnd('\r')).ToArray();
    }
}
