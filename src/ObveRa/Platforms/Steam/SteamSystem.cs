using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using AOT;
using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.Utils;
using Steamworks;
using UnityEngine;

namespace ObveRa.Platforms.Steam
{
    /// <summary>
    /// Owns the Steam API for a run of the game: starts it, services its callbacks, and shuts it down.
    ///
    /// This is foundation for the other Steam systems — when Steam is not running, nothing here is started and the
    /// game runs without it.
    ///
    /// The callback pump does nothing unless Steam actually came up.
    /// </summary>
    public sealed class SteamSystem : IGameSystem, IShutdownSystem, IQuittableSystem
    {
        public string SystemId => "SteamSystem";

        /// <summary>False when Steam is not running, not installed, or the game was not launched by it — an expected state, not an error.</summary>
        public bool IsAvailable { get; private set; }

        /// <summary>The app this session runs as, as reported by Steam.</summary>
        public uint AppId { get; private set; }

        public ulong SteamId { get; private set; }

        /// <summary>Why initialisation failed, for logging and a diagnostics screen. Empty when Steam is available.</summary>
        public string LastInitError { get; private set; } = string.Empty;

        public bool IsSteamDeck { get; private set; }
        public bool IsOverlayActive { get; private set; }

        /// <summary>The account's display name; empty when Steam is unavailable.</summary>
        public string PersonaName
        {
            get
            {
                return IsAvailable ? SteamFriends.GetPersonaName() ?? string.Empty : string.Empty;
            }
        }

        /// <summary>Whether the overlay can open at all. Can be false even while available — Remote Play, or the account has it switched off.</summary>
        public bool IsOverlayEnabled
        {
            get
            {
                return IsAvailable && SteamUtils.IsOverlayEnabled();
            }
        }

        /// <summary>The account's interface language, e.g. "english", "czech".</summary>
        public string GameLanguage { get; private set; } = string.Empty;

        public event Action<bool> OnOverlayToggled;
        public event Action OnLaunchParametersChanged;
        public event Action OnSteamClientShutdown;

        private readonly uint _appId;
        private readonly bool _restartThroughSteam;

        private CancellationTokenSource _pumpCts;
        private bool _shutDown;
        /// <summary>
        /// Static because the Steam API may be started only once per process, whichever instance
        /// does it; it is never cleared by TearDown.
        /// </summary>
        private static bool s_running;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Reset on load so that with domain reload disabled in the editor, a previous play
            // session's flag does not block this one.
            s_running = false;
        }

        public SteamSystem(uint appId, bool restartThroughSteam = true)
        {
            _appId = appId;
            _restartThroughSteam = restartThroughSteam;
        }

        #region System lifecycle

        public UniTask Initialize()
        {
            if (StudyLocalMode.Enabled)
            {
                LastInitError = "Local reconstruction: Steam integration is inactive.";
                return UniTask.CompletedTask;
            }

            if (s_running)
            {
                Fail("SteamAPI was already started in this process, and it cannot be started twice");
                return UniTask.CompletedTask;
            }

            // Checked before anything else uses the wrapper: a size mismatch means every struct marshal by it is wrong,
            // so nothing may run once this fails.
            if (!Packsize.Test())
            {
                Fail("Steamworks.NET packsize mismatch — the wrong Steamworks.NET build for this platform");
                return UniTask.CompletedTask;
            }

            if (!DllCheck.Test())
            {
                Fail("steam_api native library failed its version check — one or more DLLs are the wrong version");
                return UniTask.CompletedTask;
            }

            // With an app ID of 0 the relaunch check is skipped.
            if (_restartThroughSteam && _appId != 0)
            {
                try
                {
                    if (SteamAPI.RestartAppIfNecessary(new AppId_t(_appId)))
                    {
                        // Launched from outside Steam: the client was just asked to relaunch this game properly, and
                        // this copy has to go.
                        GameLogger.Warning("Started outside Steam — relaunching through the Steam client.", SystemId);
                        // Returns with IsAvailable still false, so the dependent Steam systems
                        // stay inactive until the quit completes.
                        Application.Quit();
                        return UniTask.CompletedTask;
                    }
                }
                catch (DllNotFoundException e)
                {
                    GameLogger.Error("steam_api library not found — the build is missing it.", e, SystemId);
                    Application.Quit();
                    return UniTask.CompletedTask;
                }
            }

            ESteamAPIInitResult result;
            try
            {
                result = SteamAPI.InitEx(out string diagnostics);
                if (result != ESteamAPIInitResult.k_ESteamAPIInitResult_OK)
                {
                    Fail($"{result}: {diagnostics}");
                    return UniTask.CompletedTask;
                }
            }
            catch (DllNotFoundException e)
            {
                Fail($"steam_api library not found: {e.Message}");
                return UniTask.CompletedTask;
            }

            // Set only after InitEx succeeded, so a failed attempt does not block a later one.
            s_running = true;
            IsAvailable = true;
            LastInitError = string.Empty;

            // Kept in a static field so the delegate is not garbage collected while native code
            // still holds a pointer to it.
            s_warningHook ??= OnSteamWarning;
            SteamClient.SetWarningMessageHook(s_warningHook);

            // Taken from Steam, so it can differ from the ID passed to the constructor.
            AppId = SteamUtils.GetAppID().m_AppId;
            SteamId = SteamUser.GetSteamID().m_SteamID;
            IsSteamDeck = SteamUtils.IsSteamRunningOnSteamDeck();
            GameLanguage = SteamApps.GetCurrentGameLanguage() ?? string.Empty;

            _overlayCallback = Callback<GameOverlayActivated_t>.Create(OnOverlayActivated);
            _urlLaunchCallback = Callback<NewUrlLaunchParameters_t>.Create(_ => OnLaunchParametersChanged?.Invoke());
            _clientShutdownCallback = Callback<SteamShutdown_t>.Create(OnClientShutdown);

            _pumpCts = new CancellationTokenSource();
            // Started only after the callbacks are registered, so none of their events is pumped
            // before there is a handler.
            PumpAsync(_pumpCts.Token).Forget();

            return UniTask.CompletedTask;
        }

