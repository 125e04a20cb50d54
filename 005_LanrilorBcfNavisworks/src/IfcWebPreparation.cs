/*
 * Converts an IFC file by running the bundled node.exe on convert.mjs from the IfcRuntime folder
 * beside the plugin assembly. Both output streams are read at the same time while the wait happens
 * off the calling thread. Stdout goes to the plugin log, and stderr becomes the failure message.
 * The conversion succeeds only with exit code 0 and a non-empty output file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Lanrilor.Bcf.Navisworks
{
    internal static class IfcWebPreparation
    {
        public static async Task ConvertAsync(string input, string output)
        {
            string pluginFolder = Path.GetDirectoryName(typeof(IfcWebPreparation).Assembly.Location);
            string runtime = Path.Combine(pluginFolder, "IfcRuntime");
            string node = Path.Combine(runtime, "node.exe");
            if (!File.Exists(node)) throw new InvalidOperationException("Le moteur de préparation IFC manque. Réinstallez LANRILOR.");
            using (Process process = new Process())
            {
                process.StartInfo = new ProcessStartInfo(node, "convert.mjs " + QuoteArgument(input) + " " + QuoteArgument(output))
                {
                    WorkingDirectory = runtime, UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true
                };
                process.Start();
                // Both reads start before the wait, so a full pipe buffer cannot stall the child
                // process.
                Task<string> stdout = process.StandardOutput.ReadToEndAsync();
                Task<string> stderr = process.StandardError.ReadToEndAsync();
                // The blocking wait runs on a pool thread, so the caller can keep responding while
                // it waits.
                await Task.Run(() => process.WaitForExit());
                PluginLog.Write(await stdout);
                string error = await stderr;
                // A zero exit code is not enough; a missing or empty output file also throws.
                if (process.ExitCode != 0 || !File.Exists(output) || new FileInfo(output).Length == 0)
                    throw new InvalidOperationException("La préparation IFC a échoué : " + error);
            }
        }

        /// <summary>
        /// Quotes a value using the Windows command-line rules. A run of backslashes is doubled
        /// only before a quote or the closing quote. Example: a"b becomes "a\"b", and C:\d\ becomes
        /// "C:\d\\".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            StringBuilder builder = new StringBuilder("\"");
            int backslashes = 0;
            // A null value quotes as an empty argument, "".
            foreach (char ch in value ?? string.Empty)
            {
                if (ch == '\\') { backslashes++; continue; }
                if (ch == '"') builder.Append('\\', backslashes * 2 + 1);
                else builder.Append('\\', backslashes);
                builder.Append(ch);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so that the closing quote is not read as escaped.
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }
    }
}
