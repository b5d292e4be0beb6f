// Stand-in for UnityEngine.Application: a desktop player's answers, or a phone's when PROGRAM_PLATFORM is Android; persistentDataPath from PROGRAM_DATA_DIR; Quit ends the stand-in player.
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17
    }

    public enum SystemLanguage
    {
        Afrikaans = 0, Arabic = 1, Basque = 2, Belarusian = 3, Bulgarian = 4, Catalan = 5, Chinese = 6, Czech = 7, Danish = 8,
        Dutch = 9, English = 10, Estonian = 11, Faroese = 12, Finnish = 13, French = 14, German = 15, Greek = 16, Hebrew = 17,
        Hungarian = 18, Icelandic = 19, Indonesian = 20, Italian = 21, Japanese = 22, Korean = 23, Latvian = 24, Lithuanian = 25,
        Norwegian = 26, Polish = 27, Portuguese = 28, Romanian = 29, Russian = 30, SerboCroatian = 31, Slovak = 32, Slovenian = 33,
        Spanish = 34, Swedish = 35, Thai = 36, Turkish = 37, Ukrainian = 38, Vietnamese = 39, ChineseSimplified = 40,
        ChineseTraditional = 41, Unknown = 42
    }

    public static class Application
    {
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isMobilePlatform => platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;
        public static bool isFocused { get; private set; } = true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static string productName => StandInPlayer.GameAssembly?.GetName().Name ?? "Game";
        /// <summary>
        /// Fixed to Unity's default value; a Unity player returns the company name set in Player
        /// Settings.
        /// </summary>
        public static string companyName => "DefaultCompany";
        // The game assembly's version; an unversioned build reports Unity's default bundle version.
        public static string version
        {
            get
            {
                var v = StandInPlayer.GameAssembly?.GetName().Version;
                return v == null || (v.Major == 0 && v.Minor == 0) ? "1.0" : v.ToString(2);
            }
        }
        public static string unityVersion => "6000.2.0f1";
        public static string dataPath => StandInPlayer.GameDirectory;

        // The host may have the player play a phone (PROGRAM_PLATFORM=Android); else, whatever it names, the desktop it runs on.
        public static RuntimePlatform platform =>
            Environment.GetEnvironmentVariable("PROGRAM_PLATFORM") == "Android" ? RuntimePlatform.Android
            : RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        public static SystemLanguage systemLanguage
        {
            get
            {
                var c = CultureInfo.CurrentUICulture;
                if (c.TwoLetterISOLanguageName == "zh")
                    return c.Name.Contains("Hant") || c.Name.EndsWith("TW") || c.Name.EndsWith("HK") ? SystemLanguage.ChineseTraditional : SystemLanguage.ChineseSimplified;
                var english = (c.IsNeutralCulture || c.Parent == null ? c : c.Parent).EnglishName.Split(' ')[0];
                return Enum.TryParse(english, out SystemLanguage l) ? l : SystemLanguage.Unknown;
            }
        }

        /// <summary>
        /// Unity's Linux player uses ~/.config/unity3d/&lt;company&gt;/&lt;product&gt;, and its
        /// Windows player uses AppData/LocalLow. This stub uses
        /// ~/.local/share/&lt;company&gt;/&lt;product&gt; on every platform unless PROGRAM_DATA_DIR
        /// is set, and it creates the folder on each read.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("PROGRAM_DATA_DIR");
                var dir = !string.IsNullOrEmpty(env) ? env
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", companyName, productName);
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static event Action quitting;
        public static event Action<bool> focusChanged;
        public static event UnityAction onBeforeRender;

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (StandInPlayer.QuitRequested) return;
            StandInPlayer.QuitRequested = true;
            StandInPlayer.ExitCode = exitCode;
            Lifecycle.Broadcast(m => m.OnApplicationQuit);
            try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Only logs the address, while Unity opens it with the system's browser or handler.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log($"Application.OpenURL: {url}");

        // The host tells the player that the window gained or lost focus.
        internal static void SetFocus(bool focus)
        {
            isFocused = focus;
            Lifecycle.Broadcast(m => m.OnApplicationFocus, focus);
            focusChanged?.Invoke(focus);
        }

        internal static void RaiseBeforeRender() => onBeforeRender?.Invoke();

        internal static void ClearEvents() { quitting = null; focusChanged = null; onBeforeRender = null; isFocused = true; targetFrameRate = -1; }
    }
}
