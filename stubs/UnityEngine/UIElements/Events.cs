// Stand-in for UI Toolkit's events (UnityEngine.UIElements: EventBase, EventCallback, ClickEvent, MouseEnterEvent,
// MouseLeaveEvent, MouseMoveEvent, ChangeEvent<T>, INotifyValueChanged<T> and RegisterValueChangedCallback),
// written for this project's callers. Events are sent to a target element and, for the bubbling kinds, then to
// each of its ancestors, as UI Toolkit's bubble-up phase does.
using System;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    /// <summary>Something events can be sent to (every <see cref="VisualElement"/>).</summary>
    public interface IEventHandler { }

    public abstract class EventBase
    {
        /// <summary>The element the event was sent to.</summary>
        public IEventHandler target { get; internal set; }

        /// <summary>The element whose callbacks are running now (the target or, while bubbling, an ancestor).</summary>
        public IEventHandler currentTarget { get; internal set; }

        internal abstract Type EventType { get; }
        internal abstract bool Bubbles { get; }
        internal abstract void Invoke(Delegate callback);
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        internal override Type EventType => typeof(T);
        internal override bool Bubbles => true;
        internal override void Invoke(Delegate callback) => ((EventCallback<T>)callback)((T)this);
    }

    /// <summary>A click (press and release) on an element; bubbles.</summary>
    public class ClickEvent : EventBase<ClickEvent> { }

    /// <summary>Abstract base of the mouse events, carrying the mouse position in panel coordinates.</summary>
    public abstract class MouseEventBase<T> : EventBase<T> where T : MouseEventBase<T>, new()
    {
        public Vector2 mousePosition { get; internal set; }
    }

    /// <summary>The mouse entered the element or one of its descendants; sent to the element only.</summary>
    public class MouseEnterEvent : MouseEventBase<MouseEnterEvent>
    {
        internal override bool Bubbles => false;
    }

    /// <summary>The mouse left the element and its descendants; sent to the element only.</summary>
    public class MouseLeaveEvent : MouseEventBase<MouseLeaveEvent>
    {
        internal override bool Bubbles => false;
    }

    /// <summary>The mouse moved over the element; bubbles.</summary>
    public class MouseMoveEvent : MouseEventBase<MouseMoveEvent> { }

    /// <summary>A field's value changed; bubbles.</summary>
    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; internal set; }
        public T newValue { get; internal set; }
    }

    /// <summary>A control holding a value of type T whose changes are announced with <see cref="ChangeEvent{T}"/>.</summary>
    public interface INotifyValueChanged<T>
    {
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is VisualElement element)
            {
                element.RegisterCallback(callback);
                return true;
            }
            return false;
        }
    }
}
