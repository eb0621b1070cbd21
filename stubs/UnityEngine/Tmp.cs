// Stands for TextMesh Pro (TMPro.TMP_Text, TextMeshPro, TMP_FontAsset, TMP_TextInfo, TMP_MeshInfo and its enums): only the members
// part 003 calls. No font asset can be loaded here, so no glyph mesh is ever built: textInfo stays empty.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum FontStyles { Normal = 0 }
    public enum TextAlignmentOptions { TopLeft = 257, MidlineLeft = 4097, Midline = 4610, MidlineRight = 4100 }
    public enum TextOverflowModes { Overflow = 0 }

    public class TMP_FontAsset : ScriptableObject { }

    public struct TMP_MeshInfo
    {
        public int vertexCount;
        public Vector3[] vertices;
    }

    public class TMP_TextInfo
    {
        public int materialCount;
        public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[0];
    }

    public abstract class TMP_Text : Graphic
    {
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool extraPadding { get; set; }
        public bool isOrthographic { get; set; }
        public bool parseCtrlCharacters { get; set; } = true;
        public bool richText { get; set; } = true;
        public Vector4 margin { get; set; }
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();
        public Color color { get; set; } = Color.white;
        Material _material;
        /// <summary>The font's material; no shader exists here, so it never renders.</summary>
        public Material fontSharedMaterial => _material ??= new Material(null);
        public Mesh mesh { get; } = new Mesh();
        public void ComputeMarginSize() { }
        public void SetText(string sourceText, bool syncTextInputBox) { }
        /// <summary>Without a loadable font asset there are no glyphs: the text info is left without meshes.</summary>
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing)
        {
            textInfo.materialCount = 0;
            textInfo.meshInfo = new TMP_MeshInfo[0];
        }
    }

    public class TextMeshPro : TMP_Text
    {
        internal override void OnAdded()
        {
            if (gameObject.GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>();
        }
    }
}
