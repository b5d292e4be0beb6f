/*
 * Scrolls a RawImage's texture by moving its uvRect origin by _speed UV units per second and
 * keeping the rect size, so the tiling stays the same; e.g. speed (0.1, 0) shifts one full texture
 * width every 10 seconds.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ObveRa.UI
{
    /// <summary>
    /// UI RawImage background scrolling via uvRect. Frame-rate independent.
    /// </summary>
    [RequireComponent(typeof(RawImage))]
    public class ScrollingTileBackgroundRawImage : MonoBehaviour
    {
        [SerializeField] private Vector2 _speed;

        private RawImage _rawImage;
        private Vector2 _currentOffset;

        private void Start()
        {
            _rawImage = GetComponent<RawImage>();
        }

        private void Update()
        {
            if (_speed == Vector2.zero) return;

            _currentOffset += _speed * Time.deltaTime;
            _rawImage.uvRect = new Rect(
                _currentOffset,
                _rawImage.uvRect.size);
        }
    }
}
