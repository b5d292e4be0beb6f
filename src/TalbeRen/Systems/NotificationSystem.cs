/*
 * Creates one notification stack view from a prefab at initialization and keeps it across scene
 * loads. It forwards Show calls to that view, filling in color and duration from serialized
 * defaults when the caller gives none.
 */
using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.TalbeRen.UI;
using UnityEngine;

namespace TalbeRen.Systems
{
    /// <summary>
    /// Oyuna ekranın üstünden iyi/kötü bildirim geçmesi.
    /// </summary>
    public class NotificationSystem : MonoBehaviour, IGameSystem
    {
        public string SystemId => nameof(NotificationSystem);

        [Tooltip("Show() için varsayılan ekran süresi (saniye).")]
        [SerializeField]
        private float _defaultDuration = 2f;

        [Tooltip("Renk verilmediğinde iyi/kötü bildirimin alacağı renkler.")]
        [SerializeField]
        private Color _goodColor = new Color(0.44f, 0.87f, 0.44f);

        [SerializeField]
        private Color _badColor = new Color(0.93f, 0.33f, 0.33f);

        [SerializeField]
        private NotificationStackView _stackPrefab;

        private NotificationStackView _stack;

        public UniTask Initialize()
        {
            // Without a prefab, _stack stays null and every later Show call does nothing.
            if (_stackPrefab == null)
            {
                return UniTask.CompletedTask;
            }

            _stack = Instantiate(_stackPrefab);
            _stack.name = nameof(NotificationStackView);
            // Kept alive across scene loads so the stack outlives the scene that created it.
            DontDestroyOnLoad(_stack.gameObject);
            return UniTask.CompletedTask;
        }

        public void Show(string text, bool isGoodAlert = false, Color? color = null, float? duration = null)
        {
            if (_stack == null)
            {
                return;
            }

            // An explicit color overrides the good/bad color. For example, Show("x", true) uses
            // _goodColor with the serialized default duration.
            _stack.Show(
                text,
                color ?? (isGoodAlert ? _goodColor : _badColor),
                duration ?? _defaultDuration,
                isGoodAlert
            );
        }
    }
}
