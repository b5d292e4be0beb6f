using System;

namespace ObveRa.Inputs
{
    /// <summary>
    /// Runs an unsubscribe action at most once, even if disposed repeatedly.
    /// </summary>
    internal sealed class InputSubscription : IDisposable
    {
        /// <summary>
        /// Shared handle that does nothing; it can be disposed any number of times.
        /// </summary>
        public static readonly IDisposable EMPTY = new InputSubscription(null);

        private Action _unsubscribe;

        public InputSubscription(Action unsubscribe) => _unsubscribe = unsubscribe;

        public void Dispose()
        {
            _unsubscribe?.Invoke();
            // Cleared after running, so a second Dispose does nothing.
            _unsubscribe = null;
        }
    }
}
