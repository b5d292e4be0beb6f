// Stand-in for UnityEngine Material, Shader and MaterialPropertyBlock: placeholder shaders found by name, materials and property blocks that keep every value set on them; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        internal static readonly Dictionary<int, object> globals = new Dictionary<int, object>();
        // The properties a placeholder shader answers for: the common ones of the built-in and pipeline shaders.
        static readonly string[] common = { "_Color", "_BaseColor", "_MainTex", "_BaseMap", "_EmissionColor", "_Cutoff", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull" };

        static Shader() { StandInPlayer.OnReset += () => { globals.Clear(); }; }

        internal Shader(string name) { this.name = name; }

        public int maximumLOD { get; set; } = -1;
        public bool isSupported => true;

        public static Shader Find(string name)
        {
            if (name == null) return null;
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
        public int FindPropertyIndex(string propertyName) => Has(PropertyToID(propertyName)) ? Array.IndexOf(common, propertyName) : -1;

        public static void SetGlobalFloat(string name, float value) => globals[PropertyToID(name)] = value;
        public static void SetGlobalFloat(int id, float value) => globals[id] = value;
        public static void SetGlobalInt(string name, int value) => globals[PropertyToID(name)] = (float)value;
        public static void SetGlobalInt(int id, int value) => globals[id] = (float)value;
        public static void SetGlobalColor(string name, Color value) => globals[PropertyToID(name)] = value;
        public static void SetGlobalColor(int id, Color value) => globals[id] = value;
        public static void SetGlobalVector(string name, Vector4 value) => globals[PropertyToID(name)] = value;
        public static void SetGlobalVector(int id, Vector4 value) => globals[id] = value;
        public static void SetGlobalTexture(string name, Texture value) => globals[PropertyToID(name)] = value;
        public static void SetGlobalTexture(int id, Texture value) => globals[id] = value;
        public static void SetGlobalMatrix(int id, Matrix4x4 value) => globals[id] = value;
        public static void SetGlobalVectorArray(string name, Vector4[] values) => globals[PropertyToID(name)] = (Vector4[])values.Clone();
        public static void SetGlobalVectorArray(int id, Vector4[] values) => globals[id] = (Vector4[])values.Clone();
        public static void SetGlobalVectorArray(int id, List<Vector4> values) => globals[id] = values.ToArray();
        public static void SetGlobalFloatArray(int id, float[] values) => globals[id] = (float[])values.Clone();
        public static float GetGlobalFloat(int id) => globals.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
        public static int GetGlobalInt(int id) => (int)GetGlobalFloat(id);
        public static int GetGlobalInt(string name) => (int)GetGlobalFloat(PropertyToID(name));
        public static Vector4 GetGlobalVector(int id) => globals.TryGetValue(id, out var v) && v is Vector4 f ? f : Vector4.zero;
        public static Color GetGlobalColor(int id) => globals.TryGetValue(id, out var v) && v is Color c ? c : default;
        public static void EnableKeyword(string keyword) => globals[PropertyToID("keyword:" + keyword)] = true;
        public static void DisableKeyword(string keyword) => globals.Remove(PropertyToID("keyword:" + keyword));
        public static bool IsKeywordEnabled(string keyword) => globals.ContainsKey(PropertyToID("keyword:" + keyword));
    }

    // The values a material or property block holds, by property id.
    [Serializable]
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

        PropertySheet sheet = new PropertySheet();
        HashSet<string> keywords = new HashSet<string>();
        Shader m_Shader;
        int m_RenderQueue = -1;

        public Material(Shader shader) { m_Shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            m_Shader = source.m_Shader; name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get => m_Shader; set => m_Shader = value; }
        public int renderQueue { get => m_RenderQueue; set => m_RenderQueue = value; }
        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public string[] shaderKeywords { get { var a = new string[keywords.Count]; keywords.CopyTo(a); return a; } set { keywords = new HashSet<string>(value ?? new string[0]); } }

        // `color` and `mainTexture` are the main colour and texture of the pipeline's shaders (_BaseColor/_BaseMap), else of the built-in ones.
        public Color color
        {
            get => sheet.values.ContainsKey(BaseColorId) ? GetColor(BaseColorId) : GetColor(ColorId);
            set { SetColor(ColorId, value); SetColor(BaseColorId, value); }
        }
        public Texture mainTexture
        {
            get => GetTexture(sheet.values.ContainsKey(BaseMapId) ? BaseMapId : MainTexId);
            set { SetTexture(MainTexId, value); SetTexture(BaseMapId, value); }
        }
        public Vector2 mainTextureScale { get => GetTextureScale(MainTexId); set => SetTextureScale(MainTexId, value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset(MainTexId); set => SetTextureOffset(MainTexId, value); }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int id) => sheet.values.ContainsKey(id) || (m_Shader != null && m_Shader.Has(id));

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => sheet.values[id] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => sheet.values.TryGetValue(id, out var v) ? (v is Color c ? c : v is Vector4 w ? (Color)w : default) : (m_Shader != null && m_Shader.Has(id) ? Color.white : default);

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int id, Vector4 value) => sheet.values[id] = value;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int id) => sheet.values.TryGetValue(id, out var v) ? (v is Vector4 w ? w : v is Color c ? (Vector4)c : default) : default;

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => sheet.values[id] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => sheet.Get(id, 0f);
        public void SetInt(string name, int value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetInt(int id, int value) => SetFloat(id, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int id) => (int)GetFloat(id);
        public void SetInteger(string name, int value) => SetFloat(name, value);
        public void SetInteger(int id, int value) => SetFloat(id, value);
        public int GetInteger(string name) => (int)GetFloat(name);
        public void SetFloatArray(string name, float[] values) => sheet.values[Shader.PropertyToID(name)] = (float[])values.Clone();
        public void SetVectorArray(string name, Vector4[] values) => sheet.values[Shader.PropertyToID(name)] = (Vector4[])values.Clone();
        public void SetMatrix(string name, Matrix4x4 value) => sheet.values[Shader.PropertyToID(name)] = value;
        public void SetMatrix(int id, Matrix4x4 value) => sheet.values[id] = value;

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => sheet.values[id] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => sheet.Get<Texture>(id, null);
        public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);
        public void SetTextureScale(int id, Vector2 value) { var st = TexST(id); sheet.values[TexSTId(id)] = new Vector4(value.x, value.y, st.z, st.w); }
        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));
        public Vector2 GetTextureScale(int id) { var st = TexST(id); return new Vector2(st.x, st.y); }
        public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);
        public void SetTextureOffset(int id, Vector2 value) { var st = TexST(id); sheet.values[TexSTId(id)] = new Vector4(st.x, st.y, value.x, value.y); }
        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));
        public Vector2 GetTextureOffset(int id) { var st = TexST(id); return new Vector2(st.z, st.w); }
        static int TexSTId(int id) => Shader.PropertyToID("st:" + id);
        Vector4 TexST(int id) => sheet.Get(TexSTId(id), new Vector4(1f, 1f, 0f, 0f));

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void SetKeyword(string keyword, bool value) { if (value) keywords.Add(keyword); else keywords.Remove(keyword); }

        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => tags.TryGetValue(tag, out var v) ? v : defaultValue;
        public void SetShaderPassEnabled(string passName, bool enabled) { }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            sheet.CopyFrom(mat.sheet);
            keywords = new HashSet<string>(mat.keywords);
            m_RenderQueue = mat.m_RenderQueue;
        }
    }

    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public sealed class MaterialPropertyBlock
    {
        readonly PropertySheet sheet = new PropertySheet();
        internal PropertySheet Sheet => sheet;
        public bool isEmpty => sheet.values.Count == 0;
        public void Clear() => sheet.values.Clear();
        public bool HasProperty(int id) => sheet.values.ContainsKey(id);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => sheet.values[id] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => sheet.Get(id, default(Color));
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => sheet.values[id] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => sheet.Get(id, 0f);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int id, int value) => SetFloat(id, value);
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int id, Vector4 value) => sheet.values[id] = value;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int id) => sheet.Get(id, default(Vector4));
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => sheet.values[id] = value;
        public Texture GetTexture(int id) => sheet.Get<Texture>(id, null);
        public void SetMatrix(string name, Matrix4x4 value) => SetMatrix(Shader.PropertyToID(name), value);
        public void SetMatrix(int id, Matrix4x4 value) => sheet.values[id] = value;
        public Matrix4x4 GetMatrix(int id) => sheet.Get(id, Matrix4x4.identity);
        public void SetVectorArray(string name, Vector4[] values) => sheet.values[Shader.PropertyToID(name)] = (Vector4[])values.Clone();
        public void SetVectorArray(int id, Vector4[] values) => sheet.values[id] = (Vector4[])values.Clone();
        public void SetFloatArray(int id, float[] values) => sheet.values[id] = (float[])values.Clone();
    }
}
