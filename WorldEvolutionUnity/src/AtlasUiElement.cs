using UnityEngine;

namespace WorldEvolution.Unity
{
    /// <summary>
    /// One layer of the editable floating-window prefab (UI/Cultivation/Prefabs/AtlasFloatingWindow).
    /// Its RectTransform, a direct child of the prefab root, places it inside the window; the game
    /// draws it with IMGUI.
    /// </summary>
    public sealed class AtlasUiElement : MonoBehaviour
    {
        public enum Kind
        {
            FullShell,
            TitleBar,
            Title,
            Body,
            Footer,
            DragHandle,
            Follow,
            Pin,
            Close
        }

        public Kind kind;
        [Tooltip("文字字号；0 表示使用默认字号")]
        public int fontSize;
        public Texture2D image;
        public RectOffset imageBorder;
        public float cornerSize = 13f;
        public Color imageTint = Color.white;

        /// <summary>
        /// The layer's rect in GUI coordinates for a window at <paramref name="window"/>, resolved
        /// from its anchors and offsets against the root's size. Unity's y axis points up, GUI's
        /// down, so the top edge is measured from the root's top.
        /// </summary>
        internal Rect LogicalRect(RectTransform root, Rect window)
        {
            var rectTransform = (RectTransform)transform;
            Vector2 size = root.sizeDelta;
            float xMin = rectTransform.anchorMin.x * size.x + rectTransform.offsetMin.x;
            float xMax = rectTransform.anchorMax.x * size.x + rectTransform.offsetMax.x;
            float bottom = rectTransform.anchorMin.y * size.y + rectTransform.offsetMin.y;
            float top = rectTransform.anchorMax.y * size.y + rectTransform.offsetMax.y;
            return new Rect(window.x + xMin, window.y + size.y - top, xMax - xMin, top - bottom);
        }

        /// <summary>
        /// Draws the layer's artwork nine-sliced and tinted; a selected button layer (pinned,
        /// followed) uses the selected-tab artwork instead.
        /// </summary>
        internal void DrawImage(Rect rect, bool selected)
        {
            Texture2D texture = selected && AtlasUiArtwork.SelectedTab != null ? AtlasUiArtwork.SelectedTab : image;
            if (texture == null) return;
            RectOffset border = texture == image && imageBorder != null ? imageBorder : AtlasUiArtwork.BorderFor(texture);
            Color baseColor = GUI.color;
            try
            {
                GUI.color = baseColor * imageTint;
                AtlasUiArtwork.DrawSliced(rect, texture, border, cornerSize);
            }
            finally
            {
                GUI.color = baseColor;
            }
        }
    }
}
