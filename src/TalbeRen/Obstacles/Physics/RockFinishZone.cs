using UnityEngine;

namespace TalbeRen.Obstacles.Physics
{
    /// <summary>
    /// RockRamp'in bitiş tetikleyicisi: tetikleyici alanına giren kayayı üstteki
    /// <see cref="RockRamp"/>'e bildirir, rampa da kayayı havuzuna iade eder.
    ///
    /// Bu component'ın GameObject'inin üzerinde bir <c>Collider</c>
    /// (<c>isTrigger = true</c> olarak işaretlenmiş) bulunmalı.
    /// </summary>
    [RequireComponent(typeof(Collider))]
    [DisallowMultipleComponent]
    public sealed class RockFinishZone : MonoBehaviour
    {
        private RockRamp _ramp;

        private void Awake()
        {
            // Searches this object first, then its parents, and the nearest RockRamp owns the
            // zone. Without one, every trigger entry is ignored.
            _ramp = GetComponentInParent<RockRamp>();
            if (_ramp == null)
            {
                Debug.LogWarning($"[RockFinishZone] '{name}' bir RockRamp'in altında değil — bitiş tetikleyicisi devre dışı.");
            }

            Collider c = GetComponent<Collider>();
            if (c != null && !c.isTrigger)
            {
                Debug.LogWarning($"[RockFinishZone] '{name}' collider'ı isTrigger=false — tetikleyici çalışmaz, Inspector'da işaretleyin.");
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            if (_ramp == null || other == null) return;

            // Bir kaya bazen kendi çocuk collider'ı üzerinden çarpışır — üst Rock bileşenine çöz.
            Rock rock = other.GetComponentInParent<Rock>();
            if (rock == null) return;

            _ramp.OnRockReachedFinish(rock);
        }

        private void OnDrawGizmosSelected()
        {
            Collider c = GetComponent<Collider>();
            Color prev = Gizmos.color;
            Gizmos.color = new Color(1f, 0.9f, 0.1f, 0.55f);
            // Only a BoxCollider is drawn to its shape. The matrix makes center and size local,
            // and it is reset so later gizmos stay in world space.
            if (c is BoxCollider b)
            {
                Gizmos.matrix = transform.localToWorldMatrix;
                Gizmos.DrawCube(b.center, b.size);
                Gizmos.matrix = Matrix4x4.identity;
            }
            else
            {
                // Any other collider gets a fixed 1-unit marker that does not follow its real
                // shape.
                Gizmos.DrawWireSphere(transform.position, 1f);
            }

            Gizmos.color = prev;
        }
    }
}
