/*
 * Moves a pooled bomb visual along a time-driven arc. BeginFlight stores the launch and landing
 * data and places the bomb at once; each later Tick recomputes its position and spin from the
 * absolute time alone, so a late or skipped tick just jumps to the right point.
 */
using UnityEngine;

namespace TalbeRen.Obstacles.Physics
{
    /// <summary>
    /// Havuzlanan (<see cref="ObstaclePool{T}"/>) bomba görsel bileşeni. Basit parabolik arc:
    /// XZ doğrusal, Y için (4*h*t*(1-t)) tepe-eğrisi. BombArena tarafından update edilir.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BombProjectile : MonoBehaviour
    {
        // Havuzdan alındığında BombArena tarafından atanır.
        public ObstaclePool<BombProjectile> OwnerPool { get; set; }

        Vector3 _launchPos, _targetPos;
        float _launchTime, _landTime;
        float _arcHeight, _spinDegPerSec;

        public void BeginFlight(Vector3 launchPos, Vector3 targetPos, float launchTime, float landTime,
            float arcHeight, float spinDegPerSec)
        {
            _launchPos    = launchPos;
            _targetPos    = targetPos;
            _launchTime   = launchTime;
            // Keeps the flight at least 0.01 s long, so the progress division in Tick stays valid.
            _landTime     = Mathf.Max(landTime, launchTime + 0.01f);
            _arcHeight    = arcHeight;
            _spinDegPerSec = spinDegPerSec;
            Tick(launchTime);
        }

        public void Tick(float time)
        {
            float dur = _landTime - _launchTime;
            // Flight progress from 0 to 1, clamped so times before launch or after landing pin to
            // the endpoints.
            float t = dur > 1e-4f ? Mathf.Clamp01((time - _launchTime) / dur) : 1f;
            Vector3 base_ = Vector3.Lerp(_launchPos, _targetPos, t);
            // The arc height is zero at both ends and peaks at t = 0.5, where it is 4·h·0.25 = h.
            float y = 4f * _arcHeight * t * (1f - t);
            transform.position = base_ + Vector3.up * y;

            Vector3 dir = _targetPos - _launchPos;
            Quaternion facing = dir.sqrMagnitude > 1e-4f
                ? Quaternion.LookRotation(dir.normalized, Vector3.up)
                : Quaternion.identity;
            float spin = _spinDegPerSec * (time - _launchTime);
            // The bomb faces its horizontal travel direction, then spins about its local X axis in
            // proportion to elapsed time.
            transform.rotation = facing * Quaternion.Euler(spin, 0f, 0f);
        }
    }
}
