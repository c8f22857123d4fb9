using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using ScopePartitioningLibrary;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScopePartitioningLibrary.Tests;

/// Does the host's part once per test run, as BepInEx and the game would: first a start with the library
/// switched off in its config, then the real start (Harmony patches are process-wide), then a level.
internal static class Host
{
    internal const string Overrides = "EnemyOnScreen=Enemies; Bogus; X=Nowhere; EnemyHunter.Update=Enemies|Items";
    private static readonly StringWriter log = new();
    internal static string OffLog { get; private set; } = "";
    internal static ProxyPlayer? MadeWhileOff { get; private set; }

    static Host()
    {
        Console.SetOut(TextWriter.Synchronized(log));
        string root = Path.Combine(Path.GetTempPath(), "spl-tests-" + Environment.ProcessId);
        Chainloader.LoadPlugins(Config(Path.Combine(root, "off"), "[General]\nEnabled = false\n"), typeof(Plugin).Assembly);
        MadeWhileOff = ProxyPlayer.Create(new ProxySettings { Anchor = new GameObject("Anchor").transform });
        OffLog = Log;
        Chainloader.LoadPlugins(Config(Path.Combine(root, "on"),
            $"[Scopes]\nOverrides = {Overrides}\n[Report]\nLogFullReport = true\nIncludeUnscoped = false\n[Debug]\nVerboseLog = true\nTestProxyKey = F8\n"),
            typeof(Plugin).Assembly);
        NewLevel();
    }

    internal static string Config(string folder, string text)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, Plugin.Guid + ".cfg"), text);
        return folder;
    }

    internal static string Log => log.ToString();

    /// Everything logged while the action ran.
    internal static string LogOf(Action action)
    {
        int from = Log.Length;
        action();
        return Log.Substring(from);
    }

    /// A fresh level, as loading one in the game does: the old one, and the proxies in it, go.
    internal static void NewLevel()
    {
        Engine.UnloadScene();
        LevelGenerator.Generate();
        Engine.Step();
        Engine.Step();
    }

    internal static Enemy Enemy => EnemyDirector.instance.enemiesSpawned[0].GetComponentInChildren<Enemy>();

    internal static PlayerAvatar Player(string name) => GameDirector.instance.PlayerList.First(p => p.playerName == name);

    internal static GameObject Thing(string name, Vector3 at)
    {
        GameObject go = new(name);
        go.transform.position = at;
        return go;
    }

    internal static ProxyPlayer Proxy(Vector3 at, PlayerScope scopes, string name = "Proxy") =>
        ProxyPlayer.Create(new ProxySettings { Anchor = Thing(name + " Anchor", at).transform, Scopes = scopes, Name = name })!;
}
