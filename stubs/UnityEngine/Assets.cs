// Stand-in for the Unity engine (not the engine's code): textures, materials, meshes, renderers, cameras, particles, audio, settings, IMGUI.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ShadowQuality { Disable, HardOnly, All }
    public enum ShadowResolution { Low, Medium, High, VeryHigh }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public partial class Texture2D : Texture
    {
        private Color[] _pixels;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            _pixels = new Color[Math.Max(0, width * height)];
        }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = color; }
        /// <summary>
        /// Out-of-range reads give Color.clear here; Unity clamps or repeats them according to the
        /// texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => x >= 0 && y >= 0 && x < width && y < height ? _pixels[y * width + x] : Color.clear;
        /// <summary>
        /// Does nothing here; Unity uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Reinitialize(int w, int h) { width = w; height = h; _pixels = new Color[Math.Max(0, w * h)]; return true; }
    }

    public partial class RenderTexture : Texture { }

    public static partial class ImageConversion
    {
        /// <summary>Reads the size from a PNG header (IHDR); the pixels are left blank.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        /// <summary>
        /// JPG data returns false here, though Unity decodes it; markNonReadable is ignored.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex is null || data is null || data.Length < 24) return false;
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            for (int i = 0; i < 8; i++) if (data[i] != sig[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0) return false;
            tex.Reinitialize(w, h);
            return true;
        }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; set; } = null!;
        public Rect textureRect { get; set; }
        public Rect rect { get; set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, rect = rect, textureRect = rect };
    }

    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new();
        /// <summary>
        /// Any non-empty name yields a shader, made and cached on the first call; Unity returns
        /// null for a shader it cannot find.
        /// </summary>
        public static Shader? Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_shaders.TryGetValue(name, out var s) || !s) s_shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public partial class Material : Object
    {
        private readonly Dictionary<string, object> _props = new();
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; mainTexture = source.mainTexture; color = source.color; renderQueue = source.renderQueue; foreach (var kv in source._props) _props[kv.Key] = kv.Value; }
        public Shader shader { get; set; }
        public Texture? mainTexture { get; set; }
        public Color color { get; set; } = Color.white;
        public int renderQueue { get; set; } = 3000;
        public void SetInt(string name, int value) => _props[name] = value;
        public int GetInt(string name) => _props.TryGetValue(name, out var v) && v is int i ? i : 0;
    }

    public partial class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public int[] triangles { get; set; } = Array.Empty<int>();
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public Color[] colors { get; set; } = Array.Empty<Color>();
        public void Clear() { vertices = Array.Empty<Vector3>(); triangles = Array.Empty<int>(); normals = Array.Empty<Vector3>(); uv = Array.Empty<Vector2>(); colors = Array.Empty<Color>(); }
    }

    public partial class MeshFilter : Component
    {
        public Mesh? mesh { get; set; }
        /// <summary>
        /// One field backs both properties; in Unity, reading mesh first replaces a shared mesh
        /// with this filter's own copy.
        /// </summary>
        public Mesh? sharedMesh { get => mesh; set => mesh = value; }
    }

    public partial class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material? material { get; set; }
        /// <summary>
        /// One field backs both properties; in Unity, reading material gives this renderer its own
        /// copy of the shared one.
        /// </summary>
        public Material? sharedMaterial { get => material; set => material = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public partial class MeshRenderer : Renderer { }

    public partial class TextMesh : Component
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public FontStyle fontStyle { get; set; }
    }

    public partial class Camera : Behaviour
    {
        /// <summary>
        /// Returns the first camera found, whatever its tag; Unity returns the first enabled camera
        /// tagged MainCamera.
        /// </summary>
        public static Camera? main => FindObjectsOfType(typeof(Camera)) is { Length: > 0 } cams ? (Camera)cams[0] : null;
    }

    public partial class ParticleSystem : Component
    {
        private bool _emissionEnabled = true;
        private bool _playing = true;
        private int _particleCount;
        public partial struct EmissionModule
        {
            internal ParticleSystem _ps;
            public bool enabled { get => _ps._emissionEnabled; set => _ps._emissionEnabled = value; }
        }
        public EmissionModule emission => new() { _ps = this };
        public bool isEmitting => _playing && _emissionEnabled;
        public int particleCount => _particleCount;
        public void Play() => _playing = true;
        public void Stop() => _playing = false;
        public void Clear() => _particleCount = 0;
        // host-only: let the system spawn particles as a frame would.
        public void HostEmit(int count) { if (isEmitting) _particleCount += count; }
    }

    public partial class AudioSource : Behaviour
    {
        public float volume { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool loop { get; set; }
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        /// <summary>
        /// isPlaying stays true until Stop; in Unity it turns false when a non-looping clip ends.
        /// </summary>
        public void Stop() => isPlaying = false;
    }

    public static partial class QualitySettings
    {
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.Medium;
        public static int shadowCascades { get; set; } = 2;
        public static float shadowDistance { get; set; } = 150f;
    }

    public sealed partial class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public sealed partial class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Copies only normal.textColor; Unity copies every setting, fontSize, alignment and
        /// fontStyle included.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; set; } = new();
    }

    public sealed partial class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new();
    }

    public static partial class GUI
    {
        public static GUISkin skin { get; set; } = new();
        public static Color color { get; set; } = Color.white;
        /// <summary>What the last OnGUI pass drew (the stand-in draws nothing on screen).</summary>
        public static readonly List<(Rect position, string text)> HostLabels = new(); // host-only
        private static int s_frame = -1;
        public static void Label(Rect position, string text) => Label(position, text, skin.label);
        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (s_frame != Time.frameCount) { s_frame = Time.frameCount; HostLabels.Clear(); }
            HostLabels.Add((position, text));
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.UIElements
{
    public sealed partial class VectorImage : Object { }
}
