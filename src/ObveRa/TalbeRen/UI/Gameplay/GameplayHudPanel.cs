/*
 * Each frame, reads the local pirate, the local boat and RaceState, and writes the gas bar, death
 * counter, timer, character portrait and checkpoint rail from them. Systems are looked up only
 * once CoreSystemHandler reports ready, so until then there is no pirate and gas and deaths have
 * no source. Death feedback is event driven: RefreshDeaths moves the Died subscription whenever
 * the local boat changes, and OnDestroy removes it. For the rail, BuildMarks turns checkpoint
 * positions into fractions along the bar, and RefreshProgress interpolates the boat between two of
 * those fractions to place the fill and the icon.
 */
using TalbeRen.Boats;
using TalbeRen.Networking;
using TalbeRen.Players;
using TalbeRen.Systems;
using TalbeRen.Track;
using ObveRa.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using System.Collections.Generic;

namespace ObveRa.TalbeRen.UI.Gameplay
{
    /// <summary>
    /// The in-play HUD: gas, deaths, a clock, a character portrait and a progress rail.
    ///
    /// It is presentation only. Every frame it reads the local boat's state and writes widget
    /// values — it owns no race data and sends nothing.
    /// </summary>
    public class GameplayHudPanel : MonoBehaviour
    {
        // ---------------- gas ----------------

        [Header("Gaz")]
        [Tooltip("Slider — normalizedValue 0..1 yazılır, yani Min/Max Value ne olursa olsun çalışır.")]
        [SerializeField] private Slider _gasSlider;
        [Tooltip("Slider'ın Fill Image'ı. Boş bırakılırsa renk hiç değişmez, bar senin kurduğun renkte kalır.")]
        [SerializeField] private Image _gasFill;

        /// <summary>
        /// Evaluated with the displayed gas fraction, so the fill colour goes from the 0 key at
        /// empty, through the 0.45 key, to the 1 key at full.
        /// </summary>
        [SerializeField] private Gradient _gasGradient = new Gradient
        {
            colorKeys = new[]
            {
                new GradientColorKey(new Color(0.93f, 0.23f, 0.23f), 0f),
                new GradientColorKey(new Color(0.98f, 0.76f, 0.18f), 0.45f),
                new GradientColorKey(new Color(0.25f, 0.62f, 0.96f), 1f),
            },
            alphaKeys = new[]
            {
                new GradientAlphaKey(1f, 0f),
                new GradientAlphaKey(1f, 1f),
            },
        };

        // ---------------- feedback ----------------

        [Tooltip("Shaken on every death. Usually the counter's background panel. Leave empty to skip the shake.")]
        [SerializeField] private RectTransform _deathBackground;
        [Tooltip("Color the counter snaps to on death, then fades back to its original color.")]
        [SerializeField] private Color _deathFlashColor = new Color(0.93f, 0.23f, 0.23f);
        /// <summary>
        /// Used as the DOTween duration of the flash back to the label's rest colour.
        /// </summary>
        [SerializeField, Min(0f)] private float _deathFlashDuration = 0.5f;
        /// <summary>
        /// Duration, strength and vibrato of the background shake below are passed straight to
        /// DOShakeAnchorPos.
        /// </summary>
        [SerializeField, Min(0f)] private float _deathShakeDuration = 0.4f;
        [SerializeField, Min(0f)] private float _deathShakeStrength = 12f;
        [SerializeField, Min(1)] private int _deathShakeVibrato = 20;

        /// <summary>
        /// Starts fully transparent, so the first opaque gradient colour differs from it and is
        /// always written.
        /// </summary>
        private Color _shownGasColor = new Color(0f, 0f, 0f, 0f);
        /// <summary>
        /// int.MinValue acts as a "nothing shown yet" sentinel, so the first refresh of deaths,
        /// timer and skin always writes its widget.
        /// </summary>
        private int _shownDeaths = int.MinValue;
        private int _shownCentis = int.MinValue;
        private int _shownSkin = int.MinValue;

        // ---------------- deaths ----------------

