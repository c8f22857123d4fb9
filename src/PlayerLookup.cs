using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Code = Mono.Cecil.Cil.Code;
using UnityEngine;

namespace ScopePartitioningLibrary;

/// <summary>One method the mod will wrap with a scope.</summary>
public sealed class PlayerLookup
{
    /// <summary>The method, as the game has it now.</summary>
    public MethodBase? Method { get; internal set; }

    /// <summary>Declaring type + method, for log messages.</summary>
    public string Name { get; internal set; }

    /// <summary>Which group of players this method deals with. See <see cref="ScopeRules"/>.</summary>
    public PlayerScope Scope { get; internal set; }

    /// <summary>Why that group, in one line.</summary>
    public string Rule { get; internal set; }

    /// <summary>True if the method reads the list itself; false if it only does so through a helper.</summary>
    public bool ReadsListDirectly { get; internal set; }

    /// <summary>True if the method changes the list (add/remove), which is always the host's whole-level job.</summary>
    public bool WritesList { get; internal set; }

    /// <summary>The helpers it calls that read the list, if any.</summary>
    public IReadOnlyList<string> HelpersCalled { get; internal set; }

    /// <summary>False if Harmony couldn't patch it (the log says which).</summary>
    public bool Patched { get; internal set; }
}

/// <summary>
/// See which methods read <c>GameDirector.PlayerList</c>, directly or through a helper, by reading the
/// game's code (IL) with Cecil and then finding the matching methods in the running game.
/// </summary>
internal static class Discovery
{
    /// <summary>
    /// Names here never join the helper set and are never patched as helpers. They are matched by
    /// name alone, so every overload is excluded.
    /// </summary>
    private static readonly HashSet<string> NotHelpers = new HashSet<string>
    {
        // RPC wrappers: declared "void", but the call succeeds or does nothing depending on ownership and master.
        "MasterOnlyRPC", "OwnerOnlyRPC", "MasterAndOwnerOnlyRPC",
        // Strict lookups: null unless the named player is there. The mod relies on null as "not mine".
        "PlayerAvatarGetFromPhotonPlayer", "PlayerAvatarGetFromSteamID", "PlayerAvatarGetFromSteamIDshort", "PlayerGetFromSteamID",
        // Loud all-players actions the owner must keep doing themselves.
        "InPlayerCameraAny", "PlayerCameraRemoteRefresh", "NetworkThrottleViewpointsTick", "NetworkThrottleSendViewpointsTick",
    };

    /// <summary>
    /// These are List&lt;PlayerAvatar&gt; members that change its contents; set_Item is the
    /// indexer's setter.
    /// </summary>
    private static readonly HashSet<string> Mutators = new HashSet<string>
    {
        "Add", "AddRange", "Insert", "InsertRange", "Remove", "RemoveAt", "RemoveAll", "RemoveRange", "Clear", "Sort", "Reverse", "set_Item"
    };

    internal sealed class Result
    {
        /// <summary>The leaf lookups to wrap.</summary>
        public readonly List<PlayerLookup> Lookups = new List<PlayerLookup>();

        /// <summary>SemiFunc helpers that read the list themselves; their list reads get rewritten directly.</summary>
        public readonly List<MethodBase> HelperReaders = new List<MethodBase>();

        /// <summary>The same helpers, as their game-code names (for the log).</summary>
        public readonly List<string> HelperNames = new List<string>();

        /// <summary>Methods that look a component up on a player (e.g. "get the closest PlayerTumble"); return their <c>hitCollider</c> instead.</summary>
        public readonly List<MethodBase> ComponentLookups = new List<MethodBase>();
    }

