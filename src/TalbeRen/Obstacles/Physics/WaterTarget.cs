/*
 * Draws a ground target decal that grows and darkens from the warning start to the hold end. Begin
 * places and sizes it and draws the first frame; each later frame the caller passes the current
 * time to Tick, which sets scale and alpha from it.
 */
using UnityEngine;

namespace TalbeRen.Obstacles.Physics
{
    /// <summary>
    /// Su/fıçı düşürme vuruşu için vurulacak yerdeki hedef dekal — saf görsel,
    /// yalnızca okunabilirlik için görüntü çizer.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WaterTarget : MonoBehaviour
    {
        public ObstaclePool<WaterTarget> OwnerPool { get; set; }

        [Tooltip("Uyarı başlangıcındaki (henüz belli belirsiz) ölçek çarpanı — 0..1, hedef ölçeğe oran.")]
        [SerializeField, Range(0.05f, 1f)] private float _startScale01 = 0.3f;
        [Tooltip("Alfa/renk değişecek dekal renderer'ı — boşsa çocuklarda otomatik aranır.")]
        [SerializeField] private Renderer _decalRenderer;
        [Tooltip("Tam koyulaştığında (düşüş başladığında) ulaşılan en yüksek alfa (0..1).")]
        [SerializeField, Range(0f, 1f)] private float _maxAlpha = 0.9f;

        private Material _instanceMat;
        private float _warnStart, _holdEnd, _diameter;

        private void Awake()
        {
            if (_decalRenderer == null)
                _decalRenderer = GetComponentInChildren<Renderer>(true);
            // Reading material gives this renderer its own material copy, so alpha changes leave
            // the shared asset alone; OnDestroy releases that copy.
            if (_decalRenderer != null)
                _instanceMat = _decalRenderer.material;
        }

        private void OnDestroy()
        {
            if (_instanceMat != null)
                Destroy(_instanceMat);
        }

        public void Begin(Vector3 pos, float warnStart, float holdEnd, float radius)
        {
            transform.position = pos + Vector3.up * 0.02f;
            _diameter = Mathf.Max(0.01f, radius) * 2f;
            _warnStart = warnStart;
            // Hold end is kept after the warning start, so the span in Tick never reaches zero.
            _holdEnd = Mathf.Max(holdEnd, warnStart + 0.0001f);
            Tick(warnStart);
        }

        public void Tick(float time)
        {
            // Example: warnStart 0, holdEnd 2, time 1 gives p 0.5; after holdEnd, p stays 1.
            float p = time <= _holdEnd ? Mathf.Clamp01((time - _warnStart) / Mathf.Max(0.0001f, _holdEnd - _warnStart)) : 1f;
            float scale = Mathf.Lerp(_startScale01, 1f, p) * _diameter;
            transform.localScale = new Vector3(scale, 1f, scale);
            if (_instanceMat != null)
            {
                var c = _instanceMat.color;
                c.a = p * _maxAlpha;
                _instanceMat.color = c;
            }
        }
    }
}
