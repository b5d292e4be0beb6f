using System.Threading.Tasks;

namespace TalbeRen.Backend.Auth
{
    /// <summary>Signs the player in to the backend with the identity of the platform the game runs on.</summary>
    public interface IPlatformAuth
    {
        string Name { get; }
        Task<bool> AuthenticateAsync(FartTogetherApi api);
    }
}
