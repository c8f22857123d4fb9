// Stand-in for BepInEx's plug-in attribute (the real BepInEx can't be had here).
using System;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = Version;
    }

    public string GUID { get; }

    public string Name { get; }

    public string Version { get; }
}
