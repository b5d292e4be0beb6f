/*
 * Tests the order and failure handling of game-system startup. Each system adds its SystemId to
 * the shared static Started list when its Initialize completes, so assertions read the real start
 * order. The constructor clears that list before every test. One test runs a SystemCollection
 * directly with systems registered out of order. The others boot a TestCoordinator component whose
 * systems come from the static Make delegate, which is set just before the component is added.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using ObveRa.Core;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class CoreTests : EngineTest
    {
        /// <summary>
        /// Static so the nested system classes can record into it without holding a reference to
        /// the test instance.
        /// </summary>
        static readonly List<string> Started = new List<string>();

        class SystemA : IGameSystem
        {
            public string SystemId => "A";
            public UniTask Initialize() { Started.Add(SystemId); return UniTask.CompletedTask; }
        }

        /// <summary>
        /// Declares its requirement by type, while SystemC declares one by the id string "B"; the
        /// ordering test needs both forms to resolve.
        /// </summary>
        [RequireSystem(typeof(SystemA))]
        class SystemB : IGameSystem
        {
            public string SystemId => "B";
            /// <summary>
            /// Yields before recording its id, so C appearing after B shows the collection awaited
            /// B's whole Initialize and did not merely start it.
            /// </summary>
            public async UniTask Initialize() { await UniTask.Yield(); Started.Add(SystemId); }
        }

        [RequireSystem("B")]
        class SystemC : IGameSystem
        {
            public string SystemId => "C";
            public UniTask Initialize() { Started.Add(SystemId); return UniTask.CompletedTask; }
        }

        /// <summary>
        /// ShouldHalt answers true for any exception, so this system's failure stops the boot
        /// instead of being skipped.
        /// </summary>
        class FatalSystem : IHaltableSystem
        {
            public string SystemId => "Fatal";
            public UniTask Initialize() => throw new InvalidOperationException("no config");
            public bool ShouldHalt(Exception failure) => true;
        }

        /// <summary>
        /// Only a plain IGameSystem, with no ShouldHalt, so its failure is expected to be counted
        /// as skipped rather than halting the boot.
        /// </summary>
        class FailingSystem : IGameSystem
        {
            public string SystemId => "Failing";
            public UniTask Initialize() => throw new InvalidOperationException("optional part missing");
        }

        [RequireSystem(typeof(FatalSystem))]
        class AfterFatal : IGameSystem
        {
            public string SystemId => "AfterFatal";
            public UniTask Initialize() { Started.Add(SystemId); return UniTask.CompletedTask; }
        }

        class TestCoordinator : CoreCoordinator<TestCoordinator>
        {
            /// <summary>
            /// Static because the coordinator is created by AddComponent, which takes no arguments.
            /// Boot assigns it before adding the component so the systems are ready when
            /// SetupSystemsAsync runs.
            /// </summary>
            public static Func<IGameSystem[]> Make;
            public string HaltedId;

            protected override UniTask SetupSystemsAsync(SystemCollection systems)
            {
                foreach (var s in Make()) systems.AddSystem(s);
                // The test systems are added before the base setup runs.
                return base.SetupSystemsAsync(systems);
            }

            protected override UniTask OnInitializationHalted(string systemId, Exception exception)
            {
                // Keeps the halting system's id so a test can compare it with the id in the
                // result.
                HaltedId = systemId;
                return UniTask.CompletedTask;
            }
        }

        public CoreTests() { Started.Clear(); }

        SystemInitializationResult Boot(params IGameSystem[] systems)
        {
            TestCoordinator.Make = () => systems;
            var coordinator = new GameObject("Core").AddComponent<TestCoordinator>();
            SystemInitializationResult result = null;
            // Subscribes right after the component is created. StepUntil then runs engine frames
            // until the event delivers a result.
            coordinator.OnInitializationDone += r => result = r;
            StepUntil(() => result != null);
            return result;
        }

        [Fact]
        public void Systems_start_after_the_systems_they_require_whatever_the_registration_order()
        {
            var systems = new SystemCollection();
            systems.AddSystem(new SystemC());
            systems.AddSystem(new SystemB());
            systems.AddSystem(new SystemA());

            var result = Await(systems.InitializeAllAsync());

            Assert.True(result.Success);
            Assert.Equal(3, result.InitializedCount);
            // Registered as C, B, A. A needs nothing and starts first, B requires A, and C
            // requires B, giving A, B, C.
            Assert.Equal(new[] { "A", "B", "C" }, Started);
            Assert.IsType<SystemB>(systems.GetSystem<SystemB>());
        }

        [Fact]
        public void Coordinator_boot_halts_on_a_fatal_failure_and_starts_nothing_that_depends_on_it()
        {
            // AfterFatal is registered first but requires FatalSystem, so it must never start once
            // Fatal halts the boot.
            var result = Boot(new AfterFatal(), new FatalSystem(), new SystemA());

            Assert.True(result.Halted);
            Assert.Equal("Fatal", result.HaltedBySystemId);
            Assert.DoesNotContain("AfterFatal", Started);
            var coordinator = UnityEngine.Object.FindFirstObjectByType<TestCoordinator>();
            Assert.False(coordinator.IsInitialized);
            // Steps again before reading HaltedId, rather than assuming the halt callback already
            // ran when the result arrived.
            StepUntil(() => coordinator.HaltedId != null);
            Assert.Equal("Fatal", coordinator.HaltedId);
        }

        [Fact]
        public void Coordinator_skips_a_failing_system_that_cannot_halt_and_boots_the_rest()
        {
            var result = Boot(new FailingSystem(), new SystemA());

            Assert.True(result.Success);
            // FailingSystem throws without being able to halt, so it counts as one skip. A still
            // starts alone and the coordinator reports itself initialized.
            Assert.Equal(1, result.SkippedCount);
            Assert.Equal(new[] { "A" }, Started);
            Assert.True(UnityEngine.Object.FindFirstObjectByType<TestCoordinator>().IsInitialized);
        }
    }
}
