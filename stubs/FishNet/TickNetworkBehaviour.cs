// Stand-in for FishNet's TickNetworkBehaviour: while the object is on the network it forwards the chosen TimeManager events to overridable methods.
using System;
using FishNet.Managing.Timing;
using FishNet.Object;

namespace FishNet.Utility.Template
{
    public abstract class TickNetworkBehaviour : NetworkBehaviour
    {
        [Flags]
        public enum TickCallback : uint
        {
            None = 0,
            PreTick = 1,
            Tick = 2,
            PostTick = 4,
            Update = 8,
            LateUpdate = 16,
            FixedUpdate = 32,
            Everything = PreTick | Tick | PostTick | Update | LateUpdate | FixedUpdate,
        }

        private TickCallback _tickCallbacks = TickCallback.Tick;
        private TimeManager _subscribed;

        /// <summary>Chooses which TimeManager events reach this behaviour; takes effect at once when on the network.</summary>
        public void SetTickCallbacks(TickCallback value)
        {
            TimeManager subscribedTo = _subscribed;
            if (subscribedTo != null) Subscribe(subscribedTo, false);
            _tickCallbacks = value;
            if (subscribedTo != null) Subscribe(subscribedTo, true);
        }

        internal override void StartNetworkInternal()
        {
            if (_subscribed == null && TimeManager != null) Subscribe(TimeManager, true);
        }

        internal override void StopNetworkInternal()
        {
            if (_subscribed != null) Subscribe(_subscribed, false);
        }

        private void Subscribe(TimeManager tm, bool subscribe)
        {
            if (subscribe)
            {
                if (Has(TickCallback.PreTick)) tm.OnPreTick += TimeManager_OnPreTick;
                if (Has(TickCallback.Tick)) tm.OnTick += TimeManager_OnTick;
                if (Has(TickCallback.PostTick)) tm.OnPostTick += TimeManager_OnPostTick;
                if (Has(TickCallback.Update)) tm.OnUpdate += TimeManager_OnUpdate;
                if (Has(TickCallback.LateUpdate)) tm.OnLateUpdate += TimeManager_OnLateUpdate;
                if (Has(TickCallback.FixedUpdate)) tm.OnFixedUpdate += TimeManager_OnFixedUpdate;
                _subscribed = tm;
            }
            else
            {
                tm.OnPreTick -= TimeManager_OnPreTick;
                tm.OnTick -= TimeManager_OnTick;
                tm.OnPostTick -= TimeManager_OnPostTick;
                tm.OnUpdate -= TimeManager_OnUpdate;
                tm.OnLateUpdate -= TimeManager_OnLateUpdate;
                tm.OnFixedUpdate -= TimeManager_OnFixedUpdate;
                _subscribed = null;
            }
        }

        private bool Has(TickCallback flag) => (_tickCallbacks & flag) != 0;

        protected virtual void TimeManager_OnPreTick() { }
        protected virtual void TimeManager_OnTick() { }
        protected virtual void TimeManager_OnPostTick() { }
        protected virtual void TimeManager_OnUpdate() { }
        protected virtual void TimeManager_OnLateUpdate() { }
        protected virtual void TimeManager_OnFixedUpdate() { }
    }
}
