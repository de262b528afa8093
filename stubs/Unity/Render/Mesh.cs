// Stand-in for the Unity engine: Mesh keeps its vertex data and index lists and computes its bounds (no GPU upload).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Color[] cols = new Color[0];
        Vector4[][] uvs = new Vector4[8][];
        int[][] subs = { new int[0] };
        BoneWeight[] weights = new BoneWeight[0];
        Matrix4x4[] poses = new Matrix4x4[0];

        public Mesh() { }
        public IndexFormat indexFormat { get; set; }
        public bool isReadable { get; private set; } = true;
        public Bounds bounds { get; set; }
        public int vertexCount => verts.Length;
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public Color[] colors => (Color[])cols.Clone();
        public Color32[] colors32 { set => cols = value.Select(c => (Color)c).ToArray(); }
        public Vector2[] uv { set => SetUVs(0, value.Select(v => (Vector4)v)); }
        public BoneWeight[] boneWeights { set => weights = (BoneWeight[])value.Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])poses.Clone(); set => poses = (Matrix4x4[])value.Clone(); }
        public int subMeshCount
        {
            get => subs.Length;
            set { var n = new int[Math.Max(0, value)][]; for (int i = 0; i < n.Length; i++) n[i] = i < subs.Length ? subs[i] : new int[0]; subs = n; }
        }

        public void Clear() { verts = new Vector3[0]; norms = new Vector3[0]; cols = new Color[0]; uvs = new Vector4[8][]; subs = new[] { new int[0] }; weights = new BoneWeight[0]; }
        /// <summary>
        /// Empty here. In Unity this only hints that the mesh will be updated often, so none of the
        /// data this stub keeps depends on it.
        /// </summary>
        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }
        public uint GetIndexCount(int submesh) => (uint)subs[submesh].Length;
        public bool HasVertexAttribute(VertexAttribute a)
        {
            switch (a)
            {
                case VertexAttribute.Position: return verts.Length > 0;
                case VertexAttribute.Normal: return norms.Length > 0;
                case VertexAttribute.Color: return cols.Length > 0;
                case VertexAttribute.BlendWeight: return weights.Length > 0;
                default: return a >= VertexAttribute.TexCoord0 && a <= VertexAttribute.TexCoord7 && uvs[a - VertexAttribute.TexCoord0] != null;
            }
        }

        public void SetVertices(IEnumerable<Vector3> v) => verts = v.ToArray();
        public void SetNormals(IEnumerable<Vector3> n) => norms = n.ToArray();
        public void SetColors(IEnumerable<Color> c) => cols = c.ToArray();
        public void SetColors(IEnumerable<Color32> c) => cols = c.Select(x => (Color)x).ToArray();
        public void SetUVs(int channel, IEnumerable<Vector2> u) => SetUVs(channel, u.Select(v => (Vector4)v));
        public void SetUVs(int channel, IEnumerable<Vector3> u) => SetUVs(channel, u.Select(v => (Vector4)v));
        public void SetUVs(int channel, IEnumerable<Vector4> u) => uvs[channel] = u.ToArray();
        /// <summary>
        /// Unity rejects a triangle list whose length is not a multiple of 3. This stub stores any
        /// count, and only out-of-range indices are refused in SetIndices.
        /// </summary>
        public void SetTriangles(IEnumerable<int> triangles, int submesh, bool calculateBounds = true) => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds);
        public void SetIndices(ushort[] indices, MeshTopology topology, int submesh, bool calculateBounds = true) => SetIndices(indices.Select(i => (int)i), topology, submesh, calculateBounds);
        public void SetIndices(IEnumerable<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true)
        {
            var a = indices.ToArray();
            foreach (var i in a) if (i < 0 || i >= verts.Length) { Debug.LogError("Mesh.SetIndices: index " + i + " out of bounds (" + verts.Length + " vertices)."); return; }
            subs[submesh] = a;
            if (calculateBounds) RecalculateBounds();
        }
    }
}
