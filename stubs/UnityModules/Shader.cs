// Stand-in for UnityEngine's Shader, Material and MaterialPropertyBlock: property ids, a shader's
// typed property list, and plain per-material / per-block values. Nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Keeps named shaders with typed property lists, one shared name-to-id table, and colour,
    /// float and texture values for each material or property block. Values are only stored and
    /// read back; nothing is rendered.
    /// </summary>
    public enum ShaderPropertyType { Color, Float, Texture }
    public enum TextureDimension { None = 0, Tex2D = 2 }
    public enum ShadowCastingMode { Off, On, ShadowsOnly }
}

namespace UnityEngine
{
    [System.Flags]
    public enum MaterialGlobalIlluminationFlags { RealtimeEmissive = 1 }

    /// <summary>A named shader with a list of typed properties (textures are 2D).</summary>
    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        readonly List<(int id, ShaderPropertyType type)> props = new List<(int, ShaderPropertyType)>();

        static Shader()
        {
            new Shader("Standard", ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture),
                ("_EmissionColor", ShaderPropertyType.Color), ("_ColorOverlay", ShaderPropertyType.Color),
                ("_ColorOverlayAmount", ShaderPropertyType.Float));
            new Shader("TextMeshPro/Distance Field", ("_FaceColor", ShaderPropertyType.Color),
                ("_GlowColor", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture));
        }

        // Own: makes a shader with these properties; Find(name) returns it from then on.
        public Shader(string name, params (string name, ShaderPropertyType type)[] properties)
        {
            this.name = name;
            foreach (var p in properties) props.Add((PropertyToID(p.name), p.type));
            known[name] = this;
        }

        public static Shader Find(string name) => known.TryGetValue(name, out Shader s) ? s : null;

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }

        public int GetPropertyCount() => props.Count;
        public int GetPropertyNameId(int index) => props[index].id;
        public ShaderPropertyType GetPropertyType(int index) => props[index].type;
        public TextureDimension GetPropertyTextureDimension(int index) =>
            props[index].type == ShaderPropertyType.Texture ? TextureDimension.Tex2D : TextureDimension.None;
        internal bool Declares(int id) => props.Exists(p => p.id == id);
    }

    /// <summary>Colours, floats and textures by property id; shared by Material and MaterialPropertyBlock.</summary>
    public class PropertyValues
    {
        internal Dictionary<int, Color> colors = new Dictionary<int, Color>();
        internal Dictionary<int, float> floats = new Dictionary<int, float>();
        internal Dictionary<int, Texture> textures = new Dictionary<int, Texture>();

        public void SetColor(string name, Color value) => colors[Shader.PropertyToID(name)] = value;
        public void SetColor(int id, Color value) => colors[id] = value;
        public void SetFloat(int id, float value) => floats[id] = value;
        public void SetTexture(int id, Texture value) => textures[id] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => colors.TryGetValue(id, out Color c) ? c : default;

        internal bool Has(int id) => colors.ContainsKey(id) || floats.ContainsKey(id) || textures.ContainsKey(id);

        internal void CopyFrom(PropertyValues o)
        {
            colors = new Dictionary<int, Color>(o.colors);
            floats = new Dictionary<int, float>(o.floats);
            textures = new Dictionary<int, Texture>(o.textures);
        }
    }

    /// <summary>Per-renderer overrides; a renderer keeps its own copy.</summary>
    public class MaterialPropertyBlock : PropertyValues
    {
        public void Clear() => CopyFrom(new PropertyValues());
    }

    /// <summary>A shader plus its values and keywords; new Material(m) copies everything.</summary>
    public class Material : Object
    {
        readonly PropertyValues values = new PropertyValues();
        HashSet<string> keywords = new HashSet<string>();
        public Shader shader;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags;

        public Material(Shader shader)
        {
            this.shader = shader;
            // Only _Color gets a starting value here, while a Unity material starts every property
            // at its shader's default.
            if (shader && shader.Declares(Shader.PropertyToID("_Color"))) SetColor("_Color", Color.white);
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            values.CopyFrom(source.values);
            keywords = new HashSet<string>(source.keywords);
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        /// <summary>
        /// Write-only here, while Unity's Material.color can also be read.
        /// </summary>
        public Color color { set => SetColor("_Color", value); }

        public void SetColor(string name, Color value) => values.SetColor(name, value);
        public void SetColor(int id, Color value) => values.SetColor(id, value);
        public Color GetColor(int id) => values.GetColor(id);
        public void SetFloat(int id, float value) => values.SetFloat(id, value);
        public void SetTexture(int id, Texture value) => values.SetTexture(id, value);
        public bool HasProperty(int id) => (shader && shader.Declares(id)) || values.Has(id);

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }
}
