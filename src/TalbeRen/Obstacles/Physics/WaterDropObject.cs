using UnityEngine;

namespace TalbeRen.Obstacles.Physics
{
    /// <summary>
    /// Su/fıçı düşürme vuruşu için düşen nesne — saf görsel. Yüksekten aşağı
    /// düşerken döner. Zamanı kendisi saymaz: <c>Tick</c>'e her kare t verilir
    /// ve nesne yalnızca okunabilirlik için buna göre çizilir.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WaterDropObject : MonoBehaviour
    {
        public ObstaclePool<WaterDropObject> OwnerPool { get; set; }

        /// <summary>
        /// Düşüş sırasındaki salınım (tumble) hızı (derece/sn) — SADECE görsel
        /// okunabilirlik, zamanlamayı ETKİLEMEZ (bkz. BombProjectile._spinDegPerSec
        /// ile aynı felsefe). Prefab'a özeldir: her düşen-nesne varyantı
        /// (taş/fıçı/...) kendi doğal dönüş hissini burada ayarlar.
        /// </summary>
        [Tooltip("Düşüş sırasındaki salınım (tumble) hızı (derece/sn) — SADECE görsel okunabilirlik, zamanlamayı ETKİLEMEZ (bkz. BombProjectile._spinDegPerSec ile aynı felsefe). Prefab'a özeldir: her düşen-nesne varyantı (taş/fıçı/...) kendi doğal dönüş hissini burada ayarlar.")]
        [SerializeField, Min(0f)] private float _tumbleSpeedDegPerSec = 120f;

        private Vector3 _startPos, _targetPos;
        private float _startTime, _landTime;

        public void BeginFall(Vector3 startPos, Vector3 targetPos, float startTime, float landTime)
        {
            _startPos = startPos;
            _targetPos = targetPos;
            _startTime = startTime;
            // Land time is forced at least 0.01 s after start, so the fall span is never zero or
            // negative.
            _landTime = Mathf.Max(landTime, startTime + 0.01f);
            // Draws the start pose at once, so the first frame never shows the object where it was
            // last left.
            Tick(startTime);
        }

        public void Tick(float time)
        {
            float span = _landTime - _startTime;
            float p = span > 0.0001f ? Mathf.Clamp01((time - _startTime) / span) : 1f;
            float eased = p * p; // hızlanan düşüş hissi
            // With eased = p², at half the fall time only a quarter of the height has been
            // covered.
            float y = Mathf.Lerp(_startPos.y, _targetPos.y, eased);
            // X and Z always come from the target, so only the height moves and the start X/Z is
            // ignored.
            transform.position = new Vector3(_targetPos.x, y, _targetPos.z);

            // Spin is not clamped to the fall span and keeps growing for as long as Tick is
            // called.
            float spin = _tumbleSpeedDegPerSec * (time - _startTime);
            transform.rotation = Quaternion.Euler(spin, spin * 0.6f, 0f);
        }
    }
}
