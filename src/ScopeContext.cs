using System;
using System.Diagnostics;
using System.Reflection;

namespace ScopePartitioningLibrary;

// The scope a patched call should see for proxies. Set by the library's own loops; otherwise Mods when
// the call started in a plugin assembly other than this library (Harmony and MonoMod frames are skipped),
// and None when it came from the game itself.
internal static class ScopeContext
{
    private static readonly Assembly GameAssembly = typeof(GameDirector).Assembly;
    private static readonly Assembly OwnAssembly = typeof(ScopeContext).Assembly;

    /// <summary>
    /// Each thread keeps its own scope, so a loop on one thread doesn't change what another sees.
    /// </summary>
    [ThreadStatic] private static PlayerScope current;

    // The scope currently being simulated (or PlayerScope.None outside a loop).
    internal static PlayerScope Current => current;

    // Enter/restore a scope around a call the library's own engine is making.
    internal static PlayerScope Enter(PlayerScope scope)
    {
        // Restoring with the returned value lets nested loops unwind to the outer scope.
        PlayerScope previous = current;
        current = scope;
        return previous;
    }

    internal static void Restore(PlayerScope previous) => current = previous;

    // The scope a patched call should see right now.
    internal static PlayerScope Effective()
    {
        if (current != PlayerScope.None) return current;
        // The stack walk is costly, so it runs only when some proxy is visible to mods.
        if (!ProxyRegistry.AnyVisibleTo(PlayerScope.Mods)) return PlayerScope.None;
        return CalledFromMod() ? PlayerScope.Mods : PlayerScope.None;
    }

    private static bool CalledFromMod()
    {
        StackTrace trace = new(2, false); // skip ourselves and our patched caller
        for (int i = 0; i < trace.FrameCount; i++)
        {
            System.Type dt = trace.GetFrame(i)?.GetMethod()?.DeclaringType;
            if (dt == null) continue;
            Assembly asm = dt.Assembly;
            if (asm == OwnAssembly) continue;                           // our own Harmony prefixes
            // Calls routed through SemiFunc are skipped, so the caller behind them decides.
            if (asm == GameAssembly && dt == typeof(SemiFunc)) continue; // dispatches straight to the patched body
            string name = asm.GetName().Name;
            if (name.StartsWith("0Harmony") || name.StartsWith("MonoMod") || name.StartsWith("HarmonySharedState"))
                continue; // another patched method nested below the actual caller
            // The first frame that isn't this library, SemiFunc or Harmony/MonoMod decides.
            return asm != GameAssembly; // a plugin (True) or the game's own code (False)
        }
        // A stack with no deciding frame counts as the game's own call.
        return false;
    }
}