        public string GetLaunchCommandLine()
        {
            // 1024 is the buffer size; a returned length of 0 or less gives an empty string.
            return IsAvailable && SteamApps.GetLaunchCommandLine(out string commandLine, 1024) > 0
                ? commandLine ?? string.Empty
                : string.Empty;
        }

        public void OnApplicationQuitting()
        {
            // Quit and Shutdown both tear down; the _shutDown flag makes the second call a no-op.
            TearDown();
        }

        public UniTask Shutdown()
        {
            TearDown();
            return UniTask.CompletedTask;
        }

        #endregion

        #region Private

        private Callback<GameOverlayActivated_t> _overlayCallback;
        private Callback<NewUrlLaunchParameters_t> _urlLaunchCallback;
        private Callback<SteamShutdown_t> _clientShutdownCallback;
        static SteamAPIWarningMessageHook_t s_warningHook;

        /// <summary>
        /// Callbacks only arrive from inside RunCallbacks, which this runs once per frame until cancelled.
        /// </summary>
        private async UniTaskVoid PumpAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    SteamAPI.RunCallbacks();
                }
                catch (Exception e)
                {
                    GameLogger.Error("A Steam callback handler threw.", e, SystemId);
                }

                // PreUpdate, so the frame's Update already sees the callback results.
                bool cancelled = await UniTask.Yield(PlayerLoopTiming.PreUpdate, ct).SuppressCancellationThrow();
                if (cancelled)
                    break;
            }
        }

        private void OnOverlayActivated(GameOverlayActivated_t cb)
        {
            // The field is a byte; any nonzero value means the overlay opened.
            IsOverlayActive = cb.m_bActive != 0;
            OnOverlayToggled?.Invoke(IsOverlayActive);
        }

        private void OnClientShutdown(SteamShutdown_t _)
        {
            // How to react is up to subscribers.
            GameLogger.Warning("The Steam client is shutting down.", SystemId);
            OnSteamClientShutdown?.Invoke();
        }

        // Steam's warning messages are forwarded to the game log.
        [MonoPInvokeCallback(typeof(SteamAPIWarningMessageHook_t))]
        private static void OnSteamWarning(int severity, StringBuilder text)
        {
            GameLogger.Warning(text, "SteamSystem");
        }

        private void TearDown()
        {
            if (_shutDown)
                return;
            _shutDown = true;

            // The pump stops and callbacks are released before SteamAPI.Shutdown, so no callback
            // runs against a shut-down API.
            _pumpCts?.Cancel();
            _pumpCts?.Dispose();
            _pumpCts = null;

            _overlayCallback?.Dispose();
            _urlLaunchCallback?.Dispose();
            _clientShutdownCallback?.Dispose();
            _overlayCallback = null;
            _urlLaunchCallback = null;
            _clientShutdownCallback = null;

            // Shuts down only an API that this instance actually started.
            if (IsAvailable)
            {
                IsAvailable = false;
                SteamAPI.Shutdown();
            }
        }

        private void Fail(string reason)
        {
            IsAvailable = false;
            LastInitError = reason;
            GameLogger.Warning($"Steam unavailable — {reason}", SystemId);
        }

        #endregion
    }
}
