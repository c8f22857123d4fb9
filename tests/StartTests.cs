/*
 * Tests for the library's start, its scope rules and its reports, mostly checked against state
 * that Host already holds from earlier starts: the captured log, a second log from a switched-off
 * start, and the config written under BepInEx's config path. The tests check the start summary and
 * report order, the config-driven scope overrides, the precedence order used by ScopeRules.Decide,
 * the counts and line formats of ScopeReport, what Discovery.Scan returns and how the debug key is
 * parsed. ScopeRules holds its overrides as shared state, so the one test that replaces them
 * restores Host.Overrides when it ends.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using ScopePartitioningLibrary;
using UnityEngine;
using Xunit;

namespace ScopePartitioningLibrary.Tests;

/// The start, the scope overrides and the report, and the rules they rest on.
public class StartTests
{
    [Fact]
    public void Start_binds_the_config_scans_patches_and_logs_the_summary_then_the_report()
    {
        string log = Host.Log;
        Assert.True(Plugin.Active);
        // The config file is named after Plugin.Guid, and each section header and key line must
        // appear in its text.
        string cfg = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".cfg"));
        foreach (string key in new[] { "[General]", "Enabled = true", "[Scopes]", "Overrides = " + Host.Overrides, "[Report]",
            "LogFullReport = true", "IncludeUnscoped = false", "[Debug]", "VerboseLog = true", "TestProxyKey = F8" })
            Assert.Contains(key, cfg);
        // The per-scope counts add up to the lookup total: Enemies 2, Items 1, the combined
        // Enemies, Items group 1 and 2 left alone make 6.
        int summary = log.IndexOf("ScopePartitioningLibrary 1.0.0: 6 player lookups found, 2 SemiFunc helpers; Enemies 2, Items 1, Enemies, Items 1; 2 left alone");
        Assert.True(summary >= 0, log);
        Assert.DoesNotContain("not found in this game version", log);
        // The full report follows, without the unscoped group.
        int report = log.IndexOf("Player lookups by scope");
        // The report must come after the summary in the log.
        Assert.True(report > summary);
        // With IncludeUnscoped = false, the unscoped group is left out of the logged report.
        Assert.DoesNotContain("None: left alone", log);
    }

    [Fact]
    public void Switched_off_start_patches_nothing_and_Create_refuses()
    {
        Assert.Contains("ScopePartitioningLibrary 1.0.0 is switched off in the config: nothing patched.", Host.OffLog);
        Assert.DoesNotContain("player lookups found", Host.OffLog);
        Assert.Contains("ProxyPlayer.Create: the library is switched off", Host.OffLog);
        // Create gives null while the library is switched off.
        Assert.Null(Host.MadeWhileOff);
    }

    [Fact]
    public void Overrides_from_the_config_move_game_code_and_bad_entries_are_warned_and_skipped()
    {
        // A bad override entry only produces a warning; the entries after it are still read.
        Assert.Contains("[Warning: ScopePartitioningLibrary] [Scopes] Override 'Bogus' has no '=': skipped.", Host.Log);
        Assert.Contains("[Scopes] Override 'X=Nowhere': unknown scope: skipped.", Host.Log);
        // These scopes come from Host.Overrides, not from the name patterns alone.
        Assert.Equal(PlayerScope.Enemies | PlayerScope.Items, ScopeReport.ScopeOf("EnemyHunter", "Update"));
        Assert.Equal(PlayerScope.Enemies, ScopeReport.Lookups.Single(l => l.Name.StartsWith("EnemyOnScreen/")).Scope);

        // The enemy's brain now hears an Items proxy beside it.
        Host.NewLevel();
        // The Items proxy stands one unit in front of the enemy, and a single Engine step is
        // enough for the hunter to pick its avatar as Target.
        ProxyPlayer heard = Host.Proxy(Host.Enemy.transform.position + Vector3.forward, PlayerScope.Items, "Heard");
        Engine.Step();
        Assert.Same(heard.Avatar, Host.Enemy.GetComponent<EnemyHunter>().Target);
    }

    [Fact]
    public void Rules_go_method_override_then_class_override_then_name_then_patterns_then_None()
    {
        var warnings = new System.Collections.Generic.List<string>();
        try
        {
            // Entries may be separated by ',' or ';', several scopes are joined with '|', and a
            // 'Class.Method' key overrides a single method.
            ScopeRules.SetOverrides("TruckHealer=Enemies|NPCs, EnemyHunter.Update=None; =Items; Ghost=Sideways", warnings.Add);
            // The method override wins even though the class name starts with Enemy.
            Assert.Equal(PlayerScope.None, ScopeRules.Decide("EnemyHunter", "Update", out string rule));
            Assert.Equal("config override (method)", rule);
            // Start has no override, so the name pattern decides.
            Assert.Equal(PlayerScope.Enemies, ScopeRules.Decide("EnemyHunter", "Start", out rule));
            Assert.Equal("name starts with Enemy", rule);
            Assert.Equal(PlayerScope.Enemies | PlayerScope.NPCs, ScopeRules.Decide("TruckHealer", "Update", out rule));
            Assert.Equal("config override (class)", rule);
            // The class-name rule outranks the Enemy prefix pattern and gives None here.
            Assert.Equal(PlayerScope.None, ScopeRules.Decide("EnemyOnScreen", "Logic", out rule));
            Assert.Equal("class name", rule);
            Assert.Equal(PlayerScope.Items, ScopeRules.Decide("ItemTrap", "Update", out _));
            Assert.Equal(PlayerScope.None, ScopeRules.Decide("Sparrow", "Update", out rule));
            Assert.Equal("no rule", rule);
            // Warnings arrive in the same order as the entries in the string.
            Assert.Equal(new[] { "Override '=Items' has no '=': skipped.", "Override 'Ghost=Sideways': unknown scope: skipped." }, warnings);

            // A blank string clears every override, so TruckHealer falls back to its non-override
            // scope, Items.
            ScopeRules.SetOverrides(" ", warnings.Add);
            Assert.Equal(PlayerScope.Items, ScopeRules.Decide("TruckHealer", "Update", out _));
        }
        finally
        {
            // The overrides are put back so that tests reading the shared rules see them as they
            // were after the start.
            ScopeRules.SetOverrides(Host.Overrides, _ => { });
        }
    }

    [Fact]
    public void Report_for_callers_names_each_lookup_its_scope_and_how_it_reads()
    {
        Assert.True(ScopeReport.Ready);
        Assert.Equal(new[] { "PlayerGetAll", "PlayerGetNearestPlayerAvatarWithinRange" }, ScopeReport.Helpers);
        Assert.Equal(0, ScopeReport.PatchFailures);
        // Four direct reads of the player list were rewritten.
        Assert.Equal(4, ScopeReport.ListReadsRewritten);
        PlayerLookup writer = ScopeReport.Lookups.Single(l => l.Name == "PlayerAvatar.Start");
        // PlayerAvatar.Start both reads and writes the list and is left unpatched.
        Assert.True(writer.ReadsListDirectly && writer.WritesList && !writer.Patched);
        PlayerLookup hunter = ScopeReport.Lookups.Single(l => l.Name == "EnemyHunter.Update");
        Assert.False(hunter.ReadsListDirectly);
        Assert.Equal(new[] { "PlayerGetNearestPlayerAvatarWithinRange" }, hunter.HelpersCalled);
        Assert.Equal(PlayerScope.Items, ScopeReport.ScopeOf("TruckHealer", "Update"));
        Assert.Equal(PlayerScope.None, ScopeReport.ScopeOf("GameDirector", "Update"));
        Assert.Equal(PlayerScope.None, ScopeReport.ScopeOf("Nowhere", "Update"));
        Assert.Contains("Items 1; 2 left alone", ScopeReport.Summary());

        string full = ScopeReport.Full(true);
        // Each report line is two spaces, the lookup name, two spaces, then the rule and flags in
        // parentheses: RW for a list reader and writer, H followed by the helpers called.
        Assert.Contains("\n  PlayerAvatar.Start  (class name; RW)", full);
        Assert.Contains("\n  EnemyHunter.Update  (config override (method); H PlayerGetNearestPlayerAvatarWithinRange)", full);
        // When included, the unscoped group comes after the Items group.
        Assert.True(full.IndexOf("[None: left alone] 2") > full.IndexOf("[Items] 1"));
        Assert.EndsWith("SemiFunc helpers: PlayerGetAll, PlayerGetNearestPlayerAvatarWithinRange", full);
        Assert.DoesNotContain("None: left alone", ScopeReport.Full(false));
    }

    [Fact]
    public void Discovery_finds_readers_helpers_through_helpers_and_component_lookups_but_never_the_excluded_names()
    {
        // Any message from the scan fails the test.
        Discovery.Result found = Discovery.Scan(message => Assert.Fail(message));
        Assert.Equal(new[] { "PlayerGetAll" }, found.HelperReaders.Select(m => m.Name));
        Assert.DoesNotContain("PlayerAvatarGetFromSteamID", found.HelperNames);
        Assert.DoesNotContain(found.Lookups, l => l.Name.StartsWith("SemiFunc."));
        // The component lookups are sorted by name because the test does not rely on the order the
        // scan finds them in.
        Assert.Equal(new[] { "EnemyVision.Sees", "HurtCollider.Update" },
            found.ComponentLookups.Select(m => m.DeclaringType!.Name + "." + m.Name).OrderBy(n => n));
        Assert.All(found.Lookups, l => Assert.NotNull(l.Method));
    }

    [Fact]
    public void A_test_key_is_read_as_a_keyboard_shortcut_and_empty_keeps_it_off()
    {
        Assert.Equal(KeyCode.F8, DebugProxy.Key.Value.MainKey);
        KeyboardShortcut both = KeyboardShortcut.Parse("LeftControl + F8");
        Assert.Equal(KeyCode.F8, both.MainKey);
        Assert.Equal(new[] { KeyCode.LeftControl }, both.Modifiers);
        // An empty key parses to KeyCode.None, which leaves the test proxy key off.
        Assert.Equal(KeyCode.None, KeyboardShortcut.Parse("").MainKey);
    }
}
