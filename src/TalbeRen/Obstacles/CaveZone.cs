/*
 * Swaps the global fog, the ambient light and the camera far clip to cave values while the local
 * player's boat is inside any cave zone, and restores them after it leaves the last one. A static
 * counter shared by all zones tracks how many zones the local boat overlaps, so only the first
 * entry captures the previous settings and only the final exit restores them. The saved values are
 * static too and hold one snapshot at a time. IsLocalBoat filters out boats not owned by a spawned
 * local player.
 */
using TalbeRen.Boats;
using TalbeRen.CameraRig;
using TalbeRen.Players;
using UnityEngine;

namespace TalbeRen.Obstacles
{
    /// <summary>
    /// Mağara ortamı için tetik alanı. Yerel kayıtlı+owner tekne zonea girdiğinde
    /// fog/ambient/far clip geçici değiştirilir, son alandan çıkınca eski değerler geri yüklenir.
    /// </summary>
    [RequireComponent(typeof(Collider))]
    public sealed class CaveZone : MonoBehaviour
    {
        [Header("Mağara Ortamı")]
        [SerializeField] private Color _fogColor = new Color(0.02f, 0.02f, 0.03f);
        [SerializeField, Min(0f)] private float _fogDensity = DefaultFogDensity;
        [SerializeField] private Color _ambientColor = new Color(0.03f, 0.03f, 0.04f);
        [SerializeField, Min(1f)] private float _camFarClip = DefaultCamFarClip;

        private const float DefaultFogDensity = 0.12f;
        private const float DefaultCamFarClip = 40f;

        /// <summary>Yerel tekne (overlap'lerde de doğru) kaç alanın içinde — giriş/çıkış sayaç.</summary>
        private static int _insideCount;

        public static bool LocalInside => _insideCount > 0;

        /// <summary>
        /// Snapshot taken in EnterCave; fog start/end and ambient intensity are never changed here
        /// but are saved and restored anyway.
        /// </summary>
        private static bool _prevFog;
        private static Color _prevFogColor;
        private static FogMode _prevFogMode;
        private static float _prevFogDensity;
        private static float _prevFogStart;
        private static float _prevFogEnd;
        private static UnityEngine.Rendering.AmbientMode _prevAmbientMode;
        private static Color _prevAmbientLight;
        private static float _prevAmbientIntensity;
        private static float _prevFarClip;
        /// <summary>
        /// False when no camera rig existed at entry, so the exit does not write an uncaptured far
        /// clip.
        /// </summary>
        private static bool _prevFarClipCaptured;

        private void OnTriggerEnter(Collider other)
        {
            // Post-increment: only the 0 to 1 transition applies the cave look. E.g. entering zone
            // A (0→1, apply), entering overlapping B (1→2), leaving A (2→1), leaving B (1→0,
            // restore).
            if (IsLocalBoat(other) && _insideCount++ == 0) EnterCave();
        }

        private void OnTriggerExit(Collider other)
        {
            if (IsLocalBoat(other))
            {
                // Clamped at zero so an exit without a matching entry cannot drive the count
                // negative, which would stop the next entry from applying the cave look.
                _insideCount = Mathf.Max(0, _insideCount - 1);
                if (_insideCount == 0) ExitCave();
            }
        }

        private void EnterCave()
        {
            _prevFog = RenderSettings.fog;
            _prevFogColor = RenderSettings.fogColor;
            _prevFogMode = RenderSettings.fogMode;
            _prevFogDensity = RenderSettings.fogDensity;
            _prevFogStart = RenderSettings.fogStartDistance;
            _prevFogEnd = RenderSettings.fogEndDistance;
            _prevAmbientMode = RenderSettings.ambientMode;
            _prevAmbientLight = RenderSettings.ambientLight;
            _prevAmbientIntensity = RenderSettings.ambientIntensity;

            // The values of the zone entered first stay in effect while overlapping zones are
            // entered, since those do not reapply.
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogColor = _fogColor;
            RenderSettings.fogDensity = _fogDensity;
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = _ambientColor;

            var cam = BoatCameraRig.Active;
            _prevFarClipCaptured = cam != null;
            if (cam != null)
            {
                _prevFarClip = cam.FarClipPlane;
                cam.FarClipPlane = _camFarClip;
            }
        }

        private void ExitCave()
        {
            RenderSettings.fog = _prevFog;
            RenderSettings.fogColor = _prevFogColor;
            RenderSettings.fogMode = _prevFogMode;
            RenderSettings.fogDensity = _prevFogDensity;
            RenderSettings.fogStartDistance = _prevFogStart;
            RenderSettings.fogEndDistance = _prevFogEnd;
            RenderSettings.ambientMode = _prevAmbientMode;
            RenderSettings.ambientLight = _prevAmbientLight;
            RenderSettings.ambientIntensity = _prevAmbientIntensity;

            // The far clip is restored only if it was captured at entry and a rig is still active.
            if (_prevFarClipCaptured && BoatCameraRig.Active != null)
                BoatCameraRig.Active.FarClipPlane = _prevFarClip;
        }

        /// <summary>Collider'ın bağlı olduğu NetworkBoat'a kayıtlı+owner PiratePlayer varsa (yerel) true.</summary>
        private static bool IsLocalBoat(Collider other)
        {
            // Boats are matched to players by BoatIndex; the result is true only if some player on
            // that boat is spawned and owned locally.
            var boat = other.GetComponentInParent<NetworkBoat>();
            if (boat == null) return false;
            var players = PiratePlayer.Active;
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                if (p != null && p.BoatIndex == boat.BoatIndex && p.IsSpawned && p.IsOwner) return true;
            }
            return false;
        }
    }
}
