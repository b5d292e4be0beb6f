using System.Threading.Tasks;
using UnityEngine;

namespace TalbeRen.Backend.Auth
{
    /// <summary>
    /// Geliştirme girişi: pp_cfg_devtoken'da hazır bir JWT varsa onu doğrudan set eder;
    /// yoksa offline kalınır.
    /// </summary>
    public class EditorDevAuth : IPlatformAuth
    {
        public string Name => "EditorDev";

        public Task<bool> AuthenticateAsync(FartTogetherApi api)
        {
            // Outside the editor, DevToken is always the shipped value. The token is not checked
            // here; InitAsync's profile request is what proves it works.
            if (!string.IsNullOrEmpty(BackendConfig.DevToken))
            {
                api.SetToken(BackendConfig.DevToken);
                Debug.Log("[Backend] EditorDev token kullanıldı.");
                return Task.FromResult(true);
            }
            Debug.LogWarning("[Backend] EditorDev: pp_cfg_devtoken boş — offline. (Test için PlayerPrefs'e JWT koy.)");
            return Task.FromResult(false);
        }
    }
}
