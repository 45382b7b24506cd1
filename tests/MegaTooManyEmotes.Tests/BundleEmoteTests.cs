/*
 * Tests registration of emotes read from asset bundles. Def builds catalog entries that point at
 * paths in bundle files written by Bundle. The assertions read the log and the static lists of
 * TooManyEmotes. The tests cover keys, display names, clip names with _start and _loop suffixes,
 * audio names, and how each config switch changes where and how emotes are registered.
 */
using System.Linq;
using TooManyEmotes;
using Xunit;

namespace MegaTooManyEmotes.Tests;

public class BundleEmoteTests : TestHost
{
    [Fact]
    public void Bundle_emotes_are_registered_with_their_keys_audio_and_metadata()
    {
        // Verbose logging is needed for the metadata line checked at the end.
        WriteConfig("PlayAudioWithoutBoombox = True", "EnableVerboseLogging = True");
        Bundle("anims", "a/wave.anim | length=2 humanoid", "a/spin.anim | length=1 humanoid", "a/spinloop.anim | length=3 humanoid loop", "a/walk.anim | length=2 humanoid");
        Bundle("sounds", "s/spin.ogg | length=1", "s/spinloop.ogg | length=3");

        // The "absent" bundle does not exist and "a/ghost.anim" is in no bundle. That leaves 3 of
        // the 4 entries registered, across the 2 bundles that loaded.
        Initialize(new[] { "anims", "absent", "sounds" }, new[]
        {
            Def("wave", "a/wave.anim"),
            Def("spin", "a/spin.anim", "a/spinloop.anim", "s/spin.ogg", "s/spinloop.ogg"),
            Def("walk", "a/walk.anim", canMove: true),
            Def("ghost", "a/ghost.anim"),
        });

        Assert.Contains("Missing AssetBundle", Log);
        Assert.Contains("Could not load primary animation 'a/ghost.anim' from 'anims' for 'GHOST'.", Log);
        Assert.Contains("Registered 3 emotes across 2 bundles and 0 VMD clips.", Log);
        // Only an emote with a loop gets the _start suffix, and the list comes out in name order
        // rather than catalog order.
        Assert.Equal(new[] { "spin_start", "walk", "wave" }, TooManyEmotes.Plugin.customAnimationClips.Select(clip => clip.name));
        var spin = Emote("spin");
        // The audio names follow the clip names, so s/spin.ogg is registered as "spin_start" and
        // s/spinloop.ogg as "spin_loop".
        Assert.Equal(("SPIN", "spin_loop", "spin_start", "spin_loop"), (spin.displayName, spin.loopAnimationClip.name, spin.overrideAudioClipName, spin.overrideAudioLoopClipName));
        Assert.True(spin.complementary);
        // With PlayAudioWithoutBoombox on, spin (which has its own audio) is not boombox audio,
        // but wave (which has none) is.
        Assert.False(spin.isBoomboxAudio);
        Assert.True(Emote("wave").isBoomboxAudio);
        Assert.True(Emote("walk").canMoveWhileEmoting);
        // With UnlockAllByDefault on by default, all three emotes go to the complementary list and
        // none to tier 0.
        Assert.Empty(EmotesManager.allEmotesTier0);
        Assert.Equal(3, EmotesManager.complementaryEmotes.Count);
        Assert.Contains("Metadata for 'spin' (SPIN): complementary=True", Log);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Base_overlaps_are_registered_only_when_included(bool include)
    {
        // Emotes that are not overlaps register either way; "floss" is an overlap and registers
        // only when the switch is on.
        WriteConfig($"IncludeBaseTooManyEmotesOverlaps = {include}");
        Bundle("anims", "a/wave.anim | length=2 humanoid", "a/floss.anim | length=2 humanoid");

        Initialize(new[] { "anims" }, new[] { Def("wave", "a/wave.anim"), Def("floss", "a/floss.anim", overlap: true) });

        Assert.True(EmotesManager.allUnlockableEmotesDict.ContainsKey("wave"));
        Assert.Equal(include, EmotesManager.allUnlockableEmotesDict.ContainsKey("floss"));
    }

    [Fact]
    public void Paths_match_ignoring_case_and_a_loop_without_its_own_clip_gets_a_copy_of_the_primary()
    {
        // The bundle name, the asset paths and the audio paths all differ in case from the
        // requests below.
        Bundle("Anims", "a/shout.anim | length=2 humanoid", "a/hop.anim | length=1 humanoid");
        Bundle("sounds", "s/hop.ogg | length=1", "s/hoploop.ogg | length=1");

        Initialize(new[] { "Anims", "sounds" }, new[]
        {
            Def("shout", "A/Shout.ANIM", "a/shoutloop.anim"),
            Def("hop", "a/hop.anim", audio: "S/Hop.OGG", loopAudio: "s/hoploop.ogg"),
        });

        // A loop path that cannot be found is logged and replaced by a copy of the primary. Hop
        // has no loop path, but it still gets a separate copy named hop_loop.
        Assert.Contains("Could not load loop animation 'a/shoutloop.anim' from 'anims' for 'SHOUT'. Falling back to clone.", Log);
        foreach (var key in new[] { "shout", "hop" })
        {
            var emote = Emote(key);
            Assert.Equal((key + "_start", key + "_loop"), (emote.animationClip.name, emote.loopAnimationClip.name));
            Assert.NotSame(emote.animationClip, emote.loopAnimationClip);
        }

        Assert.Equal(("hop_start", "hop_loop"), (Emote("hop").overrideAudioClipName, Emote("hop").overrideAudioLoopClipName));
    }

    [Fact]
    public void Without_unlock_all_and_traversal_emotes_stay_in_the_tiers_and_still()
    {
        // Both switches are off, and the test checks that each one undoes its effect.
        WriteConfig("UnlockAllByDefault = False", "EnableTraversalEmotes = False");
        Bundle("anims", "a/walk.anim | length=2 humanoid");

        Initialize(new[] { "anims" }, new[] { Def("walk", "a/walk.anim", canMove: true) });

        var walk = Emote("walk");
        Assert.False(walk.complementary);
        // canMove is set in the catalog, but it is dropped when traversal emotes are disabled.
        Assert.False(walk.canMoveWhileEmoting);
        Assert.Equal(new[] { walk }, EmotesManager.allEmotesTier0);
        Assert.Empty(TooManyEmotes.Plugin.complementaryAnimationClips);
    }

    [Fact]
    public void A_second_Initialize_does_nothing_and_nothing_loadable_aborts_the_first()
    {
        // This first call finds no bundle and aborts, yet the second call with a valid bundle is
        // still ignored.
        Initialize(new[] { "absent" }, new[] { Def("wave", "a/wave.anim") });
        Bundle("anims", "a/wave.anim | length=2 humanoid");
        Initialize(new[] { "anims" }, new[] { Def("wave", "a/wave.anim") });

        Assert.Contains("No AssetBundles or VMD emotes could be loaded. Aborting emote registration.", Log);
        Assert.DoesNotContain("Registered", Log);
        Assert.Empty(EmotesManager.allUnlockableEmotesDict);
    }
}
