/*
 * Removes one observer from a shared observer list when disposed; the list is held by reference,
 * so the removal changes the list its owner reads.
 */
using System;
using System.Collections.Generic;

namespace ObveRa.Core
{
    public class ObserverUnsubscriber<T> : IDisposable
    {
        private readonly List<IObserver<T>> _observers;

        private readonly IObserver<T> _observer;

        public ObserverUnsubscriber(List<IObserver<T>> observers, IObserver<T> observer)
        {
            _observers = observers;
            _observer = observer;
        }

        public void Dispose()
        {
            // Disposing twice, or after the observer was removed elsewhere, does nothing because
            // of this check.
            if (_observers.Contains(_observer))
            {
                _observers.Remove(_observer);
            }
        }
    }
}
