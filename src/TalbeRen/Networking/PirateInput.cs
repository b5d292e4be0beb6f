using FishNet.Object.Prediction;
using UnityEngine;

namespace TalbeRen.Networking
{
    /// <summary>
    /// Per-tick inputs sent from owner to server (FishNet replicate data).
    /// </summary>
    public struct PirateInput : IReplicateData
    {
        public float CircularMovement;
        public bool NormalGas;
        public bool MousePuff;
        public bool SwitchBoat;
        public bool UseItem;

        /// <summary>
        /// FishNet sets this through SetTick to tie the input to a tick.
        /// </summary>
        private uint _tick;

        /// <summary>
        /// Nothing to release; the struct holds only value fields.
        /// </summary>
        public void Dispose() { }
        public uint GetTick() => _tick;
        public void SetTick(uint value) => _tick = value;
    }
}
