/*
 * Feeds an Animator's Move, IsGassing, IsStunned and GasPower parameters from PiratePlayer in
 * every LateUpdate where a controller is assigned. Move is the rate of change of the player's
 * VisualAngle, normalized by _fullMoveSpeedDeg, clamped to [-1, 1] and smoothed. Awake adds
 * StudyCharacterLod if it is missing and sets the animator to no root motion, normal updates and
 * CullUpdateTransforms culling.
 */
using UnityEngine;

namespace TalbeRen.Players {
	[DisallowMultipleComponent]
	[RequireComponent(typeof(PiratePlayer))]
	[RequireComponent(typeof(Animator))]
	public sealed class PirateCharacterAnimator : MonoBehaviour {
		/// <summary>
		/// Floor on dt (1/240 s), so an extremely short frame cannot inflate the angular speed.
		/// </summary>
		private const float MinimumDeltaTime = 0.004166667f;
		private static readonly int MoveParameter = Animator.StringToHash("Move");
		private static readonly int IsGassingParameter = Animator.StringToHash("IsGassing");
		private static readonly int IsStunnedParameter = Animator.StringToHash("IsStunned");
		private static readonly int GasPowerParameter = Animator.StringToHash("GasPower");
		private const float MinimumMove = -1f;
		private const float MaximumMove = 1f;
		[Header("Referans")]
		[SerializeField]
		private Animator _animator;
		[Header("Hareket Okuma")]
		[Tooltip("Bu açısal hızda hareket animasyonu tam eğime ulaşır.")]
		[SerializeField]
		[Min(1f)]
		private float _fullMoveSpeedDeg = 100f;
		[SerializeField]
		[Min(0.01f)]
		private float _moveSmoothTime = 0.08f;
		private PiratePlayer _player;
		/// <summary>
		/// Previous VisualAngle sample; it is only valid once _hasAngleSample is true.
		/// </summary>
		private float _lastAttachmentAngle;
		private float _smoothedMove;
		private float _moveSmoothVelocity;
		private bool _hasAngleSample;
		private void Awake() {
			_player = GetComponent<PiratePlayer>();
			if (!GetComponent<StudyCharacterLod>()) {
				base.gameObject.AddComponent<StudyCharacterLod>();
			}
			if (_animator == null) {
				_animator = GetComponent<Animator>();
			}
			if (!(_animator == null)) {
				_animator.applyRootMotion = false;
				_animator.updateMode = AnimatorUpdateMode.Normal;
				// Lets the animator skip transform writes while the renderers are offscreen.
				_animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
			}
		}
		private void OnEnable() {
			// Clears history, so the first sample after enabling yields target 0 instead of a jump
			// from a stale angle.
			_hasAngleSample = false;
			_smoothedMove = 0f;
			_moveSmoothVelocity = 0f;
		}
		private void LateUpdate() {
			if (CanAnimate()) {
				float move = SampleMove();
				bool stunned = _player.IsStunned;
				bool gassing = _player.Gas.IsGassing;
				PushParameters(move, stunned, gassing);
			}
		}
		private bool CanAnimate() {
			return _player != null && _animator != null && _animator.runtimeAnimatorController != null;
		}
		private float SampleMove() {
			float visualAngle = _player.VisualAngle;
			float dt = Mathf.Max(Time.deltaTime, MinimumDeltaTime);
			float target = 0f;
			if (_hasAngleSample) {
				// Example: a 2° change in 1/60 s is 120°/s; divided by 100 that is 1.2, clamped to
				// 1.
				target = Mathf.Clamp(Mathf.DeltaAngle(_lastAttachmentAngle, visualAngle) / dt / _fullMoveSpeedDeg, MinimumMove, MaximumMove);
			}
			_lastAttachmentAngle = visualAngle;
			_hasAngleSample = true;
			// Passes the floored dt explicitly, so smoothing uses the same step as the speed
			// estimate.
			_smoothedMove = Mathf.SmoothDamp(_smoothedMove, target, ref _moveSmoothVelocity, _moveSmoothTime, float.PositiveInfinity, dt);
			return _smoothedMove;
		}
		private void PushParameters(float move, bool stunned, bool gassing) {
			float gasPowerFraction = _player.Gas.GasPowerFraction;
			_animator.SetFloat(MoveParameter, move);
			_animator.SetBool(IsGassingParameter, gassing);
			_animator.SetBool(IsStunnedParameter, stunned);
			_animator.SetFloat(GasPowerParameter, gasPowerFraction);
		}
	}
}
