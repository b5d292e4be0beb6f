/*
 * Builds invite strings as prefix|server|code. Parses either that form or a bare code, keeping the
 * fallback server for a bare code.
 */
using System;
using System.Text.RegularExpressions;

public static class StudyFriendsInvite
{
    public const string DefaultServer = "ws://127.0.0.1:8091";
    public static bool ValidServer(string value)=>value!=null&&value.Length<=256&&StudyServiceEndpoints.TrustedRelay(value);
    public static string Create(string server,string code) => "FARTCAPIVARE|" + server + "|" + code;
    public static bool Parse(string text,string fallback,out string server,out string code)
    {
        server=fallback;code="";if(string.IsNullOrWhiteSpace(text)||text.Length>512)return false;text=text.Trim();
        if(text.StartsWith("FARTCAPIVARE|",StringComparison.OrdinalIgnoreCase)){var parts=text.Split('|');if(parts.Length!=3)return false;server=parts[1].Trim();text=parts[2];}
        code=text.Replace("-","").Replace(" ","").ToUpperInvariant();return ValidServer(server)&&Regex.IsMatch(code,"^[A-HJ-NP-Z2-9]{6}$");
    }
}
