/*
 * Sizes a zone's collider from a 2D size, in edit mode or at runtime, whenever the component is
 * enabled, validated or given a new Size. A SphereCollider takes precedence: its radius becomes X,
 * and the optional visual root is scaled to the diameter. Otherwise a BoxCollider takes X and Z
 * from the size and keeps its height.
 */
using UnityEngine;

namespace TalbeRen.Obstacles
{
    /// <summary>
    /// Havuz/girdap gibi level-design alanlarını kod tarafında kurulurken veya editörde anında
    /// ölçülendirir. Prefab varyantına dışarıdan override gerektirmez; yalnız collider ve
    /// isteğe bağlı görsel kök ölçeği değişir.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public sealed class ObstacleZoneSizer : MonoBehaviour
    {
        [Tooltip("Daire (SphereCollider) için yarıçap; dikdörtgen (BoxCollider) için X/Z boyutu.")]
        [SerializeField, Min(0.1f)] private Vector2 _size = new(8f, 8f);
        [Tooltip("Ölçeklenecek görsel/VFX kökü. Boşsa yalnız collider ölçeklenir.")]
        [SerializeField] private Transform _visualRoot;

        public Vector2 Size
        {
            get => _size;
            set
            {
                _size = value;
                // Setting Size resizes at once, so code that builds a zone needs no separate call.
                Apply();
            }
        }

        private void OnEnable() => Apply();
        private void OnValidate() => Apply();

        private void Apply()
        {
            if (TryGetComponent(out SphereCollider sphere))
            {
                // For a sphere, only X is used: size (8,8) gives radius 8 and visual scale 16 on X
                // and Z.
                sphere.radius = _size.x;
                // Görsel kök, SphereCollider çapına (2 × yarıçap) eşitlenir.
                ApplyVisualScale(_size.x * 2f, _size.x * 2f);
                return;
            }
            if (TryGetComponent(out BoxCollider box))
            {
                var size = box.size;
                size.x = _size.x;
                // Size.y maps to the box's Z axis; the box's Y height is left unchanged.
                size.z = _size.y;
                box.size = size;
                ApplyVisualScale(_size.x, _size.y);
            }
        }

        /// <summary>
        /// Only X and Z of the visual root's local scale change; its Y scale is kept.
        /// </summary>
        private void ApplyVisualScale(float x, float z)
        {
            if (_visualRoot == null)
                return;
            var scale = _visualRoot.localScale;
            scale.x = x;
            scale.z = z;
            _visualRoot.localScale = scale;
        }
    }
}
