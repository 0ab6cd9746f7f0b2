using System;
using System.Linq;
using HarmonyLib;

namespace VashtaNerada
{
    // A player in NoExplode dies without the burst and keeps their head, so the body stays whole to rise.
    [HarmonyPatch(typeof(PlayerDeathEffects), nameof(PlayerDeathEffects.Trigger))]
    internal static class NoExplodePatch
    {
        static bool Prefix(PlayerDeathEffects __instance) => !Held(p => p.playerDeathEffects == __instance);

        internal static bool Held(Func<PlayerAvatar, bool> owns)
        {
            NeradaDirector director = NeradaDirector.Instance;
            return director && GameDirector.instance
                && SemiFunc.PlayerGetList().Any(p => p && owns(p) && director.NoExplode.Contains(NeradaDirector.Key(p)));
        }
    }

    // The head drops once the id has left NoExplode (DropDeathHead).
    [HarmonyPatch(typeof(PlayerDeathHead), nameof(PlayerDeathHead.Trigger))]
    internal static class NoDeathHeadPatch
    {
        static bool Prefix(PlayerDeathHead __instance) => !NoExplodePatch.Held(p => p.playerDeathHead == __instance);
    }

    // On the host, the body of a player who died possessed rises as a husk.
    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.PlayerDeath))]
    internal static class HuskRisePatch
    {
        static void Postfix(PlayerAvatar __instance)
        {
            NeradaDirector director = NeradaDirector.Instance;
            if (director && Net.IsHost && director.NoExplode.Contains(NeradaDirector.Key(__instance)))
                director.HostSpawnHusk(__instance);
        }
    }
}
