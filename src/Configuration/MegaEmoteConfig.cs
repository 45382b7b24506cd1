/*
 * Declares the plugin's BepInEx settings as static properties that stay null until Bind runs, so
 * Plugin.Awake calls Bind before MegaEmoteLoader.Initialize reads any value. Most values are read
 * when the loader runs or when the emote menu opens. The tab name is copied once at startup, so
 * changing it later does not rename an existing tab.
 */
using BepInEx.Configuration;

namespace MegaTooManyEmotes.Configuration
{
    /// <summary>
    /// Owns every plugin config entry as a static field. Bound in Plugin.Awake().
    /// </summary>
    internal static class MegaEmoteConfig
    {
        /// <summary>
        /// Read on every emote wheel opening by EnsureCustomLoadoutTabRegistered; when false no tab
        /// is added, but PackTabEmotes is still built.
        /// </summary>
        public static ConfigEntry<bool> AddCustomCategoryTab { get; private set; } = null!;
        /// <summary>
        /// Plugin.Awake copies this value into the loader once. The loader uses it both as the tab
        /// label and to detect a tab it already added, and an empty value means no tab.
        /// </summary>
        public static ConfigEntry<string> CustomTabDisplayName { get; private set; } = null!;
        /// <summary>
        /// Read once during Initialize: when false, every catalog or VMD definition flagged
        /// IsBaseOverlap is skipped before any loading.
        /// </summary>
        public static ConfigEntry<bool> IncludeBaseTooManyEmotesOverlaps { get; private set; } = null!;
        /// <summary>
        /// Applied in ApplyMetadataToEmotes only to emotes that have a primary audio key, where it
        /// clears isBoomboxAudio.
        /// </summary>
        public static ConfigEntry<bool> PlayAudioWithoutBoombox { get; private set; } = null!;
        /// <summary>
        /// Read at registration, where it adds the animation clips to complementaryAnimationClips.
        /// It is read again on each metadata pass, where it sets complementary, fills the
        /// complementary lists and removes the emotes from the tier lists. Tab refresh reads it
        /// too, where false limits the tab to unlocked emotes.
        /// </summary>
        public static ConfigEntry<bool> UnlockAllByDefault { get; private set; } = null!;
        /// <summary>
        /// Takes effect only for definitions whose CanMove is true; both must hold before
        /// canMoveWhileEmoting is set.
        /// </summary>
        public static ConfigEntry<bool> EnableTraversalEmotes { get; private set; } = null!;
        public static ConfigEntry<bool> EnableVerboseLogging { get; private set; } = null!;


        /// <summary>
        /// Binds each entry under its section and key with the given default. The Order values drop
        /// by one per entry, from 347 to 341.
        /// </summary>
        public static void Bind(ConfigFile config, string pluginGuid)
        {
            PlayAudioWithoutBoombox = config.Bind(
                "General",
                "PlayAudioWithoutBoombox",
                false,
                new ConfigDescription(
                    "Whether emote audio can play without a boombox nearby.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        IsAdvanced = true,
                        Order = 347
                    }));

            AddCustomCategoryTab = config.Bind(
                "General",
                "AddCustomCategoryTab",
                true,
                new ConfigDescription(
                    "Adds the custom category emote wheel tab at startup.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        IsAdvanced = true,
                        Order = 346
                    }));

            CustomTabDisplayName = config.Bind(
                "General",
                "CustomTabDisplayName",
                "Pack",
                new ConfigDescription(
                    "Display name used by MegaTooManyEmotes when creating its custom emote wheel tab.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        IsAdvanced = true,
                        Order = 345
                    }));

            IncludeBaseTooManyEmotesOverlaps = config.Bind(
                "General",
                "IncludeBaseTooManyEmotesOverlaps",
                false,
                new ConfigDescription(
                    "Whether to include pack emotes that overlap with base TooManyEmotes names.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        IsAdvanced = true,
                        Order = 344
                    }));

            UnlockAllByDefault = config.Bind(
                "General",
                "UnlockAllByDefault",
                true,
                new ConfigDescription(
                    "If true, all pack emotes are immediately unlockable by default.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        IsAdvanced = true,
                        Order = 343
                    }));

            EnableTraversalEmotes = config.Bind(
                "General",
                "EnableTraversalEmotes",
                true,
                new ConfigDescription(
                    "Allows the emotes to be used while moving.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        IsAdvanced = true,
                        Order = 342
                    }));

            EnableVerboseLogging = config.Bind(
                "Logging",
                "EnableVerboseLogging",
                 false,
                new ConfigDescription(
                    "Spam the console with verbose logging. Should only be used for debugging.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        IsAdvanced = true,
                        Order = 341
                    }));
        }
    }
}
