/*
 * Starts the plugin the way the mod loader does, through Awake, so the built-in catalog is used
 * instead of one given by the test. The bundles are named and laid out as that catalog expects.
 * The tests check which emotes register and what config file Awake writes, and that an edited
 * config value takes effect on the next start.
 */
using System.IO;
using System.Linq;
using TooManyEmotes;
using Xunit;

namespace MegaTooManyEmotes.Tests;

public class PluginStartTests : TestHost
{
    [Fact]
    public void Awake_hands_the_generated_catalog_to_the_loader()
    {
        // Only the breakneck and rap monster entries find their animations, from three loaded
        // bundles.
        Bundle("badass_emotes", "assets/badassemotes/breakneck.anim | length=4 humanoid");
        Bundle("badass_audio", "assets/compressedaudio/breakneck.ogg | length=4");
        Bundle("badass_update10and11", "assets/badassemotes/rapmonster.anim | length=2 humanoid", "assets/badassemotes/rapmonsterloop.anim | length=4 humanoid loop");

        StartPlugin();

        Assert.Contains("Registered 2 emotes across 3 bundles and 0 VMD clips.", Log);
        Assert.Equal("Breakneck", Emote("mba_breakneck").displayName);
        // The loop clip comes from rapmonsterloop.anim and takes the emote key plus _loop.
        Assert.Equal("mba_rap_monster_loop", Emote("mba_rap_monster").loopAnimationClip.name);
    }

    [Fact]
    public void The_config_file_holds_seven_entries_and_an_edited_value_is_read_on_the_next_start()
    {
        Bundle("badass_emotes", "assets/badassemotes/dancetherapyintro.anim | length=3 humanoid");
        StartPlugin();
        var path = Path.Combine(Folder, "MegaTooManyEmotes.cfg");

        // The filter skips comment and section lines, leaving only the seven entries with their
        // default values.
        Assert.Equal(
            new[]
            {
                "PlayAudioWithoutBoombox = False", "AddCustomCategoryTab = True", "CustomTabDisplayName = Pack",
                "IncludeBaseTooManyEmotesOverlaps = False", "UnlockAllByDefault = True", "EnableTraversalEmotes = True",
                "EnableVerboseLogging = False",
            },
            File.ReadAllLines(path).Where(line => line.Contains(" = ") && !line.StartsWith('#')));
        // An overlap emote stays out under the default config.
        Assert.False(EmotesManager.allUnlockableEmotesDict.ContainsKey("mba_dance_therapy_badass"));

        File.WriteAllText(path, File.ReadAllText(path).Replace("IncludeBaseTooManyEmotesOverlaps = False", "IncludeBaseTooManyEmotesOverlaps = True"));
        // The statics are cleared so the second start registers again instead of being ignored.
        ResetState();
        StartPlugin();

        Assert.Equal("Dance Therapy (BadAss)", Emote("mba_dance_therapy_badass").displayName);
    }
}
