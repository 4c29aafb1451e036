using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace RoundsLanRejoin.Tests
{
    // Runs the host example as a user does: a script on standard input, in a fresh working folder.
    internal sealed class Host
    {
        internal string Output;
        internal string Folder;

        internal static Host Run(string script, params string[] configs)
        {
            var host = new Host { Folder = Path.Combine(Path.GetTempPath(), "rejoin-" + Guid.NewGuid().ToString("N")) };
            string config = Path.Combine(host.Folder, "BepInEx", "config");
            Directory.CreateDirectory(config);
            for (int i = 0; i < configs.Length; i += 2) File.WriteAllText(Path.Combine(config, configs[i]), configs[i + 1]);

            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "RoundsHost.dll"))
            {
                WorkingDirectory = host.Folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (var process = Process.Start(start))
            {
                process.StandardInput.Write(script);
                process.StandardInput.Close();
                host.Output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
            return host;
        }

        internal string Config(string name)
        {
            return File.ReadAllText(Path.Combine(Folder, "BepInEx", "config", name));
        }

        // What the host printed from the first line that holds the marker on.
        internal string After(string marker)
        {
            return Output.Substring(Output.IndexOf(marker, StringComparison.Ordinal));
        }

        // What each run of the command printed, in order.
        internal string[] Of(string command)
        {
            return ("\n" + Output).Split("\n> ").Where(s => (s + "\n").StartsWith(command + "\n")).ToArray();
        }
    }
}
