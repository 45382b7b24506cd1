// Stand-in for the UnityEngine engine, not the engine itself: asset bundles, animation and audio
// clips, and a humanoid Animator. A stand-in asset bundle is a plain text file: the first line is
// "UnityStandInAssetBundle 1", then one asset path per line, optionally followed by
// "| length=<seconds> humanoid loop". Paths are kept in lower case, as the engine reports them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private const string Header = "UnityStandInAssetBundle 1";
        private readonly Dictionary<string, string> _attributesByPath = new(StringComparer.Ordinal);
        private readonly Dictionary<string, Object> _loaded = new(StringComparer.Ordinal);

        /// <summary>Null when the file is missing or is not a stand-in bundle.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var lines = File.ReadAllLines(path);
            if (lines.Length == 0 || lines[0].Trim() != Header)
            {
                return null;
            }

            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (var line in lines.Skip(1).Where(line => line.Trim().Length > 0))
            {
                var parts = line.Split('|', 2);
                bundle._attributesByPath[parts[0].Trim().ToLowerInvariant()] = parts.Length > 1 ? parts[1] : string.Empty;
            }

            return bundle;
        }

        public string[] GetAllAssetNames() => _attributesByPath.Keys.ToArray();

        /// <summary>Exact match on the stored name, as LoadAsset.</summary>
        public bool Contains(string name) => _attributesByPath.ContainsKey(name);

        /// <summary>Returns the same object until it is unloaded; null for an absent name or another type.</summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            // Only the exact stored lower-case path matches in this stub; Unity also finds an
            // asset by its file name alone.
            if (!_attributesByPath.TryGetValue(name, out var attributes))
            {
                return null;
            }

            if (!_loaded.TryGetValue(name, out var asset))
            {
                asset = CreateAsset(name, attributes.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                if (asset == null)
                {
                    return null;
                }

                asset.sourceBundle = this;
                _loaded[name] = asset;
            }

            return asset as T;
        }

        internal void Release(Object asset)
        {
            foreach (var key in _loaded.Where(pair => ReferenceEquals(pair.Value, asset)).Select(pair => pair.Key).ToList())
            {
                _loaded.Remove(key);
            }
        }

        private static Object CreateAsset(string path, string[] attributes)
        {
            var name = Path.GetFileNameWithoutExtension(path);
            var lengthText = attributes.FirstOrDefault(attribute => attribute.StartsWith("length=", StringComparison.Ordinal));
            var length = lengthText == null ? 0f : float.Parse(lengthText["length=".Length..], CultureInfo.InvariantCulture);
            switch (Path.GetExtension(path))
            {
                case ".anim":
                    return new AnimationClip
                    {
                        name = name,
                        length = length,
                        isHumanMotion = attributes.Contains("humanoid"),
                        isLooping = attributes.Contains("loop"),
                    };
                case ".ogg":
                case ".wav":
                case ".mp3":
                    return new AudioClip { name = name, length = length };
                default:
                    return null;
            }
        }
    }

    public static class Resources
    {
        /// <summary>Frees the asset's data; its bundle makes a fresh object on the next load.</summary>
        public static void UnloadAsset(Object assetToUnload)
        {
            if (assetToUnload is AudioClip clip)
            {
                clip.UnloadAudioData();
            }

            assetToUnload?.sourceBundle?.Release(assetToUnload);
        }
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; internal set; }

        public bool isHumanMotion { get; internal set; }

        public bool isLooping { get; internal set; }
    }

    public enum AudioDataLoadState
    {
        Unloaded,
        Loading,
        Loaded,
        Failed,
    }

    public enum AudioType
    {
        UNKNOWN = 0,
        MPEG = 13,
        OGGVORBIS = 14,
        WAV = 20,
    }

    public sealed class AudioClip : Object
    {
        public float length { get; internal set; }

        public AudioDataLoadState loadState { get; internal set; } = AudioDataLoadState.Unloaded;

        public bool LoadAudioData()
        {
            // Sets Loaded at once and always succeeds, whereas Unity can report Loading for
            // background-loaded clips, or Failed.
            loadState = AudioDataLoadState.Loaded;
            return true;
        }

        public bool UnloadAudioData()
        {
            loadState = AudioDataLoadState.Unloaded;
            return true;
        }
    }

    /// <summary>Maps each humanoid bone to the descendant transform that carries the bone's name.</summary>
    public sealed class Animator : Behaviour
    {
        /// <summary>
        /// Humanoid here means a descendant named Hips; Unity decides isHuman, and
        /// GetBoneTransform's mapping, from the Animator's humanoid Avatar, not from transform
        /// names.
        /// </summary>
        public bool isHuman => GetBoneTransform(HumanBodyBones.Hips) != null;

        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => FindByName(transform, humanBoneId.ToString());

        private static Transform FindByName(Transform root, string boneName)
        {
            foreach (var child in root.children)
            {
                var found = child.name == boneName ? child : FindByName(child, boneName);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal,
        LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal,
        LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal,
        RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal,
        RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone,
    }
}
