/*
 * Serializable session record kept in the local store, which is deleted when no session is
 * exported.
 */
using System;

namespace TalbeRen.Save
{
    [Serializable]
    public sealed class SessionData
    {
        public string token;
        public string expiration;
        public string username;
    }
}
