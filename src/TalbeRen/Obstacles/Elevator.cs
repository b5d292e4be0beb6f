/*
 * Moves a kinematic cabin on the server toward a world end point, set through SetEndPoint, once a
 * boat is inside the boarding collider, and opens a door child when it arrives. The open state is
 * a SyncVar, so every peer slides the door locally in Update. Obstacles entering the cabin's
 * trigger have their colliders disabled and fade out over _fadeSeconds. They are then despawned on
 * the server, or deactivated if they have no NetworkObject, and a set of objects being cleared
 * stops the same one from starting twice.
 */
using FishNet.Object;
using FishNet.Object.Synchronizing;
using TalbeRen.Boats;
using TalbeRen.Obstacles.Physics;
using TalbeRen.Track;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TalbeRen.Obstacles
{
    /// <summary>
    /// Asansör: bir tekne binme alanına girince sunucu kabini bitiş noktasına taşır; varınca
    /// kabinin içindeki kapı (child, sadece görüntü) açılır. Kabinin trigger'ına giren
    /// engeller soldurulup kaldırılır (ağ objesiyse sunucuda despawn, değilse kapatılır).
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class Elevator : NetworkBehaviour
    {
        [SerializeField] private Collider _board;
        [SerializeField] private float _speed = 2.5f;

        [Header("Kapı")]
        [Tooltip("Asansörün içindeki kapı (placeholder; kendi kapı prefab'ınızı bunun yerine/altına koyun).")]
        [SerializeField] private Transform _door;
        [Tooltip("Kapı açılınca yerel kayma (m).")]
        [SerializeField] private Vector3 _doorOpenOffset = new(0f, 4f, 0f);
        [SerializeField] private float _doorSpeed = 4f;

        [Header("Engel temizliği")]
        [SerializeField] private float _fadeSeconds = 0.6f;
        /// <summary>
        /// Checked in order; the first type found on the entered collider or its parents decides
        /// which object is cleared, and later types are not tried.
        /// </summary>
        private static readonly Type[] ObstacleTypes =
        {
            typeof(BarrierKill),
            typeof(FieldObstacle),
            typeof(MovingObstacle),
            typeof(PhysicsObstacleBase),
            typeof(AnimatedRock),
            typeof(JointRotor),
        };

        /// <summary>
        /// Set once on arrival by the server; every peer derives the door target from it.
        /// </summary>
        public readonly SyncVar<bool> _doorOpen = new(new SyncTypeSettings(0f));

        private Rigidbody _rb;
        private Vector3 _end;
        private bool _hasEnd;
        private bool _started;
        private bool _arrived;
        private Vector3 _doorClosedPos;
        /// <summary>
        /// Objects with a running fade, so repeated trigger entries from their several colliders
        /// start only one coroutine.
        /// </summary>
        private readonly HashSet<GameObject> _clearing = new();

        private void Awake()
        {
            _rb = GetComponent<Rigidbody>();
            _rb.isKinematic = true;          // transform'u sunucu MovePosition ile hareket ettirir
            _rb.useGravity = false;
            if (_door != null) _doorClosedPos = _door.localPosition;
        }

        /// <summary>
        /// Must be called before the cabin can move; until then FixedUpdate returns immediately.
        /// </summary>
        public void SetEndPoint(Vector3 worldEnd)
        {
            _end = worldEnd;
            _hasEnd = true;
        }

        private void FixedUpdate()
        {
            if (!IsServerInitialized || !_hasEnd || _arrived) return;

            if (!_started)
            {
                // A boat counts as boarded when ClosestPoint returns its position unchanged, i.e.
                // the boat is inside _board.
                foreach (var boat in NetworkBoat.All)
                    if (boat != null
                        && (_board.ClosestPoint(boat.transform.position) - boat.transform.position).sqrMagnitude < 1e-6f)
                    { _started = true; break; }
                return;
            }
            // E.g. speed 2.5 with a 0.02 s fixed step moves 0.05 m per step; MoveTowards never
            // overshoots, so the 1 cm arrival check is reached.
            var next = Vector3.MoveTowards(_rb.position, _end, _speed * Time.fixedDeltaTime);
            _rb.MovePosition(next);
            if ((next - _end).sqrMagnitude < 0.0001f)
            {
                _arrived = true;
                _doorOpen.Value = true;
            }
        }

        private void Update()
        {
            if (_door == null) return;
            // The closed position is the door's local position from Awake; opening adds the
            // offset, and closing slides the door back.
            var target = _doorClosedPos + (_doorOpen.Value ? _doorOpenOffset : Vector3.zero);
            _door.localPosition = Vector3.MoveTowards(_door.localPosition, target, _doorSpeed * Time.deltaTime);
        }

        private void OnTriggerEnter(Collider other)
        {
            // Ignore the cabin's own child colliders, such as the door.
            if (other.transform.IsChildOf(transform)) return;
            foreach (var type in ObstacleTypes)
            {
                var obstacle = other.GetComponentInParent(type);
                if (obstacle == null) continue;
                if (_clearing.Add(obstacle.gameObject))
                    StartCoroutine(Clear(obstacle.gameObject));
                return;
            }
        }

        private IEnumerator Clear(GameObject go)
        {
            // Colliders are disabled first so the object stops interacting during the fade.
            foreach (var col in go.GetComponentsInChildren<Collider>())
                col.enabled = false;

            var mats = new List<Material>();
            foreach (var r in go.GetComponentsInChildren<Renderer>())
                if (!(r is ParticleSystemRenderer)) mats.AddRange(r.materials);
            foreach (var m in mats)
                MakeTransparent(m);

            // Alpha falls linearly; e.g. with 0.6 s it is 0.5 at t 0.3. A fade time of zero or
            // less skips straight to removal.
            for (float t = 0f; t < _fadeSeconds; t += Time.deltaTime)
            {
                SetAlpha(mats, 1f - t / _fadeSeconds);
                yield return null;
            }

            _clearing.Remove(go);
            // The object may have been destroyed during the fade.
            if (go == null) yield break;

            var netObj = go.GetComponentInParent<NetworkObject>();
            if (netObj != null)
            {
                // Networked objects are removed only by the server; on clients this branch does
                // nothing further.
                if (IsServerInitialized && netObj.IsSpawned) netObj.Despawn();
            }
            else
            {
                go.SetActive(false);
            }
        }

        private static void MakeTransparent(Material m)
        {
            // Each property is set only if the shader has it, switching the material to alpha
            // blending without depth writes and into the transparent queue.
            if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);
            if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
            if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.SetOverrideTag("RenderType", "Transparent");
            m.renderQueue = (int)RenderQueue.Transparent;
        }

        private static void SetAlpha(List<Material> mats, float a)
        {
            foreach (var m in mats)
            {
                // Uses _BaseColor if present, else _Color; materials with neither keep their
                // alpha.
                string prop = m.HasProperty("_BaseColor") ? "_BaseColor" : m.HasProperty("_Color") ? "_Color" : null;
                if (prop == null) continue;
                var c = m.GetColor(prop);
                c.a = a;
                m.SetColor(prop, c);
            }
        }
    }
}
