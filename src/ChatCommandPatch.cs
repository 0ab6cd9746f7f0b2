/*
 * A Harmony prefix on ChatMessageSend catches three words typed by the local player, ignoring case
 * and surrounding spaces. Returning false keeps the word out of chat: spawn and hidden are sent to
 * the master client with the sender's key, and ug toggles immunity on this machine only.
 */
using HarmonyLib;

namespace VashtaNerada
{
    // Chat commands of the local player: "spawn", "hidden" and "ug" go to the mod instead of the chat.
    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.ChatMessageSend))]
    internal static class ChatCommandPatch
    {
        static bool Prefix(PlayerAvatar __instance, string message)
        {
            // Messages from other avatars, null messages and any other text go on to the game's
            // chat unchanged.
            if (__instance != PlayerAvatar.instance || message == null) return true;
            switch (message.Trim().ToLowerInvariant())
            {
                case "spawn":
                    Net.ToMaster(NeradaDirector.MsgSpawnCmd, NeradaDirector.Key(__instance));
                    return false;
                case "hidden":
                    Net.ToMaster(NeradaDirector.MsgHiddenCmd, NeradaDirector.Key(__instance));
                    return false;
                case "ug":
                    NeradaDirector.ToggleImmune();
                    return false;
                default:
                    return true;
            }
        }
    }
}
