using ObveRa.Utils;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace ObveRa.Inputs
{
    /// <summary>
    /// Points <see cref="InputSystemUIInputModule"/> at a player's actions so menus read
    /// that player's devices and bindings instead of an unrelated action asset.
    /// </summary>
    public static class InputUIBinder
    {
        /// <param name="module">The EventSystem's UI input module.</param>
        /// <param name="player">The player whose UI actions the module should use.</param>
        /// <returns>A handle that restores the previous asset. An empty handle when module or player is null.</returns>
        public static System.IDisposable Bind(InputSystemUIInputModule module, InputPlayer player)
        {
            if (module == null || player == null)
            {
                GameLogger.Warning("InputUIBinder.Bind ignored — module or player is null.", "InputUIBinder");
                return ObveRa.Inputs.InputSubscription.EMPTY;
            }

            // Remembered so the handle can restore what the module used before.
            InputActionAsset previousAsset = module.actionsAsset;
            module.actionsAsset = player.Actions;

            // Removing the player unbinds by itself, so the module is not left reading a removed
            // player's actions.
            player.OnRemoved += HandlePlayerRemoved;
            return new InputSubscription(Unbind);

            void HandlePlayerRemoved(InputPlayer _) => Unbind();

            void Unbind()
            {
                player.OnRemoved -= HandlePlayerRemoved;

                // Restores only while the module still uses this player's actions; if a later Bind
                // replaced them, that binding stays. The null check uses Unity's test for a
                // destroyed module.
                if (module != null && module.actionsAsset == player.Actions)
                {
                    module.actionsAsset = previousAsset;
                }
            }
        }
    }
}
