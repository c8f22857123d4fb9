// Stand-in for BepInEx's well-known folders (the real BepInEx can't be had here).
namespace BepInEx;

public static class Paths
{
    // The folder that holds the plug-ins' .cfg files.
    public static string ConfigPath { get; set; }
}
