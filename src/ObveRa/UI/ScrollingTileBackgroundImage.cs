using UnityEngine;
using UnityEngine.UI;

namespace ObveRa.UI
{
    /// <summary>
    /// UI Image background tile-scrolling via material offset.
    /// Clones the material per instance; uses shader property IDs; respects Time.
    /// </summary>
    [RequireComponent(typeof(Image))]
    public class ScrollingTileBackgroundImage : MonoBehaviour
    {
        [SerializeField] private Vector2 _speed;

        private Material _mat;
        private Vector2 _currentOffset;
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        private void Start()
        {
            var image = GetComponent<Image>();
            // Clone the material so the offset change stays on this Image; writing to a shared
            // material would scroll every Image that uses it.
            _mat = Instantiate(image.material);
            image.material = _mat;
        }

        private void Update()
        {
            if (_speed == Vector2.zero) return;

            _currentOffset += _speed * Time.deltaTime;
            _mat.SetTextureOffset(MainTexId, _currentOffset);
        }
        
        private void OnDestroy()
        {
            if (_mat != null)
                Destroy(_mat);
        }
    }
}
