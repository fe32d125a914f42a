// Stand-in for the Unity engine's meshes and renderers. Nothing is drawn: a renderer only holds
// what it would draw with, and a mesh holds its data.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] materials = new Material[0];

        // Like the engine's, the getter hands back a copy and the setter stores one.
        public Material[] sharedMaterials
        {
            get { return (Material[])materials.Clone(); }
            set { materials = (Material[])value.Clone(); }
        }

        public Material sharedMaterial
        {
            get { return materials.Length > 0 ? materials[0] : null; }
        }

        public bool allowOcclusionWhenDynamic { get; set; } = true;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; }
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        private Vector3[] positions = new Vector3[0];
        private List<int[]> submeshes = new List<int[]> { new int[0] };

        public Vector3[] vertices
        {
            get { return (Vector3[])positions.Clone(); }
            set { positions = (Vector3[])value.Clone(); }
        }

        public Vector3[] normals { get; set; }
        public Vector2[] uv { get; set; }
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public BoneWeight[] boneWeights { get; set; }
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }

        public bool isReadable
        {
            // Always true here, while a Unity mesh imported without Read/Write enabled reports
            // false.
            get { return true; }
        }

        public int vertexCount
        {
            get { return positions.Length; }
        }

        public int subMeshCount
        {
            get { return submeshes.Count; }
            set
            {
                while (submeshes.Count > value) submeshes.RemoveAt(submeshes.Count - 1);
                while (submeshes.Count < value) submeshes.Add(new int[0]);
            }
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            submeshes[submesh] = (int[])triangles.Clone();
            // Indices are not checked against vertexCount here, while Unity refuses triangles that
            // point past the last vertex.
            if (calculateBounds) RecalculateBounds();
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            SetTriangles(triangles.ToArray(), submesh, calculateBounds);
        }

        public int[] GetTriangles(int submesh)
        {
            return (int[])submeshes[submesh].Clone();
        }

        public uint GetIndexCount(int submesh)
        {
            return (uint)submeshes[submesh].Length;
        }

        public void RecalculateBounds()
        {
            Bounds result = positions.Length > 0 ? new Bounds(positions[0], Vector3.zero) : new Bounds();
            foreach (Vector3 position in positions) result.Encapsulate(position);
            bounds = result;
        }

        // Tangents only feed the renderer, which is not rebuilt here.
        public void RecalculateTangents()
        {
        }

        internal override Object Copy()
        {
            Mesh copy = (Mesh)base.Copy();
            copy.submeshes = new List<int[]>(submeshes);
            return copy;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16,
        UInt32
    }
}
