// Stand-in for BepInEx's log source (the real BepInEx can't be had here).
using System;

namespace BepInEx.Logging;

public class ManualLogSource
{
    public ManualLogSource(string sourceName)
    {
        SourceName = sourceName;
    }

    public string SourceName { get; }

    public void LogInfo(object data) => Write("Info", data);

    public void LogWarning(object data) => Write("Warning", data);

    public void LogError(object data) => Write("Error", data);

    public void LogDebug(object data) => Write("Debug", data);

    // One line: "[Level  : Source] text", the level padded to 7 characters.
    private void Write(string level, object data)
    {
        Console.Out.WriteLine("[" + level.PadRight(7) + ": " + SourceName + "] " + data);
    }
}
