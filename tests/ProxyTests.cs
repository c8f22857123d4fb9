/*
 * Exercises local proxies in a freshly generated level: creation and refusal, how enemy vision,
 * attacks and healing treat them, and the timing of health changes and removal. It also covers
 * which player lists include proxies under each PlayerScope, when those lists are rebuilt, and how
 * a hit object is traced back to its proxy. Host.NewLevel starts each test from the same level,
 * with two real players and the enemy at Host.Enemy, and Engine.Run advances game time.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ScopePartitioningLibrary;
using UnityEngine;
using Xunit;

namespace ScopePartitioningLibrary.Tests;

/// Local proxies in a level, as a mod makes and uses them.
public class ProxyTests
{
    [Fact]
    public void A_local_proxy_is_found_by_enemy_code_only_follows_its_anchor_and_knows_its_rooms()
    {
        Host.NewLevel();
        ProxyPlayer p = Host.Proxy(new Vector3(2f, 0f, 8f), PlayerScope.Enemies, "Seen");
        int healed = 0;
        p.Healed += (_, amount) => healed += amount;
        // Half a second is enough for the enemy's vision to trigger on the proxy, and the entry is
        // keyed by the proxy's ViewId.
        Engine.Run(0.5f);
        Assert.True(Host.Enemy.Vision.VisionsTriggered[p.ViewId]);
        Assert.Same(p.Avatar, Host.Enemy.Vision.TriggeredPlayer);
        using (ScopedPlayers.Enter(PlayerScope.Enemies))
            Assert.Contains(p.Avatar, SemiFunc.PlayerGetAll());
        Assert.DoesNotContain(p.Avatar, ScopedPlayers.Get(PlayerScope.Items));
        Assert.Equal(2, GameDirector.instance.PlayerCount);

        // Into the truck: the Items healer leaves it alone until Items joins its scopes.
        p.Anchor.position = new Vector3(-10f, 0f, 1f);
        // Within 1.5 s the avatar has followed the anchor, and the truck check and the last
        // navmesh position follow it too.
        Engine.Run(1.5f);
        Assert.Equal(p.Anchor.position, p.Avatar.transform.position);
        Assert.True(p.Avatar.RoomVolumeCheck.inTruck);
        Assert.Equal(new Vector3(-10f, 0f, 1f), p.Avatar.LastNavmeshPosition);
        Assert.Equal(0, healed);
        // Scopes can be changed on a live proxy, and the healer picks the proxy up within the next
        // 1.5 s.
        p.Scopes = PlayerScope.Enemies | PlayerScope.Items;
        Engine.Run(1.5f);
        Assert.True(healed > 0);

        Assert.Same(p, ProxyPlayer.Find(p.Avatar));
        Assert.Same(p, ProxyPlayer.FindById(p.ViewId));
        Assert.True(ProxyPlayer.IsProxy(p.Avatar));
        Assert.False(ProxyPlayer.IsProxy(Host.Player("Host")));
        Assert.Contains(p, ProxyPlayer.All);
    }

    [Fact]
    public void Create_refuses_without_an_anchor_or_with_an_id_already_taken()
    {
        Host.NewLevel();
        ProxyPlayer p = Host.Proxy(Vector3.zero, PlayerScope.Enemies);
        string log = Host.LogOf(() =>
        {
            // Both refusals return null and log a message rather than throw.
            Assert.Null(ProxyPlayer.Create(new ProxySettings()));
            Assert.Null(ProxyPlayer.Create(new ProxySettings { Anchor = p.Anchor, ViewId = p.ViewId }));
        });
        Assert.Contains("ProxyPlayer.Create: settings.Anchor is required.", log);
        Assert.Contains($"ProxyPlayer.Create: a proxy with ID {p.ViewId} already exists.", log);
    }

    [Fact]
    public void The_enemy_sees_bites_and_pushes_a_proxy_but_the_game_never_changes_its_health()
    {
        Host.NewLevel();
        GameObject crate = Host.Thing("Crate", new Vector3(2f, 0.4f, 8f));
        crate.AddComponent<BoxCollider>().size = new Vector3(0.8f, 0.8f, 0.8f);
        crate.AddComponent<Rigidbody>();
        PhysGrabObject body = crate.AddComponent<PhysGrabObject>();
        // A FeetOffset of 0.4 down from the crate at y 0.4 puts the feet at (2, 0, 8), which is
        // the position the 10-point hurt reports.
        ProxyPlayer p = ProxyPlayer.Create(new ProxySettings { Anchor = crate.transform, Body = body, Name = "Crate Proxy", FeetOffset = Vector3.down * 0.4f })!;
        List<ProxyDamage> hurts = new();
        p.Hurt += (_, hit) => hurts.Add(hit);

        string log = Host.LogOf(() => Engine.Run(6f));
        Assert.Single(Regex.Matches(log, "Enemy - Hunter saw proxy 'Crate Proxy'"));
        Assert.Contains(hurts, h => h.Amount == 10 && h.EnemyIndex == 0 && h.Position == new Vector3(2f, 0f, 8f));
        Assert.Contains(hurts, h => h.Amount == 5 && h.EnemyIndex == 0);
        // Hurts arrive only through the Hurt event: the avatar's own health stays at 100, the
        // body's rigidbody is pushed, and the avatar is never startled (-1).
        Assert.Equal(100, p.Avatar.playerHealth.health);
        Assert.NotEqual(Vector3.zero, body.rb.linearVelocity);
        Assert.Equal(-1f, p.Avatar.startledAt);

        Assert.Equal("Crate Proxy", SemiFunc.PlayerGetName(p.Avatar));
        Assert.Equal("Host", SemiFunc.PlayerGetName(Host.Player("Host")));
        Vector3 head = p.Avatar.playerAvatarVisuals.headLookAtTransform.position;
        // Game calls that would turn a real player's head or make it tumble leave a proxy
        // unchanged, while the real player still gets its 5 s override.
        SemiFunc.PlayerEyesOverride(p.Avatar, Vector3.zero, 1f, crate);
        Assert.Equal(head, p.Avatar.playerAvatarVisuals.headLookAtTransform.position);
        p.Avatar.tumble.TumbleOverrideTime(5f);
        Assert.Equal(0f, p.Avatar.tumble.overrideTime);
        Host.Player("Host").tumble.TumbleOverrideTime(5f);
        Assert.Equal(5f, Host.Player("Host").tumble.overrideTime);
    }

    [Fact]
    public void SetHealth_mirrors_clamped_Remove_marks_dead_and_it_is_gone_after_the_delay()
    {
        Host.NewLevel();
        ProxyPlayer p = Host.Proxy(new Vector3(-5f, 0f, -5f), PlayerScope.Enemies, "Mortal");
        // Health is clamped to the max, so 150 against 120 gives 120, on the ProxyPlayer and its
        // avatar alike.
        p.SetHealth(150, 120);
        Assert.Equal((120, 120), (p.Health, p.Avatar.playerHealth.health));
        // A negative health becomes 0, and a max of 0 is raised to 1.
        p.SetHealth(-5, 0);
        Assert.Equal((0, 1), (p.Health, p.MaxHealth));
        Assert.Equal((0, 1), (p.Avatar.playerHealth.health, p.Avatar.playerHealth.maxHealth));
        Engine.Run(0.5f);
        Assert.True(Host.Enemy.Vision.VisionsTriggered.ContainsKey(p.ViewId));

        p.Remove();
        Assert.False(p.Alive);
        Assert.True(p.Avatar.isDisabled && p.Avatar.deadSet);
        // The removed avatar still exists after 2.9 s and is gone by 3.1 s, and its registry entry
        // and vision record go with it.
        Engine.Run(2.9f);
        Assert.NotNull(p.Avatar);
        Engine.Run(0.2f);
        Assert.Null(p.Avatar);
        Assert.Null(ProxyPlayer.FindById(p.ViewId));
        Assert.False(Host.Enemy.Vision.VisionsTriggered.ContainsKey(p.ViewId));

        ProxyPlayer q = Host.Proxy(new Vector3(-5f, 0f, -5f), PlayerScope.Enemies, "Anchored");
        // Destroying the anchor ends the proxy; two steps are run before the check.
        Object.Destroy(q.Anchor.gameObject);
        Engine.Step();
        Engine.Step();
        Assert.False(q.Alive);
    }

    [Fact]
    public void A_mod_sees_Mods_proxies_through_game_helpers_and_the_games_own_calls_do_not()
    {
        Host.NewLevel();
        List<PlayerAvatar> own = GameDirector.instance.PlayerList;
        Assert.False(ScopedPlayers.HasProxies);
        // With no proxies, the Mods list is the game's own list object, not a copy.
        Assert.Same(own, ScopedPlayers.Get(PlayerScope.Mods));
        ProxyPlayer p = Host.Proxy(new Vector3(-5f, 0f, -5f), PlayerScope.Mods, "Modded");
        Assert.True(ScopedPlayers.HasProxies);
        // Scope None still gets the game's own list, even with a proxy present.
        Assert.Same(own, ScopedPlayers.Get(PlayerScope.None));
        // Outside any Enter, the game helpers include a Mods proxy, while PlayerCount stays at 2.
        Assert.Contains(p.Avatar, SemiFunc.PlayerGetAll());
        Assert.Contains(p.Avatar, ScopedPlayers.PlayerListForCurrentScope(GameDirector.instance));
        Engine.Step();
        Assert.Equal(2, GameDirector.instance.PlayerCount);

        using (ScopedPlayers.Enter(PlayerScope.Enemies))
        {
            Assert.Equal(PlayerScope.Enemies, ScopedPlayers.Current);
            Assert.DoesNotContain(p.Avatar, SemiFunc.PlayerGetAll());
            // Scopes nest: an inner Enter replaces the outer scope, its disposal restores Enemies,
            // and the outer disposal restores None.
            using (ScopedPlayers.Enter(PlayerScope.Mods))
                Assert.Contains(p.Avatar, SemiFunc.PlayerGetAll());
            Assert.Equal(PlayerScope.Enemies, ScopedPlayers.Current);
        }
        Assert.Equal(PlayerScope.None, ScopedPlayers.Current);
    }

    [Fact]
    public void Scoped_lists_are_built_once_per_scope_and_frame_and_rebuilt_when_the_proxies_change()
    {
        Host.NewLevel();
        Host.Proxy(new Vector3(-5f, 0f, -5f), PlayerScope.Enemies, "First");
        List<PlayerAvatar> first = ScopedPlayers.Get(PlayerScope.Enemies);
        Assert.Same(first, ScopedPlayers.Get(PlayerScope.Enemies));
        Assert.NotSame(first, ScopedPlayers.Get(PlayerScope.Enemies | PlayerScope.Items));
        // 3 is the two real players plus the one proxy.
        Assert.Equal(3, first.Count);
        ProxyPlayer second = Host.Proxy(new Vector3(-6f, 0f, -5f), PlayerScope.Enemies, "Second");
        List<PlayerAvatar> rebuilt = ScopedPlayers.Get(PlayerScope.Enemies);
        Assert.Contains(second.Avatar, rebuilt);
        // Adding a proxy rebuilt the list at once, and a new frame with no change keeps the same
        // list object.
        Engine.Step();
        Assert.Same(rebuilt, ScopedPlayers.Get(PlayerScope.Enemies));
        Assert.Equal(4, rebuilt.Count);
    }

    [Fact]
    public void A_hit_object_belongs_to_a_live_proxy_through_up_to_four_parents()
    {
        Host.NewLevel();
        GameObject body = Host.Thing("Body", new Vector3(-5f, 0.5f, -5f));
        body.AddComponent<BoxCollider>();
        ProxyPlayer p = ProxyPlayer.Create(new ProxySettings { Anchor = body.transform, Body = body.AddComponent<PhysGrabObject>() })!;
        GameObject deep = body;
        // Each pass adds one more level of nesting under the body; depths 1 to 4 resolve to the
        // proxy, and depth 5 does not.
        for (int depth = 1; depth <= 5; depth++)
        {
            GameObject child = new("Depth " + depth);
            child.transform.SetParent(deep.transform, false);
            deep = child;
            Assert.Equal(depth <= 4 ? p : null, ProxyRegistry.ByObject(deep));
        }
        Assert.Null(ProxyRegistry.ByObject(Host.Player("Host").gameObject));
        p.Remove();
        // After Remove, the body no longer maps to the proxy, even though the avatar lingers for
        // the remove delay.
        Assert.Null(ProxyRegistry.ByObject(body));
    }
}
