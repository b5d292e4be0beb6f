/*
 * Turns its collider into a trigger that tells any entering or leaving BuoyantBody, found on the
 * other collider or its parents, which WaterChannel it entered or left. Without a channel,
 * triggers are ignored.
 */
using UnityEngine;

namespace TalbeRen.Water
{
    [RequireComponent(typeof(Collider))]
    [DisallowMultipleComponent]
    public sealed class WaterVolume : MonoBehaviour
    {
        [Tooltip("Bağlı kanal. Boşsa parent'tan (GetComponentInParent) bulunur.")]
        [SerializeField] private WaterChannel _channel;

        private void Reset()
        {
            // Unity calls Reset in the editor when the component is added, so the channel and the
            // trigger flag are filled in up front.
            _channel = GetComponentInParent<WaterChannel>();
            var col = GetComponent<Collider>();
            if (col != null) col.isTrigger = true;
        }

        private void OnEnable()
        {
            if (_channel == null) _channel = GetComponentInParent<WaterChannel>();
            var col = GetComponent<Collider>();
            if (col != null)
                col.isTrigger = true;
        }

        private void OnTriggerEnter(Collider other)
        {
            if (_channel == null) return;
            var body = other.GetComponentInParent<BuoyantBody>();
            if (body != null) body.EnterChannel(_channel);
        }

        private void OnTriggerExit(Collider other)
        {
            if (_channel == null) return;
            var body = other.GetComponentInParent<BuoyantBody>();
            if (body != null) body.ExitChannel(_channel);
        }
    }
}
