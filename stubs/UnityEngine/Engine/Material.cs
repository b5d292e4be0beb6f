// Stand-in for UnityEngine Material, Shader and MaterialPropertyBlock: placeholder shaders found by name, materials and property blocks that keep every value set on them; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly Dictionary<int, object> globals = new Dictionary<int, object>();
        // The properties a placeholder shader answers for: the common ones of the built-in and pipeline shaders.
        static readonly string[] common = { "_Color", "_BaseColor", "_MainTex", "_BaseMap", "_EmissionColor", "_Cutoff", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull" };

        static Shader() { StandInPlayer.OnReset += () => globals.Clear(); }

        internal Shader(string name) { this.name = name; }

        public static Shader Find(string name)
        {
            if (name == null) return null;
            // Any name gives a shader here, made on first request and kept for later calls;
            // Unity's Shader.Find returns null when no shader of that name is available.
            if (!found.TryGetValue(name, out var shader) || !shader) found[name] = shader = new Shader(name);
            return shader;
        }

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }

        internal bool Has(int id) { foreach (var n in common) if (PropertyToID(n) == id) return true; return false; }

        public static void SetGlobalInt(int id, int value) => globals[id] = (float)value;
        public static void SetGlobalVectorArray(int id, Vector4[] values) => globals[id] = (Vector4[])values.Clone();
    }

    // The values a material or property block holds, by property id.
    internal class PropertySheet
    {
        public Dictionary<int, object> values = new Dictionary<int, object>();
        public T Get<T>(int id, T fallback) => values.TryGetValue(id, out var v) && v is T t ? t : fallback;
        public void CopyFrom(PropertySheet other) { values = new Dictionary<int, object>(other.values); }
    }

    public class Material : Object
    {
        static readonly int ColorId = Shader.PropertyToID("_Color"), BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int MainTexId = Shader.PropertyToID("_MainTex"), BaseMapId = Shader.PropertyToID("_BaseMap");

        readonly PropertySheet sheet = new PropertySheet();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            sheet.CopyFrom(source.sheet);
            keywords.UnionWith(source.keywords);
            foreach (var t in source.tags) tags[t.Key] = t.Value;
        }

        public Shader shader { get; set; }
        /// <summary>
        /// Reads -1 in this stub until something is set; Unity reads back the shader's own queue
        /// when the material has none of its own.
        /// </summary>
        public int renderQueue { get; set; } = -1;
        public bool enableInstancing { get; set; }

        // `color` and `mainTexture` are the main colour and texture of the pipeline's shaders (_BaseColor/_BaseMap), else of the built-in ones.
        public Color color
        {
            get => GetColor(sheet.values.ContainsKey(BaseColorId) ? BaseColorId : ColorId);
            set { SetColor(ColorId, value); SetColor(BaseColorId, value); }
        }
        public Texture mainTexture
        {
            get => sheet.Get<Texture>(sheet.values.ContainsKey(BaseMapId) ? BaseMapId : MainTexId, null);
            set { SetTexture(MainTexId, value); SetTexture(BaseMapId, value); }
        }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// In this stub, any id a value was stored under counts as a property, even one the shader
        /// lacks; Unity's HasProperty answers only from the shader's own properties.
        /// </summary>
        public bool HasProperty(int id) => sheet.values.ContainsKey(id) || (shader != null && shader.Has(id));

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => sheet.values[id] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        // A colour the placeholder shader has but nobody set reads as white, as a shader's default colour does.
        public Color GetColor(int id) => sheet.values.TryGetValue(id, out var v) && v is Color c ? c : (shader != null && shader.Has(id) ? Color.white : default);

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => sheet.values[id] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => sheet.Get(id, 0f);

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => sheet.values[id] = value;

        // The tiling and offset of a texture property are kept as one vector (scale x, y, offset x, y), as the shaders read them.
        public void SetTextureOffset(int nameID, Vector2 value)
        {
            int id = Shader.PropertyToID("_ST#" + nameID);
            var st = sheet.Get(id, new Vector4(1f, 1f, 0f, 0f));
            sheet.values[id] = new Vector4(st.x, st.y, value.x, value.y);
        }

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertySheet Sheet = new PropertySheet();
        public void Clear() => Sheet.values.Clear();
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => Sheet.values[id] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => Sheet.values[id] = value;
        public void SetTexture(int id, Texture value) => Sheet.values[id] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int id, Vector4 value) => Sheet.values[id] = value;
        public void SetMatrix(int id, Matrix4x4 value) => Sheet.values[id] = value;
        public void SetVectorArray(string name, Vector4[] values) => Sheet.values[Shader.PropertyToID(name)] = (Vector4[])values.Clone();
    }
}
