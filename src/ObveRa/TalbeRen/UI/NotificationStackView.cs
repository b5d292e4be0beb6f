/*
 * Spawns notification items into a container and runs each one on its own fire-and-forget task,
 * destroying the item once its animation ends. _maxVisible caps the stack by destroying the
 * container's first child, which is the earliest-instantiated sibling and so the oldest item.
 */
using Cysharp.Threading.Tasks;
using ObveRa.Audio;
using ObveRa.Utils;
using UnityEngine;

namespace ObveRa.TalbeRen.UI
{
    public class NotificationStackView : MonoBehaviour
    {
        [SerializeField] private RectTransform _container;
        [SerializeField] private NotificationItem _itemPrefab;

        [Tooltip("0 = unlimited. Oldest item is dropped when the stack exceeds this.")]
        [SerializeField] private int _maxVisible = 4;

        public void Show(string text, Color color, float duration, bool isGoodAlert)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // With _maxVisible 4 and four children, the first child is destroyed before the fifth
            // is added; a value of 0 or less disables the cap.
            if (_maxVisible > 0 && _container.childCount >= _maxVisible)
            {
                Destroy(_container.GetChild(0).gameObject);
            }

            AudioManager.PlaySound(isGoodAlert ? CommonSound.NotificationGoodAlert : CommonSound.NotificationBadAlert);

            NotificationItem item = Instantiate(_itemPrefab, _container);
            RunItemAsync(item, text, color, duration).Forget();
        }

        private async UniTaskVoid RunItemAsync(NotificationItem item, string text, Color color, float duration)
        {
            try
            {
                // The token is cancelled when the item is destroyed, for example by the cap, and
                // that path returns without a second Destroy.
                await item.PlayAsync(text, color, duration, item.GetCancellationTokenOnDestroy());
            }
            catch (System.OperationCanceledException)
            {
                return;
            }
            catch (System.Exception ex)
            {
                // Other errors are logged, and the item is still destroyed below.
                GameLogger.Error($"Notification failed: {ex.Message}", nameof(NotificationStackView));
            }

            // Unity's null check covers an item that was already destroyed elsewhere.
            if (item != null)
            {
                Destroy(item.gameObject);
            }
        }
    }
}
