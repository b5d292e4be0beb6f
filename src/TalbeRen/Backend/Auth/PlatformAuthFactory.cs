namespace TalbeRen.Backend.Auth
{
    /// <summary>
    /// Platformsuz giriş ayrıca kullanıcı adı + şifre ile yapılabilir
    /// (TalbeRen.Backend.BackendBootstrap.LoginAsync/RegisterAsync).
    /// Tek sürüm: <see cref="SteamPlatformAuth"/>.
    /// </summary>
    public static class PlatformAuthFactory
    {
        /// <summary>
        /// Always returns Steam auth; EditorDevAuth and NoPlatformAuth are never chosen here.
        /// </summary>
        public static IPlatformAuth Create() => new SteamPlatformAuth();
    }
}
