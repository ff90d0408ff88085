using System;
using System.IO;

namespace RoundsBots
{
    // Writes each line to the plugin log and to a file beside the input recordings.
    internal static class BotLog
    {
        public static void Write(string line)
        {
            Plugin.Log.LogInfo(line);
            try
            {
                // Only IOException is caught, so other failures reach the caller. Each file line
                // gets the wall-clock time and map name.
                Directory.CreateDirectory(InputRecorder.Folder);
                File.AppendAllText(
                    Path.Combine(InputRecorder.Folder, "botlog.txt"),
                    $"{DateTime.Now:HH:mm:ss} map={NavMap.CurrentMapName()} {line}{Environment.NewLine}");
            }
            catch (IOException error)
            {
                Plugin.Log.LogWarning($"botlog write failed: {error.Message}");
            }
        }
    }
}
