/*
 * Tracks a time-slice budget from construction and runs nested coroutine trees with an explicit
 * stack. Guard steps a task while valid() holds, descending into yielded enumerators and passing
 * other values out. Complete runs a task to the end at once. Both dispose any enumerators still
 * open when they stop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

public sealed class StudyLoadBudget
{
    /// <summary>
    /// While the front end is loading, the slice is 450/TargetFps clamped to 6–16 ms (60 fps gives
    /// 7.5); otherwise it is 6 ms.
    /// </summary>
    private readonly double sliceMilliseconds =
        StudyFrontEnd.Instance && StudyFrontEnd.Instance.IsLoading
        ? Math.Max(6d, Math.Min(16d, 450d / StudyGameOptions.TargetFps)) : 6d;
    private long started = Stopwatch.GetTimestamp();

    public static IEnumerator Guard(IEnumerator task, Func<bool> valid)
    {
        var stack = new Stack<IEnumerator>();
        // Avoid one nested enumerator per level while walking long task chains.
        stack.Push(task);
        try
        {
            while (stack.Count > 0 && valid())
            {
                IEnumerator current = stack.Peek();
                if (!current.MoveNext()) { (current as IDisposable)?.Dispose(); stack.Pop(); continue; }
                if (current.Current is IEnumerator child) stack.Push(child);
                else yield return current.Current;
            }
        }
        finally
        {
            while (stack.Count > 0) (stack.Pop() as IDisposable)?.Dispose();
        }
    }

    public static void Complete(IEnumerator task)
    {
        var stack = new Stack<IEnumerator>();
        stack.Push(task);
        try
        {
            while (stack.Count > 0)
            {
                IEnumerator current = stack.Peek();
                if (!current.MoveNext()) { (current as IDisposable)?.Dispose(); stack.Pop(); continue; }
                // Yielded values that are not enumerators are ignored.
                if (current.Current is IEnumerator child) stack.Push(child);
            }
        }
        finally
        {
            while (stack.Count > 0) (stack.Pop() as IDisposable)?.Dispose();
        }
    }

    public bool Expired =>
        (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency >= sliceMilliseconds;

    /// <summary>
    /// Pause and Finish both pass the slice start to LoadSlice, while Reset begins a new slice.
    /// </summary>
    public void Pause() => StudyPerformanceWork.LoadSlice(started);
    public void Reset() => started = Stopwatch.GetTimestamp();
    public void Finish() => StudyPerformanceWork.LoadSlice(started);
}
