using System;
using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.Platforms.Steam;

namespace TalbeRen.Steam
{
    /// <summary>
    /// TalbeRen' Steam friends glue, built on the kit's <see cref="SteamPresenceSystem"/>:
    /// rich presence under the status tokens (<c>#Status_InMenu</c> / <c>#Status_Solo</c> /
    /// <c>#Status_InLobby</c> / <c>#Status_Racing</c>), the joinable room code
    /// (<see cref="SetInRoom"/> + <see cref="OnJoinRequested"/>), and the friend invite picker
    /// (<see cref="InviteFriends"/>).
    /// </summary>
    [RequireSystem(typeof(SteamPresenceSystem))]
    public sealed class PuffSteamPresence : IGameSystem, IShutdownSystem
    {
        public string SystemId => "PuffSteamPresence";

        private const string TokenInMenu = "#Status_InMenu";
        private const string TokenSolo = "#Status_Solo";
        private const string TokenInLobby = "#Status_InLobby";
        private const string TokenRacing = "#Status_Racing";
        private const string RoomCodeKey = "roomcode";

        private readonly SteamPresenceSystem _presence;

        /// <summary>Normalized room code a friend's join request handed us.</summary>
        public event Action<string> OnJoinRequested;

        /// <summary>The room code this client currently advertises. Null off-lobby.</summary>
        public string RoomCode { get; private set; }

        /// <summary>Whether the underlying Steam presence system is usable.</summary>
        public bool IsAvailable => _presence.IsAvailable;

        public PuffSteamPresence(SteamPresenceSystem presence)
        {
            _presence = presence;
        }

        public UniTask Initialize()
        {
            _presence.OnJoinRequested += ForwardJoin;
            // No room and no racing flag are set yet, so the first publish shows #Status_InMenu.
            Publish();
            return UniTask.CompletedTask;
        }

        public UniTask Shutdown()
        {
            _presence.OnJoinRequested -= ForwardJoin;
            // Drops every subscriber; listeners must subscribe again after a new Initialize.
            OnJoinRequested = null;
            return UniTask.CompletedTask;
        }

        /// <summary>Room code the game was launched with to join, if any; false when there is none.</summary>
        public bool TryTakeLaunchJoinCode(out string roomCode)
        {
            string lobby = null;
            bool has = _presence.TryTakeLaunchJoin(out lobby);
            roomCode = Normalize(lobby);
            // A blank or whitespace code normalizes to null, so this returns false even when the
            // presence system reported a launch join.
            return has && roomCode != null;
        }

        /// <summary>We're in a lobby and advertising <paramref name="roomCode"/> as this client's join value.</summary>
        public void SetInRoom(string roomCode)
        {
            // A blank code normalizes to null, which publishes as being out of a room.
            RoomCode = Normalize(roomCode);
            Publish();
        }

        /// <summary>Racing flag flipped. Switches between #Status_InLobby and #Status_Racing (or
        /// #Status_InMenu and #Status_Solo outside a room) while keeping the room code.</summary>
        public void SetRacing(bool racing)
        {
            // Publishes only on a real change; repeated calls with the same flag send nothing.
            if (_racing != racing)
            {
                _racing = racing;
                Publish();
            }
        }

        private bool _racing;

        /// <summary>Back on the main menu: the room code clears, and racing clears with it.</summary>
        public void SetInMenu()
        {
            RoomCode = null;
            // Cleared here so a later SetInRoom publishes #Status_InLobby, not #Status_Racing.
            _racing = false;
            Publish();
        }

        /// <summary>Opens Steam's friend invite picker; false when unavailable.</summary>
        public bool InviteFriends()
        {
            return _presence.InviteFriends();
        }

        private void Publish()
        {
            bool inRoom = RoomCode != null;
            // Racing with no room shows #Status_Solo. Inside a room, the racing flag picks
            // #Status_Racing over #Status_InLobby.
            string status = !inRoom ? (_racing ? TokenSolo : TokenInMenu)
                : (_racing ? TokenRacing : TokenInLobby);
            // The room code is passed as both arguments, so outside a lobby both are null.
            _presence.SetJoinable(RoomCode, RoomCode);
            if (inRoom)
            {
                _presence.SetStatus(status, (RoomCodeKey, RoomCode));
            }
            else
            {
                _presence.SetStatus(status);
            }
        }

        private void ForwardJoin(string payload)
        {
            string code = Normalize(payload);
            // Blank payloads are dropped instead of being forwarded as null.
            if (code != null)
            {
                OnJoinRequested?.Invoke(code);
            }
        }

        /// <summary>Room codes are compared uppercase; friends may type ours in any case. Empty → null.</summary>
        private static string Normalize(string code)
        {
            // For example, " ab12 " becomes "AB12". Invariant casing gives the same code whatever
            // the player's locale.
            return string.IsNullOrWhiteSpace(code) ? null : code.Trim().ToUpperInvariant();
        }
    }
}
