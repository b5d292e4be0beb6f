// Stand-in for FishNet's NetworkTransform: on a host the transform already is the server's; the server sends the pose to its remote clients each tick it changed, and a remote client's body follows it (kinematic there, as the component configures it).
using FishNet.Managing.Transporting;
using FishNet.Object;
using FishNet.Serializing;
using UnityEngine;

namespace FishNet.Component.Transforming
{
    public class NetworkTransform : NetworkBehaviour
    {
        private Vector3 _sentPosition;
        private Quaternion _sentRotation;
        private Managing.Timing.TimeManager _ticking;

        /// <summary>The next change is a jump, not a move to smooth toward; the stand-in does not smooth.</summary>
        public void Teleport() { }

        internal override void StartNetworkInternal()
        {
            if (IsServerInitialized)
            {
                _sentPosition = transform.position;
                _sentRotation = transform.rotation;
                _ticking = TimeManager;
                _ticking.OnPostTick += SendPose;
            }
            else if (TryGetComponent(out Rigidbody body)) body.isKinematic = true;
        }

        internal override void StopNetworkInternal()
        {
            if (_ticking != null) _ticking.OnPostTick -= SendPose;
            _ticking = null;
        }

        private void SendPose()
        {
            if (transform.position == _sentPosition && transform.rotation == _sentRotation) return;
            _sentPosition = transform.position;
            _sentRotation = transform.rotation;
            foreach (var observer in NetworkObject.Observers)
            {
                Writer w = observer.Stream?.Begin(PacketId.Transform);
                if (w == null) continue;
                w.WriteInt32(ObjectId);
                w.WriteVector3(_sentPosition);
                w.WriteQuaternion(_sentRotation);
                observer.Stream.End();
            }
        }
    }
}
