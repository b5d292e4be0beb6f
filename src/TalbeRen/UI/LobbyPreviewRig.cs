/*
 * Gives each lobby seat its own off-screen preview. Create makes a GameObject that is kept across
 * scene loads, adds this component and calls Setup. For every seat in LobbyPreviewSeats, Setup
 * allocates a 256×256 render texture and a child camera that draws into it. UI code later fetches
 * a seat's texture by index with GetSlotTexture, and OnDestroy releases every texture.
 */
using TalbeRen.Networking;
using UnityEngine;

namespace TalbeRen.UI
{
    /// <summary>
    /// Her lobi koltuğu için ayrı bir [RenderTexture] ve ona çizen ekran dışı bir [Camera] kurar.
    /// </summary>
    public class LobbyPreviewRig : MonoBehaviour
    {
        private const float CameraDistance = 2.4f;
        private const float CameraHeight = 0.65f;
        private const int TextureSize = 256;
        private const int TextureDepthBits = 16;
        private const float CameraFov = 35f;
        private const float CameraNearClip = 0.3f;
        private const float CameraFarClip = 20f;
        private const float BgColorR = 0.06f;
        private const float BgColorG = 0.08f;
        private const float BgColorB = 0.14f;
        private const float BgColorA = 1f;
        /// <summary>
        /// One entry per seat, indexed by seat number; null until Setup runs.
        /// </summary>
        private RenderTexture[] _textures;

        /// <summary>
        /// [seat] koltuğunun [RenderTexture]'ı; geçersiz koltukta [null].
        /// </summary>
        public RenderTexture GetSlotTexture(int seat)
        {
            // Covers calls made before Setup as well as seats outside 0..SeatCount-1.
            if (_textures == null || seat < 0 || seat >= _textures.Length)
                return null;
            return _textures[seat];
        }

        public static LobbyPreviewRig Create()
        {
            var go = new GameObject("~LobbyPreviewRig");
            // Kept alive across scene loads so the preview textures stay usable after the lobby
            // scene changes.
            DontDestroyOnLoad(go);
            var rig = go.AddComponent<LobbyPreviewRig>();
            rig.Setup();
            return rig;
        }

        private void Setup()
        {
            int seats = LobbyPreviewSeats.SeatCount;
            _textures = new RenderTexture[seats];
            for (int seat = 0; seat < seats; seat++)
            {
                var rt = new RenderTexture(TextureSize, TextureSize, TextureDepthBits)
                {
                    name = $"LobbyPreviewRT_{seat}",
                };
                _textures[seat] = rt;

                var camGo = new GameObject($"LobbyPreviewCam_{seat}");
                camGo.transform.SetParent(transform, false);
                Vector3 seatPos = LobbyPreviewSeats.WorldPosition(seat);
                // The camera stands CameraDistance behind the seat on the -Z axis and CameraHeight
                // above it, so a seat at (3,0,0) gets a camera at (3,0.65,-2.4).
                camGo.transform.position = seatPos + new Vector3(0f, CameraHeight, -CameraDistance);
                // Aiming at the seat point raised by the same height keeps the view level, looking
                // along +Z.
                camGo.transform.LookAt(seatPos + Vector3.up * CameraHeight);

                var cam = camGo.AddComponent<Camera>();
                cam.targetTexture = rt;
                cam.fieldOfView = CameraFov;
                cam.nearClipPlane = CameraNearClip;
                cam.farClipPlane = CameraFarClip;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(BgColorR, BgColorG, BgColorB, BgColorA);
            }
        }

        private void OnDestroy()
        {
            if (_textures == null)
                return;
            foreach (var rt in _textures)
            {
                if (rt != null)
                    rt.Release();
            }
        }
    }
}
