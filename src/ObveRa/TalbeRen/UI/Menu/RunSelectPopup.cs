/*
 * Manages three nested layers over HostRunSystem's saved runs: the run list, a details panel for
 * one run, and a delete confirm. Show either starts a new run at once when none are saved or opens
 * the list. Picking a row opens details, where Load calls Continue and Delete goes through the
 * confirm popup. From the list, New Game and a successful Load both go through ChooseRun, which
 * hides the popup before invoking the stored callback. Systems are resolved later through
 * CoreSystemHandler, so input subscriptions and the runs-changed listener exist only after that.
 * Keyboard and gamepad navigation links are rewired on each rebuild, and the selection held before
 * Show is restored on Hide.
 */
using System;
using System.Collections.Generic;
using ObveRa.Audio;
using ObveRa.Core;
using ObveRa.Inputs;
using ObveRa.Localization;
using TalbeRen.Save;
using TalbeRen.Systems;
using UnityEngine;
using UnityEngine.UI;

namespace ObveRa.TalbeRen.UI.Menu
{
    /// <summary>
    /// Run picker: the saved host runs stacked in a vertical list, plus a New
    /// Game button on top. Selecting a run opens its details, which can be
    /// loaded (HostRunSystem.Continue) or deleted (behind a confirm popup).
    /// Starting or loading a run closes the popup and invokes the callback
    /// given to Show().
    /// </summary>
    [RequireComponent(typeof(UIPopupAnimator))]
    public class RunSelectPopup : MonoBehaviour
    {
        #region HOOKS
        [SerializeField]
        private UIPopupAnimator _animator;
        [Tooltip("Optional. Clicking outside the popup goes back one step, like ESC (confirm → details → list → closed).")]
        [SerializeField]
        private Button _backgroundButton;

        [Header("Run list")]
        [SerializeField]
        private GameObject _listRoot;
        [SerializeField]
        private Button _newGameButton;
        [SerializeField]
        private Transform _itemContainer;
        [SerializeField]
        private RunSlotItem _itemPrefab;

        [Header("Run details")]
        [SerializeField]
        private UIPopupAnimator _detailsAnimator;
        [SerializeField]
        private RunSlotItem _detailsItem;
        [SerializeField]
        private Button _loadButton;
        [SerializeField]
        private Button _deleteButton;
        [SerializeField]
        private Button _detailsCloseButton;
        [SerializeField]
        private ConfirmPopup _deleteConfirmPopup;
        #endregion

        #region VARIABLES
        private readonly List<RunSlotItem> _items = new();
        private HostRunSystem _runs;
        private NotificationSystem _notifications;
        private Action _onRunChosen;
        private string _selectedRunId;
        private IDisposable _cancelSubscription;
        private IDisposable _navigateSubscription;
        private RunSlotItem _detailsSourceItem;
        /// <summary>
        /// Frame of the last Hide that closed an open popup; -1 until then, so IsTakingCancel
        /// relies on IsOpen alone before the first close.
        /// </summary>
        private int _hiddenFrame = -1;
        #endregion

        public bool IsOpen => _animator != null && _animator.IsOpen;

        /// <summary>
        /// True while this popup owns ESC — open, or closed earlier in the very
        /// same frame. Lets a caller's own ESC handler stand down so the popup's
        /// close is not followed by that caller's close in the same frame.
        /// </summary>
        public bool IsTakingCancel => IsOpen || Time.frameCount == _hiddenFrame;

        private bool IsDetailsOpen => _detailsAnimator != null && _detailsAnimator.IsOpen;

        private void Awake()
        {
            if (_backgroundButton != null)
            {
                _backgroundButton.onClick.AddListener(HandleBackgroundClicked);
            }

            // These four buttons must be assigned; unlike the background button, they are not
            // null-checked here.
            _newGameButton.onClick.AddListener(HandleNewGameClicked);
            _loadButton.onClick.AddListener(HandleLoadClicked);
            _deleteButton.onClick.AddListener(HandleDeleteClicked);
            _detailsCloseButton.onClick.AddListener(HandleDetailsCloseClicked);

            if (CoreSystemHandler.Instance != null)
            {
                // ResolveSystems runs once the core is ready; until then _runs, _notifications and
                // both input subscriptions are null.
                CoreSystemHandler.Instance.WhenReady(ResolveSystems);
            }
        }

