// Stand-in for Steamworks.NET: the id and handle types (plain value wrappers).
using System;

namespace Steamworks
{
    public struct CSteamID : IEquatable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID();
        public ulong m_SteamID;
        public CSteamID(ulong ulSteamID) { m_SteamID = ulSteamID; }
        /// <summary>
        /// This only checks for a nonzero value. Steamworks.NET's IsValid also rejects ids whose
        /// account type or universe is invalid, so some nonzero ids pass here that would fail
        /// there.
        /// </summary>
        public bool IsValid() => m_SteamID != 0;
        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object other) => other is CSteamID id && Equals(id);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
        public static bool operator ==(CSteamID x, CSteamID y) => x.m_SteamID == y.m_SteamID;
        public static bool operator !=(CSteamID x, CSteamID y) => !(x == y);
        public static explicit operator CSteamID(ulong value) => new CSteamID(value);
        public static explicit operator ulong(CSteamID that) => that.m_SteamID;
    }

    public struct AppId_t : IEquatable<AppId_t>
    {
        public static readonly AppId_t Invalid = new AppId_t(0);
        public uint m_AppId;
        public AppId_t(uint value) { m_AppId = value; }
        public bool Equals(AppId_t other) => m_AppId == other.m_AppId;
        public override bool Equals(object other) => other is AppId_t id && Equals(id);
        public override int GetHashCode() => m_AppId.GetHashCode();
        public override string ToString() => m_AppId.ToString();
        public static bool operator ==(AppId_t x, AppId_t y) => x.m_AppId == y.m_AppId;
        public static bool operator !=(AppId_t x, AppId_t y) => !(x == y);
        public static explicit operator AppId_t(uint value) => new AppId_t(value);
        public static explicit operator uint(AppId_t that) => that.m_AppId;
    }

    public struct SteamAPICall_t : IEquatable<SteamAPICall_t>
    {
        public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0);
        public ulong m_SteamAPICall;
        public SteamAPICall_t(ulong value) { m_SteamAPICall = value; }
        public bool Equals(SteamAPICall_t other) => m_SteamAPICall == other.m_SteamAPICall;
        public override bool Equals(object other) => other is SteamAPICall_t id && Equals(id);
        public override int GetHashCode() => m_SteamAPICall.GetHashCode();
        public override string ToString() => m_SteamAPICall.ToString();
        public static bool operator ==(SteamAPICall_t x, SteamAPICall_t y) => x.m_SteamAPICall == y.m_SteamAPICall;
        public static bool operator !=(SteamAPICall_t x, SteamAPICall_t y) => !(x == y);
    }

    public struct HAuthTicket : IEquatable<HAuthTicket>
    {
        public static readonly HAuthTicket Invalid = new HAuthTicket(0);
        public uint m_HAuthTicket;
        public HAuthTicket(uint value) { m_HAuthTicket = value; }
        public bool Equals(HAuthTicket other) => m_HAuthTicket == other.m_HAuthTicket;
        public override bool Equals(object other) => other is HAuthTicket id && Equals(id);
        public override int GetHashCode() => m_HAuthTicket.GetHashCode();
        public override string ToString() => m_HAuthTicket.ToString();
        public static bool operator ==(HAuthTicket x, HAuthTicket y) => x.m_HAuthTicket == y.m_HAuthTicket;
        public static bool operator !=(HAuthTicket x, HAuthTicket y) => !(x == y);
    }

    /// <summary>
    /// Unlike Steamworks.NET, this handle has no == or != and no conversions, so comparing two
    /// handles with == does not compile. Equals falls back to ValueType's field-by-field
    /// comparison.
    /// </summary>
    public struct SteamLeaderboard_t
    {
        public ulong m_SteamLeaderboard;
        public SteamLeaderboard_t(ulong value) { m_SteamLeaderboard = value; }
        public override string ToString() => m_SteamLeaderboard.ToString();
    }

    public struct SteamLeaderboardEntries_t
    {
        public ulong m_SteamLeaderboardEntries;
        public SteamLeaderboardEntries_t(ulong value) { m_SteamLeaderboardEntries = value; }
    }

    public struct TimelineEventHandle_t
    {
        public ulong m_TimelineEventHandle;
        public TimelineEventHandle_t(ulong value) { m_TimelineEventHandle = value; }
    }

    public struct LeaderboardEntry_t
    {
        public CSteamID m_steamIDUser;
        public int m_nGlobalRank;
        public int m_nScore;
        public int m_cDetails;
    }
}
