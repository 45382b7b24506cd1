using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using TooManyEmotes;
using TooManyEmotes.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace MegaTooManyEmotes.Shared;

/// <summary>
/// Startup orchestrator. A pack plugin calls <see cref="Initialize"/> with its
/// own catalog and asset bundle names. Only the first call does any work.
///
/// Registration steps for each emote:
///   1. Load AnimationClip     from pack's animation bundle.
///   2. Load AudioClip         from pack's audio bundle.
///   3. Patch AnimationClip name with TMEID key.
///   4. Append to TMEID's customAnimationClips lists.
///   5. Register audio in the game's TMEID audio manager sets.
///   6. Track metadata in RegisteredEmotes so we can patch Unlockable data afterwards.
///   7. Once all emotes are registered, call BuildEmotesList() and ApplyMetadataToEmotes().
/// </summary>
internal static class MegaEmoteLoader
{
    // ------------------------------------------------------------------ //
    // Persistent state
    // ------------------------------------------------------------------ //

    private static readonly Dictionary<string, AssetBundle> LoadedBundles =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly Dictionary<string, Dictionary<string, string>> BundleLookups =
        new(StringComparer.OrdinalIgnoreCase);

    // Loaded audio clips by TMEID clip key.
    private static readonly Dictionary<string, AudioClip> AudioByKey = new(StringComparer.Ordinal);

    // Holds clip keys whose async load has not yet finished (VMD OGG streams).
    private static readonly HashSet<string> PendingAudioKeys = new(StringComparer.Ordinal);

    private static readonly List<RegisteredEmoteMeta> RegisteredEmotes = new();

    // ------------------------------------------------------------------ //
    // Reflection cache for AudioManager sets and EmotesManager dicts
    // ------------------------------------------------------------------ //

    private static FieldInfo? _loadedAudioClipsField;
    private static FieldInfo? _loadedAudioClipsDmcaFreeField;
    private static FieldInfo? _audioClipsDictDmcaField;
    private static FieldInfo? _audioClipsDictDmcaFreeField;
    private static FieldInfo? _complementaryEmotesDefaultField;

    private static bool _initialized;
    private static bool _isApplyingMetadata;

    // Name of the custom emote wheel tab.
    private static string _tabDisplayName = string.Empty;
    private static readonly List<UnlockableEmote> PackTabEmotes = new();

    private static ManualLogSource? _log;

    // ------------------------------------------------------------------ //
    // Public API — called by each pack plugin
    // ------------------------------------------------------------------ //

