/*
 * Holds the data shapes for two emote sources: bundle-based emotes named by asset bundle and
 * primary or loop paths, and VMD emotes named by motion and audio files. Decoded VMD motion is
 * held as flat per-frame arrays.
 */
using UnityEngine;

namespace MegaTooManyEmotes.Shared
{
    internal readonly record struct MegaEmoteDef(
        string Key,
        string DisplayName,
        string AnimBundle,
        string PrimaryAnimPath,
        string LoopAnimPath,
        string AudioBundle,
        string PrimaryAudioPath,
        string LoopAudioPath,
        bool CanMove,
        bool IsBaseOverlap);

    internal readonly record struct VmdEmoteDef(
        string Key,
        string DisplayName,
        string MotionFile,
        string AudioFile,
        bool CanMove,
        bool IsBaseOverlap);

    internal sealed class VmdClipData
    {
        internal readonly int BoneCount;
        internal readonly int FrameCount;
        internal readonly float Fps;
        internal readonly float Duration;
        internal readonly HumanBodyBones[] BoneIds;
        internal readonly float[] HipsPos;
        /// <summary>
        /// Rotations are stored as shorts rather than floats.
        /// </summary>
        internal readonly short[] BoneQuats;

        /// <summary>
        /// The arrays are kept by reference, not copied, and readonly only blocks reassigning the
        /// fields. A caller that changes an array afterwards changes this clip's data.
        /// </summary>
        internal VmdClipData(int boneCount, int frameCount, float fps, float duration, HumanBodyBones[] boneIds, float[] hipsPos, short[] boneQuats)
        {
            BoneCount = boneCount;
            FrameCount = frameCount;
            Fps = fps;
            Duration = duration;
            BoneIds = boneIds;
            HipsPos = hipsPos;
            BoneQuats = boneQuats;
        }
    }
}
