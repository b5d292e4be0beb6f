// Stand-in for UniTask (Cysharp.Threading.Tasks): the player-loop timings, pumped from the stand-in player's frame events.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public enum PlayerLoopTiming
    {
        Initialization = 0, LastInitialization = 1,
        EarlyUpdate = 2, LastEarlyUpdate = 3,
        FixedUpdate = 4, LastFixedUpdate = 5,
        PreUpdate = 6, LastPreUpdate = 7,
        Update = 8, LastUpdate = 9,
        PreLateUpdate = 10, LastPreLateUpdate = 11,
        PostLateUpdate = 12, LastPostLateUpdate = 13,
        TimeUpdate = 14, LastTimeUpdate = 15,
    }

    public enum DelayType { DeltaTime, UnscaledDeltaTime, Realtime }

    // Per-timing queues of steps; a step returns true to run again next frame. Each queue runs on one of the player's events.
    internal static class LoopRunner
    {
        const int EarlyQ = 0, FixedQ = 1, UpdateQ = 2, LateQ = 3, EndQ = 4;
        static readonly object s_gate = new object();
        static readonly List<Func<bool>>[] s_queues = { new List<Func<bool>>(), new List<Func<bool>>(), new List<Func<bool>>(), new List<Func<bool>>(), new List<Func<bool>>() };

        static LoopRunner()
        {
            StandInPlayer.OnEarlyUpdate += () => Pump(EarlyQ);
            StandInPlayer.OnFixedUpdate += () => Pump(FixedQ);
            StandInPlayer.OnUpdate += () => Pump(UpdateQ);
            StandInPlayer.OnLateUpdate += () => Pump(LateQ);
            StandInPlayer.OnEndOfFrame += () => Pump(EndQ);
            StandInPlayer.OnReset += () => { lock (s_gate) foreach (var q in s_queues) q.Clear(); };
        }

        /// <summary>
        /// Several timings share one queue here. Initialization and EarlyUpdate steps run in the
        /// same event, in the order they were added, as do PreUpdate and Update steps.
        /// PostLateUpdate and TimeUpdate steps run at the end of the frame. UniTask instead gives
        /// each timing its own place in Unity's player loop.
        /// </summary>
        static int QueueOf(PlayerLoopTiming t)
        {
            switch (t)
            {
                case PlayerLoopTiming.Initialization: case PlayerLoopTiming.LastInitialization:
                case PlayerLoopTiming.EarlyUpdate: case PlayerLoopTiming.LastEarlyUpdate:
                    return EarlyQ;
                case PlayerLoopTiming.FixedUpdate: case PlayerLoopTiming.LastFixedUpdate:
                    return FixedQ;
                case PlayerLoopTiming.PreUpdate: case PlayerLoopTiming.LastPreUpdate:
                case PlayerLoopTiming.Update: case PlayerLoopTiming.LastUpdate:
                    return UpdateQ;
                case PlayerLoopTiming.PreLateUpdate: case PlayerLoopTiming.LastPreLateUpdate:
                    return LateQ;
                default:
                    return EndQ;
            }
        }

        internal static void Add(PlayerLoopTiming timing, Func<bool> step)
        {
            lock (s_gate) s_queues[QueueOf(timing)].Add(step);
        }

        static void Pump(int q)
        {
            List<Func<bool>> run;
            lock (s_gate)
            {
                run = s_queues[q];
                if (run.Count == 0) return;
                s_queues[q] = new List<Func<bool>>();
            }
            var keep = new List<Func<bool>>();
            foreach (var step in run)
            {
                bool again;
                try { again = step(); }
                catch (Exception e) { Debug.LogException(e); again = false; }
                if (again) keep.Add(step);
            }
            if (keep.Count == 0) return;
            lock (s_gate)
            {
                keep.AddRange(s_queues[q]);
                s_queues[q] = keep;
            }
        }

        // A promise completed by a step polled every frame; cancellation is seen at the next poll.
        internal static UniTask Poll(PlayerLoopTiming timing, System.Threading.CancellationToken ct, Func<bool> done)
        {
            if (ct.IsCancellationRequested) return UniTask.FromCanceled(ct);
            var p = new VoidPromise();
            Add(timing, () =>
            {
                if (ct.IsCancellationRequested) { p.TrySetCanceled(ct); return false; }
                bool finished;
                try { finished = done(); }
                catch (Exception e) { p.TrySetException(e); return false; }
                if (finished) p.TrySetResult();
                return !finished;
            });
            return new UniTask(p);
        }
    }
}
