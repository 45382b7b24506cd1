// Stand-in for the UnityEngine UI and TextMeshPro parts, not the real ones: components that hold
// the layout and text values the plug-in sets, and a vertical layout pass. Nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
    }

    public class VerticalLayoutGroup : Behaviour
    {
        public float spacing { get; set; }
    }

    public class LayoutElement : Behaviour
    {
        public float preferredHeight { get; set; } = -1f;

        public float minHeight { get; set; } = -1f;
    }

    public static class LayoutRebuilder
    {
        /// <summary>Stacks the active children of a vertical group from the top, each as tall as its preferred height.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            var group = layoutRoot.GetComponent<VerticalLayoutGroup>();
            if (group == null)
            {
                return;
            }

            var top = 0f;
            foreach (var child in layoutRoot.children)
            {
                if (!child.gameObject.activeSelf)
                {
                    continue;
                }

                var layout = child.GetComponent<LayoutElement>();
                var height = layout != null && layout.preferredHeight > 0f ? layout.preferredHeight
                    : child is RectTransform rect ? rect.sizeDelta.y : 0f;
                child.localPosition = new Vector3(child.localPosition.x, -top, child.localPosition.z);
                top += height + group.spacing;
            }
        }
    }
}

namespace TMPro
{
    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
        Masking,
        Truncate,
    }

    public class TextMeshPro : Graphic
    {
        public string text { get; set; } = string.Empty;

        public float fontSize { get; set; }

        public float fontSizeMin { get; set; }

        public float fontSizeMax { get; set; }

        public bool enableAutoSizing { get; set; }

        public bool enableWordWrapping { get; set; } = true;

        public TextOverflowModes overflowMode { get; set; }
    }
}
