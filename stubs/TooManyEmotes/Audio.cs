// Stand-in for the TooManyEmotes mod's audio cache; not the mod itself. The clip collections keep
// the mod's own field names, which the plug-in finds by reflection.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TooManyEmotes.Audio
{
    public static class AudioManager
    {
        private static HashSet<AudioClip> loadedAudioClips = new();
        private static HashSet<AudioClip> loadedAudioClipsDmcaFree = new();
        private static Dictionary<string, AudioClip> audioClipsDictDmca = new();
        private static Dictionary<string, AudioClip> audioClipsDictDmcaFree = new();

        /// <summary>A cached clip by name, with its data loaded; null when the mod has none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AudioClip LoadAudioClip(string clipName)
        {
            if (string.IsNullOrEmpty(clipName) ||
                (!audioClipsDictDmca.TryGetValue(clipName, out var clip) && !audioClipsDictDmcaFree.TryGetValue(clipName, out clip)))
            {
                return null;
            }

            if (clip.loadState == AudioDataLoadState.Unloaded)
            {
                clip.LoadAudioData();
            }

            return clip;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool AudioExists(string audioName) =>
            !string.IsNullOrEmpty(audioName) && (audioClipsDictDmca.ContainsKey(audioName) || audioClipsDictDmcaFree.ContainsKey(audioName));

        /// <summary>Unloads every cached clip's data and empties the cache.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ClearAudioClipCache()
        {
            foreach (var clip in loadedAudioClips.Concat(loadedAudioClipsDmcaFree))
            {
                clip.UnloadAudioData();
            }

            loadedAudioClips.Clear();
            loadedAudioClipsDmcaFree.Clear();
            audioClipsDictDmca.Clear();
            audioClipsDictDmcaFree.Clear();
        }
    }
}

namespace TooManyEmotes.HarmonyPatches.Audio
{
    public static class AudioManager_Patches
    {
        /// <summary>The mod's hook for leaving a game, where it drops its cached audio.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ClearAudioClipCache() => TooManyEmotes.Audio.AudioManager.ClearAudioClipCache();
    }
}
