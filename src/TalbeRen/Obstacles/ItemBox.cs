/*
 * A trigger pickup that gives a server-side boat a speed boost and reports the pickup to the race
 * state by box id. Every peer polls the race state each frame. When the box's availability
 * changes, it hides or shows the visuals and the collider, so a taken box can't be hit again until
 * it returns.
 */
using TalbeRen.Boats;
using UnityEngine;

namespace TalbeRen.Obstacles
{
    /// <summary>
    /// Item kutusu. İçinden geçen bota boost verir; alındıktan sonra RaceState üzerinden
    /// _respawnSeconds boyunca tüm peer'larda gizlenir.
    /// </summary>
    public class ItemBox : FieldObstacle
    {
        [SerializeField] private ItemType _itemType;
        [SerializeField, Min(0.1f)] private float _boostSeconds = 2.5f;
        [SerializeField, Min(0.1f)] private float _respawnSeconds = 6f;
        [SerializeField] private int _boxId = -1;
        [Tooltip("Gizlenecek görsel kök (boşsa bu GameObject'in tüm alt Renderer'ları kullanılır).")]
        [SerializeField] private GameObject _visualRoot;

        private bool _visibleCached = true;
        private Collider _collider;

        public void Configure(int boxId) => _boxId = boxId;

        private void Awake()
        {
            _collider = GetComponent<Collider>();
        }

        private void Update()
        {
            // Görsel tüm peerlarda aynı cooldown'u izlesin diye her frame basit kontrol.
            bool available = IsAvailable();
            // Visuals are touched only when availability changes, not every frame.
            if (available == _visibleCached)
                return;
            _visibleCached = available;
            if (_visualRoot != null)
                _visualRoot.SetActive(available);
            else
                foreach (var r in GetComponentsInChildren<Renderer>(true))
                    r.enabled = available;
            if (_collider != null) _collider.enabled = available;
        }

        private bool IsAvailable()
        {
            // A negative id means the box is not tracked and is always available.
            if (_boxId < 0) return true;
            var rs = Networking.RaceState.Instance;
            // Without a race state the box counts as available.
            return rs == null || rs.IsItemBoxAvailable(_boxId);
        }

        private void OnTriggerEnter(Collider other)
        {
            var boat = HostBoat(other);
            // HostBoat returns null unless the boat is server-initialized, so pickups run only on
            // the server.
            if (boat == null || !IsAvailable() || BodyOf(boat) == null)
                return;
            if (_itemType == ItemType.SpeedBoost)
                boat.ApplySpeedBoost(_boostSeconds);
            // The boost is given even when the id is negative, but the pickup is only recorded for
            // a tracked id.
            if (_boxId >= 0)
                Networking.RaceState.Instance?.PickUpItemBox(_boxId, _respawnSeconds);
        }
    }
}
