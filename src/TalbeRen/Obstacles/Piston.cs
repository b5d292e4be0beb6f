/*
 * Drives an obstacle back and forth along one axis on a sine cycle. Configure normalizes the axis
 * and keeps the period at least 0.2 s, so the division in TickObstacle stays finite.
 */
using UnityEngine;

namespace TalbeRen.Obstacles
{
    /// <summary>
    /// Piston: eksen boyunca ileri-geri sinüs döngüsü.
    /// </summary>
    public class Piston : MovingObstacle
    {
        [SerializeField] private Vector3 _axis = Vector3.right;
        [SerializeField] private float _travel = 6f;
        [SerializeField] private float _period = 3f;

        public void Configure(Vector3 axis, float travel, float period, float phase)
        {
            _axis = axis.normalized;
            _travel = travel;
            _period = Mathf.Max(0.2f, period);
            _phase = phase;
        }

        public override void TickObstacle(float t)
        {
            // With period 3, phase 0 and travel 6, t = 0.75 gives sin(π/2) = 1, the full +6 m; t =
            // 2.25 gives −6 m.
            float a = Mathf.Sin((t + _phase) * Mathf.PI * 2f / _period);
            _rb.MovePosition(_origin + _axis * (a * _travel));
        }
    }
}
