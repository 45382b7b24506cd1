using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using MegaTooManyEmotes.Shared;
using TooManyEmotes;
using TooManyEmotes.Audio;
using TooManyEmotes.UI;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MegaTooManyEmotes.Tests;

/// <summary>
/// The loader and the TooManyEmotes stand-in keep their state in statics, as in the game, so each
/// test starts from a cleared state in a fresh plugin folder and reads what the plug-in logs.
/// </summary>
public abstract class TestHost : IDisposable
{
    private const string Guid = "MegaTooManyEmotes";
    private readonly StringWriter _console = new();
    private readonly TextWriter _originalConsole = Console.Out;
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "mtme-" + System.Guid.NewGuid().ToString("N"));

    protected TestHost()
    {
        Directory.CreateDirectory(Path.Combine(Folder, "assetbundles"));
        Directory.CreateDirectory(Path.Combine(Folder, "vmd"));
        Console.SetOut(_console);
        ResetState();
    }

    /// <summary>Clears every static list, set and flag of the loader and the stand-in, as a new game process would have them.</summary>
    protected static void ResetState()
    {
        foreach (var type in new[] { typeof(MegaEmoteLoader), typeof(TooManyEmotes.Plugin), typeof(EmotesManager), typeof(AdditionalEmoteData), typeof(SessionManager), typeof(AudioManager) })
        {
            foreach (var field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var value = field.GetValue(null);
                value?.GetType().GetMethod("Clear", Type.EmptyTypes)?.Invoke(value, null);
                if (field.FieldType == typeof(bool)) field.SetValue(null, false);
            }
        }

        EmoteMenu.menuGameObject = null;
        EmoteMenu.emoteLoadoutUIElementsList = null;
        EmoteMenu.emoteLoadouts = null;
        EmoteMenu.currentLoadoutIndex = 0;
    }

    protected string Log => _console.ToString();

    public void Dispose()
    {
        Console.SetOut(_originalConsole);
        Directory.Delete(Folder, true);
    }

    /// <summary>Writes a stand-in asset bundle: one "path | attributes" line per asset.</summary>
    protected void Bundle(string name, params string[] assets) =>
        File.WriteAllLines(Path.Combine(Folder, "assetbundles", name), new[] { "UnityStandInAssetBundle 1" }.Concat(assets));

    /// <summary>Writes the plug-in's config file with these "Key = value" lines under one section each.</summary>
    protected void WriteConfig(params string[] lines) =>
        File.WriteAllLines(Path.Combine(Folder, Guid + ".cfg"), lines.Select(line => "[" + (line.StartsWith("EnableVerbose") ? "Logging" : "General") + "]\n" + line));

    /// <summary>What the mod loader does: plugin info in the folder, a new Plugin, then Awake.</summary>
    protected void StartPlugin()
    {
        new Harmony(Guid).UnpatchAll(Guid);
        Chainloader.PluginInfos[Guid] = new BepInEx.PluginInfo { Location = Path.Combine(Folder, Guid + ".dll") };
        var plugin = new GameObject("BepInEx_Manager").AddComponent<MegaTooManyEmotes.Plugin>();
        typeof(MegaTooManyEmotes.Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(plugin, null);
    }

    /// <summary>Binds the config from the folder, patches once, and calls the loader with this catalog.</summary>
    private protected void Initialize(string[] bundles, MegaEmoteDef[] catalog, VmdEmoteDef[]? vmd = null, string tabName = "Pack")
    {
        Configuration.MegaEmoteConfig.Bind(new BepInEx.Configuration.ConfigFile(Path.Combine(Folder, Guid + ".cfg"), true), Guid);
        if (!Harmony.HasAnyPatches(Guid)) new Harmony(Guid).PatchAll(typeof(MegaEmoteLoader).Assembly);
        MegaEmoteLoader.Initialize(Folder, tabName, bundles, catalog, vmd ?? Array.Empty<VmdEmoteDef>(),
            new GameObject("Host").AddComponent<MonoBehaviour>(), new ManualLogSource(Guid));
    }

    private protected static MegaEmoteDef Def(string key, string anim, string? loopAnim = null, string? audio = null, string? loopAudio = null, bool canMove = false, bool overlap = false) =>
        new(key, key.ToUpperInvariant(), "anims", anim, loopAnim, "sounds", audio, loopAudio, canMove, overlap);

    protected static UnlockableEmote Emote(string key) => EmotesManager.allUnlockableEmotesDict[key];

    protected static Dictionary<string, AudioClip> AudioManagerDict() =>
        (Dictionary<string, AudioClip>)typeof(AudioManager).GetField("audioClipsDictDmca", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;

    /// <summary>A gzip "VMDB" v1 file: header, bone ids, then per frame the hips position and a short quaternion per bone.</summary>
    protected string Vmdb(string name, HumanBodyBones[] bones, int frames, float fps, Func<int, int, Quaternion> rotation, string magic = "VMDB", ushort version = 1, int cut = 0)
    {
        var data = new MemoryStream();
        using (var writer = new BinaryWriter(data, Encoding.ASCII, true))
        {
            writer.Write(Encoding.ASCII.GetBytes(magic));
            writer.Write(version);
            writer.Write((ushort)bones.Length);
            writer.Write((uint)frames);
            writer.Write(fps);
            foreach (var bone in bones) writer.Write((int)bone);
            for (var f = 0; f < frames; f++)
            {
                writer.Write(0f); writer.Write(f * 0.1f); writer.Write(0f);
                for (var b = 0; b < bones.Length; b++)
                {
                    var q = rotation(f, b);
                    foreach (var c in new[] { q.x, q.y, q.z, q.w }) writer.Write((short)Math.Round(c * 32767f));
                }
            }
        }

        var path = Path.Combine(Folder, "vmd", name);
        using var gzip = new GZipStream(File.Create(path), CompressionLevel.Fastest);
        gzip.Write(data.ToArray(), 0, (int)data.Length - cut);
        return path;
    }

    /// <summary>One Ogg page holding a Vorbis identification header, granule position 2 s at 8000 Hz.</summary>
    protected string Ogg(string name)
    {
        var body = new byte[30];
        body[0] = 1;
        Encoding.ASCII.GetBytes("vorbis").CopyTo(body, 1);
        body[11] = 1;
        BitConverter.GetBytes(8000).CopyTo(body, 12);
        var page = new List<byte>(Encoding.ASCII.GetBytes("OggS")) { 0, 2 };
        page.AddRange(BitConverter.GetBytes(16000L));
        page.AddRange(new byte[12]);
        page.Add(1);
        page.Add((byte)body.Length);
        page.AddRange(body);
        var path = Path.Combine(Folder, "vmd", name);
        File.WriteAllBytes(path, page.ToArray());
        return path;
    }
}
