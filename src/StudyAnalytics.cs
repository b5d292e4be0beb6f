// Stand-in for the analytics service: a sign-in is only logged.
using UnityEngine;

/// <summary>Analytics is not rebuilt: a sign-in is only logged.</summary>
public static class StudyAnalytics
{
    public static void SignIn(string accountId, bool guest) { Debug.Log("[StudyAnalytics] sign-in " + (guest ? "guest" : "account") + " " + accountId); }
}
