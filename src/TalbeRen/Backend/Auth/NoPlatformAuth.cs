using System.Threading.Tasks;
using UnityEngine;

namespace TalbeRen.Backend.Auth
{
    /// <summary>
    /// Bu build hiçbir platform login'iyle derlenmediyse (STEAM/PP_GOOGLE_SIGNIN/PP_APPLE_SIGNIN
    /// sembolü yok) normal UI/menüler bozulmasın diye offline kalınır.
    /// </summary>
    public class NoPlatformAuth : IPlatformAuth
    {
        public string Name => "None";

        /// <summary>
        /// Always returns false, so InitAsync goes offline without calling the server.
        /// </summary>
        public Task<bool> AuthenticateAsync(FartTogetherApi api)
        {
            Debug.LogWarning("[Backend] Bu build için platform login derlenmedi (STEAM / PP_GOOGLE_SIGNIN / PP_APPLE_SIGNIN sembolü yok). Offline.");
            return Task.FromResult(false);
        }
    }
}
