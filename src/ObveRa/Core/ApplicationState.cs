using UnityEngine;

namespace ObveRa.Core
{
    /// <summary>
    /// Process-wide lifecycle flags for components that survive scene loads
    /// (an event bus, a manager object). Lets their <c>OnDestroy</c> tell a real
    /// scene unload apart from shutdown.
    /// </summary>
    public static class ApplicationState
    {
        /// <summary>True once the application has begun quitting.</summary>
        public static bool IsQuitting { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Hook()
        {
            // Reset here because static state survives between play sessions when domain reload is
            // off.
            IsQuitting = false;

            // Remove before add keeps exactly one handler across such sessions.
            Application.quitting -= OnQuitting;
            Application.quitting += OnQuitting;
        }

        private static void OnQuitting() => IsQuitting = true;
    }
}
