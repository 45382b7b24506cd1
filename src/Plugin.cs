/*
 * Entry point: Awake binds the config, applies every Harmony patch in the assembly, finds the
 * plugin folder and hands the emote catalogs to MegaEmoteLoader.Initialize. The config must be
 * bound first because the loader and the patches read its values. The BepInDependency attribute
 * makes BepInEx load TooManyEmotes before this plugin.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using MegaTooManyEmotes.Configuration;
using MegaTooManyEmotes.Shared;
using TooManyEmotes;
using UnityEngine;

namespace MegaTooManyEmotes
{
    [BepInDependency("ImWavy.TooManyEmotes")]
    [BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance { get; private set; } = null!;
        public static ManualLogSource Log { get; private set; } = null!;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            MegaEmoteConfig.Bind(Config, MyPluginInfo.PLUGIN_GUID);
            Harmony harmony = new(MyPluginInfo.PLUGIN_GUID);
            harmony.PatchAll();
            Log.LogInfo("Patches applied successfully!");

            // Info.Location is the plugin assembly's path, and its folder holds the "assetbundles"
            // and "vmd" subfolders. If it cannot be resolved, "." is used, which is relative to
            // the working directory.
            var pluginDirectory = Path.GetDirectoryName(Info.Location);
            if (string.IsNullOrEmpty(pluginDirectory))
            {
                Log.LogWarning("Could not resolve plugin directory from Info.Location. Some emotes (VMD, pie audio) may fail to load.");
                pluginDirectory = ".";
            }

            // The plugin itself is passed as the coroutine host for OGG decoding.
            MegaEmoteLoader.Initialize(
                pluginDirectory,
                MegaEmoteConfig.CustomTabDisplayName.Value,
                MegaEmotes_SelbeRia.GeneratedCatalog.BundleFiles,
                MegaEmotes_SelbeRia.GeneratedCatalog.All,
                MegaEmotes_SelbeRia.GeneratedCatalog.VmdEmotes,
                this,
                Log);
        }
    }

    /// <summary>
    /// The GUID is used both as the BepInEx plugin id and as the Harmony instance id.
    /// </summary>
    static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "MegaTooManyEmotes";
        public const string PLUGIN_NAME = "MegaTooManyEmotes";
        public const string PLUGIN_VERSION = "1.0.2";
    }
}