        [Header("Ölüm sayısı")]
        [SerializeField] private TMP_Text _deathLabel;

        // ---------------- timer ----------------

        [Header("Süre")] [SerializeField] private TMP_Text _timerLabel;

        // ---------------- progress rail ----------------

        [Header("Progress (çubuk + üstünde kayan ikon + checkpoint işaretleri)")]
        [Tooltip("Çubuğun kendisi. İkonun ve işaretlerin ebeveyni.")]
        [SerializeField] private RectTransform _progressTrack;
        [Tooltip("Çubuk üzerinde kayan ikon. Anchor: sol-orta (0, 0.5). Yalnız anchoredPosition.x yazılır.")]
        [SerializeField] private RectTransform _progressIcon;
        [Tooltip("TEK bir checkpoint işareti — pistteki checkpoint sayısı kadar kopyası çıkarılır. Sayıyı sen belirlemezsin, RaceTrack'ten okunur.")]
        [SerializeField] private RectTransform _checkpointMarkPrefab;

        [Tooltip("ByDistance: pistteki gerçek mesafeye göre (ikon sabit hızda giderken çubukta da sabit hızda ilerler). Uniform: eşit aralık (daha derli toplu görünür).")]
        [SerializeField] private MarkSpacing _markSpacing = MarkSpacing.ByDistance;

        /// <summary>
        /// Chooses how BuildMarks fills _cumulative: by world distance between checkpoints, or at
        /// equal steps.
        /// </summary>
        public enum MarkSpacing
        {
            ByDistance,
            Uniform,
        }

        /// <summary>
        /// Clones of the mark prefab, one per checkpoint in order, so index i matches
        /// _cumulative[i].
        /// </summary>
        private readonly List<RectTransform> _spawnedMarks = new List<RectTransform>();
        /// <summary>
        /// Rail fraction 0..1 at which each checkpoint sits; null until a build succeeds.
        /// </summary>
        private float[] _cumulative;
        /// <summary>
        /// -1 never equals a real checkpoint count, so the first RefreshProgress always builds.
        /// </summary>
        private int _builtCount = -1;
        /// <summary>
        /// Width the marks were laid out at; a different rect width triggers RepositionMarks.
        /// </summary>
        private float _builtWidth = -1f;
        private bool _builtLooping;
        private Transform _builtFinish;
        /// <summary>
        /// Fill image created lazily by RefreshProgressFill; its right anchor is the progress.
        /// </summary>
        private Image _routeFill;
        private Image _routeMarkerImage;

        // ---------------- character ----------------

        [Header("Karakter")]
        [SerializeField] private Image _characterPortrait;

        // ---------------- gas smoothing ----------------
        //
        // The bar follows the gas target exponentially instead of snapping, so a refuel
        // plays out visibly. Time-based — frame-rate independent.

        private const float GasBarSmoothing = 15f;

        /// <summary>
        /// Both stay null until ResolveSystems runs.
        /// </summary>
        private ConnectionSystem _connection;
        private CosmeticRelaySystem _cosmetics;
        /// <summary>
        /// Boat whose Died event is currently subscribed.
        /// </summary>
        private NetworkBoat _deathSource;
        /// <summary>
        /// Captured in Awake so the flash and the shake always return to the authored look.
        /// </summary>
        private Color _deathLabelRestColor;
        private Vector2 _deathBackgroundRestPos;
        private Tween _deathFlashTween;
        private Tween _deathShakeTween;
        /// <summary>
        /// Pirate and skin component the portrait was last resolved from.
        /// </summary>
        private PiratePlayer _portraitSource;
        private StudyCapybaraSkin _portraitCoat;
        /// <summary>
        /// Pirate whose gas was last shown; a change makes the bar jump instead of easing.
        /// </summary>
        private PiratePlayer _gasSource;
        private Canvas _presentationCanvas;

        /// <summary>
        /// Eased gas fraction actually drawn, 0..1.
        /// </summary>
        private float _shownGas;

