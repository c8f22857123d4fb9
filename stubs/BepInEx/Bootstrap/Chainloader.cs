// Stand-in for BepInEx's plug-in loader (the real BepInEx can't be had here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap;

/// <summary>
/// Unlike BepInEx, which scans its plugins folder and orders plug-ins by declared dependencies,
/// this loads only the given assemblies, in type order, and checks no dependencies.
/// </summary>
public static class Chainloader
{
    private static GameObject _manager;

    // Adds every plug-in class of the given assemblies to one lasting GameObject and returns the new plug-ins.
    public static List<BaseUnityPlugin> LoadPlugins(string configPath, params Assembly[] assemblies)
    {
        Directory.CreateDirectory(configPath);
        Paths.ConfigPath = configPath;

        if (_manager == null)
        {
            _manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(_manager);
        }

        var plugins = new List<BaseUnityPlugin>();
        foreach (Assembly assembly in assemblies)
        {
            foreach (Type type in LoadableTypes(assembly))
            {
                if (type.IsAbstract
                    || !typeof(BaseUnityPlugin).IsAssignableFrom(type)
                    || type.GetCustomAttribute<BepInPlugin>() == null)
                {
                    continue;
                }
                plugins.Add((BaseUnityPlugin)_manager.AddComponent(type));
            }
        }
        return plugins;
    }

    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            return e.Types.Where(t => t != null);
        }
    }
}
