using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace BririVel.Tests
{
    // A server in a folder of its own: plays command scripts through the start (example/) and reads what it printed.
    internal sealed class Server
    {
        public Server()
        {
            Folder = Path.Combine(Path.GetTempPath(), "bririvel-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
        }

        public string Folder { get; }
        public string ConfigFile => Path.Combine(Folder, "BepInEx", "config", "ch.bratevia.valheim.bririvel.cfg");

        // Writes a setting into the settings file, as a server owner edits it before a start.
        public Server Set(string section, string key, object value)
        {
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
            process.StandardInput.Write(script.Replace("\r", string.Empty));
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        // The text of the named sign (or uid) as the last `show` printed it; null when it is not shown.
        public static string Sign(string output, string name) => Shown(output, "sign " + name + " ");

        public static string Chest(string output, string name) => Shown(output, "chest " + name + " ");

        // Every sign text the last `show` printed.
        public static string[] Signs(string output)
        {
            var last = output.Substring(output.LastIndexOf("> show", StringComparison.Ordinal));
            return last.Split('\n').Where(line => line.StartsWith("sign ")).Select(line => line.Substring(line.IndexOf("): ", StringComparison.Ordinal) + 3)).ToArray();
        }

        static string Shown(string output, string prefix)
        {
            var last = output.Substring(output.LastIndexOf("> show", StringComparison.Ordinal));
            var line = last.Split('\n').FirstOrDefault(candidate => candidate.StartsWith(prefix, StringComparison.Ordinal));
            return line?.Substring(line.IndexOf("): ", StringComparison.Ordinal) + 3).TrimEnd('\r');
        }
    }
}