        /// <summary>True while the HUD presentation is drawn.</summary>
        public bool PresentationVisible =>
            _presentationCanvas && _presentationCanvas.enabled;

        // ------------------------------------------------------------------

        private void Awake()
        {
            // The canvas comes from the gas slider's parents; without a slider there is none, and
            // PresentationVisible stays false.
            _presentationCanvas = _gasSlider ? _gasSlider.GetComponentInParent<Canvas>() : null;
            if (_deathLabel != null)
            {
                _deathLabelRestColor = _deathLabel.color;
            }
            if (_deathBackground != null)
            {
                _deathBackgroundRestPos = _deathBackground.anchoredPosition;
            }

            // Without a CoreSystemHandler the systems are never resolved and the HUD shows only
            // the parts that don't need them.
            if (CoreSystemHandler.Instance != null)
            {
                CoreSystemHandler.Instance.WhenReady(ResolveSystems);
            }
        }

        private void ResolveSystems()
        {
            // The callback can fire after this component is destroyed; Unity's overloaded ==
            // reports a destroyed object as null.
            if (this == null) return;

            this.TryGetSystem<ConnectionSystem, CoreSystemHandler>(out _connection);
            this.TryGetSystem<CosmeticRelaySystem, CoreSystemHandler>(out _cosmetics);
        }

        private void Update()
        {
            var me  = _connection != null ? _connection.LocalPirate : null;
            var boat = _connection != null ? _connection.LocalBoat   : null;
            var race = RaceState.Instance;
            var rumble = race != null && race.IsRumble;
            var competition = StudyMapCatalog.Competition(race);
            // In rumble or competition play, once the local player is out or someone has won, the
            // whole HUD is hidden and nothing else is refreshed.
            if ((rumble || competition) && race && !race.InLobby &&
                (StudyEliminationScreen.LocalEliminated || race.HasWinner))
            {
                if (_presentationCanvas) _presentationCanvas.enabled = false;
                return;
            }

            // Otherwise drawn only during a race, outside the lobby, and while the front end is
            // hidden.
            if (_presentationCanvas)
                _presentationCanvas.enabled = race && !race.InLobby && !StudyFrontEnd.Visible;

            // When the track sits inside an object named "background", its grandparent is hidden
            // so the background goes too.
            var railRoot = _progressTrack && _progressTrack.parent &&
                           _progressTrack.parent.name == "background"
                ? _progressTrack.parent.parent
                : _progressTrack;
            // Rumble and competition hide the rail; rumble also hides the death counter.
            if (_progressTrack) railRoot.gameObject.SetActive(!rumble && !competition);
            if (_progressIcon) _progressIcon.gameObject.SetActive(!rumble && !competition);
            if (_deathBackground) _deathBackground.gameObject.SetActive(!rumble);
            if (_deathLabel) _deathLabel.gameObject.SetActive(!rumble);
            RefreshCharacter();
            RefreshGas(me);
            RefreshDeaths(boat);
            RefreshTimer(race);
            // Rail refresh is skipped whenever the rail is hidden.
            if (!rumble && !competition) RefreshProgress(boat, race);
        }

        private void RefreshCharacter()
        {
            if (!_characterPortrait) return;
            // Falls back to PiratePlayer.Local while no connection system has been resolved.
            var pirate = _connection != null ? _connection.LocalPirate : PiratePlayer.Local;
            // Re-resolves the skin when the pirate changes, or when it had no skin child last time
            // and may have one now.
            if (pirate != _portraitSource || (pirate && !_portraitCoat))
            {
                _portraitSource = pirate;
                _portraitCoat = pirate ? pirate.GetComponentInChildren<StudyCapybaraSkin>(true) : null;
            }
            // With no skin component, uses the saved preference clamped into 0..Names.Length-1.
            int index = _portraitCoat ? _portraitCoat.Index :
                Mathf.Clamp(PlayerPrefs.GetInt("Study.Capybara.Skin", 0), 0,
                    StudyCapybaraSkin.Names.Length - 1);
            // Loads a sprite only when the index changes or the portrait has none.
            if (index == _shownSkin && _characterPortrait.sprite) return;
            _shownSkin = index;
            // An index with no matching resource falls back to portrait 0.
            var portrait = Resources.Load<Sprite>("HudPortraits/Capivara" + index) ??
                           Resources.Load<Sprite>("HudPortraits/Capivara0");
            _characterPortrait.sprite = portrait;
            // The image is hidden when neither load finds a sprite.
            _characterPortrait.enabled = portrait != null;
            _characterPortrait.color = Color.white;
            _characterPortrait.preserveAspect = true;
            _characterPortrait.raycastTarget = false;
        }

