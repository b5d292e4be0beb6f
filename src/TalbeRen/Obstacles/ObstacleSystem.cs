using FishNet.Object;
using FishNet.Utility.Template;
using TalbeRen.Boats;
using TalbeRen.Obstacles.Physics;
using TalbeRen.Track;
using UnityEngine;

namespace TalbeRen.Obstacles
{
    /// <summary>
    /// Tüm hareketli engelleri ve tick'lenen fizik engellerini her ağ tick'inde aynı mutlak
    /// zamanla (Tick * TickDelta) ilerletir; böylece bütün peer'larda (sunucu/host/client)
    /// aynı poz ve aynı taşıma hızı oluşur.
    /// </summary>
    [DisallowMultipleComponent]
    public class ObstacleSystem : TickNetworkBehaviour
    {
        public override void Awake()
        {
            base.Awake();
            // Only the Tick callback is needed here.
            SetTickCallbacks(TickCallback.Tick);
        }

        protected override void TimeManager_OnTick() => DriveObstacles();

        private void DriveObstacles()
        {
            float dt = (float)TimeManager.TickDelta;
            // Absolute time comes from the tick count. Example: tick 1500 at 0.02 s gives 30 s,
            // the same on every peer for that tick.
            float time = (float)TimeManager.Tick * dt;

            // Hareketli engeller — tüm peer'larda aynı t.
            var all = MovingObstacle.All;
            // The loop runs backwards so removing a destroyed entry doesn't skip the next one.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                var o = all[i];
                if (o == null)
                {
                    all.RemoveAt(i);
                    continue;
                }
                o.TickObstacle(time);
            }

            // Imported obstacle animations share the same absolute deterministic clock.
            var ticked = PhysicsObstacleBase.Ticked;
            // Same backwards sweep for the physics obstacle list.
            for (int i = ticked.Count - 1; i >= 0; i--)
            {
                var o = ticked[i];
                if (o == null)
                    ticked.RemoveAt(i);
                else
                    o.ObstacleTick((int)TimeManager.Tick, dt, time);
            }
        }
    }
}
