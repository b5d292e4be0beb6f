using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.Utils;
using Steamworks;
using UnityEngine;

namespace ObveRa.Platforms.Steam
{
    /// <summary>
    /// The Steam overlay: its browser, the shared store page, and the Steam dialogs a Steamworks
    /// game is expected to offer.
    /// </summary>
    [RequireSystem(typeof(SteamSystem))]
    public sealed class SteamOverlaySystem : IGameSystem
    {
        private readonly SteamSystem _steam;

        public string SystemId => "SteamOverlaySystem";
        /// <summary>
        /// Requires Steam running and the overlay enabled for this game. Otherwise pages open in
        /// the system browser.
        /// </summary>
        public bool IsAvailable => _steam.IsAvailable && _steam.IsOverlayEnabled;

        public SteamOverlaySystem(SteamSystem steam) { _steam = steam; }

        public async UniTask Initialize()
        {
            await UniTask.CompletedTask;
        }

        /// <summary>
        /// Opens a page in the Steam overlay, falling back to the system browser when Steam is not
        /// running or the overlay is off for this game.
        /// </summary>
        /// <remarks>
        /// modal does nothing in the fallback.
        /// </remarks>
        public void OpenUrl(string url, bool modal = false)
        {
            // A null or empty URL is ignored on both paths.
            if (string.IsNullOrEmpty(url)) return;
            if (IsAvailable) SteamFriends.ActivateGameOverlayToWebPage(url, modal ? EActivateGameOverlayToWebPageMode.k_EActivateGameOverlayToWebPageMode_Modal : EActivateGameOverlayToWebPageMode.k_EActivateGameOverlayToWebPageMode_Default);
            else Application.OpenURL(url);
        }

        /// <param name="appId">0 opens this game's store page.</param>
        public void OpenStorePage(uint appId = 0u, bool addToCart = false)
        {
            if (appId == 0u) appId = _steam.AppId;
            // If the app id is still zero, none is known and there is no page to open.
            if (appId == 0u)
            {
                GameLogger.Warning("No app id to open a store page for (Steam is not running).", SystemId);
                return;
            }
            // Without the overlay the public store page opens in the browser, and addToCart is
            // dropped.
            if (IsAvailable) SteamFriends.ActivateGameOverlayToStore(new AppId_t(appId), addToCart ? EOverlayToStoreFlag.k_EOverlayToStoreFlag_AddToCartAndShow : EOverlayToStoreFlag.k_EOverlayToStoreFlag_None);
            else Application.OpenURL($"https://store.steampowered.com/app/{appId}/");
        }

        /// <summary>Opens a player's Steam profile.</summary>
        public void OpenUserProfile(ulong steamId)
        {
            if (steamId == 0ul) return;
            // Without the overlay the public community profile opens in the browser instead.
            if (IsAvailable) SteamFriends.ActivateGameOverlayToUser("steamid", new CSteamID(steamId));
            else Application.OpenURL($"https://steamcommunity.com/profiles/{steamId}");
        }

        /// <summary>
        /// Opens one of Steam's own dialogs in the overlay.
        /// </summary>
        /// <returns>False when the overlay is not available.</returns>
        public bool OpenDialog(SteamOverlayDialog dialog)
        {
            // Steam's dialogs have no browser equivalent, so this returns false rather than
            // falling back.
            if (!IsAvailable) return false;
            SteamFriends.ActivateGameOverlay(DialogName(dialog));
            return true;
        }

        /// <summary>
        /// Where Steam puts its achievement and invite notifications.
        /// </summary>
        public void SetNotificationPosition(SteamNotificationCorner corner, int insetX = 0, int insetY = 0)
        {
            // This checks only that Steam is running, not whether the overlay is enabled.
            if (!_steam.IsAvailable) return;
            // Any corner not listed, BottomRight included, becomes bottom right.
            var position = corner switch
            {
                SteamNotificationCorner.TopLeft => ENotificationPosition.k_EPositionTopLeft,
                SteamNotificationCorner.TopRight => ENotificationPosition.k_EPositionTopRight,
                SteamNotificationCorner.BottomLeft => ENotificationPosition.k_EPositionBottomLeft,
                _ => ENotificationPosition.k_EPositionBottomRight,
            };
            SteamUtils.SetOverlayNotificationPosition(position);
            SteamUtils.SetOverlayNotificationInset(insetX, insetY);
        }

        /// <summary>
        /// Any dialog value not listed opens the achievements dialog.
        /// </summary>
        private static string DialogName(SteamOverlayDialog dialog) => dialog switch
        {
            SteamOverlayDialog.Friends => "friends",
            SteamOverlayDialog.Community => "community",
            SteamOverlayDialog.Players => "players",
            SteamOverlayDialog.Settings => "settings",
            SteamOverlayDialog.OfficialGameGroup => "officialgamegroup",
            SteamOverlayDialog.Stats => "stats",
            _ => "achievements",
        };
    }
}
