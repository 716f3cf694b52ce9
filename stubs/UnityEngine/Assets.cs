// Stand-in for the Unity engine: assets (TextAsset and blank placeholders for the art: Sprite, Texture,
// Texture2D, RuntimeAnimatorController, AudioClip, Material, Shader).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A text file of Resources/.</summary>
    public class TextAsset : Object
    {
        private readonly string m_Text;

        public TextAsset() : this("") { }

        public TextAsset(string text) { m_Text = text ?? ""; }

        public string text => m_Text;

        public byte[] bytes => System.Text.Encoding.UTF8.GetBytes(m_Text);

        public override string ToString() => m_Text;
    }

    /// <summary>A texture (blank: no pixels).</summary>
    public class Texture : Object
    {
        internal int m_Width = 32;
        internal int m_Height = 32;

        public int width => m_Width;
        public int height => m_Height;
    }

    /// <summary>A blank 2D texture: every pixel is Color.clear.</summary>
    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            m_Width = width;
            m_Height = height;
        }

        internal Texture2D(string name) { m_Name = name; }

        public Color GetPixel(int x, int y) => Color.clear;
    }

    /// <summary>A sprite: a rectangle of a texture, placed by its pivot, pixelsPerUnit pixels a unit.</summary>
    public sealed class Sprite : Object
    {
        private Texture2D m_Texture;
        private Rect m_Rect;
        private Vector2 m_Pivot;
        private float m_PixelsPerUnit;

        internal Sprite() { }

        /// <summary>A blank placeholder sprite (32x32 pixels, pivot at the centre, 100 pixels a unit).</summary>
        internal static Sprite Placeholder(string name)
        {
            var tex = new Texture2D(name);
            Sprite s = Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            return s;
        }

        /// <summary>A sprite over rect of texture; pivot is relative to rect (0..1).</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite
            {
                m_Texture = texture,
                m_Rect = rect,
                m_Pivot = pivot,
                m_PixelsPerUnit = pixelsPerUnit <= 0f ? 100f : pixelsPerUnit,
                m_Name = (object)texture != null ? texture.name : "",
            };
        }

        public Texture2D texture => m_Texture;
        public Rect rect => m_Rect;
        public float pixelsPerUnit => m_PixelsPerUnit;

        /// <summary>Bounds in local units, the pivot at the origin.</summary>
        public Bounds bounds
        {
            get
            {
                var size = new Vector3(m_Rect.width / m_PixelsPerUnit, m_Rect.height / m_PixelsPerUnit, 0f);
                var center = new Vector3((0.5f - m_Pivot.x) * size.x, (0.5f - m_Pivot.y) * size.y, 0f);
                return new Bounds(center, size);
            }
        }
    }

    /// <summary>A blank animator controller (no states, no parameters).</summary>
    public class RuntimeAnimatorController : Object
    {
        internal RuntimeAnimatorController() { }

        internal static RuntimeAnimatorController Placeholder(string name) => new RuntimeAnimatorController { m_Name = name };
    }

    /// <summary>A blank audio clip.</summary>
    public sealed class AudioClip : Object
    {
        private AudioClip() { }

        public float length => 0f;

        internal static AudioClip Placeholder(string name) => new AudioClip { m_Name = name };
    }

    /// <summary>A shader, known by name only.</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();

        private Shader() { }

        /// <summary>The shader of that name (a placeholder).</summary>
        public static Shader Find(string name)
        {
            lock (s_Shaders)
            {
                if (!s_Shaders.TryGetValue(name ?? "", out Shader s))
                    s_Shaders[name ?? ""] = s = new Shader { m_Name = name ?? "" };
                return s;
            }
        }
    }

    /// <summary>A material: a shader and named colour and float properties (stored only).</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>();

        public Material(Shader shader)
        {
            this.shader = shader;
            m_Name = (object)shader != null ? shader.name : "";
        }

        public Material(Material source) : this(source.shader)
        {
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if ((object)mat == null) return;
            foreach (KeyValuePair<string, Color> kv in mat.m_Colors) m_Colors[kv.Key] = kv.Value;
            foreach (KeyValuePair<string, float> kv in mat.m_Floats) m_Floats[kv.Key] = kv.Value;
        }

        public void SetColor(string name, Color value) => m_Colors[name] = value;
        public void SetFloat(string name, float value) => m_Floats[name] = value;
        public float GetFloat(string name) => m_Floats.TryGetValue(name, out float f) ? f : 0f;
    }
}
