/*
 * Tests VMD emotes end to end. The VMDB files written by Vmdb register as animation clips. The
 * tests play a clip on an EmoteController, sync a second controller to it, and check the bone
 * rotations LateUpdate applies. LoadVmdBinary must return null and log a matching message for a
 * bad header, an unsupported version, or a truncated body.
 */
using System.Reflection;
using System.Threading;
using BepInEx.Logging;
using MegaTooManyEmotes.Shared;
using TooManyEmotes;
using UnityEngine;
using Xunit;

namespace MegaTooManyEmotes.Tests;

public class VmdEmoteTests : TestHost
{
    /// <summary>
    /// Both poses are unit quaternions (0.6² + 0.8² = 1). Stored as shorts, 0.6 × 32767 rounds to
    /// 19660, which reads back as 0.59999, close enough for the three-place checks below.
    /// </summary>
    private static readonly Quaternion SpinePose = new(0f, 0.6f, 0f, 0.8f);
    private static readonly Quaternion ChestPose = new(0.6f, 0f, 0f, 0.8f);

    /// <summary>
    /// Builds a controller on a copy of the humanoid skeleton prefab, with its skeleton, animator
    /// and initialized flag set by hand.
    /// </summary>
    private static EmoteController Controller()
    {
        var skeleton = Object.Instantiate(TooManyEmotes.Plugin.humanoidSkeletonPrefab);
        var controller = skeleton.AddComponent<EmoteController>();
        controller.humanoidSkeleton = skeleton.transform;
        controller.animator = skeleton.GetComponentInChildren<Animator>();
        controller.initialized = true;
        return controller;
    }

    [Fact]
    public void A_vmd_emote_is_registered_played_synced_and_posed()
    {
        Bundle("anims", "a/base.anim | length=0.6 humanoid loop");
        // Eleven frames at 1 fps. Bone index 1, the spine, holds SpinePose in every frame, so any
        // playback time gives the same spine rotation.
        Vmdb("wave.vmdb", new[] { HumanBodyBones.Hips, HumanBodyBones.Spine }, 11, 1f, (_, bone) => bone == 1 ? SpinePose : Quaternion.identity);
        Vmdb("bow.vmdb", new[] { HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.Chest }, 11, 1f, (_, bone) => bone == 2 ? ChestPose : Quaternion.identity);
        // A wrong magic header, so this file must be refused and its emote left unregistered.
        Vmdb("broken.vmdb", new[] { HumanBodyBones.Hips }, 2, 1f, (_, _) => Quaternion.identity, magic: "XXXX");

        Initialize(new[] { "anims" }, new[] { Def("base", "a/base.anim") }, new[]
        {
            new VmdEmoteDef("vmd_wave", "Vmd Wave", "wave.vmdb", null, false, false),
            new VmdEmoteDef("vmd_bow", "Vmd Bow", "bow.vmdb", null, false, false),
            new VmdEmoteDef("vmd_broken", "Broken", "broken.vmdb", null, false, false),
        });

        Assert.Contains("Invalid VMDB magic header", Log);
        Assert.Contains("Registered 3 emotes across 1 bundles and 3 VMD clips.", Log);
        Assert.False(EmotesManager.allUnlockableEmotesDict.ContainsKey("vmd_broken"));
        var wave = Emote("vmd_wave");
        Assert.Equal("vmd_wave", wave.animationClip.name);

        var first = Controller();
        var second = Controller();
        first.PerformEmote(wave);
        // Playback follows wall-clock time. After 350 + 350 ms the first controller is at least
        // 0.65 s in, and the synced one must be within 0.02 s of it.
        Thread.Sleep(350);
        second.SyncWithEmoteController(first);
        Thread.Sleep(350);
        var (a, b) = (first.currentAnimationTime, second.currentAnimationTime);
        Assert.InRange(a, 0.65f, 5f);
        Assert.InRange(b - a, -0.02f, 0.02f);
        Thread.Sleep(100);
        Assert.True(first.currentAnimationTime > a);

        // LateUpdate is not public, so it is called by reflection to apply the current VMD frame
        // to the bones.
        typeof(EmoteController).GetMethod("LateUpdate", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(first, null);
        var spine = first.animator.GetBoneTransform(HumanBodyBones.Spine).localRotation;
        Assert.Equal(SpinePose.y, spine.y, 3);
        Assert.Equal(SpinePose.w, spine.w, 3);

        // A later clip on the same character also drives a bone the first one left alone.
        first.PerformEmote(Emote("vmd_bow"));
        typeof(EmoteController).GetMethod("LateUpdate", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(first, null);
        var chest = first.animator.GetBoneTransform(HumanBodyBones.Chest).localRotation;
        // The chest was not animated by the wave clip, but the bow clip sets it to ChestPose.
        Assert.Equal(ChestPose.x, chest.x, 3);
        Assert.Equal(ChestPose.w, chest.w, 3);
    }

    /// <summary>
    /// The three cases are a wrong magic header, version 2, and the file cut 5 bytes short, which
    /// truncates the last frame.
    /// </summary>
    [Theory]
    [InlineData("VMDX", 1, 0, "Invalid VMDB magic header")]
    [InlineData("VMDB", 2, 0, "Unsupported VMDB version 2")]
    [InlineData("VMDB", 1, 5, "Failed to read VMDB file")]
    public void Bad_vmdb_files_are_refused(string magic, int version, int cut, string message)
    {
        // LoadVmdBinary is called here without Initialize, so it gets a logger set directly, and
        // its messages reach the captured log.
        VmdEmotePlayer.SetLogger(new ManualLogSource("test"));
        var path = Vmdb("bad.vmdb", new[] { HumanBodyBones.Hips }, 3, 30f, (_, _) => Quaternion.identity, magic, (ushort)version, cut);

        Assert.Null(VmdEmotePlayer.LoadVmdBinary(path));
        Assert.Contains(message, Log);
    }
}
