/*
 * Starts a built program as "mono <exe> <args>" in a chosen working directory and hands back its
 * exit code and the raw bytes it wrote to standard output, undecoded, so tests can check exact
 * bytes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Bauantrag.Tests
{
    /// <summary>
    /// Runs a built program under mono, as a user does, and gives back its exit code and the
    /// bytes it printed.
    /// </summary>
    internal static class Cli
    {
        /// <summary>
        /// The test output folder, which also holds the programs under test and the data folder.
        /// </summary>
        internal static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        internal static string Data(string name)
        {
            return Path.Combine(Dir, "data", name);
        }

        internal static (int ExitCode, byte[] Output) Run(string exe, string workingDirectory, params string[] args)
        {
            // Wraps every argument in double quotes and backslash-escapes inner quotes, so a JSON
            // argument like {"a":1} is sent as "{\"a\":1}".
            var arguments = new[] { Path.Combine(Dir, exe) }.Concat(args).Select(a => "\"" + a.Replace("\"", "\\\"") + "\"");
            var start = new ProcessStartInfo("mono", string.Join(" ", arguments))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = workingDirectory ?? Dir
            };
            using (var process = Process.Start(start))
            using (var output = new MemoryStream())
            {
                // Reads standard output to the end before waiting, so a full pipe cannot stall the
                // child. Standard error is not redirected.
                process.StandardOutput.BaseStream.CopyTo(output);
                process.WaitForExit();
                return (process.ExitCode, output.ToArray());
            }
        }
    }
}