        // ------------------------------------------------------------------
        // Gas
        // ------------------------------------------------------------------

        private void RefreshGas(PiratePlayer me)
        {
            if (me == null || me.Gas == null) return;

            // A max of at least 1 keeps the division defined when MaxGas is 0 or less.
            float max    = Mathf.Max(1f, me.Gas.MaxGas);
            float target = Mathf.Clamp01(me.Gas.GasEnergy / max);

            if (me != _gasSource) // show instantly when the local player changes
            {
                _gasSource = me;
                _shownGas  = target;
            }
            else // otherwise ease toward the target
            {
                // Exponential easing with unscaled time, so it keeps moving while the game is
                // paused. At 60 fps the step is 1 - e^(-15/60) ≈ 0.22, so the bar closes about 22%
                // of the remaining gap per frame.
                _shownGas = Mathf.Lerp(_shownGas, target,
                    1f - Mathf.Exp(-GasBarSmoothing * Time.unscaledDeltaTime));
            }

            if (_gasSlider != null)
            {
                _gasSlider.normalizedValue = _shownGas; // 0..1 — works at any Min/Max Value setting
            }
            RefreshGasColor(_shownGas);
        }

        private void RefreshGasColor(float t)
        {
            if (_gasFill == null) return;

            var c = _gasGradient.Evaluate(t);
            // Skips the write when no channel moved by a full 8-bit step.
            if (ApproximatelySameColor(c, _shownGasColor)) return;
            _shownGasColor = c;
            _gasFill.color = c;
        }

        private static bool ApproximatelySameColor(Color a, Color b)
        {
            const float epsilon = 1f / 255f;
            return Mathf.Abs(a.r - b.r) < epsilon
                && Mathf.Abs(a.g - b.g) < epsilon
                && Mathf.Abs(a.b - b.b) < epsilon
                && Mathf.Abs(a.a - b.a) < epsilon;
        }

        // ------------------------------------------------------------------
        // Deaths
        // ------------------------------------------------------------------

        private void RefreshDeaths(NetworkBoat boat)
        {
            // Moves the Died subscription to the new local boat, so only the local boat's deaths
            // play feedback.
            if (boat != _deathSource)
            {
                if (_deathSource != null) _deathSource.Died -= OnLocalBoatDied;
                _deathSource = boat;
                if (_deathSource != null)  _deathSource.Died += OnLocalBoatDied;
            }

            // No boat shows 0 deaths.
            int deaths = boat != null ? boat.Deaths : 0;
            if (deaths == _shownDeaths) return;
            _shownDeaths = deaths;

            if (_deathLabel != null)
            {
                _deathLabel.text = deaths.ToString();
            }
        }

        /// <summary>
        /// Position and cause are not used; every death plays the same feedback.
        /// </summary>
        private void OnLocalBoatDied(Vector3 position, DeathCause cause)
        {
            PlayDeathFeedback();
        }

