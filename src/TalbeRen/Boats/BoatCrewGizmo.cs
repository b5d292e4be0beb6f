/*
 * Copies three crew ring layout settings from the inspector into static properties when the
 * component is enabled, so any code reading RadiusMul, StartAngleDeg or GapDeg gets the values of
 * the most recently enabled instance. Until an instance is enabled, the statics keep their
 * defaults of 1, 0 and 0.
 */
using UnityEngine;

namespace TalbeRen.Boats
{
    /// <summary>
    /// Korsan (crew) halka yerleşimi ayarları. OnEnable'da inspector değerleri
    /// statik RadiusMul / StartAngleDeg / GapDeg özelliklerine yazılır; runtime
    /// yerleşim bunları okur. Önizleme alanları edit-time görseli içindir.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BoatCrewGizmo : MonoBehaviour
    {
        /// <summary>
        /// Each enable overwrites the shared statics, so with several instances the last one
        /// enabled wins. Disabling an instance does not restore the defaults.
        /// </summary>
        private void OnEnable()
        {
            RadiusMul = _radiusMul;
            StartAngleDeg = _startAngleDeg;
            GapDeg = _gapDeg;
        }

        /// <summary>
        /// The radius multiplier is floored at 0.1 by the Min attribute, so the scaled ring radius
        /// cannot collapse to zero or turn negative.
        /// </summary>
        [Header("RUNTIME crew yerlesimi (buradaki ayarlar oyunu surer)")]
        [Tooltip("Korsan halka yaricapi CARPANI. BoatSizes.AttachRadius bununla carpilir (boyutla olcekli kalir). 1 = degismez.")]
        [SerializeField, Min(0.1f)] private float _radiusMul = 1f;
        [Tooltip("Ilk bolmenin baslangic acisi (derece). Tum sektor merkezleri bu kadar kayar. 0 = bot onu (+Z).")]
        [SerializeField] private float _startAngleDeg = 0f;
        [Tooltip("BOLMELER ARASI ACI (derece): komsu sektorler arasinda birakilan bosluk. 0 = bosluksuz (bitisik).")]
        [SerializeField, Range(0f, 90f)] private float _gapDeg = 0f;

        [Header("Gizmo onizleme (edit-time)")]
        [Tooltip("Onizleme halka yaricapi (M boyut ~1.27; runtime gercek radius boyuta gore olceklenir).")]
        [SerializeField] private float _previewBaseRadius = 1.27f;
        [SerializeField] private float _waterlineY = -0.3f;
        [Tooltip("Kac korsanlik yerlesimleri onizle (or. 2 ve 3).")]
        [SerializeField] private int[] _previewCounts = { 2, 3 };
        [SerializeField] private float _seatRadius = 0.28f;

        /// <summary>
        /// These statics are shared by every boat. Their setters are private, so only this
        /// component's OnEnable can change them.
        /// </summary>
        public static float RadiusMul { get; private set; } = 1f;
        public static float StartAngleDeg { get; private set; } = 0f;
        public static float GapDeg { get; private set; } = 0f;
    }
}
