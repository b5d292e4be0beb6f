/*
 * Marks a place where a pickup appears and carries its settings: the respawn delay, the effects
 * allowed there, and a numeric spawn id. Allowed falls back to a shared list of five effects when
 * nothing is set. Configure assigns the id, and in the editor a wire sphere with an up line shows
 * the spot.
 */
using TalbeRen.Obstacles;
using UnityEngine;

namespace TalbeRen.Obstacles
{
    /// <summary>
    /// Pickup (buff/nerf) spawn noktası. Toplandıktan <see cref="RespawnSeconds"/> sonra tekrar belirir;
    /// çıkabilecek efektler <see cref="Allowed"/> listesiyle KISITLANABİLİR (boş = varsayılan tüm buff/nerf).
    /// </summary>
    public class PickupSpawnPoint : MonoBehaviour
    {
        [Tooltip("Toplandıktan kaç saniye sonra tekrar (yeni efektle) belirir.")]
        [SerializeField, Min(1f)] private float _respawnSeconds = 8f;
        [Tooltip("Bu noktada ÇIKABİLECEK efektler (boş = varsayılan tüm buff/nerf).")]
        [SerializeField] private PickupEffectType[] _allowed;
        [Tooltip("LevelBuilder deterministik sırayla atar. -1 = atanmamış (fallback: hep görünür).")]
        [SerializeField] private int _spawnId = -1;

        /// <summary>
        /// Leaves out SpeedBoost and Slow, so those appear only if listed explicitly in _allowed.
        /// </summary>
        private static readonly PickupEffectType[] DefaultAll =
        {
            PickupEffectType.GasBoost, PickupEffectType.GasNerf, PickupEffectType.MassHeavy,
            PickupEffectType.MassLight, PickupEffectType.Plank
        };

        /// <summary>
        /// A null array and an empty array both fall back to DefaultAll.
        /// </summary>
        public PickupEffectType[] Allowed => _allowed != null && _allowed.Length > 0 ? _allowed : DefaultAll;
        public float RespawnSeconds => _respawnSeconds;
        public int SpawnId => _spawnId;

        /// <summary>
        /// A negative id is what RandomPickup reads as unassigned, and it then keeps the pickup
        /// always visible.
        /// </summary>
        public void Configure(int id) => _spawnId = id;

        private void OnDrawGizmos()
        {
            Gizmos.color = new Color(1f, 0.85f, 0.2f, 0.9f);
            Gizmos.DrawWireSphere(transform.position, 0.6f);
            Gizmos.DrawLine(transform.position, transform.position + transform.up * 1.2f);
        }
    }
}
