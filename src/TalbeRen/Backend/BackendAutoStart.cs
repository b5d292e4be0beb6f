using UnityEngine;
namespace TalbeRen.Backend
{
    /// <summary>
    /// BackendBootstrap'i oyun basinda, ilk sahne yuklenmeden once otomatik olusturur (sahneye GameObject
    /// koymaya gerek kalmaz). Zaten varsa yenisini olusturmaz.
    /// </summary>
    public static class BackendAutoStart
    {
        /// <summary>
        /// Runs once, before the first scene loads. A BackendBootstrap is created only if none
        /// exists yet.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            if (BackendBootstrap.Instance == null) new GameObject("~BackendBootstrap").AddComponent<BackendBootstrap>();
        }
    }
}
