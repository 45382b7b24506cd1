/*
 * After TooManyEmotes clears its audio clip cache, unloads the pack's lazily loaded bundle clips
 * and re-registers the remaining clips.
 */
using HarmonyLib;
using MegaTooManyEmotes.Shared;

namespace MegaTooManyEmotes.Patches
{
    [HarmonyPatch(typeof(TooManyEmotes.HarmonyPatches.Audio.AudioManager_Patches), nameof(TooManyEmotes.HarmonyPatches.Audio.AudioManager_Patches.ClearAudioClipCache))]
    internal static class AudioManagerClearCachePatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            MegaEmoteLoader.OnClearAudioClipCache();
        }
    }
}
