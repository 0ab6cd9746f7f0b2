using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VashtaNerada
{
    // A flashlight near a hidden one goes dark, whatever the game's flashlight code does, and comes back as it was.
    [HarmonyPatch(typeof(FlashlightController), "Update")]
    internal static class FlashlightPatch
    {
        // darkened flashlights, with their state from before
        static readonly Dictionary<Light, bool> dark = new Dictionary<Light, bool>();

        static void Postfix(FlashlightController __instance) => Apply(__instance);

        // Called last in the frame, after everything else that may have turned a flashlight on.
        public static void EnforceOff()
        {
            foreach (FlashlightController f in Object.FindObjectsByType<FlashlightController>(FindObjectsSortMode.None)) Apply(f);
        }

        static void Apply(FlashlightController f)
        {
            Light light = f ? f.spotlight : null;
            if (!light) return;
            NeradaDirector director = NeradaDirector.Instance;
            if (director && director.NearestEntityDistance(light.transform.position) <= Plugin.DarknessRadius.Value)
            {
                if (!dark.ContainsKey(light)) dark[light] = light.enabled;
                light.enabled = false;
            }
            else if (dark.TryGetValue(light, out bool was))
            {
                light.enabled = was;
                dark.Remove(light);
            }
        }
    }
}
