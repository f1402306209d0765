// Stand-in for the engine's rendering types (UnityEngine): placeholders that only hold the values
// the plug-in sets, since nothing is drawn here. The real engine is not rebuilt here.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        /// <summary>
        /// Any name gives a shader here, while Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!shaders.TryGetValue(name, out var s)) shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Shader shader;
        public Color color;
        public Material(Shader shader) { this.shader = shader; name = shader?.name; }
        public Material(Material source)
        {
            shader = source.shader; color = source.color; name = source.name;
            values = new Dictionary<string, object>(source.values);
        }
        /// <summary>
        /// Always true here, while Unity answers from the material's shader.
        /// </summary>
        public bool HasProperty(string property) => true;
        public void SetColor(string property, Color value) { if (property == "_Color") color = value; values[property] = value; }
        public void SetFloat(string property, float value) => values[property] = value;
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetColor(string property, Color value) => values[property] = value;
        public void SetFloat(string property, float value) => values[property] = value;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private Color[] pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        public void Apply() { }
    }

    public class Renderer : Component
    {
        private MaterialPropertyBlock block;
        public bool enabled = true;
        public Material sharedMaterial;
        /// <summary>
        /// Returns the shared material itself, while Unity gives the renderer its own copy on first
        /// read.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.values.Clear();
            if (block != null) foreach (var kv in block.values) dest.values[kv.Key] = kv.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock source)
        {
            block = new MaterialPropertyBlock();
            foreach (var kv in source.values) block.values[kv.Key] = kv.Value;
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class MeshFilter : Component { }

    public enum LightType { Spot, Directional, Point, Area }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f;
        public float intensity = 1f;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool blocksRaycasts = true;
        public bool interactable = true;
    }
}