        private void OnDestroy()
        {
            if (_backgroundButton != null)
            {
                _backgroundButton.onClick.RemoveListener(HandleBackgroundClicked);
            }

            if (_newGameButton != null)
            {
                _newGameButton.onClick.RemoveListener(HandleNewGameClicked);
            }

            if (_loadButton != null)
            {
                _loadButton.onClick.RemoveListener(HandleLoadClicked);
            }

            if (_deleteButton != null)
            {
                _deleteButton.onClick.RemoveListener(HandleDeleteClicked);
            }

            if (_detailsCloseButton != null)
            {
                _detailsCloseButton.onClick.RemoveListener(HandleDetailsCloseClicked);
            }

            if (_runs != null)
            {
                _runs.OnRunsChanged -= HandleRunsChanged;
            }

            // Disposing ends the ESC and navigate callbacks for this destroyed popup.
            _cancelSubscription?.Dispose();
            _navigateSubscription?.Dispose();
        }

        private void HandleCancelPressed()
        {
            // The input subscriptions fire whatever the popup's state, so each handler first
            // checks that it is active and open.
            if (!isActiveAndEnabled || !IsOpen)
            {
                return;
            }

            GoBack();
        }

        private void HandleNavigatePressed()
        {
            if (!isActiveAndEnabled || !IsOpen)
            {
                return;
            }

            // While the confirm popup is open, navigation is left entirely to it.
            if (_deleteConfirmPopup != null && _deleteConfirmPopup.IsOpen)
            {
                return;
            }

            // Keep the current selection wherever it landed so its navigation
            // can be used — only fill in when nothing of this popup is
            // selected yet.
            Transform focusScope = IsDetailsOpen ? _detailsAnimator.transform : transform;
            GameObject selected = UISelection.Current;
            if (selected != null && selected.activeInHierarchy && selected.transform.IsChildOf(focusScope))
            {
                return;
            }

            // Fallback focus: Load inside the details panel, New Game on the list.
            UISelection.Select(IsDetailsOpen ? _loadButton : _newGameButton);
        }

        private void ResolveSystems()
        {
            // WhenReady may fire after this object was destroyed; Unity-null catches that.
            if (this == null)
            {
                return;
            }

            this.TryGetSystem<NotificationSystem, CoreSystemHandler>(out _notifications);
            if (this.TryGetSystem<PlayerInputSystem, CoreSystemHandler>(out PlayerInputSystem playerInput))
            {
                // With a null Player, _cancelSubscription stays null and ESC never reaches GoBack.
                _cancelSubscription = playerInput.Player?.Subscribe("UI/Cancel", InputActionTrigger.Performed, HandleCancelPressed);
                _navigateSubscription = UISelection.SubscribeNavigatePressed(playerInput.Player, HandleNavigatePressed);
            }

            if (this.TryGetSystem<HostRunSystem, CoreSystemHandler>(out _runs))
            {
                _runs.OnRunsChanged += HandleRunsChanged;
                // If Show ran before the system resolved, the list was built empty; it is rebuilt
                // now.
                if (IsOpen)
                {
                    RebuildList();
                }
            }
        }

        public void Show(Action onRunChosen)
        {
            // Only when the run system resolves and holds zero runs: a run starts, the callback
            // fires, and the popup never opens. Without the system, the popup opens on an empty
            // list.
            if (TryGetRuns(out HostRunSystem runs) && runs.Runs.Count == 0)
            {
                runs.StartNew();
                onRunChosen?.Invoke();
                return;
            }

            _onRunChosen = onRunChosen;
            // Instantly resets any details or confirm left from a previous opening before the list
            // is rebuilt.
            CloseDetails(true);
            if (_deleteConfirmPopup != null)
            {
                _deleteConfirmPopup.Hide(true);
            }

            RebuildList();
            // Only an opening Show records the prior selection; a Show while already open keeps
            // the original, so Hide still returns there.
            if (!IsOpen)
            {
                _selectionBeforeShow = UISelection.Current;
            }

            _animator.Show();
            UISelection.Select(_newGameButton);
        }

        /// <summary>
        /// Written by Show, restored and cleared by Hide.
        /// </summary>
        private GameObject _selectionBeforeShow;

