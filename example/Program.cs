// Does the mod loader's part: creates the plug-in with its Info.Location in a plugin folder and
// calls Awake. Then does through the stand-ins what the game and TooManyEmotes would do next.
// Usage: dotnet run --project example -- [plugin folder, default stubs/plugin-folder]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using TooManyEmotes;
using TooManyEmotes.Audio;
using TooManyEmotes.HarmonyPatches.Audio;
using TooManyEmotes.UI;
using UnityEngine;

var folder = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine("stubs", "plugin-folder"));
// The plug-in's constructor looks this entry up by its BepInPlugin GUID, so it has to exist before
// AddComponent and its key must equal that GUID; otherwise Location falls back to the assembly's
// own path and the config file lands beside it.
Chainloader.PluginInfos["MegaTooManyEmotes"] = new PluginInfo { Location = Path.Combine(folder, "MegaTooManyEmotes.dll") };
var plugin = new GameObject("BepInEx_Manager").AddComponent<MegaTooManyEmotes.Plugin>();
// Awake is not public, so it is found with NonPublic and invoked once, as the engine would.
typeof(MegaTooManyEmotes.Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(plugin, null);

// Runs after Awake so clips the plug-in has put in TooManyEmotes.Plugin's lists by then become
// emotes.
EmotesManager.BuildEmotesList();
Console.WriteLine($"== {EmotesManager.allUnlockableEmotes.Count} emotes");
foreach (var emote in EmotesManager.allUnlockableEmotes)
{
    Console.WriteLine($"{emote.emoteName} '{emote.displayName}' clip={emote.animationClip.name} loop={emote.loopAnimationClip?.name ?? "-"} " +
                      $"complementary={emote.complementary} canMove={emote.canMoveWhileEmoting} boombox={emote.isBoomboxAudio} " +
                      $"audio='{emote.overrideAudioClipName}' loopAudio='{emote.overrideAudioLoopClipName}'");
}

EmoteMenu.InitializeUI();
EmoteMenu.ShowEmoteWheel(0);
EmoteMenu.OpenEmoteMenu();
EmoteMenu.OpenEmoteMenu();
Console.WriteLine($"== menu: {EmoteMenu.emoteLoadoutUIElementsList.Count} tabs");
for (var i = 0; i < EmoteMenu.emoteLoadoutUIElementsList.Count; i++)
{
    var tab = EmoteMenu.emoteLoadoutUIElementsList[i];
    Console.WriteLine($"tab {tab.id} '{tab.loadoutName}' label='{tab.textContainer?.text}' emotes=[{string.Join(", ", EmoteMenu.emoteLoadouts[i])}]");
}

var packAudio = EmotesManager.allUnlockableEmotes.Select(e => e.overrideAudioClipName).FirstOrDefault(n => !string.IsNullOrEmpty(n)) ?? "-";
void AskAudio()
{
    foreach (var name in new[] { packAudio, "mba_no_such_audio", "tme_default_dance" })
    {
        var clip = AudioManager.LoadAudioClip(name);
        Console.WriteLine($"audio '{name}': exists={AudioManager.AudioExists(name)} clip={clip?.name ?? "null"} {clip?.loadState}");
    }
}

Console.WriteLine("== audio");
AskAudio();
AudioManager_Patches.ClearAudioClipCache();
Console.WriteLine("== audio after the cache is cleared");
AskAudio();

Console.WriteLine("== emote controllers");
EmoteController Controller()
{
    var skeleton = UnityEngine.Object.Instantiate(TooManyEmotes.Plugin.humanoidSkeletonPrefab);
    var controller = skeleton.AddComponent<EmoteController>();
    controller.humanoidSkeleton = skeleton.transform;
    controller.animator = skeleton.GetComponentInChildren<Animator>();
    controller.initialized = true;
    return controller;
}

var first = Controller();
var second = Controller();
// Null on an empty list; PerformEmote(null) leaves isPerformingEmote false, so both controllers
// then print t=0.00s.
var performed = EmotesManager.allUnlockableEmotes.FirstOrDefault();
first.PerformEmote(performed);
Thread.Sleep(250);
// The pause puts the first controller a quarter second in; syncing copies its start time, so both
// compute t from one start.
second.SyncWithEmoteController(first);
var lateUpdate = typeof(EmoteController).GetMethod("LateUpdate", BindingFlags.Instance | BindingFlags.NonPublic)!;
for (var step = 0; step < 3; step++)
{
    // Only the first controller gets LateUpdate; the second's t still moves, as it is recomputed
    // from the start time on each read.
    lateUpdate.Invoke(first, null);
    Console.WriteLine($"'{performed?.emoteName}' first t={first.currentAnimationTime:F2}s second t={second.currentAnimationTime:F2}s");
    Thread.Sleep(250);
}
