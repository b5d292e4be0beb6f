using UnityEngine;

namespace TalbeRen.Water
{
    /// <summary>
    /// SADECE GÖRSEL EFEKT — fizikle ilgisi YOK. Objeyi dünya XZ pozisyonuna ve zamana bağlı
    /// Perlin gürültü dalgasıyla başlangıç yüksekliği etrafında aşağı yukarı oynatır; komşu objeler
    /// aynı dalgayı paylaşır.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class FakeWaveBob : MonoBehaviour
    {
        [Header("Wave (shared across neighbours)")]
        [Tooltip("World XZ direction the waves travel towards.")]
        [SerializeField] Vector2 _waveDirection = new Vector2(1f, 0f);
        [Tooltip("Distance (m) between wave crests, roughly. Larger = neighbours move more in sync.")]
        [SerializeField, Min(0.1f)] float _wavelength = 6f;
        [Tooltip("How fast the wave travels (m/s).")]
        [SerializeField, Min(0f)] float _speed = 1.5f;
        [Tooltip("Noise variation along the wave crest. 0 = straight crest lines, higher = more irregular.")]
        [SerializeField, Min(0f)] float _crestVariation = 0.15f;

        [Header("Per object")]
        [Tooltip("Max vertical offset (m) above/below the starting height.")]
        [SerializeField, Min(0f)] float _amplitude = 0.15f;

        float _baseY;

        void Awake()
        {
            // The baseline is local Y captured once. Later vertical moves are overwritten by the
            // bob.
            _baseY = transform.localPosition.y;
        }

        void Update()
        {
            // World XZ is sampled, so neighbours with equal settings read the same wave. Bobbing
            // changes only Y and never shifts the sample.
            Vector3 p = transform.position;
            var pos = new Vector2(p.x, p.z);

            // A zero-length direction falls back to +X instead of normalizing to NaN.
            Vector2 dir = _waveDirection.sqrMagnitude > 0.0001f ? _waveDirection.normalized : Vector2.right;
            var perpendicular = new Vector2(-dir.y, dir.x);

            // Crest aligned to waveDirection: advance along dir, drift a little along the perpendicular.
            float along = (Vector2.Dot(pos, dir) - _speed * Time.time) / _wavelength;
            // With zero variation, every point on a crest line gets the same height.
            float side = Vector2.Dot(pos, perpendicular) * _crestVariation / _wavelength;
            float wave = Mathf.PerlinNoise(along, side) * 2f - 1f;

            Vector3 local = transform.localPosition;
            // The noise is remapped from about 0..1 to −1..1. For example, amplitude 0.15 gives
            // ±0.15 m.
            local.y = _baseY + wave * _amplitude;
            transform.localPosition = local;
        }

        void OnDisable()
        {
            Vector3 local = transform.localPosition;
            // The object is returned to its baseline height when disabled.
            local.y = _baseY;
            transform.localPosition = local;
        }
    }
}
