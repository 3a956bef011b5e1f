/*
 * Collects event subscriptions and undoes them together on Dispose. Each Add subscribes
 * immediately and stores a closure that calls unsubscribe with the same handler instance, so the
 * removed delegate matches the added one. Dispose runs the closures in insertion order and clears
 * the list, so a second Dispose does nothing.
 */
using System.Collections.Generic;

namespace TacticsGame.Utilities
{
    public class SubscriptionBag : System.IDisposable
    {
        private readonly List<System.Action> _unsubscribers = new List<System.Action>();

        public void Add<T>(
            System.Action<T> handler,
            System.Action<System.Action<T>> subscribe,
            System.Action<System.Action<T>> unsubscribe)
        {
            subscribe(handler);
            _unsubscribers.Add(() => unsubscribe(handler));
        }

        public void Add(
            System.Action handler,
            System.Action<System.Action> subscribe,
            System.Action<System.Action> unsubscribe)
        {
            subscribe(handler);
            _unsubscribers.Add(() => unsubscribe(handler));
        }

        public void Dispose()
        {
            for (int i = 0; i < _unsubscribers.Count; i++)
                _unsubscribers[i]();
            _unsubscribers.Clear();
        }
    }
}
