using System;
using System.Globalization;
using System.Collections.Generic;

namespace TalbeRen.Net.Steam
{
    /// <summary>
    /// Metadata a Steam lobby carries, as plain strings.
    ///
    /// `ver` exists because a lobby search happily returns hosts on an incompatible build: the host stamps
    /// its build tag here and joiners filter on it, so an old client gets a clean "wrong version" instead
    /// of failing in the middle of the handshake.
    /// </summary>
    public static class LobbyMeta
    {
        /// <summary>
        /// Hosts write these keys and searches filter on them, so a rename has to change both sides
        /// in the same build.
        /// </summary>
        public const string Version   = "ver";
        public const string Code      = "code";
        public const string Public    = "public";
        public const string Map       = "map";
        public const string CreatedAt = "createdAt";
        public const string HostSteamId = "host";

        public static Dictionary<string, string> Build(string version, string code,
                                                       bool isPublic, int mapId,
                                                       long createdAtUnix, ulong hostSteamId)
        {
            return new Dictionary<string, string>
            {
                [Version]       = version,
                [Code]          = code,
                [Public]        = isPublic ? "1" : "0",
                [Map]           = mapId.ToString(CultureInfo.InvariantCulture),
                [CreatedAt]     = createdAtUnix.ToString(CultureInfo.InvariantCulture),
                [HostSteamId]   = hostSteamId.ToString(CultureInfo.InvariantCulture),
            };
        }

        public static bool TryParseHost(string value, out ulong steamId)
        {
            // NumberStyles.None rejects signs, whitespace and separators. A parsed 0 counts as no
            // host.
            return ulong.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out steamId) && steamId != 0uL;
        }

        /// <summary>True when <paramref name="a"/> is a strictly newer release than <paramref name="b"/>.
        /// Both are v-prefixed release tags ("v2026.12.001"); a tag without a parseable core is never newer.</summary>
        public static bool IsNewer(string a, string b)
        {
            return TryParseVersion(a, out var va) && TryParseVersion(b, out var vb) && va > vb;
        }

        static bool TryParseVersion(string tag, out System.Version v)
        {
            v = null;
            if (string.IsNullOrEmpty(tag)) return false;
            // Strip the dev-build hash suffix ("vTAG-<shorthash>") and the leading 'v', then parse the
            // dotted core as-is.
            int dash = tag.IndexOf('-');
            // "v2026.12.001-abc123" becomes "2026.12.001", which parses as 2026.12.1. Components
            // compare as numbers, so v2026.12.010 is newer than v2026.12.009.
            return System.Version.TryParse((dash >= 0 ? tag.Substring(0, dash) : tag).TrimStart('v'), out v);
        }

        /// <summary>The outcome of trying to attach to a lobby.</summary>
        public static LobbyJoinError ClassifyJoin(bool found, string lobbyVersion, string myVersion, bool full)
        {
            // Any string difference that isn't "mine is newer" gives VersionMismatch, including a
            // host tag that won't parse.
            if (!found) return LobbyJoinError.NotFound;
            // The host's version rides the lobby; the caller tells the player whether to update or not.
            if (lobbyVersion != myVersion)
                return IsNewer(myVersion, lobbyVersion) ? LobbyJoinError.HostOlder : LobbyJoinError.VersionMismatch;
            // Version is checked before fullness, so a full lobby on another build reports the
            // version problem.
            if (full) return LobbyJoinError.Full;
            return LobbyJoinError.None;
        }
    }
}
