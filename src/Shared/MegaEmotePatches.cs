/*
 * Routes TooManyEmotes emote list building, audio lookups, emote menu setup and emote playback
 * into MegaEmoteLoader and VmdEmotePlayer through Harmony prefixes and postfixes. The audio
 * prefixes answer from the loader first and fall through to the original method on a miss. The
 * menu hooks register the custom loadout tab and refresh pack emotes. The EmoteController prefixes
 * give VmdEmotePlayer a turn before each original runs, and the animation-time getter hook can
 * replace the original's value.
 */
using HarmonyLib;
using TooManyEmotes;
using TooManyEmotes.Audio;
using TooManyEmotes.UI;
using UnityEngine;

namespace MegaTooManyEmotes.Shared
{
    /// <summary>
    /// TME から Mega エモートへ割り込む Harmony パッチ群。
    /// </summary>
    [HarmonyPatch]
    internal static class MegaEmotePatches
    {
        [HarmonyPatch(typeof(EmotesManager), nameof(EmotesManager.BuildEmotesList))]
        [HarmonyPostfix]
        private static void AfterBuildEmotesList()
        {
            // As a postfix this runs after the original has filled the emote list, so the metadata
            // has emotes to apply to.
            MegaEmoteLoader.ApplyMetadataToEmotes();
        }

        [HarmonyPatch(typeof(AudioManager), nameof(AudioManager.ClearAudioClipCache))]
        [HarmonyPostfix]
        private static void AfterClearAudioClipCache()
        {
            // Runs only after the original cache clear has finished, so the loader reacts to a
            // completed clear.
            MegaEmoteLoader.OnClearAudioClipCache();
        }

        [HarmonyPatch(typeof(AudioManager), nameof(AudioManager.LoadAudioClip))]
        [HarmonyPrefix]
        private static bool PrefixLoadAudioClip(string clipName, ref AudioClip __result)
        {
            // A found-but-null clip counts as a miss, so the original loader still gets a chance.
            if (MegaEmoteLoader.TryGetAudioClip(clipName, out AudioClip megaClip) && megaClip != null)
            {
                __result = megaClip;
                // Returning false skips the original LoadAudioClip, leaving the Mega clip as the
                // result.
                return false;
            }

            return true;
        }

        [HarmonyPatch(typeof(AudioManager), nameof(AudioManager.AudioExists))]
        [HarmonyPrefix]
        private static bool PrefixAudioExists(string audioName, ref bool __result)
        {
            // Only a hit is forced to true; a miss runs the original, so TME's own answer stands.
            if (MegaEmoteLoader.HasAudioClip(audioName))
            {
                __result = true;
                return false;
            }

            return true;
        }

        [HarmonyPatch(typeof(EmoteMenu), nameof(EmoteMenu.InitializeUI))]
        [HarmonyPostfix]
        private static void AfterInitializeUI()
        {
            MegaEmoteLoader.EnsureCustomLoadoutTabRegistered();
        }

        [HarmonyPatch(typeof(EmoteMenu), nameof(EmoteMenu.OpenEmoteMenu))]
        [HarmonyPrefix]
        private static void BeforeOpenEmoteMenu()
        {
            // Repeats the registration done after InitializeUI, then refreshes the pack tab before
            // the original opens the menu.
            MegaEmoteLoader.EnsureCustomLoadoutTabRegistered();
            MegaEmoteLoader.RefreshPackTabEmotes();
        }

        /// <summary>
        /// The target is named by string, so renaming that method is not caught at compile time.
        /// </summary>
        [HarmonyPatch(typeof(EmoteController), "TranslateAnimation")]
        [HarmonyPrefix]
        private static void BeforeTranslateAnimation(EmoteController __instance)
        {
            VmdEmotePlayer.OnBeforeTranslateAnimation(__instance);
        }

        [HarmonyPatch(typeof(EmoteController), nameof(EmoteController.PerformEmote))]
        [HarmonyPrefix]
        private static void BeforePerformEmote(EmoteController __instance, UnlockableEmote emote)
        {
            VmdEmotePlayer.OnBeforePerformEmote(__instance, emote);
        }

        [HarmonyPatch(typeof(EmoteController), nameof(EmoteController.SyncWithEmoteController))]
        [HarmonyPrefix]
        private static void BeforeSyncWithEmoteController(EmoteController __instance, EmoteController emoteController)
        {
            VmdEmotePlayer.OnBeforeSyncWithEmoteController(__instance, emoteController);
        }

        [HarmonyPatch(typeof(EmoteController), nameof(EmoteController.currentAnimationTime), MethodType.Getter)]
        [HarmonyPrefix]
        private static bool BeforeGetCurrentAnimationTime(EmoteController __instance, ref float __result)
        {
            // The player's return value decides the getter's flow: false skips the original and
            // returns __result as set by the player.
            return VmdEmotePlayer.OnGetCurrentAnimationTime(__instance, ref __result);
        }
    }
}
