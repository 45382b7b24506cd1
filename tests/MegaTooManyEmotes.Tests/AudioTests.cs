/*
 * Checks how the loader's audio reaches TooManyEmotes' AudioManager. The OGG file of a VMD emote
 * is loaded into the manager's dictionary during Initialize. A bundle clip is only loaded when the
 * manager asks for it, and it stays cached until the cache is cleared. Names the pack does not own
 * go to the manager's own lookup, and a missing or unreadable OGG file is logged and leaves no
 * audio behind.
 */
using System.Reflection;
using MegaTooManyEmotes.Shared;
using TooManyEmotes.Audio;
using TooManyEmotes.HarmonyPatches.Audio;
using UnityEngine;
using Xunit;

namespace MegaTooManyEmotes.Tests;

public class AudioTests : TestHost
{
    /// <summary>
    /// Registers the bundle emote "spin" with audio and the VMD emote "dance" using the given OGG
    /// name. The OGG file is not written here, so each test decides whether it exists.
    /// </summary>
    private void InitializeWithAudio(string oggFile)
    {
        Bundle("anims", "a/spin.anim | length=2 humanoid loop");
        Bundle("sounds", "s/spin.ogg | length=2");
        Vmdb("dance.vmdb", new[] { HumanBodyBones.Hips }, 2, 10f, (_, _) => Quaternion.identity);
        Initialize(new[] { "anims", "sounds" }, new[] { Def("spin", "a/spin.anim", audio: "s/spin.ogg") },
            new[] { new VmdEmoteDef("dance", "Dance", "dance.vmdb", oggFile, false, false) });
    }

    [Fact]
    public void Pack_clips_answer_the_audio_manager_and_come_back_after_the_cache_is_cleared()
    {
        // The page's granule position of 16000 at 8000 Hz gives 16000 / 8000 = 2 s, which matches
        // the logged length below.
        Ogg("dance.ogg");
        InitializeWithAudio("dance.ogg");

        Assert.Contains("Loaded OGG audio 'dance' (2.00s).", Log);
        Assert.Equal(2f, AudioManagerDict()["dance"].length);
        // The bundle clip is not in the dictionary yet, but AudioExists still reports it.
        Assert.False(AudioManagerDict().ContainsKey("spin"));
        Assert.True(AudioManager.AudioExists("spin"));
        var clip = AudioManager.LoadAudioClip("spin");
        Assert.Equal(("spin", AudioDataLoadState.Loaded), (clip.name, clip.loadState));
        Assert.Same(clip, AudioManagerDict()["spin"]);

        // Clearing drops and unloads only bundle clips, so "dance" stays.
        AudioManager_Patches.ClearAudioClipCache();

        Assert.Equal(AudioDataLoadState.Unloaded, clip.loadState);
        Assert.False(AudioManagerDict().ContainsKey("spin"));
        Assert.True(AudioManagerDict().ContainsKey("dance"));
        var reloaded = AudioManager.LoadAudioClip("spin");
        Assert.NotSame(clip, reloaded);
        Assert.Equal(("spin", AudioDataLoadState.Loaded), (reloaded.name, reloaded.loadState));
    }

    [Fact]
    public void Names_that_are_not_the_packs_fall_through_to_TooManyEmotes()
    {
        InitializeWithAudio("dance.ogg");
        // A clip placed straight into the dictionary under a name the pack does not own.
        var own = new AudioClip { name = "tme_song" };
        AudioManagerDict()["tme_song"] = own;

        Assert.Same(own, AudioManager.LoadAudioClip("tme_song"));
        Assert.True(AudioManager.AudioExists("tme_song"));
        Assert.Null(AudioManager.LoadAudioClip("nope"));
        Assert.False(AudioManager.AudioExists("nope"));
    }

    [Fact]
    public void A_missing_or_undecodable_ogg_file_is_logged_and_leaves_no_audio_key()
    {
        InitializeWithAudio("absent.ogg");
        Assert.Contains("Missing VMD audio file", Log);
        Assert.Equal(string.Empty, Emote("dance").overrideAudioClipName);

        // A second Initialize is ignored, so the statics must be cleared before loading again.
        ResetState();
        System.IO.File.WriteAllText(System.IO.Path.Combine(Folder, "vmd", "bad.ogg"), "not ogg");
        InitializeWithAudio("bad.ogg");

        Assert.Contains("Failed to load OGG audio", Log);
        Assert.False(AudioManager.AudioExists("dance"));
    }
}
