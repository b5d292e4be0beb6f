using System;
using System.Threading;
using Cysharp.Threading.Tasks;

namespace ObveRa.Utils
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Wartet solange die Condition true ist
        /// </summary>
        /// <param name="condition">Bedingung zum weiter checken</param>
        /// <param name="refreshRateInMiliseconds">Zeit Häufigkeit zum prüfen der Bedingung</param>
        public static async UniTask WaitWhile(Func<bool> condition, CancellationToken token, int refreshRateInMiliseconds = 1000)
        {
            try
            {
                // The condition is checked before the first delay, so a false condition returns at
                // once. The delay counts scaled game time, so a timeScale of 0 stalls the loop.
                // Cancellation throws from Delay and ends the wait without rethrowing.
                while (condition.Invoke() && !token.IsCancellationRequested)
                    await UniTask.Delay(refreshRateInMiliseconds, DelayType.DeltaTime, PlayerLoopTiming.Update, token);
            }
            catch { }
        }
    }
}
