using UnityEngine;

namespace TalbeRen.Obstacles
{
    /// <summary>
    /// Görsel işaret: kendi ekseni etrafında sürekli döner.
    /// </summary>
    public sealed class SpinningIndicator : MonoBehaviour
    {
        [SerializeField] private float _degPerSec = 180f;
        [SerializeField] private Vector3 _axis = Vector3.up;

        /// <summary>
        /// The spin is frame-rate independent and turns about the local axis, in degrees per
        /// second.
        /// </summary>
        private void Update() => transform.Rotate(_axis, _degPerSec * Time.deltaTime, Space.Self);
    }
}
