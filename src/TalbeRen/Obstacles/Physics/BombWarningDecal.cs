/*
 * Animates a pooled ground decal through two phases set by Begin. Up to the landing time it grows
 * from the start scale to full diameter while its alpha rises to the maximum. After landing it
 * shrinks and fades over the restore window. Tick returns true when that window ends, which is the
 * caller's signal to return it to the pool.
 */
using UnityEngine;

namespace TalbeRen.Obstacles.Physics
{
    /// <summary>
    /// Havuzlanan (<see cref="ObstaclePool{T}"/>) zemin uyarısı — bombanın iniş noktasının altına
    /// yerleştirilen yarı-şeffaf bir dekal diski. Uyarı süresince ölçeği büyür ve alfası artar;
    /// iniş anından sonra kapanış penceresi boyunca küçülüp söner, ardından havuza dönmeye hazır olur.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BombWarningDecal : MonoBehaviour
    {
        // Havuzdan alındığında BombArena tarafından atanır.
        public ObstaclePool<BombWarningDecal> OwnerPool { get; set; }

        [Tooltip("Alfa/renk değişecek dekal renderer'ı — boşsa çocuklarda otomatik aranır.")]
        [SerializeField] Renderer _decalRenderer;

        [Tooltip("Uyarı başlangıcındaki (henüz belli belirsiz) ölçek çarpanı — 0..1, hedef ölçeğe oran.")]
        [SerializeField, Range(0.05f, 1f)] float _startScale01 = 0.35f;

        [Tooltip("Tam koyulaştığında (iniş anında) ulaşılan en yüksek alfa (0..1).")]
        [SerializeField, Range(0f, 1f)] float _maxAlpha = 0.85f;

        Material _instanceMat;
        float _warnStart, _landTime, _restoreEnd, _diameter;

        void Awake()
        {
            if (_decalRenderer == null) _decalRenderer = GetComponentInChildren<Renderer>(true);
            // Reading .material gives this renderer its own material copy, so fading one decal
            // does not affect the others. That copy is destroyed in OnDestroy.
            if (_decalRenderer != null) _instanceMat = _decalRenderer.material;
        }

        void OnDestroy()
        {
            if (_instanceMat != null) Destroy(_instanceMat);
        }

        public void Begin(Vector3 pos, float warnStart, float landTime, float restoreEnd, float radius)
        {
            // The small lift keeps the disc just above the ground surface.
            transform.position = pos + Vector3.up * 0.02f;
            _diameter = Mathf.Max(0.01f, radius) * 2f;
            _warnStart = warnStart;
            // Forces warnStart < landTime < restoreEnd, so both phase lengths stay positive.
            _landTime = Mathf.Max(landTime, warnStart + 1e-4f);
            _restoreEnd = Mathf.Max(restoreEnd, _landTime + 1e-4f);
            Tick(warnStart);
        }

        public bool Tick(float time)
        {
            float alpha, scaleMult;
            // The landing moment itself still belongs to the warning phase, at full size and
            // alpha.
            if (time <= _landTime)
            {
                float prep = Mathf.Max(1e-4f, _landTime - _warnStart);
                float t = Mathf.Clamp01((time - _warnStart) / prep);
                alpha = t;
                // With a start scale of 0.35, halfway through the warning the scale is 0.675 of
                // the diameter.
                scaleMult = Mathf.Lerp(_startScale01, 1f, t);
            }
            else
            {
                float rest = Mathf.Max(1e-4f, _restoreEnd - _landTime);
                float t = Mathf.Clamp01((time - _landTime) / rest);
                alpha = 1f - t;
                scaleMult = Mathf.Lerp(1f, _startScale01, t);
            }
            float s = scaleMult * _diameter;
            // Only X and Z scale; Y stays 1, so the disc keeps its thickness.
            transform.localScale = new Vector3(s, 1f, s);
            if (_instanceMat != null)
            {
                Color c = _instanceMat.color;
                c.a = alpha * _maxAlpha;
                _instanceMat.color = c;
            }
            // True once the restore window is over.
            return time >= _restoreEnd;
        }
    }
}
