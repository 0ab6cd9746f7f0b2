using System.Collections.Generic;
using HarmonyLib;

namespace VashtaNerada
{
    // The enemy that the hidden ones replaced: it stays away when the game spawns it again.
    [HarmonyPatch(typeof(EnemyParent), nameof(EnemyParent.Spawn))]
    internal static class EnemyBanishPatch
    {
        public static readonly HashSet<EnemyParent> Banished = new HashSet<EnemyParent>();

        static bool Prefix(EnemyParent __instance) => !Banished.Contains(__instance);
    }
}
