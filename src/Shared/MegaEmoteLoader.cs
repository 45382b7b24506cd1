/*
 * Loads the pack's AssetBundles and VMD motion files and pushes their animation clips into the
 * static clip lists of TooManyEmotes. It then rebuilds the emote list and overwrites each new
 * UnlockableEmote with the pack's metadata. Bundle audio is only located at startup and is loaded
 * on first request through TryGetAudioClip. OGG audio for VMD emotes is decoded by a coroutine
 * while its key sits in PendingAudioKeys. Every decoded clip is copied into the private
 * AudioManager collections through reflection. PackTabEmotes is one list instance that is also
 * appended to EmoteMenu.emoteLoadouts, so refreshing it in place changes the tab's contents.
 * Initialize runs first, and the menu tab is added later from the wheel postfix.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using MegaTooManyEmotes.Configuration;
using TMPro;
using TooManyEmotes;
using TooManyEmotes.Audio;
using TooManyEmotes.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace MegaTooManyEmotes.Shared
{
    using Plugin = TooManyEmotes.Plugin;

    /// <summary>
    /// Registers all addon emote definitions into TooManyEmotes.
    ///
    /// This runs during Plugin.Awake() so custom definitions are available before
    /// later initialization stages.
    ///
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
        // Reflection cache for AudioManager sets and EmotesManager dicts
        // ------------------------------------------------------------------ //

        /// <summary>
        /// These reflection handles are filled by ResolveReflectionFields. Each stays null when its
        /// field is not found, and every use goes through ?., so that collection is then skipped.
        /// </summary>
        private static FieldInfo? _loadedAudioClipsField;
        private static FieldInfo? _loadedAudioClipsDmcaFreeField;
        private static FieldInfo? _audioClipsDictDmcaField;
        private static FieldInfo? _audioClipsDictDmcaFreeField;
        private static FieldInfo? _complementaryEmotesDefaultField;
        /// <summary>
        /// Set at the start of Initialize, so a second call returns at once, even after an aborted
        /// first run.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// Blocks a nested ApplyMetadataToEmotes call from starting a second pass while one is
        /// running; it is reset in finally.
        /// </summary>
        private static bool _isApplyingMetadata;
        private static ManualLogSource? _log;

        // ------------------------------------------------------------------ //
        // Public API — called by each pack plugin
        // ------------------------------------------------------------------ //

        internal static void Initialize(
            string pluginDirectory,
            string tabDisplayName,
            IEnumerable<string> bundleFiles,
            IEnumerable<MegaEmoteDef> catalog,
            IEnumerable<VmdEmoteDef> vmdCatalog,
            MonoBehaviour coroutineHost,
            ManualLogSource log)
        {
            // Only the first call does any work.
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            _tabDisplayName = tabDisplayName;
            _log = log;

            // VmdEmotePlayer gets the logger before any VMD file is parsed.
            // Let VmdEmotePlayer access the logger for binary VMD load / animator warnings.
            VmdEmotePlayer.SetLogger(log);

            // The AudioManager and EmotesManager fields must be resolved before any audio
            // registration or metadata pass uses them.
            ResolveReflectionFields();

            // Bundle files are looked up in the "assetbundles" folder and VMD files in the "vmd"
            // folder, both under the plugin directory.
            var assetDirectory = Path.Combine(pluginDirectory, "assetbundles");

            // Phase 1: Load asset bundles.
            // Load AssetBundles (Unity animation/audio path).
            foreach (var bundleFile in bundleFiles)
            {
                string fullPath = Path.Combine(assetDirectory, bundleFile);
                // A missing or unloadable bundle is logged and skipped, and the remaining bundles
                // still load; emotes that need it later fail in TryRegisterEmote.
                if (!File.Exists(fullPath))
                {
                    _log.LogError($"Missing AssetBundle '{fullPath}'.");
                    continue;
                }

                var bundle = AssetBundle.LoadFromFile(fullPath);
                if (bundle == null)
                {
                    _log.LogError($"Failed to load AssetBundle '{fullPath}'.");
                    continue;
                }

                // Keyed by the bundle file name as given in bundleFiles, not the full path. Both
                // dictionaries ignore case, so a definition's AnimBundle and AudioBundle match
                // whatever their letter case.
                LoadedBundles[bundleFile] = bundle;
                BundleLookups[bundleFile] = BuildBundleAssetLookup(bundle);
            }

            // Load emotes from Unity AssetBundles (original path).
            // VMD emotes are registered separately — they have no bundle and
            // must still run when no .bundle files are present.
            ICollection<VmdEmoteDef> vmdDefs = vmdCatalog as ICollection<VmdEmoteDef> ?? vmdCatalog.ToList();
            // vmdDefs reuses vmdCatalog when it already is a collection and copies it otherwise,
            // so the count here, the loop and the log line do not enumerate a lazy sequence more
            // than once. Registration aborts only when there are no bundles and no VMD definitions
            // at all.
            if (LoadedBundles.Count == 0 && vmdDefs.Count == 0)
            {
                _log.LogError("No AssetBundles or VMD emotes could be loaded. Aborting emote registration.");
                return;
            }

            // Both settings are read once here and used for every definition in this run.
            var unlockByDefault = MegaEmoteConfig.UnlockAllByDefault.Value;
            var includeBaseOverlaps = MegaEmoteConfig.IncludeBaseTooManyEmotesOverlaps.Value;

            int registered = 0;
            // Phase 2: Register bundle animation clips.
            // Definitions register in display-name order, ignoring case ("apple", "Banana",
            // "cherry"), which fixes the order of RegisteredEmotes and of the clips appended to
            // customAnimationClips.
            foreach (var def in catalog.OrderBy(d => d.DisplayName, StringComparer.OrdinalIgnoreCase))
            {
                if (def.IsBaseOverlap && !includeBaseOverlaps)
                {
                    continue;
                }

                if (TryRegisterEmote(def, unlockByDefault))
                {
                    registered++;
                }
            }

            // Phase 3: Register VMD clips.
            // Load and register VMD emotes — these run regardless of the number
            // of Unity bundles loaded, and even with none at all.
            string vmdDirectory = Path.Combine(pluginDirectory, "vmd");
            // VMD emotes register after the bundle emotes. FindLoopingHumanoidTemplateClip
            // searches customAnimationClips, so the clips just added from bundles, and earlier VMD
            // clones, can serve as templates.
            foreach (var def in vmdDefs.OrderBy(d => d.DisplayName, StringComparer.OrdinalIgnoreCase))
            {
                if (def.IsBaseOverlap && !includeBaseOverlaps) continue;

                if (TryRegisterVmdEmote(def, vmdDirectory, unlockByDefault, coroutineHost))
                {
                    registered++;
                }
            }

            // Phase 4: Register already-loaded audio clips into the game's sets.
            // VMD OGG clips are loaded async and registered again when each load completes.
            // Bundle clips are synchronous.
            // Covers only clips already decoded into AudioByKey. Bundle audio is registered when
            // first requested, and each OGG clip registers itself when its coroutine finishes.
            RegisterAllAudioInManager();

            _log.LogInfo($"Registered {registered} emotes across {LoadedBundles.Count} bundles and {vmdDefs.Count} VMD clips. Rebuilding TooManyEmotes list...");
            // Phase 5: Let TMEID rebuild the composite emote list it uses at runtime.
            // ApplyMetadataToEmotes looks each pack emote up in allUnlockableEmotesDict, so it has
            // to run after the list rebuild; an emote that is not in the dictionary is skipped.
            EmotesManager.BuildEmotesList();
            // Phase 6: Patch metadata onto the Unlockable objects TMEID created.
            ApplyMetadataToEmotes();
            AdditionalEmoteData.SetAdditionalEmoteData();
            AdditionalEmoteData.SetAdditionalPropData();
            AdditionalEmoteData.SetAdditionalMusicData();
            _log.LogInfo($"Initialization complete with {RegisteredEmotes.Count} active emotes.");
        }

        // ------------------------------------------------------------------ //
        // Metadata patching
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Copies registration data onto each pack emote's UnlockableEmote on every pass. Contains
        /// checks and Remove calls on absent items keep repeated passes from piling up duplicates.
        /// </summary>
        internal static void ApplyMetadataToEmotes()
        {
            // Nothing to do when Initialize aborted or no emote registered.
            if (_isApplyingMetadata) return;
            if (RegisteredEmotes.Count == 0) return;

            _isApplyingMetadata = true;     
            try
            {
                var traversalEnabled = MegaEmoteConfig.EnableTraversalEmotes.Value;
                var playAudioLocalOnly = MegaEmoteConfig.PlayAudioWithoutBoombox.Value;
                var unlockAll = MegaEmoteConfig.UnlockAllByDefault.Value;

                // Keep the shared complementary defaults list in sync with the unlocked pack emotes.
                var complementaryDefaults =
                    _complementaryEmotesDefaultField?.GetValue(null) as List<UnlockableEmote>;

                foreach (var emote in RegisteredEmotes)
                {
                    if (!EmotesManager.allUnlockableEmotesDict.TryGetValue(emote.EmoteKey, out var unlockable) ||
                        unlockable == null)
                    {
                        continue;
                    }

                    unlockable.displayName = emote.DisplayName;
                    // complementary follows the current setting on every pass, while the list
                    // additions below happen only when it is true.
                    unlockable.complementary = unlockAll;
                    // A null audio key is written as an empty string for both the primary and the
                    // loop override names.
                    unlockable.overrideAudioClipName = emote.PrimaryAudioKey ?? string.Empty;
                    unlockable.overrideAudioLoopClipName = emote.LoopAudioKey ?? string.Empty;

                    // An emote unlocked by default is added once to both complementary lists and
                    // removed from all four tier lists. Remove on a list that lacks the emote does
                    // nothing, and a null list is skipped through ?..
                    if (unlockAll)
                    {
                        if (complementaryDefaults != null && !complementaryDefaults.Contains(unlockable))
                        {
                            complementaryDefaults.Add(unlockable);
                        }

                        if (EmotesManager.complementaryEmotes != null &&
                            !EmotesManager.complementaryEmotes.Contains(unlockable))
                        {
                            EmotesManager.complementaryEmotes.Add(unlockable);
                        }

                        EmotesManager.allEmotesTier0?.Remove(unlockable);
                        EmotesManager.allEmotesTier1?.Remove(unlockable);
                        EmotesManager.allEmotesTier2?.Remove(unlockable);
                        EmotesManager.allEmotesTier3?.Remove(unlockable);
                    }

                    // For a VMD emote with OGG audio, PrimaryAudioKey is the clip name, so the
                    // boombox setting applies to it as well.
                    if (emote.CanMove && traversalEnabled)
                    {
                        unlockable.canMoveWhileEmoting = true;
                        AdditionalEmoteData.SetCanMoveWhileEmoting(emote.EmoteKey);
                    }

                    if (playAudioLocalOnly && emote.PrimaryAudioKey != null)
                    {
                        unlockable.isBoomboxAudio = false;
                        AdditionalEmoteData.SetEmoteDoesNotUseBoombox(emote.EmoteKey);
                    }

                    if (MegaEmoteConfig.EnableVerboseLogging.Value)
                    {
                        _log?.LogInfo($"Metadata for '{emote.EmoteKey}' ({emote.DisplayName}): complementary={unlockable.complementary}, canMove={unlockable.canMoveWhileEmoting}, boombox={unlockable.isBoomboxAudio}, audio='{unlockable.overrideAudioClipName}' loop='{unlockable.overrideAudioLoopClipName}'.");
                    }
                }

                // Runs inside the try block, so a failure while rebuilding the tab list is logged
                // like any other metadata error.
                RefreshPackTabEmotes();
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, and finally releases the guard so a later
                // pass can still run.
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

        /// <summary>
        /// Rebuilds the dedicated custom category wheel list from <see cref="RegisteredEmotes"/> after
        /// metadata is applied. Safe to call multiple times; clears and refills the static list.
        /// </summary>
        internal static void RefreshPackTabEmotes()
        {
            // Cleared first so an early return leaves an empty list. This same instance is
            // appended to EmoteMenu.emoteLoadouts, so clearing and refilling it changes the live
            // tab's contents.
            PackTabEmotes.Clear();

            if (EmotesManager.allUnlockableEmotesDict == null || RegisteredEmotes.Count == 0) return;

            bool unlockByDefault = MegaEmoteConfig.UnlockAllByDefault.Value;

            foreach (var meta in RegisteredEmotes)
            {
                if (!EmotesManager.allUnlockableEmotesDict.TryGetValue(meta.EmoteKey, out var emote) ||
                    emote == null)
                    continue;

                // When not unlocking everything, only emotes that SessionManager.IsEmoteUnlocked
                // reports as unlocked are listed.
                if (unlockByDefault || SessionManager.IsEmoteUnlocked(emote, string.Empty))
                    PackTabEmotes.Add(emote);
            }

            // Ordered by display name ignoring case, e.g. "alpha", "Beta", "charlie".
            PackTabEmotes.Sort((a, b) =>
                string.Compare(a.displayName, b.displayName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Appends a custom wheel column for this pack. Idempotent.
        /// Appends one extra emote wheel loadout tab cloned from the first TooManyEmotes slot.
        /// Runs from the ShowEmoteWheel postfix, once the emote menu exists.
        /// </summary>
        internal static void EnsureCustomLoadoutTabRegistered()
        {
            // Called on every wheel opening, so each check below turns a repeat call into a no-op.
            // Any exception is logged and swallowed so the wheel still opens.
            try
            {
                if (!MegaEmoteConfig.AddCustomCategoryTab.Value) return;

                // With an empty pack list no tab is made now, but a later opening can still add it
                // once the list has entries.
                if (string.IsNullOrEmpty(_tabDisplayName)) return;
                if (PackTabEmotes.Count == 0) return;

                if (TooManyEmotes.UI.EmoteMenu.menuGameObject == null
                    || TooManyEmotes.UI.EmoteMenu.emoteLoadoutUIElementsList == null
                    || TooManyEmotes.UI.EmoteMenu.emoteLoadoutUIElementsList.Count == 0
                    || TooManyEmotes.UI.EmoteMenu.emoteLoadouts == null)
                {
                    return;
                }

                // The tab is appended to both lists at the same index, so they must already match;
                // UI slot i shows loadout i.
                if (TooManyEmotes.UI.EmoteMenu.emoteLoadoutUIElementsList.Count !=
                    TooManyEmotes.UI.EmoteMenu.emoteLoadouts.Count)
                {
                    _log?.LogWarning(
                        $"Skipping custom tab '{_tabDisplayName}': EmoteMenu UI count ({TooManyEmotes.UI.EmoteMenu.emoteLoadoutUIElementsList.Count}) != loadout list count ({TooManyEmotes.UI.EmoteMenu.emoteLoadouts.Count}).");
                    return;
                }

                // Already registered?
                // A slot whose loadoutName equals the tab name exactly means the tab was added on
                // an earlier opening.
                for (var i = 0; i < TooManyEmotes.UI.EmoteMenu.emoteLoadoutUIElementsList.Count; i++)
                {
                    var existing = TooManyEmotes.UI.EmoteMenu.emoteLoadoutUIElementsList[i];
                    if (existing != null && string.Equals(existing.loadoutName, _tabDisplayName, StringComparison.Ordinal))
                    {
                        return;
                    }
                }

                // The first slot serves as the template for the clone and gives the parent
                // transform.
                var template = TooManyEmotes.UI.EmoteMenu.emoteLoadoutUIElementsList[0];
                if (template == null || template.transform.parent == null)
                {
                    return;
                }

                var parent = template.transform.parent;
                // nextId is the index the clone will get in both lists, e.g. with 7 slots the new
                // tab is id 7.
                var nextId = TooManyEmotes.UI.EmoteMenu.emoteLoadoutUIElementsList.Count;
                // The menu object is activated for the Instantiate call and switched back off in
                // finally, even if cloning throws.
                var wasActive = TooManyEmotes.UI.EmoteMenu.menuGameObject.activeSelf;
                TooManyEmotes.UI.EmoteLoadoutUIElement? cloned = null;

                try
                {
                    if (!wasActive)
                    {
                        TooManyEmotes.UI.EmoteMenu.menuGameObject.SetActive(true);
                    }

                    // uiCount is set to nextId before cloning and to nextId + 1 after, so the
                    // static counter matches the slot count once the clone is added.
                    TooManyEmotes.UI.EmoteLoadoutUIElement.uiCount = nextId;
                    cloned = UnityEngine.Object.Instantiate(template, parent);
                }
                finally
                {
                    if (!wasActive && TooManyEmotes.UI.EmoteMenu.menuGameObject != null)
                    {
                        TooManyEmotes.UI.EmoteMenu.menuGameObject.SetActive(false);
                    }
                }

                if (cloned == null)
                {
                    return;
                }

                // The id, object name and loadout name are overwritten so the clone does not keep
                // the template's values.
                cloned.id = nextId;
                cloned.name = $"EmoteLoadout_{nextId}";
                cloned.loadoutName = _tabDisplayName;

                // Resolve missing UI references on the clone and write the label explicitly.
                cloned.backgroundImage ??= cloned.GetComponentInChildren<Image>(true);
                // The background and text references are filled from the clone's children only
                // when they are null, and the label is written directly.
                cloned.textContainer ??= cloned.GetComponentInChildren<TextMeshPro>(true);
                if (cloned.textContainer != null)
                {
                    cloned.textContainer.text = _tabDisplayName;
                }

                TooManyEmotes.UI.EmoteLoadoutUIElement.uiCount = nextId + 1;

                // The UI element and PackTabEmotes itself, not a copy, are added at index nextId
                // in their parallel lists.
                TooManyEmotes.UI.EmoteMenu.emoteLoadoutUIElementsList.Add(cloned);
                TooManyEmotes.UI.EmoteMenu.emoteLoadouts.Add(PackTabEmotes);

                if (cloned.backgroundImage != null)
                {
                    cloned.OnHover(false);
                }

                // Shrinks the slots now that the list may be longer than the default seven.
                AdjustLoadoutListLayout(parent);
            }
            catch (Exception ex)
            {
                _log?.LogError($"Error registering custom emote wheel tab '{_tabDisplayName}': {ex}");
            }
        }

        /// <summary>
        /// Sizes are taken from the radial menu prefab, not from the slots' current values, so
        /// calling this again does not shrink the slots further. The scale is clamp(7.5 / count,
        /// 0.58, 1). For example, 8 slots give 0.9375, 10 give 0.75, and 13 give 0.577, which is
        /// raised to 0.58.
        /// </summary>
        private static void AdjustLoadoutListLayout(Transform loadoutsParent)
        {
            var count = TooManyEmotes.UI.EmoteMenu.emoteLoadoutUIElementsList.Count;
            // Once more than seven tabs exist, shrink all tabs together relative to the original
            // prefab layout so they still fit.
            // Seven or fewer slots are left as they are; adding the pack tab to seven slots makes
            // eight and triggers the resize.
            if (count <= 7)
            {
                return; // The vanilla 7-slot layout already fits comfortably; leave it untouched.
            }

            // Squeeze vanilla-derived sizes so the whole ring reads like an intentional, cohesive
            // layout with a little breathing room instead of overlapping into the center reset button.
            var scale = Mathf.Clamp(7.5f / count, 0.58f, 1f);
            var prefabLoadoutsParent = TooManyEmotes.Plugin.radialMenuPrefab != null
                ? TooManyEmotes.Plugin.radialMenuPrefab.transform.Find("MenuUI/EmoteLoadouts")
                : null;
            var itemVertical = loadoutsParent.GetComponent<VerticalLayoutGroup>();
            var prefabVertical = prefabLoadoutsParent != null ? prefabLoadoutsParent.GetComponent<VerticalLayoutGroup>() : null;

            // Spacing is scaled only when both the live parent and the prefab have a
            // VerticalLayoutGroup.
            if (itemVertical != null && prefabVertical != null)
            {
                itemVertical.spacing = prefabVertical.spacing * scale;
            }

            var prefabSlot = prefabLoadoutsParent != null && prefabLoadoutsParent.childCount > 0
                ? prefabLoadoutsParent.GetChild(0).GetComponent<RectTransform>()
                : null;
            var prefabLayout = prefabSlot != null ? prefabSlot.GetComponent<LayoutElement>() : null;
            var prefabTmp = prefabSlot != null ? prefabSlot.GetComponentInChildren<TextMeshPro>(true) : null;

            for (var i = 0; i < TooManyEmotes.UI.EmoteMenu.emoteLoadoutUIElementsList.Count; i++)
            {
                var element = TooManyEmotes.UI.EmoteMenu.emoteLoadoutUIElementsList[i];
                if (element == null)
                {
                    continue;
                }

                var slotRect = element.GetComponent<RectTransform>();
                if (slotRect != null && prefabSlot != null)
                {
                    // Width stays at the prefab width and only the height is scaled, e.g. a 200×40
                    // prefab slot at scale 0.75 becomes 200×30.
                    slotRect.sizeDelta = new Vector2(prefabSlot.sizeDelta.x, prefabSlot.sizeDelta.y * scale);
                    var slotLayout = element.GetComponent<LayoutElement>();
                    if (slotLayout != null && prefabLayout != null)
                    {
                        // Only positive prefab heights are scaled, so an unset height is left
                        // alone.
                        if (prefabLayout.preferredHeight > 0f)
                        {
                            slotLayout.preferredHeight = prefabLayout.preferredHeight * scale;
                        }

                        if (prefabLayout.minHeight > 0f)
                        {
                            slotLayout.minHeight = prefabLayout.minHeight * scale;
                        }
                    }
                }

                var tmp = element.textContainer;
                if (tmp == null)
                {
                    continue;
                }

                // The base font size falls back in turn: the prefab's auto-size maximum, the
                // prefab's font size, the slot's own font size, then 16.
                var vanillaMax = prefabTmp != null && prefabTmp.enableAutoSizing && prefabTmp.fontSizeMax > 0f
                    ? prefabTmp.fontSizeMax
                    : prefabTmp != null && prefabTmp.fontSize > 0f
                        ? prefabTmp.fontSize
                        : tmp.fontSize > 0f ? tmp.fontSize : 16f;

                tmp.enableWordWrapping = false;
                tmp.overflowMode = TextOverflowModes.Ellipsis;
                tmp.enableAutoSizing = true;
                // For a base size of 20 and scale 0.75: min = max(4, 9) = 9 and max = 20 × lerp(1,
                // 0.75, 0.65) = 20 × 0.8375 = 16.75. Smaller scales shrink the text less than they
                // shrink the slots.
                tmp.fontSizeMin = Mathf.Max(4f, vanillaMax * 0.45f);
                tmp.fontSizeMax = vanillaMax * Mathf.Lerp(1f, scale, 0.65f);

                if (prefabTmp != null)
                {
                    // When the vertical anchors coincide, the text height comes from sizeDelta
                    // rather than from stretching, so only then is that height scaled.
                    var prefabIsSingleRow = Mathf.Approximately(prefabTmp.rectTransform.anchorMin.y, prefabTmp.rectTransform.anchorMax.y);
                    if (prefabIsSingleRow)
                    {
                        tmp.rectTransform.sizeDelta = new Vector2(prefabTmp.rectTransform.sizeDelta.x, prefabTmp.rectTransform.sizeDelta.y * scale);
                    }
                }
            }

            // No vertical layout group on the clone (e.g. some mod arrangements): still shrink the wheel root.
            if (itemVertical == null && prefabLoadoutsParent != null)
            {
                // The fallback scales the whole parent with a tighter floor, e.g. 12 slots give
                // 0.625, which is raised to 0.72.
                loadoutsParent.localScale = prefabLoadoutsParent.localScale * Mathf.Clamp(7.5f / count, 0.72f, 1f);
            }

            if (loadoutsParent is RectTransform rootRect)
            {
                // Forces the layout to recompute now so the new sizes show on this opening.
                LayoutRebuilder.ForceRebuildLayoutImmediate(rootRect);
            }
        }

        // ------------------------------------------------------------------ //
        // Audio manager integration
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Adds one clip to each AudioManager collection that was resolved and has the expected
        /// type. Set adds ignore duplicates and dictionary entries are overwritten by key.
        /// </summary>
        private static void RegisterSingleAudioInManager(string key, AudioClip clip)
        {
            if (clip == null)
            {
                return;
            }

            if (_loadedAudioClipsField?.GetValue(null) is HashSet<AudioClip> loadedSet)
            {
                loadedSet.Add(clip);
            }

            if (_loadedAudioClipsDmcaFreeField?.GetValue(null) is HashSet<AudioClip> loadedDmcaFreeSet)
            {
                loadedDmcaFreeSet.Add(clip);
            }

            if (_audioClipsDictDmcaField?.GetValue(null) is Dictionary<string, AudioClip> dictionary)
            {
                dictionary[key] = clip;
            }

            if (_audioClipsDictDmcaFreeField?.GetValue(null) is Dictionary<string, AudioClip> dmcaFreeDictionary)
            {
                dmcaFreeDictionary[key] = clip;
            }
        }

        /// <summary>
        /// Registers every loaded audio clip into all AudioManager sets/dicts.
        /// Injects already decoded clips into AudioManager tracking sets/dictionaries so boombox
        /// playback can find them.
        /// Lazily-loaded bundled audio is skipped until first use via <see cref="TryGetAudioClip"/>.
        /// </summary>
        internal static void RegisterAllAudioInManager()
        {
            // Pushes every clip in AudioByKey into the AudioManager collections. It runs after
            // Initialize, after each OGG decode and after a cache clear, and repeating it changes
            // nothing.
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
        /// Called after the audio clip cache is cleared: unloads lazily materialized bundle clips
        /// and re-registers the remaining MegaEmote audio set.
        /// </summary>
        internal static void OnClearAudioClipCache()
        {
            // Only clips that came from LazyAudioSpecs are unloaded. Their specs remain, so
            // TryGetAudioClip loads them again on the next request, while OGG clips stay in
            // AudioByKey.
            if (LazyAudioSpecs.Count > 0 && AudioByKey.Count > 0)
            {
                var released = new HashSet<AudioClip>();

                foreach (var key in LazyAudioSpecs.Keys)
                {
                    // Keys whose clip was never loaded are not in AudioByKey and are skipped.
                    if (!AudioByKey.Remove(key, out var clip))
                    {
                        continue;
                    }

                    // released makes sure a clip reached under two keys is unloaded only once.
                    if (clip == null || !released.Add(clip))
                    {
                        continue;
                    }

                    if (clip.loadState != AudioDataLoadState.Unloaded)
                    {
                        clip.UnloadAudioData();
                    }

                    Resources.UnloadAsset(clip);
                }
            }

            // The base cache was just cleared, so the clips that remain are copied back into it.
            RegisterAllAudioInManager();
        }

        /// <summary>
        /// Returns the loaded AudioClip for a name key (e.g. "my_dance_start"),
        /// or false if it is not a registered emote audio clip.
        /// Checks decoded clips first and reloads their audio data if it was unloaded, then loads a
        /// lazy bundle clip by its resolved path. A loaded bundle clip is renamed to the key,
        /// cached and registered. A key whose OGG decode is still pending returns false.
        /// </summary>
        internal static bool TryGetAudioClip(string clipName, out AudioClip? clip)
        {
            if (string.IsNullOrEmpty(clipName))
            {
                clip = null;
                return false;
            }

            if (AudioByKey.TryGetValue(clipName, out var cached) && cached != null)
            {
                if (cached.loadState == AudioDataLoadState.Unloaded)
                {
                    cached.LoadAudioData();
                }

                clip = cached;
                return true;
            }

            if (LazyAudioSpecs.TryGetValue(clipName, out var spec) && spec.Bundle != null)
            {
                var loaded = spec.Bundle.LoadAsset<AudioClip>(spec.AssetPath);
                if (loaded != null)
                {
                    loaded.name = clipName;
                    if (loaded.loadState == AudioDataLoadState.Unloaded)
                    {
                        loaded.LoadAudioData();
                    }

                    AudioByKey[clipName] = loaded;
                    RegisterSingleAudioInManager(clipName, loaded);
                    clip = loaded;
                    return true;
                }
            }

            clip = null;
            return false;
        }

        /// <summary>
        /// True for keys that are decoded, lazily available or still decoding. It says a clip
        /// should exist, not that TryGetAudioClip can return it right now.
        /// </summary>
        internal static bool HasAudioClip(string clipName)
        {
            return !string.IsNullOrEmpty(clipName) &&
                   (AudioByKey.ContainsKey(clipName) ||
                    LazyAudioSpecs.ContainsKey(clipName) ||
                    PendingAudioKeys.Contains(clipName));
        }

        // ------------------------------------------------------------------ //
        // Per-emote registration
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Names follow the key. With a loop, key "wave" gives the primary clip "wave_start", the
        /// loop clip "wave_loop" and the audio keys "wave_start" and "wave_loop". Without a loop,
        /// the primary clip is just "wave". The stored EmoteKey is always the bare key.
        /// </summary>
        private static bool TryRegisterEmote(MegaEmoteDef def, bool unlockByDefault)
        {
            if (!LoadedBundles.TryGetValue(def.AnimBundle, out var animBundle) ||
                !BundleLookups.TryGetValue(def.AnimBundle, out var animLookup))
            {
                _log?.LogWarning($"Animation bundle '{def.AnimBundle}' not loaded for '{def.DisplayName}'.");
                return false;
            }

            // Load primary animation once per emote
            var primaryClip = LoadAssetCaseInsensitive<AnimationClip>(animBundle, animLookup, def.PrimaryAnimPath);
            if (primaryClip == null)
            {
                _log?.LogWarning($"Could not load primary animation '{def.PrimaryAnimPath}' from '{def.AnimBundle}' for '{def.DisplayName}'.");
                return false;
            }

            // A loop exists if either a loop animation or a loop audio path is set; with only loop
            // audio, a copy of the primary clip becomes the loop clip.
            bool hasLoop = def.LoopAnimPath != null || def.LoopAudioPath != null;
            AnimationClip? loopClip = null;

            if (def.LoopAnimPath != null)
            {
                loopClip = LoadAssetCaseInsensitive<AnimationClip>(animBundle, animLookup, def.LoopAnimPath);
                if (loopClip == null)
                {
                    _log?.LogWarning($"Could not load loop animation '{def.LoopAnimPath}' from '{def.AnimBundle}' for '{def.DisplayName}'. Falling back to clone.");
                    // Fall back to a clone of primary if the loop clip is missing.
                    // If the named loop clip is missing, a copy of the primary clip is used
                    // instead and registration goes on.
                    loopClip = UnityEngine.Object.Instantiate(primaryClip);
                }
            }
            else if (def.LoopAudioPath != null)
            {
                // Loop audio without loop anim: clone the primary clip as a loop placeholder
                loopClip = UnityEngine.Object.Instantiate(primaryClip);
            }

            // Rename clips to TMEID keys
            string primaryClipName = def.Key;
            string? loopClipBaseName = hasLoop ? $"{def.Key}_loop" : null;

            string registeredPrimaryName = hasLoop ? $"{primaryClipName}_start" : primaryClipName;
            primaryClip.name = registeredPrimaryName;

            // TMEID pattern: user animations go into customAnimationClips
            // Any TooManyEmotes clip collection that is still null is created before the first
            // add.
            if (Plugin.customAnimationClips == null)
                Plugin.customAnimationClips = new List<AnimationClip>();
            if (Plugin.customAnimationClipsHash == null)
                Plugin.customAnimationClipsHash = new HashSet<AnimationClip>();
            if (Plugin.customAnimationClipsLoopDict == null)
                Plugin.customAnimationClipsLoopDict = new Dictionary<string, AnimationClip>();
            if (Plugin.complementaryAnimationClips == null)
                Plugin.complementaryAnimationClips = new List<AnimationClip>();

            if (!TooManyEmotes.Plugin.customAnimationClipsHash.Contains(primaryClip))
            {
                TooManyEmotes.Plugin.customAnimationClips.Add(primaryClip);
                TooManyEmotes.Plugin.customAnimationClipsHash.Add(primaryClip);
            }

            if (unlockByDefault && !TooManyEmotes.Plugin.complementaryAnimationClips.Contains(primaryClip))
            {
                TooManyEmotes.Plugin.complementaryAnimationClips.Add(primaryClip);
            }

            // The loop clip is stored in the loop dictionary under its "_loop" name.
            if (hasLoop && loopClip != null)
            {
                string loopName = loopClipBaseName!;
                loopClip.name = loopName;
                TooManyEmotes.Plugin.customAnimationClipsLoopDict[loopName] = loopClip;
            }

            string? primaryAudioName = null;
            string? loopAudioName = null;

            // Audio is only located here and stored as a LazyAudioSpec. Loop audio is looked for
            // only when a primary audio path is set and the audio bundle is loaded.
            if (def.PrimaryAudioPath != null)
            {
                if (LoadedBundles.TryGetValue(def.AudioBundle, out var audioBundle) &&
                    BundleLookups.TryGetValue(def.AudioBundle, out var audioLookup))
                {
                    if (TryResolveAssetPath(audioBundle, audioLookup, def.PrimaryAudioPath, out var primaryResolvedPath))
                    {
                        primaryAudioName = registeredPrimaryName;
                        LazyAudioSpecs[primaryAudioName] = new LazyAudioSpec(audioBundle, primaryResolvedPath);
                    }
                    else
                    {
                        _log?.LogWarning($"Could not load primary audio '{def.PrimaryAudioPath}' from '{def.AudioBundle}' for '{def.DisplayName}'.");
                    }

                    if (def.LoopAudioPath != null)
                    {
                        if (TryResolveAssetPath(audioBundle, audioLookup, def.LoopAudioPath, out var loopResolvedPath))
                        {
                            loopAudioName = $"{def.Key}_loop";
                            LazyAudioSpecs[loopAudioName] = new LazyAudioSpec(audioBundle, loopResolvedPath);
                        }
                        else
                        {
                            _log?.LogWarning($"Could not load loop audio '{def.LoopAudioPath}' from '{def.AudioBundle}' for '{def.DisplayName}'.");
                        }
                    }
                }
                else
                {
                    _log?.LogWarning($"Audio bundle '{def.AudioBundle}' not loaded for '{def.DisplayName}'.");
                }
            }

            // The emote is recorded whenever its primary animation loaded, even when its audio
            // failed; a missing audio key stays null.
            RegisteredEmotes.Add(new RegisteredEmoteMeta(
                def.Key,
                def.DisplayName,
                def.CanMove,
                primaryClipName,
                primaryAudioName,
                loopAudioName));

            return true;
        }

        /// <summary>
        /// Tries six times and returns the first match: looping humanoid clips, then any humanoid
        /// clip, then any clip. At each step customAnimationClips is searched before
        /// complementaryAnimationClips.
        /// </summary>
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

        /// <summary>
        /// Parses the VMD file, then uses a copy of a template clip, named after the key, as the
        /// animation clip. It registers the parsed motion with VmdEmotePlayer under the same name.
        /// Audio is optional and is decoded in the background.
        /// </summary>
        private static bool TryRegisterVmdEmote(VmdEmoteDef def, string vmdDir, bool unlockByDefault, MonoBehaviour coroutineHost)
        {
            string motionPath = Path.Combine(vmdDir, def.MotionFile);
            if (!File.Exists(motionPath))
            {
                _log?.LogWarning($"Missing VMD motion file '{motionPath}' for '{def.DisplayName}'.");
                return false;
            }

            var clipData = VmdEmotePlayer.LoadVmdBinary(motionPath);
            if (clipData == null)
            {
                return false;
            }

            // Clone an existing clip, preferring looping humanoid ones, to stand in for the VMD motion.
            var templateClip = FindLoopingHumanoidTemplateClip();
            if (templateClip == null)
            {
                _log?.LogError($"No template AnimationClip available for VMD emote '{def.DisplayName}'.");
                return false;
            }

            string clipName = def.Key;
            AnimationClip vmdClip = UnityEngine.Object.Instantiate(templateClip);
            vmdClip.name = clipName;

            if (Plugin.customAnimationClips == null)
                Plugin.customAnimationClips = new List<AnimationClip>();
            if (Plugin.customAnimationClipsHash == null)
                Plugin.customAnimationClipsHash = new HashSet<AnimationClip>();
            if (Plugin.complementaryAnimationClips == null)
                Plugin.complementaryAnimationClips = new List<AnimationClip>();

            if (!TooManyEmotes.Plugin.customAnimationClipsHash.Contains(vmdClip))
            {
                TooManyEmotes.Plugin.customAnimationClips.Add(vmdClip);
                TooManyEmotes.Plugin.customAnimationClipsHash.Add(vmdClip);
            }

            if (unlockByDefault && !TooManyEmotes.Plugin.complementaryAnimationClips.Contains(vmdClip))
            {
                TooManyEmotes.Plugin.complementaryAnimationClips.Add(vmdClip);
            }

            // Register the VMD motion data under the clip name.
            VmdEmotePlayer.RegisterClip(clipName, clipData);

            string? audioName = null;
            if (!string.IsNullOrEmpty(def.AudioFile))
            {
                string audioPath = Path.Combine(vmdDir, def.AudioFile);
                if (File.Exists(audioPath))
                {
                    audioName = clipName;
                    // The key goes into PendingAudioKeys before the coroutine starts, so
                    // HasAudioClip reports it while decoding runs.
                    PendingAudioKeys.Add(audioName);
                    coroutineHost.StartCoroutine(LoadOggAudioCoroutine(audioPath, audioName));
                }
                else
                {
                    _log?.LogWarning($"Missing VMD audio file '{audioPath}' for '{def.DisplayName}'.");
                }
            }

            // The audio key is the clip name when an OGG file exists and null otherwise; VMD
            // emotes have no loop audio.
            RegisteredEmotes.Add(new RegisteredEmoteMeta(def.Key, def.DisplayName, def.CanMove, clipName, audioName, null));
            return true;
        }

        // ------------------------------------------------------------------ //
        // Helpers
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Maps each asset name to itself in a dictionary that ignores case, so a request that
        /// differs only in letter case resolves to the name as stored in the bundle.
        /// </summary>
        private static Dictionary<string, string> BuildBundleAssetLookup(AssetBundle bundle)
        {
            var lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in bundle.GetAllAssetNames())
            {
                lookup[name] = name;
            }

            return lookup;
        }

        /// <summary>
        /// First tries the lookup that ignores case, then an exact bundle.Contains check. On
        /// failure it returns false with the requested path unchanged.
        /// </summary>
        private static bool TryResolveAssetPath(AssetBundle bundle, Dictionary<string, string> lookup, string requestedPath, out string resolvedPath)
        {
            if (lookup.TryGetValue(requestedPath, out var mappedPath))
            {
                resolvedPath = mappedPath;
                return true;
            }

            if (bundle.Contains(requestedPath))
            {
                resolvedPath = requestedPath;
                return true;
            }

            resolvedPath = requestedPath;
            return false;
        }

        /// <summary>
        /// A path not found in the lookup is passed through as given; a null result from LoadAsset
        /// reaches the caller, which logs it.
        /// </summary>
        private static T LoadAssetCaseInsensitive<T>(
            AssetBundle bundle, Dictionary<string, string> lookup, string requestedPath)
            where T : UnityEngine.Object
        {
            string effectivePath = lookup.TryGetValue(requestedPath, out var found) ? found : requestedPath;
            return bundle.LoadAsset<T>(effectivePath);
        }

        /// <summary>
        /// Harmony's AccessTools finds these static fields by name, whether private or public.
        /// </summary>
        private static void ResolveReflectionFields()
        {
            var audioManagerType = typeof(AudioManager);
            _loadedAudioClipsField = AccessTools.Field(audioManagerType, "loadedAudioClips");
            _loadedAudioClipsDmcaFreeField = AccessTools.Field(audioManagerType, "loadedAudioClipsDmcaFree");
            _audioClipsDictDmcaField = AccessTools.Field(audioManagerType, "audioClipsDictDmca");
            _audioClipsDictDmcaFreeField = AccessTools.Field(audioManagerType, "audioClipsDictDmcaFree");

            _complementaryEmotesDefaultField = AccessTools.Field(typeof(EmotesManager), "complementaryEmotesDefault");
        }

        // ------------------------------------------------------------------ //
        // Persistent state
        // ------------------------------------------------------------------ //

        /// <summary>
        /// LoadedBundles and BundleLookups share keys: the bundle file name, compared ignoring
        /// case.
        /// </summary>
        private static readonly Dictionary<string, AssetBundle> LoadedBundles =
            new(StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<string, Dictionary<string, string>> BundleLookups =
            new(StringComparer.OrdinalIgnoreCase);
        // Loaded audio clips by TMEID clip key.
        /// <summary>
        /// Decoded clips by audio key, compared with exact case.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> AudioByKey = new(StringComparer.Ordinal);
        /// <summary>
        /// Bundle audio by key. An entry stays after its clip is loaded so the clip can be reloaded
        /// after a cache clear.
        /// </summary>
        private static readonly Dictionary<string, LazyAudioSpec> LazyAudioSpecs = new(StringComparer.Ordinal);
        // Holds clip keys whose async load has not yet finished (VMD OGG streams).
        /// <summary>
        /// OGG keys whose decode has not finished; the coroutine removes each key whether or not
        /// the decode succeeds.
        /// </summary>
        private static readonly HashSet<string> PendingAudioKeys = new(StringComparer.Ordinal);
        /// <summary>
        /// One entry per successful registration, in registration order.
        /// </summary>
        private static readonly List<RegisteredEmoteMeta> RegisteredEmotes = new();
        /// <summary>
        /// This same instance becomes the pack tab's loadout in EmoteMenu.emoteLoadouts.
        /// </summary>
        private static readonly List<UnlockableEmote> PackTabEmotes = new();
        // Name of the custom emote wheel tab.
        /// <summary>
        /// Empty until Initialize runs, and an empty value prevents the tab from being added.
        /// </summary>
        private static string _tabDisplayName = string.Empty;
        /// <summary>
        /// In both registration paths Key and EmoteKey are def.Key; EmoteKey is the key used to
        /// look the emote up in allUnlockableEmotesDict.
        /// </summary>
        private readonly record struct RegisteredEmoteMeta(
            string Key,
            string DisplayName,
            bool CanMove,
            string EmoteKey,
            string? PrimaryAudioKey,
            string? LoopAudioKey);

        private readonly record struct LazyAudioSpec(AssetBundle Bundle, string AssetPath);

        // ------------------------------------------------------------------ //
        // OGG audio loading
        // ------------------------------------------------------------------ //

        /// <summary>
        /// The file path becomes an absolute file URI for UnityWebRequest. streamAudio is turned
        /// off so the whole clip is decoded before GetContent.
        /// </summary>
        private static IEnumerator LoadOggAudioCoroutine(string oggPath, string audioKey)
        {
            var resolvedUri = new Uri(oggPath).AbsoluteUri;

            using var www = UnityWebRequestMultimedia.GetAudioClip(resolvedUri, AudioType.OGGVORBIS);
            if (www.downloadHandler is DownloadHandlerAudioClip audioHandler)
            {
                audioHandler.streamAudio = false;
            }

            yield return www.SendWebRequest();
            // The pending key is cleared whether the request succeeded or failed, so a failed key
            // stops counting as available.
            PendingAudioKeys.Remove(audioKey);

            if (www.result != UnityWebRequest.Result.Success)
            {
                _log?.LogError($"Failed to load OGG audio '{oggPath}' for '{audioKey}': {www.error}");
                yield break;
            }

            var clip = DownloadHandlerAudioClip.GetContent(www);
            if (clip == null)
            {
                _log?.LogError($"Decoded AudioClip was null for '{oggPath}'.");
                yield break;
            }

            if (clip.loadState == AudioDataLoadState.Unloaded)
            {
                clip.LoadAudioData();
            }

            clip.name = audioKey;
            AudioByKey[audioKey] = clip;
            // The new clip is registered together with all other decoded clips.
            RegisterAllAudioInManager();
            _log?.LogInfo($"Loaded OGG audio '{audioKey}' ({clip.length:F2}s).");
        }

        internal static AnimationClip? FindTemplateClipCore(IEnumerable<AnimationClip>? source, bool requireHumanoid, bool requireLooping)
        {
            return PickTemplate(source, requireHumanoid, requireLooping);
        }

        /// <summary>
        /// Returns the first clip in source order that is not null, is longer than 0.5 seconds and
        /// passes the requested checks; a null source gives null.
        /// </summary>
        internal static AnimationClip? PickTemplate(
            System.Collections.Generic.IEnumerable<AnimationClip>? source,
            bool requireHumanoid,
            bool requireLooping)
        {
            if (source is null)
            {
                return null;
            }

            foreach (var clip in source)
            {
                if (clip == null || clip.length <= 0.5f)
                {
                    continue;
                }

                if (requireHumanoid && !clip.isHumanMotion)
                {
                    continue;
                }

                if (requireLooping && !clip.isLooping)
                {
                    continue;
                }

                return clip;
            }

            return null;
        }
    }
}
