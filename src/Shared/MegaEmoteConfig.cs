/*
 * Declares five boolean BepInEx settings, spread over General, Audio, Emotes and UI sections, and
 * binds all of them in a single Bind call.
 */
using BepInEx.Configuration;

namespace MegaTooManyEmotes.Shared
{
    file static class MegaEmoteConfig
    {
        /// <summary>
        /// Each property stays null until Bind runs, so Bind must be called before any entry's
        /// Value is read, and the private setter leaves Bind as the only place they are assigned.
        /// </summary>
        internal static ConfigEntry<bool> UnlockAllByDefault { get; private set; }
        internal static ConfigEntry<bool> PlayAudioWithoutBoombox { get; private set; }
        internal static ConfigEntry<bool> IncludeBaseTooManyEmotesOverlaps { get; private set; }
        internal static ConfigEntry<bool> EnableTraversalEmotes { get; private set; }
        internal static ConfigEntry<bool> AddCustomCategoryTab { get; private set; }

        /// <summary>
        /// Each config.Bind call registers a section and key with a default of true and a
        /// description, and BepInEx uses the value saved in the config file when one exists.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            UnlockAllByDefault = config.Bind(
                "General",
                "UnlockAllByDefault",
                true,
                "When true, all dances in this pack are placed in TooManyEmotes' Complementary category and unlocked immediately by default.");

            PlayAudioWithoutBoombox = config.Bind(
                "Audio",
                "PlayAudioWithoutBoombox",
                true,
                "When true, dances in this pack play their audio directly without requiring a Boombox.");

            IncludeBaseTooManyEmotesOverlaps = config.Bind(
                "Emotes",
                "IncludeBaseTooManyEmotesOverlaps",
                true,
                "When true, includes dances that overlap with base TooManyEmotes or ValikTooManyEmotes (labeled with their source pack name).");

            // Shares the Emotes section with IncludeBaseTooManyEmotesOverlaps, so both are written
            // under one heading.
            EnableTraversalEmotes = config.Bind(
                "Emotes",
                "EnableTraversalEmotes",
                true,
                "When true, allows moving while performing traversal/walking emotes in this pack.");

            AddCustomCategoryTab = config.Bind(
                "UI",
                "AddCustomCategoryTab",
                true,
                "When true, adds a dedicated category tab for this pack to TooManyEmotes' emote wheel.");
        }
    }
}
