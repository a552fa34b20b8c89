// Stand-in for Unity's renderers, materials and shaders: what a renderer would draw, with linear-blend skinning.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetColor(string name, Color value) => values[name] = value;
        public void Clear() => values.Clear();
    }

    public class Renderer : Component
    {
        private Material[] materials = Array.Empty<Material>();
        private Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }

        internal override void Cloned()
        {
            materials = (Material[])materials.Clone();
            blocks = new Dictionary<int, MaterialPropertyBlock>(blocks);
        }

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => materials.FirstOrDefault();
            set => materials = new[] { value };
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.Clear();
            if (blocks.TryGetValue(materialIndex, out var stored))
                foreach (var pair in stored.values) properties.values[pair.Key] = pair.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            var copy = new MaterialPropertyBlock();
            foreach (var pair in properties.values) copy.values[pair.Key] = pair.Value;
            blocks[materialIndex] = copy;
        }

        /// <summary>
        /// A plain renderer in this stub reports a zero-size box at its transform's position,
        /// whereas Unity's Renderer.bounds is the world-space box around the geometry the renderer
        /// draws.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        internal static Bounds WorldBox(IEnumerable<Vector3> points)
        {
            var box = new Bounds();
            var first = true;
            foreach (var p in points)
            {
                if (first) box = new Bounds(p, Vector3.zero);
                else box.Encapsulate(p);
                first = false;
            }
            return box;
        }

        internal static IEnumerable<Vector3> Corners(Bounds b, Matrix4x4 matrix)
        {
            for (var i = 0; i < 8; i++)
                yield return matrix.MultiplyPoint3x4(new Vector3(i % 2 == 0 ? b.min.x : b.max.x, i / 2 % 2 == 0 ? b.min.y : b.max.y, i / 4 == 0 ? b.min.z : b.max.z));
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                return mesh ? WorldBox(Corners(mesh.bounds, transform.localToWorldMatrix)) : base.bounds;
            }
        }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        private float[] weights = Array.Empty<float>();
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }

        internal override void Cloned()
        {
            base.Cloned();
            weights = (float[])weights.Clone();
        }

        public void SetBlendShapeWeight(int index, float value)
        {
            if (index >= weights.Length) Array.Resize(ref weights, index + 1);
            weights[index] = value;
        }

        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        // Skins the shared mesh with the current bone poses and blend-shape weights into this renderer's local space.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            var into = useScale ? transform.worldToLocalMatrix : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            var source = sharedMesh;
            mesh.vertices = Skin(into, out var normals);
            mesh.normals = normals;
            mesh.uv = source.uv;
            mesh.subMeshCount = source.subMeshCount;
            for (var i = 0; i < source.subMeshCount; i++) mesh.SetTriangles(source.GetTriangles(i), i);
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// updateWhenOffscreen is stored but never read here. These bounds always come from
        /// skinning every vertex into world space. Unity instead uses the renderer's stored local
        /// bounds unless that flag is set.
        /// </summary>
        public override Bounds bounds => sharedMesh ? WorldBox(Skin(Matrix4x4.identity, out _)) : base.bounds;

        private Vector3[] Skin(Matrix4x4 into, out Vector3[] normals)
        {
            var source = sharedMesh;
            var positions = source.vertices;
            var sourceNormals = source.normals;
            var boneWeights = source.boneWeights;
            var poses = source.bindposes;
            for (var s = 0; s < source.shapes.Count && s < weights.Length; s++)
                for (var i = 0; i < positions.Length; i++) positions[i] += source.shapes[s].deltas[i] * (weights[s] / 100f);
            var matrices = bones.Select((bone, i) => bone && i < poses.Length ? bone.localToWorldMatrix * poses[i] : transform.localToWorldMatrix).ToArray();
            normals = new Vector3[positions.Length];
            var result = new Vector3[positions.Length];
            for (var i = 0; i < positions.Length; i++)
            {
                var point = Vector3.zero;
                var normal = Vector3.zero;
                var n = i < sourceNormals.Length ? sourceNormals[i] : Vector3.zero;
                if (i < boneWeights.Length && matrices.Length > 0)
                    foreach (var (bone, weight) in boneWeights[i].Influences())
                    {
                        if (weight == 0 || bone >= matrices.Length) continue;
                        point += matrices[bone].MultiplyPoint3x4(positions[i]) * weight;
                        normal += matrices[bone].MultiplyVector(n) * weight;
                    }
                else
                {
                    point = transform.localToWorldMatrix.MultiplyPoint3x4(positions[i]);
                    normal = transform.localToWorldMatrix.MultiplyVector(n);
                }
                result[i] = into.MultiplyPoint3x4(point);
                normals[i] = into.MultiplyVector(normal).normalized;
            }
            return result;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, Color> globals = new Dictionary<string, Color>();
        /// <summary>
        /// Every shader in this stub reports these same three properties, whatever its name. Unity
        /// reports the properties that the actual shader declares.
        /// </summary>
        private static readonly (string name, ShaderPropertyType type)[] properties =
            { ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture), ("_EmissionColor", ShaderPropertyType.Color) };

        /// <summary>
        /// Any name gives a shader here, made on first request and reused after that. Unity's
        /// Shader.Find returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!loaded.TryGetValue(name, out var shader) || !shader) loaded[name] = shader = new Shader { name = name };
            return shader;
        }

        public int GetPropertyCount() => properties.Length;
        public string GetPropertyName(int propertyIndex) => properties[propertyIndex].name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => properties[propertyIndex].type;
        internal bool Has(string propertyName) => properties.Any(p => p.name == propertyName);
        public static Color GetGlobalColor(string name) => globals.TryGetValue(name, out var color) ? color : default;
        public static void SetGlobalColor(string name, Color value) => globals[name] = value;
    }

    public class Material : Object
    {
        private Dictionary<string, object> values = new Dictionary<string, object>();
        private HashSet<string> keywords = new HashSet<string>();
        private static Material standard;
        public Shader shader { get; set; }

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
            values["_Color"] = Color.white;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        internal static Material Default => standard ? standard : standard = new Material(Shader.Find("Standard")) { name = "Default-Material" };

        internal override void Cloned()
        {
            values = new Dictionary<string, object>(values);
            keywords = new HashSet<string>(keywords);
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public bool HasProperty(string name) => shader.Has(name);
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out var value) && value is Color c ? c : default;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Texture GetTexture(string name) => values.TryGetValue(name, out var value) ? value as Texture : null;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }
}
