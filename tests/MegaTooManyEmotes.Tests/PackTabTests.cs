/*
 * Tests the pack tab in the emote menu. When the menu opens, one loadout is added at index 7,
 * named by tabName, listing the pack emotes by display name. Every tab button's LayoutElement is
 * shrunk so the extra tab fits. The tab can be switched off, and without unlock all it lists only
 * unlocked emotes and is rebuilt on each opening.
 */
using System.Linq;
using TooManyEmotes;
using TooManyEmotes.UI;
using UnityEngine.UI;
using Xunit;

namespace MegaTooManyEmotes.Tests;

public class PackTabTests : TestHost
{
    private void InitializeTwoEmotes(string tabName = "Pack")
    {
        Bundle("anims", "a/wave.anim | length=2 humanoid", "a/bow.anim | length=2 humanoid");
        Initialize(new[] { "anims" }, new[] { Def("wave", "a/wave.anim"), Def("bow", "a/bow.anim") }, tabName: tabName);
    }

    /// <summary>
    /// Returns the display names in the loadout at the given index.
    /// </summary>
    private static string[] Tab(int index) => EmoteMenu.emoteLoadouts[index].Select(emote => emote.displayName).ToArray();

    [Fact]
    public void The_menu_gets_one_pack_tab_with_the_pack_emotes_and_a_shrunk_layout()
    {
        InitializeTwoEmotes("Mine");

        EmoteMenu.InitializeUI();
        EmoteMenu.ShowEmoteWheel(0);
        EmoteMenu.OpenEmoteMenu();
        // Opening the menu twice must still leave exactly one pack tab.
        EmoteMenu.OpenEmoteMenu();

        Assert.Equal(8, EmoteMenu.emoteLoadouts.Count);
        var tab = Assert.Single(EmoteMenu.emoteLoadoutUIElementsList, element => element.loadoutName == "Mine");
        Assert.Equal((7, "Mine", "EmoteLoadout_7"), (tab.id, tab.textContainer.text, tab.name));
        // The emotes are in display-name order, so BOW comes before WAVE.
        Assert.Equal(new[] { "BOW", "WAVE" }, Tab(7));
        // All eight buttons, including the seven base tabs, get a preferred height of 37.5.
        Assert.All(EmoteMenu.emoteLoadoutUIElementsList, element => Assert.Equal(37.5f, element.GetComponent<LayoutElement>().preferredHeight));
    }

    [Fact]
    public void No_tab_is_added_when_it_is_switched_off()
    {
        WriteConfig("AddCustomCategoryTab = False");
        InitializeTwoEmotes();

        EmoteMenu.OpenEmoteMenu();

        Assert.Equal(7, EmoteMenu.emoteLoadoutUIElementsList.Count);
        Assert.DoesNotContain(EmoteMenu.emoteLoadoutUIElementsList, element => element.loadoutName == "Pack");
    }

    [Fact]
    public void Without_unlock_all_the_tab_lists_only_unlocked_emotes_refreshed_on_each_opening()
    {
        WriteConfig("UnlockAllByDefault = False");
        InitializeTwoEmotes();
        EmoteMenu.OpenEmoteMenu();
        // No tab is added while nothing is unlocked, leaving the seven base loadouts.
        Assert.Equal(7, EmoteMenu.emoteLoadouts.Count);

        SessionManager.unlockedEmotes.Add(Emote("wave"));
        EmoteMenu.OpenEmoteMenu();
        Assert.Equal(new[] { "WAVE" }, Tab(7));

        SessionManager.unlockedEmotes.Add(Emote("bow"));
        EmoteMenu.OpenEmoteMenu();
        Assert.Equal(new[] { "BOW", "WAVE" }, Tab(7));
        Assert.Equal(8, EmoteMenu.emoteLoadouts.Count);
    }
}