    internal static Result Scan(System.Action<string> warn)
    {
        System.Reflection.Assembly assembly = typeof(GameDirector).Assembly;
        System.Reflection.Module module = assembly.ManifestModule;
        Result result = new Result();

        string path = assembly.Location;
        var rp = new Mono.Cecil.ReaderParameters { ReadSymbols = false };
        // Cecil reads the game assembly from disk. Its definitions are disposed with this block,
        // so the result holds only runtime MethodBase objects.
        using (AssemblyDefinition asm = AssemblyDefinition.ReadAssembly(path, rp))
        {
            // Every method that has code.
            List<MethodDefinition> all = new List<MethodDefinition>();
            // GetTypes includes nested types, so their methods are scanned too.
            foreach (var type in asm.MainModule.GetTypes())
                foreach (var method in type.Methods)
                    if (method.HasBody) all.Add(method);

            // 1. Which methods touch GameDirector.PlayerList directly.
            HashSet<MethodDefinition> directReaders = new HashSet<MethodDefinition>();
            Dictionary<MethodDefinition, List<string>> helperCalls = new Dictionary<MethodDefinition, List<string>>();
            HashSet<MethodDefinition> listWriters = new HashSet<MethodDefinition>();
            foreach (MethodDefinition m in all)
            {
                Mono.Collections.Generic.Collection<Instruction> body = m.Body.Instructions;
                for (int i = 0; i < body.Count; i++)
                {
                    Instruction ins = body[i];
                    if ((ins.OpCode.Code == Code.Ldfld || ins.OpCode.Code == Code.Ldflda) &&
                        ins.Operand is FieldReference f && f.Name == "PlayerList" && f.DeclaringType.FullName == "GameDirector")
                    {
                        directReaders.Add(m);
                        if (ChangesListRightAway(body, i)) listWriters.Add(m);
                    }
                    else if ((ins.OpCode.Code == Code.Call || ins.OpCode.Code == Code.Callvirt) &&
                             ins.Operand is MethodReference mr && mr.DeclaringType.FullName == "SemiFunc")
                    {
                        if (!helperCalls.TryGetValue(m, out var list)) helperCalls[m] = list = new List<string>();
                        if (!list.Contains(mr.Name)) list.Add(mr.Name);
                    }
                }
            }

            // 2. The helpers: everything in SemiFunc that reads the list, directly or through another such helper.
            HashSet<string> helpers = new HashSet<string>();
            foreach (MethodDefinition m in directReaders)
                if (m.DeclaringType.FullName == "SemiFunc" && !NotHelpers.Contains(m.Name))
                    helpers.Add(m.Name);
            // This repeats until a pass adds nothing. For example, if B reads the list, A calls B
            // and C calls A, then A and then C are added. It ends because the set only grows and
            // SemiFunc is finite.
            bool grew = true;
            while (grew)
            {
                grew = false;
                foreach (var kv in helperCalls)
                {
                    MethodDefinition m = kv.Key;
                    if (m.DeclaringType.FullName != "SemiFunc" || helpers.Contains(m.Name) || NotHelpers.Contains(m.Name)) continue;
                    if (kv.Value.Exists(helpers.Contains))
                    {
                        helpers.Add(m.Name);
                        grew = true;
                    }
                }
            }

            // 3. The things that get looked up on a player: their hitCollider is what counts as "the player".
            foreach (MethodDefinition m in all)
            {
                string owner = Outer(m.DeclaringType);
                // Nested types are judged by their outermost type. Only HurtCollider, SemiFunc,
                // and code whose rule yields Enemies are searched for component lookups.
                if (owner != "HurtCollider" && owner != "SemiFunc" && ScopeRules.Decide(owner, m.Name, out _) != PlayerScope.Enemies)
                    continue;
                bool looksUp = false;
                foreach (Instruction ins in m.Body.Instructions)
                {
                    if ((ins.OpCode.Code != Code.Call && ins.OpCode.Code != Code.Callvirt) || ins.Operand is not GenericInstanceMethod g) continue;
                    // Only generic GetComponent or GetComponentInParent calls for PlayerTumble or
                    // PlayerAvatar count.
                    if ((g.Name == "GetComponentInParent" || g.Name == "GetComponent") &&
                        (g.DeclaringType.FullName == "UnityEngine.Component" || g.DeclaringType.FullName == "UnityEngine.GameObject") &&
                        g.GenericArguments.Count == 1 &&
                        (g.GenericArguments[0].FullName == "PlayerTumble" || g.GenericArguments[0].FullName == "PlayerAvatar"))
                    { looksUp = true; break; }
                }
                if (!looksUp) continue;
                MethodBase? runtime = Resolve(module, m, warn);
                if (runtime != null) result.ComponentLookups.Add(runtime);
            }

            // 4. Everything the mod will wrap.
            result.HelperNames.AddRange(helpers);
            // Ordinal sorting keeps the log order the same on every run.
            result.HelperNames.Sort(System.StringComparer.Ordinal);

            foreach (MethodDefinition m in all)
            {
                bool direct = directReaders.Contains(m);
                // Only calls to names in the final helper set count, not every SemiFunc call.
                List<string> calls = helperCalls.TryGetValue(m, out List<string> list) ? list.FindAll(helpers.Contains) : new List<string>();
                if (!direct && calls.Count == 0) continue;

                MethodBase? runtime = Resolve(module, m, warn);
                // SemiFunc methods never become lookups. Direct readers that don't write get their
                // list reads rewritten instead, so they follow the caller's scope.
                if (m.DeclaringType.FullName == "SemiFunc")
                {
                    if (NotHelpers.Contains(m.Name)) continue;
                    if (direct && runtime != null && !listWriters.Contains(m)) result.HelperReaders.Add(runtime);
                    continue;
                }

                PlayerScope scope = ScopeRules.Decide(Outer(m.DeclaringType), m.Name, out string rule);
                // A method not found at runtime gets scope None, which Apply skips.
                result.Lookups.Add(new PlayerLookup
                {
                    Method = runtime,
                    Name = m.DeclaringType.FullName + "." + m.Name,
                    Scope = runtime != null ? scope : PlayerScope.None,
                    Rule = runtime != null ? rule : "not found at runtime",
                    ReadsListDirectly = direct,
                    WritesList = listWriters.Contains(m),
                    HelpersCalled = calls,
                });
            }
        }

        // Ordinal sorting by name gives a stable order for the log.
        result.Lookups.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
        return result;
    }

