/*
 * Plays gzip-compressed binary animation clips on humanoid emote controllers by writing bone
 * rotations and the hips position directly, in place of their normal animation. LoadVmdBinary
 * decodes a file, RegisterClip stores the result under an emote name, and the hook methods act
 * only when a controller performs one of those names. Each controller gets a start-time clock,
 * which sync copies between controllers, and a cached array of bone transforms. One shared
 * skeleton calibration, built once from a cloned prefab, converts clip rotations and hips offsets
 * into each rig's local space.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using TooManyEmotes;
using UnityEngine;

namespace MegaTooManyEmotes.Shared;

internal static class VmdEmotePlayer
{
    /// <summary>
    /// Arrays sized by this are indexed directly by HumanBodyBones values, so every id below
    /// LastBone has its own slot.
    /// </summary>
    private const int BoneSlotCount = (int)HumanBodyBones.LastBone;
    /// <summary>
    /// Keyed by the emote's name, compared ordinally; a name missing from here leaves every hook a
    /// no-op for that emote.
    /// </summary>
    private static readonly Dictionary<string, VmdClipData> ClipsByEmoteKey = new(StringComparer.Ordinal);
    /// <summary>
    /// Weak tables drop an entry once its controller is collected, so per-controller data needs no
    /// explicit cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<EmoteController, Transform[]> ControllerBoneCache = new();
    private static readonly ConditionalWeakTable<EmoteController, VmdPlaybackClock> ControllerClocks = new();
    /// <summary>
    /// Scratch buffer refilled on every ApplyFrameToController call and shared by all controllers,
    /// holding this frame's clip rotation per bone slot.
    /// </summary>
    private static readonly Quaternion[] FrameQuats = new Quaternion[BoneSlotCount];
    private static SkeletonCalibration? _calibration;
    /// <summary>
    /// Set before calibration starts, so a failed calibration is never retried and playback stays
    /// disabled from then on.
    /// </summary>
    private static bool _calibrationAttempted;
    private static ManualLogSource? _log;

    internal static void SetLogger(ManualLogSource log)
    {
        _log = log;
    }

    internal static void RegisterClip(string emoteKey, VmdClipData data)
    {
        // A second registration under the same key replaces the earlier clip.
        ClipsByEmoteKey[emoteKey] = data;
    }

    /// <summary>
    /// Reads, after gzip decompression and little-endian: the 4-byte tag, a uint16 version, a
    /// uint16 bone count, a uint32 frame count, a float fps, one int32 bone id per bone, then for
    /// each frame three hips floats followed by four int16 components per bone. Returns null on any
    /// header check failing or on a read error, such as a truncated file.
    /// </summary>
    internal static VmdClipData? LoadVmdBinary(string path)
    {
        try
        {
            using var raw = File.OpenRead(path);
            using var gz = new GZipStream(raw, CompressionMode.Decompress);
            using var br = new BinaryReader(gz, System.Text.Encoding.ASCII, false);

            var magic = br.ReadBytes(4);
            if (magic.Length != 4 || magic[0] != (byte)'V' || magic[1] != (byte)'M' || magic[2] != (byte)'D' || magic[3] != (byte)'B')
            {
                _log?.LogError($"Invalid VMDB magic header in '{path}'.");
                return null;
            }

            var version = br.ReadUInt16();
            if (version != 1)
            {
                _log?.LogError($"Unsupported VMDB version {version} in '{path}'.");
                return null;
            }

            var boneCount = br.ReadUInt16();
            // A count above int.MaxValue turns negative in the cast and is rejected by the check
            // below.
            var frameCount = (int)br.ReadUInt32();
            var fps = br.ReadSingle();
            if (boneCount == 0 || frameCount <= 0 || fps <= 0f)
            {
                _log?.LogError($"Corrupt VMDB metadata in '{path}' (bones={boneCount}, frames={frameCount}, fps={fps}).");
                return null;
            }

            var boneIds = new HumanBodyBones[boneCount];
            for (var i = 0; i < boneCount; i++)
                boneIds[i] = (HumanBodyBones)br.ReadInt32();

            var hipsPos = new float[frameCount * 3];
            // Frames are stored back to back, boneCount*4 shorts each; with 2 bones, frame 3
            // starts at index 24.
            var boneQuats = new short[frameCount * boneCount * 4];

            for (var f = 0; f < frameCount; f++)
            {
                var posBase = f * 3;
                hipsPos[posBase + 0] = br.ReadSingle();
                hipsPos[posBase + 1] = br.ReadSingle();
                hipsPos[posBase + 2] = br.ReadSingle();

                var quatFrameBase = f * (boneCount * 4);
                for (var b = 0; b < boneCount * 4; b++)
                    boneQuats[quatFrameBase + b] = br.ReadInt16();
            }

            // Duration runs from the first to the last frame, so 31 frames at 30 fps give 1.0 s; a
            // single frame is given one frame's length so the modulo below never divides by zero.
            float duration = frameCount > 1 ? (frameCount - 1) / fps : 1f / fps;
            return new VmdClipData(boneCount, frameCount, fps, duration, boneIds, hipsPos, boneQuats);
        }
        catch (Exception ex)
        {
            _log?.LogError($"Failed to read VMDB file '{path}': {ex}");
            return null;
        }
    }

    /// <summary>
    /// A new clock starts at the current time, so a controller seen for the first time plays from
    /// frame 0.
    /// </summary>
    private static VmdPlaybackClock GetOrCreateClock(EmoteController controller)
    {
        if (ControllerClocks.TryGetValue(controller, out var clock))
            return clock;

        clock = new VmdPlaybackClock { StartTime = Time.time };
        ControllerClocks.Add(controller, clock);
        return clock;
    }

    internal static void OnBeforePerformEmote(EmoteController controller, UnlockableEmote emote)
    {
        if (controller == null || emote == null || string.IsNullOrEmpty(emote.emoteName))
            return;

        if (!ClipsByEmoteKey.ContainsKey(emote.emoteName))
            return;

        // Restarting the clock here makes every new performance of a registered emote begin at its
        // first frame.
        GetOrCreateClock(controller).StartTime = Time.time;
    }

    internal static void OnBeforeSyncWithEmoteController(EmoteController controller, EmoteController target)
    {
        if (controller == null || target == null || target.performingEmote == null || string.IsNullOrEmpty(target.performingEmote.emoteName))
            return;

        if (!ClipsByEmoteKey.ContainsKey(target.performingEmote.emoteName))
            return;

        // Copying the target's start time puts the follower in phase with it; a target with no
        // clock yet gets one starting now.
        GetOrCreateClock(controller).StartTime = GetOrCreateClock(target).StartTime;
    }

    /// <summary>
    /// Returns false after writing the looped clip time into result, and true, leaving result
    /// untouched, when the controller isn't playing a registered clip.
    /// </summary>
    internal static bool OnGetCurrentAnimationTime(EmoteController controller, ref float result)
    {
        if (controller == null || !controller.isPerformingEmote || controller.performingEmote == null || string.IsNullOrEmpty(controller.performingEmote.emoteName))
            return true;

        if (!ClipsByEmoteKey.TryGetValue(controller.performingEmote.emoteName, out var clip))
            return true;

        var elapsed = Mathf.Max(0f, Time.time - GetOrCreateClock(controller).StartTime);
        // The time loops: with a 1.0 s clip, 2.3 s elapsed reports 0.3.
        result = clip.Duration <= 0f ? 0f : elapsed % clip.Duration;
        return false;
    }

    internal static void OnBeforeTranslateAnimation(EmoteController controller)
    {
        if (controller == null || !controller.initialized || !controller.isPerformingEmote)
            return;

        var performing = controller.performingEmote;
        if (performing == null || string.IsNullOrEmpty(performing.emoteName))
            return;

        if (!ClipsByEmoteKey.TryGetValue(performing.emoteName, out var clip))
            return;

        ApplyFrameToController(controller, clip);
    }

    /// <summary>
    /// Builds this frame's rotations in FrameQuats, folds in bones the rig lacks, places the hips,
    /// then writes every bone's local rotation. It quits early when the skeleton, the animator, the
    /// calibration or the bone array is missing.
    /// </summary>
    private static void ApplyFrameToController(EmoteController controller, VmdClipData data)
    {
        if (controller.humanoidSkeleton == null || controller.animator == null)
            return;

        var cal = EnsureCalibration();
        if (cal == null) return;

        var boneTransforms = GetOrCreateBoneArray(controller, data);
        if (boneTransforms == null) return;

        float currentTime = Mathf.Max(0f, Time.time - GetOrCreateClock(controller).StartTime);
        // Looped seconds times fps gives a fractional frame, clamped to the last frame; 0.41 s at
        // 30 fps gives frame 12.3.
        float currentFrame = Mathf.Clamp((data.Duration > 0 ? (currentTime % data.Duration) : 0f) * data.Fps, 0f, data.FrameCount - 1);
        int frameA = Mathf.Min((int)currentFrame, data.FrameCount - 1);
        int frameB = Mathf.Min(frameA + 1, data.FrameCount - 1);
        // For frame 12.3 this gives frameA 12, frameB 13 and lerp 0.3; on the last frame both
        // indices match and the pair stays in range.
        float lerp = currentFrame - frameA;

        // Dividing a stored short by 32767 maps its range to about -1..1.
        const float q15 = 1f / 32767f;

        // Slots the clip doesn't cover stay identity, so later composition and writes leave them
        // unrotated.
        for (int i = 0; i < BoneSlotCount; i++)
            FrameQuats[i] = Quaternion.identity;

        int stride = data.BoneCount * 4;
        int idxA = frameA * stride;
        int idxB = frameB * stride;

        for (int b = 0; b < data.BoneCount; b++)
        {
            int boneIdInt = (int)data.BoneIds[b];
            // The unsigned compare rejects negative ids and ids past the last slot in one test.
            if ((uint)boneIdInt >= (uint)BoneSlotCount) continue;

            int offsetA = idxA + (b * 4);
            int offsetB = idxB + (b * 4);

            Quaternion qA = new Quaternion(
                data.BoneQuats[offsetA + 0] * q15,
                data.BoneQuats[offsetA + 1] * q15,
                data.BoneQuats[offsetA + 2] * q15,
                data.BoneQuats[offsetA + 3] * q15
            );

            Quaternion qB = new Quaternion(
                data.BoneQuats[offsetB + 0] * q15,
                data.BoneQuats[offsetB + 1] * q15,
                data.BoneQuats[offsetB + 2] * q15,
                data.BoneQuats[offsetB + 3] * q15
            );

            // Slerp is skipped on exact frames, where qA already is the answer.
            FrameQuats[boneIdInt] = lerp > 0f ? Quaternion.Slerp(qA, qB, lerp) : qA;
        }

        // Bones the rig lacks can't be written, so their clip rotation is folded into a neighbour
        // that exists; the order of each product keeps parent before child.
        ComposeMissingBone(cal, HumanBodyBones.UpperChest, HumanBodyBones.Chest);
        ComposeMissingBone(cal, HumanBodyBones.Neck, HumanBodyBones.Head);
        ComposeMissingBone(cal, HumanBodyBones.LeftShoulder, HumanBodyBones.LeftUpperArm);
        ComposeMissingBone(cal, HumanBodyBones.RightShoulder, HumanBodyBones.RightUpperArm);
        ComposeMissingDistalFingers(cal);

        int posA = frameA * 3;
        int posB = frameB * 3;
        Vector3 hipsPos = new Vector3(
            Mathf.Lerp(data.HipsPos[posA + 0], data.HipsPos[posB + 0], lerp),
            Mathf.Lerp(data.HipsPos[posA + 1], data.HipsPos[posB + 1], lerp),
            Mathf.Lerp(data.HipsPos[posA + 2], data.HipsPos[posB + 2], lerp)
        );

        Transform hipsBone = boneTransforms[(int)HumanBodyBones.Hips];
        if (hipsBone != null)
        {
            // The clip's hips offset is laid along the calibrated right, up and forward axes,
            // scaled, and added to the rest hips position in the skeleton root's local space
            // before conversion to world.
            Vector3 localTarget = cal.HipsRestRootPos +
                                  (cal.CharRightLocal * hipsPos.x +
                                   cal.CharUpLocal * hipsPos.y +
                                   cal.CharForwardLocal * hipsPos.z) * cal.MmdToRootScale;

            hipsBone.position = controller.humanoidSkeleton.TransformPoint(localTarget);
        }

        for (int b = 0; b < data.BoneCount; b++)
        {
            int boneId = (int)data.BoneIds[b];
            if ((uint)boneId >= BoneSlotCount || !cal.HasBone[boneId]) continue;

            Transform? targetBone = boneTransforms[boneId];
            if (targetBone == null) continue;

            // The clip rotation sits between the parent's inverse rest rotation and the bone's
            // rest rotation, all in character-aligned axes; an identity clip rotation yields the
            // calibrated rest local rotation.
            targetBone.localRotation = cal.InvRestParentWorldRot[boneId] * FrameQuats[boneId] * cal.RestWorldRot[boneId];
        }
    }

    /// <summary>
    /// Acts only when the rig lacks missingBone but has the fallback. UpperChest is a child of
    /// Chest, so it is multiplied on the right; Neck and shoulders are parents of their fallback,
    /// so they go on the left.
    /// </summary>
    private static void ComposeMissingBone(SkeletonCalibration cal, HumanBodyBones missingBone, HumanBodyBones parentOrChildFallback)
    {
        int missingIdx = (int)missingBone;
        int fallbackIdx = (int)parentOrChildFallback;

        if (!cal.HasBone[missingIdx] && cal.HasBone[fallbackIdx])
            FrameQuats[fallbackIdx] = missingBone == HumanBodyBones.UpperChest ? FrameQuats[fallbackIdx] * FrameQuats[missingIdx] : FrameQuats[missingIdx] * FrameQuats[fallbackIdx];
    }

    /// <summary>
    /// Relies on each finger's intermediate bone having the enum value just below its distal bone;
    /// a missing distal's rotation is appended to the intermediate.
    /// </summary>
    private static void ComposeMissingDistalFingers(SkeletonCalibration cal)
    {
        Span<int> distalIndices =
        [
            (int)HumanBodyBones.LeftThumbDistal, (int)HumanBodyBones.LeftIndexDistal, (int)HumanBodyBones.LeftMiddleDistal,
            (int)HumanBodyBones.LeftRingDistal, (int)HumanBodyBones.LeftLittleDistal,
            (int)HumanBodyBones.RightThumbDistal, (int)HumanBodyBones.RightIndexDistal, (int)HumanBodyBones.RightMiddleDistal,
            (int)HumanBodyBones.RightRingDistal, (int)HumanBodyBones.RightLittleDistal,
        ];
        foreach (int idx in distalIndices)
        {
            int intermediateIdx = idx - 1;
            if (!cal.HasBone[idx] && cal.HasBone[intermediateIdx])
                FrameQuats[intermediateIdx] = FrameQuats[intermediateIdx] * FrameQuats[idx];
        }
    }

    private static Transform[]? GetOrCreateBoneArray(EmoteController controller, VmdClipData data)
    {
        if (ControllerBoneCache.TryGetValue(controller, out var cached))
            return cached;

        var animator = controller.animator;
        // A non-humanoid or absent animator isn't cached, so the lookup is tried again next frame.
        if (animator == null || !animator.isHuman) return null;

        // Every bone slot is looked up, as the array serves each later clip on this controller.
        var arr = new Transform[BoneSlotCount];
        for (int i = 0; i < BoneSlotCount; i++)
            arr[i] = animator.GetBoneTransform((HumanBodyBones)i);

        ControllerBoneCache.Add(controller, arr);
        return arr;
    }

    /// <summary>
    /// Measures rest rotations on a clone of the shared prefab posed with arms and fingers along
    /// the side axis and legs straight down. The first success is cached; any failure returns null
    /// for the rest of the session.
    /// </summary>
    private static SkeletonCalibration? EnsureCalibration()
    {
        if (_calibration != null) return _calibration;
        if (_calibrationAttempted) return null;
        _calibrationAttempted = true;

        if (TooManyEmotes.Plugin.humanoidSkeletonPrefab == null)
        {
            _log?.LogError("TooManyEmotes.Plugin.humanoidSkeletonPrefab is null; cannot calibrate VMD skeleton.");
            return null;
        }

        GameObject? clone = null;
        try
        {
            clone = UnityEngine.Object.Instantiate(TooManyEmotes.Plugin.humanoidSkeletonPrefab);
            // Origin, identity and unit scale make the clone's world space equal its root's local
            // space for the measurements below.
            clone.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            clone.transform.localScale = Vector3.one;

            var animator = clone.GetComponentInChildren<Animator>(true);
            if (animator == null || !animator.isHuman)
            {
                _log?.LogError("Cloned humanoidSkeletonPrefab lacks a Humanoid Animator.");
                return null;
            }
            // Disabled so the animator can't move the bones while the pose is being set and read.
            animator.enabled = false;

            Transform[] bones = new Transform[BoneSlotCount];
            for (int i = 0; i < BoneSlotCount; i++)
                bones[i] = animator.GetBoneTransform((HumanBodyBones)i);

            Transform hips = bones[(int)HumanBodyBones.Hips];
            Transform leftUpperArm = bones[(int)HumanBodyBones.LeftUpperArm];
            Transform rightUpperArm = bones[(int)HumanBodyBones.RightUpperArm];
            Transform leftFoot = bones[(int)HumanBodyBones.LeftFoot];
            Transform rightFoot = bones[(int)HumanBodyBones.RightFoot];

            if (hips == null)
            {
                _log?.LogError("Humanoid skeleton prefab is missing Hips bone.");
                return null;
            }

            // The side axis runs from left to right upper arm, flattened onto the horizontal
            // plane; a missing arm or near-zero span falls back to world right.
            Vector3 mmdLocalRight = (leftUpperArm != null && rightUpperArm != null)
                ? Vector3.ProjectOnPlane(rightUpperArm.position - leftUpperArm.position, Vector3.up)
                : Vector3.right;
            if (mmdLocalRight.sqrMagnitude < 1e-6f) mmdLocalRight = Vector3.right;
            mmdLocalRight.Normalize();

            Vector3 mmdLocalUp = Vector3.up;
            // In Unity's left-handed axes Cross(right, up) is forward, e.g. (1,0,0)×(0,1,0) =
            // (0,0,1).
            Vector3 mmdLocalForward = Vector3.Cross(mmdLocalRight, mmdLocalUp).normalized;
            Quaternion mmdCharRot = Quaternion.LookRotation(mmdLocalForward, mmdLocalUp);
            Quaternion invMmdCharRot = Quaternion.Inverse(mmdCharRot);

            // Left limbs point along -right and right limbs along +right; thumbs are not passed to
            // AlignFingerChain and keep the prefab's pose.
            AlignBone(bones[(int)HumanBodyBones.LeftUpperArm], bones[(int)HumanBodyBones.LeftLowerArm], -mmdLocalRight);
            AlignBone(bones[(int)HumanBodyBones.LeftLowerArm], bones[(int)HumanBodyBones.LeftHand], -mmdLocalRight);
            AlignFingerChain(bones, HumanBodyBones.LeftIndexProximal, -mmdLocalRight);
            AlignFingerChain(bones, HumanBodyBones.LeftMiddleProximal, -mmdLocalRight);
            AlignFingerChain(bones, HumanBodyBones.LeftRingProximal, -mmdLocalRight);
            AlignFingerChain(bones, HumanBodyBones.LeftLittleProximal, -mmdLocalRight);

            AlignBone(bones[(int)HumanBodyBones.RightUpperArm], bones[(int)HumanBodyBones.RightLowerArm], mmdLocalRight);
            AlignBone(bones[(int)HumanBodyBones.RightLowerArm], bones[(int)HumanBodyBones.RightHand], mmdLocalRight);
            AlignFingerChain(bones, HumanBodyBones.RightIndexProximal, mmdLocalRight);
            AlignFingerChain(bones, HumanBodyBones.RightMiddleProximal, mmdLocalRight);
            AlignFingerChain(bones, HumanBodyBones.RightRingProximal, mmdLocalRight);
            AlignFingerChain(bones, HumanBodyBones.RightLittleProximal, mmdLocalRight);

            AlignBone(bones[(int)HumanBodyBones.LeftUpperLeg], bones[(int)HumanBodyBones.LeftLowerLeg], Vector3.down);
            AlignBone(bones[(int)HumanBodyBones.LeftLowerLeg], bones[(int)HumanBodyBones.LeftFoot], Vector3.down);
            AlignBone(bones[(int)HumanBodyBones.RightUpperLeg], bones[(int)HumanBodyBones.RightLowerLeg], Vector3.down);
            AlignBone(bones[(int)HumanBodyBones.RightLowerLeg], bones[(int)HumanBodyBones.RightFoot], Vector3.down);

            var cal = new SkeletonCalibration
            {
                HipsRestRootPos = clone.transform.InverseTransformPoint(hips.position),
                CharRightLocal = clone.transform.InverseTransformDirection(mmdLocalRight).normalized,
                CharUpLocal = clone.transform.InverseTransformDirection(mmdLocalUp).normalized,
                CharForwardLocal = clone.transform.InverseTransformDirection(mmdLocalForward).normalized
            };

            if (leftFoot != null && rightFoot != null)
            {
                // Leg length runs from the lower foot to the hips, at least 0.1; with hips at 0.9
                // and feet at 0.06 the scale is 0.84 / 10.5 = 0.08, the field's default.
                float footY = Mathf.Min(clone.transform.InverseTransformPoint(leftFoot.position).y, clone.transform.InverseTransformPoint(rightFoot.position).y);
                float humanLegLength = Mathf.Max(0.1f, cal.HipsRestRootPos.y - footY);
                cal.MmdToRootScale = humanLegLength / 10.5f;
            }

            for (int i = 0; i < BoneSlotCount; i++)
            {
                Transform t = bones[i];
                if (t == null) continue;
                cal.HasBone[i] = true;
                // Rest rotations are stored relative to the character frame so they match the axes
                // the clip rotations are applied in.
                cal.RestWorldRot[i] = invMmdCharRot * t.rotation;
                // A root bone with no parent takes identity as its parent rotation.
                Quaternion parentRot = t.parent != null ? invMmdCharRot * t.parent.rotation : Quaternion.identity;
                cal.InvRestParentWorldRot[i] = Quaternion.Inverse(parentRot);
            }

            _calibration = cal;
            return _calibration;
        }
        catch (Exception ex)
        {
            _log?.LogError($"Error calibrating humanoid skeleton for VMD playback: {ex}");
            return null;
        }
        finally
        {
            // Runs on every return path; the clone is deactivated first because Destroy only takes
            // effect at the end of the frame.
            if (clone != null)
            {
                clone.SetActive(false);
                UnityEngine.Object.Destroy(clone);
            }
        }
    }

    /// <summary>
    /// Rotates bone in world space so the direction to child matches targetDir, carrying its
    /// children with it. It skips missing bones, zero-length bones and errors under half a degree.
    /// </summary>
    private static void AlignBone(Transform? bone, Transform? child, Vector3 targetDir)
    {
        if (bone == null || child == null) return;
        Vector3 currentDir = child.position - bone.position;
        if (currentDir.sqrMagnitude < 1e-8f) return;
        currentDir.Normalize();
        if (Vector3.Angle(currentDir, targetDir) > 0.5f)
            bone.rotation = Quaternion.FromToRotation(currentDir, targetDir) * bone.rotation;
    }

    /// <summary>
    /// Aligns proximal toward intermediate and intermediate toward distal; the distal bone itself
    /// is not rotated.
    /// </summary>
    private static void AlignFingerChain(Transform[] bones, HumanBodyBones proximal, Vector3 targetDir)
    {
        int pIndex = (int)proximal;
        AlignBone(bones[pIndex], bones[pIndex + 1], targetDir);
        AlignBone(bones[pIndex + 1], bones[pIndex + 2], targetDir);
    }

    private sealed class SkeletonCalibration
    {
        internal Vector3 HipsRestRootPos;
        /// <summary>
        /// Filled only by EnsureCalibration, one flag per bone slot, true where the prefab rig has
        /// that bone.
        /// </summary>
        internal bool[] HasBone = new bool[BoneSlotCount];
        internal Quaternion[] RestWorldRot = new Quaternion[BoneSlotCount];
        internal Quaternion[] InvRestParentWorldRot = new Quaternion[BoneSlotCount];
        internal Vector3 CharRightLocal = Vector3.right;
        internal Vector3 CharUpLocal = Vector3.up;
        internal Vector3 CharForwardLocal = Vector3.forward;
        /// <summary>
        /// Used as-is when either foot is missing from the prefab.
        /// </summary>
        internal float MmdToRootScale = 0.08f;
    }

    /// <summary>
    /// A class, so changing StartTime on an instance fetched from ControllerClocks updates the
    /// stored entry.
    /// </summary>
    private sealed class VmdPlaybackClock
    {
        internal float StartTime;
    }
}
