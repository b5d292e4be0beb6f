namespace TalbeRen.Save
{
    public static class PuffSaveKeys
    {
        /// <summary>
        /// These strings are the storage keys. Renaming one leaves existing saved data unread.
        /// </summary>
        public const string Settings = "settings";
        public const string KeyBindings = "keybindings";
        public const string Language = "language";
        public const string HostRuns = "host_runs";
        public const string DeviceSettings = "device_settings";
        public const string Haptics = "haptics";
        public const string Session = "session";

        /// <summary>Device/session-local keys go to the local store. Everything else uses the main save store.</summary>
        public static bool IsLocal(string key) => key == DeviceSettings || key == Haptics || key == Session;
    }
}
