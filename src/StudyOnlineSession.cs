/// <summary>
/// Turns a relay match into the game's session: once a watched link is assigned its seat, the
/// local driver starts FishNet over StudyMemoryTransport, as host on seat 0 and as guest
/// elsewhere. Searches open their own link; private rooms hand in theirs.
/// </summary>
public static class StudyOnlineSession
{
    /// <summary>The network tick rate; the relay may set 30 or 64 for a match.</summary>
    public static int TickRate { get; set; } = 64;
    static StudyOnlineLink watched;

    public static void Search(string endpoint, int mode, int map)
    {
        CancelAll();
        Watch(StudyOnlineLink.Open(endpoint, mode, map, "queue", "", StudyFrontEnd.PlayerName));
    }
    public static void EnterPrivate(StudyOnlineLink link) { CancelAll(); Watch(link); }
    /// <summary>Stops watching; a match assigned afterwards starts nothing.</summary>
    public static void CancelAll()
    {
        if (watched != null) watched.Control -= Matched;
        watched = null;
    }
    static void Watch(StudyOnlineLink link)
    {
        watched = link;
        if (link) link.Control += Matched;
    }
    static void Matched(StudyOnlineLink.Message message)
    {
        if (message.type != "match" || !watched || !watched.Assigned) return;
        CancelAll();
        StudyLocalMode.StartFromMenu();
    }
}
