// Stand-in for FishNet's prediction types: the replicate state flags and the data interfaces; [Replicate]/[Reconcile] methods are routed by NetworkRouting (Routing.cs).
using System;

namespace FishNet.Object.Prediction
{
    [Flags]
    public enum ReplicateState : byte
    {
        Invalid = 0,
        /// <summary>The data ran outside a reconcile (from the tick).</summary>
        Ticked = 1,
        /// <summary>The data runs again during a reconcile (clients only).</summary>
        Replayed = 2,
        /// <summary>The data was made by the controller.</summary>
        Created = 4,
    }

    public static class ReplicateStateExtensions
    {
        public static bool IsValid(this ReplicateState value) => value != ReplicateState.Invalid;
        public static bool ContainsTicked(this ReplicateState value) => (value & ReplicateState.Ticked) != 0;
        public static bool ContainsReplayed(this ReplicateState value) => (value & ReplicateState.Replayed) != 0;
        public static bool ContainsCreated(this ReplicateState value) => (value & ReplicateState.Created) != 0;
        /// <summary>A replay of a tick that has no data yet: neither ticked nor created.</summary>
        public static bool IsFuture(this ReplicateState value) => value.ContainsReplayed() && !value.ContainsTicked() && !value.ContainsCreated();
    }

    public interface IReplicateData : IDisposable
    {
        uint GetTick();
        void SetTick(uint value);
    }

    public interface IReconcileData : IDisposable
    {
        uint GetTick();
        void SetTick(uint value);
    }
}
