// Stand-in for the Unity engine's meshes, materials and textures (UnityEngine,
// UnityEngine.Rendering), written from what the plug-in and the example call. The stand-in has no
// GPU: textures hold their pixels, and a blit copies them in software.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // A copy may share the arrays with its source, since they are only ever replaced, never written in place.
    public class Mesh : Object
    {
        private Vector3[] m_vertices = Array.Empty<Vector3>();
        private Vector3[] m_normals = Array.Empty<Vector3>();
        private Vector4[] m_tangents = Array.Empty<Vector4>();
        private BoneWeight[] m_boneWeights = Array.Empty<BoneWeight>();
        private Matrix4x4[] m_bindposes = Array.Empty<Matrix4x4>();

        // As in the engine, the arrays are copied on the way in and on the way out.
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = (Vector3[])value.Clone(); }
        public Vector4[] tangents { get => (Vector4[])m_tangents.Clone(); set => m_tangents = (Vector4[])value.Clone(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])m_boneWeights.Clone(); set => m_boneWeights = (BoneWeight[])value.Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_bindposes.Clone(); set => m_bindposes = (Matrix4x4[])value.Clone(); }
        public int vertexCount => m_vertices.Length;
        // A mesh made in code stays readable.
        public bool isReadable => true;
        public Bounds bounds { get; private set; }

        public void RecalculateBounds()
        {
            var box = new Bounds { min = m_vertices.Length > 0 ? m_vertices[0] : Vector3.zero, max = m_vertices.Length > 0 ? m_vertices[0] : Vector3.zero };
            foreach (var v in m_vertices)
            {
                box.min = new Vector3(Math.Min(box.min.x, v.x), Math.Min(box.min.y, v.y), Math.Min(box.min.z, v.z));
                box.max = new Vector3(Math.Max(box.max.x, v.x), Math.Max(box.max.y, v.y), Math.Max(box.max.z, v.z));
            }
            bounds = box;
        }
    }

    public class SkinnedMeshRenderer : Component
    {
        private Material m_material;
        private bool m_ownMaterial;

        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Mesh sharedMesh { get; set; }

        public Material sharedMaterial
        {
            get => m_material;
            set { m_material = value; m_ownMaterial = false; }
        }

        /// <summary>This renderer's own copy of its material, made the first time it is asked for.</summary>
        public Material material
        {
            get
            {
                if (!m_ownMaterial && m_material)
                {
                    m_material = new Material(m_material);
                    m_ownMaterial = true;
                }
                return m_material;
            }
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out var id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, Texture> m_textures = new Dictionary<int, Texture>();

        public Material() { }

        public Material(Material source)
        {
            name = source.name;
            m_textures = new Dictionary<int, Texture>(source.m_textures);
        }

        public Texture GetTexture(int id) => m_textures.TryGetValue(id, out var texture) ? texture : null;
        public void SetTexture(int id, Texture texture) => m_textures[id] = texture;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    /// <summary>A texture is its pixels, row 0 at the bottom, as the engine counts rows.</summary>
    public class Texture : Object
    {
        internal Color[] m_pixels;

        protected Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        // The stand-in keeps no mipmap levels: every level would show the same pixels.
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true) : base(width, height) { }

        public Color[] GetPixels() => (Color[])m_pixels.Clone();
        public void SetPixels(Color[] colors) => m_pixels = (Color[])colors.Clone();

        /// <summary>Copies a block of the active render texture into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var from = RenderTexture.active ?? throw new InvalidOperationException("no render texture is active");
            for (var y = 0; y < (int)source.height; y++)
                for (var x = 0; x < (int)source.width; x++)
                    m_pixels[(destY + y) * width + destX + x] = from.m_pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }

        // There is no GPU to upload to: what SetPixels wrote is already what is drawn.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class RenderTexture : Texture
    {
        private RenderTexture(int width, int height) : base(width, height) { }

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture(width, height);

        public static void ReleaseTemporary(RenderTexture temporary) => Destroy(temporary);
    }

    public static class Graphics
    {
        /// <summary>Draws the source over the whole target, taking the nearest source pixel when the sizes differ.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (var y = 0; y < dest.height; y++)
                for (var x = 0; x < dest.width; x++)
                    dest.m_pixels[y * dest.width + x] = source.m_pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public static class SystemInfo
    {
        // The stand-in draws in software, which counts as a device.
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Vulkan;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}