    internal static void Initialize(
        string pluginDirectory,
        string tabDisplayName,          // shared tab; first pack to initialize wins
        IEnumerable<string> bundleFiles,         // filenames inside pluginDir\assetbundles\
        IEnumerable<MegaEmoteDef> catalog,
        IEnumerable<VmdEmoteDef> vmdCatalog,
        MonoBehaviour coroutineHost,
        ManualLogSource log)
    {
        if (_initialized) return;
        _initialized = true;

        _tabDisplayName = tabDisplayName;
        _log = log;

        // Let VmdEmotePlayer access the logger for binary VMD load / animator warnings.
        VmdEmotePlayer.SetLogger(log);

        ResolveReflectionFields();

        // Phase 1: Load asset bundles.
        var assetBundlesDir = Path.Combine(pluginDirectory, "assetbundles");
        foreach (var bundleFileName in bundleFiles)
        {
            var bundlePath = Path.Combine(assetBundlesDir, bundleFileName);
            if (!File.Exists(bundlePath))
            {
                _log!.LogError($"Missing AssetBundle '{bundlePath}'.");
                continue;
            }

            var bundle = AssetBundle.LoadFromFile(bundlePath);
            if (bundle == null)
            {
                _log!.LogError($"Failed to load AssetBundle '{bundlePath}'.");
                continue;
            }

            LoadedBundles[bundleFileName] = bundle;
            BundleLookups[bundleFileName] = BuildBundleAssetLookup(bundle);
        }

        var vmdList = vmdCatalog as ICollection<VmdEmoteDef> ?? vmdCatalog.ToList();
        if (LoadedBundles.Count == 0 && vmdList.Count == 0)
        {
            _log!.LogError("No AssetBundles or VMD emotes could be loaded. Aborting emote registration.");
            return;
        }

        bool unlockByDefault = MegaEmoteConfig.UnlockAllByDefault.Value;
        bool includeBaseOverlaps = MegaEmoteConfig.IncludeBaseTooManyEmotesOverlaps.Value;
        int registeredCount = 0;

        // Phase 2: Register bundle animation clips.
        foreach (var def in catalog.OrderBy(d => d.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            if (def.IsBaseOverlap && !includeBaseOverlaps) continue;
            if (TryRegisterEmote(def, unlockByDefault)) registeredCount++;
        }

        // Phase 3: Register VMD clips.
        var vmdDir = Path.Combine(pluginDirectory, "vmd");
        foreach (var def in vmdList.OrderBy(d => d.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            if (def.IsBaseOverlap && !includeBaseOverlaps) continue;
            if (TryRegisterVmdEmote(def, vmdDir, unlockByDefault, coroutineHost)) registeredCount++;
        }

        // Phase 4: Register already-loaded audio clips into the game's sets.
        // VMD OGG clips are loaded async and registered again when each load completes.
        // Bundle clips are synchronous.
        RegisterAllAudioInManager();

        // Phase 5: Let TMEID rebuild the composite emote list it uses at runtime.
        _log!.LogInfo($"Registered {registeredCount} emotes across {LoadedBundles.Count} bundles and {vmdList.Count} VMD clips. Rebuilding TooManyEmotes list...");
        EmotesManager.BuildEmotesList();

        // Phase 6: Patch metadata onto the Unlockable objects TMEID created.
        ApplyMetadataToEmotes();
        TooManyEmotes.AdditionalEmoteData.SetAdditionalEmoteData();
        TooManyEmotes.AdditionalEmoteData.SetAdditionalPropData();
        TooManyEmotes.AdditionalEmoteData.SetAdditionalMusicData();

        _log.LogInfo($"Initialization complete with {RegisteredEmotes.Count} active emotes.");
    }

    // ------------------------------------------------------------------ //
    // Metadata patching
    // ------------------------------------------------------------------ //

    internal static void ApplyMetadataToEmotes()
    {
        if (_isApplyingMetadata) return;
        if (RegisteredEmotes.Count == 0) return;

        _isApplyingMetadata = true;
        try
        {
            bool traversalEnabled = MegaEmoteConfig.EnableTraversalEmotes.Value;
            bool boomboxOff = MegaEmoteConfig.PlayAudioWithoutBoombox.Value;
            bool unlockByDefault = MegaEmoteConfig.UnlockAllByDefault.Value;

            var complementaryDefaults =
                _complementaryEmotesDefaultField?.GetValue(null) as List<UnlockableEmote>;

            foreach (var meta in RegisteredEmotes)
            {
                if (!EmotesManager.allUnlockableEmotesDict.TryGetValue(meta.EmoteKey, out var emote) ||
                    emote == null)
                    continue;

                emote.displayName = meta.DisplayName;
                emote.complementary = unlockByDefault;
                emote.overrideAudioClipName = meta.PrimaryAudioKey ?? string.Empty;
                emote.overrideAudioLoopClipName = meta.LoopAudioKey ?? string.Empty;

                if (unlockByDefault)
                {
                    if (complementaryDefaults != null && !complementaryDefaults.Contains(emote))
                        complementaryDefaults.Add(emote);
                    var complementary = EmotesManager.complementaryEmotes;
                    if (complementary != null && !complementary.Contains(emote))
                        complementary.Add(emote);

                    EmotesManager.allEmotesTier0?.Remove(emote);
                    EmotesManager.allEmotesTier1?.Remove(emote);
                    EmotesManager.allEmotesTier2?.Remove(emote);
                    EmotesManager.allEmotesTier3?.Remove(emote);
                }

                if (meta.CanMove && traversalEnabled)
                {
                    emote.canMoveWhileEmoting = true;
                    AdditionalEmoteData.SetCanMoveWhileEmoting(meta.EmoteKey);
                }

                if (boomboxOff && meta.PrimaryAudioKey != null)
                {
                    emote.isBoomboxAudio = false;
                    AdditionalEmoteData.SetEmoteDoesNotUseBoombox(meta.EmoteKey);
                }
            }

            RefreshPackTabEmotes();
        }
        catch (Exception ex)
        {
            _log?.LogError($"Error applying emote metadata: {ex}");
        }
        finally
        {
            _isApplyingMetadata = false;
        }
    }

    // ------------------------------------------------------------------ //
    // Emote wheel tab
    // ------------------------------------------------------------------ //

    internal static void RefreshPackTabEmotes()
    {
        PackTabEmotes.Clear();
        if (EmotesManager.allUnlockableEmotesDict == null || RegisteredEmotes.Count == 0) return;

        bool unlockByDefault = MegaEmoteConfig.UnlockAllByDefault.Value;

        foreach (var meta in RegisteredEmotes)
        {
            if (!EmotesManager.allUnlockableEmotesDict.TryGetValue(meta.EmoteKey, out var emote) ||
                emote == null)
                continue;

            if (unlockByDefault || SessionManager.IsEmoteUnlocked(emote, string.Empty))
                PackTabEmotes.Add(emote);
        }

        PackTabEmotes.Sort((a, b) =>
            string.Compare(a.displayName, b.displayName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Appends a custom wheel column for this pack. Idempotent.
    /// </summary>
    internal static void EnsureCustomLoadoutTabRegistered()
    {
        try
        {
            if (!MegaEmoteConfig.AddCustomCategoryTab.Value) return;
            if (string.IsNullOrEmpty(_tabDisplayName)) return;
            if (PackTabEmotes.Count == 0) return;

            if (EmoteMenu.menuGameObject == null ||
                EmoteMenu.emoteLoadoutUIElementsList == null ||
                EmoteMenu.emoteLoadoutUIElementsList.Count == 0 ||
                EmoteMenu.emoteLoadouts == null)
                return;

            if (EmoteMenu.emoteLoadoutUIElementsList.Count != EmoteMenu.emoteLoadouts.Count)
            {
                _log?.LogWarning($"Skipping custom tab '{_tabDisplayName}': EmoteMenu UI count " +
                                 $"({EmoteMenu.emoteLoadoutUIElementsList.Count}) != loadout list count " +
                                 $"({EmoteMenu.emoteLoadouts.Count}).");
                return;
            }

            // Already registered?
            foreach (var el in EmoteMenu.emoteLoadoutUIElementsList)
            {
                if (el != null && string.Equals(el.loadoutName, _tabDisplayName, StringComparison.Ordinal))
                    return;
            }

            var sibling = EmoteMenu.emoteLoadoutUIElementsList[0];
            if (sibling == null || sibling.transform.parent == null) return;

            var loadoutsParent = sibling.transform.parent;
            int newIndex = EmoteMenu.emoteLoadoutUIElementsList.Count;

            bool menuWasActive = EmoteMenu.menuGameObject.activeSelf;
            EmoteLoadoutUIElement? clone = null;
            try
            {
                if (!menuWasActive)
                    EmoteMenu.menuGameObject.SetActive(true);

                EmoteLoadoutUIElement.uiCount = newIndex;
                clone = UnityEngine.Object.Instantiate(sibling, loadoutsParent);
            }
            finally
            {
                if (!menuWasActive && EmoteMenu.menuGameObject != null)
                    EmoteMenu.menuGameObject.SetActive(false);
            }

            if (clone == null) return;

            clone.id = newIndex;
            clone.name = $"EmoteLoadout_{newIndex}";
            clone.loadoutName = _tabDisplayName;

            clone.backgroundImage ??= clone.GetComponentInChildren<Image>(true);
            clone.textContainer ??= clone.GetComponentInChildren<TMPro.TextMeshPro>(true);

            if (clone.textContainer != null)
                clone.textContainer.text = _tabDisplayName;

            EmoteLoadoutUIElement.uiCount = newIndex + 1;
            EmoteMenu.emoteLoadoutUIElementsList.Add(clone);
            EmoteMenu.emoteLoadouts.Add(PackTabEmotes);

            if (clone.backgroundImage != null)
                clone.OnHover(false);

            AdjustLoadoutListLayout(loadoutsParent);
        }
        catch (Exception ex)
        {
            _log?.LogError($"Error registering custom emote wheel tab '{_tabDisplayName}': {ex}");
        }
    }

    // Once more than seven tabs exist, shrink all tabs together relative to the original
    // prefab layout so they still fit.
    private static void AdjustLoadoutListLayout(Transform loadoutsParent)
    {
        int count = EmoteMenu.emoteLoadoutUIElementsList.Count;
        if (count <= 7) return;

        float scale = Mathf.Clamp(7.5f / count, 0.58f, 1f);

        Transform? originalLoadoutsParent = Plugin.radialMenuPrefab != null
            ? Plugin.radialMenuPrefab.transform.Find("MenuUI/EmoteLoadouts")
            : null;
        VerticalLayoutGroup layoutParent = loadoutsParent.GetComponent<VerticalLayoutGroup>();
        VerticalLayoutGroup? originalLayout = originalLoadoutsParent != null
            ? originalLoadoutsParent.GetComponent<VerticalLayoutGroup>()
            : null;
        if (layoutParent != null && originalLayout != null)
            layoutParent.spacing = originalLayout.spacing * scale;

        RectTransform? originalTab = originalLoadoutsParent != null && originalLoadoutsParent.childCount > 0
            ? originalLoadoutsParent.GetChild(0).GetComponent<RectTransform>()
            : null;
        LayoutElement? originalLayoutElement = originalTab != null
            ? originalTab.GetComponent<LayoutElement>()
            : null;
        TextMeshPro? originalText = originalTab != null
            ? originalTab.GetComponentInChildren<TextMeshPro>(true)
            : null;

        for (int i = 0; i < EmoteMenu.emoteLoadoutUIElementsList.Count; i++)
        {
            var element = EmoteMenu.emoteLoadoutUIElementsList[i];
            if (element == null) continue;

            RectTransform rect = element.GetComponent<RectTransform>();
            if (rect != null && originalTab != null)
            {
                rect.sizeDelta = new Vector2(originalTab.sizeDelta.x, originalTab.sizeDelta.y * scale);

                LayoutElement layoutElement = element.GetComponent<LayoutElement>();
                if (layoutElement != null && originalLayoutElement != null)
                {
                    if (originalLayoutElement.preferredHeight > 0f)
                        layoutElement.preferredHeight = originalLayoutElement.preferredHeight * scale;
                    if (originalLayoutElement.minHeight > 0f)
                        layoutElement.minHeight = originalLayoutElement.minHeight * scale;
                }
            }

            TextMeshPro text = element.textContainer;
            if (text == null) continue;

            float originalSize = originalText != null && originalText.enableAutoSizing && originalText.fontSizeMax > 0f
                ? originalText.fontSizeMax
                : originalText != null && originalText.fontSize > 0f
                    ? originalText.fontSize
                    : text.fontSize > 0f ? text.fontSize : 16f;

            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.enableAutoSizing = true;
            text.fontSizeMin = Mathf.Max(4f, originalSize * 0.45f);
            text.fontSizeMax = originalSize * Mathf.Lerp(1f, scale, 0.65f);

            if (originalText != null &&
                Mathf.Approximately(originalText.rectTransform.anchorMin.y, originalText.rectTransform.anchorMax.y))
            {
                text.rectTransform.sizeDelta = new Vector2(
                    originalText.rectTransform.sizeDelta.x,
                    originalText.rectTransform.sizeDelta.y * scale);
            }
        }

        if (layoutParent == null && originalLoadoutsParent != null)
        {
            loadoutsParent.localScale = originalLoadoutsParent.localScale * Mathf.Clamp(7.5f / count, 0.72f, 1f);
        }

        if (loadoutsParent is RectTransform rectParent)
            LayoutRebuilder.ForceRebuildLayoutImmediate(rectParent);
    }

    // ------------------------------------------------------------------ //
    // Audio manager integration
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Registers every loaded audio clip into all AudioManager sets/dicts.
    /// </summary>
    internal static void RegisterAllAudioInManager()
    {
        if (AudioByKey.Count == 0) return;

        var loadedSet    = _loadedAudioClipsField?.GetValue(null)        as HashSet<AudioClip>;
        var loadedSetDmca = _loadedAudioClipsDmcaFreeField?.GetValue(null) as HashSet<AudioClip>;
        var dictDmca     = _audioClipsDictDmcaField?.GetValue(null)     as Dictionary<string, AudioClip>;
        var dictDmcaFree = _audioClipsDictDmcaFreeField?.GetValue(null) as Dictionary<string, AudioClip>;

        foreach (var kvp in AudioByKey)
        {
            var clipName = kvp.Key;
            var clip = kvp.Value;
            if (clip == null) continue;

            loadedSet?.Add(clip);
            loadedSetDmca?.Add(clip);
            if (dictDmca != null)    dictDmca[clipName]    = clip;
            if (dictDmcaFree != null) dictDmcaFree[clipName] = clip;
        }
    }

    /// <summary>
    /// Returns the loaded AudioClip for a name key (e.g. "my_dance_start"),
    /// or false if it is not a registered emote audio clip.
    /// </summary>
    internal static bool TryGetAudioClip(string clipName, out AudioClip clip)
    {
        if (!string.IsNullOrEmpty(clipName) && AudioByKey.TryGetValue(clipName, out clip!) && clip != null)
            return true;

        clip = null!;
        return false;
    }

    internal static bool HasAudioClip(string clipName) =>
        !string.IsNullOrEmpty(clipName) &&
        (AudioByKey.ContainsKey(clipName) || PendingAudioKeys.Contains(clipName));

    // ------------------------------------------------------------------ //
    // Per-emote registration
    // ------------------------------------------------------------------ //

    private static bool TryRegisterEmote(MegaEmoteDef def, bool unlockByDefault)
    {
        if (!LoadedBundles.TryGetValue(def.AnimBundle, out var animBundle) ||
            !BundleLookups.TryGetValue(def.AnimBundle, out var animLookup))
        {
            _log?.LogWarning($"Animation bundle '{def.AnimBundle}' not loaded for '{def.DisplayName}'.");
            return false;
        }

        var primaryClip = LoadAssetCaseInsensitive<AnimationClip>(animBundle, animLookup, def.PrimaryAnimPath);
        if (primaryClip == null)
        {
            _log?.LogWarning($"Could not load primary animation '{def.PrimaryAnimPath}' from '{def.AnimBundle}' for '{def.DisplayName}'.");
            return false;
        }

        bool hasLoop = def.LoopAnimPath != null || def.LoopAudioPath != null;
        AnimationClip? loopClip = null;
        if (def.LoopAnimPath != null)
        {
            loopClip = LoadAssetCaseInsensitive<AnimationClip>(animBundle, animLookup, def.LoopAnimPath);
            if (loopClip == null)
            {
                // Fall back to a clone of primary if the loop clip is missing.
                _log?.LogWarning($"Could not load loop animation '{def.LoopAnimPath}' from '{def.AnimBundle}' for '{def.DisplayName}'. Falling back to clone.");
                loopClip = UnityEngine.Object.Instantiate(primaryClip);
            }
        }
        else if (def.LoopAudioPath != null)
        {
            loopClip = UnityEngine.Object.Instantiate(primaryClip);
        }

        AudioClip? primaryAudio = null;
        AudioClip? loopAudio    = null;

        if (def.PrimaryAudioPath != null)
        {
            if (LoadedBundles.TryGetValue(def.AudioBundle, out var audioBundle) &&
                BundleLookups.TryGetValue(def.AudioBundle, out var audioLookup))
            {
                primaryAudio = LoadAssetCaseInsensitive<AudioClip>(audioBundle, audioLookup, def.PrimaryAudioPath);
                if (primaryAudio == null)
                    _log?.LogWarning($"Could not load primary audio '{def.PrimaryAudioPath}' from '{def.AudioBundle}' for '{def.DisplayName}'.");
                else if (primaryAudio.loadState == AudioDataLoadState.Unloaded)
                    primaryAudio.LoadAudioData();

                if (def.LoopAudioPath != null)
                {
                    loopAudio = LoadAssetCaseInsensitive<AudioClip>(audioBundle, audioLookup, def.LoopAudioPath);
                    if (loopAudio == null)
                        _log?.LogWarning($"Could not load loop audio '{def.LoopAudioPath}' from '{def.AudioBundle}' for '{def.DisplayName}'.");
                    else if (loopAudio.loadState == AudioDataLoadState.Unloaded)
                        loopAudio.LoadAudioData();
                }
            }
            else
            {
                _log?.LogWarning($"Audio bundle '{def.AudioBundle}' not loaded for '{def.DisplayName}'.");
            }
        }

        // Rename clips to TMEID keys
        string emoteKey      = def.Key;
        string primaryAnimKey = hasLoop ? emoteKey + "_start" : emoteKey;
        primaryClip.name = primaryAnimKey;

        // TMEID pattern: user animations go into customAnimationClips
        if (Plugin.customAnimationClips == null)
            Plugin.customAnimationClips = new List<AnimationClip>();
        if (Plugin.customAnimationClipsHash == null)
            Plugin.customAnimationClipsHash = new HashSet<AnimationClip>();
        if (Plugin.customAnimationClipsLoopDict == null)
            Plugin.customAnimationClipsLoopDict = new Dictionary<string, AnimationClip>();
        if (Plugin.complementaryAnimationClips == null)
            Plugin.complementaryAnimationClips = new List<AnimationClip>();

        if (!Plugin.customAnimationClipsHash.Contains(primaryClip))
        {
            Plugin.customAnimationClips.Add(primaryClip);
            Plugin.customAnimationClipsHash.Add(primaryClip);
        }

        if (unlockByDefault && !Plugin.complementaryAnimationClips.Contains(primaryClip))
            Plugin.complementaryAnimationClips.Add(primaryClip);

        if (hasLoop && loopClip != null)
        {
            string loopKey = emoteKey + "_loop";
            loopClip.name  = loopKey;
            Plugin.customAnimationClipsLoopDict[loopKey] = loopClip;
        }

        string? primaryAudioKey = null;
        if (primaryAudio != null)
        {
            primaryAudioKey = primaryAnimKey;
            primaryAudio.name = primaryAudioKey;
            AudioByKey[primaryAudioKey] = primaryAudio;
        }

        string? loopAudioKey = null;
        if (loopAudio != null)
        {
            loopAudioKey = emoteKey + "_loop";
            loopAudio.name = loopAudioKey;
            AudioByKey[loopAudioKey] = loopAudio;
        }

        RegisteredEmotes.Add(new RegisteredEmoteMeta(
            def.Key, def.DisplayName, def.CanMove, emoteKey, primaryAudioKey, loopAudioKey));
        return true;
    }

    private static AnimationClip? FindLoopingHumanoidTemplateClip()
    {
        var sources = new[]
        {
            Plugin.customAnimationClips,
            Plugin.complementaryAnimationClips
        };

        foreach (var source in sources)
        {
            var clip = FindTemplateClipCore(source, requireHumanoid: true, requireLooping: true);
            if (clip != null) return clip;
        }

        foreach (var source in sources)
        {
            var clip = FindTemplateClipCore(source, requireHumanoid: true, requireLooping: false);
            if (clip != null) return clip;
        }

        foreach (var source in sources)
        {
            var clip = FindTemplateClipCore(source, requireHumanoid: false, requireLooping: false);
            if (clip != null) return clip;
        }

        return null;
    }

    // ------------------------------------------------------------------ //
    // VMD registration
    // ------------------------------------------------------------------ //

    private static bool TryRegisterVmdEmote(VmdEmoteDef def, string vmdDir, bool unlockByDefault, MonoBehaviour coroutineHost)
    {
        var motionPath = Path.Combine(vmdDir, def.MotionFile);
        if (!File.Exists(motionPath))
        {
            _log?.LogWarning($"Missing VMD motion file '{motionPath}' for '{def.DisplayName}'.");
            return false;
        }

        var vmdData = VmdEmotePlayer.LoadVmdBinary(motionPath);
        if (vmdData == null) return false;

        var template = FindLoopingHumanoidTemplateClip();
        if (template == null)
        {
            _log?.LogError($"No template AnimationClip available for VMD emote '{def.DisplayName}'.");
            return false;
        }

        string animKey     = def.Key;
        string? audioKey   = null;
        var clip           = UnityEngine.Object.Instantiate(template);
        clip.name          = animKey;

        if (Plugin.customAnimationClips == null)
            Plugin.customAnimationClips = new List<AnimationClip>();
        if (Plugin.customAnimationClipsHash == null)
            Plugin.customAnimationClipsHash = new HashSet<AnimationClip>();
        if (Plugin.complementaryAnimationClips == null)
            Plugin.complementaryAnimationClips = new List<AnimationClip>();

        if (!Plugin.customAnimationClipsHash.Contains(clip))
        {
            Plugin.customAnimationClips.Add(clip);
            Plugin.customAnimationClipsHash.Add(clip);
        }

        if (unlockByDefault && !Plugin.complementaryAnimationClips.Contains(clip))
            Plugin.complementaryAnimationClips.Add(clip);

        VmdEmotePlayer.RegisterClip(animKey, vmdData);

        if (!string.IsNullOrEmpty(def.AudioFile))
        {
            var audioPath = Path.Combine(vmdDir, def.AudioFile);
            if (File.Exists(audioPath))
            {
                audioKey = animKey;
                PendingAudioKeys.Add(audioKey); // HasAudioClip stays true while loading
                coroutineHost.StartCoroutine(LoadOggAudioCoroutine(audioPath, audioKey));
            }
            else
            {
                _log?.LogWarning($"Missing VMD audio file '{audioPath}' for '{def.DisplayName}'.");
            }
        }

        RegisteredEmotes.Add(new RegisteredEmoteMeta(
            def.Key, def.DisplayName, def.CanMove, animKey, audioKey, null));
        return true;
    }

    // ------------------------------------------------------------------ //
    // OGG audio loading
    // ------------------------------------------------------------------ //

    private static IEnumerator LoadOggAudioCoroutine(string oggPath, string audioKey)
    {
        using var req = UnityWebRequestMultimedia.GetAudioClip(new System.Uri(oggPath).AbsoluteUri, AudioType.OGGVORBIS);
        if (req.downloadHandler is DownloadHandlerAudioClip audioHandler)
            audioHandler.streamAudio = false;
        yield return req.SendWebRequest();

        PendingAudioKeys.Remove(audioKey);

        if (req.result != UnityWebRequest.Result.Success)
        {
            _log?.LogError($"Failed to load OGG audio '{oggPath}' for '{audioKey}': {req.error}");
            yield break;
        }

        var clip = DownloadHandlerAudioClip.GetContent(req);
        if (clip == null)
        {
            _log?.LogError($"Decoded AudioClip was null for '{oggPath}'.");
            yield break;
        }

        if (clip.loadState == AudioDataLoadState.Unloaded)
            clip.LoadAudioData();

        clip.name = audioKey;
        AudioByKey[audioKey] = clip;

        RegisterAllAudioInManager();

        _log?.LogInfo($"Loaded OGG audio '{audioKey}' ({clip.length:F2}s).");
    }

    // ------------------------------------------------------------------ //
    // Helpers
    // ------------------------------------------------------------------ //

    private static Dictionary<string, string> BuildBundleAssetLookup(AssetBundle bundle)
    {
        var lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in bundle.GetAllAssetNames())
            lookup[name] = name;
        return lookup;
    }

    private static T LoadAssetCaseInsensitive<T>(
        AssetBundle bundle, Dictionary<string, string> lookup, string requestedPath)
        where T : UnityEngine.Object
    {
        string effectivePath = lookup.TryGetValue(requestedPath, out var found) ? found : requestedPath;
        return bundle.LoadAsset<T>(effectivePath);
    }

    internal static AnimationClip? FindTemplateClipCore(IEnumerable<AnimationClip>? source, bool requireHumanoid, bool requireLooping)
    {
        if (source == null) return null;

        foreach (var clip in source)
        {
            if (clip == null || clip.length <= 0.5f) continue;
            if (requireHumanoid && !clip.isHumanMotion) continue;
            if (requireLooping && !clip.isLooping) continue;
            return clip;
        }

        return null;
    }

    private static void ResolveReflectionFields()
    {
        var audioManagerType = typeof(TooManyEmotes.Audio.AudioManager);
        _loadedAudioClipsField        = AccessTools.Field(audioManagerType, "loadedAudioClips");
        _loadedAudioClipsDmcaFreeField = AccessTools.Field(audioManagerType, "loadedAudioClipsDmcaFree");
        _audioClipsDictDmcaField      = AccessTools.Field(audioManagerType, "audioClipsDictDmca");
        _audioClipsDictDmcaFreeField  = AccessTools.Field(audioManagerType, "audioClipsDictDmcaFree");
        _complementaryEmotesDefaultField = AccessTools.Field(typeof(EmotesManager), "complementaryEmotesDefault");
    }

    private readonly record struct RegisteredEmoteMeta(
        string Key,
        string DisplayName,
        bool CanMove,
        string EmoteKey,
        string? PrimaryAudioKey,
        string? LoopAudioKey);
}
