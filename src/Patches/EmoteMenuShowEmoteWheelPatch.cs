/*
 * Hooks the opening of the TooManyEmotes emote wheel so the pack's tab is added once the menu's
 * slot lists exist.
 */
using System;
using HarmonyLib;
using MegaTooManyEmotes.Shared;

namespace MegaTooManyEmotes.Patches
{
    /// <summary>
    /// Postfix on TooManyEmotes.UI.EmoteMenu.ShowEmoteWheel that adds the pack's custom
    /// loadout tab once the emote menu has been built.
    /// </summary>
    [HarmonyPatch(typeof(TooManyEmotes.UI.EmoteMenu), nameof(TooManyEmotes.UI.EmoteMenu.ShowEmoteWheel), new Type[] { typeof(int) })]
    internal static class EmoteMenuShowEmoteWheelPatch
    {
        // Runs after every ShowEmoteWheel(int) call; the loader's checks make later calls do
        // nothing.
        [HarmonyPostfix]
        private static void Postfix()
        {
            MegaEmoteLoader.EnsureCustomLoadoutTabRegistered();
        }
    }
}
