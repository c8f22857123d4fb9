// Stand-in for BepInEx's plug-in base class (the real BepInEx can't be had here).
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
        Logger = new ManualLogSource(info.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
    }

    protected ManualLogSource Logger { get; }

    public ConfigFile Config { get; }
}
