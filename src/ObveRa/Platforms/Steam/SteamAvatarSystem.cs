using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.Utils;
using Steamworks;
using UnityEngine;

namespace ObveRa.Platforms.Steam
{
    /// <summary>
    /// Provides Steam profile avatars (<c>ISteamFriends</c>,
    /// <c>ISteamUtils::GetImageRGBA</c>) as ready <see cref="Texture2D"/> objects.
    ///
    /// <para>Avatars are loaded asynchronously by Steam. The first call for an
    /// avatar starts a download; the result is awaited through
    /// <see cref="AvatarImageLoaded_t"/> via <see cref="SteamAsync"/>, so this
    /// never blocks the game loop. Avatars are cached per (user, size) for the
    /// whole session, and a pending download is waited for up to three times.</para>
    ///
    /// <para>The avatar arrives bottom-up; it is flipped vertically so the
    /// texture is the right way up when drawn on screen.</para>
    /// </summary>
    [RequireSystem(typeof(SteamSystem))]
    public sealed class SteamAvatarSystem : IGameSystem, IShutdownSystem
    {
        /// <summary>
        /// Passed to every callback wait below, so one load can wait at most four times: once for
        /// the profile and up to three times for the image.
        /// </summary>
        private const float LoadTimeoutSeconds = 10f;

        private readonly SteamSystem _steam;

        private readonly Dictionary<(ulong steamId, SteamAvatarSize size), UniTask<Texture2D>> _cache =
            new Dictionary<(ulong, SteamAvatarSize), UniTask<Texture2D>>();

        /// <summary>Textures this system created, destroyed again on Shutdown.</summary>
        private readonly List<Texture2D> _owned = new List<Texture2D>();

        private CancellationTokenSource _lifetime = new CancellationTokenSource();

        public string SystemId => "SteamAvatarSystem";

        public bool IsAvailable => _steam.IsAvailable;

        public SteamAvatarSystem(SteamSystem steam)
        {
            _steam = steam;
        }

        public UniTask Initialize() => UniTask.CompletedTask;

        /// <summary>Avatar of the signed-in player.</summary>
        public UniTask<Texture2D> GetLocalAvatarAsync(SteamAvatarSize size = SteamAvatarSize.Medium,
            CancellationToken ct = default)
            => GetAvatarAsync(_steam.SteamId, size, ct);

        /// <summary>
        /// Avatar of any user, by SteamID. Returns null when Steam isn't running,
        /// the user has no avatar, or it could not be loaded — check before
        /// assigning it to a RawImage.
        /// </summary>
        public UniTask<Texture2D> GetAvatarAsync(ulong steamId,
            SteamAvatarSize size = SteamAvatarSize.Medium, CancellationToken ct = default)
        {
            // SteamID 0 is not a real user, so it returns null without touching Steam or the
            // cache.
            if (!IsAvailable || steamId == 0)
                return UniTask.FromResult<Texture2D>(null);

            var key = (steamId, size);
            // Keyed by user and size, so concurrent callers for the same avatar share one load
            // instead of starting several.
            if (!_cache.TryGetValue(key, out var task))
            {
                // Start the load now and keep the shared instance even if this
                // caller cancels — another caller may still want the result.
                task = LoadAsync(steamId, size, _lifetime.Token).Preserve();

                // Only cache a load that is still running or produced a texture;
                // a null result is not cached, so a later call asks again.
                if (task.Status == UniTaskStatus.Pending
                    || (task.Status == UniTaskStatus.Succeeded && task.GetAwaiter().GetResult() != null))
                {
                    _cache[key] = task;
                }
            }

            // The caller's token only ends its own wait. The shared load keeps running and stays
            // cached for other callers.
            return ct.CanBeCanceled ? task.AttachExternalCancellation(ct) : task;
        }

        public UniTask Shutdown()
        {
            // Stops loads still waiting on Steam. A fresh source lets the system serve requests
            // again after Shutdown.
            _lifetime.Cancel();
            _lifetime.Dispose();
            _lifetime = new CancellationTokenSource();

            // The cache is cleared before the textures are destroyed, so no cached task can hand
            // out a destroyed texture.
            _cache.Clear();
            foreach (var texture in _owned)
            {
                if (texture != null) UnityEngine.Object.Destroy(texture);
            }
            _owned.Clear();
            return UniTask.CompletedTask;
        }

        // --- Loading ----------------------------------------------------------

        private async UniTask<Texture2D> LoadAsync(ulong steamId, SteamAvatarSize size, CancellationToken ct)
        {
            try
            {
                var user = new CSteamID(steamId);

                // Ask Steam to (re)load the user info; if the avatar is already
                // known this returns false and no callback is coming.
                if (SteamFriends.RequestUserInformation(user, bRequireNameOnly: false))
                {
                    await SteamAsync.NextCallbackAsync<PersonaStateChange_t>(
                        null,
                        cb => cb.m_ulSteamID == steamId,
                        ct,
                        LoadTimeoutSeconds);
                }

                // -1 means Steam is still downloading the image.
                int image = GetImageHandle(user, size);
                // A handle of -1 means the image is still downloading. After three callback waits
                // the handle is taken as it is.
                for (int attempt = 0; image == -1 && attempt < 3; attempt++)
                {
                    await SteamAsync.NextCallbackAsync<AvatarImageLoaded_t>(
                        null,
                        cb => cb.m_steamID.m_SteamID == steamId,
                        ct,
                        LoadTimeoutSeconds);
                    image = GetImageHandle(user, size);
                }

                // Covers both 0, meaning no avatar set, and a -1 still left after the retries.
                if (image <= 0)
                {
                    _cache.Remove((steamId, size));
                    return null;
                }

                // The image stays in Steam's RAM; everything we need is in the
                // texture afterwards.
                var texture = SteamImage.ToTexture(image, "SteamAvatar");
                // Recorded so Shutdown can destroy every texture this system made.
                if (texture != null) _owned.Add(texture);
                return texture;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception exception)
            {
                // Not a game error — the user may simply have no avatar, or
                // Steam may be running in offline mode. Don't cache the failure
                // so a later call can try again.
                _cache.Remove((steamId, size));
                GameLogger.Warning($"Could not load the avatar of {steamId}: {exception.Message}", SystemId);
                return null;
            }
        }

        private static int GetImageHandle(CSteamID user, SteamAvatarSize size)
        {
            return size switch
            {
                SteamAvatarSize.Small  => SteamFriends.GetSmallFriendAvatar(user),
                SteamAvatarSize.Large  => SteamFriends.GetLargeFriendAvatar(user),
                _                      => SteamFriends.GetMediumFriendAvatar(user),
            };
        }
    }
}
