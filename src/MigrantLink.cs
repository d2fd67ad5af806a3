using UnityEngine;

namespace PredatorsHunt
{
    /// <summary>
    /// The one thing this mod borrows from Migrant Colonists, and only when that mod is installed and active: a field on migrants
    /// it put in the world. Predators Hunt does not reference that mod's assembly, so without it this class's answers are all
    /// "no link".
    /// </summary>
    internal static class MigrantLink
    {
        /// <summary>
        /// GetStableHashCode gives the same key on every machine, so this matches the key the
        /// migrants mod writes into the ZDO.
        /// </summary>
        private static readonly int GroupKey = "mc_group".GetStableHashCode();

        /// <summary>
        /// The migrants mod stamps the same int onto a whole herd/troop.
        /// </summary>
        internal static bool InHerd(ZDO zdo)
        {
            // Zero is the default when the field is absent, so any ZDO the migrants mod never
            // stamped counts as not in a herd.
            return zdo != null && zdo.GetInt(GroupKey, 0) != 0;
        }
    }
}
