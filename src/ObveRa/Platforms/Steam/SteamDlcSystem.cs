using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using ObveRa.Core;
using Steamworks;

namespace ObveRa.Platforms.Steam
{
    /// <summary>
    /// DLC ownership and queries (<c>ISteamApps</c>). Enumerates DLC, reports
    /// ownership, per-DLC install state, download progress and the earliest
    /// purchase date Steam exposes.
    /// </summary>
    [RequireSystem(typeof(SteamSystem))]
    public sealed class SteamDlcSystem : IGameSystem, IShutdownSystem
    {
        /// <summary>
        /// Names longer than this come back cut short.
        /// </summary>
        private const int MaxNameLength = 128;

        private readonly SteamSystem _steam;
        private Callback<DlcInstalled_t> _installedCallback;

        public string SystemId => "SteamDlcSystem";

        public bool IsAvailable => _steam.IsAvailable;

        /// <summary>
        /// Fires when Steam reports a DLC as installed, with the DLC's app id,
        /// even though the app is already running.
        /// </summary>
        public event Action<uint> OnDlcInstalled;

        public SteamDlcSystem(SteamSystem steam)
        {
            _steam = steam;
        }

        public UniTask Initialize()
        {
            if (!IsAvailable) return UniTask.CompletedTask;

            // Registered only when Steam is running, so OnDlcInstalled never fires otherwise.
            _installedCallback = Callback<DlcInstalled_t>.Create(
                cb => OnDlcInstalled?.Invoke(cb.m_nAppID.m_AppId));

            return UniTask.CompletedTask;
        }

        public UniTask Shutdown()
        {
            _installedCallback?.Dispose();
            _installedCallback = null;
            OnDlcInstalled = null;
            return UniTask.CompletedTask;
        }

        /// <summary>
        /// True only when the DLC is installed — not merely licensed on the
        /// account. Synchronous.
        /// </summary>
        public bool HasDlc(uint dlcAppId)
        {
            // App id 0 is rejected before Steam is asked.
            return IsAvailable
                && dlcAppId != 0
                && SteamApps.BIsDlcInstalled(new AppId_t(dlcAppId));
        }

        /// <summary>True when the account owns the DLC, installed or not.</summary>
        public bool IsOwned(uint dlcAppId)
        {
            return IsAvailable
                && dlcAppId != 0
                && SteamApps.BIsSubscribedApp(new AppId_t(dlcAppId));
        }

        /// <summary>
        /// Earliest purchase time Steam knows for the DLC, in UTC. Null when
        /// Steam is not running or Steam reports no purchase time.
        /// </summary>
        public DateTime? GetPurchaseTimeUtc(uint dlcAppId)
        {
            if (IsAvailable && dlcAppId != 0)
            {
                uint unix = SteamApps.GetEarliestPurchaseUnixTime(new AppId_t(dlcAppId));
                if (unix != 0)
                    return DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime;
            }
            return null;
        }

        /// <summary>
        /// All DLC Steam associates with the game, installed or not. Names are
        /// read into a buffer of <see cref="MaxNameLength"/> characters, so
        /// longer names come back truncated.
        /// </summary>
        public IReadOnlyList<SteamDlcInfo> GetAllDlc()
        {
            var result = new List<SteamDlcInfo>();
            if (!IsAvailable) return result;

            int count = SteamApps.GetDLCCount();

            for (int i = 0; i < count; i++)
            {
                // Entries Steam refuses to return are skipped, so the list can be shorter than the
                // count.
                if (SteamApps.BGetDLCDataByIndex(i, out AppId_t appId, out bool isAvailable,
                    out string name, MaxNameLength))
                {
                    result.Add(new SteamDlcInfo(appId.m_AppId, name ?? string.Empty, isAvailable));
                }
            }

            return result;
        }

        public void Install(uint dlcAppId)
        {
            // Only requests the install. Completion arrives later through OnDlcInstalled.
            if (IsAvailable && dlcAppId != 0)
                SteamApps.InstallDLC(new AppId_t(dlcAppId));
        }

        public void Uninstall(uint dlcAppId)
        {
            if (IsAvailable && dlcAppId != 0)
                SteamApps.UninstallDLC(new AppId_t(dlcAppId));
        }

        /// <summary>
        /// Byte-level download progress for a DLC Steam is actively installing.
        /// Returns false when there is no download to report, or with Steam absent.
        /// </summary>
        public bool TryGetDownloadProgress(uint dlcAppId, out float progress01)
        {
            progress01 = 0f;
            if (!IsAvailable || dlcAppId == 0) return false;

            if (SteamApps.GetDlcDownloadProgress(new AppId_t(dlcAppId),
                out ulong downloaded, out ulong total) && total > 0)
            {
                // Divides in double so large byte counts keep precision. For example, 512 MiB of 1
                // GiB gives 0.5.
                progress01 = (float)((double)downloaded / total);
                return true;
            }
            return false;
        }
    }

    public readonly struct SteamDlcInfo
    {
        public readonly uint AppId;
        public readonly string Name;

        /// <summary>Steamworks' availability flag for the DLC.</summary>
        public readonly bool IsOnStore;

        public SteamDlcInfo(uint appId, string name, bool isOnStore)
        {
            AppId = appId;
            Name = name;
            IsOnStore = isOnStore;
        }
    }
}
