/*
 * Plain data holding an amount, a world position, an enemy index and a ByHeal flag.
 */
using UnityEngine;

namespace ScopePartitioningLibrary
{
    public struct ProxyDamage
    {
        public int Amount;
        public Vector3 Position;
        public int EnemyIndex;
        public bool ByHeal;
    }
}
