using UnityEngine;

namespace TalbeRen.Obstacles
{
    /// <summary>
    /// Yatay (Y ekseninde) sabit hızla dönen kol.
    /// </summary>
    public class RotorArm : MovingObstacle
    {
        [SerializeField] private float _degPerSec = 70f;

        public void Configure(float degPerSec, float phase)
        {
            _degPerSec = degPerSec;
            _phase = phase;
        }

        public override void TickObstacle(float t)
        {
            // Phase is in seconds, not degrees. At 70 °/s, phase 1 turns the arm 70°. When t +
            // phase = 2, the arm is at 140° about Y from _originRot.
            float angle = (t + _phase) * _degPerSec;
            _rb.MoveRotation(_originRot * Quaternion.Euler(0f, angle, 0f));
        }
    }
}
