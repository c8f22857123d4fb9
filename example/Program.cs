// The host's part: the BepInEx stand-in loads the plug-in into the game stand-in's level, and the engine
// stand-in runs its frames. Then, as a mod would, this uses the library and prints what happens.
//   dotnet run --project example                 a proxy that only enemies see
//   dotnet run --project example -- testkey      presses Debug.TestProxyKey in the menu and the level
//   dotnet run --project example -- host|client  two copies of the game sharing a room
using System;
using System.IO;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Photon.Pun;
using ScopePartitioningLibrary;
using UnityEngine;

string mode = args.Length > 0 ? args[0] : "mod";
string config = Path.GetFullPath(Path.Combine("BepInEx", "config"));
Console.WriteLine($"Config file: {Path.Combine(config, Plugin.Guid + ".cfg")}");
if (mode == "host" || mode == "client") PhotonNetwork.JoinRoom("example");
BepInEx.BaseUnityPlugin plugin = Chainloader.LoadPlugins(config, typeof(Plugin).Assembly)[0];
Engine.Step();

switch (mode)
{
    case "testkey": TestKey(); break;
    case "host": Host(); break;
    case "client": Client(); break;
    default: Mod(); break;
}
PhotonNetwork.LeaveRoom();

// A crate that enemies treat as a player: it is hurt instead of a player, and pushed about.
void Mod()
{
    LevelGenerator.Generate();
    Engine.Step();
    GameObject crate = new("Crate");
    crate.transform.position = new Vector3(3f, 0.4f, 8f);
    crate.AddComponent<BoxCollider>().size = new Vector3(0.8f, 0.8f, 0.8f);
    crate.AddComponent<Rigidbody>();
    PhysGrabObject body = crate.AddComponent<PhysGrabObject>();

    ProxyPlayer decoy = ProxyPlayer.Create(new ProxySettings
    {
        Anchor = crate.transform, Body = body, Name = "Decoy", Scopes = PlayerScope.Enemies, FeetOffset = Vector3.down * 0.4f,
    });
    if (decoy == null) return;
    int health = decoy.MaxHealth;
    decoy.Hurt += (p, hit) =>
    {
        health -= hit.Amount;
        p.SetHealth(health, p.MaxHealth);
        Console.WriteLine($"[{Time.time:0.0} s] {p.Name} hurt for {hit.Amount} at {hit.Position} by enemy #{hit.EnemyIndex}: {p.Health}/{p.MaxHealth}; crate velocity {body.rb.linearVelocity}");
        if (p.Health == 0) p.Remove();
    };
    Console.WriteLine($"Proxy '{decoy.Name}' (ID {decoy.ViewId}) made. Enemies see {ScopedPlayers.Get(PlayerScope.Enemies).Count} players, items {ScopedPlayers.Get(PlayerScope.Items).Count}, the game's own list holds {GameDirector.instance.PlayerList.Count}.");
    Console.WriteLine($"A mod's helper call finds {SemiFunc.PlayerGetAll().Count}; with Mods added to its scopes: {Mods(decoy)}.");

    Enemy enemy = EnemyDirector.instance.enemiesSpawned[0].GetComponentInChildren<Enemy>();
    EnemyState state = enemy.CurrentState;
    for (int frame = 0; frame < 60 * 30 && decoy.Avatar != null; frame++)
    {
        Engine.Step();
        if (enemy.CurrentState == state) continue;
        state = enemy.CurrentState;
        Console.WriteLine($"[{Time.time:0.0} s] The enemy is now {state}, going for {enemy.GetComponent<EnemyHunter>().Target?.playerName ?? "nobody"}.");
    }
    Console.WriteLine(decoy.Avatar == null ? $"[{Time.time:0.0} s] {decoy.Name} is gone." : $"{decoy.Name} is still there.");
}