        private void PlayDeathFeedback()
        {
            // Counter flashes on death.
            if (_deathLabel != null)
            {
                // Killing the old tween first lets a quick second death restart the flash from the
                // flash colour.
                _deathFlashTween?.Kill();
                _deathLabel.color = _deathFlashColor;
                // SetLink ties the tween to the label's GameObject so it is killed when that
                // object is destroyed.
                _deathFlashTween = DOTween
                    .To(() => _deathLabel.color, c => _deathLabel.color = c,
                        _deathLabelRestColor, _deathFlashDuration)
                    .SetEase(Ease.InQuad)
                    .SetLink(_deathLabel.gameObject);
            }

            // Background panel shakes on death.
            if (_deathBackground != null)
            {
                _deathShakeTween?.Kill();
                // Snapping back to the rest position before a new shake keeps overlapping shakes
                // from drifting the panel.
                _deathBackground.anchoredPosition = _deathBackgroundRestPos;
                _deathShakeTween = _deathBackground
                    .DOShakeAnchorPos(_deathShakeDuration, _deathShakeStrength, _deathShakeVibrato)
                    .OnComplete(() => _deathBackground.anchoredPosition = _deathBackgroundRestPos)
                    .SetLink(_deathBackground.gameObject);
            }
        }

        // ------------------------------------------------------------------
        // Timer
        // ------------------------------------------------------------------

        private void RefreshTimer(RaceState race)
        {
            if (_timerLabel == null) return;

            // Timed races count down in whole seconds; other modes count up with hundredths.
            bool countingDown = StudyTimedRace.IsMode(race);
            // Countdown rounds remaining time up: 12.3 s gives 13 → 1300 → "00:13", and before the
            // race runs it shows 300 s, "05:00". Count-up truncates: 75.456 s → 7545 → "01:15.45".
            int centis = countingDown
                ? Mathf.CeilToInt(race.RaceRunning ? race.MatchRemaining : 300f) * 100
                : (int)((race != null ? Mathf.Max(0f, race.RunElapsedSeconds) : 0f) * 100f);

            // The string is rebuilt only when the displayed value changes.
            if (centis == _shownCentis) return;
            _shownCentis = centis;

            int totalSeconds = centis / 100;
            int minutes      = totalSeconds / 60;
            int seconds      = totalSeconds % 60;
            int hundredths   = centis % 100;
            _timerLabel.text = countingDown
                ? $"{minutes:00}:{seconds:00}"
                : $"{minutes:00}:{seconds:00}.{hundredths:00}";
        }

        // ------------------------------------------------------------------
        // Checkpoint rail
        // ------------------------------------------------------------------

        private void RefreshProgress(NetworkBoat boat, RaceState race)
        {
            if (_progressTrack == null) return;

            var track = RaceTrack.Instance;
            int total = track != null ? track.CheckpointCount : 0;
            // With no track or checkpoints the fill is emptied and nothing else is placed.
            if (total <= 0)
            {
                RefreshProgressFill(0f);
                return;
            }

            bool looping = race != null && LevelBuilder.IsLoopingMap(race.MapId);
            // Looping maps return to checkpoint 0, so the finish point is ignored there.
            Transform finish = looping ? null : track.FinishPoint;

            float width = _progressTrack.rect.width;
            // Returning here retries on the next frame once layout has given the rect a width.
            if (width <= 0f) return; // not laid out yet — try again next frame

            // The fractions depend on the count, looping and finish, so any change to them
            // rebuilds the marks.
            if (_builtCount != total || _builtLooping != looping || _builtFinish != finish)
            {
                BuildMarks(track, total, looping, finish);
            }
            // BuildMarks leaves this null when there are no segments, so the rail stays as it is.
            if (_cumulative == null) return;

            if (!Mathf.Approximately(_builtWidth, width))
            {
                RepositionMarks(width);
            }

            if (boat == null)
            {
                RefreshProgressFill(0f);
                return;
            }

            float progress;
            // A finished boat pins the rail at its end.
            if (boat.FinishRank != 0)
            {
                progress = 1f;
            }
            else
            {
                // Clamped so an out-of-range checkpoint id cannot index past _cumulative.
                int index = Mathf.Clamp(boat.CurrentCheckpointId, 0, total - 1);
                var from = track.GetCheckpoint(index);

                Transform to;
                float toFraction;
                // The target is the next checkpoint, else checkpoint 0 on a loop, else the finish;
                // each of the last two closes the rail at 1.
                if (index + 1 < total)
                {
                    to = track.GetCheckpoint(index + 1);
                    toFraction = _cumulative[index + 1];
                }
                else if (looping)
                {
                    to = track.GetCheckpoint(0);
                    toFraction = 1f;
                }
                else if (finish != null)
                {
                    to = finish;
                    toFraction = 1f;
                }
                else
                {
                    to = null;
                    toFraction = 1f;
                }

                // Without a target the last checkpoint counts as the end.
                progress = to == null
                    ? 1f
                    : Mathf.Lerp(_cumulative[index], toFraction,
                        SegmentFraction(boat, from, to));
            }

            progress = Mathf.Clamp01(progress);
            RefreshProgressFill(progress);
            if (!_progressIcon) return;

            // The icon is anchored to the left edge, so x is the fraction of the width: 0.25 on a
            // 400-wide track puts it at 100.
            float iconX = progress * width;
            var position = _progressIcon.anchoredPosition;
            if (!Mathf.Approximately(position.x, iconX))
                _progressIcon.anchoredPosition = new Vector2(iconX, position.y);
        }

