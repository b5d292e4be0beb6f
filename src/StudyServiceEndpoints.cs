using System;
using UnityEngine;

/// <summary>
/// Server addresses, read once from the settings asset Resources/Services/Endpoints. A relay is
/// trusted when it is the configured one or runs on this machine.
/// </summary>
public static class StudyServiceEndpoints
{
    [Serializable] class Settings { public string accounts = "", rooms = ""; }
    static Settings settings;
    static Settings Current
    {
        get
        {
            if (settings != null) return settings;
            var asset = Resources.Load<TextAsset>("Services/Endpoints");
            settings = asset ? JsonUtility.FromJson<Settings>(asset.text) ?? new Settings() : new Settings();
            return settings;
        }
    }
    public static string Accounts => Current.accounts;
    public static string Rooms => Current.rooms;
    /// <summary>
    /// Only ws or wss addresses. The configured relay matches by scheme, host and port; any other
    /// must be a loopback host.
    /// </summary>
    public static bool TrustedRelay(string url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri uri)) return false;
        if (uri.Scheme != "ws" && uri.Scheme != "wss") return false;
        if (Uri.TryCreate(Rooms, UriKind.Absolute, out Uri relay) && Uri.Compare(uri, relay,
            UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0) return true;
        return uri.IsLoopback;
    }
}
