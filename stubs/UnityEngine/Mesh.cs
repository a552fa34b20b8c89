// Stand-in for Unity's Mesh, BoneWeight and CombineInstance: vertex data, sub-meshes, blend shapes and bounds.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;

        internal IEnumerable<(int bone, float weight)> Influences()
        {
            yield return (boneIndex0, weight0);
            yield return (boneIndex1, weight1);
            yield return (boneIndex2, weight2);
            yield return (boneIndex3, weight3);
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public Matrix4x4 transform;
    }

    public sealed class Mesh : Object
    {
        private Vector3[] positions = Array.Empty<Vector3>();
        private Vector3[] normalData = Array.Empty<Vector3>();
        private Vector2[] uvData = Array.Empty<Vector2>();
        private BoneWeight[] weights = Array.Empty<BoneWeight>();
        private Matrix4x4[] poses = Array.Empty<Matrix4x4>();
        private List<int[]> subMeshes = new List<int[]> { Array.Empty<int>() };
        internal List<(string name, Vector3[] deltas)> shapes = new List<(string, Vector3[])>();
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }

        internal override void Cloned()
        {
            positions = (Vector3[])positions.Clone();
            normalData = (Vector3[])normalData.Clone();
            uvData = (Vector2[])uvData.Clone();
            weights = (BoneWeight[])weights.Clone();
            poses = (Matrix4x4[])poses.Clone();
            subMeshes = subMeshes.Select(s => (int[])s.Clone()).ToList();
            shapes = shapes.Select(s => (s.name, (Vector3[])s.deltas.Clone())).ToList();
        }

        public Vector3[] vertices
        {
            get => (Vector3[])positions.Clone();
            set => positions = (Vector3[])value.Clone();
        }

        public Vector3[] normals
        {
            get => (Vector3[])normalData.Clone();
            set => normalData = (Vector3[])value.Clone();
        }

        public Vector2[] uv
        {
            get => (Vector2[])uvData.Clone();
            set => uvData = (Vector2[])value.Clone();
        }

        public BoneWeight[] boneWeights
        {
            get => (BoneWeight[])weights.Clone();
            set => weights = (BoneWeight[])value.Clone();
        }

        public Matrix4x4[] bindposes
        {
            get => (Matrix4x4[])poses.Clone();
            set => poses = (Matrix4x4[])value.Clone();
        }

        public int[] triangles
        {
            get => subMeshes.SelectMany(s => s).ToArray();
            // Setting triangles here leaves bounds unchanged, whereas Unity recalculates the
            // bounding volume when triangles are assigned.
            set => subMeshes = new List<int[]> { (int[])value.Clone() };
        }

        public int vertexCount => positions.Length;

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                while (subMeshes.Count < value) subMeshes.Add(Array.Empty<int>());
                if (subMeshes.Count > value) subMeshes.RemoveRange(value, subMeshes.Count - value);
            }
        }

        public int[] GetTriangles(int submesh) => (int[])subMeshes[submesh].Clone();

        /// <summary>
        /// A submesh index at or past subMeshCount grows the count here so the write succeeds;
        /// Unity keeps the count and reports an out-of-bounds error instead.
        /// </summary>
        public void SetTriangles(IEnumerable<int> triangles, int submesh)
        {
            subMeshCount = Math.Max(subMeshCount, submesh + 1);
            subMeshes[submesh] = triangles.ToArray();
        }

        public void SetVertices(List<Vector3> inVertices) => positions = inVertices.ToArray();
        /// <summary>
        /// The channel argument is ignored, so any channel overwrites the first UV set, unlike
        /// Unity, which writes the channel given.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) => uvData = uvs.ToArray();

        /// <summary>
        /// Each call appends a separate shape holding only the vertex deltas, ignoring frameWeight,
        /// normals and tangents; Unity adds frames to an existing shape of the same name.
        /// </summary>
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents) =>
            shapes.Add((shapeName, (Vector3[])deltaVertices.Clone()));

        public int GetBlendShapeIndex(string blendShapeName) => shapes.FindIndex(s => s.name == blendShapeName);

        public void RecalculateBounds()
        {
            if (positions.Length == 0)
            {
                bounds = new Bounds();
                return;
            }
            var box = new Bounds(positions[0], Vector3.zero);
            foreach (var v in positions) box.Encapsulate(v);
            bounds = box;
        }

        // Area-weighted face normals summed at each vertex.
        public void RecalculateNormals()
        {
            var sums = new Vector3[positions.Length];
            foreach (var indices in subMeshes)
                for (var i = 0; i + 2 < indices.Length; i += 3)
                {
                    var n = Vector3.Cross(positions[indices[i + 1]] - positions[indices[i]], positions[indices[i + 2]] - positions[indices[i]]);
                    for (var k = 0; k < 3; k++) sums[indices[i + k]] += n;
                }
            normalData = sums.Select(n => n.normalized).ToArray();
        }

        // This stand-in keeps no tangents, so there is nothing to recalculate.
        public void RecalculateTangents()
        {
        }

        /// <summary>
        /// CombineInstance has no subMeshIndex here, so every sub-mesh of each source is copied,
        /// while Unity takes only the one sub-mesh each instance names.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var parts = new List<int[]>();
            foreach (var item in combine)
            {
                var matrix = useMatrices ? item.transform : Matrix4x4.identity;
                var normalMatrix = matrix.inverse.transpose;
                var offset = vertices.Count;
                var source = item.mesh;
                vertices.AddRange(source.positions.Select(matrix.MultiplyPoint3x4));
                normals.AddRange(source.positions.Select((v, i) => i < source.normalData.Length ? normalMatrix.MultiplyVector(source.normalData[i]).normalized : Vector3.zero));
                uvs.AddRange(source.positions.Select((v, i) => i < source.uvData.Length ? source.uvData[i] : Vector2.zero));
                foreach (var indices in source.subMeshes) parts.Add(indices.Select(i => i + offset).ToArray());
            }
            positions = vertices.ToArray();
            normalData = normals.ToArray();
            uvData = uvs.ToArray();
            weights = Array.Empty<BoneWeight>();
            poses = Array.Empty<Matrix4x4>();
            shapes = new List<(string, Vector3[])>();
            subMeshes = mergeSubMeshes ? new List<int[]> { parts.SelectMany(p => p).ToArray() } : parts;
            RecalculateBounds();
        }

        private static Mesh cube, sphere;

        internal static Mesh Cube()
        {
            if (cube) return cube;
            var mesh = cube = new Mesh { name = "Cube" };
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            foreach (var axis in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
            {
                var u = Mathf.Abs(axis.y) > 0 ? Vector3.right : Vector3.up;
                var v = Vector3.Cross(axis, u);
                var start = vertices.Count;
                foreach (var (a, b) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) }) vertices.Add((axis + u * a + v * b) * 0.5f);
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            mesh.positions = vertices.ToArray();
            mesh.uvData = vertices.Select((p, i) => new Vector2(i % 4 is 1 or 2 ? 1 : 0, i % 4 >= 2 ? 1 : 0)).ToArray();
            mesh.subMeshes[0] = triangles.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        internal static Mesh Sphere()
        {
            if (sphere) return sphere;
            // This sphere is a coarse grid of 6 rings by 8 segments, with far fewer vertices than
            // Unity's built-in sphere mesh.
            const int rings = 6, segments = 8;
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            for (var r = 0; r <= rings; r++)
                for (var s = 0; s <= segments; s++)
                {
                    var polar = Mathf.PI * r / rings;
                    var azimuth = 2 * Mathf.PI * s / segments;
                    vertices.Add(new Vector3(Mathf.Sin(polar) * Mathf.Cos(azimuth), Mathf.Cos(polar), Mathf.Sin(polar) * Mathf.Sin(azimuth)) * 0.5f);
                    if (r == 0 || s == 0) continue;
                    var a = r * (segments + 1) + s;
                    var b = a - segments - 1;
                    triangles.AddRange(new[] { b - 1, b, a, b - 1, a, a - 1 });
                }
            var mesh = sphere = new Mesh { name = "Sphere", positions = vertices.ToArray() };
            mesh.subMeshes[0] = triangles.ToArray();
            mesh.normalData = mesh.positions.Select(p => p.normalized).ToArray();
            mesh.RecalculateBounds();
            return mesh;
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

    public enum ShaderPropertyType
    {
        Color,
        Vector,
        Float,
        Range,
        Texture
    }

    public enum AmbientMode
    {
        Skybox = 0,
        Trilight = 1,
        Flat = 3,
        Custom = 4
    }
}