        public void Hide(bool instant = false)
        {
            // Cleared first, so closing without a choice (ESC, background click) never invokes the
            // callback.
            _onRunChosen = null;
            bool wasOpen = IsOpen;
            if (wasOpen)
            {
                // Keeps IsTakingCancel true for the rest of this frame, even though IsOpen is
                // about to turn false.
                _hiddenFrame = Time.frameCount;
            }

            if (_deleteConfirmPopup != null)
            {
                _deleteConfirmPopup.Hide(instant);
            }

            CloseDetails(instant);
            if (_animator != null)
            {
                _animator.Hide(instant);
            }

            // Give the selection back to whatever the player had selected.
            if (wasOpen)
            {
                // Only a popup that was open restores selection; calling Hide on a closed popup
                // leaves selection untouched.
                UISelection.Select(_selectionBeforeShow);
            }

            _selectionBeforeShow = null;
        }

        #region RUN LIST
        private bool TryGetRuns(out HostRunSystem runSystem)
        {
            // Fetches the system on demand when Show is called before ResolveSystems has run.
            if (_runs == null && CoreSystemHandler.Instance != null)
            {
                this.TryGetSystem<HostRunSystem, CoreSystemHandler>(out _runs);
            }

            runSystem = _runs;
            return runSystem != null;
        }

        private void RebuildList()
        {
            IReadOnlyList<HostRunData> runs = _runs != null ? _runs.Runs : Array.Empty<HostRunData>();
            // The pool only grows; rows are never destroyed. Example: 3 runs and then 1 run leaves
            // 3 items, 2 of them hidden.
            while (_items.Count < runs.Count)
            {
                _items.Add(CreateItem());
            }

            for (int i = 0; i < _items.Count; i++)
            {
                bool used = i < runs.Count;
                _items[i].gameObject.SetActive(used);
                if (used)
                {
                    // Row i always shows Runs[i], so a row's RunId can change after a rebuild.
                    _items[i].Bind(runs[i]);
                }
            }

            LinkListNavigation(runs.Count);
        }

        // New Game sits above the run items, so explicit vertical links are
        // wired through the used items (unused pool slots are hidden): New Game,
        // then the run items top to bottom.
        private void LinkListNavigation(int usedItemCount)
        {
            Selectable previous = _newGameButton;
            // New Game has no up link; its down link is set once the first item is linked.
            LinkVertical(_newGameButton, null, null);
            for (int i = 0; i < usedItemCount; i++)
            {
                Selectable item = _items[i].SelectButton;
                // Items without a select button are skipped and keep the previous link target.
                if (item == null)
                {
                    continue;
                }

                LinkVertical(item, previous, null);
                // The previous entry keeps its up link and gains this item as its down. With two
                // items A and B: New Game ↓A; A ↑New Game ↓B; B ↑A with no down link.
                LinkVertical(previous, previous.navigation.selectOnUp, item);
                previous = item;
            }
        }

        private static void LinkVertical(Selectable selectable, Selectable up, Selectable down)
        {
            selectable.navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = up,
                selectOnDown = down
            };
        }

        private RunSlotItem CreateItem()
        {
            RunSlotItem item = Instantiate(_itemPrefab, _itemContainer);
            // Subscribed once per pooled item; reused items keep the same handler.
            item.OnSelected += HandleItemSelected;
            return item;
        }

        private void OpenDetails(HostRunData run)
        {
            // This id is what Load and Delete act on.
            _selectedRunId = run.id;
            _detailsItem.Bind(run);
            _listRoot.SetActive(false);
            _detailsAnimator.Show();
            // Starts on Load.
            UISelection.Select(_loadButton);
        }

        /// <summary>
        /// Closes the details and shows the list again.
        /// </summary>
        private void CloseDetails(bool instant = false)
        {
            // Captured before clearing so the selection restore below can compare it with the
            // source row.
            string closedRunId = _selectedRunId;
            _selectedRunId = null;
            if (_detailsAnimator != null)
            {
                _detailsAnimator.Hide(instant);
            }

            if (_listRoot != null)
            {
                _listRoot.SetActive(true);
            }

            // Back navigation: keyboard/gamepad selection returns to the run the
            // details came from.
            if (_detailsSourceItem != null && _detailsSourceItem.gameObject.activeInHierarchy && _detailsSourceItem.RunId == closedRunId)
            {
                // The source row must still be active and still bound to the closed run; after a
                // delete and rebuild it may hold another run or be hidden, and New Game is
                // selected instead.
                UISelection.SelectFirst(_detailsSourceItem.gameObject);
            }
            else
            {
                UISelection.Select(_newGameButton);
            }

            _detailsSourceItem = null;
        }

