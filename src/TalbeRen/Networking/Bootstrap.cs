using ObveRa.Core;
using ObveRa.TalbeRen;
using ObveRa.Scene;
using TalbeRen.Systems;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace TalbeRen.Networking
{
    /// <summary>
    /// Sole scene entry. Boots the game and hands off to <c>MenuScene</c> via
    /// the SceneFlow system, behind the loading screen when one is available.
    /// No session or scene orchestration here.
    /// </summary>
    public class Bootstrap : MonoBehaviour
    {
        private void Start()
        {
            // Waits for core systems, because LoadMenuSceneAsync looks systems up.
            CoreSystemHandler.Instance.WhenReady(LoadMenuScene);
        }

        private void LoadMenuScene()
        {
            // Study local mode skips the menu and hands control to the driver.
            if (StudyLocalMode.Enabled && StudyLocalMode.AutoStart)
            {
                new GameObject("Study local session").AddComponent<StudyLocalDriver>();
                return;
            }

            LoadMenuSceneAsync().Forget();
        }

        private async UniTaskVoid LoadMenuSceneAsync()
        {
            // The loading screen is optional; SceneFlowSystem is required.
            this.TryGetSystem<LoadingSystem, CoreSystemHandler>(out LoadingSystem loading);
            SceneFlowSystem sceneFlow = this.GetSystem<SceneFlowSystem, CoreSystemHandler>();

            if (loading != null)
            {
                // Shown before the load and hidden only after MenuScene finishes, so the scene
                // switch stays covered.
                await loading.ShowAsync();
            }
            await sceneFlow.LoadAsync("MenuScene");
            if (loading != null)
            {
                await loading.HideAsync("MenuScene");
            }
        }
    }
}
