// Stand-in for Steamworks.NET: the API entry points; the Steam client is not running on this machine, so nothing starts.
using System;
using System.Text;

namespace Steamworks
{
    public enum ESteamAPIInitResult
    {
        k_ESteamAPIInitResult_OK = 0,
        k_ESteamAPIInitResult_FailedGeneric = 1,
        k_ESteamAPIInitResult_NoSteamClient = 2,
        k_ESteamAPIInitResult_VersionMismatch = 3,
    }

    public delegate void SteamAPIWarningMessageHook_t(int nSeverity, StringBuilder pchDebugText);

    public static class SteamAPI
    {
        public const string NotRunningMessage = "SteamAPI_Init failed: the Steam client is not running.";

        public static bool Init() => false;

        public static ESteamAPIInitResult InitEx(out string OutSteamErrMsg)
        {
            OutSteamErrMsg = NotRunningMessage;
            return ESteamAPIInitResult.k_ESteamAPIInitResult_NoSteamClient;
        }

        public static bool RestartAppIfNecessary(AppId_t unOwnAppID) => false;
        public static bool IsSteamRunning() => false;
        public static void RunCallbacks() { }
        public static void Shutdown() { }
    }

    public static class SteamClient
    {
        public static void SetWarningMessageHook(SteamAPIWarningMessageHook_t pFunction) { }
    }

    /// <summary>The wrapper's own build checks: this managed stand-in has no native side to mismatch.</summary>
    public static class Packsize
    {
        public static bool Test() => true;
    }

    public static class DllCheck
    {
        public static bool Test() => true;
    }

    /// <summary>A callback registration. Without a running client no callback is ever delivered.</summary>
    public sealed class Callback<T> : IDisposable where T : struct
    {
        public delegate void DispatchDelegate(T param);

        private DispatchDelegate _func;

        private Callback(DispatchDelegate func) { _func = func; }

        public static Callback<T> Create(DispatchDelegate func) => new Callback<T>(func);

        public void Unregister() { _func = null; }
        public void Dispose() { Unregister(); }
    }

    /// <summary>A call-result registration. Without a running client no result is ever delivered.</summary>
    public sealed class CallResult<T> : IDisposable where T : struct
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private APIDispatchDelegate _func;
        private SteamAPICall_t _call = SteamAPICall_t.Invalid;

        private CallResult(APIDispatchDelegate func) { _func = func; }

        public static CallResult<T> Create(APIDispatchDelegate func = null) => new CallResult<T>(func);

        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null) _func = func;
            _call = hAPICall;
        }

        public bool IsActive() => _call != SteamAPICall_t.Invalid;
        public void Cancel() { _call = SteamAPICall_t.Invalid; }
        public void Dispose() { Cancel(); _func = null; }
    }
}
