// Stand-in for the Unity engine's meshes, renderers, materials, textures, colliders and audio
// (UnityEngine), written from the plug-in's calls; not the engine. They hold data only: nothing is
// drawn, simulated or played. Renderers and colliders are Behaviours here for their enabled flag.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On }
    public enum RenderQueue { Geometry = 2000 }
}

namespace UnityEngine
{
    // Getters hand out copies, and empty arrays where nothing was set, as Unity does.
    public sealed class Mesh : Object
    {
        Vector3[] vertexArray = new Vector3[0], normalArray = new Vector3[0];
        Color[] colorArray = new Color[0];
        Vector4[][] channels = new Vector4[8][];
        List<int[]> submeshes = new() { new int[0] };
        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// Fixed at true here; in Unity a mesh imported without read/write access reports false.
        /// </summary>
        public bool isReadable => true;
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => (Vector3[])vertexArray.Clone(); set { vertexArray = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])normalArray.Clone(); set => normalArray = (Vector3[])value.Clone(); }
        public Color[] colors { get => (Color[])colorArray.Clone(); set => colorArray = (Color[])value.Clone(); }
        public Vector2[] uv { get => Channel(0); set => SetUVs(0, value.ToList()); }
        public Vector2[] uv2 { get => Channel(1); set => SetUVs(1, value.ToList()); }
        Vector2[] Channel(int channel) => channels[channel]?.Select(v => (Vector2)v).ToArray() ?? new Vector2[0];
        /// <summary>
        /// No index is checked against the vertex count here, while Unity refuses a triangle array
        /// that points past the vertices and logs an error.
        /// </summary>
        public int[] triangles { get => submeshes.SelectMany(t => t).ToArray(); set => submeshes = new() { (int[])value.Clone() }; }
        public int subMeshCount
        {
            get => submeshes.Count;
            set { while (submeshes.Count < value) submeshes.Add(new int[0]); submeshes.RemoveRange(value, submeshes.Count - value); }
        }
        public int[] GetTriangles(int submesh) => (int[])submeshes[submesh].Clone();
        public void SetTriangles(int[] indices, int submesh) => submeshes[submesh] = (int[])indices.Clone();
        public void SetTriangles(List<int> indices, int submesh) => submeshes[submesh] = indices.ToArray();
        public void SetVertices(List<Vector3> points) => vertices = points.ToArray();
        public void SetNormals(List<Vector3> directions) => normalArray = directions.ToArray();
        public void SetColors(List<Color> values) => colorArray = values.ToArray();
        public void SetUVs(int channel, List<Vector2> values) => channels[channel] = values.Select(v => (Vector4)v).ToArray();
        public void SetUVs(int channel, List<Vector4> values) => channels[channel] = values.ToArray();
        public void GetUVs(int channel, List<Vector4> values) { values.Clear(); if (channels[channel] != null) values.AddRange(channels[channel]); }
        public void RecalculateBounds()
        {
            Bounds result = new(vertexArray.FirstOrDefault(), Vector3.zero);
            foreach (Vector3 p in vertexArray) result.Encapsulate(p);
            bounds = result;
        }
        // Each vertex takes the sum of its triangles' area-weighted face normals.
        public void RecalculateNormals()
        {
            var sums = new Vector3[vertexArray.Length];
            foreach (int[] t in submeshes)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 face = Vector3.Cross(vertexArray[t[i + 1]] - vertexArray[t[i]], vertexArray[t[i + 2]] - vertexArray[t[i]]);
                    for (int k = 0; k < 3; k++) sums[t[i + k]] += face;
                }
            normalArray = sums.Select(n => n.normalized).ToArray();
        }
        // Only a renderer reads tangents, and none runs here.
        public void RecalculateTangents() { }
        internal override Object Copy()
        {
            var copy = (Mesh)base.Copy();
            copy.channels = (Vector4[][])channels.Clone();
            copy.submeshes = new List<int[]>(submeshes);
            return copy;
        }
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }

    public class Renderer : Behaviour
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;
    }
    public sealed class MeshRenderer : Renderer { }

    public sealed class Shader : Object { }

    public sealed class Material : Object
    {
        readonly Dictionary<string, object> properties = new();
        public Material(Material source)
        {
            name = source.name; shader = source.shader; renderQueue = source.renderQueue;
            properties = new Dictionary<string, object>(source.properties);
        }
        public Shader shader { get; set; }
        public int renderQueue { get; set; }
        // A property is known here once it has been set.
        public bool HasProperty(string property) => properties.ContainsKey(property);
        public Texture GetTexture(string property) => properties.TryGetValue(property, out object value) ? value as Texture : null;
        public void SetColor(string property, Color value) => properties[property] = value;
        public void SetFloat(string property, float value) => properties[property] = value;
        public void SetTexture(string property, Texture value) => properties[property] = value;
        // No keyword is ever enabled here.
        public void DisableKeyword(string keyword) { }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        readonly int width;
        Color[] pixels;
        /// <summary>
        /// The format and mip chain are ignored, and the height is kept only in the pixel array's
        /// length.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; pixels = new Color[width * height]; }
        /// <summary>
        /// Its one pixel holds the default Color here, unlike Unity's, which holds the colour of a
        /// flat normal map.
        /// </summary>
        public static Texture2D normalTexture { get; } = new(1, 1, TextureFormat.RGBA32, false);
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        /// <summary>
        /// Reads the array directly, so coordinates out of range throw or land in another row,
        /// where Unity's GetPixel clamps or repeats them by wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        // Uploads to the graphics card in the engine; there is none here.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class LODGroup : Behaviour { }
    public class Collider : Behaviour { }
    public sealed class BoxCollider : Collider { public Vector3 size { get; set; } = Vector3.one; }
    public sealed class AudioSource : Behaviour { }
}
