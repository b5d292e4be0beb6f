using System;
using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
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

        /// <summary>Steps frames until the condition holds, giving real requests the seconds given; why tells what it saw.</summary>
        protected static void StepFor(Func<bool> done, int seconds = 10, Func<string> why = null)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!done() && clock.Elapsed < TimeSpan.FromSeconds(seconds)) { StandInPlayer.Step(); System.Threading.Thread.Sleep(1); }
            Assert.True(done(), $"the condition did not hold within {seconds} seconds {why?.Invoke()}");
        }

        /// <summary>On screen: active and on the open page (hidden pages take no input).</summary>
        protected static bool Open(Button button) => button.gameObject.activeInHierarchy && button.IsInteractable();

        /// <summary>The button under root showing this label, one on the open page first.</summary>
        protected static Button Labelled(Component root, string label) => root.GetComponentsInChildren<Button>(true)
            .OrderByDescending(Open)
            .FirstOrDefault(b => b.GetComponentInChildren<TMP_Text>(true) is TMP_Text t && t.text == label);

        protected static bool Shows(Component root, string text) => root.GetComponentsInChildren<TMP_Text>().Any(t => t.text == text);

        /// <summary>Clicks as the pointer does: an inactive or locked button ignores it.</summary>
        protected static void Click(Button button) =>
            ExecuteEvents.Execute(button.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);

        protected static void Click(Component root, string label) => Click(Labelled(root, label));

        /// <summary>Presses and releases a key, a frame each.</summary>
        protected static void Press(string key)
        {
            StandInInput.PressKey(key);
            StandInPlayer.Step();
            StandInInput.ReleaseKey(key);
            StandInPlayer.Step();
        }

        /// <summary>The program's start, signed in as a guest (the stand-in servers running): the menu's home page.</summary>
        protected static StudyFrontEnd StartAsGuest()
        {
            StandInPlayer.Boot(System.Reflection.Assembly.Load("Game"));
            StepFor(() => StudyFrontEnd.Instance && StudyFrontEnd.Instance.IsLogin, 20);
            StudyFrontEnd menu = StudyFrontEnd.Instance;
            menu.ContinueAsGuest();
            StepFor(() => !menu.IsLogin);
            return menu;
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
