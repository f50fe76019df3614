// Stand-in for UnityEngine (not Unity's code): only what the project calls.
// Mesh data arrays are real (a mesh asset is a .json of these fields); blend shapes are named slots.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    [Serializable]
    public partial struct BoneWeight
    {
        [SerializeField] int m_BoneIndex0, m_BoneIndex1, m_BoneIndex2, m_BoneIndex3;
        [SerializeField] float m_Weight0, m_Weight1, m_Weight2, m_Weight3;
        public int boneIndex0 { get => m_BoneIndex0; set => m_BoneIndex0 = value; }
        public int boneIndex1 { get => m_BoneIndex1; set => m_BoneIndex1 = value; }
        public int boneIndex2 { get => m_BoneIndex2; set => m_BoneIndex2 = value; }
        public int boneIndex3 { get => m_BoneIndex3; set => m_BoneIndex3 = value; }
        public float weight0 { get => m_Weight0; set => m_Weight0 = value; }
        public float weight1 { get => m_Weight1; set => m_Weight1 = value; }
        public float weight2 { get => m_Weight2; set => m_Weight2 = value; }
        public float weight3 { get => m_Weight3; set => m_Weight3 = value; }
    }

    public sealed partial class Mesh : Object
    {
        [SerializeField] Vector3[] m_Vertices = new Vector3[0];
        [SerializeField] BoneWeight[] m_BoneWeights = new BoneWeight[0];
        [SerializeField] Matrix4x4[] m_BindPoses = new Matrix4x4[0];
        [SerializeField] string[] m_BlendShapes = new string[0];
        [SerializeField] int m_SubMeshCount = 1;
        /// <summary>Components of each UV channel present (index 0 = TexCoord0); 0 or absent = no channel.</summary>
        [SerializeField] int[] m_UVDimensions = new int[0];
        [SerializeField] bool m_IsReadable = true;

        public Mesh() { }

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = (Vector3[])value.Clone(); }
        public int vertexCount => m_Vertices.Length;
        public BoneWeight[] boneWeights { get => (BoneWeight[])m_BoneWeights.Clone(); set => m_BoneWeights = (BoneWeight[])value.Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_BindPoses.Clone(); set => m_BindPoses = (Matrix4x4[])value.Clone(); }
        /// <summary>
        /// Only the number is stored, while Unity drops the triangles of removed sub-meshes; here
        /// they stay in the last sub-mesh, whose range runs to the end of the triangle array.
        /// </summary>
        public int subMeshCount { get => m_SubMeshCount; set => m_SubMeshCount = value; }
        public bool isReadable => m_IsReadable;
        public int blendShapeCount => m_BlendShapes.Length;
        public int GetBlendShapeIndex(string blendShapeName) => Array.IndexOf(m_BlendShapes, blendShapeName);
        public string GetBlendShapeName(int shapeIndex) => m_BlendShapes[shapeIndex];

        public bool HasVertexAttribute(VertexAttribute attr) => GetVertexAttributeDimension(attr) > 0;
        public int GetVertexAttributeDimension(VertexAttribute attr)
        {
            if (attr == VertexAttribute.Position) return m_Vertices.Length > 0 ? 3 : 0;
            int uv = attr - VertexAttribute.TexCoord0;
            return uv >= 0 && uv < m_UVDimensions.Length ? m_UVDimensions[uv] : 0;
        }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>
    /// TexCoord0 is 1 here, while Unity's enum puts Normal, Tangent and Color before it (TexCoord0
    /// = 4), so the numbers differ.
    /// </summary>
    public enum VertexAttribute { Position = 0, TexCoord0, TexCoord1 }
}
