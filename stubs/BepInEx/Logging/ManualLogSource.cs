// Stand-in for BepInEx's logging API (ManualLogSource), written for this plugin.
// Writes one line per message to standard output.

using System;

namespace BepInEx.Logging
{
    /// <summary>
    /// Prints each message straight to standard output; BepInEx instead passes log events to its
    /// registered listeners.
    /// </summary>
    public class ManualLogSource
    {
        private static readonly object WriteLock = new object();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        public void LogDebug(object data) => Write("Debug", data);

        public void LogMessage(object data) => Write("Message", data);

        private void Write(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + SourceName + "] " + (data == null ? "" : data.ToString());
            lock (WriteLock)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }
    }
}
