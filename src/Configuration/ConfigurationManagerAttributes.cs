/*
 * The tag that config-manager plug-ins look for, by name, in an entry's ConfigDescription tags.
 */
namespace MegaTooManyEmotes.Configuration
{
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>Shown only when the manager lists advanced settings.</summary>
        public bool? IsAdvanced;

        /// <summary>Higher values are listed first within a section.</summary>
        public int? Order;
    }
}
