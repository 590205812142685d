/*
 * Stand-in for the Unity engine's rendering-side components, written for this plugin: renderers
 * with shared and per-renderer instanced materials, materials whose shaders list their
 * properties, lights, colliders, LOD groups, audio sources, animators with clips and override
 * controllers, and cameras. Nothing is drawn: a camera fills its target with its background
 * colour, and a Texture2D read from it encodes to a real PNG file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public class Shader : Object
    {
        [SerializeField] private List<string> m_propertyNames = new List<string>();
        [SerializeField] private List<ShaderPropertyType> m_propertyTypes = new List<ShaderPropertyType>();

        internal Shader(string shaderName, params (string name, ShaderPropertyType type)[] properties)
        {
            name = shaderName;
            foreach (var p in properties) { m_propertyNames.Add(p.name); m_propertyTypes.Add(p.type); }
        }

        public int GetPropertyCount() => m_propertyNames.Count;
        public string GetPropertyName(int index) => m_propertyNames[index];
        public ShaderPropertyType GetPropertyType(int index) => m_propertyTypes[index];
        internal bool Has(string property) => m_propertyNames.Contains(property);
    }

    public class Texture : Object
    {
        internal readonly Color[] m_pixels;

        internal Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            lock (source.m_values) foreach (var kv in source.m_values) m_values[kv.Key] = kv.Value;
        }

        public bool HasProperty(string property) => shader != null && shader.Has(property);

        private T Get<T>(string property, T fallback)
        {
            lock (m_values) return m_values.TryGetValue(property, out var v) && v is T t ? t : fallback;
        }

        private void Set(string property, object value)
        {
            if (HasProperty(property)) lock (m_values) m_values[property] = value;
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Color GetColor(string property) => Get(property, Color.black);
        public void SetColor(string property, Color value) => Set(property, value);
        public float GetFloat(string property) => Get(property, 0f);
        public void SetFloat(string property, float value) => Set(property, value);
        public Texture GetTexture(string property) => Get<Texture>(property, null);
        public void SetTexture(string property, Texture value) => Set(property, value);
    }

    public sealed class MaterialPropertyBlock { }

    public class Renderer : Component
    {
        [SerializeField] private Material[] m_sharedMaterials = new Material[0];
        [SerializeField] private bool m_enabled = true;
        private Material[] m_instances;
        internal MaterialPropertyBlock m_propertyBlock;

        public bool enabled { get => m_enabled; set => m_enabled = value; }

        public Material[] sharedMaterials
        {
            get => (Material[])(m_instances ?? m_sharedMaterials).Clone();
            set { m_sharedMaterials = (Material[])value.Clone(); m_instances = null; }
        }

        public Material sharedMaterial
        {
            get => (m_instances ?? m_sharedMaterials).FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }

        /// <summary>Reading gives this renderer its own copies of its materials, made once.</summary>
        public Material[] materials
        {
            get
            {
                if (m_instances == null)
                    m_instances = m_sharedMaterials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                return (Material[])m_instances.Clone();
            }
            set => m_instances = (Material[])value.Clone();
        }

        public Material material
        {
            get => materials.FirstOrDefault();
            set => materials = new[] { value };
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_propertyBlock = properties;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get => m_bones; set => m_bones = value; }
        public Transform rootBone { get => m_rootBone; set => m_rootBone = value; }
        [SerializeField] private Transform[] m_bones = new Transform[0];
        [SerializeField] private Transform m_rootBone;
    }

    public class Light : Behaviour
    {
        [SerializeField] private LightType m_type = LightType.Point;
        [SerializeField] private Color m_color = Color.white;
        [SerializeField] private float m_intensity = 1f;
        [SerializeField] private float m_range = 10f;
        [SerializeField] private LightShadows m_shadows = LightShadows.None;

        public LightType type { get => m_type; set => m_type = value; }
        public Color color { get => m_color; set => m_color = value; }
        public float intensity { get => m_intensity; set => m_intensity = value; }
        public float range { get => m_range; set => m_range = value; }
        public LightShadows shadows { get => m_shadows; set => m_shadows = value; }
    }

    public class Collider : Component
    {
        [SerializeField] private bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
    }

    public class LODGroup : Component
    {
        [SerializeField] private bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
    }

    public class AudioSource : Behaviour { }

    public sealed class AnimationEvent
    {
        public string functionName = "";
        public float time;
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; }
        public bool humanMotion { get; set; }
        public AnimationEvent[] events { get; set; } = new AnimationEvent[0];
    }

    public class RuntimeAnimatorController : Object
    {
        [SerializeField] private List<AnimationClip> m_clips = new List<AnimationClip>();

        internal RuntimeAnimatorController(string controllerName, params AnimationClip[] clips)
        {
            name = controllerName;
            m_clips.AddRange(clips);
        }

        protected RuntimeAnimatorController() { }

        public virtual AnimationClip[] animationClips => m_clips.ToArray();
    }

    /// <summary>Wraps a controller and swaps clips by the original clip's name.</summary>
    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private readonly Dictionary<string, AnimationClip> m_overrides = new Dictionary<string, AnimationClip>();

        public AnimatorOverrideController(RuntimeAnimatorController controller)
        {
            runtimeAnimatorController = controller;
            name = controller?.name ?? "";
        }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        private IEnumerable<AnimationClip> OriginalClips() =>
            runtimeAnimatorController is AnimatorOverrideController inner
                ? inner.OriginalClips()
                : runtimeAnimatorController?.animationClips ?? new AnimationClip[0];

        public AnimationClip this[string name]
        {
            get
            {
                if (m_overrides.TryGetValue(name, out var clip)) return clip;
                if (runtimeAnimatorController is AnimatorOverrideController inner) return inner[name];
                return OriginalClips().FirstOrDefault(c => c != null && c.name == name);
            }
            set => m_overrides[name] = value;
        }

        public override AnimationClip[] animationClips =>
            OriginalClips().Select(c => c == null ? null : this[c.name]).ToArray();
    }

    public class Animator : Behaviour
    {
        [SerializeField] private RuntimeAnimatorController m_controller;
        public RuntimeAnimatorController runtimeAnimatorController { get => m_controller; set => m_controller = value; }
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// Depth and format are ignored, and every texture holds one Color per pixel. Unity
        /// allocates the texture with the requested depth buffer and format.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : base(width, height) { }

        public static RenderTexture active { get; set; }
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// textureFormat and mipChain are ignored here, unlike Unity, which uses them when it
        /// creates the texture.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height) { }

        /// <summary>Copies a block of pixels from the active render texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // With no active RenderTexture this stub throws, whereas Unity reads from the screen
            // instead.
            var rt = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels needs an active RenderTexture.");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < rt.width && sy < rt.height && dx < width && dy < height)
                        m_pixels[dy * width + dx] = rt.m_pixels[sy * rt.width + sx];
                }
        }

        /// <summary>
        /// Empty in this stub, where Unity uploads the pixel data to the GPU. GetPixel reads the
        /// array that ReadPixels filled, so it sees new pixels here without Apply.
        /// </summary>
        public void Apply() { }
        public Color GetPixel(int x, int y) => m_pixels[y * width + x];
    }

    public static class ImageConversion
    {
        /// <summary>Encodes the texture as an 8-bit RGB PNG (top row first).</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var raw = new MemoryStream();
            // Only red, green and blue are written and alpha is dropped, even for RGBA32 or ARGB32
            // textures. Unity's EncodeToPNG keeps alpha for formats that have it.
            for (int y = tex.height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < tex.width; x++)
                {
                    var c = tex.GetPixel(x, y);
                    raw.WriteByte(ToByte(c.r));
                    raw.WriteByte(ToByte(c.g));
                    raw.WriteByte(ToByte(c.b));
                }
            }
            var compressed = new MemoryStream();
            using (var z = new ZLibStream(compressed, CompressionLevel.Optimal, true)) raw.WriteTo(z);

            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            WriteBigEndian(header, 0, tex.width);
            WriteBigEndian(header, 4, tex.height);
            header[8] = 8; // bit depth
            header[9] = 2; // truecolour
            WriteChunk(png, "IHDR", header);
            WriteChunk(png, "IDAT", compressed.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static byte ToByte(float v) => (byte)Math.Clamp((int)Math.Round(v * 255f), 0, 255);

        private static void WriteBigEndian(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        private static void WriteChunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4];
            WriteBigEndian(len, 0, data.Length);
            s.Write(len);
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            s.Write(body);
            var crc = new byte[4];
            WriteBigEndian(crc, 0, (int)Crc32(body));
            s.Write(crc);
        }

        private static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (var b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return ~crc;
        }
    }

    public class Camera : Behaviour
    {
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }

        /// <summary>The first enabled camera tagged MainCamera in the scene.</summary>
        public static Camera main =>
            FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID).FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));

        /// <summary>Nothing is drawn: the target is cleared to the background colour.</summary>
        public void Render()
        {
            // clearFlags is ignored, so the target is always filled with backgroundColor, even for
            // Skybox. With no target texture, nothing happens, whereas Unity renders to the
            // screen.
            if (targetTexture == null) return;
            var bg = backgroundColor;
            for (int i = 0; i < targetTexture.m_pixels.Length; i++) targetTexture.m_pixels[i] = bg;
        }
    }
}
