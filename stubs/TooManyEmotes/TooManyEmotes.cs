// Stand-in for the TooManyEmotes mod that this plug-in extends; not the mod itself. A small working
// replacement with only the members the plug-in calls: its clip lists and prefabs, the emote list
// built from those clips, per-emote extra data, unlock checks and the emote controller. Members that
// the plug-in patches are kept from being inlined so the patches always run.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TooManyEmotes
{
    public static class Plugin
    {
        public static List<AnimationClip> customAnimationClips = new();
        public static HashSet<AnimationClip> customAnimationClipsHash = new();
        public static Dictionary<string, AnimationClip> customAnimationClipsLoopDict = new();
        public static List<AnimationClip> complementaryAnimationClips = new();
        public static GameObject radialMenuPrefab = StandInPrefabs.BuildRadialMenu();
        public static GameObject humanoidSkeletonPrefab = StandInPrefabs.BuildHumanoidSkeleton();
    }

    public class UnlockableEmote
    {
        public string emoteName;
        public string displayName;
        public AnimationClip animationClip;
        public AnimationClip loopAnimationClip;
        public bool complementary;
        public string overrideAudioClipName = string.Empty;
        public string overrideAudioLoopClipName = string.Empty;
        public bool canMoveWhileEmoting;
        public bool isBoomboxAudio = true;

        public override string ToString() => displayName;
    }

    public static class EmotesManager
    {
        public static List<UnlockableEmote> allUnlockableEmotes = new();
        public static Dictionary<string, UnlockableEmote> allUnlockableEmotesDict = new();
        public static List<UnlockableEmote> complementaryEmotes = new();
        private static List<UnlockableEmote> complementaryEmotesDefault = new();
        public static List<UnlockableEmote> allEmotesTier0 = new();
        public static List<UnlockableEmote> allEmotesTier1 = new();
        public static List<UnlockableEmote> allEmotesTier2 = new();
        public static List<UnlockableEmote> allEmotesTier3 = new();

        /// <summary>
        /// One emote per clip in customAnimationClips: a clip "x_start" is emote "x", followed by
        /// "x_loop" from the loop dictionary. Clips in complementaryAnimationClips are free for
        /// everyone; the stand-in puts every other emote in the first tier.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void BuildEmotesList()
        {
            foreach (var list in new[] { allUnlockableEmotes, complementaryEmotes, complementaryEmotesDefault, allEmotesTier0, allEmotesTier1, allEmotesTier2, allEmotesTier3 })
            {
                list.Clear();
            }

            allUnlockableEmotesDict.Clear();
            foreach (var clip in Plugin.customAnimationClips)
            {
                var emoteName = clip.name.EndsWith("_start") ? clip.name[..^"_start".Length] : clip.name;
                if (allUnlockableEmotesDict.ContainsKey(emoteName))
                {
                    continue;
                }

                Plugin.customAnimationClipsLoopDict.TryGetValue(emoteName + "_loop", out var loopClip);
                var emote = new UnlockableEmote
                {
                    emoteName = emoteName,
                    displayName = emoteName,
                    animationClip = clip,
                    loopAnimationClip = loopClip,
                    complementary = Plugin.complementaryAnimationClips.Contains(clip),
                };
                allUnlockableEmotes.Add(emote);
                allUnlockableEmotesDict[emoteName] = emote;
                if (emote.complementary)
                {
                    complementaryEmotes.Add(emote);
                    complementaryEmotesDefault.Add(emote);
                }
                else
                {
                    allEmotesTier0.Add(emote);
                }
            }
        }
    }

    /// <summary>Extra flags by emote name, kept across list rebuilds and applied to the emotes.</summary>
    public static class AdditionalEmoteData
    {
        private static readonly HashSet<string> CanMoveWhileEmoting = new();
        private static readonly HashSet<string> DoesNotUseBoombox = new();

        public static void SetCanMoveWhileEmoting(string emoteName)
        {
            CanMoveWhileEmoting.Add(emoteName);
            SetAdditionalEmoteData();
        }

        public static void SetEmoteDoesNotUseBoombox(string emoteName)
        {
            DoesNotUseBoombox.Add(emoteName);
            SetAdditionalMusicData();
        }

        public static void SetAdditionalEmoteData()
        {
            foreach (var emote in EmotesManager.allUnlockableEmotes)
            {
                emote.canMoveWhileEmoting |= CanMoveWhileEmoting.Contains(emote.emoteName);
            }
        }

        public static void SetAdditionalMusicData()
        {
            foreach (var emote in EmotesManager.allUnlockableEmotes)
            {
                emote.isBoomboxAudio &= !DoesNotUseBoombox.Contains(emote.emoteName);
            }
        }

        /// <summary>The stand-in ships no emote props, so there is nothing to attach.</summary>
        public static void SetAdditionalPropData()
        {
        }
    }

    public static class SessionManager
    {
        /// <summary>The emotes the local player has unlocked.</summary>
        public static List<UnlockableEmote> unlockedEmotes = new();

        /// <summary>Free emotes count as unlocked for everyone; the stand-in has one local player.</summary>
        public static bool IsEmoteUnlocked(UnlockableEmote emote, string playerUsername = "") =>
            emote != null && (emote.complementary || unlockedEmotes.Contains(emote));
    }

    public class EmoteController : MonoBehaviour
    {
        public bool initialized;
        public bool isPerformingEmote;
        public UnlockableEmote performingEmote;
        public Transform humanoidSkeleton;
        public Animator animator;
        private float _emoteStartTime;

        /// <summary>Seconds into the emote's clip, wrapping at the clip's length.</summary>
        public float currentAnimationTime
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (!isPerformingEmote || performingEmote?.animationClip == null)
                {
                    return 0f;
                }

                var elapsed = Time.time - _emoteStartTime;
                var length = performingEmote.animationClip.length;
                return length > 0f ? elapsed % length : elapsed;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PerformEmote(UnlockableEmote emote)
        {
            performingEmote = emote;
            isPerformingEmote = emote != null;
            _emoteStartTime = Time.time;
        }

        /// <summary>Joins another controller's emote at the point it has reached.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SyncWithEmoteController(EmoteController emoteController)
        {
            if (emoteController == null || !emoteController.isPerformingEmote)
            {
                return;
            }

            performingEmote = emoteController.performingEmote;
            isPerformingEmote = true;
            _emoteStartTime = emoteController._emoteStartTime;
        }

        /// <summary>Called by the engine after each frame's animation.</summary>
        private void LateUpdate()
        {
            if (initialized && isPerformingEmote)
            {
                TranslateAnimation();
            }
        }

        /// <summary>The mod copies the skeleton's pose onto the player's model here; the stand-in has no player model.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TranslateAnimation()
        {
        }
    }
}
