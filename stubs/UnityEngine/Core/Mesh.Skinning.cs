// Stand-in for UnityEngine (not Unity's code): only what the project calls.
// Mesh data is real (normals, uvs, triangles, bone weights, blend-shape frames), so the project's mesh maths
// runs on it; a mesh asset is a .json of these fields. SkinnedMeshRenderer keeps its data; in a prefab .json
// its bones are given by name (m_BoneNames), found under the object when it wakes.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    [Serializable]
    public partial struct BoneWeight1
    {
        [SerializeField] int m_BoneIndex;
        [SerializeField] float m_Weight;
        public int boneIndex { get => m_BoneIndex; set => m_BoneIndex = value; }
        public float weight { get => m_Weight; set => m_Weight = value; }
    }

    public sealed partial class Mesh
    {
        [Serializable]
        internal sealed class BlendShapeFrame
        {
            public int shape;
            public float weight = 100f;
            public Vector3[] vertices = new Vector3[0], normals = new Vector3[0], tangents = new Vector3[0];
        }

        [SerializeField] Vector3[] m_Normals = new Vector3[0];
        [SerializeField] Vector4[] m_Tangents = new Vector4[0];
        [SerializeField] Vector2[] m_UV = new Vector2[0];
        [SerializeField] Vector4[] m_UV1 = new Vector4[0], m_UV2 = new Vector4[0], m_UV3 = new Vector4[0];
        /// <summary>Every sub-mesh's triangle indices, one after the other; m_SubMeshStart holds where each begins.</summary>
        [SerializeField] int[] m_Triangles = new int[0];
        [SerializeField] int[] m_SubMeshStart = new int[0];
        [SerializeField] byte[] m_BonesPerVertex = new byte[0];
        [SerializeField] BoneWeight1[] m_AllBoneWeights = new BoneWeight1[0];
        [SerializeField] List<BlendShapeFrame> m_BlendShapeFrames = new List<BlendShapeFrame>();
        [SerializeField] Bounds m_Bounds;
        [SerializeField] IndexFormat m_IndexFormat;

        public IndexFormat indexFormat { get => m_IndexFormat; set => m_IndexFormat = value; }
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }
        /// <summary>
        /// Any length is stored here, while Unity logs an error and keeps the old array when a
        /// normals, tangents or uv array does not match the vertex count.
        /// </summary>
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])value.Clone(); }
        public Vector4[] tangents { get => (Vector4[])m_Tangents.Clone(); set => m_Tangents = (Vector4[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])m_UV.Clone(); set { m_UV = (Vector2[])value.Clone(); Dim(0, 2); } }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();
        public void SetTangents(List<Vector4> inTangents) => m_Tangents = inTangents.ToArray();

        void Dim(int channel, int dim)
        {
            if (m_UVDimensions.Length <= channel) Array.Resize(ref m_UVDimensions, channel + 1);
            m_UVDimensions[channel] = dim;
        }
        ref Vector4[] Channel(int channel)
        {
            if (channel == 1) return ref m_UV1;
            if (channel == 2) return ref m_UV2;
            if (channel == 3) return ref m_UV3;
            // Only channels 0 to 3 exist here, so channels 4 to 7, which Unity supports, throw.
            throw new ArgumentOutOfRangeException(nameof(channel), "stand-in: uv channels 0-3");
        }
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0) { m_UV = uvs.ToArray(); Dim(0, 2); return; }
            Channel(channel) = uvs.ConvertAll(v => (Vector4)v).ToArray(); Dim(channel, 2);
        }
        public void SetUVs(int channel, Vector4[] uvs)
        {
            if (channel == 0) { m_UV = Array.ConvertAll(uvs, v => (Vector2)v); Dim(0, 2); return; }
            Channel(channel) = (Vector4[])uvs.Clone(); Dim(channel, 4);
        }
        public void GetUVs(int channel, List<Vector4> uvs)
        {
            uvs.Clear();
            if (channel == 0) { foreach (var v in m_UV) uvs.Add(v); return; }
            uvs.AddRange(Channel(channel));
        }

        // ---- triangles ----
        int SubStart(int i) => i == 0 ? 0 : i < m_SubMeshStart.Length ? m_SubMeshStart[i] : m_Triangles.Length;
        int SubEnd(int i) => i + 1 < Math.Max(m_SubMeshCount, 1) ? SubStart(i + 1) : m_Triangles.Length;

        public int[] triangles
        {
            get => (int[])m_Triangles.Clone();
            // Indices are not checked against the vertex count here, while Unity rejects triangles
            // that reference vertices out of bounds.
            set { m_Triangles = (int[])value.Clone(); m_SubMeshStart = new int[0]; m_SubMeshCount = 1; }
        }
        public int[] GetTriangles(int submesh)
        {
            // A non-negative index past the last sub-mesh raises no error here, unlike Unity,
            // which reports it as out of bounds.
            int a = SubStart(submesh), b = SubEnd(submesh);
            var r = new int[Math.Max(0, b - a)];
            Array.Copy(m_Triangles, a, r, 0, r.Length);
            return r;
        }
        public void SetTriangles(List<int> tris, int submesh)
        {
            // Naming a sub-mesh at or past subMeshCount grows the count and fills the gap with
            // empty sub-meshes, while Unity reports the index as out of bounds and changes
            // nothing.
            int count = Math.Max(m_SubMeshCount, submesh + 1);
            var parts = new List<int[]>();
            for (int i = 0; i < count; i++) parts.Add(i == submesh ? tris.ToArray() : i < m_SubMeshCount ? GetTriangles(i) : new int[0]);
            var all = new List<int>();
            m_SubMeshStart = new int[count];
            for (int i = 0; i < count; i++) { m_SubMeshStart[i] = all.Count; all.AddRange(parts[i]); }
            m_Triangles = all.ToArray();
            m_SubMeshCount = count;
        }

        // ---- bone weights (any number a vertex, heaviest first) ----
        public NativeArray<byte> GetBonesPerVertex()
        {
            if (m_BonesPerVertex.Length == m_Vertices.Length) return new NativeArray<byte>((byte[])m_BonesPerVertex.Clone());
            var counts = new byte[m_BoneWeights.Length];
            for (int i = 0; i < counts.Length; i++) counts[i] = (byte)FromFour(m_BoneWeights[i]).Count;
            return new NativeArray<byte>(counts);
        }
        public NativeArray<BoneWeight1> GetAllBoneWeights()
        {
            if (m_BonesPerVertex.Length == m_Vertices.Length) return new NativeArray<BoneWeight1>((BoneWeight1[])m_AllBoneWeights.Clone());
            var all = new List<BoneWeight1>();
            foreach (var w in m_BoneWeights) all.AddRange(FromFour(w));
            return new NativeArray<BoneWeight1>(all.ToArray());
        }
        public void SetBoneWeights(NativeArray<byte> bonesPerVertex, NativeArray<BoneWeight1> weights)
        {
            m_BonesPerVertex = bonesPerVertex.ToArray();
            m_AllBoneWeights = weights.ToArray();
            // The four heaviest also go to the classic per-vertex form.
            var four = new BoneWeight[m_BonesPerVertex.Length];
            for (int v = 0, k = 0; v < four.Length; k += m_BonesPerVertex[v], v++)
            {
                var b = new BoneWeight();
                int n = m_BonesPerVertex[v];
                if (n > 0) { b.boneIndex0 = m_AllBoneWeights[k].boneIndex; b.weight0 = m_AllBoneWeights[k].weight; }
                if (n > 1) { b.boneIndex1 = m_AllBoneWeights[k + 1].boneIndex; b.weight1 = m_AllBoneWeights[k + 1].weight; }
                if (n > 2) { b.boneIndex2 = m_AllBoneWeights[k + 2].boneIndex; b.weight2 = m_AllBoneWeights[k + 2].weight; }
                if (n > 3) { b.boneIndex3 = m_AllBoneWeights[k + 3].boneIndex; b.weight3 = m_AllBoneWeights[k + 3].weight; }
                four[v] = b;
            }
            m_BoneWeights = four;
        }
        static List<BoneWeight1> FromFour(BoneWeight w)
        {
            var r = new List<BoneWeight1>(4);
            if (w.weight0 > 0) r.Add(new BoneWeight1 { boneIndex = w.boneIndex0, weight = w.weight0 });
            if (w.weight1 > 0) r.Add(new BoneWeight1 { boneIndex = w.boneIndex1, weight = w.weight1 });
            if (w.weight2 > 0) r.Add(new BoneWeight1 { boneIndex = w.boneIndex2, weight = w.weight2 });
            if (w.weight3 > 0) r.Add(new BoneWeight1 { boneIndex = w.boneIndex3, weight = w.weight3 });
            return r;
        }

        // ---- blend shapes: frames of per-vertex deltas (an empty delta array = all zero) ----
        public int GetBlendShapeFrameCount(int shapeIndex)
        {
            if (shapeIndex < 0 || shapeIndex >= m_BlendShapes.Length) throw new ArgumentOutOfRangeException(nameof(shapeIndex));
            return m_BlendShapeFrames.FindAll(f => f.shape == shapeIndex).Count;
        }
        BlendShapeFrame Frame(int shapeIndex, int frameIndex)
        {
            var frames = m_BlendShapeFrames.FindAll(f => f.shape == shapeIndex);
            if (frameIndex < 0 || frameIndex >= frames.Count) throw new ArgumentOutOfRangeException(nameof(frameIndex));
            return frames[frameIndex];
        }
        public float GetBlendShapeFrameWeight(int shapeIndex, int frameIndex) => Frame(shapeIndex, frameIndex).weight;
        public void GetBlendShapeFrameVertices(int shapeIndex, int frameIndex, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            var f = Frame(shapeIndex, frameIndex);
            void Fill(Vector3[] dst, Vector3[] src)
            {
                if (dst == null) return;
                if (dst.Length < m_Vertices.Length) throw new ArgumentException("Size of destination array must be at least the vertex count");
                Array.Clear(dst, 0, dst.Length);
                Array.Copy(src, dst, Math.Min(src.Length, dst.Length));
            }
            Fill(deltaVertices, f.vertices); Fill(deltaNormals, f.normals); Fill(deltaTangents, f.tangents);
        }
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            // Frame weights are stored in any order here, while Unity requires each new frame of a
            // shape to weigh more than the last and throws otherwise.
            if (deltaVertices == null || deltaVertices.Length != m_Vertices.Length) throw new ArgumentException("Mesh.AddBlendShapeFrame: wrong number of delta vertices");
            int i = GetBlendShapeIndex(shapeName);
            if (i < 0) { i = m_BlendShapes.Length; Array.Resize(ref m_BlendShapes, i + 1); m_BlendShapes[i] = shapeName; }
            m_BlendShapeFrames.Add(new BlendShapeFrame
            {
                shape = i, weight = frameWeight, vertices = (Vector3[])deltaVertices.Clone(),
                normals = deltaNormals != null ? (Vector3[])deltaNormals.Clone() : new Vector3[0],
                tangents = deltaTangents != null ? (Vector3[])deltaTangents.Clone() : new Vector3[0],
            });
        }
        public void ClearBlendShapes() { m_BlendShapes = new string[0]; m_BlendShapeFrames.Clear(); }

        // ---- derived data ----
        /// <summary>Area-weighted face normals summed at each vertex.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            for (int t = 0; t + 2 < m_Triangles.Length; t += 3)
            {
                int a = m_Triangles[t], b = m_Triangles[t + 1], c = m_Triangles[t + 2];
                var fn = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                n[a] += fn; n[b] += fn; n[c] += fn;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }
    }

    public partial class Renderer
    {
        public bool forceRenderingOff { get; set; }
    }

    public partial class SkinnedMeshRenderer
    {
        /// <summary>Stand-in for prefab files: bone names, found under the nearest Animator above (or the root) on Awake.</summary>
        [SerializeField] string[] m_BoneNames = new string[0];
        [SerializeField] string m_RootBoneName = "";
        [SerializeField] Bounds m_LocalBounds;
        public Bounds localBounds { get => m_LocalBounds; set => m_LocalBounds = value; }

        void Awake()
        {
            if (m_BoneNames.Length == 0 || (m_Bones.Length > 0 && Array.TrueForAll(m_Bones, b => b))) return;
            var anim = GetComponentInParent<Animator>(true);
            var all = (anim ? anim.transform : transform.root).GetComponentsInChildren<Transform>(true);
            Transform Named(string n) => string.IsNullOrEmpty(n) ? null : Array.Find(all, t => t.name == n);
            m_Bones = Array.ConvertAll(m_BoneNames, Named);
            if (!rootBone) rootBone = Named(m_RootBoneName);
        }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Only UInt32 is defined, so a new mesh's index format is the unnamed value 0, which Unity
    /// names UInt16.
    /// </summary>
    public enum IndexFormat { UInt32 = 1 }
}

namespace Unity.Collections
{
    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    public partial struct NativeArray<T>
    {
        /// <summary>
        /// The allocator and options are ignored, so items are always zeroed managed memory, even
        /// with UninitializedMemory, where Unity leaves the contents undefined.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options) { items = new T[length]; }
        public NativeArray(T[] array, Allocator allocator) { items = (T[])array.Clone(); }
        public NativeArray(NativeArray<T> array, Allocator allocator) { items = (T[])array.items.Clone(); }
    }
}