string Mods(ProxyPlayer decoy)
{
    decoy.Scopes |= PlayerScope.Mods;
    int count = SemiFunc.PlayerGetAll().Count;
    Engine.Step();
    string seen = $"the mod finds {count}, the game's own count is {GameDirector.instance.PlayerCount}";
    decoy.Scopes &= ~PlayerScope.Mods;
    return seen;
}

// Presses the configured test proxy key: in the menu, at the prop in front of the player, then at nothing.
void TestKey()
{
    KeyboardShortcut key = plugin.Config.Bind("Debug", "TestProxyKey", KeyboardShortcut.Empty, "").Value;
    if (key.MainKey == KeyCode.None)
    {
        Console.WriteLine("Set Debug.TestProxyKey (for example F8) in the config file first.");
        return;
    }
    Press(key);
    LevelGenerator.Generate();
    Engine.Step();
    Press(key);
    Engine.Run(20f);
    Console.WriteLine("A new level; the player turns away from the prop.");
    Engine.UnloadScene();
    LevelGenerator.Generate();
    Engine.Step();
    PlayerAvatar.instance.transform.rotation = Quaternion.Euler(0f, 30f, 0f);
    Press(key);
    Engine.Run(20f);
    Press(key);
    Engine.Run(1f);
    Press(key);
    Engine.Run(1f);
}

void Press(KeyboardShortcut key)
{
    Console.WriteLine($"[{Time.time:0.0} s] Pressing {key}.");
    Input.Hold(key.MainKey);
    Input.Hold(new System.Collections.Generic.List<KeyCode>(key.Modifiers).ToArray());
    Engine.Step();
}

// The host: a proxy on each of two slots of the level's anchor; the one on slot 1 goes after 15 s.
void Host()
{
    LevelGenerator.Generate();
    PhotonView anchor = PhotonView.Find(LevelGenerator.AnchorViewID);
    ProxyPlayer last = null;
    foreach (int slot in new[] { 0, 1 })
    {
        last = ProxyPlayer.CreateNetworked(new ProxySettings { Name = $"Lamp {slot}", Scopes = PlayerScope.Enemies | PlayerScope.Items, EyeHeight = 1.2f + slot, RemoveDelay = 2f,
            Body = slot == 0 ? PhotonView.Find(902).GetComponent<PhysGrabObject>() : null }, anchor, slot);
        Console.WriteLine($"Host made networked proxy '{last?.Name}' (ID {last?.ViewId}).");
    }
    RealTime(15f);
    last?.Remove();
    Console.WriteLine($"[{Time.time:0.0} s] Host removed 'Lamp 1'.");
    RealTime(15f);
}

// A client: shows the proxies it builds from the host's events, and that it may not make one itself.
void Client()
{
    LevelGenerator.Generate();
    ProxyPlayer.CreateNetworked(new ProxySettings { Name = "Not allowed" }, PhotonView.Find(LevelGenerator.AnchorViewID));
    KeyboardShortcut key = plugin.Config.Bind("Debug", "TestProxyKey", KeyboardShortcut.Empty, "").Value;
    if (key.MainKey != KeyCode.None) Press(key);
    RealTime(20f);
}

// Frames paced by the clock, so two copies run side by side; prints the proxies as they come and go.
void RealTime(float seconds)
{
    string last = null;
    for (float t = 0f; t < seconds; t += 1f / 30f)
    {
        Engine.Step(1f / 30f);
        Thread.Sleep(33);
        string now = string.Join(", ", System.Linq.Enumerable.Select(ProxyPlayer.All, p =>
            $"'{p.Name}' (ID {p.ViewId}, {p.Scopes}, eyes {p.VisionPoint.position.y - p.Avatar.transform.position.y:0.0} m, body {p.Body?.name ?? "none"}, {(p.Alive ? "alive" : "removed")})"));
        if (now != last) Console.WriteLine($"[{Time.time:0.0} s] Proxies here: {(now.Length > 0 ? now : "none")}");
        last = now;
    }
}
