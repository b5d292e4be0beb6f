// Stand-in for UnityEngine.UIElements (UI Toolkit): a tree of named elements keeping their style values and registered callbacks; no panel lays out, renders or dispatches pointer events.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum Visibility { Visible = 0, Hidden = 1 }
    public enum DisplayStyle { Flex = 0, None = 1 }

    public struct StyleLength
    {
        public float value;
        public StyleLength(float v) { value = v; }
        public static implicit operator StyleLength(float v) { return new StyleLength(v); }
    }

    public struct StyleEnum<T> where T : struct, IConvertible
    {
        public T value;
        public StyleEnum(T v) { value = v; }
        public static implicit operator StyleEnum<T>(T v) { return new StyleEnum<T>(v); }
    }

    public interface IStyle
    {
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
    }

    // Nothing is laid out, so every resolved size is 0.
    public interface IResolvedStyle
    {
        float width { get; }
        float height { get; }
    }

    internal sealed class ElementStyle : IStyle, IResolvedStyle
    {
        public StyleLength left { get; set; }
        public StyleLength top { get; set; }
        public StyleEnum<Visibility> visibility { get; set; }
        public StyleEnum<DisplayStyle> display { get; set; }
        public float width { get { return 0f; } }
        public float height { get { return 0f; } }
    }

    public abstract class EventBase
    {
        public bool isPropagationStopped { get; private set; }
        public void StopPropagation() { isPropagationStopped = true; }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
    }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; set; }
        public Vector3 position { get; set; }
        public Vector3 localPosition { get; set; }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }

    public sealed class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent>
    {
        public int pointerId { get; set; }
    }

    public class MeshGenerationContext
    {
        public Painter2D painter2D { get; } = new Painter2D();
    }

    // Nothing is tessellated or drawn.
    public class Painter2D
    {
        public Color fillColor { get; set; } = Color.white;
        public void BeginPath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void ClosePath() { }
        public void Fill() { }
    }

    public class VisualElement
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly Dictionary<Type, List<Delegate>> _callbacks = new Dictionary<Type, List<Delegate>>();
        private readonly HashSet<int> _capturedPointers = new HashSet<int>();

        public string name { get; set; }
        public VisualElement parent { get; private set; }
        private readonly ElementStyle _style = new ElementStyle();

        public IStyle style { get { return _style; } }
        public IResolvedStyle resolvedStyle { get { return _style; } }
        public Rect contentRect { get { return new Rect(0f, 0f, resolvedStyle.width, resolvedStyle.height); } }
        public Action<MeshGenerationContext> generateVisualContent { get; set; }

        public void Add(VisualElement child)
        {
            if (child.parent != null) child.parent._children.Remove(child);
            child.parent = this;
            _children.Add(child);
        }

        public IEnumerable<VisualElement> Children() { return _children; }

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase<TEventType>, new()
        {
            if (!_callbacks.TryGetValue(typeof(TEventType), out var list)) _callbacks[typeof(TEventType)] = list = new List<Delegate>();
            list.Add(callback);
        }

        /// <summary>
        /// Captures are kept per element in this stub, so another element's capture of the same
        /// pointer is not released and no PointerCaptureOutEvent is sent. In Unity, a pointer has
        /// only one capturing element at a time.
        /// </summary>
        public void CapturePointer(int pointerId) { _capturedPointers.Add(pointerId); }
        public bool HasPointerCapture(int pointerId) { return _capturedPointers.Contains(pointerId); }
        public void ReleasePointer(int pointerId) { _capturedPointers.Remove(pointerId); }
    }

    public static class UQueryExtensions
    {
        // The first element at or below e with the given name and type (depth first).
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            if (e == null) return null;
            // className is never checked in this stub. In Unity, a given class name must also be
            // among the element's USS classes.
            if (e is T t && (name == null || e.name == name)) return t;
            foreach (var child in e.Children())
            {
                var found = Q<T>(child, name, className);
                if (found != null) return found;
            }
            return null;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class UxmlElementAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class UxmlAttributeAttribute : Attribute { }
}
