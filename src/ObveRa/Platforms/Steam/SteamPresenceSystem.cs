using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.Utils;
using Steamworks;

namespace ObveRa.Platforms.Steam
{
    /// <summary>
    /// Rich presence and join-game-from-a-friends-list.
    /// </summary>
    [RequireSystem(typeof(SteamSystem))]
    public sealed class SteamPresenceSystem : IGameSystem, IShutdownSystem
    {
        /// <summary>
        /// The trailing space separates the prefix from the payload. This same string is published,
        /// sent in invites, parsed back, and rebuilt from command-line arguments.
        /// </summary>
        private const string ConnectPrefix = "+connect ";
        private readonly SteamSystem _steam;

        public string SystemId => "SteamPresenceSystem";
        public bool IsAvailable => _steam.IsAvailable;

        /// <summary>
        /// The game's own join token currently published, or null while the player has nothing
        /// anyone could join.
        /// </summary>
        public string JoinPayload { get; private set; }

        /// <summary>
        /// Fires when the player joins through a friend's Steam account, with the game's own join
        /// token.
        /// </summary>
        public event Action<string> OnJoinRequested;

        private Callback<GameRichPresenceJoinRequested_t> _joinCallback;
        private string _launchJoin;
        private string _statusToken;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private string _group;
        private int _groupSize;

        public SteamPresenceSystem(SteamSystem steam) { _steam = steam; }

        public async UniTask Initialize()
        {
            if (!IsAvailable) return;

            // Fires when the player accepts a join while the game is running. Connect strings
            // without our prefix are logged and dropped.
            _joinCallback = Callback<GameRichPresenceJoinRequested_t>.Create(cb =>
            {
                var payload = ParseConnectString(cb.m_rgchConnect);
                if (payload == null)
                {
                    GameLogger.Warning($"Ignored a join request with an unknown connect string '{cb.m_rgchConnect}'.", SystemId);
                    return;
                }
                OnJoinRequested?.Invoke(payload);
            });

            // The launch join is read once here, and TryTakeLaunchJoin hands it out only once.
            _launchJoin = ReadLaunchJoin();

            // Pushes whatever status and join state are already stored.
            Publish();
            await UniTask.CompletedTask;
        }

        /// <summary>
        /// The join payload the game was launched with from a friend's list, taken once.
        /// </summary>
        public bool TryTakeLaunchJoin(out string payload)
        {
            payload = _launchJoin;
            _launchJoin = null;
            // Returns false for an empty payload, and on every call after the first.
            return !string.IsNullOrEmpty(payload);
        }

        /// <summary>Publishes where the player is and what they are doing right now.</summary>
        /// <param name="token">
        /// The #Status_* token shown on the friends list, for example "#Status_InMenu" or
        /// "#Status_Racing". Null or empty publishes none.
        /// </param>
        /// <param name="values">
        /// Named values the token embeds through Steam's {name} placeholders, for example
        /// ("score", "1200000").
        /// </param>
        public void SetStatus(string token, params (string key, string value)[] values)
        {
            _statusToken = token;
            // Each call replaces the whole value set. Pairs with a null or empty key are skipped,
            // and null values become "".
            _values.Clear();
            if (values != null)
            {
                for (var i = 0; i < values.Length; i++)
                {
                    var (key, value) = values[i];
                    if (!string.IsNullOrEmpty(key)) _values[key] = value ?? string.Empty;
                }
            }
            Publish();
        }

        /// <summary>
        /// Lets friends join what the player is doing now, and takes that back.
        /// </summary>
        /// <param name="payload">
        /// The game's own join token: keys, match ids, ports, whatever it needs to rebuild the
        /// session. Null or empty takes the ability to be joined back.
        /// </param>
        /// <param name="group">
        /// Friends showing the same value count as one group, so set this to one value per
        /// joinable session.
        /// </param>
        public void SetJoinable(string payload, string group = null, int groupSize = 0)
        {
            // An empty payload counts as null. Group and size are dropped with it, so they never
            // outlive joinability.
            JoinPayload = string.IsNullOrEmpty(payload) ? null : payload;
            _group = JoinPayload == null ? null : group;
            _groupSize = JoinPayload != null ? groupSize : 0;
            Publish();
        }

        /// <summary>Takes joinability back.</summary>
        public void ClearJoinable() => SetJoinable(null);

        /// <summary>
        /// Opens the Steam dialog for inviting friends to the player's current joinable session.
        /// </summary>
        /// <returns>False when there is no join payload, Steam is not running, or the overlay is
        /// disabled for this game.</returns>
        public bool InviteFriends()
        {
            if (!IsAvailable || JoinPayload == null) return false;
            if (!_steam.IsOverlayEnabled)
            {
                GameLogger.Warning("The Steam overlay is disabled for this game, so the invite dialog cannot open.", SystemId);
                return false;
            }
            // The invite carries the same connect string that Publish advertises, so
            // ParseConnectString accepts it when the friend joins.
            SteamFriends.ActivateGameOverlayInviteDialogConnectString(ConnectPrefix + JoinPayload);
            return true;
        }

        /// <summary>The payload of a connect string Steam delivered, or null if it is not one of ours.</summary>
        public static string ParseConnectString(string connectString)
        {
            if (string.IsNullOrEmpty(connectString) || !connectString.StartsWith(ConnectPrefix, StringComparison.Ordinal)) return null;
            // Surrounding whitespace is trimmed: "+connect  m42 " gives "m42", and "+connect  "
            // gives null.
            var payload = connectString.Substring(ConnectPrefix.Length).Trim();
            return payload.Length == 0 ? null : payload;
        }

        public async UniTask Shutdown()
        {
            // Clears the presence so friends do not keep seeing the last status after shutdown.
            if (IsAvailable) SteamFriends.ClearRichPresence();
            _joinCallback?.Dispose();
            _joinCallback = null;
            OnJoinRequested = null;
            await UniTask.CompletedTask;
        }

        private void Publish()
        {
            if (!IsAvailable) return;

            // Each publish rewrites everything. Clearing first drops keys left from earlier calls,
            // such as old values, connect and group.
            SteamFriends.ClearRichPresence();

            if (!string.IsNullOrEmpty(_statusToken)) SteamFriends.SetRichPresence("steam_display", _statusToken);
            foreach (var kv in _values) SteamFriends.SetRichPresence(kv.Key, kv.Value);

            // The connect and group keys are only set while the player is joinable.
            if (JoinPayload == null) return;
            SteamFriends.SetRichPresence("connect", ConnectPrefix + JoinPayload);

            if (!string.IsNullOrEmpty(_group))
            {
                SteamFriends.SetRichPresence("steam_player_group", _group);
                // Group size is only sent along with a group, and only when it is above zero.
                if (_groupSize > 0) SteamFriends.SetRichPresence("steam_player_group_size", _groupSize.ToString());
            }
        }

        /// <summary>Steam appends "+connect &lt;payload&gt;" to the command line of a clicked launch.</summary>
        private static string ReadLaunchJoin()
        {
            var args = Environment.GetCommandLineArgs();
            // The loop stops one short because the payload is the next argument, so a trailing
            // "+connect" is ignored.
            for (var i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "+connect")
                    return ParseConnectString(ConnectPrefix + args[i + 1]);
            }
            return null;
        }
    }
}