        private void HandleItemSelected(RunSlotItem item)
        {
            // The row only keeps an id, so the run is looked up again; an id missing from Runs
            // opens nothing.
            HostRunData run = FindRun(item.RunId);
            if (run != null)
            {
                _detailsSourceItem = item;
                OpenDetails(run);
            }
        }

        private void HandleNewGameClicked()
        {
            AudioManager.PlaySound(CommonSound.ButtonClick);
            if (_runs == null)
            {
                return;
            }

            if (!_runs.CanStartNew)
            {
                // At the run limit, a localized notice shows and the popup stays open on the list.
                _notifications?.Show(Loc.Get("runs.limit_reached"));
                return;
            }

            _runs.StartNew();
            ChooseRun();
        }

        private void HandleLoadClicked()
        {
            AudioManager.PlaySound(CommonSound.ButtonClick);
            // Continue's result decides; on false, the details stay open and the callback is not
            // invoked.
            if (_runs != null && _runs.Continue(_selectedRunId))
            {
                ChooseRun();
            }
        }

        private void HandleDeleteClicked()
        {
            AudioManager.PlaySound(CommonSound.ButtonClick);
            if (_runs == null || _selectedRunId == null)
            {
                return;
            }

            // Copied so the confirm callback deletes this run even if _selectedRunId changes
            // before the player confirms.
            string runId = _selectedRunId;
            // Only the details panel hides; the list stays hidden because OpenDetails deactivated
            // it.
            _detailsAnimator.Hide(false);
            _deleteConfirmPopup.Show("runs.delete_confirm.title", "runs.delete_confirm.desc", "runs.delete_confirm.yes", "runs.delete_confirm.no", () => DeleteRun(runId), HandleDeleteCancelled);
        }

        private void HandleDeleteCancelled()
        {
            // _selectedRunId is still set, so the re-shown details act on the same run, with focus
            // back on Delete.
            _detailsAnimator.Show();
            UISelection.Select(_deleteButton);
        }

        private void DeleteRun(string runId)
        {
            // OnRunsChanged rebuilds the list.
            _runs.Delete(runId);
            // Reopens the list; CloseDetails compares the source row against the deleted id to
            // pick the selection.
            CloseDetails();
        }

        /// <summary>
        /// ESC: close only the innermost open layer — confirm popup first, then
        /// details, then the whole list.
        /// </summary>
        private void GoBack()
        {
            if (_deleteConfirmPopup != null && _deleteConfirmPopup.IsOpen)
            {
                _deleteConfirmPopup.Cancel();
            }
            else if (IsDetailsOpen)
            {
                CloseDetails();
            }
            else
            {
                // Closing through GoBack clears the callback without invoking it.
                Hide();
            }
        }

        // Close button on the details panel: back to the run list with a click
        // sound and the back-navigation selection the other exits use.
        private void HandleDetailsCloseClicked()
        {
            AudioManager.PlaySound(CommonSound.ButtonClick);
            CloseDetails();
        }

        // Ordinary button click: sound first, then the shared back action.
        private void HandleBackgroundClicked()
        {
            AudioManager.PlaySound(CommonSound.ButtonClick);
            GoBack();
        }

        private void HandleRunsChanged()
        {
            // Changes made while closed are picked up by the RebuildList in Show.
            if (IsOpen)
            {
                RebuildList();
            }
        }

        private HostRunData FindRun(string runId)
        {
            if (_runs == null)
            {
                return null;
            }

            // Linear search by id; duplicate ids would resolve to the first match.
            foreach (HostRunData run in _runs.Runs)
            {
                if (run.id == runId)
                {
                    return run;
                }
            }

            return null;
        }

        private void ChooseRun()
        {
            // Copied because Hide clears _onRunChosen; the callback therefore runs after the popup
            // has closed and the earlier selection is restored.
            Action onRunChosen = _onRunChosen;
            Hide();
            onRunChosen?.Invoke();
        }
        #endregion
    }
}
