/*
 * Builds and drives a tabbed settings menu. On first open it asks a factory for one row per
 * setting across the General, Graphic, Sound and Control tabs. It wires each row's change event to
 * GameSettings, KeyBindings, the audio or the active camera rig, and shows only the rows of the
 * selected tab. Tab buttons, previous/next tab input and row tab-step requests all lead to
 * SelectTab, which sets row visibility, relinks explicit up/down navigation and fixes the UI
 * selection. A language change or a full reset only queues a rebuild, and the next Update destroys
 * and recreates every row, restoring the selected row by index. Row editing and key rebinding gate
 * tab input and closing on Cancel.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Cysharp.Threading.Tasks;
using ObveRa.TalbeRen.UI.Menu;
using ObveRa.Audio;
using ObveRa.Localization;
using ObveRa.Inputs;
using ObveRa.Resource;
using TMPro;
using TalbeRen.CameraRig;
using TalbeRen.Systems;
using ObveRa.Core;
using TalbeRen.Settings;

namespace ObveRa.TalbeRen.UI.Settings
{
    public class SettingsPanelController : MenuPanel
    {
        [SerializeField] private Button _backButton;

        [Header("Sabit metinler (satır değil — prefab'da duran yazılar)")]
        [Tooltip("Ekranın üst başlığı. Boş bırakılırsa prefab'daki yazı olduğu gibi kalır.")]
        [SerializeField] private TMP_Text _titleLabel;

        [Header("Footer (Ref/8-11.jpg — satır değil, altta duran iki pill)")]
        [SerializeField] private Button _privacyButton;
        [SerializeField] private TMP_Text _privacyLabel;
        [SerializeField] private Button _termsButton;
        [SerializeField] private TMP_Text _termsLabel;

        /// <summary>
        /// Every row of every tab, in build order. Rows of other tabs stay in the list but are
        /// deactivated. This order drives navigation, the default selection and the index kept
        /// across a rebuild.
        /// </summary>
        private readonly List<SettingsRowBase> _rows = new();
        /// <summary>
        /// Keybind rows with the action and scheme each one shows, so a binding change can refresh
        /// their key labels. The list is cleared together with _rows on a rebuild.
        /// </summary>
        private readonly List<KeybindRowEntry> _keybindRows = new();
        /// <summary>
        /// Input handles created in ResolveSystems and disposed in OnDestroy.
        /// </summary>
        private readonly List<IDisposable> _inputSubscriptions = new();

        [SerializeField] private SettingsRowFactory _factory;
        [SerializeField] private Transform _content;
        [SerializeField] private ScrollRect _scrollRect;

        [SerializeField] private List<SettingsTabButton> _tabs;
        [SerializeField] private SettingsTabType _defaultTab = SettingsTabType.General;

        private SettingsTabType _currentTab;
        private bool _initialized;
        private bool _isOpen;
        private bool _isRowEditing;
        /// <summary>
        /// Set by a language change and by reset, and consumed once in Update, so several requests
        /// in one frame cause a single rebuild.
        /// </summary>
        private bool _rebuildQueued;
        /// <summary>
        /// Frame on which a row last left editing. The initial -1 never matches Time.frameCount, so
        /// closing is allowed until an edit has ended.
        /// </summary>
        private int _rowEditingEndedFrame = -1;

        // Base bir sonraki frame'de kapatır; bir row edit'ten çıkan Cancel yeni
        // kapamayı aynı process pass içinde iptal eder. Frame damgası üst üste
        // iki Cancel basılırsa art arda kapanmasını da engeller.
        public override bool CanCloseWithCancel =>
            !_isRowEditing && Time.frameCount != _rowEditingEndedFrame;

        /// <summary>
        /// Tab stepping is ignored before the rows exist, while the panel is closed, while a row is
        /// editing and during a key rebind.
        /// </summary>
        private bool CanReadInput =>
            _initialized && _isOpen && !_isRowEditing && !KeyBindings.IsRebinding;

        public override void Open()
        {
            _isOpen = true;
            base.Open();

            // Rows, tab listeners and the default tab are set up once, on the first open. Later
            // opens keep the existing rows and the current tab.
            if (!_initialized)
            {
                BuildRows();
                BuildTabs();
                SelectTab(_defaultTab);
                _initialized = true;

                // Runs after the rows exist and the default tab is applied, so it can pick a
                // visible row of that tab.
                SelectDefault();
            }

        }

        public override void Close(Action onClosed = null)
        {
            _isOpen = false;
            base.Close(onClosed);
        }

        protected override bool HasUsableSelection()
        {
            var selection = UISelection.Current;
            if (selection == null || !selection.activeInHierarchy)
            {
                return false;
            }

            // Supported focus can live on either rows/tabs or the footer links.
            return selection.TryGetComponent<SettingsRowSelectable>(out _)
                   || IsFooterButton(selection);
        }

        /// <summary>
        /// Only the footer button objects themselves match, not their children.
        /// </summary>
        private bool IsFooterButton(GameObject target)
        {
            return (_privacyButton != null && target == _privacyButton.gameObject)
                   || (_termsButton != null && target == _termsButton.gameObject);
        }

        /// <summary>
        /// Keeps focus on the row that already holds the selection if that row is active and has a
        /// selectable. Otherwise it moves to the first visible row, and it falls back to the base
        /// choice only when no row can take focus.
        /// </summary>
        protected override void SelectDefault()
        {
            var selected = FindRowOf(UISelection.Current);
            var target = selected != null && selected.gameObject.activeInHierarchy
                         && selected.RowSelectable != null
                         ? selected.RowSelectable
                         : FindFirstRowSelectable();
            if (target != null)
            {
                UISelection.Select(target);
                return;
            }

            base.SelectDefault();
        }

        /// <summary>
        /// Maps any object inside a row, not just the row root, to that row. A null target or no
        /// match gives null.
        /// </summary>
        private SettingsRowBase FindRowOf(GameObject target)
        {
            var index = target != null ? FindRowIndex(target) : -1;
            return index >= 0 ? _rows[index] : null;
        }

        /// <summary>
        /// Hooks the buttons and the static language and keybinding events before any Open, and
        /// OnDestroy removes each hook. ApplyStaticText fills the fixed labels at once, so they are
        /// localized even before any rows are built.
        /// </summary>
        private void Awake()
        {
            if (_backButton != null)
            {
                _backButton.onClick.AddListener(HandleBackClicked);
            }

            if (_privacyButton != null)
            {
                _privacyButton.onClick.AddListener(OpenPrivacyPolicy);
            }

            if (_termsButton != null)
            {
                _termsButton.onClick.AddListener(OpenTermsOfService);
            }

            Loc.OnLanguageChanged += HandleLanguageChanged;
            KeyBindings.OnChanged += RefreshKeybindRows;

            LanguageFollow.Label(_titleLabel);
            LanguageFollow.Label(_privacyLabel);
            LanguageFollow.Label(_termsLabel);
            ApplyStaticText();

            // Input subscriptions wait until the core systems are ready. Without a
            // CoreSystemHandler instance, tab-switch and cancel input are never bound.
            if (CoreSystemHandler.Instance != null)
            {
                CoreSystemHandler.Instance.WhenReady(ResolveSystems);
            }
        }

        private void ResolveSystems()
        {
            // The ready callback can arrive after this panel was destroyed, and Unity's overloaded
            // null check catches that case.
            if (this == null)
            {
                return;
            }

            // The three actions are bound only when both the input system and its player exist.
            // Otherwise none of them is bound.
            if (this.TryGetSystem<PlayerInputSystem, CoreSystemHandler>(out var inputSystem)
                && inputSystem.Player != null)
            {
                var player = inputSystem.Player;
                _inputSubscriptions.Add(player.Subscribe(
                    "UI/PreviousTab",
                    InputActionTrigger.Performed,
                    HandlePreviousTabPressed));
                _inputSubscriptions.Add(player.Subscribe(
                    "UI/NextTab",
                    InputActionTrigger.Performed,
                    HandleNextTabPressed));
                _inputSubscriptions.Add(player.Subscribe(
                    "UI/Cancel",
                    InputActionTrigger.Performed,
                    HandleCancelPressed));
            }
        }

        private void HandlePreviousTabPressed()
        {
            if (CanReadInput)
            {
                StepTab(-1);
            }
        }

        private void HandleNextTabPressed()
        {
            if (CanReadInput)
            {
                StepTab(1);
            }
        }

        private void StepTab(int step)
        {
            // The current tab is looked up by type, so if _currentTab is missing from _tabs the
            // step does nothing: no sound and no change.
            var index = _tabs.FindIndex(tab => tab.Type == _currentTab);
            if (index < 0 || _tabs.Count == 0)
            {
                return;
            }

            AudioManager.PlaySound(CommonSound.ButtonClick);
            // Adding Count keeps the sum non-negative before the modulo, so stepping wraps both
            // ways. With 3 tabs, index 0 and step -1 give (0 - 1 + 3) % 3 = 2, the last tab.
            index = (index + step + _tabs.Count) % _tabs.Count;
            SelectTab(_tabs[index].Type);
        }

        /// <summary>
        /// Not gated by CanReadInput, because that is false during any rebind and would block this.
        /// Closing on Cancel is decided by CanCloseWithCancel instead.
        /// </summary>
        private void HandleCancelPressed()
        {
            // Rebind is active: Cancel aborts the rebind.
            if (_initialized && KeyBindings.IsRebinding)
            {
                KeyBindings.CancelRebind();
            }
        }

        /// <summary>
        /// Called from Awake and before every rebuild, so the fixed labels follow the current
        /// language. Null label fields are skipped.
        /// </summary>
        private void ApplyStaticText()
        {
            if (_titleLabel != null) _titleLabel.text = Loc.Get("settings.title");
            if (_privacyLabel != null) _privacyLabel.text = Loc.Get("settings.footer.privacy");
            if (_termsLabel != null) _termsLabel.text = Loc.Get("settings.footer.terms");
        }

        private void OpenPrivacyPolicy()
        {
            OpenResourceLink("pp_link");
        }

        private void OpenTermsOfService()
        {
            OpenResourceLink("tos_link");
        }

        // ResourceSystem (merkezi URL kaynağı — hardcoded link yok); boş
        // değerde uyarıyla sessizce kalır.
        private void OpenResourceLink(string resourceKey)
        {
            AudioManager.PlaySound(CommonSound.ButtonClick);

            // Nothing opens when the system is missing or gives no link, but the click sound has
            // already played.
            if (!this.TryGetSystem<ResourceSystem, CoreSystemHandler>(out var resources) || resources == null)
            {
                Debug.LogWarning($"[SettingsPanelController] ResourceSystem yok — '{resourceKey}' açılamadı.");
                return;
            }

            var url = resources.GetString(resourceKey, "");
            if (string.IsNullOrWhiteSpace(url))
            {
                Debug.LogWarning($"[SettingsPanelController] '{resourceKey}' boş — bağlantı açılmadı.");
                return;
            }

            Application.OpenURL(url);
        }

        /// <summary>
        /// Mirrors Awake and BuildTabs. The button, static event and tab listeners are removed, and
        /// each input subscription is disposed and then dropped. Without this, the static events
        /// would keep calling into the destroyed panel.
        /// </summary>
        private void OnDestroy()
        {
            if (_backButton != null)
            {
                _backButton.onClick.RemoveListener(HandleBackClicked);
            }

            if (_privacyButton != null)
            {
                _privacyButton.onClick.RemoveListener(OpenPrivacyPolicy);
            }

            if (_termsButton != null)
            {
                _termsButton.onClick.RemoveListener(OpenTermsOfService);
            }

            Loc.OnLanguageChanged -= HandleLanguageChanged;
            KeyBindings.OnChanged -= RefreshKeybindRows;

            foreach (var tab in _tabs)
            {
                tab.OnSelected -= SelectTab;
            }

            foreach (var subscription in _inputSubscriptions)
            {
                subscription.Dispose();
            }

            _inputSubscriptions.Clear();
        }

        private void Update()
        {
            // Listeyi düzenleyen yollar anında değil bir sonraki Update'te
            // rebuild eder; böylece silinmiş row referansıyla çalışılmaz.
            if (!_rebuildQueued)
            {
                return;
            }

            _rebuildQueued = false;
            // Static labels are refreshed first, then the rows are recreated so their titles and
            // values show the new language or the reset settings.
            ApplyStaticText();
            RebuildRows();
        }

        private void HandleBackClicked()
        {
            AudioManager.PlaySound(CommonSound.ButtonClick);
            RequestClose();
        }

        private void QueueRebuild()
        {
            _rebuildQueued = true;
        }

        private void HandleLanguageChanged(string language)
        {
            QueueRebuild();
        }

        /// <summary>
        /// Subscribes once, from the first Open. OnDestroy removes the same handler.
        /// </summary>
        private void BuildTabs()
        {
            foreach (var tab in _tabs)
            {
                tab.OnSelected += SelectTab;
            }
        }

        private void SelectTab(SettingsTabType type)
        {
            _currentTab = type;

            foreach (var row in _rows)
            {
                // Rows of other tabs are deactivated, not destroyed, so switching tabs keeps every
                // row and its state.
                row.gameObject.SetActive(row.TabType == type);
            }

            foreach (var tab in _tabs)
            {
                tab.SetSelected(tab.Type == type);
            }

            // The layout is rebuilt immediately so the content size matches the newly visible rows
            // before the scroll position is reset in this same call.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_content as RectTransform);

            if (_scrollRect != null)
            {
                // 1 is the top of a vertical ScrollRect, so every tab opens scrolled to its first
                // row.
                _scrollRect.verticalNormalizedPosition = 1f;
            }

            // Navigation depends on which rows are active, so it is relinked after every
            // visibility change.
            LinkRowNavigation();

            // A stale selection can survive a tab switch (e.g. after language
            // change). Route it to a visible row so input goes to the rows.
            var current = UISelection.Current;
            if (current == null || !current.activeInHierarchy
                || !current.TryGetComponent<SettingsRowSelectable>(out _))
            {
                UISelection.Select(FindFirstRowSelectable());
            }
        }

        /// <summary>
        /// Chains the visible rows into an explicit vertical list in _rows order. Each row gets Up
        /// to the previous row and an empty Down, which the next visible row later fills while
        /// keeping the Up already set. activeSelf is read instead of activeInHierarchy, so the
        /// chain follows the flags SelectTab just set even when the panel itself is inactive.
        /// </summary>
        private void LinkRowNavigation()
        {
            SettingsRowSelectable previous = null;
            foreach (var row in _rows)
            {
                var selectable = row.RowSelectable;
                if (selectable == null || !row.gameObject.activeSelf)
                {
                    continue;
                }

                selectable.LinkVertical(previous, null);
                if (previous != null)
                {
                    previous.LinkVertical(previous.navigation.selectOnUp, selectable);
                }

                previous = selectable;
            }

            // First Down from the last visible row goes to the footer (no wrap
            // to the top); Up from that footer returns to the last row.
            var firstFooter = _privacyButton != null ? _privacyButton : _termsButton;
            if (previous != null && firstFooter != null)
            {
                previous.LinkVertical(previous.navigation.selectOnUp, firstFooter);
            }

            // Privacy gets Up to the last row and Right to terms, and terms gets Up to the last
            // row and Left to privacy. A missing button is skipped, and with no visible rows Up is
            // null.
            LinkFooterButton(_privacyButton, previous, null, _termsButton);
            LinkFooterButton(_termsButton, previous, _privacyButton, null);
        }

        /// <summary>
        /// Replaces the button's whole navigation with explicit links. Down is left unset, so
        /// moving down from the footer goes nowhere.
        /// </summary>
        private static void LinkFooterButton(Button button, Selectable up, Selectable left, Selectable right)
        {
            if (button == null)
            {
                return;
            }

            button.navigation = new Navigation
            {
                mode = UnityEngine.UI.Navigation.Mode.Explicit,
                selectOnUp = up,
                selectOnLeft = left,
                selectOnRight = right,
            };
        }

        /// <summary>
        /// Returns the first row in build order that is active and has a selectable, or null when
        /// the current tab shows none.
        /// </summary>
        private Selectable FindFirstRowSelectable()
        {
            foreach (var row in _rows)
            {
                if (row.gameObject.activeSelf && row.RowSelectable != null)
                {
                    return row.RowSelectable;
                }
            }

            return null;
        }

        /// <summary>
        /// Only the end of an edit is stamped with a frame, because an edit in progress is already
        /// covered by _isRowEditing.
        /// </summary>
        private void HandleRowEditingChanged(bool isEditing)
        {
            _isRowEditing = isEditing;
            if (!isEditing)
            {
                _rowEditingEndedFrame = Time.frameCount;
            }
        }

        private int FindSelectedRowIndex()
        {
            var selectable = UISelection.Current;
            return selectable != null ? FindRowIndex(selectable) : -1;
        }

        /// <summary>
        /// IsChildOf is also true for the row's own transform, so the row root and any descendant
        /// both match. The first matching row wins, and -1 means no match.
        /// </summary>
        private int FindRowIndex(GameObject target)
        {
            for (var i = 0; i < _rows.Count; i++)
            {
                if (_rows[i] != null && target.transform.IsChildOf(_rows[i].transform))
                {
                    return i;
                }
            }

            return -1;
        }

        private void RebuildRows()
        {
            // The selected index, and whether that row was editing, are read before the rows are
            // destroyed. BuildRows creates rows in the same order each time, so the same index
            // points at the matching new row.
            var selectedRow = FindSelectedRowIndex();
            var reboundEditing = selectedRow >= 0
                                 && _rows[selectedRow].RowSelectable != null
                                 && _rows[selectedRow].RowSelectable.IsEditing;

            for (var i = 0; i < _rows.Count; i++)
            {
                if (_rows[i] != null)
                {
                    // Destroy takes effect at the end of the frame, but the rows leave _rows and
                    // _keybindRows right away, so later lookups in this method do not see them.
                    Destroy(_rows[i].gameObject);
                }
            }
            _rows.Clear();
            _keybindRows.Clear();

            BuildRows();
            // Reapplies the current tab instead of the default one, so a rebuild keeps the user on
            // the same tab.
            SelectTab(_currentTab);

            // With no earlier selection, or an index past the end of the new list, the selection
            // that SelectTab chose stays.
            if (selectedRow < 0 || selectedRow >= _rows.Count)
            {
                return;
            }

            var newSelectable = _rows[selectedRow].RowSelectable;
            if (newSelectable == null)
            {
                return;
            }

            UISelection.Select(newSelectable.gameObject);
            if (reboundEditing)
            {
                // A row that was mid-edit is put back into editing, so a rebuild during an edit
                // does not end it.
                newSelectable.SetEditing(true);
            }
        }

        /// <summary>
        /// The order of these calls sets the order of _rows, and so the navigation order and the
        /// index used to restore the selection.
        /// </summary>
        private void BuildRows()
        {
            BuildGeneralTab();
            BuildGraphicTab();
            BuildSoundTab();
            BuildControlTab();

            foreach (var row in _rows)
            {
                LanguageFollow.AllLabels(row);
            }
        }

        /// <summary>
        /// Creates a row of the given kind under _content for one tab, sets its localized title and
        /// registers it. CreateRow throws when no prefab matches rowType.
        /// </summary>
        private T Row<T>(SettingsRowType rowType, SettingsTabType tab, string titleKey)
            where T : SettingsRowBase
        {
            var row = _factory.CreateRow<T>(rowType, tab, _content);
            row.SetTitle(Loc.Get(titleKey));
            AddRow(row);
            return row;
        }

        /// <summary>
        /// Rows without a RowSelectable are still listed and shown, but they get no tab-step or
        /// editing hooks and navigation skips them.
        /// </summary>
        private void AddRow(SettingsRowBase row)
        {
            _rows.Add(row);
            if (row.RowSelectable != null)
            {
                row.RowSelectable.OnTabStepRequested += StepTab;
                row.RowSelectable.OnEditingChanged += HandleRowEditingChanged;
            }
        }

        private void BuildGeneralTab()
        {
            var language = Row<NextPreviousSettingsRow>(
                SettingsRowType.NextPrevious, SettingsTabType.General, "settings.language.label");

            // With no localization system the list is empty, the selector gets no options,
            // selected stays 0 and no name component is added.
            var languages = Loc.System?.AvailableLanguages ?? Array.Empty<LanguageInfo>();
            var names = new List<string>(languages.Count);
            var selected = 0;
            // The language whose code equals the saved one is preselected, else index 0. With
            // codes en and tr and tr saved, selected becomes 1.
            for (var i = 0; i < languages.Count; i++)
            {
                names.Add(languages[i].NativeName);
                if (languages[i].Code == GameSettings.Language)
                {
                    selected = i;
                }
            }

            language.SetOptions(names, selected);

            // Kaynak adı NativeName'e göre — dil değişince kendini yeniden
            // çözer (bkz. LanguageNameText).
            LanguageNameText languageName = null;
            if (language.ValueText != null && languages.Count > 0)
            {
                languageName = language.ValueText.gameObject.AddComponent<LanguageNameText>();
                languageName.SetLanguage(languages[selected]);
            }

            // The lambda keeps languages and languageName, so each later pick maps back to the
            // same list. An index outside that list is ignored.
            language.OnIndexChanged += index =>
            {
                if (index >= 0 && index < languages.Count)
                {
                    if (languageName != null)
                    {
                        languageName.SetLanguage(languages[index]);
                    }

                    GameSettings.Language = languages[index].Code;
                }
            };

            var feedback = Row<ButtonSettingsRow>(
                SettingsRowType.Button, SettingsTabType.General, "settings.feedback.label");
            feedback.SetButtonText(Loc.Get("settings.feedback.submit"));
            feedback.OnClicked += OpenFeedbackSurvey;

            var reset = Row<ButtonSettingsRow>(
                SettingsRowType.Button, SettingsTabType.General, "settings.btn.reset");
            // The title and the button text both use the same reset key.
            reset.SetButtonText(Loc.Get("settings.btn.reset"));
            reset.OnClicked += ResetAll;
        }

        private void OpenFeedbackSurvey()
        {
            // Scene-owned system — gate on existence only; never create it inside a panel.
            if (this.TryGetSystem<SurveySystem, CoreSystemHandler>(out var survey))
            {
                survey.OpenSurvey();
            }
        }

        /// <summary>
        /// Restores the defaults and pushes them at once into audio, graphics and the active camera
        /// rig. It then queues a rebuild because the existing rows still show the old values.
        /// </summary>
        private void ResetAll()
        {
            GameSettings.ResetDefaults();
            KeyBindings.ResetDefaults();
            ApplyAudio();
            GameSettings.ApplyGraphicsQuality();
            ApplyCameraDistance(GameSettings.CameraMaxDistance);

            QueueRebuild();
        }

        //Graphic Tab Settings 
        private void BuildGraphicTab()
        {
            // Mobile platforms get no quality selector, so there the Graphic tab starts with the
            // camera shake toggle.
            if (!Application.isMobilePlatform)
            {
                // Each option pairs a quality value (Item1) with the localization key of its label
                // (Item2). The option equal to the saved quality is preselected, else the first
                // one.
                var options = GameSettings.GraphicsQualityOptions;
                var labels = new List<string>(options.Length);
                var selected = 0;
                for (var i = 0; i < options.Length; i++)
                {
                    labels.Add(Loc.Get(options[i].Item2));
                    if (options[i].Item1 == GameSettings.GraphicsQuality)
                    {
                        selected = i;
                    }
                }

                var quality = Row<NextPreviousSettingsRow>(
                    SettingsRowType.NextPrevious, SettingsTabType.Graphic, "settings.graphic.quality");
                quality.SetOptions(labels, selected);
                quality.OnIndexChanged += index =>
                {
                    if (index >= 0 && index < options.Length)
                    {
                        GameSettings.GraphicsQuality = options[index].Item1;
                    }
                };
            }

            var shake = Row<ToggleSettingsRow>(
                SettingsRowType.Toggle, SettingsTabType.Graphic, "settings.graphic.camerashake");
            shake.SetValue(GameSettings.CameraShakeEnabled);
            shake.OnToggled += value => GameSettings.CameraShakeEnabled = value;

            var maxDistance = Row<SliderSettingsRow>(
                SettingsRowType.Slider, SettingsTabType.Graphic, "settings.graphic.cameramaxdist.title");
            // The label shows whole metres, so 42.6 is shown as 43m.
            maxDistance.SetRange(
                GameSettings.CameraMaxDistMin,
                GameSettings.CameraMaxDistMax,
                GameSettings.CameraMaxDistance,
                v => string.Format("{0:0}m", v));
            // The distance is stored and also applied to the active rig at once.
            maxDistance.OnValueChanged += value =>
            {
                GameSettings.CameraMaxDistance = value;
                ApplyCameraDistance(value);
            };
        }

        /// <summary>
        /// Does nothing when no rig is active. The value stored in GameSettings is not touched
        /// here.
        /// </summary>
        private static void ApplyCameraDistance(float value)
        {
            if (BoatCameraRig.Active != null)
            {
                BoatCameraRig.Active.DistanceMax = value;
            }
        }

        /// <summary>
        /// Four volume rows. Each change stores its own value and then reapplies all audio through
        /// GameSettings.ApplyAudio.
        /// </summary>
        private void BuildSoundTab()
        {
            AddVolumeRow("settings.audio.master.label", GameSettings.MasterVolume,
                value => { GameSettings.MasterVolume = value; ApplyAudio(); });
            AddVolumeRow("settings.audio.music.label", GameSettings.MusicVolume,
                value => { GameSettings.MusicVolume = value; ApplyAudio(); });
            AddVolumeRow("settings.audio.sfx.label", GameSettings.SFXVolume,
                value => { GameSettings.SFXVolume = value; ApplyAudio(); });
            AddVolumeRow("settings.audio.fart.label", GameSettings.FartVolume,
                value => { GameSettings.FartVolume = value; ApplyAudio(); });
        }

        private void AddVolumeRow(string titleKey, float current, Action<float> apply)
        {
            var row = Row<SliderSettingsRow>(SettingsRowType.Slider, SettingsTabType.Sound, titleKey);
            // The label is the value times 100, rounded to an integer, so 0.734 shows 73.
            row.SetRange(GameSettings.VolumeMin, GameSettings.VolumeMax, current, v => Mathf.RoundToInt(v * 100f).ToString());
            row.OnValueChanged += value => apply(value);
        }

        private static void ApplyAudio()
        {
            GameSettings.ApplyAudio();
        }

        /// <summary>
        /// Row order: header, mouse sensitivity, invert, three keyboard and mouse keybinds, header,
        /// pad sensitivity, three gamepad keybinds.
        /// </summary>
        private void BuildControlTab()
        {
            Row<HeaderSettingsRow>(
                SettingsRowType.Header, SettingsTabType.Control, "settings.controls.keyboard_mouse_title");

            var mouse = Row<SliderSettingsRow>(
                SettingsRowType.Slider, SettingsTabType.Control, "settings.sens.mouse.title");
            // Two decimals, so 1.234 shows 1.23.
            mouse.SetRange(
                GameSettings.MouseMin,
                GameSettings.MouseMax,
                GameSettings.MouseSensitivity,
                v => string.Format("{0:0.00}", v));
            mouse.OnValueChanged += value => GameSettings.MouseSensitivity = value;

            var invert = Row<ToggleSettingsRow>(
                SettingsRowType.Toggle, SettingsTabType.Control, "settings.toggle.invert_mouse");
            invert.SetValue(GameSettings.InvertMouse);
            invert.OnToggled += value => GameSettings.InvertMouse = value;

            BuildKeybindRows("Keyboard&Mouse");

            Row<HeaderSettingsRow>(
                SettingsRowType.Header, SettingsTabType.Control, "settings.controls.controller_title");

            var pad = Row<SliderSettingsRow>(
                SettingsRowType.Slider, SettingsTabType.Control, "settings.sens.pad.title");
            pad.SetRange(
                GameSettings.PadMin,
                GameSettings.PadMax,
                GameSettings.PadSensitivity,
                v => string.Format("{0:0.00}", v));
            pad.OnValueChanged += value => GameSettings.PadSensitivity = value;

            BuildKeybindRows("Gamepad");
        }

        /// <summary>
        /// Makes one keybind row for each of the three fixed actions in the given scheme. These
        /// rows go through the factory directly instead of Row&lt;T&gt; because their title comes
        /// from KeyBindings.Label, not a localization key. Each row is registered both as a keybind
        /// entry and as a normal row.
        /// </summary>
        private void BuildKeybindRows(string controlScheme)
        {
            var rebindHint = Loc.Get("settings.controls.rebind_hint");

            // Fixed bindable actions in display order.
            var actions = new[] { GameAction.MoveLeft, GameAction.MoveRight, GameAction.NormalGas };

            foreach (var action in actions)
            {
                var row = _factory.CreateRow<KeybindSettingsRow>(
                    SettingsRowType.Keybind, SettingsTabType.Control, _content);

                var entry = new KeybindRowEntry
                {
                    Action = action,
                    ControlScheme = controlScheme,
                    Row = row,
                };

                row.SetTitle(KeyBindings.Label(action));
                row.SetDescription(rebindHint);
                RefreshKeybindRow(entry);

                // The entry is captured, so a request rebinds that row's own action in that row's
                // own scheme. The task runs fire-and-forget.
                row.OnRebindRequested += () => RebindRowAsync(entry).Forget();

                _keybindRows.Add(entry);
                AddRow(row);
            }
        }

        /// <summary>
        /// Only one rebind runs at a time, because a running one is cancelled first. Waiting one
        /// frame starts listening and the new rebind in a later frame than the request.
        /// destroyCancellationToken cancels the waits if the panel is destroyed, and the steps
        /// after them then do not run.
        /// </summary>
        private async UniTaskVoid RebindRowAsync(KeybindRowEntry entry)
        {
            if (KeyBindings.IsRebinding)
            {
                KeyBindings.CancelRebind();
            }

            await UniTask.Yield(destroyCancellationToken);
            entry.Row.SetListening(true);
            await KeyBindings.RebindAsync(entry.Action, entry.ControlScheme, destroyCancellationToken);

            // The row may have been destroyed by a rebuild during the rebind, and Unity's null
            // check skips it then.
            if (entry.Row != null)
            {
                entry.Row.SetListening(false);
            }

            // Refreshes every keybind row once the rebind await returns.
            RefreshKeybindRows();
        }

        // A binding changed somewhere; both schemes are shown and kept in
        // sync, so refresh every keybind row regardless of origin.
        private void RefreshKeybindRows()
        {
            foreach (var entry in _keybindRows)
            {
                if (entry.Row != null)
                {
                    RefreshKeybindRow(entry);
                }
            }
        }

        /// <summary>
        /// Shows the prompt icon and the display name of the action's current binding in the
        /// entry's scheme.
        /// </summary>
        private static void RefreshKeybindRow(KeybindRowEntry entry)
        {
            var prompt = KeyBindings.Prompt(entry.Action, entry.ControlScheme);
            entry.Row.SetKey(
                prompt.Icon,
                KeyBindings.DisplayName(entry.Action, entry.ControlScheme));
        }

        /// <summary>
        /// Links a keybind row to the action and control scheme it displays. It is a struct, so
        /// foreach works on copies, and that is enough here because only the Row reference is read.
        /// </summary>
        private struct KeybindRowEntry
        {
            public GameAction Action;
            public string ControlScheme;
            public KeybindSettingsRow Row;
        }

    }
}
