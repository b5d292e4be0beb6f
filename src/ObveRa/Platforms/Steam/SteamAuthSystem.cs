using System.Collections.Generic;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.Utils;
using Steamworks;

namespace ObveRa.Platforms.Steam
{
    /// <summary>
    /// Owns user-auth tickets for Steam Web API access.
    /// </summary>
    /// <remarks>
    /// Tickets still open at shutdown are cancelled while Steam is available.
    /// </remarks>
    [RequireSystem(typeof(SteamSystem))]
    public sealed class SteamAuthSystem : IGameSystem, IShutdownSystem
    {
        /// <summary>
        /// Shorter than SteamAsync's 30-second default.
        /// </summary>
        private const float TicketTimeoutSeconds = 15f;

        private readonly SteamSystem _steam;
        /// <summary>
        /// Handles of tickets handed out and not yet cancelled.
        /// </summary>
        private readonly HashSet<uint> _open = new HashSet<uint>();

        public string SystemId => "SteamAuthSystem";
        /// <summary>
        /// Follows SteamSystem and is checked on every call.
        /// </summary>
        public bool IsAvailable => _steam.IsAvailable;

        public SteamAuthSystem(SteamSystem steam)
        {
            _steam = steam;
        }

        public UniTask Initialize()
        {
            return UniTask.CompletedTask;
        }

        /// <summary>
        /// Issues an auth ticket bound to <paramref name="identity"/> for a server's
        /// ISteamUserAuth/AuthenticateUserTicket call. Cancel it once that call returns.
        /// </summary>
        public async UniTask<SteamAuthTicket> GetWebApiTicketAsync(string identity = null,
                                                                  CancellationToken ct = default)
        {
            if (!IsAvailable)
                throw new System.InvalidOperationException("Steam is not running; no auth ticket can be issued.");

            // Assigned inside the trigger, which runs after the callback is registered, so match
            // compares against the handle of this request.
            HAuthTicket handle = HAuthTicket.Invalid;
            GetTicketForWebApiResponse_t response = await SteamAsync.NextCallbackAsync<GetTicketForWebApiResponse_t>(
                trigger: () => handle = SteamUser.GetAuthTicketForWebApi(string.IsNullOrEmpty(identity) ? null : identity),
                match: cb => cb.m_hAuthTicket == handle,
                ct: ct, timeoutSeconds: TicketTimeoutSeconds);

            // Failure or empty ticket: the handle is cancelled here because it is never added to
            // _open.
            if (response.m_eResult != EResult.k_EResultOK || response.m_cubTicket <= 0)
            {
                if (handle != HAuthTicket.Invalid)
                    SteamUser.CancelAuthTicket(handle);
                throw new SteamCallException("GetTicketForWebApiResponse_t", response.m_eResult.ToString());
            }

            // Tracked only after success, so Shutdown cancels only tickets that were handed out.
            _open.Add(handle.m_HAuthTicket);
            return new SteamAuthTicket(handle.m_HAuthTicket, ToHex(response.m_rgubTicket, response.m_cubTicket),
                identity, _steam.SteamId);
        }

        /// <summary>
        /// Hands a ticket back to Steam so its slot is released. Idempotent, and safe after
        /// shutdown has already cancelled it.
        /// </summary>
        public void Cancel(SteamAuthTicket ticket)
        {
            if (ticket == null) return;
            // Removing first makes a repeat Cancel, or a Cancel after Shutdown cleared the set,
            // return here.
            if (!_open.Remove(ticket.Handle)) return;
            // With Steam gone, the handle is dropped from tracking without calling the SDK.
            if (!IsAvailable) return;

            SteamUser.CancelAuthTicket(new HAuthTicket(ticket.Handle));
        }

        public UniTask Shutdown()
        {
            if (IsAvailable)
            {
                foreach (uint handle in _open)
                    SteamUser.CancelAuthTicket(new HAuthTicket(handle));
            }
            else if (_open.Count > 0)
            {
                GameLogger.Warning(
                    $"{_open.Count} auth ticket(s) could not be cancelled: Steam is already down.",
                    context: SystemId);
            }

            // Cleared in both branches, so later Cancel calls return early.
            _open.Clear();
            return UniTask.CompletedTask;
        }

        private static string ToHex(byte[] bytes, int length)
        {
            // Two hex characters per byte: bytes {0x0A, 0xFF, 0x01} become "0AFF01".
            var sb = new StringBuilder(length * 2);
            // Only the first length bytes are read, since the buffer can be larger than the
            // ticket.
            for (int i = 0; i < length; i++)
                sb.Append(bytes[i].ToString("X2"));
            return sb.ToString();
        }
    }

    /// <summary>
    /// One issued auth ticket. <see cref="Hex"/> is the ticket bytes as uppercase hex,
    /// the form AuthenticateUserTicket takes.
    /// </summary>
    public sealed class SteamAuthTicket
    {
        public string Hex { get; }
        public string Identity { get; }
        public ulong SteamId { get; }

        /// <summary>
        /// Internal so only the auth system can cancel by raw handle.
        /// </summary>
        internal uint Handle { get; }

        internal SteamAuthTicket(uint handle, string hex, string identity, ulong steamId)
        {
            Handle = handle;
            Hex = hex;
            Identity = identity;
            SteamId = steamId;
        }
    }
}
