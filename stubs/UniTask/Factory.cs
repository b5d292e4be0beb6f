// Stand-in for UniTask (Cysharp.Threading.Tasks): the static factory (delays, yields, waits, WhenAll/WhenAny, completed tasks) on the player loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public readonly partial struct UniTask
    {
        public static readonly UniTask CompletedTask = default;

        public static UniTask<T> FromResult<T>(T value) => new UniTask<T>(value);

        public static UniTask FromException(Exception exception)
        {
            var p = new VoidPromise();
            p.TrySetException(exception);
            return new UniTask(p);
        }

        public static UniTask<T> FromException<T>(Exception exception)
        {
            var p = new Promise<T>();
            p.TrySetException(exception);
            return new UniTask<T>(p);
        }

        public static UniTask FromCanceled(CancellationToken cancellationToken = default)
        {
            var p = new VoidPromise();
            p.TrySetCanceled(cancellationToken);
            return new UniTask(p);
        }

        public static UniTask<T> FromCanceled<T>(CancellationToken cancellationToken = default)
        {
            var p = new Promise<T>();
            p.TrySetCanceled(cancellationToken);
            return new UniTask<T>(p);
        }

        public static UniTask Create(Func<UniTask> factory) => factory();
        public static UniTask<T> Create<T>(Func<UniTask<T>> factory) => factory();
        public static void Void(Func<UniTaskVoid> asyncAction) => asyncAction().Forget();

        // Runs the action at the given timing of the player loop (this frame if that timing is still to come).
        public static void Post(Action action, PlayerLoopTiming timing = PlayerLoopTiming.Update) =>
            LoopRunner.Add(timing, () => { action(); return false; });

        public static UniTask Yield() => Yield(PlayerLoopTiming.Update, default);
        public static UniTask Yield(PlayerLoopTiming timing) => Yield(timing, default);
        public static UniTask Yield(CancellationToken cancellationToken, bool cancelImmediately = false) => Yield(PlayerLoopTiming.Update, cancellationToken);
        /// <summary>
        /// The cancelImmediately argument is ignored here and in NextFrame, Delay, WaitUntil and
        /// WaitWhile. UniTask, given true, cancels the wait as soon as the token fires, but this
        /// stub sees the token only when the queued step next runs at its timing.
        /// </summary>
        public static UniTask Yield(PlayerLoopTiming timing, CancellationToken cancellationToken, bool cancelImmediately = false) =>
            LoopRunner.Poll(timing, cancellationToken, () => true);

        public static UniTask NextFrame(PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            int frame = Time.frameCount;
            return LoopRunner.Poll(timing, cancellationToken, () => Time.frameCount != frame);
        }

        public static UniTask NextFrame(CancellationToken cancellationToken, bool cancelImmediately = false) =>
            NextFrame(PlayerLoopTiming.Update, cancellationToken);

        public static UniTask Delay(int millisecondsDelay, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false) =>
            Delay(TimeSpan.FromMilliseconds(millisecondsDelay), ignoreTimeScale ? DelayType.UnscaledDeltaTime : DelayType.DeltaTime, delayTiming, cancellationToken);

        public static UniTask Delay(TimeSpan delayTimeSpan, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false) =>
            Delay(delayTimeSpan, ignoreTimeScale ? DelayType.UnscaledDeltaTime : DelayType.DeltaTime, delayTiming, cancellationToken);

        public static UniTask Delay(int millisecondsDelay, DelayType delayType, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false) =>
            Delay(TimeSpan.FromMilliseconds(millisecondsDelay), delayType, delayTiming, cancellationToken);

        // Scaled and unscaled delays add up the frames' delta times from the next frame on; a realtime delay reads the real clock.
        public static UniTask Delay(TimeSpan delayTimeSpan, DelayType delayType, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            // A negative span completes at the first poll here, while UniTask's Delay throws
            // ArgumentOutOfRangeException for a negative delay.
            double seconds = delayTimeSpan.TotalSeconds;
            int startFrame = Time.frameCount;
            double start = Time.realtimeSinceStartupAsDouble;
            double elapsed = 0;
            return LoopRunner.Poll(delayTiming, cancellationToken, () =>
            {
                if (delayType == DelayType.Realtime) return Time.realtimeSinceStartupAsDouble - start >= seconds;
                if (Time.frameCount == startFrame) return seconds <= 0;
                elapsed += delayType == DelayType.DeltaTime ? Time.deltaTime : Time.unscaledDeltaTime;
                return elapsed >= seconds;
            });
        }

        public static UniTask WaitUntil(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false) =>
            LoopRunner.Poll(timing, cancellationToken, predicate);

        public static UniTask WaitWhile(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false) =>
            LoopRunner.Poll(timing, cancellationToken, () => !predicate());

        public static UniTask WhenAll(params UniTask[] tasks) => WhenAll((IEnumerable<UniTask>)tasks);

        // Completes when every task has; the first failure fails the whole.
        public static UniTask WhenAll(IEnumerable<UniTask> tasks)
        {
            var list = tasks.ToList();
            int left = list.Count;
            if (left == 0) return CompletedTask;
            var p = new VoidPromise();
            foreach (var task in list)
            {
                task.OnCompleted(() =>
                {
                    try { task.GetAwaiter().GetResult(); }
                    catch (Exception e) { p.TrySetException(e); return; }
                    if (Interlocked.Decrement(ref left) == 0) p.TrySetResult();
                });
            }
            return new UniTask(p);
        }

        public static UniTask<T[]> WhenAll<T>(params UniTask<T>[] tasks) => WhenAll((IEnumerable<UniTask<T>>)tasks);

        public static UniTask<T[]> WhenAll<T>(IEnumerable<UniTask<T>> tasks)
        {
            var list = tasks.ToList();
            var results = new T[list.Count];
            int left = list.Count;
            if (left == 0) return new UniTask<T[]>(results);
            var p = new Promise<T[]>();
            for (int i = 0; i < list.Count; i++)
            {
                var task = list[i];
                int index = i;
                task.OnCompleted(() =>
                {
                    try { results[index] = task.GetAwaiter().GetResult(); }
                    catch (Exception e) { p.TrySetException(e); return; }
                    if (Interlocked.Decrement(ref left) == 0) p.TrySetResult(results);
                });
            }
            return new UniTask<T[]>(p);
        }

        // Completes with the first task to finish: (true, its result) when it is the left one.
        public static UniTask<(bool hasResultLeft, T result)> WhenAny<T>(UniTask<T> leftTask, UniTask rightTask)
        {
            var p = new Promise<(bool, T)>();
            leftTask.OnCompleted(() =>
            {
                try { p.TrySetResult((true, leftTask.GetAwaiter().GetResult())); }
                catch (Exception e) { p.TrySetException(e); }
            });
            rightTask.OnCompleted(() =>
            {
                try { rightTask.GetAwaiter().GetResult(); p.TrySetResult((false, default)); }
                catch (Exception e) { p.TrySetException(e); }
            });
            return new UniTask<(bool, T)>(p);
        }

        // Completes with the index of the first task to finish.
        public static UniTask<int> WhenAny(params UniTask[] tasks)
        {
            var p = new Promise<int>();
            for (int i = 0; i < tasks.Length; i++)
            {
                var task = tasks[i];
                int index = i;
                task.OnCompleted(() =>
                {
                    try { task.GetAwaiter().GetResult(); p.TrySetResult(index); }
                    catch (Exception e) { p.TrySetException(e); }
                });
            }
            return new UniTask<int>(p);
        }
    }
}