    /// <summary>True if the method immediately changes what's in the list, which should always mean the host's game as a whole.</summary>
    private static bool ChangesListRightAway(Mono.Collections.Generic.Collection<Instruction> body, int i)
    {
        // This looks at most six instructions past the load. For example, ldfld PlayerList,
        // ldarg.1, callvirt Add counts as a write. The first call decides the answer. A branch,
        // return, or store means the list goes somewhere this check does not follow, so it is not
        // a write.
        for (int k = i + 1; k < body.Count && k <= i + 6; k++)
        {
            Instruction ins = body[k];
            if ((ins.OpCode.Code == Code.Call || ins.OpCode.Code == Code.Callvirt) && ins.Operand is MethodReference mr)
                return Mutators.Contains(mr.Name) &&
                       mr.DeclaringType.FullName == "System.Collections.Generic.List`1<PlayerAvatar>";
            if (ins.OpCode.FlowControl != FlowControl.Next)
                return false;
            if (ins.OpCode.Code == Code.Stloc || ins.OpCode.Code == Code.Stloc_S || ins.OpCode.Code == Code.Stloc_0 ||
                ins.OpCode.Code == Code.Stloc_1 || ins.OpCode.Code == Code.Stloc_2 || ins.OpCode.Code == Code.Stloc_3 ||
                ins.OpCode.Code == Code.Stfld)
                return false;
        }
        return false;
    }

    private static string Outer(TypeDefinition t) { while (t.DeclaringType != null) t = t.DeclaringType; return t.FullName; }

    private static MethodBase? Resolve(System.Reflection.Module module, MethodDefinition m, System.Action<string> warn)
    {
        try
        {
            // This relies on the token Cecil read from the file resolving to the same method in
            // the loaded module. Any failure is logged and gives null.
            return module.ResolveMethod((int)m.MetadataToken.ToUInt32());
        }
        catch (System.Exception e)
        {
            warn($"Couldn't find {m.FullName} at runtime: {e.Message}");
            return null;
        }
    }
}

/// <summary>
/// Installs the Harmony patches discovered by <see cref="Discovery"/> and rewrites the list reads in the
/// direct readers, so reading them also respects whatever <see cref="ScopeContext"/> is current.
/// </summary>
internal static class Patcher
{
    internal static int Rewrites => readsIn.Values.Sum();
    internal static int Failures { get; private set; }

    /// <summary>List reads rewritten in each method, kept once however often Harmony rebuilds it.</summary>
    private static readonly Dictionary<MethodBase, int> readsIn = new Dictionary<MethodBase, int>();

    /// <summary>
    /// This maps each patched method to its scope for the shared prefix, and only holds methods
    /// whose patch succeeded.
    /// </summary>
    private static readonly Dictionary<MethodBase, PlayerScope> scopeOf = new Dictionary<MethodBase, PlayerScope>();

