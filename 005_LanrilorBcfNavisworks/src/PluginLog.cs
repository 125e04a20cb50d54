/*
 * Appends the plug-in's diagnostic lines to a log file in the user's local application data, next
 * to the other LANRILOR BCF logs. Writing never throws.
 */
using System;
using System.IO;

namespace Lanrilor.Bcf.Navisworks
{
    internal static class PluginLog
    {
        private static readonly object Gate = new object();

        internal static readonly string Path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANRILOR", "BCF Manager", "Logs", "lanrilor-bcf-navisworks.log");

        internal static void Write(string message)
        {
            Write(message, null);
        }

        internal static void Write(string message, Exception error)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                    File.AppendAllText(Path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " | " + (message ?? string.Empty)
                        + (error == null ? string.Empty : Environment.NewLine + error) + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
}
