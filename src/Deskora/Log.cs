namespace Deskora;

/// <summary>A line each, with the time and the level, appended to deskora.log beside the settings.</summary>
internal static class Log
{
    private static readonly object Gate = new();

    public static void Info(string text) => Write("INFO ", text);
    public static void Warn(string text) => Write("WARN ", text);
    public static void Error(string text) => Write("ERROR", text);

    private static void Write(string level, string text)
    {
        // The lock keeps lines from different threads from mixing in the file.
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Config.Folder);
                // Times are local, not UTC. Levels are padded to five characters so the text lines
                // up.
                File.AppendAllText(Path.Combine(Config.Folder, "deskora.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + level + " " + text + Environment.NewLine);
            }
            catch { }   // a full disk must not stop the agent
        }
    }
}
