using System;
using ObveRa.Core;
using TalbeRen.Systems;
using UnityEngine;

namespace ObveRa.TalbeRen.UI.Gameplay
{
    /// <summary>
    /// Keeps a UI object visible and interactive only on the host.
    ///
    /// Hiding goes through a CanvasGroup, so the object itself stays active.
    /// </summary>
    public class HostOnlyVisibility : MonoBehaviour
    {
        [Tooltip("Object shown only on the host. Empty = this GameObject.")]
        [SerializeField] private GameObject _target;

        private ConnectionSystem _connection;
        private CanvasGroup _group;

        // Starts true so the first SetShown(false) in Awake takes effect.
        private bool _shown = true;

        private void Awake()
        {
            GameObject root = _target != null ? _target : gameObject;
            // Reuses an existing CanvasGroup and adds one only when missing.
            if (!root.TryGetComponent(out _group))
                _group = root.AddComponent<CanvasGroup>();

            // Hidden until host status is known. If systems never resolve, it stays hidden.
            SetShown(false);

            if (CoreSystemHandler.Instance != null)
                CoreSystemHandler.Instance.WhenReady(ResolveSystems);
        }

        private void ResolveSystems()
        {
            if (this == null) return;

            this.TryGetSystem<ConnectionSystem, CoreSystemHandler>(out _connection);
        }

        private void Update()
        {
            // Polled every frame, so gaining or losing host status updates it.
            SetShown(_connection != null && _connection.IsHost);
        }

        // Null and shown checks stop us touching the group every frame.
        private void SetShown(bool show)
        {
            if (_group == null || _shown == show) return;

            _shown = show;
            // Alpha alone would leave an invisible control clickable, so raycasts and interaction
            // follow it.
            _group.alpha = show ? 1f : 0f;
            _group.blocksRaycasts = show;
            _group.interactable = show;
        }
    }
}
