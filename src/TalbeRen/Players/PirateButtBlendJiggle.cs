/*
 * Deforms a character's skinned mesh inside a configured ellipsoid region and scales one bone from
 * the player's gas state. The first time it sees a mesh, BuildBlendShapes clones it and adds four
 * blend shapes: X, Y and Z offsets plus an inflate along the normals, each weighted by a smooth
 * falloff. Each LateUpdate then smooths a gas envelope and sets the bone scale. It also sets the
 * _BaseMap_ST tiling from the reservoir level, and the four shape weights from a gas waveform plus
 * a boat-driven spring. Tiling and shape weights are applied only after a successful build; the
 * bone swell runs either way. OnDisable restores the bone scale, zero weights and base tiling, and
 * OnDestroy frees the cloned mesh.
 */
using TalbeRen.Boats;
using UnityEngine;
namespace TalbeRen.Players {
	[DisallowMultipleComponent]
	[RequireComponent(typeof(PiratePlayer))]
	[DefaultExecutionOrder(-50)]
	public sealed class PirateButtBlendJiggle : MonoBehaviour {
		private const float SideFreq2 = 2.17f;
		private const float SidePhase = 0.7f;
		private const float SideMix = 0.35f;
		/// <summary>
		/// Divides the two-sine side wave by its largest possible magnitude (1 + SideMix = 1.35),
		/// so side stays within [-1, 1].
		/// </summary>
		private const float SideNorm = 1.35f;
		private const float VertFreq = 1.43f;
		private const float VertPhase = 1.1f;
		private const float BackFreq = 1.81f;
		private const float BackPhase = 0.35f;
		/// <summary>
		/// back = 0.45 + 0.55·|sin| ranges over [0.45, 1], so the backward push never reaches zero
		/// while jiggling.
		/// </summary>
		private const float BackBase = 0.45f;
		private const float BackSwing = 0.55f;
		private const float InflateFreq = 1.67f;
		private const float InflatePhase = 0.2f;
		/// <summary>
		/// inflateWave = 0.5 + 0.5·sin ranges over [0, 1].
		/// </summary>
		private const float InflateBase = 0.5f;
		private const float InflateSwing = 0.5f;
		/// <summary>
		/// _phase wraps at 16 full turns (16·Tau), so it stays bounded however long gas is held.
		/// </summary>
		private const float PhaseWrap = 16f;
		/// <summary>
		/// Vertices whose mask weight exceeds this count as masked; if none do, no mesh is built.
		/// </summary>
		private const float MaskWeightEps = 0.01f;
		/// <summary>
		/// Below this, the gas envelope or bone swell is treated as inactive.
		/// </summary>
		private const float ActiveEps = 0.001f;
		private const float Tau = 6.2831855f;
		private static readonly int BaseMapStId = Shader.PropertyToID("_BaseMap_ST");
		[Tooltip("Tuning data (butt mask, gas vibration/swell, reddening, movement sway). Shared/versioned as an asset instead of living directly on the prefab.")]
		[SerializeField]
		private PirateButtBlendJiggleConfig _config;
		private PiratePlayer _player;
		private SkinnedMeshRenderer _renderer;
		/// <summary>
		/// Found by name in Awake; while null, the bone swell step is skipped.
		/// </summary>
		private Transform _butBone;
		/// <summary>
		/// True only when the last build found all four blend shape indices; gates redness, jiggle
		/// and sway.
		/// </summary>
		private bool _ready;
		private int _shapeX = -1;
		private int _shapeY = -1;
		private int _shapeZ = -1;
		private int _shapeInflate = -1;
		/// <summary>
		/// The mesh last processed, whether the clone or a source that could not be used.
		/// LateUpdate rebuilds whenever the renderer's sharedMesh differs from it.
		/// </summary>
		private Mesh _builtMesh;
		/// <summary>
		/// The clone this component created and must destroy; the source mesh is never modified.
		/// </summary>
		private Mesh _ownedMesh;
		private MaterialPropertyBlock _redMpb;
		/// <summary>
		/// Last redness written. -1 forces the next paint; 0 marks tiling as already reset to
		/// RedTilingMin.
		/// </summary>
		private float _lastPaintedEnvelope = -1f;
		/// <summary>
		/// Smoothed gas strength in [0, 1]; it multiplies every jiggle amplitude.
		/// </summary>
		private float _gasEnvelope;
		private float _phase;
		private Vector3 _moveOffset;
		private Vector3 _moveVelocity;
		/// <summary>
		/// Previous boat sample for finite differences; only meaningful while _boatKinematicsInit
		/// is true.
		/// </summary>
		private Vector3 _lastBoatPos;
		private Vector3 _lastBoatVel;
		private float _lastBoatYaw;
		private bool _boatKinematicsInit;
		private void Awake() {
			_player = GetComponent<PiratePlayer>();
			_renderer = GetComponentInChildren<SkinnedMeshRenderer>(true);
			if (_renderer == null || _renderer.sharedMesh == null) {
				Debug.LogWarning("PirateButtBlendJiggle: no SkinnedMeshRenderer/mesh; jiggle disabled.", this);
				enabled = false;
				return;
			}
			if (_config == null) {
				Debug.LogError("[PirateButtBlendJiggle] No PirateButtBlendJiggleConfig assigned on '" + name + "' — jiggle disabled.", this);
				enabled = false;
				return;
			}
			Transform[] bones = _renderer.bones;
			// The first bone named "ButBone" wins; renderer bones can contain null entries, hence
			// the check.
			foreach (Transform bone in bones) {
				if (bone != null && bone.name == "ButBone") {
					_butBone = bone;
					break;
				}
			}
		}
		private bool BuildBlendShapes(Mesh baseMesh) {
			// An unreadable mesh's vertices cannot be read, so the source is recorded as built.
			// This stops retries until the renderer's mesh changes.
			if (!baseMesh.isReadable) {
				_builtMesh = baseMesh;
				return false;
			}
			Vector3[] vertices = baseMesh.vertices;
			Vector3[] normals = baseMesh.normals;
			int vertexCount = vertices.Length;
			bool hasNormals = normals != null && normals.Length == vertexCount;
			// Radii are floored at 0.001 so the ellipsoid distance below never divides by zero.
			Vector3 radii = new Vector3(Mathf.Max(0.001f, _config.MaskRadii.x), Mathf.Max(0.001f, _config.MaskRadii.y), Mathf.Max(0.001f, _config.MaskRadii.z));
			Vector3[] deltasX = new Vector3[vertexCount];
			Vector3[] deltasY = new Vector3[vertexCount];
			Vector3[] deltasZ = new Vector3[vertexCount];
			Vector3[] deltasInflate = new Vector3[vertexCount];
			int maskedCount = 0;
			for (int i = 0; i < vertexCount; i++) {
				Vector3 offset = vertices[i] - _config.MaskCenter;
				// Normalized ellipsoid distance: 0 at MaskCenter, 1 on the ellipsoid surface.
				// Example: an x offset of 0.111 with radius 0.222 gives distance 0.5.
				float distance = Mathf.Sqrt(offset.x * offset.x / (radii.x * radii.x) + offset.y * offset.y / (radii.y * radii.y) + offset.z * offset.z / (radii.z * radii.z));
				// Weight is 1 at the center and 0 at or beyond the surface. Example: distance 0.5
				// → SmoothStep 0.5 → weight 0.5.
				float weight = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(distance));
				if (weight > MaskWeightEps) {
					maskedCount++;
				}
				float shapeUnit = _config.ShapeUnit;
				// At weight 100 a vertex moves ShapeUnit·weight in mesh space. LateUpdate's weight
				// = offset / ShapeUnit · 100 therefore reproduces the offset exactly at the mask
				// center.
				deltasX[i] = new Vector3(shapeUnit * weight, 0f, 0f);
				deltasY[i] = new Vector3(0f, shapeUnit * weight, 0f);
				deltasZ[i] = new Vector3(0f, 0f, shapeUnit * weight);
				// Without matching normals, inflate falls back to pushing straight up.
				Vector3 direction = (hasNormals ? normals[i] : Vector3.up);
				deltasInflate[i] = direction * (shapeUnit * weight);
			}
			if (maskedCount == 0) {
				_builtMesh = baseMesh;
				return false;
			}
			// A rebuild replaces any earlier clone, so the old one is destroyed first to avoid
			// leaking it.
			if (_ownedMesh != null) {
				Object.Destroy(_ownedMesh);
			}
			Mesh ownedMesh = Object.Instantiate<Mesh>(baseMesh);
			ownedMesh.name = baseMesh.name + "_buttBlend";
			ownedMesh.AddBlendShapeFrame("ButtX", 100f, deltasX, null, null);
			ownedMesh.AddBlendShapeFrame("ButtY", 100f, deltasY, null, null);
			ownedMesh.AddBlendShapeFrame("ButtZ", 100f, deltasZ, null, null);
			ownedMesh.AddBlendShapeFrame("ButtInflate", 100f, deltasInflate, null, null);
			_renderer.sharedMesh = ownedMesh;
			_shapeX = ownedMesh.GetBlendShapeIndex("ButtX");
			_shapeY = ownedMesh.GetBlendShapeIndex("ButtY");
			_shapeZ = ownedMesh.GetBlendShapeIndex("ButtZ");
			_shapeInflate = ownedMesh.GetBlendShapeIndex("ButtInflate");
			_builtMesh = ownedMesh;
			_ownedMesh = ownedMesh;
			// Forces the tiling to be repainted for the new mesh.
			_lastPaintedEnvelope = -1f;
			return _shapeX >= 0 && _shapeY >= 0 && _shapeZ >= 0 && _shapeInflate >= 0;
		}
		private void LateUpdate() {
			if (_player == null || _renderer == null) {
				return;
			}
			Mesh sharedMesh = _renderer.sharedMesh;
			if (sharedMesh == null) {
				return;
			}
			// Also runs on the first frame, since _builtMesh starts null.
			if (sharedMesh != _builtMesh) {
				_ready = BuildBlendShapes(sharedMesh);
			}
			float deltaTime = Time.deltaTime;
			bool isGassing = _player.Gas.IsGassing;
			// Maps GasFxForce 100..6000 to 0..1. Example: 3050 → 0.5.
			float force01 = Mathf.InverseLerp(100f, 6000f, _player.Gas.GasFxForce);
			// While gassing, the target never drops below MinGasStrength. Example: force01 0.5
			// with the default 0.55 → 0.775.
			float envelopeTarget = (isGassing ? Mathf.Lerp(_config.MinGasStrength, 1f, force01) : 0f);
			// Exponential smoothing that does not depend on frame rate, using separate rise and
			// fall rates. Example: AttackSpeed 22 at dt 1/60 closes about 31% of the gap per
			// frame.
			_gasEnvelope = Mathf.Lerp(_gasEnvelope, envelopeTarget, 1f - Mathf.Exp(0f - (isGassing ? _config.AttackSpeed : _config.ReleaseSpeed) * deltaTime));
			if (_butBone != null) {
				if (_config.BoneSwellEnabled) {
					float swell = Mathf.Clamp01(_config.BoneSwellCurve.Evaluate(_player.Gas.GasPowerFraction));
					// Multiplier of 1 ± amplitude·swell. With amplitude 0.05 and swell 1 the scale
					// oscillates between 0.95× and 1.05× of the lerped peak.
					float tremble = ((swell > ActiveEps && _config.GasTrembleAmplitude > 0f) ? (1f + Mathf.Sin(Time.time * _config.GasTrembleFrequency * Tau) * _config.GasTrembleAmplitude * swell) : 1f);
					_butBone.localScale = Vector3.Lerp(Vector3.one, _config.GasPeakScale, swell) * tremble;
				} else {
					_butBone.localScale = Vector3.one;
				}
			}
			// Without valid blend shapes, redness, jiggle and sway are all skipped; only the bone
			// above still reacts.
			if (!_ready) {
				return;
			}
			if (_config.RednessEnabled) {
				PaintButtRedTiling();
			} else {
				ResetRedTiling();
			}
			Vector3 jiggleOffset = Vector3.zero;
			float inflate = 0f;
			// When inactive, offset and inflate stay zero and _phase holds its value, so the wave
			// resumes from there.
			if (_config.GasJiggleEnabled && _gasEnvelope > ActiveEps) {
				float frequency = Mathf.Lerp(_config.MinFrequency, _config.MaxFrequency, force01);
				// Advances `frequency` full cycles per second; every axis wave below is derived
				// from this one phase.
				_phase = Mathf.Repeat(_phase + deltaTime * frequency * Tau, PhaseWrap * Tau);
				float side = (Mathf.Sin(_phase) + SideMix * Mathf.Sin(_phase * SideFreq2 + SidePhase)) / SideNorm;
				float vertical = Mathf.Sin(_phase * VertFreq + VertPhase);
				float back = BackBase + BackSwing * Mathf.Abs(Mathf.Sin(_phase * BackFreq + BackPhase));
				float inflateWave = InflateBase + InflateSwing * Mathf.Sin(_phase * InflateFreq + InflatePhase);
				// The negated back term makes the Z offset always ≤ 0 while jiggling.
				jiggleOffset = new Vector3(side * _config.SideAmplitude * _gasEnvelope, vertical * _config.VerticalAmplitude * _gasEnvelope, (0f - back) * _config.BackAmplitude * _gasEnvelope);
				// Defaults at envelope 1: 0.06 + [0..1]·0.03 gives an inflate of 0.06 to 0.09.
				inflate = (_config.BalloonAmplitude + inflateWave * _config.InflateAmplitude) * _gasEnvelope;
			}
			// Turning sway off also clears the spring and the boat sample, so it restarts from
			// rest.
			if (_config.MovementSwayEnabled) {
				UpdateMovementOffset(deltaTime);
			} else {
				_moveOffset = Vector3.zero;
				_moveVelocity = Vector3.zero;
				_boatKinematicsInit = false;
			}
			Vector3 offset = jiggleOffset + _moveOffset;
			// Converts offsets to blend-shape weights. With ShapeUnit 0.12 this is about 833 per
			// unit, so a 0.05 side offset becomes weight ≈ 41.7; the value is not clamped.
			float weightPerUnit = 100f / Mathf.Max(0.0001f, _config.ShapeUnit);
			_renderer.SetBlendShapeWeight(_shapeX, offset.x * weightPerUnit);
			_renderer.SetBlendShapeWeight(_shapeY, offset.y * weightPerUnit);
			_renderer.SetBlendShapeWeight(_shapeZ, offset.z * weightPerUnit);
			_renderer.SetBlendShapeWeight(_shapeInflate, inflate * weightPerUnit);
		}
		private void PaintButtRedTiling() {
			if (_renderer == null || _player == null) {
				return;
			}
			// A MaxGas at or below 0.001 counts as an empty reservoir, i.e. depletion 1.
			float fill01 = ((_player.Gas.MaxGas > 0.001f) ? (_player.Gas.GasEnergy / _player.Gas.MaxGas) : 0f);
			float depletion01 = 1f - Mathf.Clamp01(fill01);
			float redness = Mathf.Clamp01(_config.RedCurve.Evaluate(depletion01));
			// Skips the write when redness changed by less than 0.004, avoiding a property-block
			// update every frame.
			if (!(Mathf.Abs(redness - _lastPaintedEnvelope) < 0.004f)) {
				_lastPaintedEnvelope = redness;
				if (_redMpb == null) {
					_redMpb = new MaterialPropertyBlock();
				}
				Vector2 tiling = Vector2.Lerp(_config.RedTilingMin, _config.RedTilingMax, redness);
				// Reads the existing block for that material index first, so its other properties
				// are kept.
				_renderer.GetPropertyBlock(_redMpb, _config.RedMaterialIndex);
				// Only the tiling (xy) of _ST comes from config; the offset (zw) is written as
				// zero.
				_redMpb.SetVector(BaseMapStId, new Vector4(tiling.x, tiling.y, 0f, 0f));
				_renderer.SetPropertyBlock(_redMpb, _config.RedMaterialIndex);
			}
		}
		private void ResetRedTiling() {
			// Writes only once after any nonzero paint. A painted redness of exactly 0 also skips
			// it, but Lerp at 0 already equals RedTilingMin.
			if (!(_renderer == null) && _lastPaintedEnvelope != 0f) {
				_lastPaintedEnvelope = 0f;
				if (_redMpb == null) {
					_redMpb = new MaterialPropertyBlock();
				}
				_renderer.GetPropertyBlock(_redMpb, _config.RedMaterialIndex);
				_redMpb.SetVector(BaseMapStId, new Vector4(_config.RedTilingMin.x, _config.RedTilingMin.y, 0f, 0f));
				_renderer.SetPropertyBlock(_redMpb, _config.RedMaterialIndex);
			}
		}
		private void UpdateMovementOffset(float dt) {
			// A zero dt would divide by zero in the finite differences below.
			if (dt <= 0f) {
				return;
			}
			NetworkBoat boat = _player.Boat;
			Vector3 target = Vector3.zero;
			if (boat != null) {
				Transform boatTransform = boat.transform;
				Vector3 position = boatTransform.position;
				float yaw = boatTransform.eulerAngles.y;
				// Seeding the previous sample makes the first velocity and acceleration zero
				// instead of a jump from the origin.
				if (!_boatKinematicsInit) {
					_lastBoatPos = position;
					_lastBoatVel = Vector3.zero;
					_lastBoatYaw = yaw;
					_boatKinematicsInit = true;
				}
				Vector3 velocity = (position - _lastBoatPos) / dt;
				Vector3 acceleration = (velocity - _lastBoatVel) / dt;
				// DeltaAngle handles wraparound: a yaw change from 359 to 1 reads as +2 degrees.
				float yawRate = Mathf.DeltaAngle(_lastBoatYaw, yaw) / dt;
				_lastBoatPos = position;
				_lastBoatVel = velocity;
				_lastBoatYaw = yaw;
				// Acceleration is turned into character-local space and negated, so the offset
				// leans opposite to the boat's acceleration.
				target = -transform.InverseTransformDirection(acceleration) * _config.MoveInertia;
				target.x += yawRate * Mathf.Deg2Rad * _config.TurnSway;
				target = Vector3.ClampMagnitude(target, _config.MoveMaxOffset);
			} else {
				// With no boat the target is zero, and the next boat starts from a fresh sample.
				_boatKinematicsInit = false;
			}
			// Spring step: stiffness pulls velocity toward the target, damping divides it down,
			// then position integrates. The final clamp allows overshoot up to 1.5× MoveMaxOffset.
			_moveVelocity += (target - _moveOffset) * (_config.MoveStiffness * dt);
			_moveVelocity /= 1f + _config.MoveDamping * dt;
			_moveOffset += _moveVelocity * dt;
			_moveOffset = Vector3.ClampMagnitude(_moveOffset, _config.MoveMaxOffset * 1.5f);
		}
		private void OnDestroy() {
			if (_ownedMesh != null) {
				Object.Destroy(_ownedMesh);
			}
		}
		private void OnDisable() {
			if (_butBone != null) {
				_butBone.localScale = Vector3.one;
			}
			// The index check against blendShapeCount avoids setting weights on a renderer mesh
			// that lacks the built shapes.
			if (_ready && _renderer != null && _renderer.sharedMesh != null && _shapeX >= 0 && _shapeY >= 0 && _shapeZ >= 0 && _shapeInflate >= 0 && _renderer.sharedMesh.blendShapeCount > Mathf.Max(Mathf.Max(_shapeX, _shapeY), Mathf.Max(_shapeZ, _shapeInflate))) {
				_renderer.SetBlendShapeWeight(_shapeX, 0f);
				_renderer.SetBlendShapeWeight(_shapeY, 0f);
				_renderer.SetBlendShapeWeight(_shapeZ, 0f);
				_renderer.SetBlendShapeWeight(_shapeInflate, 0f);
				// Forces the tiling to be repainted when re-enabled.
				_lastPaintedEnvelope = -1f;
				if (_redMpb == null) {
					_redMpb = new MaterialPropertyBlock();
				}
				_renderer.GetPropertyBlock(_redMpb, _config.RedMaterialIndex);
				_redMpb.SetVector(BaseMapStId, new Vector4(_config.RedTilingMin.x, _config.RedTilingMin.y, 0f, 0f));
				_renderer.SetPropertyBlock(_redMpb, _config.RedMaterialIndex);
			}
		}
	}
}
