using Steamworks;
using UnityEngine;

namespace ObveRa.Platforms.Steam
{
    /// <summary>
    /// Converts a Steam image (an avatar) to a ready <see cref="Texture2D"/>.
    /// Used by <see cref="SteamAvatarSystem"/>.
    ///
    /// The raw pixel data arrives RGBA with the rows in the opposite order to
    /// what Unity expects, so the rows are flipped before upload.
    /// </summary>
    internal static class SteamImage
    {
        /// <summary>
        /// Builds a texture from a Steam image handle. The image stays in Steam's
        /// RAM — only the texture holds a copy, so the handle can be dropped once
        /// this returns. Returns null when the handle cannot be read.
        /// </summary>
        public static Texture2D ToTexture(int image, string name)
        {
            if (image <= 0) return null;
            if (!SteamUtils.GetImageSize(image, out uint width, out uint height)) return null;
            if (width == 0 || height == 0) return null;

            // Four bytes per pixel. A 64×64 image has 256-byte rows and 16384 bytes in all.
            int rowBytes = (int)width * 4;
            var pixels = new byte[rowBytes * (int)height];
            if (!SteamUtils.GetImageRGBA(image, pixels, pixels.Length)) return null;

            // Swap each row's block of 4-byte (RGBA) pixels top to bottom.
            var flipped = new byte[pixels.Length];
            for (int y = 0; y < height; y++)
            {
                // Output row y takes input row height-1-y. With 64 rows, row 0 takes row 63.
                System.Buffer.BlockCopy(pixels, (int)(height - 1 - y) * rowBytes,
                    flipped, y * rowBytes, rowBytes);
            }

            var texture = new Texture2D((int)width, (int)height, TextureFormat.RGBA32, mipChain: false)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
            };

            texture.LoadRawTextureData(flipped);
            // Frees the CPU copy. The pixels cannot be read back from this texture afterwards.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return texture;
        }
    }
}
