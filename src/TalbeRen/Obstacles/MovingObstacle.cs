using System.Collections.Generic;
using UnityEngine;

namespace TalbeRen.Obstacles
{
    /// <summary>
    /// Hareketli engellerin ortak temeli. ObstacleSystem her ağ tick'inde TickObstacle'ı
    /// mutlak zamanla çağırır; Rigidbody kinematik ve interpolasyonludur.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public abstract class MovingObstacle : MonoBehaviour
    {
        /// <summary>
        /// Registry iterated by ObstacleSystem. OnEnable guards against duplicates and OnDisable
        /// removes the entry.
        /// </summary>
        public static readonly List<MovingObstacle> All = new List<MovingObstacle>();

        [Tooltip("Faz kaydırma (sn) — aynı tip engelleri birbirinden ayırmak için.")]
        [SerializeField] protected float _phase;

        protected Rigidbody _rb;
        protected Vector3 _origin;
        protected Quaternion _originRot;

        /// <summary>
        /// t is absolute time in seconds (tick × tick step), not a delta. The pose must come from t
        /// and _phase alone.
        /// </summary>
        public abstract void TickObstacle(float t);

        protected virtual void Awake()
        {
            _rb = GetComponent<Rigidbody>();
            _rb.isKinematic = true;     // sadece tick'te yönetilen platform
            _rb.useGravity = false;
            _rb.interpolation = RigidbodyInterpolation.Interpolate;
            _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;   // tek-collider engelleri botun içinden geçmesin
            // The origin is captured once in Awake, so later moves of the transform are not picked
            // up.
            _origin = transform.position;
            _originRot = transform.rotation;
        }

        protected virtual void OnEnable()
        {
            if (!All.Contains(this))
                All.Add(this);
        }

        protected virtual void OnDisable() => All.Remove(this);
    }
}
