using System.Collections.Generic;
using UnityEngine;

namespace ScopePartitioningLibrary
{
    /// The one object a mod needs to ask "who is valid for my context?" instead of scanning
    /// GameDirector's list directly. The game's data stays authoritative, and proxies are
    /// folded in by the library rather than by the writer.
    public static class ScopedPlayers
    {
        /// The scope currently in effect.
        public static PlayerScope Current { get { return ScopeContext.Current; } }

        /// Are any proxies alive right now?
        public static bool HasProxies { get { return ProxyRegistry.Count > 0; } }

        /// The players valid in `scope`. None returns the game's own list for every caller.
        public static List<PlayerAvatar> Get(PlayerScope scope)
        {
            // None returns the game's own list object, not a copy, so anything a caller changes in
            // it changes the game's data.
            return ListFor(GameDirector.instance, scope);
        }

        /// Sets the current scope until the returned handle is disposed.
        public static ScopeHandle Enter(PlayerScope scope)
        {
            return new ScopeHandle(ScopeContext.Enter(scope));
        }

        /// The player list for the scope that is in effect right now.
        public static List<PlayerAvatar> PlayerListForCurrentScope(GameDirector director)
        {
            return ListFor(director, ScopeContext.Effective());
        }

        static readonly List<PlayerAvatar> Empty = new List<PlayerAvatar>();

        /// Each list is built once per scope and handed out until a proxy changes or the
        /// frame moves on, when it is rebuilt.
        static readonly Dictionary<PlayerScope, List<PlayerAvatar>> cache = new Dictionary<PlayerScope, List<PlayerAvatar>>();
        static readonly Dictionary<PlayerScope, int> cacheFrame = new Dictionary<PlayerScope, int>();
        static int cacheVersion = -1;

        /// The real players plus every proxy visible to `scope`.
        internal static List<PlayerAvatar> ListFor(GameDirector director, PlayerScope scope)
        {
            List<PlayerAvatar> real = director != null ? director.PlayerList : null;
            // With no proxy visible to this scope the cache is skipped, so with no proxies every
            // caller sees exactly the game's list.
            if (scope == PlayerScope.None || !ProxyRegistry.AnyVisibleTo(scope))
            {
                // A missing director yields one shared empty list, never null.
                return real ?? Empty;
            }

            // Any change to the registry drops every cached list, so a list never outlives the
            // proxies it was built from.
            if (cacheVersion != ProxyRegistry.Version)
            {
                cache.Clear();
                cacheFrame.Clear();
                cacheVersion = ProxyRegistry.Version;
            }
            int frame = Time.frameCount;
            List<PlayerAvatar> built;
            // A hit needs both a cached list and the current frame; within one frame every caller
            // gets the same list object.
            if (cache.TryGetValue(scope, out built) && cacheFrame[scope] == frame)
            {
                return built;
            }
            // A list from an earlier frame is cleared and refilled in place, so a caller still
            // holding it sees its contents change.
            if (built == null)
            {
                cache[scope] = built = new List<PlayerAvatar>();
            }
            built.Clear();
            if (real != null)
            {
                built.AddRange(real);
            }
            foreach (ProxyPlayer p in ProxyRegistry.All)
            {
                // Any shared flag counts, so asking for Enemies | NPCs also takes a proxy scoped
                // to NPCs only. Contains skips avatars already present. For example, 3 real
                // players and two proxies sharing one avatar give 4 entries.
                if (p.Avatar != null && (p.Scopes & scope) != PlayerScope.None && !built.Contains(p.Avatar))
                {
                    built.Add(p.Avatar);
                }
            }
            cacheFrame[scope] = frame;
            return built;
        }

        /// Restores the prior context when disposed, so `using` is safe.
        public readonly struct ScopeHandle : System.IDisposable
        {
            readonly PlayerScope previous;
            internal ScopeHandle(PlayerScope previous) { this.previous = previous; }
            /// <summary>
            /// Restores the scope saved at Enter, so nested handles must be disposed in reverse
            /// order.
            /// </summary>
            public void Dispose() { ScopeContext.Restore(previous); }
        }
    }
}
