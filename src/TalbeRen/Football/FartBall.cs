/*
 * A networked football keeps a static Instance while it is live on the network. On the server it
 * can be put back at a centre point. Each reset also starts a replicated tick timer that acts as a
 * post-goal lock, so the same goal is not counted twice.
 */
using FishNet.Object;
using FishNet.Object.Synchronizing;
using TalbeRen.Net;
using UnityEngine;

namespace TalbeRen.Football
{
    [RequireComponent(typeof(Rigidbody))]
    [DisallowMultipleComponent]
    public class FartBall : NetworkBehaviour
    {
        public static FartBall Instance { get; private set; }

        [Tooltip("Gol sonrası kilit: aynı golün iki kez sayılmasını engeller (sn).")]
        [SerializeField] private float _goalCooldown = 1.5f;

        /// <summary>
        /// The lock is a TickTimer held in a SyncVar, so clients read the same timer the server
        /// set.
        /// </summary>
        public readonly SyncVar<TickTimer> _svGoalLock = new SyncVar<TickTimer>(new SyncTypeSettings(0f));
        private TickTimer GoalLock { get => _svGoalLock.Value; set => _svGoalLock.Value = value; }

        /// <summary>
        /// True only between a reset and the timer's expiry. A default or None timer is not
        /// running, so it reads as unlocked.
        /// </summary>
        public bool IsLocked => GoalLock.IsRunning && !GoalLock.Expired(TimeManager);

        private Rigidbody _rb;
        private FishNet.Component.Transforming.NetworkTransform _netTransform;

        public override void OnStartNetwork()
        {
            base.OnStartNetwork();
            // Set on both server and clients, and the cached components are fetched here. Calls
            // made before network start see a null _rb.
            Instance = this;
            _rb = GetComponent<Rigidbody>();
            _netTransform = GetComponent<FishNet.Component.Transforming.NetworkTransform>();
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // The server starts with no lock, so the first goal of a session is never blocked.
            GoalLock = TickTimer.None;
        }

        public override void OnStopNetwork()
        {
            base.OnStopNetwork();
            // Cleared only if it still points at this ball, so a newer ball that already took the
            // slot keeps it.
            if (Instance == this) Instance = null;
        }

        /// <summary>Server: topu merkeze, dik ve duran haline getirir.</summary>
        public void ResetToCenter(Vector3 center)
        {
            // Does nothing on clients, or before OnStartNetwork has cached the Rigidbody.
            if (!IsServerInitialized || _rb == null) return;
            // Fizik motoru bunu "ışınlanma" sayar — NetworkTransform'a düşsün diye
            // teleport bayrağını set et; yoksa istemcide topu eski yere geri çeker.
            if (_netTransform != null) _netTransform.Teleport();
            _rb.position = center;
            _rb.rotation = Quaternion.identity;
            // Sets the Transform along with the Rigidbody, so both report the centre at once,
            // before the next physics step syncs them.
            transform.SetPositionAndRotation(center, Quaternion.identity);
            _rb.linearVelocity = Vector3.zero;
            _rb.angularVelocity = Vector3.zero;
            // The lock starts at the reset, not at the goal, so it runs for _goalCooldown seconds
            // from the moment the ball is recentred.
            GoalLock = TickTimer.CreateFromSeconds(TimeManager, _goalCooldown);
        }
    }
}