    private static readonly FieldInfo PlayerListField = AccessTools.Field(typeof(GameDirector), nameof(GameDirector.PlayerList));
    private static readonly MethodInfo ScopedList = AccessTools.Method(typeof(ScopedPlayers), nameof(ScopedPlayers.PlayerListForCurrentScope));

    internal static void Apply(Harmony harmony, Discovery.Result found, System.Action<string> warn)
    {
        HarmonyMethod pre = new HarmonyMethod(AccessTools.Method(typeof(Patcher), nameof(Enter)));
        HarmonyMethod post = new HarmonyMethod(AccessTools.Method(typeof(Patcher), nameof(Exit)));
        HarmonyMethod rewrite = new HarmonyMethod(AccessTools.Method(typeof(Patcher), nameof(RewriteListReads)));

        foreach (PlayerLookup lookup in found.Lookups)
        {
            // Scope None means "leave as is". Those methods keep reading the real
            // list.
            if (lookup.Scope == PlayerScope.None || lookup.Method == null) continue;
            try
            {
                // The scope is registered before patching and removed again if Patch throws.
                scopeOf[lookup.Method] = lookup.Scope;
                // Writers get no transpiler, so add and remove still act on the real list. They
                // still get the scope, which helpers they call will see.
                harmony.Patch(lookup.Method, prefix: pre, finalizer: post,
                    transpiler: (lookup.ReadsListDirectly && !lookup.WritesList) ? rewrite : null);
                lookup.Patched = true;
            }
            catch (System.Exception e)
            {
                Failures++;
                scopeOf.Remove(lookup.Method);
                warn($"Couldn't patch {lookup.Name} ({lookup.Scope}); it keeps seeing real players only. {e.Message}");
            }
        }

        HarmonyMethod lookupRewrite = new HarmonyMethod(AccessTools.Method(typeof(ProxyLookups), nameof(ProxyLookups.Rewrite)));
        foreach (MethodBase m in found.ComponentLookups)
        {
            try
            {
                harmony.Patch(m, transpiler: lookupRewrite);
                // Targets only gains methods whose patch went through.
                ProxyLookups.Targets.Add(m);
            }
            catch (System.Exception e)
            {
                Failures++;
                warn("Couldn't patch " + m.DeclaringType?.Name + "." + m.Name + " for proxy hit colliders: " + e.Message);
            }
        }
        foreach (MethodBase helper in found.HelperReaders)
        {
            // Helpers get no prefix or finalizer, so they read whatever scope their caller set.
            try { harmony.Patch(helper, transpiler: rewrite); }
            catch (System.Exception e)
            {
                Failures++;
                warn("Couldn't patch the helper SemiFunc." + helper.Name + ": " + e.Message);
            }
        }
    }

    /// <summary>Every patched lookup runs like this: with the scope it wants seeing through, put back afterwards.</summary>
    private static void Enter(MethodBase? __originalMethod, out PlayerScope __state)
    {
        // A method missing from the map keeps the current scope. Whatever Enter returns goes to
        // Restore in the finalizer.
        __state = ScopeContext.Enter(__originalMethod != null && scopeOf.TryGetValue(__originalMethod, out PlayerScope scope)
            ? scope
            : ScopeContext.Current);
    }

    /// <summary>
    /// A finalizer runs even when the method throws, so the scope is always put back. Returning the
    /// exception rethrows it unchanged.
    /// </summary>
    private static System.Exception? Exit(PlayerScope __state, System.Exception? __exception)
    {
        ScopeContext.Restore(__state);
        return __exception;
    }

    /// <summary>Replaces each read of PlayerList with a call that returns the list for the current scope.</summary>
    private static IEnumerable<CodeInstruction> RewriteListReads(IEnumerable<CodeInstruction> instructions, MethodBase original)
    {
        int reads = 0;
        foreach (CodeInstruction ins in instructions)
        {
            // Only Ldfld is matched; Ldflda reads are left as they are. Rewrites counts matches
            // across all patched methods, each method once.
            if (ins.opcode == System.Reflection.Emit.OpCodes.Ldfld && ins.operand is FieldInfo f && f == PlayerListField)
            {
                ins.opcode = System.Reflection.Emit.OpCodes.Call;
                ins.operand = ScopedList;
                reads++;
            }
            yield return ins;
        }
        readsIn[original] = reads;
    }
}
