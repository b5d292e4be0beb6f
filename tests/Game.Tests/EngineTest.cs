using System;
using System.IO;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The engine stand-in is process-wide, so every test that runs it shares this collection.</summary>
    [CollectionDefinition("Engine", DisableParallelization = true)]
    public class EngineCollection { }

    /// <summary>Starts each test from a reset engine with its own data folder.</summary>
    [Collection("Engine")]
    public abstract class EngineTest : IDisposable
    {
        protected readonly string DataDir;

        protected EngineTest()
        {
            DataDir = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataDir);
            Environment.SetEnvironmentVariable("PROGRAM_DATA_DIR", DataDir);
            StandInPlayer.Paced = false;
            StandInPlayer.Reset();
        }

        public virtual void Dispose()
        {
            StandInPlayer.Reset();
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }

        /// <summary>Runs frames until the condition holds; fails after the frame budget.</summary>
        protected static void StepUntil(Func<bool> done, int maxFrames = 600)
        {
            for (int i = 0; i < maxFrames && !done(); i++) StandInPlayer.Step();
            Assert.True(done(), "the condition did not hold within " + maxFrames + " frames");
        }

        /// <summary>Steps frames until the condition holds, giving real requests up to ten seconds.</summary>
        protected static void StepFor(Func<bool> done)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!done() && clock.Elapsed < TimeSpan.FromSeconds(10)) { StandInPlayer.Step(); System.Threading.Thread.Sleep(1); }
            Assert.True(done(), "the condition did not hold within ten seconds");
        }

        protected static T Await<T>(UniTask<T> task)
        {
            StepUntil(() => task.Status != UniTaskStatus.Pending);
            return task.GetAwaiter().GetResult();
        }

        protected static void Await(UniTask task)
        {
            StepUntil(() => task.Status != UniTaskStatus.Pending);
            task.GetAwaiter().GetResult();
        }
    }
}
