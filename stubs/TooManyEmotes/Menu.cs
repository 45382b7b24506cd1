// Stand-in for the TooManyEmotes mod's emote wheel; not the mod itself. The menu is cloned from
// the radial menu prefab, has one loadout tab per slot in "MenuUI/EmoteLoadouts", and shows one
// loadout at a time.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TooManyEmotes.UI
{
    public static class EmoteMenu
    {
        public static GameObject menuGameObject;
        public static List<EmoteLoadoutUIElement> emoteLoadoutUIElementsList;
        public static List<List<UnlockableEmote>> emoteLoadouts;
        public static int currentLoadoutIndex;
        public static bool isMenuOpen;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void InitializeUI()
        {
            menuGameObject = Object.Instantiate(Plugin.radialMenuPrefab);
            menuGameObject.SetActive(false);
            var loadouts = menuGameObject.transform.Find("MenuUI/EmoteLoadouts");
            emoteLoadoutUIElementsList = new List<EmoteLoadoutUIElement>();
            emoteLoadouts = new List<List<UnlockableEmote>>();
            for (var i = 0; i < loadouts.childCount; i++)
            {
                emoteLoadoutUIElementsList.Add(loadouts.GetChild(i).GetComponent<EmoteLoadoutUIElement>());
                emoteLoadouts.Add(new List<UnlockableEmote>());
            }

            EmoteLoadoutUIElement.uiCount = emoteLoadoutUIElementsList.Count;
        }

        /// <summary>Shows the loadout at that index and highlights its tab.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ShowEmoteWheel(int loadoutIndex)
        {
            currentLoadoutIndex = Mathf.Min(loadoutIndex, emoteLoadouts.Count - 1);
            foreach (var element in emoteLoadoutUIElementsList)
            {
                element.OnHover(element.id == currentLoadoutIndex);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OpenEmoteMenu()
        {
            if (menuGameObject == null)
            {
                InitializeUI();
            }

            menuGameObject.SetActive(true);
            isMenuOpen = true;
            ShowEmoteWheel(currentLoadoutIndex);
        }
    }

    public class EmoteLoadoutUIElement : MonoBehaviour
    {
        public static int uiCount;
        public int id;
        public string loadoutName;
        public Image backgroundImage;
        public TextMeshPro textContainer;

        public void OnHover(bool hovered)
        {
            backgroundImage.color = hovered ? new Color(1f, 0.6f, 0.1f, 1f) : new Color(0.2f, 0.2f, 0.2f, 0.8f);
        }
    }
}

namespace TooManyEmotes
{
    /// <summary>Builds in code the two prefabs that the mod loads from its own asset bundle.</summary>
    internal static class StandInPrefabs
    {
        internal static GameObject BuildRadialMenu()
        {
            var root = new GameObject("RadialMenu");
            var menuUi = Child(new GameObject("MenuUI", typeof(RectTransform)), root.transform, Vector3.zero);
            var loadouts = Child(new GameObject("EmoteLoadouts", typeof(RectTransform), typeof(VerticalLayoutGroup)), menuUi, Vector3.zero);
            loadouts.GetComponent<VerticalLayoutGroup>().spacing = 4f;
            for (var i = 0; i < 7; i++)
            {
                var slot = new GameObject($"EmoteLoadout_{i}", typeof(RectTransform), typeof(LayoutElement), typeof(UI.EmoteLoadoutUIElement));
                Child(slot, loadouts, Vector3.zero);
                ((RectTransform)slot.transform).sizeDelta = new Vector2(200f, 40f);
                slot.GetComponent<LayoutElement>().preferredHeight = 40f;
                var background = new GameObject("Background", typeof(RectTransform), typeof(Image));
                Child(background, slot.transform, Vector3.zero);
                var label = new GameObject("Text", typeof(RectTransform), typeof(TextMeshPro));
                Child(label, slot.transform, Vector3.zero);
                var rect = (RectTransform)label.transform;
                rect.anchorMin = new Vector2(0f, 0.5f);
                rect.anchorMax = new Vector2(1f, 0.5f);
                rect.sizeDelta = new Vector2(180f, 30f);
                var text = label.GetComponent<TextMeshPro>();
                text.fontSize = 20f;
                var element = slot.GetComponent<UI.EmoteLoadoutUIElement>();
                element.id = i;
                element.loadoutName = text.text = $"Loadout {i + 1}";
                element.backgroundImage = background.GetComponent<Image>();
                element.textContainer = text;
            }

            return root;
        }

        /// <summary>A T-posed humanoid facing +z, about 1.7 units tall, without upper chest, toes or fingers.</summary>
        internal static GameObject BuildHumanoidSkeleton()
        {
            var root = new GameObject("HumanoidSkeleton");
            var armature = Child(new GameObject("Armature", typeof(Animator)), root.transform, Vector3.zero);
            var bones = new Dictionary<HumanBodyBones, Transform>();
            void Bone(HumanBodyBones bone, Transform parent, float x, float y) =>
                bones[bone] = Child(new GameObject(bone.ToString()), parent, new Vector3(x, y, 0f));

            Bone(HumanBodyBones.Hips, armature, 0f, 0.95f);
            Bone(HumanBodyBones.Spine, bones[HumanBodyBones.Hips], 0f, 0.1f);
            Bone(HumanBodyBones.Chest, bones[HumanBodyBones.Spine], 0f, 0.15f);
            Bone(HumanBodyBones.Neck, bones[HumanBodyBones.Chest], 0f, 0.25f);
            Bone(HumanBodyBones.Head, bones[HumanBodyBones.Neck], 0f, 0.1f);
            foreach (var side in new[] { -1f, 1f })
            {
                var left = side < 0f;
                HumanBodyBones Pick(HumanBodyBones leftBone, HumanBodyBones rightBone) => left ? leftBone : rightBone;
                Bone(Pick(HumanBodyBones.LeftShoulder, HumanBodyBones.RightShoulder), bones[HumanBodyBones.Chest], side * 0.05f, 0.2f);
                Bone(Pick(HumanBodyBones.LeftUpperArm, HumanBodyBones.RightUpperArm), bones[Pick(HumanBodyBones.LeftShoulder, HumanBodyBones.RightShoulder)], side * 0.1f, 0f);
                Bone(Pick(HumanBodyBones.LeftLowerArm, HumanBodyBones.RightLowerArm), bones[Pick(HumanBodyBones.LeftUpperArm, HumanBodyBones.RightUpperArm)], side * 0.25f, 0f);
                Bone(Pick(HumanBodyBones.LeftHand, HumanBodyBones.RightHand), bones[Pick(HumanBodyBones.LeftLowerArm, HumanBodyBones.RightLowerArm)], side * 0.25f, 0f);
                Bone(Pick(HumanBodyBones.LeftUpperLeg, HumanBodyBones.RightUpperLeg), bones[HumanBodyBones.Hips], side * 0.1f, -0.05f);
                Bone(Pick(HumanBodyBones.LeftLowerLeg, HumanBodyBones.RightLowerLeg), bones[Pick(HumanBodyBones.LeftUpperLeg, HumanBodyBones.RightUpperLeg)], 0f, -0.42f);
                Bone(Pick(HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot), bones[Pick(HumanBodyBones.LeftLowerLeg, HumanBodyBones.RightLowerLeg)], 0f, -0.42f);
            }

            return root;
        }

        private static Transform Child(GameObject child, Transform parent, Vector3 localPosition)
        {
            child.transform.localPosition = localPosition;
            child.transform.AttachTo(parent);
            return child.transform;
        }
    }
}
