using System;
using FishNet.Managing.Timing;

namespace TalbeRen.Net
{
    /// <summary>
    /// A tick-based timer. Expiry is decided on TimeManager.Tick, never on Time.time, so every peer agrees
    /// on the exact tick a timer runs out.
    /// </summary>
    [Serializable]
    public struct TickTimer : IEquatable<TickTimer>
    {
        /// <summary>
        /// 0 means stopped; a running timer always holds a tick of 1 or more.
        /// </summary>
        public uint TargetTick;

        public static TickTimer None => default;

        public bool IsRunning => TargetTick != 0;

        /// <summary>
        /// For example, ticks 0 at nowTick 0 gives TargetTick 1, so the timer still reads as
        /// running and expires on tick 1.
        /// </summary>
        public static TickTimer CreateFromTicks(uint nowTick, uint ticks)
        {
            // Never 0 (the None sentinel) — otherwise a timer set on tick 0 reads as "stopped".
            return new TickTimer { TargetTick = Math.Max(1u, nowTick + ticks) };
        }

        public static TickTimer CreateFromSeconds(uint nowTick, double tickDelta, float seconds)
        {
            return CreateFromTicks(nowTick, SecondsToTicks(seconds, tickDelta));
        }

        // Fractions round up, but an exact multiple must not gain an extra tick from double noise
        // (1.4 s / 0.01 s = 140.00000000000003); the small subtraction removes that noise.
        public static uint SecondsToTicks(float seconds, double tickDelta)
        {
            const double epsilon = 0.0001;
            if (seconds <= 0f || tickDelta <= 0d) return 0;
            // 1.4 s at 0.01 s gives 140 ticks, while 1.405 s gives 141. A quotient at most 0.0001
            // above a whole number rounds down to it. Zero or negative input gives 0 ticks.
            return (uint)Math.Ceiling((seconds / tickDelta) - epsilon);
        }

        /// <summary>
        /// Expired is false for a stopped timer, while ExpiredOrNotRunning is true, so choose by
        /// how "never started" should count.
        /// </summary>
        public bool Expired(uint nowTick) => IsRunning && nowTick >= TargetTick;

        /// <summary>True when the timer is stopped too.</summary>
        public bool ExpiredOrNotRunning(uint nowTick) => !IsRunning || nowTick >= TargetTick;

        /// <summary>
        /// null means stopped and 0 means done, so callers can tell the two apart.
        /// </summary>
        public uint? RemainingTicks(uint nowTick) => IsRunning ? (nowTick < TargetTick ? TargetTick - nowTick : 0) : null;
        public float? RemainingTime(uint nowTick, double tickDelta) => RemainingTicks(nowTick) is { } t ? (float)(t * tickDelta) : null;

        public static TickTimer CreateFromSeconds(TimeManager tm, float seconds) => CreateFromSeconds(tm.Tick, tm.TickDelta, seconds);
        public static TickTimer CreateFromTicks(TimeManager tm, uint ticks) => CreateFromTicks(tm.Tick, ticks);
        /// <summary>
        /// With no TimeManager, Expired reports false, ExpiredOrNotRunning reports true and the
        /// Remaining* members return null.
        /// </summary>
        public bool Expired(TimeManager tm) => tm != null && Expired(tm.Tick);
        public bool ExpiredOrNotRunning(TimeManager tm) => tm == null || ExpiredOrNotRunning(tm.Tick);
        public uint? RemainingTicks(TimeManager tm) => tm == null ? null : RemainingTicks(tm.Tick);
        public float? RemainingTime(TimeManager tm) => tm == null ? null : RemainingTime(tm.Tick, tm.TickDelta);

        /// <summary>
        /// Equality and hash use only TargetTick, so two timers aimed at the same tick are equal,
        /// and every stopped timer equals None.
        /// </summary>
        public bool Equals(TickTimer other) => TargetTick == other.TargetTick;
        public override bool Equals(object obj) => obj is TickTimer t && Equals(t);
        public override int GetHashCode() => (int)TargetTick;
        public static bool operator ==(TickTimer a, TickTimer b) => a.TargetTick == b.TargetTick;
        public static bool operator !=(TickTimer a, TickTimer b) => a.TargetTick != b.TargetTick;
    }
}
