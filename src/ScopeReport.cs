/*
 * Holds a static snapshot of the last build and formats it as text. Set copies a Discovery.Result
 * and the rewrite and failure counts into the shared lists and properties, clearing them first so
 * each build replaces the previous one, and then marks Ready. ScopeOf, Summary and Full read that
 * snapshot, so before any Set they see empty lists, zero counts and None.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ScopePartitioningLibrary
{
    /// What the library found when it last built: per-item counts, grouped for the summary,
    /// full detail in Full.
    public static class ScopeReport
    {
        static readonly List<PlayerLookup> lookups = new List<PlayerLookup>();
        static readonly List<string> helpers = new List<string>();

        /// <summary>
        /// Callers get the live list behind the read-only view, so a later Set changes what they
        /// see.
        /// </summary>
        public static IReadOnlyList<PlayerLookup> Lookups { get { return lookups; } }
        public static IReadOnlyList<string> Helpers { get { return helpers; } }
        public static int ListReadsRewritten { get; private set; }
        public static int PatchFailures { get; private set; }
        public static bool Ready { get; private set; }

        /// What scope a method was given. None if it was never found or not patched.
        public static PlayerScope ScopeOf(string className, string methodName)
        {
            // Lookup is by the exact 'Class.Method' text and takes the first match, so a lookup
            // that exists but is unpatched still answers None.
            string name = className + "." + methodName;
            PlayerLookup l = lookups.FirstOrDefault(x => x.Name == name);
            return l != null && l.Patched ? l.Scope : PlayerScope.None;
        }

        internal static void Set(Discovery.Result found, int rewrites, int failures)
        {
            lookups.Clear();
            lookups.AddRange(found.Lookups);
            helpers.Clear();
            helpers.AddRange(found.HelperNames);
            ListReadsRewritten = rewrites;
            PatchFailures = failures;
            Ready = true;
        }

        public static string Summary()
        {
            StringBuilder sb = new StringBuilder(
                string.Format("{0} {1}: {2} player lookups found, {3} SemiFunc helpers; ",
                    Plugin.Name, Plugin.Version, lookups.Count, helpers.Count));
            List<string> parts = new List<string>();
            // Only patched lookups are counted here, ordered by flag value; a combined scope such
            // as Enemies | NPCs (9) forms its own group after NPCs and prints as 'Enemies, NPCs'.
            foreach (var g in lookups.Where(l => l.Patched).GroupBy(l => l.Scope).OrderBy(g => (int)g.Key))
            {
                parts.Add(string.Format("{0} {1}", g.Key, g.Count()));
            }
            // 'none scoped' appears when no lookup is patched.
            sb.Append(parts.Count > 0 ? string.Join(", ", parts) : "none scoped");
            // Unpatched lookups are counted here rather than grouped above.
            sb.Append(string.Format("; {0} left alone (real players only); {1} list reads rewritten",
                lookups.Count(l => !l.Patched), ListReadsRewritten));
            if (PatchFailures > 0)
            {
                sb.Append(string.Format("; {0} could not be patched (see the warnings)", PatchFailures));
            }
            // The proxy figures come from ProxyLookups at call time, not from the snapshot Set
            // stored.
            sb.Append(string.Format("; {0} enemy / hurt-collider methods know proxy hit colliders ({1} calls)",
                ProxyLookups.Targets.Count, ProxyLookups.Rewrites));
            sb.Append(". With no proxies the game sees exactly its own players.");
            return sb.ToString();
        }

        /// Every lookup grouped by scope. Unscoped entries are listed only when asked for.
        public static string Full(bool includeUnscoped)
        {
            StringBuilder sb = new StringBuilder("Player lookups by scope (rule; R = reads GameDirector.PlayerList, W = also changes it so its reads are left alone, H = calls SemiFunc helpers):");
            // Unpatched lookups fold into the None group together with any patched one whose scope
            // is None, and int.MaxValue sorts that group last.
            foreach (var g in lookups.GroupBy(l => l.Patched ? l.Scope : PlayerScope.None)
                .OrderBy(g => g.Key == PlayerScope.None ? int.MaxValue : (int)g.Key))
            {
                if (g.Key == PlayerScope.None && !includeUnscoped)
                {
                    continue;
                }
                sb.Append(string.Format("\n[{0}] {1}", g.Key == PlayerScope.None ? "None: left alone" : g.Key.ToString(), g.Count()));
                foreach (PlayerLookup l in g)
                {
                    // Letters join without spaces: a lookup that reads and writes the list and
                    // calls helpers A and B shows 'RWH A,B'.
                    string how = (l.ReadsListDirectly ? "R" : "")
                        + (l.WritesList ? "W" : "")
                        + (l.HelpersCalled.Count > 0 ? "H " + string.Join(",", l.HelpersCalled) : "");
                    sb.Append("\n  " + l.Name + "  (" + l.Rule + "; " + how + ")");
                }
            }
            // The helper list is appended whether or not the None group was skipped.
            sb.Append("\nSemiFunc helpers: " + string.Join(", ", helpers));
            return sb.ToString();
        }
    }
}
