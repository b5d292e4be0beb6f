// Stand-in for FishNet's TimeManager: counts network ticks from the player loop at TickRate while the server or client runs, raising OnPreTick/OnTick/(physics step)/OnPostTick per tick and OnUpdate/OnLateUpdate/OnFixedUpdate per frame.
using System;
using UnityEngine;

namespace FishNet.Managing.Timing
{
    public enum PhysicsMode : byte { Unity = 0, TimeManager = 1, Disabled = 2 }
    public enum TickRounding : byte { RoundNearest = 0, RoundDown = 1, RoundUp = 2 }

    public sealed class TimeManager : MonoBehaviour
    {
        /// <summary>At most this many ticks run in one frame; a longer stall drops the rest, as FishNet's tick dropping does.</summary>
        private const int MaximumFrameTicks = 5;

        [SerializeField] private ushort _tickRate = 30;
        [SerializeField] private PhysicsMode _physicsMode = PhysicsMode.Unity;

        public NetworkManager NetworkManager { get; private set; }
        public ushort TickRate => _tickRate;
        public double TickDelta => 1d / _tickRate;
        public uint Tick { get; private set; }
        public uint LocalTick => Tick;
        public PhysicsMode PhysicsMode => _physicsMode;
        /// <summary>The host's client talks to its own server: no round trip.</summary>
        public long RoundTripTime => 0;
        public bool FrameTicked { get; private set; }

        public event Action OnPreTick;
        public event Action OnTick;
        public event Action OnPostTick;
        /// <summary>Around the physics step of each tick while the TimeManager drives physics: (delta).</summary>
        public event Action<float> OnPrePhysicsSimulation;
        public event Action<float> OnPostPhysicsSimulation;
        public event Action OnUpdate;
        public event Action OnLateUpdate;
        public event Action OnFixedUpdate;

        private double _elapsed;

        internal void InitializeOnce(NetworkManager manager) { NetworkManager = manager; }

        public void SetTickRate(ushort value) { _tickRate = value == 0 ? (ushort)1 : value; }
        /// <summary>Outside PhysicsMode.Unity the engine no longer steps physics on its own.</summary>
        public void SetPhysicsMode(PhysicsMode mode)
        {
            _physicsMode = mode;
            Physics.simulationMode = mode == PhysicsMode.Unity ? SimulationMode.FixedUpdate : SimulationMode.Script;
        }

        public double TicksToTime(uint ticks) => ticks * TickDelta;
        public double TicksToTime(TickType tickType = TickType.LocalTick) => TicksToTime(Tick);

        /// <summary>How far the current frame is between the last tick and the next, 0..1.</summary>
        public double GetTickPercentAsDouble() => Math.Max(0d, Math.Min(1d, _elapsed / TickDelta));

        internal void FrameUpdate()
        {
            FrameTicked = false;
            bool online = NetworkManager != null && (NetworkManager.IsServerStarted || NetworkManager.IsClientStarted);
            if (online)
            {
                _elapsed += Time.unscaledDeltaTime;
                for (int ticks = 0; _elapsed >= TickDelta && ticks < MaximumFrameTicks; ticks++)
                {
                    _elapsed -= TickDelta;
                    RunTick();
                }
                if (_elapsed >= TickDelta) _elapsed %= TickDelta;
            }
            else
            {
                _elapsed = 0;
            }
            Raise(OnUpdate);
        }

        private void RunTick()
        {
            FrameTicked = true;
            Raise(OnPreTick);
            Raise(OnTick);
            if (_physicsMode == PhysicsMode.TimeManager)
            {
                float delta = (float)TickDelta;
                Raise(OnPrePhysicsSimulation, delta);
                Physics.Simulate(delta);
                Raise(OnPostPhysicsSimulation, delta);
            }
            Raise(OnPostTick);
            Tick++;
        }

        internal void RaiseLateUpdate() => Raise(OnLateUpdate);
        internal void RaiseFixedUpdate() => Raise(OnFixedUpdate);

        private static void Raise(Action<float> e, float delta)
        {
            if (e == null) return;
            foreach (Action<float> handler in e.GetInvocationList())
            {
                try { handler(delta); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        private static void Raise(Action e)
        {
            if (e == null) return;
            foreach (Action handler in e.GetInvocationList())
            {
                try { handler(); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }
    }

    public enum TickType : byte { Tick = 0, LocalTick = 1, LastPacketTick = 2 }
}