        private void RefreshProgressFill(float progress)
        {
            if (!_progressTrack) return;
            // The fill is created once as the first child so it draws behind the marks and icon;
            // its anchors span full height and start at zero width.
            if (!_routeFill)
            {
                var child = new GameObject("Percurso concluido",
                    typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                child.layer = _progressTrack.gameObject.layer;
                var rect = (RectTransform)child.transform;
                rect.SetParent(_progressTrack, false);
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = new Vector2(0f, 1f);
                rect.offsetMin = rect.offsetMax = Vector2.zero;
                rect.SetAsFirstSibling();
                _routeFill = child.GetComponent<Image>();
                _routeFill.raycastTarget = false;
                _routeMarkerImage = _progressIcon
                    ? _progressIcon.GetComponent<Image>() : null;
            }
            // The fill takes the icon image's colour, made opaque, or a green default when the
            // icon has no Image.
            var color = _routeMarkerImage
                ? _routeMarkerImage.color : new Color(.05f, .69f, .20f);
            color.a = 1;
            if (_routeFill.color != color) _routeFill.color = color;
            // NaN progress shows as an empty fill.
            var max = new Vector2(float.IsNaN(progress) ? 0f : Mathf.Clamp01(progress), 1f);
            if (_routeFill.rectTransform.anchorMax != max) _routeFill.rectTransform.anchorMax = max;
        }

        /// <summary>
        /// Records the build inputs first, so a failed build is not retried every frame with the
        /// same inputs.
        /// </summary>
        private void BuildMarks(RaceTrack track, int total, bool looping, Transform finish)
        {
            _builtCount   = total;
            _builtLooping = looping;
            _builtFinish  = finish;
            _cumulative   = null;

            // A finish past the last checkpoint is a real span of race that needs its own
            // fraction, otherwise the icon sits on the last gem while still sailing to the finish.
            int segments = looping
                ? total
                : (total - 1) + (finish != null ? 1 : 0);

            if (segments <= 0)
            {
                ClearMarks();
                return;
            }

            // One entry per checkpoint; the end of the rail (1) is the implicit target for the
            // last one.
            var cumulative = new float[total];

            if (_markSpacing == MarkSpacing.Uniform)
            {
                for (int i = 0; i < total; i++)
                {
                    // Uniform with 4 checkpoints and 4 segments gives 0, 0.25, 0.5, 0.75; with 3
                    // segments the last mark lands at 1.
                    cumulative[i] = i / (float)segments;
                }
            }
            else
            {
                // Every span is weighted by its real world length, so the icon — which moves at a
                // constant speed in world space too — rides the rail at a constant rate.
                float running = 0f;
                cumulative[0] = 0f;
                // The loop runs over segments rather than checkpoints so the closing span to
                // checkpoint 0 or the finish is counted.
                for (int i = 0; i < segments; i++)
                {
                    var from = track.GetCheckpoint(i);
                    var to = i + 1 < total
                        ? track.GetCheckpoint(i + 1)
                        : (looping ? track.GetCheckpoint(0) : finish);
                    // A missing transform adds no length to its span.
                    running += from != null && to != null
                        ? Vector3.Distance(from.position, to.position)
                        : 0f;
                    // The closing span is added to the total but has no entry of its own; it only
                    // stretches the scale.
                    if (i + 1 < total)
                    {
                        cumulative[i + 1] = running;
                    }
                }

                // If all spans are almost zero length, the spacing falls back to uniform so the
                // divide below stays defined.
                if (running <= 0.0001f)
                {
                    for (int i = 0; i < total; i++)
                    {
                        cumulative[i] = i / (float)segments;
                    }
                }
                else
                {
                    // Normalises to 0..1: spans 10, 30 and a 60 finish span give totals 0, 10, 40
                    // of 100, so fractions 0, 0.1, 0.4.
                    for (int i = 0; i < total; i++)
                    {
                        cumulative[i] /= running;
                    }
                }
            }

            _cumulative = cumulative;
            SpawnMarks(total);
        }

        private void SpawnMarks(int total)
        {
            ClearMarks();
            if (_checkpointMarkPrefab == null) return;

            // Records the width the marks are placed at, so RefreshProgress only repositions when
            // it changes.
            float width = _builtWidth = _progressTrack.rect.width;
            float y = _checkpointMarkPrefab.anchoredPosition.y;
            for (var index = 0; index < total; index++)
            {
                var mark = Instantiate(_checkpointMarkPrefab, _progressTrack);
                mark.gameObject.SetActive(true);
                mark.name = $"checkpoint_mark_{index}";
                // Pins the x anchors to the left edge so anchoredPosition.x is measured from
                // there, keeping the prefab's vertical anchors.
                mark.anchorMin = new Vector2(0f, mark.anchorMin.y);
                mark.anchorMax = new Vector2(0f, mark.anchorMax.y);
                mark.anchoredPosition = new Vector2(_cumulative[index] * width, y);
                _spawnedMarks.Add(mark);
            }

            // Only ever clones on screen.
            if (_checkpointMarkPrefab.gameObject.scene.IsValid())
                _checkpointMarkPrefab.gameObject.SetActive(false);
        }

        /// <summary>The track changed size, so every gem's x moves with it.</summary>
        private void RepositionMarks(float width)
        {
            _builtWidth = width;
            // Both bounds are checked so a mismatch between the mark list and the fractions cannot
            // throw.
            for (int i = 0; i < _spawnedMarks.Count && i < _cumulative.Length; i++)
            {
                // Marks destroyed elsewhere are skipped.
                if (_spawnedMarks[i] == null) continue;
                _spawnedMarks[i].anchoredPosition = new Vector2(
                    _cumulative[i] * width,
                    _spawnedMarks[i].anchoredPosition.y);
            }
        }

        private void ClearMarks()
        {
            for (int i = 0; i < _spawnedMarks.Count; i++)
            {
                if (_spawnedMarks[i] != null) Destroy(_spawnedMarks[i].gameObject);
            }
            _spawnedMarks.Clear();
        }

        /// <summary>
        /// Projects the boat onto the line from a to b and clamps it to 0..1. With a at the origin,
        /// b at (10,0,0) and the boat at (4,3,0): dot 40 / squared length 100 = 0.4. Points that
        /// are too close together give 0.
        /// </summary>
        private static float SegmentFraction(NetworkBoat boat, Transform a, Transform b)
        {
            if (a == null || b == null) return 0f;
            var span = b.position - a.position;
            float sqrLength = span.sqrMagnitude;
            if (sqrLength < 0.0001f) return 0f;
            return Mathf.Clamp01(Vector3.Dot(boat.transform.position - a.position, span) / sqrLength);
        }

        /// <summary>
        /// Drops the event subscription and tweens and destroys the spawned marks.
        /// </summary>
        private void OnDestroy()
        {
            if (_deathSource != null) _deathSource.Died -= OnLocalBoatDied;
            _deathFlashTween?.Kill();
            _deathShakeTween?.Kill();
            ClearMarks();
        }
    }
}
