/*
 * Holds the data for one biome as an editable asset: water shader values, ambient and sun
 * lighting, weather, decor and two gameplay physics values. BiomeController reads it only through
 * the read-only properties. It copies the values into scene settings, its own water material clone
 * and its static gameplay fields, so the asset itself is not changed.
 */
using UnityEngine;
using UnityEngine.Rendering;
namespace TalbeRen.Biomes
{
    /// <summary>
    /// Tek biyom temasi: su, isik, hava, dekor ve oynanis fizigi verisi.
    /// </summary>
    [CreateAssetMenu(menuName = "TalbeRen/Biome Theme", fileName = "BiomeTheme")]
    public sealed class BiomeTheme : ScriptableObject
    {
        /// <summary>
        /// When set, this prefab is used for weather instead of the procedural kind below.
        /// </summary>
        [Tooltip("Opsiyonel GERCEK hava VFX prefabi (paketlerden, or. AllIn1 Air Column/Blue Tornado). " +
                 "ATANIRSA prosedurel yagmur/kar/toz YERINE bu kullanilir (kamerayi takip eder). Bos = prosedurel.")]
        [SerializeField] private GameObject _weatherPrefab;
        /// <summary>
        /// Returns the serialized name field unchanged.
        /// </summary>
        public string DisplayName => _displayNameFallback;

        [Header("Ad")]
        [SerializeField] private string _displayNameFallback = "Theme";

        [Header("Su (Uber shader props)")]
        [ColorUsage(true, true)] [SerializeField] private Color _waterShallow = new Color(0.2f, 0.6f, 0.7f, 1f);
        [ColorUsage(true, true)] [SerializeField] private Color _waterDeep = new Color(0f, 0.4f, 0.5f, 1f);
        [ColorUsage(true, true)] [SerializeField] private Color _foamColor = Color.white;
        [SerializeField] private float _waterDepth = 1f;
        /// <summary>
        /// Written to both wave height properties of the water shader.
        /// </summary>
        [SerializeField] private float _shaderWaveHeight = 0.1f;
        /// <summary>
        /// Sets both the wave toggle property and the matching shader keyword.
        /// </summary>
        [SerializeField] private bool _shaderWavesOn = true;

        public Color WaterShallow => _waterShallow;
        public Color WaterDeep => _waterDeep;
        public Color FoamColor => _foamColor;
        public float WaterDepth => _waterDepth;
        public float ShaderWaveHeight => _shaderWaveHeight;
        public bool ShaderWavesOn => _shaderWavesOn;

        [Header("Ortam isigi")]
        [SerializeField] private AmbientMode _ambientMode;
        [SerializeField] private Color _ambientColor = new Color(0.5f, 0.5f, 0.5f, 1f);       // Flat
        [SerializeField] private float _ambientIntensity = 1f;                                // Trilight/Skybox

        public AmbientMode AmbientMode => _ambientMode;
        public Color AmbientColor => _ambientColor;
        public float AmbientIntensity => _ambientIntensity;

        [Header("Ana isik (Directional)")]
        [ColorUsage(false, true)] [SerializeField] private Color _sunColor = Color.white;
        [SerializeField] private float _sunIntensity = 1f;
        /// <summary>
        /// Converted with Quaternion.Euler into the sun's rotation. A positive x angle tilts the
        /// light downward.
        /// </summary>
        [SerializeField] private Vector3 _sunEuler = new Vector3(50f, -30f, 0f);              // sun.transform.rotation = Euler

        public Color SunColor => _sunColor;
        public float SunIntensity => _sunIntensity;
        public Vector3 SunEuler => _sunEuler;

        [Header("Hava")]
        [SerializeField] private WeatherKind _weather = WeatherKind.None;
        [ColorUsage(true, true)] [SerializeField] private Color _weatherColor = new Color(1f, 1f, 1f, 0.5f);
        /// <summary>
        /// Emission rate in particles per second for procedural weather. It is ignored when a
        /// prefab is set.
        /// </summary>
        [SerializeField] private float _weatherRate = 600f;
        /// <summary>
        /// Ruzgar (dunya-uzay) — hava partikul suruklemesi + bot itisi.
        /// </summary>
        [Tooltip("Ruzgar (dunya-uzay) — hava partikul suruklemesi + bot itisi.")]
        [SerializeField] private Vector3 _wind = Vector3.zero;
        public WeatherKind Weather => _weather;
        public Color WeatherColor => _weatherColor;
        public float WeatherRate => _weatherRate;
        /// <summary>
        /// BiomeController passes this only to procedural weather. Its static WindForce is copied
        /// from the separate WindForce value below.
        /// </summary>
        public Vector3 Wind => _wind;
        public GameObject WeatherPrefab => _weatherPrefab;

        [Header("Dekor")]
        [SerializeField] private DecorKind _decor = DecorKind.None;
        /// <summary>
        /// A count of 0, the default, builds no decor even when a kind is chosen.
        /// </summary>
        [SerializeField] private int _decorCount = 0;
        [ColorUsage(false, false)] [SerializeField] private Color _decorTint = new Color(0.25f, 0.50f, 0.20f, 1f);
        /// <summary>
        /// Radii of the ring around the world origin, in world units, where decor is scattered.
        /// </summary>
        [SerializeField] private float _decorInnerRadius = 55f;
        [SerializeField] private float _decorOuterRadius = 160f;
        public DecorKind Decor => _decor;
        public int DecorCount => _decorCount;
        public Color DecorTint => _decorTint;
        public float DecorInnerRadius => _decorInnerRadius;
        public float DecorOuterRadius => _decorOuterRadius;
        /// <summary>
        /// Sabit ruzgar KUVVETI (dunya-uzay, ivme) — bot itisi. Host-only. 0 = itis yok.
        /// </summary>
        [Header("Oynanis fizigi — Default NOTR")]
        [Tooltip("Sabit ruzgar KUVVETI (dunya-uzay, ivme) — bot itisi. Host-only. 0 = itis yok.")]
        [SerializeField] private Vector3 _windForce = Vector3.zero;

        /// <summary>
        /// Yatay drag CARPANI. 1 = degismez, &gt;1 = yapiskan/yavas (batalik). Host-only.
        /// </summary>
        [Tooltip("Yatay drag CARPANI. 1 = degismez, >1 = yapiskan/yavas (batalik). Host-only.")]
        [SerializeField] private float _linearDragMul = 1f;

        /// <summary>
        /// Copied into BiomeController's static WindForce and LinearDragMul on every Apply.
        /// </summary>
        public Vector3 WindForce => _windForce;
        public float LinearDragMul => _linearDragMul;
    }
}
