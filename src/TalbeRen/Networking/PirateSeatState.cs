/*
 * Holds one angle per tick as FishNet reconcile data; the tick is kept privately behind GetTick
 * and SetTick.
 */
using FishNet.Object.Prediction;

namespace TalbeRen.Networking
{
    /// <summary>
    /// Reconcile data (server → every client).
    /// </summary>
    public struct PirateSeatState : IReconcileData
    {
        public float Angle;

        private uint _tick;

        public void Dispose() { }
        public uint GetTick() => _tick;
        public void SetTick(uint value) => _tick = value;
    }
}
