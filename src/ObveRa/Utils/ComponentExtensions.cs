/*
 * Returns the component of type T on the same GameObject, adding one only when none exists.
 */
using UnityEngine;

namespace ObveRa.Utils
{
    public static class ComponentExtensions
    {
        public static T GetOrAddComponent<T>(this Component component) where T : Component
        {
            return component.TryGetComponent(out T valuable) ? valuable : component.gameObject.AddComponent<T>();
        }
    }
}
