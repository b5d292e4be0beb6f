/*
 * Applies one biome theme to the local scene: lighting, the water material, weather, decor and two
 * static gameplay values. Start picks the theme id from RaceState, or 0 without it, and calls
 * Apply. Apply clamps the id, records it in Current and runs the five steps in a fixed order. Only
 * the newest controller stays active: Awake retires the previous one, which destroys its weather
 * and decor objects and turns its later Apply calls into no-ops. On each call the water step
 * clones the scene's original water material, puts the clone on every water channel and destroys
 * the previous clone.
 */
using TalbeRen.Track;
using TalbeRen.Networking;
using TalbeRen.Water;
using UnityEngine;
using UnityEngine.Rendering;
namespace TalbeRen.Biomes
{
    /// <summary>
    /// Bu haritanin sahnesine secili BIYOM temasini uygular.
    /// Ortami kurar: su renkleri (Uber shader property), ambient + ana isik, hava, dekor ve oynanis degerleri.
    /// Tema RaceState.ThemeId'den okunur; yoksa Default tema (eleman 0).
    /// Bu YERELDIR — her istemci kendi sahnesine ayni temayi uygular.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BiomeController : MonoBehaviour
    {
        /// <summary>
        /// Sahnedeki aktif controller. Yeni bir controller uyaninca onceki emekliye ayrilir.
        /// </summary>
        public static BiomeController Instance { get; private set; }
        /// <summary>
        /// index = ThemeId. Eleman 0 = DEFAULT (bugunku gorunum birebir).
        /// </summary>
        [Tooltip("index = ThemeId. Eleman 0 = DEFAULT (bugunku gorunum birebir).")]
        [SerializeField] private BiomeTheme[] _themes;
        public const int DefaultThemeId = 0;
        public int ThemeCount => _themes == null ? 0 : _themes.Length;
        public int Current { get; private set; }
        /// <summary>
        /// Sahnenin ana Directional Light'i - tema rengini/acisini buna uygular.
        /// </summary>
        [Tooltip("Sahnenin ana Directional Light'i - tema rengini/acisini buna uygular.")]
        [SerializeField] private Light _sun;
        /// <summary>
        /// Biyomun sabit ruzgar KUVVETI (dunya-uzay), temadan atanir. Default {0,0,0}.
        /// </summary>
        public static Vector3 WindForce { get; private set; } = Vector3.zero;
        /// <summary>
        /// Biyomun yatay drag CARPANI, temadan atanir. Default 1.
        /// </summary>
        public static float LinearDragMul { get; private set; } = 1f;
        private static readonly int ColorShallowId = Shader.PropertyToID("_Color_Shallow");
        private static readonly int ColorDeepId = Shader.PropertyToID("_Color_Deep");
        private static readonly int FoamColorId = Shader.PropertyToID("_SurfFoam_Color");
        private static readonly int WaterDepthId = Shader.PropertyToID("_Water_Depth");
        private static readonly int Wave1HeightId = Shader.PropertyToID("_1st_Wave_Height");
        private static readonly int Wave2HeightId = Shader.PropertyToID("_2nd_Wave_Height");
        private const string EnableWaveProp = "_ENABLEWAVE";
        private Material _runtimeWaterMat;
        private Material _srcWaterMat;
        private GameObject _weatherGo;
        private GameObject _decorGo;
        private bool _retired;
        private void Awake()
        {
            // The previous controller is retired rather than destroyed here, so its weather and
            // decor disappear at once and its later Apply and OnDestroy cleanup do nothing.
            if (Instance != null && Instance != this) Instance.Retire();
            Instance = this;
        }
        private void Retire()
        {
            _retired = true;
            if (_weatherGo != null) { Destroy(_weatherGo); _weatherGo = null; }
            if (_decorGo != null) { Destroy(_decorGo); _decorGo = null; }
            // The reference is dropped without destroying the material, because the water surfaces
            // may still use it and the retired controller's OnDestroy skips cleanup.
            _runtimeWaterMat = null;
        }
        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // A retired controller has already released its objects, so it must not destroy
            // anything the new active one may still share.
            if (_retired) return;
            if (_runtimeWaterMat != null) Destroy(_runtimeWaterMat);
            if (_weatherGo != null) Destroy(_weatherGo);
            if (_decorGo != null) Destroy(_decorGo);
        }
        private void Start()
        {
            // Without a RaceState, the default theme 0 is used.
            int id = RaceState.Instance != null ? RaceState.Instance.ThemeId : DefaultThemeId;
            Apply(id);
        }
        /// <summary>
        /// Saf: clamp edilmis tema indeksi (count==0 → 0, negatif/taskin → [0,count-1]).
        /// </summary>
        public static int ClampThemeId(int id, int count)
        {
            // Examples: id 7 with 3 themes gives 2, id -1 gives 0, and any id with an empty array
            // gives 0.
            return count <= 0 ? DefaultThemeId : Mathf.Clamp(id, 0, count - 1);
        }
        public string ThemeName(int id)
        {
            if (_themes == null || _themes.Length == 0) return string.Empty;
            var t = _themes[ClampThemeId(id, _themes.Length)];
            return t != null ? t.DisplayName : string.Empty;
        }
        public void Apply(int themeId)
        {
            if (_retired) return;
            if (_themes == null || _themes.Length == 0) return;
            int id = ClampThemeId(themeId, _themes.Length);
            var t = _themes[id];
            // An empty slot in the array leaves both the scene and Current unchanged.
            if (t == null) return;
            // Current is set before the steps run because ApplyDecor builds its seed from it.
            Current = id;
            ApplyEnvironment(t);
            ApplyWater(t);
            ApplyWeather(t);
            ApplyDecor(t);
            ApplyGameplay(t);
        }
        private void ApplyEnvironment(BiomeTheme t)
        {
            RenderSettings.ambientMode = t.AmbientMode;
            // Flat mode uses a single ambient colour. Other modes only take the intensity, so the
            // theme colour is ignored for them.
            if (t.AmbientMode == AmbientMode.Flat)
                RenderSettings.ambientLight = t.AmbientColor;
            else
                RenderSettings.ambientIntensity = t.AmbientIntensity;
            if (_sun != null)
            {
                _sun.color = t.SunColor;
                _sun.intensity = t.SunIntensity;
                _sun.transform.rotation = Quaternion.Euler(t.SunEuler);
            }
            // Refreshes the environment lighting so the new ambient settings take effect.
            DynamicGI.UpdateEnvironment();
        }
        private void ApplyWater(BiomeTheme t)
        {
            var channels = WaterSystem.Channels;
            if (channels == null || channels.Count == 0) return;
            Material source = null;
            for (int i = 0; i < channels.Count; i++)
            {
                var ch = channels[i];
                if (ch != null && ch.WaterSurface != null && ch.WaterSurface.sharedMaterial != null)
                {
                    source = ch.WaterSurface.sharedMaterial;
                    break;
                }
            }
            if (source == null) return;
            // If the channels already show this controller's own clone, the remembered original is
            // reused. That way each Apply clones the untouched source and never a clone of a
            // clone.
            if (source != _runtimeWaterMat) _srcWaterMat = source;
            if (_srcWaterMat != null) source = _srcWaterMat;
            // A fresh copy on every call leaves the source material unchanged. The HasProperty
            // checks let shaders without any of these properties pass through untouched.
            var runtimeMat = new Material(source);
            if (runtimeMat.HasProperty(ColorShallowId)) runtimeMat.SetColor(ColorShallowId, t.WaterShallow);
            if (runtimeMat.HasProperty(ColorDeepId)) runtimeMat.SetColor(ColorDeepId, t.WaterDeep);
            if (runtimeMat.HasProperty(FoamColorId)) runtimeMat.SetColor(FoamColorId, t.FoamColor);
            if (runtimeMat.HasProperty(WaterDepthId)) runtimeMat.SetFloat(WaterDepthId, t.WaterDepth);
            if (runtimeMat.HasProperty(Wave1HeightId)) runtimeMat.SetFloat(Wave1HeightId, t.ShaderWaveHeight);
            if (runtimeMat.HasProperty(Wave2HeightId)) runtimeMat.SetFloat(Wave2HeightId, t.ShaderWaveHeight);
            // The toggle property and the shader keyword are set together so the material value
            // and the compiled variant agree.
            if (runtimeMat.HasProperty(EnableWaveProp))
            {
                runtimeMat.SetFloat(EnableWaveProp, t.ShaderWavesOn ? 1f : 0f);
                if (t.ShaderWavesOn) runtimeMat.EnableKeyword(EnableWaveProp); else runtimeMat.DisableKeyword(EnableWaveProp);
            }
            for (int i = 0; i < channels.Count; i++)
            {
                var ch = channels[i];
                if (ch != null && ch.WaterSurface != null) ch.WaterSurface.sharedMaterial = runtimeMat;
            }
            // The previous clone is destroyed only after every channel points at the new one.
            if (_runtimeWaterMat != null && _runtimeWaterMat != runtimeMat) Destroy(_runtimeWaterMat);
            _runtimeWaterMat = runtimeMat;
        }
        private void ApplyWeather(BiomeTheme t)
        {
            if (_weatherGo != null) { Destroy(_weatherGo); _weatherGo = null; }
            // A prefab takes priority over the procedural kind. With neither set, no weather
            // object exists.
            if (t.WeatherPrefab != null) _weatherGo = BiomeWeather.BuildPrefab(t.WeatherPrefab, 8f);
            else if (t.Weather != WeatherKind.None)
                _weatherGo = BiomeWeather.Build(t.Weather, t.WeatherColor, t.WeatherRate, t.Wind);
        }
        private void ApplyDecor(BiomeTheme t)
        {
            if (_decorGo != null) { Destroy(_decorGo); _decorGo = null; }
            if (t.Decor == DecorKind.None || t.DecorCount <= 0) return;
            int mapIndex = LevelBuilder.Instance != null ? LevelBuilder.Instance.CurrentMap : 0;
            // The same theme and map give the same seed, so each client builds the same decor.
            // Example: theme 2 on map 1 gives 2*997 + 1*131 + 12345 = 14470.
            int seed = Current * 997 + mapIndex * 131 + 12345;
            _decorGo = BiomeDecor.Build(t.Decor, t.DecorCount, t.DecorTint,
                t.DecorInnerRadius, t.DecorOuterRadius, seed);
        }
        private static void ApplyGameplay(BiomeTheme t)
        {
            // These are static and are not reset on destroy, so the last applied theme's values
            // stay in effect until the next Apply.
            WindForce = t.WindForce;
            LinearDragMul = t.LinearDragMul;
        }
    }
}
